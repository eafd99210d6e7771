/*
 * Readonly record struct, so copies are independent and equality compares all four floats.
 */
namespace ValteTor.Core;

public readonly record struct CityVolcanoFeature(float X, float Z, float Radius, float CraterRadius);
