/*
 * Turns closed loops drawn on the work plane into extrude or cut features, builds such sketches
 * from entities selected in the 2D CAD, and projects the result solid into 2D drawing views. It
 * also holds the workspace's bindable state: status text, the selected feature, the result node,
 * section height and a set of selected 3D curve indices. Every change to SketchLoops or
 * SketchPaths is followed by a HasSketch notification and a SketchChanged event carrying the work
 * plane and the loops. Every change to the curve selection ends in RaiseCurves3D, which prunes
 * stale indices and republishes the curves.
 */
using CncController.Controls;
using CncController.Localization;
using CncController.Models.Cad;
using CncController.Models.Cad3D;
using CncController.Models.Cad3D.Features;
using CncController.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace CncController.ViewModels
{
    /// <summary>3D CAD workspace - a parametric feature tree whose solids are built by the
    /// bundled OCCT kernel (Models/Cad3D/OcctBridge).</summary>
    public sealed partial class Cad3DViewModel : BaseViewModel
    {
        /// <summary>
        /// Handles a pull on sketch loop loopIndex with signed height h. Non-final calls only show
        /// the live height. A final call makes an Extrude for positive h or an ExtrudeCut for
        /// negative h from the loop and the loops it encloses, and on success removes those loops
        /// from the sketch. Any given sources are copied into the node's SourceIds.
        /// </summary>
        public void OnSketchPulled(int loopIndex, double h, bool final, List<Guid>? sources = null)
        {
            if (loopIndex < 0 || loopIndex >= SketchLoops.Count) return;
            if (!final)
            {
                Status = Loc.Format("Ui_3DVazlatPullElo", h);
                return;
            }
            // A final pull under 1e-6 creates nothing and leaves the status from the last preview
            // in place.
            if (Math.Abs(h) < 1e-6) return;

            var outer = SketchLoops[loopIndex];
            var plane = WorkPlane ?? WorldFrame;
            // Symmetric pull moves the plane origin (elements 0-2) back by |h| along elements 3-5
            // and doubles the height. For example, h = -5 shifts the origin by 5 and gives h = 10,
            // so a symmetric pull always extrudes and never cuts.
            if (PullSymmetric)
            {
                double half = Math.Abs(h);
                // The plane is cloned so the shift does not alter the WorkPlane or WorldFrame
                // array itself.
                plane = (double[])plane.Clone();
                plane[0] -= plane[3] * half;
                plane[1] -= plane[4] * half;
                plane[2] -= plane[5] * half;
                h = 2 * half;
            }

            // Other loops with a smaller absolute area whose first vertex lies inside the outer
            // loop become inner loops. Only that first vertex is tested. used records their
            // indices for removal after success.
            var loops = new List<double[]> { outer };
            var used = new List<int> { loopIndex };
            for (int k = 0; k < SketchLoops.Count; k++)
            {
                if (k == loopIndex) continue;
                var inner = SketchLoops[k];
                if (Math.Abs(Area(inner)) < Math.Abs(Area(outer)) && PointInLoop(outer, inner[0], inner[1]))
                {
                    loops.Add(inner);
                    used.Add(k);
                }
            }

            // Captures loops, plane and h. Clones each polyline so that later changes to the
            // sketch list do not reach the node, drops Z0, zeroes DX and DY, and stores the signed
            // height in DZ.
            FeatureNode AddPad(FeatureType kind)
            {
                var created = Tree.Add(kind, null, Array.Empty<Guid>());
                created.Polylines = loops.Select(l => (double[])l.Clone()).ToList();
                created.SetPlane(plane);
                created.Params.Remove("Z0");
                created.Params["DX"] = 0d;
                created.Params["DY"] = 0d;
                created.Params["DZ"] = h;
                return created;
            }

            var type = h > 0 ? FeatureType.Extrude : FeatureType.ExtrudeCut;
            var node = AddPad(type);
            FeatureNode? target = null;
            if (type == FeatureType.ExtrudeCut)
            {
                // When no cut target is found, or the target resolves to the new node itself, the
                // cut node is discarded and rebuilt as a plain Extrude with the same negative
                // height.
                var targetId = Tree.FindCutTarget(node);
                target = targetId is Guid id ? Tree.Find(id) : null;
                if (target == null || ReferenceEquals(target, node))
                {
                    Tree.Remove(node.Id);
                    type = FeatureType.Extrude;
                    node = AddPad(type);
                    target = null;
                }
            }
            if (sources != null) node.SourceIds = new List<Guid>(sources);
            // Only a cut with a target is repositioned, directly after that target in tree order.
            if (target != null) InsertAfter(node, target);
            AfterAdd(node);
            // On a build error the node is removed, the list resynced and the last feature
            // selected. The loops stay in the sketch so the pull can be repeated.
            if (node.Error != null)
            {
                string error = node.Error;
                Tree.Remove(node.Id);
                SyncList();
                Selected = Features.LastOrDefault();
                if (AutoRebuild) Rebuild(false);
                Status = Loc.Format("Ui_3DVazlatPullHiba", error);
                return;
            }
            // Descending order keeps pending indices valid while removing. For example, used {2,
            // 0, 3} is removed as 3, 2, 0.
            foreach (int index in used.OrderByDescending(i => i))
                SketchLoops.RemoveAt(index);
            OnPropertyChanged(nameof(HasSketch));
            SketchChanged?.Invoke(WorkPlane, SketchLoops);
        }

        /// <summary>
        /// Even-odd ray cast to +x over a flat [x0, y0, x1, y1, ...] array; each edge the ray
        /// crosses flips the result. The y-straddle test skips horizontal edges, so the division
        /// never has a zero denominator. For the square (0,0), (2,0), (2,2), (0,2) and point (1,1),
        /// only the edge at x = 2 lies right of the point, so the result is true. An empty array
        /// returns false.
        /// </summary>
        internal static bool PointInLoop(double[] l, double x, double y)
        {
            bool inside = false;
            int n = l.Length / 2;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = l[2 * i], yi = l[2 * i + 1];
                double xj = l[2 * j], yj = l[2 * j + 1];
                if (yi > y != yj > y && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Clears both closed loops and open paths, then notifies listeners the same way
        /// SketchFromSelection does.
        /// </summary>
        private void ClearSketch()
        {
            SketchLoops.Clear();
            SketchPaths.Clear();
            OnPropertyChanged(nameof(HasSketch));
            SketchChanged?.Invoke(WorkPlane, SketchLoops);
            RaisePinnedChanged();
        }

        /// <summary>
        /// Closed selected entities (tolerance 0.001) are flattened into loops of at least 3
        /// points. Open ones become paths of at least 2 points, which is 4 coordinates. All new
        /// geometry is then recentred and appended to the current sketch.
        /// </summary>
        private void SketchFromSelection()
        {
            var closed = _cad.Selection
                .Where(e => CadGeometryOps.IsClosed(e, 0.001))
                .ToList()
                .Select(e => CadBoolean2D.Flatten(e))
                .Where(l => l.Count >= 3)
                .Select(l => l.SelectMany(p => new[] { p.X, p.Y }).ToArray())
                .ToList();
            var open = _cad.Selection
                .Where(e => CadGeometryOps.IsOpen(e))
                .Select(FlattenOpen)
                .Where(l => l != null && l.Length >= 4)
                .ToList();
            if (closed.Count == 0 && open.Count == 0) return;

            // The bounding box covers the new loops and paths together, so both keep their
            // relative placement.
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            foreach (var pts in closed.Concat(open))
            {
                for (int k = 0; k + 1 < pts.Length; k += 2)
                {
                    minX = Math.Min(minX, pts[k]);
                    maxX = Math.Max(maxX, pts[k]);
                    minY = Math.Min(minY, pts[k + 1]);
                    maxY = Math.Max(maxY, pts[k + 1]);
                }
            }
            // Recentres on the box middle. For example, x from 10 to 30 gives cx = 20, so points
            // shift to -10..10. Loops already in the sketch are not shifted.
            double cx = (minX + maxX) / 2;
            double cy = (minY + maxY) / 2;
            foreach (var pts in closed.Concat(open))
            {
                for (int k = 0; k + 1 < pts.Length; k += 2)
                {
                    pts[k] -= cx;
                    pts[k + 1] -= cy;
                }
            }

            SketchLoops.AddRange(closed);
            SketchPaths.AddRange(open);
            OnPropertyChanged(nameof(HasSketch));
            SketchChanged?.Invoke(WorkPlane, SketchLoops);
            RaisePinnedChanged();
            // The Pull tool is picked automatically only when no tool is active and at least one
            // closed loop was added.
            if (SketchTool == Sketch3DTool.None && closed.Count > 0)
                SketchTool = Sketch3DTool.Pull;
            // Reports the total loop count with the area of the first newly added loop; with no
            // loops, the path count.
            Status = closed.Count > 0
                ? Loc.Format("Ui_3DVazlatHurok", SketchLoops.Count, Math.Abs(Area(closed[0])))
                : Loc.Format("Ui_3DVazlatUt", SketchPaths.Count);
            CommandManager.InvalidateRequerySuggested();
        }

        public bool IsAvailable => OcctBridge.IsAvailable;

        public string KernelInfo => OcctBridge.IsAvailable
            ? "OCCT " + OcctBridge.Version
            : Loc.Get("Ui_OcctNemElerheto");

        public bool AutoRebuild
        {
            get => _autoRebuild;
            set => SetProperty(ref _autoRebuild, value);
        }

        public double SectionZ
        {
            get => _sectionZ;
            set
            {
                // A section height change republishes the result only while half-section view is
                // on.
                if (SetProperty(ref _sectionZ, value) && _halfSection)
                    PublishResult();
            }
        }

        public string Status
        {
            get => _status;
            // HasStatusError is re-raised with the status so error styling refreshes whenever a
            // new message appears.
            private set
            {
                if (SetProperty(ref _status, value))
                    OnPropertyChanged(nameof(HasStatusError));
            }
        }

        /// <summary>
        /// Derived from the tree's last error and node errors, not from the status text.
        /// </summary>
        public bool HasStatusError => Tree.LastError != null || Tree.Nodes.Any(n => n.Error != null);

        public FeatureItem? Selected
        {
            get => _selected;
            set
            {
                // Dependent properties refresh only on a real change. In pick mode, a selection
                // that cannot be picked turns pick mode off; otherwise the pick target is redrawn.
                if (!SetProperty(ref _selected, value)) return;
                RebuildParamList();
                OnPropertyChanged(nameof(HasSelection));
                OnPropertyChanged(nameof(SelectedIsHole));
                OnPropertyChanged(nameof(SelectedIsResult));
                OnPropertyChanged(nameof(CanPick));
                OnPropertyChanged(nameof(IndicesText));
                if (_pickActive)
                {
                    if (CanPick) ShowPickTarget();
                    else PickActive = false;
                    PickModeChanged?.Invoke(CurrentPickMode);
                    OnPropertyChanged(nameof(PickHint));
                }
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool HasSelection => Selected != null;

        public bool SelectedIsHole => Selected != null && Selected.Node.Type == FeatureType.Hole;

        public bool SelectedIsResult
        {
            get => Selected != null && Tree.ResultNodeId == Selected.Node.Id;
            // Setting true makes the selected node the result. Setting false clears the result
            // node even if it was a different node.
            set
            {
                if (Selected == null) return;
                Tree.ResultNodeId = value ? Selected.Node.Id : (Guid?)null;
                OnPropertyChanged(nameof(SelectedIsResult));
                PublishResult();
            }
        }

        /// <summary>
        /// Get-only, so each command is assigned during construction.
        /// </summary>
        public ICommand AddPrimitiveCommand { get; }
        public ICommand CurveFeatureCommand { get; }
        public ICommand SurfaceCommand { get; }
        public ICommand BossCommand { get; }
        public ICommand ExtrudeSelectionCommand { get; }
        public ICommand ExtrudeCutSelectionCommand { get; }
        public ICommand RevolveSelectionCommand { get; }
        public ICommand ImportCommand { get; }
        public ICommand BooleanCommand { get; }
        public ICommand ModifierCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand MoveUpCommand { get; }
        public ICommand MoveDownCommand { get; }
        public ICommand ToggleSuppressCommand { get; }
        public ICommand RebuildCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand SectionToCadCommand { get; }
        public ICommand SectionPlaneCommand { get; }
        public ICommand IntersectionCommand { get; }
        public ICommand ProjectToPlaneCommand { get; }
        public ICommand ProjectToBodyCommand { get; }
        public ICommand ClearCurves3DCommand { get; }
        public ICommand Make2DCommand { get; }

        public bool Make2DHidden
        {
            get => _make2DHidden;
            set => SetProperty(ref _make2DHidden, value);
        }

        public bool Make2DIso
        {
            get => _make2DIso;
            set => SetProperty(ref _make2DIso, value);
        }

        public event Action<IReadOnlyList<double[]>>? Curves3DChanged;

        /// <summary>
        /// Drops selected indices that no longer exist in Curves3D and passes listeners a copy of
        /// the list.
        /// </summary>
        private void RaiseCurves3D()
        {
            SelectedCurves3D.RemoveWhere(i => i >= Curves3D.Count);
            Curves3DChanged?.Invoke(Curves3D.ToList());
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// A negative index means nothing was hit: without toggle it clears a non-empty selection,
        /// otherwise it returns without touching the status. toggle flips one index's membership; a
        /// plain pick selects just that index.
        /// </summary>
        public void OnCurve3DPicked(int index, bool toggle)
        {
            if (index < 0)
            {
                if (toggle || SelectedCurves3D.Count == 0) return;
                SelectedCurves3D.Clear();
            }
            else if (toggle)
            {
                if (!SelectedCurves3D.Remove(index))
                    SelectedCurves3D.Add(index);
            }
            else
            {
                SelectedCurves3D.Clear();
                SelectedCurves3D.Add(index);
            }
            Status = SelectedCurves3D.Count > 0
                ? Loc.Format("Ui_3DGorbeKijelolve", SelectedCurves3D.Count)
                : string.Empty;
            RaiseCurves3D();
        }

        /// <summary>
        /// Projects the result solid into Front, Top and Left views, plus Iso when enabled, with
        /// hidden-line removal. The views are added to the 2D CAD to the right of the model's
        /// bounds as lines and polylines.
        /// </summary>
        private void Make2D()
        {
            var bounds = Tree.ResultBounds();
            if (bounds == null) return;
            // Bounds are read as [minX, minY, minZ, maxX, maxY, maxZ]. The gap is a quarter of the
            // largest extent but at least 10; an extent of 200 gives 50.
            double gap = Math.Max(10, Math.Max(bounds[3] - bounds[0], Math.Max(bounds[4] - bounds[1], bounds[5] - bounds[2])) * 0.25);

            var views = new List<(string Name, double[] Dir, double[] Up)>
            {
                ("Front", new[] { 0d, -1d, 0d }, new[] { 1d, 0d, 0d }),
                ("Top", new[] { 0d, 0d, 1d }, new[] { 1d, 0d, 0d }),
                ("Left", new[] { -1d, 0d, 0d }, new[] { 0d, -1d, 0d }),
            };
            if (Make2DIso)
                views.Add(("Iso", new[] { 0.5773502691896257, -0.5773502691896257, 0.5773502691896257 }, new[] { 0.7071067811865476, 0.7071067811865476, 0d }));

            var results = new List<(string Name, List<double[]> Lines, double MinX, double MinY, double MaxX, double MaxY)>();
            try
            {
                foreach (var view in views)
                {
                    // Each returned array holds a flag in element 0 and then x, y pairs. Flag 0
                    // marks the lines kept when hidden lines are off and the ones placed on the
                    // Make2D layer.
                    var lines = Tree.HiddenLines(view.Dir[0], view.Dir[1], view.Dir[2], view.Up[0], view.Up[1], view.Up[2], 0.05);
                    if (!Make2DHidden)
                        lines = lines.Where(l => l[0] == 0).ToList();
                    double minX = double.MaxValue, minY = double.MaxValue;
                    double maxX = double.MinValue, maxY = double.MinValue;
                    foreach (var line in lines)
                    {
                        for (int k = 1; k + 1 < line.Length; k += 2)
                        {
                            minX = Math.Min(minX, line[k]);
                            maxX = Math.Max(maxX, line[k]);
                            minY = Math.Min(minY, line[k + 1]);
                            maxY = Math.Max(maxY, line[k + 1]);
                        }
                    }
                    // A view with no lines gets zero bounds so its offsets stay finite.
                    if (lines.Count == 0)
                        minX = minY = maxX = maxY = 0;
                    results.Add((view.Name, lines, minX, minY, maxX, maxY));
                }
            }
            catch (Exception ex)
            {
                Status = ex.Message;
                return;
            }
            if (results.All(r => r.Lines.Count == 0))
            {
                Status = Loc.Get("Ui_3DMake2DUres");
                return;
            }

            var front = results[0];
            var top = results[1];
            var left = results[2];
            // Front's left edge sits two gaps right of the model's max X, and its bottom aligns
            // with model min Y. For example, maxX 100, gap 25 and front.MinX -40 give ox = 190, so
            // the view starts at x = 150. Top's top edge sits one gap below front's bottom, Left
            // sits one gap right of Front, and Iso sits right of Left, aligned with Top's top
            // edge.
            double ox = bounds[3] + gap * 2 - front.MinX;
            double oy = bounds[1] - front.MinY;
            var offsets = new (double X, double Y)[results.Count];
            offsets[0] = (ox, oy);
            offsets[1] = (ox, oy + front.MinY - gap - top.MaxY);
            offsets[2] = (ox + front.MaxX + gap - left.MinX, oy);
            if (results.Count > 3)
            {
                var iso = results[3];
                offsets[3] = (offsets[2].X + left.MaxX + gap - iso.MinX, offsets[1].Y + top.MaxY - iso.MaxY);
            }

            _cad.AddLayer("Make2D", "#CDD6F4");
            if (Make2DHidden && _cad.Layers.FirstOrDefault(x => x.Name == "Make2D takart") == null)
                _cad.Layers.Add(new LayerDefinition("Make2D takart", "#7F849C", true));
            // A single undo step is pushed before anything is added, so all generated views undo
            // together.
            _cad.PushUndo();
            _cad.ClearSelection();

            int count = 0;
            for (int v = 0; v < results.Count; v++)
            {
                // Each view gets its own group id so it can be selected as a unit.
                var groupId = Guid.NewGuid();
                foreach (var line in results[v].Lines)
                {
                    var pts = new List<CadPoint>();
                    for (int k = 1; k + 1 < line.Length; k += 2)
                        pts.Add(new CadPoint(line[k] + offsets[v].X, line[k + 1] + offsets[v].Y));
                    if (pts.Count < 2) continue;
                    // Two points become a line, more become an open polyline, and fewer than two
                    // are skipped.
                    CadEntity entity = pts.Count == 2
                        ? new CadLine(pts[0], pts[1])
                        : new CadPolyline(pts, false);
                    entity.Layer = line[0] == 0 ? "Make2D" : "Make2D takart";
                    entity.PlaneId = Guid.Empty;
                    entity.GroupId = groupId;
                    _cad.Entities.Add(entity);
                    count++;
                }
            }
            // Bumping RenderVersion makes the 2D view redraw with the new entities.
            _cad.RenderVersion++;
            Status = Loc.Format("Ui_3DMake2DKesz", count, results.Count);
        }

        /// <summary>
        /// Without add, both the 2D selection and the curve selection are replaced. Overlay indices
        /// out of range or already selected are skipped. Curve indices beyond the curve count are
        /// dropped later by RaiseCurves3D.
        /// </summary>
        public void OnBoxSelected(IReadOnlyList<int> overlayIdx, IReadOnlyList<int> curveIdx, bool add)
        {
            if (!add)
            {
                _cad.Selection.Clear();
                SelectedCurves3D.Clear();
            }
            foreach (int i in overlayIdx)
            {
                if (i >= 0 && i < CadOverlay.Count && !_cad.Selection.Contains(CadOverlay[i].Entity))
                    _cad.Selection.Add(CadOverlay[i].Entity);
            }
            foreach (int i in curveIdx)
                SelectedCurves3D.Add(i);
            _cad.RaiseInvalidate();
            Status = Loc.Format("Ui_3DBoxKijelolve", _cad.Selection.Count, SelectedCurves3D.Count);
            RaiseCurves3D();
        }

        /// <summary>
        /// With no curve selected, every 3D curve is deleted. Otherwise only the selected ones go,
        /// removed in descending index order so the remaining indices stay valid.
        /// </summary>
        private void DeleteCurves3D()
        {
            if (SelectedCurves3D.Count == 0)
            {
                Curves3D.Clear();
            }
            else
            {
                foreach (int i in SelectedCurves3D.OrderByDescending(i => i))
                    Curves3D.RemoveAt(i);
            }
            SelectedCurves3D.Clear();
            RaiseCurves3D();
        }

        /// <summary>
        /// Get-only like the commands above.
        /// </summary>
        public ICommand SolidToCamCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand ClearIndicesCommand { get; }
        public ICommand HoleCommand { get; }
        public ICommand SweepSelectionCommand { get; }
        public ICommand LoftSelectionCommand { get; }
        public ICommand EmbossSelectionCommand { get; }
        public ICommand EmbossCutSelectionCommand { get; }
        public ICommand ClearWorkPlaneCommand { get; }
        public ICommand HoleToCamCommand { get; }
        public ICommand ClearSketchCommand { get; }
        public ICommand SketchFromSelectionCommand { get; }
        public ICommand OffsetPlaneCommand { get; }
        public ICommand RotatePlaneCommand { get; }
        public ICommand PlaneAxisCommand { get; }
        public ICommand AddPlaneCommand { get; }
        public ICommand PlaneAtCurveEndCommand { get; }
        public ICommand PlaneAtCurveStartCommand { get; }
        public ICommand RemovePlaneCommand { get; }
        public ICommand RefreshFeatureCommand { get; }
    }
}
