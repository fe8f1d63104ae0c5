/*
 * Each test writes, deletes or corrupts files in the temporary settings folder, then loads them
 * back. This checks round trips, defaults and what happens with unreadable files. Files remain
 * between tests, so tests that need defaults delete their file first.
 */
using System.Text.Json;
using CncController.Models;
using CncController.Services;
using Xunit;

namespace CncController.Tests;

/// <summary>
/// Settings kept under ApplicationData: pin configuration, tool table, macros, quick buttons and
/// post-processor profiles. They share one folder, so they run in one collection.
/// </summary>
[Collection("AppData")]
public class SettingsStoreTests
{
    [Fact]
    public void PinConfigSavesAndLoadsWithDemoStepCeiling()
    {
        // The 100 000 saved here is not what comes back; see the last assert.
        var cfg = new PinConfig { Mode = MachineMode.Lathe, Connection = ConnectionType.Grbl, GrblPort = "/dev/ttyUSB7", MaxStepFrequency = 100_000 };
        cfg.X.StepsPerMm = 123.5;
        cfg.Save();

        var loaded = PinConfig.Load();
        Assert.Equal(MachineMode.Lathe, loaded.Mode);
        Assert.Equal(ConnectionType.Grbl, loaded.Connection);
        Assert.Equal("/dev/ttyUSB7", loaded.GrblPort);
        Assert.Equal(123.5, loaded.X.StepsPerMm);
        // Load returns the demo ceiling rather than the saved 100 000.
        Assert.Equal(DemoMode.MaxStepFrequencyHz, loaded.MaxStepFrequency);

        // A damaged file gives defaults, also capped.
        File.WriteAllText(Path.Combine(TestEnvironment.AppFolder, "pinconfig.json"), "{ not json");
        // Unparseable JSON yields a default config: Mill mode with the same ceiling applied.
        var fallback = PinConfig.Load();
        Assert.Equal(MachineMode.Mill, fallback.Mode);
        Assert.Equal(DemoMode.MaxStepFrequencyHz, fallback.MaxStepFrequency);
    }

    [Fact]
    public void ToolTableOffsetsSurviveSaveAndReload()
    {
        string file = Path.Combine(TestEnvironment.AppFolder, "tooltable.json");
        // Deleting the file makes Load fall back to the default table of tools 1 to 10.
        if (File.Exists(file)) File.Delete(file);
        var table = ToolTable.Load();
        Assert.Equal(Enumerable.Range(1, 10), table.Entries.Select(e => e.Number));

        // GetOrCreate adds tool 12 when it is missing. Later calls return that same instance, so
        // edits to it are saved, and the reloaded table holds 11 tools.
        var t12 = table.GetOrCreate(12);
        t12.OffsetZ = -42.125;
        t12.Radius = 3;
        Assert.Same(t12, table.GetOrCreate(12));
        table.Save();

        var reloaded = ToolTable.Load();
        Assert.Equal(11, reloaded.Entries.Count);
        Assert.Equal(-42.125, reloaded.GetByNumber(12)!.OffsetZ);
        Assert.Equal(3, reloaded.GetByNumber(12)!.Radius);
    }

    [Fact]
    public void MacroDefaultsAreWrittenAndDisabledMacroIsNotReturned()
    {
        string file = Path.Combine(TestEnvironment.AppFolder, "Macros", "macros.json");
        // Deleting the file lets Load create it again from the defaults.
        if (File.Exists(file)) File.Delete(file);
        var mm = new MacroManager();
        mm.Load();
        Assert.True(File.Exists(file));
        Assert.Contains("SPINDLE_OFF", mm.GetMacro(6)!.Script);
        // M600 is listed in Macros but starts disabled, and GetMacro returns null for it until it
        // is enabled.
        Assert.Null(mm.GetMacro(600));

        mm.Macros.Single(m => m.MCode == 600).IsEnabled = true;
        mm.Save();
        var again = new MacroManager();
        again.Load();
        Assert.NotNull(again.GetMacro(600));
    }

    /// <summary>A macro, post-processor or tool table file that does not parse gives the defaults
    /// in memory and stays on disk as the user left it.</summary>
    [Fact]
    public void MalformedFilesGiveDefaultsAndAreNotOverwritten()
    {
        // Writes truncated JSON to a path under AppFolder, creating its folders first, and returns
        // that path.
        string Broken(params string[] path)
        {
            string file = Path.Combine([TestEnvironment.AppFolder, .. path]);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "{ \"broken\": ");
            return file;
        }
        string macros = Broken("Macros", "macros.json"), post = Broken("PostProcessor", "postprocessor.json"), tools = Broken("tooltable.json");

        var mm = new MacroManager();
        mm.Load();
        Assert.NotNull(mm.GetMacro(6));
        var pm = new PostProcessorManager();
        pm.Load();
        Assert.Equal("Maro-alap", pm.Active.Name);
        Assert.Equal(10, ToolTable.Load().Entries.Count);
        // All three damaged files keep their exact broken text after loading.
        Assert.All(new[] { macros, post, tools }, f => Assert.Equal("{ \"broken\": ", File.ReadAllText(f)));
    }

    [Fact]
    public void QuickButtonsKeepTenSlotsPerMachineKind()
    {
        var buttons = QuickButtonStore.Load();
        // No file is deleted first; whatever is loaded, there are always ten slots.
        Assert.Equal(10, buttons.Length);
        buttons[3] = new QuickButton { Name = "Hűtés", Code = "M8" };
        QuickButtonStore.Save(buttons);

        Assert.Equal("M8", QuickButtonStore.Load()[3].Code);
        // The lathe set is stored apart from the mill set. Its slot 3 keeps the default name even
        // after the mill buttons are saved.
        Assert.Equal("Q4", QuickButtonStore.Load(lathe: true)[3].Name);
        // Slots that were not edited keep their defaults; slot 0 is still M3 S1000.
        Assert.Equal("M3 S1000", QuickButtonStore.Load()[0].Code);
    }

    [Fact]
    public void PostProcessorProfilesResolveByMachineKindAndPersist()
    {
        string file = Path.Combine(TestEnvironment.AppFolder, "PostProcessor", "postprocessor.json");
        // With no file, Load starts from the three built-in profiles.
        if (File.Exists(file)) File.Delete(file);
        var pm = new PostProcessorManager();
        pm.Load();
        Assert.Equal(3, pm.Profiles.Count);
        Assert.Equal("Maro-alap", pm.Active.Name);
        // ResolveFor picks a profile by machine kind, separately from Active.
        Assert.Equal("Eszterga-CSS", pm.ResolveFor(isLatheMode: true).Name);
        Assert.Equal("Maro-alap", pm.ResolveFor(isLatheMode: false).Name);

        Assert.True(pm.SetActive("Plazma"));
        // SetActive returns false for a name no profile has.
        Assert.False(pm.SetActive("Nincs ilyen"));
        var copy = pm.AddProfile(new PostProcessor { Name = "Plazma" });
        // A name that is already taken gets " (2)" appended.
        Assert.Equal("Plazma (2)", copy.Name);
        pm.Save();

        var again = new PostProcessorManager();
        again.Load();
        Assert.Equal("Plazma", again.ActiveName);
        // Both the active name and the added fourth profile survive a save and reload.
        Assert.Equal(4, again.Profiles.Count);
    }

    [Fact]
    public void OldSingleProfileFileIsUpgraded()
    {
        string file = Path.Combine(TestEnvironment.AppFolder, "PostProcessor", "postprocessor.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The older format stores a single PostProcessor object. Load takes it as the active
        // profile and rewrites the file in the format keyed by "Profiles".
        File.WriteAllText(file, JsonSerializer.Serialize(new PostProcessor { Name = "Régi", Footer = "M30" }));
        var pm = new PostProcessorManager();
        pm.Load();
        Assert.Equal("Régi", pm.Active.Name);
        Assert.Contains("\"Profiles\"", File.ReadAllText(file));
    }
}
