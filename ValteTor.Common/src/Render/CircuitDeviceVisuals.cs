/*
 * Builds the decoration boxes that dress circuit devices and a cheap visibility test for them.
 * Every box is given as a centre and full size in the device's local frame, and `ToWorld` moves
 * both corners into world space before a min/max pair is appended to the caller's list; these
 * methods only append to that list and never clear it. `AppendDecorations` is the entry point:
 * rail and train kinds go to `AppendTransportDecorations`, and every other kind gets a control
 * panel with a lamp and progress bar. After the panel, factory kinds go to
 * `AppendFactoryDecorations` and the rest to a per-kind switch. Animation comes from
 * `device.Progress`, clamped to [0, 1], and its angle `phase`, one full turn per cycle.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

// Client-side decoration boxes and visibility bounds for circuit devices.
public static class CircuitDeviceVisuals
{
    /// <summary>
    /// Blocked wins over Powered, so there are three outcomes: blocked gives BrickModel04, powered
    /// and unblocked gives BrickModel10, and unpowered gives BrickModel08. The same tile drives the
    /// panel lamp and the train lamp.
    /// </summary>
    public static Tile StatusTile(CircuitDeviceView device) =>
        device.Blocked ? Tile.BrickModel04 : device.Powered ? Tile.BrickModel10 : Tile.BrickModel08;

    // Shared local device model transformation for renderer and collision
    // tests.
    public static Vector3 ToWorld(CircuitDeviceView device, Vector3 local) =>
        CircuitDevices.Origin(device) + CircuitDevices.Rotate(local, device.Rotation);

    // Conservative visibility test around a sphere that grows with the
    // device's span.
    public static bool IsVisible(CircuitDeviceView device, Vector3 eye, Vector3 forward, float far)
    {
        // Clamping keeps the sphere bounded whatever Span holds. Normal devices get a radius of 7
        // to 15 and lowered kinds 8 to 16.
        int span = Math.Clamp(device.Span, 2, 6);
        bool lowered = device.Kind is CircuitDeviceKind.RocketPad or CircuitDeviceKind.FireworkLauncher;
        // The two lowered kinds centre the sphere at local height span*2 instead of 1. For span 4
        // that is y = 8, which covers the column above them, and their radius gets +4 instead of
        // +3.
        Vector3 center = ToWorld(device, new(0, lowered ? span * 2f : 1, 0));
        float radius = lowered ? span * 2f + 4 : span * 2f + 3;
        Vector3 delta = center - eye;
        // A device is kept when it is within far + radius. It must also either sit within radius +
        // 6 of the eye, so nearby devices are never culled by direction, or lie not too far behind
        // the view plane. With a unit forward vector the dot product is the signed distance along
        // the view. Example: radius 9 at distance 50 gives a threshold of -9 - 10 = -19, so a
        // centre 15 units behind is kept and one 30 behind is dropped.
        float distance = delta.Length();
        return distance <= far + radius &&
            (distance <= radius + 6 || Vector3.Dot(delta, forward) >= -radius - (distance * 0.2f));
    }

    // Control panel, status lamp, progress bar and per-kind animated parts.
    public static void AppendDecorations(CircuitDeviceView device, List<CircuitDeviceVisualBox> boxes)
    {
        // Rail and train kinds skip the control panel entirely and return once their mouth markers
        // are added.
        if (device.Kind is CircuitDeviceKind.RailStraight or CircuitDeviceKind.RailCorner or
            CircuitDeviceKind.FreightTrain)
        {
            AppendTransportDecorations(device, boxes);
            return;
        }
        // Rotation can swap which local corner ends up smaller on an axis; a half turn, for
        // example, turns the local minimum into the world maximum. Taking Min/Max of the two
        // transformed corners keeps every stored box well-formed.
        void Box(float x, float y, float z, float sx, float sy, float sz, Tile tile, float glow = 0)
        {
            var half = new Vector3(sx * 0.5f, sy * 0.5f, sz * 0.5f);
            var a = ToWorld(device, new Vector3(x, y, z) - half);
            var b = ToWorld(device, new Vector3(x, y, z) + half);
            boxes.Add(new(Vector3.Min(a, b), Vector3.Max(a, b), tile, glow));
        }
        // Small moving status bits emanating from a stationary coil.
        void Coil(float x, float y, float z, Tile color, bool vertical = false)
        {
            // Draws a five-box chevron with its apex at (x, y, z). Box 0 is single, and boxes 1
            // and 2 come in pairs at ±offset in x, stepping back 0.09 per step in z. The apex
            // points toward +z, or upward when vertical, where the arms drop in y instead.
            for (int i = 0; i < 3; i++)
            {
                float offset = i * .09f;
                Box(x - offset, y + (vertical ? -offset : 0), z - (vertical ? 0 : offset),
                    .085f, vertical ? .085f : .026f, vertical ? .035f : .085f, color, .55f);
                if (i != 0)
                    Box(x + offset, y + (vertical ? -offset : 0), z - (vertical ? 0 : offset),
                        .085f, vertical ? .085f : .026f, vertical ? .035f : .085f, color, .55f);
            }
        }
        // A NaN or infinite Progress becomes 0 rather than reaching the clamp.
        float progress = float.IsFinite(device.Progress)
            ? Math.Clamp(device.Progress, 0, 1) : 0;
        float phase = progress * MathF.PI * 2;
        int span = Math.Clamp(device.Span, 2, 6);
        // Some kinds carry their control panel further forward.
        bool extended = device.Kind is CircuitDeviceKind.BombLauncher or CircuitDeviceKind.WaterPump
            or CircuitDeviceKind.Drain or CircuitDeviceKind.ConfettiCannon or CircuitDeviceKind.FireworkLauncher;
        // Every panel part below is placed relative to this z, so extended kinds have their whole
        // panel 0.8 further forward.
        float front = extended ? 1.3f : .5f;
        Box(.38f, .29f, front - .1f, .16f, .58f, .16f, Tile.BrickModel07);
        Box(.25f, .57f, front, .46f, .22f, .055f, Tile.BrickModel08);
        Box(.10f, .59f, front + .035f, .095f, .095f, .03f, StatusTile(device), .9f);
        // Bar background: centre 0.31 and width 0.23, so it runs from x 0.195 to 0.425.
        Box(.31f, .59f, front + .035f, .23f, .09f, .027f, Tile.BrickModel07);
        // The fill keeps its left edge at 0.195 and grows rightward: centre 0.195 + 0.115p, width
        // 0.23p. At p = 0.5 it spans 0.195 to 0.31. The 0.001 threshold skips a near-zero-width
        // box, and the fill switches to BrickModel04 while blocked.
        if (progress > .001f)
            Box(.195f + (.115f * progress), .59f, front + .053f,
                .23f * progress, .055f, .018f, device.Blocked ? Tile.BrickModel04 : Tile.BrickModel43, .65f);
        bool running = device.Powered && !device.Blocked;
        // Factory kinds still receive the panel drawn above, then return here, so the switch below
        // never runs for them.
        if (CircuitDevices.IsFactory(device.Kind)) { AppendFactoryDecorations(device, boxes); return; }
        switch (device.Kind)
        {
            case CircuitDeviceKind.Conveyor:
                for (int i = 0; i < span; i++)
                {
                    // Places span coils one unit apart, shifted by progress while running and
                    // wrapped with % span, so each slides forward and reappears at the start.
                    // Example: span 3, progress 0.4 gives coil 2 at (2.4 % 3) - 0.3 = 2.1.
                    float z = ((i + (running ? progress : 0)) % span) - .3f;
                    Coil(0, .365f, z, running ? Tile.BrickModel44 : Tile.BrickModel31);
                }
                // Pair of 8-spoke hubs on each side; they turn only while the
                // pump runs.
                for (int side = 0; side < 2; side++)
                    for (int sign = -1; sign <= 1; sign += 2)
                    {
                        // Hubs sit at z = 0 and z = span on both sides (x = ±1.215). Each carries
                        // eight alternating boxes on a 0.11 circle, and their angle runs backward
                        // with phase while running.
                        float z = side * span;
                        Box(sign * 1.215f, .15f, z, .055f, .075f, .075f, Tile.BrickModel31);
                        for (int i = 0; i < 8; i++)
                        {
                            float a = i * MathF.PI * 2 / 8 - (running ? phase : 0);
                            Box(sign * 1.218f, .15f + (MathF.Cos(a) * .11f), z + (MathF.Sin(a) * .11f),
                                .045f, .045f, .045f, i % 2 == 0 ? Tile.BrickModel31 : Tile.BrickModel08);
                        }
                    }
                break;
            case CircuitDeviceKind.Fan:
                for (int i = 0; i < 4; i++)
                    for (int jet = 1; jet <= 3; jet++)
                    {
                        // Four arms at 90° apart, each made of three boxes at radii 0.09, 0.18 and
                        // 0.27, rotate together with phase while running.
                        float a = (i * MathF.PI * .5f) + (running ? phase : 0);
                        float r = jet * .09f;
                        Box(MathF.Cos(a) * r, .34f, MathF.Sin(a) * r, .105f, .045f, .105f, Tile.BrickModel31);
                    }
                Box(0, .375f, 0, .12f, .075f, .12f, Tile.BrickModel20);
                if (running)
                    for (int i = 0; i < 3; i++)
                        Coil(0, 1.4f + (((progress + i / 3f) % 1) * 2), 0, Tile.BrickModel31, true);
                break;
            case CircuitDeviceKind.Springboard:
                // A single upward chevron rises 0.8 over each cycle while running.
                if (running) Coil(0, 1.1f + progress * .8f, -.15f, Tile.BrickModel44, vertical: true);
                break;
            case CircuitDeviceKind.WaterPump:
                if (running)
                    for (int i = 0; i < 7; i++)
                    {
                        // Subtracting Floor keeps only the fractional part, so seven boxes spaced
                        // a seventh apart travel outward from z 1.35 to 1.35 + span and restart.
                        float t = progress + (i / 7f); t -= MathF.Floor(t);
                        Box(.05f, .63f, 1.35f + (t * span), .085f, .085f, .18f, Tile.Appel, .2f);
                    }
                break;
            case CircuitDeviceKind.Drain:
                if (running)
                    for (int i = 0; i < 8; i++)
                    {
                        float t = progress + (i / 8f); t -= MathF.Floor(t);
                        // Using 1 - t runs the stream the other way, from 1.35 + span back toward
                        // the device. Sin(i * 2.4) adds a fixed sideways jitter of up to 0.08 per
                        // box.
                        Box(MathF.Sin(i * 2.4f) * .08f, .63f, 1.35f + ((1 - t) * span),
                            .08f, .08f, .12f, Tile.BrickModel43, .2f);
                    }
                break;
            case CircuitDeviceKind.BubbleLift:
                if (running)
                    for (int i = 0; i < 12; i++)
                    {
                        // Twelve bubbles are staggered by a twelfth of a cycle and rise over the
                        // device's span. Their angle mixes a per-bubble offset (i * 2.4) with
                        // phase, on a 0.25 circle.
                        float t = progress + (i / 12f); t -= MathF.Floor(t);
                        float a = i * 2.4f + phase;
                        Box(MathF.Cos(a) * .25f, .5f + (t * span), MathF.Sin(a) * .25f,
                            .065f, .065f, .065f, Tile.BrickModel43, .55f);
                    }
                break;
            case CircuitDeviceKind.WindTunnel:
                if (running)
                    for (int i = 0; i < span; i++)
                        Coil(0, .85f, .7f + (((progress + (i / (float)span)) % 1) * span), Tile.BrickModel31);
                break;
            case CircuitDeviceKind.RocketPad:
                // The lights show only in Phase 1 and do not depend on power. Light i turns on
                // once progress ≥ i/3, so light 0 is always lit, light 1 from 1/3 and light 2 from
                // 2/3.
                if (device.Phase != 1) break;
                for (int i = 0; i < 3; i++)
                    Box(-.3f + (i * .3f), .8f, -.65f, .12f, .12f, .055f,
                        progress >= i / 3f ? Tile.BrickModel44 : Tile.BrickModel07,
                        progress >= i / 3f ? 1 : 0);
                break;
            case CircuitDeviceKind.Magnet:
                if (!running) break;
                for (int i = 0; i < 8; i++)
                {
                    // Eight particles converge on the device. Over a cycle the radius shrinks from
                    // 1.75 to 0.35 and the height drops from 1.2 to 0.8.
                    float t = (progress + (i / 8f)) % 1;
                    float a = i * MathF.PI * 2 / 8;
                    float r = .35f + ((1 - t) * 1.4f);
                    Box(MathF.Cos(a) * r, .8f + ((1 - t) * .4f), MathF.Sin(a) * r,
                        .07f, .07f, .07f, Tile.BrickModel20, .6f);
                }
                break;
            case CircuitDeviceKind.Teleporter:
            {
                bool charging = running && progress < .5f;
                // The core box is drawn even when idle, but it glows only in the first half of a
                // running cycle.
                Box(0, 1.04f, 0, .22f, .19f, .22f, charging ? Tile.BrickModel08 : Tile.BrickModel07, charging ? 1 : 0);
                if (!running) break;
                for (int i = 0; i < 4; i++)
                {
                    float a = (i * MathF.PI * .5f) + phase;
                    Box(MathF.Cos(a) * .32f, 1.04f, MathF.Sin(a) * .32f, .055f, .13f, .055f, Tile.BrickModel08, .9f);
                }
                break;
            }
            case CircuitDeviceKind.Beacon:
                if (!running) break;
                // The beam is centred at 2.23 + span and is 2*span tall, so it reaches from 2.23
                // to 2.23 + 2*span; for span 4 that is 2.23 to 10.23.
                Box(0, 2.23f + span, 0, .09f, span * 2, .09f, Tile.BrickModel43, 1);
                for (int stream = 0; stream < 3; stream++)
                    for (int i = 0; i < 12; i++)
                    {
                        // Three rings of twelve boxes, staggered by a third of a cycle, each widen
                        // from radius 0.15 to 0.75 while rising from 2.3 to 4.3.
                        float t = (progress + (stream / 3f)) % 1;
                        float a = i * MathF.PI * 2 / 12;
                        float r = .15f + (t * .6f);
                        Box(MathF.Cos(a) * r, 2.3f + (t * 2), MathF.Sin(a) * r,
                            .05f, .035f, .05f, Tile.BrickModel43, .8f);
                    }
                break;
            case CircuitDeviceKind.MusicBox:
                if (!running) break;
                for (int i = 0; i < 3; i++)
                {
                    float t = (progress + i / 3f) % 1;
                    // x follows Sin(t*π), starting at -0.22, peaking at 0.23 mid-cycle and
                    // returning, while y climbs 1.5. Each of the three figures is a head, a stem
                    // and a flag.
                    float x = (MathF.Sin(t * MathF.PI) * .45f) - .22f;
                    float y = 1.1f + t * 1.5f;
                    var tile = i switch { 0 => Tile.BrickModel20, 1 => Tile.BrickModel43,
                        _ => Tile.BrickModel48 };
                    Box(x, y, -.1f, .11f, .07f, .07f, tile, .6f);
                    Box(x + .045f, y + .13f, -.1f, .025f, .25f, .035f, tile, .6f);
                    Box(x + .1f, y + .235f, -.1f, .11f, .035f, .035f, tile, .6f);
                }
                break;
            case CircuitDeviceKind.BombLauncher:
                // The two boxes appear only in Phase 2 and only for the first 0.13 of progress,
                // with the front box widening as progress grows.
                if (device.Phase != 2 || progress >= .13f) break;
                Box(0, 1.05f, 1.48f, .22f + progress, .19f, .36f, Tile.BrickModel04, 1);
                Box(0, 1.05f, 1.68f, .1f, .1f, .18f, Tile.BrickModel44, 1);
                break;
            case CircuitDeviceKind.ConfettiCannon:
                if (!running) break;
                for (int i = 0; i < 16; i++)
                {
                    // Sixteen pieces cycle through four tiles by i % 4. x spreads with t, y arcs
                    // up to +2 at t = 0.5, and z moves forward from 0.55 to 2.25.
                    float t = (progress + (i / 16f)) % 1;
                    float a = i * 2.4f;
                    Tile[] transferTiles = { Tile.BrickModel08, Tile.BrickModel44, Tile.Appel, Tile.BrickModel10 };
                    Tile tile = transferTiles[i % 4];
                    Box(MathF.Sin(a) * t, 1.1f + (MathF.Sin(t * MathF.PI) * 2),
                        .55f + (t * 1.7f), .07f, .025f, .045f, tile, .45f);
                }
                break;
            case CircuitDeviceKind.FireworkLauncher:
                if (device.Phase == 2)
                {
                    // Projectile marker at its current height.
                    float height = CircuitDevices.ProjectilePosition(device).Y - device.Y;
                    // The box's centre sits 0.2 below the projectile's height above the device, so
                    // it spans from 0.3 to 0.1 below that height.
                    Box(0, height - .2f, 0, .055f, .2f, .055f, Tile.BrickModel44, 1);
                }
                else if (device.Phase == 4 && progress < .35f)
                {
                    // The burst sits at 5 + 2*span, which is 11 for span 3. Its radius grows
                    // linearly to 2 when progress reaches 0.35, with a 0.05 floor at the start.
                    float startHeight = 1 + (span * 2) + 4;
                    float beamRadius = Math.Max(.05f, (progress / .35f) * 2);
                    for (int i = 0; i < 18; i++)
                    {
                        float angle = i * 2.4f;
                        float heightOffset = MathF.Sin(i * 1.8f) * beamRadius;
                        Box(MathF.Cos(angle) * beamRadius, startHeight + heightOffset,
                            MathF.Sin(angle) * beamRadius, .075f, .075f, .075f,
                            i % 2 == 0 ? Tile.BrickModel20 : Tile.BrickModel48, 1);
                    }
                }
                break;
            case CircuitDeviceKind.Alarm:
                if (!running) break;
                for (int ring = 0; ring < 3; ring++)
                    for (int i = 0; i < 12; i++)
                    {
                        // Three rings of twelve, staggered by a third of a cycle, rise from 0.35
                        // to 2.0 while rotating with phase; the rings alternate between two tiles.
                        float t = (progress + (ring / 3f)) % 1;
                        float a = i * MathF.PI * 2 / 12 + phase;
                        Box(MathF.Cos(a) * .42f, .35f + (t * 1.65f), MathF.Sin(a) * .42f,
                            .055f, .055f, .055f, ring % 2 == 0 ? Tile.BrickModel43 : Tile.BrickModel71, .9f);
                    }
                break;
        }
    }

    // Client-only tray under a ripe, grounded fruit resting in a product
    // outlet's cell. Returns false when the fruit is not inside that cell.
    public static bool AppendFactoryProductSupport(CircuitDeviceView device,
        FruitView fruit, List<CircuitDeviceVisualBox> boxes)
    {
        // Same corner transform as the other box helpers, with no glow.
        void Box(float x, float y, float z, float sx, float sy, float sz, Tile tile)
        {
            var half = new Vector3(sx * .5f, sy * .5f, sz * .5f);
            var a = ToWorld(device, new Vector3(x, y, z) - half);
            var b = ToWorld(device, new Vector3(x, y, z) + half);
            boxes.Add(new(Vector3.Min(a, b), Vector3.Max(a, b), tile, 0));
        }
        // `Ripe is not true` rejects both false and null. Summing the three coordinates lets a
        // single IsFinite check catch a NaN or infinity in any of them.
        if (device.Kind != CircuitDeviceKind.FruitLift ||
            !FruitLogistics.IsFruit(fruit.ItemId) ||
            fruit.Ripe is not true || !fruit.Grounded || fruit.Falling ||
            !float.IsFinite(fruit.Position.X + fruit.Position.Y + fruit.Position.Z))
            return false;
        // Moves the fruit into the device frame by rotating with (4 - Rotation) & 3, which maps
        // rotation 0→0, 1→3, 2→2 and 3→1.
        var local = CircuitDevices.Rotate(fruit.Position - CircuitDevices.Origin(device), (4 - device.Rotation) & 3);
        float scale = FruitLogistics.FullScale(fruit.ItemId);
        // Accepts only fruit within 0.16 of the lift axis horizontally whose centre lies between
        // 0.2 + scale and Span + 0.4 + scale. This uses the raw Span, not the clamped one.
        // Example: scale 0.25 and Span 3 give an accepted y range of 0.45 to 3.65.
        if (Math.Abs(local.X) > .16f || Math.Abs(local.Z) > .16f ||
            local.Y < .3f + scale - .1f || local.Y > device.Span + .3f + scale + .1f)
            return false;
        // The tray is centred 0.04 below `resting` and is 0.08 thick, so its top surface lies
        // exactly at `resting`.
        float resting = local.Y - scale;
        // Shallow tray with side rails under the fruit.
        Box(local.X, resting - .04f, local.Z, 1.12f, .08f, 1.04f, Tile.BrickModel08);
        for (int side = -1; side <= 1; side += 2)
        {
            // The rails follow the fruit's x at ±0.54 and stand 0.14 above the tray. The arm below
            // them sits at a fixed ±0.65 in the device frame, not relative to the fruit.
            Box(local.X + (side * .54f), resting + .07f, local.Z, .045f, .14f, 1.04f, Tile.BrickModel31);
            Box(side * .65f, resting - .015f, local.Z - .07f, .23f, .07f, .075f, Tile.BrickModel31);
        }
        return true;
    }

    // Kind-specific factory enclosures, conveyor arrows and animated parts.
    public static void AppendFactoryDecorations(CircuitDeviceView device, List<CircuitDeviceVisualBox> boxes)
    {
        // This guard means a direct call with a non-factory kind adds nothing. This method draws
        // no control panel of its own.
        if (!CircuitDevices.IsFactory(device.Kind)) return;
        float progress = float.IsFinite(device.Progress)
            ? Math.Clamp(device.Progress, 0, 1) : 0;
        float phase = progress * MathF.PI * 2;
        int span = Math.Clamp(device.Span, 2, 6);
        bool active = device.Powered && !device.Blocked;
        float glow = active ? .35f : 0;
        Tile statusTile = active ? Tile.BrickModel44 : Tile.BrickModel31;

        // Conveyor arrows on the input and output faces.
        FactoryArrows(CircuitDevices.FactoryInput(device), Tile.BrickModel10, false, true);
        // The input arrows are mirrored in x (sign -1) relative to the output arrows.
        FactoryArrows(CircuitDevices.FactoryOutput(device, 20), Tile.BrickModel44, false, false);
        if (device.Kind == CircuitDeviceKind.FruitSorter)
        {
            // Secondary output, drawn mirrored.
            FactoryArrows(CircuitDevices.FactoryOutput(device, 21), Tile.BrickModel44, true, false);
        }

        switch (device.Kind)
        {
            case CircuitDeviceKind.FruitCollector:
            {
                // Three frame trains, each one step wider and higher.
                for (int train = 0; train < 3; train++)
                {
                    // Each successive frame is 0.13 wider per side, 0.12 higher, and has its back
                    // bar 0.035 further back.
                    float x = .6f + (train * .13f);
                    float y = .53f + (train * .12f);
                    Box(-x, y, -.18f, .08f, .11f, 1.05f, Tile.BrickModel31);
                    Box(x, y, -.18f, .08f, .11f, 1.05f, Tile.BrickModel31);
                    Box(0, y, -.71f - (train * .035f), x * 2, .11f, .08f, Tile.BrickModel31);
                }
                // Rotating side wheels with six rails, synchronized with the
                // press phase.
                for (int side = -1; side <= 1; side += 2)
                {
                    FactoryGear(side * .73f, .55f, .63f, .13f);
                    for (int rail = 0; rail < 6; rail++)
                    {
                        float a = (rail * MathF.Tau / 6) + phase;
                        Box(side * .74f + (MathF.Cos(a) * .09f), .59f + (MathF.Sin(a) * .09f), .15f,
                            .055f, .055f, .58f, Tile.BrickModel44);
                    }
                }
                FactoryStatus(0, .335f, .7f);
                FactoryWheels(.75f);
                break;
            }
            case CircuitDeviceKind.FruitFeeder:
                FurnaceChamber(1.8f);
                // crank goes 0 → 1 → 0 over a cycle, sliding the arm from z -0.65 to -0.1 and
                // back.
                float crank = 0.5f - MathF.Cos(phase) * .5f;
                Box(.64f, .9f, -.65f + (crank * .55f), .12f, .45f, .15f, Tile.BrickModel31);
                Box(.63f, .67f, -.65f + (crank * .55f), .26f, .08f, .19f, Tile.BrickModel44);
                Box(.66f, 1.2f, -.27f, .14f, .12f, 1.06f, Tile.BrickModel07);
                FactoryGear(.66f, 1.2f, -.84f, .16f);
                // Three lamps light one by one as progress passes each third, but only while
                // active.
                for (int i = 0; i < 3; i++)
                    Box(.79f, .61f + (i * .18f), -.75f, .08f, .08f, .07f,
                        progress >= i / 3f && active ? Tile.BrickModel10 : Tile.BrickModel07,
                        progress >= i / 3f && active ? .55f : 0);
                break;
            case CircuitDeviceKind.FruitSorter:
            {
                FurnaceChamber(1.8f);
                Box(-.7f, 1.28f, -.16f, .13f, .95f, .13f, Tile.BrickModel07);
                Box(.7f, 1.28f, -.16f, .13f, .95f, .13f, Tile.BrickModel07);
                Box(0, 1.76f, -.16f, 1.53f, .12f, .16f, Tile.BrickModel31);
                Box(-.34f, 1.64f, -.05f, .2f, .09f, .055f, Tile.BrickModel08, glow);
                Box(.34f, 1.64f, -.05f, .25f, .09f, .055f, Tile.BrickModel10, glow);
                FactoryStatus(0, .335f, .81f);
                FactoryStatus(.91f, .335f, .16f, right: true);
                // wave stays within ±0.42 radians. The five boxes, spaced 0.11 apart from (0.18,
                // 0.05), swing back and forth as a line at that angle.
                float wave = MathF.Sin(phase) * .42f;
                for (int i = 0; i < 5; i++)
                    Box(.18f + (MathF.Sin(wave) * i * .11f), .64f,
                        .05f + (MathF.Cos(wave) * i * .11f), .075f, .13f, .08f, Tile.BrickModel44);
                FactoryGear(.72f, .76f, .68f, .14f);
                break;
            }
            case CircuitDeviceKind.FruitLift:
                for (int side = -1; side <= 1; side += 2)
                {
                    // The side posts are span + 0.3 tall, centred at span/2 + 0.41.
                    Box(side * .79f, span * .5f + .41f, -.12f, .13f, span + .3f, .1f, Tile.BrickModel07);
                    for (int rail = 0; rail < span * 5; rail++)
                    {
                        // Each side has span*5 links spaced 0.2 apart. The front chain climbs and
                        // the rear chain (span - t) descends, both wrapping at span. Example: span
                        // 2, progress 0.5, link 3 gives t = 0.6 + 0.2 = 0.8.
                        float t = ((rail / 5f) + (progress * .4f)) % span;
                        Box(side * .77f, .46f + t, -.01f, .045f, .1f, .055f, Tile.BrickModel31);
                        Box(side * .77f, .46f + span - t, -.22f, .045f, .1f, .055f, Tile.BrickModel08);
                    }
                    FactoryGear(side * .79f, span + .53f, .03f, .14f);
                    FactoryGear(side * .79f, .44f, .03f, .14f);
                }
                FactoryStatus(0, .335f, -.67f);
                FactoryStatus(0, span + .335f, .75f);
                break;
            case CircuitDeviceKind.FruitMixer:
                for (int side = -1; side <= 1; side += 2)
                {
                    Box(side * .69f, .49f, 0, .075f, .17f, 1.15f, Tile.BrickModel31);
                    Box(0, .49f, side * .57f, 1.34f, .17f, .075f, Tile.BrickModel31);
                }
                Box(-.84f, 1.17f, 0, .12f, 1.65f, .15f, Tile.BrickModel07);
                Box(.84f, 1.17f, 0, .12f, 1.65f, .15f, Tile.BrickModel07);
                Box(0, 1.85f, 0, 1.77f, .13f, .18f, Tile.BrickModel31);
                Box(0, 1.35f, 0, .1f, .89f, .1f, Tile.BrickModel08);
                for (int arm = 0; arm < 3; arm++)
                    for (int segment = 1; segment < 5; segment++)
                    {
                        // Three arms 120° apart turn with phase, with segments at radii 0.12 to
                        // 0.48. Only the outermost segment carries the hanging paddle.
                        float angle = phase + (arm * MathF.Tau / 3);
                        float radius = segment * .12f;
                        float x = MathF.Cos(angle) * radius, z = MathF.Sin(angle) * radius;
                        Box(x, .87f, z, .14f, .075f, .14f, Tile.BrickModel31);
                        if (segment == 4)
                            Box(x, .77f, z, .09f, .2f, .09f, Tile.BrickModel31);
                    }
                FactoryGear(0, 1.83f, .13f, .12f);
                break;
            case CircuitDeviceKind.FruitPress:
                FurnaceChamber(1.8f);
                Box(-.7f, 1.13f, -.02f, .13f, 1.62f, .15f, Tile.BrickModel07);
                Box(.7f, 1.13f, -.02f, .13f, 1.62f, .15f, Tile.BrickModel07);
                Box(0, 1.85f, -.02f, 1.51f, .16f, .28f, Tile.BrickModel31);
                // sawY starts at 1.25 at progress 0, drops to 0.7 at mid-cycle and returns. The
                // rod box, centred halfway between sawY and 1.86 with height 1.86 - sawY, always
                // joins the plate to the top beam.
                float sawY = .7f + ((.5f + MathF.Cos(phase) * .5f) * .55f);
                Box(0, sawY + .1f, 0, 1.05f, .16f, .83f, Tile.BrickModel08);
                Box(0, (sawY + 1.86f) * .5f, -.02f, .14f, 1.86f - sawY, .14f, Tile.BrickModel31);
                Box(-.47f, sawY + .2f, .38f, .09f, .07f, .07f, Tile.BrickModel44);
                Box(.47f, sawY + .2f, .38f, .09f, .07f, .07f, Tile.BrickModel44);
                FactoryGear(.57f, 1.81f, .17f, .14f);
                break;
            case CircuitDeviceKind.FruitPacker:
                FurnaceChamber(1.8f);
                // modulation goes 0 → 1 → 0. Over a cycle the bars move inward from x ±0.65 to
                // ±0.49 and rise 0.12, while the centre block drops 0.35.
                float modulation = .5f - MathF.Cos(phase) * .5f;
                float trundleX = .65f - (modulation * .16f);
                for (int side = -1; side <= 1; side += 2)
                {
                    // Trundle bar and wheel slide with each sweep beside a
                    // fixed support.
                    Box(side * trundleX, .68f + (modulation * .12f), 0, .09f, .16f,
                        .83f, Tile.LogSide);
                    Box(side * trundleX, .81f + (modulation * .12f), -.36f, .1f, .07f, .11f,
                        Tile.BrickModel31);
                    Box(side * .85f, 1.06f, -.46f, .13f, 1.4f, .13f, Tile.BrickModel07);
                    FactoryGear(side * .7f, 1.29f, -.38f, .13f);
                }
                Box(0, 1.74f, -.46f, 1.83f, .12f, .18f, Tile.LogSide);
                Box(0, 1.57f - (modulation * .35f), -.47f, .15f, .15f, .23f, Tile.BrickModel20);
                for (int side = -1; side <= 1; side += 2)
                    Box(side * .56f, .365f, .62f, .065f, .065f, .11f, Tile.BrickModel31);
                break;
            case CircuitDeviceKind.TrainLoader:
                FurnaceChamber(1.8f);
                Box(-.84f, 1.15f, -.58f, .13f, 1.64f, .15f, Tile.BrickModel07);
                Box(.84f, 1.15f, -.58f, .13f, 1.64f, .15f, Tile.BrickModel07);
                Box(0, 1.87f, .08f, 1.77f, .13f, .14f, Tile.BrickModel31);
                Box(0, 1.87f, .04f, .19f, .14f, 2.18f, Tile.BrickModel07);
                // The carriage z runs from -0.78 at progress 0 to 0.84 at mid-cycle and back. This
                // stays within the overhead beam, which spans z -1.05 to 1.13.
                float woodZ = -.78f + ((.5f - MathF.Cos(phase) * .5f) * 1.62f);
                Box(0, 1.73f, woodZ, .34f, .18f, .27f, Tile.BrickModel20);
                Box(0, 1.19f, woodZ, .08f, .98f, .08f, Tile.BrickModel31);
                Box(0, .66f, woodZ, .85f, .12f, .12f, Tile.BrickModel08);
                Box(-.38f, .51f, woodZ + .12f, .06f, .28f, .3f, Tile.BrickModel31);
                Box(.38f, .51f, woodZ + .12f, .06f, .28f, .3f, Tile.BrickModel31);
                FactoryGear(.73f, 1.84f, -.9f, .13f);
                break;
        }

        // Declared after the switch; local functions can be called before their declaration, and
        // they capture device, phase, statusTile and glow.
        void Box(float x, float y, float z, float sx, float sy, float sz, Tile tile, float light = 0)
        {
            var half = new Vector3(sx * .5f, sy * .5f, sz * .5f);
            var a = ToWorld(device, new Vector3(x, y, z) - half);
            var b = ToWorld(device, new Vector3(x, y, z) + half);
            boxes.Add(new(Vector3.Min(a, b), Vector3.Max(a, b), tile, light));
        }

        // A flat five-box chevron spaced 0.07, using the shared active tile and glow. It points
        // toward +z by default, and toward +x when right is set.
        void FactoryStatus(float x, float y, float z, bool right = false)
        {
            for (int i = 0; i < 3; i++)
            {
                float up = i * .07f;
                Box(x - up, y, z - up, .065f, .023f, .065f, statusTile, glow);
                if (i != 0) Box(x + (right ? -up : up), y, z + (right ? up : -up), .065f, .023f, .065f, statusTile, glow);
            }
        }

        // Pair of side wheels, each a hub with eight alternating teeth.
        void FactoryWheels(float z, float y = .19f)
        {
            for (int side = -1; side <= 1; side += 2)
            {
                Box(side * 1.04f, y, z, .075f, .07f, .07f, Tile.BrickModel08);
                for (int i = 0; i < 8; i++)
                {
                    float a = (i * MathF.Tau / 8) - phase;
                    Box(side * 1.07f, y + (MathF.Cos(a) * .095f), z + (MathF.Sin(a) * .095f),
                        .045f, .05f, .05f, i % 2 == 0 ? Tile.BrickModel31 : Tile.BrickModel08);
                }
            }
        }

        // Twelve teeth on a circle in a plane of constant z, with every third tooth in a different
        // tile, plus a hub box.
        void FactoryGear(float x, float y, float z, float radius)
        {
            Box(x, y, z, .065f, .065f, .07f, Tile.BrickModel08);
            for (int i = 0; i < 12; i++)
            {
                float a = (i * MathF.Tau / 12) + phase;
                Box(x + (MathF.Cos(a) * radius), y + (MathF.Sin(a) * radius), z, .055f, .055f, .08f,
                    i % 3 == 0 ? Tile.BrickModel20 : Tile.BrickModel31);
            }
        }

        // Side rails of the given length, wheel pairs at z ±0.7, and three chevrons staggered by a
        // third of a cycle that travel from z -0.72 to 0.68.
        void FurnaceChamber(float length = 1.8f)
        {
            Box(-.79f, .48f, 0, .085f, .18f, length, Tile.BrickModel31);
            Box(.79f, .48f, 0, .085f, .18f, length, Tile.BrickModel31);
            FactoryWheels(-.7f); FactoryWheels(.7f);
            for (int i = 0; i <= 2; i++)
                FactoryStatus(-.51f, .325f, -.72f + (((progress + (i / 3f)) % 1) * 1.4f));
        }

        void FactoryArrows(Vector3 world, Tile color, bool right = false, bool input = false)
        {
            // Converts the world port position into the device frame with the same inverse
            // rotation used for the fruit tray.
            var local = CircuitDevices.Rotate(world - CircuitDevices.Origin(device),
                (4 - device.Rotation) & 3);
            int sign = input ? -1 : 1;
            // A 0.43-long bar at x ±0.31 and two crossbars at z ±0.21 form a bracket 0.2 below the
            // port. The chevron apex sits at x ±0.15, with its side chosen by input.
            Box(local.X + (sign * .31f), local.Y - .2f, local.Z, .055f, .045f, .43f, color, .7f);
            Box(local.X + (sign * .24f), local.Y - .2f, local.Z - .21f, .18f, .045f, .055f, color, .7f);
            Box(local.X + (sign * .24f), local.Y - .2f, local.Z + .21f, .18f, .045f, .055f, color, .7f);
            for (int i = 0; i < 3; i++)
            {
                float along = i * .065f;
                float across = local.X + (sign * .15f);
                Box(across - along, local.Y - .195f, local.Z - along,
                    .055f, .028f, .055f, color, .7f);
                if (i > 0) Box(across + (right ? -along : along), local.Y - .195f, local.Z + (right ? along : -along),
                    .055f, .028f, .055f, color, .7f);
            }
        }
    }

    // Conveyor mouth markers, plus the control panel and floor studs of a
    // powered splitter.
    public static void AppendTransportDecorations(CircuitDeviceView device, List<CircuitDeviceVisualBox> boxes)
    {
        // A direct call with any other kind adds nothing.
        if (device.Kind is not CircuitDeviceKind.RailStraight and not CircuitDeviceKind.RailCorner
            and not CircuitDeviceKind.FreightTrain) return;
        // The input markers are at z = -2. The output markers are at z = +2, except for a corner,
        // where they sit at x = +2 and run sideways.
        Mouth(0, -2, sideways: false, Tile.BrickModel10, input: true);
        if (device.Kind == CircuitDeviceKind.RailCorner)
            Mouth(2, 0, sideways: true, Tile.BrickModel44);
        else Mouth(0, 2, sideways: false, Tile.BrickModel44);
        // Only FreightTrain gets the panel, lamp and floor studs below.
        if (device.Kind != CircuitDeviceKind.FreightTrain) return;
        Decoration(1.35f, 1.1f, -.25f, .48f, .24f, .07f, Tile.BrickModel44);
        Decoration(1.19f, 1.1f, -.205f, .09f, .09f, .022f, StatusTile(device), .75f);
        Decoration(1.43f, 1.1f, -.205f, .22f, .12f, .022f, Tile.BrickModel07);
        Decoration(1.4f, 1.105f, -.188f, .11f, .055f, .017f, Tile.BrickModel31);
        Decoration(1.47f, 1.13f, -.188f, .05f, .1f, .017f, Tile.BrickModel31);
        for (int glyph = 0; glyph < 2; glyph++)
            Decoration(1.37f + (glyph * .075f), 1.055f, -.18f, .026f, .026f, .02f, Tile.BrickModel20);
        // Five studs zigzag between x 1.0 and 1.14 every 0.3 along z, from -0.62 to 0.58.
        for (int i = 0; i < 5; i++)
            Decoration(1f + ((i % 2) * .14f), .151f, -.62f + (i * .3f), .11f, .023f, .11f, Tile.BrickModel44);
        Decoration(1.59f, .16f, 0, .045f, .05f, 1.52f, Tile.BrickModel31);

        // Detail box in the device's local frame.
        void Decoration(float x, float y, float z, float sx, float sy, float sz,
            Tile tile, float light = 0)
        {
            var half = new Vector3(sx * .5f, sy * .5f, sz * .5f);
            var a = ToWorld(device, new Vector3(x, y, z) - half);
            var b = ToWorld(device, new Vector3(x, y, z) + half);
            boxes.Add(new(Vector3.Min(a, b), Vector3.Max(a, b), tile, light));
        }

        // Pair of flat floor markers on either side of a conveyor mouth.
        void Mouth(float x, float z, bool sideways, Tile color, bool input = false)
        {
            // Sideways markers sit at z ±0.55 around the mouth, offset 0.09 in x.
            if (sideways)
            {
                Decoration(x - .09f, .045f, z + .55f, .16f, .025f, .14f, color, .3f);
                Decoration(x - .09f, .045f, z - .55f, .16f, .025f, .14f, color, .3f);
                return;
            }
            // Straight markers sit at x ±0.55. The input pair is nudged +0.09 in z and the output
            // pair -0.09.
            float offset = input ? .09f : -.09f;
            Decoration(x - .55f, .045f, z + offset, .14f, .025f, .16f, color, .3f);
            Decoration(x + .55f, .045f, z + offset, .14f, .025f, .16f, color, .3f);
        }
    }
}
