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
    /// <summary>
    /// The pieces (lines, arcs, polylines, …) chained end to end in any order and direction by
    /// <see cref="ContourDetector.Detect"/>; null when they give no outline or more than one.
    /// </summary>
    public static LatheContour? FromEntities(IEnumerable<CadEntity> entities)
    {
        if (ContourDetector.Detect(entities) is not [var found]) return null;

        var contour = new LatheContour { IsClosed = found.IsClosed };
        foreach (var p in found.Points)
        {
            var lp = new LathePoint(p.X, Math.Abs(p.Y));
            if (contour.Points.Count == 0 || contour.Points[^1].DistanceTo(lp) > 1e-9) contour.Points.Add(lp);
        }
        // A chain closed by its ends meeting keeps the meeting point once.
        if (found.IsClosed && contour.Points.Count > 2 && contour.Points[0].DistanceTo(contour.Points[^1]) <= 0.01)
            contour.Points.RemoveAt(contour.Points.Count - 1);
        if (contour.Points.Count < 2) return null;
        if (contour.Points[0].Z < contour.Points[^1].Z) contour.Points.Reverse();
        return contour;
    }
}
