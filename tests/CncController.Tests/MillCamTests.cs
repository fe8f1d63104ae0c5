/*
 * Checks milling CAM from operation to program. GCodeGenerator or RotaryGCodeEmitter turns
 * operations into text, which the tests read back either with the local Feeds parser or through
 * GCodeParser and MotionPlanner before checking the geometry of the cut points. Helpers give the
 * signed distance to a square and the nearness to a chain of points, so profile offsets and pocket
 * coverage can be checked as numbers. Other tests cover the operation DTO round trip, project
 * order with disabled operations, tool changes, the R arc format, and how a hole feature becomes
 * drill or pocket operations.
 */
using System.Globalization;
using System.Text.Json;
using CncController.Models;
using CncController.Models.Cad;
using CncController.Models.Cad3D.Features;
using CncController.Models.Cam;
using CncController.Motion;
using CncController.Parsing;
using Xunit;

namespace CncController.Tests;

public class MillCamTests
{
    private static CadPolyline Square(double x0, double y0, double size) => new(new[]
    {
        new CadPoint(x0, y0), new CadPoint(x0 + size, y0), new CadPoint(x0 + size, y0 + size), new CadPoint(x0, y0 + size),
    }, isClosed: true);

    /// <summary>
    /// A Ø6 cutter (radius 3) cutting 2 mm per pass; the offsets and depth levels the tests expect
    /// follow from these values.
    /// </summary>
    private static ToolDefinition Tool6 => new() { Number = 1, Diameter = 6, DepthPerPass = 2, FeedRate = 600, PlungeRate = 200 };

    /// <summary>Feed moves (G1) with modal coordinates resolved.</summary>
    internal static List<(double X, double Y, double Z)> Feeds(string gcode)
    {
        // Carries the last G word and the last X, Y and Z across lines, and adds a point only for
        // a line that names a coordinate while the mode is exactly "G1".
        var r = new List<(double, double, double)>();
        double x = 0, y = 0, z = 0; string mode = "";
        foreach (var raw in gcode.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("(")) continue;
            bool move = false;
            foreach (var w in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                double V() => double.Parse(w[1..], CultureInfo.InvariantCulture);
                switch (w[0])
                {
                    // Any G word, whether G0 or G90, replaces the mode, so the last G word on a
                    // line decides it.
                    case 'G': mode = w; break;
                    case 'X': x = V(); move = true; break;
                    case 'Y': y = V(); move = true; break;
                    case 'Z': z = V(); move = true; break;
                }
            }
            if (move && mode == "G1") r.Add((x, y, z));
        }
        return r;
    }

    /// <summary>Distance of a point from the boundary of the axis-aligned square [lo, hi]².</summary>
    private static double FromSquare(double x, double y, double lo, double hi)
    {
        // dx and dy are how far the point lies beyond the square on each axis, and 0 within its
        // span. For (23, 10) in [0, 20], dx = 3 and dy = 0, so the result is 3; for (3, 10) both
        // are 0 and the result is −min(3, 17, 10, 10) = −3.
        double dx = Math.Max(lo - x, Math.Max(0, x - hi)), dy = Math.Max(lo - y, Math.Max(0, y - hi));
        if (dx > 0 || dy > 0) return Math.Sqrt(Math.Max(0, dx) * Math.Max(0, dx) + Math.Max(0, dy) * Math.Max(0, dy));
        // Inside the square the result is minus the distance to the nearest edge, so deeper points
        // read more negative.
        return -Math.Min(Math.Min(x - lo, hi - x), Math.Min(y - lo, hi - y));
    }

    [Fact]
    public void OutsideProfileRunsToolRadiusOffTheSquareAtEachDepth()
    {
        // A total depth of 3 at 2 mm per pass gives levels at −2 and −3.
        var op = new ProfileOperation { Side = ProfileSide.Outside, Tool = Tool6, TotalDepth = 3, Geometry = { Square(0, 0, 20) } };
        var feeds = Feeds(GCodeGenerator.Generate(new CamOperation[] { op }, false));

        var levels = feeds.Select(f => f.Z).Where(z => z < 0).Distinct().OrderBy(z => z).ToList();
        Assert.Equal(new[] { -3.0, -2.0 }, levels);
        foreach (var lv in levels)
        {
            var at = feeds.Where(f => f.Z == lv).ToList();
            Assert.True(at.Count > 4);
            // Radius 3 off the square: straight runs sit 3 mm from an edge, and corner arcs sit 3
            // mm from the corner.
            Assert.All(at, f => Assert.InRange(FromSquare(f.X, f.Y, 0, 20), 2.99, 3.01));
            // The pass goes all the way round.
            Assert.True(at.Max(f => f.X) > 22.9 && at.Min(f => f.X) < -2.9 && at.Max(f => f.Y) > 22.9 && at.Min(f => f.Y) < -2.9);
        }
    }

    [Fact]
    public void InsidePocketKeepsToolInsideAndClearsTheMiddle()
    {
        foreach (var strategy in new[] { PocketStrategy.Concentric, PocketStrategy.Zigzag })
        {
            var op = new PocketOperation { Strategy = strategy, StepOverPercent = 50, Tool = Tool6, TotalDepth = 2, Geometry = { Square(0, 0, 30) } };
            // Keeps only the final-depth pass at Z −2, which is a single 2 mm pass.
            var cut = Feeds(GCodeGenerator.Generate(new CamOperation[] { op }, false)).Where(f => f.Z < -1.999).ToList();

            Assert.NotEmpty(cut);
            // A value of −2.99 or less means the tool centre stays at least its radius inside the
            // 30 mm square.
            Assert.All(cut, f => Assert.True(FromSquare(f.X, f.Y, 0, 30) <= -2.99, $"{strategy}: {f}"));
            // Every cell of the floor is within the tool radius of some cut point.
            for (double x = 3; x <= 27; x += 1.5)
                for (double y = 3; y <= 27; y += 1.5)
                    Assert.True(NearPath(cut, x, y, 3.0), $"{strategy}: ({x};{y}) left uncut");
        }
    }

    /// <summary>
    /// True when the line between any two consecutive points comes within r of (x, y). The
    /// projection is clamped to the segment's ends, and a zero-length segment uses its start point.
    /// </summary>
    private static bool NearPath(List<(double X, double Y, double Z)> pts, double x, double y, double r)
    {
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            var a = pts[i]; var b = pts[i + 1];
            double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
            double t = l2 < 1e-12 ? 0 : Math.Clamp(((x - a.X) * dx + (y - a.Y) * dy) / l2, 0, 1);
            if (Math.Pow(a.X + t * dx - x, 2) + Math.Pow(a.Y + t * dy - y, 2) <= r * r + 1e-6) return true;
        }
        return false;
    }

    [Fact]
    public void DrillPecksDownToDepthWithRetracts()
    {
        var op = new DrillOperation { Tool = Tool6, TotalDepth = 10, PeckDepth = 3, Geometry = { new CadPointEntity(new CadPoint(5, 7)) } };
        string g = GCodeGenerator.Generate(new CamOperation[] { op }, false);

        var feeds = Feeds(g);
        // Pecks of 3 mm down to a 10 mm depth: −3, −6, −9, then a last one to −10.
        Assert.Equal(new[] { -3.0, -6.0, -9.0, -10.0 }, feeds.Select(f => f.Z));
        Assert.All(feeds, f => Assert.Equal((5.0, 7.0), (f.X, f.Y)));
        // Between pecks the drill comes out to the R plane (1 mm above the stock).
        int rapidsOut = g.Split('\n').Count(l => l.StartsWith("G0") && l.Contains("Z1.000"));
        // Expects at least one rapid to Z1.000 for each of the four pecks.
        Assert.True(rapidsOut >= 4);
    }

    /// <summary>The CAM panel's tap from a preset: the generated rigid-tap cycle (G84, or G84.2 for
    /// a left-hand tap) plans as a spindle-synchronised tap at the preset's pitch and hand.</summary>
    [Fact]
    public void TapPresetGivesRigidTapAtItsPitchAndHand()
    {
        var preset = TapPresets.All.First(p => p.Name == "M6");
        foreach (bool right in new[] { true, false })
        {
            var tool = new ToolDefinition { Type = ToolType.Tap, ThreadPitch = preset.PitchMm, IsRightHandThread = right, SpindleSpeed = 500 };
            var op = new DrillOperation { Tool = tool, TotalDepth = 9, Geometry = { new CadPointEntity(new CadPoint(5, 7)) } };
            var lines = GCodeParser.Parse(GCodeGenerator.Generate(new CamOperation[] { op }, false));
            // Exactly one planned segment must be a tapping move.
            var tap = Assert.Single(new MotionPlanner(new MachineState(), false, false).PlanProgram(lines), s => s.IsTapping);
            // A right-hand tool must plan as not left-hand, and the reverse.
            Assert.Equal((5.0, 7.0, -9.0, preset.PitchMm, !right), (tap.X, tap.Y, tap.Z, tap.ThreadPitch, tap.TapLeftHand));
        }
    }

    [Fact]
    public void VCarveDepthFollowsTheVAngle()
    {
        // Two lines 4 mm apart; a 90° bit is 4 mm wide at 2 mm depth.
        var op = new VCarveOperation
        {
            Tool = new ToolDefinition { Type = ToolType.VBit, VBitAngle = 90, Diameter = 10 },
            Geometry = { new CadLine(new CadPoint(0, 0), new CadPoint(30, 0)), new CadLine(new CadPoint(0, 4), new CadPoint(30, 4)) },
        };
        var feeds = Feeds(GCodeGenerator.Generate(new CamOperation[] { op }, false));

        // The carve runs along the centre line Y = 2 between the two lines and reaches X 30.
        Assert.Contains(feeds, f => f.X == 30 && f.Y == 2);
        Assert.All(feeds.Where(f => f.Y == 2 && f.X > 0), f => Assert.Equal(-2.0, f.Z, 6));
        // A cap below the V depth holds.
        op.MaxDepth = 1.5;
        Assert.Equal(-1.5, Feeds(GCodeGenerator.Generate(new CamOperation[] { op }, false)).Min(f => f.Z), 6);
    }

    [Fact]
    public void DtoRoundTripsEveryOperationKind()
    {
        // Each kind carries settings of its own that the snapshot compares after the round trip.
        var ops = new CamOperation[]
        {
            new ProfileOperation { Side = ProfileSide.Inside, CutWidth = 9, TabsEnabled = true, TabManualPoints = { new CadPoint(1, 2) } },
            new PocketOperation { Strategy = PocketStrategy.Concentric, LinkMode = PocketLinkMode.Arc, StepOverPercent = 35 },
            new DrillOperation { PeckDepth = 1.25, Dwell = 0.5 },
            new TextEngravingOperation { EngravingDepth = 0.3 },
            new GrooveOperation { GrooveWidth = 8, WidenSide = GrooveWidenSide.Left },
            new VCarveOperation { MaxDepth = 2, AutoDepth = false, RoughingPasses = 3 },
            new Mill3DRoughingOperation { StepDown = 0.7, StockSource = Mill3DStockSource.Polyline, StockBoundary = new() { new CadPoint(0, 0), new CadPoint(5, 0), new CadPoint(5, 5) } },
            new Mill3DFinishingOperation { Strategy = Mill3DFinishStrategy.Combined, ScanDirection = Mill3DScanDirection.Y },
            new MillRotaryOperation { Axis = RotaryAxis.AxisY, Strategy = RotaryStrategy.Wrap, Sides = 6 },
        };
        foreach (var op in ops)
        {
            // The shared base fields are set on every kind before serialising.
            op.Name = op.TypeName + " 1"; op.TotalDepth = 4.5; op.Direction = MillDirection.Mixed; op.IsEnabled = false;
            op.Tool = new ToolDefinition { Number = 7, Diameter = 3.175 };
            var json = JsonSerializer.Serialize(MillOpDto.FromOp(op));
            var back = JsonSerializer.Deserialize<MillOpDto>(json)!.ToOp()!;

            Assert.Equal(op.GetType(), back.GetType());
            // Everything but the geometry lists and the mesh compares equal.
            Assert.Equal(Snapshot(op), Snapshot(back));
        }
    }

    private static string Snapshot(CamOperation op)
    {
        var skip = new[] { "Geometry", "Islands", "Stl" };
        // Each public property becomes name=JSON, so two operations of the same type are compared
        // property by property.
        var props = op.GetType().GetProperties().Where(p => !skip.Contains(p.Name))
            .Select(p => p.Name + "=" + JsonSerializer.Serialize(p.GetValue(op)));
        return string.Join(";", props);
    }

    [Fact]
    public void ProjectKeepsOrderAndSkipsDisabled()
    {
        var project = new MillProject();
        var a = new ProfileOperation { Name = "A", Tool = Tool6, Geometry = { Square(0, 0, 20) } };
        var b = new DrillOperation { Name = "B", Tool = Tool6, IsEnabled = false, Geometry = { new CadPointEntity(new CadPoint(1, 1)) } };
        var c = new PocketOperation { Name = "C", Tool = Tool6, Geometry = { Square(0, 0, 20) } };
        project.Add(a); project.Add(b); project.Add(c);
        // Two MoveUp calls lift C from third to first, giving the order C, A, B.
        project.MoveUp(c); project.MoveUp(c);

        string g = project.GenerateGCode();
        // B is disabled, so its header must not appear.
        Assert.DoesNotContain("(Fúrás: B)", g);
        Assert.True(g.IndexOf("(Zseb: C)") < g.IndexOf("(Profil: A)") && g.IndexOf("(Zseb: C)") > 0);

        string path = Path.Combine(TestEnvironment.ConfigRoot, "mill.nc");
        long lines = project.GenerateGCodeToFile(path);
        // The count returned is the number of non-empty lines, and it must match the text
        // generated in memory.
        Assert.Equal(g.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length, lines);
    }

    [Fact]
    public void SecondToolGetsToolChangeAndSpindleSpeed()
    {
        var a = new ProfileOperation { Tool = Tool6, Geometry = { Square(0, 0, 20) } };
        var b = new DrillOperation { Tool = new() { Number = 2, Diameter = 3, SpindleSpeed = 8000 }, Geometry = { new CadPointEntity(new CadPoint(5, 5)) } };
        string g = GCodeGenerator.Generate(new CamOperation[] { a, b }, false);
        // Searches only the text from the drill operation's header onward, so the first tool's
        // setup cannot satisfy the checks.
        string second = g[g.IndexOf("(Fúrás")..];
        Assert.Contains("T2 M6", second);
        Assert.Contains("S8000 M3", second);
    }

    [Fact]
    public void RotaryOperationProgramParses()
    {
        var op = new MillRotaryOperation { Tool = Tool6 };
        op.Name = op.TypeName;
        // Passes as long as parsing the default rotary operation's program does not throw.
        GCodeParser.Parse(GCodeGenerator.Generate(new CamOperation[] { op }, false));
    }

    /// <summary>Rotary CAM panel: the indexed toolpath around a 10 mm square bar (from Ø18 stock),
    /// emitted and planned, turns A through every 5° step and at each comes down to the bar and no
    /// further (within the polar map's sampling): to its face at 0°, 90°, 180° and 270°.</summary>
    [Fact]
    public void RotaryIndexedCutsASquareBarDownToItsFaces()
    {
        var stl = new StlModel();
        // Corners of the bar's cross-section in YZ; each side becomes two triangles running from 0
        // to 20 mm along X, with no end caps.
        var c = new (double Y, double Z)[] { (-5, -5), (5, -5), (5, 5), (-5, 5) };
        for (int i = 0; i < 4; i++)
        {
            var (a, b) = (c[i], c[(i + 1) % 4]);
            stl.AddTriangle(new(0, a.Y, a.Z), new(20, a.Y, a.Z), new(20, b.Y, b.Z), default);
            stl.AddTriangle(new(0, a.Y, a.Z), new(20, b.Y, b.Z), new(0, b.Y, b.Z), default);
        }
        stl.RecomputeBounds();
        var op = new MillRotaryOperation { Stl = stl, StockRadius = 9, Tool = Tool6 };
        string g = RotaryGCodeEmitter.Emit(op, MillRotaryToolpathGenerator.Generate(op));

        var low = new SortedDictionary<double, double>();
        double at = 0;
        // Follows the current A angle from A moves and keeps the lowest Z reached by feed moves at
        // each angle.
        foreach (var s in new MotionPlanner(new MachineState(), false, false).PlanProgram(GCodeParser.Parse(g)))
        {
            if (s.IsAAxisMove) at = s.ATarget;
            if (!s.IsRapid && !s.IsMCommand) low[at] = Math.Min(low.GetValueOrDefault(at, double.MaxValue), s.Z);
        }
        // Every 5° step from 0 to 355 must carry a cut, which is 72 angles.
        Assert.Equal(Enumerable.Range(0, 72).Select(i => i * 5.0), low.Keys);
        foreach (var (a, z) in low)
        {
            // Worked case: at A 45, off is 45°, so the bar's top is at 5/cos 45° ≈ 7.07, its
            // corner; the cut may reach 7.02 but no lower, and must stay at or under the 9 mm
            // stock radius. At 0, 90, 180 and 270 it must come within 0.05 of 5.
            double off = Math.Min(a % 90, 90 - a % 90) * Math.PI / 180;   // the bar's top at Y0 is 5 / cos(off)
            Assert.True(z >= 5 / Math.Cos(off) - 0.05 && z <= (a % 90 == 0 ? 5.05 : 9), $"A{a}: Z{z}");
        }
    }

    /// <summary>A flat 16 × 4 mm bar from Ø18 stock: its two flats lie 180° apart, and each
    /// simultaneous face pass stays within the stock; every wrap stroke plunges at the A angle its
    /// rapid reached, so A does not turn while the tool goes down.</summary>
    [Fact]
    public void RotarySimultaneousAndWrapPassesStayOnTheStock()
    {
        var stl = new StlModel();
        var c = new (double Y, double Z)[] { (-8, -2), (8, -2), (8, 2), (-8, 2) };
        for (int i = 0; i < 4; i++)
        {
            var (a, b) = (c[i], c[(i + 1) % 4]);
            stl.AddTriangle(new(0, a.Y, a.Z), new(20, a.Y, a.Z), new(20, b.Y, b.Z), default);
            stl.AddTriangle(new(0, a.Y, a.Z), new(20, b.Y, b.Z), new(0, b.Y, b.Z), default);
        }
        stl.RecomputeBounds();
        var op = new MillRotaryOperation { Stl = stl, StockRadius = 9, Tool = Tool6, Strategy = RotaryStrategy.Simultaneous };
        // Simultaneous passes must keep Y within the 9 mm stock radius.
        Assert.All(MillRotaryToolpathGenerator.Generate(op), s => Assert.InRange(s.Y, -9, 9));

        op.Strategy = RotaryStrategy.Wrap;
        var segs = MillRotaryToolpathGenerator.Generate(op);
        // Some wrap segment must reach A 360.
        Assert.Contains(segs, s => s.ATarget == 360);
        // Each Approach segment must keep the previous segment's A, so the tool plunges without
        // the part rotating.
        for (int i = 1; i < segs.Count; i++)
            if (segs[i].MoveType == SegmentMoveType.Approach) Assert.Equal(segs[i - 1].ATarget, segs[i].ATarget);
    }

    [Fact]
    public void RArcFormatWritesRadiusWithoutIJ()
    {
        var profiles = PostProcessorManager.BuiltinDefaults();
        // Switches the first built-in profile to R arcs and installs the list as the static
        // Current; the finally block resets Current so later tests do not inherit this profile.
        profiles[0].ArcFormat = "R";
        PostProcessorManager.Current = new PostProcessorManager { Profiles = profiles };
        try
        {
            var op = new PocketOperation { Strategy = PocketStrategy.Zigzag, LinkMode = PocketLinkMode.Arc, Tool = Tool6, Geometry = { Square(0, 0, 30) } };
            // Arc linking in a zigzag pocket produces the G2 and G3 lines checked here.
            var arcs = GCodeGenerator.Generate(new CamOperation[] { op }, false).Split('\n').Where(l => l.StartsWith("G2 ") || l.StartsWith("G3 ")).ToList();
            Assert.NotEmpty(arcs);
            Assert.All(arcs, l => Assert.Matches(@" R-?\d", l));
            Assert.All(arcs, l => Assert.DoesNotMatch(@" [IJ]-?\d", l));
        }
        finally { PostProcessorManager.Current = null; }
    }

    [Fact]
    public void HoleGivesDrillOrPocketPlusCounterboreOnZFacesOnly()
    {
        var tree = new FeatureTree();
        var hole = tree.Add(FeatureType.Hole, null, []);
        // The first three plane numbers put the origin at (10, 20, 5), as the expected centre (10
        // + 3, 20 + 4) and top of stock 5 show; the middle three are (0, 0, 1).
        hole.SetPlane([10, 20, 5, 0, 0, 1, 1, 0, 0]);
        hole.Params["X"] = 3; hole.Params["Y"] = 4; hole.Params["D"] = 8; hole.Params["CBoreD"] = 14; hole.Params["CBoreDepth"] = 2;

        var ops = HoleCam.Build(hole, Tool6, 0)!;
        // An 8 mm hole with the Ø6 tool gives two operations of TypeName "Zseb", which is the
        // pocket's name, one for the hole and one for the 14 mm counterbore.
        Assert.Equal(["Zseb", "Zseb"], ops.Select(o => o.TypeName));
        // The radii 4 and 7 are half of D and CBoreD, and the counterbore pocket is 2 deep.
        Assert.Equal([(13.0, 24.0, 4.0, 10.0, 5.0), (13.0, 24.0, 7.0, 2.0, 5.0)],
            ops.Select(o => o.Geometry[0] is CadCircle c ? (c.Center.X, c.Center.Y, c.Radius, o.TotalDepth, o.TopOfStock) : default));

        hole.Params["D"] = 6;
        Assert.IsType<DrillOperation>(HoleCam.Build(hole, Tool6, 0)![0]);
        // With a middle triple of (1, 0, 0) instead of (0, 0, 1), Build returns null.
        hole.SetPlane([0, 0, 0, 1, 0, 0, 0, 1, 0]);
        Assert.Null(HoleCam.Build(hole, Tool6, 0));
    }
}
