/*
 * Round-trips a project through FromState, Save, Load and ToEntities. The tests check that
 * drawing, layers, settings and mill operations come back. Operations are rebuilt with ToOp
 * against the loaded entities, so they must refer to those very objects. IsStale reports whether
 * the referenced geometry still matches the snapshot taken when the operation was made.
 */
using CncController.Models;
using CncController.Models.Cad;
using CncController.Models.Cam;
using CncController.ViewModels;
using Xunit;

namespace CncController.Tests;

public class CncProjectTests
{
    /// <summary>Project save → load: every entity kind comes back with its geometry and identity,
    /// so a saved pocket finds its outline and island again and is not stale.</summary>
    [Fact]
    public void SaveLoad_RoundTripsDrawingLayersAndOperations()
    {
        // The odd width 40.1 and the named layer and depth give the bounds and property checks
        // values that differ from the defaults.
        var outline = new CadPolyline([new(0, 0), new(40.1, 0), new(40.1, 30), new(0, 30)], isClosed: true) { Layer = "Kontúr", Depth = 3 };
        var island = new CadCircle(new CadPoint(20, 15), 4.2) { GroupId = Guid.NewGuid() };
        var drawing = new List<CadEntity>
        {
            outline, island,
            new CadLine(new(1, 2), new(3, 4)), new CadArc(new(5, 5), 2, 0.1, 2.5), new CadRectangle(new(0, 0), new(2, 1)),
            new CadEllipse(new(1, 1), 3, 2, 0.5), new CadCurve([new(0, 0), new(1, 2), new(3, 1)]) { Subdivisions = 12 },
            new CadPointEntity(new(7, 8)), new CadText(new(0, 50), "ÁB 12", 5) { IsOutlineFont = true, IsReversed = true },
            new CadImage(new(-5, -5), 20, 10, 0.3) { IsVisible = false },
        };
        var pocket = new PocketOperation { Name = "Zseb", Geometry = [outline], Islands = [island] };
        // The snapshot is taken before saving, so the loaded pocket should match its geometry and
        // not be stale.
        pocket.SnapshotGeometry();
        var layers = new[] { new LayerDefinition("0", "#89B4FA"), new LayerDefinition("Kontúr", "#FAB387", isDashed: true) { IsLocked = true } };

        // The asserts below expect the g-code text, diameter mode and the active layer "Kontúr"
        // back from these arguments.
        var proj = CncProject.FromState(drawing, "G0 X0\nM30", false, true, layers, "Kontúr");
        proj.MillOperations = [MillOpDto.FromOp(pocket)];
        proj.PostProcessorName = "Mach3";
        proj.RotaryOperation = MillOpDto.FromOp(new MillRotaryOperation { Sides = 6 });
        // A unique temp name keeps parallel runs apart, and the finally block removes the file
        // even when an assert fails.
        string path = Path.Combine(Path.GetTempPath(), $"cncproj-{Guid.NewGuid():N}.dcncdp");
        try
        {
            proj.Save(path);
            var back = CncProject.Load(path);

            Assert.Equal("G0 X0\nM30", back.GcodeText);
            Assert.True(back.IsDiameterMode);
            Assert.Equal(("Kontúr", "Mach3"), (back.ActiveLayer, back.PostProcessorName));
            Assert.Equal(6, ((MillRotaryOperation)back.RotaryOperation!.ToOp()!).Sides);
            // The last layer is "Kontúr", whose dashed and locked flags are both true.
            var l = back.Layers.Select(d => d.ToLayer()).Last();
            Assert.Equal(("Kontúr", "#FAB387", true, true), (l.Name, l.Color, l.IsDashed, l.IsLocked));

            var ents = back.ToEntities();
            // Comparing in order proves that the entity order survives too, so the fixed indices
            // below (0 outline, 1 island, 6 curve, 8 text) are valid.
            Assert.Equal(drawing.Select(e => (e.GetType(), e.PersistentId, e.Layer, e.IsVisible, e.GroupId, e.Depth, e.IsReversed, e.GetBounds())),
                         ents.Select(e => (e.GetType(), e.PersistentId, e.Layer, e.IsVisible, e.GroupId, e.Depth, e.IsReversed, e.GetBounds())));
            Assert.True(((CadPolyline)ents[0]).IsClosed);
            Assert.Equal(("ÁB 12", true), (((CadText)ents[8]).Text, ((CadText)ents[8]).IsOutlineFont));
            Assert.Equal(12, ((CadCurve)ents[6]).Subdivisions);

            // ToOp resolves the saved references against the loaded entities, and Assert.Same
            // checks that it links to those objects rather than copies.
            var op = (PocketOperation)back.MillOperations.Single().ToOp(ents)!;
            Assert.False(op.IsStale);
            Assert.Same(ents[0], op.Geometry.Single());
            Assert.Same(ents[1], op.Islands.Single());
        }
        finally { File.Delete(path); }
    }

    /// <summary>Importing the same project twice: the merged drawing holds each id twice, yet
    /// each copy of the operation resolves to the entities imported with it.</summary>
    [Fact]
    public void ImportTwice_EachOperationKeepsItsOwnGeometry()
    {
        var outline = new CadPolyline([new(0, 0), new(40, 0), new(40, 30), new(0, 30)], isClosed: true);
        var island = new CadCircle(new CadPoint(20, 15), 4);
        var pocket = new PocketOperation { Geometry = [outline], Islands = [island] };
        pocket.SnapshotGeometry();
        // The null g-code, empty layer list and null active layer leave only the entities and the
        // operation to test.
        var proj = CncProject.FromState([outline, island], null, false, false, [], null);
        proj.MillOperations = [MillOpDto.FromOp(pocket)];

        var drawing = new List<CadEntity>();
        var ops = new List<(List<CadEntity> Ents, PocketOperation Op)>();
        for (int i = 0; i < 2; i++)
        {
            // Each call builds new entity objects with the same persistent ids.
            var ents = proj.ToEntities();
            drawing.AddRange(ents);
            // ToOp gets the whole growing drawing, so on the second pass every id matches two
            // entities.
            ops.Add((ents, (PocketOperation)proj.MillOperations.Single().ToOp(drawing)!));
        }
        // The first operation must still point at the first copy, and the second at the copy added
        // with it.
        foreach (var (ents, op) in ops)
        {
            Assert.Same(ents[0], op.Geometry.Single());
            Assert.Same(ents[1], op.Islands.Single());
        }
    }

    /// <summary>An outline changed after its operation was made: the project loads the operation
    /// stale, and re-linking it to the drawing takes the changed outline as its reference.</summary>
    [Fact]
    public void ChangedDrawing_LoadsStale_ReattachRelinks()
    {
        var outline = new CadCircle(new CadPoint(0, 0), 10);
        var profile = new ProfileOperation { Geometry = [outline] };
        profile.SnapshotGeometry();
        // The radius changes after the snapshot, so the loaded profile must come back stale.
        outline.Radius = 12;
        var proj = CncProject.FromState([outline], null, false, false, [], null);
        proj.MillOperations = [MillOpDto.FromOp(profile)];

        var ents = proj.ToEntities();
        var op = proj.MillOperations.Single().ToOp(ents)!;
        Assert.True(op.IsStale);
        // ReattachGeometry returns true, clears the stale flag and links to the loaded circle.
        Assert.True(op.ReattachGeometry(ents));
        Assert.False(op.IsStale);
        Assert.Same(ents[0], op.Geometry.Single());
    }
}
