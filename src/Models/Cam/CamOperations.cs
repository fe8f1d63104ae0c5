using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CncController.Models.Cad;

namespace CncController.Models.Cam
{
    /// <summary>
    /// Megmunkálási művelet absztrakt bázisa. Minden művelet geometriát (nyitott/zárt vonallánc(ok)),
    /// szerszámot és munkamenet-paramétereket kap; a post-processor ezekből állít elő G-kódot.
    /// </summary>
    public abstract class CamOperation
    {
        public string Name { get; set; } = "Művelet";
        public ToolDefinition Tool { get; set; } = new();

        public abstract string TypeName { get; }

        /// <summary>Munkadarab felső szintje (Z=0 referencia), mm.</summary>
        public double TopOfStock { get; set; }
        /// <summary>Teljes vágásmélység a felszín alatt, mm (pozitív).</summary>
        public double TotalDepth { get; set; } = 3.0;
        /// <summary>Biztonsági visszahúzási magasság a Z=0 fölött, mm.</summary>
        public double SafeHeight { get; set; } = 5.0;
        /// <summary>Ha hamis, a művelet kihagyódik a generálásból (de megmarad a projektben).</summary>
        public bool IsEnabled { get; set; } = true;

        /// <summary>Vágásirány.</summary>
        public MillDirection Direction { get; set; }
        /// <summary>Belépési stratégia.</summary>
        public PlungeStrategy Plunge { get; set; }
        /// <summary>Vágási sorrend.</summary>
        public CutOrder Order { get; set; }
        /// <summary>Rámpás belépés szöge a vízszinteshez képest.</summary>
        public double RampAngleDeg { get; set; } = 10;
        /// <summary>Visszahúzás a fogások között.</summary>
        public bool RetractBetweenPasses { get; set; } = true;

        /// <summary>A művelethez rendelt rajzelemek.</summary>
        public List<CadEntity> Geometry { get; set; } = new();

        /// <summary>A rajzelemek tartós azonosítói (PersistentId).</summary>
        public List<Guid> GeometryIds { get; set; } = new();

        /// <summary>
        /// Geometria-ujjlenyomat (<see cref="ComputeFingerprint"/>). Null = még nem készült.
        /// </summary>
        public string? GeometryFingerprint { get; set; }

        /// <summary>Igaz = a rajz a művelet óta módosult.</summary>
        public bool IsStale { get; set; }

        /// <summary>
        /// A jelenlegi Geometry-listából újra kiszámolja a <see cref="GeometryIds"/>-t
        /// és a <see cref="GeometryFingerprint"/>-ot.
        /// </summary>
        public void SnapshotGeometry()
        {
            // Also clears IsStale, taking the current Geometry as the new reference.
            GeometryIds = Geometry.Select(g => g.PersistentId).ToList();
            GeometryFingerprint = ComputeFingerprint(Geometry);
            IsStale = false;
        }

        /// <summary>
        /// GeometryIds alapján feloldja a geometriát a megadott rajzból és összeveti
        /// az ujjlenyomattal. Ha elem hiányzik vagy az ujjlenyomat eltér, IsStale = igaz.
        /// </summary>
        public bool RefreshStaleness(IEnumerable<CadEntity> drawing)
        {
            // Üres GeometryIds = nincs mivel összehasonlítani.
            if (GeometryIds.Count == 0)
            {
                // Operations never snapshotted are never marked stale.
                IsStale = false;
                return false;
            }
            var byId = new Dictionary<Guid, CadEntity>();
            foreach (var e in drawing) byId[e.PersistentId] = e;

            var resolved = new List<CadEntity>(GeometryIds.Count);
            foreach (var id in GeometryIds)
            {
                // A missing entity marks the operation stale and leaves Geometry untouched.
                if (!byId.TryGetValue(id, out var g)) { IsStale = true; return true; }
                resolved.Add(g);
            }

            // Eltérő ujjlenyomat ⇒ STALE, a geometria NEM cserélődik.
            IsStale = GeometryFingerprint != null
                      && ComputeFingerprint(resolved) != GeometryFingerprint;
            // Geometry is replaced only when it matches, so stale operations keep their old
            // entities until reattached.
            if (!IsStale) Geometry = resolved;
            return IsStale;
        }

        /// <summary>
        /// A Geometry újrafeloldása az aktuális rajzból, majd új pillanatkép.
        /// Hamis, ha egyetlen elem sem található.
        /// </summary>
        public bool ReattachGeometry(IEnumerable<CadEntity> drawing)
        {
            var byId = new Dictionary<Guid, CadEntity>();
            foreach (var e in drawing) byId[e.PersistentId] = e;

            // GeometryIds alapján, ha üres, az aktuális Geometry listából.
            var ids = GeometryIds.Count > 0 ? GeometryIds : Geometry.Select(g => g.PersistentId).ToList();

            var found = new List<CadEntity>();
            foreach (var id in ids)
                if (byId.TryGetValue(id, out var g)) found.Add(g);

            // Missing ids are silently dropped; only a fully empty result fails and leaves the
            // operation unchanged.
            if (found.Count == 0) return false;

            Geometry = found;
            SnapshotGeometry();
            return true;
        }

        /// <summary>
        /// Az elem Z-szintje és mélysége szerint módosított másolat; ha az elemnek
        /// nincs saját szintje, a művelet maga.
        /// </summary>
        public CamOperation WithEntityLevels(CadEntity e)
        {
            if (e.Depth <= 0 && Math.Abs(e.Z) < 1e-9) return this;

            // MemberwiseClone is shallow: the copy shares Tool, Geometry, GeometryIds and other
            // reference members with the original.
            var op = (CamOperation)this.MemberwiseClone();
            // Entity Z offsets the stock top; an entity depth overrides TotalDepth only when
            // positive.
            op.TopOfStock = this.TopOfStock + e.Z;
            if (e.Depth > 0)
                op.TotalDepth = e.Depth;

            return op;
        }

        /// <summary>
        /// Stabil ujjlenyomat a rajzelemek típusából, snap-pontjaiból és irányából.
        /// </summary>
        public static string ComputeFingerprint(IEnumerable<CadEntity> ents)
        {
            // Invariant culture and rounding to 3 decimals keep the fingerprint the same across
            // locales and sub-micron noise. Example: 1.23449 gives "1.234".
            var sb = new StringBuilder();
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            foreach (var e in ents)
            {
                // Entity order matters: the same entities in another order give a different
                // fingerprint.
                sb.Append(e.GetType().Name).Append(':');
                foreach (var p in e.GetSnapPoints())
                    sb.Append(Math.Round(p.X, 3).ToString(ci)).Append(',')
                      .Append(Math.Round(p.Y, 3).ToString(ci)).Append(';');
                // Az irány is számít: a megfordított elem más vágásirányt ad.
                sb.Append(e.IsReversed ? 'R' : 'F').Append('|');
            }
            return sb.ToString();
        }
    }

    /// <summary>Külső / belső profilozás.</summary>
    public sealed class ProfileOperation : CamOperation
    {
        public ProfileSide Side { get; set; } = ProfileSide.Outside;
        public override string TypeName => "Profil";

        public double FinishAllowance { get; set; }

        public double CutWidth { get; set; }

        public double WidthStepover { get; set; }

        public int WidthSteps { get; set; } = 1;

        public ProfileWidenDirection WidenDirection { get; set; }

        /// <summary>Fülek (hidak) bekapcsolva.</summary>
        public bool TabsEnabled { get; set; }

        public int TabCount { get; set; } = 4;
        public double TabLength { get; set; } = 6;
        public double TabHeight { get; set; } = 2;
        public double TabAngleDeg { get; set; } = 45;
        /// <summary>Ha igaz, a fülek kézzel megadott pontokon vannak.</summary>
        public bool TabsManual { get; set; }
        public List<CadPoint> TabManualPoints { get; set; } = new();
    }

    /// <summary>Zsebelés — zárt vonallánc(ok) belsejének kimarása.</summary>
    public sealed class PocketOperation : CamOperation
    {
        public PocketStrategy Strategy { get; set; }
        public override string TypeName => "Zseb";

        /// <summary>Oldalirányú fogás a szerszámátmérő százalékában.</summary>
        public double StepOverPercent { get; set; } = 50;
        public double LineAngle { get; set; }
        public double FinishAllowance { get; set; } = 0;
        public PocketLinkMode LinkMode { get; set; }
        public double ArcLinkHeightPercent { get; set; } = 25;

        public bool ClimbMilling { get; set; } = true;
        public bool FinishContour { get; set; } = true;

        /// <summary>Szigetek — a zsebben érintetlenül maradó zárt alakzatok.</summary>
        public List<CadEntity> Islands { get; set; } = new();
    }

    /// <summary>Fúrás — pontok/körök.</summary>
    public sealed class DrillOperation : CamOperation
    {
        public double PeckDepth { get; set; } = 3.0;
        public double Dwell { get; set; }
        public override string TypeName => "Fúrás";

        public double TapPeckDepth { get; set; }
    }

    /// <summary>Gravírozás.</summary>
    public sealed class TextEngravingOperation : CamOperation
    {
        public override string TypeName => "Gravírozás";
        public double EngravingDepth { get; set; } = 0.5;
    }

    /// <summary>Horony marása vonallánc(ok) mentén.</summary>
    public sealed class GrooveOperation : CamOperation
    {
        public override string TypeName => "Horony";
        public double GrooveWidth { get; set; } = 6.0;
        public GrooveWidenSide WidenSide { get; set; }
    }

    /// <summary>V-Carve vonallánc(ok) alapján.</summary>
    public sealed class VCarveOperation : CamOperation
    {
        public override string TypeName => "V-Carve";
        public double MaxDepth { get; set; }
        public bool AutoDepth { get; set; } = true;
        public int RoughingPasses { get; set; } = 1;
        public double RoughingDepth { get; set; }
    }

    /// <summary>STL modellen alapuló 3D marás közös alapja.</summary>
    public abstract class Mill3DOperation : CamOperation
    {
        public StlModel? Stl { get; set; }
        public double RasterResolution { get; set; } = 0.2;
        public double StepOverPercent { get; set; } = 40;

        public Mill3DScanDirection ScanDirection { get; set; }
        public double StockHeight { get; set; } = 10;

        public Mill3DStockSource StockSource { get; set; }
        public double StockMinX { get; set; }
        public double StockMaxX { get; set; }
        public double StockMinY { get; set; }
        public double StockMaxY { get; set; }
        public double StockTopZ { get; set; }
        public List<CadPoint>? StockBoundary { get; set; }
        public ProfileSide BoundarySide { get; set; }
    }

    /// <summary>3D nagyolás.</summary>
    public sealed class Mill3DRoughingOperation : Mill3DOperation
    {
        public override string TypeName => "3D Nagyolás";
        public double StepDown { get; set; } = 1.5;
        public double FinishAllowance { get; set; } = 0.3;
        public PocketLinkMode LinkMode { get; set; }
        public double ArcLinkHeightPercent { get; set; } = 25;
    }

    /// <summary>3D simítás.</summary>
    public sealed class Mill3DFinishingOperation : Mill3DOperation
    {
        public override string TypeName => "3D Simítás";
        public Mill3DFinishStrategy Strategy { get; set; }
        public double SteepAngleDeg { get; set; } = 45;
        public double FinishAllowance { get; set; }
        public double WaterlineStepDown { get; set; } = 0.5;
    }

    /// <summary>4. tengelyes (forgótengelyes) megmunkálás.</summary>
    public sealed class MillRotaryOperation : CamOperation
    {
        public StlModel? Stl { get; set; }
        public override string TypeName => "4. tengely (Rotary)";
        public RotaryAxis Axis { get; set; }
        public RotaryStrategy Strategy { get; set; }
        public double AxisCenterA { get; set; }
        public double AxisCenterB { get; set; }
        public double StockRadius { get; set; }
        public double FinishAllowance { get; set; }

        public double AngularStepDeg { get; set; } = 5;
        public double AxialStepOverPercent { get; set; } = 40;

        public double RadialStepDown { get; set; } = 1;

        public double RasterResolution { get; set; } = 0.3;

        public int Sides { get; set; }
    }
}
