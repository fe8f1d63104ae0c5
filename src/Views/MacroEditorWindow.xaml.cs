/*
 * Binds the list directly to the manager's Macros collection and edits it in place. Adding and
 * deleting change that collection at once, and only Save writes it out through the manager. Each
 * change is followed by Items.Refresh so that the list shows it.
 */
using System.Windows;
using CncController.Localization;
using CncController.Models;

namespace CncController.Views;

/// <summary>Editor of the M-code macros (<see cref="MacroManager"/>): add, delete, edit, save.</summary>
public partial class MacroEditorWindow : Window
{
    private readonly MacroManager _manager;

    public MacroEditorWindow(MacroManager manager)
    {
        InitializeComponent();
        _manager = manager;
        Title = Loc.Get("Cs_MakroSzerkeszto");
        MacroList.ItemsSource = _manager.Macros;
        if (_manager.Macros.Count > 0) MacroList.SelectedIndex = 0;
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // A new macro takes the code one above the highest in use, or 100 when the list is empty.
        // For example, codes 100 and 105 give 106.
        var m = new CncMacro
        {
            MCode = _manager.Macros.Count == 0 ? 100 : _manager.Macros.Max(x => x.MCode) + 1,
            Name = Loc.Get("Cs_UjMakro"),
            Script = Loc.Get("Cs_UjMakronIrjaIdeA"),
        };
        _manager.Macros.Add(m);
        MacroList.Items.Refresh();
        MacroList.SelectedItem = m;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (MacroList.SelectedItem is not CncMacro m) return;
        if (MessageBox.Show(this, $"M{m.MCode} {m.Name}?", Loc.Get("Cs_MakroTorles"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _manager.Macros.Remove(m);
        MacroList.Items.Refresh();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // If saving throws, the error appears in a message box and the edits stay in memory.
            _manager.Save();
            MacroList.Items.Refresh();
            MessageBox.Show(this, Loc.Get("Cs_MakrokElmentve"), Loc.Get("Cs_MakroSzerkeszto"));
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Loc.Get("Cs_MakroSzerkeszto"), MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
