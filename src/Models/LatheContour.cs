using CncController.Models.Cam;

namespace CncController.Models;

/// <summary>
/// Lathe profile of an operation: points (Z, X radius) from the free end of the workpiece towards
/// the chuck, with the stock it is turned from.
/// </summary>
public sealed class LatheContour
{
    /// <summary>Radius of the raw stock (mm).</summary>
    public double StockRadius { get; set; }

    /// <summary>Length of the raw stock (mm).</summary>
    public double StockLength { get; set; }

    /// <summary>True when the last point joins the first.</summary>
    public bool IsClosed { get; set; }

    /// <summary>Profile points; X is the radius.</summary>
    public List<LathePoint> Points { get; set; } = new();
}
