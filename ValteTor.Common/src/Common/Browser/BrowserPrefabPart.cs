/*
 * Immutable record placing one coloured part by stud, plate and quarter-turn values.
 */
namespace ValteTor.Common.Browser;

public sealed record BrowserPrefabPart(
    string PartId,
    int Colour,
    int StudX,
    int PlateY,
    int StudZ,
    int QuarterTurns,
    byte SubPlateY,
    float[] Position);
