/*
 * Computes a nose-radius-compensated lathe toolpath from a profile polyline given as (Z, X)
 * points. Compensate copies trivial input and otherwise calls CompensateZBuffer. CompensateZBuffer
 * samples the material boundary densely: a stock rim, a cap down to the first point, the
 * interpolated profile, then a tail at the last X. It sweeps the tool outline from GetToolX along
 * Z and keeps, at each step, the lowest reference X that clears every nearby sample. The sweep is
 * then trimmed, clipped to the profile span, simplified and given retract points. The remaining
 * helpers build alternative dense or extended profiles, interpolate a polyline and finish paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CncController.Models.Cam
{
    /// <summary>
    /// Z-buffer based nose radius compensation for lathe profiles.
    /// </summary>
    public static class LatheValleyCompensation
    {
        /// <summary>
        /// Spacing of samples along the dense material profile, so a 1 mm segment yields 40
        /// samples.
        /// </summary>
        private const double DenseStep = 0.025;
        /// <summary>
        /// Z increment of the tool sweep, so each step produces one candidate path point.
        /// </summary>
        private const double ZStep = 0.05;

        /// <summary>
        /// Returns a new list in every case, so the caller may change the result without touching
        /// profile.
        /// </summary>
        public static List<LathePoint> Compensate(
            List<LathePoint> profile,
            LatheToolDefinition tool,
            double stockRadius,
            ValleyCompensationAlgorithm algorithm)
        {
            // With fewer than two points there is no segment to interpolate, so the input is
            // copied unchanged.
            if (profile == null || profile.Count < 2)
                return profile == null ? new() : new(profile);

            return CompensateZBuffer(profile, tool, stockRadius);
        }

        // ═══════════════════════════════════════════
        // Tool geometry
        // ═══════════════════════════════════════════

        private static double GetGammaDeg(ToolOrientation o) => o switch
        {
            ToolOrientation.P1 => 45,
            ToolOrientation.P3 => -45,
            _ => 0
        };

        /// <summary>
        /// Z offset added to each sweep position before the tool outline is evaluated: P1 shifts by
        /// −r, P3 by +r, and other orientations by nothing.
        /// </summary>
        private static double GetZBaseShift(ToolOrientation o, double r) => o switch
        {
            ToolOrientation.P1 => -r,
            ToolOrientation.P3 => r,
            _ => 0
        };

        /// <summary>
        /// Min X extent of tool shape at depth z, including static nose arc + flank edges.
        /// </summary>
        private static double GetToolX(double zt, double r, double tipAngleDeg,
            ToolOrientation orientation)
        {
            // The orientation tilts the insert by 45° for P1, −45° for P3 and 0 otherwise. k and q
            // are the half tip angle minus and plus that tilt, in radians. A flank takes part only
            // while its angle is strictly between 0 and 90°; for example, tip 55° with P1 gives k
            // = −17.5°, so there is no upper flank, and q = 72.5°.
            double gDeg = GetGammaDeg(orientation);
            double tanArg = tipAngleDeg / 2.0 * Math.PI / 180.0;
            double gammaRad = gDeg * Math.PI / 180.0;
            double k = tanArg - gammaRad;
            double q = tanArg + gammaRad;
            // Starts at +infinity, so a depth covered by no flank and no arc returns +infinity.
            // The sweep candidate pt.X − infinity is then −infinity and never wins.
            double best = double.PositiveInfinity;

            // Upper flank
            if (k > 0 && k < Math.PI / 2)
            {
                // b is the Z where the arc meets the upper flank, and X there is r − r·sin(k).
                // Beyond it X grows by 1/tan(k) per unit Z; for example, r = 0.8 and k = 30° give
                // b ≈ 0.693, and zt = 1.693 gives 0.4 + 1.732 ≈ 2.13.
                double b = r * Math.Cos(k);
                if (zt >= b)
                {
                    double at = r - r * Math.Sin(k) + (zt - b) / Math.Tan(k);
                    if (at < best) best = at;
                }
            }
            // Lower flank
            if (q > 0 && q < Math.PI / 2)
            {
                // Mirror of the upper flank: a is the negative Z of the lower tangent point, and X
                // grows as zt goes further below it.
                double a = -r * Math.Cos(q);
                if (zt <= a)
                {
                    double bt = r - r * Math.Sin(q) + (a - zt) / Math.Tan(q);
                    if (bt < best) best = bt;
                }
            }

            // Static nose arc: x = r − √(r² − zt²) between the flank tangent points
            double d = k > 0 && k < Math.PI / 2 ? r * Math.Cos(k) : r;
            double e = q > 0 && q < Math.PI / 2 ? -r * Math.Cos(q) : -r;
            // d and e bound the arc's Z span, which reaches ±r when a flank is absent. The 1e-6
            // tolerance keeps the tangent points themselves on the arc, so arc and flank leave no
            // gap.
            if ((zt >= e - 0.000001 && zt <= d + 0.000001) && zt >= -r && zt <= r)
            {
                // For r = 0.8, zt = 0 gives 0 at the tip and zt = 0.8 gives 0.8. Math.Max keeps a
                // rounding-negative root argument at |zt| = r from producing NaN.
                double lt = r - Math.Sqrt(Math.Max(0, r * r - zt * zt));
                if (lt < best) best = lt;
            }

            // The smallest X among the pieces that apply at this depth.
            return best;
        }

        /// <summary>
        /// Linear interpolation of X at z along a polyline.
        /// </summary>
        private static double GetPolylineX(double z, List<LathePoint> points)
        {
            // Z outside the span takes the nearest end's X. The scan expects ascending Z, since a
            // segment matches only when z lies between a.Z and b.Z.
            if (points.Count == 0) return 0;
            if (z <= points[0].Z) return points[0].X;
            if (z >= points[points.Count - 1].Z) return points[points.Count - 1].X;
            for (int i = 0; i < points.Count - 1; i++)
            {
                var a = points[i];
                var b = points[i + 1];
                if (z >= a.Z && z <= b.Z)
                {
                    // A segment with near-zero Z length would divide by almost nothing, so the
                    // lower X is returned instead.
                    if (Math.Abs(b.Z - a.Z) < 1e-6) return Math.Min(a.X, b.X);
                    // For a = (0, 10), b = (2, 6) and z = 0.5, the ratio is 0.25 and X = 9.
                    double ratio = (z - a.Z) / (b.Z - a.Z);
                    return a.X + ratio * (b.X - a.X);
                }
            }
            // Reached only when no segment brackets z, as with non-ascending Z.
            return points[points.Count - 1].X;
        }

        // ═══════════════════════════════════════════════════════════
        // Helpers
        // ═══════════════════════════════════════════════════════════

        private static List<LathePoint> BuildDenseProfile(
            List<LathePoint> profile, double minZ, double maxZ, double extZ, double effectiveStockRadius)
        {
            // Flat extensions hold the first and last X for extZ + 5 beyond each end, around the
            // sampled profile.
            var dense = new List<LathePoint>(profile.Count * 32);
            double firstX = profile[0].X;
            double lastX = profile[profile.Count - 1].X;

            // Extension before start
            for (double z = minZ - extZ - 5; z <= minZ; z += DenseStep)
                dense.Add(new LathePoint(z, firstX));

            // Dense interpolation
            for (int i = 0; i < profile.Count - 1; i++)
            {
                var p0 = profile[i];
                var p1 = profile[i + 1];
                double dx = p1.X - p0.X;
                double dz = p1.Z - p0.Z;
                double length = Math.Sqrt(dx * dx + dz * dz);
                // At least one step, so a zero-length segment still adds its start. A 0.1 mm
                // segment gives samples at t = 0, 0.25, 0.5 and 0.75, and t = 1 comes from the
                // next segment's start.
                int steps = Math.Max(1, (int)Math.Ceiling(length / DenseStep));
                for (int s = 0; s < steps; s++)
                {
                    double t = (double)s / steps;
                    dense.Add(new LathePoint(p0.Z + t * dz, p0.X + t * dx));
                }
            }
            // The loops stop short of t = 1, so the final point is added explicitly.
            dense.Add(profile[profile.Count - 1]);

            // Extension after end
            for (double z = maxZ; z <= maxZ + extZ + 5; z += DenseStep)
                dense.Add(new LathePoint(z, lastX));

            return dense;
        }

        private static List<LathePoint> BuildExtendedProfile(
            List<LathePoint> profile, double minZ, double maxZ, double extZ, double effectiveStockRadius)
        {
            // Sparse counterpart of the dense profile: two points at the first X before minZ, the
            // profile itself, then two points at the last X after maxZ.
            var ext = new List<LathePoint>(profile.Count + 4)
            {
                new(minZ - extZ - 10, profile[0].X),
                new(minZ, profile[0].X),
            };
            ext.AddRange(profile);
            ext.Add(new(maxZ, profile[profile.Count - 1].X));
            ext.Add(new(maxZ + extZ + 10, profile[profile.Count - 1].X));
            return ext;
        }

        /// <summary>
        /// Keeps an interior point only where the direction turns: the cosine between acc→p and
        /// p→next is below 1 − tol. Because acc is the last kept point, gradual curvature
        /// accumulates until it qualifies. Tol 0.01 means a turn above about 8.1°, and 0.0001 about
        /// 0.81°. Zero-length legs are dropped.
        /// </summary>
        private static List<LathePoint> SimplifyPath(List<LathePoint> path, double tol)
        {
            if (path.Count <= 2) return new(path);
            var result = new List<LathePoint> { path[0] };
            var acc = path[0];
            for (int i = 1; i < path.Count - 1; i++)
            {
                var p = path[i];
                var nxt = path[i + 1];
                double dx1 = p.X - acc.X, dz1 = p.Z - acc.Z;
                double dx2 = nxt.X - p.X, dz2 = nxt.Z - p.Z;
                double l1 = Math.Sqrt(dx1 * dx1 + dz1 * dz1);
                double l2 = Math.Sqrt(dx2 * dx2 + dz2 * dz2);
                if (l1 > 0 && l2 > 0 && (dx1 * dx2 + dz1 * dz2) / (l1 * l2) < 1 - tol)
                {
                    result.Add(p);
                    acc = p;
                }
            }
            result.Add(path[path.Count - 1]);
            return result;
        }

        /// <summary>
        /// Trim a path to the profile Z span, simplify it and add retract points
        /// at the safe clearance before the first and after the last point.
        /// </summary>
        private static List<LathePoint> FinishPath(List<LathePoint> path, double safeClearance,
            double minZ, double maxZ)
        {
            // Keeps a 2 mm Z margin around the profile and drops points more than 8 above
            // safeClearance.
            double zLo = minZ - 2;
            double zHi = maxZ + 2;

            // Keep only points near the profile Z-span to avoid huge traversals
            var trimmed = path.Where(p =>
                p.X < safeClearance + 8 && p.Z >= zLo && p.Z <= zHi).ToList();

            // With nothing left, a two-point pass at clearance across the profile span is
            // returned.
            if (trimmed.Count == 0)
                return new() { new(minZ, safeClearance), new(maxZ, safeClearance) };

            var simp = SimplifyPath(trimmed, 0.01);
            if (simp.Count == 0) return simp;

            var f = simp[0];
            var l = simp[simp.Count - 1];
            var result = new List<LathePoint>(simp.Count + 2);
            // Retract points at the same Z as the ends are added only when an end sits more than
            // 0.001 below clearance.
            if (f.X < safeClearance - 0.001) result.Add(new(f.Z, safeClearance));
            result.AddRange(simp);
            if (l.X < safeClearance - 0.001) result.Add(new(l.Z, safeClearance));
            return result;
        }

        /// <summary>
        /// An empty profile leaves the infinities, so callers pass at least one point.
        /// </summary>
        private static (double minZ, double maxZ, double maxX) ComputeBounds(List<LathePoint> profile)
        {
            double mn = double.PositiveInfinity, mx = double.NegativeInfinity, rmax = double.NegativeInfinity;
            foreach (var p in profile)
            {
                if (p.Z < mn) mn = p.Z;
                if (p.Z > mx) mx = p.Z;
                if (p.X > rmax) rmax = p.X;
            }
            return (mn, mx, rmax);
        }

        // ═══════════════════════════════════════════════════════════
        // Z-buffer algorithm
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// Dense material profile with stock radius rim → Z sweep finding max(material X − toolShapeX).
        /// </summary>
        private static List<LathePoint> CompensateZBuffer(
            List<LathePoint> profile, LatheToolDefinition tool, double stockRadius)
        {
            double r = tool.NoseRadius;
            double tipAngleDeg = tool.NoseAngle;
            var orientation = tool.CamInsertOrientation;

            var (minZ, maxZ, maxProfileX) = ComputeBounds(profile);
            // The rim uses the larger of stock radius and profile maximum, so it never lies below
            // the part.
            double epRadius = stockRadius > maxProfileX ? stockRadius : maxProfileX;

            // Scan range extends beyond the profile at each end
            double extZ = Math.Max(15, r * 2);
            // extZ is at least 15, or twice the nose radius when that is larger: r = 0.8 gives 15,
            // and r = 10 gives 20.
            double scanMinZ = minZ - extZ;
            double scanMaxZ = maxZ + extZ;
            // Half-width of the Z window of dense points examined per sweep step; epRadius 20 and
            // r 0.8 give 100.8.
            double toolShapeReach = epRadius * 5.0 + r;

            // Dense material profile
            var dense = new List<LathePoint>(profile.Count * 32 + 256);

            // Rim before start at stock radius
            for (double z = minZ - extZ - 5; z <= minZ; z += DenseStep)
                dense.Add(new LathePoint(z, epRadius));

            // Start cap from stock radius down to the first profile point
            if (profile[0].X < epRadius)
            {
                double capStart = epRadius;
                while (capStart >= profile[0].X)
                {
                    dense.Add(new LathePoint(minZ, capStart));
                    capStart -= DenseStep;
                }
            }

            // Profile interpolation
            for (int i = 0; i < profile.Count - 1; i++)
            {
                var p0 = profile[i];
                var p1 = profile[i + 1];
                double dx = p1.X - p0.X;
                double dz = p1.Z - p0.Z;
                double length = Math.Sqrt(dx * dx + dz * dz);
                int steps = Math.Max(1, (int)Math.Ceiling(length / DenseStep));
                for (int s = 0; s < steps; s++)
                {
                    double t = (double)s / steps;
                    dense.Add(new LathePoint(p0.Z + t * dz, p0.X + t * dx));
                }
            }

            dense.Add(profile[profile.Count - 1]);

            // Rim after end at last profile X
            double lastX = profile[profile.Count - 1].X;
            // The tail is held at the last profile X rather than the stock radius, so past maxZ
            // only the final diameter constrains the tool.
            for (double z = maxZ; z <= maxZ + extZ + 10; z += DenseStep)
                dense.Add(new LathePoint(z, lastX));

            // Passes the dense samples to LatheToolpathGenerator.DumpCsv, with a file name
            // carrying the orientation; the sweep is dumped the same way below.
            LatheToolpathGenerator.DumpCsv($"zbuf_dense_{orientation}.csv", dense);

            var sweep = new List<LathePoint>((int)((scanMaxZ - scanMinZ) / ZStep) + 4);
            // The 1e-6 slack keeps accumulated floating error from dropping the final step. For a
            // 0 to 50 profile with extZ 15, this gives 1601 steps from −15 to 65.
            for (double zs = scanMinZ; zs <= scanMaxZ + 1e-6; zs += ZStep)
            {
                double tz = zs + GetZBaseShift(orientation, r);
                double maxX = double.NegativeInfinity;
                foreach (var pt in dense)
                {
                    double dz = pt.Z - tz;
                    if (Math.Abs(dz) > toolShapeReach) continue;
                    double sx = GetToolX(dz, r, tipAngleDeg, orientation);
                    // The tool outline at offset dz sits sx above the reference, so the reference
                    // must be at least pt.X − sx. The maximum over all samples is the lowest
                    // position touching without gouging. For example, a point at dz = 0.8 with X =
                    // 10 and r = 0.8 on the arc gives 9.2.
                    double candidate = pt.X - sx;
                    if (candidate > maxX) maxX = candidate;
                }
                // If no sample lies within reach, maxX stays −infinity for this step.
                sweep.Add(new LathePoint(zs, maxX));
            }

            LatheToolpathGenerator.DumpCsv($"zbuf_sweep_{orientation}.csv", sweep);

            double safeClearance = epRadius + 2;
            // Points more than 8 above safeClearance, two above epRadius, are discarded before
            // clipping.
            var trimmed = sweep.Where(p => p.X < safeClearance + 8).ToList();
            if (trimmed.Count == 0)
                return new() { new(minZ, safeClearance), new(maxZ, safeClearance) };

            // Clip sweep to [minZ, maxZ] to prevent overrun beyond profile bounds
            var clipped = ClipPathToZRange(trimmed, minZ, maxZ);
            if (clipped.Count == 0)
                return new() { new(minZ, safeClearance), new(maxZ, safeClearance) };

            // A much finer tolerance than FinishPath's 0.01 keeps small direction changes of the
            // compensated path.
            var simplified = SimplifyPath(clipped, 0.0001);
            if (simplified.Count == 0) return simplified;

            var f = simplified[0];
            var l = simplified[simplified.Count - 1];
            var output = new List<LathePoint>(simplified.Count + 2);
            // Adds the same retract points as FinishPath.
            if (f.X < safeClearance - 0.001) output.Add(new(f.Z, safeClearance));
            output.AddRange(simplified);
            if (l.X < safeClearance - 0.001) output.Add(new(l.Z, safeClearance));
            return output;
        }

        /// <summary>
        /// Clip a path to the Z range [minZ, maxZ], interpolating at boundaries.
        /// </summary>
        private static List<LathePoint> ClipPathToZRange(List<LathePoint> path, double minZ, double maxZ)
        {
            // An empty path is returned as the same instance rather than a copy.
            if (path.Count == 0) return path;
            var result = new List<LathePoint>(path.Count);
            for (int i = 0; i < path.Count; i++)
            {
                var p = path[i];
                if (p.Z >= minZ - 1e-9 && p.Z <= maxZ + 1e-9)
                {
                    // Interpolate at boundary if entering range
                    if (result.Count == 0 && i > 0)
                    {
                        var prev = path[i - 1];
                        // On the first point in range, a boundary point at minZ is interpolated
                        // from the previous point. For prev (−0.05, 8), p (0.05, 10) and minZ 0,
                        // the ratio is 0.5 and the point is (0, 9).
                        if (prev.Z < minZ - 1e-9 && p.Z > minZ - 1e-9 && Math.Abs(p.Z - prev.Z) > 1e-9)
                        {
                            double ratio = (minZ - prev.Z) / (p.Z - prev.Z);
                            result.Add(new LathePoint(minZ, prev.X + ratio * (p.X - prev.X)));
                        }
                    }
                    result.Add(p);
                }
                else if (p.Z > maxZ + 1e-9 && i > 0)
                {
                    // Exiting range at the end — interpolate and stop
                    var prev = path[i - 1];
                    // The first point beyond maxZ ends the scan, with or without an interpolated
                    // boundary point. Later points that return into range are ignored, and points
                    // below minZ are simply skipped.
                    if (prev.Z < maxZ + 1e-9 && Math.Abs(p.Z - prev.Z) > 1e-9)
                    {
                        double ratio = (maxZ - prev.Z) / (p.Z - prev.Z);
                        result.Add(new LathePoint(maxZ, prev.X + ratio * (p.X - prev.X)));
                    }
                    break;
                }
            }
            return result;
        }
    }
}
