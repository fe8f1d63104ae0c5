using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Threading;
using CncController.Localization;
using CncController.Models.Cad;
using CncController.Models.Cad3D;
using CncController.Models.Cad3D.Features;
using CncController.Models.Cad3D.Sculpt;
using CncController.Models.Cam;
using CncController.Services.Cad3D;

namespace CncController.ViewModels;

/// <summary>
/// The 3D view model's state and wiring: the feature tree and its list, sketch planes and
/// sketches, 3D curves, the CAD overlay, the commands, and publishing the result to the views.
/// </summary>
public sealed partial class Cad3DViewModel
{
    /// <summary>World XY frame: origin, normal +Z, x axis +X (layout of <see cref="SketchPlane.Frame"/>).</summary>
    private static readonly double[] WorldFrame = [0, 0, 0, 0, 0, 1, 1, 0, 0];

    private bool _autoRebuild = true;
    private string _status = string.Empty;
    private bool _make2DHidden;
    private bool _make2DIso;
    private double _planeOffset = 10;
    private double _planeAngle = 90;
    private double _snapStep = 1;
    private bool _showTexture = true;
    private double _brushRadius = 5;
    private double _brushStrength = 0.5;
    private double _brushFalloff = 0.5;
    private double _reliefMaxZ = 5;
    private double _reliefMinZ;
    private double _reliefCell = 0.5;
    private double _reliefWidth = 100;
    private double _reliefHeight = 100;
    private bool _overlayQueued;

    /// <summary>Signature of each feature's source outlines when last seen, by feature id.</summary>
    private readonly Dictionary<Guid, int> _sourceSig = new();

    public Cad3DViewModel(CadViewModel cad)
    {
        _cad = cad;
        Func<bool> hasTree = () => !Tree.IsEmpty;
        Func<bool> hasSource = () => _cad.Selection.Count > 0 || SelectedCurves3D.Count > 0;

        RebuildCommand = new RelayCommand(() => Rebuild(true), hasTree);
        ExportCommand = new RelayCommand(ExportResult, hasTree);
        SectionToCadCommand = new RelayCommand(SectionToCad, hasTree);
        SectionPlaneCommand = new RelayCommand(SectionOnPlane, hasTree);
        IntersectionCommand = new RelayCommand(IntersectBodies, hasTree);
        ProjectToPlaneCommand = new RelayCommand(ProjectToPlane, hasSource);
        ProjectToBodyCommand = new RelayCommand(ProjectToBody, () => hasTree() && hasSource());
        ClearCurves3DCommand = new RelayCommand(DeleteCurves3D, () => Curves3D.Count > 0);
        Make2DCommand = new RelayCommand(Make2D, hasTree);
        SolidToCamCommand = new RelayCommand(SolidToCam, () => CamRequested != null && hasTree());
        ClearIndicesCommand = new RelayCommand(() => { Selected!.Node.Indices.Clear(); OnIndicesChanged(); },
                                               () => Selected is { Node.Indices.Count: > 0 });
        ClearWorkPlaneCommand = new RelayCommand(() => SelectedPlane = Planes[0], () => HasWorkPlane);
        ClearSketchCommand = new RelayCommand(ClearSketch, () => HasSketch);
        SketchFromSelectionCommand = new RelayCommand(SketchFromSelection, () => _cad.Selection.Count > 0);
        OffsetPlaneCommand = new RelayCommand(() => OffsetWorkPlane(PlaneOffset));
        // Parameter: the axis to turn about, "U", "V" or "N" (see RotateWorkPlane).
        RotatePlaneCommand = new RelayCommand<object>(p => RotateWorkPlane(
            p?.ToString() is { Length: > 0 } s ? char.ToUpperInvariant(s[0]) : 'N', PlaneAngle));
        // Parameter: "XY", "XZ" or "YZ".
        PlaneAxisCommand = new RelayCommand<object>(p => SetWorkPlaneAxis(p?.ToString() ?? "XY"));
        AddPlaneCommand = new RelayCommand(() => AddPlane());
        PlaneAtCurveEndCommand = new RelayCommand(() => AddPlaneAtCurveEnd(false), HasOpenSelection);
        PlaneAtCurveStartCommand = new RelayCommand(() => AddPlaneAtCurveEnd(true), HasOpenSelection);
        RemovePlaneCommand = new RelayCommand(RemoveSelectedPlane, () => SelectedPlaneIsUser);
        RefreshFeatureCommand = new RelayCommand(RefreshFeaturesFromSources, () => Tree.Nodes.Any(n => n.SourceIds.Count > 0));
        DeleteCommand = new RelayCommand(() => { Tree.Remove(Selected!.Node.Id); AfterEdit(); }, () => Selected != null);
        ToggleSuppressCommand = new RelayCommand(() =>
        {
            var n = Selected!.Node;
            n.IsSuppressed = !n.IsSuppressed;
            Tree.InvalidateFrom(n.Id);
            AfterEdit();
        }, () => Selected != null);
        ClearCommand = new RelayCommand(ClearTree, hasTree);
        Func<bool> hasSelection = () => _cad.Selection.Count > 0;
        // Parameter of the type-choosing commands: a FeatureType name, e.g. "Box", "Union", "Fillet".
        AddPrimitiveCommand = new RelayCommand<object>(AddPrimitive);
        ExtrudeSelectionCommand = new RelayCommand(() => ExtrudeSelection(false), hasSelection);
        ExtrudeCutSelectionCommand = new RelayCommand(() => ExtrudeSelection(true), () => hasTree() && hasSelection());
        RevolveSelectionCommand = new RelayCommand(() => CurveFeature(FeatureType.Revolve), hasSelection);
        SweepSelectionCommand = new RelayCommand(() => CurveFeature(FeatureType.Sweep), hasSelection);
        LoftSelectionCommand = new RelayCommand(() => CurveFeature(FeatureType.Loft), hasSelection);
        EmbossSelectionCommand = new RelayCommand(() => Emboss(false), hasSelection);
        EmbossCutSelectionCommand = new RelayCommand(() => Emboss(true), () => hasTree() && hasSelection());
        CurveFeatureCommand = new RelayCommand<object>(p => { if (TypeOf(p) is { } t) CurveFeature(t); }, _ => hasSelection());
        SurfaceCommand = new RelayCommand<object>(AddSurface);
        HoleCommand = new RelayCommand(AddHole, hasTree);
        HoleToCamCommand = new RelayCommand(HoleToCam, () => SelectedIsHole && CamTool != null && CamOpsRequested != null);
        BooleanCommand = new RelayCommand<object>(AddBoolean, _ => Tree.Leaves().Count >= 2);
        ModifierCommand = new RelayCommand<object>(AddModifier, _ => hasTree());
        BossCommand = new RelayCommand(AddBoss, () => hasTree() && SketchLoops.Count > 0);
        MoveUpCommand = new RelayCommand(() => MoveSelected(-1), () => Selected != null && Tree.Nodes[0] != Selected.Node);
        MoveDownCommand = new RelayCommand(() => MoveSelected(1), () => Selected != null && Tree.Nodes[^1] != Selected.Node);
        ImportCommand = new RelayCommand(Import);
        // Parameter: a SculptBrush or its name.
        SetBrushCommand = new RelayCommand<object>(p => { if (Enum.TryParse(p?.ToString(), out SculptBrush b)) Brush = b; });
        NewReliefCommand = new RelayCommand(NewRelief);
        SculptUndoCommand = new RelayCommand(SculptUndo, () => Relief != null && _sculptUndo.Count > 0);
        ReliefToCamCommand = new RelayCommand(ReliefToCam, () => Relief != null && CamRequested != null);
        CloseReliefCommand = new RelayCommand(CloseRelief, () => Relief != null);

        InitPlanes();
        // Edits in the CAD tab reach the 3D overlay, and the features built from its outlines:
        // once per burst of changes (a bulk add bumps RenderVersion per entity), when the UI is idle.
        var ui = Dispatcher.CurrentDispatcher;
        _cad.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(CadViewModel.RenderVersion) || _overlayQueued) return;
            _overlayQueued = true;
            ui.InvokeAsync(() => { _overlayQueued = false; RefreshCadOverlay(); }, DispatcherPriority.Background);
        };
    }

    private bool HasOpenSelection() => _cad.Selection.Any(CadGeometryOps.IsOpen);

    /// <summary>Lists the tree again after a node was removed or changed, and builds when auto-rebuild is on.</summary>
    private void AfterEdit()
    {
        SyncList();
        if (AutoRebuild) Rebuild(false);
        else PublishResult();
    }

    /// <summary>Empties the whole feature tree after asking.</summary>
    private void ClearTree()
    {
        if (System.Windows.MessageBox.Show(Loc.Get("Ui_3DTorlesKerdes"), Loc.Get("Ui_3DTorol"),
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            return;
        foreach (var n in Tree.Nodes.ToList()) Tree.Remove(n.Id);
        AfterEdit();
    }

    public FeatureTree Tree { get; } = new();

    /// <summary>The feature list, one item per tree node in history order.</summary>
    public ObservableCollection<FeatureItem> Features { get; } = new();

    /// <summary>Named parameters of the selected feature.</summary>
    public ObservableCollection<FeatureParamItem> Params { get; } = new();

    /// <summary>Per-edge values of the selected fillet or chamfer, one per picked edge.</summary>
    public ObservableCollection<EdgeValueItem> EdgeValues { get; } = new();

    public ObservableCollection<SketchPlaneItem> Planes { get; } = new();

    /// <summary>Closed sketch loops on the work plane (flat u,v pairs).</summary>
    public List<double[]> SketchLoops { get; } = new();

    /// <summary>Open sketch paths on the work plane (flat u,v pairs).</summary>
    public List<double[]> SketchPaths { get; } = new();

    /// <summary>3D curves (flat x,y,z triples) from sections, intersections and projections.</summary>
    public List<double[]> Curves3D { get; } = new();

    /// <summary>Indices into <see cref="Curves3D"/> of the selected curves.</summary>
    public HashSet<int> SelectedCurves3D { get; } = new();

    /// <summary>The visible CAD entities as the 3D view draws them (see <see cref="RefreshCadOverlay"/>).</summary>
    public List<CadOverlayItem> CadOverlay { get; } = new();

    /// <summary>Signed area of a loop of flat x,y pairs (positive = counter-clockwise).</summary>
    internal static double Area(double[] l)
    {
        int n = l.Length / 2;
        double a = 0;
        for (int i = 0, j = n - 1; i < n; j = i++)
            a += l[2 * j] * l[2 * i + 1] - l[2 * i] * l[2 * j + 1];
        return a / 2;
    }

    /// <summary>
    /// Makes <paramref name="frame"/> the work plane (the world frame or null = world XY). With
    /// <paramref name="updatePlane"/> the selected plane takes the frame: a user plane moves, and
    /// a built-in plane, which stays where it is, gives a new user plane at the frame.
    /// </summary>
    private void SetWorkPlane(double[]? frame, bool updatePlane)
    {
        var f = frame == null || IsWorldFrame(frame) ? null : frame;
        if (updatePlane)
        {
            if (_selectedPlane is { IsBuiltIn: false } p)
            {
                p.Plane.Frame = (double[])(f ?? WorldFrame).Clone();
                p.Refresh();
            }
            else if (f != null && !(_selectedPlane?.Plane.Frame.SequenceEqual(f) ?? false))
            {
                AddPlane(f);
                return;
            }
        }
        WorkPlane = f;
        OnPropertyChanged(nameof(WorkPlane));
        OnPropertyChanged(nameof(HasWorkPlane));
        OnPropertyChanged(nameof(WorkPlaneText));
        OnPropertyChanged(nameof(PlaneOX));
        OnPropertyChanged(nameof(PlaneOY));
        OnPropertyChanged(nameof(PlaneOZ));
        SketchChanged?.Invoke(WorkPlane, SketchLoops);
        RaisePinnedChanged();
        // Entities on a moved plane move with it.
        if (updatePlane) RefreshCadOverlay();
    }

    /// <summary>Makes the feature list match the tree, keeping the items (and their checks) of nodes still there.</summary>
    private void SyncList()
    {
        var old = Features.ToDictionary(f => f.Node);
        Features.Clear();
        foreach (var n in Tree.Nodes)
        {
            var item = old.TryGetValue(n, out var f) ? f : new FeatureItem(n);
            item.Refresh();
            Features.Add(item);
        }
        if (_selected != null && !Features.Contains(_selected)) Selected = null;
        OnPropertyChanged(nameof(HasStatusError));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Lists and selects a node just added to the tree, and builds when auto-rebuild is on.</summary>
    private void AfterAdd(FeatureNode node)
    {
        SyncList();
        Selected = Features.FirstOrDefault(f => f.Node == node);
        if (AutoRebuild) Rebuild(false);
    }

    /// <summary>Makes <paramref name="node"/> (a cut) work on <paramref name="target"/>, placed right after it.</summary>
    private void InsertAfter(FeatureNode node, FeatureNode target) => Tree.InsertAfter(node, target);

    /// <summary>
    /// Builds the tree (<paramref name="full"/>: every node, else from the first changed one),
    /// refreshes the list and publishes the result.
    /// </summary>
    private void Rebuild(bool full)
    {
        if (full && Tree.Nodes.Count > 0) Tree.InvalidateFrom(Tree.Nodes[0].Id);
        bool ok = Tree.Rebuild(_projectDir);
        foreach (var f in Features) f.Refresh();
        Status = ok ? string.Empty : Tree.LastError ?? Loc.Get("Ui_3DNincsEredmeny");
        OnPropertyChanged(nameof(HasStatusError));
        PublishResult();
    }

    /// <summary>Fills the parameter and per-edge lists for the selected feature.</summary>
    private void RebuildParamList()
    {
        Params.Clear();
        EdgeValues.Clear();
        if (Selected != null)
        {
            var n = Selected.Node;
            foreach (var key in n.Params.Keys.ToList())
                Params.Add(new FeatureParamItem(n, key, () => OnParamChanged(n)));
            if (n.Type is FeatureType.Fillet or FeatureType.Chamfer)
            {
                // The feature-wide value: the radius of a fillet, the distance of a chamfer.
                var key = n.Type == FeatureType.Fillet ? "R" : "D";
                foreach (var edge in n.Indices.OrderBy(i => i))
                    EdgeValues.Add(new EdgeValueItem(n, key, edge, () => OnParamChanged(n)));
            }
        }
        OnPropertyChanged(nameof(HasEdgeValues));
    }

    private void OnParamChanged(FeatureNode n)
    {
        Tree.InvalidateFrom(n.Id);
        Features.FirstOrDefault(f => f.Node == n)?.Refresh();
        if (AutoRebuild) Rebuild(false);
    }

    /// <summary>
    /// Takes changed source outlines into the features pulled from them: a feature whose CAD
    /// sources (all still present and closed) changed since last seen gets their loops as its
    /// sketch and is built again. A feature whose sources are gone keeps its saved sketch.
    /// </summary>
    private void RefreshFeaturesFromSources()
    {
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            bool changed = false;
            foreach (var node in Tree.Nodes.Where(n => n.SourceIds.Count > 0 && n.Type is FeatureType.Extrude or FeatureType.ExtrudeCut))
            {
                var items = node.SourceIds.Select(id => CadOverlay.FirstOrDefault(o => o.Closed && o.Entity.PersistentId == id)).ToList();
                if (items.Any(o => o == null))
                {
                    if (_sourceSig.Remove(node.Id)) Status = Loc.Get("Ui_3DFrissitNincs");
                    continue;
                }
                int s = Signature(items.Select(o => o!.Points));
                // Not seen yet (just pulled, or loaded): the feature's own loops are the baseline.
                if (_sourceSig.GetValueOrDefault(node.Id, Signature(node.Polylines)) != s)
                {
                    // The first source is the outline, the others its holes (as OnCadEntityPulled orders them).
                    node.Polylines = items.Select(o => (double[])o!.Points.Clone()).ToList();
                    Tree.InvalidateFrom(node.Id);
                    changed = true;
                }
                _sourceSig[node.Id] = s;
            }
            if (changed)
            {
                Status = Loc.Get("Ui_3DFrissitve");
                if (AutoRebuild) Rebuild(false);
            }
        }
        finally
        {
            _refreshing = false;
        }
    }

    private static int Signature(IEnumerable<double[]> loops)
    {
        var sig = new HashCode();
        foreach (var loop in loops)
            foreach (var v in loop) sig.Add(Math.Round(v, 6));
        return sig.ToHashCode();
    }

    /// <summary>Sends the result's mesh (halved when half-section is on) and B-rep overlay to the views.</summary>
    private void PublishResult()
    {
        var mesh = Tree.ResultMesh(out var overlay);
        if (mesh != null && _halfSection) mesh = HalfOf(mesh);
        MeshGenerated?.Invoke(mesh);
        OverlayChanged?.Invoke(overlay);
        PushHighlight();
    }

    /// <summary>
    /// The triangles on the low side of the half-section cut: along Z at <see cref="SectionZ"/>,
    /// along X or Y through the middle of the mesh.
    /// </summary>
    private StlModel HalfOf(StlModel m)
    {
        static double C(System.Windows.Media.Media3D.Point3D p, int axis) => axis == 0 ? p.X : axis == 1 ? p.Y : p.Z;
        int axis = Math.Clamp(_halfAxis, 0, 2);
        double cut = axis == 2 ? _sectionZ : (C(m.Min, axis) + C(m.Max, axis)) / 2;
        var half = new StlModel { Name = m.Name };
        foreach (var t in m.Triangles)
            if ((C(t.V0, axis) + C(t.V1, axis) + C(t.V2, axis)) / 3 <= cut)
                half.AddTriangle(t.V0, t.V1, t.V2, t.Normal);
        half.RecomputeBounds();
        return WithSourceTexture(half);
    }

    /// <summary>Sends the relief's mesh to the views.</summary>
    private void PublishRelief()
    {
        if (Relief == null) return;
        _lastReliefPublish = DateTime.Now;
        ReliefMeshChanged?.Invoke(WithSourceTexture(Relief.ToMesh("Relief")));
    }

    /// <summary>
    /// For a face or edge pick the view shows the selected modifier's input solid, the one whose
    /// faces and edges are picked.
    /// </summary>
    private void ShowPickTarget()
    {
        var input = Selected?.Node.Inputs.Select(Tree.Find).FirstOrDefault(n => n != null);
        BrepOverlay? overlay = null;
        var mesh = input == null ? null : Tree.NodeMesh(input.Id, out overlay);
        if (mesh == null)
        {
            Status = Loc.Get("Ui_3DPickNincsBemenet");
            return;
        }
        MeshGenerated?.Invoke(mesh);
        OverlayChanged?.Invoke(overlay);
        PushHighlight();
    }

    /// <summary>Sends the selected feature's picked indices to the views: as faces for face picks, else as edges.</summary>
    private void PushHighlight()
    {
        IReadOnlyCollection<int> picked = Selected?.Node.Indices.ToList() ?? [];
        bool faces = Selected != null && IsFacePick(Selected.Node.Type);
        HighlightChanged?.Invoke(faces ? [] : picked, faces ? picked : []);
    }
}
