/*
 * Supplies the Hungarian and English texts for importing a plaster-style image beside the
 * original, approving the pair, tuning the shared C/D shape and image detail strengths, and
 * comparing the four A/B/C/D depth variants. AddPlaster fills two local dictionaries that use the
 * same keys in the same order, then copies each entry into Hu and En by key. Many texts hold
 * composite-format placeholders, so a caller passes arguments in the order each string expects,
 * and the same list serves both languages.
 */
using System.Collections.Generic;
namespace CncController.Localization;

/// <summary>Gipszkép importálásának, ellenőrzésének és A/B/C/D összehasonlításának szövegei.</summary>
public static partial class Strings
{
    /// <summary>
    /// The Hungarian and English blocks are separate literals, so a key added to one must be added
    /// to the other by hand; nothing here checks that the two key sets match.
    /// </summary>
    static void AddPlaster()
    {
        // Placeholder order matters. Plaster_OriginalSize takes a name and then two pixel counts.
        // Plaster_SizeMismatch takes four counts, with the original's pair first and the plaster
        // image's pair second. Plaster_Ready and Plaster_Saved each take one argument, and the \n
        // in Plaster_Saved puts that argument on its own line. Ranges such as 0–100% are display
        // text only; this method enforces none of them. Because this is an index initializer, a
        // duplicated key keeps its last value rather than throwing.
        var hu = new Dictionary<string, string>
        {
            ["Plaster_Backend"] = "Gipszkép A/B/C/D – Depth Anything V2",
            ["Plaster_ImportTitle"] = "Gipszkép importja és szerkezeti ellenőrzése",
            ["Plaster_ImportHint"] = "Kész gipszhatású képet tölts be. Nincs automatikus anyagcsere, nagyítás vagy képfeltöltés. Azonos képméret szükséges; ellenőrizd az arcot, sziluettet, díszeket és képkivágást az összekapcsolt nagyítással és az átfedéssel.",
            ["Plaster_Browse"] = "Gipszkép betöltése / ellenőrzése…",
            ["Plaster_Original"] = "Eredeti kép",
            ["Plaster_Image"] = "Gipszhatású kép",
            ["Plaster_OriginalSize"] = "Eredeti: {0} — {1} × {2} képpont",
            ["Plaster_NotSelected"] = "Nincs jóváhagyott gipszkép.",
            ["Plaster_Ready"] = "Jóváhagyott kép: {0}",
            ["Plaster_SizeMismatch"] = "Az eredeti {0} × {1}, a gipszkép {2} × {3} képpont. Ebben a verzióban azonos méret és kivágás szükséges. Nincs automatikus nyújtás vagy vágás; készíts megfelelően illesztett változatot.",
            ["Plaster_Identical"] = "Az eredetivel azonos fájltartalom; anyagcsere nem történt.",
            ["Plaster_Overlay"] = "Eredeti kép rávetítése a gipszképre",
            ["Plaster_Opacity"] = "Gipszkép fedettsége",
            ["Plaster_Approval"] = "Ellenőriztem az arc, a díszek, a sziluett és a kivágás egyezését. Az azonos képméret önmagában nem igazolja a geometria megőrzését.",
            ["Plaster_Approve"] = "Képpár jóváhagyása",
            ["Plaster_SourceRequired"] = "Először válaszd ki az eredeti képet a Kép → STL parancsnál.",
            ["Plaster_DetailStrength"] = "C/D forma-részlet (0–100%):",
            ["Plaster_DetailHint"] = "A becsült AI-mélységben már meglévő részletek kiemelése. C/D közös érték, alapból 30%. Forma 30% + képi 30% pontosan a korábbi D 30%-os kontroll. A felső Felületi részletek mező ebben a módban nem érvényes.",
            ["Plaster_ImageDetailStrength"] = "C/D képi részlet (0–100%):",
            ["Plaster_ImageDetailHint"] = "A kép világosságkülönbségeiből hozzáadott részletek erőssége. C csak az eredetit, D csak a gipszképet használja. 0% kikapcsolja ezt a hozzájárulást, de az AI-mélységbe már bekerült textúrát nem távolítja el. Alapból 30%.",
            ["Plaster_ResetDetails"] = "Korábbi 30%-os kontroll: forma 30% / képi 30%",
            ["Plaster_InvalidDetail"] = "A C/D forma- és képi részletérték egyaránt 0 és 100% közötti szám legyen.",
            ["Plaster_ComparisonTitle"] = "Gipszelőfeldolgozás — A/B/C/D összehasonlítás",
            ["Plaster_ComparisonHint"] = "A/B: forma és képi részlet 0%. C/D: közös forma- és képi erősség, mindkettő a saját forrásából. 30%/30% = korábbi 30%-os kontroll. Azonos modell, csempézés, simítás, méret és megvilágítás. A nagyítás és görgetés összekapcsolt. Vizsgáld külön az erezetet, a díszeket, az arcot és a csempehatárokat; nincs automatikus minőségi rangsor.",
            ["Plaster_VariantOriginal"] = "{0} — eredeti, forma {1:G}%, képi {1:G}%",
            ["Plaster_VariantPlaster"] = "{0} — gipsz, forma {1:G}%, képi {1:G}%",
            ["Plaster_VariantOriginalSplit"] = "{0} — eredeti, forma {1:G}%, képi {2:G}%",
            ["Plaster_VariantPlasterSplit"] = "{0} — gipsz, forma {1:G}%, képi {2:G}%",
            ["Plaster_View"] = "Azonos nézet mind a négy képen:",
            ["Plaster_LightLeft"] = "Fény bal felülről",
            ["Plaster_LightRight"] = "Fény jobb felülről",
            ["Plaster_LightFront"] = "Szemből érkező fény",
            ["Plaster_DepthView"] = "Mélységtérkép (16 bit)",
            ["Plaster_ReviewSources"] = "Forrásképek megtekintése…",
            ["Plaster_MetricsTitle"] = "Eltérések megjelenítése — nem pontossági vagy minőségi mutatók",
            ["Plaster_Metrics"] = "{0}–{1}: átlag {2:F4} mm; RMS {3:F4} mm; maximum {4:F4} mm",
            ["Plaster_UseSelected"] = "Kiválasztott változat → STL",
            ["Plaster_SelectedName"] = "Gipszteszt {0}",
            ["Plaster_Saved"] = "Forrásképek, ellenőrzőösszegek, A/B/C/D lebegőpontos mélységek, 16 bites PNG-k, azonos megvilágítású előnézetek és JSON-jelentés mentve:\n{0}",
            ["Plaster_Zoom"] = "Közös nagyítás:",
            ["Plaster_Fit"] = "Teljes kép",
        };

        // The non-Split variant labels reuse {1:G} for both shape and image. Formatting "C" with
        // 30 therefore yields "C — original, shape 30%, image 30%". The Split labels read the
        // image strength from {2}, so "D", 30, 10 yields "D — plaster, shape 30%, image 10%". G
        // drops trailing zeros, so 30.0 prints as 30. Plaster_Metrics names the two compared
        // variants in {0} and {1}, then prints mean, RMS and maximum with F4. A mean of 0.5
        // therefore shows four decimals, as 0.5000 mm.
        var en = new Dictionary<string, string>
        {
            ["Plaster_Backend"] = "Plaster A/B/C/D – Depth Anything V2",
            ["Plaster_ImportTitle"] = "Import plaster image and review alignment",
            ["Plaster_ImportHint"] = "Import an existing plaster-style image. No automatic material conversion, upscaling or upload. Pixel dimensions must match; check the face, silhouette, ornaments and framing using linked zoom and the overlay.",
            ["Plaster_Browse"] = "Load / review plaster image…",
            ["Plaster_Original"] = "Original image",
            ["Plaster_Image"] = "Plaster-style image",
            ["Plaster_OriginalSize"] = "Original: {0} — {1} × {2} pixels",
            ["Plaster_NotSelected"] = "No approved plaster image.",
            ["Plaster_Ready"] = "Approved image: {0}",
            ["Plaster_SizeMismatch"] = "Original: {0} × {1}; plaster: {2} × {3} pixels. This version requires identical dimensions and framing. No automatic stretching or cropping; prepare an aligned version.",
            ["Plaster_Identical"] = "Same file content as the original; no material conversion.",
            ["Plaster_Overlay"] = "Overlay original on plaster image",
            ["Plaster_Opacity"] = "Plaster opacity",
            ["Plaster_Approval"] = "I checked that the face, ornaments, silhouette and framing match. Matching dimensions alone do not establish preservation of geometry.",
            ["Plaster_Approve"] = "Approve image pair",
            ["Plaster_SourceRequired"] = "Select the original image using Image → STL first.",
            ["Plaster_DetailStrength"] = "C/D shape detail (0–100%):",
            ["Plaster_DetailHint"] = "Enhances detail already present in the estimated AI depth. Shared by C/D, initially 30%. Shape 30% + image 30% exactly reproduces the previous D 30% control. The Surface detail field above does not apply in this mode.",
            ["Plaster_ImageDetailStrength"] = "C/D image detail (0–100%):",
            ["Plaster_ImageDetailHint"] = "Strength of detail added from image luminance. C uses only the original; D uses only the plaster image. 0% disables this contribution but cannot remove texture already present in the AI depth. Initially 30%.",
            ["Plaster_ResetDetails"] = "Previous 30% control: shape 30% / image 30%",
            ["Plaster_InvalidDetail"] = "Both C/D shape and image detail strengths must be between 0 and 100%.",
            ["Plaster_ComparisonTitle"] = "Plaster preprocessing — A/B/C/D comparison",
            ["Plaster_ComparisonHint"] = "A/B: shape and image detail 0%. C/D: shared shape and image strengths, each from its own source. 30%/30% = previous 30% control. Same model, tiling, smoothing, dimensions and lighting. Zoom and scrolling are linked. Review grain, ornaments, face and tile borders separately; no automatic quality ranking.",
            ["Plaster_VariantOriginal"] = "{0} — original, shape {1:G}%, image {1:G}%",
            ["Plaster_VariantPlaster"] = "{0} — plaster, shape {1:G}%, image {1:G}%",
            ["Plaster_VariantOriginalSplit"] = "{0} — original, shape {1:G}%, image {2:G}%",
            ["Plaster_VariantPlasterSplit"] = "{0} — plaster, shape {1:G}%, image {2:G}%",
            ["Plaster_View"] = "Shared view for all four images:",
            ["Plaster_LightLeft"] = "Light from upper left",
            ["Plaster_LightRight"] = "Light from upper right",
            ["Plaster_LightFront"] = "Frontal light",
            ["Plaster_DepthView"] = "Depth map (16-bit)",
            ["Plaster_ReviewSources"] = "Review source images…",
            ["Plaster_MetricsTitle"] = "Show differences — not accuracy or quality scores",
            ["Plaster_Metrics"] = "{0}–{1}: mean {2:F4} mm; RMS {3:F4} mm; maximum {4:F4} mm",
            ["Plaster_UseSelected"] = "Selected variant → STL",
            ["Plaster_SelectedName"] = "Plaster test {0}",
            ["Plaster_Saved"] = "Saved source images, checksums, A/B/C/D float depth, 16-bit PNG, identically lit previews and JSON report:\n{0}",
            ["Plaster_Zoom"] = "Linked zoom:",
            ["Plaster_Fit"] = "Fit image",
        };
        // Copying pair by pair through the indexer merges these keys into Hu beside texts added by
        // the other blocks, instead of replacing Hu as a whole.
        foreach (var kv in hu) Hu[kv.Key] = kv.Value;
        // This is the same copy for English. A key present only in hu would leave En without that
        // text.
        foreach (var kv in en) En[kv.Key] = kv.Value;
    }
}
