using System.Windows;
using System.Windows.Input;
using CncController.Localization;

namespace CncController.Views;

/// <summary>Help: the keyboard and control hints of the main window, with a text search.</summary>
public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
        Title = Loc.Get("Help_Title");
        HelpText.Text = string.Join(Environment.NewLine, new[]
        {
            "Main_JogHint", "Main_JogZPlus", "Main_JogZMinus", "Main_JogAPlusTip", "Main_JogAMinusTip",
            "Main_EStopTip", "Main_MdiTip", "Main_SingleStepTip", "Main_BlockDeleteTip", "Main_ToolMeasureTip",
        }.Select(Loc.Get));
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) FindNext();
    }

    private void Next_Click(object sender, RoutedEventArgs e) => FindNext();

    /// <summary>Selects the next occurrence of the search text after the current selection, wrapping to the start.</summary>
    private void FindNext()
    {
        string q = SearchBox.Text;
        if (q.Length == 0) return;
        int from = HelpText.SelectionStart + HelpText.SelectionLength;
        int i = HelpText.Text.IndexOf(q, Math.Min(from, HelpText.Text.Length), StringComparison.CurrentCultureIgnoreCase);
        if (i < 0) i = HelpText.Text.IndexOf(q, StringComparison.CurrentCultureIgnoreCase);
        if (i < 0) return;
        HelpText.Select(i, q.Length);
        HelpText.ScrollToLine(HelpText.GetLineIndexFromCharacterIndex(i));
    }
}
