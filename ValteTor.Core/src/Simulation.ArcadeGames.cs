/*
 * Drives the solo arcade mini-games and samples the poses of ambient background figures.
 * SampleAmbientLife derives a pose purely from a route and a wrapped clock, so it keeps no state
 * between calls. The arcade keeps one optional round in _arcade. StartArcadeGame checks the
 * player's situation, stores a floor-snapped return pose and creates the round. HandleArcadeFrame
 * then advances the round each frame, maps its arena-local state onto the player and camera, and
 * records best scores once at the finish, until EndArcadeGame restores the saved pose.
 * EnsureArcadeStations places start pads and arena origins lazily, once per World instance, and
 * the score methods write and read them as key=value lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Computes a figure's pose at time clock from its route alone; route.Phase shifts the clock so
    /// routes of the same kind need not move in step. Aircraft-like kinds trace a closed loop,
    /// lifts and benches stay fixed, ski chairs run an 80-second loop and the remaining kinds walk
    /// between A and B on a 28-second cycle.
    /// </summary>
    static AmbientLifePose SampleAmbientLife(AmbientLifeRoute route, float clock)
    {
        // Returns (clock + Phase) reduced into [0, period); C# % keeps the sign of the dividend,
        // so a sum of -3 with period 28 gives -3, which is shifted to 25.
        float Wrap(float period)
        {
            float phase = (clock + route.Phase) % period;
            return phase < 0f ? phase + period : phase;
        }

        if (route.Kind is AmbientLifeKind.Airplane or AmbientLifeKind.Balloon or AmbientLifeKind.Cableway)
        {
            // Loop period in seconds: 100 for airplanes, 160 for balloons, 64 for cableways.
            float cycle = route.Kind == AmbientLifeKind.Airplane ? 100f :
                route.Kind == AmbientLifeKind.Balloon ? 160f :
                64f;
            // theta goes from 0 to 2π once per cycle; a wrapped time of 25 in the 100-second
            // airplane cycle gives theta = π/2.
            float theta = Wrap(cycle) * (2f * MathF.PI) / cycle;
            Vector3 center = (route.A + route.B) * 0.5f;
            Vector3 spread = (route.B - route.A) * 0.5f;
            // The path is an ellipse in X/Z whose radii are half the A–B differences, plus a ±3
            // vertical bob at twice the loop frequency; spread.Y is unused, so the heights of A
            // and B only set the centre height.
            Vector3 worldPosition = center + new Vector3(MathF.Sin(theta) * spread.X,
                MathF.Sin(theta * 2f) * 3f,
                MathF.Cos(theta) * spread.Z);
            // Yaw follows the tangent: the derivative of (sin θ·spread.X, cos θ·spread.Z) is (cos
            // θ·spread.X, −sin θ·spread.Z), passed to Atan2 as (x, z) like the other yaws here.
            float aircraftYaw = MathF.Atan2(MathF.Cos(theta) * spread.X, -MathF.Sin(theta) * spread.Z);
            // Balloons get no bank and roll by 0.025, while planes and cableways roll by
            // 0.08.
            return new(route.Key, route.Kind, worldPosition, aircraftYaw,
                route.Kind == AmbientLifeKind.Balloon ? 0f : MathF.Cos(theta * 2f) * 0.025f,
                MathF.Sin(theta) * (route.Kind == AmbientLifeKind.Balloon
                    ? 0.025f : 0.08f),
                clock, AmbientLifeActivity.Walking, route.Colour, true);
        }

        // A ski lift is not animated: it stands at A, faces toward B and also receives B.
        if (route.Kind == AmbientLifeKind.SkiLift)
            return new(route.Key, route.Kind, route.A, MathF.Atan2(route.B.X - route.A.X, route.B.Z - route.A.Z),
                0f, 0f, clock, AmbientLifeActivity.Walking, route.Colour, false, route.B);
        if (route.Kind == AmbientLifeKind.Bench)
            return new(route.Key, route.Kind, route.A, route.FacingYaw, 0f, 0f, clock,
                AmbientLifeActivity.Walking, route.Colour, false);
        if (route.Kind == AmbientLifeKind.SkiChair)
        {
            // Ski chair loop of 80 s: 32 s from A up to B, 4 s paused at B, 4 s turning, 32 s back
            // down offset by side, 4 s paused at A, 4 s turning back.
            float t = Wrap(80f), seatHalfSpacing = 2f;
            Vector3 axis = Vector3.Normalize(route.B - route.A);
            // Horizontal perpendicular to the A→B axis; it is normalised again because dropping Y
            // shortens it on a sloped cable, then scaled to 2 units so the return run is 2 units
            // beside the upward run.
            Vector3 side = new(-axis.Z, 0f, axis.X);
            side = Vector3.Normalize(side) * seatHalfSpacing;

            Vector3 seat;
            float seatYaw;
            bool swinging;
            if (t < 32f)
            {
                seat = Vector3.Lerp(route.A, route.B, t / 32f);
                seatYaw = MathF.Atan2(axis.X, axis.Z);
                swinging = true;
            }
            else if (t < 36f)
            {
                seat = route.B;
                seatYaw = MathF.Atan2(axis.X, axis.Z);
                swinging = false;
            }
            else if (t < 40f)
            {
                // progress runs 0→π over 4 s: the sideways term grows from 0 to the full side
                // offset through (1−cos)/2, while the forward term rises and falls through sin, so
                // the seat swings past B in a half circle onto the return line as yaw turns by π.
                float progress = (t - 36f) / 4f *
                    MathF.PI;
                seat = route.B +
                    (side * 0.5f * (1f - MathF.Cos(progress))) +
                    (new Vector3(axis.X, 0f, axis.Z) * MathF.Sin(progress));
                seatYaw = MathF.Atan2(axis.X, axis.Z) + progress;
                swinging = true;
            }
            else if (t < 72f)
            {
                seat = Vector3.Lerp(route.B, route.A,
                    (t - 40f) / 32f) +
                    side;
                seatYaw = MathF.Atan2(-axis.X, -axis.Z);
                swinging = true;
            }
            else if (t < 76f)
            {
                seat = route.A + side;
                seatYaw = MathF.Atan2(-axis.X, -axis.Z);
                swinging = false;
            }
            else
            {
                float progress = (t - 76f) / 4f *
                    MathF.PI;
                // Mirror of the turn at B: the sideways offset shrinks from side to zero while the
                // seat bulges outward past A, landing exactly on A when t reaches 80 and the cycle
                // wraps.
                seat = route.A +
                    (side * 0.5f * (1f + MathF.Cos(progress))) -
                    (new Vector3(axis.X, 0f, axis.Z) * MathF.Sin(progress));
                seatYaw = MathF.Atan2(-axis.X, -axis.Z) + progress;
                swinging = true;
            }

            // The reported position hangs 2.2 below the cable point, so A and B describe the cable
            // rather than the seat; swinging is false only during the two pauses.
            return new(route.Key, route.Kind,
                seat - new Vector3(0f, 2.2f, 0f), seatYaw, 0f, 0f, clock,
                AmbientLifeActivity.Riding, route.Colour, swinging);
        }

        // Walker cycle of 28 s: 0–8 walk A→B, 8–14 stop at B, 14–22 walk back, 22–28 stop at A;
        // cycleTime 18 gives Lerp(B, A, 0.5), halfway back.
        float cycleTime = Wrap(28f);
        Vector3 position;
        bool moving;
        AmbientLifeActivity activity;
        // A route whose ends coincide is a standing figure that never moves and always shows
        // StopA.
        if (route.A == route.B)
        {
            position = route.A;
            moving = false;
            activity = route.StopA;
        }
        else if (cycleTime < 8f)
        {
            position = Vector3.Lerp(route.A, route.B, cycleTime / 8f);
            moving = true;
            activity = AmbientLifeActivity.Walking;
        }
        else if (cycleTime < 14f)
        {
            position = route.B;
            moving = false;
            activity = route.StopB;
        }
        else if (cycleTime < 22f)
        {
            position = Vector3.Lerp(route.B, route.A,
                (cycleTime - 14f) / 8f);
            moving = true;
            activity = AmbientLifeActivity.Walking;
        }
        else
        {
            position = route.A;
            moving = false;
            activity = route.StopA;
        }
        // Travel direction flips at cycleTime 14; it is only used while moving, since standing
        // figures take FacingYaw instead.
        Vector3 travel = cycleTime < 14f ? route.B - route.A : route.A - route.B;
        float yaw = moving ? MathF.Atan2(travel.X, travel.Z) : route.FacingYaw;
        float? walkingPhase = null;
        if (route.Kind == AmbientLifeKind.Musician)
        {
            // One complete footfall cycle spans two metres, so both
            // the cumulative path distance and each outward, pausing,
            // returning segment join without a visible foot jump.
            double routeLength = Vector2.Distance(new(route.A.X, route.A.Z), new(route.B.X, route.B.Z));
            // Whole 28-second cycles so far, floored in double so a negative sum falls into the
            // previous loop; each loop adds two route lengths, out and back.
            double completedLoops = Math.Floor(((double)clock + route.Phase) / 28.0);
            // Distance inside the current cycle: growing on the way out, held at one length at B,
            // growing to two lengths on the way back, then held at A. With a 6-unit route and
            // cycleTime 18 this gives 6 × 1.5 = 9.
            double distance = cycleTime < 8f
                ? routeLength * cycleTime / 8.0
                : cycleTime < 14f
                    ? routeLength
                    : cycleTime < 22f
                        ? routeLength * (1f + ((cycleTime - 14f) / 8f))
                        : routeLength * 2.0;
            walkingPhase = AmbientWalkingPhase(completedLoops * routeLength * 2.0 + distance);
        }
        // This return passes clock + Phase, whereas the other kinds pass the raw clock;
        // WalkingPhase stays null for every kind except musicians.
        return new(route.Key, route.Kind, position, yaw, 0f, 0f,
            clock + route.Phase, activity, route.Colour, moving)
        { WalkingPhase = walkingPhase };
    }

    /// <summary>
    /// Maps a walked distance to a foot-cycle angle in [0, 2π), where one cycle spans 2 units.
    /// Distance is first reduced modulo 140, which is a multiple of 2, so the reduction causes no
    /// jump; distance 141 wraps to 1 and gives π.
    /// </summary>
    static float AmbientWalkingPhase(double distance)
    {
        double wrapped = distance % (2.0 * 70.0);
        if (wrapped < 0.0) wrapped += 2.0 * 70.0;
        return (float)(wrapped * Math.Tau / 2.0 % Math.Tau);
    }

    public ArcadeRound? Arcade => _arcade;
    public bool ArcadeActive => _arcade is not null;
    /// <summary>
    /// Permanent arenas need a loaded World, a brick-parts edition and layout version 9 or later;
    /// EnsureArcadeStations otherwise derives positions from the bowling site or the spawn point.
    /// </summary>
    public bool HasPermanentArcadeArenas
        => World is not null && WorldEditions.UsesBrickParts(Edition) && PartsLayoutVersion >= 9;
    public Vector3 ArcadeOrigin => _arcadeOrigin;
    /// <summary>
    /// EnsureArcadeStations runs first so origins exist for the current World; every kind other
    /// than the kart trial, None included, gets the runner origin.
    /// </summary>
    public Vector3 ArcadeArenaOrigin(ArcadeGameKind kind)
    {
        EnsureArcadeStations();
        return kind == ArcadeGameKind.KartTimeTrial ? _arcadeKartOrigin : _arcadeRunnerOrigin;
    }

    /// <summary>
    /// Without permanent arenas both arenas are axis-aligned (yaw 0).
    /// </summary>
    public float ArcadeArenaYaw(ArcadeGameKind kind)
        => HasPermanentArcadeArenas ? ArcadeVenuePlan.Yaw(kind) : 0f;

    public Vector3 ArcadeWorldPoint(ArcadeGameKind kind, Vector3 local)
        => ArcadeArenaOrigin(kind) + ArcadeDirection(local, ArcadeArenaYaw(kind));

    /// <summary>
    /// The kart starts at the first course point and the runner at the arena origin.
    /// </summary>
    public Vector3 ArcadeStartPosition(ArcadeGameKind kind)
        => ArcadeWorldPoint(kind, kind == ArcadeGameKind.KartTimeTrial ? ArcadeRound.Course[0] : Vector3.Zero);

    /// <summary>
    /// Rotates a local vector about the vertical axis by yaw and leaves Y unchanged. Local +Z maps
    /// to (sin yaw, 0, cos yaw), matching the Atan2(x, z) yaw convention; yaw π/2 turns (0,0,1)
    /// into (1,0,0).
    /// </summary>
    static Vector3 ArcadeDirection(Vector3 local, float yaw)
    {
        var c = MathF.Cos(yaw); var s = MathF.Sin(yaw);
        return new(c * local.X + s * local.Z, local.Y, -s * local.X + c * local.Z);
    }
    /// <summary>
    /// Incremented each time a round starts or ends.
    /// </summary>
    public int ArcadeRevision { get; private set; }
    public int RunnerBestScore { get; private set; }
    public int KartBestScore { get; private set; }
    public float KartBestSeconds { get; private set; }
    public string ArcadeProgress => _arcadeProgress;
    public string ArcadeResult => _arcadeResult;
    /// <summary>
    /// Chosen in order: finished-round text, then kart text for any other non-runner state,
    /// including no round at all, then runner text.
    /// </summary>
    public string ArcadeInstruction
        => _arcade?.Phase == ArcadeRoundPhase.Finished
            ? "Ronde klaar · Spatie: opnieuw · X: terug naar de wereld · F1: spelmenu"
            : _arcade?.Kind != ArcadeGameKind.LaneRunner
                ? "W/↑: gas · S/↓: rem en achteruit · A/D of ←/→: sturen · Spatie: terug naar laatste poort · X: stoppen"
                : "A/D of ←/→: één baan per druk · pak sterren, ontwijk rood · X: stoppen · F1/Tab: pauze";

    /// <summary>
    /// Arcade play is solo only: no LAN host or client and exactly one local player;
    /// HandleArcadeFrame ends a running round as soon as this turns false.
    /// </summary>
    public bool CanStartArcade
        => !LanHostActive && !LanClientActive && LocalPlayers == 1;

    /// <summary>True while the human actor stands on the arcade's start pad.</summary>
    public bool AtArcadeStart(ArcadeGameKind kind)
    {
        // The null-forgiving access needs a loaded World; custom landscapes never report a start
        // pad.
        if (World!.CustomLandscape) return false;
        EnsureArcadeStations();
        var station = kind == ArcadeGameKind.KartTimeTrial
            ? _arcadeKartStation : _arcadeRunnerStation;
        // Squared distances avoid a square root; the reach is inclusive.
        return Vector3.DistanceSquared(Player.Position, station) <= ArcadeStationReach * ArcadeStationReach;
    }
    public bool StartLaneRunner() => StartArcadeGame(ArcadeGameKind.LaneRunner);
    public bool StartKartTimeTrial() => StartArcadeGame(ArcadeGameKind.KartTimeTrial);

    /// <summary>
    /// Checks run in order, and the first failure sets LastCraft and returns false. With a round of
    /// the same kind already running this restarts it: the vehicle and pad checks are skipped and
    /// the stored return pose is reused, so repeated restarts still return the player to where the
    /// first round began.
    /// </summary>
    private bool StartArcadeGame(ArcadeGameKind kind)
    {
        if (!CanStartArcade)
        {
            LastCraft = ArcadeSoloReason;
            return false;
        }
        if (ArcadeActive && _arcade!.Kind != kind)
        {
            LastCraft = "Stop eerst deze ronde en loop naar de andere baan in het sportpark.";
            return false;
        }
        // In a planetary session actor 1 must be legacy-compatible and not mounted; unlike the
        // next check, this one also applies to restarts.
        if (Planetary is { } planetarySession && (!planetarySession.Actor(1).IsLegacyCompatible
                || planetarySession.Actor(1).Mounted))
        {
            LastCraft = "Land eerst op een speelplek en stap uit je raket. Daarna kun je een arcadegame starten.";
            return false;
        }
        if (!ArcadeActive &&
            (InAnyVehicle || InTownVehicle || OnTownRide || IsThemeParkRider(1) ||
                IsBrickSkiing(1) || IsLocalPetMounted(1) ||
                IsLocalPlayerSeated(1) ||
                Player.Flying || Player.Swimming))
        {
            LastCraft = "Ga eerst op een veilige plek staan en stap uit je voertuig. Daarna kun je de arcade starten.";
            return false;
        }
        EnsureArcadeStations();
        if (!ArcadeActive && !AtArcadeStart(kind))
        {
            LastCraft = $"Loop naar de {(kind == ArcadeGameKind.LaneRunner ? "Sterrenrunner" : "kartbaan")} in het sportpark en druk bij de start op X.";
            return false;
        }
        var (returnPosition, returnCamera) = ArcadeActive
            ? (_arcadeReturn, _arcadeReturnCamera)
            : (Player.Position, Camera);
        // The return spot is snapped to a nearby floor only on a fresh start, and the round is
        // refused when no floor is found.
        if (!ArcadeActive && !TryArcadeFloorNear(returnPosition, out returnPosition))
        {
            LastCraft = "Hier is geen veilige terugkeerplek. Ga op een vrije vloer staan en probeer opnieuw.";
            return false;
        }
        // Other mini-games end first; the return pose was already read into locals above.
        EndActiveMiniGames();
        _arcadeReturn = returnPosition;
        _arcadeReturnCamera = returnCamera;
        _arcadeOrigin = ArcadeArenaOrigin(kind);
        // Each start creates a new round and clears the result text, the once-only record flag and
        // the jump latch.
        _arcade = new(kind);
        _arcadeResult = ""; _arcadeResultRecorded = _arcadeJumpHeld = false;
        _arcadeHudClock = 0f; ArcadeRevision++;
        Player.Velocity = Vector3.Zero; Player.Flying = false; Player.Crouching = false;
        Player.ClearSeatedPose();
        // Zeroes view bob and foot-camera offsets for player slot 1 so the chase camera starts
        // without leftover motion.
        _viewBobAmount[1] = _footCameraAmount[1] = _footCameraBack[1] = 0f;
        // Pose and HUD are set at once so the countdown frame already shows the arena.
        PoseArcadeActor(); RefreshArcadeHud();
        LastCraft = $"{(kind == ArcadeGameKind.LaneRunner ? "Sterrenrunner" : "Karttijdrit")} · 3, 2, 1…";
        return true;
    }

    /// <summary>
    /// Runs one arcade frame and returns false only when no round exists; otherwise the frame is
    /// consumed. Menu, pause and music toggles are handled even when an overlay is open, but the
    /// round advances only with no overlay and a positive finite dt.
    /// </summary>
    private bool HandleArcadeFrame(FrameInput input, float dt)
    {
        if (_arcade is null) return false;
        if (!CanStartArcade)
        {
            EndArcadeGame();
            LastCraft = ArcadeSoloReason;
            return true;
        }
        if (input.ToggleGames) ToggleGames();
        if (input.TogglePause) { PauseOpen = !PauseOpen; PauseDirty = true; }
        if (input.ToggleMusic) MusicEnabled = !MusicEnabled;
        if (AnyOverlayOpen || !float.IsFinite(dt) || dt <= 0f) return true;
        // X or warp-home leaves the round; the result text is copied first because EndArcadeGame
        // clears it.
        if (input.MountToggle || input.WarpHome)
        {
            var returnText = _arcadeResult;
            EndArcadeGame();
            LastCraft = returnText.Length > 0 ? returnText + " · terug in de wereld" : "Arcade gestopt · veilig terug in de wereld.";
            return true;
        }

        // Edge detection: jump is true only on the frame Space changes from released to pressed.
        var jump = input.Jump && !_arcadeJumpHeld;
        _arcadeJumpHeld = input.Jump;
        if (_arcade.Phase == ArcadeRoundPhase.Finished && jump)
        {
            // Space on a finished round restarts the same kind and reuses the stored return pose.
            StartArcadeGame(_arcade.Kind);
            return true;
        }
        // The previous phase is kept so a phase change forces an immediate HUD refresh below.
        var oldPhase = _arcade.Phase; _arcade.Advance(input, dt); PoseArcadeActor();
        UpdateArcadeStreetScene(dt);
        // Scores are recorded once per round; the flag stops later frames from recording again
        // while the finished round stays on screen.
        if (_arcade.Phase == ArcadeRoundPhase.Finished && !_arcadeResultRecorded)
        {
            _arcadeResultRecorded = true;
            if (_arcade.Kind == ArcadeGameKind.LaneRunner)
            {
                RunnerBestScore = Math.Max(RunnerBestScore, _arcade.Score);
                _arcadeResult = $"Sterrenrunner klaar · {_arcade.Score} punten · {_arcade.Stars} sterren · {_arcade.Distance:0} m · record {RunnerBestScore}";
            }
            else
            {
                KartBestScore = Math.Max(KartBestScore, _arcade.Score);
                // A kart run counts as complete only with exactly 3 laps, and KartBestSeconds 0
                // means no time yet. From 0, a 74.2 s run stores 74.2; a later 80 s run leaves it
                // unchanged.
                var complete = _arcade.CompletedLaps == 3;
                if (complete && (KartBestSeconds == 0f || _arcade.Elapsed < KartBestSeconds))
                    KartBestSeconds = _arcade.Elapsed;
                _arcadeResult = complete
                    ? $"Karttijdrit klaar · 3 ronden in {_arcade.Elapsed:0.00} s · {_arcade.Score} punten · beste {KartBestSeconds:0.00} s"
                    : $"Tijd om · {_arcade.CompletedLaps}/3 ronden · {_arcade.Score} punten · Spatie: opnieuw";
            }
            LastCraft = _arcadeResult; GamesDirty = true;
        }
        // The HUD refreshes about every 0.1 s or on a phase change, with dt capped at 0.25 s per
        // frame in this timer.
        _arcadeHudClock += MathF.Min(dt, 0.25f);
        if (_arcadeHudClock >= 0.1f || oldPhase != _arcade.Phase) { _arcadeHudClock = 0f; RefreshArcadeHud(); }
        InteractHint = _arcadeProgress + "\n" + ArcadeInstruction;
        ControlsHint = ArcadeInstruction;
        return true;
    }

    /// <summary>
    /// Keeps town traffic, rides and townsfolk running during a round, with tick capped at 0.1 s.
    /// Unsafe code wraps a stack local and a one-element stackalloc buffer as spans, so no heap
    /// allocation happens per frame.
    /// </summary>
    unsafe void UpdateArcadeStreetScene(float dt)
    {
        if (!HasPermanentArcadeArenas || World!.PartWorld is null || World.RealTownTrafficVehicles is null) return;
        var tick = MathF.Min(dt, 0.10f);
        // The round has no separate non-local player or AI actors. Use
        // the already-posed human as its single target and lifeform.
        var target = Player.Position;
        var target1 = new ReadOnlySpan<Vector3>(&target, 1);
        var people = stackalloc World.TownLifePerson[1];
        people[0] = new(Player.Position, Player.Velocity);
        var people1 = new ReadOnlySpan<World.TownLifePerson>(people, 1);
        World.UpdateRealTownTraffic(tick, target1);
        World.UpdateRealTownRides(tick);
        // Story state is authoritative unless this instance is a LAN client.
        World.TownStoriesAuthoritative = !LanClientActive;
        World.UpdateRealTownLife(tick, people1, Time.Day);
    }
    /// <summary>
    /// Maps the round's arena-local position, heading and speed into world space through the arena
    /// yaw and origin. A chase camera is then placed 8 (runner) or 7 (kart) units behind and 4.7
    /// above the player, pitched down by 0.19 rad.
    /// </summary>
    private void PoseArcadeActor()
    {
        if (_arcade is null) return;
        var yaw = ArcadeArenaYaw(_arcade.Kind); var heading = _arcade.Yaw + yaw;
        var globalForward = ArcadeDirection(_arcade.Forward, yaw);
        Player.Position = _arcadeOrigin + ArcadeDirection(_arcade.Position, yaw);
        Player.Velocity = globalForward * _arcade.Speed;
        if (_arcade.Kind == ArcadeGameKind.KartTimeTrial)
            Player.SetSeatedPose(Player.Position + new Vector3(0f, 0.25f, 0f), heading);
        Player.Flying = false; Player.OnGround = true;
        Camera.UseExplicitBasis = false; Camera.Roll = 0f;
        Camera.Yaw = heading; Camera.Pitch = -0.19f;
        Camera.Eye = Player.Position - globalForward * (_arcade.Kind == ArcadeGameKind.LaneRunner ? 8f : 7f) + Vector3.UnitY * 4.7f;
        // During a hit the eye shakes along the axis perpendicular to the heading, at 65 rad/s
        // with amplitude 0.09 × HitSeconds/0.45; HitSeconds 0.225 gives at most 0.045.
        if (_arcade.HitSeconds > 0f)
            Camera.Eye += new Vector3(MathF.Cos(heading), 0f, -MathF.Sin(heading)) * (MathF.Sin(_arcade.Elapsed * 65f) * 0.09f * _arcade.HitSeconds / 0.45f);
        Target = default; Planetary?.AdoptCompatibilityPose(1, true);
    }
    private void RefreshArcadeHud()
    {
        if (_arcade is null) return;
        // The countdown shows at least 1 and runner seconds never go below 0. The kart lap is
        // capped at 3 so a finished run never shows 4/3. Speed × 3.6 is shown as km/h, so 10 shows
        // 36, with a reverse tag below −0.1.
        _arcadeProgress = _arcade.Phase == ArcadeRoundPhase.Countdown ? $"{MiniGameLabel} · start over {Math.Max(1, (int)MathF.Ceiling(_arcade.Countdown))}"
            : _arcade.Phase == ArcadeRoundPhase.Finished ? _arcadeResult
            : _arcade.Kind == ArcadeGameKind.LaneRunner
                ? $"Sterrenrunner · {new string('♥', _arcade.Hearts)} · {_arcade.Score} punten · {_arcade.Stars} sterren · {Math.Max(0, (int)ArcadeRound.RunnerSeconds - (int)_arcade.Elapsed)} s"
                : $"Karttijdrit · ronde {Math.Min(3, _arcade.CompletedLaps + 1)}/3 · poort {_arcade.NextCheckpoint + 1}/8 · {_arcade.Score} punten · {_arcade.Elapsed:0.0} s · {MathF.Abs(_arcade.Speed) * 3.6f:0} km/u" + (_arcade.Speed < -0.1f ? " · achteruit" : "");
        // A hit message takes precedence over a pickup message when both timers are running.
        if (_arcade.Phase == ArcadeRoundPhase.Playing && _arcade.HitSeconds > 0f)
            _arcadeProgress += " · BOTSING! " + (_arcade.Kind == ArcadeGameKind.LaneRunner ? $"−1 hart · afgeremd" : "−25 punten · afgeremd");
        else if (_arcade.Phase == ArcadeRoundPhase.Playing && _arcade.PickupSeconds > 0f) _arcadeProgress += " · ★ +10!";
    }
    /// <summary>
    /// Clears the round and restores the saved pose and camera, setting the eye from the player's
    /// current eye. With no round it only clears the result text.
    /// </summary>
    private void EndArcadeGame()
    {
        if (_arcade is null) { _arcadeResult = ""; return; }
        _arcade = null; _arcadeResult = ""; _arcadeProgress = ""; ArcadeRevision++;
        Player.ClearSeatedPose();
        Player.Air.Reset();
        Player.Position = _arcadeReturn; Player.Velocity = Vector3.Zero; Player.Flying = false; Player.OnGround = true; Player.Crouching = false;
        Camera = _arcadeReturnCamera; Camera.Eye = Player.Eye; Target = default; Planetary?.AdoptCompatibilityPose(1, true); GamesDirty = PauseDirty = true;
    }
    private bool TryArcadeFloorNear(Vector3 requested, out Vector3 floor)
        => TryMiniGameFloorNear(requested.X, requested.Z, requested.Y, out floor);
    /// <summary>
    /// Runs once per World instance, checked by reference, and picks one of three placements: the
    /// venue plan for permanent arenas, points relative to the bowling site, or offsets from the
    /// spawn point. Each station is snapped to a floor when one is found and otherwise kept as
    /// computed.
    /// </summary>
    private void EnsureArcadeStations()
    {
        if (ReferenceEquals(_arcadeStationWorld, World)) return;
        _arcadeStationWorld = World;
        if (HasPermanentArcadeArenas)
        {
            _arcadeRunnerOrigin = ArcadeVenuePlan.Origin(ArcadeGameKind.LaneRunner);
            _arcadeKartOrigin = ArcadeVenuePlan.Origin(ArcadeGameKind.KartTimeTrial);
            // The official pad coordinates remain the game origin; these
            // stand-off points are only the entrance.
            _arcadeRunnerStation = _arcadeRunnerOrigin + ArcadeDirection(
                new(0f, 0f, -5f),
                ArcadeArenaYaw(ArcadeGameKind.LaneRunner));
            _arcadeKartStation = _arcadeKartOrigin + ArcadeRound.Course[0] -
                new Vector3(0f, 0f, 5f);
            if (TryArcadeFloorNear(_arcadeRunnerStation, out var runnerStation))
                _arcadeRunnerStation = runnerStation;
            if (TryArcadeFloorNear(_arcadeKartStation, out var kartStation))
                _arcadeKartStation = kartStation;
            return;
        }
        if ((!WorldEditions.UsesBrickParts(Edition) || PartsLayoutVersion < 9) &&
            BrickActivitySite("brickbowling") is { } bowling)
        {
            _arcadeRunnerStation = BrickWorldPoint(bowling, new(-5f, 1f, 21f));
            _arcadeKartStation = BrickWorldPoint(bowling, new(0f, 1f, 21f));
            if (TryArcadeFloorNear(_arcadeRunnerStation, out var runnerStation))
                _arcadeRunnerStation = runnerStation;
            if (TryArcadeFloorNear(_arcadeKartStation, out var kartStation))
                _arcadeKartStation = kartStation;
            SetArcadeOriginsByStations();
            return;
        }
        // Older toys and classic worlds keep the old open-grass area.
        var spawn = Gen.Spawn();
        _arcadeRunnerStation = spawn + new Vector3(-4f, 0f, 3f);
        _arcadeKartStation = spawn + new Vector3(1f, 0f, 3f);
        if (TryArcadeFloorNear(_arcadeRunnerStation, out var spawnedRunner))
            _arcadeRunnerStation = spawnedRunner;
        if (TryArcadeFloorNear(_arcadeKartStation, out var spawnedKart))
            _arcadeKartStation = spawnedKart;
        SetArcadeOriginsByStations();
    }
    /// <summary>
    /// Derives origins from the floor-snapped stations: the runner arena lies 5 units along its
    /// rotated +Z from its pad, and the kart origin puts its first course point 3 units in +Z from
    /// its pad.
    /// </summary>
    private void SetArcadeOriginsByStations()
    {
        _arcadeRunnerOrigin = _arcadeRunnerStation + ArcadeDirection(
            new(0f, 0f, 5f),
            ArcadeArenaYaw(ArcadeGameKind.LaneRunner));
        _arcadeKartOrigin = _arcadeKartStation - ArcadeRound.Course[0] + new Vector3(0f, 0f, 3f);
    }
    public Vector3 ArcadeRunnerStation { get { EnsureArcadeStations(); return _arcadeRunnerStation; } }
    public Vector3 ArcadeKartStation { get { EnsureArcadeStations(); return _arcadeKartStation; } }
    /// <summary>
    /// Returns the pad the player stands on, preferring the runner when both are in reach. It
    /// returns None while the player is busy, riding, seated, flying or swimming, or while a
    /// vehicle is within venue reach.
    /// </summary>
    ArcadeGameKind NearbyArcadeStation()
    {
        if (AnyMiniGameActive || AnyOverlayOpen || InAnyVehicle || IsLocalPetMounted(1) ||
            IsLocalPlayerSeated(1) ||
            Player.Flying || Player.Swimming) return ArcadeGameKind.None;
        EnsureArcadeStations();
        ArcadeGameKind kind = AtArcadeStart(ArcadeGameKind.LaneRunner)
            ? ArcadeGameKind.LaneRunner
            : AtArcadeStart(ArcadeGameKind.KartTimeTrial)
                ? ArcadeGameKind.KartTimeTrial
                : ArcadeGameKind.None;
        return kind == ArcadeGameKind.None || !VehicleInGameVenueReach()
                ? kind
                : ArcadeGameKind.None;
    }
    /// <summary>
    /// Consumes X whenever a pad is near, even if StartArcadeGame refuses, because that refusal
    /// already set LastCraft.
    /// </summary>
    bool TryStartArcadeStation(FrameInput input)
    {
        if (!input.MountToggle) return false;
        var kind = NearbyArcadeStation();
        if (kind == ArcadeGameKind.None) return false;
        StartArcadeGame(kind);
        return true;
    }
    void RefreshArcadeStationHint()
    {
        var kind = NearbyArcadeStation();
        if (kind != ArcadeGameKind.None)
            InteractHint = (kind == ArcadeGameKind.LaneRunner ? "Sterrenrunner · 3 banen" : "Karttijdrit · 3 ronden") + " · [X] Starten · F1: regels";
    }
    /// <summary>
    /// Gives the pre-game pose for saving, so a save during a board game or arcade round stores
    /// where the player stood, with the eye at standing height; board games take precedence.
    /// </summary>
    internal bool TryGetMiniGameSavePose(out Vector3 feet, out Camera camera)
    {
        if (BoardGameActive) { feet = _boardReturn; camera = _boardReturnCamera; }
        else if (ArcadeActive) { feet = _arcadeReturn; camera = _arcadeReturnCamera; }
        else { feet = default; camera = default; return false; }
        camera.Eye = feet + Vector3.UnitY * Player.EyeH;
        return true;
    }

    /// <summary>
    /// Uses the invariant culture so saved numbers do not depend on locale; seconds keep three
    /// decimals.
    /// </summary>
    internal void WriteArcadeScores(ICollection<string> lines)
    {
        lines.Add("arcadeRunnerBest=" + RunnerBestScore.ToString(CultureInfo.InvariantCulture));
        lines.Add("arcadeKartBest=" + KartBestScore.ToString(CultureInfo.InvariantCulture));
        lines.Add("arcadeKartSeconds=" + KartBestSeconds.ToString("0.000", CultureInfo.InvariantCulture));
    }

    internal void ResetArcadeScoresForLoad()
    {
        RunnerBestScore = KartBestScore = 0;
        KartBestSeconds = 0f;
    }

    /// <summary>
    /// Expects lowercase keys. Unparsable or out-of-range values become 0 instead of failing:
    /// scores must lie in 0..100,000,000 and seconds in (0, 300]. Returns false for any other key
    /// so another reader can handle it.
    /// </summary>
    internal bool ReadArcadeScore(string key, string value)
    {
        if (key is "arcaderunnerbest" or "arcadekartbest")
        {
            var score = int.TryParse(value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var saved) && saved is >= 0 and <= 100_000_000
                ? saved : 0;
            if (key == "arcaderunnerbest") RunnerBestScore = score;
            else KartBestScore = score;
            return true;
        }

        if (key != "arcadekartseconds") return false;
        KartBestSeconds = float.TryParse(value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var seconds) &&
            float.IsFinite(seconds) && seconds is > 0f and <= 300f
            ? seconds : 0f;
        return true;
    }

    /// <summary>
    /// Sets a navigation target at the chosen start pad. It refuses other kinds, non-solo sessions
    /// and any running mini-game; if ChoosePointOfInterest declines, false is returned with no
    /// message set here.
    /// </summary>
    public bool FollowArcadeVenue(ArcadeGameKind kind)
    {
        if (kind is not (ArcadeGameKind.LaneRunner or ArcadeGameKind.KartTimeTrial)) return false;
        if (!CanStartArcade) { LastCraft = ArcadeSoloReason; return false; }
        if (AnyMiniGameActive)
        {
            LastCraft = "Stop eerst de lopende ronde met X. Daarna kun je naar de andere speelplek.";
            return false;
        }
        var venue = kind == ArcadeGameKind.LaneRunner ? ArcadeRunnerStation : ArcadeKartStation;
        var label = kind == ArcadeGameKind.LaneRunner ? "Sterrenrunner · startpoort" : "Karttijdrit · startpoort";
        if (!ChoosePointOfInterest(new(label, venue, PoiKind.Nature, -1))) return false;
        GamesDirty = true;
        LastCraft = $"Op naar {label}. Volg de doelpijl en druk X bij de startpoort om te spelen.";
        return true;
    }

    /// <summary>
    /// Start pads are listed as points of interest only when permanent arenas exist.
    /// </summary>
    void AppendArcadeVenuePointsOfInterest(List<PointOfInterest> list)
    {
        if (!HasPermanentArcadeArenas) return;
        list.Add(new("Sterrenrunner · startpoort", ArcadeRunnerStation, PoiKind.MiniGame));
        list.Add(new("Karttijdrit · startpoort", ArcadeKartStation, PoiKind.MiniGame));
    }
}
