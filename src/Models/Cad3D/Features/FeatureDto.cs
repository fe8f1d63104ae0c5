/*
 * Flat copy of a feature node for the project file. From copies each collection and array out of
 * the node, and ToNode builds a fresh node back, so the two share no mutable collections. ToNode
 * treats a null collection, as a deserialiser may leave it, as empty.
 */
namespace CncController.Models.Cad3D.Features;

/// <summary>A feature node as the project file stores it.</summary>
public sealed class FeatureDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public FeatureType Type { get; set; }
    public Dictionary<string, double> Params { get; set; } = new();
    public Dictionary<int, double> EdgeValues { get; set; } = new();
    public Dictionary<int, string> EdgeProfiles { get; set; } = new();
    public List<int> Indices { get; set; } = new();
    public List<Guid> SourceIds { get; set; } = new();
    public List<Guid> Inputs { get; set; } = new();
    public List<double[]> Polylines { get; set; } = new();
    public double[]? Plane { get; set; }
    public bool IsSuppressed { get; set; }
    public string? FilePath { get; set; }

    /// <summary>
    /// The Polylines and Plane arrays are cloned one by one, since the list constructor alone would
    /// copy only the array references.
    /// </summary>
    public static FeatureDto From(FeatureNode n) => new()
    {
        Id = n.Id, Name = n.Name, Type = n.Type,
        Params = new(n.Params), EdgeValues = new(n.EdgeValues), EdgeProfiles = new(n.EdgeProfiles),
        Indices = new(n.Indices), SourceIds = new(n.SourceIds), Inputs = new(n.Inputs),
        Polylines = n.Polylines.Select(l => (double[])l.Clone()).ToList(), Plane = (double[]?)n.Plane?.Clone(),
        IsSuppressed = n.IsSuppressed, FilePath = n.FilePath,
    };

    public FeatureNode ToNode()
    {
        var n = new FeatureNode
        {
            Id = Id, Name = Name, Type = Type, Indices = new(Indices ?? []), SourceIds = new(SourceIds ?? []),
            Inputs = new(Inputs ?? []), Polylines = (Polylines ?? []).Select(l => (double[])l.Clone()).ToList(),
            IsSuppressed = IsSuppressed, FilePath = FilePath,
        };
        // The plane is handed to SetPlane rather than set in the initializer; a null Plane is
        // passed on as it is.
        n.SetPlane(Plane);
        // The dictionaries are copied entry by entry into the ones the new node already holds,
        // rather than assigned; a null dictionary from the file adds nothing.
        foreach (var (k, v) in Params ?? []) n.Params[k] = v;
        foreach (var (k, v) in EdgeValues ?? []) n.EdgeValues[k] = v;
        foreach (var (k, v) in EdgeProfiles ?? []) n.EdgeProfiles[k] = v;
        return n;
    }
}
