using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows.Threading;
using CncController.Hardware;
using CncController.Localization;
using CncController.Models;
using System.Windows;
using Microsoft.Win32;
using CncController.Models.Cam;
using CncController.Services;
using System.Linq;

namespace CncController.ViewModels;

public sealed partial class MainViewModel : BaseViewModel, IDisposable
{
    // ---- App-lifetime state persistence (survives restarts) ----
    private static readonly string RecentFilesPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "CncController", "recent.json");
    // ---- Coordinate system persistence across app restarts ----
    private static readonly string CoordStatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CncController", "coords.json");

    private static readonly string AppConfigDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "CncController");

    private sealed class CoordState
    {
        public double PosX { get; set; }
        public double PosY { get; set; }
        public double PosZ { get; set; }
        public int ActiveCoord { get; set; } = 54;
        /// <summary>
        /// Six G-code coordinate systems pass the active-system check on load, but only five offset
        /// rows are stored; row index = system number minus 54, axis order X, Y, Z. So the G56 Y
        /// offset sits at flat index 2*3+1 = 7.
        /// </summary>
        public double[]? Offsets { get; set; }     // Flat 5×3 (0..2 = offset G54)
        public bool[]? Homed { get; set; }
        public int ActiveTool { get; set; }
        public bool DroToolMode { get; set; } = true;
    }
    private void SaveCoordState()
    {
        try
        {
            // Flattened because the JSON layout here holds a one-dimensional array, not a
            // rectangular one; the loader rebuilds the 5×3 grid with the same cs*3+ax formula.
            var flat = new double[15];
            for (int cs = 0; cs < 5; cs++)
                for (int ax = 0; ax < 3; ax++)
                    flat[cs * 3 + ax] = _workOffsets[cs, ax];

            var state = new CoordState
            {
                PosX = _posX,
                PosY = _posY,
                PosZ = _posZ,
                ActiveCoord = _activeCoordSystem,
                Offsets = flat,
                Homed = new[] { _axisHomed[0], _axisHomed[1], _axisHomed[2] },
                ActiveTool = _activeToolNumber,
                DroToolMode = _droSetsToolOffset,
            };
            // The per-user app folder does not exist on a first run, and WriteAllText would throw
            // without it.
            string dir = Path.GetDirectoryName(CoordStatePath)!;
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            string json = JsonSerializer.Serialize(state);
            // Any IO or serialization error is swallowed below, so a failed save leaves the
            // previous file (or none) in place.
            File.WriteAllText(CoordStatePath, json);
        }
        catch
        {
            // Silent – a failed save is ignored.
        }
    }

    private void LoadCoordState()
    {
        try
        {
            if (!File.Exists(CoordStatePath))
                return;

            string json = File.ReadAllText(CoordStatePath);
            var state = JsonSerializer.Deserialize<CoordState>(json);
            if (state is null)
                return;

            _posX = state.PosX;
            _posY = state.PosY;
            _posZ = state.PosZ;

            // A file with a missing or wrongly sized array keeps every current offset rather than
            // loading part of it.
            if (state.Offsets is { Length: 15 })
            {
                for (int cs = 0; cs < 5; cs++)
                    for (int ax = 0; ax < 3; ax++)
                        _workOffsets[cs, ax] = state.Offsets[cs * 3 + ax];
            }

            // Keep the stored value locally; nothing is sent to the
            // controller at startup.
            // Through the setter, so the G53-G58 buttons and the label show the restored system.
            ActiveCoordSystem = state.ActiveCoord is >= 53 and <= 58
                ? state.ActiveCoord
                : 54;
            // Homing flags are restored only as a complete X/Y/Z set; any other length leaves the
            // axes as they were.
            if (state.Homed is { Length: 3 })
            {
                _axisHomed[0] = state.Homed[0];
                _axisHomed[1] = state.Homed[1];
                _axisHomed[2] = state.Homed[2];
            }

            // A korábban kiválasztott aktív szerszám visszatöltése.
            if (state.ActiveTool > 0)
                ActiveToolNumber = state.ActiveTool;

            // DRO mód visszatöltése.
            _droSetsToolOffset = state.DroToolMode;
            // Restored fields are written directly, bypassing the property setters, so each bound
            // property is raised by hand here.
            OnPropertyChanged(nameof(DroSetsToolOffset));

            // PropertyChanged értesítések a visszatöltött értékekhez.
            OnPropertyChanged(nameof(PosX));
            OnPropertyChanged(nameof(PosY));
            OnPropertyChanged(nameof(PosZ));
            OnPropertyChanged(nameof(DroX));
            OnPropertyChanged(nameof(DroY));
            OnPropertyChanged(nameof(DroZ));
            OnPropertyChanged(nameof(ActiveCoordSystem));
            // Runs after all fields are restored so the readout is computed from the loaded
            // position, offsets and mode together.
            RefreshDro();
        }
        catch
        {
            // Silent – invalid file just means defaults.
        }
    }

    /// <summary>
    /// Diagnosztikai log: fájlba mindig; a UI logba legfeljebb
    /// <paramref name="uiIntervalMs"/> ezredmásodpercenként egyszer.
    /// </summary>
    private void LogRunDiagnostic(string msg, ref long lastUiMs, long uiIntervalMs)
    {
        // Built once so the file line and the on-screen line carry the same second-resolution
        // timestamp.
        string entry = $"[{DateTime.Now:HH:mm:ss}] {msg}";
        try { AsyncFileLogger.Append("cnc_log.txt", entry); } catch { /* fájl hiba ne blokkolja */ }

        long now = Environment.TickCount64;
        // Throttle for the UI only: with an interval of 1000 ms, a burst of 50 messages in one
        // second reaches the file 50 times but the screen once. Read and Exchange are separate
        // steps, so two threads crossing the gap together can both post.
        if (now - Interlocked.Read(ref lastUiMs) < uiIntervalMs)
            return;
        Interlocked.Exchange(ref lastUiMs, now);

        // Background priority keeps diagnostic bursts behind input and rendering work on the UI
        // thread.
        _dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            try
            {
                LogEntries.Add(entry);
                TrimLogEntriesIfNeeded();
            }
            catch { /* UI ne crashelje */ }
        });
    }

    private void TrimLogEntriesIfNeeded()
    {
        // Trims only once the cap is exceeded, then cuts down to 4500 entries in one batch, so the
        // trim does not run on every add. If LogEntriesMaxKeep is 5000, the 5001st entry removes
        // 501 of the oldest lines.
        if (LogEntries.Count > LogEntriesMaxKeep)
        {
            int removeCount = LogEntries.Count - 4500;
            if (removeCount > 0)
                LogEntries.RemoveRangeAtStart(removeCount);
        }
    }

    /// <summary>Informational log entry.</summary>
    public void LogInfo(string msg) => Log(msg);

    private void Log(string msg)
    {
        // Thread-safe: if called from a background thread,
        // marshal to the UI dispatcher before touching the collection.
        string entry = $"[{DateTime.Now:HH:mm:ss}] {msg}";
        // On the UI thread the entry is added synchronously, so it is visible before Log returns;
        // from other threads it is queued and shows up later.
        if (_dispatcher.CheckAccess())
        {
            LogEntries.Add(entry);
            TrimLogEntriesIfNeeded();
        }
        else
        {
            _dispatcher.BeginInvoke(new Action(() =>
            {
                LogEntries.Add(entry);
                TrimLogEntriesIfNeeded();
            }));
        }

        // Append to file: cnc_log.txt
        try
        {
            AsyncFileLogger.Append("cnc_log.txt", entry);
        }
        catch
        {
            // Szándékosan hallgatunk — a logolás sosem crashelhet.
        }
    }

    /// <summary>
    /// Clean shutdown. All background tasks are cancelled, the port is
    /// released, and controllers are disposed.
    /// </summary>
    public void Dispose()
    {
        try { AsyncFileLogger.Append("cnc_log.txt",
            $"[{DateTime.Now:HH:mm:ss.fff}] [Dispose] MainViewModel.Dispose() called (window closing or app exit)"); }
        catch { }
        // Stop the master generator first
        try { _masterGenerator?.Stop(); } catch { }
        // Alkalmazás-élettartam állapot mentése −> induláskor visszatöltjük.
        if (!_suppressStateSaveOnExit)
        {
            try { SaveCoordState(); } catch { }
        }
        try { _posTimer.Stop(); } catch { }
        try { _inputTimer.Stop(); } catch { }
        try { _grblStatusTimer?.Stop(); } catch { }

        // Motion is stopped and timers halted before the cancellation sources, controllers and
        // port are disposed, so nothing still running uses a disposed object.
        try { StopAll("Dispose"); } catch { }

        // Dispose peripheral timers/resources
        try { _masterGenerator?.Dispose(); } catch { }
        try { _spindlePwm?.Dispose(); } catch { }
        try { _spindleStepDriver?.Dispose(); } catch { }
        try { _spindleEncoder?.Dispose(); } catch { }

        // Dispose cancellation sources
        try { _cts?.Dispose(); } catch { }
        try { _jogCts?.Dispose(); } catch { }
        try { _homeCts?.Dispose(); } catch { }

        // Dispose controllers
        try { _grbl?.Dispose(); } catch { }
        try { _stb4100?.Dispose(); } catch { }

        // The port is released last, after both controllers are disposed.
        try { _port.Dispose(); } catch { }
    }
}
