/*
 * Holds the view model's command handlers: emergency stop, G-code file loading with a recent-files
 * list, settings export and import as a zip, project save, load and merge, a silent session
 * autosave, pre-run GC and JIT warm-up, and spindle control from M3/M4/M5. E-stop state lives in
 * _isEStopActive and _hwEStopActive. In GRBL mode, releasing the E-stop starts a background thread
 * that resets, unlocks, queries offsets and selects G54, and it sends every UI update back through
 * _dispatcher. Project persistence goes through CncProject. Operations and 3D features are
 * exported and imported through optional delegates, each of which is skipped when it is null.
 * Spindle commands pick either a step/dir driver or a plain output with optional PWM, based on
 * _pinConfig.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using CncController.Models;
using CncController.Parsing;

namespace CncController.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Does nothing if the E-stop is already active. StopAll runs before the flag is set and the
    /// outputs are cleared, so motion is halted first and only then are the outputs zeroed.
    /// </summary>
    public void EngageEStop()
    {
        if (_isEStopActive) return;
        StopAll("EngageEStop");
        IsEStopActive = true;
        // In GRBL mode with a live connection this sends a soft reset instead of writing port
        // outputs.
        DisableAllOutputs();
        Log("⚠ E-STOP aktiválva — minden kimenet tiltva");
        StatusText = "E-STOP";
        Services.SoundService.EStopEngaged();
    }

    /// <summary>
    /// Clears the software E-stop. It refuses while the hardware flag is set, and in GRBL mode it
    /// hands the work to the background reset chain instead of clearing the flag here.
    /// </summary>
    public void ReleaseEStopFromKeyboard()
    {
        if (!_isEStopActive) return;
        // The hardware flag blocks release even though the software flag alone could be cleared,
        // so the physical button must be released first.
        if (_hwEStopActive)
        {
            Log("⚠ Hardveres E-Stop aktív! Előbb oldja fel a fizikai E-Stop gombot.");
            return;
        }

        // GRBL mód: szoftveres feloldás Ctrl+X + $X + $# + G54 lánccal
        if (IsGrblMode && _grbl != null && _grbl.IsConnected)
        {
            // _grblResetting stops a second release thread from starting while one is running.
            // IsEStopActive stays true until that thread finishes successfully.
            if (!_grblResetting) GrblEStopRelease();
            return;
        }

        // The non-GRBL path clears the E-stop at once, on the calling thread.
        IsEStopActive = false;
        EStopBlinkOn = true; // Azonnal vissza true-ba
        Log("✅ E-Stop feloldva — gép engedélyezve");
        StatusText = Localization.Loc.Get("Cs_Kesz");
        Services.SoundService.EStopReleased();

        // STB-4100: state-change szekvencia küldése a feloldás után.
        if (IsStb4100Mode && _stb4100 != null && _stb4100.IsConnected)
        {
            // A failure here is only logged. The E-stop stays released either way.
            try { _stb4100.SendStateChangeSequence(); }
            catch (Exception ex) { Log($"[STB4100] State-change szekvencia küldése sikertelen: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Runs on a background thread so the UI is not blocked by the waits, which are up to 2 s for
    /// each of the banner, $X, $# and G54, plus a fixed 300 ms pause. _grblResetting is set before
    /// the thread starts and is cleared on every exit path: no banner, failed unlock, success and
    /// exception.
    /// </summary>
    private void GrblEStopRelease()
    {
        _grblResetting = true;
        StatusText = "GRBL reset...";
        Log("GRBL E-Stop feloldás: Ctrl+X → $X → $# → G54");
        Services.SoundService.EStopReleased();
        var t = new System.Threading.Thread(() =>
        {
            try
            {
                // 1. Soft reset — Ctrl+X (0x18)
                _grbl.SoftReset();
                // This code runs off the dispatcher thread, so every log and property update is
                // queued with BeginInvoke, which does not wait for the UI to run it.
                _dispatcher.BeginInvoke(new System.Action(() => Log("GRBL Ctrl+X elküldve, várakozás bannerre...")));

                // 2. Banner várása a reset után
                bool banner = _grbl.WaitForBanner(2000);
                _dispatcher.BeginInvoke(new System.Action(() =>
                    Log(banner ? "GRBL banner megérkezett" : "⚠ GRBL banner nem érkezett meg 5s-en belül")));
                // Without the banner the chain stops here and the machine stays in E-stop.
                if (!banner)
                {
                    _grblResetting = false;
                    _dispatcher.BeginInvoke(new System.Func<string>(() => StatusText = Localization.Loc.Get("Cs_ESTOPGRBLNemValaszol")));
                    return;
                }

                // The counters are reset after the banner, after the $X reply and after the $#
                // reply, so each following SendLine starts from zero.
                _grbl.ResetCounters();

                // 3. Unlock ($X) — törli az alarm állapotot
                bool unlocked = _grbl.SendLine("$X", 2000);
                _dispatcher.BeginInvoke(new System.Action(() =>
                    Log(unlocked ? "GRBL unlock ($X) OK" : "⚠ GRBL unlock hiba: " + _grbl.LastError)));

                // A failed unlock stops the chain. IsEStopActive stays true and the status shows
                // that the unlock failed.
                if (!unlocked)
                {
                    _grblResetting = false;
                    _dispatcher.BeginInvoke(new System.Func<string>(() => StatusText = "E-STOP (unlock sikertelen)"));
                    return;
                }

                _grbl.ResetCounters();

                // 4. $# — lekérdezi a koordináta rendszereket
                bool coordOk = _grbl.SendLine("$#", 2000);
                // A failed $# query is only logged, and the chain still goes on to G54.
                _dispatcher.BeginInvoke(new System.Action(() =>
                    Log(coordOk ? "GRBL koordináta rendszerek szinkronizálva ($#)" : "⚠ GRBL $# lekérdezés hiba")));

                // 5. Rövid várakozás, majd számlálók nullázása
                System.Threading.Thread.Sleep(300);
                // The counters are reset again after the 300 ms pause, just before G54 is sent.
                _grbl.ResetCounters();

                // 6. G54 munkakoordináta visszaállítása (az eredményt nem ellenőrizzük)
                _grbl.SendLine("G54", 2000);

                // The final state change runs on the UI thread. It clears both flags, records
                // coordinate system 54 and calls InvalidateRequerySuggested so WPF re-evaluates
                // command CanExecute, letting controls that depend on E-stop state update.
                _dispatcher.BeginInvoke(new System.Action(() =>
                {
                    _grblResetting = false;
                    IsEStopActive = false;
                    EStopBlinkOn = true;
                    ActiveCoordSystem = 54; // G54 elküldve
                    Log("✅ GRBL E-Stop feloldva — G54 aktív");
                    StatusText = Localization.Loc.Get("Cs_KeszGRBL");
                    System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                }));
            }
            catch (Exception ex)
            {
                // On an exception the flag is cleared directly on the worker thread, and only the
                // log and status updates are queued to the UI.
                _grblResetting = false;
                _dispatcher.BeginInvoke(new System.Action(()  =>
                {
                    Log("GRBL E-Stop feloldás hiba: " + ex.Message);
                    StatusText = "E-STOP (hiba)";
                }));
            }
        })
        { IsBackground = true, Name = "GRBL_EStopRelease" };
        // IsBackground means this thread will not keep the process alive at shutdown.
        t.Start();
    }

    /// <summary>
    /// Unlike EngageEStop, this sets _hwEStopActive even when the software E-stop is already
    /// active, and that flag makes ReleaseEStopFromKeyboard refuse to release. No sound is played
    /// on this path.
    /// </summary>
    private void ActivateHardwareEStop()
    {
        if (!_isEStopActive)
        {
            StopAll("ActivateHardwareEStop");
            IsEStopActive = true;
            DisableAllOutputs();
            Log("⚠ HARDVERES E-STOP — minden kimenet tiltva!");
            StatusText = "E-STOP (HW)";
        }
        _hwEStopActive = true;
    }

    /// <summary>
    /// Called by both engage paths after IsEStopActive has been set.
    /// </summary>
    private void DisableAllOutputs()
    {
        // GRBL módban a soft-reset tiszta állapotot ad, a portkimeneteket nem kell írni.
        if (IsGrblMode && _grbl != null && _grbl.IsConnected)
        {
            _grbl.SoftReset();
            return;
        }
        // Without a GRBL connection, zero is written to both the data and control outputs of the
        // port.
        _port.Write(0);
        _port.WriteControl(0);
    }

    /// <summary>
    /// Stops motion, resets progress to segment 0 and 0 %, and sets the G-code line to -1 so no
    /// line is highlighted. The start point is taken from the current position.
    /// </summary>
    private void Rewind()
    {
        StopAll("Rewind");
        CurrentSegment = 0;
        ProgressPercent = 0;
        CurrentGcodeLine = -1;
        // Start pozíció = aktuális pozíció
        StartX = PosX;
        StartY = PosY;
        StartZ = PosZ;
        ParseGcode();
        StatusText = Localization.Loc.Get("Cs_VisszatekerveStartAktualisPoziciobol");
        Log("⏮ Visszatekerés az elejére");
    }

    /// <summary>
    /// Only the displayed position and progress are zeroed. Motion is not stopped, and neither the
    /// Start values nor the port are touched.
    /// </summary>
    private void ResetPosition()
    {
        PosX = 0;
        PosY = 0;
        PosZ = 0;
        CurrentSegment = 0;
        ProgressPercent = 0;
        StatusText = "Pozíció nullázva";
        Log("Pozíció nullázva");
    }

    private void LoadFile()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "G-code (*.nc;*.gcode;*.ngc;*.tap)|*.nc;*.gcode;*.ngc;*.tap|Minden (*.*)|*.*",
        };
        // Cancelling the dialog leaves everything unchanged.
        if (dlg.ShowDialog() == true)
            LoadFileFromPath(dlg.FileName);
    }

    /// <summary>
    /// Zips the whole AppConfigDir. The default file name carries a yyyyMMdd_HHmm timestamp.
    /// </summary>
    private void ExportConfig()
    {
        var sfd = new Microsoft.Win32.SaveFileDialog
        {
            Filter = Localization.Loc.Get("Cs_CNCBeallitasCsomagCncsetzipcncsetzip"),
            FileName = $"CncController_beallitasok_{DateTime.Now:yyyyMMdd_HHmm}.cncset.zip",
            Title = Localization.Loc.Get("Cs_BeallitasokExportalasa"),
        };
        if (sfd.ShowDialog() != true) return;
        try
        {
            if (!System.IO.Directory.Exists(AppConfigDir))
            {
                // A missing settings folder only logs a message. The chosen target file has not
                // been touched at this point.
                Log("⚠ Nincs mit exportálni (beállítás mappa nem létezik)"); return;
            }
            // An existing target is deleted first because ZipFile.CreateFromDirectory throws if
            // the destination file already exists.
            if (System.IO.File.Exists(sfd.FileName)) System.IO.File.Delete(sfd.FileName);
            System.IO.Compression.ZipFile.CreateFromDirectory(AppConfigDir, sfd.FileName);
            Log("Beállítások exportálva: " + Path.GetFileName(sfd.FileName));
            StatusText = Localization.Loc.Get("Cs_BeallitasokExportalva");
        }
        catch (Exception ex) { Log("Export hiba: " + ex.Message); }
    }

    /// <summary>
    /// Asks twice before it changes anything: once to pick the package, then to confirm the
    /// overwrite. The package is extracted to a unique GUID-named temp folder and only then copied
    /// into AppConfigDir.
    /// </summary>
    private void ImportConfig()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Localization.Loc.Get("Cs_CNCBeallitasCsomagCncsetzipzipcncsetzipz"),
            Title = Localization.Loc.Get("Cs_BeallitasokImportalasa"),
        };
        if (dlg.ShowDialog() != true) return;
        var res = System.Windows.MessageBox.Show(
            Localization.Loc.Get("Cs_AzImportFelulirjaAJelenlegi"),
            Localization.Loc.Get("Cs_BeallitasokImportalasa"),
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
        if (res != System.Windows.MessageBoxResult.Yes) return;

        // Extract ideiglenes mappába + ellenőrzés, csak utána másolunk át. Így sérült zip
        // esetén nem marad félkész AppConfig — a meglévő mappa változatlan marad.
        string tempDir = Path.Combine(Path.GetTempPath(), "CncConfigImport_" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(tempDir);     // an empty package extracts no folder
            System.IO.Compression.ZipFile.ExtractToDirectory(dlg.FileName, tempDir);
            // Ellenőrzés: legyen legalább 1 fájl a kicsomagolt mappában
            var files = Directory.GetFiles(tempDir, "*", SearchOption.AllDirectories);
            // An empty package throws here. The catch shows an error and AppConfigDir is left as
            // it was.
            if (files.Length == 0)
                throw new InvalidDataException(Localization.Loc.Get("Cs_ACsomagUresNemErvenyes"));

            // Másolás a valós AppConfig mappába fájlonként
            Directory.CreateDirectory(AppConfigDir);
            int imported = 0;
            foreach (var srcFile in files)
            {
                // The relative path keeps the subfolder layout, so temp\sub\a.json becomes
                // AppConfigDir\sub\a.json. Files with the same name are overwritten, and files in
                // AppConfigDir that are not in the package are kept.
                var rel = Path.GetRelativePath(tempDir, srcFile);
                var dst = Path.Combine(AppConfigDir, rel);
                var dstDir = Path.GetDirectoryName(dst);
                if (!string.IsNullOrEmpty(dstDir)) Directory.CreateDirectory(dstDir);
                File.Copy(srcFile, dst, true);
                imported++;
                Log("  importálva: " + rel);
            }
            Log($"Beállítások importálva: {Path.GetFileName(dlg.FileName)} ({imported} fájl)");

            // A shutdown-kori SaveState nem írhatja felül a frissen importált tartalmat.
            _suppressStateSaveOnExit = true;
            // Újraindítást kínálunk a felhasználónak.
            var res2 = System.Windows.MessageBox.Show(
                Localization.Loc.Format("Cs_BeallitasokImportalvaFajlnnAzErvenybeLep", imported),
                Localization.Loc.Get("Cs_ImportKesz"),
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);
            // Yes restarts the app: a new process is launched and this one shuts down. No keeps
            // the imported files for the next start.
            if (res2 == System.Windows.MessageBoxResult.Yes)
            {
                // ProcessPath is preferred, and the entry assembly's Location is the fallback when
                // it is null.
                var appPath = Environment.ProcessPath
                               ?? System.Reflection.Assembly.GetEntryAssembly()!.Location;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = appPath,
                    UseShellExecute = true,
                });
                // Az új példány tölt be mindent.
                System.Windows.Application.Current.Shutdown();
            }
        }
        catch (Exception ex)
        {
            // Any failure in extracting, checking or copying ends up here. It is logged and shown
            // in a box, and the finally block still removes the temp folder.
            Log("Import hiba: " + ex.Message);
            System.Windows.MessageBox.Show(
                Localization.Loc.Format("Cs_ABeallitasokImportalasaNemSikerultnn", ex.Message),
                "Import hiba",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            // Ideiglenes mappa törlés — nem blokkol, ha valami mégsem fér hozzá
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Reads the whole file into memory and shows it as GcodeText. If ReadAllText throws, no field
    /// is changed and the error is only logged.
    /// </summary>
    private void LoadFileFromPath(string path)
    {
        try
        {
            _currentGcodeFileText = System.IO.File.ReadAllText(path);
            _currentGcodeFilePath = path;
            GcodeText = _currentGcodeFileText;
            LoadedFileName = System.IO.Path.GetFileName(path);
            // Program könyvtár a subroutine-hivatkozásokhoz.
            CncController.Parsing.SubroutineExpander.ProgramDirectory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
            Log("Fájl: " + System.IO.Path.GetFileName(path));
            // The recent list stores the full path, not the path as given.
            AddRecentFile(path);
        }
        catch (Exception ex) { Log("Hiba: " + ex.Message); }
    }

    /// <summary>
    /// Null or empty input is ignored. A file that no longer exists is removed from the list, and
    /// the list is saved again before returning.
    /// </summary>
    private void OpenRecentFile(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        if (!System.IO.File.Exists(path))
        {
            Log("⚠ Fájl nem található: " + path);
            StatusText = Localization.Loc.Get("Cs_FajlNemTalalhato");
            _recentFiles.Remove(path);
            SaveRecentFiles();
            return;
        }
        LoadFileFromPath(path);
    }

    /// <summary>
    /// Moves the path to the front and caps the list. For example, adding B to [A,B,C] gives
    /// [B,A,C], and entries past MaxRecentFiles are dropped from the end. The list is saved after
    /// every change.
    /// </summary>
    private void AddRecentFile(string path)
    {
        var fullPath = System.IO.Path.GetFullPath(path);
        _recentFiles.Remove(fullPath);
        _recentFiles.Insert(0, fullPath);
        while (_recentFiles.Count > MaxRecentFiles) _recentFiles.RemoveAt(_recentFiles.Count - 1);
        SaveRecentFiles();
    }

    /// <summary>
    /// Writes the list as a JSON string array. Any I/O or serialization failure is silently
    /// ignored.
    /// </summary>
    private void SaveRecentFiles()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RecentFilesPath)!);
            File.WriteAllText(RecentFilesPath, JsonSerializer.Serialize(_recentFiles.ToList()));
        }
        catch { }
    }

    /// <summary>
    /// Keeps at most the first 10 entries and replaces the collection instance. A missing or
    /// unreadable file leaves the current list as it is.
    /// </summary>
    private void LoadRecentFiles()
    {
        try
        {
            if (File.Exists(RecentFilesPath))
            {
                var list = JsonSerializer.Deserialize<System.Collections.Generic.List<string>>(File.ReadAllText(RecentFilesPath));
                if (list != null) _recentFiles = new ObservableCollection<string>(list.Take(10));
            }
        }
        catch { }
    }

    /// <summary>
    /// Streaming módban az eredeti forrás fájl teljes elérési útja — mentéskor ezt másoljuk
    /// (ha létezik), nem a GcodeText-et. <c>null</c> → klasszikus mód, GcodeText-en keresztül mentünk.
    /// </summary>
    public string? StreamedGcodeFilePath { get; set; }

    /// <summary>
    /// Only logs a message and shows an information box. No file is written.
    /// </summary>
    private void SaveFile()
    {
        Log("Demo verzió: a G-kód mentése nem elérhető. (Projekt mentés engedélyezett.)");
        System.Windows.MessageBox.Show(
            Localization.Loc.Get("Cs_ADemoVerziobanAGkod"),
            "OBVALOR Demo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// If the streamed source file exists, it is copied to the target. Otherwise GcodeText is
    /// written.
    /// </summary>
    private void WriteGcodeTo(string target)
    {
        // Streaming esetén az eredeti forrásfájlt másoljuk, ha létezik;
        // egyébként a GcodeText tartalmát írjuk ki.
        if (!string.IsNullOrEmpty(StreamedGcodeFilePath)
            && System.IO.File.Exists(StreamedGcodeFilePath))
        {
            // Ha ugyanarra az útvonalra mentünk, a másolás elmarad. Egyébként normál Copy.
            if (!string.Equals(System.IO.Path.GetFullPath(StreamedGcodeFilePath),
                               System.IO.Path.GetFullPath(target),
                               StringComparison.OrdinalIgnoreCase))
            {
                System.IO.File.Copy(StreamedGcodeFilePath, target, overwrite: true);
            }
            return;
        }
        // Also the fallback when StreamedGcodeFilePath is set but the file no longer exists.
        System.IO.File.WriteAllText(target, GcodeText);
    }

    /// <summary>
    /// Only logs a message. Nothing is written.
    /// </summary>
    private void SaveFileAs()
    {
        Log("Demo verzió: a G-kód mentése nem elérhető.");
    }

    /// <summary>
    /// The first save asks for a path. Later saves go straight to the remembered
    /// _currentProjectPath.
    /// </summary>
    private void SaveProject()
    {
        if (!string.IsNullOrEmpty(_currentProjectPath))
            SaveProjectToPath(_currentProjectPath);
        else
            SaveProjectAs();
    }

    private void SaveProjectAs()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "OBVALOR Projekt (*.dcncdp)|*.dcncdp",
            DefaultExt = ".dcncdp",
            Title = Localization.Loc.Get("Cs_ProjektMentes"),
        };
        // Suggests the current project's base name with the .dcncdp extension.
        if (!string.IsNullOrEmpty(_currentProjectPath))
            dlg.FileName = System.IO.Path.GetFileNameWithoutExtension(_currentProjectPath) + ".dcncdp";
        if (dlg.ShowDialog() != true) return;
        SaveProjectToPath(dlg.FileName);
    }

    /// <summary>
    /// Builds a snapshot from the CAD state and the G-code. Lathe or mill operations are exported
    /// by mode, each only if its delegate is set, and the rotary operation only in mill mode.
    /// </summary>
    private void SaveProjectToPath(string path)
    {
        try
        {
            var project = CncProject.FromState(Cad.Entities, GcodeText, IsLatheMode, _isDiameterMode, Cad.Layers, Cad.ActiveLayerName);
            if (IsLatheMode && ExportLatheOps != null)
                project.LatheOperations = ExportLatheOps.Invoke();
            else if (!IsLatheMode && ExportMillOps != null)
                project.MillOperations = ExportMillOps.Invoke();
            if (!IsLatheMode) project.RotaryOperation = ExportRotaryOp?.Invoke();
            // Aktív post-processor nevének mentése — load-nál visszaállítjuk.
            project.PostProcessorName = Models.PostProcessorManager.Current?.ActiveName ?? string.Empty;
            // 3D feature-ök mentése a projektbe
            try { ExportFeatures3D?.Invoke(project); }
            catch (Exception ex) { Log("3D feature-fa mentés hiba: " + ex.Message); }
            // CAM nézet pillanatkép (PNG base64-ben a projektbe) + külön fájl a mappába
            try
            {
                // A null or empty thumbnail is skipped. Otherwise it is embedded as base64 and
                // also written beside the project, so part.dcncdp gets part.png. Thumbnail errors
                // are silently ignored.
                var png = CaptureCamThumbnail?.Invoke();
                if (png != null && png.Length > 0)
                {
                    project.ThumbnailPng = Convert.ToBase64String(png);
                    System.IO.File.WriteAllBytes(System.IO.Path.ChangeExtension(path, ".png"), png);
                }
            }
            catch { }
            project.Save(path);
            // The path and name are remembered only after project.Save succeeds. If it throws, the
            // previous project path is kept.
            _currentProjectPath = path;
            LoadedProjectName = System.IO.Path.GetFileNameWithoutExtension(path);
            Log("Projekt mentve: " + Path.GetFileName(path));
        }
        catch (Exception ex) { Log("Projekt mentés hiba: " + ex.Message); }
    }

    /// <summary>Auto-mentés / utolsó munkamenet helye (%APPDATA%\CncController).</summary>
    private static string AutoSessionPath =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CncController", "last_session.dcncdp");

    /// <summary>Csendes auto-mentés az utolsó munkamenetbe.</summary>
    public void SaveAutoSession()
    {
        // Same snapshot as SaveProjectToPath, but with no thumbnail and no log. It goes to a fixed
        // file under ApplicationData, and every failure is swallowed.
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(AutoSessionPath)!);
            var project = CncProject.FromState(Cad.Entities, GcodeText, IsLatheMode, _isDiameterMode, Cad.Layers, Cad.ActiveLayerName);
            if (IsLatheMode && ExportLatheOps != null)
                project.LatheOperations = ExportLatheOps.Invoke();
            else if (!IsLatheMode && ExportMillOps != null)
                project.MillOperations = ExportMillOps.Invoke();
            if (!IsLatheMode) project.RotaryOperation = ExportRotaryOp?.Invoke();
            project.PostProcessorName = Models.PostProcessorManager.Current?.ActiveName ?? string.Empty;
            try { ExportFeatures3D?.Invoke(project); } catch { }
            project.Save(AutoSessionPath);
        }
        catch { /* az auto-mentés hibáját csendben elnyeljük */ }
    }

    /// <summary>Induláskor: az utolsó munkamenet visszatöltése (ha van).</summary>
    public void LoadAutoSession()
    {
        // Restores the autosaved session. Having no file is not an error; loading failures are
        // logged.
        try
        {
            if (!System.IO.File.Exists(AutoSessionPath)) return;
            var proj = CncProject.Load(AutoSessionPath);
            IsLatheMode = proj.IsLatheMode;
            IsDiameterMode = proj.IsDiameterMode;
            // The post-processor is switched only if a profile with exactly that name exists
            // (ordinal, case-sensitive comparison) and SetActive returns true. Otherwise the
            // current one stays active.
            if (!string.IsNullOrWhiteSpace(proj.PostProcessorName)
                && Models.PostProcessorManager.Current != null
                && Models.PostProcessorManager.Current!.Profiles.Any(p => string.Equals(p.Name, proj.PostProcessorName, StringComparison.Ordinal))
                && Models.PostProcessorManager.Current!.SetActive(proj.PostProcessorName))
            {
                ActivePostProcessorChanged?.Invoke();
            }
            GcodeText = proj.GcodeText;

            // Replaces the entities rather than merging. Clear runs before BeginLoadEntities, and
            // the additions are bracketed by BeginLoadEntities and EndLoadEntities.
            Cad.Entities.Clear();
            Cad.BeginLoadEntities();
            foreach (var e in proj.ToEntities()) Cad.Entities.Add(e);
            Cad.EndLoadEntities();
            // resetClones: true resets clone state with the layers, unlike the merge in
            // ImportProject.
            Cad.ApplyLayers(proj.Layers.Select(l => l.ToLayer()), resetClones: true);
            Cad.RestoreActiveLayer(proj.ActiveLayer);
            if (proj.LatheOperations.Count > 0) ImportLatheOps?.Invoke(proj.LatheOperations);
            if (proj.MillOperations.Count > 0) ImportMillOps?.Invoke(proj.MillOperations);
            if (proj.RotaryOperation != null) ImportRotaryOp?.Invoke(proj.RotaryOperation);
            // A null directory is passed here, while LoadProject passes the project file's folder.
            ImportFeatures3D?.Invoke(proj, null);
            // Increasing RenderVersion and raising PropertyChanged for Cad makes bindings that
            // depend on the CAD model refresh.
            Cad.RenderVersion++;
            OnPropertyChanged(nameof(Cad));
            Log($"Utolsó munkamenet visszatöltve ({Cad.Entities.Count} elem)");
        }
        catch (Exception ex) { Log("Munkamenet visszatöltés hiba: " + ex.Message); }
    }

    /// <summary>
    /// Replaces the open project, including its mode, post-processor, G-code, entities, layers,
    /// operations and 3D features. Older .cncproj files are accepted alongside .dcncdp.
    /// </summary>
    private void LoadProject()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "OBVALOR Projekt (*.dcncdp;*.cncproj)|*.dcncdp;*.cncproj|Minden (*.*)|*.*",
            Title = Localization.Loc.Get("Cs_ProjektBetoltes"),
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var proj = CncProject.Load(dlg.FileName);
            // The path and name are set as soon as the file loads, before its content is applied.
            _currentProjectPath = dlg.FileName;
            LoadedProjectName = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);

            IsLatheMode = proj.IsLatheMode;
            IsDiameterMode = proj.IsDiameterMode;

            // A projektben mentett post-processzor visszaállítása, ha létezik ilyen profil.
            if (!string.IsNullOrWhiteSpace(proj.PostProcessorName)
                && Models.PostProcessorManager.Current != null
                && Models.PostProcessorManager.Current!.Profiles.Any(p => string.Equals(p.Name, proj.PostProcessorName, StringComparison.Ordinal)))
            {
                if (Models.PostProcessorManager.Current!.SetActive(proj.PostProcessorName))
                    ActivePostProcessorChanged?.Invoke();
            }

            GcodeText = proj.GcodeText;

            // CAD entitások betöltése — a mostani Entities-t felülírjuk (nem merge)
            Cad.Entities.Clear();
            Cad.BeginLoadEntities();
            foreach (var e in proj.ToEntities())
                Cad.Entities.Add(e);
            Cad.EndLoadEntities();

            // Rétegek (+ klón-állapot) és aktív réteg visszaállítása
            Cad.ApplyLayers(proj.Layers.Select(l => l.ToLayer()), resetClones: true);
            Cad.RestoreActiveLayer(proj.ActiveLayer);

            // Műveletek visszatöltése
            if (proj.LatheOperations.Count > 0)
                ImportLatheOps?.Invoke(proj.LatheOperations);
            if (proj.MillOperations.Count > 0)
                ImportMillOps?.Invoke(proj.MillOperations);
            if (proj.RotaryOperation != null)
                ImportRotaryOp?.Invoke(proj.RotaryOperation);

            // 3D feature-ök visszaállítása
            ImportFeatures3D?.Invoke(proj, System.IO.Path.GetDirectoryName(dlg.FileName));

            Cad.RenderVersion++;
            OnPropertyChanged(nameof(Cad));
            Log($"Projekt betöltve: {System.IO.Path.GetFileName(dlg.FileName)} ({Cad.Entities.Count} elem)");
        }
        catch (Exception ex) { Log("Projekt betöltés hiba: " + ex.Message); }
    }

    /// <summary>
    /// Adds a project to the open one instead of replacing it. Only entities, layers and mill or
    /// lathe operations are merged. Mode, post-processor, G-code, the rotary operation, 3D features
    /// and the current project path are left as they are.
    /// </summary>
    private void ImportProject()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "OBVALOR Projekt (*.dcncdp;*.cncproj)|*.dcncdp;*.cncproj|Minden (*.*)|*.*",
            Title = Localization.Loc.Get("Cs_ProjektImportalasHozzaadasAMegnyitotthoz"),
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var proj = CncProject.Load(dlg.FileName);
            var entities = proj.ToEntities();

            // The undo point is pushed before any entity is added, and the old selection is
            // cleared so that only the imported entities end up selected.
            Cad.PushUndo();
            Cad.ClearSelection();

            // Behelyezés anélkül, hogy cserélné a meglévő tartalmat
            foreach (var e in entities)
            {
                Cad.Entities.Add(e);
                e.IsSelected = true;
                Cad.Selection.Add(e);
            }
            // resetClones: false keeps the existing clone state while applying the imported
            // layers.
            Cad.ApplyLayers(proj.Layers.Select(l => l.ToLayer()), resetClones: false);

            // Műveletek bemergelése (nem felülírás)
            if (proj.LatheOperations.Count > 0)
                ImportLatheOpsMerge?.Invoke(proj.LatheOperations);
            if (proj.MillOperations.Count > 0)
                ImportMillOpsMerge?.Invoke(proj.MillOperations);

            Cad.RenderVersion++;
            OnPropertyChanged(nameof(Cad));
            // The logged operation count is the sum of the imported mill and lathe operations.
            Log($"Projekt importálva: {System.IO.Path.GetFileName(dlg.FileName)} (+{entities.Count} elem, +{proj.MillOperations.Count + proj.LatheOperations.Count} művelet)");
        }
        catch (Exception ex) { Log("Projekt import hiba: " + ex.Message); }
    }

    /// <summary>Indulás előtti GC: teljes, blokkoló, LOH-kompaktáló gyűjtés, vagy
    /// <paramref name="allowFullCompact"/> = false esetén csak egy gen0 gyűjtés.</summary>
    private void ForceGcBeforeRun(bool allowFullCompact = true)
    {
        try
        {
            // The spindle state is read before the NoGcActive check. Either condition makes the
            // method return without collecting.
            var spindleActive = _spindleStepDriver is { IsRunning: true };
            if (_masterGenerator?.NoGcActive == true) return;

            // Step közben SOHA blokkoló collect — elveszett impulzus kockázata.
            if (spindleActive) return;

            // Teljes kompaktálás helyett csak gen0 gyűjtés, ha nem engedélyezett.
            if (!allowFullCompact)
            {
                // Collects generation 0 only, non-blocking and in Optimized mode, so the runtime
                // may skip it.
                GC.Collect(0, GCCollectionMode.Optimized, false);
                return;
            }

            // CompactOnce applies to the next blocking full collection, after which the setting
            // goes back to Default.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
                System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            // Második kör — a finalize-olt objektumok immár felszabadíthatók.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            Log("[GC] Pre-run full compact done");
        }
        catch (Exception ex)
        {
            // Even a failure while logging is swallowed, so this method never throws.
            try { Log("[GC] Pre-run hiba: " + ex.Message); } catch { }
        }
    }

    /// <summary>
    /// Runs once per instance. The flag is set before the work starts, so a failure does not lead
    /// to another attempt.
    /// </summary>
    private void WarmUpHotPathJit()
    {
        if (_hotPathWarmedUp) return;
        _hotPathWarmedUp = true;

        try
        {
            // Csak a core step/motion/port típusok metódusait fordítjuk elő.
            var hotTypes = new[]
            {
                typeof(Motion.StepGenerator),
                typeof(Hardware.MasterStepGenerator),
                typeof(Motion.LookAheadPlanner),
                typeof(Hardware.LptPort),
            };
            int count = 0;
            foreach (var t in hotTypes)
            {
                // DeclaredOnly leaves out inherited methods. GetMethods returns no constructors,
                // so constructors are not prepared.
                foreach (var m in t.GetMethods(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.DeclaredOnly))
                {
                    // Abstract methods have no body, and open generic methods cannot be prepared
                    // without type arguments, so both are skipped.
                    if (m.IsAbstract || m.ContainsGenericParameters) continue;
                    try
                    {
                        // PrepareMethod forces JIT compilation now. The count includes only
                        // methods that compiled without an exception.
                        System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(m.MethodHandle);
                        count++;
                    }
                    catch { /* nem előfordítható metódus — kihagyjuk */ }
                }
            }
            Log($"[Warmup] JIT precompile: {count} metodus");
        }
        catch (Exception ex)
        {
            try { Log("[Warmup] hiba: " + ex.Message); } catch { }
        }
    }

    /// <summary>
    /// G-kód M3/M4/M5 + S&lt;rpm&gt; parancs feldolgozása. Step/Dir orsó-konfigurációnál a
    /// SpindleStepDriver-t vezérli, egyébként az orsó-kimenetet és (ha engedélyezett) a PWM-et.
    /// </summary>
    private void ApplySpindleActionFromGcode(bool on, bool cw, double rpm)
    {
        // Bekapcsoláskor egy esetleg futó index-homing megszakítása.
        if (on) CancelSpindleIndexHomingIfActive();
        // Any on command first cancels an index-homing run that may be in progress. The step/dir
        // branch is used only when it is enabled and the step pin is 0 or greater.
        if (_pinConfig.SpindleStepDirEnabled && _pinConfig.SpindleStepPin >= 0)
        {
            if (on)
            {
                // Without an S word the last set RPM is used. A setpoint of 0 or less leaves the
                // driver alone, but the encoder is still started.
                double setpoint = rpm > 0 ? rpm : _spindleSetRpm;
                if (setpoint > 0)
                {
                    // A commandolt RPM-et az orsó-override százalékkal módosítjuk.
                    double overrideRpm = setpoint * _spindleOverride / 100.0;
                    // The override is a percentage, so S1000 at 80 % gives 800. CW keeps the sign
                    // and CCW negates it, giving -800.
                    double signed = cw ? overrideRpm : -overrideRpm;
                    // The driver is created on first use. A running driver gets its speed changed,
                    // and a stopped one is started.
                    if (_spindleStepDriver == null)
                        _spindleStepDriver = new Hardware.SpindleStepDriver(_port, _masterGenerator, _pinConfig);
                    if (_spindleStepDriver.IsRunning) _spindleStepDriver.SetRpm(signed);
                    else _spindleStepDriver.Start(signed);
                    // Forgás közben az index-pozíció már nem érvényes.
                    _spindleIndexHomed = false;
                }
                // SpindleEncoder indítása, ha van encoder-bit konfigurálva, és átadása a StepGenerator-nak.
                if (_spindleEncoder == null && _pinConfig.SpindleEncoderBit >= 0)
                    _spindleEncoder = new Hardware.SpindleEncoder(_port, _pinConfig);
                // The encoder starts only if it was created, which requires SpindleEncoderBit to
                // be 0 or greater. Then it is attached to the step generator, and that reference
                // may be null.
                if (_spindleEncoder is { IsRunning: false }) _spindleEncoder.Start();
                if (_stepGenerator != null) _stepGenerator.Encoder = _spindleEncoder;
            }
            else
            {
                // A drivert csak akkor állítjuk meg, ha nem fut index-homing szál.
                var homingThread = _spindleHomingThread;
                // While a homing thread is alive the driver is left running, because that thread
                // is still using it.
                if (!(homingThread?.IsAlive ?? false))
                {
                    if (_spindleStepDriver is { IsRunning: true }) _spindleStepDriver.Stop();
                }
                // M5: encoder-bit esetén index-homing és C-tengely módba lépés.
                if (_pinConfig.SpindleEncoderBit >= 0)
                {
                    // With an encoder bit configured, M5 homes to the index and enters C-axis mode
                    // even when the driver was not stopped.
                    HomeSpindleToIndexAndEnterCAxis();
                }
            }
        }
        else
        {
            // Without step/dir, the plain spindle output is switched on or off before any speed
            // handling.
            _port.SetSpindle(on);
            if (on)
            {
                // Without an S word the configured maximum is used. For example, a maximum of
                // 24000 at 50 % override gives 12000.
                double targetRpm = rpm > 0 ? rpm : _pinConfig.SpindleMaxRpm;
                var overrideRpm = targetRpm * _spindleOverride / 100.0;
                // PWM is written only if it is enabled and PwmSafeDuringStepping is true.
                // Otherwise only the on/off output takes effect.
                if (_pinConfig.SpindlePwmEnabled && PwmSafeDuringStepping)
                {
                    if (_spindlePwm == null)
                        _spindlePwm = new Hardware.SpindlePwm(_port, _pinConfig);
                    _spindlePwm.SetRpm(overrideRpm);
                }
                // SpindleEncoder indítása, ha van encoder-bit konfigurálva, és átadása a StepGenerator-nak.
                if (_spindleEncoder == null && _pinConfig.SpindleEncoderBit >= 0)
                    _spindleEncoder = new Hardware.SpindleEncoder(_port, _pinConfig);
                if (_spindleEncoder is { IsRunning: false }) _spindleEncoder.Start();
                if (_stepGenerator != null) _stepGenerator.Encoder = _spindleEncoder;
            }
            else if (PwmSafeDuringStepping)
            {
                // Turning off stops PWM only if PwmSafeDuringStepping is true. The encoder is not
                // stopped on this path.
                _spindlePwm?.Stop();
            }
        }
    }
}
