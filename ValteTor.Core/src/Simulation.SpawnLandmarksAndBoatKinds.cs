/*
 * Places a boat, a small pond with swimming animals, a sand island with a hut and a gold block,
 * and a closed cart track around a spawn point, and also supplies per-kind boat tables, ambient
 * boats derived from a grid, and floor searches for placing animals. The spawning methods write
 * blocks through World and set shared Simulation state such as BoatPos, BoatAlive,
 * TreasureIslandPos and TrainTrack. BuildTreasureIsland reads BoatAlive and BoatPos in its last
 * search phase, so it uses the boat only if boat spawning ran earlier. TryFindAnimalFloor is the
 * shared search behind the headline-animal and water-recovery helpers, and it returns the first
 * cell that passes every test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Tries three routes to put the player boat on water. First, for Parts layout version 2 or
    /// higher, a fixed deck point is used if its site is clear. Otherwise rings around the spawn
    /// are searched for a water block at height 34 with a clear site. As a last resort an emergency
    /// pond is dug. Custom landscapes get no boat at all.
    /// </summary>
    private void TrySpawnBoatNearWater(Vector3 spawn)
    {
        if (World.CustomLandscape)
            return;
        if (World.Edition == WorldEdition.Parts
            && World.PartsLayoutVersion >= 2)
        {
            // The ±4 block area around the deck is prepared before BoatSpawnSiteIsClear reads it.
            var deck = new Vector3(8197.5f, 34.5f, 8450.5f);
            World.EnsureArea((int)deck.X - 4, (int)deck.Z - 4,
                (int)deck.X + 4, (int)deck.Z + 4);
            // A blocked deck does not return here: control falls through to the ring search below.
            if (BoatSpawnSiteIsClear(deck, MathF.PI, BoatKind))
            {
                BoatPos = deck; BoatYaw = MathF.PI;
                // Setting _boatPrevPos to the same point leaves no gap between the previous and
                // current position at spawn.
                BoatAlive = true; _boatPrevPos = BoatPos;
                SpawnBoatFleet();
                return;
            }
        }
        // For layout version 9 and above the ring search centres on the same fixed deck point
        // instead of the given spawn, and a failed search skips the emergency pond, so the boat
        // can stay unspawned.
        bool plannedBrickCity = World.Edition == WorldEdition.Parts
                                && World.PartsLayoutVersion >= 9;
        if (plannedBrickCity) spawn = new Vector3(8197.5f, 34.5f, 8450.5f);
        int spawnX = (int)spawn.X, spawnZ = (int)spawn.Z;
        // Radii run 8, 12, … up to 248, because 250 is never hit in steps of 4, with 48 angles 7.5
        // degrees apart. For example, r = 8 and i = 12 give a = π/2; the float cosine times 8 is a
        // tiny negative number that truncates to 0, so the sample is (spawnX, spawnZ + 8).
        for (int r = 8; r <= 250; r += 4)
            for (int i = 0; i < 48; i++)
            {
                float a = i / 48f * MathF.PI * 2f;
                int x = spawnX + (int)(MathF.Cos(a) * r);
                int z = spawnZ + (int)(MathF.Sin(a) * r);
                if (!World.InBounds(x, 34, z)) continue;
                // Only the single column is prepared for the cheap water test. The 7×7 area is
                // prepared only for cells that pass it, just before the clearance check.
                World.EnsureArea(x, z, x, z);
                if (World.Get(x, 34, z) != BlockType.Water) continue;
                World.EnsureArea(x - 3, z - 3, x + 3, z + 3);
                var candidate = new Vector3(x + 0.5f, 34.5f, z + 0.5f);
                if (!BoatSpawnSiteIsClear(candidate, MathF.PI, BoatKind)) continue;
                BoatPos = candidate;
                BoatYaw = MathF.PI; BoatAlive = true; _boatPrevPos = BoatPos;
                SpawnBoatFleet();
                return;
            }
        // This line is reached only after every ring sample has failed.
        if (!plannedBrickCity) CreateEmergencyPond(spawn);
    }

    /// <summary>
    /// Digs a 13×13 square pool centred 30 blocks below the spawn on both X and Z. Water goes one
    /// block under ground height, sand under that, and four air layers above. The boat is then
    /// placed at the pool centre and the fleet is spawned. If the ground under the centre is below
    /// 3, nothing is dug and no boat appears.
    /// </summary>
    private void CreateEmergencyPond(Vector3 spawn)
    {
        int cx = (int)spawn.X - 30, cz = (int)spawn.Z - 30;
        int ground = World.GroundHeight(cx, cz);
        if (ground < 3) return;
        int surface = ground - 1;
        World.EnsureArea(cx - 6, cz - 6, cx + 6, cz + 6);
        for (int dx = -6; dx <= 6; dx++)
            for (int dz = -6; dz <= 6; dz++)
            {
                int wx = cx + dx, wz = cz + dz;
                if (!World.InBounds(wx, surface, wz)) continue;
                // Clearing four layers above the water opens the pool even where the surrounding
                // terrain stands higher.
                for (int y = surface + 1; y <= surface + 4; y++)
                    World.Set(wx, y, wz, BlockType.Air);
                World.Set(wx, surface, wz, BlockType.Water);
                if (surface > 1)
                    World.Set(wx, surface - 1, wz, BlockType.Sand);
            }
        // The boat sits half a block above the centre water block, the same offset as 34.5 over a
        // sea block at 34.
        BoatPos = new Vector3(cx + 0.5f, surface + 0.5f, cz + 0.5f);
        BoatYaw = MathF.PI;
        BoatAlive = true;
        _boatPrevPos = BoatPos;
        SpawnBoatFleet();
    }

    /// <summary>
    /// Tries four centres, offset ±18 on X and ±10 on Z from the spawn, and takes the first whose
    /// 9×9 ground heights are all at least 3 and differ by at most 3. It digs a round pond there
    /// and fills it with creatures from a fixed species list whose behaviour is Swim.
    /// </summary>
    private void SpawnWaterLifeNearSpawn(Vector3 spawn)
    {
        int centerX = (int)spawn.X - 18, centerZ = (int)spawn.Z - 10;
        int surface = 0; bool found = false;
        foreach (var candidateCenter in new[]
        {
            (centerX, centerZ),
            ((int)spawn.X + 18, (int)spawn.Z - 10),
            ((int)spawn.X - 18, (int)spawn.Z + 10),
            ((int)spawn.X + 18, (int)spawn.Z + 10)
        })
        {
            if (!World.InBounds(candidateCenter.Item1, 3, candidateCenter.Item2))
                continue;
            World.EnsureArea(candidateCenter.Item1 - 5, candidateCenter.Item2 - 5,
                candidateCenter.Item1 + 5, candidateCenter.Item2 + 5);
            int minGround = int.MaxValue, maxGround = int.MinValue;
            for (int dx = -4; dx <= 4; dx++)
                for (int dz = -4; dz <= 4; dz++)
                {
                    int ground = World.GroundHeight(
                        candidateCenter.Item1 + dx, candidateCenter.Item2 + dz);
                    minGround = Math.Min(minGround, ground);
                    maxGround = Math.Max(maxGround, ground);
                }
            // Heights spanning 5 to 8 pass, because the spread is 3; heights spanning 5 to 9 fail.
            // The lowest ground height becomes the pond surface.
            if (minGround < 3 || maxGround - minGround > 3) continue;
            centerX = candidateCenter.Item1; centerZ = candidateCenter.Item2;
            surface = minGround; found = true; break;
        }
        // When no centre qualifies, the first candidate (spawn −18, −10) is used anyway. Its
        // surface is raised to at least 3 so that surface − 3 stays at 0 or above.
        if (!found)
        {
            surface = Math.Max(3, World.GroundHeight(centerX, centerZ));
            World.EnsureArea(centerX - 5, centerZ - 5, centerX + 5, centerZ + 5);
        }
        for (int dx = -5; dx <= 5; dx++)
            for (int dz = -5; dz <= 5; dz++)
            {
                // The squared distance picks the shape. Up to 17 gives three water layers over
                // sand, 18 to 26 gives a sand rim two blocks deep, and above 26 the corner is left
                // alone. Examples: (4,1) gives 17, water; (4,3) gives 25, rim; (5,2) gives 29,
                // untouched.
                int d2 = dx * dx + dz * dz;
                int x = centerX + dx, z = centerZ + dz;
                if (!World.InBounds(x, surface + 2, z) || d2 > 26) continue;
                if (d2 <= 17)
                {
                    World.Set(x, surface - 3, z, BlockType.Sand);
                    World.Set(x, surface - 2, z, BlockType.Water);
                    World.Set(x, surface - 1, z, BlockType.Water);
                    World.Set(x, surface, z, BlockType.Water);
                }
                else
                {
                    World.Set(x, surface - 1, z, BlockType.Sand);
                    World.Set(x, surface, z, BlockType.Sand);
                }
                // Five air layers above every cell inside the shape open the pond from the sky.
                for (int y = surface + 1; y <= surface + 5; y++)
                    if (World.InBounds(x, y, z)) World.Set(x, y, z, BlockType.Air);
            }
        WaterLifeCenter = new Vector3(centerX + 0.5f, surface + 0.72f, centerZ + 0.5f);

        // Names must match Models.Creatures exactly. A name with no model, a model that does not
        // swim, or an actor whose site fails the clearance check is skipped, so fewer than twelve
        // animals can appear. Each species index uses the same index in positions, and every
        // offset there lies inside the water disc (d2 ≤ 8).
        string[] species = { "Vis", "Vis", "Vis", "Vis", "Dolfijn", "Zeepaardje", "Otter",
                             "Eend", "Inktvis", "Pufferfish", "Haai", "Zeeschildpad" };
        var positions = new[] { (-2,-2),(0,-2),(2,-2),(-2,0),(0,0),(2,0),(-2,2),(0,2),(2,2),(1,1),(-1,1),(1,-1) };
        for (int i = 0; i < species.Length; i++)
        {
            var model = Models.Creatures.Find(m => m.Name == species[i]);
            if (model is null || model.Behavior != Behavior.Swim) continue;
            var (dx, dz) = positions[i];
            // The third argument differs per actor by 37 per index; for example, index 2 gets _rng
            // + 1774.
            var actor = new Entity(new Vector3(centerX + dx + 0.5f, surface + 0.72f,
                                               centerZ + dz + 0.5f),
                                   model, _rng + 1700 + i * 37);
            // The height is recomputed for the pond surface, replacing the fixed 0.72 offset used
            // above.
            actor.Pos.Y = actor.SwimYForSurface(World, (int)actor.Pos.X, (int)actor.Pos.Z, surface);
            if (!SwimmingAnimalSiteIsClear(actor, actor.Pos, surface)) continue;
            Entities.Add(actor);
            // The counter rises only for actors that were actually added.
            GuaranteedWaterAnimalsSpawned++;
        }
    }

    /// <summary>
    /// Searches for an island site in up to three phases and stops at the first hit. Phases 0 and 1
    /// scan radii 60 to 240 in steps of 10 around the spawn, 24 angles each, for water at height 34
    /// surrounded by a 7×7 or 5×5 water square. Phase 2 runs only with a live boat: it scans radii
    /// 4 to 60 in steps of 2 around the boat, at the boat's water level, for a non-water cell
    /// beside water whose ground is at most 3 above. The island is then built on the site found.
    /// </summary>
    private void BuildTreasureIsland(Vector3 spawn)
    {
        int cx = (int)spawn.X, cz = (int)spawn.Z;
        int islandX = -1, islandZ = -1, sea = 34;
        // islandX stays at −1 as the not-found marker, and every loop tests it so the search ends
        // on the first hit.
        for (int phase = 0; phase < 3 && islandX < 0; phase++)
        {
            int ox = cx, oz = cz;
            int minimum = 60, maximum = 240, step = 10;
            int probeSea = 34;
            if (phase == 2)
            {
                // break leaves the phase loop, so phase 2 is skipped when no boat exists and the
                // method returns without an island.
                if (!BoatAlive) break;
                ox = (int)BoatPos.X; oz = (int)BoatPos.Z;
                minimum = 4; maximum = 60; step = 2;
                // A boat at height 34.5 gives a probe level of 34.
                probeSea = (int)MathF.Floor(BoatPos.Y);
            }
            for (int radius = minimum; radius <= maximum && islandX < 0; radius += step)
                for (int i = 0; i < 24 && islandX < 0; i++)
                {
                    float a = i / 24f * MathF.PI * 2f;
                    int x = ox + (int)(MathF.Cos(a) * radius);
                    int z = oz + (int)(MathF.Sin(a) * radius);
                    if (!World.InBounds(x, probeSea, z)) continue;
                    World.EnsureArea(x - 3, z - 3, x + 3, z + 3);
                    if (phase < 2)
                    {
                        int requiredRing = phase == 0 ? 3 : 2;
                        if (World.Get(x, probeSea, z) != BlockType.Water) continue;
                        bool clear = true;
                        for (int dx = -requiredRing; dx <= requiredRing && clear; dx++)
                            for (int dz = -requiredRing; dz <= requiredRing && clear; dz++)
                            {
                                // A neighbour outside the world counts as not water, which rejects
                                // the centre.
                                if (!World.InBounds(x + dx, probeSea, z + dz)) { clear = false; break; }
                                if (World.Get(x + dx, probeSea, z + dz) != BlockType.Water) clear = false;
                            }
                        if (!clear) continue;
                    }
                    else if (World.Get(x, probeSea, z) == BlockType.Water
                             || (World.Get(x + 1, probeSea, z) != BlockType.Water
                                 && World.Get(x - 1, probeSea, z) != BlockType.Water
                                 && World.Get(x, probeSea, z + 1) != BlockType.Water
                                 && World.Get(x, probeSea, z - 1) != BlockType.Water)
                             || World.GroundHeight(x, z) > probeSea + 3)
                        continue;
                    // sea records the level where the site was found; the island is built on that
                    // level, not on a fixed 34.
                    islandX = x; islandZ = z; sea = probeSea;
                }
        }
        if (islandX < 0) return;   // geen geschikte plek gevonden

        // Een eilandje van zand.
        int surface = sea;
        // Cells with dx² + dz² ≤ 10 get sand at sea and sea + 1, and cells with d2 ≤ 4 also get
        // sand at sea + 2. Air is set from sea + 3 to sea + 7 above every cell in the shape.
        // Examples: (3,1) gives 10, two layers; (2,0) gives 4, three layers; (3,2) gives 13,
        // skipped.
        for (int dx = -3; dx <= 3; dx++)
            for (int dz = -3; dz <= 3; dz++)
            {
                int d2 = dx * dx + dz * dz;
                if (d2 > 10) continue;
                int x = islandX + dx, z = islandZ + dz;
                if (!World.InBounds(x, surface, z)) continue;
                World.Set(x, surface, z, BlockType.Sand);
                World.Set(x, surface + 1, z, BlockType.Sand);
                if (d2 <= 4)
                    World.Set(x, surface + 2, z, BlockType.Sand);
                for (int y = surface + 3; y < surface + 8; y++)
                    if (World.InBounds(x, y, z)) World.Set(x, y, z, BlockType.Air);
            }
        // Palmen (boomstam + bovenkroon van bladeren).
        int palmY = surface + 3;
        // A local function that captures palmY. It sets a four-log trunk from palmY to palmY + 3,
        // then a full 3×3 leaf layer at palmY + 4. If the trunk base is out of bounds, the whole
        // palm is skipped.
        void PlacePalm(int px, int pz)
        {
            if (!World.InBounds(px, palmY, pz)) return;
            for (int h = 0; h < 4; h++)
                World.Set(px, palmY + h, pz, BlockType.OakLog);
            int crownY = palmY + 4;
            if (World.InBounds(px, crownY, pz))
                World.Set(px, crownY, pz, BlockType.Leaves);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (dx == 0 && dz == 0) continue;
                    if (World.InBounds(px + dx, crownY, pz + dz))
                        World.Set(px + dx, crownY, pz + dz, BlockType.Leaves);
                }
        }
        PlacePalm(islandX - 2, islandZ + 1);
        PlacePalm(islandX + 2, islandZ - 1);
        // Houten schuurtje met rood dak.
        int hutY = surface + 2;
        // The hut's 3×3 footprint is centred two blocks back on Z from the island centre, at hutY
        // = sea + 2. The eight outer cells get two plank layers, and all nine get a red wool roof
        // at hutY + 2. The centre (0,0) is the only cell that is not a wall.
        for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++)
            {
                int x = islandX + dx, z = islandZ - 2 + dz;
                bool wall = dx == -1 || dx == 1 || dz == -1 || dz == 1;
                if (wall)
                    for (int h = 0; h < 2; h++)
                        if (World.InBounds(x, hutY + h, z))
                            World.Set(x, hutY + h, z, BlockType.OakPlanks);
                if (World.InBounds(x, hutY + 2, z))
                    World.Set(x, hutY + 2, z, BlockType.WoolRed);
            }
        // Deuropening + lantaarn erachter.
        if (World.InBounds(islandX, hutY, islandZ - 1))
        {
            // The doorway is the wall cell nearest the island centre; both plank layers are
            // cleared there, and the lantern hangs inside at hutY + 1.
            World.Set(islandX, hutY, islandZ - 1, BlockType.Air);
            World.Set(islandX, hutY + 1, islandZ - 1, BlockType.Air);
            World.Set(islandX, hutY + 1, islandZ - 2, BlockType.Lantern);
        }
        // Een verstopte schat op het eiland.
        int chestX = islandX, chestZ = islandZ + 1, chestY = surface + 3;
        // TreasureIslandPos is set even when the gold block was out of bounds and not written.
        if (World.InBounds(chestX, chestY, chestZ))
            World.Set(chestX, chestY, chestZ, BlockType.Gold);
        TreasureIslandPos = new Vector3(chestX + 0.5f, chestY + 0.5f, chestZ + 0.5f);
    }

    /// <summary>
    /// Lays a closed ring of 128 points at radius 30 around the spawn, or around the bricktrain lot
    /// for Parts layout version 2 and above. Heights are sampled, raised to at least 35, smoothed
    /// and slope-limited. Each in-bounds point then gets a Path block below and air cleared 3×3×4
    /// above. The points go into TrainTrack, and the cart is placed at the first one.
    /// </summary>
    private void BuildTrainTrack(Vector3 spawn)
    {
        // Een karrenspoor op een cirkel met straal 30 rond het startpunt.
        if (World.CustomLandscape)
            return;
        if (Edition == WorldEdition.Parts
            && PartsLayoutVersion >= 2)
        {
            var lot = BrickCityPlan.Find("bricktrain", PartsLayoutVersion);
            // Lot coordinates are offset by 8192 on both axes and centred in the block; the spawn
            // height is kept.
            spawn = new Vector3(
                8192 + lot.X + 0.5f, spawn.Y,
                8192 + lot.Z + 0.5f);
        }
        // Earlier points are cleared so that a rebuild does not append to an old ring.
        TrainTrack.Clear();
        var points = new int[128][];
        var groundH = new float[128];
        var valid = new bool[128];
        for (int i = 0; i < 128; i++)
        {
            float a = i / 128f * MathF.PI * 2f;
            int x = (int)(spawn.X + MathF.Cos(a) * 30f);
            int z = (int)(spawn.Z + MathF.Sin(a) * 30f);
            points[i] = new[] { x, z };
            valid[i] = World.InBounds(x, 0, z);
            // Out-of-bounds points get 35 so that smoothing over them stays defined; they are
            // skipped when blocks are laid.
            groundH[i] = valid[i] ? World.GroundHeight(x, z) : 35;
        }
        // Because every height is at least 35 after this, the averaging below cannot bring any
        // point under 35.
        for (int i = 0; i < 128; i++) groundH[i] = MathF.Max(groundH[i], 35f);
        // bodemvolging: drie relaxatiepassages tot een vloeiend profiel
        for (int pass = 0; pass < 3; pass++)
        {
            // Each pass reads from a copy, so values updated in this pass do not feed back into
            // it. Weights are 1-2-1 over 4 and wrap around the closed ring. For example,
            // neighbours 35 and 35 around 39 give (35 + 78 + 35) / 4 = 37.
            var smooth = (float[])groundH.Clone();
            for (int i = 0; i < 128; i++)
                groundH[i] = (smooth[(i - 1 + 128) % 128] + 2 * smooth[i]
                              + smooth[(i + 1) % 128]) * 0.25f;
        }
        // helling per stap begrenzen, heen en terug
        for (int round = 0; round < 2; round++)
        {
            // The forward sweep runs to i = 128, which maps to point 0, so the step from 127 back
            // to 0 is limited as well. For example, 41.0 after 40.0 becomes 40.3.
            for (int i = 1; i <= 128; i++)
            {
                int p = (i - 1) % 128, q = i % 128;
                float rise = groundH[q] - groundH[p];
                if (rise > 0.3f) groundH[q] = groundH[p] + 0.3f;
                else if (rise < -0.3f) groundH[q] = groundH[p] - 0.3f;
            }
            // The backward sweep limits each point against its successor; at i = 127 the successor
            // wraps to point 0.
            for (int i = 127; i >= 0; i--)
            {
                int p = (i + 1) % 128, q = i;
                float rise = groundH[q] - groundH[p];
                if (rise > 0.3f) groundH[q] = groundH[p] + 0.3f;
                else if (rise < -0.3f) groundH[q] = groundH[p] - 0.3f;
            }
        }
        // leg de dragende banen
        for (int i = 0; i < 128; i++)
        {
            if (!valid[i]) continue;
            // Blocks use the rounded height, while TrainTrack keeps the unrounded, smoothed
            // height.
            int x = points[i][0], z = points[i][1], groundLevel = (int)MathF.Round(groundH[i]);
            TrainTrack.Add(new Vector3(x + 0.5f, groundH[i], z + 0.5f));
            // klinkerbedding
            if (World.InBounds(x, groundLevel - 1, z))
                World.Set(x, groundLevel - 1, z, BlockType.Path);
            // vrije ruimte boven het spoor
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    // k from 0 to 3 clears groundLevel up to groundLevel + 3 across the 3×3 cells,
                    // giving four layers of headroom.
                    for (int k = 0; k <= 3; k++)
                    {
                        if (World.InBounds(x + dx, groundLevel + k, z + dz))
                            World.Set(x + dx, groundLevel + k,
                                      z + dz, BlockType.Air);
                    }
                }
            }
        }
        if (TrainTrack.Count > 0)
        {
            // The cart starts 0.4 above the first point with zero progress.
            TrainCartPos = TrainTrack[0] + new Vector3(0, 0.4f, 0);
            TrainCartYaw = 0;
            TrainCartAlive = true;
            TrainCartProgress = 0;
        }
    }

    /// <summary>
    /// Kinds 0 to 3 have their own entries. Any other integer, including negatives and the 4 used
    /// by ambient boats, takes the default.
    /// </summary>
    public static string BoatKindName(int kind) => kind switch
    {
        0 => "roeibootje",
        1 => "zeilboot",
        2 => "vissersboot",
        3 => "grote veerboot",
        _ => "oceaanzeilboot",
    };

    /// <summary>
    /// The default kind is the largest at 2.1. This scale sets the sample spacing in
    /// HasOpenWaterForAmbientBoat.
    /// </summary>
    public static float BoatKindScale(int kind) => kind switch
    {
        0 => 0.72f,
        1 => 1.0f,
        2 => 1.4f,
        3 => 1.95f,
        _ => 2.1f,
    };

    /// <summary>
    /// Speed rises from kind 0 to 3, while the default of 9.0 lies between kinds 1 and 2.
    /// </summary>
    private static float BoatKindMaxSpeed(int kind) => kind switch
    {
        0 => 6.5f,
        1 => 8.0f,
        2 => 9.5f,
        3 => 11.0f,
        _ => 9.0f,
    };

    /// <summary>
    /// Thrust and turn rate both fall as kinds grow from 0 to 3, and the defaults lie between kinds
    /// 2 and 3.
    /// </summary>
    private static float BoatKindThrust(int kind) => kind switch
    {
        0 => 7.0f,
        1 => 6.0f,
        2 => 5.0f,
        3 => 3.8f,
        _ => 4.5f,
    };

    private static float BoatKindTurn(int kind) => kind switch
    {
        0 => 2.0f,
        1 => 1.4f,
        2 => 1.0f,
        3 => 0.7f,
        _ => 0.82f,
    };

    /// <summary>
    /// Samples a grid of 5 side positions by 3 forward positions, spaced by scale and oriented by
    /// yaw. Any sample outside the world or with ground above 34 rejects the site; otherwise the
    /// check passes to AmbientBoatKnownWaterIsClear. For kind 4, the scale is 2.1, the forward step
    /// is 1.652, and the side offsets are ±1.351 and ±2.702.
    /// </summary>
    private bool HasOpenWaterForAmbientBoat(float x, float z, float yaw, int kind)
    {
        float scale = BoatKindScale(kind);
        float forwardStep = 0.62f * scale + 0.35f;
        float sideStep = 1.12f * scale + 0.35f;
        float forwardX = MathF.Cos(yaw), forwardZ = MathF.Sin(yaw);
        for (int side = -2; side <= 2; side++)
            for (int forward = -1; forward <= 1; forward++)
            {
                float forwardOffset = forwardStep * forward;
                float sideOffset = sideStep * side * 0.5f;
                // Floor sends negative coordinates to the cell below instead of truncating toward
                // zero.
                int cellX = (int)MathF.Floor(x + sideOffset * forwardZ + forwardOffset * forwardX);
                int cellZ = (int)MathF.Floor(z + sideOffset * forwardX - forwardOffset * forwardZ);
                if (!World.InBounds(cellX, 34, cellZ) ||
                    Gen.GroundAt(cellX, cellZ) > 34) return false;
            }
        return AmbientBoatKnownWaterIsClear(
            new Vector3(x, 34.5f, z), yaw, kind);
    }

    /// <summary>
    /// Fills output with boats derived from a 96-block grid, so the same cell always gives the same
    /// boat. Each cell hashes its coordinates, and 65 of 256 low-byte values keep a boat. The boat
    /// sits 14 blocks from the cell centre at an angle taken from the hash. It must lie within
    /// radius, sit on open water, not be boarded, and lie no closer than 12 blocks to the player
    /// boat or any docked boat.
    /// </summary>
    public void CollectAmbientBoats(Vector3 around, float radius,
                                    List<AmbientBoat> output)
    {
        output.Clear();
        if (Gen is null || World is null || radius <= 0f || World.CustomLandscape) return;
        const int cellSize = 96;
        // The 20-block padding widens the cell range; the exact distance test for each boat comes
        // later.
        int minX = (int)MathF.Floor((around.X - radius - 20f) / cellSize);
        int maxX = (int)MathF.Floor((around.X + radius + 20f) / cellSize);
        int minZ = (int)MathF.Floor((around.Z - radius - 20f) / cellSize);
        int maxZ = (int)MathF.Floor((around.Z + radius + 20f) / cellSize);
        float maxDistanceSquared = radius * radius;
        for (int cz = minZ; cz <= maxZ; cz++)
            for (int cx = minX; cx <= maxX; cx++)
            {
                // cx fills the high 32 bits and cz the low 32 as unsigned; for example, cx = 1 and
                // cz = −1 give 0x1FFFFFFFF.
                long key = ((long)cx << 32) ^ (uint)cz;
                if (BoardedAmbientBoatKeys.Contains(key)) continue;
                // unchecked lets the multiplications wrap instead of throwing.
                uint h = unchecked((uint)cx * 73856093u ^ (uint)cz * 19349663u);
                if ((h & 255u) > 64u) continue;
                // Bits 8 to 15 of the hash give an angle; values 0 to 255 map onto 0 to 2π
                // inclusive.
                float angle = (h >> 8 & 255u) / 255f * MathF.PI * 2f;
                float x = cx * cellSize + cellSize / 2f + MathF.Cos(angle) * 14f;
                float z = cz * cellSize + cellSize / 2f + MathF.Sin(angle) * 14f;
                float dx = x - around.X, dz = z - around.Z;
                if (dx * dx + dz * dz > maxDistanceSquared) continue;
                if (!World.InBounds((int)x, 34, (int)z)) continue;
                float yaw = -angle;
                if (!HasOpenWaterForAmbientBoat(x, z, yaw, 4)) continue;
                var boatPos = new Vector3(x, 34.5f, z);
                // 144 is 12 squared.
                bool taken = BoatAlive && Vector3.DistanceSquared(BoatPos, boatPos) < 144f;
                if (!taken)
                    foreach (var boat in DockedBoats)
                        if (Vector3.DistanceSquared(boat.Pos, boatPos) < 144f)
                        { taken = true; break; }
                if (taken) continue;
                output.Add(new AmbientBoat
                {
                    Key = key,
                    Pos = boatPos,
                    Yaw = yaw,
                    Kind = 4
                });
            }
    }

    /// <summary>
    /// Without a viewer or a facing, every candidate passes. Otherwise along is the projection onto
    /// facing in XZ and across is the absolute 2D cross product; Y is ignored. For example, with
    /// facing (0,0,1) and a candidate 5 ahead and 2 to the side, along is 5 and across is 2, which
    /// passes limits of 8 and 3. Anything closer than 2 ahead fails.
    /// </summary>
    private static bool IsInAnimalPlacementView(
        Vector3 candidate, Vector3? visibleFrom, Vector3? facing,
        float maxAhead, float maxSideways)
    {
        if (!visibleFrom.HasValue || !facing.HasValue) return true;
        var toCandidate = candidate - visibleFrom.Value;
        float along = toCandidate.X * facing.Value.X
                      + toCandidate.Z * facing.Value.Z;
        float across = MathF.Abs(toCandidate.X * facing.Value.Z
                                 - toCandidate.Z * facing.Value.X);
        return along >= 2f && along <= maxAhead && across <= maxSideways;
    }

    /// <summary>
    /// Casts rays from an eye 1.74 above the viewer's feet to three heights, at 25, 55 and 85
    /// percent of the model's vertical box range. One clear ray is enough. A model without boxes
    /// uses the range 0 to 1.2.
    /// </summary>
    private bool HasAnimalLineOfSight(Vector3 fromFeet, Vector3 animalFeet,
                                      Model? model)
    {
        Vector3 eye = fromFeet + new Vector3(0, 1.74f, 0);
        bool ClearTo(float targetHeight)
        {
            var point = animalFeet + new Vector3(0, targetHeight, 0);
            var delta = point - eye;
            // Samples fall every quarter block, and the endpoints are skipped. For example, a
            // 6-block ray gives 24 steps and tests 23 interior points, so the cells holding the
            // eye and the target are never checked.
            int steps = Math.Max(1, (int)MathF.Ceiling(delta.Length() * 4));
            for (int i = 1; i < steps; i++)
            {
                var sample = eye + delta * (i / (float)steps);
                int x = (int)MathF.Floor(sample.X);
                int y = (int)MathF.Floor(sample.Y);
                int z = (int)MathF.Floor(sample.Z);
                if (World.IsSolid(x, y, z)) return false;
            }
            return true;
        }
        float minY = 0f, maxY = 1.2f;
        if (model?.Boxes is { Length: > 0 } boxes)
        {
            minY = float.MaxValue; maxY = float.MinValue;
            foreach (var box in boxes)
            {
                minY = MathF.Min(minY, box.Min.Y);
                maxY = MathF.Max(maxY, box.Max.Y);
            }
        }
        float height = maxY - minY;
        return ClearTo(minY + height * 0.25f) || ClearTo(minY + height * 0.55f)
               || ClearTo(minY + height * 0.85f);
    }

    /// <summary>
    /// Scans square rings from 0 to radius around the centre cell and returns the first cell that
    /// fits the model. With a viewer, a first pass caps the height difference at min(1.5,
    /// maxVerticalDifference) and a second pass uses the full limit; without a viewer only the
    /// second pass runs. Each cell must pass the distance from awayFrom, the view wedge, bounds,
    /// the vertical limit, the surface chart, a solid non-water floor, the natural-floor rule if
    /// asked, a body box free of solid blocks and water, and line of sight.
    /// </summary>
    private bool TryFindAnimalFloor(
        Model model, float centerX, float centerZ, int radius,
        out Vector3 position, Vector3? visibleFrom = null, Vector3? facing = null,
        float maxAhead = 8f, float maxSideways = 3f,
        bool naturalFloorOnly = false, float maxVerticalDifference = 5f,
        float? preferredFeetY = null, Vector3? awayFrom = null,
        float minimumDistance = 0f)
    {
        position = default;
        // This default box is used when the model has no boxes.
        float minX = -0.3f, maxX = 0.3f, minY = 0, maxY = 1.8f, minZ = -0.3f, maxZ = 0.3f;
        if (model?.Boxes is { Length: > 0 } boxes)
        {
            minX = minY = minZ = float.MaxValue;
            maxX = maxY = maxZ = float.MinValue;
            foreach (var box in boxes)
            {
                minX = MathF.Min(minX, box.Min.X);
                maxX = MathF.Max(maxX, box.Max.X);
                minY = MathF.Min(minY, box.Min.Y);
                maxY = MathF.Max(maxY, box.Max.Y);
                minZ = MathF.Min(minZ, box.Min.Z);
                maxZ = MathF.Max(maxZ, box.Max.Z);
            }
        }
        int startX = (int)MathF.Floor(centerX), startZ = (int)MathF.Floor(centerZ);
        bool hasSafetyChart = World.TryGetSurfaceChart(
            centerX, centerZ, out var safetyChart);
        // The largest horizontal extent times 1.2 becomes the half-width of a square footprint.
        float horizontalRadius = MathF.Max(MathF.Max(MathF.Abs(minX), MathF.Abs(maxX)),
                                           MathF.Max(MathF.Abs(minZ), MathF.Abs(maxZ))) * 1.2f;
        for (int pass = visibleFrom is null ? 1 : 0; pass < 2; pass++)
        {
            float verticalLimit = pass == 0 ? MathF.Min(1.5f, maxVerticalDifference)
                                            : maxVerticalDifference;
            for (int ring = 0; ring <= radius; ring++)
                for (int dx = -ring; dx <= ring; dx++)
                    for (int dz = -ring; dz <= ring; dz++)
                    {
                        // For ring > 0 only border cells are kept, so ring 0 tests 1 cell, ring 1
                        // tests 8 and ring 2 tests 16.
                        if (ring > 0 && Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
                        int x = startX + dx, z = startZ + dz;
                        if (awayFrom is not null)
                        {
                            float awayX = x + 0.5f - awayFrom.Value.X;
                            float awayZ = z + 0.5f - awayFrom.Value.Z;
                            if (awayX * awayX + awayZ * awayZ
                                < minimumDistance * minimumDistance)
                                continue;
                        }
                        if (!IsInAnimalPlacementView(
                                new Vector3(x + 0.5f, 0, z + 0.5f), visibleFrom, facing,
                                maxAhead, maxSideways)) continue;
                        if (!World.InBounds(x, 3, z)) continue;
                        World.EnsureArea(x, z, x, z);
                        // With preferredFeetY, the support surface is searched near that height
                        // plus 2; otherwise the ground height is used.
                        int f = preferredFeetY is { } preferred
                            ? Entity.SupportSurfaceNear(World, x, z, preferred + 2f)
                            : World.GroundHeight(x, z);
                        if (visibleFrom is not null
                            && MathF.Abs(f - visibleFrom.Value.Y) > verticalLimit) continue;
                        int bx0 = (int)MathF.Floor(x + 0.5f - horizontalRadius);
                        // Subtracting 0.001 keeps an exact boundary from reaching the next cell.
                        // For example, x = 10 with a half-width of 0.36 gives bx0 = bx1 = 10.
                        int bx1 = (int)MathF.Floor(x + 0.5f + horizontalRadius - 0.001f);
                        int by0 = (int)MathF.Floor(f + minY * 1.2f);
                        int by1 = (int)MathF.Floor(f + maxY * 1.2f - 0.001f);
                        int bz0 = (int)MathF.Floor(z + 0.5f - horizontalRadius);
                        int bz1 = (int)MathF.Floor(z + 0.5f + horizontalRadius - 0.001f);
                        // The chart is checked only at the footprint's minimum and maximum
                        // corners.
                        if (hasSafetyChart
                            && (!safetyChart.Contains(bx0, bz0)
                                || !safetyChart.Contains(bx1, bz1)))
                            continue;
                        if (f < 2 || by0 < 0 || by1 >= World.Height
                            || bx0 < 0 || bz0 < 0
                            || bx1 >= World.SizeX || bz1 >= World.SizeZ) continue;
                        var floor = World.Get(x, f - 1, z);
                        if (!BlockRegistry.IsSolid(floor) || floor == BlockType.Water) continue;
                        // A natural floor also needs f ≥ 4 and two solid blocks beneath it.
                        if (naturalFloorOnly && (!IsNaturalAnimalFloor(floor)
                            || f < 4 || !World.IsSolid(x, f - 2, z)
                            || !World.IsSolid(x, f - 3, z))) continue;
                        bool body = true;
                        for (int bx = bx0; bx <= bx1 && body; bx++)
                            for (int by = by0; by <= by1 && body; by++)
                                for (int bz = bz0; bz <= bz1; bz++)
                                {
                                    var block = World.Get(bx, by, bz);
                                    if (BlockRegistry.IsSolid(block) || block == BlockType.Water)
                                    { body = false; break; }
                                }
                        if (!body) continue;
                        var candidate = new Vector3(x + 0.5f, f, z + 0.5f);
                        if (visibleFrom is not null
                            && !HasAnimalLineOfSight(
                                visibleFrom.Value, candidate, model)) continue;
                        position = candidate;
                        return true;
                    }
        }
        return false;
    }

    /// <summary>
    /// Aims on the side opposite the given offset and searches 18 rings ahead of the camera's flat
    /// forward, up to 30 ahead and 15 to the side, on natural floor within 8 in height. On failure
    /// it retries from a second aim point, 5 against the sign of the X offset and 8 along, with 12
    /// rings; a zero X offset gives 0 there.
    /// </summary>
    private bool TryFindHeadlineAnimalFloor(Model model, Vector3 center,
                                            float offsetX, float offsetZ,
                                            out Vector3 position)
    {
        var viewDirection = Camera.FlatForward;
        var opposite = HeadlineAnimalAim(center, -offsetX, -offsetZ);
        if (TryFindAnimalFloor(model, opposite.X, opposite.Z, 18,
                               out position, visibleFrom: center,
                               facing: viewDirection, maxAhead: 30f,
                               maxSideways: 15f, naturalFloorOnly: true,
                               maxVerticalDifference: 8f))
            return true;
        var backup = HeadlineAnimalAim(center,
            -MathF.Sign(offsetX) * 5f, 8f);
        return TryFindAnimalFloor(model, backup.X, backup.Z, 12,
                                  out position, visibleFrom: center,
                                  facing: viewDirection, maxAhead: 30f,
                                  maxSideways: 15f, naturalFloorOnly: true,
                                  maxVerticalDifference: 8f);
    }

    /// <summary>
    /// Acts only on animated, non-stationary, ground-touching actors with a finite Y whose feet
    /// cell is loaded and holds water. The actor's own position serves as the viewer with no
    /// facing, so the view wedge is skipped but line of sight still applies, and both passes use
    /// the 1.05 limit. On success the position, follow target and leash centre all move to the
    /// found floor, and movement stops.
    /// </summary>
    private void RecoverGroundedActorFromWater(Entity? actor)
    {
        if (actor?.Model is null || actor.Stationary || !actor.Model.Animated
            || !actor.ShouldTouchGround || !float.IsFinite(actor.Pos.Y)) return;
        int x = (int)MathF.Floor(actor.Pos.X), z = (int)MathF.Floor(actor.Pos.Z);
        int y = (int)MathF.Floor(actor.Pos.Y);
        // x >> 4 divides by 16 rounding down, so negative coordinates also map to the correct
        // chunk.
        if (!World.InBounds(x, y, z) || World.ChunkAt(x >> 4, z >> 4) is null
            || World.Get(x, y, z) != BlockType.Water) return;
        if (!TryFindAnimalFloor(actor.Model, actor.Pos.X, actor.Pos.Z, 6,
                                out var safe, visibleFrom: actor.Pos,
                                naturalFloorOnly: true,
                                maxVerticalDifference: 1.05f,
                                preferredFeetY: actor.Pos.Y)) return;
        actor.Pos = safe; actor.FollowTarget = safe;
        actor.LeashCenter = safe; actor.Moving = false;
    }
}
