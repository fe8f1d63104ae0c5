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
        FeatureType.Extrude or FeatureType.ExtrudeCut => [("Z0", 0), ("DX", 0), ("DY", 0), ("DZ", 10)],
        FeatureType.Hole => [("D", 5), ("Depth", 10)],
        FeatureType.Fillet => [("R", 1), ("All", 1)],
        FeatureType.Chamfer => [("D", 1), ("All", 1)],
        FeatureType.Shell => [("T", 1)],
        FeatureType.Draft => [("Angle", 3)],
        FeatureType.Rib => [("T", 2)],
        FeatureType.EdgeFlange => [("L", 10), ("T", 1)],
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
