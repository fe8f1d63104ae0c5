/*
 * Turns an STL model mounted on a rotary axis into a list of motion segments for one of three
 * strategies: indexed passes at fixed angles, simultaneous face-and-corner passes, or wrapped
 * full-turn passes. Every path starts from a polar radius map, built by sampling each triangle
 * densely and keeping, for each angle sector and axial cell, the largest distance from the rotary
 * axis. The strategies share the same tool and stock defaults, a radial step-down schedule from
 * the stock radius toward the smallest finished radius, and a windowed profile sample that gives
 * the height at an angle and axial position. An optional CSV dump of the map and face analysis,
 * switched by two static properties, runs between map building and path generation and swallows
 * its own errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Media.Media3D;

namespace CncController.Models.Cam;

/// <summary>
/// Forgótengelyes STL marási megmunkálás mozgás-szegmenseinek generálása
/// a bemeneti STL és a műveletparaméterek alapján. Egyszerűsített megoldás: a
/// stratégiák (<see cref="RotaryStrategy"/>) a poláris sugártérképből dolgoznak.
/// </summary>
public static class MillRotaryToolpathGenerator
{
    /// <summary>Felépíti a poláris sugártérképet, és a megadott stratégiával
    /// legenerálja az útvonalat.</summary>
    public static List<MotionSegment> Generate(MillRotaryOperation op)
    {
        // The map built next is used by the diagnostics and by whichever strategy runs, so it is
        // computed only once per Generate call.
        if (op == null) throw new ArgumentNullException(nameof(op));
        var map = BuildPolarMap(op);
        if (DiagnosticsEnabled) WriteDiagnostics(op, map);

        // Simultaneous and Wrap are matched explicitly; every other enum value falls through to
        // the indexed strategy.
        return op.Strategy switch
        {
            RotaryStrategy.Simultaneous => GenerateSimultaneous(op, map),
            RotaryStrategy.Wrap => GenerateWrap(op, map),
            _ => GenerateIndexed(op, map),
        };
    }

    /// <summary>Felépíti a <see cref="RotaryPolarMap"/>-et az op forgástengelyéhez
    /// + STL-hez. A raszter felbontását <c>op.RasterResolution</c>, az ívlépést
    /// <c>op.AngularStepDeg</c> határozza meg.</summary>
    public static RotaryPolarMap BuildPolarMap(MillRotaryOperation op)
    {
        if (op == null) throw new ArgumentNullException(nameof(op));
        // The map's extent and radii come entirely from the triangles, so an operation with no STL
        // or an empty STL is rejected.
        if (op.Stl == null || op.Stl.Triangles.Count == 0)
            throw new ArgumentException("A művelethez nincs betöltött STL.", nameof(op));

        var stl = op.Stl;
        double minAlong, maxAlong;
        // The axial range is the model's bounding-box extent along the rotary axis; any axis value
        // other than X or Y is treated as Z, the same choice Decompose makes.
        switch (op.Axis)
        {
            case RotaryAxis.AxisX: minAlong = stl.Min.X; maxAlong = stl.Max.X; break;
            case RotaryAxis.AxisY: minAlong = stl.Min.Y; maxAlong = stl.Max.Y; break;
            default: minAlong = stl.Min.Z; maxAlong = stl.Max.Z; break;
        }
        double along = maxAlong - minAlong;
        // A zero axial extent leaves no range to split into cells, so it is refused before the map
        // is allocated.
        if (along <= 1e-6) throw new ArgumentException("A forgástengely menti kiterjedés nulla.", nameof(op));

        // Non-positive resolution falls back to 0.3. The cell count covers the extent plus one
        // endpoint: an extent of 20 at 0.5 gives ceil(40)+1 = 41 cells, so AlongStep comes out as
        // 20/40 = 0.5.
        double res = op.RasterResolution > 0 ? op.RasterResolution : 0.3;
        int nx = Math.Max(2, (int)Math.Ceiling(along / res) + 1);
        // Sector count is the rounded number of steps per turn, never below 8: the 5 degree
        // default gives 72 sectors, while a 60 degree step would give 6 and be raised to 8.
        double angStep = op.AngularStepDeg > 0 ? op.AngularStepDeg : 5.0;
        int na = Math.Max(8, (int)Math.Round(360.0 / angStep));
        // Every cell starts at zero; cells no triangle sample reaches stay zero, which the profile
        // code treats as empty.
        var map = new RotaryPolarMap(op.Axis, na, nx, minAlong, maxAlong, op.AxisCenterA, op.AxisCenterB);

        // maxR is threaded by reference through all triangles so it ends as the largest sample
        // radius; it must be stored after the loop because MinFinishedRadius and the stock-radius
        // fallbacks read MaxRadius.
        double maxR = 0;
        foreach (var t in stl.Triangles)
            AccumTriangle(map, op.Axis, t, ref maxR);

        map.SetMaxRadius(maxR);
        return map;
    }

    // -- Háromszög-projekció --------------------------------------------------

    private static void AccumTriangle(RotaryPolarMap map, RotaryAxis axis, StlModel.Triangle t, ref double maxR)
    {
        // Each vertex is split into its position along the axis and its two offsets from the axis
        // centre, so the sampling below works in cylindrical terms.
        Decompose(axis, t.V0, map.CenterA, map.CenterB, out double a0, out double u0, out double v0);
        Decompose(axis, t.V1, map.CenterA, map.CenterB, out double a1, out double u1, out double v1);
        Decompose(axis, t.V2, map.CenterA, map.CenterB, out double a2, out double u2, out double v2);

        // The spans measure how long the triangle is along the axis and how wide it is across it,
        // in the plane of the offsets, using its longest edge there.
        double alongSpan = Math.Max(Math.Max(a0, a1), a2) - Math.Min(Math.Min(a0, a1), a2);
        double polarSpan = Math.Max(Distance(u0, v0, u1, v1),
                                    Math.Max(Distance(u1, v1, u2, v2), Distance(u2, v2, u0, v0)));
        double alongStep = Math.Max(map.AlongStep, 1e-6);
        // Sugártól függő ívlépés: egy szögszektor ívhossza a háromszög legnagyobb sugarán.
        double maxRByTri = Math.Max(Math.Sqrt(u0 * u0 + v0 * v0),
                                    Math.Max(Math.Sqrt(u1 * u1 + v1 * v1), Math.Sqrt(u2 * u2 + v2 * v2)));
        // One sector's arc length at the triangle's outer radius; the tiny floors keep a triangle
        // touching the axis from producing a zero step.
        double polarStep = Math.Max(1e-6, (2 * Math.PI * Math.Max(maxRByTri, 1e-6)) / map.Na);
        // Example: alongSpan 2 with AlongStep 0.5 gives 5; polarSpan 3 with an outer radius of 10
        // and 72 sectors gives a polarStep near 0.87, so the finer step 0.5 is used and npolar =
        // 7; grid = 14, which is 120 barycentric samples.
        int na = (int)Math.Ceiling(alongSpan / alongStep) + 1;
        int npolar = (int)Math.Ceiling(polarSpan / Math.Min(alongStep, polarStep)) + 1;
        // Doubling oversamples relative to the cell size; the clamp keeps small triangles at grid
        // 2 or more and caps large ones at 256, which is at most 33153 samples per triangle.
        int grid = Math.Clamp(Math.Max(na, npolar) * 2, 2, 256);
        // The loops walk a triangular lattice of weights u, v and w = 1 - u - v; the cases u = 1,
        // v = 1 and w = 1 fall exactly on the three vertices, so vertex radii always reach the
        // map.
        for (int i0 = 0; i0 <= grid; i0++)
        {
            double u = i0 / (double)grid;
            for (int j0 = 0; j0 <= grid - i0; j0++)
            {
                double v = j0 / (double)grid;
                double w = 1.0 - u - v;
                // The j0 bound already keeps w non-negative; this tolerance only drops samples
                // pushed below zero by rounding.
                if (w < -1e-9) continue;
                double x = u * a0 + v * a1 + w * a2;
                double y = u * u0 + v * u1 + w * u2;
                double z = u * v0 + v * v1 + w * v2;
                double r = Math.Sqrt(y * y + z * z);
                if (r > maxR) maxR = r;

                // The axial position is rounded to the nearest cell, whereas the angle below is
                // floored into its sector; both indices are clamped so edge samples land in the
                // outermost cells.
                int ix = (int)((x - map.MinAlong) / alongStep + 0.5);
                ix = ix < 0 ? 0 : ix >= map.Nx ? map.Nx - 1 : ix;
                // Atan2 returns -180..180 degrees; shifting negatives by 360 gives the 0..360
                // range the sectors use, so -90 becomes 270, which is sector 54 with 5 degree
                // sectors.
                double ang = Math.Atan2(z, y) * 180.0 / Math.PI;
                if (ang < 0) ang += 360.0;
                int ia = (int)(ang / map.AngleStepDeg);
                ia = ia < 0 ? 0 : ia >= map.Na ? map.Na - 1 : ia;
                int idx = ia * map.Nx + ix;
                // Only the maximum per cell survives, so the map holds the outer envelope seen
                // from the axis and any surface inside it is lost.
                if (r > map.Radius[idx]) map.Radius[idx] = (float)r;
            }
        }
    }

    /// <summary>
    /// Planar distance in the offset plane, used to find the triangle's longest edge across the
    /// axis.
    /// </summary>
    private static double Distance(double ax, double ay, double bx, double by)
    {
        double dx = ax - bx, dy = ay - by;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Maps a point to its coordinate on the rotary axis and its offsets in the two perpendicular
    /// axes, with centerA subtracted from the first and centerB from the second.
    /// </summary>
    private static void Decompose(RotaryAxis axis, Point3D p, double centerA, double centerB,
                                  out double along, out double u, out double v)
    {
        switch (axis)
        {
            case RotaryAxis.AxisX:
                along = p.X;
                u = p.Y - centerA;
                v = p.Z - centerB;
                break;
            case RotaryAxis.AxisY:
                along = p.Y;
                u = p.X - centerA;
                v = p.Z - centerB;
                break;
            default:
                along = p.Z;
                u = p.X - centerA;
                v = p.Y - centerB;
                break;
        }
    }

    // -- Diagnosztika (CSV) ------------------------------------------------------

    /// <summary>Ha true, a <see cref="Generate"/> hívásakor kiírjuk az időbélyeges
    /// diagnosztikai CSV-t (<see cref="DiagnosticsDirectory"/>).
    /// Alap: false.</summary>
    public static bool DiagnosticsEnabled { get; set; }

    /// <summary>A diagnosztika-fájlok mappája. Üres = <c>AppContext.BaseDirectory</c>.</summary>
    public static string? DiagnosticsDirectory { get; set; }

    /// <summary>Kiírja az időbélyeges rotary-diagnosztikai CSV-t: meta (stratégia,
    /// tengely, nyersdarab-sugár, szerszám-sugár, finish-ráhagyás, raszter/szektor
    /// felbontás), a szögenkénti profil, a teljes poláris raszterrács, valamint a
    /// lapközéppontonkénti felület-apotéma/sarok-sugár három tengely menti
    /// pozícióban. Hibát nem dob.</summary>
    public static void WriteDiagnostics(MillRotaryOperation op, RotaryPolarMap map)
    {
        // Null inputs return silently; everything after runs inside a catch-all, so a file-system
        // or formatting failure cannot abort Generate.
        if (op == null || map == null) return;
        try
        {
            // A blank or missing directory falls back to the application base folder;
            // CreateDirectory does nothing when the folder already exists.
            string dir = string.IsNullOrWhiteSpace(DiagnosticsDirectory)
                ? AppContext.BaseDirectory : DiagnosticsDirectory!;
            Directory.CreateDirectory(dir);
            // The file name holds the strategy and local time to the second, so two runs with the
            // same strategy in the same second write to the same file.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string path = Path.Combine(dir, $"rotary_diag_{op.Strategy}_{stamp}.csv");
            // Invariant culture keeps dots as decimal separators, so the semicolon-separated
            // columns read the same in every locale.
            var ci = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();

            // Tool and stock defaults repeat those of the strategies, so the logged values match
            // what generation uses.
            double toolD = op.Tool?.Diameter > 0 ? op.Tool!.Diameter : 3.0;
            double toolR = toolD * 0.5;
            // Nyersdarab-sugár: ha ismert (op.StockRadius > 0), azt használjuk.
            double stockR = op.StockRadius > 0 ? op.StockRadius : map.MaxRadius;
            if (stockR <= 0) stockR = Math.Max(map.MaxRadius, 1.0);
            double minFinishedRadius = MinFinishedRadius(map);

            sb.AppendLine("# Rotary toolpath diagnostics");
            sb.AppendLine($"# generated;{DateTime.Now.ToString("o", ci)}");
            sb.AppendLine($"# strategy;{op.Strategy}");
            sb.AppendLine($"# axis;{op.Axis}");
            sb.AppendLine($"# stl;{op.Stl?.Name}");
            sb.AppendLine($"# triangles;{op.Stl?.Triangles.Count.ToString(ci)}");
            if (op.Stl != null)
            {
                sb.AppendLine($"# bbox_min;{op.Stl.Min.X.ToString("0.###", ci)};{op.Stl.Min.Y.ToString("0.###", ci)};{op.Stl.Min.Z.ToString("0.###", ci)}");
                sb.AppendLine($"# bbox_max;{op.Stl.Max.X.ToString("0.###", ci)};{op.Stl.Max.Y.ToString("0.###", ci)};{op.Stl.Max.Z.ToString("0.###", ci)}");
            }
            sb.AppendLine($"# axisCenterA;{op.AxisCenterA.ToString("0.###", ci)};axisCenterB;{op.AxisCenterB.ToString("0.###", ci)}");
            sb.AppendLine($"# stockRadius;{stockR.ToString("0.###", ci)}");
            sb.AppendLine($"# toolDia;{toolD.ToString("0.###", ci)};toolR;{toolR.ToString("0.###", ci)}");
            sb.AppendLine($"# finishAllowance;{op.FinishAllowance.ToString("0.###", ci)}");
            sb.AppendLine($"# rasterResolution;{op.RasterResolution.ToString("0.###", ci)}");
            sb.AppendLine($"# angularStepDeg;{op.AngularStepDeg.ToString("0.###", ci)}");
            sb.AppendLine($"# sides;{op.Sides.ToString(ci)}");
            sb.AppendLine($"# map.Na;{map.Na.ToString(ci)};map.Nx;{map.Nx.ToString(ci)}");
            sb.AppendLine($"# map.MinAlong;{map.MinAlong.ToString("0.###", ci)};map.MaxAlong;{map.MaxAlong.ToString("0.###", ci)}");
            sb.AppendLine($"# map.AlongStep;{map.AlongStep.ToString("0.####", ci)};map.AngleStepDeg;{map.AngleStepDeg.ToString("0.####", ci)}");
            sb.AppendLine($"# map.MaxRadius;{map.MaxRadius.ToString("0.###", ci)};minFinishedRadius;{minFinishedRadius.ToString("0.###", ci)}");
            sb.AppendLine();

            // 1) Szögenkénti profil: a tengely menti legnagyobb sugár.
            var profile = AngularProfile(map);
            // The profile minimum skips zero sectors, which hold no surface; if every sector is
            // zero it reports 0 rather than double.MaxValue.
            double profileMin = double.MaxValue, profileMax = 0;
            for (int ia1 = 0; ia1 < profile.Length; ia1++)
            {
                if (profile[ia1] > 0 && profile[ia1] < profileMin) profileMin = profile[ia1];
                if (profile[ia1] > profileMax) profileMax = profile[ia1];
            }
            if (profileMin == double.MaxValue) profileMin = 0;
            sb.AppendLine("## AngularProfile (per angle, axial-max radius)");
            sb.AppendLine($"# profile_minRadius;{profileMin.ToString("0.###", ci)};profile_maxRadius;{profileMax.ToString("0.###", ci)}");
            sb.AppendLine("ia;angleDeg;radius");
            for (int ia1 = 0; ia1 < profile.Length; ia1++)
            {
                sb.AppendLine($"{ia1.ToString(ci)};{map.AngleDegAt(ia1).ToString("0.###", ci)};{profile[ia1].ToString("0.####", ci)}");
            }
            sb.AppendLine();

            // 2) Teljes raszterrács: RadiusAt(ia, ix).
            sb.AppendLine("## PolarGrid (RadiusAt per angle x axial cell)");
            sb.AppendLine("ia;angleDeg;ix;alongMm;radius");
            // One row per cell, so this section has Na * Nx rows, for example 72 * 41 = 2952.
            for (int ia2 = 0; ia2 < map.Na; ia2++)
            {
                double angDeg = map.AngleDegAt(ia2);
                for (int ix = 0; ix < map.Nx; ix++)
                {
                    float rv = map.RadiusAt(ia2, ix);
                    sb.AppendLine($"{ia2.ToString(ci)};{angDeg.ToString("0.###", ci)};{ix.ToString(ci)};{map.AlongAt(ix).ToString("0.###", ci)};{rv.ToString("0.####", ci)}");
                }
            }
            sb.AppendLine();

            // 3) Stratégia-specifikus szelvények: Simultaneous felület/sarok-szelvények.
            var faceCenters = DetermineFaceCenters(op, map);
            sb.AppendLine($"## FaceProfile (Simultaneous Z source: zFace = apothem + toolR, zCorner = cornerR + toolR)");
            // Face centres come straight from DetermineFaceCenters, without the two-face fallback
            // GenerateSimultaneous applies, so this section can list a single face.
            sb.AppendLine($"# faceCount;{faceCenters.Length.ToString(ci)}");
            sb.AppendLine($"# faceCenters_deg;{string.Join(";", Array.ConvertAll(faceCenters, d => d.ToString("0.##", ci)))}");
            sb.AppendLine("face;aFaceDeg;alongMm;cutR;apothem;cornerR;zFace;zCorner;sampleRaw");
            // Whether the stock is above or below the smallest finished radius, cutRC works out to
            // minFinishedRadius, the cut radius of the final step-down level, so the rows describe
            // the finishing pass.
            double maxRC = Math.Max(0, stockR - minFinishedRadius);
            double cutRC = Math.Max(minFinishedRadius, stockR - maxRC);
            // Each face is evaluated at the start, middle and end of the axial range, giving three
            // rows per face.
            var diagAlong = new[] { map.MinAlong, (map.MinAlong + map.MaxAlong) * 0.5, map.MaxAlong };
            {
                int nf = faceCenters.Length;
                for (int f = 0; f < nf; f++)
                {
                    double f0 = faceCenters[f];
                    // The modulo pairs the last face with the first, so its corner crosses 360
                    // degrees.
                    double f1 = faceCenters[(f + 1) % nf];
                    foreach (double minAt in diagAlong)
                    {
                        double ap = FaceApothem(map, op, f0, minAt, cutRC, toolR);
                        double cr = CornerRadius(map, op, f0, f1, minAt, cutRC, toolR);
                        double sRaw = SampleProfileRadius(map, NormDeg(f0), minAt, cutRC, op.FinishAllowance, toolR);
                        // Adding the tool radius mirrors GenerateSimultaneous, which places Z at
                        // the sampled radius plus the tool radius.
                        double zFace = ap + toolR;
                        double zCorner = cr + toolR;
                        sb.AppendLine($"{f.ToString(ci)};{f0.ToString("0.###", ci)};{minAt.ToString("0.###", ci)};{cutRC.ToString("0.###", ci)};{ap.ToString("0.####", ci)};{cr.ToString("0.####", ci)};{zFace.ToString("0.####", ci)};{zCorner.ToString("0.####", ci)};{sRaw.ToString("0.####", ci)}");
                    }
                }
            }

            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }
        catch
        {
            // Diagnosztika nem befolyásolhatja a generálást.
        }
    }

    // -- Stratégia: Indexált ------------------------------------------------

    public static List<MotionSegment> GenerateIndexed(MillRotaryOperation op)
    {
        // Builds a fresh map on every call; the two-argument overload reuses an existing one.
        if (op == null) throw new ArgumentNullException(nameof(op));
        var map = BuildPolarMap(op);
        return GenerateIndexed(op, map);
    }

    /// <summary>
    /// For every indexed angle and every radial level, indexes A at safe height, plunges at one
    /// axial end and cuts a straight stroke to the other end following the profile sampled at that
    /// angle, then retracts without changing A.
    /// </summary>
    public static List<MotionSegment> GenerateIndexed(MillRotaryOperation op, RotaryPolarMap map)
    {
        var segs = new List<MotionSegment>();
        // Missing or non-positive tool values fall back to a diameter of 3, feed 300 and a plunge
        // of 40% of feed; safe Z is at least 2 above the stock radius.
        double toolD = op.Tool?.Diameter > 0 ? op.Tool!.Diameter : 3.0;
        double toolR = toolD * 0.5;
        double stockR = op.StockRadius > 0 ? op.StockRadius : map.MaxRadius;
        if (stockR <= 0) stockR = Math.Max(map.MaxRadius, 1.0);
        double safeZ = stockR + Math.Max(op.SafeHeight, 2.0);
        double feed = op.Tool?.FeedRate > 0 ? op.Tool!.FeedRate : 300;
        double plunge = op.Tool?.PlungeRate > 0 ? op.Tool!.PlungeRate : feed * 0.4;
        // Fixed rotary feed handed to every index move.
        double aFeed = 3000;
        // Axial step is the step-over percentage of the tool diameter, floored at 5%: 40 on a 6
        // diameter tool gives 2.4, while 0 gives 0.3.
        double ae = Math.Max(0.05, op.AxialStepOverPercent / 100.0) * toolD;
        double minAlong = map.MinAlong, maxAlong = map.MaxAlong;
        double minFinishedRadius = MinFinishedRadius(map);
        // maxRC is the depth from stock to the smallest finished radius; with stock 20, finished
        // 12 and step-down 3 there are ceil(8/3) = 3 levels. A non-positive step-down means one
        // level taking the full depth, and a zero depth still gives one level.
        double maxRC = Math.Max(0, stockR - minFinishedRadius);
        double radialStep = op.RadialStepDown > 0 ? op.RadialStepDown : maxRC;
        int radialLevels = radialStep <= 0 ? 1 : Math.Max(1, (int)Math.Ceiling(maxRC / radialStep));
        double angStep = op.AngularStepDeg > 0 ? op.AngularStepDeg : 5.0;
        // The angle count is the rounded step count with a floor of only 1, so indexed angles need
        // not coincide with sector centres; AngleIndex floors each into its sector.
        int sides = Math.Max(1, (int)Math.Round(360.0 / angStep));

        AddRapid(segs, minAlong, 0, safeZ);
        for (int s = 0; s < sides; s++)
        {
            double aDeg = s * (360.0 / sides);
            for (int leveli = 0; leveli < radialLevels; leveli++)
            {
                double removeFromStock = (leveli + 1) * radialStep;
                // The last level is forced to the full depth, so the step-down example above
                // removes 3, 6 and then 8 rather than 9.
                if (leveli == radialLevels - 1) removeFromStock = maxRC;
                // Odd levels run from maxAlong back to minAlong, so each level begins at the end
                // where the previous level at this angle retracted.
                bool reverse = (leveli % 2) == 1;

                // Rapid index at safe Z, moving X to the stroke start and A to the target angle in
                // the same segment.
                AddRotaryIndex(segs, aDeg, GetAlongStart(minAlong, maxAlong, reverse), safeZ, aFeed);
                // This radius floors every sample of the level, so shallow levels follow a
                // cylinder at stock minus depth and only deeper levels reach the profile itself.
                double cutRSample = ProfileCutRadius(map, aDeg, stockR, minFinishedRadius, removeFromStock, op.FinishAllowance);
                double entryAlong = GetAlongStart(minAlong, maxAlong, reverse);
                double z0 = SampleProfileRadius(map, aDeg, entryAlong, cutRSample, op.FinishAllowance, toolR);
                AddPlunge(segs, entryAlong, 0, z0, plunge, aDeg);

                // Evenly spaced points from one end to the other, at least two; point 0 is the
                // plunge position, so cuts start at index 1. An extent of 30 with a step of 2.4
                // gives ceil(12.5)+1 = 14 points.
                int strokes = Math.Max(2, (int)Math.Ceiling((maxAlong - minAlong) / ae) + 1);
                for (int si = 1; si < strokes; si++)
                {
                    double frac = si / (double)(strokes - 1);
                    double along = reverse ? maxAlong - frac * (maxAlong - minAlong) : minAlong + frac * (maxAlong - minAlong);
                    double z = SampleProfileRadius(map, aDeg, along, cutRSample, op.FinishAllowance, toolR);
                    AddCut(segs, along, 0, z, feed, aDeg);
                }
                double retractAlong = reverse ? minAlong : maxAlong;
                // The retract repeats the current angle; the next index move changes it.
                AddRapid(segs, retractAlong, 0, safeZ, 0, aDeg);
            }
        }
        // Final rapid to safe height, carrying no A target.
        AddRapid(segs, maxAlong, 0, safeZ);
        return segs;
    }

    /// <summary>Legkisebb előállítandó sugár: a <see cref="RotaryPolarMap"/>
    /// <c>MaxRadius * 0.2</c> feletti értékei közül a legkisebb; ha nincs ilyen,
    /// a <c>MaxRadius</c>.</summary>
    private static double MinFinishedRadius(RotaryPolarMap map)
    {
        // Example: MaxRadius 25 gives a threshold of 5; among cells 0, 3, 12 and 25 the result is
        // 12, so empty cells and thin slivers near the axis cannot set the finishing depth. With
        // MaxRadius 0 no cell passes and 0 is returned.
        double thresh = map.MaxRadius * 0.2;
        double m = double.MaxValue;
        for (int i = 0; i < map.Radius.Length; i++)
        {
            float rr = map.Radius[i];
            if (rr > thresh && rr < m) m = rr;
        }
        return m == double.MaxValue ? map.MaxRadius : m;
    }

    /// <summary>Az adott fogásszint vágási sugara: a nyersdarab-sugárból levonjuk a
    /// leveendő anyagot, alulról a legkisebb kész sugárral korlátozva, majd hozzáadjuk
    /// a ráhagyást.</summary>
    private static double ProfileCutRadius(RotaryPolarMap map, double aDeg, double stockR,
                                           double minTargetR, double removeFromStock,
                                           double allowance)
    {
        // Example: stock 20, removal 6, floor 12 and allowance 0.2 give 14.2; a removal of 9 would
        // give 11, raised to 12 and returned as 12.2.
        double cutR = stockR - removeFromStock;
        if (cutR < minTargetR) cutR = minTargetR;
        return cutR + allowance;
    }

    /// <summary>A szerszámközéppont sugara egy szögnél és tengely menti pozíciónál:
    /// a szerszámsugárnyi tengely menti ablakban vett legnagyobb profil-sugár plusz a
    /// ráhagyás, alulról a <paramref name="cutR"/>-rel korlátozva.</summary>
    private static double SampleProfileRadius(RotaryPolarMap map, double aDeg, double along,
                                              double cutR, double allowance, double toolR)
    {
        // Only the single sector containing aDeg is read; the tool's width is covered only along
        // the axis.
        int ia = AngleIndex(map, aDeg);
        int cx = (int)Math.Round((along - map.MinAlong) / Math.Max(map.AlongStep, 1e-9));
        if (cx < 0) cx = 0; else if (cx >= map.Nx) cx = map.Nx - 1;
        // span is the tool radius in cells: toolR 1.5 with AlongStep 0.5 gives 3, a window of 7
        // cells centred on cx; cells past the map ends are skipped, not clamped.
        int span = Math.Max(0, (int)Math.Round(toolR / Math.Max(map.AlongStep, 1e-9)));
        double acc = 0;
        for (int ix = -span; ix <= span; ix++)
        {
            int cix = cx + ix;
            if (cix < 0 || cix >= map.Nx) continue;
            float rv = map.RadiusAt(ia, cix);
            if (rv > acc) acc = rv;
        }
        // toolR only widens the window and is not added to the result; the allowance is added to
        // the surface before the floor, so wherever the surface lies below cutR the result is
        // cutR.
        acc += allowance;
        if (acc < cutR) acc = cutR;
        return acc;
    }

    private static int AngleIndex(RotaryPolarMap map, double aDeg)
    {
        // Normalises first so negative or over-360 angles map correctly: -7.5 becomes 352.5, index
        // 70 with 5 degree sectors. A sector centre from AngleDegAt maps back to its own index.
        double a = aDeg % 360.0;
        if (a < 0) a += 360.0;
        int ia = (int)(a / map.AngleStepDeg);
        if (ia < 0) ia = 0; else if (ia >= map.Na) ia = map.Na - 1;
        return ia;
    }

    private static double GetAlongStart(double minAlong, double maxAlong, bool reverse)
        => reverse ? maxAlong : minAlong;

    /// <summary>
    /// A NaN angle attaches no A target, otherwise the rapid also moves A; the segment gets feed 0,
    /// the flag value true that cut segments pass as false, and the Retract type.
    /// </summary>
    private static void AddRapid(List<MotionSegment> segs, double x, double y, double z, int line = 0, double aDeg = double.NaN)
    {
        var seg = new MotionSegment(x, y, z, 0, true) { SourceLine = line, MoveType = SegmentMoveType.Retract };
        if (!double.IsNaN(aDeg)) { seg.IsAAxisMove = true; seg.ATarget = aDeg; }
        segs.Add(seg);
    }

    /// <summary>
    /// Index move with Y fixed at 0 and the rotary feed attached, typed Approach.
    /// </summary>
    private static void AddRotaryIndex(List<MotionSegment> segs, double aDeg, double x, double z, double aFeedDegPerMin, int line = 0)
    {
        var seg = new MotionSegment(x, 0, z, 0, true) { SourceLine = line, MoveType = SegmentMoveType.Approach, IsAAxisMove = true, ATarget = aDeg, AAxisFeedDegPerMin = aFeedDegPerMin };
        segs.Add(seg);
    }

    /// <summary>
    /// Feed move down to the entry depth at the current angle, typed Approach.
    /// </summary>
    private static void AddPlunge(List<MotionSegment> segs, double x, double y, double z, double feed, double aDeg, int line = 0)
    {
        var seg = new MotionSegment(x, y, z, feed, false) { SourceLine = line, MoveType = SegmentMoveType.Approach, IsAAxisMove = true, ATarget = aDeg };
        segs.Add(seg);
    }

    /// <summary>
    /// Profile-following feed move typed Normal; the angle is repeated on every cut so each segment
    /// carries its own A.
    /// </summary>
    private static void AddCut(List<MotionSegment> segs, double x, double y, double z, double feed, double aDeg, int line = 0)
    {
        var seg = new MotionSegment(x, y, z, feed, false) { SourceLine = line, MoveType = SegmentMoveType.Normal, IsAAxisMove = true, ATarget = aDeg };
        segs.Add(seg);
    }

    // -- Stratégia: Szimultán ------------------------------------

    public static List<MotionSegment> GenerateSimultaneous(MillRotaryOperation op)
    {
        // Builds a fresh map on every call; the two-argument overload reuses an existing one.
        if (op == null) throw new ArgumentNullException(nameof(op));
        var map = BuildPolarMap(op);
        return GenerateSimultaneous(op, map);
    }

    /// <summary>
    /// For each level and each axial stroke, goes round every face in turn: a straight cut across
    /// the flat at its radius, then a corner sweep turning A to the next face while the radius
    /// rises toward the corner radius. Strokes always run from minAlong to maxAlong, and after the
    /// first plunge there is no retract between faces, strokes or levels.
    /// </summary>
    public static List<MotionSegment> GenerateSimultaneous(MillRotaryOperation op, RotaryPolarMap map)
    {
        var segs = new List<MotionSegment>();
        double toolD = op.Tool?.Diameter > 0 ? op.Tool!.Diameter : 3.0;
        double toolR = toolD * 0.5;
        double stockR = op.StockRadius > 0 ? op.StockRadius : map.MaxRadius;
        if (stockR <= 0) stockR = Math.Max(map.MaxRadius, 1.0);
        double safeZ = stockR + Math.Max(op.SafeHeight, 2.0);
        double feed = op.Tool?.FeedRate > 0 ? op.Tool!.FeedRate : 300;
        double plunge = op.Tool?.PlungeRate > 0 ? op.Tool!.PlungeRate : feed * 0.4;
        double ae = Math.Max(0.05, op.AxialStepOverPercent / 100.0) * toolD;
        double minAlong = map.MinAlong, maxAlong = map.MaxAlong;
        // Same axial stroke count as Wrap, with a floor of 1 instead of the indexed strategy's 2.
        int nStrokes = Math.Max(1, (int)Math.Ceiling((maxAlong - minAlong) / ae) + 1);
        double minFinishedRadius = MinFinishedRadius(map);
        double maxRC = Math.Max(0, stockR - minFinishedRadius);
        double radialStep = op.RadialStepDown > 0 ? op.RadialStepDown : maxRC;
        int radialLevels = radialStep <= 0 ? 1 : Math.Max(1, (int)Math.Ceiling(maxRC / radialStep));

        double[] faceCenters = DetermineFaceCenters(op, map);
        int nFaces = faceCenters.Length;
        // Fewer than two faces cannot form a face-to-corner loop, so two opposite faces at 0 and
        // 180 are used instead.
        if (nFaces < 2) faceCenters = new[] { 0.0, 180.0 };
        nFaces = faceCenters.Length;

        // Default here is 3 degrees, finer than the 5 used elsewhere; it only sets how many steps
        // each corner sweep takes.
        double angStep = op.AngularStepDeg > 0 ? op.AngularStepDeg : 3.0;
        bool first = true;

        for (int leveli = 0; leveli < radialLevels; leveli++)
        {
            double removeFromStock = (leveli + 1) * radialStep;
            if (leveli == radialLevels - 1) removeFromStock = maxRC;
            double cutR = stockR - removeFromStock;
            // Unlike the indexed strategy, no allowance is added to this floor; FaceApothem adds
            // it to the sampled surface and then floors at cutR.
            if (cutR < minFinishedRadius) cutR = minFinishedRadius;

            for (int si = 0; si < nStrokes; si++)
            {
                double frac = nStrokes > 1 ? si / (double)(nStrokes - 1) : 0;
                double along = minAlong + frac * (maxAlong - minAlong);

                for (int f = 0; f < nFaces; f++)
                {
                    double aFace = faceCenters[f];
                    double aNext = faceCenters[(f + 1) % nFaces];
                    // Span to the next face, normalised into (0, 360]; two coincident centres give
                    // 0, which becomes a full turn.
                    double aSpan = NormDeg(aNext - aFace);
                    if (aSpan <= 0) aSpan += 360.0;

                    // Radius of the flat at the face centre, from the windowed profile sample.
                    double faceR = FaceApothem(map, op, aFace, along, cutR, toolR);
                    // Z adds the tool radius to that flat radius. The half-width next is the
                    // flat's half-length for a regular polygon, capped by the half-chord of the
                    // stock circle at that radius: a 60 degree span and radius 10 give 10 * tan 30
                    // ≈ 5.77, and stock 12 gives sqrt(44) ≈ 6.63, so 5.77 is used. With two faces
                    // the span is 180, the tangent is enormous and the stock chord decides.
                    double z = faceR + toolR;
                    // A lap félszélessége az apotéma és a lap szögtartománya alapján.
                    double polarWidth = Math.Min(FaceHalfWidth(faceR, aSpan),
                                                 Math.Sqrt(Math.Max(0, stockR * stockR - faceR * faceR)));

                    // Only the first face of the whole path gets a rapid and plunge; every later
                    // face continues from the previous corner sweep, which ended at Y =
                    // -polarWidth and with A on this face's angle (shifted by 360 after the wrap).
                    bool plungeSeg = first && f == 0;
                    if (plungeSeg)
                    {
                        AddRapid(segs, along, -polarWidth, safeZ, 0, aFace);
                        AddSimCut(segs, along, -polarWidth, z, plunge, aFace, plunge: true);
                        AddSimCut(segs, along, +polarWidth, z, feed, aFace, plunge: false);
                        first = false;
                    }
                    else
                    {
                        AddSimCut(segs, along, -polarWidth, z, feed, aFace, plunge: false);
                        AddSimCut(segs, along, +polarWidth, z, feed, aFace, plunge: false);
                    }

                    double cornerR = CornerRadius(map, op, aFace, aNext, along, cutR, toolR);
                    // At least two steps: a 60 degree span at 3 degrees gives 20.
                    int cornerSteps = Math.Max(2, (int)Math.Ceiling(aSpan / angStep));
                    for (int csi = 1; csi <= cornerSteps; csi++)
                    {
                        double frac2 = csi / (double)cornerSteps;
                        double aCorner = aFace + frac2 * aSpan;
                        // sin(frac2 * pi) is 0 at both ends and 1 halfway, so the radius starts at
                        // faceR, reaches cornerR mid-corner and returns to faceR as A arrives at
                        // the next face; with faceR 10 and cornerR 11.5 the midpoint Z is 11.5
                        // plus the tool radius.
                        double yOff = Math.Sin(frac2 * Math.PI);
                        double rCorner = faceR + (cornerR - faceR) * yOff;
                        double zCorner = rCorner + toolR;
                        // Y slides linearly from +polarWidth to -polarWidth during the sweep, so
                        // the next face's first cut starts from its negative edge.
                        double polarYCorner = polarWidth + (-polarWidth - polarWidth) * frac2;
                        AddSimCut(segs, along, polarYCorner, zCorner, feed, aCorner, plunge: false);
                    }
                }
            }
        }

        // Final rapid to safe height at the last face's centre angle.
        AddRapid(segs, maxAlong, 0, safeZ, 0, faceCenters[faceCenters.Length - 1]);
        return segs;
    }

    /// <summary>
    /// A Sides of 3 or more gives evenly spaced centres phased to the narrowest angle, so 4 sides
    /// with phase 12 give 12, 102, 192 and 282; otherwise the centres are detected from the
    /// profile's shape.
    /// </summary>
    private static double[] DetermineFaceCenters(MillRotaryOperation op, RotaryPolarMap map)
    {
        int sides = op.Sides;
        if (sides >= 3)
        {
            var centers = new double[sides];
            double phase = MinRadiusAngle(map);
            for (int i = 0; i < sides; i++) centers[i] = NormDeg(phase + i * (360.0 / sides));
            return centers;
        }
        return DetectFaceCentersFromMap(map);
    }

    /// <summary>
    /// Finds the sector with the smallest non-zero profile radius, then refines it by fitting a
    /// parabola through it and its two neighbours.
    /// </summary>
    private static double MinRadiusAngle(RotaryPolarMap map)
    {
        var prof = AngularProfile(map);
        int na = prof.Length;
        int minIdx = 0; double minR = double.MaxValue;
        for (int ia = 0; ia < na; ia++)
        {
            if (prof[ia] > 0 && prof[ia] < minR) { minR = prof[ia]; minIdx = ia; }
        }
        double sub = 0;
        if (na >= 3)
        {
            double rm = prof[(minIdx - 1 + na) % na], r0 = prof[minIdx], rp = prof[(minIdx + 1) % na];
            if (rm > 0 && r0 > 0 && rp > 0)
            {
                // Parabola vertex offset in sectors, clamped to half a sector: rm 10.2, r0 10 and
                // rp 10.4 give d = 0.6 and sub = -0.1/0.6 ≈ -0.17, a shift toward the smaller
                // neighbour rm. A flat triple leaves sub at 0.
                double d = rm - 2 * r0 + rp;
                if (Math.Abs(d) > 1e-9)
                    sub = Math.Clamp(0.5 * (rm - rp) / d, -0.5, 0.5);
            }
        }
        // The base angle is the sector centre, since AngleDegAt adds half a step.
        return NormDeg(map.AngleDegAt(minIdx) + sub * map.AngleStepDeg);
    }

    /// <summary>
    /// Face centres are local minima of the smoothed angular profile that lie in its lower half,
    /// clustered so each flat yields one angle.
    /// </summary>
    private static double[] DetectFaceCentersFromMap(RotaryPolarMap map)
    {
        var prof = AngularProfile(map);
        int na = prof.Length;
        if (na < 6)
            return new[] { 0.0, 180.0 };

        // A three-sector circular moving average suppresses single-sector noise; the indices wrap,
        // so sector 0 is averaged with the last sector.
        var smoothed = new double[na];
        for (int ia = 0; ia < na; ia++)
        {
            int prev = (ia - 1 + na) % na, next = (ia + 1) % na;
            smoothed[ia] = (prof[prev] + prof[ia] + prof[next]) / 3.0;
        }

        double maxR = 0, minR = double.MaxValue;
        for (int ia = 0; ia < na; ia++)
        {
            if (smoothed[ia] > maxR) maxR = smoothed[ia];
            if (smoothed[ia] > 0 && smoothed[ia] < minR) minR = smoothed[ia];
        }
        // Only sectors at or below the midpoint between the smallest non-zero and the largest
        // radius can be face centres, which excludes the corner peaks.
        double threshold = minR + (maxR - minR) * 0.5;

        var localMinAngles = new List<double>();
        // Window of about 10 degrees each side (72 sectors give 2 sectors); a candidate fails only
        // if some positive neighbour is strictly smaller, so a flat bottom yields several adjacent
        // candidates for the merge below.
        int halfWindow = Math.Max(1, na / 36);
        for (int ia = 0; ia < na; ia++)
        {
            double r = smoothed[ia];
            if (r <= 0 || r > threshold) continue;
            bool isMin = true;
            for (int off = -halfWindow; off <= halfWindow && isMin; off++)
            {
                if (off == 0) continue;
                double other = smoothed[((ia + off) % na + na) % na];
                if (other > 0 && other < r) isMin = false;
            }
            if (isMin) localMinAngles.Add(map.AngleDegAt(ia));
        }

        // Too few minima to form a polygon: fall back to six centres 60 degrees apart, phased to
        // the narrowest angle.
        if (localMinAngles.Count < 3)
        {
            double phase = MinRadiusAngle(map);
            localMinAngles.Clear();
            for (int i = 0; i < 6; i++) localMinAngles.Add(NormDeg(phase + i * 60.0));
        }

        localMinAngles.Sort();
        if (localMinAngles.Count >= 2)
        {
            // Candidates closer than half the average spacing (at least 8 degrees) to a cluster's
            // first member are averaged into one centre: 7.5, 12.5, 127.5 and 247.5 give a
            // threshold of 45 and become 10, 127.5 and 247.5.
            double sectorWidth = 360.0 / localMinAngles.Count;
            double mergeThreshold = Math.Max(8.0, sectorWidth * 0.5);
            var merged = new List<double>();
            int idx = 0;
            while (idx < localMinAngles.Count)
            {
                double cluster = localMinAngles[idx];
                int count = 1;
                int next = idx + 1;
                while (next < localMinAngles.Count && (localMinAngles[next] - localMinAngles[idx]) < mergeThreshold)
                {
                    cluster += localMinAngles[next];
                    count++;
                    next++;
                }
                merged.Add(NormDeg(cluster / count));
                idx = next;
            }
            if (merged.Count >= 2)
            {
                // Sorting can split one cluster across 0/360; if the wrap gap is below the
                // threshold the last and first are averaged with the first shifted by 360, so 355
                // and 5 become 360, normalised to 0.
                double wrapGap = merged[0] + 360.0 - merged[merged.Count - 1];
                if (wrapGap < mergeThreshold)
                {
                    double avg = (merged[merged.Count - 1] + (merged[0] + 360.0)) * 0.5;
                    double mergedFirst = NormDeg(avg);
                    merged.RemoveAt(merged.Count - 1);
                    merged[0] = mergedFirst;
                }
            }
            // Re-sorted because the wrap merge can leave a value near 360 at index 0, as 350 and 6
            // would give 358.
            merged.Sort();
            localMinAngles = merged;
        }

        return localMinAngles.ToArray();
    }

    /// <summary>
    /// Collapses the map along the axis: for each sector the largest radius in any axial cell, or 0
    /// where the sector is empty.
    /// </summary>
    private static double[] AngularProfile(RotaryPolarMap map)
    {
        var prof = new double[map.Na];
        for (int ia = 0; ia < map.Na; ia++)
        {
            double m = 0;
            for (int ix = 0; ix < map.Nx; ix++)
            {
                float rv = map.RadiusAt(ia, ix);
                if (rv > m) m = rv;
            }
            prof[ia] = m;
        }
        return prof;
    }

    private static double FaceApothem(RotaryPolarMap map, MillRotaryOperation op, double aFaceDeg, double along, double cutR, double toolR)
    {
        // SampleProfileRadius already applies the cutR floor, so the result is the windowed
        // surface at the face centre plus allowance, never below cutR.
        double r = SampleProfileRadius(map, NormDeg(aFaceDeg), along, cutR, op.FinishAllowance, toolR);
        if (r < cutR) r = cutR;
        return r;
    }

    private static double CornerRadius(RotaryPolarMap map, MillRotaryOperation op, double aFaceDeg, double aNextDeg, double along, double cutR, double toolR)
    {
        // Corner radius is the profile sampled halfway to the next face, raised to at least the
        // face-centre value, so the sweep's radius never drops below the flat.
        double aSpan = NormDeg(aNextDeg - aFaceDeg);
        if (aSpan <= 0) aSpan += 360.0;
        double aMid = NormDeg(aFaceDeg + aSpan * 0.5);
        double midR = SampleProfileRadius(map, aMid, along, cutR, op.FinishAllowance, toolR);
        double startR = SampleProfileRadius(map, NormDeg(aFaceDeg), along, cutR, op.FinishAllowance, toolR);
        if (midR < startR) midR = startR;
        return midR;
    }

    /// <summary>Egy sík lap félszélessége a középpontjától: apotéma szorozva a lap
    /// szögtartománya felének tangensével (abszolút érték).</summary>
    private static double FaceHalfWidth(double apothem, double faceSpanDeg)
    {
        // Degrees to radians, then apothem * tan(half span); the absolute value covers spans over
        // 180 degrees, where the tangent turns negative.
        double halfAngle = faceSpanDeg * 0.5 * Math.PI / 180.0;
        double width = apothem * Math.Tan(halfAngle);
        if (width < 0) width = -width;
        return width;
    }

    /// <summary>
    /// Segment with an absolute, unwrapped A; the plunge flag only switches the type to Approach.
    /// </summary>
    private static void AddSimCut(List<MotionSegment> segs, double along, double y, double z, double feed, double aAbsDeg, bool plunge)
    {
        var seg = new MotionSegment(along, y, z, feed, false)
        {
            SourceLine = 0,
            MoveType = plunge ? SegmentMoveType.Approach : SegmentMoveType.Normal,
            IsAAxisMove = true,
            ATarget = aAbsDeg,
        };
        segs.Add(seg);
    }

    // -- Stratégia: Burkoló (Wrap) ------------------------------------------------

    public static List<MotionSegment> GenerateWrap(MillRotaryOperation op)
    {
        // Builds a fresh map on every call; the two-argument overload reuses an existing one.
        if (op == null) throw new ArgumentNullException(nameof(op));
        var map = BuildPolarMap(op);
        return GenerateWrap(op, map);
    }

    /// <summary>
    /// Each axial stroke is one full turn of A at a fixed position, with the radius following the
    /// profile at each angular step; strokes alternate turning direction and are joined by a rapid
    /// and a plunge.
    /// </summary>
    public static List<MotionSegment> GenerateWrap(MillRotaryOperation op, RotaryPolarMap map)
    {
        var segs = new List<MotionSegment>();
        double toolD = op.Tool?.Diameter > 0 ? op.Tool!.Diameter : 3.0;
        double toolR = toolD * 0.5;
        double stockR = op.StockRadius > 0 ? op.StockRadius : map.MaxRadius;
        if (stockR <= 0) stockR = Math.Max(map.MaxRadius, 1.0);
        double safeZ = stockR + Math.Max(op.SafeHeight, 2.0);
        double feed = op.Tool?.FeedRate > 0 ? op.Tool!.FeedRate : 300;
        double plunge = op.Tool?.PlungeRate > 0 ? op.Tool!.PlungeRate : feed * 0.4;
        double angStep = op.AngularStepDeg > 0 ? op.AngularStepDeg : 5.0;
        // Steps per turn, at least 8: the 5 degree default gives 72 cut segments per stroke.
        int sides = Math.Max(8, (int)Math.Round(360.0 / angStep));
        double ae = Math.Max(0.05, op.AxialStepOverPercent / 100.0) * toolD;
        double minAlong = map.MinAlong, maxAlong = map.MaxAlong;
        int nStrokes = Math.Max(1, (int)Math.Ceiling((maxAlong - minAlong) / ae) + 1);
        double minFinishedRadius = MinFinishedRadius(map);
        double maxRC = Math.Max(0, stockR - minFinishedRadius);
        double radialStep = op.RadialStepDown > 0 ? op.RadialStepDown : maxRC;
        int radialLevels = radialStep <= 0 ? 1 : Math.Max(1, (int)Math.Ceiling(maxRC / radialStep));

        AddRapid(segs, minAlong, 0, safeZ);
        // Unwrapped A at which the last stroke ended, so the next stroke starts there without
        // spinning back.
        double aPos = 0;

        for (int leveli = 0; leveli < radialLevels; leveli++)
        {
            double removeFromStock = (leveli + 1) * radialStep;
            if (leveli == radialLevels - 1) removeFromStock = maxRC;
            double cutR = stockR - removeFromStock;
            if (cutR < minFinishedRadius) cutR = minFinishedRadius;

            for (int si = 0; si < nStrokes; si++)
            {
                double frac = nStrokes > 1 ? si / (double)(nStrokes - 1) : 0;
                double along = minAlong + frac * (maxAlong - minAlong);
                // Even strokes, including the first, turn positively and odd ones negatively: from
                // 0 the first stroke ends at 360 and the second returns to 0.
                bool reverse = (si % 2) == 0;
                double aStart = aPos;
                double z0 = SampleProfileRadius(map, NormDeg(aStart), along, cutR, op.FinishAllowance, toolR);
                // The rapid and the plunge both use aStart unwrapped, so the plunge adds no
                // rotation.
                AddRapid(segs, along, 0, safeZ, aDeg: aStart);
                AddPlunge(segs, along, 0, z0, plunge, aStart);

                for (int j = 1; j <= sides; j++)
                {
                    // A stays absolute and unwrapped, stepping 360/sides degrees from aStart; only
                    // the profile lookup is normalised.
                    double aStep = reverse ? (360.0 * j / sides) : -(360.0 * j / sides);
                    double aAbs = aStart + aStep;
                    double rj = SampleProfileRadius(map, NormDeg(aAbs), along, cutR, op.FinishAllowance, toolR);
                    AddWrapCut(segs, along, rj, aAbs, feed);
                }

                // Next stroke starts where this one ended.
                aPos = aStart + (reverse ? 360.0 : -360.0);
            }
        }

        // Final rapid to safe height, carrying no A target.
        AddRapid(segs, maxAlong, 0, safeZ);
        return segs;
    }

    /// <summary>
    /// Wraps any angle into [0, 360): -30 becomes 330 and 720 becomes 0.
    /// </summary>
    private static double NormDeg(double deg)
    {
        double a = deg % 360.0;
        return a < 0 ? a + 360.0 : a;
    }

    /// <summary>
    /// Y is 0 and Z is the sampled radius itself, without the tool-radius offset the simultaneous
    /// strategy adds.
    /// </summary>
    private static void AddWrapCut(List<MotionSegment> segs, double along, double radius, double aAbsDeg, double feed, int line = 0)
    {
        var seg = new MotionSegment(along, 0, radius, feed, false)
        {
            SourceLine = line,
            MoveType = SegmentMoveType.Normal,
            IsAAxisMove = true,
            ATarget = aAbsDeg,
        };
        segs.Add(seg);
    }

    /// <summary>Poláris sugártérkép: szögszektoronként és tengely menti cellánként
    /// a modell legnagyobb sugara a forgástengelytől.</summary>
    public sealed class RotaryPolarMap
    {
        public RotaryAxis Axis { get; }
        /// <summary>
        /// Number of angle sectors, at least 8.
        /// </summary>
        public int Na { get; }
        /// <summary>
        /// Number of axial cells, at least 2; cell ix lies at AlongAt(ix), the first at MinAlong
        /// and the last at MaxAlong.
        /// </summary>
        public int Nx { get; }
        public double MinAlong { get; }
        public double MaxAlong { get; }
        public double CenterA { get; }
        public double CenterB { get; }
        /// <summary>
        /// Largest sampled radius, set by BuildPolarMap once all triangles are accumulated.
        /// </summary>
        public double MaxRadius { get; private set; }
        /// <summary>
        /// Flat grid indexed ia * Nx + ix, so each sector owns a contiguous run of Nx cells; 0
        /// means no surface was sampled there.
        /// </summary>
        public float[] Radius { get; }

        /// <summary>
        /// Pitch chosen so the first and last cells sit on the range ends: an extent of 20 over 41
        /// cells gives 0.5.
        /// </summary>
        public double AlongStep => Nx <= 1 ? 0 : (MaxAlong - MinAlong) / (Nx - 1);

        /// <summary>
        /// 72 sectors give 5 degrees.
        /// </summary>
        public double AngleStepDeg => 360.0 / Na;

        public RotaryPolarMap(RotaryAxis axis, int na, int nx, double minAlong, double maxAlong, double centerA, double centerB)
        {
            Axis = axis;
            // The same floors as BuildPolarMap apply to counts passed in directly, and the grid is
            // sized after clamping.
            Na = Math.Max(8, na);
            Nx = Math.Max(2, nx);
            MinAlong = minAlong;
            MaxAlong = maxAlong;
            CenterA = centerA;
            CenterB = centerB;
            Radius = new float[Na * Nx];
        }

        public double AlongAt(int ix) => MinAlong + ix * AlongStep;

        /// <summary>
        /// Sector centre: with 72 sectors, sector 0 covers 0 to 5 degrees and reports 2.5.
        /// </summary>
        public double AngleDegAt(int ia) => (ia + 0.5) * AngleStepDeg;

        /// <summary>
        /// Angle indices wrap both ways (-1 reads the last sector, Na reads sector 0), while axial
        /// indices outside the map read 0, the same as an empty cell.
        /// </summary>
        public float RadiusAt(int ia, int ix)
        {
            if (ia < 0) ia = (ia % Na + Na) % Na;
            else if (ia >= Na) ia %= Na;
            if (ix < 0 || ix >= Nx) return 0f;
            return Radius[ia * Nx + ix];
        }

        /// <summary>
        /// Internal, so only code in this assembly can set it after construction.
        /// </summary>
        internal void SetMaxRadius(double r) => MaxRadius = r;
    }
}
