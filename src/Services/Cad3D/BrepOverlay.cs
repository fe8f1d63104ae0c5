namespace CncController.Services.Cad3D;

/// <summary>
/// The B-rep of a built solid as the views draw and pick it: its edges as 3D polylines and, for
/// each triangle of the solid's mesh, the face it belongs to.
/// </summary>
public sealed class BrepOverlay
{
    /// <summary>Edge polylines as flat x,y,z triples; the list index is the edge index.</summary>
    public List<double[]> Edges { get; } = new();

    /// <summary>Face index of each mesh triangle, in the mesh's triangle order.</summary>
    public List<int> TriangleFaces { get; } = new();
}
