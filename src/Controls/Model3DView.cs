/*
 * Draws a Cad3DViewModel's state as WPF 3D geometry and turns mouse input on the view into camera
 * moves, sculpt strokes and tool calls. Each kind of content has its own ModelVisual3D, so a
 * view-model event rebuilds only that layer. Attach subscribes to the events and then replays the
 * current state. The camera orbits _target by yaw, pitch and distance, and SyncCamera turns those
 * into camera position and direction. Fit sets the camera and _lineWidth the first time a
 * non-empty mesh appears, and Ray and Screen map pixels to world rays and back using the same
 * horizontal field of view.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using CncController.Models.Cad3D;
using CncController.Models.Cam;
using CncController.ViewModels;

namespace CncController.Controls;

/// <summary>
/// The 3D modeller's viewport: shows the built (or imported) mesh, the relief, the sketch
/// plane's loops, the CAD overlay and the 3D curves of its <see cref="Cad3DViewModel"/> (the
/// DataContext). Left drag orbits, right/middle drag pans, the wheel zooms; in sculpt mode the
/// left drag sends the mouse ray to <see cref="Cad3DViewModel.SculptAt"/>. The sketch tools, the
/// pull and the picks of CAD entities and 3D curves are in Model3DView.Input.cs.
/// </summary>
public partial class Model3DView : Border
{
    /// <summary>
    /// The viewport takes no mouse hits, so mouse events go to the Border itself.
    /// </summary>
    private readonly Viewport3D _viewport = new() { ClipToBounds = true, IsHitTestVisible = false };
    /// <summary>
    /// WPF's FieldOfView is horizontal, which Ray, Screen, Fit and the pan scale all assume; the
    /// far plane at 1e6 keeps large parts from being clipped.
    /// </summary>
    private readonly PerspectiveCamera _camera = new() { FieldOfView = 45, NearPlaneDistance = 0.1, FarPlaneDistance = 1e6 };
    /// <summary>
    /// One visual per layer, so replacing one layer's Content leaves the others untouched.
    /// </summary>
    private readonly ModelVisual3D _meshVisual = new();
    private readonly ModelVisual3D _reliefVisual = new();
    private readonly ModelVisual3D _sketchVisual = new();
    private readonly ModelVisual3D _pinnedVisual = new();
    private readonly ModelVisual3D _overlayVisual = new();
    private readonly ModelVisual3D _curvesVisual = new();
    private readonly ModelVisual3D _previewVisual = new();
    /// <summary>World polylines of the CAD overlay and of the 3D curves, by their index in the view model.</summary>
    private readonly List<Point3D[]> _overlayLines = new(), _curveLines = new();
    private Cad3DViewModel? _vm;
    /// <summary>
    /// Set once a non-empty mesh or relief is shown; Fit only runs when this is false, so later
    /// rebuilds keep the user's camera.
    /// </summary>
    private bool _hasMesh;
    /// <summary>The last mesh and relief shown, drawn again when the texture is switched.</summary>
    private StlModel? _mesh, _relief;
    /// <summary>The last texture decoded, kept while the sculpted relief is published again and again.</summary>
    private (byte[] Bytes, BitmapFrame Image)? _texture;
    private Point3D _target;
    /// <summary>
    /// Orbit state: yaw turns about world Z and pitch is elevation in radians. Pitch −0.6 gives a
    /// forward Z of sin(−0.6) ≈ −0.56, so the start view looks down. _lineWidth is in world units
    /// and is resized by Fit.
    /// </summary>
    private double _yaw = -Math.PI / 3, _pitch = -0.6, _distance = 200, _lineWidth = 0.3;
    /// <summary>
    /// Pixel of the previous mouse event; drag deltas are measured from it.
    /// </summary>
    private Point _last;
    private bool _orbit, _pan, _sculpt;

    public Model3DView()
    {
        // A non-null Background makes empty areas of the Border hit-testable, so drags start
        // anywhere.
        Background = Brushes.WhiteSmoke;
        ClipToBounds = true;
        _viewport.Camera = _camera;
        var lights = new Model3DGroup();
        lights.Children.Add(new AmbientLight(Color.FromRgb(80, 80, 88)));
        lights.Children.Add(new DirectionalLight(Color.FromRgb(200, 200, 200), new Vector3D(-0.5, -0.4, -0.8)));
        // The second light points roughly opposite the first, so faces turned away from the main
        // light are not black.
        lights.Children.Add(new DirectionalLight(Color.FromRgb(90, 90, 100), new Vector3D(0.6, 0.5, 0.3)));
        _viewport.Children.Add(new ModelVisual3D { Content = lights });
        _viewport.Children.Add(_meshVisual);
        _viewport.Children.Add(_reliefVisual);
        _viewport.Children.Add(_sketchVisual);
        _viewport.Children.Add(_pinnedVisual);
        _viewport.Children.Add(_overlayVisual);
        _viewport.Children.Add(_curvesVisual);
        _viewport.Children.Add(_previewVisual);
        // The 2D canvas over the viewport takes no hits either, so it never steals the mouse.
        var canvas = new Canvas { IsHitTestVisible = false };
        canvas.Children.Add(_boxRect);
        Child = new Grid { Children = { _viewport, canvas } };
        Focusable = true;
        // handledEventsToo lets OnKey see keys that a child already marked handled.
        AddHandler(KeyDownEvent, new KeyEventHandler(OnKey), handledEventsToo: true);
        // Places the camera from the default orbit before any mesh arrives.
        SyncCamera();
        // A DataContext that is not a Cad3DViewModel only detaches the old one.
        DataContextChanged += (_, e) => Attach(e.NewValue as Cad3DViewModel);
    }

    private void Attach(Cad3DViewModel? vm)
    {
        if (_vm != null)
        {
            // Unsubscribing keeps an old view model from driving this view after a DataContext
            // swap.
            _vm.MeshGenerated -= OnMesh;
            _vm.ReliefMeshChanged -= OnRelief;
            _vm.SculptModeChanged -= OnSculptMode;
            _vm.SketchChanged -= OnSketch;
            _vm.PinnedChanged -= OnPinned;
            _vm.ShowTextureChanged -= OnShowTexture;
            _vm.CadOverlayChanged -= OnCadOverlay;
            _vm.Curves3DChanged -= OnCurves;
            _vm.SketchToolChanged -= OnSketchTool;
        }
        _vm = vm;
        if (vm == null) return;
        vm.MeshGenerated += OnMesh;
        vm.ReliefMeshChanged += OnRelief;
        vm.SculptModeChanged += OnSculptMode;
        vm.SketchChanged += OnSketch;
        vm.PinnedChanged += OnPinned;
        vm.ShowTextureChanged += OnShowTexture;
        vm.CadOverlayChanged += OnCadOverlay;
        vm.Curves3DChanged += OnCurves;
        vm.SketchToolChanged += OnSketchTool;
        // What was published before the view existed.
        OnMesh(vm.Tree.ResultMesh(out _));
        // The relief is drawn only in sculpt mode, matching OnSculptMode, which clears it on
        // leaving.
        if (vm.SculptMode && vm.Relief != null) OnRelief(vm.Relief.ToMesh("Relief"));
        OnSketch(vm.WorkPlane, vm.SketchLoops);
        OnCadOverlay(vm.CadOverlay);
        OnCurves(vm.Curves3D);
    }

    private void OnMesh(StlModel? mesh)
    {
        _mesh = mesh;
        // ToModel returns null for a null or empty mesh, which clears this layer.
        _meshVisual.Content = ToModel(mesh, Color.FromRgb(170, 180, 200));
        // The fit test runs before _hasMesh is updated. For example, empty → A fits, A → B keeps
        // the camera, and B → null → C fits again.
        if (mesh != null && mesh.Triangles.Count > 0 && !_hasMesh) Fit(mesh);
        _hasMesh = mesh != null && mesh.Triangles.Count > 0;
    }

    private void OnRelief(StlModel mesh)
    {
        _relief = mesh;
        _reliefVisual.Content = ToModel(mesh, Color.FromRgb(210, 190, 150));
        // A relief fits the camera only when no mesh is shown, then counts as the shown mesh.
        if (!_hasMesh && mesh.Triangles.Count > 0) { Fit(mesh); _hasMesh = true; }
    }

    /// <summary>Leaving sculpt mode publishes the relief as the mesh itself, so its own visual goes.</summary>
    private void OnSculptMode(bool on)
    {
        if (!on) _reliefVisual.Content = null;
    }

    private void OnShowTexture(bool on)
    {
        // Rebuilds from the cached models so ToModel picks up the new ShowTexture value.
        OnMesh(_mesh);
        // The relief is rebuilt only while its visual has content, so a relief hidden by leaving
        // sculpt mode stays hidden.
        if (_reliefVisual.Content != null && _relief != null) OnRelief(_relief);
    }

    private void OnSketch(double[]? frame, IReadOnlyList<double[]> loops)
    {
        // A null frame means the sketch lies on WorldFrame.
        var f = frame ?? WorldFrame;
        var lines = new List<Point3D[]>();
        foreach (var uv in loops) lines.Add(PlanePoints(f, uv, true));
        _sketchVisual.Content = LinesModel(lines, Colors.OrangeRed);
    }

    /// <summary>The sketch's open paths (and any other pinned curves), each on its own plane.</summary>
    private void OnPinned(IReadOnlyList<PinnedSketch> pinned)
    {
        var lines = new List<Point3D[]>();
        foreach (var p in pinned)
            foreach (var uv in p.Loops) lines.Add(PlanePoints(p.Frame, uv, !p.Open));
        _pinnedVisual.Content = LinesModel(lines, Colors.OrangeRed);
    }

    private void OnCadOverlay(IReadOnlyList<CadOverlayItem> items)
    {
        _overlayLines.Clear();
        foreach (var it in items)
            _overlayLines.Add(it.Frame.Length >= 9 ? PlanePoints(it.Frame, it.Points, it.Closed) : []);
        _overlayVisual.Content = TwoColourLines(_overlayLines, i => items[i].Selected, Colors.SteelBlue);
    }

    private void OnCurves(IReadOnlyList<double[]> curves)
    {
        _curveLines.Clear();
        foreach (var c in curves)
        {
            // Flat x,y,z triples; a trailing 1 or 2 values are dropped by the integer division.
            var pts = new Point3D[c.Length / 3];
            for (int i = 0; i < pts.Length; i++) pts[i] = new Point3D(c[3 * i], c[3 * i + 1], c[3 * i + 2]);
            _curveLines.Add(pts);
        }
        // Selection is read when the lines are built, so this layer changes only when OnCurves
        // runs again.
        _curvesVisual.Content = TwoColourLines(_curveLines, i => _vm?.SelectedCurves3D.Contains(i) == true, Colors.DarkGreen);
    }

    /// <summary>The lines in <paramref name="color"/>, the selected ones in orange.</summary>
    private Model3DGroup TwoColourLines(List<Point3D[]> lines, Func<int, bool> selected, Color color)
    {
        var group = new Model3DGroup();
        // Two passes, unselected then selected, each as one single-colour model. A pass with no
        // drawable segment gives null and is skipped.
        foreach (var (sel, c) in new[] { (false, color), (true, Colors.DarkOrange) })
            if (LinesModel(lines.Where((_, i) => selected(i) == sel).ToList(), c) is { } m) group.Children.Add(m);
        return group;
    }

    /// <summary>Flat u,v pairs on a frame [origin, normal, x axis] (y = n × x) as world points.</summary>
    private static Point3D[] PlanePoints(double[] f, double[] uv, bool closed)
    {
        var o = new Point3D(f[0], f[1], f[2]);
        var n = new Vector3D(f[3], f[4], f[5]);
        var x = new Vector3D(f[6], f[7], f[8]);
        // With n = (0,0,1) and x = (1,0,0), y = (0,1,0). The axes are not normalised, so u,v scale
        // with their lengths.
        var y = Vector3D.CrossProduct(n, x);
        int count = uv.Length / 2;
        // Closed loops of 3 or more points repeat the first point: 4 u,v pairs give 5 world
        // points. Two points stay a single segment.
        var pts = new Point3D[closed && count > 2 ? count + 1 : count];
        for (int i = 0; i < pts.Length; i++)
        {
            // The modulo wraps the extra closing index back to point 0.
            int k = i % count;
            pts[i] = o + x * uv[2 * k] + y * uv[2 * k + 1];
        }
        return pts;
    }

    /// <summary>
    /// The mesh in <paramref name="color"/>, or with its texture while the view model shows
    /// textures: the image lies on <see cref="StlModel.TextureRect"/> seen from above, after
    /// <see cref="StlModel.TextureMatrix"/>.
    /// </summary>
    private GeometryModel3D? ToModel(StlModel? mesh, Color color)
    {
        if (mesh == null || mesh.Triangles.Count == 0) return null;
        int tc = mesh.Triangles.Count;
        var positions = new Point3DCollection(tc * 3);
        var normals = new Vector3DCollection(tc * 3);
        var idx = new Int32Collection(tc * 3);
        foreach (var t in mesh.Triangles)
        {
            // Flat shading: each triangle gets three unshared vertices with its winding normal. A
            // degenerate triangle falls back to its stored normal, and a zero one is left
            // unnormalised.
            var n = Vector3D.CrossProduct(t.V1 - t.V0, t.V2 - t.V0);
            if (n.LengthSquared < 1e-18) n = t.Normal;
            if (n.LengthSquared > 1e-18) n.Normalize();
            int b = positions.Count;
            positions.Add(t.V0); positions.Add(t.V1); positions.Add(t.V2);
            normals.Add(n); normals.Add(n); normals.Add(n);
            idx.Add(b); idx.Add(b + 1); idx.Add(b + 2);
        }
        var geom = new MeshGeometry3D { Positions = positions, Normals = normals, TriangleIndices = idx };
        Brush brush = new SolidColorBrush(color);
        // The texture is used only when textures are shown, the mesh has image bytes and its rect
        // has positive size.
        if (_vm?.ShowTexture == true && mesh.TextureImage is { } bytes && mesh.TextureRect is { Width: > 0, Height: > 0 } r)
        {
            // Each vertex goes through TextureMatrix and is projected straight down, ignoring Z.
            // With r = (0,0,100,50), the point (25,50) gives u = 0.25 and v = 0, so the image's
            // top edge lies at r.Bottom.
            foreach (var p in positions.Select(mesh.TextureMatrix.Transform))
                geom.TextureCoordinates.Add(new Point((p.X - r.X) / r.Width, (r.Bottom - p.Y) / r.Height));
            // The decoded image is reused while the same byte array (compared by reference) comes
            // back, so repeated relief publishes skip decoding.
            if (_texture?.Bytes != bytes) _texture = (bytes, BitmapFrame.Create(new MemoryStream(bytes), BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
            // Absolute viewport units make the 0..1 coordinates above apply as they are, rather
            // than being stretched to their own bounding box.
            brush = new ImageBrush(_texture.Value.Image) { ViewportUnits = BrushMappingMode.Absolute };
        }
        geom.Freeze();
        var mat = new DiffuseMaterial(brush);
        // The same back material draws faces seen from behind or with reversed winding.
        return new GeometryModel3D(geom, mat) { BackMaterial = mat };
    }

    /// <summary>Polylines as thin crossed quads (two per segment), drawn in one flat colour.</summary>
    private GeometryModel3D? LinesModel(List<Point3D[]> lines, Color color)
    {
        var positions = new Point3DCollection();
        var idx = new Int32Collection();
        // Each segment becomes two crossed quads of width _lineWidth, so it stays visible from any
        // side.
        double h = _lineWidth / 2;
        foreach (var pts in lines)
            for (int i = 0; i + 1 < pts.Length; i++)
            {
                var a = pts[i];
                var b = pts[i + 1];
                var d = b - a;
                // Zero-length segments have no direction and are skipped.
                if (d.LengthSquared < 1e-18) continue;
                d.Normalize();
                // The reference axis is Z unless the segment is nearly vertical (|d.Z| ≥ 0.9), so
                // the cross product never collapses. For d = (0,0,1), X is used: p1 = (0,1,0) and
                // p2 = (−1,0,0).
                var p1 = Vector3D.CrossProduct(d, Math.Abs(d.Z) < 0.9 ? new Vector3D(0, 0, 1) : new Vector3D(1, 0, 0));
                p1.Normalize();
                var p2 = Vector3D.CrossProduct(d, p1);
                foreach (var p in new[] { p1 * h, p2 * h })
                {
                    int k = positions.Count;
                    // Corners a−p, a+p, b+p, b−p are split into triangles (k,k+1,k+2) and
                    // (k,k+2,k+3).
                    positions.Add(a - p); positions.Add(a + p); positions.Add(b + p); positions.Add(b - p);
                    idx.Add(k); idx.Add(k + 1); idx.Add(k + 2);
                    idx.Add(k); idx.Add(k + 2); idx.Add(k + 3);
                }
            }
        if (positions.Count == 0) return null;
        var geom = new MeshGeometry3D { Positions = positions, TriangleIndices = idx };
        geom.Freeze();
        // An emissive material keeps the line colour the same under any lighting.
        var mat = new EmissiveMaterial(new SolidColorBrush(color));
        return new GeometryModel3D(geom, mat) { BackMaterial = mat };
    }

    /// <summary>Aims the camera at the mesh's bounds and sizes the lines to them.</summary>
    private void Fit(StlModel mesh)
    {
        mesh.RecomputeBounds();
        _target = mesh.Min + (mesh.Max - mesh.Min) / 2;
        // Half the bounding-box diagonal, at least 1, so tiny or flat meshes still get a usable
        // distance.
        double r = Math.Max((mesh.Max - mesh.Min).Length / 2, 1);
        // Fits a sphere of radius r into the horizontal half-angle with 20% margin: with a 45°
        // view, tan 22.5° ≈ 0.414, so r = 50 gives 50 / 0.414 × 1.2 ≈ 145.
        _distance = r / Math.Tan(_camera.FieldOfView * Math.PI / 360) * 1.2;
        // Lines are 0.4% of the radius wide, at least 0.02: r = 50 gives 0.2.
        _lineWidth = Math.Max(r * 0.004, 0.02);
        SyncCamera();
    }

    /// <summary>
    /// Unit vector; yaw 0 and pitch 0 look along +X.
    /// </summary>
    private Vector3D Forward => new(Math.Cos(_pitch) * Math.Cos(_yaw), Math.Cos(_pitch) * Math.Sin(_yaw), Math.Sin(_pitch));

    private void SyncCamera()
    {
        var fwd = Forward;
        // The camera sits _distance back from the target, so orbit and zoom keep the target
        // centred.
        _camera.Position = _target - fwd * _distance;
        _camera.LookDirection = fwd;
        _camera.UpDirection = new Vector3D(0, 0, 1);
    }

    /// <summary>The camera's forward, right and up unit vectors.</summary>
    private (Vector3D Fwd, Vector3D Right, Vector3D Up) Basis()
    {
        var fwd = Forward;
        // Degenerate only if forward were parallel to Z, which the ±1.55 pitch clamp prevents; up
        // = right × forward.
        var right = Vector3D.CrossProduct(fwd, new Vector3D(0, 0, 1));
        right.Normalize();
        return (fwd, right, Vector3D.CrossProduct(right, fwd));
    }

    /// <summary>The ray from the camera through the pixel <paramref name="p"/> (FieldOfView is horizontal).</summary>
    private (Point3D Origin, Vector3D Dir) Ray(Point p)
    {
        // The floor of 1 avoids dividing by zero before layout.
        double w = Math.Max(ActualWidth, 1), hgt = Math.Max(ActualHeight, 1);
        double t = Math.Tan(_camera.FieldOfView * Math.PI / 360);
        var (fwd, right, up) = Basis();
        // nx runs from −t to t across the width; the vertical extent is t·h/w because the field of
        // view is horizontal. The centre pixel gives nx = ny = 0, a ray straight along forward.
        // The direction is not normalised.
        double nx = (2 * p.X / w - 1) * t, ny = (1 - 2 * p.Y / hgt) * t * hgt / w;
        return (_camera.Position, fwd + right * nx + up * ny);
    }

    /// <summary>The pixel a world point shows at (the inverse of <see cref="Ray"/>); null behind the camera.</summary>
    private Point? Screen(Point3D world)
    {
        double w = Math.Max(ActualWidth, 1), hgt = Math.Max(ActualHeight, 1);
        double t = Math.Tan(_camera.FieldOfView * Math.PI / 360);
        var (fwd, right, up) = Basis();
        var v = world - _camera.Position;
        // Depth along forward; anything nearer than the near plane, including points behind the
        // camera, has no pixel.
        double z = Vector3D.DotProduct(v, fwd);
        if (z < _camera.NearPlaneDistance) return null;
        double nx = Vector3D.DotProduct(v, right) / z, ny = Vector3D.DotProduct(v, up) / z;
        // Solves Ray's formulas for the pixel: px = (nx/t + 1)·w/2, and likewise for y with t·h/w.
        return new Point((nx / t + 1) * w / 2, (1 - ny / (t * hgt / w)) * hgt / 2);
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        _last = _press = e.GetPosition(this);
        // Taking focus sends key presses to OnKey.
        Focus();
        if (e.ChangedButton == MouseButton.Left)
        {
            if (_vm is { SculptMode: true })
            {
                _sculpt = true;
                var (o, d) = Ray(_last);
                // In sculpt mode the press itself sculpts, before any move.
                _vm.SculptAt(o, d);
            }
            else if (!ToolDown(e.ClickCount)) _orbit = true;
        }
        // The right button ends a polyline being drawn (closed; Shift: open).
        else if (e.ChangedButton == MouseButton.Right && _poly.Count > 0)
        {
            FinishPolyline(!Held(ModifierKeys.Shift));
            e.Handled = true;
            // Returns before capture, so no pan starts.
            return;
        }
        else if (e.ChangedButton is MouseButton.Right or MouseButton.Middle) _pan = true;
        else return;
        // Capture keeps drags going outside the control and delivers the release here.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var p = e.GetPosition(this);
        var dx = p.X - _last.X;
        var dy = p.Y - _last.Y;
        _last = p;
        // When flags overlap, sculpt wins over orbit and orbit wins over pan.
        if (_sculpt && _vm != null)
        {
            var (o, d) = Ray(p);
            _vm.SculptAt(o, d);
        }
        else if (_orbit)
        {
            // 0.01 rad per pixel, so a 100-pixel drag turns the view 1 rad.
            _yaw -= dx * 0.01;
            // The ±1.55 limit stays below π/2, where Basis's right vector would collapse.
            _pitch = Math.Clamp(_pitch - dy * 0.01, -1.55, 1.55);
            SyncCamera();
        }
        else if (_pan)
        {
            // World units per pixel at the target's depth, 2·d·tan(fov/2)/width. For d = 145 and
            // width 800: 2·145·0.414/800 ≈ 0.15.
            double px = 2 * _distance * Math.Tan(_camera.FieldOfView * Math.PI / 360) / Math.Max(ActualWidth, 1);
            var (_, right, up) = Basis();
            // The target moves against the drag, so the scene follows the cursor.
            _target += (-right * dx + up * dy) * px;
            SyncCamera();
        }
        else if (_tool || _poly.Count > 0) ToolMove(p);
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (_sculpt && e.ChangedButton == MouseButton.Left) _vm?.EndSculptStroke();
        if (e.ChangedButton == MouseButton.Left)
        {
            // ToolUp runs on every left release, whatever the drag was.
            ToolUp(e.GetPosition(this));
            _orbit = _sculpt = false;
        }
        else _pan = false;
        // Capture stays while another drag is still running, for example releasing right during a
        // left orbit.
        if (!_orbit && !_pan && !_sculpt) ReleaseMouseCapture();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // Losing capture, for example to another window, ends the sculpt stroke just as a release
        // would.
        if (_sculpt) _vm?.EndSculptStroke();
        _orbit = _pan = _sculpt = false;
        EndDrag();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        // Only the sign of Delta counts: each notch moves 10% closer or farther, and 100 → 90 → 99
        // shows the two steps do not cancel. The 0.5 floor keeps the camera from reaching the
        // target.
        _distance = Math.Max(_distance * (e.Delta > 0 ? 0.9 : 1.1), 0.5);
        SyncCamera();
        e.Handled = true;
    }
}
