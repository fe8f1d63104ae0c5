namespace CncController.Services.Cad3D;

/// <summary>
/// The B-rep of a built solid as the views draw and pick it. Only the OCCT kernel fills it; the
/// build holds the kernel as a stand-in (see <see cref="Models.Cad3D.OcctBridge"/>), so no
/// overlay is ever made and the views get null.
/// </summary>
public sealed class BrepOverlay
{
}
