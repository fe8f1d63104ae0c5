/*
 * Holds the main window's view-model state and the logic for homing checks, quick buttons,
 * coordinate systems and the position readout (DRO). Stored positions (_posX and the others) are
 * absolute machine values. WorkX, WorkY and WorkZ turn them into displayed values by subtracting
 * the active G54–G58 work offset and the active tool offset, and the DroX and DroY setters reverse
 * that sum to store a new work or tool offset. Quick-button codes are used in two ways:
 * ExecuteQuickButton sends them line by line through ExecuteMdi, and ExpandQuickButtonLines
 * splices them into a parsed program in place of bare Q1–Q10 lines. Setters raise change
 * notifications for every dependent display value, and RefreshDro re-raises the whole DRO and
 * offset set after any offset or coordinate-system change.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CncController.Models;
using CncController.Hardware;
using CncController.Localization;
using CncController.Motion;
using CncController.Parsing;

namespace CncController.ViewModels
{
    public sealed partial class MainViewModel : BaseViewModel, IDisposable
    {
        /// <summary>
        /// Assigned null! so the compiler accepts it as non-null; it must be set before any mode
        /// property, homing check or touch-off reads it.
        /// </summary>
        private PinConfig _pinConfig = null!;
        private MasterStepGenerator _masterGenerator = null!;
        private LptPort _port = null!;
        private GrblController _grbl = null!;
        private Stb4100Controller _stb4100 = null!;
        /// <summary>
        /// Readonly UI dispatcher; ConfirmHomeDirection uses it to marshal the message box onto the
        /// UI thread.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        private StepGenerator _stepGenerator = null!;
        private CancellationTokenSource? _cts;
        private Thread? _runThread;

        // Stall detection state
        private long _lastStallCount;
        private long _lastSegDiagUiMs;
        private long _lastStallUiMs;

        // Mesa jog (lazy-initialized on first Mesa jog use)
        private Mesa7i96SController? _mesaJog;
        private bool _mesaJogInitDone;

        // Continuous jog
        private CncController.Motion.StepGenerator? _jogGenerator;
        private CancellationTokenSource? _jogCts;
        private Thread? _jogThread;
        private CncController.Motion.HomingSequence? _homing;
        private Stb4100HomingSequence? _stb4100Homing;
        private CancellationTokenSource? _homeCts;
        private readonly DispatcherTimer _posTimer;

        // Active generator for live position updates (main or jog)
        private StepGenerator? _activeGenerator;

        private int _lastPosVersion;

        private int _lastSegment;

        // STB-4100 feed-sensor low-pass filter state.
        private long _stb4100FeedLastTicks;
        private double _stb4100FeedEma;
        /// <summary>
        /// Static, so one value is shared by every MainViewModel instance for the life of the
        /// process.
        /// </summary>
        private static bool _hotPathWarmedUp;
        private Cad3DViewModel? _cad3D;

        /// <summary>
        /// Maps an axis letter, upper or lower case, to its slot in the per-axis arrays: X→0, Y→1,
        /// Z→2. Any other letter, including A and C, gives -1, which callers treat as "not
        /// tracked".
        /// </summary>
        private static int AxisIndex(char axis)
        {
            switch (axis)
            {
                case 'X':
                case 'x':
                    return 0;
                case 'Y':
                case 'y':
                    return 1;
                case 'Z':
                case 'z':
                    return 2;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// A letter outside X/Y/Z yields -1 and is ignored, so only the three linear axes can ever
        /// be marked homed.
        /// </summary>
        private void MarkAxisHomed(char axis)
        {
            int idx = AxisIndex(axis);
            if (idx >= 0)
                _axisHomed[idx] = true;
        }

        /// <summary>
        /// Unknown letters report false instead of indexing out of range.
        /// </summary>
        private bool IsAxisHomed(char axis)
        {
            int idx = AxisIndex(axis);
            return idx >= 0 && _axisHomed[idx];
        }

        /// <summary>
        /// For already homed axes, checks whether the current G53 position lies on the
        /// side the home switch is configured on; collects a warning for each such axis.
        /// </summary>
        private bool CheckHomeDirectionSanity(IEnumerable<char> axesToHome, out List<string> warnings)
        {
            // A fresh list is assigned even when nothing is added, so callers never get null
            // warnings.
            warnings = new List<string>();
            // The dead band is at least 0.5 mm, or the home backoff if that is larger. Near home,
            // a position sitting just past the switch after backing off is not flagged.
            double tolerance = Math.Max(0.5, _pinConfig.HomeBackoff);
            foreach (var axis in axesToHome)
            {
                int idx = AxisIndex(axis);
                // Only axes that have been homed are checked; an unhomed position has no reliable
                // G53 reference.
                if (idx < 0 || !_axisHomed[idx]) continue;

                double pos;
                bool homeDir;
                int homeBit;
                switch (idx)
                {
                    case 0:
                        pos = _posX;
                        homeDir = _pinConfig.XHomeDir;
                        homeBit = _pinConfig.XHomeBit;
                        break;
                    case 1:
                        pos = _posY;
                        homeDir = _pinConfig.YHomeDir;
                        homeBit = _pinConfig.YHomeBit;
                        break;
                    default:
                        pos = _posZ;
                        homeDir = _pinConfig.ZHomeDir;
                        homeBit = _pinConfig.ZHomeBit;
                        break;
                }

                // A negative home bit means no switch input is configured for the axis, so there
                // is nothing to compare against; positions inside the dead band are also skipped.
                if (homeBit < 0 || Math.Abs(pos) <= tolerance) continue;

                // Warns only when the position's sign matches the configured search direction.
                // Example: homeDir true (positive search) with G53 X at +12 gives side 1 and
                // homeSide 1, so a warning is added. At -12 it is skipped.
                int side = Math.Sign(pos);
                int homeSide = homeDir ? 1 : -1;
                if (side != homeSide) continue;

                string searchDir = homeDir ? Loc.Get("Cs_POZITIV") : Loc.Get("Cs_NEGATIV");
                string switchDir = homeDir ? Loc.Get("Cs_NEGATIV") : Loc.Get("Cs_POZITIV");
                // On a lathe in diameter mode, X is shown doubled to match the DRO; +12 radius
                // appears as +24.00.
                double shown = idx == 0 && IsLatheMode && IsDiameterMode ? pos * 2 : pos;
                warnings.Add($"{axis}: jelenlegi G53 = {shown:+0.00;-0.00;0.00} mm, "
                    + Loc.Format("Cs_AKapcsoloVarhatoanAIranyban", new object[] { switchDir })
                    + Loc.Format("Cs_ABeallitasSzerintIranybaKeresne", new object[] { searchDir }));
            }
            // True when at least one axis produced a warning; the list itself is passed to
            // ConfirmHomeDirection.
            return warnings.Count > 0;
        }

        private bool ConfirmHomeDirection(List<string> warnings)
        {
            // A null or empty list needs no confirmation and lets homing proceed.
            if (warnings == null || warnings.Count == 0) return true;

            string body = Loc.Get("Cs_AJelenlegiG53PoziciokAlapjan")
                + Loc.Get("Cs_ValoszinulegAzEllenkezoIranybanVan")
                + "keresni fogjuk:\n\n  • " + string.Join("\n  • ", warnings) + "\n\n"
                + Loc.Get("Cs_OKMegisFolytatjaABeallitott")
                + Loc.Get("Cs_MegseMegszakitjaAHomolastEs");

            bool proceed = true;
            // The message box must run on the UI thread. Off-thread callers go through Invoke,
            // which is synchronous, so the caller blocks until the user answers.
            if (_dispatcher.CheckAccess())
            {
                // Cancel is the default button, so pressing Enter without choosing aborts homing;
                // only an explicit OK returns true.
                proceed = MessageBox.Show(body, Loc.Get("Cs_HomeIranyEllenorzes"),
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) == MessageBoxResult.OK;
            }
            else
            {
                _dispatcher.Invoke(() =>
                {
                    proceed = MessageBox.Show(body, Loc.Get("Cs_HomeIranyEllenorzes"),
                        MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) == MessageBoxResult.OK;
                });
            }
            return proceed;
        }

        /// <summary>
        /// Created lazily on first read and reused after that.
        /// </summary>
        public Cad3DViewModel Cad3D => _cad3D ??= new Cad3DViewModel(Cad);

        // Quick buttons for MDI panel.
        // Each button holds a program snippet that is executed line by line
        // through ExecuteMdi when clicked.
        private bool _quickButtonsAreLathe;

        /// <summary>
        /// Rebuilds the ten buttons from the store for the current mode. It indexes loaded[0..9],
        /// so the store must return at least ten entries.
        /// </summary>
        private void InitQuickButtons()
        {
            _quickButtonsAreLathe = IsLatheMode;
            var loaded = QuickButtonStore.Load(_quickButtonsAreLathe);
            QuickButtons.Clear();
            for (int i = 0; i < 10; i++)
            {
                QuickButtons.Add(new QuickButtonItemViewModel(i, loaded[i],
                    ExecuteQuickButton, EditQuickButton));
            }
        }

        /// <summary>
        /// Guards ExecuteQuickButton against starting a second button while one is still sending
        /// lines.
        /// </summary>
        private bool _quickButtonRunning;


        /// <summary>
        /// Does nothing when the mode has not changed, so unsaved in-memory button state is not
        /// discarded by a redundant reload.
        /// </summary>
        private void ReloadQuickButtonsForMode()
        {
            if (_quickButtonsAreLathe == IsLatheMode) return;
            InitQuickButtons();
        }

        private void SaveQuickButtons()
        {
            // Saves to the mode the buttons were loaded for, not the current IsLatheMode, so mill
            // buttons never overwrite the lathe set or the reverse.
            QuickButtonStore.Save(QuickButtons.Select(b => b.ToModel()).ToArray(), _quickButtonsAreLathe);
        }

        /// <summary>
        /// Opens a modal editor on the button's model. On OK it copies the result back, persists
        /// all buttons and re-parses a loaded program unless a run is in progress.
        /// </summary>
        public void EditQuickButton(int index)
        {
            if (index < 0 || index >= QuickButtons.Count) return;
            var vm = QuickButtons[index];
            var dlg = new CncController.Views.QuickButtonEditDialog(vm.ToModel())
            {
                Owner = Application.Current.MainWindow,
            };
            if (dlg.ShowDialog() == true)
            {
                vm.Name = dlg.Result.Name;
                vm.Code = dlg.Result.Code;
                vm.ImagePath = dlg.Result.ImagePath;
                vm.LatheToolNumber = dlg.Result.LatheToolNumber;
                vm.Color = dlg.Result.Color;
                OnPropertyChanged(nameof(QuickButtons));
                SaveQuickButtons();
                if (!string.IsNullOrEmpty(GcodeText) && !IsRunning)
                    ParseGcode();
            }
        }

        /// <summary>
        /// async void so it can be wired as a click callback. It awaits between lines, leaving the
        /// UI responsive while the machine works.
        /// </summary>
        public async void ExecuteQuickButton(int index)
        {
            if (index < 0 || index >= QuickButtons.Count) return;
            var btn = QuickButtons[index];
            if (string.IsNullOrWhiteSpace(btn.Code)) return;
            if (_quickButtonRunning)
            {
                Log("Gyorsgomb: előző még fut");
                return;
            }

            // Splits the snippet into lines, trims CR and whitespace, and drops blanks plus lines
            // starting with "(" or "%" before anything is sent.
            var lines = btn.Code
                .Split('\n')
                .Select(l => l.Trim('\r').Trim())
                .Where(l => !string.IsNullOrEmpty(l) && !l.StartsWith('(') && !l.StartsWith('%'))
                .ToList();

            // Set before the loop and cleared in finally, so an early return on E-stop or timeout
            // still releases the guard.
            _quickButtonRunning = true;
            try
            {
                foreach (var line in lines)
                {
                    // Block until the machine is idle before sending the next line.
                    var deadline = DateTime.UtcNow;
                    while (!NotBusy())
                    {
                        // An active E-stop abandons the remaining lines instead of waiting.
                        if (_isEStopActive) return;
                        if ((DateTime.UtcNow - deadline).TotalMinutes > 5)
                        {
                            Log("Gyorsgomb: időtúllépés, megszakítva");
                            return;
                        }
                        // Polls every 50 ms without blocking the UI thread.
                        await System.Threading.Tasks.Task.Delay(50);
                    }

                    // Each line goes through the same MDI path as typed input, by setting MdiText
                    // and then calling ExecuteMdi.
                    MdiText = line;
                    ExecuteMdi();
                }
            }
            finally { _quickButtonRunning = false; }
        }

        /// <summary>
        /// Snapshot of the quick-button codes for one-level macro expansion. A program line
        /// that is just "Q1" (..."Q10") runs the matching quick-button's code.
        /// A "Q" word alongside other words is left alone.
        /// </summary>
        private string[] SnapshotQuickButtonCodes()
        {
            // Copies the codes into an array, so expansion running off the UI thread does not read
            // the live ObservableCollection.
            return QuickButtons.Select(b => b.Code).ToArray();
        }

        /// <summary>
        /// Accepts only a line whose sole content is a Q word. Any command letter, subroutine data
        /// or extra G/M codes disqualify it.
        /// </summary>
        private static bool TryGetBareQuickButtonIndex(GCodeLine line, out int index)
        {
            index = -1;
            if (line.CommandLetter != null || line.SubroutineId >= 0
                || line.SubroutineName != null || line.SubroutineKeyword != null
                || line.ExtraGCodes != null || line.ExtraMCodes != null)
                return false;
            // Exactly one parameter, and it must be Q. "Q3 X5" has two parameters and is rejected.
            if (line.Parameters.Count != 1 || !line.Parameters.TryGetValue('Q', out double q))
                return false;
            double r = Math.Round(q);
            // Q must lie in 1..10 and be an integer within 1e-9. Q3 gives index 2; Q3.5, Q0 and
            // Q11 are rejected and the line stays as is.
            if (q < 1 || q > 10 || Math.Abs(q - r) > 1e-9) return false;
            index = (int)r - 1;
            return true;
        }

        /// <summary>
        /// Replaces every bare "Q1".."Q10" line with the matching quick-button code,
        /// kept on the Q line's number so runtime errors still point at the Q call.
        /// Returns the original list instance when no Q1..Q10 call is present.
        /// </summary>
        private static List<GCodeLine> ExpandQuickButtonLines(
            List<GCodeLine> lines, string[] codes, Action<string> log)
        {
            bool any = false;
            foreach (var l in lines)
                if (TryGetBareQuickButtonIndex(l, out _)) { any = true; break; }
            // The first pass only detects calls. When there are none, the caller gets the same
            // list instance back, with no copy.
            if (!any) return lines;

            // Pre-sized with 16 extra slots because each call usually expands to more than one
            // line.
            var expanded = new List<GCodeLine>(lines.Count + 16);
            foreach (var line in lines)
            {
                if (!TryGetBareQuickButtonIndex(line, out int idx))
                {
                    expanded.Add(line);
                    continue;
                }

                // An index beyond the snapshot is treated like an empty button.
                var code = idx < codes.Length ? codes[idx] : null;
                if (string.IsNullOrWhiteSpace(code))
                {
                    // A call to an empty button is dropped from the program (logged), not kept as
                    // a raw Q line.
                    log?.Invoke($"Q{idx + 1}: a gyorsgomb üres, sor {line.LineNumber} kihagyva");
                    continue;
                }

                // Example: lines [G0 X0, Q2, M30] with codes[1] = "G1 X5\nG1 Y5" expand to [G0 X0,
                // G1 X5, G1 Y5, M30]. Both new lines carry Q2's line number.
                int added = 0;
                foreach (var raw in code.Split('\n'))
                {
                    var t = raw.Trim('\r').Trim();
                    // Blank lines and lines starting with "%" inside the snippet are skipped
                    // before parsing.
                    if (t.Length == 0 || t[0] == '%') continue;
                    // Parsed with the calling line's number, so errors and progress point back at
                    // the Q line.
                    var sub = GCodeParser.ParseLine(t, line.LineNumber);
                    if (sub == null) continue;
                    // Expansion is one level deep. A bare Q call inside a button's code is logged
                    // and skipped, which also rules out recursion.
                    if (TryGetBareQuickButtonIndex(sub, out _))
                    {
                        log?.Invoke($"Q{idx + 1}: beágyazott Q hívás nem támogatott ({t}), kihagyva");
                        continue;
                    }
                    expanded.Add(sub);
                    added++;
                }
                log?.Invoke($"Q{idx + 1} gyorsgomb kifejtve a(z) {line.LineNumber}. sorban ({added} sor)");
            }

            return expanded;
        }

        public string GcodeText
        {
            get => _gcodeText;
            set
            {
                // Re-parses only when the text actually changed, because SetProperty returns false
                // for an equal value.
                if (SetProperty(ref _gcodeText, value))
                    ParseGcode();
            }
        }

        public ObservableCollection<GCodeLine> ParsedLines
        {
            get => _parsedLines;
            set => SetProperty(ref _parsedLines, value);
        }

        private IList<MotionSegment>? _segments;

        public IList<MotionSegment>? Segments
        {
            get => _segments;
            set => SetProperty(ref _segments, value);
        }

        /// <summary>
        /// Sets the segment array directly and resets the progress counters;
        /// bumps the parse token so a parse still in flight does not publish.
        /// </summary>
        public void SetSegmentsDirect(IList<MotionSegment>? segments)
        {
            // The token is bumped first, so a background parse that checks it at publish time sees
            // a mismatch and discards its result. These segments are then not overwritten.
            Interlocked.Increment(ref _parseToken);
            Segments = segments;
            // A null array counts as zero segments, and progress restarts from the beginning.
            TotalSegments = segments?.Count ?? 0;
            CurrentSegment = 0;
            ProgressPercent = 0;
        }

        public ObservableCollection<string> GcodeLines
        {
            get => _gcodeLines;
            set => SetProperty(ref _gcodeLines, value);
        }

        private double _posX;
        /// <summary>
        /// While the user is typing in a DRO field, position updates skip the
        /// DroX/DroY/DroZ/DroC/DroA notifications, so the field's text is not replaced mid-edit.
        /// </summary>
        private bool _droEditing;
        /// <summary>
        /// Plain field access with no change notification. The view sets it around an edit.
        /// </summary>
        public bool DroEditing { get => _droEditing; set => _droEditing = value; }

        public double PosX
        {
            get => _posX;
            set
            {
                if (SetProperty(ref _posX, value))
                {
                    // DisplayX is always raised; only the editable DroX text is held back during
                    // editing.
                    OnPropertyChanged(nameof(DisplayX));
                    if (!_droEditing)
                        OnPropertyChanged(nameof(DroX));
                }
            }
        }

        /// <summary>
        /// On a lathe in diameter mode, X is shown as a diameter: WorkX 12.5 displays as 25.
        /// </summary>
        public double DisplayX => (IsLatheMode && IsDiameterMode) ? WorkX * 2 : WorkX;

        private double _posY;
        private double _posZ;
        private double _posC;
        private double _posA;

        public double PosY
        {
            get => _posY;
            set { if (SetProperty(ref _posY, value) && !_droEditing) OnPropertyChanged(nameof(DroY)); }
        }

        public double PosZ
        {
            get => _posZ;
            set { if (SetProperty(ref _posZ, value) && !_droEditing) OnPropertyChanged(nameof(DroZ)); }
        }

        public double PosC
        {
            get => _posC;
            set { if (SetProperty(ref _posC, value) && !_droEditing) OnPropertyChanged(nameof(DroC)); }
        }

        public double PosA
        {
            get => _posA;
            set { if (SetProperty(ref _posA, value) && !_droEditing) OnPropertyChanged(nameof(DroA)); }
        }

        private int _activeToolNumber;

        public int ActiveToolNumber
        {
            get => _activeToolNumber;
            set
            {
                // A tool change alters the radius, the tool definitions, the magazine view and
                // every DRO value that subtracts the tool offset, so all of them are re-raised.
                if (SetProperty(ref _activeToolNumber, value))
                {
                    OnPropertyChanged(nameof(ActiveToolRadius));
                    OnPropertyChanged(nameof(ActiveToolDef));
                    OnPropertyChanged(nameof(ActiveLatheToolDef));
                    OnPropertyChanged(nameof(LatheMagazineTools));
                    OnPropertyChanged(nameof(ActiveToolDisplay));
                    RefreshDro();
                    OnPropertyChanged(nameof(ActiveToolOffsetX));
                    OnPropertyChanged(nameof(ActiveToolOffsetY));
                    OnPropertyChanged(nameof(ActiveToolOffsetZ));
                    OnPropertyChanged(nameof(ActivePathOffsetX));
                    OnPropertyChanged(nameof(ActivePathOffsetY));
                    OnPropertyChanged(nameof(ActivePathOffsetZ));
                }
            }
        }

        /// <summary>
        /// "T—" is shown when no tool (0 or negative) is active.
        /// </summary>
        public string ActiveToolDisplay => _activeToolNumber > 0 ? $"T{_activeToolNumber}" : "T—";
        /// <summary>
        /// 0 both when no tool is active and when the tool table has no entry for the number.
        /// </summary>
        public double ActiveToolRadius => _activeToolNumber <= 0 ? 0 : ToolTable.Instance.GetByNumber(_activeToolNumber)?.Radius ?? 0;
        /// <summary>The active T number's mill tool (null if unknown/0).</summary>
        public CncController.Models.Cam.ToolDefinition? ActiveToolDef => _activeToolNumber <= 0 ? null
            : CncController.Models.Cam.ToolLibrary.Instance.MillTools.Find(t => t.Number == _activeToolNumber);
        /// <summary>The active T number's lathe tool (null if unknown/0).</summary>
        public CncController.Models.Cam.LatheToolDefinition? ActiveLatheToolDef => _activeToolNumber <= 0 ? null
            : CncController.Models.Cam.ToolLibrary.Instance.LatheTools.Find(t => t.Number == _activeToolNumber);

        /// <summary>Lineáris magazin táblán megjelenő esztergaszerszámok,
        /// a tool library sorrendjében</summary>
        public IReadOnlyList<CncController.Controls.LatheMagazineTool>? LatheMagazineTools
        {
            get
            {
                // Null outside lathe mode or when linear tooling is off, which tells the view to
                // show no magazine.
                if (!IsLatheMode || !CncController.Models.Cam.ToolLibrary.Instance.LinearLatheMagazine)
                    return null;

                // A new list is built on every read, one entry per library lathe tool in library
                // order. A tool missing from the offset table gets X and Z offsets of 0.
                var table = ToolTable.Instance;
                var list = new List<CncController.Controls.LatheMagazineTool>();
                foreach (var def in CncController.Models.Cam.ToolLibrary.Instance.LatheTools)
                {
                    var off = table.GetByNumber(def.Number);
                    list.Add(new CncController.Controls.LatheMagazineTool(
                        def, off?.OffsetX ?? 0, off?.OffsetZ ?? 0));
                }
                return list;
            }
        }

        /// <summary>Eszközoffszet változásakor hívják — frissíti a magazin nézetet.</summary>
        public void RefreshLatheMagazine() => OnPropertyChanged(nameof(LatheMagazineTools));

        /// <summary>Linear (gang) lathe tooling on or off (<see cref="CncController.Models.Cam.ToolLibrary.LinearLatheMagazine"/>); the magazine view follows.</summary>
        public bool LinearLatheMagazine
        {
            get => CncController.Models.Cam.ToolLibrary.Instance.LinearLatheMagazine;
            // Writes through to the shared tool library singleton, then raises the magazine so the
            // view follows.
            set { CncController.Models.Cam.ToolLibrary.Instance.LinearLatheMagazine = value; RefreshLatheMagazine(); }
        }

        /// <summary>
        /// After the tool table is edited: the DRO and the lathe magazine show the new offsets, and
        /// a loaded program that is not running is re-parsed so planning applies them
        /// (<see cref="ApplyActiveToolOffset"/>).
        /// </summary>
        public void ApplyToolTable()
        {
            RefreshDro();
            OnPropertyChanged(nameof(ActiveToolRadius));
            RefreshLatheMagazine();
            // The re-parse happens only when a program is loaded and no run is active.
            if (!string.IsNullOrEmpty(GcodeText) && !IsRunning)
                ParseGcode();
        }
        public int ActiveCoordSystem
        {
            get => _activeCoordSystem;
            set
            {
                // Values outside 53..58 are ignored without notification, so the property keeps
                // its last valid system.
                if (value < 53 || value > 58) return;
                if (SetProperty(ref _activeCoordSystem, value))
                {
                    // Every per-system flag and the DRO are re-raised, because a change of system
                    // changes which offsets are subtracted.
                    OnPropertyChanged(nameof(IsG53));
                    OnPropertyChanged(nameof(CanEditDro));
                    OnPropertyChanged(nameof(CoordSystemLabel));
                    OnPropertyChanged(nameof(IsG53Active));
                    OnPropertyChanged(nameof(IsG54Active));
                    OnPropertyChanged(nameof(IsG55Active));
                    OnPropertyChanged(nameof(IsG56Active));
                    OnPropertyChanged(nameof(IsG57Active));
                    OnPropertyChanged(nameof(IsG58Active));
                    RefreshDro();
                }
            }
        }

        public bool IsG53 => _activeCoordSystem == 53;
        public bool CanEditDro => _activeCoordSystem != 53;
        public string CoordSystemLabel => $"G{_activeCoordSystem}";
        public bool IsG53Active => _activeCoordSystem == 53;
        public bool IsG54Active => _activeCoordSystem == 54;
        public bool IsG55Active => _activeCoordSystem == 55;
        public bool IsG56Active => _activeCoordSystem == 56;
        public bool IsG57Active => _activeCoordSystem == 57;
        public bool IsG58Active => _activeCoordSystem == 58;

        /// <summary>Display X = AbsoluteX - work offset - active tool X offset</summary>
        public double WorkX => IsGrblMode ? _posX : (IsG53 ? _posX : _posX - GetWorkOffset(0) - GetActiveToolOffset(0));

        /// <summary>Display Y = AbsoluteY - work offset - active tool Y offset</summary>
        public double WorkY => IsGrblMode ? _posY : (IsG53 ? _posY : _posY - GetWorkOffset(1) - GetActiveToolOffset(1));

        /// <summary>Display Z = AbsoluteZ - work offset - active tool Z offset</summary>
        public double WorkZ => IsGrblMode ? _posZ : (IsG53 ? _posZ : _posZ - GetWorkOffset(2) - GetActiveToolOffset(2));

        /// <summary>Active tool's offset on the given axis (0 if no tool is active)</summary>
        private double GetActiveToolOffset(int axis)
        {
            // No active tool, or a tool number with no table entry, contributes no offset.
            if (_activeToolNumber <= 0) return 0;
            var entry = ToolTable.Instance.GetByNumber(_activeToolNumber);
            if (entry == null) return 0;
            // Axis indexes outside 0..2 give 0.
            return axis switch { 0 => entry.OffsetX, 1 => entry.OffsetY, 2 => entry.OffsetZ, _ => 0 };
        }

        /// <summary>
        /// In G53 these report 0, so ActivePath values become 0 as well, matching the raw display.
        /// </summary>
        public double ActiveWorkOffsetX => IsG53 ? 0 : GetWorkOffset(0);
        public double ActiveWorkOffsetY => IsG53 ? 0 : GetWorkOffset(1);
        public double ActiveWorkOffsetZ => IsG53 ? 0 : GetWorkOffset(2);

        public double ActiveToolOffsetX => IsG53 ? 0 : GetActiveToolOffset(0);
        public double ActiveToolOffsetY => IsG53 ? 0 : GetActiveToolOffset(1);
        public double ActiveToolOffsetZ => IsG53 ? 0 : GetActiveToolOffset(2);

        /// <summary>
        /// Total shift between machine and displayed coordinates: the work offset plus the tool
        /// offset.
        /// </summary>
        public double ActivePathOffsetX => ActiveWorkOffsetX + ActiveToolOffsetX;
        public double ActivePathOffsetY => ActiveWorkOffsetY + ActiveToolOffsetY;
        public double ActivePathOffsetZ => ActiveWorkOffsetZ + ActiveToolOffsetZ;

        /// <summary>
        /// G54..G58 map to rows 0..4 of _workOffsets, indexed by [system, axis]. G53 gives -1 and
        /// thus offset 0.
        /// </summary>
        private double GetWorkOffset(int axis)
        {
            var wcsIdx = _activeCoordSystem - 54;
            if (wcsIdx < 0 || wcsIdx > 4) return 0;
            return _workOffsets[wcsIdx, axis];
        }

        /// <summary>
        /// Writes in G53 are silently ignored because G53 has no offset row.
        /// </summary>
        private void SetWorkOffset(int axis, double value)
        {
            var wcsIdx = _activeCoordSystem - 54;
            if (wcsIdx < 0 || wcsIdx > 4) return;
            _workOffsets[wcsIdx, axis] = value;
        }

        /// <summary>Work offset for a specific WCS (54-58) and axis (0=X,1=Y,2=Z).
        /// Used by tool-library editing, which must read/write any WCS
        /// independently of the currently active one.</summary>
        public double GetOffsetFor(int coordSystem, int axis)
        {
            var wcsIdx = coordSystem - 54;
            if (wcsIdx < 0 || wcsIdx > 4) return 0;
            return _workOffsets[wcsIdx, axis];
        }

        /// <summary>
        /// The DRO is refreshed only when the edited system is the active one, since other systems
        /// do not affect the display.
        /// </summary>
        public void SetOffsetFor(int coordSystem, int axis, double value)
        {
            var wcsIdx = coordSystem - 54;
            if (wcsIdx < 0 || wcsIdx > 4) return;
            _workOffsets[wcsIdx, axis] = value;
            if (coordSystem == _activeCoordSystem) RefreshDro();
        }

        /// <summary>
        /// Touch-off a beállított szerszámnál: a mért érték a szerszámélt
        /// (X lathe-on átmérős módban: átmérőt, máshol sugarat) jelöli, így az eredmény
        /// = jelenlegi abszolút pozíció − WCS − mért érték.
        /// </summary>
        public double ComputeToolTouchOffX(double measuredValue)
        {
            // In lathe diameter mode the measured diameter is halved first. Example: _posX 60, G54
            // X 10, measured diameter 40 gives r = 20 and an offset of 30.
            var r = IsLatheMode && IsDiameterMode ? measuredValue / 2.0 : measuredValue;
            return _posX - (IsG53 ? 0 : GetWorkOffset(0)) - r;
        }

        /// <summary>
        /// Z has no diameter handling. The result is the absolute Z less the work offset and the
        /// measured value; the work offset is taken as 0 in G53.
        /// </summary>
        public double ComputeToolTouchOffZ(double measuredValue)
            => _posZ - (IsG53 ? 0 : GetWorkOffset(2)) - measuredValue;

        public bool DroSetsToolOffset
        {
            get => _droSetsToolOffset;
            set
            {
                // This switch decides whether DRO entries change the tool offset or the work
                // offset, so the DRO is refreshed to reflect the mode.
                if (SetProperty(ref _droSetsToolOffset, value))
                    RefreshDro();
            }
        }

        /// <summary>
        /// Tool offsets are edited only when the switch is on, a tool is active and the system is
        /// not G53. Otherwise DRO entries go to the work offset.
        /// </summary>
        private bool DroEditsTool => _droSetsToolOffset && _activeToolNumber > 0 && !IsG53;

        /// <summary>
        /// Érték a szerszámhoz: a beírt (sugaras) érték alapján úgy állítja az aktív
        /// szerszám offszetjét, hogy a szerszámél oda kerüljön, ahova beírtad — a
        /// munkaoffset érintetlen marad. A szerszámtábla mentésre kerül.
        /// </summary>
        private void ApplyDroToToolOffset(int axis, double enteredRadiusValue)
        {
            // GetOrCreate adds a table entry for a tool number not yet in it, so the first entry
            // also creates the tool record.
            var t = ToolTable.Instance.GetOrCreate(_activeToolNumber);
            string name;
            switch (axis)
            {
                case 0:
                    // Chosen so that the work position minus this offset equals the entered value.
                    // Example: _posZ -20, G54 Z -50, entered 5 gives OffsetZ 25, and WorkZ = -20 +
                    // 50 - 25 = 5.
                    t.OffsetX = _posX - GetWorkOffset(0) - enteredRadiusValue;
                    name = "X";
                    break;
                case 1:
                    t.OffsetY = _posY - GetWorkOffset(1) - enteredRadiusValue;
                    name = "Y";
                    break;
                default:
                    t.OffsetZ = _posZ - GetWorkOffset(2) - enteredRadiusValue;
                    name = "Z";
                    break;
            }
            // The tool table is saved at once, while the work offset stays in memory unchanged.
            ToolTable.Instance.Save();
            Log($"T{_activeToolNumber} {name} szerszám offszet beállítva ({(axis == 0 ? t.OffsetX : axis == 1 ? t.OffsetY : t.OffsetZ):F3}) és mentve (G{_activeCoordSystem} {name} munkaoffszet: {GetWorkOffset(axis):F3})");
            RefreshDro();
        }

        public ICommand SwitchCoordSystemCommand { get; }

        private void RefreshDro()
        {
            // DroC and DroA are not in this set; they are raised only by their own position
            // setters.
            OnPropertyChanged(nameof(DisplayX));
            OnPropertyChanged(nameof(DroX));
            OnPropertyChanged(nameof(DroY));
            OnPropertyChanged(nameof(DroZ));
            OnPropertyChanged(nameof(ActiveWorkOffsetX));
            OnPropertyChanged(nameof(ActiveWorkOffsetY));
            OnPropertyChanged(nameof(ActiveWorkOffsetZ));
            OnPropertyChanged(nameof(ActiveToolOffsetX));
            OnPropertyChanged(nameof(ActiveToolOffsetY));
            OnPropertyChanged(nameof(ActiveToolOffsetZ));
            OnPropertyChanged(nameof(ActivePathOffsetX));
            OnPropertyChanged(nameof(ActivePathOffsetY));
            OnPropertyChanged(nameof(ActivePathOffsetZ));
        }

        /// <summary>
        /// Commas become dots so "12,5" parses as 12.5 under the invariant culture. Null becomes an
        /// empty string, which fails to parse, so the DRO is left unchanged.
        /// </summary>
        private static string NormalizeDecimal(string value) =>
            (value ?? string.Empty).Trim().Replace(',', '.');

        /// <summary>"F3"-mal formázott, balra pad-elt DRO-érték; csak akkor formáz újra,
        /// ha v eltér a cache-elt értéktől (vagy a cache üres), különben a cache-t adja.</summary>
        private static string FormatDro(double v, ref double cacheVal, ref string cache, int pad)
        {
            // Reformats only on a new value or an empty cache. NaN never equals itself, so a NaN
            // value is reformatted on every read. Example: 3.5 with pad 9 gives "    3.500".
            if (v != cacheVal || cache.Length == 0)
            {
                cacheVal = v;
                cache = v.ToString("F3").PadLeft(pad);
            }
            return cache;
        }

        public string DroX
        {
            get => FormatDro(DisplayX, ref _droXCacheVal, ref _droXCache, 9);
            set
            {
                // G53 shows machine coordinates, so input there is ignored and no offset is
                // changed.
                if (IsG53) return;
                if (double.TryParse(NormalizeDecimal(value), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var rawDro))
                {
                    // Diameter entries are halved to radius before any offset maths, matching the
                    // doubling in DisplayX.
                    double val = IsLatheMode && IsDiameterMode ? rawDro / 2.0 : rawDro;
                    if (DroEditsTool)
                    {
                        ApplyDroToToolOffset(0, val);
                        return;
                    }
                    // The new work offset makes WorkX equal the entered value. Example: _posX 100,
                    // tool X offset 2, entered 30 gives offset 68, and WorkX = 100 - 68 - 2 = 30.
                    SetWorkOffset(0, _posX - GetActiveToolOffset(0) - val);
                    Log($"G{_activeCoordSystem} X offset beállítva ({(_posX - GetActiveToolOffset(0) - val):F3}, T{_activeToolNumber})");
                    RefreshDro();
                }
            }
        }

        public string DroY
        {
            // Y is never shown as a diameter, so WorkY is formatted directly.
            get => FormatDro(WorkY, ref _droYCacheVal, ref _droYCache, 9);
            set
            {
                if (IsG53) return;
                if (double.TryParse(NormalizeDecimal(value), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double val))
                {
                    // Unlike X, the entered Y value goes to the tool or work offset without
                    // diameter conversion.
                    if (DroEditsTool)
                    {
                        ApplyDroToToolOffset(1, val);
                        return;
                    }
                    // Same reverse sum as X: WorkY afterwards equals the entered value.
                    SetWorkOffset(1, _posY - GetActiveToolOffset(1) - val);
                    Log($"G{_activeCoordSystem} Y offset beállítva ({(_posY - GetActiveToolOffset(1) - val):F3}, T{_activeToolNumber})");
                    RefreshDro();
                }
            }
        }

        private double _actualFeedRate;
        private int _currentSegment;
        private double _startX;
        private double _startY;
        private double _startZ;
        private int _totalSegments;
        private double _progressPercent;
        private bool _isRunning;
        private bool _isPaused;
        private bool _singleStepMode;
        private bool _blockDeleteActive;
        private bool _hwEStopActive;
        private DateTime _runStartTime;
        private TimeSpan _pausedElapsed;
        private double _totalEstimatedSeconds;
        private double _timeProgressPercent;
        private bool _chipLoadOutOfRange;
        private CncController.Motion.StepGenerator? _chipLoadGen;
        private bool _isLatheMode;
        private bool _isDiameterMode;

        /// <summary>
        /// Each mode flag reads the connection type from _pinConfig on every call, so it follows
        /// configuration changes without needing its own notification.
        /// </summary>
        public bool IsGrblMode => _pinConfig.Connection == ConnectionType.Grbl;

        public bool IsStb4100Mode => _pinConfig.Connection == ConnectionType.Stb4100;

        public bool IsLptMode => _pinConfig.Connection == ConnectionType.LPT;

        public bool IsMesaMode => _pinConfig.Connection == ConnectionType.Mesa7i96S;

        private bool _isSimulated;

        private bool _isJogging;

        private bool _isHoming;

        private double _spindleSetRpm;
        private double _spindleActualRpm;
        private double _spindleDuty;
        private bool _spindleOn;

        private double _jogStepSize = 1.0;

        private bool _inputS3;
        private bool _inputS4;
        private bool _inputS5;
        private bool _inputS6;
        private bool _inputS7;
        private bool _inputS3_2;
        private bool _inputS4_2;
        private bool _inputS5_2;
        private bool _inputS6_2;
        private bool _inputS7_2;

        // Hardware spindle output controller (null when spindle output is disabled)
        private SpindlePwm? _spindlePwm;

        // Spindle step/dir output and encoder feedback.
        private SpindleStepDriver? _spindleStepDriver;
        private SpindleEncoder? _spindleEncoder;
        private bool _spindleIndexHomed;
        private Thread? _spindleHomingThread;
        private CancellationTokenSource? _spindleHomingCts;

        // Input polling timer
        private readonly DispatcherTimer _inputTimer;

        private DispatcherTimer? _grblStatusTimer;

        // MDI jog feedrate override (overrides FRO when GCode sets an F on a jog move)
        private double? _mdiJogFeedOverride;

        /// <summary>
        /// True once the user has supplied an F value via the toolbar for the
        /// current GCode.
        /// </summary>
        private bool _gcodeFeedSet;

        // Currently selected row in the GCode listbox (-1 = none).
        private int _selectedGcodeLine = -1;

        private int _lastGrblPosVer;
        /// <summary>
        /// Volatile, so a value written on one thread is seen by reads on another without a lock.
        /// </summary>
        private volatile bool _grblResetting;
        // Continuous jog MDI
        private int _jogDirX, _jogDirY, _jogDirZ, _jogDirA;
        private bool _jogIsRapid;
        private bool _cJogActive;
        private CancellationTokenSource? _cJogCts;
        private Thread? _cJogThread;
        private long _cJogStartSteps;
        private double _cJogStartPosC;
        private DispatcherTimer? _cJogDroTimer;
        // Monotonic token — incremented on each Parse; a Task whose token !=
        // _parseToken at publish time was superseded by a newer Parse.
        private int _parseToken;
        // Re-entrancy guard for parsing.
        private bool _isParsing;

        /// <summary>
        /// Initialised to an empty list, so readers never meet null before a parse fills it.
        /// </summary>
        private List<(int Line, int Code)> _wcsChangePoints = new();

        // Bounded queue so fast-clicked toolpath buttons can't hang the UI on a
        // slow MDI path — the oldest unissued command is dropped to make room.
        private const int MdiQueueCapacity = 10;

        private bool _mdiQueuePumpRunning;
        private DateTime _pauseStartTime;


        // Suppress hardware state save + file path capture on exit.
        private bool _suppressStateSaveOnExit;

        // ===== PROJECT FILE =====
        private string? _currentGcodeFilePath;
        /// <summary>Text of the G-code file loaded last, so a parse knows its program came from that file.</summary>
        private string? _currentGcodeFileText;
        private string? _currentProjectPath;

        // ===== LOG MESSAGES =====
        private const int LogEntriesMaxKeep = 5000;
        private const int LogEntriesTrimChunk = 500;
    }
}
