/*
 * Keeps a curve as editable control points and flattens it into a sampled polyline, which hit
 * testing and bounds recompute on every call from the current points, subdivision count and closed
 * flag. Move and grip edits change only the control points, so later sampling reflects them
 * directly.
 */
namespace CncController.Models.Cad;

/// <summary>Catmull-Rom spline through user-placed control points.</summary>
public sealed class CadCurve : CadEntity
{
    public List<CadPoint> ControlPoints { get; set; } = new();
    public bool IsClosed { get; set; }
    /// <summary>Number of line segments between each pair of control points.</summary>
    public int Subdivisions { get; set; } = 8;

    public CadCurve() { }
    public CadCurve(IEnumerable<CadPoint> points, bool closed = false)
    { ControlPoints = new List<CadPoint>(points); IsClosed = closed; }

    // flatten Catmull-Rom spline to sample polyline
    public List<CadPoint> GetInterpolatedPoints()
    {
        var pts = ControlPoints;
        int n = pts.Count;
        // With fewer than two points the points are returned unsampled; zero points give an empty
        // list.
        if (n < 2) return new List<CadPoint>(pts);

        var result = new List<CadPoint>();
        // A closed curve adds one segment from the last point back to the first.
        int segments = IsClosed ? n : n - 1;

        for (int seg = 0; seg < segments; seg++)
        {
            // four surrounding control sample for Catmull-Rom
            var p0 = pts[IsClosed ? (seg - 1 + n) % n : Math.Max(0, seg - 1)];
            // Open curves clamp end neighbours instead of wrapping: with n = 4 and seg = 0, p0 is
            // pts[0] when open but pts[3] when closed.
            var p1 = pts[seg];
            var p2 = pts[(seg + 1) % n];
            var p3 = pts[IsClosed ? (seg + 2) % n : Math.Min(n - 1, seg + 2)];

            for (int s = 0; s < Subdivisions; s++)
            {
                // t runs from 0 up to but not including 1, and t = 0 yields p1 exactly, so each
                // segment's end point comes from the next segment or the final append. A
                // Subdivisions of zero or less produces no samples.
                double t = (double)s / Subdivisions;
                double t2 = t * t, t3 = t2 * t;
                double x = 0.5 * ((2 * p1.X) + (-p0.X + p2.X) * t
                               + (2 * p0.X - 5 * p1.X + 4 * p2.X - p3.X) * t2
                               + (-p0.X + 3 * p1.X - 3 * p2.X + p3.X) * t3);
                double y = 0.5 * ((2 * p1.Y) + (-p0.Y + p2.Y) * t
                               + (2 * p0.Y - 5 * p1.Y + 4 * p2.Y - p3.Y) * t2
                               + (-p0.Y + 3 * p1.Y - 3 * p2.Y + p3.Y) * t3);
                result.Add(new CadPoint(x, y));
            }
        }

        // For example, three open points with 8 subdivisions give 2 × 8 + 1 = 17 samples.
        if (!IsClosed) result.Add(pts[n - 1]);
        else if (result.Count > 0) result.Add(result[0]);
        return result;
    }

    public override bool HitTest(CadPoint p, double tol)
    {
        var pts = GetInterpolatedPoints();
        // Each consecutive pair of samples is tested as a straight line.
        for (int i = 0; i < pts.Count - 1; i++)
        {
            var seg = new CadLine(pts[i], pts[i + 1]);
            if (seg.HitTest(p, tol)) return true;
        }
        return false;
    }

    public override (double XMin, double YMin, double XMax, double YMax) GetBounds()
    {
        var pts = GetInterpolatedPoints();
        if (pts.Count == 0) return (0, 0, 0, 0);
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        foreach (var p in pts)
        { if (p.X < minX) minX = p.X; if (p.Y < minY) minY = p.Y;
          if (p.X > maxX) maxX = p.X; if (p.Y > maxY) maxY = p.Y; }
        return (minX, minY, maxX, maxY);
    }

    public override void Move(double dx, double dy)
    {
        for (int i = 0; i < ControlPoints.Count; i++)
            ControlPoints[i] = new CadPoint(ControlPoints[i].X + dx, ControlPoints[i].Y + dy);
    }

    public override CadEntity Clone() =>
        new CadCurve(ControlPoints, IsClosed) { Subdivisions = Subdivisions };

    /// <summary>
    /// Needs at least three control points, then either the closed flag or first and last points
    /// within tolerance.
    /// </summary>
    public override bool IsClosedShape(double tolerance = 0.001) =>
        ControlPoints.Count >= 3 && (IsClosed || ControlPoints[0].DistanceTo(ControlPoints[^1]) <= tolerance);

    public override IEnumerable<CadPoint> GetSnapPoints()
    {
        // return just control points
        foreach (var p in ControlPoints) yield return p;
    }

    /// <summary>
    /// Returns the live list, so grip indices match those MoveGrip writes to.
    /// </summary>
    public override IReadOnlyList<CadPoint> GetGrips() => ControlPoints;
    public override void MoveGrip(int index, CadPoint p)
    { if (index >= 0 && index < ControlPoints.Count) ControlPoints[index] = p; }
}
