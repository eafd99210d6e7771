/*
 * Builds box-shaped leg limbs for a sitting or crouching avatar and moves upper-body points to
 * match the pose. The constructor settles the pose once, and UpperBody then shifts or tilts points
 * according to it.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Render;

public readonly record struct PlayerAvatarLimb(Vector3 Center, Vector3 Size, bool Shoe);

public readonly struct PlayerAvatarPose
{
    public const float SeatedHipOffset = 0.55f;
    public const float CrouchDrop = 0.65f;
    public readonly bool Crouching;
    public readonly bool Sitting;
    public readonly IReadOnlyList<PlayerAvatarLimb> Legs;

    public PlayerAvatarPose(bool crouching, bool sitting, float footLift = 0f)
    {
        Sitting = sitting;
        // Sitting wins when both flags are set, so at most one of Crouching and Sitting is true.
        Crouching = crouching && !sitting;
        if (!Sitting && !Crouching)
        {
            // A standing pose has no leg boxes.
            Legs = Array.Empty<PlayerAvatarLimb>();
            return;
        }
        // Three boxes per side: thigh, shin and shoe at index side * 3 + 0, 1 and 2, with the
        // sides mirrored at X = -0.08 and 0.08.
        PlayerAvatarLimb[] legs = new PlayerAvatarLimb[6];
        for (int side = 0; side < 2; side++)
        {
            float zCenter = side == 0 ? -0.08f : 0.08f;
            if (Sitting)
            {
                // With footLift 0 the shin spans 0.12 to 0.63 (height 0.51, centre 0.375); at the
                // 0.38 cap it spans 0.50 to 0.63 (height 0.13).
                float footY = Math.Clamp(footLift, 0f, 0.38f);
                float upperTop = 0.63f;
                float shinTop = footY + 0.12f;
                legs[side * 3] = new PlayerAvatarLimb(new Vector3(zCenter, upperTop, 0.22f), new Vector3(0.14f, 0.16f, 0.44f), Shoe: false);
                legs[side * 3 + 1] = new PlayerAvatarLimb(new Vector3(zCenter, (upperTop + shinTop) * 0.5f, 0.43f), new Vector3(0.14f, upperTop - shinTop, 0.14f), Shoe: false);
                legs[side * 3 + 2] = new PlayerAvatarLimb(new Vector3(zCenter, footY + 0.06f, 0.52f), new Vector3(0.16f, 0.12f, 0.22f), Shoe: true);
            }
            else
            {
                legs[side * 3] = new PlayerAvatarLimb(new Vector3(zCenter, 0.21f, 0.05f), new Vector3(0.14f, 0.14f, 0.26f), Shoe: false);
                legs[side * 3 + 1] = new PlayerAvatarLimb(new Vector3(zCenter, 0.13f, 0.14f), new Vector3(0.14f, 0.20f, 0.14f), Shoe: false);
                legs[side * 3 + 2] = new PlayerAvatarLimb(new Vector3(zCenter, 0.06f, 0.18f), new Vector3(0.16f, 0.12f, 0.22f), Shoe: true);
            }
        }
        Legs = legs;
    }

    public Vector3 UpperBody(Vector3 point, bool headPart)
    {
        float pitch = 0.45f, sin = MathF.Sin(pitch), cos = MathF.Cos(pitch);
        if (Sitting) return point - Vector3.UnitY * 0.3f;
        if (!Crouching) return point;
        // Head points are only translated, not rotated with the torso.
        if (headPart) return point + new Vector3(0f, -0.82f, 0.14f);
        float rel = point.Y - 0.85f;
        // Rotates the torso forward by 0.45 rad about the hip height 0.85 in the Y–Z plane, then
        // drops it by 0.65.
        return new Vector3(point.X, 0.85f + rel * cos - point.Z * sin - CrouchDrop, rel * sin + point.Z * cos);
    }
}
