namespace CncController.Models.Cad;

/// <summary>Shape queries shared by the 2D CAD and the 3D sketch views.</summary>
public static class CadGeometryOps
{
    /// <summary>True when the entity's outline encloses an area (ends meet within <paramref name="tol"/>).</summary>
    public static bool IsClosed(CadEntity e, double tol = 0.001) => e.IsClosedShape(tol);

    /// <summary>True for a curve with two free ends: a line, an arc, or an unclosed polyline or spline.</summary>
    public static bool IsOpen(CadEntity e) =>
        e is CadLine or CadArc or CadPolyline or CadCurve && !e.IsClosedShape();
}
