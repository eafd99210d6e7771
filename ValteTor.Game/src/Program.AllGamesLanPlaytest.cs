/*
 * Runs an end-to-end LAN playtest in which two simulations built from the same seed play against
 * each other over real loopback TCP. Every frame goes through RunNetworkStep, a lock-step
 * exchange: the guest updates and sends its input, the host waits for that exact frame, applies
 * the guest's requests and block edits, updates itself and broadcasts a snapshot, and the guest
 * applies that snapshot. The local functions share captured state, including the frame sequence,
 * two star ledgers, accepted-edit counters, the last guest build and the latest peer inputs, so
 * the order of calls matters. Check writes an OK/FAIL line per assertion, and screenshots are
 * rendered offscreen at two sizes. The method returns 0 when nothing failed and 2 otherwise, after
 * writing report.txt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game {
internal static partial class Program {
    /// <summary>Half the side of the flat, dry arena the LAN probes play on, in blocks.</summary>
    private const int PlaytestArenaRadius = 76;

    /// <summary>
    /// Runs the whole probe and returns an exit code. Any exception that escapes the inner block
    /// counts as one failure and is written to both the report and the console. The summary and
    /// report.txt are still produced afterwards.
    /// </summary>
    private static int RunAllGamesLanPlaytest(string outputDirectory) {
        SetConsoleUtf8BestEffort();
        // Surrounding whitespace is trimmed first and then surrounding double quotes, so an
        // argument such as ` "out dir" ` becomes `out dir` before it is made absolute.
        string directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(directory);
        var report = new StringBuilder();
        var clock = Stopwatch.StartNew();
        // checks and failures are tallied by Check and by every failure path. tcpFrames counts
        // completed lock-step frames. movementFrames counts the frames in which any of the three
        // inputs had a non-zero MoveF.
        int checks = 0, failures = 0, tcpFrames = 0, movementFrames = 0;
        // Name of the current phase. It prefixes the ambient, snapshot-reward, network, walk and
        // build-place lines in the report.
        string? probe = null;
        int sequence = 0;
        // Stars the guest gains while applying host snapshots. This is the team or contest reward
        // being measured.
        int guestApplyStars = 0;
        // Stars the guest gains during its own update. They are kept apart so the reward ledger
        // check can tell both sources from the total.
        int guestNaturalStars = 0;
        // Arena centre column and walking height. stone stays -1 until the stone entry is looked
        // up in the placeable registry before the build rounds.
        int cx = 0, floor = 0, cz = 0, stone = -1;
        try {
            using var gpu = new GraphicsDevice(new TextureAtlas(1, default), false);
            using var renderer = new WorldRenderer(gpu) {
                FarBoats = false,
                ShowFirstPersonHand = false
            };
            // Both surfaces are created once and reused by every CaptureScreen call, one at
            // 1920x1080 and one at 5120x2880.
            using var fullhd = new OffscreenSurface(gpu, 1920, 1080);
            using var fivek = new OffscreenSurface(gpu, 5120, 2880);
            // Records a failure when the device runs on the WARP software rasterizer instead of
            // hardware D3D11.
            Check(!gpu.IsWarp, "hardware-d3d11", ref checks, ref failures, report);
            var settings = new Settings();

            // Host and guest use identical constructor arguments, so both generate the same world.
            // The seed and baseline fingerprint sent with every input and snapshot describe that
            // shared world.
            var host = new Simulation(20261013, 96, 1, null, default, 9, default);
            var guest = new Simulation(20261013, 96, 1, null, default, 9, default);
            // The arena centre is the column under the host spawn, rounded down to whole blocks.
            cx = (int)MathF.Floor(host.SpawnPos.X); cz = (int)MathF.Floor(host.SpawnPos.Z);
            // The walking height comes from the first game venue. Emotes then lays stone just
            // below this height and clears everything above it.
            floor = (int)MathF.Floor(host.GetGameVenues()[0].Position.Y);
            report.AppendLine("method=offscreen native D3D11; ordinary simulated FrameInput at 0.1s; two simulations over real loopback TCP; host P1 and guest P1/P2.");
            report.AppendLine($"fixture=flat dry arena {cx},{floor},{cz}, radius {PlaytestArenaRadius}; avatar staging is explicit; no scores, progress, timers or winners are injected. Treasure uses a declared host-position oracle solely to drive the test avatar; the guest UI must not reveal it.");
            report.AppendLine("coverage=all 17 guest catalog requests and shared start/state; full Build and seven shared activities here. The companion multiplayer-workflow and coop-switch probes verify the other nine complete play routes.");
            // The host runs one local player and the guest runs two, so the guest's P2 is the
            // player under test. This call must come after cx, floor and cz are set, because the
            // arena is flattened around them.
            Emotes(host, 1); Emotes(guest, 2);
            // hostEdits holds host-side deltas waiting for the next snapshot. guestEdits holds
            // every guest world change waiting for the next input.
            var hostEdits = new List<NetBlockDelta>(); var guestEdits = new List<NetBlockDelta>(); bool captureGuestEdits = false;
            // State of the lock-step frames: what the host accepted, the guest's last build, the
            // inputs the host last read and an optional observer called after every frame.
            int acceptedEdits = 0, acceptedBuildPlacements = 0;
            bool guestOwnSecondaryMetadata = false;
            NetBlockDelta? lastGuestBuild = null;
            Action? observeNetworkStep = null;
            IReadOnlyList<(int Slot, string Name, NetInput Input)> currentPeerInputs = Array.Empty<(int Slot, string Name, NetInput Input)>();
            HashSet<int> capturedPages = new();
            List<int> simonRemembered = new();
            int simonSerial = 0;
            // Host block changes are recorded only while captureGuestEdits is true, which is only
            // during the guest's update inside RunNetworkStep. They are tagged as P2 builds.
            host.World.OnBlockChanged += (x, y, z, block) => { if (captureGuestEdits) hostEdits.Add(new NetBlockDelta(x, y, z, block) { BuildLocalSlot = 2 }); };
            // Every guest block change is queued. RunNetworkStep copies and clears the queue, so
            // each change is sent exactly once.
            guest.World.OnBlockChanged += (x, y, z, block) => guestEdits.Add(new NetBlockDelta(x, y, z, block));
            // Port 0 lets the server bind any free port. The client connects through BoundPort.
            using var server = new NetServer(0);
            server.Start();
            using var client = new NetClient();
            guest.PlayerName = "Joep"; host.PlayerName = "Kiki";
            client.Connect("127.0.0.1", server.BoundPort, guest.PlayerName);
            // Waits up to 3 seconds for the server to count one peer and for the client to receive
            // slot 2.
            Check(SpinWait.SpinUntil(() => server.ConnectedCount == 1 && client.MySlot == 2, 3000), "tcp/real-host-and-guest-connect", ref checks, ref failures, report);
            host.SetLanRaceRole(true, false, 1);
            guest.SetLanRaceRole(false, true, client.MySlot);
            // Clears the shared ledgers and flags before the first frame, so the setup frame
            // starts from zero.
            sequence = 0; guestApplyStars = guestNaturalStars = acceptedEdits = 0; acceptedBuildPlacements = 0;
			guestOwnSecondaryMetadata = false;
			probe = "setup";
            lastGuestBuild = null;
            observeNetworkStep = null;
            currentPeerInputs = Array.Empty<(int Slot, string Name, NetInput Input)>();
            capturedPages = new HashSet<int>();
            // Return both players to identical flat ground after connection.
            Stage(host, 1, new Vector3(cx + 0.5f, floor, cz + 0.5f), false);
            Stage(guest, 1, new Vector3(cx + 55, floor, cz + 55), false);
            Stage(guest, 2, new Vector3(cx + 8.5f, floor, cz + 0.5f), false);
            // The first frame. Its snapshot must bring guest P2 back with the guest's slot and the
            // name suffixed " · P2".
            Send(ref sequence);
			Check(guestOwnSecondaryMetadata, "tcp/secondary-owner-and-name-survive-wire", ref checks, ref failures, report);
            // RunNetworkStep drops snapshot players whose PeerSlot is the guest's own, so the
            // guest never draws its own P2 as a remote avatar.
            Check(!guest.RemotePlayers.Any(player => player.Slot == 2), "tcp/guest-excludes-own-P2-from-remote-avatar-list", ref checks, ref failures, report);
            using (var bitmap = new Bitmap(1, 1))
            using (var graphics = Graphics.FromImage(bitmap)) {
                // The rules column width is 968 - (44 + 547) - 32 = 345 pixels. Each game's rules
                // text, wrapped at that width, must stay within 216 pixels of height.
                int panelWidth = 547, rulesWidth = 968 - (44 + panelWidth) - 32;
                foreach (string id in GameCatalogIds) {
                    using var font = new Font(EmojiFontFamily, GameRulesFontSize(id));
                    var measured = graphics.MeasureString(
                        SafeUiText(Simulation.MiniGameRules(id)), font, rulesWidth);
                    Check(measured.Height <= 216f,
                        $"catalog/complete-rules-fit/{id}", ref checks, ref failures, report);
                    // For these games the guest must refuse locally. FollowGameVenue returns
                    // false, no game starts, no request is captured, and LastCraft holds some
                    // text.
                    if (id is "lane-runner" or "kart-time-trial" or "draughts" or "four-in-row" or "chess"
                        || GardenVenuePlan.IsGardenId(id)) {
                        // These solo activities never carry a peer transition;
                        // a guest must refuse them locally.
                        EndActiveGames(ref failures);
                        Check(!guest.FollowGameVenue(id)
                              && !guest.AnyMiniGameActive
                              && guest.CaptureNetworkMiniGameRequest() is null
                              && guest.LastCraft.Length > 0,
                            $"catalog/solo-game-refused-on-lan/{id}", ref checks, ref failures, report);
                        continue;
                    }
                    // Build and simon may show progress at their start, which
                    // ReseatVisibleRoundStart otherwise treats as a failure.
                    string requestId = id;
                    bool allowWrongOpeningAnswer = id is "build" or "simon";
                    var request = ReseatVisibleRoundStart(requestId, allowWrongOpeningAnswer, ref failures);
                    // The four round ids are recorded before the same request is sent again. A
                    // replay that restarted any kind of round would change one of them.
                    int firstRound = host.MultiplayerMiniGameRoundId;
                    int sharedRound = host.SharedActivityRoundId;
                    int raceRound = host.RaceRoundId;
                    int switchRound = host.CoopSwitchRoundId;
                    // Replays the exact request captured at the start, in a fresh frame with no
                    // movement.
                    RunNetworkStep(Idle(), Idle(), Idle(), request, hotbar: false, ref failures);
                    Check(host.ActiveMiniGameId == id && guest.ActiveMiniGameId == id
                          && host.MultiplayerMiniGameRoundId == firstRound
                          && host.SharedActivityRoundId == sharedRound && host.RaceRoundId == raceRound
                          && host.CoopSwitchRoundId == switchRound,
                        $"catalog/replayed-request-does-not-restart/{id}", ref checks, ref failures, report);
                }
            }
            // Shared team activities that guest P2 must complete by itself with ordinary input.
            foreach (string id in new[] { "sprint", "leaf", "balloon", "hop", "firefly", "treasure", "simon" }) {
                ReseatVisibleRoundStart(id, false, ref failures);
                Stage(host, 1, new Vector3(cx - 60, floor, cz - 60), false); // P1 closer can never satisfy a P2 collectable.
                // Baselines for this activity: both star ledgers, the guest's star total and the
                // host's shared progress. frames counts P2's movement frames.
                int oldApply = guestApplyStars, oldNaturalGuest = guestNaturalStars, oldGuestStars = guest.Stars, oldHost = host.SharedActivityProgress, frames = 0;
                CaptureScreen(guest, true, $"shared-{id}-guest-P2", id is "simon" or "hop", ref failures);
                if (id == "treasure") {
                    // The guest must get no exact target for either local player in the treasure
                    // hunt. Only personal hints are allowed.
                    Check(guest.SharedActivityTargetForLocal(1) is null
                          && guest.SharedActivityTargetForLocal(2) is null,
                        "treasure/no-precise-answer-arrow", ref checks, ref failures, report);
                    // The test avatar is steered with the host's treasure position. The point is
                    // placed 10 blocks from the treasure on P2's side, so P2 comes near without
                    // finishing.
                    var direction = guest.Player2.Position - host.TreasureHuntPos;
                    // When P2 is less than 0.1 blocks from the treasure horizontally (squared
                    // length under 0.01), the direction falls back to +X so Normalize gets a
                    // non-zero vector.
                    direction.Y = 0f; if (direction.LengthSquared() < 0.01f) direction = Vector3.UnitX;
                    var nearButNotComplete = host.TreasureHuntPos + Vector3.Normalize(direction) * 10f;
                    nearButNotComplete.Y = floor;
                    WalkGuestP2To(nearButNotComplete, 0.3f, 300, ref failures);
                    // Hints are personal, so after P2 walks closer its progress must differ from
                    // P1's.
                    Check(guest.SharedActivityProgressForLocal(1)
                             != guest.SharedActivityProgressForLocal(2),
                        "treasure/personal-warm-cold-hints", ref checks, ref failures, report);
                    CaptureScreen(guest, true, "shared-treasure-personal-warm-cold", true, ref failures);
                }
                bool simonProbe = id == "simon";
                if (simonProbe) {
                    simonRemembered = new List<int>();
                    // Each new value of SharedSimonFlashSerial marks one flash. Tracking the
                    // serial rather than the pad counts repeated notes in the melody.
                    simonSerial = guest.SharedSimonFlashSerial;
                    // Idle frames while the melody plays, stopping when input starts or after 120
                    // frames (12 seconds at 0.1 s per frame).
                    for (int frame = 0; guest.SimonActive && !guest.SimonInInput && frame < 120; frame++) {
                        Send(ref sequence);
                        if (guest.SharedSimonFlashSerial != simonSerial) {
                            simonSerial = guest.SharedSimonFlashSerial;
                            if (guest.SharedSimonFlashPad >= 0) simonRemembered.Add(guest.SharedSimonFlashPad);
                        }
                    }
                    // The guest must have seen as many flashes as the shared total, while its own
                    // copy of the answer sequence holds only -1 entries.
                    Check(guest.SimonInInput && simonRemembered.Count == guest.SharedActivityTotal,
                        "simon/guest-sees-entire-melody", ref checks, ref failures, report);
                    Check(guest.SimonSeq.All(note => note == -1),
                        "simon/answer-sequence-not-sent-to-guest", ref checks, ref failures, report);
                    // A walking lane 3 blocks toward -Z from pad 1. P2 moves along it so it does
                    // not step on pads in between.
                    var simonAir = guest.SimonPad(1) + Vector3.UnitZ * -3f;
                    if (simonRemembered.Count > 0) {
                        // (first + 1) % 3 picks a pad other than the first note. For example, a
                        // first pad of 2 gives 0.
                        int wrongPad = (simonRemembered[0] + 1) % 3;
                        // P2 enters the lane, moves along it to the wrong pad's column, then steps
                        // onto the pad.
                        WalkGuestP2To(simonAir, 0.3f, 300, ref failures);
                        WalkGuestP2To(guest.SimonPad(wrongPad) + Vector3.UnitZ * -3f, 0.3f, 300, ref failures);
                        WalkGuestP2To(guest.SimonPad(wrongPad), 0.3f, 300, ref failures);
                        Send(ref sequence);
                        // A wrong step must end the input phase and reset progress to zero, so the
                        // same puzzle replays.
                        Check(!guest.SimonInInput && guest.SharedActivityProgress == 0,
                            "simon/guest-wrong-step-replays-same-puzzle", ref checks, ref failures, report);
                        simonRemembered.Clear();
                        simonSerial = guest.SharedSimonFlashSerial;
                        // The observer records flashes inside every frame, including the frames
                        // spent walking back off the pad.
                        observeNetworkStep = ObserveSimonNetworkStep;
                        // P2 steps back into the lane while the melody replays. Flashes seen on
                        // the way are recorded by ObserveSimonNetworkStep.
                        WalkGuestP2To(guest.SimonPad(wrongPad) + Vector3.UnitZ * -3f, 0.3f, 300, ref failures);
                        for (int frame = 0; guest.SimonActive && !guest.SimonInInput && frame < 120; frame++)
                            Send(ref sequence);
                        observeNetworkStep = null;
                        Check(simonRemembered.Count == guest.SharedActivityTotal,
                            "simon/guest-observes-complete-replay-during-movement", ref checks, ref failures, report);
                        // For each remembered note, P2 returns to the lane at its current x, moves
                        // along the lane to the pad's x, and steps on. Three idle frames then let
                        // the press reach the host and the result come back.
                        foreach (int pad in simonRemembered) {
                            // Stops once the activity has ended, for example after the last
                            // correct note.
                            if (!guest.SharedActivityActive) break;
                            WalkGuestP2To(new Vector3(guest.Player2.Position.X, floor, simonAir.Z), 0.3f, 300, ref failures);
                            WalkGuestP2To(new Vector3(guest.SimonPad(pad).X, floor, simonAir.Z), 0.3f, 300, ref failures);
                            WalkGuestP2To(guest.SimonPad(pad), 0.3f, 300, ref failures);
                            for (int frame = 0; frame < 3; frame++)
                                Send(ref sequence);
						}
                    }
                } else {
                    // At most 1800 frames (180 seconds of game time) per activity. The loop also
                    // ends when the host reports the activity inactive or no target remains.
                    int frame = 0, loggedProgress = -1, choice = 0;
                    Vector3? heldStar = null;
                    while (host.SharedActivityActive && frame++ < 1800) {
                        // Treasure is steered with the host's position, as the report header
                        // declares. Every other activity uses the guest's own target for P2.
                        Vector3? target = id == "treasure" ? host.TreasureHuntPos : guest.SharedActivityTargetForLocal(2);
                        if (id == "sprint") {
                            // A sprint star is held until it disappears from the guest's star
                            // list, then the next visible target is taken. choice counts these
                            // selections and must end between 1 and the shared total.
                            if (heldStar is null || !guest.SprintStars.Contains(heldStar.Value)) {
                                var reason = heldStar.HasValue
                                    ? "previous-star-collected" : "first-visible-star";
                                heldStar = target;
                                if (heldStar.HasValue) choice++;
                                report.AppendLine($"sprint-target-choice/frame-{frame}: "
                                    + $"strategy=hold-visible-star-until-collected; reason={reason}; "
                                    + $"choice={choice}; target={heldStar}; progress={host.SharedActivityProgress}/{host.SharedActivityTotal}");
                            }
                            target = heldStar;
                        }
                        if (target is null) break;
                        // Sprint state is logged on frame 1 and every 100 frames after it,
                        // whenever progress changes, and whenever the timer is under 0.2 seconds.
                        if (id == "sprint") { if (frame % 100 == 1 || loggedProgress != host.SharedActivityProgress || host.SharedActivityTimer < 0.2f) {
                                report.AppendLine($"sprint-active/frame-{frame}: progress={host.SharedActivityProgress}/{host.SharedActivityTotal}; timer={host.SharedActivityTimer:0.000}; guest-P2={guest.Player2.Position}; target={target.Value}; dxz={new Vector2(target.Value.X - guest.Player2.Position.X, target.Value.Z - guest.Player2.Position.Z).Length():0.000}; dy={target.Value.Y - guest.Player2.Position.Y:0.000}; remaining={host.SprintStars.Count}"); loggedProgress = host.SharedActivityProgress; } }
                        // Only guest P2 moves. Host P1 and guest P1 send idle input.
                        RunNetworkStep(Idle(), Idle(), InputAtTarget(guest, 2, target.Value), null, hotbar: false, ref failures);
                        frames++;
                    }
                    if (id == "sprint") Check(choice > 0 && choice <= host.SharedActivityTotal, "sprint/controller-keeps-selected-star-until-shared-collection", ref checks, ref failures, report);
                }
                report.AppendLine($"shared-end/{id}: progress={host.SharedActivityProgress}/{host.SharedActivityTotal}; timer={host.SharedActivityTimer:0.000}; active={host.SharedActivityActive}; won={host.SharedActivityWon}; guest-progress={guest.SharedActivityProgress}/{guest.SharedActivityTotal}; guest-timer={guest.SharedActivityTimer:0.000}; guest-won={guest.SharedActivityWon}; movement-frames={frames}; reward-delta={guestApplyStars - oldApply}");
                if (id == "sprint") {
                    // Picks P2's position from the inputs the host last read, to compare what the
                    // host received with where the guest shows P2.
                    var remoteP2 = currentPeerInputs.Where(peer => peer.Input.LocalFigureFinders is not null)
                        .SelectMany(peer => peer.Input.LocalFigureFinders ?? []).Where(player => player.LocalSlot is 2)
                        .Select(player => player.Pos).FirstOrDefault();
                    report.AppendLine($"sprint-feet: host-received-P2={remoteP2}; guest-P2={guest.Player2.Position}; remote-avatars={guest.RemotePlayers.Count}; guest-own-P2-metadata={guestOwnSecondaryMetadata}; remaining={host.SprintStars.Count}");
                    foreach (var target in host.SprintStars) report.AppendLine($"sprint-remaining: target={target}; dxz={new Vector2(target.X - guest.Player2.Position.X, target.Z - guest.Player2.Position.Z).Length():0.000}; dy={target.Y - guest.Player2.Position.Y:0.000}");
                }
                // Both sides must end the activity as won.
                Check(!host.SharedActivityActive && !guest.SharedActivityActive && host.SharedActivityWon && guest.SharedActivityWon, $"shared/guest-P2-completes-team-goal/{id}", ref checks, ref failures, report);
                // Progress must have grown on the host and must match on both sides.
                Check(host.SharedActivityProgress > oldHost && host.SharedActivityProgress == guest.SharedActivityProgress, $"shared/guest-P2-progress-reaches-host-and-guest/{id}", ref checks, ref failures, report);
                // The snapshot reward for a completed team activity must be exactly 5 stars.
                Check(guestApplyStars - oldApply == 5, $"shared/exact-five-star-team-reward/{id}", ref checks, ref failures, report);
                // Ledger check: the guest's total star change must equal snapshot stars plus stars
                // earned during its own updates.
                Check(guest.Stars - oldGuestStars == guestApplyStars - oldApply + guestNaturalStars - oldNaturalGuest, $"shared/reward-ledger-balances/{id}", ref checks, ref failures, report);
                int afterApply = guestApplyStars;
                // Two more frames carry the completed snapshot again. The snapshot ledger must not
                // grow.
                Send(ref sequence); Send(ref sequence);
                Check(guestApplyStars == afterApply, $"shared/repeated-completed-snapshots-no-extra-reward/{id}", ref checks, ref failures, report);
                if (id == "simon") {
                    CaptureScreen(guest, true, "shared-simon-team-result", true, ref failures);
                }
            }
            // Index of the stone placeable, used as HotbarSet when placing. It is -1 if the
            // registry has no stone block.
            stone = PlaceableRegistry.All.FindIndex(p => p.IsBlock && p.Block == BlockType.Stone);
            // Run 0 has the guest place two blocks against the host's one, so the guest wins. Run
            // 1 has one block each, a tie. Cells shift 12 blocks per run so the second run uses
            // untouched ground.
            for (int tie = 0; tie < 2; tie++) {
                ReseatVisibleRoundStart("build", false, ref failures);
                probe = tie == 0 ? "build-win" : "build-tie";
                while (host.GameCountdown > 0f && host.BuildContestActive) Send(ref sequence);
                // Baselines for the win reward, the fresh-placement count and the applier's
                // operation count.
                int oldWin = guestApplyStars, oldReplayedPlacements = acceptedBuildPlacements, oldAppliedEdits = acceptedEdits;
                PlaceBuildBlock(host, 1, cx + 12 + tie * 12, cz + 12, ref failures);  // actual block
                PlaceBuildBlock(guest, 2, cx + 16 + tie * 12, cz + 12, ref failures); // second tie cell
                if (tie == 0) PlaceBuildBlock(guest, 2, cx + 18, cz + 12, ref failures); // guest private win
                // The host must score 1 for P1, and guest P2 must score 2 in run 0 or 1 in run 1.
                Check(host.BuildContestScoreForLocal(1) == 1 && guest.BuildContestScoreForLocal(2) == (tie == 0 ? 2 : 1),
                    $"build/host-and-guest-P2-authoritative-scores/{tie}", ref checks, ref failures, report);
                int replayScore = guest.BuildContestScoreForLocal(2);
                // hotbar: true makes this frame resend the last accepted guest stone delta. The
                // score must not move.
                RunNetworkStep(Idle(), Idle(), Idle(), null, hotbar: true, ref failures);
                Check(guest.BuildContestScoreForLocal(2) == replayScore,
                    $"build/replayed-accepted-edit-does-not-score-twice/{tie}", ref checks, ref failures, report);
                report.AppendLine($"build-accepted/{tie}: fresh-contest-placements={acceptedBuildPlacements - oldReplayedPlacements}; all-applier-operations={acceptedEdits - oldAppliedEdits}; host-score={host.BuildContestScoreForLocal(1)}; guest-P2-score={guest.BuildContestScoreForLocal(2)}");
                // The replayed cell is already stone before it is applied, so it is not counted.
                // That leaves exactly 2 or 1 fresh placements.
                Check(acceptedBuildPlacements - oldReplayedPlacements == (tie == 0 ? 2 : 1),
                    $"build/exact-accepted-fresh-guest-placement-count/{tie}", ref checks, ref failures, report);
                CaptureScreen(guest, true, "build-guest-P2-" + (tie == 0 ? "wins" : "tie"), true, ref failures);
                // Idle frames until the contest timer ends it, at most 1000.
                for (int frame = 0; host.BuildContestActive && frame < 1000; frame++) Send(ref sequence);
                // The expected winner is guest P2's participant id for a win and 0 for a tie.
                int winner = tie == 0 ? Simulation.MiniGameParticipantId(client.MySlot, 2) : 0;
                Check(!host.BuildContestActive && !guest.BuildContestActive && host.BuildContestWinnerId == winner && guest.BuildContestWinnerId == winner,
                    $"build/natural-timer-resolves-guest-win-or-tie/{tie}", ref checks, ref failures, report);
                // A win pays 3 stars through the snapshot and a tie pays none.
                Check(guestApplyStars - oldWin == (tie == 0 ? 3 : 0), $"build/exact-win-or-tie-reward/{tie}", ref checks, ref failures, report);
                // Two repeated result frames must not pay again.
                int oldApply = guestApplyStars; Send(ref sequence); Send(ref sequence); Check(guestApplyStars == oldApply, $"build/repeated-result-no-extra-reward/{tie}", ref checks, ref failures, report);
                Check(guest.CanManageActiveMiniGame, $"build/completed-round-unlocks-next-catalog-request/{tie}", ref checks, ref failures, report);
            }
            ReseatVisibleRoundStart("race", false, ref failures);
            // Idle frames until the race countdown is over.
            probe = "race-guest-P2"; while (host.RaceCountdown > 0f && host.RaceActive) Send(ref sequence);
            // Host P1 and guest P1 are moved away, and P2 stands at the start the host assigns to
            // the guest's P2.
            Stage(host, 1, new Vector3(cx - 60, floor, cz - 60), false); Stage(guest, 1, new Vector3(cx + 55, floor, cz + 55), false);
            Stage(guest, 2, host.RaceStartForLocal(client.MySlot, 2), false);
            int oldRace = guestApplyStars;
            // P2 walks toward the finish for at most 400 frames.
            for (int frame = 0; host.RaceActive && frame < 400; frame++) RunNetworkStep(Idle(), Idle(), InputAtTarget(guest, 2, host.RaceFinish), null, hotbar: false, ref failures);
            // The host and the guest must both record guest P2's race participant id as the
            // winner.
            Check(!host.RaceActive && !guest.RaceActive && host.RaceWinner == Simulation.RaceParticipantId(client.MySlot, 2) && guest.RaceWinner == host.RaceWinner, "race/guest-P2-can-finish-and-win", ref checks, ref failures, report);
            Check(guestApplyStars - oldRace == 3, "race/guest-P2-win-rewards-own-computer-once", ref checks, ref failures, report);
            report.AppendLine($"race-P2-result: name={guest.RaceWinnerName}; expected={guest.PlayerName} · P2; owner-metadata={guestOwnSecondaryMetadata}; winner={guest.RaceWinner}");
            // The winner name must be the guest's player name followed by " · P2", built once on
            // the host side.
            Check(guest.RaceWinnerName == $"{guest.PlayerName} · P2",
                "race/guest-P2-result-uses-authentic-secondary-name-once", ref checks, ref failures, report);
            // Repeated result frames must leave the snapshot ledger unchanged.
            int afterRace = guestApplyStars; Send(ref sequence); Send(ref sequence); Check(guestApplyStars == afterRace, "race/repeated-guest-P2-result-no-extra-reward", ref checks, ref failures, report);
            CaptureScreen(guest, true, "race-guest-P2-result", true, ref failures);
            ReseatVisibleRoundStart("top", false, ref failures);
            // Idle frames until the top-race countdown is over.
            probe = "top-guest-P2"; while (host.GameCountdown > 0f && host.TopRaceActive) Send(ref sequence);
            Stage(host, 1, new Vector3(cx - 60, floor, cz - 60), false);
            Stage(guest, 1, new Vector3(cx + 55, floor, cz + 55), false);
            int oldTop = guestApplyStars;
            // A single flight toggle on P2's input must put P2 into flying, through the ordinary
            // input path.
            RunNetworkStep(Idle(), Idle(), new FrameInput { HotbarSet = -1, ToggleFly = true }, null, hotbar: false, ref failures);
            Check(guest.Player2.Flying, "top/guest-P2-toggles-real-flight-input", ref checks, ref failures, report);
            // P2 moves toward the top goal. InputAtTarget sets Jump while the goal is above.
            for (int frame = 0; host.TopRaceActive && frame < 400; frame++) RunNetworkStep(Idle(), Idle(), InputAtTarget(guest, 2, guest.TopGoal), null, hotbar: false, ref failures);
            Check(!host.TopRaceActive && !guest.TopRaceActive && host.TopRaceWinnerId == Simulation.MiniGameParticipantId(client.MySlot, 2) && guest.TopRaceWinnerId == host.TopRaceWinnerId, "top/ordinary-guest-P2-input-wins-shared-round", ref checks, ref failures, report);
            // A top-race win must pay exactly 3 stars through the snapshot.
            Check(guestApplyStars - oldTop == 3, "top/guest-P2-win-rewards-own-computer-once", ref checks, ref failures, report);
            int afterTop = guestApplyStars; Send(ref sequence); Send(ref sequence); Check(guestApplyStars == afterTop, "top/repeated-guest-P2-result-no-extra-reward", ref checks, ref failures, report);
            CaptureScreen(guest, true, "top-guest-P2-result", true, ref failures);
            ReseatVisibleRoundStart("sprint", false, ref failures);
            // The shared round id before the host restarts the round through its own instructions
            // screen.
            int activeRound = host.SharedActivityRoundId;
            OpenActiveGameInstructions(host);
            // Presses the restart button by its label through the UI router.
            PressButton(host, "↻ Lopend spel opnieuw", ref failures);
            Send(ref sequence);
            // The restart must raise the round id, the guest must take the same id, and the
            // activity must still run on the guest.
            Check(host.SharedActivityRoundId > activeRound && guest.SharedActivityRoundId == host.SharedActivityRoundId
                  && guest.SharedActivityActive, "lifecycle/host-restart-shared-new-round", ref checks, ref failures, report);
            OpenActiveGameInstructions(guest);
            // The guest's instructions overlay is painted so its buttons are routed. Neither the
            // stop label nor the restart label may appear among them.
            PaintActiveOverlay(guest); PickActiveScreenButtons(guest, out var lifecycleButtons, out int _, out _);
            Check(!lifecycleButtons.Any(button => button.Label is "Stop lopend spel" or "↻ Lopend spel opnieuw"),
                "lifecycle/guest-cannot-stop-or-restart-team-round", ref checks, ref failures, report);
            AuditAllesDicht(guest);
            EndActiveGames(ref failures);
            ReseatVisibleRoundStart("firefly", false, ref failures);
            // Disposing the client closes the real connection. The server must drop to zero peers
            // within 3 seconds.
            client.Dispose();
			Check(SpinWait.SpinUntil(() => server.ConnectedCount == 0, 3000), "lifecycle/real-peer-disconnects", ref checks, ref failures, report);
            // The host forgets the peer's players, as it would after a disconnect.
            host.SyncClientFigureFinders([]); host.RemotePlayers.Clear();
            float oldTimer = host.SharedActivityTimer; int oldProgress = host.SharedActivityProgress;
            // Ten host updates of 0.1 s, one second in total, with no partner connected.
            for (int i = 0; i < 10; i++) host.Update(Idle(), 0.1f);
            // The shared round must stay active but wait, with timer and progress frozen at their
            // earlier values.
            Check(host.SharedActivityActive && host.SharedActivityWaitingForPartner && host.SharedActivityTimer == oldTimer && host.SharedActivityProgress == oldProgress, "lifecycle/shared-round-waits-with-clock-and-progress-paused", ref checks, ref failures, report);
            // The guest goes back to a non-LAN role. It must then run no game and hold no shared
            // control.
            guest.SetLanRaceRole(false, false, 1);
            Check(!guest.AnyMiniGameActive && !guest.SharedActivityControlled, "lifecycle/disconnected-guest-clears-shared-control", ref checks, ref failures, report);
            // Deliberately exercised require both layers; a routing-only run is not considered successful.
            Check(tcpFrames > 100 && movementFrames > 50, "coverage/ordinary-input-and-real-tcp-frames", ref checks, ref failures, report);
            // Totals for the whole run, plus elapsed wall-clock time.
            report.AppendLine($"real-tcp-frames={tcpFrames}; ordinary-movement-frames={movementFrames}; accepted-guest-world-operations={acceptedEdits}; fresh-accepted-guest-contest-placements={acceptedBuildPlacements}; elapsed-seconds={clock.Elapsed.TotalSeconds:0.00}");
            report.AppendLine("coverage-limit=controlled arena and start translations; no physical Windows input, human two-computer session or every possible terrain. Other nine full outcomes are required companion probes, not claimed from this probe's start-request checks.");

            // An input with no movement. HotbarSet -1 leaves the hotbar selection unchanged.
            FrameInput Idle() => new FrameInput { HotbarSet = -1 };

            // Counts the check and any failure, and writes the named result to the report.
            // Failures are also printed to the console.
            void Check(bool ok, string name, ref int checks, ref int failures, StringBuilder report)
            {
                checks++;
                if (!ok) failures++;
                string line = name + ": " + (ok ? "OK" : "FAIL");
                report.AppendLine(line);
                if (!ok) Console.WriteLine(line);
            }

            // Flattens a dry arena around the spawn and strips everything that could change a
            // frame on its own, so both peers start from identical ground.
            void Emotes(Simulation sim, int players)
            {
                AuditAllesDicht(sim);
                // Sets how many local players the simulation runs: 1 on the host, 2 on the guest.
                sim.SetLocalPlayers(players);
                sim.WelcomeOpen = sim.DistantTerrain = sim.DiscoveryHelperEnabled = false;
                sim.HudEssentialsMode = true;
                sim.HudControlsHintEnabled = false;
                sim.BuildAssistEnabled = false;
                sim.Quests.Clear(); sim.Entities.Clear(); sim.Particles.Clear();
                // Clear weather is forced and locked, and the day clock is set to 0.5, so both
                // peers render and behave alike.
                sim.Weather.ForceState(Weather.Kind.Clear); sim.Weather.Locked = true;
                sim.Time.Day = 0.5f;
                sim.AirplaneAlive = sim.AirplaneTier2Alive = sim.HelicopterAlive = sim.RocketAlive = false;
                sim.BalloonAlive = sim.BoatAlive = sim.TrainCartAlive = false;
                sim.DockedBoats.Clear(); sim.ChallengeRings.Clear(); sim.SkyRings.Clear();
                // The square spans 2 × 76 + 1 = 153 blocks per side around the centre. The area is
                // loaded first so Set can write into it.
                int r = PlaytestArenaRadius;
                sim.World.EnsureArea(cx - r, cz - r, cx + r, cz + r);
                // Each column gets stone one block below floor and air all the way to the world
                // top, so players walk at y = floor.
                for (int z = cz - r; z <= cz + r; z++)
                    for (int x = cx - r; x <= cx + r; x++)
                        for (int y = floor - 1; y < sim.World.Height; y++)
                            sim.World.Set(x, y, z, y == floor - 1 ? BlockType.Stone : BlockType.Air);
            }

            // Puts a local player on its feet at a spot, level and facing +Z.
            void Stage(Simulation sim, int local, Vector3 feet, bool flying) => RespawnLocalPlayer(sim, local, feet, flying);

            // Ordinary walking input for one local player: the view turns to the target and the
            // player walks forward, jumping up steps and flying up when the target is higher.
            FrameInput InputAtTarget(Simulation sim, int local, Vector3 target)
            {
                // Turns the local player's camera toward the target and returns a forward step.
                // The camera is written back so the simulation moves in that direction.
                var player = LocalPlayerOf(sim, local);
                var camera = CameraOfLocal(sim, local);
                var delta = target - player.Position;
                // Yaw is atan2(dx, dz), so a target straight ahead on +Z gives 0, and a target 3
                // blocks east on the same z gives π/2.
                camera.Yaw = MathF.Atan2(delta.X, delta.Z);
                camera.Pitch = 0f;
                SetCameraOfLocal(sim, local, camera);
                float flat = new Vector2(delta.X, delta.Z).Length();
                // Moves only while more than 0.2 blocks away horizontally, and jumps when the
                // target is more than 0.6 blocks higher.
                return new FrameInput { HotbarSet = -1, MoveF = flat > 0.2f ? 1f : 0f, Jump = delta.Y > 0.6f };
            }

            // The host's authoritative snapshot of this frame, as the LAN host sends it.
            NetSnapshot HostSnapshot()
            {
                // Host state copied into the snapshot: world identity, race state and coop state.
                var snapshot = new NetSnapshot
                {
                    HasWorldIdentity = true, ProtocolVersion = 45, WorldSeed = host.World.Seed, WorldHeight = host.World.Height,
                    WorldBaselineFingerprint = host.World.GeneratedBaselineFingerprint,
                    HasCompetitionState = true, RaceRoundId = host.RaceRoundId, RaceActive = host.RaceActive, RaceStart = host.RaceStart,
                    RaceFinish = host.RaceFinish, RaceCountdown = host.RaceCountdown, RaceElapsed = host.RaceElapsed, RaceWinner = host.RaceWinner,
                    HasCoopState = true, CoopActive = host.CoopChallengeActive, CoopGoal = host.CoopGoal, CoopCollected = host.CoopCollected,
                    CoopTimer = host.CoopTimer, CoopWon = host.CoopWon,
                };
                snapshot.CoopGems.AddRange(host.CoopGems);
                // Host edits go out exactly once.
                snapshot.BlockDeltas.AddRange(hostEdits);
                // Cleared right after copying, so no delta is broadcast twice.
                hostEdits.Clear();
                // Host P1 always goes in as slot 1.
                snapshot.Players.Add(new NetRemotePlayer { Slot = 1, PeerSlot = 1, LocalSlot = 1, Name = host.PlayerName, Pos = host.Player.Position, Yaw = host.Camera.Yaw, Pitch = host.Camera.Pitch });
                snapshot.Players.AddRange(host.RemotePlayers);
                foreach (var (peerSlot, peerName, peerInput) in currentPeerInputs)
                {
                    // Inputs from a different world, or without local figure data, add no
                    // secondary players.
                    if (!peerInput.MatchesWorld(host.World) || peerInput.LocalFigureFinders == null) continue;
                    foreach (NetFigureFinder finder in peerInput.LocalFigureFinders)
                    {
                        // Only local slots 2 to 4 become secondary players. Slot 1 is already in
                        // RemotePlayers.
                        if (finder.LocalSlot < 2 || finder.LocalSlot > 4) continue;
                        snapshot.Players.Add(new NetRemotePlayer
                        {
                            Slot = Simulation.SecondaryPlayerNetworkSlot(peerSlot, finder.LocalSlot), PeerSlot = peerSlot, LocalSlot = finder.LocalSlot,
                            Name = peerName + " · P" + finder.LocalSlot, Pos = finder.Pos, Yaw = finder.Yaw, Pitch = finder.Pitch,
                        });
                    }
                }
                // The host fills seating, posture, mini-game, coop switch and shared activity
                // state into the snapshot.
                host.CaptureSeating(snapshot);
                host.PopulatePlayerPosture(snapshot, currentPeerInputs);
                host.CaptureMultiplayerMiniGame(snapshot);
                host.CaptureCoopSwitches(snapshot);
                host.CaptureSharedActivity(snapshot);
                return snapshot;
            }

            // One lock-step TCP frame: guest update, guest input sent, host reads it and applies
            // it, host update, snapshot broadcast, guest applies it. replayBuild sends the last
            // accepted guest build again. A frame that times out counts as a failure.
            void RunNetworkStep(FrameInput hostInput, FrameInput guestInput, FrameInput guest2Input, NetMiniGameRequest? replayRequest,
                bool hotbar, ref int failures)
            {
                // The hotbar parameter is used only as this replay flag.
                bool replayBuild = hotbar;
                try
                {
                    // Stars gained during the guest's own update are measured here and kept apart
                    // from snapshot rewards.
                    int starsBefore = guest.Stars;
                    // Host changes are captured only during the guest's update.
                    captureGuestEdits = true;
                    guest.Update(guestInput, 0.1f);
                    guest.UpdatePlayer2(in guest2Input, 0.1f);
                    captureGuestEdits = false;
                    int ambientStars = guest.Stars - starsBefore;
                    guestNaturalStars += ambientStars;
                    if (ambientStars != 0)
                        report.AppendLine($"ambient/{probe}: delta={ambientStars}; day={guest.DayNumber}; clock={guest.Time.Day:0.000000}; craft={guest.LastCraft}; achievement={guest.LastAchievement}");
                    // The guest's queued changes are copied and the queue cleared, so each change
                    // is sent once.
                    var edits = new List<NetBlockDelta>(guestEdits);
                    guestEdits.Clear();
                    // On a replay frame the last accepted stone delta is resent alongside this
                    // frame's own edits.
                    if (replayBuild && lastGuestBuild.HasValue) edits.Add(lastGuestBuild.Value);
                    var input = new NetInput
                    {
                        HotbarSet = -1, Pos = guest.Player.Position, CamYaw = guest.Camera.Yaw, CamPitch = guest.Camera.Pitch,
                        LocalFigureFinders = guest.CaptureLocalFigureFinders(), BlockDeltas = edits,
                        HasWorldIdentity = true, ProtocolVersion = 45, WorldSeed = guest.World.Seed,
                        WorldBaselineFingerprint = guest.World.GeneratedBaselineFingerprint,
                        EntityActionSequence = ++sequence,
                        MiniGameRequest = replayRequest.HasValue ? replayRequest : guest.CaptureNetworkMiniGameRequest(),
                    };
                    // A send that fails aborts the frame as a network failure.
                    if (!client.SendInput(input)) throw new IOException("TCP guest input was not sent.");
                    List<(int, string, NetInput)> batch = null;
                    // Only the batch holding this frame's sequence counts, so the host never
                    // updates on stale input.
                    if (!SpinWait.SpinUntil(() =>
                        {
                            // Polls the server for up to 1.5 seconds and accepts only a batch that
                            // holds this guest's input carrying the current sequence number.
                            var inputs = server.ReadAllInputs();
                            if (!inputs.Any(peer => peer.Item1 == client.MySlot && peer.Item3.EntityActionSequence == sequence)) return false;
                            batch = inputs;
                            return true;
                        }, 1500))
                        throw new IOException("TCP host did not receive the current frame.");
                    // Kept so HostSnapshot can build secondary players and posture from the same
                    // batch.
                    currentPeerInputs = batch.Select(peer => (peer.Item1, peer.Item2, peer.Item3)).ToArray();
                    // Remote avatars are rebuilt from scratch every frame, so a disconnected peer
                    // disappears.
                    host.SyncClientFigureFinders(batch);
                    host.RemotePlayers.Clear();
                    foreach (var (peerSlot, peerName, peerInput) in batch)
                    {
                        // Inputs from a different world are skipped entirely: no avatar, no
                        // request and no edits.
                        if (!peerInput.MatchesWorld(host.World)) continue;
                        host.RemotePlayers.Add(new NetRemotePlayer { Slot = peerSlot, PeerSlot = peerSlot, LocalSlot = 1, Name = peerName, Pos = peerInput.Pos, Yaw = peerInput.CamYaw, Pitch = peerInput.CamPitch });
                        // Game requests are handled before block edits in the same frame.
                        if (peerInput.MiniGameRequest.HasValue) host.HandleNetworkMiniGameRequest(peerSlot, peerInput.MiniGameRequest.Value);
                        // Build cells are chosen while they are still Air or Water, before the
                        // deltas are applied.
                        var buildCells = (peerInput.BlockDeltas ?? new List<NetBlockDelta>())
                            .Where(d => d.BuildLocalSlot != 0 && d.BuildRoundId == host.MultiplayerMiniGameRoundId && d.Block == BlockType.Stone
                                && host.World.Get(d.X, d.Y, d.Z) is BlockType.Air or BlockType.Water)
                            .Select(d => (d.X, d.Y, d.Z)).Distinct().ToArray();
                        // The applier returns how many operations it accepted and writes the
                        // resulting host-side deltas into hostEdits for this frame's snapshot.
                        acceptedEdits += LanWorldAuthority.ApplyClientBlockDeltas(host, peerInput.BlockDeltas, hostEdits, peerInput.Pos, peerSlot, peerInput.LocalFigureFinders);
                        // Counts only chosen cells that are stone after applying. A replayed cell
                        // that was already stone was never chosen, so it does not count twice.
                        acceptedBuildPlacements += buildCells.Count(cell => host.World.Get(cell.X, cell.Y, cell.Z) == BlockType.Stone);
                        // On normal frames the last stone delta sent is remembered for a later
                        // replay. Replay frames leave it unchanged.
                        if (!replayBuild && peerInput.BlockDeltas != null)
                            foreach (NetBlockDelta delta in peerInput.BlockDeltas)
                                if (delta.Block == BlockType.Stone) lastGuestBuild = delta;
                    }
                    // The host updates only after this frame's guest input has been applied.
                    host.Update(hostInput, 0.1f);
                    server.Broadcast(HostSnapshot());
                    NetSnapshot received = null;
                    // Waits up to 1.5 seconds for the snapshot of this frame.
                    if (!SpinWait.SpinUntil(() => (received = client.ConsumeLatest()) != null, 1500))
                        throw new IOException("TCP guest did not receive the current snapshot.");
                    guest.RemotePlayers.Clear();
                    // True when the snapshot carries the guest's own P2 with the guest's slot and
                    // the " · P2" name.
                    guestOwnSecondaryMetadata = received.Players.Any(player =>
                        player.PeerSlot == client.MySlot && player.LocalSlot == 2 && player.Name == guest.PlayerName + " · P2");
                    guest.RemotePlayers.AddRange(received.Players.Where(player => player.PeerSlot != client.MySlot));
                    // Block deltas are applied before the shared game state. Only the star change
                    // caused by the game state is credited to the snapshot ledger.
                    received.ApplyBlockDeltas(guest);
                    starsBefore = guest.Stars;
                    received.ApplySharedMiniGames(guest, client.MySlot);
                    int snapshotStars = guest.Stars - starsBefore;
                    guestApplyStars += snapshotStars;
                    if (snapshotStars != 0)
                        report.AppendLine($"snapshot-reward/{probe}: delta={snapshotStars}; stars={starsBefore}->{guest.Stars}; active={guest.ActiveMiniGameId}");
                    tcpFrames++;
                    // Counts as movement when any of the three inputs has non-zero MoveF.
                    if (hostInput.MoveF != 0f || guestInput.MoveF != 0f || guest2Input.MoveF != 0f) movementFrames++;
                    // The optional observer runs after the snapshot has been applied, so it sees
                    // the guest's updated state.
                    observeNetworkStep?.Invoke();
                }
                catch (IOException error)
                {
                    // A timeout or send failure costs one failure and ends only this frame. The
                    // probe continues.
                    failures++;
                    report.AppendLine($"network-frame/{probe}: FAIL {error.Message}");
                }
            }

            // A frame in which nobody gives input.
            void Send(ref int frameSequence) => RunNetworkStep(Idle(), Idle(), Idle(), null, false, ref failures);

            // Walks guest P2 by ordinary input until it stands within tolerance of the target.
            void WalkGuestP2To(Vector3 target, float tolerance, int maxFrames, ref int failures)
            {
                // Returns as soon as P2 is within tolerance horizontally. Height is not compared.
                for (int frame = 0; frame < maxFrames; frame++)
                {
                    var feet = guest.Player2.Position;
                    if (new Vector2(target.X - feet.X, target.Z - feet.Z).Length() <= tolerance) return;
                    RunNetworkStep(Idle(), Idle(), InputAtTarget(guest, 2, target), null, false, ref failures);
                }
                // Running out of frames counts as one failure, with the target and P2's feet in
                // the report.
                failures++;
                report.AppendLine($"walk-P2/{probe}: FAIL target={target} feet={guest.Player2.Position}");
            }

            // Ends every round on both computers and lets the end reach the guest.
            void EndActiveGames(ref int failures)
            {
                // The host ends first. Three idle frames let the end reach the guest before the
                // guest ends its own games.
                host.EndActiveMiniGames();
                for (int frame = 0; frame < 3; frame++) RunNetworkStep(Idle(), Idle(), Idle(), null, false, ref failures);
                guest.EndActiveMiniGames();
                if (host.AnyMiniGameActive || guest.AnyMiniGameActive)
                {
                    failures++;
                    report.AppendLine($"end-games/{probe}: FAIL host={host.ActiveMiniGameId} guest={guest.ActiveMiniGameId}");
                }
            }

            // A fresh round of one game, asked for by guest P2 through the real catalogue
            // request: both players stand at the arena, the request travels over TCP and the
            // round must run on both computers. Returns the request so it can be replayed.
            NetMiniGameRequest? ReseatVisibleRoundStart(string id, bool allowWrongOpeningAnswer, ref int failures)
            {
                EndActiveGames(ref failures);
                // The phase name becomes "start-<id>" for this round start.
                probe = "start-" + id;
                Stage(host, 1, new Vector3(cx + 0.5f, floor, cz + 0.5f), false);
                Stage(guest, 2, new Vector3(cx + 8.5f, floor, cz + 0.5f), false);
                // The guest asks through the catalogue as P2 would. For an ordinary game this
                // yields a request to send to the host.
                guest.FollowGameVenue(id);
                var request = guest.CaptureNetworkMiniGameRequest();
                // The request travels in its own frame. Up to 30 idle frames then wait until both
                // sides run the game.
                if (request.HasValue) RunNetworkStep(Idle(), Idle(), Idle(), request, false, ref failures);
                for (int frame = 0; frame < 30 && !(host.ActiveMiniGameId == id && guest.ActiveMiniGameId == id); frame++)
                    RunNetworkStep(Idle(), Idle(), Idle(), null, false, ref failures);
                // Build and simon may open with a wrong first answer; any other game must not
                // show progress before P2 has moved.
                bool started = request.HasValue && host.ActiveMiniGameId == id && guest.ActiveMiniGameId == id
                    && (allowWrongOpeningAnswer || host.SharedActivityProgress == 0);
                // Fails when no request was produced, when either side runs another game, or when
                // progress shows too early.
                Check(started, $"start/guest-P2-request-starts-on-both/{id}", ref checks, ref failures, report);
                return request;
            }

            // Renders guest P2's own view (or P1's) to both surfaces and saves both pictures.
            void CaptureScreen(Simulation sim, bool secondPlayer, string name, bool hud, ref int failures)
            {
                // Selects P2's camera when secondPlayer is true, otherwise P1's.
                int local = secondPlayer ? 2 : 1;
                foreach (var (surface, suffix) in new[] { (fullhd, "fullhd"), (fivek, "5k") })
                {
                    try
                    {
                        var camera = CameraOfLocal(sim, local);
                        // The world around the camera is loaded before rendering, and cloud time
                        // is pinned to 40 for each pass.
                        renderer.Prewarm(sim.World, camera.Eye, camera.Far);
                        renderer.SetCloudTimeForHarness(40f);
                        // Renders the full surface for the chosen local player. The hud flag turns
                        // both HUD options on or off together.
                        renderer.RenderPass(surface, sim, true, 0, 0, surface.Width, surface.Height, hud, hud, local);
                        SaveRgbaAsPng(surface.Capture(), surface.Width, surface.Height, Path.Combine(directory, $"{name}-{suffix}.png"));
                    }
                    catch (Exception error) { failures++; report.AppendLine($"capture/{name}-{suffix}: FAIL {error.Message}"); }
                }
                capturedPages.Add(name.GetHashCode());
            }

            // Places one stone block by ordinary input: the local player stands beside the cell,
            // looks down at the floor there and presses place with stone in hand.
            void PlaceBuildBlock(Simulation sim, int local, int x, int z, ref int failures)
            {
                // The player stands centred on the cell's x, 1.5 blocks toward -Z from the cell's
                // centre.
                Stage(sim, local, new Vector3(x + 0.5f, floor, z - 1.5f), false);
                var camera = CameraOfLocal(sim, local);
                // Aims just below floor height at the cell centre, at the top of the stone laid
                // below the walking level, so placing fills the cell at y = floor.
                PointCameraAt(ref camera, camera.Eye, new Vector3(x + 0.5f, floor - 0.01f, z + 0.5f));
                SetCameraOfLocal(sim, local, camera);
                var place = new FrameInput { HotbarSet = stone, Place = true };
                // The place input goes to the right slot: host P1, guest P2, or else guest P1.
                if (ReferenceEquals(sim, host)) RunNetworkStep(place, Idle(), Idle(), null, false, ref failures);
                else if (local == 2) RunNetworkStep(Idle(), Idle(), place, null, false, ref failures);
                else RunNetworkStep(Idle(), place, Idle(), null, false, ref failures);
                // An idle frame lets the edit reach the other side before the result is checked.
                RunNetworkStep(Idle(), Idle(), Idle(), null, false, ref failures);
                // Only the simulation that placed the block is checked for stone at the cell.
                if (sim.World.Get(x, floor, z) != BlockType.Stone)
                {
                    failures++;
                    report.AppendLine($"build-place/{probe}: FAIL P{local} at {x},{floor},{z}");
                }
            }

            // Paints the open screen so its buttons are routed.
            void PaintActiveOverlay(Simulation sim) => BuildActiveScreenImage(sim, settings, out _, out _);

            // Clicks a button of the open screen through the router, as a player would.
            void PressButton(Simulation sim, string label, ref int failures)
            {
                // Painting first makes the buttons routable. The first button with exactly this
                // label is invoked.
                PaintActiveOverlay(sim);
                if (PickActiveScreenButtons(sim, out var buttons, out _, out _) && buttons.FirstOrDefault(b => b.Label == label) is { } button)
                    UiRouter.InvokeButton(sim, settings, button);
                else { failures++; report.AppendLine($"press/{label}: FAIL button missing"); }
            }

            // Records every pad the guest sees flash while P2 keeps moving.
            void ObserveSimonNetworkStep()
            {
                // Unchanged serial means no new flash. A new serial with a negative pad is skipped
                // without recording a note.
                if (guest.SharedSimonFlashSerial == simonSerial) return;
                simonSerial = guest.SharedSimonFlashSerial;
                if (guest.SharedSimonFlashPad >= 0) simonRemembered.Add(guest.SharedSimonFlashPad);
            }
        } catch (Exception ex) { failures++; string text = "exception: " + ex; report.AppendLine(text); Console.WriteLine(text); }
        // failures includes check failures as well as network, walking, capture, build and
        // exception failures.
        string summary = $"allGamesLanPlaytest: checks={checks} failures={failures} status={(failures == 0 ? "OK" : "FAIL")}";
        report.AppendLine(summary); Console.WriteLine(summary);
        // The report is written as UTF-8 into the output directory.
        File.WriteAllText(Path.Combine(directory, "report.txt"), report.ToString(), Encoding.UTF8);
        // Exit code 0 only when nothing failed, 2 otherwise.
        return failures == 0 ? 0 : 2;
    }
}
}
