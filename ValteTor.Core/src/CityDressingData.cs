/*
 * Immutable records describe a keyed city dressing recipe and its parts, along with expected
 * roads, prop replacements and skipped entries with their reasons.
 */
namespace ValteTor.Core;

/// <summary>
/// The four trailing arrays are null, not empty, when omitted, so readers must check for null.
/// </summary>
public sealed record CityDressingRecipe(string Key, CityDressingPatch[] Patches, CityDressingProp[] Props, CityDressingLandmark[] Landmarks, CityDressingReplacement[]? Replacements = null, CityDressingExpectedRoad[]? StreetRoads = null, CityDressingLandmark[]? Buildings = null, CityDressingVergeProp[]? Verge = null);
public sealed record CityDressingReplacement(CityDressingExpectedProp Expected, int RoadId, string Kind, int Variant);
public sealed record CityDressingExpectedRoad(int Id, string Kind, string Shape, int X0, int Z0, int X1, int Z1, int BendX, int BendZ, bool Green);
public sealed record CityDressingSkip(string Id, string Reason);
