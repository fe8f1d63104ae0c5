namespace CncController.Models.Cad;

/// <summary>
/// Iterative constraint solver: applies every constraint in turn, pass after pass, until the
/// summed <see cref="CadConstraint.GetError"/> drops below <see cref="Tolerance"/> or
/// <see cref="MaxIterations"/> passes have run (conflicting constraints never settle).
/// </summary>
public static class ConstraintSolver
{
    /// <summary>Total residual (mm / sine) counted as solved.</summary>
    public const double Tolerance = 1e-6;
    public const int MaxIterations = 200;

    /// <summary>Sum of the residuals of all constraints.</summary>
    public static double TotalError(IReadOnlyList<CadConstraint> constraints, IReadOnlyList<CadEntity> entities)
        => constraints.Sum(c => c.GetError(entities));

    /// <summary>Moves the entities until the constraints hold; true when the tolerance was reached.</summary>
    public static bool Solve(IReadOnlyList<CadConstraint> constraints, IReadOnlyList<CadEntity> entities)
    {
        for (int i = 0; i < MaxIterations; i++)
        {
            if (TotalError(constraints, entities) < Tolerance) return true;
            foreach (var c in constraints) c.Apply(entities);
        }
        return TotalError(constraints, entities) < Tolerance;
    }

    /// <summary>Ids of the entities a constraint refers to.</summary>
    public static int[] EntityIds(CadConstraint c) => c switch
    {
        HorizontalConstraint h => [h.LineId],
        VerticalConstraint v => [v.LineId],
        FixedLengthConstraint l => [l.LineId],
        FixedRadiusConstraint r => [r.EntityId],
        CoincidentConstraint k => [k.EntityA, k.EntityB],
        ParallelConstraint p => [p.LineA, p.LineB],
        PerpendicularConstraint p => [p.LineA, p.LineB],
        EqualConstraint q => [q.EntityA, q.EntityB],
        _ => [],
    };
}
