using System.IO;
using System.Text.Json;
using CncController.Models;
using CncController.Models.Cad;

namespace CncController.ViewModels;

/// <summary>
/// The project document (.dcncdp or .cncproj; also the auto-saved last session): the 2D
/// drawing with its layers, the G-code text, the machine mode, the CAM operations of the mode,
/// the active post-processor, a CAM view thumbnail and the 3D feature model. Stored as JSON.
/// </summary>
public sealed partial class CncProject
{
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    public bool IsLatheMode { get; set; }
    public bool IsDiameterMode { get; set; }
    public string GcodeText { get; set; } = string.Empty;
    public List<EntityDto> Entities { get; set; } = new();
    public List<LayerDto> Layers { get; set; } = new();
    /// <summary>Name of the active layer when saved; null = none.</summary>
    public string? ActiveLayer { get; set; }
    public List<LatheOpDto> LatheOperations { get; set; } = new();
    public List<MillOpDto> MillOperations { get; set; } = new();
    /// <summary>The rotary CAM panel's operation (without its STL); null = none.</summary>
    public MillOpDto? RotaryOperation { get; set; }
    public string PostProcessorName { get; set; } = string.Empty;
    /// <summary>CAM view snapshot, PNG bytes in base64; null = none.</summary>
    public string? ThumbnailPng { get; set; }

    /// <summary>Snapshot of the drawing, the G-code and the mode (operations are set by the caller).</summary>
    public static CncProject FromState(IEnumerable<CadEntity> entities, string? gcodeText, bool isLatheMode,
        bool isDiameterMode, IEnumerable<LayerDefinition> layers, string? activeLayer) => new()
    {
        Entities = entities.Select(EntityDto.From).ToList(),
        GcodeText = gcodeText ?? string.Empty,
        IsLatheMode = isLatheMode,
        IsDiameterMode = isDiameterMode,
        Layers = layers.Select(LayerDto.From).ToList(),
        ActiveLayer = activeLayer,
    };

    /// <summary>The drawing's entities, rebuilt with their saved identities (CAM operations find
    /// their geometry by <see cref="CadEntity.PersistentId"/>). Unknown kinds are skipped.</summary>
    public List<CadEntity> ToEntities() =>
        Entities.Select(d => d.ToEntity()).Where(e => e != null).Select(e => e!).ToList();

    /// <summary>Writes the project to <paramref name="path"/>; errors reach the caller.</summary>
    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, _json));

    /// <summary>Reads a project file; a file holding JSON null gives an empty project.</summary>
    public static CncProject Load(string path) =>
        JsonSerializer.Deserialize<CncProject>(File.ReadAllText(path), _json) ?? new CncProject();

    /// <summary>A layer as saved in the project.</summary>
    public sealed class LayerDto
    {
        public string Name { get; set; } = "0";
        public string Color { get; set; } = "#89B4FA";
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public bool IsDashed { get; set; }

        public static LayerDto From(LayerDefinition l) =>
            new() { Name = l.Name, Color = l.Color, IsVisible = l.IsVisible, IsLocked = l.IsLocked, IsDashed = l.IsDashed };

        public LayerDefinition ToLayer() =>
            new(Name, Color, IsDashed) { IsVisible = IsVisible, IsLocked = IsLocked };
    }

    /// <summary>
    /// A drawing element as saved in the project: its kind (the class name without "Cad"), the
    /// base properties and the geometry. <see cref="Points"/> holds the defining points (line
    /// start/end, rectangle corners, centre or position, polyline/curve points); the other fields
    /// are used by the kinds that have them.
    /// </summary>
    public sealed class EntityDto
    {
        public string Kind { get; set; } = string.Empty;
        public Guid PersistentId { get; set; }
        public string Layer { get; set; } = "0";
        public bool IsVisible { get; set; } = true;
        public Guid? GroupId { get; set; }
        public Guid PlaneId { get; set; }
        public double Z { get; set; }
        public double Depth { get; set; }
        public bool IsReversed { get; set; }

        public List<CadPoint> Points { get; set; } = new();
        public double Radius { get; set; }
        public double RadiusY { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public double Rotation { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>Polyline/curve: closed; text: outline font.</summary>
        public bool IsClosed { get; set; }
        public int Subdivisions { get; set; }
        public string? Text { get; set; }

        public static EntityDto From(CadEntity e)
        {
            var d = new EntityDto
            {
                Kind = e.GetType().Name.Replace("Cad", ""),
                PersistentId = e.PersistentId, Layer = e.Layer, IsVisible = e.IsVisible, GroupId = e.GroupId,
                PlaneId = e.PlaneId, Z = e.Z, Depth = e.Depth, IsReversed = e.IsReversed,
            };
            switch (e)
            {
                case CadLine l: d.Points = [l.Start, l.End]; break;
                case CadRectangle r: d.Points = [r.Corner1, r.Corner2]; break;
                case CadCircle c: d.Points = [c.Center]; d.Radius = c.Radius; break;
                case CadArc a: d.Points = [a.Center]; d.Radius = a.Radius; d.StartAngle = a.StartAngle; d.EndAngle = a.EndAngle; break;
                case CadEllipse el: d.Points = [el.Center]; d.Radius = el.RadiusX; d.RadiusY = el.RadiusY; d.Rotation = el.Rotation; break;
                case CadPolyline p: d.Points = p.Points.ToList(); d.IsClosed = p.IsClosed; break;
                case CadCurve cu: d.Points = cu.ControlPoints.ToList(); d.IsClosed = cu.IsClosed; d.Subdivisions = cu.Subdivisions; break;
                case CadPointEntity pt: d.Points = [pt.Position]; break;
                case CadText t:
                    d.Points = [t.Position]; d.Text = t.Text; d.Height = t.Height; d.IsClosed = t.IsOutlineFont;
                    d.Width = t.LetterSpacing; d.Radius = t.ArcRadius; break;
                case CadImage im: d.Points = [im.Position]; d.Width = im.Width; d.Height = im.Height; d.Rotation = im.Rotation; break;
            }
            return d;
        }

        public CadEntity? ToEntity()
        {
            CadPoint P(int i) => i < Points.Count ? Points[i] : default;
            CadEntity? e = Kind switch
            {
                "Line" => new CadLine(P(0), P(1)),
                "Rectangle" => new CadRectangle(P(0), P(1)),
                "Circle" => new CadCircle(P(0), Radius),
                "Arc" => new CadArc(P(0), Radius, StartAngle, EndAngle),
                "Ellipse" => new CadEllipse(P(0), Radius, RadiusY, Rotation),
                "Polyline" => new CadPolyline(Points, IsClosed),
                "Curve" => new CadCurve(Points, IsClosed) { Subdivisions = Subdivisions },
                "PointEntity" => new CadPointEntity(P(0)),
                "Text" => new CadText(P(0), Text ?? string.Empty, Height) { IsOutlineFont = IsClosed, LetterSpacing = Width, ArcRadius = Radius },
                "Image" => new CadImage(P(0), Width, Height, Rotation),
                _ => null,
            };
            if (e == null) return null;
            e.PersistentId = PersistentId == Guid.Empty ? e.PersistentId : PersistentId;
            e.Layer = Layer; e.IsVisible = IsVisible; e.GroupId = GroupId; e.PlaneId = PlaneId;
            e.Z = Z; e.Depth = Depth; e.IsReversed = IsReversed;
            return e;
        }
    }
}
