/*
 * Seats a local player in a town vehicle and keeps that player's camera on it. It also drives the
 * town fire, splash and fire-brigade effects and picks friend dialogue lines. BoardTownVehicle
 * asks World for the vehicle, resets the player's motion, picks cockpit or chase view, writes the
 * control hint to LastCraft and then calls FollowTownVehicle. FollowTownVehicle places the seat
 * and camera, using _townCockpitWas and _townVehicleYaw from its previous call for this player.
 * Player 1 uses Camera and CockpitView, while players 2 to 4 use Camera2–Camera4 and
 * _townCockpit[local - 1]. Fire visuals, the player's water cannon and the brigade share
 * SprayTownFireWater, each throttled by its own countdown clock.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Returns false and leaves the player untouched when World refuses the vehicle; on success,
    /// the hint text in LastCraft describes the controls for that vehicle type.
    /// </summary>
    private bool BoardTownVehicle(int local, int building, int vehicle, string name)
    {
        Player player = PlayerByIndex(local);
        if (!World.TakeRealTownVehicle(building, vehicle, local, out string message))
        {
            // The refusal reason from World becomes the on-screen message.
            LastCraft = message;
            return false;
        }

        // Clears flight and momentum so walking physics carries nothing into the seat.
        player.Flying = false;
        player.Velocity = Vector3.Zero;
        // Points the camera along the vehicle's heading with a slight downward pitch; skipped if
        // World reports no driven vehicle.
        if (World.TryGetDrivenRealTownVehicle(local, out _, out float yaw, out _, out float driveSpeed))
        {
            ref Camera camera = ref TownDriveCamera(local);
            camera.Yaw = yaw;
            camera.Pitch = -0.2f;
            camera.Roll = 0f;
        }
        // Cockpit view is the default except for sailing vehicles and vehicles that report closed
        // bounds, which start in the view behind the vehicle.
        bool cockpit = !World.IsSailingRealTownVehicle(local) && !World.TryGetClosedRealTownVehicleBounds(local, out _);
        // Player 1 also clears MountedIndex; other players store the flag at index local - 1.
        if (local == 1) { MountedIndex = -1; CockpitView = cockpit; } else _townCockpit[local - 1] = cockpit;
        // With this false, the next FollowTownVehicle snaps the camera yaw to the vehicle instead
        // of adding a turn measured from a stale _townVehicleYaw.
        _townCockpitWas[local] = false;
        _boatHead[local] = Vector3.Zero;
        // A fire cannon switches the emoji to a fire engine and adds the Spatie spray hint for
        // boats and cars.
        bool fireCannon = World.TryRealTownFireCannon(local, out _, out _);
        // Checked in order: horse, then non-flying vehicles (crane, then sailing, then road), then
        // helicopter, then plane with cockpit, else the pilot text.
        LastCraft = World.IsRidingRealTownHorse(local)
            ? TownHorseMountMessage(name)
            : !World.IsFlyingRealTownVehicle(local, out bool planeCockpit)
            ? World.IsRealTownCrane(local)
                ? $"🏗️ In {name}! A/D {(World.IsRealTownSlewingCrane(local) ? "draait de kraan" : "rijdt langs de rails")} · C camera · X uitstappen"
                : World.IsSailingRealTownVehicle(local)
                ? $"{(fireCannon ? "🚒" : "⛵")} In {name}! W varen · S achteruit · A/D sturen{(fireCannon ? " · Spatie water spuiten" : "")} · X uitstappen aan de kant"
                : $"{(fireCannon ? "🚒" : "🚗")} In {name}! W gas · S rem en achteruit · A/D sturen{(fireCannon ? " · Spatie water spuiten" : "")} · C camera · X uitstappen"
            : World.IsRealTownHelicopter(local)
                ? $"{AircraftEmoji(name)} Jij vliegt {name}! W/S kantelen voor/achter · A/D draaien · Spatie/R stijgen · Shift/F dalen · C camera · X na landen"
                : planeCockpit
                    ? $"✈️ Jij vliegt {name}! R gas · F rem · S/Spatie omhoog · W/Shift omlaag · A/D draaien · C: camera achter je · X uitstappen na landen"
                    : $"✈️ Jij bent de piloot van {name}! R gas · bij snelheid kort S/Spatie neus omhoog · F minder gas · A/D hellen/bocht · C camera";
        // Appended when World had to move the vehicle before handing it over.
        if (World.LastTakenVehicleMoved)
            LastCraft += " — hij stond klem, dus je rijdt weg vanaf een vrij plekje vlakbij.";
        // Only the first fire in World's list is named.
        if (fireCannon && World.RealTownFires.Count > 0)
            LastCraft += " — 🔥 Brand in " + World.RealTownFires[0].Name + "!";
        // Closed vehicles replace the whole message, dropping both appended notes above.
        if (World.TryGetClosedRealTownVehicleBounds(local, out _))
            LastCraft = "🎥 Gesloten racewagen · camera van buiten · W gas · S remmen · A/D sturen · X uitstappen";
        // Places seat and camera right away so the first frame is not drawn from the old walking
        // position.
        FollowTownVehicle(local);
        return true;
    }

    /// <summary>
    /// Always asks about player 1.
    /// </summary>
    public bool TryGetImportedVehicleSavePosition(out Vector3 feet) =>
        World.TryGetImportedVehicleSaveFeet(1, new Vector3(0.3f, 1.8f, 0.3f), out feet);

    /// <summary>
    /// Returns a ref so callers change the camera field itself; 1 and any number outside 2–4 fall
    /// back to Camera.
    /// </summary>
    private ref Camera TownDriveCamera(int local)
    {
        switch (local)
        {
            case 2: return ref Camera2;
            case 3: return ref Camera3;
            case 4: return ref Camera4;
            default: return ref Camera;
        }
    }

    /// <summary>
    /// Closed vehicles take priority, then the view behind the vehicle, then the seat view, which
    /// has an extra head-moving hint on boats.
    /// </summary>
    private string TownVehicleCameraHint(int local)
    {
        if (World.TryGetClosedRealTownVehicleBounds(local, out _))
            return "🎥 Gesloten racewagen · camera van buiten";
        if (!TownVehicleCockpitFor(local))
            return "🎥 Camera achter je · C: vanaf je stoel";
        return World.IsSailingRealTownVehicle(local)
            ? "🎥 Vanaf het stuur · Shift+WASD en R/F verplaatsen je hoofd · C: camera achter je"
            : "🎥 Vanaf je stoel · C: camera achter je";
    }

    /// <summary>
    /// Returns without changes if World has no driven vehicle or no seat for this player. Otherwise
    /// it seats the player and picks one of three camera placements: closed-vehicle chase, cockpit,
    /// or the view behind the vehicle.
    /// </summary>
    private void FollowTownVehicle(int local)
    {
        if (!World.TryGetDrivenRealTownVehicle(local, out Vector3 pos, out float yaw, out float groundY, out _) ||
            !World.TryGetRealTownVehicleSeat(local, out Vector3 seat, out Vector3 head, out Vector3 right))
            return;
        // Pins the player's body to the seat facing the vehicle's yaw.
        PlayerByIndex(local).SetSeatedPose(seat, yaw);
        ref Camera camera = ref TownDriveCamera(local);
        // Closed vehicles never keep cockpit view; the stored flag is cleared too, so the hint and
        // later calls agree.
        bool closedVehicle = World.TryGetClosedRealTownVehicleBounds(local, out BrickAircraftBounds closedBounds);
        bool town = TownVehicleCockpitFor(local);
        if (closedVehicle && town)
        {
            if (local == 1) CockpitView = false; else _townCockpit[local - 1] = false;
            town = false;
            LastCraft = "🎥 Gesloten racewagen · camera van buiten";
        }
        if (closedVehicle)
        {
            // If no chase eye is found, the eye stays where it was.
            if (TryAircraftChaseCameraEye(ref camera, pos, yaw, closedBounds, out Vector3 closedEye))
                camera.Eye = closedEye;
            camera.Roll = 0f;
            // Reset so switching out of the closed case snaps the yaw again.
            _townCockpitWas[local] = false;
            _townVehicleYaw[local] = yaw;
            return;
        }
        if (town)
        {
            // On the first cockpit call the camera snaps to the vehicle; after that it adds only
            // the vehicle's turn, wrapped to ±π, so the player's own look offset survives.
            // Example: yaw goes from 3.1 to -3.1, the raw difference is -6.2, and IEEERemainder
            // gives about +0.083, a small turn instead of a full spin.
            if (!_townCockpitWas[local]) { camera.Yaw = yaw; camera.Pitch = -0.12f; }
            else camera.Yaw += MathF.IEEERemainder(yaw - _townVehicleYaw[local], MathF.Tau);
            // Aircraft roll is passed on at 30 percent. Boat heel is passed on at 20 percent
            // unless ReducedMotion is set. Other vehicles have no roll.
            if (World.TryGetDrivenRealTownAircraftAttitude(local, out _, out float roll))
                camera.Roll = roll * 0.3f;
            else
                camera.Roll = !ReducedMotion && World.TryGetRealTownBoatHeel(local, out float heel) ? heel * 0.2f : 0f;
            // Eye sits at the seat's head point plus the boat head offset along the vehicle's
            // right vector.
            camera.Eye = head + TownBoatHeadOffset(local, right);
        }
        else
        {
            camera.Roll = 0f;
            // Aircraft get a chase eye when there is room; otherwise this falls back to cockpit,
            // and setting town makes the next call continue in the cockpit branch.
            if (World.TryGetDrivenRealTownAircraftBounds(local, out BrickAircraftBounds aircraft))
            {
                if (TryAircraftChaseCameraEye(ref camera, pos, yaw, aircraft, out Vector3 eye))
                    camera.Eye = eye;
                else
                {
                    if (local == 1)
                        CockpitView = true;
                    else
                        _townCockpit[local - 1] = true;
                    town = true;
                    camera.Eye = head;
                    LastCraft = "🎥 Cockpit: hier is te weinig ruimte om het hele toestel van buiten te bekijken.";
                }
            }
            else
            {
                // Road vehicles keep the camera's current forward direction, so the player can
                // orbit, and pull back from a point 0.6 above pos raised by groundY. The distance
                // is at least 6: groundY 2 gives 6, groundY 4 gives 8.8.
                Vector3 forward = camera.Forward;
                Vector3 target = pos + Vector3.UnitY * (groundY + 0.6f);
                float distance = MathF.Max(6f, groundY * 2.2f);
                camera.Eye = target - forward * distance + Vector3.UnitY * 0.8f;
            }
        }

        // Saved for the next call's snap-or-delta choice and yaw difference.
        _townCockpitWas[local] = town;
        _townVehicleYaw[local] = yaw;
    }

    // Plons uit een hoogte: onthoud per speler de hoogste plek die je land verliet, en meet het verschil bij het plons.
    private void UpdateTownSplashes()
    {
        // Inactive players are skipped, so their peak and swim flags stay frozen until they
        // return.
        for (int local = 1; local <= 4; local++)
        {
            if (!IsLocalPlayerActive(local))
                continue;
            var player = LocalPlayer(local);
            Vector3 pos = player.Position;
            // Fires only on the step from not swimming to swimming, and only inside the town plan
            // area (floored X and Z).
            if (player.Swimming && !_splashSwimming[local] && BrickRealTownPlan.ContainsWorld((int)MathF.Floor(pos.X), (int)MathF.Floor(pos.Z)))
            {
                // Drop is the highest Y since the player last stood, swam or flew, minus the
                // current Y.
                float drop = _splashPeak[local] - pos.Y;
                // Drops of 1.2 or less make no splash; an open overlay hides particles, but the
                // tracking below still runs.
                if (drop > 1.2f && !AnyOverlayOpen)
                {
                    // The burst starts at fixed height 35, not at the player's Y.
                    Vector3 at = new(pos.X, 35f, pos.Z);
                    // 12 particles plus 3 per unit of drop, capped at 48: a drop of 5 gives 27,
                    // and drops of 12 or more give 48.
                    int count = Math.Min(48, 12 + (int)(drop * 3));
                    for (int i = 0; i < count; i++)
                    {
                        // Evenly spaced ring with a small random twist; higher drops throw wider
                        // and higher.
                        float angle = i * MathF.Tau / count + FxRand() * 0.3f;
                        float spread = 1.5f + FxRand() * (1f + drop * 0.15f);
                        SpawnFx(at + new Vector3(MathF.Sin(angle) * 0.4f, 0.1f, MathF.Cos(angle) * 0.4f),
                            new Vector3(MathF.Sin(angle) * spread, 2.5f + FxRand() * (2f + drop * 0.25f), MathF.Cos(angle) * spread),
                            0.8f + FxRand() * 0.5f, 0.12f + FxRand() * 0.1f, FxRand() < 0.6f ? Tile.Water : Tile.WoolWhite, 0f, false);
                    }

                    // Only player 1 gets the message and melody, and only for drops above 6.
                    if (drop > 6f && local == 1)
                    {
                        LastCraft = $"🌊 PLONS! Een sprong van {drop:0} meter!";
                        PlayMelody([392.00f, 523.25f, 659.25f]);
                    }
                }
            }
            // The peak resets while swimming, standing or flying and otherwise only rises, so a
            // jump off a tower counts from the top of the jump.
            _splashPeak[local] = player.Swimming || player.OnGround || player.Flying ? pos.Y : MathF.Max(_splashPeak[local], pos.Y);
            _splashSwimming[local] = player.Swimming;
        }
    }

    /// <summary>
    /// The announcement shows whenever World's update returns 0 or more and a fire exists; the
    /// brigade is updated even with no fires or an open overlay.
    /// </summary>
    private void UpdateRealTownFires(float dt, ReadOnlySpan<Vector3> people)
    {
        if (World.UpdateRealTownFires(dt, people) >= 0 && World.RealTownFires.Count > 0)
        {
            LastCraft = "🔥 Brand in " + World.RealTownFires[0].Name + "! Pak de brandweerauto bij de kazerne of de brandweerboot en spuit met Spatie.";
            PlayMelody([880.00f, 660.00f, 880.00f, 660.00f]);
        }
        UpdateTownFireBrigade(dt, people);
        if (World.RealTownFires.Count == 0 || AnyOverlayOpen) return;
        Vector3 eye = CityFxEye;
        // Two countdowns throttle emission: flames every 0.04 s, or 0.12 s with ReducedMotion;
        // smoke every 0.14 s, or 0.4 s.
        _townFireFlames -= dt;
        _townFireSmoke -= dt;
        bool flames = _townFireFlames <= 0, smoke = _townFireSmoke <= 0;
        if (flames) _townFireFlames = ReducedMotion ? 0.12f : 0.04f;
        if (smoke) _townFireSmoke = ReducedMotion ? 0.4f : 0.14f;
        var fires = World.RealTownFires;
        for (int i = 0; i < fires.Count; i++)
        {
            var fire = fires[i];
            // Fires farther than 220 units from the effects eye (220² = 48400) are skipped.
            if (Vector3.DistanceSquared(fire.Position, eye) > 48400f) continue;
            // Spread radius grows with heat: heat 0 gives 0.6, heat 1 gives 2.0.
            float r = 0.6f + 1.4f * fire.Heat;
            if (flames)
            {
                // Heat 0.5 gives 2 + 2 = 4 flame particles per tick.
                int count = 2 + (int)(fire.Heat * 4);
                for (int p = 0; p < count; p++)
                {
                    float fx = (FxRand() - 0.5f) * r * 2f, fz = (FxRand() - 0.5f) * r * 2f;
                    // col is 1 at the fire's centre and 0 at or beyond the radius, so central
                    // flames rise faster.
                    float col = 1f - MathF.Min(1f, (fx * fx + fz * fz) / (r * r));
                    // About 45 percent orange, 35 percent cobble and 20 percent planks tiles.
                    float color = FxRand();
                    SpawnFx(fire.Position + new Vector3(fx, FxRand() * 0.3f, fz),
                        new Vector3((FxRand() - 0.5f) * 0.5f, 1.2f + (1f + col) * FxRand() * 1.8f * fire.Heat, (FxRand() - 0.5f) * 0.5f),
                        0.5f + FxRand() * 0.6f, (0.26f + FxRand() * 0.3f) * (0.6f + fire.Heat),
                        color < 0.45f ? Tile.WoolOrange : color < 0.8f ? Tile.Cobble : Tile.Planks,
                        11.7f, false);
                }
            }
            if (smoke)
            {
                // One smoke puff, two once heat reaches about 0.67.
                int count = 1 + (int)(fire.Heat * 1.5f);
                for (int p = 0; p < count; p++)
                {
                    // Smoke starts 1 to 1.8 above the fire and drifts toward +X and +Z.
                    Vector3 at = fire.Position + new Vector3((FxRand() - 0.5f) * r, 1f + FxRand() * 0.8f, (FxRand() - 0.5f) * r);
                    float color = FxRand();
                    SpawnFx(at, new Vector3(0.7f + (FxRand() - 0.5f) * 0.5f, 1.3f + FxRand(), 0.3f + (FxRand() - 0.5f) * 0.5f),
                        6f + FxRand() * 3f, (0.8f + FxRand() * 0.9f) * (0.5f + fire.Heat),
                        color < 0.35f ? Tile.SnowTop : color < 0.8f ? Tile.Stone : Tile.Cloud,
                        11.2f, false);
                }
            }
        }
    }

    /// <summary>
    /// Returns false only when this player's vehicle has no cannon; true even when not spraying.
    /// </summary>
    private bool SprayTownFireCannon(int local, bool spraying, float dt)
    {
        if (!World.TryRealTownFireCannon(local, out Vector3 nozzle, out Vector3 dir)) return false;
        if (!spraying) return true;
        bool hit = World.SprayRealTownFire(nozzle, dt, out World.RealTownFire fire, out bool extinguished);
        // The hit fire's position is passed along so steam rises from it.
        Vector3? target = hit ? fire.Position : null;
        // Aims 0.6 above a hit fire; a miss aims 12 units ahead along the nozzle direction and 1.5
        // lower.
        SprayTownFireWater(ref _townFireWater, nozzle, hit ? fire.Position + new Vector3(0, 0.6f, 0) : nozzle + dir * 12f + new Vector3(0, -1.5f, 0), target, dt);
        if (extinguished)
        {
            // The count comes from World's running total, with singular or plural wording.
            string feesL = "🚒 Brand geblust in " + fire.Name + "! Jij bent de held van Steentjesstad! ⭐ (";
            LastCraft = feesL + World.RealTownFiresPutOut + (World.RealTownFiresPutOut == 1 ? " brand" : " branden") + " geblust)";
            CheerTownFireOut(fire.Position);
        }
        return true;
    }

    /// <summary>
    /// clock is the caller's own countdown, so the player cannon and the brigade throttle
    /// separately. speed works as a flight time clamped to 0.25–1.6: a target 15 away horizontally
    /// gives speed 1, horizontal velocity 18.75, upward velocity height difference + 5.5, lifetime
    /// 1.3. The floor of 1 on distance avoids dividing by zero for a target straight above.
    /// </summary>
    private void SprayTownFireWater(ref float clock, Vector3 nozzle, Vector3 target, Vector3? fire, float dt)
    {
        clock -= dt;
        if (clock > 0 || AnyOverlayOpen) return;
        clock = ReducedMotion ? 0.08f : 0.025f;
        Vector3 horizontal = new(target.X - nozzle.X, 0, target.Z - nozzle.Z);
        float distance = MathF.Max(1f, horizontal.Length());
        float speed = Math.Clamp(distance / 15f, 0.25f, 1.6f);
        Vector3 velocity = horizontal / distance * (distance / speed * 1.25f) + new Vector3(0, (target.Y - nozzle.Y) / speed + 5.5f * speed, 0);
        // Two droplets per tick, jittered in spawn point and velocity.
        for (int i = 0; i < 2; i++)
            SpawnFx(nozzle + new Vector3((FxRand() - 0.5f) * 0.2f, (FxRand() - 0.5f) * 0.2f, (FxRand() - 0.5f) * 0.2f),
                velocity + new Vector3((FxRand() - 0.5f) * 0.8f, (FxRand() - 0.5f) * 0.6f, (FxRand() - 0.5f) * 0.8f),
                speed + 0.3f, 0.12f + FxRand() * 0.08f, FxRand() < 0.7f ? Tile.Water : Tile.WoolWhite, 0, false);
        // Half the ticks add a steam puff at the fire, when one is given.
        if (fire is { } f && FxRand() < 0.5f)
            SpawnFx(f + new Vector3((FxRand() - 0.5f) * 2f, 0.5f, (FxRand() - 0.5f) * 2f),
                new Vector3(0, 1.2f + FxRand(), 0), 2.2f, 0.8f + FxRand() * 0.6f, Tile.Cloud, 11.4f, false);
    }

    /// <summary>
    /// 60 confetti particles cycle through ConfettiTiles in order.
    /// </summary>
    private void CheerTownFireOut(Vector3 at)
    {
        PlayMelody([523.25f, 659.25f, 783.99f, 1046.50f]);
        for (int i = 0; i < 60; i++)
            SpawnFx(at + new Vector3(0, 1f, 0),
                new Vector3((FxRand() - 0.5f) * 6f, 3f + FxRand() * 5f, (FxRand() - 0.5f) * 6f),
                2.5f + FxRand(), 0.14f + FxRand() * 0.08f, ConfettiTiles[i % ConfettiTiles.Length], 7f, false);
    }

    /// <summary>
    /// Stage 1 is announced only while a fire exists; stage 2 uses the fire that World reports as
    /// finished.
    /// </summary>
    private void UpdateTownFireBrigade(float dt, ReadOnlySpan<Vector3> people)
    {
        int stage = World.UpdateRealTownFireBrigade(dt, people, out World.RealTownFire doneFire);
        if (stage == 1 && World.RealTownFires.Count > 0)
        {
            LastCraft = "🚒 Tatuu tatuu! De brandweer rukt uit naar " + World.RealTownFires[0].Name + "!";
            PlayMelody([659.25f, 523.25f, 659.25f, 523.25f, 659.25f, 523.25f]);
        }
        else if (stage == 2)
        {
            LastCraft = "🚒 De brandweer heeft de brand in " + doneFire.Name + " geblust! 🚒";
            CheerTownFireOut(doneFire.Position);
        }
        // Overlays stop the visuals only; World's brigade state has already advanced.
        if (AnyOverlayOpen) return;
        // Steam is placed 0.6 below the brigade's spray target.
        if (World.TryRealTownBrigadeSpray(out Vector3 brigadeNozzle, out Vector3 brigadeTarget))
            SprayTownFireWater(ref _brigadeWater, brigadeNozzle, brigadeTarget,
                brigadeTarget - new Vector3(0, 0.6f, 0), dt);
        int brigadeStage = World.RealTownBrigadeStage;
        // Flashing lights show only in brigade stages 1 and 2 within 160 units of the effects eye.
        if (brigadeStage is 1 or 2 && World.TryGetRealTownBrigade(out _, out _, out Vector3 pos, out float yaw, out float height) &&
            Vector3.DistanceSquared(pos, CityFxEye) < 160f * 160f)
        {
            _brigadeLights -= dt;
            if (_brigadeLights > 0f) return;
            _brigadeLights = ReducedMotion ? 0.5f : 0.22f;
            // Heading from yaw as (sin, cos); side is its horizontal perpendicular.
            Vector3 ahead = new(MathF.Sin(yaw), 0, MathF.Cos(yaw));
            Vector3 side = new(ahead.Z, 0, -ahead.X);
            // Each tick flips sides, so red on the left alternates with white on the right.
            _brigadeFlash = !_brigadeFlash;
            bool left = _brigadeFlash;
            SpawnFx(pos + Vector3.UnitY * (height + 0.25f) + ahead * 0.5f + side * (left ? -0.45f : 0.45f),
                Vector3.Zero, 0.16f, 0.32f, left ? Tile.WoolRed : Tile.WoolWhite, 11f, false);
        }
    }

    /// <summary>
    /// Returns null for jobs not listed, letting the caller's own switch supply the lines.
    /// </summary>
    private static string[] FriendsExtraLines(string job) => job switch
    {
        "vriend-boodschappen" =>
        [
            "Ik doe boodschappen in de supermarkt aan de Zonnelaan. Appels, melk en... chocola!",
            "Na de supermarkt ga ik naar de bakkerij. Daar staat een reuzecupcake op het dak!",
            "In het winkelcentrum kun je kleren passen en schoenen kopen. Ga je mee?",
        ],
        "vriend-zonnelaan" =>
        [
            "Welkom op de Zonnelaan! Hier staan het ziekenhuis, het Grand Hotel en het winkelcentrum.",
            "Wist je dat het Grand Hotel een zwembad op het dak heeft? Daar wil ik ooit logeren!",
            "Op het Zonneplein staat een fontein met een hartje. Zullen we daarheen lopen?",
            "Via het Vriendenpad loop je zo naar het bos, en de andere kant op naar Hartenlaan.",
        ],
        "vriend-sport" =>
        [
            "Ik ren naar het sportcentrum! Daar is een klimwand met allemaal gekleurde stenen.",
            "Hup, hup, hup! Sporten is gezond. Ren je een stukje mee?",
            "In het sportcentrum kun je ook basketballen. Ik scoor altijd!",
        ],
        "vriend-ijssalon" =>
        [
            "Mmm, een ijsje van de ijssalon! Je ziet hem meteen: er staat een groot ijsje op het dak.",
            "Ik nam aardbei en vanille. Welke smaak vind jij het lekkerst?",
            "Snel opeten, voordat het smelt! Hap!",
        ],
        "vriend-opvang" =>
        [
            "Ik haal dit hondje op bij de dierenopvang. Daar spelen alle dieren samen in de speelweide.",
            "In de dierenopvang passen ze op dieren als hun baasjes aan het werk zijn. Lief, hè?",
            "Wil je hem aaien? Hij heet Pluisje en hij houdt van knuffels.",
        ],
        "vriend-verpleegster" =>
        [
            "Ik ben verpleegster in het ziekenhuis van Heartlake. Wij zorgen goed voor iedereen die ziek is.",
            "Op het dak van het ziekenhuis is een plek waar de helikopter kan landen. Zie je de grote H?",
            "Met de ambulance halen we mensen snel op. Wil je binnen even kijken?",
        ],
        "vriend-hotel" =>
        [
            "Welkom bij het Grand Hotel! Zal ik uw koffer dragen?",
            "Bovenop het hotel is een zwembad, met uitzicht over heel Heartlake!",
            "In de lobby staat een piano. Soms speelt Andrea er 's avonds op.",
        ],
        "vriend-schilderen" =>
        [
            "Ik schilder een regenboog voor in het kunstcafé van Emma. Mooi, hè?",
            "In het kunstcafé hangen allemaal schilderijen. En ze hebben heerlijke taart!",
            "Rood, oranje, geel, groen, blauw, paars... klaar!",
        ],
        "vriend-dierenverzorger" =>
        [
            "Ik pas op de dieren in de dierenopvang. Kijk, ze spelen in de speelweide!",
            "Elke ochtend gaan de honden eerst wandelen en daarna krijgen ze een koekje.",
            "Binnen hebben ze allemaal een eigen mandje om in te slapen.",
        ],
        _ => null,
    };

    /// <summary>
    /// Owners not listed get a generic phrase in place of a dog's name.
    /// </summary>
    private static string FriendsDog(string owner) => owner switch
    {
        "Mia" => "Bobbie",
        "Liann" => "Pip",
        "Nova" => "Snoetje",
        "Ivy" => "Rakker",
        "meneer Joost" => "Worstje",
        "oma Ans" => "Fifi",
        _ => "mijn hondje",
    };

    /// <summary>
    /// Returns null for jobs without the "vriend-" prefix. On every third line (line % 3 == 1) the
    /// remark may be about fire, rain, snow, morning or evening, in that order; at midday it falls
    /// through to the job lines. Singers are exempt.
    /// </summary>
    private string? FriendsLifeLine(TownLifeActor actor, int line, int local)
    {
        if (!actor.Job.StartsWith("vriend-", StringComparison.Ordinal)) return null;
        string dog = FriendsDog(actor.Name);
        if (line % 3 == 1 && actor.Job != "vriend-zingen")
        {
            if (World.RealTownFires.Count > 0) return "Er is brand in " + World.RealTownFires[0].Name + "! Snel, de brandweer moet komen!";
            if (Weather.State == ValteTor.Core.Weather.Kind.Rain) return "Oei, regen! Snel naar binnen, in het Eenhoorncafé is het lekker warm.";
            if (Weather.State == ValteTor.Core.Weather.Kind.Snow) return "Sneeuw! Zullen we straks een sneeuwpop maken in het park?";
            // Fractional part of Time.Day: below 0.33 counts as morning, above 0.72 as evening.
            float day = Time.Day - MathF.Floor(Time.Day);
            if (day < 0.33f) return "Goedemorgen! In het Eenhoorncafé zijn de cupcakes nu nog warm.";
            if (day > 0.72f) return "Het wordt al donker. Kijk, de lantaarns op de Hartenlaan gaan aan!";
        }
        // The extra table is tried first, then the inline switch; unknown "vriend-" jobs get a
        // single greeting.
        string[] lines = FriendsExtraLines(actor.Job) ?? (actor.Job switch
        {
            "vriend-hond" =>
            [
                $"Ik laat {dog} uit! Hij snuffelt aan elke lantaarnpaal.",
                $"Wil je {dog} aaien? Hij is heel lief, hoor!",
                $"We lopen naar het park. Daar mag {dog} lekker rennen.",
                $"Kijk, {dog} kwispelt naar je! Hij vindt je aardig.",
                $"Na het wandelen gaan we naar de dierenkliniek. Gewoon even kijken of alles goed is.",
            ],
            "vriend-winkelen" =>
            [
                "Ik ga winkelen! Eerst naar de kapper en dan donuts halen.",
                "Kijk wat ik gekocht heb: een nieuwe tas! Mooi, hè?",
                "In Heartlake City zijn de leukste winkels van de wereld.",
                "Bij de bakkerij hebben ze donuts met roze glazuur. Mmm!",
                "Ik zoek een cadeautje voor mijn vriendin. Weet jij iets leuks?",
            ],
            "vriend-boek" =>
            [
                "Ik lees een boek over uitvindingen. Straks ga ik zelf iets bouwen!",
                "Ik ga naar de boomhut in het bos. Daar lees ik het allerliefst.",
                "Wist je dat je in Heartlake City een eenhoorncafé hebt? Met een eenhoorn op het dak!",
            ],
            "vriend-fiets" =>
            [
                "Ring ring! Ik fiets een rondje over de Hartenlaan!",
                "Fietsen is het allerleukste. Fiets je mee?",
                "Ik fiets naar het waterpark. Daar zijn glijbanen!",
                "Wind in je haren... heerlijk!",
            ],
            "vriend-bal" =>
            [
                "Zullen we voetballen in het park? Ik heb een bal!",
                "Gooooal! Ik oefen voor de grote wedstrijd.",
                "Vang! Haha, net mis.",
            ],
            "vriend-ijsje" =>
            [
                "Mmm, een aardbeienijsje! Gehaald bij het waterpark.",
                "Wil je ook een ijsje? Bij het waterpark staat een ijskraam.",
                "Snel opeten, voordat het smelt! Hap!",
            ],
            "vriend-muziek" =>
            [
                "Ik loop naar het podium in het park. Andrea zingt zo!",
                "Ik speel gitaar. Misschien beginnen we een band!",
                "Heb je Andrea al horen zingen? Praat maar met haar op het podium.",
            ],
            "vriend-bloemen" =>
            [
                "Ik breng bloemen naar de dierenkliniek. Voor de puppy's!",
                "Ruik eens, wat lekker! Ze komen uit onze tuin.",
                "Roze bloemen zijn mijn lievelingsbloemen.",
            ],
            "vriend-stad" =>
            [
                "Ik loop naar de grote stad, naar de brandweer kijken!",
                "Weet je hoe je bij het Eenhoorncafé komt? Gewoon de Vriendenweg op!",
                "Achter het café staat een boomhut. Klim je mee?",
            ],
            "vriend-ballon" =>
            [
                "Kijk, mijn ballon! Ik kreeg hem van het ballonnenmeisje op het plein.",
                "Wil jij ook een ballon? Het ballonnenmeisje staat bij de fontein!",
            ],
            "vriend-skate" =>
            [
                "Kijk, ik doe een trucje op mijn skateboard! Woesh!",
                "Skaten is net vliegen, maar dan op wieltjes.",
                "Opzij, opzij, hier kom ik!",
            ],
            "vriend-tikkertje" =>
            [
                "Tikkertje! Jij bent 'm!",
                "Je krijgt me toch niet! Haha!",
                "We rennen rondjes om de fontein. Doe je mee?",
                "Tik! Nu ben jij 'm!",
            ],
            "vriend-pony" =>
            [
                "Ik rij op mijn pony! Hij heet Sterretje.",
                "Stap, stap, stap... en nu draven! Hop hop!",
                "In de manege staan nog meer paarden. Daar mag jij op rijden: druk X bij een paard!",
            ],
            "vriend-cafe" =>
            [
                "Ik drink warme chocomelk in het Eenhoorncafé. Met slagroom!",
                "De cupcakes hier hebben regenboogstrooisel. Proef maar!",
                "Heb je de eenhoorn op het dak gezien? Hij heeft een gouden hoorn!",
                "Kom je bij ons zitten? Er is nog een stoel vrij.",
                "Binnen in het café kun je ook iets lekkers halen.",
            ],
            "vriend-zingen" => FriendsConcert(),
            "vriend-dansen" =>
            [
                "Andrea zingt zo mooi! Wij dansen mee!",
                "Dansen is het allerleukste! Kom je ook?",
                "Vraag Andrea maar om een liedje, dan dansen we allemaal!",
            ],
            "vriend-wandelen" =>
            [
                "Ik wandel door het bos. Hoor je de vogeltjes fluiten?",
                "Bij de wegwijzer kun je kiezen: naar de camping of naar het boshuis.",
                "Het boshuis heeft zonnepanelen op het dak. Zo maken ze hun eigen stroom van de zon!",
                "Heb je de vriendschapsboomhut al gezien? Er hangt een touwbrug tussen de bomen!",
            ],
            "vriend-kamperen" =>
            [
                "We kamperen bij de vijver! Vanavond roosteren we marshmallows boven het kampvuur.",
                "Mia's camper staat hier. Je mag er zelf in rijden: druk X bij de camper!",
                "Op de vijver vaart een klein zeilbootje. Zie je het roze zeil?",
                "In de tent is het lekker knus. We hebben zaklampen en een spelletje mee.",
            ],
            "vriend-dierenarts" =>
            [
                "Ik ben dierenarts. Deze puppy had een pijnlijk pootje, maar hij wordt weer helemaal beter!",
                "In de dierenkliniek zorgen we voor alle dieren van Heartlake City.",
                "Heb jij ook een huisdier? Een hond, een poes of een konijn?",
            ],
            _ => ["Hoi! Welkom in Heartlake City!"],
        });
        string s = lines[(line + actor.Name.Length) % lines.Length];
        // Every fourth line (line % 4 == 3), names in FriendsGirls get an introduction in front.
        if (line % 4 == 3 && Array.IndexOf(FriendsGirls, actor.Name) >= 0)
            s = $"Ik ben {actor.Name}! Wij zijn de vijf beste vriendinnen van Heartlake. " + s;
        return s;
    }
}
