/*
 * Splash screen window whose code only loads its XAML layout.
 */
using System.Windows;

namespace CncController.Views;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }
}
