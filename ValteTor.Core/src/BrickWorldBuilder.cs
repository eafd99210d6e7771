using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// A selected LEGO part with its colour, rotation and stud/plate footprint.
/// </summary>
public readonly record struct BrickPartSelection(
    string PartId, int Colour, int QuarterTurns, string Name, int WidthStuds,
    int DepthStuds, int HeightPlates);

/// <summary>A validated part target.</summary>
public readonly record struct BrickPartBuildTarget(
    bool Valid, Vector3 Position, string Reason,
    int StudX, int PlateY, int StudZ, byte SubPlateY,
    int QuarterTurns = 0, long HitPartId = 0);
