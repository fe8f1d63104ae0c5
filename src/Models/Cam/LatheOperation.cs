namespace CncController.Models.Cam;

/// <summary>
/// Base of the lathe operations: the tool, the profile, the clearances, the lead-in/lead-out and
/// the machining region that every operation shares. X values are radii.
/// </summary>
public abstract class LatheOperation
{
    /// <summary>Display name of the operation kind.</summary>
    public abstract string TypeName { get; }

    public string Name { get; set; } = "";

    /// <summary>Disabled operations stay in the project but are not generated.</summary>
    public bool IsEnabled { get; set; } = true;

    public LatheToolDefinition Tool { get; set; } = new();

    /// <summary>Profile the operation works on; null for operations that need none.</summary>
    public LatheContour? Contour { get; set; }

    /// <summary>Radial clearance above the stock for rapids (mm).</summary>
    public double SafeX { get; set; } = 2.0;

    /// <summary>Axial clearance in front of <see cref="StockFaceZ"/> for rapids (mm).</summary>
    public double SafeZ { get; set; } = 2.0;

    /// <summary>Z of the free end face of the stock.</summary>
    public double StockFaceZ { get; set; }

    /// <summary>Off: the CAM path is nose-compensated; Left/Right: the finishing path is the
    /// programmed contour under G41/G42.</summary>
    public TnrcMode NoseCompensation { get; set; }

    public LatheApproachMode ApproachMode { get; set; }
    /// <summary>Lead-in direction, degrees from +Z towards +X.</summary>
    public double ApproachAngle { get; set; } = 45;
    /// <summary>Lead-in length (mm); 0 = no lead-in.</summary>
    public double ApproachLength { get; set; }
    /// <summary>Lead-in feed; 0 = the cutting feed.</summary>
    public double ApproachFeed { get; set; }
    /// <summary>Lead-out direction, degrees from +Z towards +X.</summary>
    public double RetractAngle { get; set; } = 45;
    /// <summary>Lead-out length (mm); 0 = no lead-out.</summary>
    public double RetractLength { get; set; }
    /// <summary>Lead-out feed; 0 = the cutting feed.</summary>
    public double RetractFeed { get; set; }

    /// <summary>Feed mode of this operation; null = the tool's.</summary>
    public LatheFeedMode? FeedModeOverride { get; set; }

    /// <summary>When set, roughing and finishing stay inside the X (radius) / Z region.</summary>
    public bool UseRegion { get; set; }
    public double RegionXMin { get; set; }
    public double RegionXMax { get; set; }
    public double RegionZMin { get; set; }
    public double RegionZMax { get; set; }

    /// <summary>Feed mode in force: the override, else the tool's.</summary>
    public LatheFeedMode EffectiveFeedMode => FeedModeOverride ?? Tool.FeedMode;

    /// <summary>Cutting feed in the effective mode (mm/rev or mm/min).</summary>
    public double EffectiveFeed => EffectiveFeedMode == LatheFeedMode.PerRevolution ? Tool.FeedRate : Tool.FeedRateMmMin;
}
