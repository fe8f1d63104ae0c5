using System.Diagnostics;
using System.Reflection;
using CncController.Hardware;
using Xunit;
using State = CncController.Hardware.GrblController.GrblState;

namespace CncController.Tests;

/// <summary>
/// Starts the GRBL stand-in (stubs/GrblSim) once for the GRBL tests, reads the pseudo-terminal
/// path it prints, and kills it at the end.
/// </summary>
public sealed class GrblSimFixture : IDisposable
{
    private readonly Process _process;
    public string Port { get; }

    public GrblSimFixture()
    {
        var dll = typeof(GrblSimFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "GrblSimDll").Value!;
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        { RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.GetFullPath(dll));
        _process = Process.Start(psi)!;
        var first = _process.StandardOutput.ReadLineAsync();
        if (!first.Wait(TimeSpan.FromSeconds(15)) || string.IsNullOrEmpty(first.Result))
        { Dispose(); throw new InvalidOperationException("GrblSim printed no device path"); }
        Port = first.Result;
    }

    public void Dispose()
    {
        try { _process.Kill(); _process.WaitForExit(5000); } catch { }
        _process.Dispose();
    }
}

public class GrblControllerTests : IClassFixture<GrblSimFixture>
{
    private readonly GrblSimFixture _sim;
    public GrblControllerTests(GrblSimFixture sim) => _sim = sim;

    private GrblController Connect(List<string>? lines = null)
    {
        // The stand-in restarts (and sends its banner) when it sees the port opened after a close;
        // the pause lets it see the previous test's close first.
        Thread.Sleep(100);
        var grbl = new GrblController();
        if (lines != null) grbl.LineReceived += l => { lock (lines) lines.Add(l); };
        Assert.True(grbl.Connect(_sim.Port, 115200));
        return grbl;
    }

    /// <summary>Polls with '?' (as PollGrblStatus does) until the condition holds, at most 10 s.</summary>
    private static bool WaitStatus(GrblController grbl, Func<bool> condition)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 10000)
        {
            var version = grbl.PosVersion;
            grbl.QueryStatus();
            var reply = Stopwatch.StartNew();
            while (grbl.PosVersion == version && reply.ElapsedMilliseconds < 500) Thread.Sleep(5);
            if (grbl.PosVersion != version && condition()) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    [Fact]
    public void ConnectWaitsForBannerAndStatusReportsUpdatePosition()
    {
        var lines = new List<string>();
        using var grbl = Connect(lines);
        Assert.True(grbl.IsConnected);
        Assert.False(grbl.IsSimulated);
        lock (lines) Assert.Contains(lines, l => l.StartsWith("Grbl 1.1"));

        var before = grbl.PosVersion;
        Assert.True(WaitStatus(grbl, () => grbl.State == State.Idle));
        Assert.NotEqual(before, grbl.PosVersion);
        Assert.Equal(0, grbl.WorkX, 3);

        // The work position is MPos less the active offset that the status report carries.
        Assert.True(grbl.SendLine("G10 L2 P1 X5 Y-2"));
        Assert.True(WaitStatus(grbl, () => grbl.WorkX == -5 && grbl.WorkY == 2));
        Assert.True(grbl.SendLine("G10 L2 P1 X0 Y0"));
    }

    [Fact]
    public void ProgramStreamsLineByLineThenErrorStopsIt()
    {
        using var grbl = Connect();
        grbl.ResetCounters();
        foreach (var line in new[] { "G21 G90", "G1 X2 Y1 F6000", "G0 Z1", "M3 S1000" })
            Assert.True(grbl.SendLine(line, -1, new CancellationTokenSource(5000).Token));

        // A batch sent without waiting is complete once every line is acknowledged.
        grbl.ResetCounters();
        grbl.SendLineAsync("G91");
        grbl.SendLineAsync("G1 X1 F6000");
        grbl.SendLineAsync("G90");
        Assert.True(grbl.WaitAllAck(5000));
        Assert.True(WaitStatus(grbl, () => grbl.State == State.Idle && grbl.WorkX == 3));
        Assert.Equal(1, grbl.WorkY, 3);
        Assert.Equal(1, grbl.WorkZ, 3);
        Assert.Equal(1000, grbl.SpindleRpm);

        // A line the board can't run answers error:N: the send fails and the stream stops on it.
        Assert.False(grbl.SendLine("HELLO"));
        Assert.True(grbl.ErrorReceived);
        Assert.StartsWith("error:", grbl.LastError);
        Assert.True(grbl.SendLine("M5"));
        Assert.False(grbl.ErrorReceived);
    }

    [Fact]
    public void JogRunsUntilJogCancelAndHomeReturnsToZero()
    {
        using var grbl = Connect();
        grbl.Jog(9999, 0, 0, 600);
        Assert.True(WaitStatus(grbl, () => grbl.State == State.Jog && grbl.WorkX > 0));
        grbl.JogCancel();
        Assert.True(WaitStatus(grbl, () => grbl.State == State.Idle));
        var x = grbl.WorkX;
        Assert.InRange(x, 0.001, 100);
        Assert.True(WaitStatus(grbl, () => true));
        Assert.Equal(x, grbl.WorkX);

        Assert.True(grbl.Home(5000));
        Assert.True(WaitStatus(grbl, () => grbl.State == State.Idle));
        Assert.Equal(0, grbl.WorkX, 3);
    }

    [Fact]
    public void FeedHoldCycleStartThenSoftResetAlarmUnlockAndOffsets()
    {
        using var grbl = Connect();
        var states = new List<State>();
        grbl.StateChanged += s => { lock (states) states.Add(s); };
        Assert.True(grbl.SendLine("G1 X50 F600"));
        Assert.True(WaitStatus(grbl, () => grbl.State == State.Run));
        grbl.FeedHold();
        Assert.True(WaitStatus(grbl, () => grbl.State == State.Hold));
        grbl.CycleStart();
        Assert.True(WaitStatus(grbl, () => grbl.State == State.Run));

        // E-stop release chain: Ctrl-X, banner, $X, $#, G54.
        grbl.SoftReset();
        Assert.True(grbl.WaitForBanner(2000));
        Assert.True(WaitStatus(grbl, () => grbl.State == State.Alarm));
        lock (states) Assert.Contains(State.Alarm, states);
        Assert.False(grbl.SendLine("G0 X1", 2000));   // locked out until unlocked
        Assert.Equal("error:9", grbl.LastError);

        grbl.ResetCounters();
        Assert.True(grbl.Unlock(2000));
        Assert.True(WaitStatus(grbl, () => grbl.State == State.Idle));

        Assert.True(grbl.SendLine("G10 L2 P2 X1.5 Y-2 Z3"));
        var coords = new Dictionary<int, (double X, double Y, double Z)>();
        grbl.CoordReceived = (g, x, y, z) => { lock (coords) coords[g] = (x, y, z); };
        grbl.ResetCounters();
        Assert.True(grbl.SendLine("$#", 2000));
        lock (coords)
        {
            Assert.Equal(new[] { 54, 55, 56, 57, 58, 59 }, coords.Keys.Order());
            Assert.Equal((1.5, -2.0, 3.0), coords[55]);
        }
        Assert.True(grbl.SendLine("G54", 2000));
        Assert.True(grbl.SendLine("G10 L2 P2 X0 Y0 Z0"));
    }

    /// <summary>A board that does not restart when its port is opened (here the port is already
    /// held open) sends no greeting; Connect soft-resets it and takes the greeting that follows.</summary>
    [Fact]
    public void ConnectSoftResetsABoardThatSendsNoGreetingOnOpen()
    {
        Thread.Sleep(100);
        using var holder = new FileStream(_sim.Port, FileMode.Open, FileAccess.ReadWrite);
        Thread.Sleep(600);   // the greeting for the holder's open has been sent
        using var grbl = new GrblController();
        Assert.True(grbl.Connect(_sim.Port, 115200));
        Assert.True(WaitStatus(grbl, () => grbl.State == State.Alarm));
    }

    [Fact]
    public void ConnectToMissingPortFailsAndSendsNothing()
    {
        using var grbl = new GrblController();
        Assert.False(grbl.Connect("/dev/ttyNoSuchGrbl", 115200));
        Assert.False(grbl.IsConnected);
        Assert.True(grbl.IsSimulated);
        Assert.False(grbl.SendLine("G0 X1"));
    }
}
