// Stand-in for a Mesa 7i96S Ethernet card (no card can be plugged in here). It is not the card's
// firmware and not part of CncController: a UDP responder on 127.0.0.1 (port 27181, or the port
// given as the first argument) that answers LBP16 reads and writes on a small register space:
// the info area (space 7: card name, LBP16 and firmware version) and hostmot2 (space 0): cookie,
// an IDROM with watchdog, 3 IOPorts × 17 pins, an encoder, 5 StepGens and a PWM gen, and the
// pin descriptors. StepGen position accumulators (16.16 steps) advance at the commanded rate in
// wall time and stop when the watchdog bites; GPIO outputs read back their level, inputs read 0;
// the encoder counts along with StepGen4 (the spindle). It prints "MesaSim <address>:<port>" once
// it listens.
// Start: dotnet run --project stubs/MesaSim   then set MesaIpAddress to 127.0.0.1.

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MesaSim;

internal static class Program
{
    private const double Clock = 100e6;
    private const int Idrom = 0x400, WdBase = 0x0C00, IoBase = 0x1000, SgBase = 0x2000, QcBase = 0x3000, PwmBase = 0x4000;
    private const int Stride = 0x100, StepGens = 5, Ports = 3, PortWidth = 17;

    private static readonly Dictionary<int, uint> _regs = new();
    private static readonly double[] _pos = new double[StepGens];
    private static readonly Stopwatch _clock = Stopwatch.StartNew();
    private static double _last, _lastPet;
    private static bool _bitten;

    private static int Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 27181;
        BuildIdrom();
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        Console.WriteLine($"MesaSim 127.0.0.1:{port}");
        Console.Out.Flush();
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] pkt;
            try { pkt = udp.Receive(ref from); }
            catch (SocketException) { continue; }     // ICMP from a client that went away
            var reply = Handle(pkt);
            if (reply.Length > 0) udp.Send(reply, reply.Length, from);
        }
    }

    private static void Put(int addr, uint v) => _regs[addr] = v;
    private static uint Ascii(string s4) => BitConverter.ToUInt32(Encoding.ASCII.GetBytes(s4));

    private static void BuildIdrom()
    {
        Put(0x100, 0x55AACAFE); Put(0x104, Ascii("HOST")); Put(0x108, Ascii("MOT2")); Put(0x10C, Idrom);
        uint[] header = { 3, 0x40, 0x200, Ascii("MESA"), Ascii("7I96"), 9, 144, Ports, Ports * PortWidth, PortWidth,
                          (uint)Clock, 200000000, 4, 0x40, Stride, 4 };
        for (int i = 0; i < header.Length; i++) Put(Idrom + i * 4, header[i]);
        // GTag | version << 8 | clock tag << 16 | instances << 24;  base | registers << 16 | strides << 24; multregs
        (int tag, int ver, int inst, int bas, int regs)[] mods =
            { (1, 0, 1, WdBase, 3), (2, 0, Ports, IoBase, 5), (3, 2, 1, QcBase, 6), (4, 2, StepGens, SgBase, 10), (5, 0, 1, PwmBase, 5) };
        for (int m = 0; m < mods.Length; m++)
        {
            var d = mods[m];
            int a = Idrom + 0x40 + m * 12;
            Put(a, (uint)(d.tag | d.ver << 8 | 1 << 16 | d.inst << 24));
            Put(a + 4, (uint)(d.bas | d.regs << 16));
            Put(a + 8, 0);
        }
        // Pin descriptors: SecPin | SecTag << 8 | SecUnit << 16 | IOPort tag << 24.
        // 0..10 inputs, 11..16 outputs (GPIO), 17..26 StepGen step/dir, 27..29 encoder A/B/Z,
        // 30 PWM, 31..50 expansion GPIO.
        for (int p = 0; p < Ports * PortWidth; p++)
        {
            uint d = p switch
            {
                >= 17 and <= 26 => (uint)(((p - 17) % 2 + 1) | 0x80 | 4 << 8 | (p - 17) / 2 << 16),
                >= 27 and <= 29 => (uint)((p - 26) | 3 << 8),
                30 => 1 | 0x80 | 5 << 8,
                _ => 0,
            };
            Put(Idrom + 0x200 + p * 4, d | 2u << 24);
        }
    }

    /// <summary>Moves the stepgens on to now; motion ends where the watchdog bit and stays stopped
    /// until the watchdog is re-armed.</summary>
    private static void Advance()
    {
        double now = _clock.Elapsed.TotalSeconds, end = _bitten ? _last : now;
        uint timer = _regs.GetValueOrDefault(WdBase);
        if (timer > 0 && !_bitten && now > _lastPet + timer / Clock) { end = _lastPet + timer / Clock; _bitten = true; }
        if (end > _last)
            for (int i = 0; i < StepGens; i++)
                _pos[i] += (int)_regs.GetValueOrDefault(SgBase + i * 4) * Clock / 4294967296.0 * (end - _last);
        _last = Math.Max(_last, end);
        if (_bitten) _last = now;
    }

    private static uint Read(int addr)
    {
        if (addr >= SgBase + Stride && addr < SgBase + Stride + StepGens * 4)
            return (uint)(long)Math.Floor(_pos[(addr - SgBase - Stride) / 4] * 65536.0);
        if (addr >= IoBase && addr < IoBase + Ports * 4)
            return _regs.GetValueOrDefault(addr) & _regs.GetValueOrDefault(addr + Stride);   // outputs read back, inputs 0
        long count = (long)Math.Floor(_pos[4]);
        if (addr == QcBase) return (uint)(ushort)count;
        if (addr == QcBase + 2 * Stride)
        {
            int ph = (int)(((count % 4) + 4) % 4);
            return (uint)((ph is 1 or 2 ? 1 : 0) | (ph >= 2 ? 2 : 0) | (count % 400 == 0 ? 4 : 0));
        }
        if (addr == WdBase + Stride) return _bitten ? 1u : 0u;
        return _regs.GetValueOrDefault(addr);
    }

    private static void Write(int addr, uint v)
    {
        if (addr == WdBase + 2 * Stride) { _lastPet = _clock.Elapsed.TotalSeconds; return; }
        if (addr == WdBase + Stride) { _bitten = (v & 1) != 0; _lastPet = _clock.Elapsed.TotalSeconds; return; }
        if (addr == WdBase) _lastPet = _clock.Elapsed.TotalSeconds;
        _regs[addr] = v;
    }

    private static ushort Info(int addr)
    {
        var name = Encoding.ASCII.GetBytes("7I96S".PadRight(16, '\0'));
        if (addr < 16) return BitConverter.ToUInt16(name, addr & ~1);
        return addr switch { 0x10 => 3, 0x12 => 16, _ => 0 };
    }

    /// <summary>Runs every LBP16 command in the packet; returns the read data in order.</summary>
    private static byte[] Handle(byte[] pkt)
    {
        Advance();
        var reply = new List<byte>();
        int i = 0, addr = 0;
        while (i + 2 <= pkt.Length)
        {
            int cmd = BitConverter.ToUInt16(pkt, i); i += 2;
            if ((cmd & 0x4000) != 0) { if (i + 2 > pkt.Length) break; addr = BitConverter.ToUInt16(pkt, i); i += 2; }
            bool write = (cmd & 0x8000) != 0, inc = (cmd & 0x80) != 0;
            int space = (cmd >> 10) & 7, size = 1 << ((cmd >> 8) & 3), count = cmd & 0x7F;
            for (int n = 0; n < count; n++)
            {
                if (write)
                {
                    if (i + size > pkt.Length) return reply.ToArray();
                    if (space == 0 && size == 4) Write(addr, BitConverter.ToUInt32(pkt, i));
                    i += size;
                }
                else if (space == 0 && size == 4) reply.AddRange(BitConverter.GetBytes(Read(addr)));
                else if (space == 7 && size == 2) reply.AddRange(BitConverter.GetBytes(Info(addr)));
                else reply.AddRange(new byte[size]);
                if (inc) addr += size;
            }
        }
        return reply.ToArray();
    }
}
