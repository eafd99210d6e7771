using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// The city camera. It zooms from a street-level walking view out to a wide flyover, with a shallow pitch in between.
/// It pans, orbits about its focus point and zooms towards a point. The view is lifted so the eye stays above the
/// ground beneath it.
/// </summary>
public sealed class CityCamera
{
    /// <summary>The zoom at which the walk blend is complete.</summary>
    public const float WalkBlendEnd = 0.12f;

    /// <summary>Camera distance at the nearest zoom.</summary>
    public const float NearestDistance = 3f;

    /// <summary>Camera distance at the farthest zoom.</summary>
    public const float FarthestDistance = 600f;

    /// <summary>The pitch below horizontal at the nearest zoom.</summary>
    public const float StreetPitch = 0.42f;

    /// <summary>The bird view's default field of view, in degrees, and the range it may be set within.</summary>
    public const float DefaultBirdFov = 40f;
    public const float MinBirdFov = 15f;
    public const float MaxBirdFov = 70f;
    private const float ReferenceFov = 70f;
    private const float HorizonInPicture = 0.8f;

    /// <summary>How far above the ground under the eye the camera is held.</summary>
    public const float EyeClearance = 2.5f;

    /// <summary>How far, in camera distances, a zoom towards a point may pull the focus.</summary>
    public const float ZoomPointReach = 2.5f;

    private const float ZoomRate = 4.5f;
    private const float FocusRate = 14f;        // the view's ground target follows with a small lag
    private const float TurnRate = 12f;         // yaw, tilt and field of view ease alike
    private const float GroundRate = 6f;
    private const float MinPitch = -1.55f;      // near vertical — the view never flips upside down
    private const float MaxPitch = -0.1f;       // not quite level

    /// <summary>How quickly the lift rises towards its target.</summary>
    private const float LiftUpRate = 10f;
    private const float LiftDownRate = 2.5f;    // and how slowly it sinks back

    private Vector3 _focusTarget;
    private float _yawTarget;
    private float _tiltTarget;
    private float _birdFovTarget = DefaultBirdFov;

    /// <summary>The current zoom, 0 at the nearest view and 1 at the farthest.</summary>
    public float Zoom { get; private set; }
    public float ZoomTarget { get; private set; }
    public Vector3 Focus { get; private set; }
    public float Yaw { get; private set; }       // radians, clockwise seen from above
    public float Tilt { get; private set; }      // radians the view is turned up from its zoom pitch (positive) or down (negative)
    public float Lift { get; private set; }      // how far the view has been raised to clear the ground under the eye

    /// <summary>The bird view's field of view in degrees, easing towards its target.</summary>
    public float BirdFov { get; private set; } = DefaultBirdFov;

    /// <summary>
    /// The camera distance at a zoom. Exponential, so the top of the zoom's travel lands 200 times further away than the bottom.
    /// </summary>
    public static float DistanceAt(float zoom) => NearestDistance * MathF.Pow(FarthestDistance / NearestDistance, Math.Clamp(zoom, 0f, 1f));

    /// <summary>The pitch at which the bird view holds its horizon at a fixed share of the picture.</summary>
    public static float BirdPitchFor(float birdFov) => MathF.Atan(HorizonInPicture * MathF.Tan(birdFov * MathF.PI / 360f));

    /// <summary>The view's pitch at a given zoom, with no orbiting applied. The walk is nearly level, the bird view looks down.</summary>
    public static float BasePitchAt(float zoom, float birdFov = DefaultBirdFov)
        => -(StreetPitch + (BirdPitchFor(birdFov) - StreetPitch) * Smooth(0.1f, 0.75f, zoom));

    /// <summary>The zoom pitch turned up or down by orbiting, clamped so the view never flips or stands level.</summary>
    public static float PitchAt(float zoom, float tilt, float birdFov = DefaultBirdFov)
        => Math.Clamp(BasePitchAt(zoom, birdFov) + tilt, MinPitch, MaxPitch);

    /// <summary>How much of the bird view's field of view the zoom uses — none near the walk, all of it further out.</summary>
    public static float FovBlendAt(float zoom) => Smooth(0.06f, 0.5f, zoom);

    /// <summary>Eye distance per camera distance: the reference lens's tangent over the current lens's, so a narrower
    /// lens stands further back.</summary>
    public static float EyeScaleAt(float zoom, float birdFov = DefaultBirdFov)
    {
        // Blends the full angle from the 70 degree reference lens towards the bird lens as the
        // zoom rises; at zoom 0 it stays 70, so the scale is 1.
        float fov = ReferenceFov + (birdFov - ReferenceFov) * FovBlendAt(zoom);
        // Tangent of 35 degrees over the tangent of half the blended angle: a 40 degree lens gives
        // about 0.70 / 0.36, roughly 1.92 times the distance.
        return MathF.Tan(35f / 180f * MathF.PI) / MathF.Tan(fov / 2f * MathF.PI / 180f);
    }

    /// <summary>0 at the walk, 1 from <see cref="WalkBlendEnd"/> upwards.</summary>
    public static float Blend(float zoom) => Smooth(0f, WalkBlendEnd, zoom);

    private static float Smooth(float a, float b, float x)
    {
        // Clamped first, so zooms outside a..b hold the end values and the curve is flat at both
        // ends.
        float t = Math.Clamp((x - a) / (b - a), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>The camera distance at the current zoom.</summary>
    public float Distance => DistanceAt(Zoom);

    /// <summary>
    /// How far back the eye sits from the focus along the view, and how much further that is than <see cref="Distance"/>.
    /// </summary>
    public float EyeDistance => Distance * EyeScaleAt(Zoom, BirdFov);
    public float DetailAhead => EyeDistance - Distance;

    public float Pitch => PitchAt(Zoom, Tilt, BirdFov);

    /// <summary>
    /// In the world's left-handed frame: forward = (Cos(p)Sin(y), Sin(p), Cos(p)Cos(y)) where p is the pitch and y the yaw.
    /// Dead ahead is therefore +Z at yaw 0 and +X at a quarter turn, and angles are clockwise seen from above.
    /// </summary>
    public Vector3 Forward
    {
        get
        {
            float p = Pitch;
            return new Vector3(
                MathF.Cos(p) * MathF.Sin(Yaw),
                MathF.Sin(p),
                MathF.Cos(p) * MathF.Cos(Yaw));
        }
    }
    public Vector3 Right => new Vector3(MathF.Cos(Yaw), 0, -MathF.Sin(Yaw));
    public Vector3 Ahead => new Vector3(MathF.Sin(Yaw), 0, MathF.Cos(Yaw));

    /// <summary>The view's up direction, which a level view points dead up and a pitched view tips over onto.</summary>
    public Vector3 Up =>
        Vector3.Normalize(Vector3.UnitY - Forward * Forward.Y);

    public Vector3 Eye => Focus - Forward * EyeDistance + Vector3.UnitY * Lift;

    /// <summary>Starts the camera three blocks ahead of the player's feet, looking along their yaw.</summary>
    public void Begin(Vector3 feet, float yaw, float ground)
    {
        Yaw = _yawTarget = yaw;
        Tilt = _tiltTarget = 0f;
        Lift = 0f;
        Focus = _focusTarget = new Vector3(feet.X + MathF.Sin(yaw) * 3f, ground, feet.Z + MathF.Cos(yaw) * 3f);
    }

    public void SetZoomTarget(float zoom) => ZoomTarget = Math.Clamp(zoom, 0f, 1f);

    /// <summary>Sets the bird view's field of view target, clamped to <see cref="MinBirdFov"/>–<see cref="MaxBirdFov"/> degrees.</summary>
    public void SetBirdFov(float degrees) => _birdFovTarget = Math.Clamp(degrees, MinBirdFov, MaxBirdFov);

    public void AddZoom(float delta) => ZoomTarget = Math.Clamp(ZoomTarget + delta, 0f, 1f);

    /// <summary>Pans anywhere; the focus point rises and falls with whatever ground it lands on.</summary>
    public void Pan(float right, float ahead) => _focusTarget += Right * right + Ahead * ahead;

    /// <summary>Moves the focus target over a point, keeping its height.</summary>
    public void FlyTo(Vector3 point) => _focusTarget = new Vector3(point.X, _focusTarget.Y, point.Z);

    /// <summary>
    /// Pulls the focus towards <paramref name="point"/> in proportion to how much closer the zoom from
    /// <paramref name="before"/> to the target brought the camera, so the point stays roughly where it was on the screen.
    /// The pull is limited to <see cref="ZoomPointReach"/> camera distances.
    /// </summary>
    public void ZoomTowards(Vector3 point, float before)
    {
        // The share of the distance the zoom removed: going from 60 to 30 gives 0.5, so the focus
        // moves half way to the point; zooming out gives a negative share and pushes it away.
        float moved = 1f - DistanceAt(ZoomTarget) / DistanceAt(before);
        Vector2 toward = new Vector2(point.X - _focusTarget.X, point.Z - _focusTarget.Z);
        float reach = DistanceAt(before) * ZoomPointReach;
        // Caps a far pointer hit, such as one near the horizon, at 2.5 old camera distances before
        // the share is applied.
        if (toward.Length() > reach) toward *= reach / toward.Length();
        _focusTarget = new Vector3(_focusTarget.X + toward.X * moved, _focusTarget.Y, _focusTarget.Z + toward.Y * moved);
    }

    /// <summary>
    /// How far before the focus, horizontally, the bottom edge of the picture meets the ground at the focus's height;
    /// the whole horizontal eye distance once that edge looks nearly straight down.
    /// </summary>
    public float GroundBehindFocus
    {
        get
        {
            float below = -Pitch;
            float fov = ReferenceFov + (BirdFov - ReferenceFov) * FovBlendAt(Zoom);
            float up = below + fov * MathF.PI / 360f;
            float atFocus = EyeDistance * MathF.Cos(below);
            // Written as a negated comparison so a NaN angle also takes the straight-down branch;
            // from about 88 degrees the tangent grows too large to be useful.
            if (!(up >= 0.49f * MathF.PI))
                return atFocus - EyeDistance * MathF.Sin(below) / MathF.Tan(up);
            return atFocus;
        }
    }

    /// <summary>
    /// How far ahead of the focus to stream the world, snapped to whole chunks and to the nearest eighth turn of the yaw.
    /// </summary>
    public Vector3 StreamAhead(float reach)
    {
        // Streams no further ahead than three quarters of the reach, and nothing at the walk,
        // where the blend is 0.
        float ahead = Math.Clamp(reach - GroundBehindFocus, 0f, reach * 0.75f) * Blend(Zoom);
        // Snaps to whole 16-block steps so the streamed area does not shift with every small
        // camera move.
        ahead = MathF.Round(ahead / 16f) * 16f;
        float step = MathF.PI / 4f;
        // Rounds the yaw to the nearest eighth turn so the streaming offset changes only when the
        // view swings past a compass midpoint.
        float snappedYaw = MathF.Round(Yaw / step) * step;
        return new Vector3(MathF.Sin(snappedYaw) * ahead, 0f, MathF.Cos(snappedYaw) * ahead);
    }

    /// <summary>
    /// Orbits about the focus: sideways for <paramref name="yaw"/>, up for <paramref name="tilt"/>.
    /// </summary>
    public void Orbit(float yaw, float tilt)
    {
        _yawTarget += yaw;
        // Limits the orbit tilt, then clamps again at the target zoom so the summed pitch stays
        // within MinPitch..MaxPitch.
        _tiltTarget = Math.Clamp(_tiltTarget + tilt, -1.4f, 1.2f);
        float pitch = BasePitchAt(ZoomTarget, _birdFovTarget);
        _tiltTarget = Math.Clamp(_tiltTarget, MinPitch - pitch, MaxPitch - pitch);
    }

    public void ResetTilt() => _tiltTarget = 0f;

    /// <summary>
    /// Turns the view to the next eighth turn in the given direction; zero rounds the yaw to the nearest whole turn.
    /// </summary>
    public void TurnStep(int direction)
    {
        const float eighth = MathF.PI / 4f;
        // The 0.01 nudge lets a yaw that already sits on an eighth move a whole step on, instead
        // of staying where it is through rounding.
        _yawTarget = direction > 0 ? (MathF.Floor(_yawTarget / eighth + 0.01f) + 1f) * eighth
            : direction < 0 ? (MathF.Ceiling(_yawTarget / eighth - 0.01f) - 1f) * eighth
            : MathF.Round(_yawTarget / (2f * MathF.PI)) * 2f * MathF.PI;
    }

    /// <summary>Keeps the focus target within the given bounds.</summary>
    public void ClampFocus(float minX, float minZ, float maxX, float maxZ)
    {
        _focusTarget = new Vector3(Math.Clamp(_focusTarget.X, minX, maxX), _focusTarget.Y, Math.Clamp(_focusTarget.Z, minZ, maxZ));
    }

    /// <summary>Lands the view on a spot at once.</summary>
    public void JumpFocus(Vector3 focus) => Focus = _focusTarget = focus;

    /// <summary>Sets the whole pose at once.</summary>
    public void JumpView(float x, float z, float zoom, float yaw, float tilt)
    {
        Focus = _focusTarget = new Vector3(x, Focus.Y, z);
        Zoom = ZoomTarget = Math.Clamp(zoom, 0f, 1f);
        Yaw = _yawTarget = yaw;
        // Clamps the tilt against the default bird lens, not the current one, so the allowed range
        // can differ slightly from what Orbit allows.
        Tilt = _tiltTarget = Math.Clamp(tilt, MinPitch - BasePitchAt(Zoom), MaxPitch - BasePitchAt(Zoom));
    }

    /// <summary>
    /// Eases the view <paramref name="seconds"/> forward towards its targets, the focus height towards <paramref name="ground"/>.
    /// <paramref name="eyeGround"/> is the ground under the eye; the view is lifted to keep <see cref="EyeClearance"/> above it.
    /// </summary>
    public void Step(float seconds, float ground, float eyeGround = float.NegativeInfinity)
    {
        // Exponential easing that does not depend on frame rate: two half-steps give the same
        // result as one full step.
        float ease(float rate) => 1f - MathF.Exp(-rate * seconds);
        // Also rejects NaN and zero, which would otherwise leave the state unchanged or spoil it.
        if (!(seconds > 0f)) return;
        Zoom += (ZoomTarget - Zoom) * ease(ZoomRate);
        // Snaps the last small gap so the zoom reaches its target instead of approaching it
        // forever.
        if (MathF.Abs(ZoomTarget - Zoom) < 0.0005f) Zoom = ZoomTarget;

        Yaw += (_yawTarget - Yaw) * ease(TurnRate);
        Tilt += (_tiltTarget - Tilt) * ease(TurnRate);
        float rate = ease(FocusRate);
        Focus = new Vector3(
            Focus.X + (_focusTarget.X - Focus.X) * rate,
            Focus.Y + (ground - Focus.Y) * ease(GroundRate),
            Focus.Z + (_focusTarget.Z - Focus.Z) * rate);
        BirdFov += (_birdFovTarget - BirdFov) * ease(TurnRate);

        // Lift the eye to stay clear of the ground beneath it: quickly upwards, slowly back down.
        float target = MathF.Max(0f, eyeGround + EyeClearance - (Focus.Y - Forward.Y * EyeDistance));
        // Rises at rate 10 but falls at 2.5, so the view clears a bump at once and settles back
        // gently.
        Lift = Lift + (target - Lift) * ease(target > Lift ? LiftUpRate : LiftDownRate);
        if (Lift < 0.001f) Lift = 0f;
    }

    /// <summary>The ray from the eye through a pointer at normalised device coordinates (-1..1 each way, +Y up).</summary>
    public void PointerRay(float ndcX, float ndcY, float aspect, float fovDegrees, out Vector3 origin, out Vector3 direction)
    {
        // Half the vertical angle's tangent; ndcY of 1 reaches the top edge and ndcX of 1 the
        // right edge, scaled by the aspect.
        float tan = MathF.Tan(fovDegrees * MathF.PI / 360f);
        origin = Eye;
        direction = Vector3.Normalize(Forward + Right * (ndcX * tan * aspect) + Up * (ndcY * tan));
    }
}
