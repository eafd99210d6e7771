using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Common.Browser;

/// <summary>
/// Captures the nearby lights reported by an Own-City parts arena into the shared
/// 10-float light buffer used by terrain, prims, avatars and editor meshes. A
/// weak edition budget returns a zero-length buffer, so the shader-side renderer
/// switches off exactly and allocates and enables no storage buffer.
/// </summary>
public static class BrowserCityLightCapture
{
    public const int MaximumGlows = 96;
    public const float GlowRange = 110;

    /// <summary>
    /// The streetlamps' and buildings' near-glow, derived from the terrain's
    /// measured daylight: zero by day, rising only once the luma drops well
    /// below 0.72 and reaching full brightness at 0.32 — deep night, never a
    /// brighter day.
    /// </summary>
    public static float GlowStrength(float daylight)
    {
        if (!float.IsFinite(daylight)) return 0;
        // Smoothstep over daylight 0.72..0.32: at 0.52, x = 0.5 and the strength is 0.5; at 0.32
        // or below it is 1. NaN or infinite daylight returns 0.
        var x = Math.Clamp((0.72f - daylight) / (0.72f - 0.32f), 0, 1);
        return x * x * (3 - 2 * x);
    }

    public static float[] CaptureGlows(
        Simulation sim, Vector3 originalEye, float daylight,
        Func<Vector3, Vector3>? transform = null)
    {
        var strength = GlowStrength(daylight);
        if (strength <= 0 ||
            sim.Edition != WorldEdition.Parts ||
            sim.World.PartsTerrainSource is not { } source) return [];
        // Lamps are capped at MaximumGlows by this stack buffer. Fires are counted separately
        // within 220 units, a wider radius than GlowRange.
        Span<(Vector3 Position, float Half)> buffer = stackalloc (Vector3, float)[MaximumGlows];
        var count = source.CollectLampGlows(originalEye, GlowRange, buffer);
        var lights = sim.World.RealTownFires;
        var fireCount = 0;
        for (var i = 0; i < lights.Count; i++)
            if (Vector3.Distance(lights[i].Position, originalEye) < 220) fireCount++;
        if (count + fireCount == 0) return [];
        // Each light takes 10 floats: position, radius, RGB, then facing. Lamps fill slots
        // 0..count-1 and fires come after them, which is why fireIndex starts at count * 10.
        var glows = new float[(count + fireCount) * 10];
        var glassColour = BrickCityLight.DynamicColour;
        var fireIndex = count * 10;
        for (var i = 0; i < lights.Count; i++)
        {
            var fire = lights[i];
            if (Vector3.Distance(fire.Position, originalEye) >= 220) continue;
            var original = fire.Position + new Vector3(0, 1.2f, 0);
            var translated = transform?.Invoke(original) ?? original;
            glows[fireIndex] = translated.X;
            glows[fireIndex + 1] = translated.Y;
            glows[fireIndex + 2] = translated.Z;
            // A fire's radius grows with Heat, for example Heat 1 gives 5. Slots 7..9 are left at
            // zero, so fires have no facing.
            glows[fireIndex + 3] = 2.5f + 2.5f * fire.Heat;
            glows[fireIndex + 4] = 1.0f * strength;
            glows[fireIndex + 5] = 0.42f * strength;
            glows[fireIndex + 6] = 0.08f * strength;
            fireIndex += 10;
        }
        for (var i = 0; i < count; i++)
        {
            var (centre, half) = buffer[i];
            // Both the lamp and its visible road fixture translate through the
            // same round-world map.
            var point = transform?.Invoke(centre) ?? centre;
            // The facing is the transformed drop of half below the centre. With half <= 0 it stays
            // zero.
            var shifted = half > 0 ? centre - new Vector3(0, half, 0) : centre;
            var endPoint = transform?.Invoke(shifted) ?? shifted;
            var glassFacing = half > 0
                ? endPoint - point
                : Vector3.Zero;
            var offset = i * 10;
            glows[offset] = point.X;
            glows[offset + 1] = point.Y;
            glows[offset + 2] = point.Z;
            glows[offset + 3] = 1.7f;
            glows[offset + 4] = glassColour.X * strength;
            glows[offset + 5] = glassColour.Y * strength;
            glows[offset + 6] = glassColour.Z * strength;
            glows[offset + 7] = glassFacing.X;
            glows[offset + 8] = glassFacing.Y;
            glows[offset + 9] = glassFacing.Z;
        }
        return glows;
    }

    public static float[] Capture(
        Simulation sim, Vector3 originalEye, float daylight, int quality, bool enabled,
        Func<Vector3, Vector3>? transform = null)
    {
        if (sim.Edition != WorldEdition.Parts ||
            sim.World.PartsTerrainSource is not { } source ||
            BrickCityLight.DynamicBudget(quality, enabled) == 0) return [];
        // At most 8 dynamic lights fit in this buffer, and each one packs 8 floats: position,
        // radius 12, RGB and intensity.
        Span<BrickCityLight> buffer = stackalloc BrickCityLight[BrickCityLight.DynamicMaximum];
        var count = source.CollectDynamicCityLights(originalEye, buffer, quality, enabled);
        if (count == 0) return [];
        var intensity = BrickCityLight.DynamicIntensity(daylight);
        if (intensity <= 0) return [];
        var glows = new float[count * 8];
        var colour = BrickCityLight.DynamicColour;
        for (var i = 0; i < count; i++)
        {
            var p = transform is null ? buffer[i].Position : transform(buffer[i].Position);
            var offset = i * 8;
            glows[offset] = p.X;
            glows[offset + 1] = p.Y;
            glows[offset + 2] = p.Z;
            glows[offset + 3] = BrickCityLight.DynamicRadius;
            glows[offset + 4] = colour.X;
            glows[offset + 5] = colour.Y;
            glows[offset + 6] = colour.Z;
            glows[offset + 7] = intensity;
        }
        return glows;
    }
}
