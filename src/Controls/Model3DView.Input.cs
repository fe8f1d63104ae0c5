using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using CncController.Services.Cad3D;
using CncController.ViewModels;

namespace CncController.Controls;

/// <summary>
/// The 3D view's drawing and picking, in the mode its view model sets. The sketch tools draw on
/// the active sketch plane (the mouse ray met with it, in plane u,v; Shift: no snap) and hand
/// closed loops and open paths to the view model; the pull drags a sketch loop or a closed CAD
/// outline of the active plane along the plane normal. With no tool and no face/edge pick a click
/// picks a CAD entity or a 3D curve (Ctrl/Shift: toggles) and a Shift drag selects those wholly
/// inside its window (Ctrl: adds). Alt+left orbits in every mode.
/// </summary>
public partial class Model3DView
{
    private const double PickPixels = 6;
    private static readonly double[] WorldFrame = [0, 0, 0, 0, 0, 1, 1, 0, 0];
    private readonly Rectangle _boxRect = new() { Stroke = Brushes.DodgerBlue, StrokeDashArray = [4, 2], Visibility = Visibility.Collapsed };
    /// <summary>The polyline being drawn (flat u,v pairs).</summary>
    private readonly List<double> _poly = new();
    private Point _press;
    private bool _tool, _box;
    private double[]? _anchor;
    private int _pullLoop = -1, _pullItem = -1;
    private Point3D _pullFrom;
    private double _pullH;

    private static bool Held(ModifierKeys k) => (Keyboard.Modifiers & k) != 0;

    private double[] Frame => _vm?.WorkPlane ?? WorldFrame;

    /// <summary>The mouse ray met with the active sketch plane, as plane u,v; null when it misses the plane.</summary>
    private double[]? PlaneUV(Point p, bool snap = true)
    {
        var f = Frame;
        var (o, d) = Ray(p);
        var n = new Vector3D(f[3], f[4], f[5]);
        double dn = Vector3D.DotProduct(d, n);
        if (Math.Abs(dn) < 1e-9) return null;
        var origin = new Point3D(f[0], f[1], f[2]);
        double t = Vector3D.DotProduct(origin - o, n) / dn;
        if (t <= 0) return null;
        var r = o + d * t - origin;
        var x = new Vector3D(f[6], f[7], f[8]);
        double u = Vector3D.DotProduct(r, x), v = Vector3D.DotProduct(r, Vector3D.CrossProduct(n, x));
        return snap ? [Snap(u), Snap(v)] : [u, v];
    }

    /// <summary>The value on the view model's snap step, unless Shift is held or the step is 0.</summary>
    private double Snap(double value)
    {
        double s = _vm?.SnapStep ?? 0;
        return s > 0 && !Held(ModifierKeys.Shift) ? Math.Round(value / s) * s : value;
    }

    /// <summary>A left press in the view model's mode; false when it orbits.</summary>
    private bool ToolDown(int clicks)
    {
        if (_vm == null || Held(ModifierKeys.Alt)) return false;
        switch (_vm.SketchTool)
        {
            case Sketch3DTool.None:
                if (_vm.CurrentPickMode != Brep3DPickMode.None || !Held(ModifierKeys.Shift)) return false;
                return _tool = _box = true;
            case Sketch3DTool.Polyline:
                if (clicks == 2) FinishPolyline(!Held(ModifierKeys.Shift));
                // A click on the start point closes the loop.
                else if (_poly.Count >= 6 && Screen(PlanePoints(Frame, [_poly[0], _poly[1]], false)[0]) is { } start
                         && (start - _press).Length < PickPixels)
                    FinishPolyline(true);
                else if (PlaneUV(_press) is { } uv)
                {
                    _poly.AddRange(uv);
                    ShowPolyline(_press);
                }
                return true;
            case Sketch3DTool.Pull:
                return StartPull();
            default:
                _anchor = PlaneUV(_press);
                return _tool = _anchor != null;
        }
    }

    /// <summary>Grabs the smallest sketch loop under the press, else the smallest closed CAD outline of the active plane.</summary>
    private bool StartPull()
    {
        if (PlaneUV(_press, snap: false) is not { } uv) return false;
        _pullLoop = Smallest(_vm!.SketchLoops.Select(l => (l, true)).ToList(), uv);
        _pullItem = _pullLoop >= 0 ? -1 : Smallest(_vm.CadOverlay
            .Select(o => (o.Points, o.Closed && o.OnActivePlane && o.Image == null && o.Points.Length >= 6)).ToList(), uv);
        if (_pullLoop < 0 && _pullItem < 0) return false;
        _pullFrom = PlanePoints(Frame, uv, false)[0];
        _pullH = 0;
        return _tool = true;
    }

    /// <summary>Index of the smallest usable loop that holds the point; -1 when none does.</summary>
    private static int Smallest(List<(double[] Loop, bool Usable)> loops, double[] uv)
    {
        int best = -1;
        for (int i = 0; i < loops.Count; i++)
            if (loops[i].Usable && Cad3DViewModel.PointInLoop(loops[i].Loop, uv[0], uv[1])
                && (best < 0 || Math.Abs(Cad3DViewModel.Area(loops[i].Loop)) < Math.Abs(Cad3DViewModel.Area(loops[best].Loop))))
                best = i;
        return best;
    }

    /// <summary>Follows the mouse: the selection window, the pull height, the shape being drawn or the polyline's rubber band.</summary>
    private void ToolMove(Point p)
    {
        if (_box)
        {
            var r = new Rect(_press, p);
            Canvas.SetLeft(_boxRect, r.X);
            Canvas.SetTop(_boxRect, r.Y);
            _boxRect.Width = r.Width;
            _boxRect.Height = r.Height;
            _boxRect.Visibility = Visibility.Visible;
        }
        else if (_pullLoop >= 0 || _pullItem >= 0)
        {
            _pullH = PullHeight(p) ?? _pullH;
            Pull(false);
        }
        else if (_anchor != null && PlaneUV(p) is { } uv && Shape(_anchor, uv) is { } loop) Preview(Frame, loop, true);
        else if (_poly.Count > 0) ShowPolyline(p);
    }

    /// <summary>The left button's release: ends the window, the pull or the shape, or picks where a click did not orbit.</summary>
    private void ToolUp(Point p)
    {
        bool click = (p - _press).Length < 3;
        if (_box)
        {
            if (click) Pick(p, true);
            else BoxSelect(new Rect(_press, p));
        }
        else if (_pullLoop >= 0 || _pullItem >= 0) Pull(true);
        else if (_anchor != null && PlaneUV(p) is { } uv && Shape(_anchor, uv) is { } loop) _vm!.OnSketchLoopDrawn(loop);
        else if (_orbit && click && _vm is { SketchTool: Sketch3DTool.None, CurrentPickMode: Brep3DPickMode.None })
            Pick(p, Held(ModifierKeys.Control));
        EndDrag();
    }

    private void EndDrag()
    {
        _tool = _box = false;
        _anchor = null;
        _pullLoop = _pullItem = -1;
        _boxRect.Visibility = Visibility.Collapsed;
        if (_poly.Count == 0) _previewVisual.Content = null;
    }

    /// <summary>The rectangle or circle (64 points) from the press to <paramref name="b"/>; null while it has no size.</summary>
    private double[]? Shape(double[] a, double[] b)
    {
        double du = b[0] - a[0], dv = b[1] - a[1];
        if (_vm!.SketchTool != Sketch3DTool.Circle)
            return Math.Abs(du) < 1e-6 || Math.Abs(dv) < 1e-6 ? null : [a[0], a[1], b[0], a[1], b[0], b[1], a[0], b[1]];
        double r = Math.Sqrt(du * du + dv * dv);
        if (r < 1e-6) return null;
        var c = new double[128];
        for (int i = 0; i < 64; i++)
        {
            c[2 * i] = a[0] + r * Math.Cos(i * Math.PI / 32);
            c[2 * i + 1] = a[1] + r * Math.Sin(i * Math.PI / 32);
        }
        return c;
    }

    /// <summary>
    /// The grabbed point's height along the plane normal where the mouse ray passes closest to
    /// the normal line through it (snapped); null while the ray runs along the normal.
    /// </summary>
    private double? PullHeight(Point p)
    {
        var f = Frame;
        var n = new Vector3D(f[3], f[4], f[5]);
        var (o, d) = Ray(p);
        double a = n.LengthSquared, b = Vector3D.DotProduct(n, d), c = d.LengthSquared, den = a * c - b * b;
        if (den < 1e-9 * a * c) return null;
        var w = _pullFrom - o;
        return Snap((b * Vector3D.DotProduct(d, w) - c * Vector3D.DotProduct(n, w)) / den);
    }

    /// <summary>Sends the pull height to the view model (<paramref name="final"/>: builds the feature); shows the moved loop while dragging.</summary>
    private void Pull(bool final)
    {
        if (!final)
        {
            var f = (double[])Frame.Clone();
            for (int i = 0; i < 3; i++) f[i] += f[3 + i] * _pullH;
            Preview(f, _pullLoop >= 0 ? _vm!.SketchLoops[_pullLoop] : _vm!.CadOverlay[_pullItem].Points, true);
        }
        if (_pullLoop >= 0) _vm!.OnSketchPulled(_pullLoop, _pullH, final);
        else _vm!.OnCadEntityPulled(_pullItem, _pullH, final);
    }

    /// <summary>The polyline so far and the rubber band to the mouse.</summary>
    private void ShowPolyline(Point p)
    {
        var pts = new List<double>(_poly);
        if (PlaneUV(p) is { } uv) pts.AddRange(uv);
        Preview(Frame, [.. pts], false);
    }

    /// <summary>Hands the polyline to the view model: a closed loop of 3+ points, or an open path of 2+.</summary>
    private void FinishPolyline(bool closed)
    {
        if (closed && _poly.Count >= 6) _vm!.OnSketchLoopDrawn([.. _poly]);
        else if (!closed && _poly.Count >= 4) _vm!.OnSketchPathDrawn([.. _poly]);
        _poly.Clear();
        _previewVisual.Content = null;
    }

    private void Preview(double[] frame, double[] uv, bool closed)
        => _previewVisual.Content = LinesModel([PlanePoints(frame, uv, closed)], Colors.OrangeRed);

    /// <summary>A click: the nearest CAD entity or 3D curve within a few pixels; on empty space the selections clear.</summary>
    private void Pick(Point p, bool toggle)
    {
        var (o, od) = Nearest(p, _overlayLines);
        var (c, cd) = Nearest(p, _curveLines);
        bool entity = o >= 0 && (c < 0 || od <= cd), curve = !entity && c >= 0;
        // A plain click selects only what it hits, so it clears the other kind.
        if (entity || !toggle) _vm!.OnCadEntityPicked(entity ? o : -1, toggle);
        if (curve || !toggle) _vm!.OnCurve3DPicked(curve ? c : -1, toggle);
    }

    /// <summary>The polyline passing nearest to <paramref name="p"/> on screen within <see cref="PickPixels"/>; -1 when none does.</summary>
    private (int Index, double Dist) Nearest(Point p, List<Point3D[]> lines)
    {
        var best = (Index: -1, Dist: PickPixels);
        for (int i = 0; i < lines.Count; i++)
        {
            var s = lines[i].Select(Screen).ToList();
            for (int k = 0; k + 1 < s.Count; k++)
            {
                if (s[k] is not { } a || s[k + 1] is not { } b) continue;
                var ab = b - a;
                double t = ab.LengthSquared < 1e-12 ? 0 : Math.Clamp(Vector.Multiply(p - a, ab) / ab.LengthSquared, 0, 1);
                double dist = (p - (a + ab * t)).Length;
                if (dist < best.Dist) best = (i, dist);
            }
        }
        return best;
    }

    /// <summary>The CAD entities and 3D curves wholly inside the window (Ctrl: added to the selection).</summary>
    private void BoxSelect(Rect r)
    {
        List<int> Inside(List<Point3D[]> lines) => Enumerable.Range(0, lines.Count)
            .Where(i => lines[i].Length > 0 && lines[i].All(w => Screen(w) is { } s && r.Contains(s))).ToList();
        _vm!.OnBoxSelected(Inside(_overlayLines), Inside(_curveLines), Held(ModifierKeys.Control));
    }

    /// <summary>A new tool drops what was being drawn.</summary>
    private void OnSketchTool(Sketch3DTool tool)
    {
        _poly.Clear();
        EndDrag();
    }

    /// <summary>
    /// Polyline keys: Enter ends it (closed; Shift: open), Backspace drops its last point; Esc
    /// drops what is being drawn. Registered for handled keys too, as the main window takes Esc.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && (_poly.Count > 0 || _tool))
        {
            _poly.Clear();
            ReleaseMouseCapture();
            EndDrag();
        }
        else if (_poly.Count == 0) return;
        else if (e.Key == Key.Enter) FinishPolyline(!Held(ModifierKeys.Shift));
        else if (e.Key == Key.Back)
        {
            _poly.RemoveRange(_poly.Count - 2, 2);
            ShowPolyline(Mouse.GetPosition(this));
        }
        else return;
        e.Handled = true;
    }
}
