using CncController.Models;

namespace CncController.Motion;

/// <summary>
/// G92 multiple threading cycle generator.
/// </summary>
public static class ThreadingCycle
{
    public static List<MotionSegment> Generate(GCodeLine line, MachineState state, bool diameterMode = false)
    {
        var segments = new List<MotionSegment>();

        // Parameters
        double x = GetParam(line, 'X', state.X);
        double z = GetParam(line, 'Z', state.Z);
        double pitch = GetParam(line, 'P', 0);     // Thread pitch (mm)
        double depth = GetParam(line, 'H', 0);      // Thread depth
        double firstDepth = GetParam(line, 'C', 1.0);
        double chamferDist = GetParam(line, 'R', state.X);
        double chamferZ = GetParam(line, 'K', state.Z);

        // Extended parameters
        int finishPasses = (int)GetParam(line, 'Q', 0);    // Finishing passes count
        double flankAngle = GetParam(line, 'I', 0);        // Flank infeed angle (degrees)
        double lastDepth = GetParam(line, 'B', 0);         // Last pass depth
        double planeAngle = GetParam(line, 'T', 0);        // Thread plane angle
        double minDepth = GetParam(line, 'J', 0);          // Minimum pass depth mm
        double runOutStart = GetParam(line, 'L', 0);       // Run-out at start (pitch units)

        // In diameter mode, convert radius parameters to diameter
        if (diameterMode)
        {
            if (line.Parameters.ContainsKey('X')) x /= 2;
            if (line.Parameters.ContainsKey('R')) chamferDist /= 2;
        }

        // Apply workpiece coordinate system offset (G54-G59)
        if (state.CoordSystem >= 54 && state.CoordSystem <= 58)
        {
            int wcs = state.CoordSystem - 54;
            double offX = state.WorkOffsets[wcs, 0];
            double offZ = state.WorkOffsets[wcs, 2];
            if (line.Parameters.ContainsKey('X')) x += offX;
            if (line.Parameters.ContainsKey('R')) chamferDist += offX;
            if (line.Parameters.ContainsKey('Z')) z += offZ;
            if (line.Parameters.ContainsKey('K')) chamferZ += offZ;
        }

        // Apply tool length compensation
        if (state.ToolLengthCompActive)
        {
            if (line.Parameters.ContainsKey('X')) x += state.ToolOffsetX;
            if (line.Parameters.ContainsKey('R')) chamferDist += state.ToolOffsetX;
            if (line.Parameters.ContainsKey('Z')) z += state.ToolOffsetZ;
            if (line.Parameters.ContainsKey('K')) chamferZ += state.ToolOffsetZ;
        }

        // An empty list means no motion and no state update: the position stays where it was when
        // pitch or depth is missing or non-positive.
        if (pitch <= 0) return segments;

        if (depth <= 0) return segments;

        // Depth calculation: root radius to thread depth
        double rootDiameter = chamferDist + (x > chamferDist ? -depth : depth);
        double totalDepth = Math.Abs(x - rootDiameter);
        double chamfer = firstDepth; // C parameter

        // Thread direction
        bool internalThread = x > chamferDist; // Inside thread: start > end
        double threadDir = internalThread ? 1 : -1;
        double zDir = z > chamferZ ? 1 : -1;

        // Feed rate calculation (mm/min from spindle speed and pitch)
        double threadFeed = state.SpindleSpeed > 0 ? pitch * state.SpindleSpeed : state.FeedRate;

        // Flank infeed angle calculation
        double flankRad = flankAngle * Math.PI / 180.0;

        // ─── Calculate pass depths ───
        // Infeed = depth * sqrt(pass) — decreasing infeed
        var passDepths = CalculatePassDepths(totalDepth, depth, lastDepth, minDepth);

        // Main threading passes
        foreach (var passDepth in passDepths)
        {
            double currentDepth = passDepth;

            // Flank infeed: offset cutter Z by the flank angle
            double flankZOffset = 0;
            // Angles of 0 or below and 90 or above are ignored; tangent near 90 degrees would give
            // a huge Z shift.
            if (flankAngle > 0 && flankAngle < 90)
            {
                flankZOffset = currentDepth * Math.Tan(flankRad) * zDir;
            }

            // Each pass is measured from the root back toward X, so passX moves away from the root
            // as the depth grows rather than toward it.
            double passX = rootDiameter + threadDir * currentDepth;
            double actualPassX = passX;

            // Thread plane angle offset (T parameter)
            if (planeAngle != 0)
            {
                // T is added straight to the cut end X, so a non-zero T makes the cut a taper
                // while the infeed point stays at passX.
                actualPassX = passX + planeAngle; // plane angle added to X
            }

            // Run-out: extend the cut beyond Z end by run-out distance
            double runExtend = runOutStart > 0 ? runOutStart * pitch * zDir : 0;

            double approachX;
            if (internalThread)
                approachX = Math.Min(chamferDist, chamferDist + planeAngle) - chamfer;
            else
                approachX = Math.Max(chamferDist, chamferDist + planeAngle) + chamfer;

            // Flank offset: adjust the entry Z position
            double entryZ = chamferZ + flankZOffset;

            // 1. Rapid approach (axial offset + flank infeed)
            segments.Add(new MotionSegment(approachX, state.Y, entryZ, threadFeed, isRapid: true));

            // 2. Rapid radial infeed (to thread depth)
            segments.Add(new MotionSegment(passX, state.Y, entryZ, threadFeed, isRapid: true));

            // 3. Thread cut — full pitch feed (G32 mode)
            double cutZ = z + runExtend;
            var threadSeg = new MotionSegment(actualPassX, state.Y, cutZ, threadFeed, isRapid: false);
            threadSeg.IsThreading = true;
            threadSeg.ThreadPitch = pitch;
            segments.Add(threadSeg);

            // 4. Retract to chamfer start
            segments.Add(new MotionSegment(approachX, state.Y, cutZ, threadFeed, isRapid: true));
        }

        // Finishing passes at final depth (Q parameter)
        for (int fp = 0; fp < finishPasses; fp++)
        {
            // Finishing passes run at the programmed X, not at the root used by the main passes.
            double passX = x;
            double approachX;
            if (internalThread)
                approachX = Math.Min(chamferDist, chamferDist + planeAngle) - chamfer;
            else
                approachX = Math.Max(chamferDist, chamferDist + planeAngle) + chamfer;

            double flankZOffset = 0;
            if (flankAngle > 0 && flankAngle < 90)
                flankZOffset = totalDepth * Math.Tan(flankRad) * zDir;

            double cutXa = passX;
            if (planeAngle != 0) cutXa = passX + planeAngle;
            double runExtend = runOutStart > 0 ? runOutStart * pitch * zDir : 0;
            double cutZf = z + runExtend;
            double entryZ = chamferZ + flankZOffset;
            // 1. Rapid approach
            segments.Add(new MotionSegment(approachX, state.Y, entryZ, threadFeed, isRapid: true));

            // 2. Rapid radial infeed (back to final depth)
            segments.Add(new MotionSegment(passX, state.Y, entryZ, threadFeed, isRapid: true));

            // 3. Thread cut
            var threadSeg = new MotionSegment(cutXa, state.Y, cutZf, threadFeed, isRapid: false);
            threadSeg.IsThreading = true;
            threadSeg.ThreadPitch = pitch;
            segments.Add(threadSeg);

            // 4. Retract
            segments.Add(new MotionSegment(approachX, state.Y, cutZf, threadFeed, isRapid: true));
        }

        // Final: Retract to safe position
        segments.Add(new MotionSegment(chamferDist, state.Y, chamferZ, threadFeed, isRapid: true));

        // Update machine state position
        state.X = chamferDist;
        state.Z = chamferZ;

        return segments;
    }

    /// <summary>
    /// Calculate pass depths for the threading cycle.
    /// Passes use decreasing infeed
    /// (depth = firstDepth × sqrt(1), firstDepth × sqrt(2), ...).
    /// </summary>
    static List<double> CalculatePassDepths(double totalDepth,
        double firstDepth, double lastDepth, double minDepth)
    {
        var depths = new List<double>();
        // A zero first depth would never advance, so it yields no passes.
        if (totalDepth <= 0 || firstDepth <= 0) return depths;

        int pass = 1;
        double accumulated = 0;

        while (accumulated < totalDepth)
        {
            // With H=0.5 the depths run 0.5, 0.71, 0.87, 1.0, each a cumulative depth rather than
            // an increment.
            double nextDepth = firstDepth * Math.Sqrt(pass);
            if (nextDepth >= totalDepth)
            {
                depths.Add(totalDepth);
                break;
            }

            // Check minimum depth
            double remain = nextDepth - accumulated;
            // The first pass is never raised to J; later passes step by at least J once the
            // square-root steps get smaller.
            if (minDepth > 0 && remain < minDepth && pass > 1)
            {
                nextDepth = accumulated + minDepth;
                if (nextDepth >= totalDepth)
                {
                    depths.Add(totalDepth);
                    break;
                }
            }

            depths.Add(nextDepth);
            accumulated = nextDepth;
            pass++;

            // Caps the loop at 500 passes when depth is large relative to H.
            if (pass > 500) break; // Safety limit
        }

        // Ensure we reach total depth
        if (lastDepth > 0 && depths.Count > 0 && Math.Abs(depths[^1] - totalDepth) > 0.001)
            depths.Add(totalDepth);

        return depths;
    }

    static double GetParam(GCodeLine line, char param, double defaultValue)
    {
        return line.Parameters.TryGetValue(param, out double val) ? val : defaultValue;
    }
}
