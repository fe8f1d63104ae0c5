using System.Windows.Media.Media3D;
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

    /// <summary>A 20 × 10 step from Z0: top Z10 for X below 10, Z5 beyond (top faces and the floor).</summary>
    private static StlModel Step()
    {
        var stl = new StlModel();
        void Quad(double x0, double x1, double z)
        {
            stl.AddTriangle(new(x0, 0, z), new(x1, 0, z), new(x1, 10, z), new Vector3D(0, 0, 1));
            stl.AddTriangle(new(x0, 0, z), new(x1, 10, z), new(x0, 10, z), new Vector3D(0, 0, 1));
        }
        Quad(0, 10, 10); Quad(10, 20, 5); Quad(0, 20, 0);
        stl.RecomputeBounds();
        return stl;
    }

    /// <summary>3D roughing clears the low side level by level down to the last level above the
    /// allowance; parallel finishing follows both tops at the allowance. No cut enters the part.</summary>
    [Fact]
    public void RoughingAndFinishingOfAStepStayOnTheAllowance()
    {
        var tool = new ToolDefinition { Diameter = 4, FeedRate = 600, PlungeRate = 200 };
        var rough = new Mill3DRoughingOperation { Stl = Step(), Tool = tool, StepDown = 2, FinishAllowance = 0.5, RasterResolution = 0.5 };
        var finish = new Mill3DFinishingOperation { Stl = Step(), Tool = tool, FinishAllowance = 0.5, RasterResolution = 0.5 };
        // Lowest point the tool tip may reach: 0.5 above the top under its 2 mm radius.
        double Floor(double x) => (x < 12 - 1e-6 ? 10 : 5) + 0.5;

        var r = MillCamTests.Feeds(GCodeGenerator.Generate(new CamOperation[] { rough }, false));
        Assert.All(r, p => Assert.True(p.Z >= Floor(p.X) - 1e-6, $"roughing at {p}"));
        Assert.Equal([6.0, 8.0], r.Where(p => p.Z < 10).Select(p => p.Z).Distinct().Order());
        Assert.Contains(r, p => p.Z == 6 && p.X == 20);

        var f = MillCamTests.Feeds(GCodeGenerator.Generate(new CamOperation[] { finish }, false));
        Assert.All(f, p => Assert.True(p.Z >= Floor(p.X) - 1e-6, $"finishing at {p}"));
        Assert.Contains(f, p => p.X < 8 && Math.Abs(p.Z - 10.5) < 1e-6);
        Assert.Contains(f, p => p.X > 12 && Math.Abs(p.Z - 5.5) < 1e-6);
    }

    /// <summary>The CAM panel's auto contour: the STL's top silhouette is one outline of its
    /// footprint, running midway between the outermost samples (0.5 mm apart) and the empty ones.</summary>
    [Fact]
    public void TopSilhouetteOfAStepIsItsFootprint()
    {
        var loop = Assert.Single(StlContourExtractor.ExtractTopSilhouette(Step()));
        Assert.Equal((0.0, 20.0), (loop.Min(p => p.X), loop.Max(p => p.X)));
        Assert.Equal((0.0, 10.0), (loop.Min(p => p.Y), loop.Max(p => p.Y)));

        // Two 2 × 2 blocks that touch only at one corner are two outlines, one around each.
        var z = Enumerable.Range(0, 16).Select(k => (k / 4 < 2) == (k % 4 < 2) ? 1f : float.MinValue).ToArray();
        var loops = StlContourExtractor.ExtractTopSilhouette(new StlHeightmap(0, 0, 1, 4, 4, z), 0);
        Assert.Equal([(0.0, 2.0), (2.0, 4.0)], loops.Select(l => (l.Min(p => p.X), l.Max(p => p.X))).Order());
        Assert.All(loops, l => Assert.Equal((l.Min(p => p.X), l.Max(p => p.X)), (l.Min(p => p.Y), l.Max(p => p.Y))));
    }
}
