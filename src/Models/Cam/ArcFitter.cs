using System;
using System.Collections.Generic;

namespace CncController.Models.Cam
{
    /// <summary>
    /// Ív-illesztő: az (u,v) pontsorozat valóban íves szakaszaira kört
    /// illeszt (⇒ G2/G3), a többi G1.
    /// </summary>
    public static class ArcFitter
    {
        /// <summary>Geometriai tűrés a pontok és a kör között (mm).</summary>
        public const double Tolerance = 0.01;

        /// <summary>Legalább ennyi pontnak kell egy körön feküdnie, hogy
        /// G2/G3-at adjunk ki.</summary>
        public const int MinArcPoints = 4;

        /// <summary>Maximális sugár — efölött egyenesnek tekintjük.</summary>
        public const double MaxRadius = 1000;

        /// <summary>Legkisebb ívsugár.</summary>
        public const double MinRadius = 0.05;

        public readonly struct Segment
        {
            /// <summary>true ⇒ G2/G3 (end + középpont + CW/CCW); false ⇒ G1 (end).</summary>
            public bool IsArc { get; }
            /// <summary>Pont-index, ahol a szakasz megáll.</summary>
            public int EndIndex { get; }
            public double CenterU { get; }
            public double CenterV { get; }
            /// <summary>true ⇒ G3 (CCW), false ⇒ G2 (CW)</summary>
            public bool Ccw { get; }

            public Segment(bool isArc, int endIndex, double cu = 0, double cv = 0,
                bool ccw = false)
            {
                IsArc = isArc; EndIndex = endIndex;
                CenterU = cu; CenterV = cv; Ccw = ccw;
            }
        }

        public static List<Segment> Fit(IReadOnlyList<double> u, IReadOnlyList<double> v,
            double tolerance = Tolerance)
        {
            // Tolerance is clamped to 0.001..0.1 mm, so e.g. 0.5 is treated as 0.1.
            if (tolerance < 0.001) tolerance = 0.001;
            else if (tolerance > 0.1) tolerance = 0.1;

            var list = new List<Segment>();
            int n = Math.Min(u.Count, v.Count);
            int i = 0;

            // Every step either covers i..best with an arc or emits one G1 to i+1, so i always
            // advances and each segment starts at the previous EndIndex.
            while (i < n - 1)
            {
                int best = -1; double bcu = 0, bcv = 0; bool bccw = false;
                // Grows the candidate end from the minimum arc length and stops at the first
                // failure; best keeps the longest end that fitted.
                for (int e = i + MinArcPoints - 1; e < n; e++)
                {
                    if (!TryFitCircle(u, v, i, e, tolerance,
                            out double cu, out double cv, out double r, out bool ccw))
                        break;
                    // Radii outside MinRadius..MaxRadius end the search, so very flat runs fall
                    // back to G1 moves.
                    if (r < MinRadius || r > MaxRadius) break;
                    best = e; bcu = cu; bcv = cv; bccw = ccw;
                }

                // Ha a végpont egybeesik a kezdőponttal (zárt kör), egy
                // ponttal rövidebb ívet illesztünk.
                if (best > 0)
                {
                    double ex = u[best] - u[i];
                    double ey = v[best] - v[i];
                    // A closed full circle ends where it starts, and a single circular move with
                    // equal start and end is ambiguous, so the last point is dropped.
                    if (Math.Sqrt(ex * ex + ey * ey) <= Math.Max(tolerance, 1e-6))
                    {
                        best -= 1;
                        // After dropping a point the arc must still have MinArcPoints points and
                        // refit, or the run becomes line moves.
                        if (best < i + MinArcPoints - 1 ||
                            !TryFitCircle(u, v, i, best, tolerance,
                                out bcu, out bcv,
                                out double _r2, out bccw))
                            best = -1;
                    }
                }

                // best > 0 is enough because best is at least i+3 when set. A run that fits a
                // circle but stays within 2·tolerance of its chord is emitted as lines.
                if (best > 0 && HasRealBulge(u, v, i, best, tolerance))
                {
                    list.Add(new Segment(true, best, bcu, bcv, bccw));
                    i = best;
                }
                else
                {
                    list.Add(new Segment(false, i + 1));
                    ++i;
                }
            }

            return list;
        }

        /// <summary>A közbenső pontok legalább 2·tolerance-szal hajolnak ki a
        /// start–end húrról (vagyis van igazi ívük).</summary>
        private static bool HasRealBulge(IReadOnlyList<double> u, IReadOnlyList<double> v,
            int start, int end, double tolerance)
        {
            double dx = u[end] - u[start], dy = v[end] - v[start];
            double chord = Math.Sqrt(dx * dx + dy * dy);
            // Zero chord means start and end coincide, which counts as a bulge.
            if (chord < 1e-9) return true;   // zárt kör

            double maxDev = 0;
            for (int j = start + 1; j < end; j++)
            {
                // Perpendicular distance from point j to the start–end line, as cross product over
                // chord length.
                double d = Math.Abs(dx * (v[j] - v[start]) - dy * (u[j] - u[start])) / chord;
                if (d > maxDev) maxDev = d;
            }
            return maxDev >= 2 * tolerance;
        }

        /// <summary>Az adott ponthalmazra legkisebb négyzetes kört illesztünk;
        /// ha minden eltérés belefér a tűrésbe és a forgás végig azonos
        /// irányú, a kör elfogadott.</summary>
        private static bool TryFitCircle(IReadOnlyList<double> u, IReadOnlyList<double> v,
            int start, int end, double tolerance,
            out double cu, out double cv, out double r, out bool ccw)
        {
            cu = cv = r = 0; ccw = false;

            int n = end - start + 1;
            // A circle needs at least three points.
            if (n < 3) return false;

            // x² + y² = A·x + B·y + C normálegyenletei
            double sx = 0, sy = 0, sxx = 0, syy = 0, sxy = 0,
                   sxz = 0, syz = 0, sz = 0;

            for (int j = start; j <= end; j++)
            {
                double x = u[j];
                double y = v[j];
                double z = x * x + y * y;
                sx += x;
                sy += y;
                sxx += x * x;
                syy += y * y;
                sxy += x * y;
                sxz += x * z;
                syz += y * z;
                sz += z;
            }

            // Solves the 3×3 least-squares system by Cramer's rule; a near-zero determinant (e.g.
            // collinear points) rejects the fit.
            double det = Det3(sxx, sxy, sx, sxy, syy, sy, sx, sy, n);
            if (Math.Abs(det) < 1e-12) return false;

            double coefA = Det3(sxz, sxy, sx, syz, syy, sy, sz, sy, n) / det;
            double coefB = Det3(sxx, sxz, sx, sxy, syz, sy, sx, sz, n) / det;
            double coefC = Det3(sxx, sxy, sxz, sxy, syy, syz, sx, sy, sz) / det;

            cu = coefA / 2;
            cv = coefB / 2;
            // From x²+y² = A·x + B·y + C the center is (A/2, B/2) and r² = C + cu² + cv². Example:
            // a circle at (1,0) with r=2 gives A=2, B=0, C=3, so r²=3+1=4.
            double r2 = coefC + cu * cu + cv * cv;
            if (r2 <= 0) return false;
            r = Math.Sqrt(r2);

            for (int j = start; j <= end; j++)
            {
                double du = u[j] - cu, dv = v[j] - cv;
                // Every point, not just the average, must lie within tolerance of the fitted
                // radius.
                if (Math.Abs(Math.Sqrt(du * du + dv * dv) - r) > tolerance) return false;
            }

            // Forgásirány: minden lépés azonos irányú, legfeljebb 90°, és a
            // húr közepén a kör eltérése is a tűrésen belül marad.
            double prevAngle = Math.Atan2(v[start] - cv, u[start] - cu);
            int dir = 0;
            for (int j = start + 1; j <= end; j++)
            {
                double angle = Math.Atan2(v[j] - cv, u[j] - cu);
                double step = angle - prevAngle;
                while (step > Math.PI) step -= 2 * Math.PI;
                while (step < -Math.PI) step += 2 * Math.PI;

                // Duplicate points, zero steps and steps over 90° between neighbours are rejected.
                if (Math.Abs(step) < 1e-9 || Math.Abs(step) > Math.PI / 2) return false;
                // Sagitta check r·(1−cos(θ/2)): the arc between two points may sag off their chord
                // by at most the tolerance. Example: r=10, θ=0.1 rad gives about 0.0125, which
                // fails at 0.01.
                if (r * (1 - Math.Cos(Math.Abs(step) / 2)) > tolerance) return false;

                int sign = step > 0 ? 1 : -1;
                // Mixed turning directions mean an S-curve, not one arc.
                if (dir == 0) dir = sign;
                else if (sign != dir) return false;

                prevAngle = angle;
            }

            if (dir == 0) return false;
            ccw = dir > 0;
            return true;
        }

        private static double Det3(double a, double b, double c,
            double d, double e, double f,
            double g, double h, double i)
            => a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
    }
}
