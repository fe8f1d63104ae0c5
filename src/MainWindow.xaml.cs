using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CncController.Models;
using CncController.Models.Cam;
using CncController.ViewModels;

namespace CncController;

/// <summary>
/// Main window: hosts <see cref="MainViewModel"/> and sets its hooks — the CAM panels' operations
/// and the 3D feature model for the project file, the CAM thumbnail, keyboard jog and E-stop
/// release, the last session loaded on open and saved on close.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm = new();
    /// <summary>Lathe operations of the loaded project, edited in the lathe CAM panel and saved back with it.</summary>
    private readonly LatheProject _latheOps = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        MillCam.DataContext = _vm.Cad;
        CadView.DataContext = _vm.Cad;
        CadView.BuildToolbar(CadTools);

        _vm.ExportMillOps = MillCam.ExportOps;
        _vm.ImportMillOps = ops => MillCam.ImportOps(ops, _vm.Cad.Entities, merge: false);
        _vm.ImportMillOpsMerge = ops => MillCam.ImportOps(ops, _vm.Cad.Entities, merge: true);
        _vm.ExportLatheOps = () => _latheOps.Operations.Select(LatheOpDto.FromOp).ToList();
        _vm.ImportLatheOps = ops => { _latheOps.Clear(); AddLatheOps(ops); };
        _vm.ImportLatheOpsMerge = AddLatheOps;
        // The STL is not saved, so a loaded rotary setup is saved again as loaded until an STL is imported.
        MillOpDto? rotaryLoaded = null;
        _vm.ExportRotaryOp = () => RotaryCam.BuildOperationForProject() is { } ro ? MillOpDto.FromOp(ro) : rotaryLoaded;
        _vm.ImportRotaryOp = d => RotaryCam.LoadOperation((MillRotaryOperation)(rotaryLoaded = d).ToOp()!);
        _vm.ExportFeatures3D = p => _vm.Cad3D.ExportTo(p);
        _vm.ImportFeatures3D = (p, dir) => _vm.Cad3D.ImportFrom(p, dir);
        _vm.CaptureCamThumbnail = CaptureCamThumbnail;
        // The 3D solid goes to the mill CAM panel as its current model.
        _vm.Cad3D.CamRequested = req => { MillCam.PublishStl(req.Mesh); return true; };
        // A 3D hole's operations are made with the mill CAM panel's tool and go into its list.
        _vm.Cad3D.CamTool = MillCam.BuildToolFromUI;
        _vm.Cad3D.CamOpsRequested = MillCam.AddOperations;
        // Generated mill and rotary G-code goes into the editor, not to disk.
        MillCam.GCodeGenerated += code => _vm.GcodeText = code;
        MillCam.SculptRequested += _vm.Cad3D.SculptMesh;
        RotaryCam.GCodeGenerated += code => _vm.GcodeText = code;
        LatheCam.Project = _latheOps;
        LatheCam.DataContext = _vm.Cad;
        LatheCam.GenerateClicked += LatheGCode_Click;
        // The toolpath tab shows the planned segments of the loaded program, cut with the active
        // T number's mill tool (none: the view's default cutter); a large file is streamed from
        // disk (StreamedGcodeFilePath).
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(MainViewModel.Segments) || _vm.Segments is not { } segs) return;
            var tool = _vm.ActiveToolDef;
            if (_vm.StreamedGcodeFilePath is { } file) ToolpathView.LoadSegmentsFromFile(file, tool?.Diameter ?? 0, 0, tool);
            else ToolpathView.LoadSegments(segs, tool?.Diameter ?? 0, 0, tool);
        };

        Loaded += (_, _) => _vm.LoadAutoSession();
        Closing += (_, _) => _vm.SaveAutoSession();
        Closed += (_, _) => _vm.Dispose();
        // A key released outside the window never arrives: the jog stops when focus leaves.
        Deactivated += (_, _) => { if (_vm.IsJogging) _vm.OnJogKeyUp(0, 0, 0); };
        Views.HelpHotkey.Attach(this);
        PreviewKeyDown += Window_PreviewKeyDown;
        PreviewKeyUp += Window_PreviewKeyUp;
    }

    private void AddLatheOps(List<LatheOpDto> ops)
    {
        foreach (var d in ops)
            if (d.ToOp() is { } op) _latheOps.Add(op);
    }

    /// <summary>G-code of the project's enabled lathe operations into the editor (not to disk).</summary>
    private void LatheGCode_Click(object sender, RoutedEventArgs e) => _vm.GcodeText = _latheOps.GenerateGCode(_vm.IsDiameterMode);

    // Toolpath tab: the simulation cuts the stock and draws the path while it plays; Stop starts it over.
    private void SimPlay_Click(object sender, RoutedEventArgs e) => ToolpathView.Play();

    private void SimPause_Click(object sender, RoutedEventArgs e) => ToolpathView.Pause();

    private void SimStop_Click(object sender, RoutedEventArgs e) => ToolpathView.Stop();

    /// <summary>The simulation's cell size, the items in the order of <see cref="Controls.MillSimulation3DView.SimResolution"/>; the view re-grids the stock at once.</summary>
    private void SimResolution_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The first item is selected while the window loads, before the view exists; it is the view's own default.
        if (ToolpathView != null) ToolpathView.Resolution = (Controls.MillSimulation3DView.SimResolution)((ComboBox)sender).SelectedIndex;
    }

    private void ToolTable_Click(object sender, RoutedEventArgs e) => new Views.ToolTableWindow(_vm) { Owner = this }.ShowDialog();

    /// <summary>Language of the texts looked up from now on (Loc): "hu" or "en".</summary>
    private void Language_Click(object sender, RoutedEventArgs e) => Localization.Loc.Language = (string)((MenuItem)sender).Tag;

    /// <summary>The CAM panel as PNG; empty when it has not been laid out (its tab never shown).</summary>
    private byte[] CaptureCamThumbnail()
    {
        if (MillCam.ActualWidth < 1 || MillCam.ActualHeight < 1) return Array.Empty<byte>();
        var bmp = new RenderTargetBitmap((int)MillCam.ActualWidth, (int)MillCam.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(MillCam);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    // ── Billentyűzet: jog és E-stop feloldás ───────────────────────────────

    /// <summary>
    /// Jog direction of a key: arrows move X/Y (lathe: Z left/right, X in/out), PgUp/PgDn Z,
    /// comma/period the A axis. False for other keys.
    /// </summary>
    private bool JogKey(Key key, out int x, out int y, out int z, out int a)
    {
        x = y = z = a = 0;
        bool lathe = _vm.IsLatheMode;
        switch (key)
        {
            case Key.Left: if (lathe) z = -1; else x = -1; break;
            case Key.Right: if (lathe) z = 1; else x = 1; break;
            case Key.Up: if (lathe) x = -1; else y = 1; break;
            case Key.Down: if (lathe) x = 1; else y = -1; break;
            case Key.PageUp when !lathe: z = 1; break;
            case Key.PageDown when !lathe: z = -1; break;
            case Key.OemComma when _vm.AAxisVisible: a = -1; break;
            case Key.OemPeriod when _vm.AAxisVisible: a = 1; break;
            default: return false;
        }
        return true;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Esc only releases the E-stop; it is engaged with the button.
        if (e.Key == Key.Escape)
        {
            _vm.ReleaseEStopFromKeyboard();
            e.Handled = true;
            return;
        }
        // Typing (MDI, G-code, DRO, CAM fields) is not jogging.
        if (Keyboard.FocusedElement is TextBox) return;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (!JogKey(key, out int x, out int y, out int z, out int a)) return;
        var mods = Keyboard.Modifiers;
        var mode = (mods & ModifierKeys.Control) != 0 ? JogMode.Step
                 : (mods & ModifierKeys.Shift) != 0 ? JogMode.Rapid : JogMode.Continuous;
        e.Handled = true;
        // One step per press, not per auto-repeat.
        if (mode == JogMode.Step && e.IsRepeat) return;
        if (a != 0) _vm.OnJogAKeyDown(a, mode);
        else _vm.OnJogKeyDown(x, y, z, mode);
    }

    private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        // Only a running jog is stopped (an arrow released in a text box must not stop a run).
        if (!_vm.IsJogging) return;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (!JogKey(key, out int x, out int y, out int z, out int a)) return;
        if (a != 0) _vm.OnJogAKeyUp();
        else _vm.OnJogKeyUp(x, y, z);
    }

    /// <summary>Lathe C jog buttons: the spindle turns (direction in Tag) while the button is held.</summary>
    private void JogC_Down(object sender, MouseButtonEventArgs e) =>
        _vm.OnJogCDown(int.Parse((string)((Button)sender).Tag));

    private void JogC_Up(object sender, RoutedEventArgs e) => _vm.OnJogCUp();

    // ── MDI és DRO mezők ──────────────────────────────────────────────────

    private void Mdi_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter: _vm.ExecuteMdi(); break;
            case Key.Up: _vm.MdiHistoryNavigate(-1); break;
            case Key.Down: _vm.MdiHistoryNavigate(1); break;
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>Enter writes the typed DRO value (the binding pushes it on focus loss otherwise).</summary>
    private void Dro_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        ((TextBox)sender).GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        Keyboard.ClearFocus();
    }

    /// <summary>While a DRO field is edited the position polling leaves its text alone.</summary>
    private void Dro_GotFocus(object sender, KeyboardFocusChangedEventArgs e) => _vm.DroEditing = true;

    private void Dro_LostFocus(object sender, KeyboardFocusChangedEventArgs e) => _vm.DroEditing = false;
}
