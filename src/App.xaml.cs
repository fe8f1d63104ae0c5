using System.Windows;
using CncController.Views;

namespace CncController;

/// <summary>Program start: shows the splash window while the program loads.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var splash = new SplashWindow();
        splash.Show();
    }
}
