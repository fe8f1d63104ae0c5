/*
 * Starts a G-code program run, or resumes a paused one, on whichever backend is active. StartRun
 * first handles resume, then hands GRBL off to its own routine, then plans the parsed lines
 * through MotionPlanner. The planner uses a MachineState seeded from the current position, offsets
 * and tool, and the result updates the feed, diameter-mode and progress fields. STB4100 and Mesa
 * runs go to their own start routines with the plan. For every other backend a StepGenerator is
 * built and its callbacks are wired; look-ahead is applied and the segments execute on a dedicated
 * background thread. Callbacks that touch UI-bound state go through _dispatcher.BeginInvoke, and
 * macro contexts are kept in _runningMacro.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using CncController.Hardware;
using CncController.Localization;
using CncController.Macros;
using CncController.Models;
using CncController.Motion;
using CncController.Services;
using CommandManager = System.Windows.Input.CommandManager;

namespace CncController.ViewModels;

public sealed partial class MainViewModel : BaseViewModel, IDisposable
{
    /// <summary>Context of the macro last started by a run or MDI line; StopAll cancels it.</summary>
    private MacroContext? _runningMacro;

    /// <summary>
    /// The first matching branch wins: GRBL, then STB4100, then Mesa, then the step generator. If
    /// the run is paused but none of them matches, control falls through to the new-run path below.
    /// </summary>
    private void StartRun()
    {
        // ── Folytatás: ha szüneteltetve vagyunk, csak visszaindítás ──
        if (IsRunning && IsPaused)
        {
            // GRBL resumes with a cycle-start command and clears IsPaused here directly. The other
            // backends resume through TogglePause instead.
            if (IsGrblMode && _grbl != null)
            {
                _grbl.CycleStart();
                IsPaused = false;
                StatusText = "Fut... (GRBL)";
                Log("Folytatás (GRBL ~)");
                return;
            }
            if (IsStb4100Mode && _stb4100 != null)
            {
                TogglePause();   // Go
                return;
            }
            if (IsMesaMode && _mesaJog != null)
            {
                TogglePause();   // Go (resume)
                return;
            }
            if (_stepGenerator != null)
            {
                TogglePause();   // Pause állítása (folytatás)
                return;
            }
        }

        // ── Új indítás ──
        if (IsGrblMode) { GrblStartRun(); return; }  // GRBL — saját StartRun()

        // A new run needs NotBusy() and at least one parsed line. Otherwise it returns silently,
        // with no run state changed.
        if (!NotBusy() || ParsedLines == null || ParsedLines.Count == 0) return;

        // Look ahead: if the program changes coordinate system before the first
        // motion, switch it here so the planner uses the right work offsets.
        int? firstProgCoord = FindFirstProgramCoordSystem(ParsedLines);
        // The switch happens only when the program's first coordinate system differs from the
        // active one. Assigning the property rather than the field keeps the bound UI in step.
        if (firstProgCoord != null && firstProgCoord != _activeCoordSystem)
            ActiveCoordSystem = firstProgCoord.Value;   // honours two-way binding

        // Reset to -1 at each new run, so WCS-change tracking from a previous run carries no index
        // into this one.
        _lastAppliedWcsChangeIndex = -1;

        // This state is used only for planning. Execution later gets its own runState.
        var state = new MachineState
        {
            X = PosX, Y = PosY, Z = PosZ,
            FeedRate = FeedRate,
            StepsPerMmX = _pinConfig.X.StepsPerMm,
            StepsPerMmY = _pinConfig.Y.StepsPerMm,
            StepsPerMmZ = _pinConfig.Z.StepsPerMm,
            PathTolerance = _pinConfig.PathTolerance,
            // Start with the currently-active WCS.
            CoordSystem = _activeCoordSystem,
        };

        // When the program issues G10 L2 to write offsets, push the values
        // back into the ViewModel's G54..G59 array on the UI thread so the
        // DRO and the app's view of the offsets stay coherent.
        state.WorkOffsetChanged += (cs, axis, val) =>
        {
            // The event can fire while the planner runs, so the update is queued to the UI thread.
            // In the log, axis 0 prints as X, 1 as Y, and any other value as Z.
            _dispatcher.BeginInvoke(() =>
            {
                SetOffsetFor(cs, axis, val);
                Log($"G10 L2: G{cs} {(axis == 0 ? 'X' : axis == 1 ? 'Y' : 'Z')} offset = {val:F3}");
            });
        };
        // Reference positions, work offsets and the active tool offset are all loaded into the
        // state before the planner is created. The planner reads them from that state.
        ApplyRefPositions(state);
        ApplyWorkOffsets(state);
        ApplyActiveToolOffset(state);

        // The lathe flag comes from the machine mode. Diameter mode is only the starting value:
        // the program can change it, and that change is read back after planning.
        var planner = new MotionPlanner(state,
            isLathe: _pinConfig.Mode == MachineMode.Lathe,
            diameterMode: _pinConfig.DiameterMode)
        {
            MacroManager = _macroManager,
            ToolTable = ToolTable.Instance,
            SoftLimitConfig = _pinConfig,
            // Pre-seed the parser so m6 T<n> doesn't look like a tool change
            // on the first block.
            CurrentTool = _activeToolNumber,
            RequestedTool = _activeToolNumber,
        };

        // Block Delete: a '/'-rel jelölt sorok kihagyása
        IEnumerable<GCodeLine> linesForPlan = ParsedLines;
        // Example: with 120 parsed lines, 3 of them starting with '/', the planner gets 117 lines
        // and the log reports 3 skipped. When nothing is marked, the filtered list is still
        // planned, but nothing is logged.
        if (_blockDeleteActive)
        {
            var filtered = ParsedLines.Where(l => !l.IsBlockDelete).ToList();
            int deletedCount = ParsedLines.Count - filtered.Count;
            if (deletedCount > 0)
                Log($"Block Delete: {deletedCount} sor kihagyva (/)");
            linesForPlan = filtered;
        }

        // PlanProgram expands subroutines. The log compares the expanded line count with the
        // number of segments the expansion produced.
        var segments = planner.PlanProgram(linesForPlan);
        Log($"Szubrutinok kifejtve: {planner.ExpandedLineCount} sor → {segments.Count} szegmens");

        // Final machine state — FeedRate reflects the last F the program set.
        if (state.FeedRate > 0 && state.FeedRate != FeedRate)
        {
            // The program's last F is copied back to the UI feed only when it is positive and
            // differs from the current feed. _gcodeFeedSet records that the G-code set it.
            FeedRate = state.FeedRate;
            _gcodeFeedSet = true;   // G-kód állította be az F-et
        }
        // Soft-limit warnings are only logged here; the run still proceeds with the clipped plan.
        if (planner.SoftLimitWarnings.Count > 0)
            Log($"⚠ Soft limit: {planner.SoftLimitWarnings.Count} mozgás levágva a tervben");
        if (planner.DiameterMode != _pinConfig.DiameterMode)
        {
            // The G7/G8 result is written to both the pin configuration and the bound
            // IsDiameterMode flag, so the two agree after the run starts.
            _pinConfig.DiameterMode = planner.DiameterMode;
            IsDiameterMode = planner.DiameterMode;
            Log(planner.DiameterMode ? "G7: Átmérő mód" : "G8: Rádiusz mód");
        }

        // Progress fields are reset and the start position is recorded before any backend starts.
        Segments = segments;
        TotalSegments = segments.Count;
        CurrentSegment = 0;
        ProgressPercent = 0;
        StartX = PosX; StartY = PosY; StartZ = PosZ;

        // This first estimate comes from the planner output. On the step-generator path it is
        // recomputed after look-ahead.
        EstimatedTime = CalcEstimatedTime(segments);

        // An empty plan stops here with IsRunning unchanged, so the UI stays idle.
        if (segments.Count == 0)
        {
            Log("Nincs végrehajtható szegmens");
            return;
        }

        // ── STB4100 runs through its own queue-based engine, not MasterStepGenerator ──
        if (IsStb4100Mode)
        {
            // STB4100 and Mesa return before the step-generator setup below. Their start routines
            // set their own run state.
            SoundService.RunStarted();
            Stb4100StartRun(segments);
            return;
        }

        // ── Mesa 7i96S ──
        if (IsMesaMode)
        {
            SoundService.RunStarted();
            MesaStartRun(segments);
            return;
        }

        // ─── Diagnosztika: a programban szereplő S⟨n⟩ értékek ────────────
        try
        {
            // The list of distinct S values is only for the log. Any exception in building it is
            // swallowed, so it can never block the start.
            var distinctS = (linesForPlan ?? ParsedLines)
                .Where(l => l.S.HasValue)
                .Select(l => l.S!.Value)
                .Distinct()
                .OrderBy(v => v)
                .ToList();
            string sList = distinctS.Count == 0
                ? "(nincs S a programban, default SpindleSetRpm=" + SpindleSetRpm.ToString("F0") + ")"
                : string.Join(", ", distinctS.Select(v => $"S{v:F0}"));
            Log("[RunStart] G-code orsofordulatszamok: " + sList);
        }
        catch { }

        // Run flags and timer bases are set before the generator exists. Elapsed time counts from
        // _runStartTime, and _pausedElapsed starts at zero.
        IsRunning = true;
        IsPaused = false;
        _runStartTime = DateTime.UtcNow;
        _pausedElapsed = TimeSpan.Zero;
        ElapsedTime = "00:00:00";
        RemainingTime = EstimatedTime;

        SoundService.RunStarted();

        // Stall statistics and the stall-log timestamp restart per run; a failing reset is
        // ignored.
        try { _masterGenerator?.ResetStallStats(); } catch { }
        _lastStallCount = 0;
        _lastStallLog = DateTime.UtcNow;

        // JIT bemelegítés a hot-path metódusokon.
        WarmUpHotPathJit();

        // The execution state holds only position, feed and steps per mm. None of the offsets,
        // tolerance or coordinate system set on the planning state are given to it.
        var runState = new MachineState
        {
            X = PosX, Y = PosY, Z = PosZ,
            FeedRate = FeedRate,
            StepsPerMmX = _pinConfig.X.StepsPerMm,
            StepsPerMmY = _pinConfig.Y.StepsPerMm,
            StepsPerMmZ = _pinConfig.Z.StepsPerMm,
        };

        // Override percentages and single-step mode are copied into the generator once, at
        // creation. SingleStepPaused receives the finished line number and queues the pause
        // display to the UI thread.
        _stepGenerator = new StepGenerator(_port, _masterGenerator, runState, _pinConfig)
        {
            FeedOverridePct = _feedOverride,
            RapidOverridePct = _rapidOverride,
            SingleStepMode = _singleStepMode,
            SingleStepPaused = (line) =>
            {
                _dispatcher.BeginInvoke(() =>
                {
                    IsPaused = true;
                    StatusText = Loc.Format("Cs_LeptetoModSorStartA", new object[] { line });
                    Log($"▶ Single Step: {line}. sor kész — várakozás");
                    CommandManager.InvalidateRequerySuggested();
                });
            },
        };
        // A fresh token source per run; its token is captured just before the run thread starts.
        _cts = new CancellationTokenSource();

        // PWM leállítás generátor-indítás ELŐTT: a kettő egyszerre nem fut a bithez.
        StopPwmForStepping();

        // The spindle callback updates the _spindleOn and _spindleSetRpm fields directly, then
        // raises the property notifications on the UI thread. An rpm of 0 leaves the set speed
        // unchanged.
        _stepGenerator.SpindleAction = (on, cw, rpm) =>
        {
            ApplySpindleActionFromGcode(on, cw, rpm);

            _spindleOn = on;
            if (rpm > 0) _spindleSetRpm = rpm;
            MarkSpindleSpinUpStarted();

            double waitSec = SpindleWaitRemainingSec();
            // Example: a remaining wait of 0.03 s is skipped entirely. A wait of 2.0 s shows the
            // M3/M4 or M5 status and dwells 2 s, unless a synchronized (G33) cycle is in progress.
            if (waitSec > 0.05)    // >50 ms: status log
            {
                // Szinkronizált ciklusban (G33) itt nem várunk.
                if (!(_stepGenerator?.InSynchronizedCycle ?? false))
                {
                    _dispatcher.BeginInvoke(() =>
                    {
                        StatusText = on
                            ? Loc.Format("Cs_OrsoFelfutasMS", new object[] { cw ? 3 : 4, waitSec })
                            : Loc.Format("Cs_OrsoLefutasM5S", new object[] { waitSec });
                    });
                    // This blocks the generator thread until the spindle reports ready; the
                    // generator watches the E-stop and limit inputs meanwhile.
                    _stepGenerator.Dwell(waitSec);
                }
            }

            bool logOn = on;
            double logRpm = rpm;
            _dispatcher.BeginInvoke(() =>
            {
                OnPropertyChanged(nameof(SpindleOn));
                OnPropertyChanged(nameof(SpindleSetRpm));
                if (_spindlePwm != null)
                    SpindleDuty = _spindlePwm.DutyCycle * 100.0;
                Log(logOn ? $"Orsó BE (M3 S{logRpm:F0})" : "Orsó KI (M5)");
            });
        };

        // Coolant commands go straight to the port, on the generator's thread.
        _stepGenerator.CoolantAction = (on) => { _port.SetCoolant(on); };

        // C-tengely: csak akkor működik, ha SpindleStepDirEnabled=true.
        _stepGenerator.CAxisAction = (angleDeg) =>
        {
            // C-axis moves are ignored unless step/dir spindle output is enabled. The driver is
            // created on first use and then reused.
            if (!_pinConfig.SpindleStepDirEnabled)
                return;

            // The driver is shared with later C-axis commands. A move still running is stopped
            // before the new target is sent, and MoveToAngle takes CancellationToken.None, so the
            // run token does not cancel it.
            if (_spindleStepDriver == null)
                _spindleStepDriver = new SpindleStepDriver(_port, _masterGenerator, _pinConfig);

            // Ha pillanatnyilag fut (pl. korábbi C-parancs nem lett kész) — leállítjuk.
            if (_spindleStepDriver.IsRunning)
                _spindleStepDriver.Stop();

            // Fix 100-as sebességgel forgatjuk a C-tengelyt.
            _spindleStepDriver.MoveToAngle(angleDeg, 100.0, CancellationToken.None);
            _dispatcher.BeginInvoke(() =>
            {
                Log($"C tengely → {angleDeg:F1}°");
            });
        };

        // M1 only marks the UI as paused and shows the Start prompt; requery refreshes the command
        // buttons.
        _stepGenerator.OptionalStopTriggered = () =>
        {
            _dispatcher.BeginInvoke(() =>
            {
                IsPaused = true;
                StatusText = Loc.Get("Cs_M1OpcionalisMegallasStartA");
                Log("M1 opcionális megállás — nyomja meg a Start gombot a folytatáshoz");
                CommandManager.InvalidateRequerySuggested();
            });
        };

        // ── Makró hívás: M100-M199-es metódus → interpreter ──
        _stepGenerator.MacroAction = (mCode, toolReq) =>
        {
            // An M-code with no registered macro does nothing.
            var macro = _macroManager.GetMacro(mCode);
            if (macro == null) return;

            _dispatcher.BeginInvoke(() => Log($"Makró M{mCode} ({macro.Name}) indítva"));

            // The macro starts from the generator's published position rather than the DRO,
            // because that position follows the running program.
            var ctx = new MacroContext
            {
                PosX = _stepGenerator.PubX,
                PosY = _stepGenerator.PubY,
                PosZ = _stepGenerator.PubZ,
                CurrentTool = ActiveToolNumber,
                RequestedTool = (int)toolReq,
                FeedRate = FeedRate,
                SpindleRpm = SpindleSetRpm,
            };

            // Axes passed as null keep the current context position. Entry and exit speeds of 0
            // make the move start and end at rest, and MaxSpeed is converted from mm/min to mm/s
            // (3000 gives 50). The context position is updated after each move, so later null axes
            // use the new target.
            ctx.RapidAction = (x, y, z) =>
            {
                double tx = x ?? ctx.PosX, ty = y ?? ctx.PosY, tz = z ?? ctx.PosZ;
                _dispatcher.BeginInvoke(() => Log($"[M{mCode}] RAPID (G53) → X{tx:F3} Y{ty:F3} Z{tz:F3} (innen: X{ctx.PosX:F3} Y{ctx.PosY:F3} Z{ctx.PosZ:F3})"));
                var seg = new MotionSegment(tx, ty, tz, _pinConfig.RapidFeedRate, true)
                {
                    MaxSpeed = _pinConfig.RapidFeedRate / 60.0,
                    EntrySpeed = 0, ExitSpeed = 0,
                };
                _stepGenerator.ExecuteSingleSegment(seg);
                ctx.PosX = tx; ctx.PosY = ty; ctx.PosZ = tz;
            };

            // Works like the rapid action, but uses the macro's feed f. For example, F600 gives a
            // MaxSpeed of 10 mm/s.
            ctx.MoveAction = (x, y, z, f) =>
            {
                double tx = x ?? ctx.PosX, ty = y ?? ctx.PosY, tz = z ?? ctx.PosZ;
                _dispatcher.BeginInvoke(() => Log($"[M{mCode}] MOVE (G53) → X{tx:F3} Y{ty:F3} Z{tz:F3} F{f:F0}"));
                var seg = new MotionSegment(tx, ty, tz, f, false)
                {
                    MaxSpeed = f / 60.0, EntrySpeed = 0, ExitSpeed = 0,
                };
                _stepGenerator.ExecuteSingleSegment(seg);
                ctx.PosX = tx; ctx.PosY = ty; ctx.PosZ = tz;
            };

            // The dwell blocks the calling thread; the generator watches Stop and the safety inputs meanwhile.
            ctx.DwellAction = (sec) => _stepGenerator.Dwell(sec);
            // Spindle requests go through the generator's own spindle callback, so the spin-up
            // wait above also applies inside macros. The rpm cast truncates: 1200.7 becomes 1200.
            ctx.SpindleAction = (on, cw, rpm) => _stepGenerator.SpindleAction?.Invoke(on, cw, (int)rpm);
            ctx.CoolantAction = (on) => _stepGenerator.CoolantAction?.Invoke(on);

            // WAIT: szüneteltetés és várakozás a felhasználóra.
            ctx.WaitAction = () =>
            {
                // The generator is paused first, then the UI flag is queued, then this thread
                // blocks until the pause is released.
                _stepGenerator.Pause();
                _dispatcher.BeginInvoke(() =>
                {
                    IsPaused = true;
                    CommandManager.InvalidateRequerySuggested();
                });

                // Generator thread, not the UI thread: the generator waits here, watching the safety inputs.
                _stepGenerator.WaitWhilePaused();
            };

            // Message, log and tool updates from the script are all queued to the UI thread, so
            // the script never touches bound properties directly.
            ctx.MessageAction = (msg) => _dispatcher.BeginInvoke(() => StatusText = msg);
            ctx.LogAction = (msg) => _dispatcher.BeginInvoke(() => Log($"[M{mCode}] {msg}"));
            ctx.SetToolAction = (t) => { _dispatcher.BeginInvoke(() => { ActiveToolNumber = t; Log($"Szerszám: T{t}"); }); };

            // Interactív szerszámcsere mód
            ApplyToolChangeMode(ctx, mCode);

            AttachGCodeFileAction(ctx);
            AttachProbeAction(ctx, runState);

            // Stored before execution so StopAll can reach the context while the script is
            // running.
            _runningMacro = ctx;
            var interpreter = new MacroInterpreter(ctx);
            // The script runs synchronously, so the calling callback blocks until it finishes.
            interpreter.Execute(macro.Script);

            // If the macro requested a specific tool (e.g. M6 T20), update ActiveToolNumber
            if (mCode == 6 && toolReq > 0)
                _dispatcher.BeginInvoke(() => ActiveToolNumber = (int)toolReq);

            // Logged after any M6 tool update has been queued, so both appear in that order.
            _dispatcher.BeginInvoke(() => Log($"Makró M{mCode} befejezve"));
        };

        // ── Szerszámváltás ──
        _stepGenerator.ToolChangeAction = (t) =>
        {
            // Tool numbers of 0 or less are ignored, and the active tool stays as it was.
            _dispatcher.BeginInvoke(() =>
            {
                if (t > 0)
                {
                    ActiveToolNumber = t;
                    Log($"Szerszám: T{t}");
                }
            });
        };

        // True means the program finished; false shows the stopped status. Polling stops and
        // IsRunning clears before PWM is restarted, and the master generator is notified last,
        // with any error ignored.
        _stepGenerator.JobCompleted += (success) =>
        {
            _dispatcher.BeginInvoke(() =>
            {
                StopPolling();
                IsRunning = false;
                RestartPwmIfIdle();
                RemainingTime = "00:00:00";
                StatusText = success ? "Kész" : Loc.Get("Cs_Leallitva");
                Log(success ? "Program befejezve" : "Program leállítva");

                try { _masterGenerator?.NotifyRunFinished(); } catch { }

                CommandManager.InvalidateRequerySuggested();
            });
        };

        // Wire spindle encoder for G33.
        _stepGenerator.Encoder = _spindleEncoder;

        // The diagnostic goes through LogRunDiagnostic with the _lastSegDiagUiMs timestamp by
        // reference and an interval of 5000 ms.
        _stepGenerator.SegmentDiag = (msg) =>
        {
            LogRunDiagnostic("→ SegDiag: " + msg, ref _lastSegDiagUiMs, 5000L);
        };

        // EstimatedTime a TÉNYLEGES (look-ahead utáni) szegmenslista alapján számolva.
        var runSegments = Segments!;
        // Look-ahead adjusts the segment list in place, starting from the current position. The
        // estimate is recomputed from the adjusted list.
        Motion.LookAheadPlanner.Plan(runSegments, _pinConfig, _pinConfig.RapidFeedRate, false, PosX, PosY, PosZ);
        EstimatedTime = CalcEstimatedTime(runSegments);
        RemainingTime = EstimatedTime;

        // Called after look-ahead and before the master generator is told a run is starting.
        ForceGcBeforeRun(true);

        try { _masterGenerator?.NotifyRunStarting(); } catch { }

        StartPolling(_stepGenerator);
        var ct = _cts!.Token;
        // The thread first waits out any remaining spindle spin-up, then executes the segments;
        // both honour the token. An exception resets the UI state and logs the message. As a
        // background thread it does not keep the process alive.
        _runThread = new Thread(() =>
        {
            try
            {
                // Várakozás az orsó felfutására a mozgás megkezdése előtt (E-stop és végállás figyelve).
                _stepGenerator.Dwell(SpindleWaitRemainingSec(), ct);
                _stepGenerator.Execute(runSegments, ct);
            }
            catch (Exception ex)
            {
                _dispatcher.BeginInvoke(() =>
                {
                    StopPolling();
                    IsRunning = false;
                    RestartPwmIfIdle();
                    Log("Hiba: " + ex.Message);
                    StatusText = "Hiba";
                    CommandManager.InvalidateRequerySuggested();
                });
            }
        })
        {
            IsBackground = true,
            Priority = ThreadPriority.Highest,
            Name = "CNC_Run"
        };
        // Status and log are set before the thread starts, so completion updates queued by the
        // thread come after them.
        Log("Program indítva");
        StatusText = "Fut...";
        _runThread.Start();
    }

    // ─── STB4100 RUN: wires the run callbacks and starts the run on the controller ─
    private void Stb4100StartRun(IReadOnlyList<MotionSegment> planned)
    {
        // A missing or disconnected controller aborts before any run state is set, so IsRunning
        // stays false.
        if (_stb4100 == null || !_stb4100.IsConnected)
        {
            Log("STB4100 nincs csatlakoztatva — futtatás megszakítva.");
            return;
        }

        IsRunning = true;
        IsPaused = false;
        _runStartTime = DateTime.UtcNow;
        _pausedElapsed = TimeSpan.Zero;
        ElapsedTime = "00:00:00";
        RemainingTime = EstimatedTime;

        _stb4100.FeedOverridePct = _feedOverride;

        // An acceleration below 1.0 falls back to 100 mm/s². Example: 0.5 becomes 100, while 250
        // is used as is.
        double runAccel = _pinConfig.AccelMmPerSec2;
        if (runAccel < 1.0) runAccel = 100.0;
        _stb4100.RunAccelMmPerSec2 = runAccel;
        _stb4100.RapidFeedRate = _pinConfig.RapidFeedRate;

        // STB4100 step frequency is capped at 99500 Hz.
        double staHz = _pinConfig.MaxStepFrequency > 0 ? _pinConfig.MaxStepFrequency : 99500.0;
        // Example: a configured 0 gives 99500 Hz, 150000 is clamped to 99500, and 50000 stays
        // 50000.
        _stb4100.MaxStepHz = Math.Min(staHz, 99500.0);

        // Here every run callback, coolant included, is queued to the UI thread, unlike the
        // step-generator path.
        _stb4100.RunSpindleAction = (on, cw, rpm) =>
            _dispatcher.BeginInvoke(() =>
            {
                ApplySpindleActionFromGcode(on, cw, rpm);
            });

        _stb4100.RunCoolantAction = (on) =>
            _dispatcher.BeginInvoke(() => _port.SetCoolant(on));

        _stb4100.RunToolChangeAction = (t) =>
            _dispatcher.BeginInvoke(() =>
            {
                if (t > 0)
                {
                    ActiveToolNumber = t;
                    Log($"Szerszám: T{t}");
                }
            });

        // Capture steps/mm for the macro moves before the run.
        double spmXForMacro = _pinConfig.X.StepsPerMm;
        // These values are captured once and used for every macro move in this run.
        double spmYForMacro = _pinConfig.Y.StepsPerMm;
        double spmZForMacro = _pinConfig.Z.StepsPerMm;

        _stb4100.RunMacroAction = (mCode, toolReq) =>
        {
            var macro = _macroManager.GetMacro(mCode);
            if (macro == null) return;
            _dispatcher.BeginInvoke(() => Log($"Makró M{mCode} ({macro.Name}) indítva"));

            // On this path the macro starts from the DRO position.
            var ctx = new MacroContext
            {
                PosX = PosX,
                PosY = PosY,
                PosZ = PosZ,
                CurrentTool = ActiveToolNumber,
                RequestedTool = (int)toolReq,
                FeedRate = FeedRate,
                SpindleRpm = SpindleSetRpm,
            };

            ctx.RapidAction = (x, y, z) =>
            {
                double tx = x ?? ctx.PosX;
                double ty = y ?? ctx.PosY;
                double tz = z ?? ctx.PosZ;
                _dispatcher.BeginInvoke(() => Log($"[M{mCode}] RAPID (G53) → X{tx:F3} Y{ty:F3} Z{tz:F3} (innen: X{ctx.PosX:F3} Y{ctx.PosY:F3} Z{ctx.PosZ:F3})"));
                // A rapid feed of 0 or less in the configuration falls back to 1500 mm/min.
                double rFeed = _pinConfig.RapidFeedRate > 0 ? _pinConfig.RapidFeedRate : 1500.0;
                // The move blocks until finished and runs from the context position to the target;
                // the out values are discarded. The context position and DRO are updated only
                // after it returns.
                _stb4100.MoveLinearBlocking(ctx.PosX, ctx.PosY, ctx.PosZ, tx, ty, tz, rFeed,
                    true, spmXForMacro, spmYForMacro, spmZForMacro, CancellationToken.None,
                    out _, out _, out _);
                ctx.PosX = tx; ctx.PosY = ty; ctx.PosZ = tz;
                _dispatcher.BeginInvoke(() => { PosX = tx; PosY = ty; PosZ = tz; RefreshDro(); });
            };

            ctx.MoveAction = (x, y, z, f) =>
            {
                double tx = x ?? ctx.PosX;
                double ty = y ?? ctx.PosY;
                double tz = z ?? ctx.PosZ;
                _dispatcher.BeginInvoke(() => Log($"[M{mCode}] MOVE (G53) → X{tx:F3} Y{ty:F3} Z{tz:F3} F{f:F0}"));
                _stb4100.MoveLinearBlocking(ctx.PosX, ctx.PosY, ctx.PosZ, tx, ty, tz, f,
                    false, spmXForMacro, spmYForMacro, spmZForMacro, CancellationToken.None,
                    out _, out _, out _);
                ctx.PosX = tx; ctx.PosY = ty; ctx.PosZ = tz;
                _dispatcher.BeginInvoke(() => { PosX = tx; PosY = ty; PosZ = tz; RefreshDro(); });
            };

            // The dwell is a plain sleep truncated to milliseconds: 1.5 s sleeps 1500 ms, and
            // 0.0005 s sleeps 0.
            ctx.DwellAction = (sec) => Thread.Sleep((int)(sec * 1000));

            ctx.SpindleAction = (on, cw, rpm) => _stb4100.RunSpindleAction?.Invoke(on, cw, rpm);
            ctx.CoolantAction = (on) => _stb4100.RunCoolantAction?.Invoke(on);

            ctx.WaitAction = () =>
            {
                _stb4100.PauseRun();
                _dispatcher.BeginInvoke(() =>
                {
                    IsPaused = true;
                    CommandManager.InvalidateRequerySuggested();
                });
                // Polls every 10 ms until the run is resumed or cancellation is requested.
                while (_stb4100.IsRunPaused && !_stb4100.IsRunCancellationRequested)
                    Thread.Sleep(10);
            };

            ctx.MessageAction = (msg) => _dispatcher.BeginInvoke(() => StatusText = msg);
            ctx.LogAction = (msg) => _dispatcher.BeginInvoke(() => Log($"[M{mCode}] {msg}"));
            ctx.SetToolAction = (t) => _dispatcher.BeginInvoke(() => { ActiveToolNumber = t; Log($"Szerszám: T{t}"); });

            // Interactív szerszámcsere mód — M6 TC=1 esetén
            ApplyToolChangeMode(ctx, mCode);

            AttachGCodeFileAction(ctx);

            // A script exception is logged. The M6 tool update and the finish log still follow.
            try
            {
                _runningMacro = ctx;
                new MacroInterpreter(ctx).Execute(macro.Script);
            }
            catch (Exception ex)
            {
                _dispatcher.BeginInvoke(() => Log($"Makró M{mCode} hiba: {ex.Message}"));
            }

            if (mCode == 6 && toolReq > 0)
                _dispatcher.BeginInvoke(() => ActiveToolNumber = (int)toolReq);
            _dispatcher.BeginInvoke(() => Log($"Makró M{mCode} befejezve"));
        };

        // Map controller segment idx back to plan index so the UI can show progress
        IReadOnlyList<MotionSegment> plannedForProgress = planned ?? planned.ToList();
        int plannedCount = plannedForProgress.Count;
        // Indexes outside the plan are ignored. Example: index 50 of 200 planned segments gives 25
        // % progress. The G-code line is updated only when the segment carries a positive source
        // line.
        _stb4100.RunSegmentAdvanced = (si) => _dispatcher.BeginInvoke(() =>
        {
            if (si < 0 || si >= plannedCount) return;
            CurrentSegment = si;
            if (plannedCount > 0)
                ProgressPercent = (double)si / plannedCount * 100.0;
            int srcLine = plannedForProgress[si].SourceLine;
            if (srcLine > 0) CurrentGcodeLine = srcLine;
        });

        // The step counters are flushed into the position first, so the final DRO reflects the
        // whole run.
        _stb4100.RunCompleted = (success) => _dispatcher.BeginInvoke(() =>
        {
            // Final position counter flush.
            ApplyStb4100Steps();
            IsRunning = false;
            IsPaused = false;
            RemainingTime = "00:00:00";
            StatusText = success ? Loc.Get("Cs_Kesz") : Loc.Get("Cs_Leallitva");
            Log(success ? "Program befejezve (STB4100)" : "Program leállítva (STB4100)");
            CommandManager.InvalidateRequerySuggested();
        });

        Log("Program indítva (STB4100)");
        StatusText = "Fut...";

        // Look-ahead: csak akkor tervezünk, ha az első mozgásszegmens még nincs
        // megtervezve (MaxSpeed <= 0).
        var planList = planned as List<MotionSegment> ?? planned.ToList();
        // Only the first segment that is not an M-command, threading, probe or C-axis move
        // decides. A positive MaxSpeed there means the plan is already done. With no such segment,
        // planning still runs.
        bool needsPlan = true;
        for (int k = 0; k < planList.Count; k++)
        {
            var sg = planList[k];
            if (sg.IsMCommand || sg.IsThreading || sg.IsProbe || sg.IsCAxisMove) continue;
            if (sg.MaxSpeed > 0) needsPlan = false;
            break;
        }
        if (needsPlan)
        {
            Motion.LookAheadPlanner.Plan(planList, _pinConfig, _pinConfig.RapidFeedRate, false, PosX, PosY, PosZ);
        }

        // The controller starts from the current position with the configured steps per mm.
        _stb4100.StartRun(
            planList,
            PosX, PosY, PosZ,
            _pinConfig.X.StepsPerMm,
            _pinConfig.Y.StepsPerMm,
            _pinConfig.Z.StepsPerMm,
            null);
    }
}
