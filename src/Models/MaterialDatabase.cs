namespace CncController.Models
{
    /// <summary>
    /// One material entry with cutting data.
    /// </summary>
    public sealed class MaterialDefinition
    {
        /// <summary>Material name, e.g. "Aluminum 6061".</summary>
        public string Name { get; set; } = "";

        /// <summary>Category, e.g. "Aluminum", "Steel".</summary>
        public string Category { get; set; } = "";

        // ── Mill parameters ────────────────────────────────────

        /// <summary>Surface cutting speed [m/min] for mill cutting.</summary>
        public double MillCuttingSpeed { get; set; }

        /// <summary>Base chip load [mm/tooth] for a 6mm reference cutter.</summary>
        public double MillChipLoadBase { get; set; }

        /// <summary>Plunge feed fraction (0..1).</summary>
        public double MillPlungeFraction { get; set; } = 0.33;

        /// <summary>DOC fraction (0..1).</summary>
        public double MillDocFraction { get; set; }

        // ── Lathe parameters ───────────────────────────────────

        /// <summary>Surface cutting speed [m/min] for lathe turning.</summary>
        public double LatheCuttingSpeed { get; set; }

        /// <summary>Base feed per revolution [mm/rev] for lathe.</summary>
        public double LatheFeedPerRev { get; set; }

        /// <summary>Roughing depth of cut [mm] for lathe.</summary>
        public double LatheRoughingDoc { get; set; }

        // ── Calculation methods ─────────────────────────────────

        /// <summary>
        /// Mill spindle speed [rpm] from surface cutting speed and tool diameter.
        /// </summary>
        public int CalcMillRpm(double toolDiameter)
        {
            // Diameters below 0.1 mm would blow up the division, so a fixed 12000 rpm is returned
            // instead.
            if (toolDiameter < 0.1) return 12000;
            // RPM = Vc·1000 / (π·D); Vc 250 m/min with a 6 mm cutter gives 250000 / 18.85 ≈ 13263
            // rpm.
            return (int)System.Math.Round(MillCuttingSpeed * 1000.0 / (System.Math.PI * toolDiameter));
        }

        /// <summary>
        /// Mill cutting feed [mm/min] from chip load, tool diameter, and flute count.
        /// Chip load scales with sqrt(D/6).
        /// </summary>
        public int CalcMillFeed(double toolDiameter, int fluteCount)
        {
            // Feed inherits the 12000 rpm fallback for very small diameters, but the chip load
            // still scales with the actual diameter.
            int rpm = CalcMillRpm(toolDiameter);
            // Chip load scales from the 6 mm reference: a 12 mm cutter gets √2 ≈ 1.41 times the
            // base, and at 6 mm the base applies unchanged.
            double chipLoad = MillChipLoadBase * System.Math.Sqrt(toolDiameter / 6.0);
            // Feed = rpm·chip load·flutes; 13263 rpm × 0.05 × 2 flutes ≈ 1326 mm/min. Zero flutes
            // gives zero feed.
            return (int)System.Math.Round(rpm * chipLoad * fluteCount);
        }

        /// <summary>
        /// Mill plunge feed [mm/min] from cutting feed.
        /// </summary>
        public int CalcMillPlunge(double toolDiameter, int fluteCount)
        {
            // Plunge is a fraction of the rounded cutting feed; 1326 × 0.40 ≈ 530 mm/min.
            return (int)System.Math.Round(
                CalcMillFeed(toolDiameter, fluteCount) * MillPlungeFraction);
        }

        /// <summary>
        /// Mill depth of cut [mm] from tool diameter.
        /// </summary>
        public double CalcMillDoc(double toolDiameter)
        {
            // Rounded to 0.01 mm; a 6 mm cutter at 0.50 gives 3.00 mm. Fractions above 1 (softwood
            // 1.20) give a depth greater than the diameter.
            return System.Math.Round(toolDiameter * MillDocFraction, 2);
        }

        /// <summary>
        /// Lathe spindle speed [rpm] from surface cutting speed and workpiece diameter.
        /// Same formula as mill: RPM = Vc * 1000 / (π * D).
        /// </summary>
        public int CalcLatheRpm(double workpieceDiameter)
        {
            // Diameters below 0.1 mm get a fixed 1500 rpm instead of an unbounded speed.
            if (workpieceDiameter < 0.1) return 1500;
            // Vc 300 m/min on a 30 mm bar gives 300000 / 94.25 ≈ 3183 rpm.
            return (int)System.Math.Round(LatheCuttingSpeed * 1000.0 / (System.Math.PI * workpieceDiameter));
        }

        /// <summary>
        /// Lathe feed [mm/min] from spindle speed and feed-per-revolution.
        /// </summary>
        public int CalcLatheFeed(double workpieceDiameter)
        {
            // Feed is computed from the already rounded rpm; 3183 × 0.2 ≈ 637 mm/min.
            return (int)System.Math.Round(CalcLatheRpm(workpieceDiameter) * LatheFeedPerRev);
        }

        /// <summary>
        /// The name is returned as the display text, for example in list bindings.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// Material database with grouped-by-category access.
    /// </summary>
    public static class MaterialDatabase
    {
        /// <summary>
        /// All material definitions.
        ///
        /// ── MILL PARAMETERS ──────────────────────────────────────
        /// CS [m/min] │ CL [mm/tooth @6mm] │ PF │ DF
        ///   Alu 6061:    250           0.050      0.40  0.50
        ///   Alu 7075:    200           0.040      0.35  0.40
        ///   Steel S235:   80           0.030      0.25  0.30
        ///   Steel C45:    60           0.025      0.20  0.25
        ///   Stainless:    45           0.020      0.20  0.20
        ///   Brass:       200           0.040      0.35  0.40
        ///   Copper:      150           0.030      0.30  0.35
        ///   POM:         300           0.060      0.50  0.70
        ///   HDPE/Nylon:  350           0.070      0.50  0.80
        ///   Hardwood:    400           0.080      0.50  1.00
        ///   Softwood:    500           0.100      0.50  1.20
        ///   MDF:         450           0.080      0.50  1.00
        ///
        /// ── LATHE PARAMETERS ────────────────────────────────────
        /// CS [m/min] │ FPR [mm/rev] │ RDOC [mm]
        ///   Alu 6061:    300    0.200   1.50
        ///   Alu 7075:    250    0.180   1.20
        ///   Steel S235:  120    0.150   1.00
        ///   Steel C45:   100    0.120   0.80
        ///   Stainless:    70    0.100   0.60
        ///   Brass:       250    0.200   1.50
        ///   Copper:      180    0.150   1.00
        ///   POM:         400    0.250   2.00
        ///   HDPE/Nylon:  400    0.300   2.50
        ///   Hardwood:    500    0.300   3.00
        ///   Softwood:    600    0.350   4.00
        ///   MDF:         500    0.300   3.00
        /// </summary>
        public static readonly MaterialDefinition[] Materials = new[]
        {
            // ── Aluminum ──
            new MaterialDefinition
            {
                // Names and categories are display strings. Grouping by category relies on the
                // Category text matching exactly between entries.
                Name = "Alumínium (6061)", Category = "Alumínium",
                MillCuttingSpeed = 250, MillChipLoadBase = 0.050, MillPlungeFraction = 0.40,
                MillDocFraction = 0.50,
                LatheCuttingSpeed = 300, LatheFeedPerRev = 0.200, LatheRoughingDoc = 1.50
            },
            new MaterialDefinition
            {
                Name = "Alumínium (7075)", Category = "Alumínium",
                MillCuttingSpeed = 200, MillChipLoadBase = 0.040, MillPlungeFraction = 0.35,
                MillDocFraction = 0.40,
                LatheCuttingSpeed = 250, LatheFeedPerRev = 0.180, LatheRoughingDoc = 1.20
            },

            // ── Steel ──
            new MaterialDefinition
            {
                Name = "Lágyacél (S235)", Category = "Acél",
                MillCuttingSpeed = 80, MillChipLoadBase = 0.030, MillPlungeFraction = 0.25,
                MillDocFraction = 0.30,
                LatheCuttingSpeed = 120, LatheFeedPerRev = 0.150, LatheRoughingDoc = 1.00
            },
            new MaterialDefinition
            {
                Name = "Szerszámacél (C45)", Category = "Acél",
                MillCuttingSpeed = 60, MillChipLoadBase = 0.025, MillPlungeFraction = 0.20,
                MillDocFraction = 0.25,
                LatheCuttingSpeed = 100, LatheFeedPerRev = 0.120, LatheRoughingDoc = 0.80
            },
            new MaterialDefinition
            {
                Name = "Rozsdamentes (304)", Category = "Rozsdamentes acél",
                MillCuttingSpeed = 45, MillChipLoadBase = 0.020, MillPlungeFraction = 0.20,
                MillDocFraction = 0.20,
                LatheCuttingSpeed = 70, LatheFeedPerRev = 0.100, LatheRoughingDoc = 0.60
            },

            // ── Copper alloys ──
            new MaterialDefinition
            {
                Name = "Sárgaréz", Category = "Réz/Sárgaréz",
                MillCuttingSpeed = 200, MillChipLoadBase = 0.040, MillPlungeFraction = 0.35,
                MillDocFraction = 0.40,
                LatheCuttingSpeed = 250, LatheFeedPerRev = 0.200, LatheRoughingDoc = 1.50
            },
            new MaterialDefinition
            {
                Name = "Vörösréz", Category = "Réz/Sárgaréz",
                MillCuttingSpeed = 150, MillChipLoadBase = 0.030, MillPlungeFraction = 0.30,
                MillDocFraction = 0.35,
                LatheCuttingSpeed = 180, LatheFeedPerRev = 0.150, LatheRoughingDoc = 1.00
            },

            // ── Plastics ──
            new MaterialDefinition
            {
                Name = "POM (Delrin)", Category = "Műanyag",
                MillCuttingSpeed = 300, MillChipLoadBase = 0.060, MillPlungeFraction = 0.50,
                MillDocFraction = 0.70,
                LatheCuttingSpeed = 400, LatheFeedPerRev = 0.250, LatheRoughingDoc = 2.00
            },
            new MaterialDefinition
            {
                Name = "HDPE / Nylon", Category = "Műanyag",
                MillCuttingSpeed = 350, MillChipLoadBase = 0.070, MillPlungeFraction = 0.50,
                MillDocFraction = 0.80,
                LatheCuttingSpeed = 400, LatheFeedPerRev = 0.300, LatheRoughingDoc = 2.50
            },

            // ── Wood ──
            new MaterialDefinition
            {
                Name = "Keményfa (tölgy/bükk)", Category = "Fa",
                MillCuttingSpeed = 400, MillChipLoadBase = 0.080, MillPlungeFraction = 0.50,
                MillDocFraction = 1.00,
                LatheCuttingSpeed = 500, LatheFeedPerRev = 0.300, LatheRoughingDoc = 3.00
            },
            new MaterialDefinition
            {
                Name = "Puhafa (fenyő)", Category = "Fa",
                MillCuttingSpeed = 500, MillChipLoadBase = 0.100, MillPlungeFraction = 0.50,
                MillDocFraction = 1.20,
                LatheCuttingSpeed = 600, LatheFeedPerRev = 0.350, LatheRoughingDoc = 4.00
            },
            new MaterialDefinition
            {
                Name = "MDF / Rétegelt", Category = "Fa",
                MillCuttingSpeed = 450, MillChipLoadBase = 0.080, MillPlungeFraction = 0.50,
                MillDocFraction = 1.00,
                LatheCuttingSpeed = 500, LatheFeedPerRev = 0.300, LatheRoughingDoc = 3.00
            },
        };
    }
}
