/*
 * Drives a rotary (4th/5th axis) milling CAM workflow from a WPF panel. A mesh comes from a file
 * dialog, a caller or a saved operation; StlRotaryAnalyzer then picks a rotation axis and centre,
 * and the form fields are read into a MillRotaryOperation. That operation goes to
 * MillRotaryToolpathGenerator for motion segments, which feed the 3D simulation view and
 * RotaryGCodeEmitter, and the G-code text leaves through the GCodeGenerated event. The loaded
 * model, detected axis and centre, and last segments live in fields shared by all handlers.
 * Loading a model clears the segments, so play and final render regenerate them first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CncController.Models;
using CncController.Models.Cam;
using CncController.Models.Cad3D;
using Microsoft.Win32;

namespace CncController.Controls
{
    /// <summary>
    /// STL alapú forgástest (4./5. tengely) CAM panel.
    /// STL importálás, automatikus forgástengely-detektálás (StlRotaryAnalyzer)
    /// vagy manuális tengelyválasztás, paraméterezés, 3D szimuláció és G-kód kimenet.
    /// </summary>
    public partial class RotaryCamPanel : UserControl
    {
        /// <summary>
        /// Current mesh; null means nothing is loaded, and BuildOperation then refuses to build an
        /// operation.
        /// </summary>
        private StlModel _stl;
        /// <summary>
        /// Source file path, or null when the mesh came from a caller or a saved operation; it only
        /// chooses the diagnostics output folder.
        /// </summary>
        private string _stlPath;
        /// <summary>
        /// Segments from the last successful generation; reset to null whenever the mesh changes or
        /// is cleared, which makes play and final render regenerate.
        /// </summary>
        private List<MotionSegment> _segments;
        /// <summary>
        /// True while the axis combo is on its first (Auto) entry; BuildOperation re-analyses the
        /// mesh only when this is false.
        /// </summary>
        private bool _autoAxis = true;

        // Detektált tengely + középpont (auto mód esetén)
        private RotaryAxis _detectedAxis = RotaryAxis.AxisX;
        /// <summary>
        /// The two in-plane coordinates of the detected rotation centre, passed on unchanged as
        /// AxisCenterA/AxisCenterB.
        /// </summary>
        private double _detectedCenterA, _detectedCenterB;

        /// <summary>
        /// Az aktuális szimulációs nézet: alapértelmezetten a beágyazott 3D nézet,
        /// vagy a külső (lebegő) ablak nézete.
        /// </summary>
        private MillRotarySimulation3DView _sim;

        /// <summary>
        /// Raised with the complete program text after a successful emit.
        /// </summary>
        public event Action<string> GCodeGenerated;
        /// <summary>
        /// Raised only with true in the code shown, whenever a generation, play or final render
        /// asks for the simulation to be shown.
        /// </summary>
        public event Action<bool> SimulationVisibilityChanged;

        public RotaryCamPanel()
        {
            InitializeComponent();
            _sim = SimView; // alapértelmezetten a beágyazott 3D
            // The tool list is filled on Loaded rather than in the constructor. Each load clears
            // and refills it, keeping the selected index.
            Loaded += (_, _) => RefreshToolSelector();
            // Index 0 is the Auto entry, whose caption DetectAxis later rewrites to show the found
            // axis.
            AxisCombo.SelectedIndex = 0; // auto
        }

        /// <summary>
        /// Külső (lebegő) szimulációs nézet megadása: a forgástest 3D rajzolása
        /// onnantól a megadott nézetre történik, a beágyazott 3D sáv (oszlop)
        /// elrejtődik és a beállítópanel szélessége automatikus lesz.
        /// </summary>
        public void AttachExternalSimView(MillRotarySimulation3DView external)
        {
            // A null argument falls back to the embedded SimView, so _sim is never left null here.
            _sim = external ?? SimView;
            if (SimColumn != null) SimColumn.Width = new GridLength(0);
            if (SimHost != null) SimHost.Visibility = Visibility.Collapsed;
            // NaN is WPF's Auto width, letting the settings panel fill the space freed by the
            // hidden column.
            if (SettingsPanel != null) SettingsPanel.Width = double.NaN;
        }

        // ═════════════════════════════════════════════════════════════════════
        //  Eszközválasztó feltöltése
        // ═════════════════════════════════════════════════════════════════════

        private void RefreshToolSelector()
        {
            // Remembered before clearing, because Items.Clear resets the selection to -1.
            int keep = ToolCombo.SelectedIndex;
            ToolCombo.Items.Clear();
            foreach (var t in ToolLibrary.Instance.MillTools)
                ToolCombo.Items.Add($"{t.Name} (Ø{t.Diameter.ToString("0.##", CultureInfo.InvariantCulture)})");
            // Clamping keeps a valid selection when the list shrinks, e.g. keep 5 with 3 tools
            // gives index 2. When nothing was selected, keep -1 becomes 0, the first tool. Combo
            // indices match MillTools order, which BuildOperation and LoadOperation depend on.
            if (ToolCombo.Items.Count > 0) ToolCombo.SelectedIndex = Math.Clamp(keep, 0, ToolCombo.Items.Count - 1);
        }

        // ═════════════════════════════════════════════════════════════════════
        //  STL import
        // ═════════════════════════════════════════════════════════════════════

        private void ImportStl_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title  = Localization.Loc.Get("Cs_ForgastestSTLMegnyitasa"),
                Filter =
                    OcctBridge.ExtendFileFilter(Localization.Loc.Get("Cs_STLFajlokStlstlMindenFajl")),
                CheckFileExists = true
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // Any loader exception is caught below and shown in a message box, leaving the
                // current model untouched.
                var mesh = OcctBridge.LoadMeshFile(dlg.FileName);
                LoadStl(mesh, dlg.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Localization.Loc.Format("Cs_NemSikerultBetolteniAzSTLtn", ex.Message), "STL import hiba",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Külső helyről (pl. CAD modul) betölt egy előzetesen elkészített STL modellt.
        /// </summary>
        public void LoadStl(CncController.Models.Cam.StlModel stl, string path)
        {
            // A null model acts like the Clear button rather than keeping the old mesh.
            if (stl == null)
            {
                ClearStl_Click(this, new RoutedEventArgs());
                return;
            }
            _stl        = stl;
            _stlPath    = path;
            StlInfo.Text = $"{_stl.Name}: {_stl.Triangles.Count} háromszög, " +
                           $"bbox ({_stl.Min.X:F1};{_stl.Min.Y:F1};{_stl.Min.Z:F1}) → " +
                           $"({_stl.Max.X:F1};{_stl.Max.Y:F1};{_stl.Max.Z:F1})";

            // Detection must run before SetReferenceStl so the view receives the new axis and
            // centre, not those of the previous mesh.
            DetectAxis();
            // Old segments belong to the previous mesh; clearing them forces regeneration before
            // the next play.
            _segments = null;
            _sim?.SetReferenceStl(_stl, _detectedAxis,
                                  _detectedCenterA, _detectedCenterB);
        }

        private void ClearStl_Click(object sender, RoutedEventArgs e)
        {
            _stl        = null;
            _stlPath    = null;
            _segments   = null;
            StlInfo.Text = Localization.Loc.Get("Cs_NincsBetoltottSTL");
            AxisInfo.Text = "";
            StatusInfo.Text = "";
            // The reference mesh is reset with the X axis and centre 0,0.
            _sim.SetReferenceStl(null, RotaryAxis.AxisX, 0, 0);
        }

        // ═════════════════════════════════════════════════════════════════════
        //  Tengely-detektálás
        // ═════════════════════════════════════════════════════════════════════

        private void DetectAxis()
        {
            if (_stl == null) return;
            try
            {
                // On failure the previous _detectedAxis and centre stay in place and only the
                // error text is shown.
                var res = StlRotaryAnalyzer.Analyze(_stl);
                _detectedAxis    = res.Best.Axis;
                _detectedCenterA = res.Best.CenterA;
                _detectedCenterB = res.Best.CenterB;

                AxisInfo.Text =
                    $"Auto: {AxisName(res.Best.Axis)} " +
                    $"(pont {res.Best.Score:P0}, R≈{res.Best.MeanRadius:F1}mm, " +
                    $"hossz {res.Best.AxisLength:F1}mm)";
                // Stock sugár default = legnagyobb radiális távolság.
                if (ParseD(StockRadiusBox.Text, 0) <= 0)
                    StockRadiusBox.Text = res.Best.MaxRadius.ToString("0.###", CultureInfo.InvariantCulture);

                // Auto kombó elem feliratában a detektált tengely zárójelben
                if (AxisCombo.Items[0] is ComboBoxItem item)
                    item.Content = $"Auto ({AxisName(res.Best.Axis)})";
            }
            catch (Exception ex)
            {
                AxisInfo.Text = "Auto-detect hiba: " + ex.Message;
            }
        }

        private void AxisCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Any non-zero index is a manual axis choice.
            _autoAxis = AxisCombo.SelectedIndex == 0;
        }

        private void ShowStl_Changed(object sender, RoutedEventArgs e)
        {
            if (_sim == null) return;
            _sim.ShowStl = ShowStlCheck.IsChecked == true;
        }

        private void ShowToolpath_Changed(object sender, RoutedEventArgs e)
        {
            if (_sim == null) return;
            _sim.ShowToolpath = ShowToolpathCheck.IsChecked == true;
        }

        /// <summary>
        /// Every value other than X and Y, including any future enum member, is shown as Z.
        /// </summary>
        private static string AxisName(RotaryAxis a) => a switch
        {
            RotaryAxis.AxisX => "X",
            RotaryAxis.AxisY => "Y",
            _                => "Z",
        };

        /// <summary>
        /// A panelen beállított paraméterek alapján létrehozza a forgástest-műveletet.
        /// Tengely-középpont: auto módnál a detektált érték, manuális tengelyválasztásnál
        /// az STL-elemzés adott tengelyre kapott eredménye.
        /// </summary>
        public Models.Cam.MillRotaryOperation BuildOperationForProject()
        {
            // Shares BuildOperation's side effects: status text, the static diagnostics settings
            // and null when no mesh is loaded.
            return BuildOperation();
        }

        /// <summary>
        /// Projekt-művelet (Models.Cam.MillRotaryOperation) visszatöltése a panelbe
        /// (formok tartalma visszaállítva a mentés-pillanatnyi állapotból).
        /// </summary>
        public void LoadOperation(Models.Cam.MillRotaryOperation op)
        {
            if (op == null) return;

            var inv = CultureInfo.InvariantCulture;
            // STL: csak ha még nincs bevitt modell (pl. a CAD modulból töltött)
            if (op.Stl != null && _stl == null)
                LoadStl(op.Stl, null);

            // A saved operation always selects a manual entry (1–3), never Auto, so its stored
            // axis is restored exactly.
            AxisCombo.SelectedIndex = op.Axis switch
            {
                RotaryAxis.AxisX => 1,
                RotaryAxis.AxisY => 2,
                _ => 3,
            };
            // Mapping is the inverse of the one in BuildOperation; Indexed and any other value map
            // to 0.
            StrategyCombo.SelectedIndex = op.Strategy switch
            {
                Models.Cam.RotaryStrategy.Wrap => 1,
                Models.Cam.RotaryStrategy.Simultaneous => 2,
                _ => 0,
            };
            // Invariant "G" formatting round-trips through ParseD's invariant-first parsing.
            StockRadiusBox.Text  = op.StockRadius.ToString("G", inv);
            AngStepBox.Text      = op.AngularStepDeg.ToString("G", inv);
            AxialStepBox.Text    = op.AxialStepOverPercent.ToString("G", inv);
            RasterBox.Text       = op.RasterResolution.ToString("G", inv);
            AllowanceBox.Text    = op.FinishAllowance.ToString("G", inv);
            RadialStepBox.Text   = op.RadialStepDown.ToString("G", inv);
            SidesBox.Text        = op.Sides.ToString(inv);

            // Szerszámválasztó: számozott szerszám keresése a szerszámtárban
            if (ToolCombo.Items.Count == 0) RefreshToolSelector();
            // Matches by tool number rather than position; if no tool has that number, the current
            // selection is left unchanged.
            for (int i = 0; i < ToolLibrary.Instance.MillTools.Count; i++)
                if (ToolLibrary.Instance.MillTools[i].Number == op.Tool.Number)
                {
                    ToolCombo.SelectedIndex = i;
                    break;
                }
        }

        private Models.Cam.MillRotaryOperation BuildOperation()
        {
            if (_stl == null)
            {
                StatusInfo.Text = Localization.Loc.Get("Cs_ToltsBeElobbEgyForgastest");
                return null;
            }

            int idx = AxisCombo.SelectedIndex;
            // Index 0 (Auto) or any unexpected index falls back to the detected axis.
            RotaryAxis axis = idx switch
            {
                1 => RotaryAxis.AxisX,
                2 => RotaryAxis.AxisY,
                3 => RotaryAxis.AxisZ,
                _ => _detectedAxis,
            };

            // Manual selection of the same axis as the detected one keeps the detected centre
            // without re-analysing.
            double centerA = _detectedCenterA, centerB = _detectedCenterB;
            if (!_autoAxis && axis != _detectedAxis)
            {
                // Manuális választás: a választott tengely középpontja az analízis eredményéből.
                try
                {
                    var res = StlRotaryAnalyzer.Analyze(_stl);
                    // If several results share the axis, the last one in res.All wins.
                    foreach (var f in res.All)
                        if (f.Axis == axis) { centerA = f.CenterA; centerB = f.CenterB; }
                }
                catch { /* nem kritikus, auto-detect értékei maradnak */ }
            }

            var op = new MillRotaryOperation
            {
                Name        = "Rotary",
                Stl         = _stl,
                Axis        = axis,
                Strategy    = StrategyCombo.SelectedIndex switch
                {
                    1 => RotaryStrategy.Wrap,
                    2 => RotaryStrategy.Simultaneous,
                    _ => RotaryStrategy.Indexed,
                },
                AxisCenterA = centerA, AxisCenterB = centerB,
                StockRadius         = ParseD(StockRadiusBox.Text, 0),
                AngularStepDeg      = ParseD(AngStepBox.Text, 5),
                AxialStepOverPercent= ParseD(AxialStepBox.Text, 40),
                RasterResolution    = ParseD(RasterBox.Text, 0.3),
                FinishAllowance     = ParseD(AllowanceBox.Text, 0),
                RadialStepDown      = ParseD(RadialStepBox.Text, 1),
                Sides               = (int)ParseD(SidesBox.Text, 0),
            };

            int ti = ToolCombo.SelectedIndex;
            // With no valid selection, op.Tool is not assigned here.
            if (ti >= 0 && ti < ToolLibrary.Instance.MillTools.Count)
                op.Tool = ToolLibrary.Instance.MillTools[ti];

            // Diagnosztika .csv kiírása a forrás STL mappájába
            MillRotaryToolpathGenerator.DiagnosticsEnabled  = DiagnosticsCheck.IsChecked == true;
            // These are static settings on the generator type, so they affect every later Generate
            // call until they are set again.
            MillRotaryToolpathGenerator.DiagnosticsDirectory = !string.IsNullOrEmpty(_stlPath)
                ? Path.GetDirectoryName(_stlPath)
                : null;

            return op;
        }

        private void Generate_Click(object sender, RoutedEventArgs e)
        {
            var op = BuildOperation();
            if (op == null) return;
            try
            {
                // On exception, _segments keeps its previous value and the view is not reloaded.
                _segments = MillRotaryToolpathGenerator.Generate(op);
                _sim.LoadSegments(_segments, op);
                // Forces a redraw so the new path appears without waiting for other input.
                _sim.InvalidateVisual();
                SimulationVisibilityChanged?.Invoke(true);
                StatusInfo.Text = Localization.Loc.Format("Cs_GeneralvaSzegmensNyomdMegA", _segments.Count, op.Strategy);
            }
            catch (Exception ex)
            {
                StatusInfo.Text = Localization.Loc.Format("Cs_GeneralasiHiba", ex.Message);
            }
        }

        private void EmitGcode_Click(object sender, RoutedEventArgs e)
        {
            var op = BuildOperation();
            if (op == null) return;
            try
            {
                // The toolpath is generated again from the current parameters, so edits made
                // after the last generation reach the G-code.
                _segments = MillRotaryToolpathGenerator.Generate(op);
                _sim.LoadSegments(_segments, op);
                // Emitted from the same freshly generated segments that were just loaded into the
                // view, so preview and output match.
                string gcode = RotaryGCodeEmitter.Emit(op, _segments);
                GCodeGenerated?.Invoke(gcode);
                StatusInfo.Text = Localization.Loc.Get("Cs_GkodKibocsatva");
            }
            catch (Exception ex)
            {
                StatusInfo.Text = Localization.Loc.Format("Cs_GkodHiba", ex.Message);
            }
        }

        // ═════════════════════════════════════════════════════════════════════
        //  3D szimuláció-vezérlés
        // ═════════════════════════════════════════════════════════════════════

        private void SimPlay_Click(object sender, RoutedEventArgs e)
        {
            // Generation errors are only reported in StatusInfo; playback is still started
            // afterwards.
            if (_segments == null) Generate_Click(sender, e);
            SimulationVisibilityChanged?.Invoke(true);
            _sim.Play();
        }
        private void SimPause_Click(object sender, RoutedEventArgs e) => _sim.Pause();
        private void SimStop_Click(object sender, RoutedEventArgs e)  => _sim.Stop();
        private void SimFinal_Click(object sender, RoutedEventArgs e) 
        {
            // Same lazy generation as play, then the finished state is drawn instead of animated.
            if (_segments == null) Generate_Click(sender, e);
            SimulationVisibilityChanged?.Invoke(true);
            _sim.RenderFinal();
        }

        private static double ParseD(string s, double fallback)
        {
            // Invariant culture is tried first so "0.3" always parses as 0.3. The current culture
            // only serves as a fallback for a comma decimal such as "0,3". NumberStyles.Float
            // allows no thousands separator, so "0,3" fails in the invariant culture and reaches
            // the current one.
            if (double.TryParse(s, System.Globalization.NumberStyles.Float,
                CultureInfo.InvariantCulture, out double v)) return v;
            if (double.TryParse(s, System.Globalization.NumberStyles.Float,
                CultureInfo.CurrentCulture, out v)) return v;
            // Reached only when both cultures fail, e.g. empty text or letters.
            return fallback;
        }
    }
}
