/*
 * Connects the main view model to the machine hardware and keeps the UI in step with it. The
 * constructor loads pin, macro and post-processor settings and starts the LPT master step
 * generator. It then picks a controller by mode: IsGrblMode, IsStb4100Mode, or the plain LPT port.
 * IsSimulated is set from whether that controller connected. Three DispatcherTimers run updates on
 * the UI thread. PollState reads the active StepGenerator's published position, segment and trip
 * flags, but only between StartPolling and StopPolling. PollInputs reads status ports, Mesa inputs
 * or STB4100 steps, and PollGrblStatus runs in GRBL mode. Controller callbacks arrive on other
 * threads and are marshalled through _dispatcher.BeginInvoke.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CncController.Hardware;
using CncController.Localization;
using CncController.Models;
using CncController.Models.Cam;
using CncController.Motion;
using CncController.Services;

namespace CncController.ViewModels;

public sealed partial class MainViewModel : BaseViewModel, IDisposable
{
    #region CAD
    public CadViewModel Cad { get; } = new();
    #endregion

    private DateTime _lastStallLog = DateTime.MinValue;

    #region JOG
    private readonly object _jogLock = new();

    /// <summary>
    /// _lastElapsedSec and _lastRemainSec start at -1 because PollState's second counts are never
    /// negative. This forces the first tick while running to write ElapsedTime and RemainingTime.
    /// </summary>
    private readonly bool[] _axisHomed = new bool[3]; int _lastElapsedSec = -1, _lastRemainSec = -1; readonly System.Diagnostics.Stopwatch _stb4100FeedSw = System.Diagnostics.Stopwatch.StartNew();

    /// <summary>
    /// Starts from the persisted UiState, so the jog panel reopens as it was last left.
    /// </summary>
    private bool _jogPanelExpanded = UiState.Instance.JogPanelExpanded;
    private string _jogModeText = "";
    #endregion

    #region Quick buttons

    public ObservableCollection<QuickButtonItemViewModel> QuickButtons { get; } = new();
    #endregion

    #region G-code

    private string _gcodeText = string.Empty;
    private ObservableCollection<GCodeLine> _parsedLines = new();
    private ObservableCollection<string> _gcodeLines = new();
    private double _feedRate = 300.0;
    /// <summary>
    /// Stays -1 until PollState maps the first reached segment to its SourceLine.
    /// </summary>
    private int _currentGcodeLine = -1;
    #endregion

    #region COORDINATE SYSTEMS (SetWCS)

    /// <summary>
    /// Rows are the G-code coordinate system number minus 54, so rows 0..4 hold G54..G58. Columns
    /// are X, Y, Z. The GRBL CoordReceived handler fills rows this way.
    /// </summary>
    private readonly double[,] _workOffsets = new double[5, 3];
    /// <summary>
    /// G54 is the active work coordinate system until the user or LoadCoordState changes it.
    /// </summary>
    private int _activeCoordSystem = 54;
    private int _lastAppliedWcsChangeIndex = -1;
    #endregion

    #region DRO

    private bool _droSetsToolOffset = true;
    /// <summary>
    /// The cached values start as NaN, which never compares equal to any number. So no cached DRO
    /// string can match before the first real format.
    /// </summary>
    private double _droXCacheVal = double.NaN;
    private string _droXCache = string.Empty;
    private double _droYCacheVal = double.NaN;
    private string _droYCache = string.Empty;
    private double _droZCacheVal = double.NaN;
    private string _droZCache = string.Empty;
    #endregion

    #region Status and timing

    private string _statusText = Loc.Get("Cs_Kesz");
    private string _loadedFileName = "";
    private string _loadedProjectName = "";
    /// <summary>
    /// The machine starts in the E-stop state. The blink timer only toggles EStopBlinkOn while this
    /// flag is set.
    /// </summary>
    private bool _isEStopActive = true;
    private bool _eStopBlinkOn = true;
    /// <summary>
    /// Toggling every 500 ms gives a one-second on/off blink cycle.
    /// </summary>
    private readonly DispatcherTimer _eStopBlinkTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private string _estimatedTime = "--:--:--";
    private string _elapsedTime = "00:00:00";
    private string _remainingTime = "--:--:--";
    private string _programSummary = "";
    /// <summary>
    /// Entry i holds the estimated seconds from program start until segment i+1 is finished.
    /// PollState reads it to derive time progress and remaining time.
    /// </summary>
    private double[] _segmentCumulativeTimes = Array.Empty<double>();
    #endregion

    #region Chip load

    private string _chipLoadText = "";
    /// <summary>
    /// Track the last two pass positions for the lathe chip-load readout. NaN means no pass has
    /// been seen since the generator changed.
    /// </summary>
    private double _passPrevX = double.NaN;
    private double _passCurX = double.NaN;
    private double _passPrevZ = double.NaN;
    private double _passCurZ = double.NaN;
    #endregion

    #region Spindle and overrides

    private DateTime _spindleReadyAtUtc = DateTime.MinValue;
    private int _feedOverride = 100;
    private int _rapidOverride = 100;
    private int _jogOverride = 100;
    private int _spindleOverride = 100;
    #endregion

    #region Port diagnostics

    /// <summary>
    /// "--" and "--------" are shown until PollInputs reads a real status byte.
    /// </summary>
    private string _statusPortHex = "--";
    private string _statusPortBinary = "--------";
    private string _statusPort2Hex = "--";
    private string _statusPort2Binary = "--------";
    #endregion

    #region Macro and post-processor

    private readonly MacroManager _macroManager = new();
    private readonly PostProcessorManager _postProcessorManager = new();
    #endregion

    #region Log

    private FastTrimObservableCollection<string> _logEntries = new();
    #endregion

    #region MDI

    private string _mdiText = string.Empty;
    private readonly List<string> _mdiHistory = new();
    private int _mdiHistoryIndex = -1;
    private readonly Queue<string> _mdiQueue = new();
    #endregion

    #region Recent files

    private ObservableCollection<string> _recentFiles = new();
    #endregion

    #region Mesa input polling

    /// <summary>
    /// Starts at DateTime.MinValue so the first EnsureMesaForInputs call is not held back by the
    /// five-second retry throttle.
    /// </summary>
    private DateTime _mesaInputConnectAttempt = DateTime.MinValue;
    #endregion

    #region Constructor / Setup

    public MainViewModel()
    {
        // Falls back to the current thread's dispatcher when no WPF Application exists. Every
        // later BeginInvoke needs a dispatcher.
        _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        _pinConfig = PinConfig.Load();
        _macroManager.Load();
        _postProcessorManager.Load();
        // Published through the static Current property so other code can reach the loaded
        // post-processors without this view model.
        PostProcessorManager.Current = _postProcessorManager;

        // The LPT port and master generator are created and started in every mode, including GRBL
        // and STB4100.
        _port = new LptPort(_pinConfig);
        _masterGenerator = new MasterStepGenerator(_port);
        _masterGenerator.Start();

        if (IsGrblMode)
        {
            _grbl = new GrblController();
            // GRBL events fire on its reader thread, so log and state updates are queued onto the
            // UI dispatcher.
            _grbl.LineReceived += line =>
                _dispatcher.BeginInvoke(new Action(() => Log("GRBL< " + line)));

            _grbl.StateChanged += OnGrblStateChanged;

            _grbl.CoordReceived += (cs, x, y, z) =>
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    // Maps G54..G58 to offset rows 0..4; for example G55 gives index 1. Any other
                    // number is ignored.
                    int index = cs - 54;
                    if (index >= 0 && index <= 4)
                    {
                        _workOffsets[index, 0] = x;
                        _workOffsets[index, 1] = y;
                        _workOffsets[index, 2] = z;
                        Log($"GRBL G{cs} offset: X={x:F3} Y={y:F3} Z={z:F3}");
                    }
                }));

            // With no configured port the app runs simulated without trying to connect. A failed
            // Connect also leaves it simulated.
            if (!string.IsNullOrEmpty(_pinConfig.GrblPort))
                IsSimulated = !_grbl.Connect(_pinConfig.GrblPort, _pinConfig.GrblBaudRate);
            else
                IsSimulated = true;
        }
        else if (IsStb4100Mode)
        {
            _stb4100 = new Stb4100Controller();
            _stb4100.LineReceived = msg =>
            {
                // Controller messages that start with "[" but not "[STB4100]" are appended to
                // cnc_log.txt with a millisecond timestamp. Any file error is swallowed, so the
                // callback still reaches the UI log below.
                if (msg.StartsWith("[") && !msg.StartsWith("[STB4100]"))
                {
                    try
                    {
                        File.AppendAllText("cnc_log.txt", $"[{DateTime.Now:HH:mm:ss.fff}] {msg}{Environment.NewLine}");
                    }
                    catch { }
                }
                _dispatcher.BeginInvoke(new Action(() => Log(msg)));
            };
            IsSimulated = !_stb4100.Connect();
            OnPropertyChanged("DriverDisplay");
            OnPropertyChanged("DriverIsBatch");
        }
        else
        {
            IsSimulated = _port.IsSimulated;
        }

        IsLatheMode = _pinConfig.Mode == MachineMode.Lathe;
        IsDiameterMode = _pinConfig.DiameterMode;
        JogStepSize = _pinConfig.JogStepSize;
        OnPropertyChanged("CAxisVisible");
        OnPropertyChanged("AAxisVisible");

        // Position polling runs at 150 ms with Background priority. It is only started by
        // StartPolling, not here.
        _posTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(150) };
        _posTimer.Tick += PollState;

        // Input polling runs at 100 ms in every mode except GRBL. There, _grblStatusTimer polls at
        // 200 ms instead.
        _inputTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
        _inputTimer.Tick += PollInputs;
        if (!IsGrblMode)
            _inputTimer.Start();

        if (IsGrblMode)
        {
            _grblStatusTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(200) };
            _grblStatusTimer.Tick += PollGrblStatus;
            _grblStatusTimer.Start();
        }

        ParseCommand = new RelayCommand(ParseGcode, null);
        // Because && binds tighter than ||, Run is enabled when idle with at least one segment, or
        // when a run is in progress and paused.
        RunCommand = new RelayCommand(StartRun, () => NotBusy() && Segments?.Count > 0 || IsRunning && IsPaused);
        RunFromLineCommand = new RelayCommand<string>(
            s =>
            {
                if (int.TryParse(s, out int line))
                    StartRunFromLine(line);
            },
            s => NotBusy() && ParsedLines?.Count > 0);
        PauseCommand = new RelayCommand(TogglePause, () => IsRunning);
        // The string passed to StopAll names the caller, as PollState and PollMesaInputs do with
        // nameof.
        StopCommand = new RelayCommand(() => StopAll(".ctor"), () => IsRunning || IsHoming);
        ResetCommand = new RelayCommand(ResetPosition, null);
        RewindCommand = new RelayCommand(Rewind, () => IsRunning || IsPaused || CurrentSegment > 0);

        LoadFileCommand = new RelayCommand(LoadFile, null);
        SaveFileCommand = new RelayCommand(SaveFile, null);
        SaveFileAsCommand = new RelayCommand(SaveFileAs, null);
        OpenRecentCommand = new RelayCommand<string>(OpenRecentFile, null);
        SaveProjectCommand = new RelayCommand(SaveProject, null);
        SaveProjectAsCommand = new RelayCommand(SaveProjectAs, null);
        LoadProjectCommand = new RelayCommand(LoadProject, null);
        ImportProjectCommand = new RelayCommand(ImportProject, null);
        SettingsCommand = new RelayCommand(OpenSettings, null);
        ExportConfigCommand = new RelayCommand(ExportConfig, null);
        ImportConfigCommand = new RelayCommand(ImportConfig, null);
        LoadRecentFiles();

        HomeCommand = new RelayCommand(StartHoming, NotBusy);
        EStopResetCommand = new RelayCommand(ToggleEStop, null);

        // The timer runs all the time, but the indicator only blinks while the E-stop state is
        // active.
        _eStopBlinkTimer.Tick += (_, _) =>
        {
            if (_isEStopActive)
                EStopBlinkOn = !_eStopBlinkOn;
        };
        _eStopBlinkTimer.Start();
        // Outputs are switched off at startup, matching the initial E-stop state.
        DisableAllOutputs();

        HomeXCommand = new RelayCommand(() => StartHomingSingle('X'), NotBusy);
        HomeYCommand = new RelayCommand(() => StartHomingSingle('Y'), NotBusy);
        HomeZCommand = new RelayCommand(() => StartHomingSingle('Z'), NotBusy);

        // Zeroing does nothing in G53 machine coordinates. With DroEditsTool set, it adjusts the
        // tool offset instead. Otherwise the work offset becomes machine position minus tool
        // offset. For example, _posX 120.5 with tool offset 2.0 gives offset 118.5, and 120.5 −
        // 118.5 − 2.0 = 0.
        ZeroXCommand = new RelayCommand(() =>
        {
            if (IsG53) return;
            if (DroEditsTool)
            {
                ApplyDroToToolOffset(0, 0.0);
                return;
            }
            SetWorkOffset(0, _posX - GetActiveToolOffset(0));
            Log($"G{_activeCoordSystem} X nullázva (offset={_posX - GetActiveToolOffset(0):F3}, T{_activeToolNumber})");
            RefreshDro();
        }, () => CanEditDro);

        // Same rule as X zeroing, applied to axis index 1.
        ZeroYCommand = new RelayCommand(() =>
        {
            if (IsG53) return;
            if (DroEditsTool)
            {
                ApplyDroToToolOffset(1, 0.0);
                return;
            }
            SetWorkOffset(1, _posY - GetActiveToolOffset(1));
            Log($"G{_activeCoordSystem} Y nullázva (offset={_posY - GetActiveToolOffset(1):F3}, T{_activeToolNumber})");
            RefreshDro();
        }, () => CanEditDro);

        // Same rule as X zeroing, applied to axis index 2.
        ZeroZCommand = new RelayCommand(() =>
        {
            if (IsG53) return;
            if (DroEditsTool)
            {
                ApplyDroToToolOffset(2, 0.0);
                return;
            }
            SetWorkOffset(2, _posZ - GetActiveToolOffset(2));
            Log($"G{_activeCoordSystem} Z nullázva (offset={_posZ - GetActiveToolOffset(2):F3}, T{_activeToolNumber})");
            RefreshDro();
        }, () => CanEditDro);

        // C and A are zeroed by overwriting the position itself. They have no work or tool offset.
        ZeroCCommand = new RelayCommand(() =>
        {
            PosC = 0.0;
            Log("C tengely nullázva");
        }, null);
        ZeroACommand = new RelayCommand(() =>
        {
            PosA = 0.0;
            Log("A tengely nullázva");
        }, null);

        // Stepping A is only offered when the A axis is shown and nothing else is busy.
        JogAPlusCommand = new RelayCommand(() => JogStepA(1), () => NotBusy() && AAxisVisible);
        JogAMinusCommand = new RelayCommand(() => JogStepA(-1), () => NotBusy() && AAxisVisible);

        // A parameter that is not an integer is ignored and leaves the coordinate system
        // unchanged.
        SwitchCoordSystemCommand = new RelayCommand<string>(s =>
        {
            if (int.TryParse(s, out int cs))
            {
                ActiveCoordSystem = cs;
                Log($"Koordináta rendszer: G{cs}");
            }
        }, null);

        JogXPlusCommand = new RelayCommand(() => JogStep(1, 0, 0), NotBusy);
        JogXMinusCommand = new RelayCommand(() => JogStep(-1, 0, 0), NotBusy);
        JogYPlusCommand = new RelayCommand(() => JogStep(0, 1, 0), NotBusy);
        JogYMinusCommand = new RelayCommand(() => JogStep(0, -1, 0), NotBusy);
        JogZPlusCommand = new RelayCommand(() => JogStep(0, 0, 1), NotBusy);
        JogZMinusCommand = new RelayCommand(() => JogStep(0, 0, -1), NotBusy);

        // The empty program is parsed once so parsed state exists before saved coordinates and
        // quick buttons load.
        _gcodeText = string.Empty;
        OnPropertyChanged("GcodeText");
        ParseGcode();
        LoadCoordState();
        InitQuickButtons();

        // GRBL mode ends construction here after logging the connection result. The LPT
        // diagnostics below do not apply to it.
        if (IsGrblMode)
        {
            if (_grbl != null && _grbl.IsConnected)
            {
                Log($"GRBL csatlakozva: {_pinConfig.GrblPort} @ {_pinConfig.GrblBaudRate} baud");
                return;
            }
            Log("GRBL nincs csatlakozva (port: " + _pinConfig.GrblPort + ")");
            return;
        }

        foreach (string entry in _port.SearchLog)
            Log("DLL: " + entry);

        // A simulated LPT port returns before any real port reads or latency measurement.
        if (IsSimulated)
        {
            Log("Szimulációs mód (driver nem elérhető)");
            Log("Architektúra: " + (Environment.Is64BitProcess ? "x64" : "x86"));
            return;
        }

        Log($"LPT port inicializálva (0x{_pinConfig.PortAddress:X}) — {_port.LoadedDriver}");

        byte status = _port.ReadStatus();
        Log($"Status port: 0x{status:X2} = {Convert.ToString(status, 2).PadLeft(8, '0')} (S7..S0)");
        // S7 is printed XOR 1, the same inversion PollInputs applies to bit 7.
        Log($"  S3(Pin15)={(status >> 3) & 1} S4(Pin13)={(status >> 4) & 1} S5(Pin12)={(status >> 5) & 1} S6(Pin10)={(status >> 6) & 1} S7(Pin11,inv)={((status >> 7) & 1) ^ 1}");

        // Averages 1000 port writes and reads. A write slower than 5000 ns is flagged in the log.
        var (writeNs, readNs) = _port.MeasureIoLatency(1000);
        Log($"I/O latencia: Write={writeNs:F0} ns, Read={readNs:F0} ns ({(writeNs > 5000 ? "⚠ LASSÚ PORT!" : "OK")})");
    }

    #endregion

    /// <summary>Shows the GRBL state in the status line and logs an alarm (read thread → UI).</summary>
    private void OnGrblStateChanged(GrblController.GrblState state) =>
        _dispatcher.BeginInvoke(new Action(() =>
        {
            // An Alarm state also logs the controller's LastError next to the status change.
            StatusText = $"GRBL: {state}";
            if (state == GrblController.GrblState.Alarm)
                Log("⚠ GRBL ALARM: " + _grbl.LastError);
        }));

    #region Polling

    /// <summary>
    /// Runs on the UI thread every 150 ms while _posTimer is active. It mirrors the generator's
    /// published state into bound properties.
    /// </summary>
    private void PollState(object sender, EventArgs e)
    {
        // Copied to a local because StopPolling can clear _activeGenerator between ticks.
        StepGenerator gen = _activeGenerator;
        if (gen == null) return;

        // A new generator resets time progress. In mill mode it also clears any chip-load text. In
        // lathe mode, UpdateChipLoad does its own reset when it sees the new generator.
        if (gen != _chipLoadGen)
        {
            TimeProgressPercent = 0.0;
            if (!_isLatheMode)
            {
                _chipLoadGen = gen;
                if (ChipLoadText.Length > 0)
                {
                    ChipLoadText = "";
                    ChipLoadOutOfRange = false;
                    OnPropertyChanged("ChipLoadVisible");
                }
            }
        }

        // PosVersion changes only when the generator republishes positions, so unchanged ticks
        // skip property notifications.
        int posVersion = gen.PosVersion;
        if (posVersion != _lastPosVersion)
        {
            _lastPosVersion = posVersion;
            PosX = gen.PubX;
            PosY = gen.PubY;
            PosZ = gen.PubZ;
            PosC = gen.PubC;
            PosA = gen.PubA;
            ActualFeedRate = gen.PubFeedRate;
            OnPropertyChanged("FeedDisplay");
        }

        // PubSegment counts segments reached from 1, so segment n maps to _segments[n-1]. For
        // example, segment 3 of 12 gives 25 % progress and highlights _segments[2].SourceLine.
        int segment = gen.PubSegment;
        if (segment != _lastSegment)
        {
            _lastSegment = segment;
            CurrentSegment = segment;
            int total = gen.PubTotalSegments;
            if (total > 0)
                ProgressPercent = (double)segment / total * 100.0;

            int index = segment - 1;
            if (_segments != null && index >= 0 && index < _segments.Count)
            {
                CurrentGcodeLine = _segments[index].SourceLine;
                if (_isLatheMode)
                    UpdateChipLoad(gen, _segments[index]);
            }
        }

        if (_isRunning && !_isPaused)
        {
            // Paused time is subtracted, and the text changes only once per second. For example,
            // 125 s shows "02:05" and 3725 s shows "1:02:05".
            TimeSpan elapsed = DateTime.UtcNow - _runStartTime - _pausedElapsed;
            int elapsedSec = (int)elapsed.TotalSeconds;
            if (elapsedSec != _lastElapsedSec)
            {
                _lastElapsedSec = elapsedSec;
                ElapsedTime = elapsed.TotalHours >= 1 ? elapsed.ToString(@"h\:mm\:ss") : elapsed.ToString(@"mm\:ss");
            }

            // Time done is the cumulative estimate of the last reached segment, or the full total
            // past the array end. For example, total 600 with 150 done gives 25 % and "07:30"
            // remaining.
            int doneIndex = gen.PubSegment - 1;
            if (doneIndex >= 0 && _segmentCumulativeTimes.Length != 0)
            {
                double done = doneIndex < _segmentCumulativeTimes.Length
                    ? _segmentCumulativeTimes[doneIndex]
                    : _totalEstimatedSeconds;
                double remaining = _totalEstimatedSeconds - done;
                if (remaining < 0) remaining = 0;

                if (_totalEstimatedSeconds > 0)
                    TimeProgressPercent = Math.Clamp(done / _totalEstimatedSeconds * 100.0, 0.0, 100.0);

                int remainSec = (int)remaining;
                if (remainSec != _lastRemainSec)
                {
                    _lastRemainSec = remainSec;
                    TimeSpan left = TimeSpan.FromSeconds(remaining);
                    RemainingTime = left.TotalHours >= 1 ? left.ToString(@"h\:mm\:ss") : left.ToString(@"mm\:ss");
                }
            }
        }

        // A hardware E-stop stops motion, sets both E-stop flags and drops outputs. It returns so
        // the limit check below is skipped.
        if (gen.EStopTriggered)
        {
            StopAll(nameof(PollState));
            IsEStopActive = true;
            _hwEStopActive = true;
            DisableAllOutputs();
            Log("⚠ VÉSZLEÁLLÍTÁS (E-Stop)!");
            StatusText = "E-STOP (HW)";
            SoundService.EStopEngaged();
            return;
        }

        // A limit trip stops motion and reports it, but leaves the E-stop state untouched.
        if (gen.LimitTriggered)
        {
            StopAll(nameof(PollState));
            Log("⚠ Végállás kapcsoló aktiválódott!");
            StatusText = "LIMIT";
            SoundService.LimitHit();
        }
    }

    /// <summary>
    /// Builds the lathe readout "ap f vc": depth of cut, feed per revolution and surface speed. It
    /// also flags values outside the active tool's limits.
    /// </summary>
    private void UpdateChipLoad(StepGenerator gen, MotionSegment seg)
    {
        if (gen != _chipLoadGen)
        {
            _chipLoadGen = gen;
            _passPrevX = _passCurX = double.NaN;
            _passPrevZ = _passCurZ = double.NaN;
            ChipLoadText = "";
            ChipLoadOutOfRange = false;
            OnPropertyChanged("ChipLoadVisible");
        }

        // M commands, rapids and segments shorter than 0.001 leave the last readout unchanged.
        if (seg.IsMCommand || seg.IsRapid || seg.Length < 0.001) return;

        // The tool offset planned with the segment is preferred over the current one, so values
        // match the program as planned.
        double toolOffsetX = seg.HasPlanToolOffset ? seg.PlanToolOffsetX : GetActiveToolOffset(0);
        double radius = Math.Abs(seg.X - GetWorkOffset(0) - toolOffsetX);
        double z = seg.Z - GetWorkOffset(2) - (seg.HasPlanToolOffset ? seg.PlanToolOffsetZ : GetActiveToolOffset(2));

        double depth;
        // For a Z-dominant move, depth is the radius change between passes; for an X-dominant
        // move, it is the Z change. A new pass starts when the position shifts by more than 0.02.
        // For example, radii 20.0 then 19.0 give depth 1.0, while 19.01 stays in the same pass.
        if (Math.Abs(seg.DirZ) >= Math.Abs(seg.DirX))
        {
            if (double.IsNaN(_passCurX) || Math.Abs(radius - _passCurX) > 0.02)
            {
                _passPrevX = _passCurX;
                _passCurX = radius;
            }
            depth = double.IsNaN(_passPrevX) ? 0.0 : Math.Abs(_passCurX - _passPrevX);
        }
        else
        {
            if (double.IsNaN(_passCurZ) || Math.Abs(z - _passCurZ) > 0.02)
            {
                _passPrevZ = _passCurZ;
                _passCurZ = z;
            }
            depth = double.IsNaN(_passPrevZ) ? 0.0 : Math.Abs(_passCurZ - _passPrevZ);
        }

        // RPM comes from the running encoder first, then SpindleActualRpm, then the set RPM.
        double rpm = _spindleEncoder != null && _spindleEncoder.Rpm > 0
            ? _spindleEncoder.Rpm
            : SpindleActualRpm > 0 ? SpindleActualRpm : SpindleSetRpm;

        double feedPerRev = 0.0;
        double surfaceSpeed = 0.0;
        if (rpm > 0)
        {
            // Threading and tapping use the pitch as feed per revolution. Otherwise it is feed
            // over RPM, so 150 at 1000 rpm gives 0.150.
            feedPerRev = (seg.IsThreading || seg.IsTapping) && seg.ThreadPitch > 0
                ? seg.ThreadPitch
                : seg.FeedRate / rpm;
            // Surface speed is π·D·n/1000, so radius 25 at 1000 rpm gives π·50·1000/1000 ≈ 157.
            surfaceSpeed = Math.PI * (2.0 * radius) * rpm / 1000.0;
        }

        // A tool limit of zero counts as unset. Comparisons allow 1e-6 of slack so values exactly
        // at a limit pass. Feed and speed limits are skipped without RPM.
        LatheToolDefinition? tool = ToolLibrary.Instance.LatheTools.FirstOrDefault(t => t.Number == _activeToolNumber);
        bool outOfRange = false;
        if (tool != null)
        {
            if (tool.MaxDepthOfCut > 0 && depth > tool.MaxDepthOfCut + 1e-6)
                outOfRange = true;
            if (rpm > 0)
            {
                if (tool.MinFeedPerRev > 0 && feedPerRev < tool.MinFeedPerRev - 1e-6)
                    outOfRange = true;
                if (tool.MaxFeedPerRev > 0 && feedPerRev > tool.MaxFeedPerRev + 1e-6)
                    outOfRange = true;
                if (tool.MinSurfaceSpeed > 0 && surfaceSpeed < tool.MinSurfaceSpeed - 1e-6)
                    outOfRange = true;
                if (tool.MaxSurfaceSpeed > 0 && surfaceSpeed > tool.MaxSurfaceSpeed + 1e-6)
                    outOfRange = true;
            }
        }

        string feedText = rpm > 0 ? $"f {feedPerRev:F3}" : "f ---";
        string speedText = rpm > 0 ? $"vc {surfaceSpeed:F0}" : "vc ---";
        // ChipLoadVisible is notified only when setting the text actually changes it.
        bool wasVisible = ChipLoadVisible;
        ChipLoadText = $"ap {depth:F2}  {feedText}  {speedText}";
        ChipLoadOutOfRange = outOfRange;
        if (wasVisible != ChipLoadVisible)
            OnPropertyChanged("ChipLoadVisible");
    }

    /// <summary>
    /// Runs every 100 ms except in GRBL mode.
    /// </summary>
    private void PollInputs(object sender, EventArgs e)
    {
        // In STB4100 mode this tick only applies pending steps.
        if (IsStb4100Mode)
        {
            ApplyStb4100Steps();
            return;
        }

        if (IsMesaMode)
        {
            PollMesaInputs();
            return;
        }

        // During a run or jog, only spindle RPM is refreshed and port reads are skipped. Inside a
        // synchronized cycle, RPM is shown as 0.
        if (IsRunning || IsJogging)
        {
            if (_spindleEncoder != null && _spindleEncoder.IsRunning)
                SpindleActualRpm = _activeGenerator?.InSynchronizedCycle == true ? 0.0 : _spindleEncoder.Rpm;
            return;
        }

        // Status bits 3..7 become inputs S3..S7. S7 is true when bit 7 is clear.
        byte status = _port.ReadStatus();
        StatusPortHex = "0x" + status.ToString("X2");
        StatusPortBinary = Convert.ToString(status, 2).PadLeft(8, '0');
        InputS3 = (status & 0x08) != 0;
        InputS4 = (status & 0x10) != 0;
        InputS5 = (status & 0x20) != 0;
        InputS6 = (status & 0x40) != 0;
        InputS7 = (status & 0x80) == 0;

        // The second port, when present, is decoded the same way.
        if (_port.HasSecondPort)
        {
            byte status2 = _port.ReadStatus2();
            StatusPort2Hex = "0x" + status2.ToString("X2");
            StatusPort2Binary = Convert.ToString(status2, 2).PadLeft(8, '0');
            InputS3_2 = (status2 & 0x08) != 0;
            InputS4_2 = (status2 & 0x10) != 0;
            InputS5_2 = (status2 & 0x20) != 0;
            InputS6_2 = (status2 & 0x40) != 0;
            InputS7_2 = (status2 & 0x80) == 0;
        }

        // A negative status bit disables the check. While asserted, ActivateHardwareEStop is
        // called on every tick. Release only clears _hwEStopActive, not IsEStopActive.
        if (_pinConfig.EStopEnabled && _pinConfig.EStopStatusBit >= 0)
        {
            if (_port.ReadInputPin(_pinConfig.EStopStatusBit, _pinConfig.InvertEStop))
                ActivateHardwareEStop();
            else
                _hwEStopActive = false;
        }

        if (_spindleEncoder != null && _spindleEncoder.IsRunning)
            SpindleActualRpm = _spindleEncoder.Rpm;

        // DRO values are re-notified on every tick, except while the user is editing one.
        if (!_droEditing)
        {
            OnPropertyChanged("DroX");
            OnPropertyChanged("DroY");
            OnPropertyChanged("DroZ");
        }
    }

    /// <summary>
    /// Reads Mesa spindle, E-stop and limit inputs through the shared _mesaJog controller,
    /// reconnecting when needed.
    /// </summary>
    private void PollMesaInputs()
    {
        if (_spindleEncoder != null && _spindleEncoder.IsRunning)
            SpindleActualRpm = _activeGenerator?.InSynchronizedCycle == true ? 0.0 : _spindleEncoder.Rpm;

        Mesa7i96SController? mesa = _mesaJog;
        if (mesa == null || !mesa.IsConnected)
        {
            mesa = EnsureMesaForInputs();
            if (mesa == null) return;
        }

        if (_pinConfig.MesaEncoderEnabled)
        {
            double? rpm = mesa.ReadEncoderRpm(_pinConfig.EncoderCPR);
            if (rpm.HasValue)
                SpindleActualRpm = rpm.Value;
        }

        // A reading with no value leaves the hardware E-stop state as it was.
        if (_pinConfig.EStopEnabled && _pinConfig.MesaEStopPin >= 0)
        {
            bool? eStop = mesa.ReadGpioInput(_pinConfig.MesaEStopPin);
            if (eStop.HasValue)
            {
                if (eStop.Value ^ _pinConfig.InvertEStop)
                    ActivateHardwareEStop();
                else
                    _hwEStopActive = false;
            }
        }

        // Limits are ignored while homing is active. The || chain stops reading pins at the first
        // hit, and a hit only stops the machine while running or jogging.
        if (_pinConfig.LimitsEnabled && !_pinConfig.HomingActive)
        {
            bool limitHit = CheckMesaLimit(mesa, _pinConfig.MesaXLimitPin)
                            || CheckMesaLimit(mesa, _pinConfig.MesaYLimitPin)
                            || CheckMesaLimit(mesa, _pinConfig.MesaZLimitPin);
            if (limitHit && (IsRunning || IsJogging))
            {
                StopAll(nameof(PollMesaInputs));
                Log("⚠ Végállás kapcsoló aktiválódott (Mesa)!");
                StatusText = "LIMIT";
                SoundService.LimitHit();
            }
        }

        if (!_droEditing)
        {
            OnPropertyChanged("DroX");
            OnPropertyChanged("DroY");
            OnPropertyChanged("DroZ");
        }
    }

    /// <summary>
    /// A negative pin means not configured. A reading with no value counts as not hit.
    /// </summary>
    private bool CheckMesaLimit(Mesa7i96SController mesa, int pin)
    {
        if (pin < 0) return false;
        bool? state = mesa.ReadGpioInput(pin);
        return state.HasValue && (state.Value ^ _pinConfig.InvertLimits);
    }

    /// <summary>
    /// Connects only when some Mesa input is configured, and tries at most once every five seconds.
    /// Exceptions and failed connects return null until the next allowed attempt.
    /// </summary>
    private Mesa7i96SController? EnsureMesaForInputs()
    {
        bool needed = (_pinConfig.EStopEnabled && _pinConfig.MesaEStopPin >= 0)
                      || (_pinConfig.LimitsEnabled && (_pinConfig.MesaXLimitPin >= 0 || _pinConfig.MesaYLimitPin >= 0 || _pinConfig.MesaZLimitPin >= 0))
                      || _pinConfig.MesaEncoderEnabled;
        if (!needed) return null;

        if ((DateTime.UtcNow - _mesaInputConnectAttempt).TotalSeconds < 5) return null;
        _mesaInputConnectAttempt = DateTime.UtcNow;

        try
        {
            if (_mesaJog == null)
            {
                _mesaJog = new Mesa7i96SController();
                // Controller messages go to the status line. Those starting with "Orsó diag" are
                // also logged.
                _mesaJog.LineReceived = msg =>
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        StatusText = msg;
                        if (msg.StartsWith("Orsó diag"))
                            Log(msg);
                    }));
            }

            if (!_mesaJog.IsConnected)
            {
                if (!_mesaJog.Connect(_pinConfig.MesaIpAddress))
                    return null;
                // Cleared after a fresh connect so jog code repeats its controller initialization.
                _mesaJogInitDone = false;
                Log("Mesa kapcsolat felépítve a biztonsági bemenetek figyeléséhez (" + _pinConfig.MesaIpAddress + ")");
            }
            return _mesaJog;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sets the baseline PosVersion, so the first tick republishes only if positions changed since.
    /// _lastSegment is 0, so the first reached segment always updates.
    /// </summary>
    private void StartPolling(StepGenerator gen)
    {
        _activeGenerator = gen;
        _lastPosVersion = gen.PosVersion;
        _lastSegment = 0;
        ActualFeedRate = 0.0;
        _posTimer.Start();
    }

    /// <summary>
    /// Stops the timer before copying the final published positions, so the DRO shows where motion
    /// ended. Clearing _activeGenerator makes any later PollState return at once.
    /// </summary>
    private void StopPolling()
    {
        _posTimer.Stop();
        StepGenerator gen = _activeGenerator;
        if (gen != null)
        {
            PosX = gen.PubX;
            PosY = gen.PubY;
            PosZ = gen.PubZ;
            PosC = gen.PubC;
            PosA = gen.PubA;
        }
        _activeGenerator = null;
        ActualFeedRate = 0.0;
        OnPropertyChanged("FeedDisplay");
    }

    #endregion
}
