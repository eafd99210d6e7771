/*
 * Handles the helicopter (vehicle index 0) and the airplane (index 5): chase-camera collision,
 * pilot anchors for local and networked players, and the airplane's ground height, hull clearance,
 * flight movement, dismount spots and parking. Worlds with a part world use part-specific helpers.
 * Classic voxel worlds scan block columns and cells instead. Finite surface charts bound most
 * searches, so results are never taken from outside the chart. EnsureSafeParkedAirplanePlacements
 * checks parked airplanes and calls PlaceAirplaneOnSafeGround, which runs
 * TryFindAirplaneParkingSite; that search tests each candidate cell with TryAirplaneParkingSite.
 */
using System;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Pulls the camera back from the desired point toward the anchor so it stops 0.03 short of the
    /// first hit. Five parallel rays are cast: the centre ray and four rays offset 0.16 to the
    /// sides and up and down. Each ray only tests up to the length still allowed, so the result is
    /// the nearest hit across all five. Example: desired is 5 away and a side ray hits a part at
    /// 2.0, so allowed becomes 1.97 and later rays stop at that length.
    /// </summary>
    private Vector3 ResolveAircraftCamera(Vector3 anchor, Vector3 desired)
    {
        // The classic planet keeps its ordinary voxel camera solution.  Part aircraft also collide
        // with exact part pieces and Real Town geometry, which block voxels alone do not represent.
        if (World.PartWorld == null)
            return CameraCollision.Resolve(World, anchor, desired);

        Vector3 offset = desired - anchor;
        float distance = offset.Length();
        // Below 0.001 the offset cannot be normalised into a direction, so the desired point is
        // returned unchanged.
        if (distance < 0.001f)
            return desired;
        Vector3 direction = offset / distance;
        float allowed = distance;
        // When the view direction is nearly vertical, the cross product with UnitY has a squared
        // length under 0.01. UnitX is then used so that a near-zero vector is never normalised.
        Vector3 side = Vector3.Cross(direction, Vector3.UnitY);
        if (side.LengthSquared() < 0.01f) side = Vector3.UnitX; else side = Vector3.Normalize(side);
        // Side and up finish a frame around the ray, so the probe offsets form a small cross at
        // right angles to the view.
        Vector3 up = Vector3.Normalize(Vector3.Cross(side, direction));
        Vector3[] probeOffsets =
        {
            Vector3.Zero, side * 0.16f, -side * 0.16f, up * 0.16f, -up * 0.16f,
        };
        foreach (Vector3 probeOffset in probeOffsets)
        {
            BrickPartRayHit blockHit = World.PartWorld.Raycast(anchor + probeOffset, direction, allowed);
            // The Max with 0 keeps the allowed length from going negative when a hit lies closer
            // than the 0.03 margin.
            if (blockHit.Hit) allowed = MathF.Min(allowed, MathF.Max(0f, blockHit.Distance - 0.03f));
            World.RealTownRayHit townHit = World.RaycastRealTown(anchor + probeOffset, direction, allowed);
            if (townHit.Hit) allowed = MathF.Min(allowed, MathF.Max(0f, townHit.Distance - 0.03f));
        }
        return anchor + direction * allowed;
    }

    /// <summary>
    /// Local player 1 gets the chase camera in the built-in helicopter or airplane outside cockpit
    /// view. Any local player gets it in a driven Real Town aircraft that is not in cockpit mode
    /// and that reports bounds.
    /// </summary>
    private bool HasAircraftChaseCamera(int local)
        => (local == 1 && !CockpitView && (InAirplane || InHelicopter))
           || (InTownVehicleFor(local) && !TownVehicleCockpitFor(local)
               && World.TryGetDrivenRealTownAircraftBounds(local, out _));

    /// <summary>
    /// Called when a pilot takes over. The airplane's throttle and engine start from the current
    /// speed as a fraction of 27 times the speed boost, clamped to 0..1. Example: speed 13.5 with
    /// boost 1 gives 0.5, so a plane that is already moving does not start at zero throttle. Pitch
    /// and roll rates start at rest.
    /// </summary>
    private void AdoptAircraftControls(int vehicle)
    {
        if (vehicle == 0) _helicopterYawRate = 0f;
        else if (vehicle == 5)
        {
            _airplaneThrottle = _airplaneEngine = Math.Clamp(AirplaneSpeed / (27f * AirplaneSpeedBoost), 0f, 1f);
            _airplanePitchRate = _airplaneRollRate = 0f;
        }
    }
    /// <summary>
    /// Zeroes every airplane control, unlike AdoptAircraftControls, which derives throttle from
    /// speed. PlaceAirplaneOnSafeGround uses it after moving a parked airplane.
    /// </summary>
    private void ResetAircraftControls(int vehicle)
    {
        if (vehicle == 0) _helicopterYawRate = 0f;
        else if (vehicle == 5) _airplaneThrottle = _airplaneEngine = _airplanePitchRate = _airplaneRollRate = 0f;
    }

    /// <summary>
    /// Index 0 gives the helicopter. Any other index gives the airplane, tagged as vehicle 5.
    /// </summary>
    private AircraftPilotAnchor AircraftAnchor(int vehicle) => vehicle == 0
        ? new AircraftPilotAnchor(0, HelicopterPos, HelicopterYaw, HelicopterPitch, HelicopterRoll)
        : new AircraftPilotAnchor(5, AirplanePos, AirplaneYaw, AirplanePitch, AirplaneRoll);

    /// <summary>
    /// Applies only to the Parts edition and to active local slots 1 to 4. A driven Real Town
    /// aircraft is checked first. Otherwise the player's vehicle must be an aircraft by
    /// BrickAircraftProfile and must have a position.
    /// </summary>
    public bool TryGetLocalAircraftPilot(int local, out AircraftPilotAnchor anchor)
    {
        anchor = default;
        if (Edition != WorldEdition.Parts || local is < 1 or > 4 || !IsLocalPlayerActive(local)) return false;
        if (World.TryGetDrivenRealTownAircraftPilot(local, out anchor)) return true;
        int vehicle = LocalVehicleIndex(local);
        if (!BrickAircraftProfile.IsAircraft(vehicle) || !VehiclePosByIndex(vehicle).HasValue) return false;
        anchor = AircraftAnchor(vehicle);
        return true;
    }

    /// <summary>
    /// Checks only vehicles 0 and 5, since the loop steps by 5. A match comes either from the
    /// host-side record of remote pilots or, on a LAN client, from the received owner and
    /// owner-local arrays. The first match wins.
    /// </summary>
    public bool TryGetRemoteAircraftPilot(int peer, int local, out AircraftPilotAnchor anchor)
    {
        anchor = default;
        if (Edition != WorldEdition.Parts || peer < 1 || local is < 1 or > 4) return false;
        for (int vehicle = 0; vehicle <= 5; vehicle += 5)
        {
            if (!VehiclePosByIndex(vehicle).HasValue) continue;
            NetworkPilot host = _remoteVehiclePilots[vehicle];
            if ((host != null && host.Peer == peer && host.Local == local)
                || (LanClientActive && _receivedVehicleOwners[vehicle] == peer
                    && _receivedVehicleOwnerLocals[vehicle] == local))
            {
                anchor = AircraftAnchor(vehicle);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A PeerSlot of zero or less falls back to Slot, and a LocalSlot of zero or less falls back to
    /// local 1.
    /// </summary>
    public bool TryGetRemoteAircraftPilot(NetRemotePlayer player, out AircraftPilotAnchor anchor)
        => TryGetRemoteAircraftPilot(player.PeerSlot > 0 ? player.PeerSlot : player.Slot,
            player.LocalSlot > 0 ? player.LocalSlot : 1, out anchor);

    /// <summary>Height of the airplane's belly above the ground at its own position — what decides
    /// takeoff and landing.</summary>
    public float AirplaneAltitudeAboveGround
    {
        get
        {
            // Ground comes from the three-point probe in AirplaneSurfaceBelow at the current yaw.
            float ground = AirplaneSurfaceBelow(AirplanePos);
            if (Edition == WorldEdition.Parts && World?.PartWorld != null)
                return MathF.Max(0f, AirplanePos.Y + AirplaneCollisionHull.MinY - ground);
            // The legacy landing semantics intentionally remain local to the flat/globe bodies.
            return MathF.Max(0f, AirplanePos.Y - ground - AirplaneClearanceAt(AirplanePos));
        }
    }
    /// <summary>True once the belly is back on the ground.</summary>
    public bool AirplaneOnGround => AirplaneAlive && AirplaneAltitudeAboveGround <= 0.08f;
    /// <summary>True while a grounded, non-rolling aircraft can safely be left from its snapped cockpit position.</summary>
    public bool AirplaneCanExitSafely
        => AirplaneOnGround && AirplaneSpeed <= 2f
           && (World?.PartWorld == null
               || (TryPartVehicleDismount(AirplanePos, out _, Edition == WorldEdition.Parts ? AirplaneParkedHull : null, AirplaneYaw)))
           && (!TryVehicleSurfaceChart(AirplanePos, out _) || TryAirplaneDismountSpot(out _));

    /// <summary>
    /// The checks match AirplaneCanExitSafely in the same order: on the ground, speed at most 2, a
    /// part dismount, then a chart dismount spot. Each failed step returns its own hint, so this
    /// text and the exit permission must be changed together.
    /// </summary>
    public string AirplaneExitInstruction
        => AirplaneOnGround
            ? AirplaneSpeed <= 2f
                ? (World?.PartWorld == null
                       || (TryPartVehicleDismount(AirplanePos, out _,
                               Edition == WorldEdition.Parts ? AirplaneParkedHull : null, AirplaneYaw)))
                  && (!TryVehicleSurfaceChart(AirplanePos, out _) || TryAirplaneDismountSpot(out _))
                    ? "X = veilig uitstappen"
                    : "Kies een ruimere landingsplek om veilig naast het vliegtuig uit te stappen."
                : "Rem eerst tot stilstand om veilig uit te stappen."
            : "Land eerst: neus omlaag en rem af.";

    /// <summary>
    /// This is the resting height of the centre above the ground: 0.5 inside the world's columns,
    /// and 1.2 outside them or when there is no world.
    /// </summary>
    private float AirplaneClearanceAt(Vector3 position) => World is null
        || !World.InBounds((int)MathF.Floor(position.X), 0, (int)MathF.Floor(position.Z)) ? 1.2f : 0.5f;

    private float AirplaneSurfaceBelow(Vector3 position) => AirplaneSurfaceBelowAtYaw(position, AirplaneYaw);

    /// <summary>
    /// Three paths. The Parts edition with a part world uses the wheel-support helper. Other
    /// editions with a part world take the highest of three probes against part supports. Voxel
    /// worlds scan block columns down under the same three sample points. In every path, a missing
    /// surface leaves 0.
    /// </summary>
    private float AirplaneSurfaceBelowAtYaw(Vector3 position, float yaw)
    {
        if (World is null) return 0f;
        if (World.PartWorld != null)
        {
            if (Edition == WorldEdition.Parts)
            {
                // The search height is the expected resting ground plus 0.1, so only surfaces at
                // or below about that level are looked for.
                PartAirplaneWheelSupport(position, yaw, position.Y - AirplaneClearanceAt(position) + 0.1f,
                    out float wheelSupportY, out _);
                return wheelSupportY;
            }

            float support = 0f;
            float cos = MathF.Cos(yaw), sin = MathF.Sin(yaw);
            // Two wheel probes plus a rear keel probe, each against exact part supports.
            Vector2[] aircraftSamples = [new(-0.3f, 0.3f), new(0.3f, 0.3f), new(0f, -0.45f)];
            foreach (Vector2 sample in aircraftSamples)
            {
                // The sample is rotated by yaw: worldX uses x·cos + z·sin and worldZ uses z·cos −
                // x·sin, which is the same rotation the voxel path and the hull tests use.
                float worldX = position.X + sample.X * cos + sample.Y * sin;
                float worldZ = position.Z + sample.Y * cos - sample.X * sin;
                support = MathF.Max(support, PartVehicleSurface(
                    new Vector3(worldX, position.Y, worldZ), 0f,
                    new FlyingHull(0.06f, -0.06f, 0.06f, 0f, 0f),
                    position.Y - AirplaneClearanceAt(position) + 0.1f, out _));
            }
            return support;
        }
        float surface = 0f;
        float yawCos = MathF.Cos(yaw), yawSin = MathF.Sin(yaw);
        // Example: Y 12.5 with clearance 0.5 gives 12.1, so the search starts at block 12. A solid
        // block at y 11 then gives a surface of 12.
        int searchY = Math.Clamp((int)MathF.Floor(position.Y - AirplaneClearanceAt(position) + 0.1f),
            0, World.Height - 1);
        Vector2[] samples = [new(-0.3f, 0.3f), new(0.3f, 0.3f), new(0f, -0.45f)];
        foreach (Vector2 sample in samples)
        {
            int x = (int)MathF.Floor(position.X + sample.X * yawCos + sample.Y * yawSin);
            int z = (int)MathF.Floor(position.Z + sample.Y * yawCos - sample.X * yawSin);
            // A sample outside the world or outside the chart's search cell adds nothing. If all
            // three are skipped, the surface stays 0.
            if (!World.InBounds(x, 0, z) || !SurfaceChartSearchCellFits(position, x, z)) continue;
            for (int y = searchY; y >= 0; y--)
            {
                // Water counts as a surface, so the plane rests on the top of the water as it does
                // on solid blocks.
                if (World.IsSolid(x, y, z) || World.Get(x, y, z) == BlockType.Water)
                {
                    surface = MathF.Max(surface, y + 1);
                    break;
                }
            }
        }
        return surface;
    }

    /// <summary>
    /// This one-argument form uses the flying hull, which follows pitch and roll in the Parts
    /// edition. The two-argument form below uses the parked hull.
    /// </summary>
    private bool AirplaneHullIsClear(Vector3 position) => AirplaneHullIsClear(position, AirplaneYaw, true);
    private bool AirplaneHullIsClear(Vector3 position, float yaw) => AirplaneHullIsClear(position, yaw, false);
    private bool AirplaneHullIsClear(Vector3 position, float yaw, bool flying)
    {
        // Positions outside the world's columns always count as clear.
        if (World is null || !World.InBounds((int)MathF.Floor(position.X), 0, (int)MathF.Floor(position.Z)))
            return true;
        FlyingHull hull = flying ? AirplaneCollisionHull : AirplaneParkedHull;
        if (TryVehicleSurfaceChart(position, out PlanetarySurfaceChart chart)
            && !SurfaceChartVehicleFits(chart, position, yaw, hull))
            return false;
        if (World.PartWorld != null) return PartVehicleHullIsClear(position, yaw, hull);

        float cos = MathF.Cos(yaw), sin = MathF.Sin(yaw);
        // Block occupancy of the classic airframe, tested against ordinary terrain and structures.
        float extentX = 1.42f * MathF.Abs(cos) + 1.25f * MathF.Abs(sin);
        float extentZ = 1.42f * MathF.Abs(sin) + 1.25f * MathF.Abs(cos);
        float shapeRadius = 0.5f * (MathF.Abs(cos) + MathF.Abs(sin));
        for (int z = (int)MathF.Floor(position.Z - extentZ); z <= (int)MathF.Floor(position.Z + extentZ); z++)
        for (int x = (int)MathF.Floor(position.X - extentX); x <= (int)MathF.Floor(position.X + extentX); x++)
        {
            float localX = x + 0.5f - position.X, localZ = z + 0.5f - position.Z;
            // The cell centre is rotated into the airframe's frame and compared with the padded
            // half-sizes.
            if (MathF.Abs(localX * cos - localZ * sin) < 1.42f + shapeRadius
                && MathF.Abs(localX * sin + localZ * cos) < 1.25f + shapeRadius)
            {
                // Rows from just below the centre up to 0.75 above it are tested; any solid
                // block blocks the hull.
                for (int y = (int)MathF.Floor(position.Y - 0.49f);
                     y <= (int)MathF.Floor(position.Y + 0.75f); y++)
                    if (World.IsSolid(x, y, z)) return false;
            }
        }
        return true;
    }

    /// <summary>Sub-stepped move that never snaps to terrain: each step tries the horizontal part
    /// first and then the vertical part, and a blocked part stops that part of the motion.</summary>
    private void MoveAirplaneWithoutTerrainSnap(float dt, float maxHeight)
    {
        // The chart is looked up once at the start position and then used for every sub-step.
        bool hasVehicleChart = TryVehicleSurfaceChart(AirplanePos, out PlanetarySurfaceChart vehicleChart);
        if (hasVehicleChart && !SurfaceChartVehicleFits(vehicleChart, AirplanePos, AirplaneYaw, AirplaneCollisionHull))
        {
            // The footprint already crosses the chart's edge.  Refuse both velocity and
            // residual sweep motion so it stays inside this finite chart.
            AirplaneVelocity = Vector3.Zero;
            // This is the same boundary handling used when a later sub-step would leave the chart.
            SurfaceChartVehicleBoundary(vehicleChart);
            return;
        }
        Vector3 sweep = AirplaneVelocity * dt;
        // Sub-steps are at most 0.2 long. Example: speed 30 over dt 0.05 gives a sweep of 1.5, so
        // 8 steps of 0.1875.
        int steps = Math.Max(1, (int)MathF.Ceiling(sweep.Length() / 0.2f));
        Vector3 piece = sweep / steps;
        for (int i = 0; i < steps; i++)
        {
            Vector3 next = AirplanePos + new Vector3(piece.X, 0, piece.Z);
            if (!hasVehicleChart || SurfaceChartVehicleFits(vehicleChart, next, AirplaneYaw, AirplaneCollisionHull))
            {
                if (AirplaneHullIsClear(next))
                    AirplanePos = next;
                else
                {
                    // Clearing both the velocity and the remaining horizontal piece stops later
                    // sub-steps from retrying the blocked move.
                    AirplaneVelocity.X = AirplaneVelocity.Z = 0;
                    piece.X = piece.Z = 0;
                }
            }
            else
            {
                SurfaceChartVehicleBoundary(vehicleChart);
                AirplaneVelocity.X = AirplaneVelocity.Z = 0;
                piece.X = piece.Z = 0;
            }

            // Ground is measured again after the horizontal move, so the height follows the
            // terrain at the new position.
            float ground = AirplaneSurfaceBelow(AirplanePos) + AirplaneClearanceAt(AirplanePos);
            // Rising terrain lifts the plane to ground, and maxHeight caps the climb.
            float nextY = MathF.Min(maxHeight, MathF.Max(ground, AirplanePos.Y + piece.Y));
            // When already low, ordinary downward flight must not create a visible
            // mid-air drop during one frame which is then repaired to the ground.
            if (AirplanePos.Y - ground <= 0.08f && piece.Y <= 0f)
                nextY = ground;
            // A climb of more than 0.6 in one step is refused, as when the ground ahead is much
            // higher. Vertical motion stops, the horizontal move already made stays, and the
            // velocity checks at the end of the step are skipped.
            if (nextY > AirplanePos.Y + 0.6f) { AirplaneVelocity.Y = 0; piece.Y = 0; continue; }
            Vector3 candidate = AirplanePos; candidate.Y = nextY;
            if (!hasVehicleChart || SurfaceChartVehicleFits(vehicleChart, candidate, AirplaneYaw, AirplaneCollisionHull))
            {
                if (AirplaneHullIsClear(candidate))
                    AirplanePos = candidate;
                else
                {
                    AirplaneVelocity.Y = 0;
                    piece.Y = 0;
                }
            }
            else
            {
                SurfaceChartVehicleBoundary(vehicleChart);
                AirplaneVelocity.Y = 0;
                piece.Y = 0;
            }
            // Touching the ground removes downward velocity, and reaching maxHeight removes upward
            // velocity, so neither keeps growing.
            if (AirplanePos.Y <= ground + 0.001f && AirplaneVelocity.Y < 0) AirplaneVelocity.Y = 0;
            if (AirplanePos.Y >= maxHeight && AirplaneVelocity.Y > 0) AirplaneVelocity.Y = 0;
        }
    }

    /// <summary>
    /// The success result is ignored. What comes back is whatever the search left in landing, which
    /// starts as the airplane's own position.
    /// </summary>
    private Vector3 SafeAirplaneDismountSpot()
    {
        TryAirplaneDismountSpot(out Vector3 resolved);
        return resolved;
    }

    /// <summary>
    /// Part worlds use the part dismount search with the parked hull in the Parts edition. Voxel
    /// worlds search offsets up to 8 blocks away, but never closer than 2, so the spot is not under
    /// the plane. Each column counts only its topmost solid block at or below the plane's height.
    /// Score is squared distance plus 0.1 times the height difference. Example: (2,0) one block
    /// lower scores 4.1 and beats a level (2,1), which scores 5.
    /// </summary>
    private bool TryAirplaneDismountSpot(out Vector3 landing)
    {
        landing = AirplanePos;
        // Part worlds use the exact part dismount search.
        if (World?.PartWorld != null)
        {
            return TryPartVehicleDismount(AirplanePos, out landing,
                Edition == WorldEdition.Parts ? AirplaneParkedHull : null, AirplaneYaw);
        }
        int cx = (int)MathF.Floor(AirplanePos.X), cz = (int)MathF.Floor(AirplanePos.Z);
        if (World != null && World.InBounds(cx, 0, cz))
        {
            // The area is prepared one block past the 8-block search range.
            EnsureVehicleSearchArea(AirplanePos, cx - 9, cz - 9, cx + 9, cz + 9);
            int searchY = Math.Clamp((int)MathF.Floor(AirplanePos.Y), 0, World.Height - 1);
            Vector3 best = default;
            float bestScore = float.MaxValue;
            for (int z = -8; z <= 8; z++)
            for (int x = -8; x <= 8; x++)
            {
                if (x * x + z * z < 4 || !World.InBounds(cx + x, 0, cz + z)
                    || !SurfaceChartSearchCellFits(AirplanePos, cx + x, cz + z)) continue;
                for (int y = searchY; y >= 0; y--)
                {
                    if (!World.IsSolid(cx + x, y, cz + z)) continue;
                    var surface = new Vector3(cx + x + 0.5f, y + 1, cz + z + 0.5f);
                    // If the first solid block under a column is not a usable exit, the whole
                    // column is given up rather than searched lower.
                    if (!SurfaceChartExitFits(AirplanePos, surface) || !IsSafeStandingPosition(surface)) break;
                    float score = x * x + z * z + MathF.Abs(surface.Y - AirplanePos.Y) * 0.1f;
                    if (score < bestScore) { best = surface; bestScore = score; }
                    break;
                }
            }
            if (bestScore < float.MaxValue) { landing = best; return true; }
        }
        // On a finite surface chart, keep the dismount spots inside that same bounded
        // ground region.  Do not probe generated wilderness.
        if (TryVehicleSurfaceChart(AirplanePos, out _)) return false;
        landing = SafeDismountSpot(AirplanePos, 1); return true;
    }

    /// <summary>Footprint a parking site must leave free: the parked hull plus extra room along
    /// the length of the aircraft.</summary>
    private FlyingHull AirplaneParkingHull
        => Edition == WorldEdition.Parts
            ? AircraftHull(5, 0f, 0f) with
              {
                  MaxZ = AircraftHull(5, 0f, 0f).MaxZ + 6f
              }
            : new FlyingHull(1.42f, -1.25f, Edition == WorldEdition.Classic ? 24.25f : 7.25f, -0.49f, 0.75f);

    /// <summary>
    /// The Parts edition takes the level part hull with pitch and roll at 0. Other editions use a
    /// fixed box.
    /// </summary>
    private FlyingHull AirplaneParkedHull => Edition == WorldEdition.Parts
        ? AircraftHull(5, 0f, 0f)
        : new FlyingHull(1.42f, -1.25f, 1.25f, -0.49f, 0.75f);

    /// <summary>Hull the aircraft flies on: for part aircraft it follows the current pitch and
    /// roll; otherwise it is the parked hull.</summary>
    private FlyingHull AirplaneCollisionHull
        => Edition == WorldEdition.Parts ? AircraftHull(5, AirplanePitch, AirplaneRoll) : AirplaneParkedHull;

    private bool AirplaneParkingContainsWater(Vector3 position, float yaw)
    {
        if (World.PartWorld != null)
        {
            (Vector3 min, Vector3 max) = PartVehicleBounds(position, yaw, AirplaneParkedHull);
            // The box is lowered by 0.01 so that water touching the hull's bottom face also
            // counts.
            return PartWaterOverlaps(min - new Vector3(0, 0.01f, 0), max);
        }
        // Voxel worlds check each cell under the parked footprint, from just below the centre up
        // to below one block above it.
        FlyingVehicleGridBounds(position, yaw, AirplaneParkedHull, out int minX, out int maxX, out int minZ, out int maxZ);
        for (int z = minZ; z <= maxZ; z++)
        for (int x = minX; x <= maxX; x++)
            if (FlyingVehicleCellOverlaps(position, yaw, AirplaneParkedHull, x, z))
                for (int y = Math.Max(0, (int)MathF.Floor(position.Y - 0.5f));
                     y < Math.Min(World.Height, position.Y + 1); y++)
                    if (World.Get(x, y, z) == BlockType.Water) return true;
        return false;
    }

    /// <summary>
    /// Checks are made in order, from cheapest to costliest. First the chart fit. Then Real Town
    /// footprints within 14 on layout 9 or later, followed by a handoff to the part search. In
    /// voxel worlds: bounds, ground height, per-cell ground and headroom, the Classic departure
    /// check, hull clearance, standing safety, and a side exit.
    /// </summary>
    private bool TryAirplaneParkingSite(int x, int z, float yaw, out Vector3 parked)
    {
        parked = default;
        var candidate = new Vector3(x + 0.5f, 0, z + 0.5f);
        bool classicChart = TryVehicleSurfaceChart(candidate, out PlanetarySurfaceChart classicBody);
        if (classicChart && !SurfaceChartVehicleFits(classicBody, candidate, yaw, AirplaneParkingHull, false))
            return false;
        // On current part layouts, keep clear of the whole built Real Town footprint.
        if (World.PartWorld != null && World.PartsLayoutVersion >= 9
            && BrickRealTownPlan.BuiltNearWorld(x, z, 14)) return false;
        if (World.PartWorld != null) return TryPartAirplaneParkingSite(x, z, yaw, out parked);
        FlyingVehicleGridBounds(candidate, yaw, AirplaneParkingHull, out int minX, out int maxX, out int minZ, out int maxZ);
        // Both corners of the footprint's grid box must lie inside the world.
        if (!World.InBounds(minX, 0, minZ) || !World.InBounds(maxX, 0, maxZ)) return false;
        EnsureVehicleSearchArea(candidate, minX - 1, minZ - 1, maxX + 1, maxZ + 1);
        int ground = World.GroundHeight(x, z);
        // Requiring ground of at least 1 keeps block th - 1 in range below. Requiring at most
        // Height - 5 leaves room above.
        if (ground < 1 || ground > World.Height - 5) return false;
        // The centre rests half a block above the ground, and the chart fit is then checked again
        // at this real height.
        candidate.Y = ground + 0.5f;
        if (classicChart && !SurfaceChartVehicleFits(classicBody, candidate, yaw, AirplaneParkingHull)) return false;
        for (int z2 = minZ; z2 <= maxZ; z2++) for (int x2 = minX; x2 <= maxX; x2++)
        {
            if (!FlyingVehicleCellOverlaps(candidate, yaw, AirplaneParkingHull, x2, z2)) continue;
            int th = World.GroundHeight(x2, z2);
            // Ground under the footprint may be at most one lower than the centre, or level in
            // the Classic edition, never higher, and must be solid and not leaves or cloud.
            if (th < (Edition == WorldEdition.Classic ? ground : ground - 1) || th > ground
                || !World.IsSolid(x2, th - 1, z2)
                || World.Get(x2, th - 1, z2) is BlockType.Leaves or BlockType.Cloud) return false;
            // From each cell's ground up to 8 above the centre ground, there must be no solid
            // block and no water.
            for (int y = Math.Max(0, th); y < Math.Min(World.Height, ground + 8); y++)
                if (World.Get(x2, y, z2) == BlockType.Water || World.IsSolid(x2, y, z2)) return false;
        }
        if (Edition == WorldEdition.Classic && !ClassicAirplaneDepartureIsClear(candidate, yaw)) return false;
        if (!AirplaneHullIsClear(candidate, yaw)
            || !IsSafeStandingPosition(new Vector3(candidate.X, ground, candidate.Z))) return false;
        bool hasExit = false;
        for (int side = -1; side <= 1; side += 2)
        {
            // Exits are tried 3 blocks out on each side, along the lateral axis (cos, -sin) for
            // this yaw. One usable side is enough.
            var exit = new Vector3(candidate.X + MathF.Cos(yaw) * side * 3f, ground, candidate.Z - MathF.Sin(yaw) * side * 3f);
            if (!SurfaceChartExitFits(candidate, exit) || !IsSafeStandingPosition(exit)) continue;
            hasExit = true;
            break;
        }
        if (!hasExit) return false;
        parked = candidate; return true;
    }
    /// <summary>
    /// The desired cell is tried first. Then rings of 16 points go out at radius 4, 8, and so on up
    /// to 32, then in steps of 16 up to 512. Only full site tests count toward the cap of 96. Cheap
    /// filters do not: chart, a 12-block margin, generated ground height, and levelness ahead. The
    /// break ends only the ring, and the loop condition then ends the search.
    /// </summary>
    private bool TryFindAirplaneParkingSite(Vector3 desired, float yaw, out Vector3 parked)
    {
        int cx = (int)MathF.Floor(desired.X), cz = (int)MathF.Floor(desired.Z);
        bool hasVehicleChart = TryVehicleSurfaceChart(desired, out PlanetarySurfaceChart vehicleChart);
        if (TryAirplaneParkingSite(cx, cz, yaw, out parked)) return true;
        int attempts = 0;
        for (int radius = 4; radius <= 512 && attempts < 96; radius += radius < 32 ? 4 : 16)
            for (int step = 0; step < 16; step++)
            {
                // The 16 steps per ring cover a full turn.
                float angle = step * MathF.PI * 2 / 16f;
                int ax = cx + (int)MathF.Round(MathF.Sin(angle) * radius);
                int az = cz + (int)MathF.Round(MathF.Cos(angle) * radius);
                if (hasVehicleChart
                    && !SurfaceChartVehicleFits(vehicleChart,
                        new Vector3(ax + 0.5f, 0, az + 0.5f), yaw, AirplaneParkingHull, false)) continue;
                if (!World.InBounds(ax - 12, 0, az - 12) || !World.InBounds(ax + 12, 0, az + 12)) continue;
                int g = Gen.GroundAt(ax, az);
                if (World.SpaceBodyAt(ax, az) == SpaceBody.Earth && g <= 35) continue;
                bool local = true;
                // Three points 6 blocks ahead along the heading, at lateral offsets -2, 0 and 2,
                // must have generated ground within 1 of the candidate's ground.
                for (int side = -1; side <= 1; side++)
                {
                    int x = ax + (int)MathF.Round(MathF.Sin(yaw) * 6 + MathF.Cos(yaw) * side * 2);
                    int z = az + (int)MathF.Round(MathF.Cos(yaw) * 6 - MathF.Sin(yaw) * side * 2);
                    // Ground outside the finite chart is not usable support.
                    if (hasVehicleChart && !vehicleChart.Contains(x, z)) { local = false; break; }
                    if (Math.Abs(Gen.GroundAt(x, z) - g) <= 1) continue;
                    local = false; break;
                }
                if (!local) continue;
                if (TryAirplaneParkingSite(ax, az, yaw, out parked)) return true;
                if (++attempts >= 96) break;
            }
        // On a finite surface chart, do not fall back to a site outside it; other maps
        // fall back to the area around the spawn or meadow.
        if (hasVehicleChart) { parked = desired; return false; }
        // The fallback tries rings of radius 0 to 28, 16 points each, around the Real Town meadow
        // on layout 9 or later, otherwise around the spawn. There is no attempt cap.
        Vector3 fallbackCenter = World.PartWorld != null && World.PartsLayoutVersion >= 9
            ? BrickRealTownPlan.Meadow : SpawnPos;
        int fx = (int)fallbackCenter.X, fz = (int)fallbackCenter.Z;
        for (int radius = 0; radius <= 28; radius += 4)
        for (int step = 0; step < 16; step++)
        {
            float angle = step * MathF.PI * 2 / 16f;
            if (TryAirplaneParkingSite(fx + (int)MathF.Round(MathF.Sin(angle) * radius), fz + (int)MathF.Round(MathF.Cos(angle) * radius), yaw, out parked)) return true;
        }
        // On failure, parked holds the desired position.
        parked = desired; return false;
    }
    /// <summary>
    /// A classic parking spot with a clear take-off run: the requested heading is tried first,
    /// then the four compass headings.
    /// </summary>
    private bool TryFindClassicAirplaneDeparture(Vector3 requested, float requestedYaw, out Vector3 found, out float yaw)
    {
        // Each heading runs the whole parking-site search, so a failed call can cost up to five
        // searches.
        foreach (float heading in new[] { requestedYaw, 0f, MathF.PI / 2f, MathF.PI, -MathF.PI / 2f })
        {
            if (!TryFindAirplaneParkingSite(requested, heading, out found)) continue;
            yaw = heading;
            return true;
        }
        found = requested;
        yaw = requestedYaw;
        return false;
    }

    internal bool PlaceAirplaneOnSafeGround(bool second)
    {
        // Nothing moves on a LAN client. The primary airplane is also left alone while a local
        // player owns it or it is remotely occupied. The second airplane has no such check.
        if (World is null || LanClientActive || !second && (VehicleLocalOwner(5) != 0 || VehicleIsRemotelyOccupied(5))) return false;
        Vector3 requested = second ? AirplaneTier2Pos : AirplanePos;
        float requestedYaw = second ? AirplaneTier2Yaw : AirplaneYaw;
        // Classic (edition 0) worlds use their own departure search.
        Vector3 found;
        if (Edition == WorldEdition.Classic && World.PartWorld == null)
        {
            // The departure search may choose another heading. It is written back into
            // requestedYaw, which is then stored with the position.
            if (!TryFindClassicAirplaneDeparture(requested, requestedYaw, out found, out requestedYaw)) return false;
        }
        else if (!TryFindAirplaneParkingSite(requested, requestedYaw, out found)) return false;
        if (second) { AirplaneTier2Pos = found; AirplaneTier2Yaw = requestedYaw; }
        else
        {
            // The previous position is set to the new point as well, and velocity, attitude and
            // controls are reset, so the moved plane starts at rest.
            AirplanePos = _airplanePrevPos = found; AirplaneYaw = requestedYaw; AirplaneVelocity = Vector3.Zero;
            AirplanePitch = AirplaneRoll = 0f; ResetAircraftControls(5);
        }
        return true;
    }

    /// <summary>Moves a parked airplane whose hull overlaps blocks or water, or whose departure is
    /// blocked, to safe ground.</summary>
    private void EnsureSafeParkedAirplanePlacements()
    {
        // The primary airplane is only repaired when alive, unoccupied and nearly stopped (squared
        // speed at most 0.25, so at most 0.5 per second). Its footprint must also be valid and
        // loaded. Its clearance test uses the flying hull, while the second airplane's test uses
        // the parked hull.
        if (AirplaneAlive && VehicleLocalOwner(5) == 0 && !VehicleIsRemotelyOccupied(5)
            && AirplaneVelocity.LengthSquared() <= 0.25f
            && EnsureAirplaneParkingHullLoaded(AirplanePos, AirplaneYaw)
            && (!AirplaneHullIsClear(AirplanePos) || AirplaneParkingContainsWater(AirplanePos, AirplaneYaw)
                || ClassicAirplaneDepartureNeedsRepair(AirplanePos, AirplaneYaw)))
            PlaceAirplaneOnSafeGround(false);
        // The second airplane is checked without any owner or speed test.
        if (AirplaneTier2Alive
            && EnsureAirplaneParkingHullLoaded(AirplaneTier2Pos, AirplaneTier2Yaw)
            && (!AirplaneHullIsClear(AirplaneTier2Pos, AirplaneTier2Yaw)
                || AirplaneParkingContainsWater(AirplaneTier2Pos, AirplaneTier2Yaw)
                || ClassicAirplaneDepartureNeedsRepair(AirplaneTier2Pos, AirplaneTier2Yaw)))
            PlaceAirplaneOnSafeGround(true);
    }
    /// <summary>Checks that the parked hull lies inside the world and its chart, and loads the area
    /// under it.</summary>
    private bool EnsureAirplaneParkingHullLoaded(Vector3 position, float yaw)
    {
        // Non-finite values are rejected before any floor or grid conversion.
        if (!float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z) || !float.IsFinite(yaw))
            return false;
        if (TryVehicleSurfaceChart(position, out PlanetarySurfaceChart vehicleBody)
            && !SurfaceChartVehicleFits(vehicleBody, position, yaw, AirplaneParkedHull))
            return false;
        FlyingVehicleGridBounds(position, yaw, AirplaneParkedHull, out int minX, out int maxX, out int minZ, out int maxZ);
        if (!World.InBounds(minX, 0, minZ) || !World.InBounds(maxX, 0, maxZ)) return false;
        // Only the footprint itself is prepared, with no margin, unlike the parking search.
        EnsureVehicleSearchArea(position, minX, minZ, maxX, maxZ);
        return true;
    }
    /// <summary>
    /// Smoothstep on the value clamped to 0..1: 3v² − 2v³. Example: 0.25 gives 0.0625 × 2.5 =
    /// 0.15625, and 0.5 stays 0.5.
    /// </summary>
    private static float AmbientEase(float value)
    {
        value = Math.Clamp(value, 0f, 1f);
        return value * value * (3f - 2f * value);
    }
}
