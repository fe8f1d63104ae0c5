using System;

namespace CncController.Motion;

/// <summary>
/// Offsets command-line endpoints by the tool radius for G41 (left) and G42 (right) cutter compensation.
/// Looking down at the XY plane:
///   side = +1 offsets to the right of the travel direction, side = -1 to the left.
/// </summary>
public static class CutterCompensation
{
    /// <summary>
    /// Produces a perpendicular offset of a line in the XY plane.
    /// </summary>
    /// <param name="startX">Start of the original line in the plane.</param>
    /// <param name="startY">Start of the original line in the plane.</param>
    /// <param name="endX">End of the original line in the plane.</param>
    /// <param name="endY">End of the original line in the plane.</param>
    /// <param name="radius">Tool radius to offset by.</param>
    /// <param name="side">+1 = right of travel, -1 = left of travel.</param>
    public static void OffsetLine(double startX, double startY, double endX, double endY,
        double radius, int side,
        out double offStartX, out double offStartY, out double offEndX, out double offEndY)
    {
        // Both endpoints shift by the same vector, so the offset line stays parallel to the
        // original.
        double dx = endX - startX;
        double dy = endY - startY;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length segment has no direction, so it is returned unchanged.
        if (len < 1e-9)
        {
            offStartX = startX; offStartY = startY;
            offEndX = endX; offEndY = endY;
            return;
        }

        // Unit perpendicular to the travel direction. The +90° rotation of (dx/len, dy/len)
        // is (-dy/len, dx/len), which points to the LEFT of the travel direction (looking
        // down at the XY plane with Y up). Moving along -perp is therefore RIGHT of travel,
        // and +perp is LEFT.
        double perpX = -dy / len;
        double perpY = dx / len;

        // Because +perp is left, side -1 gives +radius (left). For a move from (0,0) to (10,0)
        // with radius 2 and side +1, the line goes to (0,-2)-(10,-2).
        double offset = radius * -side;
        double px = perpX * offset;
        double py = perpY * offset;

        offStartX = startX + px;
        offStartY = startY + py;
        offEndX = endX + px;
        offEndY = endY + py;
    }

    /// <summary>
    /// Offsets the endpoint perpendicular to the incoming direction and returns the new endpoint.
    /// </summary>
    /// <param name="startX">Start of the original line in the plane.</param>
    /// <param name="startY">Start of the original line in the plane.</param>
    /// <param name="endX">End of the original line in the plane.</param>
    /// <param name="endY">End of the original line in the plane.</param>
    /// <param name="radius">Tool radius to offset by.</param>
    /// <param name="side">+1 = right of travel, -1 = left of travel.</param>
    public static (double X, double Y) OffsetEndpoint(double startX, double startY,
        double endX, double endY, double radius, int side)
    {
        double dx = endX - startX;
        double dy = endY - startY;
        double len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 1e-9)
            return (endX, endY);

        // Same perpendicular rule as OffsetLine; only the end point is moved.
        double perpX = -dy / len;
        double perpY = dx / len;
        double offset = radius * -side;

        return (endX + perpX * offset, endY + perpY * offset);
    }

    /// <summary>
    /// Produces offset arc parameters. The arc center stays at the same absolute location,
    /// only the radius changes by ±toolRadius per side.
    /// </summary>
    public static void OffsetArc(double centerX, double centerY,
        double startX, double startY,
        double endX, double endY,
        bool clockwise, double radius, int side,
        out double offStartX, out double offStartY, out double offEndX, out double offEndY,
        out double offRadius)
    {
        double dx = startX - centerX;
        double dy = startY - centerY;
        // The current radius is taken from the start point only; the end point is assumed to lie
        // on the same circle.
        double currentRadius = Math.Sqrt(dx * dx + dy * dy);

        // Left of a clockwise arc is outside, so a left-side cut (G41) on a clockwise arc grows the
        // radius, as does a right-side cut on a counterclockwise arc. The two other pairings shrink
        // it. For radius 10, tool 2, clockwise and side -1, the new radius is 12.
        double signFromSide = (side == -1) == clockwise ? 1.0 : -1.0;
        offRadius = currentRadius + signFromSide * radius;
        // Keeps the radius positive when the tool is larger than a concave arc, rather than
        // inverting the arc.
        if (offRadius < 0.001)
            offRadius = 0.001;

        // Scale start and end points toward/away from center proportionally
        double scale = offRadius / (currentRadius > 1e-9 ? currentRadius : 1.0);
        offStartX = centerX + (startX - centerX) * scale;
        offStartY = centerY + (startY - centerY) * scale;
        offEndX = centerX + (endX - centerX) * scale;
        offEndY = centerY + (endY - centerY) * scale;
    }
}
