using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace CncController.Views;

/// <summary>
/// Nesting settings: sheet size, clearance, tool diameter, border gap, rotation/mirroring, several
/// sheets, and the number of copies of each part (in the order of the #n labels on the canvas).
/// </summary>
public partial class NestingDialog : Window
{
    private readonly List<TextBox> _quantityInputs = new();

    public double SheetWidth { get; private set; }
    public double SheetHeight { get; private set; }
    public double Clearance { get; private set; }
    public double ToolDiameter { get; private set; }
    public double BorderGap { get; private set; }
    public double RotateStep { get; private set; } = 90;
    public bool AllowRotate { get; private set; }
    public bool AllowMirror { get; private set; }
    public bool MultiSheet { get; private set; }
    /// <summary>Copies wanted of each part, in the order of the sizes given.</summary>
    public int[] Quantities { get; private set; } = [];

    /// <param name="sizes">Bounds of each part (mm), in the order of the #n labels.</param>
    /// <param name="layers">Layer of each part, shown beside its size.</param>
    public NestingDialog(List<(double W, double H)> sizes, List<string> layers)
    {
        InitializeComponent();
        for (int i = 0; i < sizes.Count; i++)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            string layer = i < layers.Count ? layers[i] : "";
            row.Children.Add(new TextBlock
            {
                Text = string.Format(CultureInfo.InvariantCulture, "#{0}   {1:F1} × {2:F1} mm   ({3})", i + 1, sizes[i].W, sizes[i].H, layer),
                Width = 260,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var input = new TextBox { Text = "1", Width = 60 };
            row.Children.Add(input);
            _quantityInputs.Add(input);
            PartsPanel.Children.Add(row);
        }
    }

    /// <summary>A comma counts as a decimal point; unreadable text gives <paramref name="fallback"/>.</summary>
    private static double ParseNum(string s, double fallback) =>
        double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        SheetWidth = ParseNum(SheetWidthInput.Text, 0);
        SheetHeight = ParseNum(SheetHeightInput.Text, 0);
        Clearance = Math.Max(0, ParseNum(ClearanceInput.Text, 0));
        ToolDiameter = Math.Max(0, ParseNum(ToolDiameterInput.Text, 0));
        BorderGap = Math.Max(0, ParseNum(BorderGapInput.Text, 0));
        // The step drives the loop over the trial angles, so it must be positive; at least 1°.
        RotateStep = Math.Clamp(ParseNum(RotateStepInput.Text, 90), 1, 360);
        AllowRotate = AllowRotateCheck.IsChecked == true;
        AllowMirror = AllowMirrorCheck.IsChecked == true;
        MultiSheet = MultiSheetCheck.IsChecked == true;
        Quantities = _quantityInputs.Select(t => int.TryParse(t.Text.Trim(), out int n) ? n : 1).ToArray();
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
