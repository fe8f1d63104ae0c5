/*
 * Lets the user pick a standard taper, first by family and then by size from a list, shows its
 * dimensions, and returns the chosen spec with three typed numbers. Changing the family rebuilds
 * the size list from TaperGenerator.ByFamily, selects the first entry and redraws the info text.
 * Changing the size or a parameter only redraws the text. Ok_Click copies the values into the
 * public properties and closes with DialogResult true, so callers should read them only after
 * ShowDialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CncController.Models.Cad;

namespace CncController.Views
{
    /// <summary>
    /// Kúp (taper) generálása — Morse / Jacobs B / Steep ISO / HSK legmeghatározóbb kúpjai
    /// közül választ (legördülő menü), egyedi méreteket nem kérünk be.
    /// </summary>
    public partial class TaperDialog : Window
    {
        public TaperDialog()
        {
            InitializeComponent();
            // The size list needs the controls built by InitializeComponent, so it must be filled
            // after that call.
            LoadSizesForCurrentFamily();
        }

        // ═══ Kimeneti értékek ═══
        public TaperGenerator.TaperSpec? SelectedSpec { get; private set; }
        public double ExtraLength { get; private set; }
        public double CenterZ { get; private set; }
        public double CenterY { get; private set; }

        // ═══ Családválasztás → méret listák ═══
        private TaperGenerator.TaperFamily CurrentFamily()
        {
            // Falls back to Morse when nothing is selected, when the Tag is not a string, or when
            // the Tag does not parse as a family name.
            if (FamilyCombo?.SelectedItem is ComboBoxItem item &&
                item.Tag is string tag &&
                Enum.TryParse<TaperGenerator.TaperFamily>(tag, out var f))
                return f;
            return TaperGenerator.TaperFamily.Morse;
        }

        private void OnFamilyChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against a family selection event that arrives before SizeCombo exists, for
            // example during InitializeComponent.
            if (SizeCombo == null) return;
            LoadSizesForCurrentFamily();
        }

        private void OnSizeChanged(object sender, SelectionChangedEventArgs e) => UpdateInfo();
        private void OnParamChanged(object sender, object e) => UpdateInfo();

        private void LoadSizesForCurrentFamily()
        {
            var family = CurrentFamily();
            // Clearing the list also clears the selection, so the size handler briefly sees no
            // spec and the info shows a dash.
            SizeCombo.Items.Clear();
            foreach (var spec in TaperGenerator.ByFamily(family))
            {
                SizeCombo.Items.Add(new ComboBoxItem
                {
                    Content = spec.Name,
                    Tag = spec
                });
            }
            // Setting index 0 already triggers UpdateInfo through OnSizeChanged. The explicit call
            // below also refreshes the text when a family has no sizes.
            if (SizeCombo.Items.Count > 0)
                SizeCombo.SelectedIndex = 0;
            UpdateInfo();
        }

        private TaperGenerator.TaperSpec? CurrentSpec()
        {
            if (SizeCombo?.SelectedItem is ComboBoxItem item &&
                item.Tag is TaperGenerator.TaperSpec spec)
                return spec;
            return null;
        }

        private void UpdateInfo()
        {
            // Returns quietly if the info text block is not built yet.
            if (DimInfoText == null) return;
            var spec = CurrentSpec();
            if (spec == null)
            {
                DimInfoText.Text = "—";
                return;
            }

            // The extra length is only shown here. Empty or invalid input counts as 0.
            double extra = ParseDouble(ExtraLenInput?.Text, 0);
            // A ratio of 0 or less shows a dash. A value of 20 gives "1:20.000".
            string taperStr = spec.TaperRatioInv > 0 ? $"1:{spec.TaperRatioInv:F3}" : "—";

            DimInfoText.Text =
                CncController.Localization.Loc.Format("Cs_TipusN", FamilyLabel(spec.Family), spec.Name) +
                CncController.Localization.Loc.Format("Cs_NagyAtmDMmn", spec.LargeDiameter) +
                CncController.Localization.Loc.Format("Cs_KisAtmDMmn", spec.SmallDiameter) +
                CncController.Localization.Loc.Format("Cs_KuposHosszLMmn", spec.Length) +
                CncController.Localization.Loc.Format("Cs_SzarHosszaMmKupUtann", extra) +
                CncController.Localization.Loc.Format("Cs_KupAranyN", taperStr) +
                CncController.Localization.Loc.Format("Cs_FelKupszogTeljes", spec.HalfAngleDeg, spec.IncludedAngleDeg);
        }

        /// <summary>
        /// Morse and HSK use fixed labels, Jacobs B and steep ISO use localized strings, and any
        /// other value shows the enum name.
        /// </summary>
        private static string FamilyLabel(TaperGenerator.TaperFamily f) => f switch
        {
            TaperGenerator.TaperFamily.Morse    => "Morse (MK/MT)",
            TaperGenerator.TaperFamily.JacobsB  => CncController.Localization.Loc.Get("Cs_FurotokmanyBJacobs"),
            TaperGenerator.TaperFamily.SteepIso => CncController.Localization.Loc.Get("Cs_MeredekKupSKISO724"),
            TaperGenerator.TaperFamily.Hsk      => "HSK (1:10)",
            _ => f.ToString()
        };

        private static double ParseDouble(string? text, double fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            // Treats a comma as the decimal point, so "12,5" parses as 12.5. "1,234.5" becomes
            // "1.234.5", which fails to parse and returns the fallback.
            text = text.Replace(',', '.');
            return double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var spec = CurrentSpec();
            // With no size selected, the dialog shows a warning and stays open, leaving the
            // properties unchanged.
            if (spec == null)
            {
                MessageBox.Show(CncController.Localization.Loc.Get("Cs_ValasszKiEgyKupmeretet"),
                    CncController.Localization.Loc.Get("Cs_KupGenerator"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            SelectedSpec = spec;
            // Empty or unparsable fields are silently stored as 0.
            ExtraLength = ParseDouble(ExtraLenInput.Text, 0);
            CenterZ = ParseDouble(CenterZInput.Text, 0);
            CenterY = ParseDouble(CenterYInput.Text, 0);

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // After a cancel, SelectedSpec is still null.
            DialogResult = false;
            Close();
        }
    }
}
