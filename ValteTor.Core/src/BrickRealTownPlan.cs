/*
 * Assembles the town's full building list and its table of themed regions, and answers per-cell
 * questions about the world: which region owns a cell, how high its ground is, and whether it is
 * beach, paved, footpath or river. World coordinates become local ones by subtracting OriginX and
 * OriginZ, and all shapes are tested in local space. Regions is built on first use, cached in
 * _regions and then shared by every lookup. Several lookups take a region count and scan only that
 * many leading entries of Regions, so the order in which BuildRegions appends groups decides what
 * those prefixed lookups see. OnBeach adds flat pads to BeachPads, which GroundAt then reads back.
 */
using System.Numerics;

namespace ValteTor.Core;

public static partial class BrickRealTownPlan
{
    /// <summary>
    /// Concatenates every building group in a fixed order and records the start index and length of
    /// some groups in static fields, so later code can address a group as a slice of the returned
    /// array. Moving a group earlier or later shifts every recorded index after it.
    /// </summary>
    private static Building[] All()
    {
        var list = new List<Building>(TownCore);
        list.AddRange(TownChurch());
        list.AddRange(BusinessDistrict());
        list.AddRange(NewAreas());
        list.AddRange(GrandCanyonSets());
        list.AddRange(TownLife());
        list.AddRange(StreetLife());
        list.AddRange(ThemeParkMore());
        list.AddRange(WildWest());
        list.AddRange(RidderburchtMore());
        list.AddRange(BergdorpMore());
        list.AddRange(RidderburchtExtra());
        list.AddRange(LakeMore());
        list.AddRange(RoadsMore());
        list.AddRange(ScienceDistrict());
        list.AddRange(VolcanoResort());
        list.AddRange(CultureQuarter());
        list.AddRange(VehiclesMore());
        list.AddRange(StreetLifeMore());
        list.AddRange(FriendsMore());
        list.AddRange(AccessPieces());
        list.AddRange(ConnectionsMore());
        list.AddRange(DisneylandMore());
        list.AddRange(FriendsExtra());
        list.AddRange(ToverwereldMore());
        list.AddRange(NinjagoCity());
        list.AddRange(WinterdorpMore());
        list.AddRange(IndianaJones());
        list.AddRange(RobbersAndPolice());
        list.AddRange(Joins());
        list.AddRange(StrandResortMore());
        list.AddRange(Bridge());
        list.AddRange(Wijken());
        list.AddRange(MoonBase());
        var overgangen = Overgangen();
        // The start index is read before the group is added, so it equals the position of that
        // group's first element; Wegwijzers follows directly but lies outside the recorded range.
        _countrysideFirst = list.Count;
        _countrysideCount = overgangen.Length;
        list.AddRange(overgangen);
        list.AddRange(Wegwijzers());
        var infill = IsolatedBuildingInfill();
        _areaInfillFirst = list.Count;
        _areaInfillCount = infill.Length;
        list.AddRange(infill);
        var shopping = ShoppingCenter();
        _shoppingFirst = list.Count;
        _shoppingCount = shopping.Length;
        list.AddRange(shopping);
        var disneySets = DisneySetsMore();
        _disneySetsFirst = list.Count;
        _disneySetsCount = disneySets.Length;
        list.AddRange(disneySets);
        var disneyHistory = DisneyHistoryMore();
        _disneyHistoryFirst = list.Count;
        _disneyHistoryCount = disneyHistory.Length;
        list.AddRange(disneyHistory);
        var hpExpansion = HarryPotterExpansionMore();
        _harryPotterExpansionFirst = list.Count;
        _harryPotterExpansionCount = hpExpansion.Length;
        list.AddRange(hpExpansion);
        var toyStory = ToyStoryMore();
        _toyStoryFirst = list.Count;
        _toyStoryCount = toyStory.Length;
        list.AddRange(toyStory);
        var toyStoryRoads = ToyStoryConnections();
        list.AddRange(toyStoryRoads);
        // The connection pieces come straight after the Toy Story set, so extending the count
        // makes the one range cover both.
        _toyStoryCount += toyStoryRoads.Length;
        _livingDistrictFirst = list.Count;
        // The helper appends into the list itself, so the district's size is measured as how much
        // the list grew rather than read from an array length.
        AddLivingDistrictBuildings(list);
        _livingDistrictCount = list.Count - _livingDistrictFirst;
        AddRealSetFills(list);
        AddLibrary25Buildings(list);
        AddJungleBuildings(list);
        return [.. list];
    }

    /// <summary>The themed districts outside the town core, built once on first use.</summary>
    public static Region[] Regions => _regions ??= BuildRegions();

    /// <summary>
    /// Order matters: RegionAtWorld returns the first match, and the prefixed lookups only see
    /// leading entries, so published regions must stay first.
    /// </summary>
    private static Region[] BuildRegions()
    {
        var list = new List<Region>(PublishedV7Regions());
        list.AddRange(NewSetExpansionRegions);
        list.AddRange(JungleRegions());
        return list.ToArray();
    }

    private static Region[] PublishedV7Regions()
    {
        // Each entry pairs an id with a local rectangle and two numbers read elsewhere as Ground
        // and Colour. Where rectangles overlap, the entry listed first owns the cell, because
        // RegionAtWorld stops at the first hit.
        return
        [
        new("wildwest", new(-1012, -64, -872,  72), 40, 5),
        new("zakenwijk",      new( 330, 196, 520,  320), 40, 194),
        new("ridderburcht",   new( -60, 330, 120,  460), 52, 28),
        new("bergdorp",       new( 100, -440, 240, -340), 100, 1),
        new("piratenschateiland", new(908, 114, 952, 158), 35, 5),
        new("havendorp",      new( 820, -40, 980,  48), 40, 28),
        new("toverbos",       new(1050,  40, 1210, 220), 44, 28),
        new("ruimte-vla",     new(-870, 302, -708, 440), 40, 5),
        new("wetenschapspark",new(-708, 302, -120, 440), 40, 28),
        new("vakantieresort", new(-790, -650, -520, -455), ResortGround, 28),
        new("vulkaanbasis",   new(-520, -540, -330, -458), ResortGround, 192),
        new("cultuurkwartier",new( 330, -170, 800,   50), 40, 28),
        new("voertuigen",     new( 330, -400, 800, -170), 40, 28),
        new("vriendenstad",   new( 165, 270,  330,  460), 40, 28),
        new("disneyland",     new( 800, -420, 1560, -48), 40, 28),
        new("vriendenstad-oost", new(330, 320, 482, 440), 40, 28),
        new("toverwereld",    new(940, 260, 1290, 600), 44, 28),
        new("ninjago",        new(250, 480, 510, 740), 37, 194),
        new("winterdorp",     new(380, -840, 740, -480), 60, 1),
        new("strandresort",   new(575, 172, 815, 440), StrandGround, 28),
        new("zakenwijk-noord",new(330, 440, 520, 476), 40, 194),
        new("zakenwijk-oostrand",new(482, 320, 520, 440), 40, 194),
        new("parklaan",       new(520, 226, 540, 440), 40, 28),
        new("sportpark",      new(520, 440, 800, 580), 40, 28),
        new("museumkwartier", new(520, 580, 670, 790), 40, 28),
        new("zakenwijk-hoog", new(670, 640, 865, 940), 40, 194),
        new("zakenwijk-hoog-west", new(520, 790, 670, 940), 40, 194),
        new("villawijk",      new(258, 746, 520, 935), 40, 28),
        new("shoppingcenter", new(906, 736, 1482, 1104), 40, 28),
        new("shoppingcenter-aanloop", new(858, 880, 906, 912), 40, 28),
        new("disneysets",     new(1610, -464, 2250, -32), 40, 28),
        new("disneysets-aanloop", new(1562, -240, 1610, -208), 40, 28)];
    }

    /// <summary>
    /// Same test as ContainsWorld, but the region search is cut to the first
    /// PublishedV7TerrainRegionCount regions.
    /// </summary>
    internal static bool PublishedV7TerrainContainsWorld(int x, int z) =>
        Area.Contains(x - OriginX, z - OriginZ) ||
        RegionAtWorld(x, z, PublishedV7TerrainRegionCount) >= 0;

    internal static bool PublishedTerrainContainsWorld(int x, int z) =>
        Area.Contains(x - OriginX, z - OriginZ) ||
        RegionAtWorld(x, z, PublishedTerrainRegionCount) >= 0;

    internal static float PublishedTerrainDistanceWorld(int x, int z) =>
        DistanceLocal(x - OriginX, z - OriginZ, PublishedTerrainRegionCount);

    /// <summary>
    /// How far the ground near a world cell rises or falls towards the nearest raised or
    /// lowered published region; the effect fades out over 52 blocks from the region's edge.
    /// </summary>
    public static float RegionElevationNearWorld(int x, int z)
    {
        float wx = x - OriginX;
        float wz = z - OriginZ;
        var best = float.MaxValue;
        var rise = 0f;

        // Only published regions count. A region whose ground is 40 is skipped, because it neither
        // rises nor falls against the base level.
        for (var i = 0; i < PublishedV7TerrainRegionCount; i++)
        {
            var region = Regions[i];
            if (region.Ground == 40)
            {
                continue;
            }

            // dx is 0 while wx lies within the rectangle's x span, otherwise the gap to the nearer
            // edge; together with dz this gives the Euclidean distance to the rectangle, 0 inside
            // it.
            var dx = MathF.Max(MathF.Max(region.Bounds.MinX - wx, 0f), wx - region.Bounds.MaxX);
            var dz = MathF.Max(MathF.Max(region.Bounds.MinZ - wz, 0f), wz - region.Bounds.MaxZ);
            var distance = MathF.Sqrt(dx * dx + dz * dz);
            // Keeps only the nearest qualifying region within 52 blocks, so overlapping influences
            // never add up; the last region to beat best decides the rise.
            if (distance >= best || distance >= 52f)
            {
                continue;
            }

            // The winter village has no single ground level, so its height is sampled at the
            // rectangle point nearest to the cell.
            var ground = region.Id == "winterdorp"
                ? WinterGround(Math.Clamp(wx, region.Bounds.MinX, region.Bounds.MaxX),
                    Math.Clamp(wz, region.Bounds.MinZ, region.Bounds.MaxZ))
                : region.Ground;
            best = distance;
            // Full effect up to 4 blocks, then a smoothstep fade to nothing at 52. Example: at
            // distance 28, blend = 24/48 = 0.5, and the smoothstep keeps it at 0.5, so next to a
            // region with ground 100 the rise is 60 × 0.5 = 30.
            var blend = Math.Clamp((distance - 4f) / 48f, 0f, 1f);
            blend *= blend * (3f - 2f * blend);
            rise = (ground - 40) * (1f - blend);
        }
        return rise;
    }

    /// <summary>Whether a world cell is part of the built world.</summary>
    public static bool ContainsWorld(int x, int z) =>
        Area.Contains(x - OriginX, z - OriginZ) ||
        RegionAtWorld(x, z) >= 0;

    /// <summary>The region owning a world cell, or -1.</summary>
    public static int RegionAtWorld(int x, int z) => RegionAtWorld(x, z, Regions.Length);

    /// <summary>
    /// Returns an index into Regions rather than the region, so callers can compare it with fixed
    /// indices such as WinterRegion.
    /// </summary>
    private static int RegionAtWorld(int x, int z, int count)
    {
        var lx = x - OriginX;
        var lz = z - OriginZ;
        for (var i = 0; i < count; i++)
        {
            if (Regions[i].Bounds.Contains(lx, lz))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>Whether any built cell lies within a local rectangle grown by <paramref name="margin"/>.</summary>
    public static bool NearLocal(float minX, float minZ, float maxX, float maxZ, float margin)
    {
        // Rectangle overlap test after growing each bounds by margin on all four sides; this
        // checks Area and every region, not only a prefix.
        bool Touches(BrickCityPlan.Bounds b) =>
            maxX >= b.MinX - margin && minX <= b.MaxX + margin &&
            maxZ >= b.MinZ - margin && minZ <= b.MaxZ + margin;
        if (Touches(Area))
        {
            return true;
        }

        foreach (var region in Regions)
        {
            if (Touches(region.Bounds))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Whether a world cell lies near the built town.</summary>
    public static bool BuiltNearWorld(int x, int z, int margin) =>
        Near(Built, x, z, margin) ||
        Near(Suburb, x, z, margin) ||
        Near(Riverside, x, z, margin) ||
        Near(South, x, z, margin);

    /// <summary>
    /// Inclusive on both ends, so a margin of 0 still counts the edge cells.
    /// </summary>
    private static bool Near(BrickCityPlan.Bounds b, int x, int z, int margin) =>
        x - OriginX >= b.MinX - margin && x - OriginX <= b.MaxX + margin &&
        z - OriginZ >= b.MinZ - margin && z - OriginZ <= b.MaxZ + margin;

    /// <summary>The boardwalk meadow beside the water.</summary>
    public static Vector3 Meadow => new(OriginX + 166.5f, GroundY, OriginZ - 24.5f);

    /// <summary>Distance from a world cell to the nearest built area.</summary>
    public static float DistanceWorld(int x, int z) =>
        DistanceLocal(x - OriginX, z - OriginZ);

    /// <summary>Distance from a local point to the nearest built area.</summary>
    public static float DistanceLocal(float lx, float lz) => DistanceLocal(lx, lz, Regions.Length);

    /// <summary>
    /// Distance to the nearest of Area and the first count regions; 0 anywhere inside one of them.
    /// </summary>
    private static float DistanceLocal(float lx, float lz, int count)
    {
        static float To(BrickCityPlan.Bounds b, float x, float z)
        {
            var dx = MathF.Max(MathF.Max(b.MinX - x, 0f), x - b.MaxX);
            var dz = MathF.Max(MathF.Max(b.MinZ - z, 0f), z - b.MaxZ);
            return MathF.Sqrt(dx * dx + dz * dz);
        }

        var best = To(Area, lx, lz);
        for (var i = 0; i < count; i++)
        {
            best = MathF.Min(best, To(Regions[i].Bounds, lx, lz));
        }
        return best;
    }

    /// <summary>The world position of a building; buildings without their own level stand on the ground.</summary>
    public static Vector3 WorldPosition(Building b) =>
        new(OriginX + b.X, b.Level != 0f ? b.Level : GroundY, OriginZ + b.Z);

    /// <summary>The south bank of the river at a local x.</summary>
    public static float Shore(float x) =>
        WestBay(BroadShore(x) + 1.2f * MathF.Sin(x * 0.19f + 0.4f), x);

    /// <summary>The north bank of the river at a local x.</summary>
    public static float NorthShore(float x) => WestBay(RiverNorth, x);

    /// <summary>
    /// West of local x = -50, both banks are pulled toward RiverMiddle along a quarter-circle
    /// curve, so the river closes off in a rounded bay.
    /// </summary>
    private static float WestBay(float bank, float x)
    {
        var into = MathF.Max(0f, -50f - x);
        if (into <= 0f)
        {
            return bank;
        }

        // Example: 11 blocks into the bay, t = 1 − sqrt(1 − 121/484) ≈ 0.13, a gentle pull. From
        // 22 blocks on, t is 1 and the bank sits exactly on RiverMiddle.
        var t = into >= 22f ? 1f : 1f - MathF.Sqrt(1f - into * into / 484f);
        return bank + (RiverMiddle - bank) * t;
    }

    /// <summary>
    /// Base line at z = 104 with two sine waves, so the broad shore stays between 97.5 and 110.5.
    /// </summary>
    private static float BroadShore(float x) =>
        104f + 4f * MathF.Sin(x * 0.031f + 0.6f) + 2.5f * MathF.Sin(x * 0.083f + 2.1f);

    /// <summary>Where the beach begins on the land side at a local x.</summary>
    public static float BeachTop(float x) =>
        MathF.Max(MathF.Max(BeachTopMin, BroadShore(x) - 30f - 5f * MathF.Sin(x * 0.021f + 1.7f)),
            BoulevardBeachTop(x));

    /// <summary>
    /// Height profile across the beach: 40 on land, then a curve from StrandGround + 6 at the beach
    /// top down to StrandGround at the water line, then the river bed.
    /// </summary>
    private static int BeachSlope(float x, float z)
    {
        var shore = Shore(x);
        var top = BeachTop(x);
        if (z < top)
        {
            return 40;
        }

        if (z < shore)
        {
            // Example: halfway down the beach, 0.5^2.2 ≈ 0.22, times 6 rounds to 1, so
            // StrandGround + 1.
            return StrandGround + (int)MathF.Round(6f * MathF.Pow(1f - (z - top) / (shore - top), 2.2f));
        }
        // Depth follows the distance to the nearer bank, dropping one level every 3.3 blocks from
        // 33 down to a floor of 30.
        return Math.Max(30, 33 - (int)(MathF.Min(z - shore, NorthShore(x) - z) / 3.3f));
    }

    /// <summary>
    /// Places a building so its water-side edge lies fromWater blocks from the shore. It also
    /// records a flat pad one block wider on each side, which GroundAt returns instead of the
    /// slope. The pad must be added before ground is queried there.
    /// </summary>
    private static Building OnBeach(string model, float x, float width, float depth, float fromWater)
    {
        var z = Shore(x) - fromWater - depth * 0.5f;
        // The pad's water edge is clamped to 0.5 blocks short of the shore, so it never reaches
        // into the river.
        var padEnd = MathF.Min(z + depth * 0.5f + 1f, Shore(x) - 0.5f);
        // The pad height is sampled at the more landward of the building centre and the point just
        // inside the pad's end, and never below StrandGround; the building stands one level above
        // it.
        var ground = Math.Max(StrandGround, BeachSlope(x, MathF.Min(z, padEnd - 1f)));
        BeachPads.Add((x - width * 0.5f - 1f, z - depth * 0.5f - 1f, x + width * 0.5f + 1f, padEnd, ground));
        return new Building(model, x, z, 2) { Level = ground + 1 };
    }

    /// <summary>The ground level at a local point inside the town area.</summary>
    public static int GroundAt(float x, float z)
    {
        // Checks run in priority order: the land south of the beach, then dock and road overrides,
        // then the beach and river, then the quay ramp and harbour, then the ramp up to the city
        // level.
        if (z < BeachTopMin)
        {
            return 40;
        }

        if (HarbourDockGround(x, z) is { } dock)
        {
            return dock;
        }

        if (HavenwegGround(x, z) is { } road)
        {
            return road;
        }

        var north = NorthShore(x);
        if (z < north)
        {
            // Flat pads from OnBeach take precedence over the natural slope; the first pad
            // containing the point wins.
            foreach (var (x0, z0, x1, z1, ground) in BeachPads)
            {
                if (x >= x0 && x < x1 && z >= z0 && z < z1)
                {
                    return ground;
                }
            }
            return BeachSlope(x, z);
        }

        if (z < north + 4f)
        {
            // A 4-block ramp north of the river rising 0.75 per block, reaching StrandGround + 3.
            return StrandGround + (int)MathF.Round((z - north) * 0.75f);
        }

        if (z < HarbourTo)
        {
            return 37;
        }

        if (z < CityFrom)
        {
            // Ramp from 37 to 40 over 10 blocks. Example: 5 blocks past HarbourTo gives round(1.5)
            // = 2, so 39.
            return 37 + (int)MathF.Round((z - HarbourTo) / 10f * 3f);
        }
        return 40;
    }

    /// <summary>The ground level of a world cell, inside the town area or any region.</summary>
    public static int GroundAtWorld(int x, int z)
    {
        // The town area takes precedence over any region it overlaps; only cells outside it
        // consult regions.
        if (!Area.Contains(x - OriginX, z - OriginZ))
        {
            var region = RegionAtWorld(x, z);
            if (region >= 0)
            {
                // These three regions have shaped ground computed per cell; every other region is
                // flat at its Ground value.
                if (region == ToverwereldRegion)
                {
                    return ToverwereldGround(x - OriginX + 0.5f, z - OriginZ + 0.5f);
                }

                if (region == WinterRegion)
                {
                    return WinterCellGround(x - OriginX, z - OriginZ);
                }

                if (region == StrandRegion)
                {
                    return StrandGroundAt(x - OriginX + 0.5f, z - OriginZ + 0.5f);
                }
                return Regions[region].Ground;
            }
        }
        return GroundAt(x - OriginX + 0.5f, z - OriginZ + 0.5f);
    }

    /// <summary>The colour of the region owning a world cell outside the town area, or 0.</summary>
    public static int RegionColourAtWorld(int x, int z)
    {
        if (Area.Contains(x - OriginX, z - OriginZ))
        {
            return 0;
        }

        var region = RegionAtWorld(x, z);
        return region >= 0 ? Regions[region].Colour : 0;
    }

    internal static int PublishedV7RegionColourAtWorld(int x, int z)
    {
        if (Area.Contains(x - OriginX, z - OriginZ))
        {
            return 0;
        }

        var region = RegionAtWorld(x, z, PublishedV7TerrainRegionCount);
        return region >= 0 ? Regions[region].Colour : 0;
    }

    /// <summary>Whether a world cell is on the town beach.</summary>
    public static bool BeachAtWorld(int x, int z)
    {
        if (!Area.Contains(x - OriginX, z - OriginZ))
        {
            return false;
        }

        var lx = x - OriginX + 0.5f;
        var lz = z - OriginZ + 0.5f;
        // The band runs from a wavy line just before the beach top, through the river, to 4 blocks
        // past the north bank, so it also covers the quay ramp.
        return lz >= BeachTop(lx) - 1.5f + 0.8f * MathF.Sin(lx * 0.7f) && lz < NorthShore(lx) + 4f;
    }

    /// <summary>
    /// River offset east of the town: 0 up to Area.MaxX, then smoothstep-faded over 140 blocks into
    /// two sine waves that together reach up to 38 blocks.
    /// </summary>
    private static float Meander(float x)
    {
        var beyond = x - Area.MaxX;
        if (beyond <= 0f)
        {
            return 0f;
        }

        var t = MathF.Min(1f, beyond / 140f);
        t = t * t * (3f - 2f * t);
        return t * (30f * MathF.Sin(beyond * 0.0105f) + 8f * MathF.Sin(beyond * 0.031f + 1f));
    }

    /// <summary>Signed distance to the countryside river and lake east of the town; negative under water.</summary>
    public static float CountryWaterDistance(float x, float z)
    {
        // West of the town edge there is no countryside water, so the distance is infinite rather
        // than a number.
        if (x < Area.MaxX)
        {
            return float.PositiveInfinity;
        }

        var river = float.PositiveInfinity;
        if (x <= LakeX)
        {
            var meander = Meander(x);
            var widen = 2.5f * MathF.Sin(x * 0.047f) * MathF.Min(1f, (x - Area.MaxX) / 60f);
            // Signed distance to a band: the larger of the two bank distances is negative only
            // between the banks. The widening fades in over 60 blocks and moves only the north
            // bank.
            river = MathF.Max(Shore(x) + meander - z, z - (RiverNorth + meander + widen));
        }

        var lakeZ = RiverMiddle + Meander(LakeX);
        var dx = x - LakeX;
        var dz = z - lakeZ;
        var angle = MathF.Atan2(dz, dx);
        // The lake is a circle with wavy edges from two angular sine terms. Taking the minimum
        // merges river and lake, so a point counts as under water if it lies in either.
        return MathF.Min(river, MathF.Sqrt(dx * dx + dz * dz) -
            (LakeRadius + 10f * MathF.Sin(3f * angle) + 6f * MathF.Sin(5f * angle + 1f)));
    }

    /// <summary>The ground level near the countryside water, or null when far from it.</summary>
    public static int? CountryRiverGround(float x, float z)
    {
        var distance = CountryWaterDistance(x, z);
        // The negated test also rejects infinity and NaN, so far or undefined points give null.
        if (!(distance < 300f))
        {
            return null;
        }

        if (distance < 0f)
        {
            return Math.Max(30, 33 - (int)(-distance / 3.3f));
        }

        if (distance < 28f)
        {
            return StrandGround + (int)MathF.Round(6f * MathF.Pow(distance / 28f, 2.2f));
        }
        // Inland the ground climbs 0.4 per block past 28. Example: at distance 78 it is 40 + 20 =
        // 60.
        return 40 + (int)((distance - 28f) * 0.4f);
    }

    /// <summary>Whether a world cell is on a countryside beach.</summary>
    public static bool CountryBeachAtWorld(int x, int z)
    {
        var lx = x - OriginX + 0.5f;
        var lz = z - OriginZ + 0.5f;
        if (lx < Area.MaxX)
        {
            return false;
        }

        var distance = CountryWaterDistance(lx, lz);
        // A shore band from 14 blocks out in the water to about 24 blocks inland, with the inland
        // edge wavering by up to 1.5.
        return distance > -14f && distance < 24f + 1.5f * MathF.Sin(lx * 0.7f + lz * 0.3f);
    }

    /// <summary>Whether a world cell is paved: the harbourside and the two town streets.</summary>
    public static bool PavedAtWorld(int x, int z)
    {
        if (!Area.Contains(x - OriginX, z - OriginZ))
        {
            return false;
        }

        var lx = x - OriginX + 0.5f;
        var lz = z - OriginZ + 0.5f;
        // Two six-wide streets, at local z 205–211 and 219–225, span x −64 to 300.
        return (lz >= NorthShore(lx) + 4f && lz < HarbourTo) ||
            (lx >= -64f && lx < 300f && ((lz >= 205f && lz < 211f) || (lz >= 219f && lz < 225f)));
    }

    /// <summary>Whether a world cell is on the park path.</summary>
    public static bool ParkPathAtWorld(int x, int z)
    {
        // Unlike the other cell tests, no Area check: only the fixed rectangle decides.
        var lx = x - OriginX + 0.5f;
        var lz = z - OriginZ + 0.5f;
        return lx >= 194f && lx < 300f && lz >= 3f && lz < 8.5f;
    }

    /// <summary>
    /// Appends fixed extra spots to the given ones; every spot is (x, z, flag).
    /// </summary>
    private static (float, float, int)[] WithGrove((float, float, int)[] spots)
    {
        var list = new List<(float, float, int)>(spots);
        for (var gx = 0; gx < 4; gx++)
        {
            for (var gz = 0; gz < 4; gz++)
            {
                // A deterministic hash per grid cell, so the jitter is the same on every run. Each
                // offset falls within ±2 blocks, and about one cell in four gets flag 1.
                var hash = unchecked((uint)(gx * 7919 + gz * 104729) * 2654435761u);
                var jitterX = (hash >> 8) % 400u / 100f - 2f;
                var jitterZ = (hash >> 18) % 400u / 100f - 2f;
                list.Add((288 + gx * 10 + jitterX, -98 + gz * 10 + jitterZ, (hash & 3u) == 0u ? 1 : 0));
            }
        }

        // Two columns at x 136 and 152, every 16 blocks. Spots between z −126 and −156 (z −130 and
        // −146) are skipped, leaving a gap.
        for (var z = -82f; z >= -214f; z -= 16f)
        {
            if (z < -126f && z > -156f)
            {
                continue;
            }

            list.Add((136f, z, 0));
            list.Add((152f, z, 0));
        }

        // Nine rows from −72 to −224, 19 blocks apart, at both x 75 and x 325.
        for (var z = -72f; z >= -224f; z -= 19f)
        {
            list.Add((75f, z, 0));
            list.Add((325f, z, 0));
        }

        for (var x = 176f; x <= 316f; x += 20f)
        {
            list.Add((x, -227f, 0));
        }

        // Four corner spots around the gap left in the x 136/152 columns, each with flag 1.
        foreach (var (x, z) in new[] { (130f, -133f), (158f, -133f), (130f, -149f), (158f, -149f) })
        {
            list.Add((x, z, 1));
        }
        return list.ToArray();
    }

    /// <summary>The ground of the footpath on a world cell, or 0 where there is none.</summary>
    public static int FootpathAtWorld(int x, int z)
    {
        if (!ContainsWorld(x, z))
        {
            return 0;
        }

        var lx = x - OriginX + 0.5f;
        var lz = z - OriginZ + 0.5f;
        // The first matching footpath wins. A NaN maxZ makes the path run to the beach top at that
        // x.
        foreach (var (minX, maxX, minZ, maxZ, ground) in Footpaths)
        {
            if (lx >= minX && lx < maxX && lz >= minZ &&
                lz < (float.IsNaN(maxZ) ? BeachTop(lx) : maxZ))
            {
                return ground;
            }
        }
        return 0;
    }

    /// <summary>Whether a cell is under the river. Only cells inside the town area count.</summary>
    public static bool InRiver(float x, float z) =>
        Area.Contains((int)MathF.Floor(x), (int)MathF.Floor(z)) && z >= Shore(x) && z < NorthShore(x);

    /// <summary>Where the player starts.</summary>
    public static Vector3 Spawn => new(OriginX + 58.5f, GroundY + 0.6f, OriginZ - 5.5f);
}
