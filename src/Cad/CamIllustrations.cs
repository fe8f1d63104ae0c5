using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CncController.Cad;

/// <summary>
/// Small schematic pictures of the CAM operation types for the parameter dialog: the part in
/// grey, the tool path in colour.
/// </summary>
public static class CamIllustrations
{
    private static readonly Brush PartBrush = new SolidColorBrush(Color.FromRgb(0x58, 0x5B, 0x70));
    private static readonly Brush PathBrush = new SolidColorBrush(Color.FromRgb(0xF9, 0xE2, 0xAF));

    /// <summary>
    /// Picture for the operation at <paramref name="opIndex"/> of the panel's type list. Mill:
    /// 0 profile, 1 pocket, 2 drill, 3 engraving, 4 groove. Lathe: a turned part in side view.
    /// </summary>
    public static UIElement Build(bool isLathe, int opIndex)
    {
        var c = new Canvas { Width = 200, Height = 150 };
        if (isLathe)
        {
            // Stock with a turned step, and the tool path along Z.
            Add(c, new Rectangle { Width = 160, Height = 80, Fill = PartBrush }, 20, 35);
            Add(c, Poly(PathBrush, (180, 35), (100, 35), (100, 55), (20, 55)), 0, 0);
            return new Viewbox { Child = c };
        }

        switch (opIndex)
        {
            case 1: // zseb: koncentrikus pályák
                Add(c, new Rectangle { Width = 160, Height = 110, Stroke = PartBrush, StrokeThickness = 3 }, 20, 20);
                for (int i = 1; i <= 3; i++)
                    Add(c, new Rectangle { Width = 160 - 36 * i, Height = 110 - 26 * i, Stroke = PathBrush, StrokeThickness = 2 }, 20 + 18 * i, 20 + 13 * i);
                break;
            case 2: // fúrás: furatok
                Add(c, new Rectangle { Width = 160, Height = 110, Fill = PartBrush }, 20, 20);
                foreach (var (x, y) in new[] { (50.0, 50.0), (150.0, 50.0), (50.0, 100.0), (150.0, 100.0) })
                    Add(c, new Ellipse { Width = 20, Height = 20, Fill = PathBrush }, x - 10, y - 10);
                break;
            case 3: // gravírozás: vonal a felületen
                Add(c, new Rectangle { Width = 160, Height = 110, Fill = PartBrush }, 20, 20);
                Add(c, Poly(PathBrush, (40, 100), (60, 50), (80, 100), (100, 50), (120, 100), (140, 50), (160, 100)), 0, 0);
                break;
            case 4: // horony: széles sáv egy vonal mentén
                Add(c, new Rectangle { Width = 160, Height = 110, Fill = PartBrush }, 20, 20);
                Add(c, new Line { X1 = 40, Y1 = 75, X2 = 160, Y2 = 75, Stroke = PathBrush, StrokeThickness = 18 }, 0, 0);
                break;
            default: // profil: a kontúr körül kívül
                Add(c, new Rectangle { Width = 120, Height = 80, Fill = PartBrush }, 40, 35);
                Add(c, new Rectangle { Width = 140, Height = 100, Stroke = PathBrush, StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 4, 2 } }, 30, 25);
                break;
        }
        return new Viewbox { Child = c };
    }

    private static void Add(Canvas c, UIElement e, double left, double top)
    {
        Canvas.SetLeft(e, left);
        Canvas.SetTop(e, top);
        c.Children.Add(e);
    }

    private static Polyline Poly(Brush stroke, params (double x, double y)[] pts)
    {
        var p = new Polyline { Stroke = stroke, StrokeThickness = 3 };
        foreach (var (x, y) in pts) p.Points.Add(new Point(x, y));
        return p;
    }
}
