/*
 * Runs several per-frame gameplay systems of the simulation. A timed room check counts the
 * distinct furniture kinds around the player and pays stars once per new tier; the count is cached
 * per 2 m cell and world edit revision. Crafted items move from the inventory into a single shared
 * hand selection and are spent one at a time when placed. Snowballs fly, burst and reward hits,
 * and achievements are granted once by id. Circuit devices get placement, undo and restore checks.
 * Edition rules prune actors and quests, and per-slot empty-hands flags decide whether the hotbar
 * builds; LastCraft carries the latest player-facing message for most of these paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Counts a clock down and scans only when it runs out. Each scan maps the nearby furniture
    /// kinds to a tier of 3, 5 or 7 and pays only when that tier is higher than the best tier
    /// reached so far.
    /// </summary>
    void UpdateRoomParty(float dt)
    {
        _roomPartyScanClock -= dt;
        if (_roomPartyScanClock > 0f) return;
        // The clock is reset before the enabled and active checks, so a skipped scan still waits
        // another 3 s.
        _roomPartyScanClock = 3f;   // scanning costs; 3 s keeps it cheap
        if (!MiniGamesEnabled) return;
        if (AnyMiniGameActive) return;          // one party at a time
        int kinds = NearbyFurnitureKinds();
        // Example: 4 kinds gives tier 3, 6 kinds gives tier 5 and 9 kinds gives tier 7. Fewer than
        // 3 kinds gives 0, which never pays.
        int tier = kinds >= 7 ? 7 : kinds >= 5 ? 5 : kinds >= 3 ? 3 : 0;
        // _roomPartyBestKinds only ever rises here. If the best tier is 5 and 6 kinds are present
        // again, 5 <= 5 returns, so moving furniture away and back does not pay twice.
        if (tier == 0 || tier <= _roomPartyBestKinds) return;
        _roomPartyBestKinds = tier;             // one reward per tier
        RoomPartyCount++;
        Stars += 2;
        GameWinBurst(true);
        LastCraft = tier >= 7
            ? "🎉 Wauw, wat een gezellige kamer! 7 soorten meubels! +2 ⭐"
            : tier >= 5
                ? "🎉 Je kamer wordt steeds gezelliger — 5 soorten meubels! +2 ⭐"
                : "🎉 Gezellig ingericht! 3 soorten meubels om je heen. +2 ⭐";
    }

    /// <summary>Surface Y of water near a feet position (within reach blocks), or -1.</summary>
    public int WaterSurfaceNear(int x, int z, float nearY, int reach = 8)
    {
        if (World is null || !World.InBounds(x, 1, z)) return -1;
        // Clamping to [1, Height-2] keeps the y+1 lookups below inside the world height.
        int baseY = Math.Clamp((int)MathF.Floor(nearY), 1, World.Height - 2);
        // Searches outward from baseY one step at a time, testing below before above, so the
        // nearest surface wins and a tie goes to the lower one. A surface is water with non-water
        // directly above it. Example: nearY 10.7 gives baseY 10; with water at 8 and air at 9, d=0
        // tests 10, d=1 tests 9 and 11, and d=2 returns 8.
        for (int d = 0; d <= reach; d++)
        {
            int a = baseY - d, b = baseY + d;
            if (a >= 1 && World.Get(x, a, z) == BlockType.Water && World.Get(x, a + 1, z) != BlockType.Water) return a;
            // b < Height-1 keeps b+1 inside the world.
            if (b < World.Height - 1 && World.Get(x, b, z) == BlockType.Water && World.Get(x, b + 1, z) != BlockType.Water) return b;
        }
        return -1;
    }

    // Swimming animals stay in the water: one that ends up on land right by its
    // pond gets moved back to the last water spot so it resumes roaming on its own.
    void KeepSwimmersInWater()
    {
        if (World is null || Entities is null) return;
        Vector3 pp = Player.Position;
        foreach (Entity e in Entities)
        {
            if (e?.Model is null || e.Model.Behavior != Behavior.Swim) continue;
            float dx = e.Pos.X - pp.X, dz = e.Pos.Z - pp.Z;
            // Compares squared distances, so only swimmers within 90 m horizontally are handled
            // each call.
            if (dx * dx + dz * dz > 90f * 90f) continue;   // only ones near the player
            int ex = (int)MathF.Floor(e.Pos.X), ez = (int)MathF.Floor(e.Pos.Z);
            int surf = WaterSurfaceNear(ex, ez, e.Pos.Y);
            // The starting position is kept so that every failed move can be undone.
            var before = e.Pos;

            bool safe = e.IsSwimPoseSafe(World);
            // Snapping to the surface height is tried only when WaterSurfaceNear found water
            // within its reach.
            if (!safe && surf >= 0)
            {
                // Not safe where it is: try the swim height for the nearby water surface.
                e.Pos.Y = e.SwimYForSurface(World, ex, ez, surf);
                safe = e.IsSwimPoseSafe(World);
                if (!safe) e.Pos = before;
            }

            if (safe)
            {
                // Only positions that pass IsSwimPoseSafe are stored, so the fallback below always
                // starts from a spot that was valid when it was recorded.
                _lastWaterPos[e] = e.Pos;   // remember the last safe water position
            }
            else
            {
                // Shallow edge: back toward the last water spot it was in/near
                if (_lastWaterPos.TryGetValue(e, out Vector3 backSpot))
                {
                    // The stored spot is checked again because the world may have changed since
                    // then. On failure the swimmer returns to where it was. A swimmer with no
                    // stored spot is left in place.
                    e.Pos = backSpot;
                    if (e.IsSwimPoseSafe(World)) SwimmersRescued++;
                    else e.Pos = before;
                }
            }
        }
    }

    // Distinct furniture block kinds around the player, cached per block revision — the
    // room-gezellig check runs every 3 s and must not rescan the 25x25x10 area each time.
    public int NearbyFurnitureKinds()
    {
        if (World is null) return 0;
        // Recount only when the player enters another 2 m cell or the world is edited.
        var key = ((int)MathF.Floor(Player.Position.X / 2f),
                   (int)MathF.Floor(Player.Position.Y / 2f),
                   (int)MathF.Floor(Player.Position.Z / 2f), World.EditRevision);
        // _furnitureCount is null until the first count. A hit needs the same 2 m cell and the
        // same edit revision. Example: moving from x 3.9 to 4.1 changes the cell from 1 to 2 and
        // forces a recount, while any block edit bumps EditRevision.
        if (_furnitureCount is (int fx, int fy, int fz, long frev, int fc)
            && fx == key.Item1 && fy == key.Item2 && fz == key.Item3 && frev == key.Item4) return fc;
        // Between recounts the cached result may come from a scan centred up to about 2 m from the
        // player's current spot.
        int result = CountNearbyFurnitureKinds();
        _furnitureCount = (key.Item1, key.Item2, key.Item3, key.Item4, result);
        return result;
    }
    /// <summary>
    /// Scans a box of 25 by 25 blocks and 10 layers (dy -4..5), which is 6250 cells around the
    /// player's block. Each kind is added once to a set.
    /// </summary>
    int CountNearbyFurnitureKinds()
    {
        var kinds = new HashSet<BlockType>();
        int px = (int)MathF.Floor(Player.Position.X);
        int py = (int)MathF.Floor(Player.Position.Y);
        int pz = (int)MathF.Floor(Player.Position.Z);
        for (int dy = -4; dy <= 5; dy++)
            for (int dx = -12; dx <= 12; dx++)
                for (int dz = -12; dz <= 12; dz++)
                {
                    int x = px + dx, y = py + dy, z = pz + dz;
                    if (!World!.InBounds(x, y, z)) continue;
                    var f = World.Get(x, y, z);
                    // Each block is passed through CircuitBlocks.LightModel before matching.
                    // Variants fold into one kind: bed head and foot, both ovens, four light
                    // blocks as Lamp, and trophy and crystal together. That gives at most 12
                    // distinct kinds.
                    switch (CircuitBlocks.LightModel(f))
                    {
                        case BlockType.BedHoofd or BlockType.BedVoet: kinds.Add(BlockType.BedHoofd); break;
                        case BlockType.Stoel: kinds.Add(BlockType.Stoel); break;
                        case BlockType.Troon: kinds.Add(BlockType.Troon); break;
                        case BlockType.Bank: kinds.Add(BlockType.Bank); break;
                        case BlockType.Tafel: kinds.Add(BlockType.Tafel); break;
                        case BlockType.Kast: kinds.Add(BlockType.Kast); break;
                        case BlockType.Kist: kinds.Add(BlockType.Kist); break;
                        case BlockType.Oven or BlockType.OvenAan: kinds.Add(BlockType.Oven); break;
                        case BlockType.Muziekdoos: kinds.Add(BlockType.Muziekdoos); break;
                        case BlockType.Lamp or BlockType.LampAan or BlockType.Gloeiblok or BlockType.Feestlampion: kinds.Add(BlockType.Lamp); break;
                        case BlockType.Bookshelf: kinds.Add(BlockType.Bookshelf); break;
                        case BlockType.Sterrentrofee: case BlockType.Regenboogkristal:
                            kinds.Add(BlockType.Sterrentrofee); break;
                    }
                }
        return kinds.Count;
    }

    // ---------- CRAFTED PLACEABLES (werkbank-items like Stoel/Bed/Vaas) ----------

    /// <summary>Put a crafted item you own into your hand. Returns false if you own none.</summary>
    public bool TakeCraftedToHand(int craftId)
    {
        // The id must map to a placeable block and be owned with a count above zero. Otherwise the
        // hand is left unchanged.
        if (CraftedPlaceBlock(craftId) is null) return false;
        if (!Inventory.TryGetValue(craftId, out int n) || n <= 0) return false;
        // Clears the empty-hands flag for the current UI slot, so the hotbar builds again with the
        // crafted item.
        ResumeBuilding(CurrentLocalUiSlot);
        SelectedCraftedId = craftId;
        return true;
    }
    public void ClearCraftedHand() { SelectedCraftedId = -1; }
    public bool CycleCraftedHand(int dir)
    {
        // Collects the owned ids that have a placeable block and sorts them, so the cycle order
        // does not depend on dictionary order.
        var owned = new List<int>();
        foreach (var (id, count) in Inventory)
            if (count > 0 && CraftedPlaceBlock(id) is not null) owned.Add(id);
        // With nothing placeable owned, the hand is cleared and a hint is shown instead of a
        // selection.
        if (owned.Count == 0) { ClearCraftedHand(); LastCraft = "Je hebt nog niets om neer te zetten — maak eerst iets (Stoel, Bed, Vaas...) aan de werkbank."; return false; }
        owned.Sort();
        int step = dir >= 0 ? 1 : -1;
        int idx = owned.IndexOf(SelectedCraftedId);
        // When the current id is not in the list, forward starts at the first id and backward at
        // the last. The double modulo keeps the index positive, because C# % keeps the sign.
        // Example: owned [4,9,12], holding 4, dir -1 gives (0-1)%3 = -1, then +3 = 2, %3 = 2, so
        // 12.
        int next = idx < 0 ? (step > 0 ? 0 : owned.Count - 1) : ((idx + step) % owned.Count + owned.Count) % owned.Count;
        SelectedCraftedId = owned[next];
        ResumeBuilding(CurrentLocalUiSlot);
        LastCraft = $"🛠️ In de hand: {SelectedCraftedName} ×{SelectedCraftedCount} — rechtsklik zet 'm neer (of kies een blok om te stoppen).";
        return true;
    }

    /// <summary>Place the held crafted item at a block — spends one from your inventory.</summary>
    public bool PlaceSelectedCrafted(int x, int y, int z)
    {
        if (SelectedCraftedId < 0) return false;
        // An id with no placeable block clears the hand so it cannot stay selected.
        if (CraftedPlaceBlock(SelectedCraftedId) is not BlockType b) { ClearCraftedHand(); return false; }
        if (!Inventory.TryGetValue(SelectedCraftedId, out int n) || n <= 0)
        {
            LastCraft = "Je hebt geen " + SelectedCraftedName + " meer — maak er eerst één aan de werkbank.";
            ClearCraftedHand(); return false;
        }
        if (!World!.InBounds(x, y, z)) return false;
        var existing = World.Get(x, y, z);
        // Water counts as empty, so crafted items can be placed into water cells.
        if (existing != BlockType.Air && existing != BlockType.Water) return false;   // can't build inside a block
        // Non-solid items skip this check inside BlockOverlapsPlayer and may be placed where the
        // player stands.
        if (BlockOverlapsPlayer(b, x, y, z)) return false;                            // or inside your own body
        // The name is read before the inventory changes, because the last item removes the entry.
        string name = RecipeBook.NameOf(SelectedCraftedId);
        World.Set(x, y, z, b);
        int left = n - 1;
        // Removing the key at zero keeps zero counts out of the inventory.
        if (left <= 0) Inventory.Remove(SelectedCraftedId); else Inventory[SelectedCraftedId] = left;
        CraftedItemsPlaced++;
        PlaceCount++;
        HandSwing = 1f;
        SparkleBurst(new Vector3(x + 0.5f, y + 0.5f, z + 0.5f));
        LastCraft = left > 0 ? $"🛠️ {name} neergezet in je huisje! (nog {left})" : "🛠️ Laatste " + name + " neergezet — maak er meer aan de werkbank.";
        // After the last one is placed the hand empties, so the next right click does not try to
        // place a missing item.
        if (left <= 0) ClearCraftedHand();
        return true;
    }

    void UpdateSnowballs(float dt)
    {
        // Iterates backward so RemoveAt(i) does not skip the next snowball.
        for (int i = Snowballs.Count - 1; i >= 0; i--)
        {
            var b = Snowballs[i];
            // Moves by the old velocity first and then applies 9 m/s² gravity, one explicit Euler
            // step per frame.
            b.Pos += b.Vel * dt;
            b.Vel.Y -= 9f * dt;
            b.Life -= dt;
            Spawn(b.Pos, Vector3.Zero, 0.18f, 0.16f, Tile.SnowTop);
            int bx = (int)MathF.Floor(b.Pos.X), by = (int)MathF.Floor(b.Pos.Y), bz = (int)MathF.Floor(b.Pos.Z);
            // A snowball whose life has run out counts as a hit, so it still bursts and is removed
            // at its current spot.
            bool hit = b.Life <= 0f; bool entityHit = false; Entity? target = null;
            // Entity hit (within ~1.2m of body)
            foreach (var e in Entities)
            {
                float ddx = (e.Pos.X - b.Pos.X), ddy = (e.Pos.Y + 0.5f - b.Pos.Y), ddz = (e.Pos.Z - b.Pos.Z);
                // Aims at a point 0.5 above the entity's feet within 1.2 m. The first entity in
                // list order wins.
                if (ddx * ddx + ddy * ddy + ddz * ddz < 1.2f * 1.2f) { hit = true; entityHit = true; target = e; break; }
            }
            // Block hit (solid, non-air)
            if (!hit && World!.InBounds(bx, by, bz) && World.Get(bx, by, bz) is not (BlockType.Air or BlockType.Water)) hit = true;
            if (hit)
            {
                for (int k = 0; k < 22; k++)
                {
                    float ang = Rnd() * MathF.PI * 2f, up = Rnd() * MathF.PI;
                    var vel = new Vector3(MathF.Cos(ang) * 2.6f, MathF.Sin(up) * 3.0f, MathF.Sin(ang) * 2.6f);
                    Spawn(b.Pos, vel, 0.7f, 0.14f, Tile.SnowTop);
                }
                SnowballImpacts++;
                // FLOURISH: splatting into a flower patch makes bouquets bloom around it
                if (!entityHit && World != null)
                    for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                        {
                            int fx = bx + dx, fy = by + dy, fz = bz + dz;
                            if (!World.InBounds(fx, fy, fz)) continue;
                            var fb = World.Get(fx, fy, fz);
                            if (fb is not (BlockType.FlowerRed or BlockType.FlowerYellow or BlockType.FlowerBlue or BlockType.FlowerPink)) continue;
                            BouquetSpreads++;
                            SpreadFlowersAround(fx, fy, fz, fb);
                            goto flourishDone;
                        }
            flourishDone:;
                if (entityHit && target != null)
                {
                    SnowballEntityHits++;
                    Stars++;
                    // The target is lifted 0.4 up as a small knock.
                    target.Pos += new Vector3(0f, 0.4f, 0f);   // slight knock
                    SparkleBurst(target.Pos + new Vector3(0f, 0.8f, 0f));
                    if (target.Tamed)
                    {
                        PetFeedings++;
                        // Snowball = pet snack: a tame pet gets well-fed (longer lease + a
                        // dance + a friendship moment).
                        if (_tameAge.TryGetValue(target, out float lease)) _tameAge[target] = lease + 30f;
                        else _tameAge[target] = 30f;
                        var head = target.Pos + new Vector3(0f, 1.2f * target.Scale + 0.4f, 0f);
                        for (int k = 0; k < 6; k++)
                        {
                            float a2 = (k / 6f) * MathF.PI * 2f;
                            Spawn(head, new Vector3(MathF.Cos(a2) * 1.2f, 0.9f, MathF.Sin(a2) * 1.2f),
                                  1.4f, 0.16f, Tile.WoolPink);
                        }
                        // Max keeps a longer dance that is already running.
                        target.DanceTimer = MathF.Max(target.DanceTimer, 1.0f);   // pet dances on impact
                        string petName = GetPetName(target);
                        LastCraft = $"🍎 {petName} eet de sneeuwbal! Vriendschap groeit ❤";
                    }
                    else
                    {
                        LastCraft = $"🎯 Snowball-treffer op {target.Model.Name}! +1 ⭐";
                    }
                }
                // Removal comes after all effects, because they read b and target.
                Snowballs.RemoveAt(i);
            }
        }
    }

    void GrantAchievement(string id, string label)
    {
        // HashSet.Add is false for an id already present, so each achievement announces once
        // however often CheckAchievements runs.
        if (Achieved.Add(id))
        {
            LastAchievement = $"🏆 {label}";
            SparkleBurst(Player.Position + new Vector3(0f, 1.2f, 0f));
        }
    }

    /// <summary>
    /// Re-checks every threshold on each call. When several are granted in one call,
    /// LastAchievement keeps the label of the last one in this order.
    /// </summary>
    void CheckAchievements()
    {
        if (Stars >= 1) GrantAchievement("star1", "Eerste ster!");
        // The other "10" achievements and the double-jump burst use the same count of 10.
        if (Stars >= 10) GrantAchievement("star10", "Tien sterren verzameld!");
        if (Stars >= 50) GrantAchievement("star50", "Vijftig sterren! Ster-kampioen!");
        if (PlaceCount >= 1) GrantAchievement("place1", "Eerste blok geplaatst!");
        if (PlaceCount >= 100) GrantAchievement("place100", "Honderd blokken bouwer!");
        if (BreakCount >= 1) GrantAchievement("break1", "Eerste blok weggehaald!");
        if (CraftCount >= 1) GrantAchievement("craft1", "Eerste keer gecombineerd!");
        if (CraftCount >= 10) GrantAchievement("craft10", "Tien recepten geprobeerd!");
        if (Discovered.Count >= 20) GrantAchievement("disc20", "Twintig verschillende recepten!");
        if (Discovered.Count >= 100) GrantAchievement("disc100", "Honderd recepten ontdekt!");
        // Companionship
        foreach (var e in Entities) if (e.Tamed) { GrantAchievement("tame1", "Eerste vriendje gemaakt!"); break; }
        foreach (var e in Entities) if (e.Tamed && PetFriendshipLevel(e) >= 3) { GrantAchievement("family1", "Familie! Een huisdier is voor altijd jouw beste vriend ❤"); break; }
        if (UniqueAnimalsTamedCount >= 3) GrantAchievement("buds3", "Drie verschillende vriendjes — echte dieren-vriend!");
        // Magic moments achieved by reaching them
        if (AuroraEvents >= 1) GrantAchievement("aurora1", "Aurora borealis gezien — magisch moment!");
        if (TreasureHunts >= 1) GrantAchievement("treasure1", "Eerste schat gevonden!");
        if (GlideTicks >= 30) GrantAchievement("glider", "Glide! Je zweeft als een vogel!");
        if (PetWhistles >= 1) GrantAchievement("whistler", "Eerste keer gefloten naar je huisdieren!");
        if (AirplaneFlights >= 1) GrantAchievement("pilot1", "Eerste vlucht in het vliegtuig!");
        if (AirplaneDistance >= 500f) GrantAchievement("pilot500", "Vijfhonderd meter gevlogen — echte piloot!");
        if (AirplaneTier2Found) GrantAchievement("plane2", "Tweede vliegtuig gevonden — verre avonturier!");
        if (ChallengeCompletions >= 1) GrantAchievement("rings10", "Tien ringen achter elkaar — ace pilot!");
        if (RainbowUnicornsTamed >= 1) GrantAchievement("rainbow_unicorn", "DE LEGENDARISCHE regenboog-eenhoorn getemd!");
        if (TreasureChestsFound >= 1) GrantAchievement("treasure_island", "Eiland-schat gevonden!");
        if (BirthdayParties >= 1) GrantAchievement("birthday1", "Eerste verjaardags-feestje!");
        if (StoryStage >= 5) GrantAchievement("story5", "Verhaal compleet — wat een avontuur!");
        if (Waypoint.HasValue) GrantAchievement("wp1", "Eerste markering geplaatst!");
        if (DayNumber >= 3) GrantAchievement("day3", "Drie dagen overleefd! (En wat een rust...)");
        if (SnowballsThrown >= 10) GrantAchievement("snow10", "Tien sneeuwballen gegooid!");
        if (SnowballsThrown >= 50) GrantAchievement("snow50", "Vijftig sneeuwballen! Vrolijke schutter!");
        if (FishCaught >= 1) GrantAchievement("fish1", "Eerste visje gevangen!");
        if (FishCaught >= 10) GrantAchievement("fish10", "Tien visjes — meester-visser!");
        if (PhotosTaken >= 1) GrantAchievement("photo1", "Eerste foto gemaakt!");
        if (PhotosTaken >= 10) GrantAchievement("photo10", "Tien foto's gemaakt!");
        if (DistanceWalked >= 500f) GrantAchievement("dist500", "Vijfhonderd meter gelopen!");
        if (Encountered.Count >= 20) GrantAchievement("zoo20", "Twintig diersoorten gespot!");
        if (HousesBuilt >= 1) GrantAchievement("house1", "Eerste huisje gebouwd!");
        if (HousesBuilt >= 5) GrantAchievement("house5", "Vijf huisjes gebouwd!");
        if (Encountered.Count >= 30) GrantAchievement("zoo30", "Dertig diersoorten — dieren-meester!");
    }

    // Would dropping block `b` at (bx,by,bz) overlap the player's body volume (1.8 high)?
    // Only solid blocks matter.
    bool BlockOverlapsPlayer(BlockType b, int bx, int by, int bz)
    {
        // Non-solid blocks never count as overlapping, so they can be placed inside the body.
        if (!BlockRegistry.IsSolid(b)) return false;
        var p = Player.Position;
        // The body box spreads Player.HalfW on each side in X and Z and is 1.8 high from the
        // feet.
        float pRight = p.X - Player.HalfW, pLeft = p.X + Player.HalfW;
        float pFeet = p.Y, pHead = p.Y + Player.Height;
        float pFront = p.Z - Player.HalfW, pBack = p.Z + Player.HalfW;
        // Passes the block with a box from (X - HalfW, feet, Z - HalfW) to (X + HalfW, feet +
        // Height, Z + HalfW) to CakeEating.Overlaps.
        return ValteTor.Core.CakeEating.Overlaps(b, bx, by, bz, new Vector3(pRight, pFeet, pFront), new Vector3(pLeft, pHead, pBack));
    }

    /// <summary>
    /// Plain blocks go through their canonical block to a registry index. A circuit device matches
    /// the first device placeable of the same kind, and FindIndex gives -1 when none matches.
    /// </summary>
    int IndexOfTargetBlock(RayHit target)
    {
        if (target.Block != BlockType.CircuitDevice ||
            !TryGetCircuitDevice(target.X, target.Y, target.Z, out var device))
            return PlaceableRegistry.IndexOfBlock(CakeEating.CanonicalBlock(target.Block));
        return PlaceableRegistry.All.FindIndex(p => p.IsDevice && p.DeviceKind == device.Kind);
    }

    public bool CircuitDeviceHasController(int x, int y, int z)
    {
        // On a LAN client the answer is worked out from the circuit cells alone. It is true when
        // any ranged source or Vertrager lies within its range of the point. Example: range 8 and
        // offset (3,4,5) gives 9+16+25 = 50 <= 64, so true.
        if (LanClientActive)
        {
            foreach (var cell in World!.CaptureCircuitCells())
            {
                if (!HasAdjustableRange(cell.Block) && cell.Block != BlockType.Vertrager) continue;
                int range = CircuitSourceRange(cell);
                int dx = x - cell.X, dy = y - cell.Y, dz = z - cell.Z;
                if (dx * dx + dy * dy + dz * dz <= range * range) return true;
            }
            return false;
        }
        // Outside LAN client mode the first item of CircuitSignalAt decides the answer.
        return CircuitSignalAt(x, y, z).Item1;
    }

    void BindCircuitDeviceUndo()
    {
        // Reports null when the cell is not a known circuit device. A device with no stored
        // setting reports 0.
        World!.GetDeviceSetting = (x, y, z) =>
            !World.TryGetKnownBlock(x, y, z, out var b) || b != BlockType.CircuitDevice
                ? (int?)null
                : MachineSettings.TryGetValue(PackPos(x, y, z), out var setting) ? setting : 0;
        // Restoring marks the settings dirty and requests a circuit refresh, so the restored
        // device takes effect.
        World.RestoreDeviceSetting = (x, y, z, setting) =>
        {
            MachineSettings[PackPos(x, y, z)] = setting;
            CircuitSettingsDirty = true;
            RequestCircuitRefresh();
        };
        // Undo asks this check before restoring, so a setting whose device would no longer fit is
        // refused.
        World.CanRestoreDeviceSetting = CanRestoreDeviceConfiguration;
    }

    bool CanRestoreDeviceConfiguration(int x, int y, int z, int setting)
    {
        // A setting that does not decode is refused. Length is 2 + hills*2: 0 hills gives 2 and 3
        // hills gives 8.
        if (!CircuitDevices.Decode(setting, out var kind, out int runLevel, out int hills))
            return false;
        var device = new CircuitDeviceView(
            x, y, z, kind, runLevel, 2 + hills * 2,
            Powered: false, Blocked: false, Progress: 0f, Phase: 0);
        long me = PackPos(x, y, z);
        // The device runtime is prepared before ValidateTransportPlacement runs on it.
        EnsureCircuitDeviceRuntime(false);
        if (!ValidateTransportPlacement(device, me, out _)) return false;
        var envelopes = new[] { CircuitDevices.Envelope(device) };
        foreach (var env in envelopes)
        {
            bool PlayerOverlap(Vector3 feet, float height) =>
                feet.X + Player.HalfW > env.Min.X && feet.X - Player.HalfW < env.Max.X &&
                feet.Z + Player.HalfW > env.Min.Z && feet.Z - Player.HalfW < env.Max.Z &&
                feet.Y + height > env.Min.Y && feet.Y < env.Max.Y;
            // The envelope must lie inside the world and must not meet another device. The
            // device's own packed position is passed so it is excluded.
            if (env.Min.Y < 0f || env.Max.Y > World!.Height ||
                env.Min.X < 0f || env.Min.Z < 0f ||
                env.Max.X > World.SizeX || env.Max.Z > World.SizeZ ||
                World.IntersectsCircuitDevices(env.Min, env.Max, me)) return false;
            // Checks local players 1 to LocalPlayers, clamped to 1..4. Remote players use a height
            // of 1.5 when sitting, 0.95 when crouching and 1.8 otherwise.
            for (int p = 1; p <= Math.Clamp(LocalPlayers, 1, 4); p++)
            {
                var player = PlayerByIndex(p);
                if (PlayerOverlap(player.Position, player.BodyHeight)) return false;
            }
            if (RemotePlayers is not null)
                foreach (var remote in RemotePlayers)
                    if (PlayerOverlap(remote.Pos, remote.Sitting ? 1.5f : remote.Crouching ? 0.95f : 1.8f)) return false;
            // EnsureArea is called on the envelope's x/z rectangle before the IsSolid scan over
            // the same cells.
            World.EnsureArea((int)MathF.Floor(env.Min.X), (int)MathF.Floor(env.Min.Z), (int)MathF.Floor(env.Max.X), (int)MathF.Floor(env.Max.Z));
            // The 0.001 inset keeps an envelope that ends on a block boundary from reaching into
            // the next cell. Example: Max.X 5.0 gives floor(4.999) = 4. The device's own cell is
            // skipped.
            for (int px = (int)MathF.Floor(env.Min.X + 0.001f);
                px <= (int)MathF.Floor(env.Max.X - 0.001f); px++)
            for (int py = (int)MathF.Floor(env.Min.Y + 0.001f);
                py <= (int)MathF.Floor(env.Max.Y - 0.001f); py++)
            for (int pz = (int)MathF.Floor(env.Min.Z + 0.001f);
                pz <= (int)MathF.Floor(env.Max.Z - 0.001f); pz++)
                if ((px != x || py != y || pz != z) && World.IsSolid(px, py, pz)) return false;
        }
        return true;
    }

    bool TryBuildHotbarDevice(Placeable placeable, RayHit hit, int localSlot)
    {
        if (!placeable.IsDevice || !hit.Hit) return false;
        // The undo snapshot is taken before placement, so it records the old state of the
        // neighbour cell (NX, NY, NZ).
        var undo = CaptureBlockUndoSnapshot(placeable.Name, hit.NX, hit.NY, hit.NZ);
        if (!TryPlaceCircuitDevice(
                placeable.DeviceKind, hit.NX, hit.NY, hit.NZ, BuildRotation, out string error))
        {
            LastCraft = error;
            return false;
        }
        // The setting written by a successful placement is queued as a circuit change before the
        // undo entry is pushed.
        int setting = MachineSettings[PackPos(hit.NX, hit.NY, hit.NZ)];
        QueueCircuitSettingChange(hit.NX, hit.NY, hit.NZ, setting);
        PushBuildUndoChanges(undo);
        PlaceCount++;
        string hint = CircuitDevices.IsTransport(placeable.DeviceKind)
            ? placeable.DeviceKind == CircuitDeviceKind.FreightTrain
                ? "Verbind je eigen spoor. " + SplitControls.InteractKeyFor(localSlot) + " = instappen."
                : "Verbind het volgende spooranker op 4 vakken afstand, op dezelfde hoogte."
            : "Zet een schakelaar binnen 8 meter.";
        LastCraft = $"Geplaatst: {placeable.Name}. {hint} Shift+rechtsklik = instellingen. Ctrl+Z = ongedaan.";
        return true;
    }

    public PlayerAirPose LocalPlayerAirPose(int slot)
    {
        var p = LocalPlayer(slot);
        var air = p.Air;
        // Any seated or riding state returns the default pose, which has no flip, lean or tuck.
        if (p.Sitting || LocalVehicleIndex(slot) >= 0 ||
            FigureCarForLocal(slot) >= 0 || IsLocalPetMounted(slot) || IsThemeParkRider(slot) ||
            InTownVehicleFor(slot) || OnTownRideFor(slot)) return default;
        // lean for flying / swimming
        if (air.FlipAngle == 0f && SwimFlyLean(slot) > 0f)
            return new PlayerAirPose(SwimFlyLean(slot), 0f, 0f);
        return new PlayerAirPose(
            air.FlipAngle, air.FlipHeading,
            p.Flying || p.Swimming ? 0f : air.Tuck);
    }

    void DoubleJumpFeedback(int slot)
    {
        var p = LocalPlayer(slot);
        int dj = p.Air.DoubleJumps;
        // Slots are 1-based and stored at slot-1. The burst fires only when the double-jump
        // counter differs from the last value seen for that slot.
        if (dj == _seenDoubleJumps[slot - 1]) return;
        _seenDoubleJumps[slot - 1] = dj;
        DoubleJumpEvents++;
        // burst of sparkles under the player
        for (int k = 0; k < 10; k++)
        {
            // Ten evenly spaced directions, each jittered by up to 0.4 rad. Every third particle
            // uses Gold.
            float ang = k * (MathF.PI * 2f / 10f) + Rnd() * 0.4f;
            Spawn(p.Position + new Vector3(0f, 0.15f, 0f),
                  new Vector3(MathF.Cos(ang) * 1.8f, -0.6f - Rnd() * 1.0f, MathF.Sin(ang) * 1.8f),
                  0.45f, 0.09f, k % 3 == 0 ? Tile.Gold : Tile.Star);
        }
    }

    public IReadOnlyList<NetEntityState> InactiveEditionEntityStates => _inactiveEditionEntities.AsReadOnly();
    /// <summary>
    /// Joins active and inactive persistent ids and drops duplicates before saving.
    /// </summary>
    public IEnumerable<int> PersistentAnimalIdsForSave
        => PersistentAnimalIds.Concat(_inactiveEditionPersistentAnimals).Distinct();

    void EnforceEditionActorPolicy()
    {
        // When legacy prop actors are allowed, nothing is pruned.
        if (EditionRules.AllowLegacyPropActors) return;
        // Backward iteration lets RemoveAt run inside the loop. An entity's memory and persistent
        // id are cleared before it is removed.
        for (int i = Entities.Count - 1; i >= 0; i--)
        {
            Entity entity = Entities[i];
            if (entity is not null && !GameEditionRules.ActorAllowed(Edition, entity.Model))
            {
                ClearEntityMemory(entity);
                PersistentAnimalIds.Remove(entity.NetworkId);
                Entities.RemoveAt(i);
            }
        }
        // Without ordinary animals, the cave-rescue and fishing-quest targets are dropped as well.
        if (!EditionRules.AllowOrdinaryAnimals)
        {
            CaveRescuePet = null;
            CaveRescuePos = null;
            FishingQuestPos = null;
        }
        bool removedQuest = false;
        for (int i = Quests.Count - 1; i >= 0; i--)
            if (!GameEditionRules.QuestAllowed(Edition, Quests[i].Title))
            { Quests.RemoveAt(i); removedQuest = true; }
        // The focused quest is cleared only when its title is now disallowed. The dirty flags are
        // set only when a quest was actually removed.
        if (removedQuest)
        {
            if (!GameEditionRules.QuestAllowed(Edition, _focusedQuestTitle))
                _focusedQuestTitle = null;
            QuestsDirty = GamesDirty = true;
        }
    }

    internal void BeginEditionEntitiesLoad()
    {
        // Both inactive lists are emptied before a load fills them, so entries from an earlier
        // load do not carry over.
        _inactiveEditionEntities.Clear();
        _inactiveEditionPersistentAnimals.Clear();
    }

    internal void FinishEditionScenario()
    {
        // The scenario is marked initialized even on the early return for legacy props.
        _editionScenarioInitialized = true;
        if (EditionRules.AllowLegacyPropActors) return;
        EnforceEditionActorPolicy();
        // When pruning left no quests, _questsBuilt is reset so BuildQuestsIfNeeded builds them
        // again.
        if (Quests.Count == 0)
        {
            _questsBuilt = false;
            BuildQuestsIfNeeded();
        }
    }

    /// <summary>
    /// Slots 1..4 index _emptyHands directly. Carrying cake always reads as not empty-handed.
    /// </summary>
    public bool EmptyHandsForLocal(int local = 1)
        => local is >= 1 and <= 4 && _emptyHands[local] && !HasCarriedCake(local);

    public bool SelectEmptyHands(int local = 1)
    {
        if (local is < 1 or > 4 || !IsLocalPlayerActive(local)) return false;
        // Refused while a cake is carried or still waiting for the host, so the player keeps the
        // cake.
        if (HasCarriedCake(local) || CakeCarryAwaitingHost(local))
        {
            LastCraft = "Zet eerst je taart neer. Je houdt de taart en alle punten vast.";
            return false;
        }
        _emptyHands[local] = true;
        // The crafted hand is one shared selection, so it is cleared only when the slot is the
        // current UI slot.
        if (local == CurrentLocalUiSlot) ClearCraftedHand();
        LastCraft = "Lege handen · vrij rondlopen en gebruiken · kies een bouwstuk om weer te bouwen.";
        return true;
    }

    public void ResumeBuilding(int local = 1)
    {
        // Out-of-range slots are ignored.
        if (local is >= 1 and <= 4) _emptyHands[local] = false;
    }
}
