/*
 * Full circle entity: it hits near the rim, its bounds are the square around it, it snaps to the
 * centre and the four quadrant points, and it has two grips, the centre to move it and the rim
 * point at angle 0 to resize it.
 */
namespace CncController.Models.Cad;

/// <summary>Full circle.</summary>
public sealed class CadCircle : CadEntity
{
    public CadPoint Center { get; set; }
    public double Radius { get; set; }

    public CadCircle(CadPoint center, double radius) { Center = center; Radius = radius; }

    /// <summary>
    /// Only the rim counts, not the disc: with centre (0,0), radius 10 and tol 0.5, (9.7,0) hits
    /// but (5,0) does not.
    /// </summary>
    public override bool HitTest(CadPoint p, double tol) => Math.Abs(p.DistanceTo(Center) - Radius) <= tol;

    public override (double XMin, double YMin, double XMax, double YMax) GetBounds() =>
        (Center.X - Radius, Center.Y - Radius, Center.X + Radius, Center.Y + Radius);

    public override void Move(double dx, double dy) => Center = new CadPoint(Center.X + dx, Center.Y + dy);

    public override CadEntity Clone() => new CadCircle(Center, Radius);

    /// <summary>
    /// A circle with a radius at or below the tolerance is not closed, so CadCurvePath.FromEntities
    /// does not add a closing point for it.
    /// </summary>
    public override bool IsClosedShape(double tolerance = 0.001) => Radius > tolerance;

    /// <summary>Centre and the four quadrant points.</summary>
    public override IEnumerable<CadPoint> GetSnapPoints() =>
    [
        Center,
        new CadPoint(Center.X + Radius, Center.Y), new CadPoint(Center.X, Center.Y + Radius),
        new CadPoint(Center.X - Radius, Center.Y), new CadPoint(Center.X, Center.Y - Radius),
    ];

    /// <summary>Grip 0 moves the circle, grip 1 (on the rim) sets the radius.</summary>
    public override IReadOnlyList<CadPoint> GetGrips() => [Center, new CadPoint(Center.X + Radius, Center.Y)];

    public override void MoveGrip(int index, CadPoint p)
    {
        // Grip 1 takes the distance from the centre in any direction; other indices do nothing.
        if (index == 0) Center = p;
        else if (index == 1) Radius = p.DistanceTo(Center);
    }
}
