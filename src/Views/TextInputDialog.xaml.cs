/*
 * Modal dialog collecting text, height, spacing, arc radius and font type; the properties are set
 * only on OK, so read them after ShowDialog returns true.
 */
using System.Globalization;
using System.Windows;

namespace CncController.Views;

public partial class TextInputDialog : Window
{
    public string  EnteredText    { get; private set; } = "";
    public double  TextHeight     { get; private set; } = 10.0;
    public bool    IsOutlineFont  { get; private set; }
    public double  LetterSpacing  { get; private set; }
    public double  ArcRadius      { get; private set; }

    public TextInputDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Commas become dots so "2,5" parses as 2.5 under the invariant culture; unparseable input
    /// returns the fallback.
    /// </summary>
    private static double ParseNum(string s, double fallback) =>
        double.TryParse(s.Replace(',', '.'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var v) ? v : fallback;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        EnteredText   = TextInput.Text;
        double h = ParseNum(HeightInput.Text, 0);
        // A zero, negative or unparseable height keeps the previous value, which starts at 10.0.
        if (h > 0) TextHeight = h;
        LetterSpacing = ParseNum(SpacingInput.Text, 0);
        ArcRadius     = ParseNum(ArcRadiusInput.Text, 0);
        // Index 1 means outline; any other index, including -1 for no selection, gives false.
        IsOutlineFont = FontTypeCombo.SelectedIndex == 1;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
