/*
 * Runs the local side of six mini-games: leaf catching, balloon popping, a hop path, a firefly
 * hunt, a treasure hunt, and the setup and pad flashes of a three-pad Simon game. Each Start
 * method first offers the game to TryStartSharedActivity, then ends any other mini-game, places
 * its targets on floor points near the player, and calls RefuseMiniGamePlacement and returns if a
 * placement fails. Each Update method returns at once when LanClientActive or
 * SharedActivityControlled is set. Otherwise it moves the targets, tests contact in an upright
 * cylinder around the player backed by MiniGameContactVisible, and pays out stars, a note pitch,
 * particles and a final bonus. Positions, velocities and floor or ceiling heights sit in parallel
 * lists that must stay the same length and index order.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// The count is raised to at least 1. Each leaf gets a floor point on a ring of random angle
    /// and radius 0 to 7 around the player, and a spawn height 10 to 18 above the player that is
    /// capped by the ceiling above that point.
    /// </summary>
    public void StartLeafCatch(int count = 10)
    {
        if (TryStartSharedActivity(NetMiniGameKind.Leaf, count)) return;
        EndActiveMiniGames();
        if (count < 1) count = 1;
        // These three lists are indexed together in UpdateLeafCatch, so they are always cleared,
        // filled and trimmed as a set.
        FallingLeaves.Clear(); _leafVel.Clear(); _leafFloor.Clear(); LeafCaught = 0; LeafTotal = count;
        for (int i = 0; i < count; i++)
        {
            float ang = Rnd() * MathF.PI * 2f, r = Rnd() * 7f;
            // A failed floor lookup for any single leaf aborts the whole start, not just that
            // leaf.
            if (!TryMiniGameRingFloor(Player.Position, ang, r, Player.Position.Y, FallingLeaves,
                    out Vector3 floor))
            { RefuseMiniGamePlacement(); return; }
            float spawnY = Player.Position.Y + 10f + Rnd() * 8f;
            // The ceiling is searched from the floor up to the wanted spawn height. The leaf
            // starts at the returned height, which is below spawnY when something blocks the space
            // above.
            float ceiling = MiniGameCeilingAt(floor.X, floor.Z, floor.Y, spawnY);
            FallingLeaves.Add(new Vector3(floor.X, ceiling, floor.Z));
            Vector3 v = new((Rnd() - 0.5f) * 1.2f, -1.6f - Rnd() * 0.8f,
                (Rnd() - 0.5f) * 1.2f);
            // A leaf whose start height was lowered by a ceiling falls at 0.4 per unit of time
            // instead of 1.6 to 2.4, so it takes longer to reach its floor.
            if (ceiling < spawnY) v.Y = -0.4f;
            _leafVel.Add(v);
            _leafFloor.Add(floor.Y);
        }
        LastCraft = $"🍃 Blaadjes-vangen! Vang de vallende blaadjes ({count})!";
        FanfareEvents++;
    }

    private void UpdateLeafCatch(float dt)
    {
        // LeafTotal keeps its value between rounds, so the empty-list check is what marks that no
        // game is running.
        if (LanClientActive || SharedActivityControlled || FallingLeaves.Count == 0) return;
        Vector3 pp = Player.Position;
        // The loop runs backward so RemoveAt on index i never shifts an entry that has not been
        // visited yet.
        for (int i = FallingLeaves.Count - 1; i >= 0; i--)
        {
            Vector3 nf = FallingLeaves[i] + _leafVel[i] * dt;
            Vector3 d = nf - pp;
            // Contact needs the leaf's next position within 2.6 vertically and within a horizontal
            // radius of 2.6, which is compared squared as 6.76 to avoid a square root.
            if (MathF.Abs(d.Y) < 2.6f && d.X * d.X + d.Z * d.Z < 2.6f * 2.6f &&
                MiniGameContactVisible(pp, nf))
            {
                FallingLeaves.RemoveAt(i); _leafVel.RemoveAt(i); _leafFloor.RemoveAt(i);
                // The pitch cycles over eight steps: the 3rd leaf gives 523.25 + 3 * 40 = 643.25,
                // and the 9th wraps to 523.25 + 1 * 40 = 563.25.
                LeafCaught++; Stars++; LastNoteHz = 523.25f + LeafCaught % 8 * 40f; NoteHits++;
                LastCraft = $"🍃 Blaadje {LeafCaught}/{LeafTotal}!";
                for (int k = 0; k < 10; k++)
                {
                    float a = Rnd() * MathF.PI * 2f;
                    Spawn(pp + new Vector3(0f, 1f, 0f),
                        new Vector3(MathF.Cos(a) * 1.5f, 1f + Rnd(), MathF.Sin(a) * 1.5f), 1f, 0.14f, Tile.Leaves);
                }
            }
            else if (nf.Y <= _leafFloor[i])
            { FallingLeaves.RemoveAt(i); _leafVel.RemoveAt(i); _leafFloor.RemoveAt(i); }
            else FallingLeaves[i] = nf;
        }
        // This block runs once per round, on the frame the last leaf is caught or lands, because
        // the next call returns early on an empty list.
        if (FallingLeaves.Count == 0)
        {
            if (LeafCaught > LeafBest) LeafBest = LeafCaught;
            // Success needs at least half the leaves, rounded up by integer division: 10 leaves
            // need 5, and 7 leaves need (7 + 1) / 2 = 4.
            if (LeafCaught >= (LeafTotal + 1) / 2)
            {
                LeafCompletions++; Stars += 5; LastCraft = $"🏆 {LeafCaught}/{LeafTotal} blaadjes gevangen! +5 ⭐ bonus!"; FanfareEvents++;
                CamShake = MathF.Max(CamShake, 0.5f); TriggerFireworks(5);
            }
            else LastCraft = $"🍃 {LeafCaught}/{LeafTotal} gevangen — volgende keer meer!";
            RememberLegacyMiniGameResult("leaf", LastCraft);
            // The caught count is reset only after the best score and the result text have been
            // recorded.
            LeafCaught = 0;
        }
    }

    public bool BalloonPopActive => PopBalloons.Count > 0;

    /// <summary>
    /// Rounds grow by one balloon per completion, from 8 up to a cap of 13 after five completions.
    /// </summary>
    public int NextBalloonSize() => 8 + Math.Min(5, BalloonPopCompletions);

    public void StartBalloonPop(int count = 8)
    {
        if (TryStartSharedActivity(NetMiniGameKind.Balloon, count)) return;
        EndActiveMiniGames();
        if (count < 1) count = 1;
        PopBalloons.Clear(); _balloonVel.Clear(); _balloonCeilings.Clear();
        BalloonsPopped = 0; BalloonPopTotal = count;
        for (int i = 0; i < count; i++)
        {
            // The radius runs from 2 to 8, so balloons never start right on top of the player.
            float ang = Rnd() * MathF.PI * 2f; float r = 2f + Rnd() * 6f;
            if (!TryMiniGameRingFloor(Player.Position, ang, r, Player.Position.Y, PopBalloons,
                    out Vector3 floor))
            { RefuseMiniGamePlacement(); return; }
            // The ceiling is searched up to 13 above the floor. It is both the escape height in
            // UpdateBalloonPop and a cap on the start height.
            float ceiling = MiniGameCeilingAt(floor.X, floor.Z, floor.Y, floor.Y + 13f);
            // The start height is 0.5 to 2 above the floor but is kept 0.2 below the ceiling, so a
            // balloon does not spawn already at its escape height.
            float y = MathF.Min(floor.Y + 0.5f + Rnd() * 1.5f, ceiling - 0.2f);
            PopBalloons.Add(new Vector3(floor.X, y, floor.Z));
            _balloonCeilings.Add(ceiling);
            // Each balloon drifts sideways by up to 0.25 per axis and rises at 0.3 to 0.45 per
            // unit of time.
            _balloonVel.Add(new Vector3((Rnd() - 0.5f) * 0.5f, 0.3f + Rnd() * 0.15f, (Rnd() - 0.5f) * 0.5f));
        }
        LastCraft = $"🎈 Ballonnen-pop! Pop de stijgende ballonnen ({count})!";
        FanfareEvents++;
    }

    private void UpdateBalloonPop(float dt)
    {
        if (LanClientActive || SharedActivityControlled || PopBalloons.Count == 0) return;
        Vector3 pp = Player.Position;
        // The loop runs backward so removals during iteration keep the three parallel lists
        // aligned with i.
        for (int i = PopBalloons.Count - 1; i >= 0; i--)
        {
            Vector3 nf = PopBalloons[i] + _balloonVel[i] * dt;
            Vector3 d = nf - pp;
            if (MathF.Abs(d.Y) < 2.6f && d.X * d.X + d.Z * d.Z < 2.6f * 2.6f &&
                MiniGameContactVisible(pp, nf))
            {
                PopBalloons.RemoveAt(i); _balloonVel.RemoveAt(i); _balloonCeilings.RemoveAt(i);
                BalloonsPopped++; Stars++; LastNoteHz = 523.25f + BalloonsPopped % 8 * 40f; NoteHits++;
                LastCraft = $"🎈 Ballon {BalloonsPopped}/{BalloonPopTotal}!";
                for (int k = 0; k < 10; k++)
                {
                    float a = Rnd() * MathF.PI * 2f;
                    // The modulo keeps the palette index inside the array even if the product
                    // reaches PartyPalette.Length.
                    Spawn(nf, new Vector3(MathF.Cos(a) * 1.6f, 0.6f + Rnd(), MathF.Sin(a) * 1.6f), 0.7f, 0.13f,
                        PartyPalette[(int)(Rnd() * PartyPalette.Length) % PartyPalette.Length]);
                }
            }
            else if (nf.Y >= _balloonCeilings[i])
            { PopBalloons.RemoveAt(i); _balloonVel.RemoveAt(i); _balloonCeilings.RemoveAt(i); }
            else PopBalloons[i] = nf;
        }
        if (PopBalloons.Count == 0)
        {
            if (BalloonsPopped > BalloonPopBest) BalloonPopBest = BalloonsPopped;
            // The threshold is the same as for leaves: 8 balloons need 4 pops, and 9 need 5.
            if (BalloonsPopped >= (BalloonPopTotal + 1) / 2)
            {
                BalloonPopCompletions++; Stars += 5; LastCraft = $"🏆 {BalloonsPopped}/{BalloonPopTotal} ballonnen gepopt! +5 ⭐ bonus!"; FanfareEvents++;
                CamShake = MathF.Max(CamShake, 0.5f); TriggerFireworks(5);
            }
            else LastCraft = $"🎈 {BalloonsPopped}/{BalloonPopTotal} gepopt — volgende keer meer!";
            RememberLegacyMiniGameResult("balloon", LastCraft);
            BalloonsPopped = 0;
        }
    }

    public bool HopPathActive => HopPads.Count > 0;

    /// <summary>
    /// Paths grow by one pad per completion, from 6 up to a cap of 11.
    /// </summary>
    public int NextHopSize() => 6 + Math.Min(5, HopCompletions);

    /// <summary>
    /// Up to eight straight-ahead headings, 45 degrees apart from a random start, are tried. Each
    /// heading builds a gently weaving path, and the path whose largest height step is smallest is
    /// kept.
    /// </summary>
    public void StartHopPath(int count = 6)
    {
        if (TryStartSharedActivity(NetMiniGameKind.Hop, count)) return;
        EndActiveMiniGames();
        if (count < 1) count = 1;
        HopPads.Clear(); HopIndex = 0; HopTotal = count;
        float baseAng = Rnd() * MathF.PI * 2f;
        Vector3 origin = Player.Position;
        List<Vector3> bestPath = new();
        float bestClimb = float.MaxValue;
        List<Vector3> candidate = new();
        for (int dir = 0; dir < 8; dir++)
        {
            float a = baseAng + dir * (MathF.PI / 4f);
            float fwdX = MathF.Cos(a), fwdZ = MathF.Sin(a);
            float sideX = -MathF.Sin(a), sideZ = MathF.Cos(a);
            candidate.Clear();
            float previousY = origin.Y, maxClimb = 0f;
            Vector3 previousPoint = origin;
            for (int i = 0; i < count; i++)
            {
                // Pads step out 2.2 apart from a first distance of 2 and weave sideways by sin(1.1
                // * i) * 2. For example, pad 1 sits 4.2 forward and about 1.78 to the side.
                float dist = 2f + i * 2.2f;
                float side = MathF.Sin(i * 1.1f) * 2f;
                float targetX = origin.X + fwdX * dist + sideX * side;
                float targetZ = origin.Z + fwdZ * dist + sideZ * side;
                // The candidate list is passed in alongside the floor search, and each pad must be
                // reachable by a walkable line from the previous one. A failure marks the heading
                // as unusable.
                if (!TryMiniGameFloorNear(targetX, targetZ, previousY, out Vector3 point,
                        candidate) || !MiniGameWalkableLine(previousPoint, point))
                { maxClimb = float.MaxValue; break; }
                float y = point.Y;
                float climb = MathF.Abs(y - previousY);
                if (climb > maxClimb) maxClimb = climb;
                previousY = y;
                previousPoint = point;
                candidate.Add(point);
            }
            if (maxClimb < bestClimb)
            {
                bestClimb = maxClimb;
                bestPath.Clear();
                bestPath.AddRange(candidate);
            }
            // The search stops at the first kept path whose largest step is 2 or less. Otherwise
            // all eight headings are tried.
            if (bestClimb <= 2f) break;
        }
        // If every heading failed, bestPath is still empty and fails this count check, and the
        // game is refused.
        if (bestPath.Count != count)
        { RefuseMiniGamePlacement(); return; }
        HopPads.AddRange(bestPath);
        LastCraft = $"🦶 Hinkelpad! Stap op de tegels op volgorde (1..{count})!"; FanfareEvents++;
    }

    private void UpdateHopPath(float dt)
    {
        if (LanClientActive || SharedActivityControlled || HopPads.Count == 0) return;
        // Reaching the end of the path clears the pads, which is also what makes HopPathActive
        // false.
        if (HopIndex >= HopTotal) { HopPads.Clear(); return; }
        Vector3 pp = Player.Position;
        // Only the pad at HopIndex is tested, so stepping on a later pad early does nothing and
        // the order is enforced.
        Vector3 target = HopPads[HopIndex];
        float dx = target.X - pp.X, dz = target.Z - pp.Z, dy = target.Y - pp.Y;
        // The contact zone is a horizontal radius of 2 and a vertical band of 3, taller than the
        // other games because pads can sit on uneven ground.
        if (dx * dx + dz * dz < 2f * 2f && MathF.Abs(dy) < 3f &&
            MiniGameContactVisible(pp, target))
        {
            // The pitch rises with each pad: the first pad gives 392 + 44 = 436, and the sixth
            // gives 656.
            HopIndex++; Stars++; LastNoteHz = 392f + HopIndex * 44f; NoteHits++;
            LastCraft = $"🦶 Tegel {HopIndex}/{HopTotal}!";
            for (int k = 0; k < 6; k++)
            {
                float a = Rnd() * MathF.PI * 2f;
                Spawn(target + new Vector3(0f, 0.3f, 0f),
                    new Vector3(MathF.Cos(a) * 1.2f, 0.8f + Rnd(), MathF.Sin(a) * 1.2f), 0.6f, 0.12f, Tile.Star);
            }
            if (HopIndex >= HopTotal)
            {
                // The best score here is the full path length, because this branch runs only when
                // every pad was reached.
                if (HopTotal > HopBest) HopBest = HopTotal;
                HopCompletions++; Stars += 5; LastCraft = $"🏆 Hele hinkelpad gehaald ({HopTotal} tegels)! +5 ⭐ bonus!"; RememberLegacyMiniGameResult("hop", LastCraft); FanfareEvents++; CamShake = MathF.Max(CamShake, 0.5f); TriggerFireworks(5); HopPads.Clear();
            }
        }
    }

    public bool FireflyHuntActive => Fireflies.Count > 0;

    /// <summary>
    /// Swarms grow by one firefly per completion, from 8 up to a cap of 13.
    /// </summary>
    public int NextFireflySize() => 8 + Math.Min(5, FireflyCompletions);

    public void StartFireflyHunt(int count = 8)
    {
        if (TryStartSharedActivity(NetMiniGameKind.Firefly, count)) return;
        EndActiveMiniGames();
        if (count < 1) count = 1;
        Fireflies.Clear(); _fireflyVel.Clear(); FirefliesCaught = 0; FireflyTotal = count;
        // The center sits 1.6 above the player. It stays fixed for the round and bounds the flight
        // box in UpdateFireflyHunt.
        _fireflyCenter = Player.Position + new Vector3(0f, 1.6f, 0f);
        for (int i = 0; i < count; i++)
        {
            float ang = Rnd() * MathF.PI * 2f, r = 1.5f + Rnd() * 4f;
            Vector3 jittered = _fireflyCenter + new Vector3(MathF.Cos(ang) * r,
                (Rnd() - 0.5f) * 3f, MathF.Sin(ang) * r);
            // The same angle and radius used for the jittered point are passed to the floor
            // search, and the floor point's X and Z replace the jittered ones.
            if (!TryMiniGameRingFloor(Player.Position, ang, r, Player.Position.Y, Fireflies,
                    out Vector3 floor))
            { RefuseMiniGamePlacement(); return; }
            // The lowest allowed height is the higher of 3 below the center and 0.4 above the
            // local floor.
            float minY = MathF.Max(_fireflyCenter.Y - 3f, floor.Y + 0.4f);
            float maxY = MiniGameCeilingAt(floor.X, floor.Z, minY, _fireflyCenter.Y + 3f);
            jittered.X = floor.X; jittered.Z = floor.Z;
            // The upper clamp bound is raised to minY when the ceiling search returns a lower
            // value, which keeps Math.Clamp from getting a max below its min.
            jittered.Y = Math.Clamp(jittered.Y, minY, MathF.Max(minY, maxY));
            Fireflies.Add(jittered);
            _fireflyVel.Add(new Vector3((Rnd() - 0.5f) * 2.2f, (Rnd() - 0.5f) * 1.2f, (Rnd() - 0.5f) * 2.2f));
        }
        LastCraft = $"✨ Glimwormpjes-vangen! Vang de gloeiende beestjes ({count})!";
        FanfareEvents++;
    }

    private void UpdateFireflyHunt(float dt)
    {
        if (LanClientActive || SharedActivityControlled || Fireflies.Count == 0) return;
        Vector3 pp = Player.Position;
        for (int i = Fireflies.Count - 1; i >= 0; i--)
        {
            Vector3 nf = Fireflies[i] + _fireflyVel[i] * dt;
            Vector3 vel = _fireflyVel[i];
            // Crossing the box edge 5 from the center on X flips the X velocity. The position
            // itself is not pulled back, so a firefly can sit just past the edge for a frame.
            if (nf.X < _fireflyCenter.X - 5 || nf.X > _fireflyCenter.X + 5) vel.X = -vel.X;
            // The floor is 3 below the center, raised to 0.4 above the terrain found at the
            // firefly's column.
            float floor = _fireflyCenter.Y - 3f;
            int x = (int)MathF.Floor(nf.X), z = (int)MathF.Floor(nf.Z);
            if (TryMiniGameSurfaceAt(x, z, _fireflyCenter.Y - 1.6f, out float terrain))
                floor = MathF.Max(floor, terrain + 0.4f);
            float ceiling = MiniGameCeilingAt(nf.X, nf.Z, floor, _fireflyCenter.Y + 3f);
            // Hitting the floor or the ceiling snaps the height back into range and points the
            // vertical speed away from the surface that was touched.
            if (nf.Y < floor) { nf.Y = floor; vel.Y = MathF.Abs(vel.Y); }
            else if (nf.Y > ceiling) { nf.Y = MathF.Max(floor, ceiling); vel.Y = -MathF.Abs(vel.Y); }
            if (nf.Z < _fireflyCenter.Z - 5 || nf.Z > _fireflyCenter.Z + 5) vel.Z = -vel.Z;
            _fireflyVel[i] = vel;
            Vector3 d = nf - pp;
            if (d.X * d.X + d.Z * d.Z < 2.5f * 2.5f && MathF.Abs(d.Y) < 2.5f &&
                MiniGameContactVisible(pp, nf))
            {
                Fireflies.RemoveAt(i); _fireflyVel.RemoveAt(i);
                // The pitch cycles over six steps: the 4th firefly gives 660 + 4 * 50 = 860, and
                // the 6th wraps to 660.
                FirefliesCaught++; Stars++; LastNoteHz = 660f + FirefliesCaught % 6 * 50f; NoteHits++;
                LastCraft = $"✨ Glimwormpje {FirefliesCaught}/{FireflyTotal}!";
                for (int k = 0; k < 6; k++)
                {
                    float a = Rnd() * MathF.PI * 2f;
                    Spawn(nf, new Vector3(MathF.Cos(a) * 1f, 0.5f + Rnd(), MathF.Sin(a) * 1f), 0.6f, 0.1f, Tile.Star);
                }
            }
            else Fireflies[i] = nf;
        }
        // In this loop fireflies leave the list only by being caught, so an empty list always
        // means a full catch and the bonus is unconditional.
        if (Fireflies.Count == 0)
        {
            if (FirefliesCaught > FireflyBest) FireflyBest = FirefliesCaught;
            FireflyCompletions++; Stars += 5; LastCraft = $"🏆 Alle glimwormpjes gevangen ({FireflyTotal})! +5 ⭐ bonus!"; RememberLegacyMiniGameResult("firefly", LastCraft); FanfareEvents++;
            CamShake = MathF.Max(CamShake, 0.5f); TriggerFireworks(5);
        }
    }

    public void StartTreasureHunt()
    {
        // The treasure hunt takes no size and passes 0 as the count.
        if (TryStartSharedActivity(NetMiniGameKind.Treasure, 0)) return;
        EndActiveMiniGames();
        float tx = Player.Position.X, tz = Player.Position.Z, treasureY = Player.Position.Y;
        bool foundSpot = false;
        for (int attempt = 0; attempt < 16; attempt++)
        {
            float ang = Rnd() * MathF.PI * 2f;
            // The treasure is placed at 18 plus up to 10, with 16 random tries.
            float radius = 18f + Rnd() * 10f;
            float tryX = Player.Position.X + MathF.Cos(ang) * radius;
            float tryZ = Player.Position.Z + MathF.Sin(ang) * radius;
            int x = (int)MathF.Floor(tryX), z = (int)MathF.Floor(tryZ);
            // A random spot must be inside the world, have a surface near the player's height, and
            // be reachable by a walkable line from the player.
            if (World.InBounds(x, 1, z) && TryMiniGameSurfaceAt(x, z,
                    Player.Position.Y, out float y) &&
                MiniGameWalkableLine(Player.Position, new Vector3(tryX, y, tryZ)))
            { treasureY = y; tx = tryX; tz = tryZ; foundSpot = true; break; }
        }
        if (!foundSpot)
        {
            // After 16 failed random tries, the next spot is 20 toward the world's center and
            // clamped inside the world's edges. A player standing exactly at the center points
            // along +X instead.
            Vector2 fallback = new(World.SizeX * 0.5f - Player.Position.X,
                World.SizeZ * 0.5f - Player.Position.Z);
            if (fallback.LengthSquared() < 0.001f) fallback = Vector2.UnitX;
            fallback = Vector2.Normalize(fallback);
            tx = Math.Clamp(Player.Position.X + fallback.X * 20f, 0.5f, World.SizeX - 0.5f);
            tz = Math.Clamp(Player.Position.Z + fallback.Y * 20f, 0.5f, World.SizeZ - 0.5f);
            foundSpot = TryMiniGameSurfaceAt((int)MathF.Floor(tx), (int)MathF.Floor(tz),
                Player.Position.Y, out treasureY) &&
                MiniGameWalkableLine(Player.Position, new Vector3(tx, treasureY, tz));
            // If that spot also fails, 32 headings 11.25 degrees apart are tested at radius 20,
            // and the first one that works is kept.
            for (int attempt = 0; !foundSpot && attempt < 32; attempt++)
            {
                float angle = attempt * MathF.PI * 2f / 32f;
                tx = Player.Position.X + MathF.Cos(angle) * 20f;
                tz = Player.Position.Z + MathF.Sin(angle) * 20f;
                foundSpot = TryMiniGameSurfaceAt((int)MathF.Floor(tx), (int)MathF.Floor(tz),
                    Player.Position.Y, out treasureY) &&
                    MiniGameWalkableLine(Player.Position, new Vector3(tx, treasureY, tz));
            }
        }
        if (!foundSpot) { RefuseMiniGamePlacement(); return; }
        // The treasure sits one unit above the surface height that was found.
        TreasureHuntPos = new Vector3(tx, treasureY + 1f, tz);
        TreasureHuntActive = true;
        // The 1e9 sentinel makes the first hint tick only record the distance, because hints need
        // a previous distance below 1e8.
        _treasurePrevDist = 1e9f;
        _treasureSparkleCd = 0f;
        _treasureTipCd = 0f;
        // The hunt expires after 240 units of the dt passed to UpdateTreasureHunt.
        _treasureTimeout = 240f;
        TreasureHuntProximity = "";
        LastCraft = "🗺️ Schatzoektocht! Volg 'warmer/kouder' en vind de verstopte schat!";
        FanfareEvents++;
    }

    private void UpdateTreasureHunt(float dt)
    {
        if (LanClientActive || SharedActivityControlled || !TreasureHuntActive) return;
        _treasureTimeout -= dt;
        Vector3 d = TreasureHuntPos - Player.Position;
        float dist = d.Length();
        // The distance bands are above 24, above 15, above 8, above 4, and 4 or closer. A distance
        // of 10, for example, reads as the lukewarm band.
        TreasureHuntProximity = dist > 24f ? "🧊 ijskoud" : dist > 15f ? "❄️ koud" : dist > 8f ? "🌤️ lauw" :
            dist > 4f ? "🔥 warm" : "🔥🔥 heet!";
        _treasureSparkleCd -= dt;
        // Within 14 the treasure sparkles: every 0.35 with 2 particles, and every 0.12 with 5
        // particles once closer than 5.
        if (dist < 14f && _treasureSparkleCd <= 0f)
        {
            _treasureSparkleCd = dist < 5f ? 0.12f : 0.35f;
            int n = dist < 5f ? 5 : 2;
            for (int i = 0; i < n; i++)
            {
                float a = Rnd() * MathF.PI * 2f;
                Spawn(TreasureHuntPos + new Vector3(0f, 0.4f, 0f),
                    new Vector3(MathF.Cos(a) * 0.6f, 1f + Rnd() * 1.2f, MathF.Sin(a) * 0.6f), 0.8f, 0.1f, Tile.Gold);
            }
        }
        _treasureTipCd -= dt;
        // Every 0.6 the distance is compared with the last sample. A change within plus or minus
        // 0.15 gives no hint, so standing still stays quiet.
        if (_treasureTipCd <= 0f)
        {
            if (_treasurePrevDist < 1e8f)
            {
                float delta = _treasurePrevDist - dist;
                // The warmer pitch climbs as the player closes in: at distance 10 it is 440 + 18 *
                // 16 = 728, and at 28 or more it stays 440.
                if (delta > 0.15f) { LastCraft = "🔥 Warmer! (" + TreasureHuntProximity + ")"; TreasureWarmerTips++; LastNoteHz = 440f + MathF.Max(0f, 28f - dist) * 16f; NoteHits++; }
                else if (delta < -0.15f) { LastCraft = "❄️ Kouder... (" + TreasureHuntProximity + ")"; LastNoteHz = 294f; NoteHits++; }
            }
            _treasureTipCd = 0.6f;
            _treasurePrevDist = dist;
        }
        // Finding the treasure is checked before the timeout, so a find on the last frame still
        // counts.
        if (dist < 2.5f && MiniGameContactVisible(Player.Position, TreasureHuntPos))
        {
            TreasureHuntActive = false; TreasureHuntFinds++; Stars += 6;
            ShowTreasureFound("🏆 Schatzoektocht", 6, false);
            RememberLegacyMiniGameResult("treasure", LastCraft);
            LastNoteHz = 784f; NoteHits++; FanfareEvents++;
            CamShake = MathF.Max(CamShake, 0.5f); TriggerFireworks(5);
            for (int i = 0; i < 40; i++)
            {
                float a = Rnd() * MathF.PI * 2f, el = Rnd() * MathF.PI;
                // Angle a and elevation el give a direction on a sphere, so the 40 gold particles
                // burst outward in all directions at speed 3.
                Spawn(TreasureHuntPos + new Vector3(0f, 0.6f, 0f),
                    new Vector3(MathF.Sin(el) * MathF.Cos(a) * 3f, MathF.Cos(el) * 3f, MathF.Sin(el) * MathF.Sin(a) * 3f),
                    1.6f, 0.16f, Tile.Gold);
            }
        }
        else if (_treasureTimeout <= 0f)
        {
            TreasureHuntActive = false;
            LastCraft = "🗺️ De schatkaart vervaagde… probeer 'm straks gerust opnieuw!";
            RememberLegacyMiniGameResult("treasure", LastCraft);
        }
    }

    /// <summary>
    /// The area target is the average of the three pads, pushed 2 units to one side. Without a
    /// PartWorld and outside a shared activity the push is along +Z. Otherwise it is along the
    /// horizontal perpendicular to the pad-0-to-pad-2 line, with +Z used if that line has no
    /// horizontal length.
    /// </summary>
    private Vector3 SimonAreaTarget
    {
        get {
            Vector3 center = (_simonPad[0] + _simonPad[1] + _simonPad[2]) / 3f;
            if (World.PartWorld == null && !SharedActivityActive)
                return center + Vector3.UnitZ * 2f;
            Vector3 line = _simonPad[2] - _simonPad[0];
            Vector3 across = new(-line.Z, 0f, line.X);
            across = across.LengthSquared() > 0.001f ? Vector3.Normalize(across) : Vector3.UnitZ;
            return center - across * 2f;
        }
    }

    /// <summary>
    /// While voxel pads stand in the world, this reports the block that was replaced at a pad cell
    /// or the cell just above it. Everywhere else it reports Air and false.
    /// </summary>
    internal bool TryGetOriginalSimonBlock(int x, int y, int z, out BlockType original)
    {
        if (SimonActive && _simonVoxelPadsPlaced)
        {
            for (int i = 0; i < 3; i++)
            {
                if (x != _simonPadX[i] || z != _simonPadZ[i]) continue;
                if (y == _simonPadY[i]) { original = _simonOrig[i]; return true; }
                if (y == _simonPadY[i] + 1) { original = _simonOrigUp[i]; return true; }
            }
        }
        original = BlockType.Air;
        return false;
    }

    /// <summary>
    /// Sequences start at 3 notes and grow by one per round won, up to 6.
    /// </summary>
    public int NextSimonSize() => 3 + Math.Min(3, SimonRoundsWon);

    public Vector3 SimonPad(int i) => _simonPad[i];

    public void StartSimon(int len = 3)
    {
        if (TryStartSharedActivity(NetMiniGameKind.Simon, len)) return;
        EndActiveMiniGames();
        // The length is raised to at least 2, and the sequence builder below also avoids repeating
        // a pad twice in a row.
        if (len < 2) len = 2;
        int px = (int)MathF.Floor(Player.Position.X), py = (int)MathF.Floor(Player.Position.Y), pz = (int)MathF.Floor(Player.Position.Z);
        bool realGround = World.PartWorld != null;
        Vector3 forward = new(MathF.Sin(Camera.Yaw), 0f, MathF.Cos(Camera.Yaw));
        List<Vector3> preparedPads = new(3);
        // With a PartWorld the pads are positions chosen by TryWalkableSimonPads along the
        // camera's heading, and no blocks are written.
        if (realGround)
        {
            if (!TryWalkableSimonPads(forward, preparedPads))
            {
                RefuseMiniGamePlacement();
                return;
            }
        }
        else
        {
            for (int i = 0; i < 3; i++)
            {
                // Without a PartWorld the pads start at 2-block spacing on X around the player and
                // 3 blocks back on Z, and are then snapped to a nearby floor.
                int px2 = px + (i - 1) * 2;
                int pz2 = pz - 3, py2 = py - 1;
                Vector3 approach = new(px2 + 0.5f, Player.Position.Y, pz2 + 0.5f);
                if (!TryMiniGameFloorNear(approach.X, approach.Z, Player.Position.Y,
                        out Vector3 floor, preparedPads))
                {
                    RefuseMiniGamePlacement();
                    return;
                }
                px2 = (int)MathF.Floor(floor.X);
                pz2 = (int)MathF.Floor(floor.Z);
                // The block under the pad is clamped to heights 1 through World.Height - 3, which
                // keeps the pad and the air cell above it inside the world.
                py2 = Math.Clamp((int)MathF.Floor(floor.Y) - 1, 1, World.Height - 3);
                preparedPads.Add(new Vector3(px2 + 0.5f, py2 + 1f, pz2 + 0.5f));
            }
        }
        for (int i = 0; i < 3; i++)
        {
            if (realGround) _simonPad[i] = preparedPads[i];
            else
            {
                int x = (int)MathF.Floor(preparedPads[i].X);
                int z = (int)MathF.Floor(preparedPads[i].Z);
                // The prepared Y is one above the pad block, so subtracting 1 gives back the block
                // layer that was clamped earlier.
                int y = (int)preparedPads[i].Y - 1;
                _simonPadX[i] = x; _simonPadY[i] = y; _simonPadZ[i] = z;
                _simonPad[i] = new Vector3(x + .5f, y + 1, z + .5f);
                // The pad cell and the cell above are saved before they are overwritten, so
                // RestoreSimonPads and TryGetOriginalSimonBlock can report what was there.
                _simonOrig[i] = World.Get(x, y, z);
                _simonOrigUp[i] = World.Get(x, y + 1, z);
                World.Set(x, y, z, _simonPadType[i]);
                World.Set(x, y + 1, z, BlockType.Air);
            }
        }
        // This flag is set only when blocks were written, and both restore and original-block
        // lookups check it first.
        _simonVoxelPadsPlaced = !realGround;
        SimonSeq.Clear();
        int previous = -1;
        for (int i = 0; i < len; i++)
        {
            int next = (int)(Rnd() * 3) % 3;
            // A rolled repeat is moved to the next pad: with a previous pad of 2, a roll of 2
            // becomes 0.
            if (next == previous) next = (next + 1) % 3;
            SimonSeq.Add(next);
            previous = next;
        }
        SimonActive = true; SimonInInput = false;
        SharedSimonFlashPad = -1; SharedSimonFlashTimer = 0f;
        // Playback waits 0.7 before the first flash, and the whole round has an overall limit of
        // 90.
        _simonInputIdx = 0; _simonPlayIdx = 0; _simonTimer = 0.7f; _simonOverall = 90f; _simonOnPad = -1;
        LastCraft = "🎵 Doe-me-na! Kijk & luister naar het deuntje, stap het dan na op de 3 tegels!";
        FanfareEvents++;
    }

    private void RestoreSimonPads()
    {
        // The flag is cleared before the writes, so a second call does nothing and cannot write
        // the saved blocks twice.
        if (!_simonVoxelPadsPlaced) return;
        _simonVoxelPadsPlaced = false;
        for (int i = 0; i < 3; i++)
        {
            World.Set(_simonPadX[i], _simonPadY[i], _simonPadZ[i], _simonOrig[i]);
            World.Set(_simonPadX[i], _simonPadY[i] + 1, _simonPadZ[i], _simonOrigUp[i]);
        }
    }

    private void SimonFlash(int padIdx, bool big)
    {
        // Only a non-client records the flash for sharing. The serial stops at int.MaxValue
        // instead of overflowing to a negative value.
        if (!LanClientActive)
        {
            SharedSimonFlashPad = padIdx; SharedSimonFlashTimer = 0.5f;
            if (SharedSimonFlashSerial < int.MaxValue) SharedSimonFlashSerial++;
        }
        // The colour hint is shown only during playback, not while the player is repeating the
        // tune.
        if (!SimonInInput)
        {
            string colourHint = padIdx switch
            {
                0 => "🎵 Kijk: oranje muzieksteen · 1 stip",
                1 => "🎵 Kijk: groene muzieksteen · 2 stippen",
                _ => "🎵 Kijk: blauwe muzieksteen · 3 stippen"
            };
            LastCraft = colourHint;
        }
        LastNoteHz = _simonHz[padIdx]; NoteHits++;
        // A big flash spawns 10 star particles instead of 5.
        int n = big ? 10 : 5;
        for (int i = 0; i < n; i++)
        {
            float a = Rnd() * MathF.PI * 2f;
            Spawn(_simonPad[padIdx] + new Vector3(0f, 0.3f, 0f),
                new Vector3(MathF.Cos(a) * 0.6f, 1.2f + Rnd() * 0.8f, MathF.Sin(a) * 0.6f), 0.7f, 0.12f, Tile.Star);
        }
    }
}
