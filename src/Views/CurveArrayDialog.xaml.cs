/*
 * A non-blocking window that turns its text boxes, radio buttons and check boxes into a fresh
 * CurveArrayOptions on every edit. Each control change calls RaisePreview, which rebuilds Options
 * through ReadOptions and raises OptionsChanged for the live preview. This only happens once
 * Loaded has set _ready. OK rereads the options and closes with true. Cancel closes with false and
 * leaves Options at the last previewed value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CncController.Localization;
using CncController.Models.Cad;

namespace CncController.Views;

/// <summary>
/// Motívum sorozat a görbe mentén: darabszám vagy távolság, illesztés a tangenshez,
/// és élő előnézet vonalkeretben a CAD síkon. Mozgatható, nem blokkoló párbeszéd.
/// </summary>
public partial class CurveArrayDialog : Window
{
    /// <summary>
    /// Stays false until the window has loaded, so no preview is raised before the window is shown
    /// and positioned.
    /// </summary>
    private bool _ready;
    public event Action<CurveArrayOptions>? OptionsChanged;
    public CurveArrayOptions Options { get; private set; } = new();

    public CurveArrayDialog(double pathLength, int motifCount)
    {
        InitializeComponent();
        InfoText.Text = Loc.Format("Ui_GorbeHosszMotivumDb", pathLength, motifCount);

        // Változásra azonnali előnézet a síkon.
        foreach (var tb in new[] { CountInput, SpacingInput, StartOffsetInput, EndOffsetInput,
                                   NormalOffsetInput, RotationInput, FlowStepInput })
            tb.TextChanged += (_, _) => RaisePreview();
        // Radio buttons raise only on Checked, while check boxes below also need Unchecked, since
        // clearing one changes the options.
        foreach (var rb in new[] { RigidRadio, FlowRadio, CountRadio, SpacingRadio })
            rb.Checked += (_, _) => RaisePreview();
        foreach (var cb in new[] { AlignCheck, ReverseCheck, FlipCheck })
        {
            cb.Checked += (_, _) => RaisePreview();
            cb.Unchecked += (_, _) => RaisePreview();
        }

        Loaded += (_, _) =>
        {
            // Places the window 24 px in from the owner's right edge and 80 px below its top,
            // which needs ActualWidth, known only once loaded.
            if (Owner != null) { Left = Owner.Left + Owner.ActualWidth - ActualWidth - 24; Top = Owner.Top + 80; }
            _ready = true;
            RaisePreview();
        };
    }

    private void RaisePreview()
    {
        if (!_ready) return;
        Options = ReadOptions();
        OptionsChanged?.Invoke(Options);
    }

    private CurveArrayOptions ReadOptions()
    {
        var o = new CurveArrayOptions();
        // Any state other than the flow radio being checked, including neither checked, gives
        // RigidMotif.
        o.Mode = FlowRadio.IsChecked == true ? CurveArrayMode.FlowCharacter : CurveArrayMode.RigidMotif;
        o.Count = ParseInt(CountInput.Text, 10);
        o.Spacing = ParseDouble(SpacingInput.Text, 20);
        o.UseSpacing = SpacingRadio.IsChecked == true;
        o.StartOffset = ParseDouble(StartOffsetInput.Text, 0);
        o.EndOffset = ParseDouble(EndOffsetInput.Text, 0);
        o.NormalOffset = ParseDouble(NormalOffsetInput.Text, 0);
        o.ExtraRotationDeg = ParseDouble(RotationInput.Text, 0);
        // Clamps to at least 0.1, so "0" or "-2" becomes 0.1, while unparsable text becomes 1.
        o.FlowStep = Math.Max(0.1, ParseDouble(FlowStepInput.Text, 1));
        o.AlignToTangent = AlignCheck.IsChecked == true;
        o.Reverse = ReverseCheck.IsChecked == true;
        o.FlipNormal = FlipCheck.IsChecked == true;
        return o;
    }

    private static double ParseDouble(string text, double fallback)
    {
        // Commas become dots, so "2,5" parses as 2.5 under invariant culture.
        text = text.Replace(',', '.');
        return double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : fallback;
    }

    /// <summary>
    /// Zero, negative or unparsable counts fall back, so "0" gives 10.
    /// </summary>
    private static int ParseInt(string text, int fallback) =>
        int.TryParse(text, out var i) && i > 0 ? i : fallback;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Reads the controls again rather than reusing Options, so OK reflects the current values
        // even if no preview was raised.
        Options = ReadOptions();
        SoftModal.CloseWithResult(this, true);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        SoftModal.CloseWithResult(this, false);
    }
}
