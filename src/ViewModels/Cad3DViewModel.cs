using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CncController.Localization;
using CncController.Models.Cad;
using CncController.Models.Cad3D;
using CncController.Models.Cad3D.Features;
using CncController.Models.Cam;
using CncController.Services.Cad3D;
using CncController.Controls;
using Clipper2Lib;
using System.Collections.Concurrent;
using System.Windows.Media.Media3D;
using CncController.Models.Cad3D.Sculpt;

namespace CncController.ViewModels;

/// <summary>
/// A 3D benyomásfa állapota: a feature-fa, a kijelölt feature, a fában élő vs. csak
/// útmutató 2D geometria-forrás, a módosító felület-pick (EdgeFlange/Fillet/Chamfer) és a
/// half-section. Az editor Host-ba köti.
/// </summary>
public sealed partial class Cad3DViewModel : BaseViewModel
{
    private readonly CadViewModel _cad;

    private string? _projectDir;
    private double _sectionZ;
    private FeatureItem? _selected;
    private (ICommand, object)? _lastFeatureCmd;
    private bool _refreshing;
    private bool _sculptMode;
    private StlModel? _sculptSource;
    private SculptBrush _brush;
    private Point3D? _lastStroke;
    private DateTime _lastReliefPublish;
    private bool _thrLeft;

    public bool HasEdgeValues => EdgeValues.Count > 0;

    /// <summary>A 3D-ben épített test a CADra (sketch + műveletek) -> a CAD körvonalait adja.</summary>
    public event Action<StlModel?>? MeshGenerated;
    /// <summary>Az épített testhez tartozó BREP-háló (lapok/élek a 2D nézetbe).</summary>
    public event Action<BrepOverlay?>? OverlayChanged;
    /// <summary>Az aktív 3D-ben kijelölt feature él-indexei -> a 2D nézet kiemelése.</summary>
    public event Action<IReadOnlyCollection<int>, IReadOnlyCollection<int>>? HighlightChanged;

    public event Action<Brep3DPickMode>? PickModeChanged;

    private bool _pickActive;

    /// <summary>Lap-/él-pick indul a 3D-benyomásfára (EdgeFlange/Fillet/Chamfer/Pod-gomb).</summary>
    public bool PickActive
    {
        get => _pickActive;
        set
        {
            // Nothing further happens when the value does not change. This also stops loops
            // between the mutually exclusive mode setters.
            if (!SetProperty(ref _pickActive, value))
                return;
            // A felület-pick kilépteti a vázlatrajzolást — kölcsönösen kizárják egymást.
            if (value && SketchTool != Sketch3DTool.None)
                SketchTool = Sketch3DTool.None;
            // pick bekapcsolt: a vonatkozó él jön most fel
            if (value)
                ShowPickTarget();
            else
            {
                // pick kikapcsolt: a fa preview újra teljes (csak a kijelöltnél marad a preview)
                PublishResult();
            }
            PickModeChanged?.Invoke(CurrentPickMode);
        }
    }

    /// <summary>Használható-e egyáltalán valamilyen felület-pick (egy módosítő van kiválasztva)?</summary>
    public bool CanPick => Selected is { Node.Type: FeatureType.EdgeFlange
        or FeatureType.Fillet
        or FeatureType.Chamfer
        or FeatureType.Shell
        or FeatureType.Rib
        or FeatureType.Draft };

    private static bool IsFacePick(FeatureType t)
        => t is FeatureType.EdgeFlange or FeatureType.Shell or FeatureType.Rib
            or FeatureType.Draft;

    private bool _profilePickActive;

    /// <summary>Fillet-érték: vezérlőalakból adjunk-e sugarat (sugárprofil); a kijelölt
    /// módosítónak kell élválasztóprofil-szerkesztési mezőkkel rendelkeznie.</summary>
    public bool ProfilePickActive
    {
        get => _profilePickActive;
        set
        {
            if (!SetProperty(ref _profilePickActive, value))
                return;
            // a pickelt profilpontokat csak él-kiválasztás mellett gyűjtjük
            if (value && !PickActive)
                PickActive = true;
            OnPropertyChanged(nameof(PickHint));
        }
    }

    /// <summary>Csak fillet-felső mód módosításra lehet rákapcsolni (értéke él-indexekkel
    /// él + pickelhet a vezérlő-pontok pickelhetők).</summary>
    public bool CanProfilePick
        => Selected is { Node.Type: FeatureType.Fillet } && Selected.Node.Indices.Count > 0;

    /// <summary>A megfelelő pick-mód a kijelölt feature + aktív felület-pick alapján.</summary>
    public Brep3DPickMode CurrentPickMode => PlanePickActive || MeasureActive
        ? Brep3DPickMode.Face
        : PickActive && Selected != null
            ? (IsFacePick(Selected.Node.Type) ? Brep3DPickMode.Face : Brep3DPickMode.Edge)
            : Brep3DPickMode.None;

    private bool _planePickActive;

    /// <summary>Lap-pick a vázlat-sík kinyeréséhez: az utána kattintott lap általános
    /// síkja lesz az új vázlatrajzolási sík (nem lap-bontás-alapú FaceBasis).</summary>
    public bool PlanePickActive
    {
        get => _planePickActive;
        set
        {
            if (!SetProperty(ref _planePickActive, value))
                return;
            if (value && SketchTool != Sketch3DTool.None)
                SketchTool = Sketch3DTool.None;   // kizárják: ha pick kér, a rajzolás kilép
            if (value)
            {
                // egyszerre csak egy kattintás-mód: a plane-pick kinyeri a mérést
                _measureActive = false;
                OnPropertyChanged(nameof(MeasureActive));
            }
            PickModeChanged?.Invoke(CurrentPickMode);
            OnPropertyChanged(nameof(PickHint));
        }
    }

    /// <summary>
    /// Az aktív 3D-vázlatsík koordináta-rendszere (origó + 2 egységvektor), vagy a világ-
    /// sík (null = WorldXY).
    /// </summary>
    public double[]? WorkPlane { get; private set; }
    public bool HasWorkPlane => WorkPlane != null;
    public string WorkPlaneText => WorkPlane == null
        ? Loc.Get("Ui_3DSikVilag")
        : Loc.Format("Ui_3DSikInfo", WorkPlane[0], WorkPlane[1], WorkPlane[2],
                     WorkPlane[3], WorkPlane[4], WorkPlane[5]);

    private SketchPlaneItem? _selectedPlane;
    /// <summary>A kiválasztott vázlatsík — ehhez perzisztálják az újonnan vázlatos
    /// fának a plane_id-jét (A4). A listáról kapcsolgatni (XY/XZ/YZ + saját).</summary>
    public SketchPlaneItem? SelectedPlane
    {
        get => _selectedPlane;
        set
        {
            // null is ignored, so the list can clear its selection without leaving the view
            // without an active plane.
            if (value == null || !SetProperty(ref _selectedPlane, value))
                return;
            // A cad entitások új aktív vázlatsíkra vetítődnek (A4).
            _cad.ActivePlaneId = value.Plane.Id;
            // WorkPlane = a sík keretének igazságforrása a 3D rajzoláshoz; a listából
            // váltás is ezt állítja, és a felugró sketcheket is megígazítja.
            WorkPlane = value.Plane.IsWorldXy ? null : (double[])value.Plane.Frame.Clone();
            // Sketch loops and paths are in the old plane's UV coordinates and would have no
            // meaning on the new plane.
            SketchLoops.Clear();
            SketchPaths.Clear();
            SketchChanged?.Invoke(WorkPlane, SketchLoops);
            RaisePinnedChanged();
            // A felugró CAD-körvonalak aktív/lemon besorolása siknéző, síkváltáskor újra kell számolni.
            RefreshCadOverlay();
            OnPropertyChanged(nameof(WorkPlane));
            OnPropertyChanged(nameof(HasWorkPlane));
            OnPropertyChanged(nameof(WorkPlaneText));
            OnPropertyChanged(nameof(PlaneOX));
            OnPropertyChanged(nameof(PlaneOY));
            OnPropertyChanged(nameof(PlaneOZ));
            OnPropertyChanged(nameof(SelectedPlaneIsUser));
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>A kiválasztott sík egyedi (nem beépített) sík-e.</summary>
    public bool SelectedPlaneIsUser
        => _selectedPlane is { IsBuiltIn: false };

    private void InitPlanes()
    {
        Planes.Clear();
        foreach (var sp in SketchPlane.BuiltIns(Loc.Get("Ui_3DSikXY"), Loc.Get("Ui_3DSikXZ"),
                                                Loc.Get("Ui_3DSikYZ")))
            Planes.Add(new SketchPlaneItem(this, sp));
        // Clearing the backing field first makes the setter run in full, even if Planes[0] equals
        // the previous selection.
        _selectedPlane = null;
        SelectedPlane = Planes[0];
    }

    private void RefreshPlaneItems()
    {
        foreach (var p in Planes)
            p.Refresh();
    }

    /// <summary>Új egyedi sík beillesztése az aktuális WorkPlane-ből (ha az dominál).</summary>
    public SketchPlaneItem AddPlane(double[]? frame = null)
    {
        // Numbers the new plane by the count of user planes plus one. After deleting planes, a
        // name can repeat.
        var n = Planes.Count(p => !p.IsBuiltIn) + 1;
        // Frame source priority: the explicit argument, then the active WorkPlane, then the world
        // frame. It is cloned so the plane does not share the array.
        var fr = frame ?? WorkPlane ?? WorldFrame;
        var sp = new SketchPlane { Name = Loc.Format("Ui_3DSikUjNev", n), Frame = (double[])fr.Clone() };
        var item = new SketchPlaneItem(this, sp);
        Planes.Add(item);
        SelectedPlane = item;
        return item;
    }

    /// <summary>
    /// A kijelölt nyílt görbe végén/elején a görbére merőleges saját sík beillesztése.
    /// </summary>
    public void AddPlaneAtCurveEnd(bool atStart)
    {
        var e = _cad.Selection.FirstOrDefault(x => CadGeometryOps.IsOpen(x));
        if (e == null)
            return;
        var path = CadCurvePath.FromEntity(e);
        if (path == null || path.TotalLength < 1e-6)
            return;
        var t = atStart ? 0 : path.TotalLength;
        var (pt, tp) = path.Evaluate(t);
        var len = Math.Sqrt(tp.X * tp.X + tp.Y * tp.Y);
        if (len < 1e-9)
            return;
        var lu = tp.X / len;
        var lv = tp.Y / len;
        if (atStart)
        {
            lu = -lu;
            lv = -lv;
        }
        // The new plane's normal follows the curve's 3D tangent; for the start end the tangent was
        // flipped, so in both cases it points away from the curve.
        var f = FrameOf(e);
        var o = new Vector3D(f[0], f[1], f[2]);
        var eu = new Vector3D(f[3], f[4], f[5]);
        var ev = new Vector3D(f[6], f[7], f[8]);
        var en = Vector3D.CrossProduct(eu, ev);
        var epq = o + ev * pt.X + en * pt.Y;
        var eqq = ev * lu + en * lv;
        eqq.Normalize();
        var xu = eu;
        xu.Normalize();
        // If the entity plane's u axis is almost parallel to the new normal (|cos| > 0.999),
        // projecting it would leave a near-zero vector. A perpendicular axis is then built from
        // the normal and v instead.
        if (Math.Abs(Vector3D.DotProduct(xu, eqq)) > 0.999)
        {
            xu = Vector3D.CrossProduct(eqq, ev);
            xu.Normalize();
        }
        else
        {
            // Removes the normal component from u (Gram-Schmidt), so the in-plane axis stays
            // perpendicular to the new normal.
            xu -= eqq * Vector3D.DotProduct(xu, eqq);
            xu.Normalize();
        }
        // Frame layout is origin (0..2), then two axes (3..5, 6..8). Here the curve tangent goes
        // into slots 3..5, the same slots OffsetWorkPlane moves along.
        AddPlane([epq.X, epq.Y, epq.Z, eqq.X, eqq.Y, eqq.Z, xu.X, xu.Y, xu.Z]);
    }

    private void RemoveSelectedPlane()
    {
        var item = _selectedPlane;
        if (item == null || item.IsBuiltIn)
            return;
        // A vázlatsíkról rajzolt körvonalak is eltűnnek (a sík kapott orphan-ként nem marad meg).
        var on = _cad.Entities.Where(e => e.PlaneId == item.Plane.Id).ToList();
        if (on.Count > 0
            && MessageBox.Show(Loc.Get("Ui_3DSikTorolSik"), Loc.Get("Ui_3DSik"),
                               MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        if (on.Count > 0)
        {
            _cad.PushUndo();
            foreach (var e in on)
                _cad.Entities.Remove(e);
        }
        var idx = Planes.IndexOf(item);
        Planes.Remove(item);
        // Cleared so the setter sees a change. The previous list neighbour becomes selected; index
        // 0 is the lower bound.
        _selectedPlane = null;
        SelectedPlane = Planes[Math.Clamp(idx - 1, 0, Planes.Count - 1)];
        _cad.RaiseInvalidate();
    }

    /// <summary>Egy CAD-elem síkjának referencia-frame-je (univerzális világ UV-ba vetítve).</summary>
    private double[] FrameOf(CadEntity e) => FrameOf(e.PlaneId);

    private double[] FrameOf(Guid planeId)
        => Planes.FirstOrDefault(p => p.Plane.Id == planeId)?.Plane.Frame ?? WorldFrame;

    /// <summary>
    /// Compares only the first nine values (origin + two axes) against WorldFrame, with a 1e-9
    /// tolerance.
    /// </summary>
    private static bool IsWorldFrame(double[] f)
    {
        for (var i = 0; i < 9; i++)
        {
            if (Math.Abs(f[i] - WorldFrame[i]) > 1e-9)
                return false;
        }
        return true;
    }

    /// <summary>Sík távolságtolása viewn belülről (mm, sketch-sík mentén).</summary>
    public double PlaneOffset { get => _planeOffset; set => SetProperty(ref _planeOffset, value); }

    public double PlaneAngle { get => _planeAngle; set => SetProperty(ref _planeAngle, value); }

    /// <summary>Aktív sík origója — szerkeszthetően.</summary>
    public double PlaneOX { get => (WorkPlane ?? WorldFrame)[0]; set => SetPlaneOrigin(0, value); }
    public double PlaneOY { get => (WorkPlane ?? WorldFrame)[1]; set => SetPlaneOrigin(1, value); }
    public double PlaneOZ { get => (WorkPlane ?? WorldFrame)[2]; set => SetPlaneOrigin(2, value); }

    private void SetPlaneOrigin(int k, double v)
    {
        // Works on a copy, so WorkPlane is not changed before SetWorkPlane gets both the old and
        // the new frame.
        var f = (double[])(WorkPlane ?? WorldFrame).Clone();
        // Values within 1e-12 of the current one are ignored, so rebinding the same number does
        // not trigger a plane update.
        if (Math.Abs(f[k] - v) < 1e-12)
            return;
        f[k] = v;
        SetWorkPlane(f, true);
    }

    /// <summary>Sík eltolása az eddigi érvényes sík-normáljában (mm).</summary>
    public void OffsetWorkPlane(double mm)
    {
        var f = (double[])(WorkPlane ?? WorldFrame).Clone();
        // Moves the origin along the vector in slots 3..5. For example, with f[3..5] = (0, 0, 1)
        // and mm = 5, the origin moves +5 on Z.
        f[0] += f[3] * mm;
        f[1] += f[4] * mm;
        f[2] += f[5] * mm;
        SetWorkPlane(f, true);
    }

    /// <summary>Aktív sík tengely körüli forgatása fokban.</summary>
    public void RotateWorkPlane(char axis, double deg)
    {
        var f = (double[])(WorkPlane ?? WorldFrame).Clone();
        var u = new Vector3D(f[3], f[4], f[5]);
        var v = new Vector3D(f[6], f[7], f[8]);
        u.Normalize();
        v.Normalize();
        var sw = Vector3D.CrossProduct(u, v);
        // 'U' turns the plane about its v axis and 'V' about u×v. Any other char turns it about u.
        // Both axes are normalized first, so a non-unit stored axis comes out unit length.
        var ax = axis == 'U'
            ? v
            : axis == 'V' ? sw : u;
        var rt = new RotateTransform3D(new AxisAngleRotation3D(ax, deg));
        u = rt.Transform(u);
        v = rt.Transform(v);
        f[3] = u.X;
        f[4] = u.Y;
        f[5] = u.Z;
        f[6] = v.X;
        f[7] = v.Y;
        f[8] = v.Z;
        SetWorkPlane(f, true);
    }

    /// <summary>Tengelyre merőleges normál (világ XY, XZ vagy YZ).</summary>
    public void SetWorkPlaneAxis(string plane)
    {
        var cur = WorkPlane ?? WorldFrame;
        var f = (double[])cur.Clone();
        double[] vs;
        switch (plane)
        {
            case "XZ":
                vs = [0, -1, 0, 1, 0, 0];
                break;
            case "YZ":
                vs = [1, 0, 0, 0, 1, 0];
                break;
            default:
                vs = [0, 0, 1, 1, 0, 0];
                break;
        }
        // Only the six axis values (slots 3..8) are replaced. The current origin in slots 0..2 is
        // kept, so the plane stays at the same place with a new orientation.
        Array.Copy(vs, 0, f, 3, 6);
        SetWorkPlane(f, true);
    }

    /// <summary>Sorba rakott vázlatok (3D benyomásfa / steps.json) — a Host rajzolja ki.</summary>
    public event Action<IReadOnlyList<PinnedSketch>>? PinnedChanged;

    private void RaisePinnedChanged()
    {
        var list = new List<PinnedSketch>();
        if (SketchPaths.Count > 0)
            list.Add(new PinnedSketch { Frame = WorkPlane ?? WorldFrame, Loops = SketchPaths, Open = true, Index = -1 });
        OnPropertyChanged(nameof(HasSketch));
        PinnedChanged?.Invoke(list);
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    public void OnSketchPathDrawn(double[] uv)
    {
        // An open path needs at least two points (four values).
        if (uv.Length < 4)
            return;
        AddCadPolyline(uv, closed: false);
        Status = Loc.Format("Ui_3DVazlatUt", 1);
    }

    /// <summary>Nyílt rajzelem polilin-csúccsorrendben (sűrűítve, ahol elméletben jobban simul).</summary>
    private static double[]? FlattenOpen(CadEntity e)
    {
        var p = CadCurvePath.FromEntity(e);
        if (p == null || p.TotalLength < 1e-6)
            return null;
        // A line needs only its two end points. Other curves get one segment per 0.5 mm, between 4
        // and 720. For example, a 10 mm arc gives 20 segments and 21 points.
        var n = e is CadLine ? 1 : Math.Clamp((int)(p.TotalLength / 0.5), 4, 720);
        // n segments need n+1 points, stored as interleaved U,V pairs.
        var b = new double[(n + 1) * 2];
        for (var i = 0; i <= n; i++)
        {
            var (pt, _) = p.Evaluate(p.TotalLength * i / n);
            b[2 * i] = pt.X;
            b[2 * i + 1] = pt.Y;
        }
        return b;
    }

    private bool _measureActive;
    /// <summary>Mérés-mód a 3D-s nézetben: 2-2 kattintott pont -> sorok műveletjelölőkben.</summary>
    public bool MeasureActive
    {
        get => _measureActive;
        set
        {
            if (!SetProperty(ref _measureActive, value))
                return;
            // A half-finished two-point measurement is dropped whenever the mode changes.
            _measureFirst = null;
            // A mérés pont-mintavételez — kilépteti a vázlatrajzolást (ok-konflikus mód).
            if (value && SketchTool != Sketch3DTool.None)
                SketchTool = Sketch3DTool.None;
            if (!value)
                MeasureChanged?.Invoke(null, null);
            else
            {
                _planePickActive = false;
                OnPropertyChanged(nameof(PlanePickActive));
            }
            PickModeChanged?.Invoke(CurrentPickMode);
            OnPropertyChanged(nameof(PickHint));
        }
    }

    public event Action<Point3D?, Point3D?>? MeasureChanged;

    private (Point3D P, int OtherModel)? _measureFirst;

    private bool _halfSection;
    /// <summary>A test csak a _halfAxis-szerint választott tengely felén látszik — a másik
    /// felen látszik a belső.</summary>
    public bool HalfSection
    {
        get => _halfSection;
        set
        {
            if (SetProperty(ref _halfSection, value))
                PublishResult();
        }
    }

    private int _halfAxis;
    /// <summary>0 = +X, 1 = +Y, 2 = +Z a half-section vágási iránya.</summary>
    public int HalfAxis
    {
        get => _halfAxis;
        set
        {
            if (SetProperty(ref _halfAxis, value) && _halfSection)
                PublishResult();
        }
    }

    public string IndicesText => Selected == null
        ? string.Empty
        : Selected.Node.Indices.Count == 0
            ? Loc.Get(Selected.Node.Type is FeatureType.Fillet or FeatureType.Chamfer && !Selected.Node.AllEdges
                ? "Ui_3DNincsEl"
                : "Ui_3DMindenEl")
            : string.Join(", ", Selected.Node.Indices.OrderBy(i => i));

    public string PickHint => SketchTool == Sketch3DTool.Pull
        ? Loc.Get("Ui_3DVazlatPullHint")
        : SketchTool != Sketch3DTool.None
            ? Loc.Get("Ui_3DVazlatRajzHint")
            : PlanePickActive
                ? Loc.Get("Ui_3DSikPickHint")
                : MeasureActive
                    ? Loc.Get("Ui_3DMeresHint")
                    : ProfilePickActive
                        ? Loc.Get("Ui_3DProfilPontTip")
                        : CurrentPickMode switch
                        {
                            Brep3DPickMode.Edge => Loc.Get("Ui_3DPickElHint"),
                            Brep3DPickMode.Face => Loc.Get("Ui_3DPickLapHint"),
                            _ => string.Empty,
                        };

    /// <summary>Vázlatsík-rajzolás: mit jelöl a bal gomb — sokszög (A középgomb pohászol) vagy befelé vetített ALAKZAT.</summary>
    private CncController.Controls.Sketch3DTool _sketchTool = CncController.Controls.Sketch3DTool.None;

    /// <summary>3D-s vázlatsík-rajzolás: mit jelöl a bal gomb — sokszög (A középgomb pohászol) vagy befelé vetített ALAKZAT,
    /// vagy üres (None) a mérés-/pick-módra emlékezve.</summary>
    public Sketch3DTool SketchTool
    {
        get => _sketchTool;
        set
        {
            if (!SetProperty(ref _sketchTool, value))
                return;
            if (value != Sketch3DTool.None)
            {
                // Rajzolás-mód: a pick/mérés és lap-pick kiüti a másikat.
                _planePickActive = false;
                _measureActive = false;
                _pickActive = false;
                OnPropertyChanged(nameof(PlanePickActive));
                OnPropertyChanged(nameof(MeasureActive));
                OnPropertyChanged(nameof(PickActive));
                PickModeChanged?.Invoke(CurrentPickMode);
            }
            OnPropertyChanged(nameof(SketchRect));
            OnPropertyChanged(nameof(SketchCircle));
            OnPropertyChanged(nameof(SketchPolyline));
            OnPropertyChanged(nameof(SketchPull));
            OnPropertyChanged(nameof(PickHint));
            SketchToolChanged?.Invoke(value);
        }
    }

    /// <summary>
    /// Setting false clears the tool only when this tool is the active one. A toggle button losing
    /// its check therefore does not cancel another tool that was just chosen.
    /// </summary>
    public bool SketchRect { get => SketchTool == Sketch3DTool.Rect; set => SketchTool = value ? Sketch3DTool.Rect
        : SketchRect ? Sketch3DTool.None : SketchTool; }
    public bool SketchCircle { get => SketchTool == Sketch3DTool.Circle; set => SketchTool = value ? Sketch3DTool.Circle
        : SketchCircle ? Sketch3DTool.None : SketchTool; }
    public bool SketchPolyline { get => SketchTool == Sketch3DTool.Polyline; set => SketchTool = value ? Sketch3DTool.Polyline
        : SketchPolyline ? Sketch3DTool.None : SketchTool; }
    public bool SketchPull { get => SketchTool == Sketch3DTool.Pull; set => SketchTool = value ? Sketch3DTool.Pull
        : SketchPull ? Sketch3DTool.None : SketchTool; }

    private bool _pullSymmetric;
    /// <summary>Húzás: a testet a sikján szimmetrikusan építi (fajlagosan a félméret adódik ± irányba).</summary>
    public bool PullSymmetric
    {
        get => _pullSymmetric;
        set { if (_pullSymmetric != value) { _pullSymmetric = value; OnPropertyChanged(nameof(PullSymmetric)); } }
    }

    public bool HasSketch => SketchLoops.Count > 0 || SketchPaths.Count > 0;

    /// <summary>Vázlatsík-rajzolás illesztési raszter mm-ben (0 = kikapcsolt).</summary>
    public double SnapStep
    {
        get => _snapStep;
        // Negative steps are stored as 0, meaning no snapping.
        set { if (SetProperty(ref _snapStep, Math.Max(0, value))) SketchChanged?.Invoke(WorkPlane, SketchLoops); }
    }

    /// <summary>A vázlat-eszköz megváltozott (háttérben a Host-család).</summary>
    public event Action<CncController.Controls.Sketch3DTool>? SketchToolChanged;
    /// <summary>Vázlatsík hurokmódot rajzolt — a Host-család ehhez tudja a 3D-benyomásfa lapját rakni.</summary>
    public event Action<double[]?, IReadOnlyList<double[]>>? SketchChanged;

    /// <summary>CAD körvonalak és darabok 3D-re küldve (A1): a saját síkjuk frame-jében megadott polilinek.</summary>
    public event Action<IReadOnlyList<CadOverlayItem>>? CadOverlayChanged;

    /// <summary>
    /// A CAD fájl minden látható elemét egyszerű polilinekre bontva (a saját síkja frame-jével)
    /// a 3D-nézetnek küldi; a zárt körvonalak zárt elemként szerepelnek, a képek a sarkaikkal.
    /// </summary>
    public void RefreshCadOverlay()
    {
        CadOverlay.Clear();
        foreach (var e in _cad.Entities)
        {
            if (!e.IsVisible || !_cad.IsLayerVisible(e.Layer))
                continue;
            if (e is CadImage img)
            {
                var corr = img.WorldCorners();
                CadOverlay.Add(new CadOverlayItem
                {
                    Entity = e,
                    Closed = true,
                    Selected = _cad.Selection.Contains(e),
                    Points =
                    [
                        corr[0].X, corr[0].Y, corr[1].X, corr[1].Y, corr[2].X, corr[2].Y, corr[3].X, corr[3].Y
                    ],
                    Frame = FrameOf(e),
                    OnActivePlane = _cad.IsOnActivePlane(e),
                    Image = img.Bitmap,
                    ImageOpacity = img.IsLocked ? Math.Min(img.Opacity, 0.45) : img.Opacity,
                });
                continue;
            }
            if (e is CadDimension dim)
            {
                var selected = _cad.Selection.Contains(e);
                var frame = FrameOf(e);
                var act = _cad.IsOnActivePlane(e);
                foreach (var segs in dim.GetGeometry())
                {
                    // A dimension piece with fewer than two points has no segment to draw.
                    if (segs.Count < 2)
                        continue;
                    var pts = new double[segs.Count * 2];
                    for (var i = 0; i < segs.Count; i++)
                    {
                        pts[2 * i] = segs[i].X;
                        pts[2 * i + 1] = segs[i].Y;
                    }
                    CadOverlay.Add(new CadOverlayItem
                    {
                        Entity = e,
                        Points = pts,
                        Closed = false,
                        Selected = selected,
                        Frame = frame,
                        OnActivePlane = act,
                    });
                }
                continue;
            }
            var path = CadCurvePath.FromEntity(e);
            if (path == null || path.TotalLength < 1e-6)
                continue;
            // Same 0.5 mm step as FlattenOpen, but at least 8 segments, so small circles still
            // look round. For example, a 2 mm circle gives 8 segments.
            var n = Math.Clamp((int) (path.TotalLength / 0.5), 8, 720);
            var pts2 = new double[(n + 1) * 2];
            for (var i = 0; i <= n; i++)
            {
                var (pt, _) = path.Evaluate(path.TotalLength * i / n);
                pts2[2 * i] = pt.X;
                pts2[2 * i + 1] = pt.Y;
            }
            var closed = CadGeometryOps.IsClosed(e, 1e-3);
            if (closed)
                Array.Resize(ref pts2, pts2.Length - 2);   // a záró duplikált csúcs elhagyva
            CadOverlay.Add(new CadOverlayItem
            {
                Entity = e,
                Points = pts2,
                Closed = closed,
                Selected = _cad.Selection.Contains(e),
                Frame = FrameOf(e),
                OnActivePlane = _cad.IsOnActivePlane(e),
            });
        }
        // The overlay is published before the plane items and features are refreshed from the same
        // entity list.
        CadOverlayChanged?.Invoke(CadOverlay);
        RefreshPlaneItems();
        RefreshFeaturesFromSources();
    }

    /// <summary>CAD-viewből bal kattintással pickelt CAD-elemek 3D-közös kiválasztására; üres
    /// helyre kattintva a kiválasztás törlődik.</summary>
    public void OnCadEntityPicked(int overlayIndex, bool toggle)
    {
        // An index outside the overlay means an empty spot was clicked. Only a non-toggle click
        // clears the selection.
        if (overlayIndex < 0 || overlayIndex >= CadOverlay.Count)
        {
            if (!toggle && _cad.Selection.Count > 0)
            {
                _cad.ClearSelection();
                _cad.RaiseInvalidate();
            }
            return;
        }
        var e = CadOverlay[overlayIndex].Entity;
        if (toggle)
        {
            if (_cad.Selection.Contains(e))
                _cad.Selection.Remove(e);
            else
                _cad.Selection.Add(e);
        }
        else
        {
            _cad.Selection.Clear();
            _cad.Selection.Add(e);
        }
        _cad.RaiseInvalidate();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Zárt CAD-lap felhúzása 3D szilárdtestté a vázlatsíkon -> sketch-lapok + extrude (A1).</summary>
    public void OnCadEntityPulled(int overlayIndex, double h, bool final)
    {
        if (overlayIndex < 0 || overlayIndex >= CadOverlay.Count)
            return;
        var item = CadOverlay[overlayIndex];
        if (!item.Closed || item.Points.Length < 6 || item.Image != null)
            return;
        // While dragging, only the height is reported; the feature is built only on the final
        // call.
        if (!final)
        {
            Status = Loc.Format("Ui_3DVazlatPullElo", h);
            return;
        }
        // 0-magasságnál nem jön létre feature.
        if (Math.Abs(h) < 1e-6)
            return;
        // Csak az aktív vázlatsíkon levő lap húzható fel; a más síkon levő körvonalak
        // a 2D CadOverlay-ben élnek, de profillapként nem adhatók le.
        if (!item.OnActivePlane)
            return;
        // Remembers how many loops existed before, so the temporary profile loops can be removed
        // after the pull, whatever OnSketchPulled left.
        var basePts = SketchLoops.Count;
        SketchLoops.Add((double[])item.Points.Clone());
        // A lapon belül fekvő kisebb zárt körvonalak lyukként együtt kerülnek a SketchLoops-ba.
        var ids = new List<Guid> { item.Entity.PersistentId };
        foreach (var o in CadOverlay)
        {
            if (ReferenceEquals(o, item) || !o.Closed || !o.OnActivePlane || o.Points.Length < 6 || o.Image is not null)
                continue;
            // Only loops with a smaller absolute area than the picked outline can be its holes.
            // This also skips loops of equal size.
            if (Math.Abs(Area(o.Points)) >= Math.Abs(Area(item.Points)))
                continue;
            if (!PointInLoop(item.Points, o.Points[0], o.Points[1]))   // egy pont vizsgálata elég: a belső hurok a lapon belül fekszik
                continue;
            SketchLoops.Add((double[])o.Points.Clone());
            ids.Add(o.Entity.PersistentId);
        }
        // Entity ids go with the feature, so the outline and its holes can be tied back to their
        // CAD sources.
        OnSketchPulled(basePts, h, true, ids);
        // A felhúzáshoz ideiglenesen felvett hurkok törlődnek.
        while (SketchLoops.Count > basePts)
            SketchLoops.RemoveAt(SketchLoops.Count - 1);
        OnPropertyChanged(nameof(HasSketch));
        SketchChanged?.Invoke(WorkPlane, SketchLoops);
    }

    /// <summary>A vázlatsíkon rajzolt zárt hurok CAD-polilinként kerül a rajzba.</summary>
    public void OnSketchLoopDrawn(double[] uv)
    {
        // At least three points (six values) are needed for a closed loop.
        if (uv.Length < 6)
            return;
        AddCadPolyline(uv, closed: true);
        Status = Loc.Format("Ui_3DVazlatHurok", 1, Math.Abs(Area(uv)));
        CommandManager.InvalidateRequerySuggested();
    }

    private void AddCadPolyline(double[] uv, bool closed)
    {
        var pts = new List<CadPoint>(uv.Length / 2);
        // Reads U,V pairs. A trailing odd value is ignored.
        for (var i = 0; i + 1 < uv.Length; i += 2)
            pts.Add(new CadPoint(uv[i], uv[i + 1]));
        var poly = new CadPolyline(pts, false) { IsClosed = closed, PlaneId = _cad.ActivePlaneId };
        // Undo is pushed before the entity is added, so one undo removes the new polyline.
        _cad.PushUndo();
        _cad.Entities.Add(poly);
        _cad.RaiseInvalidate();
    }
}
