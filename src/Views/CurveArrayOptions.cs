namespace CncController.Views;

/// <summary>How copies are laid along a curve: each as a rigid copy of the motif, or the motif
/// bent to flow along the curve like a character.</summary>
public enum CurveArrayMode { RigidMotif, FlowCharacter }

/// <summary>Settings of the curve array, as <see cref="CurveArrayDialog"/> reads them.</summary>
public sealed class CurveArrayOptions
{
    public CurveArrayMode Mode { get; set; }
    /// <summary>Number of copies (when <see cref="UseSpacing"/> is false).</summary>
    public int Count { get; set; }
    /// <summary>Distance between copies along the curve (mm), when <see cref="UseSpacing"/> is set.</summary>
    public double Spacing { get; set; }
    public bool UseSpacing { get; set; }
    /// <summary>Distance left free at the start and end of the curve (mm).</summary>
    public double StartOffset { get; set; }
    public double EndOffset { get; set; }
    /// <summary>Shift of every copy along the curve's normal (mm).</summary>
    public double NormalOffset { get; set; }
    /// <summary>Rotation added to every copy (degrees).</summary>
    public double ExtraRotationDeg { get; set; }
    /// <summary>Sampling step of the flow mode (mm).</summary>
    public double FlowStep { get; set; }
    public bool AlignToTangent { get; set; }
    public bool Reverse { get; set; }
    public bool FlipNormal { get; set; }
}
