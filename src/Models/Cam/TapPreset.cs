namespace CncController.Models.Cam
{
    /// <summary>
    /// One preset on the tapping preset list: a category, a display name,
    /// the thread pitch and nominal diameter in millimetres, and the
    /// thread hand.
    /// </summary>
    public sealed record TapPreset(string Category, string Name, double PitchMm, double NominalDiameterMm, bool RightHand = true);
}
