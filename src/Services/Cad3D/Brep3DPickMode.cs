namespace CncController.Services.Cad3D;

/// <summary>What a click on the 3D solid picks (see <see cref="CncController.Controls.Brep3DPick"/>).</summary>
public enum Brep3DPickMode
{
    None,
    Face,
    Edge,
}
