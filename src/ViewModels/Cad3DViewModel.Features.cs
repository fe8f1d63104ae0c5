using System.IO;
using CncController.Localization;
using CncController.Models.Cad;
using CncController.Models.Cad3D;
using CncController.Models.Cad3D.Features;
using CncController.Models.Cam;

namespace CncController.ViewModels;

/// <summary>
/// The feature commands: primitives, features from the selected CAD curves, holes, booleans,
/// modifiers, surfaces, import and reordering. Each adds its node to the tree as the sketch pull
/// does (<see cref="OnSketchPulled"/>) and leaves the building to <see cref="AfterAdd"/>.
/// </summary>
public sealed partial class Cad3DViewModel
{
    /// <summary>The command parameter (a <see cref="FeatureType"/> name) as a feature type.</summary>
    private static FeatureType? TypeOf(object? p) => Enum.TryParse(p?.ToString(), out FeatureType t) ? t : null;

    /// <summary>The body a new feature works on: the selected one, else the last body before <paramref name="node"/>.</summary>
    private FeatureNode? TargetOf(FeatureNode node)
        => Selected?.Node is { } s && s != node ? s : Tree.FindCutTarget(node) is Guid id ? Tree.Find(id) : null;

    /// <summary>A primitive of the given type on the work plane.</summary>
    private void AddPrimitive(object? p)
    {
        if (TypeOf(p) is not { } type) return;
        var node = Tree.Add(type, null, Array.Empty<Guid>());
        node.SetPlane(WorkPlane ?? WorldFrame);
        AfterAdd(node);
    }

    /// <summary>
    /// The selected CAD curves that lie on the plane of the first of them, in selection order, as
    /// flat u,v pairs: closed outlines without the repeated first point, open curves sampled, and
    /// (for a point grid) the selected points as one list.
    /// </summary>
    private List<(Guid Id, double[] Pts, bool Closed)> SelectedCurves(out double[] frame, bool points = false)
    {
        var list = new List<(Guid, double[], bool)>();
        var first = _cad.Selection.FirstOrDefault(e => e is not CadImage);
        frame = first == null ? WorldFrame : FrameOf(first);
        if (first == null) return list;
        var on = _cad.Selection.Where(e => e.PlaneId == first.PlaneId && e is not CadImage).ToList();
        if (points)
        {
            var pts = on.OfType<CadPointEntity>().SelectMany(e => new[] { e.Position.X, e.Position.Y }).ToArray();
            if (pts.Length > 0) list.Add((Guid.Empty, pts, false));
            return list;
        }
        foreach (var e in on)
        {
            if (e is CadText) continue;
            bool closed = CadGeometryOps.IsClosed(e, 0.001);
            double[]? pts = closed
                ? CadBoolean2D.Flatten(e) is { Count: >= 3 } l ? l.SelectMany(q => new[] { q.X, q.Y }).ToArray() : null
                : FlattenOpen(e);
            if (pts != null) list.Add((e.PersistentId, pts, closed));
        }
        return list;
    }

    /// <summary>A node of <paramref name="type"/> made from the curves, on their plane, with the curves' entities as sources.</summary>
    private FeatureNode AddFromCurves(FeatureType type, IEnumerable<(Guid Id, double[] Pts, bool Closed)> curves, double[] frame)
    {
        var c = curves.ToList();
        var node = Tree.Add(type, null, Array.Empty<Guid>());
        node.Polylines = c.Select(x => (double[])x.Pts.Clone()).ToList();
        node.SetPlane(frame);
        node.SourceIds = c.Select(x => x.Id).Where(id => id != Guid.Empty).ToList();
        return node;
    }

    /// <summary>Closed curves, the largest first: the outline and then its holes.</summary>
    private static IEnumerable<(Guid Id, double[] Pts, bool Closed)> Outlines(List<(Guid Id, double[] Pts, bool Closed)> c)
        => c.Where(x => x.Closed).OrderByDescending(x => Math.Abs(Area(x.Pts)));

    /// <summary>
    /// Extrudes the selected closed outlines (the largest is the outline, the others its holes);
    /// a cut goes downwards into the selected (or last) body, right after it.
    /// </summary>
    private void ExtrudeSelection(bool cut)
    {
        var loops = Outlines(SelectedCurves(out var frame)).ToList();
        if (loops.Count == 0) return;
        var node = AddFromCurves(cut ? FeatureType.ExtrudeCut : FeatureType.Extrude, loops, frame);
        if (cut)
        {
            node.Params["DZ"] = -node.P("DZ", 10);
            if (TargetOf(node) is not { } target)
            {
                Tree.Remove(node.Id);
                Status = Loc.Get("Ui_3DVazlatNincsTest");
                return;
            }
            InsertAfter(node, target);
        }
        AfterAdd(node);
    }

    /// <summary>
    /// A feature from the selected curves, by their kinds: revolve (closed outline + holes), sweep
    /// (open paths first, then the closed profiles), loft (closed sections in selection order,
    /// at Z0..Zn = n·Step), to-point (closed), pipe and slab (open), planar surface (closed) and the
    /// other surfaces from every curve in selection order.
    /// </summary>
    private void CurveFeature(FeatureType type)
    {
        var all = SelectedCurves(out var frame, type == FeatureType.PtGrid);
        var curves = type switch
        {
            FeatureType.Revolve or FeatureType.ToPoint or FeatureType.PlanarSrf => Outlines(all).ToList(),
            FeatureType.Sweep => all.Where(x => !x.Closed).Concat(all.Where(x => x.Closed)).ToList(),
            FeatureType.Loft => all.Where(x => x.Closed).ToList(),
            FeatureType.Pipe or FeatureType.Slab => all.Where(x => !x.Closed).ToList(),
            _ => all,
        };
        int min = type switch
        {
            FeatureType.Loft or FeatureType.EdgeSrf or FeatureType.RailRevolve => 2,
            FeatureType.Sweep2 => 3,
            _ => 1,
        };
        if (curves.Count < min || (type == FeatureType.Sweep && (curves[0].Closed || !curves[^1].Closed))) return;
        var node = AddFromCurves(type, curves, frame);
        if (type == FeatureType.Loft)
            for (int i = 0; i < curves.Count; i++)
                node.Params["Z" + i] = i * node.P("Step", 10);
        AfterAdd(node);
    }

    /// <summary>
    /// The selected outline text's letters raised on their plane and joined to the selected (or
    /// last) body, or, as an engraving, cut into it.
    /// </summary>
    private void Emboss(bool cut)
    {
        var texts = _cad.Selection.OfType<CadText>().Where(t => t.IsOutlineFont).ToList();
        var loops = texts.SelectMany(t => t.GetWorldStrokes())
            .Where(s => s.Count >= 3)
            .Select(s => (Id: Guid.Empty, Pts: s.SelectMany(q => new[] { q.X, q.Y }).ToArray(), Closed: true))
            .ToList();
        if (loops.Count == 0) return;
        var node = AddFromCurves(cut ? FeatureType.EmbossCut : FeatureType.Emboss, loops, FrameOf(texts[0]));
        node.SourceIds = texts.Select(t => t.PersistentId).ToList();
        node.Name = Loc.Get(cut ? "Ui_3DVesetNev" : "Ui_3DDomborNev");
        var target = TargetOf(node);
        if (cut && target == null)
        {
            Tree.Remove(node.Id);
            Status = Loc.Get("Ui_3DVazlatNincsTest");
            return;
        }
        if (target != null) InsertAfter(node, target);
        AfterAdd(node);
    }

    /// <summary>A hole at the middle of the work plane into the selected (or last) body, right after it.</summary>
    private void AddHole()
    {
        var node = Tree.Add(FeatureType.Hole, null, Array.Empty<Guid>());
        node.SetPlane(WorkPlane ?? WorldFrame);
        if (TargetOf(node) is not { } target)
        {
            Tree.Remove(node.Id);
            return;
        }
        InsertAfter(node, target);
        AfterAdd(node);
    }

    /// <summary>A boolean of A = the selected (or last but one) free body and B = the last free body.</summary>
    private void AddBoolean(object? p)
    {
        var leaves = Tree.Leaves();
        if (TypeOf(p) is not { } type || leaves.Count < 2) return;
        var b = leaves[^1];
        var a = Selected?.Node is { } s && s != b && leaves.Contains(s) ? s : leaves[^2];
        AfterAdd(Tree.Add(type, null, [a.Id, b.Id]));
    }

    /// <summary>
    /// A modifier (fillet, chamfer, shell, move, pattern, offset, …) of the selected (or last)
    /// body, placed right after it.
    /// </summary>
    private void AddModifier(object? p)
    {
        if (TypeOf(p) is not { } type) return;
        var input = Selected?.Node ?? Tree.Leaves().LastOrDefault();
        if (input == null) return;
        AfterAdd(Tree.Add(type, input.Id, [input.Id]));
    }

    /// <summary>
    /// A surface feature: made from the selected curves, or, for offset, face extrusions and
    /// thickening, a modifier of the selected (or last) body.
    /// </summary>
    private void AddSurface(object? p)
    {
        if (TypeOf(p) is not { } type) return;
        if (type is FeatureType.OffsetSrf or FeatureType.ExtrudeSrf or FeatureType.ExtrudeSrfToPoint or FeatureType.Thicken)
            AddModifier(p);
        else
            CurveFeature(type);
    }

    /// <summary>
    /// Rib/boss: the closed sketch loops on the work plane extruded up to a face of the selected
    /// (or last) body, which is then picked in the 3D view.
    /// </summary>
    private void AddBoss()
    {
        if (SketchLoops.Count == 0) return;
        var node = Tree.Add(FeatureType.Rib, null, Array.Empty<Guid>());
        node.Polylines = SketchLoops.OrderByDescending(l => Math.Abs(Area(l))).Select(l => (double[])l.Clone()).ToList();
        node.SetPlane(WorkPlane ?? WorldFrame);
        if (TargetOf(node) is not { } target)
        {
            Tree.Remove(node.Id);
            Status = Loc.Get("Ui_3DVazlatNincsTest");
            return;
        }
        InsertAfter(node, target);
        AfterAdd(node);
    }

    /// <summary>Moves the selected feature one place earlier or later in the history.</summary>
    private void MoveSelected(int step)
    {
        if (Tree.Move(Selected!.Node.Id, step)) AfterEdit();
    }

    /// <summary>
    /// Loads a STEP / IGES / BREP / STL file as a feature. The file is read as a mesh first, so a
    /// file that cannot be loaded adds nothing; while the tree has no built result the view shows
    /// that mesh.
    /// </summary>
    private void Import()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = Loc.Get("Ui_3DImport"),
            Filter = OcctBridge.ExtendFileFilter(Loc.Get("Cs_STLFajlokStlstlMindenFajl")),
            CheckFileExists = true,
        };
        if (dlg.ShowDialog() != true) return;
        StlModel mesh;
        try
        {
            mesh = OcctBridge.LoadMeshFile(dlg.FileName);
        }
        catch (Exception ex)
        {
            Status = Loc.Format("Cs_NemSikerultBetolteniAzSTLtn", ex.Message);
            return;
        }
        var node = Tree.Add(FeatureType.Import, null, Array.Empty<Guid>());
        node.Name = Path.GetFileNameWithoutExtension(dlg.FileName);
        node.FilePath = dlg.FileName;
        AfterAdd(node);
        if (Tree.ResultBounds() == null) MeshGenerated?.Invoke(mesh);
    }
}
