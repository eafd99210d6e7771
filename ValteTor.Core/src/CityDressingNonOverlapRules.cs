/*
 * Immutable records for city dressing data: terrain cells grouped into patches, placed props and
 * landmarks, and expected props in stud and plate coordinates.
 */
namespace ValteTor.Core;

public sealed record CityDressingCell(int X, int Z, int Height, CityGround Ground, int Water);
/// <summary>
/// Cells is an array, so this record's generated equality compares it by reference, not element by
/// element.
/// </summary>
public sealed record CityDressingPatch(string Id, CityDressingCell[] Cells);
public sealed record CityDressingProp(string Kind, int X, int Z, int Variant, int Turns);
public sealed record CityDressingLandmark(string Model, int X, int Z, int Turns);
public sealed record CityDressingExpectedProp(int Id, string Kind, int Variant, int StudX, int PlateY, int StudZ, int Turns);
