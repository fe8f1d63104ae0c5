using CncController.Models.Cam;

namespace CncController.Models.Cad3D;

/// <summary>A built 3D solid handed to the mill CAM.</summary>
public sealed class SolidCamRequest
{
    public StlModel Mesh { get; set; } = null!;
    /// <summary>Bounds as [minX, minY, minZ, maxX, maxY, maxZ].</summary>
    public double[] Bounds { get; set; } = [];
    public string? Name { get; set; }
    /// <summary>Section loops (flat x,y pairs) of the solid at a Z height.</summary>
    public Func<double, List<double[]>>? SectionAt { get; set; }
}
