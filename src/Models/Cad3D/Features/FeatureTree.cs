namespace CncController.Models.Cad3D.Features;

/// <summary>
/// The 3D feature tree: the features in history order, which of them gives the result, and
/// from which node on the solids must be built again. Building the solids is the kernel's part
/// (FeatureTree.Kernel.cs).
/// </summary>
public sealed partial class FeatureTree
{
    private readonly List<FeatureNode> _nodes = new();

    /// <summary>Index of the first node whose solid is out of date; the node count when none is.</summary>
    private int _dirtyFrom;

    /// <summary>The features in history order.</summary>
    public IReadOnlyList<FeatureNode> Nodes => _nodes;

    public bool IsEmpty => _nodes.Count == 0;

    /// <summary>The node shown and exported as the result; null = the last leaf.</summary>
    public Guid? ResultNodeId { get; set; }

    /// <summary>Error of the last build of the whole tree; null when it built.</summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Adds a feature of <paramref name="type"/> with its default parameters, right after the node
    /// <paramref name="after"/> or, when that is null or unknown, at the end.
    /// <paramref name="inputs"/> are the nodes it works on.
    /// </summary>
    public FeatureNode Add(FeatureType type, Guid? after, IEnumerable<Guid> inputs)
    {
        var node = new FeatureNode
        {
            Type = type,
            Name = $"{type} {_nodes.Count(n => n.Type == type) + 1}",
            Inputs = inputs.ToList(),
        };
        foreach (var (k, v) in Defaults(type)) node.Params[k] = v;
        int i = after is Guid a ? IndexOf(a) : -1;
        int at = i >= 0 ? i + 1 : _nodes.Count;
        _nodes.Insert(at, node);
        MarkDirty(at);
        return node;
    }

    /// <summary>Default parameters of a new feature (lengths in mm, angles in degrees).</summary>
    private static (string, double)[] Defaults(FeatureType type) => type switch
    {
        FeatureType.Extrude or FeatureType.ExtrudeCut => [("Z0", 0), ("DX", 0), ("DY", 0), ("DZ", 10), ("Draft", 0)],
        FeatureType.Hole => [("D", 5), ("Depth", 10), ("CBoreD", 0), ("CBoreDepth", 0), ("CSinkD", 0), ("CSinkAngle", 90), ("X", 0), ("Y", 0)],
        FeatureType.Fillet => [("R", 1), ("All", 1)],
        FeatureType.Chamfer => [("D", 1), ("All", 1)],
        FeatureType.Shell => [("T", 1)],
        FeatureType.Draft => [("Angle", 3)],
        FeatureType.Rib => [("T", 2)],
        FeatureType.EdgeFlange => [("L", 10), ("T", 1)],
        FeatureType.Box => [("DX", 20), ("DY", 20), ("DZ", 20)],
        FeatureType.Cylinder => [("R", 10), ("H", 20)],
        FeatureType.Sphere => [("R", 10)],
        FeatureType.Cone => [("R1", 10), ("R2", 0), ("H", 20)],
        FeatureType.Torus => [("R1", 20), ("R2", 5)],
        FeatureType.Ellipsoid => [("RX", 20), ("RY", 10), ("RZ", 5)],
        FeatureType.Pyramid => [("N", 4), ("R", 10), ("R2", 0), ("H", 20)],
        FeatureType.Plane => [("DX", 20), ("DY", 20), ("T", 0)],
        FeatureType.Revolve => [("PX", 0), ("PY", 0), ("PZ", 0), ("DX", 0), ("DY", 1), ("DZ", 0), ("Angle", 360)],
        FeatureType.Loft => [("Step", 10), ("Solid", 1), ("Ruled", 0)],
        FeatureType.Emboss => [("DZ", 1)],
        FeatureType.EmbossCut => [("DZ", -1)],
        FeatureType.ToPoint or FeatureType.ExtrudeSrfToPoint => [("PX", 0), ("PY", 0), ("PZ", 20)],
        FeatureType.Pipe => [("R", 2), ("RI", 0)],
        FeatureType.Slab => [("W", 5), ("H", 10)],
        FeatureType.Translate => [("DX", 10), ("DY", 0), ("DZ", 0)],
        FeatureType.Rotate => [("PX", 0), ("PY", 0), ("PZ", 0), ("AX", 0), ("AY", 0), ("AZ", 1), ("Angle", 90)],
        FeatureType.Scale => [("S", 2)],
        FeatureType.Mirror => [("PX", 0), ("PY", 0), ("PZ", 0), ("NX", 1), ("NY", 0), ("NZ", 0)],
        FeatureType.LinearPattern => [("N", 3), ("DX", 20), ("DY", 0), ("DZ", 0), ("N2", 1), ("DX2", 0), ("DY2", 20), ("DZ2", 0)],
        FeatureType.CircularPattern => [("N", 6), ("PX", 0), ("PY", 0), ("PZ", 0), ("AX", 0), ("AY", 0), ("AZ", 1), ("Angle", 360)],
        FeatureType.PlanarSrf => [("T", 0)],
        FeatureType.RailRevolve => [("AX", 0), ("AY", 0), ("AZ", 1)],
        FeatureType.PtGrid => [("Control", 0)],
        FeatureType.OffsetSrf => [("D", 1)],
        FeatureType.ExtrudeSrf => [("D", 5), ("Draft", 0)],
        FeatureType.Thicken => [("T", 1)],
        _ => [],
    };

    public FeatureNode? Find(Guid id) => _nodes.FirstOrDefault(n => n.Id == id);

    /// <summary>The last node of the history, or null for an empty tree.</summary>
    public FeatureNode? Tail() => _nodes.LastOrDefault();

    /// <summary>
    /// Removes the node; nodes that used it as input no longer do, and the result falls back to
    /// the last leaf when it was this node. False when the id is unknown.
    /// </summary>
    public bool Remove(Guid id)
    {
        int i = IndexOf(id);
        if (i < 0) return false;
        _nodes.RemoveAt(i);
        foreach (var n in _nodes) n.Inputs.Remove(id);
        if (ResultNodeId == id) ResultNodeId = null;
        MarkDirty(i);
        return true;
    }

    /// <summary>
    /// The separate bodies: active (not suppressed) nodes that no active node takes as input, in
    /// history order.
    /// </summary>
    public List<FeatureNode> Leaves()
    {
        var active = _nodes.Where(n => !n.IsSuppressed).ToList();
        var used = active.SelectMany(n => n.Inputs).ToHashSet();
        return active.Where(n => !used.Contains(n.Id)).ToList();
    }

    /// <summary>The body a cut works on: the last leaf before <paramref name="cut"/>; null when there is none.</summary>
    public Guid? FindCutTarget(FeatureNode cut)
    {
        int at = _nodes.IndexOf(cut);
        if (at < 0) at = _nodes.Count;
        return Leaves().LastOrDefault(n => n != cut && _nodes.IndexOf(n) < at)?.Id;
    }

    /// <summary>Makes <paramref name="node"/> work on <paramref name="target"/> and moves it right after it.</summary>
    public void InsertAfter(FeatureNode node, FeatureNode target)
    {
        int from = _nodes.IndexOf(node);
        if (from < 0 || IndexOf(target.Id) < 0 || ReferenceEquals(node, target)) return;
        node.Inputs = [target.Id];
        _nodes.RemoveAt(from);
        int at = _nodes.IndexOf(target) + 1;
        _nodes.Insert(at, node);
        MarkDirty(Math.Min(from, at));
    }

    /// <summary>
    /// Moves the node one place earlier (<paramref name="step"/> -1) or later (+1) in the history.
    /// False at either end, for an unknown id, or when the later of the two takes the earlier as
    /// input (a feature stays after the bodies it works on).
    /// </summary>
    public bool Move(Guid id, int step)
    {
        int i = IndexOf(id), j = i + step;
        if (i < 0 || j < 0 || j >= _nodes.Count) return false;
        int lo = Math.Min(i, j), hi = Math.Max(i, j);
        if (_nodes[hi].Inputs.Contains(_nodes[lo].Id)) return false;
        (_nodes[i], _nodes[j]) = (_nodes[j], _nodes[i]);
        MarkDirty(lo);
        return true;
    }

    /// <summary>Marks the node and everything after it as needing a new build.</summary>
    public void InvalidateFrom(Guid id)
    {
        int i = IndexOf(id);
        if (i >= 0) MarkDirty(i);
    }

    public List<FeatureDto> ToDtos() => _nodes.Select(FeatureDto.From).ToList();

    /// <summary>Replaces the tree with the stored nodes; an unknown result id is dropped. Nothing is built yet.</summary>
    public void LoadDtos(IEnumerable<FeatureDto> dtos, Guid? resultId)
    {
        _nodes.Clear();
        _nodes.AddRange(dtos.Select(d => d.ToNode()));
        ResultNodeId = resultId is Guid r && Find(r) != null ? r : null;
        LastError = null;
        _dirtyFrom = 0;
    }

    private int IndexOf(Guid id) => _nodes.FindIndex(n => n.Id == id);

    private void MarkDirty(int index) => _dirtyFrom = Math.Min(_dirtyFrom, index);
}
