namespace CncController.Models.Cad;

/// <summary>Chain of straight segments through <see cref="Points"/>, open or closed.</summary>
public sealed class CadPolyline : CadEntity
{
    public List<CadPoint> Points { get; } = new();
    /// <summary>Closed: a segment runs from the last point back to the first.</summary>
    public bool IsClosed { get; set; }

    public CadPolyline(IEnumerable<CadPoint> points, bool isClosed = false)
    { Points.AddRange(points); IsClosed = isClosed; }

    public override bool HitTest(CadPoint p, double tol) => Points.Count > 0 && HitChain(Points, IsClosed, p, tol);

    public override (double XMin, double YMin, double XMax, double YMax) GetBounds() => BoundsOf(Points);

    public override void Move(double dx, double dy)
    {
        for (int i = 0; i < Points.Count; i++)
            Points[i] = new CadPoint(Points[i].X + dx, Points[i].Y + dy);
    }

    public override CadEntity Clone() => new CadPolyline(Points, IsClosed);

    /// <summary>At least 3 points, and either flagged closed or ending on its start.</summary>
    public override bool IsClosedShape(double tolerance = 0.001) =>
        Points.Count >= 3 && (IsClosed || Points[0].DistanceTo(Points[^1]) <= tolerance);

    public override IEnumerable<CadPoint> GetSnapPoints() => Points;

    public override IReadOnlyList<CadPoint> GetGrips() => Points;

    public override void MoveGrip(int index, CadPoint p)
    { if (index >= 0 && index < Points.Count) Points[index] = p; }
}
