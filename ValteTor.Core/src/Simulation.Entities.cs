/*
 * Runs the per-frame land-actor simulation, routes particle effects, and drives several small
 * mini-games. When the network controls entities, ManageEntities only advances network poses.
 * Otherwise it walks Entities in reverse, handling pet placement, first-encounter cards, NPC
 * waves, despawning and distance-based update strides, and then tops up wildlife around active
 * local players on Earth. Every effect goes through Spawn, which can silently drop particles, and
 * timer-throttled scans emit glow and sparkles near the player. The mini-game helpers share
 * LastCraft for messages, LastNoteHz with NoteHits for tones, _melodyQueue for melodies, and
 * GameCountdown for the start beat that CountingDown consumes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation {
    // === Entities === //
    private void ManageEntities(float dt) {
        // The edition policy is applied before either branch, so network-driven and locally
        // simulated frames both see it.
        EnforceEditionActorPolicy();
        // With network control only the bubble timer and pose interpolation advance. There is no
        // despawn, AI or spawning here, and the early return also skips the local wildlife top-up.
        if (NetworkEntitiesControlled) {
            foreach (var actor in Entities) {
                if (actor is null) continue;
                // Here the timer is clamped at zero, while the local branch below only subtracts
                // dt.
                if (actor.BubbleHoldTimer > 0f) actor.BubbleHoldTimer = MathF.Max(0f, actor.BubbleHoldTimer - dt);
                actor.UpdateNetworkPose(dt);
            }
            UpdateNetworkAnimalEncounters(dt);
            return;
        }
        // The player obstacle snapshot is taken once per frame, so every entity in the loop
        // receives the same obstacle array and count.
        CaptureLandActorPlayerObstacles();
        float despawnSq = DespawnDist * DespawnDist;
        if (PetWaitTimer > 0f) PetWaitTimer -= dt;
        int petIdx = 0;
        // The loop runs in reverse because despawned entities are removed with RemoveAt(i), which
        // leaves the indices still to be visited valid. petIdx therefore numbers pets from the end
        // of the list.
        for (int i = Entities.Count - 1; i >= 0; i--) {
            var e = Entities[i];
            if (CityTransportCatalog.IsTransport(e.Model)) continue;
            // An anchor index of 0 marks a local anchor. Only positive indices use a player
            // position; any other value leaves anchorPos at the entity's own position.
            int anchorPlayer = NearestActiveLocalActor(e.Pos, true);
            bool anchorIsLocal = anchorPlayer == 0;
            var anchorPos = anchorPlayer > 0 ? PlayerByIndex(anchorPlayer).Position : e.Pos;
            e.SetPlayerObstacles(_landActorPlayerObstacles, _landActorPlayerObstacleCount, e == Mount);
            // Pets fan out around the anchor. The angle advances 2.39996 rad per pet and the
            // radius cycles through 7, 7.45 and 7.9. Pet 0 gets offset (0, 0, 7), pet 1 sits at
            // angle 2.4 with radius 7.45, and pet 3 returns to radius 7.
            if (e.Tamed && PetWaitTimer <= 0f && !anchorIsLocal) {
                float ang = petIdx * 2.39996f;
                float rad = 7f + (petIdx % 3) * 0.45f;
                e.FollowTarget = anchorPos + new Vector3(MathF.Sin(ang) * rad, 0f, MathF.Cos(ang) * rad);
                e.LeashCenter = anchorPos;
                petIdx++;
            } else if (e.Tamed && anchorIsLocal && e.Model.Behavior != Behavior.Swim) {
                e.SnapGroundedEntityToSurface(World);
                e.FollowTarget = e.Pos;
                e.LeashCenter = e.Pos;
            }
            if (e.BubbleHoldTimer > 0f) e.BubbleHoldTimer -= dt;
            // World figures measure distance to the nearest seeker; all other actors measure to
            // the nearest active local player. The result stays squared for every threshold below.
            float distSq = Models.IsWorldFigure(e.Model) ? FigureNearestSeekerDistanceSquared(e) : NearestActiveLocalDistanceSquared(e.Pos);
            // 324 is 18 squared. The card fires only when Add on Encountered returns true, so each
            // species name triggers it once. Stationary actors and world figures never trigger it.
            if (distSq < 324f && !e.Stationary && !Models.IsWorldFigure(e.Model) && Encountered.Add(e.Model.Name)) {
                BestiaryDirty = true;
                FirstTimeCardSpecies = e.Model.Name;
                FirstTimeCardTimer = 4.0f;
                FirstTimeCards += 1;
            }
            // 12.25 is 3.5 squared. The wave cooldown only counts down while the actor stays
            // within this range. An actor seen for the first time starts at 0 and can wave on the
            // first close frame.
            if (distSq < 12.25f) {
                if (e.Model.Worker || e.Model.Name == "Kind") {
                    if (!_humanWaveCool.TryGetValue(e, out var cool)) cool = 0f;
                    cool -= dt;
                    if (cool <= 0f && e.DanceTimer <= 0f) {
                        e.DanceTimer = 1.2f;
                        // The yellow particle starts 1.6 × Scale above the actor and drifts up
                        // with a small random sideways push.
                        Spawn(e.Pos + new Vector3(0f, 1.6f * e.Scale, 0f),
                              new Vector3((Rnd() - 0.5f) * 0.3f, 0.6f, (Rnd() - 0.5f) * 0.3f),
                              1.0f, 0.18f, Tile.WoolYellow);
                        // After a wave the next one waits 8 to 14 seconds of time spent in range.
                        cool = 8f + Rnd() * 6f;
                        NpcWaves += 1;
                    }
                    _humanWaveCool[e] = cool;
                }
            }
            // Persistent animals and world figures are never despawned; they are frozen when far
            // away instead.
            bool permanentHere = IsPersistentAnimal(e) || Models.IsWorldFigure(e.Model);
            // Tamed actors never despawn. Others despawn beyond DespawnDist, compared as squares,
            // leaving four particles in the actor's primary tile, or grass when it has none.
            if (!e.Tamed && !permanentHere && distSq > despawnSq) {
                var t = e.HasPrimary ? (Tile)e.Primary : Tile.GrassTop;
                for (int p = 0; p < 4; p++) {
                    float a2 = Rnd() * MathF.PI * 2;
                    Spawn(e.Pos + new Vector3(0f, 0.6f * e.Scale, 0f), new Vector3(MathF.Cos(a2) * 0.6f, 0.4f, MathF.Sin(a2) * 0.6f), 0.5f, 0.10f, t);
                }
                EntityDespawns++;
                ClearEntityMemory(e);
                Entities.RemoveAt(i);
                continue;
            }
            // A permanent actor beyond despawn range stops moving and skips its update.
            if (!e.Tamed && permanentHere && distSq > despawnSq) { e.Moving = false; continue; }
            if (PetOccupied(e, 0)) continue;
            if (Models.IsWorldFigure(e.Model) && IsFigureCarOccupied(Array.IndexOf(Models.WorldFigureNames, e.Model.Name))) continue;
            if (IsFigurePerformingAction(e)) { e.Moving = false; continue; }
            if (Models.IsWorldFigure(e.Model)) {
                UpdateFigureRoaming(e, dt);
                continue;
            }
            if (e == CaveRescuePet && CaveRescueCompleted == 0) { e.Moving = false; continue; }
            bool aquaticNearby = e.RequiresContinuousSwimmingUpdates && distSq < 30.0f * 30.0f;
            // Update stride: within 10 units, or aquatic within 30, the actor updates every frame;
            // within 30 units every 2nd frame; otherwise every 4th. Adding i to _entityFrame
            // staggers which frame each actor lands on.
            int stride = distSq < 100f || aquaticNearby ? 1 : (distSq < 30f * 30f ? 2 : 4);
            // Skipped frames bank their dt in SkippedTime so the next real update catches up.
            if (stride > 1 && (_entityFrame + i) % stride != 0) { e.SkippedTime += dt; continue; }
            // A nearby aquatic actor discards any banked time and steps by dt alone. Example: a
            // far actor at 60 fps skips 3 frames and then steps 4/60 ≈ 0.067 s.
            float step = dt + (aquaticNearby ? 0f : e.SkippedTime);
            e.SkippedTime = 0f;
            RecoverGroundedActorFromWater(e);
            // The step is capped at 0.25 s so a long backlog cannot produce one huge update.
            e.Update(World, MathF.Min(step, 0.25f));
        }
        _entityFrame++;
        // Editions without ordinary animals stop here, which also skips UpdateWaterWildlife at the
        // end.
        if (!EditionRules.AllowOrdinaryAnimals) return;
        // Candidate anchors are local slots 1 to LocalPlayers, clamped to 1..4, that are active
        // and standing on Earth.
        int[] activeLocal = Enumerable.Range(1, Math.Clamp(LocalPlayers, 1, 4))
            .Where(slot => IsLocalPlayerActive(slot) && World.SpaceBodyAt(PlayerByIndex(slot).Position.X, PlayerByIndex(slot).Position.Z) == SpaceBody.Earth)
            .ToArray();
        int wild = Entities.Count(e => !e.Tamed && !IsPersistentAnimal(e) && !Models.IsWorldFigure(e.Model));
        // At most 8 spawn checks run per frame, and only while the total wild count is below
        // EntityTarget per anchor. Example: 2 anchors with EntityTarget 10 allow up to 20 wild
        // actors.
        for (int spawnCheck = 0; activeLocal.Length > 0 && wild < EntityTarget * activeLocal.Length && spawnCheck < 8; spawnCheck++) {
            // The cursor rotates through the anchors, so successive checks spread spawns across
            // players.
            int slot = activeLocal[_wildlifeSpawnCursor % activeLocal.Length];
            _wildlifeSpawnCursor = (_wildlifeSpawnCursor + 1) % activeLocal.Length;
            var anchor = PlayerByIndex(slot).Position;
            // Only the horizontal distance counts here. An anchor that already has EntityTarget
            // wild actors inside SpawnRing is skipped without spawning.
            int wildAroundAnchor = Entities.Count(e => !e.Tamed && !IsPersistentAnimal(e) && !Models.IsWorldFigure(e.Model)
                && (e.Pos.X - anchor.X) * (e.Pos.X - anchor.X) + (e.Pos.Z - anchor.Z) * (e.Pos.Z - anchor.Z) <= SpawnRing * SpawnRing);
            if (wildAroundAnchor >= EntityTarget) continue;
            // The change in Entities.Count measures how many actors TrySpawnEntity really added,
            // which may be none, and keeps wild current for the loop test.
            int attempts = Entities.Count;
            TrySpawnEntity(anchor.X, anchor.Z, 28f, SpawnRing);
            wild += Entities.Count - attempts;
        }
        UpdateWaterWildlife(dt);
    }

    // === Particles === //

    public bool AnyOverlayOpen => PauseOpen || SettingsOpen || HelpOpen || WelcomeOpen || StatsOpen || QuestsOpen
        || BestiaryOpen || CollectionOpen || AchievementsOpen || RecipesOpen || CraftPickerOpen || ChestOpen
        || PhotoGalleryOpen || BlockBookOpen || CircuitSettingsOpen || AdventureBookOpen || LanLobbyOpen
        || CharacterEditorOpen || GamesOpen;

    /// <summary>
    /// All particle effects in this file pass through here. A request is dropped, not queued, when
    /// an overlay is open, when reduced motion thins it out, or when the cap is reached.
    /// </summary>
    private void Spawn(Vector3 at, Vector3 vel, float life, float size, Tile tile) {
        if (AnyOverlayOpen) return; // nothing to look at while a menu is open: skip the particle work

        // Reduced motion keeps only every fourth particle.
        if (ReducedMotion) {
            // The counter is pre-incremented, so calls 4, 8, 12 and so on pass. It counts even
            // calls that the cap then rejects.
            if ((++_reducedMotionParticleSkip & 3) != 0) return;
        }

        // Global ceiling so the miniature can never be overwhelmed by particle counts.
        if (Particles.Count >= ParticleCap) return;
        // New particles never replace old ones, so at the cap new effects are lost until existing
        // particles expire.
        Particles.Add(new ParticleP(at, vel, life, size, tile));
    }

    /// <summary>
    /// This is the number of lamp blocks that emitted during the latest scan. It is zero for
    /// brick-part editions and for scans that stop early on light nights.
    /// </summary>
    public int GlowSourcesEmittedLastScan { get; private set; }
    /// <summary>
    /// Every 0.5 s this scans a 33 × 33 column from 2 below to 4 above the player and emits sparks
    /// and smoke over lamp blocks, stopping once MaxGlowSourcesPerScan lamps have emitted.
    /// </summary>
    private void ScanLanternsForGlow(float dt) {
        if (WorldEditions.UsesBrickParts(Edition)) { GlowSourcesEmittedLastScan = 0; return; }
        _lanternScanTimer -= dt;
        if (_lanternScanTimer > 0f) return;

        _lanternScanTimer = 0.5f; // rescan bounded voxel neighbourhood twice per second instead of every frame
        GlowSourcesEmittedLastScan = 0;
        // The counter was already reset above, so a scan skipped for daylight still reports 0.
        if (Time.Night() < 0.15f) return;
        int px = (int)MathF.Floor(Player.Position.X), py = (int)MathF.Floor(Player.Position.Y), pz = (int)MathF.Floor(Player.Position.Z);
        const int r = 16;
        // Rings are visited by growing distance so the nearest lamps use up the per-scan budget
        // first. Each ring pass tests all (2d+1)² cells and skips the interior, about 6,545 tests
        // for r = 16.
        for (int d = 0; d <= r; d++)
        for (int dx = -d; dx <= d; dx++)
        for (int dz = -d; dz <= d; dz++) {
            if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != d) continue; // 'Ring' of the Chebyshev distance in the layer xz
            int wx = px + dx, wz = pz + dz;
            for (int dy = -2; dy <= 4; dy++) {
                int wy = py + dy;
                if (!World.InBounds(wx, wy, wz)) continue;
                var bt = World.Get(wx, wy, wz);
                if (bt != BlockType.Lantern && bt != BlockType.LampAan && bt != BlockType.Gloeiblok) continue;
                // Glow from the top of the lamp block: small star sparks (“fairy dust”)...
                var top = new Vector3(wx + 0.5f, wy + 1f, wz + 0.5f);
                Spawn(top, new Vector3((Rnd() - 0.5f) * 0.3f, 0.6f + Rnd() * 0.3f, (Rnd() - 0.5f) * 0.3f), 0.9f, 0.16f, Tile.Star);
                // ...plus soft warm smoke that rises in a lazy column.
                for (int k = 0; k < 6; k++) {
                    float wobble = (Rnd() - 0.5f) * 0.15f;
                    // The smoke column holds six particles spaced 2 units apart, starting 1.5
                    // above the lamp block, each jittered slightly.
                    var pos = new Vector3(wx + 0.5f + (Rnd() - 0.5f) * 0.12f, wy + 1.5f + k * 2f + wobble, wz + 0.5f + (Rnd() - 0.5f) * 0.12f);
                    Spawn(pos, new Vector3(0f, 0.4f, 0f), 1.4f, 0.10f, Tile.Gold);
                }
                // Deeper night adds six ground-level glow particles in a ring of radius 1.4 to 2.0
                // around the lamp, alternating snowflake and cloud tiles.
                if (Time.Night() > 0.55f) {
                    for (int porch = 0; porch < 6; porch++) {
                        float a2 = porch / 6f * MathF.PI * 2f + Rnd() * 0.4f, rr = 1.4f + Rnd() * 0.6f;
                        var glowPos = new Vector3(wx + 0.5f + MathF.Cos(a2) * rr, wy + 0.4f + Rnd() * 0.25f, wz + 0.5f + MathF.Sin(a2) * rr);
                        Spawn(glowPos, new Vector3(0f, 0.15f, 0f), 1.8f, 0.08f, porch % 2 == 0 ? Tile.SnowFlake : Tile.Cloud);
                    }
                }
                // The count goes up once per lamp block, and return ends the whole scan, not just
                // this column.
                if (++GlowSourcesEmittedLastScan >= MaxGlowSourcesPerScan) return;
            }
        }
    }

    // === Interactables: sparkle cues + pop animations === //

    // Periodically scan a 33x33 area for interactive blocks and give them subtle sparkles to make
    // their function clear. Cheap: a sparse grid probe on a timer, only a handful of special
    // particles alive at a time.
    private void ScanInteractablesForSparkle(float dt) {
        // Only editions that allow fantasy sky effects get sparkles. The 0.8 s timer and the
        // emitted < 6 guard in every loop bound the work per scan.
        if (!EditionRules.AllowFantasySkyEffects) return;
        _interactScanTimer -= dt;
        if (_interactScanTimer > 0f) return;
        _interactScanTimer = 0.8f;
        int px = (int)MathF.Floor(Player.Position.X), py = (int)MathF.Floor(Player.Position.Y), pz = (int)MathF.Floor(Player.Position.Z);
        const int R = 16;
        int emitted = 0;
        // The scan runs row by row from the −R corner, so when six sparkles are reached early,
        // interactables near that corner get them first.
        for (int dx = -R; dx <= R && emitted < 6; dx++)
        for (int dz = -R; dz <= R && emitted < 6; dz++) {
            int wx = px + dx, wz = pz + dz;
            for (int dy = -3; dy <= 5 && emitted < 6; dy++) {
                int wy = py + dy;
                if (!World.InBounds(wx, wy, wz)) continue;
                var bt = World.Get(wx, wy, wz);
                bool interactable = bt == BlockType.Schakelaar || bt == BlockType.SchakelaarAan
                    || bt == BlockType.Drukplaat || bt == BlockType.Springpad || bt == BlockType.Lift
                    || bt == BlockType.Kist || bt == BlockType.Kast || bt == BlockType.Knop
                    || bt == BlockType.KnopIngedrukt || bt == BlockType.Luik || bt == BlockType.LuikOpen
                    || bt == BlockType.Oven || bt == BlockType.OvenAan || bt == BlockType.Muziekdoos
                    || bt == BlockType.BedHoofd || bt == BlockType.BedVoet || bt == BlockType.Stoel
                    || bt == BlockType.Bank || bt == BlockType.Werkbank || bt == BlockType.Deur
                    || bt == BlockType.NotepadC || bt == BlockType.NotepadE || bt == BlockType.NotepadG;
                if (!interactable) continue;
                // An interactable is skipped whenever Rnd() is above 0.35, so only some blocks
                // sparkle in each scan.
                if (Rnd() > 0.35f) continue; // stochastic
                var pos = new Vector3(wx + 0.5f + (Rnd() - 0.5f) * 0.3f, wy + 1.15f, wz + 0.5f + (Rnd() - 0.5f) * 0.3f);
                var vel = new Vector3((Rnd() - 0.5f) * 0.15f, 0.35f + Rnd() * 0.15f, (Rnd() - 0.5f) * 0.15f);
                // Kist and Kast blocks sparkle with Tile.KistSide; every other interactable uses
                // gold.
                Spawn(pos, vel, 0.8f, 0.07f, bt == BlockType.Kist || bt == BlockType.Kast ? Tile.KistSide : Tile.Gold);
                emitted++;
            }
        }
    }

    // === Star sprint (mini-game) === //

    public bool ChallengeActive => ChallengeRings.Count > 0;
    /// <summary>
    /// The sprint grows by one star per completion, from 8 up to 12 after four completions.
    /// </summary>
    public int NextSprintSize() => 8 + Math.Min(4, SprintCompletions); // a bigger sprint each time
    public bool SprintActive => SprintStars.Count > 0;

    /// <summary>
    /// The daily suggestion checks this so it is never offered while any listed game is running.
    /// </summary>
    public bool AnyMiniGameActive => GardenGameActive || BoardGameActive || ArcadeActive || SprintActive || LeafActive
        || BalloonPopActive || HopPathActive || FireflyHuntActive || TreasureHuntActive || SimonActive || RaceActive
        || BuildContestActive || CoopChallengeActive || HideSeekActive || ParcoursActive || TopRaceActive
        || CollectRaceActive || KingActive || TagActive || CoopSwitchActive || LifeSizeChessActive;

    /// <summary>
    /// Starters call this before setting up a new game, so it must clear every game's state and
    /// leave nothing running.
    /// </summary>
    public void EndActiveMiniGames() {
        ClearLegacyMiniGameResult();
        EndGardenGame(); StopBoardGame(); EndArcadeGame(); StopLifeSizeChess(); EndMultiplayerMiniGame(); EndCoopSwitchChallenge(); EndSharedActivity();
        SprintStars.Clear(); FallingLeaves.Clear(); _leafVel.Clear(); _leafFloor.Clear();
        PopBalloons.Clear(); _balloonVel.Clear(); _balloonCeilings.Clear(); HopPads.Clear(); Fireflies.Clear(); _fireflyVel.Clear();
        TreasureHuntActive = false; TreasureHuntProximity = "";
        // The pads are restored while SimonActive is still true; the flag is cleared only on the
        // next line.
        if (SimonActive) RestoreSimonPads();
        SimonActive = false; SimonInInput = false;
        RaceActive = false; _raceCountdownHeldThisFrame = false; BuildContestActive = false;
        CoopChallengeActive = false; CoopGems.Clear(); _coopRoundParticipants.Clear();
        HideSeekActive = false; HideSeekHintOn = false; HideSeekHintTarget = null; HideSeekHintDistance = 0f;
        ParcoursActive = false; ParcoursCheckpoints.Clear(); TopRaceActive = false; CollectRaceActive = false; CollectRaceItems.Clear(); KingActive = false;
        // The speed boost and the countdown are reset here too, so a game interrupted
        // mid-countdown leaves no pending GO beat.
        GameCountdown = 0f; SpeedBoostTimer = 0f; Player.SpeedBoost = 1f; _postGameHintTimer = 0f;
        // Close a “walk to me” mini-game marker so it doesn’t dangle after the game ends.
        if (WaypointFollowMiniGameTarget) { Waypoint = null; WaypointFollowMiniGameTarget = false; }
    }

    // The star sprint: little gold stars in a ring around the player, rewarded when grabbed.
    public void StartStarSprint(int count = 8) {
        // When a shared activity takes over, the local game is not set up and current games are
        // not ended here.
        if (TryStartSharedActivity(NetMiniGameKind.Sprint, count)) return;
        EndActiveMiniGames();
        // The count is raised to at least 1, so at least one star position is attempted.
        if (count < 1) count = 1;
        SprintStars.Clear(); SprintStarsCollected = 0;
        // Without a floor the refusal comes after the stars were cleared, so the sprint stays
        // inactive.
        if (!TryMiniGameFloorNear(Player.Position.X, Player.Position.Z, Player.Position.Y, out var attemptGround)) { RefuseMiniGamePlacement(); return; }
        float surfaceY = attemptGround.Y;
        for (int s = 0; s < count; s++) {
            // Stars are spaced evenly by angle with up to 0.35 rad of jitter, at 6 to 13 units
            // from the player. With 8 stars the base spacing is about 0.785 rad.
            float yaw = s * (MathF.Tau / count) + Rnd() * 0.35f; float r = 6f + Rnd() * 7f;
            float soleyOffset = Rnd() * 1.2f;
            if (!TryMiniGameRingFloor(attemptGround, yaw, r, surfaceY, SprintStars, out var soleyPos)) { RefuseMiniGamePlacement(); return; }
            // The star height aims between 1 and 2.2 units above the found floor and is passed
            // through MiniGameCeilingAt.
            float ceiling = MiniGameCeilingAt(soleyPos.X, soleyPos.Z, soleyPos.Y, soleyPos.Y + 1f + soleyOffset);
            SprintStars.Add(new Vector3(soleyPos.X, ceiling, soleyPos.Z));
        }
        // The round lasts 120 seconds, counted down in UpdateStarSprint.
        _sprintDespawn = 120f;
        LastCraft = $"🌟 Sterren-sprint! Loop naar alle {count} sterretjes!";
        FanfareEvents += 1;
    }

    private void UpdateStarSprint(float dt) {
        // LAN clients and shared-activity participants do no pickup or timing here.
        if (LanClientActive || SharedActivityControlled) return; // every participant/spectator observes host stars only
        // With no stars active, the method runs the daily suggestion timer instead.
        if (SprintStars.Count == 0) {
            if (!MiniGamesEnabled) return;
            // Day-by-day fun cards: up to 3 gentle suggestions a day, only when a player is actually free to play
            // (not flying/driving and no other mini-game/menu open).
            int day = DayNumber;
            // A new day resets the offer count and schedules the first suggestion after 45 s.
            if (day != _sprintLastDay) { _sprintLastDay = day; _sprintDayTimer = 45f; _miniGamesOfferedToday = 0; }
            if (_sprintDayTimer > -9000f) {
                _sprintDayTimer -= dt;
                // A blocked offer does not reset the timer. It keeps falling below zero and fires
                // on the first frame the player is free.
                if (_sprintDayTimer <= 0f && !AnyMiniGameActive && !Player.Flying && !InAnyVehicle
                    && !PauseOpen && !SettingsOpen && !WelcomeOpen && !HelpOpen) {
                    LastCraft = "Zin in een spelletje? Zoek de spelborden bij het sportpark. F1 wijst de weg; X bij een bord start.";
                    _miniGamesOfferedToday++;
                    // After the third offer the timer is set to −9999, below the −9000 sentinel,
                    // which stops offers until DayNumber changes.
                    _sprintDayTimer = _miniGamesOfferedToday < 3 ? 300f : -9999f;
                }
            }
            return;
        }
        _sprintDespawn -= dt;
        var p = Player.Position;
        for (int i = SprintStars.Count - 1; i >= 0; i--) {
            var d = SprintStars[i] - p;
            // A star is picked up within 3 units vertically and 2.6 horizontally, and only when
            // MiniGameContactVisible allows it.
            if (MathF.Abs(d.Y) < 3f && d.X * d.X + d.Z * d.Z < 2.6f * 2.6f && MiniGameContactVisible(p, SprintStars[i])) {
                SprintStars.RemoveAt(i); SprintStarsCollected++; Stars++;
                // The pitch rises 40 Hz per star and wraps every 8. Star 1 plays 563.25 Hz, star 7
                // plays 803.25 Hz and star 8 plays 523.25 Hz.
                LastNoteHz = 523.25f + (SprintStarsCollected % 8) * 40f; // ping, rising scale
                NoteHits += 1;
                LastCraft = SprintStars.Count > 0 ? $"🌟 Sterretje {SprintStarsCollected}! Nog {SprintStars.Count} te gaan!" : $"🌟 Sterretje {SprintStarsCollected}!";
                for (int s = 0; s < 16; s++) { // gold sparkle pop
                    float a = Rnd() * MathF.PI * 2;
                    Spawn(p + new Vector3(0f, 1.0f, 0f), new Vector3(MathF.Cos(a) * 2f, 1.5f + Rnd() * 1.5f, MathF.Sin(a) * 2f), 1.1f, 0.16f, Tile.Gold);
                }
            }
        }
        // This branch is reached only on a frame that emptied the list, because an empty list
        // returns earlier. The win bonus of 5 stars adds to the 1 per pickup.
        if (SprintStars.Count == 0 && SprintStarsCollected > 0) { // won this round
            SprintCompletions++;
            if (SprintStarsCollected > SprintBest) SprintBest = SprintStarsCollected;
            Stars += 5;
            LastCraft = $"🏆 Alle sterretjes gevangen! +5 ⭐ bonus!";
            RememberLegacyMiniGameResult("sprint", LastCraft);
            FanfareEvents += 1;
            CamShake = MathF.Max(CamShake, 0.6f);
            TriggerFireworks(5);
            SprintStarsCollected = 0;
        } else if (_sprintDespawn <= 0f) { // ran out: record the score that was caught, then clear
            if (SprintStarsCollected > SprintBest) SprintBest = SprintStarsCollected;
            LastCraft = $"⏰ Sterren-sprint klaar: {SprintStarsCollected}/{SprintStarsCollected + SprintStars.Count} sterren gevangen. Probeer het straks nog eens!";
            RememberLegacyMiniGameResult("sprint", LastCraft);
            SprintStars.Clear(); SprintStarsCollected = 0;
        }
    }

    // === Cooperative gem hunt (co-op party game) === //

    // Gather a gem stash near the players; EVERYONE must collect it together before time runs out.
    public void StartCoopCollect(int goal = 12, float seconds = 100f) {
        // LAN clients ask the host to start the game instead of starting it locally.
        if (LanClientActive) { RequestNetworkMiniGame(NetMiniGameKind.Coop); return; }
        EndActiveMiniGames();
        // The goal is held between 3 and 40, and the timer is never under 20
        // s.
        goal = Math.Clamp(goal, 3, 40); CoopGems.Clear(); CoopCollected = 0; CoopGoal = goal;
        // The participants present now are recorded for the round before the gems are placed.
        CoopTimer = MathF.Max(20f, seconds); CoopWon = false; CoopChallengeActive = true; GatherMiniGameParticipants(_miniGameParticipantScratch);
        foreach (var (actor, _) in _miniGameParticipantScratch) _coopRoundParticipants.Add(actor);
        if (!TryMiniGameFloorNear(Player.Position.X, Player.Position.Z, Player.Position.Y, out var attemptGround)) { RefuseMiniGamePlacement(); return; }
        float surfaceY = attemptGround.Y;
        // Four more gems than the goal are placed, spread 9 to 22 units out. A goal of 12 places
        // 16 gems.
        int extra = goal + 4;
        for (int i = 0; i < extra; i++) {
            float yaw = i * (MathF.Tau / extra) + Rnd() * 0.4f; float r = 9f + Rnd() * 13f;
            if (!TryMiniGameRingFloor(attemptGround, yaw, r, surfaceY, CoopGems, out var gemPos)) { RefuseMiniGamePlacement(); return; }
            float ceiling = MiniGameCeilingAt(gemPos.X, gemPos.Z, gemPos.Y, gemPos.Y + 1f + Rnd() * 1f);
            CoopGems.Add(new Vector3(gemPos.X, ceiling, gemPos.Z));
        }
        LastCraft = $"🤝 Samen verzamelen! Pak met z'n allen {goal} edelsteentjes vóór de tijd om.";
    }

    /// <summary>
    /// The scratch participant list is reused and only positions are kept, refreshing _coopTeamPos.
    /// </summary>
    private void GatherTeamPositions() {
        _coopTeamPos.Clear();
        GatherMiniGameParticipants(_miniGameParticipantScratch);
        foreach (var (_, position) in _miniGameParticipantScratch) _coopTeamPos.Add(position);
    }

    /// <summary>
    /// Resetting _lastTimeWarn lets CheckGameTimeWarning announce the 10 s and 5 s marks again in
    /// the new round.
    /// </summary>
    private void BeginGameCountdown() { GameCountdown = 3.2f; _lastTimeWarn = -1; }

    // === Together-play helpers (delight layer) === //

    // When other players stand close by, a small burst of hearts rises between them.
    private void UpdateTogetherMoment(float dt) {
        // Once hearts have burst, the check waits 25 seconds before it runs again.
        if (_togetherClock > 0f) { _togetherClock -= dt; return; }
        // center sums the player and every neighbour within 6 units and is then averaged. With one
        // neighbour 4 units away, the hearts rise at the midpoint.
        var myPos = Player.Position; int near = 0; var center = myPos;
        if (LocalPlayers >= 2 && Vector3.Distance(Player2.Position, myPos) < 6f) { near++; center += Player2.Position; }
        if (LocalPlayers >= 3 && Vector3.Distance(Player3.Position, myPos) < 6f) { near++; center += Player3.Position; }
        if (LocalPlayers >= 4 && Vector3.Distance(Player4.Position, myPos) < 6f) { near++; center += Player4.Position; }
        if (RemotePlayers is not null)
            foreach (var rp in RemotePlayers) if (Vector3.Distance(rp.Pos, myPos) < 6f) { near++; center += rp.Pos; }
        if (near == 0) return;
        // The 25 s wait starts only after hearts actually burst; with nobody near, the check runs
        // again next frame.
        _togetherClock = 25f; center /= (near + 1);
        for (int p = 0; p < 8; p++) {
            float a = p * (MathF.PI / 4f);
            Spawn(center + new Vector3(0f, 1.6f, 0f), new Vector3(MathF.Cos(a) * 0.8f, 1.1f + Rnd() * 0.6f, MathF.Sin(a) * 0.8f), 1.8f, 0.14f, Tile.Hartjes);
        }
        TogetherMoments += 1;
    }

    private void ShowPlayAgainHint() => _postGameHintTimer = 7f;

    // Pick the next cheer word and advance the index.
    private string NextCheer() => CheerWords[_cheerIndex++ % CheerWords.Length];

    // === Expressive win moments (audio fanfare + group cheer) === //

    // Play a short note sequence on the note block channel, one note per ~130 ms, as a timed queue.
    public void PlayMelody(params float[] notes) {
        // A new melody replaces any notes still queued. A clock of 0 makes the first note play on
        // the next UpdateMelody.
        if (notes is null) return;
        _melodyQueue.Clear();
        foreach (var n in notes) _melodyQueue.Enqueue(n);
        _melodyClock = 0f;
    }

    /// <summary>
    /// Each dequeued note is published through LastNoteHz and NoteHits, the same pair single pings
    /// use, so a melody overrides other tones set in the same frame.
    /// </summary>
    private void UpdateMelody(float dt) {
        if (_melodyQueue.Count == 0) return;
        _melodyClock -= dt;
        if (_melodyClock > 0f) return;
        _melodyClock = 0.13f; // ~130 ms per note
        LastNoteHz = _melodyQueue.Dequeue();
        NoteHits += 1;
    }

    // Small, comforting award for taking part; appended to the message already in LastCraft.
    private void AwardParticipation() { Stars += 1; LastCraft += "   🌟 Goed geprobeerd! +1 ⭐"; }

    // Nearby tamed pets dance along.
    private void CheerNearbyPets() {
        // Pets within 20 units horizontally dance at least 3 s; MathF.Max keeps a longer running
        // dance intact.
        if (Entities is null) return;
        foreach (var e in Entities) {
            if (e is null || !e.Tamed) continue;
            float dx = e.Pos.X - Player.Position.X, dz = e.Pos.Z - Player.Position.Z;
            if (dx * dx + dz * dz < 20f * 20f) e.DanceTimer = MathF.Max(e.DanceTimer, 3f);
        }
    }

    // A shared finishing beat for mini-games: fireworks, a melody and a confetti burst.
    private void GameWinBurst(bool youWon) {
        FanfareEvents += 1; CamShake = MathF.Max(CamShake, 0.7f); TriggerFireworks(6);
        // A win plays five notes; otherwise the same opening three play.
        if (youWon) PlayMelody(523.25f, 659.25f, 783.99f, 1046.5f, 1046.5f);
        else PlayMelody(523.25f, 659.25f, 783.99f); // participation gets a gentler 3-note ding
        var party = PartyPalette;
        for (int p = 0; p < 30; p++) {
            float a = Rnd() * MathF.PI * 2;
            Spawn(Player.Position + new Vector3(0f, 2.2f, 0f), new Vector3(MathF.Cos(a) * 2.5f, 2.0f + Rnd() * 3f, MathF.Sin(a) * 2.5f),
                  2.4f, 0.18f, party[(int)(Rnd() * party.Length) % party.Length]);
        }
        CheerNearbyPets();
        ShowPlayAgainHint();
    }

    // Tick-tock countdown beat in the last seconds of a running round.
    private void CheckGameTimeWarning(float timer) {
        // Timers in (5, 10] map to 10, those in (0, 5] to 5, and everything else to −1. Each band
        // is announced once until BeginGameCountdown resets _lastTimeWarn.
        int warn = timer <= 0f ? -1 : timer <= 5f ? 5 : timer <= 10f ? 10 : -1;
        if (warn != -1 && warn != _lastTimeWarn) {
            _lastTimeWarn = warn;
            LastNoteHz = warn == 5 ? 988f : 740f; // 988 = B5 urgency, 740 = F#5 softer early warning
            NoteHits += 1;
            LastCraft = $"⏰ Nog {warn} seconden!";
        }
    }

    // Returns true while the go/on-your-marks beat is running, so the caller can skip normal play.
    private bool CountingDown(float dt) {
        if (GameCountdown <= 0f) return false;
        // The 0.2 offset sets the tick points. From 3.2, crossing 2.2 ticks for 2 and crossing 1.2
        // ticks for 1, while crossing 0.2 gives 0, which is not ticked, and the GO beat follows at
        // ≤ 0.
        int before = (int)MathF.Ceiling(GameCountdown - 0.2f);
        GameCountdown -= dt;
        int now = (int)MathF.Ceiling(GameCountdown - 0.2f);
        if (now < before && now >= 1) { LastNoteHz = 523.25f; NoteHits += 1; } // 523.25 = C5, tick-tock
        if (GameCountdown <= 0f) {
            GameCountdown = 0f;
            // The GO words rotate through the list one per game start.
            LastCraft = GoWords[_goIndex++ % GoWords.Length];
            PlayMelody(659.25f, 880f); // E5 then A5: TA-DA! GO!
            CamShake = MathF.Max(CamShake, 0.35f);                                           // reuse shake as the 'go' thump
            SparkleBurst(Player.Position + new Vector3(0f, 1.6f, 0f));
            var party = PartyPalette;
            for (int k = 0; k < 18; k++) {                                                   // soft confetti pop at game start
                float a = k * (MathF.Tau / 18f);
                Spawn(Player.Position + new Vector3(0f, 1.8f, 0f), new Vector3(MathF.Cos(a) * 2.2f, 1.6f + Rnd() * 1.5f, MathF.Sin(a) * 2.2f),
                      1.8f, 0.16f, party[k % party.Length]);
            }
            CheerNearbyPets();
            // Returning false on the GO frame lets normal play begin in that same frame.
            return false;
        }
        return true; // still counting: let the caller skip normal play
    }

    // Hiders for verstoppertje: everyone EXCEPT the seeker.
    private void GatherHiders(List<(int, Vector3)> outList) {
        // The seeker is removed, and when an explicit participant set exists, so is everyone
        // outside it.
        GatherMiniGameParticipants(outList);
        outList.RemoveAll(player => player.Item1 == HideSeekSeekerId
            || (_miniGameParticipants.Count > 0 && !_miniGameParticipants.Contains(player.Item1)));
    }

    // === Verstoppertje (hide-and-seek) + Parcours === //

    // Hide-and-seek: one player is the seeker, everyone else hides; find them all before the time
    // runs out while the arena shrinks.
    public void StartHideSeek(float seconds = 150f) {
        if (LanClientActive) { RequestNetworkMiniGame(NetMiniGameKind.Hide); return; }
        GatherMiniGameParticipants(_miniGameParticipantScratch);
        if (_miniGameParticipantScratch.Count < 2) { LastCraft = "🔍 Verstoppertje heeft minstens één andere speler nodig (splitscreen of LAN)."; return; }
        // The seeker role rotates round-robin through the gathered participants on each start.
        var seeker = _miniGameParticipantScratch[_nextHideSeeker++ % _miniGameParticipantScratch.Count];
        HideSeekSeekerId = seeker.Item1;
        // Clearing the participant set first means GatherHiders removes only the seeker.
        _miniGameParticipants.Clear();
        var hiders = new List<(int, Vector3)>();
        GatherHiders(hiders);
        if (hiders.Count == 0) { LastCraft = "🔍 Verstoppertje heeft minstens één andere speler nodig (splitscreen of LAN)."; return; }
        // Other games end only after the checks pass, so a refused start leaves a running game
        // untouched. HideSeekSeekerId is not cleared by EndActiveMiniGames.
        EndActiveMiniGames();
        HideSeekActive = true;
        // Non-finite durations fall back to 150 s; other values are clamped to 30 to 600 s.
        HideSeekTimer = float.IsFinite(seconds) ? Math.Clamp(seconds, 30f, 600f) : 150f;
        _hideSeekTotalTime = HideSeekTimer;
        HideSeekTotal = hiders.Count; HideSeekFound = 0;
        _hideSeekInView.Clear(); _hideSeekFound.Clear();
        _hideSeekHintClock = 0f; HideSeekHintOn = false; HideSeekHintTarget = null; HideSeekHintDistance = 0f;
        // The arena is centred on the player, with a starting radius of 55 and a minimum of 14.
        HideSeekArenaCenter = Player.Position; _hideSeekArenaStart = 55f; _hideSeekArenaMin = 14f; HideSeekArenaRadius = _hideSeekArenaStart;
        BeginGameCountdown();
        // This overrides the 3.2 s set just above, so the countdown ticks at each whole second
        // from 11 down to 1 before GO.
        GameCountdown = 12f; // longer countdown so the others can hide first
        BeginMultiplayerMiniGame(NetMiniGameKind.Hide);
        LastCraft = $"🔍 Verstoppertje! Vind alle {HideSeekTotal} spelers. Je krijgt af en toe een pijl; de arena krimpt!";
    }
}
