using System.Windows;
using System.Windows.Media;
using CncController.Models;
using CncController.Models.Cam;

namespace CncController.Controls;

/// <summary>
/// Small picture of a lathe tool for the quick buttons: the insert drawn at its nose angle and tip
/// orientation (Z to the right, X up), or the blade of a grooving/parting tool or a drill.
/// </summary>
public static class LatheToolThumbnail
{
    /// <summary>A frozen <paramref name="size"/>×<paramref name="size"/> image of <paramref name="tool"/>.</summary>
    public static ImageSource Render(LatheToolDefinition tool, int size)
    {
        double s = size, r = s * 0.38;
        var tip = new Point(s / 2, s / 2);
        // Direction from the tip into the insert body: opposite to where the tip points.
        var (dz, dx) = TipDirection(tool.CamInsertOrientation);
        var into = new Vector(-dz, dx);
        into.Normalize();

        var figure = new StreamGeometry();
        using (var ctx = figure.Open())
        {
            if (tool.Type is LatheToolType.Grooving or LatheToolType.Parting or LatheToolType.Drilling)
            {
                // A straight blade: tip edge across, body running away from it.
                var across = new Vector(-into.Y, into.X) * (r * 0.3);
                ctx.BeginFigure(tip - across, true, true);
                ctx.LineTo(tip + across, true, false);
                ctx.LineTo(tip + across + into * (r * 1.8), true, false);
                ctx.LineTo(tip - across + into * (r * 1.8), true, false);
            }
            else
            {
                // A rhombus (or a narrow triangle for threading) with the nose angle at the tip.
                double half = Math.Clamp(tool.NoseAngle, 20, 120) * Math.PI / 360;
                var a = Rotate(into, half) * r;
                var b = Rotate(into, -half) * r;
                ctx.BeginFigure(tip, true, true);
                ctx.LineTo(tip + a, true, false);
                if (tool.Type != LatheToolType.Threading) ctx.LineTo(tip + a + b, true, false);
                ctx.LineTo(tip + b, true, false);
            }
        }
        figure.Freeze();

        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, s, s))));
        group.Children.Add(new GeometryDrawing(Brushes.Gold, new Pen(Brushes.DarkGoldenrod, 1), figure));
        group.Children.Add(new GeometryDrawing(Brushes.OrangeRed, null, new EllipseGeometry(tip, 1.5, 1.5)));
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }

    // Where the tip points in (Z, X), after ToolOrientation's P1–P9.
    private static (double Z, double X) TipDirection(ToolOrientation o) => o switch
    {
        ToolOrientation.P1 => (1, -1), ToolOrientation.P2 => (1, 1), ToolOrientation.P3 => (-1, -1),
        ToolOrientation.P4 => (-1, 1), ToolOrientation.P5 => (1, 0), ToolOrientation.P6 => (0, -1),
        ToolOrientation.P7 => (-1, 0), ToolOrientation.P8 => (0, 1), _ => (-1, -1),
    };

    private static Vector Rotate(Vector v, double rad) =>
        new(v.X * Math.Cos(rad) - v.Y * Math.Sin(rad), v.X * Math.Sin(rad) + v.Y * Math.Cos(rad));
}
