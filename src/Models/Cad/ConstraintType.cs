namespace CncController.Models.Cad;

/// <summary>Kind of a geometric constraint, shown by its badge.</summary>
public enum ConstraintType
{
    Horizontal,
    Vertical,
    Coincident,
    Parallel,
    Perpendicular,
    FixedLength,
    FixedRadius,
    Equal,
}
