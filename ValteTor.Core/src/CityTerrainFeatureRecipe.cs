/*
 * Record equality compares the Features array by reference, not by element contents.
 */
namespace ValteTor.Core;

public sealed record CityTerrainFeatureRecipe(string Key, CityTerrainFeature[] Features);
