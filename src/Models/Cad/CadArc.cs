namespace CncController.Models.Cad;

/// <summary>
/// Circular arc running counter-clockwise from <see cref="StartAngle"/> to
/// <see cref="EndAngle"/> (radians from the +X axis). An end angle at or below the start wraps by
/// a full turn, so equal angles give a full circle.
/// </summary>
public sealed class CadArc : CadEntity
{
    public CadPoint Center { get; set; }
    public double Radius { get; set; }
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }

    public CadArc(CadPoint center, double radius, double startAngle, double endAngle)
    { Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }

    public CadPoint StartPoint => PointAt(StartAngle);
    public CadPoint EndPoint => PointAt(EndAngle);

    /// <summary>Counter-clockwise sweep in (0, 2π].</summary>
    public double Sweep
    {
        get
        {
            double s = (EndAngle - StartAngle) % (2 * Math.PI);
            return s <= 0 ? s + 2 * Math.PI : s;
        }
    }

    private CadPoint PointAt(double a) => new(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a));

    /// <summary>True when angle <paramref name="a"/> lies on the arc's sweep.</summary>
    private bool Covers(double a)
    {
        double d = (a - StartAngle) % (2 * Math.PI);
        if (d < 0) d += 2 * Math.PI;
        return d <= Sweep + 1e-12;
    }

    public override bool HitTest(CadPoint p, double tol) =>
        Math.Abs(p.DistanceTo(Center) - Radius) <= tol
        && (Covers(Math.Atan2(p.Y - Center.Y, p.X - Center.X))
            || p.DistanceTo(StartPoint) <= tol || p.DistanceTo(EndPoint) <= tol);

    /// <summary>Ends plus every quadrant point the sweep passes.</summary>
    public override (double XMin, double YMin, double XMax, double YMax) GetBounds()
    {
        var pts = new List<CadPoint> { StartPoint, EndPoint };
        for (int q = 0; q < 4; q++)
            if (Covers(q * Math.PI / 2)) pts.Add(PointAt(q * Math.PI / 2));
        return BoundsOf(pts);
    }

    public override void Move(double dx, double dy) => Center = new CadPoint(Center.X + dx, Center.Y + dy);

    public override CadEntity Clone() => new CadArc(Center, Radius, StartAngle, EndAngle);

    /// <summary>Ends, centre and midpoint of the sweep.</summary>
    public override IEnumerable<CadPoint> GetSnapPoints() =>
        [StartPoint, EndPoint, Center, PointAt(StartAngle + Sweep / 2)];

    /// <summary>Grip 0 moves the arc; grips 1 and 2 set the start and end angle.</summary>
    public override IReadOnlyList<CadPoint> GetGrips() => [Center, StartPoint, EndPoint];

    public override void MoveGrip(int index, CadPoint p)
    {
        double a = Math.Atan2(p.Y - Center.Y, p.X - Center.X);
        if (index == 0) Center = p;
        else if (index == 1) StartAngle = a;
        else if (index == 2) EndAngle = a;
    }
}
