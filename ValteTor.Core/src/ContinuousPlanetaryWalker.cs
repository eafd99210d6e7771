/*
 * Simulates a player body moving over planets in absolute coordinates, with "up" taken from the
 * nearest body or latched while near a core. Each Advance call validates input, resolves
 * edge-triggered jumps, air gestures and crouch, then splits the frame into substeps of about
 * 1/120 s. Each substep runs Integrate, which turns the input, water, flight or gravity into a
 * velocity. It then moves a three-sphere capsule through CapsuleSweep, with step-up, swim-bank and
 * slide resolution. Water depth comes from walking voxel faces upward and is cached briefly, keyed
 * on the universe revision and import delegate. Snapshot and Restore round-trip the state without
 * crouch.
 */
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// Planet-coordinate movement and third-person body ported from the accepted
/// single-planet walker and camera behavior. Stored positions stay absolute;
/// all probing is relative to the current planet core origin.
/// </summary>
public sealed class ContinuousPlanetaryWalker
{
    public const double Radius = .32, StandingHeight = 1.8, CrouchingHeight = 1.2;
    public const double JumpSpeed = 6, EarthGravity = 9.81, DoubleJumpSpeed = 5.4;
    public const double StandingEyeHeight = 1.74f, CrouchingEyeHeight = 1.05;
    private readonly PlanetaryUniverse _universe;
    /// <summary>
    /// Within this distance of a body's center, the up axis is latched into _coreUp instead of
    /// being recomputed from the feet on every read.
    /// </summary>
    private const double CoreOrientationRadius = 8;
    /// <summary>
    /// LedgeGripSeconds is how long after leaving the ground GravityFeel keeps the full gravity
    /// ratio. FeelFadeStart and FeelFadeEnd are the altitude band over which the heavier feel fades
    /// out.
    /// </summary>
    private const double LedgeGripSeconds = .5, FeelFadeStart = 600, FeelFadeEnd = 1200;
    private const double WaterProbeEpsilon = 1e-6, WaterCacheSeconds = .15, MaximumWaterProbeDistance = 64;
    private PlanetVector? _coreUp;
    private bool _jumpHeld, _jumpAirborne, _doubleJump;
    /// <summary>
    /// The water cache age starts at infinity, so the first depth probe always misses the cache.
    /// </summary>
    private double _groundGrace, _ledgeGrip = LedgeGripSeconds, _waterCacheAge = double.PositiveInfinity;
    private long _waterCacheRevision;
    private bool _waterCached, _waterTopKnown;
    private int _waterFaceAxis;
    private PlanetCell _waterWetCell, _waterFaceCell;
    private PlanetVector _waterSurface;
    private Func<PlanetCell, BlockType?>? _waterImportedCell;
    /// <summary>
    /// Optional predicate that counts the feet as supported when no floor-like sweep hit is found;
    /// both the idle-stop check and the wading check consult it.
    /// </summary>
    internal Func<PlanetVector, bool>? ExternalGroundSupport { get; set; }
    public PlanetVector Feet { get; private set; }
    public PlanetVector Velocity { get; private set; }
    public bool Flying { get; private set; }
    // Derived from the water sampled around the feet on every substep.
    public bool Swimming { get; private set; }
    public bool Grounded { get; private set; }
    public bool Crouching { get; private set; }
    /// <summary>
    /// A latched core axis wins; otherwise up is the nearest body's up at the feet.
    /// </summary>
    public PlanetVector Up => _coreUp ?? _universe.NearestBody(Feet).Up(Feet);
    public PlanetVector Eye => Feet + Up * (Crouching ? CrouchingEyeHeight : StandingEyeHeight);
    /// <summary>
    /// Crouch is not captured, so a restored walker keeps whatever crouch state it already had.
    /// </summary>
    public PlanetWalkerSnapshot Snapshot => new(Feet, Velocity, Flying, Swimming, Grounded)
        { Up = _coreUp };
    public int LastSubsteps { get; private set; }
    // This bridge merely accepts the old seam's crouch flag.
    internal void AdoptCompatibilityCrouch(bool crouching) => Crouching = crouching;
    public ContinuousPlanetaryWalker(PlanetaryUniverse universe, PlanetVector feet)
    {
        _universe = universe ?? throw new ArgumentNullException(nameof(universe));
        if (!PlanetaryRuntime.ValidGlobalPosition(feet))
            throw new ArgumentOutOfRangeException(nameof(feet));
        Feet = feet;
        PlanetBody nearest = _universe.NearestBody(feet);
        if (PlanetVector.Distance(feet, nearest.Center) < CoreOrientationRadius) _coreUp = nearest.Up(feet);
    }
    /// <summary>
    /// Places the feet 0.025 above the surface point, then raises them in 0.025 steps while a
    /// zero-length capsule sweep overlaps something. That is at most 32 steps, or 0.8 units extra.
    /// </summary>
    public static ContinuousPlanetaryWalker OnSurface(
        PlanetaryUniverse universe, SpaceBody body, PlanetVector direction)
    {
        PlanetVector point = universe.SurfacePoint(body, direction);
        var walker = new ContinuousPlanetaryWalker(universe, point + PlanetaryUniverse.Body(body).Up(point) * .025)
            { Grounded = true };
        for (int i = 0; i < 32 && walker.CapsuleSweep(walker.Feet, walker.Feet, walker.Up).Hit; i++)
            walker.Feet += walker.Up * .025;
        return walker;
    }
    public bool Held { get; set; }
    public AirJump Air { get; internal set; } = new();
    /// <summary>
    /// Held freezes the body with zero velocity and skips the jump-edge and gesture tracking for
    /// that frame. Invalid movement input also throws with the seconds parameter name.
    /// </summary>
    public void Advance(PlanetWalkerInput input, double seconds)
    {
        if (Held) { Velocity = PlanetVector.Zero; return; }
        if (!double.IsFinite(seconds) || seconds < 0 || seconds > .25 ||
            !input.Forward.IsFinite || !input.Right.IsFinite ||
            !float.IsFinite(input.MoveForward) || !float.IsFinite(input.MoveRight))
            throw new ArgumentOutOfRangeException(nameof(seconds));
        if (input.ToggleFlight) { Flying = !Flying; Grounded = false; }
        // A jump is a fresh press this frame.
        bool jump = input.Jump && !_jumpHeld;
        _jumpHeld = input.Jump;
        // Consumed before integration; the burst applies to the first substep only.
        AirJump.Gesture air = Air.Step(input.Jump,
            (Grounded || _groundGrace > 0) && !Swimming, Swimming, Flying, seconds);
        bool controls = air is AirJump.Gesture.StartFlying or AirJump.Gesture.StopFlying;
        // A flight start or stop gesture overrides the ordinary jump for this frame.
        if (controls) { Flying = air == AirJump.Gesture.StartFlying; Grounded = false; jump = false; }
        _doubleJump = air == AirJump.Gesture.DoubleJump;
        bool wasCrouching = Crouching;
        Crouching = input.Crouch && !Swimming;
        // Crouching is already false here, so this sweep tests the standing capsule; standing up
        // is refused while it would overlap geometry.
        if (wasCrouching && !Crouching && CapsuleSweep(Feet, Feet, Up).Hit) Crouching = true;
        // One substep per 1/120 s, rounded up: 1/60 s gives 2 substeps of 1/120 s, and the 0.25 s
        // maximum gives 30.
        LastSubsteps = seconds == 0 ? 0 : Math.Min(32, (int)Math.Ceiling(seconds * 120));
        if (LastSubsteps == 0) return;
        // The cache ages once per frame, not per substep.
        _waterCacheAge += seconds;
        double dt = seconds / LastSubsteps;
        for (int i = 0; i < LastSubsteps; i++)
        {
            // Integrate returns true only from its idle-stop branch. The loop then stops, so the
            // remaining substeps of this frame are not simulated. Grace is refreshed unless the
            // stop came on the last substep.
            bool landed = Integrate(input, jump && i == 0, dt);
            // Clearing after the first substep limits the double-jump burst to one application.
            _doubleJump = false;
            if (!landed) continue;
            if (i + 1 >= LastSubsteps) break;
            _groundGrace = .1; break;
        }
        // Air gestures are reset only when the frame ends on dry ground.
        if (Grounded && !Swimming) Air.Landed();
    }
    private bool Integrate(PlanetWalkerInput input, bool jump, double dt)
    {
        UpdateCoreOrientation(dt);
        PlanetVector up = Up;
        // Grace stays at 0.1 while grounded and decays by dt once airborne, so a jump pressed up
        // to 0.1 s after leaving an edge still counts.
        _groundGrace = Grounded ? .1 : Math.Max(0, _groundGrace - dt);
        if (Grounded || Flying) { _jumpAirborne = false; _ledgeGrip = LedgeGripSeconds; }
        else _ledgeGrip = Math.Max(0, _ledgeGrip - dt);
        ReadSwimmingWater(up, out double waterDepth, out bool knownWaterTop);
        // Decided from depth before moving; FinishSwimmingWater uses it to keep a deep swimmer
        // from popping above the 0.75 contact depth.
        bool braceWater = Swimming && knownWaterTop && waterDepth >= 0.75;
        // Camera vectors are projected onto the tangent plane. When looking straight along up the
        // projection vanishes, so Tangent supplies a fallback and right is rebuilt from it.
        PlanetVector forward = input.Forward - up * PlanetVector.Dot(input.Forward, up);
        PlanetVector right = input.Right - up * PlanetVector.Dot(input.Right, up);
        forward = forward.LengthSquared > 1e-12 ? forward.Normalized : Tangent(up);
        right = right.LengthSquared > 1e-12 ? right.Normalized : PlanetVector.Cross(up, forward).Normalized;
        PlanetVector wish = forward * Math.Clamp(input.MoveForward, -1, 1) +
            right * Math.Clamp(input.MoveRight, -1, 1);
        // Only over-long input is normalized: full forward plus full right, length √2, becomes
        // length 1, while half-stick input keeps its smaller magnitude.
        if (wish.LengthSquared > 1) wish = wish.Normalized;
        const double wishEpsilonSquared = 1e-10, wallAway = .1;
        // Idle stop applies with no movement input, no jump and not rising faster than 0.1. A
        // floor within 0.08 below zeroes velocity so the body does not creep down slopes.
        // Normal·up > .35 accepts slopes up to about 69.5°.
        if (!Flying && !Swimming && !jump && wish.LengthSquared < wishEpsilonSquared &&
            PlanetVector.Dot(Velocity, up) <= wallAway && (Grounded || _groundGrace > 0))
        {
            PlanetSweepHit ground = CapsuleSweep(Feet, Feet - up * .08, up);
            if ((ground.Hit && PlanetVector.Dot(ground.Normal, up) > .35) ||
                ExternalGroundSupport?.Invoke(Feet) == true)
            {
                Velocity = PlanetVector.Zero;
                Grounded = true;
                return true;
            }
        }
        // Walking speed switches on the raw crouch input, not the resolved Crouching flag.
        double speed = Flying ? (input.Fast ? 40 : 16) :
            Swimming ? (input.Fast ? 5 : 3.5) :
            input.Crouch ? 2 : (input.Fast ? 8 : 4.5);
        PlanetVector verticalVelocity = up * PlanetVector.Dot(Velocity, up);
        PlanetVector horizontalVelocity = Velocity - verticalVelocity;
        // Horizontal velocity eases toward the target. Grounded at dt = 1/120 gives a factor of
        // 20/120 ≈ 0.167 per substep, and the factor is capped at 1 for large dt.
        double horizontalFactor = Math.Min(1, dt * (Flying ? 16 :
            Swimming ? 9 : Grounded ? 20 : 5));
        horizontalVelocity = PlanetVector.Lerp(horizontalVelocity, wish * speed, horizontalFactor);
        if (Flying)
        {
            // Jump rises and crouch sinks; holding both cancels to zero.
            double vertical = (input.Jump ? 1.0 : 0.0) - (input.Crouch ? 1.0 : 0.0);
            verticalVelocity = PlanetVector.Lerp(verticalVelocity, up * (vertical * speed),
                Math.Min(1, dt * 16));
        }
        else if (Swimming)
        {
            // Spring toward a target depth: 0.9 while jumping, 1.2 otherwise.
            double verticalSpeed = PlanetVector.Dot(verticalVelocity, up);
            // Depth is measured from the feet up to the surface, so a positive depth − target
            // pushes upward.
            double target = input.Jump && !input.Crouch ? .9 : 1.2f;
            // Semi-implicit damped spring with stiffness 16 and damping 8. At dt = 1/120, depth 2,
            // target 1.2 and speed 0: 0.1067 / 1.0678 ≈ 0.0999 upward.
            verticalSpeed = (verticalSpeed + (waterDepth - target) * 16 * dt) /
                (1 + 8 * dt + 16 * dt * dt);
            if (input.Jump && !input.Crouch && waterDepth > target + .1)
                verticalSpeed = Math.Max(verticalSpeed, 3.8);
            if (input.Crouch) verticalSpeed = Math.Min(verticalSpeed, -2.5);
            verticalVelocity = up * Math.Clamp(verticalSpeed, -3.5, 4.5);
        }
        else
        {
            double feel = GravityFeel();
            // Gravity is scaled by GravityFeel on every non-swimming, non-flying substep before
            // the jump cases.
            verticalVelocity += _universe.Gravity(Feet) * (feel * dt);
            if (jump && (Grounded || _groundGrace > 0))
            {
                // A ground jump replaces the vertical speed with exactly JumpSpeed rather than
                // adding to it.
                verticalVelocity = up * JumpSpeed;
                Grounded = false; _groundGrace = 0; _jumpAirborne = true;
                Air.Jumped();
            }
            else if (_doubleJump)
            {
                // A double jump keeps the current upward speed if it already exceeds
                // DoubleJumpSpeed.
                verticalVelocity = up * Math.Max(PlanetVector.Dot(verticalVelocity, up),
                    DoubleJumpSpeed);
                _jumpAirborne = true;
                double gravity = _universe.Gravity(Feet).Length * GravityFeel();
                Air.StartFlip(input.MoveForward, input.MoveRight, (float)DoubleJumpSpeed, (float)gravity);
            }
        }
        Velocity = horizontalVelocity + verticalVelocity;
        bool wasGrounded = Grounded;
        // Grounded is cleared here and set again only by a floor-like hit in ResolveMotion or by
        // TrySwimBankStep.
        Grounded = false;
        PlanetVector remaining = PlanetaryRuntime.ConstrainStep(
            Feet, Feet + Velocity * dt, out bool crossedProxy) - Feet;
        // When crossedProxy is reported, velocity is zeroed but the constrained displacement is
        // still applied below.
        if (crossedProxy) Velocity = PlanetVector.Zero;
        PlanetSweepHit first = CapsuleSweep(Feet, Feet + remaining, up);
        if (first.Hit && Swimming && input.Jump && !input.Crouch &&
            knownWaterTop && waterDepth <= 1.5 &&
            PlanetVector.Dot(first.Normal, up) < .35 &&
            TrySwimBankStep(remaining, up)) return false;
        // Step-up applies when walking, previously grounded, into a wall-like hit. It lifts the
        // feet 1.02 if both the rise and the move at that height are clear, and the remaining
        // motion is then applied from the raised position.
        if (first.Hit && wasGrounded && !Flying && !Swimming &&
            PlanetVector.Dot(first.Normal, up) < .35)
        {
            PlanetVector stepped = Feet + up * 1.02;
            if (!CapsuleSweep(Feet, stepped, up).Hit && !CapsuleSweep(stepped, stepped + remaining, up).Hit)
            { Feet = stepped; first = default; }
        }
        if (!first.Hit) { Feet += remaining; FinishSwimmingWater(up, braceWater); return false; }
        ResolveMotion(remaining, up, first);
        FinishSwimmingWater(up, braceWater);
        return false;
    }
    private void ResolveMotion(PlanetVector remaining, PlanetVector up, PlanetSweepHit first)
    {
        // Up to four sweep-and-slide passes. Each pass stops just short of the hit (fraction −
        // 0.0001) and pushes 0.0005 off the surface. It removes the velocity into the surface and
        // projects the unused motion onto the surface plane. For example, a hit at fraction 0.4
        // leaves 0.6 of the motion to slide.
        for (int i = 0; i < 4 && remaining.LengthSquared > 1e-14; i++)
        {
            PlanetSweepHit hit = i == 0 ? first : CapsuleSweep(Feet, Feet + remaining, up);
            if (!hit.Hit) { Feet += remaining; break; }
            double safe = Math.Max(0, hit.Fraction - .0001);
            Feet += remaining * safe + hit.Normal * .0005;
            if (PlanetVector.Dot(hit.Normal, up) > .35) Grounded = true;
            double into = PlanetVector.Dot(Velocity, hit.Normal);
            if (into < 0) Velocity -= hit.Normal * into;
            remaining *= 1 - safe;
            double blocked = PlanetVector.Dot(remaining, hit.Normal);
            if (blocked < 0) remaining -= hit.Normal * blocked;
        }
    }
    /// <summary>
    /// Returns a gravity multiplier that is 1 for bodies at or above Earth gravity, and for
    /// non-positive gravity.
    /// </summary>
    private double GravityFeel()
    {
        PlanetBody body = _universe.NearestBody(Feet);
        double planetGravity = body.SurfaceGravity;
        // Bodies lighter than Earth feel heavier near their surface; the effect
        // fades out with altitude.
        if (planetGravity >= EarthGravity || planetGravity <= 0) return 1;
        double altitude = PlanetVector.Distance(Feet, body.Center) - body.Radius;
        // Blend is 1 up to altitude 600 and 0 from 1200 up; at 900 it is 0.5.
        double blend = Math.Clamp((FeelFadeEnd - altitude) / (FeelFadeEnd - FeelFadeStart), 0, 1);
        if (blend <= 0) return 1;
        // Without a jump and while the ledge grip lasts, the full gravity ratio
        // applies; otherwise its square root.
        double raw = !_jumpAirborne && _ledgeGrip > 0
            ? EarthGravity / planetGravity : Math.Sqrt(EarthGravity / planetGravity);
        // Example with surface gravity 3.7 at the surface: raw 9.81/3.7 ≈ 2.65 before a jump, or
        // √2.65 ≈ 1.63 after one. At altitude 900 the 2.65 case gives 1 + 1.65 × 0.5 ≈ 1.83.
        return 1 + (raw - 1) * blend;
    }
    /// <summary>
    /// Approximates the body with three spheres of Radius and returns the earliest hit, where 2 is
    /// a sentinel above any valid fraction. Standing spheres sit at .35, .9 and 1.45, and crouching
    /// ones at .35, .6 and .85. A zero-length sweep is used elsewhere as an overlap test.
    /// </summary>
    private PlanetSweepHit CapsuleSweep(PlanetVector a, PlanetVector b, PlanetVector up)
    {
        double height = Crouching ? CrouchingHeight : StandingHeight;
        PlanetSweepHit best = default; double bestFraction = 2;
        for (int i = 0; i < 3; i++)
        {
            double capsuleHeight = height - 2 * Radius - .06;
            double offset = .35 + capsuleHeight * i / 2;
            PlanetSweepHit hit = _universe.SweepSphere(a + up * offset, b + up * offset, Radius);
            if (hit.Hit && hit.Fraction < bestFraction) { best = hit; bestFraction = hit.Fraction; }
        }
        return best;
    }
    /// <summary>
    /// Returns false and changes nothing if the position, velocity or a non-unit latched up fails
    /// validation.
    /// </summary>
    public bool Restore(PlanetWalkerSnapshot snapshot)
    {
        if (!PlanetaryRuntime.ValidGlobalPosition(snapshot.Feet) ||
            !snapshot.Velocity.IsFinite || snapshot.Velocity.Length > 120000 ||
            (snapshot.Up is { } up && (!up.IsFinite ||
            Math.Abs(up.LengthSquared - 1) > 1e-4))) return false;
        Feet = snapshot.Feet;
        Velocity = snapshot.Velocity;
        Flying = snapshot.Flying;
        // Swimming is re-derived from the water on the next step.
        Swimming = snapshot.Swimming;
        Grounded = snapshot.Grounded;
        _coreUp = snapshot.Up;
        PlanetBody nearest = _universe.NearestBody(Feet);
        // An airborne snapshot gets no ledge grip.
        if (!Grounded) _ledgeGrip = 0;
        // A snapshot without a latched axis still latches one if it lands inside the core radius.
        if (_coreUp is null && PlanetVector.Distance(Feet, nearest.Center) < CoreOrientationRadius)
            _coreUp = nearest.Up(Feet);
        return true;
    }
    private void UpdateCoreOrientation(double dt)
    {
        PlanetBody body = _universe.NearestBody(Feet);
        PlanetVector offset = Feet - body.Center;
        if (_coreUp is null)
        {
            // Latch the core up axis when this step passes within range of the
            // core, using the step's nearest point.
            PlanetVector motion = Velocity * dt;
            double motionSquared = motion.LengthSquared;
            double nearest = motionSquared <= 1e-12 ? 0 :
                Math.Clamp(-PlanetVector.Dot(offset, motion) / motionSquared, 0, 1);
            if ((offset + motion * nearest).LengthSquared >= CoreOrientationRadius * CoreOrientationRadius) return;
            _coreUp = body.Up(Feet);
            return;
        }
        // While latched and still inside the core radius, the axis is held fixed.
        if (offset.LengthSquared < CoreOrientationRadius * CoreOrientationRadius) return;
        PlanetVector old = _coreUp.Value;
        PlanetVector target = offset.Normalized;
        double dot = Math.Clamp(PlanetVector.Dot(old, target), -1, 1);
        double theta = Math.Acos(dot);
        // Outside the radius, up turns toward the radial direction at 2 rad/s. A 0.5 rad gap at dt
        // = 1/120 takes 30 substeps, about 0.25 s.
        double step = Math.Min(theta, dt * 2);
        PlanetVector tangent = target - old * dot;
        tangent = tangent.LengthSquared > 1e-12 ? tangent.Normalized : Tangent(old);
        PlanetVector next = theta < 1e-10 ? target :
            old * Math.Cos(step) + tangent * Math.Sin(step);
        double height = Crouching ? CrouchingHeight : StandingHeight;
        // The feet are shifted so the body's midpoint stays in place while it rotates.
        PlanetVector candidateFeet = Feet + old * (height * .5) - next * (height * .5);
        for (int i = 0; i < 3; i++)
        {
            double offset1 = .35 + (height - 2 * Radius - .06) * i / 2;
            // The pivot is checked with slightly larger spheres, and if any sphere is blocked the
            // whole rotation is skipped for this substep.
            if (_universe.SweepSphere(Feet + old * offset1, candidateFeet + next * offset1, .321).Hit)
                return;
        }
        Feet = candidateFeet;
        // The latch is released once the axis has reached the radial direction.
        _coreUp = step >= theta ? null : next;
    }
    /// <summary>
    /// The crossing reference is UnitY, or UnitX when up is within about 25° of the Y axis, so the
    /// cross product never degenerates.
    /// </summary>
    private static PlanetVector Tangent(PlanetVector up) => PlanetVector.Cross(
        Math.Abs(up.Y) < .9 ? PlanetVector.UnitY : PlanetVector.UnitX, up).Normalized;
    private void ReadSwimmingWater(PlanetVector up, out double depth, out bool knownTop)
    {
        depth = 0; knownTop = false;
        // Flight outranks immersion.
        Swimming = !Flying && TryWaterDepth(up, out depth, out knownTop) && depth > .08;
        if (!Swimming) { depth = 0; knownTop = false; return; }
        // Shallow water with ground underfoot counts as wading, not swimming.
        if (depth <= 1.2f + .05 &&
            (Grounded || depth < 1.2f - .05) &&
            PlanetVector.Dot(Velocity, up) <= .15)
        {
            PlanetSweepHit ground = CapsuleSweep(Feet, Feet - up * .08, up);
            if ((ground.Hit && PlanetVector.Dot(ground.Normal, up) > .35) ||
                ExternalGroundSupport?.Invoke(Feet) == true)
            { Swimming = false; Grounded = true; return; }
        }
        // Swimmers stand up unless the standing capsule would overlap geometry.
        if (Crouching)
        {
            Crouching = false;
            if (CapsuleSweep(Feet, Feet, up).Hit) Crouching = true;
        }
    }
    private bool TryWaterDepth(PlanetVector up, out double depth, out bool knownTop)
    {
        depth = 0; knownTop = false;
        PlanetBody body = _universe.NearestBody(Feet);
        // Cell indices are floors of the offset from the body center, so the sampled grid is
        // anchored to the body.
        PlanetCell CellAt(PlanetVector point) => new(body.Id,
            (int)Math.Floor(point.X - body.Center.X), (int)Math.Floor(point.Y - body.Center.Y),
            (int)Math.Floor(point.Z - body.Center.Z));
        // Probes for water at +0.08, −0.08 and +0.7 along up; the +1.25 probe is tried only when
        // the imported pad predicate reports true.
        PlanetVector point = Feet + up * .08;
        PlanetCell wet = CellAt(point);
        if (_universe.SampleCell(wet) != BlockType.Water)
        {
            point = Feet - up * .08;
            wet = CellAt(point);
            if (_universe.SampleCell(wet) != BlockType.Water)
            {
                point = Feet + up * .7;
                wet = CellAt(point);
                if (_universe.SampleCell(wet) != BlockType.Water)
                {
                    if (_universe.ImportedWaterPad?.Invoke(Feet) != true) return false;
                    // Radius-wide floor pad or deep ladder rungs: the center
                    // column can be air above inset/missing floor blocks.
                    point = Feet + up * 1.25;
                    wet = CellAt(point);
                    if (_universe.SampleCell(wet) != BlockType.Water) return false;
                }
            }
        }
        // The cache is reused only for the same starting cell within 0.15 s, with an unchanged
        // universe revision and the same ImportedCell delegate instance.
        if (_waterCached && _waterCacheAge < WaterCacheSeconds && _waterWetCell == wet &&
            _waterCacheRevision == _universe.Revision && ReferenceEquals(_waterImportedCell,
            _universe.ImportedCell))
        {
            if (!_waterTopKnown) { depth = PlanetVector.Dot(_waterSurface - Feet, up); return true; }
            // With a known top, depth is recomputed by intersecting the up ray from the feet with
            // the cached face plane. The result is accepted only if it lands on that face's unit
            // cell within 1e-5; otherwise a full probe runs.
            double axisDirection = Axis(up, _waterFaceAxis);
            if (Math.Abs(axisDirection) > 1e-12)
            {
                depth = (Axis(_waterSurface, _waterFaceAxis) - Axis(Feet, _waterFaceAxis)) / axisDirection;
                PlanetVector q = Feet + up * depth - body.Center;
                const double cellEpsilon = 1e-5;
                if (q.X >= _waterFaceCell.X - cellEpsilon && q.X <= _waterFaceCell.X + 1 + cellEpsilon &&
                    q.Y >= _waterFaceCell.Y - cellEpsilon && q.Y <= _waterFaceCell.Y + 1 + cellEpsilon &&
                    q.Z >= _waterFaceCell.Z - cellEpsilon && q.Z <= _waterFaceCell.Z + 1 + cellEpsilon)
                { knownTop = true; return true; }
            }
        }
        _waterWetCell = wet; _waterCacheAge = 0; _waterCacheRevision = _universe.Revision;
        _waterImportedCell = _universe.ImportedCell; _waterCached = true;
        PlanetVector current = point;
        // Voxel traversal along up: it advances to the nearest cell boundary, steps 1e-6 past it
        // and samples that cell. The first non-water cell marks the surface. The walk gives up
        // after 128 cells or 64 units above the feet.
        for (int steps = 0; steps < 128; steps++)
        {
            PlanetVector q = current - body.Center;
            double x = NextFace(q.X, up.X, wet.X), y = NextFace(q.Y, up.Y, wet.Y),
                z = NextFace(q.Z, up.Z, wet.Z);
            int axis = x <= y && x <= z ? 0 : y <= z ? 1 : 2;
            double advance = Math.Min(x, Math.Min(y, z));
            PlanetVector face = current + up * advance;
            if (PlanetVector.Dot(face - Feet, up) > MaximumWaterProbeDistance) break;
            current = face + up * WaterProbeEpsilon;
            PlanetCell next = CellAt(current);
            if (_universe.SampleCell(next) != BlockType.Water)
            {
                _waterSurface = face; _waterTopKnown = knownTop = true; _waterFaceAxis = axis;
                _waterFaceCell = wet; depth = PlanetVector.Dot(face - Feet, up); return true;
            }
            wet = next;
        }
        // When the walk gives up, depth is reported as 64 and the top as unknown.
        _waterSurface = Feet + up * MaximumWaterProbeDistance; _waterTopKnown = false;
        depth = MaximumWaterProbeDistance; return true;
    }
    private static double Axis(PlanetVector vector, int axis) =>
        axis == 0 ? vector.X : axis == 1 ? vector.Y : vector.Z;
    /// <summary>
    /// Distance along direction to leave the cell on one axis. With point 3.4, direction 0.5 and
    /// cell 3 it is (4 − 3.4)/0.5 = 1.2. An axis parallel to the direction gives infinity, and the
    /// floor at 0 absorbs points just past a boundary.
    /// </summary>
    private static double NextFace(double point, double direction, int cell)
    {
        const double epsilon = 1e-12;
        if (direction > epsilon) return Math.Max(0, (cell + 1 - point) / direction);
        if (direction < -epsilon) return Math.Max(0, (cell - point) / direction);
        return double.PositiveInfinity;
    }
    /// <summary>
    /// Re-reads water after the move. If the substep started deep (braceWater) and the body is now
    /// shallower than 0.75 while rising, the feet are pulled down to depth 0.75 and upward velocity
    /// is removed, unless the capsule is blocked. At depth 0.6 the feet drop 0.15.
    /// </summary>
    private void FinishSwimmingWater(PlanetVector up, bool clampSurface)
    {
        if (!Swimming) return;
        ReadSwimmingWater(up, out double depth, out bool knownTop);
        if (!clampSurface || !Swimming || !knownTop || depth >= .75 ||
            PlanetVector.Dot(Velocity, up) <= 0) return;
        PlanetVector contactFeet = Feet - up * (.75 - depth);
        PlanetSweepHit blocked = CapsuleSweep(Feet, contactFeet, up);
        if (blocked.Hit) return;
        Feet = contactFeet;
        double outward = PlanetVector.Dot(Velocity, up);
        if (outward > 0) Velocity -= up * outward;
    }
    /// <summary>
    /// Climbs out onto a bank. It rises 1.5, moves the horizontal part of the motion, then sweeps
    /// back down and needs a floor-like landing. A descent hit at fraction 0.6 leaves the feet
    /// about 0.6 above their start. Vertical velocity is cleared and the body is marked grounded.
    /// </summary>
    private bool TrySwimBankStep(PlanetVector motion, PlanetVector up)
    {
        PlanetVector planar = motion - up * PlanetVector.Dot(motion, up);
        if (planar.LengthSquared < 1e-12) return false;
        PlanetVector raisedFeet = Feet + up * 1.5;
        if (CapsuleSweep(Feet, raisedFeet, up).Hit ||
            CapsuleSweep(raisedFeet, raisedFeet + planar, up).Hit) return false;
        PlanetSweepHit descent = CapsuleSweep(raisedFeet + planar, Feet + planar, up);
        if (!descent.Hit || PlanetVector.Dot(descent.Normal, up) <= .35) return false;
        Feet = raisedFeet + planar - up * (1.5 * Math.Max(0, descent.Fraction - .0001));
        Velocity -= up * PlanetVector.Dot(Velocity, up);
        Grounded = true; Swimming = false; _groundGrace = .1;
        return true;
    }
}
