namespace CncController.Models.Cad;

/// <summary>Outlines of 2D CAD entities as point chains for area work.</summary>
public static class CadBoolean2D
{
    /// <summary>Longest chord used when curves are turned into polylines (mm).</summary>
    private const double ChordStep = 0.5;

    /// <summary>
    /// The entity's outline as a point chain in drawing coordinates: the corners of lines,
    /// polylines and rectangles, sampled points of arcs, circles, ellipses and splines. A closed
    /// outline does not repeat its first point at the end. Text, points and images have no outline
    /// and give null.
    /// </summary>
    public static List<CadPoint>? Flatten(CadEntity e)
    {
        switch (e)
        {
            case CadLine l:
                return [l.Start, l.End];
            case CadPolyline pl:
                return pl.Points.Count == 0 ? null : new List<CadPoint>(pl.Points);
            case CadRectangle r:
                return [new(r.Left, r.Bottom), new(r.Right, r.Bottom), new(r.Right, r.Top), new(r.Left, r.Top)];
            case CadCircle c:
                return Sample(2 * Math.PI * c.Radius, true,
                    t => new CadPoint(c.Center.X + c.Radius * Math.Cos(t * 2 * Math.PI), c.Center.Y + c.Radius * Math.Sin(t * 2 * Math.PI)));
            case CadArc a:
                return Sample(a.Sweep * a.Radius, false, t =>
                {
                    double ang = a.StartAngle + a.Sweep * t;
                    return new CadPoint(a.Center.X + a.Radius * Math.Cos(ang), a.Center.Y + a.Radius * Math.Sin(ang));
                });
            case CadEllipse el:
            {
                double cr = Math.Cos(el.Rotation), sr = Math.Sin(el.Rotation);
                return Sample(2 * Math.PI * Math.Max(el.RadiusX, el.RadiusY), true, t =>
                {
                    double lx = el.RadiusX * Math.Cos(t * 2 * Math.PI), ly = el.RadiusY * Math.Sin(t * 2 * Math.PI);
                    return new CadPoint(el.Center.X + lx * cr - ly * sr, el.Center.Y + lx * sr + ly * cr);
                });
            }
            case CadCurve cv:
            {
                var pts = cv.GetInterpolatedPoints();
                // The closed spline repeats its first sample; the outline does not.
                if (cv.IsClosed && pts.Count > 1) pts.RemoveAt(pts.Count - 1);
                return pts.Count == 0 ? null : pts;
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Samples a curve of the given length at parameters 0..1, one chord per
    /// <see cref="ChordStep"/> mm (16 to 720 chords). A closed curve leaves out the end sample.
    /// </summary>
    private static List<CadPoint> Sample(double length, bool closed, Func<double, CadPoint> at)
    {
        int n = Math.Clamp((int)Math.Ceiling(length / ChordStep), 16, 720);
        var pts = new List<CadPoint>(n + 1);
        for (int i = 0; i < (closed ? n : n + 1); i++) pts.Add(at((double)i / n));
        return pts;
    }
}
