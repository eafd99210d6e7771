/*
 * Runs the fruit side of the simulation: plant blocks registered as fruit sites grow hanging
 * fruit, which falls when its site changes or an age limit passes, lands on solid blocks and is
 * picked up by nearby players. The same code places the fruit factory hall and other hotbar
 * structures and handles the fruit-related activity stations. UpdateFruitLogistics is the per-tick
 * driver: on a LAN client it only queues pickup requests, while on the host it ages and moves
 * every fruit in _fruitDrops, regrows empty slots, advances bakeries and auto-collects. Collect
 * and eat calls also queue a request on a client and change an inventory dictionary directly
 * otherwise. RefreshFruitViews rebuilds the three view lists from the state dictionaries after
 * each change.
 */
using System.Numerics;
namespace ValteTor.Core;
public sealed partial class Simulation
{
    /// <summary>
    /// Handles an activity station numbered 14 to 28, only in the Parts edition; any other case
    /// returns false so the caller can try other handlers. Each case either writes a hint to
    /// LastCraft and returns false, or sets message, which the shared tail records through
    /// SetBrickResult and LastCraft before returning true.
    /// </summary>
    private bool TryFriendsActivityAction(int peer, int local, byte station, WorldAttractionSite site)
    {
        if (Edition != WorldEdition.Parts || station < 14 || station > 28) return false;
        // Output cell at offset (0, 2, 6) from the site, shared by the cake and basket cases.
        var output = BrickSiteCell(site, 0, 2, 6);
        string message;
        switch (station)
        {
            case 14:
            case 21:
            {
                // A cake is placed only when the output cell can be read and is Air, so a cake
                // left on the counter blocks the next bake.
                if (!TryBrickActivityBlock(site, output.Item1, output.Item2, output.Item3, out BlockType current) || current != BlockType.Air)
                {
                    LastCraft = "Neem eerst de taart op de balie mee; de ingrediënten blijven bewaard.";
                    return false;
                }
                Dictionary<int, int>? bag = null;
                if (station == 21)
                {
                    // Peer 1 uses the host's own Inventory; other peers use the fruit bag for
                    // their registered identity, and an unknown peer gets null and so the hint.
                    bag = peer == 1 ? Inventory : _brickActivityPeerIdentities.TryGetValue(peer, out var identity) ? NetworkFruitBag(identity) : null;
                    if (bag == null || FruitTotal(bag) < 3)
                    {
                        LastCraft = "Verzamel eerst drie vruchten. X bij de oogstknop in de tuin of de fruitmarkt, en loop naar de mand.";
                        return false;
                    }
                }
                // The cake block is set before any fruit is taken, so a failed placement consumes
                // nothing.
                if (!SetBrickActivityBlock(site, output.Item1, output.Item2, output.Item3, BlockType.FruitCake)) return false;
                if (bag != null)
                {
                    // Takes three fruit across items 20 to 23 in that order. Example: bag {20:1,
                    // 22:5} gives 1 from item 20, 0 from 21 (written as 21:0), 2 from 22 and 0
                    // from 23.
                    int remaining = 3;
                    for (int item = 20; item <= 23; item++)
                    {
                        int take = Math.Min(remaining, bag.GetValueOrDefault(item));
                        bag[item] = bag.GetValueOrDefault(item) - take;
                        remaining -= take;
                    }
                    // The bake counter and ChestDirty change only on station 21; station 14 places
                    // a cake without using fruit.
                    FruitCakesBaked++;
                    ChestDirty = true;
                }
                message = "Ronde taart klaar · rechtsklik: stukje eten · Shift+rechtsklik: meenemen";
                break;
            }
            case 16:
            case 22:
            case 27:
                // Station 16 fills the basket with item 21; stations 22 and 27 fill it with item
                // 20.
                if (!TryFillFruitBasket(output, station == 16 ? 21 : 20)) return false;
                message = "Drie vruchten in de mand · loop ernaartoe om ze op te rapen";
                break;
            case 15:
            case 19:
                // When the edition rules forbid ordinary animals, a dance party starts instead of
                // caring for animals.
                if (!EditionRules.AllowOrdinaryAnimals)
                {
                    StartDanceParty(BrickWorldPoint(site, new Vector3(0f, 2f, -3f)));
                    message = "LEGO-verzorgplek geopend · ontdek de kamers en speel samen een verzorgingsverhaal";
                }
                else
                {
                    InitializeFriendsAnimals();
                    int cared = 0;
                    foreach (var entity in Entities)
                    {
                        // Counts animated persistent animals within 30 blocks (900 is 30 squared)
                        // of the point 1 up and 3 back from the site.
                        if (IsPersistentAnimal(entity) && (entity.Model?.Animated ?? false) &&
                            Vector3.DistanceSquared(entity.Pos, BrickWorldPoint(site, new Vector3(0f, 1f, -3f))) < 900f)
                        {
                            // MathF.Max keeps a longer dance already running instead of cutting it
                            // to 8 seconds.
                            entity.DanceTimer = MathF.Max(entity.DanceTimer, 8f);
                            cared++;
                        }
                    }
                    message = $"{cared} dieren verzorgd · loop dichtbij voor een ontmoeting; T maakt vriendjes";
                }
                break;
            case 17:
            case 18:
            case 25:
                // All three stations share the same party start; only the message differs.
                StartDanceParty(BrickWorldPoint(site, new Vector3(0f, 2f, -3f)));
                message = station switch
                {
                    18 => "Poolparty! Via de trap het water in · Spatie omhoog, Ctrl omlaag",
                    17 => "Concert gestart · dans samen voor het podium",
                    _ => "Filmfeest gestart · zoek een stoel en geniet van muziek en licht",
                };
                break;
            case 20:
            {
                // Three bursts of 12 sparks each, 30 degrees apart (Tau / 12). Bursts sit at x
                // offsets -6, 0 and 6 and heights 0, 2 and 4 above a point 14 above the site, and
                // colours step through PartyPalette by burst plus spark.
                Vector3 sky = BrickWorldPoint(site, new Vector3(0f, 14f, -3f));
                foreach (int burst in new[] { 0, 1, 2 })
                    for (int spark = 0; spark < 12; spark++)
                    {
                        float angle = spark * MathF.Tau / 12f;
                        Spawn(sky + new Vector3((burst - 1) * 6, burst * 2, 0f),
                              new Vector3(MathF.Cos(angle) * 4f, 2f + MathF.Sin(angle) * 3f, MathF.Sin(angle) * 4f),
                              1.8f, 0.16f, PartyPalette[(burst + spark) % PartyPalette.Length]);
                    }
                FireworksCount++;
                message = "Vuurwerk boven het kamp · kijk omhoog!";
                break;
            }
            case 23:
            case 24:
            case 26:
            {
                var door = BrickSiteCell(site, 5, 1, 9);
                // The lowest door cell decides the toggle: a closed Deur there means this press
                // opens, anything else means it closes.
                bool opening = TryBrickActivityBlock(site, door.Item1, door.Item2, door.Item3, out BlockType doorBlock) && doorBlock == BlockType.Deur;
                // Only closing checks the three door cells for players, so opening is never
                // refused.
                if (!opening && Enumerable.Range(0, 3).Any(i => DoorwayBlocked(door, i)))
                {
                    LastCraft = "De doorgang is bezet. Loop eerst naast de deur.";
                    return false;
                }
                // The lever at (6, 1, 8) is switched on when the door opens and off when it
                // closes.
                var lever = BrickSiteCell(site, 6, 1, 8);
                SetBrickActivityBlock(site, lever.Item1, lever.Item2, lever.Item3, opening ? BlockType.SchakelaarAan : BlockType.Schakelaar);
                // Sets all three door cells, dy 1 to 3; the lowest one is the cell read above to
                // pick the direction.
                for (int dy = 1; dy <= 3; dy++)
                {
                    var cell = BrickSiteCell(site, 5, dy, 9);
                    SetBrickActivityBlock(site, cell.Item1, cell.Item2, cell.Item3, opening ? BlockType.DeurOpen : BlockType.Deur);
                }
                // The circuit refresh lets powered blocks react to the changed lever.
                RequestCircuitRefresh();
                message = (station == 24 ? "Geheime boekendoorgang" : station == 23 ? "Doorgang naar de pier" : "Kamerdeur") + (opening ? " geopend" : " gesloten");
                break;
            }
            case 28:
            {
                var belt = BrickSiteCell(site, 5, 0, 6);
                // The belt is not set directly: the lever at (6, 1, 8) goes to the opposite of the
                // current running state and the circuit refresh drives the belt.
                bool running = ConveyorRunning(belt.Item1, belt.Item2, belt.Item3);
                var beltLever = BrickSiteCell(site, 6, 1, 8);
                SetBrickActivityBlock(site, beltLever.Item1, beltLever.Item2, beltLever.Item3, running ? BlockType.Schakelaar : BlockType.SchakelaarAan);
                RequestCircuitRefresh();
                message = running ? "Transportband gestopt" : "Transportband draait · stap erop voor een ritje";
                break;
            }
            default:
                return false;
        }
        // Reached only by cases that set message; failing cases have already returned.
        SetBrickResult(station, 1, 1, message);
        LastCraft = message;
        return true;
    }

    /// <summary>
    /// Builds the rotated structure into an in-memory FruitHallPlan and checks it in order: every
    /// cell inside the world, every cell empty or already holding the planned block, no circuit
    /// device overlap, no remote player in the hall box, and no attached local player in it. Local
    /// players who are not attached do not block placement.
    /// </summary>
    private bool ValidateFruitHallPlacement(Structure structure, int x, int y, int z, int rotation, out string? error)
    {
        error = null;
        var plan = new FruitHallPlan();
        StructureRegistry.BuildRotated(structure, plan, x, y, z, rotation);
        // maxY starts at y so the player box always reaches down to the base row.
        int minX = int.MaxValue, maxX = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue, maxY = y;
        // This tests a player box against the hall bounds. The X/Z sides are widened by
        // Player.HalfW, and the max bounds add 1 because each cell spans [c, c+1).
        bool InBuilding(Vector3 feet, float height) =>
            feet.X + Player.HalfW > minX && feet.X - Player.HalfW < maxX + 1 &&
            feet.Z + Player.HalfW > minZ && feet.Z - Player.HalfW < maxZ + 1 &&
            feet.Y + height > y && feet.Y < maxY + 1;
        // This pass only measures the footprint and rejects out-of-world cells, so EnsureArea
        // below runs with valid bounds.
        foreach (var cell in plan.Cells)
        {
            var (cx, cy, cz) = cell.Key;
            if (!World.InBounds(cx, cy, cz))
            {
                error = "de volledige fabriekhal past niet binnen de wereld";
                return false;
            }
            minX = Math.Min(minX, cx); maxX = Math.Max(maxX, cx);
            minZ = Math.Min(minZ, cz); maxZ = Math.Max(maxZ, cz);
            maxY = Math.Max(maxY, cy);
        }
        // Loads the whole footprint before the World.Get calls in the next loop.
        World.EnsureArea(minX, minZ, maxX, maxZ);
        foreach (var cell in plan.Cells)
        {
            var (cx, cy, cz) = cell.Key;
            BlockType existing = World.Get(cx, cy, cz);
            // A cell already holding the planned block is accepted, so only differing blocks,
            // water included, stop the build.
            if (existing != BlockType.Air && existing != cell.Value)
            {
                error = "maak eerst de volledige bouwplek vrij; bestaande blokken en water blijven behouden";
                return false;
            }
            if (World.IntersectsCircuitDevices(new Vector3(cx, cy, cz), new Vector3(cx + 1, cy + 1, cz + 1), TownUndoBase))
            {
                error = "de fabriekhal overlapt een apparaat; kies een vrije bouwplek";
                return false;
            }
        }
        if (RemotePlayers != null)
        {
            foreach (var remote in RemotePlayers)
            {
                // Remote body height is 1.5 when sitting, 0.95 when crouching and 1.8 otherwise.
                if (InBuilding(remote.Pos, remote.Sitting ? 1.5f : remote.Crouching ? 0.95f : 1.8f))
                {
                    error = "een samenspeler staat op de bouwplek; laat iedereen eerst opzij stappen";
                    return false;
                }
            }
        }
        // Checks local slots 1 to LocalPlayers, clamped to 1 through 4.
        for (int slot = 1; slot <= Math.Clamp(LocalPlayers, 1, 4); slot++)
        {
            if (LocalPlayerIsAttached(slot) && InBuilding(PlayerByIndex(slot).Position, PlayerByIndex(slot).BodyHeight))
            {
                error = $"speler {slot} zit nog op een stoel, in een voertuig of op een dier";
                return false;
            }
        }
        return true;
    }

    public bool TryBuildFruitFactoryHall(int x, int y, int z, int rotation, out string? error)
    {
        // Looks the hall up by name; the snapshot from the build is pushed as one undo step, so a
        // single Ctrl+Z removes the whole hall.
        int index = StructureRegistry.IndexOf("Fruitfabriekhal");
        if (!TryBuildStructureSafely(index, x, y, z, rotation, out BuildUndoHistory.Snapshot snapshot, out error)) return false;
        PushBuildUndoChanges(snapshot);
        LastCraft = "Fruitfabriekhal gebouwd! Loop door de brede ingang; rechtsklik op de oven. Stop de fruittrein op de gele losplaats. Ctrl+Z = hele hal ongedaan.";
        return true;
    }

    /// <summary>
    /// Builds the selected structure at the target's NX, NY, NZ cell with the current
    /// BuildRotation; failures put the error in LastCraft. Some structure names trigger extra work
    /// after a successful build.
    /// </summary>
    private bool TryBuildHotbarStructure(Placeable selected, RayHit target)
    {
        if (!selected.IsStructure || !target.Hit) return false;
        Structure structure = StructureRegistry.All[selected.StructIndex];
        int x = target.NX, y = target.NY, z = target.NZ;
        if (!TryBuildStructureSafely(selected.StructIndex, x, y, z, BuildRotation, out BuildUndoHistory.Snapshot snapshot, out var error))
        {
            LastCraft = $"⚠ {structure.Name} niet gebouwd: {error}.";
            return false;
        }
        PushBuildUndoChanges(snapshot);
        LastCraft = structure.Name == "Fruitfabriekhal"
            ? "Fruitfabriekhal gebouwd! Loop naar binnen en rechtsklik op de oven. Gele losplaats = fruittrein. Ctrl+Z = hele hal ongedaan."
            : "Geplaatst: " + structure.Name + " (Ctrl+Z = hele bouw ongedaan maken)";
        if (structure.Name == "Magisch-portaal") RegisterMagicPortal(x, y, z);
        if (structure.Name == "Vuurwerk-bom")
        {
            // The fuse starts at the cell centre with 3 seconds, and its message replaces the
            // placement message.
            Bombs.Add(new BombFuse(new Vector3(x + 0.5f, y + 0.5f, z + 0.5f), 3f));
            LastCraft = "💣 Vuurwerk-bom geactiveerd! 3 seconden...";
        }
        return true;
    }

    /// <summary>
    /// Counts every slot's cooldown down and floors it at zero; index 0 of the array is not
    /// touched.
    /// </summary>
    private void AdvanceFruitEatCooldowns(float dt)
    {
        for (int slot = 1; slot <= 4; slot++)
            _fruitEatCooldown[slot] = MathF.Max(0f, _fruitEatCooldown[slot] - dt);
    }

    public int FruitCollected { get; private set; }
    public int FruitEaten { get; private set; }
    public int FruitCakesBaked { get; private set; }
    public IReadOnlyList<FruitView> FruitViews => _fruitViews;
    public IReadOnlyList<FruitSiteView> FruitSiteViews => _fruitSiteViews;
    public IReadOnlyList<FruitBakeryView> FruitBakeryViews => _fruitBakeryViews;
    public Vector3? FruitStationPosition { get; private set; }
    public Vector3? FruitFactoryPosition { get; private set; }

    /// <summary>
    /// Shared checks for fruit: FruitFinite rejects NaN and infinite positions, and the distance
    /// helpers measure from a point 0.8 above the feet.
    /// </summary>
    private bool FruitLocalSlot(int slot) => IsLocalPlayerActive(slot);
    private static bool FruitFinite(Vector3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);
    private bool FruitActorWithin(Vector3 feet, Vector3 target, float distance) =>
        FruitFinite(feet) && Vector3.DistanceSquared(feet + new Vector3(0f, 0.8f, 0f), target) <= distance * distance;
    private static float FruitDistanceSquared(Vector3 target, Vector3 feet) =>
        Vector3.DistanceSquared(feet + new Vector3(0f, 0.8f, 0f), target);

    /// <summary>
    /// Puts three fruit of one kind in the pick-up basket at a cell, unless fruit still lies there
    /// or the fruit limits are reached.
    /// </summary>
    private bool TryFillFruitBasket((int X, int Y, int Z) basket, int item)
    {
        // Any fruit within 1.5 blocks of the basket centre blocks a refill until it is picked up.
        var center = new Vector3(basket.X + .5f, basket.Y, basket.Z + .5f);
        if (_fruitDrops.Values.Any(f => Vector3.DistanceSquared(f.Pos, center) < 1.5f * 1.5f))
        {
            LastCraft = "Raap eerst het fruit van de afhaalmand op. Daarna kun je opnieuw bestellen.";
            return false;
        }
        // Keeps the fruit count at 512 or below and stops the id counter from overflowing; this
        // failure sets no message.
        if (_fruitDrops.Count + 3 > 512 || _nextFruitId > int.MaxValue - 3) return false;
        for (var slot = 0; slot < 3; slot++)
        {
            var id = _nextFruitId++;
            // Three fruit sit at x + 0.25, 0.5 and 0.75, raised by their scale. Age is set to
            // GrowSeconds so they are ripe, Grounded makes them collectable and support-checked,
            // and Site 0 ties them to no plant.
            _fruitDrops[id] = new FruitState { Id = id, Item = item, Slot = slot, Site = 0, Pos = new Vector3(basket.X + .25f + slot * .25f, basket.Y + FruitLogistics.FullScale(item), basket.Z + .5f), Age = FruitLogistics.GrowSeconds, Grounded = true };
        }
        RefreshFruitViews();
        return true;
    }

    /// <summary>
    /// Whether a local or remote player's body stands in the cell at the given level above the
    /// door's lowest cell.
    /// </summary>
    private bool DoorwayBlocked((int X, int Y, int Z) door, int level)
    {
        // Tests the unit cell at door.Y + level against each player's box, 0.3 to each side; local
        // players use BodyHeight, remote players a fixed 1.8.
        var min = new Vector3(door.X, door.Y + level, door.Z);
        var max = min + Vector3.One;
        var half = new Vector3(0.3f, 0f, 0.3f);
        for (int local = 1; local <= LocalPlayers; local++)
        {
            if (!IsLocalPlayerActive(local)) continue;
            Player player = PlayerByIndex(local);
            if (BoxesOverlap(player.Position - half, player.Position + half + new Vector3(0f, player.BodyHeight, 0f), min, max)) return true;
        }
        foreach (NetRemotePlayer remote in RemotePlayers ?? [])
            if (BoxesOverlap(remote.Pos - half, remote.Pos + half + new Vector3(0f, 1.8f, 0f), min, max)) return true;
        return false;
    }

    /// <summary>
    /// True when the target is within distance of the body point and a ray from the eye, 1.74 above
    /// the feet unless given, is clear. The ray stops 0.12 short of the target; a hit still passes
    /// if it is one of the four fruit plant blocks in the target's own cell.
    /// </summary>
    private bool FruitSightLine(Vector3 feet, Vector3 target, float distance, Vector3? viewEye = null)
    {
        if (!FruitActorWithin(feet, target, distance)) return false;
        Vector3 eye = viewEye ?? feet + new Vector3(0f, 1.74f, 0f);
        Vector3 toTarget = target - eye;
        float length = toTarget.Length();
        if (length < 0.001f) return true;
        int tx = (int)MathF.Floor(target.X), tz = (int)MathF.Floor(target.Z);
        // Loads the rectangle covering feet and target plus one block, clamped to columns 0 to
        // 16383, before the ray is cast.
        World.EnsureArea(Math.Max(0, Math.Min(tx, (int)feet.X) - 1), Math.Max(0, Math.Min(tz, (int)feet.Z) - 1),
                         Math.Min(16383, Math.Max(tx, (int)feet.X) + 1), Math.Min(16383, Math.Max(tz, (int)feet.Z) + 1));
        RayHit hit = VoxelRay.Cast(World, eye, toTarget, MathF.Max(0f, length - 0.12f));
        return !hit.Hit || (hit.Block is BlockType.Appelboom or BlockType.Sinaasappelboom or BlockType.Meloenplant or BlockType.Aardbeiplant) &&
               hit.X == tx && hit.Y == (int)MathF.Floor(target.Y) && hit.Z == tz;
    }

    /// <summary>
    /// Unlike FruitSightLine, the ray runs 0.02 past the block centre and must hit exactly that
    /// block, within Reach.
    /// </summary>
    private bool FruitBlockVisible(Vector3 feet, int x, int y, int z, Vector3? viewEye = null)
    {
        var center = new Vector3(x + 0.5f, y + 0.5f, z + 0.5f);
        if (!FruitActorWithin(feet, center, Reach)) return false;
        Vector3 eye = viewEye ?? feet + new Vector3(0f, 1.74f, 0f);
        Vector3 toBlock = center - eye;
        float length = toBlock.Length();
        if (length < 0.001f) return true;
        World.EnsureArea(Math.Max(0, Math.Min(x, (int)feet.X) - 1), Math.Max(0, Math.Min(z, (int)feet.Z) - 1),
                         Math.Min(16383, Math.Max(x, (int)feet.X) + 1), Math.Min(16383, Math.Max(z, (int)feet.Z) + 1));
        RayHit hit = VoxelRay.Cast(World, eye, toBlock, length + 0.02f);
        return hit.Hit && hit.X == x && hit.Y == y && hit.Z == z;
    }

    private Dictionary<int, int> FruitBakeryChest(FruitBakeryState bakery)
    {
        // A bakery's fruit lives in ChestInventories under its packed position; the chest is
        // created on first use.
        long key = PackPos(bakery.X, bakery.Y, bakery.Z);
        if (!ChestInventories.TryGetValue(key, out var chest))
            ChestInventories[key] = chest = new Dictionary<int, int>();
        return chest;
    }

    /// <summary>
    /// Sums items 20 to 23, each clamped to 0 through MaxStack. Example: {20:2, 21:-1, 23:1} gives
    /// 3.
    /// </summary>
    private static int FruitTotal(Dictionary<int, int> inventory)
    {
        int total = 0;
        for (int item = 20; item <= 23; item++)
            if (inventory.TryGetValue(item, out int count)) total += Math.Clamp(count, 0, MaxStack);
        return total;
    }

    /// <summary>
    /// Puts TrainFruitCargo back under the train chest key; the host calls this every tick.
    /// </summary>
    private void FruitCargoAlias() => ChestInventories[TrainFruitChestKey] = TrainFruitCargo;

    private void OnFruitIdentityChanged(int x, int y, int z)
    {
        // Skipped on a LAN client and while fruit is being loaded.
        if (!LanClientActive && !_fruitLoadInProgress) RegisterFruitSite(x, y, z);
    }

    /// <summary>
    /// Only hanging fruit of the site start to fall; their age is raised to ripe so they can be
    /// picked once down.
    /// </summary>
    private void DetachFruitFromSite(long key)
    {
        foreach (var fruit in _fruitDrops.Values)
        {
            if (fruit.Site == key && !fruit.Falling && !fruit.Grounded)
            {
                fruit.Falling = true;
                fruit.Age = MathF.Max(fruit.Age, FruitLogistics.GrowSeconds);
            }
        }
    }

    /// <summary>
    /// Syncs one cell with the site and bakery maps; unknown or out-of-world cells are ignored. A
    /// non-plant drops its site and releases its fruit, a changed plant type keeps the site but
    /// releases its fruit, and a new plant gets a site with one growing fruit per slot. Sites and
    /// bakeries together stay under 128.
    /// </summary>
    public void RegisterFruitSite(int x, int y, int z)
    {
        if (!World.InBounds(x, y, z) || !World.TryGetKnownBlock(x, y, z, out BlockType block)) return;
        long key = PackPos(x, y, z);
        if (block != BlockType.FruitBakkerij) _fruitBakeries.Remove(key);
        if (!FruitLogistics.IsPlant(block))
        {
            if (_fruitSites.Remove(key)) DetachFruitFromSite(key);
        }
        else if (_fruitSites.TryGetValue(key, out var existing))
        {
            if (existing.Block != block)
            {
                existing.Block = block;
                DetachFruitFromSite(key);
            }
        }
        else if (_fruitSites.Count + _fruitBakeries.Count < 128)
        {
            var site = new FruitSiteState { X = x, Y = y, Z = z, Block = block };
            _fruitSites[key] = site;
            for (int slot = 0; slot < FruitLogistics.Slots(block); slot++) AddGrowingFruit(key, site, slot, 0f);
        }
        if (block == BlockType.FruitBakkerij && !_fruitBakeries.ContainsKey(key) && _fruitSites.Count + _fruitBakeries.Count < 128)
            _fruitBakeries[key] = new FruitBakeryState { X = x, Y = y, Z = z };
        RefreshFruitViews();
    }

    private void AddGrowingFruit(long key, FruitSiteState site, int slot, float age)
    {
        // At 512 fruit or an exhausted id counter the slot simply stays empty; the next host tick
        // tries again.
        if (_fruitDrops.Count >= 512 || _nextFruitId == int.MaxValue) return;
        int id = _nextFruitId++;
        _fruitDrops[id] = new FruitState
        {
            Id = id, Item = FruitLogistics.ItemOf(site.Block), Slot = slot, Site = key,
            Pos = site.Center + FruitLogistics.HangingOffset(site.Block, slot), Age = age
        };
    }

    private void RefreshFruitViews()
    {
        _fruitViews.Clear();
        _fruitSiteViews.Clear();
        _fruitBakeryViews.Clear();
        foreach (var fruit in _fruitDrops.Values)
            _fruitViews.Add(new FruitView(fruit.Id, fruit.Item, fruit.Pos,
                FruitLogistics.FullScale(fruit.Item) * (0.2f + 0.8f * Math.Clamp(fruit.Age / FruitLogistics.GrowSeconds, 0f, 1f)),
                fruit.Age >= FruitLogistics.GrowSeconds, fruit.Falling, fruit.Grounded));
        foreach (var site in _fruitSites.Values)
            _fruitSiteViews.Add(new FruitSiteView(site.X, site.Y, site.Z, site.Block));
        foreach (var bakery in _fruitBakeries.Values)
            _fruitBakeryViews.Add(new FruitBakeryView(bakery.X, bakery.Y, bakery.Z, FruitTotal(FruitBakeryChest(bakery)),
                Math.Clamp(bakery.Elapsed / 8f, 0f, 1f), bakery.Running, bakery.Blocked));
    }

    public void UpdateFruitLogistics(float dt)
    {
        // Zero, negative or non-finite steps are ignored.
        if (!float.IsFinite(dt) || dt <= 0f) return;
        // A LAN client only asks the host to collect grounded fruit within 1.3 blocks (1.69 is 1.3
        // squared) of a point 0.25 above the feet, at most 4 requests per call, then waits 0.35
        // seconds.
        if (LanClientActive)
        {
            _fruitAutoPickupDelay = MathF.Max(0f, _fruitAutoPickupDelay - dt);
            if (_fruitAutoPickupDelay > 0f) return;
            int requested = 0;
            for (int slot = 1; slot <= Math.Clamp(LocalPlayers, 1, 4) && requested < 4; slot++)
            {
                if (!IsLocalPlayerActive(slot)) continue;
                Vector3 reachPoint = PlayerByIndex(slot).Position + new Vector3(0f, 0.25f, 0f);
                foreach (var view in _fruitViews)
                {
                    if (view.Grounded && Vector3.DistanceSquared(reachPoint, view.Position) < 1.6899998f &&
                        QueueFruitRequest(FruitAction.Collect, view.Id, 1, 0, 0, 0, slot) && ++requested >= 4) break;
                }
            }
            if (requested > 0) _fruitAutoPickupDelay = 0.35f;
            return;
        }
        // Caps the step at 60 seconds so a long pause does not drop fruit through blocks.
        dt = Math.Min(dt, 60f);
        FruitCargoAlias();
        AdvanceFruitEatCooldowns(dt);
        // Keys are gathered first because the dictionary cannot be changed while it is enumerated;
        // fruit of a removed site then fall in the loop below.
        var changedSites = new List<long>();
        foreach (var (key, site) in _fruitSites)
            if (World.TryGetKnownBlock(site.X, site.Y, site.Z, out BlockType now) && now != site.Block) changedSites.Add(key);
        foreach (long key in changedSites) _fruitSites.Remove(key);
        var lost = new List<int>();
        foreach (var fruit in _fruitDrops.Values)
        {
            if (!fruit.Falling && !fruit.Grounded)
            {
                fruit.Age += dt;
                // Fruit hang while their site exists and they are younger than 41 seconds, and are
                // moved to follow the site; otherwise they ripen and start falling.
                if (_fruitSites.TryGetValue(fruit.Site, out var hangSite) && fruit.Age < 41f)
                {
                    fruit.Pos = hangSite.Center + FruitLogistics.HangingOffset(hangSite.Block, fruit.Slot);
                    continue;
                }
                fruit.Age = MathF.Max(fruit.Age, FruitLogistics.GrowSeconds);
                fruit.Falling = true;
            }
            if (fruit.Grounded)
            {
                // A grounded fruit stays put when the factory supports it, when the block just
                // below its bottom is unknown, or when that block is solid; otherwise it starts
                // falling from rest.
                if (FactoryFruitSupported(fruit)) continue;
                int below = (int)MathF.Floor(fruit.Pos.Y - FruitLogistics.FullScale(fruit.Item) - 0.05f);
                if (!World.TryGetKnownBlock((int)fruit.Pos.X, below, (int)fruit.Pos.Z, out BlockType support) || BlockRegistry.IsSolid(support)) continue;
                fruit.Grounded = false;
                fruit.Falling = true;
                fruit.Velocity = 0f;
            }
            // Fruit in an unloaded column freeze until it loads.
            if (!World.TryGetKnownBlock((int)fruit.Pos.X, Math.Clamp((int)fruit.Pos.Y, 0, World.Height - 1), (int)fruit.Pos.Z, out _)) continue;
            float scale = FruitLogistics.FullScale(fruit.Item);
            float fromY = fruit.Pos.Y;
            // Gravity of 9.81 with falling speed capped at 18.
            fruit.Velocity = MathF.Max(-18f, fruit.Velocity - 9.81f * dt);
            float toY = fromY + fruit.Velocity * dt;
            // Scans the block rows the fruit's bottom sweeps this step. Example: fromY 10.4, scale
            // 0.3, velocity -6 and dt 0.1 give toY 9.8, rows 10 down to 9; a solid row 9 gives
            // restY 10.3, inside the range, so the fruit lands there.
            int top = Math.Min(World.Height - 1, (int)MathF.Floor(fromY - scale));
            int bottom = Math.Max(0, (int)MathF.Floor(toY - scale));
            bool landed = false;
            // Factory surfaces are tried before world blocks.
            if (TryLandFactoryFruit(fruit, fromY, toY)) continue;
            for (int by = top; by >= bottom; by--)
            {
                if (!BlockRegistry.IsSolid(World.Get((int)MathF.Floor(fruit.Pos.X), by, (int)MathF.Floor(fruit.Pos.Z)))) continue;
                float restY = by + 1 + scale;
                if (restY > fromY + 0.05f || restY < toY) continue;
                fruit.Pos.Y = restY;
                fruit.Velocity = 0f;
                fruit.Falling = false;
                fruit.Grounded = true;
                landed = true;
                break;
            }
            if (!landed) fruit.Pos.Y = toY;
            // Fruit below -0.5 are removed after the loop, since the dictionary is being
            // enumerated.
            if (fruit.Pos.Y < -0.5f) lost.Add(fruit.Id);
        }
        foreach (int id in lost) _fruitDrops.Remove(id);
        // Any slot of a live site without a hanging fruit gets a new one at age 0, so a picked or
        // dropped fruit is replaced on the next tick.
        var hanging = new HashSet<(long, int)>();
        foreach (var fruit in _fruitDrops.Values)
            if (!fruit.Falling && !fruit.Grounded) hanging.Add((fruit.Site, fruit.Slot));
        foreach (var (key, site) in _fruitSites)
            for (int slot = 0; slot < FruitLogistics.Slots(site.Block); slot++)
                if (!hanging.Contains((key, slot))) AddGrowingFruit(key, site, slot, 0f);
        UpdateFruitBakeries(dt);
        for (int slot = 1; slot <= Math.Clamp(LocalPlayers, 1, 4); slot++)
        {
            if (!IsLocalPlayerActive(slot)) continue;
            // Ids are gathered first because TryCollectFruit removes entries from _fruitDrops; it
            // still needs ripeness and a clear sight line.
            var nearby = new List<int>();
            Vector3 feet = PlayerByIndex(slot).Position;
            foreach (var fruit in _fruitDrops.Values)
                if (fruit.Grounded && Vector3.DistanceSquared(feet + new Vector3(0f, 0.25f, 0f), fruit.Pos) < 1.6899998f) nearby.Add(fruit.Id);
            foreach (int id in nearby) TryCollectFruit(id, slot);
        }
        RefreshFruitViews();
    }

    /// <summary>
    /// Returns the id of the nearest ripe fruit that is not falling, within radius of the body
    /// point and visible from the player's eye, or -1 when the slot is inactive, the radius is not
    /// a positive finite number or nothing qualifies.
    /// </summary>
    public int NearestFruitId(int localSlot = 1, float radius = 3.5f, bool requireLook = false)
    {
        if (!FruitLocalSlot(localSlot) || !FruitFinite(new Vector3(radius, 0, 0)) || radius <= 0f) return -1;
        int best = -1; float bestD = radius * radius;
        Vector3 feet = PlayerByIndex(localSlot).Position;
        foreach (var f in _fruitDrops.Values)
        {
            if (f.Age < FruitLogistics.GrowSeconds || f.Falling) continue;
            if (requireLook && !FruitLooksAt(localSlot, f.Pos, 0.8f)) continue;
            float d = Vector3.DistanceSquared(feet + new Vector3(0, 0.8f, 0), f.Pos);
            if (d < bestD && FruitSightLine(feet, f.Pos, radius, PlayerByIndex(localSlot).Eye)) { bestD = d; best = f.Id; }
        }
        return best;
    }
    public bool TryCollectFruit(int id, int localSlot = 1)
    {
        if (!FruitLocalSlot(localSlot)) return false;
        // A LAN client only queues the request; the host adds the fruit to the shared Inventory.
        if (LanClientActive) return QueueFruitRequest(FruitAction.Collect, id, 1, 0, 0, 0, localSlot);
        var p = PlayerByIndex(localSlot);
        return TryCollectFruitFromEye(id, p.Position, Inventory, p.Eye);
    }
    /// <summary>
    /// For callers with their own inventory; the eye defaults to 1.74 above the feet.
    /// </summary>
    public bool TryCollectFruitFrom(int id, Vector3 feet, Dictionary<int, int> inventory) =>
        TryCollectFruitFromEye(id, feet, inventory, feet + new Vector3(0, 1.74f, 0));

    private bool TryCollectFruitFromEye(int id, Vector3 feet, Dictionary<int, int> inventory,
                                        Vector3 eye)
    {
        // Refuses on a client, for a missing, falling or unripe fruit, or without a clear sight
        // line within 3.5 blocks.
        if (LanClientActive || inventory == null || !_fruitDrops.TryGetValue(id, out var f) ||
            f.Falling || f.Age < FruitLogistics.GrowSeconds || !FruitSightLine(feet, f.Pos, 3.5f, eye)) return false;
        int count = inventory.TryGetValue(f.Item, out var existing) ? existing : 0;
        // A negative count or a full stack refuses the pickup and leaves the fruit in place.
        if (count < 0 || count >= MaxStack) return false;
        _fruitDrops.Remove(id); inventory[f.Item] = count + 1;
        // The counter stops at int.MaxValue instead of wrapping.
        if (FruitCollected < int.MaxValue) FruitCollected++;
        ChestDirty = true;
        LastCraft = $"{CraftingDb.ItemNames[f.Item]} opgeraapt! Leg fruit in de treinkist en breng het naar de fruitfabriek.";
        RefreshFruitViews(); return true;
    }
    /// <summary>
    /// Returns a reason text, or an empty string when the slot may eat now; on a client it checks
    /// the local Inventory, not the host's.
    /// </summary>
    public string? FruitEatingUnavailableReason(int itemId, int localSlot = 1)
    {
        if (!FruitLocalSlot(localSlot) || !FruitLogistics.IsFruit(itemId)) return "Dit kun je niet eten.";
        if (!Inventory.TryGetValue(itemId, out int count) || count <= 0)
            return "Je hebt dit fruit nog niet verzameld.";
        return _fruitEatCooldown[localSlot] > 0f ? "Even wachten op je volgende hap." : "";
    }
    public bool TryEatFruit(int itemId, int localSlot = 1)
    {
        // The cooldown is checked before queueing, but only the host path below sets it after a
        // successful bite.
        if (!FruitLocalSlot(localSlot) || _fruitEatCooldown[localSlot] > 0f) return false;
        if (LanClientActive) return QueueFruitRequest(FruitAction.Eat, itemId, 1, 0, 0, 0, localSlot);
        if (!TryEatFruitFrom(itemId, Inventory)) return false;
        _fruitEatCooldown[localSlot] = CakeBiteCooldown; return true;
    }
    public bool TryEatFruitFrom(int itemId, Dictionary<int, int> inventory)
    {
        // Counts of zero or below, or above MaxStack, are refused.
        if (LanClientActive || !FruitLogistics.IsFruit(itemId) || inventory == null ||
            !inventory.TryGetValue(itemId, out int count) || count <= 0 || count > MaxStack) return false;
        inventory[itemId] = count - 1;
        // The if guards only the counter; the note pitch and NoteHits change on every successful
        // bite.
        if (FruitEaten < int.MaxValue) FruitEaten++; LastNoteHz = 659.25f; NoteHits++;
        ChestDirty = true;
        LastCraft = $"Mmm, {CraftingDb.ItemNames[itemId].ToLowerInvariant()} gegeten!"; return true;
    }
}
