namespace CncController.ViewModels;

/// <summary>Members of the main view model that its other parts use but do not declare.</summary>
public sealed partial class MainViewModel
{
    /// <summary>Length of the recent-files list (loading caps it at the same 10).</summary>
    private const int MaxRecentFiles = 10;
}
