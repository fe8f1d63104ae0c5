/*
 * Edits a machine configuration for a WPF settings dialog and drives test tools for three kinds of
 * hardware. A PinConfig passed to the constructor is kept as _original, and its Clone() becomes
 * _editing. Every bound property reads and writes _editing and raises change notifications for the
 * warnings and derived values that depend on it. Feed rates are kept under a step-frequency limit,
 * given by steps/mm × feed / 60, which the StepsPerMm, MaxFeedRate, MaxStepFrequency, Connection
 * and RapidFeedRate setters enforce through ClampFeedToStepLimit. Relay commands built in the
 * constructor run LPT port probes, the lazily created Stb4100Controller and Mesa7i96SController,
 * and Save or Cancel. DoSave copies the listed fields into _original, persists it and raises
 * RequestClose.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Text;
using CncController.Hardware;
using CncController.Localization;
using CncController.Models;
using CncController.Motion;
using CncController.Services;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace CncController.ViewModels
{
    /// <summary>
    /// Binding target for the settings dialog. Only DoSave writes into the configuration object it
    /// was built with, and the ReleaseStb4100 and ReleaseMesa methods are public so the caller can
    /// free hardware handles when the dialog closes.
    /// </summary>
    public sealed class SettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// The configuration passed in by the caller. DoSave copies fields into it one by one, so a
        /// field added to PinConfig also needs a line there before it can be saved.
        /// </summary>
        private readonly PinConfig _original;
        /// <summary>
        /// Working copy taken from _original.Clone(). Every property setter writes here, so Cancel
        /// only has to close the dialog and nothing reaches _original.
        /// </summary>
        private readonly PinConfig _editing;

        /// <summary>
        /// Set to true only at the end of DoSave, after _original.Save() has returned without
        /// throwing. A caller can check it once the dialog closes.
        /// </summary>
        public bool Saved { get; private set; }

        /// <summary>
        /// Picks the input list for the active connection: the Mesa GPIO list, the STB4100 I1..I4
        /// list, or the LPT status/control bit list for every other connection. The Connection
        /// setter raises a change for this property, so a bound ComboBox swaps its list when the
        /// adapter type changes.
        /// </summary>
        public ObservableCollection<PinItem> InputSelectorItems
            => IsMesa ? MesaInputItems : (IsStb4100 ? Stb4100InputItems : StatusBitItems);
        /// <summary>
        /// Output-pin choices built in the constructor from PinConfig.OutputPins. Entry 0 is the
        /// "None" item with value −1.
        /// </summary>
        public ObservableCollection<PinItem> PinItems { get; } = new ObservableCollection<PinItem>();
        public ObservableCollection<PinItem> StatusBitItems { get; } = new ObservableCollection<PinItem>();
        public ObservableCollection<PinItem> Stb4100InputItems { get; } = new ObservableCollection<PinItem>();
        public System.Collections.ObjectModel.ObservableCollection<PinItem> MesaInputItems { get; } = new System.Collections.ObjectModel.ObservableCollection<PinItem>();
        public ObservableCollection<PinItem> PwmPinItems { get; } = new ObservableCollection<PinItem>();
        public ObservableCollection<PinItem> SpindlePinItems { get; } = new ObservableCollection<PinItem>();
        /// <summary>
        /// Fixed choices for HomeSearchMode. IsHomeSearchLimited compares against "Limited" without
        /// regard to case.
        /// </summary>
        public IReadOnlyList<string> HomeSearchModeItems { get; } = new[] { "Unlimited", "Limited" };
        public ObservableCollection<string> AvailablePorts { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Preset serial speeds offered for GrblBaudRate. GrblBaudRate itself does not check that
        /// its value is in this list.
        /// </summary>
        public ObservableCollection<int> BaudRates { get; } = new ObservableCollection<int> { 9600, 19200, 38400, 57600, 115200, 230400 };

        public MachineMode Mode
        {
            get => _editing.Mode;
            // Switching between lathe and mill changes whether Y counts in the warnings, the
            // jog-derived accel and the rapid. That is why the setter raises every lathe-dependent
            // flag and then RaiseAxisDerivedChanged.
            set
            {
                _editing.Mode = value;
                OnPropertyChanged(nameof(Mode));
                OnPropertyChanged(nameof(IsLathe));
                OnPropertyChanged(nameof(IsNotLathe));
                OnPropertyChanged(nameof(IsMesaAndNotLathe));
                OnPropertyChanged(nameof(IsNotMesaAndNotLathe));
                // RaiseAxisDerivedChanged refreshes the derived jog values and the step-frequency
                // warnings, whose Y checks are skipped in lathe mode.
                RaiseAxisDerivedChanged();
            }
        }

        /// <summary>
        /// In lathe mode the Y axis is left out of HasStepFreqLimitWarning, HasAxisMaxFeedWarning,
        /// DeriveAccelFromAxes and DeriveRapidFromAxisMax.
        /// </summary>
        public bool IsLathe => _editing.Mode == MachineMode.Lathe;
        public bool IsNotLathe => _editing.Mode != MachineMode.Lathe;

        public bool DiameterMode
        {
            get => _editing.DiameterMode;
            set { _editing.DiameterMode = value; OnPropertyChanged(nameof(DiameterMode)); }
        }

        // ---------- Tool-change ----------
        public ToolChangeMode ToolChangeMode
        {
            get => _editing.ToolChangeMode;
            set { _editing.ToolChangeMode = value; OnPropertyChanged(nameof(ToolChangeMode)); }
        }

        // ---------- Pin assignments ----------
        public int XStepPin
        {
            get => _editing.X.StepPin;
            // A step pin change can move an axis between the first port (index below 20) and the
            // second port (index 20 or more), so the onboard-LPT jitter warning is re-evaluated.
            set { _editing.X.StepPin = value; OnPropertyChanged(nameof(XStepPin)); OnPropertyChanged(nameof(OnboardLptJitterWarning)); OnPropertyChanged(nameof(HasOnboardLptJitterWarning)); }
        }
        public int XDirPin
        {
            get => _editing.X.DirPin;
            set { _editing.X.DirPin = value; OnPropertyChanged(nameof(XDirPin)); }
        }
        public bool XInvertStep { get => _editing.X.InvertStep; set { _editing.X.InvertStep = value; OnPropertyChanged(nameof(XInvertStep)); } }
        public bool XInvertDir { get => _editing.X.InvertDir; set { _editing.X.InvertDir = value; OnPropertyChanged(nameof(XInvertDir)); } }

        /// <summary>
        /// Changing resolution can push the axis over the step-frequency limit at its current max
        /// feed. The setter lowers the feed when needed but never raises it back.
        /// </summary>
        public double XStepsPerMm
        {
            get => _editing.X.StepsPerMm;
            set
            {
                // The new steps/mm must be stored before the clamp is computed, because
                // ClampFeedToStepLimit gets it as an argument and the warnings read it from
                // _editing.
                _editing.X.StepsPerMm = value;
                // Example with a limit of 99,500 Hz: steps/mm going from 200 to 400 gives
                // floor(99500 / 400 × 60) = 14,925 mm/min. A stored max feed of 20,000 is then cut
                // to 14,925.
                double clamped = ClampFeedToStepLimit(value, _editing.X.MaxFeedRate);
                // Only a real reduction sets StepFreqAutoLimited here. A value already within the
                // limit leaves the flag as it was, unlike the MaxFeedRate setter, which can clear
                // it.
                if (clamped < _editing.X.MaxFeedRate)
                {
                    _editing.X.MaxFeedRate = clamped;
                    StepFreqAutoLimited = true;
                    OnPropertyChanged(nameof(XMaxFeedRate));
                    RaiseAxisDerivedChanged();
                }
                OnPropertyChanged(nameof(XStepsPerMm));
                // The step rate shown for the axis depends on steps/mm even when the feed was not
                // clipped, so the warning texts are refreshed every time.
                RaiseStepFreqWarningChanged();
            }
        }
        /// <summary>
        /// The entered feed is clamped before it is stored. Whenever the feed is clamped the flag
        /// is set, and whenever it is not, the flag is cleared.
        /// </summary>
        public double XMaxFeedRate
        {
            get => _editing.X.MaxFeedRate;
            set
            {
                // Example: 200 steps/mm and a request of 35,000 mm/min against 99,500 Hz gives a
                // limit of floor(497.5 × 60) = 29,850, so 29,850 is stored.
                double clamped = ClampFeedToStepLimit(_editing.X.StepsPerMm, value);
                // A feed within the limit clears the flag, even if another axis was clipped
                // earlier.
                StepFreqAutoLimited = clamped < value;
                _editing.X.MaxFeedRate = clamped;
                OnPropertyChanged(nameof(XMaxFeedRate));
                RaiseAxisDerivedChanged();
            }
        }
        /// <summary>
        /// Axis acceleration feeds DeriveAccelFromAxes, so the derived jog values are refreshed
        /// too.
        /// </summary>
        public double XAccel { get => _editing.X.Accel; set { _editing.X.Accel = value; OnPropertyChanged(nameof(XAccel)); RaiseAxisDerivedChanged(); } }
        public double XBacklash { get => _editing.X.Backlash; set { _editing.X.Backlash = value; OnPropertyChanged(nameof(XBacklash)); } }

        /// <summary>
        /// Y repeats the X pattern. Its step pin change re-evaluates the onboard-LPT jitter
        /// warning.
        /// </summary>
        public int YStepPin
        {
            get => _editing.Y.StepPin;
            set { _editing.Y.StepPin = value; OnPropertyChanged(nameof(YStepPin)); OnPropertyChanged(nameof(OnboardLptJitterWarning)); OnPropertyChanged(nameof(HasOnboardLptJitterWarning)); }
        }
        public int YDirPin
        {
            get => _editing.Y.DirPin;
            set { _editing.Y.DirPin = value; OnPropertyChanged(nameof(YDirPin)); }
        }
        public bool YInvertStep { get => _editing.Y.InvertStep; set { _editing.Y.InvertStep = value; OnPropertyChanged(nameof(YInvertStep)); } }
        public bool YInvertDir { get => _editing.Y.InvertDir; set { _editing.Y.InvertDir = value; OnPropertyChanged(nameof(YInvertDir)); } }

        /// <summary>
        /// Same clamp-on-resolution rule as XStepsPerMm, applied to the Y axis.
        /// </summary>
        public double YStepsPerMm
        {
            get => _editing.Y.StepsPerMm;
            set
            {
                _editing.Y.StepsPerMm = value;
                double clamped = ClampFeedToStepLimit(value, _editing.Y.MaxFeedRate);
                if (clamped < _editing.Y.MaxFeedRate)
                {
                    _editing.Y.MaxFeedRate = clamped;
                    StepFreqAutoLimited = true;
                    OnPropertyChanged(nameof(YMaxFeedRate));
                    RaiseAxisDerivedChanged();
                }
                OnPropertyChanged(nameof(YStepsPerMm));
                RaiseStepFreqWarningChanged();
            }
        }
        /// <summary>
        /// Same clamp-on-entry rule as XMaxFeedRate. Y is clamped even in lathe mode, although the
        /// warnings skip it there.
        /// </summary>
        public double YMaxFeedRate
        {
            get => _editing.Y.MaxFeedRate;
            set
            {
                double clamped = ClampFeedToStepLimit(_editing.Y.StepsPerMm, value);
                StepFreqAutoLimited = clamped < value;
                _editing.Y.MaxFeedRate = clamped;
                OnPropertyChanged(nameof(YMaxFeedRate));
                RaiseAxisDerivedChanged();
            }
        }
        public double YAccel { get => _editing.Y.Accel; set { _editing.Y.Accel = value; OnPropertyChanged(nameof(YAccel)); RaiseAxisDerivedChanged(); } }
        public double YBacklash { get => _editing.Y.Backlash; set { _editing.Y.Backlash = value; OnPropertyChanged(nameof(YBacklash)); } }

        /// <summary>
        /// Z repeats the X pattern. Its step pin change re-evaluates the jitter warning.
        /// </summary>
        public int ZStepPin
        {
            get => _editing.Z.StepPin;
            set { _editing.Z.StepPin = value; OnPropertyChanged(nameof(ZStepPin)); OnPropertyChanged(nameof(OnboardLptJitterWarning)); OnPropertyChanged(nameof(HasOnboardLptJitterWarning)); }
        }
        public int ZDirPin
        {
            get => _editing.Z.DirPin;
            set { _editing.Z.DirPin = value; OnPropertyChanged(nameof(ZDirPin)); }
        }
        public bool ZInvertStep { get => _editing.Z.InvertStep; set { _editing.Z.InvertStep = value; OnPropertyChanged(nameof(ZInvertStep)); } }
        public bool ZInvertDir { get => _editing.Z.InvertDir; set { _editing.Z.InvertDir = value; OnPropertyChanged(nameof(ZInvertDir)); } }

        /// <summary>
        /// Same clamp-on-resolution rule as XStepsPerMm, applied to the Z axis.
        /// </summary>
        public double ZStepsPerMm
        {
            get => _editing.Z.StepsPerMm;
            set
            {
                _editing.Z.StepsPerMm = value;
                double clamped = ClampFeedToStepLimit(value, _editing.Z.MaxFeedRate);
                if (clamped < _editing.Z.MaxFeedRate)
                {
                    _editing.Z.MaxFeedRate = clamped;
                    StepFreqAutoLimited = true;
                    OnPropertyChanged(nameof(ZMaxFeedRate));
                    RaiseAxisDerivedChanged();
                }
                OnPropertyChanged(nameof(ZStepsPerMm));
                RaiseStepFreqWarningChanged();
            }
        }
        /// <summary>
        /// Same clamp-on-entry rule as XMaxFeedRate, applied to the Z axis.
        /// </summary>
        public double ZMaxFeedRate
        {
            get => _editing.Z.MaxFeedRate;
            set
            {
                double clamped = ClampFeedToStepLimit(_editing.Z.StepsPerMm, value);
                StepFreqAutoLimited = clamped < value;
                _editing.Z.MaxFeedRate = clamped;
                OnPropertyChanged(nameof(ZMaxFeedRate));
                RaiseAxisDerivedChanged();
            }
        }
        public double ZAccel { get => _editing.Z.Accel; set { _editing.Z.Accel = value; OnPropertyChanged(nameof(ZAccel)); RaiseAxisDerivedChanged(); } }
        public double ZBacklash { get => _editing.Z.Backlash; set { _editing.Z.Backlash = value; OnPropertyChanged(nameof(ZBacklash)); } }

        // ---------- A (forgó) tengely ----------
        public bool AAxisEnabled { get => _editing.AAxisEnabled; set { _editing.AAxisEnabled = value; OnPropertyChanged(nameof(AAxisEnabled)); } }
        /// <summary>
        /// The A step pin raises the jitter-warning notifications, but AnyAxisOnPort checks only
        /// the X, Y and Z step pins, so the warning's value does not depend on it.
        /// </summary>
        public int AStepPin
        {
            get => _editing.A.StepPin;
            set { _editing.A.StepPin = value; OnPropertyChanged(nameof(AStepPin)); OnPropertyChanged(nameof(OnboardLptJitterWarning)); OnPropertyChanged(nameof(HasOnboardLptJitterWarning)); }
        }
        public int ADirPin { get => _editing.A.DirPin; set { _editing.A.DirPin = value; OnPropertyChanged(nameof(ADirPin)); } }
        public bool AInvertStep { get => _editing.A.InvertStep; set { _editing.A.InvertStep = value; OnPropertyChanged(nameof(AInvertStep)); } }
        public bool AInvertDir { get => _editing.A.InvertDir; set { _editing.A.InvertDir = value; OnPropertyChanged(nameof(AInvertDir)); } }
        /// <summary>
        /// The rotary axis keeps its steps per degree in the same StepsPerMm field of the axis
        /// object, shown here under a degree-based name.
        /// </summary>
        public double AStepsPerDeg { get => _editing.A.StepsPerMm; set { _editing.A.StepsPerMm = value; OnPropertyChanged(nameof(AStepsPerDeg)); } }
        /// <summary>
        /// Unlike X/Y/Z, the A feed is stored as entered. It is not clamped to the step-frequency
        /// limit and is not part of MaxActiveStepsPerMm or the derived jog values.
        /// </summary>
        public double AMaxFeedDegPerMin { get => _editing.A.MaxFeedRate; set { _editing.A.MaxFeedRate = value; OnPropertyChanged(nameof(AMaxFeedDegPerMin)); } }
        public double AAccelDegPerSec2 { get => _editing.A.Accel; set { _editing.A.Accel = value; OnPropertyChanged(nameof(AAccelDegPerSec2)); } }
        public double ABacklash { get => _editing.A.Backlash; set { _editing.A.Backlash = value; OnPropertyChanged(nameof(ABacklash)); } }

        // ---------- Soft limits ----------
        public bool SoftLimitsEnabled { get => _editing.SoftLimitsEnabled; set { _editing.SoftLimitsEnabled = value; OnPropertyChanged(nameof(SoftLimitsEnabled)); } }
        /// <summary>
        /// Soft-limit bounds are stored as entered, even if Min exceeds Max. DoSave swaps any
        /// inverted pair before copying.
        /// </summary>
        public double SoftLimitXMin { get => _editing.SoftLimitXMin; set { _editing.SoftLimitXMin = value; OnPropertyChanged(nameof(SoftLimitXMin)); } }
        public double SoftLimitXMax { get => _editing.SoftLimitXMax; set { _editing.SoftLimitXMax = value; OnPropertyChanged(nameof(SoftLimitXMax)); } }
        public double SoftLimitYMin { get => _editing.SoftLimitYMin; set { _editing.SoftLimitYMin = value; OnPropertyChanged(nameof(SoftLimitYMin)); } }
        public double SoftLimitYMax { get => _editing.SoftLimitYMax; set { _editing.SoftLimitYMax = value; OnPropertyChanged(nameof(SoftLimitYMax)); } }
        public double SoftLimitZMin { get => _editing.SoftLimitZMin; set { _editing.SoftLimitZMin = value; OnPropertyChanged(nameof(SoftLimitZMin)); } }
        public double SoftLimitZMax { get => _editing.SoftLimitZMax; set { _editing.SoftLimitZMax = value; OnPropertyChanged(nameof(SoftLimitZMax)); } }

        // ---------- Spindle / coolant ----------
        public int SpindlePin { get => _editing.SpindlePin; set { _editing.SpindlePin = value; OnPropertyChanged(nameof(SpindlePin)); } }
        public int CoolantPin { get => _editing.CoolantPin; set { _editing.CoolantPin = value; OnPropertyChanged(nameof(CoolantPin)); } }
        public bool InvertSpindle { get => _editing.InvertSpindle; set { _editing.InvertSpindle = value; OnPropertyChanged(nameof(InvertSpindle)); } }
        public bool InvertCoolant { get => _editing.InvertCoolant; set { _editing.InvertCoolant = value; OnPropertyChanged(nameof(InvertCoolant)); } }

        // ---------- Port ----------
        public int PortAddress
        {
            get => _editing.PortAddress;
            // The port address decides both the onboard-LPT jitter warning and the PCI-range
            // warning, so all four dependent properties are raised.
            set
            {
                _editing.PortAddress = value;
                OnPropertyChanged(nameof(PortAddress));
                OnPropertyChanged(nameof(OnboardLptJitterWarning));
                OnPropertyChanged(nameof(HasOnboardLptJitterWarning));
                OnPropertyChanged(nameof(PciLptCompatWarning));
                OnPropertyChanged(nameof(HasPciLptCompatWarning));
            }
        }
        public int SecondPortAddress
        {
            get => _editing.SecondPortAddress;
            // Same dependencies as PortAddress. The jitter check for this port looks at step pins
            // with index 20 or above.
            set
            {
                _editing.SecondPortAddress = value;
                OnPropertyChanged(nameof(SecondPortAddress));
                OnPropertyChanged(nameof(OnboardLptJitterWarning));
                OnPropertyChanged(nameof(HasOnboardLptJitterWarning));
                OnPropertyChanged(nameof(PciLptCompatWarning));
                OnPropertyChanged(nameof(HasPciLptCompatWarning));
            }
        }

        public double JogFeedRate { get => _editing.JogFeedRate; set { _editing.JogFeedRate = value; OnPropertyChanged(nameof(JogFeedRate)); } }
        public double JogStepSize { get => _editing.JogStepSize; set { _editing.JogStepSize = value; OnPropertyChanged(nameof(JogStepSize)); } }

        /// <summary>
        /// Pulse width sets MaxAchievableStepFreq as 1e6 / (2 × width). The pulse-width warning
        /// compares that value against MaxStepFrequency.
        /// </summary>
        public double PulseWidthUs
        {
            get => _editing.PulseWidthUs;
            set
            {
                _editing.PulseWidthUs = value;
                OnPropertyChanged(nameof(PulseWidthUs));
                OnPropertyChanged(nameof(MaxAchievableStepFreq));
                OnPropertyChanged(nameof(PulseWidthFreqWarning));
                OnPropertyChanged(nameof(HasPulseWidthFreqWarning));
            }
        }
        public double DirSetupUs { get => _editing.DirSetupUs; set { _editing.DirSetupUs = value; OnPropertyChanged(nameof(DirSetupUs)); } }

        public double MaxStepFrequency
        {
            get => _editing.MaxStepFrequency;
            set
            {
                // The value passes through DemoMode.ClampStepFrequency before it is stored, so the
                // getter can return something other than what was entered.
                _editing.MaxStepFrequency = DemoMode.ClampStepFrequency(value);
                OnPropertyChanged(nameof(MaxStepFrequency));
                OnPropertyChanged(nameof(OnboardLptJitterWarning));
                OnPropertyChanged(nameof(HasOnboardLptJitterWarning));
                OnPropertyChanged(nameof(PulseWidthFreqWarning));
                OnPropertyChanged(nameof(HasPulseWidthFreqWarning));
                // A lower step-frequency ceiling can leave stored feeds over the limit, so each
                // axis feed and the rapid are clipped again. A higher ceiling does not raise them
                // back.
                ReclampAxisFeeds();
            }
        }

        /// <summary>A Step pulzus szélességéből adódó max lépésfrekvencia (min periódus = 2×PulseWidth).</summary>
        public double MaxAchievableStepFreq
            => _editing.PulseWidthUs > 0 ? 1e6 / (2.0 * _editing.PulseWidthUs) : double.PositiveInfinity;

        /// <summary>
        /// Example: a 5 µs pulse gives 1e6 / 10 = 100,000 Hz, so a MaxStepFrequency of 120,000
        /// triggers the warning. A width of 0 or less never warns, because the achievable frequency
        /// is then infinite.
        /// </summary>
        public bool HasPulseWidthFreqWarning
            => _editing.PulseWidthUs > 0 && _editing.MaxStepFrequency > MaxAchievableStepFreq;

        public string PulseWidthFreqWarning
        {
            get
            {
                // Callers get an empty string rather than null when there is nothing to warn
                // about, so a bound TextBlock simply shows nothing.
                if (!HasPulseWidthFreqWarning) return string.Empty;
                // The suggested ceiling is floored to whole kHz. With 100,000 Hz achievable it
                // suggests ≤ 100 kHz.
                return $"⚠ A Step pulzus szelessege ({_editing.PulseWidthUs:0.##} µs) fizikailag korlatozza a max lephato frekvenciat ~{MaxAchievableStepFreq / 1000.0:0.#} kHz-re " +
                       $"(min periodus = 2×PulseWidth). A beallitott Max step freq ({_editing.MaxStepFrequency / 1000.0:0.#} kHz) ennel nagyobb -> " +
                       $"a tulgyors pulzusok kimaradnak, hosszu futason tengely-drift jelentkezik. " +
                       $"Csokkentsd a Step (µs) erteket, vagy a Max step freq-et ≤ {Math.Floor(MaxAchievableStepFreq / 1000.0):0} kHz-re.";
            }
        }

        /// <summary>
        /// Matches only the three classic ISA parallel-port base addresses (0x378, 0x278, 0x3BC).
        /// Any other address counts as not onboard.
        /// </summary>
        private static bool IsLikelyOnboardLpt(int addr) => addr == 0x378 || addr == 0x278 || addr == 0x3BC;

        /// <summary>
        /// Pin indices from 20 upward count as the second port. For example, index 22 gives true
        /// for second = true, and index 5 gives true for second = false.
        /// </summary>
        private bool AxisOnPort(int pinIndex, bool second)
        {
            // −1 is the "None" value, so an unassigned step pin is on neither port.
            if (pinIndex < 0) return false;
            return (pinIndex >= 20) == second;
        }

        /// <summary>
        /// Only X, Y and Z step pins are checked. Direction pins and the A axis do not count toward
        /// the jitter warning.
        /// </summary>
        private bool AnyAxisOnPort(bool second)
            => AxisOnPort(_editing.X.StepPin, second) || AxisOnPort(_editing.Y.StepPin, second) || AxisOnPort(_editing.Z.StepPin, second);

        /// <summary>
        /// Warns only when three things hold: the step ceiling is above 60,000 Hz, a port has one
        /// of the onboard addresses, and at least one X/Y/Z step pin sits on that port.
        /// </summary>
        public bool HasOnboardLptJitterWarning
        {
            get
            {
                // At or below 60,000 Hz no warning is given, whatever the port.
                if (_editing.MaxStepFrequency <= 60000) return false;
                if (IsLikelyOnboardLpt(_editing.PortAddress) && AnyAxisOnPort(false)) return true;
                // The second port is tested separately, so a second port at an onboard address
                // only warns if some axis step pin is 20 or above.
                if (IsLikelyOnboardLpt(_editing.SecondPortAddress) && AnyAxisOnPort(true)) return true;
                return false;
            }
        }

        public string OnboardLptJitterWarning
        {
            get
            {
                if (!HasOnboardLptJitterWarning) return string.Empty;
                // The message is built by joining three localized fragments with no separator
                // added in between.
                return Loc.Get("Cs_AzAlaplapiLPTPortotLPC") + Loc.Get("Cs_AzLPCSMIEzenA") + Loc.Get("Cs_TeddATengelyeketAPCIPCIe");
            }
        }

        /// <summary>
        /// Inclusive range check: 0xD000 and 0xEFFF both match.
        /// </summary>
        private static bool IsLikelyPciLpt(int addr) => addr >= 0xD000 && addr <= 0xEFFF;

        public bool HasPciLptCompatWarning
            => IsLikelyPciLpt(_editing.PortAddress) || IsLikelyPciLpt(_editing.SecondPortAddress);

        public string PciLptCompatWarning
        {
            get
            {
                if (!HasPciLptCompatWarning) return string.Empty;
                // When both ports are in the range, the first port's address is the one reported.
                // It is printed as four hex digits, for example 0xD010 becomes "D010".
                int addr = IsLikelyPciLpt(_editing.PortAddress) ? _editing.PortAddress : _editing.SecondPortAddress;
                return Loc.Get("Cs_AMegadottPortcim0x") + addr.ToString("X4") + Loc.Get("Cs_PCIPCIeLPTKartyaraUtalSunix")
                       + Loc.Get("Cs_HaAPortTesztNem") + Loc.Get("Cs_EszkozkezeloTobbfunkciosAdapterekMultifu")
                       + Loc.Get("Cs_ASunixPCILPTKartya") + Loc.Get("Cs_KapcsoldBEACompatibilityMode")
                       + Loc.Get("Cs_EzSPPModbaKapcsoljaA");
            }
        }

        /// <summary>
        /// Editing this has only an indirect effect on save. DoSave stores DeriveAccelFromAxes()
        /// instead, which falls back to this value only when no usable axis acceleration exists.
        /// </summary>
        public double AccelMmPerSec2 { get => _editing.AccelMmPerSec2; set { _editing.AccelMmPerSec2 = value; OnPropertyChanged(nameof(AccelMmPerSec2)); } }
        public int AccelProfileType { get => _editing.AccelProfileType; set { _editing.AccelProfileType = value; OnPropertyChanged(nameof(AccelProfileType)); } }

        /// <summary>
        /// The rapid feed is clamped against the largest X/Y/Z steps/mm, because the finest axis
        /// reaches the step-frequency limit first.
        /// </summary>
        public double RapidFeedRate
        {
            get => _editing.RapidFeedRate;
            set
            {
                // Example: X 200, Y 400 and Z 800 steps/mm give a factor of 800. With 99,500 Hz
                // that allows floor(124.375 × 60) = 7,462 mm/min.
                double clamped = ClampFeedToStepLimit(MaxActiveStepsPerMm, value);
                StepFreqAutoLimited = clamped < value;
                _editing.RapidFeedRate = clamped;
                OnPropertyChanged(nameof(RapidFeedRate));
                RaiseStepFreqWarningChanged();
            }
        }

        /// <summary>
        /// Default step ceiling for STB4100 connections, and when MaxStepFrequency is 0 or less
        /// (see EffectiveMaxStepHz).
        /// </summary>
        private const double RecommendedMaxStepHz = 99500.0;   // 99,5 kHz
        private const double HardwareMaxStepHz = 99500.0;

        /// <summary>
        /// True when some feed was lowered by a step-frequency clamp. It makes
        /// HasStepFreqLimitWarning true even after the axis rates fit again.
        /// </summary>
        private bool _stepFreqAutoLimited;
        /// <summary>
        /// Created on first use by GetOrCreateStb4100 and set back to null by ReleaseStb4100. Every
        /// STB4100 command goes through the getter.
        /// </summary>
        private Stb4100Controller? _stb4100;
        private bool _isStb4100Connected;
        /// <summary>
        /// The Mesa input indicators use null for "unknown": the pin is unmapped, the read failed,
        /// or the LED timer is stopped.
        /// </summary>
        private bool? _mesaEStopLed;
        private bool? _mesaXLimitLed;
        private bool? _mesaYLimitLed;
        private bool? _mesaZLimitLed;
        private bool? _mesaEncoderALed;
        private bool? _mesaEncoderBLed;
        private bool? _mesaEncoderIndexLed;
        /// <summary>
        /// Polls the Mesa inputs every 200 ms while a card is connected. It is created once and
        /// reused.
        /// </summary>
        private DispatcherTimer? _mesaInputLedTimer;
        private bool _isMesaConnected;
        private Mesa7i96SController? _mesa;
        /// <summary>
        /// Jog and move commands refuse to run until DoMesaSafeInit sets this. It is cleared on
        /// disconnect and on release.
        /// </summary>
        private bool _mesaInitDone;
        /// <summary>
        /// One shared 200 ms timer updates the position display for both jog and move.
        /// </summary>
        private DispatcherTimer? _mesaPosTimer;
        private int _mesaJogAxis;
        private bool _isMesaJogging;
        private bool _isMesaMoving;
        private bool _isStb4100Monitoring;
        private bool _stb4100Input1;
        private bool _stb4100Input2;
        private bool _stb4100Input3;
        private bool _isStb4100DeltaProbeRunning;
        private bool _isStb4100Mach3ReplayRunning;
        private bool _isStb4100Mach3StreamTestRunning;
        private bool _isStb4100Mach3GcodeTestRunning;
        private bool _isStb4100PaceCeilingRunning;
        private bool _stb4100Input4;

        public bool StepFreqAutoLimited
        {
            get => _stepFreqAutoLimited;
            private set
            {
                // Notifications fire only on a real change, so repeated clamps do not flood the
                // binding.
                if (_stepFreqAutoLimited != value)
                {
                    _stepFreqAutoLimited = value;
                    OnPropertyChanged(nameof(StepFreqAutoLimited));
                    OnPropertyChanged(nameof(StepFreqLimitWarning));
                    OnPropertyChanged(nameof(HasStepFreqLimitWarning));
                }
            }
        }

        /// <summary>
        /// These per-axis step rates are read-only and are refreshed by RaiseStepFreqWarningChanged
        /// whenever a steps/mm, feed or rapid changes.
        /// </summary>
        public double XStepHz => AxisStepHz(_editing.X.StepsPerMm, _editing.X.MaxFeedRate);
        public double YStepHz => AxisStepHz(_editing.Y.StepsPerMm, _editing.Y.MaxFeedRate);
        public double ZStepHz => AxisStepHz(_editing.Z.StepsPerMm, _editing.Z.MaxFeedRate);

        /// <summary>TRUE, ha bárhol a hardver max lépésfrekvenciája fölé futna a
        /// tengely feedje, vagy a feed-klip miatt most kisebb lett, mint beadott
        /// érték.</summary>
        public bool HasStepFreqLimitWarning
            => StepFreqAutoLimited
               || XStepHz > EffectiveMaxStepHz
               || (!IsLathe && YStepHz > EffectiveMaxStepHz)
               || ZStepHz > EffectiveMaxStepHz;

        /// <summary>
        /// Lists each axis whose rate exceeds the ceiling. If none exceeds it but a clamp happened
        /// earlier, a different message explains the automatic reduction.
        /// </summary>
        public string StepFreqLimitWarning
        {
            get
            {
                if (!HasStepFreqLimitWarning) return string.Empty;

                // Collects entries such as "X: 120.5 kHz" for the axes over the ceiling.
                var over = new List<string>();
                void Check(string name, double hz)
                {
                    if (hz > EffectiveMaxStepHz)
                        over.Add($"{name}: {hz / 1000.0:0.#} kHz");
                }
                Check("X", XStepHz);
                if (!IsLathe) Check("Y", YStepHz);
                Check("Z", ZStepHz);

                // This branch is reached only when StepFreqAutoLimited alone made the warning
                // true.
                if (over.Count == 0)
                    return Loc.Format("Cs_AMegadottErtekAHardver", 99.5) + Loc.Get("Cs_EzertAutomatikusanALegnagyobbBiztonsagos");

                // The formatted messages always pass 99.5, whatever EffectiveMaxStepHz currently
                // is.
                string msg = Loc.Format("Cs_AStepFrekvenciaTULLEPIA", 99.5);
                return msg + $" ({string.Join(", ", over)}). " + Loc.Get("Cs_AKartyaLevagjaALepeseket") + Loc.Get("Cs_CsokkentsdAMaxMmmVagy")
                       + Loc.Format("Cs_UgyHogyStepsPerMmFeed60", 99.5);
            }
        }

        /// <summary>
        /// An STB4100 connection always uses the 99,500 Hz constant and ignores MaxStepFrequency.
        /// Other connections use MaxStepFrequency when it is positive, otherwise the same constant.
        /// </summary>
        private double EffectiveMaxStepHz
            => _editing.Connection == ConnectionType.Stb4100
               ? RecommendedMaxStepHz
               : (_editing.MaxStepFrequency > 0 ? _editing.MaxStepFrequency : RecommendedMaxStepHz);

        /// <summary>
        /// The rapid feed also moves every axis, so an axis is checked at whichever is larger, its
        /// own max feed or the rapid. A max feed of 0 or less counts as 0.
        /// </summary>
        private double EffectiveAxisFeed(double axisMaxFeed)
        {
            double f = axisMaxFeed > 0 ? axisMaxFeed : 0;
            // Example: axis max 3,000 mm/min with rapid 5,000 gives 5,000. At 200 steps/mm that is
            // 200 × 5000 / 60 ≈ 16,667 Hz.
            if (_editing.RapidFeedRate > f) f = _editing.RapidFeedRate;
            return f;
        }

        /// <summary>
        /// Converts mm/min to steps/s: steps/mm × feed / 60.
        /// </summary>
        private double AxisStepHz(double stepsPerMm, double axisMaxFeed)
        {
            // An axis with no resolution set reports 0 Hz, so it never triggers the warning.
            if (stepsPerMm <= 0) return 0;
            return stepsPerMm * EffectiveAxisFeed(axisMaxFeed) / 60.0;
        }

        /// <summary>
        /// Returns the requested feed unchanged when it already fits. Otherwise it returns the
        /// highest whole mm/min that keeps steps/mm × feed / 60 at or under EffectiveMaxStepHz.
        /// </summary>
        private double ClampFeedToStepLimit(double stepsPerMm, double requestedFeed)
        {
            // Zero or negative inputs are passed through untouched, so "not set" values are never
            // turned into a limit.
            if (stepsPerMm <= 0 || requestedFeed <= 0) return requestedFeed;
            // Floor keeps the result at or below the ceiling. For example, 99,500 / 300 × 60 =
            // 19,900 mm/min.
            double maxFeed = Math.Floor((EffectiveMaxStepHz / stepsPerMm) * 60.0);
            // Very high resolutions would floor to 0. Example: 10,000,000 steps/mm gives 0.597, so
            // the limit is raised to 1 mm/min.
            if (maxFeed < 1) maxFeed = 1;
            return requestedFeed > maxFeed ? maxFeed : requestedFeed;
        }

        /// <summary>
        /// Re-applies the step limit to all three axis feeds and the rapid after the ceiling or
        /// connection type changes. It only lowers values.
        /// </summary>
        private void ReclampAxisFeeds()
        {
            bool clipped = false;

            // Y is clamped here regardless of lathe mode.
            double cx = ClampFeedToStepLimit(_editing.X.StepsPerMm, _editing.X.MaxFeedRate);
            if (cx < _editing.X.MaxFeedRate) { _editing.X.MaxFeedRate = cx; clipped = true; OnPropertyChanged(nameof(XMaxFeedRate)); }

            double cy = ClampFeedToStepLimit(_editing.Y.StepsPerMm, _editing.Y.MaxFeedRate);
            if (cy < _editing.Y.MaxFeedRate) { _editing.Y.MaxFeedRate = cy; clipped = true; OnPropertyChanged(nameof(YMaxFeedRate)); }

            double cz = ClampFeedToStepLimit(_editing.Z.StepsPerMm, _editing.Z.MaxFeedRate);
            if (cz < _editing.Z.MaxFeedRate) { _editing.Z.MaxFeedRate = cz; clipped = true; OnPropertyChanged(nameof(ZMaxFeedRate)); }

            // The rapid uses the same largest-resolution factor as the RapidFeedRate setter.
            double maxStepsPerMm = MaxActiveStepsPerMm;
            double cr = ClampFeedToStepLimit(maxStepsPerMm, _editing.RapidFeedRate);
            if (cr < _editing.RapidFeedRate) { _editing.RapidFeedRate = cr; clipped = true; OnPropertyChanged(nameof(RapidFeedRate)); }

            // The flag is set only when something was cut. Otherwise its earlier state stays.
            if (clipped)
            {
                StepFreqAutoLimited = true;
                RaiseAxisDerivedChanged();
            }
            // Warnings are refreshed even when nothing was clipped, because EffectiveMaxStepHz may
            // have changed.
            RaiseStepFreqWarningChanged();
        }

        /// <summary>
        /// Raised after any axis feed, accel or mode change. It ends by also refreshing the
        /// step-frequency warnings.
        /// </summary>
        private void RaiseAxisDerivedChanged()
        {
            OnPropertyChanged(nameof(DerivedJogRapid));
            OnPropertyChanged(nameof(DerivedJogAccel));
            OnPropertyChanged(nameof(DerivedJogInfo));
            OnPropertyChanged(nameof(HasAxisMaxFeedWarning));
            OnPropertyChanged(nameof(AxisMaxFeedWarning));
            RaiseStepFreqWarningChanged();
        }

        /// <summary>
        /// Refreshes the computed step rates and both warning properties. None of them cache
        /// values, so a notification is all they need.
        /// </summary>
        private void RaiseStepFreqWarningChanged()
        {
            OnPropertyChanged(nameof(XStepHz));
            OnPropertyChanged(nameof(YStepHz));
            OnPropertyChanged(nameof(ZStepHz));
            OnPropertyChanged(nameof(HasStepFreqLimitWarning));
            OnPropertyChanged(nameof(StepFreqLimitWarning));
        }

        // =======================================================
        //  KÉZI JOG GYORSASÁG = SZÁRMAZTATOTT (tengelyekből)
        // =======================================================

        private double MaxActiveStepsPerMm
            => Math.Max(_editing.X.StepsPerMm, Math.Max(_editing.Y.StepsPerMm, _editing.Z.StepsPerMm));

        /// <summary>
        /// Both derived values are recomputed on every read from the current _editing axis values.
        /// DoSave stores these instead of the edited AccelMmPerSec2 and RapidFeedRate.
        /// </summary>
        public double DerivedJogRapid => DeriveRapidFromAxisMax();
        public double DerivedJogAccel => DeriveAccelFromAxes();

        /// <summary>
        /// Formats the derived rapid and accel through a localized template.
        /// RaiseAxisDerivedChanged refreshes it together with those values.
        /// </summary>
        public string DerivedJogInfo
        {
            get
            {
                return Loc.Format("Cs_SzarmaztatottJogGyorsjaratMmminGyorsulas", DerivedJogRapid, DerivedJogAccel);
            }
        }

        /// <summary>
        /// True when any counted axis has a max feed of 0 or less. Y is ignored in lathe mode.
        /// </summary>
        public bool HasAxisMaxFeedWarning
            => _editing.X.MaxFeedRate <= 0 || (!IsLathe && _editing.Y.MaxFeedRate <= 0) || _editing.Z.MaxFeedRate <= 0;

        public string AxisMaxFeedWarning
        {
            get
            {
                if (!HasAxisMaxFeedWarning) return string.Empty;
                return Loc.Get("Cs_EgyVagyTobbTengelyMax")
                       + Loc.Get("Cs_EbbolSzarmazikAKeziJog");
            }
        }

        /// <summary>
        /// Uses the smallest positive acceleration among the counted axes, so jogging never exceeds
        /// the weakest axis. Example: X 500, Y 300, Z 200 gives 200.
        /// </summary>
        private double DeriveAccelFromAxes()
        {
            double lim = double.PositiveInfinity;
            if (_editing.X.Accel > 0) lim = Math.Min(lim, _editing.X.Accel);
            // On a lathe Y is skipped. With X 500 and Z 0 the result is 500.
            if (!IsLathe && _editing.Y.Accel > 0) lim = Math.Min(lim, _editing.Y.Accel);
            if (_editing.Z.Accel > 0) lim = Math.Min(lim, _editing.Z.Accel);
            // If no axis has a positive accel, or the minimum is below 1 (e.g. 0.5), the result is
            // AccelMmPerSec2 when positive, otherwise 100.
            if (double.IsPositiveInfinity(lim) || lim < 1) lim = _editing.AccelMmPerSec2 > 0 ? _editing.AccelMmPerSec2 : 100.0;
            return lim;
        }

        /// <summary>
        /// Takes the largest positive max feed among the counted axes. Example: X 3,000, Y 4,000, Z
        /// 1,500 gives 4,000.
        /// </summary>
        private double DeriveRapidFromAxisMax()
        {
            double maxFeed = 0;
            if (_editing.X.MaxFeedRate > 0) maxFeed = Math.Max(maxFeed, _editing.X.MaxFeedRate);
            if (!IsLathe && _editing.Y.MaxFeedRate > 0) maxFeed = Math.Max(maxFeed, _editing.Y.MaxFeedRate);
            if (_editing.Z.MaxFeedRate > 0) maxFeed = Math.Max(maxFeed, _editing.Z.MaxFeedRate);
            // When no axis has a positive max feed, the result is the stored RapidFeedRate if
            // positive, otherwise 1,000 mm/min.
            if (maxFeed <= 0) return _editing.RapidFeedRate > 0 ? _editing.RapidFeedRate : 1000.0;
            return maxFeed;
        }

        // ---------- Spindle PWM / STEP-DIR ----------
        public int SpindlePwmPin { get => _editing.SpindlePwmPin; set { _editing.SpindlePwmPin = value; OnPropertyChanged(nameof(SpindlePwmPin)); } }
        public bool InvertPwm { get => _editing.InvertPwm; set { _editing.InvertPwm = value; OnPropertyChanged(nameof(InvertPwm)); } }
        /// <summary>
        /// PWM frequency and RPM range are stored as entered. No range check is applied here.
        /// </summary>
        public double SpindlePwmFrequency { get => _editing.SpindlePwmFrequency; set { _editing.SpindlePwmFrequency = value; OnPropertyChanged(nameof(SpindlePwmFrequency)); } }
        public double SpindleMinRpm { get => _editing.SpindleMinRpm; set { _editing.SpindleMinRpm = value; OnPropertyChanged(nameof(SpindleMinRpm)); } }
        public double SpindleMaxRpm { get => _editing.SpindleMaxRpm; set { _editing.SpindleMaxRpm = value; OnPropertyChanged(nameof(SpindleMaxRpm)); } }

        /// <summary>0 = be/ki, 1 = PWM, 2 = STEP/DIR.</summary>
        public int SpindleDriveType
        {
            // Two booleans hold the drive type. STEP/DIR wins when both are set, so the getter
            // returns 2 in that case.
            get
            {
                if (_editing.SpindleStepDirEnabled) return 2;
                return _editing.SpindlePwmEnabled ? 1 : 0;
            }
            set
            {
                // Any value other than 1 or 2 (0, or e.g. 5) clears both flags, which the getter
                // then reports as 0 (on/off).
                _editing.SpindlePwmEnabled = value == 1;
                _editing.SpindleStepDirEnabled = value == 2;
                OnPropertyChanged(nameof(SpindleDriveType));
                OnPropertyChanged(nameof(IsSpindleOnOff));
                OnPropertyChanged(nameof(IsSpindlePwm));
                OnPropertyChanged(nameof(IsSpindleStepDir));
            }
        }
        /// <summary>
        /// These three flags each compare SpindleDriveType against one code, so exactly one of them
        /// is true at any time.
        /// </summary>
        public bool IsSpindleOnOff => SpindleDriveType == 0;
        public bool IsSpindlePwm => SpindleDriveType == 1;
        public bool IsSpindleStepDir => SpindleDriveType == 2;

        /// <summary>
        /// STEP/DIR spindle pins and rates are stored unchecked. They use the same −1 "None"
        /// convention as the pin lists.
        /// </summary>
        public int SpindleStepPin { get => _editing.SpindleStepPin; set { _editing.SpindleStepPin = value; OnPropertyChanged(nameof(SpindleStepPin)); } }
        public int SpindleDirPin { get => _editing.SpindleDirPin; set { _editing.SpindleDirPin = value; OnPropertyChanged(nameof(SpindleDirPin)); } }
        public int SpindleEnablePin { get => _editing.SpindleEnablePin; set { _editing.SpindleEnablePin = value; OnPropertyChanged(nameof(SpindleEnablePin)); } }
        public bool InvertSpindleStep { get => _editing.InvertSpindleStep; set { _editing.InvertSpindleStep = value; OnPropertyChanged(nameof(InvertSpindleStep)); } }
        public bool InvertSpindleDir { get => _editing.InvertSpindleDir; set { _editing.InvertSpindleDir = value; OnPropertyChanged(nameof(InvertSpindleDir)); } }
        public bool InvertSpindleEnable { get => _editing.InvertSpindleEnable; set { _editing.InvertSpindleEnable = value; OnPropertyChanged(nameof(InvertSpindleEnable)); } }
        public int SpindleStepsPerRev { get => _editing.SpindleStepsPerRev; set { _editing.SpindleStepsPerRev = value; OnPropertyChanged(nameof(SpindleStepsPerRev)); } }
        public double SpindleAccelRpmPerSec { get => _editing.SpindleAccelRpmPerSec; set { _editing.SpindleAccelRpmPerSec = value; OnPropertyChanged(nameof(SpindleAccelRpmPerSec)); } }
        public double SpindleHomeFastRpm { get => _editing.SpindleHomeFastRpm; set { _editing.SpindleHomeFastRpm = value; OnPropertyChanged(nameof(SpindleHomeFastRpm)); } }
        public double SpindleHomeSlowRpm { get => _editing.SpindleHomeSlowRpm; set { _editing.SpindleHomeSlowRpm = value; OnPropertyChanged(nameof(SpindleHomeSlowRpm)); } }
        /// <summary>
        /// Tapping parameters are passed through to the configuration without validation.
        /// </summary>
        public double TapReverseLeadCoastFactor { get => _editing.TapReverseLeadCoastFactor; set { _editing.TapReverseLeadCoastFactor = value; OnPropertyChanged(nameof(TapReverseLeadCoastFactor)); } }
        public double TapOvershootTolerancePitch { get => _editing.TapOvershootTolerancePitch; set { _editing.TapOvershootTolerancePitch = value; OnPropertyChanged(nameof(TapOvershootTolerancePitch)); } }
        public double TapReverseWatchdogRevs { get => _editing.TapReverseWatchdogRevs; set { _editing.TapReverseWatchdogRevs = value; OnPropertyChanged(nameof(TapReverseWatchdogRevs)); } }
        public double SpindleSpinUpSeconds { get => _editing.SpindleSpinUpSeconds; set { _editing.SpindleSpinUpSeconds = value; OnPropertyChanged(nameof(SpindleSpinUpSeconds)); } }

        // ---------- Spindle encoder ----------
        public int SpindleEncoderBit { get => _editing.SpindleEncoderBit; set { _editing.SpindleEncoderBit = value; OnPropertyChanged(nameof(SpindleEncoderBit)); } }
        /// <summary>
        /// Encoder settings use the same bit indices as the status-bit picker. −1 means unassigned.
        /// </summary>
        public bool InvertEncoder { get => _editing.InvertEncoder; set { _editing.InvertEncoder = value; OnPropertyChanged(nameof(InvertEncoder)); } }
        public int EncoderPulsesPerRev { get => _editing.EncoderPulsesPerRev; set { _editing.EncoderPulsesPerRev = value; OnPropertyChanged(nameof(EncoderPulsesPerRev)); } }
        public int EncoderABit { get => _editing.EncoderABit; set { _editing.EncoderABit = value; OnPropertyChanged(nameof(EncoderABit)); } }
        public int EncoderBBit { get => _editing.EncoderBBit; set { _editing.EncoderBBit = value; OnPropertyChanged(nameof(EncoderBBit)); } }
        public bool InvertEncoderA { get => _editing.InvertEncoderA; set { _editing.InvertEncoderA = value; OnPropertyChanged(nameof(InvertEncoderA)); } }
        public bool InvertEncoderB { get => _editing.InvertEncoderB; set { _editing.InvertEncoderB = value; OnPropertyChanged(nameof(InvertEncoderB)); } }
        public int EncoderCPR { get => _editing.EncoderCPR; set { _editing.EncoderCPR = value; OnPropertyChanged(nameof(EncoderCPR)); } }
        public bool BlindThreadingMode { get => _editing.BlindThreadingMode; set { _editing.BlindThreadingMode = value; OnPropertyChanged(nameof(BlindThreadingMode)); } }

        // ---------- Home / limit / E-stop ----------
        public int XHomeBit { get => _editing.XHomeBit; set { _editing.XHomeBit = value; OnPropertyChanged(nameof(XHomeBit)); } }
        /// <summary>
        /// Home, limit, E-stop and probe bits are input indices from InputSelectorItems. Their
        /// meaning depends on the active connection type.
        /// </summary>
        public int YHomeBit { get => _editing.YHomeBit; set { _editing.YHomeBit = value; OnPropertyChanged(nameof(YHomeBit)); } }
        public int ZHomeBit { get => _editing.ZHomeBit; set { _editing.ZHomeBit = value; OnPropertyChanged(nameof(ZHomeBit)); } }
        public int XLimitBit { get => _editing.XLimitBit; set { _editing.XLimitBit = value; OnPropertyChanged(nameof(XLimitBit)); } }
        public int YLimitBit { get => _editing.YLimitBit; set { _editing.YLimitBit = value; OnPropertyChanged(nameof(YLimitBit)); } }
        public int ZLimitBit { get => _editing.ZLimitBit; set { _editing.ZLimitBit = value; OnPropertyChanged(nameof(ZLimitBit)); } }
        public int EStopStatusBit { get => _editing.EStopStatusBit; set { _editing.EStopStatusBit = value; OnPropertyChanged(nameof(EStopStatusBit)); } }
        public bool InvertHome { get => _editing.InvertHome; set { _editing.InvertHome = value; OnPropertyChanged(nameof(InvertHome)); } }
        public bool InvertLimits { get => _editing.InvertLimits; set { _editing.InvertLimits = value; OnPropertyChanged(nameof(InvertLimits)); } }
        public bool InvertEStop { get => _editing.InvertEStop; set { _editing.InvertEStop = value; OnPropertyChanged(nameof(InvertEStop)); } }
        public int ProbeBit { get => _editing.ProbeBit; set { _editing.ProbeBit = value; OnPropertyChanged(nameof(ProbeBit)); } }
        public bool InvertProbe { get => _editing.InvertProbe; set { _editing.InvertProbe = value; OnPropertyChanged(nameof(InvertProbe)); } }
        public bool EStopEnabled { get => _editing.EStopEnabled; set { _editing.EStopEnabled = value; OnPropertyChanged(nameof(EStopEnabled)); } }
        public bool LimitsEnabled { get => _editing.LimitsEnabled; set { _editing.LimitsEnabled = value; OnPropertyChanged(nameof(LimitsEnabled)); } }
        public bool XHomeDir { get => _editing.XHomeDir; set { _editing.XHomeDir = value; OnPropertyChanged(nameof(XHomeDir)); } }
        public bool YHomeDir { get => _editing.YHomeDir; set { _editing.YHomeDir = value; OnPropertyChanged(nameof(YHomeDir)); } }
        public bool ZHomeDir { get => _editing.ZHomeDir; set { _editing.ZHomeDir = value; OnPropertyChanged(nameof(ZHomeDir)); } }
        public double HomeFastRate { get => _editing.HomeFastRate; set { _editing.HomeFastRate = value; OnPropertyChanged(nameof(HomeFastRate)); } }
        public double HomeSlowRate { get => _editing.HomeSlowRate; set { _editing.HomeSlowRate = value; OnPropertyChanged(nameof(HomeSlowRate)); } }
        public double HomeBackoff { get => _editing.HomeBackoff; set { _editing.HomeBackoff = value; OnPropertyChanged(nameof(HomeBackoff)); } }

        public string HomeSearchMode
        {
            get => _editing.HomeSearchMode;
            // Raises IsHomeSearchLimited too, so the max-distance and attempt fields can be shown
            // or hidden.
            set { _editing.HomeSearchMode = value; OnPropertyChanged(nameof(HomeSearchMode)); OnPropertyChanged(nameof(IsHomeSearchLimited)); }
        }
        /// <summary>
        /// Case-insensitive, so "limited" and "LIMITED" also count. Any other string, or null,
        /// means unlimited.
        /// </summary>
        public bool IsHomeSearchLimited => string.Equals(_editing.HomeSearchMode, "Limited", StringComparison.OrdinalIgnoreCase);
        public double HomeMaxSearchDistance { get => _editing.HomeMaxSearchDistance; set { _editing.HomeMaxSearchDistance = value; OnPropertyChanged(nameof(HomeMaxSearchDistance)); } }
        public int HomeMaxAttempts { get => _editing.HomeMaxAttempts; set { _editing.HomeMaxAttempts = value; OnPropertyChanged(nameof(HomeMaxAttempts)); } }

        // ---------- Adapter / connection ----------
        public ConnectionType Connection
        {
            get => _editing.Connection;
            // The connection type affects the visibility flags, the input list and
            // EffectiveMaxStepHz, so all of them are raised.
            set
            {
                _editing.Connection = value;
                OnPropertyChanged(nameof(Connection));
                OnPropertyChanged(nameof(IsGrbl));
                OnPropertyChanged(nameof(IsLpt));
                OnPropertyChanged(nameof(IsStb4100));
                OnPropertyChanged(nameof(IsMesa));
                OnPropertyChanged(nameof(IsNotMesa));
                OnPropertyChanged(nameof(IsMesaAndNotLathe));
                OnPropertyChanged(nameof(IsNotMesaAndNotLathe));
                OnPropertyChanged(nameof(InputSelectorItems));
                // STB4100 ignores MaxStepFrequency, so switching connection can change the ceiling
                // and the feeds are clamped again.
                ReclampAxisFeeds();
            }
        }

        /// <summary>
        /// Mutually exclusive connection flags, used for tab and panel visibility.
        /// </summary>
        public bool IsGrbl => _editing.Connection == ConnectionType.Grbl;
        public bool IsLpt => _editing.Connection == ConnectionType.LPT;
        public bool IsStb4100 => _editing.Connection == ConnectionType.Stb4100;
        public bool IsMesa => _editing.Connection == ConnectionType.Mesa7i96S;
        public bool IsNotMesa => _editing.Connection != ConnectionType.Mesa7i96S;
        /// <summary>
        /// Combined flags let bindings hide lathe-irrelevant Mesa or non-Mesa controls with a
        /// single boolean.
        /// </summary>
        public bool IsMesaAndNotLathe => IsMesa && IsNotLathe;
        public bool IsNotMesaAndNotLathe => IsNotMesa && IsNotLathe;

        public string GrblPort { get => _editing.GrblPort; set { _editing.GrblPort = value; OnPropertyChanged(nameof(GrblPort)); } }
        public int GrblBaudRate { get => _editing.GrblBaudRate; set { _editing.GrblBaudRate = value; OnPropertyChanged(nameof(GrblBaudRate)); } }

        /// <summary>
        /// Assigned in the constructor. The null-forgiving initializer only satisfies nullable
        /// analysis until then.
        /// </summary>
        public ICommand RefreshPortsCommand { get; private set; } = null!;

        /// <summary>
        /// Clears and refills the list so ports that have disappeared are removed. The names are
        /// sorted so the order stays stable.
        /// </summary>
        private void RefreshPorts()
        {
            AvailablePorts.Clear();
            foreach (var port in GrblController.GetAvailablePorts().OrderBy(s => s))
                AvailablePorts.Add(port);
        }

        public ICommand DetectStb4100Command { get; private set; } = null!;

        /// <summary>
        /// Initial text shown before DetectStb4100 runs.
        /// </summary>
        private string _stb4100Status = Loc.Get("Cs_KattintsonAKartyaKereseseGombra");

        /// <summary>
        /// The "●" prefix marks a status this class wrote itself. ToggleStb4100Connection
        /// overwrites only such texts or empty ones.
        /// </summary>
        private string _stb4100ConnectionStatus = "● Nincs csatlakoztatva";

        public string Stb4100Status
        {
            get => _stb4100Status;
            private set { _stb4100Status = value; OnPropertyChanged(nameof(Stb4100Status)); }
        }

        /// <summary>
        /// Creates the controller once and wires its callbacks. ReleaseStb4100 sets the field to
        /// null, so the next call builds and wires a fresh controller.
        /// </summary>
        private Stb4100Controller GetOrCreateStb4100()
        {
            if (_stb4100 == null)
            {
                _stb4100 = new Stb4100Controller();
                // Messages tagged "[STB4100]" go to the report log. Any other message replaces the
                // connection status line.
                _stb4100.LineReceived = msg =>
                {
                    if (msg.StartsWith("[STB4100]"))
                        AppendStb4100Log(msg);
                    else
                        Stb4100ConnectionStatus = msg;
                    // Bracket-tagged messages other than "[STB4100]" are also appended to
                    // cnc_log.txt with a millisecond timestamp, for example "[12:03:04.567]
                    // [DELTAPROBE] …". "[STB4100]" lines are not written to the file by this
                    // handler.
                    if (msg.StartsWith("[") && !msg.StartsWith("[STB4100]"))
                    {
                        // Logging errors are swallowed so a failed file write cannot break the
                        // callback.
                        try { AsyncFileLogger.Append("cnc_log.txt", $"[{DateTime.Now:HH:mm:ss.fff}] {msg}"); }
                        catch { }
                    }
                };
                // The low four bits of the input byte map to I1..I4. For example, 0x05 sets Input1
                // and Input3 and clears Input2 and Input4.
                _stb4100.InputsChanged = inputByte =>
                {
                    // The callback can arrive off the UI thread. The update is queued to the
                    // dispatcher in that case, and runs directly when already on it or when no
                    // application is running.
                    var dispatcher = System.Windows.Application.Current?.Dispatcher;
                    System.Action apply = () =>
                    {
                        Stb4100Input1 = (inputByte & 0x01) != 0;
                        Stb4100Input2 = (inputByte & 0x02) != 0;
                        Stb4100Input3 = (inputByte & 0x04) != 0;
                        Stb4100Input4 = (inputByte & 0x08) != 0;
                    };
                    if (dispatcher != null && !dispatcher.CheckAccess())
                        dispatcher.BeginInvoke(apply);
                    else
                        apply();
                };
            }
            return _stb4100;
        }

        /// <summary>
        /// Only reports what DetectCard finds (product, VID/PID, serial). It does not open a
        /// connection or touch the controller instance.
        /// </summary>
        private void DetectStb4100()
        {
            try
            {
                // A null result means no card was found and is shown as a localized message.
                // Exceptions are shown with their message.
                var device = Stb4100Controller.DetectCard();
                Stb4100Status = device != null
                    ? Loc.Format("Cs_MegtalalvaSN", device.Product, device.VidPid, device.SerialNumber)
                    : Loc.Get("Cs_AzSTB4100RNRECOMOTION");
            }
            catch (Exception ex)
            {
                Stb4100Status = Loc.Format("Cs_HibaAFelismeresKozben", ex.Message);
            }
        }

        /// <summary>
        /// Also raises Stb4100ConnectButtonText, which flips between the connect and disconnect
        /// labels.
        /// </summary>
        public bool IsStb4100Connected
        {
            get => _isStb4100Connected;
            private set { _isStb4100Connected = value; OnPropertyChanged(nameof(IsStb4100Connected)); OnPropertyChanged(nameof(Stb4100ConnectButtonText)); }
        }

        public string Stb4100ConnectionStatus
        {
            get => _stb4100ConnectionStatus;
            private set { _stb4100ConnectionStatus = value; OnPropertyChanged(nameof(Stb4100ConnectionStatus)); }
        }

        public string Stb4100ConnectButtonText => IsStb4100Connected ? Loc.Get("Cs_Levalasztas") : Loc.Get("Cs_Csatlakozas");

        public ICommand ToggleStb4100ConnectionCommand { get; private set; } = null!;

        /// <summary>
        /// One command toggles the connection. The controller's own IsConnected decides the
        /// direction, not the cached flag.
        /// </summary>
        private void ToggleStb4100Connection()
        {
            try
            {
                var controller = GetOrCreateStb4100();
                if (controller.IsConnected)
                {
                    // Disconnect order: stop the report monitor, clear the input flags, then
                    // disconnect. The inputs are then false rather than holding stale values.
                    controller.StopReportMonitor();
                    IsStb4100Monitoring = false;
                    ResetStb4100Inputs();
                    controller.Disconnect();
                    IsStb4100Connected = false;
                    Stb4100ConnectionStatus = "● Nincs csatlakoztatva";
                }
                else
                {
                    // A false return leaves the flag false and the status as the controller's
                    // callbacks left it.
                    if (controller.Connect())
                    {
                        IsStb4100Connected = true;
                        // Status lines written by the controller during Connect are kept. Only an
                        // empty or "●"-prefixed text is replaced with the connected label.
                        if (string.IsNullOrWhiteSpace(Stb4100ConnectionStatus) || Stb4100ConnectionStatus.StartsWith("●"))
                            Stb4100ConnectionStatus = "● Csatlakoztatva";
                        // Monitoring starts automatically after connecting, and
                        // IsStb4100Monitoring is set only if StartReportMonitor reports success.
                        if (!controller.IsMonitoring)
                        {
                            if (controller.StartReportMonitor()) IsStb4100Monitoring = true;
                        }
                    }
                    else IsStb4100Connected = false;
                }
            }
            catch (Exception ex)
            {
                // Any exception counts as not connected, and its message is shown in the status
                // line.
                IsStb4100Connected = false;
                Stb4100ConnectionStatus = Loc.Format("Cs_KapcsolodasiHiba", ex.Message);
            }
        }

        /// <summary>
        /// Public teardown, meant to be called by the dialog's owner. The null-conditional calls
        /// skip the controller when none was created, but the flags and inputs are reset either
        /// way.
        /// </summary>
        public void ReleaseStb4100()
        {
            // Stops any running motion before the monitor and the handle are released.
            _stb4100?.StopRun();
            _stb4100?.StopReportMonitor();
            _stb4100?.Dispose();
            // Dropping the reference makes GetOrCreateStb4100 build a new controller on next use.
            _stb4100 = null;
            IsStb4100Connected = false;
            IsStb4100Monitoring = false;
            ResetStb4100Inputs();
        }

        // ---------- Mesa 7i96s ----------

        public string MesaIpAddress
        {
            // Stored as text. DetectMesa and ToggleMesaConnection read it at the moment they run.
            get => _editing.MesaIpAddress;
            set { _editing.MesaIpAddress = value; OnPropertyChanged(nameof(MesaIpAddress)); }
        }

        /// <summary>
        /// Fixed choices for MesaSpindleMode.
        /// </summary>
        public string[] MesaSpindleModes { get; } = { "Relay", "Pwm", "StepDir" };

        public string MesaSpindleMode { get => _editing.MesaSpindleMode; set { _editing.MesaSpindleMode = value; OnPropertyChanged(nameof(MesaSpindleMode)); } }
        public int MesaSpindlePin { get => _editing.MesaSpindlePin; set { _editing.MesaSpindlePin = value; OnPropertyChanged(nameof(MesaSpindlePin)); } }
        public int MesaCoolantPin { get => _editing.MesaCoolantPin; set { _editing.MesaCoolantPin = value; OnPropertyChanged(nameof(MesaCoolantPin)); } }
        public double MesaSpindlePwmHz { get => _editing.MesaSpindlePwmHz; set { _editing.MesaSpindlePwmHz = value; OnPropertyChanged(nameof(MesaSpindlePwmHz)); } }
        public double MesaSpindleStepsPerRev { get => _editing.MesaSpindleStepsPerRev; set { _editing.MesaSpindleStepsPerRev = value; OnPropertyChanged(nameof(MesaSpindleStepsPerRev)); } }
        public double MesaSpindleMaxRpm { get => _editing.MesaSpindleMaxRpm; set { _editing.MesaSpindleMaxRpm = value; OnPropertyChanged(nameof(MesaSpindleMaxRpm)); } }
        public double MesaSpindleAccelRpmPerSec { get => _editing.MesaSpindleAccelRpmPerSec; set { _editing.MesaSpindleAccelRpmPerSec = value; OnPropertyChanged(nameof(MesaSpindleAccelRpmPerSec)); } }
        public double MesaSpindleStepWidthUs { get => _editing.MesaSpindleStepWidthUs; set { _editing.MesaSpindleStepWidthUs = value; OnPropertyChanged(nameof(MesaSpindleStepWidthUs)); } }
        public bool MesaEncoderEnabled { get => _editing.MesaEncoderEnabled; set { _editing.MesaEncoderEnabled = value; OnPropertyChanged(nameof(MesaEncoderEnabled)); } }
        public int MesaEStopPin { get => _editing.MesaEStopPin; set { _editing.MesaEStopPin = value; OnPropertyChanged(nameof(MesaEStopPin)); } }
        public int MesaXLimitPin { get => _editing.MesaXLimitPin; set { _editing.MesaXLimitPin = value; OnPropertyChanged(nameof(MesaXLimitPin)); } }
        public int MesaYLimitPin { get => _editing.MesaYLimitPin; set { _editing.MesaYLimitPin = value; OnPropertyChanged(nameof(MesaYLimitPin)); } }
        public int MesaZLimitPin { get => _editing.MesaZLimitPin; set { _editing.MesaZLimitPin = value; OnPropertyChanged(nameof(MesaZLimitPin)); } }

        /// <summary>
        /// These LED setters are private and are written only by the input timer and
        /// StopMesaInputLedTimer.
        /// </summary>
        public bool? MesaEStopLed { get => _mesaEStopLed; private set { _mesaEStopLed = value; OnPropertyChanged(nameof(MesaEStopLed)); } }
        public bool? MesaXLimitLed { get => _mesaXLimitLed; private set { _mesaXLimitLed = value; OnPropertyChanged(nameof(MesaXLimitLed)); } }
        public bool? MesaYLimitLed { get => _mesaYLimitLed; private set { _mesaYLimitLed = value; OnPropertyChanged(nameof(MesaYLimitLed)); } }
        public bool? MesaZLimitLed { get => _mesaZLimitLed; private set { _mesaZLimitLed = value; OnPropertyChanged(nameof(MesaZLimitLed)); } }
        public bool? MesaEncoderALed { get => _mesaEncoderALed; private set { _mesaEncoderALed = value; OnPropertyChanged(nameof(MesaEncoderALed)); } }
        public bool? MesaEncoderBLed { get => _mesaEncoderBLed; private set { _mesaEncoderBLed = value; OnPropertyChanged(nameof(MesaEncoderBLed)); } }
        public bool? MesaEncoderIndexLed { get => _mesaEncoderIndexLed; private set { _mesaEncoderIndexLed = value; OnPropertyChanged(nameof(MesaEncoderIndexLed)); } }

        /// <summary>
        /// Creates the 200 ms timer once, then (re)attaches the tick handler and starts it.
        /// </summary>
        private void StartMesaInputLedTimer()
        {
            if (_mesaInputLedTimer == null)
                _mesaInputLedTimer = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromMilliseconds(200) };

            // Detaching before attaching keeps exactly one handler even when the timer is started
            // again after a reconnect.
            _mesaInputLedTimer.Tick -= MesaInputLedTick;
            _mesaInputLedTimer.Tick += MesaInputLedTick;
            _mesaInputLedTimer.Start();
        }

        /// <summary>
        /// Stopping also clears every LED to null, so the view shows "unknown" instead of the last
        /// reading.
        /// </summary>
        private void StopMesaInputLedTimer()
        {
            _mesaInputLedTimer?.Stop();
            // The chained assignment sets all seven LED properties to null, each raising its own
            // notification.
            MesaEStopLed = MesaXLimitLed = MesaYLimitLed = MesaZLimitLed =
                MesaEncoderALed = MesaEncoderBLed = MesaEncoderIndexLed = null;
        }

        /// <summary>
        /// Runs on the UI thread through the DispatcherTimer. It reads each mapped input and the
        /// encoder lines of the current card.
        /// </summary>
        private void MesaInputLedTick(object? s, EventArgs e)
        {
            // The field is copied to a local so a ReleaseMesa between the check and the reads
            // cannot null it mid-tick.
            var mesa = _mesa;
            // The timer stops itself once the card is gone or disconnected.
            if (mesa == null || !mesa.IsConnected) { StopMesaInputLedTimer(); return; }

            MesaEStopLed = ReadMesaInputLed(mesa, MesaEStopPin, _editing.InvertEStop);
            MesaXLimitLed = ReadMesaInputLed(mesa, MesaXLimitPin, _editing.InvertLimits);
            MesaYLimitLed = ReadMesaInputLed(mesa, MesaYLimitPin, _editing.InvertLimits);
            MesaZLimitLed = ReadMesaInputLed(mesa, MesaZLimitPin, _editing.InvertLimits);

            // When the encoder is disabled, the three encoder LEDs are set to null rather than
            // left showing old values.
            if (MesaEncoderEnabled)
            {
                // A null tuple from the read sets all three encoder LEDs to null.
                var enc = mesa.ReadEncoderChannels();
                MesaEncoderALed = enc?.Item1;
                MesaEncoderBLed = enc?.Item2;
                MesaEncoderIndexLed = enc?.Item3;
            }
            else
                MesaEncoderIndexLed = MesaEncoderBLed = MesaEncoderALed = null;
        }

        /// <summary>GPIO-bemenet → LED-állás: nincs mapping
        /// (−1) / kommunikációs hiba → <c>null</c>; különben az invertálással korrigált érték.</summary>
        private static bool? ReadMesaInputLed(Mesa7i96SController mesa, int pin, bool invert)
        {
            // −1 means the input is not mapped, so the LED shows unknown.
            if (pin < 0) return null;
            bool? level = mesa.ReadGpioInput(pin);
            // Applies the inversion by XOR. For example, a raw high level with invert=true shows
            // false. A failed read (null) stays null.
            return level.HasValue ? (bool?)(level.Value ^ invert) : null;
        }

        private string _mesaStatus = Loc.Get("Cs_KattintsonAKartyaKereseseGombra");
        public string MesaStatus
        {
            get => _mesaStatus;
            private set { _mesaStatus = value; OnPropertyChanged(nameof(MesaStatus)); }
        }

        public bool IsMesaConnected
        {
            get => _isMesaConnected;
            private set { _isMesaConnected = value; OnPropertyChanged(nameof(IsMesaConnected)); OnPropertyChanged(nameof(MesaConnectButtonText)); }
        }

        private string _mesaConnectionStatus = "● Nincs csatlakoztatva";
        public string MesaConnectionStatus
        {
            get => _mesaConnectionStatus;
            private set { _mesaConnectionStatus = value; OnPropertyChanged(nameof(MesaConnectionStatus)); }
        }

        public string MesaConnectButtonText => IsMesaConnected ? Loc.Get("Cs_Levalasztas") : Loc.Get("Cs_Csatlakozas");

        public ICommand DetectMesaCommand { get; private set; } = null!;
        public ICommand ToggleMesaConnectionCommand { get; private set; } = null!;
        public ICommand MesaStepGenReportCommand { get; private set; } = null!;
        public ICommand MesaPinoutReportCommand { get; private set; } = null!;
        public ICommand MesaSafeInitCommand { get; private set; } = null!;
        public ICommand MesaJogToggleCommand { get; private set; } = null!;
        public ICommand MesaMoveToggleCommand { get; private set; } = null!;

        private string _mesaIdromInfo = "";

        public string MesaIdromInfo
        {
            get => _mesaIdromInfo;
            private set { _mesaIdromInfo = value; OnPropertyChanged(nameof(MesaIdromInfo)); }
        }

        /// <summary>
        /// Creates the Mesa controller once. Its messages replace MesaConnectionStatus directly.
        /// </summary>
        private Mesa7i96SController GetOrCreateMesa()
        {
            if (_mesa == null)
            {
                _mesa = new Mesa7i96SController();
                _mesa.LineReceived = msg => MesaConnectionStatus = msg;
            }
            return _mesa;
        }

        /// <summary>
        /// Probes the card at the configured IP with a 500 argument and reports the product name or
        /// no answer. It does not connect.
        /// </summary>
        private void DetectMesa()
        {
            try
            {
                // Exceptions from the probe are caught and shown in MesaStatus.
                var product = Mesa7i96SController.DetectCard(MesaIpAddress, 500);
                MesaStatus = product != null
                    ? Loc.Format("Cs_MegtalalvaLBP16UDP", product, MesaIpAddress, 27181)
                    : Loc.Format("Cs_NemValaszolMesaKartyaAz", MesaIpAddress, 27181);
            }
            catch (Exception ex)
            {
                MesaStatus = Loc.Format("Cs_HibaAFelismeresKozben", ex.Message);
            }
        }

        /// <summary>
        /// One command toggles the connection. The card's IsConnected decides the direction.
        /// </summary>
        private void ToggleMesaConnection()
        {
            try
            {
                var mesa = GetOrCreateMesa();
                if (mesa.IsConnected)
                {
                    // Both timers stop before Disconnect, so no tick reads from a closed
                    // connection.
                    StopMesaInputLedTimer();
                    _mesaPosTimer?.Stop();
                    mesa.Disconnect();
                    IsMesaJogging = false;
                    IsMesaMoving = false;
                    // A reconnected card needs a new safe init before jog or move.
                    _mesaInitDone = false;
                    // The IDROM and report text is cleared along with the connection state.
                    IsMesaConnected = false;
                    MesaConnectionStatus = "● Nincs csatlakoztatva";
                    MesaIdromInfo = "";
                    return;
                }

                // The connect result is stored straight into the flag, and the rest of the setup
                // runs only on success.
                IsMesaConnected = mesa.Connect(MesaIpAddress);
                if (IsMesaConnected)
                {
                    // Firmware and protocol versions are appended to whatever status text the
                    // controller wrote while connecting. Item2 is shown as firmware and Item1 as
                    // protocol.
                    var ver = mesa.ReadVersions();
                    if (ver != null)
                        MesaConnectionStatus += $"   Firmware: v{ver.Value.Item2}, LBP16 protokoll: v{ver.Value.Item1}";
                    // A null IDROM result is replaced by a localized failure text.
                    MesaIdromInfo = mesa.DiscoverIdrom() ?? Loc.Get("Cs_IDROMOlvasasSikertelen");
                    // The input LEDs start polling only after a successful connect.
                    StartMesaInputLedTimer();
                }
            }
            catch (Exception ex)
            {
                // A connect exception counts as not connected, and its message is shown.
                IsMesaConnected = false;
                MesaConnectionStatus = Loc.Format("Cs_KapcsolodasiHiba", ex.Message);
            }
        }

        /// <summary>
        /// These report commands require a connected card. Otherwise they write a localized
        /// "connect first" message into MesaIdromInfo.
        /// </summary>
        private void DoMesaStepGenReport()
        {
            if (_mesa == null || !_mesa.IsConnected) { MesaIdromInfo = Loc.Get("Cs_ElobbCsatlakozzonAKartyahoz"); return; }
            MesaIdromInfo = _mesa.ReadStepGenReport() ?? Loc.Get("Cs_StepGenOlvasasSikertelen");
        }

        private void DoMesaPinoutReport()
        {
            if (_mesa == null || !_mesa.IsConnected) { MesaIdromInfo = Loc.Get("Cs_ElobbCsatlakozzonAKartyahoz"); return; }
            MesaIdromInfo = _mesa.ReadPinoutReport() ?? Loc.Get("Cs_LabkiosztasOlvasasSikertelen");
        }

        /// <summary>
        /// Runs the card's safe initialization and shows its report in MesaIdromInfo.
        /// </summary>
        private void DoMesaSafeInit()
        {
            if (_mesa == null || !_mesa.IsConnected) { MesaIdromInfo = Loc.Get("Cs_ElobbCsatlakozzonAKartyahoz"); return; }
            MesaIdromInfo = _mesa.SafeInitialize(50.0, 1e8) ?? Loc.Get("Cs_InicializalasSikertelen");
            // Initialization counts as done only when the returned report contains '✔'. Jog and
            // move check this flag.
            _mesaInitDone = MesaIdromInfo.Contains('✔');
        }

        public int MesaJogAxis
        {
            get => _mesaJogAxis;
            // Clamped to axis indices 0..4. For example, 7 becomes 4 and −1 becomes 0.
            set { _mesaJogAxis = Math.Clamp(value, 0, 4); OnPropertyChanged(nameof(MesaJogAxis)); }
        }

        /// <summary>
        /// Default jog speed is 400. The unit is whatever JogStart and MoveSteps expect.
        /// </summary>
        private double _mesaJogSpeed = 400;
        public double MesaJogSpeed
        {
            get => _mesaJogSpeed;
            set { _mesaJogSpeed = value; OnPropertyChanged(nameof(MesaJogSpeed)); }
        }

        public bool IsMesaJogging
        {
            get => _isMesaJogging;
            private set { _isMesaJogging = value; OnPropertyChanged(nameof(IsMesaJogging)); OnPropertyChanged(nameof(MesaJogButtonText)); }
        }

        public string MesaJogButtonText => IsMesaJogging ? "■ Jog STOP" : "▶ Jog START";

        private string _mesaJogPosition = "";

        public string MesaJogPosition
        {
            get => _mesaJogPosition;
            private set { _mesaJogPosition = value; OnPropertyChanged(nameof(MesaJogPosition)); }
        }

        /// <summary>
        /// One command toggles jogging. Stopping needs no init check, but starting requires a
        /// connected, initialized card and a valid speed.
        /// </summary>
        private void DoMesaJogToggle()
        {
            if (_mesa == null || !_mesa.IsConnected) { MesaIdromInfo = Loc.Get("Cs_ElobbCsatlakozzonAKartyahoz"); return; }

            // Stop path: stop the jog and the polling timer, then read the final position once for
            // display.
            if (IsMesaJogging)
            {
                _mesa.JogStop();
                _mesaPosTimer?.Stop();
                IsMesaJogging = false;
                double? pos = _mesa.ReadPosition(MesaJogAxis);
                if (pos != null) MesaJogPosition = Loc.Format("Cs_VegpozicioLepes", pos.Value);
                return;
            }

            // Jog is refused until DoMesaSafeInit has succeeded on the current connection.
            if (!_mesaInitDone)
            {
                MesaIdromInfo = Loc.Get("Cs_ElobbFuttassaABiztonsagosInicializalast");
                return;
            }
            // Speed is accepted when its magnitude is within 1..200,000. For example, −500 passes
            // and is handed to JogStart unchanged, and 0.5 is rejected.
            if (Math.Abs(MesaJogSpeed) < 1.0 || Math.Abs(MesaJogSpeed) > 200000.0)
            {
                MesaIdromInfo = Loc.Get("Cs_AJogSebesseg1Es");
                return;
            }

            // State and polling start only when JogStart reports success.
            if (_mesa.JogStart(MesaJogAxis, MesaJogSpeed, 1e8))
            {
                IsMesaJogging = true;
                // The position timer is shared with DoMesaMoveToggle and is created only once.
                if (_mesaPosTimer == null)
                    _mesaPosTimer = new System.Windows.Threading.DispatcherTimer
                    { Interval = TimeSpan.FromMilliseconds(200) };
                // Detaching before attaching keeps a single tick handler across repeated starts.
                _mesaPosTimer.Tick -= MesaPosTimerTick;
                _mesaPosTimer.Tick += MesaPosTimerTick;
                _mesaPosTimer.Start();
            }
        }

        /// <summary>
        /// Polls whichever axis MesaJogAxis holds at the moment of the tick.
        /// </summary>
        private void MesaPosTimerTick(object? s, EventArgs e)
        {
            // A missing card or a failed read leaves the last shown position in place.
            double? pos = _mesa?.ReadPosition(MesaJogAxis);
            if (pos != null) MesaJogPosition = Loc.Format("Cs_PozicioLepes", pos.Value);
        }

        public double MesaMoveSteps
        {
            get => _mesaMoveSteps;
            set { _mesaMoveSteps = value; OnPropertyChanged(nameof(MesaMoveSteps)); }
        }

        public double MesaMoveAccel
        {
            get => _mesaMoveAccel;
            set { _mesaMoveAccel = value; OnPropertyChanged(nameof(MesaMoveAccel)); }
        }

        public bool IsMesaMoving
        {
            get => _isMesaMoving;
            private set { _isMesaMoving = value; OnPropertyChanged(nameof(IsMesaMoving)); OnPropertyChanged(nameof(MesaMoveButtonText)); }
        }

        public string MesaMoveButtonText => IsMesaMoving ? Loc.Get("Cs_MozgasSTOP") : Loc.Get("Cs_MozgasInditasa");

        /// <summary>
        /// Defaults for the test move: 2,000 steps with an accel of 2,000.
        /// </summary>
        private double _mesaMoveSteps = 2000;
        private double _mesaMoveAccel = 2000;

        /// <summary>
        /// One command toggles a fixed-length test move on the selected axis. It uses the jog speed
        /// and the move-specific steps and accel.
        /// </summary>
        private void DoMesaMoveToggle()
        {
            if (_mesa == null || !_mesa.IsConnected) { MesaIdromInfo = Loc.Get("Cs_ElobbCsatlakozzonAKartyahoz"); return; }

            // Stop path: halt the move, clear the flag and stop position polling.
            if (IsMesaMoving)
            {
                _mesa.MoveStop();
                IsMesaMoving = false;
                _mesaPosTimer?.Stop();
                return;
            }

            if (!_mesaInitDone)
            {
                MesaIdromInfo = Loc.Get("Cs_ElobbFuttassaABiztonsagosInicializalast");
                return;
            }
            // A move needs at least 1 step in either direction, a speed magnitude within
            // 1..200,000, and an accel of at least 10.
            if (Math.Abs(MesaMoveSteps) < 1.0 || Math.Abs(MesaJogSpeed) < 1.0 || Math.Abs(MesaJogSpeed) > 200000.0 || MesaMoveAccel < 10.0)
            {
                MesaIdromInfo = Loc.Get("Cs_ErvenytelenMozgasParameterekLepesSebesse");
                return;
            }

            // The steps keep their sign while the speed is passed as a magnitude. The completion
            // callback is queued to the UI thread, where it clears the moving state and shows the
            // reached and target step counts.
            bool ok = _mesa.MoveSteps(MesaJogAxis, MesaMoveSteps, Math.Abs(MesaJogSpeed), MesaMoveAccel,
                                      1e8,
                                      nowSteps => Application.Current?.Dispatcher.BeginInvoke(() =>
                                      {
                                          IsMesaMoving = false;
                                          _mesaPosTimer?.Stop();
                                          MesaJogPosition = Loc.Format("Cs_MozgasKeszLepesCel", nowSteps, MesaMoveSteps);
                                      }));
            // Moving state and polling start only if MoveSteps accepted the request.
            if (ok)
            {
                IsMesaMoving = true;
                if (_mesaPosTimer == null)
                    _mesaPosTimer = new System.Windows.Threading.DispatcherTimer
                    { Interval = TimeSpan.FromMilliseconds(200) };
                _mesaPosTimer.Tick -= MesaPosTimerTick;
                _mesaPosTimer.Tick += MesaPosTimerTick;
                _mesaPosTimer.Start();
            }
        }

        /// <summary>
        /// Public teardown. The card is stopped and all timers halted before it is disposed, and
        /// the reference is dropped so GetOrCreateMesa builds a new one next time.
        /// </summary>
        public void ReleaseMesa()
        {
            _mesa?.MoveStop();              // program-kilépéskor NE maradjon mozgásban egy tengely
            _mesaPosTimer?.Stop();
            StopMesaInputLedTimer();
            IsMesaJogging = false;
            IsMesaMoving = false;
            // A new controller must pass safe init again before jog or move.
            _mesaInitDone = false;
            _mesa?.Dispose();
            _mesa = null;
            IsMesaConnected = false;
            MesaIdromInfo = "";
        }

        /// <summary>
        /// Also raises the monitor button text, which flips between start and stop.
        /// </summary>
        public bool IsStb4100Monitoring
        {
            get => _isStb4100Monitoring;
            private set { _isStb4100Monitoring = value; OnPropertyChanged(nameof(IsStb4100Monitoring)); OnPropertyChanged(nameof(Stb4100MonitorButtonText)); }
        }

        public string Stb4100MonitorButtonText => IsStb4100Monitoring ? Loc.Get("Cs_FigyelesLeallitasa") : Loc.Get("Cs_ReportFigyelese");

        private string _stb4100ReportLog = "";

        public string Stb4100ReportLog
        {
            get => _stb4100ReportLog;
            private set { _stb4100ReportLog = value; OnPropertyChanged(nameof(Stb4100ReportLog)); }
        }

        public ICommand ToggleStb4100MonitorCommand { get; private set; } = null!;

        public bool Stb4100Input1 { get => _stb4100Input1; private set { _stb4100Input1 = value; OnPropertyChanged(nameof(Stb4100Input1)); } }
        public bool Stb4100Input2 { get => _stb4100Input2; private set { _stb4100Input2 = value; OnPropertyChanged(nameof(Stb4100Input2)); } }
        public bool Stb4100Input3 { get => _stb4100Input3; private set { _stb4100Input3 = value; OnPropertyChanged(nameof(Stb4100Input3)); } }
        public bool Stb4100Input4 { get => _stb4100Input4; private set { _stb4100Input4 = value; OnPropertyChanged(nameof(Stb4100Input4)); } }

        /// <summary>
        /// Clears the four input indicators when monitoring stops or the card is released.
        /// </summary>
        private void ResetStb4100Inputs()
        {
            Stb4100Input1 = false;
            Stb4100Input2 = false;
            Stb4100Input3 = false;
            Stb4100Input4 = false;
        }

        /// <summary>
        /// Appends a line to the report log on the UI thread, keeping only the newest text.
        /// </summary>
        private void AppendStb4100Log(string line)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            System.Action append = () =>
            {
                // The first line is stored without a leading newline.
                var current = string.IsNullOrEmpty(Stb4100ReportLog) ? line : Stb4100ReportLog + "\n" + line;
                // Keeps the last 8,000 characters. For example, an 8,050-character log drops its
                // first 50 characters, which may cut a line in the middle.
                if (current.Length > 8000) current = current.Substring(current.Length - 8000);
                Stb4100ReportLog = current;
            };

            // Marshals to the UI thread when called from a controller callback, and appends
            // directly otherwise.
            if (dispatcher != null && !dispatcher.CheckAccess())
                dispatcher.BeginInvoke(append);
            else
                append();
        }

        /// <summary>
        /// Toggles the report monitor of an already connected card. Without a connection it only
        /// logs a hint.
        /// </summary>
        private void ToggleStb4100Monitor()
        {
            try
            {
                var controller = GetOrCreateStb4100();
                if (!controller.IsConnected)
                {
                    AppendStb4100Log(Loc.Get("Cs_STB4100ReportFigyeleshezElobbCsatlakozz"));
                    return;
                }

                // The controller's IsMonitoring decides the direction, so the UI flag is brought
                // back in line with the controller.
                if (controller.IsMonitoring)
                {
                    controller.StopReportMonitor();
                    IsStb4100Monitoring = false;
                    ResetStb4100Inputs();
                }
                else
                {
                    if (controller.StartReportMonitor())
                        IsStb4100Monitoring = true;
                }
            }
            catch (Exception ex)
            {
                IsStb4100Monitoring = false;
                AppendStb4100Log(Loc.Format("Cs_ReportFigyelesiHiba", ex.Message));
            }
        }

        public ICommand Stb4100DeltaProbeCommand { get; private set; } = null!;

        public bool IsStb4100DeltaProbeRunning
        {
            get => _isStb4100DeltaProbeRunning;
            private set { _isStb4100DeltaProbeRunning = value; OnPropertyChanged(nameof(IsStb4100DeltaProbeRunning)); OnPropertyChanged(nameof(Stb4100DeltaProbeButtonText)); }
        }

        public string Stb4100DeltaProbeButtonText => IsStb4100DeltaProbeRunning
            ? Loc.Get("Cs_DeltaprobaLeallitasa")
            : Loc.Get("Cs_DeltaprobaXYMozog");

        /// <summary>
        /// Cap handed to the controller before each delta probe. It starts at 2.
        /// </summary>
        private int _deltaProbeStepsPerFrameCap = 2;

        public int DeltaProbeStepsPerFrameCap
        {
            get => _deltaProbeStepsPerFrameCap;
            set
            {
                // Values below 1 are raised to 1, so 0 or −3 become 1.
                int v = value < 1 ? 1 : value;
                // Unchanged values raise no notification.
                if (_deltaProbeStepsPerFrameCap == v) return;
                _deltaProbeStepsPerFrameCap = v;
                OnPropertyChanged(nameof(DeltaProbeStepsPerFrameCap));
            }
        }

        /// <summary>
        /// Starts or stops the per-axis delta probe on the connected card.
        /// </summary>
        private void ToggleStb4100DeltaProbe()
        {
            try
            {
                var controller = GetOrCreateStb4100();
                if (!controller.IsConnected)
                {
                    AppendStb4100Log(Loc.Get("Cs_STB4100DeltaprobahozElobbCsatlakozzA"));
                    return;
                }
                // StopRun is called whenever this probe's flag is set or the controller reports
                // any run, including one started by another command. Only this command's flag is
                // cleared.
                if (IsStb4100DeltaProbeRunning || controller.IsRunning)
                {
                    controller.StopRun();
                    IsStb4100DeltaProbeRunning = false;
                    return;
                }

                // The X steps/mm is used for the probe. A value of 0 or less becomes 1 so the
                // controller never receives a zero factor.
                double spm = _editing.X.StepsPerMm;
                if (spm <= 0) spm = 1;
                const double probeSizeMm = 10.0;
                const double probeFeedMmMin = 300.0;      // 5 mm/s

                // RunCompleted is a single callback slot, and each test command replaces it before
                // starting. It must be set before Start so the end of this run clears this
                // command's flag.
                controller.RunCompleted = success =>
                {
                    var dispatcher = System.Windows.Application.Current?.Dispatcher;
                    System.Action reset = () => IsStb4100DeltaProbeRunning = false;
                    if (dispatcher != null && !dispatcher.CheckAccess())
                        dispatcher.BeginInvoke(reset);
                    else
                        reset();
                };
                // The current cap is copied in before logging, so the log line shows the value
                // actually used.
                controller.DeltaProbeStepsPerFrameCap = DeltaProbeStepsPerFrameCap;
                AppendStb4100Log($"[STB4100] Delta-próba indul: size={probeSizeMm}mm, "
                    + $"feed={probeFeedMmMin}, spm={spm:F2}, pace={controller.DeltaProbePaceMode}, "
                    + $"deltaCap={controller.DeltaProbeStepsPerFrameCap} "
                    + $"— a [DELTAPROBE] sorok a cnc_log.txt-be is mennek.");
                // The flag is set before the start call, so the button shows "stop" at once. The
                // catch below clears it if the start throws.
                IsStb4100DeltaProbeRunning = true;
                controller.StartPerAxisDeltaProbe(probeSizeMm, probeFeedMmMin, spm);
            }
            catch (Exception ex)
            {
                IsStb4100DeltaProbeRunning = false;
                AppendStb4100Log(Loc.Format("Cs_DeltaprobaHiba", ex.Message));
            }
        }

        public ICommand Stb4100Mach3ReplayCommand { get; private set; } = null!;

        public bool IsStb4100Mach3ReplayRunning
        {
            get => _isStb4100Mach3ReplayRunning;
            private set { _isStb4100Mach3ReplayRunning = value; OnPropertyChanged(nameof(IsStb4100Mach3ReplayRunning)); OnPropertyChanged(nameof(Stb4100Mach3ReplayButtonText)); }
        }

        public string Stb4100Mach3ReplayButtonText => IsStb4100Mach3ReplayRunning
            ? Loc.Get("Cs_Mach3ReplayLeallitasa")
            : "▶ Mach3 replay (5.txt → USB)";

        /// <summary>
        /// Starts or stops replay of a capture file on the connected card.
        /// </summary>
        private void ToggleStb4100Mach3Replay()
        {
            try
            {
                var controller = GetOrCreateStb4100();
                if (!controller.IsConnected)
                {
                    AppendStb4100Log(Loc.Get("Cs_STB4100Mach3ReplayElobbCsatlakozz"));
                    return;
                }
                // As with the delta probe, any active controller run is stopped, and only this
                // replay's flag is cleared.
                if (IsStb4100Mach3ReplayRunning || controller.IsRunning)
                {
                    controller.StopRun();
                    IsStb4100Mach3ReplayRunning = false;
                    return;
                }

                // The capture is looked for three directories above the build output, under
                // "teszt".
                string baseDir = AppContext.BaseDirectory;
                string capturePath = System.IO.Path.GetFullPath(
                    System.IO.Path.Combine(baseDir, "..", "..", "..", "teszt", "5.txt"));
                // If that file does not exist, a fixed absolute path is used instead, without a
                // second existence check.
                if (!System.IO.File.Exists(capturePath))
                {
                    capturePath = @"D:\aistudio\CncController\CncController\teszt\5.txt";
                }

                // The callback resets the flag on the UI thread. If that throws, the catch block
                // clears the backing field directly, without a notification.
                controller.RunCompleted = success =>
                {
                    try
                    {
                        var dispatcher = System.Windows.Application.Current?.Dispatcher;
                        System.Action reset = () => IsStb4100Mach3ReplayRunning = false;
                        if (dispatcher != null && !dispatcher.CheckAccess())
                            dispatcher.BeginInvoke(reset);
                        else
                            reset();
                    }
                    catch { _isStb4100Mach3ReplayRunning = false; }
                };

                // The chosen path is logged before starting, so it is clear which file was played.
                AppendStb4100Log("[STB4100] Mach3 replay indul: " + capturePath);
                IsStb4100Mach3ReplayRunning = true;
                controller.StartMach3CaptureReplay(capturePath);
            }
            catch (Exception ex)
            {
                IsStb4100Mach3ReplayRunning = false;
                AppendStb4100Log("✖ Mach3 replay hiba: " + ex.Message);
            }
        }

        public ICommand Stb4100Mach3StreamTestCommand { get; private set; } = null!;

        public bool IsStb4100Mach3StreamTestRunning
        {
            get => _isStb4100Mach3StreamTestRunning;
            private set { _isStb4100Mach3StreamTestRunning = value; OnPropertyChanged(nameof(IsStb4100Mach3StreamTestRunning)); OnPropertyChanged(nameof(Stb4100Mach3StreamTestButtonText)); }
        }

        public string Stb4100Mach3StreamTestButtonText => IsStb4100Mach3StreamTestRunning
            ? Loc.Get("Cs_Mach3streamTesztLeallitasa")
            : "🧪 Mach3-stream teszt (X+Y diagonal)";

        /// <summary>
        /// Starts or stops a short two-segment diagonal run built in code, streamed through
        /// StartMach3StyleRun.
        /// </summary>
        private void ToggleStb4100Mach3StreamTest()
        {
            try
            {
                var controller = GetOrCreateStb4100();
                if (!controller.IsConnected)
                {
                    AppendStb4100Log(Loc.Get("Cs_STB4100Mach3streamTesztElobbCsatlakozz"));
                    return;
                }
                if (IsStb4100Mach3StreamTestRunning || controller.IsRunning)
                {
                    controller.StopRun();
                    IsStb4100Mach3StreamTestRunning = false;
                    return;
                }

                // Rövid X+Y diagonal teszt: 10mm X + 10mm Y, oda-vissza.
                double spmX = _editing.X.StepsPerMm;
                // Each steps/mm of 0 or less becomes 1 before it is passed to the controller.
                if (spmX <= 0) spmX = 1;
                double spmY = _editing.Y.StepsPerMm;
                if (spmY <= 0) spmY = 1;
                double spmZ = _editing.Z.StepsPerMm;
                if (spmZ <= 0) spmZ = 1;

                // Two feed moves at 300: out to X10 Y10 Z0, then back to the origin.
                var segments = new List<MotionSegment>
                {
                    new MotionSegment { X = 10, Y = 10, Z = 0, FeedRate = 300, IsRapid = false },
                    new MotionSegment { X = 0,  Y = 0,  Z = 0, FeedRate = 300, IsRapid = false },
                };

                // The completion callback is replaced for this run and resets this test's flag on
                // the UI thread.
                controller.RunCompleted = success =>
                {
                    try
                    {
                        var dispatcher = System.Windows.Application.Current?.Dispatcher;
                        System.Action reset = () => IsStb4100Mach3StreamTestRunning = false;
                        if (dispatcher != null && !dispatcher.CheckAccess())
                            dispatcher.BeginInvoke(reset);
                        else
                            reset();
                    }
                    catch { _isStb4100Mach3StreamTestRunning = false; }
                };

                AppendStb4100Log($"[STB4100] Mach3-stream teszt indul: 10 mm átló oda-vissza, feed={300}, spmX={spmX:F2}, spmY={spmY:F2}.");
                IsStb4100Mach3StreamTestRunning = true;
                // The three zeros and the final 300f are passed as they stand. Z is included with
                // its steps/mm although neither segment moves it.
                controller.StartMach3StyleRun(segments, 0, 0, 0, spmX, spmY, spmZ, 300f);
            }
            catch (Exception ex)
            {
                IsStb4100Mach3StreamTestRunning = false;
                AppendStb4100Log("✖ Mach3-stream teszt hiba: " + ex.Message);
            }
        }

        public ICommand Stb4100Mach3GcodeTestCommand { get; private set; } = null!;

        public bool IsStb4100Mach3GcodeTestRunning
        {
            get => _isStb4100Mach3GcodeTestRunning;
            private set { _isStb4100Mach3GcodeTestRunning = value; OnPropertyChanged(nameof(IsStb4100Mach3GcodeTestRunning)); OnPropertyChanged(nameof(Stb4100Mach3GcodeTestButtonText)); }
        }

        public string Stb4100Mach3GcodeTestButtonText => IsStb4100Mach3GcodeTestRunning
            ? Loc.Get("Cs_Mach3GcodeTesztLeallitasa")
            : "⭕ Mach3 G-code teszt (mach3_circle_test.nc)";

        /// <summary>
        /// Reads a G-code file, plans it into motion segments and streams them to the card.
        /// </summary>
        private void ToggleStb4100Mach3GcodeTest()
        {
            try
            {
                var controller = GetOrCreateStb4100();
                if (!controller.IsConnected)
                {
                    AppendStb4100Log(Loc.Get("Cs_STB4100Mach3GcodeTesztElobb"));
                    return;
                }
                if (IsStb4100Mach3GcodeTestRunning || controller.IsRunning)
                {
                    controller.StopRun();
                    IsStb4100Mach3GcodeTestRunning = false;
                    return;
                }

                // G-code szöveg beolvasása (az app build-mappájából relatív a teszt-mappa):
                // ../../../teszt/mach3_circle_test.nc
                string baseDir = AppContext.BaseDirectory;
                // The same three-levels-up lookup as the replay, for mach3_circle_test.nc.
                string ncPath = System.IO.Path.GetFullPath(
                    System.IO.Path.Combine(baseDir, "..", "..", "..", "teszt", "mach3_circle_test.nc"));
                if (!System.IO.File.Exists(ncPath))
                {
                    ncPath = @"D:\aistudio\CncController\CncController\teszt\mach3_circle_test.nc";
                }
                // Unlike the replay, a file missing at both locations is reported and nothing
                // starts.
                if (!System.IO.File.Exists(ncPath))
                {
                    AppendStb4100Log(Loc.Format("Cs_STB4100Mach3GcodeTesztA", ncPath));
                    return;
                }

                // The whole file is read into memory and parsed in one go.
                var lines = CncController.Parsing.GCodeParser.Parse(System.IO.File.ReadAllText(ncPath));

                double spmX = _editing.X.StepsPerMm;
                if (spmX <= 0) spmX = 1;
                double spmY = _editing.Y.StepsPerMm;
                if (spmY <= 0) spmY = 1;
                double spmZ = _editing.Z.StepsPerMm;
                if (spmZ <= 0) spmZ = 1;

                // PlanProgram: parser → MotionSegment-ek
                var planner = new MotionPlanner(new MachineState(), false, false) { SoftLimitConfig = _editing };
                // The planner starts from a new MachineState and uses the edited settings as its
                // soft-limit configuration, so unsaved soft limits apply to this test.
                var plannedSegments = planner.PlanProgram(lines);
                // An empty plan is logged and stops the test before anything is sent.
                if (plannedSegments.Count == 0)
                {
                    AppendStb4100Log(Loc.Get("Cs_STB4100Mach3GcodeTesztA2"));
                    return;
                }

                // The rapid is the edited RapidFeedRate, or 1,500 when it is 0 or less. The same
                // value is passed to the look-ahead step and to the run.
                double rapidFeed = _editing.RapidFeedRate > 0 ? _editing.RapidFeedRate : 1500;
                // Look-ahead runs on the same list that is streamed afterwards, with the edited
                // configuration and the rapid chosen above.
                LookAheadPlanner.Plan(plannedSegments, _editing, rapidFeed, false, 0, 0, 0);

                // An accel below 1 mm/s² is replaced with 100. It is set on the controller before
                // the run starts.
                double gantryAccel = _editing.AccelMmPerSec2;
                if (gantryAccel < 1) gantryAccel = 100;
                controller.RunAccelMmPerSec2 = gantryAccel;

                controller.RunCompleted = success =>
                {
                    try
                    {
                        var dispatcher = System.Windows.Application.Current?.Dispatcher;
                        System.Action reset = () => IsStb4100Mach3GcodeTestRunning = false;
                        if (dispatcher != null && !dispatcher.CheckAccess())
                            dispatcher.BeginInvoke(reset);
                        else
                            reset();
                    }
                    catch { _isStb4100Mach3GcodeTestRunning = false; }
                };

                AppendStb4100Log($"[STB4100] Mach3 G-code teszt indul: {System.IO.Path.GetFileName(ncPath)} — {plannedSegments.Count} szegmens, spmX={spmX:F2}, spmY={spmY:F2}.");
                IsStb4100Mach3GcodeTestRunning = true;
                // The planned list is streamed with the same argument pattern as the diagonal
                // test, with the rapid narrowed to float.
                controller.StartMach3StyleRun(plannedSegments, 0, 0, 0, spmX, spmY, spmZ, (float)rapidFeed);
            }
            catch (Exception ex)
            {
                IsStb4100Mach3GcodeTestRunning = false;
                AppendStb4100Log("✖ Mach3 G-code teszt hiba: " + ex.Message);
            }
        }

        public ICommand Stb4100PaceCeilingCommand { get; private set; } = null!;

        public bool IsStb4100PaceCeilingRunning
        {
            get => _isStb4100PaceCeilingRunning;
            private set { _isStb4100PaceCeilingRunning = value; OnPropertyChanged(nameof(IsStb4100PaceCeilingRunning)); OnPropertyChanged(nameof(Stb4100PaceCeilingButtonText)); }
        }

        public string Stb4100PaceCeilingButtonText => IsStb4100PaceCeilingRunning
            ? Loc.Get("Cs_PaceplafonMeresLeallitasa")
            : Loc.Get("Cs_PaceplafonMeresXMozog");

        /// <summary>
        /// Starts or stops a pace-ceiling measurement that moves X through a fixed list of step
        /// rates.
        /// </summary>
        private void ToggleStb4100PaceCeiling()
        {
            try
            {
                var controller = GetOrCreateStb4100();
                if (!controller.IsConnected)
                {
                    AppendStb4100Log(Loc.Get("Cs_STB4100PaceplafonMereshezElobbCsatlakozz"));
                    return;
                }
                if (IsStb4100PaceCeilingRunning || controller.IsRunning)
                {
                    controller.StopRun();
                    IsStb4100PaceCeilingRunning = false;
                    return;
                }

                double spm = _editing.X.StepsPerMm;
                if (spm <= 0) spm = 1;
                // Nine ascending rates, from 20,000 to 1,000,000 steps per second. The log line
                // reports the count from rates.Length.
                double[] rates = { 20000, 50000, 100000, 200000, 300000, 400000, 600000, 800000, 1000000 };
                // The completion callback here has no try/catch around the dispatcher call, unlike
                // the replay and stream tests.
                controller.RunCompleted = success =>
                {
                    var dispatcher = System.Windows.Application.Current?.Dispatcher;
                    System.Action reset = () => IsStb4100PaceCeilingRunning = false;
                    if (dispatcher != null && !dispatcher.CheckAccess())
                        dispatcher.BeginInvoke(reset);
                    else
                        reset();
                };
                AppendStb4100Log($"[STB4100] Pace-plafon mérés indul: spm={spm:F2}, szintek={rates.Length} (20k…1M step/s) — a [PACECEIL] sorok a cnc_log.txt-be is mennek. X OSZCILLÁL.");
                IsStb4100PaceCeilingRunning = true;
                // Uses the X steps/mm, with 1 as the fallback for 0 or less.
                controller.StartPaceCeilingProbe(rates, spm);
            }
            catch (Exception ex)
            {
                IsStb4100PaceCeilingRunning = false;
                AppendStb4100Log(Loc.Format("Cs_PaceplafonMeresHiba", ex.Message));
            }
        }

        public ICommand Stb4100WriteBenchCommand { get; private set; } = null!;

        /// <summary>
        /// Runs or stops a write benchmark that sends idle frames. It keeps no flag of its own.
        /// </summary>
        private void ToggleStb4100WriteBench()
        {
            try
            {
                var controller = GetOrCreateStb4100();
                if (!controller.IsConnected)
                {
                    AppendStb4100Log("[STB4100] Write-benchmarkhoz elobb csatlakozz a kartyahoz.");
                    return;
                }
                // Pressed during any run, the command stops that run and does not start the
                // benchmark.
                if (controller.IsRunning)
                {
                    controller.StopRun();
                    return;
                }
                AppendStb4100Log("[STB4100] Write-benchmark indul (500 idle frame, semmi nem mozog) - a [WRITEBENCH] sor a cnc_log.txt-be is megy.");
                // Sends 500 idle frames, with nothing moving.
                controller.StartWriteBenchmark(500);
            }
            catch (Exception ex)
            {
                AppendStb4100Log("Write-benchmark hiba: " + ex.Message);
            }
        }

        /// <summary>
        /// Both tolerance warnings depend on this value, so they are raised with it.
        /// </summary>
        public double PathTolerance
        {
            get => _editing.PathTolerance;
            set
            {
                _editing.PathTolerance = value;
                OnPropertyChanged(nameof(PathTolerance));
                OnPropertyChanged(nameof(PathToleranceWarning));
                OnPropertyChanged(nameof(HasPathToleranceWarning));
            }
        }

        /// <summary>
        /// The look-ahead window size is stored without a range check.
        /// </summary>
        public int LookAheadSize
        {
            get => _editing.LookAheadSize;
            set { _editing.LookAheadSize = value; OnPropertyChanged(nameof(LookAheadSize)); }
        }

        /// <summary>Tolerancia >= 0,1 mm (= 100 µm) esetén figyelmeztetés: a planner sarkokon gyorsabban halad
        /// át, ami nagyobb tengely-gyorsulásig vezet → potenciális lépésvesztés durva sarkoknál.</summary>
        public bool HasPathToleranceWarning => _editing.PathTolerance >= 0.1;

        /// <summary>
        /// Two tiers: 0.5 mm or more gives the strong warning, 0.1 to under 0.5 the informational
        /// one, and below 0.1 an empty string. For example, 0.2 gets the informational text.
        /// </summary>
        public string PathToleranceWarning
        {
            get
            {
                if (_editing.PathTolerance >= 0.5)
                    return $"⚠ A Tolerancia ({_editing.PathTolerance:0.###} mm) nagyon magas. A planner sarkokon nagy sebessegen halad at, " +
                           $"ami eros tengely-iranyvaltast es lepesvesztest okozhat. Tipikus ertek: 0,005-0,05 mm.";
                if (_editing.PathTolerance >= 0.1)
                    return $"ⓘ A Tolerancia ({_editing.PathTolerance:0.###} mm) magasabb mint a default 0,05 mm. " +
                           $"Sarkokban gyorsabban halad at -> nagyobb tengely-gyorsulas. Ha lepesvesztest tapasztalsz, csokkentsd.";
                return string.Empty;
            }
        }

        /// <summary>
        /// Assigned once in the constructor, together with the other commands.
        /// </summary>
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand TestPortsCommand { get; }
        public ICommand BenchmarkPortCommand { get; }

        /// <summary>
        /// Output of DoTestPorts. HasPortTestResult turns true once it holds any text.
        /// </summary>
        private string _portTestResult = "";
        public string PortTestResult
        {
            get => _portTestResult;
            private set { _portTestResult = value; OnPropertyChanged(nameof(PortTestResult)); OnPropertyChanged(nameof(HasPortTestResult)); }
        }
        public bool HasPortTestResult => !string.IsNullOrEmpty(_portTestResult);

        /// <summary>
        /// Output of DoBenchmarkPort, with the same "has text" companion flag.
        /// </summary>
        private string _portBenchmarkResult = "";
        public string PortBenchmarkResult
        {
            get => _portBenchmarkResult;
            private set { _portBenchmarkResult = value; OnPropertyChanged(nameof(PortBenchmarkResult)); OnPropertyChanged(nameof(HasPortBenchmarkResult)); }
        }
        public bool HasPortBenchmarkResult => !string.IsNullOrEmpty(_portBenchmarkResult);

        /// <summary>
        /// Raised by DoSave with true after saving and by DoCancel with false. The view subscribes
        /// and closes the window.
        /// </summary>
        public event Action<bool>? RequestClose;     // true = Save, false = Cancel (UI closes the dialog)

        /// <summary>
        /// Builds the picker lists, wires every command, and fills the serial port list once.
        /// </summary>
        public SettingsViewModel(PinConfig config)
        {
            // The caller's object is held for DoSave. All editing happens on the clone.
            _original = config;
            _editing = config.Clone();

            // Build pin picker items
            foreach (var (num, name) in PinConfig.OutputPins)
                PinItems.Add(new PinItem(num, name));

            // Add a "None" item
            PinItems.Insert(0, new PinItem(-1, "Nincs (kikapcsolva)"));

            // Build PWM pin picker items
            PwmPinItems.Add(new PinItem(-1, Loc.Get("Cs_NincsOrsoPintHasznalja")));
            // The PWM list repeats the output pins after its own localized "None" entry.
            foreach (var (num, name) in PinConfig.OutputPins)
                PwmPinItems.Add(new PinItem(num, name));

            // Spindle digital output pin picker (ugyanazok a kimenet-pinek, mint a PWM-hez)
            SpindlePinItems.Add(new PinItem(-1, "Nincs (kikapcsolva)"));
            foreach (var (num, name) in PinConfig.OutputPins)
                SpindlePinItems.Add(new PinItem(num, name));

            // Build status-bit picker items (status register bits + control bits used as inputs).
            StatusBitItems.Add(new PinItem(-1, "Nincs (kikapcsolva)"));
            // Bits 3..7 use their names from PinConfig.StatusBitNames.
            for (int bit = 3; bit <= 7; bit++)
                StatusBitItems.Add(new PinItem(bit, PinConfig.StatusBitNames[bit]));
            // Control-register lines used as inputs get the indices 10..13, so they cannot collide
            // with status bits 3..7.
            StatusBitItems.Add(new PinItem(10, "C0 (Pin 1, Strobe)"));
            StatusBitItems.Add(new PinItem(11, "C1 (Pin 14, AutoLF)"));
            StatusBitItems.Add(new PinItem(12, "C2 (Pin 16, Init)"));
            StatusBitItems.Add(new PinItem(13, "C3 (Pin 17, SelectIn)"));

            // STB4100 esetén a bemenetek a kártya I1..I4 bemenetei.
            Stb4100InputItems.Add(new PinItem(-1, "Nincs (kikapcsolva)"));
            // STB4100 inputs use the indices 0..3, the same bit positions as the monitor's
            // InputsChanged byte.
            Stb4100InputItems.Add(new PinItem(0, "I1 (1. bemenet)"));
            Stb4100InputItems.Add(new PinItem(1, "I2 (2. bemenet)"));
            Stb4100InputItems.Add(new PinItem(2, "I3 (3. bemenet)"));
            Stb4100InputItems.Add(new PinItem(3, "I4 (4. bemenet)"));

            // Mesa 7i96s: GPIO 0-27.
            MesaInputItems.Add(new PinItem(-1, "Nincs (kikapcsolva)"));
            // 28 GPIO entries plus "None", 29 items in all.
            for (int i = 0; i <= 27; i++)
                MesaInputItems.Add(new PinItem(i, $"GPIO {i}"));

            // Each RelayCommand wraps a parameterless method. No can-execute condition is
            // supplied, so every button stays enabled and the methods check the state themselves.
            SaveCommand = new RelayCommand(DoSave);
            CancelCommand = new RelayCommand(DoCancel);
            RefreshPortsCommand = new RelayCommand(RefreshPorts);
            DetectStb4100Command = new RelayCommand(DetectStb4100);
            ToggleStb4100ConnectionCommand = new RelayCommand(ToggleStb4100Connection);
            DetectMesaCommand = new RelayCommand(DetectMesa);
            ToggleMesaConnectionCommand = new RelayCommand(ToggleMesaConnection);
            MesaStepGenReportCommand = new RelayCommand(DoMesaStepGenReport);
            MesaPinoutReportCommand = new RelayCommand(DoMesaPinoutReport);
            MesaSafeInitCommand = new RelayCommand(DoMesaSafeInit);
            MesaJogToggleCommand = new RelayCommand(DoMesaJogToggle);
            MesaMoveToggleCommand = new RelayCommand(DoMesaMoveToggle);
            ToggleStb4100MonitorCommand = new RelayCommand(ToggleStb4100Monitor);
            Stb4100DeltaProbeCommand = new RelayCommand(ToggleStb4100DeltaProbe);
            Stb4100Mach3ReplayCommand = new RelayCommand(ToggleStb4100Mach3Replay);
            Stb4100Mach3StreamTestCommand = new RelayCommand(ToggleStb4100Mach3StreamTest);
            Stb4100Mach3GcodeTestCommand = new RelayCommand(ToggleStb4100Mach3GcodeTest);
            Stb4100PaceCeilingCommand = new RelayCommand(ToggleStb4100PaceCeiling);
            Stb4100WriteBenchCommand = new RelayCommand(ToggleStb4100WriteBench);
            TestPortsCommand = new RelayCommand(DoTestPorts);
            BenchmarkPortCommand = new RelayCommand(DoBenchmarkPort);

            // Fills AvailablePorts once at start. RefreshPortsCommand repeats this on demand.
            RefreshPorts();
        }

        /// <summary>
        /// Measures write latency on the configured LPT port, rates it in three tiers and writes a
        /// report to PortBenchmarkResult.
        /// </summary>
        private void DoBenchmarkPort()
        {
            var sb = new StringBuilder();
            try
            {
                var port = new LptPort(_editing);
                // Without a loaded port driver the port is simulated. Only a notice is written and
                // nothing is measured.
                if (port.IsSimulated)
                {
                    sb.AppendLine(Loc.Get("Cs_DriverNemElerhetoSzimulaciosMod"));
                    PortBenchmarkResult = sb.ToString();
                    return;
                }

                // A mérés alatt magasra emeljük a thread prioritást, hogy
                // a GUI-renderelés ne zavarjon bele a mérésbe.
                var prevPriority = System.Threading.Thread.CurrentThread.Priority;
                // Failures to change thread priority are ignored, and the measurement runs at the
                // current priority.
                try { System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Highest; }
                catch { }

                // Takes 2,000 samples. The report prints the returned figures in nanoseconds, with
                // jitter as max − min.
                var (min, max, avg, p99, jitter) = port.MeasureIoLatencyDetailed(2000);

                // The previous priority is restored straight after the measurement.
                try { System.Threading.Thread.CurrentThread.Priority = prevPriority; }
                catch { }

                string verdict;
                string practical;
                // The first tier needs all three figures under their bounds. Example: avg 2,000,
                // p99 5,000, jitter 30,000 ns misses tier 1 but meets tier 2 (4,000 / 15,000 /
                // 80,000). Anything worse lands in the last tier.
                if (avg < 1500 && p99 < 4000 && jitter < 20000)
                {
                    verdict = Loc.Get("Cs_KIVALOValoszinulegBrainboxesVagyHasonlo");
                    practical = Loc.Get("Cs_EzAKartyaAlkalmasHosszu");
                }
                else if (avg < 4000 && p99 < 15000 && jitter < 80000)
                {
                    verdict = Loc.Get("Cs_ELFOGADHATOAtlagosLPTKartyaRovid");
                    practical = Loc.Get("Cs_HosszuFutasnal10PercLepesvesztes");
                }
                else
                {
                    verdict = Loc.Get("Cs_GYENGEMagasLatencyJitterTipikus");
                    practical = Loc.Get("Cs_EzekenAKartyakonAHosszu");
                }

                // The report lists the driver, the sample count and the port address, then each
                // figure right-aligned in 8 columns with no decimals.
                sb.AppendLine($"Driver: {port.LoadedDriver}");
                sb.AppendLine(Loc.Format("Cs_Minta2000Iras0x", _editing.PortAddress));
                sb.AppendLine();
                sb.AppendLine($"  Min:    {min,8:F0} ns");
                sb.AppendLine(Loc.Format("Cs_AtlagNs", avg));
                sb.AppendLine($"  P99:    {p99,8:F0} ns");
                sb.AppendLine($"  Max:    {max,8:F0} ns");
                sb.AppendLine($"  Jitter: {jitter,8:F0} ns  (max - min)");
                sb.AppendLine();
                sb.AppendLine(verdict);
                sb.AppendLine(practical);
            }
            catch (Exception ex)
            {
                sb.AppendLine($"HIBA: {ex.Message}");
            }
            PortBenchmarkResult = sb.ToString();
        }

        /// <summary>
        /// Probes the configured port(s) and reports the driver, data readback and status for each.
        /// </summary>
        private void DoTestPorts()
        {
            var sb = new StringBuilder();
            try
            {
                var port = new LptPort(_editing);
                // "Simulated" is shown instead of a driver name when the port driver could not be
                // loaded.
                sb.AppendLine($"Driver: {(port.IsSimulated ? "NEM elérhető (szimuláció)" : port.LoadedDriver)}");
                if (!string.IsNullOrEmpty(port.LoadedDriverPath))
                    sb.AppendLine($"Path: {port.LoadedDriverPath}");

                // With no driver, only installation hints are written and the probe is skipped.
                if (port.IsSimulated)
                {
                    sb.AppendLine();
                    sb.AppendLine(Loc.Get("Cs_AzInpOut32x64DriverNincsTelepitve"));
                    sb.AppendLine(Loc.Get("Cs_TelepitsdAzInpOutBinariestEsFuttasd"));
                    PortTestResult = sb.ToString();
                    return;
                }

                sb.AppendLine();
                sb.AppendLine($"--- 1. port @ 0x{_editing.PortAddress:X4} ---");
                AppendProbe(sb, port, _editing.PortAddress);

                // The second port is probed only when its address is positive, and it is probed
                // with isSecond set.
                if (_editing.SecondPortAddress > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine($"--- 2. port @ 0x{_editing.SecondPortAddress:X4} ---");
                    AppendProbe(sb, port, _editing.SecondPortAddress, isSecond: true);
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"HIBA: {ex.Message}");
            }
            PortTestResult = sb.ToString();
        }

        /// <summary>
        /// Writes one report block per port from the tuple ProbePort returns.
        /// </summary>
        private static void AppendProbe(StringBuilder sb, LptPort port, int baseAddr, bool isSecond = false)
        {
            // The readback is compared by ProbePort itself, and ok reflects whether it matched.
            var (ok, readback, status) = port.ProbePort(baseAddr, isSecond);
            sb.AppendLine($"  Data write 0x55 → readback: 0x{readback:X2} ({(ok ? "OK" : "MISMATCH")})");
            sb.AppendLine($"  Status read: 0x{status:X2}");
            // A mismatch adds a localized hint line under the readback line.
            if (!ok)
                sb.AppendLine(Loc.Get("Cs_AKartyaNemReagalAz"));
        }

        /// <summary>
        /// Puts a bound pair in order. Example: (50, −10) becomes (−10, 50). Equal or already
        /// ordered pairs stay as they are.
        /// </summary>
        private static void NormalizeSoftLimit(ref double min, ref double max)
        {
            if (min > max)
                (min, max) = (max, min);
        }

        /// <summary>
        /// Only the fields listed here reach the live configuration. Anything edited but not
        /// copied is lost on save.
        /// </summary>
        private void DoSave()
        {
            // Per-axis adatok
            _original.X.StepPin = _editing.X.StepPin;
            _original.X.DirPin = _editing.X.DirPin;
            _original.X.InvertStep = _editing.X.InvertStep;
            _original.X.InvertDir = _editing.X.InvertDir;
            _original.X.StepsPerMm = _editing.X.StepsPerMm;
            _original.X.MaxFeedRate = _editing.X.MaxFeedRate;
            _original.X.Accel = _editing.X.Accel;
            _original.X.Backlash = _editing.X.Backlash;

            _original.Y.StepPin = _editing.Y.StepPin;
            _original.Y.DirPin = _editing.Y.DirPin;
            _original.Y.InvertStep = _editing.Y.InvertStep;
            _original.Y.InvertDir = _editing.Y.InvertDir;
            _original.Y.StepsPerMm = _editing.Y.StepsPerMm;
            _original.Y.MaxFeedRate = _editing.Y.MaxFeedRate;
            _original.Y.Accel = _editing.Y.Accel;
            _original.Y.Backlash = _editing.Y.Backlash;

            _original.Z.StepPin = _editing.Z.StepPin;
            _original.Z.DirPin = _editing.Z.DirPin;
            _original.Z.InvertStep = _editing.Z.InvertStep;
            _original.Z.InvertDir = _editing.Z.InvertDir;
            _original.Z.StepsPerMm = _editing.Z.StepsPerMm;
            _original.Z.MaxFeedRate = _editing.Z.MaxFeedRate;
            _original.Z.Accel = _editing.Z.Accel;
            _original.Z.Backlash = _editing.Z.Backlash;

            // A (forgó) tengely
            _original.AAxisEnabled = _editing.AAxisEnabled;
            // A-axis values are copied as entered, since its setters never clamp.
            _original.A.StepPin = _editing.A.StepPin;
            _original.A.DirPin = _editing.A.DirPin;
            _original.A.InvertStep = _editing.A.InvertStep;
            _original.A.InvertDir = _editing.A.InvertDir;
            _original.A.StepsPerMm = _editing.A.StepsPerMm;
            _original.A.MaxFeedRate = _editing.A.MaxFeedRate;
            _original.A.Accel = _editing.A.Accel;
            _original.A.Backlash = _editing.A.Backlash;

            // Spindle / coolant
            _original.SpindlePin = _editing.SpindlePin;
            _original.CoolantPin = _editing.CoolantPin;
            _original.InvertSpindle = _editing.InvertSpindle;
            _original.InvertCoolant = _editing.InvertCoolant;
            // Spin-up time is copied here with the on/off spindle settings.
            _original.SpindleSpinUpSeconds = _editing.SpindleSpinUpSeconds;

            // Port
            _original.PortAddress = _editing.PortAddress;
            _original.SecondPortAddress = _editing.SecondPortAddress;
            _original.JogStepSize = _editing.JogStepSize;
            _original.PulseWidthUs = _editing.PulseWidthUs;
            _original.DirSetupUs = _editing.DirSetupUs;
            // The saved ceiling is the value stored by the MaxStepFrequency setter.
            _original.MaxStepFrequency = _editing.MaxStepFrequency;

            // Jog tab (axis-derived): save computed values into PinConfig
            _original.AccelMmPerSec2 = DeriveAccelFromAxes();
            // The saved acceleration is the derived minimum from DeriveAccelFromAxes, not the
            // edited AccelMmPerSec2. That field only serves as its fallback.
            _original.AccelProfileType = _editing.AccelProfileType;

            // The saved rapid is the largest counted axis max feed, capped by the step limit at
            // the finest resolution. Example: feeds 3,000/4,000/1,500 with max steps/mm 400 at
            // 99,500 Hz gives min(4,000, 14,925) = 4,000.
            _original.RapidFeedRate = ClampFeedToStepLimit(MaxActiveStepsPerMm, DeriveRapidFromAxisMax());
            // The editor is brought in line with what was saved, so RapidFeedRate shows the stored
            // value even if the dialog stays open.
            if (Math.Abs(_editing.RapidFeedRate - _original.RapidFeedRate) > 1e-9)
            {
                _editing.RapidFeedRate = _original.RapidFeedRate;
                OnPropertyChanged(nameof(RapidFeedRate));
            }

            // Jog feed: nem lehet nagyobb a származtatott gyorsjáratnál
            if (_editing.JogFeedRate <= 0 || _editing.JogFeedRate > _original.RapidFeedRate)
            {
                // An unset jog feed, or one above the saved rapid, is replaced by the rapid, with
                // a floor of 1. Example: jog 5,000 with rapid 4,000 gives 4,000. Jog 0 with rapid
                // 0.5 gives 1.
                _editing.JogFeedRate = Math.Max(1.0, _original.RapidFeedRate);
                OnPropertyChanged(nameof(JogFeedRate));
            }
            // The jog feed is copied after the adjustment, so the saved value never exceeds the
            // saved rapid unless the rapid is below 1.
            _original.JogFeedRate = _editing.JogFeedRate;

            // Mode + tool change + spindle PWM
            _original.Mode = _editing.Mode;
            _original.DiameterMode = _editing.DiameterMode;
            _original.ToolChangeMode = _editing.ToolChangeMode;
            _original.SpindlePwmPin = _editing.SpindlePwmPin;
            _original.InvertPwm = _editing.InvertPwm;
            // Both drive-type booleans are copied, so the saved pair matches what SpindleDriveType
            // showed.
            _original.SpindlePwmEnabled = _editing.SpindlePwmEnabled;
            _original.SpindlePwmFrequency = _editing.SpindlePwmFrequency;
            _original.SpindleMinRpm = _editing.SpindleMinRpm;
            _original.SpindleMaxRpm = _editing.SpindleMaxRpm;

            // Spindle STEP/DIR
            _original.SpindleStepDirEnabled = _editing.SpindleStepDirEnabled;
            _original.SpindleStepPin = _editing.SpindleStepPin;
            _original.SpindleDirPin = _editing.SpindleDirPin;
            _original.SpindleEnablePin = _editing.SpindleEnablePin;
            _original.InvertSpindleStep = _editing.InvertSpindleStep;
            _original.InvertSpindleDir = _editing.InvertSpindleDir;
            _original.InvertSpindleEnable = _editing.InvertSpindleEnable;
            _original.SpindleStepsPerRev = _editing.SpindleStepsPerRev;
            _original.SpindleAccelRpmPerSec = _editing.SpindleAccelRpmPerSec;
            _original.SpindleHomeFastRpm = _editing.SpindleHomeFastRpm;
            _original.SpindleHomeSlowRpm = _editing.SpindleHomeSlowRpm;
            _original.TapReverseLeadCoastFactor = _editing.TapReverseLeadCoastFactor;
            _original.TapOvershootTolerancePitch = _editing.TapOvershootTolerancePitch;
            _original.TapReverseWatchdogRevs = _editing.TapReverseWatchdogRevs;

            // Spindle encoder
            _original.SpindleEncoderBit = _editing.SpindleEncoderBit;
            _original.InvertEncoder = _editing.InvertEncoder;
            _original.EncoderPulsesPerRev = _editing.EncoderPulsesPerRev;
            _original.EncoderABit = _editing.EncoderABit;
            _original.EncoderBBit = _editing.EncoderBBit;
            _original.InvertEncoderA = _editing.InvertEncoderA;
            _original.InvertEncoderB = _editing.InvertEncoderB;
            _original.EncoderCPR = _editing.EncoderCPR;
            _original.BlindThreadingMode = _editing.BlindThreadingMode;

            // Home / limit / E-stop bit allocations (PinConfig)
            _original.XHomeBit = _editing.XHomeBit;
            _original.YHomeBit = _editing.YHomeBit;
            _original.ZHomeBit = _editing.ZHomeBit;
            _original.XLimitBit = _editing.XLimitBit;
            _original.YLimitBit = _editing.YLimitBit;
            _original.ZLimitBit = _editing.ZLimitBit;
            _original.EStopStatusBit = _editing.EStopStatusBit;
            _original.InvertHome = _editing.InvertHome;
            _original.InvertLimits = _editing.InvertLimits;
            _original.InvertEStop = _editing.InvertEStop;
            _original.ProbeBit = _editing.ProbeBit;
            _original.InvertProbe = _editing.InvertProbe;

            // Safety toggles
            _original.EStopEnabled = _editing.EStopEnabled;
            _original.LimitsEnabled = _editing.LimitsEnabled;

            // Directions
            _original.XHomeDir = _editing.XHomeDir;
            _original.YHomeDir = _editing.YHomeDir;
            _original.ZHomeDir = _editing.ZHomeDir;

            // Search rates
            _original.HomeFastRate = _editing.HomeFastRate;
            _original.HomeSlowRate = _editing.HomeSlowRate;
            _original.HomeBackoff = _editing.HomeBackoff;
            _original.HomeSearchMode = _editing.HomeSearchMode;
            _original.HomeMaxSearchDistance = _editing.HomeMaxSearchDistance;
            _original.HomeMaxAttempts = _editing.HomeMaxAttempts;

            // Path tolerance
            _original.PathTolerance = _editing.PathTolerance;
            _original.LookAheadSize = _editing.LookAheadSize;

            // Saver / import round-trip safety: normalise each axis range so a stale
            // "Min > Max" state can never persist through Save & Apply. Pairs:
            // X, Y, Z – each Min swap if it'd otherwise be larger
            // than Max. Mutates _editing BEFORE copying into _original, and pushes
            // the corrected values back into _editing so the UI shows the safe pair.
            double xMin = _editing.SoftLimitXMin, xMax = _editing.SoftLimitXMax;
            double yMin = _editing.SoftLimitYMin, yMax = _editing.SoftLimitYMax;
            double zMin = _editing.SoftLimitZMin, zMax = _editing.SoftLimitZMax;
            // Each pair is ordered independently. Equal bounds pass through unchanged.
            NormalizeSoftLimit(ref xMin, ref xMax);
            NormalizeSoftLimit(ref yMin, ref yMax);
            NormalizeSoftLimit(ref zMin, ref zMax);
            // Only bounds that actually moved raise notifications.
            if (xMin != _editing.SoftLimitXMin) { _editing.SoftLimitXMin = xMin; OnPropertyChanged(nameof(SoftLimitXMin)); }
            if (xMax != _editing.SoftLimitXMax) { _editing.SoftLimitXMax = xMax; OnPropertyChanged(nameof(SoftLimitXMax)); }
            if (yMin != _editing.SoftLimitYMin) { _editing.SoftLimitYMin = yMin; OnPropertyChanged(nameof(SoftLimitYMin)); }
            if (yMax != _editing.SoftLimitYMax) { _editing.SoftLimitYMax = yMax; OnPropertyChanged(nameof(SoftLimitYMax)); }
            if (zMin != _editing.SoftLimitZMin) { _editing.SoftLimitZMin = zMin; OnPropertyChanged(nameof(SoftLimitZMin)); }
            if (zMax != _editing.SoftLimitZMax) { _editing.SoftLimitZMax = zMax; OnPropertyChanged(nameof(SoftLimitZMax)); }

            // Soft limits (already set via setter wrappers, but make sure)
            _original.SoftLimitsEnabled = _editing.SoftLimitsEnabled;
            // These copies happen after the normalization above, so _original never receives an
            // inverted pair.
            _original.SoftLimitXMin = _editing.SoftLimitXMin;
            _original.SoftLimitXMax = _editing.SoftLimitXMax;
            _original.SoftLimitYMin = _editing.SoftLimitYMin;
            _original.SoftLimitYMax = _editing.SoftLimitYMax;
            _original.SoftLimitZMin = _editing.SoftLimitZMin;
            _original.SoftLimitZMax = _editing.SoftLimitZMax;

            // Adapter / connection (GRBL & future adapters)
            _original.Connection = _editing.Connection;
            _original.GrblPort = _editing.GrblPort;
            _original.GrblBaudRate = _editing.GrblBaudRate;

            // Mesa 7i96s adapter
            _original.MesaIpAddress = _editing.MesaIpAddress;
            _original.MesaSpindlePin = _editing.MesaSpindlePin;
            _original.MesaCoolantPin = _editing.MesaCoolantPin;
            _original.MesaSpindleMode = _editing.MesaSpindleMode;
            _original.MesaSpindlePwmHz = _editing.MesaSpindlePwmHz;
            _original.MesaSpindleStepsPerRev = _editing.MesaSpindleStepsPerRev;
            _original.MesaSpindleMaxRpm = _editing.MesaSpindleMaxRpm;
            _original.MesaSpindleAccelRpmPerSec = _editing.MesaSpindleAccelRpmPerSec;
            _original.MesaSpindleStepWidthUs = _editing.MesaSpindleStepWidthUs;
            _original.MesaEncoderEnabled = _editing.MesaEncoderEnabled;
            _original.MesaEStopPin = _editing.MesaEStopPin;
            _original.MesaXLimitPin = _editing.MesaXLimitPin;
            _original.MesaYLimitPin = _editing.MesaYLimitPin;
            _original.MesaZLimitPin = _editing.MesaZLimitPin;

            // Persists the updated configuration. If Save throws, Saved stays false and
            // RequestClose is not raised.
            _original.Save();
            // Set only after the save call returns.
            Saved = true;
            // Passes true so the view closes the dialog as saved.
            RequestClose?.Invoke(true);
        }

        /// <summary>
        /// Nothing is copied or reverted, because all edits live in _editing and are dropped with
        /// this view model.
        /// </summary>
        private void DoCancel()
        {
            RequestClose?.Invoke(false);
        }
    }
}
