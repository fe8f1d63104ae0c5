namespace CncController.ViewModels;

/// <summary>
/// Occupancy raster of one sheet (one bit per cell, row by row). Masks are placed bottom-left
/// first: the lowest row where the mask fits, and in it the leftmost column.
/// </summary>
public sealed class NestGrid
{
    private readonly int _w, _h, _words;
    private readonly ulong[] _bits;

    public NestGrid(int width, int height)
    {
        _w = width; _h = height;
        _words = (width + 63) / 64;
        _bits = new ulong[(long)_words * height];
    }

    /// <summary>
    /// Lowest, then leftmost position where <paramref name="m"/> lies inside the sheet without
    /// touching an occupied cell; false when there is none.
    /// </summary>
    public bool FindBottomLeft(NestMask m, out int x0, out int y0)
    {
        for (int y = 0; y + m.H <= _h; y++)
        {
            int x = 0;
            while (x + m.W <= _w)
            {
                bool hit = false;
                foreach (var (sy, a, b) in m.Spans)
                {
                    int k = LastSet(y + sy, x + a, x + b);
                    if (k < 0) continue;
                    // No position up to this one can clear the occupied cell k, so the scan jumps
                    // past it.
                    x = k - a + 1;
                    hit = true;
                    break;
                }
                if (!hit) { x0 = x; y0 = y; return true; }
            }
        }
        x0 = y0 = 0;
        return false;
    }

    /// <summary>Marks the cells of <paramref name="m"/> at (<paramref name="x"/>, <paramref name="y"/>) occupied.</summary>
    public void Place(NestMask m, int x, int y)
    {
        foreach (var (sy, a, b) in m.Spans)
        {
            long row = (long)(y + sy) * _words;
            for (int c = x + a; c <= x + b; c++) _bits[row + (c >> 6)] |= 1UL << (c & 63);
        }
    }

    /// <summary>Highest occupied column in <paramref name="c0"/>..<paramref name="c1"/> of a row, or -1.</summary>
    private int LastSet(int row, int c0, int c1)
    {
        long rb = (long)row * _words;
        for (int wi = c1 >> 6; wi >= c0 >> 6; wi--)
        {
            ulong v = _bits[rb + wi];
            // Only the bits of this word that fall inside c0..c1.
            if (wi == c1 >> 6 && (c1 & 63) != 63) v &= (1UL << ((c1 & 63) + 1)) - 1;
            if (wi == c0 >> 6) v &= ~0UL << (c0 & 63);
            if (v != 0) return wi * 64 + 63 - System.Numerics.BitOperations.LeadingZeroCount(v);
        }
        return -1;
    }
}
