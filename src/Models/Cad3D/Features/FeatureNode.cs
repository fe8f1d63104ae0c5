using System.Globalization;

namespace CncController.Models.Cad3D.Features;

/// <summary>
/// One feature of the 3D feature tree: its kind, named numeric parameters, the picked edge or face
/// indices with per-edge overrides, and the error the kernel gave when it was last built.
/// </summary>
public sealed class FeatureNode
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public FeatureType Type { get; init; }

    /// <summary>Named numeric parameters (e.g. DZ, All).</summary>
    public Dictionary<string, double> Params { get; } = new();

    /// <summary>Per-edge value overriding the feature-wide one, by edge index.</summary>
    public Dictionary<int, double> EdgeValues { get; } = new();

    /// <summary>Per-edge radius profile of a fillet ("u:R; u:R …"), by edge index.</summary>
    public Dictionary<int, string> EdgeProfiles { get; } = new();

    /// <summary>Picked edge or face indices.</summary>
    public List<int> Indices { get; set; } = new();

    /// <summary>Ids of the 2D entities the feature was made from.</summary>
    public List<Guid> SourceIds { get; set; } = new();

    /// <summary>Ids of the nodes whose solids this feature works on (cut target, modified body).</summary>
    public List<Guid> Inputs { get; set; } = new();

    /// <summary>Sketch loops (flat u,v pairs in <see cref="Plane"/>); the first is the outline, the rest holes.</summary>
    public List<double[]> Polylines { get; set; } = new();

    /// <summary>Sketch plane frame of <see cref="Polylines"/> (see SketchPlane.Frame); null = world XY.</summary>
    public double[]? Plane { get; private set; }

    /// <summary>Stores a copy of the sketch plane frame.</summary>
    public void SetPlane(double[]? frame) => Plane = (double[]?)frame?.Clone();

    public bool IsSuppressed { get; set; }

    /// <summary>The file an <see cref="FeatureType.Import"/> feature loads.</summary>
    public string? FilePath { get; set; }

    /// <summary>Kernel error of the last build; null when the feature built.</summary>
    public string? Error { get; set; }

    /// <summary>Fillet/chamfer on every edge: the "All" switch, on unless set to 0.</summary>
    public bool AllEdges => P("All", 1) != 0;

    /// <summary>The named parameter, or <paramref name="def"/> when the node has none.</summary>
    public double P(string name, double def) => Params.TryGetValue(name, out var v) ? v : def;

    /// <summary>
    /// Parses an edge radius profile: u:R pairs separated by ';', u = 0..1 along the edge, R &gt; 0,
    /// e.g. "0:2; 0.5:6; 1:2". Returns the points ordered by u, or null when the text is not such a
    /// profile of at least 2 points.
    /// </summary>
    public static List<(double U, double R)>? ParseProfile(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var points = new List<(double U, double R)>();
        foreach (string part in text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] ur = part.Split(':');
            if (ur.Length != 2
                || !double.TryParse(ur[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double u)
                || !double.TryParse(ur[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double r)
                || u < 0 || u > 1 || r <= 0)
                return null;
            points.Add((u, r));
        }
        return points.Count >= 2 ? points.OrderBy(p => p.U).ToList() : null;
    }
}
