namespace CncController.Models.Cam;

/// <summary>
/// Horony kontúrkövető simítás — a profilpont-sorozat bejárása, végén opcionális
/// ismételt simítási menetekkel.
/// </summary>
public sealed class LatheGrooveContourFinishOperation : LatheOperation
{
    /// <summary>
    /// A fixed display label. SpringPasses defaults to zero, so by default the profile is traversed
    /// without repeat passes.
    /// </summary>
    public override string TypeName => "Horony simítás";

    /// <summary>Végén hány simítási menet (előfordulás nélkül, ugyanazon pontok).</summary>
    public int SpringPasses { get; set; } = 0;
}
