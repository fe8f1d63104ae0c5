using System.Threading;
using CncController.Hardware;
using CncController.Models;
namespace CncController.Motion;
/// <summary>
/// Hardveres gépnullázás végálláskapcsolókra.
///
/// Sorrend: Z → X → Y. Tengelyenként:
///   A) Ha már aktív a kapcsoló → visszalépés, amíg a kapcsoló fel nem old
///   B) Gyors keresés a kapcsolóig
///   C) Visszalépés HomeBackoff mm-t
///   D) Lassú ráfutás HomeSlowRate-en a kapcsolóra
///   E) Lassú visszalépés, amíg a kapcsoló fel nem old (a kapcsoló éle)
///
/// Sikeres végén posX=posY=posZ=0 → G53 abszolút nulla = ez a kapcsoló.
/// Állapotjelzés: StatusChanged + PositionChanged.
/// </summary>
public sealed class HomingSequence
{
    /// <summary>
    /// Inputs are read through this port with InvertHome applied, so IsActive already reports the
    /// switch as logically pressed regardless of NO/NC wiring.
    /// </summary>
    private readonly LptPort _port;
    private readonly MasterStepGenerator _master;
    private readonly PinConfig _config;
    private volatile bool _aborted;
    private string _skippedAxes = "";
    /// <summary>
    /// Volatile because Abort runs on another thread; it must see the generator of the move in
    /// progress to stop it immediately rather than after the segment ends.
    /// </summary>
    private volatile StepGenerator? _currentGen;  // aktuális tengely generátora (Abort → Stop)

    public event Action<string>? StatusChanged;
    public event Action<double, double, double>? PositionChanged;

    /// <summary>Opcionális step driver provider, a StepGenerator kapja meg.</summary>
    public Func<SpindleStepDriver>? StepDriverProvider { get; set; }
    /// <summary>Opcionális encoder, a StepGenerator kapja meg.</summary>
    public SpindleEncoder? Encoder { get; set; }

    public HomingSequence(LptPort port, MasterStepGenerator master, PinConfig config)
    {
        _port = port;
        _master = master;
        _config = config;
    }

    public void Abort()
    {
        // Set before stopping the generator so that Move, seeing the flag, reports failure even
        // when the stopped generator returns normally.
        _aborted = true;
        _currentGen?.Stop();
    }

    /// <summary>Egyetlen tengely homing-ja.</summary>
    public bool RunSingle(char axis, ref double posX, ref double posY, ref double posZ,
                          CancellationToken ct)
    {
        // Cleared at the start of every run, so an Abort issued before this call is forgotten;
        // only an Abort during the run takes effect.
        _aborted = false;
        _skippedAxes = "";
        // HomingActive stays true for the whole sequence and the finally block clears it on every
        // exit path, including early returns and exceptions.
        _config.HomingActive = true;
        try
        {
        int homeBit; bool homeDir;
        switch (axis)
        {
            case 'X': homeBit = _config.XHomeBit; homeDir = _config.XHomeDir; break;
            case 'Y': homeBit = _config.YHomeBit; homeDir = _config.YHomeDir; break;
            case 'Z': homeBit = _config.ZHomeBit; homeDir = _config.ZHomeDir; break;
            default: return false;
        }
        // A negative bit means no switch is configured; single-axis homing then fails, whereas the
        // full Run treats such an axis as already homed.
        if (homeBit < 0) return false;

        StatusChanged?.Invoke($"Home {axis}...");
        if (!HomeAxis(axis, homeBit, homeDir, ref posX, ref posY, ref posZ, ct))
            return false;
        if (_skippedAxes.IndexOf(axis) >= 0)
            return false;

        // Csak a most beállított tengely nullázódik —
        // a másik tengelyeket NEM nullázzuk (egyéni homing).
        switch (axis)
        {
            case 'X': posX = 0.0; break;
            case 'Y': posY = 0.0; break;
            case 'Z': posZ = 0.0; break;
        }
        PositionChanged?.Invoke(posX, posY, posZ);
        StatusChanged?.Invoke($"Home {axis} kész");
        return true;
        }
        finally { _config.HomingActive = false; }
    }

    public bool Run(ref double posX, ref double posY, ref double posZ,
                    CancellationToken ct,
                    bool skipY = false)
    {
        _aborted = false;
        _skippedAxes = "";
        _config.HomingActive = true;
        try
        {

        // === Z ===
        StatusChanged?.Invoke("Home Z...");
        // Z goes first so the tool is moved away before X and Y travel.
        if (!HomeAxis('Z', _config.ZHomeBit, _config.ZHomeDir, ref posX, ref posY, ref posZ, ct))
            return false;

        // === X ===
        StatusChanged?.Invoke("Home X...");
        if (!HomeAxis('X', _config.XHomeBit, _config.XHomeDir, ref posX, ref posY, ref posZ, ct))
            return false;

        // === Y (skipY esetén kihagyva) ===
        if (!skipY)
        {
            StatusChanged?.Invoke("Home Y...");
            if (!HomeAxis('Y', _config.YHomeBit, _config.YHomeDir, ref posX, ref posY, ref posZ, ct))
                return false;
        }

        // Sikeres homing → origó beállítása erre a pozícióra
        if (_skippedAxes.IndexOf('X') < 0) posX = 0.0;
        // Axes with no configured switch are still zeroed here; an axis whose switch was not
        // found keeps its position.
        if (_skippedAxes.IndexOf('Z') < 0) posZ = 0.0;
        // With skipY the Y coordinate keeps its tracked value and is not redefined as origin.
        if (!skipY && _skippedAxes.IndexOf('Y') < 0) posY = 0.0;
        PositionChanged?.Invoke(posX, posY, posZ);
        StatusChanged?.Invoke("Home kész — G53 beállítva");
        return true;

        }
        finally { _config.HomingActive = false; }
    }

    /// <summary>
    /// NotFound is kept apart from Aborted so the caller can warn and continue instead of stopping
    /// the whole sequence.
    /// </summary>
    private enum AxisHomeResult { Success, Aborted, NotFound }

    /// <summary>
    /// Egy tengely homing-ja. Wrapper, ami NotFound esetén nem-blokkoló
    /// figyelmeztetést ad (a többi tengely odébb mehet). False-t csak
    /// abort/hibánál ad.
    /// </summary>
    private bool HomeAxis(char axis, int homeBit, bool homeDir,
                          ref double posX, ref double posY, ref double posZ, CancellationToken ct)
    {
        var result = HomeAxisCore(axis, homeBit, homeDir,
                                  ref posX, ref posY, ref posZ, ct);
        switch (result)
        {
            case AxisHomeResult.Success:  return true;
            case AxisHomeResult.NotFound:
                StatusChanged?.Invoke($"⚠ Home {axis}: kapcsoló nem található — kihagyva");
                // A missing switch does not stop the sequence; the axis is recorded as skipped and
                // keeps its current position.
                _skippedAxes += axis;
                return true;  // a többi tengelynek fut tovább
            default:                       return false;
        }
    }

    /// <summary>
    /// Home szekvencia egy tengelyre, MINDIG aktuális pozíciótól számolva.
    ///
    /// HomeSearchMode:
    ///   - "Limited": N próba × max_distance-ig, backoff között.
    ///     Ha minden próba sikertelen → NotFound.
    ///   - egyéb: egyetlen gyors próba 9999 mm-ig.
    ///
    /// Az akciólista végén: visszalépés + lassú ráfutás + lassú elengedés.
    /// </summary>
    private AxisHomeResult HomeAxisCore(char axis, int homeBit, bool homeDir,
                          ref double posX, ref double posY, ref double posZ,
                          CancellationToken ct)
    {
        // No configured switch counts as success, so Run moves on to the next axis without moving
        // this one.
        if (homeBit < 0) return AxisHomeResult.Success;

        double dir    = homeDir  ?  1.0 : -1.0;
        double invDir = -dir;

        bool limited = string.Equals(_config.HomeSearchMode, "Limited",
                                     StringComparison.OrdinalIgnoreCase);
        // Clamped to at least one attempt and 1 mm, so a zero or negative setting still performs a
        // search.
        int    maxAttempts    = limited ? Math.Max(1, _config.HomeMaxAttempts)       : 1;
        double maxTravel      = limited ? Math.Max(1.0, _config.HomeMaxSearchDistance)
                                        : 9999.0;  // mm

        // (A) Ha már aktív a kapcsoló → visszalépés, amíg fel nem old
        if (IsActive(homeBit))
        {
            StatusChanged?.Invoke($"{axis}: visszalépés a kapcsolóról...");
            // Travels away until the switch releases, up to five backoff lengths; e.g. a 2 mm
            // backoff allows at most 10 mm.
            if (!Move(axis, invDir, _config.HomeSlowRate, _config.HomeBackoff * 5.0,
                      homeBit, /*conditionState=*/false,
                     ref posX, ref posY, ref posZ, ct, out _))
                return AxisHomeResult.Aborted;

            // Ellenőrizzük, hogy tényleg inaktív lett-e
            Thread.Sleep(100);
            // Still active after moving off usually means the input polarity is inverted, so
            // continuing would drive into the switch with the wrong sense.
            if (IsActive(homeBit))
            {
                StatusChanged?.Invoke(
                    $"⚠ Home {axis}: a kapcsoló visszalépés után is AKTÍV — " +
                    $"ellenőrizd az 'Inv. Home' beállítást (NC vs NO)!");
                return AxisHomeResult.Aborted;
            }
        }

        // (B) Keresési ciklus (Limited esetén N próba, egyébként 1)
        bool found = false;
        // The loop ends on the first hit; in non-Limited mode a single 9999 mm move effectively
        // runs until the switch or a stop.
        for (int attempt = 1; attempt <= maxAttempts && !found; attempt++)
        {
            if (_aborted || ct.IsCancellationRequested) return AxisHomeResult.Aborted;

            StatusChanged?.Invoke(limited
                ? $"{axis}: gyors keresés ({attempt}/{maxAttempts}, max {maxTravel:F0} mm)..."
                : $"{axis}: gyors keresés...");

            bool reached;
            if (!Move(axis, dir, _config.HomeFastRate, maxTravel,
                      homeBit, /*conditionState=*/true,
                     ref posX, ref posY, ref posZ, ct, out reached))
                return AxisHomeResult.Aborted;

            if (reached)
            {
                // Rövid várakozás, majd a kapcsoló állapotának ellenőrzése.
                Thread.Sleep(20);
                // A stop reported by the generator without the pin reading active afterwards is
                // treated as unreliable input and aborts instead of setting origin.
                if (!IsActive(homeBit))
                {
                    // Polaritás- vagy hardverhiba — NE "sikeres home"-ként
                    // kezeljük.
                    StatusChanged?.Invoke(
                        $"⚠ Home {axis}: találat jelzés de a kapcsoló INAKTÍV — " +
                        $"ellenőrizd az 'Inv. Home' beállítást!");
                    return AxisHomeResult.Aborted;
                }
                found = true;
            }
            else if (limited && attempt < maxAttempts)
            {
                // Max távon nem találta → visszalépés és új próba
                StatusChanged?.Invoke(
                    $"{axis}: nem találta a kapcsolót, visszalépés {_config.HomeBackoff:F1} mm-t...");
                // Conditionless backoff (bit -1) so the retreat always covers the full distance
                // before the next attempt.
                if (!Move(axis, invDir, _config.HomeSlowRate, _config.HomeBackoff,
                          -1, false,
                         ref posX, ref posY, ref posZ, ct, out _))
                    return AxisHomeResult.Aborted;
                // Only a retry with attempts remaining backs off; after the last failed attempt
                // the axis stays where the search ended.
                Thread.Sleep(100);
            }
        }

        if (!found)
        {
            // A hívó HomeAxis dönti el, mi legyen ezután
            return AxisHomeResult.NotFound;
        }

        // (C) Visszalépés a kapcsolóról
        Thread.Sleep(100);  // motor megáll, kapcsoló felold
        StatusChanged?.Invoke($"{axis}: visszalépés...");
        // Stops early if the switch releases before the full backoff distance, leaving the axis
        // just off the switch.
        if (!Move(axis, invDir, _config.HomeSlowRate, _config.HomeBackoff,
                  homeBit, false,
                 ref posX, ref posY, ref posZ, ct, out _))
            return AxisHomeResult.Aborted;

        // (D) Lassú ráfutás — megáll a kapcsolón
        Thread.Sleep(100);
        StatusChanged?.Invoke($"{axis}: lassú ráfutás...");
        // Allows twice the backoff distance, so the slow approach reaches the switch even when
        // step C released it before covering the full backoff.
        if (!Move(axis, dir, _config.HomeSlowRate, _config.HomeBackoff * 2.0,
                  homeBit, /*stopOnCondition=*/true,
                 ref posX, ref posY, ref posZ, ct, out bool slowReached))
            return AxisHomeResult.Aborted;
        if (!slowReached)
        {
            StatusChanged?.Invoke(
                $"⚠ Home {axis}: lassú ráfutásnál a kapcsoló nem aktiválódott!");
            return AxisHomeResult.Aborted;
        }

        // (E) Lassú visszalépés, amíg a kapcsoló fel nem old — ez a home él.
        Thread.Sleep(50);
        StatusChanged?.Invoke($"{axis}: home él keresése...");
        // Stops on release, so the final position is the switch edge approached slowly from the
        // active side, which is repeatable regardless of the fast-search overshoot.
        if (!Move(axis, invDir, _config.HomeSlowRate, _config.HomeBackoff * 2.0,
                  homeBit, false,
                 ref posX, ref posY, ref posZ, ct, out _))
            return AxisHomeResult.Aborted;

        return AxisHomeResult.Success;
    }

    private bool IsActive(int homeBit)
    {
        return _port.ReadInputPin(homeBit, _config.InvertHome);
    }

    /// <summary>
    /// Egyetlen szegmensű mozgás egy tengelyen, max maxDist mm-ig; ha
    /// conditionBit >= 0, a StepGenerator megáll, amint a bit conditionState
    /// állapotba kerül.
    /// A posX/posY/posZ-t frissíti a valós megtett pozícióval.
    ///
    /// out switchTriggered: true, ha conditionBit >= 0 és a StepGenerator
    /// HomeTriggered jelzést adott.
    ///
    /// Visszatérés: false, ha abort vagy megszakítás történt.
    /// </summary>
    private bool Move(char axis, double dir, double feedRate, double maxDist,
                      int conditionBit, bool conditionState,
                      ref double posX, ref double posY, ref double posZ,
                      CancellationToken ct,
                      out bool switchTriggered)
    {
        switchTriggered = false;
        if (_aborted || ct.IsCancellationRequested) return false;

        // Only the homed axis gets a target; the others keep their current coordinates, giving a
        // single-axis segment.
        double endX = posX, endY = posY, endZ = posZ;
        switch (axis)
        {
            case 'X': endX += dir * maxDist; break;
            case 'Y': endY += dir * maxDist; break;
            case 'Z': endZ += dir * maxDist; break;
        }

        var seg = new MotionSegment(endX, endY, endZ, feedRate, isRapid: false);
        // Override LookAhead: minden Move call izolált (álló helyzetből álló helyzetbe)
        seg.MaxSpeed   = feedRate / 60.0;
        // Zero entry and exit speeds make each move start and finish at rest, so a switch stop
        // never leaves the axis moving.
        seg.EntrySpeed = 0.0;
        seg.ExitSpeed  = 0.0;

        var state = new MachineState
        {
            X = posX, Y = posY, Z = posZ,
            StepsPerMmX = _config.X.StepsPerMm,
            StepsPerMmY = _config.Y.StepsPerMm,
            StepsPerMmZ = _config.Z.StepsPerMm
        };
        // A fresh generator per move starts from the current tracked position, so partial moves
        // from the previous step carry over correctly.
        var gen = new StepGenerator(_port, _master, state, _config);
        gen.StepDriverProvider = StepDriverProvider;
        gen.Encoder = Encoder;
        if (conditionBit >= 0)
        {
            gen.HomeStopBit = conditionBit;
            gen.HomeStopState = conditionState;
            gen.HomeStopInvert = _config.InvertHome;
        }

        _currentGen = gen;
        try
        {
            // Ha közben abort jött → a generátor leállítva indul
            if (_aborted || ct.IsCancellationRequested) gen.Stop();
            gen.Execute(new List<MotionSegment> { seg }, ct);
        }
        finally
        {
            // Cleared in finally so a later Abort never stops a finished generator.
            _currentGen = null;
        }

        // posX/Y/Z frissítése a valós megtett pozícióval (a HomeStop miatt
        // a mozgás a cél ELŐTT is megállhat)
        posX = state.X; posY = state.Y; posZ = state.Z;
        PositionChanged?.Invoke(posX, posY, posZ);

        // switchTriggered: CSAK akkor true, ha volt feltétel-bit ÉS
        // a StepGenerator HomeTriggered-et jelzett.
        switchTriggered = (conditionBit >= 0) && gen.HomeTriggered;

        // An abort during the move is reported even though the position was already updated to
        // where the axis actually stopped.
        return !_aborted && !ct.IsCancellationRequested;
    }
}
