using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValteTor.Core;

/// <summary>A region of a building in the authored skyline.</summary>
public sealed record BrickAuthoredSkylineRegion(int X, int Z, Vector3 Min, Vector3 Max);

/// <summary>A building in the authored skyline, made up of regions.</summary>
public sealed record BrickAuthoredSkylineBuilding(
    string Id,
    string Name,
    Vector3 Min,
    Vector3 Max,
    IReadOnlyList<BrickAuthoredSkylineRegion> Regions);
