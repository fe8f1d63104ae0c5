// Stand-in for a GRBL 1.1 device (no board can be plugged in here). It is not the firmware and
// not part of CncController: it opens a Linux pseudo-terminal, prints the device path on its
// first line, and answers what GrblController sends: the banner when the port is opened and after
// Ctrl-X, ok / error:N per line, status reports for '?', $#, $H, $X, $J= jogs with jog cancel
// 0x85, feed hold '!' and cycle start '~'. Moves run at their feed in wall time, nothing more.
// Start: dotnet run --project stubs/GrblSim   then set GrblPort to the printed path.

using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace GrblSim;

internal static class Program
{
    private const string Banner = "Grbl 1.1h ['$' for help]";
    private const double RapidFeed = 6000;               // mm/min for G0 and G28
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static int _fd;
    private static readonly StringBuilder _line = new();
    private static readonly Queue<Move> _queue = new();
    private static readonly Stopwatch _clock = Stopwatch.StartNew();
    private static double _lastTick;
    private static readonly double[] _pos = new double[3];     // machine position now
    private static readonly double[] _plan = new double[3];    // machine position after the queue
    private static readonly double[,] _offsets = new double[6, 3]; // G54..G59
    private static int _cs;                                     // active system, 0 = G54
    private static bool _relative, _inches, _alarm, _hold, _spindleOn;
    private static int _motion;                                 // 0 = G0, 1 = G1 (G2/G3 end as G1)
    private static double _feed, _spindle;

    private sealed record Move(double[] To, double Feed, bool Jog);

    private static int Main()
    {
        _fd = posix_openpt(O_RDWR | O_NOCTTY);
        if (_fd < 0 || grantpt(_fd) != 0 || unlockpt(_fd) != 0)
        { Console.Error.WriteLine("pty open failed: " + Marshal.GetLastWin32Error()); return 1; }
        var path = Marshal.PtrToStringAnsi(ptsname(_fd))!;
        var tio = new byte[256];                    // struct termios fits easily
        tcgetattr(_fd, tio); cfmakeraw(tio); tcsetattr(_fd, 0, tio);
        // Until the device has been opened once, the master reports no hang-up; one open and
        // close here makes POLLHUP tell that nobody holds the port.
        close(open(path, O_RDWR | O_NOCTTY));
        Console.WriteLine(path);
        Console.Out.Flush();

        var buf = new byte[256];
        var pfd = new PollFd[1];
        bool opened = false;
        double bannerAt = -1;
        while (true)
        {
            pfd[0] = new PollFd { Fd = _fd, Events = POLLIN };
            poll(pfd, 1, 20);
            // POLLHUP: no one holds the device open. An open restarts the board as the DTR line
            // of a real one does: the banner comes after a short boot, input meanwhile is dropped.
            if ((pfd[0].Revents & POLLHUP) != 0) { opened = false; Thread.Sleep(20); continue; }
            if (!opened) { opened = true; PowerUp(); bannerAt = Now() + 0.4; }
            if (bannerAt >= 0 && Now() >= bannerAt) { bannerAt = -1; Send("\r\n" + Banner); }
            if ((pfd[0].Revents & POLLIN) == 0) continue;
            var n = (int)read(_fd, buf, buf.Length);
            if (n <= 0 || bannerAt >= 0) continue;
            for (var i = 0; i < n; i++) OnByte(buf[i]);
        }
    }

    private static double Now() => _clock.Elapsed.TotalSeconds;

    private static void Send(string text)
    {
        var b = Encoding.ASCII.GetBytes(text + "\r\n");
        write(_fd, b, b.Length);
    }

    /// <summary>A board restarted by opening its port starts idle at machine zero.</summary>
    private static void PowerUp()
    {
        Reset();
        Array.Clear(_pos); Array.Clear(_plan);
        _alarm = false;
    }

    private static void Reset()
    {
        Advance();
        _queue.Clear();
        Array.Copy(_pos, _plan, 3);
        _line.Clear();
        _hold = false; _relative = false; _inches = false; _spindleOn = false;
        _cs = 0; _motion = 0;
    }

    private static void OnByte(byte b)
    {
        Advance();
        switch (b)
        {
            case (byte)'?': Send(Status()); return;
            case (byte)'!': if (!_alarm) _hold = true; return;
            case (byte)'~': _hold = false; return;
            case 0x18:
                Reset();
                _alarm = true;
                Send("\r\n" + Banner);
                Send("[MSG:'$H'|'$X' to unlock]");
                return;
            case 0x85:
                // Jog cancel: the jog moves left in the queue are dropped where the tool is now.
                if (_queue.Count > 0 && _queue.Peek().Jog) { _queue.Clear(); Array.Copy(_pos, _plan, 3); }
                return;
        }
        if (b >= 0x80) return;                      // override and other realtime bytes
        if (b == '\n' || b == '\r')
        {
            var text = _line.ToString().Trim();
            _line.Clear();
            if (text.Length > 0) Send(Execute(text));
            return;
        }
        _line.Append((char)b);
    }

    /// <summary>Moves the tool along the queue by the time passed since the last call.</summary>
    private static void Advance()
    {
        var now = Now();
        var dt = now - _lastTick;
        _lastTick = now;
        if (_hold || _alarm) return;
        while (dt > 0 && _queue.Count > 0)
        {
            var m = _queue.Peek();
            var dist = Math.Sqrt(Sq(m.To[0] - _pos[0]) + Sq(m.To[1] - _pos[1]) + Sq(m.To[2] - _pos[2]));
            var speed = Math.Max(m.Feed, 1) / 60.0;
            if (dist <= speed * dt) { Array.Copy(m.To, _pos, 3); dt -= dist / speed; _queue.Dequeue(); }
            else
            {
                var f = speed * dt / dist;
                for (var a = 0; a < 3; a++) _pos[a] += (m.To[a] - _pos[a]) * f;
                dt = 0;
            }
        }
    }

    private static double Sq(double v) => v * v;

    private static string Status()
    {
        var state = _alarm ? "Alarm" : _hold ? "Hold:0" : _queue.Count == 0 ? "Idle"
            : _queue.Peek().Jog ? "Jog" : "Run";
        var feed = _queue.Count > 0 && !_hold ? _queue.Peek().Feed : 0;
        return $"<{state}|MPos:{Xyz(_pos)}|FS:{feed.ToString("F0", Inv)},{(_spindleOn ? _spindle : 0).ToString("F0", Inv)}" +
               $"|WCO:{Xyz(_offsets[_cs, 0], _offsets[_cs, 1], _offsets[_cs, 2])}>";
    }

    private static string Xyz(double[] v) => Xyz(v[0], v[1], v[2]);
    private static string Xyz(double x, double y, double z) =>
        $"{x.ToString("F3", Inv)},{y.ToString("F3", Inv)},{z.ToString("F3", Inv)}";

    /// <summary>Runs one line and returns the reply: "ok" or "error:N" (GRBL 1.1 codes).</summary>
    private static string Execute(string text)
    {
        if (text[0] == '$')
        {
            var cmd = text.ToUpperInvariant();
            switch (cmd)
            {
                case "$X":
                    if (_alarm) { _alarm = false; Send("[MSG:Caution: Unlocked]"); }
                    return "ok";
                case "$H":
                    if (_queue.Count > 0 && !_alarm) return "error:8";
                    _queue.Clear(); _alarm = false; _hold = false;
                    Array.Clear(_pos); Array.Clear(_plan);
                    return "ok";
                case "$#":
                    for (var i = 0; i < 6; i++)
                        Send($"[G{54 + i}:{Xyz(_offsets[i, 0], _offsets[i, 1], _offsets[i, 2])}]");
                    Send("[G28:0.000,0.000,0.000]");
                    Send("[G30:0.000,0.000,0.000]");
                    Send("[G92:0.000,0.000,0.000]");
                    Send("[TLO:0.000]");
                    Send("[PRB:0.000,0.000,0.000:0]");
                    return "ok";
            }
            if (!cmd.StartsWith("$J=")) return "error:3";
            if (_alarm) return "error:9";
            if (_queue.Count > 0 && !_queue.Peek().Jog) return "error:8";
            return Gcode(cmd[3..], jog: true);
        }
        if (_alarm) return "error:9";
        return Gcode(text.ToUpperInvariant(), jog: false);
    }

    /// <summary>
    /// Parses one block: the words of GRBL's g-code subset that a program sends. Motion blocks
    /// queue a move to the end point; G10 L2/L20 set work offsets.
    /// </summary>
    private static string Gcode(string block, bool jog)
    {
        var s = new StringBuilder();
        var depth = 0;
        foreach (var c in block)
        {
            if (c == ';') break;
            if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (depth == 0 && c != ' ' && c != '\t') s.Append(c);
        }
        var t = s.ToString();
        bool relative = _relative, inches = _inches, g53 = false, g28 = false;
        int motion = jog ? 1 : _motion, g10 = -1, p = 0;
        double feed = jog ? 0 : _feed;
        var axis = new double?[3];
        var i = 0;
        while (i < t.Length)
        {
            var letter = t[i++];
            if (!char.IsLetter(letter)) return "error:1";
            var start = i;
            while (i < t.Length && (char.IsDigit(t[i]) || t[i] is '.' or '-' or '+')) i++;
            if (!double.TryParse(t.AsSpan(start, i - start), NumberStyles.Float, Inv, out var v)) return "error:2";
            var code = (int)Math.Round(v * 10);
            switch (letter)
            {
                case 'G':
                    switch (code)
                    {
                        case 0 or 10 or 20 or 30 when !jog: motion = Math.Min(code / 10, 1); break;
                        case 40: case 170: case 180: case 190: case 400: case 490: case 610: case 800:
                        case 911: case 930: case 940: break;
                        case 100: if (jog) return "error:20"; g10 = 0; break;
                        case 200: inches = true; break;
                        case 210: inches = false; break;
                        case 280 when !jog: g28 = true; break;
                        case 530: g53 = true; break;
                        case >= 540 and <= 590 when code % 10 == 0 && !jog: _cs = code / 10 - 54; break;
                        case 900: relative = false; break;
                        case 910: relative = true; break;
                        default: return "error:20";
                    }
                    break;
                case 'M':
                    if (jog) return "error:20";
                    switch (code)
                    {
                        case 30 or 40: _spindleOn = true; break;
                        case 50: _spindleOn = false; break;
                        case 0 or 10 or 20 or 300 or 70 or 80 or 90: break;
                        default: return "error:20";
                    }
                    break;
                case 'X': case 'Y': case 'Z': axis[letter - 'X'] = v; break;
                case 'F': feed = v; break;
                case 'S': _spindle = v; break;
                case 'L': g10 = (int)v; break;
                case 'P': p = (int)v; break;
                case 'N': case 'T': case 'I': case 'J': case 'K': case 'R': break;
                default: return "error:20";
            }
        }
        var scale = inches ? 25.4 : 1.0;
        if (jog) relative = relative && !g53;
        else { _relative = relative; _inches = inches; _motion = motion; _feed = feed; }

        if (g10 >= 0)
        {
            if (g10 != 2 && g10 != 20 || p < 0 || p > 6) return "error:20";
            var n = p == 0 ? _cs : p - 1;
            for (var a = 0; a < 3; a++)
                if (axis[a] is { } w)
                    _offsets[n, a] = g10 == 2 ? w * scale : _plan[a] - w * scale;
            return "ok";
        }
        var to = (double[])_plan.Clone();
        if (g28) Array.Clear(to);
        else
        {
            if (axis.All(a => a == null)) return jog ? "error:1" : "ok";
            for (var a = 0; a < 3; a++)
                if (axis[a] is { } w)
                    to[a] = relative ? to[a] + w * scale : w * scale + (g53 ? 0 : _offsets[_cs, a]);
        }
        var rate = g28 || motion == 0 ? RapidFeed : feed * scale;
        if (rate <= 0) return "error:22";
        _queue.Enqueue(new Move(to, rate, jog));
        Array.Copy(to, _plan, 3);
        return "ok";
    }

    // ── libc ─────────────────────────────────────────────────────────────────
    private const int O_RDWR = 2, O_NOCTTY = 0x100;
    private const short POLLIN = 1, POLLHUP = 0x10;

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd { public int Fd; public short Events; public short Revents; }

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] private static extern int tcsetattr(int fd, int action, byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libc")] private static extern int close(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int poll([In, Out] PollFd[] fds, nuint n, int timeout);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buf, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buf, nint count);
}
