using CncController.Models.Cad;

namespace CncController.ViewModels;

/// <summary>
/// One part to nest: an outer contour with everything that lies inside it (holes, text), or a
/// group. The part turns and mirrors about (<see cref="Cx"/>, <see cref="Cy"/>), the centre of its
/// bounds before nesting.
/// </summary>
public sealed class NestPart
{
    public List<CadEntity> Items { get; } = new();
    public double Cx { get; set; }
    public double Cy { get; set; }
    /// <summary>A part holding text is kept unturned and unmirrored so that the text stays readable.</summary>
    public bool HasText { get; set; }
}
