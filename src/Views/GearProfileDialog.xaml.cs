using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CncController.Models.Cad;

namespace CncController.Views;

/// <summary>
/// Gear, sprocket or timing-belt pulley outline: the open tab picks the generator of
/// <see cref="GearProfileGenerator"/>, and OK builds its <see cref="Profile"/> about the origin.
/// </summary>
public partial class GearProfileDialog : Window
{
    /// <summary>The outline built on OK; null after Cancel.</summary>
    public CadPolyline? Profile { get; private set; }

    public GearProfileDialog()
    {
        InitializeComponent();
        foreach (var p in GearProfileGenerator.BeltProfiles) BeltProfileCombo.Items.Add(p.Name);
        BeltProfileCombo.SelectedIndex = 0;
        UpdateGearInfo();
    }

    /// <summary>Commas read as dots; text that is no number gives the fallback.</summary>
    private static double ParseNum(string s, double fallback) =>
        double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    private static int ParseInt(string s, int fallback) => int.TryParse(s.Trim(), out int n) ? n : fallback;

    private void OnGearParamChanged(object sender, TextChangedEventArgs e) => UpdateGearInfo();

    /// <summary>Pitch, tip, root and base diameters for the standard proportions the generator uses.</summary>
    private void UpdateGearInfo()
    {
        // TextChanged fires while the XAML is still loading, before the info text exists.
        if (GearInfoText == null || GearTeethInput == null || GearPressureInput == null) return;
        double m = ParseNum(GearModuleInput.Text, 0);
        int z = ParseInt(GearTeethInput.Text, 0);
        double d = m * z;
        double db = d * Math.Cos(ParseNum(GearPressureInput.Text, 20) * Math.PI / 180.0);
        GearInfoText.Text = string.Format(CultureInfo.InvariantCulture,
            "d = {0:F3} mm   da = {1:F3} mm\ndf = {2:F3} mm   db = {3:F3} mm", d, d + 2 * m, d - 2.5 * m, db);
    }

    private void OnBeltProfileChanged(object sender, SelectionChangedEventArgs e)
    {
        int i = BeltProfileCombo.SelectedIndex;
        if (i >= 0)
            BeltFamilyText.Text = CncController.Localization.Loc.Get("Ui_Csalad").Replace("—", GearProfileGenerator.BeltProfiles[i].Family);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Profile = ModeTabs.SelectedIndex switch
        {
            1 => GearProfileGenerator.GenerateSprocket(ParseNum(SprocketPitchInput.Text, 12.7), ParseInt(SprocketTeethInput.Text, 17),
                ParseNum(SprocketRollerInput.Text, 8.51), 0, 0, ParseInt(SprocketPointsInput.Text, 16)),
            2 => GearProfileGenerator.GenerateTimingBeltPulley(GearProfileGenerator.BeltProfiles[Math.Max(BeltProfileCombo.SelectedIndex, 0)],
                ParseInt(BeltTeethInput.Text, 20), 0, 0, ParseInt(BeltPointsInput.Text, 12)),
            _ => GearProfileGenerator.GenerateInvoluteGear(ParseNum(GearModuleInput.Text, 2), ParseInt(GearTeethInput.Text, 20),
                ParseNum(GearPressureInput.Text, 20), 0, 0, ParseInt(GearPointsInput.Text, 20)),
        };
        DialogResult = true;
    }
}
