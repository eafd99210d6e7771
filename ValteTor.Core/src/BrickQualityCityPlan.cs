/*
 * Holds the fixed catalogue of twelve quality buildings, plus the plan-local bounds and the spawn
 * point that place this quarter of the town. World cells become plan-local by subtracting
 * BrickCityPlan.Centre on each axis, and are then tested against Bounds or the extra strip.
 * TryFind looks up a catalogue entry by id. ForLayout picks this catalogue, the compact plan's
 * list or nothing, according to the layout version.
 */
using System.Numerics;

namespace ValteTor.Core;

public static partial class BrickQualityCityPlan
{
    /// <summary>
    /// Each entry adds its own slug to this prefix to build its SourceUrl.
    /// </summary>
    private const string Product = "https://www.lego.com/en-us/product/";

    /// <summary>
    /// Entries are X, Z relative to the plan origin, then quarter turns, width, depth, storeys,
    /// colour, style and lift.
    /// </summary>
    public static IReadOnlyList<BrickQualityCityBuilding> All { get; } =
    [
        new("quality10243", "Parijs restaurant en dakterras", 10243, -80, -943, 0, 12, 16, 2, 28, 1, 0, $"{Product}parisian-restaurant-10243",
            "Groene restaurantgevel, wit sierwerk, een diep mansardedak met dakkapellen en een ingericht zijterras."),
        new("quality10246", "Detectivebureau en kapperspassage", 10246, -57, -941, 0, 10, 14, 3, 322, 2, 0, $"{Product}detectives-office-10246",
            "Twee ongelijke gevelhelften, een vrij toegankelijke zijpassage, kapperszaak en een watertoren op het dak."),
        new("quality10270", "Boekwinkel met erkerwoning", 10270, -37, -941, 0, 10, 14, 2, 5, 3, .2, $"{Product}bookshop-10270",
            "Een smalle boekwinkel met hoge erker, rood puntdak, leeswoning, boekenkasten en een boom voor de deur."),
        new("quality10224", "Stadhuis aan het fonteinplein", 10224, 0, -959, 0, 18, 18, 3, 21, 0, .6, $"{Product}town-hall-10224",
            "Een breed rood stadhuis met witte ronde zuilen, monumentale portiek, raadzaal en een hoge kloktoren."),
        new("quality10297", "Boetiekhotel met hoektoren", 10297, 35, -943, 0, 14, 16, 3, 222, 4, 0, $"{Product}boutique-hotel-10297",
            "Een trapsgewijs kleiner wordend hotel met ronde dakkoepel, balkons en een groene zijtuin."),
        new("quality10197", "Historische brandweerkazerne", 10197, 65, -942, 0, 18, 16, 2, 21, 5, 0, $"{Product}fire-brigade-10197",
            "Een rode bakstenen kazerne met hoge inrijpoort, witte banden, klokkentoren en bereikbaar bovenverblijf."),
        new("quality21330", "Home Alone huis met veranda", 21330, -77, -897, 2, 20, 18, 2, 21, 6, .4, $"{Product}lego-ideas-home-alone-21330",
            "Een breed symmetrisch woonhuis met witte entree, zijvleugels, steile zwarte daken, dakkapellen en twee schoorstenen."),
        new("quality10218", "Dierenwinkel en getrapt stadshuis", 10218, -49, -899, 2, 10, 16, 2, 322, 7, 0, $"{Product}pet-shop-10218",
            "Een blauwe winkel met etalages, aparte rode woongevel, getrapte daklijn en een ingerichte bovenwoning."),
        new("quality10260", "Retro diner met zonnig terras", 10260, -28, -901, 2, 12, 12, 1, 222, 8, 0, $"{Product}downtown-diner-10260",
            "Een laag roze diner met grote glazen etalage, afgeronde witte dakrand, rode barkrukken en een terras."),
        new("quality10312", "Jazzclub en pizzeria", 10312, 29, -897, 2, 12, 16, 3, 21, 9, 0, $"{Product}jazz-club-10312",
            "Een hoge rode club naast een lage gele pizzeria, donkerblauwe entree, podium, instrumenten en een groen dakterras."),
        new("quality10251", "Bank met witte booggalerij", 10251, 53, -899, 2, 14, 14, 2, 194, 10, .2, $"{Product}brick-bank-10251",
            "Een stenen bank met uitgesproken witte zuilen, hoge boogramen, balies en een kluisruimte."),
        new("quality10264", "Hoekgarage met pompplaats", 10264, 80, -898, 2, 18, 16, 2, 21, 11, 0, $"{Product}corner-garage-10264",
            "Een open werkplaats onder een terugliggende bovenwoning, pompplaats, brede luifel en een groendak.")
    ];

    /// <summary>
    /// These bounds are in plan-local coordinates, not world coordinates.
    /// </summary>
    public static BrickCityPlan.Bounds Bounds => new(-184, -994, 112, -878);

    /// <summary>
    /// This is a world position. X is the plan origin plus half a cell, and Z 7271.5 is local
    /// -920.5, inside the avenue rows -926 to -914 that TryPavingColour paves.
    /// </summary>
    public static Vector3 CentralSpawn => new(8192.5f, 41.2f, 7271.5f);

    /// <summary>
    /// Takes world cells. TryPavingColour calls it first and treats a false result as lying outside
    /// the town. For example, local Z -850 lies past Bounds' edge at -878, yet it still passes
    /// through the strip when local X is within 10 of -164.
    /// </summary>
    public static bool ContainsWorld(int x, int z)
    {
        // Subtracting the origin puts the point in the same frame as Bounds. For example, world X
        // 8028 becomes local -164, the centre line of the strip.
        var localX = x - BrickCityPlan.Centre;
        var localZ = z - BrickCityPlan.Centre;
        // It also takes in a strip 21 cells wide centred on local X -164, reaching south past the
        // bounds to Z -794.
        return Bounds.Contains(localX, localZ) || (Math.Abs(localX + 164) <= 10 &&
            localZ >= -980 && localZ <= -794);
    }

    /// <summary>
    /// Scans All in order using ordinal, case-sensitive string equality. If two entries share an
    /// id, the first one wins; an unknown or differently cased id gives false.
    /// </summary>
    public static bool TryFind(
        string id, out BrickQualityCityBuilding building)
    {
        // The catalogue is a short fixed list, so a linear scan is used rather than a dictionary.
        foreach (var candidate in All)
            if (candidate.Id == id)
            {
                building = candidate;
                return true;
            }

        // On failure building is null despite the non-nullable type, so read it only after a true
        // result.
        building = null!;
        return false;
    }

    /// <summary>
    /// The order matters: layouts 8 and up take the compact set, only layout 7 uses All, and
    /// anything lower gets none.
    /// </summary>
    public static IReadOnlyList<BrickQualityCityBuilding> ForLayout(int layout) =>
        layout switch
        {
            >= BrickCityPlan.CompactLayoutVersion => BrickCompactCityPlan.QualityBuildings,
            >= BrickCityPlan.QualityLayoutVersion => All,
            _ => []
        };
}
