using System.Globalization;
using System.Windows;

namespace CncController.Views;

/// <summary>
/// Asks for one number, optionally with a choice of mode, one check box and a description
/// above. The With* calls chain and show the parts they fill.
/// </summary>
public partial class NumberInputDialog : Window
{
    public double Value1 { get; private set; }
    public int ModeIndex { get; private set; }
    public bool OptionChecked { get; private set; }

    public NumberInputDialog(string title, string prompt, double value)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        Value1 = value;
        ValueInput.Text = value.ToString(CultureInfo.InvariantCulture);
    }

    public NumberInputDialog WithMode(string label, IEnumerable<string> options, int selectedIndex)
    {
        ModeLabel.Text = label;
        foreach (var o in options) ModeCombo.Items.Add(o);
        ModeCombo.SelectedIndex = ModeIndex = selectedIndex;
        ModeLabel.Visibility = ModeCombo.Visibility = Visibility.Visible;
        return this;
    }

    public NumberInputDialog WithOption(string label, bool isChecked)
    {
        OptionCheck.Content = label;
        OptionCheck.IsChecked = OptionChecked = isChecked;
        OptionCheck.Visibility = Visibility.Visible;
        return this;
    }

    public NumberInputDialog WithDescription(string text)
    {
        DescriptionText.Text = text;
        DescriptionText.Visibility = Visibility.Visible;
        return this;
    }

    /// <summary>
    /// Commas read as dots; text that is no number keeps the starting value.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (double.TryParse(ValueInput.Text.Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v))
            Value1 = v;
        ModeIndex = ModeCombo.SelectedIndex;
        OptionChecked = OptionCheck.IsChecked == true;
        DialogResult = true;
    }
}
