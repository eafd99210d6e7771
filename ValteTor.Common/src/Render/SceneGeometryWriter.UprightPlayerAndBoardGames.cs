/*
 * Builds the box geometry for an upright player figure and for two table-top board-game venues.
 * The player method hands off first to the Friends-style figure, the brick-minifigure figure or a
 * brick scene. Otherwise it resolves one arm and leg pose from locomotion, emote, carrying,
 * seating, crouching and tuck, and emits every box through a local helper that shares the posture,
 * yaw and root. Board games are distance-culled per kind; each kind gets a static table, then
 * pieces and a cursor read from the simulation. Those use BoardBox and BoardDisc, and
 * BoardPartGroup labels each group before its geometry.
 */
using System;
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

public sealed partial class SceneGeometryWriter
{
    /// <summary>
    /// Later pose steps overwrite earlier ones: emote arm angles replace the swing, carrying
    /// replaces emotes, seating replaces both, a crouching or sitting posture replaces everything
    /// and clears the emote, and tuck then blends the result toward the tucked pose.
    /// </summary>
    void EmitUprightPlayerCharacter3D(Vector3 pos, float yaw, Tile bodyColor, Tile? hat, Tile skin, Tile? hair, Tile eyes,
        Tile? accessory, Tile? cape, Simulation.Emote emote, Simulation.PlayerExtra extra, Tile extraTile, bool seated,
        bool crouching, float footLift, bool boatPilot, Matrix4x4? authoredRoot, float tuck, PlayerLocomotionPose locomotion,
        PlayerFigureStyle figureStyle, bool carrying)
    {
        // This check runs before the edition check, so the Friends style wins even in a minifigure
        // edition.
        if (figureStyle == PlayerFigureStyle.Friends)
        {
            EmitFriendsPlayer3D(pos, yaw, bodyColor, skin, hair, hat, eyes, accessory, cape, emote, extra, extraTile,
                seated, crouching, authoredRoot, tuck, locomotion, carrying);
            return;
        }
        if (GameEditionRules.For(_atlas.Edition).ActorStyle == ActorVisualStyle.BrickMinifigure)
        {
            // Own maps optional hair, hat and cape tiles to Friends colours while keeping null as
            // null.
            EmitMinifigure3D(pos, yaw, MinifigureMesh.FriendsColour(bodyColor), Tile.Bricks, Own(hair), Own(hat), seated, crouching,
                TimeSeconds * 4f, true, emote, -1, null, false, 1f, authoredRoot, extra, MinifigureMesh.FriendsColour(extraTile),
                Own(cape), null, null, tuck, locomotion, 1.4f, carrying);
            return;
        }
        // The scope is opened only after the two early returns, so it covers just the brick-scene
        // and box-figure paths and is disposed when the method exits.
        using var scope = new ActorGeometryScope(this);
        if (BrickEdition && !_ordinaryActorGeometry)
        {
            EmitBrickScene(BrickSceneKind.Person, pos, yaw, 0f, 0f, bodyColor, seated, 1f, false, -1f);
            return;
        }
        // A seated boat pilot does not count as sitting for the posture, but seated stays true, so
        // the seated limb branch below still applies to it.
        var posture = new PlayerAvatarPose(crouching, seated && !boatPilot, footLift);
        bool posed = posture.Crouching || posture.Sitting;
        // The position offset keeps figures at different spots out of step; a figure at X = 10, Z
        // = 0 runs 7 radians ahead of one at the origin.
        float phase = TimeSeconds * 4f + pos.X * 0.7f + pos.Z * 0.3f;
        bool dancing = !seated && !crouching && emote == Simulation.Emote.Dance;
        // Seated, crouching and dancing figures get default joints, so ArmRoll and LegRoll are
        // zero and the walk pitches go unused.
        var joints = seated || crouching || dancing
            ? default(PlayerLocomotionJoints)
            : PlayerLocomotion.Joints(locomotion, yaw, 0.4998f, 0.0223125f, 1.4f, 0f, 0f);
        float armSwing = dancing ? 1.2f : 0.35f;
        float legSwing = dancing ? 0.8f : 0.25f;
        float swing = dancing ? MathF.Sin(phase) * armSwing : joints.ArmPitch;
        // Walking puts the left arm at minus the arm pitch and the right arm at plus it; dancing
        // flips both signs.
        float leftArm = dancing ? swing : -swing;
        float rightArm = -leftArm;
        // Each listed emote sets absolute arm angles; unlisted emotes such as Dance keep the swing
        // already computed.
        switch (emote)
        {
            case Simulation.Emote.Wave: rightArm = 2.65f + MathF.Sin(phase * 2.1f) * 0.35f; break;
            case Simulation.Emote.Surprise: leftArm = 2.45f; rightArm = -2.45f; break;
            case Simulation.Emote.Magic: rightArm = 2.35f; break;
            case Simulation.Emote.Shrug: rightArm = 2.25f + MathF.Sin(phase * 1.8f) * 0.25f; break;
            case Simulation.Emote.Sword: rightArm = MathF.Sin(phase * 2.8f) * 1.55f; break;
            case Simulation.Emote.Heart: leftArm = 1.15f; rightArm = -1.15f; break;
            case Simulation.Emote.Laugh: leftArm = 2.5f; rightArm = -2.5f; break;
            case Simulation.Emote.Cry: leftArm = 0.75f; rightArm = -0.75f; break;
        }
        // Carrying overrides any emote pose and holds both arms forward at the same angle.
        if (carrying) leftArm = rightArm = -1.05f;
        float legPitch = dancing ? -MathF.Sin(phase + MathF.PI) * legSwing : joints.LegPitch;
        // Seating zeroes the leg pitch and fixes both arms even when the figure is a boat pilot.
        if (seated)
        {
            leftArm = rightArm = 0.65f;
            legPitch = 0f;
        }
        // Clearing the emote here also suppresses the sword prop and the emote billboard further
        // down.
        if (posed)
        {
            rightArm = leftArm = posture.Sitting ? -0.75f : -0.35f;
            swing = legPitch = 0f;
            emote = Simulation.Emote.None;
        }
        if (tuck > 0f)
        {
            // Linear blend toward the tucked angle: tuck 0 leaves the arm unchanged, tuck 0.5
            // lands halfway and tuck 1 lands exactly on TuckArm.
            leftArm += (TuckArm - leftArm) * tuck;
            rightArm += (TuckArm - rightArm) * tuck;
            swing *= 1f - tuck;
            legPitch *= 1f - tuck;
            joints = joints with { LegRoll = joints.LegRoll * (1f - tuck), ArmRoll = joints.ArmRoll * (1f - tuck) };
        }
        // Dancing lifts the whole figure by between 0 and 0.2 through the root below.
        float bounce = dancing ? MathF.Abs(MathF.Sin(phase * 1.5f)) * 0.2f : 0f;
        float capeSway = posed ? 0f : MathF.Sin(phase * 1.2f) * 0.15f;
        float yawCos = MathF.Cos(yaw), yawSin = MathF.Sin(yaw);
        Tile pants = Tile.Slate, shoes = Tile.Sand;
        var root = new Vector3(pos.X, pos.Y + bounce, pos.Z);
        // The leg branches are exclusive in this order: posture-supplied legs, then
        // forward-pointing seated legs, then knee-bent tucked legs, then straight swinging legs.
        if (posed)
        {
            // Posture legs are drawn as given, with no pitch, and with followPosture false; the
            // Shoe flag picks the shoe or pants tile.
            foreach (var limb in posture.Legs)
                Part(limb.Center.X, limb.Center.Y, limb.Center.Z, limb.Size.X, limb.Size.Y, limb.Size.Z, limb.Shoe ? shoes : pants, 0f, 0f, 0f, false, 0f, 0f);
        }
        else if (seated)
        {
            // Seated thighs are 0.7 deep and centred at z 0.35, so they reach forward from z 0 to
            // 0.7; the shoes sit just past them at z 0.77.
            Part(-0.08f, 0.93f, 0.35f, 0.14f, 0.16f, 0.7f, pants, 0f, 0f, 0f, true, 0f, 0f);
            Part(0.08f, 0.93f, 0.35f, 0.14f, 0.16f, 0.7f, pants, 0f, 0f, 0f, true, 0f, 0f);
            Part(-0.08f, 0.93f, 0.77f, 0.16f, 0.16f, 0.22f, shoes, 0f, 0f, 0f, true, 0f, 0f);
            Part(0.08f, 0.93f, 0.77f, 0.16f, 0.16f, 0.22f, shoes, 0f, 0f, 0f, true, 0f, 0f);
        }
        else if (tuck > 0f)
        {
            Span<float> sides = stackalloc float[] { -1f, 1f };
            foreach (float side in sides)
            {
                float x = side * 0.08f;
                // The hip angle mirrors the walk pitch per side and adds the tuck bend; the knee
                // bends further by TuckKnee scaled by tuck.
                float hip = side * legPitch + TuckHip * tuck;
                float knee = hip + TuckKnee * tuck;
                // The knee is found by rotating a 0.35 thigh about the hip at height 0.85; at hip
                // angle 0 it lands at y 0.5, z 0.
                float kneeY = 0.85f - 0.35f * MathF.Cos(hip);
                float kneeZ = -0.35f * MathF.Sin(hip);
                // The thigh pivots at the hip, while the shin and shoe pivot at the computed knee
                // so they stay attached as the hip turns.
                Part(x, 0.675f, 0f, 0.14f, 0.37f, 0.14f, pants, hip, 0.85f, 0f, true, 0f, 0f);
                Part(x, kneeY - 0.175f, kneeZ, 0.14f, 0.35f, 0.14f, pants, knee, kneeY, kneeZ, true, 0f, 0f);
                Part(x, kneeY - 0.4f, kneeZ + 0.03f, 0.16f, 0.12f, 0.22f, shoes, knee, kneeY, kneeZ, true, 0f, 0f);
            }
        }
        else
        {
            // The legs swing in opposite directions, and each leg's roll pivots about its own x
            // offset.
            Part(-0.08f, 0.5f, 0f, 0.14f, 0.7f, 0.14f, pants, -legPitch, 0.85f, 0f, true, -joints.LegRoll, -0.08f);
            Part(0.08f, 0.5f, 0f, 0.14f, 0.7f, 0.14f, pants, legPitch, 0.85f, 0f, true, joints.LegRoll, 0.08f);
            Part(-0.08f, 0.1f, 0.03f, 0.16f, 0.12f, 0.22f, shoes, -legPitch, 0.85f, 0f, true, -joints.LegRoll, -0.08f);
            Part(0.08f, 0.1f, 0.03f, 0.16f, 0.12f, 0.22f, shoes, legPitch, 0.85f, 0f, true, joints.LegRoll, 0.08f);
        }
        Part(0f, 1.1f, 0f, 0.3f, 0.5f, 0.18f, bodyColor, 0f, 0f, 0f, true, 0f, 0f);
        // A posed cape is shorter and hangs higher; the cape pivots at shoulder height 1.35 and
        // sways with capeSway.
        if (cape.HasValue)
            Part(0f, posed ? 1.1375f : 0.95f, -0.12f, 0.34f, posed ? 0.575f : 0.95f, 0.04f, cape.Value, capeSway, 1.35f, -0.12f, true, 0f, 0f);
        // Wings flap with the arm swing, the tail follows the leg pitch, and the propeller blades
        // turn by an angle that grows with phase; the other extras are static.
        switch (extra)
        {
            case Simulation.PlayerExtra.Backpack:
                Part(0f, 1.12f, -0.16f, 0.24f, 0.32f, 0.12f, extraTile, 0f, 0f, 0f, true, 0f, 0f);
                Part(0f, 1.3f, -0.17f, 0.1f, 0.05f, 0.06f, extraTile, 0f, 0f, 0f, true, 0f, 0f);
                break;
            case Simulation.PlayerExtra.Wings:
                Part(-0.32f, 1.34f, -0.16f, 0.3f, 0.3f, 0.03f, extraTile, swing * 0.9f, 1.4f, -0.16f, true, 0f, 0f);
                Part(0.32f, 1.34f, -0.16f, 0.3f, 0.3f, 0.03f, extraTile, -swing * 0.9f, 1.4f, -0.16f, true, 0f, 0f);
                Part(-0.26f, 1.06f, -0.16f, 0.18f, 0.26f, 0.03f, extraTile, swing * 0.9f, 1.4f, -0.16f, true, 0f, 0f);
                Part(0.26f, 1.06f, -0.16f, 0.18f, 0.26f, 0.03f, extraTile, -swing * 0.9f, 1.4f, -0.16f, true, 0f, 0f);
                break;
            case Simulation.PlayerExtra.Horns:
                Part(-0.11f, 1.78f, 0f, 0.08f, 0.14f, 0.08f, extraTile, 0f, 0f, 0f, true, 0f, 0f);
                Part(0.11f, 1.78f, 0f, 0.08f, 0.14f, 0.08f, extraTile, 0f, 0f, 0f, true, 0f, 0f);
                Part(-0.13f, 1.9f, 0f, 0.05f, 0.1f, 0.05f, extraTile, 0f, 0f, 0f, true, 0f, 0f);
                Part(0.13f, 1.9f, 0f, 0.05f, 0.1f, 0.05f, extraTile, 0f, 0f, 0f, true, 0f, 0f);
                break;
            case Simulation.PlayerExtra.Tail:
                Part(0f, 0.92f, -0.2f, 0.11f, 0.11f, 0.34f, extraTile, -legPitch * 1.2f, 1f, -0.14f, true, 0f, 0f);
                Part(0f, 1.02f, -0.42f, 0.14f, 0.14f, 0.14f, extraTile, -legPitch * 1.2f, 1f, -0.14f, true, 0f, 0f);
                break;
            case Simulation.PlayerExtra.Antenna:
                Part(0f, 1.82f, 0f, 0.03f, 0.16f, 0.03f, Tile.Slate, 0f, 0f, 0f, true, 0f, 0f);
                Part(0f, 1.94f, 0f, 0.09f, 0.09f, 0.09f, extraTile, 0f, 0f, 0f, true, 0f, 0f);
                break;
            case Simulation.PlayerExtra.Scarf:
                Part(0f, 1.38f, 0f, 0.34f, 0.08f, 0.22f, extraTile, 0f, 0f, 0f, true, 0f, 0f);
                Part(0.1f, 1.2f, 0.13f, 0.08f, 0.3f, 0.03f, extraTile, 0f, 0f, 0f, true, 0f, 0f);
                break;
            case Simulation.PlayerExtra.Sword:
                Part(0f, 1.05f, -0.15f, 0.05f, 0.55f, 0.05f, Tile.Sand, 0f, 0f, 0f, true, 0f, 0f);
                Part(0f, 1.4f, -0.15f, 0.12f, 0.05f, 0.05f, extraTile, 0f, 0f, 0f, true, 0f, 0f);
                break;
            case Simulation.PlayerExtra.Balloon:
                Part(0.16f, 1.9f, 0f, 0.02f, 0.34f, 0.02f, Tile.Slate, 0f, 0f, 0f, true, 0f, 0f);
                Part(0.16f, 2.18f, 0f, 0.22f, 0.26f, 0.22f, extraTile, 0f, 0f, 0f, true, 0f, 0f);
                break;
            case Simulation.PlayerExtra.Propeller:
                Part(0f, 1.8f, 0f, 0.05f, 0.14f, 0.05f, Tile.Slate, 0f, 0f, 0f, true, 0f, 0f);
                Part(0f, 1.92f, 0f, 0.46f, 0.05f, 0.09f, extraTile, phase * 3f, 1.92f, 0f, true, 0f, 0f);
                Part(0f, 1.92f, 0f, 0.09f, 0.05f, 0.46f, extraTile, phase * 3f, 1.92f, 0f, true, 0f, 0f);
                break;
            case Simulation.PlayerExtra.SwimRing:
                Part(0f, 1.02f, 0.16f, 0.44f, 0.16f, 0.08f, extraTile, 0f, 0f, 0f, true, 0f, 0f);
                Part(0f, 1.02f, -0.16f, 0.44f, 0.16f, 0.08f, extraTile, 0f, 0f, 0f, true, 0f, 0f);
                Part(-0.22f, 1.02f, 0f, 0.08f, 0.16f, 0.4f, extraTile, 0f, 0f, 0f, true, 0f, 0f);
                Part(0.22f, 1.02f, 0f, 0.08f, 0.16f, 0.4f, extraTile, 0f, 0f, 0f, true, 0f, 0f);
                break;
        }
        // Arms and hands share the shoulder pivot at 1.35 and the same roll, so each hand box
        // moves with its arm.
        Part(-0.2f, 1.1f, 0f, 0.1f, 0.5f, 0.14f, bodyColor, leftArm, 1.35f, 0f, true, -joints.ArmRoll, -0.2f);
        Part(0.2f, 1.1f, 0f, 0.1f, 0.5f, 0.14f, bodyColor, rightArm, 1.35f, 0f, true, joints.ArmRoll, 0.2f);
        Part(-0.2f, 0.82f, 0f, 0.1f, 0.06f, 0.14f, skin, leftArm, 1.35f, 0f, true, -joints.ArmRoll, -0.2f);
        Part(0.2f, 0.82f, 0f, 0.1f, 0.06f, 0.14f, skin, rightArm, 1.35f, 0f, true, joints.ArmRoll, 0.2f);
        // The emote is still Sword here only when the posture did not clear it.
        if (emote == Simulation.Emote.Sword)
            Part(0.2f, 0.48f, 0f, 0.06f, 0.56f, 0.08f, Tile.BrickModel07, rightArm, 1.35f, 0f, true, 0f, 0f);
        // The head, eyes, pupils, mouth and nose pass no pitch, so they only follow the posture
        // and root.
        Part(0f, 1.55f, 0f, 0.32f, 0.32f, 0.3f, skin, 0f, 0f, 0f, true, 0f, 0f);
        Part(-0.08f, 1.6f, 0.16f, 0.06f, 0.06f, 0.04f, eyes, 0f, 0f, 0f, true, 0f, 0f);
        Part(0.08f, 1.6f, 0.16f, 0.06f, 0.06f, 0.04f, eyes, 0f, 0f, 0f, true, 0f, 0f);
        Part(-0.08f, 1.6f, 0.18f, 0.04f, 0.04f, 0.02f, Tile.Slate, 0f, 0f, 0f, true, 0f, 0f);
        Part(0.08f, 1.6f, 0.18f, 0.04f, 0.04f, 0.02f, Tile.Slate, 0f, 0f, 0f, true, 0f, 0f);
        Part(0f, 1.47f, 0.16f, 0.08f, 0.02f, 0.02f, Tile.Slate, 0f, 0f, 0f, true, 0f, 0f);
        Part(0f, 1.52f, 0.16f, 0.04f, 0.06f, 0.04f, skin, 0f, 0f, 0f, true, 0f, 0f);
        if (hair.HasValue)
            Part(0f, 1.75f, 0f, 0.34f, 0.1f, 0.32f, hair.Value, 0f, 0f, 0f, true, 0f, 0f);
        if (accessory.HasValue)
            Part(0f, 1.6f, 0.17f, 0.3f, 0.08f, 0.02f, accessory.Value, 0f, 0f, 0f, true, 0f, 0f);
        if (hat.HasValue)
            Part(0f, 1.85f, 0f, 0.4f, 0.16f, 0.4f, hat.Value, 0f, 0f, 0f, true, 0f, 0f);
        // The icon is a 0.2 billboard 2.2 above the feet, bobbing by up to 0.1.
        if (emote != Simulation.Emote.None)
        {
            var icon = Simulation.EmoteIconTile(emote);
            float bob = MathF.Sin(phase * 1.7f) * 0.1f;
            EmitBillboard(_entScratch, new Vector3(pos.X, pos.Y + 2.2f + bob, pos.Z), Vector3.UnitX, Vector3.UnitY, 0.2f, 0.2f, icon, 1f);
        }

        // Part closes over posture, yaw sine and cosine, and root, so each call supplies only
        // box-local size, pivot, roll and tile.
        void Part(float x, float y, float z, float width, float height, float depth, Tile tile,
            float pitch, float pivotY, float pivotZ, bool followPosture, float roll, float rollPivotX) =>
            EmitPlayerPart(posture, posed, yawCos, yawSin, root, x, y, z, width, height, depth, tile,
                pitch, pivotY, pivotZ, followPosture, roll, rollPivotX);

        static Tile? Own(Tile? tile) => tile.HasValue ? MinifigureMesh.FriendsColour(tile.Value) : null;
    }

    /// <summary>
    /// This can be null; when set, it is called with "cell:N" or "cursor" before that group's
    /// geometry is emitted.
    /// </summary>
    public Action<string> BoardPartGroup { get; set; }

    void BoardBox(Vector3 at, Vector3 size, Tile tile, float yaw = 0f) => ArcadeBox(at, size, tile, yaw, 0f);

    /// <summary>
    /// A radius of 0.1 and a height of 0.065 give unit scale, so radius 0.13 scales the stud mesh
    /// by 1.3 across. The upright rotation about X is applied after scaling and before translation,
    /// so the disc stands on edge.
    /// </summary>
    void BoardDisc(Vector3 at, float radius, float height, Tile tile, bool upright = false)
    {
        var pose = Matrix4x4.CreateScale(radius / 0.1f, height / 0.065f, radius / 0.1f);
        if (upright) pose *= Matrix4x4.CreateRotationX(MathF.PI / 2f);
        pose *= Matrix4x4.CreateTranslation(at);
        // When an instance callback is set, the disc is handed to it and no vertices are emitted
        // here.
        if (MinifigureInstance != null)
        {
            MinifigureInstance(MinifigureMesh.AssetKey(MinifigurePart.Stud, tile, false, false), pose);
            return;
        }
        var key = (MinifigurePart.Stud, tile, false);
        // Meshes are cached per part and tile, so each stud colour is built once.
        if (!_minifigureMeshes.TryGetValue(key, out var mesh))
            _minifigureMeshes.Add(key, mesh = MinifigureMesh.Build(_atlas, key.Item1, tile, false, false));
        // Each triangle is emitted in the order 0, 2, 1, which reverses the stored winding.
        for (int i = 0; i < mesh.OpaqueIdx.Count; i += 3)
        {
            EmitPosedVertex(mesh, mesh.OpaqueIdx[i], pose);
            EmitPosedVertex(mesh, mesh.OpaqueIdx[i + 2], pose);
            EmitPosedVertex(mesh, mesh.OpaqueIdx[i + 1], pose);
        }
    }

    /// <summary>
    /// The table top surface is at height 1.05. The table, four legs, two benches with supports at
    /// z ±2.25, a seated minifigure on the negative-z bench and two props are shared by both kinds;
    /// then the kind-specific board is added.
    /// </summary>
    public void EmitBoardGameTable(BoardGameKind kind, Vector3 origin)
    {
        float top = 1.05f;
        BoardBox(origin + new Vector3(0, top - 0.09f, 0), new Vector3(3.65f, 0.18f, 3.65f), Tile.Planks);
        BoardBox(origin + new Vector3(0, top - 0.205f, 0), new Vector3(3.4f, 0.09f, 3.4f), Tile.Bricks);
        // Each leg is as tall as top minus 0.2 and is centred at half that height, so it stands on
        // y 0.
        for (int sx = -1; sx <= 1; sx += 2) for (int sz = -1; sz <= 1; sz += 2)
            BoardBox(origin + new Vector3(sx * 1.4f, (top - 0.2f) * 0.5f, sz * 1.4f), new Vector3(0.22f, top - 0.2f, 0.22f), Tile.MahonieSide);
        for (int side = -1; side <= 1; side += 2)
        {
            BoardBox(origin + new Vector3(0, 0.5f, side * 2.25f), new Vector3(2.2f, 0.15f, 0.5f), Tile.Planks);
            for (int sx = -1; sx <= 1; sx += 2)
                BoardBox(origin + new Vector3(sx * 0.8f, 0.22f, side * 2.25f), new Vector3(0.15f, 0.44f, 0.3f), Tile.MahonieSide);
        }
        EmitMinifigure3D(origin + new Vector3(0, 0.48f, -2.25f), 0f,
            kind == BoardGameKind.Draughts ? Tile.BrickModel51 : Tile.Bricks, Tile.MahonieSide, Tile.Sand,
            null, true, false, 0f, false, Simulation.Emote.None, -1, null, false, 1f, null,
            Simulation.PlayerExtra.None, Tile.BrickModel56, null, null, null, 0f, null, 1.4f, false);
        BoardBox(origin + new Vector3(-1.65f, top + 0.09f, -1.5f), new Vector3(0.16f, 0.18f, 0.16f), Tile.Bricks);
        BoardDisc(origin + new Vector3(-1.65f, top + 0.185f, -1.5f), 0.085f, 0.025f, Tile.Leaves);
        BoardBox(origin + new Vector3(1.65f, top + 0.08f, -1.5f), new Vector3(0.2f, 0.16f, 0.2f), Tile.Planks);
        BoardBox(origin + new Vector3(1.65f, top + 0.23f, -1.5f), new Vector3(0.24f, 0.24f, 0.24f), Tile.BrickModel51);
        if (kind == BoardGameKind.Draughts)
        {
            // A 10 by 10 checkerboard at a 0.32 pitch; cells are 0.318 wide, leaving small gaps.
            // Columns run from x +1.44 at c 0 to -1.44 at c 9, and a square is dark when r + c is
            // odd.
            for (int r = 0; r < 10; r++) for (int c = 0; c < 10; c++)
                BoardBox(origin + new Vector3((4.5f - c) * 0.32f, top + 0.018f, (r - 4.5f) * 0.32f), new Vector3(0.318f, 0.036f, 0.318f),
                    (r + c) % 2 == 1 ? Tile.MahonieSide : Tile.BerkenSide);
            BoardDisc(origin + new Vector3(1.65f, top + 0.04f, 1.5f), 0.13f, 0.065f, Tile.Leaves);
            BoardDisc(origin + new Vector3(1.65f, top + 0.105f, 1.5f), 0.13f, 0.04f, Tile.Gold);
            return;
        }
        // The frame has 8 vertical bars 0.32 apart, bounding 7 columns, plus 7 horizontal rails
        // and two thick side posts.
        BoardBox(origin + new Vector3(0, top + 0.025f, -0.25f), new Vector3(2.65f, 0.05f, 0.7f), Tile.Bricks);
        for (int col = 0; col <= 7; col++)
            BoardBox(origin + new Vector3((col - 3.5f) * 0.32f, top + 1.13f, -0.25f), new Vector3(0.055f, 2.15f, 0.16f), Tile.Bricks);
        for (int row = 0; row <= 6; row++)
            BoardBox(origin + new Vector3(0, top + 0.02f + row * 0.32f, -0.25f), new Vector3(2.3f, 0.045f, 0.16f), Tile.Bricks);
        for (int side = -1; side <= 1; side += 2)
            BoardBox(origin + new Vector3(side * 1.28f, top + 1.06f, -0.25f), new Vector3(0.15f, 2.3f, 0.32f), Tile.Bricks);
    }

    /// <summary>Chunky, state-derived pieces and cursor: every value is from the
    /// queued authoritative simulation snapshot.</summary>
    public void EmitBoardGamePieces(Simulation sim, BoardGameKind kind, Vector3 origin)
    {
        // The selection, cursor and legal-target markers are drawn only while this kind's game is
        // active.
        var live = sim.BoardGameActive && sim.BoardGameKind == kind;
        if (kind == BoardGameKind.Draughts)
        {
            var board = sim.Draughts?.Cells;
            for (int index = 0; index < 100; index++)
            {
                BoardPartGroup?.Invoke("cell:" + index);
                int r = index / 10, c = index % 10;
                // Without board state, this falls back to a start layout: the odd squares in rows
                // 0 to 3 hold -1 and those in rows 6 to 9 hold 1. For example, index 1 is row 0,
                // column 1 and gets -1. A piece of ±2 also gets a gold disc on top.
                int piece = board is null ? (r + c) % 2 == 1 ? r < 4 ? -1 : r >= 6 ? 1 : 0 : 0 : board[index];
                var at = BoardGameVenuePlan.CellWorld(kind, index);
                if (piece != 0)
                {
                    BoardDisc(at + Vector3.UnitY * 0.015f, 0.128f, 0.065f, piece > 0 ? Tile.Leaves : Tile.Sand);
                    BoardDisc(at + Vector3.UnitY * 0.08f, 0.083f, 0.025f, piece > 0 ? Tile.Leaves : Tile.Sand);
                    if (Math.Abs(piece) == 2) BoardDisc(at + Vector3.UnitY * 0.108f, 0.105f, 0.045f, Tile.Gold);
                }
                if (live)
                {
                    if (index == sim.BoardGameSelection) BoardOutline(at, Tile.BrickModel51, 0.032f);
                    if (index == sim.BoardGameCursor) BoardOutline(at + Vector3.UnitY * 0.012f, Tile.Bricks, 0.023f);
                    // The legal targets are searched linearly, and the loop breaks after the first
                    // match, so a cell gets at most one gold marker.
                    foreach (var target in sim.BoardGameLegalTargets) if (index == target)
                    {
                        BoardDisc(at + Vector3.UnitY * 0.012f, 0.047f, 0.025f, Tile.Gold);
                        break;
                    }
                }
            }
            return;
        }
        // There are 42 cells. A missing FourInRow state leaves every cell empty; value 1 gets one
        // colour and any other nonzero value gets the other.
        for (int index = 0; index < 42; index++)
        {
            BoardPartGroup?.Invoke("cell:" + index);
            int piece = sim.FourInRow?.Cells[index] ?? 0;
            if (piece != 0)
                BoardDisc(BoardGameVenuePlan.CellWorld(kind, index) + new Vector3(0, 0, 0.06f),
                    0.13f, 0.085f, piece == 1 ? Tile.BrickModel56 : Tile.BrickModel50, upright: true);
        }
        if (live)
        {
            BoardPartGroup?.Invoke("cursor");
            // The marker x is (3 - cursor) × 0.32, so cursor 0 sits at +0.96 and cursor 6 at
            // -0.96. It floats above the top rail at 2.99.
            var marker = origin + new Vector3((3 - sim.BoardGameCursor) * 0.32f, 3.32f, -0.25f);
            BoardDisc(marker, 0.13f, 0.07f, Tile.BrickModel56, upright: true);
            BoardBox(marker + new Vector3(0, 0.3f, 0), new Vector3(0.1f, 0.2f, 0.1f), Tile.Gold);
        }
    }

    /// <summary>
    /// Four thin strips at ±0.145 form a square frame just inside a 0.32 cell.
    /// </summary>
    void BoardOutline(Vector3 at, Tile tile, float thickness)
    {
        for (int side = -1; side <= 1; side += 2)
        {
            BoardBox(at + new Vector3(side * 0.145f, 0.015f, 0), new Vector3(thickness, 0.025f, 0.31f), tile);
            BoardBox(at + new Vector3(0, 0.015f, side * 0.145f), new Vector3(0.31f, 0.025f, thickness), tile);
        }
    }

    /// <summary>
    /// Each kind is culled on its own. The reach is the far distance capped at 65, and the squared
    /// distances are compared, so no square root is needed.
    /// </summary>
    public void EmitBoardGames(Simulation sim, Vector3 eye, float far)
    {
        if (!sim.HasPermanentArcadeArenas) return;
        foreach (var kind in new[] { BoardGameKind.Draughts, BoardGameKind.FourInRow })
        {
            var origin = BoardGameVenuePlan.Origin(kind);
            float reach = MathF.Min(far, 65f);
            if (Vector3.DistanceSquared(eye, origin) > reach * reach) continue;
            EmitBoardGameTable(kind, origin);
            EmitBoardGamePieces(sim, kind, origin);
        }
    }
}
