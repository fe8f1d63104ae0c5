/*
 * Stores a rectangle as two opposite corners in any order. Left, Right, Bottom and Top normalise
 * them by min/max, and every query, snap and grip works from the four derived corners. So a grip
 * drag may replace both stored corners without changing how the shape is read.
 */
namespace CncController.Models.Cad;

/// <summary>Axis-aligned rectangle given by two opposite corners (Y grows upwards).</summary>
public sealed class CadRectangle : CadEntity
{
    public CadPoint Corner1 { get; set; }
    public CadPoint Corner2 { get; set; }

    public CadRectangle(CadPoint corner1, CadPoint corner2) { Corner1 = corner1; Corner2 = corner2; }

    /// <summary>
    /// Min/max make the edges independent of which corner was placed first.
    /// </summary>
    public double Left => Math.Min(Corner1.X, Corner2.X);
    public double Right => Math.Max(Corner1.X, Corner2.X);
    public double Bottom => Math.Min(Corner1.Y, Corner2.Y);
    public double Top => Math.Max(Corner1.Y, Corner2.Y);

    /// <summary>Corners counter-clockwise from left-bottom.</summary>
    private CadPoint[] Corners() =>
        [new(Left, Bottom), new(Right, Bottom), new(Right, Top), new(Left, Top)];

    public override bool HitTest(CadPoint p, double tol) => HitChain(Corners(), true, p, tol);

    public override (double XMin, double YMin, double XMax, double YMax) GetBounds() => (Left, Bottom, Right, Top);

    public override void Move(double dx, double dy)
    {
        Corner1 = new CadPoint(Corner1.X + dx, Corner1.Y + dy);
        Corner2 = new CadPoint(Corner2.X + dx, Corner2.Y + dy);
    }

    public override CadEntity Clone() => new CadRectangle(Corner1, Corner2);

    /// <summary>
    /// A zero width or height (within tolerance) is a line, not an area, so it does not count as
    /// closed.
    /// </summary>
    public override bool IsClosedShape(double tolerance = 0.001) => Right - Left > tolerance && Top - Bottom > tolerance;

    public override IEnumerable<CadPoint> GetSnapPoints() => Corners();

    public override IReadOnlyList<CadPoint> GetGrips() => Corners();

    /// <summary>Moves one corner; the opposite corner stays.</summary>
    public override void MoveGrip(int index, CadPoint p)
    {
        if (index < 0 || index > 3) return;
        // Corners run counter-clockwise, so (index + 2) % 4 is the diagonal opposite; e.g.
        // dragging grip 0 (left-bottom) keeps grip 2 (right-top) fixed. Both stored corners are
        // replaced, and dragging past the opposite corner just swaps which edge is left or bottom.
        var opposite = Corners()[(index + 2) % 4];
        Corner1 = p; Corner2 = opposite;
    }
}
