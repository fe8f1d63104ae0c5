/*
 * Talks to a GRBL controller over a serial port. Connect opens the port, pulses DTR and waits for
 * a greeting line containing "Grbl", sending a Ctrl-X reset if none arrives, then starts a
 * background read thread. ReadLoop is the only reader after connection. It classifies each line,
 * bumps a shared reply counter for ok, error, alarm and reboot lines, and parses status reports
 * and coordinate-offset lines into the fields behind the properties and callbacks. Senders either
 * wait for that counter to move (SendLine) or stream by character counting and then call
 * WaitAllAck, with ResetCounters zeroing the counters first. Single real-time bytes (query, hold,
 * resume, overrides, jog cancel) bypass both the line lock and the counters.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Threading;
using CncController.Models;

namespace CncController.Hardware;

/// <summary>
/// GRBL V1.1h 控制器。
/// GRBL_01_serial_framing.md §1-3: 字符计数法 + DTR 复位 + 实时 I/O Override
/// </summary>
public sealed class GrblController : ICncHardware, IDisposable
{
    /// <summary>
    /// ParseStatus maps each state word of a status report onto these values, folding the Hold:n
    /// and Door:n substates into Hold and Door; any other word becomes Unknown.
    /// </summary>
    public enum GrblState
    {
        Unknown = 0,
        Idle = 1,
        Run = 2,
        Hold = 3,
        Jog = 4,
        Alarm = 5,
        Door = 6,
        Check = 7,
        Home = 8,
        Sleep = 9
    }

    // ── 串口 ──────────────────────────────────────────────────────────────────
    private SerialPort? _serial;
    /// <summary>
    /// Started by Connect only after a greeting is seen; Disconnect joins it for at most 500 ms.
    /// </summary>
    private Thread? _readThread;
    /// <summary>
    /// Serializes whole-line writes from SendLine, SendLineAsync and Jog so two lines never
    /// interleave on the wire; real-time single bytes are written without it.
    /// </summary>
    private readonly object _sendLock = new();
    /// <summary>
    /// Lets Dispose run Disconnect only once.
    /// </summary>
    private volatile bool _disposed;

    // ── GRBL 状态 ─────────────────────────────────────────────────────────────
    private volatile GrblState _state = GrblState.Unknown;
    /// <summary>
    /// Filled from MPos, or rebuilt as WPos plus the stored WCO when a report carries WPos instead.
    /// </summary>
    private double _mx, _my, _mz;       // 机器坐标 MPos
    private double _wx, _wy, _wz;       // 工件坐标 WPos
    /// <summary>
    /// Kept between reports, so a report with MPos but no WCO still yields a work position from the
    /// last known offset.
    /// </summary>
    private double _wcoX, _wcoY, _wcoZ; // 工件坐标系偏移 WCO
    private double _feedRate, _spindleSpeed;
    /// <summary>
    /// Percentages starting at 100; overwritten by each Ov: field and by StepOverride.
    /// </summary>
    private int _feedOv = 100, _rapidOv = 100, _spindleOv = 100;
    /// <summary>
    /// Incremented once per parsed status report so a poller can tell that a fresh report arrived.
    /// </summary>
    private volatile int _posVersion;

    // ── 连接/通信 ─────────────────────────────────────────────────────────────
    private volatile bool _connected;
    /// <summary>
    /// Set by ReadLoop when a greeting arrives after connection and cleared by SoftReset;
    /// WaitForBanner polls it.
    /// </summary>
    private volatile bool _bannerReceived;
    private readonly ConcurrentQueue<string> _responseQueue = new();
    private readonly BlockingCollection<string> _lineQueue = new(new ConcurrentQueue<string>());

    // ── 流控计数器 (GRBL_01_serial_framing.md §1.1) ──────────────────────────
    private volatile int _okCount;
    /// <summary>
    /// Lines written by SendLineAsync since the last ResetCounters.
    /// </summary>
    private volatile int _sentCount;
    // Byte counts of the SendLineAsync lines still awaiting a reply, oldest first; GRBL's serial
    // receive buffer holds RxBufferSize bytes.
    private readonly Queue<int> _sentLengths = new();
    /// <summary>
    /// Receive-buffer size in bytes that SendLineAsync's character counting keeps within.
    /// </summary>
    private const int RxBufferSize = 128;
    /// <summary>
    /// Text of the last error:, ALARM: or reset line; ResetCounters clears it.
    /// </summary>
    private string _lastError = "";
    /// <summary>
    /// Set by the read thread on error, alarm or reboot, and cleared by SendLine before each write.
    /// </summary>
    private volatile bool _errorReceived;

    public ConnectionType ConnectionType => ConnectionType.Grbl;
    /// <summary>
    /// Only the negation of the connection flag; no simulation runs in this class.
    /// </summary>
    public bool IsSimulated => !_connected;

    public bool IsConnected => _connected;
    public GrblState State => _state;
    public double MachineX => _mx;
    public double MachineY => _my;
    public double MachineZ => _mz;
    public double WorkX => _wx;
    public double WorkY => _wy;
    public double WorkZ => _wz;
    public double FeedRate => _feedRate;
    public double SpindleRpm => _spindleSpeed;
    public int FeedOverride => _feedOv;
    public int RapidOverride => _rapidOv;
    public int SpindleOverride => _spindleOv;
    public int PosVersion => _posVersion;
    public bool ErrorReceived => _errorReceived;
    public string LastError => _lastError;

    // ── 事件 ──────────────────────────────────────────────────────────────────
    public Action<string>? LineReceived { get; set; }
    /// <summary>
    /// Like LineReceived, this is raised on the read thread, and only when the state actually
    /// changes.
    /// </summary>
    public Action<GrblState>? StateChanged { get; set; }
    /// <summary>$#查询解析出的坐标系数据: (G代码编号 54~59, X, Y, Z)</summary>
    public Action<int, double, double, double>? CoordReceived { get; set; }

    // ══════════════════════════════════════════════════════════════════════════
    //  连接 & 初始化序列 (GRBL_01_serial_framing.md §3.1)
    // ══════════════════════════════════════════════════════════════════════════

    public bool Connect(string portName, int baudRate)
    {
        // Closes any previous port and stops its reader first, so a repeated Connect starts from a
        // clean state.
        Disconnect();
        try
        {
            // 8N1 with DTR and RTS low. The 500 ms ReadTimeout makes ReadLine return regularly, so
            // the greeting loops can check their deadlines and ReadLoop can re-check _connected.
            _serial = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = 500,
                WriteTimeout = 1000,
                DtrEnable = false,
                RtsEnable = false,
                NewLine = "\n",
                Encoding = Encoding.ASCII
            };
            _serial.Open();

            // DTR 复位: 法拉第电机启动电流尖峰可能导致Arduino誤触发DTR复位
            // A port with no modem lines (a Linux pseudo-terminal) refuses DTR; it is then not pulsed.
            try
            {
                // High-low-high with 50 ms gaps; on boards wired for auto-reset this restarts the
                // controller so it prints its greeting.
                _serial.DtrEnable = true;
                Thread.Sleep(50);
                _serial.DtrEnable = false;
                Thread.Sleep(50);
                _serial.DtrEnable = true;
            }
            catch (System.IO.IOException) { }

            // 清空缓冲
            _serial.DiscardInBuffer();
            // Drops bytes buffered before this point in either direction, so the wait below reads
            // only what arrives from now on.
            _serial.DiscardOutBuffer();

            // 等待开机banner: "Grbl 1.1h ['$' for help]"
            var sw = Stopwatch.StartNew();
            // First wait, up to 5 s. Each non-empty line goes to LineReceived, and the first line
            // containing "Grbl" (case-insensitive) ends the wait.
            string banner = "";
            while (sw.ElapsedMilliseconds < 5000)
            {
                try
                {
                    var line = _serial.ReadLine().TrimEnd('\r', '\n', ' ');
                    if (string.IsNullOrEmpty(line)) continue;
                    LineReceived?.Invoke(line);
                    if (line.Contains("Grbl", StringComparison.OrdinalIgnoreCase))
                    { banner = line; break; }
                }
                catch (TimeoutException) { }
            }

            // No greeting after the DTR pulse.
            if (string.IsNullOrEmpty(banner))
            {
                // 尝试发送soft reset触发banner
                _serial.DiscardInBuffer();
                // Fallback used when the DTR pulse produced no greeting. Input received during the
                // 1.5 s pause is kept, so the 3 s wait that follows still sees the greeting.
                _serial.Write(new byte[] { 0x18 }, 0, 1); // Ctrl-X soft reset
                Thread.Sleep(1500);

                // Second wait, 3 s. Worst case before giving up is about 5 + 1.5 + 3 = 9.5 s, plus
                // up to 500 ms per loop, because a ReadLine already in progress can run past the
                // deadline.
                sw.Restart();
                while (sw.ElapsedMilliseconds < 3000)
                {
                    try
                    {
                        var line = _serial.ReadLine().TrimEnd('\r', '\n', ' ');
                        if (string.IsNullOrEmpty(line)) continue;
                        LineReceived?.Invoke(line);
                        if (line.Contains("Grbl", StringComparison.OrdinalIgnoreCase))
                        { banner = line; break; }
                    }
                    catch (TimeoutException) { }
                }
            }

            // Both attempts failed, so the port is closed and released and a later Connect can
            // reopen it.
            if (string.IsNullOrEmpty(banner))
            {
                _serial.Close();
                _serial.Dispose();
                _serial = null;
                return false;
            }

            // _connected must be true before the thread starts, because ReadLoop exits at once
            // when it is false. The greeting consumed here does not set _bannerReceived.
            _connected = true;
            _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "GRBL_Read" };
            _readThread.Start();

            // 0.2s精确延时 (GRBL_01_serial_framing.md §3.1 步骤④)
            Thread.Sleep(200);
            return true;
        }
        catch
        {
            // Any exception while opening or configuring ends here: the port is released and
            // nothing has been started.
            _serial?.Dispose();
            _serial = null;
            return false;
        }
    }

    /// <summary>
    /// Clears _connected first, so ReadLoop and the wait loops in SendLine and SendLineAsync exit.
    /// The join waits at most 500 ms, about one ReadTimeout. The state returns to Unknown without
    /// raising StateChanged.
    /// </summary>
    public void Disconnect()
    {
        _connected = false;
        try { _serial?.Close(); } catch { }
        _serial?.Dispose();
        _serial = null;
        _readThread?.Join(500);
        _readThread = null;
        _state = GrblState.Unknown;
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  读取线程: GRBL_01_serial_framing.md §2-1
    // ══════════════════════════════════════════════════════════════════════════

    private void ReadLoop()
    {
        while (_connected && _serial != null)
        {
            // Exceptions thrown inside the callbacks also land in the catches below. Timeouts are
            // ignored, port or I/O failures mark the link down and end the thread, and anything
            // else pauses 10 ms and keeps reading.
            try
            {
                // 检查串口是否仍然打开
                if (!_serial.IsOpen) { _connected = false; break; }

                // Blocks for up to ReadTimeout; the resulting TimeoutException is swallowed, so
                // the loop re-checks _connected about every 500 ms while idle.
                var line = _serial.ReadLine().TrimEnd('\r', '\n', ' ');
                if (string.IsNullOrEmpty(line)) continue;

                // Every non-empty line, including ok and status reports, is forwarded before it is
                // classified. Lines matching no branch below, such as [MSG:...], are only
                // forwarded.
                LineReceived?.Invoke(line);

                // 流控: "ok" / "error:N" 递增计数器 (GRBL_01_serial_framing.md §1.1)
                if (line == "ok")
                {
                    Interlocked.Increment(ref _okCount);
                }
                else if (line.StartsWith("error:"))
                {
                    _lastError = line;
                    _errorReceived = true;
                    // An error line still counts as a reply, so a waiting sender is released and
                    // then sees _errorReceived.
                    Interlocked.Increment(ref _okCount);
                    // 不设置报警状态，由调用方决定处理方式
                }
                // 状态报告 "<Idle|MPos:...|FS:...>"
                else if (line.StartsWith("<") && line.EndsWith(">"))
                {
                    // A line framed by < and > is a status report, normally the answer to
                    // QueryStatus.
                    ParseStatus(line);
                }
                else if (line.StartsWith("ALARM:"))
                {
                    // The state changes and the event fires only on the transition into Alarm. The
                    // alarm also counts as a reply, which ends any SendLine wait.
                    var oldState = _state;
                    _state = GrblState.Alarm;
                    if (oldState != GrblState.Alarm)
                        StateChanged?.Invoke(_state);
                    _lastError = line;
                    _errorReceived = true;
                    Interlocked.Increment(ref _okCount);
                }
                // $# 坐标系偏移响应 "[G54:0.000,0.000,0.000]"
                else if (line.StartsWith("[G5") && line.Contains(':'))
                {
                    // Only lines starting "[G5" reach the offset parser. ParseCoordData also
                    // rejects numbers outside 54–59.
                    ParseCoordData(line);
                }
                // 开机banner (GRBL_01_serial_framing.md §3.1) — 非带括号的 Grbl 消息
                else if (!line.StartsWith("[MSG:") && !line.StartsWith("[")
                         && line.Contains("Grbl", StringComparison.OrdinalIgnoreCase))
                {
                    // A greeting after connection means the controller restarted, for example
                    // after SoftReset. The code treats it as Alarm, records an error and counts it
                    // as a reply.
                    _bannerReceived = true;
                    // GRBL重置后默认处于Alarm状态（坐标丢失）
                    var oldState = _state;
                    _state = GrblState.Alarm;
                    if (oldState != GrblState.Alarm)
                        StateChanged?.Invoke(_state);
                    _lastError = "GRBL reset detected";
                    _errorReceived = true;
                    // Unblock SendLine waiting for 'ok' after GRBL reboot
                    Interlocked.Increment(ref _okCount);
                }
            }
            catch (TimeoutException) { }
            catch (InvalidOperationException) { _connected = false; break; }
            catch (System.IO.IOException) { _connected = false; break; }
            catch (Exception) { if (_connected) Thread.Sleep(10); }
        }
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  状态解析: GRBL_01_serial_framing.md §2-2
    // ══════════════════════════════════════════════════════════════════════════

    private void ParseStatus(string report)
    {
        // Strips the angle brackets, so "<Idle|MPos:1.000,2.000,0.000|FS:0,0>" yields the parts
        // "Idle", "MPos:1.000,2.000,0.000" and "FS:0,0".
        var body = report[1..^1];     // 去掉 < >
        var parts = body.Split('|');
        if (parts.Length < 1) return;

        // 解析状态字
        var stateStr = parts[0];
        var oldState = _state;
        _state = stateStr switch
        {
            "Idle" => GrblState.Idle,
            "Run" => GrblState.Run,
            "Hold" or "Hold:0" or "Hold:1" => GrblState.Hold,
            "Jog" => GrblState.Jog,
            "Alarm" => GrblState.Alarm,
            "Door" or "Door:0" or "Door:1" or "Door:2" or "Door:3" => GrblState.Door,
            "Check" => GrblState.Check,
            "Home" => GrblState.Home,
            "Sleep" => GrblState.Sleep,
            _ => GrblState.Unknown
        };

        // Fired before the fields below are parsed, so a handler that reads the positions sees the
        // previous report's values.
        if (oldState != _state) StateChanged?.Invoke(_state);

        // 解析各字段
        for (var i = 1; i < parts.Length; i++)
        {
            var part = parts[i];
            // Work position is derived with the stored offset: MPos 10,5,-2 with WCO 2,1,0 gives
            // WPos 8,4,-2.
            if (part.StartsWith("MPos:"))
            {
                var nums = part[5..].Split(',');
                if (nums.Length >= 3)
                {
                    // Invariant culture matches GRBL's '.' decimals. A value that fails to parse
                    // sets its field to 0.
                    double.TryParse(nums[0], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out _mx);
                    double.TryParse(nums[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out _my);
                    double.TryParse(nums[2], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out _mz);
                    _wx = _mx - _wcoX; _wy = _my - _wcoY; _wz = _mz - _wcoZ;
                }
            }
            else if (part.StartsWith("WPos:"))
            {
                // The reverse case: machine position is rebuilt as WPos plus the stored WCO.
                var nums = part[5..].Split(',');
                if (nums.Length >= 3)
                {
                    double.TryParse(nums[0], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out _wx);
                    double.TryParse(nums[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out _wy);
                    double.TryParse(nums[2], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out _wz);
                    _mx = _wx + _wcoX; _my = _wy + _wcoY; _mz = _wz + _wcoZ;
                }
            }
            else if (part.StartsWith("WCO:"))
            {
                // After new offsets arrive, the work position is recomputed from the stored
                // machine position.
                var nums = part[4..].Split(',');
                if (nums.Length >= 3)
                {
                    double.TryParse(nums[0], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out _wcoX);
                    double.TryParse(nums[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out _wcoY);
                    double.TryParse(nums[2], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out _wcoZ);
                    // 收到WCO后用MPos重新计算WPos，确保坐标系偏移信息即时生效
                    _wx = _mx - _wcoX; _wy = _my - _wcoY; _wz = _mz - _wcoZ;
                }
            }
            else if (part.StartsWith("FS:") || part.StartsWith("F:"))
            {
                // Takes the text after the first colon. "FS:500,12000" sets feed 500 and spindle
                // 12000, while "F:500" sets only the feed and leaves the spindle value unchanged.
                var nums = part[(part.IndexOf(':') + 1)..].Split(',');
                if (nums.Length >= 1)
                    double.TryParse(nums[0], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out _feedRate);
                if (nums.Length >= 2)
                    double.TryParse(nums[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out _spindleSpeed);
            }
            else if (part.StartsWith("Ov:"))
            {
                // Fields are feed, rapid and spindle percentages in that order. int.TryParse here
                // uses the current culture, and a failed parse sets the field to 0.
                var nums = part[3..].Split(',');
                if (nums.Length >= 1) int.TryParse(nums[0], out _feedOv);
                if (nums.Length >= 2) int.TryParse(nums[1], out _rapidOv);
                if (nums.Length >= 3) int.TryParse(nums[2], out _spindleOv);
            }
        }

        // Bumped for every report, even one that carried no position field.
        _posVersion++;
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  坐标系偏移数据解析
    // ══════════════════════════════════════════════════════════════════════════

    private void ParseCoordData(string line)
    {
        // 格式: [G54:0.000,0.000,0.000]
        if (line.Length < 6) return;
        // Trimming both brackets turns "[G54:1.000,2.000,3.000]" into "G54:1.000,2.000,3.000",
        // which parses to 54 with x 1, y 2 and z 3.
        var inner = line.Trim('[', ']');

        // 解析 "G54:x,y,z" 格式
        var colonIdx = inner.IndexOf(':');
        if (colonIdx < 0) return;

        var gPrefix = inner[..colonIdx]; // "G54"
        if (gPrefix.Length < 2 || !gPrefix.StartsWith('G')) return;

        if (!int.TryParse(gPrefix[1..], out var gNum)) return;
        // Only work coordinate systems G54 to G59 are reported.
        if (gNum < 54 || gNum > 59) return;

        var valStr = inner[(colonIdx + 1)..]; // "0.000,0.000,0.000"
        var coords = valStr.Split(',');
        if (coords.Length < 3) return;

        // An unparseable value becomes 0 and is still passed to the callback.
        double.TryParse(coords[0], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var x);
        double.TryParse(coords[1], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var y);
        double.TryParse(coords[2], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var z);

        // Invoked on the read thread.
        CoordReceived?.Invoke(gNum, x, y, z);
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  发送指令 + 流控 (GRBL_01_serial_framing.md §1.1)
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// 发送G代码行并等待ok确认 (同步流控)。
    /// 返回是否成功 (error:N 或报警→false)。
    /// 发送行格式: "G1 X10.000 Y5.000 F800" (SerialPort会自动追加\n)
    /// </summary>
    public bool SendLine(string line, int timeoutMs = 5000)
    {
        return SendLine(line, timeoutMs, CancellationToken.None);
    }

    /// <summary>
    /// 发送G代码行并等待ok确认，支持CancellationToken取消。
    /// 返回是否成功 (error:N 或报警→false)。
    /// </summary>
    public bool SendLine(string line, int timeoutMs, CancellationToken ct)
    {
        // When not connected, returns false without writing anything.
        if (!_connected || _serial == null) return false;

        _errorReceived = false;
        // The snapshot is taken before writing so a reply that arrives right after the write is
        // still seen. The wait ends on the first reply of any kind after this point; replies are
        // not matched to lines.
        var before = Volatile.Read(ref _okCount);

        // WriteLine appends NewLine, which Connect set to "\n".
        lock (_sendLock) { _serial.WriteLine(line); }

        // 等待计数器递增
        var sw = Stopwatch.StartNew();
        // Polls every 5 ms, and a timeoutMs of -1 waits without limit. Cancellation, timeout and
        // disconnect all return false, which does not say whether the controller ran the line.
        while (Volatile.Read(ref _okCount) == before)
        {
            if (ct.IsCancellationRequested) return false;
            if (timeoutMs != -1 && sw.ElapsedMilliseconds >= timeoutMs) return false;
            if (!_connected) return false;
            Thread.Sleep(5);
        }

        // error:N, an ALARM line and a reboot banner all set the flag, so each gives a false
        // result.
        return !_errorReceived;
    }

    /// <summary>发送行但不等待ok，已发送计数递增，配合 WaitAllAck 使用。</summary>
    public void SendLineAsync(string line)
    {
        // While waiting for room it holds _sendLock, so SendLine and Jog calls block until this
        // line is written.
        if (!_connected || _serial == null) return;
        lock (_sendLock)
        {
            // Character counting: the line is written once the lines still awaiting a reply leave
            // room for it (and its newline) in the receive buffer.
            while (true)
            {
                if (!_connected) return;
                while (_sentLengths.Count > Math.Max(0, _sentCount - _okCount)) _sentLengths.Dequeue();
                // Continuing that example, a 40-character line needs 41 bytes and 82 + 41 = 123 ≤
                // 128, so it goes out; a 50-character line (133) waits in 1 ms steps. With an
                // empty queue any line is sent, whatever its length.
                if (_sentLengths.Count == 0 || _sentLengths.Sum() + line.Length + 1 <= RxBufferSize) break;
                Thread.Sleep(1);
            }
            _serial.WriteLine(line);
            // Adds one for the newline. Characters equal bytes because the port encoding is ASCII.
            _sentLengths.Enqueue(line.Length + 1);
            Interlocked.Increment(ref _sentCount);
        }
    }

    /// <summary>等待所有已发送命令收到 ok 回复 (GRBL_01_serial_framing.md §1.1)。</summary>
    public bool WaitAllAck(int timeoutMs = 60000)
    {
        // Polls every 1 ms until replies catch up with lines sent. Error replies count too, so a
        // true result still needs an ErrorReceived check.
        var sw = Stopwatch.StartNew();
        while (Volatile.Read(ref _okCount) < Volatile.Read(ref _sentCount) && sw.ElapsedMilliseconds < timeoutMs)
            Thread.Sleep(1);
        return Volatile.Read(ref _okCount) >= Volatile.Read(ref _sentCount);
    }

    /// <summary>重置计数器 (每次新任务前)。</summary>
    public void ResetCounters()
    {
        // With both counters at 0, the next SendLineAsync trims _sentLengths to empty, so the
        // length queue needs no separate reset.
        Interlocked.Exchange(ref _okCount, 0);
        Interlocked.Exchange(ref _sentCount, 0);
        _errorReceived = false;
        _lastError = "";
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  实时命令 (GRBL_01_serial_framing.md §3.2)
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>请求一次状态报告 '?'</summary>
    public void QueryStatus()
    {
        // '?' is answered by a status report, which ReadLoop parses; the byte goes out without
        // _sendLock and any write error is ignored.
        if (!_connected || _serial == null) return;
        try { _serial.Write("?"); } catch { }
    }

    /// <summary>进给保持 '!'</summary>
    public void FeedHold()
    {
        if (!_connected || _serial == null) return;
        try { _serial.Write("!"); } catch { }
    }

    /// <summary>循环启动 '~'</summary>
    public void CycleStart()
    {
        if (!_connected || _serial == null) return;
        try { _serial.Write("~"); } catch { }
    }

    /// <summary>软复位 Ctrl-X \x18 (GRBL_01_serial_framing.md §3.1 步骤②)</summary>
    public void SoftReset()
    {
        if (!_connected || _serial == null) return;
        // The flag is cleared before the reset byte, so WaitForBanner waits for the greeting
        // caused by this reset. ReadLoop then sets Alarm and counts a reply.
        _bannerReceived = false;
        try { _serial.Write(new byte[] { 0x18 }, 0, 1); } catch { }
    }

    /// <summary>等待 GRBL 开机 banner (GRBL_01_serial_framing.md §3.1 步骤④)</summary>
    public bool WaitForBanner(int timeoutMs = 5000)
    {
        var sw = Stopwatch.StartNew();
        // Polls every 50 ms and never clears the flag itself. The greeting read during Connect
        // does not set it, so it is meaningful after SoftReset.
        while (!_bannerReceived && sw.ElapsedMilliseconds < timeoutMs)
            Thread.Sleep(50);
        return _bannerReceived;
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  复合操作
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>发送 $H 归零</summary>
    public bool Home(int timeoutMs = 30000)
    {
        // Goes through SendLine, so the result is false on timeout, error or alarm; the default
        // allows 30 s for the reply.
        return SendLine("$H", timeoutMs);
    }

    /// <summary>
    /// GRBL $J= 标准点动协议 (GRBL_04_state_machine_jog_homing.md §4.1)。
    /// 格式: $J=G91 X{dist} Y{dist} Z{dist} F{feed}，相对坐标，无需等待'ok'。
    /// </summary>
    public void Jog(double x, double y, double z, double feedMmMin)
    {
        if (!_connected || _serial == null) return;

        // Invariant formatting keeps '.' decimals. Jog(1.5, 0, -0.25, 600) writes "$J=G91 X1.500
        // Y0.000 Z-0.250 F600". The reply is not awaited here, but it still advances the reply
        // counter read by SendLine and WaitAllAck.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // $J= Jog命令：相对坐标模式G91移动指定轴，线性移动到速度F
        var cmd = $"$J=G91 X{x.ToString("F3", inv)} Y{y.ToString("F3", inv)} Z{z.ToString("F3", inv)} F{feedMmMin.ToString("F0", inv)}";
        lock (_sendLock)
        {
            _serial.WriteLine(cmd);
        }
    }

    /// <summary>
    /// 取消Jog运动 (GRBL_04_state_machine_jog_homing.md §4.2)。
    /// 发送实时命令0x85，GRBL会减速平滑停止并清空规划缓冲区。
    /// </summary>
    public void JogCancel()
    {
        if (!_connected || _serial == null) return;
        // A single real-time byte, written without the line lock.
        try { _serial.Write(new byte[] { 0x85 }, 0, 1); } catch { }
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  实时命令 Override (GRBL_03_realtime_overrides.md)
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>进给速度率重置 0x90 (恢复100%)</summary>
    public void FeedOverrideReset() => SendRealtime(0x90);
    /// <summary>进给速度率 +10% (0x91)</summary>
    public void FeedOverridePlus10() => SendRealtime(0x91);
    /// <summary>进给速度率 -10% (0x92)</summary>
    public void FeedOverrideMinus10() => SendRealtime(0x92);
    /// <summary>进给速度率 +1% (0x93)</summary>
    public void FeedOverridePlus1() => SendRealtime(0x93);
    /// <summary>进给速度率 -1% (0x94)</summary>
    public void FeedOverrideMinus1() => SendRealtime(0x94);

    /// <summary>快速进给率 100% (0x95)</summary>
    public void RapidOverride100() => SendRealtime(0x95);
    /// <summary>快速进给率 50% (0x96)</summary>
    public void RapidOverride50() => SendRealtime(0x96);
    /// <summary>快速进给率 25% (0x97)</summary>
    public void RapidOverride25() => SendRealtime(0x97);

    /// <summary>主轴速度率重置 0x99 (恢复100%)</summary>
    public void SpindleOverrideReset() => SendRealtime(0x99);
    /// <summary>主轴速度率 +10% (0x9A)</summary>
    public void SpindleOverridePlus10() => SendRealtime(0x9A);
    /// <summary>主轴速度率 -10% (0x9B)</summary>
    public void SpindleOverrideMinus10() => SendRealtime(0x9B);
    /// <summary>Spindle speed override +1% (0x9C).</summary>
    public void SpindleOverridePlus1() => SendRealtime(0x9C);
    /// <summary>Spindle speed override -1% (0x9D).</summary>
    public void SpindleOverrideMinus1() => SendRealtime(0x9D);

    /// <summary>Steps the feed override from its tracked value (last Ov: report or what was sent) to <paramref name="pct"/>.</summary>
    public void StepFeedOverride(int pct) =>
        StepOverride(ref _feedOv, pct, FeedOverridePlus10, FeedOverrideMinus10, FeedOverridePlus1, FeedOverrideMinus1);
    /// <summary>Steps the spindle override from its tracked value to <paramref name="pct"/>.</summary>
    public void StepSpindleOverride(int pct) =>
        StepOverride(ref _spindleOv, pct, SpindleOverridePlus10, SpindleOverrideMinus10, SpindleOverridePlus1, SpindleOverrideMinus1);

    /// <summary>Sets the rapid override to the nearest of GRBL's levels 100/50/25 %.</summary>
    public void SetRapidOverride(int pct)
    {
        // 76 and above gives 100 %, 38–75 gives 50 %, and 37 or less gives 25 %; a request of 60
        // gives 50 %.
        if (pct > 75) RapidOverride100(); else if (pct > 37) RapidOverride50(); else RapidOverride25();
    }

    /// <summary>Sends the ±10 bytes, then the ±1 bytes, and tracks what was sent until the next Ov: report.</summary>
    private void StepOverride(ref int ov, int pct, Action plus10, Action minus10, Action plus1, Action minus1)
    {
        // Ten-percent steps come first, then one-percent steps. From 100 to 123 it sends +10 twice
        // to reach 120, then +1 three times; from 100 to 85 it sends −10 once, then −1 five times.
        if (!_connected) return;
        int cur = ov; // the read thread may rewrite ov from an Ov: report meanwhile
        for (; pct - cur >= 10; cur += 10) plus10();
        for (; cur - pct >= 10; cur -= 10) minus10();
        for (; cur < pct; cur++) plus1();
        for (; cur > pct; cur--) minus1();
        // Stores the target without waiting for confirmation; the next Ov: report overwrites it
        // with the controller's own value.
        ov = pct;
    }

    /// <summary>主轴停止/启动切换 0x9E (toggle)</summary>
    public void SpindleStopToggle() => SendRealtime(0x9E);

    /// <summary>冷却液泛液切换 0xA0 (toggle)</summary>
    public void CoolantFloodToggle() => SendRealtime(0xA0);
    /// <summary>冷却液喷雾切换 0xA1 (toggle)</summary>
    public void CoolantMistToggle() => SendRealtime(0xA1);
    /// <summary>
    /// 发送GRBL实时命令字节 (GRBL_01_serial_framing.md §3.2)。
    /// </summary>
    private void SendRealtime(byte cmd)
    {
        // Real-time bytes bypass _sendLock and the reply counters. A failed write is swallowed, so
        // the caller gets no signal.
        if (!_connected || _serial == null) return;
        try { _serial.Write(new[] { cmd }, 0, 1); } catch { }
    }

    /// <summary>发送 $X 解锁 (Alarm → Idle)</summary>
    public bool Unlock(int timeoutMs = 5000)
    {
        // Goes through SendLine, so an error or alarm reply gives false.
        return SendLine("$X", timeoutMs);
    }

    /// <summary>主轴 M3 正转 / M5 停止</summary>
    public void SetSpindle(bool on) => SendLine(on ? "M3" : "M5", 2000);

    /// <summary>冷却液 M8 / M9</summary>
    public void SetCoolant(bool on) => SendLine(on ? "M8" : "M9", 2000);

    // ══════════════════════════════════════════════════════════════════════════
    //  工具方法
    // ══════════════════════════════════════════════════════════════════════════

    public static string[] GetAvailablePorts() => SerialPort.GetPortNames();

    /// <summary>
    /// The _disposed flag makes repeated calls harmless; only the first one disconnects.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed) { _disposed = true; Disconnect(); }
    }
}
