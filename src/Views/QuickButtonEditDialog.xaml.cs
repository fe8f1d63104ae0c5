/*
 * Edits one quick-launch button as a working copy. The constructor copies the button's name and
 * code into text boxes, and its image path, lathe tool number and colour into private fields. The
 * button shows either a custom image file or a lathe tool icon from ToolLibrary, and choosing one
 * clears the other. The colour comes from a fixed swatch palette. Save builds a new QuickButton
 * into Result and sets DialogResult. Until then the passed-in button is not modified.
 * _suppressPicker makes ToolPicker_Changed ignore selection changes that the code makes itself.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CncController.Models;
using CncController.Models.Cam;

namespace CncController.Views;

/// <summary>
/// Gyorsindítógomb szerkesztő ablak.
/// A gombhoz név és kód mellett egyéni kép vagy esztergaszerszám-ikon, valamint háttérszín
/// is beállítható.
/// </summary>
public partial class QuickButtonEditDialog : Window
{
    /// <summary>
    /// Starts as the passed-in instance, so a cancelled dialog yields the unchanged button; Save
    /// replaces it with a new object.
    /// </summary>
    public QuickButton Result { get; private set; }

    private string _imagePath = "";
    private int _latheToolNumber;
    private string _color = "";
    /// <summary>
    /// While true, ToolPicker_Changed returns at once, so programmatic SelectedIndex changes don't
    /// overwrite _latheToolNumber or wipe _imagePath.
    /// </summary>
    private bool _suppressPicker;

    /// <summary>
    /// The first, empty entry means no custom colour; the rest are compared case-insensitively with
    /// _color. A stored colour not in this list highlights no swatch.
    /// </summary>
    private static readonly string[] Palette =
    {
        "", "#F38BA8", "#FAB387", "#F9E2AF", "#A6E3A1",
        "#94E2D5", "#89B4FA", "#CBA6F7", "#F5C2E7", "#CDD6F4"
    };

    public QuickButtonEditDialog(QuickButton button)
    {
        InitializeComponent();

        Result = button;
        NameBox.Text = button.Name;
        CodeBox.Text = button.Code;
        // Null is normalised to "" so the length and equality checks below work, and Save then
        // writes "" rather than null.
        _imagePath = button.ImagePath ?? "";
        _latheToolNumber = button.LatheToolNumber;
        _color = button.Color ?? "";

        PopulateToolPicker();
        BuildColorPalette();
        UpdatePreview();

        NameBox.Focus();
        NameBox.SelectAll();
    }

    /// <summary>
    /// Item 0, tagged 0, means no tool. Tools follow sorted by number and tagged with it. If the
    /// stored number is missing from the library, index 0 is shown but _latheToolNumber keeps its
    /// value.
    /// </summary>
    private void PopulateToolPicker()
    {
        // Without suppression, selecting the stored tool would run ToolPicker_Changed and clear a
        // custom image path kept alongside it.
        _suppressPicker = true;
        ToolPicker.Items.Clear();

        ToolPicker.Items.Add(new ComboBoxItem { Content = Localization.Loc.Get("Cs_Szerszamtar2"), Tag = 0 });

        int selectedIndex = 0;
        foreach (LatheToolDefinition tool in ToolLibrary.Instance.LatheTools.OrderBy(t => t.Number))
        {
            ToolPicker.Items.Add(new ComboBoxItem { Content = $"T{tool.Number} {tool.Name}", Tag = tool.Number });
            // Example: library tools 3, 1 and 5 give items [none, T1, T3, T5], so a stored 3
            // selects index 2.
            if (_latheToolNumber > 0 && tool.Number == _latheToolNumber)
                selectedIndex = ToolPicker.Items.Count - 1;
        }

        ToolPicker.SelectedIndex = selectedIndex;
        _suppressPicker = false;
    }

    /// <summary>
    /// Each palette entry becomes a Border whose Tag holds its hex string. Clicking a swatch sets
    /// _color to that string and refreshes the highlight. Each lambda captures its own hex, because
    /// the foreach variable is fresh per iteration.
    /// </summary>
    private void BuildColorPalette()
    {
        ColorPalette.Children.Clear();
        foreach (string hex in Palette)
        {
            var swatch = new Border
            {
                Width = 24,
                Height = 24,
                Margin = new Thickness(0, 0, 4, 0),
                CornerRadius = new CornerRadius(3),
                Cursor = Cursors.Hand,
                Tag = hex,
                Background = hex.Length == 0
                    ? new SolidColorBrush(Color.FromRgb(49, 50, 68))
                    : (Brush)new BrushConverter().ConvertFromString(hex)
            };

            // The empty entry gets a fixed background and an X mark instead of a brush converted
            // from a hex string.
            if (hex.Length == 0)
            {
                // "Alapértelmezett" jelző X-szel
                swatch.Child = new TextBlock
                {
                    Text = "✖",
                    Foreground = Brushes.Gray,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
            }

            swatch.ToolTip = hex.Length == 0 ? "Alapértelmezett" : hex;
            swatch.MouseLeftButtonUp += (_, _) =>
            {
                _color = hex;
                RefreshSwatchSelection();
            };

            ColorPalette.Children.Add(swatch);
        }

        RefreshSwatchSelection();
    }

    private void RefreshSwatchSelection()
    {
        // Every child is a Border created by BuildColorPalette, so the cast holds.
        foreach (Border b in ColorPalette.Children)
        {
            // Case-insensitive, so a stored lowercase hex still marks its swatch; white 2-pixel
            // border for the selection, transparent 1-pixel otherwise.
            bool selected = string.Equals((string)b.Tag, _color, StringComparison.OrdinalIgnoreCase);
            b.BorderBrush = selected ? Brushes.White : Brushes.Transparent;
            b.BorderThickness = new Thickness(selected ? 2 : 1);
        }
    }

    /// <summary>
    /// A custom image that exists on disk wins over the tool icon. A tool number missing from the
    /// library, a missing file or any load exception leaves the preview empty, because Source is
    /// cleared first.
    /// </summary>
    private void UpdatePreview()
    {
        PreviewImage.Source = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(_imagePath) && System.IO.File.Exists(_imagePath))
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole image at EndInit so the file isn't kept open. The decode
                // height limits memory, with width scaled proportionally, and Freeze makes the
                // bitmap immutable.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(_imagePath);
                bmp.DecodePixelHeight = 96;
                bmp.EndInit();
                bmp.Freeze();
                PreviewImage.Source = bmp;
            }
            else if (_latheToolNumber > 0)
            {
                var tool = ToolLibrary.Instance.LatheTools.FirstOrDefault(t => t.Number == _latheToolNumber);
                if (tool != null)
                    PreviewImage.Source = Controls.LatheToolThumbnail.Render(tool, 48);
            }
        }
        catch { }
    }

    /// <summary>
    /// The chosen file is copied under a new GUID name (32 hex digits, extension kept) into an
    /// application folder in AppData. If copying fails, the original path is referenced instead.
    /// Either way the tool selection is dropped.
    /// </summary>
    private void ImportImage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = Localization.Loc.Get("Cs_GombKepImportalasa"),
            Filter = Localization.Loc.Get("Cs_KepekPngjpgjpegbmpgificopngjpgjpegbmpgif"),
        };

        // ShowDialog returns a nullable bool, so only an explicit true continues.
        if (dlg.ShowDialog(this) != true)
            return;

        try
        {
            string imageDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "CncController", "quickbutton_images");
            System.IO.Directory.CreateDirectory(imageDir);
            string fileName = $"{Guid.NewGuid():N}{System.IO.Path.GetExtension(dlg.FileName)}";
            string destPath = System.IO.Path.Combine(imageDir, fileName);
            System.IO.File.Copy(dlg.FileName, destPath, overwrite: true);
            _imagePath = destPath;
        }
        catch
        {
            _imagePath = dlg.FileName;
        }

        _latheToolNumber = 0;
        _suppressPicker = true;
        ToolPicker.SelectedIndex = 0;
        _suppressPicker = false;
        UpdatePreview();
    }

    /// <summary>
    /// Picking a tool replaces any custom image, while picking the "none" entry keeps it. When the
    /// items are cleared, SelectedItem is null and the pattern match skips the change.
    /// </summary>
    private void ToolPicker_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressPicker)
            return;

        if (ToolPicker.SelectedItem is ComboBoxItem item && item.Tag is int toolNumber)
        {
            _latheToolNumber = toolNumber;
            if (toolNumber > 0)
                _imagePath = ""; // a szerszámikon felülírja az egyéni képet, ha van
            UpdatePreview();
        }
    }

    private void ClearImage_Click(object sender, RoutedEventArgs e)
    {
        _imagePath = "";
        _latheToolNumber = 0;
        _suppressPicker = true;
        ToolPicker.SelectedIndex = 0;
        _suppressPicker = false;
        UpdatePreview();
    }

    /// <summary>
    /// Only the name is trimmed; code text is stored exactly as typed. Setting DialogResult closes
    /// the dialog.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Result = new QuickButton
        {
            Name = NameBox.Text.Trim(),
            Code = CodeBox.Text,
            ImagePath = _imagePath,
            LatheToolNumber = _latheToolNumber,
            Color = _color
        };
        DialogResult = true;
    }

    /// <summary>
    /// Resets the whole form but neither closes it nor touches Result, so a later Save stores an
    /// empty button.
    /// </summary>
    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        NameBox.Text = "";
        CodeBox.Text = "";
        _imagePath = "";
        _latheToolNumber = 0;
        _color = "";
        RefreshSwatchSelection();
        _suppressPicker = true;
        ToolPicker.SelectedIndex = 0;
        _suppressPicker = false;
        UpdatePreview();
    }
}
