using System.Windows.Media.Media3D;
using CncController.Localization;
using CncController.Models.Cad3D;
using CncController.Models.Cam;
using CncController.Models.Cad3D.Sculpt;

namespace CncController.ViewModels;

/// <summary>
/// Relief sculpting: a new relief, brush strokes from the 3D view, stroke undo, handing the
/// relief to CAM and closing it.
/// </summary>
public sealed partial class Cad3DViewModel
{
    /// <summary>How many strokes can be undone.</summary>
    private const int SculptUndoDepth = 20;

    /// <summary>Heights of the relief before each stroke, oldest first.</summary>
    private readonly List<double[]> _sculptUndo = new();

    /// <summary>
    /// New flat relief over the bounds of the selected 2D items, else <see cref="ReliefWidth"/> ×
    /// <see cref="ReliefHeight"/> at the origin, with <see cref="ReliefCell"/> cells, sitting on
    /// top of the built solid (Z 0 without one). Sculpt mode is switched on.
    /// </summary>
    private void NewRelief()
    {
        double ox = 0, oy = 0, w = ReliefWidth, h = ReliefHeight;
        if (_cad.Selection.Count > 0)
        {
            var bs = _cad.Selection.Select(e => e.GetBounds()).ToList();
            ox = bs.Min(b => b.XMin);
            oy = bs.Min(b => b.YMin);
            w = bs.Max(b => b.XMax) - ox;
            h = bs.Max(b => b.YMax) - oy;
        }
        StartRelief(new ReliefModel(ox, oy, w, h, ReliefCell, Tree.ResultBounds()?[5] ?? 0));
    }

    /// <summary>
    /// Sculptor from the CAM panel: a relief made from the loaded STL, or an empty 100×100 mm one
    /// at the origin when none is loaded. Sculpt mode is switched on.
    /// </summary>
    public void SculptMesh(StlModel? mesh)
    {
        var relief = mesh != null ? ReliefModel.FromMesh(mesh) : new ReliefModel(0, 0, 100, 100, ReliefCell, 0);
        ReliefMaxZ = relief.CoverMaxZ(ReliefMaxZ);
        StartRelief(relief, mesh);
        if (mesh == null) Status = Loc.Get("Ui_SculptNincs");
    }

    /// <summary>
    /// Makes <paramref name="relief"/> the one sculpted; <paramref name="source"/> is the mesh it
    /// was made from, shown again when the relief is closed.
    /// </summary>
    private void StartRelief(ReliefModel relief, StlModel? source = null)
    {
        _sculptSource = source;
        Relief = relief;
        OnPropertyChanged(nameof(Relief));
        _sculptUndo.Clear();
        _lastStroke = null;
        Status = Loc.Format("Ui_SculptUj", Relief.NX, Relief.NY, Relief.Cell);
        if (SculptMode) PublishRelief();
        else SculptMode = true;
    }

    /// <summary>
    /// One brush stamp where the view's ray (<paramref name="origin"/>, <paramref name="dir"/>)
    /// meets the relief, called by the 3D view while the left button drags in sculpt mode. The
    /// first stamp of a stroke keeps the heights for undo; Smudge pulls along the move since the
    /// last stamp. False when nothing was hit.
    /// </summary>
    public bool SculptAt(Point3D origin, Vector3D dir)
    {
        if (!_sculptMode || Relief == null || Relief.RayHit(origin, dir) is not { } p) return false;
        double dx = 0, dy = 0;
        if (_lastStroke is { } last)
        {
            dx = p.X - last.X;
            dy = p.Y - last.Y;
        }
        else
        {
            _sculptUndo.Add((double[])Relief.H.Clone());
            if (_sculptUndo.Count > SculptUndoDepth) _sculptUndo.RemoveAt(0);
        }
        Relief.Apply(Brush, p.X, p.Y, BrushRadius, BrushStrength, BrushFalloff, ReliefMaxZ, ReliefMinZ, dx, dy);
        _lastStroke = p;
        // The mesh is rebuilt at most about 25 times a second while dragging.
        if ((DateTime.Now - _lastReliefPublish).TotalMilliseconds >= 40) PublishRelief();
        return true;
    }

    /// <summary>Ends the stroke (left button up) and shows its final state.</summary>
    public void EndSculptStroke()
    {
        if (_lastStroke == null) return;
        _lastStroke = null;
        PublishRelief();
    }

    /// <summary>Puts back the heights from before the last stroke.</summary>
    private void SculptUndo()
    {
        if (Relief == null || _sculptUndo.Count == 0) return;
        var h = _sculptUndo[^1];
        _sculptUndo.RemoveAt(_sculptUndo.Count - 1);
        Array.Copy(h, Relief.H, h.Length);
        _lastStroke = null;
        PublishRelief();
    }

    /// <summary>Hands the relief's mesh to CAM, as <see cref="SolidToCam"/> hands the solid.</summary>
    private void ReliefToCam()
    {
        if (Relief == null || CamRequested == null) return;
        var mesh = WithSourceTexture(Relief.ToMesh("Relief"));
        var req = new SolidCamRequest
        {
            Mesh = mesh,
            Bounds = [mesh.Min.X, mesh.Min.Y, mesh.Min.Z, mesh.Max.X, mesh.Max.Y, mesh.Max.Z],
            Name = mesh.Name,
        };
        if (CamRequested(req)) Status = Loc.Get("Ui_SculptCam");
    }

    /// <summary>Drops the relief and its undo; the view shows the solid (or the source mesh) again.</summary>
    private void CloseRelief()
    {
        Relief = null;
        OnPropertyChanged(nameof(Relief));
        _sculptUndo.Clear();
        _lastStroke = null;
        if (SculptMode) SculptMode = false;
        else PublishAfterSculpt(_sculptSource);
    }
}
