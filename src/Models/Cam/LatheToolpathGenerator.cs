using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace CncController.Models.Cam;

/// <summary>
/// Turns a lathe operation into moves (Z, X radius) of the tool's reference point: the imaginary
/// tip of the nose for turning and boring tools (P1, P3 and the rest as in
/// <see cref="LatheValleyCompensation"/>), the −Z corner of the blade for grooving tools, the tip
/// for drills. Every operation starts and ends with a rapid at its clearance point.
/// </summary>
public static class LatheToolpathGenerator
{
    private const double Eps = 1e-6;
    /// <summary>Chip-breaking lift between pecks of a plain groove (mm).</summary>
    private const double ChipBreak = 0.5;

    public static List<LatheMove> Generate(LatheOperation op)
    {
        var m = new List<LatheMove>();
        switch (op)
        {
            case LatheRoughingOperation r:
                Rough(m, op, r.Strategy, r.DepthOfCut, r.FinishAllowance, false);
                if (r.WithFinish) Finish(m, op, 0, false);
                break;
            case LatheBoringRoughingOperation br:
                Rough(m, op, br.Strategy, br.DepthOfCut, br.FinishAllowance, true);
                if (br.WithFinish) Finish(m, op, 0, true);
                break;
            case LatheFinishingOperation f: Finish(m, op, f.SpringPasses, false); break;
            case LatheBoringFinishingOperation bf: Finish(m, op, bf.SpringPasses, true); break;
            case LatheThreadingOperation t: Thread(m, t); break;
            case LatheFacingOperation fc: Face(m, fc); break;
            case LatheDrillingOperation d: Drill(m, d); break;
            case LatheGroovingOperation g: Groove(m, g); break;
            case LatheGroovePlungeOperation gp:
                GroovePlunge(m, op, gp.StepOver, gp.PeckDepth, gp.FinishAllowance, gp.GrooveRetract);
                break;
            case LatheGrooveZigzagOperation gz:
                GrooveLevels(m, op, gz.DepthOfCut, gz.FinishAllowance, gz.GrooveRetract, true);
                if (gz.WithFinish) GrooveContour(m, op, 0);
                break;
            case LatheGrooveUnidirectionalOperation gu:
                GrooveLevels(m, op, gu.DepthOfCut, gu.FinishAllowance, gu.GrooveRetract, false);
                break;
            case LatheGrooveContourFinishOperation gc: GrooveContour(m, op, gc.SpringPasses); break;
        }
        return m;
    }

    /// <summary>True when the emitter wraps the operation in G41/G42 … G40: a finishing
    /// operation whose path is then the programmed contour itself.</summary>
    public static bool UsesTnrc(LatheOperation op)
        => op.NoseCompensation != TnrcMode.Off && op is LatheFinishingOperation or LatheBoringFinishingOperation;

    /// <summary>Debug dump of a point list (Z,X per line) into the temp folder; debug builds only.</summary>
    [Conditional("DEBUG")]
    public static void DumpCsv(string fileName, IEnumerable<LathePoint> points)
    {
        try
        {
            string dir = Path.Combine(Path.GetTempPath(), "CncController", "lathe_debug");
            Directory.CreateDirectory(dir);
            var sb = new StringBuilder("Z,X\n");
            foreach (var p in points)
                sb.Append(p.Z.ToString("F4", CultureInfo.InvariantCulture)).Append(',')
                  .Append(p.X.ToString("F4", CultureInfo.InvariantCulture)).Append('\n');
            File.WriteAllText(Path.Combine(dir, fileName), sb.ToString());
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // ── Shared geometry ─────────────────────────────────────────────────

    /// <summary>Offset of the reference point from the nose centre, in nose radii, matching the
    /// Z shift of <see cref="LatheValleyCompensation"/>.</summary>
    private static (double z, double x) Tip(ToolOrientation o) => o switch
    {
        ToolOrientation.P1 => (1, -1),
        ToolOrientation.P3 => (-1, -1),
        _ => (0, -1)
    };

    /// <summary>Orientation seen with X mirrored (internal work is computed as external, in
    /// X' = k − X with k beyond the part so that X' stays positive).</summary>
    private static ToolOrientation Mirror(ToolOrientation o) => o switch
    {
        ToolOrientation.P1 => ToolOrientation.P2, ToolOrientation.P2 => ToolOrientation.P1,
        ToolOrientation.P3 => ToolOrientation.P4, ToolOrientation.P4 => ToolOrientation.P3,
        ToolOrientation.P6 => ToolOrientation.P8, ToolOrientation.P8 => ToolOrientation.P6,
        _ => o
    };

    /// <summary>Contour in increasing Z with X mapped to k + s·X; null if it has fewer than two
    /// points.</summary>
    private static List<LathePoint>? Profile(LatheOperation op, double s = 1, double k = 0)
    {
        var pts = op.Contour?.Points;
        if (pts == null || pts.Count < 2) return null;
        var p = pts.Select(q => new LathePoint(q.Z, k + s * q.X)).ToList();
        if (p[0].Z > p[^1].Z) p.Reverse();
        return p;
    }

    internal static double StockRadius(LatheOperation op)
    {
        var c = op.Contour;
        if (c == null) return 0;
        if (c.StockRadius > 0) return c.StockRadius;
        return c.Points.Count > 0 ? c.Points.Max(p => p.X) : 0;
    }

    /// <summary>Stock surface: the stock radius outside, the pre-drilled bore radius inside.</summary>
    private static double Stock(LatheOperation op, bool inner) => !inner ? StockRadius(op) : op switch
    {
        LatheBoringRoughingOperation b => b.BoreDiameter / 2,
        LatheBoringFinishingOperation b => b.BoreDiameter / 2,
        _ => 0
    };

    /// <summary>Working frame X' = k + s·X: identity outside, mirrored beyond the part inside.</summary>
    private static (double s, double k) Frame(LatheOperation op, bool inner)
        => inner ? (-1, 2 * Math.Max(Stock(op, true), op.Contour?.Points.Max(p => p.X) ?? 0) + 1) : (1, 0);

    /// <summary>
    /// Path of the reference point that keeps the nose <paramref name="allow"/> clear of the
    /// profile: the valley-compensated path of a nose grown by the allowance, moved back to the
    /// real nose's reference point, without the clearance retracts the compensation adds.
    /// </summary>
    private static List<LathePoint> Envelope(List<LathePoint> prof, LatheOperation op, double stock, double allow, bool inner)
    {
        var o = inner ? Mirror(op.Tool.CamInsertOrientation) : op.Tool.CamInsertOrientation;
        var tool = new LatheToolDefinition { NoseRadius = op.Tool.NoseRadius + allow, NoseAngle = op.Tool.NoseAngle, Orientation = o };
        var path = LatheValleyCompensation.Compensate(prof, tool, stock, ValleyCompensationAlgorithm.ZBuffer);
        if (path.Count > 2 && path[0].Z == path[1].Z && path[0].X > path[1].X) path.RemoveAt(0);
        if (path.Count > 2 && path[^1].Z == path[^2].Z && path[^1].X > path[^2].X) path.RemoveAt(path.Count - 1);
        var (vz, vx) = Tip(o);
        var env = new List<LathePoint>();
        foreach (var p in path)   // the clipped sweep can end on a near-copy of its last point
            if (env.Count == 0 || env[^1].DistanceTo(new(p.Z - allow * vz, p.X - allow * vx)) > 1e-3)
                env.Add(new LathePoint(p.Z - allow * vz, p.X - allow * vx));
        return env;
    }

    /// <summary>X of a polyline (increasing Z) at z, held at the ends; the lower X at a vertical step.</summary>
    private static double XAt(List<LathePoint> pts, double z)
    {
        if (z <= pts[0].Z) return pts[0].X;
        if (z >= pts[^1].Z) return pts[^1].X;
        for (int i = 1; i < pts.Count; i++)
        {
            var a = pts[i - 1]; var b = pts[i];
            if (z > b.Z) continue;
            if (b.Z - a.Z < Eps) return Math.Min(a.X, b.X);
            return a.X + (z - a.Z) / (b.Z - a.Z) * (b.X - a.X);
        }
        return pts[^1].X;
    }

    // ── Roughing and finishing (X mirrored for internal work) ──────────

    private static void Rough(List<LatheMove> m, LatheOperation op, LatheRoughingStrategy strategy,
        double doc, double allow, bool inner)
    {
        var (s, k) = Frame(op, inner);
        var prof = Profile(op, s, k);
        if (prof == null || doc <= 0) return;
        void Rapid(double z, double x) => m.Add(new LatheMove(z, s * (x - k)));
        void Cut(double z, double x) => m.Add(new LatheMove(z, s * (x - k), op.EffectiveFeed));

        double stock = k + s * Stock(op, inner);
        var env = Envelope(prof, op, stock, allow, inner);
        double zc = op.StockFaceZ + op.SafeZ, xc = stock + op.SafeX;
        double zLo = double.MinValue, zHi = double.MaxValue, xLo = double.MinValue, xHi = double.MaxValue;
        if (op.UseRegion)
        {
            zLo = op.RegionZMin; zHi = op.RegionZMax;
            xLo = Math.Min(k + s * op.RegionXMin, k + s * op.RegionXMax); xHi = Math.Max(k + s * op.RegionXMin, k + s * op.RegionXMax);
        }
        double zTo = Math.Max(env[0].Z, zLo), zFrom = Math.Min(zc, zHi);
        double top = Math.Min(stock, xHi), xMin = Math.Max(env.Min(p => p.X), xLo);
        double lift = Math.Min(0.5, doc / 2);
        Rapid(zc, xc);
        if (top <= xMin + Eps) { return; }

        if (strategy == LatheRoughingStrategy.Offset)
        {
            var band = env.Where(p => p.Z >= zTo - Eps && p.Z <= zFrom + Eps).Reverse().ToList();
            for (int i = (int)Math.Ceiling((top - xMin) / doc - 1e-9) - 1; i >= 0 && band.Count > 0; i--)
            {
                double px = Math.Min(band[0].X + i * doc, top);
                LathePoint? air = null;
                Rapid(zFrom, px);
                foreach (var p in band)
                {
                    // Along the stock surface there is nothing to cut: one rapid covers the run.
                    double x = Math.Min(p.X + i * doc, top);
                    if (x >= top - Eps && px >= top - Eps) air = new LathePoint(p.Z, x);
                    else
                    {
                        if (air is LathePoint a) Rapid(a.Z, a.X);
                        air = null;
                        Cut(p.Z, x);
                    }
                    px = x;
                }
                if (air is LathePoint e) Rapid(e.Z, e.X);
                Rapid(band[^1].Z, xc);
                Rapid(zc, xc);
            }
            return;
        }

        // Straight passes along −Z, each ending by following the envelope up to the level above.
        double xPrev = top;
        for (double x = top - doc; ; x -= doc)
        {
            x = Math.Max(x, xMin);
            double zs = StopZ(env, x, zFrom, zTo);
            if (zs < zFrom - Eps)
            {
                Rapid(zFrom, xPrev + lift);
                Cut(zFrom, x);
                Cut(zs, x);
                double cz = zs, cx = x;
                for (int i = env.Count - 1; i >= 0; i--)
                {
                    var p = env[i];
                    if (p.Z >= cz - Eps) continue;
                    if (p.Z < zTo - Eps) break;
                    if (p.X >= xPrev)
                    {
                        double t = (xPrev - cx) / (p.X - cx);
                        cz += t * (p.Z - cz); cx = xPrev;
                        Cut(cz, cx);
                        break;
                    }
                    cz = p.Z; cx = p.X;
                    Cut(cz, cx);
                }
                Rapid(cz, cx + lift);
                Rapid(zFrom, cx + lift);
            }
            xPrev = x;
            if (x <= xMin + Eps) break;
        }
        Rapid(zc, xc);
    }

    /// <summary>Walking from <paramref name="zFrom"/> towards −Z, the first Z where the envelope
    /// rises above level x; <paramref name="zTo"/> if it never does.</summary>
    private static double StopZ(List<LathePoint> env, double x, double zFrom, double zTo)
    {
        if (XAt(env, zFrom) > x + Eps) return zFrom;
        for (int i = env.Count - 1; i > 0; i--)
        {
            var a = env[i - 1]; var b = env[i];
            if (a.Z >= zFrom) continue;
            if (b.Z <= zTo) break;
            if (a.X > x + Eps)
            {
                double zb = Math.Min(b.Z, zFrom), xb = XAt(env, zb);
                double z = xb >= x ? zb : zb + (x - xb) / (a.X - xb) * (a.Z - zb);
                return Math.Max(z, zTo);
            }
        }
        return zTo;
    }

    private static void Finish(List<LatheMove> m, LatheOperation op, int springPasses, bool inner)
    {
        var (s, k) = Frame(op, inner);
        var prof = Profile(op, s, k);
        if (prof == null) return;
        double f = op.EffectiveFeed;
        void Rapid(double z, double x) => m.Add(new LatheMove(z, s * (x - k)));
        void Cut(double z, double x, double feed) => m.Add(new LatheMove(z, s * (x - k), feed > 0 ? feed : f));

        double stock = k + s * Stock(op, inner);
        double zc = op.StockFaceZ + op.SafeZ, xc = stock + op.SafeX;
        var path = UsesTnrc(op) ? prof : Envelope(prof, op, stock, 0, inner);
        path.Reverse();   // from the free end towards the chuck
        if (op.UseRegion)
            path = path.Where(p => p.Z >= op.RegionZMin - Eps && p.Z <= op.RegionZMax + Eps).ToList();
        if (path.Count < 2) return;

        // Lead-in/out: at an angle from +Z towards the outside, or along the first/last segment.
        LathePoint Lead(LathePoint end, LathePoint prev, double angle, double len)
        {
            double dz, dx;
            if (op.ApproachMode == LatheApproachMode.ContourParallel)
            {
                double l = end.DistanceTo(prev);
                dz = (end.Z - prev.Z) / l; dx = (end.X - prev.X) / l;
            }
            else { dz = Math.Cos(angle * Math.PI / 180); dx = Math.Sin(angle * Math.PI / 180); }
            return new LathePoint(end.Z + dz * len, end.X + dx * len);
        }
        var first = path[0]; var last = path[^1];
        LathePoint? leadIn = op.ApproachLength > 0 ? Lead(first, path[1], op.ApproachAngle, op.ApproachLength) : null;
        LathePoint? leadOut = op.RetractLength > 0 ? Lead(last, path[^2], op.RetractAngle, op.RetractLength) : null;

        for (int pass = 0; pass <= Math.Max(0, springPasses); pass++)
        {
            var start = leadIn ?? first;
            Rapid(zc, xc);
            Rapid(Math.Max(zc, start.Z), start.X);
            if (start.Z < zc) Cut(start.Z, start.X, 0);
            if (leadIn != null) Cut(first.Z, first.X, op.ApproachFeed);
            for (int i = 1; i < path.Count; i++) Cut(path[i].Z, path[i].X, 0);
            var end = last;
            if (leadOut is LathePoint lo) { Cut(lo.Z, lo.X, op.RetractFeed); end = lo; }
            Rapid(end.Z, xc);
        }
        Rapid(zc, xc);
    }

    // ── Threading, facing, drilling ─────────────────────────────────────

    /// <summary>
    /// Radial-infeed threading: the first pass at ThreadFirstCut, then depths growing with the
    /// square root of the pass index to the full thread depth at the last pass, then the spring
    /// passes at full depth. Taper is the radial change from StartZ to EndZ.
    /// </summary>
    private static void Thread(List<LatheMove> m, LatheThreadingOperation t)
    {
        double h = t.EffectiveThreadDepth;
        double c1 = Math.Min(t.ThreadFirstCut > 0 ? t.ThreadFirstCut : h, h);
        double s = t.IsInternal ? -1 : 1;   // cuts go towards −s·X
        double crest = t.IsInternal ? t.MajorDiameter / 2 - h : t.MajorDiameter / 2;
        double xc = crest + s * (t.SafeX + Math.Abs(t.Taper));
        double zs = t.StartZ + t.SafeZ;
        int n = Math.Max(1, t.NumberOfPasses);
        m.Add(new LatheMove(zs, xc));
        for (int k = 1; k <= n + Math.Max(0, t.SpringPasses); k++)
        {
            double d = k >= n ? h : c1 + (h - c1) * Math.Sqrt((k - 1.0) / (n - 1));
            double x = crest - s * d;
            m.Add(new LatheMove(zs, x));
            m.Add(new LatheMove(t.EndZ, x + t.Taper, t.Pitch)
            {
                ThreadPitch = t.Pitch, ThreadHalfAngle = t.ThreadAngle / 2,
                ThreadInternal = t.IsInternal, ThreadStartZ = zs,
            });
            m.Add(new LatheMove(t.EndZ, xc));
            m.Add(new LatheMove(zs, xc));
        }
    }

    private static void Face(List<LatheMove> m, LatheFacingOperation fc)
    {
        double zc = fc.StockFaceZ + fc.SafeZ, xs = fc.FromDiameter / 2 + fc.SafeX, xe = fc.ToDiameter / 2;
        double step = fc.DepthPerPass > 0 ? fc.DepthPerPass : fc.TotalDepth;
        m.Add(new LatheMove(zc, xs));
        for (double depth = 0; depth < fc.TotalDepth - Eps;)
        {
            depth = Math.Min(depth + step, fc.TotalDepth);
            double z = fc.StockFaceZ - depth;
            m.Add(new LatheMove(z, xs));
            m.Add(new LatheMove(z, xe, fc.EffectiveFeed));
            m.Add(new LatheMove(zc, xe));
            m.Add(new LatheMove(zc, xs));
        }
    }

    /// <summary>Peck drilling on the axis: each peck feeds from just above the last depth and
    /// retracts fully in front of the face.</summary>
    private static void Drill(List<LatheMove> m, LatheDrillingOperation d)
    {
        double zc = d.StockFaceZ + d.SafeZ, xc = StockRadius(d) + d.SafeX;
        double peck = d.PeckDepth > 0 ? d.PeckDepth : d.TotalDepth;
        m.Add(new LatheMove(zc, xc));
        m.Add(new LatheMove(zc, 0));
        for (double depth = 0; depth < d.TotalDepth - Eps;)
        {
            if (depth > 0) m.Add(new LatheMove(Math.Min(zc, d.StockFaceZ - depth + ChipBreak), 0));
            depth = Math.Min(depth + peck, d.TotalDepth);
            m.Add(new LatheMove(d.StockFaceZ - depth, 0, d.EffectiveFeed));
            m.Add(new LatheMove(zc, 0));
        }
        m.Add(new LatheMove(zc, xc));
    }

    // ── Grooving (external; the blade's −Z corner is the reference) ─────

    private static double BladeWidth(LatheOperation op, double grooveWidth)
        => op.Tool.Width > 0 ? Math.Min(op.Tool.Width, grooveWidth) : grooveWidth;

    /// <summary>Evenly spaced positions from a to b, at most <paramref name="step"/> apart.</summary>
    private static IEnumerable<double> Positions(double a, double b, double step)
    {
        if (b - a < Eps || step <= 0) { yield return a; yield break; }
        int n = Math.Max(1, (int)Math.Ceiling((b - a) / step - 1e-9));
        for (int i = 0; i <= n; i++) yield return a + (b - a) * i / n;
    }

    /// <summary>Plunges at z in pecks from the top to the floor, lifting between pecks.</summary>
    private static void Plunge(List<LatheMove> m, double z, double floor, double top, double xc, double peck, double lift, double f)
    {
        m.Add(new LatheMove(z, xc));
        if (peck <= 0) peck = top - floor;
        for (double x = top; x > floor + Eps;)
        {
            x = Math.Max(x - peck, floor);
            m.Add(new LatheMove(z, x, f));
            if (x > floor + Eps && lift > 0) m.Add(new LatheMove(z, x + lift));
        }
        m.Add(new LatheMove(z, xc));
    }

    private static void Groove(List<LatheMove> m, LatheGroovingOperation g)
    {
        double w0 = g.GrooveWidth > 0 ? g.GrooveWidth : g.Tool.Width;
        double w = BladeWidth(g, w0), floor = g.TargetDiameter / 2, top = Math.Max(StockRadius(g), floor);
        double zc = g.StockFaceZ + g.SafeZ, xc = top + g.SafeX;
        m.Add(new LatheMove(zc, xc));
        foreach (double z in Positions(g.GrooveZ, g.GrooveZ + w0 - w, 0.8 * w))
            Plunge(m, z, floor, top, xc, g.PeckDepth, ChipBreak, g.EffectiveFeed);
        m.Add(new LatheMove(zc, xc));
    }

    /// <summary>Lowest X the blade's −Z corner may reach at z: the highest profile point under
    /// the blade (just inside its two edges).</summary>
    private static double BladeFloor(List<LathePoint> prof, double z, double w)
    {
        double lo = z + 1e-4, hi = z + Math.Max(w, 2e-4) - 1e-4;
        double x = Math.Max(XAt(prof, lo), XAt(prof, hi));
        foreach (var p in prof) if (p.Z > lo && p.Z < hi) x = Math.Max(x, p.X);
        return x;
    }

    /// <summary>Blade positions across a groove profile: a grid plus the points where an edge of
    /// the blade meets a profile vertex.</summary>
    private static List<double> GrooveGrid(List<LathePoint> prof, double w)
    {
        double a = prof[0].Z, b = prof[^1].Z - w;
        var zs = new List<double> { b };
        for (int i = 0; a + 0.1 * i < b; i++) zs.Add(a + 0.1 * i);
        foreach (var p in prof) { zs.Add(p.Z); zs.Add(p.Z - w); }
        var grid = new List<double>();
        foreach (double z in zs.Where(z => z >= a - Eps && z <= b + Eps).OrderBy(z => z))
            if (grid.Count == 0 || z - grid[^1] > Eps) grid.Add(z);
        return grid;
    }

    private static void GroovePlunge(List<LatheMove> m, LatheOperation op, double stepOver, double peck, double allow, double lift)
    {
        var prof = Profile(op);
        if (prof == null) return;
        double w = BladeWidth(op, prof[^1].Z - prof[0].Z), top = StockRadius(op);
        double zc = op.StockFaceZ + op.SafeZ, xc = top + op.SafeX;
        m.Add(new LatheMove(zc, xc));
        foreach (double z in Positions(prof[0].Z, prof[^1].Z - w, stepOver > 0 ? stepOver : 0.8 * w))
            Plunge(m, z, BladeFloor(prof, z, w) + allow, top, xc, peck, lift, op.EffectiveFeed);
        m.Add(new LatheMove(zc, xc));
    }

    /// <summary>Radial levels across the groove: alternating direction (zigzag) or always
    /// towards +Z with a rapid return (unidirectional).</summary>
    private static void GrooveLevels(List<LatheMove> m, LatheOperation op, double doc, double allow, double lift, bool zigzag)
    {
        var prof = Profile(op);
        if (prof == null || doc <= 0) return;
        double w = BladeWidth(op, prof[^1].Z - prof[0].Z), top = StockRadius(op), f = op.EffectiveFeed;
        double zc = op.StockFaceZ + op.SafeZ, xc = top + op.SafeX;
        var grid = GrooveGrid(prof, w).Select(z => (z, x: BladeFloor(prof, z, w) + allow)).ToList();
        double bottom = grid.Min(p => p.x);
        m.Add(new LatheMove(zc, xc));
        bool forward = true, first = true;
        for (double x = top - doc; ; x -= doc)
        {
            x = Math.Max(x, bottom);
            var open = grid.Where(p => p.x <= x + Eps).ToList();
            if (open.Count > 0)
            {
                double a = forward ? open[0].z : open[^1].z, b = forward ? open[^1].z : open[0].z;
                if (first) m.Add(new LatheMove(a, xc));
                else m.Add(new LatheMove(a, m[^1].X));
                m.Add(new LatheMove(a, x, f));
                m.Add(new LatheMove(b, x, f));
                m.Add(new LatheMove(b, x + lift));
                first = false;
                if (zigzag) forward = !forward;
            }
            if (x <= bottom + Eps) break;
        }
        m.Add(new LatheMove(m[^1].Z, xc));
        m.Add(new LatheMove(zc, xc));
    }

    /// <summary>One pass along the groove profile (down the −Z wall, along the floor, up the +Z
    /// wall), repeated for the spring passes.</summary>
    private static void GrooveContour(List<LatheMove> m, LatheOperation op, int springPasses)
    {
        var prof = Profile(op);
        if (prof == null) return;
        double w = BladeWidth(op, prof[^1].Z - prof[0].Z), top = StockRadius(op);
        double zc = op.StockFaceZ + op.SafeZ, xc = top + op.SafeX;
        var path = new List<LathePoint>();
        foreach (double z in GrooveGrid(prof, w))
        {
            double xl = BladeFloor(prof, z - 2e-4, w), xr = BladeFloor(prof, z + 2e-4, w);
            path.Add(new LathePoint(z, xl));
            if (Math.Abs(xr - xl) > Eps) path.Add(new LathePoint(z, xr));
        }
        // Points in line with their neighbours add nothing to the pass.
        for (int i = path.Count - 2; i > 0; i--)
        {
            var (p, q, r) = (path[i - 1], path[i], path[i + 1]);
            if (Math.Abs((q.Z - p.Z) * (r.X - p.X) - (q.X - p.X) * (r.Z - p.Z)) < 1e-9) path.RemoveAt(i);
        }
        m.Add(new LatheMove(zc, xc));
        for (int pass = 0; pass <= Math.Max(0, springPasses); pass++)
        {
            m.Add(new LatheMove(path[0].Z, xc));
            foreach (var p in path) m.Add(new LatheMove(p.Z, Math.Min(p.X, top), op.EffectiveFeed));
            m.Add(new LatheMove(path[^1].Z, xc));
        }
        m.Add(new LatheMove(zc, xc));
    }
}
