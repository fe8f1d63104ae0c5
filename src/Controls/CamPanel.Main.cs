using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using CncController.Localization;
using CncController.Models.Cad;
using CncController.Models.Cam;
using CncController.ViewModels;

namespace CncController.Controls;

/// <summary>
/// Mill CAM panel: tool and cutting parameters, operation list, loaded STL tools and the
/// slices-to-CAM step. The host sets the 2D drawing's <see cref="CadViewModel"/> as the
/// panel's DataContext; operations take their geometry from its selection.
/// </summary>
public partial class CamPanel
{
    private readonly MillProject _project = new();
    private StlModel? _currentStl;

    // Last slicing result: one entry per Z level (the level's mid-height and its contours), the
    // XY bounds of all contours (a WPF Rect, so Bottom is the largest Y), the layer step and the
    // top of the slice stack.
    private List<(double z, List<CadEntity> entities)>? _lastSliceLayers;
    private Rect _lastSliceBounds;
    private double _lastSliceStep;
    private double _lastSliceTopZ;

    public CamPanel()
    {
        InitializeComponent();
        OpList.ItemsSource = _project.Operations;
        _project.Operations.CollectionChanged += (_, _) => ShowRefreshStale();
        TapPresetBox.ItemsSource = TapPresets.All.Select(TapPresets.Display).ToList();
    }

    private void AddOperation_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CadViewModel cadVm) return;
        var geo = cadVm.Selection.ToList();
        if (Is3DOpType) { if (!RequireStl()) return; }
        else if (geo.Count == 0)
        {
            MessageBox.Show(Loc.Get("Ui_JeloljKiElemeketA"), "CAM", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var op = BuildOperationFromUI(geo);
        _project.Add(op);
        OpList.SelectedItem = op;
    }

    /// <summary>Adds operations made elsewhere (from a 3D hole) to the list and selects the last.</summary>
    internal void AddOperations(IReadOnlyList<CamOperation> ops)
    {
        foreach (var op in ops) _project.Add(op);
        OpList.SelectedItem = ops[^1];
    }

    /// <summary>
    /// Rebuilds the selected operation from the panel's values. The CAD selection becomes its
    /// geometry when there is one, otherwise it keeps its own; the name stays when the type does.
    /// </summary>
    private void UpdateOperation_Click(object sender, RoutedEventArgs e)
    {
        if (OpList.SelectedItem is not CamOperation old) return;
        if (Is3DOpType && !RequireStl()) return;
        var sel = (DataContext as CadViewModel)?.Selection;
        var op = BuildOperationFromUI(sel is { Count: > 0 } ? sel.ToList() : old.Geometry);
        if (op.GetType() == old.GetType()) op.Name = old.Name;
        op.IsEnabled = old.IsEnabled;
        _project.Operations[_project.Operations.IndexOf(old)] = op;
        OpList.SelectedItem = op;
    }

    /// <summary>
    /// Shows the selected operation in the panel (the inverse of <see cref="BuildOperationFromUI"/>),
    /// so that "Frissítés" starts from its own values. The STL and the CAD selection are left as they are.
    /// </summary>
    private void OpList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (OpList.SelectedItem is not CamOperation op) return;
        var t = op.Tool;
        OpType.SelectedIndex = op switch
        {
            PocketOperation => 1,
            DrillOperation => t.Type == ToolType.Tap ? 5 : 2,
            TextEngravingOperation => 3,
            GrooveOperation => 4,
            Mill3DRoughingOperation => 6,
            Mill3DFinishingOperation => 7,
            VCarveOperation => 8,
            _ => 0
        };
        // The preset fills pitch, diameter and depth itself, so it goes first and the operation's values after it.
        if (OpType.SelectedIndex == 5) TapPresetBox.SelectedIndex = TapPresets.All.ToList().FindIndex(p => p.Name == t.ThreadStandard);
        Show(ToolNumber, t.Number); Show(ToolDiameter, t.Diameter); Show(SpindleSpeed, t.SpindleSpeed);
        Show(FeedRate, t.FeedRate); Show(PlungeRate, t.PlungeRate); Show(DepthPerPass, t.DepthPerPass);
        Show(TotalDepth, op.TotalDepth); Show(SafeHeight, op.SafeHeight);
        DirectionBox.SelectedIndex = (int)op.Direction;
        PlungeBox.SelectedIndex = (int)op.Plunge;
        Show(RampAngle, op.RampAngleDeg);
        RetractBetweenPasses.IsChecked = op.RetractBetweenPasses;
        if (op is PocketOperation or Mill3DOperation) StepOverPctUnit.SelectedIndex = 0;
        switch (op)
        {
            case ProfileOperation p:
                ProfileSideBox.SelectedIndex = (int)p.Side;
                Show(ProfileAllowance, p.FinishAllowance); OrderBox.SelectedIndex = (int)p.Order;
                Show(CutWidth, p.CutWidth); WidenDirBox.SelectedIndex = (int)p.WidenDirection;
                Show(WidthSteps, p.WidthSteps); Show(WidthStepover, p.WidthStepover);
                TabsEnabled.IsChecked = p.TabsEnabled; TabsManual.IsChecked = p.TabsManual;
                Show(TabCount, p.TabCount); Show(TabLength, p.TabLength); Show(TabHeight, p.TabHeight); Show(TabAngle, p.TabAngleDeg);
                break;
            case PocketOperation p:
                Show(StepOverPct, p.StepOverPercent); Show(LineAngle, p.LineAngle);
                PocketStrategyBox.SelectedIndex = (int)p.Strategy; Show(PocketAllowance, p.FinishAllowance);
                PocketLinkBox.SelectedIndex = (int)p.LinkMode; Show(PocketArcPct, p.ArcLinkHeightPercent);
                FinishContour.IsChecked = p.FinishContour;
                if (!p.ClimbMilling) DirectionBox.SelectedIndex = (int)MillDirection.Conventional;
                break;
            case DrillOperation d:
                Show(PeckDepth, d.PeckDepth); Show(Dwell, d.Dwell); Show(TapPitch, t.ThreadPitch); Show(TapPeck, d.TapPeckDepth);
                break;
            case TextEngravingOperation te:
                Show(TotalDepth, te.EngravingDepth);
                break;
            case GrooveOperation g:
                Show(GrooveWidth, g.GrooveWidth); GrooveSideBox.SelectedIndex = (int)g.WidenSide;
                break;
            case VCarveOperation v:
                Show(TotalDepth, v.MaxDepth); Show(VBitAngle, t.VBitAngle); VAutoDepth.IsChecked = v.AutoDepth; Show(VRoughDepth, v.RoughingDepth); Show(VRoughPasses, v.RoughingPasses);
                break;
            case Mill3DOperation m:
                Show(RasterRes, m.RasterResolution); Show(StepOverPct, m.StepOverPercent);
                ScanDirBox.SelectedIndex = (int)m.ScanDirection; StockSourceBox.SelectedIndex = (int)m.StockSource;
                Show(StockMinX, m.StockMinX); Show(StockMaxX, m.StockMaxX); Show(StockMinY, m.StockMinY); Show(StockMaxY, m.StockMaxY);
                Show(StockTopZ, m.StockTopZ); Show(StockBottomZ, m.StockTopZ - m.StockHeight);
                BoundarySideBox.SelectedIndex = m.BoundarySide switch { ProfileSide.Inside => 1, ProfileSide.Outside => 2, _ => 0 };
                if (m is Mill3DRoughingOperation r)
                {
                    Show(RoughStepDown, r.StepDown); Show(RoughAllowance, r.FinishAllowance);
                    LinkModeBox.SelectedIndex = (int)r.LinkMode; Show(ArcLinkPct, r.ArcLinkHeightPercent);
                }
                else if (m is Mill3DFinishingOperation f)
                {
                    FinishStrategyBox.SelectedIndex = (int)f.Strategy; Show(SteepAngle, f.SteepAngleDeg);
                    Show(WaterlineStep, f.WaterlineStepDown); Show(FinishAllowance, f.FinishAllowance);
                }
                break;
        }
    }

    private static void Show(TextBox box, double value) => box.Text = value.ToString(CultureInfo.InvariantCulture);

    private void OpenParams_Click(object sender, RoutedEventArgs e) =>
        CamParamsDialog.Show(this, ParamsSlot, ParamsHost, Loc.Get("Ui_Muvelet"), AddFromDialog, UpdateFromDialog, OpType);

    private void LoadStl_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = Loc.Get("Ui_STLBetoltes"), Filter = "STL (*.stl)|*.stl" };
        if (dlg.ShowDialog() != true) return;
        try { PublishStl(StlLoader.Load(dlg.FileName)); }
        catch (Exception ex) { MessageBox.Show(ex.Message, Loc.Get("Ui_STLBetoltes"), MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void StlStats_Click(object sender, RoutedEventArgs e) => ShowStlStats();

    /// <summary>
    /// Smooths the current STL with the passes and strength from <see cref="StlSmoothDialog"/>
    /// (<see cref="CadMeshKernel.Smooth"/>, off the UI thread); the result becomes the current STL.
    /// </summary>
    private async void SmoothStl_Click(object sender, RoutedEventArgs e)
    {
        string title = Loc.Get("Cs_MeshSimitas");
        if (_currentStl is not { } stl)
        {
            MessageBox.Show(Loc.Get("Cs_NincsBetoltottSTLAmitSimitani"), title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var dlg = new StlSmoothDialog { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        StlInfo.Text = Loc.Format("Cs_MeshSimitasFolyamatbanIteracio", dlg.Passes);
        StlModel smooth;
        try { smooth = await Task.Run(() => CadMeshKernel.Smooth(stl, dlg.Passes, dlg.Lambda)); }
        catch (Exception ex)
        {
            PublishStl(stl);
            MessageBox.Show(Loc.Format("Cs_NemSikerultAMeshSimitasan", ex.Message), Loc.Get("Cs_MeshSimitasHiba"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (smooth.Triangles.Count == 0)
        {
            PublishStl(stl);
            MessageBox.Show(Loc.Get("Cs_AMeshSimitasNemSikerult"), title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        PublishStl(smooth, Loc.Format("Cs_SimitvaHaromszog", stl.Name ?? "", dlg.Passes, smooth.Triangles.Count));
    }
    private void WallThickness_Click(object sender, RoutedEventArgs e) => ShowWallThickness();
    private void ExportStl_Click(object sender, RoutedEventArgs e) => ExportStl();
    /// <summary>Slices are read from the drawing's "Z=" layers as they are now (another project may be loaded since).</summary>
    private void SliceCam_Click(object sender, RoutedEventArgs e)
    {
        _lastSliceLayers = null;
        CreateCamFromSlices(null, false, 0);
    }

    /// <summary>G-code of the enabled operations, for the host to put into the editor.</summary>
    public event Action<string>? GCodeGenerated;

    private void GenerateGCode_Click(object sender, RoutedEventArgs e) => GCodeGenerated?.Invoke(_project.GenerateGCode());

    /// <summary>The loaded STL (null: none) to sculpt as a relief, for the host's 3D workspace.</summary>
    public event Action<StlModel?>? SculptRequested;

    private void Sculptor_Click(object sender, RoutedEventArgs e) => SculptRequested?.Invoke(_currentStl);

    private void RemoveOp_Click(object sender, RoutedEventArgs e)
    {
        if (OpList.SelectedItem is CamOperation op) _project.Remove(op);
    }

    private void MoveOpUp_Click(object sender, RoutedEventArgs e)
    {
        if (OpList.SelectedItem is CamOperation op) { _project.MoveUp(op); OpList.SelectedItem = op; }
    }

    private void MoveOpDown_Click(object sender, RoutedEventArgs e)
    {
        if (OpList.SelectedItem is CamOperation op) { _project.MoveDown(op); OpList.SelectedItem = op; }
    }

    /// <summary>Adds the taper profile chosen in <see cref="Views.TaperDialog"/> to the drawing, on the active layer.</summary>
    private void Taper_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CadViewModel cadVm) return;
        var dlg = new Views.TaperDialog { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true || dlg.SelectedSpec is not { } spec) return;
        cadVm.PushUndo();
        var profile = TaperGenerator.GenerateTaper(spec, dlg.ExtraLength, dlg.CenterZ, dlg.CenterY);
        profile.Layer = cadVm.ActiveLayerName;
        cadVm.Entities.Add(profile);
    }

    private void Gear_Click(object sender, RoutedEventArgs e) =>
        AddGenerated(new Views.GearProfileDialog { Owner = Window.GetWindow(this) }, d => d.Profile);

    private void VBeltPulley_Click(object sender, RoutedEventArgs e) =>
        AddGenerated(new Views.VBeltPulleyDialog { Owner = Window.GetWindow(this) }, d => d.Profile);

    private void Handle_Click(object sender, RoutedEventArgs e) =>
        AddGenerated(new Views.HandleDialog { Owner = Window.GetWindow(this) }, d => d.Profile);

    /// <summary>Adds the profile a generator dialog built on OK to the drawing, on the active layer.</summary>
    private void AddGenerated<T>(T dlg, Func<T, CadPolyline?> profileOf) where T : Window
    {
        if (DataContext is not CadViewModel cadVm) return;
        if (dlg.ShowDialog() != true || profileOf(dlg) is not { } profile) return;
        cadVm.PushUndo();
        profile.Layer = cadVm.ActiveLayerName;
        cadVm.Entities.Add(profile);
    }

    /// <summary>Writes the drawing's entities to a DXF file.</summary>
    private void ExportDxf_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CadViewModel cadVm) return;
        var dlg = new Microsoft.Win32.SaveFileDialog { Title = Loc.Get("Main_DxfExportTip"), Filter = "DXF (*.dxf)|*.dxf" };
        if (dlg.ShowDialog() != true) return;
        try { DxfWriter.Write(dlg.FileName, cadVm.Entities); }
        catch (Exception ex) { MessageBox.Show(ex.Message, Loc.Get("Main_DxfExportTip"), MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>Operation of the type chosen in OpType (profile, pocket, drill, engraving, groove, tapping, 3D roughing/finishing, V-carve).</summary>
    private CamOperation BuildOperationFromUI(List<CadEntity> geometry)
    {
        var tool = BuildToolFromUI();
        CamOperation op = OpType.SelectedIndex switch
        {
            1 => new PocketOperation
            {
                StepOverPercent = ParseStepOverPercent(StepOverPct, StepOverPctUnit, tool.Diameter, 50),
                LineAngle = Parse(LineAngle.Text, 0),
                Strategy = (PocketStrategy)PocketStrategyBox.SelectedIndex,
                FinishAllowance = Parse(PocketAllowance.Text, 0),
                LinkMode = (PocketLinkMode)PocketLinkBox.SelectedIndex,
                ArcLinkHeightPercent = Parse(PocketArcPct.Text, 25),
                FinishContour = FinishContour.IsChecked == true,
                // The pocket's own climb switch follows the direction box: conventional turns it off.
                ClimbMilling = DirectionBox.SelectedIndex != (int)MillDirection.Conventional
            },
            2 => new DrillOperation { PeckDepth = Parse(PeckDepth.Text, 3), Dwell = Parse(Dwell.Text, 0) },
            3 => new TextEngravingOperation { EngravingDepth = Parse(TotalDepth.Text, 0.5) },
            4 => new GrooveOperation { GrooveWidth = Parse(GrooveWidth.Text, 6), WidenSide = (GrooveWidenSide)GrooveSideBox.SelectedIndex },
            5 => BuildTapOperation(tool),
            6 or 7 => Build3DOperation(tool, geometry),
            8 => BuildVCarveOperation(tool),
            _ => new ProfileOperation
            {
                Side = (ProfileSide)ProfileSideBox.SelectedIndex,
                FinishAllowance = Parse(ProfileAllowance.Text, 0),
                Order = (CutOrder)OrderBox.SelectedIndex,
                CutWidth = Parse(CutWidth.Text, 0),
                WidthSteps = (int)Parse(WidthSteps.Text, 1),
                WidthStepover = Parse(WidthStepover.Text, 0),
                WidenDirection = (ProfileWidenDirection)WidenDirBox.SelectedIndex,
                TabsEnabled = TabsEnabled.IsChecked == true,
                TabCount = (int)Parse(TabCount.Text, 4),
                TabLength = Parse(TabLength.Text, 6),
                TabHeight = Parse(TabHeight.Text, 2),
                TabAngleDeg = Parse(TabAngle.Text, 45),
                TabsManual = TabsManual.IsChecked == true,
                // Manual tabs sit at the selected point entities, projected onto the contour.
                TabManualPoints = geometry.OfType<CadPointEntity>().Select(p => p.Position).ToList()
            }
        };
        op.Direction = (MillDirection)DirectionBox.SelectedIndex;
        op.Plunge = (PlungeStrategy)PlungeBox.SelectedIndex;
        op.RampAngleDeg = Parse(RampAngle.Text, 10);
        op.RetractBetweenPasses = RetractBetweenPasses.IsChecked == true;
        op.Name = OpType.SelectedIndex == 5 ? Loc.Get("Ui_Menetfuras") : op.TypeName;
        op.Tool = tool;
        op.TotalDepth = Parse(TotalDepth.Text, 3);
        op.SafeHeight = Parse(SafeHeight.Text, 5);
        op.Geometry = geometry;
        op.SnapshotGeometry();
        return op;
    }

    internal ToolDefinition BuildToolFromUI() => new()
    {
        Number = (int)Parse(ToolNumber.Text, 1),
        Diameter = Parse(ToolDiameter.Text, 6),
        SpindleSpeed = Parse(SpindleSpeed.Text, 12000),
        FeedRate = Parse(FeedRate.Text, 600),
        PlungeRate = Parse(PlungeRate.Text, 200),
        DepthPerPass = Parse(DepthPerPass.Text, 2)
    };

    /// <summary>Number from a text box; "2,5" and "2.5" both read as 2.5, anything else gives the fallback.</summary>
    private static double Parse(string text, double fallback) =>
        double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>
    /// Step-over as a percentage of the tool diameter. The unit box's second item is "mm": then
    /// the value is converted, e.g. 3 mm with a 6 mm tool gives 50 %.
    /// </summary>
    private static double ParseStepOverPercent(TextBox value, ComboBox unit, double toolDiameter, double fallback)
    {
        double v = Parse(value.Text, double.NaN);
        if (double.IsNaN(v) || v <= 0) return fallback;
        return unit.SelectedIndex == 1 && toolDiameter > 0 ? v / toolDiameter * 100.0 : v;
    }

    /// <summary>Makes the model the panel's current STL and shows its summary (<paramref name="head"/> in place of name and triangle count).</summary>
    internal void PublishStl(StlModel stl, string? head = null)
    {
        _currentStl = stl;
        StlInfo.Text = (head ?? $"{stl.Name}: {stl.Triangles.Count} {Loc.Get("Ui_MeshHaromszog")}, ") +
                       $"{stl.Max.X - stl.Min.X:F1} × {stl.Max.Y - stl.Min.Y:F1} × {stl.Max.Z - stl.Min.Z:F1} mm";
    }

    private bool RequireStl()
    {
        if (_currentStl != null) return true;
        MessageBox.Show(Loc.Get("Ui_NincsBetoltottSTL"), "STL", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Reads the slice cache back from the drawing: every layer whose name holds "Z=&lt;number&gt;"
    /// (one CAD layer per Z level) is a slice at that height, with its visible entities. The step
    /// is the smallest gap between levels (twice the height for a single level), and the stack's
    /// top is half a step above the highest level.
    /// </summary>
    private void RebuildSliceCacheFromLayers(CadViewModel cadVm)
    {
        var layers = new List<(double z, List<CadEntity> entities)>();
        foreach (var g in cadVm.Entities.Where(e => e.IsVisible).GroupBy(e => e.Layer))
        {
            var m = Regex.Match(g.Key, @"Z\s*=\s*(-?\d+(?:[.,]\d+)?)");
            if (!m.Success) continue;
            layers.Add((Parse(m.Groups[1].Value, 0), g.ToList()));
        }
        _lastSliceLayers = layers;
        if (layers.Count == 0) return;

        var zs = layers.Select(l => l.z).Distinct().OrderBy(z => z).ToList();
        _lastSliceStep = zs.Count > 1 ? zs.Zip(zs.Skip(1), (a, b) => b - a).Min() : Math.Abs(zs[0]) * 2;
        _lastSliceTopZ = zs[^1] + _lastSliceStep * 0.5;

        var bounds = Rect.Empty;
        foreach (var e in layers.SelectMany(l => l.entities))
        {
            var (x0, y0, x1, y1) = e.GetBounds();
            bounds.Union(new Rect(new Point(x0, y0), new Point(x1, y1)));
        }
        _lastSliceBounds = bounds;
    }
}
