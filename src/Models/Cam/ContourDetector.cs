/*
 * Turns CAD entities into point-list contours. Detect splits the geometry two ways. Lines, arcs,
 * open polylines and curves, and single-line text strokes become open segments. Rectangles,
 * circles, ellipses, closed polylines and curves, and outline-font glyph loops become closed
 * contours directly. DetectFromSegments then greedily joins segments whose ends lie within
 * ConnectTolerance, and the closed contours are appended after the joined results.
 * DetectIndividual uses the same extraction but makes each entity, or each text stroke, its own
 * contour without joining. The Linearize helpers sample circles, arcs and ellipses into points.
 */
using CncController.Models.Cad;

namespace CncController.Models.Cam;

public static class ContourDetector
{
    /// <summary>
    /// Endpoints join only when they are strictly closer than this, in the CAD points' own units.
    /// The same limit decides whether a joined chain counts as closed.
    /// </summary>
    private const double ConnectTolerance = 0.5;

    /// <summary>Scans CAD entities and detects closed and open contours.</summary>
    public static List<Contour> Detect(IEnumerable<CadEntity> entities)
    {
        // Each tuple's A and B must stay equal to Chain[0] and Chain[^1]. Joining compares A and B
        // but splices Chain, so a mismatch would join on one end and attach points at the other.
        var segments     = new List<(CadPoint A, CadPoint B, List<CadPoint> Chain)>();
        var closedContours = new List<Contour>();

        foreach (var entity in entities)
        {
            // These counts mark where this entity's additions begin, so the reversal below flips
            // only what this entity added. A text entity may add many strokes.
            int segStart  = segments.Count;
            int contStart = closedContours.Count;

            switch (entity)
            {
                case CadLine line:
                    segments.Add((line.Start, line.End,
                                  new List<CadPoint> { line.Start, line.End }));
                    break;

                case CadRectangle rect:
                    // The corners go left-bottom, right-bottom, right-top, left-top, with no
                    // repeated closing point.
                    var rectPts = new List<CadPoint>
                    {
                        new(rect.Left,  rect.Bottom),
                        new(rect.Right, rect.Bottom),
                        new(rect.Right, rect.Top),
                        new(rect.Left,  rect.Top)
                    };
                    var rectContour = new Contour { IsClosed = true };
                    rectContour.Points.AddRange(rectPts);
                    closedContours.Add(rectContour);
                    break;

                case CadCircle circle:
                    var circleContour = LinearizeCircle(circle);
                    circleContour.IsClosed = true;
                    closedContours.Add(circleContour);
                    break;

                case CadArc arc:
                    // An arc is kept as an open segment so it can join lines or other arcs that
                    // meet its ends.
                    var arcPts = LinearizeArc(arc);
                    if (arcPts.Count >= 2)
                        segments.Add((arcPts[0], arcPts[^1], arcPts));
                    break;

                case CadEllipse ellipse:
                    var ellipseContour = LinearizeEllipse(ellipse);
                    ellipseContour.IsClosed = true;
                    closedContours.Add(ellipseContour);
                    break;

                case CadPolyline pl:
                    // A polyline with fewer than two points adds nothing. A closed polyline skips
                    // joining entirely.
                    if (pl.Points.Count < 2) break;
                    if (pl.IsClosed)
                    {
                        var c = new Contour { IsClosed = true };
                        c.Points.AddRange(pl.Points);
                        closedContours.Add(c);
                    }
                    else
                    {
                        // The points are copied because the reversal step reverses Chain in place.
                        segments.Add((pl.Points[0], pl.Points[^1], new List<CadPoint>(pl.Points)));
                    }
                    break;

                case CadCurve curve:
                    var curvePts = curve.GetInterpolatedPoints();
                    if (curvePts.Count < 2) break;
                    if (curve.IsClosed)
                    {
                        var c = new Contour { IsClosed = true };
                        c.Points.AddRange(curvePts);
                        closedContours.Add(c);
                    }
                    else
                    {
                        segments.Add((curvePts[0], curvePts[^1], curvePts));
                    }
                    break;

                case CadText text:
                    foreach (var stroke in text.GetWorldStrokes())
                    {
                        if (stroke.Count < 2) continue;
                        if (text.IsOutlineFont)
                        {
                            // outline letter loop — always closed, preserve font winding order
                            var c = new Contour { IsClosed = true, IsFromOutlineText = true };
                            c.Points.AddRange(stroke);
                            // drop duplicate closing point (glyph loop is typically already closed)
                            if (c.Points.Count > 3 && c.Points[0].DistanceTo(c.Points[^1]) < 0.01)
                                c.Points.RemoveAt(c.Points.Count - 1);
                            closedContours.Add(c);
                        }
                        else
                        {
                            segments.Add((stroke[0], stroke[^1], new List<CadPoint>(stroke)));
                        }
                    }
                    break;
            }

            // per-entity reversal: flip what this entity just contributed
            if (entity.IsReversed)
            {
                // Reversing Chain and swapping A and B together keeps A equal to Chain[0] and B
                // equal to Chain[^1].
                for (int i = segStart; i < segments.Count; i++)
                {
                    var seg = segments[i];
                    seg.Chain.Reverse();
                    segments[i] = (seg.B, seg.A, seg.Chain); // also swap endpoints to match new chain order
                }
                for (int i = contStart; i < closedContours.Count; i++)
                    closedContours[i].Reverse();
            }
        }

        // chain open segments
        var detected = DetectFromSegments(segments);
        // All joined contours come first, followed by the closed contours in entity order, so
        // output order differs from input order.
        detected.AddRange(closedContours);

        return detected;
    }

    /// <summary>
    /// Same edge extraction as Detect(), but each CAD entity becomes its own
    /// independent contour - no chaining, no joining.
    /// </summary>
    public static List<Contour> DetectIndividual(IEnumerable<CadEntity> entities)
    {
        var result = new List<Contour>();

        foreach (var entity in entities)
        {
            int contStart = result.Count;

            switch (entity)
            {
                case CadLine line:
                    // A line becomes a two-point open contour.
                    var lineContour = new Contour();
                    lineContour.Points.Add(line.Start);
                    lineContour.Points.Add(line.End);
                    result.Add(lineContour);
                    break;

                case CadRectangle rect:
                    var rectContour = new Contour { IsClosed = true };
                    rectContour.Points.AddRange(new[]
                    {
                        new CadPoint(rect.Left,  rect.Bottom),
                        new CadPoint(rect.Right, rect.Bottom),
                        new CadPoint(rect.Right, rect.Top),
                        new CadPoint(rect.Left,  rect.Top)
                    });
                    result.Add(rectContour);
                    break;

                case CadCircle circle:
                    result.Add(LinearizeCircle(circle));
                    break;

                case CadArc arc:
                    var arcContour = new Contour();
                    arcContour.Points.AddRange(LinearizeArc(arc));
                    result.Add(arcContour);
                    break;

                case CadEllipse ellipse:
                    result.Add(LinearizeEllipse(ellipse));
                    break;

                case CadPolyline pl:
                    // Unlike Detect, a polyline or curve with fewer than two points still produces
                    // a contour here.
                    var plContour = new Contour { IsClosed = pl.IsClosed };
                    plContour.Points.AddRange(pl.Points);
                    result.Add(plContour);
                    break;

                case CadCurve curve:
                    var curvePts = curve.GetInterpolatedPoints();
                    var curveContour = new Contour { IsClosed = curve.IsClosed };
                    curveContour.Points.AddRange(curvePts);
                    result.Add(curveContour);
                    break;

                case CadText text:
                    foreach (var stroke in text.GetWorldStrokes())
                    {
                        if (stroke.Count < 2) continue;
                        // Outline fonts give closed glyph loops, while single-line fonts give open
                        // strokes. The duplicate closing point is dropped only for the closed
                        // loops.
                        var c = new Contour { IsClosed = text.IsOutlineFont, IsFromOutlineText = text.IsOutlineFont };
                        c.Points.AddRange(stroke);
                        if (c.IsClosed && c.Points.Count > 3 && c.Points[0].DistanceTo(c.Points[^1]) < 0.01)
                            c.Points.RemoveAt(c.Points.Count - 1);
                        result.Add(c);
                    }
                    break;
            }

            if (entity.IsReversed)
                for (int i = contStart; i < result.Count; i++)
                    result[i].Reverse();
        }

        return result;
    }

    /// <summary>
    /// Each unused segment starts a chain. The loop repeatedly looks through every unused segment
    /// for the endpoint nearest either end of the chain, splices it in (reversed when needed) and
    /// marks it used. The chain ends when nothing lies within ConnectTolerance.
    /// </summary>
    private static List<Contour> DetectFromSegments(List<(CadPoint A, CadPoint B, List<CadPoint> Chain)> segments)
    {
        var contours = new List<Contour>();
        var used     = new bool[segments.Count];

        for (int i = 0; i < segments.Count; i++)
        {
            if (used[i]) continue;
            used[i] = true;

            var chain = new List<CadPoint>(segments[i].Chain);

            bool extended = true;
            while (extended)
            {
                extended = false;
                int    bestIdx  = -1;
                int    bestMode = 0;
                // Starting at the tolerance means only strictly closer endpoints qualify. On a tie
                // the earlier segment and the lower mode win.
                double bestDist = ConnectTolerance;

                for (int j = 0; j < segments.Count; j++)
                {
                    if (used[j]) continue;
                    var (a, b, _) = segments[j];

                    double d;

                    // Mode 0 means the tail meets A and the segment is appended as is. Mode 1
                    // means the tail meets B and it is appended reversed.
                    d = chain[^1].DistanceTo(a);
                    if (d < bestDist) { bestDist = d; bestIdx = j; bestMode = 0; }

                    d = chain[^1].DistanceTo(b);
                    if (d < bestDist) { bestDist = d; bestIdx = j; bestMode = 1; }

                    // Mode 2 means the head meets B and the segment is prepended as is. Mode 3
                    // means the head meets A and it is prepended reversed.
                    d = chain[0].DistanceTo(b);
                    if (d < bestDist) { bestDist = d; bestIdx = j; bestMode = 2; }

                    d = chain[0].DistanceTo(a);
                    if (d < bestDist) { bestDist = d; bestIdx = j; bestMode = 3; }
                }

                if (bestIdx < 0) break;

                var chainToAdd = segments[bestIdx].Chain;
                switch (bestMode)
                {
                    // Skip(1) drops the segment's joining point and keeps the chain's own, so
                    // small gaps are snapped shut. For example, a chain ending at (10,0) joined to
                    // a segment [(10.2,0),(20,0)] gains only (20,0).
                    case 0: chain.AddRange(chainToAdd.Skip(1)); break;
                    case 1:
                        var rev0 = new List<CadPoint>(chainToAdd);
                        rev0.Reverse();
                        chain.AddRange(rev0.Skip(1));
                        break;
                    // Take(Count - 1) drops the segment's last point, which sits at the chain's
                    // current head.
                    case 2: chain.InsertRange(0, chainToAdd.Take(chainToAdd.Count - 1)); break;
                    case 3:
                        var rev1 = new List<CadPoint>(chainToAdd);
                        rev1.Reverse();
                        chain.InsertRange(0, rev1.Take(rev1.Count - 1));
                        break;
                }

                used[bestIdx] = true;
                extended = true;
            }

            var result = new Contour();
            result.Points.AddRange(chain);
            // The closing point is not removed, so three lines forming a triangle give four points
            // with the first equal to the last. A chain of two points is never closed.
            result.IsClosed = chain.Count > 2 && chain[0].DistanceTo(chain[^1]) < ConnectTolerance;
            contours.Add(result);
        }

        return contours;
    }

    /// <summary>
    /// The circle gets 180 points at 2-degree steps from angle 0 on the +X side, with increasing
    /// angle and no repeated closing point.
    /// </summary>
    private static Contour LinearizeCircle(CadCircle c, int segs = 180)
    {
        var contour = new Contour { IsClosed = true };
        for (int i = 0; i < segs; i++)
        {
            double a = 2 * Math.PI * i / segs;
            contour.Points.Add(new CadPoint(
                c.Center.X + c.Radius * Math.Cos(a),
                c.Center.Y + c.Radius * Math.Sin(a)));
        }
        return contour;
    }

    private static List<CadPoint> LinearizeArc(CadArc arc, int segsPerRad = 36)
    {
        // The span runs from start to end with increasing angle. If it is zero or negative a full
        // turn is added, so equal angles give a whole circle.
        double span = arc.EndAngle - arc.StartAngle;
        if (span <= 0) span += 2 * Math.PI;
        // The number of steps is the span times segsPerRad, truncated, with a floor of 24. A span
        // of π/2 gives 56 steps and 57 points, while a span of 0.5 gives 18, raised to 24.
        int segs = Math.Max(24, (int)(span * segsPerRad));

        var pts = new List<CadPoint>();
        // Using <= includes both ends, so the first and last points are exact arc endpoints for
        // joining.
        for (int i = 0; i <= segs; i++)
        {
            double a = arc.StartAngle + span * i / segs;
            pts.Add(new CadPoint(
                arc.Center.X + arc.Radius * Math.Cos(a),
                arc.Center.Y + arc.Radius * Math.Sin(a)));
        }
        return pts;
    }

    private static Contour LinearizeEllipse(CadEllipse e, int segs = 180)
    {
        var contour = new Contour { IsClosed = true };
        // Each point is first taken on the unrotated ellipse, then rotated by Rotation (in
        // radians) about the center. Like circles, an ellipse gets 180 points without a closing
        // duplicate.
        double cosR = Math.Cos(e.Rotation), sinR = Math.Sin(e.Rotation);
        for (int i = 0; i < segs; i++)
        {
            double a  = 2 * Math.PI * i / segs;
            double lx = e.RadiusX * Math.Cos(a);
            double ly = e.RadiusY * Math.Sin(a);
            contour.Points.Add(new CadPoint(
                e.Center.X + lx * cosR - ly * sinR,
                e.Center.Y + lx * sinR + ly * cosR));
        }
        return contour;
    }
}
