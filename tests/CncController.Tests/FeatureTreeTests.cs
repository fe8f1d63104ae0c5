/*
 * Checks the feature tree's bookkeeping: which body a pulled cut subtracts from, how reordering
 * and removal keep inputs and the result id consistent, and that nodes survive a JSON round trip
 * of their DTOs. The last test walks a closed outline with a curve path. Each test builds its own
 * tree, so nothing is shared between them.
 */
using System.Text.Json;
using CncController.Models.Cad;
using CncController.Models.Cad3D.Features;
using Xunit;

namespace CncController.Tests;

public class FeatureTreeTests
{
    [Fact]
    public void PulledCut_TakesLastBodyBeforeIt_AndRemovingTheBodyFreesIt()
    {
        var tree = new FeatureTree();
        var a = tree.Add(FeatureType.Extrude, null, []);
        var b = tree.Add(FeatureType.Extrude, null, []);
        var cut = tree.Add(FeatureType.ExtrudeCut, null, []);
        // A new extrude-cut starts with DZ at 10.
        Assert.Equal(10, cut.P("DZ", 0));

        Assert.Equal(b.Id, tree.FindCutTarget(cut));
        tree.InsertAfter(cut, a);
        Assert.Equal([a, cut, b], tree.Nodes);
        // With the cut moved right after a, a stops being a leaf; only the cut and b remain.
        Assert.Equal([cut, b], tree.Leaves());
        Assert.Null(tree.FindCutTarget(tree.Add(FeatureType.ExtrudeCut, a.Id, [])));

        tree.ResultNodeId = a.Id;
        // Removing a also takes it out of the cut's inputs and clears the result id that pointed
        // at it.
        Assert.True(tree.Remove(a.Id));
        Assert.Empty(cut.Inputs);
        Assert.Null(tree.ResultNodeId);
        Assert.Null(tree.Find(a.Id));
    }

    [Fact]
    public void Dtos_SurviveJson_AndUnknownResultIsDropped()
    {
        var tree = new FeatureTree();
        var pad = tree.Add(FeatureType.Extrude, null, []);
        pad.Polylines = [[0, 0, 10, 0, 10, 5]];
        pad.SetPlane([0, 0, 2, 0, 0, 1, 1, 0, 0]);
        var fillet = tree.Add(FeatureType.Fillet, null, [pad.Id]);
        fillet.Indices = [3];
        fillet.EdgeValues[3] = 2.5;
        tree.ResultNodeId = fillet.Id;

        var json = JsonSerializer.Serialize(tree.ToDtos());
        var loaded = new FeatureTree();
        loaded.LoadDtos(JsonSerializer.Deserialize<List<FeatureDto>>(json)!, fillet.Id);

        var f = loaded.Find(fillet.Id)!;
        Assert.Equal([pad.Id], f.Inputs);
        Assert.Equal(2.5, f.EdgeValues[3]);
        // R was never set on this fillet, yet after loading it reads 1, not the fallback 0.
        Assert.Equal(1, f.P("R", 0));
        Assert.Equal(2, loaded.Find(pad.Id)!.Plane![2]);
        Assert.Equal(6, loaded.Find(pad.Id)!.Polylines[0].Length);
        Assert.Equal(fillet.Id, loaded.ResultNodeId);

        loaded.LoadDtos(JsonSerializer.Deserialize<List<FeatureDto>>(json)!, Guid.NewGuid());
        Assert.Null(loaded.ResultNodeId);
    }

    [Fact]
    public void Move_SwapsNeighbours_ButNotPastAnEndOrItsInput()
    {
        var tree = new FeatureTree();
        var box = tree.Add(FeatureType.Box, null, []);
        var sphere = tree.Add(FeatureType.Sphere, null, []);
        var fillet = tree.Add(FeatureType.Fillet, sphere.Id, [sphere.Id]);

        Assert.True(tree.Move(sphere.Id, -1));
        Assert.Equal([sphere, box, fillet], tree.Nodes);
        Assert.False(tree.Move(sphere.Id, -1));
        Assert.False(tree.Move(fillet.Id, 1));
        Assert.True(tree.Move(fillet.Id, -1));
        Assert.Equal([sphere, fillet, box], tree.Nodes);
        // Fillet now sits right after sphere, its input, so it can't move ahead of it; nor can
        // sphere move past it.
        Assert.False(tree.Move(fillet.Id, -1));
        Assert.False(tree.Move(sphere.Id, 1));
    }

    [Fact]
    public void CurvePath_WalksClosedOutlineBackToStart()
    {
        var p = CadCurvePath.FromEntity(new CadRectangle(new CadPoint(0, 0), new CadPoint(4, 2)))!;
        Assert.Equal(12, p.TotalLength, 9);
        // The outline runs (0,0), (4,0), (4,2): 4 + 2 = 6 reaches that corner, and the next side
        // heads -X.
        var (mid, dir) = p.Evaluate(6);
        Assert.Equal(new CadPoint(4, 2), mid);
        Assert.Equal(new CadPoint(-1, 0), dir);
        // 99 is past the length of 12 and gives the start point, not the point 99 mod 12 = 3
        // along.
        Assert.Equal(new CadPoint(0, 0), p.Evaluate(99).Point);
        Assert.Null(CadCurvePath.FromEntity(new CadPolyline([new CadPoint(1, 1)])));
    }
}
