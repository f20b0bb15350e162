namespace MineTia.Ui;

/// Maps a tool's color key onto the app's own theme so analysis objects read as
/// part of the interface, falling back to the theme accent for unknown keys.
public static class AnalysisPalette
{
    public static readonly string[] Keys = { "bid", "ask", "folder", "yellow", "green", "accent" };

    /// The CSS custom property a key resolves to. Drawing values stay symbolic so
    /// they follow theme changes; only the chart canvas needs a literal.
    public static string CssVar(string key) => key switch
    {
        "bid"    => "--acc-bid",
        "ask"    => "--acc-ask",
        "folder" => "--acc-gold",
        "yellow" => "--yellow",
        "green"  => "--green",
        _        => "--accent",
    };

    /// <summary>
    /// Unknown keys still give a valid expression, because CssVar falls back to the accent
    /// variable.
    /// </summary>
    public static string Css(string key) => $"var({CssVar(key)})";

    /// <summary>
    /// Wraps any int, negative included, onto a key: Next(-1) gives ((-1 % 6) + 6) % 6 = 5, which
    /// is "accent", and Next(7) gives "ask".
    /// </summary>
    public static string Next(int index) => Keys[((index % Keys.Length) + Keys.Length) % Keys.Length];
}
