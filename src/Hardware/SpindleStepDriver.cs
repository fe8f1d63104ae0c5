using System.Diagnostics;
using CncController.Models;

namespace CncController.Hardware;

/// <summary>
/// The spindle driven as a step/dir axis (C axis) on the spindle channel of the
/// MasterStepGenerator: SpindleStepPin/SpindleDirPin, SpindleStepsPerRev, ramped at
/// SpindleAccelRpmPerSec, SpindleEnablePin on while it turns. Speeds are signed (negative =
/// CCW) and held under the master's step-rate ceiling.
/// </summary>
public sealed class SpindleStepDriver : IDisposable
{
    private readonly LptPort _port;
    private readonly MasterStepGenerator _master;
    private readonly PinConfig _config;
    private volatile bool _running;
    private Thread? _rampThread;
    private double _targetRpm;
    private double _currentRpm;
    private long _zeroSteps;

    public SpindleStepDriver(LptPort port, MasterStepGenerator master, PinConfig config)
    {
        _port = port;
        _master = master;
        _config = config;
    }

    /// <summary>True while the spindle turns at a commanded speed (Start … Stop).</summary>
    public bool IsRunning => _running;

    /// <summary>Signed count of spindle steps output so far.</summary>
    public long TotalSteps => _master.OutputSteps(MasterStepGenerator.SpindleChannel);

    /// <summary>Speed now output, signed, in 1/min.</summary>
    internal double CurrentRpm => Volatile.Read(ref _currentRpm);

    /// <summary>Angle from the index found by HomeToIndex, in degrees [0, 360).</summary>
    internal double AngleDeg
    {
        get
        {
            int spr = StepsPerRev;
            long s = ((TotalSteps - Interlocked.Read(ref _zeroSteps)) % spr + spr) % spr;
            return s * 360.0 / spr;
        }
    }

    private int StepsPerRev => Math.Max(1, _config.SpindleStepsPerRev);

    private double AccelRpmPerSec => _config.SpindleAccelRpmPerSec > 0 ? _config.SpindleAccelRpmPerSec : 500.0;

    /// <summary>Highest speed the step-rate ceiling allows, in 1/min.</summary>
    private double MaxRpm => _master.StepFrequencyHz * 60.0 / StepsPerRev;

    /// <summary>Starts turning and ramps to <paramref name="rpm"/> (negative = CCW).</summary>
    public void Start(double rpm)
    {
        SetRpm(rpm);
        if (_running) return;
        _running = true;
        _port.SetOutputPin(_config.SpindleEnablePin, !_config.InvertSpindleEnable);
        _rampThread = new Thread(RampLoop) { IsBackground = true, Name = "SpindleStepRamp" };
        _rampThread.Start();
    }

    /// <summary>Sets a new target speed; the ramp thread follows it.</summary>
    public void SetRpm(double rpm) => Volatile.Write(ref _targetRpm, Math.Clamp(rpm, -MaxRpm, MaxRpm));

    /// <summary>Stops the spindle at once (no ramp) and drops the enable output.</summary>
    public void Stop()
    {
        _running = false;
        _rampThread?.Join(500);
        _rampThread = null;
        _master.SetSpindleRate(0);
        Volatile.Write(ref _currentRpm, 0.0);
        _port.SetOutputPin(_config.SpindleEnablePin, _config.InvertSpindleEnable);
    }

    private void RampLoop()
    {
        var sw = Stopwatch.StartNew();
        double last = 0;
        while (_running)
        {
            double now = sw.Elapsed.TotalSeconds;
            double maxDelta = AccelRpmPerSec * (now - last);
            last = now;
            double cur = Volatile.Read(ref _currentRpm);
            double target = Volatile.Read(ref _targetRpm);
            cur += Math.Clamp(target - cur, -maxDelta, maxDelta);
            Volatile.Write(ref _currentRpm, cur);
            _master.SetSpindleRate(cur * StepsPerRev / 60.0);
            Thread.Sleep(5);
        }
    }

    /// <summary>Turns at <paramref name="rpm"/> until <paramref name="ct"/> is cancelled, then stops.</summary>
    public void JogContinuous(bool cw, double rpm, CancellationToken ct)
    {
        Start(cw ? Math.Abs(rpm) : -Math.Abs(rpm));
        try { ct.WaitHandle.WaitOne(); }
        finally { Stop(); }
    }

    /// <summary>
    /// Positions the spindle to an absolute angle from the index (wrapped to [0, 360)), on the
    /// shorter signed difference of step counts, with an accel/decel ramp at up to <paramref name="rpm"/>.
    /// </summary>
    public void MoveToAngle(double angleDeg, double rpm, CancellationToken ct)
    {
        if (_running) Stop();
        int spr = StepsPerRev;
        long current = ((TotalSteps - Interlocked.Read(ref _zeroSteps)) % spr + spr) % spr;
        long target = ((long)Math.Round(angleDeg / 360.0 * spr) % spr + spr) % spr;
        long delta = target - current;
        if (delta > spr / 2) delta -= spr;
        else if (delta < -spr / 2) delta += spr;
        if (delta == 0) return;

        long stopAt = TotalSteps + delta;
        double vmax = Math.Min(Math.Abs(rpm), MaxRpm) * spr / 60.0;
        double accel = AccelRpmPerSec * spr / 60.0;
        double v = 0;
        var sw = Stopwatch.StartNew();
        double last = 0;
        _port.SetOutputPin(_config.SpindleEnablePin, !_config.InvertSpindleEnable);
        try
        {
            while (TotalSteps != stopAt && !ct.IsCancellationRequested && sw.Elapsed.TotalSeconds < 60)
            {
                double now = sw.Elapsed.TotalSeconds;
                long remaining = Math.Abs(stopAt - TotalSteps);
                v = Math.Min(Math.Min(vmax, v + accel * (now - last)), Math.Sqrt(2 * accel * remaining));
                v = Math.Max(v, Math.Min(vmax, 10.0));
                last = now;
                _master.SetSpindleRate(Math.Sign(delta) * v, stopAt);
                Thread.Sleep(1);
            }
        }
        finally
        {
            _master.SetSpindleRate(0);
            _port.SetOutputPin(_config.SpindleEnablePin, _config.InvertSpindleEnable);
        }
    }

    /// <summary>
    /// Finds the encoder index: turns at <paramref name="fastRpm"/> until an index, then at
    /// <paramref name="slowRpm"/> until the next one, and stops there; that point becomes 0°.
    /// False on timeout (no index within two revolutions) or cancellation.
    /// </summary>
    public bool HomeToIndex(SpindleEncoder encoder, double fastRpm, double slowRpm, CancellationToken ct)
    {
        if (!encoder.IsRunning) encoder.Start();
        try
        {
            foreach (double rpm in new[] { fastRpm, slowRpm })
            {
                long index = encoder.IndexCount;
                Start(Math.Abs(rpm));
                double timeout = 2 * 60.0 / Math.Max(1.0, Math.Abs(rpm)) + Math.Abs(rpm) / AccelRpmPerSec + 1.0;
                var sw = Stopwatch.StartNew();
                while (encoder.IndexCount == index)
                {
                    if (ct.IsCancellationRequested || sw.Elapsed.TotalSeconds > timeout) return false;
                    Thread.SpinWait(20);
                }
                Stop();
            }
            Interlocked.Exchange(ref _zeroSteps, TotalSteps);
            return true;
        }
        finally
        {
            if (_running) Stop();
        }
    }

    public void Dispose() => Stop();
}
