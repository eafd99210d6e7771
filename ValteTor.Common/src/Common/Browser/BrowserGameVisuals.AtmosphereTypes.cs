/*
 * Groups sky, fog, light, weather and season values in a positional record.
 */
namespace ValteTor.Common.Browser;

public sealed record BrowserAtmosphere(
    float[] SkyColor,
    float[] FogColor,
    float WorldLight,
    float DayLight,
    float[] SunDirection,
    float[] MoonDirection,
    float Night,
    float Space,
    bool Submerged,
    int Weather,
    float Strength,
    int Season)
{
    /// <summary>
    /// Not positional, so it defaults to zero unless an object initializer sets it.
    /// </summary>
    public float FogDensity { get; init; }
}
