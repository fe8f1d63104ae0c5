/*
 * Runs one typed MDI line, or queues it while the machine is busy. When idle, `ExecuteMdi` handles
 * S and F shorthands and bare quick buttons directly and hands GRBL lines off. Any other line is
 * planned from a fresh `MachineState` seeded with the current position, offsets and the G92 values
 * that earlier MDI lines left in `_mdiG92`. The segments then go to the STB4100 or Mesa backend if
 * one is active; otherwise a new `StepGenerator` runs them on a background thread. Callbacks from
 * the planner and the run thread reach the UI only through `_dispatcher.BeginInvoke`. Lines queued
 * while busy are fed back into `ExecuteMdi` one at a time by `StartMdiQueuePump` once `NotBusy()`
 * reports the machine free again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CncController.Hardware;
using CncController.Localization;
using CncController.Macros;
using CncController.Models;
using CncController.Motion;
using CncController.Parsing;

namespace CncController.ViewModels
{
    public sealed partial class MainViewModel
    {
        // ── MDI sor ────────────────────────────────────────────────────────
        //
        // Aktív futás közben a beírt sor FIFO-ba áll (legfeljebb MdiQueueCapacity sor);
        // a sor-pumpa akkor küldi tovább, amikor a gép újra szabad.

        /// <summary>G92 offsets set by MDI lines, carried into the next MDI line's planning state.</summary>
        private (double X, double Y, double Z) _mdiG92;

        /// <summary>
        /// Reads the line from `MdiText` rather than taking a parameter, which is what lets the
        /// queue pump replay a stored line by assigning `MdiText` first. On success it clears
        /// `MdiText`. On a rejected or unparsable line it leaves the text in the box so the user
        /// can edit it.
        /// </summary>
        public void ExecuteMdi()
        {
            // A null `MdiText` becomes null here, and a whitespace-only one becomes empty, so both
            // return at the next check without touching history or the queue.
            string line = MdiText?.Trim();
            if (string.IsNullOrEmpty(line))
                return;

            // Every comma becomes a period, so a decimal-comma entry such as "X1,5" is planned as
            // X1.5.
            line = line.Replace(',', '.');

            // While busy the line is never planned now. Under E-Stop it is refused outright.
            // Otherwise it is stored and replayed later by the pump.
            if (!NotBusy())
            {
                if (_isEStopActive)
                {
                    Log("MDI: E-Stop aktív");
                    return;
                }

                // Every read and write of `_mdiQueue` here, in `MdiQueueCount` and in the pump,
                // takes this same lock.
                lock (_mdiQueue)
                {
                    // When full, the line is dropped and `MdiText` is kept, so nothing enters
                    // history and the user can retry.
                    if (_mdiQueue.Count >= MdiQueueCapacity)
                    {
                        Log($"MDI: sor megtelt ({MdiQueueCapacity} sor), várjon");
                        return;
                    }
                    _mdiQueue.Enqueue(line);
                    Log($"MDI sorba állítva ({_mdiQueue.Count}/{MdiQueueCapacity}): {line}");
                }
                // The change notification is raised after the lock is released.
                OnPropertyChanged(nameof(MdiQueueCount));

                // A queued line is recorded in history when it is queued. `AddToMdiHistory` will
                // not add it again at replay while it is still the last entry.
                AddToMdiHistory(line);
                MdiText = string.Empty;
                // Safe to call on every enqueue, since the pump returns at once if an instance is
                // already looping.
                StartMdiQueuePump();
                return;
            }

            // History is written before parsing, so lines that later turn out unknown are still
            // recalled.
            AddToMdiHistory(line);

            if (IsGrblMode)
            {
                GrblExecuteMdi(line);
                MdiText = string.Empty;
                return;
            }

            try
            {
                Log("MDI> " + line);

                // Matches a lone spindle word only, e.g. "S1200" or " s 800.5 ". A line like
                // "S1200 M3" fails here and goes through the full parser. This branch just assigns
                // `SpindleSetRpm` and plans no motion.
                Match spindleMatch = Regex.Match(line, "^\\s*[Ss]\\s*(\\d+\\.?\\d*)\\s*$");
                if (spindleMatch.Success &&
                    double.TryParse(spindleMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double rpmValue))
                {
                    SpindleSetRpm = rpmValue;
                    Log($"Fordulatszám beállítva: S{rpmValue:F0}");
                    MdiText = string.Empty;
                    return;
                }

                // A lone F word sets the feed and also the temporary jog override, and marks the
                // feed as G-code-set, so the next planned line starts from this value instead of
                // the jog feed.
                Match feedMatch = Regex.Match(line, "^\\s*[Ff]\\s*(\\d+\\.?\\d*)\\s*$");
                if (feedMatch.Success &&
                    double.TryParse(feedMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double feedValue))
                {
                    FeedRate = feedValue;
                    _mdiJogFeedOverride = feedValue;
                    _gcodeFeedSet = true;
                    Log($"Előtolás beállítva: F{feedValue:F0} (ideiglenes JOG felülírás)");
                    MdiText = string.Empty;
                    return;
                }

                // The line is parsed on its own with line number 0. Null means the parser rejected
                // it; the text stays in `MdiText`.
                GCodeLine parsed = GCodeParser.ParseLine(line, 0);
                if (parsed == null)
                {
                    Log("MDI: ismeretlen parancs");
                    return;
                }

                // A bare quick-button word runs that button's sequence. A quick button already
                // running blocks it, because nested Q calls are refused.
                if (TryGetBareQuickButtonIndex(parsed, out int quickIndex))
                {
                    MdiText = string.Empty;
                    if (_quickButtonRunning)
                    {
                        Log($"Q{quickIndex + 1}: beágyazott Q hívás nem támogatott");
                        return;
                    }
                    ExecuteQuickButton(quickIndex);
                    return;
                }

                // Chooses the planner's starting feed. After any F has been set, `FeedRate` is
                // used; before that, the MDI jog override; failing that, the configured jog feed.
                // For example, with no F ever typed and no override, a G1 without F plans at
                // `_pinConfig.JogFeedRate`.
                double startFeed = _gcodeFeedSet
                    ? FeedRate
                    : (_mdiJogFeedOverride ?? _pinConfig.JogFeedRate);

                // A planning-only state: it starts at the displayed position and carries the
                // active coordinate system and the stored G92 offsets, so G92 persists across
                // separate MDI lines.
                var planState = new MachineState
                {
                    X = PosX,
                    Y = PosY,
                    Z = PosZ,
                    FeedRate = startFeed,
                    StepsPerMmX = _pinConfig.X.StepsPerMm,
                    StepsPerMmY = _pinConfig.Y.StepsPerMm,
                    StepsPerMmZ = _pinConfig.Z.StepsPerMm,
                    PathTolerance = _pinConfig.PathTolerance,
                    CoordSystem = _activeCoordSystem,
                    G92OffsetX = _mdiG92.X,
                    G92OffsetY = _mdiG92.Y,
                    G92OffsetZ = _mdiG92.Z
                };
                // The planner may raise these events off the UI thread, so each handler only
                // queues the UI change on the dispatcher.
                planState.CoordSystemChanged += cs =>
                {
                    _dispatcher.BeginInvoke(new Action(() => ActiveCoordSystem = cs));
                };
                // Munkadarab offset módosítás — G10 L2 szinkronizálása
                planState.WorkOffsetChanged += (cs, axis, val) =>
                {
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        SetOffsetFor(cs, axis, val);
                        // Axis index 0 maps to X, 1 to Y, and any other value to Z.
                        char axisName = axis == 0 ? 'X' : axis == 1 ? 'Y' : 'Z';
                        Log($"G10 L2: G{cs} {axisName} offset = {val:F3}");
                    }));
                };
                // The new G92 values are stored asynchronously. A following MDI line sees them
                // once the dispatcher has run this action.
                planState.G92OffsetChanged += (x, y, z) =>
                {
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        _mdiG92 = (x, y, z);
                        Log($"G92: X={x:F3} Y={y:F3} Z={z:F3}");
                    }));
                };
                // Reference positions, work offsets and the tool offset are all applied to the
                // state before the planner is built from it.
                ApplyRefPositions(planState);
                ApplyWorkOffsets(planState);
                ApplyActiveToolOffset(planState);

                // The lathe flag and the current diameter setting decide how the planner reads X.
                // Tool fields start equal, so no tool change is implied unless the line asks for
                // one.
                var planner = new MotionPlanner(planState, _pinConfig.Mode == MachineMode.Lathe, _pinConfig.DiameterMode)
                {
                    MacroManager = _macroManager,
                    ToolTable = ToolTable.Instance,
                    CurrentTool = _activeToolNumber,
                    RequestedTool = _activeToolNumber
                };

                List<MotionSegment> segments = planner.PlanLine(parsed);

                // For an external file or a CALL, the result of `PlanLine` is discarded and the
                // line is replanned as a one-line program, so the subroutine body expands. Zero
                // segments plus an unresolvable path is reported as a missing file. A resolvable
                // file that yields zero segments falls through to the empty-segment message below.
                if (!string.IsNullOrEmpty(parsed.ExternalFile) ||
                    (parsed.SubroutineName != null &&
                     string.Equals(parsed.SubroutineKeyword, "CALL", StringComparison.OrdinalIgnoreCase)))
                {
                    segments = planner.PlanProgram(new[] { parsed });
                    string subName = parsed.ExternalFile ?? parsed.SubroutineName;
                    if (segments.Count == 0 && SubroutineExpander.ResolveFilePath(subName) == null)
                    {
                        Log("MDI: alprogram fájl nem található: " + subName);
                        return;
                    }
                    Log($"MDI: alprogram '{subName}' — {segments.Count} szegmens");
                }

                // The planned feed is adopted only if it is positive and either the line carried
                // an F word or planning changed it from `startFeed`.
                if (planState.FeedRate > 0d && (parsed.F.HasValue || planState.FeedRate != startFeed))
                {
                    FeedRate = planState.FeedRate;
                    _gcodeFeedSet = true;
                }

                // Azonos makró M-kódból csak egy maradjon: a legnagyobb kért szerszámú
                foreach (int macroCode in segments.Where(s => s.MacroMCode > 0).Select(s => s.MacroMCode).Distinct().ToList())
                {
                    // Collects the positions of every segment calling this macro code so that only
                    // one call survives.
                    var indices = new List<int>();
                    for (int i = 0; i < segments.Count; i++)
                    {
                        if (segments[i].MacroMCode == macroCode)
                            indices.Add(i);
                    }

                    // Keeps the occurrence with the highest requested tool; on a tie, the earliest
                    // wins. For example, M6 at indices 1 and 4 requesting T3 and T7 keeps index 4
                    // and removes index 1.
                    if (indices.Count > 1)
                    {
                        int keepIndex = indices[0];
                        int maxTool = segments[indices[0]].MacroToolRequested;
                        foreach (int idx in indices)
                        {
                            if (segments[idx].MacroToolRequested > maxTool)
                            {
                                maxTool = segments[idx].MacroToolRequested;
                                keepIndex = idx;
                            }
                        }
                        // Removal runs from the highest index down, so the indices still to be
                        // removed stay valid.
                        for (int i = indices.Count - 1; i >= 0; i--)
                        {
                            if (indices[i] != keepIndex)
                                segments.RemoveAt(indices[i]);
                        }
                    }
                }

                // A G7/G8 on the line changes the stored diameter mode and the UI flag, so later
                // lines plan with it.
                if (planner.DiameterMode != _pinConfig.DiameterMode)
                {
                    _pinConfig.DiameterMode = planner.DiameterMode;
                    IsDiameterMode = planner.DiameterMode;
                    Log(planner.DiameterMode ? "G7: Átmérő mód" : "G8: Rádiusz mód");
                }

                if (segments.Count == 0)
                {
                    Log("MDI: nincs mozgas szegmens");
                    return;
                }

                // Csak szerszámcsere, mozgás nélkül: nem kell futást indítani
                bool onlyToolChange = true;
                // Decides whether the line only selects a tool. Every segment must be a plain
                // tool-change M command that leaves X, Y and Z within 1e-6 of the current position
                // and does nothing else.
                foreach (MotionSegment seg in segments)
                {
                    bool noMove = Math.Abs(seg.X - PosX) < 1e-06 &&
                                  Math.Abs(seg.Y - PosY) < 1e-06 &&
                                  Math.Abs(seg.Z - PosZ) < 1e-06 &&
                                  !seg.IsCAxisMove && !seg.IsAAxisMove;
                    bool pureToolChange = seg.IsMCommand &&
                                          seg.ToolChangeRequested > 0 &&
                                          seg.MacroMCode == 0 &&
                                          !seg.SpindleOn.HasValue &&
                                          seg.SpindleRpm <= 0d &&
                                          !seg.CoolantOn.HasValue &&
                                          seg.DwellSeconds <= 0d &&
                                          !seg.IsOptionalStop &&
                                          !seg.IsProbe &&
                                          !seg.IsThreading;
                    // One segment that moves or does any other action is enough to require a real
                    // run.
                    if (!(pureToolChange && noMove))
                    {
                        onlyToolChange = false;
                        break;
                    }
                }

                // A tool-only line just updates the active tool, with no run started. If several
                // tools are requested, the last one wins.
                if (onlyToolChange)
                {
                    foreach (MotionSegment seg in segments)
                    {
                        int tool = seg.ToolChangeRequested;
                        if (tool > 0)
                        {
                            ActiveToolNumber = tool;
                            Log($"Szerszám: T{tool}");
                        }
                    }
                    MdiText = string.Empty;
                    return;
                }

                // The STB4100 path needs both the mode and a live connection; otherwise Mesa is
                // tried, then local step output.
                if (IsStb4100Mode && _stb4100 != null && _stb4100.IsConnected)
                {
                    Stb4100StartRun(segments);
                    MdiText = string.Empty;
                    return;
                }

                if (IsMesaMode)
                {
                    MesaStartRun(segments);
                    MdiText = string.Empty;
                    return;
                }

                // The running flags are set on the UI thread before the run thread exists.
                IsRunning = true;
                IsPaused = false;

                // The run state is separate from the planning state. It carries only position, A,
                // feed and steps-per-mm, because the segments already hold planned coordinates.
                var runState = new MachineState
                {
                    X = PosX,
                    Y = PosY,
                    Z = PosZ,
                    A = PosA,
                    FeedRate = FeedRate,
                    StepsPerMmX = _pinConfig.X.StepsPerMm,
                    StepsPerMmY = _pinConfig.Y.StepsPerMm,
                    StepsPerMmZ = _pinConfig.Z.StepsPerMm
                };

                // A new generator is built for each MDI run. The override percentages and
                // single-step flag are copied now, at start.
                _stepGenerator = new StepGenerator(_port, _masterGenerator, runState, _pinConfig);
                _stepGenerator.FeedOverridePct = _feedOverride;
                _stepGenerator.RapidOverridePct = _rapidOverride;
                _stepGenerator.SingleStepMode = _singleStepMode;
                _stepGenerator.SingleStepPaused = lineNo =>
                {
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        IsPaused = true;
                        StatusText = Loc.Format("Cs_LeptetoModSorStartA", lineNo);
                        Log($"▶ Single Step: {lineNo}. sor kész — várakozás");
                        CommandManager.InvalidateRequerySuggested();
                    }));
                };

                // Each run gets its own cancellation source. The token is captured before the
                // thread starts.
                _cts = new CancellationTokenSource();
                CancellationToken ct = _cts.Token;

                // PWM is stopped for stepping first; the spindle callback below drives PWM only
                // when `PwmSafeDuringStepping` allows it.
                StopPwmForStepping();

                // Spindle commands from the run go either to a step/dir spindle driver or to the
                // relay plus optional PWM. An rpm of 0 falls back to `_spindleSetRpm`. In step/dir
                // mode, with both values zero, the callback returns before any state is recorded.
                // Example: rpm 1000 with a 80% override gives 800, sent as -800 when not
                // clockwise.
                _stepGenerator.SpindleAction = (on, cw, rpm) =>
                {
                    if (_pinConfig.SpindleStepDirEnabled && _pinConfig.SpindleStepPin >= 0)
                    {
                        if (on)
                        {
                            double targetRpm = rpm > 0 ? rpm : _spindleSetRpm;
                            if (targetRpm <= 0d)
                                return;

                            CancelSpindleIndexHomingIfActive();
                            double scaledRpm = targetRpm * _spindleOverride / 100d;
                            double signedRpm = cw ? scaledRpm : -scaledRpm;
                            // The driver is created lazily. A running driver has its speed changed
                            // in place rather than being restarted.
                            if (_spindleStepDriver == null)
                                _spindleStepDriver = new SpindleStepDriver(_port, _masterGenerator, _pinConfig);
                            if (_spindleStepDriver.IsRunning)
                                _spindleStepDriver.SetRpm(signedRpm);
                            else
                                _spindleStepDriver.Start(signedRpm);
                            _spindleIndexHomed = false;
                        }
                        else
                        {
                            // After stopping, a configured encoder bit makes the spindle home to
                            // its index and switch into C-axis mode.
                            _spindleStepDriver?.Stop();
                            if (_pinConfig.SpindleEncoderBit >= 0)
                                HomeSpindleToIndexAndEnterCAxis();
                        }
                    }
                    else
                    {
                        // Relay output follows every command. PWM speed is set only when turning
                        // on with PWM enabled and a positive target rpm.
                        _port.SetSpindle(on);
                        if (on && _pinConfig.SpindlePwmEnabled && PwmSafeDuringStepping)
                        {
                            double targetRpm = rpm > 0 ? rpm : _spindleSetRpm;
                            if (targetRpm > 0d)
                            {
                                double scaledRpm = targetRpm * _spindleOverride / 100d;
                                if (_spindlePwm == null)
                                    _spindlePwm = new SpindlePwm(_port, _pinConfig);
                                _spindlePwm.SetRpm(scaledRpm);
                            }
                        }
                        else if (!on && PwmSafeDuringStepping)
                        {
                            _spindlePwm?.Stop();
                        }
                    }

                    // The spin-up and spin-down marks fire only on a real on/off transition, so a
                    // repeated M3 does not restart spin-up timing.
                    bool wasOn = _spindleOn;
                    _spindleOn = on;
                    if (rpm > 0)
                        _spindleSetRpm = rpm;

                    if (on && !wasOn)
                        MarkSpindleSpinUpStarted();
                    else if (!on && wasOn)
                        MarkSpindleSpinDownStarted();

                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        OnPropertyChanged(nameof(SpindleOn));
                        OnPropertyChanged(nameof(SpindleSetRpm));
                        if (_spindlePwm != null)
                            SpindleDuty = _spindlePwm.DutyCycle * 100d;
                    }));
                };

                _stepGenerator.CoolantAction = on => _port.SetCoolant(on);

                // C-axis moves need the step/dir spindle. A rotating spindle is stopped before the
                // positioning move, and the move cannot be cancelled through the run token.
                _stepGenerator.CAxisAction = angleDeg =>
                {
                    if (!_pinConfig.SpindleStepDirEnabled)
                        return;

                    if (_spindleStepDriver == null)
                        _spindleStepDriver = new SpindleStepDriver(_port, _masterGenerator, _pinConfig);
                    if (_spindleStepDriver.IsRunning)
                        _spindleStepDriver.Stop();
                    _spindleStepDriver.MoveToAngle(angleDeg, 100d, CancellationToken.None);
                    _dispatcher.BeginInvoke(new Action(() => Log($"C tengely → {angleDeg:F1}°")));
                };

                // M1 only flags the pause in the UI from here; resuming is left to the Start
                // command.
                _stepGenerator.OptionalStopTriggered = () =>
                {
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        IsPaused = true;
                        StatusText = Loc.Get("Cs_M1OpcionalisMegallasStartA");
                        Log("M1 opcionális megállás — nyomja meg a Start gombot a folytatáshoz");
                        CommandManager.InvalidateRequerySuggested();
                    }));
                };

                // A macro M-code with no registered macro is ignored silently. Its context starts
                // at the generator's published position and the current tool, feed and rpm.
                _stepGenerator.MacroAction = (mCode, toolReq) =>
                {
                    CncMacro macro = _macroManager.GetMacro(mCode);
                    if (macro == null)
                        return;

                    _dispatcher.BeginInvoke(new Action(() => Log($"Makró M{mCode} ({macro.Name}) indítva")));

                    var ctx = new MacroContext
                    {
                        PosX = _stepGenerator.PubX,
                        PosY = _stepGenerator.PubY,
                        PosZ = _stepGenerator.PubZ,
                        CurrentTool = ActiveToolNumber,
                        RequestedTool = (int)toolReq,
                        FeedRate = FeedRate,
                        SpindleRpm = SpindleSetRpm
                    };

                    // A null axis keeps its current context value. Each rapid is a stand-alone
                    // segment with zero entry and exit speed, run synchronously, after which the
                    // context position advances so the next call starts from there.
                    ctx.RapidAction = (x, y, z) =>
                    {
                        double tx = x ?? ctx.PosX;
                        double ty = y ?? ctx.PosY;
                        double tz = z ?? ctx.PosZ;
                        _dispatcher.BeginInvoke(new Action(() =>
                            Log($"[M{mCode}] RAPID (G53) → X{tx:F3} Y{ty:F3} Z{tz:F3} (innen: X{ctx.PosX:F3} Y{ctx.PosY:F3} Z{ctx.PosZ:F3})")));
                        // `MaxSpeed` is the per-minute feed divided by 60, e.g. a rapid feed of
                        // 3000 gives 50 per second.
                        var rapid = new MotionSegment(tx, ty, tz, _pinConfig.RapidFeedRate, true)
                        {
                            MaxSpeed = _pinConfig.RapidFeedRate / 60d,
                            EntrySpeed = 0d,
                            ExitSpeed = 0d
                        };
                        _stepGenerator.ExecuteSingleSegment(rapid);
                        ctx.PosX = tx;
                        ctx.PosY = ty;
                        ctx.PosZ = tz;
                    };

                    // Works like the rapid action, but uses the feed the macro gives; for example,
                    // F600 gives a `MaxSpeed` of 10.
                    ctx.MoveAction = (x, y, z, f) =>
                    {
                        double tx = x ?? ctx.PosX;
                        double ty = y ?? ctx.PosY;
                        double tz = z ?? ctx.PosZ;
                        _dispatcher.BeginInvoke(new Action(() =>
                            Log($"[M{mCode}] MOVE (G53) → X{tx:F3} Y{ty:F3} Z{tz:F3} F{f:F0}")));
                        var move = new MotionSegment(tx, ty, tz, f, false)
                        {
                            MaxSpeed = f / 60d,
                            EntrySpeed = 0d,
                            ExitSpeed = 0d
                        };
                        _stepGenerator.ExecuteSingleSegment(move);
                        ctx.PosX = tx;
                        ctx.PosY = ty;
                        ctx.PosZ = tz;
                    };

                    ctx.DwellAction = sec => _stepGenerator.Dwell(sec);

                    // The macro's rpm is truncated to an int and routed through the same spindle
                    // callback as G-code M3/M5.
                    ctx.SpindleAction = (on, cw, rpm) => _stepGenerator.SpindleAction?.Invoke(on, cw, (int)rpm);

                    ctx.CoolantAction = on => _stepGenerator.CoolantAction?.Invoke(on);

                    ctx.WaitAction = () =>
                    {
                        _stepGenerator.Pause();
                        _dispatcher.BeginInvoke(new Action(() =>
                        {
                            IsPaused = true;
                            CommandManager.InvalidateRequerySuggested();
                        }));
                        // Blocks the run thread until Start resumes, Stop ends the job or a safety
                        // input trips.
                        _stepGenerator.WaitWhilePaused();
                    };

                    ctx.MessageAction = msg => _dispatcher.BeginInvoke(new Action(() => StatusText = msg));

                    ctx.LogAction = msg => _dispatcher.BeginInvoke(new Action(() => Log($"[M{mCode}] {msg}")));

                    // Tool changes from a script reach `ActiveToolNumber` asynchronously through
                    // the dispatcher.
                    ctx.SetToolAction = t =>
                    {
                        _dispatcher.BeginInvoke(new Action(() =>
                        {
                            ActiveToolNumber = t;
                            Log($"SzSzerszám: T{t}");
                        }));
                    };

                    ApplyToolChangeMode(ctx, mCode);
                    AttachGCodeFileAction(ctx);
                    AttachProbeAction(ctx, runState);

                    // The context is published as the running macro before the script runs.
                    // `Execute` runs the script on the calling thread, so the log line below
                    // follows its completion.
                    _runningMacro = ctx;
                    var interpreter = new MacroInterpreter(ctx);
                    interpreter.Execute(macro.Script);

                    // After an M6 macro with a positive requested tool, that tool becomes active,
                    // even if the script did not set it.
                    if (mCode == 6 && toolReq > 0d)
                        _dispatcher.BeginInvoke(new Action(() => ActiveToolNumber = (int)toolReq));

                    _dispatcher.BeginInvoke(new Action(() => Log($"Makró M{mCode} befejezve")));
                };

                // Non-positive tool numbers are ignored.
                _stepGenerator.ToolChangeAction = t =>
                {
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (t > 0)
                        {
                            ActiveToolNumber = t;
                            Log($"Szerszám: T{t}");
                        }
                    }));
                };

                // Normal and stopped endings share this cleanup, and only the status text differs.
                _stepGenerator.JobCompleted = success =>
                {
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        StopPolling();
                        IsRunning = false;
                        RestartPwmIfIdle();
                        StatusText = Loc.Get(success ? "Cs_MDIKesz" : "Cs_Leallitva");
                        CommandManager.InvalidateRequerySuggested();
                    }));
                };

                // The provider reads `_spindleStepDriver` at each call, so a driver created later
                // by the spindle callback is still seen.
                _stepGenerator.Encoder = _spindleEncoder;
                _stepGenerator.StepDriverProvider = () => _spindleStepDriver;

                StartPolling(_stepGenerator);

                // Segments run off the UI thread, so every UI change in the callbacks above goes
                // through the dispatcher.
                _runThread = new Thread(() =>
                {
                    try
                    {
                        // Motion waits until the spindle is ready; an exception here ends the
                        // MDI run the way JobCompleted does.
                        _stepGenerator.Dwell(SpindleWaitRemainingSec(), ct);
                        // Motion starts only after the remaining spindle spin-up dwell, and both
                        // honour the same token.
                        _stepGenerator.Execute(segments, ct);
                    }
                    catch (Exception ex)
                    {
                        _dispatcher.BeginInvoke(new Action(() =>
                        {
                            StopPolling();
                            IsRunning = false;
                            RestartPwmIfIdle();
                            Log("MDI hiba: " + ex.Message);
                            CommandManager.InvalidateRequerySuggested();
                        }));
                    }
                })
                {
                    // As a background thread it does not keep the process alive on exit. It runs
                    // at highest priority for steadier step timing.
                    IsBackground = true,
                    Priority = ThreadPriority.Highest,
                    Name = "CNC_MDI"
                };
                _runThread.Start();

                // The box is cleared only once the run thread has been started.
                MdiText = string.Empty;
            }
            catch (Exception e)
            {
                Log("MDI hiba: " + e.Message);
            }
        }

        /// <summary>
        /// Skips a line equal to the last entry, e.g. typing "G0 X0" twice adds it once. The browse
        /// index is then set to `Count`, one past the newest entry.
        /// </summary>
        private void AddToMdiHistory(string line)
        {
            if (_mdiHistory.Count == 0 || _mdiHistory[_mdiHistory.Count - 1] != line)
                _mdiHistory.Add(line);
            _mdiHistoryIndex = _mdiHistory.Count;
        }

        /// <summary>
        /// Read under the same lock the writers use.
        /// </summary>
        public int MdiQueueCount
        {
            get
            {
                lock (_mdiQueue)
                {
                    return _mdiQueue.Count;
                }
            }
        }

        /// <summary>
        /// Replays queued lines, one per loop. The flag keeps a single pump active. While busy it
        /// polls every 50 ms, and under E-Stop it quits, leaving the remaining lines queued. It
        /// ends when the queue is empty.
        /// </summary>
        private async void StartMdiQueuePump()
        {
            if (_mdiQueuePumpRunning)
                return;

            _mdiQueuePumpRunning = true;
            try
            {
                while (true)
                {
                    if (!NotBusy())
                    {
                        if (_isEStopActive)
                            return;
                        await Task.Delay(50);
                        continue;
                    }

                    string next;
                    lock (_mdiQueue)
                    {
                        if (_mdiQueue.Count == 0)
                            return;
                        next = _mdiQueue.Dequeue();
                    }
                    OnPropertyChanged(nameof(MdiQueueCount));

                    // `ExecuteMdi` reads the line from `MdiText`, so the queued line is swapped
                    // in. If the line ran and cleared the box, the user's own draft is put back. A
                    // failed line stays visible instead.
                    string savedText = MdiText;
                    MdiText = next;
                    ExecuteMdi();
                    if (string.IsNullOrEmpty(MdiText))
                        MdiText = savedText;

                    // The short wait comes before the next `NotBusy()` check.
                    await Task.Delay(50);
                }
            }
            finally
            {
                // Reached on every exit path, including the E-Stop return, so a later enqueue can
                // start a new pump.
                _mdiQueuePumpRunning = false;
                OnPropertyChanged(nameof(MdiQueueCount));
            }
        }

        /// <summary>
        /// Empties the queue under the lock. The log entry and count notification happen only if
        /// something was actually dropped.
        /// </summary>
        private void ClearMdiQueue()
        {
            int dropped;
            lock (_mdiQueue)
            {
                dropped = _mdiQueue.Count;
                _mdiQueue.Clear();
            }

            if (dropped > 0)
            {
                Log($"MDI sor törölve ({dropped} várakozó sor eldobva)");
                OnPropertyChanged(nameof(MdiQueueCount));
            }
        }
    }
}
