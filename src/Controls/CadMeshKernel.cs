using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Media3D;
using CncController.Models.Cam;

namespace CncController.Controls;

/// <summary>
/// Mesh functions for STL models: statistics, wall thickness measurement, binary STL saving.
/// </summary>
public static partial class CadMeshKernel
{
    /// <summary>Mesh statistics as shown by the CAM panel.</summary>
    public readonly record struct MeshStats(int Vertices, int Triangles, double Volume, double Area,
                                            bool IsClosed, int BoundaryLoops, Point3D Min, Point3D Max);

    /// <summary>
    /// Counts welded vertices, sums area and enclosed volume, and counts open boundary loops
    /// (edges used by one triangle only). The mesh is closed when it has no boundary edge.
    /// </summary>
    public static MeshStats Stats(StlModel stl)
    {
        stl.RecomputeBounds();
        var verts = new List<Point3D>();
        var idx = Weld(stl, verts);

        double area = 0, vol = 0;
        // Directed edge counts; an edge is a boundary when its reverse is missing.
        var edges = new Dictionary<(int, int), int>();
        for (int ti = 0; ti < stl.Triangles.Count; ti++)
        {
            var t = stl.Triangles[ti];
            int a = idx[3 * ti], b = idx[3 * ti + 1], c = idx[3 * ti + 2];
            var cr = Vector3D.CrossProduct(t.V1 - t.V0, t.V2 - t.V0);
            area += 0.5 * cr.Length;
            vol += Vector3D.DotProduct((Vector3D)t.V0, Vector3D.CrossProduct((Vector3D)t.V1, (Vector3D)t.V2)) / 6.0;
            foreach (var e in new[] { (a, b), (b, c), (c, a) })
                if (e.Item1 != e.Item2) edges[e] = edges.TryGetValue(e, out int n) ? n + 1 : 1;
        }

        // Boundary edges chained into loops: each unvisited boundary edge starts a walk.
        var next = new Dictionary<int, List<int>>();
        foreach (var e in edges.Keys)
            if (!edges.ContainsKey((e.Item2, e.Item1)))
            {
                if (!next.TryGetValue(e.Item1, out var l)) next[e.Item1] = l = new List<int>();
                l.Add(e.Item2);
            }
        int loops = 0;
        foreach (var start in new List<int>(next.Keys))
        {
            while (next.TryGetValue(start, out var outs) && outs.Count > 0)
            {
                loops++;
                int cur = start;
                while (next.TryGetValue(cur, out var o) && o.Count > 0)
                {
                    int nx = o[^1]; o.RemoveAt(o.Count - 1);
                    cur = nx;
                    if (cur == start) break;
                }
            }
        }

        return new MeshStats(verts.Count, stl.Triangles.Count, Math.Abs(vol), area, loops == 0, loops, stl.Min, stl.Max);
    }

    /// <summary>
    /// Wall thickness: casts a ray from the centroid of at most <paramref name="maxSamples"/>
    /// triangles along the inward normal and measures the distance to the nearest hit opposite.
    /// Returns the minimum, the average and the number of rays that hit.
    /// </summary>
    public static (double min, double avg, int samples) WallThickness(StlModel stl, int maxSamples)
    {
        var tris = stl.Triangles;
        if (tris.Count == 0 || maxSamples <= 0) return (0, 0, 0);
        int stride = Math.Max(1, tris.Count / maxSamples);
        double min = double.MaxValue, sum = 0; int n = 0;
        for (int i = 0; i < tris.Count; i += stride)
        {
            var t = tris[i];
            var nrm = Vector3D.CrossProduct(t.V1 - t.V0, t.V2 - t.V0);
            if (nrm.LengthSquared < 1e-18) continue;
            nrm.Normalize();
            var o = new Point3D((t.V0.X + t.V1.X + t.V2.X) / 3, (t.V0.Y + t.V1.Y + t.V2.Y) / 3, (t.V0.Z + t.V1.Z + t.V2.Z) / 3);
            var dir = -nrm;
            double best = double.MaxValue;
            for (int j = 0; j < tris.Count; j++)
            {
                if (j == i) continue;
                double d = Ray(o, dir, tris[j]);
                if (d > 1e-6 && d < best) best = d;
            }
            if (best == double.MaxValue) continue;
            min = Math.Min(min, best); sum += best; n++;
        }
        return n == 0 ? (0, 0, 0) : (min, sum / n, n);
    }

    // Möller–Trumbore; distance along the ray, or -1 when missed.
    private static double Ray(Point3D o, Vector3D d, StlModel.Triangle t)
    {
        var e1 = t.V1 - t.V0; var e2 = t.V2 - t.V0;
        var p = Vector3D.CrossProduct(d, e2);
        double det = Vector3D.DotProduct(e1, p);
        if (Math.Abs(det) < 1e-12) return -1;
        double inv = 1 / det;
        var s = o - t.V0;
        double u = Vector3D.DotProduct(s, p) * inv;
        if (u < 0 || u > 1) return -1;
        var q = Vector3D.CrossProduct(s, e1);
        double v = Vector3D.DotProduct(d, q) * inv;
        if (v < 0 || u + v > 1) return -1;
        return Vector3D.DotProduct(e2, q) * inv;
    }

    /// <summary>Writes the model as a binary STL (80-byte header, count, 50 bytes a triangle).</summary>
    public static void SaveStl(StlModel stl, string path)
    {
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var w = new BinaryWriter(fs);
        var header = new byte[80];
        var name = System.Text.Encoding.ASCII.GetBytes(stl.Name ?? "model");
        Array.Copy(name, header, Math.Min(80, name.Length));
        w.Write(header);
        w.Write((uint)stl.Triangles.Count);
        foreach (var t in stl.Triangles)
        {
            var n = Vector3D.CrossProduct(t.V1 - t.V0, t.V2 - t.V0);
            if (n.LengthSquared > 1e-18) n.Normalize();
            w.Write((float)n.X); w.Write((float)n.Y); w.Write((float)n.Z);
            foreach (var p in new[] { t.V0, t.V1, t.V2 })
            { w.Write((float)p.X); w.Write((float)p.Y); w.Write((float)p.Z); }
            w.Write((ushort)0);
        }
    }
}
