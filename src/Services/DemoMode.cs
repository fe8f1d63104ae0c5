namespace CncController.Services;

/// <summary>
/// Clamps step frequencies for a demo build.
/// </summary>
public static class DemoMode
{
    public const bool IsDemo = true;

    /// <summary>Demo ceiling: 25 kHz.</summary>
    public const double MaxStepFrequencyHz = 25000.0;

    /// <summary>
    /// Values at or below the ceiling pass unchanged, so 30000 becomes 25000 while 12000 stays
    /// 12000.
    /// </summary>
    public static double ClampStepFrequency(double hz) =>
        hz > MaxStepFrequencyHz ? MaxStepFrequencyHz : hz;
}
