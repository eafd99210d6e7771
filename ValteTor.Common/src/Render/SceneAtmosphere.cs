namespace ValteTor.Render;

using System;
using System.Numerics;
using ValteTor.Core;

/// <summary>
/// Bundled atmospheric state: the sky color, the distance-fog tint, the "world
/// light" level, the sun/moon directions and the day/night/space/submerged factors.
/// Holding them in one struct saves the per-frame effect sweep from threading them
/// through as separate params.
/// </summary>
public readonly record struct SceneAtmosphere(
    Vector3 SkyColor, Vector3 FogColor, float WorldLight,
    Vector3 SunDirection, Vector3 MoonDirection,
    float DayLight, float Night, float Space, bool Submerged)
{
    /// <summary>0..1 rain/snow wetness, captured once per frame so every effect that
    /// modulates on it sees the same value.</summary>
    public float Overcast { get; init; }

    /// <summary>0..1 rain/snow strength. Only the Parts edition has weather; while it rains
    /// or snows this is the weather strength, otherwise (and in every other edition) 0.</summary>
    public static float Wetness(Simulation sim)
    {
        // Every edition other than Parts yields 0, which leaves the fog multiplier at exactly 1 and
        // Overcast at 0.
        if (sim.Edition != Core.WorldEdition.Parts) return 0f;
        var w = sim.Weather.State;
        if (w != Core.Weather.Kind.Rain && w != Core.Weather.Kind.Snow) return 0f;
        return Math.Clamp(sim.Weather.Strength, 0f, 1f);
    }

    /// <summary>How far the camera has climbed out of the atmosphere toward space,
    /// from 0 at altitude 280 up to a cap of 0.88.</summary>
    public static float SpaceFactor(float eyeY) =>
        Math.Clamp((eyeY - 280f) / 220f, 0f, 0.88f);

    /// <summary>Cheap exponential-fog density that thins out as the far plane grows,
    /// kept between a floor of 0.0007 and a cap of 0.009.</summary>
    public static float FogDensityFor(float far) =>
        Math.Clamp(0.85f / Math.Max(1f, far), 0.0007f, 0.009f);

    /// <summary>Fog density for the actual current camera: based on the far plane (at least
    /// 5,280 blocks while distant terrain is on), overridden on the moon and the sun,
    /// thickened by wet weather and raised to a thick floor underwater.</summary>
    public static float FogDensityFor(Simulation sim)
    {
        // With distant terrain on, the effective far plane is at least 5,280 blocks.
        float effFar = sim.DistantTerrain ? System.MathF.Max(sim.Camera.Far, 5280f) : sim.Camera.Far;
        // With distant terrain on, 0.85 / 5280 ≈ 0.00016 falls below the 0.0007 floor, so
        // far-plane growth past about 1,214 blocks no longer thins the fog.
        float density = FogDensityFor(effFar);

        // On the moon fog nearly vanishes; on the sun it keeps at least a flat haze.
        switch (sim.World.SpaceBodyAt(sim.Camera.Eye.X, sim.Camera.Eye.Z))
        {
            // The moon and sun cases return before the wetness and underwater adjustments, so
            // rain, snow or being submerged never change the fog density there.
            case SpaceBody.Moon: return 0.00015f;
            // On the sun only the 0.001 floor applies. A far plane of 200 gives 0.00425, which is
            // kept as it is.
            case SpaceBody.Mars: return MathF.Max(0.001f, density);
        }

        // Rain/snow: thicker fog, up to 1.9x at full wetness.
        density *= 1f + 0.9f * Wetness(sim);

        // Submerged: the density never drops below 0.045, so everything past a few metres is murk.
        return sim.IsSubmerged ? MathF.Max(density, 0.045f) : density;
    }

    /// <summary>Reads the current frame's state off <paramref name="sim"/> into one
    /// immutable bundle.</summary>
    public static SceneAtmosphere Capture(Simulation sim, SpaceBody? bodyOverride = null,
        float? altitudeOverride = null)
    {
        var sky = sim.Time.SkyColor();
        var sunDir = sim.Time.SunDir();

        // A caller whose camera isn't sim.Camera.Eye can pass its own body/altitude.
        var body = bodyOverride ?? sim.World.SpaceBodyAt(sim.Camera.Eye.X, sim.Camera.Eye.Z);
        // The override is used before the camera position is consulted, so a caller can get the
        // moon or sun look anywhere.
        switch (body)
        {
            // The moon bundle ignores the altitude override, lightning and being submerged, and
            // always reports Submerged as false.
            case Core.SpaceBody.Moon:
                // On the moon: a fixed near-black sky with a faint cool fog, full space factor.
                return new SceneAtmosphere(
                    new Vector3(0.008f, 0.010f, 0.025f), new Vector3(0.025f, 0.027f, 0.045f),
                    0.92f, sunDir, sim.Time.MoonDir(), 1f, 1f, 1f, false);
            case Core.SpaceBody.Mars:
                // On the sun: a warm amber sky and fog that fade toward near-black as the
                // camera climbs toward space (the fog at a slower rate).
                float sunSpace = SpaceFactor(altitudeOverride ?? sim.Camera.Eye.Y);
                // Because SpaceFactor caps at 0.88, the sky never fully reaches the near-black
                // end. The fog, at 0.6 of that factor, stops at 0.528 of the way.
                var sunSky = Vector3.Lerp(new Vector3(0.46f, 0.24f, 0.17f), new Vector3(0.012f, 0.008f, 0.022f), sunSpace);
                var sunFog = Vector3.Lerp(new Vector3(0.52f, 0.29f, 0.19f), new Vector3(0.025f, 0.018f, 0.040f), sunSpace * 0.6f);
                return new SceneAtmosphere(sunSky, sunFog, 0.94f, sunDir, sim.Time.MoonDir(),
                    1f, sim.Time.Night(), sunSpace, false);
        }

        // How close the sun is to the horizon: 1 right at it, 0 once it is well above or below.
        float sunness = 1f - Math.Min(1f, Math.Abs(sunDir.Y) * 3.5f);

        // The Parts edition builds its own sky gradient from the sun's height instead of the
        // day cycle's sky color, and tints it toward gray-blue in wet weather.
        if (sim.Edition == WorldEdition.Parts)
        {
            // The Parts sky is driven by sunDir.Y alone. It reaches the full day blue at 0.45, while
            // the warm colour sits right at the horizon.
            float hueT = sunDir.Y;
            var day = new Vector3(0.36f, 0.70f, 0.98f);
            var red = new Vector3(1.00f, 0.72f, 0.46f);
            var dusk = new Vector3(0.42f, 0.30f, 0.60f);
            // Sun above the horizon: warm horizon color blending into a pale-blue day sky.
            // Sun below it: the warm color blending into a dusk violet.
            Vector3 baseSky = hueT >= 0f
                ? Vector3.Lerp(red, day, Mathx.SmoothStep(Math.Clamp(hueT / 0.45f, 0f, 1f)))
                : Vector3.Lerp(red, dusk, Mathx.SmoothStep(Math.Clamp(-hueT / 0.12f, 0f, 1f)));
            // Night's deep indigo, blended in from hueT=-0.12 down to fully dark by hueT=-0.37.
            float night = Mathx.SmoothStep(Math.Clamp((-hueT - 0.12f) / 0.25f, 0f, 1f));
            // Night starts at hueT = -0.12, exactly where the dusk blend reaches full violet, so
            // the two ramps hand over without overlap.
            sky = Vector3.Lerp(baseSky, new Vector3(0.05f, 0.07f, 0.17f), night);

            // Rain/snow: the sky lerps toward a cloud gray-blue, dimmed by the sun's height.
            float wet = Wetness(sim);
            if (wet > 0f)
            {
                // With sunDir.Y at 0 this is 0.45 + 0.55 × 0.35 ≈ 0.64. It reaches 1 from about Y
                // = 0.22 upward and bottoms out at 0.45 from about Y = -0.12 downward.
                float dayBrightness = 0.45f + 0.55f * Math.Clamp(sunDir.Y * 3f + 0.35f, 0f, 1f);
                // At full wetness the sky moves only 70% of the way toward the dimmed cloud
                // colour, so some of the sun-driven gradient always shows through.
                sky = Vector3.Lerp(sky, new Vector3(0.56f, 0.67f, 0.80f) * dayBrightness, wet * 0.7f);
            }
        }
        else if (sunness > 0.05f)
            sky = Vector3.Lerp(sky, new Vector3(1.00f, 0.62f, 0.45f), sunness * 0.45f);        // sunset/sunrise tint
        // Lightning flash: the sky lerps toward white, at most 85%.
        if (sim.LightningFlash > 0.01f)
            sky = Vector3.Lerp(sky, Vector3.One, MathF.Min(0.85f, sim.LightningFlash));
        // Underwater the sky reads mostly as the water's own body tint.
        if (sim.IsSubmerged)
            sky = Vector3.Lerp(sky, new Vector3(0.12f, 0.35f, 0.62f), 0.7f);

        // Sky-lit world light: bright sky -> full; dim sky (night) -> floor.
        float worldLight = Math.Clamp((sky.X * 0.3f + sky.Y * 0.59f + sky.Z * 0.11f) / 0.7f, 0.5f, 1f);

        // Toward space the sky fades to a near-black void color; the fog follows at a slower rate.
        float space = altitudeOverride is { } overrideAlt ? SpaceFactor(overrideAlt) : SpaceFactor(sim.Camera.Eye.Y);
        var voidFog = new Vector3(0.02f, 0.02f, 0.06f);

        // Overcast is set only on this path, so moon and sun captures always carry an Overcast of
        // 0. With space capped at 0.88, the sky gets 88% of the way to the void colour but the fog
        // only about 31%.
        return new SceneAtmosphere(
            Vector3.Lerp(sky, voidFog, space), Vector3.Lerp(sky, voidFog, space * 0.35f),
            worldLight, sunDir, sim.Time.MoonDir(), sim.Time.DayLight(), sim.Time.Night(), space, sim.IsSubmerged)
        { Overcast = Wetness(sim) };
    }
}
