using System.Diagnostics;
using System.Runtime;
using CncController.Models;
using CncController.Services;

namespace CncController.Hardware;

/// <summary>
/// Timing thread of the parallel-port back end. At a fixed tick rate it takes one frame from the
/// queue that the StepGenerator fills and outputs it: direction bits (then DirSetupUs when one
/// changed), step bits active, PulseWidthUs, step bits idle. The spindle step/dir channel of
/// SpindleStepDriver is a phase accumulator stepped on the same tick.
///
/// The tick rate is MaxStepFrequency held under the demo ceiling and under 1 / (2 × PulseWidth);
/// as every tick carries at most one step per axis, no step rate can pass that ceiling.
/// </summary>
public sealed class MasterStepGenerator : IDisposable
{
    /// <summary>Channels: X, Y, Z, A, spindle.</summary>
    internal const int ChannelCount = 5;
    internal const int SpindleChannel = 4;
    /// <summary>Frame capacity: about 80 ms of motion at 25 kHz.</summary>
    internal const int Capacity = 2048;
    private const long NoGcBudgetBytes = 16L * 1024 * 1024;

    private readonly LptPort _port;
    private readonly ushort[] _queue = new ushort[Capacity];
    private long _head;
    private long _tail;
    private readonly long[] _outputSteps = new long[ChannelCount];
    private volatile bool _flushRequested;
    private volatile bool _running;
    private Thread? _thread;

    private double _spindleStepsPerTick;
    private long _spindleStopAt;
    private volatile bool _spindleHasStop;
    private long _stallCount;

    private readonly object _gcLock = new();
    private bool _noGcWanted;

    // Pin map: per channel register index and bit mask of step and dir, and their inversions.
    private readonly int[] _stepReg = new int[ChannelCount], _dirReg = new int[ChannelCount];
    private readonly byte[] _stepBit = new byte[ChannelCount], _dirBit = new byte[ChannelCount];
    private readonly bool[] _stepInv = new bool[ChannelCount], _dirInv = new bool[ChannelCount];
    private readonly byte[] _stepMask = new byte[4], _dirMask = new byte[4], _stepIdle = new byte[4];

    public MasterStepGenerator(LptPort port)
    {
        _port = port;
    }

    /// <summary>True while a no-GC region, entered by NotifyRunStarting, is in force.</summary>
    public bool NoGcActive => GCSettings.LatencyMode == GCLatencyMode.NoGCRegion;

    /// <summary>
    /// When set, an exhausted no-GC region is not restarted between moves (jog and homing set it,
    /// so no collection lands between their short moves).
    /// </summary>
    public bool SuppressNoGcRotation { get; set; }

    /// <summary>Step rate ceiling in Hz: the tick rate of this generator.</summary>
    internal double StepFrequencyHz => TickRate(_port.Config);

    internal bool IsRunning => _running;

    /// <summary>Frames queued but not yet output.</summary>
    internal int Pending => (int)(Volatile.Read(ref _head) - Volatile.Read(ref _tail));

    /// <summary>Late ticks (more than 1 ms behind schedule) since the last ResetStallStats.</summary>
    internal long StallCount => Interlocked.Read(ref _stallCount);

    /// <summary>Signed count of steps output on a channel since the generator was made.</summary>
    internal long OutputSteps(int channel) => Volatile.Read(ref _outputSteps[channel]);

    internal static double TickRate(PinConfig config)
    {
        // 0 or less means the ceiling (99.5 kHz, as in the settings), held under the demo ceiling.
        double hz = DemoMode.ClampStepFrequency(config.MaxStepFrequency > 0 ? config.MaxStepFrequency : 99500.0);
        if (config.PulseWidthUs > 0) hz = Math.Min(hz, 1e6 / (2.0 * config.PulseWidthUs));
        return hz > 1.0 ? hz : 1.0;
    }

    public void Start()
    {
        if (_running) return;
        _running = true;
        _thread = new Thread(Run) { IsBackground = true, Priority = ThreadPriority.Highest, Name = "CNC_Master" };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        _thread?.Join(1000);
        _thread = null;
        Volatile.Write(ref _tail, Volatile.Read(ref _head));
        Volatile.Write(ref _spindleStepsPerTick, 0.0);
    }

    public void ResetStallStats() => Interlocked.Exchange(ref _stallCount, 0);

    /// <summary>Enters a no-GC region for the run that is starting.</summary>
    public void NotifyRunStarting()
    {
        lock (_gcLock)
        {
            _noGcWanted = true;
            TryEnterNoGc();
        }
    }

    /// <summary>Leaves the no-GC region of the run.</summary>
    public void NotifyRunFinished()
    {
        lock (_gcLock)
        {
            _noGcWanted = false;
            try { if (NoGcActive) GC.EndNoGCRegion(); } catch (InvalidOperationException) { }
        }
    }

    private void TryEnterNoGc()
    {
        if (NoGcActive) return;
        try { GC.TryStartNoGCRegion(NoGcBudgetBytes); }
        catch (InvalidOperationException) { }
        catch (ArgumentOutOfRangeException) { }
    }

    /// <summary>Queues one frame: bit i = step on axis i, bit 4+i = axis i moves negative.</summary>
    internal bool TryEnqueue(ushort frame)
    {
        long head = _head;
        if (head - Volatile.Read(ref _tail) >= Capacity) return false;
        _queue[head % Capacity] = frame;
        Volatile.Write(ref _head, head + 1);
        return true;
    }

    /// <summary>Drops the queued frames that have not been output yet.</summary>
    internal void Flush()
    {
        if (!_running)
        {
            Volatile.Write(ref _tail, Volatile.Read(ref _head));
            return;
        }
        _flushRequested = true;
        while (_flushRequested && _running) Thread.Sleep(0);
    }

    /// <summary>
    /// Sets the spindle channel rate in steps/s (sign = direction), held under the tick rate.
    /// With <paramref name="stopAt"/> the channel stops once its step count reaches that value.
    /// </summary>
    internal void SetSpindleRate(double stepsPerSecond, long? stopAt = null)
    {
        double perTick = stepsPerSecond / StepFrequencyHz;
        perTick = Math.Clamp(perTick, -1.0, 1.0);
        _spindleHasStop = false;
        if (stopAt.HasValue) { Volatile.Write(ref _spindleStopAt, stopAt.Value); _spindleHasStop = true; }
        Volatile.Write(ref _spindleStepsPerTick, perTick);
    }

    private void BuildPinMap()
    {
        PinConfig c = _port.Config;
        Array.Clear(_stepMask); Array.Clear(_dirMask); Array.Clear(_stepIdle);
        var axes = new[] { c.X, c.Y, c.Z, c.AAxisEnabled ? c.A : null };
        for (int ch = 0; ch < ChannelCount; ch++)
        {
            int stepPin, dirPin; bool stepInv, dirInv;
            if (ch < 4)
            {
                AxisPinConfig? a = axes[ch];
                stepPin = a?.StepPin ?? -1; dirPin = a?.DirPin ?? -1;
                stepInv = a?.InvertStep ?? false; dirInv = a?.InvertDir ?? false;
            }
            else
            {
                bool on = c.SpindleStepDirEnabled;
                stepPin = on ? c.SpindleStepPin : -1; dirPin = on ? c.SpindleDirPin : -1;
                stepInv = c.InvertSpindleStep; dirInv = c.InvertSpindleDir;
            }
            MapPin(stepPin, out _stepReg[ch], out _stepBit[ch]);
            MapPin(dirPin, out _dirReg[ch], out _dirBit[ch]);
            _stepInv[ch] = stepInv; _dirInv[ch] = dirInv;
            _stepMask[_stepReg[ch]] |= _stepBit[ch];
            _dirMask[_dirReg[ch]] |= _dirBit[ch];
            if (stepInv) _stepIdle[_stepReg[ch]] |= _stepBit[ch];
        }
    }

    private static void MapPin(int pin, out int register, out byte bit)
    {
        bool valid = PinConfig.IsPrimaryData(pin) || PinConfig.IsPrimaryControl(pin)
                     || PinConfig.IsSecondData(pin) || PinConfig.IsSecondControl(pin);
        register = valid ? LptPort.RegisterOf(pin) : 0;
        bit = valid ? (byte)(1 << PinConfig.PinBit(pin)) : (byte)0;
    }

    private void Run()
    {
        long freq = Stopwatch.Frequency;
        long stallTicks = freq / 1000;
        int version = int.MinValue, writes = int.MinValue;
        int lastDir = -1;
        long period = 1, pulseTicks = 0, setupTicks = 0;
        long next = Stopwatch.GetTimestamp();
        double spindleAcc = 0;
        var dirVal = new byte[4];
        var stepVal = new byte[4];

        while (_running)
        {
            if (version != _port.ConfigVersion)
            {
                version = _port.ConfigVersion;
                BuildPinMap();
                PinConfig c = _port.Config;
                period = Math.Max(1, (long)(freq / TickRate(c)));
                pulseTicks = c.PulseWidthTicks;
                setupTicks = c.DirSetupTicks;
                for (int r = 0; r < 4; r++) _port.WriteBits(r, _stepMask[r], _stepIdle[r]);
                lastDir = -1;
            }
            if (writes != _port.RegisterWrites)
            {
                // A whole register was written (e.g. all outputs off): the DIR bits are output again.
                writes = _port.RegisterWrites;
                lastDir = -1;
            }
            if (_flushRequested)
            {
                Volatile.Write(ref _tail, Volatile.Read(ref _head));
                _flushRequested = false;
            }

            long tail = _tail;
            bool haveFrame = tail < Volatile.Read(ref _head);
            double spindleRate = Volatile.Read(ref _spindleStepsPerTick);
            if (!haveFrame && spindleRate == 0.0)
            {
                // Idle: nothing to time, so the thread sleeps; an exhausted no-GC region is
                // restarted here, where its collection cannot delay a pulse.
                if (!SuppressNoGcRotation && _noGcWanted && !NoGcActive)
                    lock (_gcLock) { if (_noGcWanted) TryEnterNoGc(); }
                Thread.Sleep(1);
                next = Stopwatch.GetTimestamp();
                continue;
            }

            int frame = haveFrame ? _queue[tail % Capacity] : (lastDir < 0 ? 0 : (lastDir & 0x0F) << 4);
            int steps = frame & 0x0F;
            int dirs = (frame >> 4) & 0x0F;

            spindleAcc += spindleRate;
            if (spindleAcc >= 1.0 || spindleAcc <= -1.0)
            {
                bool neg = spindleAcc < 0;
                spindleAcc += neg ? 1.0 : -1.0;
                long count = _outputSteps[SpindleChannel], stopAt = Volatile.Read(ref _spindleStopAt);
                if (_spindleHasStop && (neg ? count <= stopAt : count >= stopAt))
                {
                    // Positioning move done: the channel stops on its target count.
                    Volatile.Write(ref _spindleStepsPerTick, 0.0);
                    spindleAcc = 0;
                    _spindleHasStop = false;
                }
                else
                {
                    steps |= 1 << SpindleChannel;
                    if (neg) dirs |= 1 << SpindleChannel;
                }
            }
            else if (lastDir >= 0)
            {
                dirs |= lastDir & (1 << SpindleChannel);
            }

            if (dirs != lastDir)
            {
                Array.Clear(dirVal);
                for (int ch = 0; ch < ChannelCount; ch++)
                {
                    // Dir pin high means the positive direction, unless inverted.
                    bool level = ((dirs >> ch) & 1) == 0;
                    if (level != _dirInv[ch]) dirVal[_dirReg[ch]] |= _dirBit[ch];
                }
                for (int r = 0; r < 4; r++) _port.WriteBits(r, _dirMask[r], dirVal[r]);
                lastDir = dirs;
                if (steps != 0) SpinUntil(Stopwatch.GetTimestamp() + setupTicks);
            }

            if (steps != 0)
            {
                Array.Copy(_stepIdle, stepVal, 4);
                for (int ch = 0; ch < ChannelCount; ch++)
                {
                    if (((steps >> ch) & 1) == 0) continue;
                    stepVal[_stepReg[ch]] ^= _stepBit[ch];
                    long d = ((dirs >> ch) & 1) != 0 ? -1 : 1;
                    Volatile.Write(ref _outputSteps[ch], _outputSteps[ch] + d);
                }
                for (int r = 0; r < 4; r++) _port.WriteBits(r, _stepMask[r], stepVal[r]);
                SpinUntil(Stopwatch.GetTimestamp() + pulseTicks);
                for (int r = 0; r < 4; r++) _port.WriteBits(r, _stepMask[r], _stepIdle[r]);

            }
            if (haveFrame) Volatile.Write(ref _tail, tail + 1);

            next += period;
            long now = Stopwatch.GetTimestamp();
            if (now - next > stallTicks)
            {
                Interlocked.Increment(ref _stallCount);
                next = now;
            }
            SpinUntil(next);
        }
    }

    /// <summary>Waits until a Stopwatch timestamp: sleeps while more than 2 ms remain, then spins.</summary>
    internal static void SpinUntil(long deadline)
    {
        long sleepMargin = Stopwatch.Frequency / 500;
        while (Stopwatch.GetTimestamp() + sleepMargin < deadline) Thread.Sleep(1);
        while (Stopwatch.GetTimestamp() < deadline) Thread.SpinWait(4);
    }

    public void Dispose()
    {
        Stop();
        NotifyRunFinished();
    }
}
