/*
 * Holds a fixed catalogue of real sets. Each entry has a model key, a display name, a set number,
 * a release year and a group label. The list is built once as a static read-only list, and an
 * ordinal dictionary keyed on Model is derived from it so Find can look entries up.
 */
namespace ValteTor.Core;

/// <summary>Real LEGO models that keep their own part composition.</summary>
public sealed record BrickRealTownSet(string Model, string Name, string SetNumber, int Year, string Group);

/// <summary>
/// Verified LEGO model numbers for authentic Brick Town replicas.
/// </summary>
public static class BrickRealTownSetCatalog
{
    /// <summary>
    /// A standalone group label; none of the entries in All uses it as its Group value.
    /// </summary>
    public const string BookGroup = "Echte sets";

    /// <summary>
    /// Model is the lookup key and differs from SetNumber for most entries, because many keys carry
    /// a prefix such as "omr-" or "disney-". Entries of the same Group sit next to each other, and
    /// their order is the order callers see.
    /// </summary>
    public static IReadOnlyList<BrickRealTownSet> All { get; } =
    [
        new("10278", "Politiebureau", "10278", 2021, "Gebouwen"),
        new("10297", "Boetiekhotel", "10297", 2022, "Gebouwen"),
        new("31153", "Modern huis", "31153", 2024, "Gebouwen"),
        new("21325", "Middeleeuwse smid", "21325", 2021, "Gebouwen"),

        new("ninjago-10315", "Rustige tuin", "10315", 2023, "Tuinen"),
        new("disney-10359", "Fonteintuin", "10359", 2025, "Tuinen"),

        new("omr-10280", "Bloemenboeket", "10280", 2021, "Planten"),
        new("omr-10281", "Bonsaiboom", "10281", 2021, "Planten"),
        new("omr-10349", "Vrolijke planten", "10349", 2025, "Planten"),

        new("omr-40783", "Koraalrif-diorama", "40783", 2025, "Dioramas"),
        new("omr-40782", "Tropisch regenwoud-diorama", "40782", 2025, "Dioramas"),
        new("omr-31203", "Wereldkaart", "31203", 2021, "Dioramas"),

        new("disney-40456", "Mickey Mouse", "40456", 2021, "Figuren"),
        new("disney-40457", "Minnie Mouse", "40457", 2021, "Figuren"),
        new("ninjago-40466", "Chinees nieuwjaar: panda's", "40466", 2021, "Figuren"),
        new("omr-40440", "Duitse herder met puppy", "40440", 2021, "Figuren"),
        new("omr-40441", "Korthaarkat met kitten", "40441", 2021, "Figuren"),

        new("omr-10294", "Titanic", "10294", 2021, "Voertuigen"),
        new("space-10283", "NASA Space Shuttle Discovery", "10283", 2021, "Voertuigen"),
        new("veh-40448", "Oldtimer", "40448", 2021, "Voertuigen"),
        new("omr-10295", "Porsche 911 Turbo en 911 Targa", "10295", 2021, "Voertuigen"),
        new("omr-10298", "Vespa 125", "10298", 2022, "Voertuigen"),

        new("omr-42122", "Jeep Wrangler", "42122", 2021, "Technic"),
        new("omr-42121", "Zware graafmachine", "42121", 2021, "Technic"),
        new("omr-42123", "McLaren Senna GTR", "42123", 2021, "Technic"),
        new("omr-42124", "Terreinbuggy", "42124", 2021, "Technic"),
        new("omr-42116", "Schranklader", "42116", 2021, "Technic"),
        new("omr-42125", "Ferrari 488 GTE AF Corse #51", "42125", 2021, "Technic"),
        new("omr-42120", "Reddingshovercraft", "42120", 2021, "Technic"),
        new("omr-42129", "Mercedes-Benz Zetros 4x4-trialtruck", "42129", 2021, "Technic"),
        new("omr-42131", "Cat D11-bulldozer", "42131", 2021, "Technic")
    ];

    /// <summary>
    /// Static initializers run in textual order, so All already exists when this runs. ToDictionary
    /// throws on a duplicate Model during type initialization, so every Model must stay unique.
    /// Ordinal matching is exact and case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, BrickRealTownSet> ById =
        All.ToDictionary(set => set.Model, StringComparer.Ordinal);

    /// <summary>
    /// A null model returns null before the dictionary is touched, because TryGetValue would throw
    /// on a null key. For example, Find("10278") returns the police station, but Find("10315")
    /// returns null because that set's key is "ninjago-10315".
    /// </summary>
    public static BrickRealTownSet? Find(string? model)
        => model is not null && ById.TryGetValue(model, out BrickRealTownSet? set) ? set : null;
}
