using System.Windows;
using CncController.Localization;
using CncController.Models.Cad;
using CncController.Views;

namespace CncController.ViewModels;

/// <summary>
/// Scale and array-along-curve commands, and the canvas pick they ask for: while
/// <see cref="PickPrompt"/> is set the canvas shows it, hands its clicks, moves, Enter/right
/// button and Esc to <see cref="PickClick"/>, <see cref="PickMove"/>, <see cref="PickNext"/> and
/// <see cref="PickCancel"/>, and draws <see cref="PreviewEntities"/> dashed.
/// </summary>
public sealed partial class CadViewModel
{
    private Action<CadPoint, CadEntity?>? _onPick;
    private Action? _onPickNext;
    private Action<CadPoint>? _onPickMove;

    /// <summary>What the running command asks to pick on the canvas; null = no pick.</summary>
    public string? PickPrompt { get; private set; }

    /// <summary>Entities drawn dashed over the drawing: the running command's preview.</summary>
    public List<CadEntity> PreviewEntities { get; } = new();

    /// <summary>A canvas click during a pick, with the entity under it.</summary>
    public void PickClick(CadPoint p, CadEntity? hit) => _onPick?.Invoke(p, hit);

    /// <summary>Enter or right button during a pick.</summary>
    public void PickNext() => _onPickNext?.Invoke();

    public void PickMove(CadPoint p) => _onPickMove?.Invoke(p);

    /// <summary>Esc: ends the pick and its command.</summary>
    public void PickCancel() => EndPick();

    private void BeginPick(string prompt, Action<CadPoint, CadEntity?> onPick, Action? onNext = null, Action<CadPoint>? onMove = null)
    {
        PickPrompt = prompt;
        _onPick = onPick; _onPickNext = onNext; _onPickMove = onMove;
        Invalidate();
    }

    private void EndPick()
    {
        PickPrompt = null;
        _onPick = null; _onPickNext = null; _onPickMove = null;
        PreviewEntities.Clear();
        Invalidate();
    }

    // ------------------------------------------------------------------
    // Scale
    // ------------------------------------------------------------------

    private RelayCommand? _scaleCommand;
    /// <summary>Opens the scale dialog for the selection and scales it by the result.</summary>
    public RelayCommand ScaleCommand => _scaleCommand ??= new RelayCommand(OpenScale);

    private void OpenScale()
    {
        if (Selection.Count == 0) return;
        var b = UnionBounds(Selection);
        var dlg = new ScaleDialog { Owner = Application.Current?.MainWindow };
        dlg.SetSelection((b.XMin + b.XMax) / 2, (b.YMin + b.YMax) / 2, b.XMax - b.XMin, b.YMax - b.YMin);
        if (dlg.ShowDialog() != true) return;
        if (dlg.PickOnCanvas) PickScale(dlg.Axis, dlg.PickDirectional);
        else ScaleSelection(dlg.BaseX, dlg.BaseY, dlg.FactorX, dlg.FactorY);
    }

    /// <summary>Scales the selection about (<paramref name="bx"/>, <paramref name="by"/>) as one undo step.</summary>
    private void ScaleSelection(double bx, double by, double fx, double fy)
    {
        PushUndo();
        foreach (var e in Selection.ToList())
        {
            var r = ScaleEntityAboutPoint(e, bx, by, fx, fy);
            if (r == e) continue;
            // Replacing drops the old entity from the selection; the new one takes its place.
            Entities[Entities.IndexOf(e)] = r;
            Selection.Add(r);
        }
        Invalidate();
    }

    /// <summary>
    /// Scale by three canvas points: base, reference end, new end. The factor is the distance
    /// ratio new/reference; directional, the new end's run along the reference direction (a point
    /// behind the base gives a negative factor, a mirror). The dialog's axis choice keeps the
    /// other axis at 1.
    /// </summary>
    private void PickScale(int axis, bool directional)
    {
        var sel = Selection.ToList();
        BeginPick(Loc.Get("Cs_Skala3Bazis"), (b, _) => BeginPick(Loc.Get("Cs_Skala3Ref"), (r, _) =>
        {
            double dx = r.X - b.X, dy = r.Y - b.Y, len2 = dx * dx + dy * dy;
            (double X, double Y) Factors(CadPoint t)
            {
                double f = len2 < 1e-12 ? 1
                    : directional ? ((t.X - b.X) * dx + (t.Y - b.Y) * dy) / len2 : b.DistanceTo(t) / Math.Sqrt(len2);
                return axis == 1 ? (f, 1) : axis == 2 ? (1, f) : (f, f);
            }
            BeginPick(Loc.Format("Cs_Skala3Cel", 1.0), (t, _) =>
            {
                EndPick();
                var (fx, fy) = Factors(t);
                ScaleSelection(b.X, b.Y, fx, fy);
            }, onMove: t =>
            {
                var (fx, fy) = Factors(t);
                PickPrompt = Loc.Format("Cs_Skala3Cel", axis == 2 ? fy : fx);
                PreviewEntities.Clear();
                PreviewEntities.AddRange(sel.Select(e => ScaleEntityAboutPoint(e.Clone(), b.X, b.Y, fx, fy)));
                Invalidate();
            });
        }));
    }

    // ------------------------------------------------------------------
    // Array along curve (ArrayCrv)
    // ------------------------------------------------------------------

    private RelayCommand? _curveArrayCommand;
    /// <summary>
    /// The selection is the motif: pick the guide curve pieces, then the motif's base point, then
    /// set the array in the dialog with a live preview.
    /// </summary>
    public RelayCommand CurveArrayCommand => _curveArrayCommand ??= new RelayCommand(StartCurveArray);

    private void StartCurveArray()
    {
        if (Selection.Count == 0) return;
        var motif = Selection.ToList();
        var guide = new List<CadEntity>();
        BeginPick(Loc.Format("Cs_GorbeKiosztasKattintsAVezergorbere", 0), (_, hit) =>
        {
            if (hit == null || motif.Contains(hit) || CadCurvePath.FromEntity(hit) == null) return;
            if (!guide.Remove(hit)) guide.Add(hit);
            PreviewEntities.Clear();
            PreviewEntities.AddRange(guide);
            PickPrompt = Loc.Format("Cs_GorbeKiosztasKattintsAVezergorbere", guide.Count);
            Invalidate();
        }, () =>
        {
            if (guide.Count == 0) return;
            var b = UnionBounds(motif);
            BeginPick(Loc.Get("Cs_GorbeKiosztasKattintsABazispontra"), (p, _) => RunCurveArray(motif, guide, p),
                () => RunCurveArray(motif, guide, new CadPoint((b.XMin + b.XMax) / 2, (b.YMin + b.YMax) / 2)));
        });
    }

    private void RunCurveArray(List<CadEntity> motif, List<CadEntity> guide, CadPoint basePt)
    {
        EndPick();
        var path = CadCurvePath.FromEntities(guide);
        if (path == null) return;
        var dlg = new CurveArrayDialog(path.TotalLength, motif.Count) { Owner = Application.Current?.MainWindow };
        dlg.OptionsChanged += o =>
        {
            PreviewEntities.Clear();
            PreviewEntities.AddRange(BuildCurveArray(motif, basePt, path, o));
            Invalidate();
        };
        bool ok = dlg.ShowSoftModal() == true;
        PreviewEntities.Clear();
        Invalidate();
        if (!ok) return;
        PushUndo();
        BeginLoadEntities();
        foreach (var c in BuildCurveArray(motif, basePt, path, dlg.Options)) Entities.Add(c);
        EndLoadEntities();
    }
}
