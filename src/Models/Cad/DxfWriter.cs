/*
 * Serializes CAD entities into an ASCII DXF R12 text file made of a HEADER section, a TABLES
 * section defining one layer named "0", an ENTITIES section and a closing EOF marker. Write builds
 * the whole text in one StringBuilder and writes it at the end. Each Write* helper appends
 * group-code/value pairs, and every entity record begins through EntityHeader. Rectangles,
 * ellipses, polylines, curves and text strokes all go through the shared POLYLINE/VERTEX/SEQEND
 * writer. All Z values are written as zero.
 */
namespace CncController.Models.Cad;

using System.Globalization;
using System.IO;
using System.Text;

/// <summary>Minimal DXF R12 writer for CAD entities.</summary>
public static class DxfWriter
{
    /// <summary>
    /// Six fixed decimals with the invariant culture, so 1.5 becomes "1.500000" on any machine; a
    /// comma decimal separator would break DXF parsing.
    /// </summary>
    private static string D(double v) => v.ToString("F6", CultureInfo.InvariantCulture);

    public static void Write(string path, IEnumerable<CadEntity> entities)
    {
        var sb = new StringBuilder();
        Section(sb, "HEADER");
        // Group 9 names a header variable and group 1 gives its string value; AC1009 marks the
        // file as R12.
        sb.AppendLine("  9\n$ACADVER\n  1\nAC1009");
        // Millimeter CAD units so DXF coordinates match mm when imported.
        sb.AppendLine("  9\n$INSUNITS\n 70\n     4");
        EndSection(sb);
        Section(sb, "TABLES");
        sb.AppendLine("  0\nTABLE\n  2\nLAYER\n 70\n     1");
        sb.AppendLine("  0\nLAYER\n  2\n0\n 70\n     0\n 62\n     7\n  6\nCONTINUOUS");
        sb.AppendLine("  0\nENDTAB");
        EndSection(sb);
        Section(sb, "ENTITIES");

        foreach (var ent in entities)
        {
            // Entities of any other type match no case and are left out without an error.
            switch (ent)
            {
                case CadPointEntity pt:
                    WritePoint(sb, pt);
                    break;
                case CadLine line:
                    WriteLine(sb, line);
                    break;
                case CadRectangle rect:
                    WriteRectangle(sb, rect);
                    break;
                case CadCircle circle:
                    WriteCircle(sb, circle);
                    break;
                case CadArc arc:
                    WriteArc(sb, arc);
                    break;
                case CadEllipse ellipse:
                    WriteEllipse(sb, ellipse);
                    break;
                case CadPolyline poly:
                    WritePolyline(sb, poly);
                    break;
                case CadCurve curve:
                    WriteCurve(sb, curve);
                    break;
                case CadText text:
                    WriteText(sb, text);
                    break;
            }
        }

        EndSection(sb);
        sb.AppendLine("  0\nEOF");
        // The file is only touched after all text is built, so an exception in a helper leaves the
        // path unwritten; an existing file is replaced.
        File.WriteAllText(path, sb.ToString());
    }

    private static void Section(StringBuilder sb, string name) =>
        sb.AppendLine($"  0\nSECTION\n  2\n{name}");

    private static void EndSection(StringBuilder sb) =>
        sb.AppendLine("  0\nENDSEC");

    /// <summary>
    /// Each record starts with group 0 (entity type) and group 8 (layer); the layer defaults to
    /// "0".
    /// </summary>
    private static void EntityHeader(StringBuilder sb, string type, string layer = "0") =>
        sb.AppendLine($"  0\n{type}\n  8\n{layer}");

    private static void WritePoint(StringBuilder sb, CadPointEntity pt)
    {
        EntityHeader(sb, "POINT", pt.Layer);
        sb.AppendLine($" 10\n{D(pt.Position.X)}\n 20\n{D(pt.Position.Y)}\n 30\n0.000000");
    }

    private static void WriteLine(StringBuilder sb, CadLine line)
    {
        EntityHeader(sb, "LINE", line.Layer);
        sb.AppendLine($" 10\n{D(line.Start.X)}\n 20\n{D(line.Start.Y)}\n 30\n0.000000");
        sb.AppendLine($" 11\n{D(line.End.X)}\n 21\n{D(line.End.Y)}\n 31\n0.000000");
    }

    private static void WriteRectangle(StringBuilder sb, CadRectangle rect)
    {
        // Corners go top-left, top-right, bottom-right, bottom-left; the closed flag supplies the
        // fourth edge back to the start.
        var (left, top, right, bottom) = rect.GetBounds();
        WritePolyline(sb, rect.Layer, [new(left, top), new(right, top), new(right, bottom), new(left, bottom)], true);
    }

    /// <summary>
    /// R12 has no LWPOLYLINE: a POLYLINE header (66 = vertices follow, flag 70 = 1 closes the
    /// outline), one VERTEX per point and a SEQEND.
    /// </summary>
    private static void WritePolyline(StringBuilder sb, string layer, IEnumerable<CadPoint> points, bool closed)
    {
        EntityHeader(sb, "POLYLINE", layer);
        // The 10/20/30 point on the header is a placeholder of zeros; the real geometry lives in
        // the VERTEX records that follow.
        sb.AppendLine($" 66\n     1\n 10\n0.000000\n 20\n0.000000\n 30\n0.000000\n 70\n     {(closed ? 1 : 0)}");
        foreach (var p in points)
        {
            EntityHeader(sb, "VERTEX", layer);
            sb.AppendLine($" 10\n{D(p.X)}\n 20\n{D(p.Y)}\n 30\n0.000000");
        }
        EntityHeader(sb, "SEQEND", layer);
    }

    private static void WriteCircle(StringBuilder sb, CadCircle circle)
    {
        EntityHeader(sb, "CIRCLE", circle.Layer);
        sb.AppendLine($" 10\n{D(circle.Center.X)}\n 20\n{D(circle.Center.Y)}\n 30\n0.000000");
        sb.AppendLine($" 40\n{D(circle.Radius)}");
    }

    private static void WriteArc(StringBuilder sb, CadArc arc)
    {
        EntityHeader(sb, "ARC", arc.Layer);
        sb.AppendLine($" 10\n{D(arc.Center.X)}\n 20\n{D(arc.Center.Y)}\n 30\n0.000000");
        sb.AppendLine($" 40\n{D(arc.Radius)}");
        // DXF ARC angles are in degrees while the model holds radians, so π/2 becomes 90.000000;
        // DXF sweeps counterclockwise from group 50 to group 51.
        var a0 = arc.StartAngle * 180.0 / Math.PI;
        var a1 = arc.EndAngle * 180.0 / Math.PI;
        sb.AppendLine($" 50\n{D(a0)}\n 51\n{D(a1)}");
    }

    private static void WriteEllipse(StringBuilder sb, CadEllipse ellipse)
    {
        // R12 has no ELLIPSE entity, so the outline is written as a closed polyline of its
        // flattened points.
        WritePolyline(sb, ellipse.Layer, CadBoolean2D.Flatten(ellipse)!, true);
    }

    private static void WritePolyline(StringBuilder sb, CadPolyline poly)
    {
        // Fewer than two points cannot form a segment, so such a polyline is dropped instead of
        // being written as an empty POLYLINE.
        if (poly.Points.Count < 2) return;
        WritePolyline(sb, poly.Layer, poly.Points, poly.IsClosed);
    }

    private static void WriteCurve(StringBuilder sb, CadCurve curve)
    {
        // The curve is exported as its interpolated sample points, so the DXF holds a polyline
        // approximation rather than the curve itself.
        var pts = curve.GetInterpolatedPoints();
        if (pts.Count < 2) return;
        WritePolyline(sb, curve.Layer, pts, curve.IsClosed);
    }

    private static void WriteText(StringBuilder sb, CadText text)
    {
        foreach (var stroke in text.GetWorldStrokes())
        {
            if (stroke.Count < 2) continue;
            // Each stroke becomes its own polyline, closed only for outline fonts, so single-line
            // font strokes stay open.
            WritePolyline(sb, text.Layer, stroke, text.IsOutlineFont);
        }
    }
}
