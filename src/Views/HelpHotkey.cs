using System.Windows;
using System.Windows.Input;

namespace CncController.Views;

/// <summary>F1 in a window opens the help window over it.</summary>
public static class HelpHotkey
{
    public static void Attach(Window window)
    {
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.F1) return;
            e.Handled = true;
            new HelpWindow { Owner = window }.ShowDialog();
        };
    }
}
