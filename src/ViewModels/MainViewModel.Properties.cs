/*
 * This partial class holds the main view model's bindable state: DRO text, feed and override
 * values, run, pause and e-stop flags, the lathe/mill switch, driver and port-input display, MDI
 * history, and the command properties. Most setters store through SetProperty and act only when
 * the value really changed. On a change they raise notifications for dependent read-only
 * properties and push the value into whichever hardware objects exist: the step generator, the jog
 * unit or the GRBL link. Switching between lathe and mill also changes the active post-processor,
 * the CAD context and every mode-dependent label. Setting CurrentGcodeLine moves a forward-only
 * cursor through the WCS change points, so the active coordinate system follows program execution.
 */
using System.Collections.ObjectModel;
using CncController.Models;
using CncController.Hardware;
using CncController.Motion;
using CncController.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace CncController.ViewModels;

public sealed partial class MainViewModel : BaseViewModel, IDisposable
{
    public string DroZ
    {
        get => FormatDro(WorkZ, ref _droZCacheVal, ref _droZCache, 9);
        set
        {
            // In G53 the typed value is dropped, so no tool or work offset is touched.
            if (IsG53)
            {
                return;
            }

            // The text is normalised first and then parsed with the invariant culture. If it
            // cannot be parsed, the setter does nothing and the DRO keeps its old value.
            if (double.TryParse(NormalizeDecimal(value), NumberStyles.Float, CultureInfo.InvariantCulture, out double displayValue))
            {
                // When DroEditsTool is set, the typed Z value adjusts the tool offset for axis
                // index 2 instead of the work offset.
                if (DroEditsTool)
                {
                    ApplyDroToToolOffset(2, displayValue);
                }
                else
                {
                    // The new work offset is chosen so that machine Z minus the tool offset minus
                    // the work offset equals the typed value. Example: _posZ 50, tool offset 10,
                    // typed 5 gives a work offset of 35.
                    double workOffsetValue = _posZ - GetActiveToolOffset(2) - displayValue;
                    SetWorkOffset(2, workOffsetValue);
                    Log($"G{_activeCoordSystem} Z offset beállítva ({workOffsetValue:F3}, T{_activeToolNumber})");
                    // The displayed Z is rebuilt here, so the DRO shows the newly set offset right
                    // away.
                    RefreshDro();
                }
            }
        }
    }

    public string DroA
    {
        // The A and C readouts show the raw position with no offsets applied. They are
        // right-aligned to widths 8 and 9.
        get => PosA.ToString("F3").PadLeft(8);
        set
        {
            if (double.TryParse(NormalizeDecimal(value), NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
            {
                // A typed A value replaces the stored position itself, not an offset.
                PosA = result;
                Log($"A tengely pozíció beállítva ({result:F3})");
                OnPropertyChanged(nameof(DroA));
            }
        }
    }

    public string DroC
    {
        get => PosC.ToString("F3").PadLeft(9);
        set
        {
            if (double.TryParse(NormalizeDecimal(value), NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
            {
                PosC = result;
                Log($"C tengely pozíció beállítva ({result:F3})");
                OnPropertyChanged(nameof(DroC));
            }
        }
    }

    public double FeedRate
    {
        get => _feedRate;
        set => SetProperty(ref _feedRate, value);
    }

    public double ActualFeedRate
    {
        get => _actualFeedRate;
        set => SetProperty(ref _actualFeedRate, value);
    }

    /// <summary>
    /// Feed kijelző szöveg:
    /// - Maró / encoder nélkül: "F 600 mm/min"
    /// - Eszterga + forgó spindle encoder: "F 500 mm/min  (0.020 mm/ford)"
    /// Plusz feed/rapid override jelzők, ha nem 100%.
    /// </summary>
    public string FeedDisplay
    {
        get
        {
            // An override tag is appended only when its value is not 100. Example: feed override
            // 150 with rapid 100 gives "F 600 mm/min  [F150%]".
            string fo = _feedOverride != 100 ? $"  [F{_feedOverride}%]" : "";
            string ro = _rapidOverride != 100 ? $" [R{_rapidOverride}%]" : "";
            // Millimetres per revolution are shown only in lathe mode, with an encoder present and
            // a positive RPM, so the division never sees zero. Example: 500 mm/min at 1000 RPM
            // gives 0.500.
            if (IsLatheMode && _spindleEncoder != null && _spindleEncoder.Rpm > 0.0)
            {
                double mmRev = ActualFeedRate / _spindleEncoder.Rpm;
                return $"F {ActualFeedRate:F0} mm/min  ({mmRev:F3} mm/ford){fo}{ro}";
            }
            return $"F {ActualFeedRate:F0} mm/min{fo}{ro}";
        }
    }

    public int CurrentSegment
    {
        get => _currentSegment;
        set => SetProperty(ref _currentSegment, value);
    }

    public int CurrentGcodeLine
    {
        get => _currentGcodeLine;
        set
        {
            // The WCS cursor is advanced only when the line number actually changes.
            if (SetProperty(ref _currentGcodeLine, value))
                UpdateWcsForCurrentLine(value);
        }
    }

    private void UpdateWcsForCurrentLine(int currentLine)
    {
        if (currentLine < 0)
        {
            _lastAppliedWcsChangeIndex = -1;
            return;
        }
        if (_wcsChangePoints == null || _wcsChangePoints.Count == 0) return;

        // Keressük az utolsó olyan WCS-váltást, amelyiknél a Line <= currentLine
        int newIndex = _lastAppliedWcsChangeIndex;
        for (int i = _lastAppliedWcsChangeIndex + 1; i < _wcsChangePoints.Count; i++)
        {
            if (_wcsChangePoints[i].Line > currentLine) break;
            newIndex = i;
        }

        if (newIndex != _lastAppliedWcsChangeIndex)
        {
            _lastAppliedWcsChangeIndex = newIndex;
            var wcs = _wcsChangePoints[newIndex].Code;
            // The ActiveCoordSystem setter, with its side effects, runs only when the code differs
            // from the active system.
            if (wcs != _activeCoordSystem)
                ActiveCoordSystem = wcs;
        }
    }

    public double StartX
    {
        get => _startX;
        set => SetProperty(ref _startX, value);
    }

    public double StartY
    {
        get => _startY;
        set => SetProperty(ref _startY, value);
    }

    public double StartZ
    {
        get => _startZ;
        set => SetProperty(ref _startZ, value);
    }
    public int TotalSegments
    {
        get => _totalSegments;
        set => SetProperty(ref _totalSegments, value);
    }
    public double ProgressPercent
    {
        get => _progressPercent;
        set => SetProperty(ref _progressPercent, value);
    }
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    public string LoadedFileName
    {
        get => _loadedFileName;
        set => SetProperty(ref _loadedFileName, value);
    }

    public string LoadedProjectName
    {
        get => _loadedProjectName;
        set
        {
            // WindowTitle is built from the project name, so it is notified whenever the name
            // changes.
            if (SetProperty(ref _loadedProjectName, value))
                OnPropertyChanged(nameof(WindowTitle));
        }
    }

    public string WindowTitle
    {
        get
        {
            string title = "OBVALOR [Demo]";
            // With no project loaded, the title is the fixed text alone. Otherwise the project
            // name is appended after an em dash.
            if (!string.IsNullOrEmpty(_loadedProjectName))
                return title + " — " + _loadedProjectName;
            return title;
        }
    }

    public bool IsRunning
    {
        get => _isRunning;
        set
        {
            // Both CAD availability flags depend on IsRunning, so they are refreshed on every
            // run-state change.
            if (SetProperty(ref _isRunning, value))
            {
                OnPropertyChanged(nameof(IsMillCadAvailable));
                OnPropertyChanged(nameof(IsLatheCadAvailable));
            }
        }
    }

    public bool IsPaused
    {
        get => _isPaused;
        set
        {
            // Pauses set by the run itself (single step, M1, macro WAIT) start the paused-time
            // clock too, so resuming through TogglePause subtracts the real pause length.
            if (SetProperty(ref _isPaused, value) && value) _pauseStartTime = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// A CAD editor is available only in its own machine mode and only while no program runs.
    /// </summary>
    public bool IsMillCadAvailable => IsMillMode && !IsRunning;
    public bool IsLatheCadAvailable => IsLatheMode && !IsRunning;

    public bool SingleStepMode
    {
        get => _singleStepMode;
        set
        {
            // If the step generator does not exist yet, the new mode is still stored and logged,
            // but nothing is pushed to it.
            if (SetProperty(ref _singleStepMode, value))
            {
                if (_stepGenerator != null)
                    _stepGenerator.SingleStepMode = value;
                Log(value ? "Léptető mód BE (Single Step)" : "Léptető mód KI");
            }
        }
    }

    public bool BlockDeleteActive
    {
        get => _blockDeleteActive;
        set
        {
            if (SetProperty(ref _blockDeleteActive, value))
                Log(value ? "Block Delete BE (/ sorok kihagyva)" : "Block Delete KI");
        }
    }

    public bool IsEStopActive
    {
        get => _isEStopActive;
        set
        {
            // The e-stop state feeds MachineEnabled, the button text and colour, and NotBusy. The
            // WPF CommandManager is told to re-query CanExecute so that bound buttons update
            // immediately.
            if (SetProperty(ref _isEStopActive, value))
            {
                OnPropertyChanged(nameof(MachineEnabled));
                OnPropertyChanged(nameof(EStopButtonText));
                OnPropertyChanged(nameof(EStopButtonColor));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool MachineEnabled => !_isEStopActive;
    public string EStopButtonText => _isEStopActive ? "⚠ E-STOP ⚠" : "E-Stop";
    public string EStopButtonColor => _isEStopActive ? "#FFF38BA8" : "#FF585B70";

    public bool EStopBlinkOn
    {
        get => _eStopBlinkOn;
        set => SetProperty(ref _eStopBlinkOn, value);
    }

    public ICommand EStopResetCommand { get; private set; }

    public string EstimatedTime
    {
        get => _estimatedTime;
        set => SetProperty(ref _estimatedTime, value);
    }

    public string ElapsedTime
    {
        get => _elapsedTime;
        set => SetProperty(ref _elapsedTime, value);
    }

    public string RemainingTime
    {
        get => _remainingTime;
        set => SetProperty(ref _remainingTime, value);
    }

    public string ProgramSummary
    {
        get => _programSummary;
        set
        {
            if (SetProperty(ref _programSummary, value))
                OnPropertyChanged(nameof(HasProgramSummary));
        }
    }

    public bool HasProgramSummary => !string.IsNullOrEmpty(_programSummary);

    public double TimeProgressPercent
    {
        get => _timeProgressPercent;
        set => SetProperty(ref _timeProgressPercent, value);
    }

    public string ChipLoadText
    {
        get => _chipLoadText;
        set => SetProperty(ref _chipLoadText, value);
    }

    public bool ChipLoadOutOfRange
    {
        get => _chipLoadOutOfRange;
        set => SetProperty(ref _chipLoadOutOfRange, value);
    }

    public bool ChipLoadVisible => IsLatheMode && !string.IsNullOrEmpty(_chipLoadText);

    public bool IsLatheMode
    {
        get => _isLatheMode;
        set
        {
            // The mode-specific setup (post-processor, quick buttons, CAD context, magazine) runs
            // only on a real change. The notifications below fire on every assignment, even the
            // same value, and refresh all labels and visibilities.
            if (SetProperty(ref _isLatheMode, value))
            {
                AutoSwitchPostProcessorForMode(value);
                ReloadQuickButtonsForMode();
                Cad.IsLatheContext = value;
                // The CAD diameter context is on only when lathe mode and the stored diameter flag
                // are both set.
                Cad.IsDiameterContext = value && _isDiameterMode;
                OnPropertyChanged(nameof(LatheMagazineTools));
            }
            OnPropertyChanged(nameof(IsMillMode));
            OnPropertyChanged(nameof(ChipLoadVisible));
            OnPropertyChanged(nameof(IsDiameterMode));
            OnPropertyChanged(nameof(DisplayX));
            OnPropertyChanged(nameof(DroX));
            OnPropertyChanged(nameof(CAxisVisible));
            OnPropertyChanged(nameof(AAxisVisible));
            OnPropertyChanged(nameof(YAxisVisible));
            OnPropertyChanged(nameof(ToolpathHeader));
            OnPropertyChanged(nameof(HAxisLabel));
            OnPropertyChanged(nameof(VAxisLabel));
            OnPropertyChanged(nameof(JogCenterLabel));
            OnPropertyChanged(nameof(JogUpTip));
            OnPropertyChanged(nameof(JogDownTip));
            OnPropertyChanged(nameof(JogLeftTip));
            OnPropertyChanged(nameof(JogRightTip));
            OnPropertyChanged(nameof(IsMillCadAvailable));
            OnPropertyChanged(nameof(IsLatheCadAvailable));
        }
    }

    public bool IsMillMode => !_isLatheMode;
    public bool CAxisVisible => IsLatheMode;
    /// <summary>
    /// The A axis is shown only in mill mode and only when the pin configuration enables it. A
    /// missing configuration hides it.
    /// </summary>
    public bool AAxisVisible => (_pinConfig?.AAxisEnabled ?? false) && IsMillMode;
    public bool YAxisVisible => IsMillMode;

    public bool IsDiameterMode
    {
        // In mill mode the getter reports false, but the stored flag is kept. Switching back to
        // lathe mode therefore restores the earlier diameter setting.
        get => _isDiameterMode && _isLatheMode;
        set
        {
            if (SetProperty(ref _isDiameterMode, value))
            {
                Cad.IsDiameterContext = value && _isLatheMode;
                OnPropertyChanged(nameof(DisplayX));
                OnPropertyChanged(nameof(DroX));
            }
        }
    }

    /// <summary>
    /// Lathe mode swaps the axis pairs: horizontal becomes Z and vertical becomes X, while mill
    /// mode keeps X and Y.
    /// </summary>
    public string ToolpathHeader => IsLatheMode ? Loc.Get("Cs_PalyaNezetZXSik") : Loc.Get("Cs_PalyaNezetXYSik");
    public string HAxisLabel => IsLatheMode ? "Z:" : "X:";
    public string JogCenterLabel => IsLatheMode ? "ZX" : "XY";
    public string JogUpTip => IsLatheMode ? Loc.Get("Cs_XBefele") : "Y+ (fel)";
    public string JogDownTip => IsLatheMode ? Loc.Get("Cs_XKifele") : "Y- (le)";
    public string JogLeftTip => IsLatheMode ? "Z- (bal)" : "X- (bal)";
    public string JogRightTip => IsLatheMode ? "Z+ (jobb)" : "X+ (jobb)";
    public string VAxisLabel => IsLatheMode ? "X:" : "Y:";

    public bool IsSimulated
    {
        get => _isSimulated;
        set
        {
            if (SetProperty(ref _isSimulated, value))
            {
                OnPropertyChanged(nameof(DriverDisplay));
                OnPropertyChanged(nameof(DriverIsBatch));
            }
        }
    }

    public string DriverDisplay
    {
        get
        {
            // The checks run in a fixed order. STB4100 mode wins first, then simulation, then the
            // state of the parallel port. A simulated session therefore shows the simulated label
            // even when a port is present.
            if (IsStb4100Mode)
                return (_stb4100 == null || !_stb4100.IsConnected) ? "(nincs)" : "STB4100";
            if (_isSimulated)
                return Loc.Get("Cs_Szimulalt");
            if (_port == null)
                return "(nincs)";
            if (_port.SupportsBatchWrite)
                return "CncLptBatch";
            string driver = _port.LoadedDriver;
            return !string.IsNullOrEmpty(driver) ? driver : "(nincs)";
        }
    }

    /// <summary>
    /// True for a connected STB4100, or for a non-simulated port that supports batch writes.
    /// </summary>
    public bool DriverIsBatch =>
        (IsStb4100Mode && _stb4100 != null && _stb4100.IsConnected)
        || (!_isSimulated && _port != null && _port.SupportsBatchWrite);

    public bool IsJogging
    {
        get => _isJogging;
        set => SetProperty(ref _isJogging, value);
    }

    public bool JogPanelExpanded
    {
        get => _jogPanelExpanded;
        set
        {
            if (SetProperty(ref _jogPanelExpanded, value))
            {
                // Each change to the panel state is written to UiState and saved at once.
                UiState.Instance.JogPanelExpanded = value;
                UiState.Instance.Save();
            }
        }
    }

    public bool IsHoming
    {
        get => _isHoming;
        set => SetProperty(ref _isHoming, value);
    }

    public string JogModeText
    {
        get => _jogModeText;
        set => SetProperty(ref _jogModeText, value);
    }

    public double SpindleSetRpm
    {
        get => _spindleSetRpm;
        set
        {
            // The hardware spindle speed is updated only when the setpoint actually changes.
            if (SetProperty(ref _spindleSetRpm, value))
                ApplySpindleRpm();
        }
    }

    public double SpindleActualRpm
    {
        get => _spindleActualRpm;
        set => SetProperty(ref _spindleActualRpm, value);
    }

    public double SpindleDuty
    {
        get => _spindleDuty;
        set => SetProperty(ref _spindleDuty, value);
    }

    public bool SpindleOn
    {
        get => _spindleOn;
        set
        {
            // ToggleSpindle runs after the new state is stored, and only on a real change.
            if (SetProperty(ref _spindleOn, value))
                ToggleSpindle(value);
        }
    }

    public double JogStepSize
    {
        get => _jogStepSize;
        set => SetProperty(ref _jogStepSize, value);
    }

    public int FeedOverride
    {
        get => _feedOverride;
        set
        {
            // Feed override is clamped to 10..200 before the comparison, so an out-of-range input
            // is stored as the limit and still forwarded to the step generator, the jog unit and GRBL.
            value = Math.Clamp(value, 10, 200);
            if (SetProperty(ref _feedOverride, value))
            {
                OnPropertyChanged(nameof(FeedOverrideDisplay));
                OnPropertyChanged(nameof(FeedDisplay));
                if (_stepGenerator != null)
                    _stepGenerator.FeedOverridePct = value;
                if (_mesaJog != null)
                    _mesaJog.RunFeedOverridePct = value;
                // The GRBL call is skipped when no GRBL connection object exists.
                _grbl?.StepFeedOverride(value);
            }
        }
    }

    public string FeedOverrideDisplay => $"F {_feedOverride}%";

    public int RapidOverride
    {
        get => _rapidOverride;
        set
        {
            // The rapid override is clamped to 10..100, so it can slow rapids but never speed them
            // up. Example: 150 is stored as 100.
            value = Math.Clamp(value, 10, 100);
            if (SetProperty(ref _rapidOverride, value))
            {
                OnPropertyChanged(nameof(RapidOverrideDisplay));
                OnPropertyChanged(nameof(FeedDisplay));
                if (_stepGenerator != null)
                    _stepGenerator.RapidOverridePct = value;
                if (_mesaJog != null)
                    _mesaJog.RunRapidOverridePct = value;
                _grbl?.SetRapidOverride(value);
            }
        }
    }

    public string RapidOverrideDisplay => $"R {_rapidOverride}%";

    public int JogOverride
    {
        get => _jogOverride;
        set
        {
            // The jog override is clamped to 10..200. Within this property it changes only the
            // stored value and its display text.
            value = Math.Clamp(value, 10, 200);
            if (SetProperty(ref _jogOverride, value))
                OnPropertyChanged(nameof(JogOverrideDisplay));
        }
    }

    public string JogOverrideDisplay => $"J {_jogOverride}%";

    public int SpindleOverride
    {
        get => _spindleOverride;
        set
        {
            // The spindle override is clamped to 50..150. It goes to the local spindle output and
            // to GRBL only on a real change.
            value = Math.Clamp(value, 50, 150);
            if (SetProperty(ref _spindleOverride, value))
            {
                OnPropertyChanged(nameof(SpindleOverrideDisplay));
                ApplySpindleOverride();
                _grbl?.StepSpindleOverride(value);
            }
        }
    }

    public string SpindleOverrideDisplay => $"S {_spindleOverride}%";

    public string StatusPortHex
    {
        get => _statusPortHex;
        set => SetProperty(ref _statusPortHex, value);
    }

    public string StatusPortBinary
    {
        get => _statusPortBinary;
        set => SetProperty(ref _statusPortBinary, value);
    }

    /// <summary>
    /// One flag for each of the five named status-port inputs. The second port has a matching set
    /// below.
    /// </summary>
    public bool InputS3 { get => _inputS3; set => SetProperty(ref _inputS3, value); }
    public bool InputS4 { get => _inputS4; set => SetProperty(ref _inputS4, value); }
    public bool InputS5 { get => _inputS5; set => SetProperty(ref _inputS5, value); }
    public bool InputS6 { get => _inputS6; set => SetProperty(ref _inputS6, value); }
    public bool InputS7 { get => _inputS7; set => SetProperty(ref _inputS7, value); }

    /// <summary>
    /// Reports false when no port object exists.
    /// </summary>
    public bool HasSecondPort => _port?.HasSecondPort ?? false;

    public string StatusPort2Hex
    {
        get => _statusPort2Hex;
        set => SetProperty(ref _statusPort2Hex, value);
    }

    public string StatusPort2Binary
    {
        get => _statusPort2Binary;
        set => SetProperty(ref _statusPort2Binary, value);
    }

    public bool InputS3_2 { get => _inputS3_2; set => SetProperty(ref _inputS3_2, value); }
    public bool InputS4_2 { get => _inputS4_2; set => SetProperty(ref _inputS4_2, value); }
    public bool InputS5_2 { get => _inputS5_2; set => SetProperty(ref _inputS5_2, value); }
    public bool InputS6_2 { get => _inputS6_2; set => SetProperty(ref _inputS6_2, value); }
    public bool InputS7_2 { get => _inputS7_2; set => SetProperty(ref _inputS7_2, value); }

    public FastTrimObservableCollection<string> LogEntries
    {
        get => _logEntries;
        set => SetProperty(ref _logEntries, value);
    }

    public string MdiText
    {
        get => _mdiText;
        set => SetProperty(ref _mdiText, value);
    }

    /// <summary>
    /// direction moves the index through the history list, and the lower end is clamped at 0.
    /// Stepping past the last entry parks the index at Count and clears the text, so the slot after
    /// the history acts as an empty new line. Example: with three entries and index 2, +1 gives 3
    /// and clears the text, and -1 then shows entry 2 again. An empty history leaves everything
    /// unchanged.
    /// </summary>
    public void MdiHistoryNavigate(int direction)
    {
        if (_mdiHistory.Count == 0)
            return;

        _mdiHistoryIndex += direction;
        if (_mdiHistoryIndex < 0)
            _mdiHistoryIndex = 0;

        if (_mdiHistoryIndex >= _mdiHistory.Count)
        {
            _mdiHistoryIndex = _mdiHistory.Count;
            MdiText = string.Empty;
            return;
        }

        MdiText = _mdiHistory[_mdiHistoryIndex];
    }

    public ICommand ParseCommand { get; }
    public ICommand RunCommand { get; }
    public ICommand RunFromLineCommand { get; }
    public ICommand PauseCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand ResetCommand { get; }
    public ICommand RewindCommand { get; }
    public ICommand LoadFileCommand { get; }
    public ICommand SaveFileCommand { get; }
    public ICommand SaveFileAsCommand { get; }
    public ICommand OpenRecentCommand { get; }
    public ICommand SaveProjectCommand { get; }
    public ICommand SaveProjectAsCommand { get; }
    public ICommand LoadProjectCommand { get; }
    public ICommand ImportProjectCommand { get; }

    public int SelectedGcodeLine
    {
        get => _selectedGcodeLine;
        set => SetProperty(ref _selectedGcodeLine, value);
    }

    /// <summary>
    /// These nullable hooks let outside code export and import CAM operations, 3D features and a
    /// thumbnail. Each one may be unset, so callers must check for null.
    /// </summary>
    public Func<List<MillOpDto>>? ExportMillOps { get; set; }
    public Action<List<MillOpDto>>? ImportMillOps { get; set; }
    public Action<CncProject>? ExportFeatures3D { get; set; }
    public Action<CncProject, string>? ImportFeatures3D { get; set; }
    public Action<List<MillOpDto>>? ImportMillOpsMerge { get; set; }
    public Func<List<LatheOpDto>>? ExportLatheOps { get; set; }
    public Action<List<LatheOpDto>>? ImportLatheOps { get; set; }
    public Action<List<LatheOpDto>>? ImportLatheOpsMerge { get; set; }
    public Func<MillOpDto?>? ExportRotaryOp { get; set; }
    public Action<MillOpDto>? ImportRotaryOp { get; set; }
    public Func<byte[]>? CaptureCamThumbnail { get; set; }

    /// <summary>
    /// This event is raised only after AutoSwitchPostProcessorForMode has actually changed the
    /// active profile.
    /// </summary>
    public event Action? ActivePostProcessorChanged;

    /// <summary>
    /// Nothing happens when there is no manager, when the active profile already matches the mode,
    /// or when no profile matches. Otherwise the first matching profile is activated. The switch is
    /// logged and the event is raised only if SetActive returns true.
    /// </summary>
    private void AutoSwitchPostProcessorForMode(bool isLatheMode)
    {
        var manager = PostProcessorManager.Current;
        if (manager == null)
            return;
        if (manager.Active.IsLatheProfile == isLatheMode)
            return;

        var target = manager.Profiles.FirstOrDefault(p => p.IsLatheProfile == isLatheMode);
        if (target == null)
            return;

        if (manager.SetActive(target.Name))
        {
            Log("PP automatikus váltás (" + (isLatheMode ? "eszterga" : "maró") + "): " + target.Name);
            ActivePostProcessorChanged?.Invoke();
        }
    }

    public ICommand SettingsCommand { get; }
    public ICommand ExportConfigCommand { get; }
    public ICommand ImportConfigCommand { get; }
    public ICommand HomeCommand { get; }
    public ICommand HomeXCommand { get; }
    public ICommand HomeYCommand { get; }
    public ICommand HomeZCommand { get; }
    public ICommand ZeroXCommand { get; }
    public ICommand ZeroYCommand { get; }
    public ICommand ZeroZCommand { get; }
    public ICommand ZeroCCommand { get; }
    public ICommand ZeroACommand { get; }
    public ICommand JogAPlusCommand { get; }
    public ICommand JogAMinusCommand { get; }
    public ICommand JogXPlusCommand { get; }
    public ICommand JogXMinusCommand { get; }
    public ICommand JogYPlusCommand { get; }
    public ICommand JogYMinusCommand { get; }
    public ICommand JogZPlusCommand { get; }
    public ICommand JogZMinusCommand { get; }

    /// <summary>
    /// NotBusy is false while a program runs, while jogging or homing, and while the e-stop is
    /// active.
    /// </summary>
    private bool NotBusy() => !IsRunning && !IsJogging && !IsHoming && !_isEStopActive;

    public ObservableCollection<string> RecentFiles
    {
        get => _recentFiles;
        set => SetProperty(ref _recentFiles, value);
    }
}
