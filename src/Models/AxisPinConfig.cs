using System.Text.Json.Serialization;

namespace CncController.Models;

/// <summary>
/// Per-axis stepper configuration.
/// </summary>
public sealed class AxisPinConfig
{
    /// <summary>
    /// Step pin number.
    /// Range 0..9 = data byte 0; 10..17 = control byte 0; 20..29 = data byte 1;
    /// 30..37 = control byte 1. The control/data selection matters because the hardware
    /// has only one flip-flop per pin: writing a pin via the data port overwrites state that
    /// the control port was driving (and vice versa).
    /// </summary>
    public int StepPin { get; set; }

    /// <summary>Direction pin number (same encoding as StepPin)</summary>
    public int DirPin { get; set; }

    /// <summary>Steps per mm (from config.cfg)</summary>
    public double StepsPerMm { get; set; } = 200.0;

    /// <summary>Invert step pin polarity</summary>
    public bool InvertStep { get; set; }

    /// <summary>Invert direction pin polarity</summary>
    public bool InvertDir { get; set; }

    /// <summary>Maximum feed rate in mm/min</summary>
    public double MaxFeedRate { get; set; } = 3000.0;

    /// <summary>Backlash compensation in mm</summary>
    public double Backlash { get; set; }

    /// <summary>Acceleration to use for this axis in mm/s²</summary>
    public double Accel { get; set; } = 100.0;

    /// <summary>Data mask for the primary step bit (non-zero only if StepPin is in 0..9)</summary>
    [JsonIgnore] public byte StepMask => PinConfig.IsPrimaryData(StepPin) ? (byte)(1 << StepPin) : (byte)0;

    /// <summary>Data mask for the primary direction bit (non-zero only if DirPin is in 0..9)</summary>
    [JsonIgnore] public byte DirMask => PinConfig.IsPrimaryData(DirPin) ? (byte)(1 << DirPin) : (byte)0;

    /// <summary>Control mask for the primary step bit (non-zero only if StepPin is in 10..17)</summary>
    [JsonIgnore] public byte StepCtrlMask => PinConfig.IsPrimaryControl(StepPin) ? (byte)(1 << (StepPin - 10)) : (byte)0;

    /// <summary>Control mask for the primary direction bit (non-zero only if DirPin is in 10..17)</summary>
    [JsonIgnore] public byte DirCtrlMask => PinConfig.IsPrimaryControl(DirPin) ? (byte)(1 << (DirPin - 10)) : (byte)0;

    /// <summary>Data mask for the secondary step bit (non-zero only if StepPin is in 20..29)</summary>
    [JsonIgnore] public byte Step2Mask => PinConfig.IsSecondData(StepPin) ? (byte)(1 << (StepPin - 20)) : (byte)0;

    /// <summary>Data mask for the secondary direction bit (non-zero only if DirPin is in 20..29)</summary>
    [JsonIgnore] public byte Dir2Mask => PinConfig.IsSecondData(DirPin) ? (byte)(1 << (DirPin - 20)) : (byte)0;

    /// <summary>Control mask for the secondary step bit (non-zero only if StepPin is in 30..37)</summary>
    [JsonIgnore] public byte StepCtrl2Mask => PinConfig.IsSecondControl(StepPin) ? (byte)(1 << (StepPin - 30)) : (byte)0;

    /// <summary>Control mask for the secondary direction bit (non-zero only if DirPin is in 30..37)</summary>
    [JsonIgnore] public byte DirCtrl2Mask => PinConfig.IsSecondControl(DirPin) ? (byte)(1 << (DirPin - 30)) : (byte)0;

    /// <summary>True if this axis uses a control-port step pin. Drives Bresenham routing.</summary>
    [JsonIgnore] public bool StepOnControl => PinConfig.IsControlPin(StepPin);

    /// <summary>True if this axis uses a control-port dir pin. Drives Bresenham routing.</summary>
    [JsonIgnore] public bool DirOnControl => PinConfig.IsControlPin(DirPin);
}
