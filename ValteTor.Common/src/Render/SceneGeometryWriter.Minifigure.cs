/*
 * Builds one minifigure's geometry and emits it through EmitMinifigureBox and EmitAxisFlat, which
 * all share one Ctx passed by ref. The root transform is set first: a caller-supplied matrix, or
 * scale times pose, lifted for imported figures so that swung feet stay above the floor. Each side
 * then gets leg and arm angles, starting from the walk sine or a captured locomotion pose and
 * overridden in turn by seated, crouching, emote, action, tuck and carrying. After the limbs come
 * the torso, hip and head, face prints unless distant, and finally the hair, hat, cape, extras and
 * accessories chosen by figure index. Imported figures (Parts edition) and procedural figures use
 * separate part layouts and constants.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using ValteTor.Core;
using static ValteTor.Core.Simulation;

namespace ValteTor.Render;

public sealed partial class SceneGeometryWriter
{
    /// <summary>
    /// One dress-up minifigure transformed to a world root and animation pose.
    /// </summary>
    public void EmitMinifigure3D(Vector3 position, float yaw, Tile body, Tile pants,
        Tile? hair = null, Tile? hat = null, bool seated = false, bool crouching = false,
        float phase = 0, bool moving = true, Emote emote = Emote.None, int figure = -1,
        FigureActionPose? action = null,
        bool distant = false, float scale = 1, Matrix4x4? authoredRoot = null,
        PlayerExtra extra = PlayerExtra.None, Tile extraTile = Tile.BrickModel30,
        Tile? cape = null, float? armPitch = null,
        float? legPitch = null, float tuck = 0f,
        PlayerLocomotionPose? locomotion = null, float locomotionStride = 1.4f,
        bool carrying = false)
        // <b>tuck</b> ∈ [0,1]: blends hips and arms toward the flat
        // <see cref="TuckHip"/>/<see cref="TuckArm"/> pose and fades the
        // arm and leg roll; <c>≤ 0</c> (the default) leaves the pose as is.
    {
        // Every emit call below reads root, the seated and crouching flags, distant and imported
        // from this context, so all of them must be set before the first emit.
        Ctx ctx = default;
        ctx.seated = seated;
        ctx.crouching = crouching;
        ctx.owner = this;
        ctx.distant = distant;
        // This flag picks the imported mesh layout (ImportedLegPivot, shoulder and foot constants)
        // over the hard-coded procedural offsets for the whole figure.
        ctx.imported = _atlas.Edition == WorldEdition.Parts;

        // The arm colour is also used for the hands, head, neck studs and several accessories. For
        // example, figure 23 gets Gold, figure 6 gets BrickModel56, and the default figure -1
        // falls through to BrickModel14.
        var armColor = figure switch
        {
            5 or 7 or 16 or >= 22 and <= 25 => Tile.Gold,
            6 or 15 => Tile.BrickModel56,
            14 => Tile.BrickModel15,
            >= 17 and <= 20 => Tile.BrickModel32,
            21 => Tile.BrickModel36,
            _ => Tile.BrickModel14,
        };

        // A still figure gets walk 0, so every procedural swing is zero. With phase π/2 the walk
        // is 1, which gives a leg swing of 0.34 rad.
        float walk = moving ? MathF.Sin(phase) : 0f;
        // A captured locomotion pose supplies its own leg/arm joints (angle +
        // roll) while the figure is standing or walking; seated and crouching
        // figures keep the procedural pose.
        var lj = locomotion is { } lp && !seated && !crouching
            ? PlayerLocomotion.Joints(lp, yaw, MinifigureMesh.ImportedLegPivot, 0.022312492f,
                locomotionStride, 0f, 0f)
            : default;
        // Since && binds tighter than ||, the procedural swing applies when there is no locomotion
        // pose, or when the figure is dancing or booing and not carrying.
        float legSwing = locomotion is null || !carrying && emote is Emote.Dance or Emote.Boos
      ? walk * 0.34f
      : lj.LegPitch;

        // Weapon-action twitch: a sine over the action's progress, scaled by
        // the action's blend.
        float actionTwitch = action is { } actionPose
            ? MathF.Sin(actionPose.Progress * MathF.PI * 2f * 3f) * actionPose.Blend : 0f;

        // System.Numerics composes as row vectors, so the scale is applied in local space before
        // the world pose.
        ctx.root = authoredRoot ?? Matrix4x4.CreateScale(scale) *
            BrickSceneTemplates.Pose(position, yaw, 0f, 0f);
        // Only standing or walking imported figures get the floor lift. Seated and crouching
        // figures are placed by fixed hip heights further down.
        if (ctx.imported && !seated && !crouching)
        {
            // Starting at negative infinity makes the loop keep the larger of the two legs'
            // values.
            float walkingFloor = float.NegativeInfinity;
            for (int walkLeg = -1; walkLeg <= 1; walkLeg += 2)
            {
                // The leg pitch here repeats the choice made in the main limb loop (locomotion,
                // dance override, action twitch), so the lift matches the legs that are actually
                // emitted.
                float walkLegPitch = locomotion is null ? walkLeg * legSwing
                    : walkLeg < 0 ? lj.LeftLegPitch : lj.RightLegPitch;
                if (!carrying && emote is Emote.Dance or Emote.Boos) walkLegPitch = walkLeg * legSwing;
                walkLegPitch += walkLeg * actionTwitch * .18f;
                float walkLegRoll = walkLeg < 0 ? lj.LeftLegRoll : lj.RightLegRoll;
                // A forward pitch lowers the toe and a backward pitch lowers the heel, so each
                // case uses that foot extent as the lever arm.
                float heel = walkLegPitch >= 0 ? MinifigureMesh.ImportedFootFront : MinifigureMesh.ImportedFootHeel;
                // Lowest foot point below the floor: the toe or heel drop plus the half-width drop
                // from roll, minus the rise of the sole as the leg rotates about the pivot. With
                // pitch 0 and roll 0 this gives 0, so there is no lift.
                walkingFloor = MathF.Max(walkingFloor,
                    heel * MathF.Abs(MathF.Sin(walkLegPitch)) *
                        MathF.Cos(walkLegRoll) +
                    MinifigureMesh.ImportedFootHalfWidth * MathF.Abs(MathF.Sin(walkLegRoll)) -
                    MinifigureMesh.ImportedLegPivot * (1 - MathF.Cos(walkLegPitch) * MathF.Cos(walkLegRoll)));
            }
            // Pre-multiplying applies the lift in the figure's local space before the root
            // transform.
            ctx.root = Matrix4x4.CreateTranslation(0, walkingFloor, 0) * ctx.root;
        }
        for (int s = -1; s <= 1; s += 2) // -1 = left, +1 = right
        {
            // Per-side authored joints are used only when a locomotion pose exists and the dance
            // or boo emote is not overriding it, or when the figure is carrying.
            bool authored = locomotion is not null &&
                (carrying || emote is not (Emote.Dance or Emote.Boos));
            float leg = authored ? s < 0 ? lj.LeftLegPitch : lj.RightLegPitch : s * legSwing;
            leg += s * actionTwitch * 0.18f;
            // Procedural arms counter-swing against the leg on the same side. A leg at 0.34 rad
            // gives an arm at -0.306 rad.
            float armX = authored
                ? s < 0 ? lj.LeftArmPitch : lj.RightArmPitch : -leg * .9f;
            // The roll values come from the locomotion joints, which are all zero when there is no
            // pose, because lj is default.
            float armZ = s < 0 ? lj.LeftArmRoll : lj.RightArmRoll;
            float legZ = s < 0 ? lj.LeftLegRoll : lj.RightLegRoll;
            // Seated defaults to a horizontal thigh (-π/2) and a slightly lowered arm. Caller
            // pitches replace them, and armPitch also applies when not seated.
            if (seated) { leg = legPitch ?? -1.5707964f; armX = armPitch ?? -0.65f; }
            else if (armPitch is not null) armX = armPitch.Value;
            if (crouching)
            {
                // Crouching is applied after seated, so it wins if both are set. Procedural legs
                // stay at 0 and are shortened by scaling at the leg emit instead.
                leg = ctx.imported ? -1.5707964f : 0f; armX = -1f;
            }
            // Pointing: the right arm goes up and sways.
            if (s == 1 && emote == Emote.Magic)  armZ = -2.2f + MathF.Sin(phase * 1.8f) * 0.18f;
            // Dance and boo replace both arm angles. The arms swing in opposite directions and
            // roll outward.
            if (emote is Emote.Dance or Emote.Boos) { armX = s * MathF.Sin(phase) * 0.8f; armZ = s * 0.4f; }
            if (emote is Emote.Surprise or Emote.ThumbsUp) armZ = -s * 2.1f;
            // Action gestures run after the emotes, so they override the emote arm angles for the
            // motions they handle.
            if (action is { } weaponGesture)
            {
                // The pattern binds before &&, so only the right arm salutes or casts. At full
                // blend it rolls to -2.2 rad, with the twitch added on top.
                if (weaponGesture.Motion is FigureActionMotion.Salute or
                    FigureActionMotion.Magic && s == 1)
                    armZ = -2.2f * weaponGesture.Blend + actionTwitch * .2f;
                // Both arms open mirrored by the wing spread. A FlightWingOpen of 1 gives a roll
                // of ±1.1 rad.
                if (weaponGesture.Motion == FigureActionMotion.Flap)
                    armZ = s * weaponGesture.FlightWingOpen * 1.1f;
                if (weaponGesture.Motion is FigureActionMotion.Spin or
                    FigureActionMotion.Lasso or FigureActionMotion.HeroPose)
                    armX = -1.2f * weaponGesture.Blend;
            }
            if (!seated && !crouching && tuck > 0f)
            {
                // With tuck 0.5, each pitch moves halfway to its tuck target and each roll is
                // halved.
                float t = Math.Clamp(tuck, 0f, 1f);
                leg += (TuckHip - leg) * t;
                armX += (TuckArm - armX) * t;
                armZ *= 1f - t;
                legZ *= 1f - t;
            }
            // Carrying: both hands stay together at chest height (forward).
            if (carrying) { armX = -1.05f; armZ = 0f; }

            if (ctx.imported)
            {
                float hipX = s * MinifigureMesh.ImportedLegX;
                float hipPivot = MinifigureMesh.ImportedLegPivot;
                // Seated and crouching legs are rotated about the standing pivot and then dropped
                // by hh minus the pivot.
                float hh = seated ? .4429f : crouching ? .18f : hipPivot;
                var legPose = JointPose(new Vector3(hipX, hipPivot, 0),
                        leg, legZ) *
                    Matrix4x4.CreateTranslation(0, hh - hipPivot, 0);
                // Only the imported layout has distinct right-hand leg, arm and hand parts.
                EmitMinifigureBox(s == 1 ? MinifigurePart.RightLeg : MinifigurePart.Leg, pants,
                    new Vector3(hipX, 0f, 0), Vector3.One, legPose,
                    false, false, ref ctx);

                var shoulder = new Vector3(s * MinifigureMesh.ImportedShoulderX, MinifigureMesh.ImportedShoulderY, 0);
                var armPose = JointPose(shoulder, armX, armZ);
                EmitMinifigureBox(s == 1 ? MinifigurePart.RightArm : MinifigurePart.Arm,
                    body, shoulder, Vector3.One, armPose, true, false, ref ctx);
                // The hand reuses the arm pose, so it rotates with the arm about the shoulder.
                EmitMinifigureBox(s == 1 ? MinifigurePart.RightClaw : MinifigurePart.Claw,
                    armColor,
                    shoulder + MinifigureMesh.ImportedWristOffset(s), Vector3.One, armPose,
                    true, false, ref ctx);
            }
            else
            {
            // Seated and crouched hips sit lower than the standing hip at 0.66.
            var hipY = seated ? .55f : crouching ? .3f : .66f;
            var hipPos = new Vector3(s * .13f, hipY, 0);
            // Seated: rotate the leg about its standing hip, then shift it down
            // to the seated hip height.
            var legPose = JointPose(new Vector3(s * .13f, .66f, 0),
                leg, legZ);
            if (seated) legPose = legPose * Matrix4x4.CreateTranslation(0, hipY - .66f, 0);
            // A crouching procedural leg is not rotated; it is squashed to 42% of its height and
            // nudged up slightly.
            EmitMinifigureBox(MinifigurePart.Leg, pants,
                new Vector3(s * .13f, crouching ? .025f : 0f, 0),
                crouching ? new Vector3(1f, .42f, 1f) : Vector3.One, legPose, false, false, ref ctx);

            // The procedural layout emits a hip block for each side, rolled a quarter turn. The
            // imported layout emits a single hip after the loop.
            EmitMinifigureBox(MinifigurePart.Hip, pants,
                hipPos, Vector3.One,
                JointPose(hipPos, 0, MathF.PI * .5f), false, false, ref ctx);
            var shoulderY = 1.25f;
            var armPose = JointPose(new Vector3(s * .35f, shoulderY, 0), armX, armZ);
            EmitMinifigureBox(MinifigurePart.Arm, body,
                new Vector3(s * .35f, shoulderY, 0), Vector3.One, armPose, true, false, ref ctx);
            // The hand sits below the shoulder but shares the arm pose, so it swings with the arm.
            EmitMinifigureBox(MinifigurePart.Claw, armColor,
                new Vector3(s * .35f, .76f, 0.015f), Vector3.One, armPose, true, false, ref ctx);
            }
        }
        var torsoTile = body;
        // A null pose places the torso with the root transform alone.
        EmitMinifigureBox(MinifigurePart.Torso, torsoTile, Vector3.Zero,
            Vector3.One, null, true, false, ref ctx);
        if (ctx.imported)
        {
            // This value positions the hip part and is lowered for seated and crouching figures.
            float headY = seated ? .6571f : crouching ? .39420003f : MinifigureMesh.ImportedHipOrigin;
            EmitMinifigureBox(MinifigurePart.Hip, pants,
                new Vector3(0, headY, 0), Vector3.One, null, false, false, ref ctx);
            EmitMinifigureBox(MinifigurePart.Head, armColor,
                new Vector3(0, MinifigureMesh.ImportedTorsoOrigin, 0),
                Vector3.One, null, true, true, ref ctx);
        }
        else
        {
            // The neck stud is stretched vertically to 1.55 times its height.
            EmitMinifigureBox(MinifigurePart.Stud, armColor,
                new Vector3(0, 1.28f, 0), new Vector3(1, 1.55f, 1), null,
                true, false, ref ctx);
            EmitMinifigureBox(MinifigurePart.Head, armColor,
                new Vector3(0, 1.38f, 0), Vector3.One, null, true, true, ref ctx);
            EmitMinifigureBox(MinifigurePart.Stud, armColor,
                new Vector3(0, 1.72f, 0), Vector3.One, null, true, true, ref ctx);
        }
        // Distant figures skip the eyes, smile and torso prints.
        if (!distant)
        {
            // Two flat dark printed eyes on the face.
            float headZ = ctx.imported ? .23404999f : .222f;
            foreach (int s in new[] { -1, 1 })
            {
                EmitAxisFlat(new Vector3(s * .078f, 1.585f,
                        ctx.imported ? MathF.Sqrt(.0477632f) + .0095f : .218f),
                    new Vector3(.043f, .051f, .015f), Tile.BrickModel00,
                    true, null, ref ctx);
            }
            EmitMinifigureBox(MinifigurePart.Smile, Tile.BrickModel00,
                new Vector3(0, 1.515f, headZ), Vector3.One,
                null, true, true, ref ctx);
            // A thin dark strip across the body, with two small gold squares above it.
            EmitAxisFlat(new Vector3(0, .86f, ctx.imported ? .182f : .157f),
                new Vector3(.4f, .035f, .015f), Tile.BrickModel00, false, null, ref ctx);
            foreach (float ly in new[] { 1.04f, 1.16f })
                EmitAxisFlat(new Vector3(0, ly, ctx.imported ? .182f : .158f),
                    new Vector3(.024f, .024f, .015f), Tile.Gold, false, null, ref ctx);
        }
        // Hair, hats and shoulder accessories reuse one scaled mesh: CostumeRound for imported
        // figures, the head mesh for procedural ones.
        var accessoryPart = ctx.imported ? MinifigurePart.CostumeRound : MinifigurePart.Head;
        // An explicit hat wins. Otherwise figures 8, 7 and 0 get a default cover, and any other
        // figure gets none.
        var headCover = hat;
        if (headCover is null)
            headCover = figure switch { 8 => Tile.BrickModel15, 7 => Tile.BrickModel56,
                0 => Tile.BrickModel32, _ => null };
        if (hair is { } hairTile)
        {
            // Hair is a squashed copy set back behind the head.
            EmitMinifigureBox(accessoryPart, hairTile,
                new Vector3(0, 1.56f, -.13f), new Vector3(1.05f, .75f, .62f),
                null, true, true, ref ctx);
        }
        if (headCover is { } coverTile)
        {
            // A hat is a wide, thin brim plus a narrower, taller crown just above it.
            EmitMinifigureBox(accessoryPart, coverTile,
                new Vector3(0, 1.72f, 0), new Vector3(1.45f, .11f, 1.3f),
                null, true, true, ref ctx);
            EmitMinifigureBox(accessoryPart, coverTile,
                new Vector3(0, 1.755f, 0),
                new Vector3(.9f, .45f, .9f), null, true, true, ref ctx); // crown
        }
        if (cape is { } capeTile)
        {
            // A broad flat sheet behind the torso: thin depth (z) behind the
            // back face, wide span across the shoulders (x) and a tall drop
            // below them (y), so it reads as a hanging cape.
            EmitAxisFlat(new Vector3(0, 1.06f, -.22f),
                new Vector3(.53f, .83f, .045f), capeTile, false, null, ref ctx);
        }
        if (extra == PlayerExtra.Pon)
        {
            // The Pon extra is a deep block behind the back.
            EmitAxisFlat(new Vector3(0, 1.06f, -.25f),
                new Vector3(.36f, .42f, .22f), extraTile, false, null, ref ctx);
        }
        // Figures 2 and 3 get dark pieces, and 10, 19 and 20 get them in arm colour. Each piece is
        // pitched a quarter turn about its own position.
        if (figure is 2 or 3 or 10 or 19 or 20)
            foreach (int shoulder in new[] { -1, 1 })
                EmitMinifigureBox(accessoryPart,
                    figure is 2 or 3 ? Tile.BrickModel00 : armColor,
                    new Vector3(shoulder * .25f, 1.74f, -.01f),
                    new Vector3(.63f, .22f, .63f), JointPose(
                        new Vector3(shoulder * .25f, 1.74f, -.01f), MathF.PI * .5f, 0),
                    true, true, ref ctx);
        // A tall, narrow pair on each side of the head in arm colour.
        if (figure is >= 22 and <= 25 or 16 or 17)
            foreach (int shoulder in new[] { -1, 1 })
                EmitMinifigureBox(accessoryPart, armColor,
                    new Vector3(shoulder * .12f, 1.71f, 0),
                    new Vector3(.3f, 1.55f, .42f), null, true, true, ref ctx);

        if (figure == 3)
        {
            EmitAxisFlat(new Vector3(.15f, 1.84f, .07f), new Vector3(.26f, .12f, .07f),
                Tile.BrickModel30, true, null, ref ctx);
            EmitAxisFlat(new Vector3(-.02f, 1.84f, .07f),
                new Vector3(.16f, .16f, .07f), Tile.BrickModel30, true, null, ref ctx);
        }
        if (figure == 1)
        {
            EmitAxisFlat(new Vector3(0, 1.18f, .17f), new Vector3(.42f, .17f, .07f),
                Tile.BrickModel15, false, null, ref ctx);
            EmitAxisFlat(new Vector3(0, 1.36f, -.03f), new Vector3(.51f, .1f, .34f),
                Tile.BrickModel19, false, null, ref ctx);
            // Without an action the wings stay folded (spread 0).
            float spread = action is { } flightPose ? flightPose.FlightWingOpen : 0f;
            foreach (int hand in new[] { -1, 1 })
            {
                // The roll is hand × (1 − spread) × π/2. A spread of 0 rolls each wing a quarter
                // turn, and a spread of 1 leaves it flat. Both wing pieces share this pivot.
                var wing = JointPose(new Vector3(hand * .27f, 1.2f, -.22f),
                    0, (hand * (1f - spread)) * MathF.PI * .5f);
                EmitAxisFlat(new Vector3(hand * .64f, 1.2f, -.22f),
                    new Vector3(.76f, .15f, .1f), Tile.Gold, false, wing, ref ctx);
                EmitAxisFlat(new Vector3(hand * .95f, 1.2f, -.215f),
                    new Vector3(.15f, .17f, .12f), Tile.BrickModel30, false, wing, ref ctx);
            }
        }
        if (figure == 14)
        {
            // A gold plate with a smaller dark plate layered just in front of it on the face.
            EmitAxisFlat(new Vector3(0, 1.60f, .23f), new Vector3(.23f, .18f, .03f),
                Tile.Gold, true, null, ref ctx);
            EmitAxisFlat(new Vector3(0, 1.60f, .25f), new Vector3(.08f, .12f, .02f),
                Tile.BrickModel00, true, null, ref ctx);
        }
        // Both figures get the same face piece, but figure 7's is wider (0.22 versus 0.07).
        if (figure is 5 or 7)
            EmitAxisFlat(new Vector3(0, 1.53f, .3f),
                new Vector3(figure == 7 ? .22f : .07f, .07f, .2f),
                Tile.BrickModel04, true, null, ref ctx);
        // Figure 6 gets these side pieces in BrickModel56, the others in the dark tile.
        if (figure is 6 or 8 or 9 or 18)
            foreach (int hand in new[] { -1, 1 })
                EmitMinifigureBox(accessoryPart,
                    figure == 6 ? Tile.BrickModel56 : Tile.BrickModel00,
                    new Vector3(hand * .27f, 1.5f, -.05f),
                    new Vector3(.35f, 1.1f, .45f), null, true, true, ref ctx);
        // Figure 15 and the Backpack extra both add the same pair of tall gold studs.
        if (figure == 15 || extra == PlayerExtra.Backpack)
            foreach (int shoulder in new[] { -1, 1 })
                EmitMinifigureBox(MinifigurePart.Stud, Tile.Gold,
                    new Vector3(shoulder * .19f, 1.73f, 0),
                    new Vector3(.6f, 2, .6f), null, true, true, ref ctx);
        // The Bats extra adds two flat pieces behind the shoulders in the extra tile.
        if (extra == PlayerExtra.Bats)
            foreach (int hand in new[] { -1, 1 })
                EmitAxisFlat(new Vector3(hand * .47f, 1.19f, -.2f),
                    new Vector3(.5f, .3f, .07f), extraTile, false, null, ref ctx);
    }
}
