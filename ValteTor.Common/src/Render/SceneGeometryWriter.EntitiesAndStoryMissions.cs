/*
 * Writes 3D geometry for world entities, the shared Simon activity pads and story mission objects
 * into the writer's entity scratch buffer. EmitEntityModel3D is the entry point for entities: it
 * hands off to EmitMinifigureEntity under the minifigure actor style, to brick layout templates
 * for non-ordinary actors in the brick edition, and otherwise to box-by-box emission with leg
 * swing, joint animation and action poses, followed by action props. Vertex counts come either
 * from the growth of _entScratch or from 36 per emitted box. The methods share _entScratch, the
 * _corner array filled before each AddBoxCorners call, the cached _brickEmit delegate and the
 * reused _storyMissionVisuals list.
 */
using System;
using System.Linq;
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render
{
    public sealed partial class SceneGeometryWriter
    {
        /// <summary>
        /// Returns the number of vertices added, measured as the growth of _entScratch since entry.
        /// The figure index is the position of the model name in Models.WorldFigureNames and
        /// selects transport, animal or townsfolk colouring below.
        /// </summary>
        int EmitMinifigureEntity(Entity e, bool distant, FigureActionState? state)
        {
            int start = _entScratch.Count;
            // An unlisted name gives -1, which is below 26 and so falls to the default cases: the
            // entity's own primary tile or BrickModel20, secondary BrickModel20 and no reflection.
            int figure = Array.IndexOf(Models.WorldFigureNames, e.Model.Name);
            if (CityTransportCatalog.IsTransport(e.Model))
            {
                int transportIndex = CityTransportCatalog.IndexOf(e.Model);
                // Any transport index other than the fire engine or the rover is drawn as a bus.
                BrickSceneKind transportPart = transportIndex == CityTransportCatalog.FireEngineIndex
                    ? BrickSceneKind.FireEngine
                    : transportIndex == CityTransportCatalog.RoverIndex
                        ? BrickSceneKind.Rover
                        : BrickSceneKind.Bus;
                Matrix4x4 pose = BrickSceneTemplates.Pose(
                    e.Pos, e.Yaw, 0f, 0f);
                // The ??= stores the method-group delegate once, so later calls reuse it instead
                // of creating a new delegate each time.
                BrickSceneTemplates.Emit(transportPart, pose,
                    24, e.Phase, _brickEmit ??= EmitBrickPart,
                    moving: e.Moving);
                return _entScratch.Count - start;
            }
            // Every figure index from 26 upward is drawn with the quadruped template, whatever the
            // model's boxes look like.
            if (figure >= 26)
            {
                // Animals take their explicit primary tile, otherwise the tile
                // of their largest box.
                Tile animalTile =
                    e.HasPrimary ? e.Primary :
                    e.Model.Boxes.Length == 0 ? Tile.BrickModel04 :
                    e.Model.Boxes.MaxBy(box =>
                    {
                        // Box volume; MaxBy keeps the first box when two share the largest volume.
                        Vector3 sz = box.Max - box.Min;
                        return sz.X * sz.Y * sz.Z;
                    }).Tile;
                int animal = (int)BrickSceneKind.Quadruped;
                Matrix4x4 pose = BrickSceneTemplates.Pose(
                    e.Pos, e.Yaw, 0f, 0f);
                BrickSceneTemplates.Emit((BrickSceneKind)animal, pose,
                    BrickPalette.ColourForTile(animalTile), e.Phase,
                    _brickEmit ??= EmitBrickPart,
                    moving: e.Moving);
                return _entScratch.Count - start;
            }
            // Figure indices map to fixed tiles; for example figure 9 takes BrickModel11 and
            // figure 16 takes BrickModel43.
            Tile primary;
            switch (figure)
            {
                case 0: primary = Tile.BrickModel11; break;
                case 1: case 5: primary = Tile.BrickModel01; break;
                case 2: primary = Tile.BrickModel19; break;
                case 3: case 11: case 13: case 20: case 25: primary = Tile.BrickModel04; break;
                case 4: case 6: case 7: case 15: case 21: case 22: case 24: primary = Tile.BrickModel20; break;
                case 8: case 16: primary = Tile.BrickModel43; break;
                case 9: case 10: case 17: case 19: case 23: primary = Tile.BrickModel11; break;
                case 12: primary = Tile.BrickModel05; break;
                case 14: primary = Tile.BrickModel38; break;
                default: primary = e.HasPrimary ? e.Primary : Tile.BrickModel20; break;
            }
            Tile secondary;
            switch (figure)
            {
                case 1: case 5: case 7: secondary = Tile.BrickModel01; break;
                case 2: case 3: case 20: case 25: secondary = Tile.BrickModel04; break;
                case 12: secondary = Tile.BrickModel05; break;
                case 14: secondary = Tile.BrickModel38; break;
                default: secondary = Tile.BrickModel20; break;
            }
            // Only figures 4, 11, 12 and 13 get a reflection tile.
            Tile? reflection = figure switch
            {
                4 or 12 => Tile.BrickModel11,
                11 => Tile.BrickModel04,
                13 => Tile.BrickModel08,
                _ => null
            };
            // The model height is normalised against 1.8 and clamped to 0.65–2.5. A 3.6-high model
            // at scale 1 gives 2.0. A 0.9-high model gives 0.5, which clamps to 0.65. The
            // Parts edition then multiplies the result by a further 1.4005603.
            float scale = System.Math.Clamp(
                (e.Model.Boxes.Length == 0 ? 1.8f : HighestTop(e.Model.Boxes) * e.Scale) / 1.8f,
                0.65f, 2.5f) *
                (_atlas.Edition == WorldEdition.Parts ? MinifigureMesh.TownsfolkScale : 1f);
            FigureActionPose? actionPose = state == null
                ? null
                : new FigureActionPose(e, state.Value);
            // System.Numerics multiplies row vectors on the left, so the scale applies first, then
            // the action's body rotation and offset, then the world pose. The action offset is
            // scaled by e.Scale only, not by the clamped figure scale.
            Matrix4x4 entityMatrix = Matrix4x4.CreateScale(scale);
            if (actionPose is { } activePose)
                entityMatrix *= Matrix4x4.CreateFromQuaternion(activePose.Body) *
                    Matrix4x4.CreateTranslation(activePose.Offset * e.Scale);
            entityMatrix *= BrickSceneTemplates.Pose(e.Pos, e.Yaw, 0f, 0f);
            // Figures 4 and 12 pass their primary tile again. A working entity passes .2 +
            // .45·sin(phase), which swings between -0.25 and 0.65. Walking models that are not
            // dancing get a locomotion pose with speed 4.5 while moving and not working, and the
            // facing vector (sin yaw, cos yaw).
            EmitMinifigure3D(e.Pos, e.Yaw, primary, secondary, reflection,
                default, false, false, e.Phase, e.Moving && e.Model.Animated,
                e.DanceTimer > 0f ? Simulation.Emote.Dance : Simulation.Emote.None,
                figure, actionPose, distant, 1f, entityMatrix, Simulation.PlayerExtra.None,
                Tile.BrickModel04, figure is 4 or 12 ? primary : null,
                e.Working
                    ? .2f + .45f * MathF.Sin(e.Phase)
                    : null,
                null, 0f,
                e.Model.Behavior == Behavior.Walk &&
                    e.DanceTimer <= 0f
                        ? new PlayerLocomotionPose(e.Phase,
                            e.Moving && !e.Working ? 4.5f : 0f,
                            new Vector2(MathF.Sin(e.Yaw), MathF.Cos(e.Yaw)))
                        : null);
            return _entScratch.Count - start;
        }
        /// <summary>
        /// Returns the largest Max.Y, skipping leading NaN values; boxes must be non-empty, which
        /// the caller checks. For tops NaN, 2, 3 the while loop stops at index 1 with 2, and the
        /// for loop then finds 3. A NaN after the first number never wins the comparison, and an
        /// all-NaN array returns NaN.
        /// </summary>
        static float HighestTop(ModelBox[] boxes)
        {
            int index = 0;
            float highest = boxes[0].Max.Y;
            while (float.IsNaN(highest) && ++index < boxes.Length) highest = boxes[index].Max.Y;
            // The pre-increment starts after the box whose value is already held.
            for (index++; index < boxes.Length; index++)
                if (boxes[index].Max.Y > highest) highest = boxes[index].Max.Y;
            return highest;
        }

        /// <summary>Emits an entity's model as 3D geometry: as a minifigure or
        /// brick layout where the edition asks for it, otherwise box by box with
        /// walking animation and action poses. Returns the vertex count.</summary>
        public int EmitEntityModel3D(Entity e, bool lod = false,
            float lodMinVol = 0f, FigureActionState? action =
                default)
        {
            // The minifigure style returns before the ActorGeometryScope is created.
            if (GameEditionRules.For(_atlas.Edition).ActorStyle ==
                ActorVisualStyle.BrickMinifigure)
                return EmitMinifigureEntity(e, lod, action);
            // The scope is disposed when the method leaves, on both the brick return and the
            // box-by-box path.
            using var _actor = new ActorGeometryScope(this);
            // Under the brick edition, non-ordinary actors emit through the brick layout templates.
            if (BrickEdition && !_ordinaryActorGeometry)
            {
                int brickStart = _entScratch.Count;
                // A name containing "rijdend" takes the quadruped template; otherwise swimmers
                // become fish, fliers birds, workers and non-buildable animals persons, and the
                // remaining buildable animals quadrupeds.
                int brickKind = e.Model.Name.Contains("rijdend", StringComparison.Ordinal)
                    ? (int)BrickSceneKind.Quadruped
                    : e.Model.Behavior == Behavior.Swim
                    ? (int)BrickSceneKind.Fish
                    : e.Model.Behavior == Behavior.Fly
                    ? (int)BrickSceneKind.Bird
                    : e.Model.Worker || !Models.IsBuildableAnimal(e.Model)
                    ? (int)BrickSceneKind.Person
                    : (int)BrickSceneKind.Quadruped;
                Matrix4x4 brickPose = BrickSceneTemplates.Pose(
                    e.Pos, e.Yaw, 0f, 0f);
                FigureActionPose? brickAction = null;
                if (action != null)
                {
                    FigureActionPose actionPose = new(e, action.Value);
                    brickAction = actionPose;
                    // The action's body rotation and offset go before the world pose, matching the
                    // order used for minifigures.
                    brickPose = Matrix4x4.CreateFromQuaternion(actionPose.Body) *
                        Matrix4x4.CreateTranslation(actionPose.Offset * e.Scale) *
                        brickPose;
                }
                BrickSceneTemplates.Emit((BrickSceneKind)brickKind, brickPose,
                    BrickPalette.ColourForTile(e.Primary), e.Phase,
                    _brickEmit ??= EmitBrickPart,
                    moving: e.Moving && e.Model.Animated,
                    action: brickAction);
                return _entScratch.Count - brickStart;
            }
            int count = 0;
            float cos = MathF.Cos(e.Yaw);
            float sin = MathF.Sin(e.Yaw);
            // Walking animation is turned off while an action pose drives the figure.
            bool animate = e.Model.Animated && e.Moving && action == null;
            FigureActionState state = default;
            bool hasAction = action != null;
            if (hasAction) state = action!.Value;
            FigureActionPose pose = hasAction ? new(e, state) : default;
            float modelScale = e.Scale;
            foreach (ModelBox box in e.Model.Boxes)
            {
                // At reduced detail, static non-leg boxes whose unscaled volume is below lodMinVol
                // are dropped; legs and animated boxes are always kept.
                if (lod && !box.Leg && box.Motion == ModelMotion.None)
                {
                    Vector3 size = box.Max - box.Min;
                    if (size.X * size.Y * size.Z < lodMinVol) continue;
                }
                count += 36;
                Vector3 bottom = box.Min;
                Vector3 top = box.Max;
                float centerX = (bottom.X + top.X) * .5f;
                float centerZ = (bottom.Z + top.Z) * .5f;
                // yaw and roll hold cos and sin of pitch; at pitch 0 they stay 1 and 0 and the leg
                // rotation branch is skipped.
                float pitch = 0f, yaw = 1f, roll = 0f;
                // Legs pivot at their scaled top and centre Z, so they swing from the hip.
                float pivotY = top.Y * modelScale, pivotZ = centerZ * modelScale;
                Quaternion jointRotation = animate ? ModelAnimation.Rotation(box, e.Phase) : Quaternion.Identity;
                Quaternion actionRotation = Quaternion.Identity;
                Vector3 actionOffset = Vector3.Zero;
                if (hasAction) pose.Joint(box, out actionRotation, out actionOffset);
                if (animate && box.Leg && box.Motion == ModelMotion.None)
                {
                    // Legs with X and Z of the same sign get phase 0 or 2π, the others π, so
                    // diagonal pairs swing together. The swing amplitude is 0.5 radians.
                    float limbPhase = (centerX >= 0f ? 0f : MathF.PI) +
                        (centerZ >= 0f ? 0f : MathF.PI);
                    pitch = MathF.Sin(e.Phase + limbPhase) * .5f;
                    yaw = MathF.Cos(pitch);
                    roll = MathF.Sin(pitch);
                }
                // Bit 2 of i picks X, bit 1 Y and bit 0 Z; for example i = 5 (binary 101) takes
                // top X, bottom Y and top Z.
                for (int i = 0; i < 8; i++)
                {
                    float x = ((i & 4) == 0 ? bottom.X : top.X) * modelScale;
                    float y = ((i & 2) == 0 ? bottom.Y : top.Y) * modelScale;
                    float z = ((i & 1) == 0 ? bottom.Z : top.Z) * modelScale;
                    if (box.Motion != ModelMotion.None)
                    {
                        // Animated boxes are transformed from unscaled corners and scaled
                        // afterwards, replacing the plain scaled corner computed above.
                        Vector3 transformed = ModelAnimation.TransformPoint(box,
                            new Vector3((i & 4) == 0 ? bottom.X : top.X,
                                (i & 2) == 0 ? bottom.Y : top.Y,
                                (i & 1) == 0 ? bottom.Z : top.Z),
                            jointRotation) * modelScale;
                        x = transformed.X;
                        y = transformed.Y;
                        z = transformed.Z;
                    }
                    else if (pitch != 0f)
                    {
                        float py = y - pivotY, pz = z - pivotZ;
                        y = pivotY + py * yaw - pz * roll;
                        z = pivotZ + py * roll + pz * yaw;
                    }
                    if (hasAction)
                    {
                        // The action transform works in model units, so the corner is unscaled
                        // before it and rescaled after it.
                        Vector3 actionCorner = pose.Transform(
                            new Vector3(x, y, z) / modelScale,
                            actionRotation, actionOffset) * modelScale;
                        x = actionCorner.X;
                        y = actionCorner.Y;
                        z = actionCorner.Z;
                    }
                    // Rotates about Y by the entity yaw and adds its position; with yaw π/2 a
                    // local corner at x = 1, z = 0 lands at world offset Z = -1.
                    _corner[i] = new Vector3(e.Pos.X + z * sin + x * cos, e.Pos.Y + y,
                        e.Pos.Z + z * cos - x * sin);
                }
                // Boxes flagged Primary take the entity's primary tile when it has one.
                Tile tile = box.Primary && e.HasPrimary ? e.Primary : box.Tile;
                AddBoxCorners(tile, 1f);
            }
            // Action props are appended after the body boxes and add to the same count.
            if (hasAction) count += EmitFigureActionProps(e, pose);
            return count;
        }
        /// <summary>
        /// Emits each prop box of the action pose, placed by its joint rotation and offset, scaled
        /// by the entity and rotated by its yaw. Returns 36 vertices per prop.
        /// </summary>
        int EmitFigureActionProps(Entity entity, FigureActionPose pose)
        {
            int count = 0;
            Quaternion rotation = default;
            Vector3 offset = default;
            foreach (ModelBox box in pose.Props)
            {
                pose.Joint(box, out rotation, out offset);
                // sin and cos depend only on the entity, so every box gets the same values.
                float sin = MathF.Sin(entity.Yaw), cos = MathF.Cos(entity.Yaw);
                for (int c = 0; c < 8; c++)
                {
                    Vector3 local = pose.Transform(
                        FigureActionPose.Corner(box, c), rotation, offset) *
                        entity.Scale;
                    _corner[c] = entity.Pos + new Vector3(
                        local.X * cos + local.Z * sin,
                        local.Y,
                        local.Z * cos - local.X * sin);
                }
                AddBoxCorners(box.Tile, 1f);
                count++;
            }
            return count * 36;
        }
        /// <summary>
        /// Draws the three Simon pads that lie within far of the eye, each with a base plate, a
        /// post, a sign panel and counting markers.
        /// </summary>
        public void EmitSharedSimonActivity(Simulation sim, Vector3 eye, float far)
        {
            // Boxes are given by centre and size; the brick edition uses ArcadeBox, which takes no
            // light value, and the other editions emit an axis-aligned box with that light.
            void Box(Vector3 center, Vector3 size, Tile tile, float light)
            {
                if (BrickEdition)
                {
                    ArcadeBox(center, size, tile, 0f, 0f);
                    return;
                }
                EmitBoxAA(_entScratch, center - size * .5f, center + size * .5f, tile, light);
            }

            // Only shown while a shared session or a part world owns the activity.
            if (!sim.SimonActive ||
                (!sim.SharedActivityActive && sim.World.PartWorld == null))
                return;
            for (int pad = 0; pad < 3; pad++)
            {
                Vector3 c = sim.SimonPad(pad);
                // Compares squared distances so no square root is needed.
                if (Vector3.DistanceSquared(c, eye) > far * far) continue;
                Tile tile = pad switch
                {
                    0 => BrickEdition ? Tile.BrickModel52 : Tile.BrickModel43,
                    1 => Tile.BrickModel38,
                    _ => Tile.BrickModel20
                };
                // A flashing pad raises its plate and panel light from .85 to 1.8 and gets an
                // extra overlay plate.
                bool flash = sim.SharedSimonFlashPad == pad &&
                    sim.SharedSimonFlashTimer > 0f;
                Box(c + Vector3.UnitY * .05f, new Vector3(1.8f, .1f, 1.8f), tile,
                    flash ? 1.8f : .85f);
                Box(c + new Vector3(0, .65f, .98f), new Vector3(.1f, 1.3f, .1f), Tile.BrickModel19, .9f);
                Box(c + new Vector3(0, 1.3f, .98f), new Vector3(1.2f, .4f, .15f), tile, flash ? 1.8f : .85f);
                // Pad n gets n + 1 markers on both faces of the panel, centred on it; for pad 2
                // the X offsets are (0 − 1)·.28 = -.28, 0 and .28.
                for (int i = 0; i <= pad; i++)
                for (int side = -1; side <= 1; side += 2)
                    Box(c + new Vector3((i - pad * .5f) * .28f, 1.3f, .98f + side * .1f),
                        new Vector3(.16f, .16f, .05f), Tile.BrickModel01, 1.3f);
                if (flash) Box(c + Vector3.UnitY * .18f, new Vector3(1.4f, .14f, 1.4f), Tile.BrickModel02, 1.9f);
            }
        }

        /// <summary>
        /// The simulation fills the reused _storyMissionVisuals list with the visuals near the eye
        /// for the given viewer slot, and each entry is then emitted with that same slot.
        /// </summary>
        public void EmitStoryMissions(Simulation sim, Vector3 eye, float far,
            int viewerSlot = 1)
        {
            sim.CaptureStoryMissionVisuals(
                eye, far, _storyMissionVisuals, viewerSlot);
            foreach (StoryMissionVisual visual in _storyMissionVisuals)
                EmitStoryMissionObject(sim, visual, viewerSlot);
        }
    }
}
