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
    public static CadCurvePath? FromEntity(CadEntity e)
    {
        var flat = CadBoolean2D.Flatten(e);
        if (flat == null) return null;
        if (e.IsClosedShape() && flat.Count > 2) flat.Add(flat[0]);
        // Repeated points would give segments without a direction.
        var pts = new List<CadPoint>(flat.Count);
        foreach (var p in flat)
            if (pts.Count == 0 || pts[^1].DistanceTo(p) > 1e-12) pts.Add(p);
        return pts.Count < 2 ? null : new CadCurvePath(pts);
    }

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
