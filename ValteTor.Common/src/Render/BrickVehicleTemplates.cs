/*
 * Builds brick vehicle models by emitting one positioned, coloured part at a time through a
 * caller-supplied callback. Emit picks a hand-placed build by vehicle kind. Each part's local
 * rotation and offset are composed onto the caller's root matrix. Palette resolution sets each
 * part's colour. The phase angle turns wheels, propellers and rotors, so calling again with an
 * advancing phase animates them. Plane and helicopter have compact builds, used unless the caller
 * opts into the expanded ones, and two seat helpers give the expanded builds their seat geometry.
 */
using System;
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

/// <summary>
/// Stateless builder: nothing is stored between calls, and every result leaves through the emit
/// callback in the order the parts are placed.
/// </summary>
public static class BrickVehicleTemplates
{
    /// LEGO plane reference: 60250 Mail Plane.
    public const string PlaneReferenceUrl = "https://www.lego.com/en-gb/product/mail-plane-60250";

    /// LEGO helicopter reference: 60405 Emergency Rescue Helicopter.
    public const string HelicopterReferenceUrl =
        "https://www.lego.com/en-us/product/emergency-rescue-helicopter-60405";

    /// <summary>
    /// The expanded plane and helicopter builds stack their seat parts relative to this height. Any
    /// kind other than Plane or Helicopter throws ArgumentOutOfRangeException.
    /// </summary>
    public static float AircraftSeatTop(BrickSceneKind kind) =>
        kind == BrickSceneKind.Plane
            ? BrickAircraftProfile.SeatTop(5)
            : kind == BrickSceneKind.Helicopter
                ? BrickAircraftProfile.SeatTop(0)
                : throw new ArgumentOutOfRangeException(nameof(kind));

    /// <summary>
    /// Uses the same per-kind profile argument as AircraftSeatTop (5 for Plane, 0 for Helicopter),
    /// so the two stay in step only if both are changed together. Other kinds throw.
    /// </summary>
    public static Vector3 AircraftPilotOffset(BrickSceneKind kind) =>
        kind == BrickSceneKind.Plane
            ? BrickAircraftProfile.PilotOffset(5)
            : kind == BrickSceneKind.Helicopter
                ? BrickAircraftProfile.PilotOffset(0)
                : throw new ArgumentOutOfRangeException(nameof(kind));

    /// <summary>
    /// Each vehicle block returns when it finishes, so exactly one build runs per call. A kind that
    /// matches none of the blocks emits nothing. The primary colour is used only by the car body
    /// and the upper boat deck layers. The boatKind value matters only for Boat.
    /// </summary>
    public static void Emit(BrickSceneKind kind, Matrix4x4 root, int primary, float phase,
        Action<BrickScenePart> emit, int boatKind = 1,
        bool expandedAircraft = false)
    {
        // Runs before the kind dispatch, so the root passes through it even for kinds that end up
        // emitting nothing.
        BrickPartMeshBuilder.RequireRigid(root);
        // Hot-air balloon: basket floor and walls, corner uprights, an eight-segment envelope, a
        // crown and a burner.
        if (kind == BrickSceneKind.Balloon)
        {
            Part("3031", 192, 0, 0, 0, 0, 0, 0); // plate, basket floor
            // Two sides times two heights gives eight wall pieces. Each pass places one wall along
            // X at z = ±0.9 and one along Z at x = ±0.9, each turned to face outward.
            foreach (var x in new[] { -1f, 1f })
            foreach (var y in new[] { 0.55f, 1.05f })
            {
                Part("3710", 192, 0, y, x * 0.9f, 0, x * MathF.PI * 0.5f, 0);
                Part("3710", 192, x * 0.9f, y, 0, MathF.PI * 0.5f, x * MathF.PI * 0.5f, 0);
            }
            // The four corner uprights lean by ±π/2 about Z depending on which side of X they are
            // on.
            foreach (var x in new[] { -0.8f, 0.8f })
            foreach (var z in new[] { -0.8f, 0.8f })
            {
                Part("3710", 192, x, 2.15f, z, 0, 0, -MathF.Sign(x) * MathF.PI * 0.5f);
            }
            // Eight envelope segments sit 45° apart around the vertical axis. The band colour
            // cycles through 21, 24 and 23 using i % 3. For example, i = 2 gives a = π/2 and band
            // colour 23, placing that segment's rings at x = radius, z = 0.
            for (var i = 0; i < 8; i++)
            {
                const float NarrowRadius = 1; const float SegmentAngle = MathF.PI / 4;
                var a = i * SegmentAngle;
                var band = new[] { 21, 24, 23 }[i % 3];
                // The Ring function captures this iteration's angle and colour. The radii run
                // narrow, wide, wide, narrow from bottom to top to give the envelope its bulge,
                // while the tilt eases from 0.7π to 0.3π.
                void Ring(float radius, float y, float tilt)
                    => Part("3020", band, MathF.Sin(a) * radius, y, MathF.Cos(a) * radius, a, tilt);
                Ring(NarrowRadius, 3f, MathF.PI * 0.7f);
                Ring(1.45f, 3.8f, MathF.PI * 0.6f);
                Ring(1.45f, 4.75f, MathF.PI * 0.4f);
                Ring(NarrowRadius, 5.55f, MathF.PI * 0.3f);
                // Yawed by a + π so each hook faces back toward the centre from radius 0.5.
                Part("50950", 1, MathF.Sin(a) * 0.5f, 5.65f, MathF.Cos(a) * 0.5f, a + MathF.PI, 0); // hook
            }
            foreach (var x in new[] { -0.5f, 0.5f })
                Part("3020", 21, 0, 5.95f, x, 0, 0); // crown bar
            Part("3003", 21, 0, 2.45f, 0); Part("6141", 21, 0, 2.2f, 0); // burner
            return;
        }

        // Fire engine: a plate chassis, a stepped body, a roof, lamps, a ladder on top, a hose and
        // four spinning wheels.
        if (kind == BrickSceneKind.FireEngine)
        {
            Part("3020", 26, -0.5f, 0.25f, -1f, MathF.PI / 2); Part("3020", 26, -0.5f, 0.25f, 1f, MathF.PI / 2);
            Part("3020", 26, 0.5f, 0.25f, -1f, MathF.PI / 2); Part("3020", 26, 0.5f, 0.25f, 1f, MathF.PI / 2);
            foreach (var x in new[] { -1.5f, -0.5f, 0.5f, 1.5f }) Part("3001", 21, 0, 0.45f, x);
            foreach (var x in new[] { -1.5f, -0.5f }) Part("3001", 21, 0, 1.05f, x);
            foreach (var x in new[] { -0.5f, 0.5f })
            {
                Part("3003", 21, x, 1.05f, 1.5f); Part("3068b", 23, x, 1.4f, 1.8f, 0, MathF.PI / 2); // arch
            }
            Part("3020", 1, 0, 1.9f, 1f); Part("3020", 1, 0, 1.65f, -1f); // roof
            foreach (var x in new[] { -0.5f, 0.5f })
            {
                Part("6141", 23, x, 2.1f, 1f); Part("3070b", 1, x, 0.7f, 1.8f, 0, MathF.PI / 2); // lamp + bracket
            }
            foreach (var x in new[] { -0.35f, 0.35f }) Part("3010", 194, x, 1.7f, -0.75f, MathF.PI / 2); // ladder rails
            foreach (var z in new[] { -1.5f, -1f, -0.5f, 0f }) Part("3023", 194, 0, 2.1f, z);
            Part("4150", 26, 0.75f, 1.25f, -1f, 0, 0, -MathF.PI / 2); // hose
            // wheels (spin)
            foreach (var side in new[] { -1f, 1f })
                foreach (var z in new[] { -1.35f, 1.35f }) Wheel(side * 0.8f, 0.25f, z);
            return;
        }

        // Rover: a two-plate chassis with six wheels, three per side, then the upper body, a
        // beacon and an angled antenna.
        if (kind == BrickSceneKind.Rover)
        {
            foreach (var x in new[] { -0.5f, 0.5f }) Part("3020", 1, 0, 0.25f, x);
            foreach (var x in new[] { -1f, 1f })
                foreach (var z in new[] { -1f, 0f, 1f }) Wheel(x * 0.8f, 0.25f, z);
            // solar panel wings + antenna
            foreach (var x in new[] { -0.5f, 0.5f }) Part("3004", 1, x, 0.45f, -0.75f, MathF.PI / 2);
            Part("3022", 23, 0, 0.45f, 0.35f); Part("3004", 23, 0, 0.65f, -0.15f);
            Part("3023", 26, 0, 0.65f, 0.95f, 0, MathF.PI / 2);
            foreach (var x in new[] { -0.5f, 0.5f }) Part("3070b", 24, x, 0.55f, 1.3f, 0, MathF.PI / 2);
            Part("3005", 1, 0.5f, 1.05f, -0.75f);
            Part("6141", 21, 0.5f, 1.65f, -0.75f); // beacon
            Part("4150", 1, -0.5f, 1.15f, -0.75f, 0, MathF.PI / 4); // antenna
            return;
        }

        // Bus: three chassis plate pairs along Z, then wall, window, light and bumper pieces at
        // mirrored positions on both sides.
        if (kind == BrickSceneKind.Bus)
        {
            foreach (var x in new[] { -0.5f, 0.5f })
                foreach (var z in new[] { -2f, 0f, 2f }) Part("3020", 26, x, 0.4f, z, MathF.PI / 2);
            foreach (var z in new[] { -1.5f, 1.5f }) Part("3032", 1, 0, 2.2f, z, MathF.PI / 2); // roof slab
            // Six Z stations times two sides: each pairs a lower wall piece with an upper pillar
            // set 0.25 further back.
            foreach (var z in new[] { -2.5f, -1.5f, -0.5f, 0.5f, 1.5f, 2.5f })
            foreach (var s in new[] { -1f, 1f })
            {
                Part("3004", 24, s * 0.75f, 0.6f, z, MathF.PI / 2);
                Part("3005", 1, s * 0.75f, 1.6f, z - 0.25f);
            }
            foreach (var z in new[] { -2f, 0f, 2f })
            foreach (var s in new[] { -1f, 1f })
            {
                // A yaw of s·π/2 turns each window row to face outward on its own side.
                Part("3020", 23, s * 0.7f, 1.55f, z, s * MathF.PI / 2, MathF.PI / 2); // window row
            }
            foreach (var x in new[] { -0.5f, 0.5f }) Part("3068b", 23, x, 1.4f, 2.75f, 0, MathF.PI / 2); // headlights
            foreach (var z in new[] { -2.5f, 2.5f }) Part("3001", 24, 0, 0.6f, z); // bumpers
            // door steps
            foreach (var z in new[] { -1.75f, -0.75f, 0.25f }) { Part("3020", 21, 0, 0.6f, z); Part("3010", 1, 0, 0.8f, z - 0.25f); }
            // cab end
            Part("3022", 21, -0.4f, 0.6f, 1.7f); Part("3004", 23, -0.4f, 0.8f, 1.4f);
            Part("3023", 26, 0f, 1.9f, 2.7f, 0, MathF.PI / 2); // windshield
            foreach (var x in new[] { -0.65f, 0.65f }) { Part("3070b", 1, x, 0.8f, 2.8f, 0, MathF.PI / 2); Part("3070b", 21, x, 0.8f, -2.85f, 0, MathF.PI / 2); }
            // big wheels
            foreach (var s in new[] { -1f, 1f })
                foreach (var z in new[] { -2.1f, 2.1f }) Wheel(s * 0.8f, 0.25f, z);
            return;
        }

        // Car: the only build here whose body takes the caller's primary colour.
        if (kind == BrickSceneKind.Car)
        {
            Part("3020", 26, 0, 0.25f, 0, MathF.PI / 2); // chassis
            foreach (var z in new[] { -0.5f, 0.5f })
            {
                Part("3003", primary, 0, 0.45f, z);
                Part("3022", primary, 0, 1.05f, z);
            }
            Part("3068b", 23, 0, 0.95f, 0.4f, 0, MathF.PI / 2); Part("3068b", 23, 0, 0.95f, -0.4f, 0, MathF.PI / 2); // windows
            foreach (var s in new[] { -1f, 1f })
                foreach (var z in new[] { -0.7f, 0.7f }) Wheel(s * 0.55f, 0.25f, z);
            // head and tail lights
            foreach (var x in new[] { -0.25f, 0.25f }) { Part("3070b", 1, x, 0.6f, 1f, 0, MathF.PI / 2); Part("3070b", 21, x, 0.6f, -1f, 0, MathF.PI / 2); }
            return;
        }

        // Callers that have not opted into the expanded aircraft get the compact legacy builds.
        if (!expandedAircraft && (kind == BrickSceneKind.Plane || kind == BrickSceneKind.Helicopter))
        {
            // When expandedAircraft is false, Plane and Helicopter take the compact builds and
            // stop here. The expanded builds below are reached only when the flag is set.
            EmitLegacyAircraft(kind, root, phase, emit);
            return;
        }

        if (kind == BrickSceneKind.Plane)
        {
            // fuselage, seat and seat back
            Part("3034", 1, 0, -0.1f, -0.1f, MathF.PI / 2);
            // The seat base, cushion and back are placed at −0.4, −0.2 and +0.5 from the shared
            // seat top, so changing the profile moves all three together.
            Part("3022", 26, 0, AircraftSeatTop(kind) - 0.4f, 0);
            Part("3068b", 26, 0, AircraftSeatTop(kind) - 0.2f, 0);
            Part("3068b", 26, 0, AircraftSeatTop(kind) + 0.5f, -0.55f, 0, MathF.PI / 2);
            foreach (var z in new[] { -0.85f, -1.85f }) Part("3003", 24, 0, 0.1f, z);
            Part("3003", 1, 0, 0.1f, 1.4f);
            foreach (var s in new[] { -1f, 1f })
            {
                Part("3040b", 1, s * 0.25f, 0.1f, 2.15f, MathF.PI); // nose
                Part("3004", 24, s * 0.75f, 0.1f, -0.1f, MathF.PI / 2);
                Part("3068b", 23, s * 0.8f, 1.1f, -0.8f, s * MathF.PI * 0.5f, MathF.PI / 2);
                Part("3032", 1, s * 1.8f, 0.3f, -0.1f); // wing
                Part("3020", 24, s * 1.9f, 0.5f, 0.35f);
                foreach (var z in new[] { -0.6f, -0.1f, 0.4f }) Part("3070b", 21, s * 3.05f, 0.5f, z); // wing tip
                foreach (var y in new[] { 0.5f, 1.1f }) Part("3005", 1, s * 0.65f, y, 0.9f);
                foreach (var y in new[] { -0.1f, 0.1f }) Part("3024", 1, s, y, 0.65f);
                Part("35381", 26, s, -0.25f, 0.65f, 0, 0, -s * MathF.PI * 0.5f); // landing gear
                Part("6141", 1, s * 1.25f, -0.25f, 0.65f, 0, 0, s * MathF.PI * 0.5f);
            }
            Part("2431", 1, 0, 1.7f, 0.9f);
            // tail
            Part("3020", 24, 0, 0.5f, -2.1f);
            Part("3004", 24, 0, 0.5f, -2.05f, MathF.PI / 2);
            Part("3040b", 21, 0, 1.1f, -2.05f, MathF.PI);
            Part("35381", 26, 0, -0.25f, -1.8f, 0, 0, -MathF.PI / 2);
            Part("6141", 1, 0.25f, -0.25f, -1.8f, 0, 0, MathF.PI / 2);
            // propeller
            foreach (var d in new[] { -0.5f, 0.5f })
                emit(new BrickScenePart("3023", 26, Matrix4x4.CreateRotationX(MathF.PI / 2) * Matrix4x4.CreateTranslation(d, 0, 0) * Matrix4x4.CreateRotationZ(phase) * Matrix4x4.CreateTranslation(0, 0.75f, 2.65f) * root));
            // The two propeller blades just above are emitted directly. Each blade is turned
            // upright, pushed ±0.5 along X, spun about Z by phase, then moved to the nose at (0,
            // 0.75, 2.65). They skip palette resolution and keep colour 26 as given.
            Part("3062b", 1, 0, 0.75f, 1.95f, 0, MathF.PI / 2);
            Part("6141", 21, 0, 0.75f, 2.6f, 0, MathF.PI / 2);
            return;
        }

        // Expanded helicopter: fuselage and seat, mirrored side panels and skids, a tail boom,
        // then the rotor mast and the animated main and tail rotors.
        if (kind == BrickSceneKind.Helicopter)
        {
            // fuselage, seat and seat back
            Part("3032", 1, 0, -0.1f, 0.2f, MathF.PI / 2);
            Part("3022", 26, 0, AircraftSeatTop(kind) - 0.4f, 0.5f);
            Part("3068b", 26, 0, AircraftSeatTop(kind) - 0.2f, 0.5f);
            Part("3068b", 26, 0, AircraftSeatTop(kind) + 0.5f, -0.05f, 0, MathF.PI / 2);
            foreach (var x in new[] { -0.5f, 0.5f })
                foreach (var y in new[] { 0.1f, 0.7f }) Part("3003", 28, x, y, -0.85f);
            foreach (var x in new[] { -0.75f, -0.25f, 0.25f, 0.75f }) Part("50950", 1, x, 0.1f, 1.85f, MathF.PI); // nose
            foreach (var s in new[] { -1f, 1f })
            {
                Part("3004", 1, s * 0.85f, 0.1f, 0.5f, MathF.PI / 2);
                foreach (var z in new[] { 0.25f, 0.75f }) Part("3070b", 24, s * 0.85f, 0.7f, z);
                Part("3068b", 23, s * 1.05f, 1.1f, -0.8f, s * MathF.PI * 0.5f, MathF.PI / 2);
                Part("3068b", 23, s * 0.75f, 1.1f, 1.3f, -s * MathF.PI / 6, MathF.PI / 2); // windshield
                foreach (var y in new[] { 0.5f, 1.1f }) Part("3005", 1, s * 0.75f, y, 1.6f);
                Part("3005", 1, s * 0.85f, 1.3f, -0.35f);
                Part("3070b", 1, s * 1.25f, 1f, -0.85f, 0, 0, -s * MathF.PI * 0.5f);
                // skids
                foreach (var z in new[] { -1f, 0f, 1f }) Part("3023", 26, s, -0.29f, z, MathF.PI / 2);
                foreach (var z in new[] { -0.9f, 0.9f }) Part("3005", 1, s, -0.09f, z);
                Part("3070b", 26, s, -0.14f, 1.65f, 0, -0.35f);
                Part("3070b", 26, s, -0.19f, -1.65f, 0, 0.35f);
                Part("3070b", 24, s * 0.4f, 0.4f, 2.1f, 0, MathF.PI / 2);
                Part("50950", 1, s * 0.55f, 1.5f, -1.1f, MathF.PI);
                Part("3062b", 26, s * 0.55f, 1.95f, -1f, 0, MathF.PI / 2);
            }
            foreach (var z in new[] { -0.9f, 0.9f }) Part("3020", 1, 0, -0.09f, z);
            Part("3031", 1, 0, 1.7f, 0.6f); // roof
            Part("3022", 1, 0, 1.7f, -0.9f);
            // tail boom
            Part("3010", 1, 0, 0.7f, -2.1f, MathF.PI / 2, 0, 0);
            Part("3023", 1, 0, 1.3f, -3.35f, MathF.PI / 2);
            foreach (var s in new[] { -1f, 1f })
                Part("3023", 1, s * 0.75f, 1.2f, -2.15f);
            Part("3004", 1, 0, 1.2f, -3.5f, MathF.PI / 2);
            Part("11477", 28, 0, 1.8f, -3.5f, MathF.PI);
            Part("6141", 21, 0, 1.85f, -3.95f, 0, MathF.PI / 2);
            Part("3062b", 1, 0, 1.5f, -0.6f);                    // rotor mast
            Part("4032a", 1, 0, 2.1f, -0.6f);
            // main rotor: four blades spinning around the mast
            for (var bi = 0; bi < 4; bi++)
            {
                // Each of the four blades is rotated about Y by phase plus bi·90° and lifted to
                // the mast top at (0, 2.3, −0.6). Three segments at radius 0.75, 1.75 and 2.75
                // along local X then form a blade reaching 2.75 from the mast. Like the propeller,
                // these skip palette resolution.
                var spin = Matrix4x4.CreateRotationY(phase + bi * MathF.PI * 0.5f)
                    * Matrix4x4.CreateTranslation(0, 2.3f, -0.6f) * root;
                foreach (float r in new[] { 0.75f, 1.75f, 2.75f })
                    emit(new BrickScenePart("3023", 26, Matrix4x4.CreateTranslation(r, 0, 0) * spin));
            }
            Part("4150", 1, 1.05f, 0.8f, -0.4f, 0, 0, -MathF.PI / 2);
            Part("35381", 26, 1.25f, 0.8f, -0.4f, 0, 0, -MathF.PI / 2);
            Part("3062b", 26, 1.4f, 0.05f, -0.4f);
            Part("3024", 1, 1.4f, 0.05f, -0.4f);
            // tail rotor
            foreach (var s in new[] { -0.5f, 0.5f })
                emit(new BrickScenePart("3070b", 26, Matrix4x4.CreateRotationZ(MathF.PI / 2)
                    * Matrix4x4.CreateTranslation(0, s, 0) * Matrix4x4.CreateRotationX(phase * 1.7f) * Matrix4x4.CreateTranslation(0.45f, 1.35f, -3.3f) * root));
            // The hub sits at the tail rotor centre. Its two blades, emitted just above, spin
            // about X at 1.7 times the main rotor phase.
            Part("6141", 21, 0.45f, 1.35f, -3.3f, 0, 0, MathF.PI / 2);
            return;
        }

        // Boat: a layered hull sized by the boat profile, followed by either a mast (kinds 1 and
        // 4) or a cabin (kind 2 and above). Any other kind gets only the hull.
        if (kind == BrickSceneKind.Boat)
        {
            // The scale and the hull profile both depend on boatKind. The scale is used only for
            // the mast height.
            var scale = Simulation.BoatKindScale(boatKind);
            var shape = BrickBoatProfile.ForKind(boatKind);
            var hullWidth = shape.WidthCells;
            var hullLength = shape.LengthCells;
            var hullTop = shape.DeckBodyTop;
            // Layers run from deckY = −0.2 in steps of 0.2 while below hullTop − 0.01. The margin
            // keeps float drift from adding an extra layer at hullTop. The bottom layer (deckY <
            // 0) uses colour 1 and the rest use primary. Cells are centred, so a width of 2 gives
            // x offsets −0.25 and +0.25.
            for (var deckY = -0.2f; deckY < hullTop - 0.01f; deckY += 0.2f)
            for (var cell = 0; cell < hullLength; cell++)
            for (var x = 0; x < hullWidth; x++)
                Part("3024", deckY < 0 ? 1 : primary,
                    (x - (hullWidth - 1) * 0.5f) * 0.5f, deckY, (cell - (hullLength - 1) * 0.5f) * 0.5f);
            // The deck trim is added only for hulls at least three cells long.
            if (hullLength >= 3) foreach (var s in new[] { -0.5f, 0.5f }) Part("3023", 24, 0, hullTop, s);
            var heavyTowHull = boatKind == 1 || boatKind == 4;
            if (heavyTowHull)
            {
                // For example, scale 1 gives floor(3.5) = 3 mast levels, while scale 0.5 gives
                // floor(1.75) = 1, raised to the minimum of 2. The side pieces use one fewer
                // level, but never fewer than one.
                var mastHeight = Math.Max(2, (int)MathF.Floor(2.1f * scale / 0.6f));
                for (var level = 0; level < mastHeight; level++) Part("3005", 1, 0, hullTop + level * 0.6f, 0);
                for (var level = 0; level < Math.Max(1, mastHeight - 1); level++)
                    Part("3022", 24, 0.4f, hullTop + 0.5f + level * 0.6f, -0.15f, 0, 0, MathF.PI / 2);
            }
            else if (boatKind >= 2)
            {
                // Kind 3 differs from the other cabin kinds only in the colour of the cabin top.
                var high = boatKind == 3;
                Part("3003", 1, 0, hullTop, -0.5f);
                Part("3068b", 23, 0, hullTop + 0.6f, 0, 0, MathF.PI / 2);
                Part("3022", high ? 21 : 23, 0, hullTop + 0.8f, -0.5f);
            }
            return;
        }

        // Places one part. The optional yaw, rx and rz are rotation angles in radians about Y, X
        // and Z.
        void Part(string id, int colour, float x, float y, float z,
            float yaw = 0, float rx = 0, float rz = 0)
        {
            // The colour is looked up against the catalogue entry for the part id before emitting,
            // so the colour passed in is a request that the palette may change.
            colour = BrickPalette.ResolveColour(BrickPartCatalog.GetPart(id), colour);
            // With System.Numerics row-vector order, the part turns about Z, then X, then yaw
            // about Y, all around its own origin. It is then moved to (x, y, z) and finally
            // carried by root.
            emit(new BrickScenePart(id, colour, Matrix4x4.CreateRotationZ(rz) * Matrix4x4.CreateRotationX(rx)
                * Matrix4x4.CreateRotationY(yaw) * Matrix4x4.CreateTranslation(x, y, z) * root));
        }

        // Places a tyre and a hub at one wheel position. Both spin about X by phase, and rz turns
        // them to face outward on their side.
        void Wheel(float x, float y, float z)
        {
            // The side is taken from the sign of x, so every caller passes a nonzero x. At x = 0
            // the wheel would not be turned at all and the hub would not be offset.
            var side = MathF.Sign(x);
            Part("35381", 26, x, y, z, 0, phase, -side * MathF.PI * 0.5f);
            // The hub sits 0.1 closer to the centreline than the tyre.
            Part("6141", 1, x - side * 0.1f, y, z, 0,
                phase, -side * MathF.PI * 0.5f);
        }
    }

    /// <summary>
    /// Compact plane and helicopter builds, emitted when the caller has not asked for the expanded
    /// aircraft. The seat helpers are not used here.
    /// </summary>
    private static void EmitLegacyAircraft(BrickSceneKind kind, Matrix4x4 root, float phase, Action<BrickScenePart> emit)
    {
        // Compact plane: a small body with mirrored wings, pods, three wheels and a two-blade
        // propeller spun about Z at the nose.
        if (kind == BrickSceneKind.Plane)
        {
            // Compact fixed-wing build.
            Part("3068b", 26, 0, -0.49f, 0); Part("3070b", 26, 0, -0.04f, -0.45f, 0, MathF.PI / 2);
            Part("3004", 24, 0, -0.3f, -0.8f);
            foreach (var s in new[] { -1f, 1f })
            {
                // wings, engine pods and fins
                Part("3040b", 1, s * 0.55f, -0.2f, 0.6f, MathF.PI);
                Part("3004", 24, s * 0.8f, -0.25f, -0.45f, MathF.PI / 2);
                Part("3022", 24, s * 0.85f, -0.1f, -0.6f);
                Part("3070b", 21, s * 1.1f, 0.1f, -0.6f);
                Part("3023", 1, s * 0.6f, 0.1f, -1f);
                Part("3023", 1, s * 0.8f, -0.15f, 0.3f, MathF.PI / 2);
                Part("3068b", 23, s * 0.9f, 0.1f, -0.5f, s * MathF.PI * 0.5f, MathF.PI / 2);
                Part("35381", 26, s * 0.3f, -0.25f, 0.3f, 0, 0, -s * MathF.PI * 0.5f); Part("6141", 1, s * 0.3f, -0.25f, 0.3f, 0, 0, -s * MathF.PI * 0.5f);
            }
            Part("3070b", 21, 0, 0.4f, -1f, 0, MathF.PI / 2); // tail fin
            Part("35381", 26, 0, -0.25f, -0.45f, 0, 0, MathF.PI / 2); Part("6141", 1, 0, -0.25f, -0.45f, 0, 0, MathF.PI / 2);
            foreach (var d in new[] { -0.25f, 0.25f })
                emit(new BrickScenePart("3070b", 26, Matrix4x4.CreateRotationX(MathF.PI / 2) * Matrix4x4.CreateTranslation(d, 0, 0) * Matrix4x4.CreateRotationZ(phase) * Matrix4x4.CreateTranslation(0, 0.15f, 1.02f) * root));
            // The hub sits just behind the propeller centre at (0, 0.15, 1.02), where the two
            // blades above turn.
            Part("6141", 21, 0, 0.15f, 0.92f, 0, MathF.PI / 2);
            return;
        }
        // Only Helicopter reaches this point, since Emit sends just Plane and Helicopter here and
        // Plane has already returned.
        Part("3068b", 26, 0, -0.29000002f, 0.35f); Part("3070b", 26, 0, 0.16f, -0.1f, 0, MathF.PI / 2);
        Part("3003", 21, 0, -0.09f, -0.8f);
        foreach (var s in new[] { -1f, 1f })
        {
            Part("3004", 1, s * 0.8f, -0.09f, 0.3f, MathF.PI / 2);
            Part("3005", 1, s * 0.75f, 0.1f, 0.9f);
            Part("3068b", 23, s * 0.8f, 0.25f, -0.6f, s * MathF.PI * 0.5f, MathF.PI / 2);
            foreach (var z in new[] { -0.5f, 0.5f })
            {
                // skids
                Part("3023", 26, s * 0.75f, -0.29f, z, MathF.PI / 2);
                Part("3024", 1, s * 0.75f, -0.09f, z);
            }
            Part("3070b", 24, s * 0.75f, -0.01f, 1f, 0, MathF.PI / 2);
        }
        Part("3069b", 1, 0, 0.8f, 0.95f);
        Part("3023", 1, 0, 0.2f, -1f, MathF.PI / 2);
        Part("3070b", 21, 0, 0.5f, -1.4f, 0, MathF.PI / 2);
        Part("3024", 1, 0, 0.5f, -0.8f);
        Part("6141", 1, 0, 0.7f, -0.8f);
        // The two main rotor blades sit ±0.5 out along X and turn about Y by phase above (0, 0.8,
        // −0.8). They skip palette resolution.
        foreach (var s in new[] { -1f, 1f }) emit(new BrickScenePart("3070b", 26, Matrix4x4.CreateTranslation(s * 0.5f, 0, 0) * Matrix4x4.CreateRotationY(phase) * Matrix4x4.CreateTranslation(0, 0.8f, -0.8f) * root));
        Part("35381", 26, 1, 0.25f, -0.55f, 0, 0, -MathF.PI / 2); Part("6141", 1, 1, -0.09f, -0.55f);
        // The tail rotor hub spins about X at 1.7 times phase, the same ratio the expanded
        // helicopter uses.
        emit(new BrickScenePart("6141", 21, Matrix4x4.CreateRotationZ(MathF.PI / 2) * Matrix4x4.CreateRotationX(phase * 1.7f) * Matrix4x4.CreateTranslation(0.2f, 0.5f, -1.4f) * root));

        // Mirrors Emit's Part function, including the rotation order and colour resolution.
        // Changing one without the other would make the compact and expanded builds transform
        // parts differently.
        void Part(string id, int colour, float x, float y, float z,
            float yaw = 0, float rx = 0, float rz = 0)
        {
            colour = BrickPalette.ResolveColour(BrickPartCatalog.GetPart(id), colour);
            emit(new BrickScenePart(id, colour, Matrix4x4.CreateRotationZ(rz) * Matrix4x4.CreateRotationX(rx)
                * Matrix4x4.CreateRotationY(yaw) * Matrix4x4.CreateTranslation(x, y, z) * root));
        }
    }
}
