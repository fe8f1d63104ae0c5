using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace CncController.Models.Cam
{
    /// <summary>
    /// Static geometric classifier: takes a finished StlModel and produces a
    /// score [0..1] for each of the 3 axes telling how close the model is to
    /// a revolution surface around that axis.
    ///
    /// Definition used:
    ///   for each candidate axis the vertex cloud is split into evenly-spaced
    ///   cross sections perpendicular to that axis, and a circle is fitted
    ///   to the points of each section by least squares.
    ///   The final metric combines:
    ///     - the mean residual of the circle fits divided by their radius
    ///       (low value wins);
    ///     - the axis length compared to the largest fitted diameter.
    /// </summary>
    public static class StlRotaryAnalyzer
    {
        private const int SliceCount = 24;
        private const int MinPointsPerSlice = 8;

        public readonly record struct AxisFit(
            RotaryAxis Axis,
            double Score,
            double MeanRadius,
            double MaxRadius,
            double AxisLength,
            double CenterA,
            double CenterB);

        public readonly record struct Result(AxisFit Best, IReadOnlyList<AxisFit> All);

        public static Result Analyze(StlModel stl)
        {
            if (stl == null) throw new ArgumentNullException(nameof(stl));
            if (stl.Triangles.Count == 0) throw new ArgumentException("Empty STL", nameof(stl));

            var pts = CollectVertices(stl);
            var fits = new List<AxisFit>(3)
            {
                EvaluateAxis(pts, stl.Min, stl.Max, RotaryAxis.AxisX),
                EvaluateAxis(pts, stl.Min, stl.Max, RotaryAxis.AxisY),
                EvaluateAxis(pts, stl.Min, stl.Max, RotaryAxis.AxisZ),
            };
            // When scores are tied, the earlier axis is kept, in the order X, Y, Z.
            var best = fits[0];
            for (int i = 1; i < fits.Count; i++)
                if (fits[i].Score > best.Score) best = fits[i];
            return new Result { Best = best, All = fits };
        }

        /// <summary>
        /// Shared vertices are added once for each triangle that uses them, so they weigh more in
        /// the fits.
        /// </summary>
        private static List<Point3D> CollectVertices(StlModel stl)
        {
            var pts = new List<Point3D>(stl.Triangles.Count * 3);
            foreach (var tri in stl.Triangles)
            {
                pts.Add(tri.V0);
                pts.Add(tri.V1);
                pts.Add(tri.V2);
            }
            return pts;
        }

        /// <summary>
        /// Slice the data perpendicular to the chosen axis and fit a circle
        /// to each section. For X-axis turning we project onto the (Y, Z)
        /// plane; radius is measured from the fitted circle centre.
        /// </summary>
        private static AxisFit EvaluateAxis(List<Point3D> pts, Point3D min, Point3D max, RotaryAxis axis)
        {
            double start, end;
            switch (axis)
            {
                case RotaryAxis.AxisX:
                    start = min.X; end = max.X;
                    break;
                case RotaryAxis.AxisY:
                    start = min.Y; end = max.Y;
                    break;
                default:
                    start = min.Z; end = max.Z;
                    break;
            }
            double len = end - start;
            // A model that is flat along this axis cannot be a body of revolution around it, so it
            // scores 0 and no slicing is done.
            if (len <= 1e-6)
                return new AxisFit { Axis = axis, Score = 0, MeanRadius = 0, MaxRadius = 0, AxisLength = len, CenterA = 0, CenterB = 0 };

            // Bucket points per section along the axis
            var slices = new List<double>[SliceCount];
            var aCoords = new List<double>[SliceCount];
            for (int i = 0; i < SliceCount; i++) { slices[i] = new List<double>(); aCoords[i] = new List<double>(); }

            foreach (var p in pts)
            {
                Project(p, axis, out double along, out double u, out double v);
                double tFrac = (along - start) / len;
                // The index is rounded to the nearest of SliceCount positions, so the two end
                // sections cover only half a step each. Example: tFrac 0.5 gives 0.5*23+0.5 = 12.
                int idx = (int)(tFrac * (SliceCount - 1) + 0.5);
                // Keeps the index in range when a vertex lies a little outside the given Min/Max
                // bounds.
                if (idx < 0) idx = 0; else if (idx >= SliceCount) idx = SliceCount - 1;
                slices[idx].Add(u);
                aCoords[idx].Add(v);
            }

            double sumRa = 0, maxR = 0, sumRms = 0, sumCx = 0, sumCz = 0;
            int cnt = 0;
            for (int i = 0; i < SliceCount; i++)
            {
                if (slices[i].Count < MinPointsPerSlice) continue;
                if (!FitCircle(slices[i], aCoords[i], out double cu, out double cv, out double R, out double rms))
                    continue;
                sumRa += R; sumRms += rms;
                if (R > maxR) maxR = R;
                sumCx += cu; sumCz += cv;
                cnt++;
            }

            // No section had enough points or a usable fit, so the axis scores 0 rather than
            // dividing by zero below.
            if (cnt == 0)
                return new AxisFit { Axis = axis, Score = 0, MeanRadius = 0, MaxRadius = 0, AxisLength = len, CenterA = 0, CenterB = 0 };

            double meanR = sumRa / cnt;
            double meanRms = sumRms / cnt;
            double meanCx = sumCx / cnt, meanCz = sumCz / cnt;

            // Score formula:
            //   fitScore     = 1 / (1 + relErr*12)  where relErr = mean residual / radius
            //   sectionScore = axis length vs largest diameter, capped at 1
            //   score        = fitScore * (0.7 + 0.3 * sectionScore)
            double fitScore = 1.0 / (1.0 + meanRms * 12.0);
            // The 1e-6 floor stops a division by zero. maxR is positive here, because every
            // accepted fit has r of at least 1e-6.
            double sectionScore = Math.Min(1.0, len / Math.Max(maxR * 2.0, 1e-6)); // parts at least as long as their diameter get full credit
            // The length term can only move the score between 70% and 100% of fitScore. A short,
            // wide part keeps at least 0.7 of its fit quality.
            double score = fitScore * (0.7 + 0.3 * Math.Min(1.0, sectionScore));

            return new AxisFit
            {
                Axis = axis,
                Score = score,
                MeanRadius = meanR,
                MaxRadius = maxR,
                AxisLength = len,
                CenterA = meanCx,
                CenterB = meanCz,
            };
        }

        /// <summary>
        /// Map a 3D point onto the (along, u, v) frame for the chosen 3D axis.
        /// Each "along" coordinate uses an orthonormal frame:
        ///   X axis: along = X, (u, v) = (Y, Z)
        ///   Y axis: along = Y, (u, v) = (X, Z)
        ///   Z axis: along = Z, (u, v) = (X, Y)
        /// </summary>
        private static void Project(Point3D p, RotaryAxis axis, out double along, out double u, out double v)
        {
            switch (axis)
            {
                case RotaryAxis.AxisX:
                    along = p.X; u = p.Y; v = p.Z; break;
                case RotaryAxis.AxisY:
                    along = p.Y; u = p.X; v = p.Z; break;
                default:
                    along = p.Z; u = p.X; v = p.Y; break;
            }
        }

        /// <summary>
        /// Algebraic least-squares circle fit. Points are in the (u, v) plane.
        /// Returns true if a stable, non-degenerate fit was found; outputs
        /// the centre, radius and RMS error normalised by radius.
        /// </summary>
        private static bool FitCircle(List<double> us, List<double> vs,
                                      out double cu, out double cv, out double r, out double relErr)
        {
            // If the method returns false, the outputs keep these values, and callers skip the
            // section.
            cu = cv = r = 0; relErr = double.MaxValue;
            int n = us.Count;
            if (n < 3) return false;

            double meanU = 0, meanV = 0;
            for (int i = 0; i < n; i++) { meanU += us[i]; meanV += vs[i]; }
            meanU /= n; meanV /= n;

            // The classic least squares: accumulate the
            // sums needed for X^2/Y^2/XY, etc.
            double sXX = 0, sYY = 0, sXY = 0, sXXX = 0, sYYY = 0, sXYY = 0, sYXX = 0;
            for (int i = 0; i < n; i++)
            {
                // The coordinates are centred on the mean first, which keeps the sums small and
                // well conditioned for large coordinates.
                double x = us[i] - meanU, y = vs[i] - meanV;
                double x2 = x * x, y2 = y * y;
                sXX += x2; sYY += y2; sXY += x * y;
                sXXX += x2 * x; sYYY += y2 * y; sXYY += x * y2; sYXX += y * x2;
            }

            double Det = sXX * sYY - sXY * sXY;
            // A near-zero determinant means the points are collinear or coincide, so no circle can
            // be fitted.
            if (Math.Abs(Det) < 1e-12) return false;

            double a = 0.5 * (sXXX + sXYY);
            double b = 0.5 * (sYYY + sYXX);
            double cLocalU = (a * sYY - b * sXY) / Det;
            double cLocalV = (b * sXX - a * sXY) / Det;

            cu = cLocalU + meanU;
            cv = cLocalV + meanV;
            // The squared radius is the distance from the centre to the mean point plus the mean
            // squared spread around that point.
            double r2 = cLocalU * cLocalU + cLocalV * cLocalV + (sXX + sYY) / n;
            if (r2 <= 0) return false;
            r = Math.Sqrt(r2);
            if (r < 1e-6) return false;

            // Residual
            double ss = 0;
            for (int i = 0; i < n; i++)
            {
                double du = us[i] - cu, dv = vs[i] - cv;
                double delta = Math.Sqrt(du * du + dv * dv) - r;
                ss += delta * delta;
            }
            // The RMS radial error is divided by r, so the result has no unit and does not depend
            // on part size.
            relErr = Math.Sqrt(ss / n) / r;
            return true;
        }
    }
}
