namespace CncController.Models.Cam;

/// <summary>
/// Belső esztergálás — simító menetek a belső kontúr mentén.
/// </summary>
public sealed class LatheBoringFinishingOperation : LatheOperation
{
    /// <summary>
    /// The label is a fixed display string, so this operation type shows the same label in every
    /// project that contains it.
    /// </summary>
    public override string TypeName => "Belső simítás";

    /// <summary>Végén hány simítási menet (előfordulás nélkül) kerül generálódásra.</summary>
    public int SpringPasses { get; set; } = 0;

    /// <summary>A furat belső átmérője.</summary>
    public double BoreDiameter { get; set; } = 10.0;
}
