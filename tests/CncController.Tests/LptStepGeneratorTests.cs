/*
 * Drives the parallel-port motion stack against the simulated port and checks the result by
 * counting steps. Each test builds a Rig that wires one LptPort into a started MasterStepGenerator
 * and a StepGenerator. It runs a segment list on a pool thread, then reads back the signed step
 * count per axis, the published position and the JobCompleted flag. Segments are either built by
 * hand or come from G-code text passed through the parser, MotionPlanner and LookAheadPlanner in
 * that order. Further tests cover pause, stop, E-stop, single-step, feed override, the demo
 * step-rate ceiling, homing, input-pin polarity, spindle PWM and the spindle step driver.
 */
using CncController.Hardware;
using CncController.Models;
using CncController.Motion;
using CncController.Services;
using Xunit;

namespace CncController.Tests;

/// <summary>Parallel-port back end on the simulated port (no InpOut driver here).</summary>
public class LptStepGeneratorTests
{
    /// <summary>
    /// Upper bound for every wait and run in this class, so a hang fails the test after 10 s
    /// instead of blocking the suite.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Steps per mm of 100, 200 and 400 keep the step counts easy to check: X mm × 100, Y mm × 200,
    /// Z mm × 400.
    /// </summary>
    private static PinConfig Config() => new()
    {
        X = new AxisPinConfig { StepPin = 0, DirPin = 1, StepsPerMm = 100, MaxFeedRate = 6000, Accel = 2000 },
        Y = new AxisPinConfig { StepPin = 2, DirPin = 3, StepsPerMm = 200, MaxFeedRate = 6000, Accel = 2000 },
        Z = new AxisPinConfig { StepPin = 4, DirPin = 5, StepsPerMm = 400, MaxFeedRate = 6000, Accel = 2000 },
        AccelMmPerSec2 = 2000,
    };

    /// <summary>
    /// Owns one port, one master generator and one step generator for a single test; disposing it
    /// stops the master before it releases the port the master writes to.
    /// </summary>
    private sealed class Rig : IDisposable
    {
        public readonly PinConfig Cfg;
        public readonly LptPort Port;
        public readonly MasterStepGenerator Master;
        /// <summary>
        /// These steps-per-mm values repeat those of Config(), so State's millimetre positions
        /// agree with the step counts the tests compare.
        /// </summary>
        public readonly MachineState State = new() { StepsPerMmX = 100, StepsPerMmY = 200, StepsPerMmZ = 400 };
        public readonly StepGenerator Gen;
        /// <summary>
        /// Stays null until a run ends; the tests expect true for a finished program and false for
        /// a stopped or E-stopped one.
        /// </summary>
        public bool? Completed;

        public Rig(PinConfig? cfg = null)
        {
            Cfg = cfg ?? Config();
            Port = new LptPort(Cfg);
            Master = new MasterStepGenerator(Port);
            // The master is started before the StepGenerator is built, so it is already running
            // when a run queues steps.
            Master.Start();
            Gen = new StepGenerator(Port, Master, State, Cfg) { JobCompleted = ok => Completed = ok };
        }

        /// <summary>
        /// Execute runs on a pool thread, which leaves the test thread free to pause, stop or poll
        /// while the run is under way.
        /// </summary>
        public Task Run(params MotionSegment[] segs) =>
            Task.Run(() => Gen.Execute(segs.ToList(), CancellationToken.None));

        public void Dispose() { Master.Dispose(); Port.Dispose(); }
    }

    private static void WaitFor(Func<bool> cond)
    {
        // SpinUntil keeps re-evaluating the condition until it holds or Timeout passes; a timeout
        // fails the assertion.
        Assert.True(SpinWait.SpinUntil(cond, Timeout));
    }

    [Fact]
    public async Task ProgramEndsAtTargetWithStepCountOfStepsPerMm()
    {
        // Expected counts trace the program: X ends at 0.5 mm → 50 steps, Y at 2 mm → 400 steps, Z
        // at −1 mm → −400 steps. OutputSteps is a net signed count per axis index 0, 1, 2.
        using var rig = new Rig();
        Assert.True(rig.Port.IsSimulated);
        // Text → GCodeLine → MotionSegment → look-ahead → steps, as a program run joins them.
        var planner = new MotionPlanner(new MachineState(), isLathe: false, diameterMode: false);
        // M commands such as the M30 are dropped before look-ahead, so only motion segments reach
        // the generator.
        var segs = planner.PlanProgram(Parsing.GCodeParser.Parse("G90 G21\nG1 X1 F3000\nY2\nG0 X0.5 Z-1\nM30"))
            .Where(s => !s.IsMCommand).ToList();
        LookAheadPlanner.Plan(segs, rig.Cfg, rig.Cfg.RapidFeedRate, false, 0, 0, 0);

        await rig.Run(segs.ToArray()).WaitAsync(Timeout);

        Assert.True(rig.Completed);
        // The machine state and the published position must both land exactly on the last target.
        Assert.Equal((0.5, 2.0, -1.0), (rig.State.X, rig.State.Y, rig.State.Z));
        Assert.Equal((0.5, 2.0, -1.0), (rig.Gen.PubX, rig.Gen.PubY, rig.Gen.PubZ));
        Assert.Equal(50, rig.Master.OutputSteps(0));
        Assert.Equal(400, rig.Master.OutputSteps(1));
        Assert.Equal(-400, rig.Master.OutputSteps(2));
    }

    /// <summary>A-axis jog step: the jog segment keeps X/Y/Z and turns A alone by its steps per degree.</summary>
    [Fact]
    public async Task AJogStepTurnsOnlyTheAAxis()
    {
        var cfg = Config();
        cfg.AAxisEnabled = true;
        cfg.A = new AxisPinConfig { StepPin = 6, DirPin = 7, StepsPerMm = 10, MaxFeedRate = 3600, Accel = 360 };
        using var rig = new Rig(cfg);
        // Worked count: −15 at 10 steps per unit gives −150 steps on channel 3. X, Y and Z stay at
        // zero because the segment's target is the origin the machine already holds.
        await rig.Run(new MotionSegment(0, 0, 0, cfg.JogFeedRate, false) { IsAAxisMove = true, ATarget = -15, AAxisFeedDegPerMin = 3600 }).WaitAsync(Timeout);

        Assert.True(rig.Completed);
        Assert.Equal(-15, rig.State.A);
        Assert.Equal((0, 0, 0, -150), (rig.Master.OutputSteps(0), rig.Master.OutputSteps(1), rig.Master.OutputSteps(2), rig.Master.OutputSteps(3)));
    }

    [Fact]
    public async Task PauseHoldsAndResumeFinishes_StopEndsEarlyAtOutputPosition()
    {
        using (var rig = new Rig())
        {
            // An 8 mm move at 1200 mm/min runs long enough that the pause lands mid-segment once X
            // passes 1 mm.
            Task run = rig.Run(new MotionSegment(8, 0, 0, 1200, false));
            WaitFor(() => rig.Gen.PubX > 1);
            rig.Gen.Pause();
            // Zero published feed together with an empty master queue means the ramp-down is over,
            // so the step count read next must not change while the run is paused.
            WaitFor(() => rig.Gen.PubFeedRate == 0 && rig.Master.Pending == 0);
            long held = rig.Master.OutputSteps(0);
            Thread.Sleep(100);
            Assert.Equal(held, rig.Master.OutputSteps(0));
            Assert.False(run.IsCompleted);
            rig.Gen.Resume();
            await run.WaitAsync(Timeout);
            Assert.True(rig.Completed);
            Assert.Equal(8.0, rig.State.X);
            // After the resume the whole move is output: 8 mm × 100 = 800 steps.
            Assert.Equal(800, rig.Master.OutputSteps(0));
        }
        using (var rig = new Rig())
        {
            // There are two segments so that a stop inside the first one leaves Y short of 8 mm.
            Task run = rig.Run(new MotionSegment(8, 0, 0, 1200, false), new MotionSegment(8, 8, 0, 1200, false));
            WaitFor(() => rig.Gen.PubX > 1);
            rig.Gen.Stop();
            // Stop returns once the run has ended: the published position is that of the steps output.
            Assert.Equal(rig.Master.OutputSteps(0), (long)Math.Round(rig.Gen.PubX * 100));
            await run.WaitAsync(Timeout);
            Assert.False(rig.Completed);
            Assert.True(rig.State.Y < 8);
            // State is turned back into steps with the per-mm factors (100 for X, 200 for Y), so
            // it must match the steps actually output, not the planned targets.
            Assert.Equal(rig.Master.OutputSteps(0), (long)Math.Round(rig.State.X * 100));
            Assert.Equal(rig.Master.OutputSteps(1), (long)Math.Round(rig.State.Y * 200));
        }
    }

    /// <summary>Stop on a rigid tap's way out: the spindle is not switched back on after the stop.</summary>
    [Fact]
    public async Task StopDuringTapRetractDoesNotRestartTheSpindle()
    {
        using var rig = new Rig();
        rig.State.SpindleSpeed = 600;
        var calls = new List<bool>();
        // Records the direction flag of each spindle call. The lock guards the list because the
        // run thread writes it while the test thread reads it.
        rig.Gen.SpindleAction = (on, cw, rpm) => { lock (calls) calls.Add(cw); };
        Task run = rig.Run(new MotionSegment(0, 0, -5, 600, false) { IsTapping = true, ThreadPitch = 1, TapStartZ = 0 });
        // The first spindle call shows the tap is under way, and Stop is sent right after it.
        WaitFor(() => { lock (calls) return calls.Count == 1; });
        rig.Gen.Stop();
        await run.WaitAsync(Timeout);
        Assert.False(rig.Completed);
        // Only that first call may appear; any spindle call made after the stop would add a second
        // entry.
        Assert.Equal([false], calls);
    }

    [Fact]
    public async Task EStopInputDuringDwellEndsTheRun()
    {
        var cfg = Config();
        cfg.EStopEnabled = true;
        // Status bit 10 is the E-stop input, and the test relies on the WriteControl(0x01) below
        // making it read active on the simulated port.
        cfg.EStopStatusBit = 10;
        using var rig = new Rig(cfg);
        var segs = new MotionPlanner(new MachineState(), isLathe: false, diameterMode: false)
            .PlanProgram(Parsing.GCodeParser.Parse("G4 P5\nG1 X1 F3000"));
        Task run = rig.Run(segs.ToArray());
        Thread.Sleep(100);
        rig.Port.WriteControl(0x01);
        // A 3 s limit shorter than the dwell means the run can only finish here if the E-stop cut
        // the dwell short.
        await run.WaitAsync(TimeSpan.FromSeconds(3));   // well inside the 5 s dwell
        Assert.False(rig.Completed);
        Assert.True(rig.Gen.EStopTriggered);
        // The G1 after the dwell never starts, so no X steps are output.
        Assert.Equal(0, rig.Master.OutputSteps(0));
    }

    [Fact]
    public async Task DirBitsAreOutputAgainAfterAZeroWrite()
    {
        var cfg = Config();
        // X's direction output goes to pin 11, which the last assertion reads back.
        cfg.X.DirPin = 11;
        using var rig = new Rig(cfg);
        await rig.Run(new MotionSegment(0.5, 0, 0, 1200, false)).WaitAsync(Timeout);
        // Writing zero to the data and control registers clears the output bits between the two
        // runs.
        rig.Port.Write(0);
        rig.Port.WriteControl(0);
        await rig.Run(new MotionSegment(1, 0, 0, 1200, false)).WaitAsync(Timeout);
        // Net X is 1 mm = 100 steps, since the second run adds the remaining 0.5 mm in +X.
        Assert.Equal(100, rig.Master.OutputSteps(0));
        // The +X direction bit must have been written again after the zero write for this pin to
        // read set.
        Assert.True(rig.Port.ReadInputPin(11, invert: false));
    }

    [Fact]
    public void StepRateZeroMeansTheDemoCeiling()
    {
        // A configured step rate of 0 falls back to the demo ceiling rather than to zero.
        Assert.Equal(DemoMode.MaxStepFrequencyHz, MasterStepGenerator.TickRate(new PinConfig { MaxStepFrequency = 0 }));
    }

    [Fact]
    public async Task SingleStepPausesAtEachBlockEndAndMacroMCodeCallsBack()
    {
        using var rig = new Rig();
        // M100 is enabled and has a script, while M101 is disabled, so only 100 may reach
        // MacroAction.
        var macros = new MacroManager { Macros = { new CncMacro { MCode = 100, Script = "LOG x" }, new CncMacro { MCode = 101, IsEnabled = false } } };
        var planner = new MotionPlanner(new MachineState(), isLathe: false, diameterMode: false) { MacroManager = macros };
        var segs = planner.PlanProgram(Parsing.GCodeParser.Parse("G1 X1 F3000\nM100 M101\nG1 X2"));
        LookAheadPlanner.Plan(segs, rig.Cfg, rig.Cfg.RapidFeedRate, false, 0, 0, 0);
        var paused = new List<int>();
        var called = new List<int>();
        // In single-step mode each block end reports its line number through SingleStepPaused and
        // holds until Resume.
        rig.Gen.SingleStepMode = true;
        rig.Gen.SingleStepPaused = line => { lock (paused) paused.Add(line); };
        rig.Gen.MacroAction = (m, _) => called.Add(m);

        Task run = rig.Run(segs.ToArray());
        for (int n = 1; n <= 2; n++)
        {
            WaitFor(() => { lock (paused) return paused.Count == n; });
            Assert.False(run.IsCompleted);
            rig.Gen.Resume();
        }
        await run.WaitAsync(Timeout);

        // Paused after line 1 and line 2 (not after the last); only the enabled macro ran.
        Assert.Equal(new[] { 1, 2 }, paused);
        Assert.Equal(new[] { 100 }, called);
        Assert.True(rig.Completed);
        Assert.Equal(2.0, rig.State.X);
    }

    [Fact]
    public void FeedOverrideScalesCommandedFeed()
    {
        using var rig = new Rig();
        // Worked numbers: 50 % of 3000 mm/min is 1500 mm/min, or 25 mm/s. At 2000 mm/s² the ramp
        // takes 25²/(2·2000) ≈ 0.16 mm, so the 10 mm move reaches cruise and the highest sampled
        // feed sits at or just under 1500.
        rig.Gen.FeedOverridePct = 50;
        double max = 0;
        Task run = rig.Run(new MotionSegment(10, 0, 0, 3000, false));
        // Samples the published feed every 2 ms on this thread while the run goes on in the pool,
        // and keeps the highest value seen.
        while (!run.IsCompleted) { max = Math.Max(max, rig.Gen.PubFeedRate); Thread.Sleep(2); }
        Assert.True(rig.Completed);
        Assert.InRange(max, 1450, 1500.001);
    }

    [Fact]
    public void DemoCeilingCapsConfiguredStepRate()
    {
        var cfg = Config();
        // Asks for 100 kHz, yet the master's rate must still come out at the demo ceiling.
        cfg.MaxStepFrequency = 100_000;
        cfg.PulseWidthUs = 1;
        cfg.RapidFeedRate = 6000;
        using var rig = new Rig(cfg);
        Assert.Equal(DemoMode.MaxStepFrequencyHz, rig.Master.StepFrequencyHz);

        // A Z rapid of 6000 mm/min would need 40 kHz at 400 steps/mm.
        double max = 0;
        // A feed of 0 with the rapid flag set makes this a rapid move; 10 mm of Z at 400 steps/mm
        // is 4000 steps.
        Task run = rig.Run(new MotionSegment(0, 0, 10, 0, true));
        while (!run.IsCompleted) { max = Math.Max(max, rig.Gen.PubFeedRate); Thread.Sleep(2); }
        Assert.True(rig.Completed);
        // The Z feed ceiling in mm/min is the ceiling in Hz divided by 400 steps/mm, times 60.
        Assert.InRange(max, 1, DemoMode.MaxStepFrequencyHz / 400 * 60);
        Assert.Equal(4000, rig.Master.OutputSteps(2));
    }

    [Fact]
    public async Task HomingWithSwitchNeverActiveReportsNotFoundAfterLimitedAttempts()
    {
        var cfg = Config();
        // The home switch is on status bit 3, which stays inactive on the simulated port, so every
        // search misses.
        cfg.XHomeBit = 3;
        cfg.HomeSearchMode = "Limited";
        cfg.HomeMaxAttempts = 2;
        cfg.HomeMaxSearchDistance = 1.0;
        cfg.HomeBackoff = 0.5;
        cfg.HomeFastRate = 1200;
        cfg.HomeSlowRate = 1200;
        using var rig = new Rig(cfg);
        var homing = new HomingSequence(rig.Port, rig.Master, cfg);
        var status = new List<string>();
        var xs = new List<double>();
        homing.StatusChanged += status.Add;
        homing.PositionChanged += (x, _, _) => xs.Add(x);

        double px = 0, py = 0, pz = 0;
        bool ok = false;
        // RunSingle hands back the final positions through the ref arguments. It runs in the pool
        // so that Timeout can end a hang.
        await Task.Run(() => ok = homing.RunSingle('X', ref px, ref py, ref pz, CancellationToken.None)).WaitAsync(Timeout);

        // Search −1 mm, back off +0.5 mm, search −1 mm again, then skipped: the axis keeps its
        // position and is not reported homed.
        Assert.False(ok);
        // Trace: the first search goes to −1 mm, the backoff of +0.5 mm reaches −0.5, and the
        // second search of −1 mm ends at −1.5. Both attempts are used, so the axis is skipped.
        Assert.Equal(new[] { -1.0, -0.5, -1.5 }, xs);
        Assert.Equal(-1.5, px);
        Assert.Contains("⚠ Home X: kapcsoló nem található — kihagyva", status);
        // −1.5 mm × 100 steps/mm = −150 net steps.
        Assert.Equal(-150, rig.Master.OutputSteps(0));
        // HomingActive is cleared on the failure path as well.
        Assert.False(cfg.HomingActive);
    }

    /// <summary>Home all: Z goes first; a switch still active after backing off five backoff lengths
    /// (wrong polarity) stops the whole sequence before X or Y moves.</summary>
    [Fact]
    public async Task HomeAllStopsWhenTheZSwitchStaysActiveAfterBackingOff()
    {
        // InvertHome turns the low simulated input into an active switch, so X and Z, which share
        // bit 3, both read as pressed from the start.
        var cfg = Config();
        (cfg.XHomeBit, cfg.ZHomeBit, cfg.InvertHome) = (3, 3, true);
        (cfg.HomeBackoff, cfg.HomeSlowRate, cfg.ZHomeDir) = (0.5, 1200, true);
        using var rig = new Rig(cfg);
        var homing = new HomingSequence(rig.Port, rig.Master, cfg);
        var status = new List<string>();
        homing.StatusChanged += status.Add;

        // Non-zero start positions show which axes moved; X and Y must keep 1 and 2.
        double px = 1, py = 2, pz = 3;
        bool ok = true;
        await Task.Run(() => ok = homing.Run(ref px, ref py, ref pz, CancellationToken.None)).WaitAsync(Timeout);

        Assert.False(ok);
        // Z backs off five backoff lengths, 5 × 0.5 = 2.5 mm in −Z, so 3 − 2.5 = 0.5 mm, or −2.5 ×
        // 400 = −1000 steps, and then the sequence stops.
        Assert.Equal((1.0, 2.0, 0.5), (px, py, pz));
        Assert.Equal((0, 0, -1000), (rig.Master.OutputSteps(0), rig.Master.OutputSteps(1), rig.Master.OutputSteps(2)));
        Assert.DoesNotContain("Home X...", status);
        Assert.Contains(status, s => s.StartsWith("⚠ Home Z:"));
        Assert.False(cfg.HomingActive);
    }

    /// <summary>The E-stop / limit input rule PollInputs rests on: the simulated status register
    /// reads every pin low (S7 corrected for its hardware inversion), InvertEStop makes a low input
    /// active, and no pin mapped (-1) never reads active.</summary>
    [Fact]
    public void InputPinsReadLowWithS7CorrectedAndInvertFlipsThem()
    {
        // A default PinConfig gives a simulated port on which every input reads low.
        var port = new LptPort(new PinConfig());
        Assert.True(port.IsSimulated);
        Assert.False(port.ReadInputPin(3, invert: false));
        Assert.False(port.ReadInputPin(7, invert: false));
        Assert.True(port.ReadInputPin(7, invert: true));
        Assert.False(port.ReadInputPin(-1, invert: true));
    }

    [Fact]
    public void SpindlePwmDutyFollowsRpmWithinRange()
    {
        var cfg = new PinConfig { SpindleMinRpm = 1000, SpindleMaxRpm = 5000, SpindlePwmPin = 2, SpindlePwmFrequency = 1000 };
        var port = new LptPort(cfg);
        using var pwm = new SpindlePwm(port, cfg);
        // Duty follows RPM linearly over the min..max range: (3000 − 1000) / (5000 − 1000) = 0.5.
        pwm.SetRpm(3000);
        Assert.Equal(0.5, pwm.DutyCycle);
        Assert.True(pwm.IsRunning);
        // Above the maximum, the duty clamps at 1.0 and the reported speed at 5000.
        pwm.SetRpm(9000);
        Assert.Equal(1.0, pwm.DutyCycle);
        Assert.Equal(5000, pwm.CurrentRpm);
        // Zero RPM stops the output and drops the duty to 0.
        pwm.SetRpm(0);
        Assert.False(pwm.IsRunning);
        Assert.Equal(0, pwm.DutyCycle);
    }

    [Fact]
    public void SpindleStepDriverPositionsCAxisAndJogsUntilCancelled()
    {
        var cfg = Config();
        cfg.SpindleStepDirEnabled = true;
        cfg.SpindleStepPin = 6;
        cfg.SpindleDirPin = 7;
        cfg.SpindleStepsPerRev = 400;
        cfg.SpindleAccelRpmPerSec = 6000;
        using var rig = new Rig(cfg);
        using var sd = new SpindleStepDriver(rig.Port, rig.Master, cfg);

        // At 400 steps per revolution, 90° is a quarter turn, or 100 steps; going back to 0°
        // returns the signed total to 0.
        sd.MoveToAngle(90, 600, CancellationToken.None);
        Assert.Equal(100, sd.TotalSteps);
        sd.MoveToAngle(0, 600, CancellationToken.None);
        Assert.Equal(0, sd.TotalSteps);

        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(150));
        // JogContinuous blocks until the token fires after 150 ms. Passing false jogs the count
        // downward, so the total ends below zero.
        sd.JogContinuous(false, 600, cts.Token);
        Assert.False(sd.IsRunning);
        long stopped = sd.TotalSteps;
        Assert.True(stopped < 0);
        // No steps may follow the return, so the count must be unchanged 20 ms later.
        Thread.Sleep(20);
        Assert.Equal(stopped, sd.TotalSteps);
    }
}
