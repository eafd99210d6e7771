/*
 * Runs small ambient events around the player on every simulation tick. More than twenty countdown
 * fields each lose the elapsed seconds dt, and when one reaches zero or below it is reloaded,
 * usually with a random delay, and its event runs. Events either write a block into an empty cell
 * above the ground or emit short-lived particles through Spawn, and each success bumps a public
 * counter; some also post text through RecordAmbientMessage or LastCraft, and two tamed-animal
 * events add a star. All state lives in private fields of the partial Simulation class, so the
 * method must get each tick's dt for the timers to keep real time.
 */
using System;
using System.Numerics;

namespace ValteTor.Core
{
    public sealed partial class Simulation
    {
        // Levendige wereld: kleine, ongevaarlijke gebeurtenissen rond de speler.
        // Elk effect heeft een eigen timer en vult alleen lege lucht boven gras
        // of laat deeltjes los; speler-blokken worden nooit aangeraakt.
        private void UpdateLevendigeWereld(float dt)
        {
            // Editions that use brick parts return before any countdown is reduced, so every
            // ambient timer stays frozen for as long as such an edition is active.
            if (WorldEditions.UsesBrickParts(Edition))
            {
                return;
            }

            // Alleen op de gewone bovenwereld.
            if (World.SpaceBodyAt(Player.Position.X, Player.Position.Z) != SpaceBody.Earth)
            {
                // Leaving early over any body other than Earth also pauses every countdown below;
                // the timers resume from where they stopped once the player is back over Earth.
                return;
            }

            // 1. Spontane zaailing op open gras.
            _spontaneSaplingTimer -= dt;
            // The timer is reloaded before the placement checks, so a failed attempt still waits a
            // whole new interval; most sections below follow the same order.
            if (_spontaneSaplingTimer <= 0f)
            {
                // With a Rnd() of 0.5 the next attempt comes after 80 + 0.5 * 60 = 110 seconds.
                _spontaneSaplingTimer = 80f + Rnd() * 60f;   // ~1.3-2.3 min tussen
                // Each axis gets an offset of (Rnd() - 0.5) * 40; a draw of 0.25 gives -10, and
                // with Rnd() from 0 to 1 the spot lies up to 20 blocks from the player on each
                // axis.
                int sx = (int)(Player.Position.X + (Rnd() - 0.5f) * 40f);
                int sz = (int)(Player.Position.Z + (Rnd() - 0.5f) * 40f);
                int sy = World.GroundHeight(sx, sz);
                // The checks expect the cell at the returned ground height to be air with grass
                // directly below. sy > 0 is tested before sy - 1 is read, and IsOpenNatureSpot is
                // an extra filter applied only to saplings.
                if (World.InBounds(sx, sy, sz) && World.Get(sx, sy, sz) == BlockType.Air && sy > 0 &&
                        World.Get(sx, sy - 1, sz) == BlockType.Grass &&
                        IsOpenNatureSpot(sx, sy, sz))
                {
                    World.Set(sx, sy, sz, BlockType.Sapling);
                    // Besides the block, the position is stored in _saplings with a value of 50
                    // plus up to 30; a Rnd() of 0.5 gives 65.
                    _saplings.Add((new Vector3(sx, sy, sz), 50f + Rnd() * 30f));   // 50-80s
                    SpontaneSaplings++;
                }
            }

            // 2. Bloemenveldje in een 3×3 vlak.
            _flowerPatchTimer -= dt;
            if (_flowerPatchTimer <= 0f)
            {
                _flowerPatchTimer = 110f + Rnd() * 80f;
                int fx = (int)(Player.Position.X + (Rnd() - 0.5f) * 30f);
                int fz = (int)(Player.Position.Z + (Rnd() - 0.5f) * 30f);
                // All nine patch cells use the ground height of the centre column, so on uneven
                // ground only cells at that same height with grass below can get a flower.
                int fy = World.GroundHeight(fx, fz);
                var flowers = new[] { BlockType.FlowerRed, BlockType.FlowerYellow, BlockType.FlowerBlue, BlockType.FlowerPink };
                int placed = 0;
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dzz = -1; dzz <= 1; dzz++)
                    {
                        int px = fx + dx, pz = fz + dzz;
                        // Each eligible cell gets a flower with probability 0.55, so a fully
                        // eligible patch averages about five flowers and can also end up with
                        // none.
                        if (World.InBounds(px, fy, pz) && World.Get(px, fy, pz) == BlockType.Air && fy > 0 &&
                                World.Get(px, fy - 1, pz) == BlockType.Grass && Rnd() < 0.55f)
                        {
                            // The trailing modulo keeps the index inside the four-entry array even
                            // if Rnd() * 4 truncates to 4.
                            World.Set(px, fy, pz, flowers[(int)(Rnd() * flowers.Length) % flowers.Length]);
                            placed++;
                        }
                    }
                }
                // FlowerPatches counts only patches in which at least one flower was actually
                // placed.
                if (placed > 0)
                {
                    FlowerPatches++;
                }
            }

            // 3. Paddenstoel.
            _mushroomPatchTimer -= dt;
            if (_mushroomPatchTimer <= 0f)
            {
                _mushroomPatchTimer = 150f + Rnd() * 90f;
                int mx = (int)(Player.Position.X + (Rnd() - 0.5f) * 30f);
                int mz = (int)(Player.Position.Z + (Rnd() - 0.5f) * 30f);
                int my = World.GroundHeight(mx, mz);
                // Unlike saplings, the mushroom skips IsOpenNatureSpot and needs only air with
                // grass beneath.
                if (World.InBounds(mx, my, mz) && World.Get(mx, my, mz) == BlockType.Air && my > 0 &&
                        World.Get(mx, my - 1, mz) == BlockType.Grass)
                {
                    World.Set(mx, my, mz, BlockType.MushroomRed);
                    MushroomPatches++;
                }
            }

            // 4. Treintje rijdt voorbij.
            _treintjeTimer -= dt;
            if (_treintjeTimer <= 0f)
            {
                _treintjeTimer = 140f + Rnd() * 100f;
                float trainAngle = Rnd() * MathF.PI * 2f;
                var trainDir = new Vector3(MathF.Cos(trainAngle), 0f, MathF.Sin(trainAngle));
                // The train height comes from the ground under the player, not under the start
                // point, so on slopes the particles may float above or sink into the terrain along
                // their path.
                int trainY = World.GroundHeight((int)Player.Position.X, (int)Player.Position.Z) + 1;
                // The train starts 18 blocks behind the player on the random heading, and its
                // velocity of trainDir * 8 carries it toward the player.
                var trainStart = new Vector3(Player.Position.X - trainDir.X * 18f, trainY, Player.Position.Z - trainDir.Z * 18f);
                var wagonColors = new[] { Tile.WoolRed, Tile.WoolYellow, Tile.WoolBlue, Tile.WoolGreen };
                for (int w = 0; w < 4; w++)
                {
                    // Wagons sit 1.4 apart along the heading. Each is a column of six particles in
                    // wagon colour w, from 0.5 to 0.5 + 5 * 0.2 = 1.5 above the start height, plus
                    // one small stone particle low down.
                    var wagonPos = trainStart + trainDir * (w * 1.4f);
                    for (int k = 0; k < 6; k++)
                    {
                        Spawn(wagonPos + new Vector3(0f, 0.5f + k * 0.2f, 0f), trainDir * 8f, 4f, 0.2f, wagonColors[w]);
                    }
                    Spawn(wagonPos + new Vector3(0f, 0.2f, 0f), trainDir * 8f, 4f, 0.12f, Tile.Stone);
                }
                for (int k = 0; k < 6; k++)
                {
                    // The six cloud puffs leave from the first wagon's spot, 1.8 up, rising while
                    // drifting along the heading at half the train's horizontal speed (4 versus
                    // 8).
                    Spawn(trainStart + new Vector3(0f, 1.8f, 0f), new Vector3(trainDir.X * 4f, 1.2f, trainDir.Z * 4f), 3f, 0.25f, Tile.Cloud);
                }
                TreintjeEvents++;
                RecordAmbientMessage("🚂 Treintje! Tuuuut tuuut!");
            }

            // 5. Autootje op de weg.
            _autootjeTimer -= dt;
            if (_autootjeTimer <= 0f)
            {
                _autootjeTimer = 110f + Rnd() * 80f;
                float carAngle = Rnd() * MathF.PI * 2f;
                var carDir = new Vector3(MathF.Cos(carAngle), 0f, MathF.Sin(carAngle));
                int carY = World.GroundHeight((int)Player.Position.X, (int)Player.Position.Z) + 1;
                // The car mirrors the train but starts 14 blocks back and uses speed 9. Its single
                // column runs from 0.4 to 0.4 + 7 * 0.18 = 1.66, with one stone particle under it.
                var carStart = new Vector3(Player.Position.X - carDir.X * 14f, carY, Player.Position.Z - carDir.Z * 14f);
                // A single coin flip picks one colour for the whole car.
                Tile carColor = Rnd() < 0.5f ? Tile.WoolRed : Tile.BrickDarkStone;
                for (int k = 0; k < 8; k++)
                {
                    Spawn(carStart + new Vector3(0f, 0.4f + k * 0.18f, 0f), carDir * 9f, 3.5f, 0.22f, carColor);
                }
                Spawn(carStart + new Vector3(0f, 0.15f, 0f), carDir * 9f, 3.5f, 0.1f, Tile.Stone);
                AutootjeEvents++;
                RecordAmbientMessage("🚗 Autootje toet-toet!");
            }

            // 6. Ballon opgelaten.
            _balloonReleaseTimer -= dt;
            if (_balloonReleaseTimer <= 0f)
            {
                _balloonReleaseTimer = 160f + Rnd() * 80f;
                int bx = (int)(Player.Position.X + (Rnd() - 0.5f) * 20f);
                int bz = (int)(Player.Position.Z + (Rnd() - 0.5f) * 20f);
                // The balloon spawns up to 10 blocks from the player on each axis, one cell above
                // the ground height.
                int by = World.GroundHeight(bx, bz) + 1;
                var balloonColors = new[] { Tile.WoolRed, Tile.WoolYellow, Tile.WoolGreen, Tile.WoolBlue, Tile.WoolPink, Tile.WoolPurple };
                Tile balloon = balloonColors[(int)(Rnd() * balloonColors.Length) % balloonColors.Length];
                Spawn(new Vector3(bx + 0.5f, by + 0.5f, bz + 0.5f), new Vector3(0f, 2.5f, 0f), 7f, 0.45f, balloon);
                // The white particle uses the same upward velocity of 2.5 as the balloon and
                // starts 0.3 lower, so the pair rises together.
                Spawn(new Vector3(bx + 0.5f, by + 0.2f, bz + 0.5f), new Vector3(0f, 2.5f, 0f), 7f, 0.1f, Tile.WoolWhite);
                BalloonReleases++;
                RecordAmbientMessage("🎈 Een ballon stijgt op!");
            }

            // 7. Vogel-kwetteren: witte veertjes rond een vogel in de buurt.
            _vogelPerchTimer -= dt;
            if (_vogelPerchTimer <= 0f)
            {
                _vogelPerchTimer = 50f + Rnd() * 40f;
                // Only the first bird within 30 blocks gets feathers, because the break ends the
                // scan. The timer has already been reloaded, so a search that finds no bird still
                // waits 50 to 90 seconds.
                foreach (var b in Entities)
                {
                    if (b.Model == null || b.Model.Name != "Vogel")
                    {
                        continue;
                    }

                    float dx = b.Pos.X - Player.Position.X, dz = b.Pos.Z - Player.Position.Z;
                    // Distances compare squared horizontal offsets against the squared radius,
                    // which avoids a square root and ignores height differences.
                    if (dx * dx + dz * dz > 30f * 30f)
                    {
                        continue;
                    }
                    for (int k = 0; k < 4; k++)
                    {
                        Spawn(b.Pos + new Vector3((Rnd() - 0.5f) * 0.6f, 0.3f, (Rnd() - 0.5f) * 0.6f),
                            new Vector3(0f, 0.2f, 0f), 1f, 0.1f, Tile.WoolWhite);
                    }
                    VogelPerches++;
                    break;
                }
            }

            // 8. Konijntje springt: zandstofje rond het konijn.
            _konijnHopTimer -= dt;
            if (_konijnHopTimer <= 0f)
            {
                _konijnHopTimer = 40f + Rnd() * 30f;
                foreach (var b in Entities)
                {
                    // The rabbit works the same way with a 25-block radius, throwing six sand
                    // puffs outward on random headings at 1.2 horizontal speed.
                    if (b.Model == null || b.Model.Name != "Konijn") continue;
                    float dx = b.Pos.X - Player.Position.X, dz = b.Pos.Z - Player.Position.Z;
                    if (dx * dx + dz * dz > 25f * 25f) continue;
                    for (int k = 0; k < 6; k++)
                    {
                        float a = Rnd() * MathF.PI * 2f;
                        Spawn(b.Pos + new Vector3(0f, 0.1f, 0f), new Vector3(MathF.Cos(a) * 1.2f, 0.5f + Rnd() * 0.4f, MathF.Sin(a) * 1.2f), 0.6f, 0.10f, Tile.Sand);
                    }
                    KonijnHops++;
                    break;
                }
            }

            // 9. Wolf jankt 's nachts.
            _wolfHowlTimer -= dt;
            // The howl needs both an expired timer and Time.Night() above 0.4. If only the timer
            // has expired, the else branch re-arms it for 30 seconds, so the night check is
            // retried every 30 seconds.
            if (_wolfHowlTimer <= 0f && Time.Night() > 0.4f)
            {
                // When it is night but no wolf is within 35 blocks, the timer still takes the full
                // reload of 70 plus up to 50 seconds.
                _wolfHowlTimer = 70f + Rnd() * 50f;
                foreach (var b in Entities)
                {
                    if (b.Model == null || b.Model.Name != "Wolf")
                    {
                        continue;
                    }

                    float dx = b.Pos.X - Player.Position.X, dz = b.Pos.Z - Player.Position.Z;
                    if (dx * dx + dz * dz > 35f * 35f)
                    {
                        continue;
                    }
                    for (int k = 0; k < 6; k++)
                    {
                        // The six puffs rise from 1.6 above the wolf and alternate between two
                        // tiles by the parity of k.
                        Spawn(b.Pos + new Vector3(0f, 1.6f, 0f), new Vector3(0f, 1.5f + Rnd() * 0.5f, 0f), 1.2f, 0.12f,
                            k % 2 == 0 ? Tile.BrickDarkStone : Tile.StoneBricks);
                    }
                    WolfHowls++;
                    RecordAmbientMessage("🐺 Wolf jankt in de nacht...");
                    break;
                }
            }
            else if (_wolfHowlTimer <= 0f)
            {
                _wolfHowlTimer = 30f;
            }

            // 10. Vos-jacht: oranje plukjes rond een vos.
            _vosHuntTimer -= dt;
            if (_vosHuntTimer <= 0f)
            {
                // The fox hunt follows the bird pattern with five orange tufts and a reload of 90
                // to 150 seconds.
                _vosHuntTimer = 90f + Rnd() * 60f;
                foreach (var b in Entities)
                {
                    if (b.Model == null || b.Model.Name != "Vos")
                    {
                        continue;
                    }

                    float dx = b.Pos.X - Player.Position.X, dz = b.Pos.Z - Player.Position.Z;
                    if (dx * dx + dz * dz > 30f * 30f)
                    {
                        continue;
                    }
                    for (int k = 0; k < 5; k++)
                    {
                        Spawn(b.Pos + new Vector3((Rnd() - 0.5f) * 0.8f, 0.3f, (Rnd() - 0.5f) * 0.8f),
                            new Vector3(0f, 0.2f, 0f), 1.1f, 0.1f, Tile.WoolOrange);
                    }
                    VosHunts++;
                    break;
                }
            }

            // 11. Plassen na regen: korte tijd druppels op de grond.
            if (_puddleLastWeather == ValteTor.Core.Weather.Kind.Rain && Weather.State != ValteTor.Core.Weather.Kind.Rain)
            {
                // Comparing last tick's weather with the current state is true only on the tick
                // when rain stops, and that tick opens a five-second drip window.
                _puddleTimer = 5f;
            }
            // The state is stored after the comparison, which makes the test fire on the change
            // itself; storing it earlier would make the two values always match.
            _puddleLastWeather = Weather.State;
            if (_puddleTimer > 0f)
            {
                _puddleTimer -= dt;
                // Each tick inside the window has a 50 % chance of one drop, so the number of
                // drops depends on how many ticks fall within the five seconds.
                if (Rnd() < 0.5f)
                {
                    float a = Rnd() * MathF.PI * 2f;
                    // Angle and radius give a point up to 16 blocks away. MathF.Floor keeps
                    // negative coordinates in the right cell: -0.3 floors to -1, where a plain
                    // cast would give 0.
                    float r = Rnd() * 16f;
                    int px = (int)MathF.Floor(Player.Position.X + MathF.Cos(a) * r);
                    int pz = (int)MathF.Floor(Player.Position.Z + MathF.Sin(a) * r);
                    int gy = World.GroundHeight(px, pz);
                    Spawn(new Vector3(px + 0.5f, gy + 1.05f, pz + 0.5f),
                        new Vector3((Rnd() - 0.5f) * 0.3f, 0.15f, (Rnd() - 0.5f) * 0.3f), 1.3f, 0.14f, Tile.WoolBlue);
                    PuddleDrops++;
                }
            }

            // 12. Vallende bladeren in de herfst.
            _leavesFallTimer -= dt;
            if (_leavesFallTimer <= 0f)
            {
                // The timer reloads every 6 to 10 seconds in every season, but leaves are only
                // searched for in autumn.
                _leavesFallTimer = 6f + Rnd() * 4f;
                if (Time.SeasonNow == Season.Autumn)
                {
                    var leafColors = new Tile[] { Tile.WoolOrange, Tile.WoolYellow, Tile.WoolRed };
                    for (int k = 0; k < 6; k++)
                    {
                        int x = (int)(Player.Position.X + (Rnd() - 0.5f) * 20f);
                        int z = (int)(Player.Position.Z + (Rnd() - 0.5f) * 20f);
                        // Up to six random cells, 4 to 10 blocks above the player's feet, are
                        // probed. The first leaves block found sheds one leaf and the break ends
                        // the search, so at most one leaf falls per firing.
                        int cy = (int)(Player.Position.Y + 4f + Rnd() * 6f);
                        if (World.InBounds(x, cy, z) && World.Get(x, cy, z) == BlockType.Leaves)
                        {
                            Spawn(new Vector3(x + 0.5f, cy - 0.1f, z + 0.5f),
                                new Vector3((Rnd() - 0.5f) * 0.5f, -0.4f, (Rnd() - 0.5f) * 0.5f), 2.5f, 0.10f,
                                leafColors[(int)(Rnd() * leafColors.Length) % leafColors.Length]);
                            LeavesFalling++;
                            break;
                        }
                    }
                }
            }

            // 13. Sneeuw op gras in de winter.
            _grassSnowTimer -= dt;
            if (_grassSnowTimer <= 0f && Time.SeasonNow == Season.Winter)
            {
                _grassSnowTimer = 20f + Rnd() * 15f;
                int sx = (int)(Player.Position.X + (Rnd() - 0.5f) * 20f);
                int sz = (int)(Player.Position.Z + (Rnd() - 0.5f) * 20f);
                int sy = World.GroundHeight(sx, sz);
                // Snow needs the same air-over-grass cell as the other block placements.
                if (World.InBounds(sx, sy, sz) && World.Get(sx, sy, sz) == BlockType.Air && sy > 0 &&
                        World.Get(sx, sy - 1, sz) == BlockType.Grass)
                {
                    World.Set(sx, sy, sz, BlockType.Snow);
                    GrassSnowDrops++;
                }
            }
            else if (_grassSnowTimer <= 0f)
            {
                // Outside winter an expired timer is re-armed for 12 seconds, so snow can begin
                // within about 12 seconds of winter starting.
                _grassSnowTimer = 12f;
            }

            // 14. Windstoot; de windrichting draait om de tien stoten.
            _windTimer -= dt;
            if (_windTimer <= 0f)
            {
                _windTimer = 3.5f;
                // WindGusts is read before it is incremented, so a new heading is picked on the
                // first gust (count 0) and then on every tenth. With 3.5-second gusts, one heading
                // lasts 35 seconds.
                if (WindGusts % 10 == 0)
                {
                    _windAngle = Rnd() * MathF.PI * 2f;
                }

                var windDir = new Vector3(MathF.Cos(_windAngle), 0f, MathF.Sin(_windAngle));
                for (int k = 0; k < 3; k++)
                {
                    var spawnAng = Rnd() * MathF.PI * 2f;
                    var spawnDist = 4f + Rnd() * 10f;
                    // Three puffs appear 4 to 14 blocks from the player and 1.5 to 5.5 blocks up.
                    // They share windDir, so all drift the same way with a slight lift.
                    var spawnPos = Player.Position + new Vector3(MathF.Cos(spawnAng) * spawnDist, 1.5f + Rnd() * 4f, MathF.Sin(spawnAng) * spawnDist);
                    Spawn(spawnPos, windDir * 1.3f + new Vector3(0f, 0.05f, 0f), 2.2f, 0.10f, Tile.WoolWhite);
                }
                WindGusts++;
            }

            // 15. Zonsopgang-ring rond de speler.
            _sunriseRingTimer -= dt;
            // The ring fires only while Time.Day lies between 0.02 and 0.08. After firing it waits
            // 360 seconds, and outside that window an expired timer is rechecked every 8 seconds.
            if (_sunriseRingTimer <= 0f && Time.Day > 0.02f && Time.Day < 0.08f)
            {
                _sunriseRingTimer = 360f;
                var center = Player.Position + new Vector3(0f, 0.5f, 0f);
                for (int k = 0; k < 20; k++)
                {
                    // Twenty particles sit 18 degrees apart on a radius of 2 around the player and
                    // alternate yellow and orange by index parity.
                    var ang = k / 20f * MathF.PI * 2f;
                    Spawn(center + new Vector3(MathF.Cos(ang) * 2f, 0.2f, MathF.Sin(ang) * 2f), new Vector3(0f, 0.8f, 0f),
                        1.4f, 0.13f, k % 2 == 0 ? Tile.WoolYellow : Tile.WoolOrange);
                }
                SunriseRings++;
                RecordAmbientMessage("🌅 Goedemorgen Telvatec!");
            }
            else if (_sunriseRingTimer <= 0f)
            {
                _sunriseRingTimer = 8f;
            }

            // 16. Pompoen op gras.
            _pumpkinSproutTimer -= dt;
            if (_pumpkinSproutTimer <= 0f)
            {
                _pumpkinSproutTimer = 180f + Rnd() * 120f;
                int px = (int)(Player.Position.X + (Rnd() - 0.5f) * 30f);
                int pz = (int)(Player.Position.Z + (Rnd() - 0.5f) * 30f);
                int py = World.GroundHeight(px, pz);
                // The pumpkin uses the air-over-grass check, with a reload of 180 to 300 seconds.
                if (World.InBounds(px, py, pz) && World.Get(px, py, pz) == BlockType.Air && py > 0 &&
                        World.Get(px, py - 1, pz) == BlockType.Grass)
                {
                    World.Set(px, py, pz, BlockType.Pumpkin);
                    PumpkinSprouts++;
                }
            }

            // 17. Bij bezoekt een bloem: gouden spoor van bij naar bloem.
            _beeFlowerTimer -= dt;
            if (_beeFlowerTimer <= 0f)
            {
                _beeFlowerTimer = 18f + Rnd() * 12f;
                Entity? bee = null;
                foreach (var b in Entities)
                {
                    if (b.Model == null || b.Model.Name != "Bij")
                    {
                        continue;
                    }

                    float dx = b.Pos.X - Player.Position.X, dz = b.Pos.Z - Player.Position.Z;
                    // This test uses >=, so a bee exactly 30 blocks away is passed over, while the
                    // other radius tests use >.
                    if (dx * dx + dz * dz >= 30f * 30f)
                    {
                        continue;
                    }
                    bee = b;
                    break;
                }

                if (bee != null)
                {
                    int bx = (int)bee.Pos.X, bz = (int)bee.Pos.Z;
                    Vector3? target = null;
                    // Up to six random columns within about 8 blocks of the bee are tried, and the
                    // loop stops at the first yellow, red or pink flower at ground height. Blue
                    // flowers never become a target.
                    for (int k = 0; k < 6 && target == null; k++)
                    {
                        int tx = bx + (int)((Rnd() - 0.5f) * 16f), tz = bz + (int)((Rnd() - 0.5f) * 16f);
                        int ty = World.GroundHeight(tx, tz);
                        if (World.InBounds(tx, ty, tz))
                        {
                            var bt = World.Get(tx, ty, tz);
                            if (bt == BlockType.FlowerYellow || bt == BlockType.FlowerRed || bt == BlockType.FlowerPink)
                            {
                                target = new Vector3(tx + 0.5f, ty + 0.5f, tz + 0.5f);
                            }
                        }
                    }

                    if (target != null)
                    {
                        var beePos = bee.Pos + new Vector3(0f, 0.2f, 0f);
                        // The offset to the flower is split into sixths and particles go at steps
                        // 0 to 5. The trail therefore starts at the bee and ends five sixths of
                        // the way along; for a flower 6 blocks away, the dots sit 1 block apart.
                        var dir = (target.Value - beePos) / 6f;
                        for (int k = 0; k < 6; k++)
                        {
                            // Zero velocity keeps the gold dots where they were placed.
                            Spawn(beePos + dir * k, Vector3.Zero, 0.5f, 0.08f, Tile.Gold);
                        }
                        BeeFlowerVisits++;
                    }
                }
            }

            // 18. Wervelwind boven zand.
            _dustDevilTimer -= dt;
            if (_dustDevilTimer <= 0f)
            {
                _dustDevilTimer = 200f + Rnd() * 120f;
                int sxp = (int)(Player.Position.X + (Rnd() - 0.5f) * 26f);
                int szp = (int)(Player.Position.Z + (Rnd() - 0.5f) * 26f);
                int syp = World.GroundHeight(sxp, szp);
                // Only the cell just below the ground height must be sand. There is no air check
                // here, as nothing is written to the world.
                if (World.InBounds(sxp, syp - 1, szp) && World.Get(sxp, syp - 1, szp) == BlockType.Sand)
                {
                    var centerp = new Vector3(sxp + 0.5f, syp, szp + 0.5f);
                    for (int k = 0; k < 30; k++)
                    {
                        // Across 30 particles the angle sweeps three full turns (6π), the height
                        // climbs from 0 to just under 5, and the radius widens from 0.5 to about
                        // 1.47. At k = 15, aa = 3π, rr = 2.5 and the radius is 1.0.
                        float aa = k / 30f * MathF.PI * 6f, rr = k / 30f * 5f;
                        var basep = centerp + new Vector3(MathF.Cos(aa) * (0.5f + rr * 0.2f), rr, MathF.Sin(aa) * (0.5f + rr * 0.2f));
                        // Adding 1.57, about a quarter turn, points each velocity along the
                        // tangent of the spiral, so the sand swirls around the centre.
                        Spawn(basep, new Vector3(MathF.Cos(aa + 1.57f) * 1.5f, 0.4f, MathF.Sin(aa + 1.57f) * 1.5f), 1.8f, 0.10f, Tile.Sand);
                    }
                    DustDevils++;
                    RecordAmbientMessage("🌪️ Een wervelwind in het zand!");
                }
            }

            // 19. Hoog gras op gras.
            _tallGrassSproutTimer -= dt;
            if (_tallGrassSproutTimer <= 0f)
            {
                _tallGrassSproutTimer = 70f + Rnd() * 40f;
                int tx = (int)(Player.Position.X + (Rnd() - 0.5f) * 26f);
                int tz = (int)(Player.Position.Z + (Rnd() - 0.5f) * 26f);
                int ty = World.GroundHeight(tx, tz);
                // Tall grass uses the air-over-grass check, with a reload of 70 to 110 seconds.
                if (World.InBounds(tx, ty, tz) && World.Get(tx, ty, tz) == BlockType.Air && ty > 0 &&
                        World.Get(tx, ty - 1, tz) == BlockType.Grass)
                {
                    World.Set(tx, ty, tz, BlockType.TallGrass);
                    TallGrassSprouts++;
                }
            }

            // 20. Kip-stampede: een rij kippen met een stofspoor.
            _kipStampedeTimer -= dt;
            // While _kipModel is null the timer keeps sinking below zero, so the stampede fires on
            // the first tick after the model is set.
            if (_kipStampedeTimer <= 0f && _kipModel != null)
            {
                _kipStampedeTimer = 220f + Rnd() * 140f;
                var stampedeAngle = Rnd() * MathF.PI * 2f;
                var dir = new Vector3(MathF.Cos(stampedeAngle), 0f, MathF.Sin(stampedeAngle));
                // Eight entities are added to Entities, not particles, starting 22 blocks behind
                // the player and 1.4 apart along the heading with a small sideways jitter.
                var start = Player.Position - dir * 22f;
                for (int k = 0; k < 8; k++)
                {
                    var p = start + dir * (k * 1.4f) + new Vector3((Rnd() - 0.5f) * 0.6f, 0f, (Rnd() - 0.5f) * 0.6f);
                    // Each chicken's third constructor argument is _rng plus a multiple of 31, so
                    // all eight receive different values.
                    Entities.Add(new Entity(p, _kipModel, _rng + k * 31, false));
                }
                // The dust trail covers the first 20 blocks of the path, one sand particle per
                // block.
                for (int k = 0; k < 20; k++)
                {
                    var p = start + dir * (k * 1f);
                    Spawn(p + new Vector3(0f, 0.1f, 0f), new Vector3((Rnd() - 0.5f) * 0.8f, 0.4f, (Rnd() - 0.5f) * 0.8f), 0.6f, 0.1f, Tile.Sand);
                }
                KipStampedes++;
                RecordAmbientMessage("🐔🐔🐔 Kip-stampede! Tok tok tok!");
            }

            // 21. Tamme vos dicht bij de speler brengt een bloem: +1 ster.
            _vosGiftTimer -= dt;
            if (_vosGiftTimer <= 0f)
            {
                // The 8-second reload is a polling interval; it is replaced by 130 to 210 seconds
                // only when a gift is actually given.
                _vosGiftTimer = 8f;
                foreach (var b in Entities)
                {
                    if (b.Model == null || b.Model.Name != "Vos" || !b.Tamed)
                    {
                        continue;
                    }

                    float dx = b.Pos.X - Player.Position.X, dz = b.Pos.Z - Player.Position.Z;
                    // The limit of 25 applies to the squared distance, which gives a 5-block
                    // radius, far closer than the radii of the particle-only events.
                    if (dx * dx + dz * dz > 25f)
                    {
                        continue;
                    }
                    // The break after the reward means several tamed foxes nearby still give only
                    // one star per firing.
                    Stars++;
                    VosGifts++;
                    var giftPos = b.Pos + new Vector3(0f, 0.4f, 0f);
                    Tile gift = Rnd() < 0.5f ? Tile.FlowerRed : Tile.FlowerYellow;
                    for (int k = 0; k < 8; k++)
                    {
                        float a = Rnd() * MathF.PI * 2f;
                        Spawn(giftPos, new Vector3(MathF.Cos(a) * 1f, 1.2f + Rnd() * 0.3f, MathF.Sin(a) * 1f), 0.8f, 0.12f,
                            k % 2 == 0 ? gift : Tile.Leaves);
                    }
                    // The text goes into LastCraft rather than through RecordAmbientMessage.
                    LastCraft = "🦊 De vos brengt een bloem! +1 ⭐";
                    _vosGiftTimer = 130f + Rnd() * 80f;
                    break;
                }
            }

            if (_matchPlaceWindow > 0f)
            {
                // This countdown only runs while _matchPlaceWindow is positive, so it can end
                // slightly below zero.
                _matchPlaceWindow -= dt;
            }

            // 22. Tam schaap dicht bij de speler geeft wol: +1 ster.
            _schaapWoolTimer -= dt;
            if (_schaapWoolTimer <= 0f)
            {
                // The sheep uses the same polling as the fox gift: checks every 8 seconds within 5
                // blocks, one star, then a wait of 150 to 240 seconds.
                _schaapWoolTimer = 8f;
                foreach (var b in Entities)
                {
                    if (b.Model == null || b.Model.Name != "Schaap" || !b.Tamed)
                    {
                        continue;
                    }

                    float dx = b.Pos.X - Player.Position.X, dz = b.Pos.Z - Player.Position.Z;
                    if (dx * dx + dz * dz > 25f)
                    {
                        continue;
                    }
                    Stars++;
                    SchaapWool++;
                    var woolPos = b.Pos + new Vector3(0f, 0.5f, 0f);
                    for (int k = 0; k < 12; k++)
                    {
                        float a = Rnd() * MathF.PI * 2f;
                        Spawn(woolPos, new Vector3(MathF.Cos(a) * 0.9f, 1f + Rnd() * 0.4f, MathF.Sin(a) * 0.9f), 0.9f, 0.13f,
                            k % 2 == 0 ? Tile.StoneBricks : Tile.WoolWhite);
                    }
                    LastCraft = "🐑 Schaap geeft een plukje wol! +1 ⭐";
                    _schaapWoolTimer = 150f + Rnd() * 90f;
                    break;
                }
            }

            // 23. Dansende tamme dieren laten muzieknootjes zien.
            _petMusicTimer -= dt;
            if (_petMusicTimer <= 0f)
            {
                // Every half second, each tamed animal with a positive DanceTimer within 18 blocks
                // emits notes. There is no break, so several dancers all emit on the same firing.
                _petMusicTimer = 0.5f;
                foreach (var b in Entities)
                {
                    if (!b.Tamed || b.DanceTimer <= 0f)
                    {
                        continue;
                    }

                    float dx = b.Pos.X - Player.Position.X, dz = b.Pos.Z - Player.Position.Z;
                    if (dx * dx + dz * dz > 18f * 18f)
                    {
                        continue;
                    }
                    // 2 + (int)(Rnd() * 2) gives 2 or 3 notes for Rnd() below 1. PetMusicNotes
                    // counts single notes, not firings.
                    int notes = 2 + (int)(Rnd() * 2f);
                    for (int k = 0; k < notes; k++)
                    {
                        float a = Rnd() * MathF.PI * 2f;
                        Spawn(b.Pos + new Vector3(MathF.Cos(a) * 0.4f, 1.4f + Rnd() * 0.3f, MathF.Sin(a) * 0.4f),
                            new Vector3((Rnd() - 0.5f) * 0.3f, 0.5f + Rnd() * 0.2f, (Rnd() - 0.5f) * 0.3f), 1.2f, 0.1f,
                            k % 2 == 0 ? Tile.WoolPink : Tile.BrickDarkStone);
                        PetMusicNotes++;
                    }
                }
            }

            // 24. Schildpad laat een spoortje achter in het zand.
            foreach (var b in Entities)
            {
                // This scan runs on every tick, with no timer, over all turtles in Entities.
                if (b.Model == null || b.Model.Name != "Schildpad")
                {
                    continue;
                }

                // The first time a turtle is seen, only its position is recorded and no mark is
                // left.
                if (!_schildpadLastPos.TryGetValue(b, out var last))
                {
                    _schildpadLastPos[b] = b.Pos;
                    continue;
                }
                float dx = b.Pos.X - last.X, dz = b.Pos.Z - last.Z;
                // A mark appears once the turtle is more than 0.9 blocks horizontally from its
                // recorded spot, and that position becomes the new reference. A walking turtle
                // therefore leaves one mark each time it passes 0.9 blocks.
                if (dx * dx + dz * dz > 0.9f * 0.9f)
                {
                    _schildpadLastPos[b] = b.Pos;
                    Spawn(b.Pos + new Vector3(0f, 0.05f, 0f), new Vector3((Rnd() - 0.5f) * 0.2f, 0.05f, (Rnd() - 0.5f) * 0.2f), 1f, 0.08f, Tile.Sand);
                    SchildpadTracks++;
                }
            }
        }
    }
}
