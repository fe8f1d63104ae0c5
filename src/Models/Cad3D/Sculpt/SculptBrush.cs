namespace CncController.Models.Cad3D.Sculpt;

/// <summary>Brush of the relief sculptor (see <see cref="ReliefModel.Apply"/>).</summary>
public enum SculptBrush
{
    Deposit,
    Remove,
    Smooth,
    Smudge,
    Erase,
}
