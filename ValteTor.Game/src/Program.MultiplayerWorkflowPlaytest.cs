/*
 * Runs a scripted two-player playtest: first two local players on one host Simulation, then a host
 * and a guest Simulation linked over loopback TCP, with the outcome of each step recorded as a
 * named check in a ProofLog. A MultiplayerProof object holds the shared state: the renderer, two
 * offscreen surfaces, both simulations, the spawn cell coordinates and the network peers. Its
 * helpers advance and capture the games. The network phase needs one local player per side, a
 * connected client and LAN roles on both simulations before the TCP games begin. A report file and
 * a console summary are written even when an exception ends the run early, and the exit code is 0
 * only with no failures.
 */
using ValteTor.Core;
using ValteTor.Render;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Numerics;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text;
using System.Threading;
namespace ValteTor.Game;
internal static partial class Program
{
    private static int RunMultiplayerWorkflowPlaytest(string outputDirectory)
    {
        // Two complete Simulations are driven through ordinary FrameInput and mapped
        // menu buttons and rendered offscreen by the native D3D11 renderer at
        // 1920x1080 and 5120x2880. The host/guest pair uses real loopback TCP.
        var result = new ProofLog();
        SetConsoleUtf8BestEffort();
        // The argument is trimmed of whitespace and then of surrounding double quotes before it is
        // resolved, so a pasted quoted path still works; CreateDirectory succeeds when the folder
        // already exists.
        result.directory = Path.GetFullPath(outputDirectory .Trim().Trim('"')); Directory.CreateDirectory(result.directory);
        // The stopwatch starts before device creation, so the elapsed seconds reported at the end
        // cover the whole run.
        result.report = new StringBuilder(); result.clock = Stopwatch.StartNew(); result.checks = result.failures = result.movementFrames = result.tcpFrames = 0;
        // The using declarations dispose the device, renderer and both surfaces when the try block
        // ends. A WARP device is recorded as a failed check rather than an abort, so the rest of
        // the run still executes.
        try { var renderedGame = new MultiplayerProof{log = result}; using var device = new GraphicsDevice(new TextureAtlas(1, WorldEdition.Classic), false); using var renderer = renderedGame.renderer = new WorldRenderer(device){FarBoats=false, ShowFirstPersonHand=false}; using var fullhd = renderedGame.fullhd = new OffscreenSurface(device,1920,1080); using var fivek = renderedGame.fivek = new OffscreenSurface(device,5120,2880); result.Check(!device.IsWarp, "hardware-d3d11");
            // Host and guest are built with identical arguments. cx and cz are the floored spawn X
            // and Z; for example a spawn X of 12.7 gives cx 12, and every staging position below
            // is an offset from these two values.
            renderedGame.settings = new Settings(); var sim = renderedGame.sim = new Simulation(20261012, 96, 1, null, WorldEdition.Classic, 9, default); var guest = renderedGame.guest = new Simulation(20261012, 96, 1, null, WorldEdition.Classic, 9, default); int cx = renderedGame.cx = (int)MathF.Floor(sim.SpawnPos.X), cz = renderedGame.cz = (int)MathF.Floor(sim.SpawnPos.Z);
            result.report.AppendLine("method=offscreen native D3D11; simulated FrameInput and mapped menu pixels; actual loopback TCP"); result.report.AppendLine($"fixture=flat dry arena centered at {cx},{46},{cz}, radius {PlaytestArenaRadius}; avatar staging translations and obstacle fixtures are declared; no scores/winners are injected.");
            // Both simulations get the arena now, so the guest already has the same fixture when
            // the TCP phase starts later.
            renderedGame.PrepareArena(sim); renderedGame.PrepareArena(guest); renderedGame.ResetLocalPlayers(2);
            // The capture is taken before FinishCountdown, so the image shows the roles while the
            // countdown is still running.
            renderedGame.StartFromCatalog(sim,"tag",null); result.Check(sim.TagActive && sim.TaggerId==1,
                "local/tag/starts-with-distinct-roles"); renderedGame.Capture(sim,true,"01-local-tikkertje-rollen",true); renderedGame.FinishCountdown();
            // The two players stand on the same row 1.6 units apart (x offsets .7 and 2.3), so
            // only the obstacle decides whether contact happens.
            RespawnLocalPlayer(sim, 1, new Vector3(cx+.7f,46,cz+.5f), false); RespawnLocalPlayer(sim, 2, new Vector3(cx+2.3f,46,cz+.5f), false);
            // With the obstacle enabled, 20 idle frames must produce no tag pass even though the
            // players stand this close together.
            renderedGame.SetObstacle(sim,true,true); for(int i=0;i<20;i++) renderedGame.Step(NeutralInput(), NeutralInput()); result.Check(sim.TagPasses == 0, "local/tag/wall-blocks-contact");
            // MoveUntil drives local player 1 toward player 2 until HasTagPass holds or 120 frames
            // pass. The 20 idle frames that follow must not produce a second pass while the
            // cooldown is still positive.
            renderedGame.SetObstacle(sim,false,true); renderedGame.MoveUntil(1, sim.Player2.Position, renderedGame.HasTagPass, 120); result.Check(sim.TaggerId==Simulation.MiniGameParticipantId(1, 2),
                "local/tag/contact-swaps-tagger"); for (int i = 0; i < 20; i++) renderedGame.Step(NeutralInput(), NeutralInput()); result.Check(sim.TagPasses == 1 && sim.TagCooldown>0,"local/tag/cooldown-stops-instant-tag-back");
            renderedGame.Capture(sim,true,"02-local-tikkertje-wissel-en-rust",true);
            // Restart while visibly cooling down: all round progress must clear,
            // yet the just-tagged player remains the new tagger.
            OpenActiveGameInstructions(sim); renderedGame.ClickMenuButton(sim,"↻ Lopend spel opnieuw"); result.Check(sim.TagActive&&sim.TagPasses==0&&sim.TaggerId==Simulation.MiniGameParticipantId(1, 2),
                "local/tag/restart-resets-and-rotates-role");
            // The stop button is reached through the same instructions menu as the restart, and
            // afterward no mini-game may remain active.
            OpenActiveGameInstructions(sim); renderedGame.ClickMenuButton(sim,"Stop lopend spel"); result.Check(!sim.AnyMiniGameActive,"local/tag/stop-clears-round");
            // The hider is staged 8 units further along z than player 1, with the obstacle set up
            // differently from the tag fixture.
            renderedGame.ResetLocalPlayers(2); RespawnLocalPlayer(sim, 2, new Vector3(cx+.5f,46,cz+8.5f), false); renderedGame.SetObstacle(sim,true,false); renderedGame.StartFromCatalog(sim,"hide",null);
            // The position and yaw are recorded before stepping, so the next check can measure any
            // drift during the preparation phase.
            var hiddenRenderer = sim.Player.Position; float hiddenYaw=sim.Camera.Yaw;
            renderedGame.Capture(sim,true,"03-local-verstoppen-eigen-uitleg",true);
            // Player 1 sends 20 frames of forward movement and turning. The check passes only if
            // horizontal displacement and yaw change both stay under .02 and nobody has been
            // found.
            for(int i=0;i<20;i++) renderedGame.Step(new FrameInput{HotbarSet=-1,MoveF=1f,LookYaw=.1f}, NeutralInput()); result.Check(Vector2.Distance(new Vector2(hiddenRenderer.X,hiddenRenderer.Z),new Vector2(sim.Player.Position.X,sim.Player.Position.Z))<.02f && MathF.Abs(sim.Camera.Yaw-hiddenYaw)<.02f && sim.HideSeekFound==0,
                "local/hide/preparation-blinds-locks-and-does-not-find");
            renderedGame.FinishCountdown();
            // After the countdown, 80 idle frames with the wall in place must leave the round
            // running with zero finds.
            for (int i = 0; i < 80; i++) renderedGame.Step(NeutralInput(), NeutralInput()); result.Check(sim.HideSeekFound==0 && sim.HideSeekActive, "local/hide/opaque-wall-blocks-three-second-find");
            // With the wall removed the hider is in plain sight, so the round must end with
            // exactly one find within 85 frames.
            renderedGame.SetObstacle(sim,false,false); for(int i=0;i<85 && sim.HideSeekActive;i++) renderedGame.Step(NeutralInput(), NeutralInput()); result.Check(!sim.HideSeekActive && sim.HideSeekFound==1, "local/hide/visible-player-found-after-three-seconds");
            // Each catalog game is played with ordinary input. Player 1 is parked 60 units away on
            // both axes, so only player 2 can reach the goals.
            foreach (var catalogId in new[]{"race","coop","parcours","top","collect","king"}) {
                renderedGame.ResetLocalPlayers(2);
                // The last Capture argument is true only for race, coop and parcours. Coop is the
                // only game that skips FinishCountdown.
                renderedGame.StartFromCatalog(sim,catalogId,null); result.Check(sim.ActiveMiniGameId==catalogId,
                    "local/catalog-start/"+catalogId); renderedGame.Capture(sim,true,"04-local-"+catalogId,catalogId is "race" or "coop" or "parcours"); if(catalogId!="coop") renderedGame.FinishCountdown(); RespawnLocalPlayer(sim, 1, new Vector3(cx-60,46,cz-60), false);
                // In "top", player 2 toggles flying once before the target-chasing loop.
                if(catalogId=="top") renderedGame.Step(NeutralInput(), new FrameInput{HotbarSet=-1,ToggleFly=true});
                if(catalogId=="king") {
                    // Player 2 is steered toward a point half a unit below the king zone center
                    // for up to 1500 frames. The game then idles for up to 1300 frames while
                    // KingActive, letting the hold timer decide the round.
                    renderedGame.MoveUntil(2, sim.KingZone-Vector3.UnitY*.5f, renderedGame.Player2InKingZone, 1500);
                    for(int i=0;sim.KingActive&&i<1300;i++) renderedGame.Step(NeutralInput(), NeutralInput());
                } else { for(int i=0;sim.AnyMiniGameActive && i++<3000;) { var target=sim.MiniGameTargetForLocal(2); if(!target.HasValue) break; renderedGame.Step(NeutralInput(), JumpTo(sim, 2, target.Value)); } }
                // Race numbers its winner 2 directly, while the other games report a participant
                // id, which is why they are compared against host player 2's participant id here
                // and against the guest's MiniGameParticipantId over TCP.
                result.Check(!sim.AnyMiniGameActive,
                    "local/normal-input-completes/"+catalogId); int winner=catalogId switch{"race"=>sim.RaceWinner,"parcours"=>sim.ParcoursWinnerId,"top"=>sim.TopRaceWinnerId,"collect"=>sim.CollectRaceWinnerId,"king"=>sim.KingWinnerId,_=>0}; result.Check(catalogId is "coop" ? sim.CoopWon : winner == (catalogId is "race" ? 2 : Simulation.MiniGameParticipantId(1, 2)),
                    "local/P2-can-win-or-complete/"+catalogId);
            } renderedGame.ResetLocalPlayers(2); renderedGame.StartFromCatalog(sim,"build",null); renderedGame.FinishCountdown();
            // Player p places p stone blocks, so the expected scores are 1 and 2. Block x is
            // cx+12+p*5+i*2: p=1 gives cx+17, and p=2 gives cx+22 and cx+24, all at z cz+12. The
            // player is respawned 2.5 units short in z, and the camera is aimed at the block
            // center at height 45.5, with yaw atan2(dx,dz) and pitch atan2(dy, horizontal length).
            // Five settle frames follow each placement.
            int stoneIndex=PlaceableRegistry.All.FindIndex(choice=> choice.IsBlock && choice.Block==BlockType.Stone); for(int p=1;p<=2;p++) for(int i=0;i<p;i++) { int x=cx+12+p*5+i*2, z=cz+12; RespawnLocalPlayer(sim, p, new Vector3(x+.5f,49,z-2.5f), true); Camera reach=CameraOfLocal(sim, p); Vector3 direction=new Vector3(x+.5f,45.5f,z+.5f)-reach.Eye; reach.Yaw=MathF.Atan2(direction.X,direction.Z); float vertical=direction.Y; var horizontal=new Vector2(direction.X,direction.Z); reach.Pitch=MathF.Atan2(vertical,horizontal.Length()); SetCameraOfLocal(sim, p, reach); var mine=new FrameInput{HotbarSet=stoneIndex,Place=true}; renderedGame.Step(p==1?mine:NeutralInput(), p==2?mine:NeutralInput()); for(int settle=0;settle<5;settle++) renderedGame.Step(NeutralInput(), NeutralInput()); }
            // Player 2 leads 2 to 1, so when the contest timer runs out (up to 1900 frames) the
            // winner must be player 2.
            result.Check(sim.BuildScore[1]==1 && sim.BuildScore[2]==2, "local/build/real-placement-scores-each-player"); renderedGame.Capture(sim,true,"05-local-bouwwedstrijd-eigen-score",true); for(int i=0;sim.BuildContestActive&&i<1900;i++) renderedGame.Step(NeutralInput(), NeutralInput()); result.Check(!sim.BuildContestActive&&sim.BuildContestWinner==2,
                "local/build/real-timer-resolves-P2-winner");
            // Real host/guest TCP over loopback.
            renderedGame.ResetLocalPlayers(1); guest.SetLocalPlayers(1); RespawnLocalPlayer(guest, 1, new Vector3(cx+8.5f,46,cz+.5f), false); sim.PlayerName="Testhost"; guest.PlayerName="Testgast";
            // The server takes port 0 and the client connects to BoundPort. SpinUntil polls
            // GuestConnected for up to 3000 ms, and a timeout fails the check without stopping the
            // run. LAN roles are set on both sides only after the connection attempt, because the
            // guest's role needs client.MySlot.
            using var server = renderedGame.server = new NetServer(0); server.Start(); using var client = renderedGame.client = new NetClient(); client.Connect("127.0.0.1", server.BoundPort, guest.PlayerName); result.Check(SpinWait.SpinUntil(renderedGame.GuestConnected,3000),"tcp/two-real-peers-connect"); sim.SetLanRaceRole(true,false,1,0L); guest.SetLanRaceRole(false,true,client.MySlot,0L);
            // These counters are reset before the first TCP frame, so the per-game deltas measured
            // below start from a known baseline.
            renderedGame.sequence=0; renderedGame.lastCoopRequest=0; renderedGame.guestUpdateStars=0; renderedGame.guestApplyStars=0; renderedGame.guestCompletedTransitions=0; renderedGame.lastCompletionApplyStars=0; renderedGame.rewardProbe="setup";
            renderedGame.observedGuestQuests=new HashSet<Simulation.Quest>();
            // One idle TCP frame runs before the first networked game starts.
            renderedGame.TcpFrame(NeutralInput(), NeutralInput());
            foreach (string catalogId in new[]{"parcours","top","collect","king","race","coop"})
            {
                // The countdown loop is capped at 400 frames and also stops if the game ends on
                // its own.
                renderedGame.StartTcpGame(catalogId); renderedGame.Capture(guest,false,"06-LAN-gast-"+catalogId,catalogId is "race" or "coop" or "parcours"); for(int i=0;(sim.GameCountdown>0||sim.RaceCountdown>0)&&sim.AnyMiniGameActive&&i++<400;) renderedGame.TcpFrame(NeutralInput(), NeutralInput());
                RespawnLocalPlayer(sim, 1, new Vector3(cx-60,46,cz-60), false);
                if(catalogId=="top") renderedGame.TcpFrame(NeutralInput(), new FrameInput{HotbarSet=-1,ToggleFly=true});
                // The guest's stars, day and clock are snapshotted before play. In king, the guest
                // stops jumping once within 1 horizontal unit of the zone center; in the other
                // games it jumps toward its target each frame, for at most 3000 frames.
                int starsBefore=guest.Stars,dayBefore=guest.DayNumber; float clockBefore=guest.Time.Day; int awardedBefore=renderedGame.guestApplyStars,updateBefore=renderedGame.guestUpdateStars,completedBefore=renderedGame.guestCompletedTransitions; renderedGame.ObserveGuestQuests(); int unclaimedBefore=renderedGame.ObservedQuestRewards(); for(int i=0;sim.AnyMiniGameActive && i++<3000;) { var target=guest.MiniGameTargetForLocal(1); if(!target.HasValue) break; renderedGame.TcpFrame(NeutralInput(), catalogId=="king" && Vector2.Distance(new Vector2(guest.Player.Position.X,guest.Player.Position.Z),new Vector2(sim.KingZone.X,sim.KingZone.Z))<1f?NeutralInput():JumpTo(guest, 1, target.Value)); }
                // Race is expected to report the guest's slot number directly. The other games are
                // expected to report the participant id built from (MySlot, 1), and coop must be
                // won on both sides.
                result.Check(!sim.AnyMiniGameActive && !guest.AnyMiniGameActive,
                    "tcp/ordinary-guest-input-completes/"+catalogId); int winner=catalogId switch{"race"=>sim.RaceWinner,"parcours"=>sim.ParcoursWinnerId,"top"=>sim.TopRaceWinnerId,"collect"=>sim.CollectRaceWinnerId,"king"=>sim.KingWinnerId,_=>0}; result.Check(catalogId == "coop" ? sim.CoopWon && guest.CoopWon : winner == (catalogId == "race" ? client.MySlot : Simulation.MiniGameParticipantId(client.MySlot, 1)),
                    "tcp/guest-can-win-or-complete/"+catalogId);
                int unclaimedAward=renderedGame.ObservedQuestRewards()-unclaimedBefore;
                // Coop is expected to award 5 stars and every other game 3, so a coop round passes
                // the next check only if applyDelta is exactly 5.
                int expectedGameReward=catalogId=="coop"?5:3; int applyDelta=renderedGame.guestApplyStars-awardedBefore,updateDelta=renderedGame.guestUpdateStars-updateBefore;
                result.report.AppendLine($"tcp/reward-detail/{catalogId}: stars={starsBefore}->{guest.Stars}; actual-delta={guest.Stars-starsBefore}; snapshot-apply-delta={applyDelta}; expected-game-reward={expectedGameReward}; natural-update-delta={updateDelta}; newly-completed-quest-rewards={unclaimedAward}; day-number={dayBefore}->{guest.DayNumber}; clock={clockBefore:0.000000}->{guest.Time.Day:0.000000}; day-length={guest.Time.DayLength:0.00}");
                result.Check(applyDelta==expectedGameReward,"tcp/guest-reward-once/"+catalogId);
                // Exactly one completed transition must happen per game, and the stars applied at
                // that transition must equal the game reward.
                result.Check(renderedGame.guestCompletedTransitions==completedBefore+1 && renderedGame.lastCompletionApplyStars==expectedGameReward,"tcp/completed-transition-awards-exact-game-reward/"+catalogId);
                // Every star change must be explained. For example, an apply delta of 3 plus an
                // update delta of 1 requires Stars to have risen by exactly 4.
                result.Check(guest.Stars-starsBefore==applyDelta+updateDelta,"tcp/reward-ledger-balances/"+catalogId);
                int repeatedStarsBefore=guest.Stars,repeatedUnclaimedBefore=renderedGame.ObservedQuestRewards(),repeatedAwardBefore=renderedGame.guestApplyStars,repeatedUpdateBefore=renderedGame.guestUpdateStars,repeatedDayBefore=guest.DayNumber;float repeatedClockBefore=guest.Time.Day;
                // Two more idle frames after completion re-send the finished state, testing
                // whether the reward is granted again.
                renderedGame.TcpFrame(NeutralInput(), NeutralInput()); renderedGame.TcpFrame(NeutralInput(),NeutralInput());
                int repeatedUnclaimed=renderedGame.ObservedQuestRewards()-repeatedUnclaimedBefore,repeatedApplyDelta=renderedGame.guestApplyStars-repeatedAwardBefore,repeatedUpdateDelta=renderedGame.guestUpdateStars-repeatedUpdateBefore;
                result.report.AppendLine($"tcp/repeat-reward-detail/{catalogId}: stars={repeatedStarsBefore}->{guest.Stars}; actual-delta={guest.Stars-repeatedStarsBefore}; snapshot-apply-delta={repeatedApplyDelta}; natural-update-delta={repeatedUpdateDelta}; newly-completed-quest-rewards={repeatedUnclaimed}; day-number={repeatedDayBefore}->{guest.DayNumber}; clock={repeatedClockBefore:0.000000}->{guest.Time.Day:0.000000}");
                // No new applied stars may appear; any star change in these two frames must come
                // only from the natural update counter.
                result.Check(repeatedApplyDelta==0 && guest.Stars-repeatedStarsBefore==repeatedUpdateDelta,"tcp/repeated-snapshots-do-not-repeat-reward/"+catalogId);
            }
            // The opening tagger is recorded here. This countdown loop has no frame cap, unlike
            // the one in the game loop.
            renderedGame.StartTcpGame("tag"); int opening=sim.TaggerId; while(sim.GameCountdown>0) renderedGame.TcpFrame(NeutralInput(), NeutralInput());
            RespawnLocalPlayer(sim, 1, new Vector3(cx+.7f,46,cz+.5f), false);
            RespawnLocalPlayer(guest, 1, new Vector3(cx+2.3f,46,cz+.5f), false);
            // The obstacle is set on both simulations, so host and guest each see the wall
            // locally.
            renderedGame.SetObstacle(sim,true,true); renderedGame.SetObstacle(guest,true,true);
            for(int i=0;i<20;i++) renderedGame.TcpFrame(NeutralInput(), NeutralInput()); result.Check(sim.TagPasses==0 && guest.TaggerId==opening,"tcp/tag/wall-blocks-and-roles-match");
            // Only the side whose local player is the opening tagger (host when opening is 1)
            // jumps toward the other player's position, for up to 80 frames. After the pass, both
            // sides must agree on the new tagger.
            renderedGame.SetObstacle(sim,false,true); renderedGame.SetObstacle(guest,false,true); for(int i=0;sim.TagPasses==0&&i<80;i++) renderedGame.TcpFrame(opening==1?JumpTo(sim, 1, guest.Player.Position):NeutralInput(), opening!=1 ?JumpTo(guest, 1, sim.Player.Position):NeutralInput()); result.Check(sim.TagPasses==1 && guest.TaggerId==sim.TaggerId && sim.TaggerId!=opening,
                "tcp/tag/actual-contact-synchronized-role-swap");
            for(int i=0;i<20;i++) renderedGame.TcpFrame(NeutralInput(), NeutralInput()); result.Check(sim.TagPasses==1 && sim.TagCooldown>0,
                "tcp/tag/cooldown-prevents-tag-back");
            renderedGame.Capture(sim,false,"07-LAN-host-tikkertje",true);
            renderedGame.Capture(guest,false,"07-LAN-gast-tikkertje",true);
            // The restart is pressed on the host only. After one TCP frame, the guest must also
            // show an active tag round.
            OpenActiveGameInstructions(sim); renderedGame.ClickMenuButton(sim,"↻ Lopend spel opnieuw"); renderedGame.TcpFrame(NeutralInput(), NeutralInput()); result.Check(sim.TagActive && guest.TagActive && sim.TagPasses==0,"tcp/tag/restart-shared-reset");
            // Verstoppertje shared start, blinds, proof and confirmation.
            renderedGame.StartTcpGame("hide"); bool guestSeeks=sim.HideSeekSeekerId==1;RespawnLocalPlayer(guestSeeks?sim:guest,1,new Vector3(cx+.5f,46,cz+.5f),false); RespawnLocalPlayer(guestSeeks?guest:sim,1,new Vector3(cx+.5f,46,cz+8.5f),false); renderedGame.SetObstacle(sim,true,false); renderedGame.SetObstacle(guest,true,false); renderedGame.TcpFrame(NeutralInput(), NeutralInput()); renderedGame.Capture(sim,false,"08-LAN-host-verstoppen",true);
            renderedGame.Capture(guest,false,"08-LAN-gast-verstoppen",true);
            // The seeker id must match on both sides while exactly one of the two local players is
            // in preparation.
            result.Check(sim.HideSeekSeekerId==guest.HideSeekSeekerId && sim.HideSeekPreparingForLocal(1)!=guest.HideSeekPreparingForLocal(1),
                "tcp/hide/exactly-one-seeker-with-shared-preparation"); while(sim.GameCountdown>0) renderedGame.TcpFrame(NeutralInput(), NeutralInput()); for(int i=0;i<80;i++) renderedGame.TcpFrame(NeutralInput(), NeutralInput()); result.Check(sim.HideSeekFound==0 && guest.HideSeekFound==0,
                "tcp/hide/wall-protects-hider-on-both-screens"); renderedGame.SetObstacle(sim,false,false); renderedGame.SetObstacle(guest,false,false); for(int i=0;sim.HideSeekActive&&i<85;i++) renderedGame.TcpFrame(NeutralInput(), NeutralInput()); result.Check(!sim.HideSeekActive && !guest.HideSeekActive && sim.HideSeekFound==1 && guest.HideSeekFound==1,"tcp/hide/three-second-visible-find-shares-result");
            // A tag round is left running on purpose, and the guest's stars are stored, so the
            // disconnect below can be checked for cancelling a live round without paying out.
            renderedGame.StartTcpGame("tag");
            int stars=guest.Stars;
            client.Dispose();
            // Once the host sees the disconnect, it clears figure finders and remote players, runs
            // one 0.05 update, and drops the guest's LAN role. Both rounds must then be inactive
            // with the guest's stars unchanged.
            result.Check(SpinWait.SpinUntil(renderedGame.GuestDisconnected,3000),"tcp/disconnect-removes-peer"); sim.SyncClientFigureFinders(Array.Empty<(int slot,string name,NetInput input)>()); sim.RemotePlayers.Clear(); sim.Update(NeutralInput(),.05f); guest.SetLanRaceRole(false,false,1,0L); result.Check(!sim.AnyMiniGameActive && !guest.AnyMiniGameActive && guest.Stars==stars,
                "tcp/disconnect-cancels-both-rounds-without-reward");
            // A local sprint on the guest shows the former guest can play on its own again.
            guest.StartStarSprint(4); result.Check(guest.SprintActive,"tcp/disconnected-player-can-play-locally-again");
            // Both frame counters must exceed 100, so a run where most of the networked play was
            // skipped still fails.
            result.Check(result.tcpFrames>100 && result.movementFrames>100,
                "ordinary-movement-and-real-tcp-frame-coverage");
            result.report.AppendLine($"real-tcp-frames={result.tcpFrames}; ordinary-movement-frames={result.movementFrames}; elapsed-seconds={result.clock.Elapsed.TotalSeconds:0.00}");
            result.report.AppendLine("coverage-limit: fixture arena and avatar staging are controlled; TCP peers are on one computer; no human two-computer play or physical keyboard testing.");
        }
        catch(Exception e){result.failures++; string line="exception: "+e; result.report.AppendLine(line); Console.WriteLine(line);}
        // Because the exception is caught above, this summary and the report are still produced
        // after an aborted run, with that exception counted as one failure.
        var summary = $"multiplayerPlaytest: checks={result.checks} failures={result.failures} status={(result.failures==0?"OK":"FAIL")}";
        result.report.AppendLine(summary); Console.WriteLine(summary);
        File.WriteAllText(Path.Combine(result.directory,"report.txt"),result.report.ToString(),Encoding.UTF8);
        // Exit code 2 signals any failure, whether from a check or from an exception.
        return result.failures==0?0:2;
    }
}
