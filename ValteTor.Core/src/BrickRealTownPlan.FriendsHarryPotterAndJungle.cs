using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public static partial class BrickRealTownPlan
{
    /// <summary>The friends district: its buildings, beach venues, small sets and two vehicles.</summary>
    private static BrickRealTownPlan.Building[] FriendsMore() => new Building[]
    {
        new("vrienden-straten", 250, 285) { Level = 40.604f },
        new("vrienden-plein", 250, 325) { Level = 40.604f },
        new("vrienden-eenhoorncafe", 250, 356) { Level = 40.604f },
        new("vrienden-winkels", 307.5f, 317) { Level = 40.604f },
        new("vrienden-huizen", 205, 282) { Level = 40.604f },
        new("vrienden-dierenkliniek", 257.5f, 283.5f) { Level = 40.604f },
        new("vrienden-school", 196, 330f) { Level = 40.604f },
        new("vrienden-manege", 198, 372) { Level = 40.604f },
        new("vrienden-waterpark", 308, 360) { Level = 40.604f },
        new("vrienden-boomhut", 252, 412) { Level = 40.604f },
        new("vrienden-park", 311.5f, 282) { Level = 40.604f },
        // Two separate beach venues: the hut's own strand and the surf access.
        OnBeach("vrienden-strandhuis", 230, 14, 11, 9),
        OnBeach("vrienden-surfwinkel", 285, 12f, 9, 8),
        OnBeach("30100", 252, 6.6f, 5.4f, 4f),
        new("30105", 300, 289),
        new("3930", 299.5f, 277, 1),
        new("3934", 225, 438),
        new("3938", 250, 371),
        new("3186", 150f, 385),
        new("3935", 273, 246, 1),
        new(FriendsLifeModel, 250, 330) { Level = 17.0f },
        new("vrienden-bos", 250, 420) { Level = 40.604f },
        new("vrienden-camping", 222, 414) { Level = 40.604f },
        new("vrienden-boshuis", 291, 410) { Level = 40.604f },
        new("vrienden-hartjesvilla", 303, 446) { Level = 40.604f },
        new("vrienden-autumnhuis", 196, 446) { Level = 40.604f },
        new("vrienden-diner", 306, 235) { Level = 40.604f },
        new("vrienden-hoofdstraat", 306, 259) { Level = 40.604f },
        new("vrienden-theaterschool", 322, 282) { Level = 40.604f },
        new("vrienden-ambulance", 300, 30),
        new("vrienden-camper", 231, 404, 1),
    };

    /// <summary>The spoken name of a friends vehicle model, or null for any other model.</summary>
    private static string? FriendsVehicleName(string model) => model switch
    {
        "vrienden-ambulance" => "de ambulance",
        "vrienden-camper" => "de camper",
        _ => null,
    };

    /// <summary>Every street layout's life-goal model, followed by the friends and museum models.</summary>
    public static string[] LifeGoalModels
    {
        get
        {
            // The array is built once and cached; every later call returns that same instance, so
            // a caller that writes into it changes it for everyone.
            if (_lifeGoalModels != null) return _lifeGoalModels;
            var streets = StreetLifeGoalModels;
            // The order is all street models, then the friends model, then the museum model.
            // LifeGoals builds its goal sets in this same order, so index i in both arrays refers
            // to the same model.
            return _lifeGoalModels = [.. streets, FriendsLifeModel, MuseumLifeModel];
        }
    }

    /// <summary>
    /// One goal set per life-goal model, in the same order as LifeGoalModels. It is cached after
    /// the first read, like that property.
    /// </summary>
    public static TownLifeGoal[][] LifeGoals
    {
        get
        {
            if (_lifeGoals != null) return _lifeGoals;
            var streets = StreetLifeGoals;
            // Two slots more than the streets: one for the friends goals and one for the museum
            // goals.
            var all = new TownLifeGoal[streets.Length + 2][];
            // The street goal sets fill the front of the array, so their indexes stay the same as
            // in StreetLifeGoals.
            Array.Copy(streets, all, streets.Length);
            // The last two slots must stay friends then museum, to match FriendsLifeModel and
            // MuseumLifeModel at the end of LifeGoalModels.
            all[^2] = FriendsGoals;
            all[^1] = MuseumGoals;
            return _lifeGoals = all;
        }
    }

    /// <summary>Canyon sets south of the Grand Canyon rim.</summary>
    private static BrickRealTownPlan.Building[] GrandCanyonSets() =>
    [
        new("town-canyon-skywalk", -1145f, 109.5f) { Level = 93.4f },
        new("town-canyon-sign", -1020f, -12) { Level = 42f },
    ];

    /// <summary>The Harry Potter expansion: the castle and the smaller sets on their own terrace.</summary>
    private static BrickRealTownPlan.Building[] HarryPotterExpansionMore() =>
    [
        new("harryset-71043", 1740, 300, 2) { Level = 44.604f },
        new("harryset-75978", 1460, 432) { Level = 44.604f },
        new("harryset-76417", 1570, 435) { Level = 44.604f },
        new("harryset-76405", 1410, 574) { Level = 44.604f },
        new("harryset-76457", 1520, 542) { Level = 44.604f },
        new("harryset-75980", 1390, 300, 2) { Level = 45.0f },
        new("harryset-76453", 1550, 300, 2) { Level = 44.604f },
        new("harryset-76408", 1390, 492) { Level = 44.604f },
        new("harryset-76391", 1670, 535) { Level = 44.604f },
        new("harryset-76393", 1740, 535) { Level = 44.604f },
        new("harryset-boulevard-pad", 1580, 340f) { Level = 44.604f },
        new("harryset-burrow-garden", 1390, 323) { Level = 44.604f },
    ];

    /// <summary>
    /// The main terrace and the narrow strip joining it on the west, both with the same two height
    /// values.
    /// </summary>
    private static BrickRealTownPlan.Region[] HarryPotterExpansionRegions() =>
    [
        new("harrypotter-expansion-main", new BrickCityPlan.Bounds(1322, 240, 1850, 640), 44, 28),
        new("harrypotter-expansion-connection", new BrickCityPlan.Bounds(1288, 392, 1322, 408), 44, 28),
    ];

    /// <summary>
    /// Always empty: this expansion has no lagoons.
    /// </summary>
    private static BrickCityPlan.Bounds[] HarryPotterExpansionLagoons() => [];

    /// <summary>
    /// The Indiana Jones adventure valley in the far west: the temple, the welcome ramp,
    /// the dig, the camp, the airfield, the rope bridge, the smaller sets and the life model.
    /// </summary>
    private static BrickRealTownPlan.Building[] IndianaJones() =>
    [
        new("indy-tempel", -1418f, -57f) { Level = 36.604f },
        new("indy-welkom", IndyRampX0, IndyRampZ) { Level = 36.604f },
        new("indy-opgraving", -1415f, 3) { Level = 36.204f },
        new("indy-kamp", -1436f, 20f) { Level = 36.504f },
        new("indy-vliegveld", -1510f, 30.5f) { Level = 36.604f },
        new("indy-touwbrug", -1447f, -7.6f) { Level = 36.504f },
        new("indy-7327", -1475f, -24f, 2) { Level = 37f },
        new("indy-7326", -1503f, -27f, 2) { Level = 37f },
        new("indy-7325", -1527f, -37f, 2) { Level = 37f },
        new("indy-7410", -1515f, -11.8f, 1) { Level = 34.6f },
        new("indy-7306", -1525f, 5f, 1) { Level = 37f },
        new("indy-7602", -1421f, 17f, 1) { Level = 37f },
        new("indy-30091", -1416f, 19.5f, 1) { Level = 37f },
        new("indy-20004", -1455f, 24f, 1) { Level = 37f },
        new("indy-2541", -1462f, 27f, 1) { Level = 37f },
        new("indy-5920", -1450f, 32f, 1) { Level = 37f },
        new("indy-4778", -1490f, 30.5f, 1) { Level = 37f },
        new("indy-2542", -1505f, 30f, 1) { Level = 37f },
        new("indy-5935", -1528f, 29f, 1) { Level = 37f },
        new("indy-30090", -1478f, 33f, 1) { Level = 37f },
        new(IndyLifeModel, -1440f, 17) { Level = 13f },
    ];

    /// <summary>Small garden infill pieces placed between separated areas.</summary>
    private static BrickRealTownPlan.Building[] IsolatedBuildingInfill() =>
    [
        new("overgang-loofbomen", -597.95f, 345.5f) { Level = 40.404f },
        new("overgang-bloemen", -589.55f, 345.5f) { Level = 40.404f },
        new("overgang-rustplek", -597.75f, 354.7f) { Level = 40.604f },
        new("overgang-heg", -589.25f, 354.7f) { Level = 40.604f },
        new("overgang-dennen", -615.95f, 388.5f) { Level = 40.604f },
        new("overgang-bloemen", -615.95f, 397) { Level = 40.404f },
        new("overgang-rustplek", -608.35f, 392.8f) { Level = 40.604f },
        new("overgang-kersen", 172.75f, 317.5f) { Level = 40.604f },
        new("overgang-bloemen", 172.75f, 330f) { Level = 40.404f },
        new("overgang-rustplek", 172.75f, 338.5f) { Level = 40.604f },
        new("overgang-kersen", 357.5f, 754.5f) { Level = 40.604f },
        new("overgang-bloemen", 357.5f, 763) { Level = 40.404f },
        new("overgang-rustplek", 357.5f, 771.5f) { Level = 40.604f },
        new("overgang-kersen", 427.5f, 756.5f) { Level = 40.604f },
        new("overgang-bloemen", 427.5f, 763) { Level = 40.404f },
        new("overgang-rustplek", 427.5f, 769.5f) { Level = 40.604f },
        new("overgang-kersen", 448.8f, 896.5f) { Level = 40.604f },
        new("overgang-bloemen", 457.2f, 896.5f) { Level = 40.404f },
        new("overgang-rustplek", 449, 906) { Level = 40.604f },
        new("overgang-heg", 457.5f, 905.7f) { Level = 40.604f },
        new("overgang-kersen", 779.8f, 535.5f) { Level = 40.604f },
        new("overgang-bloemen", 788.2f, 535.5f) { Level = 40.404f },
        new("overgang-rustplek", 780, 544.7f) { Level = 40.604f },
        new("overgang-heg", 788.5f, 544.7f) { Level = 40.604f },
        new("overgang-dennen", 779.3f, 561.5f) { Level = 40.604f },
        new("overgang-bloemen", 787.7f, 561.5f) { Level = 40.404f },
        new("overgang-rustplek", 779.5f, 570.7f) { Level = 40.604f },
        new("overgang-heg", 788, 570.7f) { Level = 40.604f },
        new("overgang-kersen", 470.8f, 758.5f) { Level = 40.604f },
        new("overgang-bloemen", 479.2f, 758.5f) { Level = 40.404f },
        new("overgang-rustplek", 471, 767.7f) { Level = 40.604f },
        new("overgang-heg", 479.5f, 767.7f) { Level = 40.604f },
        new("overgang-loofbomen", 548.05f, 715.5f) { Level = 40.404f },
        new("overgang-bloemen", 556.45f, 715.5f) { Level = 40.404f },
        new("overgang-rustplek", 548.25f, 724.7f) { Level = 40.604f },
        new("overgang-heg", 556.75f, 724.7f) { Level = 40.604f },
    ];

    /// <summary>Connector pieces joining separate areas of the town.</summary>
    private static BrickRealTownPlan.Building[] Joins() =>
    [
        new("verbind-sprookjes-noord", 1300, -120) { Level = 40.604f },
        new("verbind-sprookjes-zuid", 1300, -330) { Level = 40.604f },
        new("verbind-sprookjes-opritten", 870, -224) { Level = 40.604f },
        new("verbind-sprookjespad", 868, -52) { Level = 40.604f },
        new("verbind-piratenbrug", 938, 90) { Level = 27.604f },
        new("verbind-loopplank", 289.9f, 143.25f) { Level = 28.604f },
        new("verbind-havenweg", 59, 192) { Level = 36.604f },
    ];
    /// <summary>Ground height on the harbour dock, rising in three bands; null outside the dock.</summary>
    private static int? HarbourDockGround(float x, float z) =>
        x < HarbourDock.MinX || x >= HarbourDock.MaxX || z < HarbourDock.MinZ || z >= HarbourDock.MaxZ
        ? null
        : z < 140f ? 31 : z < 172 ? 35 : 37;
    /// <summary>
    /// A stair along the harbour path: one block higher every eight blocks of z, from 37;
    /// null outside the stair.
    /// </summary>
    private static int? HavenwegGround(float x, float z) =>
        x is < 55 or >= 63 || z is < 176 or >= 200
            ? null
            : 37 + (int)MathF.Floor((z - 176) / 8);

    /// <summary>Every way: the town's streets followed by the joins.</summary>
    public static Way[] AllWays => _allWays ??= [.. Ways, .. JoinWays];

    /// <summary>The joins' routed paths: each join way's id and its stops on the ground plane.</summary>
    public static IEnumerable<(string Route, (float X, float Z)[] Stops)> JoinRoutes =>
        JoinWays.Select(way => (way.Id, way.Line.Select(point => (point.X, point.Z)).ToArray()));

    /// <summary>The Toy Story district's span in plan blocks: the sheet its landscape surface covers.</summary>
    public static readonly BrickCityPlan.Bounds ToyStoryBounds = new(1920, 200, 2520, 780);

    /// <summary>The Toy Story district's walking paths (its "toystory" ways) on the ground plane.</summary>
    public static IEnumerable<IReadOnlyList<(float X, float Z)>> ToyStoryScenicPaths =>
        AllWays.Where(way => way.Id.StartsWith("toystory", StringComparison.Ordinal))
            .Select(way => (IReadOnlyList<(float X, float Z)>)way.Line.Select(point => (point.X, point.Z)).ToArray());

    /// <summary>The Jungle and forest cluster's real span, for the static spawn guard and tests.</summary>
    public static bool IsJunglePlacement(int building)
    {
        // Buildings is read only for its side effect. The span fields are compared after this
        // read, not before it.
        _ = Buildings;
        // The span is half-open, from _jungleFirst up to but not including _jungleFirst +
        // _jungleCount. A count of zero makes every index false.
        return building >= _jungleFirst && building < _jungleFirst + _jungleCount;
    }

    /// <summary>
    /// Records which building indexes the jungle occupies. IsJunglePlacement relies on these
    /// fields.
    /// </summary>
    private static void AddJungleBuildings(List<BrickRealTownPlan.Building> buildings)
    {
        // The first jungle index is the list length before anything is added. This holds only if
        // the jungle pieces are appended to the end of the list.
        _jungleFirst = buildings.Count;
        AddJungleModels(buildings);
        // Every item that AddJungleModels appends falls inside the span. Anything added to the
        // list elsewhere, between these two lines, would be counted as jungle too.
        _jungleCount = buildings.Count - _jungleFirst;
    }

    /// <summary>
    /// The order of the Add calls fixes each piece's index within the jungle span.
    /// </summary>
    private static void AddJungleModels(List<BrickRealTownPlan.Building> buildings)
    {
        // The jungle sets themselves.
        buildings.Add(new("jungle-21318", 1298, 155, 2) { Level = GroundY });
        buildings.Add(new("jungle-7410", 1432, 90) { Level = HarbourDockLevel });
        buildings.Add(new("jungle-6490", 1370, 96) { Level = WaterY });
        buildings.Add(new("jungle-31031", 1458, 184, 2) { Level = GroundY });
        buildings.Add(new("jungle-40782", 1356, 202) { Level = 41.6f });

        // The walkable scenery paths.
        buildings.Add(new("jungle-scenery-path-forest-entry-0", 1202.3995f, 155.5891f) { Level = 42.604f });
        buildings.Add(new("jungle-scenery-path-forest-entry-1", 1254.5123f, 135.334f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-path-forest-entry-2", 1310.3313f, 136.6868f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-path-forest-entry-3", 1367.1127f, 150.6069f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-path-forest-entry-4", 1425.929f, 163.74f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-path-forest-entry-5", 1456.3557f, 171.9285f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-path-canopy-approach-0", 1287.289f, 134.5069f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-path-north-loop-0", 1462.1245f, 189.7916f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-path-north-loop-1", 1416.9728f, 210.3117f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-path-north-loop-2", 1356.2124f, 212.7142f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-path-north-loop-3", 1296.5503f, 203.9478f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-path-north-loop-4", 1251.888f, 172.655f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-path-north-loop-5", 1235.231f, 141.4627f) { Level = 42.604f });
        buildings.Add(new("jungle-scenery-path-display-spur-0", 1357.7539f, 211.1816f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-path-expedition-descent-0", 1338.066f, 124.971f) { Level = 34.604f });
        buildings.Add(new("jungle-scenery-path-expedition-descent-1", 1356.9543f, 104.4966f) { Level = 34.604f });
        buildings.Add(new("jungle-scenery-path-river-bank-0", 1402.6862f, 90.6275f) { Level = 34.604f });
        buildings.Add(new("jungle-scenery-path-river-bank-1", 1441.5126f, 107.5102f) { Level = 34.604f });
        buildings.Add(new("jungle-scenery-path-river-bank-2", 1453.8643f, 152.8925f) { Level = 37.604f });
        buildings.Add(new("jungle-scenery-path-lookout-bridge-0", 1396.8083f, 135.1617f) { Level = 40.604f });

        // The groves.
        buildings.Add(new("jungle-scenery-grove-0", 1246.6771f, 78.8305f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-grove-1", 1254.8566f, 197.6098f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-grove-2", 1279.7671f, 216.4476f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-grove-3", 1285.4677f, 68.1365f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-grove-4", 1320.0588f, 58.0814f) { Level = 34.604f });
        buildings.Add(new("jungle-scenery-grove-5", 1324.5962f, 178.6859f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-grove-6", 1347.1238f, 154f) { Level = 39.604f });
        buildings.Add(new("jungle-scenery-grove-7", 1371.2961f, 217.0085f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-grove-8", 1401.9728f, 212.6201f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-grove-9", 1438.5739f, 211.984f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-grove-10", 1489.9094f, 202.5593f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-grove-11", 1493.8453f, 157.4913f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-grove-12", 1472.0881f, 112.3924f) { Level = 36.604f });
        buildings.Add(new("jungle-scenery-grove-13", 1476.9036f, 61.9583f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-grove-14", 1431.6833f, 51.5236f) { Level = 35.604f });
        buildings.Add(new("jungle-scenery-grove-15", 1304.8903f, 108.8983f) { Level = 38.604f });
        buildings.Add(new("jungle-scenery-grove-16", 1262.5177f, 155.3939f) { Level = 40.604f });

        buildings.Add(new("jungle-scenery-canopy-bridge", 1400, 136) { Level = 33.604f });
        buildings.Add(new("jungle-scenery-rest-0", 1265.22f, 143.15f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-rest-1", 1324.8025f, 206.15f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-rest-2", 1467.78f, 194.15f) { Level = 40.604f });
        buildings.Add(new("jungle-scenery-diorama-plinth", 1356, 202) { Level = 40.604f });
    }

    /// <summary>The jungle's terrain regions: its main bounds and the forest entry.</summary>
    private static BrickRealTownPlan.Region[] JungleRegions() =>
    [
        new("jungle-main", JungleBounds, 40, 28),
        new("jungle-forest-entry", new BrickCityPlan.Bounds(1210, 128, 1220, 172), 44, 28),
    ];
    /// <summary>
    /// Whether a point lies inside the jungle's envelope (west edge at 1172, the rest on
    /// the jungle bounds), widened on every side by the margin.
    /// </summary>
    public static bool JungleEnvelope(float x, float z, float margin = 0) =>
        x >= 1172 - margin && x <= JungleBounds.MaxX + margin
            && z >= JungleBounds.MinZ - margin && z <= JungleBounds.MaxZ + margin;

    /// <summary>
    /// Distance (blocks) to the nearest jungle path; floor gets one block above that
    /// path's level, or the ground height when there is no path.
    /// </summary>
    public static float JunglePathDistance(float x, float z, out float floor)
    {
        // With no paths the result stays float.MaxValue and floor stays GroundY.
        var best = float.MaxValue;
        floor = GroundY;
        foreach (var way in JunglePaths)
        {
            var d = WayDistance(way, x, z, out var level);
            // The comparison is strict, so on a tie the earlier path in JunglePaths keeps its
            // floor. The floor is set one block above the nearest path's level.
            if (d < best) { best = d; floor = level + 1; }
        }
        return best;
    }

    /// <summary>
    /// Ground height inside the jungle: the creek valley, the path levels and the lake pool,
    /// eased out to the original ground beyond the bounds. Returns the original height
    /// outside the envelope, inside the new set regions and on the rink.
    /// </summary>
    public static int JungleGround(float x, float z, int original)
    {
        // The envelope margin of 40 matches the widest ease distance below. Points further out
        // than that keep their original height.
        if (!JungleEnvelope(x, z, 40)) return original;
        // Distance outside the jungle bounds.
        var dx = MathF.Max(MathF.Max(JungleBounds.MinX - x, 0), x - JungleBounds.MaxX);
        var dz = MathF.Max(MathF.Max(JungleBounds.MinZ - z, 0), z - JungleBounds.MaxZ);
        // This is the straight-line distance from the bounds, and 0 inside them. For example, 3
        // blocks west and 4 blocks south of a corner gives 5.
        var outside = MathF.Sqrt(dx * dx + dz * dz);
        var value = 40f;
        // The strip west of x 1220 is handled separately and returns early, so the creek, path and
        // rink rules below never apply to it.
        if (x < 1220)
        {
            // Only the entrance path is flat; the rest of the west edge keeps its ground.
            if (JunglePathDistance(x, z, out var entryFloor) > 4 || x < 1174) return original;
            // The 0.001 keeps a level that is a hair under an integer from dropping a block. For
            // example, a floor of 41.604 becomes 41, minus 1, so 40.
            return (int)MathF.Floor(entryFloor + 0.001f) - 1;
        }
        foreach (var region in NewSetExpansionRegions)
            if (x >= region.Bounds.MinX && x <= region.Bounds.MaxX
                && z >= region.Bounds.MinZ && z <= region.Bounds.MaxZ) return original;
        // The rink keeps its own ground and blends out over its margin.
        var rink = MathF.Sqrt((x - 1235) * (x - 1235) + (z - 239) * (z - 239));
        // Inside the winter pad's blend radius the ground is left exactly as it was.
        if (rink < WinterPadBlend) return original;
        if (outside > 0)
        {
            // Ease from the interior height back to the original ground beyond the bounds.
            var amount = Math.Clamp(outside / (z > JungleBounds.MaxZ ? 8 : 40), 0f, 1f);
            // A smoothstep curve: 0.5 stays 0.5 and 0.25 becomes 0.15625, so the slope is flat at
            // both ends. With an original height of 60, an amount of 0.5 gives 50.
            amount = amount * amount * (3 - 2 * amount);
            value = 40 + (original - 40) * amount;
            // Between the pad's blend radius and 24, the eased value is raised toward the original
            // so it meets the rink without a step.
            if (rink < 24) value = MathF.Max(value, original + (value - original) * (rink - WinterPadBlend) / 14f);
            return (int)MathF.Round(value);
        }

        var creek = PolylineDistance(JungleCreek, x, z, out _);
        // This can only lower the height. Inside 3.8 blocks the creek bed is 33. Beyond that it
        // rises 0.32 per block from 34, reaching about 40.4 at 23.9 blocks, which is close to the
        // interior 40.
        if (creek < 24) value = MathF.Min(value, creek < 3.8f ? 33 : 34 + (creek - 3.8f) * 0.32f);
        foreach (var way in JunglePaths)
        {
            var pathDistance = WayDistance(way, x, z, out var level);
            // The lookout bridge's centre span does not reprofile the ground below it.
            if (way.Id == "lookout-bridge" && z >= 122 && z <= 160f) continue;
            // The flat core extends 1.4 blocks past the path's half-width, and the verge blends
            // over the next 14 blocks.
            var core = way.Half + 1.4f;
            // Paths are applied in JunglePaths order, and a later path overwrites an earlier one
            // wherever their cores or verges overlap.
            if (pathDistance < core)
                value = level;                      // the whole trail holds its exact plank height
            else if (pathDistance < core + 14)
            {
                // This runs from 0 at the core edge to just under 1 at 14 blocks out. It goes
                // through the same smoothstep as the edge ease.
                var amount = (pathDistance - core) / 14;
                amount = amount * amount * (3 - 2 * amount);
                value = level + (value - level) * amount;   // blended back over the verge
            }
        }

        // The creek channel stays deep.
        if (creek < 3.8f) value = MathF.Min(value, 33);
        // The west lake pool.
        if (x is >= 1371 and <= 1380 && z is >= 62f and <= 95) value = 34;
        // The same rink blend as on the outside branch, so the interior and the margin meet the
        // pad alike.
        if (rink < 24) value = MathF.Max(value, original + (value - original) * (rink - WinterPadBlend) / 14f);
        // Floors with the same 0.001 allowance as the entry strip. For example, 33.9995 gives 34
        // rather than 33.
        return (int)MathF.Floor(value + 0.001f);
    }

    /// <summary>
    /// Surface colour for a jungle cell: 0 outside the envelope and off the west entrance
    /// path, 5 on the paths and near the creek, 192 on the creek's banks and 28 elsewhere.
    /// </summary>
    public static int JungleColour(float x, float z, int ground)
    {
        // The approach ramp's tiles continue down the path and into the core.
        if (!JungleEnvelope(x, z)
            || (x < 1220 && JunglePathDistance(x, z, out _) > 4)) return 0;
        // Path tiles reach one block past the half-width, which is 0.4 short of the flat core used
        // for the ground.
        foreach (var way in JunglePaths)
            if (WayDistance(way, x, z, out _) < way.Half + 1)
                return 5;
        // These colour bands are measured from the creek line alone, independent of the ground
        // height passed in.
        var creek = PolylineDistance(JungleCreek, x, z, out _);
        // Within 7 blocks of the creek the colour is 5, from 7 up to 12 it is 192, and beyond that
        // it is 28.
        return creek is < 7 ? 5 : creek < 12 ? 192
        : 28;
    }
}
