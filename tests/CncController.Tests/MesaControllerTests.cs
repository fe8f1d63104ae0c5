/*
 * Runs Mesa7i96SController against a simulator process on the loopback address. The class fixture
 * starts the simulator once for all tests in MesaControllerTests and kills it at the end. Most
 * tests connect, pass SafeInitialize, and then check motion by reading step positions back from
 * the card. The tests cover card detection, IDROM discovery, step moves, segment runs with spindle
 * and coolant callbacks, jog and stop, GPIO read-back and the step-rate ceiling.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using CncController.Hardware;
using CncController.Models;
using Xunit;

namespace CncController.Tests;

/// <summary>
/// Starts the Mesa 7i96S stand-in (stubs/MesaSim) once on 127.0.0.1:27181 (the controller's fixed
/// LBP16 port), waits for its ready line, and kills it at the end.
/// </summary>
public sealed class MesaSimFixture : IDisposable
{
    private readonly Process _process;

    public MesaSimFixture()
    {
        // The simulator's path comes from the assembly metadata entry keyed MesaSimDll, and First
        // throws if that entry is absent.
        var dll = typeof(MesaSimFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "MesaSimDll").Value!;
        // DOTNET_HOST_PATH names the dotnet host running the tests when it is set; otherwise the
        // plain command name is used.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        { RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.GetFullPath(dll));
        _process = Process.Start(psi)!;
        var first = _process.StandardOutput.ReadLineAsync();
        // Waits up to 15 s for the first output line. If that line is missing or unexpected, the
        // process is killed before the exception, so no simulator is left running.
        if (!first.Wait(TimeSpan.FromSeconds(15)) || first.Result?.StartsWith("MesaSim") != true)
        { Dispose(); throw new InvalidOperationException("MesaSim did not start"); }
    }

    public void Dispose()
    {
        // Exceptions from a process that has already exited are swallowed, so disposal still
        // releases the handle.
        try { _process.Kill(); _process.WaitForExit(5000); } catch { }
        _process.Dispose();
    }
}

/// <summary>
/// IClassFixture gives every test here the same simulator, so positions carry over between tests;
/// that is why tests read a start position before they move.
/// </summary>
public class MesaControllerTests : IClassFixture<MesaSimFixture>
{
    private const string Ip = "127.0.0.1";

    // The watchdog is armed longer than the program's 50 ms so that a loaded test machine
    // can't make it bite.
    private static Mesa7i96SController Ready()
    {
        var mesa = new Mesa7i96SController();
        Assert.True(mesa.Connect(Ip));
        Assert.Contains('✔', mesa.SafeInitialize(1000, 1e8));
        return mesa;
    }

    /// <summary>
    /// Polls every 10 ms until the condition holds or time runs out, then checks once more so that
    /// a last-moment success still counts.
    /// </summary>
    private static bool WaitFor(Func<bool> condition, int ms = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms) { if (condition()) return true; Thread.Sleep(10); }
        return condition();
    }

    [Fact]
    public void DetectFindsTheCardAndNothingWhereNoneListens()
    {
        Assert.Equal("7I96S", Mesa7i96SController.DetectCard(Ip, 500));
        Assert.Null(Mesa7i96SController.DetectCard("127.0.0.2", 300));
        using var none = new Mesa7i96SController();
        Assert.False(none.Connect("127.0.0.2"));
        Assert.False(none.IsConnected);
    }

    [Fact]
    public void ConnectReadsIdromAndMotionWaitsForSafeInit()
    {
        var lines = new List<string>();
        using var mesa = new Mesa7i96SController { LineReceived = l => lines.Add(l) };
        Assert.True(mesa.Connect(Ip));
        Assert.Contains(lines, l => l.Contains("7I96S"));
        var idrom = mesa.DiscoverIdrom();
        Assert.Contains("StepGen: 5", idrom);
        Assert.Contains("IOPort: 3", idrom);
        Assert.Contains("StepGen0 láb 1 (ki)", mesa.ReadPinoutReport());
        // Motion is refused until SafeInitialize has reported success.
        Assert.False(mesa.JogStart(0, 1000, 1e8));
        Assert.Contains('✔', mesa.SafeInitialize(1000, 1e8));
        Assert.True(mesa.JogStart(0, 1000, 1e8));
        mesa.JogStop();
    }

    [Fact]
    public void MoveStepsReachesItsTarget()
    {
        using var mesa = Ready();
        double start = mesa.ReadPosition(0)!.Value;
        double? reached = null;
        // The callback receives the reached position, and the axis must end within one step of
        // start − 1500.
        Assert.True(mesa.MoveSteps(0, -1500, 20000, 200000, 1e8, p => reached = p));
        Assert.True(WaitFor(() => reached != null));
        Assert.InRange(mesa.ReadPosition(0)!.Value, start - 1501, start - 1499);
    }

    [Fact]
    public void RunSegmentsRunsSpindleCoolantAndMovesToTheEnd()
    {
        using var mesa = Ready();
        double x0 = mesa.ReadPosition(0)!.Value, z0 = mesa.ReadPosition(2)!.Value;
        var actions = new List<string>();
        bool? result = null;
        mesa.RunSpindleAction = (on, cw, rpm) => actions.Add($"S{on}{cw}{rpm}");
        mesa.RunCoolantAction = on => actions.Add($"C{on}");
        mesa.RunCompleted = ok => result = ok;
        var segs = new List<MotionSegment>
        {
            new() { IsMCommand = true, SpindleOn = true, SpindleCW = true, SpindleRpm = 1000, CoolantOn = true },
            new() { X = 11, Y = 20, Z = 5, FeedRate = 1200 },
            new() { X = 11, Y = 20, Z = 4, IsRapid = true },
        };
        // X from 10 to 11 at 200 steps/mm is +200 steps, Z from 5 to 4 at 400 steps/mm is −400
        // steps, and Y stays at 20.
        Assert.True(mesa.RunSegments(segs, startX: 10, startY: 20, startZ: 5, stepsPerMmX: 200, stepsPerMmY: 200,
            stepsPerMmZ: 400, accelMmPerSec2: 500, rapidFeedRate: 3000, timeoutMs: 20000));
        // While a run holds the axes, a separate MoveSteps is refused.
        Assert.False(mesa.MoveSteps(0, 10, 1000, 1000, 1e8, null));     // axes belong to the run
        Assert.True(WaitFor(() => result != null));
        Assert.True(result);
        // The M segment's spindle and coolant settings reach their callbacks once each, spindle
        // first.
        Assert.Equal(new[] { "STrueTrue1000", "CTrue" }, actions);
        Assert.InRange(mesa.ReadPosition(0)!.Value, x0 + 199, x0 + 201);
        Assert.InRange(mesa.ReadPosition(2)!.Value, z0 - 401, z0 - 399);
    }

    [Fact]
    public void JogRunsUntilStoppedAndMoveStopEndsARun()
    {
        using var mesa = Ready();
        double start = mesa.ReadPosition(1)!.Value, start4 = mesa.ReadPosition(4)!.Value;
        Assert.True(mesa.JogStart(1, -3000, 1e8));
        Assert.True(mesa.JogStart(4, 3000, 1e8));      // the settings' test jog may use the spindle StepGen
        Assert.True(WaitFor(() => mesa.ReadPosition(1) < start - 100 && mesa.ReadPosition(4) > start4 + 100));
        mesa.JogStop();
        Thread.Sleep(300);      // room for the servo thread's zero-rate write on a loaded machine
        double stopped = mesa.ReadPosition(1)!.Value, stopped4 = mesa.ReadPosition(4)!.Value;
        Thread.Sleep(50);
        // The position must stay the same over 50 ms once the stop has taken effect.
        Assert.Equal(stopped, mesa.ReadPosition(1)!.Value);
        Assert.Equal(stopped4, mesa.ReadPosition(4)!.Value);
        Assert.True(mesa.MoveSteps(4, 1e6, 3000, 1e6, 1e8, null));     // and so may its test move
        Assert.True(WaitFor(() => mesa.ReadPosition(4) > stopped4 + 100));
        mesa.MoveStop();
        Thread.Sleep(300);
        stopped4 = mesa.ReadPosition(4)!.Value;
        Thread.Sleep(50);
        Assert.Equal(stopped4, mesa.ReadPosition(4)!.Value);

        bool? result = null;
        mesa.RunCompleted = ok => result = ok;
        // X to 100 mm at 60 mm/min would take 100 minutes, so the run is still going when MoveStop
        // ends it.
        Assert.True(mesa.RunSegments(new List<MotionSegment> { new() { X = 100, FeedRate = 60 } }, 0, 0, 0,
            100, 100, 100, 100, 3000, 20000));
        mesa.MoveStop();
        // RunCompleted has already been called with false by the time MoveStop returns.
        Assert.False(result);
    }

    [Fact]
    public void GpioOutputReadsBackAndUnknownPinsAreNull()
    {
        using var mesa = new Mesa7i96SController();
        Assert.True(mesa.Connect(Ip));
        Assert.True(mesa.SetGpioOutput(12, true));
        Assert.True(mesa.ReadGpioInput(12));
        Assert.True(mesa.SetGpioOutput(12, false));
        Assert.False(mesa.ReadGpioInput(12));
        // An unknown pin reads as null, and pin −1 cannot be set.
        Assert.Null(mesa.ReadGpioInput(999));
        Assert.False(mesa.SetGpioOutput(-1, true));
    }

    [Fact]
    public void DemoCeilingCapsTheCommandedStepRate()
    {
        using var mesa = Ready();
        Assert.True(mesa.JogStart(2, 200000, 1e8));
        double hz = 0;
        Assert.True(WaitFor(() =>
        {
            // Pulls StepGen2's rate out of the report, swapping a decimal comma for a point so the
            // number parses under the invariant culture.
            var m = Regex.Match(mesa.ReadStepGenReport() ?? "", @"StepGen2: [^,]+, ([\d.,]+) Hz");
            return m.Success && (hz = double.Parse(m.Groups[1].Value.Replace(',', '.'),
                System.Globalization.CultureInfo.InvariantCulture)) > 0;
        }));
        mesa.JogStop();
        // 200 kHz was requested, but the card must run at about 25 kHz.
        Assert.InRange(hz, 24999, 25001);
    }
}
