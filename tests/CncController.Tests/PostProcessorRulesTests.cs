/*
 * Checks the text rules of PostProcessorManager and its preview output. Both are called as static
 * methods on in-memory profiles, so no files are touched.
 */
using CncController.Models;
using Xunit;

namespace CncController.Tests;

public class PostProcessorRulesTests
{
    [Fact]
    public void ModalMotionAndRepeatedFeedAreDropped()
    {
        var p = new PostProcessor { OmitModalMotion = true };
        string gcode = "N1 G1 X1 F200\nN2 G01 X2 F200.000\nN3 G0 Z5\nN4 G1 X3 F150";
        // The G01 on N2 repeats the active G1 and is dropped. F200.000 equals F200 in value, so it
        // goes too. After G0 on N3, the G1 on N4 is needed again, and F150 is a new feed.
        Assert.Equal("N1 G1 X1 F200\nN2 X2\nN3 G0 Z5\nN4 G1 X3 F150",
                     PostProcessorManager.ApplyPostProcessRules(p, gcode));
        // A default profile returns the text unchanged.
        Assert.Equal(gcode, PostProcessorManager.ApplyPostProcessRules(new PostProcessor(), gcode));
    }

    [Fact]
    public void PreviewNumbersLinesAndAddsLatheModes()
    {
        // Single fails the test unless exactly one built-in profile is for a lathe.
        var lathe = PostProcessorManager.BuiltinDefaults().Single(p => p.IsLatheProfile);
        var lines = PostProcessorManager.BuildPreview(lathe, latheMode: true)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToList();
        Assert.StartsWith("N1 (Program: LATHE)", lines[0]);
        Assert.Contains("N6 G7", lines);
        Assert.Contains("N7 G95", lines);
        Assert.Contains("T0101", string.Join("\n", lines));
        Assert.EndsWith("%", lines[^1]);
    }
}
