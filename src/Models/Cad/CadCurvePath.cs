namespace CncController.Models.Cad;

/// <summary>
/// A 2D entity's outline as a path walked by arc length: the entity flattened into a point chain
/// (see <see cref="CadBoolean2D.Flatten"/>), closed back to its start for closed outlines.
/// </summary>
public sealed class CadCurvePath
{
    private readonly List<CadPoint> _pts;
    /// <summary>Arc length at each point of <see cref="_pts"/>.</summary>
    private readonly double[] _at;

    public double TotalLength => _at[^1];

    private CadCurvePath(List<CadPoint> pts)
    {
        _pts = pts;
        _at = new double[pts.Count];
        for (int i = 1; i < pts.Count; i++) _at[i] = _at[i - 1] + pts[i - 1].DistanceTo(pts[i]);
    }

    /// <summary>The entity's path, or null for entities without an outline (text, points, images).</summary>
    public static CadCurvePath? FromEntity(CadEntity e) => FromEntities([e]);

    /// <summary>
    /// The pieces chained in the given order into one path, each running on from the end of the
    /// one before (turned round where its far end is the nearer one; the first piece turns round
    /// when the second lies at its start). Pieces without an outline are left out; null when none
    /// has one.
    /// </summary>
    public static CadCurvePath? FromEntities(IEnumerable<CadEntity> pieces)
    {
        var chain = new List<CadPoint>();
        bool single = true;
        foreach (var e in pieces)
        {
            var flat = CadBoolean2D.Flatten(e);
            if (flat == null) continue;
            if (e.IsClosedShape() && flat.Count > 2) flat.Add(flat[0]);
            if (chain.Count > 0)
            {
                double Near(CadPoint p) => Math.Min(p.DistanceTo(flat[0]), p.DistanceTo(flat[^1]));
                if (single && Near(chain[0]) < Near(chain[^1])) chain.Reverse();
                if (chain[^1].DistanceTo(flat[^1]) < chain[^1].DistanceTo(flat[0])) flat.Reverse();
                single = false;
            }
            chain.AddRange(flat);
        }
        // Repeated points would give segments without a direction.
        var pts = new List<CadPoint>(chain.Count);
        foreach (var p in chain)
            if (pts.Count == 0 || pts[^1].DistanceTo(p) > 1e-12) pts.Add(p);
        return pts.Count < 2 ? null : new CadCurvePath(pts);
    }

    /// <summary>True when the path ends where it starts.</summary>
    public bool IsClosed => _pts[0].DistanceTo(_pts[^1]) < 1e-9;

    /// <summary>
    /// The point at arc length <paramref name="s"/> (clamped to the path) and the path's unit
    /// direction there.
    /// </summary>
    public (CadPoint Point, CadPoint Tangent) Evaluate(double s)
    {
        s = Math.Clamp(s, 0, TotalLength);
        int i = Array.BinarySearch(_at, s);
        if (i < 0) i = ~i - 1;
        i = Math.Clamp(i, 0, _pts.Count - 2);
        CadPoint a = _pts[i], b = _pts[i + 1];
        double len = _at[i + 1] - _at[i];
        double t = (s - _at[i]) / len;
        return (new CadPoint(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t),
                new CadPoint((b.X - a.X) / len, (b.Y - a.Y) / len));
    }
}
