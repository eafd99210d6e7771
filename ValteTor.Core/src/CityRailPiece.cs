using System.Numerics;

namespace ValteTor.Core;

// One stretch of track: its ends, origin, yaw and length.
public readonly record struct CityRailPiece(byte Kind, int Heading, Vector2 A, Vector2 B,
    Vector2 Origin, float Yaw, float Length);
