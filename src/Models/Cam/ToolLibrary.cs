using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CncController.Models.Cam
{
    public enum ToolType
    {
        EndMill,
        VBit,
        BallEnd,
        Tap
    }

    /// <summary>Szerszám: egyenes maró, V-hegyű, gömbvégű vagy menetfúró.</summary>
    public sealed class ToolDefinition
    {
        public int Number { get; set; } = 1;
        public string Name { get; set; } = "Maró";
        public ToolType Type { get; set; } = ToolType.EndMill;
        public double Diameter { get; set; } = 6.0;        // mm
        public double FluteCount { get; set; } = 2;

        /// <summary>Maró-élhossz (mm).</summary>
        public double FluteLength { get; set; } = 20.0;

        /// <summary>V-hegyű szerszám csúcsszöge (fok).</summary>
        public double VBitAngle { get; set; } = 0.0;

        /// <summary>Menetfúrónál a menetemelkedés (mm).</summary>
        public double ThreadPitch { get; set; } = 1.0;

        /// <summary>Menet szabvány-jele (pl. "M6×1" vagy "1/4-20 UNC").</summary>
        public string ThreadStandard { get; set; } = "";

        /// <summary>true = jobbmenet, false = balmenet.</summary>
        public bool IsRightHandThread { get; set; } = true;

        /// <summary>Orsófordulat (RPM).</summary>
        public double SpindleSpeed { get; set; } = 12000.0;

        /// <summary>Előtolás (mm/min).</summary>
        public double FeedRate { get; set; } = 600.0;

        /// <summary>Fogásvételi (merülő) előtolás (mm/min).</summary>
        public double PlungeRate { get; set; } = 200.0;

        /// <summary>Fogásmélység fogásonként (mm).</summary>
        public double DepthPerPass { get; set; } = 2.0;

        /// <summary>Oldalirányú fogásátfedés (mm).</summary>
        public double StepOver { get; set; } = 3.0;

        /// <summary>
        /// Computed from Diameter on every read, so it always follows the current diameter.
        /// </summary>
        public double Radius => Diameter / 2.0;

        /// <summary>
        /// Excluded from JSON because it is derived from VBitAngle. It converts half the included
        /// angle to radians, for example 90° gives 45° or about 0.785 rad. A zero or negative angle
        /// gives 0.
        /// </summary>
        [JsonIgnore]
        public double VBitHalfAngleRad => VBitAngle > 0 ? VBitAngle / 2.0 * Math.PI / 180.0 : 0.0;

        /// <summary>V-hegyű szerszám sugara adott mélységben (mm).</summary>
        public double VBitRadiusAtDepth(double depth)
        {
            // The negated form also catches NaN, so a missing, zero, negative or NaN angle treats
            // the tool as a straight cutter of full radius at any depth.
            if (!(VBitAngle > 0))
                return Radius;
            // The cone widens linearly with depth. For example, a 90° bit at 2 mm depth gives 2 ×
            // tan 45° = 2 mm. The result is capped at Radius, and a negative depth gives a
            // negative value.
            return Math.Min(depth * Math.Tan(VBitHalfAngleRad), Radius);
        }

        /// <summary>
        /// Every settable property is copied, so a property added later must also be added here or
        /// it silently falls back to its default in the copy. All fields are value types or
        /// immutable strings, so the copy shares no mutable state.
        /// </summary>
        public ToolDefinition Clone() => new ToolDefinition
        {
            Number = Number,
            Name = Name,
            Type = Type,
            Diameter = Diameter,
            FluteCount = FluteCount,
            FluteLength = FluteLength,
            VBitAngle = VBitAngle,
            ThreadPitch = ThreadPitch,
            ThreadStandard = ThreadStandard,
            IsRightHandThread = IsRightHandThread,
            SpindleSpeed = SpindleSpeed,
            FeedRate = FeedRate,
            PlungeRate = PlungeRate,
            DepthPerPass = DepthPerPass,
            StepOver = StepOver
        };

        /// <summary>
        /// The diameter uses default number formatting, for example "T1 Maró Ø6mm". Note that this
        /// formatting follows the current culture's decimal separator.
        /// </summary>
        public override string ToString() => $"T{Number} {Name} Ø{Diameter}mm";
    }
}

namespace CncController.Models.Cam
{
    /// <summary>
    /// CAM tool library: mill and lathe tools, read from
    /// %AppData%\CncController\toollibrary.json beside the tool table; one instance.
    /// </summary>
    public sealed class ToolLibrary
    {
        private static ToolLibrary? _instance;

        public static ToolLibrary Instance => _instance ??= Load();

        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CncController", "toollibrary.json");

        public List<ToolDefinition> MillTools { get; set; } = new() { new ToolDefinition() };
        /// <summary>By default one lathe tool of each type a lathe operation picks, each at its own number.</summary>
        public List<LatheToolDefinition> LatheTools { get; set; } = new()
        {
            new LatheToolDefinition(),
            new LatheToolDefinition { Number = 2, Name = "Menetkés", Type = LatheToolType.Threading, NoseRadius = 0.1, NoseAngle = 60 },
            new LatheToolDefinition { Number = 3, Name = "Beszúrókés", Type = LatheToolType.Grooving, NoseRadius = 0.2, NoseAngle = 90, Width = 3 },
            new LatheToolDefinition { Number = 4, Name = "Fúró", Type = LatheToolType.Drilling },
            new LatheToolDefinition { Number = 5, Name = "Furatkés", Type = LatheToolType.Boring, Orientation = ToolOrientation.P4 },
        };

        /// <summary>Linear (gang) lathe tooling: every lathe tool is shown at its own offset.</summary>
        public bool LinearLatheMagazine { get; set; }

        /// <summary>A missing or unreadable file gives the default library.</summary>
        public static ToolLibrary Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<ToolLibrary>(File.ReadAllText(FilePath)) ?? new();
            }
            catch { }
            return new ToolLibrary();
        }
    }
}
