/*
 * Carries one ray test result: whether it hit, the part's id, the contact point, the surface
 * normal and the distance.
 */
using System.Numerics;

namespace ValteTor.Core;

public readonly record struct BrickPartRayHit(
    bool Hit,
    long PartId,
    Vector3 Point,
    Vector3 Normal,
    float Distance);
