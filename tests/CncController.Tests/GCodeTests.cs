/*
 * Feeds short programs through GCodeParser and MotionPlanner and checks the planned segments,
 * grouped by the source line each came from. The facts cover a mill program with a work offset,
 * arcs, cutter compensation and a tool-change macro, G10 and G92 offsets, compensation on an arc,
 * the streamed loader, a lathe threading cycle, subprogram calls, and parse errors with soft
 * limits. Each fact builds its own MachineState and planner. The file facts write under
 * TestEnvironment.ConfigRoot and SubroutineExpander.SubprogramDirectory.
 */
using CncController.Models;
using CncController.Motion;
using CncController.Parsing;
using Xunit;

namespace CncController.Tests;

public class GCodeTests
{
    private static List<MotionSegment> OfLine(List<MotionSegment> segs, int line) =>
        segs.Where(s => s.SourceLine == line).ToList();

    [Fact]
    public void MillProgramWithWorkOffsetArcsCutterCompAndToolMacro()
    {
        var state = new MachineState();
        // WorkOffsets is indexed by [coordinate system, axis], with row 0 for G54. Setting X 10
        // and Y 20 here shifts every G54 move by (10, 20).
        state.WorkOffsets[0, 0] = 10;
        state.WorkOffsets[0, 1] = 20;
        int csEvents = 0;
        // Counts only switches to 54, and the assert expects exactly one.
        state.CoordSystemChanged += cs => { if (cs == 54) csEvents++; };
        var tools = new ToolTable();
        // Tool 1 with radius 2 serves the D1 in the G41 block.
        tools.Entries.Add(new ToolTableEntry { Number = 1, Radius = 2 });
        var macros = new MacroManager();
        // An M6 macro whose script only returns, so T2 M6 plans as a single M-command segment.
        macros.Macros.Add(new CncMacro { MCode = 6, Script = "RETURN" });
        // The two false arguments are lathe and diameter mode, as the named arguments in the lathe
        // fact show.
        var planner = new MotionPlanner(state, false, false) { ToolTable = tools, MacroManager = macros };

        var lines = GCodeParser.Parse(
            "G21 G90 G54 (start)\nN10 G0 X0 Y0 Z5\nG1 Z-1 F100\nG1 X10\nG2 X20 Y0 I5 J0\nG3 X10 Y0 R5\n" +
            "G0 Z5\nG41 D1\nG1 X30 Y0\nG1 X30 Y10\nG1 Z-2\nG40\nT2 M6\nM30\nG0 X99\n");
        Assert.Equal("start", lines[0].Comment);
        // G21 is not in ExtraGCodes, only the later G90 and G54, in that order.
        Assert.Equal(new List<double> { 90, 54 }, lines[0].ExtraGCodes);
        var segs = planner.PlanProgram(lines);

        Assert.Equal(1, csEvents);
        var first = Assert.Single(OfLine(segs, 2));
        Assert.True(first.IsRapid);
        // X0 Y0 in G54 lands at machine (10, 20), and Z gets no offset.
        Assert.Equal((10.0, 20.0, 5.0), (first.X, first.Y, first.Z));
        Assert.Equal(100, OfLine(segs, 3)[0].FeedRate);
        Assert.Equal((20.0, 20.0), (OfLine(segs, 4)[0].X, OfLine(segs, 4)[0].Y));

        // The G2 block from work (10, 0) to (20, 0) with I5 is planned as several arc segments and
        // ends at machine (30, 20).
        var cw = OfLine(segs, 5);
        Assert.True(cw.Count > 4 && cw.All(s => s.IsArc));
        Assert.Equal((30.0, 20.0), (cw[^1].X, cw[^1].Y));
        Assert.InRange(cw.Max(s => s.Y), 24.99, 25.0); // clockwise over the top, centre (25, 20)
        // G3 with R5 back to (10, 0) also peaks at y 25, because counter-clockwise from the right
        // end runs over the top.
        var ccw = OfLine(segs, 6);
        Assert.Equal((20.0, 20.0), (ccw[^1].X, ccw[^1].Y));
        Assert.InRange(ccw.Max(s => s.Y), 24.99, 25.0);
        Assert.False(OfLine(segs, 4)[0].IsArc);

        // G41 (left) with radius 2: +X travel shifts to +Y, then the +Y leg shifts to -X.
        var entry = Assert.Single(OfLine(segs, 9));
        // From work (10, 0) along +X to X30, the left offset of 2 ends the entry at work (30, 2),
        // which is machine (40, 22).
        Assert.Equal((40.0, 22.0), (entry.X, entry.Y), new TupleTolerance());
        var leg = OfLine(segs, 10);
        // The +Y leg plans at least two segments. The first ends at machine (38, 20), where the
        // offset moves from +Y to −X. The last ends at (38, 30), which is X 30 − 2 after the work
        // offset.
        Assert.Equal((38.0, 20.0), (leg[0].X, leg[0].Y), new TupleTolerance());
        Assert.Equal((38.0, 30.0), (leg[^1].X, leg[^1].Y), new TupleTolerance());
        var plunge = Assert.Single(OfLine(segs, 11)); // Z only: the tool stays on the offset path
        Assert.Equal((38.0, 30.0, -2.0), (plunge.X, plunge.Y, plunge.Z));

        // The planner's current tool follows the T word of the M6 block.
        var tc = Assert.Single(OfLine(segs, 13));
        Assert.True(tc.IsMCommand);
        Assert.Equal((6, 2), (tc.MacroMCode, tc.MacroToolRequested));
        Assert.Equal(2, planner.CurrentTool);
        Assert.Empty(OfLine(segs, 15)); // after M30
    }

    /// <summary>Work offsets set from a program or MDI line: G10 L2 gives the offset, G10 L20 makes
    /// the current position read the value, G92 shifts the program and G92.1 drops the shift.</summary>
    [Fact]
    public void G10AndG92SetWhereTheProgramZeroLies()
    {
        var state = new MachineState();
        // G10 L2 P2 sets G55 to (10, 20), so (1, 1) in G55 is machine (11, 21). G10 L20 P2 X0 then
        // makes that X read 0, moving the G55 X offset to 11 while Y stays 20.
        var segs = new MotionPlanner(state, false, false).PlanProgram(GCodeParser.Parse(
            "G10 L2 P2 X10 Y20\nG55 G0 X1 Y1\nG10 L20 P2 X0\nG0 X5\nG92 Y0\nG0 Y3\nG92.1\nG0 Y3"));

        Assert.Equal((11.0, 21.0), (OfLine(segs, 2)[0].X, OfLine(segs, 2)[0].Y));
        Assert.Equal((11.0, 20.0), (state.WorkOffsets[1, 0], state.WorkOffsets[1, 1]));
        // X5 with the G55 X offset of 11 gives 16.
        Assert.Equal(16, OfLine(segs, 4)[0].X);
        // Work Y is 21 − 20 = 1, so G92 Y0 adds a shift of 1, and Y3 lands at 20 + 1 + 3 = 24.
        // After G92.1 the same Y3 gives 23.
        Assert.Equal(24, OfLine(segs, 6)[0].Y);
        Assert.Equal(23, OfLine(segs, 8)[0].Y);
    }

    [Fact]
    public void G41OnACounterClockwiseArcCutsInside()
    {
        var tools = new ToolTable();
        tools.Entries.Add(new ToolTableEntry { Number = 1, Radius = 1 });
        var planner = new MotionPlanner(new MachineState(), false, false) { ToolTable = tools };
        var arc = OfLine(planner.PlanProgram(GCodeParser.Parse("G0 X10 Y0\nG41 D1\nG3 X-10 Y0 I-10 J0 F100")), 3);
        Assert.True(arc.Count > 4);
        // Left of a counter-clockwise path is toward the centre, so every point lies at radius 10
        // − 1 = 9.
        Assert.All(arc, s => Assert.Equal(9, Math.Sqrt(s.X * s.X + s.Y * s.Y), 6));
    }

    [Fact]
    public void StreamedLoaderReadsCompactWords()
    {
        string path = Path.Combine(TestEnvironment.ConfigRoot, "compact.nc");
        // The words are written with no spaces between them.
        File.WriteAllText(path, "G1X10Y3.5Z-7.5F900\n");
        var seg = Assert.Single(Models.Cam.StreamedToolpathLoader.Parse(path, 100, out int total, out _));
        Assert.Equal(1, total);
        Assert.Equal((10.0, 3.5, -7.5, 900.0, false), (seg.X, seg.Y, seg.Z, seg.FeedRate, seg.IsRapid));

        // Two-digit motion codes: G00 is a rapid and G01 a feed move; G04 is no move.
        File.WriteAllText(path, "G00 X1 Y2 Z3\nG04 P1\nG01X4F500\n");
        var segs = Models.Cam.StreamedToolpathLoader.Parse(path, 100, out total, out _);
        // The dwell adds nothing, so the rapid X1 and the feed X4 are the only two segments.
        Assert.Equal([(1.0, true), (4.0, false)], segs.Select(s => (s.X, s.IsRapid)));
    }

    [Fact]
    public void LatheDiameterModeThreadingCycleAndG8()
    {
        var state = new MachineState();
        var planner = new MotionPlanner(state, isLathe: true, diameterMode: true);
        var segs = planner.PlanProgram(GCodeParser.Parse(
            "S500 M3\nG0 X40 Z2\nG92 X38 Z-20 P1.5 H0.5\nG8\nG0 X25"));

        var spindle = Assert.Single(OfLine(segs, 1));
        // S500 M3 becomes one M-command segment: spindle on, clockwise, at 500 rpm.
        Assert.True(spindle.IsMCommand && spindle.SpindleOn == true && spindle.SpindleCW);
        Assert.Equal(500, spindle.SpindleRpm);
        // Diameter mode halves X, so X40 becomes a radius of 20.
        Assert.Equal(20, OfLine(segs, 2)[0].X);

        // G92 with P and H on the lathe plans threading passes, not an offset. Each pass carries
        // pitch 1.5, a feed of 1.5 · 500 = 750, and ends at Z −20.
        var cuts = OfLine(segs, 3).Where(s => s.IsThreading).ToList();
        Assert.True(cuts.Count > 1);
        Assert.All(cuts, s => Assert.Equal((1.5, 750.0, -20.0), (s.ThreadPitch, s.FeedRate, s.Z)));
        // The passes step in, and the last one reaches the programmed diameter 38, which is radius
        // 19.
        Assert.Equal(19, cuts[^1].X, 6); // last pass at the programmed diameter 38
        // G8 clears diameter mode, so the later X25 is taken as 25.
        Assert.False(planner.DiameterMode);
        Assert.Equal(25, OfLine(segs, 5)[0].X);
    }

    [Fact]
    public void MainProgramCallsSubprogramFileAndLocalSubroutine()
    {
        // The subprogram file is written where the expander looks. Both the quoted M98 P name and
        // CALL find it without the .nc suffix.
        Directory.CreateDirectory(SubroutineExpander.SubprogramDirectory);
        File.WriteAllText(Path.Combine(SubroutineExpander.SubprogramDirectory, "i3_square.nc"),
            "G1 X1 Y1 F100\nG1 X0 Y0\nM30\n");
        var planner = new MotionPlanner(new MachineState(), false, false);
        // X5 comes first. M98 L2 runs the file twice (X 1, 0, 1, 0) and CALL once more (1, 0). The
        // O100 SUB block runs only through M98 P100, giving Z7 with X held at 0, and X9 comes
        // last.
        var segs = planner.PlanProgram(GCodeParser.Parse(
            "G0 X5\nM98 P\"i3_square\" L2\nCALL i3_square\nO100 SUB\nG0 Z7\nO100 ENDSUB\nM98 P100\nG0 X9"));

        // The count is 1 + 2·2 + 2 + 1 + 1 = 9: the file's M30 and the O100 definition lines add
        // no moves.
        Assert.Equal(9, planner.ExpandedLineCount);
        Assert.Equal(new[] { 5.0, 1, 0, 1, 0, 1, 0, 0, 9 }, segs.Select(s => s.X));
        Assert.Equal(7, segs[7].Z);
        // The F100 on the file's first line sets the feed of segs[1].
        Assert.Equal(100, segs[1].FeedRate);
    }

    [Fact]
    public void UnknownWordBlockDeleteMissingSubprogramAndSoftLimit()
    {
        // An unknown character, or a line that is not G-code words, makes ParseLine return null.
        Assert.Null(GCodeParser.ParseLine("G1 X10 &", 1));
        Assert.Null(GCodeParser.ParseLine("HELLO", 1));
        // Block delete: a "/" line keeps its words and is marked, so the run can leave it out.
        var skip = GCodeParser.ParseLine(" /G0 X2", 1)!;
        Assert.Equal((true, 2.0), (skip.IsBlockDelete, skip.Parameters['X']));
        // A word with no number makes Parse throw, with the message starting at the 1-based line
        // number and a dot.
        var ex = Assert.Throws<FormatException>(() => GCodeParser.Parse("G0 X0\nG1 X"));
        Assert.StartsWith("2.", ex.Message);

        var planner = new MotionPlanner(new MachineState(), false, false)
        {
            SoftLimitConfig = new PinConfig { SoftLimitsEnabled = true, SoftLimitXMax = 100 }
        };
        // A missing subprogram, by M98 or by CALL, plans nothing and does not throw.
        Assert.Empty(planner.PlanProgram(GCodeParser.Parse("M98 P\"i3_missing\"\nCALL i3_missing")));
        Assert.Null(SubroutineExpander.ResolveFilePath("i3_missing"));

        var segs = planner.PlanProgram(GCodeParser.Parse("G0 X50\nG1 X150 F100\nG1 Y10"));
        Assert.Equal(100, segs[1].X);
        Assert.Equal(new[] { 2 }, planner.SoftLimitWarnings);
    }

    /// <summary>
    /// Treats two pairs of doubles as equal when both items differ by less than 1e-6. GetHashCode
    /// returns 0 for every pair, so pairs that match within tolerance never get different hashes.
    /// </summary>
    private sealed class TupleTolerance : IEqualityComparer<(double, double)>
    {
        public bool Equals((double, double) a, (double, double) b) =>
            Math.Abs(a.Item1 - b.Item1) < 1e-6 && Math.Abs(a.Item2 - b.Item2) < 1e-6;
        public int GetHashCode((double, double) obj) => 0;
    }
}
