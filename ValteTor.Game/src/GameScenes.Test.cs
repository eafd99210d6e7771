/*
 * Immutable records describing trailer camera shots: each shot pairs a start and end pose over a
 * number of seconds, optionally with a street plan.
 */
using System.Numerics;

namespace ValteTor.Game;

internal sealed record NativeTrailerPose(float X, float Z, float Zoom, float Yaw,
    float Tilt, float Lens, float Depth = 0f, Vector2? FocusPoint = null);

/// <summary>
/// EyeHeight and AnimationTime default to NaN, not zero; Street stays null unless supplied.
/// </summary>
internal sealed record NativeTrailerShot(string Name, float Seconds,
    NativeTrailerPose From, NativeTrailerPose To, bool Farm = false, bool Church = false,
    float EyeHeight = float.NaN, float AnimationTime = float.NaN,
    bool Linear = false, NativeStreetPlan Street = null, float AnimationOffset = 0.0f);

/// <summary>
/// Position, yaw and pitch each come as start and End pairs.
/// </summary>
internal sealed record NativeStreetPlan(
    Vector3 Feet, Vector3 EndFeet, float Yaw, float EndYaw,
    float Pitch, float EndPitch, float RiseAt, float LateTilt, float ApproachPitch,
    bool Linear);
