namespace CncController.Models.Cam;

/// <summary>
/// Horony egyirányú forgácsolás — minden belépés azonos irányú (nem zigzag).
/// </summary>
public sealed class LatheGrooveUnidirectionalOperation : LatheOperation
{
    /// <summary>
    /// A fixed display label. Every entry cuts in the same direction, in steps of DepthOfCut with
    /// GrooveRetract clearance.
    /// </summary>
    public override string TypeName => "Horony egyirányú";

    /// <summary>Egy vágási menet mélysége a horony radiális iránya mentén.</summary>
    public double DepthOfCut { get; set; } = 1.0;

    /// <summary>Végső simítási menet — a horony fala felé.</summary>
    public double FinishAllowance { get; set; } = 0.2;

    /// <summary>Minden lépés után visszahúzás a referencia Z fölé.</summary>
    public double GrooveRetract { get; set; } = 0.5;
}
