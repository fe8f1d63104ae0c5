using CncController.Models.Cam;
using Xunit;

namespace CncController.Tests;

public class StlSlicerTests
{
    [Fact]
    public void CubeSlicesIntoOneClosedSquarePerLevelOnItsZLayer()
    {
        // A 10 mm cube from Z=0, two triangles a face.
        var v = Enumerable.Range(0, 8).Select(i => ((i & 1) * 10.0, (i >> 1 & 1) * 10.0, (i >> 2) * 10.0)).ToArray();
        int[] f = [0, 1, 3, 0, 3, 2, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 3, 7, 1, 7, 5];
        var triangles = Enumerable.Range(0, 12).Select(i => new[] { v[f[3 * i]], v[f[3 * i + 1]], v[f[3 * i + 2]] }).ToList();

        var levels = StlSlicer.Slice(triangles, 4, null);

        Assert.Equal([2.0, 6.0], levels.Select(l => l.Z));
        foreach (var (z, contours) in levels)
        {
            var c = Assert.Single(contours);
            Assert.True(c.IsClosedShape());
            Assert.Equal($"Z={z}", c.Layer);
            Assert.Equal((0.0, 0.0, 10.0, 10.0), c.GetBounds());
        }
    }
}
