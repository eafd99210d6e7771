/*
 * Turns a phase angle into a per-box rotation chosen by the box's motion kind, then rotates points
 * about that box's motion pivot. The phase overload of TransformPoint derives its rotation through
 * Rotation. The quaternion overload lets a caller compute one rotation and reuse it for every
 * point of the same box.
 */
using System.Numerics;

namespace ValteTor.Core;

public static class ModelAnimation
{
    public static Quaternion Rotation(ModelBox box, float phase)
    {
        switch (box.Motion)
        {
            case ModelMotion.WheelSpin:
                return Quaternion.CreateFromAxisAngle(Vector3.UnitX, phase);
            case ModelMotion.SwimTailSideways:
                return Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.Sin(phase) * 0.28f);
            case ModelMotion.SwimTailVertical:
                return Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.Sin(phase) * 0.25f);
            case ModelMotion.SwimFlipper:
                // The sign of the flap follows which side of the pivot the box center lies on: at
                // or beyond the pivot's X it is +1, below it -1, so opposite flippers swing
                // mirrored.
                float side = (box.Min.X + box.Max.X) * 0.5f >= box.MotionPivot.X ? 1.0f : -1.0f;
                return Quaternion.CreateFromAxisAngle(Vector3.UnitZ, side * MathF.Sin(phase) * 0.42f);
            case ModelMotion.SwimTentacle:
                Vector3 center = (box.Min + box.Max) * 0.5f;
                Vector3 radial = center - box.MotionPivot;
                // The axis is the pivot-to-center vector turned 90 degrees within the XZ plane, so
                // each tentacle bends along its outward direction. A box centered on the pivot's
                // vertical line has no such direction and falls back to the X axis.
                Vector3 axis = new(radial.Z, 0f, -radial.X);
                if (axis.LengthSquared() < 0.000001f) axis = Vector3.UnitX;
                else axis = Vector3.Normalize(axis);
                // The phase is offset by the box's angle around the pivot to stagger the
                // tentacles, e.g. one at +X swings with sin(phase) and one at +Z with sin(phase +
                // π/2).
                float radialAngle = MathF.Atan2(radial.Z, radial.X);
                return Quaternion.CreateFromAxisAngle(axis, MathF.Sin(phase + radialAngle) * 0.30f);
            default:
                return Quaternion.Identity;
        }
    }

    public static Vector3 TransformPoint(ModelBox box, Vector3 point, float phase)
    {
        return TransformPoint(box, point, Rotation(box, phase));
    }

    public static Vector3 TransformPoint(ModelBox box, Vector3 point, Quaternion rotation)
    {
        // With no motion, or a rotation equal to identity, the point is returned untouched and the
        // pivot round trip is skipped.
        if (box.Motion == ModelMotion.None || rotation == Quaternion.Identity) return point;
        return box.MotionPivot + Vector3.Transform(point - box.MotionPivot, rotation);
    }
}
