// Platform-neutral simulation root. Native branch adapters provide window/assets.
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// Runs a timed weather cycle: Clear turns to Rain, or to Snow in winter; Rain ends in a Rainbow
/// and then Clear, while Snow goes straight back to Clear. A network snapshot can replace the local
/// cycle until ClearNetworkState is called.
/// </summary>
public sealed class Weather
{
    public enum Kind { Clear = 0, Rain = 1, Snow = 2, Rainbow = 3 }

    public Kind State { get; private set; } = Kind.Clear;
    private float _strengthRaw;
    public float Strength
    {
        get
        {
            var cap = 1.5f;
            // Scales the raw strength by the area multiplier and clamps it to 0..1.5, so a raw 1
            // with StrengthMul 2 reads as 1.5, not 2.
            return MathF.Max(0f, MathF.Min(_strengthRaw * StrengthMul, cap));
        }
    }
    public bool Locked = false;
    public float RainbowFade { get; private set; }
    public float Timer { get; private set; }
    public float StrengthMul = 1f; // per-area weather strength multiplier
    private float _wetTotal = 50f;
    private bool _networkOverride;
    private Kind _networkState;
    private float _networkStrength;
    private float _networkRainbowFade;
    public bool NetworkOverrideActive => _networkOverride;
    private int _rng;
    /// <summary>
    /// Mixes the seed with a constant and puts the first clear spell at 60 to 120 seconds.
    /// </summary>
    public Weather(int seed) { _rng = seed ^ 0x12345; Timer = 60f + Rnd() * 60f; }
    /// <summary>
    /// A linear congruential step that relies on default unchecked int wraparound; the masked 15
    /// bits divided by 0x7fff give a value from 0 to 1 inclusive.
    /// </summary>
    private float Rnd() { _rng = _rng * 1103515245 + 12345; return ((_rng >> 16) & 0x7fff) / (float)0x7fff; }

    public void ForceState(Kind k)
    {
        State = k; _strengthRaw = (k == Kind.Rain || k == Kind.Snow) ? 1f : 0f;
        RainbowFade = k == Kind.Rainbow ? 1f : 0f;
        // Rainbow lasts 28 s, Clear 90 s, and Rain or Snow 50 s, which matches the _wetTotal set
        // on the next line.
        Timer = (k == Kind.Rainbow) ? 28f : (k == Kind.Clear ? 90f : 50f);
        _wetTotal = 50f;
    }

    // Pure network snapshot application. State: 0 Clear, 1 Rain, 2 Snow,
    // 3 Rainbow. Returns false for invalid bytes/values.
    public bool ApplyNetworkState(byte state, float strength, float rainbowFade)
    {
        if (state > (byte)Kind.Rainbow || !float.IsFinite(strength) ||
            !float.IsFinite(rainbowFade))
            return false;
        _networkState = (Kind)state;
        // The clamps match the Strength getter's 0..1.5 range and the 0..1 range for the rainbow
        // fade.
        _networkStrength = MathF.Min(MathF.Max(strength, 0f), 1.5f);
        _networkRainbowFade = MathF.Min(MathF.Max(rainbowFade, 0f), 1f);
        _networkOverride = true;
        ApplyNetworkValues();
        return true;
    }
    public void ClearNetworkState() => _networkOverride = false;
    private void ApplyNetworkValues()
    {
        State = _networkState;
        // Divides by StrengthMul so the Strength getter gives back the received value. For
        // example, strength 1.2 with multiplier 2 stores 0.6, which reads as 1.2. The 0.01 floor
        // stops division by zero.
        _strengthRaw = (State == Kind.Rain || State == Kind.Snow) ?
            _networkStrength / MathF.Max(0.01f, StrengthMul) : 0f;
        RainbowFade = State == Kind.Rainbow ? _networkRainbowFade : 0f;
        // Leaves at least one second on the timer so the local cycle does not switch at once when
        // the override is cleared.
        Timer = MathF.Max(Timer, 1f);
    }

    public void Update(float dt, Season season)
    {
        // While the override is on, the local timer is frozen and the snapshot is applied again
        // each frame, so later StrengthMul changes are still offset.
        if (_networkOverride) { ApplyNetworkValues(); return; }
        Timer -= dt;
        switch (State)
        {
            case Kind.Clear:
                _strengthRaw = 0f; RainbowFade = 0f;
                // When Locked, an expired clear timer is only reset to 60 s and the weather stays
                // clear.
                if (Timer <= 0f && !Locked)
                {
                    // winter brings snow instead of rain
                    if (season == Season.Winter) { State = Kind.Snow; _wetTotal = 50f + Rnd() * 40f; Timer = _wetTotal; }
                    else { State = Kind.Rain; _wetTotal = 50f + Rnd() * 40f; Timer = _wetTotal; }
                }
                else if (Timer <= 0f)
                {
                    Timer = 60f;
                }
                break;
            case Kind.Rain:
                {
                    float tot = _wetTotal;
                    // A triangle ramp that is 0 at both ends and 1 at the midpoint. With tot 60
                    // and Timer 45, the strength is 1 - 15/30 = 0.5.
                    _strengthRaw = Locked ? 1f : MathF.Max(0, 1f - MathF.Abs(Timer - tot * 0.5f) / (tot * 0.5f));
                    if (Timer <= 0f)
                    {
                        if (Locked) { Timer = tot; break; } // keep raining while locked
                        // Only rain leads to a rainbow; snow ends directly in Clear.
                        State = Kind.Rainbow; Timer = 28f;
                    }
                    break;
                }
            case Kind.Snow:
                {
                    float tot = _wetTotal;
                    _strengthRaw = Locked ? 1f : MathF.Max(0, 1f - MathF.Abs(Timer - tot * 0.5f) / (tot * 0.5f));
                    if (Timer <= 0f)
                    {
                        if (Locked) { Timer = tot; break; } // keep snowing while locked
                        State = Kind.Clear; Timer = 100f + Rnd() * 90f;
                    }
                    break;
                }
            case Kind.Rainbow:
                // The same triangle ramp over the 28 s rainbow, peaking at Timer 14.
                RainbowFade = Locked ? 1f : MathF.Max(0, 1f - MathF.Abs(Timer - 14f) / 14f);
                if (Timer <= 0f)
                {
                    if (Locked) { Timer = 28f; break; } // keep the rainbow while locked
                    State = Kind.Clear; Timer = 100f + Rnd() * 90f;
                }
                break;
        }
    }
}
public static class ArcadeVenuePlan
{
    public const float FloorY = 41.3f; // raised concrete slab; avoids z-fighting with town terrain
    /// <summary>
    /// The kart time trial sits at its own offset from the town origin; every other game kind
    /// shares the second position.
    /// </summary>
    public static Vector3 Origin(ArcadeGameKind kind)
        => kind == ArcadeGameKind.KartTimeTrial
            ? new Vector3(BrickRealTownPlan.OriginX + 300, FloorY, BrickRealTownPlan.OriginZ - 82)
            : new Vector3(BrickRealTownPlan.OriginX + 195, FloorY, BrickRealTownPlan.OriginZ - 32);
    /// <summary>
    /// Only LaneRunner is turned a quarter turn; all other kinds keep yaw 0.
    /// </summary>
    public static float Yaw(ArcadeGameKind kind) => kind == ArcadeGameKind.LaneRunner ? MathF.PI * 0.5f : 0f;
    private static ArcadeKartObstacle[] MakeRunnerRails()
    {
        // Fills all 8 slots: two mirrored sides (s is -1 or 1) times two segments times two boxes
        // each. f 0 is the long segment centred at z 50.5, and f 1 is the short one at z -12.
        var r = new ArcadeKartObstacle[8]; int k = 0;
        for (int s = -1; s <= 1; s += 2)
            for (int f = 0; f < 2; f++)
            {
                float z = f == 0 ? 50.5f : -12f, len = f == 0 ? 101f : 6f;
                r[k++] = new(new(s * 6f, 0.5f, z), new(0.25f, 1f, len), 0f);
                r[k++] = new(new(s * 6f, 1.05f, z), new(0.35f, 0.18f, len), 0f);
            }
        return r;
    }
    /// <summary>
    /// Built once at type initialisation and exposed through a read-only wrapper.
    /// </summary>
    public static IReadOnlyList<ArcadeKartObstacle> RunnerRails { get; } = Array.AsReadOnly(MakeRunnerRails());
}
public readonly record struct AreaFrame(int X0, int Z0, int X1, int Z1, int ShiftX, int ShiftZ)
{
    /// <summary>
    /// Bounds are half-open, so a point exactly on X1 or Z1 falls outside.
    /// </summary>
    public bool Contains(float x, float z) => x >= X0 && x < X1 && z >= Z0 && z < Z1;
}
public sealed record CityOwnModelColliderBox(Vector3 Min, Vector3 Max);

/// <summary>
/// Owners may be left out and is then null.
/// </summary>
public sealed record CityOwnModelColliderDefinition(
    string Id, int RowCount, string RowsSha256, CityOwnModelColliderBox[] Boxes,
    int[]? Owners = null);

// City-area-gated request: the native adapter must prove current world/revision/
// instance generation before applying any box. The adapter uses immediate writes;
// explicit ground commands remain separate and are never inferred from these
// bounded rail-width boxes.
public sealed record CityOwnModelColliderRequest(
    string WorldToken, string ExpectedRevision, string ExpectedInstances,
    CityOwnModelColliderDefinition[] Models);
