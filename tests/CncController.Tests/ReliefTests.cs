using System.Windows.Media.Media3D;
using CncController.Models.Cad3D.Sculpt;
using CncController.Models.Cam;
using Xunit;

namespace CncController.Tests;

public class ReliefTests
{
    /// <summary>A relief made from a 20 mm tall mesh keeps its height under an add stroke: the
    /// Max Z the sculptor takes for it (5 mm before) covers the mesh.</summary>
    [Fact]
    public void ReliefFromMesh_AddStrokeKeepsMeshHeight()
    {
        var mesh = new StlModel();
        Point3D[] foot = [new(0, 0, 0), new(10, 0, 0), new(10, 10, 0), new(0, 10, 0)];
        for (int i = 0; i < 4; i++) mesh.AddTriangle(foot[i], foot[(i + 1) % 4], new Point3D(5, 5, 20), new Vector3D());
        var relief = ReliefModel.FromMesh(mesh);

        relief.Apply(SculptBrush.Deposit, 5, 5, 3, 1, 0.5, relief.CoverMaxZ(5));

        Assert.True(relief.H.Max() >= 20 - 1e-6);
    }
}
