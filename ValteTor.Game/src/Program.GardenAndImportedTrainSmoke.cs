/*
 * Runs two smoke checks that drive a real Simulation through its normal inputs and write proof
 * files into a destination folder, returning 0 on success and 1 on failure. The garden check goes
 * through each venue in GardenVenuePlan.All: it selects the venue in the F1 games list, walks to
 * its station, starts and plays a round, renders a 3D frame and stops the round through F1. The
 * imported-train check boards each listed model, measures that the seat really travels, cycles the
 * ride camera, waits for a station exit and uses FNV hashes to show that fixed rails and source
 * instances did not change. Evidence is rewritten after every model, so a partial run still leaves
 * a readable record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using ValteTor.Common;
using ValteTor.Core;
using ValteTor.Render;
using Vortice.Direct3D11;
using ColorF = System.Drawing.Color;
using Rectangle = System.Drawing.Rectangle;
using RectangleF = System.Drawing.RectangleF;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Returns 0 only if every venue passes. Any exception stops the loop at once, and
    /// native-smoke.txt then holds the evidence lines gathered so far followed by the exception
    /// text.
    /// </summary>
    private static int RunGardenRenderSmoke(string destination)
    {
        // The path is made absolute before anything else, so the PNG and text paths built below do
        // not depend on the working directory.
        string directory = Path.GetFullPath(destination);
        Directory.CreateDirectory(directory);
        var evidence = new StringBuilder();
        try
        {
        if (!RealTownPack.InstallColliders()) throw new InvalidOperationException("Real LEGO town metadata unavailable."); // PUSH-GREEN-NO: production smoke fails before camera/action tests if the LEGO town did not install.
        // WelcomeOpen is cleared so that the welcome screen does not cover the F1 and 3D captures.
        var sim = new Simulation(94071, 128, 1, edition: WorldEdition.Parts, partsLayoutVersion: 9)
        { WelcomeOpen = false };
        AuditAllesDicht(sim); // PUSH-GREEN-NO: prove before rendering that every required catalog family is in the real world.
        sim.EnablePlanetaryRoundWorld();
        sim.Time.Day = 0.5f;  // noon light: the renders are evidence, not mood
        sim.Weather.ForceState(Weather.Kind.Clear);
        sim.Weather.Locked = true; // stay clear for the whole smoke run

        // software: false asks for a hardware device. The final evidence line still reports
        // IsWarp, because the device may not be hardware.
        using var graphics = new GraphicsDevice(new TextureAtlas(1, WorldEdition.Parts), software: false);
        using var renderer = new WorldRenderer(graphics) { FarBoats = false };
        // A single 1280x720 offscreen target is reused for every venue. The capture and
        // SaveRgbaAsPng calls below use the same size.
        using var surface = new OffscreenSurface(graphics, 1280, 720);
        foreach (var venue in GardenVenuePlan.All)
        {
            // A venue missing from GameCatalogIds fails the run here, before any state for that
            // venue is changed.
            int gameIndex = Array.IndexOf(GameCatalogIds, venue.Id);
            if (gameIndex < 0) throw new InvalidOperationException(venue.Id + " is not in the F1 list.");
            // Ends any mini-game still running from an earlier venue, so each venue starts from a
            // clean state.
            sim.EndActiveMiniGames();
            sim.GamesOpen = true;
            sim.GamesTab = 1;              // F1 Spelletjes
            // The list shows six games per page. For example, catalog index 13 gives page 13 / 6 =
            // 2, and Selected is set to 13 on that page.
            sim.GamesPage = gameIndex / 6;
            GameCatalogStates.GetOrCreateValue(sim).Selected = gameIndex;
            // The F1 image is built before the route button is looked up in _infoButtons, and the
            // stop button below follows the same order.
            SaveRgbaAsPng(BuildGamesImage(sim, 1000, GamesHeight(), out _, out _), 1000, GamesHeight(),
                Path.Combine(directory, venue.Id + "-F1.png"));
            var show = _infoButtons.Find(b => b.Label == "Loop naar speelplek →");
            if (show == null) throw new InvalidOperationException(venue.Id + ": F1 route button missing.");
            // The position is stored so the check below can show that the route click only set a
            // waypoint and did not move the player.
            var placedBeforeRoute = sim.Player.Position;
            show.OnClick(sim, new Settings());
            // Three conditions must all hold after the click: no round is running, the player is
            // where they were, and a waypoint exists.
            if (sim.GardenGameActive || sim.Player.Position != placedBeforeRoute || sim.Waypoint == null)
                throw new InvalidOperationException(venue.Id + ": the F1 action must select the venue without teleporting or starting a round: " + sim.LastCraft); // PUSH-GREEN-NO: missing/active/moving F1 path fails smoke.
            sim.GamesOpen = false;
            Vector3 station = sim.Waypoint!.Value;
            // Probes a 0.6 m square around the waypoint, from 1 m above it down to 1 m below. If
            // no part surface is found in that window, the null result throws.
            float supported = sim.World.PartSupportHeight(
                new Vector2(station.X - 0.3f, station.Z - 0.3f),
                new Vector2(station.X + 0.3f, station.Z + 0.3f),
                station.Y + 1f, station.Y - 1f)
                ?? throw new InvalidOperationException(venue.Id + ": no floor under the station.");
            // The player is placed 0.02 m above the found floor and faces the venue origin, so the
            // next frame sees them standing at the station.
            PutPlayer(sim, station with { Y = supported + 0.02f }, venue.Origin);
            // One 1/60 s frame lets the simulation work out the interaction hint for the new
            // position.
            sim.Update(new FrameInput { HotbarSet = -1 }, 1f / 60f);
            string hint = sim.InteractHint ?? "";
            // The hint must name this venue and offer the [X] prompt. An empty hint fails this
            // check because of the null fallback above.
            if (!hint.Contains(venue.Name, StringComparison.Ordinal) || !hint.Contains("[X]", StringComparison.Ordinal))
                throw new InvalidOperationException(venue.Id + ": no X prompt at the station: " + hint);
            // The MountToggle frame is the input that the next check expects to start the round.
            sim.Update(new FrameInput { HotbarSet = -1, MountToggle = true }, 1f / 60f);
            if (!sim.GardenGameActive)
                throw new InvalidOperationException(venue.Id + ": X did not start: " + sim.LastCraft);
            var played = sim.GardenRound;
            // PlayingSpot gives venue-local X and depth. ToWorld gets the depth as its Z, and the
            // player is raised 0.02 m.
            var spot = PlayingSpot(played);
            PutPlayer(sim, venue.ToWorld(new Vector3(spot.X, 0, spot.Y))
                + new Vector3(0, 0.02f, 0), venue.Origin);
            // Jump is held for 30 frames (0.5 s at 60 fps). Power and Charging are read right
            // after this hold, before the release.
            for (int i = 0; i < 30; i++)
                sim.Update(new FrameInput { HotbarSet = -1, Jump = true }, 1f / 60f);
            float earlyPower = played.Power;
            bool earlyCharging = played.Charging;
            // 45 frames without input (0.75 s) let the action finish before the scene is rendered.
            for (int i = 0; i < 45; i++)
                sim.Update(new FrameInput { HotbarSet = -1 }, 1f / 60f);
            // The activity HUD image is built from the current round, so the 3D capture shows the
            // same HUD state.
            renderer.SetActivityHudImage(1, BuildActivityHudImage(sim, 1, out int overlayWidth, out int overlayHeight), overlayWidth, overlayHeight);
            renderer.PrepareWorldEdition(sim);
            renderer.PrewarmPlanetary(sim);
            // Three passes are drawn before the capture, and only the image left after the third
            // pass is saved.
            for (int i = 0; i < 3; i++)
                renderer.RenderPass(surface, sim, hud: true, 0, 0, 1280, 720, clearTarget: true, isPrimaryViewport: true);
            SaveRgbaAsPng(surface.Capture(), 1280, 720, Path.Combine(directory, venue.Id + "-3D.png"));
            // Each venue adds one line. It holds the round style, the charging flag and meter
            // sampled after the hold, the progress for player 1 and LastCraft.
            evidence.AppendLine($"{venue.Id}: F1 route, X at the station, action held " +
                $"(style {played.Style}, charging {earlyCharging}, meter {earlyPower:0.00}), production 3D scene OK · {sim.GardenProgressFor(1)} · {sim.LastCraft}");
            // ToggleGames opens F1 again through normal input, and the games image is rebuilt
            // before the stop button is looked up.
            sim.Update(new FrameInput { ToggleGames = true, HotbarSet = -1 }, 1f / 60f);
            BuildGamesImage(sim, 1000, GamesHeight(), out _, out _);
            // The round occupies the global player, so its explicit F1 interface
            // stop is the real evidence path rather than a fallback.
            var stop = _infoButtons.Find(b => b.Label == "Stop lopend spel");
            if (stop == null) throw new InvalidOperationException(venue.Id + ": F1 stop button missing.");
            stop.OnClick(sim, new Settings());
            // The round must be inactive right after the click. One more frame then runs with F1
            // closed before the next venue starts.
            if (sim.GardenGameActive) throw new InvalidOperationException(venue.Id + ": F1 Stop did not stop the round.");
            sim.GamesOpen = false;
            sim.Update(new FrameInput { HotbarSet = -1 }, 1f / 60f);
        }
        // Written only after all venues pass. It records whether the device was hardware rather
        // than WARP.
        evidence.AppendLine("Hardware D3D11: " + (!graphics.IsWarp));
        File.WriteAllText(Path.Combine(directory, "native-smoke.txt"), evidence.ToString());
        return 0;
        }
        catch (Exception error)
        {
            // On failure the partial evidence and the exception are both saved, so the venue that
            // failed can be seen from the file.
            File.WriteAllText(Path.Combine(directory, "native-smoke.txt"), evidence + error.ToString());
            return 1;
        }
    }

    /// <summary>
    /// Spawns the player on foot at the given feet position and aims the camera at lookAt with a
    /// slight downward pitch of -0.25 rad. The camera eye is copied from the player eye.
    /// </summary>
    private static void PutPlayer(Simulation sim, Vector3 feet, Vector3 lookAt)
    {
        sim.Player.Spawn(feet);
        sim.Player.Flying = false;
        // Atan2 of the X and Z differences gives a yaw of 0 when lookAt is straight along +Z, and
        // π/2 when it is straight along +X.
        sim.Camera.Yaw = MathF.Atan2(lookAt.X - feet.X, lookAt.Z - feet.Z);
        sim.Camera.Pitch = -0.25f;
        sim.Camera.Eye = sim.Player.Eye;
        sim.Planetary.AdoptCompatibilityAction(1); // production frame adoption point for a deterministic smoke pose
    }

    /// <summary>
    /// Returns a venue-local standing spot, where X is sideways and Y is depth along the venue.
    /// Most kinds use a fixed depth on the centre line; for example, PenaltyShooters stands at
    /// depth 8.5.
    /// </summary>
    private static Vector2 PlayingSpot(GardenRound round)
    {
        // Spots fills the list for every kind, but only MiniGolf and BilliardNumbered use it.
        var waiting = new List<Vector3>(); round.Spots(waiting);
        switch (round.Kind)
        {
            case GardenGameKind.LongJump:
                return new Vector2(0, 1.5f);
            case GardenGameKind.HighJump:
                return new Vector2(0, 2.6f);
            case GardenGameKind.PenaltyShooters:
                return new Vector2(0, 8.5f);
            case GardenGameKind.FreeKickBowling:
                return new Vector2(0, 9.2f);
            case GardenGameKind.BasketballChallenge:
                return new Vector2(0, 9.2f);
            case GardenGameKind.TwoPlayerFootball:
                return new Vector2(0, 9);
            case GardenGameKind.RcCarGp:
                return new Vector2(0, 10);
            case GardenGameKind.MiniGolf:
            case GardenGameKind.BilliardNumbered:
                // The player stands behind the first listed ball. If the round lists none, this
                // falls back to the station's local depth.
                return waiting.Count > 0 ? BallSpot(round, waiting[0]) : new Vector2(0, round.Venue.StationLocal.Y);
            default:
                return new Vector2(0, round.Venue.StationLocal.Y);
        }
    }

    /// <summary>The player must be behind this venue's own striking ball.</summary>
    private static Vector2 BallSpot(GardenRound round, Vector3 ballWorld)
    {
        // The world ball position is turned back into venue space, so the 1.2 m offset below runs
        // along the venue's own depth axis.
        var localBall = round.Venue.ToLocal(ballWorld);          // back to venue coords
        return new Vector2(localBall.X, localBall.Z + 1.2f);
    }

    /// <summary>
    /// Holds the state shared by the train run and WriteEvidence. It is passed by ref, and the
    /// lists inside it are shared references, so records added to evidence and failures show up in
    /// every receipt written later.
    /// </summary>
    private struct ImportedTrainSmokeRun
    {
        public string[] subjects;
        public string directory; public bool complete;
        public List<object> evidence; public List<string> failures; public JsonSerializerOptions json;
    }

    /// <summary>
    /// Runs each model in its own try block, so one failure is recorded and the loop goes on. The
    /// result is 0 only if no model failed. Errors outside the per-model loop write failure.txt and
    /// return 1.
    /// </summary>
    private static int RunImportedTrainRenderSmoke(string destination)
    {
        var run = new ImportedTrainSmokeRun { directory = Path.GetFullPath(destination) };
        Directory.CreateDirectory(run.directory);
        // complete stays false until all models are done, so any receipt written earlier is marked
        // as partial.
        run.evidence = new(); run.failures = new(); run.complete = false; // PUSH-GREEN-NO: every required imported-train model creates a shared, machine-readable proof record.
        // IncludeFields is needed because the receipt and evidence data are held in fields.
        run.json = new() { WriteIndented = true, IncludeFields = true };
        run.subjects = new[]
        {
            "library-10233-1",
            "library-10194-1",
            "library-6399-1",
            "library-10001-1",
            "library-10020-1",
            "library-10022-1",
            "library-10133-1",
        };
        try
        {
        if (!RealTownPack.InstallColliders()) throw new InvalidOperationException("Published LEGO town metadata unavailable.");
        using var graphics = new GraphicsDevice(new TextureAtlas(1, WorldEdition.Parts), false);
        using var renderer = new WorldRenderer(graphics) { FarBoats = false };
        using var surface = new OffscreenSurface(graphics, 1280, 720);
        // Fixes the UI viewport to 1280x720 at 96 DPI with scale 1, so the HUD in the captures
        // does not depend on the host screen.
        WorldRenderer.SetUiViewportContext(1280, 720, 1280, 720, 96);
        WorldRenderer.UiScale = 1;
        foreach (var modelId in run.subjects)
        {
            try
            {
            // Single throws if the model has no ImportedTrains entry, or more than one, and that
            // exception becomes a failure for this model.
            var spec = BrickRealTownPlan.ImportedTrains.Single(train => train.Model == modelId);
            // A new Simulation is built for each model, so no ride, camera or player state carries
            // over between models.
            var sim = new Simulation(94071, 128, 2, edition: WorldEdition.Parts, partsLayoutVersion: 9) { WelcomeOpen = false };
            AuditAllesDicht(sim);
            sim.MiniGamesEnabled = false; sim.SelectEmptyHands(1);
            sim.Time.Day = 0.45f; sim.Weather.ForceState(Weather.Kind.Clear); sim.Weather.Locked = true;
            sim.EnablePlanetaryRoundWorld();
            // One 0.05 s update settles the world before the ride and building lookups below.
            sim.Update(new FrameInput { HotbarSet = -1 }, 0.05f);
            var world = sim.World; var pack = RealTownPack.Shared;
            int building = Array.FindIndex(BrickRealTownPlan.Buildings, item => item.Model == modelId);
            if (building < 0 || !world.TryGetRealTownRide(modelId, out int rideIndex, out var stationAt, out var movingRails))
                throw new InvalidOperationException("Source-bound imported ride/placement missing: " + modelId);
            var source = World.RealTownModelRides[modelId];
            var cad = pack.Models[modelId];
            // Collects every instance index used by any car of any train in the source ride. These
            // are the parts that may move.
            var moving = new System.Collections.Generic.HashSet<int>(source.Trains.SelectMany(t => t).SelectMany(c => c.Instances));
            // The uint cast also rejects negative indices; for example, -1 becomes 4294967295,
            // which is never below the instance count.
            if (moving.Count == 0 || moving.Any(i => (uint)i >= cad.Instances.Length)) throw new InvalidOperationException("Invalid original car ownership.");
            var fixedSources = FixedSources(modelId, spec.Family, moving);
            // Both hashes are taken before boarding and compared again after the station exit.
            ulong fixedBefore = FixedHash(fixedSources), sourceBefore = SourceHash(cad);
            var scene = new ImportedTrainRideScene { sim = sim, world = world, pack = pack, cad = cad, source = source, spec = spec, building = building, partnerBuilding = -1 };
            // receipt and frames are passed by ref into the scene helpers below, so any changes
            // those helpers make stay in these locals.
            var receipt = new ImportedTrainReceipt { directory = run.directory, json = run.json }; var frames = new ImportedTrainFrames { renderer = renderer, surface = surface };
            World.RealTownRideCarPose[] Orders() => scene.Orders();
            Vector3 At(Vector3 target) => scene.StandNear(target);
            void Act(bool x, bool c) => scene.Act(x, c);
            ulong FrameHash(World.RealTownRideCarPose[] cars) => scene.FrameHash(cars);
            object TestObserverState() => scene.TestObserverState();
            object OutsideObserverState() => scene.OutsideObserverState(ref receipt, ref frames);
            string WriteObserverFrame(string tag) => scene.WriteObserverFrame(tag, ref receipt, ref frames);
            var first = Orders()[0];
            var stationWorld = At(stationAt);
            // The camera is aimed 1 m above the first car in order, so the boarding prompt refers
            // to that train.
            var frontOpenRail = first.Position + Vector3.UnitY;
            var look = frontOpenRail - sim.Player.Eye;
            sim.Camera = Camera.Default with { Eye = sim.Player.Eye, Yaw = MathF.Atan2(look.X, look.Z), Pitch = 0, Far = 90 };
            sim.Planetary.AdoptCompatibilityPose(1, true);
            string hint = ""; bool boarded = false;
            // Runs up to 2400 ticks. X is pressed only on a tick where the hint offers "[X]
            // Instappen", and the loop ends as soon as OnTownRide is set.
            for (int i = 0; i < 4 * 600 && !boarded; i++)
            {
                Act(false, false); hint = sim.InteractHint;
                if (hint.Contains("[X] Instappen", StringComparison.Ordinal))
                {
                    Act(true, false); boarded = sim.OnTownRide;
                }
            }
            // Boarding must also place player 1 on this exact model and on an imported train, not
            // only on some ride.
            if (!boarded || world.RealTownRideModelOf(1) != modelId || !world.IsOnImportedTrain(1))
                throw new InvalidOperationException("Normal X did not board the expected imported train: " + hint + " / " + sim.LastCraft);
            if (!world.TryGetRealTownRideCarSeat(1, out var occupied, out var seatedAt))
                throw new InvalidOperationException("No actual chair selected.");
            // Maps the seat code to a car index. For example, 99 gives 99 % 64 = 35, then 35 - 32
            // = 3, and 3 % 8 = 3. A code whose % 64 value is below 32 gives a negative index that
            // matches no order, so Single throws.
            int carIndex = (occupied % 64 - 32) % 8;
            var boardedRider = Orders().Single(order => order.Train == 0 && order.Car == carIndex);
            var boardedCar = source.Trains[0][carIndex];
            scene.carIndex = carIndex; scene.carSource = boardedCar;
            var move = Move(boardedCar, boardedRider);
            // Each authored seat of the boarded car is moved by the car's current pose, and the
            // seat closest to the actual seated position is chosen.
            int ownedSeat = Enumerable.Range(0, boardedCar.Seats.Length).OrderBy(seat =>
                Vector3.Distance(Vector3.Transform(boardedCar.Seats[seat].At, move), seatedAt)).First();
            float chairDistance = Vector3.Distance(Vector3.Transform(boardedCar.Seats[ownedSeat].At, move), seatedAt);
            scene.seatIndex = ownedSeat;
            // The chosen chair must be free in both the source data and the spec, and must lie
            // within 0.025 m of where the rider actually sits.
            if (boardedCar.Seats[ownedSeat].Taken || spec.Cars[carIndex].Seats[ownedSeat].Occupied || chairDistance > 0.025f)
                throw new InvalidOperationException("Boarding displaced an authored passenger or missed its real chair.");
            var startOrders = Orders(); ulong activeBefore = FrameHash(startOrders);
            // A coupled departure may share a body point at the platform, so the
            // seat has to travel at least 0.75 m: PUSH-GREEN-NO.
            string partner = modelId == "library-10020-1" ? "library-10022-1" : modelId == "library-10022-1" ? "library-10020-1" : null;
            // Only the two coupled models get a partner building. Every other model keeps -1, so
            // the coupling check is skipped for them.
            int partnerBuilding = partner == null ? -1 : Array.FindIndex(BrickRealTownPlan.Buildings, item => item.Model == partner);
            scene.modelPair = (modelId, partner); scene.partnerBuilding = partnerBuilding;
            // The partner's first car position is taken before travel and is used later as the
            // baseline for the carriage's movement.
            Vector3? partnerStation = partnerBuilding < 0 ? null : world.RealTownRideCars.First(c => c.Building == partnerBuilding).Position;
            var observerBefore = TestObserverState();
            Vector3 seatBaseline = seatedAt;
            float travelled = 0; int travelTicks = 0;
            // Runs at most 1200 ticks, until the seat is at least 0.75 m from where it started.
            // Leaving the ride during this loop throws.
            for (; travelTicks < 20 * 60 && travelled < 0.75f; travelTicks++)
            {
                Act(false, false);
                if (!sim.OnTownRide) throw new InvalidOperationException("Rider left before the train moved.");
                world.TryGetRealTownRideCarSeat(1, out _, out var currentSeat);
                travelled = Vector3.Distance(currentSeat, seatBaseline);
            }
            ulong activeAfter = FrameHash(Orders());
            // Both the seat distance and the frame hash of the car poses must change, so a seat
            // moving inside a still body does not pass.
            if (travelled < 0.75f || activeAfter == activeBefore) throw new InvalidOperationException("Authoritative train body did not move.");
            // Satisfy C's normal seamless same-seat contract first, then prove
            // the real outside menu/camera and its cancellation to the seat.
            if (!sim.CockpitView || sim.WatchedOnTownRide(1)) Act(false, true);
            Act(false, false); // render the still-driving first-person frame first
            var moving1P = TestObserverState(); var eye1P = sim.Camera.Eye;
            string moving1PHint = WriteObserverFrame("moving-FPV");
            Act(false, true); Act(false, false);
            // After the toggle, the view must be the outside ride camera with the player still
            // seated, and the world must report the expected outside eye and target.
            if (!sim.WatchedOnTownRide(1) || sim.CockpitView || !sim.Player.Sitting || !world.TryGetRealTownRideView(1, out var expectedEye, out var expectedTarget))
                throw new InvalidOperationException("Normal C did not select the outside ride camera.");
            float eyeJump = Vector3.Distance(eye1P, sim.Camera.Eye);
            float outsideError = Vector3.Distance(expectedEye, sim.Camera.Eye);
            float outsideDot = Vector3.Dot(Vector3.Normalize(expectedTarget - sim.Camera.Eye), sim.Camera.Forward);
            // The eye must jump at least 0.5 m, land within 0.05 m of the expected eye, and look
            // toward the target with a dot of at least 0.95 (about 18°).
            if (eyeJump < 0.5f || outsideError > 0.05f || outsideDot < 0.95f)
                throw new InvalidOperationException("Outside camera did not move to and face its actual rider.");
            string movingHint = WriteObserverFrame("moving-outside");
            var movingObserver = OutsideObserverState();
            Act(false, true); Act(false, false);
            // A second toggle must bring back the first-person seat view.
            if (sim.WatchedOnTownRide(1) || !sim.CockpitView) throw new InvalidOperationException("Normal C did not return to the first-person seat.");
            float? coupledCarriageError = null;
            if (partnerStation is { } joint)
            {
                var locomotive = Orders().First();
                var carriage = world.RealTownRideCars.First(c => c.Building == partnerBuilding);
                // Compares the locomotive's movement since departure with the carriage's movement
                // since its own start. The two must differ by at most 0.025 m.
                coupledCarriageError = Vector3.Distance(locomotive.Position - startOrders[0].Position, carriage.Position - joint);
                if (coupledCarriageError > 0.025f)
                    throw new InvalidOperationException("Santa Fe locomotive/carriage no longer move together.");
            }
            Act(true, false); // ordinary X must not leave a moving train
            bool stillRiding = sim.OnTownRide;
            if (!stillRiding) throw new InvalidOperationException("X left a moving train away from its station.");
            // Runs up to 6000 ticks and presses X on every tenth tick (0, 10, 20 and so on). The
            // evidence record counts each tick as 0.1 s, which matches the 600 seconds in the
            // error.
            int exitTicks = 0; while (exitTicks < 6000 && sim.OnTownRide) { Act(exitTicks % 10 == 0, false); exitTicks++; }
            if (sim.OnTownRide) throw new InvalidOperationException("No ordinary X/automatic exit at the source platform within 600 seconds.");
            // Looks for a part floor in a 0.3 m square, within 0.15 m above or below the exit
            // position.
            var leaveAt = sim.Player.Position; var supported = world.PartSupportHeight(
                new(leaveAt.X - 0.15f, leaveAt.Z - 0.15f), new(leaveAt.X + 0.15f, leaveAt.Z + 0.15f), leaveAt.Y + 0.15f, leaveAt.Y - 0.15f);
            // A new Player tests whether a capsule can stand at the exit, without changing the
            // simulated player.
            bool capsuleClear = new Player().TryLeaveSeatedPose(world, leaveAt);
            // The exit must be on foot, clear, and supported by a floor within 0.12 m of the exit
            // height.
            if (sim.Player.Flying || !capsuleClear || supported == null ||
                MathF.Abs(leaveAt.Y - supported.Value) > 0.12f) throw new InvalidOperationException("Station exit lacks a clear, supported player capsule.");
            ulong fixedAfter = FixedHash(fixedSources), sourceAfter = SourceHash(cad);
            // Any change to the fixed rails and platforms, or to the source model's instances,
            // fails the model even when the ride itself worked.
            if (fixedAfter != fixedBefore || sourceBefore != sourceAfter)
                throw new InvalidOperationException("Rails/platforms or original source instances changed during travel.");
            run.evidence.Add(new { Model = modelId, Name = spec.Name, Family = spec.Family, ClosedLoop = spec.ClosedLoop, RideIndex = rideIndex,
                Building = building, Station = stationAt, StationWorld = stationWorld, MountHint = hint, CarIndex = carIndex, SeatIndex = ownedSeat,
                OccupiedSeat = occupied, SeatPart = spec.Cars[carIndex].Seats[ownedSeat].SourcePart, SeatDistance = chairDistance,
                SiblingCars = moving.Count, Fixed = fixedSources.Select(item => new { item.Model, Instances = item.Instances.Length }),
                ObserverBefore = observerBefore, FirstPersonObserver = moving1P,
                OutsideEye = expectedEye, OutsideTarget = expectedTarget, OutsideEyeJump = eyeJump,
                OutsideEyeError = outsideError, OutsideTargetDot = outsideDot, MovingObserver = movingObserver,
                ActiveRailsStart = activeBefore.ToString("x16"), ActiveRailsEnd = activeAfter.ToString("x16"),
                FixedBefore = fixedBefore.ToString("x16"), FixedAfter = fixedAfter.ToString("x16"),
                SourceAfter = sourceAfter.ToString("x16"),
                Travelled = travelled, TravelSeconds = travelTicks * 0.1f,
                LocomotiveCarriageError = coupledCarriageError, RidingAfterX = stillRiding,
                ExitSeconds = exitTicks * 0.1f, ExitPosition = leaveAt, ExitSupport = supported,
                ExitCapsuleClear = capsuleClear, FirstPerson = moving1PHint, MovingHint = movingHint });
            // Serialise after every smoke branch has proven itself.
            WriteEvidence(ref run);
            }
            catch (Exception error) { run.failures.Add(modelId + ": " + error); WriteEvidence(ref run); }
        }
        // The final receipt is written with complete set, after every model has been tried.
        run.complete = true; WriteEvidence(ref run);
        return run.failures.Count == 0 ? 0 : 1;
        }
        catch (Exception error) { run.failures.Add(error.ToString()); File.WriteAllText(Path.Combine(run.directory, "failure.txt"), error.ToString()); return 1; }
    }

    /// <summary>
    /// Copies the run state into a new receipt for each write, so the same file is rewritten with
    /// the latest lists each time.
    /// </summary>
    private static void WriteEvidence(ref ImportedTrainSmokeRun run)
    {
        var receipt = new ImportedTrainReceipt { directory = run.directory, json = run.json, complete = run.complete, failures = run.failures,
            subjects = new List<object>(run.subjects), evidence = run.evidence };
        WriteImportedTrainReceipt(ref receipt);
    }

    /// <summary>
    /// Gathers fixed parts to hash. The model itself is added with the moving car instances passed
    /// as the skip set, and family scenery rail or station models are added with a null skip set.
    /// Throws if nothing was gathered.
    /// </summary>
    private static ImportedTrainSmokeFixedSource[] FixedSources(string model, string family, HashSet<int> moving)
    {
        var pack = RealTownPack.Shared; var result = new System.Collections.Generic.List<ImportedTrainSmokeFixedSource>();
        var state = new ImportedTrainFixedSourceScan { pack = pack, result = result };
        void AddFixedSource(string id, HashSet<int> skip) => AddImportedTrainFixedSource(id, skip, ref state);
        AddFixedSource(model, moving);
        // Only the horizon, emerald and freight families add a scenery rail model, and santa-fe
        // adds its railway and station. Other families rely on the model's own fixed parts.
        if (family == "horizon" || family == "emerald" || family == "freight") AddFixedSource("library25-scenery-rail-" + family, null);
        if (family == "santa-fe") { AddFixedSource("ww-railway", null); AddFixedSource("ww-station", null); }
        if (result.Count == 0) throw new InvalidOperationException("No fixed source rail/platform sample.");
        return result.ToArray();
    }

    private static ulong FixedHash(ImportedTrainSmokeFixedSource[] sources)
    {
        // FNV-1a 64-bit hashing over the world poses of the fixed sources, so moving a building or
        // changing an instance changes the result.
        ulong hash = 14695981039346656037UL; // FNV offset basis
        foreach (var source in sources)
        {
            var building = BrickRealTownPlan.Buildings[source.Building];
            var model = RealTownPack.Shared.Models[source.Model];
            // With System.Numerics row vectors, each instance transform is applied first, then a Y
            // rotation of -QuarterTurns·90°, then the building's world position. For example,
            // QuarterTurns 1 gives a rotation of -90°.
            var toWorld = Matrix4x4.CreateRotationY((-building.QuarterTurns * MathF.PI) / 2)
                * Matrix4x4.CreateTranslation(BrickRealTownPlan.WorldPosition(building));
            foreach (int i in source.Instances) Mix(ref hash, i, model.Instances[i], model.Instances[i].Transform * toWorld);
        }
        return hash;
    }
    /// <summary>
    /// Hashes every instance of the model in its own model space. Only a change to the source data
    /// itself changes this value.
    /// </summary>
    private static ulong SourceHash(RealTownPack.Model model)
    {
        ulong hash = 14695981039346656037UL;
        for (int i = 0; i < model.Instances.Length; i++) Mix(ref hash, i, model.Instances[i], model.Instances[i].Transform);
        return hash;
    }
    /// <summary>
    /// Mixes the index, part and colour, then the twelve matrix elements of the 3x3 linear block
    /// and the translation row. M14, M24, M34 and M44 are not included.
    /// </summary>
    private static void Mix(ref ulong hash, int index, RealTownPack.Instance instance, Matrix4x4 m)
    {
        FnvMix(ref hash, (uint)index); FnvMix(ref hash, (uint)instance.Part); FnvMix(ref hash, instance.Colour);
        FnvMixFloatBits(ref hash, m.M11); FnvMixFloatBits(ref hash, m.M12); FnvMixFloatBits(ref hash, m.M13); FnvMixFloatBits(ref hash, m.M21);
        FnvMixFloatBits(ref hash, m.M22); FnvMixFloatBits(ref hash, m.M23); FnvMixFloatBits(ref hash, m.M31); FnvMixFloatBits(ref hash, m.M32);
        FnvMixFloatBits(ref hash, m.M33); FnvMixFloatBits(ref hash, m.M41); FnvMixFloatBits(ref hash, m.M42); FnvMixFloatBits(ref hash, m.M43);
    }
}
