namespace CncController.Models.Cad;

/// <summary>
/// A linear dimension of the distance <see cref="Start"/>–<see cref="End"/>: a dimension line
/// parallel to it at <see cref="Offset"/> mm (positive = left of Start→End), extension lines and
/// arrowheads. It has no cutting geometry.
/// </summary>
public sealed class CadDimension : CadEntity
{
    public CadPoint Start { get; set; }
    public CadPoint End { get; set; }
    public double Offset { get; set; }

    public CadDimension(CadPoint start, CadPoint end, double offset)
    { Start = start; End = end; Offset = offset; }

    /// <summary>The measured distance.</summary>
    public double Value => Start.DistanceTo(End);

    /// <summary>The drawn pieces as point chains: two extension lines, the dimension line, two arrowheads.</summary>
    public List<List<CadPoint>> GetGeometry()
    {
        double len = Value;
        if (len < 1e-12) return [];
        double ux = (End.X - Start.X) / len, uy = (End.Y - Start.Y) / len;
        CadPoint P(CadPoint p, double along, double off) => new(p.X + ux * along - uy * off, p.Y + uy * along + ux * off);
        // Extension lines reach 1 mm past the dimension line; arrowheads are 3 mm long at most.
        double over = Offset + Math.Sign(Offset);
        double ah = Math.Min(3, len / 4);
        CadPoint a = P(Start, 0, Offset), b = P(End, 0, Offset);
        return
        [
            [Start, P(Start, 0, over)],
            [End, P(End, 0, over)],
            [a, b],
            [P(a, ah, ah / 3), a, P(a, ah, -ah / 3)],
            [P(b, -ah, ah / 3), b, P(b, -ah, -ah / 3)],
        ];
    }

    public override bool HitTest(CadPoint p, double tol) => GetGeometry().Any(g => HitChain(g, false, p, tol));

    public override (double XMin, double YMin, double XMax, double YMax) GetBounds()
        => BoundsOf(GetGeometry().SelectMany(g => g).Append(Start).Append(End));

    public override void Move(double dx, double dy)
    {
        Start = new CadPoint(Start.X + dx, Start.Y + dy);
        End = new CadPoint(End.X + dx, End.Y + dy);
    }

    public override CadEntity Clone() => new CadDimension(Start, End, Offset);

    public override IEnumerable<CadPoint> GetSnapPoints() => [Start, End];

    /// <summary>Start, end, and the middle of the dimension line.</summary>
    public override IReadOnlyList<CadPoint> GetGrips()
    {
        double len = Value;
        var mid = new CadPoint((Start.X + End.X) / 2, (Start.Y + End.Y) / 2);
        if (len < 1e-12) return [Start, End, mid];
        return [Start, End, new CadPoint(mid.X - (End.Y - Start.Y) / len * Offset, mid.Y + (End.X - Start.X) / len * Offset)];
    }

    /// <summary>Grips 0 and 1 move the ends; grip 2 sets the offset to the point's distance from the measured line.</summary>
    public override void MoveGrip(int index, CadPoint p)
    {
        switch (index)
        {
            case 0: Start = p; break;
            case 1: End = p; break;
            case 2:
                double len = Value;
                if (len >= 1e-12)
                    Offset = ((End.X - Start.X) * (p.Y - Start.Y) - (End.Y - Start.Y) * (p.X - Start.X)) / len;
                break;
        }
    }
}
