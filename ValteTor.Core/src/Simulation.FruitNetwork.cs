/*
 * Loads, checks and prunes the fruit-logistics state, and carries fruit actions and state between
 * a LAN host and its clients. Save lines are parsed one at a time by ReadFruitLogisticsLine, after
 * ResetFruitLogisticsForLoad has cleared the old state. FinishFruitLogisticsLoad then drops sites,
 * bakeries and hanging drops that no longer match the world. A client queues numbered requests,
 * resends them in each input until the host echoes them, and rebuilds its state from host
 * snapshots made of the same save lines, rolling back if any line is rejected. The host replays
 * only new sequences per peer slot against a per-visitor bag and stores one reply per identity.
 */
using System.Globalization;
using System.Numerics;
namespace ValteTor.Core;

public sealed partial class Simulation
{
    public bool ReadFruitLogisticsLine(string key, string value)
    {
        // Each case checks every field before it writes anything, so a rejected line leaves the
        // simulation unchanged; the 600-character cap bounds the split work for one line.
        if (key == null || value == null || value.Length > 600) return false;
        string[] p = value.Split('|');
        CultureInfo c = CultureInfo.InvariantCulture;
        // The local functions share one PartsScope by ref, so every field read goes through the
        // same split fields and invariant culture; a vector takes three consecutive fields
        // starting at the given index.
        var parts = new PartsScope { fields = p, culture = c };
        bool TryLineInt(int i, out int n) => TryPartInt(i, out n, ref parts);
        bool TryLineFloat(int i, out float n) => TryPartFloat(i, out n, ref parts);
        bool TryLineVector(int start, out Vector3 v) => TryPartVector(start, out v, ref parts);
        // Keys are matched case-insensitively here, so a saved "fruitMeta" line reaches the
        // "fruitmeta" case.
        switch (key.ToLowerInvariant())
        {
            case "fruitmeta":
                // Layout starter|nextId|collected|eaten|baked; for example "1|42|10|3|0" marks the
                // starter as made, lifts the id counter to at least 42 and sets the three counters
                // to 10, 3 and 0. nextId must lie between 1 and int.MaxValue - 1.
                if (p.Length != 5 || !TryLineInt(0, out int starter) ||
                    starter is < 0 or > 1 || !TryLineInt(1, out int nextId) ||
                    nextId < 1 || nextId == int.MaxValue || !TryLineInt(2, out int collected) ||
                    collected < 0 || !TryLineInt(3, out int eaten) || eaten < 0 ||
                    !TryLineInt(4, out int baked) || baked < 0)
                    return false;
                _fruitStarterMade = starter == 1;
                // Math.Max keeps the id counter from moving backwards when drop lines read earlier
                // have already raised it beyond the meta value.
                _nextFruitId = Math.Max(_nextFruitId, nextId);
                FruitCollected = collected;
                FruitEaten = eaten;
                FruitCakesBaked = baked;
                return true;
            case "fruitstation":
            case "fruitfactory":
                // Both keys share one x|y|z layout; the case-insensitive Equals decides which
                // position receives it.
                if (p.Length != 3 || !TryLineVector(0, out Vector3 pos)) return false;
                if (key.Equals("fruitstation", StringComparison.OrdinalIgnoreCase))
                    FruitStationPosition = pos;
                else FruitFactoryPosition = pos;
                return true;
            case "fruitsite":
                // Sites and bakeries share a combined cap of 128 entries. The block must fit in a
                // byte and be a plant type.
                if (p.Length != 4 || !TryLineInt(0, out int siteX) || !TryLineInt(1, out int siteY) ||
                    !TryLineInt(2, out int siteZ) || !TryLineInt(3, out int siteBlock) ||
                    !World.InBounds(siteX, siteY, siteZ) || siteBlock is < 0 or > byte.MaxValue ||
                    !FruitLogistics.IsPlant((BlockType)(byte)siteBlock) ||
                    _fruitSites.Count + _fruitBakeries.Count >= 128)
                    return false;
                // Positions are packed into one long key, and a second line for the same cell is
                // rejected instead of overwriting the first.
                long sitePos = PackPos(siteX, siteY, siteZ);
                if (_fruitSites.ContainsKey(sitePos)) return false;
                _fruitSites[sitePos] = new FruitSiteState
                {
                    X = siteX,
                    Y = siteY,
                    Z = siteZ,
                    Block = (BlockType)(byte)siteBlock
                };
                return true;
            case "fruitdrop":
                // Layout id|item|siteKey|slot|x|y|z|age|velocity|falling|grounded. Ids are unique
                // and at most 512 drops load. A drop cannot be both falling and grounded, and one
                // that is either must already be at least GrowSeconds old.
                if (p.Length != 11 || !TryLineInt(0, out int dropId) || dropId < 1 ||
                    dropId == int.MaxValue || _fruitDrops.ContainsKey(dropId) ||
                    _fruitDrops.Count >= 512 || !TryLineInt(1, out int dropItem) ||
                    !FruitLogistics.IsFruit(dropItem) ||
                    !long.TryParse(p[2], NumberStyles.Integer, c, out long dropSite) ||
                    !TryLineInt(3, out int dropSlot) || dropSlot < 0 || dropSlot > 3 ||
                    !TryLineVector(4, out Vector3 dropPos) || !TryLineFloat(7, out float dropAge) ||
                    dropAge < 0f || dropAge > 3600f || !TryLineFloat(8, out float dropVelocity) ||
                    dropVelocity < -18f || dropVelocity > 0f || !TryLineInt(9, out int dropFalling) ||
                    dropFalling is < 0 or > 1 || !TryLineInt(10, out int dropGrounded) ||
                    dropGrounded is < 0 or > 1 || dropFalling + dropGrounded > 1 ||
                    ((dropFalling == 1 || dropGrounded == 1) && dropAge < FruitLogistics.GrowSeconds))
                    return false;
                _fruitDrops[dropId] = new FruitState
                {
                    Id = dropId,
                    Item = dropItem,
                    Site = dropSite,
                    Slot = dropSlot,
                    Pos = dropPos,
                    Age = dropAge,
                    Velocity = dropVelocity,
                    Falling = dropFalling == 1,
                    Grounded = dropGrounded == 1
                };
                // dropId + 1 cannot overflow because int.MaxValue was rejected; for example, drop
                // 41 lifts the next id to at least 42.
                _nextFruitId = Math.Max(_nextFruitId, dropId + 1);
                return true;
            case "fruitbake":
                // Nine fields, or ten with a trailing blocked flag. Elapsed baking time ranges
                // from 0 to 8 and shares the 128-entry cap with sites.
                if (p.Length is not (9 or 10) || !TryLineInt(0, out int bakeX) ||
                    !TryLineInt(1, out int bakeY) || !TryLineInt(2, out int bakeZ) ||
                    !World.InBounds(bakeX, bakeY, bakeZ) || !TryLineFloat(3, out float bakeElapsed) ||
                    bakeElapsed is < 0f or > 8f || !TryLineInt(4, out int bakeRunning) ||
                    bakeRunning is < 0 or > 1 ||
                    _fruitSites.Count + _fruitBakeries.Count >= 128)
                    return false;
                var bakery = new FruitBakeryState
                {
                    X = bakeX,
                    Y = bakeY,
                    Z = bakeZ,
                    Elapsed = bakeElapsed,
                    Running = bakeRunning == 1
                };
                // Fields 5 to 8 hold four ingredient counts of 0 to 3 each. A running bakery must
                // hold exactly three in total, and an idle one none and zero elapsed time. For
                // example, 1|1|1|0 passes while running, but 2|0|0|0 also sums to 2 and is
                // rejected.
                int ingredients = 0;
                for (int slot = 0; slot < 4; slot++)
                {
                    if (!TryLineInt(5 + slot, out int ingredient) ||
                        ingredient is < 0 or > 3)
                        return false;
                    bakery.Ingredients[slot] = ingredient;
                    ingredients += ingredient;
                }
                if ((bakeRunning == 1 && ingredients != 3) ||
                    (bakeRunning == 0 && (ingredients != 0 || bakeElapsed != 0f)))
                    return false;
                if (p.Length == 10)
                {
                    // Blocked is accepted only for a running bakery whose elapsed time is exactly
                    // 8, the top of its range.
                    if (!TryLineInt(9, out int bakeBlocked) ||
                        bakeBlocked is < 0 or > 1 || (bakeBlocked == 1 &&
                        (bakeRunning != 1 || bakeElapsed != 8f))) return false;
                    bakery.Blocked = bakeBlocked == 1;
                }
                long bakeryKey = PackPos(bakeX, bakeY, bakeZ);
                if (_fruitBakeries.ContainsKey(bakeryKey)) return false;
                _fruitBakeries[bakeryKey] = bakery;
                return true;
            case "fruitcargo":
                // Each fruit item may appear once per load, with a count from 0 to MaxStack.
                if (p.Length != 2 || !TryLineInt(0, out int cargoItem) ||
                    !FruitLogistics.IsFruit(cargoItem) || !TryLineInt(1, out int cargoCount) ||
                    cargoCount < 0 || cargoCount > MaxStack || TrainFruitCargo.ContainsKey(cargoItem))
                    return false;
                TrainFruitCargo[cargoItem] = cargoCount;
                return true;
            case "fruitchest":
                if (p.Length != 5 || !TryLineInt(0, out int chestX) || !TryLineInt(1, out int chestY) ||
                    !TryLineInt(2, out int chestZ) || !World.InBounds(chestX, chestY, chestZ) ||
                    !TryLineInt(3, out int chestItem) || !FruitLogistics.IsFruit(chestItem) ||
                    !TryLineInt(4, out int chestCount) || chestCount < 0 || chestCount > MaxStack)
                    return false;
                long chestKey = PackPos(chestX, chestY, chestZ);
                // At most 512 distinct chest positions per load. A position already seen may
                // repeat, so one chest can receive a line for each fruit item.
                if (!_fruitLoadedChestKeys.Contains(chestKey) &&
                    _fruitLoadedChestKeys.Count >= 512)
                    return false;
                // A chest inventory is created on demand when the position has none yet.
                if (!ChestInventories.TryGetValue(chestKey, out var chest))
                    ChestInventories[chestKey] = chest = new Dictionary<int, int>();
                _fruitLoadedChestKeys.Add(chestKey);
                // This overwrites only this item's count; other items in the chest are left as
                // they are.
                chest[chestItem] = chestCount;
                return true;
            default: return false;
        }
    }

    public void FinishFruitLogisticsLoad()
    {
        // Pruning below runs in order: sites first, then bakeries, then drops. The drop check
        // depends on the sites that survive.
        _fruitLoadInProgress = false;
        var staleSites = new List<long>();
        foreach (var pair in _fruitSites)
        {
            FruitSiteState site = pair.Value;
            // A site is dropped only when the world reports a known block that differs; when the
            // block cannot be read, the site is kept.
            if (World.TryGetKnownBlock(site.X, site.Y, site.Z, out BlockType actual) &&
                actual != site.Block)
                staleSites.Add(pair.Key);
        }
        // Keys are gathered first because a dictionary cannot be changed while it is being
        // enumerated.
        foreach (long key in staleSites) _fruitSites.Remove(key);
        var staleBakeries = new List<long>();
        foreach (var pair in _fruitBakeries)
        {
            FruitBakeryState bakery = pair.Value;
            if (World.TryGetKnownBlock(bakery.X, bakery.Y, bakery.Z, out BlockType actual) &&
                actual != BlockType.FruitBakkerij) staleBakeries.Add(pair.Key);
        }
        foreach (long key in staleBakeries) _fruitBakeries.Remove(key);
        var staleDrops = new List<int>();
        // Falling and grounded drops are kept unchecked. A hanging drop must belong to a surviving
        // site whose plant gives that item, sit in a slot the plant has, and lie within 0.2 units
        // (0.04 squared) of its hanging position.
        foreach (FruitState drop in _fruitDrops.Values)
        {
            if (drop.Falling || drop.Grounded) continue;
            if (!_fruitSites.TryGetValue(drop.Site, out FruitSiteState site) ||
                drop.Item != FruitLogistics.ItemOf(site.Block) ||
                drop.Slot >= FruitLogistics.Slots(site.Block) ||
                Vector3.DistanceSquared(drop.Pos, site.Center +
                FruitLogistics.HangingOffset(site.Block, drop.Slot)) > 0.04f)
                staleDrops.Add(drop.Id);
        }
        foreach (int id in staleDrops) _fruitDrops.Remove(id);
        FruitCargoAlias();
        RefreshFruitViews();
    }
    public int PendingFruitRequestCount => _pendingFruitRequests.Count;

    /// <summary>
    /// Only a LAN client may queue, and only for a valid local slot, with fewer than 256 requests
    /// pending. Sequences are pre-incremented, so the first request gets 1.
    /// </summary>
    public bool QueueFruitRequest(FruitAction action, int itemId, int count,
        int x, int y, int z, int localSlot)
    {
        if (!LanClientActive || !FruitLocalSlot(localSlot) ||
            _pendingFruitRequests.Count >= 256 ||
            _nextFruitSequence == int.MaxValue)
            return false;
        // A second Collect for the same item is refused while one is still pending.
        if (action == FruitAction.Collect && _pendingFruitRequests.Any(
                p => p.Action == action && p.ItemId == itemId))
            return false;
        _pendingFruitRequests.Add(new NetFruitRequest(
            ++_nextFruitSequence, (byte)localSlot, action, itemId, count, x, y, z));
        LastCraft = "Fruitactie naar de host gestuurd…";
        return true;
    }

    /// <summary>
    /// Sends at most the 32 oldest pending requests; they stay queued and are sent again with every
    /// input until AcknowledgeFruitInput sees them echoed.
    /// </summary>
    public void PopulateFruitInput(ref NetInput input)
        => input.FruitRequests = _pendingFruitRequests.Count == 0 ? null :
           _pendingFruitRequests.GetRange(0, Math.Min(32,
               _pendingFruitRequests.Count));

    /// <summary>
    /// Matching is by sequence only, so every pending entry with an echoed sequence is removed.
    /// </summary>
    public void AcknowledgeFruitInput(NetInput input)
    {
        if (input.FruitRequests == null) return;
        foreach (NetFruitRequest echoed in input.FruitRequests)
            _pendingFruitRequests.RemoveAll(p => p.Sequence == echoed.Sequence);
    }

    /// <summary>
    /// Clears the client queue and all sequence tracking; ResetNetworkFruitStorage also drops the
    /// host's visitor bags and replies.
    /// </summary>
    public void ClearNetworkFruitState()
    {
        _pendingFruitRequests.Clear();
        _lastPeerFruitSequence.Clear();
        _lastFruitReplySequence = 0;
    }

    public void ResetNetworkFruitStorage()
    {
        ClearNetworkFruitState(); _visitorFruitBags.Clear(); _fruitReplies.Clear();
    }

    /// <summary>
    /// A null list counts as no active peers. A removed slot later reads as sequence 0, so a
    /// returning peer's numbering is accepted from the start.
    /// </summary>
    public void ForgetInactiveFruitPeers(
        IReadOnlyList<(int Slot, string Name, NetInput Input)>? peers)
    {
        var active = peers == null ? new HashSet<int>() :
            peers.Select(p => p.Slot).ToHashSet();
        foreach (int slot in _lastPeerFruitSequence.Keys.ToArray())
            if (!active.Contains(slot)) _lastPeerFruitSequence.Remove(slot);
    }

    /// <summary>
    /// Returns null for an identity that TryFigureVisitorIdentity rejects, or when a new bag would
    /// exceed 128. A new bag is stored, so later calls return the same dictionary.
    /// </summary>
    public Dictionary<int, int>? NetworkFruitBag(string identity)
    {
        if (!TryFigureVisitorIdentity(identity, out string id))
            return null;
        if (!_visitorFruitBags.TryGetValue(id, out Dictionary<int, int>? bag))
        {
            if (_visitorFruitBags.Count >=
                128) return null;
            _visitorFruitBags[id] = bag = new Dictionary<int, int>();
        }
        return bag;
    }

    /// <summary>
    /// Slot 1 acts at input.Pos. Slots 2 to 4 need at most three finders, each with a distinct slot
    /// from 2 to 4 and a finite position, and exactly one of them must match. For example, finders
    /// for slots 2 and 3 and a request for slot 3 give that finder's position, with matches equal
    /// to 1.
    /// </summary>
    private static bool TryFruitNetworkActor(NetInput input, byte slot, out Vector3 feet)
    {
        feet = input.Pos;
        if (!FruitFinite(feet) || slot is < 1 or > 4) return false;
        if (slot == 1) return true;
        if (input.LocalFigureFinders == null ||
            input.LocalFigureFinders.Count > 3) return false;
        int mask = 0, matches = 0;
        foreach (NetFigureFinder finder in input.LocalFigureFinders)
        {
            if (finder.LocalSlot is < 2 or > 4 || (mask & (1 << finder.LocalSlot)) != 0 ||
                !FruitFinite(finder.Pos)) return false;
            mask |= 1 << finder.LocalSlot;
            if (finder.LocalSlot == slot) { feet = finder.Pos; matches++; }
        }
        return matches == 1;
    }

    /// <summary>
    /// Host only. The result counts the requests whose action returned true, not the requests seen.
    /// </summary>
    public int ApplyNetworkFruitActions(NetInput input, int peerSlot = 0)
    {
        if (!LanHostActive || !input.MatchesWorld(World) ||
            input.FruitRequests == null ||
            input.FruitRequests.Count > 256 ||
            peerSlot is < 0 or > 256 ||
            !TryFigureVisitorIdentity(input.FigureVisitorIdentity, out string identity))
            return 0;
        Dictionary<int, int>? bag = NetworkFruitBag(identity);
        if (bag == null) return 0;
        int lastSequence = _lastPeerFruitSequence.GetValueOrDefault(peerSlot);
        int handled = 0;
        foreach (NetFruitRequest request in input.FruitRequests)
        {
            // Sequences at or below the last one handled are replays of resent requests. For
            // example, with last 7 and incoming 6, 7, 8, 9, only 8 and 9 run and last becomes 9.
            // The sequence is consumed even when the actor cannot be found.
            if (request.Sequence <= lastSequence) continue;
            lastSequence = request.Sequence;
            if (!TryFruitNetworkActor(input, request.LocalSlot, out Vector3 actor))
            { _fruitReplies[identity] = (request.Sequence,
                "Fruitactie niet uitgevoerd: de host ziet deze speler nog niet. Probeer het opnieuw."); continue; }
            // The host's status message, version and age are saved and the message is cleared, so
            // any message the action sets can be captured as the visitor's result.
            string before = _lastCraftMsg;
            string consequence = "";
            int beforeVersion = LastCraftVersion;
            float beforeAge = LastCraftAge;
            _lastCraftMsg = "";
            bool moved;
            try
            {
                moved = request.Action switch
                {
                    FruitAction.Collect => TryCollectFruitFrom(request.ItemId, actor, bag),
                    FruitAction.Eat => TryEatFruitFrom(request.ItemId, bag),
                    FruitAction.LoadTrain => TryTransferTrainFruitFrom(
                        request.ItemId, request.Count, true, actor, bag),
                    FruitAction.UnloadTrain => TryTransferTrainFruitFrom(
                        request.ItemId, request.Count, false, actor, bag),
                    FruitAction.ChestDeposit => TryChestFruitTransferFrom(
                        request.X, request.Y, request.Z, request.ItemId,
                        request.Count, true, actor, bag),
                    FruitAction.ChestWithdraw => TryChestFruitTransferFrom(
                        request.X, request.Y, request.Z, request.ItemId,
                        request.Count, false, actor, bag),
                    FruitAction.DeliverTrain => TryDeliverTrainFruitFrom(
                        request.X, request.Y, request.Z, actor),
                    FruitAction.StartBake => TryStartFruitBakeFrom(
                        request.X, request.Y, request.Z, actor),
                    _ => false
                };
            }
            finally
            {
                // The finally block restores the host's own status when the action set no new
                // message, so a silent visitor action leaves the host display untouched.
                consequence = _lastCraftMsg;
                if (string.IsNullOrEmpty(consequence) || consequence == before)
                { _lastCraftMsg = before; LastCraftVersion = beforeVersion;
                    LastCraftAge = beforeAge; }
            }
            // The reply prefers the action's own message, then a generic success text, then the
            // per-action failure text.
            string visitorMessage = !string.IsNullOrEmpty(consequence) ? consequence :
                moved ? "Fruit verplaatst." : FruitActionFailureMessage(request.Action);
            _fruitReplies[identity] = (request.Sequence, visitorMessage);
            if (moved) handled++;
        }
        // Stored once after the loop, so the next input only needs to carry sequences above the
        // highest one seen here.
        _lastPeerFruitSequence[peerSlot] = lastSequence;
        return handled;
    }

    private static string FruitActionFailureMessage(FruitAction action) => action switch
    {
        FruitAction.Collect => "Fruit niet opgeraapt. Kies rijp fruit dichtbij met vrij zicht en ruimte in je tas.",
        FruitAction.Eat => "Geen fruit gegeten. Je hebt deze vrucht niet in je tas.",
        FruitAction.LoadTrain => "Fruit niet geladen. Stop de trein dichtbij en controleer je tas en de vrije ruimte in de treinkist.",
        FruitAction.UnloadTrain => "Fruit niet meegenomen. Stop de trein dichtbij en controleer de treinkist en de vrije ruimte in je tas.",
        FruitAction.ChestDeposit => "Fruit niet opgeslagen. Kom dichter bij de opslag en controleer je tas en de vrije ruimte.",
        FruitAction.ChestWithdraw => "Fruit niet meegenomen. Kom dichter bij de opslag en controleer de voorraad en de vrije ruimte in je tas.",
        FruitAction.DeliverTrain => "Fruit niet afgeleverd. Stop de trein bij de oven en controleer de lading en de vrije ruimte in de opslag.",
        FruitAction.StartBake => "Bakken niet gestart. Kom dichter bij de oven en leg 3 vruchten in de opslag.",
        _ => "Fruitactie niet uitgevoerd. Probeer het opnieuw."
    };

    /// <summary>
    /// The shared state reuses the save lines. Each visitor bag reports items 20 to 23 and its
    /// latest reply; a missing reply gives sequence 0 and an empty message.
    /// </summary>
    public void PopulateFruitSnapshot(NetSnapshot snapshot)
    {
        if (snapshot == null) return;
        snapshot.HasFruitState = true;
        snapshot.FruitState.Clear();
        snapshot.FruitState.AddRange(SaveFruitLogisticsLines());
        snapshot.FruitBags.Clear();
        foreach (var pair in _visitorFruitBags)
        {
            var bag = pair.Value;
            var reply = _fruitReplies.GetValueOrDefault(pair.Key);
            snapshot.FruitBags.Add(new NetFruitBag(pair.Key,
                bag.GetValueOrDefault(20),
                bag.GetValueOrDefault(21),
                bag.GetValueOrDefault(22),
                bag.GetValueOrDefault(23),
                reply.Sequence, reply.Message ?? ""));
        }
    }

    /// <summary>
    /// Removes only the fruit entries 20 to 23 from every chest, leaving other items in place;
    /// chests emptied this way stay in the dictionary.
    /// </summary>
    private void ClearFruitChestCounts()
    {
        foreach (var chest in ChestInventories.Values)
            for (int item = 20; item <= 23; item++)
                chest.Remove(item);
    }

    /// <summary>
    /// Client only. It caps lines and bags and requires exactly one line keyed "fruitMeta", matched
    /// case-sensitively here. Bag identities must already be in the form TryFigureVisitorIdentity
    /// returns and must be unique, with counts from 0 to MaxStack and a message of at most 300
    /// characters.
    /// </summary>
    public bool ApplyNetworkFruitSnapshot(NetSnapshot snapshot)
    {
        if (!LanClientActive || snapshot == null || !snapshot.HasFruitState ||
            !snapshot.MatchesWorld(World) || snapshot.FruitState.Count > 2800 ||
            snapshot.FruitBags.Count > 128) return false;
        if (snapshot.FruitState.Count(p => p.Key == "fruitMeta") != 1) return false;
        var bagIdentities = new HashSet<string>();
        foreach (NetFruitBag bag in snapshot.FruitBags)
            if (!TryFigureVisitorIdentity(bag.Identity, out string id) || id != bag.Identity ||
                !bagIdentities.Add(id) || bag.Sequence < 0 || bag.Message == null ||
                bag.Message.Length > 300 || bag.Apples is < 0 or > MaxStack ||
                bag.Melons is < 0 or > MaxStack || bag.Oranges is < 0 or > MaxStack ||
                bag.Strawberries is < 0 or > MaxStack) return false;
        // The chest keys and current lines are captured before the reset so a rejected snapshot
        // can be rolled back.
        var beforeChests = ChestInventories.Keys.ToHashSet();
        var oldLines = SaveFruitLogisticsLines().ToArray();
        ResetFruitLogisticsForLoad(); ClearFruitChestCounts();
        bool accepted = true;
        foreach (var line in snapshot.FruitState)
            if (!ReadFruitLogisticsLine(line.Key, line.Value)) { accepted = false; break; }
        if (!accepted)
        {
            // Rollback reloads the saved lines, then removes chests that the partial load created
            // and left empty.
            ResetFruitLogisticsForLoad(); ClearFruitChestCounts();
            foreach (var line in oldLines) ReadFruitLogisticsLine(line.Key, line.Value);
            FinishFruitLogisticsLoad();
            foreach (long key in ChestInventories.Keys.ToArray())
                if (!beforeChests.Contains(key) && ChestInventories[key].Count == 0)
                    ChestInventories.Remove(key);
            return false;
        }
        FinishFruitLogisticsLoad();
        // Only this client's own bag is copied into Inventory, as item ids 20 to 23.
        if (TryFigureVisitorIdentity(FigureVisitorIdentity, out string identity))
            foreach (NetFruitBag bag in snapshot.FruitBags)
                if (bag.Identity == identity)
                {
                    Inventory[20] = bag.Apples;
                    Inventory[21] = bag.Melons;
                    Inventory[22] = bag.Oranges;
                    Inventory[23] = bag.Strawberries;
                    // Raising the counter to the host's reply sequence keeps new requests numbered
                    // above ones the host has already handled.
                    _nextFruitSequence = Math.Max(_nextFruitSequence, bag.Sequence);
                    // A reply message is shown once per sequence, so repeated snapshots do not
                    // show it again.
                    if (bag.Sequence > _lastFruitReplySequence)
                    {
                        _lastFruitReplySequence = bag.Sequence;
                        if (!string.IsNullOrEmpty(bag.Message)) LastCraft = bag.Message;
                    }
                    CraftPickerDirty = BlockBookDirty = ChestDirty = true; break;
                }
        return true;
    }

    public IEnumerable<KeyValuePair<string, string>> SaveNetworkFruitLines()
    {
        foreach (var pair in _visitorFruitBags)
        {
            var bag = pair.Value;
            // Writes one line per visitor: identity followed by the counts of items 20 to 23,
            // separated by "|".
            yield return new KeyValuePair<string, string>("fruitVisitor",
                $"{pair.Key}|{bag.GetValueOrDefault(20)}|" +
                $"{bag.GetValueOrDefault(21)}|" +
                $"{bag.GetValueOrDefault(22)}|" +
                $"{bag.GetValueOrDefault(23)}");
        }
    }

    public bool ReadNetworkFruitLine(string key, string value)
    {
        // The key is compared exactly here and the value is capped at 120 characters. Identities
        // must be unique, with at most 128 bags.
        if (key != "fruitvisitor" || value == null || value.Length > 120) return false;
        string[] p = value.Split('|');
        if (p.Length != 5 || !TryFigureVisitorIdentity(p[0], out string identity) ||
            _visitorFruitBags.ContainsKey(identity) || _visitorFruitBags.Count >= 128)
            return false;
        var bag = new Dictionary<int, int>();
        // Fields 1 to 4 map to items 20 to 23 through 19 + i; for example, "id|3|0|5|1" gives
        // {20:3, 21:0, 22:5, 23:1}. One bad count rejects the whole line.
        for (int i = 1; i <= 4; i++)
            if (!int.TryParse(p[i], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out int amount) || amount < 0 || amount > MaxStack) return false;
            else bag[19 + i] = amount;
        _visitorFruitBags.Add(identity, bag); return true;
    }

    private void AdvanceFruitStorageUi(float dt)
    {
        if (!FruitStorageOpen) return;
        _fruitStorageUiClock += dt;
        // Marks the chest view for refresh every 0.25 seconds while storage is open. The clock
        // resets to zero, so leftover time is dropped.
        if (_fruitStorageUiClock >= 0.25f) { _fruitStorageUiClock = 0f; ChestDirty = true; }
    }

    private bool FruitLooksAt(int localSlot, Vector3 point, float dot = 0.8f)
    {
        // Slots other than 2, 3 and 4 use the main camera.
        Camera camera = localSlot switch { 2 => Camera2, 3 => Camera3, 4 => Camera4, _ => Camera };
        Vector3 toward = point - PlayerByIndex(localSlot).Eye;
        // A point within about 0.32 units of the eye (0.1 squared) always counts as looked at.
        // Otherwise the view direction must be within the cosine limit; the default 0.8 allows
        // about 36.9 degrees.
        return toward.LengthSquared() < 0.1f || Vector3.Dot(Vector3.Normalize(toward), camera.Forward) > dot;
    }

    private NearbyFruitTarget SelectNearbyFruitTarget(int localSlot, bool requireLook)
    {
        // Returns default, meaning no target, for an invalid slot or while a minigame runs. The
        // order of checks sets priority: a bakery in the crosshair, then the nearest fruit within
        // 3.5, then the nearest visible bakery, then the train cart if it is closer.
        if (!FruitLocalSlot(localSlot) || AnyMiniGameActive) return default;
        Player player = PlayerByIndex(localSlot);
        Vector3 feet = player.Position;
        Camera camera = localSlot switch
        {
            2 => Camera2, 3 => Camera3, 4 => Camera4, _ => Camera
        };
        RayHit hit = VoxelRay.Cast(World, player.Eye, camera.Forward, Reach);
        if (hit.Hit && IsInteractiveTarget(hit.X, hit.Y, hit.Z))
        {
            // Any other interactive block under the crosshair ends the search with no target
            // instead of falling through to the later checks.
            if (hit.Block != BlockType.FruitBakkerij) return default;
            long bakeryKey = PackPos(hit.X, hit.Y, hit.Z);
            // A bakery hit but not yet recorded is passed to RegisterFruitSite and then looked up
            // again.
            if (!_fruitBakeries.ContainsKey(bakeryKey))
                RegisterFruitSite(hit.X, hit.Y, hit.Z);
            if (_fruitBakeries.TryGetValue(bakeryKey, out FruitBakeryState target) &&
                FruitBlockVisible(feet, target.X, target.Y, target.Z, player.Eye))
                return new NearbyFruitTarget(NearbyFruitKind.Bakery, 0, target);
        }
        int fruit = NearestFruitId(localSlot,
            3.5f, requireLook);
        if (fruit > 0) return new NearbyFruitTarget(NearbyFruitKind.Fruit, fruit);
        NearbyFruitTarget best = default;
        float bestDistance = float.PositiveInfinity;
        foreach (FruitBakeryState bakery in _fruitBakeries.Values)
        {
            // The live world block is checked, so a recorded bakery whose block has changed is
            // skipped.
            if (World.Get(bakery.X, bakery.Y, bakery.Z) != BlockType.FruitBakkerij)
                continue;
            if (requireLook && !FruitLooksAt(localSlot, bakery.Center, 0.7f)) continue;
            if (!FruitBlockVisible(feet, bakery.X, bakery.Y, bakery.Z, player.Eye)) continue;
            float distance = FruitDistanceSquared(bakery.Center, feet);
            if (distance >= bestDistance) continue;
            bestDistance = distance;
            best = new NearbyFruitTarget(NearbyFruitKind.Bakery, 0, bakery);
        }
        // The cart is aimed at half a unit above its position. It also needs finite position and
        // speed, to be within 4.5 of the feet, and a clear line of sight.
        Vector3 cart = TrainCartPos + new Vector3(0f, 0.5f, 0f);
        if (TrainCartAlive && FruitFinite(TrainCartPos) && float.IsFinite(TrainCartSpeed) &&
            FruitActorWithin(feet, TrainCartPos, 4.5f) &&
            (!requireLook || FruitLooksAt(localSlot, cart, 0.7f)) &&
            FruitSightLine(feet, cart, 4.5f, player.Eye) &&
            FruitDistanceSquared(cart, feet) < bestDistance)
            best = new NearbyFruitTarget(NearbyFruitKind.Train, 0);
        return best;
    }

}
