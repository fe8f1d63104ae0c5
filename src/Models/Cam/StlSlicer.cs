using System.Globalization;
using CncController.Models.Cad;

namespace CncController.Models.Cam;

/// <summary>
/// Cuts a triangle mesh (an STL) with horizontal planes one layer height apart, the first half a
/// step above the mesh's bottom, and chains each plane's cut into closed contours for 2.5D CAM.
/// </summary>
public static class StlSlicer
{
    /// <summary>
    /// The contours of each Z level as closed polylines: on <paramref name="layer"/>, or, when it is
    /// null, on one "Z=&lt;level&gt;" layer per level (the layers the slice CAM reads). Levels that
    /// cut nothing are left out, and so are chains that do not close (holes in the mesh).
    /// </summary>
    public static List<(double Z, List<CadPolyline> Contours)> Slice(
        IReadOnlyList<(double X, double Y, double Z)[]> triangles, double layerHeight, string? layer)
    {
        var result = new List<(double, List<CadPolyline>)>();
        if (triangles.Count == 0 || layerHeight <= 0) return result;
        double min = triangles.Min(t => t.Min(v => v.Z)), max = triangles.Max(t => t.Max(v => v.Z));
        for (int k = 0; min + (k + 0.5) * layerHeight < max; k++)
        {
            double z = min + (k + 0.5) * layerHeight;
            string name = layer ?? "Z=" + z.ToString("0.###", CultureInfo.InvariantCulture);
            var contours = Chain(Cut(triangles, z)).Select(pts => new CadPolyline(pts, true) { Layer = name }).ToList();
            if (contours.Count > 0) result.Add((z, contours));
        }
        return result;
    }

    /// <summary>Grid key of a point (0.01 µm), so that the cuts of neighbouring triangles meet.</summary>
    private static (long, long) Key(CadPoint p) => ((long)Math.Round(p.X * 1e5), (long)Math.Round(p.Y * 1e5));

    /// <summary>The segment each triangle leaves on the plane at <paramref name="z"/> (a vertex on the plane counts as above it).</summary>
    private static List<(CadPoint A, CadPoint B)> Cut(IReadOnlyList<(double X, double Y, double Z)[]> triangles, double z)
    {
        var segs = new List<(CadPoint, CadPoint)>();
        var cut = new List<CadPoint>(2);
        foreach (var t in triangles)
        {
            cut.Clear();
            for (int i = 0; i < 3; i++)
            {
                var (p, q) = (t[i], t[(i + 1) % 3]);
                if ((p.Z >= z) == (q.Z >= z)) continue;
                // The lower end first, so the neighbour sharing the edge computes the same point.
                if (p.Z > q.Z) (p, q) = (q, p);
                double f = (z - p.Z) / (q.Z - p.Z);
                cut.Add(new CadPoint(p.X + f * (q.X - p.X), p.Y + f * (q.Y - p.Y)));
            }
            if (cut.Count == 2 && Key(cut[0]) != Key(cut[1])) segs.Add((cut[0], cut[1]));
        }
        return segs;
    }

    /// <summary>Joins the segments end to end into the loops that close.</summary>
    private static List<List<CadPoint>> Chain(List<(CadPoint A, CadPoint B)> segs)
    {
        var at = new Dictionary<(long, long), List<int>>();
        for (int i = 0; i < segs.Count; i++)
            foreach (var p in new[] { segs[i].A, segs[i].B })
            {
                if (!at.TryGetValue(Key(p), out var l)) at[Key(p)] = l = new List<int>();
                l.Add(i);
            }
        var used = new bool[segs.Count];
        var loops = new List<List<CadPoint>>();
        for (int s = 0; s < segs.Count; s++)
        {
            if (used[s]) continue;
            used[s] = true;
            var pts = new List<CadPoint> { segs[s].A };
            var start = Key(segs[s].A);
            var cur = segs[s].B;
            while (Key(cur) != start)
            {
                pts.Add(cur);
                int next = at[Key(cur)].FirstOrDefault(i => !used[i], -1);
                if (next < 0) break;
                used[next] = true;
                cur = Key(segs[next].A) == Key(cur) ? segs[next].B : segs[next].A;
            }
            if (Key(cur) == start && pts.Count >= 3) loops.Add(pts);
        }
        return loops;
    }
}
