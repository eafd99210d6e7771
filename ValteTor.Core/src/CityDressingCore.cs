/*
 * Immutable records describing a keyed batch of landscape operations and the props placed
 * alongside them.
 */
namespace ValteTor.Core;

public sealed record CityDressingVergeProp(string Kind, float X, float Z,
    int Variant, int Turns);

/// <summary>
/// Amount defaults to zero and Ground to grass when a caller omits them.
/// </summary>
public sealed record CityLandscapeOp(string Op, float X, float Z, float Radius,
    float Amount = 0f, CityGround Ground = CityGround.Grass);

public sealed record CityLandscapeOpsProp(string Kind, float X, float Z,
    int Variant, int Turns);

public sealed record CityLandscapeOpsRequest(string Key, CityLandscapeOp[] Ops,
    CityLandscapeOpsProp[] Props);
