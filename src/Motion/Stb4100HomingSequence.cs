/*
 * Homes the X, Y and Z axes of an STB4100 controller by jogging one axis at a time and polling a
 * home-switch bit in the controller's last input byte. Run homes Z, then X, then Y unless it is
 * skipped, and RunSingle homes one axis; both set the config's HomingActive flag and clear it in a
 * finally block. Each axis goes through HomeAxisCore: leave a switch that is already active,
 * search fast, back off, approach slowly, then find the release edge. Position is never read from
 * hardware but built up from step counts drained after every poll and after every jog stop, and
 * reported through PositionChanged. An axis whose switch is not found is recorded as skipped, is
 * not zeroed, and the sequence goes on.
 */
using System;
using System.Linq;
using System.Threading;
using CncController.Hardware;
using CncController.Models;

namespace CncController.Motion
{
    /// <summary>
    /// Home-szekvencia az STB4100 vezérlőhöz, saját pozíció-követéssel
    /// (posX/posY/posZ ref). A pozíciót a ténylegesen elküldött lépésekből
    /// számolja.
    /// </summary>
    public sealed class Stb4100HomingSequence
    {
        private readonly Stb4100Controller _stb;
        private readonly PinConfig _config;
        /// <summary>
        /// Set by Abort, which can run on another thread, and read by every jog loop. Run and
        /// RunSingle reset it at their start, so an Abort that comes before a run has no effect on
        /// that run.
        /// </summary>
        private volatile bool _aborted;
        /// <summary>
        /// Letters of the axes whose switch was not found during the current run; cleared at the
        /// start of each run and checked with IndexOf.
        /// </summary>
        private string _skippedAxes = "";

        /// <summary>
        /// Each jog loop pass sleeps this long, then drains steps and reads the switch, so one pass
        /// takes at least 5 ms.
        /// </summary>
        private const int PollIntervalMs = 5;
        /// <summary>
        /// Wait after StopJog before the final drain, so that steps reported after the stop request
        /// still reach the tracked position.
        /// </summary>
        private const int StopJogSettleMs = 200;

        public event Action<string>? StatusChanged;
        /// <summary>A homing közben követett X/Y/Z pozíció változásáról értesít.</summary>
        public event Action<double, double, double>? PositionChanged;

        public Stb4100HomingSequence(Stb4100Controller stb, PinConfig config)
        {
            _stb = stb;
            _config = config;
        }

        public void Abort()
        {
            // The flag is set before StopJog so that the running loop exits. Exceptions from
            // StopJog are swallowed, and the loop's own finally block calls StopJog again.
            _aborted = true;
            try { _stb.StopJog(); } catch { }
        }

        /// <summary>Egy tengely önálló homing futtatása. Csak az adott tengely
        /// pozícióját nullázza.</summary>
        public bool RunSingle(char axis, ref double posX, ref double posY, ref double posZ, CancellationToken ct)
        {
            _aborted = false;
            _skippedAxes = "";
            _config.HomingActive = true;
            try
            {
                int bit;
                bool dir;
                switch (axis)
                {
                    case 'X': bit = _config.XHomeBit; dir = _config.XHomeDir; break;
                    case 'Y': bit = _config.YHomeBit; dir = _config.YHomeDir; break;
                    case 'Z': bit = _config.ZHomeBit; dir = _config.ZHomeDir; break;
                    // An unknown axis letter returns false; the finally block still clears
                    // HomingActive.
                    default:  return false;
                }
                // A home bit outside 0..3 gives mask 0 and fails here. HomeAxisCore, by contrast,
                // treats mask 0 as success without moving.
                byte mask = MapHomeBitToMask(bit);
                if (mask == 0)
                {
                    return false;
                }

                StatusChanged?.Invoke($"Home {axis}...");
                if (!HomeAxis(axis, bit, dir, ref posX, ref posY, ref posZ, ct))
                {
                    return false;
                }
                // HomeAxis returns true for a switch that was not found, so the skip list is what
                // lets a single-axis run report that failure.
                if (_skippedAxes.IndexOf(axis) >= 0)
                {
                    return false;
                }
                // Only the homed axis is zeroed; the other two keep the values passed in.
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
            finally
            {
                _config.HomingActive = false;
            }
        }

        public bool Run(ref double posX, ref double posY, ref double posZ, CancellationToken ct, bool skipY = false)
        {
            _aborted = false;
            _skippedAxes = "";
            _config.HomingActive = true;
            try
            {
                StatusChanged?.Invoke("Home Z...");
                // Any aborted axis returns false at once with nothing zeroed, though the refs
                // still hold the positions tracked so far.
                if (!HomeAxis('Z', _config.ZHomeBit, _config.ZHomeDir, ref posX, ref posY, ref posZ, ct)) return false;
                StatusChanged?.Invoke("Home X...");
                if (!HomeAxis('X', _config.XHomeBit, _config.XHomeDir, ref posX, ref posY, ref posZ, ct)) return false;
                if (!skipY)
                {
                    StatusChanged?.Invoke("Home Y...");
                    if (!HomeAxis('Y', _config.YHomeBit, _config.YHomeDir, ref posX, ref posY, ref posZ, ct)) return false;
                }

                // Zeroing happens only after every axis has run. Skipped axes keep their tracked
                // value, and posY is left alone when skipY is set.
                if (_skippedAxes.IndexOf('X') < 0) posX = 0.0;
                if (_skippedAxes.IndexOf('Z') < 0) posZ = 0.0;
                if (!skipY && _skippedAxes.IndexOf('Y') < 0) posY = 0.0;
                PositionChanged?.Invoke(posX, posY, posZ);
                StatusChanged?.Invoke("Home kész — G53 beállítva");
                return true;
            }
            finally
            {
                _config.HomingActive = false;
            }
        }

        /// <summary>
        /// Success and NotFound both let the sequence continue; Aborted stops it.
        /// </summary>
        private enum AxisHomeResult { Success, Aborted, NotFound }

        private bool HomeAxis(char axis, int homeBit, bool homeDir, ref double posX, ref double posY, ref double posZ, CancellationToken ct)
        {
            switch (HomeAxisCore(axis, homeBit, homeDir, ref posX, ref posY, ref posZ, ct))
            {
                case AxisHomeResult.Success: return true;
                case AxisHomeResult.NotFound:
                    // Ha a kapcsoló nem található, a tengely kimarad,
                    // a szekvencia pedig továbbmegy.
                    StatusChanged?.Invoke($"⚠ Home {axis}: kapcsoló nem található — kihagyva");
                    // NotFound is reported as success so the sequence moves on to the next axis.
                    // The axis is recorded as skipped so that Run and RunSingle do not zero it.
                    _skippedAxes += axis;
                    return true;
                // Aborted ends the whole sequence with false.
                default: return false;
            }
        }

        /// <summary>Egy tengely home-folyamata: gyors keresés, visszalépés, lassú
        /// ráfutás, majd a home él keresése. Limited módban a keresés távolsága és
        /// a próbálkozások száma korlátozott.</summary>
        private AxisHomeResult HomeAxisCore(char axis, int homeBit, bool homeDir, ref double posX, ref double posY, ref double posZ, CancellationToken ct)
        {
            // With mask 0 the axis is not moved and still reports Success, so Run zeroes it
            // anyway.
            byte mask = MapHomeBitToMask(homeBit);
            if (mask == 0)
            {
                return AxisHomeResult.Success;
            }

            // HomeDir true searches in the positive direction; the backoff and edge moves always
            // use the opposite sign.
            double homeDirSign = homeDir ? 1.0 : -1.0;
            double awaySign = -homeDirSign;
            // In Limited mode there is at least 1 attempt and 1 mm per attempt, so HomeMaxAttempts
            // 0 still gives one try. Otherwise a single attempt runs for up to 9999 mm.
            bool limitedSearch = string.Equals(_config.HomeSearchMode, "Limited", StringComparison.OrdinalIgnoreCase);
            int searchAttempts = limitedSearch ? Math.Max(1, _config.HomeMaxAttempts) : 1;
            double maxAttemptDist = limitedSearch ? Math.Max(1.0, _config.HomeMaxSearchDistance) : 9999.0;

            // 0. Ha a kapcsoló már aktív, előbb visszalépünk róla.
            if (IsActive(mask))
            {
                StatusChanged?.Invoke($"{axis}: visszalépés a kapcsolóról...");
                // Backs away for at most five times the backoff. With a nonzero mask, Move stops
                // as soon as the switch reads inactive, and its result reflects only abort or
                // cancel.
                if (!Move(axis, awaySign, _config.HomeSlowRate, _config.HomeBackoff * 5.0, mask, targetStateHasBackoff: false, ref posX, ref posY, ref posZ, ct))
                {
                    return AxisHomeResult.Aborted;
                }
                Thread.Sleep(100);
                // If the switch still reads active after leaving it, the axis is treated as
                // Aborted, not NotFound, so the whole sequence stops.
                if (IsActive(mask))
                {
                    StatusChanged?.Invoke($"⚠ Home {axis}: a kapcsoló visszalépés után is AKTÍV — ellenőrizd az 'Inv. Home' beállítást (NC vs NO)!");
                    return AxisHomeResult.Aborted;
                }
            }

            // 1. Gyors keresés. Limited módban legfeljebb a megadott számú
            // próbálkozás és távolság, próbálkozások között visszalépéssel.
            bool found = false;
            for (int attempt = 1; attempt <= searchAttempts; attempt++)
            {
                if (found) break;
                if (_aborted || ct.IsCancellationRequested) return AxisHomeResult.Aborted;

                StatusChanged?.Invoke(limitedSearch
                    ? $"{axis}: gyors keresés ({attempt}/{searchAttempts}, max {maxAttemptDist:F0} mm)..."
                    : $"{axis}: gyors keresés...");
                // True only when the switch became active within maxAttemptDist; running out of
                // distance gives false.
                bool found0 = MoveUntilSwitch(axis, homeDirSign, _config.HomeFastRate, maxAttemptDist, mask, targetState: true, ref posX, ref posY, ref posZ, ct);

                // Megszakítás esetén a kapcsoló állapotát nem vesszük találatnak.
                if (_aborted || ct.IsCancellationRequested) return AxisHomeResult.Aborted;

                if (found0)
                {
                    found = true;
                    break;
                }

                // Between attempts it backs away by HomeBackoff with mask 0, which travels a fixed
                // distance without watching the switch. There is no backoff after the last
                // attempt.
                if (limitedSearch && attempt < searchAttempts)
                {
                    StatusChanged?.Invoke($"{axis}: nem találta a kapcsolót, visszalépés {_config.HomeBackoff:F1} mm-t...");
                    // Visszalépés a következő próbálkozás előtt.
                    if (!Move(axis, awaySign, _config.HomeSlowRate, _config.HomeBackoff, 0, targetStateHasBackoff: false, ref posX, ref posY, ref posZ, ct))
                    {
                        return AxisHomeResult.Aborted;
                    }
                    Thread.Sleep(100);
                }
            }

            // A kapcsoló nem található: a hívó kihagyja a tengelyt.
            if (!found)
            {
                // HomeAxis turns this into a skipped axis rather than a failure.
                return AxisHomeResult.NotFound;
            }

            // 2. Visszalépés a backoff távolságig.
            Thread.Sleep(100);
            StatusChanged?.Invoke($"{axis}: visszalépés...");
            // Stops when the switch releases or after HomeBackoff, whichever comes first. Reaching
            // the distance with the switch still active does not count as a failure.
            if (!MoveUntilSwitchOrDistance(axis, awaySign, _config.HomeSlowRate, _config.HomeBackoff, mask, targetState: false, ref posX, ref posY, ref posZ, ct))
            {
                return AxisHomeResult.Aborted;
            }

            // 3. Lassú közelítés a behúzáshoz.
            Thread.Sleep(100);
            StatusChanged?.Invoke($"{axis}: lassú ráfutás...");
            // Slow approach over up to twice the backoff. Its result is ignored, so not reaching
            // the switch here does not stop homing; only abort or cancel does.
            MoveUntilSwitch(axis, homeDirSign, _config.HomeSlowRate, _config.HomeBackoff * 2.0, mask, targetState: true, ref posX, ref posY, ref posZ, ct);
            if (_aborted || ct.IsCancellationRequested) return AxisHomeResult.Aborted;

            // 4. Home él keresése.
            Thread.Sleep(50);
            StatusChanged?.Invoke($"{axis}: home él keresése...");
            // Moves slowly away until the switch releases, up to twice the backoff. The position
            // at that point is what the caller zeroes.
            if (!MoveUntilSwitchOrDistance(axis, awaySign, _config.HomeSlowRate, _config.HomeBackoff * 2.0, mask, targetState: false, ref posX, ref posY, ref posZ, ct))
            {
                return AxisHomeResult.Aborted;
            }

            return AxisHomeResult.Success;
        }

        /// <summary>A home bit indexét (0..3) bemeneti maszkká alakítja;
        /// más értékre 0.</summary>
        private static byte MapHomeBitToMask(int homeBit) => homeBit switch
        {
            0 => 0x01,
            1 => 0x02,
            2 => 0x04,
            3 => 0x08,
            _ => 0x00,
        };

        private bool IsActive(byte mask)
        {
            // The raw bit is XORed with InvertHome; for example, with InvertHome true a cleared
            // bit counts as active.
            bool raw = (_stb.LastInputByte & mask) != 0;
            return raw ^ _config.InvertHome;
        }

        private double StepsPerMm(char axis)
        {
            // An unknown axis gives 0, which makes every move helper do nothing for it.
            return axis switch
            {
                'X' => _config.X.StepsPerMm,
                'Y' => _config.Y.StepsPerMm,
                'Z' => _config.Z.StepsPerMm,
                _ => 0.0
            };
        }

        /// <summary>
        /// Converts a feed rate into steps per jog frame. For example, 600 mm/min at 80 steps/mm
        /// with a 20 ms frame gives 10 mm/s × 80 × 0.02 = 16 steps per frame. The frame interval is
        /// clamped to at least 1 ms.
        /// </summary>
        private double FeedRateToStepsPerFrame(double mmPerMin, double stepsPerMm)
        {
            if (mmPerMin <= 0.0 || stepsPerMm <= 0.0)
            {
                return 0.0;
            }

            double jogMs = Math.Max(1, _stb.JogFrameIntervalMs);
            return (mmPerMin / 60.0) * stepsPerMm * (jogMs / 1000.0);
        }

        /// <summary>Az elküldött lépésekből frissíti az adott tengely
        /// pozícióját (mm).</summary>
        private void AdvancePositionFromSteps(char axis, long deltaSteps, ref double posX, ref double posY, ref double posZ)
        {
            // deltaSteps is signed, so the position moves both ways; 400 steps at 80 steps/mm adds
            // 5 mm. Every nonzero update raises PositionChanged.
            if (deltaSteps == 0) return;
            double stepsPerMm = StepsPerMm(axis);
            if (stepsPerMm <= 0.0) return;
            double mm = (double)deltaSteps / stepsPerMm;
            switch (axis)
            {
                case 'X': posX += mm; break;
                case 'Y': posY += mm; break;
                case 'Z': posZ += mm; break;
            }
            PositionChanged?.Invoke(posX, posY, posZ);
        }

        /// <summary>Az adott tengelyre elküldött lépések kiolvasása.</summary>
        private long DrainAxisSteps(char axis)
        {
            // The counts for the other two axes and the fourth output are discarded, so only the
            // homed axis's position is updated from this drain.
            _stb.DrainStepsSent(out long sx, out long sy, out long sz, out _);
            long axisSigned = axis switch
            {
                'X' => sx,
                'Y' => sy,
                'Z' => sz,
                _ => 0L,
            };
            return axisSigned;
        }

        /// <summary>Kapcsolóval a kapcsolóig vagy a távolságig mozog,
        /// kapcsoló nélkül a megadott távolságot teszi meg.</summary>
        private bool Move(char axis, double dir, double feedMmPerMin, double distMm, byte switchMask, bool targetStateHasBackoff, ref double posX, ref double posY, ref double posZ, CancellationToken ct)
        {
            // With a switch, targetState is always false, so the move ends when the switch reads
            // inactive.
            if (switchMask != 0)
            {
                return MoveUntilSwitchOrDistance(axis, dir, feedMmPerMin, distMm, switchMask, false, ref posX, ref posY, ref posZ, ct);
            }
            return TravelDistance(axis, dir, feedMmPerMin, distMm, ref posX, ref posY, ref posZ, ct);
        }

        /// <summary>Pure distance-travel: nincs kapcsoló, csak a tengely megtesz
        /// distMm-t a megadott irányba.</summary>
        private bool TravelDistance(char axis, double dir, double feedMmPerMin, double distMm, ref double posX, ref double posY, ref double posZ, CancellationToken ct)
        {
            double stepsPerMm = StepsPerMm(axis);
            double stepsPerFrame = FeedRateToStepsPerFrame(feedMmPerMin, stepsPerMm);
            // A zero rate, scale or distance returns true without moving, so it counts as success,
            // not abort.
            if (stepsPerFrame <= 0.0 || stepsPerMm <= 0.0 || distMm <= 0.0)
            {
                return true;
            }

            // Rounded up, so 0.51 mm at 80 steps/mm becomes 40.8, which rounds to 41 steps.
            long targetSteps = (long)Math.Ceiling(distMm * stepsPerMm);
            long traveled = 0;

            StartAxisJog(axis, dir, stepsPerFrame);
            try
            {
                while (!_aborted && !ct.IsCancellationRequested)
                {
                    Thread.Sleep(PollIntervalMs);

                    long deltaSteps = DrainAxisSteps(axis);
                    if (deltaSteps != 0)
                    {
                        AdvancePositionFromSteps(axis, deltaSteps, ref posX, ref posY, ref posZ);
                        // Absolute value, because steps in the negative direction drain as
                        // negative counts.
                        traveled += Math.Abs(deltaSteps);
                        if (traveled >= targetSteps)
                        {
                            break;
                        }
                    }
                }
            }
            finally
            {
                // Runs even if the loop throws. Tail steps go into the position but not into
                // traveled, so the axis can end slightly past the target.
                _stb.StopJog();
                Thread.Sleep(StopJogSettleMs);
                long tailSteps = DrainAxisSteps(axis);
                if (tailSteps != 0) AdvancePositionFromSteps(axis, tailSteps, ref posX, ref posY, ref posZ);
            }
            // Reaching the distance gives true; an abort or cancel gives false.
            return !_aborted && !ct.IsCancellationRequested;
        }

        private bool MoveUntilSwitch(
            char axis,
            double dir,
            double feedMmPerMin,
            double maxDistMm,
            byte switchMask,
            bool targetState,
            ref double posX,
            ref double posY,
            ref double posZ,
            CancellationToken ct)
        {
            double stepsPerMm = StepsPerMm(axis);
            double stepsPerFrame = FeedRateToStepsPerFrame(feedMmPerMin, stepsPerMm);
            // Returns false, meaning not found, when the axis cannot move. During the fast search
            // this makes the axis NotFound.
            if (stepsPerFrame <= 0.0 || stepsPerMm <= 0.0 || maxDistMm <= 0.0)
            {
                return false;
            }

            long maxSteps = (long)Math.Ceiling(maxDistMm * stepsPerMm);
            long traveled = 0;
            bool hit = false;

            StartAxisJog(axis, dir, stepsPerFrame);
            try
            {
                while (!_aborted && !ct.IsCancellationRequested)
                {
                    Thread.Sleep(PollIntervalMs);

                    long deltaSteps = DrainAxisSteps(axis);
                    if (deltaSteps != 0)
                    {
                        AdvancePositionFromSteps(axis, deltaSteps, ref posX, ref posY, ref posZ);
                        traveled += Math.Abs(deltaSteps);
                    }

                    // The switch is read on every pass even when no steps arrived, so a switch
                    // already in the target state stops the move after one poll.
                    bool active = IsActive(switchMask);
                    if (active == targetState)
                    {
                        hit = true;
                        break;
                    }

                    // Running out of distance ends the move with hit still false.
                    if (traveled >= maxSteps)
                    {
                        break;
                    }
                }
            }
            finally
            {
                _stb.StopJog();
                Thread.Sleep(StopJogSettleMs);
                long tailSteps = DrainAxisSteps(axis);
                if (tailSteps != 0) AdvancePositionFromSteps(axis, tailSteps, ref posX, ref posY, ref posZ);
            }

            // Reports only whether the switch reached targetState; an abort leaves this false as
            // well.
            return hit;
        }

        // A kapcsoló elérésétől függetlenül csak megszakításkor ad false-t.
        private bool MoveUntilSwitchOrDistance(char axis, double dir, double feedMmPerMin, double maxDistMm, byte switchMask, bool targetState, ref double posX, ref double posY, ref double posZ, CancellationToken ct)
        {
            // The switch result is ignored; callers learn only whether the move was aborted or
            // cancelled.
            MoveUntilSwitch(axis, dir, feedMmPerMin, maxDistMm, switchMask, targetState, ref posX, ref posY, ref posZ, ct);
            return !_aborted && !ct.IsCancellationRequested;
        }

        private void StartAxisJog(char axis, double dir, double stepsPerFrame)
        {
            // The signed velocity is in steps per frame and only the homed axis gets a nonzero
            // value. An unknown axis starts no jog.
            float v = (float)(dir * stepsPerFrame);
            switch (axis)
            {
                case 'X': _stb.StartJog(v, 0f, 0f); break;
                case 'Y': _stb.StartJog(0f, v, 0f); break;
                case 'Z': _stb.StartJog(0f, 0f, v); break;
            }
        }
    }
}
