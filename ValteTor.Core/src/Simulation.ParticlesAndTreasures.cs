using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    private void UpdateParticles(float dt)
    {
        // Zero or negative dt returns at once, so no spawning and no particle ageing happen on a
        // paused frame.
        if (dt <= 0) return;
        ScanLanternsForGlow(dt);
        ScanInteractablesForSparkle(dt);

        // Fairy mist drifting around the player while under a ceiling
        // well below the surface.
        PlayerInDarkCave = false;
        // Counts as a dark cave only when the floored height is at least 4 blocks below sea level
        // and something covers the sky.
        if (MathF.Floor(Player.Position.Y) <= World.SeaLevel - 4 && !IsPlayerUnderSky())
        {
            PlayerInDarkCave = true;
            _caveHaloTimer -= dt;
            if (EditionRules.AllowFantasySkyEffects && _caveHaloTimer <= 0)
            {
                _caveHaloTimer = 0.1f;
                for (var k = 0; k < 4; k++)
                {
                    // Four halo points a quarter turn apart, with the starting angle shifted by
                    // the player's X position.
                    var halo = k / 4f * MathF.PI * 2 + (float)Player.Position.X * 0.7f;
                    Spawn(Player.Position + new Vector3(MathF.Cos(halo) * 1.2f, 0.8f + (Rnd() - 0.5f) * 0.4f, MathF.Sin(halo) * 1.2f),
                        new Vector3(0, 0.2f, 0), 0.5f, 0.1f, Tile.Star);
                }
            }
        }

        // Tamed pets sparkle once in a while: a soft star wisp above the head,
        // only when we're not next to them already.
        _petSparkleTimer -= dt;
        if (EditionRules.ShowThoughtBubbles && _petSparkleTimer <= 0)
        {
            _petSparkleTimer = 0.18f;
            for (var e = 0; e < Entities.Count; e++)
            {
                var pet = Entities[e];
                if (!pet.Tamed) continue;
                var at = pet.Pos + new Vector3(0, 1.4f, 0);
                var drift = new Vector3((Rnd() - 0.5f) * 0.6f, 0.6f + Rnd() * 0.4f, (Rnd() - 0.5f) * 0.6f);
                var dxp = pet.Pos.X - Player.Position.X;
                var dzp = pet.Pos.Z - Player.Position.Z;
                // Pets within 14 blocks horizontally are skipped; squared distances are compared
                // to avoid a square root.
                if (dxp * dxp + dzp * dzp < 14f * 14f) continue; // already at their side
                Spawn(at, drift, 0.7f, 0.1f, Tile.Star);
            }
        }

        var outside = World.SpaceBodyAt((float)Player.Position.X, Player.Position.Z) == SpaceBody.Earth &&
                      IsPlayerUnderSky();
        // ---- rain & snow ----
        if (Weather.Strength > 0.05f && outside && EditionRules.ShowSkyParticles)
        {
            var snowing = Weather.State == ValteTor.Core.Weather.Kind.Snow;
            // Particle count per frame scales with strength; at full strength snow spawns 10 and
            // rain 11.
            var per = (int)(Weather.Strength * (snowing ? 10 : 11));
            for (var i = 0; i < per; i++)
            {
                // Drops fall in a soft disc around the player, starting above the ground.
                var ang = Rnd() * MathF.PI * 2;
                // Square root of a uniform value spreads the drops evenly over the disc area
                // instead of bunching them at the centre.
                var rad = 30 * MathF.Sqrt(Rnd());
                var dx = (int)MathF.Floor((float)Player.Position.X + MathF.Cos(ang) * rad);
                var dz = (int)MathF.Floor((float)Player.Position.Z + MathF.Sin(ang) * rad);
                var top = World.GroundHeight(dx, dz);
                // Drops start 12 to 17 blocks above the ground height of their column.
                var startY = top + 12 + (int)(Rnd() * 6);
                var at = new Vector3(dx + 0.5f, startY, dz + 0.5f);
                if (snowing)
                    // Snowflakes: slow, wide-drifting white flecks.
                    Spawn(at, new Vector3((Rnd() - 0.5f) * 1.5f, -2.2f, (Rnd() - 0.5f) * 1.5f),
                        2.6f, 0.13f, Tile.SnowTop);
                else
                    Spawn(at, new Vector3(0, -12f, 0), 1f, 0.11f, Tile.RainDrop);
            }

            // When it rains near a pond or the sea the drops throw little
            // ripple rings on the water.
            if (!snowing && Rnd() < 0.7f)
            {
                var ang = Rnd() * MathF.PI * 2;
                var rad = 2f + Rnd() * 16f; // right at his feet, on the water
                var wx = (int)MathF.Floor((float)Player.Position.X + MathF.Cos(ang) * rad);
                var wz = (int)MathF.Floor((float)Player.Position.Z + MathF.Sin(ang) * rad);
                var surf = World.SeaLevel; // still-water top face
                if (World.InBounds(wx, surf, wz) && World.Get(wx, surf, wz) == BlockType.Water)
                {
                    Spawn(new Vector3(wx + 0.5f, surf + 1.05f, wz + 0.5f),
                        new Vector3((Rnd() - 0.5f) * 0.4f, 0.3f + Rnd() * 0.3f, (Rnd() - 0.5f) * 0.4f),
                        0.45f, 0.1f, Tile.WoolBlue);
                    RainRipples++;
                }
            }
        }

        // ---- mist rising off ponds & sea in winter ----
        if (Time.SeasonNow == Season.Winter && Rnd() < 0.5f)
        {
            var ang = Rnd() * MathF.PI * 2;
            var rad = 2f + Rnd() * 14f;
            var wx = (int)MathF.Floor((float)Player.Position.X + MathF.Cos(ang) * rad);
            var wz = (int)MathF.Floor((float)Player.Position.Z + MathF.Sin(ang) * rad);
            var surf = World.SeaLevel;
            if (World.InBounds(wx, surf, wz) && World.Get(wx, surf, wz) == BlockType.Water)
            {
                Spawn(new Vector3(wx + 0.5f, surf + 1f, wz + 0.5f),
                    new Vector3((Rnd() - 0.5f) * 0.2f, 0.7f + Rnd() * 0.4f, (Rnd() - 0.5f) * 0.2f),
                    1.6f, 0.22f, Tile.Cloud); // cool white mist, drifting up off the ice
                WaterSteamPuffs++;
            }
        }

        // ---- stalactites: while the player is below ground, a drip now and then
        // from a cave ceiling above.
        if (Player.Position.Y < World.SeaLevel - 2 && Rnd() < 0.08f)
        {
            var cx = (int)MathF.Floor((float)Player.Position.X);
            var cz = (int)MathF.Floor((float)Player.Position.Z);
            var bx = cx + (int)((Rnd() - 0.5f) * 8);
            var bz = cz + (int)((Rnd() - 0.5f) * 8);
            var drip = -1;
            var firstY = (int)MathF.Floor((float)Player.Position.Y) + 1;
            // Searches upward at most 8 blocks and never above SeaLevel + 4.
            for (var step = 0; step < 8 && firstY + step < World.SeaLevel + 4; step++)
            {
                var by = firstY + step;
                if (!World.InBounds(bx, by, bz)) break;
                if (World.Get(bx, by, bz) != BlockType.Stone) continue; // a cave ceiling is cave stone
                drip = by;
                break;
            }

            // A drip is only spawned when stone was found above the player.
            if (drip > 0)
            {
                Spawn(new Vector3(bx + 0.5f, drip - 0.05f, bz + 0.5f),
                    new Vector3(0, -0.3f, 0), 1.4f, 0.1f, Tile.WoolBlue);
                CaveDrips++;
            }
        }

        // ---- winter flakes drifting down around the player ----
        if ((EditionRules.ShowSkyParticles && Time.SeasonNow == Season.Winter) && outside &&
            Rnd() < 0.30f)
        {
            var ang = Rnd() * MathF.PI * 2;
            var rad = 7f + 17f * MathF.Sqrt(Rnd());
            var at = new Vector3(Player.Position.X + MathF.Cos(ang) * rad,
                Player.Position.Y + 16 + Rnd() * 4,
                Player.Position.Z + MathF.Sin(ang) * rad);
            Spawn(at, new Vector3((Rnd() - 0.5f) * 0.8f, -1.6f, (Rnd() - 0.5f) * 0.8f),
                3f, 0.11f, Tile.SnowTop);
        }

        // ---- leaves: lazy orange autumn flakes swirling down around the player
        if ((EditionRules.ShowSkyParticles && Time.SeasonNow == Season.Autumn) && outside &&
            Rnd() < 0.25f)
        {
            var ang = Rnd() * MathF.PI * 2;
            var rad = 7f + 17f * MathF.Sqrt(Rnd());
            var at = new Vector3(Player.Position.X + MathF.Cos(ang) * rad,
                Player.Position.Y + 14 + Rnd() * 6,
                Player.Position.Z + MathF.Sin(ang) * rad);
            var autumn = new Tile[] { Tile.WoolOrange, Tile.WoolYellow, Tile.WoolRed, Tile.Chocolate };
            Spawn(at, new Vector3((Rnd() - 0.5f) * 1.6f, -1.4f, (Rnd() - 0.5f) * 1.6f),
                4f, 0.13f, autumn[(int)(Rnd() * autumn.Length) % autumn.Length]);
        }

        // ---- cherry blossom (petals drifting down) when it is Spring ----
        if ((EditionRules.ShowSkyParticles && Time.SeasonNow == Season.Spring) && outside &&
            Rnd() < 0.28f)
        {
            var ang = Rnd() * MathF.PI * 2;
            var rad = 7f + 17f * MathF.Sqrt(Rnd());
            var at = new Vector3(Player.Position.X + MathF.Cos(ang) * rad,
                Player.Position.Y + 14 + Rnd() * 6,
                Player.Position.Z + MathF.Sin(ang) * rad);
            Spawn(at, new Vector3((Rnd() - 0.5f) * 1.4f, -1.2f, (Rnd() - 0.5f) * 1.4f),
                4f, 0.13f, Rnd() < 0.5f ? Tile.FlowerPink : Tile.WoolPink);
        }

        // ---- fairy dust before dawn and at dusk ----
        var night = Time.Day < 0.09f || Time.Day > 0.46f && Time.Day < 0.55f;
        if ((EditionRules.AllowFantasySkyEffects && night) && outside &&
            Rnd() < 0.3f)
        {
            var ang = Rnd() * MathF.PI * 2;
            var rad = 2f + Rnd() * 18f;
            var at = new Vector3((float)(Player.Position.X + MathF.Cos(ang) * rad),
                (float)(Player.Position.Y + 0.4f + Rnd() * 1.2f),
                (float)(Player.Position.Z + MathF.Sin(ang) * rad));
            Spawn(at, new Vector3((Rnd() - 0.5f) * 0.5f, 0.05f, (Rnd() - 0.5f) * 0.5f),
                3.5f, 0.3f,
                Tile.Cloud);
        }

        // ---- summer fireflies drifting over the garden ----
        if (EditionRules.AllowFantasySkyEffects && Time.SeasonNow == Season.Summer && Time.Night() > 0.45f &&
            Rnd() < 0.28f)
        {
            var ang = Rnd() * MathF.PI * 2;
            var rad = 1.5f + Rnd() * 6f;
            var at = Player.Position +
                     new Vector3(MathF.Cos(ang) * rad, 0.4f + Rnd() * 1.6f, MathF.Sin(ang) * rad);
            Spawn(at, new Vector3((Rnd() - 0.5f) * 0.2f, 0.15f + Rnd() * 0.15f, (Rnd() - 0.5f) * 0.2f),
                2.5f, 0.07f, Tile.WoolYellow);
        }

        // ---- warm firefly lights glow up after sunset ----
        if (EditionRules.AllowFantasySkyEffects && Time.Night() > 0.55f &&
            Player.Position.Y >= 30 && Rnd() < 0.22f)
        {
            var ang = Rnd() * MathF.PI * 2;
            var rad = 3f + Rnd() * 14f;
            var at = Player.Position + new Vector3(MathF.Cos(ang) * rad, 8 + Rnd() * 10f,
                MathF.Sin(ang) * rad);
            Spawn(at, Vector3.Zero,
                0.45f + Rnd() * 0.3f, 0.08f, Rnd() < 0.5f ? Tile.WoolYellow : Tile.LampAanTile);
        }

        // ---- puffs of cold breath drift from the player's face in winter
        if (EditionRules.ShowThoughtBubbles && Time.SeasonNow == Season.Winter &&
            Rnd() < 0.18f)
        {
            var faceDir = Camera.FlatForward;
            var head = Player.Position + new Vector3(0, 1.55f, 0) + faceDir * 0.3f;
            Spawn(head, faceDir * 0.8f + new Vector3(0, 0.2f, 0), 0.6f, 0.13f, Tile.Cloud);
        }

        // ---- treasure sparkles: gem ore near the player glints underground
        if (Player.Position.Y < World.SeaLevel - 4 && Rnd() < 0.12f)
        {
            var cx = (int)MathF.Floor((float)Player.Position.X);
            var cy = (int)MathF.Floor((float)Player.Position.Y);
            var cz = (int)MathF.Floor((float)Player.Position.Z);
            var bx = cx + (int)((Rnd() - 0.5f) * 12);
            var by = cy + (int)((Rnd() - 0.5f) * 6);
            var bz = cz + (int)((Rnd() - 0.5f) * 12);
            if (World.InBounds(bx, by, bz))
            {
                var b = World.Get(bx, by, bz);
                // Only the four gem ores glint; any other block gives null and spawns nothing.
                Tile? gem = b == BlockType.Gold ? Tile.Gold
                    : b == BlockType.Diamond ? Tile.Diamond
                    : b == BlockType.Emerald ? Tile.Emerald
                    : b == BlockType.Ruby ? Tile.Ruby
                    : null;
                if (gem != null)
                {
                    var at = new Vector3(bx + 0.5f, by + 0.5f + Rnd() * 0.6f, bz + 0.5f);
                    Spawn(at, new Vector3((Rnd() - 0.5f) * 0.4f, 0.2f, (Rnd() - 0.5f) * 0.4f),
                        1.2f, 0.1f, gem.Value);
                    CaveSparkles++;
                }
            }
        }

        // ---- homing fireflies after sunset / before sunrise ----
        if (night && EditionRules.AllowFantasySkyEffects && Rnd() < 0.45f)
        {
            var ang = Rnd() * MathF.PI * 2;
            var rad = 6f + Rnd() * 22f;
            var at = Player.Position +
                     new Vector3(MathF.Cos(ang) * rad, 14 + Rnd() * 10f, MathF.Sin(ang) * rad);
            Spawn(at, new Vector3((Rnd() - 0.5f) * 0.4f, 0.05f, (Rnd() - 0.5f) * 0.4f),
                4.5f, 0.45f,
                Rnd() < 0.5f ? Tile.Lantern : Tile.FlowerPink);
        }

        // ---- integrate ----
        for (var i = 0; i < Particles.Count;)
        {
            var p = Particles[i];
            p.Pos += p.Vel * dt;
            // Snowflakes sink slowly; everything else falls under normal gravity.
            var lift = p.Tile == Tile.SnowTop
                ? 1.4f: 11f;
            
            // Net downward pull is the base gravity minus the particle's own lift; a lift larger
            // than the base makes the particle rise.
            p.Vel.Y -= (lift - p.Lift) * dt;
            // Horizontal drag of 0.985 per frame regardless of dt, so the amount of slowdown
            // depends on frame rate.
            p.Vel.X *= 0.985f;
            p.Vel.Z *= 0.985f;
            p.Life -= dt;
            if (p.Life <= 0)
            {
                // Swap-remove keeps removal O(1) but changes particle order; the loop does not
                // advance i here, so the particle moved in from the end is integrated on this same
                // pass.
                Particles[i] = Particles[^1];
                Particles.RemoveAt(Particles.Count - 1);
            }
            else
            {
                // The particle is a value copy, so it has to be written back or the position,
                // velocity and life changes are lost.
                Particles[i] = p;
                i++;
            }
        }
    }

    private void BreakBurst(int bx, int by, int bz, BlockType b)
    {
        var def = BlockRegistry.Get(b);
        for (var i = 0; i < 10; i++)
        {
            var o = new Vector3(bx + 0.2f + Rnd() * 0.6f, by + 0.3f + Rnd() * 0.5f,
                bz + 0.2f + Rnd() * 0.6f);
            var d = new Vector3((Rnd() - 0.5f) * 4f, 2f + Rnd() * 3f, (Rnd() - 0.5f) * 4f);
            Spawn(o, d, 0.7f, 0.14f, def.Side);
        }
    }

    public Vector3 TreasureWorldPos(int index)
    {
        // Positions are computed lazily once per index and cached; an index outside Treasures
        // throws.
        _treasurePos ??= new Vector3?[Treasures.Length];
        // ComputeTreasure fills both caches together, so after it returns the entry is always set.
        if (_treasurePos[index] is { } cached) return cached;
        ComputeTreasure(index);
        return _treasurePos[index]!.Value;
    }

    /// <summary>Where a seeker stands to <i>get</i> the treasure (a spot it can be reached
    /// from). <see cref="TreasureWorldPos"/> is the ore / nest / chest block itself
    /// (see <see cref="ComputeTreasure"/>); these differ for buried ore, a bird's
    /// nest that sits in a crown, and a chest dropped onto a water surface.</summary>
    public Vector3 TreasureMarkerPos(int index)
    {
        _treasureMarker ??= new Vector3?[Treasures.Length];
        if (_treasureMarker[index] is { } cached) return cached;
        ComputeTreasure(index);
        return _treasureMarker[index]!.Value;
    }

    private void ComputeTreasure(int index)
    {
        _treasurePos ??= new Vector3?[Treasures.Length];
        _treasureMarker ??= new Vector3?[Treasures.Length];
        var def = Treasures[index];
        // Mixes the world seed and the treasure index into one hash, so each treasure's spot
        // depends only on seed, index and spawn and is the same every time it is computed.
        var hash = (uint)(WorldSeed * (long)2654435761) ^ (uint)((index + 1) * (long)40503);
        // The low 16 bits pick the angle: 0 maps to 0 rad and 65535 maps to a full turn.
        var ang = (hash & 0xffff) / 65535f * MathF.PI * 2;
        // Bits 16-23 pick the distance: 0 gives 70 and 255 gives 70 + 210.
        var dist = 70f + ((hash >> 16) & 0xff) / 255f * 210f; // 70–280 blocks out
        var fx = (float)SpawnPos.X;
        var fz = (float)SpawnPos.Z;
        var x = (int)(fx + MathF.Cos(ang) * dist);
        var z = (int)(fz + MathF.Sin(ang) * dist);

        // Land it in the right environment: walk rings out from the chosen
        // direction until the column's surface matches what the treasure needs
        // (water for the seabed dive, forest for the tree nest, the highest
        // land for the peak).
        var ground = Gen.GroundAt(x, z);
        var found = false;
        var peakY = int.MinValue;
        for (var r = 0; r < 90; r++)
        {
            // Each step turns by the golden angle and moves 6 blocks further out, so 90 steps
            // cover a widening spiral without lining up on one ray.
            var a = ang + r * 2.39996323f; // golden-angle spiral around the seed ring
            var rd = dist + r * 6f;
            var cx = (int)(fx + MathF.Cos(a) * rd);
            var cz = (int)(fz + MathF.Sin(a) * rd);
            var g = Gen.GroundAt(cx, cz);
            // Land must stand at least two blocks above sea level to count as dry for Tree, Peak,
            // Cave and Buried.
            var highEnough = g > World.SeaLevel + 1;
            switch (def.Spot)
            {
                case TreasureSpot.Seabed:
                    if (g <= World.SeaLevel - 2) { x = cx; z = cz; ground = g; found = true; }
                    break;
                case TreasureSpot.Tree:
                    if (highEnough && Gen.ForestDensityAt(cx, cz) > 0.55f) { x = cx; z = cz; ground = g; found = true; }
                    break;
                case TreasureSpot.Peak:
                    // Keep the highest land seen so far within the search radius.
                    if (highEnough && g > peakY) { peakY = g; x = cx; z = cz; ground = g; found = true; }
                    break;
                default: // Cave, Buried need solid land
                    if (highEnough) { x = cx; z = cz; ground = g; found = true; }
                    break;
            }
            // Peak keeps searching all 90 steps to find the highest land; every other spot takes
            // the first match. When nothing matches, the first hashed column is used.
            if (found && def.Spot != TreasureSpot.Peak) break;
        }

        // Tree treasures sit on a real branch of a *grown* oak, not a made-up
        // crown above the canopy column. This needs procedural generation —
        // files-on-disk terrain has no ecology behind it; those worlds take
        // the plain fallback below.
        var branchY = -1;
        // The tree search only runs when PartsTerrainSource is null; otherwise the nest falls back
        // to ground + 6.
        if (def.Spot == TreasureSpot.Tree && World.PartsTerrainSource == null)
        {
            var treeSearchX = x;
            var treeSearchZ = z;
            var near = new List<ChunkGen.TreeHit>();
            // Doubles the search square from 96 to 192 to 384 and stops as soon as a tree with a
            // usable trunk is found.
            for (var half = 96; half <= 384 && branchY < 0; half *= 2)
            {
                Gen.CollectTrees(treeSearchX, treeSearchZ, 0, half, 1, 4096, near);
                // Sorts by squared distance, with X and then Z breaking ties, so the same tree is
                // picked every time even when collection order varies.
                near.Sort((a, b) =>
                {
                    // Widened to long so the squared distance cannot overflow int for far-apart
                    // coordinates.
                    var da = (long)(a.X - treeSearchX) * (a.X - treeSearchX) + (long)(a.Z - treeSearchZ) * (a.Z - treeSearchZ);
                    var db = (long)(b.X - treeSearchX) * (b.X - treeSearchX) + (long)(b.Z - treeSearchZ) * (b.Z - treeSearchZ);
                    var cmp = da.CompareTo(db);
                    return cmp != 0 ? cmp : a.X != b.X ? a.X.CompareTo(b.X) : a.Z.CompareTo(b.Z);
                });
                foreach (var tree in near)
                {
                    if (!World.InBounds(tree.X, tree.BaseY + tree.Height, tree.Z)) continue;
                    // Generates a fresh chunk copy to read the tree's logs without touching the
                    // loaded world.
                    var chunk = new Chunk(tree.X >> 4, tree.Z >> 4, World.Height);
                    Gen.GenerateChunk(chunk);
                    // Local coordinates within a 16-wide chunk; the mask also gives 0..15 for
                    // negative world coordinates, matching the >> 4 chunk index.
                    var lx = tree.X & 15;
                    var lz = tree.Z & 15;
                    // Count the trunk logs: a trunk overwritten by a neighbour's
                    // crown leaves too few logs, and a nest there would float in
                    // mid-air.
                    var logs = 0;
                    const int MinTrunk = 2;
                    for (var y = tree.BaseY + 1; y <= tree.BaseY + tree.Height; y++)
                        if (chunk.GetLocal(lx, y, lz) == BlockType.OakLog) logs++;
                    if (logs < MinTrunk) continue;
                    x = tree.X;
                    z = tree.Z;
                    ground = tree.BaseY + 1;
                    branchY = tree.BaseY + tree.Height;
                    break;
                }
            }
        }

        {
            float y;
            switch (def.Spot)
            {
                case TreasureSpot.Buried:
                    // Two hash bits add 0-3, so the treasure lies 3 to 6 blocks below the ground
                    // height.
                    y = ground - (3 + ((hash >> 24) & 3)); // buried 3-6 blocks under the grass
                    break;
                case TreasureSpot.Tree:
                    y = branchY >= 0 ? branchY + 0.5f : ground + 6f; // nest at the top of the trunk
                    break;
                default: // Cave, Seabed, Peak: the block itself
                    y = ground + 0.5f;
                    break;
            }
            // Keeps the treasure inside the vertical range 2..250 whatever the spot formula gives.
            y = Math.Clamp(y, 2f, 250f);
            _treasurePos[index] = new Vector3(x + 0.5f, y, z + 0.5f);
            // Free-floating chest marker: above the terrain and the water,
            // but tucked close to the treasure so the beam on screen still
            // means "here".
            var markerFloor = Math.Max(ground, World.SeaLevel + 1);
            // Example: a seabed treasure at y 40.5 with SeaLevel 62 gives floor 63 and a marker at
            // 64.4; a tree nest at 80.5 gives 81.7.
            var markerTop = Math.Max(y + 1.2f, markerFloor + 1.4f);
            _treasureMarker[index] = new Vector3(x + 0.5f, markerTop, z + 0.5f);
        }
    }

    /// <summary>Pick up album stickers just by walking near them.</summary>
    private void UpdateTreasures(float dt)
    {
        if (LastTreasureGlow > 0) LastTreasureGlow = MathF.Max(0f, LastTreasureGlow - dt);
        // Checks each active local player from 1 up to at most 4; LocalPlayers below 1 still
        // checks player 1.
        for (var li = 1; li <= Math.Clamp(LocalPlayers, 1, 4); li++)
        {
            if (!IsLocalPlayerActive(li)) continue;
            var p = PlayerByIndex(li).Position;
            // No instant souvenirs right at the spawn point.
            var dxs = p.X - SpawnPos.X;
            var dzs = p.Z - SpawnPos.Z;
            // Compares squared distance from spawn against 25, so the threshold is in
            // squared blocks.
            if (dxs * dxs + dzs * dzs < 25f) continue;
            for (var i = 0; i < Treasures.Length; i++)
            {
                if (TreasuresCollected.Contains(Treasures[i].Id)) continue;
                // Pickup radius is 1.6 blocks in full 3D distance, so an overhead nest or buried
                // ore needs the player to climb or dig to it.
                if (Vector3.DistanceSquared(TreasureWorldPos(i), p) < 1.6f * 1.6f)
                    CollectAlbumTreasure(i);
            }
        }
    }

    public Vector3? NearestUncollectedTreasure()
    {
        var p = Player.Position;
        Vector3? best = null;
        var bestD = float.MaxValue;
        for (var i = 0; i < Treasures.Length; i++)
        {
            if (TreasuresCollected.Contains(Treasures[i].Id)) continue;
            var pos = TreasureWorldPos(i);
            var dx = pos.X - p.X;
            var dz = pos.Z - p.Z;
            // Nearest is by horizontal distance only; height does not count.
            var d = dx * dx + dz * dz;
            // Strict less-than keeps the lowest index on ties.
            if (d < bestD) { bestD = d; best = pos; }
        }
        return best;
    }

    public int NearestUncollectedTreasureIndex()
    {
        var p = Player.Position;
        // Returns -1 when every treasure is collected or there are none.
        var best = -1;
        var bestD = float.MaxValue;
        for (var i = 0; i < Treasures.Length; i++)
        {
            if (TreasuresCollected.Contains(Treasures[i].Id)) continue;
            var pos = TreasureWorldPos(i);
            var dx = pos.X - p.X;
            var dz = pos.Z - p.Z;
            var d = dx * dx + dz * dz;
            if (d < bestD)
            {
                bestD = d;
                best = i;
            }
        }
        return best;
    }

    /// <summary>Plain-language, direction-aware hint for a treasure's spot —
    /// shown in the waypoint message, so players know how to <i>get</i> the
    /// find even when the block sits overhead or underground.</summary>
    public string TreasureGuidance(int index)
    {
        // Out-of-range indices, including the -1 from NearestUncollectedTreasureIndex, give the
        // "all found" text.
        if (index < 0 || index >= Treasures.Length)
            return "Alle schatten gevonden!";
        var pos = TreasureWorldPos(index);
        var dx = pos.X - Player.Position.X;
        var dz = pos.Z - Player.Position.Z;
        var horiz = MathF.Sqrt(dx * dx + dz * dz);
        var dy = pos.Y - Player.Position.Y;
        // Within 4 blocks horizontally the hint switches to up/down guidance; the 1.6 band matches
        // the pickup radius.
        if (horiz <= 4f)
        {
            if (dy < -1.6f)
                return Treasures[index].Spot == TreasureSpot.Seabed
                    ? $"Onder je: duiken, {(int)MathF.Round(-dy)} m omlaag."
                    : Treasures[index].Spot == TreasureSpot.Buried
                        ? $"Onder je: graven, {(int)MathF.Round(-dy)} m omlaag."
                        : $"Onder je: daal {(int)MathF.Round(-dy)} m.";
            if (dy > 1.6f)
                return $"Boven je: kijk omhoog · klim {(int)MathF.Round(dy)} m.";
            return Treasures[index].Spot switch
            {
                TreasureSpot.Buried => "Hier graven: de schat ligt onder de grond.",
                TreasureSpot.Tree => "Hier omhoog: zoek tussen de bladeren.",
                TreasureSpot.Seabed => "Hier duiken: zoek op de zeebodem.",
                TreasureSpot.Peak => "Hier omhoog: zoek op de bergtop.",
                _ => "Hier zoeken: raak het schatkistje aan.",
            };
        }
        return $"Kom dichterbij · {Treasures[index].Hint}";
    }

    /// <summary>Guide from your <see cref="Waypoint"/> HUD to the nearest uncollected treasure.</summary>
    public bool FollowNearestAlbumTreasure()
    {
        var ix = NearestUncollectedTreasureIndex();
        if (ix < 0)
        {
            LastCraft = "Je schattenalbum is al compleet!";
            return false;
        }

        return FollowAlbumTreasure(ix);
    }

    /// <summary>Guide from your <see cref="Waypoint"/> HUD to a specific album treasure.</summary>
    public bool FollowAlbumTreasure(int index)
    {
        if (index < 0 || index >= Treasures.Length)
        {
            LastCraft = "Kies eerst een sticker in je album.";
            return false;
        }

        if (TreasuresCollected.Contains(Treasures[index].Id))
        {
            LastCraft = $"{Treasures[index].Name} heb je al gevonden!";
            return false;
        }

        // Points the waypoint at the treasure block itself rather than the marker, and clears
        // every other follow mode so only the album treasure is tracked.
        Waypoint = TreasureWorldPos(index);
        WaypointFollowVehicle = -1;
        WaypointFollowQuestTarget = false;
        WaypointFollowMiniGameTarget = false;
        WaypointFollowRemoteSlot = -1;
        WaypointFollowAlbumTreasure = true;
        WaypointFollowAlbumTreasureIndex = index;
        // Resets the waypoint arrival and near-announcement state so the new target is announced
        // fresh.
        _waypointArmed = false;
        _waypointNearAnnounced = false;
        LastCraft = $"💎 Volg de roze pijl. {TreasureGuidance(index)}";
        return true;
    }

    private void SparkleBurst(Vector3 at)
    {
        for (var i = 0; i < 18; i++)
        {
            var a = Rnd() * MathF.PI * 2;
            var b = Rnd() * MathF.PI;
            var d = new Vector3(MathF.Cos(a) * 2f, MathF.Sin(b) * 3.5f, MathF.Sin(a) * 2f);
            Spawn(at, d, 0.6f, 0.18f, Tile.Star);
        }
    }

    /// <summary>Tile-colour shards burst out of a transparent block that broke (glass / ice), fanning outward — real mining cue, no snow.</summary>
    /// <returns>Shard count added; zero when <paramref name="removed"/> has no shatter.</returns>
    public int ShatterBurst(BlockType removed, Vector3 c)
    {
        // Only glass and ice shatter; any other block gets an empty pool and spawns nothing.
        Tile[] pool = removed == BlockType.Glass ? GlassShards : removed == BlockType.Ice ? IceShards : System.Array.Empty<Tile>();
        if (pool.Length == 0) return 0;
        var before = Particles.Count;
        for (var i = 0; i < 22; i++)
        {
            var a = Rnd() * MathF.PI * 2;
            var arc = (Rnd() - 0.5f) * 0.5f; // fan high or low
            var s = 4.5f + Rnd() * 3.5f;
            var vel = new Vector3(MathF.Cos(a) * MathF.Cos(arc) * s, MathF.Sin(arc) * s + 0.8f,
                                  MathF.Sin(a) * MathF.Cos(arc) * s);
            Spawn(c, vel, 0.5f + Rnd() * 0.3f, 0.1f, pool[(int)(Rnd() * pool.Length) % pool.Length]);
        }
        // Returns how many particles were actually added, which may be fewer than 22 if Spawn
        // drops some.
        return Particles.Count - before;
    }

    private void LandPuff(Vector3 feet, BlockType ground)
    {
        var def = BlockRegistry.Get(ground);
        for (var i = 0; i < 6; i++)
        {
            var a = Rnd() * MathF.PI * 2;
            var d = new Vector3(MathF.Cos(a) * 1.5f, 0.8f, MathF.Sin(a) * 1.5f);
            Spawn(feet + new Vector3(MathF.Cos(a) * 0.25f, 0.05f, MathF.Sin(a) * 0.25f), d, 0.35f, 0.12f,
                def.Top);
        }
    }

    private void CollectStars()
    {
        var p = Player.Position;
        var x0 = (int)MathF.Floor(p.X - 2);
        var x1 = (int)MathF.Floor(p.X + 2);
        var y0 = (int)MathF.Floor(p.Y - 1);
        // Covers from one block below the feet to about one block above a 1.8 tall body.
        var y1 = (int)MathF.Floor(p.Y + 1.8f + 1);
        var z0 = (int)MathF.Floor(p.Z - 2);
        var z1 = (int)MathF.Floor(p.Z + 2);
        for (var x = x0; x <= x1; x++)
        for (var y = y0; y <= y1; y++)
        for (var z = z0; z <= z1; z++)
            if (World.Get(x, y, z) == BlockType.Star)
            {
                // Clears the block before counting, so each star is counted only once.
                World.Set(x, y, z, BlockType.Air);
                Stars++;
                SparkleBurst(new Vector3(x + 0.5f, y + 0.5f, z + 0.5f));
            }
    }
}
