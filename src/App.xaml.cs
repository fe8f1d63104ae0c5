using System.Windows;
using CncController.Views;

namespace CncController;

/// <summary>Program start: shows the splash window while the main window loads, then the main window.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var splash = new SplashWindow();
        splash.Show();
        // The splash is the first window, so the main window is named explicitly (dialogs take it as owner).
        var main = new MainWindow();
        MainWindow = main;
        main.Show();
        splash.Close();
    }
}
