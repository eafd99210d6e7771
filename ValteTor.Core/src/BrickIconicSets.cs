/*
 * Defines a fixed catalogue of ten landmark building sets on the city plan, each with a footprint,
 * an entrance and a walkable visitor route. A set's Style picks its main room layout, and
 * BuildRoute turns that room into waypoints: the approach, style-specific detours, two stair
 * flights per upper storey and extra decks for some styles. The static plan class builds its
 * lookups, footprints and routes once from All, so All must be initialised before the fields that
 * read it, and footprint index i matches set All[i]. Hit tests first subtract BrickCityPlan.Centre
 * from world coordinates to get plan-relative ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// A rectangular room given by a corner (X, Z), its size and a storey count; the derived properties
/// place the stair and the gallery line relative to the room's far Z edge.
/// </summary>
public readonly record struct BrickIconicRoom(
    int X, int Z, int Width, int Depth, int Storeys = 1)
{
    public float CentreX => X + Width * 0.5f;
    public float StairX => X + 1;
    /// <summary>
    /// Two units in from the far Z edge: for style 0 (Z -12, Depth 10) this is 0, so GalleryZ is
    /// 0.6 and StairX is -5.
    /// </summary>
    public float StairFront => Z + Depth - 2;
    public float GalleryZ => StairFront + 0.6f;
}

public sealed record BrickIconicSet(
    string Id, string Name, string Icon, int SetNumber, int X, int Z,
    int HalfWidth, int Back, int Style, string Description, string Hint,
    string SourceUrl)
{
    /// <summary>
    /// Adds the plan centre and this set's X/Z offset to the local x/z, and raises y from the
    /// plan's ground level.
    /// </summary>
    public Vector3 ToWorld(float x, float y, float z) =>
        new(BrickCityPlan.Centre + X + x, BrickCityPlan.GroundLevel + y,
            BrickCityPlan.Centre + Z + z);

    public Vector3 Entrance => ToWorld(0f, 1.3f, 26f);

    /// <summary>
    /// Pads the half-width by 2 on both sides and spans Z from Back-2 to 28: for set10305 (X -130,
    /// HalfWidth 20, Z -580, Back -17) that gives -152, -599, -108, -552. The local Entrance at z
    /// 26 falls inside this range.
    /// </summary>
    public BrickCityPlan.Bounds RelativeBounds =>
        new(X - HalfWidth - 2, Z + Back - 2, X + HalfWidth + 2, Z + 28);

    /// <summary>
    /// Styles 0–8 and 10–19 have their own rooms; style 9 and any other unlisted value take the
    /// default room, whose CentreX is 12.
    /// </summary>
    public BrickIconicRoom MainRoom => Style switch
    {
        0 => new BrickIconicRoom(-6, -12, 12, 10, 2),
        1 => new BrickIconicRoom(-10, -8, 20, 16, 3),
        2 => new BrickIconicRoom(-6, -7, 12, 12, 3),
        3 => new BrickIconicRoom(-6, -8, 12, 14, 3),
        4 => new BrickIconicRoom(-10, -10, 20, 18, 2),
        5 => new BrickIconicRoom(-5, -10, 10, 10, 4),
        6 => new BrickIconicRoom(-14, -10, 16, 11, 2),
        7 => new BrickIconicRoom(-14, -10, 12, 10, 2),
        8 => new BrickIconicRoom(-5, -10, 10, 12, 3),
        10 => new BrickIconicRoom(-8, -8, 16, 14, 2),
        11 => new BrickIconicRoom(-6, -8, 12, 14, 3),
        12 => new BrickIconicRoom(-8, -8, 16, 14, 2),
        13 => new BrickIconicRoom(-8, -12, 16, 18, 3),
        14 => new BrickIconicRoom(-5, -8, 10, 14, 3),
        15 => new BrickIconicRoom(-10, -10, 20, 16, 2),
        16 => new BrickIconicRoom(-8, -7, 16, 14, 2),
        17 => new BrickIconicRoom(-10, -10, 20, 16, 2),
        18 => new BrickIconicRoom(-8, -8, 16, 14, 2),
        19 => new BrickIconicRoom(-10, -10, 20, 16, 3),
        _ => new BrickIconicRoom(8, -9, 8, 12, 2)
    };

    /// <summary>Visitor route through the detailed models: the entrance,
    /// ground approach and every exported storey of the signature building.</summary>
    public IReadOnlyList<BrickIconicWaypoint> ExploreRoute =>
        Style < 10 ? BrickIconicSetPlan.RouteFor(this) : BrickRecentSetPlan.RouteFor(this);
}

/// <summary>Generic models and routes for iconic Brickmaster landmarks.</summary>
public static class BrickIconicSetPlan
{
    private const string Product = "https://www.lego.com/en-us/product/";

    /// <summary>
    /// The compact-layout check runs first, so a layout at or above that version gets the compact
    /// plan's sets even if it also passes the iconic check; older layouts get an empty list.
    /// </summary>
    public static IReadOnlyList<BrickIconicSet> ForLayout(int layout)
        => layout >= BrickCityPlan.CompactLayoutVersion ? BrickCompactCityPlan.IconicSets : layout >= BrickCityPlan.IconicLayoutVersion ? All : [];

    public static readonly DateOnly SourcesCheckedOn = new(2026, 10, 18);

    public static IReadOnlyList<BrickIconicSet> All { get; } =
    [
        new("set10305", "Leeuwenridderskasteel", "🏰", 10305, -130, -580, 20, -17, 0,
            "Een onregelmatig grijs kasteel met poorttorens, binnenplaats, muurpad en een betreedbare donjon.",
            "Zoek de grijze kantelen; door de grote poort bereik je de binnenplaats en de donjon.",
            Product + "lion-knights-castle-10305"),
        new("set21318", "Boomhuis", "🌳", 21318, -65, -580, 16, -14, 1,
            "Drie houten hutten rondom een echte onderdelenboom, met twee trappen en verbonden boomdekken.",
            "Volg de brede trap naar de drie hutten tussen de groene bladonderdelen.",
            Product + "tree-house-21318"),
        new("set21325", "Middeleeuwse smid", "⚒", 21325, 0, -580, 13, -12, 2,
            "Een vakwerkhuis met diep dak, zijluifel, smidsvuur, aambeeld en ingerichte bovenkamers.",
            "Het hoge puntdak en de zijluifel leiden naar de smidse; binnen loopt een echte trap omhoog.",
            Product + "medieval-blacksmith-21325"),
        new("set10228", "Spookhuis", "👻", 10228, 65, -580, 14, -14, 3,
            "Een asymmetrisch groen herenhuis met zijvleugel, dichtgetimmerde ramen en steile zwarte daken.",
            "Zoek de scheve daklijn en groene gevel; de hoofddeur en beide trappen blijven open.",
            Product + "haunted-house-10228"),
        new("set10232", "Palace bioscoop", "🎬", 10232, 130, -580, 15, -14, 4,
            "Een bioscoop met rode pagodedakranden, fysieke PALACE-gevelletters, foyer en echte filmzaal boven.",
            "Onder het PALACE-bord loop je de foyer in; de bovenzaal heeft een scherm en projectortafel.",
            Product + "palace-cinema-10232"),
        new("set21335", "Vuurtoren", "🗼", 21335, -130, -650, 19, -15, 5,
            "Een hoge afgeschuinde witte toren met drie trappen, rode lantaarnkamer, wachterswoning en steiger.",
            "Volg de steiger naar de witte toren en beklim de drie trappen tot de lantaarnkamer.",
            Product + "motorised-lighthouse-21335"),
        new("set21322", "Barracudabaai", "🏴‍☠️", 21322, -65, -650, 20, -16, 6,
            "Een bruin scheepswrak met gevormde boeg, twee masten, opgebouwde zeilen, hutten en bereikbaar achterdek.",
            "Loop over de loopplank aan boord; links klim je naar de kapiteinshut op het achterdek.",
            Product + "pirates-of-barracuda-bay-21322"),
        new("set10320", "Eldoradofort", "⚓", 10320, 0, -650, 19, -15, 7,
            "Een wit-geel havenfort met open binnenplaats, rode wachttorens, poort, kanonnen en commandantenkamer.",
            "De witte muren en gele dakbanden markeren de poort; links achterin ligt de trap naar boven.",
            Product + "eldorado-fortress-10320"),
        new("set70751", "Tempel van Airjitzu", "⛩", 70751, 65, -650, 19, -15, 8,
            "Een rode pagode met drie daklagen, echte binnenvloeren, twee trappen, zijpaviljoens en een brug.",
            "Steek de houten brug over en volg de binnenste trap door de rode tempel.",
            Product + "temple-of-airjitzu-70751"),
        new("set21310", "Oude viswinkel", "🎣", 21310, 130, -650, 19, -14, 9,
            "Een lage groene houten winkel met brede veranda, stutten, visgerei en een aparte betreedbare uitkijktoren.",
            "Volg de veranda; rechts van de winkel klim je naar het uitkijkkamertje.",
            Product + "old-fishing-store-21310")
    ];

    /// <summary>
    /// Keyed with ordinal comparison, so ids must match exactly, including case; a duplicate Id in
    /// All would make ToDictionary throw during static initialisation.
    /// </summary>
    private static readonly Dictionary<string, BrickIconicSet> ById =
        All.ToDictionary(p => p.Id, StringComparer.Ordinal);

    /// <summary>
    /// Built in the same order as All, which lets TryFindWorld map a matching index straight back
    /// to its set.
    /// </summary>
    private static readonly BrickCityPlan.Bounds[] Footprints =
        All.Select(p => p.RelativeBounds).ToArray();

    /// <summary>
    /// Every route is built eagerly on first use of the class, so RouteFor is only a dictionary
    /// lookup that returns the same list instance on every call.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<BrickIconicWaypoint>> Routes =
        All.ToDictionary(p => p.Id, BuildRoute, StringComparer.Ordinal);

    public static IReadOnlyList<BrickCityPlan.Street> Roads { get; } =
    [
        new(false, -164, -650, -430),
        new(true, -550, -164, 155),
        new(true, -620, -164, 155)
    ];

    /// <summary>
    /// On a miss, set is left as null even though its type is non-nullable, so callers must check
    /// the return value.
    /// </summary>
    public static bool TryFind(string id, out BrickIconicSet set)
        => ById.TryGetValue(id, out set!);

    public static bool ContainsWorld(int x, int z)
    {
        int relativeX = x - BrickCityPlan.Centre;
        int relativeZ = z - BrickCityPlan.Centre;
        // Tests building footprints first and road strips second; 4 is passed as the extra
        // argument to each road test.
        for (int i = 0; i < Footprints.Length; i++)
            if (Footprints[i].Contains(relativeX, relativeZ)) return true;
        for (int i = 0; i < Roads.Count; i++)
            if (Roads[i].Contains(relativeX, relativeZ, 4)) return true;
        return false;
    }

    public static bool TryFindWorld(int x, int z, out BrickIconicSet set)
    {
        int relativeX = x - BrickCityPlan.Centre;
        int relativeZ = z - BrickCityPlan.Centre;
        // If footprints overlap, the set that comes first in All wins.
        for (int i = 0; i < Footprints.Length; i++)
            if (Footprints[i].Contains(relativeX, relativeZ))
            {
                set = All[i];
                return true;
            }
        set = null!;
        return false;
    }

    internal static IReadOnlyList<BrickIconicWaypoint> RouteFor(BrickIconicSet set) =>
        Routes[set.Id];

    internal static IReadOnlyList<BrickIconicWaypoint> BuildRoute(BrickIconicSet p)
    {
        BrickIconicRoom room = p.MainRoom;
        var route = new List<BrickIconicWaypoint>
        {
            new("entreepad", 0f, 1.2f, 14f)
        };
        // For style 9, the path goes onto the veranda, into the shop and back to the veranda
        // before moving sideways.
        if (p.Style == 9)
        {
            route.Add(new BrickIconicWaypoint("winkelveranda", 0f, 1.2f, 6.6f));
            route.Add(new BrickIconicWaypoint("viswinkel", 0f, 1.2f, 3.6f));
            route.Add(new BrickIconicWaypoint("veranda terug", 0f, 1.2f, 6.6f));
        }
        if (p.Style == 6)
            route.Add(new BrickIconicWaypoint(
                "loopplank aan boord", 0f, 1.2f, room.GalleryZ));
        if (p.Style == 7)
            route.Add(new BrickIconicWaypoint(
                "fortpoort en binnenplaats", 0f, 1.2f, 8.6f));
        // The side step keeps the z of the waypoint just before it (GalleryZ for 6, 8.6 for 7, 6.6
        // for 9) and moves only along x to the room centre, e.g. to -6 for style 6 or 12 for style
        // 9.
        if (p.Style is 6 or 7 or 9)
            route.Add(new BrickIconicWaypoint("zijpad",
                room.CentreX,
                1.2f,
                p.Style == 6
                    ? room.GalleryZ
                    : p.Style == 9 ? 6.6f : 8.6f));
        route.Add(new BrickIconicWaypoint(
            "hoofdruimte", room.CentreX, 1.2f, room.GalleryZ));

        // Adds five waypoints for each storey above the ground floor; a one-storey room adds none.
        // For style 0 (2 storeys) the route has seven waypoints in all.
        for (int level = 0; level < room.Storeys - 1; level++)
        {
            // Each storey is 3.2 units higher, split into two flights of 1.6. The first flight
            // runs back to StairFront-4.75, the landing shifts 1.5 in x, and the second flight
            // returns to GalleryZ. For style 0 the foot is at x -4.25 and the landing at x -2.75,
            // z -4.75, climbing from y 1.2 to 4.4.
            float y = 1.2f + level * 3.2f;
            route.Add(new BrickIconicWaypoint(
                "trapvoet", room.StairX + 0.75f, y, room.GalleryZ));
            route.Add(new BrickIconicWaypoint(
                "eerste trapvlucht", room.StairX + 0.75f, y + 1.6f, room.StairFront - 4.75f));
            route.Add(new BrickIconicWaypoint(
                "keerbordes", room.StairX + 2.25f, y + 1.6f, room.StairFront - 4.75f));
            route.Add(new BrickIconicWaypoint(
                "bovenste trapvlucht", room.StairX + 2.25f, y + 3.2f, room.GalleryZ));
            route.Add(new BrickIconicWaypoint(
                "verdieping", room.CentreX, y + 3.2f, room.GalleryZ));
        }

        // Starts at y 7.6, the floor reached after the stair loop for its 3 storeys (1.2 + 2 ×
        // 3.2), then visits the middle, right and left huts through the gallery line.
        if (p.Style == 1)
        {
            route.Add(new BrickIconicWaypoint(
                "middelste hut", 0f, 7.6f, 3f));
            route.Add(new BrickIconicWaypoint(
                "boomgalerij", 0f, 7.6f, room.GalleryZ));
            route.Add(new BrickIconicWaypoint(
                "rechter brug", 5.5f, 7.6f, room.GalleryZ));
            route.Add(new BrickIconicWaypoint(
                "rechter hut", 5.5f, 7.6f, -3.6f));
            route.Add(new BrickIconicWaypoint(
                "rechter brug terug", 5.5f, 7.6f, room.GalleryZ));
            route.Add(new BrickIconicWaypoint(
                "linker brug", -5.5f, 7.6f, room.GalleryZ));
            route.Add(new BrickIconicWaypoint(
                "linker hut", -5.5f, 7.6f, -3.6f));
        }
        // Style 6 has 2 storeys, so y 4.4 is the first upper floor reached by the stair loop.
        if (p.Style == 6)
        {
            route.Add(new BrickIconicWaypoint("achterdek",
                -4f, 4.4f, room.GalleryZ));
            route.Add(new BrickIconicWaypoint("kapiteinshut",
                -4f, 4.4f, -3f));
        }
        // Returns a read-only wrapper, because the same list is cached in Routes and handed to
        // every caller.
        return route.AsReadOnly();
    }
}
