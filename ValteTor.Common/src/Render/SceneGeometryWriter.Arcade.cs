/*
 * Writes the block geometry for the arcade minigames: the fixed arena layout for each game kind,
 * the per-frame moving pieces of a running round, the start stations with their approach paths,
 * and a player figure that can be rolled through a flip. Most emitters open an ArcadePlacement
 * scope for their origin and yaw and then place every box as origin plus a local offset, so all
 * boxes in one call share that scope until the method returns. During a round, EmitArcadeDynamic
 * calls the optional ArcadePartGroup callback with a group name before each set of boxes. The
 * flipped figure is drawn upright first, and then only the vertices, boxes and instance poses
 * added during that pass are transformed.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

public sealed partial class SceneGeometryWriter
{
    /// <summary>
    /// Builds the static arena for one game kind; any kind other than LaneRunner or KartTimeTrial
    /// emits nothing inside the placement scope.
    /// </summary>
    public void EmitArcadeArena(ArcadeGameKind kind, Vector3 origin, float arenaYaw = 0f)
    {
        using var _ = new ArcadePlacement(this, origin, arenaYaw);
        if (kind == ArcadeGameKind.LaneRunner)
        {
            // The slab is centred at z 43 and is 116 deep, so it spans z -15 to 101. Its top sits
            // at y 0, and it covers the -7 to 99 window in which EmitArcadeDynamic draws
            // obstacles.
            ArcadeBox(origin + new Vector3(0, -.3f, 43), new Vector3(12, .6f, 116), Tile.BrickEarthBlue, 0, 0);
            // Draws one strip for each of the three lanes (-1, 0, 1), centred RunnerLaneWidth
            // apart and rising just above the slab top.
            for (int lane = -1; lane <= 1; lane++)
                ArcadeBox(origin + new Vector3(lane * ArcadeRound.RunnerLaneWidth, -.032f, 43), new Vector3(3, .08f, 116), Tile.BrickModel00, 0, 0);
            for (int i = 0; i < ArcadeVenuePlan.RunnerRails.Count; i++)
            {
                var rail = ArcadeVenuePlan.RunnerRails[i];
                ArcadeBox(origin + rail.Position, rail.Size, i % 2 == 0 ? Tile.BrickTeal : Tile.BrickModel14, rail.Yaw, 0);
            }
            // The start pad is centred at z -9 and is 10 deep, so it spans z -14 to -4 behind the
            // gate line.
            ArcadeBox(origin + new Vector3(0, -.012f, -9), new Vector3(10, .04f, 10), Tile.Stone, 0, 0);
            ArcadeBox(origin + new Vector3(0, .04f, 0), new Vector3(10, .08f, .45f), Tile.BrickTeal, 0, 0);
            ArcadeGate(origin + new Vector3(0, 0, -2), 10, 0, false);
            // Builds a small pyramid of six blocks: row r holds r+1 blocks centred on lane r-1.
            // For example, row 2 puts blocks at offsets -0.35, 0 and 0.35 around lane 1.
            for (int row = 0; row < 3; row++)
                for (int i = 0; i <= row; i++)
                    ArcadeBox(origin + new Vector3((row - 1) * ArcadeRound.RunnerLaneWidth + (i - row * .5f) * .35f, .055f, -1), new Vector3(.22f, .06f, .4f), Tile.BrickModel14, 0, 0);
            // Adds four benches, at x ±5.4 and z 7 and 23. Each is a plank base with a dark stone
            // block on top.
            for (int side = -1; side <= 1; side += 2)
                for (int z = 7; z <= 23; z += 16)
                {
                    ArcadeBox(origin + new Vector3(side * 5.4f, .12f, z), new Vector3(.7f, .24f, 2.1f), Tile.Planks, 0, 0);
                    ArcadeBox(origin + new Vector3(side * 5.4f, .36f, z), new Vector3(.6f, .4f, 2), Tile.BrickDarkStone, 0, 0);
                }
        }
        else if (kind == ArcadeGameKind.KartTimeTrial)
        {
            ArcadeBox(origin + new Vector3(0, -.35f, 0), new Vector3(44, .7f, 30), Tile.BrickDarkStone, 0, 0);
            // Lays one road box for each consecutive pair among the first eight course points, and
            // the modulo closes the loop from point 7 back to point 0. Atan2(X, Z) turns local Z
            // along the segment, and the extra unit of length makes neighbours overlap by half a
            // unit at each end. For example, (0,0,0) to (0,0,10) gives yaw 0 and length 11.
            for (int i = 0; i < 8; i++)
            {
                var from = ArcadeRound.Course[i];
                var to = ArcadeRound.Course[(i + 1) % 8];
                var span = to - from;
                float segmentYaw = MathF.Atan2(span.X, span.Z);
                ArcadeBox(origin + (from + to) * .5f + new Vector3(0, -.017f, 0), new Vector3(ArcadeRound.KartRoadWidth, .05f, span.Length() + 1), Tile.BrickModel00, segmentYaw, 0);
            }
            for (int i = 0; i < ArcadeRound.KartBarriers.Count; i++)
            {
                var barrier = ArcadeRound.KartBarriers[i];
                ArcadeBox(origin + barrier.Position, barrier.Size, i % 2 == 0 ? Tile.BrickMediumAzure : Tile.BrickTeal, barrier.Yaw, 0);
            }
            foreach (var obstacle in ArcadeRound.KartObstacles)
            {
                // The band is centred 30% of the obstacle's height above its centre and is 0.01
                // wider in X and Z, so its faces sit just outside the body's faces.
                ArcadeBox(origin + obstacle.Position, obstacle.Size, Tile.BrickDarkRed, obstacle.Yaw, 0);
                ArcadeBox(origin + obstacle.Position + Vector3.UnitY * (obstacle.Size.Y * .3f),
                    new Vector3(obstacle.Size.X + .01f, .14f, obstacle.Size.Z + .01f), Tile.BrickTeal, obstacle.Yaw, 0);
            }
            // The start stripe and the start gate both take their yaw from the first course
            // segment, so they lie square to the direction of travel.
            var start = ArcadeRound.Course[1] - ArcadeRound.Course[0];
            float startYaw = MathF.Atan2(start.X, start.Z);
            ArcadeBox(origin + ArcadeRound.Course[0] + Vector3.UnitY * .045f, new Vector3(7, .08f, .8f), Tile.BrickTeal, startYaw, 0);
            ArcadeGate(origin + ArcadeRound.Course[0], ArcadeRound.KartRoadWidth, startYaw, true);
            // This is a three-step podium at x -1.25, 0 and 1.25. All three steps stand on y 0;
            // the centre one tops out at 0.76 and the side ones at 0.4.
            for (int i = -1; i <= 1; i++)
                ArcadeBox(origin + new Vector3(i * 1.25f, .2f + (i == 0 ? .18f : 0), 0), new Vector3(1.15f, i == 0 ? .76f : .4f, 1.6f),
                    i == 0 ? Tile.BrickModel14 : Tile.BrickEarthBlue, 0, 0);
            // Mirrors, on each side, a bench at x ±7 and a 3.6-tall pole at x ±4 whose board sits
            // near the top. The board's +0.45 offset is in +X on both sides.
            for (int side = -1; side <= 1; side += 2)
            {
                ArcadeBox(origin + new Vector3(side * 7, .45f, 0), new Vector3(.8f, .2f, 3), Tile.Planks, 0, 0);
                ArcadeBox(origin + new Vector3(side * 7, .22f, 0), new Vector3(.4f, .44f, 2), Tile.BrickModel00, 0, 0);
                ArcadeBox(origin + new Vector3(side * 4, 1.8f, 0), new Vector3(.12f, 3.6f, .12f), Tile.BrickTeal, 0, 0);
                ArcadeBox(origin + new Vector3(side * 4 + .45f, 3.3f, 0), new Vector3(.9f, .5f, .06f), Tile.BrickModel14, 0, 0);
            }
        }
    }

    /// <summary>
    /// Draws the moving parts of the current round each frame and returns without output when there
    /// is no round. The arena yaw comes from the simulation, so these parts line up with the boxes
    /// EmitArcadeArena placed.
    /// </summary>
    public void EmitArcadeDynamic(Simulation sim)
    {
        var arcade = sim.Arcade;
        if (arcade is null) return;
        var origin = sim.ArcadeOrigin;
        using var _ = new ArcadePlacement(this, origin, sim.ArcadeArenaYaw(arcade.Kind));
        if (arcade.Kind == ArcadeGameKind.LaneRunner)
        {
            ArcadePartGroup?.Invoke("arcade:road");
            // Builds 14 dash pairs, 8 units apart, shifted back by Distance mod 8 so the pattern
            // scrolls and repeats. At Distance 13 the shift is 5, which puts the dashes at z -5,
            // 3, … 99.
            for (int i = 0; i < 14; i++)
                for (int side = -1; side <= 1; side += 2)
                    ArcadeBox(origin + new Vector3(side * 1.6f, .035f, i * 8 - arcade.Distance % 8f), new Vector3(.14f, .07f, 2.8f), Tile.BrickTeal, 0, 0);
            // Obstacles and stars share index i, their part-group names and the capacity. Each is
            // drawn only if it is unconsumed and lies between 7 units behind and 99 ahead. Lane 1
            // maps to x 0, and lanes 0 and 2 map to one lane width either side.
            for (int i = 0; i < ArcadeRound.RunnerObjectCapacity; i++)
            {
                var obstacle = arcade.Obstacles[i];
                float ahead = obstacle.Distance - arcade.Distance;
                if (!obstacle.Consumed && ahead > -7f && ahead < 99f)
                {
                    ArcadePartGroup?.Invoke(ArcadeObstacles[i]);
                    ArcadeRunnerObstacle(origin + new Vector3((obstacle.Lane - 1) * ArcadeRound.RunnerLaneWidth, 0, ahead));
                }
                var star = arcade.StarsOnRoad[i];
                ahead = star.Distance - arcade.Distance;
                if (!star.Consumed && ahead > -7f && ahead < 99f)
                {
                    ArcadePartGroup?.Invoke(ArcadeStars[i]);
                    ArcadeStar(origin + new Vector3((star.Lane - 1) * ArcadeRound.RunnerLaneWidth, 1.15f, ahead), arcade.RunnerStarYaw(i), 1f);
                }
            }
            ArcadePartGroup?.Invoke("arcade:hearts");
            // Draws one pink block per remaining heart, 1 unit apart starting at x -1. Three
            // hearts land at -1, 0 and 1.
            for (int i = 0; i < arcade.Hearts; i++)
                ArcadeBox(origin + new Vector3(-1 + i, .15f, -1.3f), new Vector3(.65f, .2f, .65f), Tile.BrickPink, 0, 0);
        }
        else
        {
            // For each checkpoint, (i + 7) % 8 is the previous track point, so checkpoint 0 takes
            // its direction from point 7. The across vector is the along vector turned a quarter
            // turn in the ground plane, and the posts stand 4 units either side of it.
            for (int i = 0; i < ArcadeRound.CheckpointCount; i++)
            {
                ArcadePartGroup?.Invoke(ArcadeGates[i]);
                var gate = origin + arcade.Track[i];
                var along = Vector3.Normalize(arcade.Track[i] - arcade.Track[(i + 7) % 8]);
                var across = new Vector3(along.Z, 0, -along.X);
                float gateYaw = MathF.Atan2(along.X, along.Z);
                var tile = i == arcade.NextCheckpoint ? Tile.BrickModel14 : Tile.BrickEarthBlue;
                for (int side = -1; side <= 1; side += 2)
                    ArcadeBox(gate + across * (side * 4) + new Vector3(0, 1.8f, 0), new Vector3(.25f, 3.6f, .25f), tile, gateYaw, 0);
                // Only the next checkpoint gets the crossbar and the marker block, matching its
                // highlighted post tile.
                if (i == arcade.NextCheckpoint)
                {
                    ArcadeBox(gate + new Vector3(0, 3.6f, 0), new Vector3(8.25f, .25f, .25f), tile, gateYaw, 0);
                    ArcadeBox(gate + new Vector3(0, 2.9f, 0), new Vector3(.65f, .65f, .22f), Tile.BrickModel14, gateYaw, 0);
                }
            }
            var kart = origin + arcade.Position;
            float yaw = arcade.Yaw;
            // This right vector is built the same way as the gate's across vector. At yaw 0 it is
            // +X, and the four wheels sit at ±0.8 along it and at ±0.65 along Forward.
            var right = new Vector3(MathF.Cos(yaw), 0, -MathF.Sin(yaw));
            ArcadePartGroup?.Invoke("arcade:kart");
            ArcadeBox(kart + new Vector3(0, .38f, 0), new Vector3(1.4f, .35f, 2), Tile.BrickEarthBlue, yaw, 0);
            ArcadeBox(kart + arcade.Forward * .85f + new Vector3(0, .6f, 0), new Vector3(1.2f, .35f, .45f), Tile.BrickModel14, yaw, 0);
            for (int side = -1; side <= 1; side += 2)
                for (int end = -1; end <= 1; end += 2)
                    ArcadeBox(kart + right * (side * .8f) + arcade.Forward * (end * .65f) + new Vector3(0, .25f, 0), new Vector3(.35f, .5f, .5f), Tile.BrickModel00, yaw, 0);
        }
        // Draws a ring of eight small boxes. The spread grows from 0.5 to 1.3 as HitSeconds falls
        // from 0.6 to 0; at 0.3 s it is 0.5 + 0.5 × 0.8 = 0.9. The vertical offset uses only 0.4
        // of the spread, which flattens the ring.
        if (arcade.HitSeconds > 0)
        {
            ArcadePartGroup?.Invoke("arcade:hit");
            for (int i = 0; i < 8; i++)
            {
                float angle = i * MathF.Tau / 8f, spread = .5f + (1f - MathF.Min(1f, arcade.HitSeconds / .6f)) * .8f;
                ArcadeBox(origin + arcade.HitPosition + new Vector3(MathF.Sin(angle) * spread, .75f + MathF.Cos(angle) * spread * .4f, MathF.Cos(angle) * spread),
                    new Vector3(.16f), (i % 2 == 0 ? Tile.BrickMediumAzure : Tile.BrickDarkRed), angle, 0);
            }
        }
        // The pickup star rises from 1.4 to 2.2 as PickupSeconds runs down from 0.5, and its yaw
        // turns at three times Elapsed.
        if (arcade.PickupSeconds > 0)
        {
            ArcadePartGroup?.Invoke("arcade:pickup");
            ArcadeStar(origin + arcade.PickupPosition + Vector3.UnitY * (1.4f + (1f - MathF.Min(1f, arcade.PickupSeconds / .5f)) * .8f),
                arcade.Elapsed * 3f, .4f);
        }
    }

    /// <summary>
    /// Shows the lane-runner showcase only when no round is running and the runner arena is near
    /// the eye. The distance check is capped at 70 even when far is larger.
    /// </summary>
    public void EmitArcadeStations(Simulation sim, Vector3 eye, float far)
    {
        if (!sim.ArcadeActive && ArcadeArenaNear(ArcadeGameKind.LaneRunner, sim.ArcadeArenaOrigin(ArcadeGameKind.LaneRunner), eye, MathF.Min(far, 70f),
                sim.ArcadeArenaYaw(ArcadeGameKind.LaneRunner)))
            EmitArcadeShowcase(sim.ArcadeArenaOrigin(ArcadeGameKind.LaneRunner), sim.ArcadeArenaYaw(ArcadeGameKind.LaneRunner));
    }


    public void EmitArcadeShowcase(Vector3 origin, float yaw = 0)
    {
        using var _ = new ArcadePlacement(this, origin, yaw);
        // Places two sample obstacles at x ±3.2 (z 20 and 38) and four stars down the centre at z
        // 12, 20, 28 and 36, all with the same fixed yaw.
        ArcadeRunnerObstacle(origin + new Vector3(-3.2f, 0, 20)); ArcadeRunnerObstacle(origin + new Vector3(3.2f, 0, 38));
        for (int i = 0; i < 4; i++) ArcadeStar(origin + new Vector3(0, 1.15f, 12 + i * 8), .35f, 1f);
    }
    /// <summary>
    /// The start post of an arcade game at its station: a pad, a kiosk behind the start point and
    /// a sign with the game's name and the best score so far. Players come from local -Z, where
    /// EmitArcadeApproach lays the path, so the sign faces that way. A temporary station (arena
    /// not permanent) also gets two cones that mark it as a pop-up start.
    /// </summary>
    public void EmitArcadeStation(ArcadeGameKind kind, Vector3 station, int bestScore, float yaw = 0f, bool temporary = false)
    {
        using var _ = new ArcadePlacement(this, station, yaw);
        bool kart = kind == ArcadeGameKind.KartTimeTrial;
        Tile accent = kart ? Tile.BrickMediumAzure : Tile.BrickTeal;
        ArcadeBox(station + new Vector3(0, -.02f, 0), new Vector3(2.8f, .08f, 2.8f), Tile.StoneBricks, 0, 0);
        ArcadeBox(station + new Vector3(0, .55f, 1.1f), new Vector3(1.2f, 1.1f, .6f), accent, 0, 0);
        ArcadeBox(station + new Vector3(0, 1.12f, 1.1f), new Vector3(1.3f, .06f, .7f), Tile.BrickModel14, 0, 0);
        for (int side = -1; side <= 1; side += 2)
            ArcadeBox(station + new Vector3(side * .8f, 1.5f, 1.25f), new Vector3(.12f, 3f, .12f), Tile.LogSide, 0, 0);
        ArcadeBox(station + new Vector3(0, 2.45f, 1.25f), new Vector3(1.9f, 1.1f, .12f), Tile.LogSide, 0, 0);
        // The name sits in the upper half of the board and the record below it, both just in front
        // of the board face so they do not share its surface.
        ArcadeLabel(station + new Vector3(0, 2.72f, 1.16f), kart ? "KART" : "STER", 0, .1f);
        // Negative scores show as 0, and the invariant culture keeps the digits independent of the
        // current locale.
        ArcadeLabel(station + new Vector3(0, 2.2f, 1.16f), Math.Max(0, bestScore).ToString(System.Globalization.CultureInfo.InvariantCulture), 0, .09f);
        if (temporary)
            for (int side = -1; side <= 1; side += 2)
            {
                ArcadeBox(station + new Vector3(side * 1.2f, .25f, -1.2f), new Vector3(.36f, .5f, .36f), Tile.BrickOrange, 0, 0);
                ArcadeBox(station + new Vector3(side * 1.2f, .28f, -1.2f), new Vector3(.38f, .1f, .38f), Tile.StoneBricks, 0, 0);
            }
    }

    /// <summary>
    /// Opens no ArcadePlacement scope of its own. The path runs from the station toward -Z, 8 long
    /// for the runner and 3 for the kart, with teal curbs at x ±1.35.
    /// </summary>
    public void EmitArcadeApproach(ArcadeGameKind kind, Vector3 station)
    {
        float length = kind == ArcadeGameKind.LaneRunner ? 8f : 3f;
        ArcadeBox(station + new Vector3(0, -.04f, -length * .5f), new Vector3(2.4f, .06f, length), Tile.BrickOrange, 0, 0);
        for (int side = -1; side <= 1; side += 2) ArcadeBox(station + new Vector3(side * 1.35f, -.02f, -length * .5f), new Vector3(.16f, .08f, length), Tile.BrickTeal, 0, 0);
    }

    /// <summary>
    /// Draws a pet rider 0.55 lower than its logical position.
    /// </summary>
    public static Vector3 PetRiderRenderPosition(Vector3 position) => position - Vector3.UnitY * .55f;

    /// <summary>
    /// Roll frame anchored at a height rather than at the feet: the pivot does not translate,
    /// so the body rotates in place around a hinge at the hips/back.
    /// </summary>
    public static Matrix4x4 PlayerFlipFrame(Vector3 feet, float angle, float heading)
    {
        var pivot = feet + Vector3.UnitY * FlipPivotHeight;
        // The axis is the heading's horizontal right vector, in the same form as the kart's right
        // vector, so the figure rolls forward or back about a sideways line.
        var axis = new Vector3(MathF.Cos(heading), 0f, -MathF.Sin(heading));
        // System.Numerics multiplies row vectors, so points move to the pivot's origin, rotate,
        // and then move back.
        return Matrix4x4.CreateTranslation(-pivot) * Matrix4x4.CreateFromAxisAngle(axis, angle) * Matrix4x4.CreateTranslation(pivot);
    }

    public void EmitPlayerCharacter3D(Vector3 pos, float yaw, Tile bodyColor, Tile? hat, Tile skin, Tile? hair, Tile eyes, Tile? accessory,
        Tile? cape, Simulation.Emote emote, Simulation.PlayerExtra extra, Tile extraTile,
        bool seated, bool crouching, float footLift = 0, bool boatPilot = false, Matrix4x4? authoredRoot = null,
        float flipAngle = 0, float flipHeading = 0,
        float tuck = 0, PlayerLocomotionPose locomotion = default, PlayerFigureStyle figureStyle = default, bool carrying = false)
    {
        // A tuck that is negative, non-finite, seated or crouching becomes 0; any other value is
        // clamped to the range 0 to 1.
        if (tuck < 0 || seated || crouching || !float.IsFinite(tuck)) tuck = 0;
        else tuck = Math.Clamp(tuck, 0, 1);
        // Takes the plain upright path when there is no usable flip: a zero or non-finite angle, a
        // non-finite heading, a seated pose, or an authored root.
        if (flipAngle == 0 || seated || authoredRoot.HasValue || !float.IsFinite(flipAngle) || !float.IsFinite(flipHeading))
        {
            EmitUprightPlayerCharacter3D(pos, yaw, bodyColor, hat, skin, hair, eyes, accessory,
                cape, emote, extra, extraTile, seated, crouching, footLift, boatPilot, authoredRoot, tuck, locomotion, figureStyle, carrying);
            return;
        }
        var flip = PlayerFlipFrame(pos, flipAngle, yaw + flipHeading);
        // These counts mark where this figure's output begins, so only data appended by the
        // upright pass below gets the flip.
        int vertexStart = _entScratch.Count;
        int boxStart = _boxes?.Count ?? 0;
        var minifigures = MinifigureInstance;
        var bricks = BrickInstance;
        // Wraps the instance callbacks so that each pose emitted during the pass is followed by
        // the flip. The finally block restores the originals even if emission throws.
        if (minifigures != null) MinifigureInstance = (name, world) => minifigures(name, world * flip);
        if (bricks != null) BrickInstance = part => bricks(part with { Pose = part.Pose * flip });
        try
        {
            EmitUprightPlayerCharacter3D(pos, yaw, bodyColor, hat, skin, hair, eyes, accessory,
                cape, emote, extra, extraTile, seated, crouching, footLift, boatPilot, null, tuck, locomotion, figureStyle, carrying);
        }
        finally
        {
            MinifigureInstance = minifigures;
            BrickInstance = bricks;
        }
        for (int i = vertexStart; i < _entScratch.Count; i++)
        {
            var vertex = _entScratch[i];
            vertex.Pos = Vector3.Transform(vertex.Pos, flip);
            _entScratch[i] = vertex;
        }
        if (_boxes != null)
        {
            // Each box record is BoxComponents floats long, and its first twelve form four
            // 3-vectors. The first three are transformed as directions, with no translation, and
            // only the fourth is transformed as a point.
            for (int box = boxStart; box < _boxes.Count; box += BoxComponents)
            {
                for (int k = 0; k < 4; k++)
                {
                    int at = box + k * 3;
                    var value = new Vector3(_boxes[at], _boxes[at + 1], _boxes[at + 2]);
                    value = k == 3 ? Vector3.Transform(value, flip) : Vector3.TransformNormal(value, flip);
                    _boxes[at] = value.X;
                    _boxes[at + 1] = value.Y;
                    _boxes[at + 2] = value.Z;
                }
            }
        }
    }
}
