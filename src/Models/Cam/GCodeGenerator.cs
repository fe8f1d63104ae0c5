using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Clipper2Lib;
using CncController.Models.Cad;

namespace CncController.Models.Cam
{
    /// <summary>
    /// Mill operations → G-code through the active post-processor profile (header, tool change,
    /// spindle, move templates, footer). The 2.5D operations are here; the 3D (STL) and 4th-axis
    /// operations are in GCodeGenerator.Mill3D.cs.
    /// </summary>
    public static partial class GCodeGenerator
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>A point of the path with its own Z.</summary>
        private readonly record struct P3(double X, double Y, double Z);

        /// <summary>Generates the whole program as text.</summary>
        public static string Generate(IReadOnlyList<CamOperation> ops, bool isLatheMode)
        {
            var sw = new StringWriter(Inv);
            Generate(ops, sw, isLatheMode);
            return sw.ToString();
        }

        /// <summary>
        /// Writes the program operation by operation to <paramref name="writer"/>, in list order.
        /// The post-processor rules (modal omission) are applied to each operation's block.
        /// </summary>
        public static void Generate(IReadOnlyList<CamOperation> ops, TextWriter writer, bool isLatheMode)
        {
            var post = PostProcessorManager.Current?.ResolveFor(isLatheMode)
                       ?? PostProcessorManager.BuiltinDefaults().First(p => p.IsLatheProfile == isLatheMode);
            var e = new Emitter(post, writer);
            var now = DateTime.Now;
            e.Block(post.Header, t => t.Replace("{DATE}", now.ToString("yyyy-MM-dd", Inv)).Replace("{TIME}", now.ToString("HH:mm:ss", Inv))
                                       .Replace("{PROGRAM}", "MILL").Replace("{MODE}", "G17"));
            int activeTool = int.MinValue;
            foreach (var op in ops)
            {
                e.Line("(" + $"{op.TypeName}: {op.Name}".Replace('(', '[').Replace(')', ']') + ")");
                var tool = op.Tool;
                if (tool.Number != activeTool)
                {
                    activeTool = tool.Number;
                    e.Block(post.ToolChange, t => t.Replace("{TOOL}", tool.Number.ToString(Inv))
                                                   .Replace("{TOOL2}", tool.Number.ToString("00", Inv))
                                                   .Replace("{NAME}", tool.Name).Replace("{DIA}", e.N(tool.Diameter)));
                    e.Block(post.SpindleOn, t => t.Replace("{RPM}", tool.SpindleSpeed.ToString("0", Inv)).Replace("{SFM}", "")
                                                  .Replace("{SPINDIR}", "M3").Replace("{MODE}", ""));
                    e.Block(post.Coolant, null);
                }
                var c = new Ctx(e, op);
                c.Retract();
                switch (op)
                {
                    case ProfileOperation p: Profile(c, p); break;
                    case PocketOperation p: Pocket(c, p); break;
                    case DrillOperation d: Drill(c, d); break;
                    case TextEngravingOperation t: Engrave(c, t); break;
                    case GrooveOperation g: Groove(c, g); break;
                    case VCarveOperation v: VCarve(c, v); break;
                    case Mill3DOperation m: Mill3D(c, m); break;
                    case MillRotaryOperation r: Rotary(c, r); break;
                }
                c.Retract();
                e.Flush();
            }
            e.Block(post.SpindleOff, null);
            e.Block(post.Footer, t => t.Replace("{DATE}", now.ToString("yyyy-MM-dd", Inv)).Replace("{TIME}", now.ToString("HH:mm:ss", Inv))
                                       .Replace("{PROGRAM}", "MILL"));
            e.Block(post.ProgramEnd, null);
            e.Flush();
        }

        // 3D (STL) roughing and finishing live in GCodeGenerator.Mill3D.cs, which needs the WPF
        // mesh types; without that part (the WPF-free test build) the call is dropped.
        static partial void Mill3D(Ctx c, Mill3DOperation op);

        // The rotary toolpath (MillRotaryToolpathGenerator) also reads the WPF mesh; same split.
        static partial void Rotary(Ctx c, MillRotaryOperation op);

        // ── Operations ─────────────────────────────────────────────────────

        private static void Profile(Ctx c0, ProfileOperation op)
        {
            foreach (var (c, contours) in Groups(c0, op))
            {
                double r = op.Tool.Radius, fa = op.FinishAllowance;
                var perContour = new List<List<(PathD path, bool closed)>>();
                foreach (var ct in contours)
                {
                    bool closed = ct.IsClosed && ct.Points.Count >= 3;
                    var src = ToPath(ct.Points);
                    double baseOff = !closed || op.Side == ProfileSide.On ? 0 : (r + fa) * (op.Side == ProfileSide.Outside ? 1 : -1);
                    var offs = WidenOffsets(op, baseOff);
                    var passes = new List<(PathD, bool)>();
                    foreach (var off in offs)
                    {
                        if (!closed) { passes.Add((Math.Abs(off) < 1e-9 ? src : OffsetLine(src, false, off), false)); continue; }
                        foreach (var p in Math.Abs(off) < 1e-9 ? new PathsD { src } : Inflate(new PathsD { src }, off))
                        {
                            // Climb with a clockwise spindle: clockwise around the outside,
                            // counter-clockwise inside; "on the line" keeps the drawn direction.
                            bool ccw = Clipper.IsPositive(p);
                            bool wantCcw = op.Side == ProfileSide.Inside ? true : op.Side == ProfileSide.Outside ? false : ccw;
                            if (op.Direction == MillDirection.Conventional) wantCcw = !wantCcw;
                            passes.Add((ccw == wantCcw ? p : Reverse(p), true));
                        }
                    }
                    perContour.Add(passes);
                }
                var levels = Levels(c.Top, c.Op.TotalDepth, op.Tool.DepthPerPass);
                double bottom = c.Top - c.Op.TotalDepth;
                void CutOne((PathD path, bool closed) ps, int li)
                {
                    var path = op.Direction == MillDirection.Mixed && li % 2 == 1 ? (ps.closed ? Reverse(ps.path) : Flip(ps.path)) : ps.path;
                    var pts = op.TabsEnabled && ps.closed && levels[li] < bottom + op.TabHeight - 1e-9
                        ? WithTabs(path, levels[li], bottom + op.TabHeight, op)
                        : Flat(path, levels[li]);
                    c.Cut(pts, ps.closed);
                    c.EndPass();
                }
                if (op.Order == CutOrder.LevelFirst)
                {
                    for (int li = 0; li < levels.Count; li++)
                        foreach (var passes in perContour) foreach (var ps in passes) CutOne(ps, li);
                }
                else
                {
                    foreach (var passes in perContour)
                        for (int li = 0; li < levels.Count; li++) foreach (var ps in passes) CutOne(ps, li);
                }
            }
        }

        /// <summary>
        /// Offsets of the widened profile passes (CutWidth above the tool diameter), the pass on
        /// the contour last so it finishes the wall.
        /// </summary>
        private static List<double> WidenOffsets(ProfileOperation op, double baseOff)
        {
            double w = op.CutWidth - op.Tool.Diameter;
            if (w <= 1e-6) return new List<double> { baseOff };
            int n = op.WidthStepover > 0 ? (int)Math.Ceiling(w / op.WidthStepover - 1e-9) + 1 : Math.Max(2, op.WidthSteps);
            double step = w / (n - 1);
            var dir = op.WidenDirection;
            if (dir == ProfileWidenDirection.Auto)
                dir = op.Side == ProfileSide.Outside ? ProfileWidenDirection.Outward
                    : op.Side == ProfileSide.Inside ? ProfileWidenDirection.Inward : ProfileWidenDirection.Both;
            var offs = new List<double>();
            for (int k = 0; k < n; k++)
                offs.Add(dir == ProfileWidenDirection.Both ? baseOff - w / 2 + k * step
                       : baseOff + (dir == ProfileWidenDirection.Outward ? 1 : -1) * k * step);
            return offs.OrderByDescending(o => Math.Abs(o - baseOff)).ToList();
        }

        private static void Pocket(Ctx c0, PocketOperation op)
        {
            foreach (var (c, contours) in Groups(c0, op))
            {
                double r = op.Tool.Radius;
                // Nested closed contours (frame + inner shapes) pocket by even-odd; islands are cut out.
                var region = Clipper.Union(new PathsD(contours.Where(k => k.IsClosed && k.Points.Count >= 3).Select(k => ToPath(k.Points))), FillRule.EvenOdd);
                var islands = ContourDetector.Detect(op.Islands).Where(k => k.IsClosed && k.Points.Count >= 3).Select(k => ToPath(k.Points));
                region = Clipper.Difference(region, new PathsD(islands), FillRule.NonZero);
                var first = Inflate(region, -(r + op.FinishAllowance));
                if (first.Count == 0) continue;
                double step = Math.Max(0.01, op.Tool.Diameter * op.StepOverPercent / 100.0);

                var passes = new List<(PathD path, bool closed)>();
                if (op.Strategy == PocketStrategy.Concentric)
                {
                    var rings = new List<PathsD>();
                    for (var cur = first; cur.Count > 0 && rings.Count < 10000; cur = Inflate(cur, -step)) rings.Add(cur);
                    // From the middle outwards, so the wall ring comes last.
                    for (int i = rings.Count - 1; i >= 0; i--)
                        foreach (var p in rings[i]) passes.Add((op.ClimbMilling ? p : Reverse(p), true));
                }
                else
                {
                    passes.AddRange(Zigzag(first, step, op.LineAngle).Select(l => (l, false)));
                    if (op.FinishContour)
                        foreach (var p in first) passes.Add((op.ClimbMilling ? p : Reverse(p), true));
                }

                var levels = Levels(c.Top, c.Op.TotalDepth, op.Tool.DepthPerPass);
                for (int li = 0; li < levels.Count; li++)
                {
                    for (int i = 0; i < passes.Count; i++)
                    {
                        var path = op.Direction == MillDirection.Mixed && li % 2 == 1
                            ? (passes[i].closed ? Reverse(passes[i].path) : Flip(passes[i].path)) : passes[i].path;
                        var pts = Flat(path, levels[li]);
                        if (i > 0) c.Link(pts[0], op.LinkMode, op.ArcLinkHeightPercent, q => InRegion(q, first));
                        c.Cut(pts, passes[i].closed);
                    }
                    c.EndPass();
                }
            }
        }

        /// <summary>Parallel lines at <paramref name="angleDeg"/> across the region, alternating direction.</summary>
        private static List<PathD> Zigzag(PathsD region, double step, double angleDeg)
        {
            double a = angleDeg * Math.PI / 180, ca = Math.Cos(a), sa = Math.Sin(a);
            // Rotate by -angle so the lines are horizontal, then back.
            var rot = new PathsD(region.Select(p => new PathD(p.Select(q => new PointD(q.x * ca + q.y * sa, -q.x * sa + q.y * ca)))));
            double minY = rot.SelectMany(p => p).Min(q => q.y), maxY = rot.SelectMany(p => p).Max(q => q.y);
            var lines = new List<PathD>();
            bool flip = false;
            for (double y = minY + Math.Min(step, maxY - minY) * 0.5; y < maxY; y += step)
            {
                var xs = new List<double>();
                foreach (var p in rot)
                    for (int i = 0; i < p.Count; i++)
                    {
                        var u = p[i]; var v = p[(i + 1) % p.Count];
                        if ((u.y > y) != (v.y > y)) xs.Add(u.x + (y - u.y) * (v.x - u.x) / (v.y - u.y));
                    }
                xs.Sort();
                var segs = new List<PathD>();
                for (int i = 0; i + 1 < xs.Count; i += 2)
                {
                    var s = new PathD { Back(xs[i], y), Back(xs[i + 1], y) };
                    segs.Add(flip ? Flip(s) : s);
                }
                if (flip) segs.Reverse();
                lines.AddRange(segs);
                flip = !flip;
            }
            return lines;
            PointD Back(double x, double y) => new(x * ca - y * sa, x * sa + y * ca);
        }

        private static void Drill(Ctx c0, DrillOperation op)
        {
            foreach (var (c, _) in Groups(c0, op, detect: false))
            {
                var e = c.E;
                double bottom = c.Top - c.Op.TotalDepth;
                // R plane: 1 mm above the stock (or lower when the safe height is lower).
                double rPlane = c.Top + Math.Min(1.0, c.Op.SafeHeight);
                foreach (var ent in c.Entities)
                {
                    CadPoint at;
                    if (ent is CadPointEntity pe) at = pe.Position;
                    else if (ent is CadCircle ci) at = ci.Center;
                    else if (ent is CadArc ar) at = ar.Center;
                    else continue;
                    c.Retract();
                    e.Rapid(at.X, at.Y, null);
                    if (op.Tool.Type == ToolType.Tap)
                    {
                        // Rigid tapping cycle: feed = pitch × rpm; G84.2 for a left-hand tap.
                        double f = op.Tool.ThreadPitch * op.Tool.SpindleSpeed;
                        string q = op.TapPeckDepth > 0 ? $" Q{e.N(op.TapPeckDepth)}" : "";
                        e.Line($"{(op.Tool.IsRightHandThread ? "G84" : "G84.2")} X{e.N(at.X)} Y{e.N(at.Y)} Z{e.N(bottom)} R{e.N(rPlane)}{q} F{e.N(f)}");
                        e.Line("G80");
                        continue;
                    }
                    e.Rapid(null, null, rPlane);
                    // Pecks written out as moves: feed one peck deeper, retract to R to clear
                    // chips, rapid back to just above the last depth.
                    double peck = op.PeckDepth > 0 ? op.PeckDepth : c.Op.TotalDepth;
                    double z = c.Top;
                    while (z > bottom + 1e-9)
                    {
                        double prev = z;
                        z = Math.Max(bottom, z - peck);
                        if (prev < c.Top) e.Rapid(null, null, Math.Min(rPlane, prev + 0.5));
                        e.Feed(null, null, z, op.Tool.PlungeRate);
                        if (z > bottom + 1e-9) e.Rapid(null, null, rPlane);
                    }
                    if (op.Dwell > 0) e.Line($"G4 P{e.N(op.Dwell)}");
                    e.Rapid(null, null, rPlane);
                }
            }
        }

        private static void Engrave(Ctx c0, TextEngravingOperation op)
        {
            foreach (var (c, contours) in Groups(c0, op))
            {
                var levels = Levels(c.Top, op.EngravingDepth, op.Tool.DepthPerPass);
                foreach (var ct in contours)
                    foreach (var z in levels)
                    { c.Cut(Flat(ToPath(ct.Points), z), ct.IsClosed); c.EndPass(); }
            }
        }

        private static void Groove(Ctx c0, GrooveOperation op)
        {
            foreach (var (c, contours) in Groups(c0, op))
            {
                double w = op.GrooveWidth - op.Tool.Diameter;
                var offs = new List<double> { 0 };
                if (w > 1e-6)
                {
                    double step = Math.Min(op.Tool.StepOver > 0 ? op.Tool.StepOver : op.Tool.Radius, op.Tool.Diameter);
                    int n = (int)Math.Ceiling(w / step - 1e-9) + 1;
                    double from = op.WidenSide == GrooveWidenSide.Both ? -w / 2 : 0;
                    double sgn = op.WidenSide == GrooveWidenSide.Right ? -1 : 1;
                    offs = Enumerable.Range(0, n).Select(k => op.WidenSide == GrooveWidenSide.Both ? from + k * w / (n - 1) : sgn * k * w / (n - 1)).ToList();
                }
                var levels = Levels(c.Top, c.Op.TotalDepth, op.Tool.DepthPerPass);
                foreach (var ct in contours)
                {
                    var src = ToPath(ct.Points);
                    foreach (var z in levels)
                        foreach (var off in offs)
                        {
                            c.Cut(Flat(Math.Abs(off) < 1e-9 ? src : OffsetLine(src, ct.IsClosed, off), z), ct.IsClosed);
                            c.EndPass();
                        }
                }
            }
        }

        /// <summary>
        /// V-Carve: two boundary chains give the groove; the tool runs on their middle line as deep
        /// as the V angle needs for the local width (half width / tan(half angle)), capped by
        /// MaxDepth. A chain without a pair is carved on the line at MaxDepth.
        /// </summary>
        private static void VCarve(Ctx c0, VCarveOperation op)
        {
            foreach (var (c, contours) in Groups(c0, op))
            {
                double tanHalf = Math.Tan(op.Tool.VBitHalfAngleRad);
                for (int i = 0; i < contours.Count; i++)
                {
                    var a = contours[i].Points;
                    var line = new List<(CadPoint p, double depth)>();
                    if (i + 1 < contours.Count && contours[i + 1].Points.Count == a.Count && !contours[i].IsClosed && !contours[i + 1].IsClosed)
                    {
                        var b = new List<CadPoint>(contours[++i].Points);
                        if (a[0].DistanceTo(b[0]) > a[0].DistanceTo(b[^1])) b.Reverse();
                        for (int k = 0; k < a.Count; k++)
                            line.Add((new CadPoint((a[k].X + b[k].X) / 2, (a[k].Y + b[k].Y) / 2), VDepth(op, a[k].DistanceTo(b[k]) / 2, tanHalf)));
                    }
                    else
                        line.AddRange(a.Select(p => (p, op.MaxDepth)));
                    if (line.Count == 0) continue;

                    // Roughing passes step down RoughingDepth each, then the full-depth pass.
                    int rough = op.RoughingDepth > 0 ? Math.Max(0, op.RoughingPasses) : 0;
                    for (int k = 1; k <= rough + 1; k++)
                    {
                        double cap = k <= rough ? k * op.RoughingDepth : double.MaxValue;
                        c.Cut(line.Select(q => new P3(q.p.X, q.p.Y, c.Top - Math.Min(q.depth, cap))).ToList(), false);
                        c.EndPass();
                    }
                }
            }
        }

        /// <summary>Depth at which a V bit of the given half angle is <paramref name="halfWidth"/> wide.</summary>
        private static double VDepth(VCarveOperation op, double halfWidth, double tanHalf)
        {
            if (!op.AutoDepth || tanHalf <= 1e-9) return op.MaxDepth;
            double d = halfWidth / tanHalf;
            return op.MaxDepth > 0 ? Math.Min(d, op.MaxDepth) : d;
        }

        // ── Shared helpers ─────────────────────────────────────────────────

        /// <summary>
        /// Splits the geometry by the entities' own Z level and depth (<see cref="CamOperation.WithEntityLevels"/>)
        /// and detects the contours of each group.
        /// </summary>
        private static IEnumerable<(Ctx c, List<Contour> contours)> Groups(Ctx c, CamOperation op, bool detect = true)
        {
            foreach (var g in op.Geometry.GroupBy(e => (e.Z, e.Depth)))
            {
                var ents = g.ToList();
                var cg = c.WithOp(op.WithEntityLevels(ents[0]), ents);
                yield return (cg, detect ? ContourDetector.Detect(ents) : new List<Contour>());
            }
        }

        /// <summary>Depth levels from the top down, DepthPerPass apart, the last at the full depth.</summary>
        private static List<double> Levels(double top, double depth, double perPass)
        {
            var l = new List<double>();
            if (depth <= 0) return l;
            double step = perPass > 0 ? perPass : depth;
            int n = (int)Math.Ceiling(depth / step - 1e-9);
            for (int i = 1; i <= n; i++) l.Add(top - Math.Min(depth, i * step));
            return l;
        }

        private static PathD ToPath(IEnumerable<CadPoint> pts) => new(pts.Select(p => new PointD(p.X, p.Y)));

        private static List<P3> Flat(PathD p, double z) => p.Select(q => new P3(q.x, q.y, z)).ToList();

        /// <summary>Reverses a path keeping its first point first.</summary>
        private static PathD Reverse(PathD p)
        {
            var r = new PathD(p.Count);
            if (p.Count == 0) return r;
            r.Add(p[0]);
            for (int i = p.Count - 1; i > 0; i--) r.Add(p[i]);
            return r;
        }

        /// <summary>Reverses an open chain end to end.</summary>
        private static PathD Flip(PathD p) { var r = new PathD(p); r.Reverse(); return r; }

        private static PathsD Inflate(PathsD paths, double delta) =>
            Clipper.InflatePaths(paths, delta, JoinType.Round, EndType.Polygon, 2.0, 4);

        /// <summary>Offsets a chain sideways (positive = left of travel), with mitred corners.</summary>
        private static PathD OffsetLine(PathD p, bool closed, double d)
        {
            int n = p.Count;
            var r = new PathD(n);
            (double x, double y) Normal(int i, int j)
            {
                double dx = p[j].x - p[i].x, dy = p[j].y - p[i].y, l = Math.Sqrt(dx * dx + dy * dy);
                return l < 1e-12 ? (0, 0) : (-dy / l, dx / l);
            }
            for (int i = 0; i < n; i++)
            {
                bool hasPrev = closed || i > 0, hasNext = closed || i < n - 1;
                var n1 = hasPrev ? Normal((i - 1 + n) % n, i) : Normal(i, i + 1);
                var n2 = hasNext ? Normal(i, (i + 1) % n) : n1;
                double mx = n1.x + n2.x, my = n1.y + n2.y, dot = n1.x * n2.x + n1.y * n2.y;
                // Mitre: d / (1 + cos) along n1 + n2, limited at sharp corners.
                double k = d / Math.Max(0.25, 1 + dot);
                if (Math.Abs(mx) + Math.Abs(my) < 1e-12) { mx = n1.x; my = n1.y; k = d; }
                r.Add(new PointD(p[i].x + mx * k, p[i].y + my * k));
            }
            return r;
        }

        /// <summary>
        /// Closed path at depth z with holding tabs: over each tab the tool rises to
        /// <paramref name="tabTop"/>, with ramps of TabAngleDeg at both ends (square when 0).
        /// Tabs are spread evenly, or sit at the manual points projected onto the path.
        /// </summary>
        private static List<P3> WithTabs(PathD path, double z, double tabTop, ProfileOperation op)
        {
            int n = path.Count;
            var cum = new double[n + 1];
            for (int i = 0; i < n; i++) cum[i + 1] = cum[i] + Dist(path[i], path[(i + 1) % n]);
            double len = cum[n];
            var centers = new List<double>();
            if (op.TabsManual)
                foreach (var mp in op.TabManualPoints)
                {
                    double best = double.MaxValue, at = 0;
                    for (int i = 0; i < n; i++)
                    {
                        var a = path[i]; var b = path[(i + 1) % n];
                        double dx = b.x - a.x, dy = b.y - a.y, l2 = dx * dx + dy * dy;
                        double t = l2 < 1e-12 ? 0 : Math.Clamp(((mp.X - a.x) * dx + (mp.Y - a.y) * dy) / l2, 0, 1);
                        double dd = Math.Pow(a.x + t * dx - mp.X, 2) + Math.Pow(a.y + t * dy - mp.Y, 2);
                        if (dd < best) { best = dd; at = cum[i] + t * Math.Sqrt(l2); }
                    }
                    centers.Add(at);
                }
            else
                for (int k = 0; k < op.TabCount; k++) centers.Add((k + 0.5) * len / Math.Max(1, op.TabCount));

            double half = (op.TabLength + op.Tool.Diameter) / 2;
            double ramp = op.TabAngleDeg > 0 && op.TabAngleDeg < 90 ? (tabTop - z) / Math.Tan(op.TabAngleDeg * Math.PI / 180) : 0;
            double ZAt(double s)
            {
                double zz = z;
                foreach (var cs in centers)
                {
                    double d = Math.Abs(s - cs); d = Math.Min(d, len - d);
                    if (d <= half) return tabTop;
                    if (ramp > 0 && d < half + ramp) zz = Math.Max(zz, tabTop - (d - half) / ramp * (tabTop - z));
                }
                return zz;
            }
            // Break points: the vertices plus every tab and ramp edge.
            var marks = new SortedSet<double>(cum.Take(n + 1));
            foreach (var cs in centers)
                foreach (var m in new[] { cs - half - ramp, cs - half, cs + half, cs + half + ramp })
                    marks.Add(((m % len) + len) % len);
            var pts = new List<P3>();
            int seg = 0;
            foreach (var s in marks)
            {
                while (seg < n - 1 && s > cum[seg + 1]) seg++;
                double l = cum[seg + 1] - cum[seg], t = l < 1e-12 ? 0 : (s - cum[seg]) / l;
                var a = path[seg]; var b = path[(seg + 1) % n];
                pts.Add(new P3(a.x + t * (b.x - a.x), a.y + t * (b.y - a.y), ZAt(s)));
            }
            // The closing point is added by Cut; drop the duplicate at the full length.
            if (pts.Count > 1 && Math.Abs(marks.Max - len) < 1e-9) pts.RemoveAt(pts.Count - 1);
            return pts;
        }

        private static double Dist(PointD a, PointD b) => Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));

        /// <summary>Is the point inside the region (even-odd over its paths, the edge counting as inside)?</summary>
        private static bool InRegion(PointD q, PathsD region)
        {
            int inside = 0;
            foreach (var p in region)
            {
                var r = Clipper.PointInPolygon(q, p);
                if (r == PointInPolygonResult.IsOn) return true;
                if (r == PointInPolygonResult.IsInside) inside++;
            }
            return inside % 2 == 1;
        }

        /// <summary>Are all samples of the straight link (and the arc apex, if given) cuttable?</summary>
        private static bool Cuttable(P3 a, P3 b, Func<PointD, bool> ok, PointD? apex = null)
        {
            if (apex is PointD ap && !ok(ap)) return false;
            for (int i = 0; i <= 8; i++)
                if (!ok(new PointD(a.X + (b.X - a.X) * i / 8, a.Y + (b.Y - a.Y) * i / 8))) return false;
            return true;
        }

        /// <summary>One operation's cutting state: the emitter, levels and feeds.</summary>
        private sealed class Ctx
        {
            public readonly Emitter E;
            public readonly CamOperation Op;
            public readonly List<CadEntity> Entities;
            /// <summary>Stock top: the operation's TopOfStock, or the 3D stock's top.</summary>
            public readonly double Top;
            public double Safe => Top + Op.SafeHeight;

            public Ctx(Emitter e, CamOperation op, List<CadEntity>? ents = null, double? top = null)
            { E = e; Op = op; Entities = ents ?? op.Geometry; Top = top ?? op.TopOfStock; }

            public Ctx WithOp(CamOperation op, List<CadEntity> ents) => new(E, op, ents);

            public Ctx WithTop(double top) => new(E, Op, Entities, top);

            /// <summary>Up to the safe height; never down, when the tool is already higher.</summary>
            public void Retract() { if (E.Z is not double z || z < Safe - 1e-9) E.Rapid(null, null, Safe); }

            /// <summary>
            /// Cuts the points in order (a closed path returns to its first point). Entry: from
            /// the current point straight down when the tool is already there below the safe
            /// height, otherwise retract, rapid over the start and plunge — vertically or on a
            /// ramp along the path.
            /// </summary>
            public void Cut(List<P3> pts, bool closed)
            {
                if (pts.Count == 0) return;
                var s = pts[0];
                bool there = E.X is double x && E.Y is double y && E.Z is double z0 && Math.Abs(x - s.X) < 1e-6 && Math.Abs(y - s.Y) < 1e-6 && z0 < Safe - 1e-9;
                double from;
                if (there) from = E.Z!.Value;
                else
                {
                    Retract();
                    E.Rapid(s.X, s.Y, null);
                    from = Math.Min(Safe, Top + 1.0);
                    E.Rapid(null, null, from);
                }
                if (from > s.Z) Plunge(pts, closed, from);
                for (int i = 1; i < pts.Count; i++) E.Feed(pts[i].X, pts[i].Y, pts[i].Z, Op.Tool.FeedRate);
                if (closed && pts.Count > 2) E.Feed(s.X, s.Y, s.Z, Op.Tool.FeedRate);
            }

            /// <summary>After a depth pass: retract when the operation asks for it at every pass.</summary>
            public void EndPass() { if (Op.RetractBetweenPasses) Retract(); }

            private void Plunge(List<P3> pts, bool closed, double from)
            {
                var s = pts[0];
                double tan = Math.Tan(Math.Clamp(Op.RampAngleDeg, 0.5, 89) * Math.PI / 180);
                if (Op.Plunge != PlungeStrategy.Ramp || pts.Count < 2) { E.Feed(null, null, s.Z, Op.Tool.PlungeRate); return; }
                // Ramp: walk along the path (around a loop, back and forth on an open chain)
                // descending at the ramp angle, then return along the same way at depth.
                double need = (from - s.Z) / tan, done = 0;
                var walked = new List<(double x, double y)> { (s.X, s.Y) };
                int idx = 0, dir = 1, guard = 0;
                while (done < need - 1e-9 && guard++ < 100000)
                {
                    int nx = idx + dir;
                    if (closed) nx = (nx + pts.Count) % pts.Count;
                    else if (nx < 0 || nx >= pts.Count) { dir = -dir; continue; }
                    var (ax, ay) = walked[^1];
                    double l = Math.Sqrt((pts[nx].X - ax) * (pts[nx].X - ax) + (pts[nx].Y - ay) * (pts[nx].Y - ay));
                    if (l < 1e-12) { idx = nx; continue; }
                    double take = Math.Min(l, need - done), t = take / l;
                    var p = (ax + (pts[nx].X - ax) * t, ay + (pts[nx].Y - ay) * t);
                    done += take;
                    E.Feed(p.Item1, p.Item2, from - done * tan, Op.Tool.PlungeRate);
                    walked.Add(p);
                    if (t >= 1 - 1e-12) idx = nx;
                }
                E.Feed(null, null, s.Z, Op.Tool.PlungeRate);
                for (int i = walked.Count - 2; i >= 0; i--) E.Feed(walked[i].x, walked[i].y, s.Z, Op.Tool.FeedRate);
            }

            /// <summary>
            /// Link to the next pass start at the same depth: straight or on an arc when the way
            /// stays in the cleared region, otherwise (or in Retract mode) the next Cut retracts.
            /// </summary>
            public void Link(P3 to, PocketLinkMode mode, double arcPct, Func<PointD, bool> ok)
            {
                if (mode == PocketLinkMode.Retract || E.X is not double x || E.Y is not double y || E.Z is not double z
                    || Math.Abs(z - to.Z) > 1e-9 || z >= Safe - 1e-9) { Retract(); return; }
                var from = new P3(x, y, z);
                double dx = to.X - x, dy = to.Y - y, chord = Math.Sqrt(dx * dx + dy * dy);
                if (mode == PocketLinkMode.Arc && chord > 1e-6)
                {
                    double h = chord * Math.Clamp(arcPct, 1, 100) / 100.0, k = (chord * chord / 4 + h * h) / (2 * h) - h;
                    double mx = (x + to.X) / 2, my = (y + to.Y) / 2, rx = dy / chord, ry = -dx / chord;
                    // Bulge to the right of travel (counter-clockwise arc) or to the left
                    // (clockwise), whichever keeps the apex in the cleared region.
                    foreach (double sg in new[] { 1.0, -1.0 })
                        if (Cuttable(from, to, ok, new PointD(mx + sg * rx * h, my + sg * ry * h)))
                        {
                            E.Arc(sg > 0, to.X, to.Y, mx - sg * rx * k - x, my - sg * ry * k - y, Op.Tool.FeedRate);
                            return;
                        }
                    Retract();
                }
                else if (Cuttable(from, to, ok)) E.Feed(to.X, to.Y, null, Op.Tool.FeedRate);
                else Retract();
            }
        }

        /// <summary>Writes blocks and moves through the post-processor templates.</summary>
        private sealed class Emitter
        {
            private readonly PostProcessor _post;
            private readonly TextWriter _w;
            private readonly StringBuilder _sb = new();
            private readonly string _fmt;
            public double? X, Y, Z;

            public Emitter(PostProcessor post, TextWriter w)
            {
                _post = post; _w = w;
                _fmt = "F" + Math.Clamp(post.CoordinateDecimals, 0, 6).ToString(Inv);
            }

            public string N(double v) => v.ToString(_fmt, Inv);

            public void Line(string s) => _sb.Append(s).Append('\n');

            /// <summary>Writes a template block line by line; blank templates write nothing.</summary>
            public void Block(string t, Func<string, string>? subst)
            {
                if (string.IsNullOrWhiteSpace(t)) return;
                foreach (var raw in t.Replace("\r\n", "\n").Split('\n'))
                {
                    var s = raw.TrimEnd();
                    if (s.Trim().Length == 0) continue;
                    Line(subst != null ? subst(s) : s);
                }
            }

            /// <summary>Applies the post-processor rules to the buffered block and writes it out.</summary>
            public void Flush()
            {
                var text = PostProcessorManager.ApplyPostProcessRules(_post, _sb.ToString());
                foreach (var l in text.Split('\n'))
                    if (l.Length > 0) _w.WriteLine(l);
                _sb.Clear();
            }

            public void Rapid(double? x, double? y, double? z) =>
                Move(Tpl(_post.RapidMove, "G0 X{X} Y{Y} Z{Z}"), x, y, z, null, null, null);

            public void Feed(double? x, double? y, double? z, double f) =>
                Move(Tpl(_post.LinearMove, "G1 X{X} Y{Y} Z{Z} F{F}"), x, y, z, f, null, null);

            /// <summary>
            /// An arc through the profile's template; an empty template takes the built-in line of
            /// the arc format (I/J centre offsets or an R radius, negative beyond a half circle).
            /// In the R format the template's centre words give way to the R word.
            /// </summary>
            public void Arc(bool ccw, double x, double y, double i, double j, double f)
            {
                string c = _post.ArcFormat == "R" ? "R{R}" : "I{I} J{J}";
                double r = Math.Sqrt(i * i + j * j) * ((x - X!.Value) * j - (y - Y!.Value) * i > 0 != ccw ? -1 : 1);
                string tpl = ccw ? Tpl(_post.ArcMoveCCW, $"G3 X{{X}} Y{{Y}} {c} F{{F}}") : Tpl(_post.ArcMoveCW, $"G2 X{{X}} Y{{Y}} {c} F{{F}}");
                if (_post.ArcFormat == "R" && !tpl.Contains("{R}"))
                    tpl = string.Join(' ', tpl.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Where(t => !t.Contains("{J}") && !t.Contains("{K}")).Select(t => t.Contains("{I}") ? "R{R}" : t));
                Move(tpl, x, y, null, f, i, j, r);
            }

            private static string Tpl(string t, string fallback) => string.IsNullOrWhiteSpace(t) ? fallback : t;

            /// <summary>
            /// Fills the template; an axis word whose value does not change (or is not given) is
            /// left out, and a move that changes nothing writes no line.
            /// </summary>
            private void Move(string tpl, double? x, double? y, double? z, double? f, double? i, double? j, double? r = null)
            {
                string? W(double? v, double? last) => v is double d && (last is not double l || N(d) != N(l)) ? N(d) : null;
                string? sx = W(x, X), sy = W(y, Y), sz = W(z, Z);
                bool arc = i != null;
                if (sx == null && sy == null && sz == null && !arc) return;
                var vals = new Dictionary<string, string?>
                {
                    ["{X}"] = sx, ["{Y}"] = sy, ["{Z}"] = sz, ["{F}"] = f is double ff ? N(ff) : null,
                    ["{I}"] = i is double ii ? N(ii) : null, ["{J}"] = j is double jj ? N(jj) : null, ["{K}"] = null, ["{R}"] = r is double rr ? N(rr) : null,
                };
                if (arc) { vals["{X}"] = N(x!.Value); vals["{Y}"] = N(y!.Value); }
                var words = new List<string>();
                bool anyAxis = arc;
                foreach (var tok in tpl.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    string w = tok; bool drop = false;
                    foreach (var kv in vals)
                        if (w.Contains(kv.Key)) { if (kv.Value == null) drop = true; else w = w.Replace(kv.Key, kv.Value); }
                    if (drop) continue;
                    words.Add(w);
                    anyAxis |= tok.Contains("{X}") || tok.Contains("{Y}") || tok.Contains("{Z}");
                }
                // A template without the changed axis (e.g. no Z on a plasma profile) writes nothing.
                if (anyAxis) Line(string.Join(' ', words));
                if (x != null) X = x; if (y != null) Y = y; if (z != null) Z = z;
            }
        }
    }
}
