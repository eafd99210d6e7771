/*
 * Holds first-person view state and a volume that marks points lying between the camera and the
 * player. Camera derives its forward, right and up axes either from yaw, pitch and roll or from an
 * explicit forward and up pair, and builds its view and projection matrices from them.
 * CameraClearance is built from the eye-to-trunk vector and then tests offsets measured from the
 * camera.
 */
using System.Numerics;

namespace ValteTor.Core;

public struct Camera
{
    public Vector3 Eye;
    public float Yaw, Pitch, Roll;
    public float FovY, Near, Far;
    public bool UseExplicitBasis;
    public Vector3 ExplicitForward;
    public Vector3 ExplicitUp;

    public static Camera Default => new()
    {
        Yaw = 0, Pitch = 0, FovY = MathF.PI / 3, Near = 0.05f, Far = 480f,
    };

    public Vector3 Forward
    {
        get
        {
            if (UseExplicitBasis)
                return Vector3.Normalize(ExplicitForward);

            var cp = MathF.Cos(Pitch);
            var sp = MathF.Sin(Pitch);
            // Yaw 0 with pitch 0 looks along +Z. Positive yaw turns toward +X and positive pitch
            // looks up.
            return new Vector3(cp * MathF.Sin(Yaw), sp, cp * MathF.Cos(Yaw));
        }
    }
    public Vector3 FlatForward => Vector3.Normalize(new Vector3(MathF.Sin(Yaw), 0, MathF.Cos(Yaw)));
    /// <summary>
    /// Right is +X at yaw 0. The explicit branch crosses up with forward instead.
    /// </summary>
    public Vector3 Right => UseExplicitBasis
        ? Vector3.Normalize(Vector3.Cross(ExplicitUp, Forward))
        : new Vector3(MathF.Cos(Yaw), 0, -MathF.Sin(Yaw));

    public Matrix4x4 View
    {
        get
        {
            var f = Vector3.Normalize(Forward);
            var r = Right;
            var u = Vector3.Cross(f, r);

            // Roll turns right and up around the forward axis. It is ignored when the explicit
            // basis is used.
            if (!UseExplicitBasis && Roll != 0)
            {
                var cr = MathF.Cos(Roll);
                var sr = MathF.Sin(Roll);
                var r2 = r * cr + u * sr;
                var u2 = u * cr - r * sr;
                r = r2;
                u = u2;
            }

            // The axes go in the columns and the last row holds the negated eye projections, which
            // is the row-vector layout of System.Numerics matrices.
            return new Matrix4x4
            {
                M11 = r.X, M12 = u.X, M13 = f.X, M14 = 0,
                M21 = r.Y, M22 = u.Y, M23 = f.Y, M24 = 0,
                M31 = r.Z, M32 = u.Z, M33 = f.Z, M34 = 0,
                M41 = -Vector3.Dot(r, Eye), M42 = -Vector3.Dot(u, Eye), M43 = -Vector3.Dot(f, Eye), M44 = 1
            };
        }
    }

    public Matrix4x4 Proj(float aspect) => Mathx.PerspectiveFovLH(FovY, aspect, Near, Far);

    /// <summary>Like <see cref="Proj"/>, but with an explicit far plane
    /// instead of <see cref="Far"/>.</summary>
    public Matrix4x4 ProjWithFar(float aspect, float far) => Mathx.PerspectiveFovLH(FovY, aspect, Near, far);

    public void AddLook(float dYaw, float dPitch)
    {
        Yaw += dYaw;
        // Yaw is wrapped by one turn toward -π..π. Pitch stops 0.02 rad short of straight up or
        // straight down.
        if (Yaw > MathF.PI) Yaw -= 2 * MathF.PI;
        if (Yaw < -MathF.PI) Yaw += 2 * MathF.PI;
        float lim = MathF.PI / 2f - 0.02f;
        Pitch = Mathx.Clamp(Pitch + dPitch, -lim, lim);
    }
}

/// <summary>A short corridor from the first-person camera toward the player body,
/// ending just before the player. Points inside it count as blocked.</summary>
public readonly struct CameraClearance
{
    public const float AroundCamera = 1.6f;
    public const float LaneHalfWidth = 0.90f;
    public const float StopBeforePlayer = 0.6f;
    public const float MinimumDistance = 0.9f;

    private readonly Vector3 _lane;
    private readonly float _laneLengthSquared;

    private CameraClearance(Vector3 lane)
    {
        _lane = lane;
        _laneLengthSquared = lane.LengthSquared();
        Active = true;
    }

    public bool Active { get; }
    public Vector3 Lane => _lane;

    /// <param name="toPlayer">Trunk position minus the first-person eye position.</param>
    public static CameraClearance FromCameraToPlayer(Vector3 toPlayer)
    {
        var full = toPlayer.Length();
        // Too short or non-finite offsets give an inactive default, and Blocks on that value
        // always returns false.
        if (!float.IsFinite(full) || full < MinimumDistance) return default;
        // Shortens the corridor by 0.6. Example: length 2 gives fraction 0.7 and a lane 1.4 long;
        // at the minimum length of 0.9 the lane is 0.3 long.
        var fraction = Math.Max(0f, full - StopBeforePlayer) / full;
        return new CameraClearance(toPlayer * fraction);
    }

    /// <summary>True for points inside a sphere around the camera or close to the
    /// corridor segment. <paramref name="reach"/> widens both.</summary>
    public bool Blocks(Vector3 fromCamera, float reach = 0f)
    {
        if (!Active) return false;
        var around = AroundCamera + reach;
        if (fromCamera.LengthSquared() < around * around) return true;

        // Projects the point onto the lane segment, clamped to its ends, then tests the distance
        // to that closest point against the widened half-width.
        var parameter = _laneLengthSquared <= 1e-9f ? 0f
            : Math.Clamp(Vector3.Dot(fromCamera, _lane) / _laneLengthSquared, 0f, 1f);
        var radius = LaneHalfWidth + reach;
        return (fromCamera - _lane * parameter).LengthSquared() < radius * radius;
    }
}
