/*
 * Describes the playable space bodies and the square ground regions tied to them. SpaceRegion
 * derives 2048-unit-wide bounds around a center from SpaceWorlds.RegionHalfSize. SpaceWorlds lists
 * the bodies in a fixed order, validates them, names them in Dutch and gives per-body gravity and
 * destination flags.
 */
using System.Numerics;

namespace ValteTor.Core;

public readonly record struct SpaceRegion(SpaceBody Body, int CenterX, int CenterZ)
{
    public int MinX => CenterX - SpaceWorlds.RegionHalfSize;
    public int MinZ => CenterZ - SpaceWorlds.RegionHalfSize;
    public int MaxX => CenterX + SpaceWorlds.RegionHalfSize;
    public int MaxZ => CenterZ + SpaceWorlds.RegionHalfSize;

    /// <summary>
    /// Bounds are half-open: with CenterX 0, x runs from -1024 inclusive to 1024 exclusive, so two
    /// adjacent regions never both claim a border cell.
    /// </summary>
    public bool Contains(int x, int z) => x >= MinX && x < MaxX && z >= MinZ && z < MaxZ;

    /// <summary>
    /// NaN and infinities are rejected explicitly before the same half-open test.
    /// </summary>
    public bool Contains(float x, float z) =>
        float.IsFinite(x) && float.IsFinite(z) && x >= MinX && x < MaxX && z >= MinZ && z < MaxZ;

    /// <summary>
    /// Strict comparisons mean regions that only share an edge, such as centers 0 and 2048, do not
    /// count as overlapping.
    /// </summary>
    public bool Overlaps(SpaceRegion other) =>
        MinX < other.MaxX && MaxX > other.MinX && MinZ < other.MaxZ && MaxZ > other.MinZ;
}

public readonly record struct WorldAttractionSite(
    string Id,
    string Name,
    Vector3 Position,
    int X,
    int BaseY,
    int Z,
    int QuarterTurns = 0);

public static class SpaceWorlds
{
    public const int RegionHalfSize = 1024;
    public const int LandingClearRadius = 20;
    public const int BodyCount = 10;

    public static IReadOnlyList<SpaceBody> AllBodies { get; } =
        Array.AsReadOnly(new[]
        {
            SpaceBody.Earth, SpaceBody.Moon, SpaceBody.Mars, SpaceBody.Mercury, SpaceBody.Venus,
            SpaceBody.Jupiter, SpaceBody.Saturn, SpaceBody.Uranus, SpaceBody.Neptune, SpaceBody.DigPlanet
        });

    /// <summary>
    /// Range check on the enum's numeric values, so an integer cast to SpaceBody that lies outside
    /// Earth..DigPlanet fails.
    /// </summary>
    public static bool IsBodyValid(SpaceBody body) => body >= SpaceBody.Earth && body <= SpaceBody.DigPlanet;

    public static string Name(SpaceBody body) => body switch
    {
        SpaceBody.Moon => "Maan",
        SpaceBody.Mars => "Mars",
        SpaceBody.Earth => "Aarde",
        SpaceBody.Mercury => "Mercurius",
        SpaceBody.Venus => "Venus",
        SpaceBody.Jupiter => "Jupiter",
        SpaceBody.Saturn => "Saturnus",
        SpaceBody.Uranus => "Uranus",
        SpaceBody.Neptune => "Neptunus",
        SpaceBody.DigPlanet => "Graafplaneet",
        _ => throw new ArgumentOutOfRangeException(nameof(body))
    };

    // De maan valt duidelijk trager, Mars iets minder dan Aarde.
    public static float GravityScale(SpaceBody body) => body switch
    {
        SpaceBody.Moon => 0.24f,
        SpaceBody.Mars => 0.45f,
        _ => 1f
    };

    public static bool IsDestination(SpaceBody body) =>
        body is SpaceBody.Moon or SpaceBody.Mars;
}
