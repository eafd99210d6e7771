/*
 * Simulates a craft's flight near planetary bodies, from a landed start through powered flight to
 * touchdown and exit. Advance splits each frame into equal substeps. In each substep Integrate
 * turns the orientation, adds gravity and thrust, and applies braking, homing and landing assist.
 * It then caps speed and limits the move at the world boundary. Last, it sweeps the collider
 * against terrain, which can record a wall contact or a touchdown. Landed, Time and the liftoff
 * stamp carry state between substeps; Time only advances after a whole Advance call. TryExit works
 * only on a landed, still craft, and Restore reloads the fields a snapshot holds.
 */
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// Continuous real-scale flight.  Altitude denotes the distance from the
/// nearest body's surface to the player's collider surface, i.e. the body
/// altitude of the collider centre minus the collider radius.
/// Flight uses the real gravity fields in <see cref="PlanetaryUniverse"/>.
/// </summary>
public sealed class ContinuousPlanetaryFlight
{
    /// <summary>
    /// Used both as the sweep radius and as the offset subtracted in Altitude, so zero altitude
    /// means the sphere touches the surface.
    /// </summary>
    public const double ColliderRadius = 1.05;
    public const double MaxSpeed = 120000;
    public const double GroundSpeed = 40;
    public const double ThrustAcceleration = 36;          // earth thrust reference
    public const double SpaceAcceleration = 12000;        // near-space reference
    public const double BrakeAcceleration = 70;
    /// <summary>
    /// CruiseBlend ramps from 0 at this altitude to 1 at FullCruiseAltitude, so below 200 m the
    /// speed limit is 40 m/s and thrust is 36 m/s².
    /// </summary>
    public const double CruiseStartAltitude = 200;
    public const double FullCruiseAltitude = 3000;
    /// <summary>
    /// Bounds the substep count that Advance derives from MaxStepSeconds, so one call never
    /// integrates more than 32 times.
    /// </summary>
    public const int MaxSubsteps = 32;
    public const double MaxStepSeconds = 1.0 / 120.0;
    public const float TurnRate = 1.25f; // radians/second baseline.
    /// <summary>Altitude below which an unpowered, unbraked descent is assisted.</summary>
    public const double LandingAssistAltitude = 60;
    public const double TouchdownSpeed = 2;
    /// <summary>Terrain-homing band: within it, a set landing target is
    /// steered toward laterally.</summary>
    public const double HomingRadius = 400;
    public const double HomingAltitude = 600;
    public const double HomingSpeed = 12;
    public const double HomingAcceleration = 6;

    private readonly PlanetaryUniverse _universe;
    /// <summary>
    /// Stamped with Time when a landed craft takes off; touchdown subtracts it to get
    /// LastFlightSeconds.
    /// </summary>
    private double _liftoffTime;

    public PlanetVector Position { get; private set; }
    public PlanetVector Velocity { get; private set; }
    public Quaternion Orientation { get; private set; }
    public bool Landed { get; private set; }
    public bool Thrusting { get; private set; }
    /// <summary>
    /// Negative infinity until the first touchdown, so comparisons against Time treat it as
    /// infinitely long ago.
    /// </summary>
    public double TouchdownTime { get; private set; } = double.NegativeInfinity;
    public SpaceBody LandedBody { get; private set; }
    public double Time { get; private set; }
    public int LastSubsteps { get; private set; }
    public long TotalSteps { get; private set; }
    public int Touchdowns { get; private set; }
    public double LastTouchdownSpeed { get; private set; }
    public double LastFlightSeconds { get; private set; }
    public PlanetSweepHit LastBlockingContact { get; private set; }
    public BlockType LastBlockingBlock { get; private set; }
    /// <summary>
    /// Starts at negative infinity so ThrustBlocked stays false until a wall contact has been
    /// recorded.
    /// </summary>
    public double LastBlockingTime { get; private set; } = double.NegativeInfinity;
    /// <summary>A recent thrust into a wall-like contact while still airborne.</summary>
    public bool ThrustBlocked => Time - LastBlockingTime < 0.5 &&
        Math.Abs(PlanetVector.Dot(Velocity, LastBlockingContact.Normal)) < 2 && !Landed;
    /// <summary>Current flight has reached the simulation's finite world limit.</summary>
    public bool AtUniverseBoundary { get; private set; }

    /// <summary>
    /// The craft's local +Y axis; because Upright maps +Y onto the body's up, an upright craft
    /// thrusts straight away from the surface.
    /// </summary>
    public PlanetVector ThrustDirection => PlanetVector.From(Vector3.Transform(Vector3.UnitY, Orientation)).Normalized;

    public PlanetBody NearestBody => _universe.NearestBody(Position);
    public double Altitude => _universe.Altitude(Position) - ColliderRadius;
    /// <summary>
    /// Same blend as the clamp in Integrate; at 1600 m CruiseBlend is 0.5, giving 40 + 119960 × 0.5
    /// = 60020 m/s.
    /// </summary>
    public double CurrentSpeedLimit => GroundSpeed + (MaxSpeed - GroundSpeed) * CruiseBlend(Altitude);
    public PlanetFlightSnapshot Snapshot => new(Position, Velocity, Orientation, Landed, LandedBody, Time);

    public ContinuousPlanetaryFlight(PlanetaryUniverse universe, PlanetVector position, Quaternion orientation)
    {
        _universe = universe ?? throw new ArgumentNullException(nameof(universe));
        if (!PlanetaryRuntime.ValidGlobalPosition(position) || !Finite(orientation))
            throw new ArgumentOutOfRangeException(nameof(position));
        Position = position;
        Orientation = Quaternion.Normalize(orientation);
        // Set even though Landed starts false, so TryExit and Snapshot always have a body to refer
        // to.
        LandedBody = universe.NearestBody(position).Id;
    }

    /// <summary>
    /// Starts the collider 2 cm above the surface point, then pushes it outward 4 cm per try, up to
    /// 32 tries (1.28 m), while a zero-length sweep still overlaps terrain.
    /// </summary>
    public static ContinuousPlanetaryFlight OnSurface(
        PlanetaryUniverse universe, SpaceBody body, PlanetVector direction)
    {
        PlanetVector normal = direction.Normalized;
        var position = universe.SurfacePoint(body, normal) + normal * (ColliderRadius + 0.02);
        for (int i = 0; i < 32 &&
             universe.SweepSphere(position, position, ColliderRadius).Hit; i++)
            position += normal * 0.04; // bounded push out of overlapping terrain
        return new ContinuousPlanetaryFlight(
            universe, position, Upright(normal)) { Landed = true, LandedBody = body };
    }

    /// <summary>
    /// Builds the shortest rotation taking +Y onto up: axis Y×n, angle atan2(|Y×n|, Y·n). For up =
    /// +X the axis is −Z and the angle π/2, which carries +Y to +X. When up is parallel to Y the
    /// axis vanishes, so it returns the identity, or a half turn about X when up points down.
    /// </summary>
    public static Quaternion Upright(PlanetVector up)
    {
        var n = up.Normalized;
        double cos = Math.Clamp(n.Y, -1.0, 1.0);
        var axis = PlanetVector.Cross(PlanetVector.UnitY, n);
        double sin = axis.Length;
        if (sin < 1e-14)
            return cos < 0 ? Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI)
                : Quaternion.Identity;
        return Quaternion.Normalize(
            Quaternion.CreateFromAxisAngle(axis.Normalized.ToVector3(), (float)Math.Atan2(sin, cos)));
    }

    public void Advance(PlanetFlightInput input, double seconds)
    {
        // The 0.25 s cap plus MaxStepSeconds keeps each substep near 1/120 s.
        if (!double.IsFinite(seconds) || seconds < 0 || seconds > 0.25)
            throw new ArgumentOutOfRangeException(nameof(seconds));
        if (!Finite(input)) throw new ArgumentOutOfRangeException(nameof(input));
        // Computed before the zero-length early return, so the flag follows input even on a
        // zero-second call.
        Thrusting = input.Throttle > 0.01f && !input.Brake && !AtUniverseBoundary;
        if (seconds == 0) { LastSubsteps = 0; return; }
        // A 1/60 s frame gives exactly two substeps of 1/120 s; longer frames get more, equally
        // sized.
        LastSubsteps = Math.Min(MaxSubsteps, (int)Math.Ceiling(seconds / MaxStepSeconds));
        double dt = seconds / LastSubsteps;
        for (int i = 0; i < LastSubsteps; i++) Integrate(input, dt);
        // Added only after the loop, so liftoff, blocking and touchdown stamps within one call all
        // read the time at the start of the call.
        Time += seconds;
        TotalSteps += LastSubsteps;
    }

    private void Integrate(PlanetFlightInput input, double dt)
    {
        float pitch = Math.Clamp(input.Pitch, -1f, 1f);
        float yaw = Math.Clamp(input.Yaw, -1f, 1f);
        float roll = Math.Clamp(input.Roll, -1f, 1f);
        // Rotations are right-multiplied, so they act about the craft's own axes. Roll turns about
        // local Y, the thrust axis; full stick for 1/120 s turns about 0.0104 rad.
        float angle = TurnRate * (float)dt;
        var delta =
            Quaternion.CreateFromAxisAngle(Vector3.UnitX, pitch * angle) *
            Quaternion.CreateFromAxisAngle(Vector3.UnitZ, -yaw * angle) *
            Quaternion.CreateFromAxisAngle(Vector3.UnitY, roll * angle);
        Orientation = Quaternion.Normalize(Orientation * delta);

        double throttle = Math.Clamp(input.Throttle, 0f, 1f);
        // An idle landed craft is frozen in place: no gravity, no sweep, and braking only levels
        // it toward upright at rate 3 per second.
        if (Landed && throttle <= 0.01)
        {
            Velocity = PlanetVector.Zero;
            if (input.Brake)
                Orientation = Quaternion.Slerp(
                    Orientation, Upright(NearestBody.Up(Position)), (float)Math.Min(1, dt * 3));
            return;
        }
        if (Landed) _liftoffTime = Time;
        Landed = false;
        double blend = CruiseBlend(Altitude);
        // Thrust scales from 36 m/s² on the ground to 12000 m/s² at full cruise altitude.
        double thrust = ThrustAcceleration + (SpaceAcceleration - ThrustAcceleration) * blend;
        var acceleration = _universe.Gravity(Position) + ThrustDirection * (throttle * thrust);
        if (input.Brake)
        {
            // Braking cancels gravity, then steers velocity toward a target of zero, or below 80 m
            // without throttle toward a 3 m/s sink along −up.
            acceleration -= _universe.Gravity(Position);
            var drift = PlanetVector.Zero;
            if (Altitude < 80 && throttle == 0)
            {
                var bodyUp = NearestBody.Up(Position);
                drift = -bodyUp * 3;
                Orientation = Quaternion.Slerp(Orientation, Upright(bodyUp), (float)Math.Min(1, dt * 2.5));
            }
            var correction = drift - Velocity;
            double correctionLength = correction.Length;
            // The cap grows from 70 to 24000 m/s². Dividing the correction by dt limits one
            // substep to exactly reaching the target velocity, never overshooting it.
            double cap = BrakeAcceleration + (2 * SpaceAcceleration - BrakeAcceleration) * blend;
            if (correctionLength > 1e-8)
                acceleration += correction / correctionLength * Math.Min(cap, correctionLength / dt);
        }
        Velocity += acceleration * dt;

        // Without throttle or brake, a set landing target is steered toward,
        // and the landing assist takes the remaining pad distance into account.
        double padDistance = !input.Brake && throttle <= 0.01 ? HomeOnLandingTarget(dt) : -1;
        bool homing = padDistance >= 0;
        if (!input.Brake && throttle <= 0.01 && Altitude < LandingAssistAltitude)
            AssistLanding(input, dt, homing, padDistance);

        double speed = Velocity.Length;
        double limit = GroundSpeed + (MaxSpeed - GroundSpeed) * blend;
        if (speed > limit) Velocity *= limit / speed;

        // Velocity is zeroed at the boundary. The flag clears only once every coordinate is back
        // below the threshold, and Restore uses that same threshold.
        var request = PlanetaryRuntime.ConstrainStep(Position, Position + Velocity * dt, out bool outside);
        if (outside)
        {
            // Stop at the world boundary; terrain collision is handled by the
            // sweep below.
            AtUniverseBoundary = true;
            Velocity = PlanetVector.Zero;
        }
        else if (Math.Max(Math.Abs(Position.X), Math.Max(Math.Abs(Position.Y),
                 Math.Abs(Position.Z))) < 9.99999999999e+11)
            AtUniverseBoundary = false;
        var hit = _universe.SweepSphere(Position, request, ColliderRadius);
        if (!hit.Hit) { Position = request; return; }

        // Leaves a 2 mm gap off the contact and removes only the inward velocity component, so the
        // craft slides along the surface.
        Position = hit.Point + hit.Normal * 0.002;
        double inward = PlanetVector.Dot(Velocity, hit.Normal);
        if (inward < 0) Velocity -= hit.Normal * inward;
        var up = PlanetaryUniverse.Body(hit.Body).Up(Position);
        // A lateral surface is a wall / cliff.  Both conditions are required
        // so ordinary ascent along a normal is never reported as a blockage.
        if (throttle > 0.05 && PlanetVector.Dot(hit.Normal, up) <= 0.35)
        {
            LastBlockingContact = hit;
            LastBlockingBlock = _universe.Sample(hit.Point - hit.Normal * 1.1);
            LastBlockingTime = Time;
        }

        double vertical = PlanetVector.Dot(Velocity, up);
        // Touchdown needs a floor-like face and either braking, speed under 5 m/s, or coasting
        // without climbing. A coasting craft sinking at 8 m/s lands; one thrusting at 8 m/s slides
        // instead.
        if (PlanetVector.Dot(hit.Normal, up) > 0.35 &&
            (input.Brake || Velocity.Length < 5 || (vertical <= 0 && throttle <= 0.01)))
        {
            LastTouchdownSpeed = Velocity.Length;
            LastFlightSeconds = Time - _liftoffTime;
            TouchdownTime = Time;
            ++Touchdowns;
            Velocity = PlanetVector.Zero;
            Landed = true;
            LandedBody = hit.Body;
            if (input.Brake) Orientation = Upright(up);
        }
    }

    /// <summary>
    /// Caps the sink rate at 2 + 0.45 × altitude, e.g. 11 m/s at 20 m. While homing more than 1.5 m
    /// from the pad below 12 m, it is capped to (altitude − 6) × 0.5 instead. That is 2 m/s at 10 m
    /// and zero at or below 6 m, so the descent pauses until the pad is reached. The upward
    /// correction per substep is at most 70 × dt.
    /// </summary>
    private void AssistLanding(PlanetFlightInput input, double dt, bool homing, double padDistance)
    {
        var up = NearestBody.Up(Position);
        double altitude = Math.Max(0, Altitude);
        double vertical = PlanetVector.Dot(Velocity, up);

        // Limit the sink rate by altitude; while homing with distance left to
        // the pad, the last metres of descent are slowed further.
        double budget = 2 + altitude * 0.45;
        if (homing && padDistance > 1.5 && altitude < 12.0)
            budget = Math.Min(budget, Math.Max(0, altitude - 6) * 0.5);
        if (vertical < -budget)
            Velocity += up * Math.Min(-budget - vertical, BrakeAcceleration * dt);

        if (altitude < 25)
        {
            var horizontal = Velocity - up * PlanetVector.Dot(Velocity, up);
            // Without homing, lateral drift below 25 m decays at 1.2 per second; while homing,
            // HomeOnLandingTarget owns the lateral velocity.
            if (!homing) Velocity -= horizontal * Math.Min(1, dt * 1.2);
            if (input.Pitch == 0 && input.Yaw == 0 && input.Roll == 0)
                Orientation = Quaternion.Slerp(Orientation, Upright(up), (float)Math.Min(1, dt * 1.5));
        }
    }

    /// <summary>
    /// Null disables homing; the position is compared against Position in world coordinates.
    /// </summary>
    public PlanetVector? LandingTarget { get; set; }

    /// <summary>Steers the horizontal velocity toward the landing target when
    /// it is set and within the homing band, at a speed capped by the
    /// remaining distance.  Returns the lateral distance when homing is
    /// active, otherwise -1.</summary>
    private double HomeOnLandingTarget(double dt)
    {
        if (LandingTarget is not { } target || Altitude > HomingAltitude) return -1;
        var up = NearestBody.Up(Position);
        var toTarget = target - Position;
        var lateral = toTarget - up * PlanetVector.Dot(toTarget, up);
        double distance = lateral.Length;
        if (distance > HomingRadius) return -1;

        // Desired lateral speed is min(12, 0.8 × distance), e.g. 4 m/s at 5 m. Within 5 cm it is
        // zero, so the craft settles instead of oscillating. The change per substep is capped at 6
        // × dt.
        var desired = distance > 0.05
            ? lateral * (Math.Min(HomingSpeed, distance * 0.8) / distance)
            : PlanetVector.Zero;
        var horizontal = Velocity - up * PlanetVector.Dot(Velocity, up);
        var correction = desired - horizontal;
        double magnitude = correction.Length;
        if (magnitude > 1e-9)
            Velocity += correction * (Math.Min(magnitude, HomingAcceleration * dt) / magnitude);
        return distance;
    }

    /// <summary>
    /// Finds a spot to step out around the landed craft: eight directions
    /// around the hull are probed down to the landed body's surface, and each
    /// candidate is raised in small steps until a standing player fits.
    /// Nothing is invented where no surface is found.
    /// </summary>
    public bool TryExit(out PlanetVector playerFeet, out PlanetVector up)
    {
        up = NearestBody.Up(Position);
        playerFeet = Position;
        // Fails unless landed, nearly still, over the landed body, and with ground within 2.1 m
        // below the collider surface. On failure, playerFeet is the craft position and up is the
        // nearest body's up.
        if (!Landed || Velocity.Length > 0.5) return false;
        // Only exit onto the body landed on, with ground just below the hull.
        if (NearestBody.Id != LandedBody ||
            !_universe.Raycast(Position, -up, ColliderRadius + 2.1, false).Hit) return false;

        var forward = PlanetVector.From(Vector3.Transform(Vector3.UnitZ, Orientation));
        // The probe ring is oriented by the craft's forward projected onto the ground plane, with
        // a fixed fallback when that projection points along up.
        var tangent = (forward - up * PlanetVector.Dot(forward, up)).Normalized;
        if (Math.Abs(PlanetVector.Dot(tangent, up)) > 0.99)
            tangent = PlanetVector.Cross(up, PlanetVector.UnitX).Normalized;
        var body = PlanetaryUniverse.Body(LandedBody);

        for (int i = 0; i < 8; i++)
        {
            double angle = i * Math.PI * 2 / 8;
            var side = PlanetVector.Cross(up, tangent).Normalized;
            var direction = (tangent * Math.Cos(angle) + side * Math.Sin(angle)) * 3;
            // Probes start 3 m out and 2 m above centre and reach 6 m down, so ground from 2 m
            // above to 4 m below the centre is accepted.
            var ray = _universe.Raycast(Position + direction + up * 2, -up, 6, false);
            if (!ray.Hit || ray.Cell.Body != body.Id) continue;
            var surface = ray.Point;
            var normal = body.Up(surface);
            var candidate = surface + normal * 0.025;

            for (int retry = 0; retry < 20; retry++)
            {
                // Three 0.32 m spheres at 0.35, 0.9 and 1.45 m stand in for a standing body. Up to
                // 20 raises of 2.5 cm lift a candidate at most 0.5 m.
                var low = candidate + normal * 0.35;
                var middle = candidate + normal * 0.9;
                var high = candidate + normal * 1.45;
                if (!_universe.SweepSphere(low, low, 0.32).Hit &&
                    !_universe.SweepSphere(middle, middle, 0.32).Hit &&
                    !_universe.SweepSphere(high, high, 0.32).Hit)
                {
                    playerFeet = candidate;
                    up = normal;
                    return true;
                }
                candidate += normal * 0.025; // expand only along this same surface normal
            }
        }
        return false;
    }

    /// <summary>
    /// Returns false with no state changed when any field is invalid. On success, counters,
    /// LandingTarget, the liftoff stamp and blocking data keep their current values.
    /// </summary>
    public bool Restore(PlanetFlightSnapshot snapshot)
    {
        if (!PlanetaryRuntime.ValidGlobalPosition(snapshot.Position) ||
            !snapshot.Velocity.IsFinite || snapshot.Velocity.Length > MaxSpeed + 0.01 ||
            !Finite(snapshot.Orientation) || !double.IsFinite(snapshot.Time) || snapshot.Time < 0 ||
            !SpaceWorlds.IsBodyValid(snapshot.LandedBody)) return false;
        Position = snapshot.Position;
        Velocity = snapshot.Velocity;
        Thrusting = false;
        AtUniverseBoundary = Math.Max(Math.Abs(Position.X), Math.Max(Math.Abs(Position.Y),
            Math.Abs(Position.Z))) >= 9.99999999999e+11;
        // A nearly unit quaternion is kept as-is, so a saved orientation reloads bit-identical.
        Orientation = MathF.Abs(snapshot.Orientation.LengthSquared() - 1) < 1e-5f
            ? snapshot.Orientation : Quaternion.Normalize(snapshot.Orientation);
        Landed = snapshot.Landed;
        LandedBody = snapshot.LandedBody;
        Time = snapshot.Time;
        return true;
    }

    /// <summary>
    /// Rejects near-zero length because normalizing it would divide by almost nothing.
    /// </summary>
    private static bool Finite(Quaternion q) => float.IsFinite(q.X) && float.IsFinite(q.Y)
        && float.IsFinite(q.Z) && float.IsFinite(q.W) && float.IsFinite(q.LengthSquared()) && q.LengthSquared() > 1e-10f;
    private static bool Finite(PlanetFlightInput input) => float.IsFinite(input.Throttle)
        && float.IsFinite(input.Pitch) && float.IsFinite(input.Yaw) && float.IsFinite(input.Roll);
    /// <summary>
    /// Smoothstep from 0 to 1 across 200–3000 m; at 900 m, t = 0.25 gives 0.0625 × 2.5 = 0.15625.
    /// </summary>
    private static double CruiseBlend(double altitude)
    {
        double t = Math.Clamp((altitude - CruiseStartAltitude)
            / (FullCruiseAltitude - CruiseStartAltitude), 0, 1);
        return t * t * (3 - 2 * t);
    }
}
