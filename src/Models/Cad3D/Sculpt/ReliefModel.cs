/*
 * Holds a heightfield sampled on a regular XY grid, with heights stored relative to BaseZ.
 * FromMesh builds it by keeping the highest triangle Z at each node, then snapshots the result as
 * Original. Sample bilinearly interpolates the nodes, and RayHit marches a ray against that
 * interpolated surface. Apply edits H in place with a radial brush, and Erase pulls heights back
 * toward the Original snapshot. ToMesh turns the grid back into a closed triangle mesh with a
 * skirt and base plate, and passes on any texture data.
 */
using System;
using System.Linq;
using System.Windows.Media.Media3D;
using CncController.Models.Cam;

namespace CncController.Models.Cad3D.Sculpt;

/// <summary>
/// Relief: a heightfield over the stock's footprint. H[i,j] = height above BaseZ; the original
/// snapshot lets Erase restore toward the uncut surface. The height field doubles as the
/// intersection surface for screen hits (conservative max-Z rasterization of the source mesh).
/// </summary>
public sealed class ReliefModel
{
    public double OriginX { get; }
    public double OriginY { get; }
    public double BaseZ { get; }     // lowest Z of the source mesh
    public double Cell { get; }
    public int NX { get; }
    public int NY { get; }
    /// <summary>
    /// Stored row by row at index j*NX+i, where node (i,j) sits at (OriginX+i*Cell, OriginY+j*Cell,
    /// BaseZ+H).
    /// </summary>
    public double[] H { get; }
    /// <summary>
    /// Stays all zero after construction until MarkOriginal swaps in a copy of H.
    /// </summary>
    public double[] Original { get; private set; }

    // Texture placement matrix carried from the source mesh to the render mesh.
    public System.Windows.Media.Media3D.Matrix3D TextureMatrix { get; set; } =
        System.Windows.Media.Media3D.Matrix3D.Identity;

    /// <summary>
    /// Cell is at least 0.05 and each axis has at least two nodes. Node counts round width/Cell, so
    /// width 10.2 with cell 0.5 gives round(20.4)+1 = 21 nodes and an actual Width of 10.
    /// </summary>
    public ReliefModel(double ox, double oy, double width, double height, double cell, double baseZ = 0)
    {
        OriginX = ox; OriginY = oy; BaseZ = baseZ;
        Cell = Math.Max(0.05, cell);
        NX = Math.Max(2, (int)Math.Round(width / Cell) + 1);
        NY = Math.Max(2, (int)Math.Round(height / Cell) + 1);
        H = new double[NX * NY];
        Original = new double[NX * NY];
    }

    /// <summary>
    /// Derived from the node count, so it can differ from the width passed to the constructor.
    /// </summary>
    public double Width  => (NX - 1) * Cell;
    public double Height => (NY - 1) * Cell;

    public double this[int i, int j]
    {
        get => H[j * NX + i];
        set => H[j * NX + i] = value;
    }

    /// <summary>
    /// A clone, so later brush edits to H leave the snapshot untouched.
    /// </summary>
    public void MarkOriginal() => Original = (double[])H.Clone();

    /// <summary>
    /// <paramref name="maxZ"/> raised to the highest node, so the Max Z of a relief made from a
    /// mesh covers the mesh and an add stroke never lowers it.
    /// </summary>
    public double CoverMaxZ(double maxZ) => Math.Max(maxZ, H.Max());

    /// <summary>Max-Z rasterization of the mesh's triangles onto the grid.</summary>
    public static ReliefModel FromMesh(StlModel mesh, int maxCells = 600)
    {
        // Bounds are refreshed before Min and Max are read.
        mesh.RecomputeBounds();
        double w = mesh.Max.X - mesh.Min.X, h = mesh.Max.Y - mesh.Min.Y;
        // The longer side gets about maxCells cells. A 300 x 120 mesh with maxCells 600 gives cell
        // 0.5, so NX = 601 and NY = 241.
        double cell = Math.Max(0.1, Math.Max(w, h) / maxCells);
        var d = new ReliefModel(mesh.Min.X, mesh.Min.Y, w, h, cell, mesh.Min.Z);
        // Negative infinity marks nodes that no triangle covers.
        var top = new double[d.NX * d.NY];
        Array.Fill(top, double.NegativeInfinity);

        foreach (var t in mesh.Triangles)
        {
            var A = t.V0; var B = t.V1; var C = t.V2;
            // Twice the signed XY area of the triangle. Vertical or degenerate triangles have no
            // footprint and are skipped.
            double den = (B.Y - C.Y) * (A.X - C.X) + (C.X - B.X) * (A.Y - C.Y);
            if (Math.Abs(den) < 1e-12) continue;
            // The triangle's XY bounding box, widened with floor and ceiling to whole node indices
            // and clamped to the grid.
            int i0 = Math.Max(0, (int)Math.Floor((Math.Min(A.X, Math.Min(B.X, C.X)) - d.OriginX) / cell));
            int i1 = Math.Min(d.NX - 1, (int)Math.Ceiling((Math.Max(A.X, Math.Max(B.X, C.X)) - d.OriginX) / cell));
            int j0 = Math.Max(0, (int)Math.Floor((Math.Min(A.Y, Math.Min(B.Y, C.Y)) - d.OriginY) / cell));
            int j1 = Math.Min(d.NY - 1, (int)Math.Ceiling((Math.Max(A.Y, Math.Max(B.Y, C.Y)) - d.OriginY) / cell));
            for (int j = j0; j <= j1; j++)
            for (int i = i0; i <= i1; i++)
            {
                double px = d.OriginX + i * cell, py = d.OriginY + j * cell;
                // Barycentric coordinates of the node. The -1e-6 tolerance accepts nodes lying on
                // shared edges, so seams between triangles are not dropped.
                double u = ((B.Y - C.Y) * (px - C.X) + (C.X - B.X) * (py - C.Y)) / den;
                double v = ((C.Y - A.Y) * (px - C.X) + (A.X - C.X) * (py - C.Y)) / den;
                double w3 = 1 - u - v;
                if (u < -1e-6 || v < -1e-6 || w3 < -1e-6) continue;
                double z = u * A.Z + v * B.Z + w3 * C.Z;
                int k = j * d.NX + i;
                // Keeping the largest Z means the upper surface wins where several layers overlap
                // in XY.
                if (z > top[k]) top[k] = z;
            }
        }
        for (int k = 0; k < top.Length; k++)
            d.H[k] = double.IsNegativeInfinity(top[k]) ? 0 : top[k] - d.BaseZ;
        // Snapshot taken after rasterization, so Erase restores toward the mesh surface.
        d.MarkOriginal();
        // Carry the source mesh's texture placement through to the relief.
        d.TextureRect = mesh.TextureRect;
        d.TextureMatrix = mesh.TextureMatrix;
        return d;
    }

    public double Sample(double x, double y)
    {
        // Converts to fractional grid coordinates. Points off the grid read as height 0.
        double fx = (x - OriginX) / Cell, fy = (y - OriginY) / Cell;
        if (fx < 0 || fy < 0 || fx > NX - 1 || fy > NY - 1) return 0;
        // Clamping to NX-2 makes the far edge use the last cell with tx = 1. For example, fx =
        // 3.25 gives i = 3 and weights 0.75 and 0.25 on nodes 3 and 4.
        int i = Math.Min((int)fx, NX - 2), j = Math.Min((int)fy, NY - 2);
        double tx = fx - i, ty = fy - j;
        return this[i, j] * (1 - tx) * (1 - ty) + this[i + 1, j] * tx * (1 - ty)
             + this[i, j + 1] * (1 - tx) * ty + this[i + 1, j + 1] * tx * ty;
    }

    // ---- screen-ray hit against the height surface (AABB slab + bisection) ----------------------

    public Point3D? RayHit(Point3D o, Vector3D d)
    {
        // A zero direction yields no hit. After Normalize, t measures distance along the ray.
        if (d.LengthSquared < 1e-18) return null;
        d.Normalize();

        // Starting both extremes at 0 keeps BaseZ inside the box. The extra 1 of padding lets the
        // march start above the highest node.
        double maxH = 0, minH = 0;
        foreach (var v in H) { if (v > maxH) maxH = v; if (v < minH) minH = v; }
        double hiZ = BaseZ + maxH + 1, loZ = BaseZ + minH - 1;
        double t0 = 0, t1 = 1e7;
        // Standard slab clipping of [t0,t1]. A ray parallel to a slab and outside it forces an
        // empty interval (t0 = 1, t1 = 0).
        void Slab(double oo, double dd, double lo, double hi)
        {
            if (Math.Abs(dd) < 1e-12) { if (oo < lo || oo > hi) { t0 = 1; t1 = 0; } return; }
            double a = (lo - oo) / dd, b = (hi - oo) / dd;
            if (a > b) { (a, b) = (b, a); }
            t0 = Math.Max(t0, a); t1 = Math.Min(t1, b);
        }
        Slab(o.X, d.X, OriginX, OriginX + Width);
        Slab(o.Y, d.Y, OriginY, OriginY + Height);
        Slab(o.Z, d.Z, loZ, hiZ);
        // The ray misses the grid's bounding box.
        if (t0 > t1) return null;

        // Signed height of the ray point above the interpolated surface, positive when the point
        // is above.
        double F(double t) { var p = o + d * t; return p.Z - (BaseZ + Sample(p.X, p.Y)); }
        // Half-cell steps are fine enough to catch most crossings between adjacent nodes.
        double step = Cell * 0.5;
        double ta = t0, fa = F(t0);
        // The loop runs to t1+step while tb is clamped to t1, so the final sample lands exactly on
        // t1.
        for (double t = t0 + step; t <= t1 + step; t += step)
        {
            double tb = Math.Min(t, t1), fb = F(tb);
            // Only a crossing from above to at-or-below the surface counts as a hit.
            if (fa >= 0 && fb <= 0)
            {
                // Twenty bisections shrink the bracket by a factor of about a million. tb stays on
                // the at-or-below side and is returned.
                for (int it = 0; it < 20; it++) { double m = (ta + tb) / 2; double fm = F(m); if (fm > 0) { ta = m; fa = fm; } else tb = m; }
                return o + d * tb;
            }
            ta = tb; fa = fb;
            if (tb >= t1) break;
        }
        return null;
    }

    // ---- brush edit (raised cosine around the hit) ----------------------------------------------

    public void Apply(SculptBrush brush, double cx, double cy, double radius, double strength,
                      double falloff, double maxHeight = double.PositiveInfinity, double minHeight = double.NegativeInfinity,
                      double dirX = 0, double dirY = 0)
    {
        // Node indices of the brush's bounding square, clamped to the grid.
        int i0 = Math.Max(0, (int)Math.Floor((cx - radius - OriginX) / Cell));
        int i1 = Math.Min(NX - 1, (int)Math.Ceiling((cx + radius - OriginX) / Cell));
        int j0 = Math.Max(0, (int)Math.Floor((cy - radius - OriginY) / Cell));
        int j1 = Math.Min(NY - 1, (int)Math.Ceiling((cy + radius - OriginY) / Cell));
        // The brush lies entirely off the grid.
        if (i0 > i1 || j0 > j1) return;

        // Smooth/Smudge read from this frame's snapshot so each cell gets a uniform blend per stamp.
        var src = brush == SculptBrush.Smooth || brush == SculptBrush.Smudge ? (double[])H.Clone() : H;
        // Deposit and Remove scale with both strength and radius. Strength 0.5 with radius 4 moves
        // a full-weight node by 0.1 per stamp.
        double rate = strength * radius * 0.05;
        for (int j = j0; j <= j1; j++)
        {
            for (int i = i0; i <= i1; i++)
            {
                double px = OriginX + i * Cell, py = OriginY + j * Cell;
                double r = Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy)) / radius;
                // Only nodes strictly inside the circle are touched.
                if (r >= 1) continue;
                double wt = Weight(r, falloff);
                int k = j * NX + i;
                switch (brush)
                {
                    // The result is clamped to maxHeight, which also caps nodes that were already
                    // above it.
                    case SculptBrush.Deposit: H[k] = Math.Min(maxHeight, H[k] + rate * wt); break;
                    // Moves a fraction min(1, strength*weight) of the way back to Original.
                    // Strength 1 restores the full-weight core completely.
                    case SculptBrush.Erase:   H[k] += (Original[k] - H[k]) * Math.Min(1.0, strength * wt); break;
                    // The result is floored at minHeight.
                    case SculptBrush.Remove:  H[k] = Math.Max(minHeight, H[k] - rate * wt); break;
                    case SculptBrush.Smooth:
                    {
                        // Averages the 3x3 neighbourhood from the snapshot. Edge nodes average 6
                        // values and corner nodes average 4.
                        double avg = 0; int n = 0;
                        for (int dj = -1; dj <= 1; dj++)
                        for (int di = -1; di <= 1; di++)
                        {
                            int ii = i + di, jj = j + dj;
                            if (ii < 0 || jj < 0 || ii >= NX || jj >= NY) continue;
                            avg += src[jj * NX + ii]; n++;
                        }
                        // The blend factor is 1.5 times stronger than Erase's, capped at 1.
                        H[k] += (avg / n - src[k]) * Math.Min(1.0, strength * wt * 1.5);
                        break;
                    }
                    case SculptBrush.Smudge:
                    {
                        // Pull material from "behind" the drag direction: reads the upstream
                        // bilinear sample from the frame snapshot and blends this cell toward it.
                        var sx = px - dirX; var sy = py - dirY;
                        double fx = (sx - OriginX) / Cell, fy = (sy - OriginY) / Cell;
                        // When the upstream point falls off the grid, the node is left unchanged.
                        if (fx < 0 || fy < 0 || fx > NX - 1 || fy > NY - 1) break;
                        int ii = Math.Min((int)fx, NX - 2), jj = Math.Min((int)fy, NY - 2);
                        double tx = fx - ii, ty = fy - jj;
                        // The same bilinear interpolation as Sample, but read from the snapshot
                        // rather than the live H.
                        double up = src[jj * NX + ii] * (1 - tx) * (1 - ty) + src[jj * NX + ii + 1] * tx * (1 - ty)
                                  + src[(jj + 1) * NX + ii] * (1 - tx) * ty + src[(jj + 1) * NX + ii + 1] * tx * ty;
                        H[k] += (up - src[k]) * Math.Min(1.0, strength * wt);
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Gives full weight out to radius fraction 1-falloff, then a raised cosine down to 0 at r = 1.
    /// With falloff 0.5, r = 0.75 gives x = 0.5 and weight 0.5. With falloff 0, every node inside
    /// the circle gets weight 1.
    /// </summary>
    private static double Weight(double r, double falloff)
    {
        double hard = 1 - Math.Clamp(falloff, 0, 1); // fraction of radius at full weight
        if (r <= hard) return 1;
        double x = (r - hard) / Math.Max(1e-9, 1 - hard);
        return 0.5 * (1 + Math.Cos(Math.PI * x));
    }

    // ---- render: triangle grid mesh over the height field, skirted to a base plate --------------

    public StlModel ToMesh(string name = "Relief")
    {
        var m = new StlModel { Name = name };
        // The plate sits 1 below the lower of BaseZ and the lowest node, so it stays underneath
        // even after Remove cuts below BaseZ.
        double bottom = BaseZ + Math.Min(0, H.Min()) - 1;
        Point3D P(int i, int j) => new(OriginX + i * Cell, OriginY + j * Cell, BaseZ + this[i, j]);
        Point3D B(int i, int j) => new(OriginX + i * Cell, OriginY + j * Cell, bottom);
        var n = new Vector3D();
        for (int j = 0; j < NY - 1; j++)
            for (int i = 0; i < NX - 1; i++)
            {
                // Two triangles per grid cell, wound counter-clockwise when seen from +Z.
                m.AddTriangle(P(i, j), P(i + 1, j), P(i + 1, j + 1), n);
                m.AddTriangle(P(i, j), P(i + 1, j + 1), P(i, j + 1), n);
            }
        // base plate + outer skirt
        m.AddTriangle(B(0, 0), B(NX - 1, NY - 1), B(NX - 1, 0), n);
        // Two triangles cover the whole footprint at the bottom level, wound so they face -Z.
        m.AddTriangle(B(0, 0), B(0, NY - 1), B(NX - 1, NY - 1), n);
        // Along the j = 0 and j = NY-1 edges, each grid segment gets a wall quad from the bottom
        // up to the surface.
        for (int i = 0; i < NX - 1; i++)
        {
            m.AddTriangle(B(i, 0), B(i + 1, 0), P(i + 1, 0), n); m.AddTriangle(B(i, 0), P(i + 1, 0), P(i, 0), n);
            m.AddTriangle(B(i + 1, NY - 1), B(i, NY - 1), P(i, NY - 1), n); m.AddTriangle(B(i + 1, NY - 1), P(i, NY - 1), P(i + 1, NY - 1), n);
        }
        // The same walls along the i = 0 and i = NX-1 edges, which closes the mesh.
        for (int j = 0; j < NY - 1; j++)
        {
            m.AddTriangle(B(0, j + 1), B(0, j), P(0, j), n); m.AddTriangle(B(0, j + 1), P(0, j), P(0, j + 1), n);
            m.AddTriangle(B(NX - 1, j), B(NX - 1, j + 1), P(NX - 1, j + 1), n); m.AddTriangle(B(NX - 1, j), P(NX - 1, j + 1), P(NX - 1, j), n);
        }
        m.RecomputeBounds();
        // Texture properties are copied only when an image is present.
        if (TextureImage != null)
        {
            m.TextureImage  = TextureImage;
            m.TextureRect   = TextureRect;
            m.TextureMatrix = TextureMatrix;
        }
        return m;
    }

    // Texture bytes + rect carried alongside the heightfield and passed on to the render mesh.
    public byte[] TextureImage { get; set; }
    /// <summary>
    /// FromMesh copies this from the source mesh, and ToMesh passes it on.
    /// </summary>
    public System.Windows.Rect TextureRect { get; set; }
}
