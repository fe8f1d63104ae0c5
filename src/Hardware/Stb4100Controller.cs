using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using CncController.Localization;
using CncController.Models;
using CncController.Services;
using HidSharp;

namespace CncController.Hardware;

/// <summary>
/// STB4100 / RNR ECO MOTION 2.0 USB motion card, driven over USB HID through HidSharp.
///
/// The card is found by enumerating the HID devices and matching the product name (STB4100, RNR,
/// ECO MOTION). No wire specification is at hand, so the framing is the plain one written here.
/// Every OUT report is padded with zeros to the device's maximum output report length:
/// <list type="bullet">
/// <item>Motion frame: [0]=0x03, [1]=0x04 (per-axis delta frame), [2..9] = X, Y, Z, A step counts of
/// this frame (uint16 little-endian), [10] = direction bits (bit i set = axis i runs negative),
/// [11] = frame sequence number. The card spreads a frame's steps over one frame period.</item>
/// <item>Pace: [0]=0x0E, [1..4] = step rate ceiling in steps/s (uint32 little-endian) the card holds
/// each axis under. Normal runs send it at MaxStepHz, the pace probe per level; Mach3-style runs,
/// the delta probe and the capture replay send none.</item>
/// <item>State: [0]=0x02, [1] = 0x00 stop (queue dropped, motion disarmed) or 0x01 run (armed).
/// SendStateChangeSequence sends stop, then run.</item>
/// <item>IN report from the card: [0]=0x01, [1] = inputs I1..I4 in bits 0..3.</item>
/// </list>
/// The card returns no position: the steps are counted from the frames written (DrainStepsSent).
/// Jogs and normal runs send a frame every JogFrameIntervalMs, Mach3-style runs every 5 ms. Every
/// step rate stays under MaxStepHz, which passes DemoMode.ClampStepFrequency.
/// </summary>
public sealed class Stb4100Controller : ICncHardware
{
    /// <summary>What DetectCard found: product name, "VID:PID" in hex, serial number.</summary>
    public sealed record CardInfo(string Product, string VidPid, string SerialNumber);

    private const byte MotionReportId = 0x03;
    private const byte MotionSubCmd = 0x04;
    private const byte PaceReportId = 0x0E;
    private const byte StateReportId = 0x02;
    private const byte InputReportId = 0x01;
    private const int MinReportLength = 16;
    private const int FrameMs = 4;
    private const int Mach3FrameMs = 5;
    private static readonly string[] CardNames = { "STB4100", "RNR", "ECO MOTION" };

    private HidStream? _stream;
    private int _reportLength = 65;
    private readonly object _writeLock = new();
    private Thread? _readThread;
    private volatile bool _connected;
    private volatile bool _monitoring;
    private volatile byte _lastInput;
    private byte[]? _lastReport;
    private byte _seq;

    private readonly long[] _sent = new long[4];
    private readonly long[] _pos = new long[4];
    private long _nextFrame;

    private readonly object _jogLock = new();
    private Thread? _jogThread;
    private volatile bool _jogActive;
    private readonly float[] _jogDelta = new float[4];
    private float _jogTop, _jogSpeed;
    private readonly int[] _stepRemain = new int[4];
    private Action? _stepDone;

    private Thread? _runThread;
    private CancellationTokenSource? _runCts;
    private volatile bool _running;
    private volatile bool _paused;
    private double _maxStepHz = DemoMode.ClampStepFrequency(99500.0);
    private double _v;
    private double _spindleRpm;

    public ConnectionType ConnectionType => ConnectionType.Stb4100;
    /// <summary>With no card open the program runs simulated.</summary>
    public bool IsSimulated => !_connected;
    public bool IsConnected => _connected;
    /// <summary>True while changed IN reports are logged as "[STB4100] IN ..." lines.</summary>
    public bool IsMonitoring => _monitoring;
    /// <summary>Input byte of the last IN report (I1..I4 in bits 0..3).</summary>
    public byte LastInputByte => _lastInput;
    /// <summary>Status and log lines; "[STB4100]" lines belong to the report log, other bracketed
    /// tags ([DELTAPROBE], [PACECEIL], [WRITEBENCH]) go to cnc_log.txt.</summary>
    public Action<string>? LineReceived { get; set; }
    /// <summary>Called with the input byte when it changes.</summary>
    public Action<byte>? InputsChanged { get; set; }

    /// <summary>Frame period of jogs and normal runs, ms.</summary>
    public int JogFrameIntervalMs => FrameMs;
    /// <summary>Jog ramp: how much the per-frame delta of the fastest axis grows each frame.</summary>
    public float JogAccelStepsPerFramePerFrame { get; set; } = 1f;

    /// <summary>Feed override in percent for feed moves of a run, read live.</summary>
    public int FeedOverridePct { get; set; } = 100;
    public double RunAccelMmPerSec2 { get; set; } = 100.0;
    /// <summary>G0 feed (mm/min) of a run when a segment carries no planned speed.</summary>
    public double RapidFeedRate { get; set; } = 1500.0;
    /// <summary>Step rate ceiling per axis (Hz); the demo ceiling applies.</summary>
    public double MaxStepHz
    {
        get => _maxStepHz;
        set => _maxStepHz = DemoMode.ClampStepFrequency(value);
    }

    /// <summary>M3/M4/M5/S of a run: (on, clockwise, rpm).</summary>
    public Action<bool, bool, double>? RunSpindleAction { get; set; }
    /// <summary>M7/M8/M9 of a run.</summary>
    public Action<bool>? RunCoolantAction { get; set; }
    /// <summary>T word of a run.</summary>
    public Action<int>? RunToolChangeAction { get; set; }
    /// <summary>Macro M code of a run: (M code, requested tool); called on the run thread.</summary>
    public Action<int, int>? RunMacroAction { get; set; }
    /// <summary>Index of the segment a run starts on.</summary>
    public Action<int>? RunSegmentAdvanced { get; set; }
    /// <summary>End of a run or diagnostic: true when it ran to its end.</summary>
    public Action<bool>? RunCompleted { get; set; }

    public bool IsRunning => _running;
    public bool IsRunPaused => _paused;
    public bool IsRunCancellationRequested => _runCts?.IsCancellationRequested == true;

    /// <summary>Largest per-axis step count of one delta-probe frame.</summary>
    public int DeltaProbeStepsPerFrameCap { get; set; } = 2;
    /// <summary>The delta probe sends no pace report, as Mach3 does not.</summary>
    public string DeltaProbePaceMode => "nincs 0x0E";

    // ---- Detection and connection ----

    /// <summary>The first HID device whose product name is the card's; null when none is plugged in.</summary>
    public static CardInfo? DetectCard()
    {
        var dev = FindCard();
        if (dev == null) return null;
        string serial;
        try { serial = dev.GetSerialNumber() ?? ""; } catch { serial = "?"; }
        return new CardInfo(ProductName(dev), $"{dev.VendorID:X4}:{dev.ProductID:X4}", serial);
    }

    private static HidDevice? FindCard()
    {
        foreach (var dev in DeviceList.Local.GetHidDevices())
        {
            string name = ProductName(dev);
            if (CardNames.Any(n => name.Contains(n, StringComparison.OrdinalIgnoreCase))) return dev;
        }
        return null;
    }

    private static string ProductName(HidDevice dev)
    {
        try { return dev.GetProductName() ?? ""; } catch { return ""; }
    }

    /// <summary>Opens the card and starts reading its IN reports; false when no card is found.</summary>
    public bool Connect()
    {
        if (_connected) return true;
        try
        {
            var dev = FindCard();
            if (dev == null)
            {
                Say(Loc.Get("Cs_AzSTB4100RNRECOMOTION"));
                return false;
            }
            if (!dev.TryOpen(out HidStream stream))
            {
                Say(Loc.Format("Cs_KapcsolodasiHiba", dev.DevicePath));
                return false;
            }
            stream.ReadTimeout = 100;
            stream.WriteTimeout = 1000;
            _stream = stream;
            _reportLength = Math.Max(MinReportLength, dev.GetMaxOutputReportLength());
            _connected = true;
            _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "STB4100_Read" };
            _readThread.Start();
            Say($"✔ STB4100 csatlakoztatva: {ProductName(dev)} ({dev.VendorID:X4}:{dev.ProductID:X4})");
            return true;
        }
        catch (Exception ex)
        {
            Say(Loc.Format("Cs_KapcsolodasiHiba", ex.Message));
            return false;
        }
    }

    /// <summary>Stops motion and closes the card.</summary>
    public void Disconnect()
    {
        StopRun();
        StopJog();
        if (_runThread != null && _runThread != Thread.CurrentThread) _runThread.Join(1000);
        _monitoring = false;
        _connected = false;
        var stream = _stream;
        _stream = null;
        try { stream?.Dispose(); } catch { }
        _readThread?.Join(500);
        _readThread = null;
    }

    public void Dispose() => Disconnect();

    private void ReadLoop()
    {
        var stream = _stream;
        if (stream == null) return;
        var buf = new byte[Math.Max(2, stream.Device.GetMaxInputReportLength())];
        while (_connected)
        {
            int n;
            try { n = stream.Read(buf, 0, buf.Length); }
            catch (TimeoutException) { continue; }
            catch (Exception ex)
            {
                if (_connected)
                {
                    _connected = false;
                    Say("✖ STB4100 kapcsolat megszakadt: " + ex.Message);
                }
                return;
            }
            if (n >= 2 && buf[0] == InputReportId && buf[1] != _lastInput)
            {
                _lastInput = buf[1];
                InputsChanged?.Invoke(buf[1]);
            }
            if (_monitoring && (_lastReport == null || !buf.AsSpan(0, n).SequenceEqual(_lastReport)))
            {
                _lastReport = buf.AsSpan(0, n).ToArray();
                Say("[STB4100] IN " + BitConverter.ToString(_lastReport).Replace('-', ' '));
            }
        }
    }

    /// <summary>Starts logging the changed IN reports; false when the card is not connected.</summary>
    public bool StartReportMonitor()
    {
        if (!_connected) return false;
        _lastReport = null;
        _monitoring = true;
        Say("[STB4100] Report figyelés indul (csak olvasás).");
        return true;
    }

    public void StopReportMonitor()
    {
        if (!_monitoring) return;
        _monitoring = false;
        Say("[STB4100] Report figyelés leállítva.");
    }

    /// <summary>Re-arms the card (after connect, homing, E-stop release): stop, then run.</summary>
    public void SendStateChangeSequence()
    {
        Write(EncodeState(0x00));
        Thread.Sleep(10);
        Write(EncodeState(0x01));
        Say("[STB4100] State-change szekvencia elküldve (stop → run).");
    }

    /// <summary>Signed steps written per axis since the last call; the counters restart at 0.</summary>
    public void DrainStepsSent(out long x, out long y, out long z, out long a)
    {
        x = Interlocked.Exchange(ref _sent[0], 0);
        y = Interlocked.Exchange(ref _sent[1], 0);
        z = Interlocked.Exchange(ref _sent[2], 0);
        a = Interlocked.Exchange(ref _sent[3], 0);
    }

    // ---- Reports ----

    /// <summary>A motion frame: per-axis step counts (X, Y, Z, A) and direction bits.</summary>
    private static byte[] EncodeMotionFrame(int[] steps, byte seq, int length)
    {
        var r = new byte[Math.Max(MinReportLength, length)];
        r[0] = MotionReportId;
        r[1] = MotionSubCmd;
        for (int i = 0; i < 4; i++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(2 + 2 * i), (ushort)Math.Min(Math.Abs(steps[i]), ushort.MaxValue));
            if (steps[i] < 0) r[10] |= (byte)(1 << i);
        }
        r[11] = seq;
        return r;
    }

    private byte[] EncodePace(double stepsPerSec)
    {
        var r = new byte[_reportLength];
        r[0] = PaceReportId;
        BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(1), (uint)Math.Max(0, stepsPerSec));
        return r;
    }

    private byte[] EncodeState(byte state)
    {
        var r = new byte[_reportLength];
        r[0] = StateReportId;
        r[1] = state;
        return r;
    }

    private void Write(byte[] report)
    {
        var stream = _stream;
        if (!_connected || stream == null) throw new InvalidOperationException("Az STB4100 nincs csatlakoztatva.");
        lock (_writeLock) stream.Write(report);
    }

    /// <summary>Writes one motion frame and counts its steps.</summary>
    private void SendFrame(int[] d)
    {
        for (int i = 0; i < 4; i++) d[i] = Math.Clamp(d[i], -ushort.MaxValue, ushort.MaxValue);
        Write(EncodeMotionFrame(d, _seq++, _reportLength));
        for (int i = 0; i < 4; i++)
        {
            if (d[i] == 0) continue;
            Interlocked.Add(ref _sent[i], d[i]);
            _pos[i] += d[i];
        }
    }

    /// <summary>Waits for the next frame slot; after a stalled write the clock restarts instead of bursting.</summary>
    private void WaitFrame(int frameMs)
    {
        long period = frameMs * Stopwatch.Frequency / 1000;
        _nextFrame += period;
        long now;
        while ((now = Stopwatch.GetTimestamp()) < _nextFrame)
        {
            if ((_nextFrame - now) * 1000 / Stopwatch.Frequency >= 2) Thread.Sleep(1);
            else Thread.SpinWait(50);
        }
        if (now - _nextFrame > period) _nextFrame = now;
    }

    private int StepCapPerFrame(int frameMs) => Math.Max(1, (int)(_maxStepHz * frameMs / 1000.0));

    private void Say(string msg) => LineReceived?.Invoke(msg);

    // ---- Jog ----

    /// <summary>Continuous jog: per-frame step deltas per axis (sign = direction). The fastest axis
    /// starts at startDelta (full speed when omitted) and ramps by JogAccelStepsPerFramePerFrame.</summary>
    public void StartJog(float dx, float dy, float dz, float da = 0f, float? startDelta = null)
    {
        if (!_connected || _running) return;
        float top = Math.Max(Math.Max(Math.Abs(dx), Math.Abs(dy)), Math.Max(Math.Abs(dz), Math.Abs(da)));
        float scale = top > StepCapPerFrame(FrameMs) ? StepCapPerFrame(FrameMs) / top : 1f;
        lock (_jogLock)
        {
            _jogDelta[0] = dx * scale; _jogDelta[1] = dy * scale; _jogDelta[2] = dz * scale; _jogDelta[3] = da * scale;
            _jogTop = top * scale;
            _jogSpeed = startDelta.HasValue ? Math.Min(Math.Abs(startDelta.Value), _jogTop) : _jogTop;
            EnsureJogThread();
        }
    }

    /// <summary>Step jog: sends the given steps per axis at the step ceiling, then calls done.</summary>
    public void StepJog(int sx, int sy, int sz, int sa, Action? done)
    {
        if (!_connected || _running) return;
        lock (_jogLock)
        {
            _stepRemain[0] += sx; _stepRemain[1] += sy; _stepRemain[2] += sz; _stepRemain[3] += sa;
            _stepDone = done;
            EnsureJogThread();
        }
    }

    /// <summary>Stops the jog at once: no further frame is sent.</summary>
    public void StopJog()
    {
        Thread? t;
        lock (_jogLock)
        {
            _jogActive = false;
            _jogTop = 0;
            Array.Clear(_jogDelta);
            Array.Clear(_stepRemain);
            _stepDone = null;
            t = _jogThread;
        }
        if (t != null && t != Thread.CurrentThread) t.Join(500);
    }

    private void EnsureJogThread()
    {
        if (_jogActive) return;
        _jogActive = true;
        _jogThread = new Thread(JogLoop) { IsBackground = true, Name = "STB4100_Jog" };
        _jogThread.Start();
    }

    private void JogLoop()
    {
        var acc = new double[4];
        var d = new int[4];
        _nextFrame = Stopwatch.GetTimestamp();
        try
        {
            while (true)
            {
                Action? done = null;
                lock (_jogLock)
                {
                    if (!_jogActive || !_connected) return;
                    float accel = JogAccelStepsPerFramePerFrame;
                    _jogSpeed = accel > 0 ? Math.Min(_jogTop, _jogSpeed + accel) : _jogTop;
                    float k = _jogTop > 0 ? _jogSpeed / _jogTop : 0f;
                    int cap = StepCapPerFrame(FrameMs);
                    bool idle = _jogTop <= 0;
                    for (int i = 0; i < 4; i++)
                    {
                        acc[i] += _jogDelta[i] * k;
                        d[i] = (int)Math.Truncate(acc[i]);
                        acc[i] -= d[i];
                        int n = Math.Clamp(_stepRemain[i], -cap, cap);
                        d[i] += n;
                        _stepRemain[i] -= n;
                        if (_stepRemain[i] != 0) idle = false;
                    }
                    if (idle)
                    {
                        // Nothing left after this frame: the thread ends and the step jog is done.
                        _jogActive = false;
                        done = _stepDone;
                        _stepDone = null;
                    }
                }
                if (d.Any(v => v != 0)) SendFrame(d);
                if (done != null) { done(); return; }
                if (!_jogActive) return;
                WaitFrame(FrameMs);
            }
        }
        catch (Exception ex)
        {
            lock (_jogLock) _jogActive = false;
            Say("✖ STB4100 jog hiba: " + ex.Message);
        }
    }

    // ---- Runs ----

    /// <summary>Runs planned segments from the given position: trapezoid speed per segment (entry
    /// speed carried, MaxSpeed × feed override, braking to ExitSpeed), one frame every
    /// JogFrameIntervalMs, after a pace report at MaxStepHz. rapidFeed null: RapidFeedRate.</summary>
    public void StartRun(IReadOnlyList<MotionSegment> segments, double startX, double startY, double startZ,
        double spmX, double spmY, double spmZ, float? rapidFeed)
    {
        var segs = segments.ToList();
        double rapid = rapidFeed ?? RapidFeedRate;
        StartWorker("STB4100_Run", ct =>
        {
            Write(EncodePace(_maxStepHz));
            return RunSegments(segs, new[] { startX, startY, startZ }, new[] { spmX, spmY, spmZ }, rapid, FrameMs, false, ct);
        });
    }

    /// <summary>The Mach3 model of a run: no pace report, a frame every 5 ms, the minor axes split
    /// against the dominant axis of each segment (Bresenham).</summary>
    public void StartMach3StyleRun(IReadOnlyList<MotionSegment> segments, double startX, double startY, double startZ,
        double spmX, double spmY, double spmZ, float rapidFeed)
    {
        var segs = segments.ToList();
        StartWorker("STB4100_Mach3Run", ct =>
            RunSegments(segs, new[] { startX, startY, startZ }, new[] { spmX, spmY, spmZ }, rapidFeed, Mach3FrameMs, true, ct));
    }

    /// <summary>Holds the run: the path speed ramps down to 0 and waits for ResumeRun.</summary>
    public void PauseRun() => _paused = true;

    public void ResumeRun() => _paused = false;

    /// <summary>Ends the run or diagnostic; RunCompleted(false) follows from its thread.</summary>
    public void StopRun()
    {
        _runCts?.Cancel();
        _paused = false;
    }

    /// <summary>A stand-alone straight move on the calling thread (macro moves during a run), from
    /// the given position; returns the steps sent per axis.</summary>
    public void MoveLinearBlocking(double fromX, double fromY, double fromZ, double toX, double toY, double toZ,
        double feedMmPerMin, bool isRapid, double spmX, double spmY, double spmZ, CancellationToken ct,
        out long stepsX, out long stepsY, out long stepsZ)
    {
        var spm = new[] { spmX, spmY, spmZ };
        var from = new[] { fromX, fromY, fromZ };
        for (int i = 0; i < 3; i++) _pos[i] = (long)Math.Round(from[i] * spm[i]);
        long x0 = _pos[0], y0 = _pos[1], z0 = _pos[2];
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _runCts?.Token ?? CancellationToken.None);
        _v = 0;
        _nextFrame = Stopwatch.GetTimestamp();
        Move(from, new[] { toX, toY, toZ }, Math.Max(feedMmPerMin, 1.0) / 60.0, 0.0, isRapid, spm, FrameMs, false,
            linked.Token, null, int.MaxValue);
        _v = 0;
        stepsX = _pos[0] - x0; stepsY = _pos[1] - y0; stepsZ = _pos[2] - z0;
    }

    private void StartWorker(string name, Func<CancellationToken, bool> body)
    {
        if (_running)
        {
            Say("[STB4100] Már fut egy mozgás — előbb állítsd le.");
            return;
        }
        StopJog();
        var cts = new CancellationTokenSource();
        _runCts = cts;
        _paused = false;
        _running = true;
        _runThread = new Thread(() =>
        {
            bool ok = false;
            try { ok = body(cts.Token) && !cts.IsCancellationRequested; }
            catch (Exception ex) { Say("✖ STB4100 futás hiba: " + ex.Message); }
            _running = false;
            _paused = false;
            RunCompleted?.Invoke(ok);
        }) { IsBackground = true, Name = name };
        _runThread.Start();
    }

    private static bool NeedsRest(MotionSegment s) =>
        s.IsMCommand || s.DwellSeconds > 0 || s.MacroMCode > 0 || s.ToolChangeRequested > 0
        || s.SpindleOn.HasValue || s.CoolantOn.HasValue;

    private bool RunSegments(List<MotionSegment> segs, double[] start, double[] spm, double rapidFeed, int frameMs,
        bool bresenham, CancellationToken ct, FrameStats? stats = null, int frameCap = int.MaxValue)
    {
        for (int i = 0; i < 3; i++) _pos[i] = (long)Math.Round(start[i] * spm[i]);
        var cur = (double[])start.Clone();
        _v = 0;
        _nextFrame = Stopwatch.GetTimestamp();
        for (int si = 0; si < segs.Count; si++)
        {
            if (ct.IsCancellationRequested) return false;
            var seg = segs[si];
            RunSegmentAdvanced?.Invoke(si);
            if (!SegmentActions(seg, ct)) return false;
            if (seg.MacroMCode > 0)
                for (int i = 0; i < 3; i++) cur[i] = _pos[i] / spm[i];

            bool stopAtEnd = si == segs.Count - 1 || NeedsRest(segs[si + 1]);
            double nominal = seg.MaxSpeed > 0 ? seg.MaxSpeed : (seg.IsRapid ? rapidFeed : seg.FeedRate) / 60.0;
            if (nominal <= 0) nominal = 1.0;
            double exit = stopAtEnd ? 0.0 : Math.Max(0.0, seg.ExitSpeed);
            var to = new[] { seg.X, seg.Y, seg.Z };
            if (!Move(cur, to, nominal, exit, seg.IsRapid, spm, frameMs, bresenham, ct, stats, frameCap)) return false;
            cur = to;
        }
        return true;
    }

    private bool SegmentActions(MotionSegment seg, CancellationToken ct)
    {
        if (seg.ToolChangeRequested > 0) RunToolChangeAction?.Invoke(seg.ToolChangeRequested);
        if (seg.SpindleRpm > 0) _spindleRpm = seg.SpindleRpm;
        if (seg.SpindleOn.HasValue) RunSpindleAction?.Invoke(seg.SpindleOn.Value, seg.SpindleCW, _spindleRpm);
        if (seg.CoolantOn.HasValue) RunCoolantAction?.Invoke(seg.CoolantOn.Value);
        if (seg.MacroMCode > 0) RunMacroAction?.Invoke(seg.MacroMCode, seg.MacroToolRequested);
        if (seg.DwellSeconds > 0 && ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(seg.DwellSeconds))) return false;
        _nextFrame = Stopwatch.GetTimestamp();
        return !ct.IsCancellationRequested;
    }

    /// <summary>Streams one straight move from the current step position (_pos) to "to" (mm).
    /// False when cancelled.</summary>
    private bool Move(double[] from, double[] to, double nominal, double exitSpeed, bool isRapid, double[] spm,
        int frameMs, bool bresenham, CancellationToken ct, FrameStats? stats, int frameCap)
    {
        var delta = new double[3];
        for (int i = 0; i < 3; i++) delta[i] = to[i] - from[i];
        double len = Math.Sqrt(delta[0] * delta[0] + delta[1] * delta[1] + delta[2] * delta[2]);
        var startSteps = new long[3];
        var endSteps = new long[3];
        for (int i = 0; i < 3; i++)
        {
            startSteps[i] = _pos[i];
            endSteps[i] = (long)Math.Round(to[i] * spm[i]);
        }
        if (len < 1e-9 && endSteps.SequenceEqual(startSteps)) return true;

        double dt = frameMs / 1000.0;
        int capSteps = Math.Min(frameCap, StepCapPerFrame(frameMs));
        double cap = double.MaxValue;
        for (int i = 0; i < 3; i++)
        {
            double share = len > 0 ? Math.Abs(delta[i]) / len : 0;
            if (share > 1e-9) cap = Math.Min(cap, capSteps / (spm[i] * share * dt));
        }
        double accel = Math.Max(1.0, RunAccelMmPerSec2);
        int dom = 0;
        for (int i = 1; i < 3; i++)
            if (Math.Abs(endSteps[i] - startSteps[i]) > Math.Abs(endSteps[dom] - startSteps[dom])) dom = i;
        long domTotal = Math.Abs(endSteps[dom] - startSteps[dom]);

        var d = new int[4];
        double s = 0;
        while (true)
        {
            if (ct.IsCancellationRequested) return false;
            double cruise = Math.Min(cap, isRapid ? nominal : nominal * FeedOverridePct / 100.0);
            bool hold = _paused;
            double exitV = Math.Min(exitSpeed, cruise);
            double limit = hold ? 0.0 : Math.Min(cruise, Math.Sqrt(exitV * exitV + 2.0 * accel * Math.Max(0.0, len - s)));
            _v = _v < limit ? Math.Min(_v + accel * dt, limit) : hold ? Math.Max(_v - accel * dt, 0.0) : limit;
            // A move never stalls short of its end: it creeps at one accel step when braking reaches 0.
            if (!hold && _v <= 0) _v = Math.Min(accel * dt, Math.Max(cruise, 1e-6));
            if (_v <= 0)
            {
                // Paused and stopped: no frame until ResumeRun.
                WaitFrame(frameMs);
                continue;
            }
            s = len > 0 ? Math.Min(len, s + _v * dt) : len;
            double f = len > 0 ? s / len : 1.0;

            bool atEnd = true;
            long domDone = domTotal == 0 ? 0 : (long)Math.Round(domTotal * f);
            for (int i = 0; i < 3; i++)
            {
                long target;
                if (bresenham && domTotal > 0)
                {
                    long total = endSteps[i] - startSteps[i];
                    target = startSteps[i] + Math.Sign(total) * ((Math.Abs(total) * domDone + domTotal / 2) / domTotal);
                }
                else target = f >= 1.0 ? endSteps[i] : (long)Math.Round((from[i] + delta[i] * f) * spm[i]);
                d[i] = (int)Math.Clamp(target - _pos[i], -capSteps, capSteps);
                if (_pos[i] + d[i] != endSteps[i]) atEnd = false;
            }
            d[3] = 0;
            SendFrame(d);
            stats?.Add(d);
            if (atEnd) return true;
            WaitFrame(frameMs);
        }
    }

    // ---- Diagnostics ----

    /// <summary>Mach3-style delta probe: a 45° diagonal of sizeMm, then a quarter circle back to the
    /// start, in many small per-axis delta frames of at most ±DeltaProbeStepsPerFrameCap steps; logs a
    /// [DELTAPROBE] line with the frame count, the share of idle frames and the mean ratio of the
    /// minor to the dominant axis delta.</summary>
    public void StartPerAxisDeltaProbe(double sizeMm, double feedMmPerMin, double spm)
    {
        int cap = Math.Max(1, DeltaProbeStepsPerFrameCap);
        double a = sizeMm / Math.Sqrt(2.0), v = feedMmPerMin / 60.0;
        var path = new List<MotionSegment> { new() { X = a, Y = a, FeedRate = feedMmPerMin, MaxSpeed = v } };
        const int chords = 32;
        for (int k = 1; k <= chords; k++)
        {
            // Centre (a, 0), radius a: from 90° at (a, a) to 180° at the start.
            double ang = Math.PI / 2 + Math.PI / 2 * k / chords;
            path.Add(new MotionSegment
            {
                X = k == chords ? 0 : a + a * Math.Cos(ang), Y = k == chords ? 0 : a * Math.Sin(ang),
                FeedRate = feedMmPerMin, MaxSpeed = v, ExitSpeed = k == chords ? 0 : v,
            });
        }
        StartWorker("STB4100_DeltaProbe", ct =>
        {
            var stats = new FrameStats();
            bool ok = RunSegments(path, new double[3], new[] { spm, spm, 1.0 }, feedMmPerMin, Mach3FrameMs, true, ct, stats, cap);
            Say(string.Format(CultureInfo.InvariantCulture,
                "[DELTAPROBE] size={0}mm feed={1} deltaCap={2} frames={3} idleFrac={4:F3} avgSecDomRatio={5:F3}{6}",
                sizeMm, feedMmPerMin, cap, stats.Frames, stats.IdleFraction, stats.MeanRatio, ok ? "" : " (megszakítva)"));
            return ok;
        });
    }

    /// <summary>Pace ceiling: for each commanded rate (demo ceiling applied) a pace report, then X
    /// driven forth and back for 0.5 s each at that rate in 5 ms frames; the rate reached
    /// (sent / elapsed) is logged as [PACECEIL]. The first level below 0.9 of its command ends the
    /// probe: the last full level is the card's ceiling.</summary>
    public void StartPaceCeilingProbe(double[] stepsPerSec, double spm)
    {
        var levels = stepsPerSec.ToArray();
        StartWorker("STB4100_PaceCeil", ct =>
        {
            double ceiling = 0;
            int frames = 500 / Mach3FrameMs;
            foreach (double requested in levels)
            {
                double rate = DemoMode.ClampStepFrequency(requested);
                int perFrame = Math.Clamp((int)Math.Round(rate * Mach3FrameMs / 1000.0), 1, ushort.MaxValue);
                Write(EncodePace(rate));
                long sent = 0;
                var sw = Stopwatch.StartNew();
                _nextFrame = Stopwatch.GetTimestamp();
                for (int dir = 1; dir >= -1; dir -= 2)
                    for (int f = 0; f < frames; f++)
                    {
                        if (ct.IsCancellationRequested) return false;
                        SendFrame(new[] { dir * perFrame, 0, 0, 0 });
                        sent += perFrame;
                        WaitFrame(Mach3FrameMs);
                    }
                double actual = sent / Math.Max(1e-6, sw.Elapsed.TotalSeconds);
                double ratio = actual / (perFrame * 1000.0 / Mach3FrameMs);
                Say(string.Format(CultureInfo.InvariantCulture,
                    "[PACECEIL] cmd={0:F0} step/s (kért {1:F0}), sent={2}, elapsed={3:F0} ms, actual={4:F0} step/s = {5:F0} mm/min, ratio={6:F2}",
                    rate, requested, sent, sw.Elapsed.TotalMilliseconds, actual, actual / spm * 60.0, ratio));
                if (ratio < 0.9) break;
                ceiling = rate;
            }
            Write(EncodePace(_maxStepHz));
            Say(string.Format(CultureInfo.InvariantCulture, "[PACECEIL] plafon ≈ {0:F0} step/s", ceiling));
            return true;
        });
    }

    /// <summary>HID write cost: the given number of idle frames (nothing moves) written back to
    /// back, each write timed alone; logs a [WRITEBENCH] line.</summary>
    public void StartWriteBenchmark(int frames)
    {
        StartWorker("STB4100_WriteBench", ct =>
        {
            double min = double.MaxValue, max = 0, sum = 0;
            int n = 0;
            var idle = new int[4];
            for (; n < frames && !ct.IsCancellationRequested; n++)
            {
                long t0 = Stopwatch.GetTimestamp();
                SendFrame(idle);
                double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
                min = Math.Min(min, ms); max = Math.Max(max, ms); sum += ms;
            }
            Say(string.Format(CultureInfo.InvariantCulture, "[WRITEBENCH] frames={0}, avg={1:F3} ms, min={2:F3} ms, max={3:F3} ms",
                n, n > 0 ? sum / n : 0, n > 0 ? min : 0, max));
            return n == frames;
        });
    }

    /// <summary>Replays the 0x03 motion OUT reports of a Mach3 USB capture verbatim at 5 ms, with no
    /// pace report. The capture is text: each line whose last run of hex byte tokens (separated by
    /// spaces or commas, "0x" allowed) starts with 03 is one report; time stamps and other words on
    /// the line are skipped. The replayed steps are not counted. A missing file throws here.</summary>
    public void StartMach3CaptureReplay(string capturePath)
    {
        var reports = new List<byte[]>();
        foreach (var line in System.IO.File.ReadAllLines(capturePath))
        {
            List<byte> run = new(), cur = new();
            foreach (var tok in line.Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = tok.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? tok[2..] : tok;
                if (t.Length == 2 && byte.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b))
                    cur.Add(b);
                else if (cur.Count > 0)
                    (run, cur) = (cur, new List<byte>());
            }
            if (cur.Count > 0) run = cur;
            if (run.Count >= 2 && run[0] == MotionReportId)
            {
                var r = new byte[_reportLength];
                run.Take(_reportLength).ToArray().CopyTo(r, 0);
                reports.Add(r);
            }
        }
        Say($"[STB4100] Mach3 replay: {reports.Count} db 0x03 report a fájlban.");
        StartWorker("STB4100_Mach3Replay", ct =>
        {
            _nextFrame = Stopwatch.GetTimestamp();
            int sent = 0;
            foreach (var r in reports)
            {
                if (ct.IsCancellationRequested) return false;
                Write(r);
                sent++;
                WaitFrame(Mach3FrameMs);
            }
            Say($"[STB4100] Mach3 replay kész: {sent} report elküldve.");
            return true;
        });
    }

    /// <summary>Frame counts of the delta probe.</summary>
    private sealed class FrameStats
    {
        public long Frames, Idle, RatioCount;
        public double RatioSum;
        public double IdleFraction => Frames > 0 ? (double)Idle / Frames : 0;
        public double MeanRatio => RatioCount > 0 ? RatioSum / RatioCount : 0;

        public void Add(int[] d)
        {
            Frames++;
            int ax = Math.Abs(d[0]), ay = Math.Abs(d[1]);
            int dom = Math.Max(ax, ay);
            if (dom == 0 && d[2] == 0) { Idle++; return; }
            if (dom == 0) return;
            RatioSum += (double)Math.Min(ax, ay) / dom;
            RatioCount++;
        }
    }
}
