/*
 * Defines the moon base as a square footprint on the world plane and sorts buildings into Moon or
 * Earth by it. It also appends literal placements for the living district and the library sets to
 * a building list supplied by the caller, and builds mini-story definitions. AddLibrary25Buildings
 * records where its block starts and how long it is in the static fields _library25First and
 * _library25Count. The two IsLibrary25 predicates read those fields only after touching Buildings,
 * so the list has been built first. Story totals its steps' durations to give each definition its
 * length, and StoryStep fills in defaults for the common step shape.
 */
using System;
using System.Collections.Generic;

namespace ValteTor.Core;

public static partial class BrickRealTownPlan
{
    /// <summary>
    /// Expression-bodied, so each read builds a new chart. The 16128 origin values match the
    /// centre's X and Z, and Half takes the same MoonBaseHalf that InMoonBase tests against, so the
    /// chart and the footprint test share one square.
    /// </summary>
    public static PlanetarySurfaceChart MoonBaseChart => new(
        SpaceBody.Moon,
        16128, 16128, 0, MoonBaseOriginY, MoonBaseOriginZ, 0)
    { Half = MoonBaseHalf };
    /// <summary>
    /// Z is written as 256f * 63f, which is 16128, the same as X. The base is therefore centred at
    /// (16128, 16128) on the horizontal plane, with its floor reference at Y 60.
    /// </summary>
    public static System.Numerics.Vector3 MoonBaseCentre { get; } = new(16128f, 60f, 256f * 63f);
    /// <summary>
    /// The pad sits 30 units toward negative Z from the centre and 0.2 above the centre's Y, in the
    /// same local frame that MoonBaseChart converts from.
    /// </summary>
    public static System.Numerics.Vector3 MoonBaseLandingPad { get; } = new(16128f, 60.2f, 256f * 63f - 30f);
    /// <summary>
    /// Converts the pad's chart-local position to planet coordinates. It goes through a freshly
    /// built MoonBaseChart on every read, so each call repeats the conversion.
    /// </summary>
    public static PlanetVector MoonBaseLandingSite => MoonBaseChart.ToGlobal(MoonBaseLandingPad);
    /// <summary>
    /// Square test, not circular: each axis is checked on its own with MathF.Abs. The comparison is
    /// strict, so a point exactly MoonBaseHalf from the centre on either axis counts as outside.
    /// For example, worldX = 16128 + MoonBaseHalf returns false.
    /// </summary>
    public static bool InMoonBase(float worldX, float worldZ) =>
        MathF.Abs(worldX - 16128f) < MoonBaseHalf && MathF.Abs(worldZ - MoonBaseCentre.Z) < MoonBaseHalf;
    /// <summary>
    /// Building X and Z are offsets from OriginX and OriginZ. They are shifted into world
    /// coordinates before the footprint test, which works in world units.
    /// </summary>
    public static bool OnMoon(Building b) => InMoonBase(OriginX + b.X, OriginZ + b.Z);
    /// <summary>
    /// Only two outcomes: anything not inside the moon footprint counts as Earth.
    /// </summary>
    public static SpaceBody BodyOf(Building b) => OnMoon(b) ? SpaceBody.Moon : SpaceBody.Earth;

    /// <summary>
    /// Appends to the caller's list in the written order, so each placement's list index depends on
    /// this order and on whatever was added before. The garden suffixes follow an 80-unit grid with
    /// cell centres at 80*n + 40. For example, disney 21-m3 gives X = 21*80 + 40 = 1720 and Z =
    /// -(3*80) + 40 = -200.
    /// </summary>
    private static void AddLivingDistrictBuildings(List<Building> buildings)
    {
        // Disney garden levels alternate between 39.604 and 40.604, a one-unit step, with a single
        // 40.304 exception further down.
        buildings.Add(new("living-disney-garden-19-m3", 1560f, -200f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-20-m3", 1640f, -200f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-21-m3", 1720f, -200f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-21-m2", 1720f, -120f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-22-m2", 1800f, -120f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-22-m3", 1800f, -200f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-23-m3", 1880f, -200f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-23-m2", 1880f, -120f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-23-m1", 1880f, -40f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-24-m1", 1960f, -40f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-25-m1", 2040f, -40f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-25-m2", 2040f, -120f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-26-m2", 2120f, -120f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-27-m2", 2200f, -120f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-27-m3", 2200f, -200f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-28-m3", 2280f, -200f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-27-m4", 2200f, -280f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-26-m4", 2120f, -280f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-26-m5", 2120f, -360f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-25-m5", 2040f, -360f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-24-m5", 1960f, -360f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-23-m5", 1880f, -360f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-22-m5", 1800f, -360f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-23-m6", 1880f, -440f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-21-m5", 1720f, -360f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-21-m4", 1720f, -280f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-20-m4", 1640f, -280f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-24-m4", 1960f, -280f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-24-m3", 1960f, -200f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-28-m4", 2280f, -280f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-29-m4", 2360f, -280f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-30-m4", 2440f, -280f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-31-m4", 2520f, -280f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-32-m4", 2600f, -280f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-31-m5", 2520f, -360f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-32-m5", 2600f, -360f, 0) { Level = 40.604f });
        // The only garden set at 40.304, between the two usual disney levels.
        buildings.Add(new("living-disney-garden-30-m5", 2440f, -360f, 0) { Level = 40.304f });
        buildings.Add(new("living-disney-garden-29-m5", 2360f, -360f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-20-m2", 1640f, -120f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-24-m2", 1960f, -120f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-22-m1", 1800f, -40f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-25-m3", 2040f, -200f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-26-m3", 2120f, -200f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-20-m5", 1640f, -360f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-22-m6", 1800f, -440f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-22-m4", 1800f, -280f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-23-m4", 1880f, -280f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-24-m6", 1960f, -440f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-25-m6", 2040f, -440f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-25-m4", 2040f, -280f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-27-m5", 2200f, -360f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-27-m6", 2200f, -440f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-26-m6", 2120f, -440f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-27-m1", 2200f, -40f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-28-m5", 2280f, -360f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-29-m3", 2360f, -200f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-20-m6", 1640f, -440f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-21-m6", 1720f, -440f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-28-m6", 2280f, -440f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-29-m6", 2360f, -440f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-30-m6", 2440f, -440f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-31-m6", 2520f, -440f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-32-m6", 2600f, -440f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-33-m6", 2680f, -440f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-33-m5", 2680f, -360f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-33-m4", 2680f, -280f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-30-m3", 2440f, -200f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-31-m3", 2520f, -200f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-32-m3", 2600f, -200f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-33-m3", 2680f, -200f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-28-m2", 2280f, -120f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-garden-20-m1", 1640f, -40f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-21-m1", 1720f, -40f, 0) { Level = 39.604f });
        buildings.Add(new("living-disney-garden-26-m1", 2120f, -40f, 0) { Level = 39.604f });
        // Harry gardens use positive Z on the same grid, for example 16-3 gives X = 16*80 + 40 =
        // 1320 and Z = 3*80 + 40 = 280. All of them sit at 44.604, four units above the higher
        // disney level.
        buildings.Add(new("living-harry-garden-16-3", 1320f, 280f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-16-4", 1320f, 360f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-16-5", 1320f, 440f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-16-6", 1320f, 520f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-17-3", 1400f, 280f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-17-4", 1400f, 360f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-17-5", 1400f, 440f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-17-6", 1400f, 520f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-17-7", 1400f, 600f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-18-3", 1480f, 280f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-18-4", 1480f, 360f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-18-5", 1480f, 440f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-18-7", 1480f, 600f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-19-4", 1560f, 360f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-19-5", 1560f, 440f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-19-6", 1560f, 520f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-20-3", 1640f, 280f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-20-4", 1640f, 360f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-20-5", 1640f, 440f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-20-6", 1640f, 520f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-20-7", 1640f, 600f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-21-3", 1720f, 280f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-21-4", 1720f, 360f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-21-5", 1720f, 440f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-21-6", 1720f, 520f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-21-7", 1720f, 600f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-22-4", 1800f, 360f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-22-5", 1800f, 440f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-garden-22-6", 1800f, 520f, 0) { Level = 44.604f });
        // The disney life entries sit off the 80-unit grid at arbitrary X and Z. All of them use
        // 40.604, the higher of the two disney garden levels.
        buildings.Add(new("living-disney-life-park-welcome", 1653f, -216f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-life-princess-court", 1850f, -173f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-life-frozen-clearing", 2051f, -143f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-life-pirate-quay", 2205f, -124f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-life-moana-grove", 1655f, -298f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-life-stitch-terrace", 1820f, -396f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-life-pixar-picnic", 1978f, -347f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-life-classic-music", 2150f, -356f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-life-history-festival", 2317f, -253f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-life-history-castle", 2380f, -282f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-life-history-friends", 2580f, -284f, 0) { Level = 40.604f });
        buildings.Add(new("living-disney-life-history-winter", 2560f, -349f, 0) { Level = 40.604f });
        // The harry life entries are likewise off-grid and share the harry garden level of 44.604.
        buildings.Add(new("living-harry-life-london-books", 1460f, 401f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-life-bank-courier", 1502f, 449f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-life-orchard-post", 1420f, 350f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-life-hogsmeade-taster", 1598f, 529f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-life-station-explorer", 1535f, 529f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-life-artifact-garden", 1680f, 451f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-life-castle-ranger", 1690f, 368f, 0) { Level = 44.604f });
        buildings.Add(new("living-harry-life-ruin-scout", 1788f, 420f, 0) { Level = 44.604f });
    }

    /// <summary>Whether <paramref name="building"/> indexes one of the 25 new property sets.</summary>
    public static bool IsLibrary25SetPlacement(int building)
    {
        _ = Buildings; // Force the build before trusting the cached build-order range.
        // Half-open range [_library25First, _library25First + Library25SetCount). With
        // _library25First = 1000, index 1000 is the first set and the last set sits just below
        // 1000 + Library25SetCount. Scenery indices past that return false here.
        return building >= _library25First && building < _library25First + Library25SetCount;
    }

    /// <summary>Any placement in the wrapper of 25 sets and ordered support Objects.</summary>
    public static bool IsLibrary25Placement(int building)
    {
        // Same forcing read as IsLibrary25SetPlacement, so the recorded range exists before it is
        // compared.
        _ = Buildings;
        // Wider range that spans the sets and the scenery that follows them. Because the sets are
        // added first, every index accepted by IsLibrary25SetPlacement is also accepted here,
        // provided Library25SetCount does not exceed _library25Count.
        return building >= _library25First && building < _library25First + _library25Count;
    }

    /// <summary>
    /// Adds sets and then scenery as one contiguous block and records its bounds. Both predicates
    /// depend on nothing being inserted between these adds.
    /// </summary>
    private static void AddLibrary25Buildings(List<Building> buildings)
    {
        // Captured before any add, so it equals the list index of the first set. If the list
        // already holds 1000 placements, it is 1000.
        _library25First = buildings.Count;
        // Sets go in first so that they form the prefix of the block, which is what
        // IsLibrary25SetPlacement's range assumes. The array holds 25 entries.
        buildings.AddRange(Library25Sets());
        // Scenery follows directly after the sets, so it fills the rest of the recorded range.
        AddLibrary25Scenery(buildings);
        // Measured from the list count after both adds rather than counted by hand. With the
        // entries shown it is 25 sets plus 56 scenery pieces, or 81.
        _library25Count = buildings.Count - _library25First;
    }

    /// <summary>The 25 new LEGO sets, flattened into ordinary world placement.</summary>
    private static Building[] Library25Sets() =>
    [
        new("library-6399-1", 20f, -83f, 0) { Level = GroundY },
        new("library-6542-1", 386f - 32f, 144f - 8f, 0) { Level = HarbourDockLevel },
        new("library-10194-1", 500f, -309.7155f, 0) { Level = 41.496f }, // Emerald Night
        new("library-71006-1", 506f, 854f, 3) { Level = GroundY },
        new("library-60054-1", 536f, 399f, 1) { Level = GroundY },
        new("library-3718-1", 491f, 803f, 0) { Level = GroundY },
        new("library-3796-1", 496f, 815f, 2) { Level = GroundY },
        new("library-3798-1", 497f, 795f, 0) { Level = GroundY },
        new("library-10233-1", 500f, -237.9223f, 1) { Level = 41.496f }, // Horizon Express
        new("library-10001-1", 599f, -257f, 0) { Level = GroundY },
        new("library-10020-1", -910f - 12f, 57.3323f, 0) { Level = 41.592f },
        new("library-10022-1", -904f, 58.0034f, 0) { Level = 41.592f },
        new("library-10133-1", 128f, 258.0239f, 0) { Level = 41.496f },
        new("library-10170-1", 155f, 260.0006f, 0) { Level = 41.496f },
        new("library-21009-1", 536f, 692f, 0) { Level = GroundY },
        new("library-21010-1", 577f, 767f, 0) { Level = GroundY },
        new("library-21006-1", 653f, 646f, 2) { Level = GroundY },
        new("library-21012-1", 655f, 610f, 2) { Level = GroundY },
        new("library-21015-1", 536f, 750f, 0) { Level = GroundY },
        new("library-21037-1", 648f, 768f, 2) { Level = GroundY },
        new("library-40181-1", 550f, 674f, 0) { Level = GroundY },
        new("library-40182-1", 655f, 683f, 0) { Level = GroundY },
        new("library-6606-1", 638f, 666f, 0) { Level = GroundY },
        new("library-6521-1", 137f, -82f, 0) { Level = GroundY },
        new("library-3678-1", 503f, 760f, 0) { Level = GroundY },
    ];


    /// <summary>
    /// Support pieces for the library sets: three rails, path segments, gardens, and four platforms
    /// named after set ids. All use the fourth constructor argument 0 and are added in the written
    /// order, which fixes their indices inside the block.
    /// </summary>
    private static void AddLibrary25Scenery(List<Building> buildings)
    {
        // Placed at (500, -309), within about 0.72 in Z of set 10194 at (500, -309.7155). Rails
        // sit at 40.704, 0.792 below the 41.496 level of the sets above them.
        buildings.Add(new("library25-scenery-rail-emerald", 500f, -309f, 0)
        { Level = 40.704f });
        // Pairs with set 10233 at (500, -237.9223), about 2.08 away in Z.
        buildings.Add(new("library25-scenery-rail-horizon", 500f, -240f, 0)
        { Level = 40.704f });
        // X 144.5 falls between sets 10133 at X 128 and 10170 at X 155, whose Z values of roughly
        // 258 and 260 match this rail's 260.
        buildings.Add(new("library25-scenery-rail-freight", 144.5f, 260f, 0)
        { Level = 40.704f });

        // Path segments use 40.654, 0.05 above the 40.604 of the gardens and platforms. Numbered
        // segments within a group are listed in order along the walk.
        buildings.Add(new("library25-scenery-path-airport-arrival-1", 17f, -114.5f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-airport-arrival-2", 12f, -121f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-rail-park-walk-1", 517f, -233f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-rail-park-walk-2", 538f, -239f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-rail-park-walk-3", 542f, -266.5f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-rail-park-walk-4", 537f, -294.5f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-rail-park-walk-5", 521.5f, -301f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-freight-platform-1", 113.5f, 248.5f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-freight-platform-2", 123f, 252f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-freight-platform-3", 148f, 253f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-freight-platform-4", 169f, 255f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-museum-west-walk-1", 530f, 672.5f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-museum-west-walk-2", 524f, 695.5f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-museum-west-walk-3", 524f, 730f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-museum-west-walk-4", 533f, 754f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-museum-west-walk-5", 556.5f, 760.5f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-museum-west-walk-6", 591f, 762.5f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-museum-west-walk-7", 623f, 765f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-museum-west-walk-8", 647f, 761f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-museum-south-walk-1", 639f, 656.5f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-museum-south-walk-2", 654.5f, 659f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-museum-south-walk-3", 667.5f, 645.5f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-museum-south-walk-4", 667.5f, 624f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-fabuland-walk-1", 489f, 787.5f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-fabuland-walk-2", 486.5f, 796.5f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-fabuland-walk-3", 486.5f, 806.5f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-fabuland-walk-4", 489.5f, 816f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-fabuland-house-approach-1", 489.5f, 779f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-fabuland-house-approach-2", 494.5f, 773f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-simpsons-drive-1", 494f, 853f, 0) { Level = 40.654f });
        buildings.Add(new("library25-scenery-path-simpsons-drive-2", 495.5f, 848f, 0) { Level = 40.654f });
        // Quay ramp segments sit at 34.604, six units below the other paths. They run from near
        // set 6542, which is placed at (354, 136) on HarbourDockLevel.
        buildings.Add(new("library25-scenery-path-quay-ramp-1", 370.5f, 151.15f, 0) { Level = 34.604f });
        buildings.Add(new("library25-scenery-path-quay-ramp-2", 373.5f, 159f, 0) { Level = 34.604f });
        buildings.Add(new("library25-scenery-path-quay-ramp-3", 378.5f, 167.5f, 0) { Level = 34.604f });
        buildings.Add(new("library25-scenery-path-quay-ramp-4", 387f, 176f, 0) { Level = 34.604f });

        // Gardens sit at 40.604. Every X ends in .85 and every Z in .25 or .75, so they are offset
        // from the whole-unit set positions.
        buildings.Add(new("library25-scenery-garden-1", 529.85f, 725.25f, 0) { Level = 40.604f });
        buildings.Add(new("library25-scenery-garden-2", 545.85f, 738.25f, 0) { Level = 40.604f });
        buildings.Add(new("library25-scenery-garden-3", 553.85f, 760.25f, 0) { Level = 40.604f });
        buildings.Add(new("library25-scenery-garden-4", 611.85f, 778.25f, 0) { Level = 40.604f });
        buildings.Add(new("library25-scenery-garden-5", 665.85f, 602.25f, 0) { Level = 40.604f });
        buildings.Add(new("library25-scenery-garden-6", 641.85f, 625.25f, 0) { Level = 40.604f });
        buildings.Add(new("library25-scenery-garden-7", 486.85f, 767.25f, 0) { Level = 40.604f });
        buildings.Add(new("library25-scenery-garden-8", 484.85f, 796.25f, 0) { Level = 40.604f });
        buildings.Add(new("library25-scenery-garden-9", 510.85f, 824.25f, 0) { Level = 40.604f });
        buildings.Add(new("library25-scenery-garden-10", 486.85f, 879.25f, 0) { Level = 40.604f });
        // Gardens 11 and 12 lie beside the rail park walk at X about 536. Gardens 13 and 14 flank
        // the freight platform at Z about 254 to 258.
        buildings.Add(new("library25-scenery-garden-11", 535.85f, -262.75f, 0) { Level = 40.604f });
        buildings.Add(new("library25-scenery-garden-12", 536.85f, -290.75f, 0) { Level = 40.604f });
        buildings.Add(new("library25-scenery-garden-13", 111.85f, 258.25f, 0) { Level = 40.604f });
        buildings.Add(new("library25-scenery-garden-14", 176.85f, 254.25f, 0) { Level = 40.604f });

        // Each platform is named after a set id and lies near that set. For example, this one is
        // at (512.2125, -312.273) against set 10194 at (500, -309.7155).
        buildings.Add(new("library25-scenery-platform-10194-1", 512.2125f, -312.273f, 0) { Level = 40.604f });
        buildings.Add(new("library25-scenery-platform-10233-1", 497.1f, -235.875f, 0) { Level = 40.604f });
        buildings.Add(new("library25-scenery-platform-10133-1", 131.533f, 255.4993f, 0) { Level = 40.604f });
        // Lower than the other platforms at 40.524, under set 10020 at (-922, 57.3323), which uses
        // 41.592 rather than the 41.496 of the other train sets.
        buildings.Add(new("library25-scenery-platform-10020-1", -922.675f, 55.4242f, 0) { Level = 40.524f });
    }

    /// <summary>
    /// Step factory. Target defaults to Station, duration to 3 seconds, and prop to an empty
    /// string, so a call with only kind and action gives a three-second Station step.
    /// </summary>
    private static TownMiniStoryStep StoryStep(TownMiniStoryPrimitive kind, TownStoryAction action,
        TownMiniStoryTarget target = TownMiniStoryTarget.Station, float seconds = 3f, string prop = "") =>
        new(kind, action, target, seconds, prop);

    /// <summary>
    /// Builds a story whose total duration is derived from its steps instead of being passed in.
    /// Note that the constructor argument order differs from this method's: duration comes before
    /// steps, and districts and jobs come last.
    /// </summary>
    private static TownMiniStoryDefinition Story(string id, string title, TownMiniStoryActivity activity,
        TownMiniStoryCapability capabilities, string[] districts, string[] jobs, params TownMiniStoryStep[] steps)
    {
        // Starts at zero, so a story with no steps has duration 0.
        var duration = 0f;
        foreach (var step in steps)
        {
            // Plain float sum in step order. Three default StoryStep calls give 3 + 3 + 3 = 9
            // seconds.
            duration += step.DurationSeconds;
        }
        // The steps array is handed to the definition as received, together with the computed
        // total.
        return new(id, title, activity, capabilities, duration, steps, districts, jobs);
    }
}
