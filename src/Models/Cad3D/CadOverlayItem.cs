using CncController.Models.Cad;

namespace CncController.Models.Cad3D;

/// <summary>A 2D CAD entity as the 3D view draws it: a polyline in its own sketch plane's frame.</summary>
public sealed class CadOverlayItem
{
    public CadEntity Entity { get; set; } = null!;
    /// <summary>Flat u,v pairs in <see cref="Frame"/>; a closed item does not repeat its first point.</summary>
    public double[] Points { get; set; } = [];
    public bool Closed { get; set; }
    public bool Selected { get; set; }
    /// <summary>Frame of the entity's sketch plane (see <see cref="SketchPlane.Frame"/>).</summary>
    public double[] Frame { get; set; } = [];
    /// <summary>The entity lies on the active sketch plane (only those can be pulled).</summary>
    public bool OnActivePlane { get; set; }
    /// <summary>Picture of an image entity (encoded file bytes), drawn over the four corner points.</summary>
    public byte[]? Image { get; set; }
    public double ImageOpacity { get; set; } = 1;
}
