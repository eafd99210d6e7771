/*
 * Immutable positional records carry city data for a browser view: the brush, the current
 * selection, fine and coarse water maps, and counts with their limits.
 */
namespace ValteTor.Common.Browser;

/// <summary>
/// Record equality compares Position by array reference, not by its contents.
/// </summary>
public sealed record BrowserCityBrush(float[] Position, float Radius, bool Valid, int Height = 0);
public sealed record BrowserCitySelection(string? Kind, int Id, string? Model, string? Name);
public sealed record BrowserCityWaterMap(
    int Id,
    float X,
    float Z,
    int Cell,
    int Side,
    float[]? Levels,
    string? Cells);
public sealed record BrowserCityWater(
    BrowserCityWaterMap Fine,
    BrowserCityWaterMap Coarse,
    int[]? Tiles,
    int[]? ReliefTiles,
    float[]? Boats);
/// <summary>
/// The bridge, rail and train counts default to zero when they are left out.
/// </summary>
public sealed record BrowserCityStats(
    int Buildings,
    int MaxBuildings,
    int Props,
    int MaxProps,
    int Regions,
    int MaxRegions,
    long Bytes,
    int Bridges = 0,
    int BridgeParts = 0,
    int RailLines = 0,
    int RailPieces = 0,
    int Trains = 0);
