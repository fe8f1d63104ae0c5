using CncController.Models;
using CncController.Parsing;

namespace CncController.Motion;

/// <summary>
/// G-code lines → MotionSegment list. Keeps the modal state in the MachineState it was built on
/// (position in machine coordinates, distance mode, feed, spindle, coolant, work and G92 offsets,
/// tool offsets, cutter compensation, canned cycle), so a caller can plan a prefix and read the
/// state back. Arcs are linearised into IsArc segments; spindle, coolant, dwell, stops, tool
/// changes and macros become zero-length IsMCommand segments at the current position.
/// </summary>
public sealed class MotionPlanner
{
    /// <summary>Largest distance (mm) between an arc and the chords that replace it.</summary>
    private const double ArcTolerance = 0.005;

    /// <summary>Clearance (mm) above the last peck depth when G83 goes back down, and the
    /// chip-break retract of G73.</summary>
    private const double PeckClearance = 0.5;

    private readonly MachineState _state;
    private readonly bool _isLathe;
    private int _plane;
    private bool _inches;
    // Uncompensated program XY of the last move while G41/G42 is on; null until the first move.
    private (double X, double Y)? _compLast;
    private bool _compEntry;

    public MotionPlanner(MachineState state, bool isLathe, bool diameterMode)
    {
        _state = state;
        _isLathe = isLathe;
        DiameterMode = diameterMode;
        _plane = isLathe ? 18 : 17;
    }

    /// <summary>M-codes defined here become macro segments (MacroMCode).</summary>
    public MacroManager? MacroManager { get; set; }

    /// <summary>Tool offsets (G43, T/M6) and radii (G41/G42) are read from here.</summary>
    public ToolTable? ToolTable { get; set; }

    /// <summary>Tool in the spindle; a T/M6 for this tool is not a tool change.</summary>
    public int CurrentTool { get; set; }

    /// <summary>Tool asked for by the last T word.</summary>
    public int RequestedTool { get; set; }

    /// <summary>With SoftLimitsEnabled, targets are clamped into the working volume.</summary>
    public PinConfig? SoftLimitConfig { get; set; }

    /// <summary>Lathe diameter mode (X words are diameters); G7 switches it on, G8 off.</summary>
    public bool DiameterMode { get; private set; }

    /// <summary>Number of lines after subroutine expansion in the last PlanProgram.</summary>
    public int ExpandedLineCount { get; private set; }

    /// <summary>Source lines whose moves were clamped to the soft limits.</summary>
    public List<int> SoftLimitWarnings { get; } = new();

    /// <summary>
    /// Expands subroutines (SubroutineExpander) and plans every line; M2/M30 ends the program.
    /// </summary>
    public List<MotionSegment> PlanProgram(IEnumerable<GCodeLine> lines)
    {
        var expanded = SubroutineExpander.Expand(lines.ToList());
        ExpandedLineCount = expanded.Count;
        var result = new List<MotionSegment>();
        foreach (var line in expanded)
        {
            if (!PlanInto(line, result))
                break;
        }
        return result;
    }

    /// <summary>Plans one line without subroutine expansion.</summary>
    public List<MotionSegment> PlanLine(GCodeLine line)
    {
        var result = new List<MotionSegment>();
        PlanInto(line, result);
        return result;
    }

    /// <summary>Returns false at program end (M2/M30).</summary>
    private bool PlanInto(GCodeLine line, List<MotionSegment> outp)
    {
        var gs = new List<double>();
        var ms = new List<double>();
        if (line.CommandNumber is double cmd)
        {
            if (line.CommandLetter == 'G') gs.Add(cmd);
            else if (line.CommandLetter == 'M') ms.Add(cmd);
        }
        if (line.ExtraGCodes != null) gs.AddRange(line.ExtraGCodes);
        if (line.ExtraMCodes != null) ms.AddRange(line.ExtraMCodes);
        var p = line.Parameters;

        double? motion = null;   // motion of this line (modal or not)
        double? cycle = null;    // canned cycle started on this line
        bool probe = false, probeNoError = false, dwell = false;
        bool g28 = false, g30 = false, g92Offset = false, g10 = false, threadCycle = false;

        // ── Modal groups first, so the line's own words are read in the new modes ──
        foreach (double g in gs)
        {
            switch (g)
            {
                case 0: case 1: case 2: case 3:
                    _state.MotionMode = (int)g;
                    _state.CannedCycleCode = 0;
                    motion = g;
                    break;
                case 32: case 33: case 33.1:
                    motion = g;
                    break;
                case 4: dwell = true; break;
                case 7: DiameterMode = true; break;
                case 8: DiameterMode = false; break;
                case 10: g10 = true; break;
                case 17: case 18: case 19: _plane = (int)g; break;
                case 20: _inches = true; break;
                case 21: _inches = false; break;
                case 28: g28 = true; break;
                case 30: g30 = true; break;
                case 28.1:
                    (_state.G28X, _state.G28Y, _state.G28Z) = (_state.X, _state.Y, _state.Z);
                    break;
                case 30.1:
                    (_state.G30X, _state.G30Y, _state.G30Z) = (_state.X, _state.Y, _state.Z);
                    break;
                case 31: case 38.2: case 38.4: probe = true; break;
                case 31.1: case 38.3: case 38.5: probe = true; probeNoError = true; break;
                case 40:
                    _state.CutterCompSide = 0;
                    _compLast = null;
                    break;
                case 41: case 42:
                    {
                        int tool = p.TryGetValue('D', out double d) ? (int)d : CurrentTool;
                        _state.CutterCompRadius = ToolTable?.GetByNumber(tool)?.Radius ?? 0;
                        _state.CutterCompSide = g == 41 ? -1 : 1;
                        _compLast = null;
                        _compEntry = true;
                        break;
                    }
                case 43:
                    {
                        int tool = p.TryGetValue('H', out double h) ? (int)h : CurrentTool;
                        LoadToolOffsets(tool);
                        break;
                    }
                case 49:
                    _state.ToolLengthCompActive = false;
                    break;
                case 50:
                    if (p.TryGetValue('S', out double maxS)) _state.MaxSpindleSpeed = maxS;
                    break;
                case 53: case 54: case 55: case 56: case 57: case 58: case 59:
                    _state.CoordSystem = (int)g;
                    _state.RaiseCoordSystemChanged();
                    break;
                case 61: case 61.1:
                    _state.PathMode = 61;
                    break;
                case 64:
                    _state.PathMode = 64;
                    if (p.TryGetValue('P', out double tol)) _state.PathTolerance = U(tol);
                    break;
                case 73: case 74: case 81: case 82: case 83: case 84: case 85: case 86: case 87: case 88: case 89:
                    cycle = g;
                    break;
                case 84.2: cycle = 74; break;   // left-hand rigid tap, as G74
                case 76: threadCycle = _isLathe; break;
                case 80: _state.CannedCycleCode = 0; break;
                case 90: _state.IsAbsolute = true; break;
                case 91: _state.IsAbsolute = false; break;
                case 92:
                    // On a lathe G92 is the threading cycle, on a mill the coordinate shift.
                    if (_isLathe) threadCycle = true; else g92Offset = true;
                    break;
                case 92.1: case 92.2:
                    _state.G92OffsetX = _state.G92OffsetY = _state.G92OffsetZ = 0;
                    _state.RaiseG92OffsetChanged();
                    break;
                case 94: _state.FeedPerRev = false; break;
                case 95: _state.FeedPerRev = true; break;
                case 96:
                    _state.CssActive = true;
                    if (p.TryGetValue('S', out double css)) _state.SurfaceSpeed = css;
                    if (p.TryGetValue('D', out double cssMax)) _state.MaxSpindleSpeed = cssMax;
                    break;
                case 97: _state.CssActive = false; break;
                case 98: _state.RetractMode = 98; break;
                case 99: _state.RetractMode = 99; break;
            }
        }

        // F is the pitch on threading lines, not the modal feed.
        if (line.F is double f && motion is not (32 or 33 or 33.1) && !threadCycle)
            _state.FeedRate = U(f);

        // ── S word, spindle, coolant, tool: before the motion of the line ──
        bool hasS = line.S.HasValue && !gs.Contains(96) && !gs.Contains(50);
        if (hasS)
        {
            if (_state.CssActive) _state.SurfaceSpeed = line.S!.Value;
            else _state.SpindleSpeed = line.S!.Value;
        }
        bool m3 = ms.Contains(3), m4 = ms.Contains(4), m5 = ms.Contains(5);
        if (hasS || m3 || m4)
        {
            var seg = Marker();
            if (m3 || m4)
            {
                _state.SpindleOn = true;
                _state.SpindleCW = m3;
                seg.SpindleOn = true;
            }
            seg.SpindleCW = _state.SpindleCW;
            seg.SpindleRpm = CurrentRpm(ProgPos(0));
            Emit(outp, line, seg);
        }
        if (ms.Contains(7) || ms.Contains(8))
        {
            _state.CoolantOn = true;
            Emit(outp, line, Marker() with { CoolantOn = true });
        }
        PlanTool(line, ms, outp);
        foreach (double m in ms)
        {
            if (m is 0 or 1 or 2 or 3 or 4 or 5 or 6 or 7 or 8 or 9 or 30 or 98 or 99) continue;
            if (MacroManager?.GetMacro((int)m) != null)
                Emit(outp, line, Marker() with { MacroMCode = (int)m, MacroToolRequested = RequestedTool });
        }

        // ── Non-modal commands and motion ──
        if (dwell)
        {
            double sec = p.TryGetValue('P', out double ps) ? ps : 0;
            if (sec > 0) Emit(outp, line, Marker() with { DwellSeconds = sec });
        }
        else if (g10)
            SetWorkOffsets(line);
        else if (g92Offset)
            SetG92(line);
        else if (g28 || g30)
            PlanReturn(line, outp, g28);
        else if (threadCycle)
        {
            foreach (var seg in ThreadingCycle.Generate(line, _state, DiameterMode))
                Emit(outp, line, seg);
        }
        else if (probe)
        {
            double feed = line.F.HasValue ? _state.FeedRate : 60.0;
            Move(line, outp, Target(0, line), Target(1, line), Target(2, line), false, feed, s => s with { IsProbe = true, ProbeNoError = probeNoError });
        }
        else if (cycle is double cyc)
            PlanCycle(line, outp, cyc, start: true);
        else if (motion is 32 or 33 or 33.1)
            PlanThreadMove(line, outp, motion.Value);
        else if (HasAxisWords(p))
        {
            if (_state.CannedCycleCode != 0 && motion == null)
                PlanCycle(line, outp, _state.CannedCycleCode, start: false);
            else if (_state.MotionMode is 2 or 3)
                PlanArc(line, outp, _state.MotionMode == 2);
            else
                PlanLinear(line, outp, _state.MotionMode == 0);
        }

        // ── After the motion: spindle and coolant off, stops, program end ──
        if (m5)
        {
            _state.SpindleOn = false;
            Emit(outp, line, Marker() with { SpindleOn = false, SpindleCW = _state.SpindleCW });
        }
        if (ms.Contains(9))
        {
            _state.CoolantOn = false;
            Emit(outp, line, Marker() with { CoolantOn = false });
        }
        // M0 has no carrier of its own; it stops at the same kind of stop point as M1.
        if (ms.Contains(0) || ms.Contains(1))
            Emit(outp, line, Marker() with { IsOptionalStop = true });
        return !(ms.Contains(2) || ms.Contains(30));
    }

    // ───────────────────────── tools ─────────────────────────

    /// <summary>
    /// T selects a tool. With an M6 macro (mill) the change happens at M6 as a macro segment;
    /// otherwise (lathe, or no M6 macro) T itself changes the tool with a ToolChangeRequested
    /// marker. Asking for the tool already in the spindle changes nothing.
    /// </summary>
    private void PlanTool(GCodeLine line, List<double> ms, List<MotionSegment> outp)
    {
        bool hasT = line.Parameters.TryGetValue('T', out double t);
        if (hasT) RequestedTool = (int)t;
        bool m6 = ms.Contains(6);
        bool m6Macro = !_isLathe && MacroManager?.GetMacro(6) != null;
        if (m6 && m6Macro)
        {
            if (RequestedTool == CurrentTool) return;
            ChangeTool(RequestedTool);
            Emit(outp, line, WithToolOffset(Marker() with { MacroMCode = 6, MacroToolRequested = RequestedTool }));
        }
        else if ((hasT && (_isLathe || !m6Macro)) || m6)
        {
            if (RequestedTool == CurrentTool) return;
            ChangeTool(RequestedTool);
            if (RequestedTool > 0)
                Emit(outp, line, WithToolOffset(Marker() with { ToolChangeRequested = RequestedTool }));
        }
    }

    private void ChangeTool(int tool)
    {
        CurrentTool = tool;
        _state.ActiveToolNumber = tool;
        LoadToolOffsets(tool);
    }

    /// <summary>Tool offsets of the tool table row; a tool without a row has none.</summary>
    private void LoadToolOffsets(int tool)
    {
        var entry = tool > 0 ? ToolTable?.GetByNumber(tool) : null;
        _state.ToolOffsetX = entry?.OffsetX ?? 0;
        _state.ToolOffsetY = entry?.OffsetY ?? 0;
        _state.ToolOffsetZ = entry?.OffsetZ ?? 0;
        _state.ToolLengthCompActive = entry != null;
    }

    private MotionSegment WithToolOffset(MotionSegment seg) => seg with
    {
        HasPlanToolOffset = true,
        PlanToolOffsetX = _state.ToolLengthCompActive ? _state.ToolOffsetX : 0,
        PlanToolOffsetY = _state.ToolLengthCompActive ? _state.ToolOffsetY : 0,
        PlanToolOffsetZ = _state.ToolLengthCompActive ? _state.ToolOffsetZ : 0,
    };

    // ───────────────────────── offsets ─────────────────────────

    private double WorkOffset(int cs, int axis)
    {
        int row = cs - 54;
        return row >= 0 && row < _state.WorkOffsets.GetLength(0) ? _state.WorkOffsets[row, axis] : 0;
    }

    private double ToolOffset(int axis) => !_state.ToolLengthCompActive ? 0
        : axis == 0 ? _state.ToolOffsetX : axis == 1 ? _state.ToolOffsetY : _state.ToolOffsetZ;

    private double G92Offset(int axis) => axis == 0 ? _state.G92OffsetX : axis == 1 ? _state.G92OffsetY : _state.G92OffsetZ;

    /// <summary>Program → machine shift of an axis: work offset + G92 + tool offset.</summary>
    private double Off(int axis) => WorkOffset(_state.CoordSystem, axis) + G92Offset(axis) + ToolOffset(axis);

    private double MachinePos(int axis) => axis == 0 ? _state.X : axis == 1 ? _state.Y : _state.Z;

    private double ProgPos(int axis) => MachinePos(axis) - Off(axis);

    /// <summary>G10 L2 Pn (offset values) / L20 Pn (so that the current position reads the value).</summary>
    private void SetWorkOffsets(GCodeLine line)
    {
        int l = (int)(line.L ?? 2);
        int pn = (int)(line.P ?? 0);
        int cs = pn == 0 ? _state.CoordSystem : 53 + pn;
        int row = cs - 54;
        if ((l != 2 && l != 20) || row < 0 || row >= _state.WorkOffsets.GetLength(0)) return;
        for (int axis = 0; axis < 3; axis++)
        {
            if (!line.Parameters.TryGetValue("XYZ"[axis], out double v)) continue;
            v = AxisValue(axis, v);
            double value = l == 2 ? v : MachinePos(axis) - G92Offset(axis) - ToolOffset(axis) - v;
            _state.WorkOffsets[row, axis] = value;
            _state.RaiseWorkOffsetChanged(cs, axis, value);
        }
    }

    /// <summary>G92 (mill): shifts the program so that the current position reads the given values.</summary>
    private void SetG92(GCodeLine line)
    {
        double[] off = { _state.G92OffsetX, _state.G92OffsetY, _state.G92OffsetZ };
        for (int axis = 0; axis < 3; axis++)
        {
            if (!line.Parameters.TryGetValue("XYZ"[axis], out double v)) continue;
            off[axis] = MachinePos(axis) - WorkOffset(_state.CoordSystem, axis) - ToolOffset(axis) - AxisValue(axis, v);
        }
        (_state.G92OffsetX, _state.G92OffsetY, _state.G92OffsetZ) = (off[0], off[1], off[2]);
        _state.RaiseG92OffsetChanged();
    }

    // ───────────────────────── targets ─────────────────────────

    private double U(double v) => _inches ? v * 25.4 : v;

    /// <summary>A word's value in mm; lathe X in diameter mode is halved to a radius.</summary>
    private double AxisValue(int axis, double word)
    {
        double v = U(word);
        return axis == 0 && _isLathe && DiameterMode ? v / 2 : v;
    }

    /// <summary>
    /// Program-coordinate target of an axis. With <paramref name="uncompensated"/> (G41/G42 moves
    /// in XY) a missing or incremental X/Y starts from the last uncompensated point, not from the
    /// offset tool position.
    /// </summary>
    private double Target(int axis, GCodeLine line, bool uncompensated = false)
    {
        double from = uncompensated && _compLast != null && axis < 2
            ? (axis == 0 ? _compLast.Value.X : _compLast.Value.Y)
            : ProgPos(axis);
        if (!line.Parameters.TryGetValue("XYZ"[axis], out double word))
            return from;
        double v = AxisValue(axis, word);
        return _state.IsAbsolute ? v : from + v;
    }


    private static bool HasAxisWords(Dictionary<char, double> p) =>
        p.ContainsKey('X') || p.ContainsKey('Y') || p.ContainsKey('Z') || p.ContainsKey('C') || p.ContainsKey('A');

    // ───────────────────────── feeds ─────────────────────────

    /// <summary>Spindle speed: the S value, or with G96 the speed for the surface speed at the
    /// given radius, capped at MaxSpindleSpeed.</summary>
    private double CurrentRpm(double radius)
    {
        if (!_state.CssActive || _state.SurfaceSpeed <= 0)
            return _state.SpindleSpeed;
        double r = Math.Abs(radius);
        double rpm = r < 1e-3 ? double.MaxValue : _state.SurfaceSpeed * 1000.0 / (2 * Math.PI * r);
        if (_state.MaxSpindleSpeed > 0) rpm = Math.Min(rpm, _state.MaxSpindleSpeed);
        return rpm == double.MaxValue ? _state.SpindleSpeed : rpm;
    }

    /// <summary>Feed in mm/min; with G95 the mm/rev feed times the spindle speed.</summary>
    private double Feed(double radius)
    {
        if (!_state.FeedPerRev) return _state.FeedRate;
        double rpm = CurrentRpm(radius);
        return rpm > 0 ? _state.FeedRate * rpm : _state.FeedRate;
    }

    // ───────────────────────── emission ─────────────────────────

    private MotionSegment Marker() => new(_state.X, _state.Y, _state.Z, 0, false) { IsMCommand = true };

    /// <summary>Stamps the line, clamps to the soft limits and moves the state to the segment end.</summary>
    private void Emit(List<MotionSegment> outp, GCodeLine line, MotionSegment seg)
    {
        seg.SourceLine = line.LineNumber;
        if (!seg.IsMCommand)
        {
            if (SoftLimitConfig is { SoftLimitsEnabled: true } c)
            {
                double x = Math.Clamp(seg.X, c.SoftLimitXMin, c.SoftLimitXMax);
                double y = Math.Clamp(seg.Y, c.SoftLimitYMin, c.SoftLimitYMax);
                double z = Math.Clamp(seg.Z, c.SoftLimitZMin, c.SoftLimitZMax);
                if (x != seg.X || y != seg.Y || z != seg.Z)
                {
                    (seg.X, seg.Y, seg.Z) = (x, y, z);
                    if (SoftLimitWarnings.Count == 0 || SoftLimitWarnings[^1] != line.LineNumber)
                        SoftLimitWarnings.Add(line.LineNumber);
                }
            }
            if (_state.ToolLengthCompActive && !seg.HasPlanToolOffset)
                seg = WithToolOffset(seg);
            (_state.X, _state.Y, _state.Z) = (seg.X, seg.Y, seg.Z);
        }
        outp.Add(seg);
    }

    /// <summary>Straight move to a program-coordinate target.</summary>
    private void Move(GCodeLine line, List<MotionSegment> outp, double px, double py, double pz,
        bool rapid, double feed, Func<MotionSegment, MotionSegment>? decorate = null, bool arc = false)
    {
        var seg = new MotionSegment(px + Off(0), py + Off(1), pz + Off(2), rapid ? 0 : feed, rapid) { IsArc = arc };
        if (decorate != null) seg = decorate(seg);
        Emit(outp, line, seg);
    }

    private void PlanLinear(GCodeLine line, List<MotionSegment> outp, bool rapid)
    {
        var p = line.Parameters;
        bool comp = _state.CutterCompSide != 0 && _plane == 17 && (p.ContainsKey('X') || p.ContainsKey('Y'));
        double x = Target(0, line, comp), y = Target(1, line, comp), z = Target(2, line);
        double feed = Feed(x);

        Func<MotionSegment, MotionSegment> rotary = s =>
        {
            if (p.TryGetValue('C', out double c))
            {
                _state.CPosition = _state.IsAbsolute ? c : _state.CPosition + c;
                s.IsCAxisMove = true;
                s.CTarget = _state.CPosition;
                s.CAxisFeedRpm = rapid ? 0 : _state.FeedRate / 360.0;
            }
            if (p.TryGetValue('A', out double a))
            {
                _state.A = _state.IsAbsolute ? a : _state.A + a;
                s.IsAAxisMove = true;
                s.ATarget = _state.A;
                s.AAxisFeedDegPerMin = rapid ? 0 : _state.FeedRate;
            }
            return s;
        };

        if (comp)
        {
            var (sx, sy) = _compLast ?? (ProgPos(0), ProgPos(1));
            CutterCompensation.OffsetLine(sx, sy, x, y, _state.CutterCompRadius, _state.CutterCompSide,
                out double osx, out double osy, out double oex, out double oey);
            // Between two compensated moves the offset lines meet at a corner: the tool goes
            // along the corner from the end of the last one to the start of this one.
            if (!_compEntry && (Math.Abs(osx - ProgPos(0)) > 1e-6 || Math.Abs(osy - ProgPos(1)) > 1e-6))
                Move(line, outp, osx, osy, ProgPos(2), rapid, feed);
            _compEntry = false;
            _compLast = (x, y);
            Move(line, outp, oex, oey, z, rapid, feed, rotary);
            return;
        }
        Move(line, outp, x, y, z, rapid, feed, rotary);
    }

    /// <summary>Plane axes of the active plane: (first, second, normal).</summary>
    private (int A, int B, int N, char IA, char IB) PlaneAxes() => _plane switch
    {
        18 => (2, 0, 1, 'K', 'I'),
        19 => (1, 2, 0, 'J', 'K'),
        _ => (0, 1, 2, 'I', 'J'),
    };

    private void PlanArc(GCodeLine line, List<MotionSegment> outp, bool clockwise)
    {
        var (ia, ib, inn, ci, cj) = PlaneAxes();
        bool comp = _state.CutterCompSide != 0 && _plane == 17;
        double[] s = comp
            ? new[] { _compLast?.X ?? ProgPos(0), _compLast?.Y ?? ProgPos(1), ProgPos(2) }
            : new[] { ProgPos(0), ProgPos(1), ProgPos(2) };
        double[] e = { Target(0, line, comp), Target(1, line, comp), Target(2, line) };
        double sa = s[ia], sb = s[ib], ea = e[ia], eb = e[ib];
        double ca, cb;
        var p = line.Parameters;
        if (p.TryGetValue('R', out double rWord))
        {
            double r = U(rWord);
            double mx = (sa + ea) / 2, my = (sb + eb) / 2;
            double dx = ea - sa, dy = eb - sb, chord = Math.Sqrt(dx * dx + dy * dy);
            if (chord < 1e-9) return;
            double h = Math.Sqrt(Math.Max(0, r * r - chord * chord / 4));
            // The centre lies left of the chord for a short counter-clockwise arc; a negative R
            // asks for the long arc, on the other side.
            double sign = (clockwise ? -1 : 1) * (r < 0 ? -1 : 1);
            ca = mx - sign * h * dy / chord;
            cb = my + sign * h * dx / chord;
        }
        else
        {
            ca = sa + U(p.TryGetValue(ci, out double i) ? i : 0);
            cb = sb + U(p.TryGetValue(cj, out double j) ? j : 0);
        }

        double feed = Feed(e[0]);
        if (comp)
        {
            CutterCompensation.OffsetArc(ca, cb, sa, sb, ea, eb, clockwise, _state.CutterCompRadius, _state.CutterCompSide,
                out double osa, out double osb, out double oea, out double oeb, out _);
            if (!_compEntry && (Math.Abs(osa - ProgPos(0)) > 1e-6 || Math.Abs(osb - ProgPos(1)) > 1e-6))
                Move(line, outp, osa, osb, ProgPos(2), false, feed);
            _compEntry = false;
            _compLast = (e[0], e[1]);
            (sa, sb, ea, eb) = (osa, osb, oea, oeb);
        }

        double a0 = Math.Atan2(sb - cb, sa - ca);
        double a1 = Math.Atan2(eb - cb, ea - ca);
        double r0 = Math.Sqrt((sa - ca) * (sa - ca) + (sb - cb) * (sb - cb));
        double r1 = Math.Sqrt((ea - ca) * (ea - ca) + (eb - cb) * (eb - cb));
        double sweep = a1 - a0;
        if (clockwise) { if (sweep >= -1e-9) sweep -= 2 * Math.PI; }
        else if (sweep <= 1e-9) sweep += 2 * Math.PI;

        double rMax = Math.Max(r0, r1);
        double step = rMax > ArcTolerance ? 2 * Math.Acos(1 - ArcTolerance / rMax) : Math.PI / 2;
        int n = Math.Clamp((int)Math.Ceiling(Math.Abs(sweep) / step), 1, 100_000);
        double n0 = s[inn], n1 = e[inn];
        for (int k = 1; k <= n; k++)
        {
            double t = (double)k / n;
            double[] pt = new double[3];
            if (k == n)
            {
                pt[ia] = ea; pt[ib] = eb;
            }
            else
            {
                double ang = a0 + sweep * t, rad = r0 + (r1 - r0) * t;
                pt[ia] = ca + rad * Math.Cos(ang);
                pt[ib] = cb + rad * Math.Sin(ang);
            }
            pt[inn] = n0 + (n1 - n0) * t;
            Move(line, outp, pt[0], pt[1], pt[2], false, feed, arc: true);
        }
    }

    /// <summary>G32/G33 spindle-synchronised pass, G33.1 rigid tap; K (or F) is the pitch.</summary>
    private void PlanThreadMove(GCodeLine line, List<MotionSegment> outp, double code)
    {
        double x = Target(0, line), y = Target(1, line), z = Target(2, line);
        double pitch = U(line.K ?? line.F ?? 0);
        double rpm = CurrentRpm(x);
        double feed = rpm > 0 && pitch > 0 ? pitch * rpm : _state.FeedRate;
        bool tap = code == 33.1;
        Move(line, outp, x, y, z, false, feed, s => s with
        {
            IsThreading = !tap,
            IsTapping = tap,
            ThreadPitch = pitch,
            TapStartZ = tap ? _state.Z : 0,
        });
    }

    /// <summary>G28/G30: through the programmed point (if any) to the stored machine position.</summary>
    private void PlanReturn(GCodeLine line, List<MotionSegment> outp, bool g28)
    {
        var p = line.Parameters;
        bool any = p.ContainsKey('X') || p.ContainsKey('Y') || p.ContainsKey('Z');
        if (any)
            Move(line, outp, Target(0, line), Target(1, line), Target(2, line), true, 0);
        double hx = g28 ? _state.G28X : _state.G30X;
        double hy = g28 ? _state.G28Y : _state.G30Y;
        double hz = g28 ? _state.G28Z : _state.G30Z;
        var seg = new MotionSegment(
            !any || p.ContainsKey('X') ? hx : _state.X,
            !any || p.ContainsKey('Y') ? hy : _state.Y,
            !any || p.ContainsKey('Z') ? hz : _state.Z, 0, true);
        Emit(outp, line, seg);
    }

    /// <summary>
    /// Canned cycles along Z: G81 drill, G82 drill+dwell, G83 peck, G73 chip-break peck,
    /// G84/G74 (G84.2) tap (right/left hand), G85/G89 bore with feed out, G86/G88 bore with rapid out.
    /// R and Z are absolute, or in G91 relative to the start height and to R.
    /// </summary>
    private void PlanCycle(GCodeLine line, List<MotionSegment> outp, double code, bool start)
    {
        var p = line.Parameters;
        double curZ = ProgPos(2);
        if (start)
        {
            _state.CannedCycleCode = (int)code;
            _state.CannedInitialZ = curZ;
        }
        if (p.TryGetValue('R', out double r))
            _state.CannedR = _state.IsAbsolute ? U(r) : _state.CannedInitialZ + U(r);
        if (p.TryGetValue('Z', out double z))
            _state.CannedZ = _state.IsAbsolute ? U(z) : _state.CannedR + U(z);
        if (p.TryGetValue('Q', out double q)) _state.CannedQ = U(Math.Abs(q));
        if (p.TryGetValue('P', out double dw)) _state.CannedP = dw;
        _state.CannedF = _state.FeedRate;

        double rz = _state.CannedR, bottom = _state.CannedZ;
        double clearZ = _state.RetractMode == 98 ? Math.Max(_state.CannedInitialZ, rz) : rz;
        double x = p.ContainsKey('X') ? Target(0, line) : ProgPos(0);
        double y = p.ContainsKey('Y') ? Target(1, line) : ProgPos(1);
        double feed = Feed(x);
        int c = (int)code;

        if (curZ < rz) Move(line, outp, ProgPos(0), ProgPos(1), rz, true, 0);
        Move(line, outp, x, y, ProgPos(2), true, 0);
        Move(line, outp, x, y, rz, true, 0);

        if (c is 84 or 74)
        {
            double rpm = CurrentRpm(x);
            double pitch = _state.FeedPerRev ? _state.FeedRate : rpm > 0 ? _state.FeedRate / rpm : 0;
            double tapStart = _state.Z;
            Move(line, outp, x, y, bottom, false, feed, s => s with
            {
                IsTapping = true,
                TapLeftHand = c == 74,
                ThreadPitch = pitch,
                TapPeckDepth = _state.CannedQ,
                TapStartZ = tapStart,
            });
            // The tap cycle itself brings the tool back to TapStartZ (R).
            Move(line, outp, x, y, rz, true, 0);
        }
        else if ((c is 83 or 73) && _state.CannedQ > 0)
        {
            double depth = rz;
            while (depth > bottom + 1e-9)
            {
                double next = Math.Max(depth - _state.CannedQ, bottom);
                if (depth < rz && c == 83)
                    Move(line, outp, x, y, depth + PeckClearance, true, 0);
                Move(line, outp, x, y, next, false, feed);
                depth = next;
                if (depth > bottom + 1e-9)
                    Move(line, outp, x, y, c == 83 ? rz : depth + PeckClearance, true, 0);
            }
        }
        else
            Move(line, outp, x, y, bottom, false, feed);

        if (_state.CannedP > 0 && c is 82 or 88 or 89)
            Emit(outp, line, Marker() with { DwellSeconds = _state.CannedP });

        if (c is 85 or 89)
            Move(line, outp, x, y, rz, false, feed);
        if (Math.Abs(ProgPos(2) - clearZ) > 1e-9)
            Move(line, outp, x, y, clearZ, true, 0);
    }
}
