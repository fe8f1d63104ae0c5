namespace CncController.Models.Cad3D;

/// <summary>A sketch plane as the project file stores it.</summary>
public sealed class SketchPlaneDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public double[] Frame { get; set; } = [];

    public static SketchPlaneDto From(SketchPlane p) => new() { Id = p.Id, Name = p.Name, Frame = (double[])p.Frame.Clone() };

    /// <summary>The plane; a frame with fewer than nine values gives the world XY frame.</summary>
    public SketchPlane ToPlane()
    {
        var p = new SketchPlane { Id = Id, Name = Name };
        if (Frame is { Length: >= 9 }) p.Frame = Frame[..9];
        return p;
    }
}
