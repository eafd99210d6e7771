/*
 * Turns the shared-activity and rocket state into per-player targets, HUD text and flight
 * readouts, and runs the story missions' interact, aim, water-flow and photo checks. Rocket travel
 * keeps one navigation marker per destination in a dictionary that EnsureRocketNavigationTarget
 * fills on demand; HandleRocketTravelInput calls it on every call, and CaptureRocketNavigation and
 * RocketTravelHint read the marker back. Saving writes space lines through WriteSpaceTravelLines,
 * loading reads them back key by key through ReadSpaceTravelLine, and FinishSpaceTravelLoad then
 * lands any rocket left in space or with a pilot. Story missions keep their progress in the
 * StoryMissionState passed in: Stage, a three-bit Mask of finished items, Held, Fluid and
 * Progress.
 */
using System.Globalization;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Where the machine wants one local player searching. Shared rounds without an objective return
    /// null, while every device keeps its own maze path instead of revealing another player's route.
    /// </summary>
    public Vector3? SharedActivityTargetForLocal(int local)
    {
        // Treasure rounds deliberately have no marker; players get only the warm/cold band from
        // SharedActivityProgressForLocal.
        if (!SharedActivityActive || SharedActivityKind == NetMiniGameKind.Treasure)
            return null;
        // Simon uses one fixed area, so it needs no position list.
        if (SharedActivityKind == NetMiniGameKind.Simon)
            return SimonAreaTarget;
        var positions = SharedActivityPositions();
        // Hop points at only the next tile: Progress indexes the ordered positions, and once it
        // reaches Count the round has no target.
        if (SharedActivityKind == NetMiniGameKind.Hop)
            return SharedActivityProgress < positions.Count ? positions[SharedActivityProgress] : null;
        // The player index is clamped into 1..LocalPlayers, with at least 1, so an out-of-range
        // local still reads a real player; with two locals, local 3 becomes 2.
        var origin = PlayerByIndex(Math.Clamp(local, 1, Math.Max(1, LocalPlayers))).Position;
        // For other kinds each player is sent to the position nearest to them by squared distance,
        // so two players usually head to different objects.
        return positions.Count == 0
            ? null
            : positions.OrderBy(point => Vector3.DistanceSquared(point, origin)).First();
    }

    /// <summary>Team-specific, easy-retro wording. Clear-level text remains truthful without an opponent.</summary>
    public string SharedActivityInstructionForLocal(int local)
    {
        // Waiting for a partner overrides every per-kind instruction.
        if (SharedActivityWaitingForPartner)
            return "Je maatje ontbreekt · deze gezamenlijke ronde wacht even";
        return SharedActivityKind switch
        {
            NetMiniGameKind.Sprint => "Zoek samen alle sterren · aanraken telt voor het team · +5 bonus",
            NetMiniGameKind.Leaf => $"Vang samen {(SharedActivityTotal + 1) / 2} blaadjes vóór ze landen · loop eronder",
            NetMiniGameKind.Balloon => $"Pop samen {(SharedActivityTotal + 1) / 2} ballonnen · loop erheen en spring",
            NetMiniGameKind.Hop => "Volg samen de volgende tegel · elke teamgenoot kan de volgende stap zetten",
            NetMiniGameKind.Firefly => "Verdeel de lichtjes · iedereen helpt dezelfde teller",
            NetMiniGameKind.Treasure => "Zoek ieder een kant op · jouw warm/koud-hint helpt · geen antwoordpijl",
            NetMiniGameKind.Simon => SimonInInput
                ? "Speel om de beurt · stap de noten na · stap eerst van de steen af"
                : "Kijk en luister samen · onthoud de oplichtende stenen · wacht op 'Nu jullie'",
            _ => ""
        };
    }

    /// <summary>HUD-friendly shared progress; the treasure direction is already filtered for the local team member.</summary>
    public string SharedActivityProgressForLocal(int local)
    {
        if (!SharedActivityActive)
            return "";
        if (SharedActivityKind == NetMiniGameKind.Treasure)
        {
            // The same clamp as in SharedActivityTargetForLocal picks both the mini-game id and
            // the player whose distance sets the warm/cold band.
            var id = MiniGameLocalId(Math.Clamp(local, 1, Math.Max(1, LocalPlayers)));
            var distance = Vector3.Distance(PlayerByIndex(Math.Clamp(local, 1, Math.Max(1, LocalPlayers))).Position, TreasureHuntPos);
            // Falls back to a neutral phrase when this player has no stored direction yet.
            return "Samen schatzoeken · jij: " + SharedTreasureBand(distance) + " · "
                + _sharedTreasureDirections.GetValueOrDefault(id, "Zoek rustig rond");
        }
        if (SharedActivityKind == NetMiniGameKind.Simon)
        {
            var mode = SimonInInput
                ? $"Nu jullie · {SharedActivityProgress}/{SharedActivityTotal}"
                : "Kijk en luister";
            // Ceiling shows 4.2 s left as "5s", so the display only reads 0 when the timer has
            // actually run out.
            return $"Samen Doe-me-na · {mode} · {Math.Ceiling(SharedActivityTimer):0}s";
        }
        // A timer at or below zero is shown as no time limit rather than as 0s.
        var timeLimit = SharedActivityTimer <= 0f ? " · geen tijdslimiet" : $" · {Math.Ceiling(SharedActivityTimer):0}s";
        return $"Samen · {SharedActivityProgress}/{SharedActivityTotal}" + timeLimit;
    }

    /// <summary>True only while the living rocket is at or above the 420 m space height.</summary>
    public bool RocketInSpace => RocketAlive && RocketPos.Y >= RocketSpaceHeight;
    /// <summary>
    /// _rocketTransferRemaining counts down from at most 8; any positive value means a transfer is
    /// running.
    /// </summary>
    public bool RocketTravelInProgress => _rocketTransferRemaining > 0f;
    /// <summary>
    /// Progress is 1 minus remaining/8: with 2 left the journey shows 0.75, which RocketTravelHint
    /// prints as 75%.
    /// </summary>
    public float RocketJourneyFraction => RocketTravelInProgress
        ? Math.Clamp(1f - _rocketTransferRemaining / 8f, 0f, 1f)
        : 0f;
    public string RocketTripLabel => RocketTravelInProgress
        ? "Op weg naar " + SpaceWorlds.Name(RocketSelectedDestination)
        : "Bestemming: " + SpaceWorlds.Name(RocketSelectedDestination);

    /// <summary>
    /// A network pilot being updated overrides the local index; otherwise locals 2 to 4 map to
    /// their players and every other value to Player.
    /// </summary>
    private Player SpacePlayer(int local) => _updatingNetworkPilot?.Player ?? local switch
    {
        2 => Player2,
        3 => Player3,
        4 => Player4,
        _ => Player
    };

    public SpaceBody CurrentSpaceBodyForLocal(int local)
    {
        // In planetary mode the body is the nearest one to that actor, but only for locals 1 to 4;
        // other values fall through to the flat-world lookup.
        if (Planetary is not null && local is >= 1 and <= 4)
            return Planetary.Universe.NearestBody(Planetary.Actor(local).Position).Id;
        var player = SpacePlayer(local);
        // Without a world the answer defaults to Earth.
        return World?.SpaceBodyAt(player.Position.X, player.Position.Z) ?? SpaceBody.Earth;
    }

    /// <summary>
    /// Puts every piece of rocket travel state back to its starting value: destination Moon, origin
    /// Earth, no transfer, no saved pilot, no return point and no markers. Clearing the markers
    /// makes EnsureRocketNavigationTarget work them out again from scratch.
    /// </summary>
    internal void ResetRocketSpaceTravel()
    {
        World.TryRestoreSpaceRegions("v1|");
        RocketSelectedDestination = SpaceBody.Moon;
        _rocketTransferRemaining = 0f;
        _rocketTransferArrival = Vector3.Zero;
        _rocketEarthReturn = null;
        _rocketTransferFrom = SpaceBody.Earth;
        _savedRocketPilot = 0;
        _rocketNavigationSites.Clear();
        ResetRocketFlightAttitude();
    }

    private void HandleRocketTravelInput(FrameInput input, int local)
    {
        // Keys 1/2/3 select enum values 0/1/2, and the selection is locked while a transfer is
        // running.
        if (!RocketTravelInProgress && input.RocketDestinationSelect is >= 1 and <= 3)
            RocketSelectedDestination = (SpaceBody)(input.RocketDestinationSelect - 1);
        // Confirming starts no automatic trip; it only shows the manual flying instructions.
        if (input.RocketTravelConfirm)
            LastCraft = "Vlieg zelf naar je doelpijl: W/R gas, A/D sturen, Spatie/Ctrl draaien. S/F remt.";
        // Runs on every call, so a newly chosen destination gets its marker straight away.
        EnsureRocketNavigationTarget();
    }

    /// <summary>
    /// Steering with nose and throttle works in space and over another body; over Earth below
    /// the space height the rocket flies straight up and down.
    /// </summary>
    public bool RocketSpaceSteeringActive => RocketAlive &&
        (RocketInSpace || World != null && World.SpaceBodyAt(RocketPos.X, RocketPos.Z) != SpaceBody.Earth);

    /// <summary>
    /// A touchdown counts only with the nose within about six degrees of straight up.
    /// </summary>
    public bool RocketIsUprightForLanding => MathF.Abs(MathF.IEEERemainder(RocketPitch, MathF.Tau)) < 0.1f;

    /// <summary>
    /// Turns the nose back towards straight up at the steering rate, and returns exactly 0 once it
    /// gets there.
    /// </summary>
    private static float RocketLandingPitch(float pitch, float dt)
    {
        // IEEERemainder wraps the pitch into [-π, π], so a nose turned one full extra circle
        // counts as upright.
        float current = MathF.IEEERemainder(pitch, MathF.Tau);
        float step = 1.3f * dt;
        // The nose turns 1.3 rad/s and snaps to 0 when one step would overshoot: from pitch 0.5
        // with dt 0.1 the step is 0.13, giving 0.37; from 0.05 it returns 0.
        return MathF.Abs(current) <= step ? 0f : current - MathF.Sign(current) * step;
    }

    private void EmitRocketExhaust()
    {
        // Particles start 0.4 behind the rocket along the thrust axis and move against it, so the
        // plume follows the nose in any attitude.
        Vector3 axis = RocketThrustDirection;
        Vector3 nozzle = RocketPos - axis * 0.4f;
        // Three particles per call: the first yellow, the second orange and the third cloud, each
        // scattered sideways and given a speed of 4 to 7 away from the nozzle plus some sideways
        // drift.
        for (int i = 0; i < 3; i++)
            Spawn(nozzle + new Vector3((Rnd() - 0.5f) * 0.3f, 0f, (Rnd() - 0.5f) * 0.3f),
                -axis * (4f + Rnd() * 3f) + new Vector3((Rnd() - 0.5f) * 0.8f, 0f, (Rnd() - 0.5f) * 0.8f),
                0.5f + Rnd() * 0.3f, 0.14f + Rnd() * 0.08f, i == 0 ? Tile.WoolYellow : i == 1 ? Tile.WoolOrange : Tile.Cloud);
    }

    /// <summary>
    /// Gives the chosen destination a marker once: Earth's is where the trip started (or the
    /// spawn), another body's is the centre of its reserved region.
    /// </summary>
    private void EnsureRocketNavigationTarget()
    {
        var body = RocketSelectedDestination;
        // A marker is stored only once per body; later calls leave it alone, and nothing is stored
        // while the world is missing.
        if (World == null || _rocketNavigationSites.ContainsKey(body)) return;
        if (body == SpaceBody.Earth)
        {
            // Earth's marker is fixed when it is first needed: the recorded return point if there
            // is one, otherwise the spawn.
            _rocketNavigationSites[body] = _rocketEarthReturn ?? SpawnPos;
            return;
        }
        // If the body is no destination or no region can be reserved, nothing is stored, so the
        // next call tries again.
        if (!SpaceWorlds.IsDestination(body) || !World.TryReserveSpaceRegion(body, out Vector3 center)) return;
        _rocketNavigationSites[body] = center;
    }

    /// <summary>
    /// The flight readout towards the destination marker: distance and compass bearing over the
    /// ground, how far the nose is off course, height above the ground and the flight phase.
    /// </summary>
    public RocketNavigationState CaptureRocketNavigation()
    {
        const float Degrees = 180f / MathF.PI;
        // Height and the other vehicle readings come from vehicle slot 1; a rocket that does not
        // exist reads 0.
        float altitude = RocketAlive ? VehicleAltitudeAboveGround(1) : 0f;
        // Landed needs all of: under 0.002 m above ground, speed under 0.5 m/s (squared 0.25), and
        // no engine firing.
        bool landed = RocketAlive && altitude < .002f && RocketVelocity.LengthSquared() < .25f && !RocketFiring;
        // Without a marker, target keeps its default zero value and every angle below is reported
        // as 0.
        bool hasTarget = _rocketNavigationSites.TryGetValue(RocketSelectedDestination, out Vector3 target);
        Vector3 to = hasTarget ? target - RocketPos : Vector3.Zero;
        // Distance counts only the ground plane; the height difference is left out.
        float distance = new Vector2(to.X, to.Z).Length();
        // Bearing 0 points along +Z and 90 along +X: a target one unit away along -X gives
        // atan2(-1, 0) = -90°, and adding 360 gives 270.
        float bearing = hasTarget ? (MathF.Atan2(to.X, to.Z) * Degrees + 360f) % 360f : 0f;
        // The double modulo keeps negative yaw in [0, 360): a yaw of -30° becomes 330.
        float heading = (RocketYaw * Degrees % 360f + 360f) % 360f;
        // The remainder makes the error signed and at most 180° either way: bearing 10 and heading
        // 350 give -340, which wraps to +20.
        float headingError = hasTarget ? MathF.IEEERemainder(bearing - heading, 360f) : 0f;
        // Far from the marker the nose should lie level towards it; close by, straight up to land.
        float wantedPitch = hasTarget && distance > 80f ? MathF.PI / 2f : 0f;
        // The pitch error is in degrees, with the current pitch wrapped first so whole turns do
        // not add to it.
        float pitchError = (wantedPitch - MathF.IEEERemainder(RocketPitch, MathF.Tau)) * Degrees;
        // The angle between the line to the target and the thrust axis; clamping the dot product
        // keeps Acos from returning NaN when rounding pushes it past ±1.
        float alignment = hasTarget && to.LengthSquared() > 0.0001f
            ? MathF.Acos(Math.Clamp(Vector3.Dot(Vector3.Normalize(to), RocketThrustDirection), -1f, 1f)) * Degrees
            : 0f;
        // The phase is chosen in this order: landed, then still rising over Earth (no steering
        // yet), then under 80 m (landing), then cruising.
        string phase = landed ? "Geland · " + SpaceWorlds.Name(CurrentSpaceBodyForLocal(1))
            : !RocketSpaceSteeringActive ? "Opstijgen · gas geven tot 420 m"
            : altitude < 80f ? "Landen · rechtop en rustig omlaag"
            : "Ruimtevlucht · vlieg naar de marker";
        return new RocketNavigationState(hasTarget, target, distance, bearing, headingError, pitchError, alignment,
            altitude, RocketVelocity.Y, landed, phase);
    }

    public string RocketTravelHint(int local)
    {
        // Planetary mode has its own hint text, and the flat-world readout below is skipped.
        if (Planetary is not null)
            return PhysicalRocketHint(local);
        var location = CurrentSpaceBodyForLocal(local);
        var navigation = CaptureRocketNavigation();
        string resources = "Raket · " + SpaceWorlds.Name(location) + " · doel " + SpaceWorlds.Name(RocketSelectedDestination);
        // While a transfer runs, only the percentage is shown and the attitude readout is skipped.
        if (RocketTravelInProgress)
            return $"{resources} · {RocketJourneyFraction * 100f:0}%\nRuimtereis bezig · je bouwsels en vrienden blijven in hun wereld.";
        string attitude = $"{navigation.SurfaceAltitude:0} m boven grond · {RocketVelocity.Length():0} m/s · neus {RocketPitch * 180f / MathF.PI:0}°";
        // A latched throttle after landing adds a reminder to let go of W/R before a new take-off
        // works.
        if (navigation.Landed)
            return resources + " · geland\n[1/2/3] doelmarker · W/R opstijgen · [X] uitstappen · [C] camera" + (_rocketLandingThrottleLatched ? "\nLaat W/R los en druk opnieuw voor een nieuwe start." : "");
        if (RocketSpaceSteeringActive)
            return $"{resources} · {attitude}\nSpatie/Ctrl neus draaien · A/D sturen · W/R gas · S/F rem · C camera\n" + (navigation.SurfaceAltitude < 80f ? "Houd S/F: rechtop en rustig landen · X zodra je stilstaat op droge grond" : $"Vlieg zelf naar de marker · nog {navigation.Distance:0} m · draai om te remmen of dalen");
        // Still rising over Earth with the throttle latched: the player must release W/R before
        // launching again.
        if (_rocketLandingThrottleLatched)
            return $"{resources} · {attitude}\nLaat W/R los · X na veilige landing · C camera\nW/R opnieuw voor een nieuwe start";
        return $"{resources} · {attitude}\nW/R opstijgen · vanaf 420 m Spatie/Ctrl draaien en zelf naar de maan vliegen\n1/2/3 wisselt alleen de doelmarker · S/F rem · C camera";
    }

    /// <summary>
    /// Invariant culture is needed because a culture such as Dutch writes a decimal comma, which
    /// would break the comma split in TrySpacePoint.
    /// </summary>
    private static string SpacePoint(Vector3 p) => string.Join(',', p.X.ToString("0.000", CultureInfo.InvariantCulture), p.Y.ToString("0.000", CultureInfo.InvariantCulture), p.Z.ToString("0.000", CultureInfo.InvariantCulture));
    /// <summary>
    /// Parses "x,y,z" and accepts only finite values with x and z in [16, 16368) and y in [0,
    /// 1000]; p is left at default whenever it returns false.
    /// </summary>
    private static bool TrySpacePoint(string text, out Vector3 p)
    {
        p = default;
        var parts = text.Split(',');
        if (parts.Length != 3
            || !float.TryParse(parts[0], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            || !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
            || !float.TryParse(parts[2], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float z)
            || !float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z)
            || x < 16f || z < 16f
            || x >= 16368f || z >= 16368f
            || y is < 0f or > 1000f)
            return false;
        p = new(x, y, z);
        return true;
    }

    /// <summary>
    /// The format is version "1", destination, Earth return point or "-", transfer time, arrival
    /// point, origin, latch bit and attitude bit, separated by '|'. A zero arrival is written as
    /// the spawn, because (0,0,0) would fail the x ≥ 16 check in TrySpacePoint on loading.
    /// </summary>
    public string ExportRocketSpaceFlight() => string.Join('|',
        "1", (int)RocketSelectedDestination,
        _rocketEarthReturn is { } y ? SpacePoint(y) : "-",
        _rocketTransferRemaining.ToString("0.000", CultureInfo.InvariantCulture),
        SpacePoint(_rocketTransferArrival == Vector3.Zero ? SpawnPos : _rocketTransferArrival),
        (int)_rocketTransferFrom, _rocketLandingThrottleLatched ? 1 : 0,
        _rocketSpaceAttitude ? 1 : 0);
    public bool TryApplyRocketSpaceFlight(string text)
    {
        // Null and anything longer than 512 characters are rejected before splitting.
        if (text is null || text.Length > 512) return false;
        var f = text.Split('|');
        int latch = 0, attitude = 0;
        // Six to eight fields are accepted; when the latch and attitude fields are missing they
        // stay 0. Destination and origin must be 0 to 2, and the transfer must be finite and
        // between 0 and 8.
        if (f.Length is < 6 or > 8 || f[0] != "1"
            || !int.TryParse(f[1], out int destination) || destination is < 0 or > 2
            || !float.TryParse(f[3], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float transfer)
            || !float.IsFinite(transfer) || transfer is < 0f or > 8f
            || !TrySpacePoint(f[4], out Vector3 arrival)
            || !int.TryParse(f[5], out int origin) || origin is < 0 or > 2 || f.Length > 6 && (!int.TryParse(f[6], out latch) || latch is < 0 or > 1) || f.Length > 7 && (!int.TryParse(f[7], out attitude) || attitude is < 0 or > 1)) return false;
        // "-" means there is no Earth return point, while any other text must be a valid point or
        // the whole load fails.
        Vector3? earth = null;
        if (f[2] != "-")
        {
            if (!TrySpacePoint(f[2], out Vector3 saved)) return false;
            earth = saved;
        }
        // Every check has already passed at this point, so a rejected string never changes any
        // state.
        RocketSelectedDestination = (SpaceBody)destination;
        // A loaded flight never resumes in transit: the transfer time is cleared whatever field 3
        // held.
        _rocketTransferRemaining = 0f;
        _rocketTransferArrival = arrival;
        _rocketEarthReturn = earth;
        _rocketTransferFrom = (SpaceBody)origin;
        _rocketLandingThrottleLatched = latch == 1;
        _rocketSpaceAttitude = attitude == 1;
        return true;
    }

    internal void WriteSpaceTravelLines(List<string> lines)
    {
        lines.Add("spaceRegions=" + World.ExportSpaceRegions());
        lines.Add("rocketSpace=" + ExportRocketSpaceFlight());
        // Saves which local player, if any, is flying vehicle 1, so FinishSpaceTravelLoad can
        // place them after loading.
        lines.Add("spaceRocketPilot=" + VehicleLocalOwner(1));
        lines.Add("rocPitch=" + RocketPitch.ToString("0.000", CultureInfo.InvariantCulture));
    }
    internal bool ReadSpaceTravelLine(string key, string value)
    {
        switch (key)
        {
            // Bad region or rocket data aborts the load with an InvalidDataException, while a bad
            // pilot or pitch value is skipped and the key still counts as handled.
            case "spaceregions": if (!World.TryRestoreSpaceRegions(value)) throw new System.IO.InvalidDataException("Ongeldige planeetwerelden."); return true;
            case "rocketspace": if (!TryApplyRocketSpaceFlight(value)) throw new System.IO.InvalidDataException("Ongeldige ruimtereis."); return true;
            case "spacerocketpilot": if (int.TryParse(value, out int p) && p is >= 0 and <= 4) _savedRocketPilot = p; return true;
            // Atan2(sin, cos) wraps the pitch into (-π, π]: a saved 7 rad loads as about 0.717.
            case "rocpitch": if (float.TryParse(value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float pitch) && float.IsFinite(pitch)) RocketPitch = MathF.Atan2(MathF.Sin(pitch), MathF.Cos(pitch)); return true;
            default: return false;
        }
    }

    /// <summary>
    /// After all worlds are restored, puts a rocket that was saved in space or with a pilot down on a
    /// safe landing site, and places that pilot beside it instead of inside.
    /// </summary>
    internal void FinishSpaceTravelLoad()
    {
        // Only runs after ReadSpaceTravelLine has set _savedRocketPilot; it always clears transit,
        // even when it returns early.
        _rocketTransferRemaining = 0f;
        int pilot = _savedRocketPilot;
        // A missing rocket, or an unpiloted rocket below space height, is left where it was saved.
        if (!RocketAlive || (pilot == 0 && RocketPos.Y < RocketSpaceHeight)) return;
        RocketPitch = 0f;
        RocketVelocity = Vector3.Zero;
        RocketFiring = false;
        Vector3 row = RocketPos;
        // Looks for a landing site near the saved position; if none is found the rocket stays
        // there, stopped and pointing up.
        if (TryFindFlyingVehicleLandingSite(1, row, out Vector3 y, null))
        {
            RocketPos = y;
            if (pilot is >= 1 and <= 4)
            {
                // The pilot is placed beside the rocket, not in it, and the matching split-screen
                // camera is moved to their eye so the view does not jump.
                Player p = LocalPlayer(pilot); p.Position = SafeFlyingVehicleDismountSpot(1); p.Velocity = Vector3.Zero;
                p.Flying = p.OnGround = false; if (pilot == 1) Camera.Eye = p.Eye; else if (pilot == 2) Camera2.Eye = p.Eye;
                else if (pilot == 3) Camera3.Eye = p.Eye; else if (pilot == 4) Camera4.Eye = p.Eye;
            }
            LastCraft = "Veilig geladen op " + SpaceWorlds.Name(World.SpaceBodyAt(y.X, y.Z)) + ". Je raket staat naast je.";
        }
        // These resets run whether or not a landing site was found, so nobody is left seated in
        // the rocket after loading.
        InRocket = false; RocketSplitDriver = 0; _rocketPrevPos = RocketPos; _savedRocketPilot = 0; ResetRocketFlightAttitude();
    }

    /// <summary>
    /// Returns true when the interaction was used up by a mission step, even if nothing changed,
    /// and false when nothing applied. Stage 0 is shared; later stages depend on the mission id,
    /// with anchor 0 used for starting and finishing in every mission.
    /// </summary>
    private bool StoryInteract(StoryMissionState s)
    {
        // Missions whose Progress has reached their Target ignore interaction.
        if (s.Progress >= s.Definition.Target)
            return false;
        if (s.Stage == 0)
        {
            if (!StoryNear(s, 0))
                return false;
            // Mission 9 must pick up item 0 at the start; if that fails, the press is still used
            // up but the stage does not change.
            if (s.Definition.Id == 9 && !StoryPick(s, 0))
                return true;
            StoryStep(s, 1);
            StoryFeedback(StoryMissionStageText(s));
            return true;
        }
        switch (s.Definition.Id)
        {
            case 0:
                if (s.Stage == 1 && StoryNear(s, 1))
                {
                    if (StoryPick(s, 0)) StoryStep(s, 2);
                    return true;
                }
                if (s.Stage == 2 && StoryNear(s, 2))
                {
                    // Only item 0 may be dropped at the counter; holding nothing or something else
                    // uses up the press and changes nothing.
                    if (s.Held != 0) return true;
                    s.Held = -1;
                    s.Mask = 1;
                    StoryStep(s, 3);
                    StoryFeedback("De pizza staat nu op de studiobalie. X: neem het ontvangstbewijs mee.");
                    return true;
                }
                if (s.Stage == 3 && StoryNear(s, 2)) { FinishStoryMission(s); return true; }
                break;
            case 1:
            case 2:
            // Missions 1, 2 and 8 sort three items: item i is picked up at anchor 1+i and must go
            // into the socket at anchor 4+i, with Mask bit i set once it is placed.
            case 8:
                if (s.Stage == 1)
                {
                    if (s.Held >= 0)
                    {
                        // The socket index is relative (0 to 2), the same numbering as the held
                        // item, so the two can be compared directly.
                        int socket = StoryChosenSocket(s, 4, 3);
                        if (socket >= 0)
                        {
                            // A wrong socket gives a hint and the item stays in hand.
                            if (socket != s.Held) { StoryFeedback("Dit is een andere houder. Kijk naar dezelfde " + (s.Definition.Id == 2 ? "tekens op het kofferlabel." : "vorm en het aantal tekens.")); return true; }
                            s.Mask |= 1 << socket; s.Held = -1; s.Progress++;
                            // Mask 7 means all three bits are set, so every item is in place.
                            if (s.Mask == 7) s.Stage = 2;
                            StoryFeedback(StoryMissionStageText(s));
                            return true;
                        }
                    }
                    else
                        for (int i = 0; i < 3; i++)
                            if ((s.Mask & 1 << i) == 0 && StoryNear(s, 1 + i))
                            {
                                StoryPick(s, i);
                                return true;
                            }
                }
                if (s.Definition.Id == 8)
                {
                    if (s.Stage == 2 && StoryNear(s, 7))
                    {
                        // Only mission 8 launches at anchor 7; this code moves it to stage 3, and
                        // it must reach stage 4 before finishing at anchor 0.
                        s.Launched = true; s.Flight = 0; StoryStep(s, 3);
                        StoryFeedback("Start! De miniraket vliegt echt omhoog. Kijk naar het lanceerplatform.");
                        return true;
                    }
                    if (s.Stage == 4 && StoryNear(s, 0)) { FinishStoryMission(s); return true; }
                }
                else if (s.Stage == 2 && StoryNear(s, 0)) { FinishStoryMission(s); return true; }
                break;
            case 3:
                if (s.Stage == 1 && StoryNear(s, 1))
                {
                    if (StoryPick(s, 0)) StoryStep(s, 2);
                    return true;
                }
                if (s.Stage == 2 && StoryNear(s, 2))
                {
                    // Mission 3 works like mission 0, but plugging in starts the concert, and the
                    // board needs stage 4, which this method does not set.
                    if (s.Held != 0) return true;
                    s.Held = -1;
                    s.Mask = 1;
                    StoryStep(s, 3);
                    StartStoryConcert();
                    StoryFeedback("De kabel is aangesloten en de versterker heeft stroom. Wacht op de echte muzikant.");
                    return true;
                }
                if (s.Stage == 4 && StoryNear(s, 0)) { FinishStoryMission(s); return true; }
                break;
            case 4:
                if (s.Stage == 1)
                {
                    // Picks up the lowest unlit lantern's index from anchor 1.
                    if (s.Held < 0 && StoryNear(s, 1)) { StoryPick(s, FirstStoryMissing(s.Mask)); return true; }
                    // A carried flame lights any unlit lantern at anchors 2 to 4, whichever is
                    // near first, whatever index was picked up.
                    if (s.Held >= 0)
                        for (int i = 0; i < 3; i++)
                            if ((s.Mask & 1 << i) == 0 && StoryNear(s, 2 + i))
                            {
                                s.Mask |= 1 << i; s.Held = -1; s.Progress++;
                                if (s.Mask == 7) s.Stage = 2;
                                StoryFeedback("De lantaarn brandt! " + StoryMissionStageText(s));
                                return true;
                            }
                }
                if (s.Stage == 2 && StoryNear(s, 0)) { FinishStoryMission(s); return true; }
                break;
            case 5:
                if (s.Stage == 1 && StoryNear(s, 1))
                {
                    if (StoryPick(s, 0)) StoryStep(s, 2);
                    return true;
                }
                // Standing at the pump in stage 2 or 3 refills the hose to 6 units and stops
                // spraying, so refilling partway through is allowed.
                if ((s.Stage == 2 || s.Stage == 3) && StoryNear(s, 2))
                {
                    s.Fluid = 6f;
                    s.Spraying = false;
                    if (s.Stage == 2)
                        StoryStep(s, 3);
                    StoryFeedback("De pomp heeft druk. Richt op de vlam en houd je plaatsknop vast, of zet de straal met X aan.");
                    return true;
                }
                // Near the flame the press only toggles spraying; the water itself flows in
                // StoryFlow, which sets stage 4 once the flame is out.
                if (s.Stage == 3 && StoryNear(s, 3))
                {
                    s.Spraying = !s.Spraying;
                    StoryFeedback(s.Spraying ? "Water aan · houd het oefendoel in je vizier." : "Water uit.");
                    return true;
                }
                if (s.Stage == 4 && StoryNear(s, 1)) { s.Held = -1; StoryStep(s, 5); StoryFeedback("De slang hangt weer aan de pomp. Haal je oefendiploma bij het bord."); return true; }
                if (s.Stage == 5 && StoryNear(s, 0)) { FinishStoryMission(s); return true; }
                break;
            case 6:
                if (s.Stage == 1 && StoryNear(s, 1))
                {
                    if (StoryPick(s, 0)) StoryStep(s, 2);
                    return true;
                }
                if ((s.Stage == 2 || s.Stage == 3) && StoryNear(s, 2))
                {
                    // The watering can holds 3 units, enough for three beds that each need exactly
                    // 1.
                    s.Fluid = 3; s.Spraying = false; if (s.Stage == 2) StoryStep(s, 3);
                    StoryFeedback("De gieter is gevuld. Richt op een droog plantbed en houd de plaatsknop vast, of giet met X.");
                    return true;
                }
                // The toggle works only near a bed that is not yet fully watered (bit unset);
                // StoryFlow sets stage 4 once all three are done.
                if (s.Stage == 3)
                    for (int i = 0; i < 3; i++)
                        if ((s.Mask & 1 << i) == 0 && StoryNear(s, 3 + i))
                        {
                            s.Spraying = !s.Spraying;
                            StoryFeedback(s.Spraying ? "Gieten · blijf op de aarde van dit bed richten." : "Gieter rechtop.");
                            return true;
                        }
                if (s.Stage == 4 && StoryNear(s, 1)) { s.Held = -1; StoryStep(s, 5); StoryFeedback("De gieter staat terug. Vertel bij het tuinbord dat alle planten water hebben."); return true; }
                if (s.Stage == 5 && StoryNear(s, 0)) { FinishStoryMission(s); return true; }
                break;
            case 7:
                if (s.Stage == 1 && StoryNear(s, 1))
                {
                    StoryStep(s, 2);
                    StoryFeedback("De kaart zegt: twee tekens, één teken, drie tekens. Druk de runen in die volgorde.");
                    return true;
                }
                if (s.Stage == 2)
                {
                    for (int i = 0; i < 3; i++)
                        if (StoryNear(s, 2 + i))
                        {
                            // The required order is anchor index 1, then 0, then 2 (the map's
                            // "two, one, three"); Sequence counts correct presses.
                            int required = s.Sequence == 0 ? 1 : s.Sequence == 1 ? 0 : 2;
                            if (i != required)
                            {
                                // Any wrong rune clears the sequence and the mask and sets
                                // Progress back to 2.
                                s.Sequence = 0; s.Mask = 0; s.Progress = 2;
                                StoryFeedback("De runen worden weer donker. Lees de kaart: twee, één, drie.");
                                return true;
                            }
                            s.Mask |= 1 << i; s.Sequence++; s.Progress++;
                            if (s.Sequence == 3) s.Stage = 3;
                            StoryFeedback(StoryMissionStageText(s));
                            return true;
                        }
                }
                // Opening restarts the lid at 0; the stone can only be taken once Lid reaches
                // 0.95.
                if (s.Stage == 3 && StoryNear(s, 5)) { s.Lid = 0f; StoryStep(s, 4); StoryFeedback("De kist gaat open. Pak de gouden steen als het deksel vrij is."); return true; }
                if (s.Stage == 4 && StoryNear(s, 5))
                {
                    if (s.Lid < .95f) { StoryFeedback("Het deksel gaat nog open."); return true; }
                    if (StoryPick(s, 0)) StoryStep(s, 5);
                    return true;
                }
                // Stage 6 is set directly instead of through StoryStep, and finishing then needs a
                // second press at the same table.
                if (s.Stage == 5 && StoryNear(s, 6)) { s.Held = -1; s.Stage = 6; StoryFeedback("De gouden steen ligt op de onderzoekstafel. X: schrijf de vondst in het logboek."); return true; }
                if (s.Stage == 6 && StoryNear(s, 6)) { FinishStoryMission(s); return true; }
                break;
            case 9:
                // Mission 9 reaches stage 2 through StoryMissionPhotoTaken; handing in at anchor 0
                // drops the held item and finishes.
                if (s.Stage == 2 && StoryNear(s, 0))
                {
                    s.Held = -1; FinishStoryMission(s); return true;
                }
                break;
        }
        return false;
    }

    /// <summary>Socket whose own ground position is nearest the view ray. Nothing is chosen unless it is visibly aimed at.</summary>
    private int StoryChosenSocket(StoryMissionState s, int first, int count)
    {
        // 0.65 is the cosine of about 49°; each socket that beats the best cosine so far raises
        // the bar, so the most centred near socket wins.
        float threshold = .65f;
        int chosen = -1;
        for (int i = 0; i < count; i++)
        {
            if (!StoryNear(s, first + i))
                continue;
            // Aims at a point 0.5 above the anchor rather than at its base.
            Vector3 to = s.Anchors[first + i] + Vector3.UnitY * .5f - Camera.Eye;
            // An eye almost at the socket counts as a perfect aim (1) instead of normalising a
            // near-zero vector.
            float direction = to.LengthSquared() > .001f ? Vector3.Dot(Vector3.Normalize(to), Camera.Forward) : 1f;
            if (direction > threshold) { threshold = direction; chosen = i; }
        }
        return chosen;
    }
    private bool StoryAim(Vector3 target, float maximum = 4f)
    {
        // Aiming needs the target within reach first (4 by default), then a cosine above 0.965, a
        // cone of about 15°, towards a point 0.35 above it.
        if (!StoryReach(target, maximum)) return false;
        Vector3 to = target + Vector3.UnitY * .35f - Camera.Eye;
        return to.LengthSquared() > .01f && Vector3.Dot(Vector3.Normalize(to), Camera.Forward) > .965f;
    }

    /// <summary>Drains the carried water into the aimed flame or dry plant bed.</summary>
    private void StoryFlow(StoryMissionState s, float dt)
    {
        // FlowTarget is reset on every call, so it stays -1 whenever nothing is being hit.
        s.FlowTarget = -1;
        // An empty container turns spraying off so the stream stops.
        if (s.Fluid <= .001f)
        {
            s.Spraying = false;
            return;
        }
        if (s.Definition.Id == 5)
        {
            if (!StoryAim(s.Anchors[3])) return;
            s.FlowTarget = 3;
            // The hose drains 0.75 units/s, and each unit removes 0.4 heat: a 0.1 s frame uses
            // 0.075 water and takes off 0.03 heat.
            float drain = MathF.Min(s.Fluid, dt * 0.75f);
            s.Fluid -= drain;
            s.Heat = MathF.Max(0f, s.Heat - drain * .4f);
            if (s.Heat <= .001f)
            {
                s.Heat = 0f; s.Spraying = false; StoryStep(s, 4);
                StoryFeedback("Uit! De echte vlam is gedoofd. Hang de slang terug.");
            }
            return;
        }
        // Only the first unwatered bed aimed at gets water each call.
        for (int i = 0; i < 3; i++)
            if ((s.Mask & 1 << i) == 0 && StoryAim(s.Anchors[3 + i]))
            {
                s.FlowTarget = 3 + i;
                // Flow is 0.7 units/s, capped by the water carried and by what the bed still
                // needs, so a bed takes about 1.43 s of aiming and is never overfilled.
                float lift = MathF.Min(MathF.Min(s.Fluid, dt * 0.7f), 1f - s.Water[i]);
                s.Fluid -= lift; s.Water[i] += lift;
                // The 0.999 tolerance absorbs rounding before the bed is marked full.
                if (s.Water[i] >= .999f)
                {
                    s.Water[i] = 1f; s.Mask |= 1 << i; s.Progress++; s.Spraying = false;
                    if (s.Mask == 7) s.Stage = 4;
                    StoryFeedback(StoryMissionStageText(s));
                }
                return;
            }
    }

    /// <summary>
    /// Photo Contest is the one mission taken with the ordinary camera. Its clues are actual buildings
    /// in the town, so a photo counts one of those exact structures when it is framed clearly
    /// (between 5 and 50 m away and not behind a wall).
    /// </summary>
    private void StoryMissionPhotoTaken()
    {
        // Photos count only in solo story play and only for mission 9 in stage 1.
        if (_storyMissions is null || !StoryMissionSolo)
            return;
        if (!_storyMissions.TryGetValue(9, out var s) || s.Stage != 1)
            return;
        for (int bit = 0; bit < 3; bit++)
        {
            if ((s.Mask & 1 << bit) != 0)
                continue;
            // Bit b checks the building at anchor b+1; it must be 5 to 50 m away and within about
            // 15° of the view direction.
            var to = s.Anchors[bit + 1] - Camera.Eye;
            float distance = to.Length();
            if (distance is < 5f or > 50f
                || Vector3.Dot(Vector3.Normalize(to), Camera.Forward) < .965f)
                continue;
            // Both ray casts reach 4 m past the anchor so the building face is found even when the
            // anchor lies inside the building.
            World.RealTownRayHit building = World.RaycastRealTown(Camera.Eye, Camera.Forward, distance + 4f);
            BrickPartRayHit block = World.PartWorld.Raycast(Camera.Eye, Camera.Forward, distance + 4f);
            // It counts only if the first town building hit is the clue building and no brick part
            // is more than 0.1 closer, which is what "not behind a wall" means here.
            if (building.Hit && building.Building == s.Buildings[bit] && (!block.Hit || block.Distance >= building.Distance - .1f))
            {
                s.Mask |= 1 << bit;
                ++s.Progress;
                if (s.Mask == 7)
                    s.Stage = 2;
                StoryFeedback("Dit echte stadsgezicht staat op je foto. " + StoryMissionStageText(s));
                // At most one building counts per photo.
                return;
            }
        }
        // Shown when no unfinished clue building was framed well enough.
        StoryFeedback("Foto opgeslagen. Voor de fotosafari: richt dichtbij genoeg op het gemarkeerde echte gebouw, zonder muur ervoor.");
    }
}
