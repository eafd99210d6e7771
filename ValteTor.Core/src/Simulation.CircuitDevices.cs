/*
 * Manages circuit-driven devices that sit on CircuitDevice blocks. It validates and stores their
 * settings, exposes their current views, accepts network snapshots, and animates them every tick
 * while moving or blocking players in their path. On the host or in single play the state lives in
 * `_circuitDevices` as `DeviceRuntime` entries keyed by packed position. A LAN client reads only
 * `_receivedCircuitDevices`, which `ApplyNetworkCircuitDevices` fills, and most readers branch on
 * `LanClientActive` to pick one of the two maps. `UpdateCircuitDevices` drives each tick: it ages
 * per-player cooldowns, reads circuit power, dispatches each device to a per-kind updater, and
 * republishes colliders. Motion goes through `DeviceMoveIsClear` before
 * `CarryCircuitDevicePlayers` moves local riders and records remote riders in
 * `_remoteDeviceSupports`, while placement reuses the same envelope and overlap helpers.
 */
using System;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Validates and stores the kind, rotation and span choice for a CircuitDevice block, returning
    /// false with error text on bad input or an obstructed motion envelope. Re-applying identical
    /// kind, rotation and span only rewrites the encoded setting. It skips `DevicePlacementClear`,
    /// so it still succeeds when a player stands inside the device.
    /// </summary>
    public bool TryConfigureCircuitDevice(
        int x,
        int y,
        int z,
        CircuitDeviceKind kind,
        int rotation,
        int spanIndex,
        out string error)
    {
        error = null;
        // Rejected when the kind's byte value is 38 or more, when rotation is outside 0..3, or
        // when the span index is out of range. The uint casts turn negatives into huge values, so
        // one compare covers both ends. Positions out of the world, unknown blocks and blocks of
        // any other type are also rejected.
        if ((byte)kind >= 38
            || (uint)rotation > 3U
            || (uint)spanIndex >= CircuitDevices.Spans.Length
            || !World.InBounds(x, y, z)
            || !World.TryGetKnownBlock(x, y, z, out BlockType block)
            || block != BlockType.CircuitDevice)
        {
            error = "dit apparaat of deze instelling bestaat niet";
            return false;
        }

        // The device runtime is prepared before `_circuitDevices` is read below.
        EnsureCircuitDeviceRuntime(false);
        long key = PackPos(x, y, z);
        // The candidate view takes the resolved span length from `Spans`, not the index; the index
        // is kept only in the encoded `MachineSettings` value.
        CircuitDeviceView view = new(
            x,
            y,
            z,
            kind,
            rotation,
            CircuitDevices.Spans[spanIndex],
            false,
            false,
            0,
            0);
        // Same kind, rotation and span as the existing runtime: progress, phase and runtime state
        // are kept untouched, and colliders are not rebuilt.
        if (_circuitDevices.TryGetValue(key, out DeviceRuntime existing)
            && existing.View.Kind == kind
            && existing.View.Rotation == rotation
            && existing.View.Span == view.Span)
        {
            MachineSettings[key] = CircuitDevices.Encode(
                kind,
                rotation,
                spanIndex);
            return true;
        }

        // The own key is passed as ignored so the device's own block cell and its previous self at
        // this position don't count as obstacles.
        if (!DevicePlacementClear(view, key, out error))
        {
            return false;
        }

        // A LAN client does not evaluate circuit signals itself, so its local copy starts
        // unpowered.
        bool powered = !LanClientActive
            && CircuitSignalAt(x, y, z).Powered;
        view = view with { Powered = powered };
        MachineSettings[key] = CircuitDevices.Encode(kind, rotation, spanIndex);
        // A changed configuration discards saved progress and any remote rider records tied to
        // this position, since they describe the old motion.
        _restoredCircuitDeviceProgress.Remove(key);
        ForgetRemoteDeviceSupports(key);
        // The fresh `DeviceRuntime` replaces any previous one, so the device restarts from the
        // candidate view's zero state.
        _circuitDevices[key] = new DeviceRuntime(view, powered);
        if (LanClientActive)
        {
            // On a client the view also goes into the received map, because that map is what
            // lookups and colliders read on clients.
            _receivedCircuitDevices[key] = view;
        }

        // Resets `_deviceWorldRevision` to -1, as removal and reset also do whenever the device
        // set changes.
        _deviceWorldRevision = -1;
        RefreshCircuitDeviceColliders();
        RefreshBuildableTransport();
        return true;
    }

    /// <summary>
    /// On a LAN client only received views are visible; otherwise the runtime's current view is
    /// returned. `view` is default when nothing sits at that cell.
    /// </summary>
    public bool TryGetCircuitDevice(int x, int y, int z, out CircuitDeviceView view)
    {
        EnsureCircuitDeviceRuntime(false);
        if (LanClientActive)
        {
            return _receivedCircuitDevices.TryGetValue(
                PackPos(x, y, z),
                out view);
        }

        if (_circuitDevices.TryGetValue(
                PackPos(x, y, z),
                out DeviceRuntime runtime))
        {
            view = runtime.View;
            return true;
        }

        view = default;
        return false;
    }

    /// <summary>
    /// As an iterator, the ensure call and the branch run only once enumeration starts, and the
    /// underlying dictionary must not change while a caller is still enumerating it.
    /// </summary>
    public System.Collections.Generic.IEnumerable<CircuitDeviceView>
        CaptureCircuitDevices()
    {
        EnsureCircuitDeviceRuntime(false);
        if (LanClientActive)
        {
            foreach (CircuitDeviceView view in _receivedCircuitDevices.Values)
            {
                yield return view;
            }

            yield break;
        }

        foreach (DeviceRuntime runtime in _circuitDevices.Values)
        {
            yield return runtime.View;
        }
    }

    /// <summary>
    /// Replaces a client's received devices with a snapshot of at most 2048 views, all or nothing.
    /// Every view is first validated into a temporary map, so a bad or duplicate entry rejects the
    /// whole batch with current state untouched. Non-clients and null input are refused.
    /// </summary>
    public bool ApplyNetworkCircuitDevices(
        System.Collections.Generic.IReadOnlyList<CircuitDeviceView> views)
    {
        if (!LanClientActive || views == null || views.Count > 2_048)
        {
            return false;
        }

        var received = new System.Collections.Generic.Dictionary<long, CircuitDeviceView>(
            views.Count);
        foreach (CircuitDeviceView view in views)
        {
            CircuitDeviceBox envelope = CircuitDevices.Envelope(view);
            // Each view must be valid, have Y below `World.Height`, and keep its whole envelope
            // within 0..16384 on X and Z and 0..`World.Height` on Y. `TryAdd` fails for a second
            // view packed to the same cell.
            if (!CircuitDevices.ValidView(view)
                || view.Y >= World.Height
                || envelope.Min.X < 0
                || envelope.Min.Y < 0
                || envelope.Min.Z < 0
                || envelope.Max.X > 16384
                || envelope.Max.Y > World.Height
                || envelope.Max.Z > 16384
                || !received.TryAdd(PackPos(view.X, view.Y, view.Z), view))
            {
                return false;
            }
        }

        // Transition effects run before the swap, so they still see the old view. Known devices
        // get player carrying, menu marking and note playback from old to new. A newly appearing
        // device is compared against an unpowered copy of itself, so arriving already powered
        // counts as switching on.
        foreach (System.Collections.Generic.KeyValuePair<
                     long,
                     CircuitDeviceView> pair in received)
        {
            if (_receivedCircuitDevices.TryGetValue(pair.Key, out CircuitDeviceView old))
            {
                CarryCircuitDevicePlayers(old, pair.Value);
                MarkDeviceMenuChange(old, pair.Value);
                PlayNetworkDeviceNote(old, pair.Value);
            }
            else
            {
                if (DeviceMenuIsAt(pair.Value))
                {
                    CircuitSettingsDirty = true;
                }

                CircuitDeviceView restored = pair.Value with { Powered = false };
                PlayNetworkDeviceNote(restored, pair.Value);
            }
        }

        // The map is cleared and refilled rather than reassigned, keeping the same dictionary
        // instance. Devices missing from the snapshot disappear without any transition calls.
        _receivedCircuitDevices.Clear();
        foreach (System.Collections.Generic.KeyValuePair<
                     long,
                     CircuitDeviceView> pair in received)
        {
            _receivedCircuitDevices.Add(pair.Key, pair.Value);
        }

        RefreshCircuitDeviceColliders();
        return true;
    }

    /// <summary>
    /// Forgets everything tied to this cell: both device maps, saved progress, remote rider records
    /// and every player cooldown keyed to it. Colliders are rebuilt only when a device was actually
    /// present.
    /// </summary>
    public void RemoveCircuitDevice(int x, int y, int z)
    {
        long key = PackPos(x, y, z);
        _restoredCircuitDeviceProgress.Remove(key);
        // Non-short-circuit `|` makes both maps get cleared even when the first `Remove` already
        // succeeded.
        bool removed = _circuitDevices.Remove(key)
            | _receivedCircuitDevices.Remove(key);
        ForgetRemoteDeviceSupports(key);
        // Matching cooldown keys are gathered into the reused list first and removed afterwards,
        // so the dictionary stays unchanged while it is being enumerated.
        _devicePlayerKeys.Clear();
        foreach (System.Collections.Generic.KeyValuePair<
                     (long Key, int Slot),
                     float> pair in _devicePlayerCooldowns)
        {
            if (pair.Key.Item1 == key)
            {
                _devicePlayerKeys.Add(pair.Key);
            }
        }

        foreach ((long CooldownKey, int Slot) pair in _devicePlayerKeys)
        {
            _devicePlayerCooldowns.Remove(pair);
        }

        _deviceWorldRevision = -1;
        if (removed)
        {
            RefreshCircuitDeviceColliders();
        }
    }

    /// <summary>
    /// On refusal, the reason from `CanRemoveBuildableTransport` is copied into `LastCraft` before
    /// returning false.
    /// </summary>
    private bool TransportRemovalAllowed(int x, int y, int z)
    {
        if (CanRemoveBuildableTransport(PackPos(x, y, z), out string error))
        {
            return true;
        }

        LastCraft = error;
        return false;
    }

    /// <summary>
    /// Clears all device, transport and factory fruit state, then pushes the now empty view list to
    /// the world. The null-conditional lets a reset run before any World exists.
    /// </summary>
    public void ResetCircuitDevices()
    {
        ResetBuildableTransport();
        _factoryMovedFruit.Clear();
        _factoryFruitIds.Clear();
        _circuitDevices.Clear();
        _receivedCircuitDevices.Clear();
        _devicePlayerCooldowns.Clear();
        _restoredCircuitDeviceProgress.Clear();
        _remoteDeviceSupports.Clear();
        _deviceViews.Clear();
        _deviceWorldRevision = -1;
        _deviceSettingsHash = 0;
        World?.SetCircuitDeviceColliders(_deviceViews);
    }

    /// <summary>
    /// Rebuilds the shared `_deviceViews` list from whichever map is authoritative for this side
    /// and hands it to the world as collision input. The same list instance is reused on every
    /// call.
    /// </summary>
    private void RefreshCircuitDeviceColliders()
    {
        _deviceViews.Clear();
        if (LanClientActive)
        {
            _deviceViews.AddRange(_receivedCircuitDevices.Values);
        }
        else
        {
            foreach (DeviceRuntime runtime in _circuitDevices.Values)
            {
                _deviceViews.Add(runtime.View);
            }
        }

        World.SetCircuitDeviceColliders(_deviceViews);
    }

    /// <summary>
    /// These are the kinds `UpdateCircuitDevices` drives through `MoveCircuitDevice` toward
    /// progress 1 when powered and 0 when not.
    /// </summary>
    private static bool IsLinearMechanism(CircuitDeviceKind kind)
    {
        return kind is CircuitDeviceKind.SecretBookshelf
            or CircuitDeviceKind.Portcullis
            or CircuitDeviceKind.Door
            or CircuitDeviceKind.Drawbridge
            or CircuitDeviceKind.Elevator
            or CircuitDeviceKind.MovingPlatform
            or CircuitDeviceKind.RetractableBridge
            or CircuitDeviceKind.FloorHatch
            or CircuitDeviceKind.TrapFloor
            or CircuitDeviceKind.Piston;
    }

    /// <summary>
    /// True for linear mechanisms, conveyors, rotating platforms and factory kinds.
    /// </summary>
    private static bool DeviceProgressRestorable(CircuitDeviceKind kind)
    {
        return IsLinearMechanism(kind)
            || kind is CircuitDeviceKind.Conveyor
                or CircuitDeviceKind.RotatingPlatform
            || CircuitDevices.IsFactory(kind);
    }

    /// <summary>
    /// Kinds whose standing players ride along via `DevicePassengerDestination`. Pistons push
    /// overlapping players instead and are handled separately wherever this is checked.
    /// </summary>
    private static bool CarriesPlayers(CircuitDeviceKind kind)
    {
        return kind is
            CircuitDeviceKind.Elevator
            or CircuitDeviceKind.MovingPlatform
            or CircuitDeviceKind.RotatingPlatform;
    }

    /// <summary>
    /// Checks run in a fixed order: surface chart containment, transport validation, world bounds,
    /// terrain, other devices, then players, and the first failure sets `error`. `ignoredKey`
    /// excludes the device's own cell and any existing device at that position.
    /// </summary>
    private bool DevicePlacementClear(
        CircuitDeviceView view,
        long ignoredKey,
        out string error)
    {
        error = null;
        CircuitDeviceBox envelope = CircuitDevices.Envelope(view);
        // Applies only where a surface chart exists for the column; the whole envelope, up to
        // `World.Height`, must then fit inside it.
        if (World.TryGetSurfaceChart(view.X, view.Z, out PlanetarySurfaceChart chart)
            && !chart.Contains(envelope.Min, envelope.Max, World.Height))
        {
            error = "de volledige beweging past niet binnen deze lokale maanbouwplek; bouw dichterbij het midden";
            return false;
        }

        if (!ValidateTransportPlacement(view, ignoredKey, out error))
        {
            return false;
        }

        // World limits are 0..16384 on X and Z and 0..`World.Height` on Y, the same bounds the
        // network snapshot check uses.
        if (envelope.Min.X < 0
            || envelope.Min.Y < 0
            || envelope.Min.Z < 0
            || envelope.Max.X > 16384
            || envelope.Max.Y > World.Height
            || envelope.Max.Z > 16384)
        {
            error = "het apparaat past niet binnen de wereld";
            return false;
        }

        if (DeviceTerrainOverlap(envelope.Min, envelope.Max, ignoredKey))
        {
            error = "maak ruimte voor het apparaat en zijn volledige beweging";
            return false;
        }

        // Going through `CaptureCircuitDevices` means a client compares against received devices
        // and a host against its own runtimes.
        foreach (CircuitDeviceView other in CaptureCircuitDevices())
        {
            if (PackPos(other.X, other.Y, other.Z) == ignoredKey)
            {
                continue;
            }

            CircuitDeviceBox other_envelope = CircuitDevices.Envelope(other);
            if (World.DeviceBoxesOverlap(
                    envelope.Min,
                    envelope.Max,
                    other_envelope.Min,
                    other_envelope.Max))
            {
                error = "de beweging overlapt een ander apparaat";
                return false;
            }
        }

        // Players are tested against the candidate's solid geometry, not its whole envelope; later
        // motion re-checks players step by step in `DeviceMoveIsClear`.
        if (!DevicePlayersClear(view))
        {
            error = "er staat iemand in het apparaat; stap eerst opzij";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Walks every integer cell the box touches, from floor of min up to but excluding ceiling of
    /// max. For example, min.X 2.3 and max.X 4.0 visit x = 2 and 3. Out-of-world cells count as
    /// overlap, unknown cells don't, and the ignored cell is skipped.
    /// </summary>
    private bool DeviceTerrainOverlap(
        Vector3 min,
        Vector3 max,
        long ignoredKey)
    {
        for (int x = (int)MathF.Floor(min.X);
             x < MathF.Ceiling(max.X);
             x++)
        {
            for (int y = (int)MathF.Floor(min.Y);
                 y < MathF.Ceiling(max.Y);
                 y++)
            {
                for (int z = (int)MathF.Floor(min.Z);
                     z < MathF.Ceiling(max.Z);
                     z++)
                {
                    if (PackPos(x, y, z) == ignoredKey)
                    {
                        continue;
                    }

                    if (!World.InBounds(x, y, z))
                    {
                        return true;
                    }

                    if (World.TryGetKnownBlock(x, y, z, out BlockType block)
                        && BlockRegistry.IsSolid(block))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The player box spans `HalfW` either side of the feet on X and Z and rises `height` from the
    /// feet.
    /// </summary>
    private static bool DeviceBodyOverlap(
        CircuitDeviceBox box,
        Vector3 feet,
        float height)
    {
        return World.DeviceBoxesOverlap(
            box.Min,
            box.Max,
            feet - new Vector3(Player.HalfW, 0, Player.HalfW),
            feet + new Vector3(
                Player.HalfW,
                height,
                Player.HalfW));
    }

    /// <summary>
    /// Each solid part is tested against local players 1..n, with n being `LocalPlayers` clamped to
    /// 1..4, and against every remote player at a height derived from posture.
    /// </summary>
    private bool DevicePlayersClear(CircuitDeviceView view)
    {
        foreach (CircuitDeviceBox box in CircuitDevices.Geometry(view))
        {
            if (!box.Solid)
            {
                continue;
            }

            for (int slot = 1, n = Math.Clamp(LocalPlayers, 1, 4); slot <= n; slot++)
            {
                Player player = PlayerByIndex(slot);
                if (DeviceBodyOverlap(box, player.Position, player.BodyHeight))
                {
                    return false;
                }
            }

            if (RemotePlayers != null)
            {
                foreach (NetRemotePlayer player in RemotePlayers)
                {
                    if (DeviceBodyOverlap(
                            box,
                            player.Pos,
                            RemoteDeviceBodyHeight(player)))
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// True when a body standing at `feet` stays inside the world and hits neither solid terrain
    /// nor any device other than `ignoredKey`.
    /// </summary>
    private bool DeviceBodyClear(Vector3 feet, float height, long ignoredKey)
    {
        // The top is lowered by 0.001 to absorb float error. A head at 3.0000002 would otherwise
        // reach cell 3 through the ceiling, but lowered to 2.9990002 it stops at cell 2.
        Vector3 min = feet - new Vector3(Player.HalfW, 0, Player.HalfW);
        Vector3 max = feet + new Vector3(
            Player.HalfW,
            height - 0.001F,
            Player.HalfW);
        return min.X >= 0
            && min.Y >= 0
            && min.Z >= 0
            && max.X <= 16384
            && max.Y <= World.Height
            && max.Z <= 16384
            && !DeviceTerrainOverlap(min, max, ignoredKey)
            && !World.IntersectsCircuitDevices(min, max, ignoredKey);
    }

    /// <summary>
    /// Counts as standing on the device when the feet point lies over the X/Z footprint of a solid
    /// part at most 0.36 thick and sits within 0.09 of that part's top. For example, a top at 5.25
    /// with feet at 5.3 differs by 0.05 and qualifies.
    /// </summary>
    private static bool SupportedByDevice(
        CircuitDeviceView view,
        Vector3 feet)
    {
        foreach (CircuitDeviceBox box in CircuitDevices.Geometry(view))
        {
            if (box.Solid
                && box.Max.Y - box.Min.Y <= 0.36F
                && MathF.Abs(feet.Y - box.Max.Y) < 0.09F
                && feet.X >= box.Min.X
                && feet.X <= box.Max.X
                && feet.Z >= box.Min.Z
                && feet.Z <= box.Max.Z)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Maps a rider's feet from the `before` pose to the `after` pose. Elevators lift by the
    /// progress change times span; for example, span 6 and progress 0.25→0.30 give +0.3. Moving
    /// platforms shift along `Forward` by the same product, and rotating platforms turn about their
    /// origin. Any other kind returns the feet unchanged.
    /// </summary>
    private static Vector3 DevicePassengerDestination(
        CircuitDeviceView before,
        CircuitDeviceView after,
        Vector3 feet)
    {
        foreach (CircuitDeviceBox box in CircuitDevices.Geometry(before))
        {
            // Feet resting within 0.002 of a thin top are first raised to 0.0005 above it, so a
            // rider sunk slightly into the deck doesn't start out intersecting it.
            if (box.Solid
                && box.Max.Y - box.Min.Y <= 0.36F
                && MathF.Abs(feet.Y - box.Max.Y) < 0.002F
                && feet.X >= box.Min.X
                && feet.X <= box.Max.X
                && feet.Z >= box.Min.Z
                && feet.Z <= box.Max.Z)
            {
                feet.Y = MathF.Max(feet.Y, box.Max.Y + 0.0005F);
            }
        }

        if (after.Kind == CircuitDeviceKind.Elevator)
        {
            return feet + new Vector3(
                0,
                (after.Progress - before.Progress) * after.Span,
                0);
        }

        if (after.Kind == CircuitDeviceKind.MovingPlatform)
        {
            return feet + CircuitDevices.Forward(after)
                * ((after.Progress - before.Progress) * after.Span);
        }

        if (after.Kind == CircuitDeviceKind.RotatingPlatform)
        {
            // Platform progress wraps modulo 1, so the change is folded into -0.5..0.5. For
            // example, 0.98→0.02 is raw -0.96, becomes +0.04, and yields a 14.4° turn instead of
            // nearly a full reverse one.
            float delta = after.Progress - before.Progress;
            if (delta < -0.5F)
            {
                delta += 1;
            }
            else if (delta > 0.5F)
            {
                delta -= 1;
            }

            float angle = delta * MathF.PI * 2F;
            Vector3 relative = feet - CircuitDevices.Origin(before);
            // The offset from the old origin is rotated about Y by `angle` and reattached at the
            // new origin; the height offset is kept as is.
            return CircuitDevices.Origin(after) + new Vector3(
                relative.X * MathF.Cos(angle) + relative.Z * MathF.Sin(angle),
                relative.Y,
                relative.Z * MathF.Cos(angle) - relative.X * MathF.Sin(angle));
        }

        return feet;
    }

    /// <summary>
    /// Decides whether the device may step from `before` to `after`. Each solid part of the new
    /// pose must clear terrain and other devices. Local riders need a clear carry route, and
    /// players overlapped by an extending piston need a clear route after being pushed forward. No
    /// player may still overlap the part once carrying or pushing is applied.
    /// </summary>
    private bool DeviceMoveIsClear(
        CircuitDeviceView before,
        CircuitDeviceView after)
    {
        long ignoredKey = PackPos(before.X, before.Y, before.Z);
        // Drawbridges and retractable bridges may not retract, that is lower their progress, while
        // any player stands on them.
        if ((before.Kind == CircuitDeviceKind.Drawbridge
                || before.Kind == CircuitDeviceKind.RetractableBridge)
            && after.Progress < before.Progress)
        {
            for (int slot = 1, n = Math.Clamp(LocalPlayers, 1, 4); slot <= n; slot++)
            {
                if (SupportedByDevice(before, PlayerByIndex(slot).Position))
                {
                    return false;
                }
            }

            if (RemotePlayers != null)
            {
                foreach (NetRemotePlayer player in RemotePlayers)
                {
                    if (SupportedByDevice(before, player.Pos))
                    {
                        return false;
                    }
                }
            }
        }

        foreach (CircuitDeviceBox box in CircuitDevices.Geometry(after))
        {
            if (!box.Solid)
            {
                continue;
            }

            if (DeviceTerrainOverlap(box.Min, box.Max, ignoredKey)
                || World.IntersectsCircuitDevices(
                    box.Min,
                    box.Max,
                    ignoredKey))
            {
                return false;
            }

            for (int slot = 1, n = Math.Clamp(LocalPlayers, 1, 4); slot <= n; slot++)
            {
                Player player = PlayerByIndex(slot);
                Vector3 feet = player.Position;
                // Only grounded local players standing on a carrier ride along; the whole route to
                // their new spot is sampled for clearance.
                if (CarriesPlayers(before.Kind)
                    && player.OnGround
                    && SupportedByDevice(before, feet))
                {
                    feet = DevicePassengerDestination(
                        before,
                        after,
                        feet);
                    if (!DeviceCarryRouteClear(
                            player.Position,
                            feet,
                            player.BodyHeight,
                            ignoredKey))
                    {
                        return false;
                    }
                }
                else if (before.Kind == CircuitDeviceKind.Piston
                         && DeviceBodyOverlap(box, feet, player.BodyHeight)
                         && after.Progress > before.Progress)
                {
                    // An extending piston pushes an overlapped player forward by its own travel
                    // plus a 0.005 margin, which clears the player from the advanced face.
                    feet += CircuitDevices.Forward(after)
                        * ((after.Progress - before.Progress) * after.Span
                           + 0.005F);
                    if (!DeviceCarryRouteClear(
                            player.Position,
                            feet,
                            player.BodyHeight,
                            ignoredKey))
                    {
                        return false;
                    }
                }

                // Even after carrying or pushing, a local player who would still overlap the part
                // blocks the step.
                if (DeviceBodyOverlap(box, feet, player.BodyHeight))
                {
                    return false;
                }
            }

            if (RemotePlayers == null)
            {
                continue;
            }

            foreach (NetRemotePlayer player in RemotePlayers)
            {
                // Feet may differ from `player.Pos` when a support record exists. The height is
                // extended by however far `player.Pos` sits above those feet, so the tested box
                // covers both points.
                Vector3 feet = RemoteCircuitDeviceFeet(before, player);
                bool supported = CarriesPlayers(before.Kind)
                    && SupportedByDevice(before, feet);
                float remote_height = RemoteDeviceBodyHeight(player)
                    + Math.Max(0F, player.Pos.Y - feet.Y);
                bool intersects = DeviceBodyOverlap(
                    box,
                    feet,
                    remote_height);
                // Remote players neither riding nor overlapping this part are irrelevant to it.
                if (!supported && !intersects)
                {
                    continue;
                }

                if (supported)
                {
                    feet = DevicePassengerDestination(
                        before,
                        after,
                        feet);
                }
                else if (before.Kind == CircuitDeviceKind.Piston
                         && after.Progress > before.Progress
                         && intersects)
                {
                    feet += CircuitDevices.Forward(after)
                        * ((after.Progress - before.Progress) * after.Span
                           + 0.005F);
                }

                // Unlike local riders, remote players are checked only at their end point, not
                // along the route.
                if (DeviceBodyOverlap(box, feet, remote_height)
                    || !DeviceBodyClear(feet, remote_height, ignoredKey))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Sitting is checked first, so a player flagged both sitting and crouching counts as 1.5 tall.
    /// </summary>
    private static float RemoteDeviceBodyHeight(NetRemotePlayer player)
    {
        return player.Sitting ? 1.5F : player.Crouching ? 0.95F : 1.8F;
    }

    /// <summary>
    /// Matching slots are collected before removal, keeping the dictionary unchanged during its
    /// enumeration.
    /// </summary>
    private void ForgetRemoteDeviceSupports(long key)
    {
        var remove = new System.Collections.Generic.List<int>();
        foreach (System.Collections.Generic.KeyValuePair<
                     int,
                     RemoteDeviceSupport> pair in _remoteDeviceSupports)
        {
            if (pair.Value.Key == key)
            {
                remove.Add(pair.Key);
            }
        }

        foreach (int slot in remove)
        {
            _remoteDeviceSupports.Remove(slot);
        }
    }

    /// <summary>
    /// Returns the feet position used for a remote player relative to this device and keeps
    /// `_remoteDeviceSupports` up to date. Non-carrier, non-piston kinds use the reported position
    /// directly. A record applies only when both its device key and the player's name match, so a
    /// slot reused by someone else doesn't inherit it.
    /// </summary>
    private Vector3 RemoteCircuitDeviceFeet(
        CircuitDeviceView view,
        NetRemotePlayer player)
    {
        if (!CarriesPlayers(view.Kind)
            && view.Kind != CircuitDeviceKind.Piston)
        {
            return player.Pos;
        }

        long key = PackPos(view.X, view.Y, view.Z);
        if (_remoteDeviceSupports.TryGetValue(
                player.Slot,
                out RemoteDeviceSupport support)
            && support.Key == key
            && support.Name == player.Name)
        {
            // For a piston, the recorded feet minus the reported position is projected onto
            // `Forward`. The record survives when that distance lies in -0.1..1.2, the offset
            // turned by the complementary quarter-turn count (rotation 1 gives 3) has |X| below
            // 1.05, and the height gap is under 0.2. The player is then shifted forward by the
            // non-negative distance.
            if (view.Kind == CircuitDeviceKind.Piston)
            {
                Vector3 forward = CircuitDevices.Forward(view);
                float distance = Vector3.Dot(
                    support.Feet - player.Pos,
                    forward);
                Vector3 relative = CircuitDevices.Rotate(
                    player.Pos - CircuitDevices.Origin(view),
                    (4 - view.Rotation) & 3);
                if (distance >= -0.1F
                    && distance <= 1.2F
                    && MathF.Abs(relative.X) < 1.05F
                    && MathF.Abs(player.Pos.Y - support.Feet.Y) < 0.2F)
                {
                    return player.Pos + forward * MathF.Max(0F, distance);
                }

                _remoteDeviceSupports.Remove(player.Slot);
                return player.Pos;
            }

            // Carriers keep the recorded feet height with the current X and Z. The record is
            // dropped when the player is over 0.2 above it (except on an unpowered elevator), over
            // 1.2 away vertically, or no longer over the device at that spot.
            Vector3 feet = new(
                player.Pos.X,
                support.Feet.Y,
                player.Pos.Z);
            if (((view.Kind != CircuitDeviceKind.Elevator
                  || view.Powered)
                 && player.Pos.Y > feet.Y + 0.2F)
                || MathF.Abs(player.Pos.Y - feet.Y) > 1.2F
                || !SupportedByDevice(view, feet))
            {
                _remoteDeviceSupports.Remove(player.Slot);
            }
            else
            {
                return feet;
            }
        }

        // New records are created here only for carriers; piston push records come from
        // `CarryCircuitDevicePlayers`.
        if (CarriesPlayers(view.Kind) && SupportedByDevice(view, player.Pos))
        {
            _remoteDeviceSupports[player.Slot] = new RemoteDeviceSupport(
                key,
                player.Pos,
                player.Name);
        }

        return player.Pos;
    }

    public void ForgetCircuitDeviceRemotePlayer(int slot)
    {
        _remoteDeviceSupports.Remove(slot);
    }

    /// <summary>
    /// Drops every support record whose slot and name no longer match a current remote player; with
    /// no remote player list, all records are dropped.
    /// </summary>
    private void PruneRemoteDeviceSupports()
    {
        _deviceRemoteKeys.Clear();
        foreach (System.Collections.Generic.KeyValuePair<
                     int,
                     RemoteDeviceSupport> pair in _remoteDeviceSupports)
        {
            bool live = false;
            if (RemotePlayers != null)
            {
                foreach (NetRemotePlayer player in RemotePlayers)
                {
                    if (player.Slot == pair.Key && player.Name == pair.Value.Name)
                    {
                        live = true;
                        break;
                    }
                }
            }

            if (!live)
            {
                _deviceRemoteKeys.Add(pair.Key);
            }
        }

        foreach (int slot in _deviceRemoteKeys)
        {
            _remoteDeviceSupports.Remove(slot);
        }
    }

    /// <summary>
    /// Samples the straight path in steps of at most 0.2 units and checks body clearance at each
    /// sample, excluding the start point. For example, a distance of 0.5 gives ceil(2.5) = 3
    /// samples at 1/3, 2/3 and 1. A zero distance still checks the end once.
    /// </summary>
    private bool DeviceCarryRouteClear(
        Vector3 before,
        Vector3 after,
        float height,
        long key)
    {
        int steps = Math.Max(
            1,
            (int)MathF.Ceiling(Vector3.Distance(before, after) / 0.2F));
        for (int i = 1; i <= steps; i++)
        {
            if (!DeviceBodyClear(
                    Vector3.Lerp(before, after, i / (float)steps),
                    height,
                    key))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Applies the `before`→`after` motion to players. A change of kind, rotation or span is not
    /// treated as motion, so nobody moves. Local players are moved directly; remote players are
    /// not, and instead get support records holding their expected feet.
    /// </summary>
    private void CarryCircuitDevicePlayers(
        CircuitDeviceView before,
        CircuitDeviceView after)
    {
        if (before.Kind != after.Kind
            || before.Rotation != after.Rotation
            || before.Span != after.Span)
        {
            return;
        }

        long key = PackPos(before.X, before.Y, before.Z);
        for (int slot = 1, n = Math.Clamp(LocalPlayers, 1, 4); slot <= n; slot++)
        {
            Player player = PlayerByIndex(slot);
            Vector3 destination = player.Position;
            if (CarriesPlayers(before.Kind)
                && player.OnGround
                && SupportedByDevice(before, player.Position))
            {
                destination = DevicePassengerDestination(
                    before,
                    after,
                    player.Position);
            }
            else if (before.Kind == CircuitDeviceKind.Piston
                     && after.Progress > before.Progress)
            {
                bool inside = false;
                foreach (CircuitDeviceBox box in CircuitDevices.Geometry(after))
                {
                    if (box.Solid
                        && DeviceBodyOverlap(box, player.Position, player.BodyHeight))
                    {
                        inside = true;
                        break;
                    }
                }

                if (inside)
                {
                    destination += CircuitDevices.Forward(after)
                        * ((after.Progress - before.Progress) * after.Span
                           + 0.005F);
                }
            }

            // A blocked route leaves the local player exactly where they were rather than partly
            // moved.
            if (destination != player.Position
                && DeviceCarryRouteClear(
                    player.Position,
                    destination,
                    player.BodyHeight,
                    key))
            {
                player.Position = destination;
            }
        }

        // Clients never write remote support records here, and kinds that neither carry nor push
        // have nothing further to do.
        if (LanClientActive
            || (!CarriesPlayers(before.Kind)
                && before.Kind != CircuitDeviceKind.Piston)
            || RemotePlayers == null)
        {
            return;
        }

        foreach (NetRemotePlayer sharing in RemotePlayers)
        {
            Vector3 feet = RemoteCircuitDeviceFeet(before, sharing);
            Vector3 destination = feet;
            if (CarriesPlayers(before.Kind))
            {
                if (!SupportedByDevice(before, feet))
                {
                    continue;
                }

                destination = DevicePassengerDestination(
                    before,
                    after,
                    feet);
            }
            else
            {
                if (after.Progress <= before.Progress)
                {
                    continue;
                }

                bool inside = false;
                foreach (CircuitDeviceBox box in CircuitDevices.Geometry(after))
                {
                    if (box.Solid
                        && DeviceBodyOverlap(
                            box,
                            feet,
                            RemoteDeviceBodyHeight(sharing)))
                    {
                        inside = true;
                        break;
                    }
                }

                if (!inside)
                {
                    continue;
                }

                destination = feet + CircuitDevices.Forward(after)
                    * ((after.Progress - before.Progress) * after.Span
                       + 0.005F);
            }

            if (DeviceCarryRouteClear(
                    feet,
                    destination,
                    RemoteDeviceBodyHeight(sharing),
                    key))
            {
                // The record stores where this remote player should now stand, which
                // `RemoteCircuitDeviceFeet` later checks against their reported position.
                _remoteDeviceSupports[sharing.Slot] = new RemoteDeviceSupport(
                    key,
                    destination,
                    sharing.Name);
            }
        }
    }

    /// <summary>
    /// Moves progress toward `target` by at most 0.65 per second, split into sub-steps of about
    /// 0.12 units of travel, with span counted as at least 6. For example, dt 0.1 from 0 toward 1
    /// gives 0.065; with span 4, 0.065×6/0.12 = 3.25 rounds up to 4 sub-steps. Each sub-step is
    /// checked and carries players, and the first blocked one stops the motion with `Blocked` set.
    /// </summary>
    private void MoveCircuitDevice(
        DeviceRuntime state,
        float target,
        float dt)
    {
        CircuitDeviceView before = state.View;
        float progress = before.Progress
                          + Math.Clamp(
                              target - before.Progress,
                              -dt * 0.65F,
                              dt * 0.65F);
        // Blocked is cleared before trying, and Phase follows the target rather than the reached
        // progress.
        state.View = state.View with
        {
            Blocked = false,
            Phase = target > 0.5F ? 1 : 0
        };
        int steps = Math.Max(
            1,
            (int)MathF.Ceiling(
                MathF.Abs(progress - before.Progress)
                * Math.Max(6, before.Span)
                / 0.12F));
        for (int i = 1; i <= steps; i++)
        {
            CircuitDeviceView next = state.View with
            {
                Progress = before.Progress
                           + (progress - before.Progress) * i / steps
            };
            if (!DeviceMoveIsClear(state.View, next))
            {
                state.View = state.View with { Blocked = true };
                break;
            }

            CarryCircuitDevicePlayers(state.View, next);
            state.View = next;
        }
    }

    /// <summary>
    /// Per-frame entry point. It ignores a missing world and non-finite or negative dt, and caps dt
    /// at 0.1. A dt of 0 refreshes power, menus and colliders without advancing anything.
    /// </summary>
    public void UpdateCircuitDevices(float dt)
    {
        if (World == null || !float.IsFinite(dt) || dt < 0)
        {
            return;
        }

        PruneRemoteDeviceSupports();
        dt = Math.Min(dt, 0.1F);
        EnsureCircuitDeviceRuntime(dt > 0);
        if (!LanClientActive && _transportSignature == null)
        {
            RefreshBuildableTransport();
        }

        // Keys are copied first so entries can be decremented or removed while looping; a cooldown
        // reaching zero or below is deleted.
        _devicePlayerKeys.Clear();
        _devicePlayerKeys.AddRange(_devicePlayerCooldowns.Keys);
        foreach ((long key, int slot) in _devicePlayerKeys)
        {
            float remaining = _devicePlayerCooldowns[(key, slot)] - dt;
            if (remaining <= 0)
            {
                _devicePlayerCooldowns.Remove((key, slot));
            }
            else
            {
                _devicePlayerCooldowns[(key, slot)] = remaining;
            }
        }

        if (!LanClientActive)
        {
            _factoryMovedFruit.Clear();
            _deviceKeys.Clear();
            _deviceKeys.AddRange(_circuitDevices.Keys);
            // Iterates a snapshot of keys and re-looks up each one, skipping any that are no
            // longer present.
            foreach (long key in _deviceKeys)
            {
                if (!_circuitDevices.TryGetValue(key, out DeviceRuntime state))
                {
                    continue;
                }

                CircuitDeviceView view = state.View;
                // Transport kinds ignore circuit power. A rising edge means powered now but not at
                // the previous positive tick.
                bool powered = !CircuitDevices.IsTransport(view.Kind)
                    && CircuitSignalAt(view.X, view.Y, view.Z).Powered;
                bool rising = powered && !state.LastPowered;
                state.View = view with { Powered = powered };
                // With zero dt, `LastPowered` isn't updated, so a rising edge seen now is still
                // reported on the next real tick.
                if (dt <= 0)
                {
                    MarkDeviceMenuChange(view, state.View);
                    continue;
                }

                state.LastPowered = powered;
                state.Cooldown = MathF.Max(0, state.Cooldown - dt);
                // Runs only when the device's chunk is loaded; chunk coordinates are block
                // coordinates shifted right by 4, so x 37 falls in chunk 2. In unloaded chunks
                // power still updates but nothing moves.
                bool simulate = World.ChunkAt(
                    view.X >> 4,
                    view.Z >> 4)
                    != null;
                if (CircuitDevices.IsTransport(view.Kind))
                {
                    state.View = state.View with
                    {
                        Progress = 0,
                        Phase = 0,
                        Blocked = false
                    };
                }
                else if (CircuitDevices.IsFactory(view.Kind))
                {
                    UpdateFactoryDevice(state, simulate, dt);
                }
                else if (view.Kind == CircuitDeviceKind.Conveyor)
                {
                    UpdateFactoryConveyor(state, simulate, dt);
                }
                else if (IsLinearMechanism(view.Kind))
                {
                    if (simulate)
                    {
                        MoveCircuitDevice(
                            state,
                            powered ? 1 : 0,
                            dt);
                    }
                }
                else if (view.Kind == CircuitDeviceKind.RotatingPlatform)
                {
                    // Turns at 0.12 revolutions per second while powered, wrapping at 1; a blocked
                    // step keeps the old pose and sets `Blocked`.
                    if (powered && simulate)
                    {
                        float progress = (view.Progress + dt * 0.12F) % 1F;
                        CircuitDeviceView next = state.View with
                        {
                            Progress = progress,
                            Phase = 1
                        };
                        if (DeviceMoveIsClear(state.View, next))
                        {
                            CarryCircuitDevicePlayers(state.View, next);
                            state.View = next;
                        }
                        else
                        {
                            state.View = state.View with { Blocked = true };
                        }
                    }
                }
                else if (view.Kind is CircuitDeviceKind.BombLauncher
                         or CircuitDeviceKind.RocketPad
                         or CircuitDeviceKind.FireworkLauncher)
                {
                    UpdateDeviceLaunch(state, rising, simulate, dt);
                }
                else
                {
                    if (powered)
                    {
                        // Remaining kinds cycle progress while powered, at 0.25 per second for
                        // MusicBox and 0.5 otherwise. World effects happen only when the device is
                        // powered and its chunk is loaded.
                        float rate = view.Kind == CircuitDeviceKind.MusicBox
                            ? 0.25F
                            : 0.5F;
                        state.View = state.View with
                        {
                            Progress = (view.Progress + dt * rate) % 1F,
                            Phase = 1
                        };
                    }
                    else
                    {
                        state.View = state.View with { Phase = 0, Blocked = false };
                    }

                    if (powered && simulate)
                    {
                        UpdateDeviceWorldEffect(state, dt);
                    }
                }

                // Compares the view from before this tick's update with the result.
                MarkDeviceMenuChange(view, state.View);
            }
        }

        // Colliders are rebuilt every tick on both sides. Each powered view then acts on local
        // players, including received views on a client.
        RefreshCircuitDeviceColliders();
        foreach (CircuitDeviceView view in _deviceViews)
        {
            if (view.Powered)
            {
                ApplyCircuitDeviceToLocalPlayers(view, dt);
            }
        }

        if (!LanClientActive)
        {
            RefreshFruitViews();
        }
    }
}
