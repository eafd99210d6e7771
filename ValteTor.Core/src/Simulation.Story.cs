/*
 * Supports boats: places the camera in chase and deck views, measures boarding range, and finds a
 * water surface under a hull. RefreshBoatWaterAnchors calls AnchorBoat, which tries
 * TryBoatWaterSurface first and otherwise rests the hull on solid blocks. It then moves the driver
 * and deck passengers along with the boat. TrySupportedBoatDeckFeet tests the player's boat, then
 * docked boats, then the nearest ambient boat, to decide whether feet stand on a deck. The last
 * few members report counters for the brick activities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    #region Boats, mooring and ride operation

    public string BoatCameraViewName => CockpitView ? "Op de boot" : "Achter de boot";

    public string BoatCameraAlternateViewName => CockpitView ? "Achter de boot" : "Op de boot";

    /// <remarks>Cosmetic helper derived from the current view state.  It never
    /// mutates <see cref="CockpitView"/>.</remarks>
    public string BoatCameraSwitchHint => "C camera: " + BoatCameraAlternateViewName;

    /// <summary>
    /// Changes the camera passed in. Non-finite pitch becomes -0.18 and non-finite yaw becomes
    /// BoatYaw. The pitch's upper bound is asin of (focus height minus focusRise) over distance.
    /// Example at scale 1: the focus is 1.1 and focusRise 0.85 above BoatPos.Y, and the distance is
    /// 4.2, so the bound is asin(0.25/4.2) ≈ 0.0596 rad. Eye height is then clamped to at least
    /// focusRise as well.
    /// </summary>
    Vector3 BoatChaseCameraEye(ref Camera camera)
    {
        float scale = BoatKindScale(BoatKind);
        float distance = 4.2f * Math.Max(1f, scale);
        float deckRise = BoatPos.Y + 0.5f;
        Vector3 focus = BoatPos + Vector3.UnitY *
            (0.5f + Math.Max(0.6f, 0.45f * scale));
        float focusRise = deckRise + Math.Max(
            0.35f, 0.2f * scale);
        float safetyPitch = MathF.Asin(Math.Clamp(
            (focus.Y - focusRise) / distance, -1f, 1f));
        float pitch = camera.Pitch;
        camera.Pitch = Math.Clamp(
            float.IsFinite(pitch) ? pitch : -0.18f, -1.2f, safetyPitch);
        if (!float.IsFinite(camera.Yaw)) camera.Yaw = BoatYaw;
        Vector3 eye = focus - camera.Forward * distance;
        eye.Y = Math.Max(eye.Y, focusRise);
        return eye;
    }

    /// <summary>
    /// Per-kind seat offsets are rotated by BoatYaw and scaled. Example: kind 0 at yaw 0 and scale
    /// 1 outside the Parts edition gives the offset (0, 0.5+0.32+0.8=1.62, -0.34).
    /// </summary>
    Vector3 BoatDeckCameraEye()
    {
        float scale = BoatKindScale(BoatKind);
        var (side, bow, h) = BoatKind switch
        {
            0 => (0f, -0.34f, 0.235f),
            1 or 4 => (0.28f, -0.38f, 0.285f),
            2 => (0.25f, 0.42f, 0.26f),
            _ => (0f, 0.60f, 0.29f),
        };
        float fc = MathF.Cos(BoatYaw), fs = MathF.Sin(BoatYaw);
        return BoatPos + new Vector3(
            (side * fc + bow * fs) * scale,
            Edition == WorldEdition.Parts
                ? 0.5f + BoatDeckProfile(BoatKind).Item3 + 0.8f
                : 0.5f + (0.085f + h) * scale + 0.8f,
            (bow * fc - side * fs) * scale);
    }

    /// <summary>Squared range from a point to a boat's hull box, measured
    /// across and along the keel, plus the height difference.</summary>
    public static float BoatBoardingDistanceSquared(
        Vector3 from, Vector3 position, float yaw, int kind)
    {
        // Any non-finite input yields an infinite range.
        if (!float.IsFinite(from.X) || !float.IsFinite(from.Y) ||
            !float.IsFinite(from.Z) || !float.IsFinite(position.X) ||
            !float.IsFinite(position.Y) || !float.IsFinite(position.Z) ||
            !float.IsFinite(yaw))
        {
            return float.PositiveInfinity;
        }

        // More than 12 of height difference counts as out of range.
        float lift = from.Y - position.Y;
        if (MathF.Abs(lift) > 12f) return float.PositiveInfinity;

        float dx = from.X - position.X;
        float dz = from.Z - position.Z;
        float c = MathF.Cos(yaw), s = MathF.Sin(yaw);
        float scale = BoatKindScale(kind);
        // The offset is turned into across-keel and along-keel parts, and the hull's half extents
        // (plus 0.04) are taken off. Results are clamped at 0, so a point inside the box adds
        // nothing. Example at scale 1: a point level with the boat and 2 ahead along the keel
        // gives 2-1.14=0.86, squared 0.7396.
        float side = MathF.Max(0, MathF.Abs(dx * c - dz * s) -
                               (0.61f * scale + 0.04f));
        float along = MathF.Max(0, MathF.Abs(dx * s + dz * c) -
                                (1.1f * scale + 0.04f));
        return side * side + along * along + lift * lift;
    }

    internal bool TryBoatWaterSurface(Vector3 position, out int waterY) => TryBoatWaterSurface(position, BoatKind, out waterY);
    /// <summary>
    /// waterY stays -1 on failure. The column at the floored x and z must be in bounds and loaded.
    /// </summary>
    bool TryBoatWaterSurface(Vector3 position, int kind, out int waterY)
    {
        waterY = -1;
        if (!float.IsFinite(position.X) || !float.IsFinite(position.Y) ||
            !float.IsFinite(position.Z)) return false;
        int x = (int)MathF.Floor(position.X), z = (int)MathF.Floor(position.Z);
        if (!World.InBounds(x, 0, z) || World.ChunkAt(x >> 4, z >> 4) is null)
        {
            return false;
        }
        // Hull height is the boat Y plus 0.3 in the Parts edition, otherwise plus 0.5-0.085·scale.
        // The 0.002 nudge keeps a value just under a whole number from dropping one cell.
        float bodyPosition = Edition == WorldEdition.Parts
            ? position.Y + 0.3f
            : position.Y + 0.5f - 0.085f * BoatKindScale(kind);
        int start = (int)MathF.Floor(bodyPosition + 0.002f);
        start = Math.Clamp(start, 0, World.Height - 1);
        // If the hull cell is water, the scan climbs to the top of that water column.
        if (World.Get(x, start, z) == BlockType.Water)
        {
            waterY = start;
            while (waterY + 1 < World.Height &&
                   World.Get(x, waterY + 1, z) == BlockType.Water) waterY++;
            return true;
        }
        // Otherwise it keeps the top water block whose centre is closest to position.Y and has no
        // solid block between it and the start cell.
        float best = float.MaxValue;
        for (int y = 0; y < World.Height; y++)
        {
            if (World.Get(x, y, z) != BlockType.Water ||
                World.Get(x, y + 1, z) == BlockType.Water) continue;
            float distance = MathF.Abs(y + 0.5f - position.Y);
            if (distance >= best) continue;
            bool clear = true;
            int low = Math.Min(start, y), high = Math.Max(start, y);
            for (int row = low; row <= high; row++)
            {
                if (World.IsSolid(x, row, z)) { clear = false; break; }
            }
            if (!clear) continue;
            best = distance; waterY = y;
        }
        return waterY >= 0;
    }

    /// <summary>Re-anchor the player's boat and every docked boat to the
    /// current water surface or support below it.  A moved boat carries its
    /// driver and deck passengers along.</summary>
    public void RefreshBoatWaterAnchors()
    {
        // When the player's boat moves, its deck passengers are carried along. The driver, either
        // the local player or split-screen driver 2 to 4, is placed at the new boat position.
        if (BoatAlive)
        {
            Vector3 previous = BoatPos;
            AnchorBoat(ref BoatPos, BoatKind);
            if (BoatPos != previous)
            {
                Player? driver = InBoat ? Player : BoatSplitDriver switch
                {
                    2 => Player2, 3 => Player3, 4 => Player4, _ => null,
                };
                CarryBoatDeckPassengers(previous, BoatPos, BoatYaw, driver);
                if (driver is not null) driver.Position = BoatPos;
            }
        }
        // Each docked boat's local copy is anchored and stored back at index i. Passengers are
        // carried whenever anchoring succeeds, even when the height did not change.
        for (int i = 0; i < DockedBoats.Count; i++)
        {
            DockedBoat boat = DockedBoats[i];
            Vector3 previous = boat.Pos;
            if (!AnchorBoat(ref boat.Pos, boat.Kind)) continue;
            DockedBoats[i] = boat;
            CarryBoatDeckPassengers(previous, boat.Pos, boat.Yaw, boat.Yaw, boat.Kind, null);
        }
    }

    /// <summary>Snap a player who is not flying onto the deck of a boat they
    /// stand on.</summary>
    internal bool RestoreBoatDeckStanding(Player player)
    {
        // Flying players are never snapped. A snap zeroes vertical speed and clears swimming.
        if (player.Flying || !TrySupportedBoatDeckFeet(player.Position, out Vector3 supported))
        {
            return false;
        }
        player.Position = supported;
        player.Velocity.Y = 0;
        player.OnGround = true;
        player.Swimming = false;
        return true;
    }

    internal bool IsSupportedOnBoatDeck(Vector3 feet) =>
        TrySupportedBoatDeckFeet(feet, out _);

    bool TrySupportedBoatDeckFeet(Vector3 position, out Vector3 supportedFeet)
    {
        Vector3 result = default;
        // Feet count as on a deck when they are within 0.08 of deck height, inside the rotated
        // half extents, and the body has room there. The snapped feet are kept in result.
        bool Contact(Vector3 pos, float yaw, int kind)
        {
            (float side, float bow, float h) = BoatDeckProfile(kind);
            float deckY = pos.Y + 0.5f + h;
            if (MathF.Abs(position.Y - deckY) > 0.08f) return false;
            float dx = position.X - pos.X, dz = position.Z - pos.Z;
            float c = MathF.Cos(yaw), s = MathF.Sin(yaw);
            if (MathF.Abs(dx * c - dz * s) > side ||
                MathF.Abs(dx * s + dz * c) > bow) return false;
            Vector3 feet = new(position.X, deckY, position.Z);
            if (!PlayerBodyIsClear(feet)) return false;
            result = feet;
            return true;
        }

        // Checked in order: the player's boat, then docked boats until the first contact, then the
        // nearest ambient boat within 5.
        bool supported = BoatAlive && Contact(BoatPos, BoatYaw, BoatKind);
        foreach (DockedBoat boat in DockedBoats)
        {
            if (!supported && Contact(boat.Pos, boat.Yaw, boat.Kind)) { supported = true; break; }
        }
        if (!supported && TryFindNearestAmbientBoat(
                position, 5f, out AmbientBoat ambient, out float _))
        {
            supported = Contact(ambient.Pos, ambient.Yaw, ambient.Kind);
        }

        supportedFeet = result;
        return supported;
    }

    bool TryBoatDismountFloor(int x, int z, float surfaceY, out int floorY)
    {
        floorY = -1;
        if (!World.InBounds(x, 0, z)) return false;
        // Scans down from one above the surface to two below it. The first solid block that is not
        // cloud or leaves and has room for a body above it gives floorY=y+1.
        int topScan = Math.Min(World.Height - 2, (int)MathF.Floor(surfaceY + 1f));
        int floor = Math.Max(0, (int)MathF.Floor(surfaceY - 2f));
        for (int y = topScan; y >= floor; y--)
        {
            BlockType block = World.Get(x, y, z);
            if (block is not BlockType.Cloud and not BlockType.Leaves &&
                BlockRegistry.IsSolid(block))
            {
                Vector3 candidate = new(x + 0.5f, y + 1, z + 0.5f);
                if (PlayerBodyIsClear(candidate))
                {
                    floorY = y + 1;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>Place a boat on the water surface at its spot, or else on top
    /// of the solid column beneath its hull.</summary>
    bool AnchorBoat(ref Vector3 position, int kind)
    {
        // Water wins: the boat sits at waterY+0.5. Otherwise its hull rests on the top of the
        // solid column at or below the hull cell.
        if (TryBoatWaterSurface(position, kind, out int waterY))
        {
            position.Y = waterY + 0.5f;
            return true;
        }
        int x = (int)MathF.Floor(position.X), z = (int)MathF.Floor(position.Z);
        if (!World.InBounds(x, 0, z) || World.ChunkAt(x >> 4, z >> 4) is null)
            return false;
        float hull = Edition == WorldEdition.Parts
            ? position.Y + 0.3f
            : position.Y + 0.5f - 0.085f * BoatKindScale(kind);
        // A non-finite hull height has no support.
        if (!float.IsFinite(hull)) return false;
        int search = Math.Clamp((int)MathF.Floor(hull), 0, World.Height - 1);
        bool Support(int yy)
        {
            // Clouds and leaves do not carry a boat.
            BlockType b = World.Get(x, yy, z);
            return b is not BlockType.Cloud and not BlockType.Leaves &&
                   BlockRegistry.IsSolid(b);
        }

        int top = -1;
        if (Support(search))
        {
            // Inside a solid column the search climbs to its top, so the boat is lifted out rather
            // than buried.
            for (; search + 1 < World.Height && Support(search + 1); search++) { }
            top = search + 1;
        }
        else for (int yy = search - 1; yy >= 0; yy--)
        {
            if (!Support(yy)) continue;
            top = yy + 1; break;
        }
        // Fails when no support is found or the top is out of the world's height range.
        if (top <= 0 || top >= World.Height) return false;

        // Inverts the hull formula so the hull lands exactly on top. Example in the Parts edition:
        // top 40 gives Y=39.7, and the hull is back at 40.
        position.Y = Edition == WorldEdition.Parts
            ? top - 0.3f
            : top - 0.5f + 0.085f * BoatKindScale(kind);
        return true;
    }

    /// <summary>True when, within the boat's footprint, no known block at the
    /// water level is other than water and no known block above it, up to the
    /// clearance top, is water or solid.</summary>
    bool AmbientBoatKnownWaterIsClear(Vector3 position, float yaw, int kind)
    {
        var profile = BoatDeckProfile(kind);
        float halfSide = profile.Item1 + 0.04f;
        float halfBow = profile.Item2 + 0.04f;
        float c = MathF.Cos(yaw), s = MathF.Sin(yaw);
        float absCos = MathF.Abs(c), absSin = MathF.Abs(s);
        // west and north bound the rotated footprint. keelRadius widens the overlap test by the
        // block's half size projected on the boat axes; at yaw 0 that gives halfSide, halfBow and
        // 0.5.
        float west = halfSide * absCos + halfBow * absSin;
        float north = halfSide * absSin + halfBow * absCos;
        float keelRadius = 0.5f * (absCos + absSin);
        int waterY = (int)MathF.Floor(position.Y);
        int highY = BoatClearanceTopY(position, kind);
        int minZ = (int)MathF.Floor(position.Z - north);
        int maxZ = (int)MathF.Floor(position.Z + north);
        int minX = (int)MathF.Floor(position.X - west);
        int maxX = (int)MathF.Floor(position.X + west);
        for (int z = minZ; z <= maxZ; z++) for (int x = minX; x <= maxX; x++)
        {
            float dx = x + 0.5f - position.X, dz = z + 0.5f - position.Z;
            if (MathF.Abs(dx * c - dz * s) >= halfSide + keelRadius ||
                MathF.Abs(dx * s + dz * c) >= halfBow + keelRadius)
            {
                continue; // block centre and boat keel circle do not overlap
            }
            // Blocks not yet known are skipped, so unloaded space never fails the test.
            if (World.TryGetKnownBlock(x, waterY, z, out BlockType b) &&
                b != BlockType.Water) return false;
            for (int y = waterY + 1; y <= highY; y++)
            {
                if (!World.TryGetKnownBlock(x, y, z, out BlockType upper))
                    continue;
                if (upper == BlockType.Water || BlockRegistry.IsSolid(upper))
                    return false;
            }
        }
        return true;
    }

    /// <summary>True when on foot, not held by a race countdown, and the
    /// nearest boardable vehicle is a boat.</summary>
    public bool CanBoardBoatNow =>
        !InAnyVehicle && !RaceCountdownBlocksMovement &&
        NearestBoardableVehicle(out _) == 3;

    #endregion

    /// <summary>Bumper hits, race laps and active skiers of the brick activities.</summary>
    public int BrickBumperHits => _brickBumperHits;
    /// <summary>
    /// Saved laps plus the laps of the racers still listed.
    /// </summary>
    public int BrickRaceLaps =>
        _brickSavedRaceLaps + _brickRacers.Values.Sum(c => c.Laps);
    /// <summary>
    /// A LAN client reports the count it received rather than counting local skiers.
    /// </summary>
    public int BrickSkiersActive => LanClientActive
        ? _brickReceivedSkiers
        : _brickSkiers.Values.Count(c => c.Active);
    public IReadOnlyList<BrickActivityProjectile> BrickActivityProjectiles => _brickProjectileViews;

}
