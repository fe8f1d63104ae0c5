/*
 * Hosts the settings editor bound to a SettingsViewModel. Ctrl+S first pushes the focused text
 * box's pending text into its binding, then runs SaveCommand. The view model's RequestClose closes
 * the window with its result. Closing releases two hardware connections through the view model.
 * Other buttons open help and the macro and post-processor editors, which need managers assigned
 * by the caller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CncController.Models;
using CncController.ViewModels;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace CncController.Views;

/// <summary>
/// Beállítások ablak - makró- és posztprocesszor-szerkesztő, súgó és mentés (Ctrl+S).
/// </summary>
public partial class SettingsWindow : Window
{
    public MainViewModel? MainVm
    {
        get => (MainViewModel?)GetValue(MainVmProperty);
        set => SetValue(MainVmProperty, value);
    }

    /// <summary>
    /// A dependency property so XAML can bind to the main view model.
    /// </summary>
    public static readonly DependencyProperty MainVmProperty =
        DependencyProperty.Register(nameof(MainVm), typeof(CncController.ViewModels.MainViewModel), typeof(SettingsWindow));

    public MacroManager? MacroManager { get; set; }

    public PostProcessorManager? PostProcessorManager { get; set; }

    public SettingsWindow()
    {
        InitializeComponent();
        HelpHotkey.Attach(this);
        PreviewKeyDown += SettingsWindow_PreviewKeyDown;
        // With the parameterless constructor alone the DataContext may not be a SettingsViewModel,
        // and the null-conditional calls then do nothing.
        Closed += (_, _) => (DataContext as SettingsViewModel)?.ReleaseStb4100();
        // Bezáráskor a hardverkapcsolatok felszabadítása.
        Closed += (_, _) => (DataContext as SettingsViewModel)?.ReleaseMesa();
    }

    /// <summary>Ctrl+S (Alt nélkül): mentés.</summary>
    private void SettingsWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl must be held and Alt must not; Shift is not checked, so Ctrl+Shift+S also saves.
        if (e.Key == System.Windows.Input.Key.S && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && (Keyboard.Modifiers & ModifierKeys.Alt) == 0)
        {
            // Flushing first makes SaveCommand see text still being typed.
            Save_Click(this, new RoutedEventArgs());
            if (DataContext is SettingsViewModel vm && vm.SaveCommand.CanExecute(null))
            {
                vm.SaveCommand.Execute(null);
            }
            // Marked handled so the keystroke doesn't reach the focused control.
            e.Handled = true;
        }
    }

    /// <summary>
    /// A ViewModel RequestClose eseménye a mentés eredményével zárja az ablakot.
    /// </summary>
    public SettingsWindow(SettingsViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestClose += saved =>
        {
            // The bool supplied by the view model becomes the window's DialogResult.
            DialogResult = saved;
            Close();
        };
    }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        var help = new HelpWindow { Owner = this };
        help.ShowDialog();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A fókuszban lévő szövegmező kötésének véglegesítése, mielőtt a mentés a szöveget olvassa.
        if (Keyboard.FocusedElement is DependencyObject focused)
        {
            // Only a focused TextBox's Text binding is flushed; other focused controls are left as
            // they are.
            if (focused is TextBox tb && tb.GetBindingExpression(TextBox.TextProperty) is { } be)
            {
                be.UpdateSource();
            }
        }
    }

    private void OpenMacroEditor_Click(object sender, RoutedEventArgs e)
    {
        // Without an assigned manager the button does nothing.
        if (MacroManager == null) return;
        var editor = new MacroEditorWindow(MacroManager) { Owner = this };
        editor.ShowDialog();
    }

    private void OpenPostProcessorEditor_Click(object sender, RoutedEventArgs e)
    {
        if (PostProcessorManager == null) return;
        var editor = new PostProcessorEditorWindow(PostProcessorManager) { Owner = this };
        editor.ShowDialog();
    }
}
