/*
 * Catalogues the themed districts of the brick city and picks which set applies to a given layout
 * version. The nine base districts in All are extended one district at a time into successive
 * lists, each built from the one before, and ForLayout returns the first list whose version
 * threshold the caller meets. ContainsWorld tests a world coordinate against the base districts
 * other than city and friends, and against the connecting Roads, using offsets from
 * BrickCityPlan.Centre.
 */
namespace ValteTor.Core;

public static class BrickThemeDistricts
{
    /// <summary>
    /// Thresholds are tested in the written order and the first one met wins. A version below
    /// SpectacleLayoutVersion falls back to All, and from CompactLayoutVersion up the list comes
    /// from BrickCompactCityPlan rather than this class.
    /// </summary>
    public static IReadOnlyList<BrickThemeDistrict> ForLayout(int version) => version >= BrickCityPlan.CompactLayoutVersion
        ? BrickCompactCityPlan.Districts
        : version >= BrickCityPlan.QualityLayoutVersion ? QualityDistricts : version >= BrickCityPlan.RecentLayoutVersion ? RecentDistricts : version >= BrickCityPlan.IconicLayoutVersion ? IconicDistricts : version >= BrickCityPlan.SpectacleLayoutVersion ? SpectacleDistricts : All;


    /// <summary>
    /// Static initializers run in textual order, so All must stay above the lists built from it; if
    /// it moved below them, their Append calls would read null and type initialization would fail.
    /// </summary>
    public static IReadOnlyList<BrickThemeDistrict> All { get; } = Array.AsReadOnly(new[]
    {
        new BrickThemeDistrict("city", "LEGO City", 0, -73, 150,
            "Winkelstraten, brandweer, politie, station en dertig speelplekken."),
        new BrickThemeDistrict("friends", "LEGO Friends", 90, 0, 90,
            "Pastelkleurige huizen, café, bakkerij, muziek en groene binnentuinen."),
        new BrickThemeDistrict("western", "LEGO Western", -310, -73, 66,
            "Een houten frontierstraat met saloon, sheriff, bank en watertoren."),
        new BrickThemeDistrict("knights", "LEGO Ridders", 310, 164, 62,
            "Een groot kasteel: loop door de poort en beklim de torens en weergang."),
        new BrickThemeDistrict("pirates", "LEGO Piratenhaven", -300, 300, 80,
            "Een piratenschip om te betreden, een houten kade, palmen en een vuurtoren."),
        new BrickThemeDistrict("space", "LEGO Ruimtekolonie", 112, -285, 90,
            "Ruimtebasis met lanceerplatform, observatorium en oefenkraters."),
        new BrickThemeDistrict("polar", "LEGO Poolonderzoek", -310, -300, 75,
            "Witte bouwplaten, een poolstation, iglo en een bevroren meer."),
        new BrickThemeDistrict("jungle", "LEGO Jungleruïnes", 330, -170, 68,
            "Een beklimbare trappentempel, ruïnes en grote bomen van echte bladonderdelen."),
        new BrickThemeDistrict("racing", "LEGO Race & Techniek", 200, 0, 65,
            "Stap met X in een raceauto, rijd het circuit en bezoek de pitstraat."),
    });

    public static bool ContainsWorld(int x, int z)
    {
        int dx = x - BrickCityPlan.Centre;
        int dz = z - BrickCityPlan.Centre;
        // Each district is a square of half-width Radius around (X, Z), not a circle. With dx =
        // 300 and dz = 170, the knights district at (310, 164) with radius 62 matches, because
        // both 10 and 6 are within 62. Only the nine entries of All are tested, never the
        // districts appended later.
        return All.Any(d => d.Id is not "city" and not "friends" && Math.Abs(dx - d.X) <= d.Radius && Math.Abs(dz - d.Z) <= d.Radius)
            || Roads.Any(s => s.Contains(dx, dz, 4));
    }

    /// <summary>
    /// Each later list copies its predecessor and appends one district, so the counts run 10, 11,
    /// 12 and 13, and the earlier lists stay unchanged.
    /// </summary>
    public static IReadOnlyList<BrickThemeDistrict> SpectacleDistricts { get; } = Array.AsReadOnly(All.Append(
        new BrickThemeDistrict("modular", "LEGO Modulaire stad", 0, -430, 110,
            "Tien setgebouwen op minifiguurschaal: loop naar binnen, beklim de trappen en bezoek de ruimtebasis aan de boulevard.")).ToArray());

    public static IReadOnlyList<BrickThemeDistrict> IconicDistricts { get; } = Array.AsReadOnly(SpectacleDistricts.Append(
        new BrickThemeDistrict("iconic", "LEGO Iconische sets", 0, -600, 180,
            "Tien herkenbare setlocaties: kasteel, boomhut, smid, spookhuis, bioscoop, vuurtoren, piratenbaai, fort, ninjatempel en visserswinkel. Kies een eigen doelpijl naar de ingang.")).ToArray());


    public static IReadOnlyList<BrickThemeDistrict> RecentDistricts { get; } = Array.AsReadOnly(IconicDistricts.Append(
        new BrickThemeDistrict("recent", "LEGO Nieuwe setwerelden", 0, -750, 150,
            "Tien sets uit 2025–2026: bezoek Friends-huizen, Disney-kastelen, magische huizen, Krusty Burger, Baratie, het museum en Wonka. Kies jouw eigen route in Nieuw.")).ToArray());

    public static IReadOnlyList<BrickThemeDistrict> QualityDistricts { get; } = Array.AsReadOnly(RecentDistricts.Append(
        new BrickThemeDistrict("quality", "LEGO Stadsplein", 0, -930, 120,
            "Een compact stadsplein met twaalf verschillende setinterpretaties: restaurant, boekwinkel, hotel, brandweerkazerne, Home Alone, jazzclub en bank. Glazen puien, dakvormen en ingerichte verdiepingen.")).ToArray());

    /// <summary>
    /// These streets use the same centre-relative coordinates that ContainsWorld passes to
    /// Contains.
    /// </summary>
    public static IReadOnlyList<BrickCityPlan.Street> Roads { get; } = Array.AsReadOnly(new[]
    {
        new BrickCityPlan.Street(true, -73, -374, -164),
        new BrickCityPlan.Street(true, 164, 164, 268),
        new BrickCityPlan.Street(false, -374, -300, 244),
        new BrickCityPlan.Street(true, -250, -374, -300),
        new BrickCityPlan.Street(true, 244, -374, -310),
        new BrickCityPlan.Street(false, 66, -340, -164),
        new BrickCityPlan.Street(true, -285, 66, 112),
        new BrickCityPlan.Street(false, 226, -164, -140),
        new BrickCityPlan.Street(true, -140, 226, 330),
    });
}
