/*
 * Keeps one line horizontal. The error is the absolute Y difference between its endpoints, and
 * applying the constraint sets both endpoints to their mean Y, so X values and the midpoint stay
 * put. An id that is missing, or that is not a line, gives zero error, no change and a default
 * badge position.
 */
namespace CncController.Models.Cad;

/// <summary>
/// LineA.Start.Y == LineA.End.Y  (línea perfectamente horizontal).
/// </summary>
public sealed class HorizontalConstraint : CadConstraint
{
    /// <summary>Id de la CadLine a la que se aplica.</summary>
    public int LineId { get; }

    public override ConstraintType Type => ConstraintType.Horizontal;
    public override string Label => "H";

    public HorizontalConstraint(int lineId)
    {
        LineId = lineId;
    }

    public override double GetError(System.Collections.Generic.IReadOnlyList<CadEntity> entities)
    {
        if (Find(entities, LineId) is not CadLine line) return 0;
        return System.Math.Abs(line.End.Y - line.Start.Y);
    }

    public override void Apply(System.Collections.Generic.IReadOnlyList<CadEntity> entities)
    {
        if (Find(entities, LineId) is not CadLine line) return;
        // Averaging moves each end by half the gap. For example, Y values 2 and 6 both become 4,
        // which turns an error of 4 into 0.
        double avgY = (line.Start.Y + line.End.Y) / 2.0;
        line.Start = new CadPoint(line.Start.X, avgY);
        line.End = new CadPoint(line.End.X, avgY);
    }

    public override CadPoint GetDisplayPosition(System.Collections.Generic.IReadOnlyList<CadEntity> entities)
    {
        if (Find(entities, LineId) is not CadLine line) return default;
        return new CadPoint(
            (line.Start.X + line.End.X) / 2.0,
            (line.Start.Y + line.End.Y) / 2.0);
    }
}
