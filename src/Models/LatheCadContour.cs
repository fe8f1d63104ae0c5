using CncController.Models.Cad;
using CncController.Models.Cam;

namespace CncController.Models;

/// <summary>
/// Lathe profile from 2D CAD entities: the drawing's horizontal (X) is the Z axis, its vertical
/// (Y) the radius (either sign), and the profile runs from the free end (right) towards the chuck
/// (left).
/// </summary>
public static class LatheCadContour
{
    /// <summary>Largest gap between piece ends that still joins them (mm).</summary>
    private const double JoinTolerance = 0.01;

    /// <summary>
    /// The pieces (lines, arcs, polylines, …; see <see cref="CadBoolean2D.Flatten"/>) chained end
    /// to end in any order and direction; null when none has an outline or they do not form one
    /// chain.
    /// </summary>
    public static LatheContour? FromEntities(IEnumerable<CadEntity> entities)
    {
        var pieces = new List<(List<CadPoint> Pts, bool Closed)>();
        foreach (var e in entities)
            if (CadBoolean2D.Flatten(e) is { Count: >= 2 } flat) pieces.Add((flat, e.IsClosedShape()));
        if (pieces.Count == 0) return null;

        var chain = new List<CadPoint>(pieces[0].Pts);
        bool closed = pieces[0].Closed;
        pieces.RemoveAt(0);
        while (pieces.Count > 0 && !closed)
        {
            int i = pieces.FindIndex(p => !p.Closed && (Touches(p.Pts, chain[0]) || Touches(p.Pts, chain[^1])));
            if (i < 0) return null;
            var pts = new List<CadPoint>(pieces[i].Pts);
            pieces.RemoveAt(i);
            if (Touches(pts, chain[^1]))
            {
                if (pts[^1].DistanceTo(chain[^1]) <= JoinTolerance) pts.Reverse();
                chain.AddRange(pts.Skip(1));
            }
            else
            {
                if (pts[0].DistanceTo(chain[0]) <= JoinTolerance) pts.Reverse();
                chain.InsertRange(0, pts.Take(pts.Count - 1));
            }
        }
        if (pieces.Count > 0) return null;
        if (chain.Count > 2 && chain[0].DistanceTo(chain[^1]) <= JoinTolerance)
        {
            chain.RemoveAt(chain.Count - 1);
            closed = true;
        }

        var contour = new LatheContour { IsClosed = closed };
        foreach (var p in chain)
        {
            var lp = new LathePoint(p.X, Math.Abs(p.Y));
            if (contour.Points.Count == 0 || contour.Points[^1].DistanceTo(lp) > 1e-9) contour.Points.Add(lp);
        }
        if (contour.Points[0].Z < contour.Points[^1].Z) contour.Points.Reverse();
        return contour;
    }

    private static bool Touches(List<CadPoint> pts, CadPoint p) =>
        pts[0].DistanceTo(p) <= JoinTolerance || pts[^1].DistanceTo(p) <= JoinTolerance;
}
