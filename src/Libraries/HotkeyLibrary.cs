namespace CncController.Libraries;

/// <summary>
/// Shared library of the CAM panel's keyboard shortcuts. The panel imports it with
/// <c>using static</c>; it defines no members the panel calls yet.
/// </summary>
public static class HotkeyLibrary
{
}
