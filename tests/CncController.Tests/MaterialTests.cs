/*
 * Checks the spindle speed, feed and depth formulas of MaterialDefinition for one material, and
 * that the material database is not empty.
 */
using CncController.Models;
using Xunit;

namespace CncController.Tests;

public class MaterialTests
{
    [Fact]
    public void CuttingDataFollowsSurfaceSpeedAndChipLoad()
    {
        var alu = new MaterialDefinition { MillCuttingSpeed = 250, MillChipLoadBase = 0.05, MillPlungeFraction = 0.4, MillDocFraction = 0.5, LatheCuttingSpeed = 300, LatheFeedPerRev = 0.2 };
        // 13263 = 1000·250/(π·6); the feed is 13263 × 2 × 0.05 ≈ 1326 and the depth 0.5 × 6 = 3;
        // on the lathe, 1000·300/(π·30) ≈ 3183, and 3183 × 0.2 ≈ 637.
        Assert.Equal(13263, alu.CalcMillRpm(6));
        Assert.Equal(1326, alu.CalcMillFeed(6, 2));
        Assert.Equal(530, alu.CalcMillPlunge(6, 2));
        Assert.Equal(3.0, alu.CalcMillDoc(6));
        Assert.Equal(3183, alu.CalcLatheRpm(30));
        Assert.Equal(637, alu.CalcLatheFeed(30));
        // Tiny diameters fall back to fixed speeds instead of dividing by ~0.
        Assert.Equal(12000, alu.CalcMillRpm(0.05));
        Assert.Equal(1500, alu.CalcLatheRpm(0.05));
        Assert.NotEmpty(MaterialDatabase.Materials);
    }
}
