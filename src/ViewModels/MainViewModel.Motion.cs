using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CncController.Hardware;
using CncController.Localization;
using CncController.Models;
using CncController.Motion;

namespace CncController.ViewModels
{
    public sealed partial class MainViewModel
    {
        // ── Mesa 7i96S home ──────────────────────────────────────────────────
        private void MesaStartHoming()
        {
            try
            {
                // The controller is created lazily on first use. Its LineReceived callback is
                // marshalled to the UI thread. Messages with the "Orsó diag" prefix are also
                // written to the log, not only shown as status.
                if (_mesaJog == null)
                {
                    _mesaJog = new CncController.Hardware.Mesa7i96SController();
                    _mesaJog.LineReceived = msg => _dispatcher.BeginInvoke(new Action(() =>
                    {
                        StatusText = msg;
                        if (msg.StartsWith("Orsó diag")) Log(msg);
                    }));
                }
                if (!_mesaJog.IsConnected)
                {
                    if (!_mesaJog.Connect(_pinConfig.MesaIpAddress))
                    {
                        StatusText = Loc.Format("Cs_Mesa7i96SNemErhetoEl", _pinConfig.MesaIpAddress);
                        return;
                    }
                    // A fresh connection invalidates any earlier initialization, so SafeInitialize
                    // runs again below before any motion.
                    _mesaJogInitDone = false;
                }
                if (!_mesaJogInitDone)
                {
                    var init = _mesaJog.SafeInitialize(50, 100_000_000.0);
                    // Initialization counts as successful only when the returned text contains the
                    // '✔' mark. A null result or a result without the mark blocks homing.
                    _mesaJogInitDone = init != null && init.Contains('✔');
                    if (!_mesaJogInitDone)
                    {
                        StatusText = Loc.Get("Cs_MesaInicializalasSikertelenHomeLetiltva");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                StatusText = "✖ Mesa home hiba: " + ex.Message;
                return;
            }

            // In lathe mode the Y home bit is ignored. If no usable switch remains, the current
            // position is simply accepted as machine zero without moving.
            bool canSeekAny = _pinConfig.XHomeBit >= 0 || _pinConfig.ZHomeBit >= 0 || (!IsLatheMode && _pinConfig.YHomeBit >= 0);
            if (!canSeekAny)
            {
                PosX = 0;
                PosY = 0;
                PosZ = 0;
                Log("Kézi home (Mesa): G53 koordináták nullázva (nincs home kapcsoló konfigurálva)");
                RefreshDro();
                StatusText = Loc.Get("Cs_KeziHomeKesz");
                return;
            }

            // IsHoming is set and the token created on the UI thread before the worker starts.
            // This disables other commands and lets a stop action cancel through _homeCts.
            IsHoming = true;
            _homeCts = new CancellationTokenSource();
            var mesaCt = _homeCts.Token;
            _mesaJog.HomingStatus = msg => _dispatcher.BeginInvoke(new Action(() => { StatusText = msg; Log(msg); }));
            CommandManager.InvalidateRequerySuggested();
            Log($"Mesa home indítva: X=GPIO{_pinConfig.XHomeBit} Y=GPIO{_pinConfig.YHomeBit} Z=GPIO{_pinConfig.ZHomeBit} inv={_pinConfig.InvertHome}");

            // Sorrend: Z → X → Y
            new Thread(() =>
            {
                bool ok = true;
                try
                {
                    // Axes are homed strictly one after another in the order Z, X, Y. An axis is
                    // skipped when it has no home bit or has non-positive steps/mm. Cancellation
                    // is checked only between axes; inside an axis it is up to HomeAxis to honour
                    // mesaCt.
                    foreach (var (ax, idx, hb, hDir, steps) in new[]
                    {
                        ('Z', 2, _pinConfig.ZHomeBit, _pinConfig.ZHomeDir, _pinConfig.Z.StepsPerMm),
                        ('X', 0, _pinConfig.XHomeBit, _pinConfig.XHomeDir, _pinConfig.X.StepsPerMm),
                        // Esztergagépen nincs Y tengely (nincs Y motor, nincs Y home kapcsoló) —
                        // kihagyjuk.
                        ('Y', 1, _pinConfig.YHomeBit, _pinConfig.YHomeDir, _pinConfig.Y.StepsPerMm),
                    })
                    {
                        if (ax == 'Y' && IsLatheMode) continue;
                        if (hb < 0 || steps <= 0) continue;
                        if (mesaCt.IsCancellationRequested) { ok = false; break; }

                        // Gyors megközelítés (HomeFastRate) → elengedés (HomeBackoff) →
                        // lassú visszakeresés (HomeSlowRate).
                        double fastVel = _pinConfig.HomeFastRate / 60.0 * steps;
                        double slowVel = _pinConfig.HomeSlowRate / 60.0 * steps;
                        // The backoff is at least 0.5 mm. For example, HomeBackoff 0.2 at 200
                        // steps/mm becomes 0.5×200 = 100 steps.
                        double overTravel = Math.Max(0.5, _pinConfig.HomeBackoff) * steps;
                        // In "Limited" search mode (case-insensitive) the travel is
                        // HomeMaxSearchDistance, at least 1 mm; for example, 50 mm gives 10000
                        // steps at 200 steps/mm. In any other mode the search uses 9999 mm.
                        double searchDist = (string.Equals(_pinConfig.HomeSearchMode, "Limited", StringComparison.OrdinalIgnoreCase)
                            ? Math.Max(1.0, _pinConfig.HomeMaxSearchDistance)
                            : 9999.0) * steps;
                        // An acceleration below 1 mm/s² falls back to 100 mm/s². It is then scaled
                        // to steps/s² the same way as the rates.
                        double accel = (_pinConfig.AccelMmPerSec2 >= 1 ? _pinConfig.AccelMmPerSec2 : 100.0) * steps;

                        var home = _mesaJog.HomeAxis(idx, hb, hDir ? 1 : -1,
                            _pinConfig.InvertHome, fastVel, slowVel, overTravel, searchDist, accel, mesaCt, 100_000_000.0);
                        // A null result from HomeAxis aborts the rest of the sequence. Axes
                        // already homed keep their zeroed position and homed mark.
                        if (home == null) { ok = false; break; }
                        char ax2 = ax;
                        _dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Each axis is zeroed and marked homed on the UI thread as soon as it
                            // finishes, so the DRO updates per axis rather than at the end.
                            if (ax2 == 'X') PosX = 0;
                            else if (ax2 == 'Y') PosY = 0;
                            else PosZ = 0;
                            RefreshDro();
                            MarkAxisHomed(ax2);
                        }));
                    }
                }
                catch (Exception ex) { ok = false; _dispatcher.BeginInvoke(new Action(() => Log("Mesa home hiba: " + ex.Message))); }
                finally
                {
                    // The finally block always clears IsHoming and reports the result. This holds
                    // even when an exception or cancellation ended the loop early.
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        IsHoming = false;
                        StatusText = ok ? Loc.Get("Cs_HomeKesz") : Loc.Get("Cs_HomeMegszakitva");
                        if (ok) Log("G53 home pozíció beállítva (Mesa)");
                        CommandManager.InvalidateRequerySuggested();
                    }));
                }
            })
            { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = "Mesa_Home" }.Start();
        }

        // ── Home logika ────────────────────────────────────────────────────

        /// <summary>Egyetlen tengely home indítása (X, Y vagy Z)</summary>
        private void StartHomingSingle(char axis)
        {
            // Each backend branch below returns, so only one homing path runs per call. They are
            // tried in the order GRBL, STB4100, then LPT/EMC.
            if (!NotBusy()) return;
            CncController.Services.SoundService.HomeStarted();

            // GRBL mód
            if (IsGrblMode && _grbl != null && _grbl.IsConnected)
            {
                // For GRBL the direction check runs before IsHoming is set, so declining the
                // warning leaves no state to undo.
                if (CheckHomeDirectionSanity(new[] { axis }, out var warnsGrbl) && !ConfirmHomeDirection(warnsGrbl))
                {
                    StatusText = Loc.Get("Cs_GRBLHomeMegszakitvaFelhasznaloiDontes");
                    Log($"GRBL home {axis} megszakítva — irány-ellenőrzés alapján a kapcsoló a másik oldalon lehet.");
                    return;
                }
                IsHoming = true;
                CommandManager.InvalidateRequerySuggested();
                Log($"GRBL home {axis} ($H) indítva");
                StatusText = $"GRBL homing {axis}...";
                new Thread(() =>
                {
                    // The blocking Home call runs off the UI thread with the argument 30000. Its
                    // boolean result alone decides whether the axis is marked homed.
                    bool ok = _grbl.Home(30000);
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        IsHoming = false;
                        StatusText = ok ? Loc.Format("Cs_HomeKeszGRBL2", axis) : "Home hiba (GRBL)";
                        Log(ok ? $"GRBL home {axis} kész" : "GRBL home hiba: " + _grbl.LastError);
                        if (ok) MarkAxisHomed(axis);
                        CommandManager.InvalidateRequerySuggested();
                    }));
                })
                { IsBackground = true, Name = $"GRBL_Home{axis}" }.Start();
                return;
            }

            // STB4100 mód
            if (IsStb4100Mode && _stb4100 != null && _stb4100.IsConnected)
            {
                // Only inputs 0..3 are accepted as STB4100 home switches. Any other value,
                // including the -1 used when no switch is set, falls back to a manual home of that
                // axis.
                int stbInput = axis switch { 'X' => _pinConfig.XHomeBit, 'Y' => _pinConfig.YHomeBit, 'Z' => _pinConfig.ZHomeBit, _ => -1 };
                if (stbInput < 0 || stbInput > 3)
                {
                    switch (axis) { case 'X': PosX = 0; break; case 'Y': PosY = 0; break; case 'Z': PosZ = 0; break; }
                    Log($"Kézi home {axis} (STB4100): G53 koordináta nullázva (nincs I1..I4 kapcsoló)");
                    RefreshDro();
                    StatusText = Loc.Format("Cs_KeziHomeKesz2", axis);
                    return;
                }

                IsHoming = true;
                _homeCts = new CancellationTokenSource();
                var stbCt = _homeCts.Token;
                _stb4100Homing = new Stb4100HomingSequence(_stb4100, _pinConfig);
                // The sequence reports status and positions from its own thread. Both handlers
                // marshal to the dispatcher before touching bound properties.
                _stb4100Homing.StatusChanged += msg => _dispatcher.BeginInvoke(new Action(() => { StatusText = msg; Log(msg); }));
                _stb4100Homing.PositionChanged += (x, y, z) => _dispatcher.BeginInvoke(new Action(() => { PosX = x; PosY = y; PosZ = z; }));
                CommandManager.InvalidateRequerySuggested();
                Log($"STB4100 home {axis} indítva ({FormatStbInput(stbInput)})");
                // Here the direction check comes after the sequence is built and IsHoming is set.
                // A declined warning therefore has to reset IsHoming and requery commands
                // explicitly.
                if (CheckHomeDirectionSanity(new[] { axis }, out var warnsStb) && !ConfirmHomeDirection(warnsStb))
                {
                    IsHoming = false;
                    StatusText = Loc.Get("Cs_HomeMegszakitvaFelhasznaloiDontes");
                    Log($"STB4100 home {axis} megszakítva — irány-ellenőrzés alapján a kapcsoló a másik oldalon lehet.");
                    CommandManager.InvalidateRequerySuggested();
                    return;
                }

                new Thread(() =>
                {
                    // The start position is copied into locals that RunSingle updates by ref. The
                    // final values are posted back to the UI in the finally block.
                    double x = PosX, y = PosY, z = PosZ;
                    bool ok = false;
                    try
                    {
                        ok = _stb4100Homing.RunSingle(axis, ref x, ref y, ref z, stbCt);
                    }
                    catch (Exception ex) { _dispatcher.BeginInvoke(new Action(() => Log("STB4100 home hiba: " + ex.Message))); }
                    finally
                    {
                        // Home után a vezérlő állapotváltás-szekvenciájának újraküldése.
                        if (_stb4100 != null && _stb4100.IsConnected)
                        {
                            // The state-change sequence is re-sent after every STB4100 home
                            // attempt, successful or not, as long as the device is still
                            // connected. A failure here is only logged.
                            try { _stb4100.SendStateChangeSequence(); }
                            catch (Exception ex) { _dispatcher.BeginInvoke(new Action(() => Log("[STB4100] Re-arm home után sikertelen: " + ex.Message))); }
                        }
                        double fx = x, fy = y, fz = z;
                        _dispatcher.BeginInvoke(new Action(() =>
                        {
                            PosX = fx; PosY = fy; PosZ = fz; IsHoming = false;
                            StatusText = ok ? Loc.Format("Cs_HomeKesz2", axis) : Loc.Get("Cs_HomeMegszakitva");
                            if (ok) MarkAxisHomed(axis);
                            CommandManager.InvalidateRequerySuggested();
                        }));
                    }
                })
                { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = $"STB4100_Home{axis}" }.Start();
                return;
            }

            // LPT/EMC mód
            // Nincs az adott tengelyhez home-kapcsoló bekötve: kézi home —
            // aktuális pozíció logikai 0-ként elismerve, mozgatás nélkül.
            bool hasHome = axis switch { 'X' => _pinConfig.XHomeBit >= 0, 'Y' => _pinConfig.YHomeBit >= 0, 'Z' => _pinConfig.ZHomeBit >= 0, _ => false };
            if (!hasHome)
            {
                switch (axis) { case 'X': PosX = 0; break; case 'Y': PosY = 0; break; case 'Z': PosZ = 0; break; }
                Log($"Kézi home {axis}: G53 koordináta nullázva (nincs home kapcsoló)");
                RefreshDro();
                StatusText = Loc.Format("Cs_KeziHomeKesz2", axis);
                return;
            }

            IsHoming = true;
            _homeCts = new CancellationTokenSource();
            var ct = _homeCts.Token;
            // A new HomingSequence is built per call. StepDriverProvider is a lambda so the
            // sequence reads _spindleStepDriver when it needs it, not when it is constructed.
            _homing = new HomingSequence(_port, _masterGenerator, _pinConfig);
            _homing.StepDriverProvider = () => _spindleStepDriver;
            _homing.Encoder = _spindleEncoder;
            _homing.StatusChanged += msg => _dispatcher.BeginInvoke(new Action(() => { StatusText = msg; Log(msg); }));
            _homing.PositionChanged += (x, y, z) => _dispatcher.BeginInvoke(new Action(() => { PosX = x; PosY = y; PosZ = z; }));
            CommandManager.InvalidateRequerySuggested();
            Log($"Home {axis} indítva");

            if (CheckHomeDirectionSanity(new[] { axis }, out var warns) && !ConfirmHomeDirection(warns))
            {
                IsHoming = false;
                StatusText = Loc.Get("Cs_HomeMegszakitvaFelhasznaloiDontes");
                Log($"Home {axis} megszakítva — irány-ellenőrzés alapján a kapcsoló a másik oldalon lehet.");
                CommandManager.InvalidateRequerySuggested();
                return;
            }

            // These preparation steps run on the UI thread before the worker starts. Any exception
            // from NotifyRunStarting is swallowed so homing still proceeds.
            ForceGcBeforeRun(false);
            try { _masterGenerator?.NotifyRunStarting(); } catch { }

            new Thread(() =>
            {
                double x = PosX, y = PosY, z = PosZ;
                bool ok = false;
                // The generator's SuppressNoGcRotation flag is saved, forced on for the duration
                // of homing, and restored in finally. An exception thrown by RunSingle therefore
                // cannot leave the flag changed.
                bool prevSuppress = _masterGenerator?.SuppressNoGcRotation ?? false;
                try
                {
                    if (_masterGenerator != null) _masterGenerator.SuppressNoGcRotation = true;
                    ok = _homing.RunSingle(axis, ref x, ref y, ref z, ct);
                }
                catch (Exception ex) { _dispatcher.BeginInvoke(new Action(() => Log("Home hiba: " + ex.Message))); }
                finally
                {
                    if (_masterGenerator != null) _masterGenerator.SuppressNoGcRotation = prevSuppress;
                    double fx = x, fy = y, fz = z;
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        PosX = fx; PosY = fy; PosZ = fz; IsHoming = false;
                        StatusText = ok ? Loc.Format("Cs_HomeKesz2", axis) : Loc.Get("Cs_HomeMegszakitva");
                        if (ok) MarkAxisHomed(axis);
                        CommandManager.InvalidateRequerySuggested();
                    }));
                }
            })
            { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = $"CNC_Home{axis}" }.Start();
        }

        // ── Időalapú jog (folyamatos mozgás) ───────────────────────────────
        public void OnJogKeyDown(int xDir, int yDir, int zDir, JogMode mode)
        {
            if (_isEStopActive)
            {
                StatusText = Loc.Get("Cs_ESTOPAktivOlddFelAz");
                return;
            }

            // While a continuous jog is running, key-down events are still accepted so the
            // direction or rapid mode can change mid-jog.
            if (!NotBusy() && !IsJogging) return;
            if (mode == JogMode.Step)
            {
                // A step-mode press is ignored while a continuous jog is active, so the two never
                // overlap.
                if (!IsJogging)
                {
                    JogModeText = Loc.Get("Cs_Lepes");
                    JogStep(xDir, yDir, zDir);
                }
                return;
            }
            bool isRapid = mode == JogMode.Rapid;

            // A repeated key-down with the same directions and rapid flag (for example, keyboard
            // auto-repeat) does nothing, so the running jog is not restarted.
            if (IsJogging && xDir == _jogDirX && yDir == _jogDirY && zDir == _jogDirZ && isRapid == _jogIsRapid)
                return;

            _jogDirX = xDir; _jogDirY = yDir; _jogDirZ = zDir; _jogIsRapid = isRapid;
            JogModeText = isRapid ? "Rapid (G0)" : "Folyamatos";
            // Rapid jogs use RapidFeedRate. Normal jogs use the MDI jog-feed override when it is
            // set, otherwise JogFeedRate.
            double feed = isRapid ? _pinConfig.RapidFeedRate : (_mdiJogFeedOverride ?? _pinConfig.JogFeedRate);

            if (IsJogging)
            {
                // Folyamatos jog közben: frissítjük a cél koordinátát
                double tx = PosX + xDir * 9999, ty = PosY + yDir * 9999, tz = PosZ + zDir * 9999;
                if (_pinConfig.SoftLimitsEnabled) CheckSoftLimits(ref tx, ref ty, ref tz, clamp: true);
                // The generator's target is updated under _jogLock, so the change is serialized
                // with other users of the jog generator.
                lock (_jogLock)
                {
                    _jogGenerator?.UpdateJogTarget(tx, ty, tz, feed, isRapid);
                }
            }
            else
            {
                // Jog indítása
                StartContinuousJog(xDir, yDir, zDir, feed, isRapid);
            }
        }

        public void OnJogKeyUp(int xDir, int yDir, int zDir)
        {
            StopContinuousJog();
        }

        private double ApplyJogFeedOverride(double baseFeed, bool isRapid)
        {
            // The override percentage is chosen by the rapid flag, and 0 or negative means 100%.
            // Example: a base of 1000 mm/min at 50% gives 500. A non-positive result returns the
            // base feed unchanged.
            int pct = isRapid ? _rapidOverride : _jogOverride;
            if (pct <= 0) pct = 100;
            double eff = baseFeed * pct / 100.0;
            return eff > 0.0 ? eff : baseFeed;
        }

        // Léptetéses jog lépésszáma (JogStepSize mm × lépés/mm), legalább 1 lépés.
        private int Stb4100StepDelta(int dir, double stepsPerMm)
        {
            if (dir == 0) return 0;
            // Example: JogStepSize 0.01 at 80 steps/mm gives 0.8, which rounds to 1. A size of
            // 0.001 gives 0.08, which rounds to 0 and is raised to the minimum of 1 step.
            int n = (int)Math.Round(_pinConfig.JogStepSize * stepsPerMm);
            if (n <= 0) n = 1;
            return dir * n;
        }

        // Egy jog-frame alatt megteendő lépésszám a feed alapján (törtlépés is lehet).
        private float Stb4100FrameDelta(int dir, double stepsPerMm, double feedMmPerMin)
        {
            if (dir == 0) return 0f;
            // Without a device the frame interval defaults to 4 ms. Example: 600 mm/min at 200
            // steps/mm gives 600/60000 × 4 × 200 = 8 steps per frame.
            double intervalMs = _stb4100?.JogFrameIntervalMs ?? 4;
            double len = (feedMmPerMin / 60000.0) * intervalMs * stepsPerMm;
            if (len < 0) len = 0;
            return dir * (float)len;
        }

        // Jog-gyorsulás lépés/frame² egységben (accel mm/s² × lépés/mm × interval²).
        private float Stb4100JogAccel(int xDir, int yDir, int zDir)
        {
            double accel = _pinConfig.AccelMmPerSec2 < 1 ? 100.0 : _pinConfig.AccelMmPerSec2;
            double ax0, stepsPerMm;
            // Only the first active axis, in the order X, Y, Z, sets the acceleration and
            // steps/mm. A per-axis Accel of 0 or less falls back to the global value, which itself
            // defaults to 100 when below 1.
            if (xDir != 0)       { ax0 = _pinConfig.X.Accel > 0 ? _pinConfig.X.Accel : accel; stepsPerMm = _pinConfig.X.StepsPerMm; }
            else if (yDir != 0)  { ax0 = _pinConfig.Y.Accel > 0 ? _pinConfig.Y.Accel : accel; stepsPerMm = _pinConfig.Y.StepsPerMm; }
            else if (zDir != 0)  { ax0 = _pinConfig.Z.Accel > 0 ? _pinConfig.Z.Accel : accel; stepsPerMm = _pinConfig.Z.StepsPerMm; }
            else                 { ax0 = accel; stepsPerMm = _pinConfig.X.StepsPerMm; }
            if (stepsPerMm <= 0) stepsPerMm = 1;
            double intervalMs = (_stb4100?.JogFrameIntervalMs ?? 4) / 1000.0;
            // The interval is converted to seconds before squaring. Example: 100 mm/s² × 200
            // steps/mm × 0.004² = 0.32 steps/frame². Results below 0.01 are raised to 0.01.
            double a = ax0 * stepsPerMm * intervalMs * intervalMs;
            if (a < 0.01) a = 0.01;
            return (float)a;
        }

        // A vezérlő által ténylegesen kiadott lépések átvezetése a pozícióba,
        // valamint a tényleges előtolás (simított) kiszámítása.
        private void ApplyStb4100Steps()
        {
            if (_stb4100 == null) return;
            long dx, dy, dz, da;
            // Positions are driven by the step counts the device reports as actually sent, not by
            // the commanded deltas.
            _stb4100.DrainStepsSent(out dx, out dy, out dz, out da);

            long curTicks = _stb4100FeedSw.ElapsedTicks;
            // On the first call no earlier timestamp exists, so dt is 0 and the feed estimate is
            // skipped. That call only records the time.
            double dtSecs = _stb4100FeedLastTicks > 0
                ? (double)(curTicks - _stb4100FeedLastTicks) / System.Diagnostics.Stopwatch.Frequency
                : 0;
            _stb4100FeedLastTicks = curTicks;

            // Non-positive steps/mm values are treated as 1 so the divisions below cannot divide
            // by zero.
            double xStepsPerMm = _pinConfig.X.StepsPerMm; if (xStepsPerMm <= 0) xStepsPerMm = 1;
            double yStepsPerMm = _pinConfig.Y.StepsPerMm; if (yStepsPerMm <= 0) yStepsPerMm = 1;
            double zStepsPerMm = _pinConfig.Z.StepsPerMm; if (zStepsPerMm <= 0) zStepsPerMm = 1;
            double aStepsPerMm = _pinConfig.A.StepsPerMm; if (aStepsPerMm <= 0) aStepsPerMm = 1;

            // Tényleges előtolás: megtett távolság / eltelt idő, EMA-simítással;
            // 0,5 mm/perc alatt 0-nak tekintjük.
            if (dtSecs > 0.0001)
            {
                double dxMm = dx / xStepsPerMm, dyMm = dy / yStepsPerMm, dzMm = dz / zStepsPerMm;
                double rawDist = Math.Sqrt(dxMm * dxMm + dyMm * dyMm + dzMm * dzMm);
                double raw = (rawDist / dtSecs) * 60.0;
                // The EMA is seeded with the raw value when it is 0. Otherwise it weights the new
                // sample 0.4; for example, raw 1200 with a previous value of 1000 gives 1080. Once
                // it drops below 0.5 it snaps to 0, so the next motion reseeds it.
                _stb4100FeedEma = _stb4100FeedEma <= 0 ? raw : 0.4 * raw + 0.6 * _stb4100FeedEma;
                if (_stb4100FeedEma < 0.5) _stb4100FeedEma = 0;
                // ActualFeedRate and FeedDisplay are only refreshed when the value moves by more
                // than 0.5 mm/min, which avoids constant property-change churn.
                if (Math.Abs(ActualFeedRate - _stb4100FeedEma) > 0.5)
                {
                    ActualFeedRate = _stb4100FeedEma;
                    OnPropertyChanged(nameof(FeedDisplay));
                }
            }

            // The feed estimate above also runs for intervals with no steps, so the displayed feed
            // decays toward zero when motion stops. Position updates are skipped in that case.
            if (dx == 0 && dy == 0 && dz == 0 && da == 0) return;
            if (dx != 0) PosX += dx / xStepsPerMm;
            if (dy != 0) PosY += dy / yStepsPerMm;
            if (dz != 0) PosZ += dz / zStepsPerMm;
            if (da != 0) PosA += da / aStepsPerMm;
        }

        // ── Soft Limit ────────────────────────────────────
        private bool CheckSoftLimits(ref double x, ref double y, ref double z, bool clamp = false)
        {
            // With soft limits disabled the coordinates are left untouched and the move is always
            // allowed.
            if (!_pinConfig.SoftLimitsEnabled)
                return true;

            bool ok = true;
            // Each bound is checked on its own. Example: XMin -10 with x = -15 sets ok to false,
            // and with clamp x becomes -10. The result is false whenever any coordinate was out of
            // range, even after clamping.
            if (x < _pinConfig.SoftLimitXMin) { ok = false; if (clamp) x = _pinConfig.SoftLimitXMin; }
            if (x > _pinConfig.SoftLimitXMax) { ok = false; if (clamp) x = _pinConfig.SoftLimitXMax; }
            if (y < _pinConfig.SoftLimitYMin) { ok = false; if (clamp) y = _pinConfig.SoftLimitYMin; }
            if (y > _pinConfig.SoftLimitYMax) { ok = false; if (clamp) y = _pinConfig.SoftLimitYMax; }
            if (z < _pinConfig.SoftLimitZMin) { ok = false; if (clamp) z = _pinConfig.SoftLimitZMin; }
            if (z > _pinConfig.SoftLimitZMax) { ok = false; if (clamp) z = _pinConfig.SoftLimitZMax; }

            // The refusal is logged only in non-clamping mode. Callers that clamp do their own
            // logging.
            if (!ok && !clamp)
                Log($"⚠ Soft limit: mozgás megtagadva (célpozíció a határon kívül)");

            return ok;
        }

        // ── JOG ────────────────────────────────────────────────────────────
        private void JogStep(int xDir, int yDir, int zDir)
        {
            // A step jog is refused while a program, another jog or homing runs. The E-Stop case
            // is the only one reported to the user.
            if (IsRunning || IsJogging || IsHoming || _isEStopActive)
            {
                if (_isEStopActive) { StatusText = "E-STOP aktív — oldd fel az E-Stop gombbal"; Log("Jog blokkolva: E-Stop aktív"); }
                return;
            }

            // GRBL mód: natív jog parancs
            if (IsGrblMode && _grbl != null && _grbl.IsConnected)
            {
                double jogDist = _pinConfig.JogStepSize;
                double jogFeed = _mdiJogFeedOverride ?? _pinConfig.JogFeedRate;
                // GRBL receives a relative move of JogStepSize per active direction at the jog
                // feed.
                _grbl.Jog(xDir * jogDist, yDir * jogDist, zDir * jogDist, jogFeed);
                return;
            }

            // STB4100 mód: firmware-natív léptetéses jog
            if (IsStb4100Mode && _stb4100 != null && _stb4100.IsConnected)
            {
                int stX = Stb4100StepDelta(xDir, _pinConfig.X.StepsPerMm);
                int stY = Stb4100StepDelta(yDir, _pinConfig.Y.StepsPerMm);
                int stZ = Stb4100StepDelta(zDir, _pinConfig.Z.StepsPerMm);
                // The STB4100 step deltas are whole steps per axis, with at least one step for
                // each active direction, and the A axis is sent as 0.
                _stb4100.StepJog(stX, stY, stZ, 0, null);
                // A pozíciót a ténylegesen kiadott lépésekből frissítjük.
                ApplyStb4100Steps();
                return;
            }

            // LPT/EMC mód: lépéses mozgás
            double dist = _pinConfig.JogStepSize;
            double x = PosX + xDir * dist;
            double y = PosY + yDir * dist;
            double z = PosZ + zDir * dist;
            if (!CheckSoftLimits(ref x, ref y, ref z, clamp: true))
                Log($"⚠ Soft limit: jog levágva ({x:F3}, {y:F3}, {z:F3})");
            // If clamping to the soft limits left every coordinate within 1e-6 mm of the current
            // position, no segment is queued.
            if (Math.Abs(x - PosX) < 1e-6 && Math.Abs(y - PosY) < 1e-6 && Math.Abs(z - PosZ) < 1e-6) return; // sehova nem mozgunk
            double speed = _mdiJogFeedOverride ?? _pinConfig.JogFeedRate;
            RunJogOnThread(new List<MotionSegment>
            {
                new(x, y, z, speed, false)
            });
        }

        // A tengely léptetéses jogja (egyetlen szegmens).
        private void JogStepA(int aDir)
        {
            if (IsRunning || IsJogging || IsHoming || _isEStopActive) return;
            if (!(_pinConfig?.AAxisEnabled ?? false))
            { Log("A tengely nincs engedélyezve."); return; }
            double dist = _pinConfig.JogStepSize;
            double targetA = PosA + aDir * dist;
            // The A axis falls back to 600 per minute when MaxFeedRate is not set. That value, not
            // the jog feed, is passed as the A-axis rate.
            double maxRate = _pinConfig.A.MaxFeedRate > 0 ? _pinConfig.A.MaxFeedRate : 600.0;
            var segment = new MotionSegment(PosX, PosY, PosZ, _mdiJogFeedOverride ?? _pinConfig.JogFeedRate, false)
            {
                IsAAxisMove = true,
                ATarget = targetA,
                AAxisFeedDegPerMin = maxRate
            };
            RunJogOnThread(new List<MotionSegment> { segment });
        }

        // Folyamatos A tengely jog (+A / -A).
        public void OnJogAKeyDown(int aDir, JogMode mode)
        {
            if (_isEStopActive) return;
            if (!(_pinConfig?.AAxisEnabled ?? false)) return;
            if (!NotBusy() && !IsJogging) return;
            if (mode == JogMode.Step)
            {
                if (!IsJogging) { JogModeText = Loc.Get("Cs_Lepes"); JogStepA(aDir); }
                return;
            }
            bool isRapid = mode == JogMode.Rapid;
            // A repeated press in the same A direction and mode is ignored while jogging.
            if (IsJogging && aDir == _jogDirA && isRapid == _jogIsRapid) return;
            if (IsJogging)
            {
                // Ha X/Y/Z jog is éppen fut, ne keverjük vele.
                if (_jogDirX != 0 || _jogDirY != 0 || _jogDirZ != 0) return;
            }
            _jogDirA = aDir;
            _jogIsRapid = isRapid;
            JogModeText = isRapid ? "Rapid (G0)" : "Folyamatos";
            StartContinuousJogA(aDir, isRapid);
        }

        public void OnJogAKeyUp()
        {
            // The A direction is cleared before the shared stop, so a later A key-down is not
            // mistaken for a repeat.
            _jogDirA = 0;
            // Az X/Y/Z jog kezeli a leállítást is (ugyanazon a jogGenerator-on)
            StopContinuousJog();
        }

        // ── C tengely jog ──────────────────────────────────────────────────
        private void UpdateCJogDro()
        {
            var sd = _spindleStepDriver;
            int spr = _pinConfig.SpindleStepsPerRev;
            if (sd == null || spr <= 0) return;
            // The C angle comes from the driver's step count since jog start. Example:
            // SpindleStepsPerRev 3200 and 800 steps gives 90°.
            double deltaDeg = (sd.TotalSteps - _cJogStartSteps) * 360.0 / spr;
            // The double modulo keeps the angle in [0, 360) for negative values too. Example: a
            // start of 10° and -400 steps (-45°) gives -35, then 325.
            PosC = ((_cJogStartPosC + deltaDeg) % 360.0 + 360.0) % 360.0;
        }

        public void OnJogCDown(int dir)
        {
            if (_isEStopActive || IsRunning || IsHoming || IsJogging)
            {
                Log($"C jog blokkolva (EStop={_isEStopActive} Run={IsRunning} Home={IsHoming} Jog={IsJogging})");
                return;
            }
            // _cJogActive prevents a second jog thread from starting while one is running, for
            // example on key auto-repeat.
            if (_cJogActive) return;
            if (!_pinConfig.SpindleStepDirEnabled || _pinConfig.SpindleStepPin < 0)
            { Log("C tengely jog: Step/Dir orsó nincs engedélyezve."); return; }
            if (_pinConfig.SpindleStepsPerRev <= 0)
            { Log("C tengely jog: SpindleStepsPerRev nincs beállítva."); return; }
            // The spindle step driver is created lazily here and then shared with homing through
            // StepDriverProvider.
            if (_spindleStepDriver == null)
                _spindleStepDriver = new SpindleStepDriver(_port, _masterGenerator, _pinConfig);
            if (_spindleStepDriver.IsRunning)
            { Log("C tengely jog: az orsó forog (M3/M4), előbb állítsa le."); return; }

            // The C jog runs at SpindleHomeSlowRpm, or 10 RPM when that is not set.
            double rpm = _pinConfig.SpindleHomeSlowRpm > 0 ? _pinConfig.SpindleHomeSlowRpm : 10.0;

            var sd = _spindleStepDriver;

            // Kiinduló lépésszám és C pozíció a DRO számításához
            _cJogStartSteps = sd.TotalSteps;
            _cJogStartPosC  = PosC;

            _cJogActive = true;
            JogModeText  = "C jog";
            Log($"C jog indul: {(dir > 0 ? "C+" : "C-")} {rpm:F0} RPM");

            if (_cJogDroTimer == null)
            {
                // The DRO timer fires about 15 times a second (every 66 ms) on the UI thread. It
                // is created once and reused across jogs.
                _cJogDroTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(66) };
                _cJogDroTimer.Tick += (_, _) => UpdateCJogDro();
            }
            _cJogDroTimer.Start();

            // The previous token source is disposed and replaced. OnJogCUp cancels through
            // _cJogCts, so it must point at the current jog.
            _cJogCts?.Dispose();
            var cts = new CancellationTokenSource();
            _cJogCts = cts;
            bool cwJog = dir > 0;

            _cJogThread = new Thread(() =>
            {
                // JogContinuous blocks until the token is cancelled. Exceptions are logged on the
                // UI thread instead of ending the process.
                try { sd.JogContinuous(cwJog, rpm, cts.Token); }
                catch (Exception ex)
                { _dispatcher.BeginInvoke(() => Log("C jog hiba: " + ex.Message)); }
            })
            { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = "CNC_CJog" };
            _cJogThread.Start();
        }

        public void OnJogCUp()
        {
            if (!_cJogActive) return;
            _cJogActive = false;
            // The stop sequence cancels the token and waits up to 1 s for the jog thread. It then
            // stops the timer and does one last DRO update, so the final angle reflects every step
            // taken.
            _cJogCts?.Cancel();
            _cJogThread?.Join(1000);
            _cJogThread = null;
            _cJogDroTimer?.Stop();
            UpdateCJogDro();
            JogModeText = "";
        }

        private void StartContinuousJogA(int aDir, bool isRapid)
        {
            // The target lies 100000 units away along the A direction, so the move keeps going
            // until it is stopped. The normal feed is capped at the A axis MaxFeedRate, or 600 if
            // that is unset, and rapid uses that cap directly.
            if (IsRunning || IsHoming) return;
            double maxRate = _pinConfig.A.MaxFeedRate > 0 ? _pinConfig.A.MaxFeedRate : 600.0;
            double userFeed = Math.Min(_mdiJogFeedOverride ?? _pinConfig.JogFeedRate, maxRate);
            double speed = isRapid ? maxRate : userFeed;
            double targetA = PosA + aDir * 100000.0;
            var segment = new MotionSegment(PosX, PosY, PosZ, speed, isRapid)
            {
                IsAAxisMove = true,
                ATarget = targetA,
                AAxisFeedDegPerMin = speed
            };
            RunJogOnThread(new List<MotionSegment> { segment });
        }
    }
}
