namespace CncController.ViewModels;

/// <summary>Limits of the main window's lists.</summary>
public sealed partial class MainViewModel
{
    /// <summary>Length of the recent-files list (loading caps it at the same 10).</summary>
    private const int MaxRecentFiles = 10;
}
