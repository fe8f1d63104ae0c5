using System.Runtime.CompilerServices;

namespace CncController.Tests;

/// <summary>
/// Points ApplicationData (on Linux $XDG_CONFIG_HOME) at a temporary folder before any settings
/// class is touched, so that no test writes to the user's real settings.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string ConfigRoot =
        Path.Combine(Path.GetTempPath(), "CncControllerTests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(ConfigRoot);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigRoot);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(ConfigRoot, recursive: true); } catch { }
        };
    }

    /// <summary>The program's settings folder under the temporary root.</summary>
    public static string AppFolder => Path.Combine(ConfigRoot, "CncController");
}
