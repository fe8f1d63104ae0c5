/*
 * Starts, pauses and stops program runs on several backends: a Mesa board driven through
 * callbacks, a local step generator that runs from a chosen G-code line on its own thread, and
 * GRBL streaming one text line at a time. Each start path sets IsRunning, resets _runStartTime and
 * _pausedElapsed, and wires callbacks that post hardware events back through
 * _dispatcher.BeginInvoke to update bound properties, with a completion path that clears
 * IsRunning. TogglePause picks the backend from the mode flags and adds each pause's length to
 * _pausedElapsed so elapsed time can leave it out. StopAll halts every backend and resets the run,
 * jog and homing flags, and ToggleEStop either releases the E-Stop or engages it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Text.Json;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using CncController.Hardware;
using CncController.Localization;
using CncController.Models;
using CncController.Motion;
using CncController.Services;

namespace CncController.ViewModels
{
    public sealed partial class MainViewModel
    {
        /// <summary>
        /// Creates the Mesa controller on first use, connects it and initialises it once per
        /// connection, makes sure the segments carry speeds, wires the run callbacks and hands the
        /// list to RunSegments. Any connection or init failure, including an exception, is logged
        /// and returns before IsRunning is set, so the UI never enters the running state for a run
        /// that did not start.
        /// </summary>
        private void MesaStartRun(IReadOnlyList<MotionSegment> planned)
        {
            try
            {
                if (_mesaJog == null)
                {
                    _mesaJog = new Mesa7i96SController();
                    // LineReceived is invoked by the controller, possibly off the UI thread, so
                    // the status update is posted to the dispatcher; only messages with the
                    // spindle-diagnostic prefix are also written to the log.
                    _mesaJog.LineReceived = msg =>
                    {
                        _dispatcher.BeginInvoke(() =>
                        {
                            StatusText = msg;
                            if (msg.StartsWith("Orsó diag")) Log(msg);
                        });
                    };
                }
                if (!_mesaJog.IsConnected)
                {
                    if (!_mesaJog.Connect(_pinConfig.MesaIpAddress))
                    {
                        Log($"✖ Mesa 7i96S nem érhető el: {_pinConfig.MesaIpAddress} — futtatás megszakítva.");
                        return;
                    }
                    // A new connection clears the init flag, so SafeInitialize runs again for
                    // every fresh session even if an earlier one succeeded.
                    _mesaJogInitDone = false;
                }
                if (!_mesaJogInitDone)
                {
                    var initRes = _mesaJog.SafeInitialize(50.0, 1e8);
                    // Success is judged only by the result string containing the check-mark
                    // character; a null result counts as failure.
                    _mesaJogInitDone = initRes != null && initRes.Contains('✔');
                    if (!_mesaJogInitDone)
                    {
                        Log("✖ Mesa inicializálás sikertelen — futtatás megszakítva.");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"✖ Mesa csatlakozási hiba: {ex.Message}");
                return;
            }

            // The caller's list is reused when it already is a List, otherwise it is copied;
            // either way the look-ahead pass below, RunSegments and the index lookups in
            // RunSegmentAdvanced all work on this one instance.
            var plannedList = planned as List<MotionSegment> ?? planned.ToList();

            bool noOutput = true;
            // Only the first segment that is not an M command, threading, probe or C-axis move is
            // inspected: a positive MaxSpeed means the list is already planned. Example: [M3, G1
            // with MaxSpeed 0, …] stops at the G1 with noOutput still true. An empty list, or one
            // made only of skipped kinds, also leaves noOutput true.
            for (int pi = 0; pi < plannedList.Count; pi++)
            {
                var ps = plannedList[pi];
                if (ps.IsMCommand || ps.IsThreading || ps.IsProbe || ps.IsCAxisMove) continue;
                if (ps.MaxSpeed > 0) { noOutput = false; break; }
                break;
            }
            if (noOutput)
            {
                // Look-ahead planning starts from the current DRO position without exact stop,
                // filling in the speeds the check above found missing.
                LookAheadPlanner.Plan(plannedList, _pinConfig, _pinConfig.RapidFeedRate,
                    exactStop: false, startX: PosX, startY: PosY, startZ: PosZ);
            }

            IsRunning = true;
            IsPaused = false;
            _runStartTime = DateTime.UtcNow;
            _pausedElapsed = TimeSpan.Zero;
            ElapsedTime = "00:00:00";
            // RemainingTime starts from the existing EstimatedTime; this path does not recompute
            // the estimate.
            RemainingTime = EstimatedTime;

            _mesaJog.RunFeedOverridePct = _feedOverride;
            _mesaJog.RunRapidOverridePct = _rapidOverride;
            _mesaJog.RunSpindleAction = (on, cw, rpm) =>
            {
                // The Mesa drives the spindle when a spindle pin is set or the mode is anything
                // but Relay (trimmed, case-insensitive; a null mode counts as not Relay). Only
                // Relay mode with no Mesa pin falls back to ApplySpindleActionFromGcode on the
                // dispatcher.
                if (_pinConfig.MesaSpindlePin >= 0 ||
                    !string.Equals(_pinConfig.MesaSpindleMode?.Trim(), "Relay", StringComparison.OrdinalIgnoreCase))
                {
                    // A program rpm of zero or less falls back to the last set rpm: M3 without S
                    // after an earlier S1200 runs at 1200. If both are zero a start is skipped
                    // with a warning, while a stop still goes through because on is false.
                    double cmdRpm = rpm > 0 ? rpm : _spindleSetRpm;
                    if (on && cmdRpm <= 0)
                    {
                        _dispatcher.BeginInvoke(() =>
                            Log("⚠ Orsó indítás kihagyva: nincs érvényes fordulatszám (előbb M3/M4 S...)"));
                        return;
                    }
                    // Direction is passed as invertDir = !cw, so a counter-clockwise request
                    // inverts the output.
                    bool ok = _mesaJog.SetSpindle(on, cmdRpm, invertDir: !cw, _pinConfig);
                    _dispatcher.BeginInvoke(() =>
                    {
                        if (!ok)
                            Log($"✖ Mesa orsó vezérlési hiba ({_pinConfig.MesaSpindleMode} mód)");
                        else
                            Log(on ? $"Orsó BE (Mesa {_pinConfig.MesaSpindleMode}, S{cmdRpm:F0}, prog. S{rpm:F0})" : "Orsó KI (Mesa)");
                        // The spindle fields are updated even when SetSpindle returned false, so
                        // the UI follows the command that was issued rather than a confirmed
                        // hardware state.
                        _spindleOn = on;
                        // Only a start with a positive rpm replaces the remembered set speed; a
                        // stop keeps it for the next M3 without S.
                        if (on && cmdRpm > 0) _spindleSetRpm = cmdRpm;
                        OnPropertyChanged(nameof(SpindleOn));
                        OnPropertyChanged(nameof(SpindleSetRpm));
                    });
                }
                else
                {
                    _dispatcher.BeginInvoke(() => ApplySpindleActionFromGcode(on, cw, rpm));
                }
            };
            _mesaJog.RunCoolantAction = on =>
            {
                if (_pinConfig.MesaCoolantPin >= 0)
                {
                    // The written level is on XOR InvertCoolant: with inversion set, switching
                    // coolant on writes false. A write failure is only logged; the run continues.
                    if (!_mesaJog.SetGpioOutput(_pinConfig.MesaCoolantPin, on ^ _pinConfig.InvertCoolant))
                    {
                        _dispatcher.BeginInvoke(() => Log($"✖ Mesa hűtés kimenet (GPIO{_pinConfig.MesaCoolantPin}) írási hiba"));
                    }
                }
                else
                {
                    _dispatcher.BeginInvoke(() => _port.SetCoolant(on));
                }
            };
            // The count is captured once so the callback checks indices against the list that was
            // sent, not against later changes to view-model state.
            int plannedCount = plannedList.Count;
            _mesaJog.RunSegmentAdvanced = si =>
            {
                _dispatcher.BeginInvoke(() =>
                {
                    // Indices outside the sent list are ignored rather than throwing inside the
                    // dispatcher.
                    if (si < 0 || si >= plannedCount) return;
                    CurrentSegment = si;
                    // Progress is the index of the segment just reached over the total, e.g. index
                    // 5 of 10 gives 50%, so it reads below 100% until RunCompleted.
                    if (plannedCount > 0) ProgressPercent = si / (double)plannedCount * 100.0;
                    int srcLine = plannedList[si].SourceLine;
                    // Segments with no source line (SourceLine ≤ 0) leave CurrentGcodeLine on the
                    // last real line.
                    if (srcLine > 0) CurrentGcodeLine = srcLine;
                });
            };
            _mesaJog.RunPositionChanged = (x, y, z) =>
            {
                _dispatcher.BeginInvoke(() =>
                {
                    PosX = x; PosY = y; PosZ = z;
                    // The controller reports positions directly; RefreshDro repaints the readout
                    // from the new PosX/PosY/PosZ.
                    RefreshDro();
                });
            };
            _mesaJog.RunCompleted = success =>
            {
                _dispatcher.BeginInvoke(() =>
                {
                    IsRunning = false;
                    IsPaused = false;
                    RemainingTime = "00:00:00";
                    StatusText = success ? Loc.Get("Cs_Kesz") : Loc.Get("Cs_Leallitva");
                    Log(success ? "Program befejezve (Mesa)" : "Program leállítva (Mesa)");
                    // Re-querying CanExecute re-enables the commands that depend on IsRunning once
                    // the run ends.
                    CommandManager.InvalidateRequerySuggested();
                });
            };

            var a = _pinConfig.AccelMmPerSec2;
            // Any acceleration below 1 mm/s², including an unset zero, is replaced by 100.
            if (a < 1) a = 100;

            // Orsó encoder bekötve esetén a Mesa az encodert követi (CPR/fordulat); egyébként 0.
            _mesaJog.ThreadingEncoderCpr = _pinConfig.MesaEncoderEnabled ? _pinConfig.EncoderCPR : 0;
            Log("Program indítva (Mesa 7i96S)");
            StatusText = "Fut...";
            // If RunSegments returns false only IsRunning is cleared; the callbacks stay attached
            // to the controller.
            if (!_mesaJog.RunSegments(plannedList,
                    startX: PosX, startY: PosY, startZ: PosZ,
                    stepsPerMmX: _pinConfig.X.StepsPerMm,
                    stepsPerMmY: _pinConfig.Y.StepsPerMm,
                    stepsPerMmZ: _pinConfig.Z.StepsPerMm,
                    accelMmPerSec2: a,
                    rapidFeedRate: _pinConfig.RapidFeedRate,
                    timeoutMs: 1e8))
            {
                IsRunning = false;
                Log("✖ Mesa program indítás sikertelen.");
            }
        }

        /// <summary>
        /// Runs the program from a given line: a throwaway planner first plans every earlier line
        /// to rebuild modal state (units, distance mode, spindle, offsets, tool), then a second
        /// planner plans the remaining lines starting from the real machine position. The result is
        /// look-ahead planned and run by a new StepGenerator on a high-priority background thread,
        /// while status polling and dispatcher callbacks keep the UI current.
        /// </summary>
        private void StartRunFromLine(int fromLine)
        {
            // The range check uses ParsedLines.Count as its upper bound, so it relies on
            // LineNumber values running from 1 to Count.
            if (!NotBusy()) return;
            if (ParsedLines == null || ParsedLines.Count == 0) return;
            if (fromLine < 1 || fromLine > ParsedLines.Count)
            {
                Log($"Érvénytelen sorszám: {fromLine}");
                return;
            }

            // Szimulációs planner: ugyanazokkal az offsetekkel mint a hardware planner,
            // de pozíció a gép aktuális helyéről indul.
            var baseState = new MachineState
            {
                X = PosX, Y = PosY, Z = PosZ,
                FeedRate = FeedRate,
                StepsPerMmX = _pinConfig.X.StepsPerMm,
                StepsPerMmY = _pinConfig.Y.StepsPerMm,
                StepsPerMmZ = _pinConfig.Z.StepsPerMm,
                PathTolerance = _pinConfig.PathTolerance,
                CoordSystem = _activeCoordSystem,
            };
            // Ref (gyári) pontok betöltése
            ApplyRefPositions(baseState);
            // Work and tool offsets go into the simulation state so the prefix is planned with the
            // same offsets the hardware planner uses.
            ApplyWorkOffsets(baseState);
            ApplyActiveToolOffset(baseState);
            // The segments this planner returns are discarded; only its effect on baseState, its
            // DiameterMode and its tool numbers are carried forward.
            var simPlanner = new MotionPlanner(baseState, _pinConfig.Mode == MachineMode.Lathe,
                diameterMode: _pinConfig.DiameterMode)
            {
                MacroManager = _macroManager,
                ToolTable = ToolTable.Instance,
                SoftLimitConfig = _pinConfig,
                CurrentTool = _activeToolNumber,
                RequestedTool = _activeToolNumber,
            };

            // Soroknak a fromLine előttiek legyenek feldolgozva (G21/G20, G91, M3 stb. effektus)
            var prefix = ParsedLines.Where(l => l.LineNumber < fromLine).ToList();
            // With fromLine 1 the prefix is empty, PlanProgram is skipped and baseState keeps only
            // the values set above.
            if (prefix.Count > 0) simPlanner.PlanProgram(prefix);

            Log($"▶ Futtatás {fromLine}. sortól — Szimuláció: {prefix.Count} sor feldolgozva");
            // The logged position is where the program would be after the prefix; motion still
            // starts from PosX/PosY/PosZ.
            Log($"  Szimulált pozíció: X={baseState.X:F3} Y={baseState.Y:F3} Z={baseState.Z:F3}");

            // Orsó állapot szinkron: ha szimuláció szerint fut → indítjuk, különben kikapcsoljuk.
            if (baseState.SpindleOn && !_spindleOn)
            {
                // The rpm is set before switching on so the start uses the simulated S; a
                // simulated speed of 0 keeps the previous setting.
                SpindleSetRpm = baseState.SpindleSpeed > 0 ? baseState.SpindleSpeed : _spindleSetRpm;
                SpindleOn = true;
            }
            else if (!baseState.SpindleOn && _spindleOn)
            {
                // Only a real mismatch changes the spindle, so a spindle already in the simulated
                // state is not toggled again.
                SpindleOn = false;
            }
            // Hűtő állapot szinkron
            if (baseState.CoolantOn) _port.SetCoolant(true);

            // Futásra szánt sorok: csak a fromLine-tól
            var runLines = ParsedLines.Where(l => l.LineNumber >= fromLine).ToList();
            // Empty when fromLine is above every LineNumber in the program.
            if (runLines.Count == 0)
            {
                Log("Nincs végrehajtható sor a kijelölt ponttól.");
                return;
            }

            // Megkeressük az első aktív koordináta-rendszert a runLines-ben.
            int? firstCs = FindFirstProgramCoordSystem(runLines) ?? (baseState.CoordSystem >= 53 && baseState.CoordSystem <= 58 ? (int?)baseState.CoordSystem : null);
            // firstCs comes from the first coordinate-system word found in the run lines, falling
            // back to the simulated system when it lies in 53–58; with neither, it is null and the
            // active system is left as it is.
            if (firstCs.HasValue && firstCs.Value != _activeCoordSystem)
            {
                ActiveCoordSystem = firstCs.Value;
            }
            // Writing it into baseState makes the copy into state below pick it up.
            if (firstCs.HasValue) baseState.CoordSystem = firstCs.Value;

            // Set _lastAppliedWcsChangeIndex to the last WCS change before fromLine
            // so the WCS watcher doesn't redundantly re-apply it
            if (_wcsChangePoints != null)
            {
                int wcsIdx = -1;
                for (int wi = 0; wi < _wcsChangePoints.Count; wi++)
                {
                    if (_wcsChangePoints[wi].Item1 >= fromLine) break;
                    wcsIdx = wi;
                }
                _lastAppliedWcsChangeIndex = wcsIdx;
            }

            var diameterMode = _pinConfig.Mode == MachineMode.Lathe;
            // The run state starts at the real machine position but copies every modal value the
            // prefix simulation produced.
            var state = new MachineState
            {
                X = PosX, Y = PosY, Z = PosZ,
                FeedRate = baseState.FeedRate,
                StepsPerMmX = _pinConfig.X.StepsPerMm,
                StepsPerMmY = _pinConfig.Y.StepsPerMm,
                StepsPerMmZ = _pinConfig.Z.StepsPerMm,
                PathTolerance = _pinConfig.PathTolerance,
                CoordSystem = baseState.CoordSystem,
                IsAbsolute = baseState.IsAbsolute,
                MotionMode = baseState.MotionMode,
                SpindleOn = baseState.SpindleOn,
                SpindleCW = baseState.SpindleCW,
                SpindleSpeed = baseState.SpindleSpeed,
                CoolantOn = baseState.CoolantOn,
                PathMode = baseState.PathMode,
                ToolLengthCompActive = baseState.ToolLengthCompActive,
                ToolOffsetX = baseState.ToolOffsetX,
                ToolOffsetY = baseState.ToolOffsetY,
                ToolOffsetZ = baseState.ToolOffsetZ,
                ActiveToolNumber = baseState.ActiveToolNumber,
                CutterCompSide = baseState.CutterCompSide,
                CutterCompRadius = baseState.CutterCompRadius,
                G92OffsetX = baseState.G92OffsetX,
                G92OffsetY = baseState.G92OffsetY,
                G92OffsetZ = baseState.G92OffsetZ,
            };
            // Copies a 5×3 work-offset table; the loop bounds fix those dimensions.
            for (int k = 0; k < 5; k++)
                for (int a = 0; a < 3; a++)
                    state.WorkOffsets[k, a] = baseState.WorkOffsets[k, a];
            // Ref (gyári) pontok betöltése
            ApplyRefPositions(state);
            // G10 L2 writes made during the run are applied to the UI offsets on the dispatcher;
            // axis 0 is shown as X, 1 as Y and any other value as Z.
            state.WorkOffsetChanged += (cs, axis, val) =>
            {
                _dispatcher.BeginInvoke(() =>
                {
                    SetOffsetFor(cs, axis, val);
                    Log($"G10 L2: G{cs} {(axis == 0 ? 'X' : axis == 1 ? 'Y' : 'Z')} offset = {val:F3}");
                });
            };

            // The simulated diameter mode is passed in, so a change made inside the prefix carries
            // into the run.
            var planner = new MotionPlanner(state, diameterMode, simPlanner.DiameterMode)
            {
                MacroManager = _macroManager,
                ToolTable = ToolTable.Instance,
                SoftLimitConfig = _pinConfig,
                CurrentTool = simPlanner.CurrentTool,
                RequestedTool = simPlanner.RequestedTool,
            };
            // Block Delete is applied only to the run lines; the prefix above was simulated with
            // its slash lines included.
            if (_blockDeleteActive) {
                int before = runLines.Count;
                runLines = runLines.Where(l => !l.IsBlockDelete).ToList();
                int removed = before - runLines.Count;
                if (removed > 0) Log($"Block Delete: {removed} sor kihagyva (/)");
            }
            var segments = planner.PlanProgram(runLines);
            Log($"Tervezett: {runLines.Count} sor → {segments.Count} szegmens");
            if (planner.SoftLimitWarnings.Count > 0)
            {
                Log($"⚠ Soft limit: {planner.SoftLimitWarnings.Count} mozgás levágva a tervben");
            }
            // The planner's final diameter mode is written back to the config and the bound
            // property, so the UI reflects a mode change made by the program.
            if (planner.DiameterMode != _pinConfig.DiameterMode)
            {
                _pinConfig.DiameterMode = planner.DiameterMode;
                IsDiameterMode = planner.DiameterMode;
            }

            // Segments and the counters are published before the empty check, so the UI also shows
            // an empty plan.
            Segments = segments;
            TotalSegments = segments.Count;
            CurrentSegment = 0;
            ProgressPercent = 0;
            StartX = PosX; StartY = PosY; StartZ = PosZ;

            if (segments.Count == 0)
            {
                Log("Nincs végrehajtható szegmens");
                return;
            }

            // Diagnosztika: a futtatott rész tényleges S paraméterei.
            try
            {
                // Collects the distinct S values of the run lines in ascending order; the
                // surrounding catch keeps this logging from stopping the start.
                var sValues = runLines.Where(l => l.S.HasValue).Select(l => l.S!.Value).Distinct().OrderBy(v => v).ToList();
                var sSummary = sValues.Count == 0
                    ? $"(nincs S a futtatott reszben, default SpindleSetRpm={SpindleSetRpm:F0})"
                    : string.Join(", ", sValues.Select(v => $"S{v:F0}"));
                Log($"[RunStart fromLine={fromLine}] G-code orsofordulatszamok: {sSummary}");
            }
            catch { /* diagnosztika, ne bukjon el a hivas */ }

            IsRunning = true;
            IsPaused = false;
            _runStartTime = DateTime.UtcNow;
            _pausedElapsed = TimeSpan.Zero;
            ElapsedTime = "00:00:00";
            Services.SoundService.RunStarted();
            // Stall counters are reset before the run; exceptions from the master generator are
            // ignored here.
            try { _masterGenerator?.ResetStallStats(); } catch { }
            _lastStallCount = 0;
            _lastStallLog = DateTime.UtcNow;
            WarmUpHotPathJit();

            // PosX/Y/Z a tényleges gép pozíció (nem a szimulált pozíció a prefix végén).
            // Ez fontos, hogy a run az aktuális fizikai pozícióból induljon.
            var realState = new MachineState
            {
                X = PosX, Y = PosY, Z = PosZ,
                FeedRate = state.FeedRate, StepsPerMmX = _pinConfig.X.StepsPerMm,
                StepsPerMmY = _pinConfig.Y.StepsPerMm, StepsPerMmZ = _pinConfig.Z.StepsPerMm
            };

            // realState holds only position, feed and steps per mm; all modal behaviour is already
            // baked into the planned segments.
            _stepGenerator = new StepGenerator(_port, _masterGenerator, realState, _pinConfig);
            _stepGenerator.FeedOverridePct  = _feedOverride;
            _stepGenerator.RapidOverridePct = _rapidOverride;
            _stepGenerator.SingleStepMode   = _singleStepMode;
            // Invoked from the generator when single-step mode finishes a line, so all UI changes
            // are posted to the dispatcher.
            _stepGenerator.SingleStepPaused = line =>
            {
                _dispatcher.BeginInvoke(() =>
                {
                    IsPaused = true;
                    StatusText = Loc.Format("Cs_LeptetoModSorStartA", line);
                    Log($"▶ Single Step: {line}. sor kész — várakozás");
                    CommandManager.InvalidateRequerySuggested();
                });
            };
            _cts = new CancellationTokenSource();
            // PWM is stopped before the run; JobCompleted and the error path call RestartPwmIfIdle
            // to undo it.
            StopPwmForStepping();
            // Unlike the Mesa path, ApplySpindleActionFromGcode and the spindle fields run
            // directly on the generator's thread; only the property notifications and the log are
            // dispatched.
            _stepGenerator.SpindleAction = (on, cw, rpm) =>
            {
                ApplySpindleActionFromGcode(on, cw, rpm);
                _spindleOn = on;
                // An rpm of zero or less keeps the remembered set speed.
                if (rpm > 0) _spindleSetRpm = rpm;
                _dispatcher.BeginInvoke(() =>
                {
                    OnPropertyChanged(nameof(SpindleOn));
                    OnPropertyChanged(nameof(SpindleSetRpm));
                    Log(on ? $"Orsó BE (M3 S{rpm:F0})" : "Orsó KI (M5)");
                });
            };
            _stepGenerator.CoolantAction = on =>
            {
                _port.SetCoolant(on);
            };
            _stepGenerator.ToolChangeAction = t =>
            {
                _dispatcher.BeginInvoke(() =>
                {
                    // Tool numbers of zero or less are ignored, leaving the active tool unchanged.
                    if (t > 0) { ActiveToolNumber = t; Log($"Szerszám: T{t}"); }
                });
            };
            // Normal completion and stop both come through here: polling stops, IsRunning clears,
            // PWM may restart and the master generator is told the run finished.
            _stepGenerator.JobCompleted = success =>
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
            _stepGenerator.Encoder = _spindleEncoder;

            // run is the same list as Segments, so look-ahead planning updates the segments the UI
            // already holds.
            var run = Segments;
            // Lookahead + idő-becslés a futtatandó szegmensekre.
            LookAheadPlanner.Plan(run, _pinConfig, _pinConfig.RapidFeedRate,
                exactStop: false, startX: PosX, startY: PosY, startZ: PosZ);
            // The estimate is computed on the list after look-ahead planning has run on it.
            EstimatedTime = CalcEstimatedTime(run);
            RemainingTime = EstimatedTime;

            // GC, master-generator notification and polling all happen before the thread starts,
            // in this order.
            ForceGcBeforeRun(true);
            try { _masterGenerator?.NotifyRunStarting(); } catch { }
            StartPolling(_stepGenerator);

            // The token is captured now so the thread keeps this run's token even if _cts is
            // replaced later.
            var runCt = _cts.Token;
            _runThread = new Thread(() =>
            {
                try
                {
                    // The generator waits for the spindle to come up, watching Stop and the safety inputs.
                    _stepGenerator.Dwell(SpindleWaitRemainingSec(), runCt);
                    // The dwell runs first, then Execute; an exception from either resets the UI
                    // through the catch, while a normal end relies on JobCompleted.
                    _stepGenerator.Execute(run, runCt);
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
                // Highest priority for the step loop; as a background thread it does not keep the
                // process alive on exit.
                IsBackground = true,
                Priority = ThreadPriority.Highest,
                Name = "CNC_RunFromLine",
            };
            Log($"Program indítva ({fromLine}. sortól)");
            StatusText = Loc.Format("Cs_FutSortol", fromLine);
            // Started last, after every callback, the plan and the polling are in place.
            _runThread.Start();
        }

        /// <summary>
        /// Streams the editor text to GRBL line by line on a background thread, waiting on each
        /// SendLine before the next, and reports progress by line index.
        /// </summary>
        private void GrblStartRun()
        {
            if (_grbl == null || !_grbl.IsConnected) { Log("GRBL nincs csatlakozva"); return; }
            if (!NotBusy()) return;

            var lines = GcodeText.Split('\n')
                .Select(l => l.Trim('\r').Trim())
                .Where(l => !string.IsNullOrEmpty(l) && !l.StartsWith('(') && !l.StartsWith('%'))
                .ToList();

            if (lines.Count == 0) { Log("Nincs küldendő G-code sor"); return; }

            IsRunning = true;
            IsPaused = false;
            _runStartTime = DateTime.UtcNow;
            _pausedElapsed = TimeSpan.Zero;
            ElapsedTime = "00:00:00";
            ProgressPercent = 0;
            CurrentSegment = 0;
            // TotalSegments includes slash lines that are later skipped; skipped lines do not
            // advance progress.
            TotalSegments = lines.Count;
            Services.SoundService.RunStarted();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _grbl.ResetCounters();
            Log($"GRBL streaming indítva: {lines.Count} sor");
            StatusText = "Fut... (GRBL)";

            _runThread = new Thread(() =>
            {
                bool failed = false;
                try
                {
                    for (int i = 0; i < lines.Count; i++)
                    {
                        if (ct.IsCancellationRequested) break;
                        var line = lines[i];
                        // _blockDeleteActive is read on every iteration, so toggling it during
                        // streaming affects the remaining lines.
                        if (_blockDeleteActive && line.StartsWith('/')) continue;
                        var cmd = line;
                        bool ok = _grbl.SendLine(cmd, timeoutMs: -1, ct: ct);
                        if (ct.IsCancellationRequested) break;
                        if (!ok)
                        {
                            // i is copied because the lambda runs later on the dispatcher and must
                            // report the failing line, not the loop's current value.
                            int lineIdx = i;
                            _dispatcher.BeginInvoke(() => {
                                Log($"⚠ GRBL hiba a {lineIdx + 1}. sornál: {_grbl.LastError}");
                                StatusText = $"GRBL hiba ({lineIdx + 1}. sor)";
                            });
                            // A failed send stops streaming only when GRBL reported an error;
                            // otherwise the stream continues with the next line.
                            if (_grbl.ErrorReceived) { failed = true; break; }
                        }
                        int idx = i;
                        _dispatcher.BeginInvoke(() =>
                        {
                            CurrentSegment = idx + 1;
                            CurrentGcodeLine = idx + 1;
                            // Progress counts lines sent, e.g. the 5th of 10 lines gives 50%.
                            ProgressPercent = (double)(idx + 1) / lines.Count * 100.0;
                            var elapsed = DateTime.UtcNow - _runStartTime - _pausedElapsed;
                            // Elapsed time leaves out paused time; under an hour it shows mm:ss,
                            // otherwise h:mm:ss.
                            ElapsedTime = elapsed.TotalHours >= 1
                                ? elapsed.ToString("h\\:mm\\:ss")
                                : elapsed.ToString("mm\\:ss");
                        });
                    }
                }
                catch (Exception ex)
                {
                    failed = true;
                    _dispatcher.BeginInvoke(() => { Log($"GRBL streaming hiba: {ex.Message}"); StatusText = "Hiba"; });
                }
                finally
                {
                    // The finally block always resets the run state; after an error the error
                    // status is kept, otherwise progress is set to 100.
                    _dispatcher.BeginInvoke(() =>
                    {
                        IsRunning = false;
                        IsPaused = false;
                        // Cancellation wins over failure: a stopped run shows the stopped status
                        // and 100% progress even if a send also failed, while an uncancelled
                        // failure keeps the error status set earlier.
                        if (failed && !ct.IsCancellationRequested)
                        {
                            Log("GRBL program hibával leállt");
                        }
                        else
                        {
                            ProgressPercent = 100;
                            StatusText = ct.IsCancellationRequested ? Loc.Get("Cs_LeallitvaGRBL") : Loc.Get("Cs_KeszGRBL");
                            Log(ct.IsCancellationRequested ? "GRBL program leállítva" : "GRBL program befejezve");
                        }
                        CommandManager.InvalidateRequerySuggested();
                    });
                }
            }) { IsBackground = true, Name = "GRBL_Stream" };
            _runThread.Start();
        }

        /// <summary>
        /// Sends a single MDI line on a background thread with a 10000 timeout; no busy check is
        /// made, and the result is reported on the dispatcher.
        /// </summary>
        private void GrblExecuteMdi(string text)
        {
            if (_grbl == null || !_grbl.IsConnected) { Log("GRBL nincs csatlakozva"); return; }
            Log($"MDI> {text} (GRBL)");
            new Thread(() =>
            {
                bool ok = _grbl.SendLine(text, 10000);
                _dispatcher.BeginInvoke(() =>
                {
                    if (ok) Log("MDI kész (GRBL)");
                    else Log("MDI hiba: " + _grbl.LastError);
                    StatusText = ok ? Loc.Get("Cs_MDIKesz") : "MDI hiba";
                });
            })
            { IsBackground = true, Name = "GRBL_MDI" }.Start();
        }

        /// <summary>
        /// The first matching backend handles the toggle: GRBL, then STB4100, then Mesa, then the
        /// local step generator. Pausing stamps _pauseStartTime and resuming adds the gap to
        /// _pausedElapsed, e.g. a pause from 10:00:00 to 10:00:30 adds 30 s.
        /// </summary>
        private void TogglePause()
        {
            if (!IsRunning) return;

            if (IsGrblMode && _grbl != null)
            {
                if (IsPaused)
                {
                    _pausedElapsed += DateTime.UtcNow - _pauseStartTime;
                    _grbl.CycleStart();
                    IsPaused = false;
                    StatusText = "Fut... (GRBL)";
                    Log("Folytatás (GRBL ~)");
                    Services.SoundService.Resumed();
                }
                else
                {
                    _pauseStartTime = DateTime.UtcNow;
                    _grbl.FeedHold();
                    IsPaused = true;
                    StatusText = "Szünetel (GRBL)";
                    Log("Szüneteltetés (GRBL !)");
                    Services.SoundService.Paused();
                }
                return;
            }

            if (IsStb4100Mode && _stb4100 != null)
            {
                if (IsPaused)
                {
                    _pausedElapsed += DateTime.UtcNow - _pauseStartTime;
                    _stb4100.ResumeRun();
                    IsPaused = false;
                    StatusText = "Fut...";
                    Log("Folytatás (STB4100)");
                    Services.SoundService.Resumed();
                }
                else
                {
                    _pauseStartTime = DateTime.UtcNow;
                    _stb4100.PauseRun();
                    IsPaused = true;
                    StatusText = "Szünetel";
                    Log("Szüneteltetés (STB4100)");
                    Services.SoundService.Paused();
                }
                return;
            }

            if (IsMesaMode && _mesaJog != null)
            {
                if (IsPaused)
                {
                    _pausedElapsed += DateTime.UtcNow - _pauseStartTime;
                    _mesaJog.ResumeRun();
                    IsPaused = false;
                    StatusText = "Fut...";
                    Log("Folytatás (Mesa)");
                    Services.SoundService.Resumed();
                }
                else
                {
                    _pauseStartTime = DateTime.UtcNow;
                    _mesaJog.PauseRun();
                    IsPaused = true;
                    StatusText = "Szünetel";
                    Log("Szüneteltetés (Mesa)");
                    Services.SoundService.Paused();
                }
                return;
            }

            // With no step generator there is nothing to pause and IsPaused stays as it is.
            if (_stepGenerator == null) return;
            if (IsPaused)
            {
                _pausedElapsed += DateTime.UtcNow - _pauseStartTime;
                _stepGenerator.Resume();
                IsPaused = false;
                StatusText = "Fut...";
                Log("Folytatás");
                Services.SoundService.Resumed();
            }
            else
            {
                _pauseStartTime = DateTime.UtcNow;
                _stepGenerator.Pause();
                IsPaused = true;
                StatusText = "Szünetel";
                Log("Szüneteltetés");
                Services.SoundService.Paused();
            }
        }

        /// <summary>
        /// Stops every backend and resets all motion flags; the caller name is filled in by the
        /// compiler and controls logging and sound.
        /// </summary>
        private void StopAll([System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            // The caller and current flags are appended to the log file; any failure in logging is
            // ignored so stopping always continues.
            try { CncController.Hardware.AsyncFileLogger.Append("cnc_log.txt", $"[{DateTime.Now:HH:mm:ss.fff}] [StopAll] caller={caller} IsRunning={_isRunning} IsJogging={_isJogging} IsHoming={_isHoming}"); } catch { }

            // The soft reset is sent only while GRBL is connected.
            if (IsGrblMode && _grbl != null && _grbl.IsConnected)
            {
                _grbl.SoftReset();
            }
            _spindlePwm?.Stop();
            _spindleStepDriver?.Stop();
            // The port spindle output is switched off whatever backend is active.
            _port.SetSpindle(false);
            _spindleEncoder?.Stop();
            SpindleDuty = 0;
            _spindleHomingCts?.Cancel();
            ClearMdiQueue();
            _spindleOn = false;
            OnPropertyChanged(nameof(SpindleOn));
            // Cancelled first, so a macro WAIT or move that returns on the stop ends its macro.
            _runningMacro?.Cancelled = true;
            // The step generator is stopped and the run token cancelled, so a waiting Dwell or
            // Execute on the run thread can return.
            _stepGenerator?.Stop();
            _cts?.Cancel();
            _stb4100?.StopRun();
            _stb4100?.StopJog();
            _mesaJog?.MoveStop();
            _mesaJog?.JogStop();
            _mesaJog?.AbortHoming();

            // Mesa backend: orso es hutes azonnali leallitasa (Stop panel / E-Stop).
            if (_mesaJog != null && _mesaJog.IsConnected)
            {
                try
                {
                    _mesaJog.SpindleStepDirStop();
                    _mesaJog.SetSpindle(false, 0, false, _pinConfig);
                    // Writing InvertCoolant equals on = false under the on XOR invert rule used
                    // while running, so this always drives coolant off.
                    if (_pinConfig.MesaCoolantPin >= 0)
                        _mesaJog.SetGpioOutput(_pinConfig.MesaCoolantPin, _pinConfig.InvertCoolant);
                }
                catch { }
            }
            _jogGenerator?.Stop();
            _jogCts?.Cancel();
            _homing?.Abort();
            _stb4100Homing?.Abort();
            _homeCts?.Cancel();
            StopPolling();
            IsRunning = false;
            IsPaused = false;
            IsJogging = false;
            IsHoming = false;
            RemainingTime = "--:--:--";
            StatusText = "Leállítva";
            Log("Leállítva");
            // No stop sound is played when the caller is EngageEStop or PollState.
            if (caller != "EngageEStop" && caller != "PollState")
                Services.SoundService.Stopped();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Releases the E-Stop only while no hardware E-Stop is held; GRBL release is delegated to
        /// GrblEStopRelease, other backends clear the flag here and STB4100 is sent its
        /// state-change sequence, with failures only logged. When the E-Stop is not active, the
        /// call engages it instead.
        /// </summary>
        private void ToggleEStop()
        {
            if (_isEStopActive)
            {
                if (_hwEStopActive)
                {
                    Log("⚠ Hardveres E-Stop aktív! Előbb oldja fel a fizikai E-Stop gombot.");
                    return;
                }
                if (IsGrblMode && _grbl != null && _grbl.IsConnected)
                    GrblEStopRelease();
                else
                {
                    IsEStopActive = false;
                    EStopBlinkOn = true;
                    Log("✅ E-Stop feloldva — gép engedélyezve");
                    StatusText = Loc.Get("Cs_Kesz");
                    Services.SoundService.EStopReleased();
                    if (IsStb4100Mode && _stb4100 != null && _stb4100.IsConnected)
                    {
                        try { _stb4100.SendStateChangeSequence(); }
                        catch (Exception ex) { Log("[STB4100] State-change szekvencia küldése sikertelen: " + ex.Message); }
                    }
                }
            }
            else
            {
                EngageEStop();
            }
        }
    }
}
