/*
 * Tests three motion helpers against values worked out by hand. They cover the look-ahead
 * planner's speed profile over three segments, the G92 threading cycle's passes, and
 * cutter-compensation offsets for lines and arcs. Each test builds its own inputs, so no state is
 * shared between them.
 */
using CncController.Models;
using CncController.Motion;
using Xunit;

namespace CncController.Tests;

public class MotionMathTests
{
    /// <summary>
    /// There are three feed moves at 600 mm/min ending at (10,0), (20,0) and (20,10). The path runs
    /// straight through (10,0) and turns 90° at (20,0).
    /// </summary>
    private static List<MotionSegment> Square() => new()
    {
        new MotionSegment(10, 0, 0, 600, isRapid: false),
        new MotionSegment(20, 0, 0, 600, isRapid: false),
        new MotionSegment(20, 10, 0, 600, isRapid: false),
    };

    [Fact]
    public void LookAheadStartsAndEndsAtRestAndKeepsSpeedThroughStraightJunction()
    {
        var cfg = new PinConfig { AccelMmPerSec2 = 500, PathTolerance = 0.05 };
        cfg.X.Accel = cfg.Y.Accel = cfg.Z.Accel = 500;
        var segs = Square();
        // Plan fills in the speeds on the segments in place. The trailing 0, 0, 0 is the start
        // point, so the first segment is 10 mm long.
        LookAheadPlanner.Plan(segs, cfg, 3000, exactStop: false, 0, 0, 0);

        Assert.Equal(0, segs[0].EntrySpeed);
        Assert.Equal(0, segs[^1].ExitSpeed);
        Assert.Equal(10, segs[0].Length, 6);
        // Speeds are in mm/s, and 600 / 60 = 10.
        Assert.Equal(10.0, segs[0].MaxSpeed, 6);          // 600 mm/min
        Assert.Equal(10.0, segs[1].EntrySpeed, 6);        // straight on: no slowdown
        // As a worked example, R = 0.05 · 0.7071 / 0.2929 ≈ 0.121 mm, so v = √(500 · 0.121) ≈ 7.77
        // mm/s, which lies inside this range.
        Assert.InRange(segs[2].EntrySpeed, 0.01, 9.99);   // 90° corner: slowed, not stopped
        // The corner arc that stays within 0.05 mm of the corner has R = 0.05 cos 45° / (1 − cos 45°).
        Assert.Equal(Math.Sqrt(500 * 0.05 * Math.Sqrt(0.5) / (1 - Math.Sqrt(0.5))), segs[2].EntrySpeed, 6);
        // The 1e-9 only absorbs rounding.
        foreach (var s in segs) Assert.True(s.ExitSpeed <= s.MaxSpeed + 1e-9);

        var stop = Square();
        LookAheadPlanner.Plan(stop, cfg, 3000, exactStop: true, 0, 0, 0);
        // With exactStop, every segment ends at rest, not just the last.
        Assert.All(stop, s => Assert.Equal(0, s.ExitSpeed));
    }

    [Fact]
    public void ThreadingCycleCutsDeeperEachPassThenFinishes()
    {
        var line = new GCodeLine { CommandLetter = 'G', CommandNumber = 92 };
        foreach (var (k, v) in new[] { ('X', 8.0), ('Z', -20.0), ('P', 1.0), ('H', 0.5), ('R', 10.0), ('K', 2.0), ('Q', 2.0) })
            line.Parameters[k] = v;
        // The starting point is X10 Z2 at 500 rpm. With P = 1, the expected feed below is 1 × 500.
        var state = new MachineState { X = 10, Z = 2, SpindleSpeed = 500 };

        var segs = ThreadingCycle.Generate(line, state);
        var cuts = segs.Where(s => s.IsThreading).ToList();
        // Passes step in by H·sqrt(n) until the programmed X, then 2 finishing passes (Q) at X.
        Assert.Equal(3, cuts.Count(c => c.X == 8.0));
        // The first pass sits at the starting X of 10.
        Assert.Equal(10.0, cuts[0].X, 9);
        Assert.All(cuts, c => Assert.Equal(-20, c.Z));
        Assert.All(cuts, c => Assert.Equal(500, c.FeedRate)); // pitch × rpm
        var xs = cuts.Select(c => c.X).ToList();
        // X shrinks strictly from pass to pass up to the first pass at X8. The loop bound leaves
        // out the two finishing passes that repeat X8.
        for (int i = 1; i < xs.Count - 2; i++) Assert.True(xs[i] < xs[i - 1]);
        // Generate reads the state but leaves its position unchanged.
        Assert.Equal(10, state.X);
        Assert.Equal(2, state.Z);

        line.Parameters['P'] = 0;
        // With a zero P, no segments come out at all.
        Assert.Empty(ThreadingCycle.Generate(line, new MachineState()));
    }

    [Fact]
    public void CutterCompensationOffsetsLinesAndArcsBySide()
    {
        // With side +1 and travel along +X, the 2 mm offset lands at Y −2. Side −1 lands at Y +2,
        // as the next assert shows.
        CutterCompensation.OffsetLine(0, 0, 10, 0, 2, +1, out var sx, out var sy, out var ex, out var ey);
        Assert.Equal((0.0, -2.0, 10.0, -2.0), (sx, sy, ex, ey));
        Assert.Equal((10.0, 2.0), CutterCompensation.OffsetEndpoint(0, 0, 10, 0, 2, -1));

        // This is a clockwise radius-10 arc around the origin from (10,0) to (0,−10). Side −1 with
        // radius 2 moves it out to radius 12.
        CutterCompensation.OffsetArc(0, 0, 10, 0, 0, -10, clockwise: true, 2, -1,
            out sx, out sy, out ex, out ey, out var r);
        Assert.Equal(12, r, 9);
        Assert.Equal((12.0, 0.0), (sx, sy));
        Assert.Equal(-12, ey, 9);

        CutterCompensation.OffsetArc(0, 0, 1, 0, 0, 1, clockwise: false, 5, -1,
            out _, out _, out _, out _, out r);
        // A radius-1 arc offset by 5 toward its centre would come out negative, so the radius is
        // held at 0.001.
        Assert.Equal(0.001, r, 9);
    }
}
