/*
 * Handles continuous jogging, applies the settings dialog, and turns G-code text into motion
 * segments with a summary and a time estimate. A jog goes to whichever backend the current mode
 * selects: GRBL, STB4100 or Mesa. Otherwise it runs through a local StepGenerator on a dedicated
 * thread, published under _jogLock so StopContinuousJog can reach it. ParseGcode copies view-model
 * state on the UI thread, parses and plans on a worker task, then hands the result to
 * ApplyParseResult on the dispatcher. _parseToken makes sure only the newest parse is applied.
 * CalcEstimatedTime fills _segmentCumulativeTimes and _totalEstimatedSeconds as a side effect of
 * building the time string.
 */
using CncController.Models;
using CncController.Hardware;
using CncController.Motion;
using CncController.Parsing;
using CncController.Localization;
using CncController.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace CncController.ViewModels
{
    public sealed partial class MainViewModel : BaseViewModel, System.IDisposable
    {
        /// <summary>
        /// Checks the backends in a fixed order and uses the first whose mode matches and, for GRBL
        /// and STB4100, whose controller is connected. The local step generator is the fallback.
        /// Each direction is -1, 0 or 1; multiplying it by 9999 puts the target far beyond the
        /// travel, so motion continues until StopContinuousJog. Does nothing while a program runs
        /// or homing is active.
        /// </summary>
        void StartContinuousJog(int xDir, int yDir, int zDir, double feedRate, bool isRapid)
        {
            if (IsRunning || IsHoming)
                return;

            // This overridden feed is used by the GRBL, STB4100 and Mesa paths. The local path
            // passes the raw feedRate, and its StepGenerator applies _jogOverride and
            // _rapidOverride itself.
            double jogFeed = ApplyJogFeedOverride(feedRate, isRapid);

            if (IsGrblMode && _grbl != null && _grbl.IsConnected)
            {
                // Each axis offset is ±9999 or 0 depending on its direction, so only the requested
                // axes move.
                _grbl.Jog(xDir * 9999, yDir * 9999, zDir * 9999, jogFeed);
                IsJogging = true;
                return;
            }

            if (IsStb4100Mode && _stb4100 != null && _stb4100.IsConnected)
            {
                // Each axis feed is capped at that axis's MaxFeedRate only when the cap is
                // positive. Example: jogFeed 3000 with X max 2000 gives feedX 2000, and with X max
                // 0 gives 3000.
                double feedX = _pinConfig.X.MaxFeedRate > 0 ? Math.Min(jogFeed, _pinConfig.X.MaxFeedRate) : jogFeed;
                double feedY = _pinConfig.Y.MaxFeedRate > 0 ? Math.Min(jogFeed, _pinConfig.Y.MaxFeedRate) : jogFeed;
                double feedZ = _pinConfig.Z.MaxFeedRate > 0 ? Math.Min(jogFeed, _pinConfig.Z.MaxFeedRate) : jogFeed;
                float deltaX = Stb4100FrameDelta(xDir, _pinConfig.X.StepsPerMm, feedX);
                float deltaY = Stb4100FrameDelta(yDir, _pinConfig.Y.StepsPerMm, feedY);
                float deltaZ = Stb4100FrameDelta(zDir, _pinConfig.Z.StepsPerMm, feedZ);
                // The starting per-frame delta is a fixed fraction of the largest absolute axis
                // delta, so every jog begins below full speed.
                float startDelta = Math.Max(Math.Abs(deltaX), Math.Max(Math.Abs(deltaY), Math.Abs(deltaZ))) * 0.2347561f;
                // Set on the controller before StartJog, computed from the same direction triple.
                _stb4100.JogAccelStepsPerFramePerFrame = Stb4100JogAccel(xDir, yDir, zDir);
                _stb4100.StartJog(deltaX, deltaY, deltaZ, 0f, startDelta);
                IsJogging = true;
                return;
            }

            if (IsMesaMode)
            {
                // IsJogging is set only on success; on failure StartMesaJog has already written
                // the reason to StatusText.
                if (StartMesaJog(xDir, yDir, zDir, jogFeed))
                    IsJogging = true;
                return;
            }

            // Local fallback: the target is 9999 beyond the current position on each moving axis.
            // With soft limits on, CheckSoftLimits may pull the target back through the ref
            // parameters.
            double targetX = PosX + xDir * 9999;
            double targetY = PosY + yDir * 9999;
            double targetZ = PosZ + zDir * 9999;
            if (_pinConfig.SoftLimitsEnabled)
                CheckSoftLimits(ref targetX, ref targetY, ref targetZ, true);

            // A single segment is executed on the jog thread; stopping it depends on the generator
            // and the cancellation token that RunJogOnThread registers.
            RunJogOnThread(new List<MotionSegment> { new MotionSegment(targetX, targetY, targetZ, feedRate, isRapid) });
        }

        /// <summary>
        /// Mirrors StartContinuousJog's backend order. The GRBL branch only checks that the
        /// controller exists, not that it is connected.
        /// </summary>
        void StopContinuousJog()
        {
            if (IsGrblMode && _grbl != null)
            {
                _grbl.JogCancel();
                IsJogging = false;
                return;
            }

            if (IsStb4100Mode && _stb4100 != null)
            {
                // IsJogging is cleared before ApplyStb4100Steps runs.
                _stb4100.StopJog();
                IsJogging = false;
                ApplyStb4100Steps();
                return;
            }

            if (IsMesaMode)
            {
                _mesaJog?.JogAxesStop();
                IsJogging = false;
                return;
            }

            // The lock keeps the jog thread's cleanup from nulling _jogGenerator between the null
            // check and Stop. IsJogging is not cleared here; the jog thread's dispatcher callback
            // does that once execution ends.
            lock (_jogLock)
            {
                _jogGenerator?.Stop();
                _jogCts?.Cancel();
            }
        }

        /// <summary>
        /// Creates the controller lazily, connects if needed, and initializes once per connection.
        /// It then sends per-axis velocities in steps per second. Every failure, including
        /// exceptions, sets StatusText and returns false.
        /// </summary>
        private bool StartMesaJog(int xDir, int yDir, int zDir, double feedMmPerMin)
        {
            try
            {
                if (_mesaJog == null)
                {
                    _mesaJog = new Mesa7i96SController();
                    // The callback is raised by the controller, so the UI update goes through the
                    // dispatcher. Messages with the given prefix are also written to the log.
                    _mesaJog.LineReceived = msg =>
                    {
                        _dispatcher.BeginInvoke(new Action(() =>
                        {
                            StatusText = msg;
                            if (msg.StartsWith("Orsó diag"))
                                Log(msg);
                        }));
                    };
                }

                if (!_mesaJog.IsConnected)
                {
                    if (!_mesaJog.Connect(_pinConfig.MesaIpAddress))
                    {
                        StatusText = Loc.Format("Cs_Mesa7i96SNemErhetoEl", _pinConfig.MesaIpAddress);
                        return false;
                    }
                    // A new connection clears the init flag, so SafeInitialize runs again below.
                    _mesaJogInitDone = false;
                }

                if (!_mesaJogInitDone)
                {
                    string initResult = _mesaJog.SafeInitialize(50, 1e8);
                    // Initialization counts as successful only when the returned text contains the
                    // check-mark character; null counts as failure.
                    _mesaJogInitDone = initResult != null && initResult.Contains('✔');
                    if (!_mesaJogInitDone)
                    {
                        StatusText = Loc.Get("Cs_MesaInicializalasSikertelenJogLetiltva");
                        return false;
                    }
                }

                // Acceleration falls back to 100 when the configured value is below 1. It is
                // converted to steps/s² using the largest steps/mm of any axis, with 200 used when
                // none is positive. Example: 500 mm/s² with 800/800/400 steps/mm gives 400000.
                double accel = _pinConfig.AccelMmPerSec2 >= 1 ? _pinConfig.AccelMmPerSec2 : 100;
                double maxStepsPerMm = Math.Max(_pinConfig.X.StepsPerMm, Math.Max(_pinConfig.Y.StepsPerMm, _pinConfig.Z.StepsPerMm));
                if (maxStepsPerMm <= 0)
                    maxStepsPerMm = 200;

                // Keys 0 to 2 are X, Y, Z; values are signed steps per second. Example: 1200
                // mm/min, 800 steps/mm, xDir -1 gives -1200/60*800 = -16000.
                var velocities = new Dictionary<int, double>
                {
                    [0] = xDir * feedMmPerMin / 60.0 * _pinConfig.X.StepsPerMm,
                    [1] = yDir * feedMmPerMin / 60.0 * _pinConfig.Y.StepsPerMm,
                    [2] = zDir * feedMmPerMin / 60.0 * _pinConfig.Z.StepsPerMm
                };
                return _mesaJog.JogAxes(velocities, accel * maxStepsPerMm, 1e8);
            }
            catch (Exception ex)
            {
                StatusText = "✖ Mesa jog hiba: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds a StepGenerator from the current position and steps/mm and publishes it under
        /// _jogLock before the thread starts, so a stop request can already reach it. All cleanup
        /// is posted back to the dispatcher from the thread's finally block.
        /// </summary>
        private void RunJogOnThread(List<MotionSegment> segments)
        {
            IsJogging = true;
            // PWM output is stopped while stepping and restarted by RestartPwmIfIdle in the
            // cleanup.
            StopPwmForStepping();
            // StopContinuousJog cancels through this field, and the thread captures its token
            // below.
            _jogCts = new CancellationTokenSource();

            var state = new MachineState
            {
                X = PosX,
                Y = PosY,
                Z = PosZ,
                A = PosA,
                StepsPerMmX = _pinConfig.X.StepsPerMm,
                StepsPerMmY = _pinConfig.Y.StepsPerMm,
                StepsPerMmZ = _pinConfig.Z.StepsPerMm
            };

            var gen = new StepGenerator(_port, _masterGenerator, state, _pinConfig);
            gen.Encoder = _spindleEncoder;
            gen.StepDriverProvider = () => _spindleStepDriver;
            gen.FeedOverridePct = _jogOverride;
            gen.RapidOverridePct = _rapidOverride;

            lock (_jogLock)
            {
                _jogGenerator = gen;
            }

            StartPolling(gen);
            ForceGcBeforeRun(false);
            try
            {
                // Errors from this notification are swallowed so they cannot prevent the jog from
                // starting.
                _masterGenerator?.NotifyRunStarting();
            }
            catch
            {
            }

            CancellationToken ct = _jogCts.Token;
            _jogThread = new Thread(() =>
            {
                // The previous SuppressNoGcRotation value is captured and restored in finally, so
                // the jog leaves the flag as it found it.
                bool previousSuppress = _masterGenerator?.SuppressNoGcRotation ?? false;
                try
                {
                    if (_masterGenerator != null)
                        _masterGenerator.SuppressNoGcRotation = true;
                    // Motion waits for the spindle to be ready; the wait ends on the jog's token, Stop or
                    // a safety input.
                    gen.Dwell(SpindleWaitRemainingSec(), ct);
                    // Any exception from Dwell or Execute is swallowed; the finally block still
                    // restores state and schedules cleanup.
                    gen.Execute(segments, ct);
                }
                catch
                {
                }
                finally
                {
                    if (_masterGenerator != null)
                        _masterGenerator.SuppressNoGcRotation = previousSuppress;

                    // StopPolling, clearing the generator under the lock, resetting IsJogging and
                    // JogModeText, and restarting PWM all run on the UI thread.
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        StopPolling();
                        lock (_jogLock)
                        {
                            _jogGenerator = null;
                        }
                        IsJogging = false;
                        JogModeText = "";
                        RestartPwmIfIdle();
                    }));
                }
            })
            {
                // A background thread does not keep the process alive at exit.
                IsBackground = true,
                Priority = ThreadPriority.Highest,
                Name = "CNC_Jog"
            };
            _jogThread.Start();
        }

        /// <summary>
        /// Returns without touching anything unless the dialog closes with true. On confirm it
        /// pushes the config to the port and refreshes mode-dependent properties. It then
        /// reconnects the selected backend with its matching timer and finally re-parses the
        /// program so the segments reflect the new settings.
        /// </summary>
        private void OpenSettings()
        {
            var window = new SettingsWindow(new SettingsViewModel(_pinConfig))
            {
                Owner = Application.Current.MainWindow,
                MainVm = this,
                MacroManager = _macroManager,
                PostProcessorManager = _postProcessorManager
            };

            if (window.ShowDialog() != true)
                return;

            _port.ApplyConfig(_pinConfig);
            JogStepSize = _pinConfig.JogStepSize;
            // Switching between lathe and mill clears the G-code text, so the ParseGcode call at
            // the end parses an empty program.
            bool wasLathe = IsLatheMode;
            IsLatheMode = _pinConfig.Mode == MachineMode.Lathe;
            IsDiameterMode = _pinConfig.DiameterMode;
            OnPropertyChanged("CAxisVisible");
            OnPropertyChanged("AAxisVisible");
            OnPropertyChanged("HasSecondPort");
            if (IsLatheMode != wasLathe)
                GcodeText = string.Empty;
            OnPropertyChanged("IsGrblMode");
            OnPropertyChanged("IsStb4100Mode");

            // GRBL branch. Each callback is assigned only when it is still null, so an existing
            // handler is kept across repeated visits.
            if (IsGrblMode)
            {
                _grbl?.Disconnect();
                if (_grbl == null)
                    _grbl = new GrblController();

                if (_grbl.LineReceived == null)
                {
                    _grbl.LineReceived = line =>
                    {
                        _dispatcher.BeginInvoke(new Action(() => Log("GRBL< " + line)));
                    };
                }

                _grbl.StateChanged ??= OnGrblStateChanged;

                if (_grbl.CoordReceived == null)
                {
                    _grbl.CoordReceived = (cs, x, y, z) =>
                    {
                        _dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Coordinate system numbers 54 to 58 map to rows 0 to 4 of
                            // _workOffsets, for example 56 maps to 2; any other number is ignored.
                            int index = cs - 54;
                            if (index >= 0 && index <= 4)
                            {
                                _workOffsets[index, 0] = x;
                                _workOffsets[index, 1] = y;
                                _workOffsets[index, 2] = z;
                            }
                        }));
                    };
                }

                // With no port configured, no connection is attempted and IsSimulated keeps its
                // previous value.
                if (!string.IsNullOrEmpty(_pinConfig.GrblPort))
                {
                    bool connected = _grbl.Connect(_pinConfig.GrblPort, _pinConfig.GrblBaudRate);
                    IsSimulated = !connected;
                    Log(connected ? "GRBL csatlakozva: " + _pinConfig.GrblPort : "GRBL csatlakozás sikertelen");
                }

                // The input timer is stopped and GRBL status is polled every 200 ms instead. The
                // timer is created once and reused on later saves.
                _inputTimer.Stop();
                if (_grblStatusTimer == null)
                {
                    _grblStatusTimer = new DispatcherTimer(DispatcherPriority.Background)
                    {
                        Interval = TimeSpan.FromMilliseconds(200)
                    };
                    _grblStatusTimer.Tick += PollGrblStatus;
                }
                _grblStatusTimer.Start();
            }
            else if (IsStb4100Mode)
            {
                // STB4100 branch: GRBL is disconnected and its polling stopped before the STB4100
                // controller is reconnected.
                _grbl?.Disconnect();
                _grblStatusTimer?.Stop();
                if (_stb4100 == null)
                    _stb4100 = new Stb4100Controller();

                if (_stb4100.LineReceived == null)
                {
                    _stb4100.LineReceived = msg =>
                    {
                        // Messages starting with '[' but not "[STB4100]" are also appended with a
                        // millisecond timestamp to cnc_log.txt in the working directory. This runs
                        // on the calling thread, and file errors are ignored.
                        if (msg.StartsWith("[") && !msg.StartsWith("[STB4100]"))
                        {
                            try
                            {
                                System.IO.File.AppendAllText("cnc_log.txt", $"[{DateTime.Now:HH:mm:ss.fff}] {msg}{Environment.NewLine}");
                            }
                            catch
                            {
                            }
                        }
                        _dispatcher.BeginInvoke(new Action(() => Log(msg)));
                    };
                }

                try
                {
                    // Disconnecting first makes Connect start from a fresh link; errors are
                    // ignored.
                    _stb4100.Disconnect();
                }
                catch
                {
                }

                bool connected = _stb4100.Connect();
                IsSimulated = !connected;
                if (connected)
                {
                    try
                    {
                        // A failure while sending the state-change sequence is logged, but the
                        // connection is kept.
                        _stb4100.SendStateChangeSequence();
                    }
                    catch (Exception ex)
                    {
                        Log("[STB4100] State-change szekvencia küldése sikertelen: " + ex.Message);
                    }
                    Log("STB4100 újracsatlakoztatva (beállítások mentése után)");
                }
                else
                {
                    Log("✖ STB4100 újracsatlakozás sikertelen a beállítások mentése után");
                }

                _inputTimer.Start();
                OnPropertyChanged("DriverDisplay");
                OnPropertyChanged("DriverIsBatch");
            }
            else
            {
                // Built-in port: both external controllers are disconnected, GRBL polling stops,
                // input polling resumes, and IsSimulated follows the port.
                _grbl?.Disconnect();
                _stb4100?.Disconnect();
                _grblStatusTimer?.Stop();
                _inputTimer.Start();
                IsSimulated = _port.IsSimulated;
            }

            Log("Beállítások mentve");
            ParseGcode();
        }

        private void ApplyRefPositions(MachineState state)
        {
            state.G28X = _pinConfig.G28X;
            state.G28Y = _pinConfig.G28Y;
            state.G28Z = _pinConfig.G28Z;
            state.G30X = _pinConfig.G30X;
            state.G30Y = _pinConfig.G30Y;
            state.G30Z = _pinConfig.G30Z;
        }

        /// <summary>
        /// Replaces the state's array when it is null or smaller than 5×3, then copies the G54–G58
        /// rows element by element from _workOffsets.
        /// </summary>
        private void ApplyWorkOffsets(MachineState state)
        {
            if (state.WorkOffsets == null || state.WorkOffsets.GetLength(0) < 5 || state.WorkOffsets.GetLength(1) < 3)
                state.WorkOffsets = new double[5, 3];

            for (int cs = 0; cs < 5; cs++)
                for (int axis = 0; axis < 3; axis++)
                    state.WorkOffsets[cs, axis] = _workOffsets[cs, axis];
        }

        /// <summary>
        /// Tool offsets and length compensation are applied only when the active tool number is
        /// positive and found in the table; otherwise the state keeps its defaults.
        /// </summary>
        private void ApplyActiveToolOffset(MachineState state)
        {
            if (_activeToolNumber <= 0)
                return;

            ToolTableEntry tool = ToolTable.Instance.GetByNumber(_activeToolNumber);
            if (tool == null)
                return;

            state.ToolOffsetX = tool.OffsetX;
            state.ToolOffsetY = tool.OffsetY;
            state.ToolOffsetZ = tool.OffsetZ;
            state.ToolLengthCompActive = true;
        }

        public bool IsParsing
        {
            get => _isParsing;
            private set => SetProperty(ref _isParsing, value, "IsParsing");
        }

        /// <summary>
        /// Everything the worker needs is copied into locals on the UI thread, so the task never
        /// reads view-model properties. Each call increments _parseToken. A result whose token no
        /// longer matches is dropped, so only the newest parse's result or error is applied, and
        /// that one clears IsParsing.
        /// </summary>
        private void ParseGcode()
        {
            string program = GcodeText;
            var state = new MachineState
            {
                X = PosX,
                Y = PosY,
                Z = PosZ,
                FeedRate = FeedRate,
                StepsPerMmX = _pinConfig.X.StepsPerMm,
                StepsPerMmY = _pinConfig.Y.StepsPerMm,
                StepsPerMmZ = _pinConfig.Z.StepsPerMm,
                PathTolerance = _pinConfig.PathTolerance,
                CoordSystem = _activeCoordSystem
            };
            ApplyRefPositions(state);
            ApplyWorkOffsets(state);
            ApplyActiveToolOffset(state);

            bool latheMode = _pinConfig.Mode == MachineMode.Lathe;
            bool diaMode = _pinConfig.DiameterMode;
            MacroManager macroMgr = _macroManager;
            ToolTable toolTbl = ToolTable.Instance;
            PinConfig pinCfg = _pinConfig;
            int activeTool = _activeToolNumber;
            double startX = PosX;
            double startY = PosY;
            double startZ = PosZ;
            string[] qCodes = SnapshotQuickButtonCodes();
            int token = Interlocked.Increment(ref _parseToken);

            IsParsing = true;
            StatusText = Loc.Get("Cs_Feldolgozas");

            Task.Run(() =>
            {
                try
                {
                    // Pipeline: parse the text, expand quick-button lines while collecting log
                    // entries for the UI thread, and plan segments. LookAheadPlanner then plans
                    // the segments starting from the position captured at call time.
                    List<GCodeLine> lines = GCodeParser.Parse(program);
                    var qLog = new List<string>();
                    lines = ExpandQuickButtonLines(lines, qCodes, qLog.Add);

                    var planner = new MotionPlanner(state, latheMode, diaMode)
                    {
                        MacroManager = macroMgr,
                        ToolTable = toolTbl,
                        SoftLimitConfig = pinCfg,
                        CurrentTool = activeTool,
                        RequestedTool = activeTool
                    };
                    List<MotionSegment> segments = planner.PlanProgram(lines);
                    LookAheadPlanner.Plan(segments, pinCfg, pinCfg.RapidFeedRate, false, startX, startY, startZ);

                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        // A newer ParseGcode call has started since this one, so its result is
                        // discarded; the newer call will clear IsParsing.
                        if (token != Volatile.Read(ref _parseToken))
                            return;
                        try
                        {
                            foreach (string entry in qLog)
                                Log(entry);
                            ApplyParseResult(program, lines, segments, planner);
                        }
                        finally
                        {
                            IsParsing = false;
                        }
                    }));
                }
                catch (Exception ex)
                {
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (token != Volatile.Read(ref _parseToken))
                            return;
                        Log("Hiba: " + ex.Message);
                        StatusText = Loc.Get("Cs_FeldolgozasiHiba");
                        IsParsing = false;
                    }));
                }
            });
        }

        /// <summary>
        /// Produces text like "T: T1,T3  |  X 0.00…50.00  Y …  Z …  |  S max 1200  |  ⏱ 12:34".
        /// Tools come from positive T words and from segment tool-change requests, kept in
        /// first-seen order without duplicates; T2.7 counts as T2. Maximum RPM covers both S words
        /// and segment SpindleRpm.
        /// </summary>
        private string BuildProgramSummary(List<GCodeLine> lines, List<MotionSegment> segments, string estimatedTime)
        {
            if (segments == null || segments.Count == 0)
                return "";

            bool isLathe = _pinConfig.Mode == MachineMode.Lathe;
            var tools = new List<int>();
            double maxRpm = 0;

            foreach (GCodeLine line in lines)
            {
                if (line.Parameters.TryGetValue('T', out double toolValue) && toolValue > 0)
                {
                    int toolNumber = (int)toolValue;
                    if (!tools.Contains(toolNumber))
                        tools.Add(toolNumber);
                }
                if (line.S.HasValue && line.S.Value > maxRpm)
                    maxRpm = line.S.Value;
            }

            foreach (MotionSegment seg in segments)
            {
                if (seg.SpindleRpm > maxRpm)
                    maxRpm = seg.SpindleRpm;
                if (seg.ToolChangeRequested > 0 && !tools.Contains(seg.ToolChangeRequested))
                    tools.Add(seg.ToolChangeRequested);
            }

            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            double minZ = double.MaxValue, maxZ = double.MinValue;

            // M-command segments are skipped and the planned tool offset is subtracted, so the
            // ranges show positions without that offset. When only M commands exist, minX stays at
            // MaxValue and the summary is empty. Y is left out in lathe mode.
            foreach (MotionSegment seg in segments)
            {
                if (seg.IsMCommand)
                    continue;

                double x = seg.X - (seg.HasPlanToolOffset ? seg.PlanToolOffsetX : 0);
                double y = seg.Y - (seg.HasPlanToolOffset ? seg.PlanToolOffsetY : 0);
                double z = seg.Z - (seg.HasPlanToolOffset ? seg.PlanToolOffsetZ : 0);
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
                if (z < minZ) minZ = z;
                if (z > maxZ) maxZ = z;
            }

            if (minX == double.MaxValue)
                return "";

            var sb = new StringBuilder();
            sb.Append("T: ").Append(tools.Count > 0 ? string.Join(",", tools.Select(n => $"T{n}")) : "—");
            sb.Append("  |  X ").Append(minX.ToString("F2")).Append("…").Append(maxX.ToString("F2"));
            if (!isLathe)
                sb.Append("  Y ").Append(minY.ToString("F2")).Append("…").Append(maxY.ToString("F2"));
            sb.Append("  Z ").Append(minZ.ToString("F2")).Append("…").Append(maxZ.ToString("F2"));
            sb.Append("  |  S max ").Append(maxRpm > 0 ? maxRpm.ToString("F0") : "—");
            sb.Append("  |  ⏱ ").Append(estimatedTime);
            return sb.ToString();
        }

        /// <summary>
        /// Runs on the UI thread with the newest parse result and replaces all program-related view
        /// state.
        /// </summary>
        private void ApplyParseResult(string programText, List<GCodeLine> lines, List<MotionSegment> segments, MotionPlanner planner)
        {
            ParsedLines = new ObservableCollection<GCodeLine>(lines);
            Log($"Parse: {lines.Count} sor, kifejtve: {planner.ExpandedLineCount} sor → {segments.Count} szegmens");

            if (planner.SoftLimitWarnings.Count > 0)
                Log($"⚠ Soft limit figyelmeztetés: {planner.SoftLimitWarnings.Count} sor levágva (sorok: {string.Join(", ", planner.SoftLimitWarnings)})");

            // A G7 or G8 in the program changes the planner's diameter mode, and that change is
            // written back into the configuration.
            if (planner.DiameterMode != _pinConfig.DiameterMode)
            {
                _pinConfig.DiameterMode = planner.DiameterMode;
                IsDiameterMode = planner.DiameterMode;
                Log(planner.DiameterMode ? "G7: Átmérő mód" : "G8: Rádiusz mód");
            }

            // A program loaded from a file with more segments than the toolpath view holds goes to
            // the view streamed from that file.
            StreamedGcodeFilePath = segments.Count > Controls.MillSimulation3DView.StreamingSegmentTarget
                                    && programText == _currentGcodeFileText ? _currentGcodeFilePath : null;
            Segments = segments;
            TotalSegments = segments.Count;
            CurrentSegment = 0;
            ProgressPercent = 0;
            CurrentGcodeLine = -1;
            StartX = PosX;
            StartY = PosY;
            StartZ = PosZ;

            // The numbered listing is built only when the parsed line count is within
            // LogEntriesMaxKeep. Each raw text line becomes "n: text" with a 1-based n and the
            // trailing CR removed.
            if (lines.Count <= LogEntriesMaxKeep)
                GcodeLines = new ObservableCollection<string>(programText.Split('\n').Select((s, i) => $"{i + 1}: {s.TrimEnd('\r')}"));
            else
                GcodeLines = new ObservableCollection<string>();

            // EstimatedTime must be set before BuildProgramSummary, which embeds it. This call
            // also refreshes the cumulative times used during the run.
            EstimatedTime = CalcEstimatedTime(segments);
            ElapsedTime = "00:00:00";
            ProgramSummary = BuildProgramSummary(lines, segments, EstimatedTime);

            // The program's first work coordinate system becomes active at once. All change points
            // are recorded for switching during the run, with the applied index reset so none
            // counts as applied yet.
            int? firstCoordSystem = FindFirstProgramCoordSystem(lines);
            if (firstCoordSystem.HasValue)
                ActiveCoordSystem = firstCoordSystem.Value;

            _wcsChangePoints = BuildWcsChangePoints(lines);
            _lastAppliedWcsChangeIndex = -1;

            Log($"G-code feldolgozva: {lines.Count} sor, {segments.Count} szegmens");
            StatusText = $"Feldolgozva: {segments.Count} szegmens";
        }

        /// <summary>
        /// Checks the main command and then any extra G codes, line by line, and returns the first
        /// number from 53 to 58 inclusive. Numbers are truncated, so 54.1 counts as 54. Returns
        /// null when none is found.
        /// </summary>
        private static int? FindFirstProgramCoordSystem(IEnumerable<GCodeLine> lines)
        {
            foreach (GCodeLine line in lines)
            {
                if (line.CommandLetter == 'G' && line.CommandNumber.HasValue)
                {
                    int g = (int)line.CommandNumber.Value;
                    if (g >= 53 && g <= 58)
                        return g;
                }

                if (line.ExtraGCodes != null)
                {
                    for (int i = 0; i < line.ExtraGCodes.Count; i++)
                    {
                        int g = (int)line.ExtraGCodes[i];
                        if (g >= 53 && g <= 58)
                            return g;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same matching as FindFirstProgramCoordSystem but keeps every hit with its line number,
        /// so one line can add two entries.
        /// </summary>
        private static List<(int LineNumber, int G)> BuildWcsChangePoints(IEnumerable<GCodeLine> lines)
        {
            var points = new List<(int LineNumber, int G)>();
            foreach (GCodeLine line in lines)
            {
                if (line.CommandLetter == 'G' && line.CommandNumber.HasValue)
                {
                    int g = (int)line.CommandNumber.Value;
                    if (g >= 53 && g <= 58)
                        points.Add((line.LineNumber, g));
                }

                if (line.ExtraGCodes != null)
                {
                    for (int i = 0; i < line.ExtraGCodes.Count; i++)
                    {
                        int g = (int)line.ExtraGCodes[i];
                        if (g >= 53 && g <= 58)
                            points.Add((line.LineNumber, g));
                    }
                }
            }
            return points;
        }

        /// <summary>
        /// Sums per-segment times in seconds and stores the running total per segment index in
        /// _segmentCumulativeTimes, with the total in _totalEstimatedSeconds. Returns "h:mm:ss"
        /// when the total is one hour or more and "mm:ss" otherwise.
        /// </summary>
        private string CalcEstimatedTime(IList<MotionSegment> segments)
        {
            double accel = _pinConfig.AccelMmPerSec2;
            if (accel < 1)
                accel = 100;

            double accelX = _pinConfig.X.Accel > 0 ? _pinConfig.X.Accel : accel;
            double accelY = _pinConfig.Y.Accel > 0 ? _pinConfig.Y.Accel : accel;
            double accelZ = _pinConfig.Z.Accel > 0 ? _pinConfig.Z.Accel : accel;

            double total = 0;
            var cumulative = new double[segments.Count];
            // The spindle speed starts from the set RPM and is updated by M segments carrying
            // SpindleRpm; threading segments after them use that value.
            double rpm = SpindleSetRpm > 0 ? SpindleSetRpm : 0;

            for (int i = 0; i < segments.Count; i++)
            {
                MotionSegment seg = segments[i];

                // M segments add only their dwell time, and their cumulative entry repeats the
                // running total.
                if (seg.IsMCommand)
                {
                    if (seg.SpindleRpm > 0)
                        rpm = seg.SpindleRpm;
                    if (seg.DwellSeconds > 0)
                        total += seg.DwellSeconds;
                    cumulative[i] = total;
                    continue;
                }

                double length = seg.Length;
                // Segments shorter than 0.001 add no time.
                if (length < 0.001)
                {
                    cumulative[i] = total;
                    continue;
                }

                // Threading or tapping speed is pitch × rpm / 60, with rpm capped so the Z step
                // rate stays within MaxStepFrequency. Example: pitch 1.5 with 800 steps/mm and
                // 20000 Hz caps rpm at 20000*60/1200 = 1000, giving 25 mm/s. The added 30/rpm
                // seconds is half a revolution.
                if ((seg.IsThreading || seg.IsTapping) && seg.ThreadPitch > 0.001 && rpm > 0)
                {
                    double effectiveRpm = rpm;
                    double stepsPerMmZ = _pinConfig.Z.StepsPerMm;
                    if (stepsPerMmZ > 0 && _pinConfig.MaxStepFrequency > 0)
                    {
                        double maxRpm = _pinConfig.MaxStepFrequency * 60.0 / (seg.ThreadPitch * stepsPerMmZ);
                        if (effectiveRpm > maxRpm)
                            effectiveRpm = maxRpm;
                    }

                    double speed = seg.ThreadPitch * effectiveRpm / 60.0;
                    if (speed < 0.01)
                        speed = 0.01;

                    double time = length / speed;
                    time += 30.0 / Math.Max(effectiveRpm, 1);
                    // Tapping doubles the time and adds two spindle ramps of rpm / accel, with
                    // accel defaulting to 500 rpm/s. Example: 1000 rpm adds 2*1000/500 = 4 s.
                    if (seg.IsTapping)
                    {
                        time *= 2;
                        double spindleAccel = _pinConfig.SpindleAccelRpmPerSec > 0 ? _pinConfig.SpindleAccelRpmPerSec : 500;
                        time += 2 * (effectiveRpm / spindleAccel);
                    }

                    total += time;
                    cumulative[i] = total;
                    continue;
                }

                // Acceleration along the segment is limited so no axis exceeds its own limit: each
                // axis allows accel / |direction component|. Example: global 1000, X accel 500,
                // DirX 0.8 gives 625. Values below 1 fall back to the global accel.
                double segAccel = accel;
                if (Math.Abs(seg.DirX) > 1e-9)
                    segAccel = Math.Min(segAccel, accelX / Math.Abs(seg.DirX));
                if (Math.Abs(seg.DirY) > 1e-9)
                    segAccel = Math.Min(segAccel, accelY / Math.Abs(seg.DirY));
                if (Math.Abs(seg.DirZ) > 1e-9)
                    segAccel = Math.Min(segAccel, accelZ / Math.Abs(seg.DirZ));
                if (segAccel < 1)
                    segAccel = accel;

                double entry = seg.EntrySpeed;
                double exit = seg.ExitSpeed;
                double cruise = seg.MaxSpeed;
                // Speeds are floored at 10 divided by the largest steps/mm, for example 0.0125 at
                // 800 steps/mm, so zero speeds cannot produce infinite times.
                double minSpeed = 10.0 / Math.Max(_pinConfig.X.StepsPerMm, Math.Max(_pinConfig.Y.StepsPerMm, _pinConfig.Z.StepsPerMm));
                if (entry < minSpeed) entry = minSpeed;
                if (exit < minSpeed) exit = minSpeed;
                if (cruise < minSpeed) cruise = minSpeed;

                // Trapezoid profile: distances needed to go from entry up to cruise and from
                // cruise down to exit. Example: a=100, length 100, entry and exit 10, cruise 50
                // gives 12 + 12 with 76 left at cruise, for 0.4 + 1.52 + 0.4 = 2.32 s.
                double accelDist = (cruise * cruise - entry * entry) / (2 * segAccel);
                double decelDist = (cruise * cruise - exit * exit) / (2 * segAccel);
                if (accelDist < 0) accelDist = 0;
                if (decelDist < 0) decelDist = 0;

                double segTime;
                // When ramping up and down does not fit in the length, a triangle profile is used.
                // The peak comes from v² = (2·a·L + entry² + exit²)/2, is kept at least at entry,
                // and is capped at cruise.
                if (accelDist + decelDist > length)
                {
                    double peak = Math.Sqrt(Math.Max((2 * segAccel * length + entry * entry + exit * exit) / 2, entry * entry));
                    if (peak > cruise)
                        peak = cruise;

                    double accelTime = segAccel > 0 ? (peak - entry) / segAccel : 0;
                    double decelTime = segAccel > 0 && peak > exit ? (peak - exit) / segAccel : 0;
                    if (accelTime < 0) accelTime = 0;
                    if (decelTime < 0) decelTime = 0;
                    segTime = accelTime + decelTime;
                }
                else
                {
                    double accelTime = segAccel > 0 ? (cruise - entry) / segAccel : 0;
                    double decelTime = segAccel > 0 ? (cruise - exit) / segAccel : 0;
                    double cruiseDist = length - accelDist - decelDist;
                    double cruiseTime = cruise > 0 ? cruiseDist / cruise : 0;
                    if (accelTime < 0) accelTime = 0;
                    if (decelTime < 0) decelTime = 0;
                    if (cruiseTime < 0) cruiseTime = 0;
                    segTime = accelTime + cruiseTime + decelTime;
                }

                total += segTime;
                cumulative[i] = total;
            }

            // Stored for progress tracking during the run, alongside the returned display string.
            _segmentCumulativeTimes = cumulative;
            _totalEstimatedSeconds = total;

            TimeSpan estimate = TimeSpan.FromSeconds(total);
            if (estimate.TotalHours >= 1)
                return estimate.ToString("h\\:mm\\:ss");
            return estimate.ToString("mm\\:ss");
        }
    }
}
