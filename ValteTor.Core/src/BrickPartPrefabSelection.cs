namespace ValteTor.Core;

/// <summary>
/// One authored part prefab variant that can satisfy a requested brick shape.
/// </summary>
public readonly record struct BrickPartPrefabSelection(
    string Id,
    string Name,
    int QuarterTurns,
    int WidthStuds,
    int DepthStuds,
    int HeightPlates,
    int PartCount);
