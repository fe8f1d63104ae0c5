using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using CncController.Models.Cam;

namespace CncController.Controls;

/// <summary>Vertex welding and Laplacian smoothing; uses only the mesh's point and vector values.</summary>
public static partial class CadMeshKernel
{
    /// <summary>
    /// Vertex indices of the triangles, three a triangle; vertices closer than 1e-5 mm weld into
    /// one. <paramref name="verts"/> receives the welded positions.
    /// </summary>
    private static int[] Weld(StlModel stl, List<Point3D> verts)
    {
        var ids = new Dictionary<(long, long, long), int>();
        var idx = new int[stl.Triangles.Count * 3];
        int n = 0;
        foreach (var t in stl.Triangles)
            foreach (var p in new[] { t.V0, t.V1, t.V2 })
            {
                var k = ((long)Math.Round(p.X * 1e5), (long)Math.Round(p.Y * 1e5), (long)Math.Round(p.Z * 1e5));
                if (!ids.TryGetValue(k, out int i)) { ids[k] = i = verts.Count; verts.Add(p); }
                idx[n++] = i;
            }
        return idx;
    }

    /// <summary>
    /// Laplacian smoothing: in each of <paramref name="passes"/> passes every welded vertex moves
    /// <paramref name="lambda"/> of the way towards the average of its edge neighbours. Vertices on
    /// an open boundary (an edge of one triangle only) stay, so an open patch keeps its outline.
    /// Returns a new model with recomputed normals.
    /// </summary>
    public static StlModel Smooth(StlModel stl, int passes, double lambda)
    {
        var verts = new List<Point3D>();
        var idx = Weld(stl, verts);
        var nb = new HashSet<int>[verts.Count];
        for (int v = 0; v < nb.Length; v++) nb[v] = new HashSet<int>();
        var edgeUse = new Dictionary<(int, int), int>();
        for (int i = 0; i < idx.Length; i++)
        {
            int a = idx[i], b = idx[i % 3 == 2 ? i - 2 : i + 1];
            if (a == b) continue;
            nb[a].Add(b); nb[b].Add(a);
            var e = a < b ? (a, b) : (b, a);
            edgeUse[e] = edgeUse.GetValueOrDefault(e) + 1;
        }
        var fixedV = new bool[verts.Count];
        foreach (var (e, uses) in edgeUse)
            if (uses == 1) fixedV[e.Item1] = fixedV[e.Item2] = true;

        var pos = verts.ToArray();
        for (int pass = 0; pass < passes; pass++)
        {
            var next = (Point3D[])pos.Clone();
            for (int v = 0; v < pos.Length; v++)
            {
                if (fixedV[v] || nb[v].Count == 0) continue;
                double x = 0, y = 0, z = 0;
                foreach (int w in nb[v]) { x += pos[w].X; y += pos[w].Y; z += pos[w].Z; }
                int c = nb[v].Count;
                next[v] = new Point3D(pos[v].X + lambda * (x / c - pos[v].X), pos[v].Y + lambda * (y / c - pos[v].Y),
                                      pos[v].Z + lambda * (z / c - pos[v].Z));
            }
            pos = next;
        }

        var res = new StlModel { Name = stl.Name, TextureImage = stl.TextureImage, TextureRect = stl.TextureRect, TextureMatrix = stl.TextureMatrix };
        for (int i = 0; i < idx.Length; i += 3)
        {
            Point3D a = pos[idx[i]], b = pos[idx[i + 1]], c = pos[idx[i + 2]];
            double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z, vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
            var n = new Vector3D(uy * vz - uz * vy, uz * vx - ux * vz, ux * vy - uy * vx);
            if (n.LengthSquared > 1e-18) n.Normalize();
            res.AddTriangle(a, b, c, n);
        }
        res.RecomputeBounds();
        return res;
    }
}
