/*
 * Converts a mill CAM operation to and from a flat property bag that can be saved with a project
 * and rebuilt later. FromOp first copies the settings every operation has. It then uses a type
 * switch on the operation's concrete kind, records that kind as the Type string and copies only
 * that kind's fields. ToOp reads Type back to build the same kind and applies the stored fields to
 * it. Geometry is kept only as entity ids and a fingerprint, so a rebuilt operation is checked
 * against its drawing only when ToOp is given the drawing's entities; fields a kind does not use
 * keep their defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CncController.Models.Cad;
using CncController.Models.Cam;

namespace CncController.Models
{
    /// <summary>
    /// Serializable snapshot of a mill CamOperation for project save/restore, the mill
    /// counterpart of <see cref="LatheOpDto"/>. The geometry is kept as the entities'
    /// PersistentIds plus the fingerprint; the STL mesh of 3D/rotary operations is not stored.
    /// </summary>
    public sealed class MillOpDto
    {
        // ── Common ─────────────────────────────────────────────────────────
        public string Type { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsEnabled { get; set; } = true;
        public ToolDefinition Tool { get; set; } = new();
        public double TopOfStock { get; set; }
        public double TotalDepth { get; set; }
        public double SafeHeight { get; set; }
        public MillDirection Direction { get; set; }
        public PlungeStrategy Plunge { get; set; }
        public CutOrder Order { get; set; }
        public double RampAngleDeg { get; set; }
        public bool RetractBetweenPasses { get; set; } = true;
        public List<Guid> GeometryIds { get; set; } = new();
        /// <summary>
        /// ToOp assigns this before calling RefreshStaleness, so the check runs against the saved
        /// fingerprint rather than an empty one.
        /// </summary>
        public string? GeometryFingerprint { get; set; }

        // Shared by several kinds; each kind reads back only what it wrote.
        public double FinishAllowance { get; set; }
        /// <summary>
        /// The sharing, as written by FromOp: FinishAllowance comes from Profile, Pocket, both 3D
        /// kinds and Rotary. StepOverPercent comes from Pocket and the 3D kinds, LinkMode and
        /// ArcLinkHeightPercent from Pocket and Roughing3D, and RasterResolution from the 3D kinds
        /// and Rotary.
        /// </summary>
        public double StepOverPercent { get; set; }
        public PocketLinkMode LinkMode { get; set; }
        public double ArcLinkHeightPercent { get; set; }
        public double RasterResolution { get; set; }

        // ── Profile ───────────────────────────────────────────────────────
        public ProfileSide Side { get; set; }
        public double CutWidth { get; set; }
        public double WidthStepover { get; set; }
        public int WidthSteps { get; set; }
        public ProfileWidenDirection WidenDirection { get; set; }
        public bool TabsEnabled { get; set; }
        public int TabCount { get; set; }
        public double TabLength { get; set; }
        public double TabHeight { get; set; }
        public double TabAngleDeg { get; set; }
        public bool TabsManual { get; set; }
        public List<double[]> TabManualPoints { get; set; } = new();   // [x, y]

        // ── Pocket ────────────────────────────────────────────────────────
        public PocketStrategy PocketStrategy { get; set; }
        public double LineAngle { get; set; }
        public bool ClimbMilling { get; set; }
        public bool FinishContour { get; set; }
        public List<Guid> IslandIds { get; set; } = new();

        // ── Drill ─────────────────────────────────────────────────────────
        public double PeckDepth { get; set; }
        public double Dwell { get; set; }
        public double TapPeckDepth { get; set; }

        // ── Engraving, groove, V-carve ────────────────────────────────────
        public double EngravingDepth { get; set; }
        public double GrooveWidth { get; set; }
        public GrooveWidenSide WidenSide { get; set; }
        public double MaxDepth { get; set; }
        public bool AutoDepth { get; set; }
        public int RoughingPasses { get; set; }
        public double RoughingDepth { get; set; }

        // ── 3D (STL) ──────────────────────────────────────────────────────
        public Mill3DScanDirection ScanDirection { get; set; }
        public double StockHeight { get; set; }
        public Mill3DStockSource StockSource { get; set; }
        public double StockMinX { get; set; }
        public double StockMaxX { get; set; }
        public double StockMinY { get; set; }
        public double StockMaxY { get; set; }
        public double StockTopZ { get; set; }
        /// <summary>
        /// Nullable, unlike TabManualPoints: a null boundary round-trips as null and an empty list
        /// round-trips as an empty list, so the two cases stay distinct.
        /// </summary>
        public List<double[]>? StockBoundary { get; set; }   // [x, y]
        public ProfileSide BoundarySide { get; set; }
        public double StepDown { get; set; }
        public Mill3DFinishStrategy FinishStrategy { get; set; }
        public double SteepAngleDeg { get; set; }
        public double WaterlineStepDown { get; set; }

        // ── Rotary ────────────────────────────────────────────────────────
        public RotaryAxis Axis { get; set; }
        public RotaryStrategy RotaryStrategy { get; set; }
        public double AxisCenterA { get; set; }
        public double AxisCenterB { get; set; }
        public double StockRadius { get; set; }
        public double AngularStepDeg { get; set; }
        public double AxialStepOverPercent { get; set; }
        public double RadialStepDown { get; set; }
        public int Sides { get; set; }

        // ── Serialization ─────────────────────────────────────────────────

        public static MillOpDto FromOp(CamOperation op)
        {
            // Common settings are copied first; the switch below adds the fields of the
            // operation's own kind and sets Type.
            var dto = new MillOpDto
            {
                Name = op.Name, IsEnabled = op.IsEnabled, Tool = op.Tool.Clone(),
                TopOfStock = op.TopOfStock, TotalDepth = op.TotalDepth, SafeHeight = op.SafeHeight,
                Direction = op.Direction, Plunge = op.Plunge, Order = op.Order,
                RampAngleDeg = op.RampAngleDeg, RetractBetweenPasses = op.RetractBetweenPasses,
                // Ids of the current geometry when the operation was never snapshotted.
                GeometryIds = op.GeometryIds.Count > 0 ? new List<Guid>(op.GeometryIds) : op.Geometry.Select(g => g.PersistentId).ToList(),
                GeometryFingerprint = op.GeometryFingerprint,
            };
            // Each case tests the runtime type and the first matching case wins. An operation
            // matching no case leaves Type as the empty string, which ToOp maps to null.
            switch (op)
            {
                case ProfileOperation p:
                    dto.Type = "Profile";
                    dto.Side = p.Side; dto.FinishAllowance = p.FinishAllowance;
                    dto.CutWidth = p.CutWidth; dto.WidthStepover = p.WidthStepover; dto.WidthSteps = p.WidthSteps;
                    dto.WidenDirection = p.WidenDirection;
                    dto.TabsEnabled = p.TabsEnabled; dto.TabCount = p.TabCount; dto.TabLength = p.TabLength;
                    dto.TabHeight = p.TabHeight; dto.TabAngleDeg = p.TabAngleDeg; dto.TabsManual = p.TabsManual;
                    // Points are flattened to two-element arrays so they serialize as plain
                    // numbers; Pts in ToOp turns them back into CadPoints.
                    dto.TabManualPoints = p.TabManualPoints.Select(t => new[] { t.X, t.Y }).ToList();
                    break;
                case PocketOperation k:
                    dto.Type = "Pocket";
                    dto.PocketStrategy = k.Strategy; dto.StepOverPercent = k.StepOverPercent; dto.LineAngle = k.LineAngle;
                    dto.FinishAllowance = k.FinishAllowance; dto.LinkMode = k.LinkMode; dto.ArcLinkHeightPercent = k.ArcLinkHeightPercent;
                    dto.ClimbMilling = k.ClimbMilling; dto.FinishContour = k.FinishContour;
                    // Only the islands' PersistentIds are kept; ToOp turns them back into entities
                    // only when it is given a drawing.
                    dto.IslandIds = k.Islands.Select(i => i.PersistentId).ToList();
                    break;
                case DrillOperation d:
                    dto.Type = "Drill";
                    dto.PeckDepth = d.PeckDepth; dto.Dwell = d.Dwell; dto.TapPeckDepth = d.TapPeckDepth;
                    break;
                case TextEngravingOperation t:
                    dto.Type = "Engraving";
                    dto.EngravingDepth = t.EngravingDepth;
                    break;
                case GrooveOperation g:
                    dto.Type = "Groove";
                    dto.GrooveWidth = g.GrooveWidth; dto.WidenSide = g.WidenSide;
                    break;
                case VCarveOperation v:
                    dto.Type = "VCarve";
                    dto.MaxDepth = v.MaxDepth; dto.AutoDepth = v.AutoDepth;
                    dto.RoughingPasses = v.RoughingPasses; dto.RoughingDepth = v.RoughingDepth;
                    break;
                case Mill3DOperation m:
                    // Only Mill3DRoughingOperation is tested by name; any other Mill3DOperation is
                    // labelled Finishing3D. Its strategy fields are written only if it is a
                    // Mill3DFinishingOperation.
                    dto.Type = m is Mill3DRoughingOperation ? "Roughing3D" : "Finishing3D";
                    dto.RasterResolution = m.RasterResolution; dto.StepOverPercent = m.StepOverPercent;
                    dto.ScanDirection = m.ScanDirection; dto.StockHeight = m.StockHeight; dto.StockSource = m.StockSource;
                    dto.StockMinX = m.StockMinX; dto.StockMaxX = m.StockMaxX; dto.StockMinY = m.StockMinY; dto.StockMaxY = m.StockMaxY;
                    dto.StockTopZ = m.StockTopZ; dto.BoundarySide = m.BoundarySide;
                    // The null-conditional keeps a missing boundary null instead of turning it
                    // into an empty list.
                    dto.StockBoundary = m.StockBoundary?.Select(t => new[] { t.X, t.Y }).ToList();
                    if (m is Mill3DRoughingOperation r)
                    {
                        dto.StepDown = r.StepDown; dto.FinishAllowance = r.FinishAllowance;
                        dto.LinkMode = r.LinkMode; dto.ArcLinkHeightPercent = r.ArcLinkHeightPercent;
                    }
                    else if (m is Mill3DFinishingOperation f)
                    {
                        dto.FinishStrategy = f.Strategy; dto.SteepAngleDeg = f.SteepAngleDeg;
                        dto.FinishAllowance = f.FinishAllowance; dto.WaterlineStepDown = f.WaterlineStepDown;
                    }
                    break;
                case MillRotaryOperation ro:
                    dto.Type = "Rotary";
                    dto.Axis = ro.Axis; dto.RotaryStrategy = ro.Strategy; dto.AxisCenterA = ro.AxisCenterA; dto.AxisCenterB = ro.AxisCenterB;
                    dto.StockRadius = ro.StockRadius; dto.FinishAllowance = ro.FinishAllowance; dto.AngularStepDeg = ro.AngularStepDeg;
                    dto.AxialStepOverPercent = ro.AxialStepOverPercent; dto.RadialStepDown = ro.RadialStepDown;
                    // Rotary reuses the RasterResolution field that the 3D kinds also write; the
                    // Type string tells ToOp which reading applies.
                    dto.RasterResolution = ro.RasterResolution; dto.Sides = ro.Sides;
                    break;
            }
            return dto;
        }

        /// <summary>
        /// Rebuilds the operation; null for an unknown Type. With a drawing, the geometry and the
        /// pocket islands are resolved from it by PersistentId (and the staleness checked).
        /// </summary>
        public CamOperation? ToOp(IEnumerable<CadEntity>? drawing = null)
        {
            // Rebuilds points from stored arrays. An array with fewer than two values is skipped
            // and values past the second are ignored, e.g. [[1,2],[3],[4,5,6]] gives (1,2) and
            // (4,5).
            List<CadPoint> Pts(IEnumerable<double[]> l) => l.Where(a => a.Length >= 2).Select(a => new CadPoint(a[0], a[1])).ToList();
            // Type alone chooses the kind to build, so each string here must match the one FromOp
            // writes for that kind; anything else, including the empty default, gives null.
            CamOperation? op = Type switch
            {
                "Profile" => new ProfileOperation
                {
                    Side = Side, FinishAllowance = FinishAllowance, CutWidth = CutWidth, WidthStepover = WidthStepover,
                    WidthSteps = WidthSteps, WidenDirection = WidenDirection, TabsEnabled = TabsEnabled, TabCount = TabCount,
                    TabLength = TabLength, TabHeight = TabHeight, TabAngleDeg = TabAngleDeg, TabsManual = TabsManual,
                    TabManualPoints = Pts(TabManualPoints),
                },
                "Pocket" => new PocketOperation
                {
                    Strategy = PocketStrategy, StepOverPercent = StepOverPercent, LineAngle = LineAngle,
                    FinishAllowance = FinishAllowance, LinkMode = LinkMode, ArcLinkHeightPercent = ArcLinkHeightPercent,
                    ClimbMilling = ClimbMilling, FinishContour = FinishContour,
                },
                "Drill" => new DrillOperation { PeckDepth = PeckDepth, Dwell = Dwell, TapPeckDepth = TapPeckDepth },
                "Engraving" => new TextEngravingOperation { EngravingDepth = EngravingDepth },
                "Groove" => new GrooveOperation { GrooveWidth = GrooveWidth, WidenSide = WidenSide },
                "VCarve" => new VCarveOperation { MaxDepth = MaxDepth, AutoDepth = AutoDepth, RoughingPasses = RoughingPasses, RoughingDepth = RoughingDepth },
                "Roughing3D" => new Mill3DRoughingOperation { StepDown = StepDown, FinishAllowance = FinishAllowance, LinkMode = LinkMode, ArcLinkHeightPercent = ArcLinkHeightPercent },
                "Finishing3D" => new Mill3DFinishingOperation { Strategy = FinishStrategy, SteepAngleDeg = SteepAngleDeg, FinishAllowance = FinishAllowance, WaterlineStepDown = WaterlineStepDown },
                "Rotary" => new MillRotaryOperation
                {
                    Axis = Axis, Strategy = RotaryStrategy, AxisCenterA = AxisCenterA, AxisCenterB = AxisCenterB,
                    StockRadius = StockRadius, FinishAllowance = FinishAllowance, AngularStepDeg = AngularStepDeg,
                    AxialStepOverPercent = AxialStepOverPercent, RadialStepDown = RadialStepDown,
                    RasterResolution = RasterResolution, Sides = Sides,
                },
                _ => null
            };
            // Returning here means a DTO with an unrecognised Type yields no operation at all
            // rather than a partly filled one.
            if (op == null) return null;

            // The stock and scan fields shared by Roughing3D and Finishing3D are applied once
            // here, after construction, instead of in each switch arm.
            if (op is Mill3DOperation m)
            {
                m.RasterResolution = RasterResolution; m.StepOverPercent = StepOverPercent; m.ScanDirection = ScanDirection;
                m.StockHeight = StockHeight; m.StockSource = StockSource; m.StockMinX = StockMinX; m.StockMaxX = StockMaxX;
                m.StockMinY = StockMinY; m.StockMaxY = StockMaxY; m.StockTopZ = StockTopZ; m.BoundarySide = BoundarySide;
                m.StockBoundary = StockBoundary == null ? null : Pts(StockBoundary);
            }
            // Common fields are applied after the kind-specific ones, on whichever kind the switch
            // built; none of the object initialisers above set them.
            op.Name = Name; op.IsEnabled = IsEnabled; op.Tool = Tool.Clone();
            op.TopOfStock = TopOfStock; op.TotalDepth = TotalDepth; op.SafeHeight = SafeHeight;
            op.Direction = Direction; op.Plunge = Plunge; op.Order = Order;
            op.RampAngleDeg = RampAngleDeg; op.RetractBetweenPasses = RetractBetweenPasses;
            // A new list, so the DTO's GeometryIds and the operation's are separate lists after
            // the restore.
            op.GeometryIds = new List<Guid>(GeometryIds);
            op.GeometryFingerprint = GeometryFingerprint;
            // Without a drawing, no staleness check runs and a pocket's Islands are not assigned
            // here.
            if (drawing != null)
            {
                // Materialised once because the entities are read twice, first by RefreshStaleness
                // and then by the island lookup, and the enumerable may not be safe to enumerate
                // again.
                var ents = drawing.ToList();
                // Fingerprint check first, so a changed drawing leaves the operation marked stale.
                op.RefreshStaleness(ents);
                if (op is PocketOperation k)
                {
                    // A project imported twice holds its ids twice: the last copy, the one just
                    // imported, wins, as in RefreshStaleness.
                    var byId = ents.GroupBy(e => e.PersistentId).ToDictionary(g => g.Key, g => g.Last());
                    // Ids are looked up in their saved order. An id absent from the drawing is
                    // dropped without error, so the restored pocket can hold fewer islands than
                    // IslandIds lists.
                    k.Islands = IslandIds.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
                }
            }
            // The operation is returned whether or not a drawing was given and whatever
            // RefreshStaleness concluded; the caller sees any staleness only through the operation
            // itself.
            return op;
        }
    }
}
