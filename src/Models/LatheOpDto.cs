/*
 * Converts lathe operations to and from a flat property bag for project files. FromOp copies the
 * tool, the shared safety, approach and region settings, and the contour, then uses a type switch
 * to fill only that operation kind's fields and record a Type tag. ToOp rebuilds the tool and
 * contour, creates the operation named by the tag, and then writes the shared settings onto it.
 * The tag strings in the two switches must match exactly, and slots are shared between kinds, so
 * one field such as DepthOfCut or SpringPasses carries different operations' values.
 */
using System.Collections.Generic;
using CncController.Models.Cam;
namespace CncController.Models
{
    /// <summary>
    /// Serializable snapshot of a LatheOperation for project save/restore.
    ///
    /// Captures the tool definition (including insert geometry, holder
    /// geometry, max spindle speed and max depth of cut) and every
    /// safety/approach setting so that a project reload reproduces the
    /// same operation the user configured.
    /// </summary>
    public sealed class LatheOpDto
    {
        // ── Common ─────────────────────────────────────────────────────────
        public string     Type      { get; set; } = "";
        public string     Name      { get; set; } = "";
        /// <summary>
        /// A newly constructed DTO starts enabled; FromOp overwrites this with the operation's own
        /// flag.
        /// </summary>
        public bool       IsEnabled { get; set; } = true;

        // Tool — identity + position
        public int        ToolNumber  { get; set; }
        public string     ToolName    { get; set; } = "";
        public LatheToolType ToolType { get; set; }
        public double     NoseRadius  { get; set; }
        public double     NoseAngle   { get; set; }
        public ToolOrientation Orientation { get; set; }
        /// <summary>
        /// Nullable so that an unset insert orientation round-trips as null rather than as the
        /// enum's default value.
        /// </summary>
        public ToolOrientation? ToolInsertOrientation { get; set; }
        public double     ToolInsertRotationDeg { get; set; }
        public double     ToolWidth   { get; set; }
        public bool       IsLeftHand  { get; set; }
        public bool       IsRearToolPost { get; set; }
        /// <summary>
        /// A newly constructed DTO starts at M3; FromOp and ToOp copy the tool's own value over it.
        /// </summary>
        public SpindleDirection ToolSpindleDir { get; set; } = SpindleDirection.M3;

        // Tool — holder/body geometry
        public double     ToolHolderDiameter { get; set; }
        public double     ToolHolderLength   { get; set; }

        // Tool — insert library geometry
        public double     ToolShankDiameter      { get; set; }
        public double     ToolCuttingEdgeLength  { get; set; }
        public double     ToolInscribedCircle    { get; set; }

        // Tool — machine settings
        public double     ToolSpindleSpeed  { get; set; }
        public double     ToolFeedRate      { get; set; }
        /// <summary>
        /// Stored beside ToolFeedRate rather than derived from it; both are copied as separate
        /// values in each direction.
        /// </summary>
        public double     ToolFeedRateMmMin { get; set; }
        public LatheFeedMode ToolFeedMode { get; set; }
        public bool       ToolUseCss        { get; set; }
        public double     ToolSurfaceSpeed  { get; set; }

        // Tool — per-tool spindle and feed clamps
        public double     ToolMaxSpindleSpeed { get; set; }
        public double     ToolMaxDepthOfCut   { get; set; }
        public double     ToolMinFeedPerRev   { get; set; }
        public double     ToolMaxFeedPerRev   { get; set; }
        public double     ToolMinSurfaceSpeed { get; set; }
        public double     ToolMaxSurfaceSpeed { get; set; }

        // Op — safety + anti-collision
        public double     SafeX             { get; set; }
        public double     SafeZ             { get; set; }
        public double     StockFaceZ        { get; set; }
        public TnrcMode   NoseCompensation  { get; set; }

        // Op — approach / retract
        public LatheApproachMode ApproachMode  { get; set; }
        public double     ApproachAngle        { get; set; }
        public double     ApproachLength       { get; set; }
        public double     ApproachFeed         { get; set; }
        public double     RetractAngle         { get; set; }
        public double     RetractLength        { get; set; }
        public double     RetractFeed          { get; set; }
        /// <summary>
        /// Belongs to the operation rather than the tool: FromOp reads op.FeedModeOverride and ToOp
        /// writes it back last, keeping null as null.
        /// </summary>
        public LatheFeedMode? FeedModeOverride { get; set; }

        // Op — region
        public bool       UseRegion   { get; set; }
        public double     RegionXMin  { get; set; }
        public double     RegionXMax  { get; set; }
        public double     RegionZMin  { get; set; }
        public double     RegionZMax  { get; set; }

        // Geometry source entity indices
        public List<int>  SourceEntityIndices { get; set; } = new();

        // Contour
        public double       StockRadius { get; set; }
        public double       StockLength { get; set; }
        public bool         ContourClosed { get; set; }
        /// <summary>
        /// Each entry is a two-element array; ToOp skips any entry with fewer than two values.
        /// </summary>
        public List<double[]> ContourPoints { get; set; } = new();   // [z, x]

        // ── Roughing ───────────────────────────────────────────────────────
        public double     DepthOfCut       { get; set; }
        public double     FinishAllowance  { get; set; }
        public LatheRoughingStrategy Strategy { get; set; }
        /// <summary>
        /// Written and read only under the Roughing and Finishing tags; other kinds leave it at the
        /// enum default.
        /// </summary>
        public ValleyCompensationAlgorithm ValleyAlgorithm { get; set; }

        // ── Finishing (also used by BoringFinishing) ──────────────────────
        public int        SpringPasses     { get; set; }

        // ── Threading ──────────────────────────────────────────────────────
        public double     Pitch            { get; set; }
        public double     ThreadDepth      { get; set; }
        public double     StartZ           { get; set; }
        public double     EndZ             { get; set; }
        public double     MajorDiameter    { get; set; }
        public int        NumberOfPasses   { get; set; }
        public double     ThreadAngle      { get; set; }
        public double     ThreadFirstCut   { get; set; }
        public bool       IsInternal       { get; set; }
        /// <summary>
        /// Written and read only under the Threading tag, like the other threading fields.
        /// </summary>
        public double     Taper            { get; set; }

        // ── Grooving ───────────────────────────────────────────────────────
        public double     GrooveZ          { get; set; }
        /// <summary>
        /// Shared only between Grooving writes and reads; other kinds leave it at 0.
        /// </summary>
        public double     TargetDiameter   { get; set; }
        public double     GrooveWidth      { get; set; }
        /// <summary>
        /// Shared slot: Grooving, Drilling and GroovePlunge all store their peck depth here.
        /// </summary>
        public double     PeckDepth        { get; set; }

        // ── Facing ────────────────────────────────────────────────────────
        public double     FromDiameter     { get; set; }
        public double     ToDiameter       { get; set; }
        /// <summary>
        /// Shared slot written by both Facing and Drilling.
        /// </summary>
        public double     TotalDepth       { get; set; }
        public double     DepthPerPass     { get; set; }

        // ── Drilling ──────────────────────────────────────────────────────
        public double     DrillDiameter    { get; set; }
        // (reuses TotalDepth, PeckDepth from above)
        public double     TapPeckDepth     { get; set; }

        // ── Boring ────────────────────────────────────────────────────────
        public double     BoreDiameter     { get; set; }
        /// <summary>
        /// Read for Roughing, BoringRoughing and GrooveZigzag, despite sitting under the boring
        /// heading.
        /// </summary>
        public bool       WithFinish       { get; set; }

        // ── Groove plunge ─────────────────────────────────────────────────
        public double     StepOver         { get; set; }

        // ── Serialization ─────────────────────────────────────────────────

        public static LatheOpDto FromOp(LatheOperation op)
        {
            // Fills the fields common to every operation kind; Type stays empty here and is set
            // only by the switch below.
            var dto = new LatheOpDto
            {
                Name      = op.Name,
                IsEnabled = op.IsEnabled,

                ToolNumber  = op.Tool.Number,
                ToolName    = op.Tool.Name,
                ToolType    = op.Tool.Type,
                NoseRadius  = op.Tool.NoseRadius,
                NoseAngle   = op.Tool.NoseAngle,
                Orientation = op.Tool.Orientation,
                ToolWidth   = op.Tool.Width,
                ToolInsertOrientation = op.Tool.InsertOrientation,
                ToolInsertRotationDeg = op.Tool.InsertRotationDeg,
                IsLeftHand  = op.Tool.IsLeftHand,
                IsRearToolPost = op.Tool.IsRearToolPost,
                ToolHolderDiameter = op.Tool.HolderDiameter,
                ToolHolderLength   = op.Tool.HolderLength,
                ToolShankDiameter      = op.Tool.ShankDiameter,
                ToolCuttingEdgeLength  = op.Tool.CuttingEdgeLength,
                ToolInscribedCircle    = op.Tool.InscribedCircle,
                ToolSpindleDir     = op.Tool.SpindleDir,
                ToolSpindleSpeed = op.Tool.SpindleSpeed,
                ToolFeedRate     = op.Tool.FeedRate,
                ToolFeedRateMmMin = op.Tool.FeedRateMmMin,
                ToolFeedMode = op.Tool.FeedMode,
                FeedModeOverride = op.FeedModeOverride,
                ToolUseCss       = op.Tool.UseCss,
                ToolSurfaceSpeed = op.Tool.SurfaceSpeed,
                ToolMaxSpindleSpeed = op.Tool.MaxSpindleSpeed,
                ToolMaxDepthOfCut   = op.Tool.MaxDepthOfCut,
                ToolMinFeedPerRev   = op.Tool.MinFeedPerRev,
                ToolMaxFeedPerRev   = op.Tool.MaxFeedPerRev,
                ToolMinSurfaceSpeed = op.Tool.MinSurfaceSpeed,
                ToolMaxSurfaceSpeed = op.Tool.MaxSurfaceSpeed,

                SafeX = op.SafeX,
                SafeZ = op.SafeZ,
                StockFaceZ = op.StockFaceZ,
                NoseCompensation = op.NoseCompensation,

                ApproachMode = op.ApproachMode,
                ApproachAngle = op.ApproachAngle,
                ApproachLength = op.ApproachLength,
                ApproachFeed = op.ApproachFeed,
                RetractAngle = op.RetractAngle,
                RetractLength = op.RetractLength,
                RetractFeed = op.RetractFeed,
                UseRegion = op.UseRegion,
                RegionXMin = op.RegionXMin,
                RegionXMax = op.RegionXMax,
                RegionZMin = op.RegionZMin,
                RegionZMax = op.RegionZMax,
            };

            // With no contour, the contour fields keep their defaults and ContourPoints stays
            // empty, which ToOp turns back into a null contour. A contour with zero points also
            // reloads as null, and its stock radius and length are then lost.
            if (op.Contour != null)
            {
                dto.StockRadius  = op.Contour.StockRadius;
                dto.StockLength  = op.Contour.StockLength;
                dto.ContourClosed = op.Contour.IsClosed;
                // Each point becomes a new [Z, X] array, so the DTO holds no reference into the
                // operation's point list.
                foreach (var p in op.Contour.Points)
                    dto.ContourPoints.Add(new[] { p.Z, p.X });
            }

            // Cases are tested top to bottom and the first matching type pattern wins, so a class
            // deriving from an earlier-listed one would be saved under the earlier tag. An
            // operation matching no case keeps Type empty, and ToOp then returns null for it.
            switch (op)
            {
                case LatheRoughingOperation r:
                    // Each tag here must equal a key of the switch in ToOp, or the saved operation
                    // cannot be rebuilt.
                    dto.Type = "Roughing";
                    dto.DepthOfCut      = r.DepthOfCut;
                    dto.FinishAllowance = r.FinishAllowance;
                    dto.Strategy        = r.Strategy;
                    // Roughing stores WithFinish, while Finishing below does not; a reloaded
                    // Finishing operation never gets this flag from the DTO.
                    dto.WithFinish      = r.WithFinish;
                    dto.ValleyAlgorithm = r.ValleyAlgorithm;
                    break;
                case LatheFinishingOperation f:
                    dto.Type          = "Finishing";
                    dto.SpringPasses  = f.SpringPasses;
                    // Finishing also writes ValleyAlgorithm, so the slot holds the finishing
                    // algorithm when Type is Finishing.
                    dto.ValleyAlgorithm = f.ValleyAlgorithm;
                    break;
                case LatheThreadingOperation t:
                    dto.Type           = "Threading";
                    dto.Pitch          = t.Pitch;
                    dto.ThreadDepth    = t.ThreadDepth;
                    dto.StartZ         = t.StartZ;
                    dto.EndZ           = t.EndZ;
                    dto.MajorDiameter  = t.MajorDiameter;
                    dto.NumberOfPasses = t.NumberOfPasses;
                    dto.ThreadAngle    = t.ThreadAngle;
                    // Threading stores its spring passes in the same slot that Finishing,
                    // BoringFinishing and GrooveContourFinish use.
                    dto.SpringPasses   = t.SpringPasses;
                    dto.ThreadFirstCut = t.ThreadFirstCut;
                    dto.IsInternal     = t.IsInternal;
                    dto.Taper          = t.Taper;
                    break;
                case LatheGroovingOperation g:
                    dto.Type            = "Grooving";
                    // GrooveZ and GrooveWidth are only written and read under this tag.
                    dto.GrooveZ         = g.GrooveZ;
                    dto.TargetDiameter  = g.TargetDiameter;
                    dto.GrooveWidth     = g.GrooveWidth;
                    dto.PeckDepth       = g.PeckDepth;
                    break;
                case LatheFacingOperation fc:
                    dto.Type          = "Facing";
                    dto.FromDiameter  = fc.FromDiameter;
                    dto.ToDiameter    = fc.ToDiameter;
                    dto.TotalDepth    = fc.TotalDepth;
                    dto.DepthPerPass  = fc.DepthPerPass;
                    break;
                case LatheDrillingOperation d:
                    dto.Type          = "Drilling";
                    dto.DrillDiameter = d.DrillDiameter;
                    // Drilling reuses TotalDepth and PeckDepth, the slots that Facing and Grooving
                    // also write.
                    dto.TotalDepth    = d.TotalDepth;
                    dto.PeckDepth     = d.PeckDepth;
                    dto.TapPeckDepth  = d.TapPeckDepth;
                    break;
                case LatheBoringRoughingOperation br:
                    dto.Type           = "BoringRoughing";
                    dto.BoreDiameter   = br.BoreDiameter;
                    // BoringRoughing writes the same roughing fields as Roughing except
                    // ValleyAlgorithm, which stays at its default and is not read back for this
                    // tag.
                    dto.DepthOfCut     = br.DepthOfCut;
                    dto.FinishAllowance = br.FinishAllowance;
                    dto.Strategy       = br.Strategy;
                    dto.WithFinish     = br.WithFinish;
                    break;
                case LatheBoringFinishingOperation bf:
                    dto.Type           = "BoringFinishing";
                    dto.BoreDiameter   = bf.BoreDiameter;
                    dto.SpringPasses   = bf.SpringPasses;
                    break;
                case LatheGrooveZigzagOperation gz:
                    dto.Type            = "GrooveZigzag";
                    // GrooveZigzag fills the roughing slots but not Strategy, and ToOp does not
                    // restore a Strategy for it.
                    dto.DepthOfCut      = gz.DepthOfCut;
                    dto.FinishAllowance = gz.FinishAllowance;
                    dto.WithFinish      = gz.WithFinish;
                    break;
                case LatheGrooveContourFinishOperation gcf:
                    dto.Type            = "GrooveContourFinish";
                    dto.SpringPasses    = gcf.SpringPasses;
                    break;
                case LatheGroovePlungeOperation gp:
                    dto.Type            = "GroovePlunge";
                    dto.PeckDepth       = gp.PeckDepth;
                    // StepOver is only read back for the GroovePlunge tag.
                    dto.StepOver        = gp.StepOver;
                    dto.FinishAllowance = gp.FinishAllowance;
                    break;
                case LatheGrooveUnidirectionalOperation gu:
                    dto.Type            = "GrooveUnidirectional";
                    dto.DepthOfCut      = gu.DepthOfCut;
                    dto.FinishAllowance = gu.FinishAllowance;
                    break;
            }

            // Fields that do not belong to the matched kind remain at their defaults; for example,
            // a Facing DTO has Pitch 0 and SpringPasses 0.
            return dto;
        }

        /// <summary>
        /// Returns null when Type is empty or not one of the twelve tags; the tool and contour
        /// already built are then discarded.
        /// </summary>
        public LatheOperation? ToOp()
        {
            // A new tool definition is made on every call, so each rebuilt operation owns a
            // separate tool object.
            var tool = new LatheToolDefinition
            {
                Number = ToolNumber, Name = ToolName, Type = ToolType,
                NoseRadius = NoseRadius, NoseAngle = NoseAngle,
                Orientation = Orientation,
                InsertOrientation = ToolInsertOrientation,
                InsertRotationDeg = ToolInsertRotationDeg,
                Width = ToolWidth, IsLeftHand = IsLeftHand,
                IsRearToolPost = IsRearToolPost,
                SpindleDir = ToolSpindleDir,
                HolderDiameter = ToolHolderDiameter,
                HolderLength = ToolHolderLength,
                ShankDiameter      = ToolShankDiameter,
                CuttingEdgeLength  = ToolCuttingEdgeLength,
                InscribedCircle    = ToolInscribedCircle,
                SpindleSpeed = ToolSpindleSpeed, FeedRate = ToolFeedRate,
                FeedRateMmMin = ToolFeedRateMmMin,
                FeedMode = ToolFeedMode,
                UseCss = ToolUseCss, SurfaceSpeed = ToolSurfaceSpeed,
                MaxSpindleSpeed = ToolMaxSpindleSpeed,
                MaxDepthOfCut   = ToolMaxDepthOfCut,
                MinFeedPerRev   = ToolMinFeedPerRev,
                MaxFeedPerRev   = ToolMaxFeedPerRev,
                MinSurfaceSpeed = ToolMinSurfaceSpeed,
                MaxSurfaceSpeed = ToolMaxSurfaceSpeed,
            };

            LatheContour? contour = null;
            // An empty point list gives a null contour even when StockRadius or StockLength are
            // nonzero.
            if (ContourPoints.Count > 0)
            {
                contour = new LatheContour
                {
                    StockRadius = StockRadius,
                    StockLength = StockLength,
                    IsClosed    = ContourClosed,
                };
                foreach (var pt in ContourPoints)
                    if (pt.Length >= 2) contour.Points.Add(new LathePoint(pt[0], pt[1]));
            }

            // Matching is exact and case-sensitive, so a tag of "roughing" falls through to the
            // null arm.
            LatheOperation? op = Type switch
            {
                "Roughing" => new LatheRoughingOperation
                {
                    DepthOfCut = DepthOfCut,
                    FinishAllowance = FinishAllowance,
                    ValleyAlgorithm = ValleyAlgorithm,
                    Strategy = Strategy,
                    WithFinish = WithFinish,
                },
                "Finishing" => new LatheFinishingOperation
                {
                    SpringPasses = SpringPasses,
                    ValleyAlgorithm = ValleyAlgorithm,
                },
                "Threading" => new LatheThreadingOperation
                {
                    Pitch = Pitch, ThreadDepth = ThreadDepth,
                    StartZ = StartZ, EndZ = EndZ,
                    MajorDiameter = MajorDiameter, NumberOfPasses = NumberOfPasses,
                    ThreadAngle = ThreadAngle,
                    SpringPasses = SpringPasses,
                    ThreadFirstCut = ThreadFirstCut,
                    IsInternal = IsInternal,
                    Taper = Taper,
                },
                "Grooving" => new LatheGroovingOperation
                {
                    GrooveZ = GrooveZ, TargetDiameter = TargetDiameter,
                    GrooveWidth = GrooveWidth, PeckDepth = PeckDepth,
                },
                "Facing" => new LatheFacingOperation
                {
                    FromDiameter = FromDiameter, ToDiameter = ToDiameter,
                    TotalDepth = TotalDepth, DepthPerPass = DepthPerPass,
                },
                "Drilling" => new LatheDrillingOperation
                {
                    DrillDiameter = DrillDiameter, TotalDepth = TotalDepth,
                    PeckDepth = PeckDepth, TapPeckDepth = TapPeckDepth,
                },
                "BoringRoughing" => new LatheBoringRoughingOperation
                {
                    BoreDiameter = BoreDiameter, DepthOfCut = DepthOfCut,
                    FinishAllowance = FinishAllowance, Strategy = Strategy,
                    WithFinish = WithFinish,
                },
                "BoringFinishing" => new LatheBoringFinishingOperation
                {
                    BoreDiameter = BoreDiameter, SpringPasses = SpringPasses,
                },
                "GrooveZigzag" => new LatheGrooveZigzagOperation
                {
                    DepthOfCut = DepthOfCut, FinishAllowance = FinishAllowance,
                    WithFinish = WithFinish,
                },
                "GrooveContourFinish" => new LatheGrooveContourFinishOperation
                {
                    SpringPasses = SpringPasses,
                },
                "GroovePlunge" => new LatheGroovePlungeOperation
                {
                    PeckDepth = PeckDepth, StepOver = StepOver,
                    FinishAllowance = FinishAllowance,
                },
                "GrooveUnidirectional" => new LatheGrooveUnidirectionalOperation
                {
                    DepthOfCut = DepthOfCut, FinishAllowance = FinishAllowance,
                },
                _ => null
            };

            if (op == null) return null;

            // The shared settings are applied after the kind-specific initializer, replacing
            // whatever defaults these properties had on the new object.
            op.Name      = Name;
            op.IsEnabled = IsEnabled;
            op.Tool      = tool;
            // Null when no points were saved.
            op.Contour   = contour;
            op.SafeX     = SafeX;
            op.SafeZ     = SafeZ;
            op.StockFaceZ = StockFaceZ;
            op.NoseCompensation = NoseCompensation;
            op.ApproachMode = ApproachMode;
            op.ApproachAngle = ApproachAngle;
            op.ApproachLength = ApproachLength;
            op.ApproachFeed = ApproachFeed;
            op.RetractAngle = RetractAngle;
            op.RetractLength = RetractLength;
            op.RetractFeed = RetractFeed;
            op.UseRegion = UseRegion;
            op.RegionXMin = RegionXMin;
            op.RegionXMax = RegionXMax;
            op.RegionZMin = RegionZMin;
            op.RegionZMax = RegionZMax;
            op.FeedModeOverride = FeedModeOverride;
            return op;
        }
    }
}
