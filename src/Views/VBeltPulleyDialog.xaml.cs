using System.Globalization;
using System.Windows;
using CncController.Localization;
using CncController.Models.Cad;

namespace CncController.Views;

/// <summary>
/// V-belt pulley lathe profile: belt section, groove and step counts, step diameters and flange
/// height for <see cref="VBeltPulleyGenerator.GenerateVBeltPulley"/>; OK builds
/// <see cref="Profile"/> about the origin.
/// </summary>
public partial class VBeltPulleyDialog : Window
{
    /// <summary>The outline built on OK; null after Cancel.</summary>
    public CadPolyline? Profile { get; private set; }

    public VBeltPulleyDialog()
    {
        InitializeComponent();
        foreach (var s in VBeltPulleyGenerator.BeltSpecs) SpecCombo.Items.Add(s.Name);
        SpecCombo.SelectedIndex = 0;
    }

    /// <summary>Commas read as dots; text that is no number gives the fallback.</summary>
    private static double ParseNum(string s, double fallback) =>
        double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    private static int ParseInt(string s, int fallback) => int.TryParse(s.Trim(), out int n) ? n : fallback;

    private VBeltPulleyGenerator.BeltSpec Spec => VBeltPulleyGenerator.BeltSpecs[Math.Max(SpecCombo.SelectedIndex, 0)];
    private int Grooves => Math.Clamp(ParseInt(GrooveCountInput.Text, 1), 1, 6);
    private int Steps => Math.Clamp(ParseInt(StepCountInput.Text, 1), 1, 3);
    private double[] Diameters => [ParseNum(Step1Input.Text, 120), ParseNum(Step2Input.Text, 100), ParseNum(Step3Input.Text, 80)];

    private void OnParamChanged(object sender, RoutedEventArgs e) => UpdateInfo();

    /// <summary>Section data, then per step its width, groove angle, pitch diameter and groove mouth width.</summary>
    private void UpdateInfo()
    {
        // Change events fire while the XAML is still loading, before the later fields exist.
        if (InfoText == null || Step3Input == null || SpecCombo.SelectedIndex < 0) return;
        var spec = Spec;
        string text = Loc.Format("Cs_WpMmFMmMelyseg", spec.Name, spec.Wp, spec.EdgeDist, spec.DepthTotal);
        double width = 2.0 * spec.EdgeDist + (Grooves - 1) * spec.Spacing;
        var diameters = Diameters;
        for (int k = 0; k < Steps; k++)
        {
            double dp = diameters[k] - 2.0 * spec.PitchOffset;
            double angle = VBeltPulleyGenerator.GrooveAngleDeg(spec, dp);
            double mouth = spec.Wp + 2.0 * spec.PitchOffset * Math.Tan(angle * Math.PI / 360.0);
            text += "\n" + Loc.Format("Cs_SzelMmHoronyszog", width, angle) + Loc.Format("Cs_DPitchMmHoronyszelMm", dp, mouth);
        }
        InfoText.Text = text;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Profile = VBeltPulleyGenerator.GenerateVBeltPulley(Spec, Grooves, Steps, Diameters,
            ParseNum(FlangeInput.Text, 0), 0, 0);
        DialogResult = true;
    }
}
