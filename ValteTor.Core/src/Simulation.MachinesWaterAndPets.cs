/*
 * Runs the world-side machines and effects: builder and breaker blocks, adjustable ranges of
 * signal blocks, lit bombs and their chain explosions, a short-lived water-flow simulation, pets
 * and other spawned animals and people, landmark placement, the NPC chat panel and the treasure
 * map. Per-block settings are kept in MachineSettings, keyed by PackPos, and the circuit code is
 * told of each change through QueueCircuitSettingChange. Lit bombs count down in _activeBombs
 * until UpdateLitBombs explodes them. Water is set flowing by PokeWaterFlow or PokeWaterFlowAt,
 * and then UpdateWater rebuilds the flowed water every 0.22 s while a flow timer or a remote flow
 * centre is still alive.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Does one action for a Bouwer or Sloper block, looking at most 8 cells straight up from it
    /// and stopping at the world edge; at most one block is placed or broken per call.
    /// </summary>
    private void RunMachine(int x, int y, int z, BlockType kind, long key)
    {
        if (kind == BlockType.Bouwer)
        {
            int rnd;
            // A builder with no stored setting places BuilderBlocks[0], and stored values are
            // clamped into the table's range.
            int idx = MachineSettings.TryGetValue(key, out rnd) ? rnd : 0;

            BlockType blk = BuilderBlocks[Math.Clamp(idx, 0, BuilderBlocks.Length - 1)];

            // The scan does not stop at solid blocks: it places blk in the first cell above whose
            // value is 0 or Water, even when that cell lies above other blocks.
            for (int d = 1; d <= 8; d++)
            {
                int cy = y + d;
                if (!World.InBounds(x, cy, z)) return;
                var c = World.Get(x, cy, z);

                if (c == 0 || c == BlockType.Water)
                {
                    // If CanRestoreBuildUndoBlock refuses, the whole action is dropped, and no
                    // higher cell is tried.
                    if (!CanRestoreBuildUndoBlock(blk, c, x, cy, z)) return;
                    World.Set(x, cy, z, blk);
                    MachineActions++;
                    SparkleBurst(new Vector3(x + 0.5f, cy + 0.5f, z + 0.5f));
                    LastNoteHz = 587f;
                    NoteHits++;
                    return;
                }
            }
        }
        else if (kind == BlockType.Sloper)
        {
            // Passes over Air, Water and Sign cells and breaks only the first other block it
            // meets, so a sign right above the breaker does not shield the block above it.
            for (int d = 1; d <= 8; d++)
            {
                int cy = y + d;
                if (!World.InBounds(x, cy, z)) return;
                var c = World.Get(x, cy, z);
                if (c == BlockType.Air || c == BlockType.Water || c == BlockType.Sign) continue;

                BreakBurst(x, cy, z, c);
                World.Set(x, cy, z, BlockType.Air);
                MachineActions++;

                LastNoteHz = 330f;
                NoteHits++;
                return;
            }
        }
    }

    /// <summary>
    /// Gives the square of SourceRange, so callers can compare squared distances. A block that is
    /// unknown or has no adjustable range uses 8, giving 64, and an adjustable block with no stored
    /// setting uses SignalRanges[1].
    /// </summary>
    public int SourceRangeSq(int x, int y, int z)
    {
        if (!World.TryGetKnownBlock(x, y, z, out var b) || !HasAdjustableRange(b))
            return 8 * 8;
        int defIdx = 1;
        if (MachineSettings.TryGetValue(PackPos(x, y, z), out int c)) defIdx = Math.Clamp(c, 0, SignalRanges.Length - 1);
        int m = SignalRanges[defIdx];
        return m * m;
    }

    public int SourceRange(int x, int y, int z)
    {
        if (!World.TryGetKnownBlock(x, y, z, out var b) || !HasAdjustableRange(b))
            return 8;
        if (MachineSettings.TryGetValue(PackPos(x, y, z), out int c)) return SignalRanges[Math.Clamp(c, 0, SignalRanges.Length - 1)];
        return SignalRanges[1];
    }

    /// <summary>
    /// Lists every block type whose signal range can be cycled; SourceRange, SourceRangeSq and
    /// CycleSignalRange all check against this list.
    /// </summary>
    public static bool HasAdjustableRange(BlockType b) => b is BlockType.Schakelaar or BlockType.SchakelaarAan or BlockType.Drukplaat or
        BlockType.DrukplaatIngedrukt or BlockType.Knop or BlockType.KnopIngedrukt or BlockType.Nachtsensor or BlockType.Knippertimer or
        BlockType.Regensensor or BlockType.Bewegingsmelder or BlockType.Signaalblok;

    public bool CycleSignalRange(int x, int y, int z)
    {
        if (World == null || !World.InBounds(x, y, z)) return false;
        if (!HasAdjustableRange(World.Get(x, y, z))) return false;

        long k = PackPos(x, y, z);
        // An unset block counts as index 1, the same default SourceRange uses, so its first cycle
        // moves to index 2, or wraps to 0 when the table has only two entries.
        int cur = MachineSettings.TryGetValue(k, out int v) ? v : 1;
        int next = (cur + 1) % SignalRanges.Length;
        MachineSettings[k] = next;
        // The new index is saved locally, queued for the circuit engine and marked dirty, and then
        // a circuit refresh is requested so the new range applies.
        QueueCircuitSettingChange(x, y, z, next);
        CircuitSettingsDirty = true;
        RequestCircuitRefresh();
        LastCraft = $"🔧 Bereik van dit blok: {SignalRanges[next]} meter";
        SparkleBurst(new Vector3(x + 0.5f, y + 0.9f, z + 0.5f));
        return true;
    }

    public bool CycleMachineSetting(int x, int y, int z)
    {
        if (!World.InBounds(x, y, z)) return false;
        var k = World.Get(x, y, z);
        long key = PackPos(x, y, z);

        int v;
        // An unset machine counts as index 0, so the first press picks index 1.
        int cur = MachineSettings.TryGetValue(key, out v) ? v : 0;

        if (k == BlockType.Bouwer)
        {
            int nxt = (cur + 1) % BuilderBlocks.Length;
            MachineSettings[key] = nxt;
            QueueCircuitSettingChange(x, y, z, nxt);
            CircuitSettingsDirty = true;
            LastCraft = "🤖 Bouwer zet nu neer: " + BlockRegistry.Get(BuilderBlocks[nxt]).Name;
            // The feedback pitch rises with the chosen index; for example, index 2 plays 523.25 +
            // 60 = 583.25 Hz.
            LastNoteHz = 523.25f + nxt * 30f;
            NoteHits++;
            return true;
        }

        if (k == BlockType.Vertrager)
        {
            int nxt = (cur + 1) % DelaySeconds.Length;
            MachineSettings[key] = nxt;
            QueueCircuitSettingChange(x, y, z, nxt);
            // The circuit delay at this position is reset as well, so a wait already running does
            // not finish on the old length.
            ResetCircuitDelay(x, y, z);
            CircuitSettingsDirty = true;
            // The suffix picks the singular "seconde" for exactly 1 and "seconden" for every other
            // value.
            LastCraft = $"⏳ Vertrager wacht nu {DelaySeconds[nxt]} seconde{(DelaySeconds[nxt] == 1 ? "" : "n")}";
            LastNoteHz = 392f + nxt * 40f;
            NoteHits++;
            return true;
        }

        // Only Bouwer and Vertrager have a cycling setting; any other block is left alone and
        // false is returned.
        return false;
    }

    private void UpdateMomentaryButtons(float dt) => UpdateKnownMomentaryButtons(dt);

    /// <summary>
    /// Lowers each lit bomb's fuse by dt and gives off sparks, then explodes all bombs whose fuse
    /// has run out, breadth-first, through a queue that Explode can add further bombs to.
    /// </summary>
    private void UpdateLitBombs(float dt)
    {
        if (_activeBombs.Count == 0) return;

        var done = new List<long>();
        // Loops over a copy of the keys so the dictionary can be written during the loop.
        foreach (var key in new List<long>(_activeBombs.Keys))
        {
            float nt = _activeBombs[key] - dt;
            _activeBombs[key] = nt;

            // Unpacks the key as three 21-bit fields for x, y and z, and turns any field at or
            // above 0x100000 negative; for example, 0x1FFFFF becomes -1.
            int jx = (int)(key & 0x1FFFFF);
            if (jx >= 0x100000) jx -= 0x200000;
            int jy = (int)((key >> 21) & 0x1FFFFF);
            if (jy >= 0x100000) jy -= 0x200000;
            int jz = (int)((key >> 42) & 0x1FFFFF);
            if (jz >= 0x100000) jz -= 0x200000;

            if (Rnd() < 0.5f)
                Spawn(new Vector3(jx + 0.5f, jy + 1.2f, jz + 0.5f),
                    new Vector3((Rnd() - 0.5f) * 0.3f, 0.6f + Rnd() * 0.3f, (Rnd() - 0.5f) * 0.3f),
                    0.6f, 0.080f, Rnd() < 0.5f ? Tile.WoolOrange : Tile.WoolRed);

            if (nt <= 0f) done.Add(key);
        }
        if (done.Count == 0) return;

        var queue = new Queue<long>();
        foreach (var k in done)
        {
            // Each bomb leaves _activeBombs before it explodes, so a chain explosion cannot find
            // it again and queue it twice.
            _activeBombs.Remove(k);
            queue.Enqueue(k);
        }
        int guard = 0;
        // The guard caps explosions per update at 8192, so a huge field of lit
        // bombs cannot stall the frame; any keys still queued when the cap is hit are dropped.
        while (queue.Count > 0 && guard++ < 8192)
        {
            var key = queue.Dequeue();
            UnpackPos(key, out int cx, out int cy, out int cz);
            Explode(cx, cy, cz, queue);
        }
    }

    /// <summary>
    /// Clears the sphere of cells within distance 4 of the centre (dx²+dy²+dz² ≤ 16, so 4 straight
    /// along an axis but only 2 steps on all three axes), leaving Air, Water and Sign cells in
    /// place.
    /// </summary>
    private void Explode(int cx, int cy, int cz, Queue<long> chain)
    {
        BombExplosions++;

        for (int dy = -4; dy <= 4; dy++)
        for (int dx = -4; dx <= 4; dx++)
        for (int dz = -4; dz <= 4; dz++)
        {
            if (dx * dx + dy * dy + dz * dz > 16) continue;
            int x = cx + dx, y = cy + dy, z = cz + dz;
            if (!World.InBounds(x, y, z)) continue;

            var b = World.Get(x, y, z);
            if (b == BlockType.Air || b == BlockType.Water || b == BlockType.Sign) continue;

            // A lit bomb inside the blast is taken out of the fuse table and queued in chain, so
            // it goes off in the same update. The centre cell is skipped because its own key has
            // already been removed.
            if (b == BlockType.BomBrandend && (x != cx || y != cy || z != cz))
            {
                long k = PackPos(x, y, z);
                if (_activeBombs.Remove(k)) chain.Enqueue(k);
            }
            // A chest or cabinet loses its stored inventory together with the block, so no
            // contents stay behind at an empty position.
            if (b == BlockType.Kist || b == BlockType.Kast) ChestInventories.Remove(PackPos(x, y, z));

            World.Set(x, y, z, BlockType.Air);
        }

        var center = new Vector3(cx + 0.5f, cy + 0.5f, cz + 0.5f);
        for (int i = 0; i < 80; i++)
        {
            float th = Rnd() * MathF.PI * 2f, ph = (Rnd() - 0.3f) * MathF.PI;
            float spd = 4f + Rnd() * 4f;
            var v = new Vector3(
                MathF.Cos(th) * MathF.Cos(ph) * spd,
                MathF.Sin(ph) * spd + 1f,
                MathF.Sin(th) * MathF.Cos(ph) * spd);
            var tile = Rnd() < 0.35f ? Tile.WoolOrange : (Rnd() < 0.6f ? Tile.WoolRed : Tile.Leaves);
            Spawn(center, v, 1.5f + Rnd() * 0.8f, 0.16f + Rnd() * 0.1f, tile);
        }

        CamShake = MathF.Max(CamShake, 1.2f);

        float ex = Player.Position.X - cx, ey = Player.Position.Y - cy, ez = Player.Position.Z - cz;
        float d2 = ex * ex + ey * ey + ez * ez;
        // Knockback reaches 8 blocks. At distance 4, push = (1 - 4/8) * 9 = 4.5 sideways and 4.5 *
        // 0.6 + 3 = 5.7 upward. The lower bound of 0.01 keeps d far from zero before the division.
        if (d2 < 64f && d2 > 0.01f)
        {
            float d = MathF.Sqrt(d2);
            float push = MathF.Max(0f, 1f - d / 8f) * 9f;
            Player.Velocity += new Vector3((ex / d) * push, push * 0.6f + 3f, (ez / d) * push);
        }

        LastCraft = "💥 BOEM!  +1 ⭐";
        Stars++;
    }

    private void UpdateCircuits(float dt) => UpdateCircuitEngine(dt);


    public void PokeWaterFlow() => _waterActiveTimer = 4f;
    /// <summary>
    /// Keeps flow running for at least 4 s near the player and marks this position as a remote flow
    /// centre for 4 s. A centre that is already listed only gets its lifetime renewed, and at most
    /// 8 centres are kept, with the oldest dropped first.
    /// </summary>
    public void PokeWaterFlowAt(int x, int y, int z)
    {
        _waterActiveTimer = Math.Max(_waterActiveTimer, 4f);
        for (int i = 0; i < _remoteFlowCenters.Count; i++)
        {
            var c = _remoteFlowCenters[i];
            if (c.X == x && c.Y == y && c.Z == z) { _remoteFlowCenters[i] = (x, y, z, 4f); return; }
        }
        if (_remoteFlowCenters.Count >= 8) _remoteFlowCenters.RemoveAt(0);
        _remoteFlowCenters.Add((x, y, z, 4f));
    }

    public int PumpNearbyWater(int radius = 7)
    {
        // The radius is held to 2..12, and the vertical reach is radius + 2 up to 10; for example,
        // radius 7 scans 9 layers below and above the player.
        radius = Math.Clamp(radius, 2, 12);
        // Flow is stopped and _flowed is emptied first, so the next recompute does not try to
        // remove water that the pump has already cleared.
        _waterActiveTimer = 0f;
        _remoteFlowCenters.Clear();
        _flowed.Clear();
        int px = (int)MathF.Floor(Player.Position.X), py = (int)MathF.Floor(Player.Position.Y), pz = (int)MathF.Floor(Player.Position.Z);
        int removed = 0;
        int r2 = radius * radius;
        int vertical = Math.Min(10, radius + 2);
        for (int y = Math.Max(0, py - vertical); y <= Math.Min(World.Height - 1, py + vertical); y++)
            for (int dx = -radius; dx <= radius; dx++)
                for (int dz = -radius; dz <= radius; dz++)
                {
                    if (dx * dx + dz * dz > r2) continue;
                    int x = px + dx, z = pz + dz;
                    if (World.InBounds(x, y, z) && World.Get(x, y, z) == BlockType.Water)
                    {
                        World.Set(x, y, z, BlockType.Air);
                        // Stops all three loops once 4096 blocks have been removed.
                        if (++removed >= 4096) goto done;
                    }
                }
        done:
        if (removed > 0)
        {
            WaterPumpsUsed++; WaterBlocksPumped += removed;
            LastCraft = $"Waterpomp klaar: {removed} waterblokken weggepompt binnen {radius} meter.";
        }
        else LastCraft = $"Waterpomp: geen water gevonden binnen {radius} meter.";
        return removed;
    }

    /// <summary>
    /// Counts down the remote centres and the player flow timer. While either is alive,
    /// RecomputeWaterFlow runs every 0.22 s.
    /// </summary>
    private void UpdateWater(float dt)
    {
        if (dt <= 0f) return;
        for (int i = _remoteFlowCenters.Count - 1; i >= 0; i--)
        {
            var c = _remoteFlowCenters[i];
            // The list holds value tuples, so the changed copy has to be written back into its
            // slot.
            c.TTL -= dt;
            if (c.TTL <= 0f) _remoteFlowCenters.RemoveAt(i);
            else _remoteFlowCenters[i] = c;
        }
        if (_waterActiveTimer > 0f) _waterActiveTimer -= dt;
        bool active = _waterActiveTimer > 0f || _remoteFlowCenters.Count > 0;
        // When flow goes from idle to active, the first recompute comes a full 0.22 s later
        // instead of in the same frame.
        if (active && !_waterWasActive) _waterScanTimer = 0.22f;
        _waterWasActive = active;
        if (!active) return;
        _waterScanTimer -= dt;
        if (_waterScanTimer > 0f) return;
        _waterScanTimer = 0.22f;
        RecomputeWaterFlow();
    }

    /// <summary>
    /// Rebuilds the flowed water from nothing: it removes the water placed last time, seeds the
    /// frontier from the water that remains around the player and each remote centre, and then
    /// floods outward breadth-first with falling levels.
    /// </summary>
    private void RecomputeWaterFlow()
    {
        // This removal has to come before seeding; otherwise water flowed in the last pass would
        // count as a source and the water would keep growing.
        foreach (long k in _flowed)
        {
            UnpackPos(k, out int x, out int y, out int z);
            if (World.Get(x, y, z) == BlockType.Water)
                World.SetTransient(x, y, z, BlockType.Air);
        }
        _flowed.Clear();
        _waterLevel.Clear();
        _waterFrontier.Clear();

        if (_waterActiveTimer > 0f)
            SeedWaterSources((int)MathF.Floor(Player.Position.X), (int)MathF.Floor(Player.Position.Y), (int)MathF.Floor(Player.Position.Z));
        foreach (var c in _remoteFlowCenters) SeedWaterSources(c.X, c.Y, c.Z);

        if (_waterFrontier.Count == 0) { WaterFlowCells = 0; return; }

        int cells = 0;
        int splashes = 0;
        // The number of wet cells per recompute is capped at 8192.
        while (_waterFrontier.Count > 0 && cells < 8192)
        {
            long key = _waterFrontier.Dequeue();
            int level = _waterLevel[key];
            UnpackPos(key, out int x, out int y, out int z);

            if (World.Get(x, y, z) == BlockType.Air)
            {
                World.SetTransient(x, y, z, BlockType.Water);
                _flowed.Add(key);
                cells++;
            }

            // Water with air beneath falls: the cell below gets the full level 7, and this cell
            // does not spread sideways.
            int below = y - 1;
            if (below >= 0 && World.Get(x, below, z) == BlockType.Air)
            {
                // Splashes are made only when water first reaches a new air cell, and at most 3
                // per recompute.
                if (TryRaiseWaterLevel(x, below, z, 7) && splashes < 3)
                {
                    var at = new Vector3(x + 0.5f, y - 0.1f, z + 0.5f);
                    // Each splash turns its direction 1.3 radians further from the last one, kept
                    // within one full turn.
                    float a = WaterSplashes * 1.3f % (MathF.PI * 2f);
                    Spawn(at, new Vector3(MathF.Cos(a) * 0.5f, 0.7f, MathF.Sin(a) * 0.5f), 0.5f, 0.09f,
                        splashes % 2 == 0 ? Tile.Water : Tile.RainDrop);
                    WaterSplashes++;
                    splashes++;
                }
                continue;
            }

            // Each sideways step lowers the level by one, so water at level 7 spreads at most 6
            // cells across flat ground.
            int spread = level - 1;
            if (spread <= 0) continue;
            TryRaiseWaterLevel(x + 1, y, z, spread);
            TryRaiseWaterLevel(x - 1, y, z, spread);
            TryRaiseWaterLevel(x, y, z + 1, spread);
            TryRaiseWaterLevel(x, y, z - 1, spread);
        }

        WaterFlowCells = cells;
    }

    /// <summary>
    /// Seeds every water cell in a box 21 by 21 wide and 17 tall around the point at the full level
    /// 7.
    /// </summary>
    private void SeedWaterSources(int px, int py, int pz)
    {
        for (int y = py + 8; y >= py - 8; y--)
            for (int dx = -10; dx <= 10; dx++)
                for (int dz = -10; dz <= 10; dz++)
                {
                    int x = px + dx, z = pz + dz;
                    if (World.InBounds(x, y, z) && World.Get(x, y, z) == BlockType.Water)
                        TryRaiseWaterLevel(x, y, z, 7);
                }
    }

    /// <summary>
    /// Gives a cell a water level and queues it, but only if the cell is Air or Water, is inside
    /// the world, is not taken by a part, and has no level yet that is equal or higher. Returns
    /// true only when an air cell gets its first level.
    /// </summary>
    private bool TryRaiseWaterLevel(int x, int y, int z, int level)
    {
        if (level <= 0 || !World.InBounds(x, y, z)) return false;
        var b = World.Get(x, y, z);
        if (b != BlockType.Air && b != BlockType.Water) return false;
        // The box is shrunk by 0.01 on every side, so a part that only touches the cell's faces
        // does not block the water.
        if (b == BlockType.Air && World.PartWorld != null &&
            World.PartWorld.OverlapsAabb(
                new Vector3(x + 0.01f, y + 0.01f, z + 0.01f),
                new Vector3(x + 0.99f, y + 0.99f, z + 0.99f),
                ignoreId: 0, includeStuds: false))
            return false;
        long k = PackPos(x, y, z);
        if (_waterLevel.TryGetValue(k, out int current) && current >= level) return false;
        bool first = !_waterLevel.ContainsKey(k);
        _waterLevel[k] = level;
        _waterFrontier.Enqueue(k);
        return first && b == BlockType.Air;
    }
    public Entity? Mount => GetLocalPetMount(1);

    public bool ShootingStarActive => _shootingStarLife > 0f;

    public void ForceShootingStar()
    {
        if (!EditionRules.AllowFantasySkyEffects) return;
        // The star starts 40 blocks along negative X and 28 blocks above the player, moving at 70
        // along X and -8 along Y, and lives for 1.6 s.
        _shootingStarLife = 1.6f;
        _ssPos = Player.Position + new Vector3(-40f, 28f, 0f);
        _ssVel = new Vector3(70f, -8f, 0f);
        ShootingStarsSpawned++;
        RecordAmbientMessage("🌠 Vallende ster! Doe een wens!");
    }

    public bool HasFallingGift(out Vector3 pos)
    {
        if (_giftFall.HasValue) { pos = _giftFall.Value; return true; }
        pos = default; return false;
    }

    /// <summary>
    /// A tamed pet earns a crown after 60 s of friendship, the same point at which
    /// PetFriendshipLevel reaches level 1.
    /// </summary>
    public bool PetHasCrown(Entity e) => e.Tamed && _tameAge.TryGetValue(e, out float a) && a >= 60f;
    /// <summary>
    /// Friendship levels start at 60, 180 and 480 s; for example, 200 s gives level 2. Untamed pets
    /// and pets with no recorded age are at level 0.
    /// </summary>
    public int PetFriendshipLevel(Entity e)
    {
        if (e is null || !e.Tamed) return 0;
        if (!_tameAge.TryGetValue(e, out float a)) return 0;
        if (a >= 480f) return 3;
        if (a >= 180f) return 2;
        if (a >= 60f) return 1;
        return 0;
    }

    public string GetPetName(Entity e)
    {
        if (e is null) return "Vriendje";
        if (!_petNames.TryGetValue(e, out string? n))
        {
            // The hash is masked to a non-negative value before the modulo so that the index
            // cannot be negative. The chosen name is cached, so later calls return the same name.
            int h = HashCode.Combine(e.Model?.Name ?? "", e.AppearanceSeed, e.NetworkId) & int.MaxValue;
            n = PetNames[h % PetNames.Length];
            _petNames[e] = n;
        }
        return n;
    }
    public float PetFriendshipSeconds(Entity e) => e is not null && _tameAge.TryGetValue(e, out float a) ? a : 0f;
    public void RestorePetMemory(Entity e, string name, float friendshipSeconds)
    {
        if (e == null) return;
        // The trimmed name is cut to 32 characters. Blank names are ignored.
        if (!string.IsNullOrWhiteSpace(name)) _petNames[e] = name.Trim().Length > 32 ? name.Trim()[..32] : name.Trim();
        // The stored friendship is set only for a tamed entity, and only with a finite value
        // clamped to 0..10,000,000 s.
        if (e.Tamed && float.IsFinite(friendshipSeconds)) _tameAge[e] = Math.Clamp(friendshipSeconds, 0f, 10_000_000f);
    }

    // ⚡ Huisdieren
    private void SpawnTamePet(Vector3 spawn, float offX, float offZ)
    {
        if (World.CustomLandscape) return;
        try
        {
            string[] names = { "Hond", "Kat", "Konijn", "Eenhoorn", "Vos" };
            // The final modulo keeps the index in range even if the random value is exactly 1.
            string name = names[(int)(NextSimRnd() * names.Length) % names.Length];
            var m = Models.Creatures.Find(x2 => x2.Name == name);
            if (m == null) return;
            int x = (int)(spawn.X + offX);
            int z = (int)(spawn.Z + offZ);
            if (!World.InBounds(x, 0, z)) return;
            int gy = World.GroundHeight(x, z);
            // Spawning is skipped if the ground height at the spot is below 1 or the model cannot
            // be found.
            if (gy < 1) return;
            var e = new Entity(new Vector3(x + 0.5f, gy, z + 0.5f), m, _rng + (int)offX * 71 + (int)offZ * 13);
            e.Tamed = true;
            Entities.Add(e);
            // New pets start with 60 s of friendship, so they have a crown and level 1 from the
            // start.
            _tameAge[e] = 60f;
        }
        catch { }
    }
    private float NextSimRnd() => Rnd();
    private void SpawnHumanNear(Vector3 spawn, float offX, float offZ, string modelName)
    {
        if (World.CustomLandscape) return;
        try
        {
            var m = Models.Creatures.Find(x2 => x2.Name == modelName);
            if (m == null) return;
            int x = (int)(spawn.X + offX);
            int z = (int)(spawn.Z + offZ);
            if (!World.InBounds(x, 0, z)) return;
            int gy = World.GroundHeight(x, z);
            if (gy < 1) return;
            Entities.Add(new Entity(new Vector3(x + 0.5f, gy, z + 0.5f), m, _rng + (int)offX * 31 + (int)offZ));
        }
        catch { }
    }

    private static bool IsNaturalAnimalFloor(BlockType block) =>
        block is BlockType.Grass or BlockType.Dirt or BlockType.Sand or BlockType.Grind;

    private Vector3 HeadlineAnimalAim(Vector3 center, float side, float ahead) =>
        center + Camera.Right * side + Camera.FlatForward * ahead;

    /// <summary>
    /// Places up to min(count, 2) pandas, each aimed at a point ahead of the camera. For each
    /// point, seven small offsets are tried in turn, and the first one that gives a natural floor
    /// in view, with no other panda within 2.5 blocks, is used.
    /// </summary>
    private void SpawnPandaFamilyNear(Vector3 spawn, int count = 2)
    {
        if (_pandaModel is null || World.CustomLandscape) return;
        (float Side, float Ahead)[] targets = { (-3f, 9f), (3f, 10f) };
        (int X, int Z)[] places =
        {
            (0, 0), (2, 0), (-2, 0), (0, 2), (0, -2), (3, 3), (-3, 3)
        };
        var forward = Camera.FlatForward;
        for (int t = 0; t < Math.Min(count, targets.Length); t++)
        {
            var target = HeadlineAnimalAim(spawn, targets[t].Side, targets[t].Ahead);
            foreach (var place in places)
            {
                if (!TryFindAnimalFloor(_pandaModel,
                        target.X + place.X, target.Z + place.Z, 2, out var pos,
                        visibleFrom: spawn, facing: forward, maxAhead: 22f, minimumDistance: 12f,
                        naturalFloorOnly: true, maxVerticalDifference: 8f) ||
                    Entities.Exists(other => other?.Model?.Name == "Panda" &&
                        Vector3.DistanceSquared(other.Pos, pos) < 2.5f * 2.5f))
                    continue;
                var e = new Entity(pos, _pandaModel, _rng + 1700 + t * 97);
                Entities.Add(e);
                MarkAnimalPersistent(e);
                // The first panda placed when no guide id is set yet becomes the headline guide
                // animal.
                if (HeadlineGuideAnimalIds[0] <= 0) HeadlineGuideAnimalIds[0] = e.NetworkId;
                GuaranteedPandasSpawned++;
                break;
            }
        }
    }
    // ⚡ Stadsbouwwerken
    private void SpawnLandmarkAt(Vector3 spawn, int offX, int offZ, string structureName)
    {
        try
        {
            int x = (int)spawn.X + offX, z = (int)spawn.Z + offZ;
            if (!World.InBounds(x, 0, z)) return;
            // Makes sure the 17 by 17 area around the spot exists before the ground is read or
            // changed.
            World.EnsureArea(x - 8, z - 8, x + 8, z + 8);

            int gy = World.GroundHeight(x, z);
            if (gy < 5) return;

            int idx = StructureRegistry.IndexOf(structureName);
            if (idx < 0) return;

            for (int dx = -5; dx <= 5; dx++)
                for (int dz = -5; dz <= 5; dz++)
                {
                    World.Set(x + dx, gy - 1, z + dz, BlockType.Grass);
                    for (int yy = gy; yy < gy + 16; yy++)
                        if (World.InBounds(x + dx, yy, z + dz))
                            World.Set(x + dx, yy, z + dz, BlockType.Air);
                }

            StructureRegistry.All[idx].Build(World, x, gy, z);
        }
        catch { }
    }

    // 💬 Praatvenster
    public void OpenChatWith(Entity? npc)
    {
        if (npc is null || npc.Model is null) return;
        ChatNpcEntity = npc;
        ChatNpcName = npc.Model.Name;
        ChatOptions[0] = "👋 Hoi! Wie ben jij?";
        ChatOptions[1] = "🌟 Wat vind je leuk om te doen?";
        ChatOptions[2] = "🤝 Wil je met me meelopen?";
        ChatOptions[3] = "🎁 Heb je een cadeautje voor me?";
        ChatLastReply = null;
        ChatLastPlayerLine = null;
        ChatPendingAction = null;
        ChatWaitingForLlm = false;
        ChatOpen = true; ChatDirty = true;
        ChatsHeld++;
        // Each chat opening gets a new token value, and CloseChat moves it on again.
        ChatRequestToken++;
    }
    public void CloseChat()
    {
        ChatOpen = false; ChatDirty = true; ChatNpcEntity = null; ChatNpcName = null;
        ChatWaitingForLlm = false;
        ChatRequestToken++;
    }
    /// <summary>
    /// Carries out one reply action on the current chat partner. Unknown action strings still raise
    /// ChatExchangeCount, and "follow" tames the NPC.
    /// </summary>
    public void ApplyChatAction(string action)
    {
        if (ChatNpcEntity is null) return;
        switch (action)
        {
            case "wave":
                ChatNpcEntity.DanceTimer = MathF.Max(ChatNpcEntity.DanceTimer, 1.2f);
                Spawn(ChatNpcEntity.Pos + new Vector3(0f, 1.6f * ChatNpcEntity.Scale, 0f), new Vector3((Rnd() - 0.5f) * 0.3f, 0.6f, (Rnd() - 0.5f) * 0.3f), 1f, 0.18f, Tile.WoolYellow);
                break;
            case "dance":
                ChatNpcEntity.DanceTimer = 4f;
                SparkleBurst(ChatNpcEntity.Pos + new Vector3(0f, 1f, 0f));
                break;
            case "gift":
                AddItem(40);
                LastCraft = "🎁 " + ChatNpcName + " gaf je een bloemetje!";
                SparkleBurst(Player.Position + new Vector3(0f, 1.4f, 0f));
                break;
            case "follow":
                ChatNpcEntity.Tamed = true;
                LastCraft = "🤝 " + ChatNpcName + " loopt nu met je mee!";
                break;
        }
        ChatExchangeCount++;
    }


    /// <summary>
    /// Looks at up to 30 cells straight up, starting two cells above the floored player height. Any
    /// solid block means the player is covered; leaving the world or finding no solid block counts
    /// as open sky, as does having no world.
    /// </summary>
    public bool IsPlayerUnderSky()
    {
        if (World == null) return true;
        int px = (int)MathF.Floor(Player.Position.X);
        int pz = (int)MathF.Floor(Player.Position.Z);
        int py0 = (int)MathF.Floor(Player.Position.Y) + 1;
        for (int k = 1; k <= 30; k++)
        {
            int yy = py0 + k;
            if (!World.InBounds(px, yy, pz)) return true;
            if (BlockRegistry.IsSolid(World.Get(px, yy, pz))) return false;
        }
        return true;
    }

    // 🗺️ Schatkaart
    public void StartTreasureMap()
    {
        // Liever een verre schatplek (30–60 m), anders dichterbij (8–30 m).
        if (!TryFindQuestSurface(30f, 60f, 64,
                out int tx, out int ty, out int tz) &&
            !TryFindQuestSurface(8f, 30f, 48,
                out tx, out ty, out tz))
        {
            LastCraft = "🗺️ Geen veilige schatplek gevonden. Probeer het elders nog eens."; return;
        }

        var target = new Vector3(tx + 0.5f, ty + 0.5f, tz + 0.5f);
        float dx = target.X - Player.Position.X;
        float dz = target.Z - Player.Position.Z;
        // The distance shown covers only the horizontal gap and is rounded to whole metres.
        int dist = (int)MathF.Round(MathF.Sqrt(dx * dx + dz * dz));

        TreasureMapTarget = target;
        Waypoint = target;
        // Every other waypoint-follow mode is turned off, so the arrow points only at the
        // treasure.
        WaypointFollowVehicle = -1;
        WaypointFollowQuestTarget = false;
        WaypointFollowMiniGameTarget = false;
        WaypointFollowRemoteSlot = -1;
        TreasureHunts++;
        WaypointFollowAlbumTreasure = false;
        for (int i = 0; i < 16; i++)
        {
            // Sixteen particles spread out in a ring, 22.5 degrees apart, alternating yellow and
            // red.
            float a = i / 16f * MathF.PI * 2f;
            Spawn(Player.Position + new Vector3(0f, 1.6f, 0f),
                new Vector3(MathF.Cos(a) * 2.4f, 1.4f, MathF.Sin(a) * 2.4f),
                1.2f, 0.15f, i % 2 == 0 ? Tile.WoolYellow : Tile.FlowerRed);
        }
        LastCraft = $"🗺️ Schatkaart! Volg de pijl naar de schat ({dist} m).";
    }
}
