namespace CncController.Models.Cam;

/// <summary>
/// Horonymarás zigzag: beszúrások sorozata, végén opcionális simítás.
/// </summary>
public sealed class LatheGrooveZigzagOperation : LatheOperation
{
    /// <summary>
    /// A fixed display label. DepthOfCut is the radial step of each plunge, FinishAllowance is left
    /// on the walls, and GrooveRetract is the clearance after each step.
    /// </summary>
    public override string TypeName => "Horony zigzag";

    /// <summary>Vágási mélység (a horony teljes mélységéből, plungolt sorozat).</summary>
    public double DepthOfCut { get; set; } = 1.0;

    /// <summary>Végső adagolási átfedés (a horony falához).</summary>
    public double FinishAllowance { get; set; } = 0.2;

    /// <summary>
    /// When false, no closing finish is requested and the FinishAllowance stock stays on the walls.
    /// </summary>
    public bool WithFinish { get; set; } = true;

    /// <summary>Minden lépés után visszahúzás a referencia Z fölé.</summary>
    public double GrooveRetract { get; set; } = 0.5;
}
