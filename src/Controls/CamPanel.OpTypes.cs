using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CncController.Localization;
using CncController.Models.Cad;
using CncController.Models.Cam;
using CncController.ViewModels;

namespace CncController.Controls;

/// <summary>
/// Tapping (with the tap preset catalogue and its drawing), V-carve, 3D roughing/finishing from
/// the current STL, and the STL top silhouette as CAD contours.
/// </summary>
public partial class CamPanel
{
    /// <summary>OpType items 6 and 7 are the 3D (STL) roughing and finishing.</summary>
    private bool Is3DOpType => OpType.SelectedIndex is 6 or 7;

    private TapPreset? SelectedTapPreset =>
        TapPresetBox.SelectedIndex >= 0 ? TapPresets.All[TapPresetBox.SelectedIndex] : null;

    /// <summary>
    /// Fills pitch, diameter and depth from the chosen preset (depth: 1.5 × the nominal
    /// diameter of thread engagement) and draws the tap.
    /// </summary>
    private void TapPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SelectedTapPreset is not { } p) return;
        TapPitch.Text = p.PitchMm.ToString("0.###", CultureInfo.InvariantCulture);
        ToolDiameter.Text = p.NominalDiameterMm.ToString("0.###", CultureInfo.InvariantCulture);
        TotalDepth.Text = (1.5 * p.NominalDiameterMm).ToString("0.##", CultureInfo.InvariantCulture);

        // Tip at the bottom, axis pointing up; body two diameters long, shank one, scaled to fit.
        TapCanvas.Children.Clear();
        double s = 90 / (3 * p.NominalDiameterMm);
        TapVisual.AddTapToCanvas(TapCanvas, TapCanvas.Width / 2, TapCanvas.Height - 10, -Math.PI / 2,
            p.NominalDiameterMm * s, 2 * p.NominalDiameterMm * s, p.NominalDiameterMm * s, p.PitchMm * s, p.RightHand);
    }

    /// <summary>Rigid tapping (G84): a drill operation whose tool is a tap with the given pitch.</summary>
    private DrillOperation BuildTapOperation(ToolDefinition tool)
    {
        var preset = SelectedTapPreset;
        tool.Type = ToolType.Tap;
        tool.ThreadPitch = Parse(TapPitch.Text, 1);
        tool.IsRightHandThread = preset?.RightHand ?? true;
        tool.ThreadStandard = preset?.Name ?? "";
        return new DrillOperation { TapPeckDepth = Parse(TapPeck.Text, 0) };
    }

    /// <summary>V-carve (OpType 8) with a V bit of the given angle, no deeper than the depth box.</summary>
    private VCarveOperation BuildVCarveOperation(ToolDefinition tool)
    {
        tool.Type = ToolType.VBit;
        tool.VBitAngle = Parse(VBitAngle.Text, 90);
        return new VCarveOperation
        {
            MaxDepth = Parse(TotalDepth.Text, 3),
            AutoDepth = VAutoDepth.IsChecked == true,
            RoughingDepth = Parse(VRoughDepth.Text, 0),
            RoughingPasses = (int)Parse(VRoughPasses.Text, 1)
        };
    }

    /// <summary>
    /// 3D roughing (OpType 6) or finishing (OpType 7) of the current STL. With the polyline stock
    /// source the first closed polyline of the geometry is the boundary.
    /// </summary>
    private Mill3DOperation Build3DOperation(ToolDefinition tool, List<CadEntity> geometry)
    {
        Mill3DOperation m = OpType.SelectedIndex == 6
            ? new Mill3DRoughingOperation
            {
                StepDown = Parse(RoughStepDown.Text, 1.5),
                FinishAllowance = Parse(RoughAllowance.Text, 0.3),
                LinkMode = (PocketLinkMode)LinkModeBox.SelectedIndex,
                ArcLinkHeightPercent = Parse(ArcLinkPct.Text, 25)
            }
            : new Mill3DFinishingOperation
            {
                Strategy = (Mill3DFinishStrategy)FinishStrategyBox.SelectedIndex,
                SteepAngleDeg = Parse(SteepAngle.Text, 45),
                WaterlineStepDown = Parse(WaterlineStep.Text, 0.5),
                FinishAllowance = Parse(FinishAllowance.Text, 0)
            };
        m.Stl = _currentStl;
        m.RasterResolution = Parse(RasterRes.Text, 0.2);
        m.StepOverPercent = ParseStepOverPercent(StepOverPct, StepOverPctUnit, tool.Diameter, 40);
        m.ScanDirection = (Mill3DScanDirection)ScanDirBox.SelectedIndex;
        m.StockSource = (Mill3DStockSource)StockSourceBox.SelectedIndex;
        m.StockMinX = Parse(StockMinX.Text, 0);
        m.StockMaxX = Parse(StockMaxX.Text, 100);
        m.StockMinY = Parse(StockMinY.Text, 0);
        m.StockMaxY = Parse(StockMaxY.Text, 100);
        m.StockTopZ = Parse(StockTopZ.Text, 10);
        m.StockHeight = m.StockTopZ - Parse(StockBottomZ.Text, 0);
        m.StockBoundary = geometry.OfType<CadPolyline>().FirstOrDefault(p => p.IsClosed)?.Points.ToList();
        // "Külső él a vonalon" keeps the tool inside, "Belső él a vonalon túl" takes it outside.
        m.BoundarySide = BoundarySideBox.SelectedIndex switch { 1 => ProfileSide.Inside, 2 => ProfileSide.Outside, _ => ProfileSide.On };
        return m;
    }

    /// <summary>Adds the current STL's top silhouette to the drawing, on the active layer.</summary>
    private void AutoContour_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CadViewModel cadVm) return;
        string title = Loc.Get("Cs_AutoKontur");
        if (_currentStl == null)
        {
            MessageBox.Show(Loc.Get("Cs_EloszorToltsBeEgySTLt"), title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        List<List<CadPoint>> loops;
        try { loops = StlContourExtractor.ExtractTopSilhouette(_currentStl); }
        catch (Exception ex)
        {
            MessageBox.Show(Loc.Format("Cs_HibaAKonturGeneralasKozbenn", ex.Message), title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (loops.Count == 0)
        {
            MessageBox.Show(Loc.Get("Cs_NemTalalhatoKonturAzSTLben"), title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        cadVm.PushUndo();
        foreach (var loop in loops)
            foreach (var ent in ContourEntities(loop))
            {
                ent.Layer = cadVm.ActiveLayerName;
                cadVm.Entities.Add(ent);
            }
        MessageBox.Show(Loc.Format("Cs_KonturHozzaadvaACADhez", loops.Count), title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Slices the current STL into Z levels (<see cref="StlSlicer"/>) and adds the section contours
    /// to the drawing, on one "Z=…" layer per level (what "Szeletek → CAM" reads) or on the active layer.
    /// </summary>
    private void SliceToCad_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CadViewModel cadVm || !RequireStl()) return;
        var stl = _currentStl!;
        string title = Loc.Get("Ui_MeshSzeleteles");
        var dlg = new Views.NumberInputDialog(title, Loc.Get("Ui_MeshRetegVastagsag"), 1)
            .WithOption(Loc.Get("Ui_MeshRetegenkentLayer"), true)
            .WithDescription(Loc.Format("Ui_MeshSzeletelesLeiras", stl.Max.Z - stl.Min.Z));
        dlg.Owner = Window.GetWindow(this);
        if (dlg.ShowDialog() != true || dlg.Value1 <= 0) return;
        var triangles = stl.Triangles.Select(t => new[] { (t.V0.X, t.V0.Y, t.V0.Z), (t.V1.X, t.V1.Y, t.V1.Z), (t.V2.X, t.V2.Y, t.V2.Z) }).ToList();
        var levels = StlSlicer.Slice(triangles, dlg.Value1, dlg.OptionChecked ? null : cadVm.ActiveLayerName);
        cadVm.PushUndo();
        foreach (var pl in levels.SelectMany(l => l.Contours))
        {
            cadVm.AddLayer(pl.Layer, "#F9E2AF");
            cadVm.Entities.Add(pl);
        }
        MessageBox.Show(Loc.Format("Ui_MeshSzeletelesKesz", levels.Count, levels.Sum(l => l.Contours.Count)), title,
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// One closed loop as CAD entities: a closed polyline when <see cref="ArcFitter"/> finds no
    /// arc in it, otherwise its arcs and lines. The fit uses the fitter's widest tolerance
    /// (0.1 mm), as the silhouette comes from a 0.5 mm grid.
    /// </summary>
    private static List<CadEntity> ContourEntities(List<CadPoint> loop)
    {
        var pts = loop.ToList();
        if (pts[0] != pts[^1]) pts.Add(pts[0]);
        var segs = ArcFitter.Fit(pts.Select(p => p.X).ToList(), pts.Select(p => p.Y).ToList(), 0.1);
        if (!segs.Any(s => s.IsArc)) return new List<CadEntity> { new CadPolyline(loop, true) };

        var result = new List<CadEntity>();
        int i = 0;
        foreach (var s in segs)
        {
            CadPoint a = pts[i], b = pts[s.EndIndex];
            if (s.IsArc)
            {
                var c = new CadPoint(s.CenterU, s.CenterV);
                double a0 = Math.Atan2(a.Y - c.Y, a.X - c.X), a1 = Math.Atan2(b.Y - c.Y, b.X - c.X);
                double r = Math.Sqrt((a.X - c.X) * (a.X - c.X) + (a.Y - c.Y) * (a.Y - c.Y));
                // CadArc runs counter-clockwise: a clockwise arc is stored from its end to its start.
                result.Add(s.Ccw ? new CadArc(c, r, a0, a1) : new CadArc(c, r, a1, a0));
            }
            else result.Add(new CadLine(a, b));
            i = s.EndIndex;
        }
        return result;
    }
}
