/*
 * Models one fixed city layout in coordinates relative to BrickCityPlan.Centre, and answers
 * per-column questions about it: terrain height, whether there is water, and which paving colour
 * id a ground cell gets. Each query first turns world x and z into offsets from Centre. It then
 * tests the canyon rectangle, the roads, the generated door paths, the central square and a few
 * fixed rectangles, in that order, and the first match decides. The placement lists reuse records
 * from other plan classes and rewrite their positions for this layout. BrickEditionPlaceables
 * filters the placeable registry per world edition, builds labels and descriptions, and caches
 * category lists behind a lock.
 */
using System.Numerics;

namespace ValteTor.Core;

/// <summary>One continuous LEGO city plan. Relative Z in quality building
/// presets is offset by +920 when the city is generated.</summary>
public static class BrickCompactCityPlan
{
    public const int LayoutVersion = 8;
    public static Vector3 CentralSpawn => new(8192.5f, 41.2f, 8191.5f);
    public static BrickCityPlan.Bounds Bounds => new(-402, -289, 360, 300);
    public static BrickCityPlan.Bounds CanyonBounds => new(-395, 108, -242, 232);
    /// <summary>
    /// Every lot built here carries the same district label string; id, position and turn pass
    /// through unchanged.
    /// </summary>
    static BrickCityPlan.Lot L(string id, int x, int z, int turn)
        => new(id, x, z, turn, "Doorlopende LEGO-stad");
    /// <summary>
    /// Linear search over Towers with an exact, case-sensitive id match. On a miss it returns false
    /// and sets building to null, so callers must check the result before using it.
    /// </summary>
    public static bool TryFindTower(string id, out BrickQualityCityBuilding building)
    {
        foreach (var b in Towers) if (b.Id == id) { building = b; return true; }
        building = null!; return false;
    }
    public static Vector3 CanyonEntrance => new(7931.5f, 41.1f, BrickCityPlan.Centre + 100.5f);
    static BrickCityPlan.Street R(bool alongX, int axis, int start, int end) => new(alongX, axis, start, end);

    /// <summary>
    /// Both tests subtract Centre so that world coordinates can be compared against the relative
    /// rectangles above.
    /// </summary>
    public static bool ContainsWorld(int x, int z) => Bounds.Contains(x - BrickCityPlan.Centre, z - BrickCityPlan.Centre);
    public static bool IsCanyon(int x, int z) => CanyonBounds.Contains(x - BrickCityPlan.Centre, z - BrickCityPlan.Centre);
    public const int HarbourStairX = -32;
    /// <summary>
    /// Centreline of the canyon river as a relative x for a relative z: a sine wave of amplitude 8
    /// around -321. At z = 108 the sine term is zero, so the river sits at -321.
    /// </summary>
    static double RiverX(int z) => -321 + Math.Sin((z - 108) * 0.045) * 8;
    /// <summary>
    /// Returns a terrain height for a world column. The canyon shape is tested first, then the
    /// harbour stair, then the elliptical basin, and everything else is flat at 40.
    /// </summary>
    public static int GroundAt(int x, int z)
    {
        int rx = x - BrickCityPlan.Centre, rz = z - BrickCityPlan.Centre;
        if (CanyonBounds.Contains(rx, rz))
        {
            // d is the horizontal distance from the river centreline; edge is the distance to the
            // nearest side of the canyon rectangle.
            double d = Math.Abs(rx - RiverX(rz));
            int edge = Math.Min(Math.Min(rx - CanyonBounds.MinX, CanyonBounds.MaxX - rx),
                                Math.Min(rz - CanyonBounds.MinZ, CanyonBounds.MaxZ - rz));
            // The riverbed drops to 32, but only more than 12 cells inside the rectangle, so the
            // canyon rim stays closed.
            if (d < 4 && edge > 12) return 32;
            // Banks rise from 35 at d = 4 to 40 at d = 12, then climb 0.35 per cell up to 62. The
            // clamp pulls heights toward 40 near the rim; at edge 0 the result is exactly 40.
            // Example: relative (-300, 170) gives d ≈ 18.24 and edge 58, so 40 + 2.18 is clamped
            // into [13.9, 60.3] and truncated to 42.
            return (int)Math.Clamp(d < 12 ? 35 + (d - 4) * 0.625 : 40 + Math.Min(22, (d - 12) * 0.35),
                                   40 - edge * 0.45, 40 + edge * 0.35);
        }
        // A 9-wide stair steps down one unit per 5 cells of z: 39 at z = 229 and 32 at z = 264. It
        // is tested before the ellipse, so it overrides the basin where the two overlap.
        if (Math.Abs(rx - HarbourStairX) <= 4 && rz >= 229 && rz <= 264) return 39 - (int)Math.Ceiling((rz - 229) * 0.2);
        // Ellipse with half-axes 220 in x and 37 in z, centred at relative (0, 265); inside it the
        // ground is 30.
        if (rx * rx / 48400.0 + (rz - 265) * (rz - 265) / 1369.0 < 1) return 30;
        return 40;
    }
    public static bool HasWater(int x, int z)
    {
        int rx = x - BrickCityPlan.Centre, rz = z - BrickCityPlan.Centre;
        // Inside the canyon only the river channel counts as water, and only for z strictly
        // between 120 and 220. This is independent of the rim test GroundAt uses for the riverbed.
        if (CanyonBounds.Contains(rx, rz)) return Math.Abs(rx - RiverX(rz)) < 4 && rz > 120 && rz < 220;
        // Outside the canyon, water is wherever the ground is below 34: the basin at 30 and the
        // lower stair steps.
        return GroundAt(x,z) < 34;
    }
    public static int DetailPavingColour(int x, int z)
    {
        int rx = x - BrickCityPlan.Centre, rz = z - BrickCityPlan.Centre;
        // The canyon is checked before the roads, so any road passing through it keeps the canyon
        // colour.
        if (CanyonBounds.Contains(rx, rz)) return 5;
        foreach (var road in RoadArray)
        {
            // Only the first road in RoadArray that contains the point decides its markings; later
            // overlapping roads are ignored.
            if (!road.Contains(rx, rz, 0)) continue;
            // across is the coordinate across the road's axis and along runs along it.
            int across = road.AlongX ? rz : rx, along = road.AlongX ? rx : rz;
            int rel = across - road.Axis;
            bool aligned = false, crossing = false;
            foreach (var other in RoadArray)
            {
                // Considers only perpendicular roads whose spans actually meet this road, so a
                // road that ends short of it adds no crossing.
                if (other.AlongX == road.AlongX || road.Axis < other.Start || road.Axis > other.End ||
                    other.Axis < road.Start || other.Axis > road.End) continue;
                int d = Math.Abs(along - other.Axis);
                // d is the distance along this road to the crossing road's axis. Up to 7 cells
                // counts as the junction itself, and 8 to 10 cells as the band just before it.
                if (d <= 7) crossing = true; else if (d <= 10) aligned = true;
            }
            if (crossing) return 26;
            // In the band before a junction the colour alternates with the parity of rel, giving
            // stripes across the full road width.
            if (aligned) return (rel & 1) == 0 ? 1 : 26;
            // Lines at rel ±5 are dashed 6 cells on and 2 off. The double modulo keeps negative
            // along values in 0..7; for example, -3 maps to 5, which is painted.
            if (Math.Abs(rel) == 5) return ((along % 8 + 8) % 8) < 6 ? 1 : 26;
            // The centre line is dashed 6 on and 6 off in colour 24; all other road cells get 26.
            return rel == 0 && (along % 12 + 12) % 12 < 6 ? 24 : 26;
        }
        // A point that fails the margin-0 road test but passes with margin 3 is treated as
        // pavement, as are the door paths.
        foreach (var road in RoadArray) if (road.Contains(rx, rz, 3)) return Paver(rx, rz);
        foreach (var b in DoorPaths) if (b.Contains(rx, rz)) return Paver(rx, rz);
        // The central square is a checkerboard of 4×4 cells.
        if (Math.Abs(rx) < 22 && rz is >= -29 and <= 29)
            return ((rx >> 2) + (rz >> 2) & 1) == 0 ? 194 : 1;
        if (rx is >= -275 and <= -165 && rz is >= -175 and <= -80 || rx is >= -260 and <= -190 && rz is >= -265 and <= -195) return 1;
        if (rx is >= -315 and <= -205 && rz is >= -70 and <= 45) return 5;
        return 28;
    }
    /// <summary>
    /// Checkerboard of 2×2 cells. The arithmetic shift floors negative offsets, so -1 and 0 land in
    /// different cells and cell width stays 2 across zero. The + binds before &amp; here.
    /// </summary>
    static int Paver(int dx, int dz) => ((dx >> 1) + (dz >> 1) & 1) == 0 ? 194 : 1;
    /// <summary>
    /// Simpler counterpart of DetailPavingColour that uses the same region order but draws no
    /// junction or edge markings. Pavement is plain 194 instead of a checkerboard.
    /// </summary>
    public static int PavingColour(int x, int z)
    {
        int rx = x - BrickCityPlan.Centre, rz = z - BrickCityPlan.Centre;
        if (CanyonBounds.Contains(rx, rz)) return 5;
        foreach (var road in RoadArray) if (road.Contains(rx, rz, 0))
        {
            int axis = road.AlongX ? rz : rx; int along = road.AlongX ? rx : rz;
            return axis == road.Axis && (along % 12 + 12) % 12 < 6 ? 1 : 26;
        }
        foreach (var road in RoadArray) if (road.Contains(rx, rz, 3)) return 194;
        foreach (var b in DoorPaths) if (b.Contains(rx, rz)) return 194;
        // Every cell whose rx + rz is a multiple of 4 gets colour 1, which forms diagonal lines.
        // In C#, -4 % 4 is 0, so negative sums match too.
        if (Math.Abs(rx) < 22 && rz is >= -29 and <= 29) return (rx + rz) % 4 == 0 ? 1 : 194;
        if (rx is >= -275 and <= -165 && rz is >= -175 and <= -80 || rx is >= -260 and <= -190 && rz is >= -265 and <= -195) return 1;
        if (rx is >= -315 and <= -205 && rz is >= -70 and <= 45) return 5;
        return 28;
    }
    /// <summary>
    /// Builds a 5-wide strip from each front building's front edge to every along-x road within 32
    /// cells on its outward side. Example: Z = 10, Depth = 16 and turn 0 give frontZ = 19. A road
    /// at axis 45 yields a strip from 19 to 45; a road at axis 0 lies behind the building and is
    /// skipped.
    /// </summary>
    static BrickCityPlan.Bounds[] BuildDoorPaths()
    {
        var paths = new List<BrickCityPlan.Bounds>();
        foreach (var b in FrontBuildings)
        {
            int outward = b.QuarterTurns == 2 ? -1 : 1;
            // A half-turned building faces negative z. The +1 places frontZ one cell beyond half
            // the depth.
            int frontZ = b.Z + outward * (b.Depth / 2 + 1);
            foreach (var r in Roads)
            {
                // The road's x span must cover the building's x. A building can get several strips
                // if several roads qualify.
                if (!r.AlongX || b.X < r.Start || b.X > r.End || (r.Axis - frontZ) * outward < 0 ||
                    Math.Abs(r.Axis - frontZ) > 32) continue;
                paths.Add(new BrickCityPlan.Bounds(b.X - 2, Math.Min(frontZ, r.Axis), b.X + 2, Math.Max(frontZ, r.Axis)));
            }
        }
        return paths.ToArray();
    }

    public static IReadOnlyList<BrickCityPlan.Lot> ActivityLots { get; } = Array.AsReadOnly(new[]
    {
        L("brickhome",-145,-110,0),L("friendslibrary",-95,-110,0),L("friendshotel",-45,-110,0),
        L("friendscinema",45,-110,0),L("friendsmusic",95,-110,0),L("brickfire",145,-110,2),
        L("brickpolice",-145,-55,2),L("brickshops",145,-55,2),L("friendscafe",-145,0,2),
        L("friendsbakery",145,0,2),L("friendsworkshop",-145,55,0),L("friendsvet",145,55,0),
        L("friendsanimals",-145,110,0),L("friendsmarket",-95,110,0),L("friendsgarden",-45,110,0),
        L("brickbowling",45,110,2),L("brickarchery",95,110,2),L("brickice",145,110,2),
        L("brickdisco",95,-55,2),L("bricktrain",-60,165,2),L("brickski",-220,-110,0),
        L("brickairport",0,-185,0),L("brickspace",120,-190,0),L("brickpark",220,-95,1),
        L("brickrace",220,70,1),L("friendspool",220,165,1),L("friendsbeach",110,205,2),
        L("friendsmarina",0,205,2),L("friendscamp",-110,205,2),L("brickheli",-220,55,3)
    });
    /// <summary>
    /// Z shift applied to every quality preset; all other fields are copied from the source record.
    /// </summary>
    public static IReadOnlyList<BrickQualityCityBuilding> QualityBuildings { get; } =
        Array.AsReadOnly(BrickQualityCityPlan.All.Select(p => p with { Z = p.Z + 920 }).ToArray());
    public static IReadOnlyList<BrickSpectacleBuilding> SpectacleBuildings { get; } =
        Array.AsReadOnly(BrickSpectacleBuildingPlan.All.Select(p => p.IsSpaceBase ? p with { X = 220, Z = -250 }
            : p with { Z = p.QuarterTurns == 0 ? -70 : 70 }).ToArray());
    public static IReadOnlyList<BrickShowcaseLot> ShowcaseLots { get; } =
        Array.AsReadOnly(BrickShowcaseCityPlan.Lots.Select(p => p with { Z = p.QuarterTurns == 0 ? -70 : 70 }).ToArray());
    public static IReadOnlyList<BrickIconicSet> IconicSets { get; } =
        Array.AsReadOnly(BrickIconicSetPlan.All.Select(p => p with { Z = p.Z == -580 ? -250 : 250 }).ToArray());
    public static IReadOnlyList<BrickIconicSet> RecentSets { get; } =
        Array.AsReadOnly(BrickRecentSetPlan.All.Select((p, i) => p with { X = i < 5 ? -360 : 315, Z = -220 + ((i % 5) * 70) }).ToArray());
    public static IReadOnlyList<BrickQualityCityBuilding> Towers { get; } = Array.AsReadOnly(new[]
    {
        new BrickQualityCityBuilding("compact-tower-terrace","Terrassenwoontoren",0,-92,-80,0,14,16,6,222,4,0,
            "https://www.lego.com/en-us/pick-and-build/pick-a-brick","Zes woonlagen, echte trappen, glazen ramen en terugliggende balkons met daktuinen."),
        new BrickQualityCityBuilding("compact-tower-arcade","Wonen aan de booggalerij",0,-92,65,2,14,16,5,5,10,0,
            "https://www.lego.com/en-us/pick-and-build/pick-a-brick","Een zandkleurige woontoren met witte zuilen, vijf verdiepingen, ingerichte kamers en een groene dakrand."),
        new BrickQualityCityBuilding("compact-tower-city","Rode stadswoontoren",0,105,23,0,12,16,7,21,9,0,
            "https://www.lego.com/en-us/pick-and-build/pick-a-brick","Zeven woonlagen boven een blauwe winkelplint, glazen ramen, bereikbare appartementen en een kleine daktuin.")
    });
    public static IReadOnlyList<BrickCityPlan.Street> Roads { get; } = Array.AsReadOnly(new[]
    {
        R(true,0,-174,174), R(true,-50,-174,-17), R(true,-50,17,174), R(true,45,-174,174),
        R(true,-155,-166,282), R(true,-65,-307,-174), R(true,145,-230,282), R(true,175,-175,282),
        R(false,-166,-219,-74), R(true,-74,-174,-166), R(false,-174,-74,219), R(false,174,-219,219),
        R(false,-120,-155,175), R(false,120,-155,175), R(true,-219,-382,340), R(true,220,-230,340),
        R(false,-307,-250,100), R(false,282,-250,220), R(false,-326,-250,100),
        R(true,-190,-382,-307),R(true,-120,-382,-307),R(true,-50,-382,-307),R(true,20,-382,-307),R(true,90,-382,-307),
        R(true,-190,282,340),R(true,-120,282,340),R(true,-50,282,340),R(true,20,282,340),R(true,90,282,340),
        R(true,-25,-307,-174),R(true,95,174,282),R(false,-260,-25,100)
    });
    /// <summary>
    /// Array copy of Roads used by the paving loops. It must stay below Roads, because static
    /// initializers run in textual order.
    /// </summary>
    internal static readonly BrickCityPlan.Street[] RoadArray = Roads.ToArray();
    public static IReadOnlyList<BrickThemeDistrict> Districts { get; } = Array.AsReadOnly(new[]
    {
        new BrickThemeDistrict("city","LEGO City",0,0,170,"Eén doorlopende stad met glazen winkels, stadswoningen, trappen, woontorens en een centraal fonteinplein."),
        new BrickThemeDistrict("friends","LEGO Friends",-145,30,70,"Café, bakkerij, dieren en groene binnenstraten liggen naast de gewone winkelbuurt."),
        new BrickThemeDistrict("modular","LEGO Modulaire stad",0,-70,100,"Setgevels en kleine winkels sluiten via dezelfde stoepen aan op het stadsplein."),
        new BrickThemeDistrict("quality","LEGO Stadsplein",0,-20,110,"Twaalf verschillende huizen en setinterpretaties rondom het centrale plein."),
        new BrickThemeDistrict("western","LEGO Western",-260,-25,65,"Een frontierstraat vloeit via zandpaden en cactussen over in de Grand Canyon."),
        new BrickThemeDistrict("canyon","LEGO Canyongebied",-315,165,75,"Echte getrapte rotslagen, een smalle rivier, een houten voetbrug en uitzichtpaden in het landschap."),
        new BrickThemeDistrict("knights","LEGO Ridders",-130,-250,40,"Het grote ridderkasteel staat aan de noordelijke stadspoort, naast het boomhuis en de smid."),
        new BrickThemeDistrict("pirates","LEGO Piratenhaven",-65,250,90,"De havenpromenade loopt door naar de piratenbaai, het fort en de vuurtoren."),
        new BrickThemeDistrict("polar","LEGO Poolonderzoek",-220,-230,40,"Een sneeuwstation en dennen sluiten direct aan op het skidorp."),
        new BrickThemeDistrict("space","LEGO Ruimtekolonie",180,-230,80,"Ruimtebasis, luchthaven en lanceerterrein delen de noordelijke hoofdweg."),
        new BrickThemeDistrict("jungle","LEGO Jungleruïnes",65,250,45,"De tempel met echte bladonderdelen vormt de groene overgang langs de zuidelijke havenrand."),
        new BrickThemeDistrict("racing","LEGO Race & Techniek",220,70,65,"Raceauto’s, botsauto’s en het pretpark delen een wandelboulevard."),
        new BrickThemeDistrict("recent","LEGO Nieuwe setstraten",-360,-80,170,"Friends- en franchisehuizen liggen aan straten die direct aansluiten op de stad."),
        new BrickThemeDistrict("iconic","LEGO Iconische sets",0,250,160,"Bekende sets staan langs de noordelijke stadspoort en de zuidelijke havenboulevard.")
    });
    /// <summary>
    /// These two must stay last: BuildDoorPaths reads FrontBuildings and Roads, which would still
    /// be null if declared earlier.
    /// </summary>
    private static readonly BrickQualityCityBuilding[] FrontBuildings = QualityBuildings.Concat(Towers).ToArray();
    private static readonly BrickCityPlan.Bounds[] DoorPaths = BuildDoorPaths();
}

public static class BrickEditionPlaceables
{
    /// <summary>
    /// Out-of-range indices return false. Structures pass only on their name prefix (ordinal
    /// match). Other items pass if they are animals, devices, interactive or furniture, or if their
    /// block has a nonzero Colour mapping.
    /// </summary>
    public static bool Available(int index)
    {
        if (index < 0 || index >= PlaceableRegistry.All.Count) return false;
        var p = PlaceableRegistry.All[index];
        return p.IsStructure ? p.Name.StartsWith("LEGO ", StringComparison.Ordinal)
            : p.IsAnimal || p.IsDevice || p.IsInteractive || p.IsFurniture || Colour(p.Block) != 0;
    }
    public static bool AvailableInEdition(int index, WorldEdition edition)
    {
        if (index < 0 || index >= PlaceableRegistry.All.Count) return false;
        var profile = GameEditionRules.For(edition);
        var item = PlaceableRegistry.All[index];
        // && binds before ||, so each flag is paired with its own edition permission.
        if (item.IsAnimal && !profile.AllowOrdinaryAnimals || item.IsStructure && !profile.AllowVoxelPrefabs) return false;
        // Structures with this name prefix are excluded in every edition, whatever the profile
        // allows.
        if (PlaceableRegistry.All[index].IsStructure && PlaceableRegistry.All[index].Name.StartsWith("LEGO Friends ", StringComparison.Ordinal)) return false;
        // The Parts edition accepts anything that survived the checks above; other editions also
        // require Available.
        return edition == WorldEdition.Parts || Available(index);
    }
    /// <summary>
    /// Maps nine block types to colour ids. 0 means no mapping, and Available, Label and
    /// Description use it to separate plain blocks from brick modules.
    /// </summary>
    public static int Colour(BlockType block) => block switch
    { BlockType.WoolWhite => 1, BlockType.Sand => 5, BlockType.WoolRed => 21,
      BlockType.WoolBlue => 23, BlockType.WoolYellow => 24, BlockType.Leisteen => 26,
      BlockType.WoolGreen => 28, BlockType.OakPlanks => 192, BlockType.Stone => 194, _ => 0 };
    public static string Label(Placeable p)
    {
        // Only blocks with a colour mapping get a generated label; everything else shows its
        // registry name.
        if (p.IsStructure || p.IsAnimal || p.IsDevice) return p.Name;
        int colour = Colour(p.Block); return colour == 0 ? p.Name : BrickPartCatalog.GetColour(colour).Name + " · 2×2 bouwmodule";
    }
    public static string Description(Placeable p)
    {
        // Structures get a set-specific text. Animals, devices and unmapped blocks share one
        // generic text, and coloured blocks fall through to the parts text.
        if (p.IsStructure || p.IsAnimal || p.IsDevice || Colour(p.Block) == 0) return p.IsStructure ? StructureDescription(p.Name)
                : "Beweegbaar of interactief FunCraft-bouwmodel, opgebouwd uit onderdelen uit het onderdelenboek.";
        return "Drie echte onderdelen: steen 3003 + plaat 3022 + plaat 3022. Vaste noppenmaat; geen uitgerekte stenen.";
    }
    static string StructureDescription(string name)
    {
        // The first set with an exactly equal name decides the text, based on whether its
        // SetNumber is 0. With no match, the default text below is used.
        foreach (var set in BrickWorldSets.All) if (set.Name == name)
            return set.SetNumber == 0 ? "Bouwmodel van " + set.Name.Replace("LEGO ", "") + ". Spelen bij de vaste plek: Menu → Speelplekken (browser) of Bouwboek → Speelplekken (Windows). Een kopie begint geen nieuwe spelronde. Echte onderdelen; geen officieel genummerde LEGO-set."
                : "Speelmodel geïnspireerd op een bestaande LEGO-set. Eigen bouwwijze met echte onderdelen; geen exacte officiële bouwinstructie.";
        return "Eigen FunCraft-bouwmodel met echte onderdelen uit het onderdelenboek.";
    }
    /// <summary>
    /// Cache keyed by category and edition. Entries are never removed, so a list reflects
    /// availability at its first request.
    /// </summary>
    static readonly Dictionary<(int Category, WorldEdition Edition), IReadOnlyList<int>> Categories = new();
    public static IReadOnlyList<int> CategoryItems(int category, WorldEdition edition = WorldEdition.Parts)
    {
        // The lock makes the lookup and the insertion one step, so concurrent callers build each
        // entry only once.
        lock (Categories)
        {
            if (Categories.TryGetValue((category, edition), out var value)) return value;
            var list = new List<int>();
            foreach (int i in PlaceableRegistry.ItemsInHotbarCategory(category)) if (AvailableInEdition(i, edition)) list.Add(i);
            // The cached value is a read-only wrapper, so callers cannot change the shared list.
            return Categories[(category, edition)] = list.AsReadOnly();
        }
    }
}

/// <summary>
/// Named position with value equality; its fields are single-precision world coordinates.
/// </summary>
public readonly record struct BrickIconicWaypoint(string Name, float X, float Y, float Z);
