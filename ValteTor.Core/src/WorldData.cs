/*
 * Advances a day fraction and a season clock in Update and derives sky colour, sun and moon
 * directions and night and daylight factors from them at call time.
 */
using System.Numerics;

namespace ValteTor.Core;

/// <summary>Day/night light cycle and seasons.</summary>
public sealed class WorldTime
{
    public float Day = 0.30f;
    /// <summary>Seconds per in-game day.</summary>
    public float DayLength = 480f;
    public float SpeedMul = 1f;
    static readonly Vector3 ColDawn  = new(0.96f, 0.66f, 0.55f);
    static readonly Vector3 ColNoon  = new(0.55f, 0.78f, 0.97f);
    static readonly Vector3 ColDusk  = new(0.95f, 0.50f, 0.45f);
    static readonly Vector3 ColNight = new(0.06f, 0.08f, 0.16f);
    static readonly Vector3[] SeasonTint = { new(0.95f, 1.00f, 0.92f), new(1.00f, 1.00f, 1.00f), new(1.00f, 0.85f, 0.75f), new(0.88f, 0.94f, 1.05f) };
    public float SeasonClock;
    public float SeasonLength = 240f;
    /// <summary>
    /// The double modulo keeps the index in 0 to 3 even for a negative clock: at -250 with length
    /// 240 the quotient truncates to -1, and (-1 % 4 + 4) % 4 gives 3, Winter.
    /// </summary>
    public Season SeasonNow => (Season)(((int)(SeasonClock / MathF.Max(1f, SeasonLength)) % 4 + 4) % 4);
    static readonly Vector3[] SkyKeys = { ColNight, ColDawn, ColNoon, ColDusk };
    /// <summary>
    /// With SpeedMul 1 and DayLength 480, one second adds 1/480 to Day and one to SeasonClock, so a
    /// 240-second season lasts half a day; the MathF.Max guard stops a zero length from dividing by
    /// zero.
    /// </summary>
    public void Update(float dt) { Day += dt * SpeedMul / MathF.Max(1f, DayLength); if (Day >= 1f) Day -= 1f; SeasonClock += dt * SpeedMul; }
    public Vector3 SkyColor()
    {
        // Day 0.30 gives wheel 1.2, so i is 1 and the colour blends from dawn towards noon by the
        // eased fraction 0.2.
        float wheel = (Day - MathF.Floor(Day)) * 4f; int i = (int)wheel; float f = Mathx.SmoothStep(wheel - MathF.Floor(wheel));
        return Vector3.Lerp(SkyKeys[i & 3], SkyKeys[(i + 1) & 3], f) * SeasonTint[(int)SeasonNow & 3];
    }
    /// <summary>Direction towards the sun.</summary>
    public Vector3 SunDir()
    {
        float a = (Day - 0.25f) * MathF.Tau;        // 0 = sunrise
        return Vector3.Normalize(new(MathF.Cos(a), MathF.Sin(a), 0.25f));
    }
    public Vector3 MoonDir() => -SunDir();
    /// <summary>
    /// At Day 0 the sun's Y is about -0.97, so 1.6 × 0.97 + 0.05 clamps to 1 and DayLight falls to
    /// 0.3; at noon Y is positive and Night clamps to 0.
    /// </summary>
    public float Night() => Mathx.Clamp(-SunDir().Y * 1.6f + 0.05f, 0, 1);
    public float DayLight() => 1f - Night() * 0.7f;
}

public enum Season { Spring, Summer, Autumn, Winter }
