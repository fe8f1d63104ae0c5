using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using CncController.Models;

namespace CncController.Hardware;

/// <summary>
/// Parallel-port I/O through the InpOut driver DLL (inpoutx64.dll, else inpout32.dll).
///
/// Registers: data at PortAddress, status at +1, control at +2; the same at SecondPortAddress
/// when that is set. Output pins use the PinConfig encoding (0..7 data, 10..13 control,
/// 20..27 second data, 30..33 second control); input pins 0..7 are status bits and 10..13
/// control bits, plus 20 for the second port.
///
/// Where no driver loads (always on Linux) the port runs simulated: writes are kept in the
/// shadow registers and reads return them; the simulated status register reads every input pin
/// low (0x80, since S7 is inverted by the hardware).
/// </summary>
public sealed class LptPort : IDisposable
{
    private static class InpOut64
    {
        [DllImport("inpoutx64.dll", EntryPoint = "Out32")] public static extern void Out32(short address, short data);
        [DllImport("inpoutx64.dll", EntryPoint = "Inp32")] public static extern short Inp32(short address);
    }

    private static class InpOut32
    {
        [DllImport("inpout32.dll", EntryPoint = "Out32")] public static extern void Out32(short address, short data);
        [DllImport("inpout32.dll", EntryPoint = "Inp32")] public static extern short Inp32(short address);
    }

    private const byte SimulatedStatus = 0x80;

    private readonly object _lock = new();
    private readonly List<string> _searchLog = new();
    private readonly bool _use64;
    private PinConfig _config;

    /// <summary>Shadow registers: data1, control1, data2, control2.</summary>
    private readonly byte[] _shadow = new byte[4];
    private int _registerWrites;

    public LptPort(PinConfig config)
    {
        _config = config;
        foreach (string name in new[] { "inpoutx64.dll", "inpout32.dll" })
        {
            string local = Path.Combine(AppContext.BaseDirectory, name);
            string candidate = File.Exists(local) ? local : name;
            try
            {
                if (!NativeLibrary.TryLoad(candidate, typeof(LptPort).Assembly, null, out _))
                {
                    _searchLog.Add($"{name}: nem található / nem tölthető be ({candidate})");
                    continue;
                }
                bool is64 = name == "inpoutx64.dll";
                // A read of the status register proves that the driver answers.
                if (is64) InpOut64.Inp32((short)(config.PortAddress + 1));
                else InpOut32.Inp32((short)(config.PortAddress + 1));
                _use64 = is64;
                LoadedDriver = name;
                LoadedDriverPath = candidate == local ? local : "";
                _searchLog.Add($"{name}: betöltve");
                break;
            }
            catch (Exception ex)
            {
                _searchLog.Add($"{name}: hiba — {ex.GetType().Name}: {ex.Message}");
            }
        }
        IsSimulated = LoadedDriver.Length == 0;
        if (IsSimulated) _searchLog.Add("Nincs InpOut driver — szimulált port");
        ApplyConfig(config);
    }

    /// <summary>File name of the loaded driver DLL, empty when simulated.</summary>
    public string LoadedDriver { get; } = "";

    /// <summary>Full path of the driver when it was found beside the program, else empty.</summary>
    public string LoadedDriverPath { get; } = "";

    /// <summary>What was tried while looking for the driver.</summary>
    public IReadOnlyList<string> SearchLog => _searchLog;

    public bool IsSimulated { get; }

    /// <summary>InpOut writes one register per call; it has no batch-write export.</summary>
    public bool SupportsBatchWrite => false;

    public bool HasSecondPort => _config.SecondPortAddress > 0;

    internal PinConfig Config => _config;

    /// <summary>Incremented by ApplyConfig so the master generator rebuilds its pin map.</summary>
    internal int ConfigVersion { get; private set; }

    /// <summary>Incremented by each whole-register write, so the master generator outputs its DIR bits again.</summary>
    internal int RegisterWrites => Volatile.Read(ref _registerWrites);

    /// <summary>Takes a (possibly changed) configuration and drives spindle and coolant off.</summary>
    public void ApplyConfig(PinConfig config)
    {
        _config = config;
        ConfigVersion++;
        SetSpindle(false);
        SetCoolant(false);
    }

    public void Write(byte value) => WriteRegister(0, value);

    public void WriteControl(byte value) => WriteRegister(1, value);

    public byte ReadStatus() => ReadStatusAt(_config.PortAddress);

    public byte ReadStatus2() => HasSecondPort ? ReadStatusAt(_config.SecondPortAddress) : (byte)0;

    /// <summary>
    /// Logical level of an input pin (status bit 0..7, control bit 10..13, +20 for the second
    /// port), S7 corrected for its hardware inversion, then inverted when <paramref name="invert"/>.
    /// A negative pin reads false.
    /// </summary>
    public bool ReadInputPin(int pin, bool invert)
    {
        if (pin < 0) return false;
        bool second = PinConfig.IsSecondPort(pin);
        int bit = PinConfig.PinBit(pin);
        bool level;
        if (PinConfig.IsControlPin(pin))
        {
            byte ctrl = IsSimulated ? _shadow[second ? 3 : 1]
                                    : In((second ? _config.SecondPortAddress : _config.PortAddress) + 2);
            level = ((ctrl >> bit) & 1) != 0;
        }
        else
        {
            byte status = second ? ReadStatus2() : ReadStatus();
            level = ((status >> bit) & 1) != 0;
            if (bit == 7) level = !level;
        }
        return level != invert;
    }

    /// <summary>Drives one encoded output pin to a level; a negative pin is ignored.</summary>
    public void SetOutputPin(int pin, bool level)
    {
        if (pin < 0) return;
        byte mask = (byte)(1 << PinConfig.PinBit(pin));
        WriteBits(RegisterOf(pin), mask, level ? mask : (byte)0);
    }

    public void SetSpindle(bool on) => SetOutputPin(_config.SpindlePin, on != _config.InvertSpindle);

    public void SetCoolant(bool on) => SetOutputPin(_config.CoolantPin, on != _config.InvertCoolant);

    /// <summary>Register index (0 data1, 1 control1, 2 data2, 3 control2) of an encoded output pin.</summary>
    internal static int RegisterOf(int pin) =>
        (PinConfig.IsSecondPort(pin) ? 2 : 0) + (PinConfig.IsControlPin(pin) ? 1 : 0);

    /// <summary>Sets the masked bits of a register and writes it if it changed.</summary>
    internal void WriteBits(int register, byte mask, byte value)
    {
        if (mask == 0) return;
        lock (_lock)
        {
            byte next = (byte)((_shadow[register] & ~mask) | (value & mask));
            if (next == _shadow[register]) return;
            _shadow[register] = next;
            Out(register, next);
        }
    }

    private void WriteRegister(int register, byte value)
    {
        lock (_lock)
        {
            _shadow[register] = value;
            Out(register, value);
            _registerWrites++;
        }
    }

    private void Out(int register, byte value)
    {
        if (IsSimulated) return;
        int baseAddr = register >= 2 ? _config.SecondPortAddress : _config.PortAddress;
        if (baseAddr <= 0) return;
        InpOutWrite(baseAddr + ((register & 1) != 0 ? 2 : 0), value);
    }

    private byte In(int address) =>
        (byte)(_use64 ? InpOut64.Inp32((short)address) : InpOut32.Inp32((short)address));

    private byte ReadStatusAt(int baseAddr) =>
        IsSimulated ? SimulatedStatus : In(baseAddr + 1);

    /// <summary>Average write (data register) and read (status) time over n calls, in ns.</summary>
    public (double writeNs, double readNs) MeasureIoLatency(int n)
    {
        n = Math.Max(1, n);
        byte data = _shadow[0];
        long t0 = Stopwatch.GetTimestamp();
        for (int i = 0; i < n; i++) Write(data);
        long t1 = Stopwatch.GetTimestamp();
        for (int i = 0; i < n; i++) ReadStatus();
        long t2 = Stopwatch.GetTimestamp();
        double nsPerTick = 1e9 / Stopwatch.Frequency;
        return ((t1 - t0) * nsPerTick / n, (t2 - t1) * nsPerTick / n);
    }

    /// <summary>Per-write timing of n data-register writes: min, max, average, 99th percentile and
    /// jitter (max − min), all in ns.</summary>
    public (double min, double max, double avg, double p99, double jitter) MeasureIoLatencyDetailed(int n)
    {
        n = Math.Max(1, n);
        var samples = new double[n];
        byte data = _shadow[0];
        double nsPerTick = 1e9 / Stopwatch.Frequency;
        for (int i = 0; i < n; i++)
        {
            long t0 = Stopwatch.GetTimestamp();
            Write(data);
            samples[i] = (Stopwatch.GetTimestamp() - t0) * nsPerTick;
        }
        Array.Sort(samples);
        double min = samples[0], max = samples[^1];
        return (min, max, samples.Average(), samples[Math.Min(n - 1, (int)(n * 0.99))], max - min);
    }

    /// <summary>
    /// Writes 0x55 to the data register at <paramref name="baseAddr"/>, reads it back and reads
    /// the status register, then restores the data register.
    /// </summary>
    public (bool ok, byte readback, byte status) ProbePort(int baseAddr, bool isSecond)
    {
        int register = isSecond ? 2 : 0;
        if (IsSimulated)
            return (true, 0x55, SimulatedStatus);
        lock (_lock)
        {
            InpOutWrite(baseAddr, 0x55);
            byte readback = In(baseAddr);
            byte status = In(baseAddr + 1);
            InpOutWrite(baseAddr, _shadow[register]);
            return (readback == 0x55, readback, status);
        }
    }

    private void InpOutWrite(int address, byte value)
    {
        if (_use64) InpOut64.Out32((short)address, value);
        else InpOut32.Out32((short)address, value);
    }

    /// <summary>Drives all outputs low.</summary>
    public void Dispose()
    {
        try
        {
            for (int r = 0; r < 4; r++) WriteRegister(r, 0);
        }
        catch { }
    }
}
