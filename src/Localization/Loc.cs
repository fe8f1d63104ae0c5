namespace CncController.Localization;

/// <summary>
/// Looks up user texts by key in the <see cref="Strings"/> tables. The current language is
/// Hungarian unless <see cref="Language"/> is set to "en". A key missing from the current table
/// falls back to the other language, then to the key itself.
/// </summary>
public static class Loc
{
    /// <summary>Current language code: "hu" (default) or "en".</summary>
    public static string Language { get; set; } = "hu";

    /// <summary>The text of <paramref name="key"/> in the current language.</summary>
    public static string Get(string key)
    {
        var (primary, secondary) = Language == "en" ? (Strings.En, Strings.Hu) : (Strings.Hu, Strings.En);
        if (primary.TryGetValue(key, out var text)) return text;
        if (secondary.TryGetValue(key, out text)) return text;
        return key;
    }

    /// <summary>The text of <paramref name="key"/> formatted with <paramref name="args"/>.</summary>
    public static string Format(string key, params object?[] args) => string.Format(Get(key), args);
}
