/*
 * Immutable value grouping min and max vectors, a tile and a light value; as a record struct,
 * instances with equal fields compare equal.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

public readonly record struct CircuitDeviceVisualBox(
    Vector3 Min,
    Vector3 Max,
    Tile Tile,
    float LocalLight);
