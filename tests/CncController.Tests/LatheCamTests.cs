/*
 * Checks lathe CAM end to end: operations on one shaft contour become G-code, small helpers
 * re-read it into motion lines and nose-centre samples, and the samples' signed distance from the
 * contour shows whether cuts stay outside the material and whether the finish reaches it. Other
 * tests cover diameter versus radius X words, threading depths, DTO round trips, valley
 * compensation, the tool library file and CAD pieces chained into a contour.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using CncController.Models;
using CncController.Models.Cad;
using CncController.Models.Cam;
using CncController.Parsing;
using Xunit;

namespace CncController.Tests;

public class LatheCamTests
{
    /// <summary>Chamfer, Ø12, taper, Ø18, from the free end (Z0) towards the chuck; stock Ø24.</summary>
    private static LatheContour Shaft() => new()
    {
        StockRadius = 12,
        StockLength = 40,
        Points = { new(0, 4), new(-2, 6), new(-15, 6), new(-20, 9), new(-30, 9) },
    };

    /// <summary>
    /// Every test tool is orientation P3 with a 0.4 nose radius, the r that the clearance checks
    /// use.
    /// </summary>
    private static LatheToolDefinition Tool(int n) => new() { Number = n, NoseRadius = 0.4, NoseAngle = 55, Orientation = ToolOrientation.P3 };

    /// <summary>
    /// One motion line: the last comment header seen, the modal G word, and Z and X, with X as a
    /// radius.
    /// </summary>
    private sealed record Move(string Section, string G, double Z, double X);

    /// <summary>Motion lines of a program with modal G and positions; X as radius.</summary>
    private static List<Move> Parse(string gcode, bool diameterMode)
    {
        var moves = new List<Move>();
        string section = "", g = "";
        double z = 0, x = 0;
        foreach (var raw in gcode.Split('\n'))
        {
            // Block numbers such as N120 are stripped first so the G, M and T checks see the word
            // itself.
            var line = Regex.Replace(raw.Trim(), @"^N\d+\s*", "");
            // A bracketed line becomes the current section header, except ones starting (Szerszam,
            // which leave it unchanged.
            if (line.StartsWith("(")) { if (!line.StartsWith("(Szerszam")) section = line; continue; }
            // G0, G1 and G33 set the modal motion word; any other line starting with G, M or T is
            // skipped whole, coordinates included.
            var gm = Regex.Match(line, @"^G(0|1|33)\b");
            if (gm.Success) g = gm.Groups[1].Value;
            else if (line.StartsWith("G") || line.StartsWith("M") || line.StartsWith("T")) continue;
            var xm = Regex.Match(line, @"X(-?[\d.]+)");
            var zm = Regex.Match(line, @"Z(-?[\d.]+)");
            // Lines without X or Z carry no position; a line with only one of them keeps the other
            // from the previous move.
            if (!xm.Success && !zm.Success) continue;
            // In diameter mode X24 becomes radius 12, so both output modes compare on radius.
            if (xm.Success) x = double.Parse(xm.Groups[1].Value, CultureInfo.InvariantCulture) / (diameterMode ? 2 : 1);
            if (zm.Success) z = double.Parse(zm.Groups[1].Value, CultureInfo.InvariantCulture);
            moves.Add(new Move(section, g, z, x));
        }
        return moves;
    }

    private static double SegDist(double pz, double px, LathePoint a, LathePoint b)
    {
        // Projects the point onto segment a–b, clamps the parameter to the segment and returns the
        // distance to that nearest point: (0,0) against (-2,6)–(-15,6) clamps to t = 0 and gives
        // √40 ≈ 6.32.
        double dz = b.Z - a.Z, dx = b.X - a.X;
        double t = Math.Clamp(((pz - a.Z) * dz + (px - a.X) * dx) / (dz * dz + dx * dx), 0, 1);
        return Math.Sqrt(Math.Pow(pz - a.Z - t * dz, 2) + Math.Pow(px - a.X - t * dx, 2));
    }

    /// <summary>Distance of a point from the contour, negative when it lies inside the material.</summary>
    private static double Clearance(List<LathePoint> c, double z, double x)
    {
        double d = double.MaxValue;
        for (int i = 1; i < c.Count; i++) d = Math.Min(d, SegDist(z, x, c[i - 1], c[i]));
        for (int i = 1; i < c.Count; i++)
        {
            // Each segment is ordered by Z; the point is inside when its Z lies strictly between
            // the ends and its X is below the interpolated radius, so Z-10, X5 under the Ø12 step
            // at radius 6 gives -1.
            var (a, b) = c[i - 1].Z > c[i].Z ? (c[i], c[i - 1]) : (c[i - 1], c[i]);
            if (z > a.Z && z < b.Z && x < a.X + (z - a.Z) / (b.Z - a.Z) * (b.X - a.X)) return -d;
        }
        return d;
    }

    /// <summary>Nose centres along the cutting moves of the sections whose header contains the name.</summary>
    private static List<(double z, double x)> Centres(List<Move> moves, string name, double r)
    {
        var pts = new List<(double, double)>();
        for (int i = 1; i < moves.Count; i++)
        {
            var (a, b) = (moves[i - 1], moves[i]);
            // Only G1 moves in a matching section count, but the previous move may come from any
            // section, so the entry from a rapid position is sampled too.
            if (!b.Section.Contains(name) || b.G != "1") continue;
            // Samples every 0.05 mm and at least once: a 1 mm move gives n = 20 and 21 points.
            int n = Math.Max(1, (int)(Math.Sqrt(Math.Pow(b.Z - a.Z, 2) + Math.Pow(b.X - a.X, 2)) / 0.05));
            for (int k = 0; k <= n; k++)   // P3: the nose centre sits r above and r towards +Z of the tip
                pts.Add((a.Z + (b.Z - a.Z) * k / n + r, a.X + (b.X - a.X) * k / n + r));
        }
        return pts;
    }

    [Fact]
    public void Project_CutsStayOutsideTheContourAndTheFinishReachesIt()
    {
        var project = new LatheProject();
        // Facing starts from a stock face at Z0.5 and removes 0.5 in one pass, so it should finish
        // on Z0.
        project.Add(new LatheFacingOperation { Name = "Homlok (1)", Tool = Tool(1), FromDiameter = 24, TotalDepth = 0.5, DepthPerPass = 0.5, StockFaceZ = 0.5 });
        project.Add(new LatheRoughingOperation { Tool = Tool(1), Contour = Shaft(), DepthOfCut = 1.5, FinishAllowance = 0.3, WithFinish = false });
        project.Add(new LatheFinishingOperation { Tool = Tool(2), Contour = Shaft() });
        project.Add(new LatheThreadingOperation { Tool = Tool(3), MajorDiameter = 12, StartZ = -2, EndZ = -14 });
        project.Add(new LatheGroovingOperation { Tool = new() { Number = 4, Width = 2 }, Contour = Shaft(), GrooveZ = -28, GrooveWidth = 3, TargetDiameter = 14 });
        project.Add(new LatheDrillingOperation { Tool = Tool(5), DrillDiameter = 5, TotalDepth = 10, PeckDepth = 4 });

        // true selects diameter-mode output, so Parse halves X.
        string code = project.GenerateGCode(true);
        var moves = Parse(code, true);
        var contour = Shaft().Points;
        const double r = 0.4;

        var rough = Centres(moves, "Nagyolás", r);
        Assert.NotEmpty(rough);
        // Every roughing centre stays at least the nose radius plus the 0.3 allowance from the
        // contour, less 0.02 for sampling.
        Assert.All(rough, p => Assert.True(Clearance(contour, p.z, p.x) >= r + 0.3 - 0.02, $"roughing at {p}"));
        // Roughing brought the stock down to the allowance, not just once across.
        Assert.True(rough.Min(p => Clearance(contour, p.z, p.x)) < r + 0.35);

        var finish = Centres(moves, "Simítás", r);
        // Finishing centres may come up to the nose radius but not inside it, again with 0.02
        // slack.
        Assert.All(finish, p => Assert.True(Clearance(contour, p.z, p.x) >= r - 0.02, $"finishing at {p}"));
        // Each contour segment is sampled in 2% steps, and some finishing centre must lie within r
        // + 0.05 of every sample, so the nose touches it there.
        for (int i = 1; i < contour.Count; i++)
            for (double t = 0; t <= 1; t += 0.02)
            {
                double z = contour[i - 1].Z + t * (contour[i].Z - contour[i - 1].Z);
                double x = contour[i - 1].X + t * (contour[i].X - contour[i - 1].X);
                // The inside corner at the chuck end is out of a round nose's reach; beyond the free
                // end the compensation keeps the end radius.
                if (z < -29 || z > -0.3) continue;
                Assert.True(finish.Min(c => Math.Sqrt(Math.Pow(c.z - z, 2) + Math.Pow(c.x - x, 2))) <= r + 0.05, $"not reached at Z{z} X{x}");
            }

        // The grooving target Ø14 is radius 7.
        Assert.Contains(moves, m => m.Section.Contains("Beszúrás") && m.G == "1" && Math.Abs(m.X - 7) < 1e-3);
        Assert.Contains(moves, m => m.Section.Contains("Homlok") && m.G == "1" && Math.Abs(m.Z) < 1e-3 && m.X == 0);
        // Drilling pecks 4 mm toward the 10 mm depth: -4, -8, then the remaining 2 to -10.
        Assert.Equal(new[] { -4.0, -8, -10 }, moves.Where(m => m.Section.Contains("Fúrás") && m.G == "1").Select(m => m.Z));
        // Six operations give five T0n0n calls; the first two both use tool 1.
        Assert.Equal(5, Regex.Matches(code, @"T0(\d)0\1").Count);
        // The editor loads it: a bare closing % line, the name's brackets as [ ].
        Assert.Contains("Homlok [1])", code);
        Assert.Equal("%", code.TrimEnd().Split('\n')[^1].Trim());
        GCodeParser.Parse(code);
    }

    [Fact]
    public void DiameterMode_DoublesXWords()
    {
        var project = new LatheProject();
        project.Add(new LatheFacingOperation { Tool = Tool(1), FromDiameter = 30, ToDiameter = 3, TotalDepth = 1 });
        project.Add(new LatheThreadingOperation { Tool = Tool(2) });
        string dia = project.GenerateGCode(true), rad = project.GenerateGCode(false);
        Assert.Contains("G7", dia);
        Assert.Contains("G8", rad);
        var xd = Regex.Matches(dia, @"X(-?[\d.]+)").Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToList();
        var xr = Regex.Matches(rad, @"X(-?[\d.]+)").Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToList();
        Assert.True(xd.Count > 10);
        Assert.Equal(xr.Count, xd.Count);
        // X words are paired by position: each diameter figure is twice the radius one within
        // 0.0021, as X12.5 against X25.
        Assert.All(xr.Zip(xd), p => Assert.Equal(2 * p.First, p.Second, 0.0021));
    }

    [Theory]
    [InlineData(false, 0.0)]
    [InlineData(true, 0.2)]
    public void Threading_EmitsPassesPlusSpringPasses(bool inner, double taper)
    {
        // Five passes plus two spring passes on an Ø20 thread 20 mm long.
        var op = new LatheThreadingOperation
        {
            Tool = new() { UseCss = true }, Pitch = 1.5, MajorDiameter = 20, StartZ = 0, EndZ = -20, NumberOfPasses = 5,
            SpringPasses = 2, ThreadFirstCut = 0.3, ThreadDepth = 0.9, IsInternal = inner, Taper = taper,
        };
        var threads = Parse(LatheGCodeEmitter.Generate(new[] { op }, false), false).Where(m => m.G == "33").ToList();
        Assert.Equal(7, threads.Count);
        Assert.All(threads, m => Assert.Equal(-20, m.Z));
        // Radial depths: the first cut, growing to the full depth, held for the spring passes.
        double s = inner ? -1 : 1, crest = inner ? 10 - 0.9 : 10;
        var depths = threads.Select(m => Math.Round(s * (crest - (m.X - taper)), 3)).ToList();
        Assert.Equal(0.3, depths[0]);
        // Passes five to seven all sit at the full 0.9: the last regular pass and both spring
        // passes.
        Assert.Equal(new[] { 0.9, 0.9, 0.9 }, depths.Skip(4));
        Assert.True(depths.Zip(depths.Skip(1)).All(p => p.Second >= p.First));
        // The tool asks for constant surface speed, yet the threading output contains no G96.
        Assert.DoesNotContain("G96", LatheGCodeEmitter.Generate(new[] { op }, false));
    }

    [Fact]
    public void LatheOpDto_RoundTripsEveryOperationKind()
    {
        var ops = new LatheOperation[]
        {
            new LatheRoughingOperation { DepthOfCut = 1.7, FinishAllowance = 0.4, Strategy = LatheRoughingStrategy.Offset, WithFinish = false },
            new LatheFinishingOperation { SpringPasses = 2 },
            new LatheThreadingOperation { Pitch = 2, ThreadDepth = 1.1, StartZ = 3, EndZ = -9, MajorDiameter = 16, NumberOfPasses = 8, ThreadAngle = 55, SpringPasses = 1, ThreadFirstCut = 0.25, IsInternal = true, Taper = 0.4 },
            new LatheGroovingOperation { GrooveZ = -7, TargetDiameter = 8, GrooveWidth = 3, PeckDepth = 0.7 },
            new LatheFacingOperation { FromDiameter = 40, ToDiameter = 6, TotalDepth = 2, DepthPerPass = 0.3 },
            new LatheDrillingOperation { DrillDiameter = 8, TotalDepth = 25, PeckDepth = 2, TapPeckDepth = 1 },
            new LatheBoringRoughingOperation { BoreDiameter = 12, DepthOfCut = 0.8, FinishAllowance = 0.15, Strategy = LatheRoughingStrategy.Offset, WithFinish = false },
            new LatheBoringFinishingOperation { BoreDiameter = 14, SpringPasses = 1 },
            new LatheGrooveZigzagOperation { DepthOfCut = 0.6, FinishAllowance = 0.1, WithFinish = false },
            new LatheGrooveContourFinishOperation { SpringPasses = 3 },
            new LatheGroovePlungeOperation { PeckDepth = 0.5, StepOver = 1.2, FinishAllowance = 0.05 },
            new LatheGrooveUnidirectionalOperation { DepthOfCut = 0.7, FinishAllowance = 0.12 },
        };
        foreach (var op in ops)
        {
            op.Name = op.TypeName + " 1";
            op.IsEnabled = false;
            // The shared tool and base fields below all get explicit values, so the round trip
            // covers them for every kind.
            op.Tool = new LatheToolDefinition
            {
                Number = 6, Name = "Belső", Type = LatheToolType.Boring, NoseRadius = 0.2, NoseAngle = 35, Orientation = ToolOrientation.P2,
                InsertOrientation = ToolOrientation.P4, InsertRotationDeg = 5, Width = 1, IsLeftHand = true, IsRearToolPost = true,
                SpindleDir = SpindleDirection.M4, HolderDiameter = 8, HolderLength = 30, ShankDiameter = 10, CuttingEdgeLength = 7,
                InscribedCircle = 6.35, SpindleSpeed = 800, FeedRate = 0.08, FeedRateMmMin = 90, FeedMode = LatheFeedMode.PerMinute,
                UseCss = true, SurfaceSpeed = 120, MaxSpindleSpeed = 2500, MaxDepthOfCut = 2, MinFeedPerRev = 0.05,
                MaxFeedPerRev = 0.3, MinSurfaceSpeed = 80, MaxSurfaceSpeed = 200,
            };
            op.Contour = Shaft();
            op.SafeX = 3; op.SafeZ = 4; op.StockFaceZ = 1; op.NoseCompensation = TnrcMode.Right;
            op.ApproachMode = LatheApproachMode.ContourParallel; op.ApproachAngle = 30; op.ApproachLength = 1; op.ApproachFeed = 0.05;
            op.RetractAngle = 60; op.RetractLength = 2; op.RetractFeed = 0.2; op.FeedModeOverride = LatheFeedMode.PerRevolution;
            op.UseRegion = true; op.RegionXMin = 1; op.RegionXMax = 9; op.RegionZMin = -25; op.RegionZMax = -1;

            string json = JsonSerializer.Serialize(LatheOpDto.FromOp(op));
            var back = JsonSerializer.Deserialize<LatheOpDto>(json)!.ToOp();
            Assert.NotNull(back);
            // The DTO must rebuild the same concrete type, and re-serialising it must give
            // identical JSON, field for field.
            Assert.Equal(op.GetType(), back!.GetType());
            Assert.Equal(json, JsonSerializer.Serialize(LatheOpDto.FromOp(back)));
        }
    }

    [Fact]
    public void ValleyCompensation_KeepsToolOutOfNarrowValley()
    {
        // A 0.5 mm wide, 2 mm deep slot in a Ø20 shaft; the nose is Ø0.8.
        var profile = new List<LathePoint> { new(-20, 10), new(-10.5, 10), new(-10.5, 8), new(-10, 8), new(-10, 10), new(0, 10) };
        // The slot is 0.5 mm wide, narrower than the 0.8 nose.
        var path = LatheValleyCompensation.Compensate(profile, Tool(1), 12, ValleyCompensationAlgorithm.ZBuffer);
        // The path never drops below X9, so it never reaches the slot floor at X8.
        Assert.True(path.Min(p => p.X) > 9);
        // Past the slot, toward Z-20, it still runs at the shaft radius 10.
        Assert.Contains(path, p => p.Z < -12 && Math.Abs(p.X - 10) < 1e-3);
    }

    [Fact]
    public void ToolLibrary_ReadsItsFileAndFallsBackToDefaults()
    {
        // The library is read from toollibrary.json in the test app folder; the finally deletes
        // it.
        var file = Path.Combine(TestEnvironment.AppFolder, "toollibrary.json");
        Directory.CreateDirectory(TestEnvironment.AppFolder);
        File.WriteAllText(file, """
            { "LinearLatheMagazine": true,
              "LatheTools": [ { "Number": 7, "Name": "Beszúró", "Type": 2, "Width": 3, "InsertOrientation": 4 } ] }
            """);
        try
        {
            var lib = ToolLibrary.Load();
            var t = lib.LatheTools.Single();
            // In the file, Type 2 reads as Grooving and InsertOrientation 4 as P4, seen through
            // CamInsertOrientation.
            Assert.Equal((7, LatheToolType.Grooving, 3.0, ToolOrientation.P4), (t.Number, t.Type, t.Width, t.CamInsertOrientation));
            Assert.True(lib.LinearLatheMagazine);
            // The file lists no mill tools, yet the loaded library holds exactly one.
            Assert.Single(lib.MillTools);

            // Unparsable JSON makes Load return the default library instead of throwing.
            File.WriteAllText(file, "{ damaged");
            // The default library: a lathe tool of each type an operation picks, each at its own number.
            var defaults = ToolLibrary.Load().LatheTools;
            Assert.Equal([LatheToolType.Turning, LatheToolType.Threading, LatheToolType.Grooving, LatheToolType.Drilling, LatheToolType.Boring],
                         defaults.Select(d => d.Type));
            Assert.Equal([1, 2, 3, 4, 5], defaults.Select(d => d.Number));
            Assert.True(defaults[2].Width > 0);
        }
        finally { File.Delete(file); }
    }

    /// <summary>
    /// Lathe CAM panel's contour: CAD pieces in any order and direction, below the axis, chain into
    /// one profile with Z along the drawing's X, the radius from |Y|, from the free end towards the
    /// chuck; a piece that does not join gives no contour.
    /// </summary>
    [Fact]
    public void CadSelection_BecomesLatheContourFromFreeEnd()
    {
        CadEntity shaft = new CadPolyline([new(-30, -10), new(-10, -10)]);
        // The shaft piece runs from the chuck outward and the chamfer from the free end inward, so
        // both order and direction have to be fixed.
        CadEntity chamfer = new CadLine(new(0, -15), new(-10, -10));
        var c = LatheCadContour.FromEntities([shaft, chamfer])!;
        Assert.False(c.IsClosed);
        // Z is the drawing's X and the radius is |Y|: (0,-15) becomes (0,15), ordered from Z0
        // toward Z-30.
        Assert.Equal([new LathePoint(0, 15), new LathePoint(-10, 10), new LathePoint(-30, 10)], c.Points);
        // A line touching neither end of the shaft piece leaves the chain broken.
        Assert.Null(LatheCadContour.FromEntities([shaft, new CadLine(new(5, 5), new(6, 6))]));
    }
}
