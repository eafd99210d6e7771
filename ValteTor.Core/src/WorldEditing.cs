/*
 * Immutable records describing a keyed city road edit: expected-to-desired road pairs, an optional
 * support placement, and a result report.
 */
namespace ValteTor.Core;

public sealed record CityRoadReplacement(CityRoad Expected, CityRoad Desired);

public sealed record CityRoadEditSupport(
    string Model,
    float X,
    float Y,
    float Z,
    int Turns);

/// <summary>
/// Support and WorldToken default to null, so a recipe may omit both.
/// </summary>
public sealed record CityRoadEditRecipe(
    string Key,
    CityRoadReplacement[] Roads,
    CityRoadEditSupport? Support = null,
    string? WorldToken = null);

public sealed record CityRoadEditReport(
    bool Ok,
    bool Changed,
    bool AlreadyApplied,
    string? Message,
    int Roads = 0);
