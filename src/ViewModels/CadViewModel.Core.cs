using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CncController.Models.Cad;
using CncController.Views;

namespace CncController.ViewModels;

/// <summary>
/// 2D CAD state: the drawing's entities, layers and selection, the active layer and sketch plane,
/// undo snapshots, and the entity transforms the editing tools share. The canvas redraws when
/// <see cref="RenderVersion"/> changes.
/// </summary>
public sealed partial class CadViewModel : BaseViewModel
{
    /// <summary>Undo steps kept; the oldest is dropped beyond this.</summary>
    private const int MaxUndo = 50;

    private readonly List<(List<CadEntity> Entities, List<LayerDefinition> Layers, string ActiveLayer, List<CadConstraint> Constraints)> _undo = new();
    private int _loadDepth;
    private int _renderVersion;
    private string _activeLayerName = "0";
    private Guid _activePlaneId;
    private bool _isLatheContext;
    private bool _isDiameterContext;

    public CadViewModel()
    {
        // A layer shown or hidden (or otherwise changed) redraws the drawing.
        Layers.CollectionChanged += (_, e) =>
        {
            foreach (LayerDefinition l in e.NewItems ?? Array.Empty<LayerDefinition>()) l.PropertyChanged += (_, _) => Invalidate();
        };
        // "0" is the DXF default layer, the one new entities start on.
        Layers.Add(new LayerDefinition("0", "#89B4FA"));
        Entities.CollectionChanged += OnEntitiesChanged;
    }

    public ObservableCollection<CadEntity> Entities { get; } = new();
    public ObservableCollection<LayerDefinition> Layers { get; } = new();
    /// <summary>Selected entities; whoever changes it calls <see cref="RaiseInvalidate"/>.</summary>
    public List<CadEntity> Selection { get; } = new();
    /// <summary>Geometric constraints of the drawing; dropped when one of their entities is deleted.</summary>
    public List<CadConstraint> Constraints { get; } = new();

    /// <summary>Raised on every change the canvas must redraw for.</summary>
    public int RenderVersion
    {
        get => _renderVersion;
        set => SetProperty(ref _renderVersion, value);
    }

    /// <summary>Layer that new entities are drawn on.</summary>
    public string ActiveLayerName
    {
        get => _activeLayerName;
        set => SetProperty(ref _activeLayerName, value);
    }

    /// <summary>Sketch plane the 2D view draws on; <see cref="Guid.Empty"/> = world XY.</summary>
    public Guid ActivePlaneId
    {
        get => _activePlaneId;
        set { if (SetProperty(ref _activePlaneId, value)) Invalidate(); }
    }

    /// <summary>The drawing is a lathe profile (X across, Z along the spindle).</summary>
    public bool IsLatheContext
    {
        get => _isLatheContext;
        set { if (SetProperty(ref _isLatheContext, value)) Invalidate(); }
    }

    /// <summary>Lathe X values are shown as diameters.</summary>
    public bool IsDiameterContext
    {
        get => _isDiameterContext;
        set { if (SetProperty(ref _isDiameterContext, value)) Invalidate(); }
    }

    private void Invalidate() => RenderVersion++;

    /// <summary>Asks the canvas to redraw (after a change made from outside, e.g. the 3D view).</summary>
    public void RaiseInvalidate() => Invalidate();

    /// <summary>
    /// Entities leaving the list leave the selection too. Outside a bulk load every change
    /// redraws; inside one, <see cref="EndLoadEntities"/> redraws once.
    /// </summary>
    private void OnEntitiesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Reset)
            Selection.RemoveAll(s => !Entities.Contains(s));
        else if (e.OldItems != null)
            foreach (CadEntity old in e.OldItems) Selection.Remove(old);
        if (_loadDepth == 0) { PruneConstraints(); Invalidate(); }
    }

    /// <summary>Starts a bulk add: no redraw per entity until <see cref="EndLoadEntities"/>.</summary>
    public void BeginLoadEntities() => _loadDepth++;

    /// <summary>Ends a bulk add and redraws once.</summary>
    public void EndLoadEntities()
    {
        if (_loadDepth > 0) _loadDepth--;
        if (_loadDepth == 0) { PruneConstraints(); Invalidate(); }
    }

    public void ClearSelection()
    {
        foreach (var e in Selection) e.IsSelected = false;
        Selection.Clear();
    }

    /// <summary>True when the layer is shown; an unknown layer counts as shown.</summary>
    public bool IsLayerVisible(string name) => Layers.FirstOrDefault(l => l.Name == name)?.IsVisible ?? true;

    public bool IsOnActivePlane(CadEntity e) => e.PlaneId == ActivePlaneId;

    /// <summary>Adds the layer unless one of that name exists; returns the layer of that name.</summary>
    public LayerDefinition AddLayer(string name, string color)
    {
        var layer = Layers.FirstOrDefault(l => l.Name == name);
        if (layer == null) Layers.Add(layer = new LayerDefinition(name, color));
        return layer;
    }

    /// <summary>
    /// Deletes a layer other than the default "0" as one undo step: its entities go with it when
    /// <paramref name="deleteEntities"/> is true, else they move to "0". An active layer deleted
    /// hands over to "0".
    /// </summary>
    public void DeleteLayer(string name, bool deleteEntities)
    {
        if (name == "0" || Layers.FirstOrDefault(l => l.Name == name) is not { } layer) return;
        PushUndo();
        AddLayer("0", "#89B4FA");
        if (ActiveLayerName == name) ActiveLayerName = "0";
        BeginLoadEntities();
        foreach (var e in Entities.Where(e => e.Layer == name).ToList())
            if (deleteEntities) Entities.Remove(e); else e.Layer = "0";
        EndLoadEntities();
        Layers.Remove(layer);
    }

    /// <summary>
    /// Takes over the layers of a project. <paramref name="resetClones"/> true (a project load):
    /// the given layers replace the list (only the default "0" when the project has none). False
    /// (an import into the open drawing): layers not yet present are added, the present ones keep
    /// their settings.
    /// </summary>
    public void ApplyLayers(IEnumerable<LayerDefinition> layers, bool resetClones)
    {
        var list = layers.ToList();
        if (resetClones)
        {
            Layers.Clear();
            if (list.Count == 0) Layers.Add(new LayerDefinition("0", "#89B4FA"));
        }
        foreach (var l in list)
            if (!Layers.Any(x => x.Name == l.Name)) Layers.Add(l);
        Invalidate();
    }

    /// <summary>Makes the saved layer active again, or the first layer when it no longer exists.</summary>
    public void RestoreActiveLayer(string? name) =>
        ActiveLayerName = Layers.Any(l => l.Name == name) ? name! : Layers.FirstOrDefault()?.Name ?? "0";

    // ------------------------------------------------------------------
    // Undo
    // ------------------------------------------------------------------

    /// <summary>Saves the entities (full copies, identities kept), the layers and the constraints as one undo step.</summary>
    public void PushUndo()
    {
        _undo.Add((Entities.Select(e => e.CloneWithBase()).ToList(), Layers.Select(CopyLayer).ToList(), ActiveLayerName, Constraints.ToList()));
        if (_undo.Count > MaxUndo) _undo.RemoveAt(0);
    }

    /// <summary>Restores the last saved step; the selection is emptied. Nothing happens with no step saved.</summary>
    public void Undo()
    {
        if (_undo.Count == 0) return;
        var (entities, layers, active, constraints) = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        ClearSelection();
        BeginLoadEntities();
        Entities.Clear();
        foreach (var e in entities)
        {
            e.IsSelected = false;
            Entities.Add(e);
        }
        Layers.Clear();
        foreach (var l in layers) Layers.Add(l);
        ActiveLayerName = active;
        Constraints.Clear();
        Constraints.AddRange(constraints);
        EndLoadEntities();
    }

    // ------------------------------------------------------------------
    // Constraints
    // ------------------------------------------------------------------

    /// <summary>
    /// Puts a constraint of <paramref name="type"/> on the selection and solves all constraints.
    /// Horizontal, vertical and fixed length take each selected line, fixed radius each circle or
    /// arc (at its present size); parallel, perpendicular, equal and coincident take the two
    /// selected entities (the first one chosen is the reference; coincident joins their nearest
    /// end points). A selection that fits nothing adds nothing.
    /// </summary>
    public void AddConstraint(ConstraintType type)
    {
        var added = new List<CadConstraint>();
        foreach (var e in Selection)
        {
            CadConstraint? c = (type, e) switch
            {
                (ConstraintType.Horizontal, CadLine) => new HorizontalConstraint(e.Id),
                (ConstraintType.Vertical, CadLine) => new VerticalConstraint(e.Id),
                (ConstraintType.FixedLength, CadLine l) => new FixedLengthConstraint(l.Id, l.Start.DistanceTo(l.End)),
                (ConstraintType.FixedRadius, CadCircle ci) => new FixedRadiusConstraint(ci.Id, ci.Radius),
                (ConstraintType.FixedRadius, CadArc a) => new FixedRadiusConstraint(a.Id, a.Radius),
                _ => null,
            };
            if (c != null) added.Add(c);
        }
        if (Selection.Count == 2)
        {
            var (a, b) = (Selection[0], Selection[1]);
            CadConstraint? c = (type, a, b) switch
            {
                (ConstraintType.Parallel, CadLine, CadLine) => new ParallelConstraint(a.Id, b.Id),
                (ConstraintType.Perpendicular, CadLine, CadLine) => new PerpendicularConstraint(a.Id, b.Id),
                (ConstraintType.Equal, CadLine, CadLine) or (ConstraintType.Equal, CadCircle, CadCircle) => new EqualConstraint(a.Id, b.Id),
                (ConstraintType.Coincident, CadLine or CadArc or CadCircle or CadPointEntity, CadLine or CadArc or CadCircle or CadPointEntity) =>
                    new[] { (0, 0), (0, 1), (1, 0), (1, 1) }
                        .Select(p => new CoincidentConstraint(a.Id, p.Item1, b.Id, p.Item2))
                        .MinBy(k => k.GetError(Entities)),
                _ => null,
            };
            if (c != null) added.Add(c);
        }
        if (added.Count == 0) return;
        PushUndo();
        Constraints.AddRange(added);
        ConstraintSolver.Solve(Constraints, Entities);
        Invalidate();
    }

    /// <summary>Removes the constraints that touch a selected entity.</summary>
    public void RemoveSelectionConstraints()
    {
        var ids = Selection.Select(e => e.Id).ToHashSet();
        if (!Constraints.Any(c => ConstraintSolver.EntityIds(c).Any(ids.Contains))) return;
        PushUndo();
        Constraints.RemoveAll(c => ConstraintSolver.EntityIds(c).Any(ids.Contains));
        Invalidate();
    }

    /// <summary>Drops the constraints that name an entity no longer in the drawing.</summary>
    private void PruneConstraints()
    {
        if (Constraints.Count == 0) return;
        var ids = Entities.Select(e => e.Id).ToHashSet();
        Constraints.RemoveAll(c => !ConstraintSolver.EntityIds(c).All(ids.Contains));
    }

    private static LayerDefinition CopyLayer(LayerDefinition l) =>
        new(l.Name, l.Color, l.IsDashed) { IsVisible = l.IsVisible, IsLocked = l.IsLocked };

    // ------------------------------------------------------------------
    // Part contours and transforms (nesting)
    // ------------------------------------------------------------------

    /// <summary>
    /// An entity that can stand as a part by itself: a closed contour or an outline text. Single
    /// line text only rides along inside a contour, and the sheet frames and labels of an earlier
    /// nesting (layer "Nesting") are not parts.
    /// </summary>
    private static bool IsPartCandidate(CadEntity e) =>
        e.Layer != "Nesting" && (e is CadText t ? t.IsOutlineFont : CadGeometryOps.IsClosed(e));

    /// <summary>The closed contour of a part as a polygon, or null when it has none (text, images).</summary>
    private static List<CadPoint>? PartFlat(CadEntity e)
    {
        if (e is CadText || !CadGeometryOps.IsClosed(e)) return null;
        var pts = CadBoolean2D.Flatten(e);
        return pts != null && pts.Count >= 3 ? pts : null;
    }

    /// <summary>
    /// Splits the nesting source into parts: each group is one part, each closed contour owns the
    /// contours and texts inside it.
    /// </summary>
    internal List<NestPart> BuildNestParts(List<CadEntity> src)
    {
        var parts = new List<NestPart>();
        HashSet<CadEntity> used = new HashSet<CadEntity>();
        foreach (var part in src.Where(e => e.GroupId != null).GroupBy(e => e.GroupId))
        {
            var np = new NestPart();
            np.Items.AddRange(part);
            foreach (var e in part) used.Add(e);
            parts.Add(np);
        }
        var cands = src.Where(e => !used.Contains(e) && IsPartCandidate(e)).ToList();
        // A contour that cannot be flattened falls back to its bounding rectangle for the
        // containment tests.
        var polys = cands.ToDictionary(e => e, e => PartFlat(e) ?? BoundsPoly(e));
        var owner = new List<CadEntity>();
        // Candidates are visited from largest to smallest area. This lets outer contours become
        // owners before the shapes nested inside them.
        foreach (var e in cands.OrderByDescending(e => Math.Abs(CadText.Area(polys[e]))))
        {
            // An entity joins the first owner whose contour contains all four of its bounds
            // corners and its centre. Otherwise it becomes a part of its own.
            var par = owner.FirstOrDefault(o => InsidePoly(polys[o], e));
            if (par == null)
            {
                owner.Add(e);
                var np = new NestPart();
                np.Items.Add(e);
                parts.Add(np);
            }
            else parts.First(p2 => p2.Items[0] == par).Items.Add(e);
            used.Add(e);
        }
        // A text is attached to a part only when its bounds centre lies inside an owner contour.
        // Texts outside every contour are never nested.
        foreach (var e in src.Where(e => e is CadText && !used.Contains(e)))
        {
            var par = owner.FirstOrDefault(o => PointInPoly(polys[o], new CadPoint((e.GetBounds().XMin + e.GetBounds().XMax) / 2,
                (e.GetBounds().YMin + e.GetBounds().YMax) / 2)));
            if (par != null) parts.First(p2 => p2.Items[0] == par).Items.Add(e);
        }
        foreach (var np in parts)
        {
            var ub = UnionBounds(np.Items);
            np.Cx = (ub.XMin + ub.XMax) / 2;
            np.Cy = (ub.YMin + ub.YMax) / 2;
            // Parts that contain text are kept in orientation 0 and unmirrored.
            np.HasText = np.Items.Any(e => e is CadText);
        }
        return parts;
    }

    /// <summary>Запасной контур детали — её ограничивающий прямоугольник.</summary>
    private static List<CadPoint> BoundsPoly(CadEntity e)
    {
        var b = e.GetBounds();
        return new List<CadPoint>
        {
            new(b.XMin, b.YMin), new(b.XMax, b.YMin), new(b.XMax, b.YMax), new(b.XMin, b.YMax)
        };
    }

    private static bool InsidePoly(List<CadPoint> poly, CadEntity e)
    {
        var b = e.GetBounds();
        var pts = new CadPoint[] {
            new(b.XMin, b.YMin), new(b.XMax, b.YMin), new(b.XMax, b.YMax), new(b.XMin, b.YMax),
            new((b.XMin + b.XMax) / 2, (b.YMin + b.YMax) / 2) };
        return pts.All(p => PointInPoly(poly, p));
    }

    private static bool PointInPoly(List<CadPoint> poly, CadPoint p)
    {
        bool inside = false;
        // This is an even-odd ray crossing test. A point exactly on an edge may be reported either
        // way.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
        }
        return inside;
    }

    private static (double XMin, double YMin, double XMax, double YMax) UnionBounds(IEnumerable<CadEntity> items)
    {
        // With no items the result is inverted, with min = MaxValue and max = MinValue. Callers
        // here always pass at least one item.
        double xmin = double.MaxValue, ymin = double.MaxValue, xmax = double.MinValue, ymax = double.MinValue;
        foreach (var e in items)
        {
            var b = e.GetBounds();
            xmin = Math.Min(xmin, b.XMin); ymin = Math.Min(ymin, b.YMin);
            xmax = Math.Max(xmax, b.XMax); ymax = Math.Max(ymax, b.YMax);
        }
        return (xmin, ymin, xmax, ymax);
    }

    /// <summary>
    /// Mirrors the entity in place about the line through <paramref name="a"/> and
    /// <paramref name="b"/>. Text and images keep reading the right way round: they move to the
    /// mirrored place. An axis-aligned rectangle becomes the box around its mirrored corners
    /// (exact for axes parallel to X or Y).
    /// </summary>
    public static void MirrorEntityAboutLine(CadEntity e, CadPoint a, CadPoint b)
    {
        double len = a.DistanceTo(b);
        if (len < 1e-12) return;
        double ux = (b.X - a.X) / len, uy = (b.Y - a.Y) / len;
        double lineAng = Math.Atan2(uy, ux);
        CadPoint M(CadPoint p)
        {
            double t = (p.X - a.X) * ux + (p.Y - a.Y) * uy;
            return new CadPoint(2 * (a.X + t * ux) - p.X, 2 * (a.Y + t * uy) - p.Y);
        }
        switch (e)
        {
            case CadLine l: l.Start = M(l.Start); l.End = M(l.End); break;
            case CadPolyline pl: for (int i = 0; i < pl.Points.Count; i++) pl.Points[i] = M(pl.Points[i]); break;
            case CadCurve cv: for (int i = 0; i < cv.ControlPoints.Count; i++) cv.ControlPoints[i] = M(cv.ControlPoints[i]); break;
            case CadCircle c: c.Center = M(c.Center); break;
            case CadArc arc:
                // A mirror turns the sweep round: the old end becomes the new start.
                double s = arc.StartAngle;
                arc.Center = M(arc.Center);
                arc.StartAngle = 2 * lineAng - arc.EndAngle;
                arc.EndAngle = 2 * lineAng - s;
                break;
            case CadEllipse el: el.Center = M(el.Center); el.Rotation = 2 * lineAng - el.Rotation; break;
            case CadRectangle r: SetBox(r, r.GetSnapPoints().Select(M)); break;
            case CadImage img:
                // The mirrored second corner starts the same footprint turned half round.
                img.Position = M(img.WorldCorners()[1]);
                img.Rotation = 2 * lineAng - img.Rotation + Math.PI;
                break;
            case CadPointEntity pe: pe.Position = M(pe.Position); break;
            default: MoveCentre(e, M); break;
        }
    }

    /// <summary>
    /// Turns the entity in place counter-clockwise about (<paramref name="cx"/>,
    /// <paramref name="cy"/>) by <paramref name="angle"/> (radians when <paramref name="radians"/>,
    /// else degrees). Text keeps its direction and moves with its centre; an axis-aligned rectangle
    /// becomes the box around its turned corners (exact for multiples of 90°).
    /// </summary>
    public static void RotateEntityAroundPoint(CadEntity e, double cx, double cy, double angle, bool radians)
    {
        double ang = radians ? angle : angle * Math.PI / 180;
        double c = Math.Cos(ang), s = Math.Sin(ang);
        CadPoint R(CadPoint p)
        {
            double dx = p.X - cx, dy = p.Y - cy;
            return new CadPoint(cx + dx * c - dy * s, cy + dx * s + dy * c);
        }
        switch (e)
        {
            case CadLine l: l.Start = R(l.Start); l.End = R(l.End); break;
            case CadPolyline pl: for (int i = 0; i < pl.Points.Count; i++) pl.Points[i] = R(pl.Points[i]); break;
            case CadCurve cv: for (int i = 0; i < cv.ControlPoints.Count; i++) cv.ControlPoints[i] = R(cv.ControlPoints[i]); break;
            case CadCircle ci: ci.Center = R(ci.Center); break;
            case CadArc arc: arc.Center = R(arc.Center); arc.StartAngle += ang; arc.EndAngle += ang; break;
            case CadEllipse el: el.Center = R(el.Center); el.Rotation += ang; break;
            case CadRectangle r: SetBox(r, r.GetSnapPoints().Select(R)); break;
            case CadImage img: img.Position = R(img.Position); img.Rotation += ang; break;
            case CadPointEntity pe: pe.Position = R(pe.Position); break;
            default: MoveCentre(e, R); break;
        }
    }

    /// <summary>Sets the rectangle to the box around <paramref name="corners"/>.</summary>
    private static void SetBox(CadRectangle r, IEnumerable<CadPoint> corners)
    {
        var pts = corners.ToList();
        r.Corner1 = new CadPoint(pts.Min(p => p.X), pts.Min(p => p.Y));
        r.Corner2 = new CadPoint(pts.Max(p => p.X), pts.Max(p => p.Y));
    }

    /// <summary>Moves the entity so that its bounds centre goes where <paramref name="map"/> takes it.</summary>
    private static void MoveCentre(CadEntity e, Func<CadPoint, CadPoint> map)
    {
        var b = e.GetBounds();
        var c = new CadPoint((b.XMin + b.XMax) / 2, (b.YMin + b.YMax) / 2);
        var to = map(c);
        e.Move(to.X - c.X, to.Y - c.Y);
    }

    /// <summary>
    /// Scales the entity about (<paramref name="bx"/>, <paramref name="by"/>) by
    /// <paramref name="fx"/> along X and <paramref name="fy"/> along Y (a negative factor mirrors).
    /// Returns the entity itself, scaled in place, or where its kind cannot hold the result a new
    /// entity with its base properties: a circle scaled unevenly becomes an ellipse, an arc or
    /// ellipse scaled unevenly a polyline. Text and images keep their direction: their size takes
    /// the Y and X factors and their centre moves to its scaled place.
    /// </summary>
    public static CadEntity ScaleEntityAboutPoint(CadEntity e, double bx, double by, double fx, double fy)
    {
        CadPoint S(CadPoint p) => new(bx + (p.X - bx) * fx, by + (p.Y - by) * fy);
        bool even = Math.Abs(Math.Abs(fx) - Math.Abs(fy)) < 1e-12;
        double f = Math.Abs(fx);
        // The direction an angle takes under the factors' signs (uniform size only).
        double A(double t) => Math.Atan2(Math.Sign(fy) * Math.Sin(t), Math.Sign(fx) * Math.Cos(t));
        switch (e)
        {
            case CadLine l: l.Start = S(l.Start); l.End = S(l.End); return e;
            case CadPolyline pl: for (int i = 0; i < pl.Points.Count; i++) pl.Points[i] = S(pl.Points[i]); return e;
            case CadCurve cv: for (int i = 0; i < cv.ControlPoints.Count; i++) cv.ControlPoints[i] = S(cv.ControlPoints[i]); return e;
            case CadPointEntity pe: pe.Position = S(pe.Position); return e;
            case CadRectangle r: SetBox(r, r.GetSnapPoints().Select(S)); return e;
            case CadDimension d:
                d.Start = S(d.Start); d.End = S(d.End);
                d.Offset *= Math.Sign(fx * fy) * Math.Sqrt(Math.Abs(fx * fy));
                return e;
            case CadCircle c when even: c.Center = S(c.Center); c.Radius *= f; return e;
            case CadCircle c: return WithBase(e, new CadEllipse(S(c.Center), c.Radius * f, c.Radius * Math.Abs(fy)));
            case CadArc arc when even:
                // A mirror turns the sweep round: the old end becomes the new start.
                double s0 = A(arc.StartAngle), s1 = A(arc.EndAngle);
                arc.Center = S(arc.Center); arc.Radius *= f;
                (arc.StartAngle, arc.EndAngle) = fx * fy < 0 ? (s1, s0) : (s0, s1);
                return e;
            case CadEllipse el when even: el.Center = S(el.Center); el.RadiusX *= f; el.RadiusY *= f; el.Rotation = A(el.Rotation); return e;
            case CadArc or CadEllipse:
                return WithBase(e, new CadPolyline(CadBoolean2D.Flatten(e)!.Select(S), e is CadEllipse));
            case CadText or CadImage:
                var b = e.GetBounds();
                var to = S(new CadPoint((b.XMin + b.XMax) / 2, (b.YMin + b.YMax) / 2));
                if (e is CadText t) { t.Height *= Math.Abs(fy); t.LetterSpacing *= Math.Abs(fy); t.ArcRadius *= Math.Abs(fy); }
                else if (e is CadImage img) { img.Width *= f; img.Height *= Math.Abs(fy); }
                MoveCentre(e, _ => to);
                return e;
            default: MoveCentre(e, S); return e;
        }
    }

    /// <summary>
    /// <paramref name="to"/> with the base properties of <paramref name="from"/> (layer, plane,
    /// group, Z, depth, direction, visibility) and its <see cref="CadEntity.PersistentId"/>, so
    /// that it can stand in its place.
    /// </summary>
    private static CadEntity WithBase(CadEntity from, CadEntity to)
    {
        to.PersistentId = from.PersistentId;
        to.Layer = from.Layer; to.IsVisible = from.IsVisible; to.IsSelected = from.IsSelected;
        to.GroupId = from.GroupId; to.PlaneId = from.PlaneId; to.Z = from.Z; to.Depth = from.Depth; to.IsReversed = from.IsReversed;
        return to;
    }

    // ------------------------------------------------------------------
    // Curve array (ArrayCrv)
    // ------------------------------------------------------------------

    /// <summary>
    /// Arc lengths along <paramref name="path"/> where the copies sit: <see cref="CurveArrayOptions.Count"/>
    /// copies spread evenly from StartOffset to the length less EndOffset, or one every Spacing mm
    /// from StartOffset on. On a closed path used whole the last copy does not fall back onto the
    /// first.
    /// </summary>
    public static List<double> CurveArrayStations(CadCurvePath path, CurveArrayOptions o)
    {
        double s0 = o.StartOffset, s1 = path.TotalLength - o.EndOffset;
        var list = new List<double>();
        if (s1 < s0) return list;
        bool closedWhole = path.IsClosed && s1 - s0 >= path.TotalLength - 1e-9;
        if (o.UseSpacing)
        {
            if (o.Spacing <= 0) return list;
            for (int i = 0; s0 + i * o.Spacing < (closedWhole ? s1 - 1e-9 : s1 + 1e-9); i++) list.Add(s0 + i * o.Spacing);
        }
        else
        {
            int n = Math.Max(1, o.Count), gaps = closedWhole ? n : n - 1;
            for (int i = 0; i < n; i++) list.Add(gaps > 0 ? s0 + (s1 - s0) * i / gaps : s0);
        }
        return list;
    }

    /// <summary>
    /// Point, unit tangent and normal of the array at station <paramref name="s"/>: Reverse walks
    /// the path from its far end back, and the normal is the tangent's left side (right side with
    /// FlipNormal).
    /// </summary>
    private static (CadPoint P, CadPoint T, CadPoint N) CurveArrayFrame(CadCurvePath path, CurveArrayOptions o, double s)
    {
        var (p, t) = path.Evaluate(o.Reverse ? path.TotalLength - s : s);
        if (o.Reverse) t = new CadPoint(-t.X, -t.Y);
        return (p, t, o.FlipNormal ? new CadPoint(t.Y, -t.X) : new CadPoint(-t.Y, t.X));
    }

    /// <summary>
    /// The copies of <paramref name="motif"/> along <paramref name="path"/>, its point
    /// <paramref name="basePt"/> on each station shifted NormalOffset along the normal.
    /// RigidMotif: each copy is the motif mirrored across its base line with FlipNormal, turned by
    /// ExtraRotationDeg and, with AlignToTangent, to the tangent (rectangles become polylines so
    /// that they can turn). FlowCharacter: the motif's outlines, turned by ExtraRotationDeg and
    /// sampled every FlowStep mm, are bent along the path as polylines: a point x along and y
    /// across the base point lands x further along the path and y out along its normal there.
    /// Copies keep the motif's layer and plane with their own identity; a grouped motif gives one
    /// new group per copy.
    /// </summary>
    public static List<CadEntity> BuildCurveArray(IReadOnlyList<CadEntity> motif, CadPoint basePt, CadCurvePath path, CurveArrayOptions o)
    {
        var result = new List<CadEntity>();
        double rot = o.ExtraRotationDeg * Math.PI / 180;
        foreach (double s in CurveArrayStations(path, o))
        {
            var (p, t, n) = CurveArrayFrame(path, o, s);
            var groups = new Dictionary<Guid, Guid>();
            foreach (var src in motif)
            {
                var copies = new List<CadEntity>();
                if (o.Mode == CurveArrayMode.FlowCharacter) copies.AddRange(FlowCopies(src, basePt, path, o, s, rot));
                else
                {
                    var c = src is CadRectangle r ? new CadPolyline(r.GetSnapPoints(), true) : src.Clone();
                    c.Move(-basePt.X, -basePt.Y);
                    if (o.FlipNormal) MirrorEntityAboutLine(c, default, new CadPoint(1, 0));
                    double ang = rot + (o.AlignToTangent ? Math.Atan2(t.Y, t.X) : 0);
                    if (ang != 0) RotateEntityAroundPoint(c, 0, 0, ang, true);
                    c.Move(p.X + n.X * o.NormalOffset, p.Y + n.Y * o.NormalOffset);
                    copies.Add(c);
                }
                foreach (var c in copies)
                {
                    WithBase(src, c).IsSelected = false;
                    c.PersistentId = Guid.NewGuid();
                    if (src.GroupId is Guid g) c.GroupId = groups.TryGetValue(g, out var ng) ? ng : groups[g] = Guid.NewGuid();
                    result.Add(c);
                }
            }
        }
        return result;
    }

    /// <summary>The motif entity's outlines bent along the path for the copy at station <paramref name="s"/>.</summary>
    private static IEnumerable<CadEntity> FlowCopies(CadEntity src, CadPoint basePt, CadCurvePath path, CurveArrayOptions o, double s, double rot)
    {
        double cr = Math.Cos(rot), sr = Math.Sin(rot);
        CadPoint Bend(CadPoint q)
        {
            double dx = q.X - basePt.X, dy = q.Y - basePt.Y;
            double y = dx * sr + dy * cr + o.NormalOffset;
            var (p, _, n) = CurveArrayFrame(path, o, s + dx * cr - dy * sr);
            return new CadPoint(p.X + n.X * y, p.Y + n.Y * y);
        }
        var chains = src is CadText tx ? tx.GetWorldStrokes().Select(c => (c, tx.IsOutlineFont))
            : CadBoolean2D.Flatten(src) is { } flat ? [(flat, src.IsClosedShape())] : [];
        foreach (var (chain, closed) in chains)
        {
            var pts = closed ? chain.Append(chain[0]).ToList() : chain;
            var bent = new List<CadPoint> { Bend(pts[0]) };
            for (int i = 1; i < pts.Count; i++)
            {
                CadPoint a = pts[i - 1], b = pts[i];
                int steps = Math.Max(1, (int)Math.Ceiling(a.DistanceTo(b) / o.FlowStep));
                for (int k = 1; k <= steps; k++)
                    bent.Add(Bend(new CadPoint(a.X + (b.X - a.X) * k / steps, a.Y + (b.Y - a.Y) * k / steps)));
            }
            if (closed) bent.RemoveAt(bent.Count - 1);
            yield return new CadPolyline(bent, closed);
        }
    }
}
