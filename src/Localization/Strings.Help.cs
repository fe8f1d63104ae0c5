/*
 * Builds the help window's Hungarian and English texts (title, search label, search and next
 * buttons, PDF save) as two dictionaries with matching keys, then writes each entry by key into Hu
 * and En.
 */
using System.Collections.Generic;
namespace CncController.Localization;

/// <summary>A súgóablak szövegei.
/// Partial osztály, hogy minden funkcionális modul saját szövegblokkot kapjon.</summary>
public static partial class Strings
{
    static void AddHelp()
    {
        // Index initializers call the dictionary setter, so a repeated key here silently keeps its
        // last value instead of throwing.
        var hu = new Dictionary<string, string> {
            ["Help_Title"] = "CNC Vezérlő — Súgó",
            ["Help_SearchLabel"] = "🔍 Keresés:",
            ["Help_Search"] = "Keresés",
            ["Help_Next"] = "Következő",
            ["Help_SavePdf"] = "💾 Mentés PDF-be",
        };
        var en = new Dictionary<string, string> {
            ["Help_Title"] = "CNC Controller — Help",
            ["Help_SearchLabel"] = "🔍 Search:",
            ["Help_Search"] = "Search",
            ["Help_Next"] = "Next",
            ["Help_SavePdf"] = "💾 Save as PDF",
        };
        foreach (var kv in hu) Hu[kv.Key] = kv.Value;
        foreach (var kv in en) En[kv.Key] = kv.Value;
    }
}
