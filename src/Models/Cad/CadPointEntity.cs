/*
 * Holds one position. Hit testing, bounds, snapping and the single grip all reduce to that point,
 * so its box has zero size and any grip index other than 0 leaves it unchanged.
 */
namespace CncController.Models.Cad;

/// <summary>A single drawn point (DXF POINT).</summary>
public sealed class CadPointEntity : CadEntity
{
    public CadPoint Position { get; set; }

    public CadPointEntity(CadPoint position) { Position = position; }

    /// <summary>
    /// Picked within a circle of radius tol around the point.
    /// </summary>
    public override bool HitTest(CadPoint p, double tol) => p.DistanceTo(Position) <= tol;

    public override (double XMin, double YMin, double XMax, double YMax) GetBounds() =>
        (Position.X, Position.Y, Position.X, Position.Y);

    public override void Move(double dx, double dy) => Position = new CadPoint(Position.X + dx, Position.Y + dy);

    public override CadEntity Clone() => new CadPointEntity(Position);

    public override IEnumerable<CadPoint> GetSnapPoints() => [Position];

    public override IReadOnlyList<CadPoint> GetGrips() => [Position];

    public override void MoveGrip(int index, CadPoint p) { if (index == 0) Position = p; }
}
