/*
 * Holds a square city layout centred on world coordinate 8192, with lots and straight streets
 * stored as offsets from that centre. Layout version numbers choose the spawn point and lot list,
 * and newer versions defer to other plan classes. World-coordinate queries subtract Centre before
 * testing bounds or streets. LotBounds turns a lot into an axis-aligned footprint by rotating a
 * per-id corner box by the lot's quarter turns.
 */
using System.Numerics;

namespace ValteTor.Core;

public static class BrickCityPlan
{
    public const int OwnCityLayoutVersion = 0;
    public const int LegacyLayoutVersion = 1;
    public const int CityLayoutVersion = 2;
    public const int RichCityLayoutVersion = 3;
    public const int SpectacleLayoutVersion = 4;
    public const int IconicLayoutVersion = 5;
    public const int RecentLayoutVersion = 6;
    public const int QualityLayoutVersion = 7;
    public const int CompactLayoutVersion = 8;
    public const int DetailLayoutVersion = 9;
    /// <summary>
    /// IsValidLayout's upper bound is DetailLayoutVersion rather than this constant, so a new
    /// version must update both.
    /// </summary>
    public const int CurrentLayoutVersion = DetailLayoutVersion;
    /// <summary>
    /// With HalfExtent 238, CityBounds spans -238 to 238 inclusive, 477 cells per side.
    /// </summary>
    public const int Centre = 8192, GroundLevel = 40, RoadWidth = 12, PavementWidth = 4, HalfExtent = 238;
    public static bool IsValidLayout(int version) => version is >= OwnCityLayoutVersion and <= DetailLayoutVersion;

    /// Every layout except the historical own-city layout has a connected road
    /// network.
    public static bool IsNetworkLayout(int version) => version != OwnCityLayoutVersion && IsValidLayout(version);

    public static Bounds CityBounds => new(-HalfExtent, -HalfExtent, HalfExtent, HalfExtent);
    public static Bounds CentralBounds => new(-140, -136, 148, 136);
    public static Bounds Plaza => new(-40, 10, -4, 52);
    public static Vector3 CentralSpawn => new(8183.5f, 41.2f, 8216.5f);
    /// <summary>
    /// Thresholds are tested from newest down, so each version takes the spawn of the highest
    /// threshold it reaches. Version 5 passes the Spectacle test (4) and uses
    /// BrickSpectacleBuildingPlan, versions 0 to 3 fall through to CentralSpawn, and any value
    /// above 9 gets BrickRealTownPlan.Spawn.
    /// </summary>
    public static Vector3 SpawnForLayout(int version) => version >= DetailLayoutVersion ? BrickRealTownPlan.Spawn : version >= CompactLayoutVersion ? BrickCompactCityPlan.CentralSpawn : version >= QualityLayoutVersion ? BrickQualityCityPlan.CentralSpawn : version >= RecentLayoutVersion ? BrickRecentSetPlan.CentralSpawn : version >= SpectacleLayoutVersion ? BrickSpectacleBuildingPlan.CentralSpawn : CentralSpawn;
    public static IReadOnlyList<Lot> LotsForLayout(int version) => version >= CompactLayoutVersion ? BrickCompactCityPlan.ActivityLots : Lots;
    /// <summary>
    /// First throws when no lot in the chosen list has the id.
    /// </summary>
    public static Lot Find(string id, int layout) => LotsForLayout(layout).First(lot => lot.Id == id);
    /// <summary>
    /// Searches only this class's Lots, whatever layout is active.
    /// </summary>
    public static Lot Find(string id) => Lots.First(lot => lot.Id == id);
    /// <summary>
    /// Non-throwing counterpart of Find(string), over the same list; a miss leaves lot as default.
    /// </summary>
    public static bool TryFind(string id, out Lot lot)
    { foreach (var item in Lots) if (item.Id == id) { lot = item; return true; } lot = default; return false; }
    public static bool ContainsWorld(int x, int z) => CityBounds.Contains(x - Centre, z - Centre);
    /// <summary>
    /// The margin widens each street both across and along its length.
    /// </summary>
    public static bool IsRoadWorld(int x, int z, int margin = 0)
    { int dx = x - Centre, dz = z - Centre; return Streets.Any(street => street.Contains(dx, dz, margin)); }

    public static Bounds LotBounds(Lot lot)
    {
        (int, int) limits = lot.Id switch { "brickrace" => (34, 29), "brickski" => (25, 27), "brickbowling" => (22, 23), "brickarchery" => (24, 21), "brickpark" => (24, 25), "brickairport" => (26, 23), _ => (22, 23) };
        var (a, b) = limits;
        // Falls back to a front depth of 19 when no set matches the id.
        int front = BrickWorldSets.Find(lot.Id)?.Front ?? 19;
        int minX = int.MaxValue, minZ = int.MaxValue, maxX = int.MinValue, maxZ = int.MinValue;
        // The box reaches from -a to a+2 in x and from -b to max(b+2, front+2) in z, so it can
        // stretch further toward the front. For brickhome at (-112, -105) with no turns and front
        // 19, this gives x -134 to -88 and z -128 to -80.
        foreach (var p in new[] { (-a, -b), (a + 2, -b), (-a, Math.Max(b + 2, front + 2)), (a + 2, Math.Max(b + 2, front + 2)) })
        {
            // Masking with 3 maps any turn count, negatives included, into 0..3; one turn sends
            // (x, z) to (-z, x).
            var (dx, dz) = (lot.QuarterTurns & 3) switch { 1 => (-p.Item2, p.Item1), 2 => (-p.Item1, -p.Item2), 3 => (p.Item2, -p.Item1), _ => (p.Item1, p.Item2) };
            // Taking min and max of the rotated corners keeps the result axis-aligned after any
            // turn.
            minX = Math.Min(minX, lot.X + dx); maxX = Math.Max(maxX, lot.X + dx); minZ = Math.Min(minZ, lot.Z + dz); maxZ = Math.Max(maxZ, lot.Z + dz);
        }
        return new(minX, minZ, maxX, maxZ);
    }

    /// <summary>
    /// Inner rows sit at z -105, -35, 35 and 105; the remaining lots ring the edge at ±200.
    /// </summary>
    public static IReadOnlyList<Lot> Lots { get; } =
    [
        new("brickhome", -112, -105, 0, "Woonbuurt"), new("friendslibrary", -60, -105, 0, "Cultuurstraat"), new("friendshotel", 16, -105, 0, "Cultuurstraat"), new("friendscinema", 68, -105, 0, "Cultuurstraat"), new("friendsmusic", 120, -105, 0, "Cultuurstraat"),
        new("brickfire", -112, -35, 2, "Winkelstraat"), new("brickpolice", -60, -35, 2, "Winkelstraat"), new("brickshops", 16, -35, 2, "Winkelstraat"), new("friendscafe", 68, -35, 2, "Winkelstraat"), new("friendsbakery", 120, -35, 2, "Winkelstraat"),
        new("friendsworkshop", -112, 35, 0, "Groene buurt"), new("friendsvet", -60, 35, 0, "Groene buurt"), new("friendsanimals", 16, 35, 0, "Groene buurt"), new("friendsmarket", 68, 35, 0, "Groene buurt"), new("friendsgarden", 120, 35, 0, "Groene buurt"),
        new("brickbowling", -112, 105, 2, "Speelstraat"), new("brickarchery", -60, 105, 2, "Speelstraat"), new("brickice", 16, 105, 2, "Speelstraat"), new("brickdisco", 68, 105, 2, "Speelstraat"), new("bricktrain", 120, 105, 2, "Speelstraat"),
        new("brickski", -112, -200, 0, "Noordrand"), new("brickairport", 0, -200, 0, "Noordrand"), new("brickspace", 112, -200, 0, "Noordrand"), new("brickpark", 200, -104, 1, "Avonturenrand"), new("brickrace", 200, 0, 1, "Avonturenrand"), new("friendspool", 200, 104, 1, "Avonturenrand"),
        new("friendsbeach", 112, 200, 2, "Waterkant"), new("friendsmarina", 0, 200, 2, "Waterkant"), new("friendscamp", -112, 200, 2, "Waterkant"), new("brickheli", -200, 0, 3, "Vervoersrand")
    ];

    /// <summary>
    /// AlongX means the street runs along x and Axis is its z position. The streets at ±164 reach
    /// 226, further than the inner ones.
    /// </summary>
    public static IReadOnlyList<Street> Streets { get; } =
    [
        new(true, -164, -226, 226), new(true, -73, -164, 164), new(true, 67, -164, 164), new(true, 164, -226, 226),
        new(false, -164, -226, 226), new(false, -22, -164, 164), new(false, 164, -226, 226)
    ];

    public readonly record struct Bounds(int MinX, int MinZ, int MaxX, int MaxZ)
    {
        /// <summary>
        /// Both edges are inclusive.
        /// </summary>
        public bool Contains(int x, int z) => x >= MinX && x <= MaxX && z >= MinZ && z <= MaxZ;
        public bool Overlaps(Bounds other) => MinX <= other.MaxX && MaxX >= other.MinX && MinZ <= other.MaxZ && MaxZ >= other.MinZ;
    }
    public readonly record struct Lot(string Id, int X, int Z, int QuarterTurns, string District)
    {
        /// <summary>
        /// Lot offsets become world positions at ground level 40.
        /// </summary>
        public Vector3 WorldOrigin => new(Centre + X, GroundLevel, Centre + Z);
    }
    public readonly record struct Street(bool AlongX, int Axis, int Start, int End)
    {
        public bool Contains(int x, int z, int margin = 0)
        {
            int across = AlongX ? z : x, along = AlongX ? x : z;
            // RoadWidth / 2 is 6, so with no margin a road covers 13 cells across. For the street
            // at z -73, z -67 counts as road and z -66 does not.
            return Math.Abs(across - Axis) <= RoadWidth / 2 + margin && along >= Start - margin && along <= End + margin;
        }
    }
}
