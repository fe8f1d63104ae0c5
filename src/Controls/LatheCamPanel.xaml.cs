using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using CncController.Localization;
using CncController.Models;
using CncController.Models.Cam;
using CncController.ViewModels;

namespace CncController.Controls;

/// <summary>
/// Lathe CAM panel over a <see cref="LatheProject"/>: the operation list (enabled, order), adding
/// each operation kind, a generic editor of the selected operation's settings, its tool from the
/// lathe tool library with a material's cutting data, and its contour from the CAD selection
/// (DataContext: the <see cref="CadViewModel"/>). Generating is left to the host through <see cref="GenerateClicked"/>.
/// </summary>
public partial class LatheCamPanel : UserControl
{
    /// <summary>The operation kinds offered, in the order of the kind list.</summary>
    private static readonly Func<LatheOperation>[] Kinds =
    [
        () => new LatheRoughingOperation(), () => new LatheFinishingOperation(),
        () => new LatheThreadingOperation(), () => new LatheGroovingOperation(),
        () => new LatheFacingOperation(), () => new LatheDrillingOperation(),
        () => new LatheBoringRoughingOperation(), () => new LatheBoringFinishingOperation(),
        () => new LatheGrooveZigzagOperation(), () => new LatheGrooveUnidirectionalOperation(),
        () => new LatheGroovePlungeOperation(), () => new LatheGrooveContourFinishOperation(),
    ];

    /// <summary>Settings edited elsewhere in the panel, not in the generic editor.</summary>
    private static readonly HashSet<string> Skipped = [nameof(LatheOperation.Tool), nameof(LatheOperation.Contour), nameof(LatheOperation.IsEnabled)];

    private LatheProject _project = new();

    /// <summary>The generate button was pressed; the host puts the project's G-code into the editor.</summary>
    public event RoutedEventHandler? GenerateClicked;

    /// <summary>The project the panel edits (the host's instance).</summary>
    public LatheProject Project
    {
        get => _project;
        set { _project = value; OpList.ItemsSource = value.Operations; }
    }

    public LatheCamPanel()
    {
        InitializeComponent();
        foreach (var k in Kinds) OpKindCombo.Items.Add(k().TypeName);
        OpKindCombo.SelectedIndex = 0;
        OpList.ItemsSource = _project.Operations;
    }

    private LatheOperation? Selected => OpList.SelectedItem as LatheOperation;

    private LatheContour? SelectionContour() =>
        DataContext is CadViewModel cad ? LatheCadContour.FromEntities(cad.Selection) : null;

    /// <summary>The library tool type that suits an operation kind.</summary>
    private static LatheToolType ToolTypeFor(LatheOperation op) => op switch
    {
        LatheThreadingOperation => LatheToolType.Threading,
        LatheGroovingOperation or LatheGrooveZigzagOperation or LatheGrooveUnidirectionalOperation
            or LatheGroovePlungeOperation or LatheGrooveContourFinishOperation => LatheToolType.Grooving,
        LatheDrillingOperation => LatheToolType.Drilling,
        LatheBoringRoughingOperation or LatheBoringFinishingOperation => LatheToolType.Boring,
        _ => LatheToolType.Turning,
    };

    /// <summary>
    /// New operation of the chosen kind with the first library tool of its type (else the first
    /// library tool) and the selected CAD profile; the tool list of its editor changes the tool.
    /// </summary>
    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var op = Kinds[Math.Max(OpKindCombo.SelectedIndex, 0)]();
        op.Name = op.TypeName;
        var tools = ToolLibrary.Instance.LatheTools;
        op.Tool = tools.FirstOrDefault(t => t.Type == ToolTypeFor(op)) ?? tools.FirstOrDefault() ?? op.Tool;
        op.Contour = SelectionContour();
        ApplyMaterial(op);
        _project.Add(op);
        OpList.SelectedItem = op;
    }

    /// <summary>A picked material sets the selected operation's cutting data; new operations get it too.</summary>
    private void Material_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Selected is { } op) { ApplyMaterial(op); ShowParams(op); }
    }

    /// <summary>
    /// The picked material's cutting data for the operation's stock diameter go into its own copy
    /// of its tool: the RPM and the surface speed (CSS), the feed per rev and per minute; a
    /// roughing operation also takes the material's roughing depth of cut, unless
    /// <paramref name="depth"/> is false (a tool change keeps the depth shown in the editor).
    /// </summary>
    private void ApplyMaterial(LatheOperation op, bool depth = true)
    {
        if (MaterialBox.SelectedItem is not MaterialDefinition m) return;
        double d = 2 * LatheToolpathGenerator.StockRadius(op);
        var t = op.Tool = op.Tool.Clone();
        t.SpindleSpeed = m.CalcLatheRpm(d);
        t.SurfaceSpeed = m.LatheCuttingSpeed;
        t.FeedRate = m.LatheFeedPerRev;
        t.FeedRateMmMin = m.CalcLatheFeed(d);
        if (!depth) return;
        if (op is LatheRoughingOperation r) r.DepthOfCut = m.LatheRoughingDoc;
        else if (op is LatheBoringRoughingOperation b) b.DepthOfCut = m.LatheRoughingDoc;
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } op) _project.Remove(op);
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } op) return;
        _project.MoveUp(op);
        OpList.SelectedItem = op;
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } op) return;
        _project.MoveDown(op);
        OpList.SelectedItem = op;
    }

    /// <summary>The CAD selection becomes the selected operation's profile; the stock sizes stay.</summary>
    private void ContourFromSelection_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } op) return;
        var c = SelectionContour();
        if (c == null)
        {
            MessageBox.Show(Loc.Get("Cs_NemSikerultKonturtEpiteniA") + Loc.Get("Ui_RajzoldMegAProfilt"), Loc.Get("Cs_Kontur"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        c.StockRadius = op.Contour?.StockRadius ?? 0;
        c.StockLength = op.Contour?.StockLength ?? 0;
        op.Contour = c;
        ShowParams(op);
    }

    private void Generate_Click(object sender, RoutedEventArgs e) => GenerateClicked?.Invoke(this, e);

    private void OpList_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowParams(Selected);

    /// <summary>The operation's tool, its own settings, then its contour's stock settings.</summary>
    private void ShowParams(LatheOperation? op)
    {
        ParamsPanel.Children.Clear();
        ContourInfo.Text = "";
        if (op == null) return;

        ParamsPanel.Children.Add(new TextBlock { Text = op.TypeName, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
        var tools = new ComboBox();
        foreach (var t in ToolLibrary.Instance.LatheTools)
        {
            var item = new ComboBoxItem { Content = $"T{t.Number} {t.Name}", Tag = t };
            tools.Items.Add(item);
            if (ReferenceEquals(t, op.Tool) || (tools.SelectedItem == null && t.Number == op.Tool.Number)) tools.SelectedItem = item;
        }
        tools.SelectionChanged += (_, _) => { if (tools.SelectedItem is ComboBoxItem { Tag: LatheToolDefinition t }) { op.Tool = t; ApplyMaterial(op, depth: false); } };
        ParamsPanel.Children.Add(Row(Loc.Get("Ui_Szerszam"), tools));
        AddEditors(op);

        if (op.Contour is not { } c)
        {
            ContourInfo.Text = Loc.Get("Ui_RajzoljProfiltACAD");
            return;
        }
        ContourInfo.Text = string.Format(CultureInfo.InvariantCulture, "{0}: {1} pt, Z {2:0.###} … {3:0.###}",
            Loc.Get("Cs_Kontur"), c.Points.Count, c.Points.Max(p => p.Z), c.Points.Min(p => p.Z));
        ParamsPanel.Children.Add(new TextBlock { Text = Loc.Get("Cs_Kontur"), FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 4) });
        AddEditors(c);
    }

    /// <summary>
    /// One editor per public settable number, text, bool or enum property of <paramref name="target"/>:
    /// text boxes take the value when they lose focus (a comma reads as a dot; text that is no
    /// number is left unapplied).
    /// </summary>
    private void AddEditors(object target)
    {
        foreach (var prop in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (prop.SetMethod is not { IsPublic: true } || Skipped.Contains(prop.Name)) continue;
            var type = prop.PropertyType;
            var enumType = Nullable.GetUnderlyingType(type) ?? type;
            object? value = prop.GetValue(target);

            if (type == typeof(bool))
            {
                var cb = new CheckBox { Content = prop.Name, IsChecked = (bool)value!, Margin = new Thickness(0, 2, 0, 2) };
                cb.Click += (_, _) => prop.SetValue(target, cb.IsChecked == true);
                ParamsPanel.Children.Add(cb);
            }
            else if (enumType.IsEnum)
            {
                var combo = new ComboBox();
                // A nullable enum (the feed mode override) offers "per tool" for null.
                if (enumType != type) combo.Items.Add(Loc.Get("Ui_SzerszamSzerint"));
                foreach (var v in Enum.GetValues(enumType)) combo.Items.Add(v);
                combo.SelectedItem = value ?? (enumType != type ? combo.Items[0] : null);
                combo.SelectionChanged += (_, _) => prop.SetValue(target, combo.SelectedItem is Enum v ? v : null);
                ParamsPanel.Children.Add(Row(prop.Name, combo));
            }
            else if (type == typeof(double) || type == typeof(int) || type == typeof(string))
            {
                var box = new TextBox { Text = Convert.ToString(value, CultureInfo.InvariantCulture) };
                box.LostFocus += (_, _) =>
                {
                    string s = box.Text.Trim();
                    if (type == typeof(string)) prop.SetValue(target, s);
                    else if (type == typeof(int) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) prop.SetValue(target, n);
                    else if (type == typeof(double) && double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) prop.SetValue(target, d);
                    if (prop.Name == nameof(LatheOperation.Name)) OpList.Items.Refresh();
                };
                ParamsPanel.Children.Add(Row(prop.Name, box));
            }
        }
    }

    private static Grid Row(string label, FrameworkElement editor)
    {
        var g = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(editor, 1);
        g.Children.Add(editor);
        return g;
    }
}
