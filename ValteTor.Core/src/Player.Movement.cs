using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// Spieler + AABB-Kollision mit Stufen-Steigen (kleine Hindernisse). Move &amp; slide
/// Achse für Achse gegen solide Blöcke + Terrain.
/// </summary>
public sealed class Player
{
    public Vector3 Position;
    public Vector3 Velocity;
    public bool OnGround;
    public bool Flying;
    public bool Gliding;
    private Vector3 _seatedPosition;

    /// <summary>
    /// Short grace period in low gravity after leaving the ground without a
    /// jump. Ground contact, flight and water reset it.
    /// </summary>
    private float _ledgeGrip = LedgeGripSeconds;
    private const float LedgeGripSeconds = 0.35f;
    private bool _lowGravityJump;
    public bool Swimming { get; internal set; }

    /// <summary>
    /// True while jump is held during swimming without swimming down; allows
    /// stepping up out of the water.
    /// </summary>
    private bool _swimClimbRequested;
    public bool Crouching { get; internal set; }
    public bool AutoCrouched { get; private set; }
    public bool Sitting { get; private set; }
    public float SeatedYaw { get; private set; }
    public const float HalfW = 0.3f, Height = 1.8f, EyeH = 1.74f;
    public const float CrouchHeight = 0.95f;
    public const float CrouchEyeH = 0.8f;
    public const float SittingHeight = 1.5f, SittingEyeH = 1.3f;
    public const float SurfaceSwimDepth = 1.2f;
    private const float StepHeight = 1.05f, VehicleRoofSettle = 0.2f;
    public float BodyHeight => Sitting ? SittingHeight : Crouching ? CrouchHeight : Height;
    public float EyeHeight => Sitting ? SittingEyeH : Crouching ? CrouchEyeH : EyeH;
    public Vector3 Eye => Position + new Vector3(0, EyeHeight, 0);
    private const float Gravity = 26f;
    private const float JumpVel = 8.2f;
    private const float WalkSpeed = 4.5f, SprintSpeed = 7f, FlySpeed = 9f;
    public float SpeedBoost = 1f;
    public AirJump Air { get; internal set; } = new();
    private bool _grounded;

    public void Spawn(Vector3 p)
    {
        Position = p;
        Velocity = Vector3.Zero;
        OnGround = false;
        _ledgeGrip = 0f;
        Swimming = Sitting = AutoCrouched = Crouching = false;
        Air.Reset();
    }

    /// <summary>
    /// Places a seated player at the supplied feet position with the given yaw.
    /// Movement, airborne state and the double-jump recognizer are cleared.
    /// </summary>
    public void SetSeatedPose(Vector3 feetPosition, float yaw = 0f)
    {
        if (!float.IsFinite(feetPosition.X)
            || !float.IsFinite(feetPosition.Y)
            || !float.IsFinite(feetPosition.Z)
            || !float.IsFinite(yaw))
        {
            throw new ArgumentException("A seated position must be finite.", nameof(feetPosition));
        }

        Position = _seatedPosition = feetPosition;
        SeatedYaw = yaw;
        Velocity = Vector3.Zero;
        Sitting = true;
        OnGround = true;
        Swimming = Flying = Gliding = Crouching = AutoCrouched = false;
        Air.Reset();
    }

    /// <summary>
    /// Leaves the seated pose at the given feet position when a standing body
    /// fits there.
    /// </summary>
    public bool TryLeaveSeatedPose(World world) => TryLeaveSeatedPose(world, Position);

    public bool TryLeaveSeatedPose(World world, Vector3 feetPosition)
    {
        if (world == null || !float.IsFinite(feetPosition.X)
            || !float.IsFinite(feetPosition.Y)
            || !float.IsFinite(feetPosition.Z)
            || Hits(world, feetPosition, Height))
        {
            return false;
        }

        ClearSeatedPose();
        Position = feetPosition;
        Velocity = Vector3.Zero;
        OnGround = false;
        return true;
    }

    /// <summary>Clears the seated and crouched pose while preserving position and motion.</summary>
    public void ClearSeatedPose()
    {
        Sitting = Crouching = false;
    }

    /// <summary>Returns false when the standing-height capsule would intersect a solid block or world boundary.</summary>
    public bool CanStand(World world) => world != null && !Hits(world, Position, Height);

    /// <summary>
    /// Restores the crouched pose only where its capsule fits and the position
    /// is not in water.
    /// </summary>
    public bool TryRestoreCrouchedPose(World world, Vector3 feetPosition)
    {
        if (world == null || Sitting || Flying || Swimming || !float.IsFinite(feetPosition.X)
            || !float.IsFinite(feetPosition.Y) || !float.IsFinite(feetPosition.Z)
            || feetPosition.Y + CrouchHeight > world.Height
            || Hits(world, feetPosition, CrouchHeight) || TryWaterSurface(world, feetPosition, out _))
            return false;
        Position = feetPosition;
        Velocity = Vector3.Zero;
        Crouching = true;
        Gliding = false;
        OnGround = GroundBelow(world);
        return true;
    }

    public void Update(World w, Vector3 wishDir, bool jump, bool sprint,
        bool flyUp, bool flyDown, float dt, float flyBoost = 1f, float flyCruise = 1f, Vector3 facing = default)
    {
        if (Sitting)
        {
            // While seated the pose is pinned; input and gravity are ignored until the seat is
            // left.
            Position = _seatedPosition;
            Velocity = Vector3.Zero;
            OnGround = true;
            Swimming = Flying = Gliding = false;
            return;
        }

        if (w.PartWorld is not null && InRealTownVehicle(w))
        {
            var loadedFeetMin = new Vector2(Position.X - HalfW, Position.Z - HalfW);
            var loadedFeetMax = new Vector2(Position.X + HalfW, Position.Z + HalfW);
            // Begin and End are paired with finally, so an exception in Move never leaves the
            // world in the leaving state.
            w.BeginLeavingRealTownTraffic(
                new Vector3(loadedFeetMin.X, Position.Y, loadedFeetMin.Y),
                new Vector3(loadedFeetMax.X, Position.Y + BodyHeight - 0.001f, loadedFeetMax.Y));
            try
            {
                Move(w, wishDir, jump, sprint, flyUp, flyDown, dt, flyBoost, flyCruise, facing);
            }
            finally
            {
                w.EndLeavingRealTownTraffic();
            }
        }
        else
        {
            Move(w, wishDir, jump, sprint, flyUp, flyDown, dt, flyBoost, flyCruise, facing);
        }
    }

    /// <summary>Snap only a meaningfully lower entry; a head crossing the exact roof must use movement's collider.</summary>
    private bool InRealTownVehicle(World w)
    {
        if (!w.InRealTownTraffic(new Vector3(Position.X - HalfW, Position.Y, Position.Z - HalfW),
            new Vector3(Position.X + HalfW, Position.Y + BodyHeight - 0.001f, Position.Z + HalfW), out float floorHeight))
            return false;
        // An entry more than VehicleRoofSettle below the vehicle floor keeps the vehicle's traffic
        // collision out of the way while moving.
        if (floorHeight - Position.Y > VehicleRoofSettle)
            return true;

        // Settle onto the vehicle floor unless something blocks that position.
        var seated = new Vector3(Position.X, floorHeight + 0.0001f, Position.Z);
        // A blocked settle spot falls back to moving out of the vehicle the same way as a deep
        // entry.
        if (Hits(w, seated))
            return true;
        Position = seated;
        // Keeps an upward velocity but drops any fall on landing.
        Velocity.Y = MathF.Max(0f, Velocity.Y);
        return false;
    }

    private void Move(World w, Vector3 wishDir, bool jump, bool sprint,
        bool flyUp, bool flyDown, float dt, float flyBoost, float flyCruise, Vector3 facing)
    {
        float gravityScale = LowGravityFeel(
            SpaceWorlds.GravityScale(w.SpaceBodyAt(Position.X, Position.Z)), dt);
        float surfaceY = 0f;
        // Water depth is sampled before the double-jump recognizer runs, because Air.Step needs
        // the swimming state of this frame.
        Swimming = !Flying && TryWaterSurface(w, Position, out surfaceY) && AtSwimmingDepth(surfaceY);
        // While flying the fly-up input drives the recognizer, so a double tap of it can end
        // flight.
        var gesture = Air.Step(Flying ? flyUp : jump, OnGround && !Swimming, Swimming, Flying, dt);
        switch (gesture)
        {
            case AirJump.Gesture.StartFlying or AirJump.Gesture.StopFlying:
                // Mode changes happen while airborne; never silently carry a
                // falling/jumping velocity into the other mode.
                Flying = gesture == AirJump.Gesture.StartFlying;
                Velocity = Vector3.Zero;
                if (Flying)
                {
                    // The second jump may still be held after entering flight.
                    // It must control vertical flight, never become a second
                    // mode toggle on the first airborne frame.
                    Crouching = AutoCrouched = Gliding = Swimming = false;
                    flyUp |= jump;
                    jump = false;
                }
                else
                {
                    // The second jump may still be physically held after it
                    // ends flight. Treat that airborne press as an ascent
                    // impulse, not as another flight toggle.
                    jump = flyUp;
                    flyUp = false;
                }
                break;
        }

        // Read by TryStep during this frame's collision, so it must be set before MoveAxis runs.
        _swimClimbRequested = Swimming && jump && !flyDown;

        if (!Flying && !Swimming && flyDown && (OnGround || Crouching || GroundBelow(w)))
        {
            Crouching = true;
            AutoCrouched = false;
        }
        else if (Crouching && CanStand(w)) { AutoCrouched = Crouching = false; }

        // An auto-crouch moves at WalkSpeed * 0.8 (4.5 * 0.8 = 3.6); a chosen crouch moves
        // at 4.5 * 0.45 = 2.025, each scaled by SpeedBoost.
        float speed = Flying ? (sprint ? FlySpeed * flyBoost : FlySpeed)
            : Swimming ? (sprint ? 4.2f : 3.2f) * SpeedBoost
            : Crouching ? WalkSpeed * (AutoCrouched ? 0.8f : 0.45f) * SpeedBoost : (sprint ? SprintSpeed : WalkSpeed) * SpeedBoost;
        var wish = wishDir; wish.Y = 0;
        if (wish.LengthSquared() > 1e-4f) wish = Vector3.Normalize(wish);

        if (Flying)
        {
            // A held sprint uses the boosted speed; otherwise the cruise factor applies.
            float forwardSpeed = sprint ? speed : speed * MathF.Max(1f, flyCruise);
            Velocity.X = wish.X * forwardSpeed;
            Velocity.Z = wish.Z * forwardSpeed;
            Velocity.Y = (flyUp ? 1 : 0) * speed - (flyDown ? 1 : 0) * speed;
        }
        else
        {
            if (Swimming)
            {
                // Input shapes momentum instead of replacing it, so stopping in
                // water coasts briefly while still accelerating promptly.
                float response = wish.LengthSquared() > 1e-4f ? 12f : 16f;
                // Frame-rate independent blend: at response 12 and dt 1/60, alpha = 1 - e^-0.2,
                // about 0.18 of the gap per frame.
                float alpha = 1f - MathF.Exp(-response * dt);
                Velocity.X += (wish.X * speed - Velocity.X) * alpha;
                Velocity.Z += (wish.Z * speed - Velocity.Z) * alpha;
            }
            else
            {
                Velocity.X = wish.X * speed;
                Velocity.Z = wish.Z * speed;
            }
            if (Swimming)
            {
                // A damped spring pulls the player towards a depth below the
                // surface; holding jump raises that target, swimming down
                // forces a minimum sink speed.
                float targetY = surfaceY - (jump && !flyDown ? 0.9f : SurfaceSwimDepth);
                // Implicit step of a spring with stiffness 16 and damping 8; the denominator keeps
                // it stable at large dt.
                Velocity.Y = (Velocity.Y + (targetY - Position.Y) * 16f * dt) / (1f + 8f * dt + 16f * dt * dt);
                if (jump && !flyDown && Position.Y < targetY - 0.1f)
                    Velocity.Y = MathF.Max(Velocity.Y, 3.8f);
                if (flyDown)
                    Velocity.Y = MathF.Min(Velocity.Y, -2.5f);
                // Sinking is capped at 3.5 and rising at WalkSpeed, whatever the spring or jump
                // boost produced.
                Velocity.Y = Math.Clamp(Velocity.Y, -3.5f, WalkSpeed);
                Gliding = OnGround = false;
            }
            else
            {
                Gliding = false;
                if (!OnGround && jump && Velocity.Y < 0)
                {
                    Gliding = true;
                    // Gliding falls with gravity scaled by 0.3 and is capped at 3.5
                    // downward.
                    Velocity.Y -= Gravity * gravityScale * 0.3f * dt;
                    if (Velocity.Y < -3.5f) Velocity.Y = -3.5f;
                }
                else Velocity.Y -= Gravity * gravityScale * dt;
                if (jump && OnGround)
                {
                    Velocity.Y = JumpVel;
                    OnGround = false;
                    _lowGravityJump = true;
                    Air.Jumped();
                }
                else if (gesture == AirJump.Gesture.DoubleJump)
                {
                    // Commit one launch; the flip itself is owned by AirJump,
                    // described by forward and side input relative to facing.
                    Velocity.Y = MathF.Max(Velocity.Y, 7.4f);
                    _lowGravityJump = true;
                    Gliding = false;
                    var aimDir = new Vector3(facing.X, 0, facing.Z);
                    bool aimed = aimDir.LengthSquared() > 1e-4f;
                    if (aimed) aimDir = Vector3.Normalize(aimDir);
                    float sourceForward = aimed ? Vector3.Dot(wish, aimDir) : wish.Length();
                    float sourceSide = aimed ? wish.X * aimDir.Z - wish.Z * aimDir.X : 0f;
                    Air.StartFlip(sourceForward, sourceSide, 7.4f, Gravity * gravityScale);
                }
                // Terminal fall speed is 55.
                Velocity.Y = Math.Max(Velocity.Y, -55f);
            }
        }

        // Axis-separated collision
        var disp = Velocity * dt;
        float movingFromY = Position.Y;
        // TryStep and the auto-crouch branch read the ground state from before this move, because
        // OnGround is cleared next and only set again by a downward hit.
        _grounded = OnGround;
        OnGround = false;
        MoveAxis(w, ref disp.X, 0);
        MoveAxis(w, ref disp.Z, 2);
        MoveAxis(w, ref disp.Y, 1);

        if (!Flying && TryWaterSurface(w, Position, out surfaceY))
        {
            Swimming = AtSwimmingDepth(surfaceY);
            // A swimmer rising across the level 0.75 below the surface is
            // held there instead of rising further.
            float ledgeY = surfaceY - 0.75f;
            // Only a crossing within this frame is held, so a swimmer already above the level is
            // never pulled down to it.
            if (Swimming && movingFromY <= ledgeY && Position.Y > ledgeY)
            {
                var ledge = new Vector3(Position.X, ledgeY, Position.Z);
                if (!Hits(w, ledge))
                {
                    Position = ledge;
                    Velocity.Y = MathF.Min(0f, Velocity.Y);
                }
            }
        }
        else Swimming = false;
        // The recognizer only sees a landing on solid ground, never a floor contact while
        // swimming.
        if (OnGround && !Swimming) Air.Landed();
    }

    /// <summary>Below the surface, and on the ground only when the water is deeper than 1.25.</summary>
    private bool AtSwimmingDepth(float surface) => Position.Y < surface - 0.08f
        && (!OnGround || surface - Position.Y > 1.25f);

    /// <summary>
    /// In low gravity a jump uses the square root of the gravity scale. Shortly
    /// after leaving the ground without a jump, full gravity applies instead.
    /// </summary>
    private float LowGravityFeel(float scale, float dt)
    {
        // Normal or heavier gravity passes through unchanged and leaves the grip timer untouched.
        if (scale >= 1f) return scale;
        // Ground, flight and water re-arm the grip timer and end the low-gravity jump state.
        if (OnGround || Flying || Swimming) { _lowGravityJump = false; _ledgeGrip = LedgeGripSeconds; }
        else _ledgeGrip = MathF.Max(0f, _ledgeGrip - dt);
        // A jump, or leaving the ground after the grip time has run out, gets sqrt(scale), e.g.
        // scale 0.16 gives 0.4; within the grip window after walking off an edge, full gravity (1)
        // applies.
        return _lowGravityJump || !(_ledgeGrip > 0f) ? MathF.Sqrt(scale) : 1f;
    }

    internal static bool TryWaterSurface(World w, Vector3 feet, out float surface)
    {
        surface = 0;
        int x = (int)MathF.Floor(feet.X), z = (int)MathF.Floor(feet.Z);
        // Probing at feet + 0.08 and then feet - 0.08 finds the water cell for feet just below or
        // just above a block boundary.
        int y = (int)MathF.Floor(feet.Y + 0.08f);
        // A circuit water pad with water directly above is treated as the water cell above it.
        if (w.Get(x, y, z) == BlockType.CircuitDevice && w.IsCircuitWaterPad(x, y, z)
            && w.Get(x, y + 1, z) == BlockType.Water)
            y++;
        if (!(w.InBounds(x, y, z) && w.Get(x, y, z) == BlockType.Water))
        {
            y = (int)MathF.Floor(feet.Y - 0.08f);
            if (w.Get(x, y, z) == BlockType.CircuitDevice && w.IsCircuitWaterPad(x, y, z)
                && w.Get(x, y + 1, z) == BlockType.Water)
                y++;
            if (!(w.InBounds(x, y, z) && w.Get(x, y, z) == BlockType.Water)) return false;
        }
        while (w.InBounds(x, y + 1, z) && w.Get(x, y + 1, z) == BlockType.Water) y++;

        surface = y + 1f;
        return true;
    }

    private unsafe bool TryStep(World w, int axis, float d)
    {
        // Steigen: only from the ground or while climbing out of water.
        // Hindernisse rauf und weiter.
        if (Flying || (!_grounded && !_swimClimbRequested) || d == 0f) return false;
        if (w.PartWorld is not null)
        {
            // Raise onto the part geometry's support top with bounded sub-steps.
            const int support = 4, partSteps = 4;
            float lift = StepHeight / support, distance = d / partSteps;
            for (int raised = 1; raised <= support; raised++)
                for (int s = partSteps; s >= 1; s--)
                {
                    var translated = Position;
                    translated.Y += lift * raised;
                    float forward = distance * s;
                    if (axis == 0) translated.X += forward; else translated.Z += forward;
                    float? actualTop = w.PartSupportHeight(
                        new Vector2(translated.X - HalfW, translated.Z - HalfW),
                        new Vector2(translated.X + HalfW, translated.Z + HalfW),
                        Position.Y + StepHeight, Position.Y - lift * (raised - 1) - 0.0001f);
                    if (actualTop is not float floor) continue;
                    var step = Position;
                    step.Y = translated.Y = floor + 0.0001f;
                    if (Hits(w, step) || Hits(w, translated))
                    {
                        // A standing body that does not fit drops into an auto-crouch when the
                        // crouched body fits at both positions; an existing crouch that does not
                        // fit skips this candidate.
                        if (Crouching || Hits(w, step, CrouchHeight) || Hits(w, translated, CrouchHeight)) continue;
                        Crouching = AutoCrouched = true;
                    }
                    Position = translated;
                    // A rise clears downward vertical velocity.
                    Velocity.Y = Math.Max(0f, Velocity.Y);
                    OnGround = true;
                    return true;
                }
            return false;
        }
        // Block cells try the full 1.05 step first and then a 0.55 one for places where the taller
        // lift hits a ceiling.
        var shortStep = stackalloc float[] { StepHeight, 0.55f };
        foreach (float st in new Span<float>(shortStep, 2))
        {
            var up = Position; up.Y += st;
            if (Hits(w, up)) continue;
            var fwd = up; if (axis == 0) fwd.X += d; else fwd.Z += d;
            if (Hits(w, fwd)) continue;
            Position = fwd;
            if (Velocity.Y < 0) Velocity.Y = 0;
            return true;
        }
        return false;
    }

    private void MoveAxis(World w, ref float d, int axis)
    {
        if (d == 0) return;
        // Teilschritte gegen Tunneling durch dünne Wände
        int steps = Math.Max(1, (int)MathF.Ceiling(MathF.Abs(d) / 0.45f));
        float sub = d / steps;
        for (int s = 0; s < steps; s++)
            if (!MoveAxisStep(w, sub, axis)) { d = 0; return; }
    }

    private bool MoveAxisStep(World w, float d, int axis)
    {
        var np = Position;
        switch (axis) { case 0: np.X += d; break; case 1: np.Y += d; break; default: np.Z += d; break; }
        if (Hits(w, np))
        {
            if (axis != 1 && TryStep(w, axis, d)) return true;
            // With part geometry, a grounded walker that fits crouched moves on in an auto-crouch
            // instead of stopping.
            if (axis != 1 && w.PartWorld is not null && _grounded && !Flying && !Swimming && !Crouching
                && !Hits(w, np, CrouchHeight))
            {
                Crouching = AutoCrouched = true;
                Position = np;
                return true;
            }
            // Bisect the displacement to the contact boundary.
            float free = 0f, blocked = d;
            // Twelve halvings bring the contact within d/4096 of the boundary while staying on the
            // free side.
            for (int i = 0; i < 12; i++)
            {
                float mid = (free + blocked) * 0.5f;
                var sample = Position;
                switch (axis) { case 0: sample.X += mid; break; case 1: sample.Y += mid; break; default: sample.Z += mid; break; }
                if (Hits(w, sample)) blocked = mid; else free = mid;
            }
            switch (axis) { case 0: Position.X += free; break; case 1: Position.Y += free; break; default: Position.Z += free; break; }
            // Only a downward hit lands the player; hitting a ceiling just stops vertical motion.
            if (axis == 1) { if (d < 0) OnGround = true; Velocity.Y = 0; }
            else if (axis == 0) Velocity.X = 0; else Velocity.Z = 0;
            return false;
        }
        Position = np;
        return true;
    }

    private bool GroundBelow(World w)
    {
        // With part geometry loaded, only that geometry and circuit devices
        // count as ground.
        if (w.PartWorld is not null)
        {
            // The foot probe spans from 0.05 below the feet to 0.001 above them.
            var partMin = new Vector3(Position.X - HalfW, Position.Y - 0.05f, Position.Z - HalfW);
            var partMax = new Vector3(Position.X + HalfW, Position.Y + 0.001f, Position.Z + HalfW);
            return w.OverlapsPartGeometry(partMin, partMax)
                || w.IntersectsCircuitDevices(partMin, partMax, long.MinValue);
        }
        int y = (int)MathF.Floor(Position.Y - 0.05f);
        for (int x = (int)MathF.Floor(Position.X - HalfW); x <= (int)MathF.Floor(Position.X + HalfW); x++)
            for (int z = (int)MathF.Floor(Position.Z - HalfW); z <= (int)MathF.Floor(Position.Z + HalfW); z++)
            {
                if (!w.IsSolid(x, y, z)) continue;
                var footMin = new Vector3(Position.X - HalfW, Position.Y - 0.05f, Position.Z - HalfW);
                var footMax = new Vector3(Position.X + HalfW, Position.Y + 0.001f, Position.Z + HalfW);
                if (CakeEating.Overlaps(w.Get(x, y, z), x, y, z, footMin, footMax)) return true;
            }
        return w.IntersectsCircuitDevices(new Vector3(Position.X - HalfW, Position.Y - 0.05f, Position.Z - HalfW),
            new Vector3(Position.X + HalfW, Position.Y + 0.001f, Position.Z + HalfW), long.MinValue);
    }

    private bool Hits(World w, Vector3 p) => Hits(w, p, BodyHeight);

    private bool Hits(World w, Vector3 p, float height)
    {
        // Below zero, or with the body outside the horizontal world extent, always counts as a
        // hit, so the player cannot leave the world.
        if (p.Y < 0) return true;
        if (p.X - HalfW < 0 || p.Z - HalfW < 0 || p.X + HalfW > w.SizeX || p.Z + HalfW > w.SizeZ) return true;
        // With part geometry loaded, collide against that geometry and
        // circuit devices instead of block cells.
        if (w.PartWorld is not null)
        {
            var min = new Vector3(p.X - HalfW, p.Y, p.Z - HalfW);
            // The top is pulled in by 0.001, so a body exactly as tall as a gap still fits under a
            // ceiling.
            var max = new Vector3(p.X + HalfW, p.Y + height - 0.001f, p.Z + HalfW);
            return w.OverlapsPartGeometry(min, max) || w.IntersectsCircuitDevices(min, max, long.MinValue);
        }

        int x0 = (int)MathF.Floor(p.X - HalfW), x1 = (int)MathF.Floor(p.X + HalfW);
        int y0 = (int)MathF.Floor(p.Y), y1 = (int)MathF.Floor(p.Y + height - 0.001f);
        int z0 = (int)MathF.Floor(p.Z - HalfW), z1 = (int)MathF.Floor(p.Z + HalfW);
        for (int x = x0; x <= x1; x++)
            for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                    if (w.IsSolid(x, y, z))
                    {
                        var min = new Vector3(p.X - HalfW, p.Y, p.Z - HalfW);
                        var max = new Vector3(p.X + HalfW, p.Y + height - 0.001f, p.Z + HalfW);
                        if (CakeEating.Overlaps(w.Get(x, y, z), x, y, z, min, max)) return true;
                    }
        return w.IntersectsCircuitDevices(new Vector3(p.X - HalfW, p.Y, p.Z - HalfW),
            new Vector3(p.X + HalfW, p.Y + height - 0.001f, p.Z + HalfW), long.MinValue);
    }
}

/// <summary>Walk animation phase, speed and horizontal direction.</summary>
public readonly record struct PlayerLocomotionPose(float Phase, float Speed, System.Numerics.Vector2 Direction)
{
    /// <summary>Rotates the direction by the given yaw.</summary>
    public PlayerLocomotionPose InFrame(float yaw) => this with
    {
        Direction = new System.Numerics.Vector2(
            Direction.X * MathF.Cos(yaw) - Direction.Y * MathF.Sin(yaw),
            Direction.X * MathF.Sin(yaw) + Direction.Y * MathF.Cos(yaw)),
    };
}
