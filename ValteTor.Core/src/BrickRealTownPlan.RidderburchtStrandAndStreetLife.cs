/*
 * Holds placement tables and terrain queries for several districts of the plan. Each table method
 * builds a fresh Building array on every call, holding a model id, X and Z in studs, a small
 * integer argument and usually an explicit Level. The beach queries build on each other:
 * StrandGroundAt asks StrandPoolFloor first, then StrandBayDistance (a RoundBox whose southern
 * edge follows StrandShore), then CountryRiverGround. StrandRampDistance and OnRoadsMoreWorld
 * answer point queries against the StrandRamp and RoadsMoreGround data. The only state kept
 * between calls is the cached beach region index behind StrandRegion.
 */
namespace ValteTor.Core;

/// <summary>
/// Brick City: a rebuild of the LEGO 'Real Town' (Echt Stad) skyline.
///
/// Grid (studs): X = East +, Z = SOUTH +.
///
/// The plan is deterministic: every client computes the same region.
/// </summary>
public static partial class BrickRealTownPlan
{
    /// <summary>
    /// Puts set models on the real-set plots at one of two heights, ToyStoryFloor or 44.404.
    /// Several ids appear more than once at different plots (for example 6080, 6085, 10176, 3185
    /// and disneyset-21351), so a model id does not identify a single entry in this list.
    /// </summary>
    private static Building[] RealSetFills() =>
    [
        // Official set models on the real-set plots.
        new("10176", 1488f, 540f, 3) { Level = ToyStoryFloor },
        new("6080", 1620f, 256f, 1) { Level = ToyStoryFloor },
        new("6085", 1794f, 320f, 2) { Level = ToyStoryFloor },
        new("disneyset-43263", 1504f, 302f, 0) { Level = 44.404f },
        new("disneyset-history-43275-1", 1800f, 548f, 1) { Level = 44.604f },
        new("disneyset-43267", 1480f, 460f, 1) { Level = 44.404f },
        new("disneyset-43281", 1820f, 410f, 3) { Level = 44.404f },
        new("disneyset-43297", 1596f, 476f, 0) { Level = 44.404f },
        new("disneyset-43289", 1570f, 400f, 3) { Level = 44.404f },
        new("disneyset-21351", 1816f, 584f, 0) { Level = 44.404f },
        new("disneyset-43283", 1502f, 568f, 0) { Level = 44.404f },
        new("ww-6769", 2400f, 276f, 2) { Level = ToyStoryFloor },
        new("disneyset-43304", 2194f, 274f, 2) { Level = 44.404f },
        new("3185", 2070f, 340f, 2) { Level = ToyStoryFloor },
        new("21318", 2002f, 282f, 1) { Level = ToyStoryFloor },
        new("disneyset-43302", 2220f, 406f, 0) { Level = 44.404f },
        new("disneyset-21351", 2276f, 584f, 0) { Level = 44.404f },
        new("disneyset-dock-moana", 2222f, 628f, 0) { Level = 44.404f },
        new("disneyset-43263", 2380f, 672f, 2) { Level = 44.404f },
        new("disneyset-43267", 2072f, 768f, 0) { Level = 44.404f },
        new("disneyset-43281", 2306f, 684f, 1) { Level = 44.404f },
        new("6080", 2496f, 676f, 3) { Level = ToyStoryFloor },
        new("6085", 2350f, 736f, 3) { Level = ToyStoryFloor },
        new("10176", 2044f, 676f, 0) { Level = ToyStoryFloor },
        new("10261", 2482f, 456f, 1) { Level = ToyStoryFloor },
        // Toy Story stores.
        new("toystory-set-7597", 2128f, 220f, 2) { Level = ToyStoryFloor },
        new("toystory-set-7594", 2250f, 220f, 2) { Level = ToyStoryFloor },
        new("toystory-set-7596", 2500f, 260f, 3) { Level = ToyStoryFloor },
        new("disneyset-43302", 2394f, 584f, 0) { Level = 44.404f },
        new("disneyset-43264", 2108f, 548f, 0) { Level = 44.404f },
        new("3185", 2292f, 264f, 2) { Level = ToyStoryFloor },
        new("21318", 2304f, 616f, 2) { Level = ToyStoryFloor },
        // Hogwarts sets.
        new("harryset-76457", 1688f, 252f, 2) { Level = 44.404f },
        new("harryset-76417", 1808f, 264f, 1) { Level = 44.404f },
        new("harryset-76453", 1608f, 304f, 2) { Level = 44.404f },
        new("harryset-76393", 1500f, 256f, 2) { Level = 44.404f },
    ];

    /// <summary>
    /// A single layer on the castle anchor point (30, 395) at Level 46.604. That is four below the
    /// 50.604 used by the layers in RidderburchtMore, which share the same anchor.
    /// </summary>
    private static Building[] RidderburchtExtra() =>
    [
        // Castle floor level.
        new("castle-more-kerker", 30f, 395f, 0) { Level = 46.604f },
    ];

    /// <summary>
    /// The eleven castle-more layers all sit on the anchor (30, 395) at Level 50.604, so only their
    /// model ids tell them apart. The ten rb- entries are placed at their own coordinates around
    /// that anchor at Level 53.
    /// </summary>
    private static Building[] RidderburchtMore() =>
    [
        new("castle-more-walls", 30f, 395f, 0) { Level = 50.604f },
        new("castle-more-paths", 30f, 395f, 0) { Level = 50.604f },
        new("castle-more-market", 30f, 395f, 0) { Level = 50.604f },
        new("castle-more-farm", 30f, 395f, 0) { Level = 50.604f },
        new("castle-more-fair", 30f, 395f, 0) { Level = 50.604f },
        new("castle-more-green", 30f, 395f, 0) { Level = 50.604f },
        new("castle-more-joust", 30f, 395f, 0) { Level = 50.604f },
        new("castle-more-camp", 30f, 395f, 0) { Level = 50.604f },
        new("castle-more-training", 30f, 395f, 0) { Level = 50.604f },
        new("castle-more-stables", 30f, 395f, 0) { Level = 50.604f },
        new("castle-more-houses", 30f, 395f, 0) { Level = 50.604f },

        // Extracted Castle minifigures.
        new("rb-6074", -42f, 446f, 0) { Level = 53f },
        new("rb-6059", -1f, 452f, 0) { Level = 53f },
        new("rb-6062", -2f, 426f, 0) { Level = 53f },
        new("rb-6010", 61f, 444f, 1) { Level = 53f },
        new("rb-6011", -30f, 439f, 0) { Level = 53f },
        new("rb-1680", -46f, 349.5f, 0) { Level = 53f },
        new("rb-1974-3", 114f, 444.5f, 1) { Level = 53f },
        new("rb-9469", -3f, 341f, 0) { Level = 53f },
        new("rb-30210", -300f, 446f, 1) { Level = 53f },
        new("rb-6102", 18.5f, 403f, 1) { Level = 53f },
    ];

    /// <summary>
    /// Twelve road ground entries. All of them use Level 40.604 except town-weg-strand, which sits
    /// at 36.204. The Z of town-weg-zakenwijk comes from CityStreetZ, so that entry moves whenever
    /// that constant changes.
    /// </summary>
    private static Building[] RoadsMore() =>
    [
        // Concrete/matte ground for manual roads.
        new("town-weg-west", -100f, 24f, 0) { Level = 40.604f },
        new("town-weg-city", -95f, 217.5f, 0) { Level = 40.604f },
        new("town-weg-strand", -111f, 90f, 0) { Level = 36.204f },
        new("town-weg-zuidwest", -109f, -116.5f, 0) { Level = 40.604f },
        new("town-weg-vliegveld", -116f, -204f, 0) { Level = 40.604f },
        new("town-weg-parkeren", 34f, -112f, 0) { Level = 40.604f },
        new("town-weg-oostweg", 192f, 29f, 0) { Level = 40.604f },
        new("town-weg-zakenwijk", 520f, CityStreetZ, 0) { Level = 40.604f },
        new("town-weg-ww-noord", -861.5f, 90.5f, 0) { Level = 40.604f },
        new("town-weg-ww-parkeren", -862f, 60f, 0) { Level = 40.604f },
        new("town-weg-ww-zuid", -861.5f, -119.5f, 0) { Level = 40.604f },
        new("town-weg-ww-lus", -862.5f, -204f, 0) { Level = 40.604f },
    ];

    /// <summary>
    /// Tests whether an integer world cell lies on any RoadsMoreGround plate. Subtracting
    /// OriginX/OriginZ converts the cell to plan coordinates, and adding 0.5 samples the cell
    /// centre: the cell x = OriginX + 10 is tested at wx = 10.5. The method returns on the first
    /// plate that matches, and returns false when no plate matches or the list is empty.
    /// </summary>
    public static bool OnRoadsMoreWorld(int x, int z)
    {
        float wx = x - OriginX + 0.5f;
        float wz = z - OriginZ + 0.5f;
        // The bounds are half-open, so a cell centre on the shared edge of two touching plates
        // counts for only one of them.
        foreach (var plate in RoadsMoreGround)
            if (wx >= plate.X0 && wx < plate.X1 && wz >= plate.Z0 && wz < plate.Z1)
                return true;
        return false;
    }


    /// <summary>
    /// Uses the shared anchor (64, 0) at Level 17, the same anchor that the life models in
    /// StreetLife and StreetLifeMore use.
    /// </summary>
    private static Building[] RobbersAndPolice() =>
    [
        new(RobberLifeModel, 64f, 0f, 0) { Level = 17f },
    ];

    /// <summary>
    /// Three road strips come first, then a dish array: fifteen dishes in rows at Z 352, 384 and
    /// 416, spaced 28 studs apart in X. The middle row is shifted 14 east (starting at −836 instead
    /// of −850). The centre piece at (−794, 384) therefore falls between the middle-row dishes at
    /// −808 and −780. space-21309 shares the exact spot of space-saturn-pad (−476, 410) but is
    /// raised to Level 45.4. The science-7747 wall pieces and science-6661 set no Level.
    /// </summary>
    private static Building[] ScienceDistrict() =>
    [
        new("space-roads-west", -760f, 300f, 0) { Level = 40.604f },
        new("space-roads-mid", -488f, 330f, 0) { Level = 40.604f },
        new("space-roads-east", -260f, 290f, 0) { Level = 40.604f },

        // Brick-built VLA: a grid of dishes around one centre.
        new("space-vla-dish", -850f, 352f, 0) { Level = 40.604f },
        new("space-vla-dish", -822f, 352f, 0) { Level = 40.604f },
        new("space-vla-dish", -794f, 352f, 0) { Level = 40.604f },
        new("space-vla-dish", -766f, 352f, 0) { Level = 40.604f },
        new("space-vla-dish", -738f, 352f, 0) { Level = 40.604f },
        new("space-vla-dish", -836f, 384f, 0) { Level = 40.604f },
        new("space-vla-dish", -808f, 384f, 0) { Level = 40.604f },
        new("space-vla-dish", -780f, 384f, 0) { Level = 40.604f },
        new("space-vla-dish", -752f, 384f, 0) { Level = 40.604f },
        new("space-vla-dish", -724f, 384f, 0) { Level = 40.604f },
        new("space-vla-dish", -850f, 416f, 0) { Level = 40.604f },
        new("space-vla-dish", -822f, 416f, 0) { Level = 40.604f },
        new("space-vla-dish", -794f, 416f, 0) { Level = 40.604f },
        new("space-vla-dish", -766f, 416f, 0) { Level = 40.604f },
        new("space-vla-dish", -738f, 416f, 0) { Level = 40.604f },
        new("space-vla", -794f, 384f, 0) { Level = 40.604f },

        new("science-museum", -668f, 346f, 0) { Level = 40.604f },
        new("science-planetarium", -617f, 350f, 0) { Level = 40.604f },
        new("science-observatory", -656f, 380f, 0) { Level = 40.604f },
        new("science-tvtower", -600f, 414f, 0) { Level = 40.604f },
        new("space-saturn-pad", -476f, 410f, 0) { Level = 40.604f },
        new("space-mission-control", -554f, 343f, 0) { Level = 40.604f },
        new("space-hangar", -507f, 349f, 0) { Level = 40.604f },
        new("space-training", -448f, 342f, 0) { Level = 40.604f },
        new("space-plaza", -399f, 351f, 0) { Level = 40.604f },
        new("science-robotlab", -347f, 342f, 0) { Level = 40.604f },
        new("science-robotfield", -325f, 402f, 0) { Level = 40.604f },
        new("science-brickfactory", -258f, 345f, 0) { Level = 40.604f },
        new("science-chocolate", -217f, 344f, 0) { Level = 40.604f },
        new("science-carfactory", -156f, 351f, 0) { Level = 40.604f },
        new("science-recycling", -253f, 380f, 0) { Level = 40.604f },

        // Official Space child models.
        new("space-21309", -476f, 410f, 0) { Level = 45.4f },
        new("space-6339", -546f, 410f, 0) { Level = 41.1f },
        new("space-1682", -406f, 410f, 0) { Level = 41.1f },
        new("space-10283", -404f, 360f, 0) { Level = PlayFloorY },
        new("space-21321", -381f, 338f, 0) { Level = 55.2f },
        new("space-6346", -507f, 378f, 1) { Level = PlayFloorY },
        new("science-70814", -340f, 410f, 0) { Level = PlayFloorY },
        new("science-6949", -304f, 412f, 0) { Level = PlayFloorY },
        new("science-6951", -258f, 386f, 0) { Level = PlayFloorY },
        new("science-6889", -322f, 384f, 0) { Level = PlayFloorY },
        new("science-5764", -300f, 386f, 0) { Level = PlayFloorY },
        new("science-40413", -312f, 343f, 0) { Level = PlayFloorY },

        // Wall sections along the coast.
        new("science-7747", -266f, 432f, 0),
        new("science-7747", -238f, 432f, 0),
        new("science-7747", -210f, 432f, 0),
        new("science-7747", -170f, 432f, 0),
        new("science-7747", -142f, 432f, 0),

        new("science-3221", -258f, 372f, 1) { Level = PlayFloorY },
        new("science-7733", -217f, 370f, 1) { Level = PlayFloorY },
        new("science-6753", -156f, 412f, 1) { Level = PlayFloorY },
        new("science-7991", -242f, 410f, 0) { Level = PlayFloorY },

        new("science-6661", -591f, 380f, 1),
    ];

    /// <summary>
    /// Two large stores share Z 820, and the market gallery sits further south at Z 1010. Eight
    /// small shops line Z 938 from X 990 to 1420. They are 50 apart up to 1190, then there is a gap
    /// at 1240 before 1290, and the last two sit 70 and 60 further east.
    /// </summary>
    private static Building[] ShoppingCenter() =>
    [
        new("shopping-grand-galleria", 1120f, 820f, 2) { Level = 40.604f },
        new("shopping-warenhuis", 1350f, 820f, 2) { Level = 40.604f },
        new("shopping-marktgalerij", 1240f, 1010f, 0) { Level = 40.604f },
        new("shopping-fiets", 990f, 938f, 0) { Level = 40.604f },
        new("shopping-dieren", 1040f, 938f, 0) { Level = 40.604f },
        new("shopping-platen", 1090f, 938f, 0) { Level = 40.604f },
        new("shopping-reparatie", 1140f, 938f, 0) { Level = 40.604f },
        new("shopping-bril", 1190f, 938f, 0) { Level = 40.604f },
        new("shopping-gebak", 1290f, 938f, 0) { Level = 40.604f },
        new("shopping-tuin", 1360f, 938f, 0) { Level = 40.604f },
        new("shopping-hobby", 1420f, 938f, 0) { Level = 40.604f },
        new("shopping-straten", 1161f, 900f, 0) { Level = 40.604f },
    ];

    /// <summary>
    /// Lazily caches the index of the strandresort region. The backing field counts as not yet
    /// computed while it is below −1. Array.FindIndex returns −1 when no region matches, and that
    /// −1 is cached as well, so a missing region is not searched again. The assignment expression
    /// yields the stored index, which becomes the property value.
    /// </summary>
    public static int StrandRegion => _strandRegion < -1
        ? _strandRegion = Array.FindIndex(Regions, r => r.Id == "strandresort")
        : _strandRegion;

    /// <summary>
    /// The shoreline wiggles around StrandBayShore with amplitude 6 and a
    /// wavelength of about 2π / 0.09, roughly 70 studs.
    /// </summary>
    public static float StrandShore(float x) => StrandBayShore + 6f * MathF.Sin(x * 0.09f);

    /// <summary>
    /// Signed distance from (x, z) to a rectangle x0..x1 by z0..z1 whose corners are rounded with
    /// radius r: negative inside, zero on the edge, positive outside. For a box 0..10 by 0..10 with
    /// r = 2, the point (5, 5) gives −5 and the point (12, 5) gives 2. The radius must not exceed
    /// half the box width or height.
    /// </summary>
    private static float RoundBox(float x, float z, float x0, float z0, float x1, float z1, float r)
    {
        // qx and qz measure how far the point lies beyond the box after it has been shrunk by r on
        // each side; a negative value means the point is within that span.
        float qx = MathF.Abs(x - (x0 + x1) * 0.5f) - ((x1 - x0) * 0.5f - r);
        float qz = MathF.Abs(z - (z0 + z1) * 0.5f) - ((z1 - z0) * 0.5f - r);
        float ox = MathF.Max(qx, 0f), oz = MathF.Max(qz, 0f);
        // Outside the shrunk box, the first term is the Euclidean distance to it. Inside, the
        // second term gives the negative distance to the nearest side. Subtracting r grows the
        // shrunk box back out with rounded corners.
        return MathF.Sqrt(ox * ox + oz * oz) + MathF.Min(MathF.Max(qx, qz), 0f) - r;
    }

    /// <summary>
    /// Returns positive infinity, meaning "not in the bay," unless X is within 560..835, Z is at
    /// most 246, and Z is not north of the river line RiverMiddle + Meander(x). Otherwise it
    /// measures against a rounded box from StrandBayX0 to StrandBayX1 and from Z 0 down to the wavy
    /// shore at this X. The box's southern edge therefore shifts with StrandShore(x).
    /// </summary>
    public static float StrandBayDistance(float x, float z) =>
        x < 560f || x > 835f || z > 246f || z < RiverMiddle + Meander(x)
            ? float.PositiveInfinity
            : RoundBox(x, z, StrandBayX0, 0f, StrandBayX1, StrandShore(x), StrandBayCorner);

    /// <summary>
    /// Returns a water floor height if (x, z) lies in a waterpark pool or the lazy river, and null
    /// if it lies in neither.
    /// </summary>
    public static int? StrandPoolFloor(float x, float z)
    {
        // A quick bounds reject before the loops. The west limit is widened by 70 and the north
        // limit is pulled in by 18 relative to the StrandWaterpark bounds.
        if (x < StrandWaterpark.MinX - 70 || x > StrandWaterpark.MaxX || z < StrandWaterpark.MinZ + 18 || z > StrandWaterpark.MaxZ)
            return null;
        // Pools are checked before the lazy river, so a pool's floor wins wherever the two
        // overlap. The pool whose corner is at (712, 284) steps down from the north: Z 284 to 290
        // gives 33, Z 290 to 296 gives 32, and anything further south gives that pool's own Floor.
        // For example, z = 287 gives 33 and z = 293 gives 32.
        foreach (var p in StrandPools)
            if (x >= p.X0 && x < p.X1 && z >= p.Z0 && z < p.Z1)
                return p.X0 == 712f && p.Z0 == 284f
                    ? z < p.Z0 + 6f ? 33 : z < p.Z0 + 12f ? 32 : p.Floor
                    : p.Floor;
        // The lazy river is the ring that lies inside the outer rounded box but not inside the
        // inner one.
        var (ox0, oz0, ox1, oz1, orad) = StrandLazyOuter;
        var (ix0, iz0, ix1, iz1, irad) = StrandLazyInner;
        // RoundBox < 0 means inside the outer box, and ≥ 0 against the inner box means outside or
        // on the edge of the island. A point that meets both conditions gets floor 32.
        if (RoundBox(x, z, ox0, oz0, ox1, oz1, orad) < 0 && RoundBox(x, z, ix0, iz0, ix1, iz1, irad) >= 0)
            return 32;
        return null;
    }

    /// <summary>
    /// Ground height at a beach point. A pool or lazy-river floor returns at once, so the river
    /// adjustment below never applies to it. Otherwise the height starts at StrandGround and is
    /// then lowered for the bay and the river.
    /// </summary>
    public static int StrandGroundAt(float x, float z)
    {
        if (StrandPoolFloor(x, z) is int water) return water;
        int ground = StrandGround;
        float bayDistance = StrandBayDistance(x, z);
        // Depth grows one level for every 3.3 studs inside the bay edge, starting from 33 and
        // never going below 30. A point 5 studs inside gives 33 − 1 = 32; a point 10 studs inside
        // gives 33 − 3 = 30, and so does anything deeper.
        if (bayDistance < 0)
            ground = Math.Max(30, 33 - (int)(-bayDistance / 3.3f));
        // The river only replaces the ground when it is lower, so it cuts into the beach but never
        // raises it.
        if (CountryRiverGround(x, z) is int river && river < ground) ground = river;
        return ground;
    }

    /// <summary>
    /// Finds the nearest point on the StrandRamp polyline and returns its distance from (x, z). It
    /// also outputs the ramp height there, interpolated along the nearest segment. Take a segment
    /// from (0, 0) with G 30 to (10, 0) with G 34, and the point (5, 3): t is 0.5, the distance is
    /// 3 and ground is 32. The ramp needs at least one point. With exactly one point the loop does
    /// not run, so ground stays at that point's G and the returned distance is the square root of
    /// float.MaxValue.
    /// </summary>
    public static float StrandRampDistance(float x, float z, out float ground)
    {
        var ramp = StrandRamp;
        float best = float.MaxValue;
        ground = ramp[0].G;
        for (int i = 0; i + 1 < ramp.Length; i++)
        {
            float ax = ramp[i].X, az = ramp[i].Z, vx = ramp[i + 1].X - ax;
            float vz = ramp[i + 1].Z - az;
            float den = vx * vx + vz * vz;
            // t is the projection of the point onto the segment, clamped to 0..1 so that the
            // nearest point stays within the segment. A zero-length segment uses its start point.
            float t = den > 0 ? Math.Clamp(((x - ax) * vx + (z - az) * vz) / den, 0f, 1f) : 0f;
            float dx = ax + vx * t - x, dz = az + vz * t - z;
            float q = dx * dx + dz * dz;
            // Squared distances are compared to avoid a square root per segment. Because the test
            // is strict, a tie keeps the earlier segment and its height.
            if (q < best) { best = q; ground = ramp[i].G + (ramp[i + 1].G - ramp[i].G) * t; }
        }
        return MathF.Sqrt(best);
    }

    /// <summary>
    /// The five water vehicles. These are the same five ids that are placed at the seawall in
    /// StrandResortMore.
    /// </summary>
    public static bool StrandBoat(string model) =>
        model is "strand-6415" or "strand-4912" or "strand-6517" or "strand-6508" or "strand-1792";

    /// <summary>
    /// Dutch display names, each with its article, for the five StrandBoat models and three other
    /// beach models. Any other model returns null.
    /// </summary>
    private static string? StrandVehicleName(string model) => model switch
    {
        "strand-6415" => "de reddingswaterscooter",
        "strand-4912" => "de politiewaterscooter",
        "strand-6517" => "de waterscooter",
        "strand-6508" => "de speedboot",
        "strand-1792" => "het plezierjacht",
        "strand-6349" => "de auto",
        "strand-6698" => "de camper",
        "strand-6534" => "de strandbuggy",
        _ => null
    };

    /// <summary>
    /// Sand lies north of StrandBeachTop, with an edge that wiggles by 0.8 studs over a wavelength
    /// of about 9 studs (2π / 0.7). It also needs a bay distance under 34. That covers points
    /// inside the bay too, since their distances are negative, but excludes everything outside the
    /// X and Z window where StrandBayDistance returns infinity.
    /// </summary>
    public static bool StrandSandAt(float x, float z) =>
        z < StrandBeachTop + 0.8f * MathF.Sin(x * 0.7f) && StrandBayDistance(x, z) < 34f;

    /// <summary>
    /// Resort buildings are placed at heights around 31 to 35. Vehicles and small sets are placed
    /// at WaterY. The life model sits at Level 11, and the seawall boats at 34.6.
    /// strand-hotel-zeezicht, strand-hotel-toren and strand-6698 take their X from StrandBayX0, so
    /// they move with the bay's west edge.
    /// </summary>
    private static Building[] StrandResortMore() =>
    [
        new("strand-boulevard", 694f, 247f, 0) { Level = 34.604f },
        new("strand-strand", 696f, 222f, 0) { Level = 33.654f },
        new("strand-pier", 733f, 198f, 0) { Level = 31.604f },
        new("strand-jachthaven", 612f, 191f, 0) { Level = 31.004f },
        new("strand-vuurtoren", 801f, 192f, 0) { Level = 34.604f },

        // Hotels and holiday park.
        new("strand-hotel-zeezicht", StrandBayX0, 277f, 0) { Level = 34.514f },
        new("strand-hotel-branding", 657f, 280f, 0) { Level = 34.514f },
        new("strand-hotel-toren", StrandBayX0, 322f, 0) { Level = 34.514f },
        new("strand-hotelzwembad", 657f, 311f, 0) { Level = 33.654f },
        new("strand-vakantiepark", 640f, 389f, 0) { Level = 34.604f },

        // Waterpark.
        new("strand-waterpark", 760f, 347f, 0) { Level = 33.604f },
        new("strand-glijtoren", 791f, 313f, 0) { Level = 34.604f },
        new("strand-glijbaan-geel", 774f, 310f, 0) { Level = 30.604f },
        new("strand-glijbaan-blauw", 797f, 300f, 0) { Level = 30.604f },
        new("strand-luie-rivier", 759f, 391f, 0) { Level = 34.204f },
        new("verbind-strandresort", 556f, 242f, 0) { Level = 34.604f },

        new(StrandLifeModel, 700f, 330f, 0) { Level = 11f },
        new("4996", 598f, 362f, 2) { Level = WaterY },
        new("6374", 622f, 359f, 2) { Level = WaterY },
        new("6416", 659f, 359f, 2) { Level = WaterY },
        new("1472", 686f, 358f, 2) { Level = WaterY },
        new("31063", 598f, 380f, 0) { Level = WaterY },
        new("6365", 620f, 381f, 0) { Level = WaterY },
        new("strand-6349", 660f, 384f, 0) { Level = WaterY },
        new("strand-6592", 685f, 381f, 0) { Level = WaterY },
        new("strand-6698", StrandBayX0, 396f, 2) { Level = WaterY },
        new("strand-6534", 622f, 398f, 2) { Level = WaterY },
        new("strand-4996-roze", 598f, 414f, 0) { Level = WaterY },
        new("strand-6374-blauw", 622f, 418f, 0) { Level = WaterY },
        new("strand-6365-groen", 660f, 414f, 0) { Level = WaterY },
        new("30100", 785f, 214f, 0) { Level = WaterY },
        new("3931", 680f, 214f, 0) { Level = WaterY },
        new("2962", 714f, 212f, 0) { Level = WaterY },
        new("strand-6473", 588f, 214f, 0) { Level = WaterY },
        new("strand-2846", 596f, 209f, 1) { Level = WaterY },

        new("strand-6402", 782f, 250f, 0) { Level = 35.2f },
        new("6601", 722f, 246f, 0) { Level = 35.2f },
        new("6601", 796f, 246f, 0) { Level = 35.2f },
        new("4641", 645f, 192f, 0) { Level = 34.6f },
        new("7218", 614f, 191f, 1) { Level = 34.6f },

        // Boats at the seawall.
        new("1632", 603f, 182f, 0) { Level = 34.6f },
        new("strand-6415", 613f, 186f, 1) { Level = 34.6f },
        new("strand-4912", 617f, 186f, 1) { Level = 34.6f },
        new("strand-6517", 621f, 186f, 1) { Level = 34.6f },
        new("strand-6508", 624.5f, 186f, 1) { Level = 34.6f },
        new("strand-1792", 607.5f, 176f, 0) { Level = 34.6f },
    ];

    /// <summary>
    /// Supplies an emoji, a title, a boarding line and a short keyword for the three rides placed
    /// in StrandResortMore: the two slides and the lazy river. Any other model returns null.
    /// </summary>
    public static World.RealTownRideWords? StrandRideWords(string model) => model switch
    {
        "strand-glijbaan-geel" => new("🌊", "Wildwaterbaan",
            "In de band! De lopende band trekt je omhoog... en dan wiiieee, de spiraal af!", "band"),
        "strand-glijbaan-blauw" => new("💦", "Turboglijbaan",
            "In de band! Omhoog... en dan heel steil naar beneden. Hou je vast!", "band"),
        "strand-luie-rivier" => new("🛟", "Luie rivier",
            "In de zwemband! Lekker dobberen rond het eiland", "zwemband"),
        _ => null
    };

    /// <summary>
    /// The three life models share the anchor (64, 0) at Level 17. The square is positioned by
    /// IceCreamCartX, so it moves with that constant, and the playground sits at GroundY.
    /// </summary>
    private static Building[] StreetLife() =>
    [
        new(StreetLifeFolkModel, 64f, 0f, 0) { Level = 17f },
        new(StreetLifeAnimalModel, 64f, 0f, 0) { Level = 17f },
        new(StreetLifeBalloonModel, 64f, 0f, 0) { Level = 17f },

        new("town-life-square", IceCreamCartX, 13f, 0) { Level = 41.4f },
        new("town-life-playground", 120f, 27.25f, 0) { Level = GroundY },
    ];

    /// <summary>
    /// Two more life layers on the same (64, 0), Level 17 anchor as StreetLife.
    /// </summary>
    private static Building[] StreetLifeMore() =>
    [
        new("town-life-stad", 64f, 0f, 0) { Level = 17f },
        new("town-life-wijken", 64f, 0f, 0) { Level = 17f },
    ];

    /// <summary>
    /// Theme park pieces lie north of the origin, at negative Z from about −73 to −217. Except for
    /// the last two set models, each entry is a town-park- piece with its own position. None of
    /// these entries sets a Level.
    /// </summary>
    private static Building[] ThemeParkMore() =>
    [
        // Theme park promenades, stalls, queues and attractions.
        new("town-park-promenade-noord", 144f, -100f, 0),
        new("town-park-promenade-zuid", 144f, -190f, 0),
        new("town-park-kraampjes-noord", 155.319f, -90.8f, 0),
        new("town-park-kraampjes-zuid", 155.208f, -116.4f, 0),
        new("town-park-fontein", 143.968f, -141.738f, 0),
        new("town-park-ingang", 144f, -73f, 0),
        new("town-park-spelletjes", 188f, -80f, 0),
        new("town-park-smulplein", 122f, -80f, 0),
        new("town-park-speeltuin", 90f, -80f, 0),
        new("town-park-wachtrij-achtbaan", 134.4f, -123f, 0),
        new("town-park-wachtrij-reuzenrad", 193.5f, -104f, 0),
        new("town-park-wachtrij-draaimolen", 168.05f, -170f, 0),
        new("town-park-wachtrij-piratenbaan", 250f, -159f, 0),
        new("town-park-wachtrij-raketten", 229.05f, -169f, 0),
        new("town-park-botsautos", 174.98f, -121f, 0),
        new("town-park-zweefmolen", 206.256f, -125.783f, 0),
        new("town-park-theekopjes", 231.997f, -125.132f, 0),
        new("town-park-valtoren", 258.975f, -126.36f, 0),
        new("town-park-treintje", 249.996f, -82.299f, 0),
        new("town-park-ponyrit", 100.979f, -174.186f, 0),
        new("town-park-bootjes", 199.866f, -200.978f, 0),
        new("town-park-podium", 301.023f, -118.009f, 0),
        new("town-park-doolhof", 301.375f, -204.1f, 0),
        new("town-park-picknick", 104.925f, -209.53f, 0),
        new("town-park-ehbo", 122.75f, -160.5f, 0),
        new("town-park-kraampjes-laan", 181f, -143.899f, 0),
        new("town-park-lange-laan", 235f, -140f, 0),
        new("town-park-skelters", 176.2f, -213.675f, 0),
        new("town-park-waterpret", 230f, -216f, 0),
        new("town-park-trampolines", 200.1f, -157.344f, 0),
        new("town-park-kraampjes-zuideind", 148.145f, -174.75f, 0),
        new("town-park-schommelschip", 301f, -155.25f, 0),
        new("town-park-vliegtuigjes", 89.482f, -118f, 0),
        new("town-park-kinderboerderij", 264.875f, -209.2f, 0),
        new("town-park-midgetgolf", 89.25f, -140.604f, 0),
        new("6601", 265.5f, -135.6f, 0),
        new("6683", 318.5f, -147.6f, 2),
    ];
}
