/*
 * Simulates rotary four-axis milling by carving a radial heightfield of material and draws the
 * result over a 3D view of an optional reference STL. LoadSegments sizes the heightfield and
 * camera from the operation and toolpath, then Reset fills every cell with the stock radius.
 * Playback (OnTick) or RenderFinal feeds segments in order to ApplySegment. ApplySegment
 * interpolates each cutting move and calls Carve, which only ever lowers cells. RenderOverlay
 * turns the heightfield into depth-sorted shaded quads, adds the toolpath and a status line, and
 * draws them above a Viewport3D that holds the lights and the STL mesh. SyncCamera and
 * RenderOverlay derive the same view from the shared yaw, pitch, distance and target fields, which
 * the mouse handlers change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using CncController.Models;
using CncController.Models.Cam;

namespace CncController.Controls
{
    /// <summary>
    /// Simulation view for rotary (4-axis) milling operations.
    /// ─────────────────────────────────────────────────────────────────────────
    ///
    /// Material is held as a radial heightfield R(A, along) around the rotary
    /// axis. Every non-rapid move is interpolated along the part axis and around
    /// A, and the tool removes material from that heightfield. A reference STL is
    /// shown as a retained 3D mesh; the carved body and the toolpath are drawn on
    /// an overlay layer.
    ///
    /// ORIENTATION
    ///   X = along the part axis
    ///   Y,Z = the part cross-section plane
    ///   A = rotation about the part axis
    /// </summary>
    public class MillRotarySimulation3DView : Control
    {
        // ── State ──────────────────────────────────────────────────────────
        private IList<MotionSegment> _segments;
        private ToolDefinition _tool;
        /// <summary>
        /// Index of the next segment to apply. It equals the segment count once the whole program
        /// has been carved, and Play uses that to restart from the beginning.
        /// </summary>
        private int _segIndex;

        // Radial heightfield R(A): _radius[ia, ix], A-major. ia enumerates angle bins,
        // ix enumerates along-axis positions from _minAlong to _maxAlong.
        private float[,] _radius;
        private int _na = 120;          // angle bins  (set from angular step)
        private int _nx = 200;          // along bins   (set from resolution)
        /// <summary>
        /// Value that Reset writes into every heightfield cell. Carve only lowers cells below it.
        /// </summary>
        private double _stockRadius;
        /// <summary>
        /// _minAlong and _maxAlong map along bins to part-axis coordinates through AlongStep. Both
        /// LoadSegments and SetReferenceStl overwrite them.
        /// </summary>
        private double _minAlong;
        private double _maxAlong;
        /// <summary>
        /// Half the tool diameter. LoadSegments falls back to 3 (diameter 6) when the tool is
        /// missing or its diameter is not positive.
        /// </summary>
        private double _toolRadius = 3d;

        // Previous carve position
        private double _lastX, _lastA, _lastRad; private bool _hasLast;

        // 3D state
        private RotaryAxis _axis;
        private StlModel _stl;
        /// <summary>
        /// Position of the rotary axis in the STL's two cross-section coordinates. StlToWorld
        /// subtracts these so the axis lands on the world along-axis line.
        /// </summary>
        private double _centerA, _centerB;
        /// <summary>
        /// Orbit camera: yaw and pitch are in radians and set the view direction, and _distance is
        /// the range back from _target.
        /// </summary>
        private double _yaw = 0.6, _pitch = 0.5; private double _distance = 200d; private Point3D _target;
        private Point _lastMouse; private bool _orbiting;
        /// <summary>
        /// While playing, the timer ticks about every 16 ms, and each tick applies one or more
        /// segments.
        /// </summary>
        private readonly DispatcherTimer _timer; private bool _isPlaying; private double _speedFactor = 8d;
        /// <summary>
        /// The setter rebuilds the mesh. With the value false, BuildStlMesh only clears the visual.
        /// </summary>
        public bool ShowStl
        {
            get { return _showStl; }
            set
            {
                _showStl = value;
                BuildStlMesh();
                SyncCamera();
                Redraw();
            }
        }

        public bool ShowToolpath
        {
            get { return _showToolpath; }
            set
            {
                _showToolpath = value;
                Redraw();
            }
        }

        /// <summary>
        /// Replaces the reference STL and axis placement and refits the camera to the STL bounds.
        /// It overwrites the along range but leaves the current heightfield array as it is.
        /// </summary>
        public void SetReferenceStl(StlModel stl, RotaryAxis axis, double centerA, double centerB)
        {
            _stl = stl; _axis = axis; _centerA = centerA; _centerB = centerB;
            if (stl != null && stl.Triangles.Count > 0)
            {
                double minA, maxA, radial;
                switch (axis)
                {
                    // The radial size is taken from the Max corner only. Example: Max.Y 25 with
                    // centerA 5 and Max.Z 12 with centerB 2 gives max(20, 10) = 20.
                    case RotaryAxis.AxisX: minA = stl.Min.X; maxA = stl.Max.X; radial = Math.Max(Math.Abs(stl.Max.Y - centerA), Math.Abs(stl.Max.Z - centerB)); break;
                    case RotaryAxis.AxisY: minA = stl.Min.Y; maxA = stl.Max.Y; radial = Math.Max(Math.Abs(stl.Max.X - centerA), Math.Abs(stl.Max.Z - centerB)); break;
                    default: minA = stl.Min.Z; maxA = stl.Max.Z; radial = Math.Max(Math.Abs(stl.Max.X - centerA), Math.Abs(stl.Max.Y - centerB)); break;
                }
                _minAlong = minA; _maxAlong = maxA; _target = new Point3D((minA + maxA) / 2d, 0d, 0d);
                // Example: an along length of 40 and a radial size of 10 give extent max(40, 20) =
                // 40, so the distance is 64. The 4 floor keeps tiny parts from putting the camera
                // inside them.
                double extent = Math.Max(maxA - minA, Math.Max(radial, 0.001) * 2d);
                _distance = Math.Max(extent * 1.6, 4d);
            }
            BuildStlMesh(); SyncCamera(); Redraw();
        }

        public bool IsPlaying
        {
            get { return _isPlaying; }
        }
        public bool HasSegments
        {
            get { return _segments != null && _segments.Count > 0; }
        }

        public double SpeedFactor
        {
            get { return _speedFactor; }
            // OnTick rounds this value, and it also applies at least one segment per tick, so
            // values below 1.5 behave like 1.
            set { _speedFactor = Math.Clamp(value, 0.1, 200.0); }
        }

        // 3D scene: Viewport3D owns lights + the reference STL only. The
        // carved body and the toolpath stay on the overlay layer above.
        private readonly Viewport3D _viewport;
        /// <summary>
        /// The near and far planes span 0.05 to 200000, which covers the wheel zoom range of
        /// distance 1 to 5000.
        /// </summary>
        private readonly PerspectiveCamera _camera3d;
        private readonly Model3DGroup _lights = new Model3DGroup();
        private readonly ModelVisual3D _stlVisual = new ModelVisual3D();
        private readonly Grid _root;
        private readonly OverlayElement _overlay;
        private bool _showStl = true;
        private bool _showToolpath = true;
        private GeometryModel3D _stlModel3D;

        public MillRotarySimulation3DView()
        {
            Background = Brushes.Black;
            ClipToBounds = true;           // nothing paints outside the control
            Focusable = true;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _timer.Tick += OnTick;

            _camera3d = new PerspectiveCamera { FieldOfView = 45, NearPlaneDistance = 0.05, FarPlaneDistance = 200000 };
            // Neither child takes hit tests, so mouse input is handled by the control itself.
            _viewport = new Viewport3D { Camera = _camera3d, ClipToBounds = true, IsHitTestVisible = false };
            _lights.Children.Add(new AmbientLight(Color.FromRgb(68, 68, 76)));
            _lights.Children.Add(new DirectionalLight(Color.FromRgb(208, 216, 240), new Vector3D(-0.5, -0.4, -0.8)));
            _viewport.Children.Add(new ModelVisual3D { Content = _lights });
            _viewport.Children.Add(_stlVisual);
            _overlay = new OverlayElement(this) { IsHitTestVisible = false };
            // A Transparent background, unlike a null one, makes the grid hit-testable. Clicks
            // anywhere in the control therefore still reach the orbit handlers.
            _root = new Grid { Background = Brushes.Transparent };
            _root.Children.Add(_viewport);
            _root.Children.Add(_overlay);
            // The grid is the control's single visual and logical child. VisualChildrenCount and
            // GetVisualChild report only this grid.
            AddVisualChild(_root);
            AddLogicalChild(_root);
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }
        /// <summary>
        /// Returns the grid for any index, since the count is always 1.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            return _root;
        }
        protected override Size MeasureOverride(Size constraint)
        {
            _root.Measure(constraint);
            // Returns the whole constraint, so the control takes all the space it is offered.
            return constraint;
        }
        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            _root.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }
        private void Redraw() // the 3D scene is retained; only the overlay needs per-frame drawing
        {
            _overlay?.Redraw();
        }
        private void SyncCamera()
        {
            // Example: yaw 0 and pitch 0 give forward (1, 0, 0), a view along +X. The camera sits
            // _distance behind _target along that vector.
            double cy = Math.Cos(_yaw), sy = Math.Sin(_yaw), cp = Math.Cos(_pitch), sp = Math.Sin(_pitch);
            var fwd = new Vector3D(cp * cy, cp * sy, sp);
            var pos = new Point3D(_target.X - fwd.X * _distance, _target.Y - fwd.Y * _distance, _target.Z - fwd.Z * _distance);
            // Up is fixed to world Z. The pitch clamp in OnMouseMove keeps forward from becoming
            // parallel to it.
            _camera3d.Position = pos; _camera3d.LookDirection = fwd; _camera3d.UpDirection = new Vector3D(0, 0, 1);
            _overlay?.Redraw();
        }

        private void BuildStlMesh()
        {
            // Clearing first means that a hidden, missing or empty STL leaves no stale mesh on
            // screen.
            _stlVisual.Content = null; _stlModel3D = null;
            if (!_showStl || _stl == null || _stl.Triangles.Count == 0) return;
            List<StlModel.Triangle> tris = _stl.Triangles; int tc = tris.Count;
            // Each triangle gets three unshared vertices so every vertex carries its own face
            // normal, which gives flat shading.
            Point3DCollection positions = new Point3DCollection(tc * 3);
            Vector3DCollection normals = new Vector3DCollection(tc * 3); Int32Collection idx = new Int32Collection(tc * 3);
            for (int t = 0; t < tc; t++)
            {
                StlModel.Triangle tri = tris[t];
                Point3D a = StlToWorld(tri.V0), b = StlToWorld(tri.V1), c = StlToWorld(tri.V2);
                positions.Add(a); positions.Add(b); positions.Add(c);
                // The normal follows the winding order a→b→c.
                Vector3D n = Vector3D.CrossProduct(b - a, c - a);
                // Degenerate triangles keep a zero normal instead of normalizing a zero-length
                // vector.
                if (n.LengthSquared > 1e-12) n.Normalize(); normals.Add(n); normals.Add(n); normals.Add(n);
                int bse = t * 3; idx.Add(bse); idx.Add(bse + 1); idx.Add(bse + 2);
            }
            // Frozen collections and materials can no longer change, so WPF does not have to track
            // them for changes.
            positions.Freeze(); normals.Freeze(); idx.Freeze();
            MeshGeometry3D geom = new MeshGeometry3D { Positions = positions, Normals = normals, TriangleIndices = idx }; geom.Freeze();
            MaterialGroup mat = new MaterialGroup();
            mat.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(192, 198, 218))));
            mat.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromRgb(85, 85, 102)), 20)); mat.Freeze();
            // The back material gives faces seen from behind a darker colour instead of leaving
            // them invisible.
            _stlModel3D = new GeometryModel3D { Geometry = geom, Material = mat, BackMaterial = new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(58, 58, 72))) }; _stlModel3D.Freeze();
            _stlVisual.Content = _stlModel3D;
        }

        // ── Loading ────────────────────────────────────────────────────────
        public void LoadSegments(IList<MotionSegment> segments, MillRotaryOperation op)
        {
            // This must run before playback. Until Reset allocates the heightfield, _radius is
            // null, and both Carve and the body rendering skip it.
            if (op == null) throw new ArgumentNullException(nameof(op));
            // Stop halts the timer and resets using the old grid sizes. Reset runs again below
            // once the new sizes are known.
            Stop();
            _segments = segments;
            _tool = op.Tool;
            _toolRadius = (op.Tool?.Diameter > 0 ? op.Tool.Diameter : 6.0) * 0.5;
            _axis = op.Axis;
            _stl = op.Stl; _centerA = op.AxisCenterA; _centerB = op.AxisCenterB;

            // Bound the axial range from the toolpath.
            double minA = double.MaxValue, maxA = double.MinValue, maxRad = 0;
            // Scans X for the along range and Z for the largest radial value. A null list leaves
            // the sentinels unchanged.
            if (segments != null)
                foreach (var s in segments)
                {
                    if (s.X < minA) minA = s.X;
                    if (s.X > maxA) maxA = s.X;
                    if (s.Z > maxRad) maxRad = s.Z;
                }
            // With no segments the minimum stays above the maximum, so a default range of 0 to 50
            // is used.
            if (minA > maxA) { minA = 0; maxA = 50; }
            _minAlong = minA; _maxAlong = maxA;

            // When the operation gives no stock radius, the largest toolpath Z is used instead,
            // with a floor of 1.
            _stockRadius = op.StockRadius > 0 ? op.StockRadius : Math.Max(maxRad, 1.0);

            double stepDeg = op.AngularStepDeg > 0 ? op.AngularStepDeg : 3.0;
            // Example: a 3° step gives 360 / 3 = 120 bins. Steps under 0.5° are treated as 0.5°,
            // which gives 720, the upper limit.
            _na = Math.Clamp((int)Math.Round(360.0 / Math.Max(0.5, stepDeg)), 24, 720);
            double res = op.RasterResolution > 0 ? op.RasterResolution : 0.3;
            // Example: a range of 50 at resolution 0.3 gives ceil(166.7) + 1 = 168 bins, kept
            // within 8 to 2000.
            _nx = Math.Clamp((int)Math.Ceiling((maxA - minA) / res) + 1, 8, 2000);

            _target = new Point3D((minA + maxA) / 2, 0, 0);
            double extent = Math.Max(maxA - minA, Math.Max(_stockRadius, 0.001) * 2);
            _distance = Math.Max(extent * 1.6, 4.0);
            // Reset must come after _na and _nx are set, because it allocates the array with those
            // sizes.
            Reset();
            BuildStlMesh(); SyncCamera(); Redraw();
        }

        public void Play()
        {
            if (!HasSegments) return;
            // A finished run restarts from the stock instead of doing nothing.
            if (_segIndex >= _segments.Count) { Reset(); Redraw(); }
            _isPlaying = true; _timer.Start();
        }

        public void Pause()
        {
            _isPlaying = false; _timer.Stop();
        }

        public void Stop()
        {
            // Stop discards all carving, unlike Pause.
            _isPlaying = false; _timer.Stop(); Reset(); Redraw();
        }

        public void RenderFinal()
        {
            if (!HasSegments) return;
            Reset();
            // The whole program is carved in this one call before a single redraw.
            for (int i = 0; i < _segments.Count; i++) ApplySegment(_segments[i]);
            _segIndex = _segments.Count; Redraw();
        }

        private void Reset()
        {
            // With _hasLast false, the next ApplySegment only records its position and carves
            // nothing.
            _segIndex = 0; _hasLast = false;
            // A new array is allocated because _na and _nx may have changed since the last load.
            _radius = new float[_na, _nx];
            float s = (float)_stockRadius;
            for (int a = 0; a < _na; a++) for (int x = 0; x < _nx; x++) _radius[a, x] = s;
        }

        // ── Playback ───────────────────────────────────────────────────────
        private void OnTick(object sender, EventArgs e)
        {
            if (_segments == null) return;
            // Example: 3000 segments at speed 8 give max(10, 8) = 10 segments per tick. Long
            // programs therefore finish in roughly 300 ticks or fewer.
            int factor = Math.Max(Math.Max(1, _segments.Count / 300), (int)Math.Round(_speedFactor));
            for (int k = 0; k < factor && _segIndex < _segments.Count; k++) ApplySegment(_segments[_segIndex++]);
            // Pausing at the end leaves _segIndex equal to the count, which Play checks.
            if (_segIndex >= _segments.Count) Pause();
            Redraw();
        }

        private void ApplySegment(MotionSegment s)
        {
            // The angle persists across moves that do not move A.
            double a = s.IsAAxisMove ? s.ATarget : _lastA;
            double rad = SegmentRadius(s);

            // The first segment only seeds the start point. There is no previous position to cut
            // from yet.
            if (!_hasLast) { _lastX = s.X; _lastA = a; _lastRad = rad; _hasLast = true; return; }

            // Rapids carve nothing and only update the last position.
            if (!s.IsRapid && _radius != null)
            {
                // Interpolate the move along the part axis and around A so that
                // neither step exceeds one bin of the heightfield.
                double dAlong = s.X - _lastX, dAngle = a - _lastA;
                double stepAlong = AlongStep;
                double stepAngle = 360.0 / _na;
                // Example: an along step of 0.3 and a 3° angle step with a move of 1.5 along and
                // 12° give max(5, 4) = 5 carve points.
                int iters = (int)Math.Ceiling(Math.Max(Math.Abs(dAlong) / Math.Max(stepAlong, 1e-6),
                                                       Math.Abs(dAngle) / Math.Max(stepAngle, 1e-6)));
                if (iters < 1) iters = 1;
                for (int i = 1; i <= iters; i++)
                {
                    // t starts at 1/iters, so the start point, which ended the previous move, is
                    // not carved twice.
                    double t = (double)i / iters;
                    double alongC = _lastX + t * dAlong;
                    double aC = _lastA + t * dAngle;
                    double rC = _lastRad + t * (rad - _lastRad);
                    Carve(alongC, aC, rC);
                }
            }
            _lastX = s.X; _lastA = a; _lastRad = rad;
        }

        private double SegmentRadius(MotionSegment s)
        {
            // Example of the offset branch: Y 2, Z 13 and tool radius 3 give a radius of 10. Any Z
            // below the tool radius gives 0.
            if (Math.Abs(s.Y) < 1e-9) return s.Z; // radial (toolpath) move: Z = cut depth
            double R = s.Z - _toolRadius;                          // offset move: Z is the tool centre
            return R > 0 ? R : 0;
        }

        // ── Material removal ───────────────────────────────────────────────
        /// <summary>
        /// Removes material under a circular tool profile of radius _toolRadius whose
        /// centre lies at targetRadius + _toolRadius from the axis at angle aDeg.
        /// For each angle bin under the tool the ray from the axis is intersected
        /// with that circle; the first non-negative root becomes the new radius for
        /// the along bins covered by the tool.
        /// </summary>
        private void Carve(double along, double aDeg, double targetRadius)
        {
            if (_radius == null) return;

            int iA = AlongIndex(along);
            // Example: tool radius 3 with an along step of 0.3 gives 10 bins on each side, so 21
            // columns.
            int halfA = Math.Max(0, (int)Math.Round(_toolRadius / Math.Max(AlongStep, 1e-6)));

            // Angular half-width of the tool as seen from the axis, widened by 20 %.
            double clampedRadius = Math.Max(targetRadius, 1e-3);   // clamped target radius
            // Example: tool radius 3 and target radius 10 give atan2(3.6, 10) ≈ 19.8°. With a 3°
            // bin that rounds to 7 bins on each side, so 15 bins in all.
            double half = Math.Atan2(_toolRadius * 1.2, clampedRadius) * 180.0 / Math.PI;
            int halfAng = Math.Max(0, (int)Math.Round(half / (360.0 / _na)));

            double rr = aDeg * Math.PI / 180.0;
            // Tool centre above the contact point: (R + r) from the axis.
            double toolRadius = targetRadius + _toolRadius;
            // The tool centre lies on the ray at angle aDeg, at distance R + r from the axis.
            double cR = toolRadius * Math.Cos(rr);
            double cS = toolRadius * Math.Sin(rr);

            for (int da = -halfAng; da <= halfAng; da++)
            {
                // Indices wrap, so a tool crossing 0°/360° carves bins at both ends of the array.
                int ia = WrapAngle(AngleIndex(aDeg) + da);
                // Uses the bin centre angle, the same one ArcP uses when drawing.
                double ang = (ia + 0.5) * (360.0 / _na) * Math.PI / 180.0;
                // Ray u * (cos ang, sin ang) against the circle around (cR, cS):
                //   u^2 + 2 m u + n = 0  with  m = -(dir · centre),  n = |centre|^2 - r^2
                double qA = Math.Cos(ang);
                double qS = Math.Sin(ang);
                double mR = -(qA * cR + qS * cS);
                // Since |centre| = R + r, n = (R + r)² − r² = R² + 2Rr.
                double n = cR * cR + cS * cS - _toolRadius * _toolRadius;
                double disc = mR * mR - n;
                if (disc < 0) continue;
                double sd = Math.Sqrt(disc);
                // Worked case: for the bin straight under the tool, m = −(R + r) and disc = r², so
                // the near root is R + r − r = R, the target radius.
                double depth = -mR - sd;
                // If the near root lies behind the axis, the far root is used.
                if (depth < 0) depth = -mR + sd;
                if (depth < 0) continue;   // no intersection in front of the axis

                // Every along bin in the window gets the same depth, so along the axis the cut is
                // a flat band.
                for (int dx = -halfA; dx <= halfA; dx++)
                {
                    int ix = iA + dx;
                    if (ix < 0 || ix >= _nx) continue;
                    // Cells are only lowered, never raised, so overlapping passes keep the deepest
                    // cut.
                    if (_radius[ia, ix] > depth) _radius[ia, ix] = (float)depth;
                }
            }
        }

        private double AlongStep
        {
            // Example: a range of 0 to 50 with 168 bins gives 50 / 167 ≈ 0.3 per bin.
            get { return _nx > 1 ? (_maxAlong - _minAlong) / (_nx - 1) : 1.0; }
        }
        private int AlongIndex(double along)
        {
            int ix = (int)Math.Round((along - _minAlong) / Math.Max(AlongStep, 1e-9));
            // Positions outside the range are clamped onto the edge bin instead of being dropped.
            if (ix < 0) ix = 0; else if (ix >= _nx) ix = _nx - 1;
            return ix;
        }
        private int AngleIndex(double deg)
        {
            // Example: −10° becomes 350°, which falls in bin 116 of 120.
            double d = deg % 360.0; if (d < 0) d += 360.0;
            int ia = (int)(d / (360.0 / _na));
            return WrapAngle(ia);
        }

        private int WrapAngle(int ia)
        {
            // This also folds an index equal to _na back to 0, which AngleIndex can produce when
            // rounding pushes d up to 360.
            ia %= _na;
            if (ia < 0) ia += _na;
            return ia;
        }

        // ── Rendering ──────────────────────────────────────────────────────
        /// <summary>
        /// Overlay drawing: the carved body as depth-sorted shaded quads, the
        /// toolpath and a status line.
        /// </summary>
        private void RenderOverlay(DrawingContext dc, double w, double h)
        {
            if (w < 4 || h < 4) return;
            // Without a heightfield, drawing continues only when there is a toolpath to show.
            if (_radius == null) { if (!_showToolpath || _segments == null) return; }

            double cy = Math.Cos(_yaw), sy = Math.Sin(_yaw), cp = Math.Cos(_pitch), sp = Math.Sin(_pitch);
            Vector3D forward = new Vector3D(cp * cy, cp * sy, sp);
            Vector3D wUp = new Vector3D(0, 0, 1);
            Vector3D right = Vector3D.CrossProduct(forward, wUp);
            // A fallback axis is used if forward ever becomes parallel to world up.
            if (right.LengthSquared < 1e-9) right = new Vector3D(1, 0, 0);
            right.Normalize();
            Vector3D up = Vector3D.CrossProduct(right, forward); up.Normalize();

            // The projection is orthographic. Example: an 800×600 area at distance 100 gives 600 /
            // 90 ≈ 6.67 pixels per unit.
            double scale = Math.Min(w, h) / Math.Max(_distance * 0.9, 1.0);
            Vector3D light = new Vector3D(0.4, 0.5, 0.75); light.Normalize();
            // This is the same camera position that SyncCamera computes.
            Point3D camPos = new Point3D(_target.X - forward.X * _distance, _target.Y - forward.Y * _distance, _target.Z - forward.Z * _distance);

            // Revolve along A - sorted by depth so the material reads as a 3D body.
            var tris = new List<(double depth, Point a, Point b, Point c, Point d, Brush brush)>();
            // The grid is subsampled to about 96 × 160 quads at most. Example: 720 angle bins are
            // drawn every 7th bin, and 168 along bins every bin.
            int aStep = Math.Max(1, _na / 96), xStep = Math.Max(1, _nx / 160);
            for (int ia = 0; _radius != null && ia < _na; ia += aStep)
            {
                // The modulo joins the last angle column back to the first, closing the revolved
                // surface.
                int ia1 = (ia + aStep) % _na;
                for (int ix = 0; ix + xStep < _nx; ix += xStep)
                {
                    int ix1 = ix + xStep;
                    Point3D pc = ArcP(ia, ix), pn = ArcP(ia1, ix);
                    Point3D pix = ArcP(ia1, ix1), pp = ArcP(ia, ix1);
                    Vector3D normal = Vector3D.CrossProduct(pn - pc, pp - pc);
                    if (normal.LengthSquared < 1e-9) continue; normal.Normalize();
                    Vector3D toCam = camPos - pc;
                    // Quads facing away from the camera are skipped.
                    if (Vector3D.DotProduct(normal, toCam) <= 0) continue; // back-face cull
                    double lit = Math.Max(0.15, Math.Abs(Vector3D.DotProduct(normal, light)));
                    // The shade runs from 87 at the 0.15 light floor up to 240, with red and green
                    // scaled down for a bluish tint.
                    byte shade = (byte)Math.Clamp(60 + lit * 180, 0, 255);
                    var brush = new SolidColorBrush(Color.FromRgb((byte)(shade * 0.8), (byte)(shade * 0.85), shade)); brush.Freeze();
                    // The quad is sorted by the depth of its diagonal midpoint along the view
                    // direction.
                    double depth = DepthZ(new Point3D((pc.X + pix.X) * 0.5, (pc.Y + pix.Y) * 0.5, (pc.Z + pix.Z) * 0.5));
                    tris.Add((depth, ProjectP(pc), ProjectP(pn), ProjectP(pix), ProjectP(pp), brush));
                }
            }
            // Painter's order: drawing the furthest quads first lets nearer ones cover them.
            tris.Sort((x, y) => y.depth.CompareTo(x.depth)); // furthest first
            foreach (var t in tris)
            {
                // The segments are not stroked, so the quads are only filled.
                PathFigure pf = new PathFigure { StartPoint = t.a, IsClosed = true }; pf.Segments.Add(new LineSegment(t.b, false)); pf.Segments.Add(new LineSegment(t.c, false)); pf.Segments.Add(new LineSegment(t.d, false));
                PathGeometry pg = new PathGeometry(); pg.Figures.Add(pf); pg.Freeze();
                dc.DrawGeometry(t.brush, null, pg);
            }

            if (_showToolpath && _segments != null && _segments.Count > 0)
            {
                var toolpen = new Pen(new SolidColorBrush(Color.FromArgb(220, 255, 215, 60)), 1.1); toolpen.Freeze();
                var rapidPen = new Pen(new SolidColorBrush(Color.FromArgb(150, 255, 90, 90)), 0.8);
                rapidPen.DashStyle = new DashStyle(new double[] { 3, 3 }, 0); rapidPen.Freeze();
                // The angle starts at 0 and carries over non-A moves, matching the carving.
                double curA = 0; bool havePrev = false; Point pPrev = default(Point);
                foreach (var s in _segments)
                {
                    if (s.IsAAxisMove && !double.IsNaN(s.ATarget)) curA = s.ATarget;
                    Point curWorld = ProjectP(CutP(s, curA));
                    if (havePrev)
                        dc.DrawLine(s.IsRapid ? rapidPen : toolpen, pPrev, curWorld);
                    pPrev = curWorld;
                    havePrev = true;
                }
            }

            string state = _isPlaying ? "▶" : "⏸"; int total = _segments?.Count ?? 0;
            // The minimum and maximum are taken over every heightfield cell.
            float mn = float.MaxValue, mx = 0; if (_radius != null) { foreach (float v in _radius) { if (v < mn) mn = v; if (v > mx) mx = v; } }
            string info = _radius != null ? $"  R {mn:F1}–{mx:F1}" : "";
            var ft = new FormattedText($"Rotary sim {state}  {_segIndex}/{total}{info}",
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Consolas"), 12, Brushes.LightGray, 1.0);
            dc.DrawText(ft, new Point(8, 8));

            // Depth is dropped, which is what makes this projection orthographic.
            Point ProjectP(Point3D p)
            {
                var rel = new Vector3D(p.X - _target.X, p.Y - _target.Y, p.Z - _target.Z);
                double px = Vector3D.DotProduct(rel, right);
                double py = Vector3D.DotProduct(rel, up);
                return new Point(w / 2 + px * scale, h / 2 - py * scale);
            }

            Point3D ArcP(int ia, int ix)
            {
                double along = _minAlong + ix * AlongStep;
                double ang = (ia + 0.5) * (360.0 / _na) * Math.PI / 180.0;
                double sRad = _radius[ia, ix];
                double u = sRad * Math.Cos(ang), v = sRad * Math.Sin(ang);
                return AxisToWorld(along, u, v);
            }

            double DepthZ(Point3D p)
            {
                return Vector3D.DotProduct(new Vector3D(p.X - camPos.X, p.Y - camPos.Y, p.Z - camPos.Z), forward);
            }

            Point3D CutP(MotionSegment s, double aDeg)
            {
                // Offset moves carry a nonzero Y. Radial moves have Y of 0 and Z as the radius.
                if (Math.Abs(s.Y) > 1e-9)
                {
                    // Offset motion: rotate the (Z, Y) pair by A.
                    double rr = aDeg * Math.PI / 180.0, cc=Math.Cos(rr), ss=Math.Sin(rr);
                    // Rotates (Z, Y) by A. Example: at 90°, u = −Y and v = Z.
                    double v0=s.Z, u=v0*cc-s.Y*ss, v=v0*ss+s.Y*cc;
                    return AxisToWorld(s.X, u, v);
                }
                double sRad = s.Z; double ang = aDeg * Math.PI / 180.0;
                double uu = sRad * Math.Cos(ang), vv = sRad * Math.Sin(ang);
                return AxisToWorld(s.X, uu, vv);
            }
        }

        private Point3D AxisToWorld(double along, double u, double v)
        {
            // Maps along-axis and cross-section coordinates into world space for the selected
            // rotary axis.
            switch (_axis)
            {
                case RotaryAxis.AxisX: return new Point3D(along, u, v);
                case RotaryAxis.AxisY: return new Point3D(u, along, v);
                default: return new Point3D(u, v, along); // AxisZ
            }
        }

        private Point3D StlToWorld(Point3D p)
        {
            switch (_axis)
            {
                // Moves the rotary axis to the origin before mapping, so the STL lines up with the
                // carved body.
                case RotaryAxis.AxisX: return AxisToWorld(p.X, p.Y - _centerA, p.Z - _centerB);
                case RotaryAxis.AxisY: return AxisToWorld(p.Y, p.X - _centerA, p.Z - _centerB);
                default: return AxisToWorld(p.Z, p.X - _centerA, p.Y - _centerB);
            }
        }

        // ── Camera controls ────────────────────────────────────────────────
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Mouse capture keeps moves arriving while the cursor is dragged outside the control.
            base.OnMouseLeftButtonDown(e); _orbiting = true; _lastMouse = e.GetPosition(this); CaptureMouse(); Focus();
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e); _orbiting = false; ReleaseMouseCapture();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e); if (!_orbiting) return;
            Point cur = e.GetPosition(this);
            // The rate is 0.01 rad per pixel. The pitch limit of ±1.5 stays just under ±π/2, so
            // the view never looks straight along world up.
            _yaw += (cur.X - _lastMouse.X) * 0.01; _pitch = Math.Clamp(_pitch + (cur.Y - _lastMouse.Y) * 0.01, -1.5, 1.5);
            _lastMouse = cur; SyncCamera(); Redraw();
        }
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each wheel notch zooms by 10%, kept within a distance of 1 to 5000.
            _distance = Math.Clamp(_distance * (e.Delta > 0 ? 0.9 : 1.1), 1, 5000);
            SyncCamera(); Redraw();
        }

        /// <summary>
        /// This element sits above the viewport and forwards its rendering to the owner's
        /// RenderOverlay. Redraw invalidates it so OnRender runs again.
        /// </summary>
        private sealed class OverlayElement : FrameworkElement
        {
            private readonly MillRotarySimulation3DView _owner;
            public OverlayElement(MillRotarySimulation3DView owner) { _owner = owner; }
            public void Redraw() { InvalidateVisual(); }
            protected override void OnRender(DrawingContext dc)
            {
                _owner.RenderOverlay(dc, ActualWidth, ActualHeight);
            }
        }
    }
}
