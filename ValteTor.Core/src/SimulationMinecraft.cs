/*
 * Runs per-frame quest upkeep. UpdateMissions advances position-based goals (trail waypoints,
 * tower height, pet rescue, hidden flower, chest, butterflies) and spawns marker particles.
 * TickQuests turns the counters those goals raise into quest progress and stars. UpdateBombs burns
 * down fuses and explodes them. Goal flags such as TrailCompleted, CaveRescueCompleted and
 * RainbowFlowerFound are ints used as 0 or 1, and while one is 1 its block is skipped. Most
 * particle spawns are gated by Rnd(), so they appear only on some calls. When every quest in the
 * set is done, TickQuests resets mission state and builds a new set.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// dt only drives the trail repair countdown. Every other check compares current positions on
    /// each call, after UpdateStoryMissions has run first.
    /// </summary>
    private void UpdateMissions(float dt)
    {
        UpdateStoryMissions(dt);

        // A restored trail that still needs repair is retried until it succeeds.
        if (_trailNeedsRecovery && HasActiveQuest("Volg de glittersporen"))
        {
            // RepairRestoredTrail runs once the accumulated countdown reaches zero or below.
            _trailRecoveryRetry -= dt;
            if (_trailRecoveryRetry <= 0f) RepairRestoredTrail();
        }

        // Track the highest point climbed above the tower base while standing on a solid block.
        if (Player.Position.Y > TowerBaseY)
        {
            // Height is whole blocks above TowerBaseY, truncated: Y 12.7 over a base of 5 gives 7.
            // MaxTowerHeight only ever rises here.
            int height = (int)(Player.Position.Y - TowerBaseY);
            if (height > MaxTowerHeight)
            {
                int tx = (int)MathF.Floor(Player.Position.X);
                int ty = (int)MathF.Floor(Player.Position.Y);
                int tz = (int)MathF.Floor(Player.Position.Z);
                // The block under the feet must be neither air nor water, so a jump or a swim does
                // not count. A cell below the world does not count either.
                if (World.InBounds(tx, ty - 1, tz) && World.Get(tx, ty - 1, tz) is not (BlockType.Air or BlockType.Water))
                    MaxTowerHeight = height;
            }
        }
        // Quest: "Volg de glittersporen" — follow the trail of sparkles to the end.
        if (!_trailNeedsRecovery && TrailWaypoints != null && TrailCompleted == 0 && TrailNextIndex < TrailWaypoints.Length)
        {
            // Coming within 2 units of the next waypoint (squared distance under 4) advances
            // exactly one waypoint per call.
            if (Vector3.DistanceSquared(TrailWaypoints[TrailNextIndex], Player.Position) < 4f) TrailNextIndex++;
            if (TrailNextIndex >= TrailWaypoints.Length) TrailCompleted = 1;
            // Sparkle at the next waypoint of an unfinished trail.
            if (TrailCompleted == 0 && TrailNextIndex < TrailWaypoints.Length && Rnd() < 0.5f)
            {
                Vector3 wp = TrailWaypoints[TrailNextIndex];
                int wx = (int)wp.X, wz = (int)wp.Z;
                // Only the X/Z column is bounds-checked, at y 0. The sparkle itself spawns at the
                // waypoint's own height.
                if (World.InBounds(wx, 0, wz))
                    Spawn(new Vector3(wp.X, wp.Y + 0.5f + Rnd() * 0.4f,
                        wp.Z), new Vector3(0, 0.7f, 0), 1.2f, 0.1f, Rnd() < 0.5f ? Tile.WoolYellow : Tile.LampAanTile);
            }
        }
        // Rescue the pet by reaching it.
        if (CaveRescuePet != null && CaveRescueCompleted == 0)
        {
            // Uses full 3D distance with radius 3 (squared 9), unlike the flower check, which
            // ignores height.
            float dx = CaveRescuePet.Pos.X - Player.Position.X, dz = CaveRescuePet.Pos.Z - Player.Position.Z;
            float dy = CaveRescuePet.Pos.Y - Player.Position.Y;
            if (dx * dx + dy * dy + dz * dz < 9f)
            {
                // Rescue also tames the pet. The blue sparkles below sit outside this branch, so
                // they still spawn on the same call.
                CaveRescueCompleted = 1; CaveRescuePet.Tamed = true;
                string petName = GetPetName(CaveRescuePet);
                SparkleBurst(CaveRescuePet.Pos + new Vector3(0, 0.6f, 0));
                LastCraft = "🐾 Gered! " + petName + " is nu jouw vriendje ❤";
            }
            if (Rnd() < 0.3f)
                Spawn(CaveRescuePet.Pos + new Vector3((Rnd() - 0.5f) * 0.4f, 0.5f,
                    (Rnd() - 0.5f) * 0.4f), new Vector3(0, 0.4f,
                    0), 0.8f, 0.08f, Tile.WoolBlue);
        }
        // Quest: "Vind de regenboog-bloem" — sparkles rise above the hidden bloom.
        if (RainbowFlowerPos.HasValue && RainbowFlowerFound == 0)
        {
            Vector3 b = RainbowFlowerPos.Value;
            float dx = b.X - Player.Position.X, dz = b.Z - Player.Position.Z;
            // Horizontal distance only, radius 1.8 (squared 3.24), so the flower counts as found
            // from any height. It awards one star directly, not through a quest reward.
            if (dx * dx + dz * dz < 1.8f * 1.8f)
            {
                RainbowFlowerFound = 1;
                SparkleBurst(b + new Vector3(0, 1, 0));
                LastCraft = "🌈 Je hebt de regenboog-bloem gevonden! +1 ⭐";
                Stars++;
            }
            // The modulo keeps the palette index in range even if the product equals the palette
            // length.
            if (Rnd() < 0.35f) Spawn(b + new Vector3((Rnd() - 0.5f) * 0.3f, Rnd() * 8, (Rnd() - 0.5f) * 0.3f),
                new Vector3(0, 1.6f, 0), 1.4f, 0.13f, RainbowPalette[(int)(Rnd() * RainbowPalette.Length) % RainbowPalette.Length]);
        }
        // Quest: "Vind de schat" — sparkles mark the hidden chest until it is found.
        if (TreasureChestPos.HasValue && TreasureChestFound == 0)
        {
            // Markers only. Finding the chest is decided by the open-chest check further down.
            Vector3 t = TreasureChestPos.Value;
            if (Rnd() < 0.35f) Spawn(t + new Vector3((Rnd() - 0.5f) * 0.3f, Rnd() * 8, (Rnd() - 0.5f) * 0.3f),
                new Vector3(0, 1.6f, 0), 1.4f, 0.13f, Rnd() < 0.5f ? Tile.Gold : Tile.WoolYellow);
        }
        // A tall column of sparkles marks the pet while it waits to be rescued.
        if (CaveRescuePet != null && CaveRescueCompleted == 0 && Rnd() < 0.4f)
            Spawn(CaveRescuePet.Pos + new Vector3((Rnd() - 0.5f) * 0.3f, Rnd() * 12f, (Rnd() - 0.5f) * 0.3f),
                new Vector3(0, 1, 0), 1.6f, 0.10f, Rnd() < 0.5f ? Tile.LampAanTile : Tile.Lantern);
        // Quest steps: drifting sparkles mark the nearest matching flower / sapling / gem.
        if (HasActiveQuest("Verzamel 4 bloem-kleuren"))
        {
            // The nearest target is recomputed each call. The block at its floored cell chooses
            // the particle tile, and air is used when that cell is outside the world.
            Vector3? f = NearestFlowerQuestTarget();
            if (f.HasValue && Rnd() < 0.25f)
            {
                Vector3 fp = f.Value;
                int fx = (int)MathF.Floor(fp.X), fy = (int)MathF.Floor(fp.Y), fz = (int)MathF.Floor(fp.Z);
                BlockType flower = World.InBounds(fx, fy, fz) ? World.Get(fx, fy, fz) : BlockType.Air;
                Spawn(fp + new Vector3((Rnd() - 0.5f) * 0.35f, 0.3f + Rnd() * 1.2f,
                    (Rnd() - 0.5f) * 0.35f), new Vector3(0, 0.75f,
                    0), 0.9f, 0.09f, QuestFlowerTile(flower));
            }
        }
        if (HasActiveQuest("Plant 5 boompjes"))
        {
            // Sapling markers pick leaf or log tiles at random instead of looking up the block.
            Vector3? s = SaplingQuestTarget();
            if (s.HasValue && Rnd() < 0.25f)
                Spawn(s.Value + new Vector3((Rnd() - 0.5f) * 0.45f, 0.2f + Rnd() * 1f,
                    (Rnd() - 0.5f) * 0.45f), new Vector3(0, 0.6f,
                    0), 0.9f, 0.09f, Rnd() < 0.5f ? Tile.Leaves : Tile.LogSide);
        }
        if (HasActiveQuest("Verzamel alle 4 edelstenen"))
        {
            Vector3? g = NearestGemQuestTarget();
            if (g.HasValue && Rnd() < 0.35f)
            {
                Vector3 gp = g.Value;
                int gx = (int)MathF.Floor(gp.X), gy = (int)MathF.Floor(gp.Y), gz = (int)MathF.Floor(gp.Z);
                BlockType gem = World.InBounds(gx, gy, gz) ? World.Get(gx, gy, gz) : BlockType.Air;
                Spawn(gp + new Vector3((Rnd() - 0.5f) * 0.45f, 0.5f + Rnd() * 1.5f,
                    (Rnd() - 0.5f) * 0.45f), new Vector3(0, 0.95f,
                    0), 1f, 0.11f, QuestGemTile(gem));
            }
        }
        // Quest: "Vind de schat" — fires the moment the hidden chest is opened.
        if (TreasureChestPos.HasValue && TreasureChestFound == 0 && ChestOpen
            && ChestPos.Item1 == (int)TreasureChestPos.Value.X && ChestPos.Item3 == (int)TreasureChestPos.Value.Z)
        {
            // Compares only X and Z of the open chest with the truncated treasure position,
            // ignoring height.
            TreasureChestFound = 1;
            LastCraft = "🗝️ Schatkist geopend! Kijk wat erin zit.";
        }
        // Quest: "Vang 3 vlinders" — catch a butterfly by flying/walking through it.
        if (Rnd() < 0.5f)
            foreach (var e in Entities)
                if (e.Model != null && e.Model.Name == "Vlinder")
                {
                    // Subtracting 1 from dy puts the catch point one unit above Player.Position.
                    float dx = e.Pos.X - Player.Position.X, dy = e.Pos.Y - Player.Position.Y - 1, dz = e.Pos.Z - Player.Position.Z;
                    // Catch radius is 1.5, checked on about half the calls. A caught butterfly is
                    // moved up to 6 units on X and Z and 2 upward rather than removed, and the
                    // break allows only one catch per call.
                    if (dx * dx + dy * dy + dz * dz < 1.5f * 1.5f)
                    { ButterfliesCaught++; SparkleBurst(e.Pos + new Vector3(0, 0.4f, 0)); e.Pos += new Vector3((Rnd() - 0.5f) * 12, 2, (Rnd() - 0.5f) * 12); break; }
                }
    }

    // --- Opdrachten (quests) --------------------------------------------------------------

    /// <summary>Sync progress from current state and finish any newly-completed quests
    /// (awards stars right away; the whole set resets once everything is done).</summary>
    private void TickQuests()
    {
        // For each unfinished quest, progress is either the raw Read value or the gain since
        // Start, clamped at zero. For example, Read 7 with Start 4 gives 3.
        foreach (var quest in Quests)
        {
            if (quest.Done) continue;
            int p = quest.AbsoluteProgress ? Math.Max(0, quest.Read(this))
                                           : Math.Max(0, quest.Read(this) - quest.Start);
            // QuestsDirty is set only when the value changes.
            if (p != quest.Progress) { quest.Progress = p; QuestsDirty = true; }
            // Done quests are skipped above, so each reward is paid once.
            if (quest.Progress >= quest.Target)
            {
                quest.Done = true;
                Stars += quest.Reward;
                QuestsCompleted++;
                LastCraft = $"✅ Opdracht klaar: {quest.Title}  (+{quest.Reward} ⭐)";
                SparkleBurst(Player.Position + new Vector3(0, 1.4f, 0));
                QuestsDirty = true;
            }
        }

        // The Count check keeps an empty list from triggering a reset.
        if (Quests.Count > 0 && Quests.TrueForAll(q => q.Done))
        {
            // Mission state is reset, the list is emptied and _questsBuilt is cleared, and only
            // then does BuildQuestsIfNeeded run.
            ResetQuestMissionState();
            Quests.Clear();
            _questsBuilt = false;
            BuildQuestsIfNeeded();
            LastAchievement = "🎉 Nieuwe set opdrachten klaar! Zie Z";
            CamShake = Math.Max(CamShake, 0.4f);
        }
    }

    private void UpdateBombs(float dt)
    {
        // Walks backward so that RemoveAt(i) does not skip the bomb after it.
        for (int i = Bombs.Count - 1; i >= 0; i--)
        {
            var b = Bombs[i];
            b.Fuse -= dt;
            // Taking the ceiling of the fuse counts whole steps. A fuse of 2.3 gives 3, and at 2.0
            // or below the tick becomes 2 and BombTicks rises once. Negative ticks are ignored.
            int tick = (int)MathF.Ceiling(b.Fuse);
            if (tick != b.BeepCount && tick >= 0) { b.BeepCount = tick; BombTicks++; }
            // Smoke turns red once less than 1 remains on the fuse, and is orange before that.
            if (Rnd() < 0.7f)
                Spawn(b.Pos + new Vector3(0, 0.7f, 0), new Vector3((Rnd() - 0.5f) * 0.3f, 0.6f + Rnd() * 0.4f,
                    (Rnd() - 0.5f) * 0.3f), 0.4f, 0.1f, b.Fuse < 1 ? Tile.WoolRed : Tile.WoolOrange);
            if (b.Fuse <= 0f)
            {
                var pal = BombPalette;
                // Each explosion spawns 100 particles with a random heading a and speed sp of 5
                // plus up to 5 more. Subtracting 0.3 rather than 0.5 before scaling by π tilts the
                // elevation lat upward, and an extra 1.5 adds lift.
                for (int k = 0; k < 100; k++)
                {
                    float a = Rnd() * MathF.PI * 2, lat = (Rnd() - 0.3f) * MathF.PI, sp = 5 + Rnd() * 5;
                    var v = new Vector3(MathF.Cos(a) * MathF.Cos(lat) * sp, MathF.Sin(lat) * sp + 1.5f,
                        MathF.Sin(a) * MathF.Cos(lat) * sp);
                    Spawn(b.Pos, v, 1.5f + Rnd() * 0.8f, 0.22f, pal[(int)(Rnd() * pal.Length) % pal.Length]);
                }
                LastCraft = "💥 BOEM! Wat een vuurwerk!";
                Stars++;
                CamShake = MathF.Max(CamShake, 1f);
                FanfareEvents++; // fireworks count as a celebration
                // A bomb is removed only after exploding. Each explosion also gives one star,
                // strong camera shake and one FanfareEvents count.
                Bombs.RemoveAt(i);
            }
        }
    }
}
