/*
 * Keeps a list of M-code macros, each with a display name, script text and an enabled flag, and
 * stores it as indented JSON in a per-user application data folder. Load reads that file when it
 * exists. A missing file gets two built-in defaults, which are written back to disk. A read or
 * parse failure swaps in the same defaults in memory only. Lookups go through GetMacro, which
 * skips disabled entries.
 */
using System.IO;
using System.Text.Json;

namespace CncController.Models;

/// <summary>
/// CNC makró objektum. M-kód triggerre futó szkript.
/// </summary>
public sealed class CncMacro
{
    /// <summary>M-kód szám (pl. 6, 602, 600).</summary>
    public int MCode { get; set; }

    /// <summary>Megjelenített név</summary>
    public string Name { get; set; } = "";

    /// <summary>Szkript szöveg: {coord1,value1}{coord2,value2}... vagy IF/ELSE/ENDIF</summary>
    public string Script { get; set; } = "";

    /// <summary>Engedélyezve van-e</summary>
    public bool IsEnabled { get; set; } = true;
}

/// <summary>
/// Makró betöltő és fájlkezelő.
/// </summary>
public sealed class MacroManager
{
    private static readonly string MacroDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CncController", "Macros");

    /// <summary>
    /// Reading uses these same options, so JSON property names must match the C# names exactly,
    /// case included.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public List<CncMacro> Macros { get; set; } = new();

    /// <summary>Makró keresése M-kód alapján.</summary>
    public CncMacro? GetMacro(int mCode)
    {
        // The first enabled match wins. With a disabled MCode 6 entry followed by an enabled one,
        // the second is returned. The result is null when no enabled match exists.
        return Macros.FirstOrDefault(m => m.MCode == mCode && m.IsEnabled);
    }

    /// <summary>Makrók mentése JSON fájlba.</summary>
    public void Save()
    {
        // This does nothing if the folder already exists, but a first save on a new machine needs
        // it.
        Directory.CreateDirectory(MacroDir);
        File.WriteAllText(Path.Combine(MacroDir, "macros.json"),
            JsonSerializer.Serialize(Macros, JsonOpts));
    }

    /// <summary>Makrók betöltése JSON fájlból, default makrókkal.</summary>
    public void Load()
    {
        string file = Path.Combine(MacroDir, "macros.json");
        try
        {
            // An unreadable or malformed file lands in the catch, which uses defaults in memory
            // and leaves the file untouched.
            if (File.Exists(file))
            {
                // A file holding an empty array stays empty and does not get defaults. A JSON null
                // also becomes an empty list.
                Macros = JsonSerializer.Deserialize<List<CncMacro>>(
                    File.ReadAllText(file), JsonOpts) ?? new List<CncMacro>();
                return;
            }
        }
        catch
        {
            Macros = CreateDefaults();
            return;
        }

        // Alapértelmezett makrók
        Macros = CreateDefaults();
        // This runs outside the try block, so a write error here reaches the caller of Load.
        Save();
    }

    private static List<CncMacro> CreateDefaults()
    {
        return new List<CncMacro>
        {
            new CncMacro
            {
                // The M600 default below is disabled, so GetMacro(600) returns null until it is
                // enabled.
                MCode = 6,
                Name = "Szerszámcsere (M6)",
                IsEnabled = true,
                Script = """
; ===== M6 Szerszámcsere makró =====
; Változók: #tool_req = kért szerszám, #tool = aktuális szerszám
; #x, #y, #z = aktuális pozíció
;
; Ha ugyanaz a szerszám, nincs csere
IF #tool_req == #tool
  LOG Szerszám azonos (T#tool), csere kihagyva
  RETURN
ENDIF
;
; 1. Orsó leállítás
SPINDLE_OFF
COOLANT_OFF
;
; 2. Biztonságos Z magasság
RAPID Z50
;
; 3. Szerszámcsere pozícióra mozgás
RAPID X0 Y0
;
; 4. Felhasználó értesítése
MSG Cserélje a szerszámot: T#tool_req — majd nyomja meg a Start gombot
WAIT
;
; 5. Szerszám beállítás
SET #tool = #tool_req
LOG Szerszámcsere kész: T#tool
"""
            },
            new CncMacro
            {
                MCode = 600,
                Name = "Szondázás (M600)",
                IsEnabled = false,
                Script = """
; ===== Szerszám hossz mérés szondával =====
; Testreszabás szükséges!
SPINDLE_OFF
RAPID Z50
MSG Szerszámhossz mérés... (szonda)
LOG Szondázás indítva
; MOVE Z5 F100
; PROBE Z-50 F50
; LOG Szonda érintés: Z#z
"""
            }
        };
    }
}
