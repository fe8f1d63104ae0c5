using System.Text.Json.Serialization;

namespace CncController.Models.Cam;

/// <summary>Lathe tool: insert, holder and cutting data.</summary>
public sealed class LatheToolDefinition
{
    public int Number { get; set; } = 1;
    public string Name { get; set; } = "Külső kés";
    public LatheToolType Type { get; set; } = LatheToolType.Turning;

    /// <summary>Nose radius (mm).</summary>
    public double NoseRadius { get; set; } = 0.4;
    /// <summary>Insert nose angle (degrees).</summary>
    public double NoseAngle { get; set; } = 55;
    /// <summary>ISO orientation of the holder.</summary>
    public ToolOrientation Orientation { get; set; } = ToolOrientation.P3;
    /// <summary>Orientation of the insert tip when it differs from the holder's; null = as the holder.</summary>
    public ToolOrientation? InsertOrientation { get; set; }
    /// <summary>Rotation of the insert about its tip (degrees).</summary>
    public double InsertRotationDeg { get; set; }
    /// <summary>Width of a grooving insert (mm).</summary>
    public double Width { get; set; }
    public bool IsLeftHand { get; set; }
    public bool IsRearToolPost { get; set; }
    public SpindleDirection SpindleDir { get; set; } = SpindleDirection.M3;

    /// <summary>Holder diameter and length (mm); 0 = not given.</summary>
    public double HolderDiameter { get; set; }
    public double HolderLength { get; set; }
    /// <summary>Shank diameter (mm); 0 = as the holder.</summary>
    public double ShankDiameter { get; set; }
    /// <summary>Insert cutting edge length and inscribed circle (mm); 0 = not given.</summary>
    public double CuttingEdgeLength { get; set; }
    public double InscribedCircle { get; set; }

    /// <summary>Spindle speed (RPM) in G97 mode.</summary>
    public double SpindleSpeed { get; set; } = 1000;
    /// <summary>Feed (mm/rev).</summary>
    public double FeedRate { get; set; } = 0.15;
    /// <summary>Feed (mm/min).</summary>
    public double FeedRateMmMin { get; set; } = 150;
    public LatheFeedMode FeedMode { get; set; } = LatheFeedMode.PerRevolution;
    /// <summary>Constant surface speed (G96).</summary>
    public bool UseCss { get; set; }
    /// <summary>Surface speed (m/min).</summary>
    public double SurfaceSpeed { get; set; } = 150;
    /// <summary>Spindle speed limit in CSS mode (G50).</summary>
    public double MaxSpindleSpeed { get; set; } = 3000;

    /// <summary>Insert catalogue limits; 0 = none.</summary>
    public double MaxDepthOfCut { get; set; }
    public double MinFeedPerRev { get; set; }
    public double MaxFeedPerRev { get; set; }
    public double MinSurfaceSpeed { get; set; }
    public double MaxSurfaceSpeed { get; set; }

    /// <summary>Copy of the tool; every member is a value or a string, so nothing is shared.</summary>
    public LatheToolDefinition Clone() => (LatheToolDefinition)MemberwiseClone();

    /// <summary>Orientation the CAM uses: the insert's when set, else the holder's.</summary>
    [JsonIgnore]
    public ToolOrientation CamInsertOrientation => InsertOrientation ?? Orientation;
}
