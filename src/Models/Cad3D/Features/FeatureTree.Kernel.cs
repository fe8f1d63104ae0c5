// The kernel part of the feature tree: building the solids and every query on them (sections,
// hidden lines, intersections, projection, export). These are OCCT kernel work behind OcctBridge,
// which this build holds only as a stand-in without the kernel (see OcctBridge.cs): nothing is
// built, there is no result, and the queries refuse with the kernel's "not available" text, as
// OcctBridge.LoadAsMesh does.
using CncController.Localization;
using CncController.Models.Cam;
using CncController.Services.Cad3D;

namespace CncController.Models.Cad3D.Features;

public sealed partial class FeatureTree
{
    /// <summary>
    /// Builds the solids from the first out-of-date node on. <paramref name="projectDir"/> resolves
    /// relative paths of imported files. False when there is no result; <see cref="LastError"/>
    /// then says why (null for an empty tree).
    /// </summary>
    public bool Rebuild(string? projectDir)
    {
        if (IsEmpty)
        {
            LastError = null;
            return false;
        }
        if (!OcctBridge.IsAvailable)
        {
            LastError = Loc.Get("Ui_OcctNemElerheto");
            return false;
        }
        _dirtyFrom = _nodes.Count;
        LastError = null;
        return NodeMesh(ResultId, out _) != null;
    }

    /// <summary>The result node: <see cref="ResultNodeId"/>, else the last leaf.</summary>
    private Guid ResultId => ResultNodeId ?? Leaves().LastOrDefault()?.Id ?? Guid.Empty;

    /// <summary>Mesh and B-rep overlay of a node's built solid; null when it has none.</summary>
    public StlModel? NodeMesh(Guid id, out BrepOverlay? overlay)
    {
        overlay = null;
        return null;
    }

    /// <summary>Mesh and B-rep overlay of the result; null when nothing is built.</summary>
    public StlModel? ResultMesh(out BrepOverlay? overlay) => NodeMesh(ResultId, out overlay);

    /// <summary>Result bounds as [minX, minY, minZ, maxX, maxY, maxZ]; null when nothing is built.</summary>
    public double[]? ResultBounds()
    {
        var m = ResultMesh(out _);
        return m == null ? null : [m.Min.X, m.Min.Y, m.Min.Z, m.Max.X, m.Max.Y, m.Max.Z];
    }

    /// <summary>Section loops (flat x,y pairs) of the result at height <paramref name="z"/>.</summary>
    public List<double[]> Section(double z, double tolerance) => throw NoKernel();

    /// <summary>Section loops (flat u,v pairs in the frame) of the result on a sketch plane.</summary>
    public List<double[]> SectionPlane(double[] frame, double tolerance) => throw NoKernel();

    /// <summary>
    /// Outline of the result seen along (dx,dy,dz) with (ux,uy,uz) up: each line is a visibility
    /// flag (0 = visible) followed by x,y pairs.
    /// </summary>
    public List<double[]> HiddenLines(double dx, double dy, double dz, double ux, double uy, double uz, double tolerance)
        => throw NoKernel();

    /// <summary>Intersection curves (flat x,y,z triples) of two nodes' solids.</summary>
    public List<double[]> IntersectCurves3D(Guid a, Guid b, double tolerance) => throw NoKernel();

    /// <summary>
    /// Projects the points (flat x,y,z) along (dx,dy,dz) onto the result's surface; a point that
    /// misses gets NaN coordinates. Null when there is no result.
    /// </summary>
    public double[]? ProjectPointsOnResult(double[] points, double dx, double dy, double dz) => throw NoKernel();

    /// <summary>Writes the result as STEP, IGES, BREP or STL by the file's extension.</summary>
    public void ExportResult(string path) => throw NoKernel();

    /// <summary>Takes a saved result B-rep as the built result; false when it cannot be read.</summary>
    public bool SeedResultFromBrep(string brep) => false;

    private static NotSupportedException NoKernel() => new(Loc.Get("Ui_OcctNemElerheto"));
}
