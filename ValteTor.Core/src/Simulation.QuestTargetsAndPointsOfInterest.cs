/*
 * Works out where the game's direction pointers should point: at the active mini-game's goal, at a
 * quest's target, at the nearest vehicle, and at every entry of the discover list. Most searches
 * measure squared horizontal (X/Z) distance from the player and keep the smallest. Collection
 * quests first try remembered positions that still hold the expected block, then scan rings of
 * growing radius around the player. GetPointsOfInterest gathers many world sources, then reads
 * MiniGameTarget and QuestTarget and names them. It adds the player's flag last. A small
 * failure-message state for game choices sits alongside.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Core;
public sealed partial class Simulation
{
        /// <summary>
        /// Returns early when nothing is recorded, so GamesDirty is only raised when something
        /// changes. LastCraft is cleared only while it still shows the same text, so a newer
        /// message placed there survives.
        /// </summary>
        public void ClearGamesChoiceFailure()
        {
            if (string.IsNullOrEmpty(GamesChoiceFailureMessage)) return;
            if (LastCraft == GamesChoiceFailureMessage) LastCraft = "";
            GamesChoiceFailureMessage = "";
            GamesDirty = true;
        }

        /// <summary>
        /// Copies LastCraft into the failure message, or a fixed Dutch default when LastCraft is
        /// blank, marks the games state dirty, and always returns false.
        /// </summary>
        private bool RecordGamesChoiceFailure()
        {
            GamesChoiceFailureMessage = string.IsNullOrWhiteSpace(LastCraft) ? "Dit doel kan nu niet gekozen worden." : LastCraft;
            GamesDirty = true;
            return false;
        }

        // ---- doelaanwijzer: welke mini-game is nu actief en waar is hij ----

        public Vector3? MiniGameTarget
        {
            // The checks run in a fixed order, so when several flags are set the first active game
            // wins. A treasure hunt yields null on purpose, and life-size chess yields null once
            // the player stands at the board.
            get
            {
                // Ignores height and returns null for an empty list. Only a strictly smaller
                // distance replaces the current best, so on a tie the earlier point in the list is
                // kept.
                Vector3? Nearest(List<Vector3> pts) // dichtstbijzijnde speler-doelpunt
                {
                    if (pts.Count == 0) return null;
                    Vector3 best = pts[0]; float bd = float.MaxValue;
                    var p = Player.Position;
                    foreach (var q in pts)
                    {
                        float dx = q.X - p.X, dz = q.Z - p.Z; float d = dx * dx + dz * dz;
                        if (d < bd) { bd = d; best = q; }
                    }
                    return best;
                }
                // Bereikbare bladeren eerst; pas als niets bereikbaar is, het blad
                // dat het snelst te bereiken is.
                Vector3? UrgentReachableLeaf()
                {
                    // Returns null with no leaves. Otherwise it returns the reachable leaf that
                    // lands soonest; only while none is reachable does it fall back to the leaf
                    // with the smallest horizontal time.
                    if (FallingLeaves.Count == 0) return null;
                    int bestIdx = -1;
                    float bestTime = float.MaxValue, fallbackDistance = float.MaxValue;
                    var p = Player.Position;
                    for (int i = 0; i < FallingLeaves.Count; i++)
                    {
                        Vector3 leaf = FallingLeaves[i];
                        float dx = leaf.X - p.X, dz = leaf.Z - p.Z;
                        // The horizontal distance is reduced by 2.4, floored at 0, then divided by
                        // 4.5. Example: a leaf 6.9 away gives (6.9 - 2.4) / 4.5 = 1.0.
                        float horizontal = MathF.Max(0, MathF.Sqrt(dx * dx + dz * dz) - 2.4f);
                        float horizontalTime = horizontal / 4.5f;
                        // The floor falls back to the player's height when _leafFloor has no entry
                        // for this leaf. The fall rate falls back to 1.6 when _leafVel has none,
                        // and is at least 0.2, so the division stays bounded.
                        float floor = i < _leafFloor.Count ? _leafFloor[i] : p.Y;
                        float fall = i < _leafVel.Count ? MathF.Max(0.2f, -_leafVel[i].Y) : 1.6f;
                        float verticalTime = MathF.Max(0, leaf.Y - floor) / fall;
                        // A leaf counts as reachable when its horizontal time is at most its
                        // landing time plus 0.15. Example: 3 units above its floor falling at 2
                        // per second gives 1.5, and a horizontal time of 1.0 qualifies.
                        if (horizontalTime <= verticalTime + 0.15f)
                        {
                            if (verticalTime < bestTime) { bestTime = verticalTime; bestIdx = i; }
                        }
                        else if (bestTime == float.MaxValue && horizontalTime < fallbackDistance)
                        {
                            // This branch only runs while no reachable leaf has been found. A
                            // later reachable leaf overwrites bestIdx, so a fallback never beats a
                            // reachable leaf.
                            fallbackDistance = horizontalTime; bestIdx = i;
                        }
                    }
                    return bestIdx >= 0 ? FallingLeaves[bestIdx] : null;
                }

                if (GardenGameActive) return GardenGoalFor(CurrentLocalUiSlot);
                // Points at the next checkpoint by progress index. Once every checkpoint is
                // passed, the check falls through to the later games.
                if (ParcoursActive && MyParcoursProgress < ParcoursCheckpoints.Count) return ParcoursCheckpoints[MyParcoursProgress];
                // Tag and hide-and-seek share one target lookup.
                if (TagActive || HideSeekActive) return MiniGameTargetForLocal(1);
                if (TopRaceActive) return TopGoal;
                if (CollectRaceActive) return Nearest(CollectRaceItems);
                if (KingActive) return KingZone;
                if (CoopChallengeActive) return Nearest(CoopGems);
                if (CoopSwitchActive) return CoopSwitchTarget;
                if (SprintActive) return Nearest(SprintStars);
                if (LeafActive) return UrgentReachableLeaf();
                if (BalloonPopActive) return Nearest(PopBalloons);
                // The index is bounds-checked, so an out-of-range hop index falls through instead
                // of throwing.
                if (HopPathActive && HopIndex >= 0 && HopIndex < HopPads.Count) return HopPads[HopIndex];
                if (FireflyHuntActive) return Nearest(Fireflies);
                if (TreasureHuntActive) return null; // een kaart is geen doelpunt.
                if (SimonActive) return SimonAreaTarget;
                if (LifeSizeChessActive) return ChessVenuePlan.AtBoard(Player.Position) ? null : ChessVenuePlan.Station;
                if (RaceActive) return RaceFinish;
                return null;
            }
        }

        /// <summary>Korte naam van de actieve mini-game.</summary>
        public string? MiniGameLabel
        {
            // Labels are checked in their own order, which differs from MiniGameTarget;
            // hide-and-seek comes before tag here. Board games, arcade and the build contest get a
            // label but no target. With no game active the result is an empty string, not null.
            get
            {
                if (GardenGameActive) return _garden.Name;
                if (BoardGameActive) return BoardGameName;
                if (ArcadeActive)
                    return Arcade.Kind == ArcadeGameKind.LaneRunner ? "⭐ Sterrenrunner" : "🏎️ Karttijdrit";
                if (LifeSizeChessActive) return "♟️ Levensgroot schaken";
                if (ParcoursActive) return "🏁 Parcours-race";
                if (TopRaceActive) return "⛰️ Sprint naar de top";
                if (CollectRaceActive) return "💎 Verzamelrace";
                if (KingActive) return "👑 Koning van de heuvel";
                if (HideSeekActive) return "🔍 Verstoppertje";
                if (TagActive) return "🏃 Tikkertje";
                if (CoopSwitchActive) return "🤝 Samen schakelen";
                if (CoopChallengeActive) return "🤝 Samen verzamelen";
                if (SprintActive) return "🌟 Sterren-sprint";
                if (LeafActive) return "🍂 Blad-vangen";
                if (BalloonPopActive) return "🎈 Ballonnen-pop";
                if (HopPathActive) return "🦶 Hinkelpad";
                if (FireflyHuntActive) return "✨ Glimwormpjes";
                if (TreasureHuntActive) return "🗺️ Schatzoektocht";
                if (SimonActive) return "🎵 Doe-me-na";
                if (RaceActive) return "🏎️ Race";
                if (BuildContestActive) return "🏗️ Bouwwedstrijd";
                return "";
            }
        }

        /// <summary>Afstand tot de doelaanwijzer, of -1.</summary>
        public float MiniGameDist
        {
            // Returns -1 when there is no target, otherwise the horizontal distance. Example: a
            // target 3 along X and 4 along Z from the player gives 5.
            get { var t = MiniGameTarget; if (t == null) return -1f;
                  float dx = t.Value.X - Player.Position.X, dz = t.Value.Z - Player.Position.Z;
                  return MathF.Sqrt(dx * dx + dz * dz); }
        }

        // Opdracht 2/3: zoek dichtstbijzijnde dier (indien nog niet getemd, eventueel extra filter op soort)
        bool HasActiveQuest(string title)
        {
            // Exact title match, and only quests that are not done count.
            foreach (var item in Quests) if (!item.Done && item.Title == title) return true;
            return false;
        }

        /// <summary>
        /// Skips null, tamed and non-quest animals. With requireNewSpecies it also skips species
        /// already in _uniqueTamedSpecies, so the pointer only leads to a species not tamed before.
        /// Returns null when nothing qualifies.
        /// </summary>
        Entity? NearestQuestAnimal(bool requireNewSpecies)
        {
            Entity? best = null; float bd = float.MaxValue;
            var p = Player.Position;
            foreach (Entity? e in Entities)
            {
                if (e == null) continue;
                if (e.Tamed || !IsTameQuestAnimalModel(e.Model)) continue;
                if (requireNewSpecies && _uniqueTamedSpecies.Contains(e.Model.Name)) continue;
                float dx = e.Pos.X - p.X, dz = e.Pos.Z - p.Z; float d = dx * dx + dz * dz;
                if (d < bd) { bd = d; best = e; }
            }
            return best;
        }

        /// <summary>
        /// Matches entities whose model name equals modelName exactly. Entities without a model are
        /// skipped.
        /// </summary>
        Entity? NearestQuestEntity(string modelName)
        {
            Entity? best = null; float bd = float.MaxValue;
            var p = Player.Position;
            foreach (Entity? e in Entities)
            {
                if (e == null) continue;
                if (e.Model == null || e.Model.Name != modelName) continue;
                float dx = e.Pos.X - p.X, dz = e.Pos.Z - p.Z; float d = dx * dx + dz * dz;
                if (d < bd) { bd = d; best = e; }
            }
            return best;
        }

        /// <summary>
        /// Returns null without a world. A stored fishing spot wins when its column still has
        /// water.
        /// </summary>
        Vector3? NearestFishingWater()
        {
            if (World == null) return null;
            if (FishingQuestPos.HasValue)
            {
                var q = FishingQuestPos.Value;
                int qx = (int)MathF.Floor(q.X), qz = (int)MathF.Floor(q.Z);
                // The returned point is the centre of the water block.
                if (TryWaterSurface(qx, qz, out int qy)) return new Vector3(qx + 0.5f, qy + 0.5f, qz + 0.5f);
            }
            int ox = (int)MathF.Floor(Player.Position.X), oz = (int)MathF.Floor(Player.Position.Z);
            // Scans 15 rings (radius 4 to 32, step 2) of 24 directions each, 15 degrees apart. It
            // returns the first water found, so an inner ring beats an outer one. Within a ring
            // the first angle, starting from +X, wins. The (int) cast truncates: cos(15°) * 4 =
            // 3.86 becomes an offset of 3.
            for (int r = 4; r <= 32; r += 2)
            {
                for (int k = 0; k < 24; k++)
                {
                    float a = k / 24f * (MathF.PI * 2f);
                    int x = ox + (int)(MathF.Cos(a) * r), z = oz + (int)(MathF.Sin(a) * r);
                    if (TryWaterSurface(x, z, out int wtS)) return new Vector3(x + 0.5f, wtS + 0.5f, z + 0.5f);
                }
            }
            return null;
        }

        /// <summary>
        /// Only the four flower colours map to an achievement id; any other block gives null. Later
        /// checks use that null to mean "not a flower".
        /// </summary>
        static string? FlowerAchievementId(BlockType flower) => flower switch
        {
            BlockType.FlowerRed => "flower-red",
            BlockType.FlowerYellow => "flower-yellow",
            BlockType.FlowerBlue => "flower-blue",
            BlockType.FlowerPink => "flower-pink",
            _ => null,
        };

        /// <summary>
        /// Non-flower blocks fall back to the star tile.
        /// </summary>
        static Tile QuestFlowerTile(BlockType flower) => flower switch
        {
            BlockType.FlowerRed => Tile.FlowerRed,
            BlockType.FlowerYellow => Tile.FlowerYellow,
            BlockType.FlowerBlue => Tile.FlowerBlue,
            BlockType.FlowerPink => Tile.FlowerPink,
            _ => Tile.Star,
        };

        /// <summary>
        /// A colour counts as collected once its achievement id is in Achieved.
        /// </summary>
        bool FlowerColorCollected(BlockType flower)
        {
            var achievement = FlowerAchievementId(flower);
            return achievement != null && Achieved.Contains(achievement);
        }

        /// <summary>
        /// Returns null without a world. First it considers remembered flower positions, then it
        /// scans outward in rings.
        /// </summary>
        Vector3? NearestFlowerQuestTarget()
        {
            if (World == null) return null;
            Vector3? best = null; float bd = float.MaxValue;
            var p = Player.Position;
            void Try(BlockType flower, Vector3 pos)
            {
                if (FlowerColorCollected(flower)) return;
                float dx = pos.X - p.X, dz = pos.Z - p.Z, d = dx * dx + dz * dz;
                if (d < bd) { bd = d; best = pos; }
            }

            foreach (var kv in FlowerQuestPositions)
            {
                if (FlowerColorCollected(kv.Key)) continue;
                int x = (int)MathF.Floor(kv.Value.X), y = (int)MathF.Floor(kv.Value.Y), z = (int)MathF.Floor(kv.Value.Z);
                // The block at a remembered spot must still be that flower, so picked or replaced
                // flowers are not targeted.
                if (World.InBounds(x, y, z) && World.Get(x, y, z) == kv.Key) Try(kv.Key, kv.Value);
            }
            if (best != null) return best;

            int bx = (int)MathF.Floor(p.X), bz = (int)MathF.Floor(p.Z);
            // Scans 12 rings (radius 4 to 48, step 4) of 32 directions each. Each column is
            // checked from one below ground height to three above, clamped to the world's height.
            // The scan stops after the first ring that yields any uncollected colour and returns
            // the nearest candidate in that ring.
            for (int r = 4; r <= 48; r += 4)
            {
                for (int k = 0; k < 32; k++)
                {
                    float a = k / 32f * (MathF.PI * 2f);
                    int x = bx + (int)(MathF.Cos(a) * r), z = bz + (int)(MathF.Sin(a) * r);
                    if (!World.InBounds(x, 0, z)) continue;
                    int top = World.GroundHeight(x, z);
                    int y0 = Math.Max(0, top - 1), y1 = Math.Min(World.Height - 1, top + 3);
                    for (int y = y0; y <= y1; y++)
                    {
                        BlockType b = World.Get(x, y, z);
                        if (FlowerAchievementId(b) != null && !FlowerColorCollected(b))
                            Try(b, new Vector3(x + 0.5f, y + 0.5f, z + 0.5f));
                    }
                }
                if (best != null) return best;
            }
            return null;
        }

        /// <summary>
        /// Maps the four gem blocks to their inventory item; any other block gives null.
        /// </summary>
        static Item? GemItem(BlockType gem) => gem switch
        {
            BlockType.Gold => Item.Goud,
            BlockType.Diamond => Item.Diamant,
            BlockType.Emerald => Item.Smaragd,
            BlockType.Ruby => Item.Robijn,
            _ => null,
        };

        static Tile QuestGemTile(BlockType gem) => gem switch
        {
            BlockType.Gold => Tile.Gold,
            BlockType.Diamond => Tile.Diamond,
            BlockType.Emerald => Tile.Emerald,
            BlockType.Ruby => Tile.Ruby,
            _ => Tile.Star,
        };

        /// <summary>
        /// A gem counts as collected once the player holds at least one of its item.
        /// </summary>
        bool GemCollected(BlockType gem)
        {
            Item? item = GemItem(gem);
            return item != null && Inventory.TryGetValue((int)item.Value, out int n) && n > 0;
        }

        /// <summary>Dichtstbijzijnde vindbare edelsteen (niet al in z'n eigen voorraad).</summary>
        Vector3? NearestGemQuestTarget()
        {
            if (World == null) return null;
            Vector3? best = null; float bd = float.MaxValue;
            var p = Player.Position;
            void Try(BlockType gem, Vector3 pos)
            {
                if (GemCollected(gem)) return;
                float dx = pos.X - p.X, dz = pos.Z - p.Z, d = dx * dx + dz * dz;
                if (d < bd) { bd = d; best = pos; }
            }
            foreach (var kv in GemQuestPositions)
            {
                if (GemCollected(kv.Key)) continue;
                int x = (int)MathF.Floor(kv.Value.X), y = (int)MathF.Floor(kv.Value.Y), z = (int)MathF.Floor(kv.Value.Z);
                if (World.InBounds(x, y, z) && World.Get(x, y, z) == kv.Key) Try(kv.Key, kv.Value);
            }
            if (best != null) return best;

            // Scans 15 rings (radius 8 to 64, step 4) of 36 directions each. The depth range
            // reaches six below ground height, deeper than the flower scan, and three above. The
            // first ring with any candidate ends the search.
            int bx = (int)MathF.Floor(p.X), bz = (int)MathF.Floor(p.Z);
            for (int r = 8; r <= 64; r += 4)
            {
                for (int k = 0; k < 36; k++)
                {
                    float a = k / 36f * (MathF.PI * 2f);
                    int x = bx + (int)(MathF.Cos(a) * r), z = bz + (int)(MathF.Sin(a) * r);
                    if (!World.InBounds(x, 0, z)) continue;
                    int top = World.GroundHeight(x, z);
                    int y0 = Math.Max(0, top - 6), y1 = Math.Min(World.Height - 1, top + 3);
                    for (int y = y0; y <= y1; y++)
                    {
                        BlockType b = World.Get(x, y, z);
                        if (GemItem(b) != null && !GemCollected(b)) Try(b, new Vector3(x + 0.5f, y + 0.5f, z + 0.5f));
                    }
                }
                if (best != null) return best;
            }
            return null;
        }

        /// <summary>
        /// A spot is open when both it and the cell below are in bounds, the cell itself is empty
        /// (byte 0), and the cell below is solid and not water.
        /// </summary>
        bool SaplingSpotOpen(Vector3 pos)
        {
            if (World == null) return false;
            int x = (int)MathF.Floor(pos.X), y = (int)MathF.Floor(pos.Y), z = (int)MathF.Floor(pos.Z);
            if (!World.InBounds(x, y, z) || !World.InBounds(x, y - 1, z)) return false;
            if ((byte)World.Get(x, y, z) != 0) return false; // iets staat er al
            BlockType under = World.Get(x, y - 1, z);
            return (byte)under != 0 && under != BlockType.Water;
        }

        Vector3? SaplingQuestTarget()
        {
            if (SaplingQuestPositions.Count == 0) return null;
            // The index is the number of saplings planted beyond the base count, clamped to the
            // list. Example: a base of 2 and 4 planted gives index 2; 10 planted with 5 positions
            // gives index 4.
            int target = Math.Clamp(Math.Max(0, SaplingsPlanted - SaplingQuestBaseCount), 0, SaplingQuestPositions.Count - 1);
            for (int idx = target; idx < SaplingQuestPositions.Count; idx++)
            {
                if (SaplingSpotOpen(SaplingQuestPositions[idx])) return SaplingQuestPositions[idx];
            }
            // Niets vrij vanaf de volgende plek: wijs naar een willekeurige open plek.
            for (int i = 0; i < SaplingQuestPositions.Count; i++)
                if (SaplingSpotOpen(SaplingQuestPositions[i])) return SaplingQuestPositions[i];
            return null;
        }

        /// <summary>
        /// Returns null for an empty title or a quest that is not active. Story missions are
        /// handled first, then special quests with their own completion counters, then the standard
        /// titles. A special quest whose conditions fail falls through and ends at null.
        /// </summary>
        public Vector3? QuestTargetForActive(string title)
        {
            if (string.IsNullOrEmpty(title) || !HasActiveQuest(title)) return null;
            if (IsStoryMissionTitle(title)) return StoryMissionTarget(title);
            // The trail is only pointed at while it needs no recovery, is not completed, and its
            // next index lies inside the waypoint array.
            if (title == "Volg de glittersporen" && !_trailNeedsRecovery && TrailWaypoints != null && TrailCompleted == 0
                && TrailNextIndex >= 0 && TrailNextIndex < TrailWaypoints.Length)
            {
                return TrailWaypoints[TrailNextIndex];
            }
            if (title == "Red het diertje uit de grot")
            {
                // The rescued pet's live position is preferred over the stored cave position.
                if (CaveRescuePet != null && CaveRescueCompleted == 0) return CaveRescuePet.Pos;
                if (CaveRescuePos.HasValue && CaveRescueCompleted == 0) return CaveRescuePos;
            }
            if (title == "Vind de regenboog-bloem" && RainbowFlowerPos.HasValue && RainbowFlowerFound == 0) return RainbowFlowerPos;
            if (title == "Vind de verstopte schatkist" && TreasureChestPos.HasValue && TreasureChestFound == 0) return TreasureChestPos;

            if (title == "Tem 1 dier") return NearestQuestAnimal(false)?.Pos;
            if (title == "Tem 3 verschillende dieren") return NearestQuestAnimal(true)?.Pos;
            if (title == "Vang 5 vlinders") return NearestQuestEntity("Vlinder")?.Pos;
            if (title == "Plant 5 boompjes") return SaplingQuestTarget();
            if (title == "Verzamel 4 bloem-kleuren") return NearestFlowerQuestTarget();
            if (title == "Verzamel alle 4 edelstenen") return NearestGemQuestTarget();
            // The falling star is only pointed at while its life is above zero.
            if (title == "Vang een vallende ster" && _cometLife > 0) return _cometPos;
            if (title == "Slaap 3 nachten") return SleepQuestPos;
            if (title == "Vis 1 keer") return NearestFishingWater();
            return null;
        }

        public Vector3? QuestTarget
        {
            get
            {
                // A focused quest that is still active always decides the result, even when its
                // target is null; the other quests are then not tried.
                if (HasActiveQuest(_focusedQuestTitle)) return QuestTargetForActive(_focusedQuestTitle);

                // Otherwise the first unfinished quest in list order that has a target wins.
                foreach (var q in Quests)
                {
                    if (q.Done) continue;
                    Vector3? t = QuestTargetForActive(q.Title);
                    if (t != null) return t;
                }
                return null;
            }
        }

        /// <summary>Dichtstbijzijnde voertuig dat er nu is, zonder bereik-eis.</summary>
        public Vector3? NearestVehiclePos()
        {
            int idx = NearestVehicleIndexAnyRange();
            if (idx < 0) return null;
            return VehiclePosByIndex(idx);
        }

        public int NearestVehicleIndexAnyRange()
        {
            // Indices 0 to 5 follow the same vehicle order as VehiclePosByIndex. Only a strictly
            // nearer vehicle replaces the best, so a tie keeps the lower index. Returns -1 when no
            // vehicle is alive.
            int best = -1; float bd = float.MaxValue;
            var p = Player.Position;
            void Try(int idx, bool alive, Vector3 pos)
            {
                if (!alive) return;
                float dx = pos.X - p.X, dz = pos.Z - p.Z; float d = dx * dx + dz * dz;
                if (d < bd) { bd = d; best = idx; }
            }
            Try(0, HelicopterAlive, HelicopterPos);
            Try(1, RocketAlive, RocketPos);
            Try(2, BalloonAlive, BalloonPos);
            Try(3, BoatAlive, BoatPos);
            Try(4, TrainCartAlive, TrainCartPos);
            Try(5, AirplaneAlive, AirplanePos);
            return best;
        }

        /// <summary>
        /// Any index outside 0 to 5, or a vehicle that is not alive, gives null.
        /// </summary>
        public Vector3? VehiclePosByIndex(int idx) => idx switch
        {
            0 => HelicopterAlive ? HelicopterPos : null,
            1 => RocketAlive ? RocketPos : null,
            2 => BalloonAlive ? BalloonPos : null,
            3 => BoatAlive ? BoatPos : null,
            4 => TrainCartAlive ? TrainCartPos : null,
            5 => AirplaneAlive ? AirplanePos : null,
            _ => null,
        };

        /// <summary>
        /// Both portal positions must be set and both must still form a valid frame.
        /// </summary>
        public bool MagicPortalActive => MagicPortalA.HasValue && MagicPortalB.HasValue
            && IsMagicPortalFrame(MagicPortalA.Value)
            && IsMagicPortalFrame(MagicPortalB.Value);

        /// <summary>
        /// Uses full 3D distance, and a point exactly at the limit counts as nearby.
        /// </summary>
        static bool HasNearbyPoi(List<PointOfInterest> list, Vector3 pos, float meters = 2f)
        {
            float r2 = meters * meters;
            foreach (var p in list)
                if (Vector3.DistanceSquared(p.Pos, pos) <= r2) return true;
            return false;
        }

        /// <summary>
        /// Lijst van alle handige punten voor de Ontdek-lijst.
        /// De UI kan er de afstand en richting vanaf de speler van berekenen.
        /// </summary>
        public List<PointOfInterest> GetPointsOfInterest()
        {
            // The capacity of 18 is only a starting size; the list grows as needed.
            var list = new List<PointOfInterest>(18);
            // Only beacons that are powered are listed.
            foreach (var device in CaptureCircuitDevices())
            {
                if (device.Kind == CircuitDeviceKind.Beacon && device.Powered)
                    list.Add(new PointOfInterest("Lichtbaken", CircuitDevices.Origin(device), PoiKind.Goal));
            }
            list.Add(new PointOfInterest("Thuis", SpawnPos, PoiKind.Home));
            foreach (var attraction in _worldAttractions)
                list.Add(new PointOfInterest(attraction.Name, attraction.Position, PoiKind.Nature));
            AppendBrickEditionPointsOfInterest(list);
            AppendArcadeVenuePointsOfInterest(list);
            AppendBoardGamePointsOfInterest(list);
            AppendGameVenuePointsOfInterest(list);
            if (ThemeParkRideAvailable)
                list.Add(new PointOfInterest("Achtbaanstation", ThemeParkRideBoardingPosition, PoiKind.Nature));
            if (FruitStationPosition is Vector3 fs) list.Add(new PointOfInterest("Boomgaard · fruit verzamelen", fs, PoiKind.Nature));
            if (FruitFactoryPosition is Vector3 ff) list.Add(new PointOfInterest("Fruitfabriek · taart bakken", ff, PoiKind.Nature));

            if (RemotePlayers != null)
                foreach (var rp in RemotePlayers)
                {
                    // Slots of 0 or below are skipped, and slot 1 is labelled as the host.
                    // Example: slot 3 without a name becomes "Speler 3".
                    if (rp.Slot <= 0) continue;
                    string who = string.IsNullOrWhiteSpace(rp.Name) ? (rp.Slot == 1 ? "Host-speler" : "Speler " + rp.Slot) : (rp.Slot == 1 ? "Host: " + rp.Name : rp.Name);
                    list.Add(new PointOfInterest(who, rp.Pos, PoiKind.Player, rp.Slot));
                }

            if (AirplaneAlive) list.Add(new PointOfInterest("Vliegtuig", AirplanePos, PoiKind.Vehicle));
            if (HelicopterAlive) list.Add(new PointOfInterest("Helikopter", HelicopterPos, PoiKind.Vehicle));
            var planet = Planetary;
            // With planetary state present, each rocket is listed by its list index plus one, and
            // only when its position converts back with TryToOriginal; rockets that fail the
            // conversion leave gaps in the numbering. Otherwise a single rocket is listed.
            if (planet != null)
            {
                for (int i = 0; i < planet.Rockets.Count; i++)
                    if (planet.Legacy.TryToOriginal(planet.Rockets[i].Position, out Vector3 legacyPos, out SpaceBody _))
                        list.Add(new PointOfInterest("Raket " + (i + 1), legacyPos, PoiKind.Vehicle));
            }
            else if (RocketAlive) list.Add(new PointOfInterest("Raket", RocketPos, PoiKind.Vehicle));
            if (BalloonAlive) list.Add(new PointOfInterest("Luchtballon", BalloonPos, PoiKind.Vehicle));

            if (BoatAlive) list.Add(new PointOfInterest("Boot", BoatPos, PoiKind.Vehicle));
            for (int d = 0; d < DockedBoats.Count; d++) list.Add(new PointOfInterest(BoatKindName(DockedBoats[d].Kind), DockedBoats[d].Pos, PoiKind.Vehicle));
            // Only the nearest ambient boat within 240 of the player is added.
            if (TryFindNearestAmbientBoat(Player.Position, 240f, out AmbientBoat ambientBoat, out _))
                list.Add(new PointOfInterest("Oceaanzeilboot", ambientBoat.Pos, PoiKind.Vehicle));
            if (TrainCartAlive) list.Add(new PointOfInterest("Treintje", TrainCartPos, PoiKind.Vehicle));
            // Bus, fire engine and rover are each listed under their model name, but only when
            // CityTransport returns one.
            foreach (int ptype in new[] { CityTransportCatalog.BusIndex, CityTransportCatalog.FireEngineIndex, CityTransportCatalog.RoverIndex })
            {
                var pe = CityTransport(ptype);
                if (pe != null) list.Add(new PointOfInterest(pe.Model.Name, pe.Pos, PoiKind.Vehicle));
            }

            // MiniGameLabel is never null, so the "Mini-game" fallback cannot apply.
            if (MiniGameTarget is Vector3 mt) list.Add(new PointOfInterest(MiniGameLabel ?? "Mini-game", mt, PoiKind.MiniGame));
            // The name repeats QuestTarget's choice: the focused title when that quest is active,
            // otherwise the first unfinished quest with a target. That means QuestTargetForActive
            // runs again for each quest tried.
            if (QuestTarget is Vector3 qt)
            {
                string qname = "Opdracht";
                if (HasActiveQuest(_focusedQuestTitle)) qname = _focusedQuestTitle;
                else
                {
                    foreach (var q in Quests) if (!q.Done && QuestTargetForActive(q.Title) is not null) { qname = q.Title; break; }
                }
                list.Add(new PointOfInterest(qname, qt, PoiKind.Quest));
            }
            if (TreasureMapTarget is Vector3 tm) list.Add(new PointOfInterest("Schatkaart", tm, PoiKind.Treasure));
            if (TreasureIslandPos is Vector3 ti && !TreasureIslandFound) list.Add(new PointOfInterest("Schateiland", ti, PoiKind.Treasure));
            if (AirplaneTier2Alive && !AirplaneTier2Found) list.Add(new PointOfInterest(Tier2PlaneName, AirplaneTier2Pos, PoiKind.Plane2));
            // Spelersvlag, tenzij er op die plek al een punt in de lijst staat.
            if (Waypoint is Vector3 flag && !HasNearbyPoi(list, flag, 0.1f)) list.Add(new PointOfInterest("Doel", flag, PoiKind.Goal));
            return list;
        }
}
