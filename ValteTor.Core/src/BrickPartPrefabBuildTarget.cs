using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// Core-owned placement target for brick part prefab authoring checks.
/// </summary>
public readonly record struct BrickPartPrefabBuildTarget(
    bool Valid,
    Vector3 Position,
    string Reason,
    int StudX,
    int PlateY,
    int StudZ,
    byte SubPlateY,
    int QuarterTurns,
    Vector3 Min,
    Vector3 Max,
    long HitPartId);
