using CncController.Hardware;
using CncController.Models;
using CncController.Motion;
using Xunit;

namespace CncController.Tests;

/// <summary>STB4100 USB HID back end: no card can be plugged in here.</summary>
public class Stb4100Tests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task NoCard_DetectFindsNone_ConnectFailsAndStaysSimulated()
    {
        Assert.Null(Stb4100Controller.DetectCard());

        using var stb = new Stb4100Controller();
        var lines = new List<string>();
        stb.LineReceived = lines.Add;
        Assert.False(await Task.Run(stb.Connect).WaitAsync(Timeout));
        Assert.False(stb.IsConnected);
        Assert.True(stb.IsSimulated);
        Assert.NotEmpty(lines);
        Assert.False(stb.StartReportMonitor());
    }

    [Fact]
    public async Task Homing_WithoutCard_FailsOnBadBitAndOnCancel_KeepingPosition()
    {
        var cfg = new PinConfig { XHomeBit = 0 };
        var seq = new Stb4100HomingSequence(new Stb4100Controller(), cfg);
        double x = 12.5, y = 3, z = -1;

        // A home bit outside I1..I4 fails at once.
        cfg.YHomeBit = 7;
        Assert.False(seq.RunSingle('Y', ref x, ref y, ref z, CancellationToken.None));

        // No steps come back, so the search runs until cancelled: then false, position kept,
        // HomingActive cleared.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(150));
        var (ok, hx) = await Task.Run(() =>
        {
            double hx = x, hy = y, hz = z;
            return (seq.RunSingle('X', ref hx, ref hy, ref hz, cts.Token), hx);
        }).WaitAsync(Timeout);
        Assert.False(ok);
        Assert.Equal(12.5, hx);
        Assert.False(cfg.HomingActive);
    }
}
