/*
 * Moves fruit items across conveyor and machine devices, between storage blocks, bakeries and a
 * train cart, and also starts figure actions either locally or through a LAN host. On each device
 * update, the fruit drops that sit in the device's rotated footprint are gathered into
 * _factoryFruitIds. Each one is stepped toward a local target, and the move is kept only if
 * FactoryRouteClear finds the swept box free; a fruit that reaches a storage output is turned into
 * an inventory count. _factoryMovedFruit records the fruit already moved, so no second device
 * pushes the same fruit again while it is still listed there. Figure actions are validated by
 * FigureActionUnavailableReason; a LAN client keeps one sequenced pending request until the host
 * answers or it expires.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Reports whether the fruit rests on the surface of a conveyor or a factory device, within a
    /// vertical tolerance of 0.1. Collectors use this to skip fruit that already sits on the line.
    /// </summary>
    private bool FactoryFruitSupported(FruitState fruit)
    {
        // Adding this size value to the 0.3 surface offset gives the height of the fruit's centre
        // when it rests on a device.
        float half = FruitLogistics.FullScale(fruit.Item);
        foreach (CircuitDeviceView view in _deviceViews)
        {
            if (view.Kind != CircuitDeviceKind.Conveyor && !CircuitDevices.IsFactory(view.Kind)) continue;
            // Subtracting the origin and rotating by (4 - Rotation) & 3 quarter turns undoes the
            // device's rotation, so all bounds below are in the device frame. For example,
            // Rotation 1 rotates by 3 quarter turns.
            Vector3 local = CircuitDevices.Rotate(fruit.Pos - CircuitDevices.Origin(view), (4 - view.Rotation) & 3);
            if (view.Kind == CircuitDeviceKind.Conveyor)
            {
                // A belt accepts fruit from 1.05 before its start to 1.05 past its Span length,
                // and only at the belt's resting height.
                if (MathF.Abs(local.X) <= .8f && local.Z >= -1.05f && local.Z <= view.Span + 1.05f &&
                    MathF.Abs(local.Y - (.3f + half)) <= .1f) return true;
                continue;
            }
            if (view.Kind == CircuitDeviceKind.FruitLift)
            {
                // A lift supports fruit at any height from its base resting level up to Span above
                // it, with 0.1 slack at each end.
                if (MathF.Abs(local.X) <= .65f && local.Z >= -2.1f && local.Z <= 2.1f &&
                    local.Y >= 0.3f + half - .1f &&
                    local.Y <= view.Span + 0.3f + half + .1f) return true;
                continue;
            }
            // Because && binds tighter than ||, this reads as: the central footprint, or else a
            // sorter carrying item 21 over its side arm along +X. In both cases the height must
            // match the resting level.
            if (MathF.Abs(local.X) <= .65f && local.Z >= -2.1f && local.Z <= 2.1f ||
                view.Kind == CircuitDeviceKind.FruitSorter && fruit.Item == 21 &&
                local.X >= 0f && local.X <= 2.1f && MathF.Abs(local.Z) <= .65f)
                if (MathF.Abs(local.Y - (0.3f + half)) <= .1f) return true;
        }
        return false;
    }

    /// <summary>
    /// Called for a falling fruit moving from oldY to nextY in one step. It snaps the fruit onto
    /// the highest device surface crossed in that step, and leaves the fruit unchanged when no
    /// surface is crossed.
    /// </summary>
    private bool TryLandFactoryFruit(FruitState fruit, float oldY, float nextY)
    {
        float half = FruitLogistics.FullScale(fruit.Item);
        float best = float.NegativeInfinity;
        foreach (CircuitDeviceView view in _deviceViews)
        {
            if (view.Kind != CircuitDeviceKind.Conveyor && !CircuitDevices.IsFactory(view.Kind)) continue;
            Vector3 local = CircuitDevices.Rotate(fruit.Pos - CircuitDevices.Origin(view), (4 - view.Rotation) & 3);
            // The landing footprints are narrower in Z than the support footprints in
            // FactoryFruitSupported.
            bool inside = view.Kind == CircuitDeviceKind.Conveyor
                ? MathF.Abs(local.X) <= .8f && local.Z >= -.94f && local.Z <= view.Span + .94f
                : MathF.Abs(local.X) <= .8f && MathF.Abs(local.Z) <= 1.4f;
            if (!inside) continue;
            float top = view.Y + 0.3f + half;
            // A surface counts when it lies between the old height (plus 0.05 slack) and the new
            // height. For example, with oldY 5.2, nextY 4.9 and top 5.0, the fruit lands at 5.0;
            // with top 4.8, it is skipped.
            if (top <= oldY + .05f && top >= nextY) best = MathF.Max(best, top);
            if (view.Kind != CircuitDeviceKind.FruitLift) continue;
            // A lift also offers its upper platform, Span higher, as a second landing surface.
            top = view.Y + view.Span + 0.3f + half;
            if (top <= oldY + .05f && top >= nextY) best = MathF.Max(best, top);
        }
        // best stays at negative infinity when no surface qualified, which is not finite.
        if (!float.IsFinite(best)) return false;
        fruit.Pos.Y = best;
        fruit.Velocity = 0;
        fruit.Falling = false;
        fruit.Grounded = true;
        return true;
    }

    /// <summary>
    /// Resolves the block cell containing endpoint. It succeeds only for a known in-bounds Kist,
    /// Kast or FruitBakkerij block, and returns that cell's inventory and, for FruitBakkerij, its
    /// bakery state.
    /// </summary>
    private bool FactoryStorage(Vector3 endpoint, out Dictionary<int, int>? storage, out FruitBakeryState? bakery)
    {
        storage = null; bakery = null;
        int x = (int)MathF.Floor(endpoint.X), y = (int)MathF.Floor(endpoint.Y), z = (int)MathF.Floor(endpoint.Z);
        if (!World.InBounds(x, y, z) || !World.TryGetKnownBlock(x, y, z, out BlockType block) ||
            block is not (BlockType.Kist or BlockType.Kast or BlockType.FruitBakkerij)) return false;
        long key = PackPos(x, y, z);
        // The inventory is created on first use, so even a read-only check adds an empty entry to
        // ChestInventories.
        if (!ChestInventories.TryGetValue(key, out storage)) ChestInventories[key] = storage = new Dictionary<int, int>();
        // A bakery with no state yet is registered and then looked up again. bakery can still be
        // null if registration adds no entry; the method returns true in that case too.
        if (block == BlockType.FruitBakkerij && !_fruitBakeries.TryGetValue(key, out bakery))
        {
            RegisterFruitSite(x, y, z);
            _fruitBakeries.TryGetValue(key, out bakery);
        }
        return true;
    }

    /// <summary>
    /// There is room when the item is absent, or when its count is at least 0 and below MaxStack.
    /// Counts that are negative, or at or above MaxStack, block any further inserts.
    /// </summary>
    private static bool FactoryHasRoom(Dictionary<int, int> storage, int item) =>
        !storage.TryGetValue(item, out int existing) || existing is >= 0 and < MaxStack;
    /// <summary>
    /// Sweeps a box of half-width FullScale*0.8 from from to to in samples about 0.12 apart. It
    /// fails on world bounds, on unknown or solid blocks, on other circuit devices, and, unless
    /// liftingIntoMachine is set, on this device's own solid boxes. When receivingStorage is set,
    /// the storage cell at the output is exempt.
    /// </summary>
    private bool FactoryRouteClear(CircuitDeviceView view, Vector3 from, Vector3 to, int item,
        bool receivingStorage = false, bool liftingIntoMachine = false)
    {
        float halfWidth = FruitLogistics.FullScale(item) * .8f;
        Vector3 outputPosition = CircuitDevices.FactoryOutput(view, item);
        long deviceKey = PackPos(view.X, view.Y, view.Z);
        long inputKey = PackPos(
            (int)MathF.Floor(outputPosition.X),
            (int)MathF.Floor(outputPosition.Y),
            (int)MathF.Floor(outputPosition.Z));
        // The sample count is at least one. For a 0.3 move, ceil(2.5) gives 3 samples, at 1/3, 2/3
        // and 1 of the way. The starting point itself is never tested, and when from equals to
        // only that point is tested.
        int steps = Math.Max(1, (int)MathF.Ceiling(Vector3.Distance(from, to) / .12f));
        for (int step = 1; step <= steps; step++)
        {
            Vector3 center = Vector3.Lerp(from, to, step / (float)steps);
            Vector3 min = center - new Vector3(halfWidth), max = center + new Vector3(halfWidth);
            if (min.X < 0 || min.Y < 0 || min.Z < 0 || max.X >= 16384f ||
                max.Y >= World.Height || max.Z >= 16384f) return false;
            for (int x = (int)MathF.Floor(min.X); x <= MathF.Floor(max.X); x++)
            for (int y = (int)MathF.Floor(min.Y); y <= MathF.Floor(max.Y); y++)
            for (int z = (int)MathF.Floor(min.Z); z <= MathF.Floor(max.Z); z++)
            {
                long key = PackPos(x, y, z);
                // The device's own cell is always exempt. The output storage block is exempt only
                // when the fruit is meant to enter it.
                if (key == deviceKey || receivingStorage && key == inputKey) continue;
                // A block that is not loaded counts as blocking, the same as a solid one.
                if (!World.TryGetKnownBlock(x, y, z, out BlockType block) ||
                    BlockRegistry.IsSolid(block)) return false;
            }
            if (World.IntersectsCircuitDevices(min, max, deviceKey)) return false;
            if (liftingIntoMachine) continue;
            // liftingIntoMachine skips this check, so fruit rising from below can pass through the
            // device's own solid parts.
            foreach (CircuitDeviceBox box in CircuitDevices.Geometry(view))
                if (box.Solid && World.DeviceBoxesOverlap(min, max, box.Min, box.Max)) return false;
        }
        return true;
    }

    /// <summary>
    /// The output is available when it is a storage block with room for item. Otherwise it is
    /// available only if storage is not required and a fruit-sized box resting at the output point
    /// is clear.
    /// </summary>
    private bool FactoryOutputAvailable(CircuitDeviceView view, int item, bool requireStorage = false)
    {
        Vector3 output = CircuitDevices.FactoryOutput(view, item);
        if (FactoryStorage(output, out var storage, out _)) return FactoryHasRoom(storage!, item);
        if (requireStorage) return false;
        Vector3 ground = output + new Vector3(0, FruitLogistics.FullScale(item), 0);
        return FactoryRouteClear(view, ground, ground, item);
    }
    /// <summary>
    /// Starts an idle bakery once its chest holds at least 3 fruit. It takes up to 3 units in item
    /// order 20 to 23 into Ingredients; for example, a chest with {20:1, 22:5} gives [1,0,2,0].
    /// </summary>
    private void FactoryAutoBake(FruitBakeryState? bakery)
    {
        if (bakery is null || bakery.Running) return;
        Dictionary<int, int> storage = FruitBakeryChest(bakery);
        if (FruitTotal(storage) < 3) return;
        // Clearing first removes counts left over from an earlier batch.
        Array.Clear(bakery.Ingredients);
        int need = 3;
        for (int item = 20; item <= 23; item++)
        {
            // Counts are clamped to 0..MaxStack. A negative count contributes nothing, which can
            // leave need above zero.
            int available = storage.TryGetValue(item, out int count)
                ? Math.Clamp(count, 0, MaxStack) : 0;
            int moved = Math.Min(need, available);
            bakery.Ingredients[item - 20] = moved;
            need -= moved;
        }
        // If 3 units could not be gathered, the partial selection is wiped and the bakery stays
        // idle.
        if (need != 0) { Array.Clear(bakery.Ingredients); return; }
        bakery.Elapsed = 0;
        bakery.Running = true;
        bakery.Blocked = false;
        ChestDirty = true;
    }
    /// <summary>
    /// Converts a fruit drop at the device's output into one inventory unit. It fails without side
    /// effects when the output is not storage or has no room.
    /// </summary>
    private bool FactoryDeposit(FruitState fruit, CircuitDeviceView view)
    {
        if (!FactoryStorage(CircuitDevices.FactoryOutput(view, fruit.Item), out var storage,
                out var bakery) || !FactoryHasRoom(storage!, fruit.Item)) return false;
        storage![fruit.Item] = storage.TryGetValue(fruit.Item, out int count) ? count + 1 : 1;
        // Callers loop over the _factoryFruitIds snapshot, not _fruitDrops, so removing the drop
        // here does not disturb their enumeration.
        _fruitDrops.Remove(fruit.Id);
        ChestDirty = true;
        CircuitDeviceActions++;
        // A deposit into a bakery chest may complete the 3 fruit needed to start baking.
        FactoryAutoBake(bakery);
        return true;
    }
    /// <summary>
    /// Replaces the device view with a copy whose Phase is 0 when unpowered, 4 when blocked, 1 when
    /// something moved, and 2 when powered but idle.
    /// </summary>
    private void FactoryMarkWorking(DeviceRuntime state, bool moved, bool blocked, float dt)
    {
        CircuitDeviceView view = state.View;
        state.View = view with
        {
            Blocked = blocked,
            Phase = !view.Powered ? 0 : blocked ? 4 : moved ? 1 : 2,
            Progress = view.Powered && !blocked
                ? (view.Progress + dt * .25f) % 1 : view.Progress,
        };
    }
    /// <summary>
    /// Pushes grounded fruit along a powered belt in loaded terrain. It marks the belt blocked if
    /// any fruit's path is obstructed, and moved if any fruit advanced.
    /// </summary>
    private void UpdateFactoryConveyor(DeviceRuntime state, bool loaded, float dt)
    {
        CircuitDeviceView view = state.View;
        bool moved = false, blocked = false;
        if (view.Powered && loaded)
        {
            // Candidates are gathered into a list first, and positions are changed only in the
            // second loop.
            _factoryFruitIds.Clear();
            foreach (FruitState fruit in _fruitDrops.Values)
            {
                // Fruit already pushed by another device are left alone.
                if (!fruit.Grounded || _factoryMovedFruit.Contains(fruit.Id)) continue;
                Vector3 local = CircuitDevices.Rotate(
                    fruit.Pos - CircuitDevices.Origin(view), (4 - view.Rotation) & 3);
                // The belt picks up fruit from 1.02 before its start to just short of Span+1, with
                // a looser 0.4 height tolerance than the support test.
                if (MathF.Abs(local.X) <= 0.8f &&
                    local.Z >= -1.02f &&
                    local.Z < view.Span + 1 - .01f &&
                    MathF.Abs(local.Y - (0.3f + FruitLogistics.FullScale(fruit.Item))) <= .4f)
                    _factoryFruitIds.Add(fruit.Id);
            }
            foreach (int id in _factoryFruitIds)
            {
                FruitState fruit = _fruitDrops[id];
                Vector3 local = CircuitDevices.Rotate(
                    fruit.Pos - CircuitDevices.Origin(view), (4 - view.Rotation) & 3);
                // Speed is 1.8 units per second along local Z, capped at the belt end Span+1. At
                // dt 0.05, that is 0.09 per update.
                local.Z = MathF.Min(view.Span + 1, local.Z + 1.8f * dt);
                // The fruit is snapped to the belt's resting height as it moves.
                local.Y = 0.3f + FruitLogistics.FullScale(fruit.Item);
                Vector3 destination = CircuitDevices.Origin(view) + CircuitDevices.Rotate(local, view.Rotation);
                // A fruit more than 0.1 below the belt surface is being raised onto it, so the
                // route check ignores the belt's own geometry.
                bool lift = fruit.Pos.Y < view.Y + 0.3f + FruitLogistics.FullScale(fruit.Item) - .1f;
                if (!FactoryRouteClear(view, fruit.Pos, destination, fruit.Item, false, lift)) blocked = true;
                else { fruit.Pos = destination; fruit.Velocity = 0; _factoryMovedFruit.Add(id); moved = true; }
            }
        }
        FactoryMarkWorking(state, moved, blocked, dt);
    }
    /// <summary>
    /// Runs one update of a non-belt factory device: it moves fruit in its footprint toward its
    /// output, deposits fruit into output storage, and lets feeders and collectors pull in new
    /// fruit.
    /// </summary>
    private void UpdateFactoryDevice(DeviceRuntime state, bool loaded, float dt)
    {
        CircuitDeviceView view = state.View;
        bool moved = false, blocked = false;
        if (!view.Powered || !loaded) { FactoryMarkWorking(state, false, false, dt); return; }
        // Looks at the device's item-20 output; if that output is a bakery, it tries to start
        // baking even when no fruit moves this update.
        if (FactoryStorage(CircuitDevices.FactoryOutput(view, 20),
                out _, out FruitBakeryState? output)) FactoryAutoBake(output);
        if (view.Kind == CircuitDeviceKind.TrainLoader) { UpdateFactoryTrainLoader(state, dt); return; }
        _factoryFruitIds.Clear();
        foreach (FruitState fruit in _fruitDrops.Values)
        {
            if (!fruit.Grounded || _factoryMovedFruit.Contains(fruit.Id)) continue;
            Vector3 local = CircuitDevices.Rotate(
                fruit.Pos - CircuitDevices.Origin(view), (4 - view.Rotation) & 3);
            float groundedY = 0.3f + FruitLogistics.FullScale(fruit.Item);
            // A lift accepts fruit anywhere from its base up to its top platform (Span higher,
            // plus 0.15). Other devices accept fruit only within 0.4 of their resting height.
            bool sameLevel = view.Kind == CircuitDeviceKind.FruitLift
                ? local.Y >= groundedY - .4f && local.Y <= groundedY + view.Span + .15f
                : MathF.Abs(local.Y - groundedY) <= .4f;
            bool inXZ = MathF.Abs(local.X) <= .65f && local.Z >= -2.1f &&
                        local.Z <= 2.05f;
            // A sorter also collects item 21 from its side arm along local +X.
            if (view.Kind == CircuitDeviceKind.FruitSorter && fruit.Item == 21)
                inXZ = inXZ || local.X >= 0f && local.X <= 2.05f && MathF.Abs(local.Z) <= .65f;
            if (inXZ && sameLevel) _factoryFruitIds.Add(fruit.Id);
            // At most 32 fruit are handled per device per update.
            if (_factoryFruitIds.Count >= 32) break;
        }
        foreach (int id in _factoryFruitIds)
        {
            FruitState fruit = _fruitDrops[id];
            bool packer = view.Kind == CircuitDeviceKind.FruitPacker;
            Vector3 arrival = CircuitDevices.FactoryOutput(view, fruit.Item) +
                              new Vector3(0, FruitLogistics.FullScale(fruit.Item), 0);
            // A fruit already resting at a non-storage output is finished and left in place. A
            // fruit at a storage output is still processed, so that it gets deposited.
            if (Vector3.DistanceSquared(fruit.Pos, arrival) > .001f ||
                FactoryStorage(CircuitDevices.FactoryOutput(view, fruit.Item), out _, out _))
            {
                // Packers require output storage. If the output cannot take the fruit, the fruit
                // waits and the device is marked blocked.
                if (!FactoryOutputAvailable(view, fruit.Item, packer)) { blocked = true; continue; }
                Vector3 local = CircuitDevices.Rotate(
                    fruit.Pos - CircuitDevices.Origin(view), (4 - view.Rotation) & 3);
                float machineY = 0.3f + FruitLogistics.FullScale(fruit.Item);
                float step = 1.8f * dt;
                Vector3 target;
                // Lift path: first to the centre of the base, then up to the top platform, then
                // forward to Z=2. The -0.01 margins stop a fruit sitting at a waypoint from being
                // sent back.
                if (view.Kind == CircuitDeviceKind.FruitLift)
                    target = local.Z < -.01f
                        ? new Vector3(0, machineY, 0)
                        : local.Y < machineY + view.Span - .01f
                            ? new Vector3(0, machineY + view.Span, 0)
                            : new Vector3(0, machineY + view.Span, 2);
                else if (view.Kind == CircuitDeviceKind.FruitSorter && fruit.Item == 21)
                    target = local.Z < -.01f
                        ? new Vector3(0, machineY, 0) : new Vector3(2, machineY, 0);
                else target = new Vector3(0, machineY, 2);
                // The move toward the target is at most 1.8*dt. For example, from (0,0.8,-1)
                // toward (0,0.8,0) with step 0.09, the fruit ends at (0,0.8,-0.91).
                Vector3 delta = target - local, next = delta.Length() <= step
                    ? target : local + Vector3.Normalize(delta) * step;
                Vector3 destination = CircuitDevices.Origin(view) + CircuitDevices.Rotate(next, view.Rotation);
                bool receivingStorage =
                    FactoryStorage(CircuitDevices.FactoryOutput(view, fruit.Item), out _, out _);
                if (!FactoryRouteClear(view, fruit.Pos, destination, fruit.Item, receivingStorage))
                { blocked = true; continue; }
                fruit.Pos = destination; fruit.Velocity = 0; _factoryMovedFruit.Add(id); moved = true;
                Vector3 completion = CircuitDevices.FactoryOutput(view, fruit.Item) +
                                     new Vector3(0, FruitLogistics.FullScale(fruit.Item), 0);
                // The fruit is deposited only when this step puts it at the output point and that
                // point is storage.
                if (Vector3.DistanceSquared(destination, completion) <= .001f && receivingStorage)
                    FactoryDeposit(fruit, view);
            }
        }
        // Feeders and collectors add at most one input per 0.8 second cooldown.
        if (state.Cooldown <= 0 && view.Kind is CircuitDeviceKind.FruitFeeder or CircuitDeviceKind.FruitCollector)
        {
            if (FactorySpawnInput(view, out bool inputBlocked)) { state.Cooldown = .8f; moved = true; }
            else if (inputBlocked) blocked = true;
        }
        FactoryMarkWorking(state, moved, blocked, dt);
    }
    /// <summary>
    /// Brings one fruit to the device's intake mouth, 1.1 units behind its origin. Returns true if
    /// a fruit was added. Sets blocked when a fruit was available but could not be placed; leaves
    /// it false when there was simply nothing to do.
    /// </summary>
    private bool FactorySpawnInput(CircuitDeviceView view, out bool blocked)
    {
        blocked = false;
        Vector3 mouth = CircuitDevices.Origin(view) - CircuitDevices.Forward(view) * 1.1f;
        // Any grounded fruit within 0.65 of the mouth point stops the intake without marking it
        // blocked, so fruit do not pile up at the mouth.
        foreach (FruitState candidate in _fruitDrops.Values)
            if (candidate.Grounded && Vector3.DistanceSquared(candidate.Pos,
                    mouth + new Vector3(0, .55f, 0)) < .65f * .65f) return false;
        // A feeder takes the first item from 20 to 23 with a count from 1 to MaxStack in its input
        // storage, and spawns it as a fully grown fruit at the mouth.
        if (view.Kind == CircuitDeviceKind.FruitFeeder)
        {
            if (!FactoryStorage(CircuitDevices.FactoryInput(view), out Dictionary<int, int>? storage,
                    out _)) return false;
            for (int item = 20; item <= 23; item++)
            {
                if (!storage!.TryGetValue(item, out int count) || count <= 0 || count > MaxStack) continue;
                // New fruit are refused once 512 drops exist or the id counter is near
                // int.MaxValue; both cases report the device as blocked.
                if (_fruitDrops.Count >= 512 || _nextFruitId >= int.MaxValue - 1 ||
                    !FactoryOutputAvailable(view, item)) { blocked = true; return false; }
                Vector3 spawn = mouth + new Vector3(0, 0.3f + FruitLogistics.FullScale(item), 0);
                if (!FactoryRouteClear(view, spawn, spawn, item))
                { blocked = true; return false; }
                int id = _nextFruitId++;
                _fruitDrops[id] = new FruitState
                {
                    Id = id, Item = item, Site = PackPos(view.X, view.Y, view.Z), Slot = 0,
                    Pos = spawn, Age = FruitLogistics.GrowSeconds, Grounded = true,
                };
                storage[item] = count - 1;
                // Marking the new fruit as moved stops other devices from also pushing it in the
                // same update.
                _factoryMovedFruit.Add(id);
                ChestDirty = true;
                CircuitDeviceActions++;
                return true;
            }
            return false;
        }
        // A collector picks the nearest grounded fruit that is not on any device and lies strictly
        // within Span of the origin; distances are compared squared.
        FruitState? target = null;
        float bestDistance = view.Span * view.Span;
        foreach (FruitState fruit in _fruitDrops.Values)
        {
            if (!fruit.Grounded || _factoryMovedFruit.Contains(fruit.Id) ||
                FactoryFruitSupported(fruit)) continue;
            float distance = Vector3.DistanceSquared(fruit.Pos - CircuitDevices.Origin(view), Vector3.Zero);
            if (distance < bestDistance) { bestDistance = distance; target = fruit; }
        }
        if (target is null) return false;
        if (!FactoryOutputAvailable(view, target.Item)) { blocked = true; return false; }
        Vector3 lifted = mouth + new Vector3(0, 0.3f + FruitLogistics.FullScale(target.Item), 0);
        // The fruit is first raised vertically to the mouth height (or stays at its own height if
        // already higher), then moved across to the mouth. Both legs ignore the device's own
        // geometry, and the fruit is placed at the mouth only if both legs are clear.
        Vector3 truckArrival = new(
            target.Pos.X,
            MathF.Max(target.Pos.Y, lifted.Y),
            target.Pos.Z);
        bool sourceCleared =
            FactoryRouteClear(view, target.Pos, truckArrival, target.Item, false, true);
        bool liftCleared =
            FactoryRouteClear(view, truckArrival, lifted, target.Item, false, true);
        if (!sourceCleared || !liftCleared)
        {
            blocked = true;
            return false;
        }
        target.Pos = lifted;
        target.Velocity = 0;
        _factoryMovedFruit.Add(target.Id); CircuitDeviceActions++; return true;
    }
    /// <summary>
    /// Moves one fruit unit per 0.8 seconds between the train cart cargo and a storage block. It
    /// works only while the cart is alive, has a finite position, moves at speed 0.5 or less, and
    /// is within 4.5 units of the device (20.25 is 4.5 squared).
    /// </summary>
    private void UpdateFactoryTrainLoader(DeviceRuntime state, float dt)
    {
        CircuitDeviceView view = state.View;
        if (!TrainCartAlive || !FruitFinite(TrainCartPos) || !float.IsFinite(TrainCartSpeed) ||
            MathF.Abs(TrainCartSpeed) > .5f ||
            Vector3.DistanceSquared(TrainCartPos, CircuitDevices.Origin(view)) > 20.25f)
        { FactoryMarkWorking(state, false, false, dt); return; }
        // During the cooldown the device keeps showing its previous moved and blocked state.
        if (state.Cooldown > 0) { FactoryMarkWorking(state, state.View.Phase == 1, state.View.Blocked, dt); return; }
        bool outputIsStorage = FactoryStorage(CircuitDevices.FactoryOutput(view, 20),
            out var output, out var bakery);
        Dictionary<int, int>? source = TrainFruitCargo, target = output;
        // If the output is storage, the loader unloads cargo into it. Otherwise it loads from the
        // input storage into the cargo, and does nothing if there is no input storage.
        if (!outputIsStorage)
        {
            if (!FactoryStorage(CircuitDevices.FactoryInput(view), out source, out _))
            { FactoryMarkWorking(state, false, false, dt); return; }
            target = TrainFruitCargo;
        }
        for (int item = 20; item <= 23; item++)
        {
            // The first item from 20 to 23 with a count from 1 to MaxStack is transferred. A full
            // target blocks the loader rather than moving on to the next item.
            if (!source!.TryGetValue(item, out int count) || count <= 0 || count > MaxStack) continue;
            if (!FactoryHasRoom(target!, item)) { FactoryMarkWorking(state, false, true, dt); return; }
            source[item] = count - 1;
            target![item] = target.TryGetValue(item, out int current) ? current + 1 : 1;
            FruitCargoAlias();
            FactoryAutoBake(bakery);
            ChestDirty = true; CircuitDeviceActions++; state.Cooldown = .8f;
            FactoryMarkWorking(state, true, false, dt);
            return;
        }
        FactoryMarkWorking(state, false, false, dt);
    }

    public int FigureActionSequence => _figureActionSequence;
    public int NearbyFigureActionIndex => GetNearbyFigureActionIndex(1);
    /// <summary>
    /// Returns the index of the nearest figure that the given local player can see and is looking
    /// at, using that slot's camera. Figures that are not yet found or are driving a car are
    /// skipped. Returns -1 when there is none or the slot is inactive.
    /// </summary>
    public int GetNearbyFigureActionIndex(int localSlot = 1)
    {
        if (!IsLocalPlayerActive(localSlot)) return -1;
        Player player = PlayerByIndex(localSlot); Camera camera = localSlot switch { 2 => Camera2, 3 => Camera3, 4 => Camera4, _ => Camera };
        int best = -1; float bestDistance = float.PositiveInfinity;
        for (int index = 0; index < FiguresTotal; index++)
        {
            if (!IsFigureFound(index) || IsFigureCarOccupied(index)) continue;
            Entity? figure = FigureEntity(index);
            if (figure == null || !CanSeeFigure(player.Position, figure) ||
                !IsLookingAtFigure(player.Position, camera.Yaw, camera.Pitch, figure)) continue;
            float distance = Vector3.DistanceSquared(player.Position, figure.Pos);
            // The comparison is strict, so among figures at the same distance the lowest index
            // wins.
            if (distance < bestDistance) { bestDistance = distance; best = index; }
        }
        return best;
    }

    public string FigureActionLabel(int index, int action)
    {
        IReadOnlyList<FigureActionDefinition> actions = Models.GetWorldFigureActions(index);
        // An action index out of range gives an empty label, which callers treat as an invalid
        // action.
        return action >= 0 && action < actions.Count ? actions[action].Label : "";
    }
    /// <summary>
    /// An empty reason string means the action is allowed.
    /// </summary>
    public bool CanPerformFigureAction(int index) => FigureActionUnavailableReason(index).Length == 0;
    public string FigureActionUnavailableReason(int index) => FigureActionUnavailableReason(index, Player.Position);
    /// <summary>
    /// Checks, in this order: the figure is found, it is not in a car, it is visible from actor, it
    /// is not mid-action or cooling down, and no LAN request is still pending. Each failure returns
    /// its own message, and an empty string means the action may start.
    /// </summary>
    private string FigureActionUnavailableReason(int index, Vector3 actor)
    {
        if (index < 0 || index >= FiguresTotal || !IsFigureFound(index))
            return "Vind deze figuur eerst om samen iets te doen.";
        Entity? figure = FigureEntity(index);
        if (IsFigureCarOccupied(index))
            return "Deze auto rijdt nu. Stap eerst veilig uit voor een actie.";
        if (figure == null || !CanSeeFigure(actor, figure))
            return "Loop dichtbij deze zichtbare figuur om een actie te kiezen.";
        // The message differs while the collection view is open in a game that is neither LAN host
        // nor LAN client.
        if (_figureActions[index] != null || _figureActionCooldowns[index] > 0f)
            return CollectionOpen && !LanHostActive && !LanClientActive
                ? "Sluit de kaart; daarna kan deze figuur zijn actie afronden."
                : "Even wachten tot deze figuur klaar is.";
        // CaptureFigureActionRequest may first expire an overdue request, which clears the pending
        // state.
        if (LanClientActive && CaptureFigureActionRequest().HasValue) return "De host controleert je vorige actie nog. Wacht heel even.";
        return "";
    }
    public bool TryPerformFigureAction(int index, int action)
    {
        return RequestFigureAction(index, action, out _);
    }
    /// <summary>
    /// Validates the request for the local player in localSlot. A LAN client sends it to the host
    /// as a pending request, and true then means only that it was sent. Otherwise the action starts
    /// at once.
    /// </summary>
    public bool RequestFigureAction(int index, int action, out string reason, int localSlot = 1)
    {
        Player player = localSlot switch { 2 => Player2, 3 => Player3, 4 => Player4, _ => Player };
        if (!IsLocalPlayerActive(localSlot) || FigureActionLabel(index, action).Length == 0)
            return FigureActionFailure("Kies één van de drie acties van deze figuur.", out reason);
        reason = FigureActionUnavailableReason(index, player.Position);
        if (reason.Length > 0) return FigureActionFailure(reason, out reason);
        if (LanClientActive)
        {
            // The sequence wraps from int.MaxValue back to 1, so it never reaches 0 or a negative
            // value, which the host rejects.
            _figureActionRequestSequence = _figureActionRequestSequence == int.MaxValue ? 1 : _figureActionRequestSequence + 1;
            _pendingFigureAction = new FigureActionRequest(_figureActionRequestSequence, index, action, localSlot, player.Position);
            _pendingFigureActionStarted = Environment.TickCount64;
            LastCraft = LastFigureActionMessage = reason = "Aan de host gevraagd: " + FigureActionLabel(index, action) + ".";
            FigureCollectionDirty = CollectionDirty = true;
            return true;
        }
        return TryStartFigureAction(index, action, player.Position, localSlot, out reason);
    }
    /// <summary>
    /// Records the message as the last status and marks the collection views dirty. It returns
    /// false so callers can return its result directly.
    /// </summary>
    private bool FigureActionFailure(string message, out string reason)
    {
        LastCraft = LastFigureActionMessage = reason = message;
        FigureCollectionDirty = CollectionDirty = true;
        return false;
    }
    public FigureActionRequest? CaptureFigureActionRequest()
    {
        // A pending request older than 15000 ms on the 64-bit tick counter is dropped, and a
        // timeout message is shown.
        if (_pendingFigureAction.HasValue && Environment.TickCount64 - _pendingFigureActionStarted > 15000)
        {
            _pendingFigureAction = null;
            LastCraft = LastFigureActionMessage = "De host antwoordde niet. Probeer de figuuractie opnieuw.";
            FigureCollectionDirty = CollectionDirty = true;
        }
        return LanClientActive ? _pendingFigureAction : null;
    }
    public void ResetFigureActionRequestSession()
    {
        _pendingFigureAction = null; _pendingFigureActionStarted = 0; LastFigureActionMessage = "";
        FigureCollectionDirty = CollectionDirty = true;
    }
    /// <summary>
    /// Accepts a host reply only when it matches the pending sequence, so late or repeated replies
    /// are ignored. An empty message is replaced with a default, and long messages are cut to 160
    /// characters.
    /// </summary>
    public bool ApplyNetworkFigureActionResult(int sequence, bool accepted, string message)
    {
        if (!LanClientActive || !_pendingFigureAction.HasValue || _pendingFigureAction.Value.Sequence != sequence) return false;
        _pendingFigureAction = null;
        if (string.IsNullOrEmpty(message)) message = accepted ? "De figuur doet je actie!" : "Deze actie lukt nu niet. Probeer opnieuw dichtbij de figuur.";
        LastCraft = LastFigureActionMessage = message.Length <= 160 ? message : message[..160];
        FigureCollectionDirty = CollectionDirty = true;
        return true;
    }
    /// <summary>
    /// Used by the host for a client request. The host must not also be a client, the sequence must
    /// be positive, the local slot must be 1 to 4, and the peer slot must be 2 to 256. The usual
    /// checks then run against the position the client reported.
    /// </summary>
    public bool TryStartNetworkFigureAction(FigureActionRequest request, int peerSlot, out string reason)
    {
        if (!LanHostActive || LanClientActive || request.Sequence <= 0 || request.LocalSlot is < 1 or > 4 || peerSlot is < 2 or > 256)
            return FigureActionFailure("Deze figuuractie moet door de LAN-host worden gestart.", out reason);
        return TryStartFigureAction(request.FigureIndex, request.ActionIndex, request.ActorPosition, peerSlot, out reason);
    }
    /// <summary>
    /// Starts the action after the same validity checks. Fly actions also need clear space around
    /// the figure. A new global sequence number is taken, and the action is stored with its clamped
    /// duration and invoker.
    /// </summary>
    private bool TryStartFigureAction(int index, int action, Vector3 actor, int invoker, out string reason)
    {
        if (FigureActionLabel(index, action).Length == 0)
            return FigureActionFailure("Kies één van de drie acties van deze figuur.", out reason);
        reason = FigureActionUnavailableReason(index, actor);
        if (reason.Length > 0) return FigureActionFailure(reason, out reason);
        FigureActionDefinition definition = Models.GetWorldFigureActions(index)[action];
        if (definition.Motion == FigureActionMotion.Fly && !FigureFlightSpaceIsClear(FigureEntity(index)))
            return FigureActionFailure("Maak eerst ruimte boven en rondom deze figuur om te vliegen.", out reason);
        _figureActionSequence = _figureActionSequence == int.MaxValue ? 1 : _figureActionSequence + 1;
        // Duration is clamped to 3..9 seconds, and the cooldown lasts 0.6 seconds longer. For
        // example, a definition of 12 gives 9 and a cooldown of 9.6.
        float duration = Math.Clamp(definition.Duration, 3f, 9f);
        _figureActions[index] = new FigureActionState(index, action, _figureActionSequence, invoker, duration, duration);
        PlayFigureCarHorn(index, definition);
        _figureActionCooldowns[index] = duration + .6f;
        LastCraft = LastFigureActionMessage = reason = Models.WorldFigureNames[index] + " · " + definition.Label;
        FigureCollectionDirty = CollectionDirty = true;
        return true;
    }
    /// <summary>
    /// For a car horn action, the horn sound is triggered once if any active local player is within
    /// 24 units of the figure.
    /// </summary>
    private void PlayFigureCarHorn(int index, FigureActionDefinition definition)
    {
        if (definition.Motion != FigureActionMotion.CarHorn) return;
        Entity? figure = FigureEntity(index);
        if (figure is null) return;
        for (int slot = 1; slot <= LocalPlayers; slot++)
        {
            if (!IsLocalPlayerActive(slot) || Vector3.DistanceSquared(PlayerByIndex(slot).Position, figure.Pos) > 24 * 24f) continue;
            LastNoteHz = 392f; NoteHits++;
            break;
        }
    }
}
