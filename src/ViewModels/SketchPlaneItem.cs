using CncController.Models.Cad3D;

namespace CncController.ViewModels;

/// <summary>A sketch plane in the 3D view's plane list.</summary>
public sealed class SketchPlaneItem : BaseViewModel
{
    private readonly Cad3DViewModel _owner;

    public SketchPlaneItem(Cad3DViewModel owner, SketchPlane plane)
    {
        _owner = owner;
        Plane = plane;
    }

    public SketchPlane Plane { get; }

    /// <summary>World XY, XZ or YZ: cannot be deleted.</summary>
    public bool IsBuiltIn => Plane.IsBuiltIn;

    public string Name
    {
        get => Plane.Name;
        set
        {
            if (string.IsNullOrWhiteSpace(value) || Plane.Name == value) return;
            Plane.Name = value;
            OnPropertyChanged();
        }
    }

    /// <summary>The plane the view sketches on.</summary>
    public bool IsActive => ReferenceEquals(_owner.SelectedPlane, this);

    /// <summary>Call after the plane changed outside this item.</summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(IsActive));
    }
}
