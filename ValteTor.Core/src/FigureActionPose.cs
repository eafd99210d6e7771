/*
 * Computes a temporary, render-only pose for a world figure while it plays one of its actions,
 * from the figure's model boxes and the action's progress. A shared per-model Rig measures the
 * model once and assigns each unjointed box an inferred bone and pivot. The constructor derives a
 * fade envelope, whole-body rotation and offset, and extra prop boxes, then lifts the figure so no
 * rotated box dips below the ground. Renderers then call Joint, Transform or WorldPoint per box to
 * place every corner: joint rotation about the pivot, then body rotation, then offset, then entity
 * scale, yaw and position.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;

namespace ValteTor.Core;

/// <summary>Render-only pose data for one replaceable world-figure motion.</summary>
public readonly struct FigureActionPose
{
    /// <summary>
    /// Cache shared by every pose and by FlightBounds, so each model is measured and its bones
    /// inferred only once. Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<Model, Rig> Rigs = new();
    /// <summary>
    /// Rig of this pose's model; Joint and BuildProps read its bones, shoulders and hands.
    /// </summary>
    private readonly Rig _rig;
    /// <summary>
    /// World-figure index from the action state; several motions and props switch on specific index
    /// values.
    /// </summary>
    private readonly int _index;

    /// <summary>Semantic motion currently driving the pose.</summary>
    public readonly FigureActionMotion Motion;
    /// <summary>Action timeline position in 0..1.</summary>
    public readonly float Progress;
    /// <summary>Fade envelope in 0..1.</summary>
    public readonly float Blend;
    /// <summary>0..1 measure of whether fold-out wings are mechanically unfolded.</summary>
    public readonly float FlightWingOpen;
    /// <summary>0..1 measure of whether the figure is physically carried into the air.</summary>
    public readonly float FlightAirborne;
    /// <summary>Model height in world metres.</summary>
    public readonly float Height;
    /// <summary>Maximum absolute model half-width in world metres.</summary>
    public readonly float HalfWidth;
    /// <summary>Maximum absolute front/back model extent in world metres, measured from its centreline.</summary>
    public readonly float Depth;
    /// <summary>Shoulder height in world metres.</summary>
    public readonly float Shoulder;
    /// <summary>Body rotation. Carried vehicles use this as their attitude.</summary>
    public readonly Quaternion Body;
    /// <summary>World-space translation in metres.</summary>
    public readonly Vector3 Offset;
    /// <summary>Action-only visual boxes. World preview draws these too.</summary>
    public readonly IReadOnlyList<ModelBox> Props;

    /// <summary>
    /// Hermite smoothstep: 0 at or below from, 1 at or above to, and an S-curve between. Example:
    /// Smooth(0, .12f, .06f) gives u = .5 and returns .5 * .5 * (3 - 1) = .5.
    /// </summary>
    private static float Smooth(float from, float to, float value)
    {
        // The clamp keeps values outside the window flat at 0 or 1, so windows can be multiplied
        // together to form envelopes.
        float u = Math.Clamp((value - from) / (to - from), 0, 1);
        return u * u * (3 - 2 * u);
    }

    /// <summary>
    /// Sine that completes the given number of full cycles as progress goes from 0 to 1, ranging
    /// -1..1; repeats of 1.5 ends half-way through a cycle.
    /// </summary>
    private static float Pulse(float progress, float repeats) => MathF.Sin(progress * MathF.PI * 2 * repeats);

    /// <summary>Builds a bounded generic pose for the rendered world-figure index.</summary>
    public FigureActionPose(Entity entity, FigureActionState state)
    {
        // Static lambda, so the factory captures nothing and only the model is used to build the
        // Rig.
        Rig rig = Rigs.GetOrAdd(entity.Model, static model => new Rig(model));
        _rig = rig;
        _index = state.FigureIndex;
        // The action index selects the definition from this figure's action list; only its Motion
        // is used here.
        var definition = Models.GetWorldFigureActions(_index)[state.ActionIndex];
        Motion = definition.Motion;
        Progress = state.Progress;
        // Fades in over the first 12% and out over the last 12%. At Progress .5 this is 1 * (1 -
        // 0) = 1; at .94 it is 1 * (1 - .5) = .5.
        Blend = Smooth(0, 0.12f, Progress) * (1 - Smooth(.88f, 1, Progress));
        Height = rig.Height;
        HalfWidth = rig.HalfWidth;
        Depth = rig.Depth;
        Shoulder = rig.Shoulder;
        // Wings open from 1.5% to 18% and close from 86% to 98.5%, so they spread before take-off
        // and fold after landing. Zero for every non-flight motion.
        FlightWingOpen = Motion == FigureActionMotion.Fly
            ? Smooth(.015f, .18f, Progress) * (1 - Smooth(.86f, .985f, Progress)) : 0;
        // Airborne only rises once the wings are nearly open (18% onwards) and falls back from 70%
        // to 86%, inside the wing-open window.
        FlightAirborne = Motion == FigureActionMotion.Fly
            ? Smooth(.18f, .34f, Progress) * (1 - Smooth(.7f, .86f, Progress)) : 0;
        // One shared three-cycle pulse drives several motions. Angles are radians; lift is upward
        // model-space translation.
        float pulse = Pulse(Progress, 3), yaw = 0, pitch = 0, roll = 0, lift = 0;
        Vector3 move = Vector3.Zero;
        switch (Motion)
        {
            // While airborne the figure climbs 2.2 and traces a loop: one sideways sweep and two
            // forward/back sweeps across the 32%–72% glide window.
            case FigureActionMotion.Fly:
                float airborne = FlightAirborne;
                float glide = Smooth(.32f, .72f, Progress);
                // Divided by entity.Scale because WorldPoint multiplies model-space offsets by the
                // scale, so the flight path keeps the same world size at any scale.
                move = new Vector3(
                    MathF.Sin(glide * MathF.PI * 2) * 1.25f * airborne,
                    2.2f * airborne,
                    MathF.Sin(glide * MathF.PI * 4) * .85f * airborne) / entity.Scale;
                yaw = MathF.Sin(glide * MathF.PI * 2) * .7f * airborne;
                pitch = -.34f * airborne;
                roll = -MathF.Sin(glide * MathF.PI * 2) * .22f * airborne;
                break;
            case FigureActionMotion.Jump:
                // Only positive half-waves count, giving two hops, or three for figure index 17,
                // with the body resting between hops.
                float jump = MathF.Max(0, Pulse(Progress, _index is 17 ? 3 : 2));
                lift = jump * (rig.Quadruped ? .52f : .78f) * Blend / entity.Scale;
                pitch = -.1f * jump * Blend; break;
            case FigureActionMotion.Spin:
                yaw = MathF.PI * 2 * Smooth(.08f, .92f, Progress);
                lift = .055f * Blend; break;
            case FigureActionMotion.Dance:
                roll = pulse * (_index == 8 ? .2f : .11f) * Blend;
                yaw = Pulse(Progress, 1.5f) * .3f * Blend;
                lift = MathF.Abs(pulse) * .1f * Blend; break;
            case FigureActionMotion.Waddle:
                roll = pulse * .16f * Blend;
                yaw = pulse * .24f * Blend;
                move.X = pulse * .14f * Blend;
                lift = MathF.Abs(pulse) * .07f * Blend; break;
            // Uses a half sine instead of Blend, so the bow peaks at 58% of the way and reaches
            // zero at both ends.
            case FigureActionMotion.Bow: pitch = -.58f * MathF.Sin(Progress * MathF.PI); break;
            case FigureActionMotion.HeroPose:
                yaw = -.22f * Blend; pitch = -.05f * Blend; break;
            case FigureActionMotion.Joke: yaw = Pulse(Progress, 1) * .16f * Blend; break;
            case FigureActionMotion.Bark:
            case FigureActionMotion.Roar: pitch = -.06f * Blend; break;
            case FigureActionMotion.CarRev:
                pitch = -.065f * Smooth(.10f, .25f, Progress) * (1 - Smooth(.65f, .88f, Progress)); break;
            case FigureActionMotion.CarHorn:
                pitch = -.08f * MathF.Max(0, Pulse(Progress, 2)) * Blend; break;
            case FigureActionMotion.CarTurn:
                yaw = MathF.Sin(Smooth(.1f, .9f, Progress) * MathF.PI * 2) * (_index == 37 ? .28f : .55f) * Blend;
                break;
        }
        // At or beyond the ends of the timeline the body is forced upright, whatever the motion
        // formulas give there.
        Body = Progress <= 0 || Progress >= 1 ? Quaternion.Identity : Quaternion.CreateFromYawPitchRoll(yaw, pitch, roll);
        Offset = move + Vector3.UnitY * lift;
        Props = BuildProps();
        // Ground clamp: the lowest transformed corner of all model boxes and props is found.
        // Props, Body and Offset must already be set, because MinimumY uses them through
        // Transform.
        float minimumY = 0;
        foreach (var box in entity.Model.Boxes) minimumY = MathF.Min(minimumY, MinimumY(box));
        foreach (var box in Props) minimumY = MathF.Min(minimumY, MinimumY(box));
        // Starting minimumY at 0 means the figure is only ever lifted, never pushed down. Example:
        // a bow whose lowest corner reaches -.05 raises Offset by .05.
        Offset += Vector3.UnitY * MathF.Max(0, -minimumY);
    }

    /// <summary>
    /// Lowest model-space Y of a box's eight corners after its joint rotation, body rotation and
    /// offset.
    /// </summary>
    private float MinimumY(ModelBox box)
    {
        Joint(box, out var rotation, out var pivot);
        float minimum = float.PositiveInfinity;
        for (int corner = 0; corner < 8; corner++)
            minimum = MathF.Min(minimum, Transform(Corner(box, corner), rotation, pivot).Y);
        return minimum;
    }

    /// <summary>Returns one of an axis-aligned box's eight geometric corners.</summary>
    public static Vector3 Corner(ModelBox box, int corner) => new(
        (corner & 4) == 0 ? box.Min.X : box.Max.X, (corner & 2) == 0 ? box.Min.Y : box.Max.Y,
        (corner & 1) == 0 ? box.Min.Z : box.Max.Z);

    /// <summary>Returns a part's normalized joint rotation and local pivot in model coordinates.</summary>
    public void Joint(ModelBox box, out Quaternion rotation, out Vector3 pivot)
    {
        var (joint, sourcePivot) = _rig.Resolve(box);
        pivot = sourcePivot;
        rotation = Quaternion.Identity;
        // With a zero envelope every joint is at rest, but the pivot is still returned for
        // callers.
        if (Blend <= 0) return;
        // Left-side joints mirror right-side angles by flipping sign; every other joint counts as
        // right-side.
        float direction = joint is ModelJoint.LeftArm or ModelJoint.LeftLeg or ModelJoint.LeftEar or ModelJoint.LeftWing ? -1 : 1;
        float pulse = Pulse(Progress, 3), pitch = 0, yaw = 0, roll = 0;
        // Wings rotate up to 90° about Z by FlightWingOpen alone, not Blend, so they follow the
        // flight open/close windows.
        if (joint is ModelJoint.LeftWing or ModelJoint.RightWing)
        {
            rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, direction * MathF.PI * .5f * FlightWingOpen);
            return;
        }
        // Car wheels spin about X around their own motion pivot. Rotation is not scaled by Blend,
        // and the eased 8%–92% window means the wheels stop at whole or quarter turns.
        if (_rig.Car && box.Motion == ModelMotion.WheelSpin)
        {
            pivot = box.MotionPivot;
            // Turns per action: 5 for a rev, 1.5 for a turn and a quarter turn for any other
            // motion.
            float revolutions = Motion == FigureActionMotion.CarRev ? 5 : Motion == FigureActionMotion.CarTurn ? 1.5f : .25f;
            rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI * 2 * revolutions * Smooth(.08f, .92f, Progress));
            return;
        }
        // Each branch sets raw angles for the joint and motion; the final line scales them all by
        // Blend. Unmatched joints and motions stay at rest.
        switch (joint)
        {
            case ModelJoint.LeftArm or ModelJoint.RightArm:
                switch (Motion)
                {
                    case FigureActionMotion.Wave:
                        // One-armed gestures, such as wave, salute, lasso and hair sway, move only
                        // the right arm (direction > 0); the left keeps its rest pose.
                        if (direction > 0) { roll = 2.35f + pulse * .45f; pitch = -.2f; } break;
                    case FigureActionMotion.Salute:
                        if (direction > 0) { roll = 2.25f; pitch = -.4f; yaw = -.22f; } break;
                    case FigureActionMotion.Lasso:
                        if (direction > 0) { roll = 2.75f; pitch = -.18f; yaw = Pulse(Progress, 2) * .25f; } break;
                    case FigureActionMotion.Fly: roll = direction * 1.35f * FlightWingOpen; pitch = -.32f * FlightWingOpen; break;
                    case FigureActionMotion.HeroPose: roll = direction * .8f; pitch = -1.25f; break;
                    case FigureActionMotion.Magic: roll = direction * .65f; pitch = -1.2f; yaw = direction * -.35f; break;
                    case FigureActionMotion.Hug: roll = direction * .34f; pitch = -1.45f; yaw = -direction * .48f; break;
                    case FigureActionMotion.Flap:
                        roll = direction * (1.1f + pulse * .75f); pitch = -.15f; break;
                    // direction * direction is 1, so the pulse term has the same sign on both arms
                    // and they sway together while the .8 spread is mirrored.
                    case FigureActionMotion.Dance: roll = direction * (.8f + direction * pulse * .65f); pitch = -.3f + Pulse(Progress, 1.5f) * .3f; break;
                    case FigureActionMotion.Jump: roll = direction * (_index == 17 ? .28f : 1.45f); pitch = _index == 17 ? -.5f : -.3f; break;
                    case FigureActionMotion.Joke:
                        roll = direction * (direction > 0 ? 1.65f : .42f); pitch = -.8f + pulse * .15f; break;
                    case FigureActionMotion.Spin: roll = direction * .9f; pitch = -.2f; break;
                    case FigureActionMotion.Bow: pitch = direction > 0 ? -.65f : .15f; roll = direction * .18f; break;
                    case FigureActionMotion.Roar: roll = direction * 1.15f; pitch = -.55f; break;
                    case FigureActionMotion.HairSway: if (direction > 0) { roll = 1.75f; pitch = -.65f; } break;
                }
                break;
            case ModelJoint.LeftLeg or ModelJoint.RightLeg:
                switch (Motion)
                {
                    // These motions explicitly keep the legs still.
                    case FigureActionMotion.Salute:
                    case FigureActionMotion.Magic:
                    case FigureActionMotion.Bow:
                    case FigureActionMotion.Hug:
                    case FigureActionMotion.EarWiggle: break;
                    case FigureActionMotion.Dance:
                        pitch = direction * pulse * .42f; roll = direction * .08f; break;
                    case FigureActionMotion.Waddle: pitch = direction * pulse * .48f; break;
                    case FigureActionMotion.Jump: pitch = _rig.Quadruped ? -pulse * .28f : MathF.Max(0, pulse) * .42f; break;
                    case FigureActionMotion.Fly: pitch = -.2f * FlightAirborne; break;
                    case FigureActionMotion.HeroPose: roll = direction * .14f; break;
                    case FigureActionMotion.Spin: pitch = direction * .18f; break;
                    // Only quadruped legs whose pivot lies behind the centre (negative Z) tilt,
                    // crouching the hindquarters while the tail wags.
                    case FigureActionMotion.TailWag: pitch = _rig.Quadruped && pivot.Z < 0 ? -.22f : 0; break;
                } break;
            case ModelJoint.Head:
                pitch = Motion switch
                {
                    FigureActionMotion.Bark => -.2f + MathF.Max(0, pulse) * .22f,
                    FigureActionMotion.Roar => -.32f + Pulse(Progress, 2) * .08f,
                    FigureActionMotion.Bow => .16f,
                    FigureActionMotion.Hug => .12f,
                    FigureActionMotion.Joke => pulse * .12f,
                    _ => 0
                };
                if (Motion is FigureActionMotion.Wave or FigureActionMotion.Dance or FigureActionMotion.TailWag)
                    roll = Pulse(Progress, 1.5f) * .1f;
                if (Motion == FigureActionMotion.HeroPose) yaw = .25f;
                break;
            case ModelJoint.LeftEar or ModelJoint.RightEar:
                // Each ear's phase is shifted by ±.08, so the two ears wiggle slightly out of
                // step.
                if (Motion == FigureActionMotion.EarWiggle)
                    roll = direction * (.12f + Pulse(Progress + direction * .08f, 4) * .48f);
                else if (Motion is FigureActionMotion.Dance or FigureActionMotion.Jump)
                    roll = direction * pulse * .1f;
                break;
            case ModelJoint.Tail:
                if (Motion == FigureActionMotion.TailWag) yaw = Pulse(Progress, 5) * .9f;
                else if (Motion is FigureActionMotion.Jump or FigureActionMotion.Bark)
                    yaw = pulse * .3f;
                break;
            case ModelJoint.Hair:
                if (Motion == FigureActionMotion.HairSway) { roll = Pulse(Progress, 1.5f) * .34f; pitch = -.1f; }
                else if (Motion is FigureActionMotion.Dance or FigureActionMotion.Spin)
                    roll = Pulse(Progress, 2) * .18f;
                break;
            case ModelJoint.Cape:
                if (Motion is FigureActionMotion.HeroPose or FigureActionMotion.Fly or FigureActionMotion.Spin)
                { pitch = -.2f; yaw = Pulse(Progress, 1) * .24f; }
                break;
            case ModelJoint.TowHook:
                if (Motion == FigureActionMotion.CarTurn) pitch = -.28f * MathF.Sin(Progress * MathF.PI);
                break;
            case ModelJoint.Fork:
                if (Motion == FigureActionMotion.CarTurn) pitch = -.36f * MathF.Sin(Progress * MathF.PI);
                break;
        }
        // Every joint angle fades with the envelope. Wings and wheels return earlier and are not
        // scaled.
        rotation = Quaternion.CreateFromYawPitchRoll(yaw * Blend, pitch * Blend, roll * Blend);
    }

    /// <summary>Transforms a point using a known model joint and whole-character offset.</summary>
    public Vector3 Transform(Vector3 point, Quaternion joint, Vector3 pivot)
        => Vector3.Transform(pivot + Vector3.Transform(point - pivot, joint), Body) + Offset;

    /// <summary>Transforms a point of a model box into world space.</summary>
    public Vector3 WorldPoint(Entity entity, ModelBox box, Vector3 point)
    {
        // Uses the same per-box joint as the pose, so this is the world-space counterpart of
        // Transform.
        Joint(box, out var rotation, out var pivot);
        var local = Transform(point, rotation, pivot) * entity.Scale;
        // Rotates about the vertical axis by entity yaw. Example: yaw π/2 maps local (1, 0, 0) to
        // (0, 0, -1) before adding Pos.
        float sin = MathF.Sin(entity.Yaw), cos = MathF.Cos(entity.Yaw);
        return entity.Pos + new Vector3(local.X * cos + local.Z * sin, local.Y, local.Z * cos - local.X * sin);
    }

    /// <summary>Returns a horizontal world-space bubble around the figure's maximum airborne envelope.</summary>
    public static FigureActionBounds FlightBounds(Entity entity)
    {
        // Static and needs no pose: it uses the model's precomputed worst-case radius, scaled to
        // world size.
        float radius = Rigs.GetOrAdd(entity.Model, static model => new Rig(model)).FlightRadius * entity.Scale;
        // The extra 1.55 horizontally and at least 2.2 vertically cover the flight displacement on
        // top of the model's reach. Example: radius 1 gives ±2.55 sideways and a top at Pos.Y +
        // 3.2.
        float horizontal = radius + 1.55f, vertical = MathF.Max(2.2f, radius);
        return new FigureActionBounds(entity.Pos + new Vector3(-horizontal, 0, -horizontal),
            entity.Pos + new Vector3(horizontal, radius + vertical, horizontal));
    }

    /// <summary>
    /// Builds extra boxes that exist only during certain motions or figure indices. At most one
    /// branch applies.
    /// </summary>
    private IReadOnlyList<ModelBox> BuildProps()
    {
        // No props outside the envelope, so idle figures draw nothing extra.
        if (Blend <= 0) return Array.Empty<ModelBox>();
        var boxes = new List<ModelBox>();
        float p = Progress, fade = Blend;
        // Props grow and shrink with the fade envelope because their size is scaled by Blend.
        // Default joint is Body with a zero pivot.
        void Add(Vector3 center, Vector3 size, Tile tile, ModelJoint joint = ModelJoint.Body, Vector3 pivot = default)
        {
            Vector3 half = size * (.5f * fade);
            boxes.Add(new ModelBox(center - half, center + half, tile, joint: joint, jointPivot: pivot));
        }
        // Twenty-four small beads on a circle that rotates two full turns over the action, lying
        // flat in XZ or upright in XY.
        void Ring(Vector3 center, float radius, Tile tile, bool vertical = false, ModelJoint joint = ModelJoint.Body, Vector3 pivot = default)
        {
            for (int i = 0; i < 24; i++)
            {
                // Phase advances by p * 4π, so the ring spins as progress moves.
                float angle = i * MathF.PI * 2 / 24 + p * MathF.PI * 4;
                var direction = vertical ? new Vector3(MathF.Cos(angle), MathF.Sin(angle), 0)
                    : new Vector3(MathF.Cos(angle), 0, MathF.Sin(angle));
                Add(center + direction * radius, new Vector3(.06f), tile, joint, pivot);
            }
        }
        // Lasso props are attached to the right arm and pivot at the right shoulder, so they
        // follow the raised arm's rotation.
        if (Motion == FigureActionMotion.Lasso)
        {
            var hand = _rig.RightHand;
            var shoulder = _rig.RightShoulder;
            Ring(hand - Vector3.UnitY * .24f, .38f, Tile.Chocolate, false, ModelJoint.RightArm, shoulder);
            Add(hand - Vector3.UnitY * .13f, new Vector3(.035f, .26f, .035f), Tile.Chocolate, ModelJoint.RightArm, shoulder);
        }
        else if (Motion == FigureActionMotion.Fly && FlightWingOpen > .5f)
        {
            // Same window as FlightAirborne: feathers lengthen only while the figure is carried
            // aloft.
            float feather = Smooth(.18f, .34f, p) * (1 - Smooth(.7f, .86f, p));
            if (feather > .001f)
                foreach (float side in new[] { -1f, 1f })
                    for (int i = 0; i < 4; i++)
                        Add(new Vector3(side * HalfWidth * .28f, Height * .38f - i * .075f, -Depth - .06f),
                            new Vector3(.065f - i * .008f, .1f + feather * .08f, .065f), i < 2 ? Tile.WoolWhite : Tile.WoolBlue);
        }
        else if (Motion == FigureActionMotion.Magic)
        {
            // Sparkle colour depends on the figure index, and figure 4 also gets a cross that bobs
            // above its head.
            Tile tile = _index == 4 ? Tile.Ice : _index == 13 ? Tile.WoolBlue : Tile.WoolPink;
            for (int i = 0; i < 10; i++)
            {
                float angle = i * MathF.PI * 2 / 10 + p * MathF.PI * 2;
                var center = new Vector3(MathF.Cos(angle) * .45f, Height * .74f + MathF.Sin(angle) * .35f, Depth + .3f);
                Add(center, new Vector3(.06f, .15f, .06f), tile);
                Add(center, new Vector3(.15f, .045f, .05f), Tile.WoolWhite);
            }
            if (_index == 4)
            {
                var center = new Vector3(0, Height + .3f * MathF.Sin(p * MathF.PI), Depth + .28f);
                Add(center, new Vector3(.07f, .55f, .07f), Tile.Ice);
                Add(center, new Vector3(.55f, .07f, .07f), Tile.Ice);
                Add(center, new Vector3(.08f, .08f, .18f), Tile.WoolWhite);
            }
        }
        else if (Motion == FigureActionMotion.Jump && _index == 17)
        {
            // Three full turns of this angle tip the 32-dot ring around the X axis over the
            // action.
            float rainbow = p * MathF.PI * 2 * 3;
            for (int i = 0; i < 32; i++)
            {
                float angle = i * MathF.PI * 2 / 32;
                Add(new Vector3(MathF.Cos(angle) * .57f, Shoulder + MathF.Sin(angle) * .62f * MathF.Cos(rainbow),
                    MathF.Sin(angle) * .62f * MathF.Sin(rainbow)), new Vector3(.037f), Tile.WoolRed);
            }
        }
        else if (Motion == FigureActionMotion.Joke && _index is 14 or 24)
        {
            // Figure 14 holds its prop in the right hand and figure 24 in the left. Both the pivot
            // and the joint are chosen to match that hand.
            var hand = _index == 14 ? _rig.RightHand : _rig.LeftHand;
            var shoulder = _index == 14 ? _rig.RightShoulder : _rig.LeftShoulder;
            var joint = _index == 14 ? ModelJoint.RightArm : ModelJoint.LeftArm;
            if (_index == 14)
            {
                Add(hand + new Vector3(0, -.12f, .04f), new Vector3(.05f, .26f, .05f), Tile.Slate, joint, shoulder);
                Add(hand + new Vector3(0, -.27f, .04f), new Vector3(.12f), Tile.Marble, joint, shoulder);
            }
            else
            {
                Add(hand + new Vector3(-.07f, -.1f, .08f), new Vector3(.19f, .025f, .25f), Tile.WoolWhite, joint, shoulder);
                Add(hand + new Vector3(.1f, -.13f, .08f), new Vector3(.19f, .025f, .25f), Tile.WoolWhite, joint, shoulder);
                Add(hand + new Vector3(.015f, -.15f, .08f), new Vector3(.39f, .035f, .27f), Tile.WoolBlue, joint, shoulder);
            }
        }
        else if (Motion == FigureActionMotion.Dance && _index == 25)
        {
            var hand = _rig.RightHand;
            var shoulder = _rig.RightShoulder;
            Add(hand - Vector3.UnitY * .17f, new Vector3(.04f, .34f, .04f), Tile.WoolGreen, ModelJoint.RightArm, shoulder);
            foreach (float side in new[] { -1f, 0f, 1f })
            {
                var center = hand + new Vector3(side * .1f, -.35f, 0);
                Add(center, new Vector3(.12f, .045f, .08f), Tile.WoolOrange, ModelJoint.RightArm, shoulder);
                Add(center, new Vector3(.045f, .12f, .08f), Tile.WoolOrange, ModelJoint.RightArm, shoulder);
                Add(center, new Vector3(.045f, .045f, .09f), Tile.WoolYellow, ModelJoint.RightArm, shoulder);
            }
        }
        else if (Motion is FigureActionMotion.Bark or FigureActionMotion.Roar or FigureActionMotion.CarHorn)
        {
            for (int i = 0; i < 3; i++)
            {
                // Three arcs move outward twice per action, each a third of a cycle apart, growing
                // as they travel. Example: p .25, i 1 gives x = .833 and radius .375.
                float x = (p * 2 + i / 3f) % 1, radius = .1f + x * .33f;
                var center = new Vector3(0, Height * (_rig.Car ? .7f : .78f), Depth + .16f + x * .6f);
                for (int dot = 0; dot < 7; dot++)
                {
                    float angle = -.7f + dot * .23f;
                    Add(center + new Vector3(MathF.Sin(angle) * radius, MathF.Cos(angle) * radius, 0), new Vector3(.05f),
                        _rig.Car ? Tile.WoolYellow : Tile.WoolWhite);
                }
            }
        }
        else if (Motion == FigureActionMotion.CarTurn && _index is 26 or 29 or 34)
        {
            // Placed just outside the right flank, beyond HalfWidth.
            var tow = new Vector3(HalfWidth + .23f, .65f, .2f);
            Add(tow, new Vector3(.06f, .85f, .06f), Tile.Chocolate);
            for (int x = 0; x < 4; x++)
                for (int y = 0; y < 3; y++)
                    Add(tow + new Vector3(.08f + x * .1f, .29f + y * .1f, 0), new Vector3(.095f, .095f, .04f),
                        ((x + y) & 1) == 0 ? Tile.WoolPink : Tile.WoolWhite);
        }
        else if (Motion == FigureActionMotion.CarTurn && _index is 30 or 31 or 35)
        {
            // One stack per side, placed just outside the model's half-width.
            foreach (float side in new[] { -1f, 1f })
            {
                var center = new Vector3(side * (HalfWidth + .35f), .1f, .45f);
                Add(center, new Vector3(.24f, .2f, .24f), Tile.WoolOrange);
                Add(center + Vector3.UnitY * .17f, new Vector3(.14f), Tile.WoolWhite);
                Add(center + Vector3.UnitY * .28f, new Vector3(.08f, .09f, .08f), Tile.WoolOrange);
            }
        }
        else if (Motion == FigureActionMotion.CarTurn && _index == 32)
        {
            // Eight markers circle above the roof, completing one revolution over the action.
            for (int i = 0; i < 8; i++)
            {
                float angle = i * MathF.PI * 2 / 8 + p * MathF.PI * 2;
                var center = new Vector3(MathF.Cos(angle) * .45f, Height + .12f, MathF.Sin(angle) * .45f);
                Add(center, new Vector3(.15f, .055f, .055f), Tile.WoolPink);
                Add(center, new Vector3(.055f, .15f, .055f), Tile.WoolPink);
                Add(center, new Vector3(.055f), Tile.WoolYellow);
            }
        }
        // An empty list is replaced by the shared empty array, so actions without props allocate
        // no array.
        return boxes.Count > 0 ? boxes.ToArray() : Array.Empty<ModelBox>();
    }

    /// <summary>Groups model boxes into high-level bones.</summary>
    private sealed class Rig
    {
        /// <summary>
        /// Extents measured from the origin: tallest box top, widest absolute X and farthest
        /// absolute Z. All start at 0, so none is negative.
        /// </summary>
        public readonly float Height, HalfWidth, Depth, Shoulder;
        public readonly float FlightRadius;
        public readonly bool Quadruped, Car;
        public readonly Vector3 RightShoulder, LeftShoulder, RightHand, LeftHand;
        /// <summary>
        /// Hip height and sideways offset of the tallest front leg, used as the pivot for inferred
        /// legs.
        /// </summary>
        private readonly float _legHip, _legX;
        private readonly Model _model;
        /// <summary>
        /// Inferred joint and pivot per model box, filled once in the constructor and read by
        /// Resolve.
        /// </summary>
        private readonly Dictionary<ModelBox, (ModelJoint Joint, Vector3 Pivot)> _bones = new();

        /// <summary>
        /// Order matters: extents, then arm and leg measurements, then shoulders and hands, and
        /// only then bone inference, because IsArm and Infer read the earlier fields.
        /// </summary>
        public Rig(Model model)
        {
            _model = model;
            // Quadruped and car status are set by model name and catalogue lookup, and they
            // suppress arm inference in IsArm.
            Quadruped = model.Name is "Pluto" or "Simba" or "Snuffie";
            Car = FigureCatalog.IsDriveable(Array.IndexOf(Models.WorldFigureNames, model.Name));
            float height = 0, halfWidth = 0, depth = 0;
            foreach (var box in model.Boxes)
            {
                height = MathF.Max(height, box.Max.Y);
                halfWidth = MathF.Max(halfWidth, MathF.Max(MathF.Abs(box.Min.X), MathF.Abs(box.Max.X)));
                depth = MathF.Max(depth, MathF.Max(MathF.Abs(box.Min.Z), MathF.Abs(box.Max.Z)));
            }
            Height = height; HalfWidth = halfWidth; Depth = depth;
            // Defaults apply when the model has no arm or leg boxes. The hand starts at 36% of
            // height, so measured arm bottoms can only lower it.
            float shoulder = 0, armX = halfWidth * .55f, hand = height * .36f, legHip = 0, legX = halfWidth * .3f;
            foreach (var box in model.Boxes)
            {
                if (IsArm(box))
                {
                    // Shoulder comes from the highest arm top, the hand from the lowest arm
                    // bottom, and armX from the innermost arm centre.
                    shoulder = MathF.Max(shoulder, box.Max.Y);
                    hand = MathF.Min(hand, box.Min.Y);
                    armX = MathF.Min(armX, MathF.Abs((box.Min.X + box.Max.X) * .5f));
                }
                else if (box.Leg && (box.Min.Z + box.Max.Z) * .5f >= -depth * .55f && box.Max.Y > legHip)
                {
                    // Legs whose centre is more than 55% of Depth behind the origin are ignored.
                    // The tallest remaining leg sets both the hip height and its X.
                    legHip = box.Max.Y;
                    legX = MathF.Abs((box.Min.X + box.Max.X) * .5f);
                }
            }
            // The shoulder pivot sits 2.5% of height below the arm top. Without arms it falls back
            // to 65% of height.
            Shoulder = (shoulder > 0 ? shoulder : height * .65f) - height * .025f;
            _legHip = legHip; _legX = legX;
            RightShoulder = new Vector3(armX, Shoulder, 0);
            LeftShoulder = new Vector3(-armX, Shoulder, 0);
            // Hands sit 5% of height outward from the shoulder line and slightly forward; the left
            // hand mirrors the right.
            RightHand = new Vector3(armX + height * .05f, hand, .04f);
            LeftHand = new Vector3(-RightHand.X, hand, .04f);
            // Starts at the diagonal of the extents, then grows by a bound on how far each corner
            // can reach when rotated about its bone pivot.
            float radius = MathF.Sqrt(halfWidth * halfWidth + height * height + depth * depth);
            foreach (var box in model.Boxes)
            {
                var bone = Infer(box);
                _bones[box] = bone;
                for (int corner = 0; corner < 8; corner++)
                {
                    var point = FigureActionPose.Corner(box, corner);
                    // Pivot distance plus corner-to-pivot distance bounds the corner's distance
                    // from the origin under any rotation about that pivot.
                    radius = MathF.Max(radius, bone.Pivot.Length() + (point - bone.Pivot).Length());
                }
            }
            // Also covers the flight feather props behind the back, so FlightBounds contains them.
            FlightRadius = MathF.Max(radius, new Vector3(halfWidth * .28f + .04f, height * .38f + .1f, depth + .1f).Length());
        }
        private bool IsArm(ModelBox box)
        {
            var center = (box.Min + box.Max) * .5f;
            // Arms are leg-flagged boxes set well out to the side (beyond 42% of HalfWidth) and
            // above 18% of height. Quadrupeds and cars never get arms.
            return !Quadruped && !Car && box.Leg && MathF.Abs(center.X) > HalfWidth * .42f && center.Y > Height * .18f;
        }
        /// <summary>
        /// An explicit joint on the box wins. Otherwise the inferred bone is used, and boxes not in
        /// the map, such as Body props, fall back to a rigid Body with a zero pivot.
        /// </summary>
        public (ModelJoint Joint, Vector3 Pivot) Resolve(ModelBox box)
            => box.Joint != ModelJoint.Body ? (box.Joint, box.JointPivot)
                : _bones.TryGetValue(box, out var inferred) ? inferred : (ModelJoint.Body, Vector3.Zero);
        private (ModelJoint Joint, Vector3 Pivot) Infer(ModelBox box)
        {
            // Tests run in order and the first match wins: car parts, tail, named arm, arm, leg,
            // hair, cape, ears, then head.
            if (box.Joint != ModelJoint.Body) return (box.Joint, box.JointPivot);
            var center = (box.Min + box.Max) * .5f;
            float side = center.X < 0 ? -1 : 1;
            // Car models animate only two named special parts; everything else stays rigid apart
            // from wheels.
            if (Car)
            {
                if (_model.Name == "Takel" && center.Z < -.55f && center.Y > .72f
                    && box.Tile is Tile.Marble or Tile.Slate) return (ModelJoint.TowHook, new Vector3(0, .8f, -.4f));
                if (_model.Name == "Guido" && center.Z > .6f && box.Tile == Tile.Marble)
                    return (ModelJoint.Fork, new Vector3(0, .58f, .42f));
                return (ModelJoint.Body, Vector3.Zero);
            }
            // Boxes far behind the centre become tails only for quadrupeds and the listed models,
            // pivoting near the rear at 43% of height.
            if (center.Z < -Depth * .55f && (Quadruped || _model.Name is "Mickey Mouse" or "Minnie Mouse" or "Stitch" or "Knorretje"))
                return (ModelJoint.Tail, new Vector3(0, Height * .43f, -Depth * .35f));
            if (_model.Name == "Opa Pluis" && center.X > HalfWidth * .72f && box.Tile == Tile.Chocolate)
                return (ModelJoint.RightArm, RightShoulder);
            if (IsArm(box)) return (side < 0 ? ModelJoint.LeftArm : ModelJoint.RightArm, side < 0 ? LeftShoulder : RightShoulder);
            // Quadruped legs pivot forward or back by 22% of Depth according to the box's side,
            // giving separate front and rear pivots.
            if (box.Leg) return (side < 0 ? ModelJoint.LeftLeg : ModelJoint.RightLeg,
                new Vector3(side * _legX, _legHip, Quadruped ? MathF.CopySign(Depth * .22f, center.Z) : 0));
            if (_model.Name == "Rapunzel" && center.X > HalfWidth * .45f && center.Z < .1f
                && center.Y < Height * .91f && box.Tile is Tile.WoolWhite or Tile.WoolYellow or Tile.Sand or Tile.Gold)
                return (ModelJoint.Hair, new Vector3(HalfWidth * .5f, Height * .91f, -.06f));
            if (_model.Name == "Elsa" && center.Z < -Depth * .38f && center.Y < Height * .88f)
                return (ModelJoint.Cape, new Vector3(0, Height * .7f, -Depth * .18f));
            // Ear rules: upper side boxes for the first group of names, and upper outer boxes for
            // the single named model, each with its own pivot placement.
            if ((_model.Name is "Nijntje" or "Nina" or "Vader Pluis" or "Moeder Pluis" or "Opa Pluis" or "Oma Pluis")
                && center.Y > Height * .76f && MathF.Abs(center.X) > Height * .045f
                || _model.Name == "Stitch" && MathF.Abs(center.X) > HalfWidth * .45f && center.Y > Height * .65f)
                return (side < 0 ? ModelJoint.LeftEar : ModelJoint.RightEar,
                    new Vector3(side * (_model.Name is "Nijntje" or "Nina" or "Vader Pluis" or "Moeder Pluis" or "Opa Pluis" or "Oma Pluis" ? Height * .085f : HalfWidth * .4f),
                        Height * (_model.Name is "Nijntje" or "Nina" or "Vader Pluis" or "Moeder Pluis" or "Opa Pluis" or "Oma Pluis" ? .71f : .76f), 0));
            // Head threshold depends on the model: 49% of height for the first name group, 56% for
            // the second, else 65%. The pivot sits at that height.
            float threshold = Height * (_model.Name is "Nijntje" or "Nina" or "Vader Pluis" or "Moeder Pluis" or "Opa Pluis" or "Oma Pluis" ? .49f
                : _model.Name is "Boris" or "Barbara" or "Knorretje" ? .56f : .65f);
            // For quadrupeds, high boxes at or behind the centre stay with the body, so only the
            // front part turns as a head.
            if (center.Y > threshold) return Quadruped && center.Z <= 0
                ? (ModelJoint.Body, Vector3.Zero) : (ModelJoint.Head, new Vector3(0, threshold, Quadruped ? Depth * .25f : 0));
            return (ModelJoint.Body, Vector3.Zero);
        }
    }
}
