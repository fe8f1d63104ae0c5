/*
 * Builds a noisy 4 × 4 triangle patch and checks that smoothing lowers the bumps below 0.1 mm,
 * while the triangle count and the XY bounds stay the same.
 */
using System.Windows.Media.Media3D;
using CncController.Controls;
using CncController.Models.Cam;
using Xunit;

namespace CncController.Tests;

public class CadMeshKernelTests
{
    [Fact]
    public void SmoothingFlattensANoisyPatchAndKeepsItsOutline()
    {
        // A 4 × 4 mm patch at Z=0, two triangles a cell, its inner vertices 0.5 mm up or down.
        Point3D P(int i, int j) => new(i, j, i is > 0 and < 4 && j is > 0 and < 4 ? ((i + j) % 2 == 0 ? 0.5 : -0.5) : 0);
        var stl = new StlModel { Name = "patch" };
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
            {
                stl.AddTriangle(P(i, j), P(i + 1, j), P(i + 1, j + 1), new Vector3D(0, 0, 1));
                stl.AddTriangle(P(i, j), P(i + 1, j + 1), P(i, j + 1), new Vector3D(0, 0, 1));
            }

        var smooth = CadMeshKernel.Smooth(stl, 10, 0.5);

        // 4 × 4 cells with two triangles each give 32, so smoothing keeps the triangle count.
        Assert.Equal(32, smooth.Triangles.Count);
        Assert.True(smooth.Triangles.SelectMany(t => new[] { t.V0, t.V1, t.V2 }).Max(p => Math.Abs(p.Z)) < 0.1);
        // The border vertices all lie at 0 or 4, and the bounds still span exactly 0..4.
        Assert.Equal((0.0, 0.0, 4.0, 4.0), (smooth.Min.X, smooth.Min.Y, smooth.Max.X, smooth.Max.Y));
    }
}
