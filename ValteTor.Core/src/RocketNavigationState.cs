/*
 * Immutable snapshot of a rocket's aim at a target, its altitude, vertical speed and landing
 * status.
 */
using System.Numerics;
namespace ValteTor.Core;

public readonly record struct RocketNavigationState(bool HasTarget, Vector3 Target, float Distance, float Bearing, float HeadingError, float PitchError, float Alignment, float SurfaceAltitude, float VerticalSpeed, bool Landed, string Phase);
