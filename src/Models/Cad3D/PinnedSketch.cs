namespace CncController.Models.Cad3D;

/// <summary>Sketch curves the 3D view keeps drawn on their plane.</summary>
public sealed class PinnedSketch
{
    /// <summary>Plane frame the curves' u,v values are in (see <see cref="SketchPlane.Frame"/>).</summary>
    public double[] Frame { get; set; } = [];
    /// <summary>Curves as flat u,v pairs.</summary>
    public IReadOnlyList<double[]> Loops { get; set; } = [];
    /// <summary>The curves are open paths, not closed loops.</summary>
    public bool Open { get; set; }
    /// <summary>Index of the sketch in its list; -1 = the current sketch.</summary>
    public int Index { get; set; }
}
