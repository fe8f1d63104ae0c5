/*
 * Holds one CAD layer's name, colour string, visibility, lock and dash flags. Each is a property
 * that goes through SetProperty from BaseViewModel. Text conversion yields the layer name.
 */
using CncController.ViewModels;

namespace CncController.Models.Cad;

/// <summary>
/// Represents a CAD layer with visibility, color, and grouping properties
/// </summary>
public sealed class LayerDefinition : BaseViewModel
{
    private string _name = "Default";
    /// <summary>
    /// The colour is kept as a hex string rather than a colour type.
    /// </summary>
    private string _color = "#89B4FA";
    private bool _isVisible = true;
    private bool _isLocked;
    private bool _isDashed;

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string Color
    {
        get => _color;
        set => SetProperty(ref _color, value);
    }

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    public bool IsLocked
    {
        get => _isLocked;
        set => SetProperty(ref _isLocked, value);
    }

    public bool IsDashed
    {
        get => _isDashed;
        set => SetProperty(ref _isDashed, value);
    }

    public LayerDefinition() { }

    /// <summary>
    /// Values are assigned through the properties, so SetProperty runs for each one.
    /// </summary>
    public LayerDefinition(string name, string color, bool isDashed = false)
    {
        Name = name;
        Color = color;
        IsDashed = isDashed;
    }

    public override string ToString() => Name;
}
