namespace CncController.Models;

/// <summary>
/// Represents a single linearized motion command produced by the G-code parser.
/// Holds target position in mm, feed rate, rapid flag, G17/G18/G19 plane, and arc-plane info.
/// v2.5 additions: threading fields, M-code fields, override-invariant pre-computed coords.
/// </summary>
public struct MotionSegment
{
    /// <summary>
    /// 1-based G-code source line that generated this segment (0 if unknown or synthetic).
    /// Used by the /api/simulation/playback/seek endpoint to let the user click a line
    /// in the G-code list and jump the simulation to that line — matching UCCNC's
    /// "click-to-jump" behavior without needing a full parser-time-index scheme.
    /// </summary>
    public int SourceLine { get; set; }

    /// <summary>Absolute target X (mm, machine coordinates after G92/G54 applied)</summary>
    public double X { get; set; }

    /// <summary>Absolute target Y (mm)</summary>
    public double Y { get; set; }

    /// <summary>Absolute target Z (mm)</summary>
    public double Z { get; set; }

    /// <summary>Commanded feed rate (mm/min). Zero for rapid moves.</summary>
    public double FeedRate { get; set; }

    /// <summary>True for G0 rapid moves — bypass feed rate and use max velocity.</summary>
    public bool IsRapid { get; set; }

    /// <summary>True for G2/G3 arc moves (used by simulator for swept-area visualization)</summary>
    public bool IsArc { get; set; }

    /// <summary>
    /// v2.5.23: Motion type tag. Determines which line template new-brain collision routes
    /// through (Models/Simulation/CollisionLogger.BrainKindForMoveType). Default = Normal so
    /// regular G0/G1 runs route through the existing G0/G1 switch unchanged. Threading and
    /// CannedCycle values are set by the parser when tagging segments from G2.1/G2.2/G76/G70-76.
    /// </summary>
    public SegmentMoveType MoveType { get; set; }

    /// <summary>
    /// v2.5: True if this segment is part of a G76 / G32 / G33 threading command.
    /// Drives tight spindle↔jog sync (no dynamic position error) and the O(1) "1000-turn"
    /// encoder filter instead of an FIR low-pass that would smooth out thread flanks.
    /// </summary>
    public bool IsThreading { get; set; }

    /// <summary>
    /// v2.5: Thread pitch in mm (G33 "F" value, G76 "P" or "Q" value).
    /// UI displays it as "thread pitch" rather than feed rate when IsThreading is true.
    /// </summary>
    public double ThreadPitch { get; set; }

    /// <summary>
    /// v2.5: Radians-of-spindle-rotation at which this cut starts, from the encoder's
    /// Index_Position. Used when IsThreading is true to re-seed the jog-axis DDA at the
    /// right point on every spindle revolution so every pass re-lands in the same helix.
    /// </summary>
    public double ThreadStartAngle { get; set; }

    /// <summary>
    /// v2.5.37 (G84 / G84.2 / G84.3): True for G84 (right-hand), G84.2 (left-hand), G84.3.
    /// Drives ThreadStateMachine instead of the normal jog path. Distinct from IsThreading
    /// (G32/G33) because rigid-tap uses a different state sequence — but the engine re-uses
    /// most of the threading infrastructure (dedicated DMA channel, per-spindle-pulse PID,
    /// SyncJogToSpindle lockstep).
    /// </summary>
    public bool IsTapping { get; set; }

    /// <summary>
    /// v2.5.37 (G84.2 / G84.3): true if this is a left-hand tap (M04 spindle CCW + reverse Z).
    /// False for right-hand taps (G84 / M03 CW + forward Z).
    /// </summary>
    public bool TapLeftHand { get; set; }

    /// <summary>
    /// v2.5.37 (G84.1 deep-hole peck depth): Q value in mm. The tap peck-drills in
    /// increments of this depth (with retract in between) until reaching Z. Zero
    /// means no peck — full-depth tap in a single pass.
    /// </summary>
    public double TapPeckDepth { get; set; }

    /// <summary>
    /// v2.5.37: The Z position at tap-cycle start. The spindle pre-rotates from here
    /// down to Z, reverses on pulse trigger, then returns to TapStartZ during the
    /// retract leg. Captured once at cycle activation (= the Z at parser-tag time for
    /// linear feeds; for arc-interpolated taps it's the swept arc's start Z).
    /// </summary>
    public double TapStartZ { get; set; }

    // ======================================================================
    //  SPINDLE CONTROL — M03/M04/M05 plus S-words. Set by the parser when the
    //  tokenizer encounters M-words in the block. Consumed by the ExecutionPipeline
    //  when the segment is dequeued for streaming. Null = "block didn't change
    //  this state" so the interpreter keeps its current value.
    // ======================================================================

    /// <summary>True if this segment is a spindle-control block (M03/M04/M05/S word).
    /// When set, the pipeline reads SpindleOn/SpindleCW/SpindleRpm and emits the matching
    /// vendor spindle-control command instead of jog steps.</summary>
    public bool IsMCommand { get; set; }

    /// <summary>Null = leave as-is, true = M03 (CW), false = M05 (off). M04/M04-left maps to
    /// SpindleCW=false with SpindleRpm carrying the absolute speed (direction flag separate).</summary>
    public bool? SpindleOn { get; set; }

    /// <summary>True = M03 clockwise, false = M04 counter-clockwise (or M05 off).</summary>
    public bool SpindleCW { get; set; }

    /// <summary>S-word spindle speed in RPM. Interpreter applies Settings.spindleConversion to
    /// translate this into SPM for the vendor firmware. Null = no S-word this block.</summary>
    public double SpindleRpm { get; set; }

    /// <summary>Coolant state change — M07/M08 = true, M09 = false, null = no change.
    /// Executed via the vendor firmware's coolant command once that's wired.</summary>
    public bool? CoolantOn { get; set; }

    /// <summary>G04 dwell duration in seconds parsed at tokenizer time. The pipeline emits a
    /// DWELL machine command carrying this duration to the E-stop Arduino, which holds the
    /// pulse output LOW for the time before accepting the next clock. Zero = no dwell.</summary>
    public double DwellSeconds { get; set; }

    /// <summary>True if this segment is an optional-stop point (M01). When MachineMode.OptionalStop
    /// is on, the execution pipeline pauses at this segment's end pose until the operator clicks
    /// Resume. Emitted by the parser from the G-code's "M01" token; placed as its own zero-length
    /// stop-point segment so the pipeline drops handleBlockFeed at the right pose. v2.5.33.</summary>
    public bool IsOptionalStop { get; set; }

    // ======================================================================
    //  CNCRUN.M MACRO UNBLOCK FIELDS (v2.5.25)
    //
    //  These carry data between the macro runtime (which drives motion, fires MCommand
    //  blocks, services tool probes, etc.) and the pipeline. Same packet queue, same
    //  ordering as motion segments — so observable device behavior (motion + spindle + coolant)
    //  is bit-identical to running an equivalent plain G-code file through the orchestrator.
    //  Direct coupling to Threading.cs / Spindle.cs / simulation is intentionally absent: the
    //  macro is just another *source* of segments and events.
    // ======================================================================

    /// <summary>
    /// When non-zero on an MCommand segment, the pipeline calls
    /// MacroModal.OnCommand(MacroMCode, OnMacroBusyComplete) as the segment is consumed.
    /// MacroModal owns the runtime interpretation: continues the macro on success,
    /// enters error state on failure, or pulses for reset (e.g. M02 program-end).
    /// Demagnetize (M1002/M1003) is dispatched via the same pathway with values 1002/1003.
    /// </summary>
    public int MacroMCode { get; set; }

    /// <summary>
    /// When &gt; 0 on a segment, the pipeline calls OnToolProbeRequested(MacroToolRequested)
    /// when the segment is consumed. MacroRuntime hooks this to the orchestrator's existing
    /// tap/cycle-start + ramp-time + quill-descend-by-pin lifted into a callable. The runtime
    /// holds the macro at this point until the callback returns the measured Z offset.
    /// </summary>
    public int MacroToolRequested { get; set; }

    /// <summary>
    /// v2.5.30: Pre-conversion tool number from a non-macro `T&lt;n&gt;` block (UCCNC's modal
    /// current-tool word). Emitted as its own zero-length marker segment by the pipeline
    /// when splitting BlockFeed at the MCommand boundary — see SplitAtMCommandSegment.
    /// The pipeline reads this in OnConsuming and calls ToolCalibration.RequestToolChange
    /// so the controller's "current tool" display updates synchronously with the
    /// execution cursor as T1 → T2 advances run(). Without this carrier the controller
    /// fires RequestToolChange from a background timer that races the parser's emit.
    /// </summary>
    public int ToolChangeRequested { get; set; }

    // ======================================================================
    //  TOOL OFFSET CARRIER (v2.5.37)
    //  For tool T blocks, the parser emits a 0-length MCommand marker carrying
    //  the per-tool wear offsets from coordInfo.ToolOffsets. The pipeline reads
    //  HasPlanToolOffset in OnConsuming and calls Machine.SetSmoothedToolOffsets
    //  so the planner can expose an exact-match retained tool profile in sim truth.
    //  Cleared offsets (asking for a tool we have no entry for) emit
    //  HasPlanToolOffset=true with zeros so the host can clear its active profile
    //  rather than retaining the prior
    //  tool's cutter path.
    // ======================================================================
    public double PlanToolOffsetX { get; set; }
    /// <summary>
    /// Same unit and axis order as PlanToolOffsetX. Read only when HasPlanToolOffset is true.
    /// </summary>
    public double PlanToolOffsetY { get; set; }
    /// <summary>
    /// PlanToolOffsetZ follows PlanToolOffsetX: same unit, and read only when HasPlanToolOffset is
    /// true.
    /// </summary>
    public double PlanToolOffsetZ { get; set; }
    /// <summary>
    /// This flag separates an explicit all-zero offset, which clears the active profile, from a
    /// segment carrying no offset at all. Without the flag, both cases would look the same.
    /// </summary>
    public bool HasPlanToolOffset { get; set; }

    // ======================================================================
    //  G31 PROBE FIELDS (v2.5.26)
    //
    //  G31 is a controlled-stop move that ends the active kinematic arc the instant the
    //  probe pin transitions in the commanded direction. Unlike regular motion (which the
    //  firmware Bresenham-paces deterministically), G31 trusts the line-scan position as
    //  the truth and triggers the stop when the probe pin mirrors the change.
    //
    //  The MCommand vendor command carries --probe and emits an RS422 PROBE_STOPPED packet
    //  to the brain when triggered. The pipeline's state machine matches that packet to
    //  the active G31 segment and uses ProbedPosition (captured from the brain's
    //  position-at-trigger payload) as the true probe point.
    //
    //  Feed must be low enough that pin→computer latency doesn't extend the stop by more
    //  than ~half a rev (≈ 5 μm at 3000 RPM). Default G31 feed: 1 mm/s (60 mm/min).
    // ======================================================================
    /// <summary>True on the segment that captures the G31 request — pipeline sends --probe with
    /// behaviors matching G31.<see cref="ProbeNoError"/>.</summary>
    public bool IsProbe { get; set; }

    /// <summary>True for G31.1 (F_NoFault — scan continues past the touch with no warning);
    /// false for G31 (NoOvershoot — scan ends at touch, warning if touch never fires).</summary>
    public bool ProbeNoError { get; set; }

    // ======================================================================
    //  C-AXIS MOVE FIELDS (v2.5.27)
    //
    //  G1 C<deg> brings the chuck stepper to an absolute angle while the X/Y axes coast
    //  through a curve around the part. The C motor is its own DDA inside the kinematic
    //  arc — protocol carries no C scalar yet (separate brain slot needed: HARDWARE_CHECKPOINT
    //  §19, PIO edit deferred). For now, C-moves are represented entirely on the host:
    //  position integrator owns curC, emits a Rotating chuck polyline for the renderer, and
    //  the simulator's circle deviation ignores C-only differences since the C axis isn't
    //  sent on the wire today.
    //
    //  IsCAxisMove is true on G1/G0 lines that include a C word. A pure-C G1 (no X/Y/Z)
    //  arrives as a zero-length-axis segment whose CAxisFeedRpm carries the RPM conversion
    //  of the F word (vendor F is deg/min, NOT mm/min).
    // ======================================================================
    /// <summary>True on segments that include a C word. False for all other motion (the
    /// integrator preserves the previous C-axis curC verbatim through the block).</summary>
    public bool IsCAxisMove { get; set; }

    /// <summary>Target C-axis angle in degrees. Absolute by default; incremented when the
    /// governing distance mode is G91. Negative values wrap — G1 C-90 ≡ G1 C270.</summary>
    public double CTarget { get; set; }

    /// <summary>Chuck rotation rate in RPM. Derived from F (deg/min) at parse time:
    /// RPM = F / 360. Only meaningful when IsCAxisMove is true. The renderer reads this to
    /// time the visible chuck rotation against the polyline duration; the host's C-axis
    /// loop also uses it to size its DDA when the time arrives (currently logging only —
    /// no wire payload exists to send it).</summary>
    public double CAxisFeedRpm { get; set; }

    // ======================================================================
    //  A-axis move fields (v2.5.28 — mirrors C-axis)
    //
    //  G1 A<deg> rotates the chuck stepper to an absolute angle while the X/Y axes move
    //  simultaneously. Host-only model mirrors C exactly: integrator carries curA across
    //  axis-only lines (keeps the chuck at its last commanded angle), polyline gets a
    //  PolylineMoveType.Rotating row for the renderer, wire upload zeroes the UCCNC 6th
    //  axis reservation (Protocol.cs PackCncMotionData sends StepsPerMmA'/StepsZero' /
    //  FeedRateA + DirectionMaskA = 5-lane vector).
    //
    //  Configuration: there is no Control-tab UI for A yet, so the user-configured
    //  StepsPerMmA / FeedRateA / DirectionMaskA values are baked into the wire payload
    //  but the Machine.FeedRateA = 0 and Machine.StepsZeroA = 1 overrides in
    //  MainWindow.xaml.Simulator.cs disable A's lane in the firmware's vector-axis machinery.
    //  This keeps motion that doesn't command A bit-identical to a 4-axis-only build, so
    //  existing regression tests pass unchanged while A-axis G-code gets
    //  host-side accumulation, polyline rendering, and wire-level transport.
    //
    //  Native 5-lane A motion is host encoding, while bit-identical sim playback
    //  is gated by MachineMode.SuppressNativeAxisA so an A word cannot change existing G0/G1
    //  visual timing until the operator explicitly disables suppression.
    // ======================================================================
    /// <summary>True on segments that include an A word. False for all other motion (the
    /// integrator preserves the previous A-axis curA verbatim through the block).</summary>
    public bool IsAAxisMove { get; set; }

    /// <summary>Target A-axis angle in degrees. Absolute by default; incremented when the
    /// governing distance mode is G91. Negative values wrap — G1 A-45 ≡ G1 A315.</summary>
    public double ATarget { get; set; }

    /// <summary>Actual A-axis commanded speed after optional CAPROTIMERATIO/FEDRAPRO
    /// conversion. Direct RaptorA FEDRAPRO is modeled as A F is deg/min, not raptor-time
    /// Fraptor; V1 conservatively ignores CAPROTIMERATIO on that path because A has no
    /// rapid entry time in RaptorA yet.</summary>
    public double AAxisFeedDegPerMin { get; set; }

    // ======================================================================
    //  PER-SEGMENT PROFILE CAPS — used only outside true continuous-mode looking ahead.
    //  Populated by SegmentQueue right before emit, never by the parser itself.
    // ======================================================================

    /// <summary>
    /// Maximum speed (mm/s) this segment alone can reach, accounting for feed rate, axis caps,
    /// and acceleration-limited speed change at the junctions. The pipeline falls back to
    /// FeedRate when MaxSpeed == 0 (default ctor), so non-CNC code paths still work.
    /// </summary>
    public double MaxSpeed { get; set; }

    /// <summary>Junction entry speed at the LIST FRONT for this segment (required entry speed for the
    /// next segment going forward, used by the pipeline for trapezoid re-stitch).</summary>
    public double EntrySpeed { get; set; }

    /// <summary>Required exit speed AT THE LIST FRONT — v2.5.6 stop-point contract.
    /// === 0.0 means the executor MUST drain to XYZ floats == 0 before applying
    /// the next slice's commands and emitting the next fence. ALL non-zero slices
    /// are followed by a fence; all of them depart at the next slice's MaxSpeed
    /// without deceleration. See SegmentQueue long-form comment for the full
    /// list of stop causes. (Earlier "only at zero-length pause + end-of-program"
    /// claim was inaccurate — mid-program directional reversal, programmed feed
    /// change, axis-count change, circle→line, tool change all also fence.)</summary>
    public double ExitSpeed { get; set; }

    /// <summary>
    /// Slice length in mm — a 1 ms slice along the travel direction. Used by
    /// the v3.0 slice-length wire format to encode the move as TotalTicks (the
    /// integer tick count Length represents); 1 ms is the wire's timing
    /// resolution. Internal globalized move lengths can be longer than 1 ms,
    /// but queue splitting keeps the wire slices bounded for the existing axis
    /// distance / tick fields.
    /// </summary>
    public double Length { get; set; }

    /// <summary>
    /// Unit direction vector — used by the angle-cap stage to detect direction changes at joints.
    /// </summary>
    public double DirX { get; set; }
    /// <summary>
    /// DirY follows DirX: one component of a unit vector whose three parts together have length 1,
    /// or all zero when no direction is set.
    /// </summary>
    public double DirY { get; set; }
    /// <summary>
    /// DirZ follows DirX: the Z component of the same unit vector, or zero when no direction is
    /// set.
    /// </summary>
    public double DirZ { get; set; }

    /// <summary>Create a linear move segment.</summary>
    public MotionSegment(
        double x, double y, double z,
        double feedRate,
        bool isRapid)
    {
        // SourceLine 0 marks a synthetic or unknown origin, so seek-by-line never lands on a
        // constructed segment. Parser code sets the 1-based line afterwards.
        SourceLine = 0;
        // MoveType must stay Normal for ordinary G0/G1 so collision routing uses its existing
        // G0/G1 switch. The parser overrides it for threading and canned cycles.
        IsArc = false;
        MoveType = SegmentMoveType.Normal;
        // The threading and tapping flags start false so the segment uses the normal jog path
        // rather than the spindle-synchronised state machines. Pitch, start angle, peck depth and
        // start Z are read only when those flags are set.
        IsThreading = false;
        ThreadPitch = 0;
        ThreadStartAngle = 0;
        IsTapping = false;
        TapLeftHand = false;
        // A zero peck depth means a single full-depth tap pass if tapping is later enabled.
        TapPeckDepth = 0;
        TapStartZ = 0;
        // Every M-command, macro, tool and probe carrier starts cleared. The pipeline then takes
        // this segment down the normal jog path instead of emitting spindle, coolant, dwell or
        // tool events.
        IsMCommand = false;
        // SpindleOn and CoolantOn start as null, not false. Null means the block did not change
        // that state. False would command the spindle off or the coolant off.
        SpindleOn = null;
        // SpindleCW is read only when SpindleOn carries a value, so false here does not request
        // counter-clockwise rotation on a plain motion segment.
        SpindleCW = false;
        SpindleRpm = 0;
        CoolantOn = null;
        // A zero dwell means no dwell command is emitted for this segment.
        DwellSeconds = 0;
        // A stop point defaults off. The parser sets it only on its own zero-length M01 segment.
        IsOptionalStop = false;
        // A zero MacroMCode and MacroToolRequested mean no macro callback fires when the segment
        // is consumed. Only non-zero or positive values trigger OnCommand or OnToolProbeRequested.
        MacroMCode = 0;
        MacroToolRequested = 0;
        // Zero means no tool change is carried. A real tool number must be non-zero, or the marker
        // is read as absent.
        ToolChangeRequested = 0;
        // The three offsets are meaningful only together with HasPlanToolOffset. Zeros with the
        // flag false mean no offset is carried, which this constructor produces.
        PlanToolOffsetX = 0;
        PlanToolOffsetY = 0;
        PlanToolOffsetZ = 0;
        // Keep this flag false here. A true flag with zero offsets tells the host to clear the
        // active tool profile.
        HasPlanToolOffset = false;
        // A probe segment also needs ProbeNoError chosen deliberately. The default false selects
        // the G31 behavior, which warns if the touch never fires.
        IsProbe = false;
        ProbeNoError = false;
        // The rotary flags start false, so the integrator keeps the previous C and A angles
        // through this block. The targets and feeds below are ignored unless the matching flag is
        // set.
        IsCAxisMove = false;
        // CTarget and ATarget are in degrees. Negative values wrap, so -90 addresses the same
        // angle as 270.
        CTarget = 0;
        // CAxisFeedRpm equals F / 360 when set by the parser. For example, F720 deg/min gives 2
        // RPM.
        CAxisFeedRpm = 0;
        IsAAxisMove = false;
        ATarget = 0;
        // AAxisFeedDegPerMin stays in deg/min and, unlike C, is not converted to RPM.
        AAxisFeedDegPerMin = 0;
        // X, Y and Z are absolute machine coordinates in mm and are stored exactly as passed. This
        // constructor applies no offset or unit conversion.
        X = x;
        Y = y;
        Z = z;
        // FeedRate is in mm/min, while MaxSpeed, EntrySpeed and ExitSpeed are in mm/s. For
        // example, a feed of 600 mm/min corresponds to a speed cap of 10 mm/s.
        FeedRate = feedRate;
        // The rapid flag is stored as given and the feed rate is not cleared. A caller passing
        // isRapid true with a non-zero feedRate keeps both values.
        IsRapid = isRapid;
        // MaxSpeed, EntrySpeed and ExitSpeed start at zero because SegmentQueue fills them just
        // before emit, never the parser. A zero MaxSpeed makes the pipeline fall back to FeedRate.
        // A zero ExitSpeed is the stop-point value under the exit-speed contract, so an unqueued
        // segment defaults to a full stop.
        MaxSpeed = 0;
        EntrySpeed = 0;
        ExitSpeed = 0;
        // Length starts at zero until queue splitting sets the slice length. A segment that skips
        // the queue therefore encodes as zero ticks.
        Length = 0;
        // A zero direction vector means no direction is known yet. The queue's angle-cap stage
        // must fill DirX/DirY/DirZ before comparing joints, because a zero vector has no angle to
        // compare.
        DirX = DirY = DirZ = 0;
    }

    /// <summary>Display string for logging</summary>
    public override string ToString()
        => $"({X:F3}, {Y:F3}, {Z:F3}) F{FeedRate:F0}{(IsRapid ? " RAPID" : "")} v[{EntrySpeed:F1}->{ExitSpeed:F1}]";
}
