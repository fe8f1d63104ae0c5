using System.Media;

namespace CncController.Services;

/// <summary>
/// Plays optional audio cues. Uses system sounds (no asset files needed).
/// Respects a master enable switch.
/// </summary>
public static class SoundService
{
    /// <summary>
    /// Master switch read on every cue, so turning it off silences cues at once without restarting.
    /// </summary>
    public static bool Enabled { get; set; } = true;

    public static void EStopEngaged() => Play(SystemSounds.Hand);
    public static void EStopReleased() => Play(SystemSounds.Asterisk);
    public static void RunStarted() => Play(SystemSounds.Asterisk);
    public static void LimitHit() => Play(SystemSounds.Hand);
    public static void Stopped() => Play(SystemSounds.Exclamation);
    public static void Paused() => Play(SystemSounds.Beep);
    public static void Resumed() => Play(SystemSounds.Beep);
    public static void HomeStarted() => Play(SystemSounds.Asterisk);

    /// <summary>
    /// All cues go through here so the enable check and error swallowing apply in one place.
    /// </summary>
    private static void Play(System.Media.SystemSound sound)
    {
        if (!Enabled)
            return;
        try
        {
            // Play returns without waiting for the sound to finish, so cues do not hold up the
            // caller.
            sound.Play();
        }
        catch
        {
            // Sound is best-effort; never fail a job because audio is unavailable.
        }
    }
}
