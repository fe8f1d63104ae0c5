using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace CncController.Models.Cam
{
    /// <summary>
    /// 3D (STL) roughing and finishing over a heightmap, and the rotary operation's moves. Kept
    /// apart because the STL mesh and the rotary generator use WPF Media3D types.
    /// </summary>
    public static partial class GCodeGenerator
    {
        static partial void Mill3D(Ctx c, Mill3DOperation op)
        {
            if (op.Stl == null || op.Stl.Triangles.Count == 0) { c.E.Line("(Nincs STL modell a 3D művelethez)"); return; }
            var hm = new StlHeightmap(op.Stl, op.RasterResolution);
            double allowance = op is Mill3DRoughingOperation ro ? ro.FinishAllowance : ((Mill3DFinishingOperation)op).FinishAllowance;
            var ts = new ToolSurface(hm, op.Tool, allowance);

            // Stock: the STL box, the given box, or a closed polyline the tool stays on/in/outside.
            double x0, x1, y0, y1, top;
            PathsD? boundary = null;
            if (op.StockSource == Mill3DStockSource.Polyline && op.StockBoundary is { Count: >= 3 } sb)
            {
                double off = op.BoundarySide == ProfileSide.On ? 0 : op.BoundarySide == ProfileSide.Outside ? op.Tool.Radius : -op.Tool.Radius;
                boundary = Inflate(new PathsD { ToPath(sb) }, off);
                var all = boundary.SelectMany(p => p).ToList();
                if (all.Count == 0) return;
                x0 = all.Min(p => p.x); x1 = all.Max(p => p.x); y0 = all.Min(p => p.y); y1 = all.Max(p => p.y);
                top = op.StockTopZ;
            }
            else if (op.StockSource == Mill3DStockSource.Manual)
            { x0 = op.StockMinX; x1 = op.StockMaxX; y0 = op.StockMinY; y1 = op.StockMaxY; top = op.StockTopZ; }
            else
            { x0 = op.Stl.Min.X; x1 = op.Stl.Max.X; y0 = op.Stl.Min.Y; y1 = op.Stl.Max.Y; top = op.Stl.Max.Z; }
            c = c.WithTop(top);
            double floor = op.StockSource == Mill3DStockSource.Auto ? op.Stl.Min.Z : Math.Max(op.Stl.Min.Z, top - op.StockHeight);
            bool In(double x, double y) => x >= x0 - 1e-9 && x <= x1 + 1e-9 && y >= y0 - 1e-9 && y <= y1 + 1e-9
                                           && (boundary == null || InRegion(new PointD(x, y), boundary));

            // Raster lines across the stock, StepOverPercent of the diameter apart, sampled at the
            // heightmap resolution; each sample keeps the tool tip height there.
            double step = Math.Max(0.01, op.Tool.Diameter * op.StepOverPercent / 100.0), res = hm.Resolution;
            bool alongX = op.ScanDirection == Mill3DScanDirection.X;
            double a0 = alongX ? x0 : y0, a1 = alongX ? x1 : y1, b0 = alongX ? y0 : x0, b1 = alongX ? y1 : x1;
            var lines = new List<List<(double x, double y, double zt, bool inside)>>();
            int li = 0;
            for (double b = b0; b <= b1 + 1e-9; b += step, li++)
            {
                var l = new List<(double, double, double, bool)>();
                for (double a = a0; a <= a1 + 1e-9; a += res)
                {
                    double x = alongX ? a : b, y = alongX ? b : a;
                    l.Add((x, y, ts.At(x, y), In(x, y)));
                }
                // Mixed = zigzag; climb/conventional cut every line the same way.
                bool back = op.Direction == MillDirection.Mixed ? li % 2 == 1 : op.Direction == MillDirection.Conventional;
                if (back) l.Reverse();
                lines.Add(l);
            }

            if (op is Mill3DRoughingOperation r)
            {
                // Each level clears what lies above the part (tool tip height below the level).
                foreach (var z in Levels(top, top - floor, r.StepDown))
                {
                    bool ok(PointD q) => In(q.x, q.y) && ts.At(q.x, q.y) <= z + 1e-9;
                    bool first = true;
                    foreach (var l in lines)
                        foreach (var run in Runs(l, s => s.inside && s.zt <= z + 1e-9))
                        {
                            // Straight along the line at the level: its two ends are enough.
                            var pts = new List<P3> { new(run[0].x, run[0].y, z), new(run[^1].x, run[^1].y, z) };
                            if (!first) c.Link(pts[0], r.LinkMode, r.ArcLinkHeightPercent, ok);
                            c.Cut(pts, false);
                            first = false;
                        }
                    c.EndPass();
                }
                return;
            }

            var f = (Mill3DFinishingOperation)op;
            double tanSteep = Math.Tan(Math.Clamp(f.SteepAngleDeg, 0, 89.9) * Math.PI / 180);
            bool Steep(double x, double y) => f.Strategy == Mill3DFinishStrategy.Waterline || ts.Slope(x, y) > tanSteep;

            if (f.Strategy != Mill3DFinishStrategy.Waterline)
            {
                // Parallel: follow the surface along each line; in Combined mode only the flat parts.
                P3? last = null;
                foreach (var l in lines)
                    foreach (var run in Runs(l, s => s.inside && (f.Strategy == Mill3DFinishStrategy.Parallel || !Steep(s.x, s.y))))
                    {
                        var pts = run.Select(s => new P3(s.x, s.y, Math.Max(floor, s.zt))).ToList();
                        // A short step to the next line follows the surface instead of retracting.
                        if (last is P3 lp && Math.Sqrt(Math.Pow(pts[0].X - lp.X, 2) + Math.Pow(pts[0].Y - lp.Y, 2)) <= 1.5 * step)
                        {
                            int n = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(Math.Pow(pts[0].X - lp.X, 2) + Math.Pow(pts[0].Y - lp.Y, 2)) / res));
                            for (int i = 1; i < n; i++)
                            {
                                double x = lp.X + (pts[0].X - lp.X) * i / n, y = lp.Y + (pts[0].Y - lp.Y) * i / n;
                                c.E.Feed(x, y, Math.Max(floor, ts.At(x, y)), op.Tool.FeedRate);
                            }
                            c.E.Feed(pts[0].X, pts[0].Y, pts[0].Z, op.Tool.FeedRate);
                        }
                        c.Cut(pts, false);
                        last = pts[^1];
                    }
                c.Retract();
            }

            if (f.Strategy != Mill3DFinishStrategy.Parallel)
            {
                // Waterline: at each Z level, trace the outline of where the tool tip stands at or
                // above the level; in Combined mode only its steep stretches are cut.
                var grid = ts.Grid();
                foreach (var z in Levels(top, top - floor, f.WaterlineStepDown))
                {
                    var mask = grid.Select(g => g >= z ? 1f : float.MinValue).ToArray();
                    var loops = StlContourExtractor.ExtractTopSilhouette(new StlHeightmap(hm.MinX, hm.MinY, res, hm.Nx, hm.Ny, mask), res * 0.5);
                    foreach (var loop in loops)
                    {
                        var pts = loop.Select(p => (x: p.X, y: p.Y, zt: Math.Max(z, ts.At(p.X, p.Y)), inside: In(p.X, p.Y))).ToList();
                        if (pts.Count > 0) pts.Add(pts[0]);
                        foreach (var run in Runs(pts, s => s.inside && Steep(s.x, s.y)))
                        {
                            c.Cut(run.Select(s => new P3(s.x, s.y, s.zt)).ToList(), false);
                            c.Retract();
                        }
                    }
                }
            }
        }

        /// <summary>The maximal stretches of consecutive items that satisfy <paramref name="keep"/>.</summary>
        private static IEnumerable<List<T>> Runs<T>(IEnumerable<T> items, Func<T, bool> keep)
        {
            var cur = new List<T>();
            foreach (var it in items)
            {
                if (keep(it)) { cur.Add(it); continue; }
                if (cur.Count > 0) { yield return cur; cur = new List<T>(); }
            }
            if (cur.Count > 0) yield return cur;
        }

        /// <summary>
        /// Lowest tool tip height at a point that keeps the tool (flat, ball or V) off the surface,
        /// plus the allowance; negative infinity where no surface is under the tool.
        /// </summary>
        private sealed class ToolSurface
        {
            private readonly StlHeightmap _hm;
            private readonly double _allowance;
            private readonly ToolDefinition _tool;
            private readonly List<(int dr, int dc)> _disc = new();

            public ToolSurface(StlHeightmap hm, ToolDefinition tool, double allowance)
            {
                _hm = hm; _allowance = allowance; _tool = tool;
                double r = tool.Radius, res = hm.Resolution;
                // Cells that can lie under the tool wherever in the nearest cell its centre stands.
                int m = (int)Math.Ceiling(r / res) + 1;
                for (int dr = -m; dr <= m; dr++)
                    for (int dc = -m; dc <= m; dc++)
                        if (res * Math.Sqrt(dr * dr + dc * dc) <= r + res) _disc.Add((dr, dc));
            }

            /// <summary>At a point, measured from the cells' centres (a raster point may lie between them).</summary>
            public double At(double x, double y)
                => AtCell((y - _hm.MinY) / _hm.Resolution - 0.5, (x - _hm.MinX) / _hm.Resolution - 0.5);

            /// <summary>At a point given in cell units: cell (r, c)'s centre is (r, c).</summary>
            private double AtCell(double fr, double fc)
            {
                double best = double.NegativeInfinity, rad = _tool.Radius, tanHalf = Math.Tan(_tool.VBitHalfAngleRad);
                int r = (int)Math.Round(fr), c = (int)Math.Round(fc);
                foreach (var (dr, dc) in _disc)
                {
                    int rr = r + dr, cc = c + dc;
                    if (rr < 0 || cc < 0 || rr >= _hm.Ny || cc >= _hm.Nx) continue;
                    double d = _hm.Resolution * Math.Sqrt((rr - fr) * (rr - fr) + (cc - fc) * (cc - fc));
                    float z = _hm.Z[rr * _hm.Nx + cc];
                    if (d > rad + 1e-9 || z <= _hm.Empty) continue;
                    double drop = _tool.Type == ToolType.BallEnd ? rad - Math.Sqrt(Math.Max(0, rad * rad - d * d))
                                : _tool.Type == ToolType.VBit && tanHalf > 1e-9 ? d / tanHalf : 0;
                    if (z - drop > best) best = z - drop;
                }
                return best + _allowance;
            }

            /// <summary>The tool tip height for every heightmap cell (row-major).</summary>
            public double[] Grid()
            {
                var g = new double[_hm.Nx * _hm.Ny];
                for (int r = 0; r < _hm.Ny; r++)
                    for (int c = 0; c < _hm.Nx; c++) g[r * _hm.Nx + c] = AtCell(r, c);
                return g;
            }

            /// <summary>Surface slope (rise over run) at a point; a wall beside empty cells counts as vertical.</summary>
            public double Slope(double x, double y)
            {
                int c = (int)Math.Round((x - _hm.MinX) / _hm.Resolution - 0.5), r = (int)Math.Round((y - _hm.MinY) / _hm.Resolution - 0.5);
                float Z(int rr, int cc) => _hm.Z[Math.Clamp(rr, 0, _hm.Ny - 1) * _hm.Nx + Math.Clamp(cc, 0, _hm.Nx - 1)];
                float z0 = Z(r, c), zl = Z(r, c - 1), zr = Z(r, c + 1), zd = Z(r - 1, c), zu = Z(r + 1, c);
                if (z0 <= _hm.Empty) return 0;
                if (zl <= _hm.Empty || zr <= _hm.Empty || zd <= _hm.Empty || zu <= _hm.Empty) return double.PositiveInfinity;
                double gx = (zr - zl) / (2 * _hm.Resolution), gy = (zu - zd) / (2 * _hm.Resolution);
                return Math.Sqrt(gx * gx + gy * gy);
            }
        }

        static partial void Rotary(Ctx c, MillRotaryOperation op)
        {
            if (op.Stl == null || op.Stl.Triangles.Count == 0) { c.E.Line("(Nincs STL modell a 4. tengelyes művelethez)"); return; }
            var e = c.E;
            // Same words as RotaryGCodeEmitter: Y only for the simultaneous strategy, A on A moves.
            bool withY = op.Strategy == RotaryStrategy.Simultaneous;
            double? lx = null, ly = null, lz = null, la = null;
            foreach (var s in MillRotaryToolpathGenerator.Generate(op))
            {
                var w = new System.Text.StringBuilder();
                void Add(string axis, double v, ref double? last)
                {
                    if (last is double l && e.N(l) == e.N(v)) return;
                    w.Append(' ').Append(axis).Append(e.N(v)); last = v;
                }
                Add("X", s.X, ref lx);
                if (withY) Add("Y", s.Y, ref ly);
                Add("Z", s.Z, ref lz);
                if (s.IsAAxisMove) Add("A", s.ATarget, ref la);
                if (w.Length == 0) continue;
                e.Line(s.IsRapid ? "G0" + w : "G1" + w + (s.FeedRate > 0 ? " F" + e.N(s.FeedRate) : ""));
            }
            // The emitter no longer knows where the tool is; the next move writes all its words.
            e.X = e.Y = e.Z = null;
        }
    }
}
