/*
 * Chooses where each quest's guidance arrow points, checks and activates a quest the player picks,
 * and runs the per-quest setup routines that place quest targets in the world near the player.
 * SelectQuest filters by edition and story rules, takes a matching quest from the pool, runs its
 * Setup delegate, then asks QuestSetupReady before storing it and arming the waypoint. Most setup
 * routines sample land through TryFindQuestSurface, which accepts a column only when
 * TryQuestLandAt finds solid ground with three free cells above it. The routines write blocks or
 * entities into the world and record positions in fields that the readiness check and guidance
 * later read. Placements use Rnd, so they differ from call to call.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// The first matching branch wins. Titles without their own branch get a spread-out spot from
    /// their catalog index: angle i*2.39996 rad and radius 22 + (i % 5) * 7, so index 3 gives angle
    /// about 7.0 rad and radius 43. A title not in the catalog falls back to SpawnPos.
    /// </summary>
    private Vector3 QuestGuidanceTarget(string title)
    {
        if (IsStoryMissionTitle(title)) return StoryMissionGuide(title);
        if (title == "Vis 1 keer" && WaterLifeCenter.HasValue) return WaterLifeCenter.Value;
        if (title == "Tem 1 dier" || title == "Tem 3 verschillende dieren" || title == "Gooi 5 sneeuwballen")
        {
            // Passes true only for the three-species quest. The snowball quest also aims at an
            // animal. If no animal is found, control falls through to the catalog spread.
            Entity animal = NearestUntamedTameableAnimal(title == "Tem 3 verschillende dieren");
            if (animal != null) return animal.Pos;
        }
        if (title == "Vang 5 vlinders")
        {
            Entity butterfly = NearestQuestEntity("Vlinder");
            if (butterfly != null) return butterfly.Pos;
        }
        if (title == "Maak 1 foto") return GroundedQuestGuide(-50f, -50f);
        if (title == "Loop 50 meter") return GroundedQuestGuide(34f, 24f);
        // A live MiniGameTarget takes priority over the fixed ground spot.
        if (title == "Verzamel 5 sterren") return MiniGameTarget ?? GroundedQuestGuide(15f, -35f);
        if (title == "Vang een vallende ster") return GroundedQuestGuide(35f, -55f);
        if (title == "Slaap 3 nachten") return GroundedQuestGuide(0f, 8f);
        for (int i = 0; i < QuestCatalog.Length; i++)
        {
            if (QuestCatalog[i].Title != title) continue;
            float angle = i * 2.39996f;
            float radius = 22f + i % 5 * 7f;
            return GroundedQuestGuide(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius);
        }
        return SpawnPos;
    }

    /// <summary>
    /// An active quest's live target is preferred. If it has none, or the quest is not active, the
    /// static guidance spot is used.
    /// </summary>
    private Vector3 QuestOptionPosition(string title)
    {
        if (HasActiveQuest(title))
        {
            Vector3? active = QuestTargetForActive(title);
            if (active.HasValue) return active.Value;
        }
        return QuestGuidanceTarget(title);
    }

    /// <summary>
    /// Each rejection sets LastCraft and returns false. The checks run in order: story mode,
    /// edition, already active, missing from the pool, already finished, slot limit, setup
    /// readiness.
    /// </summary>
    public bool SelectQuest(string title)
    {
        if (IsStoryMissionTitle(title) && (!StoryMissionEditionEnabled || !StoryMissionSolo))
        {
            LastCraft = "Deze stadsverhalen speel je solo in de huidige LEGO-stad.";
            return false;
        }
        if (!GameEditionRules.QuestAllowed(Edition, title))
        {
            LastCraft = "Kies een bouw-, zoek- of speelopdracht voor deze onderdelenwereld.";
            return false;
        }
        // An already active quest is only refocused, so its Start baseline and setup are not
        // redone.
        if (HasActiveQuest(title)) return FocusActiveQuest(title);
        Quest quest = null;
        foreach (Quest candidate in CreateQuestPool(false))
        {
            if (candidate.Title == title) { quest = candidate; break; }
        }
        if (quest == null)
        {
            LastCraft = "Deze opdracht bestaat niet meer.";
            return false;
        }
        // Latched and absolute quests measure total progress, so one already at its target would
        // finish at once and is refused.
        if ((quest.Latched || quest.AbsoluteProgress) && quest.Read(this) >= quest.Target)
        {
            LastCraft = "✅ Deze opdracht heb je al helemaal gedaan. Kies een andere!";
            return false;
        }
        // A finished quest's slot is reused. Only when three or more quests exist and none is done
        // is a new one refused. Fewer than three with none done simply appends.
        int doneIndex = Quests.FindIndex(q => q.Done);
        if (Quests.Count >= 3 && doneIndex < 0)
        {
            LastCraft = "Je hebt al 3 lopende opdrachten. Maak er een af of kies bewust Nieuwe opdrachten.";
            GamesDirty = true;
            return false;
        }
        // Setup must run before QuestSetupReady, because the readiness check reads the positions
        // and entities that Setup writes. If the check fails, the quest is not stored.
        quest.Setup?.Invoke(this);
        if (!QuestSetupReady(title))
        {
            // Story missions leave LastCraft as it is on this path.
            if (!IsStoryMissionTitle(title))
                LastCraft = "Hier is voor deze opdracht geen bereikbaar doel. Ga eerst aan land en probeer opnieuw.";
            GamesDirty = true;
            return false;
        }
        // Relative quests count progress from the current reading. If the reading is 12 now, Start
        // is 12 and only gains after this point count. Absolute quests start from 0.
        quest.Start = quest.AbsoluteProgress ? 0 : quest.Read(this);
        if (doneIndex >= 0) Quests[doneIndex] = quest;
        else Quests.Add(quest);
        _questsBuilt = true;
        _focusedQuestTitle = title;
        // Turns off every other waypoint follow mode so the arrow follows only this quest's
        // target.
        _waypointArmed = false;
        _waypointNearAnnounced = false;
        WaypointFollowAlbumTreasure = false;
        WaypointFollowVehicle = -1;
        WaypointFollowMiniGameTarget = false;
        WaypointFollowRemoteSlot = -1;
        // QuestTarget is read after the quest is stored and focused. When it has no value, the
        // player is sent to the quest card instead.
        Vector3? target = QuestTarget;
        Waypoint = target;
        WaypointFollowQuestTarget = target.HasValue;
        QuestsDirty = GamesDirty = true;
        LastCraft = target.HasValue
            ? "🎯 Opdracht gekozen: " + title + ". Volg de ene pijl."
            : "🎯 Opdracht gekozen: " + title + ". Bekijk de volgende stap op je opdrachtenkaart.";
        return true;
    }

    /// <summary>
    /// Each known title checks the field its setup fills. Butterflies need at least five Vlinder
    /// entities anywhere in the entity list. Unlisted non-story titles are always ready, and story
    /// titles defer to StoryMissionReady.
    /// </summary>
    private bool QuestSetupReady(string title) => title switch
    {
        "Volg de glittersporen" => TrailWaypoints != null && TrailWaypoints.Length == 4,
        "Red het diertje uit de grot" => CaveRescuePet != null,
        "Vind de regenboog-bloem" => RainbowFlowerPos.HasValue,
        "Vind de verstopte schatkist" => TreasureChestPos.HasValue,
        "Vang 5 vlinders" => CatchableButterflyCount() >= 5,
        "Plant 5 boompjes" => SaplingQuestPositions.Count > 0,
        "Verzamel 4 bloem-kleuren" => NearestFlowerQuestTarget().HasValue,
        "Tem 1 dier" => NearestQuestAnimal(false) != null,
        "Tem 3 verschillende dieren" => NearestQuestAnimal(true) != null,
        "Slaap 3 nachten" => SleepQuestPos.HasValue,
        "Verzamel alle 4 edelstenen" => NearestGemQuestTarget().HasValue,
        "Vang een vallende ster" => _cometLife > 0f,
        "Vis 1 keer" => NearestFishingWater().HasValue,
        _ => !IsStoryMissionTitle(title) || StoryMissionReady(title),
    };

    /// <summary>
    /// Clears all quest state and keeps only the first pool quest whose title contains titlePart,
    /// ignoring case. A null titlePart matches the first quest. If that first match is already
    /// complete it returns false without trying later matches. It skips the edition, readiness and
    /// waypoint steps of SelectQuest.
    /// </summary>
    public bool ForceQuestForTest(string titlePart)
    {
        ResetQuestMissionState();
        Quests.Clear();
        _questsBuilt = true;
        foreach (Quest quest in CreateQuestPool(false))
        {
            if (titlePart != null && !quest.Title.Contains(titlePart, StringComparison.OrdinalIgnoreCase)) continue;
            if ((quest.Latched || quest.AbsoluteProgress) && quest.Read(this) >= quest.Target) return false;
            quest.Setup?.Invoke(this);
            quest.Start = quest.AbsoluteProgress ? 0 : quest.Read(this);
            Quests.Add(quest);
            QuestsDirty = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Places four points on widening rings of 6, 12, 18 and 24 blocks, each sampled within ±2, so
    /// the first lies 4–8 blocks from the player. If any ring fails, the whole trail is cleared
    /// rather than left partial.
    /// </summary>
    private void SetupTrailMission()
    {
        var pts = new Vector3[4];
        for (int i = 0; i < 4; i++)
        {
            float radius = 6.0f + i * 6.0f;
            if (!TryFindQuestSurface(radius - 2, radius + 2, 32, out int x, out int y, out int z))
            {
                TrailWaypoints = null; TrailNextIndex = 0; TrailCompleted = 0; return;
            }
            // Centres the point in the block column and lifts it 0.2 above the surface cell.
            pts[i] = new Vector3(x + 0.5f, y + 0.2f, z + 0.5f);
        }
        TrailWaypoints = pts;
        _trailNeedsRecovery = false;
        TrailNextIndex = 0; TrailCompleted = 0;
    }

    /// <summary>
    /// Works only on an active, unfinished trail, and only from the next unvisited point onward.
    /// Points still on land keep their X and Z and get their height corrected when it is off by
    /// more than 2.5.
    /// </summary>
    private void RepairRestoredTrail()
    {
        if (!HasActiveQuest("Volg de glittersporen") || TrailCompleted != 0 || TrailWaypoints == null)
            return;
        for (int index = TrailNextIndex; index < TrailWaypoints.Length; index++)
        {
            Vector3 point = TrailWaypoints[index];
            int currentX = (int)MathF.Floor(point.X), currentZ = (int)MathF.Floor(point.Z);
            if (TryQuestLandAt(currentX, currentZ, out int currentY))
            {
                if (MathF.Abs(point.Y - (currentY + 0.2f)) > 2.5f)
                    TrailWaypoints[index] = new Vector3(point.X, currentY + 0.2f, point.Z);
                continue;
            }
            // A point no longer on land is resampled on its own ring with 48 tries. On failure it
            // sets a recovery retry of 8 and returns, leaving later points unchecked.
            float targetRadius = 6.0f + index * 6.0f;
            if (TryFindQuestSurface(targetRadius - 2, targetRadius + 2, 48, out int x, out int y, out int z))
                TrailWaypoints[index] = new Vector3(x + 0.5f, y + 0.2f, z + 0.5f);
            else
            {
                _trailNeedsRecovery = true; _trailRecoveryRetry = 8f;
                LastCraft = "Ga aan land; je glitterspoor wordt daar hersteld.";
                QuestsDirty = GamesDirty = true; return;
            }
        }
        _trailNeedsRecovery = false; _trailRecoveryRetry = 0;
        QuestsDirty = GamesDirty = true;
    }

    /// <summary>Een konijntje zit vast in een grot onder de grond — red het.</summary>
    private void SetupCaveRescueMission()
    {
        // Clears the old target first, so a failed search leaves CaveRescuePet null and
        // QuestSetupReady false.
        CaveRescuePet = null;
        CaveRescuePos = null;
        Model rescuer = Models.Creatures.Find(m => m.Name == "Konijn");
        if (rescuer != null)
        {
            // Each of the 48 attempts takes a single surface sample 8–18 blocks from the player.
            for (int attempt = 0; attempt < 48; attempt++)
            {
                if (!TryFindQuestSurface(8.0f, 18f, 1, out int x, out int topSolidY, out int z))
                    continue;
                // The cavity floor is six below the first free cell. With surface 40, the floor is
                // 34, air fills 34–36, cells 37–39 must be solid roof, and stone goes at 33.
                int floorY = topSolidY - 6;
                // Rejects floors below 4 and any spot where the 3x3 cavity, its stone base or the
                // cells above it would leave the world.
                if (floorY < 4 || !World.InBounds(x + 1, floorY + 2, z + 1) || !World.InBounds(x - 1, floorY - 1, z - 1))
                    continue;
                bool columnHasRoof = true;
                for (int y = floorY + 3; y < topSolidY; y++)
                {
                    if (!BlockRegistry.IsSolid(World.Get(x, y, z)))
                    {
                        columnHasRoof = false;
                        break;
                    }
                }
                // Every cell between the cavity top and the surface must be solid, and the ground
                // block must not be a built block, so the cave stays sealed under natural ground.
                if (!columnHasRoof || IsBuiltBlock(World.Get(x, topSolidY - 1, z)))
                    continue;
                // Loads the 3x3 columns before the stone base and three layers of air are written.
                World.EnsureArea(x - 1, z - 1, x + 1, z + 1);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        World.Set(x + dx, floorY - 1, z + dz, BlockType.Stone);
                        for (int y = 0; y <= 2; y++)
                            World.Set(x + dx, floorY + y, z + dz, BlockType.Air);
                    }
                Entity pet = new(new Vector3(x + 0.5f, floorY, z + 0.5f), rescuer, _rng + 404, false);
                Entities.Add(pet);
                CaveRescuePet = pet;
                CaveRescuePos = pet.Pos;
                break;
            }
        }
        CaveRescueCompleted = 0;
    }
    /// <summary>
    /// Samples uniformly in angle and in radius between min and max around the player, with a
    /// minimum band width of 0.1. It returns the first column TryQuestLandAt accepts. On failure
    /// all outputs are zero. Callers pass 1 attempt to get a single sample.
    /// </summary>
    private bool TryFindQuestSurface(float minRadius, float maxRadius, int attempts,
        out int x, out int y, out int z)
    {
        x = y = z = 0;
        if (World == null)
            return false;
        Vector3 center = Player.Position;
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            float angle = Rnd() * MathF.PI * 2;
            float radius = minRadius + Rnd() * MathF.Max(0.1f, maxRadius - minRadius);
            int sampleX = (int)MathF.Floor(center.X + MathF.Cos(angle) * radius);
            int sampleZ = (int)MathF.Floor(center.Z + MathF.Sin(angle) * radius);
            if (!TryQuestLandAt(sampleX, sampleZ, out int surfaceY)) continue;
            x = sampleX; y = surfaceY; z = sampleZ; return true;
        }
        return false;
    }

    /// <summary>Makes and checks one solid grounded landing; the caller chooses its bounded purpose.</summary>
    private bool TryQuestLandAt(int x, int z, out int y)
    {
        y = 0;
        if (World == null || !World.InBounds(x, 0, z)) return false;
        World.EnsureArea(x, z, x, z);
        int surfaceY = Gen.GroundAt(x, z);
        if (!World.InBounds(x, surfaceY + 2, z) || !World.InBounds(x, surfaceY - 1, z)) return false;
        BlockType ground = World.Get(x, surfaceY - 1, z);
        if (!BlockRegistry.IsSolid(ground) || ground == BlockType.Leaves || ground == BlockType.Cloud) return false;
        if (World.Get(x, surfaceY, z) != BlockType.Air ||
            World.Get(x, surfaceY + 1, z) != BlockType.Air ||
            World.Get(x, surfaceY + 2, z) != BlockType.Air) return false;
        y = surfaceY;
        return true;
    }

    /// <summary>Plant een zeldzame ster-bloem ver weg op het land.</summary>
    private void SetupRainbowFlowerMission()
    {
        // The star block goes into the free surface cell 30–50 blocks away. If no land is found,
        // the position stays null.
        RainbowFlowerPos = null;
        if (TryFindQuestSurface(30.0f, 50.0f, 48, out int x, out int y, out int z))
        {
            World.Set(x, y, z, BlockType.Star);
            RainbowFlowerPos = new Vector3(x + 0.5f, y, z + 0.5f);
        }
        RainbowFlowerFound = 0;
    }
    /// <summary>Verstopt een schatkist met lekkernijen ver van de speler, op het land.</summary>
    private void SetupTreasureChestMission()
    {
        // The chest is placed 40–60 blocks away. Its contents are stored under the packed block
        // position and replace any inventory already held at that key.
        TreasureChestPos = null;
        if (TryFindQuestSurface(40.0f, 60.0f, 64, out int x, out int y, out int z))
        {
            World.Set(x, y, z, BlockType.Kist);
            long key = PackPos(x, y, z);
            var inv = new System.Collections.Generic.Dictionary<int, int>
            {
                [(int)BlockType.Lamp] = 3,
                [(int)BlockType.Water] = 1,
                [(int)BlockType.Cake] = 1,
                [(int)BlockType.FlowerRed] = 5,
            };
            ChestInventories[key] = inv;
            TreasureChestPos = new Vector3(x + 0.5f, y, z + 0.5f);
        }
        TreasureChestFound = 0;
    }
    /// <summary>Maakt een klein vissersmeertje bij de speler als er nog geen water in de buurt is.</summary>
    private void SetupFishingMission()
    {
        // Existing nearby water is reused. Otherwise a small pond is dug 7–16 blocks away, and if
        // no land is found the position stays null.
        FishingQuestPos = null;
        Vector3? nearby = NearestFishingWater();
        if (nearby.HasValue) { FishingQuestPos = nearby.Value; return; }
        if (!TryFindQuestSurface(7.0f, 16.0f, 48, out int x, out int surfaceY, out int z)) return;
        // Sinks the water one cell into the ground block, never below y = 1.
        int waterTop = Math.Max(1, surfaceY - 1);
        for (int dx = -2; dx <= 2; dx++)
            for (int dz = -2; dz <= 2; dz++)
            {
                // Keeps offsets with dx² + dz² ≤ 5. This drops only the four (±2,±2) corners of
                // the 5x5, leaving 21 cells.
                if (dx * dx + dz * dz > 5) continue;
                int wx = x + dx, wz = z + dz;
                if (!World.InBounds(wx, waterTop, wz)) continue;
                // Puts sand under each water cell and clears two cells above it, each step guarded
                // by a bounds check.
                if (World.InBounds(wx, waterTop - 1, wz)) World.Set(wx, waterTop - 1, wz, BlockType.Sand);
                World.Set(wx, waterTop, wz, BlockType.Water);
                if (World.InBounds(wx, waterTop + 1, wz)) World.Set(wx, waterTop + 1, wz, BlockType.Air);
                if (World.InBounds(wx, waterTop + 2, wz)) World.Set(wx, waterTop + 2, wz, BlockType.Air);
            }
        FishingQuestPos = new Vector3(x + 0.5f, waterTop + 0.5f, z + 0.5f);
    }
    /// <summary>Plaatst de nog ontbrekende bloemkleuren rond de speler op het land.</summary>
    private void SetupFlowerColorsMission()
    {
        // Only colours not yet collected are placed. Colour i goes on a ring from 5+3i to 14+4i,
        // so i = 3 gives 14–26. A failed sample skips that colour, so the dictionary can hold
        // fewer entries.
        FlowerQuestPositions.Clear();
        for (int i = 0; i < QuestFlowerBlocks.Length; i++)
        {
            BlockType color = QuestFlowerBlocks[i];
            if (FlowerColorCollected(color)) continue;
            float near = 5.0f + i * 3.0f, far = 14 + i * 4.0f;
            if (!TryFindQuestSurface(near, far, 20, out int x, out int y, out int z)) continue;
            World.Set(x, y, z, color);
            FlowerQuestPositions[color] = new Vector3(x + 0.5f, y + 0.5f, z + 0.5f);
        }
    }

    /// <summary>Hoeveel van de vier bloemkleuren al verzameld zijn.</summary>
    public int FlowerColorsCollected =>
        (Achieved.Contains("flower-red") ? 1 : 0) + (Achieved.Contains("flower-yellow") ? 1 : 0) +
        (Achieved.Contains("flower-blue") ? 1 : 0) + (Achieved.Contains("flower-pink") ? 1 : 0);

    /// <summary>
    /// Counts the gem blocks in QuestGemBlocks for which GemCollected reports true.
    /// </summary>
    public int GemsCollectedCount
    {
        get
        {
            int count = 0;
            foreach (BlockType gem in QuestGemBlocks)
                if (GemCollected(gem)) count++;
            return count;
        }
    }

    /// <summary>
    /// An empty QuestGemBlocks array counts as all collected.
    /// </summary>
    public bool AllGemsCollected => GemsCollectedCount >= QuestGemBlocks.Length;

    /// <summary>Legt de nog ontbrekende edelstenen rond de speler op het land.</summary>
    private void SetupGemCollectionMission()
    {
        // Only missing gems are placed. Gem i uses a ring from 8+4i to 20+6i, and gems whose
        // sample fails are left out.
        GemQuestPositions.Clear();
        for (int i = 0; i < QuestGemBlocks.Length; i++)
        {
            BlockType block = QuestGemBlocks[i];
            if (GemCollected(block)) continue;
            float near = 8f + i * 4f, far = 20f + i * 6f;
            if (!TryFindQuestSurface(near, far, 24, out int x, out int y, out int z)) continue;
            World.Set(x, y, z, block);
            GemQuestPositions[block] = new Vector3(x + 0.5f, y + 0.5f, z + 0.5f);
        }
    }

    /// <summary>Looks for a plantable land spot with no already placed quest-sapling within 2.5
    /// blocks, preferring grass or dirt and otherwise falling back to the first free spot found.</summary>
    private bool TryFindSaplingQuestSpot(float minRadius, float maxRadius, int attempts, out Vector3 pos)
    {
        // Takes one surface sample per attempt. Candidates closer than 2.5 blocks to an existing
        // sapling spot are rejected, because 6.25 is 2.5 squared.
        pos = default;
        Vector3 safetyFallback = default;
        bool haveSafetyFallback = false;
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            if (!TryFindQuestSurface(minRadius, maxRadius, 1, out int sampleX, out int y, out int sampleZ)) continue;
            var candidate = new Vector3(sampleX + 0.5f, y + 0.5f, sampleZ + 0.5f);
            bool tooClose = false;
            foreach (var p in SaplingQuestPositions)
            {
                float dx = p.X - candidate.X, dz = p.Z - candidate.Z;
                if (dx * dx + dz * dz < 6.25f) { tooClose = true; break; }
            }
            if (tooClose) continue;
            BlockType soil = World.Get(sampleX, y - 1, sampleZ);
            // Grass or dirt ends the search at once. Other soil is only remembered if it is the
            // first acceptable candidate.
            if (soil is BlockType.Grass or BlockType.Dirt) { pos = candidate; return true; }
            if (!haveSafetyFallback) { safetyFallback = candidate; haveSafetyFallback = true; }
        }
        // No grass or dirt found: keep the first free spot.
        if (haveSafetyFallback) { pos = safetyFallback; return true; }
        return false;
    }

    /// <summary>Picks up to five spots for the sapling quest.</summary>
    private void SetupPlantSaplingsMission()
    {
        SaplingQuestPositions.Clear();
        // Records the current planted count so progress counts only saplings planted after setup.
        SaplingQuestBaseCount = SaplingsPlanted;
        // Tries five widening rings, from 4–11 for the first to 12–23 for the fifth. Failed rings
        // add nothing, and readiness needs just one spot.
        for (int q = 0; q < 5; q++)
        {
            // Spread outward, one ring per sapling.
            float near = 4f + q * 2f, far = 11f + q * 3f;
            if (TryFindSaplingQuestSpot(near, far, 24, out Vector3 pos))
                SaplingQuestPositions.Add(pos);
        }
    }

    /// <summary>
    /// Excludes null, worker, unanimated and world-figure models, two named models, vehicles,
    /// flyers and swimmers.
    /// </summary>
    static bool IsTameQuestAnimalModel(Model m) => m != null && !m.Worker && m.Animated && !Models.IsWorldFigure(m)
        && m.Name != "Kind"
        && m.Name != "RegenboogEenhoorn" && !IsVehicle(m) && m.Behavior != Behavior.Fly && m.Behavior != Behavior.Swim;

    /// <summary>Zorgt dat er genoeg ongetemde diersoorten in de buurt zijn voor de temmen-opdracht.</summary>
    private void SetupAnimalTamingMission(int desiredSpecies, bool requireNewSpecies = false)
    {
        // Clamps to at least one species.
        if (desiredSpecies < 1) desiredSpecies = 1;
        // Tel de ongetemde soorten die er al zijn en vul aan met soorten die nog ontbreken.
        var have = new HashSet<string>();
        foreach (Entity entity in Entities)
        {
            if (entity == null || entity.Tamed || !IsTameQuestAnimalModel(entity.Model)) continue;
            if (requireNewSpecies && _uniqueTamedSpecies.Contains(entity.Model.Name)) continue;
            have.Add(entity.Model.Name);
        }
        // Without requireNewSpecies a single untamed species is enough, whatever desiredSpecies
        // says. With it, species already counted in _uniqueTamedSpecies are ignored.
        int desired = requireNewSpecies ? desiredSpecies : 1;
        if (have.Count >= desired) return;
        foreach (Model model in Models.Creatures)
        {
            if (!IsTameQuestAnimalModel(model)) continue;
            if (requireNewSpecies && _uniqueTamedSpecies.Contains(model.Name)) continue;
            if (have.Contains(model.Name)) continue;
            if (!TryFindQuestSurface(5.0f, 18f, 32, out int x, out int y, out int z)) continue;
            // Spawns one animal per missing species 5–18 blocks away, seeding each differently by
            // how many species are already counted. It can end short if surface sampling fails.
            Entities.Add(new Entity(new Vector3(x + 0.5f, y, z + 0.5f), model, _rng + 900 + have.Count * 37, false));
            have.Add(model.Name);
            if (have.Count >= desired) break;
        }
    }

    /// <summary>
    /// Counts every Vlinder entity in the world, not only those near the player.
    /// </summary>
    private int CatchableButterflyCount()
    {
        int q = 0;
        foreach (Entity e in Entities) if (e?.Model?.Name == "Vlinder") q++;
        return q;
    }

    private void SetupButterflyMission()
    {
        if (_vlinderModel == null) return;
        // Without one anchor surface 4–9 blocks away, no butterflies are spawned.
        if (!TryFindQuestSurface(4f, 9f, 48, out int surfaceX, out int surfaceY, out int surfaceZ)) return;
        var basePos = new Vector3(surfaceX + 0.5f, surfaceY + 1.5f, surfaceZ + 0.5f);
        // Vijf vlinders verspreid rond de speler.
        for (int i = 0; i < 5; i++)
        {
            Vector3 pos;
            // The first butterfly, and any whose own sample fails, is jittered by up to ±0.2
            // around the current base. A successful sample becomes the new base at 1.2–2.0 above
            // the surface.
            if (i > 0 && TryFindQuestSurface(4.0f, 9.0f, 28, out int x, out int y, out int z))
            {
                pos = new Vector3(x + 0.5f, y + 1.2f + Rnd() * 0.8f, z + 0.5f);
                basePos = pos;
            }
            else
                pos = basePos + new Vector3((Rnd() - 0.5f) * 0.4f, Rnd() * 0.3f, (Rnd() - 0.5f) * 0.4f);
            Entity v = new(pos, _vlinderModel, _rng + 700 + i * 19, false) { };
            Entities.Add(v);
        }
    }
    private void SetupFallingStarMission()
    {
        // _cometLife is set to 0 on each failure path, because QuestSetupReady treats a positive
        // life as a ready comet.
        if (!EditionRules.AllowFantasySkyEffects)
        {
            _cometLife = 0;
            return;
        }
        if (!TryFindQuestSurface(8.0f, 18f, 48, out int x, out int surfaceY, out int z))
        {
            _cometLife = 0;
            return;
        }
        // De vallende ster verschijnt dichtbij de speler en drijft naar je toe.
        _cometPos = new Vector3(x + 0.5f, surfaceY + 1.4f, z + 0.5f);
        var toPlayer = new Vector3(Player.Position.X - _cometPos.X, 0, Player.Position.Z - _cometPos.Z);
        // Drifts horizontally toward the player at speed 0.65. It stays still when the player is
        // within about 0.1 blocks horizontally.
        _cometVel = toPlayer.LengthSquared() > 0.01f ? Vector3.Normalize(toPlayer) * 0.65f : Vector3.Zero;
        _cometLife = 18f;
        _questCometRetry = 25f;
        _cometTimer = 180f;
        CometEvents++;
        LastCraft = "Vallende ster dichtbij! Volg de gouden staart.";
        if (HasActiveQuest("Vang een vallende ster")) { QuestsDirty = GamesDirty = true; }
    }
    /// <summary>Plaatst een roze bedje dicht bij de speler.</summary>
    private void SetupSleepMission()
    {
        // Pink wool fills the free surface cell 3–9 blocks away, and the target sits one block
        // above it. White wool is added to the +X side only when that cell is air.
        SleepQuestPos = null;
        if (TryFindQuestSurface(3.0f, 9.0f, 48, out int x, out int y, out int z))
        {
            World.Set(x, y, z, BlockType.WoolPink);
            SleepQuestPos = new Vector3(x + 0.5f, y + 1.0f, z + 0.5f);
            if (World.InBounds(x + 1, y, z) && World.Get(x + 1, y, z) == BlockType.Air)
                World.Set(x + 1, y, z, BlockType.WoolWhite);
        }
    }
}
