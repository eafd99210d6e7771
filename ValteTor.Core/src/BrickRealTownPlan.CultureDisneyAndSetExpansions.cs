/*
 * Supplies hard-coded placement tables for several districts of the town plan. Each private
 * builder returns a fresh Building array of name, X, Z and an integer fourth argument, and most
 * entries also set an explicit Level height. The public properties build their region and lagoon
 * lists on first access and cache them in static fields, so later reads return the same instances.
 * The set-expansion lists are assembled by concatenating the history, Harry Potter and Toy Story
 * sources in that order. A separate correction step patches one entry of a resolved building array
 * in place, after confirming that both arrays still hold the expected vehicle at that index.
 */
using System;
using System.Collections.Generic;

namespace ValteTor.Core;

public static partial class BrickRealTownPlan
{
    /// <summary>
    /// Builds the culture district. Every named landmark shares one height so they sit flush. The
    /// numbered entries at the end set no Level, so they keep whatever default Building gives them.
    /// </summary>
    private static Building[] CultureQuarter()
    {
        // This single shared height moves the whole quarter when changed, including the tunnel.
        // The tunnel is derived from it (40.604 − 3 = 37.604), so it always stays sunk three units
        // below the street.
        var level = 40.604f;
        // Entries span X from 340 to 759 and Z from about −142 to 40. The tunnel is the only
        // landmark not placed on the shared level.
        return
        [
            new("cultuur-museum", 420f, 32f, 0) { Level = level },
            new("cultuur-kunstmuseum", 412f, -34f, 0) { Level = level },
            new("cultuur-galerijen", 414f, -94f, 0) { Level = level },
            new("cultuur-bank", 490f, 29f, 0) { Level = level },
            new("cultuur-tunnel", 466f, 40f, 0) { Level = level - 3f },
            new("cultuur-rechtbank", 538f, 30f, 0) { Level = level },
            new("cultuur-bibliotheek", 718f, 24f, 0) { Level = level },
            new("cultuur-school", 620f, -142f, 0) { Level = level },
            new("cultuur-tvstudio", 696f, -25f, 0) { Level = level },
            new("cultuur-muziekschool", 748f, -26f, 0) { Level = level },
            new("cultuur-ziekenhuis", 690f, -141f, 0) { Level = level },
            new("cultuur-gevangenis", 759f, -60f, 0) { Level = level },
            new("cultuur-theater", 612f, 30f, 0) { Level = level },
            new("cultuur-bioscoop", 668f, 28f, 0) { Level = level },
            new("cultuur-colosseum", 632f, -50f, 0) { Level = level },
            new("cultuur-winkelcentrum", 420f, -140f, 0) { Level = level },
            new("cultuur-supermarkt", 496f, -140f, 0) { Level = level },
            new("cultuur-speelgoedwinkel", 536f, -134f, 0) { Level = level },
            new("cultuur-winkels-west", 476f, -95f, 0) { Level = level },
            new("cultuur-winkels-oost", 656f, -95f, 0) { Level = level },
            new("cultuur-wegen-west", 340f, -20f, 0) { Level = level },
            new("cultuur-wegen-oost", 680f, -20f, 0) { Level = level },
            new("cultuur-promenade-west", 468f, -112f, 0) { Level = level },
            new("cultuur-promenade-oost", 684f, -112f, 0) { Level = level },
            new("cultuur-museumplein", 506f, -48f, 0) { Level = level },
            new("cultuur-groen-west", 400f, -20f, 0) { Level = level },
            new("cultuur-groen-oost", 730f, -30f, 0) { Level = level },
            new("cultuur-groen-zuid", 750f, -140f, 0) { Level = level },
            new("cultuur-6598", 712f, -90f, 0),
            new("cultuur-6362", 735f, -128f, 2),
            new("cultuur-6350", 596f, -97f, 0),
            new("cultuur-6373", 612f, -96f, 0),
            new("cultuur-6699", 516f, -96f, 0),
            new("cultuur-6402", 452f, -15f, 0),
            new("cultuur-6661", 672f, -28f, 0),
            new("cultuur-4431", 690f, -122f, 1),
            new("6601", 488f, -68f, 0),
            new("6683", 552f, -96f, 0),
            new("3932", 744f, -56f, 0)
        ];
    }

    /// <summary>
    /// Lays out the history sets in three rows at roughly Z −410, −360 and −307, with X stepping
    /// about 45–50 per set. Every position lies inside the disney-history-trial region. For
    /// example, the farthest set at (2624.5, −411) falls within X 2250–2666 and Z −432 to −192.
    /// </summary>
    private static Building[] DisneyHistoryMore()
    {
        const int L = 0;
        // W is the common surface height. One set, 21352, is placed 0.2 lower at 40.404, the same
        // value DisneySetsMore calls Low.
        const float W = 40.604f;
        return
        [
            new("disneyset-history-43298-1",2288,-408.45f,L){Level=W},new("disneyset-history-30720-1",2338,-403.5f,L){Level=W},new("disneyset-history-6614223-1",2376,-417,L){Level=W},new("disneyset-history-40774-1",2432.7f,-417,L){Level=W},new("disneyset-history-5009609-1",2475.25f,-416.95f,L){Level=W},new("disneyset-history-43273-1",2527,-408.7f,L){Level=W},new("disneyset-history-10455-1",2575.5f,-411,L){Level=W},new("disneyset-history-10456-1",2624.5f,-411,L){Level=W},
            new("disneyset-history-43274-1",2291,-358,L){Level=W},new("disneyset-history-10454-1",2337,-359,L){Level=W},new("disneyset-history-10457-1",2379.25f,-363.4f,L){Level=W},new("disneyset-history-43266-1",2426,-359.5f,L){Level=W},new("disneyset-history-40792-1",2472.5f,-365,L){Level=W},new("disneyset-history-40798-1",2519.25f,-365,L){Level=W},new("disneyset-history-30695-1",2576.25f,-360,L){Level=W},new("disneyset-history-43256-1",2617,-360.85f,L){Level=W},
            new("disneyset-history-43259-1",2280.774f,-310.25f,L){Level=W},new("disneyset-history-43261-1",2343.4f,-307,L){Level=W},new("disneyset-history-43275-1",2398.5f,-306,L){Level=W},new("disneyset-history-21352-1",2453,-305,L){Level=40.404f},new("disneyhistory-trial-paths",2458,-312,L){Level=W},
        ];
    }

    /// <summary>
    /// One trial region, at ground 40 in colour 28.
    /// </summary>
    private static Region[] DisneyHistoryRegions() =>
    [
        new("disney-history-trial",new(2250,-432,2666,-192),40,28)
    ];

    /// <summary>
    /// Returns no lagoons, so HistoricalDisneyLagoons is an empty list and contributes nothing when
    /// BuildSetExpansionLagoons starts from it.
    /// </summary>
    private static BrickCityPlan.Bounds[] DisneyHistoryLagoons() => [];

    /// <summary>
    /// Built on the first read and cached. The read-only wrapper stops callers from replacing
    /// entries through this list, and later reads return the same wrapper.
    /// </summary>
    public static IReadOnlyList<Region> HistoricalDisneyRegions =>
        _historicalDisneyRegions ??= Array.AsReadOnly(DisneyHistoryRegions());

    /// <summary>
    /// Cached like the regions above; because the source is empty, this is always a zero-length
    /// read-only list.
    /// </summary>
    public static IReadOnlyList<BrickCityPlan.Bounds> HistoricalDisneyLagoons =>
        _historicalDisneyLagoons ??= Array.AsReadOnly(DisneyHistoryLagoons());

    /// <summary>
    /// Unlike the historical lists, this exposes the cached Region array itself, so every read
    /// after the first returns the same array instance.
    /// </summary>
    public static Region[] NewSetExpansionRegions =>
        _newSetExpansionRegions ??= BuildSetExpansionRegions();

    /// <summary>
    /// Cached after the first read. The cached value is the read-only collection returned by
    /// BuildSetExpansionLagoons.
    /// </summary>
    public static IReadOnlyList<BrickCityPlan.Bounds> NewSetExpansionLagoons =>
        _newSetExpansionLagoons ??= BuildSetExpansionLagoons();

    /// <summary>
    /// Concatenates regions in a fixed order: the history trial region first, then Harry Potter,
    /// then Toy Story. As a result, the history region is always at index 0 of the result.
    /// </summary>
    private static Region[] BuildSetExpansionRegions()
    {
        var regions = new List<Region>(DisneyHistoryRegions());
        regions.AddRange(HarryPotterExpansionRegions());
        regions.AddRange(ToyStoryRegions());
        return regions.ToArray();
    }

    /// <summary>
    /// Combines lagoons from the history source, which is empty, and the Harry Potter source. No
    /// Toy Story lagoons are added, so the result holds exactly the Harry Potter expansion's
    /// lagoons.
    /// </summary>
    private static IReadOnlyList<BrickCityPlan.Bounds> BuildSetExpansionLagoons()
    {
        var lagoons = new List<BrickCityPlan.Bounds>(DisneyHistoryLagoons());
        lagoons.AddRange(HarryPotterExpansionLagoons());
        return lagoons.AsReadOnly();
    }

    /// <summary>
    /// Lays out the theme park along a central axis at Z = −224. The station, road, main-street
    /// road, signposts, square and castle sit on that axis. The main-street blocks mirror it 18
    /// units to either side, at −206 to the north and −242 to the south.
    /// </summary>
    private static Building[] DisneylandMore()
    {
        // R is the common surface. The signposts are raised 0.2 to 40.804 and set 10359 is lowered
        // to 39.4. Numbered entries without a Level keep Building's default.
        const float R = 40.604f;
        const int Ground = 0;
        // Entries on the road centreline use y, so changing it moves them together. The mirrored
        // main-street rows and other offsets use literals and would have to be updated separately.
        const float y = -224f;
        // The name 6601 appears twice here, at (1000, −206) and (1234, −216), and both entries are
        // kept. Names in these tables are therefore not unique; 6601 also appears in
        // CultureQuarter.
        return
        [
            new("disney-weg",925,y,Ground){Level=R},
            new("disney-parkeren-noord",860,-125,Ground){Level=R},
            new("disney-parkeren-zuid",860,-322,Ground){Level=R},
            new("disney-station",997,y,Ground){Level=R},
            new("disney-hoofdstraat-noord-1",1045,-206,Ground){Level=R},new("disney-hoofdstraat-noord-2",1109,-206,Ground){Level=R},new("disney-hoofdstraat-noord-3",1159,-206,Ground){Level=R},new("disney-hoofdstraat-noord-4",1205,-206,Ground){Level=R},
            new("disney-hoofdstraat-zuid-1",1040,-242,Ground){Level=R},new("disney-hoofdstraat-zuid-2",1093,-242,Ground){Level=R},new("disney-hoofdstraat-zuid-3",1136,-242,Ground){Level=R},new("disney-hoofdstraat-zuid-4",1193,-242,Ground){Level=R},
            new("disney-hoofdstraat-weg",1120,y,Ground){Level=R},
            new("disney-wegwijzers",1000,y,Ground){Level=40.804f},
            new("disney-kasteel",1380,y,Ground){Level=R},
            new("disney-grandhotel",965,-370,Ground){Level=R},
            new("disney-plein",1270,y,Ground){Level=R},
            new("disney-podium",1270,-182,Ground){Level=R},new("disney-sprookjeswinkels",1275,-160,Ground){Level=R},new("disney-morgenwinkels",1090,-100,Ground){Level=R},
            new("disney-bazaar",1115,-272,Ground){Level=R},new("disney-tempel",1058,-272,Ground){Level=R},
            new("disney-westernstad",1280,-300,Ground){Level=R},new("disney-piratenfort",1500,-390,Ground){Level=R},
            new("disney-bomen-noordwest",1122.5f,-111,Ground){Level=R},new("disney-bomen-noordoost",1393,-111,Ground){Level=R},
            new("disney-bomen-zuidwest",1122.5f,-338.5f,Ground){Level=R},new("disney-bomen-zuidoost",1393,-357.5f,Ground){Level=R},new("disney-bomen-oost",1493,-232.5f,Ground){Level=R},
            new("disney-bomen-ingang",908,-233.5f,Ground){Level=R},
            new("disney-noordpad",1165,-183,Ground){Level=R},new("disney-zuidpad",1165,-255,Ground){Level=R},
            new("disney-tram",1090,-226,Ground){Level=R},new("disney-draaimolen",1300,-120,Ground){Level=R},new("disney-theekopjes",1362,-102,Ground){Level=R},new("disney-olifanten",1428,-102,Ground){Level=R},
            new("disney-orbiter",1190,-130,Ground){Level=R},new("disney-piratenschip",1466,-390,Ground){Level=R},new("disney-jungle",1134,-340,Ground){Level=R},new("disney-stoomboot",1340,-362,Ground){Level=R},new("disney-monorail",1190,-146,Ground){Level=R},new("disney-mijntrein",1478,-336,Ground){Level=R},new("disney-ruimteberg",1130,-100,Ground){Level=R},
            new("disney-spoorlijn",1286,-63,Ground){Level=R},
            new("disney-sprookjesreis",1490,-112,Ground){Level=R},
            new("disney-kasteelboot",1500,-235,Ground){Level=R},
            new("disney-10232",1108,-246.3f,2),
            new("disney-10297",952,-112,1),new("disney-10359",940,-146,Ground){Level=39.4f},
            new("disney-21318",1190,-276,Ground),
            new("disney-3683",1375,-62,Ground),new("disney-2150",1062,-80,Ground),
            new("disney-40456",975,-290,1),new("disney-40457",975,-158,1),
            new("disney-41624",1270,-196,2),new("disney-41625",1244,-209,2),new("disney-40377",1244,-239,1),new("disney-41595",1270,-252,Ground),new("disney-41617",1296,-239,3),new("disney-41618",1296,-209,3),
            new("disney-40144",1214,-190,Ground),new("disney-40143",1214,-258,2),
            new("disney-3667",1310,-300,Ground),new("disney-40180",1330,-175,Ground),
            new("6601",1000,-206,Ground),
            new("6601",1234,-216,Ground)
        ];
    }

    /// <summary>
    /// Places the individual Disney sets in blocks east of the park. Several sets stand at the base
    /// height with a matching guide entry beside them. Water-borne sets are paired with docks at or
    /// near the same coordinates.
    /// </summary>
    private static Building[] DisneySetsMore()
    {
        // B is the shared GroundY constant and R the common surface, with Low 0.2 below R. Water
        // is well below for sets on lagoons, and Dock sits a further 0.2 below Water so a dock
        // lies just under the set it carries. For example, dock-ariel and set 43299 both stand at
        // (1938, −88).
        const int L = 0; const float B = GroundY, R = 40.604f, Low = 40.404f, Water = 33.804f, Dock = 33.604f;
        // gw offsets each guide 10 units along X from its set, so set 41595 at X 1782 gets its
        // guide at 1792. G builds guide names, while f reuses the disney- names. This means
        // entries such as disney-41595 share a name with pieces already placed in DisneylandMore
        // at other positions.
        const float gw = 10f; const string G = "disneyset-guide-", f = "disney-";
        return
        [
            new("disneyset-43302",1682,-158,L){Level=Low},new("disneyset-40478",1682,-80,L){Level=Low},
            new("disneyset-43263",1782,-184,L){Level=Low},new("disneyset-40708",1838,-184,L){Level=Low},new("disneyset-43297",1894,-184,L){Level=Low},new("disneyset-43295",1950,-184,L){Level=R},
            new("disneyset-43289",1782,-146,L){Level=Low},new("disneyset-43283",1838,-146,L){Level=Low},new("disneyset-43285",1894,-146,L){Level=Low},new("disneyset-43303",1950,-146,L){Level=R},
            new("disneyset-43291",1782,-108,L){Level=Low},new("disneyset-43299",1938,-88,L){Level=Water},new("disneyset-43294",1838,-108,L){Level=Low},new("disneyset-43267",1894,-108,L){Level=Low},
            new(f+"41595",1782,-68,L){Level=B},new(G+"41595",1782+gw,-68,L){Level=R},new("disneyset-41596",1838,-68,L){Level=B},new(G+"41596",1838+gw,-68,L){Level=R},
            new("disneyset-43287",2011,-126,L){Level=R},new("disneyset-43284",2061,-126,L){Level=R},new("disneyset-43281",2011,-180,L){Level=Low},new("disneyset-43265",2061,-180,L){Level=Low},new("disneyset-43278",2111,-180,L){Level=Low},new("disneyset-10462",2111,-126,L){Level=R},
            new(f+"41617",2011,-70,L){Level=B},new(G+"41617",2011+gw,-70,L){Level=R},new(f+"41618",2061,-70,L){Level=B},new(G+"41618",2061+gw,-70,L){Level=R},
            new("disneyset-43292",1714,-268,L){Level=R},new("disneyset-43272",1650,-268,L){Level=R},new("disneyset-43293",1714,-354,L){Level=R},new("disneyset-43282",1718,-404,L){Level=Low},new("disneyset-43270",1642,-402,L){Level=Water},new("disneyset-43258",1670,-407,L){Level=Water},new("disneyset-43260",1650,-320,L){Level=Low},new("disneyset-43268",1784,-414,L){Level=Low},new("disneyset-43296",1784,-360,L){Level=R},new("disneyset-43257",1846,-360,L){Level=R},new("disneyset-43280",1846,-414,L){Level=Low},new("disneyset-43249",1784,-306,L){Level=R},new("disneyset-40922",1846,-306,L){Level=R},new("disneyset-40674",1784,-260,L){Level=R},
            new("disneyset-77255",1996,-432,L){Level=R},new("disneyset-43279",1996,-390,L){Level=R},new("disneyset-43301",2038,-390,L){Level=R},new("disneyset-43307",2038,-432,L){Level=R},
            new("disneyset-21357",1912,-348,L){Level=R},new("disneyset-43304",1912,-390,L){Level=Low},new("disneyset-43217",1954,-390,L){Level=Low},new("disneyset-43306",1954,-348,L){Level=R},new("disneyset-43290",1996,-348,L){Level=R},new("disneyset-40860",2038,-348,L){Level=R},new("disneyset-43264",1933,-432,L){Level=Low},new("disneyset-40752",1912,-306,L){Level=R},new("disneyset-40861",1954,-306,L){Level=R},new("disneyset-40749",1996,-306,L){Level=R},new("disneyset-40619",2038,-306,L){Level=R},
            new("disneyset-21303",1912,-264,L){Level=B},new(G+"21303",1912+gw,-264,L){Level=R},new("disneyset-41613",1954,-264,L){Level=B},new(G+"41613",1954+gw,-264,L){Level=R},
            new("disneyset-21351",2109,-436,L){Level=Low},new("disneyset-43300",2172,-396,L){Level=R},new("disneyset-43269",2214,-396,L){Level=R},new("disneyset-43277",2088,-396,L){Level=R},new("disneyset-43286",2088,-358,L){Level=R},new("disneyset-43271",2130,-358,L){Level=R},new("disneyset-43305",2172,-358,L){Level=R},new("disneyset-43288",2214,-358,L){Level=R},new("disneyset-10941",2193,-436,L){Level=Low},new("disneyset-43262",2088,-320,L){Level=R},new("disneyset-10465",2130,-396,L){Level=Low},new("disneyset-40925",2130,-320,L){Level=R},new("disneyset-40797",2172,-320,L){Level=R},
            new(f+"40377",2214,-320,L){Level=B},new("disneyset-guide-40377",2214+gw,-320,L){Level=R},new("disneyset-40378",2088,-282,L){Level=B},new("disneyset-guide-40378",2088+gw,-282,L){Level=R},new(f+"40456",2130,-282,L){Level=B},new("disneyset-guide-40456",2130+gw,-282,L){Level=R},new(f+"40457",2172,-282,L){Level=B},new("disneyset-guide-40457",2172+gw,-282,L){Level=R},new(f+"41624",2214,-282,L){Level=B},new("disneyset-guide-41624",2214+gw,-282,L){Level=R},new(f+"41625",2088,-250,L){Level=B},new("disneyset-guide-41625",2088+gw,-250,L){Level=R},new("disneyset-41630",2130,-250,L){Level=B},new("disneyset-guide-41630",2130+gw,-250,L){Level=R},new("disneyset-10365",2188,-168,L){Level=Water},new("disneyset-41593",2165,-76,L){Level=B},new("disneyset-guide-41593",2165+gw,-76,L){Level=R},new("disneyset-41594",2205,-76,L){Level=B},new("disneyset-guide-41594",2205+gw,-76,L){Level=R},
            new("disneyset-43282-boat",1658,-389,L){Level=Water},new("disneyset-dock-pirates",2188,-168,L){Level=Dock},
            new("disneyset-dock-moana",1660,-402,L){Level=Dock},new("disneyset-dock-ariel",1938,-88,L){Level=Dock},
            new("disneyset-boulevard-pad",1930,-224,L){Level=R}
        ];
    }

    /// <summary>
    /// Lagoon rectangles stored as (name, MinX, MinZ, MaxX, MaxZ) integer bounds, created once by
    /// the property initializer. Every entry keeps MinX &lt; MaxX and MinZ &lt; MaxZ. For example,
    /// set 43299 at (1938, −88) falls inside 41602, which spans X 1934–2040 and Z −148 to −2.
    /// </summary>
    public static IReadOnlyList<(string Name,int MinX,int MinZ,int MaxX,int MaxZ)> DisneySetLagoons { get; } =
        [("34569",1830,-82,1906,-58),("34570",1706,-84,1754,-52),("31118",1646,-230,1726,-206),("40740",1630,-332,1732,-286),
         ("41601",1728,-456,1962,-288),("41602",1934,-148,2040,-2),
         ("disney-moana-lagoon",1658,-452,1702,-432)];

    /// <summary>
    /// Moves one resolved vehicle after checking that the expected entry still sits at index 576 of
    /// both arrays. Only resolved is changed; published is read for the check and left as it is.
    /// </summary>
    private static void CorrectFireStationParking(Building[] published, Building[] resolved)
    {
        // This is the expected entry, and the comparisons below use Building's equality operator.
        // Any difference at that index in either array makes the check fail.
        var intended = new Building("veh-7236", 768, -208, 0);
        // The method throws rather than patching, so the correction cannot land on a different
        // vehicle if the published table is reordered or gains entries before index 576.
        if (published.Length <= 576 || published[576] != intended || resolved[576] != intended)
            throw new InvalidOperationException("The published police parking slot no longer matches the fire-station exit correction.");
        // The copy keeps every other value of the intended entry and shifts it from (768, −208) to
        // (747, −183), which is −21 in X and +25 in Z.
        resolved[576] = intended with { X = 747, Z = -183 };
    }

    /// <summary>
    /// Adds the second friends neighbourhood: a street layer, shops and venues in two rows near Z
    /// 330 and 360, and houses at Z 394, all at height R.
    /// </summary>
    private static Building[] FriendsExtra()
    {
        const int L = 0; const float R = 40.604f;
        // The final entry uses the FriendsExtraLifeModel name and sits at Level 17, far below R,
        // instead of on the shared surface.
        return
        [
            new("vrienden2-straten",398,370,L){Level=R},
            new("vrienden2-ziekenhuis",352,329.5f,L){Level=R},
            new("vrienden2-supermarkt",376,330.5f,L){Level=R},
            new("vrienden2-bakkerij",395,331.5f,L){Level=R},
            new("vrienden2-sportcentrum",416,329.5f,L){Level=R},
            new("vrienden2-sapbar",435,333,L){Level=R},
            new("vrienden2-ijssalon",448,333,L){Level=R},
            new("vrienden2-hotel",351,361,L){Level=R},
            new("vrienden2-winkelcentrum",378,362,L){Level=R},
            new("vrienden2-kunstcafe",402,359,L){Level=R},new("vrienden2-biocafe",419,359,L){Level=R},new("vrienden2-dierenopvang",437,360,L){Level=R},
            new("vrienden2-stephaniehuis",346,394,L){Level=R},
            new("vrienden2-miahuis",364,394,L){Level=R},
            new("vrienden2-andreahuis",382,394,L){Level=R},
            new("vrienden2-vriendschapshuis",401,395,L){Level=R},
            new(FriendsExtraLifeModel,398,345,L){Level=17f}
        ];
    }

}
