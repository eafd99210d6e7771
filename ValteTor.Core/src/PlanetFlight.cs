using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// One frame's flight controls: the throttle, the brake and the three
/// turning axes.
/// </summary>
public readonly record struct PlanetFlightInput(
    float Throttle, bool Brake,
    float Pitch, float Yaw, float Roll = 0f);

/// <summary>
/// A planet flight, frozen: where, how fast, which way up, whether landed and
/// on which body, and the game's clock at the moment of capture.
/// </summary>
public readonly record struct PlanetFlightSnapshot(
    PlanetVector Position, PlanetVector Velocity, Quaternion Orientation,
    bool Landed, SpaceBody LandedBody, double Time);
