using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CncController.Services;

namespace CncController.Models;

/// <summary>
/// Machine I/O pin mapping and motion/spindle settings, persisted as JSON.
/// </summary>
public sealed class PinConfig
{
    /// <summary>
    /// The A axis settings (property A) are always persisted, whether or not this flag is set.
    /// </summary>
    public bool AAxisEnabled { get; set; } = false;
    public bool InvertSpindle { get; set; } = false;
    public bool InvertCoolant { get; set; } = false;

    public MachineMode Mode { get; set; }

    public ToolChangeMode ToolChangeMode { get; set; }

    /// <summary>Connection type (parallel port or network card).</summary>
    public ConnectionType Connection { get; set; }

    public bool MesaEncoderEnabled { get; set; } = false;

    /// <summary>Address of the second port.</summary>
    public int SecondPortAddress { get; set; }

    /// <summary>Acceleration profile type (0 = default).</summary>
    public int AccelProfileType { get; set; } = 0;

    // ---- Inversions and important machine parameters ----
    public bool InvertHome { get; set; } = false;
    public bool InvertLimits { get; set; } = false;
    public bool InvertEStop { get; set; } = false;

    /// <summary>Whether the emergency stop input is acted on.</summary>
    public bool EStopEnabled { get; set; } = false;

    /// <summary>Whether to act on inputs mapped to limit switches.</summary>
    public bool LimitsEnabled { get; set; } = false;
    /// <summary>
    /// Per-axis homing direction flags; Z defaults to true and X/Y to false.
    /// </summary>
    public bool XHomeDir { get; set; } = false;
    public bool YHomeDir { get; set; } = false;
    public double G28X { get; set; } = 0;
    public double G28Y { get; set; } = 0;
    public double G28Z { get; set; } = 0;
    public double G30X { get; set; } = 0;
    public double G30Y { get; set; } = 0;
    public double G30Z { get; set; } = 0;

    /// <summary>Whether movements are checked against the working volume (SoftLimit*).</summary>
    public bool SoftLimitsEnabled { get; set; } = false;

    public bool InvertPwm { get; set; } = false;
    public bool SpindlePwmEnabled { get; set; } = false;

    /// <summary>Minimum spindle speed RPM (S).</summary>
    public double SpindleMinRpm { get; set; } = 0;
    public bool SpindleStepDirEnabled { get; set; } = false;
    public bool InvertSpindleStep { get; set; } = false;
    public bool InvertSpindleDir { get; set; } = false;
    public bool InvertSpindleEnable { get; set; } = false;

    public bool InvertProbe { get; set; } = false;

    /// <summary>Maximum probe travel (mm).</summary>
    public double ProbeMaxTravel { get; set; }
    public bool InvertEncoder { get; set; } = false;

    /// <summary>Blind (open-loop) threading mode.</summary>
    public bool BlindThreadingMode { get; set; } = false;

    /// <summary>Invert encoder channel A (in addition to the global encoder invert).</summary>
    public bool InvertEncoderA { get; set; } = false;
    /// <summary>Invert encoder channel B. See InvertEncoderA.</summary>
    public bool InvertEncoderB { get; set; } = false;

    /// <summary>
    /// Both channel bits must be assigned (&gt;= 0); a single mapped channel does not count as
    /// quadrature.
    /// </summary>
    [JsonIgnore] public bool HasQuadratureEncoder => EncoderABit >= 0 && EncoderBBit >= 0;

    /// <summary>TRUE while homing is running (not persisted).</summary>
    [JsonIgnore] public bool HomingActive { get; set; } = false;

    // ---- Spindle output control (which bit and which PORT it drives) ----
    //
    // SpindlePin (and CoolantPin) get an encoded number:
    //   0..7  -> primary output port's D pin (Pin2..Pin9)
    //   10..13 -> primary output port's C pin (Pin1, Pin14, Pin16, Pin17)
    //   20..27 -> second output port's D pin (Pin2..Pin9)
    //   30..33 -> second output port's C pin (Pin1, Pin14, Pin16, Pin17)

    /// <summary>Spindle data-pin mask: 0 if the pin is a control pin.</summary>
    [JsonIgnore] public byte SpindleMask  => IsControlPin(SpindlePin)  ? (byte)0 : (byte)(1 << PinBit(SpindlePin));
    /// <summary>Coolant data-pin mask: 0 if the pin is a control pin.</summary>
    [JsonIgnore] public byte CoolantMask  => IsControlPin(CoolantPin) ? (byte)0 : (byte)(1 << PinBit(CoolantPin));
    /// <summary>Spindle control-pin mask: 0 if the pin isn't a control pin.</summary>
    [JsonIgnore] public byte SpindleCtrlMask  => IsControlPin(SpindlePin)  ? (byte)(1 << PinBit(SpindlePin)) : (byte)0;
    /// <summary>Coolant control-pin mask: 0 if the pin isn't a control pin.</summary>
    [JsonIgnore] public byte CoolantCtrlMask  => IsControlPin(CoolantPin) ? (byte)(1 << PinBit(CoolantPin))  : (byte)0;

    /// <summary>
    /// Only the C-pin ranges of either port count as control pins; any other value, including -1,
    /// is treated as a data pin by the mask properties.
    /// </summary>
    public static bool IsControlPin(int pin) => pin is >= 10 and <= 13 || pin is >= 30 and <= 33; // C pins of primary/second output port

    /// <summary>Step pulse width in microseconds.</summary>
    public double PulseWidthUs { get; set; } = 5.0;

    /// <summary>Direction setup time in microseconds before a STEP pulse.</summary>
    public double DirSetupUs { get; set; } = 10.0;

    /// <summary>Maximum step frequency (Hz).</summary>
    public double MaxStepFrequency { get; set; } = 60_000.0;

    /// <summary>Path tolerance [mm].</summary>
    public double PathTolerance { get; set; } = 0.05;

    /// <summary>Number of moves to look ahead when planning feedrate.</summary>
    public int LookAheadSize { get; set; } = 200;

    /// <summary>
    /// Encoded pin numbers: 6 is bit 6 of the primary data port. The data masks shift by the bit
    /// index within the port, so 1 &lt;&lt; 6 = 0x40 here.
    /// </summary>
    public int SpindlePin { get; set; } = 6;      // D6 (Pin 8)
    /// <summary>
    /// With 7 the data mask is 1 &lt;&lt; 7 = 0x80, the highest bit a byte mask can hold.
    /// </summary>
    public int CoolantPin { get; set; } = 7;      // D7 (Pin 9)

    /// <summary>Diameter mode: X values are interpreted as diameters (lathe convention).</summary>
    public bool DiameterMode { get; set; } = true;

    public string GrblPort { get; set; } = "";
    public int GrblBaudRate { get; set; } = 115200;

    // ---- Mesa network connection ----
    public string MesaIpAddress { get; set; } = "192.168.1.121";
    /// <summary>
    /// Mesa pins use -1 for "not assigned", not the parallel-port pin encoding.
    /// </summary>
    public int    MesaSpindlePin  { get; set; } = -1;
    public int    MesaCoolantPin  { get; set; } = -1;

    // ---- Mesa spindle output ----
    /// <summary>Spindle output mode (default "Relay").</summary>
    public string MesaSpindleMode { get; set; } = "Relay";
    /// <summary>PWM carrier frequency (Hz).</summary>
    public double MesaSpindlePwmHz { get; set; } = 5000.0;
    /// <summary>For step mode: steps per spindle revolution.</summary>
    public double MesaSpindleStepsPerRev { get; set; } = 200.0;
    /// <summary>Maximum spindle speed (RPM).</summary>
    public double MesaSpindleMaxRpm { get; set; } = 3000.0;
    /// <summary>Spindle acceleration/deceleration limit (RPM/s).</summary>
    public double MesaSpindleAccelRpmPerSec { get; set; } = 500.0;
    /// <summary>Step pulse width (µs).</summary>
    public double MesaSpindleStepWidthUs { get; set; } = 25.0;
    /// <summary>Mesa emergency stop pin (-1 = not used).</summary>
    public int MesaEStopPin { get; set; } = -1;      // -1 = nincs
    /// <summary>Limit switch pins (-1 = not used).</summary>
    public int MesaXLimitPin { get; set; } = -1;
    public int MesaYLimitPin { get; set; } = -1;
    public int MesaZLimitPin { get; set; } = -1;
    /// <summary>
    /// Parallel-port base I/O address in decimal; 888 equals 0x378.
    /// </summary>
    public int PortAddress { get; set; } = 888;

    public double JogFeedRate { get; set; } = 1000.0;  // mm/min
    public double JogStepSize { get; set; } = 1.0;     // mm
    public double AccelMmPerSec2 { get; set; } = 100.0;
    public double RapidFeedRate { get; set; } = 5000.0;

    // Homing
    public int XHomeBit { get; set; } = -1;
    public int YHomeBit { get; set; } = -1;
    public int ZHomeBit { get; set; } = -1;
    public int XLimitBit { get; set; } = -1;
    public int YLimitBit { get; set; } = -1;
    public int ZLimitBit { get; set; } = -1;
    public int EStopStatusBit { get; set; } = -1;
    public bool ZHomeDir { get; set; } = true;
    public double HomeFastRate { get; set; } = 1000.0;      // mm/min
    public double HomeSlowRate { get; set; } = 100.0;       // mm/min
    public double HomeBackoff { get; set; } = 2.0;          // mm

    /// <summary>Homing search mode (default "Unlimited").</summary>
    public string HomeSearchMode { get; set; } = "Unlimited";

    /// <summary>Maximum distance traveled while searching for the switch [mm]</summary>
    public double HomeMaxSearchDistance { get; set; } = 200.0;

    /// <summary>Maximum number of homing attempts</summary>
    public int HomeMaxAttempts { get; set; } = 3;

    /// <summary>Soft limit — negative X minimum position [mm]</summary>
    public double SoftLimitXMin { get; set; } = -500.0;

    /// <summary>Soft limit — positive X maximum position [mm]</summary>
    public double SoftLimitXMax { get; set; } = 500.0;

    /// <summary>Soft limit — negative Y minimum position [mm]</summary>
    public double SoftLimitYMin { get; set; } = -500.0;

    /// <summary>Soft limit — positive Y maximum position [mm]</summary>
    public double SoftLimitYMax { get; set; } = 500.0;

    /// <summary>Soft limit — negative Z minimum position [mm]</summary>
    public double SoftLimitZMin { get; set; } = -100.0;

    /// <summary>Soft limit — positive Z maximum position [mm]</summary>
    public double SoftLimitZMax { get; set; } = 100.0;

    // ---- Analog spindle PWM ----

    /// <summary>PWM output pin (same encoding as SpindlePin); -1 = not used</summary>
    public int SpindlePwmPin { get; set; } = -1;

    /// <summary>PWM carrier frequency [Hz]</summary>
    public double SpindlePwmFrequency { get; set; } = 1000.0;

    /// <summary>Maximum spindle speed [1/min]</summary>
    public double SpindleMaxRpm { get; set; } = 24000.0;

    // ---- Step/Dir spindle mode ----

    /// <summary>Spindle STEP pin (same encoding as SpindlePin); -1 = not set</summary>
    public int SpindleStepPin { get; set; } = -1;

    /// <summary>Spindle DIR pin (same encoding); -1 = not set</summary>
    public int SpindleDirPin { get; set; } = -1;

    /// <summary>Spindle ENABLE output pin (-1 = not used)</summary>
    public int SpindleEnablePin { get; set; } = -1;

    /// <summary>Spindle steps per revolution</summary>
    public int SpindleStepsPerRev { get; set; } = 10000;

    public double SpindleAccelRpmPerSec { get; set; } = 500.0;

    public double SpindleHomeFastRpm { get; set; } = 120.0;
    public double SpindleHomeSlowRpm { get; set; } = 15.0;

    // ---- Blind threading tuning ----
    public double TapReverseLeadCoastFactor { get; set; } = 1.0;
    public double TapOvershootTolerancePitch { get; set; } = 1.5;
    public double TapReverseWatchdogRevs { get; set; } = 1.0;

    public double SpindleSpinUpSeconds { get; set; } = 3.0;

    /// <summary>Spindle index (once-per-revolution) input bit; -1 = not used.</summary>
    public int SpindleEncoderBit { get; set; } = -1;

    /// <summary>Tool-length probe input bit; -1 = not used.</summary>
    public int ProbeBit { get; set; } = -1;
    /// <summary>Pulses per spindle revolution.</summary>
    public int EncoderPulsesPerRev { get; set; } = 1;

    /// <summary>Encoder channel A input bit; -1 = not used.</summary>
    public int EncoderABit { get; set; } = -1;
    public int EncoderBBit { get; set; } = -1;
    public int EncoderCPR { get; set; } = 100;

    /// <summary>
    /// Status bit labels (0..7) for the primary and the second port.
    /// </summary>
    [JsonIgnore] public static readonly string[] StatusBitNames = new[] { "S0 (N/A)", "S1 (N/A)", "S2 (N/A)", "S3 (Pin 15)", "S4 (Pin 13)", "S5 (Pin 12)", "S6 (Pin 10)", "S7 (Pin 11, HW inv)" };
    [JsonIgnore] public static readonly string[] StatusBitNames2 = new[] { "2:S0 (N/A)", "2:S1 (N/A)", "2:S2 (N/A)", "2:S3 (Pin 15)", "2:S4 (Pin 13)", "2:S5 (Pin 12)", "2:S6 (Pin 10)", "2:S7 (Pin 11, HW inv)" };

    /// <summary>
    /// Digital output pins, primary then second port.
    /// The number encodes which port and which bit:
    ///   0..7   -> primary data port     Pin2..Pin9
    ///   10..13 -> primary control port  Pin1,Pin14,Pin16,Pin17
    ///   20..27 -> second data port      2:Pin2..2:Pin9
    ///   30..33 -> second control port   2:Pin1,2:Pin14,2:Pin16,2:Pin17
    /// </summary>
    [JsonIgnore] public static readonly (int val, string label)[] OutputPins = new[]
    {
        (0, "D0 (Pin 2)"),  (1, "D1 (Pin 3)"),  (2, "D2 (Pin 4)"),
        (3, "D3 (Pin 5)"),  (4, "D4 (Pin 6)"),  (5, "D5 (Pin 7)"),
        (6, "D6 (Pin 8)"),  (7, "D7 (Pin 9)"),
        (10, "C0 (Pin 1)"), (11, "C1 (Pin 14)"), (12, "C2 (Pin 16)"), (13, "C3 (Pin 17)"),
        (20, "2:D0 (Pin 2)"), (21, "2:D1 (Pin 3)"), (22, "2:D2 (Pin 4)"),
        (23, "2:D3 (Pin 5)"), (24, "2:D4 (Pin 6)"), (25, "2:D5 (Pin 7)"),
        (26, "2:D6 (Pin 8)"), (27, "2:D7 (Pin 9)"),
        (30, "2:C0 (Pin 1)"), (31, "2:C1 (Pin 14)"), (32, "2:C2 (Pin 16)"), (33, "2:C3 (Pin 17)"),
    };

    /// <summary>Data port pin names.</summary>
    [JsonIgnore] public static readonly string[] PinNames = new[]
    {
        "D0 (Pin 2)", "D1 (Pin 3)", "D2 (Pin 4)", "D3 (Pin 5)",
        "D4 (Pin 6)", "D5 (Pin 7)", "D6 (Pin 8)", "D7 (Pin 9)"
    };

    /// <summary>
    /// These four ranges leave gaps (8..9, 14..19, 28..29); values there, or -1, belong to no port.
    /// </summary>
    public static bool IsPrimaryData(int pin) => pin >= 0 && pin <= 7;
    public static bool IsPrimaryControl(int pin) => pin >= 10 && pin <= 13;
    public static bool IsSecondData(int pin) => pin >= 20 && pin <= 27;
    public static bool IsSecondControl(int pin) => pin >= 30 && pin <= 33;

    /// <summary>Bit index within its port for an encoded pin number.</summary>
    public static int PinBit(int pin) => pin switch { < 30 => (pin < 20 ? (pin < 10 ? pin : pin - 10) : pin - 20), _ => pin - 30 };

    /// <summary>True if the encoded pin is on the second port.</summary>
    public static bool IsSecondPort(int pin) => pin >= 20;

    // ----------------------------------------------------------------
    // Timing values converted to Stopwatch ticks.
    // ----------------------------------------------------------------
    [JsonIgnore] public long PulseWidthTicks =>
        (long)(PulseWidthUs   * System.Diagnostics.Stopwatch.Frequency / 1_000_000.0);
    /// <summary>
    /// Like PulseWidthTicks, the cast truncates toward zero, so a sub-tick fraction of the
    /// microsecond value is dropped.
    /// </summary>
    [JsonIgnore] public long DirSetupTicks =>
        (long)(DirSetupUs * System.Diagnostics.Stopwatch.Frequency / 1_000_000.0);

    /// <summary>
    /// Axis step and dir pins use the same encoded numbering as SpindlePin; X, Y and Z default to
    /// primary data bits 0..5.
    /// </summary>
    public AxisPinConfig X { get; set; } = new() { StepPin = 0, DirPin = 1, StepsPerMm = 200.0 };
    public AxisPinConfig Y { get; set; } = new() { StepPin = 2, DirPin = 3, StepsPerMm = 200.0 };
    public AxisPinConfig Z { get; set; } = new() { StepPin = 4, DirPin = 5, StepsPerMm = 200.0 };
    /// <summary>4. tengely (A, forgó tengely)</summary>
    public AxisPinConfig A { get; set; } = new() { StepPin = 10, DirPin = 11, StepsPerMm = 44.444, MaxFeedRate = 3600.0, Accel = 360.0 };

    /// <summary>
    /// Settings live in the per-user roaming application data folder, shared by every instance run
    /// by that user.
    /// </summary>
    private static readonly string ConfigDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CncController");
    /// <summary>
    /// Save and Load both use this one fixed path; there is no per-machine file.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine(ConfigDir, "pinconfig.json");

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// Overwrites the whole file each time, including properties left at their defaults. JsonIgnore
    /// members such as HomingActive and the derived masks are not written.
    /// </summary>
    public void Save()
    {
        // Creates the folder on first save; this does nothing if the folder already exists.
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, JsonOpts));
    }

    /// <summary>
    /// Never throws on a missing, unreadable or malformed file; any of these yields a
    /// default-constructed config.
    /// </summary>
    public static PinConfig Load()
    {
        try
        {
            // Properties absent from the file keep their initializer defaults, so older files
            // missing newer keys still load.
            if (File.Exists(ConfigPath))
            {
                // A JSON literal null deserializes to null, so it falls back to defaults instead
                // of returning null.
                var c = JsonSerializer.Deserialize<PinConfig>(File.ReadAllText(ConfigPath), JsonOpts) ?? new PinConfig();
                // Both return paths pass MaxStepFrequency through DemoMode.ClampStepFrequency, so
                // the stored value never bypasses that clamp.
                c.MaxStepFrequency = DemoMode.ClampStepFrequency(c.MaxStepFrequency);
                return c;
            }
        }
        catch
        {
            // ignore - use defaults
        }
        // Reached when the file is absent or any read or deserialize exception was swallowed
        // above.
        var fresh = new PinConfig();
        fresh.MaxStepFrequency = DemoMode.ClampStepFrequency(fresh.MaxStepFrequency);
        return fresh;
    }

    /// <summary>Creates a deep copy via a JSON round-trip.</summary>
    public PinConfig Clone() =>
        JsonSerializer.Deserialize<PinConfig>(JsonSerializer.Serialize(this, JsonOpts), JsonOpts) ?? new PinConfig();
}
