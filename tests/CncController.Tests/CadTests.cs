/*
 * Checks the CAD side of the controller with xUnit facts. Each fact builds entities or calls a
 * generator with known sizes, then compares the result with numbers worked out by hand in its
 * comments. The facts cover the R12 DXF writer, the gear, sprocket, pulley, taper and handle
 * generators, letter spacing and arc text, sketch constraints, contour chaining, arc fitting, and
 * the curve array and scaling helpers of CadViewModel. The facts share no state. The DXF fact
 * writes a file under TestEnvironment.ConfigRoot and reads it back as code/value line pairs.
 */
using CncController.Models.Cad;
using CncController.Models.Cam;
using CncController.ViewModels;
using CncController.Views;
using Xunit;

namespace CncController.Tests;

public class CadTests
{
    private static CadPoint P(double x, double y) => new(x, y);

    /// <summary>
    /// Returns the smallest and largest distance from (cx, cy) to any vertex of the polyline, so an
    /// outline can be checked against its root and tip circles. Only vertices are measured, not the
    /// segments between them.
    /// </summary>
    private static (double Min, double Max) Radii(CadPolyline p, double cx, double cy) =>
        (p.Points.Min(q => q.DistanceTo(P(cx, cy))), p.Points.Max(q => q.DistanceTo(P(cx, cy))));

    [Fact]
    public void DxfWriterWritesOneRecordPerEntityInSections()
    {
        // There is one entity of each kind the writer handles. The line carries a layer name so
        // its group code 8 can be found later, and the arc runs from 0 to π/2 so its end angle
        // must come out as 90 degrees.
        var entities = new CadEntity[]
        {
            new CadPointEntity(P(1, 2)),
            new CadLine(P(0, 0), P(10, 0)) { Layer = "Kontur" },
            new CadRectangle(P(0, 0), P(20, 10)),
            new CadCircle(P(5, 5), 3),
            new CadArc(P(0, 0), 4, 0, Math.PI / 2),
            new CadEllipse(P(0, 0), 10, 4),
            new CadPolyline([P(0, 0), P(1, 1), P(2, 0)], isClosed: true),
            new CadCurve([P(0, 0), P(5, 5), P(10, 0)]),
            new CadText(P(0, 0), "-", 5),
        };
        // The same path is overwritten by the ellipse check further down.
        string path = Path.Combine(TestEnvironment.ConfigRoot, "cad-test.dxf");
        DxfWriter.Write(path, entities);

        var lines = File.ReadAllLines(path);
        // DXF is a flat list of group-code and value lines, so an odd line count means a broken
        // pair.
        Assert.Equal(0, lines.Length % 2);
        var pairs = Enumerable.Range(0, lines.Length / 2)
            .Select(i => (Code: int.Parse(lines[2 * i].Trim()), Value: lines[2 * i + 1].Trim())).ToList();
        // Each (0, SECTION) pair is followed by a (2, name) pair, so the value of the next pair
        // names the section.
        var sections = pairs.Select((p, i) => (p, i)).Where(x => x.p is (0, "SECTION"))
            .Select(x => pairs[x.i + 1].Value).ToList();
        Assert.Equal(["HEADER", "TABLES", "ENTITIES"], sections);
        Assert.Equal((0, "EOF"), pairs[^1]);

        // start is the (2, ENTITIES) name pair and end is the first ENDSEC after it, so only the
        // pairs between them are entity records.
        int start = pairs.FindIndex(p => p is (2, "ENTITIES"));
        int end = pairs.FindIndex(start, p => p is (0, "ENDSEC"));
        // The file says R12 (AC1009), so polylines, curves, text and the ellipse are R12
        // POLYLINE/VERTEX/SEQEND runs.
        var records = pairs.Skip(start + 1).Take(end - start - 1).Where(p => p.Code == 0 && p.Value != "VERTEX").Select(p => p.Value).ToList();
        // With VERTEX pairs dropped, each record shows as one name. The rectangle gives the first
        // POLYLINE/SEQEND run, and the ellipse, polyline, curve and "-" text give one run each, in
        // input order.
        Assert.Equal(["POINT", "LINE", "POLYLINE", "SEQEND", "CIRCLE", "ARC", "POLYLINE", "SEQEND", "POLYLINE", "SEQEND", "POLYLINE", "SEQEND", "POLYLINE", "SEQEND"], records);
        // AC1009 is the header version value that marks R12.
        Assert.Contains((1, "AC1009"), pairs);
        // Group code 8 carries the layer name.
        Assert.Contains((8, "Kontur"), pairs);
        Assert.Contains((51, "90.000000"), pairs);   // arc end angle in degrees

        // An ellipse taller than wide reaches y = 10 and x = 4.
        DxfWriter.Write(path, [new CadEllipse(P(0, 0), 4, 10)]);
        // Chunk(2) does the same code/value pairing for the second file.
        var tall = File.ReadAllLines(path).Chunk(2).Select(p => (Code: int.Parse(p[0].Trim()), Value: p[1].Trim())).ToList();
        // Takes the largest value of one group code over all records. The values are parsed with
        // the invariant culture because the writer emits a dot decimal, as in "90.000000".
        double Max(int code) => tall.Where(p => p.Code == code).Max(p => double.Parse(p.Value, System.Globalization.CultureInfo.InvariantCulture));
        // Codes 10 and 20 are the X and Y of each point. RadiusX 4 and RadiusY 10 must give
        // extents 4 and 10, so the axes are not swapped. Rounding to one decimal allows for
        // extents read from vertices.
        Assert.Equal((4.0, 10.0), (Math.Round(Max(10), 1), Math.Round(Max(20), 1)));
    }

    [Fact]
    public void GearSprocketAndTimingPulleysAreClosedOutlinesOfTheirDiameters()
    {
        // m = 2, z = 20: tip radius m(z+2)/2 = 22, root m(z−2.5)/2 = 17.5.
        var gear = GearProfileGenerator.GenerateInvoluteGear(2, 20, 20, 5, -3);
        Assert.True(gear.IsClosed);
        // The gear is generated about (5, −3), so radii are measured from that centre, not from
        // the origin.
        var (rMin, rMax) = Radii(gear, 5, -3);
        Assert.Equal(22, rMax, 3);
        Assert.Equal(17.5, rMin, 3);

        // 12.7 mm chain, 9 teeth: tip radius P(0.6 + cot(π/N))/2.
        var sprocket = GearProfileGenerator.GenerateSprocket(12.7, 9, 8.51, 0, 0);
        Assert.True(sprocket.IsClosed);
        // With P = 12.7 and N = 9, cot(π/9) ≈ 2.7475, so the tip radius is 12.7 · 3.3475 / 2 ≈
        // 21.26.
        Assert.Equal(12.7 * (0.6 + 1 / Math.Tan(Math.PI / 9)) / 2, Radii(sprocket, 0, 0).Max, 3);

        // Template profile (2MGT → GT2): OD = 2(zp/2π − 0.254); fallback profile (T20): pitch circle.
        var profiles = GearProfileGenerator.BeltProfiles;
        var gt2 = GearProfileGenerator.GenerateTimingBeltPulley(profiles.First(b => b.Name == "2MGT"), 20, 0, 0);
        var t20 = GearProfileGenerator.GenerateTimingBeltPulley(profiles.First(b => b.Name == "T20"), 20, 0, 0);
        Assert.True(gt2.IsClosed && t20.IsClosed);
        // 2MGT has pitch 2. With 20 teeth the pitch radius is 40/2π ≈ 6.366, and minus 0.254 that
        // gives ≈ 6.112 at the tips.
        Assert.Equal(20 * 2.0 / (2 * Math.PI) - 0.254, Radii(gt2, 0, 0).Max, 3);
        Assert.Equal(20 * 20.0 / (2 * Math.PI), Radii(t20, 0, 0).Max, 3);
        // T20 tips reach the pitch radius 400/2π ≈ 63.66, and its lowest vertices lie 5 below, at
        // ≈ 58.66.
        Assert.Equal(20 * 20.0 / (2 * Math.PI) - 5.0, Radii(t20, 0, 0).Min, 3);
    }

    [Fact]
    public void VBeltPulleyTaperAndHandleProfilesHaveTheirSizes()
    {
        // A/SPA, 3 grooves, Ø120: width 2·10 + 2·15 = 50, groove root at 60 − 2.75 − 11.
        var pulley = VBeltPulleyGenerator.GenerateVBeltPulley(VBeltPulleyGenerator.BeltSpecs[1], 3, 1, [120], 0, 0, 0);
        // The pulley comes back as an open polyline, not a closed loop.
        Assert.False(pulley.IsClosed);
        // A width of 50 centred on 0 gives X from −25 to 25. Y runs from the groove root, 60 −
        // 2.75 − 11 = 46.25, up to the rim radius 60.
        Assert.Equal((-25, 46.25, 25, 60), pulley.GetBounds());
        // The vertex count is exact, so any extra or missing groove point fails here.
        Assert.Equal(12 + 2, pulley.Points.Count);

        var mk2 = TaperGenerator.All.First(s => s.Name == "MK2");
        var taper = TaperGenerator.GenerateTaper(mk2, 10, 0, 0);
        Assert.True(taper.IsClosed);
        // X runs from 0 to 64 + 10, where 10 is the length argument passed above. Y runs from the
        // axis up to 17.78/2 = 8.89, so only the half above the axis is drawn.
        Assert.Equal((0, 0, 64 + 10, 17.78 / 2), taper.GetBounds());

        var handle = HandleGenerator.GenerateHandle(100, 30, 60, 20, 30, 20, 5, 25, 8, 0, 0);
        Assert.False(handle.IsClosed);
        // The handle runs along X from (−100, 0) to (0, 0), a length equal to the first argument,
        // 100.
        var hb = handle.GetBounds();
        Assert.Equal(-100, hb.XMin, 6);
        Assert.Equal(0, hb.XMax, 6);
        Assert.Equal(P(-100, 0), handle.Points[0]);
        Assert.Equal(P(0, 0), handle.Points[^1]);
        // Its highest point is half of 25, the eighth argument.
        Assert.Equal(25 / 2.0, hb.YMax, 6);
    }

    [Fact]
    public void LetterSpacingWidensTextAndAnArcRadiusPutsTheLettersOnThatCircle()
    {
        // Height 6: one font unit is 1 mm, a letter 4 wide with a gap of 2.
        var spaced = new CadText(P(0, 0), "LL", 6) { LetterSpacing = 5 };
        // Letter width 4 plus gap 2 plus spacing 5 plus letter width 4 gives 15, so LetterSpacing
        // is added to the gap between the letters.
        Assert.Equal(4 + 2 + 5 + 4, spaced.GetBounds().XMax, 9);

        // The foot of an L ("0,6 0,0 4,0") lies on the baseline: on an R50 arc through the
        // position, 50 from the centre below it, and the fourth letter has bent down.
        var arc = new CadText(P(0, 0), "LLLL", 6) { ArcRadius = 50 };
        var strokes = arc.GetWorldStrokes();
        // Skipping the first point of each L stroke leaves the stem's foot and the end of the
        // foot. Both lie on the baseline, so each sits exactly 50 from the centre (0, −50).
        Assert.All(strokes.SelectMany(s => s.Skip(1)), p => Assert.Equal(50, p.DistanceTo(P(0, -50)), 9));
        // The first point is the top of the stem, 6 above the baseline, so it lies at radius 50 +
        // 6 = 56.
        Assert.Equal(56, strokes[0][0].DistanceTo(P(0, -50)), 9);
        // Each letter advances 6, so the fourth foot ends 22 along the arc. That is 22/50 = 0.44
        // rad round, which gives y = 50·cos 0.44 − 50 ≈ −4.76.
        Assert.True(strokes[3][^1].Y < -4);
    }

    [Fact]
    public void EachConstraintPullsItsEntitiesIntoPlace()
    {
        var la = new CadLine(P(0, 0), P(10, 2));
        var lb = new CadLine(P(3, 5), P(4, 12));
        var c1 = new CadCircle(P(0, 0), 3);
        var c2 = new CadCircle(P(9, 9), 5);
        var arc = new CadArc(P(0, 0), 2, 0, 1);
        var ents = new List<CadEntity> { la, lb, c1, c2, arc };
        // There are nine constraints of eight kinds. The two EqualConstraints cover a pair of
        // circles (radius) and a pair of lines (length).
        var constraints = new CadConstraint[]
        {
            new HorizontalConstraint(la.Id),
            new VerticalConstraint(lb.Id),
            new CoincidentConstraint(la.Id, 1, lb.Id, 0),
            new ParallelConstraint(la.Id, lb.Id),
            new PerpendicularConstraint(la.Id, lb.Id),
            new FixedLengthConstraint(la.Id, 7),
            new FixedRadiusConstraint(arc.Id, 6),
            new EqualConstraint(c1.Id, c2.Id),
            new EqualConstraint(la.Id, lb.Id),
        };
        // Guards that each of the eight constraint types appears.
        Assert.Equal(8, constraints.Select(c => c.Type).Distinct().Count());
        // Each constraint must be violated before its Apply and met right after it. They run in
        // order and a later one may move entities again, so only the constraint just applied is
        // checked.
        foreach (var c in constraints)
        {
            // The type name is passed as the failure message, so a failing assert names the
            // constraint.
            Assert.True(c.GetError(ents) > 1e-3, c.Type.ToString());
            c.Apply(ents);
            Assert.True(c.GetError(ents) < 1e-9, c.Type.ToString());
        }
        Assert.Equal(6, arc.Radius);
        // Equal on radii 3 and 5 ends at 4 for c1. Since the error must fall below 1e-9, c2 is 4
        // as well, so both meet at the mean.
        Assert.Equal(4, c1.Radius);
    }

    [Fact]
    public void ContourDetectorChainsOuterSquareAndInnerHole()
    {
        // Lines in mixed order and direction: the outer square 0..100, the hole 40..60.
        var ents = new CadEntity[]
        {
            new CadLine(P(100, 0), P(100, 100)), new CadLine(P(40, 40), P(60, 40)),
            new CadLine(P(0, 0), P(100, 0)), new CadLine(P(60, 60), P(60, 40)),
            new CadLine(P(0, 100), P(0, 0)), new CadLine(P(40, 60), P(60, 60)),
            new CadLine(P(0, 100), P(100, 100.2)), new CadLine(P(40, 60), P(40, 40)),
        };
        var contours = ContourDetector.Detect(ents);
        // The top edge ends at (100, 100.2) while the right edge stops at (100, 100). That 0.2 gap
        // is still chained, giving an area of 100 · 100 + 100 · 0.2 / 2 = 10010.
        Assert.Equal(2, contours.Count);
        Assert.All(contours, c => Assert.True(c.IsClosed));
        // The outer loop is picked by absolute area because the sign of SignedArea follows the
        // chaining direction.
        var outer = contours.OrderByDescending(c => Math.Abs(c.SignedArea())).First();
        var inner = contours.First(c => c != outer);
        Assert.Equal(10010, Math.Abs(outer.SignedArea()), 6);   // top edge ends at y 100.2
        Assert.Equal(400, Math.Abs(inner.SignedArea()), 6);
        // Every hole vertex lies inside the outer loop, while (20, 20) lies outside the hole.
        Assert.All(inner.Points, p => Assert.True(outer.Contains(p)));
        Assert.False(inner.Contains(P(20, 20)));

        // A closed rectangle with a circle hole stays two separate closed contours.
        var shapes = ContourDetector.Detect([new CadRectangle(P(0, 0), P(50, 50)), new CadCircle(P(25, 25), 10)]);
        // The areas come back in input order: rectangle first, circle second.
        var areas = shapes.Select(c => Math.Abs(c.SignedArea())).ToList();
        Assert.All(shapes, c => Assert.True(c.IsClosed));
        Assert.Equal(2500, areas[0], 6);
        // The circle's area is compared only to whole units against π·10² ≈ 314.16.
        Assert.Equal(Math.PI * 100, areas[1], 0);

        // Outline text: the ring of an "O" gives an outer (CCW) and an inner (CW) closed loop.
        var glyph = ContourDetector.Detect([new CadText(P(0, 0), "O", 6) { IsOutlineFont = true }]);
        Assert.Equal(2, glyph.Count);
        Assert.All(glyph, c => Assert.True(c.IsClosed && c.IsFromOutlineText));
        // Exactly one of the two glyph loops is counter-clockwise, so winding tells the outer ring
        // from the hole.
        Assert.Single(glyph, c => c.IsCCW);
    }

    [Fact]
    public void ArcFitterTurnsPointsOnACircleIntoOneArc()
    {
        // Half circle, radius 10 about (5, −3), counter-clockwise in 4° steps.
        var a = Enumerable.Range(0, 46).Select(i => i * 4 * Math.PI / 180).ToList();
        var u = a.Select(t => 5 + 10 * Math.Cos(t)).ToList();
        var v = a.Select(t => -3 + 10 * Math.Sin(t)).ToList();
        // Fit takes the two coordinate lists in parallel, and EndIndex refers to positions in
        // them.
        var segs = ArcFitter.Fit(u, v);
        var arc = Assert.Single(segs);
        Assert.True(arc.IsArc && arc.Ccw);
        // EndIndex 45 is the last point, so the single arc spans all 46 points.
        Assert.Equal(45, arc.EndIndex);
        // The first point must lie 10 from the fitted centre, to six places.
        Assert.Equal(10, Math.Sqrt(Math.Pow(u[0] - arc.CenterU, 2) + Math.Pow(v[0] - arc.CenterV, 2)), 6);

        // Collinear points give line moves only.
        Assert.All(ArcFitter.Fit([0, 1, 2, 3, 4], [0, 1, 2, 3, 4]), s => Assert.False(s.IsArc));
    }

    [Fact]
    public void CurveArrayPlacesRigidCopiesAlongChainedGuideTurnedToTheTangent()
    {
        // Second piece drawn backwards: the chain still runs (0,0) → (0,100).
        var path = CadCurvePath.FromEntities([new CadLine(P(0, 0), P(0, 50)), new CadLine(P(0, 100), P(0, 50))])!;
        // The motif is 2 long in +X, and the base point (10, 10) passed below is its reference.
        var motif = new CadEntity[] { new CadLine(P(10, 10), P(12, 10)) { Layer = "M" } };
        // Three copies between offsets 10 and 90 of the 100-long path fall at 10, 50 and 90. Each
        // is pushed 5 off the path and turned to the tangent.
        var o = new CurveArrayOptions { Count = 3, StartOffset = 10, EndOffset = 10, NormalOffset = 5, AlignToTangent = true, FlowStep = 1 };

        var lines = CadViewModel.BuildCurveArray(motif, P(10, 10), path, o).Cast<CadLine>().ToList();
        // The path runs up +Y, so the normal offset 5 lands at x = −5, and the copies start at y
        // 10, 50 and 90.
        Assert.Equal([P(-5, 10), P(-5, 50), P(-5, 90)], lines.Select(l => Round(l.Start)));
        // The motif's +X direction is turned onto the +Y tangent, so its end lies 2 further along,
        // at y 12.
        Assert.Equal(P(-5, 12), Round(lines[0].End));
        Assert.All(lines, l => Assert.Equal("M", l.Layer));

        // Reversed, the walk starts from (0, 100): the first copy sits at y 90, the offset flips
        // to x = +5, and the motif points down to y 88.
        o.Reverse = true;
        var rev = (CadLine)CadViewModel.BuildCurveArray(motif, P(10, 10), path, o)[0];
        Assert.Equal((P(5, 90), P(5, 88)), (Round(rev.Start), Round(rev.End)));
    }

    [Fact]
    public void ScalingTurnsUnevenCirclesIntoEllipsesAndMirrorsArcs()
    {
        // Scaling by 2 in X and 1 in Y about the origin moves the centre (10, 0) to (20, 0) and
        // turns radius 2 into semi-axes 4 and 2. The uneven result becomes an ellipse that keeps
        // layer K.
        var ellipse = Assert.IsType<CadEllipse>(CadViewModel.ScaleEntityAboutPoint(new CadCircle(P(10, 0), 2) { Layer = "K" }, 0, 0, 2, 1));
        Assert.Equal((P(20, 0), 4.0, 2.0, "K"), (ellipse.Center, ellipse.RadiusX, ellipse.RadiusY, ellipse.Layer));

        // Quarter arc from (1,0) to (0,1), mirrored in X: runs from (0,1) to (-1,0).
        var arc = (CadArc)CadViewModel.ScaleEntityAboutPoint(new CadArc(P(0, 0), 1, 0, Math.PI / 2), 0, 0, -1, 1);
        // Mirroring sends (1, 0) to (−1, 0) and leaves (0, 1) in place. The result starts at (0,
        // 1), so it still runs counter-clockwise over the same quarter.
        Assert.Equal((P(0, 1), P(-1, 0)), (Round(arc.StartPoint), Round(arc.EndPoint)));
    }

    /// <summary>
    /// Rounds to six places, and adding 0.0 turns a −0 result into +0.
    /// </summary>
    private static CadPoint Round(CadPoint p) => new(Math.Round(p.X, 6) + 0.0, Math.Round(p.Y, 6) + 0.0);
}
