/*
 * Builds a fixed list of named map areas on first use and answers which Earth area holds a given
 * point. The area list is the published areas followed by four expansion worlds, in that order.
 * Each area's shapes are its region ids, looked up in BrickRealTownPlan.Regions and turned into
 * boxes, followed by its Extra shapes; they are built on the first request and cached per area
 * instance. AreaAtLocal checks every area on body "aarde" and, among the shapes that contain the
 * point, keeps the one with the smallest surface, so a small area lying inside a larger one wins.
 */
namespace ValteTor.Core;

/// <summary>
/// The named areas of the world: their names, descriptions, icons and the
/// map shapes each of them covers.
/// </summary>
public static class BrickWorldAtlas
{
    // A shape is the axis-aligned rectangle between its two corners, or, when
    // R is positive, the circle of radius R around (X0, Z0).
    public readonly record struct Shape(float X0, float Z0, float X1, float Z1, float R = 0f);

    // One area: its name, description, icon, landmark and colour, the map
    // regions it is made of, extra shapes on top of those, an optional route,
    // the body it lies on and an optional label position.
    public sealed record Area(
        string Id,
        string Name,
        string Description,
        string Icon,
        string Landmark,
        string Colour,
        string[] Regions,
        Shape[] Extra,
        (float X, float Z)[]? Route = null,
        string Body = "aarde",
        float? LabelX = null,
        float? LabelZ = null);

    // Shared empty arrays.
    static readonly string[] None = [];
    /// <summary>
    /// Shared by every area that has no extra shapes, so those areas all point at this same empty
    /// array.
    /// </summary>
    static readonly Shape[] NoShapes = [];

    // The shapes of each area are built once and kept for as long as the area lives.
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Area, Shape[]> AreaShapes = new();

    /// <summary>
    /// The corners are stored as given and never swapped. The containment test in AreaAtLocal needs
    /// x0 &lt;= x1 and z0 &lt;= z1, because it checks x &gt;= X0 &amp;&amp; x &lt;= X1 and the same
    /// for z.
    /// </summary>
    static Shape Box(float x0, float z0, float x1, float z1)
        => new(x0, z0, x1, z1);
    /// <summary>
    /// The centre goes into both corners, so X1 and Z1 equal X0 and Z0. Only R decides containment,
    /// and it counts only when r is above zero; with r = 0 the shape is a zero-size box that holds
    /// just its centre point.
    /// </summary>
    static Shape Circle(float x, float z, float r)
        => new(x, z, x, z, r);

    // The compact city's bounds, shifted into world coordinates.
    static Shape CompactCity
    {
        // This is computed again on every read. It is read once, while PublishedV7Areas builds the
        // speelstad area, and after that the area holds its own copy of the result.
        get
        {
            var bounds = BrickCompactCityPlan.Bounds;
            // The same offset goes on both the minimum and the maximum corner, so the box keeps
            // its size and only moves.
            var shiftX = BrickCityPlan.Centre - BrickRealTownPlan.OriginX;
            var shiftZ = BrickCityPlan.Centre - BrickRealTownPlan.OriginZ;
            return Box(bounds.MinX + shiftX, bounds.MinZ + shiftZ,
                       bounds.MaxX + shiftX, bounds.MaxZ + shiftZ);
        }
    }

    /// <summary>
    /// Stays null until Areas is first read. After that it holds the one list that every caller
    /// gets.
    /// </summary>
    static IReadOnlyList<Area>? _areas;

    /// <summary>
    /// Builds the list on the first read and reuses it after that. AsReadOnly wraps the array, so
    /// callers cannot replace entries through the returned list.
    /// </summary>
    public static IReadOnlyList<Area> Areas => _areas ??= System.Array.AsReadOnly(Build());

    /// <summary>
    /// Overloaded by Build(Area) below. This version takes no arguments and makes the area list;
    /// the other makes one area's shapes.
    /// </summary>
    static Area[] Build()
    {
        // The published world order, followed by the expansion worlds.
        var areas = new List<Area>(PublishedV7Areas());

        // The four expansion worlds are added after every published area, in the order of these
        // calls.
        AddDisneyHistoryAreas(areas);
        AddHarryPotterExpansionAreas(areas);
        AddToyStoryAreas(areas);
        AddJungleAreas(areas);

        return [.. areas];
    }

    static void AddDisneyHistoryAreas(List<Area> areas)
    {
        // The area has only a region id and no extra shapes. If the id is missing from
        // BrickRealTownPlan.Regions, the exception is thrown when this area's shapes are first
        // built, not here.
        areas.Add(new Area("disney-history-trial", "Disney Ontdektuinen",
            "Vier verhalentuinen met kleine hofjes, verrassende paviljoens en slingerpaadjes tussen twintig Disneyverhalen.",
            "✨", "castle", "#d5b2f2", ["disney-history-trial"], NoShapes));
    }

    static void AddHarryPotterExpansionAreas(List<Area> areas)
    {
        // The two region ids become two boxes, so a point inside either of them counts as this
        // area.
        areas.Add(new Area("harrypotter-expansion", "Harry Potter Collectiewereld",
            "Dwaal door de gezellige Wegisweg, bezoek het stationsplein en volg de bosroute naar Zweinstein. Onderweg ontmoet je leerlingen en dorpsbewoners.",
            "🪄", "castle", "#bda4d6",
            ["harrypotter-expansion-main", "harrypotter-expansion-connection"], NoShapes));
    }

    static void AddToyStoryAreas(List<Area> areas)
    {
        // The label position is given explicitly, while the shapes still come only from the three
        // regions.
        areas.Add(new Area("toystory", "Toy Story-wereld",
            "Ontmoet Woody, Buzz en hun vrienden tussen de western, ruimtehaven, kermis en reusachtige slaapkamer.",
            "🚀", "rocket", "#6cabdf",
            ["toystory-main", "toystory-hogwarts-connection", "toystory-disney-connection"], NoShapes,
            LabelX: 2220, LabelZ: 450));
    }

    static void AddJungleAreas(List<Area> areas)
    {
        // Like the other expansion worlds, its map coverage comes only from its two region ids.
        areas.Add(new Area("jungle", "De Jungle",
            "Volg het kronkelpad naar het boomhuis, de oude expeditiebrug, de jungleboot en het dierenbos.",
            "🦜", "jungle", "#4e9c62",
            ["jungle-main", "jungle-forest-entry"], NoShapes,
            LabelX: 1370, LabelZ: 175));
    }

    static Area[] PublishedV7Areas()
    {
        // Areas with None as Regions rely only on their Extra shapes. Route 66 has neither, so it
        // has no shapes and AreaAtLocal never returns it; its path is held only in Route. The
        // Maanbasis has Body "maan", so AreaAtLocal skips it even though its box is centred on the
        // origin.
        return
        [
            new("centrum", "Steentjesstad",
                "Het marktplein met het stadhuis, de winkelstraat en de kerk. Hier begint je avontuur!",
                "\U0001f3d9\ufe0f", "townhall", "#f6c85f",
                None, [Box(-96, -96, 100, 76), Box(100, -40, 192, 76)],
                LabelX: 40, LabelZ: 24),
            // The Heartlake yards and Heartlake Park are one place.
            new("heartlake-park", "Vriendenstraat & Heartlake Park",
                "De straat van de Friends-huizen en het park met de boomhut.",
                "\U0001f338", "heart", "#f7a8c8",
                None, [Box(192, -40, 330, 76)]),
            new("pretpark", "Pretpark Steentjesland",
                "Achtbanen, het reuzenrad, de draaimolen en lekkere kraampjes.",
                "\U0001f3a1", "ferris", "#ff8a65",
                None, [Box(100, -232, 330, -40)]),
            new("luchthaven", "Luchthaven",
                "Check in bij de terminal en stap in het vliegtuig op de lange landingsbaan.",
                "\u2708\ufe0f", "plane", "#9fb7d9",
                None, [Box(-96, -232, 100, -96)]),
            // The beach and its footbridge count as one.
            new("stadsstrand", "Stadsstrand & Steentjesbrug",
                "Zand, parasols en strandhuisjes aan de rivier, met de grote brug erover.",
                "\U0001f3d6\ufe0f", "umbrella", "#f3df9b",
                None, [Box(-96, 76, 330, 156)]),
            // The harbour and the road through town count as one.
            new("haven", "Haven & City-straat",
                "De haven met de boten en de lange straat met brandweer, politie en het station.",
                "\u2693", "anchor", "#8ec5e8",
                None, [Box(-96, 156, 330, 270)]),
            new("speelstad", "De Speelstad",
                "De eerste LEGO-stad: winkelstraten, het ridderkasteel, de piratenhaven en het poolstation.",
                "\U0001f9f1", "blocks", "#c9b6e4",
                None, [CompactCity]),
            new("wildwest", "Het Wilde Westen",
                "Howdy! De saloon, de sheriff, de goudmijn en het station in het stof.",
                "\U0001f920", "cactus", "#e9b872",
                ["wildwest"], NoShapes),
            new("grandcanyon", "Grand Canyon",
                "Diepe rode rotsen, een kronkelende rivier en de glazen Skywalk boven de kloof.",
                "\U0001f3dc\ufe0f", "mesa", "#d9825b",
                None, [Box(-1720, -360, -1016, 360)], LabelX: -1330, LabelZ: 250),
            new("avonturenkloof", "De Avonturenkloof",
                "De Tempel van de Gouden Afgod, een piramide, een touwbrug en Indiana Jones!",
                "\U0001f5fa\ufe0f", "temple", "#c7a24a",
                None, [Box(-1552, -60, -1396, 60)]),
            new("route66", "Route 66",
                "De lange weg door de canyon, van het Wilde Westen naar de Avonturenkloof.",
                "\U0001f6e3\ufe0f", "sign", "#7d6e63",
                None, NoShapes, BrickRealTownPlan.CanyonRoad, LabelX: -1160, LabelZ: 20),
            new("wetenschapspark", "Wetenschapspark & Ruimtecentrum",
                "Radiotelescopen, het robotlab, de fabrieken en een lanceerplatform.",
                "🔭", "telescope", "#a5d6c8",
                ["ruimte-vla", "wetenschapspark"], NoShapes),
            // The resort and the research base, plus a circle for the crater isle.
            new("vulkaan", "Vulkaan & Vakantieresort",
                "Het vakantieresort aan de voet van de rommelende vulkaan, met de onderzoeksbasis.",
                "\U0001f30b", "volcano", "#e57b5a",
                ["vakantieresort", "vulkaanbasis"], [Circle(-410, -650, 95)],
                LabelX: -650, LabelZ: -560),
            new("ridderburcht", "Ridderburcht",
                "Een echt kasteel op de heuvel met torens, een markt, stallen en een kerker.",
                "\U0001f3f0", "knight", "#b0a48c",
                ["ridderburcht"], NoShapes),
            new("heartlake", "Heartlake City",
                "Het eenhoorncafé, de dierenkliniek, de manege, de school en het theater.",
                "💜", "heart", "#e9a3d9",
                ["vriendenstad", "vriendenstad-oost"], NoShapes),
            new("zakenwijk", "Zakenwijk",
                "Hoge torens met echte liften en een glazen lift bij de bank en het hotel.",
                "\U0001f3e2", "skyscraper", "#9aa9bb",
                ["zakenwijk", "zakenwijk-noord", "zakenwijk-oostrand"], NoShapes,
                LabelX: 425, LabelZ: 258),
            new("ninjago", "Ninjago City",
                "Grachten met rode bruggen, torens vol winkels, de dojo en de Destiny's Bounty.",
                "\U0001f977", "pagoda", "#e86a5c",
                ["ninjago"], NoShapes),
            new("villapark", "Villapark Zonnedal",
                "Mooie villa's met zwembaden aan de palmenlaan.",
                "\U0001f3e1", "villa", "#a8dba8",
                ["villawijk"], NoShapes),
            // The stadium, Parklaan and the greens around them are one place.
            new("sportpark", "Sportpark & Parklaan",
                "Het stadion, sportvelden en de groene Parklaan erheen.",
                "⚽", "stadium", "#8fd18f",
                ["parklaan", "sportpark"], NoShapes,
                LabelX: 660, LabelZ: 510),
            new("museumkwartier", "Museumkwartier",
                "Het Nationaal Museum met dinosaurussen, schatten en schilderijen.",
                "🏛️", "museum", "#e6d3a3",
                ["museumkwartier"], NoShapes),
            new("zakenwijk-hoog", "Zakenwijk Hoog",
                "De allerhoogste torens van de stad, rond het grote zakenplein.",
                "\U0001f3d9\ufe0f", "tower", "#8b9bb4",
                ["zakenwijk-hoog", "zakenwijk-hoog-west"],
                NoShapes),
            new("strandresort", "Strandresort & waterpark",
                "Strand, pier en vuurtoren, drie hotels en het waterpark met glijbanen.",
                "🌴", "palm", "#ffd36b",
                ["strandresort"], NoShapes),
            new("cultuurkwartier", "Cultuurkwartier",
                "Musea, het theater, de bioscoop, de bibliotheek, de tv-studio en winkels.",
                "🎭", "masks", "#c4a7e7",
                ["cultuurkwartier"], NoShapes),
            new("voertuigen", "Voertuigenwijk",
                "Busstation, autohuis, wasstraat, circuit, kartbaan en de manege.",
                "🚗", "car", "#f0a35e",
                ["voertuigen"], NoShapes),
            new("meer", "Het Meer",
                "Een groot rond meer aan het eind van de rivier. Vaar er met een boot naartoe!",
                "🦆", "duck", "#6fb6e6",
                None, [Circle(930, 130, 85)],
                LabelX: 890, LabelZ: 170),
            new("havendorp", "Havendorp & Schateiland",
                "Vismarkt, veerpont, camping en het piratenschateiland in het meer.",
                "🏴‍☠️", "pirate", "#d9b48f",
                ["havendorp", "piratenschateiland"], NoShapes,
                LabelX: 900, LabelZ: 4),
            new("toverbos", "Het Toverbos",
                "Een betoverd bos vol paddenstoelen, oost van het meer.",
                "\U0001f344", "mushroom", "#7cc68a",
                ["toverbos"], NoShapes),
            // Wegisweg, Zweinsveld, the forest road and the castle belong together.
            new("toverwereld", "De Toverwereld",
                "De Wegisweg, het dorp Zweinsveld, het Tovermeer en kasteel Zweinstein.",
                "🪄", "wizard", "#8e8cd8",
                ["toverwereld"], NoShapes),
            // The fairytale village and broader Fantasyland world.
            new("sprookjesland", "Sprookjesland",
                "Main Street, het grote sprookjeskasteel en vijf landen vol attracties.",
                "🏰", "castle", "#f5a3b8",
                ["disneyland"], NoShapes),
            new("bergdorp", "Het Bergdorp",
                "Hoog in de sneeuw: de kerstmarkt, de ijsbaan, de skipiste en de kabelbaan.",
                "\U0001f3d4\ufe0f", "mountain", "#d6e4ef",
                ["bergdorp"], NoShapes),
            new("winterdorp", "Winterdorp & skigebied",
                "De Kerststraat, de grote kerstboom en skipistes de berg op.",
                "❄️", "snow", "#cfe6f7",
                ["winterdorp"], NoShapes),
            // The moon base lies on the Moon, not on Earth.
            new("maanbasis", "Maanbasis Beta", "Op de Maan! Vlieg erheen met de raket en spring heel hoog.",
                "🚀", "rocket", "#b7bccb",
                None, [Box(-128, -128, 128, 128)],
                Body: "maan"),
            new("shoppingcenter", "ShoppingCenter",
                "Drie grote winkelgebouwen, gezellige winkelstraten en een foodhall.",
                "🛍️", "shopping", "#ecadcf",
                ["shoppingcenter", "shoppingcenter-aanloop"], NoShapes,
                LabelX: 1200, LabelZ: 900),
            new("disneysets", "LEGO Disney Sets-wereld",
                "Volg de verhalenroute langs het prinsessenhof, het Frozenbos, de piratenkade en kleurrijke tuinen vol bezoekers.",
                "✨", "disneysets", "#bdb0ed",
                ["disneysets", "disneysets-aanloop"], NoShapes,
                LabelX: 1930, LabelZ: -224),
        ];
    }

    /// <summary>
    /// Returns the cached array for the area, so the shapes are built on the first call and then
    /// reused.
    /// </summary>
    public static IEnumerable<Shape> Shapes(Area area) => ShapesOf(area);

    /// <summary>
    /// ConditionalWeakTable compares keys by reference, not by record equality. A separate Area
    /// with equal values therefore gets its own entry and its own build. The method group picks the
    /// Build(Area) overload, because that one fits the callback GetValue expects.
    /// </summary>
    static Shape[] ShapesOf(Area area)
        => AreaShapes.GetValue(area, Build);

    /// <summary>
    /// If this throws, GetValue stores nothing, so the next request for the same area tries the
    /// lookup again.
    /// </summary>
    static Shape[] Build(Area area)
    {
        // The capacity is the exact number of shapes that will be added: one per region id plus
        // every extra shape.
        var shapes = new List<Shape>(area.Regions.Length + area.Extra.Length);
        foreach (var id in area.Regions)
        {
            // When several regions share an id, the first one wins. When none matches, Find gives
            // back the default value, and its Id is null here.
            var region = System.Array.Find(BrickRealTownPlan.Regions, r => r.Id == id);
            // A region id that is not in the plan stops the build with the area and region ids in
            // the message, rather than leaving that area with fewer shapes.
            if (region.Id is null)
                throw new System.InvalidOperationException($"World atlas area {area.Id}: no region {id}.");
            // Region bounds become plain boxes, so regions can never add circles.
            shapes.Add(Box(region.Bounds.MinX, region.Bounds.MinZ, region.Bounds.MaxX, region.Bounds.MaxZ));
        }
        // Extra shapes come after the region boxes. This order does not affect AreaAtLocal, which
        // compares surfaces rather than positions in the list.
        shapes.AddRange(area.Extra);
        return [.. shapes];
    }

    // The Earth area whose shapes hold the given point, or null when none
    // does. Where several shapes hold it, the one with the smallest surface wins.
    public static Area? AreaAtLocal(float x, float z)
    {
        // Stays null when no shape holds the point, and that is what the method then returns.
        Area? found = null;
        // Starting at float.MaxValue means the first shape that contains the point is always kept.
        var least = float.MaxValue;
        foreach (var area in Areas)
        {
            // Areas on any other body, such as the Maanbasis, cannot match even when their
            // coordinates overlap Earth areas.
            if (area.Body != "aarde") continue;
            foreach (var shape in ShapesOf(area))
            {
                // Both tests include their edges. A point exactly on the border between two boxes
                // lies in both, and the smaller surface then decides.
                var containsPoint = shape.R > 0
                    ? (x - shape.X0) * (x - shape.X0) + (z - shape.Z0) * (z - shape.Z0) <= shape.R * shape.R
                    : x >= shape.X0 && x <= shape.X1 && z >= shape.Z0 && z <= shape.Z1;
                // A circle's surface is πR². For Het Meer, with R = 85, that is about 22698. A
                // box's surface is width times depth: centrum's first box gives 196 × 172 = 33712.
                var measure = shape.R > 0 ? System.MathF.PI * shape.R * shape.R
                                          : (shape.X1 - shape.X0) * (shape.Z1 - shape.Z0);
                // Take the point (192, 0). Centrum's second box (100..192, -40..76) has surface 92
                // × 116 = 10672, and the heartlake-park box (192..330, -40..76) has 138 × 116 =
                // 16008. Comparing just these two, centrum wins. Because the test is a strict <, a
                // later shape with the same surface does not replace an earlier one.
                if (containsPoint && measure < least) { found = area; least = measure; }
            }
        }
        // The result is the area that owns the smallest containing shape, even if that area also
        // has larger shapes elsewhere.
        return found;
    }
}
