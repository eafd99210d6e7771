namespace ValteTor.Core;

/// <summary>
/// Outcome of applying the terrain recipe.
/// </summary>
public sealed record CityTerrainFeatureReport(
    bool Ok,
    bool Changed,
    bool AlreadyApplied,
    string Message,
    int Features = 0,
    int Regions = 0,
    int ProtectedRegions = 0
);
