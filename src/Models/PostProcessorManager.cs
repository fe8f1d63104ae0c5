using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace CncController.Models;

/// <summary>
/// Kezeli a több PostProcessor profilt, azok mentését/betöltését és a
/// maró/eszterga profil automatikus kiválasztását.
/// </summary>
public sealed class PostProcessorManager
{
    /// <summary>
    /// Process-wide shared instance; the getter does not create one, so callers must assign it
    /// before use.
    /// </summary>
    public static PostProcessorManager Current { get; set; }

    /// <summary>Fired when the *active* profile changes through <see cref="SetActive"/>.</summary>
    public static event Action? ActiveProfileChanged;

    /// <summary>Switches to the profile with the given name (case-sensitive). Returns false if there is
    /// no profile with that name. Re-selecting the already-active profile just returns true.</summary>
    public bool SetActive(string name)
    {
        // Blank names are rejected before the search, so a profile named with whitespace can never
        // be selected here.
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (!Profiles.Any(p => string.Equals(p.Name, name, StringComparison.Ordinal))) return false;
        // Re-selecting the active profile neither saves nor fires ActiveProfileChanged.
        if (string.Equals(ActiveName, name, StringComparison.Ordinal)) return true;

        // Order matters: the name is persisted before listeners are notified, so handlers see the
        // saved state.
        ActiveName = name;
        Save();
        ActiveProfileChanged?.Invoke();
        return true;
    }

    /// <summary>Raise the <see cref="ActiveProfileChanged"/> event from outside this class.</summary>
    internal static void RaiseActiveProfileChanged() => ActiveProfileChanged?.Invoke();

    /// <summary>
    /// A profilok listája.
    /// </summary>
    public List<PostProcessor> Profiles { get; set; } = new();

    /// <summary>Az éppen aktív profil neve.</summary>
    public string ActiveName { get; set; } = "Alapertelmezett";

    /// <summary>The currently active profile. Ensures at least one profile exists.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public PostProcessor Active
    {
        get
        {
            // If ActiveName matches nothing, this falls back to the first profile without changing
            // ActiveName.
            var p = Profiles.FirstOrDefault(x => string.Equals(x.Name, ActiveName, StringComparison.Ordinal))
                ?? Profiles.FirstOrDefault();
            // On an empty list the getter adds a default profile and resets ActiveName, so reading
            // Active can modify Profiles.
            if (p is null) { p = new PostProcessor(); Profiles.Add(p); ActiveName = p.Name; }
            return p;
        }
        set
        {
            if (value is null) return;
            // Replaces the entry at the old active name, then takes the new value's name; a
            // renamed value can then duplicate another profile's name.
            int i = Profiles.FindIndex(x => string.Equals(x.Name, ActiveName, StringComparison.Ordinal));
            // A null assignment is ignored. When no entry matches the active name the value is
            // appended instead.
            if (i >= 0) Profiles[i] = value; else Profiles.Add(value);
            ActiveName = value.Name;
        }
    }

    /// <summary>Returns the active profile if its type (mill/lathe) matches, otherwise the first profile
    /// of the requested type. If there is no such profile, the current one is kept.</summary>
    public PostProcessor ResolveFor(bool isLatheMode)
    {
        var cur = Active;
        // Only the IsLatheProfile flag is compared; ActiveName is not changed, so the stored
        // selection is untouched.
        if (cur.IsLatheProfile == isLatheMode) return cur;
        return Profiles.FirstOrDefault(p => p.IsLatheProfile == isLatheMode) ?? cur;
    }

    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CncController", "PostProcessor");

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        // Runs before serializing so the written file always contains at least one profile and a
        // valid ActiveName.
        EnsureAtLeastOne();
        var doc = new PersistedDoc { ActiveName = ActiveName, Profiles = Profiles };
        File.WriteAllText(Path.Combine(Dir, "postprocessor.json"), JsonSerializer.Serialize(doc, JsonOpts));
    }

    public void Load()
    {
        var file = Path.Combine(Dir, "postprocessor.json");
        bool readFailed = false;
        try
        {
            if (File.Exists(file))
            {
                // The file comes in two layouts: the current document with a Profiles array, or an
                // older single profile object.
                var txt = File.ReadAllText(file);
                // régi formátum: egyetlen objektum (nincs Profiles tömb)
                if (txt.Contains("\"Profiles\""))
                {
                    var doc = JsonSerializer.Deserialize<PersistedDoc>(txt, JsonOpts);
                    // An empty Profiles array falls through to the single-object parse below
                    // rather than being accepted.
                    if (doc is not null && doc.Profiles.Count > 0)
                    {
                        Profiles = doc.Profiles;
                        ActiveName = string.IsNullOrWhiteSpace(doc.ActiveName)
                            ? Profiles[0].Name
                            : doc.ActiveName;
                        EnsureAtLeastOne();
                        return;
                    }
                }
                // If the multi-profile parse failed quietly, the same text is read as a single
                // profile; unknown keys are ignored by default.
                var single = JsonSerializer.Deserialize<PostProcessor>(txt, JsonOpts);
                if (single is not null)
                {
                    single.Name = string.IsNullOrWhiteSpace(single.Name) ? "Alapertelmezett" : single.Name;
                    Profiles = new List<PostProcessor> { single };
                    ActiveName = single.Name;
                    EnsureAtLeastOne();
                    // Saving immediately rewrites the older single-object file into the
                    // multi-profile layout.
                    Save();        // átírjuk az új formátumba
                    return;
                }
            }
        }
        catch
        {
            // hibás → alapértelmezettekkel feltölt
            readFailed = true;
        }
        // Reached when the file is missing, unparsable, or any step threw. The built-in profiles
        // replace the list; they are written to disk only when no step threw.
        Profiles = BuiltinDefaults();
        ActiveName = Profiles[0].Name;
        EnsureAtLeastOne();
        if (!readFailed) Save();
    }

    /// <summary>Removes the profile by name unless it is the last one.
    /// If the active profile is removed, the first remaining profile becomes active.</summary>
    public bool RemoveProfile(string name)
    {
        // The last profile can never be removed, so Profiles never becomes empty through this
        // method.
        if (Profiles.Count <= 1) return false;
        var removed = Profiles.FindIndex(p => string.Equals(p.Name, name, StringComparison.Ordinal));
        if (removed < 0) return false;
        // The change is not saved here; the caller must call Save to persist it.
        Profiles.RemoveAt(removed);
        if (string.Equals(ActiveName, name, StringComparison.Ordinal)) ActiveName = Profiles[0].Name;
        return true;
    }

    public PostProcessor AddProfile(PostProcessor p)
    {
        // Renames the passed instance in place, so the caller's object gets the final unique name.
        if (string.IsNullOrWhiteSpace(p.Name)) p.Name = "Uj profil";
        string basen = p.Name;
        int suffix = 2;
        // Suffixes start at 2: an existing "A" turns a second "A" into "A (2)", then "A (3)". The
        // comparison is ordinal, so "a" does not clash with "A".
        while (Profiles.Any(x => string.Equals(x.Name, p.Name, StringComparison.Ordinal)))
            p.Name = $"{basen} ({suffix++})";
        Profiles.Add(p);
        return p;
    }

    /// <summary>
    /// Restores the two invariants the Active getter and the removal logic depend on: a non-empty
    /// list and an ActiveName that matches an entry.
    /// </summary>
    private void EnsureAtLeastOne()
    {
        if (Profiles.Count == 0)
        {
            Profiles.Add(BuiltinDefaults().First());
            ActiveName = Profiles[0].Name;
        }
        if (!Profiles.Any(p => string.Equals(p.Name, ActiveName, StringComparison.Ordinal)))
            ActiveName = Profiles[0].Name;
    }

    /// <summary>Beépített alapprofilok (maró, eszterga, plazma).</summary>
    public static List<PostProcessor> BuiltinDefaults()
    {
        // The returned list is new on every call, so callers may change it freely.
        return new List<PostProcessor>
        {
            new PostProcessor
            {
                // Names are matched ordinally, and IsLatheProfile picks the lathe entry in
                // ResolveFor; these built-ins rely on both.
                Name = "Maro-alap",
                Header = "(Program: {PROGRAM})\n(Datum: {DATE} {TIME})\nG17 G40 G90 G80\nG21\nG54",
                ToolChange = "M5\nT{TOOL} M6\n(Szerszam: {NAME} D={DIA})",
                SpindleOn = "S{RPM} {SPINDIR}",
                Coolant = "M8",
                SpindleOff = "M9\nM5",
                RapidMove = "G0 X{X} Y{Y} Z{Z}",
                LinearMove = "G1 X{X} Y{Y} Z{Z} F{F}",
                ArcMoveCW = "G2 X{X} Y{Y} I{I} J{J} F{F}",
                ArcMoveCCW = "G3 X{X} Y{Y} I{I} J{J} F{F}",
                Footer = "G0 Z5\nM5\nM30",
                ProgramEnd = "%",
            },
            new PostProcessor
            {
                Name = "Eszterga-CSS",
                Header = "(Program: {PROGRAM})\n(Datum: {DATE} {TIME})\nG18 G40 G90 G80\nG21\nG54",
                ToolChange = "M5\nT{TOOL2}{TOOL2}\n(Szerszam: {NAME})",
                SpindleOn = "G96 S{SFM} {SPINDIR}",
                Coolant = "M8",
                SpindleOff = "M9\nM5",
                RapidMove = "G0 X{X} Z{Z}",
                LinearMove = "G1 X{X} Z{Z} F{F}",
                ArcMoveCW = "G2 X{X} Z{Z} I{I} K{K} F{F}",
                ArcMoveCCW = "G3 X{X} Z{Z} I{I} K{K} F{F}",
                Footer = "G28 U0 W0\nM5\nM30",
                ProgramEnd = "%",
                IsLatheProfile = true,
            },
            new PostProcessor
            {
                Name = "Plazma",
                Header = "(Program: {PROGRAM})\n(Datum: {DATE} {TIME})\nG17 G40 G90 G80\nG21\nG54",
                ToolChange = "(Szerszam: {NAME})",
                SpindleOn = "M3",
                Coolant = "",
                SpindleOff = "M5",
                RapidMove = "G0 X{X} Y{Y}",
                LinearMove = "G1 X{X} Y{Y} F{F}",
                Footer = "M5\nM30",
                ProgramEnd = "%",
            },
        };
    }

    // ---------------- Preview generation ----------------

    /// <summary>Generates a numbered ("N&lt;num&gt; &lt;content&gt;") preview of the profile's blocks with
    /// sample values substituted, then applies <see cref="ApplyPostProcessRules"/>.</summary>
    public static string BuildPreview(PostProcessor p, bool latheMode)
    {
        // Line numbers start at N1 and increase only for lines actually written; empty blocks and
        // blank lines take no number.
        var sb = new StringBuilder();
        int n = 1;
        // Precision is clamped to 0..6 decimals, so out-of-range CoordinateDecimals values still
        // format.
        string fmt = "F" + Math.Clamp(p.CoordinateDecimals, 0, 6).ToString(CultureInfo.InvariantCulture);

        // AppendLine uses Environment.NewLine, which ApplyPostProcessRules then detects to choose
        // its line separator.
        void OutLine(string s) { sb.AppendLine($"N{n} {s}"); n++; }
        string FNum(double v) => v.ToString(fmt, CultureInfo.InvariantCulture);   // pl. "9.500"

        bool OutBlock(string t, Func<string, string>? subst)
        {
            // Blank templates are skipped entirely, so optional blocks add no lines.
            if (string.IsNullOrWhiteSpace(t)) return false;
            bool any = false;
            foreach (var raw in t.Replace("\r\n", "\n").Split('\n'))
            {
                // Only trailing whitespace is trimmed; leading spaces survive into the numbered
                // line.
                var trimmed = raw.TrimEnd(); if (string.IsNullOrWhiteSpace(trimmed)) continue;
                if (subst is not null) trimmed = subst(trimmed);
                OutLine(trimmed);
                any = true;
            }
            return any;
        }

        // 1. Header (+ esztergán G7/G95)
        OutBlock(p.Header, t => t.Replace("{DATE}", DateTime.Now.ToString("yyyy-MM-dd"))
                                 .Replace("{TIME}", DateTime.Now.ToString("HH:mm:ss"))
                                 .Replace("{PROGRAM}", latheMode ? "LATHE" : "MILL")
                                 .Replace("{MODE}", latheMode ? "G18" : "G17"));
        // Lathe mode adds the G7 and G95 lines after the header even if the profile's header has
        // none.
        if (latheMode) { OutLine("G7"); OutLine("G95"); }

        // 2. Szerszámcsere
        OutBlock(p.ToolChange, t => t.Replace("{TOOL}", "1").Replace("{TOOL2}", "01")
                                     .Replace("{NAME}", "Sample")
                                     .Replace("{DIA}", FNum(6.0)));

        // 3. Spindle
        OutBlock(p.SpindleOn, t => t.Replace("{RPM}", "1500").Replace("{SFM}", "150").Replace("{SPINDIR}", "M3")
                                    .Replace("{MODE}", latheMode ? "G97" : ""));

        // 4. Hűtés
        OutBlock(p.Coolant, null);

        // 5. Gyors/lineáris mozgás
        OutBlock(p.RapidMove, t => t.Replace("{X}", FNum(10)).Replace("{Y}", latheMode ? FNum(0) : FNum(20)).Replace("{Z}", FNum(5)));
        // In lathe mode {Y} becomes 0, so a mill template on a lathe preview still renders
        // "Y0.000" instead of a raw placeholder.
        OutBlock(p.LinearMove, t => t.Replace("{X}", FNum(10)).Replace("{Y}", latheMode ? FNum(0) : FNum(20)).Replace("{Z}", FNum(-1)).Replace("{F}", FNum(200)));

        // 6. Spindle ki
        OutBlock(p.SpindleOff, null);

        // 7. Footer
        OutBlock(p.Footer, t => t.Replace("{DATE}", DateTime.Now.ToString("yyyy-MM-dd")).Replace("{TIME}", DateTime.Now.ToString("HH:mm:ss"))
                                 .Replace("{PROGRAM}", latheMode ? "LATHE" : "MILL"));

        // 8. Programvég
        OutBlock(p.ProgramEnd, null);

        // The numbered text then goes through modal filtering; the "N<n> " prefix is what the
        // motion regex's pre group matches.
        return ApplyPostProcessRules(p, sb.ToString());
    }

    /// <summary>
    /// When <see cref="PostProcessor.OmitModalMotion"/> is set, removes the G0–G3 motion word when it
    /// repeats the previous motion mode, and removes an F word whose value equals the previous F value.
    /// Returns the text unchanged otherwise.
    /// </summary>
    public static string ApplyPostProcessRules(PostProcessor? p, string gcode)
    {
        // Null profile, flag off, or empty text all return the input as is.
        if (p is null || !p.OmitModalMotion || string.IsNullOrEmpty(gcode)) return gcode;

        // The detected separator is used to rejoin, so output keeps CRLF when the input had any
        // CRLF.
        var newline = gcode.Contains("\r\n") ? "\r\n" : "\n";
        var arr = gcode.Replace("\r\n", "\n").Split('\n');

        // Last motion mode (G0..G3)
        string? lastMotion = null;
        // Last F value
        string? lastF = null;
        // The lookbehind stops matching F inside a word, such as a letter right before it. Only
        // the first F on a line is checked.
        var reF = new System.Text.RegularExpressions.Regex(@"(?<![A-Za-z])F([+-]?\d+(?:\.\d+)?)",
                                                          System.Text.RegularExpressions.RegexOptions.Compiled);

        for (int i = 0; i < arr.Length; i++)
        {
            // --- Modal motion
            var mm = System.Text.RegularExpressions.Regex.Match(arr[i],
                @"^(?<pre>(?:\s*N\d+\s+)?)(?<g>G0?[0-3])(?<rest>\s+[A-Z].*)$");
            if (mm.Success)
            {
                // G00..G03 is normalized to G0..G3 before comparing
                var g = mm.Groups["g"].Value;
                // "G01" and "G1" compare equal, so a mode switch written with a leading zero is
                // not treated as a change.
                var motion = (g.Length == 3 && g[1] == '0') ? "G" + g[2] : g;
                if (motion == lastMotion)
                {
                    // Ugyanaz a mozgásmód: a G-szót nem kell megismételni.
                    var rest = mm.Groups["rest"].Value.TrimStart();
                    // The N prefix is kept and the whitespace between G and the rest is dropped:
                    // "N7 G1 X1" becomes "N7 X1".
                    arr[i] = mm.Groups["pre"].Value + rest;
                }
                else lastMotion = motion;
            }

            // --- Repeated feedrate
            var cur = arr[i];
            var mf = reF.Match(cur);
            if (mf.Success)
            {
                var num = mf.Groups[1].Value;
                // Normalizing the number makes "200.000" and "200" compare equal. A value that
                // fails to parse is compared as raw text.
                if (double.TryParse(num, System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out var vv))
                    num = vv.ToString("0.###############", System.Globalization.CultureInfo.InvariantCulture);
                if (num == lastF)
                {
                    // Ugyanaz az F érték: eltávolítjuk a szomszédos szóközzel együtt.
                    int st = mf.Index, en = mf.Index + mf.Length;
                    // One adjacent space is removed, preferring the trailing one: "X1 F200 Z2"
                    // becomes "X1 Z2".
                    if (en < cur.Length && cur[en] == ' ') en++;
                    else if (st > 0 && cur[st - 1] == ' ') st--;
                    cur = cur.Remove(st, en - st);
                    // A line left with only spaces becomes empty; it is kept as an empty line, not
                    // removed.
                    if (string.IsNullOrWhiteSpace(cur)) cur = string.Empty;
                    arr[i] = cur;
                }
                else lastF = num;
            }
        }
        return string.Join(newline, arr);
    }

    private sealed class PersistedDoc
    {
        /// <summary>
        /// Wire shape of postprocessor.json; the Profiles property name is also what Load looks for
        /// to detect this layout.
        /// </summary>
        public string ActiveName { get; set; } = "";
        public List<PostProcessor> Profiles { get; set; } = new();
    }
}
