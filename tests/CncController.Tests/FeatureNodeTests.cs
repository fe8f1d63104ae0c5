/*
 * Exercises a per-edge fillet override: it reads the feature's R until set, stores only values
 * that differ, and a profile string is trimmed, turns off the single value, and parses into
 * position-sorted pairs.
 */
using CncController.Models.Cad3D.Features;
using CncController.ViewModels;
using Xunit;

namespace CncController.Tests;

public class FeatureNodeTests
{
    [Fact]
    public void EdgeOverride_FallsBackToFeatureValue_AndRadiusProfileReplacesIt()
    {
        var node = new FeatureNode { Type = FeatureType.Fillet, Name = "Fillet1" };
        node.Params["R"] = 2;
        int changes = 0;
        var edge = new EdgeValueItem(node, "R", 5, () => changes++);

        Assert.Equal(2, edge.Value);
        edge.Value = 3;
        Assert.Equal(3, node.EdgeValues[5]);
        // Setting it back to the feature's 2 drops the override; both sets so far fire the
        // callback.
        edge.Value = 2;
        Assert.False(node.EdgeValues.ContainsKey(5));
        Assert.Equal(2, changes);

        edge.Profile = " 0:2; 0.5:6; 1:2 ";
        Assert.Equal("0:2; 0.5:6; 1:2", node.EdgeProfiles[5]);
        Assert.True(edge.HasProfile);
        Assert.False(edge.ValueEnabled);
        edge.Profile = "0:2";
        Assert.False(edge.HasProfile);

        Assert.Equal(new List<(double, double)> { (0, 1), (1, 4) }, FeatureNode.ParseProfile("1:4;0:1;"));
        // A position above 1 or a non-numeric radius makes the whole profile invalid.
        Assert.Null(FeatureNode.ParseProfile("0:2; 1.5:3"));
        Assert.Null(FeatureNode.ParseProfile("0:2; 1:x"));
    }
}
