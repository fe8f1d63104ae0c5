namespace CncController.Models.Cad;

/// <summary>
/// A 2D drawing point in millimetres. A value type, so <c>default</c> is the origin (0, 0).
/// </summary>
public readonly record struct CadPoint(double X, double Y)
{
    /// <summary>Euclidean distance to another point.</summary>
    public double DistanceTo(CadPoint other)
    {
        double dx = other.X - X, dy = other.Y - Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
