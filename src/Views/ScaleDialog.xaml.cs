/*
 * Collects scale parameters for a selection. There are two modes: tab 0 takes X/Y factors, which
 * can be kept uniform, and the other tab turns a reference length into one factor. Axis 0 scales
 * both axes, 1 only X and 2 only Y, and the unused factor is forced to 1. The base point is the
 * origin, typed coordinates, or the selection centre. The caller should call SetSelection before
 * showing, otherwise centre and reference sizes are 0. Pick3 instead returns true with
 * PickOnCanvas set and no factors computed.
 */
using System.Windows;
using System.Windows.Controls;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace CncController.Views;

/// <summary>
/// Méretarány ablak: aránytényező VAGY referencia méret+cél, illetve pontkijelölés a vásznon.
/// A méretezési tengely: mind2 (alap, egyenletes X/Y), csak X, vagy csak Y - X/Y-nál ez kikapcsolja
/// a másik aránytényezőt.
/// </summary>
public partial class ScaleDialog : Window
{
    public double BaseX { get; private set; }
    public double BaseY { get; private set; }

    public double FactorX { get; private set; } = 1.0;
    public double FactorY { get; private set; } = 1.0;

    /// <summary>
    /// Centre and size from SetSelection; the centre is the fallback for unparsable custom base
    /// coordinates.
    /// </summary>
    private double _cx, _cy, _refW, _refH;

    /// <summary>
    /// 0 = both axes, 1 = X only, 2 = Y only.
    /// </summary>
    public int Axis => AxisCombo.SelectedIndex;

    public bool PickOnCanvas { get; private set; }

    public bool PickDirectional => DirectionalCheck.IsChecked == true;

    public ScaleDialog()
    {
        InitializeComponent();
        // While uniform is checked, Y mirrors X as it is typed.
        FactorXInput.TextChanged += (_, _) =>
        {
            if (UniformCheck.IsChecked == true)
                FactorYInput.Text = FactorXInput.Text;
        };
    }

    /// <summary>Az aktuális kijelölés középpontja és egyetlen (négyzetes) referenciamérete.</summary>
    public void SetSelection(double cx, double cy, double refSize) => SetSelection(cx, cy, refSize, refSize);

    public void SetSelection(double cx, double cy, double width, double height)
    {
        _cx = cx; _cy = cy; _refW = width; _refH = height;
        // Invariant two-decimal text, e.g. 12.5 becomes "12.50", so ParseDouble reads it back
        // regardless of UI culture.
        BaseXInput.Text = cx.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        BaseYInput.Text = cy.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        ApplyReferenceForAxis();
    }

    private void ApplyReferenceForAxis()
    {
        // Example: width 40, height 25 gives 40 for axes 0 and 1, and 25 for axis 2. From and to
        // are set equal, so the default factor is 1.
        double baseRef = Axis switch { 1 => _refW, 2 => _refH, _ => System.Math.Max(_refW, _refH) };
        RefFromInput.Text = baseRef.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
        RefToInput.Text = baseRef.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void Axis_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Az XAML-ben beállított kezdő kijelölés már az InitializeComponent alatt kiváltja az eseményt,
        // mielőtt a később deklarált elemek (RefFromInput, UniformCheck stb.) létrejönnének.
        if (RefFromInput == null || UniformCheck == null)
        {
            return;
        }

        ApplyReferenceForAxis();
        bool singleAxis = Axis != 0;
        UniformCheck.IsEnabled = !singleAxis;
        if (singleAxis) UniformCheck.IsChecked = false;
        FactorXInput.IsEnabled = Axis != 2;
        // Y is editable unless X-only, and for both axes only when not uniform.
        FactorYInput.IsEnabled = Axis != 1 && (singleAxis || UniformCheck.IsChecked != true);
    }

    private void Uniform_Changed(object sender, RoutedEventArgs e)
    {
        if (FactorYInput == null)
        {
            return;
        }

        FactorYInput.IsEnabled = UniformCheck.IsChecked != true;
        if (UniformCheck.IsChecked == true)
            FactorYInput.Text = FactorXInput.Text;
    }

    private static double ParseDouble(string text, double fallback)
    {
        // A comma is accepted as decimal separator, so "1,5" parses as 1.5; unparsable text gives
        // the fallback.
        text = text.Replace(',', '.');
        return double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : fallback;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (ModeTab.SelectedIndex == 0)
        {
            FactorX = ParseDouble(FactorXInput.Text, 1.0);
            FactorY = UniformCheck.IsChecked == true ? FactorX : ParseDouble(FactorYInput.Text, 1.0);
        }
        else
        {
            // Example: from 40 to 50 gives factor 1.25. A from value near zero would divide by
            // zero, so the dialog closes with false.
            double refFrom = ParseDouble(RefFromInput.Text, 0);
            double refTo = ParseDouble(RefToInput.Text, 0);
            if (System.Math.Abs(refFrom) < 1e-12)
            {
                DialogResult = false;
                Close();
                return;
            }

            FactorX = FactorY = refTo / refFrom;
        }

        // Applied after either mode, so the single-axis choice overrides typed or derived factors.
        if (Axis == 1) FactorY = 1.0;
        else if (Axis == 2) FactorX = 1.0;

        if (BaseOriginRadio.IsChecked == true) { BaseX = 0; BaseY = 0; }
        else if (BaseCustomRadio.IsChecked == true)
        {
            BaseX = ParseDouble(BaseXInput.Text, _cx);
            BaseY = ParseDouble(BaseYInput.Text, _cy);
        }
        else { BaseX = _cx; BaseY = _cy; }

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Pick3_Click(object sender, RoutedEventArgs e)
    {
        // Factors stay at their defaults; the caller must check PickOnCanvas to tell this from a
        // normal OK.
        PickOnCanvas = true;
        DialogResult = true;
        Close();
    }
}
