namespace CncController.Localization;

/// <summary>
/// Looks up user texts by key in the <see cref="Strings"/> tables: the Hungarian text, else the
/// English one, else the key itself.
/// </summary>
public static class Loc
{
    /// <summary>The text of <paramref name="key"/>.</summary>
    public static string Get(string key) =>
        Strings.Hu.TryGetValue(key, out var text) || Strings.En.TryGetValue(key, out text) ? text : key;

    /// <summary>The text of <paramref name="key"/> formatted with <paramref name="args"/>.</summary>
    public static string Format(string key, params object?[] args) => string.Format(Get(key), args);
}
