/*
 * Runs the per-tick effects of circuit devices and keeps circuit settings in step between a LAN
 * host and its clients. Launch devices move through a timed phase cycle, world-effect devices act
 * on a cooldown, and local players standing in a device's area are carried, lifted, launched or
 * teleported. A client queues setting changes with rising sequence numbers, sends up to 64 per
 * input and drops them once acknowledged. The host applies them per peer, skipping old sequences
 * and far-away actors. Snapshots carry settings, conveyors and device views, which are checked
 * before any state is replaced.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Phase cycle: 0 waits for a rising edge while loaded, then 1 (2 s), 2 (4 s for a rocket pad,
    /// else 1.5 s), 3 (rocket pad only, 4 s), 4 (2 s), and back to 0. For a bomb launcher that is
    /// 0→1→2, explode, →4→0, about 5.5 s in all.
    /// </summary>
    void UpdateDeviceLaunch(DeviceRuntime state, bool rising, bool loaded, float dt)
    {
        CircuitDeviceView view = state.View;
        if (view.Phase == 0)
        {
            if (!rising || !loaded) return;
            state.Clock = 0; state.View = view with { Phase = 1, Progress = 0 }; CircuitDeviceActions++; return;
        }
        // Any phase other than 1, 2 or 3, which here is 4, takes the final 2 s.
        float duration = view.Phase == 1 ? 2f : view.Phase == 2 ? view.Kind == CircuitDeviceKind.RocketPad ? 4f : 1.5f : view.Phase == 3 ? 4f : 2f;
        // A rocket pad sweeps its rocket along this tick's path before the clock moves. If
        // anything overlaps, only Blocked is set and the clock stays put, so the same step is
        // retried next tick.
        if (view.Kind == CircuitDeviceKind.RocketPad && view.Phase is 2 or 3)
        {
            CircuitDeviceView moved = view with { Progress = Math.Clamp((state.Clock + dt) / duration, 0f, 1f) };
            Vector3 start = CircuitDevices.RocketPosition(view), end = CircuitDevices.RocketPosition(moved);
            long emitter = PackPos(view.X, view.Y, view.Z);
            // One sample per 0.2 units of travel, at least one. A 1.0 unit move gives 5 samples,
            // each checked at its end point.
            int samples = Math.Max(1, (int)MathF.Ceiling(Vector3.Distance(start, end) / .2f));
            for (int step = 1; step <= samples; step++)
            {
                Vector3 feet = Vector3.Lerp(start, end, step / (float)samples);
                // The rocket's box is 1 wide, 1 deep and 2.7 tall, standing on the sampled point.
                Vector3 min = feet - new Vector3(.5f, 0f, .5f), max = feet + new Vector3(.5f, 2.7f, .5f);
                if (DeviceTerrainOverlap(min, max, emitter) || World.IntersectsCircuitDevices(min, max, emitter)) { state.View = view with { Blocked = true }; return; }
            }
        }
        // Progress is the clock over the phase length, clamped to 0..1. A step that gets here
        // clears any earlier Blocked flag.
        state.Clock += dt; state.View = view with { Progress = Math.Clamp(state.Clock / duration, 0f, 1f), Blocked = false };
        if (state.Clock < duration) return;
        // The clock restarts at 0 on every phase change, so any time past the duration is dropped.
        state.Clock = 0;
        if (view.Phase == 1) { state.View = state.View with { Phase = 2, Progress = 0 }; return; }
        if (view.Phase == 2)
        {
            if (view.Kind == CircuitDeviceKind.RocketPad) { state.View = state.View with { Phase = 3, Progress = 0 }; return; }
            // The projectile lands where the phase-2 path ends, so its position is taken from a
            // copy of the view at Progress 1.
            CircuitDeviceView emitted = view with { Phase = 2, Progress = 1 };
            Vector3 position = CircuitDevices.ProjectilePosition(emitted);
            if (view.Kind == CircuitDeviceKind.BombLauncher)
            {
                // Outside the world nothing explodes and no bomb is counted, but the device still
                // moves on to phase 4.
                if (World.InBounds((int)position.X, (int)position.Y, (int)position.Z))
                {
                    // Loads the columns within 4 cells of the impact, clamped to 0..16383, before
                    // any blocks are changed.
                    World.EnsureArea(Math.Max(0, (int)position.X - 4), Math.Max(0, (int)position.Z - 4), Math.Min(16383, (int)position.X + 4), Math.Min(16383, (int)position.Z + 4));
                    // Explode receives the queue and may add more cells to it, which makes a
                    // breadth-first chain starting at the floored impact cell.
                    Queue<long> cells = new(); cells.Enqueue(PackPos((int)MathF.Floor(position.X), (int)MathF.Floor(position.Y), (int)MathF.Floor(position.Z))); int blown = 0;
                    // The post-increment cap on blown limits a chain of explosions to
                    // 8192 cells, however many cells Explode keeps queueing.
                    while (cells.Count > 0 && blown++ < 8192) { UnpackPos(cells.Dequeue(), out int bx, out int by, out int bz); Explode(bx, by, bz, cells); }
                    CircuitDeviceBombsLaunched++;
                }
            }
            else
            {
                // Fanfare: 60 particles in a ring, 6 degrees apart, each with horizontal speed 4.
                // Upward speed is 1 + (i % 7) × 0.6, so 1.0 to 4.6. Colours cycle gold, emerald,
                // diamond.
                for (int i = 0; i < 60; i++)
                {
                    float angle = i * MathF.PI * 2f / 60f;
                    Spawn(position, new Vector3(MathF.Cos(angle) * 4f, 1f + (i % 7 * .6f), MathF.Sin(angle) * 4f), 1.2f, .14f, i % 3 == 0 ? Tile.Gold : i % 3 == 1 ? Tile.Emerald : Tile.Diamond);
                }
                FanfareEvents++;
            }
            state.View = state.View with { Phase = 4, Progress = 0 }; return;
        }
        // Only a rocket pad reaches phase 3, and finishing it counts one completed rocket.
        if (view.Phase == 3) { CircuitDeviceRocketsCompleted++; state.View = state.View with { Phase = 4, Progress = 0 }; return; }
        // Phase 4 ends here and the device returns to idle, ready for the next rising edge.
        state.View = state.View with { Phase = 0, Progress = 0 };
    }

    /// <summary>
    /// A bubble lift only updates Blocked, which is true when the cell 1.05 above its origin is not
    /// water. Every other kind acts only when Cooldown is not positive. This method sets the
    /// cooldown but never lowers it.
    /// </summary>
    void UpdateDeviceWorldEffect(DeviceRuntime state, float dt)
    {
        CircuitDeviceView view = state.View;
        if (view.Kind == CircuitDeviceKind.BubbleLift) { Vector3 water = CircuitDevices.Origin(view) + new Vector3(0f, 1.05f, 0f); state.View = view with { Blocked = World.Get((int)water.X, (int)water.Y, (int)water.Z) != BlockType.Water }; return; }
        if (state.Cooldown > 0) return;
        Vector3 origin = CircuitDevices.Origin(view), forward = CircuitDevices.Forward(view);
        switch (view.Kind)
        {
            case CircuitDeviceKind.WaterPump:
            case CircuitDeviceKind.Drain:
                // Pump and drain scan cells 2 to Span+1 ahead at half height. With Span 3 that is
                // f = 2, 3, 4. The pump fills the first air cell and passes through water. The
                // drain empties the first water cell and passes through air. The scan stops at the
                // world edge, an unloaded cell or any other block. Blocked means nothing changed
                // this cycle.
                state.Cooldown = 1f; bool changed = false;
                for (int f = 2; f <= view.Span + 1; f++) { Vector3 cell = origin + forward * f + new Vector3(0, .5f, 0); int x = (int)MathF.Floor(cell.X), y = (int)MathF.Floor(cell.Y), z = (int)MathF.Floor(cell.Z); if (!World.InBounds(x, y, z) || !World.TryGetKnownBlock(x, y, z, out BlockType b)) break; if (view.Kind == CircuitDeviceKind.WaterPump && b == BlockType.Air) { World.Set(x, y, z, BlockType.Water); changed = true; break; } if (view.Kind == CircuitDeviceKind.Drain && b == BlockType.Water) { World.Set(x, y, z, BlockType.Air); changed = true; break; } if (b != BlockType.Air && b != BlockType.Water) break; }
                state.View = state.View with { Blocked = !changed }; if (changed) { CircuitDeviceWaterChanges++; CircuitDeviceActions++; } break;
            case CircuitDeviceKind.Magnet:
                // The magnet needs the cell one ahead and one up to be air. It then scans f =
                // 2..Span+1 at the device's own Y for the first gold, Koper or Gouderts block and
                // moves it into that cell. A refusal from CanRestoreBuildUndoBlock marks the
                // device Blocked.
                state.Cooldown = 1.5f; Vector3 front = origin + forward + new Vector3(0, 1, 0); int tx = (int)MathF.Floor(front.X), ty = (int)MathF.Floor(front.Y), tz = (int)MathF.Floor(front.Z); if (World.Get(tx, ty, tz) != BlockType.Air) { state.View = view with { Blocked = true }; break; }
                for (int f = 2; f <= view.Span + 1; f++) { Vector3 cell = origin + forward * f; int x = (int)MathF.Floor(cell.X), z = (int)MathF.Floor(cell.Z); BlockType b = World.Get(x, view.Y, z); if (b is BlockType.Gold or BlockType.Koper or BlockType.Gouderts) { if (!CanRestoreBuildUndoBlock(b, BlockType.Air, tx, ty, tz)) { state.View = view with { Blocked = true }; return; } World.Set(x, view.Y, z, BlockType.Air); World.Set(tx, ty, tz, b); CircuitDeviceActions++; break; } if (b != BlockType.Air && b != BlockType.Water) break; }
                break;
            // The alarm always sounds the same 659.25 Hz tone every 2 s and posts a chat message.
            case CircuitDeviceKind.Alarm: state.Cooldown = 2f; LastNoteHz = 659.25f; NoteHits++; CircuitDeviceActions++; LastCraft = "Alarmbel: er is een signaal!"; break;
            // The music box plays DeviceMelody in a loop, one entry every 0.5 s, with Melody
            // counting the notes played.
            case CircuitDeviceKind.MusicBox: state.Cooldown = .5f; LastNoteHz = DeviceMelody[state.Melody++ % DeviceMelody.Length]; NoteHits++; CircuitDeviceActions++; break;
            // 20 confetti particles leave one cell ahead and one up, moving forward at 2–4 with
            // random sideways and upward spread.
            case CircuitDeviceKind.ConfettiCannon: state.Cooldown = 2f; for (int i = 0; i < 20; i++) Spawn(origin + forward + new Vector3(0, 1, 0), forward * (2f + Rnd() * 2f) + new Vector3((Rnd() - .5f) * 3f, 3f + Rnd() * 3f, (Rnd() - .5f) * 3f), 1.4f, .12f, i % 3 == 0 ? Tile.Gold : i % 3 == 1 ? Tile.WoolPink : Tile.WoolRed); CircuitDeviceActions++; break;
        }
    }

    /// <summary>
    /// Rebuilds sounds from device views received over the network. The alarm rings when it becomes
    /// powered or when its Progress drops, meaning a new cycle began. The music box splits Progress
    /// into eight steps: 0.30 gives step 2, and 1.0 gives min(7, 8) = 7. DeviceMelody therefore
    /// needs at least 8 entries.
    /// </summary>
    void PlayNetworkDeviceNote(CircuitDeviceView before, CircuitDeviceView after)
    {
        if (!after.Powered || before == after) return;
        if (after.Kind == CircuitDeviceKind.Alarm && (!before.Powered || after.Progress < before.Progress)) { LastNoteHz = 659.25f; NoteHits++; }
        else if (after.Kind == CircuitDeviceKind.MusicBox)
        {
            int previous = (int)(before.Progress * 8f), current = Math.Min(7, (int)(after.Progress * 8f));
            if (!before.Powered || current != previous) { LastNoteHz = DeviceMelody[current]; NoteHits++; }
        }
    }

    bool DeviceMenuIsAt(CircuitDeviceView view) => CircuitSettingsOpen
        && view.X == CircuitSettingsX && view.Y == CircuitSettingsY && view.Z == CircuitSettingsZ;

    /// <summary>
    /// Redraws only when the open menu shows this device and a visible field changed. Progress is
    /// compared in whole percent, so 0.123 to 0.127, both 12, causes no redraw.
    /// </summary>
    void MarkDeviceMenuChange(CircuitDeviceView before, CircuitDeviceView after)
    {
        if (!DeviceMenuIsAt(after) || (before.Powered == after.Powered && before.Blocked == after.Blocked
            && before.Phase == after.Phase && (int)(before.Progress * 100f) == (int)(after.Progress * 100f))) return;
        CircuitSettingsDirty = true;
    }

    /// <summary>
    /// Runs for local slots 1 to LocalPlayers, clamped to 1..4. Flying and sitting players are
    /// skipped. Each player's offset is rotated by (4 - Rotation) &amp; 3 quarter turns into the
    /// device's own frame, where forward is +Z. Rotation 1 becomes 3.
    /// </summary>
    void ApplyCircuitDeviceToLocalPlayers(CircuitDeviceView view, float dt)
    {
        // A zero or negative dt does nothing, and a blocked bubble lift pushes nobody.
        if (dt <= 0 || (view.Blocked && view.Kind == CircuitDeviceKind.BubbleLift)) return;
        Vector3 origin = CircuitDevices.Origin(view), forward = CircuitDevices.Forward(view);
        long owner = PackPos(view.X, view.Y, view.Z);
        for (int slot = 1; slot <= Math.Clamp(LocalPlayers, 1, 4); slot++)
        {
            Player player = PlayerByIndex(slot);
            if (player.Flying || player.Sitting) continue;
            Vector3 local = CircuitDevices.Rotate(player.Position - origin, 4 - view.Rotation & 3);
            // Cooldowns are keyed by device position and slot, so each player's springboard or
            // teleport wait is separate.
            var cooldownKey = (owner, slot);
            bool aboveDevice = player.OnGround && SupportedByDevice(view, player.Position);
            // A conveyor moves a grounded player 3.5 units per second along forward. The whole
            // step is dropped if the route is not clear.
            if (view.Kind == CircuitDeviceKind.Conveyor && aboveDevice) MoveDevicePlayer(player, forward * 3.5f * dt, owner);
            else if (view.Kind == CircuitDeviceKind.Springboard && aboveDevice && !_devicePlayerCooldowns.ContainsKey(cooldownKey)) { player.Velocity.Y = MathF.Max(player.Velocity.Y, 18f); player.OnGround = false; _devicePlayerCooldowns[cooldownKey] = .5f; }
            else if (view.Kind == CircuitDeviceKind.Fan && MathF.Abs(local.X) < .58f && MathF.Abs(local.Z) < .58f && local.Y >= .248f && local.Y <= view.Span + 1f) { if (DeviceAirColumnClear(view, player.Position, false)) player.Velocity.Y = MathF.Max(player.Velocity.Y, 8.5f); }
            else if (view.Kind == CircuitDeviceKind.BubbleLift && player.Swimming && MathF.Abs(local.X) < .58f && MathF.Abs(local.Z) < .58f && local.Y >= 0 && local.Y <= view.Span + 1f) { if (DeviceAirColumnClear(view, player.Position, true)) player.Velocity.Y = MathF.Max(player.Velocity.Y, 9f); }
            else if (view.Kind == CircuitDeviceKind.WindTunnel && MathF.Abs(local.X) < .58f && local.Z > .6f && local.Z < view.Span + 1.5f && local.Y >= .35f && local.Y < 2.5f) { Vector3 airStart = origin + forward * .65f + new Vector3(0f, 1f, 0f), playerSample = player.Position + new Vector3(0f, .15f, 0f); if (DeviceLineClear(airStart, playerSample, owner)) MoveDevicePlayer(player, forward * (4f * dt), owner); }
            else if (view.Kind == CircuitDeviceKind.Teleporter && aboveDevice && !_devicePlayerCooldowns.ContainsKey(cooldownKey))
            {
                // The destination is the nearest other teleporter that is powered and not blocked,
                // by squared distance. If two are equally near, the first one found is kept.
                CircuitDeviceView? destination = null; float best = float.PositiveInfinity;
                foreach (CircuitDeviceView other in _deviceViews) if (other.Kind == CircuitDeviceKind.Teleporter && other.Powered && !other.Blocked && PackPos(other.X, other.Y, other.Z) != owner) { float d = Vector3.DistanceSquared(origin, CircuitDevices.Origin(other)); if (d < best) { best = d; destination = other; } }
                if (destination is { } target)
                {
                    Vector3 arrival = CircuitDevices.Origin(target) + new Vector3(0, .205f, 0);
                    World.EnsureArea(Math.Max(0, target.X - 2), Math.Max(0, target.Z - 2), Math.Min(16383, target.X + 2), Math.Min(16383, target.Z + 2));
                    // The arrival point must fit the player's body. The 3 s cooldown is set on
                    // both pads so the player does not bounce straight back.
                    if (DeviceBodyClear(arrival, player.BodyHeight, PackPos(target.X, target.Y, target.Z))) { player.Position = arrival; player.Velocity = Vector3.Zero; player.OnGround = true; _devicePlayerCooldowns[cooldownKey] = 3f; _devicePlayerCooldowns[(PackPos(target.X, target.Y, target.Z), slot)] = 3f; SyncCameraAfterBuildRescue(slot); LastCraft = "Teleport: aangekomen bij de andere plaat!"; }
                }
            }
        }
    }

    /// <summary>
    /// The move is all or nothing: a blocked route leaves the player exactly where they were.
    /// </summary>
    void MoveDevicePlayer(Player player, Vector3 delta, long key)
    {
        Vector3 target = player.Position + delta;
        if (DeviceCarryRouteClear(player.Position, target, player.BodyHeight, key)) player.Position = target;
    }

    /// <summary>
    /// Checks the device's own x,z column from one above the device up to, but not including, the
    /// player's floored Y. Water counts as open only for a bubble lift.
    /// </summary>
    bool DeviceAirColumnClear(CircuitDeviceView view, Vector3 player, bool water)
    {
        int x = view.X, z = view.Z;
        for (int y = view.Y + 1; y < MathF.Floor(player.Y); y++) { BlockType block = World.Get(x, y, z); if (block != BlockType.Air && (!water || block != BlockType.Water)) return false; }
        return true;
    }

    /// <summary>
    /// Samples every 0.25 units, leaving out both end points. Points 0.25 or less apart have no
    /// samples and are always clear. Each sample tests the block and a 0.04-wide box against
    /// devices.
    /// </summary>
    bool DeviceLineClear(Vector3 start, Vector3 end, long key)
    {
        int steps = Math.Max(1, (int)MathF.Ceiling(Vector3.Distance(start, end) / .25f));
        for (int step = 1; step < steps; step++) { Vector3 p = Vector3.Lerp(start, end, step / (float)steps); if (World.IsSolid((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y), (int)MathF.Floor(p.Z)) || World.IntersectsCircuitDevices(p - new Vector3(.02f), p + new Vector3(.02f), key)) return false; }
        return true;
    }

    public int PendingCircuitSettingCount => _pendingCircuitSettingChanges.Count;

    public void ClearPendingCircuitSettingsAt(int x, int y, int z)
    {
        // Drops queued outgoing requests for this one cell.
        _pendingCircuitSettingChanges.RemoveAll(request =>
            request.X == x && request.Y == y && request.Z == z);
    }

    public void ClearNetworkCircuitState()
    {
        // Clears both the client's unsent requests and the host's last-seen sequence for each
        // peer.
        _pendingCircuitSettingChanges.Clear(); _lastPeerCircuitSequence.Clear();
    }

    public void ForgetInactiveCircuitPeers(IReadOnlyList<(int Id, string Name, NetInput Input)>? peers)
    {
        // Removes sequence records for peers not in the list. A null list clears every record.
        if (_lastPeerCircuitSequence.Count == 0) return;
        HashSet<int> active = new();
        if (peers is not null) foreach ((int id, _, _) in peers) active.Add(id);
        List<int> stale = new();
        foreach (int id in _lastPeerCircuitSequence.Keys) if (!active.Contains(id)) stale.Add(id);
        foreach (int id in stale) _lastPeerCircuitSequence.Remove(id);
    }

    /// <summary>
    /// Client only. A new change replaces any queued one for the same cell, so only the latest is
    /// sent. At 1024 queued requests the change is refused with a message. Once the sequence
    /// reaches int.MaxValue, further changes are silently ignored.
    /// </summary>
    public void QueueCircuitSettingChange(int x, int y, int z, int setting)
    {
        if (!LanClientActive || !World.InBounds(x, y, z)) return;
        BlockType block = World.Get(x, y, z);
        if (!CircuitSettingPolicy.IsValid(block, setting)) return;
        _pendingCircuitSettingChanges.RemoveAll(request => request.X == x && request.Y == y && request.Z == z);
        if (_pendingCircuitSettingChanges.Count >= 1024)
        {
            LastCraft = "Instelling nog niet verstuurd. Wacht op de verbinding en probeer opnieuw.";
            return;
        }
        if (_nextCircuitSettingSequence == int.MaxValue) return;
        _pendingCircuitSettingChanges.Add(new NetCircuitSettingRequest(++_nextCircuitSettingSequence, x, y, z, block, setting));
    }

    public void PopulateCircuitInput(ref NetInput input)
    {
        // Sends at most the 64 oldest requests as a copied range, or null when the queue is empty.
        // Requests stay queued and are sent again with each input until AcknowledgeCircuitInput
        // removes them.
        input.CircuitSettingRequests = _pendingCircuitSettingChanges.Count == 0 ? null : _pendingCircuitSettingChanges.GetRange(0, Math.Min(_pendingCircuitSettingChanges.Count, 64));
    }

    public void AcknowledgeCircuitInput(NetInput input)
    {
        // Matching is by sequence number, so a newer request that replaced a sent one for the same
        // cell stays queued.
        if (input.CircuitSettingRequests is null) return;
        foreach (NetCircuitSettingRequest sent in input.CircuitSettingRequests)
            _pendingCircuitSettingChanges.RemoveAll(pending => pending.Sequence == sent.Sequence);
    }

    public int ApplyNetworkCircuitSettings(NetInput input, Vector3 actor, int peerSlot = 0)
    {
        // The whole input is ignored unless this is the host, the world matches, there are at most
        // 1024 requests, peerSlot is in 0..256 and the actor position is finite.
        if (!LanHostActive || !input.MatchesWorld(World) || input.CircuitSettingRequests is null || input.CircuitSettingRequests.Count > 1024
            || peerSlot is < 0 or > 256 || !float.IsFinite(actor.X) || !float.IsFinite(actor.Y) || !float.IsFinite(actor.Z)) return 0;
        int changed = 0;
        // A peer seen for the first time starts from 0, so its sequences must begin at 1 or
        // higher.
        _lastPeerCircuitSequence.TryGetValue(peerSlot, out int previous);
        foreach (NetCircuitSettingRequest request in input.CircuitSettingRequests)
        {
            // previous moves forward even when the request is later rejected, so a rejected
            // sequence is never replayed. With previous 5 and requests 4, 6, 7: 4 is skipped, 6
            // and 7 are processed and 7 is stored.
            if (request.Sequence <= previous) continue;
            previous = request.Sequence;
            if (!World.InBounds(request.X, request.Y, request.Z) || !CircuitSettingPolicy.IsValid(request.Block, request.Setting)
                || !CircuitRequestActorNearby(input, actor, new Vector3(request.X + .5f, request.Y + .5f, request.Z + .5f))
                || !World.TryGetKnownBlock(request.X, request.Y, request.Z, out BlockType currentBlock)
                || !CircuitSettingPolicy.IsSameMachine(request.Block, currentBlock) || !CircuitSettingPolicy.IsValid(currentBlock, request.Setting)) continue;
            long key = PackPos(request.X, request.Y, request.Z);
            // A device setting must decode and configure the device, or it is not stored.
            if (currentBlock == BlockType.CircuitDevice && !(CircuitDevices.Decode(request.Setting, out CircuitDeviceKind deviceKind, out int direction, out int span)
                && TryConfigureCircuitDevice(request.X, request.Y, request.Z, deviceKind, direction, span, out _))) continue;
            // A delay block's timer is reset only when its value actually changed, not when the
            // same value is sent again.
            bool machineChanged = !MachineSettings.TryGetValue(key, out int old) || old != request.Setting;
            MachineSettings[key] = request.Setting;
            if (machineChanged && currentBlock == BlockType.Vertrager) ResetCircuitDelay(request.X, request.Y, request.Z);
            CircuitSettingsDirty = true; changed++;
        }
        _lastPeerCircuitSequence[peerSlot] = previous;
        // The circuit is refreshed once after the whole batch, not once per request.
        if (changed > 0) RequestCircuitRefresh();
        return changed;
    }

    bool CircuitRequestActorNearby(NetInput input, Vector3 primary, Vector3 machine)
    {
        // Feet count as near when they are finite, their x,z is inside the world, Y is in
        // -32..Height+256 and they are within 8 units of the machine centre (squared distance 64).
        bool Nearby(Vector3 feet) => float.IsFinite(feet.X) && float.IsFinite(feet.Y) && float.IsFinite(feet.Z)
            && World.InBounds((int)MathF.Floor(feet.X), 0, (int)MathF.Floor(feet.Z))
            && feet.Y >= -32f && feet.Y <= World.Height + 256 && Vector3.DistanceSquared(feet, machine) <= 8f * 8f;
        if (Nearby(primary)) return true;
        // Failing the primary actor, up to three helpers may vouch. Each must use slot 2, 3 or 4
        // and no slot may appear twice, checked with a bitmask. Any bad entry rejects the request.
        if (input.LocalFigureFinders is null || input.LocalFigureFinders.Count > 3) return false;
        int seen = 0;
        bool ok = false;
        foreach (NetFigureFinder helper in input.LocalFigureFinders)
        {
            if (helper.LocalSlot is < 2 or > 4 || (seen & (1 << helper.LocalSlot)) != 0) return false;
            seen |= 1 << helper.LocalSlot;
            ok |= Nearby(helper.Pos);
        }
        return ok;
    }

    public void PopulateCircuitSnapshot(NetSnapshot snapshot)
    {
        // Each list is cleared and refilled. Only settings still valid for the block now at their
        // cell are sent, and hitting 32768 entries in any list throws.
        if (snapshot is null) return;
        snapshot.CircuitSettings.Clear();
        foreach (KeyValuePair<long, int> setting in MachineSettings)
        {
            UnpackPos(setting.Key, out int x, out int y, out int z);
            if (World.InBounds(x, y, z) && World.TryGetKnownBlock(x, y, z, out BlockType block) && CircuitSettingPolicy.IsValid(block, setting.Value))
            {
                if (snapshot.CircuitSettings.Count == 32768) throw new InvalidOperationException("Too many circuit settings to synchronize.");
                snapshot.CircuitSettings.Add(new NetCircuitSetting(x, y, z, block, setting.Value));
            }
        }
        snapshot.HasCircuitSettings = true;
        snapshot.CircuitConveyors.Clear();
        foreach (NetCircuitConveyor conveyor in CaptureCircuitConveyors())
        {
            if (snapshot.CircuitConveyors.Count == 32768) throw new InvalidOperationException("Too many conveyors to synchronize.");
            snapshot.CircuitConveyors.Add(conveyor);
        }
        // Device views are brought up to date with a zero-length step before they are captured.
        UpdateCircuitDevices(0f);
        snapshot.CircuitDevices.Clear();
        foreach (CircuitDeviceView device in CaptureCircuitDevices())
        {
            if (snapshot.CircuitDevices.Count == 32768) throw new InvalidOperationException("Too many devices to synchronize.");
            snapshot.CircuitDevices.Add(device);
        }
    }

    public bool ApplyNetworkCircuitSnapshot(NetSnapshot snapshot)
    {
        // All three lists are validated before anything is applied, and a duplicate position or
        // out-of-range entry rejects the whole snapshot.
        if (snapshot is null || !snapshot.HasCircuitSettings || !snapshot.MatchesWorld(World)
            || snapshot.CircuitSettings.Count > 32768) return false;
        Dictionary<long, int> next = new();
        foreach (NetCircuitSetting setting in snapshot.CircuitSettings)
            if (!World.InBounds(setting.X, setting.Y, setting.Z) || !CircuitSettingPolicy.IsValid(setting.Block, setting.Setting)
                || !next.TryAdd(PackPos(setting.X, setting.Y, setting.Z), setting.Setting)) return false;
        if (snapshot.CircuitConveyors.Count > 32768 || snapshot.CircuitDevices.Count > 2048) return false;
        HashSet<long> deviceKeys = new();
        foreach (NetCircuitConveyor conveyor in snapshot.CircuitConveyors)
            if (!World.InBounds(conveyor.X, conveyor.Y, conveyor.Z) || !deviceKeys.Add(PackPos(conveyor.X, conveyor.Y, conveyor.Z))) return false;
        // The key set is cleared between lists, so a conveyor and a device may share a position.
        deviceKeys.Clear();
        foreach (CircuitDeviceView device in snapshot.CircuitDevices)
        {
            if (!CircuitDevices.ValidView(device) || !deviceKeys.Add(PackPos(device.X, device.Y, device.Z))) return false;
            CircuitDeviceBox box = CircuitDevices.Envelope(device);
            // A device's envelope must lie inside the world. Max equal to the world size is
            // allowed, as an exclusive edge.
            if (box.Min.X < 0 || box.Min.Y < 0 || box.Min.Z < 0 || box.Max.X > World.SizeX || box.Max.Y > World.Height || box.Max.Z > World.SizeZ) return false;
        }
        if (!ApplyNetworkCircuitConveyors(snapshot.CircuitConveyors)) return false;
        if (!ApplyNetworkCircuitDevices(snapshot.CircuitDevices)) return false;
        // Settings are replaced only after conveyors and devices apply, and only when their
        // content differs. This avoids needless menu redraws.
        bool changed = next.Count != MachineSettings.Count;
        if (!changed) foreach (KeyValuePair<long, int> setting in next) if (!MachineSettings.TryGetValue(setting.Key, out int current) || current != setting.Value) { changed = true; break; }
        if (!changed) return true;
        MachineSettings.Clear(); foreach (KeyValuePair<long, int> setting in next) MachineSettings.Add(setting.Key, setting.Value);
        CircuitSettingsDirty = true; return true;
    }

    public int CircuitVisitedCells { get; private set; }

    public void RequestCircuitRefresh()
    {
        // Only a host or single-player game runs the engine. Zeroing the scan timer and stepping
        // with dt 0 makes the change take effect at once.
        if (LanClientActive || World is null) return;
        _circuitScanTimer = 0f; UpdateCircuitEngine(0f);
    }

    public void ResetCircuitRuntime()
    {
        ResetCircuitDevices();
        _buttonTimers.Clear(); _expiredButtons.Clear(); _buttonScanKeys.Clear(); _delayTimers.Clear();
        _machineCooldown.Clear(); _machineTickKeys.Clear(); _signalBlocks.Clear(); _machineBlocks.Clear();
        _circuitScanTimer = 0f; _circuitCells.Clear(); _circuitFrontier.Clear(); _circuitEmitters.Clear();
        _poweredCircuitCells.Clear(); _controlledCircuitCells.Clear(); _lastControlledLights.Clear(); _currentControlledLights.Clear();
        _triggeredDelays.Clear(); _circuitVisitors.Clear(); _circuitNeighbors.Clear();
        _receivedCircuitConveyors.Clear(); _incomingCircuitConveyors.Clear();
        // Bin lists are emptied and returned to the pool for reuse. A revision of -1 marks that no
        // snapshot has been built yet.
        foreach (List<int> bin in _circuitBins.Values) { bin.Clear(); _circuitBinPool.Add(bin); }
        _circuitBins.Clear(); _circuitSnapshotRevision = -1;
        _circuitSettingsFingerprint = 0;
        _circuitPulseClock = 0f; _circuitPulseOn = false; CircuitVisitedCells = 0;
    }

    /// <summary>
    /// Groups cells into 16×16 columns: x&gt;&gt;4 goes in the high 32 bits and z&gt;&gt;4,
    /// zero-extended through uint, in the low. For x=37, z=-5 that is 2 and -1, giving
    /// (2&lt;&lt;32) ^ 0xFFFFFFFF. The arithmetic shift rounds negatives down.
    /// </summary>
    static long CircuitBinKey(int x, int z) => ((long)(x >> 4) << 32) ^ (uint)(z >> 4);

    internal (bool Controlled, bool Powered) CircuitSignalAt(int x, int y, int z)
    {
        long key = PackPos(x, y, z);
        // Reports whether the cell is in the controlled set and whether it is in the powered set,
        // each tested on its own.
        return (_controlledCircuitCells.Contains(key), _poweredCircuitCells.Contains(key));
    }

    /// <summary>
    /// The settings menu is marked for a redraw only when the block actually changed and the menu
    /// is open at that cell.
    /// </summary>
    void SetCircuitState(int x, int y, int z, BlockType block) { if (World.SetKnownCircuitBlock(x, y, z, block) && CircuitSettingsOpen && x == CircuitSettingsX && y == CircuitSettingsY && z == CircuitSettingsZ) CircuitSettingsDirty = true; }
}
