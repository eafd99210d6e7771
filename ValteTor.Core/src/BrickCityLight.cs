/*
 * Holds a brick-city light point and its lighting math: static lights fade over a fixed radius,
 * and dynamic lights get a quality-based budget and a daylight-driven intensity.
 */
using System;
using System.Numerics;

namespace ValteTor.Core;

public readonly record struct BrickCityLight(long PartId, Vector3 Position)
{
    public const int MaximumPerRegion = 32;
    public const float Radius = 8f;
    public const int DynamicMaximum = 8;
    public const float DynamicRadius = 12f;
    public const float DynamicSelectionDistance = 28f;

    public static int DynamicBudget(int quality, bool enabled)
    {
        if (!enabled || quality <= 0)
            return 0;
        // Quality 1 gives 4 dynamic lights; 2 or more gives 8.
        return quality == 1 ? 4 : DynamicMaximum;
    }

    public static float DynamicIntensity(float daylight)
    {
        if (!float.IsFinite(daylight))
            return 0f;
        // Smoothstep over daylight from 0.9 down to 0.3: 0.9 or more gives 0.12, and 0.3 or less
        // gives 2.12.
        float t = Math.Clamp((0.9f - daylight) / 0.6f, 0f, 1f);
        return 0.12f + 2f * t * t * (3f - 2f * t);
    }

    public float Contribution(Vector3 receiver)
    {
        float distanceSquared = Vector3.DistanceSquared(Position, receiver);
        if (distanceSquared >= Radius * Radius)
            return 0f;
        float falloff = 1f - distanceSquared / (Radius * Radius);
        // Squared falloff snapped to eighths: at distance 2, 1-4/64=0.9375, squared times 8 is
        // about 7.03, giving 7/8.
        return MathF.Round(falloff * falloff * 8f) / 8f;
    }

    public static readonly Vector3 DynamicColour = new(1f, 0.67f, 0.32f);
}
