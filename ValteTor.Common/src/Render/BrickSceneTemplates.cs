/*
 * Turns a scene kind, a root transform and animation inputs into a stream of positioned catalogue
 * parts, each handed to a caller-supplied callback as soon as it is placed. Emit first passes the
 * root to RequireRigid, then sends vehicle kinds to the vehicle templates; any other kind is built
 * in a switch whose cases place every part through the local At helper. At resolves the part's
 * colour, composes its local rotation and offset with an optional Joint bend, and multiplies by
 * the root last, so all case coordinates are in the root's frame. Motion comes from sines of phase
 * and the action pose, and the class keeps no state between calls.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

/// <summary>
/// Code-authored brick scenes for the built-in skins. Vehicle kinds are
/// handed to <see cref="BrickVehicleTemplates"/>; the remaining kinds are
/// assembled here from catalogue parts placed relative to the root
/// transform, with colours resolved through the brick palette.
/// </summary>
public static class BrickSceneTemplates
{
    /// <summary>Duration of the rocket's launch dust plume, in seconds.</summary>
    public const float RocketDustSeconds = 1.8f;

    /// <summary>
    /// Builds a root transform from a position and roll, pitch and yaw
    /// angles, applied in that order before the translation.
    /// </summary>
    public static Matrix4x4 Pose(Vector3 position, float yaw = 0, float pitch = 0,
        float roll = 0) => Matrix4x4.CreateRotationZ(roll) *
        Matrix4x4.CreateRotationX(-pitch) *
        Matrix4x4.CreateRotationY(yaw) *
        Matrix4x4.CreateTranslation(position);

    /// <summary>
    /// Builds one scene for kind under root and calls emit once per part, in placement order.
    /// primary is a palette index used by most cases. phase drives the walk sine and the rocket
    /// exhaust flicker. seated, moving and action shape the figures. legs, firing and dust affect
    /// only the rocket, and articulatedCoaster affects only the coaster. expandedAircraft is only
    /// forwarded to the vehicle templates.
    /// </summary>
    public static void Emit(BrickSceneKind kind, Matrix4x4 root, int primary, float phase,
        Action<BrickScenePart> emit, bool seated = false, bool moving = true,
        FigureActionPose? action = null, bool expandedBalloon = true,
        bool expandedAircraft = false, bool articulatedCoaster = false,
        float legs = 1f, bool firing = false, float dust = -1f)
    {
        BrickPartMeshBuilder.RequireRigid(root);
        // Plane, Boat, Helicopter and every kind whose enum value lies between Bus and Rover
        // inclusive go to the vehicle templates. Balloon goes there only when expandedBalloon is
        // true, so the compact balloon case below is used only when it is false.
        if (kind is BrickSceneKind.Plane or BrickSceneKind.Boat or BrickSceneKind.Helicopter
                or >= BrickSceneKind.Bus and <= BrickSceneKind.Rover
            || kind is BrickSceneKind.Balloon && expandedBalloon)
        {
            // Only expandedAircraft is forwarded with the shared inputs. The figure, rocket and
            // coaster options have no effect on this path.
            BrickVehicleTemplates.Emit(kind, root, primary, phase, emit, expandedAircraft: expandedAircraft);
            return;
        }

        // gait is sin(phase), or 0 when not moving. act completes three sine cycles as Progress
        // runs from 0 to 1 and is scaled by Blend, so Progress 1/12 gives act = Blend. Both are 0
        // with no action.
        float gait = moving ? MathF.Sin(phase) : 0, act = action is { } pose
            ? MathF.Sin(pose.Progress * MathF.Tau * 3) * pose.Blend : 0;
        // Local aliases for catalogue ids that several cases reuse. One-off ids are written
        // inline.
        const string Peg = "3024", Stud = "3005", Roof = "3004", Plate = "3020", Block = "3003",
            Slat = "3023", Square = "3022", Wing = "3039", Cone = "3942c", PlateStud = "3070b";
        switch (kind)
        {
            case BrickSceneKind.Person:
                foreach (int side in new[] { -1, 1 })
                {
                    // Legs swing in opposite directions through side, and seating freezes them.
                    // With gait 1 and act 0, thigh is ±0.38 and calf is ∓0.304.
                    float thigh = seated ? 0 : side * (gait * 0.38f + act * 0.22f);
                    float calf = -thigh * 0.8f, arm = 0;
                    if (action is { } activity)
                    {
                        // Jump and Fly raise only the +x side by 2.35·Blend, while the other side
                        // only wobbles with act. Flap spreads both sides with FlightWingOpen, and
                        // HeroPose opens them by 0.8·Blend.
                        arm = activity.Motion switch
                        {
                            FigureActionMotion.Jump or FigureActionMotion.Fly =>
                                side > 0 ? 2.35f * activity.Blend + act * 0.25f : side * act * 0.4f,
                            FigureActionMotion.Flap =>
                                side * activity.FlightWingOpen * 1.2f,
                            FigureActionMotion.HeroPose =>
                                side * 0.8f * activity.Blend,
                            _ => side * act * 0.4f
                        };
                        // Car actions replace the bend derived from thigh with a fixed −1.1·Blend
                        // bend plus a small act wobble.
                        if (activity.Motion is FigureActionMotion.CarRev
                            or FigureActionMotion.CarHorn or FigureActionMotion.CarTurn)
                            calf = -1.1f * activity.Blend + act * 0.15f;
                    }

                    // Standing, the three pegs stack at heights 0, 0.2 and 0.4. Seated, they lie
                    // at height 0.2 and run forward along z from 0.2 to 0.6. Either way they pivot
                    // about height 0.6 by thigh.
                    for (int segment = 0; segment < 3; segment++)
                        At(Peg, 1, side * 0.25f, seated ? 0.2f : segment * 0.2f,
                            seated ? 0.2f + segment * 0.2f : 0, joint: Joint(0.6f, thigh));
                    // Joint bends about a pivot at height 1.2, forward and back by calf and
                    // sideways by arm. The two parts in the outer column at x ±0.75 share this
                    // bend.
                    Matrix4x4 leg = Joint(1.2f, calf, arm);
                    At(Stud, 1, side * 0.75f, 0.6f, 0, joint: leg);
                    At(Peg, 24, side * 0.75f, 0.4f, 0, joint: leg);
                }
                At(Roof, primary, 0, 0.6f, 0); At(Stud, 24, 0, 1.2f, 0);
                // Flap adds one plate per side. Its roll is ±π/2 when FlightWingOpen is 0, and
                // about ±0.12 rad, nearly flat, when it is 1.
                if (action is { } posed && posed.Motion == FigureActionMotion.Flap)
                    foreach (int side in new[] { -1, 1 })
                        At(Plate, 1, side * 1.25f, 1.1f, -0.35f, rz: side * (MathF.PI / 2 - posed.FlightWingOpen * 1.45f));
                break;
            case BrickSceneKind.Quadruped:
                // front sets x and side sets z. The sign of front·side pairs diagonal corners, so
                // each diagonal pair swings together against the other pair.
                foreach (int front in new[] { -1, 1 })
                    foreach (int side in new[] { -1, 1 })
                        At(Stud, 1, front * 0.25f, 0, side * 0.5f, joint: Joint(0.6f, front * side * (gait * 0.3f + act * 0.2f)));
                At(Block, primary, 0, 0.6f, -0.5f); At(Block, primary, 0, 0.6f, 0.5f); At(Stud, 24, 0, 1.2f, 0.75f);
                // The rear slat at z −1 pitches with a smaller gait term and a larger act term.
                At(Slat, 26, 0, 0.8f, -1f, rx: gait * 0.18f + act * 0.4f);
                break;
            case BrickSceneKind.Bird:
                At(Peg, 24, -0.25f, 0, 0); At(Peg, 24, 0.25f, 0, 0); At(Block, primary, 0, 0.2f, 0); At(Stud, 24, 0, 0.8f, 0.4f);
                // The roll signs are mirrored, so the two side slats lift and drop together
                // instead of rotating the same way.
                At(Slat, 26, -0.75f, 0.6f, 0, rz: (gait + act) * 0.35f); At(Slat, 26, 0.75f, 0.6f, 0, rz: -(gait + act) * 0.35f);
                At(PlateStud, 21, 0, 1, 0.8f);
                break;
            case BrickSceneKind.Fish:
                At(Block, primary, 0, 0, 0); At(Stud, 1, 0, 0.2f, 0.75f);
                // The quarter turn sets the tail slat's base heading, and the yaw wave of gait +
                // act swings it about that heading.
                At(Slat, 26, 0, 0.2f, -0.85f, yaw: (gait + act) * 0.25f + MathF.PI / 2);
                At(Peg, 24, -0.55f, 0.15f, 0, rz: 0.4f); At(Peg, 24, 0.55f, 0.15f, 0, rz: -0.4f);
                break;
            case BrickSceneKind.Plane:
                At("3001", 1, 0, 0.1f, 0, yaw: MathF.PI / 2); At(Wing, 21, 0, 0.1f, 1.5f, yaw: MathF.PI); At(Plate, 1, -1, 0.65f, 0); At(Plate, 1, 1, 0.65f, 0);
                At(Plate, 21, 0, 0.8f, -1.2f); At(Block, 23, 0, 0.7f, 0.5f); At(Slat, 26, 0, 0.7f, -1.5f, rx: MathF.PI / 2);
                break;
            case BrickSceneKind.Boat:
                At(Plate, 26, 0, 0, 0, yaw: MathF.PI / 2);
                foreach (int side in new[] { -1, 1 })
                {
                    At(Roof, 1, side * 0.5f, 0.2f, -0.5f, yaw: MathF.PI / 2); At(Roof, 1, side * 0.5f, 0.2f, 0.5f, yaw: MathF.PI / 2);
                }
                At(Square, primary, 0, 0.4f, 0); At(Wing, 21, 0, 0.2f, 1, yaw: MathF.PI);
                for (int mast = 0; mast < 3; mast++) At(Stud, 1, 0, 0.6f + mast * 0.6f, 0);
                At(Plate, 24, 0.6f, 1.4f, 0, rz: MathF.PI / 2);
                break;
            case BrickSceneKind.Rocket:
                At(Cone, 199, 0, 0.15f, 0);
                At("3943b", 1, 0, 0.75f, 0);
                At("4032a", 21, 0, 1.95f, 0);
                At("3941", 1, 0, 2.15f, 0);
                At("3941", 1, 0, 2.75f, 0);
                At("4032a", 21, 0, 3.35f, 0);
                At("3941", 1, 0, 3.55f, 0);
                At("3941", 21, 0, 4.15f, 0);
                At(Cone, 1, 0, 4.75f, 0);
                At("4589", 21, 0, 5.95f, 0);
                // This places four parts: yaw 0 sets them at z +0.42 and yaw π at z −0.42, each at
                // heights 2.65 and 3.85. Each part faces its yaw and is pitched by a quarter turn.
                foreach (float swingYaw in new[] { 0f, MathF.PI })
                    foreach (float swingY in new[] { 2.65f, 3.85f })
                        At("35381", 26, MathF.Sin(swingYaw) * 0.42f, swingY, MathF.Cos(swingYaw) * 0.42f, swingYaw, MathF.PI / 2);
                for (int leg = 0; leg < 4; leg++)
                {
                    // angle starts at π/4, so these two parts per leg sit on the diagonals. Their
                    // yaw of angle + π turns them to face the axis.
                    float angle = MathF.PI / 4 + leg * MathF.PI / 2, lx = MathF.Sin(angle), lz = MathF.Cos(angle);
                    At("3040b", 21, lx * 1, 0.55f, lz * 1, angle + MathF.PI);
                    At("3040b", 21, lx * 0.85f, 1.15f, lz * 0.85f, angle + MathF.PI);
                    float azimuth = leg * MathF.PI / 2;
                    // legs is clamped to 0..1. At 1, stowOffset is zero and the leg sits on the
                    // skirt ring at radius 1.5. At 0, it slides one unit along openDirection.
                    float open = Math.Clamp(legs, 0, 1), stow = 1 - open;
                    Vector3 outward = new(MathF.Sin(azimuth), 0, MathF.Cos(azimuth)), skirt = outward * 1.5f;
                    // The normalised direction is about (−0.526·outward, 0.850), pointing up and
                    // toward the axis. So with legs 0 the pivot sits at radius about 0.974 and
                    // height 0.85.
                    Vector3 openDirection = Vector3.Normalize(new Vector3(-0.65f * outward.X, 1.05f, -0.65f * outward.Z));
                    // This is about 0.554 rad, the tilt of openDirection from vertical. The
                    // negated pitch leans each strut segment along openDirection.
                    float openPitch = MathF.Atan2(0.65f, 1.05f);
                    Vector3 stowOffset = openDirection * (stow * 1);
                    Vector3 legPivot = skirt + stowOffset;
                    At("4589", 26, legPivot.X, legPivot.Y, legPivot.Z, azimuth);
                    for (int segment = 0; segment < 2; segment++)
                    {
                        // The two segments start 0.45 above the skirt and are spaced 0.6 apart
                        // along openDirection. They also carry the same stow offset as the pivot.
                        Vector3 at = skirt + new Vector3(0, 0.45f, 0) + openDirection * (segment * 0.6f) + stowOffset;
                        At("3062b", 194, at.X, at.Y, at.Z, azimuth, -openPitch);
                    }
                }
                if (firing)
                {
                    // Searing gas issues from the open exhaust for the whole
                    // powered ascent, guttering under the changing thrust.
                    float gas = MathF.Sin(phase * 7) * 0.08f;
                    At("4032a", 106, 0, -0.05f + gas * 0.3f, 0);
                    At("4589", 24, 0, -0.05f + gas, 0, rx: MathF.PI);
                    At("4589", 21, 0.18f, -0.25f - gas, 0, rx: MathF.PI);
                    At("4589", 21, -0.18f, -0.25f + gas, 0, rx: MathF.PI);
                }
                // The default dust of −1 shows no plume, and the plume ends once dust reaches
                // RocketDustSeconds.
                if (dust is >= 0 and < RocketDustSeconds)
                {
                    // Launch-led ground plume: twelve motes spread outward
                    // as the shell rises, thinning out late in the plume.
                    // Directions derive from the mote number, so nothing is
                    // saved or replayed.
                    float age = dust / RocketDustSeconds;
                    // radius eases out, and lift rises and then sinks below ground. Tracing age
                    // 0.5 gives radius 0.75 and lift 0.55 − 0.15 = 0.40. As age approaches 1, lift
                    // approaches −0.6.
                    float radius = 1 - (1 - age) * (1 - age);
                    float lift = MathF.Sin(MathF.PI * age) * 0.55f - age * age * 0.6f;
                    for (int mote = 0; mote < 12; mote++)
                    {
                        // After 60% of the plume, every odd mote is skipped, leaving six.
                        if (age > 0.6f && (mote & 1) == 1) continue;
                        float azimuth = mote * MathF.Tau / 12 + (mote & 1) * 0.2f;
                        // mote % 3 picks a reach of 2.2, 2.55 or 2.9. Mote 4 at age 0.5, for
                        // example, is an even, non-branch mote at azimuth 2π/3, distance 3.0125
                        // and height 0.30.
                        float distance = 1.1f + radius * (2.2f + mote % 3 * 0.35f);
                        bool branch = mote % 3 != 1;
                        At(branch ? "3941" : "3062b", (mote & 1) == 0 ? 1 : 194,
                            MathF.Sin(azimuth) * distance,
                            lift - (branch ? 0.25f : 0.1f), MathF.Cos(azimuth) * distance, azimuth);
                    }
                }
                break;
            case BrickSceneKind.Helicopter:
                At(Plate, 26, 0, 0, 0, yaw: MathF.PI / 2);              // landing skid
                At(Block, primary, 0, 0.2f, 0); At(Block, 1, 0, 0.2f, 0.8f); // cabin + nose
                At("3010", 21, 0, 0.4f, -1.3f, yaw: MathF.PI / 2);      // tail boom
                At(Stud, 1, 0, 0.8f, 0);                                // rotor mast
                At(Plate, 26, 0, 1.4f, 0, yaw: phase);                  // rotor blades
                At(Plate, 26, 0, 1.6f, 0, yaw: phase + MathF.PI / 2);
                break;
            case BrickSceneKind.Car:
            case BrickSceneKind.Train:
                // The wheels come first, so the car or train parts reach emit after them.
                Wheelset();
                At(Plate, 26, 0, 0.3f, 0, yaw: MathF.PI / 2);           // chassis
                At(Block, primary, 0, 0.5f, -0.5f); At(Block, primary, 0, 0.5f, 0.5f);
                // Cars use primary for the roof square, while trains use a fixed colour.
                At(Square, kind == BrickSceneKind.Car ? primary : 23, 0, 1.1f, 0);
                if (kind == BrickSceneKind.Car)
                {
                    At(Slat, 26, 0, 1.05f, 0.5f, rx: MathF.PI / 2);     // windscreen
                }
                else
                {
                    At(Stud, 1, 0, 1.1f, 0.75f);                         // funnel dome
                    At(Block, 192, 0, 1.1f, -0.75f);                     // chimney
                }
                break;
            case BrickSceneKind.Coaster:
                // The articulated layout ends with its own break and never reaches the plain
                // layout below.
                if (articulatedCoaster)
                {
                    foreach (float axle in new[] { -0.5f, 0.5f })
                        At(Plate, 21, 0, 0, axle);
                    foreach (float end in new[] { -1f, 1f })
                    {
                        At(Roof, 21, end * 0.8f, 0.2f, 0, yaw: MathF.PI / 2);
                        At(Square, 24, end * 0.5f, 0.6f, 0);
                        At(Roof, 21, end * 0.5f, 0.8f, -0.65f);
                        // The roll of −end·π/2 turns each pair on its side so it faces away from
                        // centre along x at that end.
                        foreach (float side in new[] { -0.6f, 0.6f }) { At("35381", 26, end * 1.05f, -0.1f, side, rz: -end * MathF.PI / 2); At("6141", 1, end * 0.95f, -0.1f, side, rz: -end * MathF.PI / 2); }
                        At("3062b", 26, end * 0.8f, 0.8f, 0.6f);
                    }
                    At("3710", 1, 0, 1.25f, 0.65f);
                    At(Roof, 21, 0, 0.2f, 0.8f);
                    foreach (float side in new[] { -1.3f, 1.3f })
                        At(Slat, 26, 0, 0, side, yaw: MathF.PI / 2);
                    break;
                }
                // The plain layout uses two floor plates and, at each of the four corners, a
                // square topped by a roof nudged 0.25 toward −z.
                At(Plate, 21, -0.5f, 0, 0, yaw: MathF.PI / 2); At(Plate, 21, 0.5f, 0, 0, yaw: MathF.PI / 2);
                foreach (int side in new[] { -1, 1 })
                {
                    foreach (int end in new[] { -1, 1 })
                    {
                        At(Square, 24, side * 0.5f, 0.6f, end * 0.6f);
                        At(Roof, 21, side * 0.5f, 0.8f, end * 0.6f - 0.25f);
                    }
                }
                break;

            case BrickSceneKind.Balloon:
                At(Block, 192, 0, 0, 0);
                foreach (int side in new[] { -1, 1 })
                    At(Stud, 1, side * 0.5f, 0.6f, 0);
                At(Block, 24, 0, 1.2f, 0);
                At(Block, 21, -0.5f, 1.8f, 0); At(Block, 21, 0.5f, 1.8f, 0); At(Block, 24, 0, 2.4f, 0);
                break;
            case BrickSceneKind.Fruit:
                At(Stud, primary, 0, 0, 0); At(Peg, 24, 0, 0.6f, 0);
                break;
            case BrickSceneKind.Tree:
                // Four blocks stack from height 0 to 1.8. One block caps them at 2.4, and four
                // more ring the top tier.
                for (int tier = 0; tier < 4; tier++) At(Block, 192, 0, tier * 0.6f, 0);
                At(Block, 28, 0, 2.4f, 0);
                foreach (int side in new[] { -1, 1 }) At(Block, 28, side * 0.75f, 1.8f, 0);
                foreach (int front in new[] { -1, 1 }) At(Block, 28, 0, 1.8f, front * 0.75f);
                break;
            case BrickSceneKind.Factory:
                At(Plate, 26, 0, 0, 0); At(Block, primary, -0.5f, 0.2f, 0); At(Block, 194, 0.5f, 0.2f, 0);
                At(Block, 24, 0, 0.8f, 0); At(Stud, 1, 0.75f, 0.8f, 0); At(Stud, 1, 0.75f, 1.4f, 0);
                break;
        }

        void At(string id, int colour, float x, float y, float z,
            float yaw = 0, float rx = 0, float rz = 0, Matrix4x4? joint = null)
        {
            // The palette gets both the catalogue part and the requested index, and the colour it
            // returns is what the part carries.
            colour = BrickPalette.ResolveColour(BrickPartCatalog.GetPart(id), colour);
            // System.Numerics multiplies row vectors on the left, so the part is rolled, then
            // pitched, then yawed, then moved. Unlike Pose, rx is not negated here.
            Matrix4x4 local = Matrix4x4.CreateRotationZ(rz) *
                Matrix4x4.CreateRotationX(rx) * Matrix4x4.CreateRotationY(yaw) *
                Matrix4x4.CreateTranslation(x, y, z);
            // The joint applies after the local offset, so it pivots the already placed part in
            // the root's frame. The root is applied last of all.
            if (joint is { } bend) local *= bend;
            emit(new BrickScenePart(id, colour, local * root));
        }

        // Four wheel plates turned on their sides at the chassis corners.
        void Wheelset()
        {
            // Each call places four squares at (±0.65, 0.45, ±0.65), rolled a quarter turn onto
            // their sides.
            foreach (int end in new[] { -1, 1 })
                foreach (int side in new[] { -1, 1 })
                    At(Square, 26, end * 0.65f, 0.45f, side * 0.65f, rz: MathF.PI / 2);
        }
    }

    /// <summary>
    /// Rotates about axes through (0, pivotY, 0): shift the pivot to the origin, roll, pitch, then
    /// shift back. For example, Joint(0.6, 0.38) moves a point at the origin to about (0, 0.043,
    /// −0.22).
    /// </summary>
    internal static Matrix4x4 Joint(float pivotY, float rx, float rz = 0) =>
        Matrix4x4.CreateTranslation(0, -pivotY, 0) *
        Matrix4x4.CreateRotationZ(rz) * Matrix4x4.CreateRotationX(rx) *
        Matrix4x4.CreateTranslation(0, pivotY, 0);
}
