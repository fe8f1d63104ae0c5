using System.Text.Json.Serialization;

namespace CncController.Models.Cam;

/// <summary>Esztergaszerszám: lapka, tartó és forgácsolási adatok.</summary>
public sealed class LatheToolDefinition
{
    public int Number { get; set; } = 1;
    public string Name { get; set; } = "Külső kés";
    public LatheToolType Type { get; set; } = LatheToolType.Turning;

    /// <summary>Csúcsrádiusz (mm).</summary>
    public double NoseRadius { get; set; } = 0.4;
    /// <summary>Lapka csúcsszöge (fok).</summary>
    public double NoseAngle { get; set; } = 55;
    /// <summary>Tartó ISO orientációja.</summary>
    public ToolOrientation Orientation { get; set; } = ToolOrientation.P3;
    /// <summary>Lapka csúcsának iránya, ha eltér a tartóétól; null = a tartót követi.</summary>
    public ToolOrientation? InsertOrientation { get; set; }
    /// <summary>Lapka elforgatása a csúcs körül (fok).</summary>
    public double InsertRotationDeg { get; set; }
    /// <summary>Beszúrókés szélessége (mm).</summary>
    public double Width { get; set; }
    public bool IsLeftHand { get; set; }
    public bool IsRearToolPost { get; set; }
    public SpindleDirection SpindleDir { get; set; } = SpindleDirection.M3;

    /// <summary>Szerszámtest átmérője és hossza (mm); 0 = nincs megadva.</summary>
    public double HolderDiameter { get; set; }
    public double HolderLength { get; set; }
    /// <summary>Befogó szár átmérője (mm); 0 = mint a szerszámtest.</summary>
    public double ShankDiameter { get; set; }
    /// <summary>Lapka élhossza és beírt köre (mm); 0 = nincs megadva.</summary>
    public double CuttingEdgeLength { get; set; }
    public double InscribedCircle { get; set; }

    /// <summary>Fordulatszám (RPM) G97 módban.</summary>
    public double SpindleSpeed { get; set; } = 1000;
    /// <summary>Előtolás (mm/ford).</summary>
    public double FeedRate { get; set; } = 0.15;
    /// <summary>Előtolás (mm/min).</summary>
    public double FeedRateMmMin { get; set; } = 150;
    public LatheFeedMode FeedMode { get; set; } = LatheFeedMode.PerRevolution;
    /// <summary>Állandó felületi sebesség (G96).</summary>
    public bool UseCss { get; set; }
    /// <summary>Felületi sebesség (m/min).</summary>
    public double SurfaceSpeed { get; set; } = 150;
    /// <summary>Fordulatszám felső korlát CSS módban (G50).</summary>
    public double MaxSpindleSpeed { get; set; } = 3000;

    /// <summary>Lapkakatalógus-korlátok; 0 = nincs.</summary>
    public double MaxDepthOfCut { get; set; }
    public double MinFeedPerRev { get; set; }
    public double MaxFeedPerRev { get; set; }
    public double MinSurfaceSpeed { get; set; }
    public double MaxSurfaceSpeed { get; set; }

    /// <summary>Orientation the CAM uses: the insert's when set, else the holder's.</summary>
    [JsonIgnore]
    public ToolOrientation CamInsertOrientation => InsertOrientation ?? Orientation;
}
