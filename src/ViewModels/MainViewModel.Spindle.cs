using CncController.Hardware;
using CncController.Localization;
using CncController.Macros;
using CncController.Models;
using CncController.Motion;
using CncController.Parsing;
using CncController.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.IO;
using System.Runtime.InteropServices;

namespace CncController.ViewModels;

public sealed partial class MainViewModel : BaseViewModel, IDisposable
{
    /// <summary>GRBL mód: periodikusan lekérdezi a gép státuszát. Ha ALARM, a GUI-ban is E-STOP aktív marad.</summary>
    private void PollGrblStatus(object? sender, EventArgs e)
    {
        if (_grbl == null || !_grbl.IsConnected) return;
        _grbl.QueryStatus();
        // DRO csak akkor frissül, ha ténylegesen kaptunk GRBL státusz választ
        int ver = _grbl.PosVersion;
        if (ver != _lastGrblPosVer)
        {
            _lastGrblPosVer = ver;
            double wx = _grbl.WorkX;
            // Ha Lathe Diameter mód, a GRBL X mozgás = sugár, de a UI-ban átálítjuk
            if (IsLatheMode && IsDiameterMode) wx = wx / 2.0;
            PosX = wx;
            PosY = _grbl.WorkY;
            PosZ = _grbl.WorkZ;
            ActualFeedRate = _grbl.FeedRate;
            SpindleActualRpm = _grbl.SpindleRpm;
            OnPropertyChanged(nameof(FeedDisplay));
        }
        // GRBL hardveres ALARM → állítsd be a GUI E-Stop flag-et is, hogy a
        // gombok ne lehessenek rossz állapotban. A felhasználónak újra kell
        // nyomnia E-Stopot, de ekkor már IsEStopActive=true és a gombok tiltva.
        if (_grbl.State == GrblController.GrblState.Alarm && !_isEStopActive && !_grblResetting)
        {
            StopAll("PollGrblStatus");
            IsEStopActive = true;
            // This is a software E-STOP triggered by the controller's alarm, so the hardware
            // E-STOP flag stays false.
            _hwEStopActive = false;
            Log($"⚠ GRBL ALARM: {_grbl.LastError}");
            StatusText = "ALARM (GRBL)";
        }
        // The DRO is not refreshed while the user is editing it, so their typed value is not
        // overwritten.
        if (!_droEditing)
        {
            OnPropertyChanged(nameof(DroX)); OnPropertyChanged(nameof(DroY)); OnPropertyChanged(nameof(DroZ));
        }
    }

    /// <summary>
    /// PWM orsó biztonsági szabály: step gen-vezérlő pinen (BreakStep/Dir)
    /// PWM **TILOS**! másképp a PWM ezzel egyidőben ír → kakas sípol.
    /// Step gen módban tiltva, csak nem-step-gen pin-en (MachineStep/Dir) engedélyezett.
    /// </summary>
    private bool PwmSafeDuringStepping {
        get {
            if (!_pinConfig.SpindlePwmEnabled) return false;
            // A negative SpindlePwmPin means no dedicated pin, so PWM falls back to SpindlePin.
            int pwmPin = _pinConfig.SpindlePwmPin >= 0 ? _pinConfig.SpindlePwmPin : _pinConfig.SpindlePin;
            // PWM during stepping is allowed only when PinConfig.IsControlPin rejects the pin. If
            // it is a control pin, StopPwmForStepping stops the carrier before stepping.
            return !PinConfig.IsControlPin(pwmPin);
        }
    }

    /// <summary>Applies the current <see cref="_spindleSetRpm"/> to whichever driver is active
    /// (Step/Dir stepper takes precedence over PWM). Call after the user edits the S value while
    /// the spindle is already running.</summary>
    private void ApplySpindleRpm()
    {
        if (!_spindleOn) return;
        if (_spindleSetRpm <= 0) return;
        // Step/Dir takes precedence: when it is enabled and running, PWM is not touched even if it
        // is also enabled.
        if (_pinConfig.SpindleStepDirEnabled && _spindleStepDriver is { IsRunning: true })
        {
            // The override is a percentage. Example: S1000 at 80% gives 800 RPM.
            double rpm = _spindleSetRpm * _spindleOverride / 100.0;
            _spindleStepDriver.SetRpm(rpm);
            return;
        }
        if (_pinConfig.SpindlePwmEnabled && _spindlePwm is { IsRunning: true })
        {
            _spindlePwm.SetRpm(_spindleSetRpm * _spindleOverride / 100.0);
            SpindleDuty = _spindlePwm.DutyCycle * 100.0;
        }
    }

    /// <summary>
    /// Skálázza tovább a futó orsó fordulatszámot a kézi RPM-override-tal (Spindle Override gyorsgombok + számláló).
    /// Ezzel a felhasználó menetközben finomhangolhatja az orsó RPM-et.
    /// </summary>
    private void ApplySpindleOverride()
    {
        if (!_spindleOn) return;
        if (_spindleSetRpm <= 0) return;
        double rpm = _spindleSetRpm * _spindleOverride / 100.0;
        if (_pinConfig.SpindleStepDirEnabled && _spindleStepDriver is { IsRunning: true })
        {
            _spindleStepDriver.SetRpm(rpm);
        }
        else if (_spindlePwm is { IsRunning: true })
        {
            _spindlePwm.SetRpm(rpm);
            SpindleDuty = _spindlePwm.DutyCycle * 100.0;
        }
    }

    private void ToggleSpindle(bool on)
    {
        // Ha bekapcsolni akarunk, de S=0 (vagy a beállított S érvénytelen), akkor
        // azonnal visszajelezünk — különben a felhasználó "csak kattinthatós" gombnak érzékeli
        // a fizikai nyomógombot (most már nincs hardveres state-change visszajelzés / beep).
        if (on && _spindleSetRpm <= 0)
        {
            Log("⚠ Orsó NEM indult el: S=0. Allits be ervenyes fordulatszamot (S>0) elobb.");
            StatusText = Loc.Get("Cs_OrsoS0AdjMegFordulatszamot");
            // Az IsChecked belül ne maradjon True — a View binding így visszaállítja falán.
            if (_spindleOn)
            {
                _spindleOn = false;
                OnPropertyChanged(nameof(SpindleOn));
            }
            return;
        }

        if (IsGrblMode && _grbl != null && _grbl.IsConnected)
        {
            // GRBL-en az S paraméter fordulatszám (M3 S1000)
            if (on)
            {
                // GRBL receives the raw S without the override factor, unlike the Mesa and LPT
                // paths.
                double rpm = _spindleSetRpm;
                _grbl.SendLine($"M3 S{rpm:F0}", 2000);
                Log($"Orsó BE (GRBL M3 S{rpm:F0})");
                MarkSpindleSpinUpStarted();
                LogSpinUpWaitIfAny();
            }
            else
            {
                _grbl.SendLine("M5", 2000);
                Log("Orsó KI (GRBL M5)");
                MarkSpindleSpinDownStarted();
            }
            return;
        }
        if (IsMesaMode && _mesaJog != null && _mesaJog.IsConnected)
        {
            // Mesa: orsó vezérlés a 7I96S svc feldolgozón keresztül
            // Bekapcsoláskor RPM override szorzóval: a tényleges RPM test = set × ovr;
            // ez hajtódik a PWM/Step-Dir carrier-re. Kikapcsoláskor a carrier leállítása.
            double rpmApply = _spindleSetRpm * _spindleOverride / 100.0;
            // On Mesa the RPM is passed on both on and off. When turning off, the driver ignores
            // the value, so the override product is harmless.
            bool ok = _mesaJog.SetSpindle(on, rpmApply, false, _pinConfig);
            if (!ok) Log($"✖ Mesa orsó vezérlési hiba ({_pinConfig.MesaSpindleMode} mód)");
            else Log(on ? $"Orsó BE (Mesa {_pinConfig.MesaSpindleMode}, {rpmApply:F0} RPM)" : "Orsó KI (Mesa)");
            if (on) { MarkSpindleSpinUpStarted(); LogSpinUpWaitIfAny(); } else MarkSpindleSpinDownStarted();
            return;
        }

        if (on)
        {
            if (_pinConfig.SpindleStepDirEnabled && _pinConfig.SpindleStepPin >= 0)
            {
                // C-tengely home-ból kilépünk: ha index-homing zajlik, megszakítjuk
                CancelSpindleIndexHomingIfActive();
                // Step gen mód: az orsó a master generálóján fut, a megadott S-rel.
                // A dedikált SpindlePin-en nincs PWM output — a BreakStep/BreakDir-re megy jel.
                double rpmApply = _spindleSetRpm * _spindleOverride / 100.0;
                _spindleStepDriver ??= new SpindleStepDriver(_port, _masterGenerator, _pinConfig);
                _spindleStepDriver.Start(rpmApply);
                // Any new speed control loses the index position. The next spindle-off will home
                // to the index again instead of skipping.
                _spindleIndexHomed = false;          // új fordulat-szabályozás → új index keresés
                Log($"Orsó Step/Dir BE: {rpmApply:F0} RPM ({_pinConfig.SpindleStepsPerRev} step/ford)");
                StartEncoder();
                MarkSpindleSpinUpStarted();
                LogSpinUpWaitIfAny();
            }
            else
            {
                _port.SetSpindle(true);
                if (_pinConfig.SpindlePwmEnabled)
                {
                    // Ha épp mozgaás vagy jog fut, NEM indítunk PWM-i (a step gen alatt PWM
                    // bekapcsolása a kakast visszafordítaná). Mozgás végén (RestartPwmIfIdle)
                    // vagy idle jog-szakaszban újra elindul amikor lehet.
                    if ((!IsRunning && !IsJogging) || PwmSafeDuringStepping)
                    {
                        double rpmApply = _spindleSetRpm * _spindleOverride / 100.0;
                        _spindlePwm ??= new SpindlePwm(_port, _pinConfig);
                        _spindlePwm.SetRpm(rpmApply);
                        SpindleDuty = _spindlePwm.DutyCycle * 100.0;
                        Log($"Orsó PWM BE: {_spindlePwm.CurrentRpm:F0} RPM ({SpindleDuty:F0}% duty)");
                    }
                    else
                    {
                        Log($"Orsó BE (on/off)");
                    }
                }
                else
                {
                    Log($"Orsó BE (on/off)");
                }
                StartEncoder();
                MarkSpindleSpinUpStarted();
                LogSpinUpWaitIfAny();
            }
        }
        else
        {
            // Step/Dir módban ha a visszajelzés is konfigurálva van (VFD): orsó ki után
            // index-homing → C-tengely mód a kikapcsoláskor (visszatérve a "0 fokbol" startra).
            if (_pinConfig.SpindleStepDirEnabled && _pinConfig.SpindleStepPin >= 0
                && _pinConfig.SpindleEncoderBit >= 0)
            {
                _spindlePwm?.Stop();
                _port.SetSpindle(false);
                SpindleDuty = 0;
                Log("Orsó KI → index-homing → C tengely mód");
                MarkSpindleSpinDownStarted();
                HomeSpindleToIndexAndEnterCAxis();
            }
            else
            {
                // Step gen mód nélküli visszajelzés vagy egyáltalán visszajelzés nélkül:
                // a driver jelenleg fut (vagy fut a PWM) → azonnal leállítjuk.
                if (_spindleStepDriver is { IsRunning: true })
                {
                    _spindleStepDriver.Stop();
                    Log("Orsó Step/Dir KI");
                }
                _spindlePwm?.Stop();
                _port.SetSpindle(false);
                SpindleDuty = 0;
                StopEncoder();
                Log($"Orsó KI");
                MarkSpindleSpinDownStarted();
            }
        }
    }

    /// <summary>
    /// Step gen indulása előtt: ha az orsó jelenleg PWM módon GC fut, egy Reset-tel
    /// leállítjuk, hogy a step gen tiszta BreakPin/Dir*StepPin produkáljon (más
    /// pin-en nem üvöltöz a kakas).
    /// </summary>
    private void StopPwmForStepping()
    {
        // Ha a PWM-carrier biztonságos step gen alatt (nem vezérlő pin)
        // → ne állítsuk meg! A step gen és a PWM ugyan run parallel, instabil lehet
        // (null-delay problémák, BreakStep toggle PWM időzítéssel csúszkál),
        // de az orsó végig forog, így nincs lead-time és nincs kezdeti bump.
        if (PwmSafeDuringStepping) return;
        // Stopping the carrier also drops the spindle output, so it is set back on when the
        // spindle was on, leaving plain on/off running during stepping.
        if (_spindlePwm == null || !_spindlePwm.IsRunning) return;
        bool wasOn = _spindleOn;
        _spindlePwm.Stop();
        if (wasOn) _port.SetSpindle(true);
    }

    /// <summary>
    /// Step gen leállítása után, ha még PWM módra vagyunk állítva,
    /// újraindítjuk a PWM-et a beállított RPM-en.
    /// </summary>
    private void RestartPwmIfIdle()
    {
        if (!_spindleOn || !_pinConfig.SpindlePwmEnabled) return;
        // Motion in progress means stepping may still be using the pins, so the restart waits for
        // idle.
        if (IsRunning || IsJogging) return;   // csak idle állapotban
        if (_spindleSetRpm <= 0) return;
        double rpmApply = _spindleSetRpm * _spindleOverride / 100.0;
        _spindlePwm ??= new SpindlePwm(_port, _pinConfig);
        // An already-running carrier is left alone; speed changes go through ApplySpindleRpm or
        // ApplySpindleOverride.
        if (!_spindlePwm.IsRunning)
        {
            _spindlePwm.SetRpm(rpmApply);
            SpindleDuty = _spindlePwm.DutyCycle * 100.0;
        }
    }

    /// <summary>Orsó indításkor: a mozgás csak a felfutási idő letelte után indulhat.</summary>
    private void MarkSpindleSpinUpStarted()
    {
        double secs = _pinConfig.SpindleSpinUpSeconds;
        if (secs <= 0)
        {
            // Zero or negative seconds means no wait. MinValue keeps SpindleWaitRemainingSec at 0
            // without a separate flag.
            _spindleReadyAtUtc = DateTime.MinValue;
            return;
        }
        // Motion may start only after this UTC instant. Example: a 2.5 s spin-up set at 10:00:00.0
        // gives a ready time of 10:00:02.5.
        _spindleReadyAtUtc = DateTime.UtcNow.AddSeconds(secs);
    }

    /// <summary>Orsó leállításkor ugyanazzal a várakozási idővel számolunk.</summary>
    private void MarkSpindleSpinDownStarted()
    {
        // Spin-down reuses the spin-up seconds, so stopping blocks motion for the same time as
        // starting.
        double secs = _pinConfig.SpindleSpinUpSeconds;
        if (secs <= 0)
        {
            _spindleReadyAtUtc = DateTime.MinValue;
            return;
        }
        _spindleReadyAtUtc = DateTime.UtcNow.AddSeconds(secs);
    }

    private double SpindleWaitRemainingSec()
    {
        DateTime now = DateTime.UtcNow;
        // DateTime.MinValue is what the mark methods set when no wait is configured, and it is
        // always in the past, so the result is 0.
        if (_spindleReadyAtUtc <= now) return 0;
        return (_spindleReadyAtUtc - now).TotalSeconds;
    }

    /// <summary>M6 esetén a szerszámcsere mód (automatikus / kézi) átadása a makró kontextusnak.</summary>
    private void ApplyToolChangeMode(MacroContext ctx, int mCode)
    {
        // Only M6 carries a tool-change mode. In manual mode the macro stops after its wait so the
        // operator can change the tool.
        if (mCode != 6) return;
        bool automatic = _pinConfig.ToolChangeMode == ToolChangeMode.Automatic;
        ctx.ToolChangeAutomatic = automatic;
        ctx.StopMacroAfterWait = !automatic;
    }

    /// <summary>PROBE: feed move toward the target on the step generator that stops where the probe
    /// input (<see cref="PinConfig.ProbeBit"/>) trips; <paramref name="state"/> is the generator's state.</summary>
    private void AttachProbeAction(MacroContext ctx, MachineState state)
    {
        ctx.ProbeAction = (x, y, z, f) =>
        {
            state.ProbeTripped = false;
            _stepGenerator.ExecuteSingleSegment(new MotionSegment(x ?? ctx.PosX, y ?? ctx.PosY, z ?? ctx.PosZ, f, false)
                { MaxSpeed = f / 60.0, EntrySpeed = 0, ExitSpeed = 0, IsProbe = true });
            ctx.PosX = state.X; ctx.PosY = state.Y; ctx.PosZ = state.Z;
            ctx.ProbeX = state.ProbeX; ctx.ProbeY = state.ProbeY; ctx.ProbeZ = state.ProbeZ;
            return state.ProbeTripped;
        };
    }

    /// <summary>CALL alprogram: a fájlt betölti, megtervezi, és a szegmenseket a makró mozgásain keresztül futtatja le.</summary>
    private void AttachGCodeFileAction(MacroContext ctx)
    {
        ctx.GCodeFileAction = (file, repeat) =>
        {
            // A null path means the file was not found. The CALL is logged and skipped, and the
            // macro continues.
            string? path = SubroutineExpander.ResolveFilePath(file);
            if (path == null)
            {
                ctx.LogAction?.Invoke(Loc.Format("Cs_CALLAlprogramFajlNemTalalhato", new object[] { file }));
                return;
            }
            List<MotionSegment> segments;
            try
            {
                List<GCodeLine> lines = GCodeParser.Parse(File.ReadAllText(path));
                // Quick-button lines are expanded before planning, so subprograms can use them
                // like main programs.
                lines = ExpandQuickButtonLines(lines, SnapshotQuickButtonCodes(), ctx.LogAction);
                // Planning starts from the macro's current position. A zero or negative feed falls
                // back to the jog feed, so feed moves have a rate.
                var state = new MachineState
                {
                    X = ctx.PosX,
                    Y = ctx.PosY,
                    Z = ctx.PosZ,
                    FeedRate = ctx.FeedRate > 0 ? ctx.FeedRate : _pinConfig.JogFeedRate,
                    StepsPerMmX = _pinConfig.X.StepsPerMm,
                    StepsPerMmY = _pinConfig.Y.StepsPerMm,
                    StepsPerMmZ = _pinConfig.Z.StepsPerMm,
                    PathTolerance = _pinConfig.PathTolerance,
                    CoordSystem = _activeCoordSystem
                };
                // Reference positions, work offsets and then the tool offset are applied in that
                // order before planning, matching how the main program is set up.
                ApplyRefPositions(state);
                ApplyWorkOffsets(state);
                ApplyActiveToolOffset(state);
                var planner = new MotionPlanner(state, _pinConfig.Mode == MachineMode.Lathe, _pinConfig.DiameterMode)
                {
                    MacroManager = _macroManager,
                    ToolTable = ToolTable.Instance,
                    CurrentTool = ctx.CurrentTool,
                    RequestedTool = ctx.CurrentTool
                };
                // Parse or plan errors are caught and logged as a CALL error, so a bad subprogram
                // does not end the whole macro.
                segments = planner.PlanProgram(lines);
            }
            catch (Exception ex)
            {
                ctx.LogAction?.Invoke($"CALL hiba ({file}): {ex.Message}");
                return;
            }
            ctx.LogAction?.Invoke($"CALL {Path.GetFileName(path)} L{repeat} — {segments.Count} szegmens");
            // A repeat of 0 or less runs no passes. Finished or Cancelled is checked both per pass
            // and per segment, so a stop takes effect at the next segment.
            for (int pass = 0; pass < repeat && !ctx.Finished && !ctx.Cancelled; pass++)
            {
                foreach (var seg in segments)
                {
                    if (ctx.Finished || ctx.Cancelled) break;
                    if (seg.IsRapid)
                        ctx.RapidAction?.Invoke(seg.X, seg.Y, seg.Z);
                    else
                        ctx.MoveAction?.Invoke(seg.X, seg.Y, seg.Z, seg.FeedRate > 0 ? seg.FeedRate : ctx.FeedRate);
                }
            }
        };
    }

    private void LogSpinUpWaitIfAny()
    {
        double remaining = SpindleWaitRemainingSec();
        // The 0.05 s threshold keeps a near-zero remainder from logging a wait message.
        if (remaining > 0.05)
        {
            Log($"Orsó felfutás: várakozás {remaining:F1} s — a mozgás csak utána indulhat");
            StatusText = Loc.Format("Cs_OrsoFelfutasS", new object[] { remaining });
        }
    }

    private void StartEncoder()
    {
        if (_pinConfig.SpindleEncoderBit < 0) return;
        _spindleEncoder ??= new SpindleEncoder(_port, _pinConfig);
        _spindleEncoder.Start();
    }

    private void StopEncoder()
    {
        _spindleEncoder?.Stop();
        SpindleActualRpm = 0;
    }

    /// <summary>
    /// Orsó kikapcsolás után az index-jelre állás háttérszálon (gyors, majd lassú keresés),
    /// ezután az orsó C-tengelyként Step/Dir módban használható.
    /// </summary>
    private void HomeSpindleToIndexAndEnterCAxis()
    {
        if (!_pinConfig.SpindleStepDirEnabled) return;
        if (_pinConfig.SpindleEncoderBit < 0) return;
        if (_pinConfig.SpindleStepPin < 0) return;
        // Already at the index means no search. Any Step/Dir start clears this flag.
        if (_spindleIndexHomed)
        {
            _dispatcher.BeginInvoke(new Action(() => Log("Orsó index-homing kihagyva (már index-pozícióban)")));
            return;
        }
        Thread? running = _spindleHomingThread;
        // Only one homing thread may run; a second request while one is alive is ignored.
        if (running != null && running.IsAlive)
        {
            _dispatcher.BeginInvoke(new Action(() => Log("Orsó index-homing kihagyva (már folyamatban)")));
            return;
        }
        StartEncoder();
        _spindleStepDriver ??= new SpindleStepDriver(_port, _masterGenerator, _pinConfig);
        // Zero or negative configured speeds fall back to 120 RPM fast and 15 RPM slow.
        double fastRpm = _pinConfig.SpindleHomeFastRpm > 0 ? _pinConfig.SpindleHomeFastRpm : 120.0;
        double slowRpm = _pinConfig.SpindleHomeSlowRpm > 0 ? _pinConfig.SpindleHomeSlowRpm : 15.0;
        var driver = _spindleStepDriver;
        var encoder = _spindleEncoder;
        // The driver and encoder are captured in locals, so the thread keeps the same instances
        // even if the fields change.
        if (driver == null || encoder == null) return;
        _dispatcher.BeginInvoke(new Action(() => Log($"Orsó index-homing: fast {fastRpm:F0} → slow {slowRpm:F0} RPM")));

        // The previous source is replaced here, and the thread keeps its own homingCts reference
        // for its cancel check.
        _spindleHomingCts?.Dispose();
        var homingCts = new CancellationTokenSource();
        _spindleHomingCts = homingCts;
        var thread = new Thread(() =>
        {
            try
            {
                bool ok = driver.HomeToIndex(encoder, fastRpm, slowRpm, homingCts.Token);
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ok)
                    {
                        // The homed flag is set on the dispatcher thread, the same thread that
                        // clears it on spindle start.
                        _spindleIndexHomed = true;
                        Log("Orsó index-homing kész → C tengely Step/Dir mód aktív (0°)");
                    }
                    else if (homingCts.IsCancellationRequested)
                    {
                        Log("Orsó index-homing megszakítva (M3/M4 érkezett)");
                    }
                    else
                    {
                        Log("⚠ Orsó index-homing sikertelen (időtúllépés / megszakítva)");
                    }
                }));
            }
            catch (Exception ex)
            {
                _dispatcher.BeginInvoke(new Action(() => Log("⚠ Orsó homing hiba: " + ex.Message)));
            }
        })
        { IsBackground = true, Name = "SpindleIndexHoming" };
        _spindleHomingThread = thread;
        thread.Start();
    }

    private void CancelSpindleIndexHomingIfActive()
    {
        Thread? thread = _spindleHomingThread;
        if (thread == null || !thread.IsAlive) return;
        try
        {
            _spindleHomingCts?.Cancel();
            // Waits at most 250 ms for the thread to end. Exceptions from Cancel or Join are
            // swallowed so a spindle start is never blocked by them.
            thread.Join(250);
        }
        catch
        {
        }
    }

    /// <summary>STB4100 home bemenet neve (0..3 → I1..I4).</summary>
    private static string FormatStbInput(int homeBit) => homeBit switch
    {
        0 => "I1",
        1 => "I2",
        2 => "I3",
        3 => "I4",
        _ => "—"
    };

    private void StartHoming()
    {
        if (!NotBusy()) return;
        SoundService.HomeStarted();

        if (IsGrblMode && _grbl != null && _grbl.IsConnected)
        {
            var grblAxes = new List<char>();
            if (_pinConfig.XHomeBit >= 0) grblAxes.Add('X');
            if (_pinConfig.YHomeBit >= 0 && !IsLatheMode) grblAxes.Add('Y');
            if (_pinConfig.ZHomeBit >= 0) grblAxes.Add('Z');
            // Warnings that the user declines abort homing before any motion or IsHoming change.
            if (CheckHomeDirectionSanity(grblAxes, out var grblWarnings) && !ConfirmHomeDirection(grblWarnings))
            {
                StatusText = Loc.Get("Cs_GRBLHomeMegszakitvaFelhasznaloiDontes");
                Log("GRBL home megszakítva — irány-ellenőrzés alapján a kapcsoló a másik oldalon lehet.");
                return;
            }
            IsHoming = true;
            CommandManager.InvalidateRequerySuggested();
            Log("GRBL home ($H) indítva");
            StatusText = "GRBL homing...";
            new Thread(() =>
            {
                // Home blocks for up to 30 s, so it runs on a background thread.
                bool ok = _grbl.Home(30000);
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    IsHoming = false;
                    StatusText = ok ? Loc.Get("Cs_HomeKeszGRBL") : "Home hiba (GRBL)";
                    Log(ok ? "GRBL home kész" : "GRBL home hiba: " + _grbl.LastError);
                    if (ok)
                    {
                        // Only X and Z are marked, plus Y on mills, whether or not each axis had a
                        // home bit.
                        MarkAxisHomed('X');
                        MarkAxisHomed('Z');
                        if (!IsLatheMode) MarkAxisHomed('Y');
                    }
                    CommandManager.InvalidateRequerySuggested();
                }));
            })
            { IsBackground = true, Name = "GRBL_Home" }.Start();
            return;
        }

        if (IsStb4100Mode && _stb4100 != null && _stb4100.IsConnected)
        {
            IsHoming = true;
            _homeCts = new CancellationTokenSource();
            CancellationToken stbCt = _homeCts.Token;
            _stb4100Homing = new Stb4100HomingSequence(_stb4100, _pinConfig);
            _stb4100Homing.StatusChanged += msg =>
                _dispatcher.BeginInvoke(new Action(() => { StatusText = msg; Log(msg); }));
            _stb4100Homing.PositionChanged += (x, y, z) =>
                _dispatcher.BeginInvoke(new Action(() => { PosX = x; PosY = y; PosZ = z; }));
            CommandManager.InvalidateRequerySuggested();

            // Csak az I1..I4 bemenetek használhatók home kapcsolónak
            bool hasSwitch = (_pinConfig.XHomeBit >= 0 && _pinConfig.XHomeBit <= 3)
                          || (_pinConfig.YHomeBit >= 0 && _pinConfig.YHomeBit <= 3)
                          || (_pinConfig.ZHomeBit >= 0 && _pinConfig.ZHomeBit <= 3);
            if (!hasSwitch)
            {
                PosX = 0; PosY = 0; PosZ = 0;
                Log("Kézi home (STB4100): G53 koordináták nullázva (nincs I1..I4 kapcsoló konfigurálva)");
                RefreshDro();
                IsHoming = false;
                StatusText = Loc.Get("Cs_KeziHomeKesz");
                return;
            }
            Log($"STB4100 home indítva: X={FormatStbInput(_pinConfig.XHomeBit)} Y={FormatStbInput(_pinConfig.YHomeBit)} Z={FormatStbInput(_pinConfig.ZHomeBit)} inv={_pinConfig.InvertHome}");
            var stbAxes = new List<char>();
            if (_pinConfig.XHomeBit >= 0 && _pinConfig.XHomeBit <= 3) stbAxes.Add('X');
            if (_pinConfig.YHomeBit >= 0 && _pinConfig.YHomeBit <= 3 && !IsLatheMode) stbAxes.Add('Y');
            if (_pinConfig.ZHomeBit >= 0 && _pinConfig.ZHomeBit <= 3) stbAxes.Add('Z');
            if (CheckHomeDirectionSanity(stbAxes, out var stbWarnings) && !ConfirmHomeDirection(stbWarnings))
            {
                IsHoming = false;
                StatusText = Loc.Get("Cs_HomeMegszakitvaFelhasznaloiDontes");
                Log("STB4100 home megszakítva — irány-ellenőrzés alapján a kapcsoló a másik oldalon lehet.");
                CommandManager.InvalidateRequerySuggested();
                return;
            }
            new Thread(() =>
            {
                // Positions are read before the thread starts, updated by ref during homing, and
                // published once on the dispatcher, even on failure or exception.
                double hx = PosX, hy = PosY, hz = PosZ;
                bool ok = false;
                try
                {
                    ok = _stb4100Homing.Run(ref hx, ref hy, ref hz, stbCt, IsLatheMode);
                }
                catch (Exception ex)
                {
                    _dispatcher.BeginInvoke(new Action(() => Log("STB4100 home hiba: " + ex.Message)));
                }
                finally
                {
                    // Home után a vezérlőt újra élesíteni kell
                    if (_stb4100 != null && _stb4100.IsConnected)
                    {
                        try
                        {
                            _stb4100.SendStateChangeSequence();
                        }
                        catch (Exception ex)
                        {
                            _dispatcher.BeginInvoke(new Action(() => Log("[STB4100] Re-arm home után sikertelen: " + ex.Message)));
                        }
                    }
                    double fx = hx, fy = hy, fz = hz;
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        PosX = fx; PosY = fy; PosZ = fz;
                        IsHoming = false;
                        StatusText = ok ? Loc.Get("Cs_HomeKesz") : Loc.Get("Cs_HomeMegszakitva");
                        if (ok)
                        {
                            Log("G53 home pozíció beállítva (0, 0, 0)");
                            RefreshDro();
                            MarkAxisHomed('X');
                            MarkAxisHomed('Z');
                            if (!IsLatheMode) MarkAxisHomed('Y');
                        }
                        CommandManager.InvalidateRequerySuggested();
                    }));
                }
            })
            { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = "STB4100_Home" }.Start();
            return;
        }

        if (IsMesaMode)
        {
            MesaStartHoming();
            return;
        }

        // LPT mód
        IsHoming = true;
        _homeCts = new CancellationTokenSource();
        CancellationToken ct = _homeCts.Token;
        _homing = new HomingSequence(_port, _masterGenerator, _pinConfig);
        _homing.StepDriverProvider = () => _spindleStepDriver;
        _homing.Encoder = _spindleEncoder;
        _homing.StatusChanged += msg =>
            _dispatcher.BeginInvoke(new Action(() => { StatusText = msg; Log(msg); }));
        _homing.PositionChanged += (x, y, z) =>
            _dispatcher.BeginInvoke(new Action(() => { PosX = x; PosY = y; PosZ = z; }));
        CommandManager.InvalidateRequerySuggested();

        // With no home bits at all, homing only zeroes the G53 position.
        if (_pinConfig.XHomeBit < 0 && _pinConfig.YHomeBit < 0 && _pinConfig.ZHomeBit < 0)
        {
            PosX = 0; PosY = 0; PosZ = 0;
            Log("Kézi home: G53 koordináták nullázva (nincs home kapcsoló beállítva)");
            RefreshDro();
            IsHoming = false;
            StatusText = Loc.Get("Cs_KeziHomeKesz");
            return;
        }
        Log($"Home indítva: X=S{_pinConfig.XHomeBit} Y=S{_pinConfig.YHomeBit} Z=S{_pinConfig.ZHomeBit} inv={_pinConfig.InvertHome}");
        var axes = new List<char>();
        if (_pinConfig.XHomeBit >= 0) axes.Add('X');
        if (_pinConfig.YHomeBit >= 0 && !IsLatheMode) axes.Add('Y');
        if (_pinConfig.ZHomeBit >= 0) axes.Add('Z');
        if (CheckHomeDirectionSanity(axes, out var warnings) && !ConfirmHomeDirection(warnings))
        {
            IsHoming = false;
            StatusText = Loc.Get("Cs_HomeMegszakitvaFelhasznaloiDontes");
            Log("Home megszakítva — irány-ellenőrzés alapján a kapcsoló a másik oldalon lehet.");
            CommandManager.InvalidateRequerySuggested();
            return;
        }
        ForceGcBeforeRun(false);
        try
        {
            _masterGenerator?.NotifyRunStarting();
        }
        catch
        {
        }
        new Thread(() =>
        {
            double hx = PosX, hy = PosY, hz = PosZ;
            bool ok = false;
            // Suppression is turned on only for the homing run, and the previous value is restored
            // in finally, even when homing throws.
            bool prevSuppress = _masterGenerator?.SuppressNoGcRotation ?? false;
            try
            {
                if (_masterGenerator != null) _masterGenerator.SuppressNoGcRotation = true;
                ok = _homing.Run(ref hx, ref hy, ref hz, ct, IsLatheMode);
            }
            catch (Exception ex)
            {
                _dispatcher.BeginInvoke(new Action(() => Log("Home hiba: " + ex.Message)));
            }
            finally
            {
                if (_masterGenerator != null) _masterGenerator.SuppressNoGcRotation = prevSuppress;
                double fx = hx, fy = hy, fz = hz;
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    PosX = fx; PosY = fy; PosZ = fz;
                    IsHoming = false;
                    StatusText = ok ? Loc.Get("Cs_HomeKesz") : Loc.Get("Cs_HomeMegszakitva");
                    if (ok)
                    {
                        Log("G53 home pozíció beállítva (0, 0, 0)");
                        RefreshDro();
                        MarkAxisHomed('X');
                        MarkAxisHomed('Z');
                        if (!IsLatheMode) MarkAxisHomed('Y');
                    }
                    CommandManager.InvalidateRequerySuggested();
                }));
            }
        })
        { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = "CNC_Home" }.Start();
    }
}
