/*
 * Supplies the Hungarian and English texts for the Image → STL relief settings and progress:
 * quality presets, filtering, tiling, surface detail, the depth estimator, and status and save
 * messages. AddRelief fills two local dictionaries with identical keys and copies each pair into
 * Hu and En by key. Several entries are composite-format strings whose placeholders, such as a
 * progress percentage or a file path, are filled by the caller.
 */
using System.Collections.Generic;
namespace CncController.Localization;

/// <summary>Kép → STL dombormű beállítási szövege.</summary>
public static partial class Strings
{
    /// <summary>
    /// Every Relief_ key appears in both blocks below. A new key needs an entry in each block, or
    /// one language will lack it.
    /// </summary>
    static void AddRelief()
    {
        // The sample counts, tiling levels and ranges written into the preset and field labels are
        // plain text; nothing in this method ties them to the values the processing actually uses.
        // Relief_ModelMissing places the {0} path between single and double \n breaks, so the path
        // and the copy instruction appear as separate paragraphs. Relief_ComparisonSaved likewise
        // puts its {0} argument on a new line after the description.
        var hu = new Dictionary<string, string>
        {
            ["Relief_Quality"] = "Minőségi előbeállítás:",
            ["Relief_Preview"] = "Előnézet – 400 minta, csempézés nélkül",
            ["Relief_Balanced"] = "Kiegyensúlyozott – 800 minta, 1 szint",
            ["Relief_Detailed"] = "Részletes – 1200 minta, 2 szint",
            ["Relief_Maximum"] = "Maximum – 1500 minta, 2 szint",
            ["Relief_Filter"] = "Szűrés:",
            ["Relief_FilterNone"] = "Nincs",
            ["Relief_FilterGaussian"] = "Gauss-simítás (lágyít)",
            ["Relief_FilterEdges"] = "Él- és részletmegőrző",
            ["Relief_EdgeThreshold"] = "Élküszöb (0,1–20%):",
            ["Relief_TileLevels"] = "Csempézés szintje (0–3):",
            ["Relief_Overlap"] = "Csempeátfedés (25–75%):",
            ["Relief_DetailStrength"] = "Csemperészletek (0–100%):",
            ["Relief_SurfaceDetail"] = "Felületi részletek (0–100%):",
            ["Relief_SurfaceDetailHint"] = "Depth Anything: korlátozott mélység- és fotórészlet-kiemelés. A háttér és a kontúrok védettek, de a fények és az anyagminták is megjelenhetnek a felületen. Nem mért geometria; 0 = kikapcsolva.",
            ["Relief_Backend"] = "Mélységbecslő:",
            ["Relief_DepthAnything"] = "Depth Anything V2 + többszintű csempézés",
            ["Relief_ModelMissing"] = "A Depth Anything V2 Small modell nem található:\n{0}\n\nMásold a depth_anything_v2_vits.onnx fájlt a program models mappájába.",
            ["Relief_QualityHint"] = "A mélység lebegőpontos marad; PNG export 16 bites. A csempék skálája és eltolása közös mélységhez illeszkedik. Több részlet több feldolgozást és memóriát igényel; AI-részletek nem garantált méretadatok. A Maximum akár 4,5 millió háromszög.",
            ["Relief_Working"] = "Dombormű készítése…",
            ["Relief_DepthProgress"] = "Mélységbecslés: {0:F0}%",
            ["Relief_Meshing"] = "Lebegőpontos mélység → STL…",
            ["Relief_Cancelled"] = "Dombormű-készítés megszakítva.",
            ["Relief_SaveComparison"] = "Összehasonlítás mentése…",
            ["Relief_ComparisonSaved"] = "16 bites PNG, lebegőpontos mélység és ellenőrzőösszeges jelentés mentve:\n{0}",
            ["Relief_Browse"] = "Tallózás…",
        };

        // Relief_DepthProgress formats {0} with F0, so a progress value of 42.7 shows as "Depth
        // estimation: 43%". The English strings keep the same placeholder indices and escapes as
        // the Hungarian ones above, so one argument list serves both languages. A duplicated key
        // in this initializer keeps its last value rather than throwing.
        var en = new Dictionary<string, string>
        {
            ["Relief_Quality"] = "Quality preset:",
            ["Relief_Preview"] = "Preview – 400 samples, no tiling",
            ["Relief_Balanced"] = "Balanced – 800 samples, 1 level",
            ["Relief_Detailed"] = "Detailed – 1200 samples, 2 levels",
            ["Relief_Maximum"] = "Maximum – 1500 samples, 2 levels",
            ["Relief_Filter"] = "Filtering:",
            ["Relief_FilterNone"] = "None",
            ["Relief_FilterGaussian"] = "Gaussian smoothing (softens)",
            ["Relief_FilterEdges"] = "Edge/detail preserving",
            ["Relief_EdgeThreshold"] = "Edge threshold (0.1–20%):",
            ["Relief_TileLevels"] = "Tiling levels (0–3):",
            ["Relief_Overlap"] = "Tile overlap (25–75%):",
            ["Relief_DetailStrength"] = "Tile detail (0–100%):",
            ["Relief_SurfaceDetail"] = "Surface detail (0–100%):",
            ["Relief_SurfaceDetailHint"] = "Depth Anything: bounded depth/photo detail enhancement. Background and contours are protected, but lighting and material texture can also appear on the surface. Not measured geometry; 0 = disabled.",
            ["Relief_Backend"] = "Depth estimator:",
            ["Relief_DepthAnything"] = "Depth Anything V2 + multiscale tiling",
            ["Relief_ModelMissing"] = "The Depth Anything V2 Small model was not found:\n{0}\n\nCopy depth_anything_v2_vits.onnx into the application's models folder.",
            ["Relief_QualityHint"] = "Depth stays floating-point; PNG export is 16-bit. Tiles are scale/offset aligned to a shared depth reference. More detail needs more processing and memory; AI detail is not guaranteed dimensional data. Maximum can produce 4.5 million triangles.",
            ["Relief_Working"] = "Building relief…",
            ["Relief_DepthProgress"] = "Depth estimation: {0:F0}%",
            ["Relief_Meshing"] = "Floating-point depth → STL…",
            ["Relief_Cancelled"] = "Relief conversion canceled.",
            ["Relief_SaveComparison"] = "Save comparison…",
            ["Relief_ComparisonSaved"] = "Saved 16-bit PNG, floating-point depth and a report with checksums:\n{0}",
            ["Relief_Browse"] = "Browse…",
        };
        // Each pair is merged into Hu through the indexer, so this block adds to Hu rather than
        // replacing it.
        foreach (var kv in hu) Hu[kv.Key] = kv.Value;
        // This is the same merge into En for the English texts.
        foreach (var kv in en) En[kv.Key] = kv.Value;
    }
}
