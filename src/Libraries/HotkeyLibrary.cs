namespace CncController.Libraries;

/// <summary>
/// Shared library of the CAM panel's keyboard shortcuts. The panel imports it with
/// <c>using static</c> and calls none of its members, so it holds none.
/// </summary>
public static class HotkeyLibrary
{
}
