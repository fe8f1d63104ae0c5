namespace CncController.Models.Cad;

/// <summary>
/// Full ellipse: semi-axis <see cref="RadiusX"/> along the local X axis, turned by
/// <see cref="Rotation"/> (radians) about the centre, and semi-axis <see cref="RadiusY"/> across it.
/// </summary>
public sealed class CadEllipse : CadEntity
{
    public CadPoint Center { get; set; }
    public double RadiusX { get; set; }
    public double RadiusY { get; set; }
    public double Rotation { get; set; }

    public CadEllipse(CadPoint center, double radiusX, double radiusY, double rotation = 0)
    { Center = center; RadiusX = radiusX; RadiusY = radiusY; Rotation = rotation; }

    /// <summary>Point at parameter <paramref name="t"/> (0 = end of the X semi-axis).</summary>
    private CadPoint PointAt(double t)
    {
        double lx = RadiusX * Math.Cos(t), ly = RadiusY * Math.Sin(t);
        double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
        return new CadPoint(Center.X + lx * c - ly * s, Center.Y + lx * s + ly * c);
    }

    /// <summary>Tested against the outline flattened to 180 chords.</summary>
    public override bool HitTest(CadPoint p, double tol)
    {
        var pts = Enumerable.Range(0, 180).Select(i => PointAt(2 * Math.PI * i / 180)).ToList();
        return HitChain(pts, true, p, tol);
    }

    public override (double XMin, double YMin, double XMax, double YMax) GetBounds()
    {
        double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
        double ex = Math.Sqrt(RadiusX * RadiusX * c * c + RadiusY * RadiusY * s * s);
        double ey = Math.Sqrt(RadiusX * RadiusX * s * s + RadiusY * RadiusY * c * c);
        return (Center.X - ex, Center.Y - ey, Center.X + ex, Center.Y + ey);
    }

    public override void Move(double dx, double dy) => Center = new CadPoint(Center.X + dx, Center.Y + dy);

    public override CadEntity Clone() => new CadEllipse(Center, RadiusX, RadiusY, Rotation);

    public override bool IsClosedShape(double tolerance = 0.001) => RadiusX > tolerance && RadiusY > tolerance;

    /// <summary>Centre and the four axis ends.</summary>
    public override IEnumerable<CadPoint> GetSnapPoints() =>
        [Center, PointAt(0), PointAt(Math.PI / 2), PointAt(Math.PI), PointAt(3 * Math.PI / 2)];

    /// <summary>Grip 0 moves the ellipse, grip 1 sets RadiusX and the rotation, grip 2 sets RadiusY.</summary>
    public override IReadOnlyList<CadPoint> GetGrips() => [Center, PointAt(0), PointAt(Math.PI / 2)];

    public override void MoveGrip(int index, CadPoint p)
    {
        if (index == 0) Center = p;
        else if (index == 1) { RadiusX = p.DistanceTo(Center); Rotation = Math.Atan2(p.Y - Center.Y, p.X - Center.X); }
        else if (index == 2) RadiusY = p.DistanceTo(Center);
    }
}
