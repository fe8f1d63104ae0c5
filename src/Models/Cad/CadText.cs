using System.Globalization;
using System.Text;

namespace CncController.Models.Cad;

/// <summary>
/// Single-line text drawn with a built-in stroke font (engraving style). <see cref="Position"/> is
/// the left end of the baseline and <see cref="Height"/> the capital height in mm. Lower case is
/// drawn as upper case and accented letters as their base letter; characters the font lacks
/// leave a blank. With <see cref="IsOutlineFont"/> each stroke becomes a closed outline
/// (outer loop counter-clockwise, inner loop of a ring clockwise) that can be pocketed or profiled.
/// </summary>
public sealed class CadText : CadEntity
{
    /// <summary>Glyphs on a 4 × 6 grid (baseline y = 0); '|' separates strokes.</summary>
    private static readonly Dictionary<char, string> _glyphs = new()
    {
        ['0'] = "0,0 4,0 4,6 0,6 0,0|0,0 4,6", ['1'] = "1,5 2,6 2,0|1,0 3,0",
        ['2'] = "0,6 4,6 4,3 0,3 0,0 4,0", ['3'] = "0,6 4,6 4,0 0,0|0,3 4,3",
        ['4'] = "0,6 0,3 4,3|4,6 4,0", ['5'] = "4,6 0,6 0,3 4,3 4,0 0,0",
        ['6'] = "4,6 0,6 0,0 4,0 4,3 0,3", ['7'] = "0,6 4,6 4,0",
        ['8'] = "0,0 4,0 4,6 0,6 0,0|0,3 4,3", ['9'] = "4,3 0,3 0,6 4,6 4,0 0,0",
        ['A'] = "0,0 0,4 2,6 4,4 4,0|0,3 4,3", ['B'] = "0,0 0,6 3,6 4,5 4,4 3,3 0,3|3,3 4,2 4,1 3,0 0,0",
        ['C'] = "4,6 0,6 0,0 4,0", ['D'] = "0,0 0,6 2,6 4,4 4,2 2,0 0,0",
        ['E'] = "4,6 0,6 0,0 4,0|0,3 3,3", ['F'] = "4,6 0,6 0,0|0,3 3,3",
        ['G'] = "4,5 4,6 0,6 0,0 4,0 4,3 2,3", ['H'] = "0,6 0,0|4,6 4,0|0,3 4,3",
        ['I'] = "1,6 3,6|2,6 2,0|1,0 3,0", ['J'] = "4,6 4,0 1,0 0,1 0,2",
        ['K'] = "0,6 0,0|4,6 0,3 4,0", ['L'] = "0,6 0,0 4,0",
        ['M'] = "0,0 0,6 2,3 4,6 4,0", ['N'] = "0,0 0,6 4,0 4,6",
        ['O'] = "0,0 4,0 4,6 0,6 0,0", ['P'] = "0,0 0,6 4,6 4,3 0,3",
        ['Q'] = "0,0 4,0 4,6 0,6 0,0|2,2 4,0", ['R'] = "0,0 0,6 4,6 4,3 0,3 4,0",
        ['S'] = "4,5 3,6 1,6 0,5 0,4 4,2 4,1 3,0 1,0 0,1", ['T'] = "0,6 4,6|2,6 2,0",
        ['U'] = "0,6 0,0 4,0 4,6", ['V'] = "0,6 2,0 4,6",
        ['W'] = "0,6 1,0 2,3 3,0 4,6", ['X'] = "0,6 4,0|0,0 4,6",
        ['Y'] = "0,6 2,3 4,6|2,3 2,0", ['Z'] = "0,6 4,6 0,0 4,0",
        ['#'] = "1,0 1,6|3,0 3,6|0,2 4,2|0,4 4,4", ['-'] = "1,3 3,3", ['+'] = "0,3 4,3|2,1 2,5",
        ['='] = "0,2 4,2|0,4 4,4", ['.'] = "2,0 2,0.5", [','] = "2,1 1,-1", [':'] = "2,1 2,1.5|2,4 2,4.5",
        ['/'] = "0,0 4,6", ['_'] = "0,0 4,0", ['('] = "3,6 2,5 2,1 3,0", [')'] = "1,6 2,5 2,1 1,0",
    };

    public CadPoint Position { get; set; }
    public string Text { get; set; }
    public double Height { get; set; }
    /// <summary>Outline font: strokes become closed loops (see the class summary).</summary>
    public bool IsOutlineFont { get; set; }
    /// <summary>Extra space between letters in mm, added to the font's own gap.</summary>
    public double LetterSpacing { get; set; }
    /// <summary>
    /// Non-zero: the baseline runs along a circle of this radius through <see cref="Position"/>;
    /// positive bends it over the centre below, negative round the centre above.
    /// </summary>
    public double ArcRadius { get; set; }

    public CadText(CadPoint position, string text, double height)
    { Position = position; Text = text; Height = height; }

    /// <summary>
    /// The strokes in drawing coordinates, one point list per pen stroke (single-line font) or per
    /// closed loop (outline font).
    /// </summary>
    public List<List<CadPoint>> GetWorldStrokes()
    {
        double u = Height / 6.0;
        var result = new List<List<CadPoint>>();
        string plain = new((Text ?? "").Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
        for (int i = 0; i < plain.Length; i++)
        {
            if (!_glyphs.TryGetValue(char.ToUpperInvariant(plain[i]), out var glyph)) continue;
            foreach (var stroke in glyph.Split('|'))
            {
                var pts = stroke.Split(' ').Select(s => s.Split(',')).Select(xy => Place(
                    (i * 6 + double.Parse(xy[0], CultureInfo.InvariantCulture)) * u + i * LetterSpacing,
                    double.Parse(xy[1], CultureInfo.InvariantCulture) * u)).ToList();
                if (!IsOutlineFont) { result.Add(pts); continue; }
                double w = u * 0.4;
                if (pts[0].DistanceTo(pts[^1]) < 1e-9)
                {
                    // A ring stroke: outer loop and inner loop.
                    pts.RemoveAt(pts.Count - 1);
                    var outer = Offset(pts, true, -w); var inner = Offset(pts, true, w);
                    if (Area(pts) < 0) (outer, inner) = (inner, outer);
                    if (Area(outer) < 0) outer.Reverse();
                    if (Area(inner) > 0) inner.Reverse();
                    result.Add(outer); result.Add(inner);
                }
                else
                {
                    // An open stroke: out along one side, back along the other.
                    var loop = Offset(pts, false, w);
                    var back = Offset(pts, false, -w); back.Reverse();
                    loop.AddRange(back);
                    if (Area(loop) < 0) loop.Reverse();
                    result.Add(loop);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// The drawing point of (<paramref name="x"/> along, <paramref name="y"/> above) the baseline;
    /// on an arc x is the length along it and y the distance outwards.
    /// </summary>
    private CadPoint Place(double x, double y)
    {
        if (ArcRadius == 0) return new CadPoint(Position.X + x, Position.Y + y);
        double a = x / ArcRadius, r = ArcRadius + y;
        return new CadPoint(Position.X + r * Math.Sin(a), Position.Y - ArcRadius + r * Math.Cos(a));
    }

    /// <summary>Shoelace area, positive for counter-clockwise.</summary>
    internal static double Area(List<CadPoint> p)
    {
        double s = 0;
        for (int i = 0; i < p.Count; i++)
        { var a = p[i]; var b = p[(i + 1) % p.Count]; s += a.X * b.Y - b.X * a.Y; }
        return s / 2;
    }

    /// <summary>Offsets a chain by <paramref name="d"/> to its left (mitred corners).</summary>
    private static List<CadPoint> Offset(List<CadPoint> p, bool closed, double d)
    {
        int n = p.Count;
        (double X, double Y) Normal(int i)
        {
            var a = p[(i + n) % n]; var b = p[(i + 1) % n];
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1e-12);
            return (-dy / len, dx / len);
        }
        var res = new List<CadPoint>(n);
        for (int i = 0; i < n; i++)
        {
            bool hasPrev = closed || i > 0, hasNext = closed || i < n - 1;
            var n1 = hasPrev ? Normal(i - 1) : Normal(i);
            var n2 = hasNext ? Normal(i) : n1;
            double mx = n1.X + n2.X, my = n1.Y + n2.Y, ml = Math.Sqrt(mx * mx + my * my);
            if (ml < 1e-9) { mx = n1.X; my = n1.Y; ml = 1; }
            mx /= ml; my /= ml;
            double k = d / Math.Max(mx * n1.X + my * n1.Y, 0.3);
            res.Add(new CadPoint(p[i].X + mx * k, p[i].Y + my * k));
        }
        return res;
    }

    public override bool HitTest(CadPoint p, double tol)
    {
        var b = GetBounds();
        return p.X >= b.XMin - tol && p.X <= b.XMax + tol && p.Y >= b.YMin - tol && p.Y <= b.YMax + tol;
    }

    /// <summary>Box of the strokes; text without drawable characters gives its position.</summary>
    public override (double XMin, double YMin, double XMax, double YMax) GetBounds()
    {
        var pts = GetWorldStrokes().SelectMany(s => s).ToList();
        return pts.Count == 0 ? (Position.X, Position.Y, Position.X, Position.Y) : BoundsOf(pts);
    }

    public override void Move(double dx, double dy) => Position = new CadPoint(Position.X + dx, Position.Y + dy);

    public override CadEntity Clone() => new CadText(Position, Text, Height)
        { IsOutlineFont = IsOutlineFont, LetterSpacing = LetterSpacing, ArcRadius = ArcRadius };

    public override IEnumerable<CadPoint> GetSnapPoints() => [Position];

    public override IReadOnlyList<CadPoint> GetGrips() => [Position];

    public override void MoveGrip(int index, CadPoint p) { if (index == 0) Position = p; }
}
