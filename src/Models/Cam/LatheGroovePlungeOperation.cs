namespace CncController.Models.Cam;

/// <summary>
/// Egyszerű beszúró horonymarás, visszahúzással.
/// </summary>
public sealed class LatheGroovePlungeOperation : LatheOperation
{
    /// <summary>
    /// A fixed display label. PeckDepth splits a deeper groove into repeated plunges, for example a
    /// 2.5 depth with 1.0 pecks.
    /// </summary>
    public override string TypeName => "Horony beszúró";

    /// <summary>Egy beszúrás mélysége (ha ennél nagyobb a horony, ismétlés).</summary>
    public double PeckDepth { get; set; } = 1.0;

    /// <summary>
    /// This has no initializer, so it starts at zero, unlike the other settings that carry
    /// defaults.
    /// </summary>
    public double StepOver { get; set; }

    /// <summary>Végső adagolási átfedés.</summary>
    public double FinishAllowance { get; set; } = 0.2;

    /// <summary>Minden lépés után visszahúzás a referencia Z fölé.</summary>
    public double GrooveRetract { get; set; } = 0.5;
}
