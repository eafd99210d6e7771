/*
 * Immutable records hold loaded UI kit data (worlds, looks, themes, the source and any problems
 * found), and themes answer colour and size lookups by name.
 */
namespace ValteTor.Ui;

public sealed record UiWorld(
    string Id,
    string Title,
    string Tagline,
    string Description,
    string Accent,
    string Start,
    string Edition,
    int Seed,
    string Save,
    string Note);

public sealed record UiLook(
    string Id,
    string Name,
    int? Figure,
    IReadOnlyDictionary<string, string> Parts);

public sealed record UiTheme(
    string Id,
    string Name,
    IReadOnlyDictionary<string, uint> Colours,
    IReadOnlyDictionary<string, int> Sizes)
{
    /// <summary>Colour by name; unknown names read as magenta.</summary>
    public uint Colour(string name) => Colours.TryGetValue(name, out uint c) ? c : 0xFFFF00FF;

    /// <summary>
    /// A missing size name gives the caller's fallback, or 0 when none is passed; Size("pad", 4)
    /// returns 4 if "pad" is absent.
    /// </summary>
    public int Size(string name, int fallback = 0) => Sizes.TryGetValue(name, out int s) ? s : fallback;
}

public sealed record UiKitData(
    UiMenu Menu,
    UiSettings Settings,
    UiHud Hud,
    IReadOnlyList<UiWorld> Worlds,
    IReadOnlyList<UiLook> Looks,
    IReadOnlyList<UiTheme> Themes,
    string Source,
    IReadOnlyList<string> Problems)
{
    /// <summary>
    /// The id match ignores case, so "Dark" finds "dark"; an unknown id falls back to the first
    /// theme, so Themes needs at least one entry.
    /// </summary>
    public UiTheme ThemeOrFirst(string id) =>
        Themes.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase))
        ?? Themes[0];
}
