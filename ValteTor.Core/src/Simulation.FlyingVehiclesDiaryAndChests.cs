/*
 * Runs the per-frame update for three piloted flying vehicles, and also keeps the diary, the
 * workbench proximity flag and chest storage transfers. Each vehicle update turns input into
 * velocity and moves the vehicle through a shared collision-aware move call. It then adds the
 * straight-line distance from a stored previous position and parks the pilot on the vehicle with
 * zero velocity, so player physics does not move them separately. The diary keeps up to 12 entries
 * and shares _diaryCycleIndex, counted back from the newest entry, across its selection members.
 * The chest methods depend on TryOpenChest having set ChestOpen and ChestPosKey and created that
 * chest's dictionary. Fruit goes through separate fruit transfer helpers.
 */
using System;

using System.Numerics;
using System.Collections.Generic;

namespace ValteTor.Core;

/// <summary>Vehicles, diary and chest storage.</summary>
public sealed partial class Simulation
{
    private void UpdateRocket(FrameInput inp, float dt, int splitPilot = 0)
    {
        // Clamps dt to [0, 0.1] and turns NaN or infinity into 0, so one bad frame time cannot
        // blow up the integration below; for example, 0.25 becomes 0.1.
        dt = float.IsFinite(dt) ? MathF.Min(Math.Clamp(dt, 0, 0.1f), 0.1f) : 0;
        // A positive splitPilot selects a split-screen pilot; otherwise the network pilot's Local
        // index is used, falling back to 1.
        int pilotI = splitPilot > 0 ? splitPilot : (_updatingNetworkPilot?.Local ?? 1);
        HandleRocketTravelInput(inp, pilotI);
        // Saves the attitude so it can be restored if the new rotation makes the hull overlap
        // something.
        var pending = (RocketYaw, RocketPitch);
        // Yaw turns at 1.4 rad/s per unit of strafe input; a full strafe held for 0.1 s adds 0.14
        // rad.
        RocketYaw += inp.MoveS * 1.4f * dt;
        // The space-attitude flag stays on after leaving space until pitch eases back to exactly
        // zero or a touchdown clears it.
        if (RocketInSpace)
            _rocketSpaceAttitude = true;
        bool spaceSteering = RocketSpaceSteeringActive;
        float existingAltitude = VehicleAltitudeAboveGround(1);
        bool throttleReverse = inp.MoveF < 0 || inp.Throttle < 0;
        // Landing approach mode needs space steering, reverse held, less than 80 above ground, and
        // neither pitch key pressed.
        bool spaceArrival = spaceSteering && throttleReverse && existingAltitude < 80 && !inp.Jump && !inp.Crouch;
        // Jump and Crouch pitch at 1.3 rad/s, wrapped into [-π, π] by IEEERemainder; during an
        // arrival, pitch is eased toward the landing pitch instead.
        if (spaceSteering)
            RocketPitch = spaceArrival
                ? RocketLandingPitch(RocketPitch, dt)
                : MathF.IEEERemainder(RocketPitch + ((inp.Jump ? 1 : 0) - (inp.Crouch ? 1 : 0)) * 1.3f * dt, MathF.PI * 2);
        else if (_rocketSpaceAttitude)
        {
            RocketPitch = RocketLandingPitch(RocketPitch, dt);
            if (RocketPitch == 0)
                _rocketSpaceAttitude = false;
        }
        else
            RocketPitch = 0;
        bool flatLanding = false;
        // A blocked hull reverts yaw and pitch; during an arrival it also sets flatLanding, which
        // selects a small upward target speed.
        if (!FlyingVehicleHullIsClear(1, RocketPos))
        {
            (RocketYaw, RocketPitch) = pending;
            flatLanding = spaceArrival;
        }
        bool throttleRequested = inp.MoveF > 0 || inp.Throttle > 0;
        // Releasing the throttle clears the landing latch, so after touchdown the throttle must be
        // released and pressed again before the engine fires.
        if (!throttleRequested)
            _rocketLandingThrottleLatched = false;
        // Forward and reverse input held together give no thrust, because reverse vetoes firing.
        RocketFiring = throttleRequested && !throttleReverse && !_rocketLandingThrottleLatched;
        Vector3 dir = RocketThrustDirection;
        if (spaceSteering)
        {
            if (RocketFiring)
                RocketVelocity += dir * 50 * dt;
            // Gravity applies only below RocketSpaceHeight and is scaled by the space body under
            // the rocket's X/Z.
            if (RocketPos.Y < RocketSpaceHeight)
                RocketVelocity.Y -= 6 * SpaceWorlds.GravityScale(World.SpaceBodyAt(RocketPos.X, RocketPos.Z)) * dt;
            if (throttleReverse)
            {
                // Pow(0.015, dt) keeps the rate independent of frame time: one second of holding
                // leaves 1.5% of the speed, and below 0.1 units/s the velocity snaps to zero.
                RocketVelocity *= MathF.Pow(0.015f, dt);                  // hold-reverse active braking
                if (RocketVelocity.LengthSquared() < .01f) RocketVelocity = Vector3.Zero;
            }
            if (spaceArrival)
            {
                // Horizontal drift falls to 0.1% per second during an arrival.
                RocketVelocity.X *= MathF.Pow(.001f, dt);
                RocketVelocity.Z *= MathF.Pow(.001f, dt);
                // Target descent: +1.4 when the hull is blocked, -0.65 below 3 units, otherwise
                // -0.18 × altitude clamped to [1.2, 7]; altitude 20 gives -3.6 and altitude 50
                // gives -7.
                float terminal = flatLanding ? 1.4f
                    : existingAltitude < 3 ? -0.65f
                    : -MathF.Min(7, MathF.Max(1.2f, existingAltitude * 0.18f));
                // The blend factor dt×3 is capped at 1, so a slow frame jumps straight to the
                // target.
                RocketVelocity.Y = Mathx.Lerp(RocketVelocity.Y, terminal, MathF.Min(1, dt * 3.0f));
            }
            // Rescales the whole vector so direction is kept while speed is capped at
            // RocketCruiseSpeed.
            float speed = RocketVelocity.Length();
            if (speed > RocketCruiseSpeed)
                RocketVelocity *= RocketCruiseSpeed / speed;
        }
        else if (RocketFiring)
        {
            // In atmosphere, thrust is mostly vertical, with a weaker horizontal push along the
            // thrust direction.
            RocketVelocity.Y += 50 * dt;
            RocketVelocity.X += dir.X * 8 * dt;
            RocketVelocity.Z += dir.Z * 8 * dt;
        }
        else
        {
            // Without thrust, gravity is 6, and any upward speed also decays to 35% per second so
            // the climb stops quickly.
            RocketVelocity.Y -= 6 * dt;
            if (RocketVelocity.Y > 0)
                RocketVelocity.Y *= MathF.Pow(.35f, dt);
        }
        if (!spaceSteering)
        {
            // Atmospheric limits: vertical speed stays within [-8, 40], and horizontal speed damps
            // to 40% per second, or 1.5% while reverse is held.
            RocketVelocity.Y = Math.Clamp(RocketVelocity.Y, -8, 40);
            float d = MathF.Pow(throttleReverse ? 0.015f : .4f, dt);
            RocketVelocity.X *= d;
            RocketVelocity.Z *= d;
        }
        RocketVelocity = SanitizeVec(RocketVelocity);
        // The previous position is passed so SanitizeVec has a fallback for an invalid position.
        RocketPos = SanitizeVec(RocketPos, _rocketPrevPos);
        MoveFlyingVehicleWithoutTerrainSnap(1, ref RocketPos, ref RocketVelocity, dt, 900);
        // Touchdown needs an upright rocket within 0.002 of the ground moving under 0.5 units/s. A
        // throttle still held is latched so the rocket does not relaunch at once.
        if (spaceSteering && RocketIsUprightForLanding && VehicleAltitudeAboveGround(1) < .002f && RocketVelocity.LengthSquared() < .25f)
        {
            _rocketSpaceAttitude = false;
            if (throttleRequested) _rocketLandingThrottleLatched = true;
            RocketPitch = 0;
            RocketFiring = false;
        }
        // Distance is measured after the move and after any collision response.
        float d2 = RocketPos.X - _rocketPrevPos.X, dy = RocketPos.Y - _rocketPrevPos.Y, d3 = RocketPos.Z - _rocketPrevPos.Z;
        RocketDistance += MathF.Sqrt(d2 * d2 + dy * dy + d3 * d3);
        _rocketPrevPos = RocketPos;
        // Pinning the pilot with zero velocity and Flying off keeps them riding the rocket.
        var rp = VehiclePilot(splitPilot);
        rp.Position = RocketPos;
        rp.Velocity = Vector3.Zero;
        rp.Flying = false;
        if (RocketFiring) EmitRocketExhaust();
        // Shake starts only above 15 vertical speed and never lowers an existing shake; at 25 it
        // gives 0.15.
        float imp = MathF.Abs(RocketVelocity.Y);
        if (imp > 15)
            CamShake = MathF.Max(CamShake, (imp - 15) * 0.015f);
    }

    private void UpdateBalloon(FrameInput inp, float dt, int splitPilot = 0)
    {
        // Forward is (sin, 0, cos) of yaw, and right is the horizontal perpendicular; strafe and
        // forward input push along these at 3 units/s².
        var right = new Vector3(MathF.Cos(BalloonYaw), 0, -MathF.Sin(BalloonYaw));
        var fwd = new Vector3(MathF.Sin(BalloonYaw), 0, MathF.Cos(BalloonYaw));
        BalloonVelocity += fwd * (3 * inp.MoveF * dt);
        BalloonVelocity += right * (3 * inp.MoveS * dt);
        // Jump climbs, Crouch or Sprint sinks, and throttle clamped to [-1, 1] adds to it. The sum
        // is clamped again, so the target vertical speed ranges from -3 to 3.
        float v = (inp.Jump ? 1f : 0f) - ((inp.Crouch || inp.Sprint) ? 1f : 0f)
            + MathF.Max(-1, MathF.Min(1, inp.Throttle));
        v = MathF.Max(-1, MathF.Min(1, v));
        float targetVy = v * 3;
        BalloonVelocity.Y = Mathx.Lerp(BalloonVelocity.Y, targetVy, MathF.Min(1, dt * 2));
        // Horizontal speed damps to about 40% per second, then is capped at 4; a horizontal speed
        // of 10 such as (6, 8) scales by 0.4 to (2.4, 3.2).
        BalloonVelocity.X *= MathF.Pow(.39999998f, dt);
        BalloonVelocity.Z *= MathF.Pow(.39999998f, dt);
        float hspeed = MathF.Sqrt(BalloonVelocity.X * BalloonVelocity.X + BalloonVelocity.Z * BalloonVelocity.Z);
        if (hspeed > 4)
        {
            float k = 4 / hspeed;
            BalloonVelocity.X *= k; BalloonVelocity.Z *= k;
        }
        BalloonVelocity = SanitizeVec(BalloonVelocity);
        BalloonPos = SanitizeVec(BalloonPos, _balloonPrevPos);
        // Vehicle index 2 for the balloon; the rocket uses 1.
        MoveFlyingVehicleWithoutTerrainSnap(2, ref BalloonPos, ref BalloonVelocity, dt, 220);
        float d2 = BalloonPos.X - _balloonPrevPos.X, dy = BalloonPos.Y - _balloonPrevPos.Y, d3 = BalloonPos.Z - _balloonPrevPos.Z;
        BalloonDistance += MathF.Sqrt(d2 * d2 + dy * dy + d3 * d3);
        _balloonPrevPos = BalloonPos;
        var bp = VehiclePilot(splitPilot);
        // The pilot sits at BalloonPilotPosition rather than at the balloon's centre.
        bp.Position = BalloonPilotPosition;
        bp.Velocity = Vector3.Zero;
        bp.Flying = false;
        // Sparkles appear only while the vertical command is upward, on about a fifth of frames.
        if (v > 0 && Rnd() < .2f)
        { // ballooning sparkle
            var cols = new[] { Tile.WoolRed, Tile.WoolOrange, Tile.WoolYellow, Tile.WoolGreen, Tile.WoolBlue, Tile.WoolPurple, Tile.WoolPink };
            var p = BalloonPos + new Vector3((Rnd() - .5f) * .6f, .6f, (Rnd() - .5f) * .6f);
            // The modulo keeps the index in range even if the product reaches the array length.
            Spawn(p, new Vector3(0, .5f, 0), 1.5f, .12f, cols[(int)(Rnd() * cols.Length) % cols.Length]);
        }
    }

    private void SpawnSkyRingChallenge()
    {
        // Drops any unfinished rings before placing a new set.
        SkyRings.Clear();
        var fwd = new Vector3(MathF.Sin(AirplaneYaw), 0, MathF.Cos(AirplaneYaw));
        var start = AirplanePos + fwd * 20;
        // Places five rings along the current heading, starting 20 ahead and spaced 14 apart, with
        // heights of sin(i×0.7)×4; ring 2 is about 3.94 higher.
        for (int i = 0; i < 5; i++)
        {
            float h = MathF.Sin(i * 0.7f) * 4;
            
            SkyRings.Add(start + fwd * (i * 14) + new Vector3(0, h, 0));
        }
        SkyRingChallengeRound++;
        LastCraft = "🎯 Vlieg door alle 5 gouden ringen!";
    }

    private void UpdateAirplane(FrameInput inp, float dt, int splitPilot = 0)
    {
        dt = float.IsFinite(dt) ? MathF.Min(Math.Clamp(dt, 0, 0.1f), 0.1f) : 0;
        AirplanePos = SanitizeVec(AirplanePos, _airplanePrevPos);
        AirplaneVelocity = SanitizeVec(AirplaneVelocity);
        float speedBoost = AirplaneSpeedBoost;
        // Top speed passed to the move: tier 1 gets 200, tier 2 gets 250, and every other tier
        // gets 150.
        float maxSpeed = AirplaneTier switch
        {
            1 => 200f,
            2 => 250,
            _ => 150,
        };
        // Captured before the dynamics step, which uses the pre-move ground state. The attitude
        // copies let a blocked yaw be undone and feed the ground-attitude preparation.
        bool wasAirplaneOnGround = AirplaneOnGround;
        float previousYaw = AirplaneYaw;
        float previousPitch = AirplanePitch;
        float previousRoll = AirplaneRoll;
        // Pulling back (negative MoveF) or Jump pitches one way, and Crouch or Sprint the other,
        // clamped to [-1, 1].
        float pitchIn = Math.Clamp(-inp.MoveF + (inp.Jump ? 1 : 0) - (inp.Crouch || inp.Sprint ? 1 : 0), -1, 1);
        // Updates attitude, velocity, throttle, engine and the rate fields in place. The same
        // 18×boost×1.5 value later scales the contrail density.
        FixedWingDynamics.Advance(ref AirplaneYaw, ref AirplanePitch, ref AirplaneRoll, ref AirplaneVelocity,
            ref _airplaneThrottle, ref _airplaneEngine, ref _airplanePitchRate, ref _airplaneRollRate,
            inp.Throttle, pitchIn, inp.MoveS, wasAirplaneOnGround, dt,
            18f * speedBoost * 1.5f, 27);

        // Only yaw is undone when the plane would not fit the planetary surface chart; pitch and
        // roll keep their new values.
        if (TryVehicleSurfaceChart(AirplanePos, out PlanetarySurfaceChart chart) &&
            !SurfaceChartVehicleFits(chart, AirplanePos, AirplaneYaw, AirplaneCollisionHull, true))
        {
            AirplaneYaw = previousYaw;
            SurfaceChartVehicleBoundary(chart);
        }

        // Camera roll is applied only for local play, at 30% of the plane's roll; pilot 0, 1 or
        // any unknown value uses the main camera.
        if (_updatingNetworkPilot == null)
            switch (splitPilot)
            {
                case 2: Camera2.Roll = AirplaneRoll * 0.3f; break;
                case 3: Camera3.Roll = AirplaneRoll * 0.3f; break;
                case 4: Camera4.Roll = AirplaneRoll * 0.3f; break;
                default: Camera.Roll = AirplaneRoll * 0.3f; break;
            }

        // Speed and the forward vector are taken before the move, so the shake and tail contrails
        // use pre-move values.
        float speed = AirplaneSpeed;
        float cp2 = MathF.Cos(AirplanePitch), sp2 = MathF.Sin(AirplanePitch);
        var fwd = new Vector3(MathF.Sin(AirplaneYaw) * cp2, sp2, MathF.Cos(AirplaneYaw) * cp2);
        PreparePartAirplaneGroundAttitude(previousYaw, previousPitch, previousRoll, dt);
        MoveAirplaneWithoutTerrainSnap(dt, maxSpeed);
        // Ground state is re-read after the move, and a grounded plane is levelled to zero roll.
        wasAirplaneOnGround = AirplaneOnGround;
        if (wasAirplaneOnGround) AirplaneRoll = 0;

        // A landing counts once: the plane must first rise more than 8 above the surface, then
        // touch down.
        if (AirplanePos.Y - AirplaneSurfaceBelow(AirplanePos) > 8) _planeFlewHigh = true;
        else if (wasAirplaneOnGround && _planeFlewHigh) { _planeFlewHigh = false; AirplaneLandings++; LastCraft = "🛬 Mooie landing! 🎉"; }

        var ap2_p = VehiclePilot(splitPilot);
        ap2_p.Position = AirplanePos;
        ap2_p.Velocity = Vector3.Zero;          // airplane moves itself
        ap2_p.Flying = false;

        // turbulence camera shake at turbo speed
        if (_updatingNetworkPilot == null && speed > 18f)
            CamShake = MathF.Max(CamShake, (speed - 18f) * 0.02f);
        // contrails (cloud puffs behind the wings)
        if (speed > 20 && Rnd() < .5f)
        {
            var right = new Vector3(MathF.Cos(AirplaneYaw), 0, -MathF.Sin(AirplaneYaw));
            var l = AirplanePos + right * -.85f;
            var r = AirplanePos + right * .85f;
            Spawn(l, -AirplaneVelocity * .15f, .5f, .08f, Tile.WoolWhite);
            Spawn(r, -AirplaneVelocity * .15f, .5f, .08f, Tile.WoolWhite);
        }

        // sky rings challenge
        if (!wasAirplaneOnGround && AirplanePos.Y > 25)
        {
            if (SkyRings.Count == 0 && _skyRingRespawnTimer <= 0)
                SpawnSkyRingChallenge();
            
            // Iterates backwards so RemoveAt does not skip the next ring; a ring counts when the
            // plane passes within 2.5.
            for (int i = SkyRings.Count - 1; i >= 0; i--)
            {
                var r = SkyRings[i];
                if ((r - AirplanePos).Length() < 2.5f)
                {
                    SkyRings.RemoveAt(i);
                    SkyRingsPassed++;
                    Stars++;
                    LastCraft = $"🎯 Ring {SkyRingsPassed}! +1 ⭐";
                    
                    for (int k = 0; k < 20; k++)
                    {
                        var sa = Rnd() * MathF.PI * 2;
                        Spawn(r, new Vector3(MathF.Cos(sa) * 2, 1.5f, MathF.Sin(sa) * 2), 1.2f, .18f, Tile.Gold);
                    }
                }
            }
            
            // After the last ring is cleared, an 8-second countdown starts before the next set.
            if (SkyRings.Count == 0 && _skyRingRespawnTimer <= 0)
                _skyRingRespawnTimer = 8;
            _skyRingRespawnTimer -= dt;
            if (_skyRingRespawnTimer <= 0 && SkyRings.Count == 0)
                SpawnSkyRingChallenge();
        }

        float d2 = AirplanePos.X - _airplanePrevPos.X, d3 = AirplanePos.Z - _airplanePrevPos.Z, dy = AirplanePos.Y - _airplanePrevPos.Y;
        AirplaneDistance += MathF.Sqrt(d2 * d2 + dy * dy + d3 * d3);
        _airplanePrevPos = AirplanePos;

        // contrails
        float speedFactor = MathF.Min(1, AirplaneSpeed / (18f * speedBoost * 1.5f));
        if (speedFactor > .1f && Rnd() < .6f * speedFactor)
        {
            // The tail point is 1.4 behind along the pitched forward vector and 0.2 down.
            Vector3 tailEnd = AirplanePos - fwd * 1.4f + new Vector3(0, -.2f, 0);
            Spawn(tailEnd, -AirplaneVelocity * .2f + new Vector3((Rnd() - .5f) * .5f, 0, (Rnd() - .5f) * .5f),
                  0.8f, .12f, Rnd() < .5f ? Tile.WoolWhite : Tile.Stone);
            if (AirplaneTier >= 1)
            {
                Spawn(tailEnd, -AirplaneVelocity * .2f, 0.7f, .1f, Tile.Gold);
            }
            if (AirplaneTier >= 2)
            {
                var colors = new[] { Tile.WoolRed, Tile.WoolOrange, Tile.WoolYellow, Tile.WoolGreen, Tile.WoolBlue, Tile.WoolPurple, Tile.WoolPink };
                Spawn(tailEnd, -AirplaneVelocity * 0.3f, 1.1f, .13f, colors[(int)(Rnd() * colors.Length) % colors.Length]);
            }
        }
    }

    // ----- dagboek (journal) to record memories -----
    public void AppendDiaryEntry()
    {
        int tamedCount = 0;
        // Null entries in Entities are skipped.
        foreach (var e in Entities) if (e != null && e.Tamed) tamedCount++;
        // Numbering uses the running DiaryEntries total rather than the list size, so day numbers
        // keep rising after old entries are dropped.
        int dayN = DiaryEntries + 1;
        string entry = $"Dag {dayN}: ⭐ {Stars} · 🐾 {tamedCount} vriendje{(tamedCount == 1 ? "" : "s")} · 📸 {PhotosTaken} foto{(PhotosTaken == 1 ? "" : "s")}";
        if (BirthdayParties > 0) entry += $" · 🎂 {BirthdayParties}";
        Diary.Add(entry);
        // Only the newest 12 entries are kept; the oldest is removed first.
        if (Diary.Count > 12) Diary.RemoveAt(0);
        DiaryDirty = true;
        DiaryEntries++;
    }

    /// <summary>
    /// Maps the cycle index (0 = newest) to a list index, clamped to the current count, and returns
    /// -1 when empty; with 5 entries and cycle index 1 the result is 3.
    /// </summary>
    public int DiarySelectedIndex => Diary.Count == 0
        ? -1
        : Diary.Count - 1 - Math.Clamp(_diaryCycleIndex, 0, Diary.Count - 1);

    public bool SelectDiaryEntry(int index)
    {
        if (index < 0 || index >= Diary.Count)
            return false;
        // Inverse of DiarySelectedIndex's mapping.
        _diaryCycleIndex = Diary.Count - 1 - index;
        DiaryDirty = true;
        return true;
    }

    /// <summary>Open the diary and cycle through memories with each click/wheel step.</summary>
    public void CycleDiary(int direction)
    {
        if (Diary.Count > 0)
        {
            // Diary.Count - 1 is newest; older memories are selected by subsequent clicks.
            int step = direction < 0 ? -1 : 1;
            // C# % can return a negative value, so the count is added back: with 3 entries at
            // index 0, direction -1 gives -1, then 2, which selects list entry 0 (the oldest).
            _diaryCycleIndex = (_diaryCycleIndex + step) % Diary.Count;
            if (_diaryCycleIndex < 0)
                _diaryCycleIndex += Diary.Count;
            int idx = Diary.Count - 1 - _diaryCycleIndex;
            LastCraft = $"📔 ({_diaryCycleIndex + 1}/{Diary.Count}) {Diary[idx]}";
            DiaryOpen = true;
            DiaryDirty = true;
        }
        else
        {
            LastCraft = "📔 Nog geen dagboek-entries. Slaap eens een nachtje (N) om te beginnen!";
            // With no entries, each call flips the diary open or closed instead of forcing it
            // open.
            DiaryOpen = !DiaryOpen;   // toggle to show the empty diary
            DiaryDirty = true;
        }
    }

    /// <summary>True if this model is a vehicle the player can drive.</summary>
    static public bool IsVehicle(Model? m) => m?.Name?.EndsWith("-rijdend", StringComparison.Ordinal) == true;

    /// <summary>Check whether a workbench is close to the player.</summary>
    void UpdateNearWerkbank()
    {
        // Floor rather than truncation, so negative coordinates map to the correct block cell.
        int px = (int)MathF.Floor(Player.Position.X),
            py = (int)MathF.Floor(Player.Position.Y),
            pz = (int)MathF.Floor(Player.Position.Z);
        NearWerkbank = false;
        // Scans a 7×5×7 box around the player; the break leaves the z loop and the flag check
        // stops the outer loops.
        for (int dy = -2; dy <= 2 && !NearWerkbank; dy++)
            for (int dx = -3; dx <= 3 && !NearWerkbank; dx++)
                for (int dz = -3; dz <= 3; dz++)
                    if (World.InBounds(px + dx, py + dy, pz + dz) &&
                        World.Get(px + dx, py + dy, pz + dz) == BlockType.Werkbank)
                    { NearWerkbank = true; break; }
    }

    /// <summary>Open the chest at (x,y,z). Returns false if it's not a chest.</summary>
    public bool TryOpenChest(int x, int y, int z)
    {
        // The fruit slot is reset to 1 even when the call then returns false.
        FruitStorageLocalSlot = 1;
        if (!World.InBounds(x, y, z)) return false;
        var bt = World.Get(x, y, z);
        var isStorage = bt is BlockType.Kist or BlockType.Kast;
        if (!isStorage) return false;
        ChestPos = (x, y, z);
        ChestPosKey = PackPos(x, y, z);
        ChestOpen = true;
        ChestDirty = true;
        OpenStorageName = bt == BlockType.Kast ? "Opbergkast" : "Kist";
        // An empty inventory is created on first open; an existing one is kept.
        if (!ChestInventories.ContainsKey(ChestPosKey))
            ChestInventories[ChestPosKey] = new Dictionary<int, int>();
        return true;
    }

    /// <summary>Remember a newly collected item id,
    /// put it at the front, keep just the newest.</summary>
    void RememberRecent(int id)
    {
        // Ids of 20 and above are ignored. An id already in the list stays where it is; a new id
        // goes to the front, and the list is trimmed to 6 by dropping the last.
        if (id >= 20) return;
        if (Recent.Contains(id)) return;
        Recent.Insert(0, id);
        if (Recent.Count > 6)
            Recent.RemoveAt(Recent.Count - 1);
    }

    /// <summary>Move all of the player's stuff into the open chest.</summary>
    public void ChestDepositAll()
    {
        if (!ChestOpen) return;
        // When the fruit storage view is open, only fruit moves.
        if (FruitStorageOpen)
        {
            TransferAllOpenChestFruit(deposit: true);
            return;
        }
        // Otherwise fruit moves first and its count is included in the message total.
        int fruitMoved = TransferAllOpenChestFruit(deposit: true);
        if (!ChestInventories.TryGetValue(ChestPosKey, out var chest)) return;
        int moved = fruitMoved;
        // Iterates over a copy of the keys because Inventory entries are written inside the loop.
        foreach (var id in new List<int>(Inventory.Keys))
            if (id < 1000 && !FruitLogistics.IsFruit(id))   // raw items only; fruit uses its own storage list
            {
                int qty = Inventory[id];
                if (qty > 0)
                {
                    // The chest side has no stack cap; the inventory entry is set to 0 rather than
                    // removed.
                    chest[id] = chest.TryGetValue(id, out var cur) ? cur + qty : qty;
                    Inventory[id] = 0;
                    moved += qty;
                }
            }
        // The action counter increments even when nothing was moved.
        ActionChestDeposit++;
        ChestDirty = true;
        LastCraft = moved > 0 ? $"🎁 {moved} grondstoffen in de kist gelegd" : "Je inventaris is leeg";
    }

    /// <summary>Take everything stored in the open chest back into the player's inventory.</summary>
    public void ChestWithdrawAll()
    {
        if (!ChestOpen) return;
        if (FruitStorageOpen)
        {
            TransferAllOpenChestFruit(deposit: false);
            return;
        }
        int fruitMoved = TransferAllOpenChestFruit(deposit: false);
        if (!ChestInventories.TryGetValue(ChestPosKey, out var chest)) return;
        int moved = fruitMoved;
        foreach (var id in new List<int>(chest.Keys))
            if (!FruitLogistics.IsFruit(id))
            {
                int qty = chest[id];
                if (qty > 0)
                {
                    int cur = Inventory.TryGetValue(id, out var inv) ? inv : 0;
                    // Withdrawal is limited by the room left under MaxStack, and the rest stays in
                    // the chest: with 10 stored, 60 carried and a MaxStack of 64, 4 move and 6
                    // remain.
                    int take = Math.Min(qty, MaxStack - cur);
                    if (take > 0)
                    {
                        Inventory[id] = cur + take;
                        RememberRecent(id);
                        chest[id] = qty - take;
                        moved += take;
                    }
                }
            }
        ActionChestWithdraw++;
        ChestDirty = true;
        LastCraft = moved > 0 ? $"🎁 {moved} grondstoffen uit de kist gehaald" : "De kist is leeg";
    }

    /// <summary>Move one of this item from the player's inventory into the chest.</summary>
    public void ChestDepositOne(int itemId)
    {
        if (!ChestOpen) return;
        // Fruit always goes through the fruit transfer, whichever view is open.
        if (FruitLogistics.IsFruit(itemId))
        {
            TransferOpenChestFruit(itemId, 1, deposit: true);
            return;
        }
        // Non-fruit items are ignored while the fruit storage view is open.
        if (FruitStorageOpen) return;
        if (!Inventory.TryGetValue(itemId, out var q) || q <= 0) return;      // not enough
        if (!ChestInventories.TryGetValue(ChestPosKey, out var chest)) return;
        Inventory[itemId] = q - 1;
        chest[itemId] = chest.TryGetValue(itemId, out var cur) ? cur + 1 : 1;
        ActionChestDeposit++;
        ChestDirty = true;
    }

    /// <summary>Take one of this item back from the chest into the player's inventory.</summary>
    public void ChestWithdrawOne(int itemId)
    {
        if (!ChestOpen) return;
        if (FruitLogistics.IsFruit(itemId))
        {
            TransferOpenChestFruit(itemId, 1, deposit: false);
            return;
        }
        if (FruitStorageOpen) return;
        if (!ChestInventories.TryGetValue(ChestPosKey, out var chest)) return;
        if (!chest.TryGetValue(itemId, out var q) || q <= 0) return;
        int cur = Inventory.TryGetValue(itemId, out var inv) ? inv : 0;
        // A full stack blocks the withdrawal, and the chest count is left unchanged.
        if (cur >= MaxStack) return;
        chest[itemId] = q - 1;
        Inventory[itemId] = cur + 1;
        RememberRecent(itemId);
        ActionChestWithdraw++;
        ChestDirty = true;
    }
}
