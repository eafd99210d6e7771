/*
 * Immutable records for city editing: placement previews with validity and bounds, selections, and
 * building model swaps grouped into keyed recipes, plus a report of the swap outcome and count.
 */
using System.Numerics;

namespace ValteTor.Core;

public readonly record struct CityGhost(
    string Kind,
    string Model,
    bool Valid,
    string Reason,
    int Turns,
    Vector3 Position,
    Vector3 Min,
    Vector3 Max)
{
}

public readonly record struct CitySelection(
    string Kind,
    int Id,
    string Model,
    string Name)
{
}

public sealed record CityBuildingSwapExpected(
    int Slot,
    string Model,
    float X,
    float Y,
    float Z,
    int Turns)
{
    /// <summary>
    /// Offsets X and Z by 8192 while Y passes through, so X=10, Y=2, Z=-5 yields (8202, 2, 8187).
    /// </summary>
    public Vector3 Position => new(
        8192f + X,
        Y,
        8192f + Z);
}

public sealed record CityBuildingSwap(CityBuildingSwapExpected Expected, string Model)
{
}

public sealed record CityBuildingSwapRecipe(
    string Key,
    CityBuildingSwap[] Swaps,
    string? WorldToken = null)
{
}

public sealed record CityBuildingSwapReport(
    bool Ok,
    bool Changed,
    bool AlreadyApplied,
    string Message,
    int Swaps = 0)
{
}
