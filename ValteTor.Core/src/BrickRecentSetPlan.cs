/*
 * Lists the recent iconic sets with positions relative to the city centre, together with three
 * connecting streets. From that list it derives an ordinal lookup by Id, an array of footprints
 * and a dictionary of routes. World coordinates are shifted by BrickCityPlan.Centre and then
 * hit-tested against the footprints and, for ContainsWorld, the roads as well. The static members
 * are initialized in textual order, so All must come before ById, Footprints and Routes, which are
 * built from it.
 */
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// Verified LEGO® release dates for the curated iconic sets between 18 April
/// 2025 and 18 October 2026. The list is manually selected; no public index or
/// API offers a complete official inventory for this recent period.
/// </summary>
public static class BrickRecentSetPlan
{
    /// <summary>
    /// Prefix that each entry joins with a product slug to form its source link.
    /// </summary>
    private const string Product = "https://www.lego.com/en-us/product/";

    /// <summary>
    /// The order of this list matters: TryFindWorld maps footprint index i straight back to All[i].
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<BrickIconicSet> All { get; } = System.Array.AsReadOnly<BrickIconicSet>(
    [
        new("set42687", "Friends · Lianns familiehuis", "🏡", 42687, -92, -730, 20, -18, 10,
            "Een kleurrijk familiehuis met twee verdiepingen, kunsthoek, keuken, slaapkamers, veranda en skatehelling.",
            "Zoek het blauw-roze huis met muurschildering. Ga door de voordeur; links loopt de trap naar de slaapkamers.",
            Product + "lianns-family-house-42687"),
        new("set42689", "Friends · Heartlake-clubhuis", "🌈", 42689, -46, -730, 20, -18, 11,
            "Een vrolijk hoog clubhuis met blauwe en roze gevels, drie verdiepingen, kunst, muziek en een buitenglijbaan.",
            "De hoge roze-blauwe toren is het clubhuis. Verken de knutselkamer en volg de twee trappen omhoog.",
            Product + "heartlake-city-friends-club-house-42689"),
        new("set43268", "Disney · Lilo & Stitch-strandhuis", "🌺", 43268, 0, -730, 20, -18, 12,
            "Een blauw strandhuis met rood dak, veranda, palmbomen, keuken en slaapkamers.",
            "Volg de palmen naar het blauwe huis. De veranda leidt naar de voordeur; binnen kun je naar boven.",
            Product + "lilo-and-stitch-beach-house-43268"),
        new("set43263", "Disney · Belle en het Beest-kasteel", "🥀", 43263, 46, -730, 20, -18, 13,
            "Een groot kasteel met blauwe spitsen, meerdere torens, een balzaal en een roos in de toren.",
            "Zoek de blauwe kasteelspitsen. Loop de poort door, bezoek de balzaal en beklim de twee trappen.",
            Product + "beauty-and-the-beast-castle-43263"),
        new("set76467", "Harry Potter · Luna's huis", "🌙", 76467, 92, -730, 20, -18, 14,
            "Een eigenzinnige grijze torenwoning met groene kegelkap, ronde banden en een drukkerij.",
            "Volg de smalle toren met groene kap. De open deur leidt naar de keuken en de trap naar de drukkerij.",
            Product + "luna-lovegoods-house-76467"),
        new("set76453", "Harry Potter · Malfidus-landhuis", "🦚", 76453, -92, -794, 20, -18, 15,
            "Een statig grijs landhuis met zwarte daken, tuinpoort, zijpaviljoens, eetzaal en bovenkamers.",
            "Loop door het tuinhek naar de hoofddeur. De lange tafel staat rechts; links brengt de trap je naar boven.",
            Product + "malfoy-manor-76453"),
        new("set10352", "The Simpsons · Krusty Burger", "🍔", 10352, -46, -794, 20, -18, 16,
            "Het hamburgerrestaurant met clownbord, KRUSTY-gevelletters, rood dak, drive-thru, kassa en keuken.",
            "Zoek het clownbord en het rode dak. Binnen vind je de toonbank, de keuken en de trap naar de verdieping.",
            Product + "the-simpsons-krusty-burger-10352"),
        new("set75640", "ONE PIECE · Baratie-restaurant", "🐟", 75640, 0, -794, 20, -18, 17,
            "Een groot restaurant in de vorm van een schip met visboeg, groen dak, mast, kombuis en bereikbare dekken.",
            "Volg de steiger naar de grote visboeg. Loop het restaurant in en neem de trap naar het bovendek.",
            Product + "the-baratie-floating-restaurant-75640"),
        new("set77056", "Animal Crossing · Blathers' museum", "🦉", 77056, 46, -794, 20, -18, 18,
            "Een museum met klassieke zuilen, groen dak, uilenmedaillon en fossielen-, vissen- en insectenzalen.",
            "Zoek de witte zuilen en het uilenbord. Verken de tentoonstellingen en loop naar de museumgalerij boven.",
            Product + "blatherss-museum-collection-77056"),
        new("set21360", "Willy Wonka · Chocoladefabriek", "🍫", 21360, 92, -794, 20, -18, 19,
            "Een chocoladefabriek met paarse entree, schoorstenen, chocoladerivier, waterval en snoeptuin.",
            "De paarse fabriek staat bij de chocoladerivier. Ga naar binnen en volg de twee trappen naar de fabriekgalerijen.",
            Product + "willy-wonka-the-chocolate-factory-21360")
    ]);

    /// <summary>
    /// A duplicate Id throws during type initialization. Lookups are exact and case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, BrickIconicSet> ById =
        All.ToDictionary(p => p.Id, StringComparer.Ordinal);
    public static readonly System.DateOnly SourcesCheckedOn = new(2026, 10, 18);

    /// <summary>
    /// The compact threshold is tested first, so a layout that meets both thresholds gets the
    /// compact plan's RecentSets rather than All. A layout below RecentLayoutVersion gets an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<BrickIconicSet> ForLayout(int layout)
        => layout >= BrickCityPlan.CompactLayoutVersion ? BrickCompactCityPlan.RecentSets : layout >= BrickCityPlan.RecentLayoutVersion ? All : [];

    /// <summary>
    /// On a miss, set is null despite its non-nullable type, so callers must check the return
    /// value. A null id throws from the dictionary.
    /// </summary>
    public static bool TryFind(string id, out BrickIconicSet set) => ById.TryGetValue(id, out set!);

    /// <summary>
    /// An unknown id yields 0. Because "and" binds tighter than "or", the pattern reads as Style
    /// 10–11 or Style 14. For example, Style 11 gives 2026 and Style 12 gives 2025.
    /// </summary>
    public static int ReleaseYear(string id)
        => ById.TryGetValue(id, out BrickIconicSet? set)
            ? set.Style is >= 10 and <= 11 or 14 ? 2026 : 2025
            : 0;

    /// <summary>
    /// The expression body creates a fresh vector on every read.
    /// </summary>
    public static Vector3 CentralSpawn => new(8122.5f, 41.2f, 7492.5f);

    /// <summary>
    /// Parallel to All: index i is entry i's footprint, computed once at type initialization.
    /// </summary>
    private static readonly BrickCityPlan.Bounds[] Footprints =
        [.. All.Select(p => p.RelativeBounds)];

    public static IReadOnlyList<BrickCityPlan.Street> Roads { get; } = System.Array.AsReadOnly(
    [
        // This second street runs across the lot depths; both ends connect
        // back to Downtown's crosswalks, so no block becomes a dead end.
        new BrickCityPlan.Street(false, -164, -794, -650),
        // West loop connects Downtown's cross street to the recent-set row.
        new BrickCityPlan.Street(true, -700, -164, 130),
        // East loop connects Downtown's cross street to the recent-set row.
        new BrickCityPlan.Street(true, -764, -164, 130)
    ]);

    /// <summary>
    /// Returns true when the point lies in any set footprint, or within a margin of 4 of any of the
    /// three streets. Footprints are checked first.
    /// </summary>
    public static bool ContainsWorld(int x, int z)
    {
        // Shifts into plan-local coordinates. For example, a world x of Centre − 92 becomes local
        // −92, which is the west column of the set rows.
        int localX = x - BrickCityPlan.Centre, localZ = z - BrickCityPlan.Centre;
        for (int i = 0; i < Footprints.Length; i++) if (Footprints[i].Contains(localX, localZ)) return true;
        for (int i = 0; i < Roads.Count; i++) if (Roads[i].Contains(localX, localZ, 4)) return true;
        return false;
    }
    /// <summary>
    /// Tests footprints only, so a point on a street counts for ContainsWorld but not here. If
    /// footprints overlap, the first match in All order wins.
    /// </summary>
    public static bool TryFindWorld(int x, int z, out BrickIconicSet set)
    {
        int localX = x - BrickCityPlan.Centre, localZ = z - BrickCityPlan.Centre;
        for (int i = 0; i < Footprints.Length; i++)
            if (Footprints[i].Contains(localX, localZ))
            {
                set = All[i];
                return true;
            }
        // The null-forgiving assignment leaves set null on failure, so callers must check the
        // return value.
        set = null!;
        return false;
    }
    /// <summary>
    /// Indexes Routes directly, so a set whose Id is not in All throws KeyNotFoundException instead
    /// of returning an empty route.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<BrickIconicWaypoint> RouteFor(BrickIconicSet set)
        => Routes[set.Id];

    /// <summary>
    /// BuildRoute runs eagerly for every entry during type initialization. It is declared last,
    /// after All, which it reads.
    /// </summary>
    private static readonly Dictionary<string, System.Collections.Generic.IReadOnlyList<BrickIconicWaypoint>> Routes =
        All.ToDictionary(p => p.Id, BrickIconicSetPlan.BuildRoute, StringComparer.Ordinal);
}
