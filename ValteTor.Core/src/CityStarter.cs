/*
 * Builds the starting bay city in two phases: a BayComposer seeded with an integer runs its steps
 * to fill a CityStarterPlan, and ApplySteps writes that plan into a World as land, then roads and
 * plazas, then placed sets, then props. Both phases are lazy iterators that yield a short label
 * after each stage, so Build can report progress while Compose and Apply simply drain them. The
 * class also holds fixed model pools, warm and cool colour triples, and U,V layouts for quays,
 * afloat models, parks and paths. It also has two piecewise-linear quay edge functions and a check
 * that recognises one exact curved street and returns the inset footprint of one placed set.
 */
namespace ValteTor.Core;

public static partial class CityStarter
{
    internal const float BaySkylineU = -372f;
    internal const float BaySkylineV = -205f;
    /// <summary>
    /// Matches the constant value QuayEastAt returns for every v below 30.
    /// </summary>
    internal const float EastQuayU = 214f;

    public const int MostPropsInAChunk = 40;
    private const int Sea = 34;
    public const int CityHeight = 35;
    public const int RoomForThePlayer = 200;

    /// <summary>
    /// Succeeds only for a road equal in every field except Id to one fixed curved street, and only
    /// if the world can report the box of the set placed at the fixed position below.
    /// </summary>
    internal static bool TryPhotoPavementPlot(in CityRoad road, out System.Numerics.Vector2 min, out System.Numerics.Vector2 max)
    {
        // Out parameters are assigned first so that every false return leaves both as zero
        // vectors.
        min = max = default;
        const int center = 16384;

        // Zeroing Id on the copy makes the value comparison below ignore which road this is and
        // match on all the other fields.
        var shape = road with { Id = 0 };

        // The expected fields are fixed offsets from 16384, so a difference in any one of them, or
        // in the kind, shape or flag, returns false.
        if (shape != new CityRoad(
            0,
            CityRoadKind.Street,
            CityRoadShape.Curve,
            center - 428,
            center + 412,
            center - 453,
            center + 645,
            center - 392,
            center + 524,
            false))
            return false;

        // Looks up the box of CityOwnModels.Place at that position with 0 turns; if the lookup
        // fails the method returns false.
        if (!World.TryGetPlacedTownSetBox(
            CityOwnModels.Place,
            new System.Numerics.Vector3(8024f, 0f, 8460f),
            0,
            out var plotMin,
            out var plotMax))
            return false;

        // The box is shrunk by 0.05 on every side and its X,Z become the Vector2 X,Y, so a box
        // spanning X 8000 to 8048 yields min.X 8000.05 and max.X 8047.95.
        min = new(plotMin.X + 0.05f, plotMin.Z + 0.05f);
        max = new(plotMax.X - 0.05f, plotMax.Z - 0.05f);
        return true;
    }

    /// <summary>
    /// Four linear pieces with breaks at u = -120, -40 and 70 that meet end to end: -40 gives -146
    /// from both sides and 70 gives -150.4. For example u = 0 uses the third piece: -146 - 40 *
    /// 0.04 = -147.6.
    /// </summary>
    internal static float QuayNorthAt(float u) => u < -120f ? -150f + (u + 120f) * 0.06f
        : u < -40f ? -150f + (u + 120f) * 0.05f
        : u < 70f ? -146f - (u + 40f) * 0.04f
        : -150.4f + (u - 70f) * 0.03f;

    /// <summary>
    /// Flat at 214 below v = 30, then two slopes that meet at v = 130 with value 205. For example v
    /// = 180 gives 205 - 50 * 0.4 = 185.
    /// </summary>
    internal static float QuayEastAt(float v) => v < 30f ? 214f
        : v < 130f ? 214f - (v - 30f) * 0.09f
        : 205f - (v - 130f) * 0.4f;

    /// <summary>
    /// Uses the real town model bounds from World as the bounds source.
    /// </summary>
    public static CityStarterPlan Compose(int seed)
        => Compose(seed, World.TryGetRealTownModelBounds);

    /// <summary>
    /// The empty loop runs every planner step for its effect on planner.Plan; the step labels are
    /// discarded.
    /// </summary>
    public static CityStarterPlan Compose(int seed, CityStarterBounds bounds)
    {
        var planner = new BayComposer(seed, bounds);
        foreach (var _ in planner.Steps()) { /* plan, without the world */ }
        return planner.Plan;
    }

    /// <summary>
    /// Yields all composer labels before any apply label, and the world is touched only when the
    /// caller enumerates past the composer steps. Stopping enumeration partway leaves the world
    /// partly applied.
    /// </summary>
    internal static IEnumerable<string> Build(World world, int seed)
    {
        var composer = new BayComposer(seed, World.TryGetRealTownModelBounds);
        foreach (var step in composer.Steps()) yield return step;
        foreach (var step in ApplySteps(world, composer.Plan)) yield return step;
    }

    /// <summary>
    /// Drains the apply iterator to run it synchronously and ignores its labels.
    /// </summary>
    internal static void Apply(World world, CityStarterPlan plan)
    {
        foreach (var _ in ApplySteps(world, plan)) { }
    }

    /// <summary>
    /// As an iterator, none of this body runs until the first MoveNext, including the null checks.
    /// </summary>
    private static IEnumerable<string> ApplySteps(World world, CityStarterPlan plan)
    {
        var landscape = world.Landscape;
        // With no landscape or no plan, nothing is applied and no label is yielded.
        if (landscape is null || plan is null)
            yield break;

        world.ApplyLandscape(landscape.TakeOver(plan.Ground));
        yield return "apply land";

        // Roads and plazas both go through the same TryLoad. If world.Roads is null both are
        // skipped, and a failed load is not reported.
        foreach (var road in plan.Roads) world.Roads?.TryLoad(in road);
        foreach (var plaza in plan.Plazas) world.Roads?.TryLoad(in plaza);
        yield return "apply roads";

        // Set ids count up from 0 in the order of plan.Sites, one per site.
        var index = 0;
        foreach (var site in plan.Sites)
            world.LoadPlacedTownSet(new World.PlacedTownSet(index++, site.Model, site.Position, site.Turns));
        yield return "apply sets";

        // Without scenery the iterator ends after "apply sets": no props, no lantern restore, no
        // chunk invalidation and no "apply objects" label.
        if (world.Scenery is not { } scenery)
            yield break;

        var source = world.PartsTerrainSource;
        // Collects each affected chunk once across all props, using CellComparer for equality, so
        // one invalidation call covers them all.
        var dirtyChunks = new HashSet<(int x, int z)>(CellComparer.Instance);

        foreach (var prop in plan.Props)
        {
            // Two studs per cell. The arithmetic shift rounds toward negative infinity, so stud -3
            // gives cell -2 and stud 5 gives cell 2.
            var cellX = prop.StudX >> 1;
            var cellZ = prop.StudZ >> 1;
            var cell = landscape.Cell(cellX, cellZ);

            // Props on cells whose water lies above the ground height are dropped; equal water and
            // height still get a prop.
            if (cell.Water > cell.Height)
                continue;

            // Chunks are marked only for props the scenery actually accepted.
            if (scenery.TryLoad(in prop))
                MarkProxyChunkAreaDirty(dirtyChunks, cellX, cellZ);
        }

        // Runs even when no prop was loaded; invalidation is skipped when no chunk was marked.
        source?.RestoreSceneryLanterns();
        if (dirtyChunks.Count > 0)
            world.PartWorld?.InvalidateGeneratedChunks(dirtyChunks);

        static void MarkProxyChunkAreaDirty(HashSet<(int x, int z)> chunks, int cellX, int cellZ)
        {
            // Sixteen cells per chunk, and the 3x3 block around the prop's chunk is marked. For
            // example cell (35, 17) is in chunk (2, 1), which marks chunks x 1..3 and z 0..2.
            var chunkX = cellX >> 4;
            var chunkZ = cellZ >> 4;
            const int reach = 1;

            for (var dx = -reach; dx <= reach; dx++)
                for (var dz = -reach; dz <= reach; dz++)
                    chunks.Add((chunkX + dx, chunkZ + dz));
        }

        // This label is yielded only after lanterns are restored and chunks are invalidated.
        yield return "apply objects";
    }

    /// <summary>
    /// Internal list of model names, readable from elsewhere in the assembly.
    /// </summary>
    internal static readonly string[] BoxRoofs =
    [
        "shopping-bril", "shopping-dieren", "shopping-fiets", "shopping-hobby", "shopping-platen",
        "shopping-gebak", "shopping-reparatie", "shopping-tuin", "shopping-warenhuis", "shopping-grand-galleria",
        "shopping-marktgalerij",
        "cultuur-winkelcentrum", "cultuur-rechtbank", "cultuur-bank", "cultuur-gevangenis",
        "cultuur-bioscoop", "cultuur-museum", "cultuur-kunstmuseum", "cultuur-theater",
        "cultuur-ziekenhuis", "cultuur-bibliotheek", "cultuur-supermarkt", "cultuur-muziekschool",
        "cultuur-school",
        "wijk-beurs", "wijk-concertgebouw", "wijk-congrescentrum", "wijk-sporthal", "wijk-ijshal",
        "wijk-bowling", "wijk-klimhal",
        "vrienden2-sportcentrum", "vrienden2-ziekenhuis", "town-airport-terminal", "veh-autohuis",
        "vrienden2-winkelcentrum"];

    /// <summary>
    /// Each pool pairs a model name with a Turns integer. Some names appear in more than one pool
    /// with different values, such as "10182" with 1 here and 6 in BayModulars.
    /// </summary>
    private static readonly (string Model, int Turns)[] BayTowers =
    [
        ("wijk-zilverennaald", 1), ("wijk-draaitoren", 1), ("wijk-trappentoren", 1),
        ("zakenwijk-steentjestoren", 1), ("wijk-sterrentoren", 1), ("wijk-rondetoren", 1), ("wijk-tweelingtorens", 1),
        ("wijk-mediatoren", 1), ("wijk-kroontoren", 1), ("zakenwijk-gouden-toren", 1),
        ("zakenwijk-donkere-toren", 1), ("wijk-hotelhoogh", 1), ("wijk-groenetoren", 1),
        ("strand-hotel-toren", 1), ("wijk-hoofdkantoor", 2), ("zakenwijk-bank", 1),
        ("zakenwijk-hotel", 1), ("zakenwijk-kantoor", 2), ("zakenwijk-rivier-oost", 2),
        ("zakenwijk-rivier-west", 2), ("wijk-kantoorrood", 2), ("wijk-piramide", 1),
        ("wijk-kantoorgroen", 2), ("wijk-kubus", 2),
        ("10182", 1), ("10182-v", 1), ("10185", 1), ("10190", 1), ("10190-v", 1), ("10218", 1),
        ("10218-v", 1), ("10243", 1), ("10246", 1), ("10246-v", 1), ("10270", 1), ("10270-v", 1),
        ("10297", 1),
        ("10232", 1), ("10251", 1), ("10278", 1),
        ("strand-hotel-branding", 1), ("vrienden2-hotel", 1)];

    private static readonly (string Model, int Turns)[] BayModulars =
    [
        ("10182", 6), ("10182-v", 6), ("10185", 6), ("10190", 6), ("10190-v", 6), ("10218", 6),
        ("10218-v", 6), ("10243", 6), ("10246", 5), ("10246-v", 5), ("10270", 6), ("10270-v", 6),
        ("10297", 6), ("10232", 2), ("10251", 2), ("10278", 2),
        ("10197", 2), ("tover-winkels-noord-1", 1), ("tover-winkels-noord-2", 1),
        ("tover-winkels-zuid-1", 1), ("tover-winkels-zuid-2", 1), ("tover-winkels-zuid-3", 1),
        ("harryset-75978", 1), ("harryset-76457", 1), ("harryset-76453", 1),
        ("disneyset-43302", 1)];

    private static readonly (string Model, int Turns)[] BayShops =
    [
        ("7641", 3), ("wijk-pannenkoekenhuis", 2), ("wijk-chinees", 2), ("wijk-ijssalon", 2),
        ("wijk-bloemenwinkel", 2), ("cultuur-speelgoedwinkel", 2), ("vrienden-hoofdstraat", 2),
        ("vrienden2-kunstcafe", 2), ("vrienden-diner", 2), ("6376", 2), ("wijk-frietkot", 2),
        ("wijk-handelspost", 1), ("wijk-foodhal", 1), ("vrienden2-bakkerij", 2), ("vrienden2-biocafe", 2),
        ("vrienden-winkels", 1), ("vrienden2-ijssalon", 2), ("3187", 1), ("cultuur-6362", 2),
        ("6384", 1), ("6380", 1), ("3188", 1)];

    private static readonly (string Model, int Turns)[] BayHomes =
    [
        ("4954", 3), ("31153", 3), ("3315", 3), ("6416", 2), ("5771", 5), ("5771-green", 5),
        ("4956", 6), ("4956-blue", 6), ("5891", 6), ("5891-red", 6), ("31025", 3), ("6374", 5),
        ("strand-6374-blauw", 5), ("31009", 5), ("31009-yellow", 5), ("meer-31038", 3), ("6372", 5),
        ("meer-6552", 2), ("5766", 3), ("349", 5), ("meer-6349", 5), ("meer-1472", 1), ("31048", 3),
        ("6388", 1), ("6365", 5), ("strand-6365-groen", 5), ("meer-6360", 5), ("meer-3674", 3),
        ("vrienden2-andreahuis", 1), ("vrienden2-miahuis", 1), ("vrienden2-stephaniehuis", 1),
        ("vrienden2-vriendschapshuis", 1), ("vrienden-strandhuis", 1), ("vrienden-boshuis", 1),
        ("4996", 1), ("strand-4996-roze", 1), ("31063", 2), ("meer-6370", 2)];

    private static readonly (string Model, int Turns)[] BayVillas =
    [
        ("wijk-villa-b3", 1), ("wijk-villa-a5", 1), ("wijk-villa-a6", 1), ("wijk-villa-b1", 1),
        ("wijk-villa-a2", 1), ("wijk-villa-b4", 1), ("wijk-villa-a3", 1), ("wijk-villa-b5", 1)];

    /// <summary>
    /// Each quay model has a U along the edge and a small V. The same model keeps the same V in
    /// SouthQuayModels, for example 3.996 for each "strand-jachthaven" and 3.396 for "strand-pier".
    /// </summary>
    private static readonly (string Model, int Turns, float U, float V)[] BayQuay =
    [
        ("meer-cruiseschip", 1, -92, 7.396f),
        ("library-6542-1", 3, -36f, 0.3f),
        ("6541", 3, -4f, 0.3f),
        ("6540", 0, 20f, 0.3f),
        ("strand-jachthaven", 0, 50, 3.996f),
        ("strand-jachthaven", 0, 98, 3.996f),
        ("strand-pier", 1, 140, 3.396f),
    ];

    /// <summary>
    /// Adds a Lift per entry on top of Turns and U,V. Repeated models keep their lift with
    /// different turns, such as "1632" at 0.4 with 1 and 3, and "meer-310" keeps 1.23 as in
    /// SouthAfloat.
    /// </summary>
    private static readonly (string Model, int Turns, float U, float V, float Lift)[] BayAfloat =
    [
        ("6285", 1, 120, -214, 0.3f),
        ("meer-6286", 3, 246, -262, 0.3f),
        ("41015", 1, 330, -40, 0),
        ("strand-6473", 0, 300, 24, 0),
        ("meer-311", 1, 70, -196, 1.38f),
        ("meer-310", 0, -30, -200, 1.23f),
        ("1632", 1, 180, -184, 0.4f),
        ("7218", 0, 10, -224, 0.4f),
        ("4641", 3, 270, 92, 0.4f),
        ("1632", 3, 292, 60, 0.4f),
        ("7218", 2, 336, 70, 0.4f),
        ("5770", 0, 410, -140, 0)];

    /// <summary>
    /// ToArray copies the palettes once at type initialisation, so later changes to
    /// CityModelVariants.Palettes are not reflected here.
    /// </summary>
    private static readonly string[] BayStreetPalettes = CityModelVariants.Palettes.ToArray();

    private static readonly string[] BayWoodland =
    [
        "meer-bos-a1", "meer-bos-a2", "meer-bos-a3", "meer-bos-a4", "meer-bos-b1", "meer-bos-b2",
        "meer-bos-b3", "meer-bos-b4", "meer-bos-c1", "meer-bos-c2", "meer-bos-c3", "meer-bos-c4",
        "meer-bos-d1", "meer-bos-d2", "meer-bos-d3", "meer-bos-d4"];

    private static readonly string[] BayCars =
    [
        "veh-6627", "veh-7612", "veh-6623", "veh-6624", "veh-6501", "veh-7602", "veh-6634",
        "veh-limo-roze", "veh-7613", "veh-8119", "veh-limo-wit"];
    /// <summary>
    /// Each district has a warm and a cool triple of three names; several names appear in more than
    /// one triple.
    /// </summary>
    private static readonly string[] CanalWarm = ["baksteen", "zandsteen", "terracotta"];
    private static readonly string[] CanalCool = ["wit", "antraciet", "saliegroen"];
    private static readonly string[] HarbourWarm = ["zonnegeel", "terracotta", "baksteen"];
    private static readonly string[] HarbourCool = ["zeeblauw", "wit", "antraciet"];
    private static readonly string[] HillWarm = ["zandsteen", "terracotta", "zonnegeel"];
    private static readonly string[] HillCool = ["wit", "saliegroen", "zeeblauw"];

    /// <summary>
    /// Weighted pools where the same model can carry different weights per pool, such as "6372"
    /// with 12 here, 14 in HarbourRow, 28 in HillHouses and 20 in ShoreHouses.
    /// </summary>
    private static readonly (string Model, int Weight)[] CanalHouses =
    [
        ("4996", 20), ("strand-4996-roze", 14), ("31063", 16),
        ("vrienden2-andreahuis", 12), ("vrienden2-miahuis", 12), ("vrienden2-stephaniehuis", 12),
        ("vrienden2-vriendschapshuis", 10), ("vrienden-hoofdstraat", 8),
        ("6416", 12), ("6374", 12), ("strand-6374-blauw", 12), ("6372", 12), ("31009", 12),
        ("31009-yellow", 12), ("31025", 8), ("5766", 6), ("meer-6370", 6), ("5771", 8),
        ("5771-green", 8), ("4956", 8), ("4956-blue", 8),
        ("10182", 9), ("10182-v", 9), ("10185", 9), ("10190", 12), ("10190-v", 12),
        ("10218", 9), ("10218-v", 9), ("10243", 8), ("10246", 7), ("10246-v", 7),
        ("10270", 8), ("10270-v", 8), ("10297", 7)];

    private static readonly (string Model, int Weight)[] HarbourRow =
    [
        ("7641", 6), ("6376", 6), ("vrienden-winkels", 3), ("vrienden-diner", 4),
        ("wijk-foodhal", 2), ("wijk-handelspost", 2), ("3187", 4), ("wijk-frietkot", 4),
        ("6389", 1), ("6479", 1), ("4555", 2), ("10159", 1), ("6397", 2),
        ("veh-wasstraat", 1), ("cultuur-winkels-oost", 1), ("cultuur-winkels-west", 1),
        ("cultuur-galerijen", 1), ("3188", 3), ("6380", 3), ("6384", 3), ("vrienden2-biocafe", 4),
        ("vrienden2-bakkerij", 4), ("wijk-chinees", 4), ("vrienden-surfwinkel", 3),
        ("6372", 14), ("6365", 8), ("strand-6365-groen", 8), ("31009", 14)];

    private static readonly (string Model, int Weight)[] WorkSets =
    [
        ("science-brickfactory", 1), ("science-carfactory", 1), ("science-recycling", 1),
        ("science-robotlab", 1), ("science-chocolate", 1), ("veh-bouwplaats", 1),
        ("veh-busstation", 1), ("veh-truckstop", 1), ("veh-hulpdiensten", 1), ("60216", 1),
        ("veh-parkeergarage", 1), ("wijk-parkeergarage", 1), ("veh-wasstraat", 2),
        ("veh-8681", 2), ("10264", 1), ("6398", 1), ("4555", 3),
        ("town-weg-parkeren", 2), ("town-weg-ww-parkeren", 1), ("cultuur-tvstudio", 1),
        ("wijk-dierenpension", 1)];

    private static readonly (string Model, int Weight)[] HillHouses =
    [
        ("4954", 6), ("31153", 6), ("3315", 8), ("6416", 26), ("5771", 20), ("5771-green", 20),
        ("4956", 22), ("4956-blue", 22), ("5891", 22), ("5891-red", 22), ("31025", 18),
        ("6374", 26), ("strand-6374-blauw", 26), ("31009", 28), ("31009-yellow", 26),
        ("meer-31038", 8), ("6372", 28), ("5766", 12), ("meer-6349", 14), ("31048", 10),
        ("6365", 20), ("meer-6370", 12), ("31063", 28),
        ("wijk-villa-a1", 1), ("wijk-villa-b2", 1), ("wijk-villa-a4", 1), ("wijk-villa-b6", 1)];
    private static readonly (string Model, int Weight)[] EdgeShops =
    [
        ("7641", 12), ("wijk-pannenkoekenhuis", 5), ("wijk-chinees", 9), ("wijk-ijssalon", 5),
        ("wijk-bloemenwinkel", 5), ("cultuur-speelgoedwinkel", 5), ("vrienden-hoofdstraat", 16),
        ("vrienden2-kunstcafe", 5), ("vrienden-diner", 9), ("6376", 12), ("wijk-frietkot", 10),
        ("vrienden2-bakkerij", 9), ("vrienden2-biocafe", 9), ("vrienden-winkels", 5),
        ("vrienden2-ijssalon", 5), ("3187", 9), ("cultuur-6362", 5), ("6384", 7), ("6380", 7),
        ("3188", 7), ("vrienden2-sapbar", 3), ("vrienden2-supermarkt", 3), ("wijk-diner", 1),
        ("meer-6350", 3), ("cultuur-6373", 3), ("vrienden-eenhoorncafe", 1),
        ("10190", 14), ("10190-v", 14), ("10218", 11), ("10243", 10)];
    private static readonly (string Model, int Weight)[] ShoreHouses =
    [
        ("6365", 14), ("strand-6365-groen", 14), ("6372", 20), ("31009", 20), ("31009-yellow", 16),
        ("349", 6), ("meer-3674", 4), ("meer-6360", 6), ("meer-6370", 8),
        ("vrienden-strandhuis", 2), ("3187", 7), ("wijk-frietkot", 7)];

    /// <summary>
    /// Fixed U,V spots for park models; the same model is repeated at several spots.
    /// </summary>
    private static readonly (string Model, float U, float V)[] InnerParks =
    [
        ("meer-bos-vijver", -212, -20), ("vrienden-park", -300, -70), ("6379", -140, -40),
        ("meer-bos-picknick", -170, 120), ("town-life-playground", -250, 120),
        ("meer-bos-picknick", -320, 70), ("vrienden-park", -92, 82), ("6414", -30, 104),
        ("town-life-playground", 96, 140), ("meer-bos-vijver", 150, 70), ("meer-bos-picknick", 40, 150),
        ("6379", 80, 232), ("meer-bos-vijver", 40, 270)];
    /// <summary>
    /// Each path entry holds three U,V points.
    /// </summary>
    private static readonly (float U1, float V1, float U2, float V2, float U3, float V3)[] InnerPaths =
    [
        (-138, -60, -200, 110, -190, 20), (-340, 40, -130, 120, -240, 160),
        (-250, -90, -150, -10, -210, -30), (-105, 40, -46, 62, -80, 30),
        (-100, 104, -46, 120, -76, 92), (120, 60, 160, 120, 152, 84),
        (30, 130, 110, 150, 70, 120), (28, 200, 100, 230, 60, 246)];
    /// <summary>
    /// Placed at U 554 to 804, well beyond the BayQuay range of -92 to 140.
    /// </summary>
    private static readonly (string Model, int Turns, float U, float V)[] SouthQuayModels =
    [
        ("area-harbour", 1, 554, 7.396f), ("meer-haven-kade", 1, 640, 7.396f),
        ("strand-jachthaven", 0, 712, 3.996f), ("strand-jachthaven", 0, 756, 3.996f),
        ("strand-pier", 1, 804, 3.396f)];
    private static readonly (string Model, int Turns, float U, float V, float Lift)[] SouthAfloat =
    [
        ("1632", 1, 250, 560, 0.4f), ("7218", 0, 270, 640, 0.4f), ("4641", 3, 300, 720, 0.4f),
        ("1632", 3, 320, 600, 0.4f), ("7218", 2, 262, 770, 0.4f), ("meer-310", 0, 216, 600, 1.23f)];
}
