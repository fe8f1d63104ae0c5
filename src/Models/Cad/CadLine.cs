/*
 * Models a straight segment by its two end points. SegmentDistance finds the distance from a point
 * by projecting it onto the segment and clamping. HitTest here uses it, and so does the base
 * class's chain hit test.
 */
namespace CncController.Models.Cad;

/// <summary>Straight segment from <see cref="Start"/> to <see cref="End"/>.</summary>
public sealed class CadLine : CadEntity
{
    public CadPoint Start { get; set; }
    public CadPoint End { get; set; }

    public CadLine(CadPoint start, CadPoint end) { Start = start; End = end; }

    /// <summary>Distance from <paramref name="p"/> to the segment a–b (to a when a = b).</summary>
    public static double SegmentDistance(CadPoint p, CadPoint a, CadPoint b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        // A degenerate segment (squared length under 1e-18) would divide by zero in the
        // projection, so the distance is measured to a alone.
        if (len2 < 1e-18) return p.DistanceTo(a);
        // t is p's projection as a fraction of a–b, clamped to the segment; e.g. a=(0,0),
        // b=(10,0): p=(4,3) gives t=0.4 and distance 3, p=(13,4) gives t=1.3→1 and distance 5 to
        // (10,0).
        double t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0, 1);
        return p.DistanceTo(new CadPoint(a.X + t * dx, a.Y + t * dy));
    }

    public override bool HitTest(CadPoint p, double tol) => SegmentDistance(p, Start, End) <= tol;

    public override (double XMin, double YMin, double XMax, double YMax) GetBounds() => BoundsOf([Start, End]);

    public override void Move(double dx, double dy)
    {
        Start = new CadPoint(Start.X + dx, Start.Y + dy);
        End = new CadPoint(End.X + dx, End.Y + dy);
    }

    public override CadEntity Clone() => new CadLine(Start, End);

    /// <summary>Ends and midpoint.</summary>
    public override IEnumerable<CadPoint> GetSnapPoints() =>
        [Start, End, new CadPoint((Start.X + End.X) / 2, (Start.Y + End.Y) / 2)];

    /// <summary>
    /// Grip 0 is Start and grip 1 is End, the two indices MoveGrip acts on; any other index is
    /// ignored there.
    /// </summary>
    public override IReadOnlyList<CadPoint> GetGrips() => [Start, End];

    public override void MoveGrip(int index, CadPoint p)
    {
        if (index == 0) Start = p;
        else if (index == 1) End = p;
    }
}
