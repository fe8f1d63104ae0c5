/*
 * Renders a CadViewModel's entities and turns mouse and keyboard input into changes on that view
 * model. The view state (_scale, _offX, _offY) maps drawing millimetres to pixels. The canvas
 * repaints when the view model raises RenderVersion, when Entities changes, and after input that
 * alters the view. A mouse press goes, in order of precedence, to a command's pick prompt, then to
 * panning, then to a grip drag, selection or the active drawing tool. Clicked points collect in
 * _pending, and BuildEntity turns them into both the dashed preview and the entity that is finally
 * added. Edits call PushUndo before they change Entities.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CncController.Localization;
using CncController.Models.Cad;
using CncController.ViewModels;

namespace CncController.Controls;

/// <summary>
/// The 2D CAD view of the <see cref="CadViewModel"/> in its DataContext: draws the visible
/// entities of the visible layers on the active sketch plane (Y up), pans with the middle or right
/// button, zooms at the cursor with the wheel, selects by click, drags the grips of the selection
/// and draws new entities with the tool chosen on the toolbar that <see cref="BuildToolbar"/> fills.
/// </summary>
public sealed class CadCanvas : FrameworkElement
{
    /// <summary>
    /// Select is the first member, so it is also the value _tool holds before any tool button is
    /// checked.
    /// </summary>
    private enum Tool { Select, Point, Line, Polyline, Rectangle, Circle, Arc, Curve, Text }

    /// <summary>Pick distance in screen pixels.</summary>
    private const double PickPixels = 5;

    /// <summary>
    /// Brushes and pens are frozen so every instance can share them and WPF need not track changes
    /// to them.
    /// </summary>
    private static readonly Brush BackBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x2E)));
    private static readonly Pen AxisPen = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(0x45, 0x47, 0x5A)), 1));
    private static readonly Pen SelectedPen = Frozen(new Pen(Brushes.Orange, 2.5));
    private static readonly Pen PreviewPen = Frozen(new Pen(Brushes.White, 1) { DashStyle = DashStyles.Dash });
    private static readonly Brush BadgeBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xF9, 0xE2, 0xAF)));

    /// <summary>
    /// Esc uses this map to check the Select radio button, so that button's Checked handler resets
    /// the tool state.
    /// </summary>
    private readonly Dictionary<Tool, RadioButton> _toolButtons = new();
    /// <summary>
    /// Cache of layer pens keyed by colour string and dashed flag, so each colour is parsed and
    /// frozen only once.
    /// </summary>
    private readonly Dictionary<(string, bool), Pen> _pens = new();
    /// <summary>Points clicked so far for the entity being drawn.</summary>
    private readonly List<CadPoint> _pending = new();
    private CadViewModel? _vm;
    private Tool _tool;
    /// <summary>
    /// _scale is pixels per millimetre, and _offX/_offY is the screen position of the drawing
    /// origin. NaN marks an origin not yet placed, because ActualHeight is only known at render
    /// time.
    /// </summary>
    private double _scale = 2, _offX = double.NaN, _offY;
    /// <summary>
    /// Last mouse position of a pan in progress; it is non-null only between a middle or right
    /// press and its release.
    /// </summary>
    private Point? _panFrom;
    /// <summary>The grip being dragged with the left button.</summary>
    private (CadEntity Entity, int Index)? _grip;
    /// <summary>
    /// Cursor position in drawing coordinates, updated on every move; it is the last point of the
    /// preview.
    /// </summary>
    private CadPoint _mouse;

    public CadCanvas()
    {
        // Needed so the canvas can take keyboard focus; OnMouseDown calls Focus() so its keys
        // reach OnKey.
        Focusable = true;
        ClipToBounds = true;
        DataContextChanged += (_, e) => Attach(e.NewValue as CadViewModel);
        // The window marks Esc handled (E-stop release), so the canvas listens to handled keys too.
        AddHandler(KeyDownEvent, new KeyEventHandler(OnKey), true);
    }

    /// <summary>
    /// Unsubscribes from the old view model before subscribing to the new one, so a replaced view
    /// model no longer repaints this canvas and handlers are never attached twice.
    /// </summary>
    private void Attach(CadViewModel? vm)
    {
        if (_vm != null)
        {
            _vm.PropertyChanged -= OnVmChanged;
            _vm.Entities.CollectionChanged -= OnEntitiesChanged;
        }
        _vm = vm;
        if (_vm != null)
        {
            _vm.PropertyChanged += OnVmChanged;
            _vm.Entities.CollectionChanged += OnEntitiesChanged;
        }
        InvalidateVisual();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes are ignored; RenderVersion is the view model's signal to redraw.
        if (e.PropertyName == nameof(CadViewModel.RenderVersion)) InvalidateVisual();
    }

    private void OnEntitiesChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    /// <summary>
    /// Fills <paramref name="host"/> with the tool buttons, delete, undo, the constraint buttons and
    /// the layer panel.
    /// </summary>
    public void BuildToolbar(Panel host)
    {
        void AddTool(Tool tool, string key)
        {
            string text = Loc.Get(key);
            // The select text carries a long explanation after the dash; the button shows the name.
            var rb = new RadioButton
            {
                Content = text.Split('—')[0].Trim(), ToolTip = text, GroupName = "CadTool",
                Margin = new Thickness(2), IsChecked = tool == Tool.Select,
            };
            // Changing the tool drops the points of a half-drawn entity, so they never carry over
            // to the new tool.
            rb.Checked += (_, _) => { _tool = tool; _pending.Clear(); InvalidateVisual(); };
            _toolButtons[tool] = rb;
            host.Children.Add(rb);
        }
        AddTool(Tool.Select, "Ui_KijelolesKattintasVagyHuzass");
        AddTool(Tool.Point, "Ui_Pont");
        AddTool(Tool.Line, "Ui_Vonal");
        AddTool(Tool.Polyline, "Ui_VonallancDuplaKattBefejez");
        AddTool(Tool.Rectangle, "Ui_Teglalap");
        AddTool(Tool.Circle, "Ui_Kor");
        AddTool(Tool.Arc, "Ui_Iv");
        AddTool(Tool.Curve, "Ui_GorbeDuplaKattBefejez");
        AddTool(Tool.Text, "Ui_Szoveg");
        var del = new Button { Content = Loc.Get("Ui_TorlesDel"), Margin = new Thickness(2, 8, 2, 2) };
        del.Click += (_, _) => DeleteSelection();
        var undo = new Button { Content = Loc.Get("Ui_VisszavonasCtrlZ"), Margin = new Thickness(2) };
        undo.Click += (_, _) => _vm?.Undo();
        host.Children.Add(del);
        host.Children.Add(undo);
        void AddConstraint(ConstraintType type, string key)
        {
            // Horizontal is the first constraint button; its larger top margin separates the
            // constraint group from the buttons above.
            var b = new Button { Content = Loc.Get(key), Margin = new Thickness(2, type == ConstraintType.Horizontal ? 8 : 2, 2, 2) };
            b.Click += (_, _) => _vm?.AddConstraint(type);
            host.Children.Add(b);
        }
        AddConstraint(ConstraintType.Horizontal, "Ui_VizszintesKenyszer");
        AddConstraint(ConstraintType.Vertical, "Ui_FuggolegesKenyszer");
        AddConstraint(ConstraintType.Coincident, "Ui_EgybeesesCoincident");
        AddConstraint(ConstraintType.Parallel, "Ui_Parhuzamos");
        AddConstraint(ConstraintType.Perpendicular, "Ui_Meroleges");
        AddConstraint(ConstraintType.FixedLength, "Ui_RogzitettHossz");
        AddConstraint(ConstraintType.FixedRadius, "Ui_RogzitettSugar");
        AddConstraint(ConstraintType.Equal, "Ui_EgyenloHosszSugar");
        var unconstrain = new Button { Content = Loc.Get("Ui_KenyszerTorles"), Margin = new Thickness(2) };
        unconstrain.Click += (_, _) => _vm?.RemoveSelectionConstraints();
        host.Children.Add(unconstrain);
        var scale = new Button { Content = Loc.Get("Ui_Skalazas"), Margin = new Thickness(2, 8, 2, 2) };
        // Focus is taken back from the button first, so the keys OnKey handles reach the canvas
        // afterwards.
        scale.Click += (_, _) => { Focus(); _vm?.ScaleCommand.Execute(null); };
        var array = new Button { Content = Loc.Get("Ui_GorbeMentiKiosztas"), ToolTip = Loc.Get("Ui_GorbeMentiKiosztasTip"), Margin = new Thickness(2) };
        array.Click += (_, _) => { Focus(); _vm?.CurveArrayCommand.Execute(null); };
        host.Children.Add(scale);
        host.Children.Add(array);
        // The layer panel is built only if a view model is already attached when the toolbar is
        // filled.
        if (_vm != null) BuildLayerPanel(host, _vm);
    }

    /// <summary>
    /// The layers, each with its visibility box; a click on one makes it the active layer. Below
    /// them a name box with add, and delete for the active layer.
    /// </summary>
    private static void BuildLayerPanel(Panel host, CadViewModel vm)
    {
        // Item template for one row: a check box bound to IsVisible, followed by the layer name.
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var shown = new FrameworkElementFactory(typeof(CheckBox));
        shown.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(LayerDefinition.IsVisible)));
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(LayerDefinition.Name)));
        row.AppendChild(shown);
        row.AppendChild(name);
        var list = new ListBox
        {
            ItemsSource = vm.Layers, SelectedValuePath = nameof(LayerDefinition.Name), MaxHeight = 160,
            ItemTemplate = new DataTemplate { VisualTree = row },
        };
        // One way only: a list emptied for a moment (undo, project load) must not clear the active layer.
        list.SetBinding(Selector.SelectedValueProperty, new Binding(nameof(CadViewModel.ActiveLayerName)) { Source = vm, Mode = BindingMode.OneWay });
        // Writes the user's choice back to the view model, because the binding above is one-way.
        list.SelectionChanged += (_, _) => { if (list.SelectedItem is LayerDefinition l) vm.ActiveLayerName = l.Name; };
        // After any change to Layers, the selection is set again from ActiveLayerName.
        // SetCurrentValue keeps the one-way binding in place, where a plain SetValue would replace
        // it.
        vm.Layers.CollectionChanged += (_, _) => list.SetCurrentValue(Selector.SelectedValueProperty, vm.ActiveLayerName);
        var newName = new TextBox { Text = Loc.Get("Ui_UjReteg"), Margin = new Thickness(2) };
        var add = new Button { Content = Loc.Get("Ui_RetegHozzaadas"), Margin = new Thickness(2) };
        // Blank or whitespace-only names are ignored, and every new layer gets the same fixed
        // colour.
        add.Click += (_, _) => { if (newName.Text.Trim() is { Length: > 0 } n) vm.AddLayer(n, "#A6E3A1"); };
        var del = new Button { Content = Loc.Get("Ui_RetegTorles"), Margin = new Thickness(2) };
        del.Click += (_, _) =>
        {
            string active = vm.ActiveLayerName;
            // Layer "0" is never deleted.
            if (active == "0") return;
            int count = vm.Entities.Count(e => e.Layer == active);
            // An empty layer goes straight to DeleteLayer with true. Otherwise Yes passes true, No
            // passes false, and Cancel keeps the layer.
            var answer = count == 0 ? MessageBoxResult.Yes : MessageBox.Show(Loc.Format("Ui_RetegTorlesKerdes", active, count),
                Loc.Get("Ui_RetegTorles"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Cancel) vm.DeleteLayer(active, answer == MessageBoxResult.Yes);
        };
        var panel = new StackPanel();
        foreach (var c in new UIElement[] { list, newName, add, del }) panel.Children.Add(c);
        host.Children.Add(new GroupBox { Header = Loc.Get("Ui_Retegek"), Content = panel, Margin = new Thickness(2, 8, 2, 2) });
    }

    // ------------------------------------------------------------------
    // View transform (drawing mm, Y up ↔ screen pixels, Y down)
    // ------------------------------------------------------------------

    private Point ToScreen(CadPoint p) => new(p.X * _scale + _offX, -p.Y * _scale + _offY);
    /// <summary>
    /// Inverse of ToScreen, with Y negated. With scale 2 and offset (20, 580), the point (10, 5)
    /// maps to (40, 570), and ToWorld maps it back to (10, 5).
    /// </summary>
    private CadPoint ToWorld(Point p) => new((p.X - _offX) / _scale, -(p.Y - _offY) / _scale);

    // ------------------------------------------------------------------
    // Drawing
    // ------------------------------------------------------------------

    protected override void OnRender(DrawingContext dc)
    {
        // On the first render the origin is placed 20 px from the left and bottom edges.
        if (double.IsNaN(_offX)) { _offX = 20; _offY = ActualHeight - 20; }
        // The filled background also makes the whole area take mouse input.
        dc.DrawRectangle(BackBrush, null, new Rect(0, 0, ActualWidth, ActualHeight));
        // The two axes pass through the drawing origin.
        dc.DrawLine(AxisPen, new Point(0, _offY), new Point(ActualWidth, _offY));
        dc.DrawLine(AxisPen, new Point(_offX, 0), new Point(_offX, ActualHeight));
        if (_vm == null) return;
        foreach (var e in _vm.Entities)
        {
            if (!IsShown(e)) continue;
            var layer = _vm.Layers.FirstOrDefault(l => l.Name == e.Layer);
            // Selected entities always use the orange pen. An entity whose layer is not found gets
            // the default colour with a solid line.
            DrawEntity(dc, e, _vm.Selection.Contains(e) ? SelectedPen : LayerPen(layer?.Color ?? "#89B4FA", layer?.IsDashed == true));
        }
        // The entity being drawn, with the cursor as its last point.
        if (BuildEntity(withMouse: true) is { } preview) DrawEntity(dc, preview, PreviewPen);
        foreach (var e in _vm.PreviewEntities) DrawEntity(dc, e, PreviewPen);
        if (_vm.PickPrompt is { } prompt)
            dc.DrawText(new FormattedText(prompt, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 13, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(8, 8));
        // Grips are drawn only with the Select tool, which is the only tool that can drag them.
        if (_tool == Tool.Select)
            foreach (var g in _vm.Selection.Where(IsShown).SelectMany(e => e.GetGrips()).Select(ToScreen))
                dc.DrawRectangle(Brushes.White, null, new Rect(g.X - 3, g.Y - 3, 6, 6));
        DrawConstraintBadges(dc);
    }

    /// <summary>
    /// Draws each constraint's label at its display position when its entities are shown; labels
    /// falling on the same spot are stacked downwards.
    /// </summary>
    private void DrawConstraintBadges(DrawingContext dc)
    {
        // Number of labels already drawn at each whole-pixel position.
        var stacked = new Dictionary<(int, int), int>();
        double dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (var c in _vm!.Constraints)
        {
            // A constraint is skipped when any of its entities is missing or hidden.
            if (!ConstraintSolver.EntityIds(c).All(id => _vm.Entities.FirstOrDefault(e => e.Id == id) is { } e && IsShown(e))) continue;
            var p = ToScreen(c.GetDisplayPosition(_vm.Entities));
            var key = ((int)p.X, (int)p.Y);
            stacked[key] = stacked.GetValueOrDefault(key) + 1;
            var text = new FormattedText(c.Label, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, BadgeBrush, dip);
            // Each further label at the same pixel moves down 13 px; the third one is drawn at p.Y
            // + 2 + 26.
            dc.DrawText(text, new Point(p.X + 4, p.Y + 2 + (stacked[key] - 1) * 13));
        }
    }

    /// <summary>
    /// All three must hold: the entity's own visibility, its layer's visibility, and being on the
    /// active sketch plane.
    /// </summary>
    private bool IsShown(CadEntity e) => e.IsVisible && _vm!.IsLayerVisible(e.Layer) && _vm.IsOnActivePlane(e);

    private static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    private Pen LayerPen(string color, bool dashed)
    {
        if (_pens.TryGetValue((color, dashed), out var pen)) return pen;
        Brush brush;
        // An unparsable colour string falls back to LightBlue, and that pen is cached under the
        // same key.
        try { brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); }
        catch (FormatException) { brush = Brushes.LightBlue; }
        pen = new Pen(brush, 1.2);
        if (dashed) pen.DashStyle = DashStyles.Dash;
        return _pens[(color, dashed)] = Frozen(pen);
    }

    /// <summary>Draws the entity's outline as the model gives it: strokes, pieces or its flattened chain.</summary>
    private void DrawEntity(DrawingContext dc, CadEntity e, Pen pen)
    {
        switch (e)
        {
            case CadPointEntity pt:
                var c = ToScreen(pt.Position);
                dc.DrawLine(pen, new Point(c.X - 4, c.Y), new Point(c.X + 4, c.Y));
                dc.DrawLine(pen, new Point(c.X, c.Y - 4), new Point(c.X, c.Y + 4));
                break;
            case CadText t:
                foreach (var s in t.GetWorldStrokes()) DrawChain(dc, pen, s, t.IsOutlineFont);
                break;
            case CadDimension d:
                foreach (var g in d.GetGeometry()) DrawChain(dc, pen, g, false);
                break;
            case CadImage img:
                DrawChain(dc, pen, img.WorldCorners(), true);
                break;
            default:
                // When Flatten returns null, nothing is drawn for the entity.
                if (CadBoolean2D.Flatten(e) is { } pts) DrawChain(dc, pen, pts, e.IsClosedShape());
                break;
        }
    }

    private void DrawChain(DrawingContext dc, Pen pen, IReadOnlyList<CadPoint> pts, bool closed)
    {
        // A chain of fewer than two points has nothing to stroke.
        if (pts.Count < 2) return;
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            // The figure is not filled, and it is closed only for closed shapes.
            ctx.BeginFigure(ToScreen(pts[0]), false, closed);
            ctx.PolyLineTo(pts.Skip(1).Select(ToScreen).ToList(), true, false);
        }
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }

    // ------------------------------------------------------------------
    // Drawing tools
    // ------------------------------------------------------------------

    /// <summary>
    /// The entity the clicked points (and, for the preview, the cursor) make; null while too few
    /// points are given. Arc: centre, start (sets the radius), end, counter-clockwise. Curve: the
    /// points it passes through.
    /// </summary>
    private CadEntity? BuildEntity(bool withMouse)
    {
        if (_tool == Tool.Select || _pending.Count == 0) return null;
        // With the preview, the cursor is appended as one extra point, so one click is enough to
        // show a line.
        var p = withMouse ? _pending.Append(_mouse).ToList() : _pending;
        // Angle of a point around the first clicked point, which is the arc centre.
        double Ang(CadPoint a) => Math.Atan2(a.Y - p[0].Y, a.X - p[0].X);
        // An arc with two points shows its radius as a line. This happens only in the preview,
        // because ToolClick waits for three points. Example: centre (0,0), start (10,0), end
        // (0,10) gives radius 10 and angles 0 to π/2.
        return _tool switch
        {
            Tool.Line when p.Count >= 2 => new CadLine(p[0], p[1]),
            Tool.Rectangle when p.Count >= 2 => new CadRectangle(p[0], p[1]),
            Tool.Circle when p.Count >= 2 => new CadCircle(p[0], p[0].DistanceTo(p[1])),
            Tool.Arc when p.Count == 2 => new CadLine(p[0], p[1]),
            Tool.Arc when p.Count >= 3 => new CadArc(p[0], p[0].DistanceTo(p[1]), Ang(p[1]), Ang(p[2])),
            Tool.Polyline when p.Count >= 2 => new CadPolyline(p),
            Tool.Curve when p.Count >= 2 => new CadCurve(p),
            _ => null,
        };
    }

    /// <summary>Puts a new entity on the active layer and sketch plane, after an undo step.</summary>
    private void AddEntity(CadEntity e)
    {
        if (_vm == null) return;
        // The undo step is taken before the change, so undo returns to the state before the add.
        _vm.PushUndo();
        e.Layer = _vm.ActiveLayerName;
        e.PlaneId = _vm.ActivePlaneId;
        _vm.Entities.Add(e);
    }

    private void ToolClick(CadPoint p, int clickCount)
    {
        switch (_tool)
        {
            case Tool.Point:
                AddEntity(new CadPointEntity(p));
                return;
            case Tool.Text:
                var dlg = new Views.TextInputDialog { Owner = Window.GetWindow(this) };
                // A cancelled dialog or empty text adds nothing.
                if (dlg.ShowDialog() == true && dlg.EnteredText.Length > 0)
                    AddEntity(new CadText(p, dlg.EnteredText, dlg.TextHeight)
                    { IsOutlineFont = dlg.IsOutlineFont, LetterSpacing = dlg.LetterSpacing, ArcRadius = dlg.ArcRadius });
                return;
            // A double click arrives as a press with ClickCount 1 followed by one with ClickCount
            // 2. The second press builds the chain from _pending only; with fewer than two points
            // nothing is added, and the list is cleared either way.
            case Tool.Polyline or Tool.Curve:
                // The first click of the double click has placed the last point.
                if (clickCount >= 2)
                {
                    if (BuildEntity(withMouse: false) is { } chain) AddEntity(chain);
                    _pending.Clear();
                }
                else _pending.Add(p);
                return;
        }
        // The second press of a double click is ignored here, so it adds no duplicate point.
        if (clickCount >= 2) return;
        _pending.Add(p);
        // An arc needs centre, start and end; line, rectangle and circle need two points.
        int needed = _tool == Tool.Arc ? 3 : 2;
        if (_pending.Count < needed) return;
        var e = BuildEntity(withMouse: false);
        // Points are cleared before the add, so the next click starts a new entity.
        _pending.Clear();
        if (e != null) AddEntity(e);
    }

    // ------------------------------------------------------------------
    // Selection and editing
    // ------------------------------------------------------------------

    /// <summary>
    /// The shown entity nearest to <paramref name="p"/> within the pick distance: the tolerance is
    /// halved while some entity still hits, and the last drawn of those hits wins.
    /// </summary>
    private CadEntity? Pick(CadPoint p)
    {
        // The pick distance in millimetres: 5 px at scale 2 gives 2.5 mm. The loop tries tol,
        // tol/2 and so on down to tol/32, which is six rounds at most.
        double tol = PickPixels / _scale;
        CadEntity? best = null;
        var shown = _vm!.Entities.Where(IsShown).ToList();
        for (double t = tol; t > tol / 64; t /= 2)
        {
            // The last entity in Entities order is the one drawn on top.
            var hit = shown.LastOrDefault(e => e.HitTest(p, t));
            // When a smaller tolerance hits nothing, the hit from the previous, larger tolerance
            // is kept.
            if (hit == null) break;
            best = hit;
        }
        return best;
    }

    /// <summary>The grip of a shown selected entity within the pick distance of screen point <paramref name="pos"/>.</summary>
    private (CadEntity, int)? PickGrip(Point pos)
    {
        foreach (var e in _vm!.Selection.Where(IsShown))
        {
            var grips = e.GetGrips();
            for (int i = 0; i < grips.Count; i++)
                if ((ToScreen(grips[i]) - pos).Length <= PickPixels) return (e, i);
        }
        return null;
    }

    private void SelectClick(CadPoint p)
    {
        var vm = _vm!;
        var hit = Pick(p);
        // Shift or Ctrl toggles the clicked entity instead of replacing the selection.
        bool add = (Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0;
        // Without a modifier, a click on empty space clears the selection.
        if (!add) vm.ClearSelection();
        if (hit != null)
        {
            if (add && vm.Selection.Contains(hit)) { hit.IsSelected = false; vm.Selection.Remove(hit); }
            else if (!vm.Selection.Contains(hit)) { hit.IsSelected = true; vm.Selection.Add(hit); }
        }
        vm.RaiseInvalidate();
    }

    private void DeleteSelection()
    {
        if (_vm == null || _vm.Selection.Count == 0) return;
        _vm.PushUndo();
        foreach (var e in _vm.Selection.ToList()) _vm.Entities.Remove(e);
        _vm.ClearSelection();
    }

    // ------------------------------------------------------------------
    // Input
    // ------------------------------------------------------------------

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        var pos = e.GetPosition(this);
        if (_vm?.PickPrompt != null && e.ChangedButton is MouseButton.Left or MouseButton.Right)
        {
            // A command's pick takes the clicks: left picks, right goes on.
            var w = ToWorld(pos);
            // The view model receives both the world point and the entity picked there, which may
            // be null.
            if (e.ChangedButton == MouseButton.Left) _vm.PickClick(w, Pick(w));
            else _vm.PickNext();
        }
        else if (e.ChangedButton is MouseButton.Middle or MouseButton.Right)
        {
            _panFrom = pos;
            CaptureMouse();
        }
        else if (e.ChangedButton == MouseButton.Left && _vm != null)
        {
            // A grip of the selection under the cursor starts a drag, as one undo step; Ctrl/Shift clicks toggle the selection.
            _grip = _tool == Tool.Select && (Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) == 0 ? PickGrip(pos) : null;
            // One undo step covers the whole drag. Capturing the mouse keeps moves and the release
            // coming to the canvas outside its bounds.
            if (_grip != null) { _vm.PushUndo(); CaptureMouse(); }
            else if (_tool == Tool.Select) SelectClick(ToWorld(pos));
            else ToolClick(ToWorld(pos), e.ClickCount);
            InvalidateVisual();
        }
        // Every press is marked handled, whatever the button.
        e.Handled = true;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (_panFrom != null && e.ChangedButton is MouseButton.Middle or MouseButton.Right)
        {
            _panFrom = null;
            ReleaseMouseCapture();
            e.Handled = true;
        }
        else if (_grip != null && e.ChangedButton == MouseButton.Left)
        {
            _grip = null;
            ReleaseMouseCapture();
            e.Handled = true;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var pos = e.GetPosition(this);
        if (_panFrom is { } from)
        {
            // The view moves by the delta since the last move event, and that position becomes the
            // new start point.
            _offX += pos.X - from.X;
            _offY += pos.Y - from.Y;
            _panFrom = pos;
            InvalidateVisual();
        }
        // Computed after panning, so it uses the new offsets.
        _mouse = ToWorld(pos);
        _vm?.PickMove(_mouse);
        if (_grip is { } g && e.LeftButton == MouseButtonState.Pressed)
        {
            // The grip follows the cursor only while the left button is still held.
            g.Entity.MoveGrip(g.Index, _mouse);
            _vm!.RaiseInvalidate();
        }
        // While an entity is being drawn, each move redraws its preview.
        if (_pending.Count > 0) InvalidateVisual();
    }

    /// <summary>Zooms by 1.2 per wheel notch, keeping the drawing point under the cursor in place.</summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        var pos = e.GetPosition(this);
        var w = ToWorld(pos);
        // One notch is a Delta of 120, so the factor is 1.2 per notch: scale 2 becomes 2.4. The
        // result is clamped to 1e-3..1e4 px/mm.
        _scale = Math.Clamp(_scale * Math.Pow(1.2, e.Delta / 120.0), 1e-3, 1e4);
        // Offsets are solved from ToScreen, so the point w stays under the cursor: pos.X =
        // w.X·scale + offX.
        _offX = pos.X - w.X * _scale;
        _offY = pos.Y + w.Y * _scale;
        InvalidateVisual();
        e.Handled = true;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Enter moves a command's pick to its next step only while a prompt is shown.
        if (e.Key == Key.Enter && _vm?.PickPrompt != null) { _vm.PickNext(); e.Handled = true; }
        else if (e.Key == Key.Escape)
        {
            // Esc cancels any pick, drops the pending points and returns to Select. Checking the
            // radio button runs its Checked handler; without a toolbar the tool is set directly.
            _vm?.PickCancel();
            _pending.Clear();
            if (_toolButtons.TryGetValue(Tool.Select, out var rb)) rb.IsChecked = true;
            else _tool = Tool.Select;
            InvalidateVisual();
        }
        else if (e.Key == Key.Delete) { DeleteSelection(); e.Handled = true; }
        else if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Control) != 0) { _vm?.Undo(); e.Handled = true; }
    }
}
