/*
 * Holds the user-interface text for two languages as two key-to-text tables: Hu for Hungarian and
 * En for English, both keyed by strings such as Main_Start. The field initializers below fill both
 * tables with the main-window entries. The static constructor then calls six further methods of
 * the same partial class in a fixed order. C# runs static field initializers before the static
 * constructor body, so both tables already hold these entries when those calls begin. The whole
 * sequence runs once, before the first use of any static member of Strings.
 */
using System.Collections.Generic;

namespace CncController.Localization;

/// <summary>
/// Egyszerű fordítás-tároló: kulcsonként HU és EN szöveg.
/// </summary>
public static partial class Strings
{
    /// <summary>
    /// Hungarian table. Each entry is set with the indexer form of a collection initializer, so a
    /// repeated key silently keeps the later value instead of throwing as Add would. Keys use the
    /// default string comparer, which is ordinal and case-sensitive, so Main_Start and main_start
    /// would be different keys. readonly fixes only the field's reference; the dictionary's
    /// contents can still be changed after initialization.
    /// </summary>
    public static readonly Dictionary<string, string> Hu = new()
    {
        ["Main_EStopTip"] = "E-Stop: kattints az aktiváláshoz/feloldáshoz (billentyűzettel nem kapcsolható; Esc csak felold)",
        ["Main_Start"] = "▶ Start",
        ["Main_Pause"] = "⏸ Szünet",
        ["Main_Stop"] = "⏹ Stop",
        ["Main_RewindTip"] = "Visszatekerés az elejére",
        ["Main_SettingsTip"] = "Beállítások",
        ["Main_ToolTableTip"] = "Szerszám tábla (G43/G49)",
        ["Main_OpenGcodeTip"] = "G-code megnyitás",
        ["Main_SaveGcodeTip"] = "G-code mentés",
        ["Main_LoadProjectTip"] = "Projekt betöltés (.cncproj)",
        ["Main_SaveProjectTip"] = "Projekt mentés (.cncproj)",
        ["Main_LangHu"] = "Magyar",
        ["Main_LangEn"] = "Angol (English)",
        ["Main_AllHome"] = "🏠 ALL HOME",
        ["Main_HomeX"] = "Home X",
        ["Main_ZeroX"] = "X nullázás",
        ["Main_HomeY"] = "Home Y",
        ["Main_ZeroY"] = "Y nullázás",
        ["Main_HomeZ"] = "Home Z",
        ["Main_ZeroZ"] = "Z nullázás",
        ["Main_ZeroC"] = "C nullázás",
        ["Main_JogAMinusTip"] = "A tengely jog − (gyorsbillentyű: , vessző)",
        ["Main_JogAPlusTip"] = "A tengely jog + (gyorsbillentyű: . pont)",
        ["Main_ZeroA"] = "A nullázás",
        ["Main_G53Tip"] = "Gépi koordináta (abszolút)",
        ["Main_G54Tip"] = "1. munkadarab koordináta",
        ["Main_G55Tip"] = "2. munkadarab koordináta",
        ["Main_G56Tip"] = "3. munkadarab koordináta",
        ["Main_G57Tip"] = "4. munkadarab koordináta",
        ["Main_G58Tip"] = "5. munkadarab koordináta",
        ["Main_ToolMeasureTip"] = "Szerszám bemérő mód: a DRO-ba írt érték / nullázás az aktív szerszám offszetét állítja és menti a szerszámtáblába. Kikapcsolva a munkadarab nullát (G54-G58) állítja.",
        ["Main_JogHeader"] = "Jog vezérlés",
        ["Main_JogZPlus"] = "Z+ (PgUp)",
        ["Main_JogZMinus"] = "Z- (PgDn)",
        ["Main_JogCPlus"] = "C+ (forgás, nyomva tartva)",
        ["Main_JogCMinus"] = "C- (forgás, nyomva tartva)",
        ["Main_JogAPlus"] = "A+ (nyomva tartva folyamatos)",
        ["Main_JogAMinus"] = "A- (nyomva tartva folyamatos)",
        ["Main_JogHint"] = "Nyilak: folyamatos | Shift: rapid | Ctrl: lépés",
        ["Main_StepSize"] = "Lépésköz:",
        ["Main_TimeExpected"] = "Várható:",
        ["Main_TimeElapsed"] = "Eltelt:",
        ["Main_TimeRemaining"] = "Hátralévő:",
        ["Main_TimeProgress"] = "Idő:",
        ["Main_LoadHeader"] = "Forgácsterhelés:",
        ["Main_LoadTip"] = "Aktív fogás: ap = fogásmélység, f = előtolás/ford, vc = forgácsolási sebesség. Piros = a szerszám lapkakatalógus-határain kívül.",
        ["Main_GcodeHeader"] = "📝 G-code",
        ["Main_OpenGcodeShortcutTip"] = "G-code megnyitás (Ctrl+O)",
        ["Main_SaveGcodeShortcutTip"] = "G-code mentés (Ctrl+S)",
        ["Main_RecentFiles"] = "Legutóbbi fájlok",
        ["Main_SingleStepTip"] = "Léptető mód — soronkénti végrehajtás (Single Step)",
        ["Main_BlockDeleteTip"] = "Block Delete — / sorok kihagyása",
        ["Main_RunFromLine"] = "▶ Futtatás innen (Run from line)",
        ["Main_Cut"] = "Kivágás",
        ["Main_Copy"] = "Másolás",
        ["Main_Paste"] = "Beillesztés",
        ["Main_TabToolpath"] = "📐 Pálya nézet",
        ["Main_TabMillCam"] = "🔧 CAD/CAM",
        ["Main_TabLatheCam"] = "🔩 CAD/CAM",
        ["Main_EditQuick"] = "✏ Szerkesztés...",
        ["Main_Mode"] = "Mód:",
        ["Main_Driver"] = "Driver:",
        ["Main_Segment"] = "Szeg:",
        ["Main_File"] = "Fájl:",
        ["Main_Project"] = "Projekt:",
        ["Main_MdiTip"] = "Egyetlen G-code sor — Enter: végrehajtás, ↑↓: előzmények",
        ["Main_View3DTip"] = "3D perspektivikus nézet",
        ["Main_FitTip"] = "Nézet illesztése (zoom/pan visszaállítás)",
        ["Main_FitCutTip"] = "Csak megmunkálásra illeszt (szerszámcsere-pont és gyorsmenetek nélkül)",
        ["Main_MeasureTip"] = "Mérőszalag: két kattintás a pályanézetben → Δ és hossz",
        ["Main_ImportExport"] = "Import / Export:",
        ["Main_DxfImportTip"] = "DXF rajz importálása",
        ["Main_DxfExportTip"] = "DXF rajz exportálása",
        ["Main_StlImportTip"] = "STL háló importálása (3D háttér / modell)",
        ["Main_ImgToStl"] = "🖼 Kép → STL",
        ["Main_ImgToStlTip"] = "Szürkeárnyalatos kép (BMP/PNG/JPG) heightmapként STL-é konvertálása",
        ["Main_StlRemoveTip"] = "A betöltött STL eltávolítása",
        ["Main_Smooth"] = "〰 Simítás",
        ["Main_SmoothTip"] = "A betöltött STL háló utólagos simítása (Taubin/Laplacian)",
        ["Main_Relief"] = "⛰ Domborítás…",
        ["Main_ReliefTip"] = "Zárt CAD entitásokból Aspire/ArtCAM-szerű 3D relief generálása (dóm / ferde / lapos profilok, blend módok)",
        ["Main_NoStl"] = "Nincs betöltött STL.",
        ["Main_AutoContour"] = "Auto kontúr",
        ["Main_AutoContourTip"] = "STL felülnézeti sziluettjéből zárt polyline(ok) generálása a CAD-be",
        ["Main_StlBackground"] = "STL háttér",
        ["Main_StlBackgroundTip"] = "STL felülnézeti vetület megjelenítése a 2D CAD nézet hátterében",
        ["Main_GpuTip"] = "Hardveres (GPU) 3D nézet",
        ["Main_Display3DTip"] = "3D megjelenítési mód",
        ["Main_Disp_ShadedEdges"] = "Árnyékolt + élek",
        ["Main_Disp_Shaded"] = "Árnyékolt",
        ["Main_Disp_Wireframe"] = "Drótváz",
        ["Main_Disp_XRay"] = "Röntgen (áttetsző)",
        ["Main_Disp_Ghosted"] = "Szellem",
        ["Main_Disp_Technical"] = "Műszaki rajz",
        ["Main_Sw3DTip"] = "Szoftveres 3D nézet (STL + szerszámpálya)",
    };

    /// <summary>
    /// English table, listing the same keys as Hu in the same order, so a key resolves in either
    /// language; for example Main_Pause yields "⏸ Pause" here and "⏸ Szünet" in Hu. Entries whose
    /// text is identical in both languages, such as Main_Start, Main_AllHome or Main_Driver, are
    /// still repeated here so that the key exists in each table. A key added to only one table is
    /// absent from the other, and reading it there with the indexer throws KeyNotFoundException.
    /// The same initializer rule as in Hu applies: a duplicate key overwrites the earlier value.
    /// </summary>
    public static readonly Dictionary<string, string> En = new()
    {
        ["Main_EStopTip"] = "E-Stop: click to activate/release (cannot be toggled from keyboard; Esc only releases)",
        ["Main_Start"] = "▶ Start",
        ["Main_Pause"] = "⏸ Pause",
        ["Main_Stop"] = "⏹ Stop",
        ["Main_RewindTip"] = "Rewind to beginning",
        ["Main_SettingsTip"] = "Settings",
        ["Main_ToolTableTip"] = "Tool table (G43/G49)",
        ["Main_OpenGcodeTip"] = "Open G-code",
        ["Main_SaveGcodeTip"] = "Save G-code",
        ["Main_LoadProjectTip"] = "Load project (.cncproj)",
        ["Main_SaveProjectTip"] = "Save project (.cncproj)",
        ["Main_LangHu"] = "Hungarian (Magyar)",
        ["Main_LangEn"] = "English",
        ["Main_AllHome"] = "🏠 ALL HOME",
        ["Main_HomeX"] = "Home X",
        ["Main_ZeroX"] = "Zero X",
        ["Main_HomeY"] = "Home Y",
        ["Main_ZeroY"] = "Zero Y",
        ["Main_HomeZ"] = "Home Z",
        ["Main_ZeroZ"] = "Zero Z",
        ["Main_ZeroC"] = "Zero C",
        ["Main_JogAMinusTip"] = "A axis jog − (shortcut: , comma)",
        ["Main_JogAPlusTip"] = "A axis jog + (shortcut: . period)",
        ["Main_ZeroA"] = "Zero A",
        ["Main_G53Tip"] = "Machine coordinates (absolute)",
        ["Main_G54Tip"] = "Work coordinate system 1",
        ["Main_G55Tip"] = "Work coordinate system 2",
        ["Main_G56Tip"] = "Work coordinate system 3",
        ["Main_G57Tip"] = "Work coordinate system 4",
        ["Main_G58Tip"] = "Work coordinate system 5",
        ["Main_ToolMeasureTip"] = "Tool measuring mode: a value typed into the DRO / zeroing sets the active tool's offset and saves it to the tool table. When off, it sets the work zero (G54-G58).",
        ["Main_JogHeader"] = "Jog control",
        ["Main_JogZPlus"] = "Z+ (PgUp)",
        ["Main_JogZMinus"] = "Z- (PgDn)",
        ["Main_JogCPlus"] = "C+ (rotate, hold)",
        ["Main_JogCMinus"] = "C- (rotate, hold)",
        ["Main_JogAPlus"] = "A+ (hold for continuous)",
        ["Main_JogAMinus"] = "A- (hold for continuous)",
        ["Main_JogHint"] = "Arrows: continuous | Shift: rapid | Ctrl: step",
        ["Main_StepSize"] = "Step size:",
        ["Main_TimeExpected"] = "Expected:",
        ["Main_TimeElapsed"] = "Elapsed:",
        ["Main_TimeRemaining"] = "Remaining:",
        ["Main_TimeProgress"] = "Time:",
        ["Main_LoadHeader"] = "Chip load:",
        ["Main_LoadTip"] = "Active pass: ap = depth of cut, f = feed/rev, vc = cutting speed. Red = outside the tool's insert catalogue limits.",
        ["Main_GcodeHeader"] = "📝 G-code",
        ["Main_OpenGcodeShortcutTip"] = "Open G-code (Ctrl+O)",
        ["Main_SaveGcodeShortcutTip"] = "Save G-code (Ctrl+S)",
        ["Main_RecentFiles"] = "Recent files",
        ["Main_SingleStepTip"] = "Single Step mode — line-by-line execution",
        ["Main_BlockDeleteTip"] = "Block Delete — skip lines starting with /",
        ["Main_RunFromLine"] = "▶ Run from line",
        ["Main_Cut"] = "Cut",
        ["Main_Copy"] = "Copy",
        ["Main_Paste"] = "Paste",
        ["Main_TabToolpath"] = "📐 Toolpath view",
        ["Main_TabMillCam"] = "🔧 CAD/CAM",
        ["Main_TabLatheCam"] = "🔩 CAD/CAM",
        ["Main_EditQuick"] = "✏ Edit...",
        ["Main_Mode"] = "Mode:",
        ["Main_Driver"] = "Driver:",
        ["Main_Segment"] = "Seg:",
        ["Main_File"] = "File:",
        ["Main_Project"] = "Project:",
        ["Main_MdiTip"] = "Single G-code line — Enter: execute, ↑↓: history",
        ["Main_View3DTip"] = "3D perspective view",
        ["Main_FitTip"] = "Fit view (reset zoom/pan)",
        ["Main_FitCutTip"] = "Fit to cutting moves only (exclude tool-change point and rapids)",
        ["Main_MeasureTip"] = "Measuring tape: two clicks in the path view → Δ and length",
        ["Main_ImportExport"] = "Import / Export:",
        ["Main_DxfImportTip"] = "Import DXF drawing",
        ["Main_DxfExportTip"] = "Export DXF drawing",
        ["Main_StlImportTip"] = "Import STL mesh (3D background / model)",
        ["Main_ImgToStl"] = "🖼 Image → STL",
        ["Main_ImgToStlTip"] = "Convert a grayscale image (BMP/PNG/JPG) to STL as a heightmap",
        ["Main_StlRemoveTip"] = "Remove the loaded STL",
        ["Main_Smooth"] = "〰 Smooth",
        ["Main_SmoothTip"] = "Post-smooth the loaded STL mesh (Taubin/Laplacian)",
        ["Main_Relief"] = "⛰ Relief…",
        ["Main_ReliefTip"] = "Generate Aspire/ArtCAM-like 3D relief from closed CAD entities (dome / slope / flat profiles, blend modes)",
        ["Main_NoStl"] = "No STL loaded.",
        ["Main_AutoContour"] = "Auto contour",
        ["Main_AutoContourTip"] = "Generate closed polyline(s) into CAD from the STL top-view silhouette",
        ["Main_StlBackground"] = "STL background",
        ["Main_StlBackgroundTip"] = "Show STL top-view projection behind the 2D CAD view",
        ["Main_GpuTip"] = "Hardware (GPU) 3D view",
        ["Main_Display3DTip"] = "3D display mode",
        ["Main_Disp_ShadedEdges"] = "Shaded + edges",
        ["Main_Disp_Shaded"] = "Shaded",
        ["Main_Disp_Wireframe"] = "Wireframe",
        ["Main_Disp_XRay"] = "X-Ray",
        ["Main_Disp_Ghosted"] = "Ghosted",
        ["Main_Disp_Technical"] = "Technical",
        ["Main_Sw3DTip"] = "Software 3D view (STL + toolpath)",
    };

    /// <summary>
    /// Runs once, before the first access to any static member and after all static field
    /// initializers, so Hu and En are non-null and filled when its body starts. Because Strings is
    /// partial, static initializers written in other declarations of the class also run before this
    /// body. C# leaves the order of those initializers across files unspecified, so none of them
    /// should depend on another file's field.
    /// </summary>
    static Strings()
    {
        // The six calls run strictly in the order written, each after the previous one has
        // returned. Any effect one relies on from an earlier call depends on keeping this
        // sequence. If any of them throws, the exception surfaces to the caller as a
        // TypeInitializationException. After that, every later access to Hu, En or any other
        // static member of Strings fails as well, because the runtime does not retry the
        // initializer.
        AddSettings();
        AddUi();
        AddCs();
        AddHelp();
        AddRelief();
        // Last step of type initialization. Other threads that touch Strings while this
        // constructor is still running are blocked by the runtime until it returns. So no thread
        // can observe the tables in a state between the field initializers and the end of this
        // call sequence.
        AddPlaster();
    }
}
