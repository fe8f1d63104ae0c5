using System;
using System.Collections.Generic;
using CncController.Models.Cad;

namespace CncController.Models.Cam
{
    /// <summary>
    /// Extracts the 2D top-view profile of an STL as closed contour(s),
    /// suitable for use as a relief/offset boundary.
    ///
    /// Algorithm (fully 2D, Z ignored — this is a top-down planar profile):
    ///  1. Rasterise the surface heightmap onto a binary "occupied" grid with a 1-cell border ring
    ///     of guaranteed background, so every region boundary is traceable as a closed loop.
    ///  2. Emit a directed boundary-edge segment for every occupied/background adjacency.
    ///  3. Trace those edge segments into closed loops.
    ///  4. Simplify each loop with Ramer-Douglas-Peucker (default 0.2 mm) to remove
    ///     grid staircase error.
    ///  5. Order the contours by absolute area, largest first.
    /// </summary>
    public static class StlContourExtractor
    {
        /// <summary>
        /// Builds a heightmap at the given cell size in model units, then traces its outline.
        /// </summary>
        public static List<List<CadPoint>> ExtractTopSilhouette(StlModel stl,
                                                               double resolution = 0.5,
                                                               double simplifyTolerance = 0.2)
        {
            if (stl == null)
                throw new ArgumentNullException(nameof(stl));
            var hm = new StlHeightmap(stl, resolution);
            return ExtractTopSilhouette(hm, simplifyTolerance);
        }

        public static List<List<CadPoint>> ExtractTopSilhouette(StlHeightmap hm,
                                                               double simplifyTolerance = 0.2)
        {
            // Only heights strictly above hm.Empty count as part; Z values are otherwise ignored.
            int Nx = hm.Nx, Ny = hm.Ny;
            // Occupied grid with a 1-cell background border. A cell is "occupied" when its surface
            // height is strictly above the no-geometry sentinel.
            int gw = Nx + 2, gh = Ny + 2;
            // The padded grid keeps every outer row and column background, so no boundary touches
            // the array edge and each traced loop closes.
            bool[] occ = new bool[gw * gh];
            float empty = hm.Empty;
            for (int r = 0; r < Ny; r++)
                for (int c = 0; c < Nx; c++)
                    if (hm.Z[r * Nx + c] > empty)
                        occ[(r + 1) * gw + (c + 1)] = true;

            // Build directed boundary edges keyed by the START grid corner (c,r) in the padded grid.
            // We store each directed edge as a (startCorner → endCorner) link.
            var edgeStart = new Dictionary<long, (int c, int r)>(gw * gh / 4); // key: c<<32 | r  → value end corner

            // Each `K(a,b)` packs the corner pair into the dictionary key.
            long K(int cx, int cy) => ((long)cx << 32) | (uint)cy;

            // A corner touched by two diagonal cells has two outgoing edges; the second is kept here.
            var edgeExtra = new Dictionary<long, (int c, int r)>();
            void AddEdge(int sx, int sy, (int c, int r) end)
            {
                if (edgeStart.ContainsKey(K(sx, sy))) edgeExtra[K(sx, sy)] = end;
                else edgeStart[K(sx, sy)] = end;
            }

            // Each cell is compared with its right and lower neighbours only; the padding ring
            // means every occupied/background pair is still visited once.
            for (int r = 0; r < gh - 1; r++)
            {
                for (int c = 0; c < gw - 1; c++)
                {
                    bool a = occ[r * gw + c];
                    bool b = occ[r * gw + (c + 1)];
                    bool d = occ[(r + 1) * gw + c];
                    if (a != b)
                    {
                        // Edge direction depends on which side is occupied, so every loop has a
                        // consistent winding with the part on one fixed side.
                        if (a) AddEdge(c + 1, r, (c + 1, r + 1));
                        else   AddEdge(c + 1, r + 1, (c + 1, r));
                    }
                    if (a != d)
                    {
                        if (a) AddEdge(c + 1, r + 1, (c, r + 1));
                        else   AddEdge(c, r + 1, (c + 1, r + 1));
                    }
                }
            }

            // 3. Trace closed loops (padded-grid corner indices).
            var loopsPadded = new List<List<(int c, int r)>>();
            // Each pass removes the edges of one loop; iteration stops when all edges are
            // consumed.
            while (edgeStart.Count > 0)
            {
                var first = edgeStart.GetEnumerator();
                first.MoveNext();
                long startKey = first.Current.Key;
                (int sc, int sr) = ((int)(startKey >> 32), (int)(startKey & 0xFFFFFFFFL));
                var pathC   = new List<(int c, int r)> { (sc, sr) };
                int curC = sc, curR = sr;

                // Hard magnitude guard stops runaway traversal on an unexpected topology.
                int steps = edgeStart.Count + edgeExtra.Count + 4;
                while (steps-- > 0)
                {
                    // A corner shared by two diagonal cells has two outgoing edges; the trace turns
                    // toward the occupied side so diagonal cells form separate loops.
                    if (!edgeStart.TryGetValue(K(curC, curR), out var next)) break;
                    if (edgeExtra.TryGetValue(K(curC, curR), out var alt))
                    {
                        if (pathC.Count > 1)
                        {
                            var prev = pathC[pathC.Count - 2];
                            int dx = curC - prev.c, dy = curR - prev.r;
                            if (alt.c == curC - dy && alt.r == curR + dx) (next, alt) = (alt, next);
                        }
                        edgeStart[K(curC, curR)] = alt;
                        edgeExtra.Remove(K(curC, curR));
                    }
                    else edgeStart.Remove(K(curC, curR));
                    if (next.c == sc && next.r == sr)
                    {
                        int dx = sc - curC, dy = sr - curR;
                        if (!(edgeStart.TryGetValue(K(sc, sr), out var rest) && rest.c == sc - dy && rest.r == sr + dx))
                            break; // closed the loop
                    }
                    pathC.Add(next);
                    curC = next.c; curR = next.r;
                }
                // Chains shorter than three corners enclose no area and are dropped.
                if (pathC.Count >= 3) loopsPadded.Add(pathC);
            }

            // 4. Convert padded corners back to model XY: subtract the 1-cell padding offset.
            (double x, double y) CornerXY(int pc, int pr)
            {
                // The half-cell terms cancel, so padded corner 1 maps to MinX; e.g. with MinX = 10
                // and resolution 0.5, corner 3 gives 11.0.
                double x = hm.MinX - 0.5 * hm.Resolution + (pc - 1) * hm.Resolution + 0.5 * hm.Resolution;
                double y = hm.MinY - 0.5 * hm.Resolution + (pr - 1) * hm.Resolution + 0.5 * hm.Resolution;
                return (x, y);
            }

            var result = new List<List<CadPoint>>(loopsPadded.Count);
            foreach (var loopC in loopsPadded)
            {
                var pts = new List<CadPoint>(loopC.Count);
                foreach (var (pc, pr) in loopC)
                {
                    var (xx, yy) = CornerXY(pc, pr);
                    pts.Add(new CadPoint(xx, yy));
                }
                // 5. RDP simplification (removes grid staircase without collapsing real corners).
                if (simplifyTolerance > 0 && pts.Count > 4)
                    pts = DouglasPeucker(pts, simplifyTolerance);
                // Simplification may reduce a loop below three points, which is then discarded.
                if (pts.Count >= 3) result.Add(pts);
            }

            // Deterministic output order: largest closed contour by absolute area first.
            result.Sort((a, b) => Math.Abs(SignedArea(b)).CompareTo(Math.Abs(SignedArea(a))));

            return result;
        }

        // Shoelace over the closed loop — sign encodes CCW vs CW orientation.
        private static double SignedArea(List<CadPoint> p)
        {
            double a = 0;
            // j trails i by one, starting at the last point, so the closing edge is included.
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                a += (p[j].X + p[i].X) * (p[j].Y - p[i].Y);
            return 0.5 * a;
        }

        // Ramer-Douglas-Peucker on a closed loop: split at the point farthest from the first point,
        // then simplify both halves recursively.
        private static List<CadPoint> DouglasPeucker(List<CadPoint> pts, double tol)
        {
            int n = pts.Count;
            // With fewer than three points nothing can be removed, so a copy is returned.
            if (n < 3) return new List<CadPoint>(pts);

            // Find the point with maximum distance from p[0].
            int iA = 0, iB = n - 1;
            int iMax = 0;
            double dMax = -1;
            // The farthest point from pts[0] splits the loop into two open chains, because a
            // closed loop has no single chord to measure against.
            for (int i = 1; i < n; i++)
            {
                double d = Dist2(pts[0], pts[i]);
                if (d > dMax) { dMax = d; iMax = i; }
            }

            var left  = DpRange(pts, iA, iMax, tol);
            // The right half ends at the last point, not back at pts[0]; the closing edge stays
            // implicit.
            var right = DpRange(pts, iMax, iB, tol);

            // Merge without duplicating the split point.
            var merged = new List<CadPoint>(left.Count + right.Count);
            merged.AddRange(left);
            // Index 0 of the right half repeats the split point already ending the left half.
            for (int i = 1; i < right.Count; i++) merged.Add(right[i]);
            return merged;
        }

        // Recursively simplify points[i0 .. i1] (inclusive) keeping only distant-from-chord points.
        private static List<CadPoint> DpRange(List<CadPoint> pts, int i0, int i1, double tol)
        {
            // Ranges of two points or fewer have no interior point to test, so only the endpoints
            // are kept.
            if (i1 - i0 < 2) return new List<CadPoint> { pts[i0], pts[i1] };

            // Comparing squared distances avoids a square root per point.
            double tol2 = tol * tol;
            double dMax = -1;
            int iMax = -1;
            for (int i = i0 + 1; i < i1; i++)
            {
                double d = PerpDist2(pts[i], pts[i0], pts[i1]);
                if (d > dMax) { dMax = d; iMax = i; }
            }

            // A point is kept only when strictly farther than tol from the chord; otherwise the
            // whole range collapses to its endpoints.
            if (dMax > tol2 && iMax > 0)
            {
                var left  = DpRange(pts, i0, iMax, tol);
                var right = DpRange(pts, iMax, i1, tol);
                var merged = new List<CadPoint>(left.Count + right.Count - 1);
                merged.AddRange(left);
                for (int i = 1; i < right.Count; i++) merged.Add(right[i]);
                return merged;
            }
            return new List<CadPoint> { pts[i0], pts[i1] };
        }

        // --- Distance helpers (all squared; 2-D; XY only) ---
        private static double Dist2(CadPoint a, CadPoint b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return dx * dx + dy * dy;
        }

        // Squared perpendicular distance from point p to the infinite line through a and b.
        // Falls back to the endpoint distance when a == b (degenerate chord).
        private static double PerpDist2(CadPoint p, CadPoint a, CadPoint b)
        {
            double abx = b.X - a.X, aby = b.Y - a.Y;
            double len2 = abx * abx + aby * aby;
            // Below 1e-18 the chord length is treated as zero to avoid dividing by it.
            if (len2 < 1e-18) return Dist2(p, a); // degenerate chord
            // t is not clamped, so distance is to the infinite line rather than the segment.
            double t = ((p.X - a.X) * abx + (p.Y - a.Y) * aby) / len2;
            double x = a.X + t * abx, y = a.Y + t * aby;
            double dx = p.X - x, dy = p.Y - y;
            return dx * dx + dy * dy;
        }
    }
}
