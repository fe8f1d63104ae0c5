/*
 * Simulates a milling tool cutting a block of stock by lowering a grid of surface heights along a
 * list of motion segments, and draws the result with its own software rasterizer into a
 * WriteableBitmap. Loading works out the stock bounds, the untouched surface height and the camera
 * framing, then Reset builds the height grid. Play starts a 16 ms timer whose ticks move the tool
 * along the segments by a distance budget and carve the cells it sweeps. OnRender rasterizes the
 * grid again only when the dirty flag is set, then draws the tool circle, stock box, axis gizmo
 * and grid label on top. The mouse handlers change yaw, pitch, target and distance, which every
 * projection reads through the cached camera sines and cosines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using CncController.Models;
using CncController.Models.Cam;

namespace CncController.Controls
{
    public class MillSimulation3DView : Control
    {
        /// <summary>
        /// Cell size in world units, shown in the overlay as mm; MaxGridDim caps the grid at 800
        /// nodes per axis, so at most 640,000 height samples.
        /// </summary>
        private const double DefaultCellSize = 0.4;
        private const int MaxGridDim = 800;

        /// <summary>
        /// Coarse, Normal, Fine and Custom map to fixed cell sizes in Reset, while Auto grows the
        /// cell with the stock size; every mode is still raised to the per-axis cap.
        /// </summary>
        public enum SimResolution
        {
            Auto = 0,
            Coarse = 1,
            Normal = 2,
            Fine = 3,
            Custom = 4
        }


        private SimResolution _resolution = SimResolution.Auto;
        private double _customCellSize = 0.3;
        public SimResolution Resolution
        {
            get => _resolution;
            // Changing the resolution rebuilds the grid only once segments are loaded, and Reset
            // also rewinds to the first segment, so any carving done so far is lost.
            set { _resolution = value; if (_segments != null) { Reset(); InvalidateVisual(); } }
        }
        public double CustomCellSize
        {
            get => _customCellSize;
            set
            {
                // The 0.01 lower bound is not the final size, because Reset still raises the cell
                // to width / 800. A rebuild happens only while Custom mode is selected.
                _customCellSize = Math.Clamp(value, 0.01, 5.0);
                if (_resolution == SimResolution.Custom && _segments != null)
                {
                    Reset();
                    InvalidateVisual();
                }
            }
        }

        private static readonly Brush BackgroundBrush = Frozen(Color.FromRgb(30, 30, 46));
        private static readonly Brush ToolFillBrush    = Frozen(Color.FromArgb(120, 255, 220, 80));
        private static readonly Pen   ToolPen          = FrozenPen(Brushes.Gold, 1.4);
        private static readonly Pen   StockBoxPenSim   = Frozen3DPen(Color.FromArgb(160, 250, 179, 135), 1.0);

        private static SolidColorBrush Frozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }
        private static Pen FrozenPen(Brush b, double t)
        {
            var p = new Pen(b, t);
            p.Freeze();
            return p;
        }

        /// <summary>
        /// True when cutting goes down from the stock top; in this class it only picks whether the
        /// initial camera target sits below or above the surface.
        /// </summary>
        private bool _cutDownwards = true;
        public bool IsPlaying => _isPlaying;
        public bool HasSegments => _segments != null && _segments.Count > 0;

        /// <summary>
        /// Returns the same list reference that was handed to LoadSegments.
        /// </summary>
        public IList<MotionSegment>? LoadedSegments => _segments;

        private IList<MotionSegment>? _segments;
        private double _toolDiameter;
        private double _maxDepth;
        private ToolDefinition? _tool;

        /// <summary>
        /// _segIndex is the segment the tool is moving toward. The tool position can lie part way
        /// along it after a tick that ran out of budget.
        /// </summary>
        private int _segIndex = 0;
        private double _toolX, _toolY, _toolZ;

        private double _speedFactor = 1.0;
        public double SpeedFactor
        {
            get => _speedFactor;
            set => _speedFactor = Math.Clamp(value, 0.1, 50.0);
        }

        /// <summary>
        /// Orbit camera: yaw turns about world Z, pitch tilts the view and is clamped to ±1.4 rad
        /// while dragging, and distance is the eye offset from _target.
        /// </summary>
        private double _yaw = -0.6;
        private double _pitch = 0.9;
        private double _distance = 200;
        private Point3D _target = new Point3D(0, 0, 0);
        /// <summary>
        /// Starting height of every cell. ShadeColor treats anything more than 0.001 below it as
        /// cut.
        /// </summary>
        private float _stockSurfaceZ;

        /// <summary>
        /// Indexed [x, y]. Node (gx, gy) sits at _stockMinX + gx * _cellSize, _stockMinY + gy *
        /// _cellSize and holds the lowest tool-bottom Z that has passed over it.
        /// </summary>
        private float[,]? _heightMap;
        private int _gridW, _gridH;
        private double _stockMinX, _stockMaxX, _stockMinY, _stockMaxY;
        private double _cellSize;
        private bool _hasStockOverride;
        /// <summary>
        /// Only meaningful while _hasStockOverride is true; they bound the drawn wireframe and
        /// replace the toolpath-derived stock extents.
        /// </summary>
        private double _ovrMinX, _ovrMaxX, _ovrMinY, _ovrMaxY, _ovrMinZ, _ovrMaxZ;
        private readonly DispatcherTimer _timer;
        private bool _isPlaying;
        /// <summary>
        /// Set whenever the height grid, camera or size changes. OnRender re-rasterizes only when
        /// it is set; otherwise it redraws the last bitmap.
        /// </summary>
        private bool _dirty = true;

        private Point _lastMouse;
        private bool _draggingOrbit, _draggingPan;

        private WriteableBitmap? _wb;
        private int _wbW, _wbH;
        /// <summary>
        /// _wbBytes is the BGRA staging copy of the bitmap, and _zBuf holds one depth per pixel,
        /// where larger values are nearer the eye.
        /// </summary>
        private byte[] _wbBytes = Array.Empty<byte>();
        private float[] _zBuf = Array.Empty<float>();
        private uint _bgBgra;
        /// <summary>
        /// Per-grid-node screen X, Y, depth and height, stored row-major as gy * gridW + gx and
        /// reused between frames while their capacity is enough.
        /// </summary>
        private double[] _projX = Array.Empty<double>();
        private double[] _projY = Array.Empty<double>();
        private double[] _projD = Array.Empty<double>();
        private float[] _projH = Array.Empty<float>();
        private int _projCap;

        /// <summary>
        /// Render timings are accumulated only during playback and written to the log every 30
        /// frames.
        /// </summary>
        private int _renderProfCount;
        private double _renderProfSumMs;
        private double _renderProfMaxMs;
        private readonly Stopwatch _renderSw = new();

        /// <summary>
        /// Passed to StreamedToolpathLoader.Parse as its segment target when loading from a file.
        /// </summary>
        public const int StreamingSegmentTarget = 100_000;

        public MillSimulation3DView()
        {
            ClipToBounds = true;
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.LowQuality);
            // Packed clear colour used by ClearFramebuffer; ToBgra takes blue first, then green,
            // then red.
            _bgBgra = ToBgra(30, 30, 46, 255);

            // Each tick assumes exactly 0.016 s has passed, so a late tick does not make the
            // simulation catch up.
            _timer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            _timer.Tick += OnTimerTick;

            MouseLeftButtonDown  += OnLeftDown;
            MouseLeftButtonUp    += OnLeftUp;
            MouseRightButtonDown += OnRightDown;
            MouseRightButtonUp   += OnRightUp;
            MouseMove            += OnMove;
            MouseWheel           += OnWheel;
            // Dropping the bitmap makes the next OnRender allocate a framebuffer sized to the new
            // ActualWidth and ActualHeight.
            SizeChanged          += (_, _) => { _wb = null; _dirty = true; InvalidateVisual(); };
        }

        public void LoadSegments(IList<MotionSegment> segments, double toolDiameter, double maxDepth)
        {
            LoadSegments(segments, toolDiameter, maxDepth, null);
        }

        public void LoadSegments(IList<MotionSegment> segments, double toolDiameter, double maxDepth, ToolDefinition? tool)
        {
            LoadSegments(segments, toolDiameter, maxDepth, tool, false, 0, 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// The stock box is used only when every axis has a positive extent; otherwise bounds come
        /// from the toolpath, as in the shorter overloads.
        /// </summary>
        public void LoadSegments(IList<MotionSegment> segments, double toolDiameter, double maxDepth,
                                 ToolDefinition? tool, double stockMinX, double stockMaxX,
                                 double stockMinY, double stockMaxY,
                                 double stockMinZ, double stockMaxZ)
        {
            LoadSegments(segments, toolDiameter, maxDepth, tool, true,
                         stockMinX, stockMaxX, stockMinY, stockMaxY, stockMinZ, stockMaxZ);
        }

        public void LoadSegmentsFromFile(string filePath, double toolDiameter, double maxDepth,
                                          ToolDefinition? tool = null,
                                          bool hasStockBox = false,
                                          double stockMinX = 0, double stockMaxX = 0,
                                          double stockMinY = 0, double stockMaxY = 0,
                                          double stockMinZ = 0, double stockMaxZ = 0)
        {
            // A blank or missing path returns without touching the currently loaded simulation.
            if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath))
                return;

            var sw = Stopwatch.StartNew();
            var raw = StreamedToolpathLoader.Parse(filePath, StreamingSegmentTarget,
                                                   out int parsedCount, out int skipInterval);
            sw.Stop();
            // Logging failures are swallowed so that a log problem cannot stop the load.
            try
            {
                Hardware.AsyncFileLogger.Append("cnc_log.txt",
                    $"[{DateTime.Now:HH:mm:ss.fff}] [3DRender] LoadSegmentsFromFile: file=\"{filePath}\", " +
                    $"parsed={parsedCount}, kept={raw.Count}, skip={skipInterval}, parseMs={sw.ElapsedMilliseconds}");
            }
            catch { }

            LoadSegments(raw, toolDiameter, maxDepth, tool, hasStockBox,
                         stockMinX, stockMaxX, stockMinY, stockMaxY, stockMinZ, stockMaxZ);
        }

        /// <summary>
        /// Stop runs first, so playback halts and the old grid is rebuilt before the new bounds
        /// replace it; Reset at the end rebuilds again with the new values. A tool diameter of zero
        /// or less becomes 6, and a depth under 0.01 becomes 3.
        /// </summary>
        private void LoadSegments(IList<MotionSegment> segments, double toolDiameter, double maxDepth,
                                  ToolDefinition? tool, bool hasStockBox,
                                  double sMinX, double sMaxX, double sMinY, double sMaxY,
                                  double sMinZ, double sMaxZ)
        {
            Stop();
            _segments = segments;
            _toolDiameter = toolDiameter > 0 ? toolDiameter : 6;
            _maxDepth = Math.Abs(maxDepth);
            if (_maxDepth < 0.01) _maxDepth = 3;
            _tool = tool;

            _hasStockOverride = hasStockBox && sMaxX > sMinX && sMaxY > sMinY && sMaxZ > sMinZ;
            if (_hasStockOverride)
            {
                _ovrMinX = sMinX; _ovrMaxX = sMaxX;
                _ovrMinY = sMinY; _ovrMaxY = sMaxY;
                _ovrMinZ = sMinZ; _ovrMaxZ = sMaxZ;
            }

            double bboxMinX = double.MaxValue, bboxMaxX = double.MinValue;
            double bboxMinY = double.MaxValue, bboxMaxY = double.MinValue;
            double bboxMinZ = double.MaxValue, bboxMaxZ = double.MinValue;

            bool hasCutting = false;
            double cutMinZ = double.MaxValue, cutMaxZ = double.MinValue;

            // The XY/Z bounding box includes rapid moves but skips M-command segments. Only
            // non-rapid moves feed the cutting Z range.
            foreach (var seg in segments)
            {
                if (seg.IsMCommand) continue;
                if (seg.X < bboxMinX) bboxMinX = seg.X;
                if (seg.X > bboxMaxX) bboxMaxX = seg.X;
                if (seg.Y < bboxMinY) bboxMinY = seg.Y;
                if (seg.Y > bboxMaxY) bboxMaxY = seg.Y;
                if (seg.Z < bboxMinZ) bboxMinZ = seg.Z;
                if (seg.Z > bboxMaxZ) bboxMaxZ = seg.Z;

                if (!seg.IsRapid)
                {
                    hasCutting = true;
                    if (seg.Z < cutMinZ) cutMinZ = seg.Z;
                    if (seg.Z > cutMaxZ) cutMaxZ = seg.Z;
                }
            }

            // With no positional segment the XY box falls back to ±10. An empty cutting range is
            // treated as Z = 0.
            if (bboxMinX > bboxMaxX) { bboxMinX = -10; bboxMaxX = 10; bboxMinY = -10; bboxMaxY = 10; }
            if (!hasCutting) { cutMinZ = 0; cutMaxZ = 0; }

            if (_hasStockOverride)
            {
                _stockSurfaceZ = (float)_ovrMaxZ;

                // With a stock box the surface is the box top, and cutting counts as upward only
                // when some cutting move ends more than 0.001 above it. For example, with top 0
                // and a highest cut Z of 2, _cutDownwards becomes false.
                _cutDownwards = !hasCutting || !(cutMaxZ > _ovrMaxZ + 0.001);

                _stockMinX = _ovrMinX; _stockMaxX = _ovrMaxX;
                _stockMinY = _ovrMinY; _stockMaxY = _ovrMaxY;
            }
            else
            {
                // Without a box, any cutting Z above 0.0001 puts the surface 0.01 above the
                // highest cut; otherwise the surface sits at about 0.01, so cuts at Z 0 still
                // remove a thin layer. For example, with a 6 mm tool and path X 0..100, the 8 mm
                // margin gives stock X -8..108.
                if (hasCutting && cutMaxZ > 0.0001)
                {
                    _cutDownwards = false;
                    _stockSurfaceZ = (float)(cutMaxZ + 0.01);
                }
                else
                {
                    _cutDownwards = true;
                    _stockSurfaceZ = (float)(System.Math.Max(0, cutMaxZ) + 0.01);
                }
                double margin = _toolDiameter + 2;
                _stockMinX = bboxMinX - margin; _stockMaxX = bboxMaxX + margin;
                _stockMinY = bboxMinY - margin; _stockMaxY = bboxMaxY + margin;
            }
            // The camera aims at the centre of the stock, half of maxDepth below the surface level
            // or above it depending on the cut direction.
            _target = new Point3D((_stockMinX + _stockMaxX) / 2, (_stockMinY + _stockMaxY) / 2,
                _cutDownwards ? -_maxDepth / 2 : _maxDepth / 2);

            // Framing distance is 1.6 times the XY diagonal, with a minimum of 80. A 116 × 116
            // stock has a span of about 164, giving a distance of about 262.
            double span = Math.Sqrt((_stockMaxX - _stockMinX) * (_stockMaxX - _stockMinX) +
                                    (_stockMaxY - _stockMinY) * (_stockMaxY - _stockMinY));
            _distance = Math.Max(80, span * 1.6);

            Reset();
            InvalidateVisual();
        }

        public void Play()
        {
            if (_segments == null || _segments.Count == 0) return;
            // Pressing Play after the last segment rebuilds the grid and starts over.
            if (_segIndex >= _segments.Count)
            {
                Reset();
                InvalidateVisual();
            }
            _isPlaying = true;
            _timer.Start();
        }

        public void Pause()
        {
            _isPlaying = false;
            _timer.Stop();
        }

        /// <summary>
        /// Unlike Pause, Stop also restores the uncut grid and rewinds.
        /// </summary>
        public void Stop()
        {
            _isPlaying = false;
            _timer.Stop();
            Reset();
            InvalidateVisual();
        }

        /// <summary>
        /// The tool restarts at (0, 0, 5), so the first move is measured from there, and it carves
        /// from there if it is a cutting move.
        /// </summary>
        private void Reset()
        {
            _segIndex = 0;
            _toolX = 0;
            _toolY = 0;
            _toolZ = 5;

            double widthX = _stockMaxX - _stockMinX;
            double widthY = _stockMaxY - _stockMinY;
            // Widths under 1 are treated as 100, which keeps a degenerate stock from giving a zero
            // or tiny cell.
            if (widthX < 1.0) widthX = 100;
            if (widthY < 1.0) widthY = 100;

            _cellSize = _resolution switch
            {
                SimResolution.Coarse => 0.8,
                SimResolution.Normal => DefaultCellSize,
                SimResolution.Fine => 0.2,
                SimResolution.Custom => _customCellSize,
                _ => Math.Max(DefaultCellSize, Math.Max(widthX, widthY) / MaxGridDim)
            };
            // Enforces at most 800 nodes per axis for every mode. For example, in Auto mode a
            // 500-wide stock gives max(0.4, 0.625) = 0.625, and 500 / 0.625 + 1 = 801 is then
            // clamped to 800.
            double cellCap = Math.Max(widthX, widthY) / MaxGridDim;
            if (_cellSize < cellCap) _cellSize = cellCap;

            _gridW = Math.Clamp((int)(widthX / _cellSize) + 1, 2, MaxGridDim);
            _gridH = Math.Clamp((int)(widthY / _cellSize) + 1, 2, MaxGridDim);

            _heightMap = new float[_gridW, _gridH];
            for (int i = 0; i < _gridW; i++)
                for (int j = 0; j < _gridH; j++)
                    _heightMap[i, j] = _stockSurfaceZ;

            _dirty = true;
        }

        /// <summary>
        /// These conversions truncate toward zero, so positions up to one cell below the stock
        /// minimum still map to cell 0. CarveLine clamps the resulting ranges to the grid.
        /// </summary>
        private int WorldToCellX(double wx) => (int)((wx - _stockMinX) / _cellSize);
        private int WorldToCellY(double wy) => (int)((wy - _stockMinY) / _cellSize);
        private double CellToWorldX(int cx) => _stockMinX + cx * _cellSize;
        private double CellToWorldY(int cy) => _stockMinY + cy * _cellSize;

        /// <summary>
        /// Each tick spends a travel budget of 300 units/s × 0.016 s × SpeedFactor, which is 4.8
        /// units at 1x, across as many segments as it covers. Rapid moves jump to their end in one
        /// step without carving and without using budget. When a cutting move runs out of budget,
        /// the tool stops part way, and the next tick measures the rest of that move from the new
        /// position.
        /// </summary>
        private void OnTimerTick(object? sender, EventArgs e)
        {
            // A tick that finds no segments left pauses playback, so the end is detected one tick
            // after the last move.
            if (_segments == null || _segIndex >= _segments.Count)
            {
                Pause();
                return;
            }
            const double TimerIntervalSeconds = 0.016;
            double dtSec = TimerIntervalSeconds * SpeedFactor;

            const double BaseSimUnitsPerSecond = 300.0;
            double budget = BaseSimUnitsPerSecond * dtSec;

            while (budget > 0 && _segIndex < _segments.Count)
            {
                var seg = _segments[_segIndex];
                if (seg.IsMCommand)
                {
                    _segIndex++;
                    continue;
                }

                double dx = seg.X - _toolX;
                double dy = seg.Y - _toolY;
                double dz = seg.Z - _toolZ;
                double segLen = Math.Sqrt(dx * dx + dy * dy + dz * dz);

                // Near-zero moves snap to the target, so a repeated point does not stall the loop
                // or divide by zero below.
                if (segLen < 0.001)
                {
                    _toolX = seg.X; _toolY = seg.Y; _toolZ = seg.Z;
                    _segIndex++;
                    continue;
                }

                if (seg.IsRapid || budget >= segLen)
                {
                    if (!seg.IsRapid) budget -= segLen;
                    double startX = _toolX, startY = _toolY, startZ = _toolZ;
                    _toolX = seg.X; _toolY = seg.Y; _toolZ = seg.Z;
                    if (!seg.IsRapid)
                        CarveLine(startX, startY, startZ, _toolX, _toolY, _toolZ);
                    _segIndex++;
                }
                else
                {
                    // Fractional advance along the move. For example, with a budget of 4.8 and 12
                    // units remaining, frac is 0.4 and the tool covers 4.8 units of it.
                    double frac = budget / segLen;
                    double nx = _toolX + dx * frac;
                    double ny = _toolY + dy * frac;
                    double nz = _toolZ + dz * frac;
                    CarveLine(_toolX, _toolY, _toolZ, nx, ny, nz);
                    _toolX = nx; _toolY = ny; _toolZ = nz;
                    budget = 0;
                }
            }

            _dirty = true;
            InvalidateVisual();
        }

        /// <summary>
        /// Returns how far the tool surface at radial distance dxy sits above the tool tip, or
        /// infinity outside the cutter. For a flat tool this is 0. For a ball end it is r − √(r² −
        /// dxy²), so with r = 3 and dxy = 3 it is 3. For a V-bit it is dxy / tan(half angle); a 90°
        /// bit gives dxy itself, and a V-bit with no angle set is treated as 60°. With no tool the
        /// result is always 0, and CarveLine has already dropped cells beyond r.
        /// </summary>
        private double ToolBottomOffset(double dxy, double r)
        {
            if (_tool == null) return 0;
            switch (_tool.Type)
            {
                case ToolType.BallEnd:
                    if (dxy > r) return double.PositiveInfinity;
                    double inside = r * r - dxy * dxy;
                    return r - Math.Sqrt(inside);
                case ToolType.VBit:
                    double halfAng = (_tool.VBitAngle > 0 ? _tool.VBitAngle : 60.0) * 0.5 * Math.PI / 180.0;
                    double tanA = Math.Tan(halfAng);
                    if (tanA < 1e-6) return double.PositiveInfinity;
                    if (dxy > r) return double.PositiveInfinity;
                    return dxy / tanA;
                default:
                    return dxy > r ? double.PositiveInfinity : 0;
            }
        }

        /// <summary>
        /// Stamps the tool footprint at points every half cell along the move in XY, with Z
        /// interpolated linearly. Heights are only ever lowered, so re-cutting an area never raises
        /// it. Because steps is at least 1, both ends are stamped, including for pure plunges.
        /// </summary>
        private void CarveLine(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            if (_heightMap == null) return;
            double r = _toolDiameter / 2.0;

            double dx = x2 - x1;
            double dy = y2 - y1;
            double dz = z2 - z1;
            double xyLen = Math.Sqrt(dx * dx + dy * dy);

            int steps = Math.Max(1, (int)(xyLen / (_cellSize * 0.5)));
            double rSq = r * r;
            // Square search radius in cells around each sample. For example, a 6 mm tool with 0.4
            // cells gives r = 3 and 8 cells on each side.
            int cellRadius = (int)(r / _cellSize) + 1;

            for (int step = 0; step <= steps; step++)
            {
                double t = steps == 0 ? 0 : (double)step / steps;
                double cx = x1 + dx * t;
                double cy = y1 + dy * t;
                double cz = z1 + dz * t;

                int centerGx = WorldToCellX(cx);
                int centerGy = WorldToCellY(cy);
                // Clipping to the grid means a sample far outside the stock gives an empty range
                // and changes nothing.
                int x0 = Math.Max(0, centerGx - cellRadius);
                int x1i = Math.Min(_gridW - 1, centerGx + cellRadius);
                int y0 = Math.Max(0, centerGy - cellRadius);
                int y1i = Math.Min(_gridH - 1, centerGy + cellRadius);

                for (int gx = x0; gx <= x1i; gx++)
                {
                    double wx = CellToWorldX(gx) - cx;
                    double wxSq = wx * wx;
                    for (int gy = y0; gy <= y1i; gy++)
                    {
                        double wy = CellToWorldY(gy) - cy;
                        double distSq = wxSq + wy * wy;
                        if (distSq > rSq) continue;
                        double dist = Math.Sqrt(distSq);
                        double bottomOffset = ToolBottomOffset(dist, r);
                        if (double.IsInfinity(bottomOffset)) continue;
                        // The surface left in a cell is the tool tip Z at this sample plus the
                        // tool profile offset at that cell's distance from the centre.
                        float surfaceZ = (float)(cz + bottomOffset);
                        if (surfaceZ < _heightMap[gx, gy])
                            _heightMap[gx, gy] = surfaceZ;
                    }
                }
            }
        }

        /// <summary>
        /// Left drag orbits the camera. Capturing the mouse keeps move events coming when the
        /// pointer leaves the control.
        /// </summary>
        private void OnLeftDown(object sender, MouseButtonEventArgs e)
        {
            _draggingOrbit = true;
            _lastMouse = e.GetPosition(this);
            CaptureMouse();
        }
        private void OnLeftUp(object sender, MouseButtonEventArgs e)
        {
            _draggingOrbit = false;
            ReleaseMouseCapture();
        }
        /// <summary>
        /// Right drag pans the camera target.
        /// </summary>
        private void OnRightDown(object sender, MouseButtonEventArgs e)
        {
            _draggingPan = true;
            _lastMouse = e.GetPosition(this);
            CaptureMouse();
        }
        private void OnRightUp(object sender, MouseButtonEventArgs e)
        {
            _draggingPan = false;
            ReleaseMouseCapture();
        }
        private void OnMove(object sender, MouseEventArgs e)
        {
            if (!_draggingOrbit && !_draggingPan) return;
            Point p = e.GetPosition(this);
            double dx = p.X - _lastMouse.X;
            double dy = p.Y - _lastMouse.Y;
            _lastMouse = p;

            if (_draggingOrbit)
            {
                // 0.01 rad per pixel. The ±1.4 rad clamp keeps the view from tipping over the
                // pole.
                _yaw += dx * 0.01;
                _pitch += dy * 0.01;
                _pitch = Math.Clamp(_pitch, -1.4, 1.4);
            }
            else if (_draggingPan)
            {
                // The pan step grows with distance; at distance 200 one pixel moves 0.2 units.
                // Horizontal drag moves the target in the XY plane along the current yaw, and
                // vertical drag moves it along Z.
                double scale = _distance * 0.001;
                _target = new Point3D(
                    _target.X - dx * scale * Math.Cos(_yaw),
                    _target.Y + dx * scale * Math.Sin(_yaw),
                    _target.Z + dy * scale);
            }
            _dirty = true;
            InvalidateVisual();
        }

        private void OnWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel notch scales the distance by 0.85 (closer) or 1.18 (farther), clamped to
            // 20..5000.
            double factor = e.Delta > 0 ? 0.85 : 1.18;
            _distance = Math.Clamp(_distance * factor, 20, 5000);
            _dirty = true;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            dc.DrawRectangle(BackgroundBrush, null, new Rect(0, 0, ActualWidth, ActualHeight));
            // The background is drawn even when the control is too small or nothing is loaded, so
            // the area is never left blank.
            if (ActualWidth < 10 || ActualHeight < 10) return;
            if (_heightMap == null) return;

            EnsureFramebuffer();
            if (_wb == null) return;

            if (_dirty)
            {
                _renderSw.Restart();
                // A failed rasterization is logged and the frame still goes on, pushing whatever
                // the buffer holds.
                try { RenderHeightmap(); }
                catch (Exception ex)
                {
                    try { Hardware.AsyncFileLogger.Append("cnc_log.txt",
                        $"[{DateTime.Now:HH:mm:ss.fff}] [3DRender] HIBA a renderben: {ex.GetType().Name}: {ex.Message}"); } catch { }
                }
                _renderSw.Stop();
                ProfileRenderFrame(_renderSw.Elapsed.TotalMilliseconds);
                _dirty = false;

                _wb.Lock();
                try
                {
                    // The stride is width × 4 because the staging buffer is packed BGRA with no
                    // row padding.
                    _wb.WritePixels(new Int32Rect(0, 0, _wbW, _wbH), _wbBytes, _wbW * 4, 0);
                }
                finally
                {
                    _wb.Unlock();
                }
            }

            dc.DrawImage(_wb, new Rect(0, 0, ActualWidth, ActualHeight));

            // ProjectAndDrawTool must run before DrawStockWireframe, because it refreshes the
            // camera cache that the wireframe projection reads.
            ProjectAndDrawTool(dc);
            if (_hasStockOverride) DrawStockWireframe(dc);
            DrawAxisGizmo(dc);

            var txt = new FormattedText(
                $"cell: {_cellSize:F2} mm   grid: {_gridW}×{_gridH}",
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Consolas"), 11, Brushes.LightGray);
            dc.DrawText(txt, new Point(ActualWidth - txt.Width - 8, 4));
        }

        /// <summary>
        /// Dashed pattern: 4 units drawn and 3 units gap, in multiples of the pen thickness.
        /// </summary>
        private static Pen Frozen3DPen(Color c, double thick)
        {
            var p = new Pen(new SolidColorBrush(c), thick)
            {
                DashStyle = new DashStyle(new double[] { 4, 3 }, 0)
            };
            p.Freeze();
            return p;
        }

        private void DrawStockWireframe(DrawingContext dc)
        {
            if (!_hasStockOverride) return;

            // Project returns framebuffer pixels, and this scale maps them to control units.
            double scaleX = ActualWidth  / Math.Max(1, _wbW);
            double scaleY = ActualHeight / Math.Max(1, _wbH);

            Point ToScreen(double wx, double wy, double wz)
            {
                Project(wx, wy, wz, out double px, out double py, out _);
                return new Point(px * scaleX, py * scaleY);
            }

            // The eight corners are named by min/max flags in X, Y, Z order; the lines below draw
            // the bottom face, the top face, then the four verticals.
            var p000 = ToScreen(_ovrMinX, _ovrMinY, _ovrMinZ);
            var p100 = ToScreen(_ovrMaxX, _ovrMinY, _ovrMinZ);
            var p110 = ToScreen(_ovrMaxX, _ovrMaxY, _ovrMinZ);
            var p010 = ToScreen(_ovrMinX, _ovrMaxY, _ovrMinZ);
            var p001 = ToScreen(_ovrMinX, _ovrMinY, _ovrMaxZ);
            var p101 = ToScreen(_ovrMaxX, _ovrMinY, _ovrMaxZ);
            var p111 = ToScreen(_ovrMaxX, _ovrMaxY, _ovrMaxZ);
            var p011 = ToScreen(_ovrMinX, _ovrMaxY, _ovrMaxZ);

            dc.DrawLine(StockBoxPenSim, p000, p100);
            dc.DrawLine(StockBoxPenSim, p100, p110);
            dc.DrawLine(StockBoxPenSim, p110, p010);
            dc.DrawLine(StockBoxPenSim, p010, p000);

            dc.DrawLine(StockBoxPenSim, p001, p101);
            dc.DrawLine(StockBoxPenSim, p101, p111);
            dc.DrawLine(StockBoxPenSim, p111, p011);
            dc.DrawLine(StockBoxPenSim, p011, p001);

            dc.DrawLine(StockBoxPenSim, p000, p001);
            dc.DrawLine(StockBoxPenSim, p100, p101);
            dc.DrawLine(StockBoxPenSim, p110, p111);
            dc.DrawLine(StockBoxPenSim, p010, p011);
        }

        /// <summary>
        /// Draws a 36-pixel axis triad in the lower-left panel using only the camera rotation, with
        /// no target offset or perspective, so it shows orientation alone.
        /// </summary>
        private void DrawAxisGizmo(DrawingContext dc)
        {
            double cx = 52;
            double cy = ActualHeight - 12 - 36 - 4;
            const double len = 36;

            // This local function reads the cached camera values when it is called, so
            // UpdateCameraCache has to run before the tips are computed.
            Point Proj(double wx, double wy, double wz)
            {
                double x1 = wx * _camCosYaw + wy * _camSinYaw;
                double y1 = -wx * _camSinYaw + wy * _camCosYaw;
                double z1 = wz;

                // The same vertical screen term that Project calls z2: after pitch, world Z and
                // the yawed Y mix into screen up.
                double y2 = y1 * _camSinPitch + z1 * _camCosPitch;

                return new Point(cx + x1 * len, cy - y2 * len);
            }

            var panel = new SolidColorBrush(Color.FromArgb(140, 20, 20, 30));
            dc.DrawRoundedRectangle(panel, null, new Rect(8, ActualHeight - 12 - 72 - 12, 72 + 16, 72 + 16), 6, 6);

            UpdateCameraCache();

            var origin = new Point(cx, cy);
            var xTip = Proj(1, 0, 0);
            var yTip = Proj(0, 1, 0);
            var zTip = Proj(0, 0, 1);

            DrawAxisArrow(dc, origin, xTip, Colors.OrangeRed,  "X");
            DrawAxisArrow(dc, origin, yTip, Colors.LimeGreen,  "Y");
            DrawAxisArrow(dc, origin, zTip, Colors.DeepSkyBlue, "Z");
        }

        /// <summary>
        /// The shaft is always drawn, but the arrowhead and label are skipped when the arrow is
        /// shorter than one pixel, because a zero vector cannot be normalized.
        /// </summary>
        private static void DrawAxisArrow(DrawingContext dc, Point from, Point to, Color color, string label)
        {
            var pen = new Pen(new SolidColorBrush(color), 2.0);
            pen.Freeze();
            dc.DrawLine(pen, from, to);

            var dir = new Vector(to.X - from.X, to.Y - from.Y);
            if (dir.LengthSquared < 1) return;
            dir.Normalize();
            var perp = new Vector(-dir.Y, dir.X);
            const double head = 6.0;
            // The head is a 6-pixel triangle whose two base corners sit 3 pixels to each side of
            // the shaft, 6 pixels back from the tip.
            var a = new Point(to.X - dir.X * head + perp.X * head * 0.5, to.Y - dir.Y * head + perp.Y * head * 0.5);
            var b = new Point(to.X - dir.X * head - perp.X * head * 0.5, to.Y - dir.Y * head - perp.Y * head * 0.5);

            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(to, isFilled: true, isClosed: true);
                ctx.LineTo(a, true, false);
                ctx.LineTo(b, true, false);
            }
            geo.Freeze();
            dc.DrawGeometry(new SolidColorBrush(color), null, geo);

            var txt = new FormattedText(label,
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 11, new SolidColorBrush(color), 1.25);
            txt.SetFontWeight(FontWeights.Bold);
            // The label is centred 4 pixels beyond the tip, along the arrow direction.
            dc.DrawText(txt, new Point(to.X + dir.X * 4 - txt.Width / 2, to.Y + dir.Y * 4 - txt.Height / 2));
        }

        /// <summary>
        /// Keeps the framebuffer at least 2 × 2 and reallocates the bitmap, byte buffer and depth
        /// buffer only when the pixel size changes.
        /// </summary>
        private void EnsureFramebuffer()
        {
            int desiredW = (int)Math.Max(2, ActualWidth);
            int desiredH = (int)Math.Max(2, ActualHeight);
            if (_wb != null && _wbW == desiredW && _wbH == desiredH) return;

            _wbW = desiredW;
            _wbH = desiredH;
            _wb = new WriteableBitmap(_wbW, _wbH, 96, 96, PixelFormats.Bgra32, null);
            _wbBytes = new byte[_wbW * _wbH * 4];
            _zBuf = new float[_wbW * _wbH];
        }

        /// <summary>
        /// These buffers only grow. The grid is capped at 800 × 800, which bounds their size at
        /// 640,000 entries each.
        /// </summary>
        private void EnsureProjectionBuffers(int needed)
        {
            if (needed <= _projCap && _projX.Length > 0) return;
            _projX = new double[needed];
            _projY = new double[needed];
            _projD = new double[needed];
            _projH = new float[needed];
            _projCap = needed;
        }

        /// <summary>
        /// Frames are counted only during playback. Every 30 frames the average and maximum times
        /// are logged and the counters reset; the triangle count is reported as two per node.
        /// </summary>
        private void ProfileRenderFrame(double ms)
        {
            if (!_isPlaying) return;
            _renderProfCount++;
            _renderProfSumMs += ms;
            if (ms > _renderProfMaxMs) _renderProfMaxMs = ms;
            if (_renderProfCount >= 30)
            {
                double avg = _renderProfSumMs / _renderProfCount;
                long cells = (long)_gridW * _gridH;
                try
                {
                    Hardware.AsyncFileLogger.Append("cnc_log.txt",
                        $"[{DateTime.Now:HH:mm:ss.fff}] [3DRender] {_renderProfCount} frame: " +
                        $"átlag={avg:F2}ms, max={_renderProfMaxMs:F2}ms, " +
                        $"grid={_gridW}x{_gridH} ({cells} cella, {cells * 2L} háromszög/frame), " +
                        $"cella={_cellSize:F3}mm, FB={_wbW}x{_wbH}, sebesség={_speedFactor:F1}x");
                }
                catch { }
                _renderProfCount = 0;
                _renderProfSumMs = 0;
                _renderProfMaxMs = 0;
            }
        }

        private void ClearFramebuffer()
        {
            // Negative infinity means the first triangle covering a pixel always wins the depth
            // test.
            for (int i = 0; i < _zBuf.Length; i++) _zBuf[i] = float.NegativeInfinity;
            for (int i = 0; i < _wbBytes.Length; i += 4)
            {
                _wbBytes[i + 0] = (byte)(_bgBgra & 0xFF);
                _wbBytes[i + 1] = (byte)((_bgBgra >> 8) & 0xFF);
                _wbBytes[i + 2] = (byte)((_bgBgra >> 16) & 0xFF);
                _wbBytes[i + 3] = (byte)((_bgBgra >> 24) & 0xFF);
            }
        }

        private double _camCosYaw, _camSinYaw, _camCosPitch, _camSinPitch;
        private double _camFovScale;

        /// <summary>
        /// Project, the gizmo and the overlays read these cached values, so this must run after any
        /// camera change and before projecting.
        /// </summary>
        private void UpdateCameraCache()
        {
            _camCosYaw = Math.Cos(_yaw);
            _camSinYaw = Math.Sin(_yaw);
            _camCosPitch = Math.Cos(_pitch);
            _camSinPitch = Math.Sin(_pitch);
            _camFovScale = _wbH * 0.9 / Math.Max(1, _distance);
        }

        /// <summary>
        /// Moves the point relative to the target, rotates it by yaw about Z and then by pitch, and
        /// applies a perspective divide by distance + y2. dz is clamped to 0.1 so that points at or
        /// behind the eye do not divide by zero or flip. Depth is −dz, so nearer points get larger
        /// values.
        /// </summary>
        private void Project(double wx, double wy, double wz, out double px, out double py, out double depth)
        {
            double x3 = wx - _target.X;
            double y3 = wy - _target.Y;
            double z3 = wz - _target.Z;

            double x1 = x3 * _camCosYaw + y3 * _camSinYaw;
            double y1 = -x3 * _camSinYaw + y3 * _camCosYaw;
            double z1 = z3;

            double y2 = y1 * _camCosPitch - z1 * _camSinPitch;
            double z2 = y1 * _camSinPitch + z1 * _camCosPitch;

            double dz = _distance + y2;
            if (dz < 0.1) dz = 0.1;

            // For example, with a 600-pixel-high buffer, a point at the target (dz = 200) gets 2.7
            // pixels per unit, so a point 10 units to the right lands 27 pixels right of centre.
            double fov = _wbH * 0.9 / dz;
            px = _wbW * 0.5 + x1 * fov;
            py = _wbH * 0.5 - z2 * fov;
            depth = -dz;
        }

        /// <summary>
        /// The first pass projects every grid node once. The second pass fills each grid cell as
        /// two depth-tested triangles in one flat colour, so neighbouring cells share projected
        /// corners.
        /// </summary>
        private void RenderHeightmap()
        {
            if (_heightMap == null) return;
            ClearFramebuffer();
            UpdateCameraCache();

            int w = _gridW, h = _gridH;
            EnsureProjectionBuffers(w * h);
            var px = _projX;
            var py = _projY;
            var pd = _projD;
            var ph = _projH;

            for (int gy = 0; gy < h; gy++)
            {
                double wy = _stockMinY + gy * _cellSize;
                int row = gy * w;
                for (int gx = 0; gx < w; gx++)
                {
                    double wx = _stockMinX + gx * _cellSize;
                    float wz = _heightMap[gx, gy];
                    Project(wx, wy, wz, out double spx, out double spy, out double spd);
                    px[row + gx] = spx;
                    py[row + gx] = spy;
                    pd[row + gx] = spd;
                    ph[row + gx] = wz;
                }
            }

            // The light direction is fixed in world space, so shading does not change as the
            // camera orbits.
            const double toonX = 0.4, toonY = -0.6, toonZ = 0.7;
            double toonLen = Math.Sqrt(toonX * toonX + toonY * toonY + toonZ * toonZ);
            double toonNx = toonX / toonLen, toonNy = toonY / toonLen, toonNz = toonZ / toonLen;

            double minDepth = double.MaxValue, maxDepth = double.MinValue;

            for (int gy = 0; gy < h - 1; gy++)
            {
                int row0 = gy * w;
                int row1 = (gy + 1) * w;
                double wy0 = _stockMinY + gy * _cellSize;
                double wy1 = wy0 + _cellSize;

                for (int gx = 0; gx < w - 1; gx++)
                {
                    int i00 = row0 + gx,     i10 = row0 + gx + 1;
                    int i01 = row1 + gx,     i11 = row1 + gx + 1;
                    double wx0 = _stockMinX + gx * _cellSize;
                    double wx1 = wx0 + _cellSize;

                    float z00 = ph[i00], z10 = ph[i10], z01 = ph[i01], z11 = ph[i11];
                    float surfaceZ = (z00 + z10 + z01 + z11) * 0.25f;

                    // Slopes come from averaging the two opposite edges of the cell and drive the
                    // per-cell normal (−dzdx, −dzdy, 1).
                    double dzdx = ((z10 + z11) - (z00 + z01)) * 0.5 / _cellSize;
                    double dzdy = ((z01 + z11) - (z00 + z10)) * 0.5 / _cellSize;

                    double nx = -dzdx, ny = -dzdy, nz = 1.0;
                    double nLen = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    nx /= nLen; ny /= nLen; nz /= nLen;

                    double toonDot = nx * toonNx + ny * toonNy + nz * toonNz;
                    if (toonDot < 0) toonDot = 0;
                    const double ambient = 0.28;
                    // A flat cell has a normal of (0, 0, 1) and a dot product of about 0.697 with
                    // the light, giving a shade of about 0.28 + 0.72 × 0.697 ≈ 0.78.
                    double shade = ambient + (1.0 - ambient) * toonDot;

                    uint c = ShadeColor(surfaceZ, shade);

                    // The cell is split along the i00–i11 diagonal.
                    RasterizeTri(px[i00], py[i00], pd[i00],
                                 px[i10], py[i10], pd[i10],
                                 px[i11], py[i11], pd[i11], c);
                    RasterizeTri(px[i00], py[i00], pd[i00],
                                 px[i11], py[i11], pd[i11],
                                 px[i01], py[i01], pd[i01], c);

                    if (pd[i00] < minDepth) minDepth = pd[i00];
                    if (pd[i00] > maxDepth) maxDepth = pd[i00];
                }
            }
        }

        /// <summary>
        /// Cells no more than 0.001 below the stock surface get the blue-grey uncut colour. Cut
        /// cells fade from brown toward darker tones as depth approaches maxDepth; at t = 1 the
        /// colour is (90, 50, 40) × shade before clamping.
        /// </summary>
        private uint ShadeColor(float worldZ, double shade)
        {
            double maxD = _maxDepth > 0.01 ? _maxDepth : 3;
            double depthBelow = _stockSurfaceZ - worldZ;
            if (depthBelow <= 0.001)
            {
                int ir = (int)Math.Clamp(140 * shade, 0, 255);
                int ig = (int)Math.Clamp(170 * shade, 0, 255);
                int ib = (int)Math.Clamp(210 * shade, 0, 255);
                return ToBgra(ib, ig, ir, 255);
            }
            double t = Math.Clamp(depthBelow / maxD, 0.0, 1.0);
            int r = (int)Math.Clamp((150 - 60 * t) * shade, 0, 255);
            int g = (int)Math.Clamp((110 - 60 * t) * shade, 0, 255);
            int b = (int)Math.Clamp((80 - 40 * t) * shade, 0, 255);
            return ToBgra(b, g, r, 255);
        }

        /// <summary>
        /// The arguments run blue, green, red, alpha, and the result packs them as 0xAARRGGBB,
        /// matching the byte order Bgra32 expects in memory.
        /// </summary>
        private static uint ToBgra(int b, int g, int r, int a)
        {
            return (uint)((a << 24) | (r << 16) | (g << 8) | b);
        }

        /// <summary>
        /// A bounding-box rasterizer using barycentric weights sampled at pixel centres. Dividing
        /// by the signed area makes the weights positive inside the triangle for either winding.
        /// </summary>
        private void RasterizeTri(double x0, double y0, double d0,
                                  double x1, double y1, double d1,
                                  double x2, double y2, double d2,
                                  uint colorBgra)
        {
            double minX = Math.Min(x0, Math.Min(x1, x2));
            double maxX = Math.Max(x0, Math.Max(x1, x2));
            double minY = Math.Min(y0, Math.Min(y1, y2));
            double maxY = Math.Max(y0, Math.Max(y1, y2));

            // Non-finite projected coordinates drop the triangle before they can reach the integer
            // conversions.
            if (double.IsNaN(minX) || double.IsNaN(maxX) || double.IsNaN(minY) || double.IsNaN(maxY) ||
                double.IsInfinity(minX) || double.IsInfinity(maxX) || double.IsInfinity(minY) || double.IsInfinity(maxY))
                return;

            if (maxX < 0 || minX > _wbW - 1 || maxY < 0 || minY > _wbH - 1) return;

            minX = Math.Clamp(minX, 0, _wbW - 1);
            maxX = Math.Clamp(maxX, 0, _wbW - 1);
            minY = Math.Clamp(minY, 0, _wbH - 1);
            maxY = Math.Clamp(maxY, 0, _wbH - 1);

            int xStart = Math.Max(0, (int)Math.Floor(minX));
            int xEnd = Math.Min(_wbW - 1, (int)Math.Ceiling(maxX));
            int yStart = Math.Max(0, (int)Math.Floor(minY));
            int yEnd = Math.Min(_wbH - 1, (int)Math.Ceiling(maxY));
            if (xEnd < xStart || yEnd < yStart) return;

            double area = EdgeFn(x0, y0, x1, y1, x2, y2);
            // Triangles that project to nearly zero area are skipped, which also keeps invArea
            // finite.
            if (Math.Abs(area) < 1e-6) return;
            double invArea = 1.0 / area;

            byte cb = (byte)( colorBgra        & 0xFF);
            byte cg = (byte)((colorBgra >>  8) & 0xFF);
            byte cr = (byte)((colorBgra >> 16) & 0xFF);
            byte ca = (byte)((colorBgra >> 24) & 0xFF);

            for (int py = yStart; py <= yEnd; py++)
            {
                double sy = py + 0.5;
                int rowStart = py * _wbW;
                for (int px = xStart; px <= xEnd; px++)
                {
                    double sx = px + 0.5;
                    double w0 = EdgeFn(x1, y1, x2, y2, sx, sy) * invArea;
                    double w1 = EdgeFn(x2, y2, x0, y0, sx, sy) * invArea;
                    double w2 = 1.0 - w0 - w1;

                    // A pixel centre is drawn when no weight is negative, so pixels exactly on a
                    // shared edge can be written by both triangles and the depth test decides.
                    if (w0 < 0 || w1 < 0 || w2 < 0) continue;
                    if (!((w0 > 0 && w1 > 0 && w2 > 0) ||
                          w0 == 0 || w1 == 0 || w2 == 0))
                        continue;

                    double depth = w0 * d0 + w1 * d1 + w2 * d2;
                    int p = rowStart + px;
                    // Depth is interpolated linearly in screen space from the −dz values and
                    // stored as float; a pixel is overwritten only by a nearer value.
                    if (depth <= _zBuf[p]) continue;
                    _zBuf[p] = (float)depth;

                    int off = p * 4;
                    _wbBytes[off]     = cb;
                    _wbBytes[off + 1] = cg;
                    _wbBytes[off + 2] = cr;
                    _wbBytes[off + 3] = ca;
                }
            }
        }

        /// <summary>
        /// Twice the signed area of triangle a, b, c; its sign tells which side of line a→b point c
        /// lies on.
        /// </summary>
        private static double EdgeFn(double ax, double ay, double bx, double by, double cx, double cy)
            => (cx - ax) * (by - ay) - (cy - ay) * (bx - ax);

        /// <summary>
        /// Draws the tool as a screen-space circle at the tip position. Its radius is the projected
        /// length of one tool radius along world X, with a minimum of 3 pixels so it stays visible
        /// when zoomed out.
        /// </summary>
        private void ProjectAndDrawTool(DrawingContext dc)
        {
            if (_segments == null) return;
            UpdateCameraCache();

            Project(_toolX, _toolY, _toolZ, out double sx, out double sy, out _);
            Project(_toolX + _toolDiameter / 2, _toolY, _toolZ, out double sx2, out double sy2, out _);
            double wbToScreenX = ActualWidth  / Math.Max(1, (double)_wbW);
            double wbToScreenY = ActualHeight / Math.Max(1, (double)_wbH);
            double cxScreen = sx * wbToScreenX;
            double cyScreen = sy * wbToScreenY;
            double rScreen = Math.Max(3, Math.Sqrt(
                Math.Pow((sx2 - sx) * wbToScreenX, 2) +
                Math.Pow((sy2 - sy) * wbToScreenY, 2)));

            dc.DrawEllipse(ToolFillBrush, ToolPen, new Point(cxScreen, cyScreen), rScreen, rScreen);
        }
    }
}
