/*
 * Turns measured feet movement into walk-cycle joint angles. PlayerLocomotionState.Update advances
 * a gait phase from ground-plane displacement between samples and publishes a pose.
 * PlayerLocomotion.Joints turns that pose and a yaw into per-limb pitch and roll, using FootTravel
 * for each foot's fore-aft offset and FootAngles for the leg angles, with the arms mirroring the
 * legs at reduced scale.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System;
using System.Linq;

namespace ValteTor.Core;

/// <summary>
/// Positional values hold the combined leg and arm swing, while the init properties hold the
/// per-side angles.
/// </summary>
public readonly record struct PlayerLocomotionJoints(
    float LegPitch, float LegRoll, float ArmPitch, float ArmRoll)
{
    public float LeftLegPitch { get; init; } public float RightLegPitch { get; init; }
    public float LeftLegRoll { get; init; } public float RightLegRoll { get; init; }
    public float LeftArmPitch { get; init; } public float RightArmPitch { get; init; }
    public float LeftArmRoll { get; init; } public float RightArmRoll { get; init; }
}

public static class PlayerLocomotion
{
    public const float StrideLength = 1.4f, FriendsStrideLength = 2f, TownStrideLength = 2f;
    public const float ImportedActorScale = 0.714f;

    public static PlayerLocomotionJoints Joints(
        PlayerLocomotionPose pose, float yaw,
        float legHeight = 0.4998f, float soleForward = 0.0223125f,
        float strideLength = StrideLength,
        float leftSoleRight = 0f, float rightSoleRight = 0f)
    {
        // Invalid, near-stationary or directionless input returns default, so every angle is zero.
        if (!float.IsFinite(yaw) || !float.IsFinite(pose.Phase) || !float.IsFinite(pose.Speed)
            || pose.Speed <= 0.08f || !float.IsFinite(pose.Direction.X)
            || !float.IsFinite(pose.Direction.Y) || pose.Direction.LengthSquared() < 0.01f)
        {
            return default;
        }
        var dir = Vector2.Normalize(pose.InFrame(yaw).Direction);
        float leftTravel = FootTravel(pose.Phase, strideLength);
        // Offsetting the phase by π keeps the two feet half a cycle apart.
        float rightTravel = FootTravel(pose.Phase + MathF.PI, strideLength);
        var left = FootAngles(leftTravel * dir.X, leftTravel * dir.Y,
            legHeight, soleForward, leftSoleRight);
        var right = FootAngles(rightTravel * dir.X, rightTravel * dir.Y,
            legHeight, soleForward, rightSoleRight);
        // Combined values take half the left-minus-right difference, and the arms use the opposite
        // sign at a smaller scale.
        return new PlayerLocomotionJoints((left.pitch - right.pitch) * .5f,
            (left.roll - right.roll) * .5f, (right.pitch - left.pitch) * .425f,
            (right.roll - left.roll) * .4f)
        {
            LeftLegPitch = left.pitch, RightLegPitch = right.pitch,
            LeftLegRoll = left.roll, RightLegRoll = right.roll,
            LeftArmPitch = -left.pitch * .85f, RightArmPitch = -right.pitch * .85f,
            LeftArmRoll = -left.roll * .8f, RightArmRoll = -right.roll * .8f
        };
    }

    public static float FootTravel(float phase, float strideLength)
    {
        // The quarter-cycle shift maps phase 0 to p = .25, mid-stance, where travel is 0. The
        // right foot at phase π maps to p = .75 and rearP = .5, which also gives 0.
        float p = (phase / (2f * MathF.PI) + .25f) % 1f;
        if (p < 0f) p++;
        // The first half is stance, where the foot slides linearly from +stride/4 to -stride/4.
        if (p <= .5f) return strideLength * (.25f - p);
        float rearP = p * 2f - 1f;
        // The second half is swing, where a cubic brings the foot from -stride/4 back to +stride/4
        // as rearP goes from 0 to 1.
        return strideLength * (-.25f - .5f * rearP + 3f * rearP * rearP - 2f * rearP * rearP * rearP);
    }

    public static (float pitch, float roll) FootAngles(float right, float forward, float legHeight,
        float soleForward = 0f, float soleRight = 0f)
    {
        legHeight = MathF.Max(.08f, legHeight);
        float rest = MathF.Sqrt(legHeight * legHeight + soleForward * soleForward);
        // Clamping to 94% of the rest length keeps the Asin argument inside its domain.
        float soleY = Math.Clamp(soleForward + forward, -rest * .94f, rest * .94f);
        // With no offset both terms equal the rest angle, so pitch is 0.
        float pitch = MathF.Atan2(soleForward, legHeight) - MathF.Asin(soleY / rest);
        float underLength = MathF.Sqrt(MathF.Max(.001f, rest * rest - soleY * soleY));
        float sideLength = MathF.Sqrt(underLength * underLength + soleRight * soleRight);
        float roll = MathF.Asin(Math.Clamp((soleRight + right) / sideLength, -.94f, .94f))
            - MathF.Atan2(soleRight, underLength);
        return (pitch, roll);
    }
}

/// <summary>Converts actual feet motion (not mouse movement) into a walk pose.</summary>
public sealed class PlayerLocomotionState
{
    public PlayerLocomotionPose Pose { get; private set; }
    Vector3 _feet; bool _known; float _phase;

    public void Reset() { _known = false; _phase = 0; Pose = default; }
    public void Update(Vector3 feet, float dt, bool walking,
        float strideLength = PlayerLocomotion.StrideLength)
    {
        var delta = feet - _feet; bool wasKnown = _known;
        _feet = feet; _known = true; Pose = default;
        // Pose is cleared first, so skipped frames report no walk. A walk needs a prior sample and
        // a dt in (0, .25].
        if (!wasKnown || !walking || !float.IsFinite(dt) || dt <= 0f || dt > .25f) return;
        var ground = new Vector2(delta.X, delta.Z);
        float distance = ground.Length(), speed = distance / dt;
        // Large jumps and near-stationary movement are rejected, and the speed floor also keeps
        // distance above zero for the division below.
        if (!float.IsFinite(distance) || distance > 2f || !float.IsFinite(speed)
            || speed > 25f || speed <= .08f) return;
        if (!float.IsFinite(strideLength) || strideLength <= 0f) return;
        // Phase grows by 2π per stride length travelled, so 0.35 units at a 1.4 stride adds π/2.
        _phase = (_phase + distance * 2 * MathF.PI / strideLength) % (2 * MathF.PI);
        Pose = new(_phase, speed, ground / distance);
    }
}
