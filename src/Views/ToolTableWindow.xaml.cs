using System.Windows;
using System.Windows.Controls;
using CncController.Localization;
using CncController.Models;
using CncController.ViewModels;

namespace CncController.Views;

/// <summary>
/// Editor of the tool table (<see cref="ToolTable"/>): offsets and radius per T number. Rows are
/// edited in place; Save writes tooltable.json and makes the loaded program use the new offsets.
/// Closing with unsaved edits re-reads the file, so they are dropped.
/// </summary>
public partial class ToolTableWindow : Window
{
    private readonly MainViewModel _vm;
    private bool _dirty;

    public ToolTableWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        Title = Loc.Get("Ui_SzerszamTablaToolOffset");
        // The active tool's row is highlighted.
        foreach (var t in ToolTable.Instance.Entries) t.IsActiveTool = t.Number == vm.ActiveToolNumber;
        ToolGrid.ItemsSource = ToolTable.Instance.Entries;
        Closed += (_, _) =>
        {
            if (!_dirty) return;
            ToolTable.Reload();
            _vm.ApplyToolTable();
        };
    }

    private void Grid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e) => _dirty = true;

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        ToolGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var entries = ToolTable.Instance.Entries;
        var entry = ToolTable.Instance.GetOrCreate(entries.Count == 0 ? 1 : entries.Max(t => t.Number) + 1);
        _dirty = true;
        ToolGrid.Items.Refresh();
        ToolGrid.SelectedItem = entry;
        ToolGrid.ScrollIntoView(entry);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        ToolGrid.CommitEdit(DataGridEditingUnit.Row, true);
        ToolTable.Instance.Save();
        _dirty = false;
        _vm.ApplyToolTable();
        MessageBox.Show(this, Loc.Get("Cs_SzerszamTablaMentve"), Title);
    }
}
