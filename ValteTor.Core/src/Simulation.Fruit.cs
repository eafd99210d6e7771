/*
 * Handles the fruit part of the simulation. Players open the train cart's chest or a bakery's
 * storage, and fruit moves between inventories, train cargo and chests. Three fruit bake into a
 * cake over a timed run, a starter orchard and bakery are seeded beside the track, and the whole
 * state is written out as pipe-separated save lines. Each local-slot entry point queues a request
 * when running as a LAN client; otherwise it forwards to a "From" method that takes a foot
 * position and an inventory, and these return false on a client. State is shared through
 * TrainFruitCargo, ChestInventories, _fruitBakeries, _fruitDrops, ChestDirty and the LastCraft
 * message. UpdateFruitBakeries advances running bakes each tick and consumes the reserved fruit
 * only once the cake block has actually been placed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Opening needs a valid local slot, a live cart whose speed is finite and at most 0.5 either
    /// way, and the player within 4.5 of the cart. It also needs a sight line to a point half a
    /// block above the cart. On success the chest UI is pointed at the train's pseudo-chest key
    /// rather than a world block.
    /// </summary>
    public bool TryOpenTrainFruitChest(int localSlot = 1)
    {
        if (!FruitLocalSlot(localSlot) || !TrainCartAlive || !float.IsFinite(TrainCartSpeed) ||
            MathF.Abs(TrainCartSpeed) > .5f ||
            !FruitActorWithin(PlayerByIndex(localSlot).Position, TrainCartPos, 4.5f) ||
            !FruitSightLine(PlayerByIndex(localSlot).Position, TrainCartPos + new Vector3(0, .5f, 0),
                4.5f, PlayerByIndex(localSlot).Eye))
            return false;
        FruitStorageLocalSlot = localSlot;
        FruitCargoAlias();
        ChestPosKey = TrainFruitChestKey;
        // The int casts truncate toward zero, so on negative coordinates this is not a floor: an X
        // of -2.7 becomes -2.
        ChestPos = (
            (int)TrainCartPos.X,
            (int)TrainCartPos.Y,
            (int)TrainCartPos.Z);
        ChestOpen = ChestDirty = true;
        OpenStorageName = "Treinkist · fruit vervoeren";
        return true;
    }

    /// <summary>
    /// Proximity, visibility and lookup of the bakery state are delegated to TryFruitBakeryNear;
    /// the view's key and position are then set to the bakery block itself.
    /// </summary>
    public bool TryOpenFruitBakery(int x, int y, int z, int localSlot = 1)
    {
        if (!FruitLocalSlot(localSlot) ||
            !TryFruitBakeryNear(x, y, z, PlayerByIndex(localSlot).Position,
                out FruitBakeryState bakery, PlayerByIndex(localSlot).Eye))
            return false;
        FruitStorageLocalSlot = localSlot;
        FruitBakeryChest(bakery);
        ChestPosKey = PackPos(x, y, z);
        ChestPos = (x, y, z);
        ChestOpen = ChestDirty = true;
        OpenStorageName = "Fruitfabriek · 3 vruchten = 1 taart";
        return true;
    }

    /// <summary>
    /// The block at the cell must be a bakery. RegisterFruitSite runs before the dictionary lookup,
    /// so the lookup sees whatever it registers. A null viewEye is passed straight through to
    /// FruitBlockVisible.
    /// </summary>
    private bool TryFruitBakeryNear(
        int x, int y, int z, Vector3 feet, out FruitBakeryState bakery,
        Vector3? viewEye = null)
    {
        // Assigned only to satisfy the out parameter; callers must not read it when the method
        // returns false.
        bakery = null!;
        if (!World.InBounds(x, y, z) || World.Get(x, y, z) != BlockType.FruitBakkerij)
            return false;
        RegisterFruitSite(x, y, z);
        return _fruitBakeries.TryGetValue(PackPos(x, y, z), out bakery) &&
               FruitBlockVisible(feet, x, y, z, viewEye);
    }

    /// <summary>
    /// A LAN client only queues the request and changes nothing locally; the host path uses the
    /// player's own Inventory as the other side of the transfer.
    /// </summary>
    public bool TryLoadFruitToTrain(int itemId, int count, int localSlot = 1)
    {
        if (!FruitLocalSlot(localSlot)) return false;
        if (LanClientActive)
            return QueueFruitRequest(FruitAction.LoadTrain, itemId, count, 0, 0, 0, localSlot);
        return TryTransferTrainFruitFrom(itemId, count, true, PlayerByIndex(localSlot).Position,
            Inventory);
    }

    public bool TryUnloadFruitFromTrain(int itemId, int count, int localSlot = 1)
    {
        if (!FruitLocalSlot(localSlot)) return false;
        if (LanClientActive)
            return QueueFruitRequest(FruitAction.UnloadTrain, itemId, count, 0, 0, 0, localSlot);
        return TryTransferTrainFruitFrom(itemId, count, false, PlayerByIndex(localSlot).Position,
            Inventory);
    }

    /// <summary>
    /// Uses the same cart-alive, speed and 4.5-block distance gates as opening the chest, but has
    /// no sight-line check. deposit true moves fruit from the inventory into TrainFruitCargo; false
    /// moves it the other way. A count outside 1..MaxStack fails before any dictionary is touched.
    /// </summary>
    public bool TryTransferTrainFruitFrom(
        int itemId, int count, bool deposit, Vector3 feet,
        Dictionary<int, int> inventory)
    {
        if (LanClientActive || !FruitLogistics.IsFruit(itemId) || count <= 0 ||
            count > MaxStack || inventory == null || !TrainCartAlive ||
            !float.IsFinite(TrainCartSpeed) || MathF.Abs(TrainCartSpeed) > .5f ||
            !FruitActorWithin(feet, TrainCartPos, 4.5f)) return false;
        Dictionary<int, int> source = deposit ? inventory : TrainFruitCargo;
        Dictionary<int, int> target = deposit ? TrainFruitCargo : inventory;
        int available = source.TryGetValue(itemId, out int current) ? current : 0;
        int remaining = target.TryGetValue(itemId, out int destination) ? destination : 0;
        // A missing key reads as 0, so withdrawing absent fruit fails on available < count.
        // Comparing remaining against MaxStack - count avoids an overflowing sum: a target holding
        // MaxStack - 2 rejects a count of 3.
        if (available < count || remaining < 0 || remaining > MaxStack - count) return false;
        // A source that drops to zero keeps its entry with value 0 rather than being removed.
        source[itemId] = available - count;
        target[itemId] = remaining + count;
        // The cargo alias is refreshed after the mutation, so an open chest view of the train
        // shows the new amounts.
        FruitCargoAlias(); ChestDirty = true; RefreshFruitViews();
        return true;
    }

    public bool TryLoadFruitToTrainFrom(
        int itemId, int count, Vector3 feet,
        Dictionary<int, int> inventory)
        => TryTransferTrainFruitFrom(itemId, count, true, feet, inventory);

    public bool TryUnloadFruitFromTrainFrom(
        int itemId, int count, Vector3 feet,
        Dictionary<int, int> inventory)
        => TryTransferTrainFruitFrom(itemId, count, false, feet, inventory);

    /// <summary>
    /// Works on world chests (Kist, Kast) and bakery storage alike. Visibility is checked from the
    /// feet position without an eye override, and there is no distance limit beyond what
    /// FruitBlockVisible applies.
    /// </summary>
    public bool TryChestFruitTransferFrom(
        int x, int y, int z, int itemId, int count, bool deposit,
        Vector3 feet, Dictionary<int, int> inventory)
    {
        if (LanClientActive || inventory == null ||
            !FruitLogistics.IsFruit(itemId) || count <= 0 || count > MaxStack ||
            !World.InBounds(x, y, z) || !FruitBlockVisible(feet, x, y, z))
            return false;
        BlockType block = World.Get(x, y, z);
        if (block is not (BlockType.Kist or BlockType.Kast or
            BlockType.FruitBakkerij)) return false;
        long key = PackPos(x, y, z);
        // The chest entry is created on first access and stays even if the transfer below then
        // fails, for example a withdrawal from an empty chest.
        if (!ChestInventories.TryGetValue(key, out Dictionary<int, int>? chest))
            ChestInventories[key] = chest = [];
        Dictionary<int, int> source = deposit ? inventory : chest;
        Dictionary<int, int> target = deposit ? chest : inventory;
        int available = source.TryGetValue(itemId, out int current) ? current : 0;
        int remaining = target.TryGetValue(itemId, out int destination) ? destination : 0;
        if (available < count || remaining < 0 || remaining > MaxStack - count) return false;
        source[itemId] = available - count;
        target[itemId] = remaining + count;
        ChestDirty = true; RefreshFruitViews();
        return true;
    }

    /// <summary>
    /// Every failure path writes a player-facing reason to LastCraft. A queued request returns true
    /// even though nothing has moved yet.
    /// </summary>
    public bool TryDeliverTrainFruit(int x, int y, int z, int localSlot = 1)
    {
        if (!FruitLocalSlot(localSlot))
        {
            LastCraft = "Deze lokale speler kan de fruittrein niet lossen.";
            return false;
        }
        if (LanClientActive)
        {
            bool queued = QueueFruitRequest(FruitAction.DeliverTrain, 0, 0, x, y, z, localSlot);
            if (!queued)
                LastCraft = "Even wachten: er staan nog fruitacties klaar voor de host. Je fruit blijft bewaard.";
            return queued;
        }
        return TryDeliverTrainFruitFrom(x, y, z, PlayerByIndex(localSlot).Position);
    }

    /// <summary>
    /// Only the bakery's proximity and visibility are checked here; any further refusal comes from
    /// FruitDeliverReason, where a non-empty string means delivery is blocked.
    /// </summary>
    public bool TryDeliverTrainFruitFrom(int x, int y, int z, Vector3 feet)
    {
        if (LanClientActive) { LastCraft = "Wacht op de host om de fruitlading te lossen."; return false; }
        if (!TryFruitBakeryNear(x, y, z, feet, out FruitBakeryState bakery))
        {
            LastCraft = "Kom dichter bij de taartoven en zorg voor vrij zicht om de trein te lossen.";
            return false;
        }
        Dictionary<int, int> chest = FruitBakeryChest(bakery);
        int moved = 0;
        string blocked = FruitDeliverReason(bakery, chest);
        if (blocked.Length > 0) { LastCraft = blocked; return false; }
        // Each fruit type moves as much as fits. Both sides are clamped to 0..MaxStack first, so
        // negative or oversized stored values cannot push the transfer past the cap.
        for (int item = 20;
             item <= 23; item++)
        {
            int extra = TrainFruitCargo.TryGetValue(item, out int cargo)
                ? Math.Clamp(cargo, 0, MaxStack) : 0;
            int inside = chest.TryGetValue(item, out int current)
                ? Math.Clamp(current, 0, MaxStack) : 0;
            // Partial moves leave the rest on the train: with 10 in cargo and MaxStack - 4 already
            // in the oven, 4 move and 6 stay.
            int transferred = Math.Min(extra, MaxStack - inside);
            if (transferred <= 0) continue;
            TrainFruitCargo[item] = extra - transferred;
            chest[item] = inside + transferred;
            moved += transferred;
        }
        ChestDirty = true; RefreshFruitViews();
        // Returns true only when at least one fruit moved. A full oven still marks the chest
        // dirty, but its message asks the player to empty storage first.
        LastCraft = moved > 0
            ? $"Tjoek tjoek! {moved} vruchten afgeleverd. Kies 'Taart bakken': 3 vruchten, 8 seconden."
            : "De ovenopslag is vol voor deze fruitlading. Neem eerst fruit uit de opslag mee.";
        return moved > 0;
    }

    public bool TryStartFruitBake(int x, int y, int z, int localSlot = 1)
    {
        if (!FruitLocalSlot(localSlot))
        {
            LastCraft = "Deze lokale speler kan de taartoven niet starten.";
            return false;
        }
        if (LanClientActive)
        {
            bool queued = QueueFruitRequest(FruitAction.StartBake, 0, 0, x, y, z, localSlot);
            if (!queued)
                LastCraft = "Even wachten: er staan nog fruitacties klaar voor de host. De oven verbruikt niets.";
            return queued;
        }
        return TryStartFruitBakeFrom(x, y, z, PlayerByIndex(localSlot).Position);
    }

    /// <summary>
    /// Starting a bake reserves fruit but does not remove it from storage; the reserved counts are
    /// recorded in Ingredients, and consumption happens only when UpdateFruitBakeries completes the
    /// cake. A running bakery refuses, with a different message when the finished cake is waiting
    /// on a blocked output.
    /// </summary>
    public bool TryStartFruitBakeFrom(int x, int y, int z, Vector3 feet)
    {
        if (LanClientActive) { LastCraft = "Wacht op de host om de taartoven te starten."; return false; }
        if (!TryFruitBakeryNear(x, y, z, feet, out FruitBakeryState bakery))
        {
            LastCraft = "Kom dichter bij de taartoven en zorg voor vrij zicht om te bakken.";
            return false;
        }
        if (bakery.Running)
        {
            LastCraft = bakery.Blocked
                ? "Deze taart is gebakken en wacht op een vrije ovenbalie."
                : $"De oven bakt al. Nog {FruitBakeSecondsRemaining(bakery)} seconden.";
            return false;
        }
        Dictionary<int, int> chest = FruitBakeryChest(bakery);
        if (FruitTotal(chest) < FruitLogistics.FruitPerCake)
        {
            int missing = FruitLogistics.FruitPerCake - FruitTotal(chest);
            LastCraft = $"Nog {missing} {(missing == 1 ? "vrucht" : "vruchten")} nodig. Leg fruit in de oven of los de trein.";
            return false;
        }
        // Clears any reservation left over from an earlier run before the greedy fill below.
        Array.Clear(bakery.Ingredients);
        int remaining = FruitLogistics.FruitPerCake;
        // Fills the reservation greedily in item order 20 to 23, with Ingredients indexed by item
        // - 20. With FruitPerCake of 3 and stores of 1, 0, 5, 0, the reservation becomes 1, 0, 2,
        // 0.
        for (int item = 20; item <= 23; item++)
        {
            int used = Math.Min(remaining, chest.TryGetValue(item, out int stored) ? Math.Max(0, stored) : 0);
            bakery.Ingredients[item - 20] = used;
            remaining -= used;
        }
        bakery.Elapsed = 0; bakery.Running = true; bakery.Blocked = false;
        LastCraft = "De fruitfabriek bakt een taart! Nog 8 seconden. Houd de uitgifteplaats vrij.";
        RefreshFruitViews();
        return true;
    }

    /// <summary>
    /// The cake lands one block up and one block toward +Z from the bakery. That cell must be in
    /// bounds and air, and the cake's bounding box there must not intersect a circuit device. No
    /// active local player or remote player body may overlap the unit cell.
    /// </summary>
    private bool FruitOutputFree(FruitBakeryState bakery)
    {
        int x = bakery.X, y = bakery.Y + 1, z = bakery.Z + 1;
        if (!World.InBounds(x, y, z) || World.Get(x, y, z) != BlockType.Air) return false;
        CakeEating.TryBounds(BlockType.FruitCake, out Vector3 min, out Vector3 max);
        Vector3 origin = new(x, y, z);
        if (World.IntersectsCircuitDevices(origin + min, origin + max, long.MinValue))
            return false;
        // Local slots are scanned from 1 to LocalPlayers clamped to 1..4; inactive slots are
        // skipped.
        int humans = Math.Clamp(LocalPlayers, 1, 4);
        for (int slot = 1; slot <= humans; slot++)
        {
            if (!IsLocalPlayerActive(slot)) continue;
            Player actor = PlayerByIndex(slot);
            // The strict inequalities mean a player whose box only touches a face of the output
            // cell does not block it.
            if (actor.Position.X + Player.HalfW > x &&
                actor.Position.X - Player.HalfW < x + 1 &&
                actor.Position.Z + Player.HalfW > z &&
                actor.Position.Z - Player.HalfW < z + 1 &&
                actor.Position.Y + actor.BodyHeight > y &&
                actor.Position.Y < y + 1) return false;
        }
        if (RemotePlayers != null)
            foreach (NetRemotePlayer remote in RemotePlayers)
            {
                Vector3 pos = remote.Pos;
                // Remote players carry no body height, so it is derived from their sitting and
                // crouching flags, with sitting taking precedence.
                float height = remote.Sitting ? Player.SittingHeight : remote.Crouching ? Player.CrouchHeight : Player.Height;
                if (pos.X + Player.HalfW > x && pos.X - Player.HalfW < x + 1 &&
                    pos.Z + Player.HalfW > z && pos.Z - Player.HalfW < z + 1 &&
                    pos.Y + height > y && pos.Y < y + 1) return false;
            }
        return true;
    }

    /// <summary>
    /// Advances every running bakery by dt. Bakeries whose block is known to have changed are
    /// dropped, with removal deferred until after the loop so the dictionary is not modified while
    /// it is being enumerated.
    /// </summary>
    private void UpdateFruitBakeries(float dt)
    {
        List<long> remove = [];
        foreach (KeyValuePair<long, FruitBakeryState> pair in _fruitBakeries)
        {
            FruitBakeryState bakery = pair.Value;
            // A bakery whose block is not currently known keeps its state; only a known, different
            // block removes it.
            if (World.TryGetKnownBlock(bakery.X, bakery.Y, bakery.Z, out BlockType current) &&
                current != BlockType.FruitBakkerij)
            {
                remove.Add(pair.Key);
                continue;
            }
            if (!bakery.Running) continue;
            // Elapsed is capped at BakeSeconds, so a finished bake waiting on its output does not
            // keep growing.
            bakery.Elapsed = Math.Min(FruitLogistics.BakeSeconds, bakery.Elapsed + dt);
            // The bake also waits while the output cell's block is unknown, so completion never
            // happens into an unloaded area.
            if (bakery.Elapsed < FruitLogistics.BakeSeconds ||
                !World.TryGetKnownBlock(bakery.X, bakery.Y + 1, bakery.Z + 1, out BlockType space))
                continue;
            // Blocked is re-evaluated every tick once baking is done; the hint and
            // TryStartFruitBakeFrom report it to the player.
            bakery.Blocked = !FruitOutputFree(bakery);
            if (bakery.Blocked) continue;
            Dictionary<int, int> chest = FruitBakeryChest(bakery);
            // Fruit may have been taken out of storage during the bake. If any reserved amount is
            // no longer present, the run is cancelled and nothing is consumed.
            bool enough = true;
            for (int item = 20;
                 item <= 23; item++)
                if ((chest.TryGetValue(item, out int stored) ? stored : 0) <
                    bakery.Ingredients[item - 20]) enough = false;
            if (!enough)
            {
                bakery.Running = false; bakery.Elapsed = 0;
                Array.Clear(bakery.Ingredients);
                LastCraft = "Bakken gestopt: het fruit is uit de fabriek gehaald. Er is niets verbruikt.";
                continue;
            }
            World.Set(bakery.X, bakery.Y + 1, bakery.Z + 1, BlockType.FruitCake);
            // If the world did not accept the cake, the bakery stays Running with its reservation
            // intact and retries on the next tick.
            if (World.Get(bakery.X, bakery.Y + 1, bakery.Z + 1) != BlockType.FruitCake) continue;
            for (int item = 20;
                 item <= 23; item++)
            {
                int used = bakery.Ingredients[item - 20];
                int stored = chest.TryGetValue(item, out int value) ? value : 0;
                // The enough check above guarantees stored is at least used, so this subtraction
                // cannot go negative in the same tick.
                chest[item] = stored - used;
            }
            bakery.Running = false; bakery.Elapsed = 0;
            Array.Clear(bakery.Ingredients);
            // The counter saturates at int.MaxValue instead of wrapping.
            if (FruitCakesBaked < int.MaxValue) FruitCakesBaked++;
            ChestDirty = true;
            LastCraft = "Taart klaar! De uitgifteplaats heeft een echte taart: rechtsklik om een stukje te eten.";
        }
        foreach (long key in remove) _fruitBakeries.Remove(key);
    }

    /// <summary>
    /// Runs only on the host and needs at least two track points. The starter flag is set only once
    /// a bakery has been found or placed, so a call that manages only the orchard will try again on
    /// later calls.
    /// </summary>
    public void EnsureFruitStarterWorld()
    {
        if (LanClientActive || _fruitStarterMade || TrainTrack.Count < 2) return;
        Vector3 start = TrainTrack[0];
        Vector3 middle = TrainTrack[TrainTrack.Count / 2];
        bool placedAnything = false;
        bool placedBakery = false;
        BlockType[] orchard =
        {
            BlockType.Appelboom, BlockType.Sinaasappelboom,
            BlockType.Meloenplant, BlockType.Aardbeiplant
        };
        for (int i = 0; i < orchard.Length; i++)
        {
            // Offsets from the track start: i = 0 gives (4, 0, -4), i = 1 gives (8, 0, -4), i = 2
            // gives (4, 0, 3), and i = 3 gives (8, 0, 3).
            Vector3 desired = start + new Vector3(4 + i % 2 * 4, 0, -4 + i / 2 * 7);
            if (!TryFruitStarterCell(desired, orchard[i], out (int X, int Y, int Z) cell)) continue;
            RegisterFruitSite(cell.X, cell.Y, cell.Z);
            long key = PackPos(cell.X, cell.Y, cell.Z);
            foreach (FruitState drop in _fruitDrops.Values)
                if (drop.Site == key) drop.Age = 25 + drop.Slot * 1.5f;
            placedAnything = true;
        }
        if (TryFruitStarterCell(middle + new Vector3(-4, 0, 0),
                BlockType.FruitBakkerij, out (int X, int Y, int Z) bakery))
        {
            RegisterFruitSite(bakery.X, bakery.Y, bakery.Z);
            FruitFactoryPosition = new Vector3(
                bakery.X + .5f, bakery.Y + .5f, bakery.Z + .5f);
            placedAnything = true;
            placedBakery = true;
        }
        if (placedAnything) FruitStationPosition = start;
        if (placedBakery) _fruitStarterMade = true;
        FruitCargoAlias(); RefreshFruitViews();
    }

    /// <summary>
    /// Searches square rings 0 to 3 around the desired X and Z. An existing block of the kind
    /// anywhere in the column is reused, and a bakery counts only if it is within 6.5 of a track
    /// point. Otherwise a new block needs ground with a height above 0 and 4 below the world top,
    /// no track point within 3 blocks horizontally, and a supporting block of an allowed type. It
    /// also needs four air cells upward. If all rings fail, a plank platform is built instead.
    /// </summary>
    private bool TryFruitStarterCell(Vector3 desired, BlockType kind,
        out (int X, int Y, int Z) placed)
    {
        placed = default;
        int originX = (int)desired.X;
        int originZ = (int)desired.Z;
        for (int ring = 0; ring <= 3; ring++)
        {
            for (int dx = -ring; dx <= ring; dx++)
            for (int dz = -ring; dz <= ring; dz++)
            {
                // Only cells on the ring's perimeter are visited: ring 1 covers 8 cells and ring 2
                // covers 16.
                if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
                int x = originX + dx, z = originZ + dz;
                if (!World.InBounds(x, 0, z)) continue;
                // Loads the surrounding 3x3 columns before any block in them is read.
                World.EnsureArea(x - 1, z - 1, x + 1, z + 1);
                bool alreadyThere = false;
                for (int y = 0; y < World.Height; y++)
                    if (World.Get(x, y, z) == kind &&
                        (kind != BlockType.FruitBakkerij ||
                         FruitNearAnyTrainStop(new Vector3(x + .5f, y + .5f, z + .5f),
                             6.5f)))
                    { placed = (x, y, z); alreadyThere = true; break; }
                if (alreadyThere) return true;
                int top = World.GroundHeight(x, z);
                // The top + 4 bound keeps the four-cell clearance check below inside the world
                // height.
                if (top <= 0 || top + 4 >= World.Height) continue;
                bool railNearby = false;
                foreach (Vector3 point in TrainTrack)
                    if (Vector2.DistanceSquared(new Vector2(point.X, point.Z), new Vector2(x + .5f, z + .5f)) < 9)
                        railNearby = true;
                if (railNearby) continue;
                BlockType under = World.Get(x, top - 1, z);
                if (under is not (BlockType.Grass or BlockType.Path or BlockType.OakPlanks or
                    BlockType.Grind))
                    continue;
                if (kind == BlockType.FruitBakkerij &&
                    !FruitNearAnyTrainStop(new Vector3(x + .5f, top + .5f, z + .5f),
                        6.5f))
                    continue;
                if (World.Get(x, top, z) == kind)
                {
                    placed = (x, top, z);
                    return true;
                }
                bool clear = true;
                for (int y = 0; y <= 3; y++)
                    if (World.Get(x, top + y, z) != BlockType.Air) clear = false;
                // A bakery also needs its cake output cell, one block toward +Z above the ground,
                // to be air.
                if (!clear ||
                    (kind == BlockType.FruitBakkerij &&
                        World.Get(x, top + 1, z + 1) != BlockType.Air))
                    continue;
                World.Set(x, top, z, kind);
                placed = (x, top, z);
                // Returns whether the world actually accepted the block rather than assuming Set
                // succeeded.
                return World.Get(x, top, z) == kind;
            }
        }

        // The fallback platform sits at the larger of 36 and one above the desired height, so a
        // desired Y of 40.2 gives 42. When the platform and its clearance would not fit under the
        // world top, ringYard starts at -1 and the loop is skipped.
        int high = Math.Max(36, (int)MathF.Ceiling(desired.Y) + 1);
        int ringYard = high + 4 < World.Height ? 0 : -1;
        for (; ringYard >= 0 && ringYard <= 3; ringYard++)
        {
            for (int dx = -ringYard; dx <= ringYard; dx++)
            for (int dz = -ringYard; dz <= ringYard; dz++)
            {
                if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ringYard) continue;
                int x = originX + dx, z = originZ + dz;
                // The platform spans X - 1 to X + 1 and Z - 1 to Z + 2, and the clearance goes up
                // to three blocks above it; the whole region must be in bounds.
                if (!World.InBounds(x - 1, high, z - 1) ||
                    !World.InBounds(x + 1, high + 3, z + 2)) continue;
                World.EnsureArea(x - 1, z - 1, x + 1, z + 2);
                bool clear = true;
                foreach (Vector3 point in TrainTrack)
                    if (Vector2.DistanceSquared(new Vector2(point.X, point.Z),
                            new Vector2(x + .5f, z + .5f)) < 9) clear = false;
                if (kind == BlockType.FruitBakkerij &&
                    !FruitNearAnyTrainStop(new Vector3(x + .5f, high + .5f, z + .5f),
                        6.5f)) continue;
                // The && clear in the loop conditions stops the scan early; a track point nearby
                // already sets clear to false, so the box is then not read at all.
                for (int cx = -1; cx <= 1 && clear; cx++)
                for (int cz = -1; cz <= 2 && clear; cz++)
                for (int y = -1; y <= 3; y++)
                    if (World.Get(x + cx, high + y, z + cz) != BlockType.Air) clear = false;
                if (!clear) continue;
                // A 3 by 4 floor of oak planks goes one below the placed block, covering the block
                // and the cake output cell at Z + 1.
                for (int cx = -1; cx <= 1; cx++)
                for (int cz = -1; cz <= 2; cz++)
                    World.Set(x + cx, high - 1, z + cz, BlockType.OakPlanks);
                World.Set(x, high, z, kind);
                placed = (x, high, z);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Every track point counts as a stop, raised by 0.4. Squared distances are compared with an
    /// inclusive radius.
    /// </summary>
    private bool FruitNearAnyTrainStop(Vector3 point, float radius)
    {
        foreach (Vector3 stop in TrainTrack)
            if (Vector3.DistanceSquared(point, stop + new Vector3(0, .4f, 0))
                <= radius * radius) return true;
        return false;
    }

    /// <summary>
    /// The nearest target picks the hint: a ripe fruit first, then a bakery, then the train. Null
    /// means there is nothing to show.
    /// </summary>
    public string? FruitInteractionHint(int localSlot = 1, bool requireLook = false)
    {
        NearbyFruitTarget target = SelectNearbyFruitTarget(localSlot, requireLook);
        if (target.Kind == NearbyFruitKind.Fruit &&
            _fruitDrops.TryGetValue(target.FruitId, out FruitState? ripe))
            return $"{CraftingDb.ItemNames[ripe.Item]} is rijp · Rechtsklik: plukken / rapen · Fruit naar de treinkist";
        if (target.Kind == NearbyFruitKind.Bakery)
        {
            FruitBakeryState bakery = target.Bakery;
            FruitBakeryWorkflow status = GetFruitBakeryWorkflow(
                bakery.X, bakery.Y, bakery.Z, localSlot);
            if (bakery.Running)
                return bakery.Blocked
                    ? "Taart klaar om uit te geven · Maak de uitgifteplaats vrij"
                    : $"Taart bakken · {status.SecondsRemaining} seconden";
            // A finished cake already sitting on the output cell is reported with its remaining
            // portions before the stored-fruit count is considered.
            if (CakeEating.IsFruitCake(status.OutputBlock))
                return $"Taart klaar · {CakeEating.Portions(status.OutputBlock)} punten · Rechtsklik: opslag en taart meenemen";
            if (status.StoredFruit < FruitLogistics.FruitPerCake)
                return $"Fruitfabriek · {status.StoredFruit} van 3 vruchten · Rechtsklik: opslag · Leg fruit in de oven of los de trein";
            return "Fruitfabriek · 3 vruchten klaar · Rechtsklik: opslag en taart bakken";
        }
        if (target.Kind == NearbyFruitKind.Train)
        {
            if (MathF.Abs(TrainCartSpeed) > .5f)
                return "Treinkist · Stop de trein om fruit te laden / lossen";
            return "Treinkist · Rechtsklik: kist openen · Fruit laden en naar de fruitfabriek rijden";
        }
        return null;
    }

    /// <summary>
    /// Clears every fruit collection, counter and position, and restarts drop ids at 1, so the
    /// state loaded next starts from empty.
    /// </summary>
    public void ResetFruitLogisticsForLoad()
    {
        _fruitLoadInProgress = false;
        _fruitSites.Clear();
        _fruitBakeries.Clear();
        _fruitDrops.Clear();
        TrainFruitCargo.Clear();
        _fruitLoadedChestKeys.Clear();
        _nextFruitId = 1;
        _fruitStarterMade = false;
        FruitFactoryPosition = null;
        FruitStationPosition = null;
        FruitEaten = FruitCakesBaked = 0;
        FruitCollected = 0;
        Array.Clear(_fruitEatCooldown);
        RefreshFruitViews();
    }

    /// <summary>
    /// Clears the state first and then marks a load as under way; cancelling only lowers the flag
    /// and leaves the cleared data as it is.
    /// </summary>
    public void BeginFruitLogisticsLoad()
    {
        ResetFruitLogisticsForLoad();
        _fruitLoadInProgress = true;
    }

    public void CancelFruitLogisticsLoad() => _fruitLoadInProgress = false;

    /// <summary>
    /// Scans the world's edit list for anchor block types that have neither a site nor a bakery
    /// entry and registers them. Positions already tracked are left untouched.
    /// </summary>
    public void RecoverSavedFruitAnchors()
    {
        if (LanClientActive) return;
        List<(int, int, int, byte)> edits = new(World.EditCount);
        World.CollectEdits(edits);
        foreach ((int x, int y, int z, byte raw) in edits)
        {
            BlockType type = (BlockType)raw;
            if (!FruitLogistics.IsAnchor(type)) continue;
            long key = PackPos(x, y, z);
            if (!_fruitSites.ContainsKey(key) && !_fruitBakeries.ContainsKey(key))
                RegisterFruitSite(x, y, z);
        }
    }

    /// <summary>
    /// Round-trip formatting with the invariant culture writes floats that parse back exactly,
    /// whatever the machine's decimal separator.
    /// </summary>
    private static string FruitFloat(float n)
        => n.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Line order is meta, station, factory, sites, drops, bakeries, cargo and then chests, with
    /// pipe-separated fields. The sequence is lazy, so the dictionaries are read only while the
    /// caller enumerates it.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> SaveFruitLogisticsLines()
    {
        yield return new("fruitMeta", $"{(_fruitStarterMade ? 1 : 0)}|{_nextFruitId}|" +
            $"{FruitCollected}|{FruitEaten}|{FruitCakesBaked}");
        if (FruitStationPosition is Vector3 station)
            yield return new("fruitStation", $"{FruitFloat(station.X)}|" +
                $"{FruitFloat(station.Y)}|{FruitFloat(station.Z)}");
        if (FruitFactoryPosition is Vector3 factory)
            yield return new("fruitFactory", $"{FruitFloat(factory.X)}|" +
                $"{FruitFloat(factory.Y)}|{FruitFloat(factory.Z)}");
        foreach (FruitSiteState site in _fruitSites.Values)
            yield return new("fruitSite", $"{site.X}|{site.Y}|{site.Z}|{(int)site.Block}");
        foreach (FruitState drop in _fruitDrops.Values)
            yield return new("fruitDrop", $"{drop.Id}|{drop.Item}|{drop.Site}|{drop.Slot}|" +
                $"{FruitFloat(drop.Pos.X)}|{FruitFloat(drop.Pos.Y)}|{FruitFloat(drop.Pos.Z)}|" +
                $"{FruitFloat(drop.Age)}|{FruitFloat(drop.Velocity)}|{(drop.Falling ? 1 : 0)}|" +
                $"{(drop.Grounded ? 1 : 0)}");
        foreach (FruitBakeryState bakery in _fruitBakeries.Values)
            yield return new("fruitBake", $"{bakery.X}|{bakery.Y}|{bakery.Z}|" +
                $"{FruitFloat(bakery.Elapsed)}|{(bakery.Running ? 1 : 0)}|" +
                $"{bakery.Ingredients[0]}|{bakery.Ingredients[1]}|{bakery.Ingredients[2]}|" +
                $"{bakery.Ingredients[3]}|{(bakery.Blocked ? 1 : 0)}");
        foreach (var cargo in TrainFruitCargo)
            if (FruitLogistics.IsFruit(cargo.Key) && cargo.Value > 0)
                yield return new("fruitCargo", $"{cargo.Key}|{Math.Min(cargo.Value, MaxStack)}");
        int chestCount = 0;
        foreach (var chest in ChestInventories)
        {
            // The train's pseudo-chest, negative keys and chests with no fruit are skipped; train
            // cargo is already saved as fruitCargo lines.
            if (chest.Key == TrainFruitChestKey || chest.Key < 0 || FruitTotal(chest.Value) <= 0)
                continue;
            // At most 512 qualifying chests are considered. The count is taken before the bounds
            // check, so chests that are out of bounds still use up the limit.
            if (chestCount++ >= 512) break;
            UnpackPos(chest.Key, out int x, out int y, out int z);
            if (!World.InBounds(x, y, z)) continue;
            foreach (var entry in chest.Value)
                if (FruitLogistics.IsFruit(entry.Key) && entry.Value > 0)
                    yield return new("fruitChest", $"{x}|{y}|{z}|{entry.Key}|" +
                        $"{Math.Min(entry.Value, MaxStack)}");
        }
    }
}
