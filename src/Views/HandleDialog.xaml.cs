using System.Globalization;
using System.Windows;
using CncController.Models.Cad;

namespace CncController.Views;

/// <summary>
/// Handle profile: lengths, arc radii, pin and shank sizes and the tip position for
/// <see cref="HandleGenerator.GenerateHandle"/>; OK builds <see cref="Profile"/>.
/// </summary>
public partial class HandleDialog : Window
{
    /// <summary>The outline built on OK; null after Cancel.</summary>
    public CadPolyline? Profile { get; private set; }

    public HandleDialog() => InitializeComponent();

    /// <summary>Commas read as dots; text that is no number gives 0 (the generator floors its radii and lengths).</summary>
    private static double Num(System.Windows.Controls.TextBox box) =>
        double.TryParse(box.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Profile = HandleGenerator.GenerateHandle(Num(TotalLengthInput), Num(GripHeightInput), Num(GripArcRadiusInput),
            Num(ShankDiameterInput), Num(ShankLengthInput), Num(TransitionArcRadiusInput), Num(EndRadiusInput),
            Num(KnobDiameterInput), Num(KnobLengthInput), Num(PosXInput), Num(PosYInput));
        DialogResult = true;
    }
}
