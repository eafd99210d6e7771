using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// The town plan's shared frame: its origin in the world, the named levels and coordinates the
/// district lists and terrain rules read, the resolved building list and its recorded ranges,
/// the lines, plots and paint of the districts, and the lookups by model.
/// <para>
/// Districts whose placements, lines or rosters this plan does not hold are empty lists, or blank
/// placements where later slots are pinned; the terrain rules then fall back to each region's own
/// ground and colour.
/// </para>
/// </summary>
public static partial class BrickRealTownPlan
{
    // ----- the frame -----

    /// <summary>The world block the plan's local (0, 0) sits on.</summary>
    public const int OriginX = 8192;
    public const int OriginZ = 8192;

    /// <summary>The town area itself, in local blocks; regions lie around it.</summary>
    public static readonly BrickCityPlan.Bounds Area = new(-120, -360, 330, 340);
    static readonly BrickCityPlan.Bounds Built = new(-64, -240, 300, 230);
    static readonly BrickCityPlan.Bounds Suburb = new(-120, -360, 60, -240);
    static readonly BrickCityPlan.Bounds Riverside = new(-120, 60, 330, 200);
    static readonly BrickCityPlan.Bounds South = new(60, -360, 330, -240);

    // ----- levels (world y) -----

    /// <summary>The base of a building standing on the level-40 ground.</summary>
    public const float GroundY = 40.604f;
    public const float PlayFloorY = 40.604f;
    public const float ToyStoryFloor = 44.604f;
    public const float WaterY = 34.004f;
    public const float HarbourDockLevel = 35.604f;
    public const float TerraceY = 44f;
    public const float BeachTopMin = 60.604f;
    public const int StrandGround = 34;
    public const int ResortGround = 48;
    public const int IndyFloor = 37;
    /// <summary>The highest a part of the plan may stand on any planet chart.</summary>
    public const float PlanetaryPartHeight = 255f;
    /// <summary>The highest a drop tower may lift its gondola.</summary>
    public const float DropTowerMaximumLift = 24f;

    // ----- the river, harbour and lake (local blocks) -----

    public const float RiverNorth = 170f;
    public const float RiverMiddle = 137f;
    public const float HarbourTo = 188f;
    public const float CityFrom = 198f;
    public const float LakeX = 1000f;
    public const float LakeRadius = 62f;
    public const float BridgeX = 160f;
    public const float VolcanoRim = 140f;
    static readonly BrickCityPlan.Bounds HarbourDock = new(820, 60, 1000, 200);

    // ----- named coordinates the district lists share -----

    public const float CastleBridgeX = 100f;
    public const float CastleBridgeZ0 = 270f;
    public const float CastleBridgeZ1 = 330f;
    /// <summary>How far the castle bridge deck rises from the town to the castle hill.</summary>
    public const float BoulevardEase = 12f;
    public const float BoulevardX0 = -60f;
    public const float NinjagoGongX = 380f;
    public const float NinjagoGongZ = 610f;
    public const float CableCarX = 144f;
    public const float CableCarTopZ = -258f;
    public const float CableCarBottomZ = -330f;
    public const float CityStreetZ = 150f;
    public const float AvenueX0 = -520f;
    public const float AvenueX1 = -800f;
    public const float AvenueZ1 = -460f;
    public const float ToverInletZ = 340f;
    public const float ToverLakeX = 1100f;
    public const float ToverLakeZ = 380f;
    public const float VolcanoBase = 40f;
    public const float VolcanoCraterFloor = 150f;
    public const float LavaNotchBearing = 60f;
    public const float PetraZ1 = 30f;
    public const float IndyRampX0 = -1460f;
    public const float IndyRampZ = 120f;
    public const float IndySouth = -300f;
    public const float IceCreamCartX = 120f;
    public const float WinterPadBlend = 10f;
    public const float StrandRampWest = 540f;

    // ----- the beach resort -----

    public const float StrandBayX0 = 600f;
    public const float StrandBayX1 = 800f;
    public const float StrandBayShore = 300f;
    public const float StrandBayCorner = 24f;
    public const float StrandBeachTop = 262f;
    public const float PlayRoundaboutRadius = 6f;
    public static readonly BrickCityPlan.Bounds StrandWaterpark = new(690, 266, 760, 330);
    static readonly (float X0, float Z0, float X1, float Z1, int Floor)[] StrandPools =
        [(712f, 284f, 740f, 310f, 31), (692f, 312f, 712f, 328f, 33)];
    static readonly (float X0, float Z0, float X1, float Z1, float Radius) StrandLazyOuter = (690f, 336f, 790f, 420f, 16f);
    static readonly (float X0, float Z0, float X1, float Z1, float Radius) StrandLazyInner = (702f, 348f, 778f, 408f, 10f);
    static readonly (float X, float Z, float G)[] StrandRamp = [(620f, 300f, 34f), (640f, 320f, 38f), (660f, 340f, 40f)];

    // ----- building list ranges -----

    /// <summary>The regions counted as the published terrain, and those of layout 7.</summary>
    public const int PublishedTerrainRegionCount = 28;
    public const int PublishedV7TerrainRegionCount = 32;
    /// <summary>The slot of the helicopter on the mountain pad in the published list.</summary>
    const int MountainHelicopterSlot = 402;
    public const int Library25SetCount = 14;

    static readonly Lazy<Building[]> _publishedBuildingSlots = new(All);
    static Building[]? _buildings;
    static Region[]? _regions;
    static Region[]? _newSetExpansionRegions;
    static IReadOnlyList<BrickCityPlan.Bounds>? _newSetExpansionLagoons;
    static IReadOnlyList<Region>? _historicalDisneyRegions;
    static IReadOnlyList<BrickCityPlan.Bounds>? _historicalDisneyLagoons;
    static Way[]? _allWays;
    static string[]? _lifeGoalModels;
    static TownLifeGoal[][]? _lifeGoals;
    static int _strandRegion = -2;
    static int _countrysideFirst, _countrysideCount, _areaInfillFirst, _areaInfillCount, _shoppingFirst, _shoppingCount;
    static int _disneySetsFirst, _disneySetsCount, _disneyHistoryFirst, _disneyHistoryCount;
    static int _harryPotterExpansionFirst, _harryPotterExpansionCount, _toyStoryFirst, _toyStoryCount;
    static int _livingDistrictFirst, _livingDistrictCount, _realSetFillFirst, _realSetFillCount;
    static int _library25First, _library25Count, _jungleFirst, _jungleCount;

    /// <summary>Every placement of the town, the published slots with their corrections applied.</summary>
    public static Building[] Buildings => _buildings ??= BuildResolvedBuildings();

    /// <summary>The published placement of a slot, before the corrections.</summary>
    public static Building PublishedBuildingAt(int building) => _publishedBuildingSlots.Value[building];

    public static bool IsToyStoryPlacement(int building)
    {
        _ = Buildings;
        return building >= _toyStoryFirst && building < _toyStoryFirst + _toyStoryCount;
    }

    public static int ToverwereldRegion => Array.FindIndex(Regions, r => r.Id == "toverwereld");
    public static int WinterRegion => Array.FindIndex(Regions, r => r.Id == "winterdorp");

    // ----- district lists whose placements are not in this commit -----
    // The published slots stay numbered as the code pins them: blank (retired) placements stand
    // for the missing ones, 280 before the mountain helicopter (slot 402), 6 before the police car
    // (slot 576) and 213 before the first Disney set (slot 1377). Those two vehicles are the
    // placements the corrections in BuildResolvedBuildings state for their slots. How each run of
    // blanks splits over the missing lists before its pin is not pinned; they stand right before it.

    static Building[] Blanks(int count) => [.. Enumerable.Repeat(new Building("", 0, 0), count)];
    // The town core's shops the town jobs look up by model: the pet shop in the south row and
    // turned in the north row, the fire station, the restaurant and the bus; the story missions'
    // venues there: the town hall beside the fire station and the cinema beside the pet shop in
    // the south row, and the airport terminal, its front door on the walk from the town, east of
    // the Friends hotel's parts site, whose walls would shut that door and hold its mission.
    static readonly Building[] TownCore =
    [
        new("10218", -20, 9.5f), new("10197", -3, 9.5f),
        new("10218", 18, -9.5f, 2), new("10243", -4, -9.5f, 2), new("10188", -44, -9.5f, 2),
        new("10232", -37, 9.5f), new("10224", 14, 9.5f), new("10159", -18, -127, 2),
    ];
    static Building[] TownChurch() => [];
    static Building[] BusinessDistrict() => [];
    static Building[] TownLife() => [];
    static Building[] WildWest() => [];
    // Data not in this commit: 280 blanks, then the helicopter of CorrectMountainHelicopterPad.
    static Building[] BergdorpMore() => [.. Blanks(280), new("7903", 230.9f, -425.599f, 0) { Level = 101.2f }];
    static Building[] VolcanoResort() => [];
    // Data not in this commit: the bus and the car of the joins' drives, 6 blanks, then the police
    // car of CorrectFireStationParking.
    static Building[] VehiclesMore() =>
        [new("veh-bus-geel", 820, -232), new("veh-havenrand-pendel", 30, 222), .. Blanks(6), new("veh-7236", 768, -208, 0)];
    static Building[] AccessPieces() => [];
    static Building[] ConnectionsMore() => [];
    static Building[] ToverwereldMore() => [];
    static Building[] Bridge() => [];
    // The National Museum of the story missions, in the museum quarter.
    static Building[] Wijken() => [new("wijk-nationaal-museum", 595, 685)];
    // Data not in this commit: 213 blanks, so that the Disney sets start at slot 1377.
    static Building[] Wegwijzers() => Blanks(213);
    static Building[] ToyStoryMore() => [];
    static Building[] ToyStoryConnections() => [];
    /// <summary>
    /// The Toy Story district's terrace, on the Harry Potter terrace's ground; the strip along the
    /// boulevard (z 340) joining that terrace on the west, and the strip from the Disney sets' edge
    /// (z -32) up to it, whose ground the terrain ramps from 40 to 44.
    /// </summary>
    static Region[] ToyStoryRegions() =>
    [
        new("toystory-main", ToyStoryBounds, 44, 28),
        new("toystory-hogwarts-connection", new BrickCityPlan.Bounds(1850, 332, 1920, 348), 44, 28),
        new("toystory-disney-connection", new BrickCityPlan.Bounds(2064, -32, 2096, 200), 40, 28),
    ];

    // ----- lines, plots and paint (local blocks) -----

    public static readonly Way[] Ways = [];
    static readonly Way[] JoinWays = [];
    static readonly Way[] JunglePaths = [];
    static readonly BrickCityPlan.Bounds JungleBounds = new(1220, 40, 1520, 260);
    static readonly (float X, float Z)[] JungleCreek = [(1230f, 60f), (1380f, 150f), (1510f, 240f)];
    public static readonly (float X, float Z)[] CanyonRoad = [];
    public static readonly (float X0, float Z0, float X1, float Z1)[] CanyonPlots = [];
    public static readonly (float X, float Z)[] ForestTrail = [];
    public static readonly (float X, float Z)[] ForestCreek = [];
    public static readonly (float X, float Z)[] HarbourRoad = [];
    public static readonly (float X, float Z)[] SkiRun = [];
    public static readonly (float X, float Z)[] LavaStream = [];
    public static readonly (float X, float Z)[] VolcanoPath = [];
    public static readonly (float X, float Z)[] ResortRoad = [];
    public static readonly (float Z, float Y)[] CableCarPylons = [];
    public static readonly (float X0, float Z0, float X1, float Z1, int Colour)[] ConnectionPaving = [];
    public static readonly (float X0, float Z0, float X1, float Z1, int Colour)[] JoinPaving = [];
    public static readonly BrickCityPlan.Bounds JoinPavingBounds = new(0, 0, -1, -1);
    public static readonly BrickCityPlan.Bounds BusinessLawn = new(0, 0, -1, -1);
    public static readonly (float X0, float Z0, float X1, float Z1)[] BusinessFootprints = [];
    public static readonly BrickCityPlan.Bounds PetrolStation = new(0, 0, -1, -1);
    public static readonly (float X0, float Z0, float X1, float Z1, int Colour)[] CultureTunnel = [];
    public static readonly (float X0, float Z0, float X1, float Z1, int Colour)[] ResortGroundPaint = [];
    public static readonly (int X0, int Z0, int X1, int Z1, int Bed)[] NinjagoCanals = [];
    public static readonly (int X0, int Z0, int X1, int Z1, int Ruin)[] NinjagoPaving = [];
    public static readonly (float X0, float Z0, float X1, float Z1)[] IndyCuts = [];
    public static readonly (float X0, float Z0, float X1, float Z1) IndyStrip = (0f, 0f, 0f, 0f);
    public static readonly Vector2[][] IndyTracks = [];
    /// <summary>The rolling boulder's route, from the plan origin on the ground plane.</summary>
    public static readonly Vector3[] IndyBoulder = [new(-1470f, 0f, 100f), new(-1420f, 0f, 100f)];
    static readonly (float X0, float Z0, float X1, float Z1)[] RoadsMoreGround = [];
    static readonly (float X0, float Z0, float X1, float Z1)[] WinterPaving = [];
    /// <summary>Footpaths: x range, z range (NaN for up to the beach) and their ground.</summary>
    static readonly (float MinX, float MaxX, float MinZ, float MaxZ, int Ground)[] Footpaths =
        [(194f, 300f, 3f, 8.5f, 40), (-64f, -58f, -240f, float.NaN, 40)];
    static readonly List<(float X0, float Z0, float X1, float Z1, int Ground)> BeachPads = [];
    /// <summary>The town's trees and bushes: the grove, avenue rows and corner trees.</summary>
    public static readonly (float X, float Z, int Kind)[] TownGreenery = WithGrove([]);
    public static readonly (float X, float Z, bool Tall)[] ToyStoryForestTrees = [];
    public static readonly (float X, float Z)[] ToyStoryForestShrubs = [];
    public static readonly ToyStoryGardenFeature[] ToyStoryDiscoveryGardens = [];
    /// <summary>The imported trains: the Horizon Express, its one car round the loop of its ride.</summary>
    public static readonly ImportedTrainDefinition[] ImportedTrains =
    [
        new()
        {
            Model = "library-10233-1", Name = "Horizon Express", Family = "library-10233-1", Leader = "library-10233-1",
            ClosedLoop = true, MinTravel = 0f, MaxTravel = 0f, Entrance = default, Exit = default, Speed = 3f,
            Track = [new(-20, .9f, -6), new(0, .9f, -6), new(20, .9f, -6), new(26, .9f, 0), new(20, .9f, 6), new(0, .9f, 6), new(-20, .9f, 6), new(-26, .9f, 0)],
            Cars = [new("library-10233-1", [1], new(0, .9f, -6), Vector3.UnitX, [new(new(0, 1.4f, -6), Vector3.UnitX, 0f, 0f, 1, false)])],
        },
    ];

    /// <summary>The town streets laid on the bridge, from one end to the other.</summary>
    static readonly (float X0, float Z0, float X1, float Z1)[] BridgeStreets = [];

    /// <summary>The index the first bridge street takes after the town streets.</summary>
    public static int BridgeStreetIndex(int bridge) => World.RealTownStreetCount + bridge;

    /// <summary>Whether a bridge street runs along z.</summary>
    public static bool BridgeStreetAlongZ(int bridge) =>
        bridge >= 0 && bridge < BridgeStreets.Length && BridgeStreets[bridge].X0 == BridgeStreets[bridge].X1;

    /// <summary>
    /// Where the beach starts behind a boulevard along the river; no boulevard runs along the
    /// town beach, so it never moves the beach top past its least value.
    /// </summary>
    static float BoulevardBeachTop(float x) => BeachTopMin;

    /// <summary>The z the harbour road keeps to at a local x, north of the culture quarter.</summary>
    public static float HarbourRoadZ(float x)
    {
        if (HarbourRoad.Length == 0) return 52f;
        PolylineDistance(HarbourRoad, x, HarbourRoad[0].Z, out float along);
        float walked = 0;
        for (int i = 1; i < HarbourRoad.Length; i++)
        {
            float length = MathF.Sqrt((HarbourRoad[i].X - HarbourRoad[i - 1].X) * (HarbourRoad[i].X - HarbourRoad[i - 1].X) +
                (HarbourRoad[i].Z - HarbourRoad[i - 1].Z) * (HarbourRoad[i].Z - HarbourRoad[i - 1].Z));
            if (walked + length >= along || i == HarbourRoad.Length - 1)
                return HarbourRoad[i - 1].Z + (HarbourRoad[i].Z - HarbourRoad[i - 1].Z) * Math.Clamp((along - walked) / MathF.Max(length, 1e-3f), 0f, 1f);
            walked += length;
        }
        return HarbourRoad[^1].Z;
    }

    // ----- ground rules of the regions with their own relief -----

    /// <summary>The winter village's snowy ground, flat where it is paved.</summary>
    public static int WinterGround(float x, float z)
    {
        var ground = Regions[WinterRegion].Ground;
        if (WinterPavedAt(x, z)) return ground;
        return ground + (int)MathF.Round(3f * MathF.Sin(x * 0.031f) * MathF.Cos(z * 0.027f));
    }

    public static int WinterCellGround(int x, int z) => WinterGround(x + 0.5f, z + 0.5f);

    public static int ToverwereldGround(float x, float z) => Regions[ToverwereldRegion].Ground;

    /// <summary>The magic world's own ground colour at a local cell, or 0 for its region colour.</summary>
    public static int ToverwereldColour(int x, int z, int plate) => 0;

    /// <summary>The Toy Story landscape's ground colour at a local cell, or 0 outside it.</summary>
    public static int ToyStoryLandscapeColour(int x, int z)
    {
        foreach (var region in ToyStoryRegions())
            if (region.Bounds.Contains(x, z)) return region.Colour;
        return 0;
    }

    /// <summary>The Toy Story landscape's ground colour at a local cell as 0xRRGGBB, sand where it paints nothing.</summary>
    public static int ToyStoryLandscapeRgb(int x, int z)
    {
        int colour = ToyStoryLandscapeColour(x, z);
        return colour == 0 ? 0xD7BA8C : BrickPartCatalog.GetColour(colour).Rgb24;
    }

    /// <summary>Whether a world relief cell of the Toy Story hills is grass rather than rock.</summary>
    public static bool ToyStoryGreenHillsideAtWorld(int x, int z, int height)
    {
        int lx = x - OriginX, lz = z - OriginZ;
        foreach (var region in ToyStoryRegions())
            if (region.Bounds.Contains(lx, lz)) return height <= region.Ground + 8;
        return false;
    }

    // ----- ways -----

    /// <summary>Distance on the ground plane from a point to a way's line, and the line's height there.</summary>
    public static float WayDistance(Way way, float x, float z, out float level)
    {
        var line = way.Line;
        level = line.Length > 0 ? line[0].Y : GroundY;
        float best = float.MaxValue;
        for (int i = 0; i + 1 < line.Length; i++)
        {
            float ax = line[i].X, az = line[i].Z, vx = line[i + 1].X - ax, vz = line[i + 1].Z - az;
            float den = vx * vx + vz * vz;
            float t = den > 0 ? Math.Clamp(((x - ax) * vx + (z - az) * vz) / den, 0f, 1f) : 0f;
            float dx = ax + vx * t - x, dz = az + vz * t - z, q = dx * dx + dz * dz;
            if (q < best) { best = q; level = line[i].Y + (line[i + 1].Y - line[i].Y) * t; }
        }
        if (line.Length == 1)
            best = (line[0].X - x) * (line[0].X - x) + (line[0].Z - z) * (line[0].Z - z);
        return best == float.MaxValue ? float.MaxValue : MathF.Sqrt(best);
    }

    /// <summary>Whether a local point lies within reach of way i of <see cref="AllWays"/>.</summary>
    public static bool NearWay(int way, float x, float z, float reach) =>
        way >= 0 && way < AllWays.Length && WayDistance(AllWays[way], x, z, out _) < reach;

    /// <summary>
    /// Walking trails from one point to another: the straight line, sampled every step, when it
    /// keeps clearance from every earlier route; a trail bent sideways by up to margin when the
    /// straight one does not. Empty when neither is clear.
    /// </summary>
    static IReadOnlyList<IReadOnlyList<(float X, float Z)>> DistrictTrails(double x0, double z0, double x1, double z1,
        List<IReadOnlyList<(float X, float Z)>>? avoid, double step, double clearance, int margin)
    {
        (float X, float Z) a = ((float)x0, (float)z0), b = ((float)x1, (float)z1);
        bool Clear(IReadOnlyList<(float X, float Z)> trail)
        {
            if (avoid is null) return true;
            for (int i = 1; i < trail.Count; i++)
            {
                float length = MathF.Sqrt((trail[i].X - trail[i - 1].X) * (trail[i].X - trail[i - 1].X) +
                    (trail[i].Z - trail[i - 1].Z) * (trail[i].Z - trail[i - 1].Z));
                int samples = Math.Max(1, (int)MathF.Ceiling(length / (float)step));
                for (int s = 0; s <= samples; s++)
                {
                    float px = trail[i - 1].X + (trail[i].X - trail[i - 1].X) * s / samples;
                    float pz = trail[i - 1].Z + (trail[i].Z - trail[i - 1].Z) * s / samples;
                    foreach (var route in avoid)
                        if (PolylineDistance([.. route], px, pz, out _) < clearance) return false;
                }
            }
            return true;
        }
        IReadOnlyList<(float X, float Z)> straight = [a, b];
        if (Clear(straight)) return [straight];
        float dx = b.X - a.X, dz = b.Z - a.Z, length = MathF.Max(MathF.Sqrt(dx * dx + dz * dz), 1e-3f);
        (float X, float Z) mid = ((a.X + b.X) * .5f, (a.Z + b.Z) * .5f), side = (-dz / length, dx / length);
        for (float offset = (float)step; offset <= margin; offset += (float)step)
            foreach (int sign in new[] { 1, -1 })
            {
                IReadOnlyList<(float X, float Z)> bent = [a, (mid.X + side.X * offset * sign, mid.Z + side.Z * offset * sign), b];
                if (Clear(bent)) return [bent];
            }
        return [];
    }

    // ----- vehicles -----

    /// <summary>A catalogue vehicle that may be ridden: its words and its cruising speed.</summary>
    public readonly record struct VehicleRideInfo(string Emoji, string Name, string Board, string Noun, float Cruise);

    /// <summary>What to call a vehicle of a model, if the plan names it.</summary>
    public static string? VehicleName(string model, int kind) =>
        FriendsVehicleName(model) ?? StrandVehicleName(model);

    public static VehicleRideInfo? VehicleRide(string model) =>
        StrandRideWords(model) is { } words ? new VehicleRideInfo(words.Emoji, words.Name, words.Board, words.Noun, 2.2f) : null;

    /// <summary>How fast a model drives, as a share of the town's cruising speed.</summary>
    public static float VehicleDrivePace(string model) => StrandBoat(model) ? 0.6f : 1f;

    /// <summary>Whether a model drives on a town street of its own, and at what pace.</summary>
    public static bool TryVehicleTraffic(string model, out int street, out float pace)
    {
        // The joins' bus keeps to the street by Sprookjesland's driveways, their car to the City
        // street at the top of the Havenweg.
        street = model switch { "veh-bus-geel" => 6, "veh-havenrand-pendel" => 7, _ => -1 };
        pace = 1f;
        return street >= 0;
    }

    // ----- town life -----

    public const string StreetLifeFolkModel = "town-life-folk";
    public const string StreetLifeAnimalModel = "town-life-animals";
    public const string StreetLifeBalloonModel = "town-life-balloons";
    public const string FriendsLifeModel = "vrienden-leven";
    public const string FriendsExtraLifeModel = "vrienden2-leven";
    public const string NinjagoLifeModel = "ninjago-leven";
    public const string IndyLifeModel = "indy-leven";
    public const string RobberLifeModel = "boeven-leven";
    public const string StrandLifeModel = "strand-leven";
    public const string MuseumLifeModel = "wijk-museum-leven";
    public const string MoonLifeModel = "maan-leven";

    /// <summary>
    /// The square's street-life folk the town jobs look up by name, and a pigeon. Data not in this
    /// commit: 38 blank folk, balloons that no seller hands out and so stay out of sight, so that
    /// the musician is pose 39 of the street life, where the square's concert story looks for him.
    /// </summary>
    public static readonly TownLifeActor[] StreetLifeFolk =
    [
        new("ijsjesman Mario", TownLifeRole.IceCream, X: 60.5f, Z: 13f),
        .. Enumerable.Repeat(new TownLifeActor("", TownLifeRole.Balloon), 38),
        new("muzikant Jan", TownLifeRole.Musician, X: 56f, Z: -10f),
    ];
    public static readonly TownLifeActor[] StreetLifeAnimals = [new("duif", TownLifeRole.Pigeon)];
    public static readonly TownLifeActor[] StreetLifeBalloons = [];
    public static readonly TownLifeActor[] FriendsLife = [];
    public static readonly TownLifeActor[] FriendsExtraLife = [];
    public static readonly TownLifeActor[] ToverLife = [];
    public static readonly TownLifeActor[] NinjagoLife = [];
    public static readonly TownLifeActor[] IndyLife = [];
    public static readonly TownLifeActor[] RobberLife = [];
    public static readonly TownLifeActor[] StrandLife = [];
    public static readonly TownLifeActor[] MuseumLife = [];
    public static readonly TownLifeActor[] MoonLife = [];
    public static readonly string[] StreetLifeGoalModels = [];
    public static readonly TownLifeActor[][] StreetLifeGoalActors = [];
    static readonly TownLifeGoal[][] StreetLifeGoals = [];
    public static readonly TownLifeGoal[] FriendsGoals = [];
    public static readonly TownLifeGoal[] MuseumGoals = [];

    public static readonly (string Job, bool Loop, float Deck, float Reach, Vector2[] Stroke)[] FriendsLaneLines = [];
    public static readonly (string Job, bool Loop, float Deck, float Reach, Vector2[] Stroke)[] FriendsExtraLaneLines = [];
    public static readonly (string Job, bool Loop, float Deck, float Reach, Vector2[] Stroke)[] ToverLaneLines = [];
    public static readonly (string Job, bool Loop, float Deck, float Reach, Vector2[] Stroke)[] NinjagoLaneLines = [];
    public static readonly (string Job, bool Loop, float Deck, float Reach, Vector2[] Stroke)[] StrandLaneLines = [];
    public static readonly (string Job, bool Loop, float Deck, float Reach, Vector2[] Stroke)[] MoonLaneLines = [];
    public static readonly (string Job, bool Loop, float Deck, float Reach, Vector2[] Stroke)[] IndyLaneLines = [];

    // ----- the moon base chart -----

    const int MoonBaseHalf = 160;
    const int MoonBaseOriginY = 0;
    const int MoonBaseOriginZ = 16128;
}
