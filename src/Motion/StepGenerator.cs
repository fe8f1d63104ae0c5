using System.Diagnostics;
using CncController.Hardware;
using CncController.Models;

namespace CncController.Motion;

/// <summary>
/// Executes planned MotionSegments on the parallel port: step/dir pulses made in software.
///
/// Each segment runs on a trapezoid velocity profile (entry speed carried over, cruise at
/// MaxSpeed × override, braking to ExitSpeed with the axis-limited acceleration). At every tick
/// of the MasterStepGenerator the path parameter advances by v·dt and each axis (X, Y, Z, A)
/// steps toward round(position × steps/mm) — a DDA over the axes with at most one step per axis
/// a tick, so the speed is held under the master's step rate (and so under the demo ceiling).
/// Frames are queued to the master; a stop drops the queued ones and takes the position from the
/// steps actually output.
///
/// M-command segments call the spindle, coolant, tool-change, macro and C-axis callbacks; dwell,
/// optional stop (M1), single-step, G31 probe, G33 threading and rigid tapping synchronised to the
/// spindle, E-stop and limit inputs and the home-switch stop of HomingSequence are handled here.
/// </summary>
public sealed class StepGenerator
{
    private const int AxisCount = 4;
    private const int CheckEvery = 32;
    private const int PublishEvery = 256;

    private enum Outcome { Done, Stopped, Redirect }

    private readonly LptPort _port;
    private readonly MasterStepGenerator _master;
    private readonly MachineState _state;
    private readonly PinConfig _config;
    private readonly double[] _spm = new double[AxisCount];
    private readonly long[] _genSteps = new long[AxisCount];
    private readonly long[] _outOffset = new long[AxisCount];
    private int _dirBits;
    private double _v;
    private CancellationToken _ct;

    private volatile bool _stopped;
    private volatile bool _pauseRequested;
    private volatile bool _redirect;
    private readonly object _jogLock = new();
    private MotionSegment _jogTarget;
    private volatile bool _inSync;
    private volatile Thread? _runThread;

    private double _pubX, _pubY, _pubZ, _pubA, _pubC, _pubFeed;
    private int _posVersion, _pubSegment, _pubTotal;

    public StepGenerator(LptPort port, MasterStepGenerator master, MachineState state, PinConfig config)
    {
        _port = port;
        _master = master;
        _state = state;
        _config = config;
        _spm[0] = Positive(state.StepsPerMmX, config.X.StepsPerMm);
        _spm[1] = Positive(state.StepsPerMmY, config.Y.StepsPerMm);
        _spm[2] = Positive(state.StepsPerMmZ, config.Z.StepsPerMm);
        _spm[3] = Positive(config.A.StepsPerMm, 1.0);
        _pubX = state.X; _pubY = state.Y; _pubZ = state.Z; _pubA = state.A; _pubC = state.CPosition;
    }

    private static double Positive(double v, double fallback) => v > 0 ? v : (fallback > 0 ? fallback : 1.0);

    // ---- Settings and callbacks ----

    /// <summary>Feed override in percent for feed moves, read live.</summary>
    public int FeedOverridePct { get; set; } = 100;
    /// <summary>Rapid override in percent for G0 moves, read live.</summary>
    public int RapidOverridePct { get; set; } = 100;
    /// <summary>Stop after every G-code block and wait for Resume.</summary>
    public bool SingleStepMode { get; set; }
    /// <summary>Called (with the source line) when single-step mode has paused after a block.</summary>
    public Action<int>? SingleStepPaused { get; set; }
    /// <summary>M3/M4/M5/S: (on, clockwise, rpm).</summary>
    public Action<bool, bool, double>? SpindleAction { get; set; }
    /// <summary>M7/M8/M9.</summary>
    public Action<bool>? CoolantAction { get; set; }
    /// <summary>T word: tool number.</summary>
    public Action<int>? ToolChangeAction { get; set; }
    /// <summary>Macro M code: (M code, requested tool).</summary>
    public Action<int, int>? MacroAction { get; set; }
    /// <summary>C word: absolute C angle in degrees.</summary>
    public Action<double>? CAxisAction { get; set; }
    /// <summary>M1 reached: the generator has paused.</summary>
    public Action? OptionalStopTriggered { get; set; }
    /// <summary>Per-segment diagnostic line.</summary>
    public Action<string>? SegmentDiag { get; set; }
    /// <summary>End of Execute: true when every segment ran, false after a stop.</summary>
    public Action<bool>? JobCompleted { get; set; }
    /// <summary>Spindle encoder for G33 / tapping synchronisation.</summary>
    public SpindleEncoder? Encoder { get; set; }
    /// <summary>Step/dir spindle for G33 / tapping synchronisation.</summary>
    public Func<SpindleStepDriver?>? StepDriverProvider { get; set; }

    /// <summary>Input pin watched during motion; the move ends when it reads HomeStopState.</summary>
    public int HomeStopBit { get; set; } = -1;
    public bool HomeStopState { get; set; }
    public bool HomeStopInvert { get; set; }
    /// <summary>True when a move was ended by the home-stop input.</summary>
    public bool HomeTriggered { get; private set; }

    public bool EStopTriggered { get; private set; }
    public bool LimitTriggered { get; private set; }
    public bool IsPaused => _pauseRequested;
    public bool IsStopped => _stopped;
    /// <summary>True while a threading or tapping move follows the spindle.</summary>
    public bool InSynchronizedCycle => _inSync;

    // ---- Published state (read by the UI poll) ----
    public double PubX => Volatile.Read(ref _pubX);
    public double PubY => Volatile.Read(ref _pubY);
    public double PubZ => Volatile.Read(ref _pubZ);
    public double PubA => Volatile.Read(ref _pubA);
    public double PubC => Volatile.Read(ref _pubC);
    /// <summary>Current path speed in mm/min (deg/min for an A-only move).</summary>
    public double PubFeedRate => Volatile.Read(ref _pubFeed);
    /// <summary>1-based index of the segment being executed.</summary>
    public int PubSegment => Volatile.Read(ref _pubSegment);
    public int PubTotalSegments => Volatile.Read(ref _pubTotal);
    /// <summary>Incremented whenever the published position changes.</summary>
    public int PosVersion => Volatile.Read(ref _posVersion);

    public void Pause() => _pauseRequested = true;

    public void Resume() => _pauseRequested = false;

    /// <summary>Stops at once: queued steps are dropped and Execute returns. Called from another
    /// thread it waits (at most 1 s) for the run to end, so the published position is that of the
    /// steps output.</summary>
    public void Stop()
    {
        _stopped = true;
        _pauseRequested = false;
        Thread? run = _runThread;
        if (run != null && run != Thread.CurrentThread) SpinWait.SpinUntil(() => _runThread == null, 1000);
    }

    /// <summary>Continuous jog: replaces the target of the running jog move.</summary>
    public void UpdateJogTarget(double x, double y, double z, double feed, bool isRapid)
    {
        lock (_jogLock)
        {
            _jogTarget = new MotionSegment(x, y, z, feed, isRapid);
            _redirect = true;
        }
    }

    /// <summary>Runs the segments in order from the state's position; blocks until done or stopped.</summary>
    public void Execute(IList<MotionSegment> segments, CancellationToken ct)
    {
        _ct = ct;
        _runThread = Thread.CurrentThread;
        Volatile.Write(ref _pubTotal, segments.Count);
        SyncFromState();
        bool ok = true;
        for (int i = 0; i < segments.Count && ok; i++)
        {
            if (_stopped || ct.IsCancellationRequested) { ok = false; break; }
            Volatile.Write(ref _pubSegment, i + 1);
            MotionSegment seg = segments[i];
            bool blockEnd = i == segments.Count - 1 || segments[i + 1].SourceLine != seg.SourceLine;
            bool stopAtEnd = i == segments.Count - 1 || NeedsRest(segments[i + 1]) || (SingleStepMode && blockEnd);
            ok = RunSegment(seg, stopAtEnd);
            if (ok && SingleStepMode && blockEnd && i < segments.Count - 1)
            {
                Drain();
                _pauseRequested = true;
                SingleStepPaused?.Invoke(seg.SourceLine);
                ok = WaitWhilePaused();
            }
        }
        Drain();
        _v = 0;
        Publish(new[] { _state.X, _state.Y, _state.Z, _state.A });
        _runThread = null;
        JobCompleted?.Invoke(ok && !_stopped && !ct.IsCancellationRequested);
    }

    /// <summary>One stand-alone move from the current position (macro moves during a run).</summary>
    public void ExecuteSingleSegment(MotionSegment seg)
    {
        if (_stopped) return;
        SyncFromState();
        RunMotion(seg, true);
        Drain();
    }

    private static bool NeedsRest(MotionSegment s) =>
        s.IsMCommand || s.IsOptionalStop || s.DwellSeconds > 0 || s.MacroMCode > 0 || s.ToolChangeRequested > 0
        || s.IsCAxisMove || s.IsThreading || s.IsTapping || s.IsProbe || s.SpindleOn.HasValue || s.CoolantOn.HasValue;

    private bool RunSegment(MotionSegment seg, bool stopAtEnd)
    {
        if (seg.ToolChangeRequested > 0)
        {
            _state.ActiveToolNumber = seg.ToolChangeRequested;
            ToolChangeAction?.Invoke(seg.ToolChangeRequested);
        }
        if (seg.SpindleOn.HasValue)
        {
            _state.SpindleOn = seg.SpindleOn.Value;
            _state.SpindleCW = seg.SpindleCW;
            if (seg.SpindleRpm > 0) _state.SpindleSpeed = seg.SpindleRpm;
            SpindleAction?.Invoke(_state.SpindleOn, _state.SpindleCW, _state.SpindleSpeed);
        }
        else if (seg.SpindleRpm > 0)
        {
            _state.SpindleSpeed = seg.SpindleRpm;
            if (_state.SpindleOn) SpindleAction?.Invoke(true, _state.SpindleCW, seg.SpindleRpm);
        }
        if (seg.CoolantOn.HasValue)
        {
            _state.CoolantOn = seg.CoolantOn.Value;
            CoolantAction?.Invoke(seg.CoolantOn.Value);
        }
        if (seg.MacroMCode > 0)
        {
            MacroAction?.Invoke(seg.MacroMCode, seg.MacroToolRequested);
            SyncFromState();
        }
        if (seg.DwellSeconds > 0 && !Dwell(seg.DwellSeconds)) return false;
        if (seg.IsCAxisMove)
        {
            CAxisAction?.Invoke(seg.CTarget);
            _state.CPosition = seg.CTarget;
            Volatile.Write(ref _pubC, seg.CTarget);
        }
        if (seg.IsOptionalStop)
        {
            Drain();
            _pauseRequested = true;
            OptionalStopTriggered?.Invoke();
            if (!WaitWhilePaused()) return false;
        }

        if (seg.IsTapping)
        {
            // Rigid tap: in synchronised with the spindle, spindle reversed, out to TapStartZ,
            // spindle direction restored (not after a stop, which leaves the spindle off).
            if (!RunMotion(seg, true)) return false;
            bool cw = _state.SpindleCW;
            SpindleAction?.Invoke(true, !cw, _state.SpindleSpeed);
            var back = seg;
            back.Z = seg.TapStartZ;
            if (!RunMotion(back, true)) return false;
            SpindleAction?.Invoke(true, cw, _state.SpindleSpeed);
            return true;
        }
        return RunMotion(seg, stopAtEnd);
    }

    /// <summary>Runs the motion part of a segment; false when the run has to end.</summary>
    private bool RunMotion(MotionSegment seg, bool stopAtEnd)
    {
        while (true)
        {
            Outcome outcome = Move(seg, stopAtEnd);
            if (outcome == Outcome.Done) return true;
            if (outcome == Outcome.Stopped) return false;
            lock (_jogLock)
            {
                seg = _jogTarget;
                _redirect = false;
            }
        }
    }

    private Outcome Move(MotionSegment seg, bool stopAtEnd)
    {
        double[] start = { _state.X, _state.Y, _state.Z, _state.A };
        double[] end = { seg.X, seg.Y, seg.Z, seg.IsAAxisMove ? seg.ATarget : _state.A };
        var delta = new double[AxisCount];
        for (int i = 0; i < AxisCount; i++) delta[i] = end[i] - start[i];
        double lenXyz = Math.Sqrt(delta[0] * delta[0] + delta[1] * delta[1] + delta[2] * delta[2]);
        bool aOnly = lenXyz < 1e-9;
        double length = aOnly ? Math.Abs(delta[3]) : lenXyz;
        if (length < 1e-9)
        {
            SetPosition(end);
            return Outcome.Done;
        }

        bool sync = (seg.IsThreading || seg.IsTapping) && seg.ThreadPitch > 0;
        bool probe = seg.IsProbe && _config.ProbeBit >= 0;
        if (sync) stopAtEnd = true;

        // Speed caps from the axis feed limits and from one step per axis per tick.
        var axes = new[] { _config.X, _config.Y, _config.Z, _config.A };
        double tickHz = _master.StepFrequencyHz;
        double accel = Math.Max(1.0, _config.AccelMmPerSec2);
        double cap = double.MaxValue;
        for (int i = 0; i < AxisCount; i++)
        {
            double d = Math.Abs(delta[i]) / length;
            if (d < 1e-9) continue;
            if (axes[i].MaxFeedRate > 0) cap = Math.Min(cap, axes[i].MaxFeedRate / 60.0 / d);
            cap = Math.Min(cap, 0.98 * tickHz / (_spm[i] * d));
            if (axes[i].Accel > 0) accel = Math.Min(accel, axes[i].Accel / d);
        }

        double nominal = seg.MaxSpeed > 0 ? seg.MaxSpeed
                       : (seg.IsRapid ? _config.RapidFeedRate : seg.FeedRate) / 60.0;
        if (aOnly && seg.AAxisFeedDegPerMin > 0) nominal = seg.AAxisFeedDegPerMin / 60.0;
        if (nominal <= 0) nominal = _state.FeedRate > 0 ? _state.FeedRate / 60.0 : 1.0;

        double exitSpeed = stopAtEnd ? 0.0 : Math.Max(0.0, seg.ExitSpeed);
        SegmentDiag?.Invoke($"#{PubSegment} {seg} L={length:F3} cap={cap * 60:F0} mm/min a={accel:F0} stall={_master.StallCount}");

        if (sync)
        {
            if (!WaitForSpindleIndex(seg)) return Outcome.Stopped;
            _inSync = true;
        }
        try
        {
            double dt = 1.0 / tickHz;
            double s = 0;
            double cruise = 0;
            _v = Math.Min(_v, cap);
            long tick = 0;
            while (true)
            {
                if (tick % CheckEvery == 0)
                {
                    if (_stopped || _ct.IsCancellationRequested || !_master.IsRunning) return Abort();
                    if (HomeStopBit >= 0 && _port.ReadInputPin(HomeStopBit, HomeStopInvert) == HomeStopState)
                    {
                        HomeTriggered = true;
                        return Abort();
                    }
                    if (probe && _port.ReadInputPin(_config.ProbeBit, _config.InvertProbe))
                    {
                        Abort();
                        FinishProbe(true);
                        return Outcome.Done;
                    }
                    if (SafetyInputTripped())
                    {
                        _stopped = true;
                        return Abort();
                    }
                    double baseSpeed = sync ? seg.ThreadPitch * SpindleRpm(seg) / 60.0
                                            : nominal * (seg.IsRapid ? RapidOverridePct : FeedOverridePct) / 100.0;
                    cruise = Math.Min(Math.Max(0.0, baseSpeed), cap);
                    if (tick % PublishEvery == 0) Publish();
                }
                tick++;

                bool hold = (_pauseRequested && !sync) || _redirect;
                double exitV = Math.Min(exitSpeed, cruise);
                double brake = Math.Sqrt(exitV * exitV + 2.0 * accel * (length - s));
                double limit = hold ? 0.0 : Math.Min(cruise, brake);
                if (_v < limit) _v = Math.Min(_v + accel * dt, limit);
                else if (_v > limit) _v = (!hold && limit >= brake) ? limit : Math.Max(_v - accel * dt, limit);
                if (!hold) _v = Math.Max(_v, Math.Min(accel * dt, cruise));

                if (_v <= 0)
                {
                    if (_redirect)
                    {
                        Drain();
                        SetPosition(StepPosition(), resync: false);
                        return Outcome.Redirect;
                    }
                    if (cruise <= 0 && !hold)
                    {
                        // No speed to run at (e.g. spindle stopped during G33): wait for it.
                        Thread.Sleep(1);
                        continue;
                    }
                    Volatile.Write(ref _pubFeed, 0.0);
                    Publish();
                    if (!WaitWhilePaused()) return Abort();
                    continue;
                }

                s = Math.Min(length, s + _v * dt);
                double f = s / length;
                int frame = 0;
                bool atEnd = s >= length;
                for (int i = 0; i < AxisCount; i++)
                {
                    double pos = atEnd ? end[i] : start[i] + delta[i] * f;
                    long target = (long)Math.Round(pos * _spm[i]);
                    if (target > _genSteps[i]) { _genSteps[i]++; frame |= 1 << i; _dirBits &= ~(1 << i); atEnd &= target == _genSteps[i]; }
                    else if (target < _genSteps[i]) { _genSteps[i]--; frame |= 1 << i; _dirBits |= 1 << i; atEnd &= target == _genSteps[i]; }
                }
                if (!Enqueue((ushort)(frame | (_dirBits << 4)))) return Abort();
                if (atEnd) break;
            }
            SetPosition(end);
            if (probe) FinishProbe(false);
            return Outcome.Done;
        }
        finally
        {
            _inSync = false;
        }
    }

    private bool Enqueue(ushort frame)
    {
        while (!_master.TryEnqueue(frame))
        {
            if (_stopped || _ct.IsCancellationRequested || !_master.IsRunning) return false;
            Thread.Sleep(1);
        }
        return true;
    }

    /// <summary>Drops the queued steps and takes the position from the steps output.</summary>
    private Outcome Abort()
    {
        _master.Flush();
        Drain();
        _v = 0;
        for (int i = 0; i < AxisCount; i++) _genSteps[i] = _master.OutputSteps(i) + _outOffset[i];
        SetPosition(StepPosition(), resync: false);
        return Outcome.Stopped;
    }

    private void FinishProbe(bool tripped)
    {
        _state.ProbeTripped = tripped;
        _state.ProbeX = _state.X; _state.ProbeY = _state.Y; _state.ProbeZ = _state.Z;
        _state.RaiseProbeCompleted();
    }

    private bool SafetyInputTripped()
    {
        if (_config.EStopEnabled && _config.EStopStatusBit >= 0
            && _port.ReadInputPin(_config.EStopStatusBit, _config.InvertEStop))
            EStopTriggered = true;
        else if (_config.LimitsEnabled && !_config.HomingActive
                 && (_port.ReadInputPin(_config.XLimitBit, _config.InvertLimits)
                     || _port.ReadInputPin(_config.YLimitBit, _config.InvertLimits)
                     || _port.ReadInputPin(_config.ZLimitBit, _config.InvertLimits)))
            LimitTriggered = true;
        return EStopTriggered || LimitTriggered;
    }

    /// <summary>Spindle speed for synchronised moves: step/dir driver, else encoder, else the S word.</summary>
    private double SpindleRpm(MotionSegment seg)
    {
        SpindleStepDriver? driver = StepDriverProvider?.Invoke();
        if (driver is { IsRunning: true }) return Math.Abs(driver.CurrentRpm);
        if (!_config.BlindThreadingMode && Encoder is { IsRunning: true } && Encoder.Rpm > 0) return Encoder.Rpm;
        return _state.SpindleSpeed > 0 ? _state.SpindleSpeed : seg.FeedRate / Math.Max(seg.ThreadPitch, 1e-6);
    }

    /// <summary>
    /// Waits for the spindle index (encoder) or the step/dir spindle passing 0°, then for
    /// ThreadStartAngle, so every pass starts on the same helix. Blind threading starts at once.
    /// </summary>
    private bool WaitForSpindleIndex(MotionSegment seg)
    {
        Drain();
        SpindleStepDriver? driver = StepDriverProvider?.Invoke();
        double rpm = SpindleRpm(seg);
        double timeout = 2 * 60.0 / Math.Max(rpm, 1.0) + 1.0;
        var sw = Stopwatch.StartNew();
        if (driver is { IsRunning: true })
        {
            double last = driver.AngleDeg;
            while (true)
            {
                double a = driver.AngleDeg;
                if (driver.CurrentRpm >= 0 ? a < last : a > last) break;
                last = a;
                if (_stopped || _ct.IsCancellationRequested || sw.Elapsed.TotalSeconds > timeout) return false;
                Thread.SpinWait(20);
            }
        }
        else if (!_config.BlindThreadingMode && Encoder is { IsRunning: true } enc && enc.Rpm > 0)
        {
            long index = enc.IndexCount;
            while (enc.IndexCount == index)
            {
                if (_stopped || _ct.IsCancellationRequested || sw.Elapsed.TotalSeconds > timeout) return false;
                Thread.SpinWait(20);
            }
        }
        else return true;

        double delay = seg.ThreadStartAngle / (2 * Math.PI) * 60.0 / Math.Max(rpm, 1.0);
        if (delay > 0) MasterStepGenerator.SpinUntil(Stopwatch.GetTimestamp()
                                                     + (long)(delay * Stopwatch.Frequency));
        return true;
    }

    /// <summary>Waits (G4, spindle spin-up) while watching the E-stop and limit inputs; false when
    /// stopped or <paramref name="ct"/> is cancelled meanwhile (the spin-up before a run passes the
    /// run's token).</summary>
    public bool Dwell(double seconds, CancellationToken ct = default)
    {
        Drain();
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < seconds)
        {
            if (Halted() || ct.IsCancellationRequested) return false;
            Thread.Sleep(Math.Clamp((int)((seconds - sw.Elapsed.TotalSeconds) * 1000), 1, 10));
        }
        return true;
    }

    /// <summary>Waits while paused (M0/M1, single step, macro WAIT) while watching the E-stop and
    /// limit inputs; false when stopped meanwhile.</summary>
    public bool WaitWhilePaused()
    {
        while (_pauseRequested && !Halted()) Thread.Sleep(5);
        return !Halted();
    }

    /// <summary>True when the run has to end: stopped, cancelled, or a safety input tripped (which stops it).</summary>
    private bool Halted()
    {
        if (!_stopped && SafetyInputTripped()) _stopped = true;
        return _stopped || _ct.IsCancellationRequested;
    }

    /// <summary>Waits until the master has output every queued frame.</summary>
    private void Drain()
    {
        while (_master.Pending > 0 && _master.IsRunning) Thread.Sleep(1);
    }

    /// <summary>Takes the step counters from the state's position (start of a run or a macro move),
    /// once the queue is empty so the master's counters are current.</summary>
    private void SyncFromState()
    {
        Drain();
        double[] pos = { _state.X, _state.Y, _state.Z, _state.A };
        for (int i = 0; i < AxisCount; i++)
        {
            _genSteps[i] = (long)Math.Round(pos[i] * _spm[i]);
            _outOffset[i] = _genSteps[i] - _master.OutputSteps(i);
        }
    }

    private double[] StepPosition()
    {
        var pos = new double[AxisCount];
        for (int i = 0; i < AxisCount; i++) pos[i] = _genSteps[i] / _spm[i];
        return pos;
    }

    private void SetPosition(double[] pos, bool resync = true)
    {
        _state.X = pos[0]; _state.Y = pos[1]; _state.Z = pos[2]; _state.A = pos[3];
        if (resync)
            for (int i = 0; i < AxisCount; i++) _genSteps[i] = (long)Math.Round(pos[i] * _spm[i]);
        Publish(pos);
    }

    private void Publish() => Publish(StepPosition());

    private void Publish(double[] pos)
    {
        Volatile.Write(ref _pubX, pos[0]);
        Volatile.Write(ref _pubY, pos[1]);
        Volatile.Write(ref _pubZ, pos[2]);
        Volatile.Write(ref _pubA, pos[3]);
        Volatile.Write(ref _pubFeed, _v * 60.0);
        Interlocked.Increment(ref _posVersion);
    }
}
