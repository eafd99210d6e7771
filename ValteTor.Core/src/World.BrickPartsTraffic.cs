/*
 * Moves and collides player-driven town vehicles: it flies aircraft, finds floors under them,
 * tests poses against town boxes, part geometry and other traffic, places the driver on exit,
 * sends abandoned vehicles back to their routes and answers fire-brigade queries. The blocking and
 * overlap tests share one scheme. The footprint is cut into columns, and each column becomes an
 * axis-aligned box checked against _townBoxes through TownCandidates, then against part geometry,
 * and finally against other grounded traffic (Air < 0). FlyRealTownVehicle feeds FlyAircraft,
 * which updates attitude through the dynamics helpers and then moves the vehicle in small
 * substeps, using AircraftFloor and TownVehicleBlocked to keep it above the floor and out of
 * obstacles. A flight step and each successful exit end with PublishCars and a
 * RealTownTrafficRevision increment. TownAircraftBounds caches its result on the vehicle, keyed by
 * profile, pitch and roll.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ValteTor.Core;

public sealed partial class World
{
    /// <summary>
    /// Uses the same tests as the ground branch of TownVehicleBlocked, but returns a text
    /// describing the first obstacle found: a town box, part geometry or another grounded vehicle,
    /// or "nothing" if the pose is free.
    /// </summary>
    private string BlockerAt(TownTraffic car, Vector2 centre, Vector2 forward, float y)
    {
        // The right vector is forward turned a quarter turn clockwise; for forward (0,1) it is
        // (1,0).
        var right = new Vector2(forward.Y, -forward.X);
        // The footprint is cut into roughly square columns along its length, so each axis-aligned
        // test box stays tight when the vehicle is rotated. For example, half-length 6 and
        // half-width 2 (if larger than 0.4) give 3 columns of half-length 2.
        int columns = Math.Max(1, (int)MathF.Ceiling(car.HalfLength / MathF.Max(0.4f, car.HalfWidth)));
        float step = car.HalfLength / columns;
        for (int i = 0; i < columns; i++)
        {
            // Centre of column i along the vehicle; with 3 columns of step 2 the offsets are -4, 0
            // and 4.
            var sample = centre + forward * (-car.HalfLength + (i * 2 + 1) * step);
            // Half-extents of the axis-aligned box around a rotated rectangle with half-length
            // step and half-width HalfWidth; for forward (0,1) this gives hx = HalfWidth and hz =
            // step.
            float hx = MathF.Abs(forward.X) * step + MathF.Abs(right.X) * car.HalfWidth;
            float hz = MathF.Abs(forward.Y) * step + MathF.Abs(right.Y) * car.HalfWidth;
            // Shrinking 0.05 on each horizontal side keeps faces that only touch from counting;
            // the height span runs from y+0.45 to at least y+0.9.
            var min = new Vector3(sample.X - hx + 0.05f, y + 0.45f, sample.Y - hz + 0.05f);
            var max = new Vector3(sample.X + hx - 0.05f, y + MathF.Max(0.9f, car.Height), sample.Y + hz - 0.05f);
            if (NearRealTown(min, max))
                foreach (int index in TownCandidates(min, max))
                {
                    var box = _townBoxes[index];
                    if (Passable(box) || box.Max.X <= min.X || box.Min.X >= max.X || box.Max.Y <= min.Y
                        || box.Min.Y >= max.Y || box.Max.Z <= min.Z || box.Min.Z >= max.Z) continue;
                    return $"town box b{box.Building} ({BrickRealTownPlan.Buildings[box.Building].Model}) i{box.Instance} {box.Min}-{box.Max}";
                }
            if (OverlapsTownDriveParts(min, max)) return $"part geometry in {min}-{max}";
        }
        // Other vehicles count only when grounded (Air < 0) and their height span overlaps this
        // one; the final check compares the two oriented rectangles.
        foreach (var other in _traffic)
            if (other != car && other.Air < 0 && other.Y + other.Height > y + 0.45f
                && other.Y < y + MathF.Max(0.9f, car.Height)
                && RectsOverlap(centre, forward, car.HalfLength, car.HalfWidth, other.Centre, other.Forward,
                    other.HalfLength, other.HalfWidth))
                return $"vehicle b{other.Building} v{other.Vehicle}";
        return "nothing";
    }

    /// <summary>
    /// Nothing happens when the pilot has no car, the car cannot fly, or dt is non-finite or not
    /// positive. dt is capped at 0.1, so a long frame integrates as a single 0.1 step.
    /// </summary>
    public void FlyRealTownVehicle(int pilot, float speed, float climb, float steering, float dt)
    {
        TownTraffic car = PilotCar(pilot);
        if (car == null || !car.Flies || !float.IsFinite(dt) || dt <= 0) return;
        FlyAircraft(car, speed, climb, steering, MathF.Min(dt, 0.1f));
    }

    private void FlyAircraft(TownTraffic car, float speed, float climb, float steering, float dt)
    {
        // Each input is clamped to [-1,1], and NaN or infinity becomes 0, so the dynamics only
        // ever see bounded values.
        speed = float.IsFinite(speed) ? Math.Clamp(speed, -1f, 1f) : 0f;
        climb = float.IsFinite(climb) ? Math.Clamp(climb, -1f, 1f) : 0f;
        steering = float.IsFinite(steering) ? Math.Clamp(steering, -1f, 1f) : 0f;
        // The analog stick approaches its latest throttle/climb/direction sample.
        car.Stick = Vector2.Lerp(car.Stick, car.Heli
            ? new Vector2(speed, steering) : new Vector2(-climb, steering), 1f - MathF.Exp(-10f * dt));
        // World height of the lowest point of the rotated aircraft bounds.
        float limitY = car.Y + TownAircraftBounds(car).Min.Y;
        // Searches for a floor up to 6 units below that lowest point.
        bool hasFloor = AircraftFloor(car.Centre, limitY, out float floor, out _, 6f);
        // When the aircraft is within 0.3 of the floor, AircraftContactFloor refines the floor
        // height.
        if (hasFloor && limitY <= floor + 0.3f) floor = AircraftContactFloor(car, floor);
        // With no floor, gap is infinite. Yaw is atan2(x, y) of forward, the inverse of the
        // sin/cos form used later; forward (1,0) gives yaw π/2.
        float gap = hasFloor ? MathF.Max(0, limitY - floor) : float.PositiveInfinity, oldYaw = MathF.Atan2(car.Forward.X, car.Forward.Y),
            yaw = oldYaw, pitch = car.Pitch, roll = car.Roll;
        bool landed = gap <= 0.25f;
        if (car.Heli)
        {
            // A helicopter given throttle but no climb input within 1.2 of the floor gets climb
            // 0.5, so it lifts while moving instead of scraping.
            if (speed != 0 && climb == 0 && gap < 1.2f) climb = 0.5f;
            var modelName = BrickRealTownPlan.Buildings[car.Building].Model;
            // Models with this name prefix use a simple eased motion model in place of
            // HelicopterDynamics.
            if (modelName.StartsWith("veh-ballon", StringComparison.Ordinal))
            {
                // Target speed is 11 times forward input or 4 times reverse input, and 0 while
                // landed and not climbing; speed 0.5 gives 5.5.
                float target = landed && climb <= 0 ? 0 : speed < 0 ? 4 * speed : 11 * speed;
                // Ease changes speed by at most 3.5 per second, or 6 per second when the throttle
                // is released; with dt 0.1 that is 0.35 per step.
                car.Speed = Ease(car.Speed, target, speed == 0 ? 6 : 3.5f, dt);
                car.Climb = Ease(car.Climb, climb * 4f, 8, dt);
                // Attitude stays level, and full steering turns the model at 1.2 radians per
                // second.
                yaw += steering * 1.2f * dt; car.Pitch = car.Roll = car.YawRate = 0;
                car.AirVelocity = new(MathF.Sin(yaw) * car.Speed, car.Climb, MathF.Cos(yaw) * car.Speed);
            }
            else
                HelicopterDynamics.Advance(ref yaw, ref car.Pitch, ref car.Roll, ref car.YawRate,
                    ref car.AirVelocity, landed && climb <= 0 ? 0 : speed, steering, climb, gap, dt, 11, 11, 4);
        }
        else FixedWingDynamics.Advance(ref yaw, ref car.Pitch, ref car.Roll, ref car.AirVelocity,
            ref car.Lever, ref car.Engine, ref car.PitchRate, ref car.RollRate, speed, climb, steering, landed, dt, 26, 0);
        var forward = new Vector2(MathF.Sin(yaw), MathF.Cos(yaw));
        var bounds = TownAircraftBounds(car);
        // Clearance is how far the bottom of the bounds sits below the floor; it is zero when
        // there is no floor.
        float clearance = hasFloor ? MathF.Max(0, floor - bounds.Min.Y - car.Y) : 0;
        // Only when landed and not descending is the aircraft lifted by the clearance, and only if
        // that is at most 0.6; otherwise height is left to the substep loop.
        float targetY = car.Y + (landed && car.AirVelocity.Y >= 0 && clearance <= 0.6f ? clearance : 0);
        // The new yaw and the snap height are tested together. If blocked, pitch, roll and yaw are
        // restored from the values saved before the dynamics call, and the yaw rate is cleared.
        if (TownVehicleBlocked(car, car.Centre, forward, targetY))
        {
            car.Pitch = pitch; car.Roll = roll; yaw = oldYaw; car.YawRate = 0;
            forward = car.Forward;
        }
        else
        {
            car.Forward = forward; car.Y = targetY;
        }
        // Altitude cap applied to every vertical substep.
        float ceiling = 161f;
        Vector3 displacement = car.AirVelocity * dt;
        // Substeps keep each move at most 0.2 long; a displacement of length 1.0 gives 5 steps of
        // 0.2.
        int airSteps = Math.Max(1, (int)MathF.Ceiling(displacement.Length() / 0.2f));
        var airStep = displacement / airSteps;
        for (int step = 0; step < airSteps; step++)
        {
            // Horizontal motion is tried first. Once it is blocked, horizontal velocity and the
            // remaining horizontal steps are zeroed for the rest of the frame.
            var attempted = car.Centre + new Vector2(airStep.X, airStep.Z);
            if (!TownVehicleBlocked(car, attempted, car.Forward, car.Y)) car.Centre = attempted;
            else { car.AirVelocity.X = car.AirVelocity.Z = 0; airStep.X = airStep.Z = 0; }
            // Bounds are recomputed each step because pitch and roll may have been reset during an
            // earlier floor contact.
            float attemptedY = MathF.Min(car.Y + airStep.Y, ceiling); bounds = TownAircraftBounds(car);
            // This branch runs when the step would put the bottom of the bounds below the floor
            // found under the new centre.
            if (AircraftFloor(car.Centre, car.Y + bounds.Min.Y, out float relativeFloor, out _) && attemptedY + bounds.Min.Y < relativeFloor)
            {
                // First tries sitting level at the floor height. If that pose is blocked, it keeps
                // the previous attitude and places the bottom of the bounds on the floor.
                float oldPitch = car.Pitch, oldRoll = car.Roll; car.Pitch = car.Roll = 0;
                if (TownVehicleBlocked(car, car.Centre, car.Forward, MathF.Max(attemptedY, relativeFloor)))
                { car.Pitch = oldPitch; car.Roll = oldRoll; attemptedY = relativeFloor - bounds.Min.Y; }
                else attemptedY = relativeFloor;
                // After floor contact no downward velocity remains, so the next steps cannot push
                // the aircraft into the floor.
                car.AirVelocity.Y = MathF.Max(0, car.AirVelocity.Y); airStep.Y = MathF.Max(0, airStep.Y);
            }
            // The vertical move is kept only if the final height is free; otherwise vertical
            // velocity stops.
            if (!TownVehicleBlocked(car, car.Centre, car.Forward, attemptedY))
                car.Y = attemptedY;
            else { car.AirVelocity.Y = 0; airStep.Y = 0; }
        }
        // Speed takes its magnitude from horizontal air velocity but keeps its previous sign. For
        // example, velocity (3,·,4) with Speed -1 gives -5.
        car.Speed = MathF.CopySign(new Vector2(car.AirVelocity.X, car.AirVelocity.Z).Length(), car.Speed); car.Climb = car.AirVelocity.Y;
        car.Distance += car.Speed * dt;
        PublishCars();
        RealTownTrafficRevision++;
    }

    /// <summary>
    /// Moves value toward target by at most rate*dt without overshooting; from 0 toward 1 at rate
    /// 3.5 with dt 0.1 it gives 0.35.
    /// </summary>
    private static float Ease(float value, float target, float rate, float dt)
    {
        return value < target ? MathF.Min(target, value + rate * dt) : MathF.Max(target, value - rate * dt);
    }

    // Water counts as floor for aircraft.
    private bool AircraftFloor(Vector2 centre, float y, out float floor, out bool water, float below = 2f)
    {
        // Town and part ground is tried first; water starts as false and is set only by the water
        // branch.
        bool supported = TryTownGround(centre, y, out floor, below); water = false;
        // Without a terrain source, only the town and part result is used.
        var terrain = PartsTerrainSource; if (terrain == null) return supported;
        // Terrain cells are found by flooring, so -0.5 maps to cell -1.
        int blockX = (int)MathF.Floor(centre.X), blockZ = (int)MathF.Floor(centre.Y);
        if (terrain.HasWater(blockX, blockZ))
        {
            // Water counts only when its fixed surface is within reach below y and above any floor
            // already found, and then it marks the result as water.
            float surface = 35.1f;
            if (surface > y - below && (!supported || surface > floor)) { floor = surface; supported = true; water = true; }
        }
        else if (!supported)
        {
            // Terrain ground top is a fallback used only when no town or part floor was found.
            float ground = terrain.GroundTop(blockX, blockZ);
            if (ground > y - below) { floor = ground; supported = true; }
        }
        return supported;
    }

    /// <summary>
    /// Casts down from 0.65 above y over below+0.65 units, so surfaces from 0.65 above y down to
    /// `below` beneath it count. ground stays y when false is returned.
    /// </summary>
    private bool TryTownGround(Vector2 centre, float y, out float ground, float below = 2f)
    {
        ground = y;
        var origin = new Vector3(centre.X, y + 0.65f, centre.Y);
        float distance = float.MaxValue;
        var roof = RaycastRealTown(origin, -Vector3.UnitY, below + 0.65f);
        if (roof.Hit) distance = roof.Distance;
        if (PartWorld != null)
        {
            var part = PartWorld.Raycast(origin, -Vector3.UnitY, below + 0.65f, out bool directionRoof);
            // If a part hit flagged as roof is nearer than any town hit, the method reports no
            // ground.
            if (part.Hit && directionRoof && origin.Y - part.Point.Y < distance) return false;
            if (part.Hit) distance = MathF.Min(distance, origin.Y - part.Point.Y);
        }
        // Nothing was hit by either raycast.
        if (distance == float.MaxValue) return false;
        ground = origin.Y - distance;
        return true;
    }

    /// <summary>
    /// Aircraft with a collision profile use the profile test. Flying vehicles without one use
    /// their rotated bounds; ground vehicles use half-dimensions with a span from 0.45 up to at
    /// least 0.9.
    /// </summary>
    private bool TownVehicleBlocked(TownTraffic car, Vector2 centre, Vector2 forward, float y)
    {
        var collisionProfile = TownAircraftCollisionProfile(car);
        if (collisionProfile != null) return TownAircraftProfileBlocked(car, centre, forward, y, collisionProfile);
        var right = new Vector2(forward.Y, -forward.X);
        var bounds = car.Flies ? TownAircraftBounds(car) : default;
        // Bounds may be off-centre, so the larger side is taken to keep the test box symmetric.
        float halfWidth = car.Flies ? MathF.Max(-bounds.Min.X, bounds.Max.X) : car.HalfWidth;
        float halfLength = car.Flies ? MathF.Max(-bounds.Min.Z, bounds.Max.Z) : car.HalfLength;
        float bottom = car.Flies ? bounds.Min.Y + 0.05f : 0.45f;
        float top = car.Flies ? bounds.Max.Y : MathF.Max(0.9f, car.Height);
        int columns = Math.Max(1, (int)MathF.Ceiling(halfLength / MathF.Max(0.4f, halfWidth)));
        float step = halfLength / columns;
        for (int i = 0; i < columns; i++)
        {
            var sample = centre + forward * (-halfLength + (i * 2 + 1) * step);
            float extentX = MathF.Abs(forward.X) * step + MathF.Abs(right.X) * halfWidth;
            float extentZ = MathF.Abs(forward.Y) * step + MathF.Abs(right.Y) * halfWidth;
            var min = new Vector3(sample.X - extentX + 0.05f, y + bottom, sample.Y - extentZ + 0.05f);
            var max = new Vector3(sample.X + extentX - 0.05f, y + top, sample.Y + extentZ - 0.05f);
            if (NearRealTown(min, max))
                foreach (int index in TownCandidates(min, max))
                {
                    var box = _townBoxes[index];
                    if (!Passable(box) && box.Max.X > min.X && box.Min.X < max.X && box.Max.Y > min.Y
                        && box.Min.Y < max.Y && box.Max.Z > min.Z && box.Min.Z < max.Z) return true;
                }
            if (OverlapsTownDriveParts(min, max)) return true;
        }
        // Unlike BlockerAt, vehicles attached to a crane are not counted as blockers here.
        foreach (var other in _traffic)
            if (other != car && other.Air < 0 && other.Crane == null && other.Y + other.Height > y + bottom && other.Y < y + top
                && RectsOverlap(centre, forward, halfLength, halfWidth, other.Centre, other.Forward,
                    other.HalfLength, other.HalfWidth)) return true;
        return false;
    }

    /// <summary>
    /// Roll is applied about Z and negated pitch about X, the same rotation used for both the
    /// profile parts and the fallback box.
    /// </summary>
    private (Vector3 Min, Vector3 Max) TownAircraftBounds(TownTraffic car)
    {
        var rotation = Matrix4x4.CreateRotationZ(car.Roll) * Matrix4x4.CreateRotationX(-car.Pitch);
        var profile = TownAircraftCollisionProfile(car);
        if (profile != null)
        {
            // The cache is reused only for the same profile reference and exactly equal pitch and
            // roll; any attitude change recomputes it.
            if (car.AircraftBoundsReady && car.AircraftBoundsSource == profile
                && car.AircraftBoundsPitch == car.Pitch && car.AircraftBoundsRoll == car.Roll)
                return (car.AircraftBoundsMin, car.AircraftBoundsMax);
            var bodyMin = new Vector3(float.PositiveInfinity);
            var bodyMax = new Vector3(float.NegativeInfinity);
            var bodyParts = profile;
            var building = BrickRealTownPlan.Buildings[car.Building].Model;
            // Per-vehicle part bounds from RealTownTrafficVehicles replace the profile when the
            // entry exists and is not empty.
            if (RealTownTrafficVehicles != null && RealTownTrafficVehicles.TryGetValue(building, out var sourceVehicles)
                && car.Vehicle < sourceVehicles.Length && sourceVehicles[car.Vehicle].AircraftPartBounds.Length > 0)
                bodyParts = sourceVehicles[car.Vehicle].AircraftPartBounds;
            foreach (var part in bodyParts)
            {
                var worldPart = TransformAircraftBounds(part, rotation);
                bodyMin = Vector3.Min(bodyMin, worldPart.Item1); bodyMax = Vector3.Max(bodyMax, worldPart.Item2);
            }
            car.AircraftBoundsSource = profile; car.AircraftBoundsPitch = car.Pitch; car.AircraftBoundsRoll = car.Roll;
            car.AircraftBoundsReady = true; car.AircraftBoundsMin = bodyMin; car.AircraftBoundsMax = bodyMax;
            return (bodyMin, bodyMax);
        }
        // Fallback box: bit 0 of corner picks ±HalfWidth, bit 1 picks 0 or Height, and bit 2 picks
        // ±HalfLength; corner 5 is (+HalfWidth, 0, +HalfLength).
        var min = new Vector3(float.PositiveInfinity);
        var max = new Vector3(float.NegativeInfinity);
        for (int corner = 0; corner < 8; corner++)
        {
            var local = new Vector3((corner & 1) == 0 ? -car.HalfWidth : car.HalfWidth,
                (corner & 2) == 0 ? 0 : car.Height,
                (corner & 4) == 0 ? -car.HalfLength : car.HalfLength);
            var world = Vector3.Transform(local, rotation);
            min = Vector3.Min(min, world); max = Vector3.Max(max, world);
        }
        return (min, max);
    }

    /// <summary>
    /// Compares the car's current pose with the candidate pose at the same height y.
    /// </summary>
    private bool EasesOutOfTown(TownTraffic car, Vector2 centre, Vector2 forward, float y)
    {
        return EasesOut(car, car.HalfWidth, 0.45f, MathF.Max(0.9f, car.Height), false,
            car.Centre, car.Forward, y, centre, forward, y);
    }

    /// <summary>
    /// Returns true only if the vehicle already overlaps town boxes at the from pose and the new
    /// pose does not increase the overlap, enter new low boxes, or touch parts or vehicles.
    /// </summary>
    private bool EasesOut(TownTraffic car, float halfWidth, float bottom, float top, bool horse,
        Vector2 fromCentre, Vector2 fromForward, float fromY, Vector2 centre, Vector2 forward, float y)
    {
        // The first pass has no allowed set; it records which boxes overlap and the lowest
        // overhead box.
        var before = TownBoxOverlap(car, halfWidth, bottom, top, horse, fromCentre, fromForward, fromY, null, float.MaxValue);
        // No overlap, or a null result from parts or vehicles, means there is nothing to ease out
        // of.
        if (!before.HasValue || before.Value.Overlap <= 0) return false;
        var after = TownBoxOverlap(car, halfWidth, bottom, top, horse, centre, forward, y, before.Value.Allowed, before.Value.Ceiling);
        // A small tolerance is allowed; a before overlap of 2.0 permits up to 2.003 after.
        return after.HasValue && after.Value.Overlap <= before.Value.Overlap * 1.001f + 0.001f;
    }

    /// <summary>
    /// Sums the intersection volume with non-passable town boxes, collects their indices, and
    /// tracks the lowest bottom among boxes starting 1.5 or more above y. It returns null on
    /// contact with part geometry, contact with another vehicle, or a new box below the ceiling.
    /// </summary>
    private (float Overlap, HashSet<int> Allowed, float Ceiling)? TownBoxOverlap(TownTraffic car, float halfWidth, float bottom, float top,
        bool horse, Vector2 centre, Vector2 forward, float y, HashSet<int> allowed, float ceiling)
    {
        // Two separate sets let the second call read the first call's set as allowed while filling
        // its own. The returned set is a shared field, so it is only valid until the next call of
        // the same kind.
        var overlapped = allowed == null ? _overlapBoxesNow : _overlapBoxes;
        overlapped.Clear();
        float overlap = 0; float lowest = float.MaxValue;
        var right = new Vector2(forward.Y, -forward.X);
        // Columns use car.HalfLength but the halfWidth parameter, so callers can test a different
        // width.
        int columns = Math.Max(1, (int)MathF.Ceiling(car.HalfLength / MathF.Max(0.4f, halfWidth)));
        float step = car.HalfLength / columns;
        for (int i = 0; i < columns; i++)
        {
            var sample = centre + forward * (-car.HalfLength + (i * 2 + 1) * step);
            float extentX = MathF.Abs(forward.X) * step + MathF.Abs(right.X) * halfWidth;
            float extentZ = MathF.Abs(forward.Y) * step + MathF.Abs(right.Y) * halfWidth;
            var min = new Vector3(sample.X - extentX + 0.05f, y + bottom, sample.Y - extentZ + 0.05f);
            var max = new Vector3(sample.X + extentX - 0.05f, y + top, sample.Y + extentZ - 0.05f);
            if (NearRealTown(min, max))
                foreach (int index in TownCandidates(min, max))
                {
                    var box = _townBoxes[index];
                    if (Passable(box)) continue;
                    float dx = MathF.Min(box.Max.X, max.X) - MathF.Max(box.Min.X, min.X);
                    float dy = MathF.Min(box.Max.Y, max.Y) - MathF.Max(box.Min.Y, min.Y);
                    float dz = MathF.Min(box.Max.Z, max.Z) - MathF.Max(box.Min.Z, min.Z);
                    if (dx <= 0 || dy <= 0 || dz <= 0) continue;
                    // Boxes not touched in the first pass are allowed only if they start at or
                    // above the lowest overhead box found then.
                    if (allowed != null && !allowed.Contains(index) && box.Min.Y < ceiling - 0.05f) return null;
                    if (box.Min.Y >= y + 1.5f) lowest = MathF.Min(lowest, box.Min.Y);
                    overlapped.Add(index); overlap += dx * dy * dz;
                }
            if (OverlapsTownDriveParts(min, max)) return null;
        }
        foreach (var other in _traffic)
            if (other != car && other.Air < 0 && other.Crane == null
                && (horse ? other.Boat : other.Y + other.Height > y + bottom && other.Y < y + top)
                && RectsOverlap(centre, forward, car.HalfLength, halfWidth, other.Centre, other.Forward,
                    other.HalfLength, other.HalfWidth)) return null;
        return (overlap, overlapped, lowest);
    }

    // On E, step out to a safe walkable/boat spot.
    public bool LeaveRealTownVehicle(int pilot, Vector3 half, out Vector3 feet, out string message)
    {
        feet = default; message = "";
        TownTraffic car = PilotCar(pilot); if (car == null) return false;
        // Horses use their own dismount path.
        if (IsHorse(car)) return DismountHorse(car, half, out feet, out message);
        if (car.Flies)
        {
            float aircraftY = car.Y + TownAircraftBounds(car).Min.Y;
            // The aircraft counts as on ground when a floor is found and the bottom of its bounds
            // is within 0.25 of it.
            bool onGround = AircraftFloor(car.Centre, aircraftY, out float floor, out bool onWater) && aircraftY <= floor + 0.25f;
            // An airborne aircraft is refused only if it could still move 0.1 lower; when
            // something blocks directly below, the exit may go ahead.
            if (!onGround && !TownVehicleBlocked(car, car.Centre, car.Forward, car.Y - 0.1f))
            {
                message = car.Heli ? "Land eerst (Shift of F omlaag), dan kun je uitstappen."
                    : "Land eerst (W omlaag), dan kun je uitstappen.";
                return false;
            }
            // Floating on water is refused even when in contact with the surface.
            if (onGround && onWater) { message = "Je dobbert op het water. Vlieg naar het land, dan kun je uitstappen."; return false; }
        }
        // Any speed above 0.6 in either direction is refused, with a message chosen by vehicle
        // type.
        if (MathF.Abs(car.Speed) > 0.6f)
        {
            message = car.Flies && !car.Heli ? "Rem eerst af (F), dan kun je uitstappen."
                : car.Crane != null ? "Laat de kraan eerst stoppen, dan kun je uitstappen."
                : car.Boat ? "Vaar naar de kant en rem af (S), dan kun je uitstappen."
                : "Rem eerst af (S), dan kun je uitstappen.";
            return false;
        }
        // Cranes use their own exit once the speed check has passed.
        if (car.Crane != null) return LeaveCrane(car, car.Crane, half, out feet, out message);
        if (car.Boat)
        {
            if (TryBoatExit(car, half, out feet))
            {
                // A boat exit clears the pilot and all motion state.
                car.Pilot = 0; car.Speed = car.Slip = car.YawRate = car.Engine = 0; car.Idle = 0; PublishCars();
                RealTownTrafficRevision++;
                return true;
            }
            message = "Vaar naar de kant (een steiger of het strand), dan kun je uitstappen.";
            return false;
        }
        if (car.Flies && TrySourceAircraftExit(car, half, out feet))
        {
            car.Pilot = 0; car.Speed = 0; car.Idle = 0; PublishCars();
            RealTownTrafficRevision++;
            return true;
        }
        // Four candidate spots are tried in order: left and right 0.6 beyond the half-width, then
        // behind and ahead 0.7 beyond the half-length. The first spot that passes wins.
        var right = new Vector2(car.Forward.Y, -car.Forward.X);
        foreach (var offset in new[] { -right * (car.HalfWidth + 0.6f), right * (car.HalfWidth + 0.6f),
            -car.Forward * (car.HalfLength + 0.7f), car.Forward * (car.HalfLength + 0.7f) })
        {
            var touch = car.Centre + offset;
            if (TrySafeTownExit(new Vector3(touch.X, car.Y, touch.Y), 0.65f, 4f, half, out var spot, 1.2f))
            {
                feet = spot; car.Pilot = 0; car.Speed = 0; car.Idle = 0; PublishCars();
                RealTownTrafficRevision++;
                return true;
            }
        }
        message = "Hier is geen plek om uit te stappen. Rij een stukje verder.";
        return false;
    }

    /// <summary>
    /// Tries rings at 0.8, 1.4, 2.0, 2.6, 3.2 and 3.8 beyond the hull, four directions each, sides
    /// before bow and stern, for up to 24 attempts.
    /// </summary>
    private bool TryBoatExit(TownTraffic car, Vector3 half, out Vector3 feet)
    {
        feet = default;
        var right = new Vector2(car.Forward.Y, -car.Forward.X);
        const float margin = 1.2f;
        for (float across = 0.8f; across <= 4f; across += 0.6f)
            foreach (var offset in new[] { -right * (car.HalfWidth + across), right * (car.HalfWidth + across),
                car.Forward * (car.HalfLength + across), -car.Forward * (car.HalfLength + across) })
            {
                var touch = car.Centre + offset;
                // The vertical search of 5 is wider than the 0.65 used for land exits.
                if (TrySafeTownExit(new Vector3(touch.X, car.Y, touch.Y), 5f, 4f, half, out feet, margin))
                    return true;
            }
        return false;
    }

    /// <summary>
    /// Blocks if the part world, part food, kinematic parts or a moved crane overlap the box.
    /// </summary>
    private bool OverlapsTownDriveParts(Vector3 min, Vector3 max)
    {
        if (_partWorld?.OverlapsAabb(min, max, 0, true) == true || OverlapsPartFood(min, max)
            || KinematicPartOverlap?.Invoke(min, max) == true || OverlapsMovedCrane(min, max)) return true;
        return false;
    }

    /// <summary>
    /// Static town boxes only; passable boxes are ignored.
    /// </summary>
    internal bool OverlapsRealTownStatic(Vector3 min, Vector3 max)
    {
        if (!NearRealTown(min, max)) return false;
        foreach (int index in TownCandidates(min, max))
        {
            var box = _townBoxes[index];
            if (box.Max.X > min.X && box.Min.X < max.X && box.Max.Y > min.Y && box.Min.Y < max.Y
                && box.Max.Z > min.Z && box.Min.Z < max.Z && !Passable(box)) return true;
        }
        return false;
    }

    // A taken vehicle left with nobody near goes back on its route after a while.
    private void ReturnTakenVehicle(TownTraffic car, float dt, ReadOnlySpan<Vector3> people)
    {
        // Only vehicles without a pilot are returned.
        if (car.Pilot != 0) return;
        // Parked vehicles stay where they are, except horses, which go home.
        if (car.Parked) { if (IsHorse(car)) ReturnHorseHome(car, dt, people); return; }
        // Anyone within 30 units (900 squared) resets the idle timer.
        foreach (var person in people)
            if (Vector2.DistanceSquared(new Vector2(person.X, person.Z), car.Centre) < 900f) { car.Idle = 0; return; }
        car.Idle += dt;
        if (car.Idle < TownReturnSeconds) return;
        // Aircraft with Air 2 go back to the stand with a 5-second hold. Other aircraft rejoin
        // their route at cruise speed.
        if (car.Air >= 0)
        {
            if (car.Air == 2)
            {
                EnsureCircuit(); car.Distance = StandDistance(); car.Hold = 5f; car.Speed = 0;
            }
            else
            {
                // Back on its air route at the cruise pace, from the nearest route point.
                var route = AirRoutes[car.Air];
                // Finds the car's angle around the route centre, which is offset from the town
                // origin by Item1 and Item2. Distance is that angle scaled by Item5 and Item3.
                float angle = MathF.Atan2(car.Centre.X - (BrickRealTownPlan.OriginX + route.Item1), car.Centre.Y - (BrickRealTownPlan.OriginZ + route.Item2));
                car.Distance = angle * route.Item5 * route.Item3;
                car.Speed = car.Cruise;
            }
            car.Taken = false; car.Idle = 0;
            // Clears all flight state so the route motion starts level and at rest.
            car.Lever = car.Engine = car.Climb = car.Pitch = car.Roll = car.YawRate = car.PitchRate = car.RollRate = 0;
            car.AirVelocity = Vector3.Zero; Place(car); return;
        }
        // Ground vehicles sample their loop every 1 unit to find the nearest point, so the cost
        // grows with loop length.
        float length = LoopLength(car.Street, car.Lane);
        float best = float.MaxValue, bestDistance = 0;
        // The car centre is converted to coordinates relative to the town origin, matching the
        // poses from RealTownLoopPose.
        var centre = car.Centre - new Vector2(BrickRealTownPlan.OriginX, BrickRealTownPlan.OriginZ);
        for (float r = 0; r < length; r += 1)
        {
            float d = Vector2.DistanceSquared(RealTownLoopPose(car.Street, car.Lane, r).Item1, centre);
            if (d < best) { best = d; bestDistance = r; }
        }
        car.Distance = bestDistance; car.Taken = false; car.HasWaiting = false; car.Idle = 0;
        // Non-boats are put back at road height; every vehicle's speed is zeroed before Place.
        if (!car.Boat) car.Y = RealTownRoadY; car.Speed = 0; Place(car);
    }

    /// <summary>
    /// Reports BrigadeIdle whenever no brigade vehicle exists.
    /// </summary>
    public int RealTownBrigadeStage => _brigade != null ? _brigadeStage : BrigadeIdle;
    public int RealTownBrigadeFiresPutOut { get; private set; }

    public bool TryGetRealTownBrigade(out int building, out int vehicle, out Vector3 position,
        out float yaw, out float height)
    {
        // Every output gets a default value, with -1 for the indices, before the brigade checks.
        building = vehicle = -1; position = default; yaw = height = 0;
        var car = _brigade;
        if (car == null || !car.Brigade) return false;
        building = car.Building; vehicle = car.Vehicle;
        position = new Vector3(car.Centre.X, car.Y, car.Centre.Y);
        // Yaw is atan2(x, y), consistent with the forward = (sin, cos) convention used in flight.
        yaw = MathF.Atan2(car.Forward.X, car.Forward.Y); height = car.Height;
        return true;
    }

    public bool TryRealTownBrigadeSpray(out Vector3 nozzle, out Vector3 target)
    {
        var car = _brigade;
        int fireIndex = BrigadeFireIndex();
        // Spraying starts only at the fire stage, after the timer reaches 2.5, and when a fire
        // index is valid.
        if (car == null || !car.Brigade || _brigadeStage != BrigadeAtFire || _brigadeTimer < 2.5f || fireIndex < 0)
        {
            target = nozzle = default; return false;
        }
        var forward = new Vector3(car.Forward.X, 0f, car.Forward.Y);
        // The nozzle sits 0.3 above the roof and 20% of the half-length ahead of the centre.
        nozzle = new Vector3(car.Centre.X, car.Y + car.Height + 0.3f, car.Centre.Y) + forward * (car.HalfLength * 0.2f);
        // Aims 0.6 above the fire's stored position.
        target = _townFires[fireIndex].Position + new Vector3(0f, 0.6f, 0f);
        return true;
    }
}
