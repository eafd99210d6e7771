/*
 * Immutable record holding one terrain feature's id, integer position, shape values and seed.
 */
namespace ValteTor.Core;

public sealed record CityTerrainFeature(string Id, string Kind, int X, int Z, double Reach, double HalfWidth,
                                        double Rise, double Yaw, int Seed, double Roughness);
