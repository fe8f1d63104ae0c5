using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CncController.Models;
using CncController.Services;

namespace CncController.Hardware;

/// <summary>
/// Mesa 7i96S Ethernet card driven over LBP16 (UDP port 27181).
/// An LBP16 command is a 16-bit little-endian word — bit 15 write, bit 14 address included,
/// bits 12..10 memory space, bits 9..8 transfer size (1 = 16 bit, 2 = 32 bit), bit 7 address
/// auto-increment, bits 6..0 transfer count — then the 16-bit address, then for writes the data.
/// Reads are answered with the read data only; writes are not answered.
/// Memory space 0 holds the hostmot2 registers (IDROM, StepGen, IOPort, QCount, PWM, watchdog),
/// space 7 the card's read-only info area (name, LBP16 and firmware version).
/// The stepgens run in velocity mode: after <see cref="SafeInitialize"/> a servo thread reads the
/// position accumulators, writes the step rates and pets the watchdog every cycle. Every rate
/// written goes through <see cref="DemoMode.ClampStepFrequency"/>.
/// </summary>
public sealed class Mesa7i96SController : ICncHardware
{
    private const int LbpPort = 27181;
    private const int Channels = 5;              // StepGen0..3 = X, Y, Z, A; StepGen4 = spindle
    private const int SpindleChannel = 4;
    private const uint Cookie = 0x55AACAFE;
    private const int TagWatchdog = 1, TagIoPort = 2, TagQCount = 3, TagStepGen = 4, TagPwm = 5;

    private Socket? _sock;
    private readonly object _io = new();

    // IDROM layout, read on Connect
    private double _clockHz = 100e6;
    private int _ioWidth, _portWidth, _stepGens;
    private uint[] _pinDesc = Array.Empty<uint>();
    private readonly Dictionary<int, (int Base, int Count, int RegStride, int InstStride, int Version)> _modules = new();
    private readonly uint[] _instStrides = new uint[2], _regStrides = new uint[2];
    private string _boardName = "";

    // Position accumulators (16.16 fixed point steps), unwrapped to 64 bit
    private readonly long[] _acc = new long[Channels];
    private readonly uint[] _lastAcc = new uint[Channels];
    private bool _accValid;

    // Servo thread state
    private Thread? _servo;
    private volatile bool _servoRun;
    private readonly object _motion = new();
    private readonly Axis[] _axes = Enumerable.Range(0, Channels).Select(_ => new Axis()).ToArray();
    private RunState? _run;
    private volatile bool _abortHoming;
    private (long Count, long Ticks)? _lastEnc;

    private enum Mode { Idle, Jog, Move }

    private sealed class Axis
    {
        public Mode Mode;
        public double Vel, TargetVel, Accel, MoveTarget, MoveSpeed;
        public Action<double>? Done;
    }

    private sealed class RunState
    {
        public required List<MotionSegment> Segs;
        public required double[] StartMm, Spm, StartSteps, PrevMm;
        public double Accel, Rapid, Timeout, S, V, DwellLeft;
        public double? Rpm;
        public long EncAt = -1;
        public short EncCount;
        public int Index = -1;
        public bool Paused;
        public readonly Stopwatch Clock = Stopwatch.StartNew();
        public long LastReport;
    }

    public ConnectionType ConnectionType => ConnectionType.Mesa7i96S;
    public bool IsConnected => _sock != null;
    /// <summary>With no live link the controller reports itself as simulated.</summary>
    public bool IsSimulated => !IsConnected;

    /// <summary>Status lines (connection, spindle diagnostics).</summary>
    public Action<string>? LineReceived { get; set; }
    /// <summary>Homing progress messages.</summary>
    public Action<string>? HomingStatus { get; set; }
    public int RunFeedOverridePct { get; set; } = 100;
    public int RunRapidOverridePct { get; set; } = 100;
    /// <summary>Spindle M3/M4/M5 met during a run: (on, clockwise, rpm).</summary>
    public Action<bool, bool, double>? RunSpindleAction { get; set; }
    /// <summary>Coolant M7/M8/M9 met during a run.</summary>
    public Action<bool>? RunCoolantAction { get; set; }
    /// <summary>Index of the segment a run has reached.</summary>
    public Action<int>? RunSegmentAdvanced { get; set; }
    /// <summary>Machine position (mm) during a run.</summary>
    public Action<double, double, double>? RunPositionChanged { get; set; }
    /// <summary>End of a run: true when every segment was executed.</summary>
    public Action<bool>? RunCompleted { get; set; }
    /// <summary>Spindle encoder counts per revolution for threading; 0 = threads run at their feed.</summary>
    public int ThreadingEncoderCpr { get; set; }

    // ══════════════════════════════════════════════════════════════════════
    //  LBP16
    // ══════════════════════════════════════════════════════════════════════

    private static void AddCmd(List<byte> p, bool write, int space, int size, int addr, int count)
    {
        int cmd = (write ? 0x8000 : 0) | 0x4000 | (space << 10) | ((size == 4 ? 2 : 1) << 8) | 0x80 | count;
        p.Add((byte)cmd); p.Add((byte)(cmd >> 8));
        p.Add((byte)addr); p.Add((byte)(addr >> 8));
    }

    private static void AddWrite32(List<byte> p, int addr, IReadOnlyList<uint> values)
    {
        AddCmd(p, true, 0, 4, addr, values.Count);
        foreach (var v in values) p.AddRange(BitConverter.GetBytes(v));
    }

    /// <summary>Sends one packet; returns the reply (replyLen bytes), an empty array when no reply
    /// is expected, or null on timeout/error.</summary>
    private byte[]? Transact(List<byte> packet, int replyLen)
    {
        lock (_io)
        {
            var s = _sock;
            if (s == null) return null;
            try
            {
                var buf = new byte[1500];
                while (s.Available > 0) s.Receive(buf);     // stale replies
                s.Send(packet.ToArray());
                if (replyLen == 0) return Array.Empty<byte>();
                int n = s.Receive(buf);
                return n == replyLen ? buf[..n] : null;
            }
            catch (SocketException) { return null; }
            catch (ObjectDisposedException) { return null; }
        }
    }

    private uint[]? Read32(int addr, int count)
    {
        var p = new List<byte>();
        AddCmd(p, false, 0, 4, addr, count);
        var r = Transact(p, count * 4);
        if (r == null) return null;
        var v = new uint[count];
        for (int i = 0; i < count; i++) v[i] = BitConverter.ToUInt32(r, i * 4);
        return v;
    }

    private bool Write32(int addr, params uint[] values)
    {
        var p = new List<byte>();
        AddWrite32(p, addr, values);
        return Transact(p, 0) != null;
    }

    private static ushort[]? ReadInfo(Socket s, int addr, int count)
    {
        var p = new List<byte>();
        AddCmd(p, false, 7, 2, addr, count);
        try
        {
            s.Send(p.ToArray());
            var buf = new byte[1500];
            int n = s.Receive(buf);
            if (n != count * 2) return null;
            var v = new ushort[count];
            for (int i = 0; i < count; i++) v[i] = BitConverter.ToUInt16(buf, i * 2);
            return v;
        }
        catch (SocketException) { return null; }
    }

    private static Socket Open(string ip, int timeoutMs)
    {
        var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
        { ReceiveTimeout = timeoutMs, SendTimeout = timeoutMs };
        s.Connect(new IPEndPoint(IPAddress.Parse(ip), LbpPort));
        return s;
    }

    private static string? ReadName(Socket s)
    {
        var w = ReadInfo(s, 0, 8);
        if (w == null) return null;
        var bytes = w.SelectMany(BitConverter.GetBytes).ToArray();
        return Encoding.ASCII.GetString(bytes).TrimEnd('\0', ' ');
    }

    /// <summary>Asks the card at <paramref name="ip"/> for its name; null when nothing answers
    /// within <paramref name="timeoutMs"/>.</summary>
    public static string? DetectCard(string ip, int timeoutMs)
    {
        using var s = Open(ip, timeoutMs);
        return ReadName(s);
    }

    // ══════════════════════════════════════════════════════════════════════
    //  Connection, IDROM, reports
    // ══════════════════════════════════════════════════════════════════════

    public bool Connect(string ip)
    {
        Disconnect();
        Socket s;
        try { s = Open(ip, 200); }
        catch (Exception ex) when (ex is SocketException or FormatException)
        {
            LineReceived?.Invoke("✖ Érvénytelen cím: " + ip);
            return false;
        }
        var name = ReadName(s);
        if (name == null)
        {
            s.Dispose();
            LineReceived?.Invoke($"✖ Nincs válasz: {ip} (UDP {LbpPort})");
            return false;
        }
        _sock = s;
        _boardName = name;
        _accValid = false;
        _lastEnc = null;
        if (!LoadIdrom())
        {
            Disconnect();
            LineReceived?.Invoke("✖ IDROM olvasás sikertelen: " + ip);
            return false;
        }
        LineReceived?.Invoke($"● Csatlakoztatva: {name} @ {ip}");
        return true;
    }

    public void Disconnect()
    {
        StopServo();
        lock (_io)
        {
            _sock?.Dispose();
            _sock = null;
        }
    }

    public void Dispose() => Disconnect();

    /// <summary>(LBP16 protocol version, firmware version) from the info area.</summary>
    public (int, int)? ReadVersions()
    {
        var s = _sock;
        if (s == null) return null;
        lock (_io)
        {
            var w = ReadInfo(s, 0x10, 2);
            return w == null ? null : (w[0], w[1]);
        }
    }

    private bool LoadIdrom()
    {
        var hdr = Read32(0x100, 4);
        if (hdr == null || hdr[0] != Cookie) return false;
        int idrom = (int)hdr[3];
        var id = Read32(idrom, 16);
        if (id == null) return false;
        _ioWidth = (int)id[8];
        _portWidth = (int)id[9];
        _clockHz = id[10];
        _instStrides[0] = id[12]; _instStrides[1] = id[13];
        _regStrides[0] = id[14]; _regStrides[1] = id[15];
        var mods = Read32(idrom + (int)id[1], 96);
        var pins = Read32(idrom + (int)id[2], Math.Clamp(_ioWidth, 1, 127));
        if (mods == null || pins == null) return false;
        _modules.Clear();
        for (int i = 0; i + 2 < mods.Length && (mods[i] & 0xFF) != 0; i += 3)
        {
            int tag = (int)(mods[i] & 0xFF);
            int strides = (int)(mods[i + 1] >> 24);
            _modules[tag] = ((int)(mods[i + 1] & 0xFFFF), (int)(mods[i] >> 24),
                (int)_regStrides[strides & 1], (int)_instStrides[(strides >> 4) & 1], (int)((mods[i] >> 8) & 0xFF));
        }
        _pinDesc = pins;
        _stepGens = _modules.TryGetValue(TagStepGen, out var sg) ? Math.Min(sg.Count, Channels) : 0;
        return true;
    }

    private int Reg(int tag, int reg, int inst = 0)
    {
        var m = _modules[tag];
        return m.Base + reg * m.RegStride + inst * m.InstStride;
    }

    private static string TagName(int tag) => tag switch
    {
        TagWatchdog => "Watchdog", TagIoPort => "IOPort", TagQCount => "Encoder",
        TagStepGen => "StepGen", TagPwm => "PWM", 0x80 => "LED", _ => $"Modul 0x{tag:X2}"
    };

    /// <summary>Reads the IDROM again and describes the card: name, clock, I/O and modules.</summary>
    public string? DiscoverIdrom()
    {
        if (!IsConnected || !LoadIdrom()) return null;
        var sb = new StringBuilder();
        sb.AppendLine($"Kártya: {_boardName}, órajel {_clockHz / 1e6:0.##} MHz");
        sb.AppendLine($"I/O: {_ioWidth} láb, {(_portWidth > 0 ? _ioWidth / _portWidth : 0)} port × {_portWidth}");
        foreach (var (tag, m) in _modules)
            sb.AppendLine($"{TagName(tag)}: {m.Count} db @ 0x{m.Base:X4} (v{m.Version})");
        return sb.ToString().TrimEnd();
    }

    /// <summary>Position, rate and mode of every stepgen.</summary>
    public string? ReadStepGenReport()
    {
        if (!IsConnected || _stepGens == 0) return null;
        var rate = Read32(Reg(TagStepGen, 0), _stepGens);
        var mode = Read32(Reg(TagStepGen, 2), _stepGens);
        var width = Read32(Reg(TagStepGen, 5), _stepGens);
        if (rate == null || mode == null || width == null || ReadAccumulators() == null) return null;
        var sb = new StringBuilder();
        for (int i = 0; i < _stepGens; i++)
            sb.AppendLine($"StepGen{i}: pozíció {Steps(i):0.00} lépés, {(int)rate[i] * _clockHz / 4294967296.0:0.#} Hz, " +
                          $"mód {mode[i]}, impulzus {width[i] / _clockHz * 1e6:0.#} µs");
        return sb.ToString().TrimEnd();
    }

    /// <summary>Every I/O pin with the module that owns it (from the IDROM pin descriptors).</summary>
    public string? ReadPinoutReport()
    {
        if (!IsConnected || _pinDesc.Length == 0) return null;
        var sb = new StringBuilder();
        for (int i = 0; i < _pinDesc.Length; i++)
        {
            uint d = _pinDesc[i];
            int secPin = (int)(d & 0xFF), secTag = (int)((d >> 8) & 0xFF), secUnit = (int)((d >> 16) & 0xFF);
            string func = secTag == 0 ? "GPIO"
                : $"{TagName(secTag)}{secUnit} láb {secPin & 0x7F}{((secPin & 0x80) != 0 ? " (ki)" : " (be)")}";
            sb.AppendLine($"GPIO{i:00} (port {i / Math.Max(1, _portWidth)}, bit {i % Math.Max(1, _portWidth)}): {func}");
        }
        return sb.ToString().TrimEnd();
    }

    // ══════════════════════════════════════════════════════════════════════
    //  GPIO, encoder, spindle
    // ══════════════════════════════════════════════════════════════════════

    private (int Port, int Bit)? Pin(int pin) =>
        pin < 0 || pin >= _ioWidth || _portWidth <= 0 || !_modules.ContainsKey(TagIoPort)
            ? null : (pin / _portWidth, pin % _portWidth);

    /// <summary>Level of a global GPIO pin; null when the pin doesn't exist or the card doesn't answer.</summary>
    public bool? ReadGpioInput(int pin)
    {
        if (!IsConnected || Pin(pin) is not { } p) return null;
        var v = Read32(Reg(TagIoPort, 0, p.Port), 1);
        return v == null ? null : (v[0] & (1u << p.Bit)) != 0;
    }

    /// <summary>Drives a global GPIO pin as output and reads the level back.</summary>
    public bool SetGpioOutput(int pin, bool level)
    {
        if (!IsConnected || Pin(pin) is not { } p) return false;
        lock (_motion)   // read-modify-write of the port's data and direction registers
        {
            var data = Read32(Reg(TagIoPort, 0, p.Port), 1);
            var ddr = Read32(Reg(TagIoPort, 1, p.Port), 1);
            if (data == null || ddr == null) return false;
            uint bit = 1u << p.Bit;
            Write32(Reg(TagIoPort, 0, p.Port), level ? data[0] | bit : data[0] & ~bit);
            Write32(Reg(TagIoPort, 1, p.Port), ddr[0] | bit);
        }
        return ReadGpioInput(pin) == level;
    }

    /// <summary>Live levels of encoder 0's A, B and index inputs.</summary>
    public (bool, bool, bool)? ReadEncoderChannels()
    {
        if (!IsConnected || !_modules.ContainsKey(TagQCount)) return null;
        var v = Read32(Reg(TagQCount, 2), 1);
        return v == null ? null : ((v[0] & 1) != 0, (v[0] & 2) != 0, (v[0] & 4) != 0);
    }

    /// <summary>Spindle speed from encoder 0's count change since the previous call
    /// (<paramref name="cpr"/> counts per revolution); null on the first call or without an answer.</summary>
    public double? ReadEncoderRpm(int cpr)
    {
        if (!IsConnected || cpr <= 0 || !_modules.ContainsKey(TagQCount)) return null;
        var v = Read32(Reg(TagQCount, 0), 1);
        if (v == null) return null;
        long now = Stopwatch.GetTimestamp();
        var last = _lastEnc;
        long count = last == null ? (short)v[0] : last.Value.Count + (short)((short)v[0] - (short)last.Value.Count);
        _lastEnc = (count, now);
        if (last == null) return null;
        double dt = (now - last.Value.Ticks) / (double)Stopwatch.Frequency;
        return dt <= 0 ? null : Math.Abs(count - last.Value.Count) / (double)cpr / dt * 60.0;
    }

    /// <summary>Spindle on/off in the configured mode: Relay (GPIO), Pwm (PWM gen 0 plus the
    /// enable pin) or StepDir (StepGen4 ramped at MesaSpindleAccelRpmPerSec).</summary>
    public bool SetSpindle(bool on, double rpm, bool invertDir, PinConfig cfg)
    {
        if (!IsConnected) return false;
        string mode = cfg.MesaSpindleMode?.Trim() ?? "Relay";
        rpm = Math.Clamp(rpm, 0, cfg.MesaSpindleMaxRpm > 0 ? cfg.MesaSpindleMaxRpm : rpm);
        bool ok = true;
        if (mode.Equals("Pwm", StringComparison.OrdinalIgnoreCase))
        {
            if (!_modules.ContainsKey(TagPwm)) return false;
            double duty = on && cfg.MesaSpindleMaxRpm > 0 ? rpm / cfg.MesaSpindleMaxRpm : 0;
            // 12-bit PWM: carrier = clock · rate / 2^16 / 2^12
            uint rate = (uint)Math.Clamp(cfg.MesaSpindlePwmHz * 65536.0 * 4096.0 / _clockHz, 1, 65535);
            // mode 3: 12-bit width
            ok = Write32(Reg(TagPwm, 2), rate) && Write32(Reg(TagPwm, 1), 3u)
                 && Write32(Reg(TagPwm, 0), (uint)Math.Round(duty * 4095) << 16) && Write32(Reg(TagPwm, 4), 1u);
        }
        else if (mode.Equals("StepDir", StringComparison.OrdinalIgnoreCase))
        {
            if (!_servoRun || _stepGens <= SpindleChannel) return false;
            double spr = cfg.MesaSpindleStepsPerRev > 0 ? cfg.MesaSpindleStepsPerRev : 200;
            lock (_motion)
            {
                var a = _axes[SpindleChannel];
                a.Mode = Mode.Jog;
                a.TargetVel = on ? (invertDir ? -1 : 1) * rpm / 60.0 * spr : 0;
                a.Accel = cfg.MesaSpindleAccelRpmPerSec > 0 ? cfg.MesaSpindleAccelRpmPerSec / 60.0 * spr : double.PositiveInfinity;
            }
        }
        else if (cfg.MesaSpindlePin < 0) return false;
        if (cfg.MesaSpindlePin >= 0) ok &= SetGpioOutput(cfg.MesaSpindlePin, on);
        LineReceived?.Invoke($"Orsó diag: {mode}, {(on ? "BE" : "KI")}, {rpm:F0} RPM{(invertDir ? ", fordított irány" : "")}{(ok ? "" : " — hiba")}");
        return ok;
    }

    /// <summary>Stops the StepDir spindle (StepGen4) at once.</summary>
    public void SpindleStepDirStop()
    {
        lock (_motion)
        {
            var a = _axes[SpindleChannel];
            a.Mode = Mode.Idle; a.Vel = a.TargetVel = 0;
        }
        if (IsConnected && _stepGens > SpindleChannel) Write32(Reg(TagStepGen, 0, SpindleChannel), 0u);
    }

    // ══════════════════════════════════════════════════════════════════════
    //  Safe init and the servo thread
    // ══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Stops every stepgen, sets step/dir timing, arms the watchdog (<paramref name="watchdogMs"/>)
    /// and starts the servo thread. Returns a report whose first line holds ✔ on success.
    /// </summary>
    public string? SafeInitialize(double watchdogMs, double clockHz)
    {
        if (!IsConnected || _stepGens == 0 || !_modules.ContainsKey(TagWatchdog)) return null;
        StopServo();
        if (clockHz > 0 && _clockHz <= 0) _clockHz = clockHz;
        uint us(double v) => (uint)Math.Round(v * _clockHz / 1e6);
        var zeros = new uint[_stepGens];
        bool ok = Write32(Reg(TagStepGen, 0), zeros)
                  && Write32(Reg(TagStepGen, 2), zeros)                                   // step/dir
                  && Write32(Reg(TagStepGen, 3), Enumerable.Repeat(us(10), _stepGens).ToArray())
                  && Write32(Reg(TagStepGen, 4), Enumerable.Repeat(us(10), _stepGens).ToArray())
                  && Write32(Reg(TagStepGen, 5), Enumerable.Repeat(us(5), _stepGens).ToArray())
                  && Write32(Reg(TagStepGen, 6), Enumerable.Repeat(us(5), _stepGens).ToArray())
                  && Write32(Reg(TagWatchdog, 0), (uint)(watchdogMs * _clockHz / 1000.0))
                  && Write32(Reg(TagWatchdog, 1), 0u)
                  && Write32(Reg(TagWatchdog, 2), 0x5A5A5A5Au);
        var rates = Read32(Reg(TagStepGen, 0), _stepGens);
        var wd = Read32(Reg(TagWatchdog, 1), 1);
        _accValid = false;
        if (!ok || rates == null || rates.Any(r => r != 0) || wd == null || (wd[0] & 1) != 0 || ReadAccumulators() == null)
            return "✖ Biztonságos inicializálás sikertelen (StepGen / watchdog visszaolvasás).";
        lock (_motion)
            foreach (var a in _axes) { a.Mode = Mode.Idle; a.Vel = a.TargetVel = 0; }
        _servoRun = true;
        _servo = new Thread(ServoLoop) { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = "Mesa_Servo" };
        _servo.Start();
        return $"✔ Biztonságos inicializálás kész: {_stepGens} StepGen leállítva, step/dir időzítés beállítva, " +
               $"watchdog {watchdogMs:0} ms élesítve.";
    }

    private void StopServo()
    {
        _servoRun = false;
        var t = _servo;
        if (t != null && t != Thread.CurrentThread) t.Join(1000);
        _servo = null;
        EndRun(false);
        lock (_motion)
            foreach (var a in _axes) { a.Mode = Mode.Idle; a.Vel = a.TargetVel = 0; a.Done = null; }
        if (IsConnected && _stepGens > 0) Write32(Reg(TagStepGen, 0), new uint[_stepGens]);
    }

    /// <summary>Reads every stepgen accumulator and extends it to 64 bit; null without an answer.</summary>
    private long[]? ReadAccumulators()
    {
        if (_stepGens == 0) return null;
        var v = Read32(Reg(TagStepGen, 1), _stepGens);
        if (v == null) return null;
        lock (_acc)
        {
            for (int i = 0; i < _stepGens; i++)
            {
                _acc[i] = _accValid ? _acc[i] + (int)(v[i] - _lastAcc[i]) : (int)v[i];
                _lastAcc[i] = v[i];
            }
            _accValid = true;
            return (long[])_acc.Clone();
        }
    }

    private double Steps(int ch) { lock (_acc) return _acc[ch] / 65536.0; }

    private void ServoLoop()
    {
        var sw = Stopwatch.StartNew();
        double last = 0;
        var rates = new double[_stepGens];
        while (_servoRun)
        {
            Thread.Sleep(1);
            double now = sw.Elapsed.TotalSeconds, dt = Math.Clamp(now - last, 0.0005, 0.05);
            last = now;
            var acc = ReadAccumulators();
            if (acc == null) continue;
            var pos = acc.Select(a => a / 65536.0).ToArray();
            List<(Action<double>, double)>? done = null;
            lock (_motion)
            {
                for (int i = 0; i < _stepGens; i++)
                {
                    var a = _axes[i];
                    if (a.Mode == Mode.Jog)
                    {
                        double dv = a.Accel * dt;
                        a.Vel = Math.Abs(a.TargetVel - a.Vel) <= dv ? a.TargetVel : a.Vel + Math.Sign(a.TargetVel - a.Vel) * dv;
                        if (a.Vel == 0 && a.TargetVel == 0) a.Mode = Mode.Idle;
                    }
                    else if (a.Mode == Mode.Move)
                    {
                        double rem = a.MoveTarget - pos[i];
                        // Done only once slow, so that the step the card makes before the zero
                        // rate arrives stays well under half a step.
                        if (Math.Abs(rem) < 0.5 && Math.Abs(a.Vel) <= 200)
                        {
                            a.Mode = Mode.Idle; a.Vel = 0;
                            if (a.Done != null) (done ??= new()).Add((a.Done, pos[i]));
                            a.Done = null;
                        }
                        else
                        {
                            double v = Math.Min(a.MoveSpeed, Math.Abs(a.Vel) + a.Accel * dt);
                            v = Math.Min(v, Math.Sqrt(2 * a.Accel * Math.Abs(rem)));
                            v = Math.Min(v, 0.5 * Math.Abs(rem) / dt);
                            a.Vel = Math.Sign(rem) * v;
                        }
                    }
                    rates[i] = a.Mode == Mode.Idle ? 0 : a.Vel;
                }
                if (_run != null) StepRun(_run, pos, rates, dt);
            }
            var p = new List<byte>();
            AddWrite32(p, Reg(TagStepGen, 0), rates.Select(RateWord).ToArray());
            AddWrite32(p, Reg(TagWatchdog, 2), new[] { 0x5A5A5A5Au });
            Transact(p, 0);
            if (done != null) foreach (var (cb, at) in done) cb(at);
        }
    }

    /// <summary>Step rate (steps/s, signed) → StepGen rate register, through the demo ceiling.</summary>
    private uint RateWord(double stepsPerSec)
    {
        double hz = DemoMode.ClampStepFrequency(Math.Abs(stepsPerSec)) * Math.Sign(stepsPerSec);
        return (uint)(int)Math.Round(hz * 4294967296.0 / _clockHz);
    }

    // ══════════════════════════════════════════════════════════════════════
    //  Jog, move, homing
    // ══════════════════════════════════════════════════════════════════════

    private bool Ready(int axis) => IsConnected && _servoRun && _run == null && axis >= 0 && axis < _stepGens;

    /// <summary>Single-axis jog at <paramref name="stepsPerSec"/> (signed) until <see cref="JogStop"/>.</summary>
    public bool JogStart(int axis, double stepsPerSec, double clockHz)
    {
        if (!Ready(axis)) return false;
        lock (_motion)
        {
            var a = _axes[axis];
            a.Mode = Mode.Jog; a.TargetVel = stepsPerSec; a.Accel = double.PositiveInfinity;
        }
        return true;
    }

    /// <summary>Stops every axis jog at once.</summary>
    public void JogStop()
    {
        lock (_motion)
            for (int i = 0; i < _stepGens; i++)
                if (_axes[i].Mode == Mode.Jog) { _axes[i].Mode = Mode.Idle; _axes[i].Vel = _axes[i].TargetVel = 0; }
    }

    /// <summary>Jogs several axes at once (axis → signed steps/s), ramped at <paramref name="accel"/> steps/s².</summary>
    public bool JogAxes(Dictionary<int, double> velocities, double accel, double clockHz)
    {
        if (!IsConnected || !_servoRun || _run != null) return false;
        lock (_motion)
            foreach (var (axis, v) in velocities)
            {
                if (axis < 0 || axis >= Math.Min(_stepGens, SpindleChannel)) continue;
                var a = _axes[axis];
                if (a.Mode == Mode.Move) continue;
                a.Mode = Mode.Jog; a.TargetVel = v; a.Accel = accel > 0 ? accel : double.PositiveInfinity;
            }
        return true;
    }

    /// <summary>Ramps every jogging axis down to rest.</summary>
    public void JogAxesStop()
    {
        lock (_motion)
            for (int i = 0; i < SpindleChannel; i++)
                if (_axes[i].Mode == Mode.Jog) _axes[i].TargetVel = 0;
    }

    /// <summary>Relative move of <paramref name="steps"/> on one axis; <paramref name="done"/> gets the
    /// position reached.</summary>
    public bool MoveSteps(int axis, double steps, double stepsPerSec, double accel, double clockHz, Action<double>? done)
    {
        if (!Ready(axis) || stepsPerSec <= 0 || accel <= 0) return false;
        double from = Steps(axis);
        lock (_motion)
        {
            var a = _axes[axis];
            a.Mode = Mode.Move; a.MoveTarget = from + steps; a.MoveSpeed = stepsPerSec; a.Accel = accel;
            a.Vel = 0; a.Done = done;
        }
        return true;
    }

    /// <summary>Stops moves, jogs and a running program at once.</summary>
    public void MoveStop()
    {
        lock (_motion)
        {
            for (int i = 0; i < _stepGens; i++)
            {
                var a = _axes[i];
                a.Mode = Mode.Idle; a.Vel = a.TargetVel = 0; a.Done = null;
            }
        }
        EndRun(false);
        if (IsConnected && _stepGens > 0)
            Write32(Reg(TagStepGen, 0), new uint[_stepGens]);
    }

    /// <summary>Position of a stepgen in steps; null without an answer.</summary>
    public double? ReadPosition(int axis)
    {
        if (!IsConnected || axis < 0 || axis >= _stepGens) return null;
        if (!_servoRun && ReadAccumulators() == null) return null;
        return Steps(axis);
    }

    public void AbortHoming() => _abortHoming = true;

    /// <summary>
    /// Homes one axis on a GPIO switch: fast search toward it (<paramref name="dir"/>), back off
    /// until released plus <paramref name="overTravel"/> steps, then a slow search. Returns the
    /// step position where the switch closed, or null on abort, timeout or no switch within
    /// <paramref name="searchDist"/> steps.
    /// </summary>
    public double? HomeAxis(int axis, int pin, int dir, bool invert, double fastVel, double slowVel,
                            double overTravel, double searchDist, double accel, CancellationToken ct, double clockHz)
    {
        if (!Ready(axis)) return null;
        _abortHoming = false;
        bool? Switch() => ReadGpioInput(pin) is { } l ? l ^ invert : null;
        bool Cancelled() => _abortHoming || ct.IsCancellationRequested || !_servoRun;
        char name = "XYZAS"[axis];

        double? Search(double vel, bool until)
        {
            double start = Steps(axis);
            lock (_motion)
            {
                var a = _axes[axis];
                a.Mode = Mode.Jog; a.TargetVel = vel; a.Accel = accel > 0 ? accel : double.PositiveInfinity;
            }
            try
            {
                while (!Cancelled())
                {
                    var s = Switch();
                    if (s == null) return null;
                    if (s.Value == until) return Steps(axis);
                    if (Math.Abs(Steps(axis) - start) > searchDist) return null;
                    Thread.Sleep(1);
                }
                return null;
            }
            finally
            {
                lock (_motion) _axes[axis].TargetVel = 0;
                Settle();
            }
        }

        bool Settle()
        {
            var sw = Stopwatch.StartNew();
            while (!Cancelled() && sw.ElapsedMilliseconds < 10000)
            {
                lock (_motion) if (_axes[axis].Mode == Mode.Idle) return true;
                Thread.Sleep(2);
            }
            return false;
        }

        HomingStatus?.Invoke($"Home {name}: gyors keresés (GPIO{pin})");
        if (Switch() != true && Search(dir * Math.Abs(fastVel), true) == null) return Fail();
        HomingStatus?.Invoke($"Home {name}: elengedés");
        if (Search(-dir * Math.Abs(slowVel), false) == null) return Fail();
        if (!MoveSteps(axis, -dir * Math.Abs(overTravel), Math.Abs(slowVel), accel, clockHz, null) || !Settle()) return Fail();
        HomingStatus?.Invoke($"Home {name}: lassú keresés");
        var home = Search(dir * Math.Abs(slowVel), true);
        if (home == null) return Fail();
        HomingStatus?.Invoke($"Home {name}: kész");
        return home;

        double? Fail()
        {
            HomingStatus?.Invoke(Cancelled() ? $"Home {name}: megszakítva" : $"✖ Home {name}: kapcsoló nem található");
            return null;
        }
    }

    // ══════════════════════════════════════════════════════════════════════
    //  Program run
    // ══════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Runs planned segments (mm, speeds in mm/s) on X/Y/Z from (startX, startY, startZ) in the
    /// servo thread; progress and the end go out through the Run* callbacks. False when the card
    /// isn't initialized or already busy.
    /// </summary>
    public bool RunSegments(List<MotionSegment> segments, double startX, double startY, double startZ,
                            double stepsPerMmX, double stepsPerMmY, double stepsPerMmZ,
                            double accelMmPerSec2, double rapidFeedRate, double timeoutMs)
    {
        if (!IsConnected || !_servoRun || _stepGens < 3 || _run != null) return false;
        var start = new[] { startX, startY, startZ };
        lock (_motion)
        {
            for (int i = 0; i < 3; i++) { _axes[i].Mode = Mode.Idle; _axes[i].Vel = _axes[i].TargetVel = 0; }
            _run = new RunState
            {
                Segs = segments, StartMm = start, PrevMm = (double[])start.Clone(),
                Spm = new[] { stepsPerMmX, stepsPerMmY, stepsPerMmZ },
                StartSteps = new[] { Steps(0), Steps(1), Steps(2) },
                Accel = accelMmPerSec2 > 0 ? accelMmPerSec2 : 100, Rapid = rapidFeedRate / 60.0, Timeout = timeoutMs,
            };
        }
        return true;
    }

    public void PauseRun() { lock (_motion) if (_run != null) _run.Paused = true; }

    public void ResumeRun() { lock (_motion) if (_run != null) _run.Paused = false; }

    private void EndRun(bool success)
    {
        lock (_motion)
        {
            if (_run == null) return;
            _run = null;
        }
        RunCompleted?.Invoke(success);
    }

    private double[] RunMm(RunState r, double[] pos) =>
        Enumerable.Range(0, 3).Select(i => r.Spm[i] > 0 ? r.StartMm[i] + (pos[i] - r.StartSteps[i]) / r.Spm[i] : r.StartMm[i]).ToArray();

    /// <summary>One servo cycle of a run (under the motion lock): advance along the path, write the
    /// X/Y/Z rates that take the axes to the commanded point by the next cycle.</summary>
    private void StepRun(RunState r, double[] pos, double[] rates, double dt)
    {
        if (r.Clock.ElapsedMilliseconds > r.Timeout) { Finish(false); return; }
        while (r.Index < 0 || (r.Index < r.Segs.Count && IsDone(r)))
        {
            r.Index++; r.S = 0; r.DwellLeft = 0;
            if (r.Index >= r.Segs.Count) break;
            var next = r.Segs[r.Index];
            RunSegmentAdvanced?.Invoke(r.Index);
            if (next.SpindleOn.HasValue) RunSpindleAction?.Invoke(next.SpindleOn.Value, next.SpindleCW, next.SpindleRpm);
            if (next.CoolantOn.HasValue) RunCoolantAction?.Invoke(next.CoolantOn.Value);
            r.DwellLeft = next.DwellSeconds;
        }
        double[] cmd = r.PrevMm, vel = new double[3];
        if (r.Index >= r.Segs.Count)
        {
            var mm = RunMm(r, pos);
            if (Enumerable.Range(0, 3).All(i => Math.Abs((cmd[i] - mm[i]) * r.Spm[i]) < 0.5))
            {
                for (int i = 0; i < 3; i++) rates[i] = 0;
                RunPositionChanged?.Invoke(mm[0], mm[1], mm[2]);
                Finish(true);
                return;
            }
        }
        else if (r.DwellLeft > 0)
        {
            if (!r.Paused) r.DwellLeft -= dt;
        }
        else if (!r.Segs[r.Index].IsMCommand)
        {
            var seg = r.Segs[r.Index];
            double[] d = { seg.X - r.PrevMm[0], seg.Y - r.PrevMm[1], seg.Z - r.PrevMm[2] };
            double len = Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]);
            double vmax = seg.MaxSpeed > 0 ? seg.MaxSpeed : (seg.IsRapid ? r.Rapid : seg.FeedRate / 60.0);
            vmax *= (seg.IsRapid ? RunRapidOverridePct : RunFeedOverridePct) / 100.0;
            if (seg.IsThreading && seg.ThreadPitch > 0 && SpindleRpm(r) is { } rpm)
                vmax = seg.ThreadPitch * rpm / 60.0;
            double v = r.Paused ? Math.Max(0, r.V - r.Accel * dt) : Math.Min(vmax, r.V + r.Accel * dt);
            r.V = Math.Min(v, Math.Sqrt(seg.ExitSpeed * seg.ExitSpeed + 2 * r.Accel * Math.Max(0, len - r.S)));
            r.S = Math.Min(len, r.S + r.V * dt);
            cmd = Enumerable.Range(0, 3).Select(i => r.PrevMm[i] + d[i] * r.S / len).ToArray();
            if (r.S < len) vel = d.Select(c => c / len * r.V).ToArray();
            else r.PrevMm = new[] { seg.X, seg.Y, seg.Z };
        }
        // Path velocity fed forward, plus the following error closed in ~5 ms (at most half of it
        // per cycle, so that slow cycles don't overshoot).
        double gain = Math.Min(200.0, 0.5 / dt);
        for (int i = 0; i < 3; i++)
        {
            double target = r.StartSteps[i] + (cmd[i] - r.StartMm[i]) * r.Spm[i];
            rates[i] = vel[i] * r.Spm[i] + (target - pos[i]) * gain;
        }
        if (r.Clock.ElapsedMilliseconds - r.LastReport >= 50)
        {
            r.LastReport = r.Clock.ElapsedMilliseconds;
            var mm = RunMm(r, pos);
            RunPositionChanged?.Invoke(mm[0], mm[1], mm[2]);
        }

        void Finish(bool ok)
        {
            _run = null;
            ThreadPool.QueueUserWorkItem(_ => RunCompleted?.Invoke(ok));
        }
    }

    /// <summary>A segment is done once its end became the previous point (M-command segments carry
    /// no motion) and any dwell ran out.</summary>
    private static bool IsDone(RunState r)
    {
        var seg = r.Segs[r.Index];
        return r.DwellLeft <= 0 &&
               (seg.IsMCommand || (r.PrevMm[0] == seg.X && r.PrevMm[1] == seg.Y && r.PrevMm[2] == seg.Z));
    }

    /// <summary>Spindle speed for threading from encoder 0, measured over at least 100 ms;
    /// null while <see cref="ThreadingEncoderCpr"/> is 0 or before the first measurement.</summary>
    private double? SpindleRpm(RunState r)
    {
        if (ThreadingEncoderCpr <= 0 || !_modules.ContainsKey(TagQCount)) return null;
        long now = r.Clock.ElapsedMilliseconds;
        if (r.EncAt < 0 || now - r.EncAt >= 100)
        {
            var v = Read32(Reg(TagQCount, 0), 1);
            if (v != null)
            {
                short c = (short)v[0];
                if (r.EncAt >= 0) r.Rpm = Math.Abs((short)(c - r.EncCount)) / (double)ThreadingEncoderCpr / ((now - r.EncAt) / 1000.0) * 60.0;
                r.EncCount = c; r.EncAt = now;
            }
        }
        return r.Rpm;
    }
}
