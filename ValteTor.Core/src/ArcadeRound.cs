/*
 * Simulates one round of either a three-lane runner or a kart time trial on a closed
 * eight-waypoint loop, advancing in fixed 1/120 s steps driven by real-time Advance calls. Advance
 * latches clamped steering and throttle and handles edge-triggered lane changes and kart resets.
 * It then drains a time accumulator: the countdown runs first, and after it each step ticks the
 * timers and calls StepRunner or StepKart. Both modes share Position, Speed, Distance, Score and
 * the immunity timer, and report hits and pickups through revision counters that a presentation
 * layer can poll. Collisions use swept tests, so contact anywhere along a step's motion is
 * detected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// The mode is fixed at construction, and once Phase is Finished, Advance does nothing.
/// </summary>
public sealed class ArcadeRound
{
    // Lane endless runner: three lanes along +Z, 60 real seconds.
    public const int RunnerObjectCapacity = 24;
    public const int CheckpointCount = 8;
    public const int KartLapCount = 3;
    public const float RunnerLaneWidth = 3.2f;
    public const float RunnerSeconds = 60f;
    /// <summary>
    /// Every timer, speed integration and the 60 s and 300 s limits are counted in multiples of
    /// this step, which is 120 steps per second.
    /// </summary>
    public const float FixedStep = 1f / 120f;
    public const float RunnerObstacleHalfWidth = 0.825f;
    public const float RunnerObstacleHalfDepth = 0.6f;
    public const float RunnerObstacleHeight = 1.7f;
    public const float RunnerBodyHalfWidth = 0.4f;
    public const float RunnerBodyHalfDepth = 0.4f;
    public const float RunnerStarRadius = 0.575f;
    public const float KartHalfWidth = 0.975f;
    public const float KartHalfLength = 1.1f;
    public const float KartBarrierOffset = 4.5f;
    public const float KartBarrierThickness = 0.32f;
    public const float KartRoadWidth = 8.6f;
    /// <summary>
    /// These are fixed pools. Entries are replaced by value through `with` rather than reallocated,
    /// and each is recycled 192 units ahead once passed, so the arrays never grow.
    /// </summary>
    private readonly ArcadeRunnerItem[] _obstacles = new ArcadeRunnerItem[RunnerObjectCapacity];
    private readonly ArcadeRunnerItem[] _stars = new ArcadeRunnerItem[RunnerObjectCapacity];
    private readonly IReadOnlyList<ArcadeRunnerItem> _obstacleView;
    private readonly IReadOnlyList<ArcadeRunnerItem> _starView;
    /// <summary>
    /// This holds real time received but not yet consumed by fixed steps, and carries it into the
    /// next Advance call.
    /// </summary>
    private float _accumulator;
    private float _steering;
    private float _throttle;
    /// <summary>
    /// This holds the seconds of hit immunity left. RecordHit sets it to .65 and a runner obstacle
    /// hit raises it to .9. While it is positive, contacts record no hit and cost no score or
    /// heart.
    /// </summary>
    private float _invulnerable;
    private float _lapStarted;
    /// <summary>
    /// These are the stumble seconds left after a runner obstacle hit. Runner speed is scaled by (1
    /// - stumble), so .65 right after a hit gives 35% speed, rising back to full over .65 s.
    /// </summary>
    private float _runnerStumble;
    /// <summary>
    /// This is the last discrete steer direction (-1, 0 or 1). A lane change fires only when it
    /// changes, so holding the stick moves one lane, not one lane per call.
    /// </summary>
    private int _heldLane;
    /// <summary>
    /// These are the next pattern indices for recycled obstacles and stars. Both start at the pool
    /// size, so the lane pattern continues past the first 24 items.
    /// </summary>
    private int _obstacleSequence;
    private int _starSequence;
    /// <summary>
    /// This is the previous Jump state, so a kart reset fires only on the press edge.
    /// </summary>
    private bool _jumpHeld;
    // Kart: eight waypoints for a closed road.
    private static readonly Vector3[] KartCourse =
    [
        new(0,0,-9), new(12,0,-7), new(17,0,0), new(12,0,7),
        new(0,0,9), new(-12,0,7), new(-17,0,0), new(-12,0,-7)
    ];
    public static IReadOnlyList<Vector3> Course { get; } = Array.AsReadOnly(KartCourse);
    private readonly float[] _lapTimes = new float[KartLapCount];
    public // Presentation countdown before the authority can advance.
    float Countdown { get; private set; } = 3;
    public int Lane { get; private set; } = 1;
    public int Hearts { get; private set; } = 3;
    public int NextCheckpoint { get; private set; } = 1; // checkpoint 0 is where the kart starts
    public ArcadeGameKind Kind { get; }
    public ArcadeRoundPhase Phase { get; private set; }
    public float Elapsed { get; private set; }
    public Vector3 Position { get; private set; }
    public float Yaw { get; private set; }
    public float Speed { get; private set; }
    public int Stars { get; private set; }
    public int Score { get; private set; }
    public float Distance { get; private set; }
    public int CompletedLaps { get; private set; }
    public int CheckpointsPassed { get; private set; }
    public int Resets { get; private set; }
    public bool HitFlash => _invulnerable > 0f;
    /// <summary>Presentation-only one-shot hit signals. They never influence the authoritative score.</summary>
    public float HitSeconds { get; private set; }
    /// <summary>
    /// This increments on every recorded hit, so a viewer detects a new hit by comparing it with
    /// the last value it saw. HitCount returns the same number.
    /// </summary>
    public int HitRevision { get; private set; }
    public int HitCount => HitRevision;
    public ArcadeHitKind LastHit { get; private set; }
    public Vector3 HitPosition { get; private set; }
    public float PickupSeconds { get; private set; }
    public int PickupRevision { get; private set; }
    public Vector3 PickupPosition { get; private set; }
    public IReadOnlyList<ArcadeRunnerItem> Obstacles => _obstacleView;
    public IReadOnlyList<ArcadeRunnerItem> StarsOnRoad => _starView;
    public IReadOnlyList<Vector3> Track => Course;
    private static readonly ArcadeKartObstacle[] KartSideSolids = MakeKartBarriers();
    private static readonly ArcadeKartObstacle[] KartRoadSolids = MakeKartObstacles();
    public static IReadOnlyList<ArcadeKartObstacle> KartBarriers { get; } = Array.AsReadOnly(KartSideSolids);
    public static IReadOnlyList<ArcadeKartObstacle> KartObstacles { get; } = Array.AsReadOnly(KartRoadSolids);
    /// <summary>
    /// Returns 0 both for an out-of-range lap and for a lap not yet completed, because unfinished
    /// entries stay at their default.
    /// </summary>
    public float LapTime(int lap) => lap is >= 0 and < KartLapCount ? _lapTimes[lap] : 0;
    /// <summary>
    /// Obstacles are seeded at distances 20, 28, 36… and stars at 16, 24, 32…. Each star sits one
    /// lane above the obstacle with the same index, wrapping from lane 2 to lane 0. PatternLane
    /// gives lanes 0, 1, 2, 1 for indices 0 to 3. Kart rounds start on waypoint 0, facing waypoint
    /// 1.
    /// </summary>
    public ArcadeRound(ArcadeGameKind kind)
    {
        if (kind is not (ArcadeGameKind.LaneRunner or ArcadeGameKind.KartTimeTrial)) throw new ArgumentOutOfRangeException(nameof(kind));
        Kind = kind;
        _obstacleView = Array.AsReadOnly(_obstacles);
        _starView = Array.AsReadOnly(_stars);
        for (var i = 0; i < RunnerObjectCapacity; i++)
        {
            _obstacles[i] = new((PatternLane(i)), 20 + i * 8, false);
            _stars[i] = new((PatternLane(i) + 1) % 3, 16 + i * 8, false);
        }
        _obstacleSequence = _starSequence = RunnerObjectCapacity;
        if (kind == ArcadeGameKind.KartTimeTrial)
        {
            Position = KartCourse[0];
            Yaw = Heading(KartCourse[1] - Position);
        }
    }
    private static int PatternLane(int i) => (i * 7 + i / 3) % 3;
    public Vector3 Forward => new(MathF.Sin(Yaw), 0, MathF.Cos(Yaw));
    /// <summary>
    /// In this yaw convention, 0 faces +Z and positive yaw turns toward +X, matching Forward. For
    /// example, direction (1,0,0) gives π/2.
    /// </summary>
    private static float Heading(Vector3 p) => MathF.Atan2(p.X, p.Z);

    /// <summary>Client-side visual spin of the collectible without affecting authority-validated geometry.</summary>
    public float RunnerStarYaw(int index) => Elapsed * 1.8f + index * 0.3f;

    /// <summary>
    /// Input is latched once per call and reused by every fixed step inside it. Lane and reset
    /// edges are evaluated per call, not per step, and lane changes are accepted during the
    /// countdown too.
    /// </summary>
    public void Advance(FrameInput input, float dt)
    {
        if (Phase == ArcadeRoundPhase.Finished || !float.IsFinite(dt) || dt <= 0) return;
        _steering = float.IsFinite(input.MoveS) ? Math.Clamp(input.MoveS, -1, 1) : 0;
        _throttle = float.IsFinite(input.MoveF) ? Math.Clamp(input.MoveF, -1, 1) : 0;
        // This is a dead zone: only steering beyond ±0.35 counts as a lane press.
        var lane = _steering < -.35f ? -1 : _steering > .35f ? 1 : 0;
        if (Kind == ArcadeGameKind.LaneRunner && lane != 0 && lane != _heldLane) Lane = Math.Clamp(Lane + lane, 0, 2);
        _heldLane = lane;
        if (Kind == ArcadeGameKind.KartTimeTrial && input.Jump && !_jumpHeld && Phase == ArcadeRoundPhase.Playing) ResetKart();
        _jumpHeld = input.Jump;
        // Capping dt at .25 s limits catch-up to 30 steps. The 31-iteration limit covers those
        // plus the carried remainder, and the epsilon stops float error from leaving a whole step
        // unconsumed.
        _accumulator += MathF.Min(dt, .25f);
        for (var safety = 0; safety < 31 && _accumulator + 0.0000001f >= FixedStep; safety++)
        {
            _accumulator = MathF.Max(0, _accumulator - FixedStep);
            // Countdown steps consume time without advancing Elapsed or gameplay. The step that
            // reaches zero switches to Playing, and gameplay starts on the next step.
            if (Phase == ArcadeRoundPhase.Countdown)
            {
                Countdown = MathF.Max(0, Countdown - FixedStep);
                if (Countdown < 0.0001f) { Countdown = 0; Phase = ArcadeRoundPhase.Playing; }
                continue;
            }
            // A step that ended the round stops the loop. Any time left in the accumulator is
            // never used, because Advance returns early once the round is finished.
            if (Phase == ArcadeRoundPhase.Finished) break;
            Elapsed += FixedStep;
            _invulnerable = MathF.Max(0, _invulnerable - FixedStep);
            HitSeconds = MathF.Max(0, HitSeconds - FixedStep);
            PickupSeconds = MathF.Max(0, PickupSeconds - FixedStep);
            if (Kind == ArcadeGameKind.LaneRunner) StepRunner(); else StepKart();
        }
    }

    /// <summary>
    /// The runner stays at Z 0 and progress is expressed by Distance. Items sit at absolute
    /// distances, and collisions sweep the body from (old X, old Distance) to (new X, new
    /// Distance).
    /// </summary>
    private void StepRunner()
    {
        var oldDistance = Distance;
        var oldX = Position.X;
        _runnerStumble = MathF.Max(0, _runnerStumble - FixedStep);
        // Base speed grows from 12 to 18 over the first 60 s (12 + 0.1·Elapsed, capped at +6). The
        // stumble factor reduces to 1 - stumble, for example 0.35 just after a hit.
        Speed = (12 + MathF.Min(6, Elapsed * .1f)) * (1 - .65f * _runnerStumble / .65f);
        Distance += Speed * FixedStep;
        // X slides toward the lane centre (-3.2, 0 or 3.2) at 22 units per second.
        Position = new(MoveTowards(Position.X, (Lane - 1) * RunnerLaneWidth, 22 * FixedStep), 0, 0);
        for (var i = 0; i < RunnerObjectCapacity; i++)
        {
            var o = _obstacles[i];
            // An obstacle is consumed on contact even while the runner is immune, so one obstacle
            // never costs more than one heart.
            if (!o.Consumed && SweptRunnerItem(o, oldDistance, oldX, RunnerObstacleHalfWidth, RunnerObstacleHalfDepth))
            {
                _obstacles[i] = o with { Consumed = true };
                // Setting _invulnerable after RecordHit lengthens its .65 s to .9 s. The speed cut
                // applies at once, and the stumble formula continues it from the next step.
                if (_invulnerable <= 0) { Hearts--; RecordHit(ArcadeHitKind.RunnerObstacle, new((o.Lane - 1) * RunnerLaneWidth, RunnerObstacleHeight * .5f, o.Distance - Distance), 10); _invulnerable = .9f; _runnerStumble = .65f; Speed *= .35f; if (Hearts == 0) Phase = ArcadeRoundPhase.Finished; }
            }

            var s = _stars[i];
            if (!s.Consumed && SweptRunnerStar(s, i, oldDistance, oldX))
            {
                _stars[i] = s with { Consumed = true };
                Stars++; Score += 10;
                PickupRevision++;
                PickupSeconds = .40f;
                PickupPosition = new((s.Lane - 1) * RunnerLaneWidth, 1.15f, s.Distance - Distance);
            }
            // An item more than 10 units behind moves 192 ahead (24 items × 8 spacing), which
            // keeps the spacing even. It takes the next pattern lane and is no longer marked
            // consumed.
            if (o.Distance < Distance - 10) _obstacles[i] = new(PatternLane(_obstacleSequence++), o.Distance + 192, false);
            if (s.Distance < Distance - 10) _stars[i] = new((PatternLane(_starSequence++) + 1) % 3, s.Distance + 192, false);
        }
        // The epsilon absorbs drift from summing 1/120 repeatedly. Whole distance units are added
        // to the score once, whether the round ends on time or on the last heart.
        if (Elapsed + .001f >= RunnerSeconds) { Elapsed = RunnerSeconds; Phase = ArcadeRoundPhase.Finished; }
        if (Phase == ArcadeRoundPhase.Finished) Score += (int)Distance;
    }

    /// <summary>
    /// The runner is treated as a point and the item is inflated by the body's half extents.
    /// Obstacle contact therefore means the path passes within 1.225 across and 1.0 deep of the
    /// item centre.
    /// </summary>
    private bool SweptRunnerItem(ArcadeRunnerItem item, float oldDistance, float oldX, float halfWidth, float halfDepth)
    {
        var from = new Vector2(oldX, oldDistance);
        var to = new Vector2(Position.X, Distance);
        var center = new Vector2((item.Lane - 1) * RunnerLaneWidth, item.Distance);
        return SweepRectangle(from, to, center, new(halfWidth + RunnerBodyHalfWidth, halfDepth + RunnerBodyHalfDepth), out _);
    }

    /// <summary>
    /// Stars use the oriented-box sweep because their box turns with RunnerStarYaw, while the
    /// runner body stays unrotated. Counting initial contact collects a star that already overlaps
    /// the body, even when the runner is moving out of it.
    /// </summary>
    private bool SweptRunnerStar(ArcadeRunnerItem item, int index, float oldDistance, float oldX)
    {
        var star = new ArcadeKartObstacle(new((item.Lane - 1) * RunnerLaneWidth, 1.15f, item.Distance), new(1.17f, 1.15f, .18f), RunnerStarYaw(index));
        return SweptBodyRectangle(new(oldX, 0, oldDistance), new(Position.X, 0, Distance), 0, 0, star, out _, out _, RunnerBodyHalfWidth, RunnerBodyHalfDepth, true);
    }

    private static float MoveTowards(float value, float target, float max) => value + Math.Clamp(target - value, -max, max);

    /// <summary>
    /// Speed and yaw update first. The requested move is then cut at the earliest solid contact,
    /// and only the actual movement feeds Distance, the off-track reset and the checkpoint test.
    /// </summary>
    private void StepKart()
    {
        var distanceToRoad = DistanceToTrack(Position);
        // With no throttle the kart coasts to rest at 2.4/s². Forward throttle adds up to 10/s²
        // and reverse up to 20/s², and speed stays between -4 and 18.
        Speed = _throttle == 0 ? MoveTowards(Speed, 0, 2.4f * FixedStep) : Math.Clamp(Speed + (_throttle > 0 ? _throttle * 10 : _throttle * 20) * FixedStep, -4, 18);
        // More than 3 m from the centre line (measured before this move), speed is pulled into the
        // -2 to 6 band at 20/s². For example, 18 falls to 6 in 0.6 s.
        if (distanceToRoad > 3) Speed = MoveTowards(Speed, Math.Clamp(Speed, -2, 6), 20 * FixedStep);
        Vector2 hitNormal;
        var oldYaw = Yaw;
        // The turn rate is steering × (0.6 + 0.11·min(|Speed|, 12)) rad/s, which is 1.92 rad/s at
        // speed 12. The sign term reverses steering when reversing and stops turning below 0.1.
        Yaw += _steering * (.6f + MathF.Min(MathF.Abs(Speed), 12) * .11f) * (Speed > .1f ? 1 : Speed < -.1f ? -1 : 0) * FixedStep;
        var previous = Position;
        var requested = Position + Forward * Speed * FixedStep;
        Position = requested;
        // Contact fractions lie in 0 to 1, so 2 means no hit yet, and each Check keeps only an
        // earlier contact.
        var first = 2f;
        hitNormal = default;
        var hitKind = ArcadeHitKind.None;
        void Check(ArcadeKartObstacle solid, ArcadeHitKind kind)
        {
            if (!SweptBodyRectangle(previous, requested, oldYaw, Yaw, solid, out var at, out var normal)) return;
            if (at < first) { first = at; hitNormal = normal; hitKind = kind; }
        }
        foreach (var barrier in KartSideSolids) Check(barrier, ArcadeHitKind.KartBarrier);
        foreach (var obstacle in KartRoadSolids) Check(obstacle, ArcadeHitKind.KartObstacle);
        if (hitKind != ArcadeHitKind.None)
        {
            // The kart stops just short of the contact fraction and is nudged 0.025 along the
            // contact normal, leaving a small gap from the solid.
            Position = Vector3.Lerp(previous, requested, MathF.Max(0, first - .001f)) + new Vector3(hitNormal.X, 0, hitNormal.Y) * .025f;
            Speed *= .22f;
            if (_invulnerable <= 0) RecordHit(hitKind, Position + Forward * .8f, 25);
        }
        Distance += Vector3.Distance(previous, Position);
        // A non-finite position, or straying more than 9 m from the centre line, sends the kart
        // back to its last checkpoint. This skips the checkpoint and time-limit checks for the
        // step.
        if (!Finite(Position) || DistanceToTrack(Position) > 9) { ResetKart(); return; }
        // Only the next expected checkpoint is tested, so checkpoints must be taken in order. A
        // lap completes when waypoint 0 is crossed after waypoints 1 to 7.
        if (CrossesCheckpoint(previous, Position, NextCheckpoint))
        {
            CheckpointsPassed++;
            Score += 100;
            if (NextCheckpoint == 0)
            {
                // CompletedLaps is below 3 here because the round ends at 3, so the index stays in
                // range.
                _lapTimes[CompletedLaps] = Elapsed - _lapStarted;
                _lapStarted = Elapsed;
                CompletedLaps++;
                Score += 500;
                // The cast applies before the × 10. For example, finishing at 95.4 s adds
                // (int)204.6 × 10 = 2040.
                if (CompletedLaps == KartLapCount) { Score += (int)MathF.Max(0, 300 - Elapsed) * 10; Phase = ArcadeRoundPhase.Finished; return; }
            }
            NextCheckpoint = (NextCheckpoint + 1) % CheckpointCount;
        }
        if (Elapsed >= 300) { Elapsed = 300; Phase = ArcadeRoundPhase.Finished; }
    }
    /// <summary>
    /// Both modes use this. It raises the presentation signal, starts .65 s of immunity and
    /// subtracts the penalty, with the score floored at 0.
    /// </summary>
    private void RecordHit(ArcadeHitKind kind, Vector3 position, int penalty)
    {
        LastHit = kind;
        HitPosition = position;
        HitSeconds = .45f;
        HitRevision++;
        _invulnerable = .65f;
        Score = Math.Max(0, Score - penalty);
    }

    /// <summary>
    /// Builds two walls per segment, 4.5 m either side of the centre line along the heading's
    /// right-hand perpendicular (j=0 gives -4.5, j=1 gives +4.5). Each wall extends 0.5 m past both
    /// segment ends.
    /// </summary>
    private static ArcadeKartObstacle[] MakeKartBarriers()
    {
        var barriers = new ArcadeKartObstacle[16];
        for (var i = 0; i < 8; i++)
        {
            var start = KartCourse[i]; var end = KartCourse[(i + 1) % 8];
            var delta = end - start; var yaw = Heading(delta); var side = new Vector3(MathF.Cos(yaw), 0, -MathF.Sin(yaw));
            for (var j = 0; j < 2; j++) barriers[i*2+j] = new((start + end) * .5f + side * ((j*2-1) * KartBarrierOffset) + new Vector3(0, .2f, 0), new(KartBarrierThickness, .4f, delta.Length() + 1), yaw);
        }
        return barriers;
    }

    /// <summary>
    /// Places a 0.9 m block on segments 0, 2, 4 and 6, 2.5 m off the centre line. It sits right on
    /// segments 0 and 4 and left on 2 and 6.
    /// </summary>
    private static ArcadeKartObstacle[] MakeKartObstacles()
    {
        var result = new ArcadeKartObstacle[4];
        for (var i = 0; i < result.Length; i++)
        {
            var index = i * 2;
            var a = KartCourse[index]; var b = KartCourse[(index + 1) % 8];
            var yaw = Heading(b - a); var side = new Vector3(MathF.Cos(yaw), 0, -MathF.Sin(yaw));
            // Obstacles alternate sides of the road.
            result[i] = new((a + b) * .5f + side * (i % 2 == 0 ? 2.5f : -2.5f) + new Vector3(0, .55f, 0), new(.9f, 1.1f, .9f), yaw);
        }
        return result;
    }

    /// <summary>Liang-Barsky intersection for a moving point against an inflated axis-aligned rectangle.</summary>
    private static bool SweepRectangle(Vector2 from, Vector2 to, Vector2 centre, Vector2 half, out float at)
    {
        var p = from - centre; var d = to - from;
        var near = 0f; var far = 1f;
        for (var i = 0; i < 2; i++)
        {
            var point = i == 0 ? p.X : p.Y;
            var delta = i == 0 ? d.X : d.Y;
            var limit = i == 0 ? half.X : half.Y;
            if (MathF.Abs(delta) < 0.00000001f)
            {
                if (MathF.Abs(point) > limit) { at = 0; return false; }
                continue;
            }
            var a = (-limit - point) / delta;
            var b = (limit - point) / delta;
            if (a > b) (a, b) = (b, a);
            near = MathF.Max(near, a); far = MathF.Min(far, b);
            if (near > far) { at = 0; return false; }
        }
        at = near; return true;
    }

    /// <summary>Finds the earliest contact between the kart's oriented rectangle and a static inflated box.</summary>
    private static bool SweptBodyRectangle(Vector3 from, Vector3 to, float oldYaw, float yaw, ArcadeKartObstacle solid, out float at, out Vector2 normal, float halfWidth = KartHalfWidth, float halfLength = KartHalfLength, bool includeInitialContact = false)
    {
        // Interpolated-yaw SAT: the sweep uses the mean yaw, padded by how far the corners
        // can move while turning, so a fast turn cannot skip through a thin wide barrier.
        var mid = (oldYaw + yaw) * .5f;
        var right = new Vector2(MathF.Cos(mid), -MathF.Sin(mid));
        var forward = new Vector2(MathF.Sin(mid), MathF.Cos(mid));
        var obstacleRight = new Vector2(MathF.Cos(solid.Yaw), -MathF.Sin(solid.Yaw));
        var obstacleForward = new Vector2(MathF.Sin(solid.Yaw), MathF.Cos(solid.Yaw));
        var from2 = new Vector2(from.X - solid.Position.X, from.Z - solid.Position.Z);
        var delta = new Vector2(to.X - from.X, to.Z - from.Z);
        var near = 0f; var far = 1f; var bestGap = float.MaxValue;
        normal = default; var bestNormal = default(Vector2);
        // For example, a turn of 1.92 rad/s over one step (0.016 rad), with the kart's 1.47 m half
        // diagonal, pads each axis by about 0.012 m.
        var yawAllowance = MathF.Abs(yaw - oldYaw) * MathF.Sqrt(halfWidth * halfWidth + halfLength * halfLength) * .5f;
        var interpolatedOverlap = true;
        for (var axisIndex = 0; axisIndex < 4; axisIndex++)
        {
            var axis = axisIndex switch { 0 => right, 1 => forward, 2 => obstacleRight, _ => obstacleForward };
            // This is the sum of both boxes' half extents projected on the axis, plus the
            // allowance. The axis separates the boxes only while the centre distance exceeds it.
            var missShadow = halfWidth * MathF.Abs(Vector2.Dot(axis, right)) + halfLength * MathF.Abs(Vector2.Dot(axis, forward))
                + solid.Size.X * .5f * MathF.Abs(Vector2.Dot(axis, obstacleRight)) + solid.Size.Z * .5f * MathF.Abs(Vector2.Dot(axis, obstacleForward)) + yawAllowance;
            var center = Vector2.Dot(from2, axis);
            var relative = Vector2.Dot(delta, axis);
            var lead = missShadow - MathF.Abs(center); // positive means overlap at t=0 on this contact-normal axis
            if (lead < 0) interpolatedOverlap = false;
            // Tracks the axis of least starting penetration, with the normal pointing from the
            // solid toward the body. It is used only if the body overlaps on every axis at the
            // start.
            if (lead < bestGap) { bestGap = lead; bestNormal = axis * (center >= 0 ? 1 : -1); }
            if (MathF.Abs(relative) < 0.00000001f)
            {
                if (MathF.Abs(center) > missShadow) { at = 0; return false; }
                continue;
            }
            var a = (-missShadow - center) / relative;
            var b = (missShadow - center) / relative;
            if (a > b) (a, b) = (b, a);
            // The normal comes from the axis the body enters last, pointing against the motion
            // along that axis.
            if (a > near) { near = a; normal = axis * (relative > 0 ? -1 : 1); }
            far = MathF.Min(far, b);
            if (near > far) { at = 0; return false; }
        }
        // A body already overlapping at sweep start may move away; moving further in is still blocked.
        if (interpolatedOverlap) { normal = bestNormal; if (!includeInitialContact && Vector2.Dot(delta, normal) > 0) { at = 0; return false; } }
        // A hit needs a unit-length normal. The zero default, left when no axis set one, is
        // rejected.
        at = near; return normal.LengthSquared() > .5f;
    }

    /// <summary>Crossing of the checkpoint plane from behind to in front, within 4.5m of the checkpoint.</summary>
    public bool CrossesCheckpoint(Vector3 from, Vector3 to, int checkpoint)
    {
        if (checkpoint is < 0 or >= CheckpointCount || !Finite(from) || !Finite(to)) return false;
        var point = KartCourse[checkpoint];
        var tangent = Vector3.Normalize(point - KartCourse[(checkpoint + 7) % 8]);
        var a = Vector3.Dot(from - point, tangent);
        var b = Vector3.Dot(to - point, tangent);
        if (a > 0 || b < 0 || b - a < 0.00001f) return false;
        // -a/(b-a) is the fraction of the move where the path meets the plane. For example, a=-1
        // and b=3 give 0.25.
        var hit = Vector3.Lerp(from, to, -a / (b - a));
        return Vector3.DistanceSquared(hit, point) <= 20.25f; // 4.5m radius around the checkpoint
    }
    /// <summary>
    /// (NextCheckpoint + 7) % 8 is the last checkpoint passed, and gives 7 when NextCheckpoint is
    /// 0. The lap timer keeps running, and each reset costs 25 points, floored at 0.
    /// </summary>
    public void ResetKart()
    {
        if (Kind != ArcadeGameKind.KartTimeTrial) return;
        var checkpoint = (NextCheckpoint + 7) % 8;
        Position = KartCourse[checkpoint];
        Yaw = Heading(KartCourse[NextCheckpoint] - Position);
        Speed = 0;
        Resets++;
        Score = Math.Max(0, Score - 25);
    }
    /// <summary>
    /// Height is ignored, so only horizontal distance counts toward the off-road and reset
    /// thresholds.
    /// </summary>
    public static float DistanceToTrack(Vector3 p) => Vector3.Distance(new(p.X, 0, p.Z), ClosestTrackPoint(p));
    /// <summary>
    /// Projects onto each segment of the closed loop, clamping the parameter to that segment, and
    /// keeps the nearest projection.
    /// </summary>
    private static Vector3 ClosestTrackPoint(Vector3 p)
    {
        var best = float.MaxValue; p.Y = 0; Vector3 result = default;
        for (var i = 0; i < KartCourse.Length; i++)
        {
            var a = KartCourse[i]; var ab = KartCourse[(i + 1) % 8] - a;
            var t = Math.Clamp(Vector3.Dot(p - a, ab) / ab.LengthSquared(), 0, 1);
            var q = a + ab * t; var d = Vector3.DistanceSquared(p, q); if (d < best) { best = d; result = q; }
        }
        return result;
    }
    private static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
}
