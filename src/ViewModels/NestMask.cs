namespace CncController.ViewModels;

/// <summary>
/// Raster footprint of a part in one orientation, gap included, as runs of occupied cells:
/// <see cref="W"/> × <see cref="H"/> cells, cell (0, 0) at the lower left.
/// </summary>
public sealed class NestMask
{
    public int W { get; set; }
    public int H { get; set; }
    /// <summary>Occupied runs: row, first and last column (both inclusive).</summary>
    public List<(int Y, int X0, int X1)> Spans { get; } = new();
    /// <summary>Number of occupied cells.</summary>
    public long Area { get; set; }
}
