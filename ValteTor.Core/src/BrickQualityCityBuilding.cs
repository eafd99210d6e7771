/*
 * Describes one city building's grid position, rotation, size and look. It maps points in the
 * building's own coordinates into world space around the city centre and ground level, and derives
 * an entrance point and a padded footprint from that.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed record BrickQualityCityBuilding(
    string Id,
    string Name,
    int SetNumber,
    int X,
    int Z,
    int QuarterTurns,
    int Width,
    int Depth,
    int Storeys,
    int Colour,
    int Style,
    double BaseLift,
    string SourceUrl,
    string Description)
{
    public Vector3 ToWorld(float x, float y, float z)
    {
        // Subtracting half a cell before rotating and adding it back after makes the building turn
        // about its cell's centre.
        var local = new Vector3(x - .5f, y, z - .5f);
        return BrickPartPlacement.Rotate(local, QuarterTurns) +
            new Vector3(BrickCityPlan.Centre + X + .5f, BrickCityPlan.GroundLevel + (float)BaseLift, BrickCityPlan.Centre + Z + .5f);
    }

    public Vector3 Entrance =>
        ToWorld(0, 1.3f, Depth * .5f + 2);

    /// <summary>
    /// Integer halving pads by five: Width 7 spans X-8 to X+8.
    /// </summary>
    public BrickCityPlan.Bounds RelativeBounds =>
        new(
            X - Width / 2 - 5,
            Z - Depth / 2 - 5,
            X + Width / 2 + 5,
            Z + Depth / 2 + 5);
}
