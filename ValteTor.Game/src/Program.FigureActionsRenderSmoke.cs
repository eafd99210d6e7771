/*
 * Renders each world figure's actions through the real simulation and a hardware Direct3D 11
 * renderer. The figures stand on a flat stage, and the test checks that actions move the 3D mesh
 * without moving the figure's world pose. For each of two display profiles it also flies figure 1
 * through a phase timeline, draws the figure album pages for two local players, and replays return
 * visits that raise a toast. Private simulation members are reached through reflection, and every
 * check goes into one shared tally. PNG captures, contact sheets and a text report are written to
 * the output directory, and the exit code is 0 only when no check failed.
 */
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Numerics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Forms;
using ValteTor.Core;
using ValteTor.Render;
using Forms = System.Windows.Forms;
using SDraw = System.Drawing;
using SDrawText = System.Drawing.Text;

namespace ValteTor.Game;

internal static partial class Program
{
/// <summary>
/// Spaces and then double quotes are stripped from outputDirectory before it is made absolute, so "
/// \"out\"  " resolves to the folder out. Returns 0 when no check failed and 2 otherwise, including
/// when an exception escaped the test body.
/// </summary>
private static int RunFigureActionsRenderSmoke(string outputDirectory)
        {
                SetConsoleUtf8BestEffort();
                string directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
                Directory.CreateDirectory(directory);
                // Every check call receives this tally by ref, and the summary line and the exit
                // code at the end are both derived from it.
                var runner = new SmokeTally { report = new StringBuilder(), checks = 0, failures = 0 };
                // Any exception is caught below and counted as one extra failure with its text in
                // the report, so the report file is still written.
                try
                {
                        var scene = new FigureActionSmokeScene();
                        // software: false requests a hardware device, and the first check fails if
                        // it fell back to WARP anyway.
                        using var device = new GraphicsDevice(new TextureAtlas(1, WorldEdition.Classic), software: false);
                        // Distant boats and the first-person hand are switched off because they
                        // would add drawn content to frames whose pixels are compared against each
                        // other.
                        var renderer = new WorldRenderer(device) { FarBoats = false, ShowFirstPersonHand = false };
                        scene.renderer = renderer;
                        // The renderer is disposed in this inner finally, before the device it was
                        // built on leaves its using scope.
                        try
                        {
                                check(!device.IsWarp, "hardware-d3d11", ref runner);
                                // Welcome screen, distant terrain, control hints and discovery
                                // helper are disabled, so overlays appear only where a step sets
                                // them explicitly.
                                scene.sim = new Simulation(20261012, 96, 1, null, WorldEdition.Classic, 9, CityLandscapeTemplate.Flat) { WelcomeOpen = false, DistantTerrain = false, HudControlsHintEnabled = false, DiscoveryHelperEnabled = false };
                                AuditAllesDicht(scene.sim);
                                // Entities, docked boats, sky rings and all vehicles are removed,
                                // so the only entity drawn is the one the test adds; the
                                // resting-model check requires exactly one draw candidate.
                                scene.sim.Entities.Clear(); scene.sim.DockedBoats.Clear(); scene.sim.SkyRings.Clear();
                                scene.sim.AirplaneAlive = scene.sim.HelicopterAlive = scene.sim.RocketAlive = scene.sim.BalloonAlive = scene.sim.TrainCartAlive = scene.sim.BoatAlive = false;
                                // Weather is forced clear and locked, and time of day is pinned at
                                // 0.5. Lighting then cannot change between the rest and motion
                                // frames and be counted as actor pixels.
                                scene.sim.Weather.ForceState(Weather.Kind.Clear);
                                scene.sim.Weather.Locked = true;
                                scene.sim.Time.Day = 0.5f;
                                // The stage sits on the centre of block column (200, 200) at y =
                                // 40, the top face of the grass layer at y = 39. The ground
                                // tolerance of 39.985 used below allows vertices at most 0.015
                                // below that surface.
                                scene.stage = new Vector3(200.5f, 40f, 200.5f);
                                // The 81 by 81 column area around the stage is loaded and then
                                // filled: stone below y = 39, grass at 39, air above. This leaves
                                // a flat field centred on x and z 200.
                                scene.sim.World.EnsureArea(160, 160, 240, 240);
                                for (int z = 160; z <= 240; z++) for (int xx = 160; xx <= 240; xx++) for (int y = 0; y < scene.sim.World.Height; y++)
                                                scene.sim.World.Set(xx, y, z, y < 39 ? BlockType.Stone : y == 39 ? BlockType.Grass : BlockType.Air);
                                // Figures keep the order of Models.WorldFigures, so index f is
                                // both the array position and the figure id passed to
                                // RequestFigureAction.
                                var figures = Models.WorldFigures.Select(scene.CreateFigure).ToArray();
                                // The `!` operators mean that a missing private member throws here
                                // or at first use. The outer catch then records it as a failure.
                                typeof(Simulation).GetField("_figurePresenceTimer", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(scene.sim, 3600f);
                                scene.advance = typeof(Simulation).GetMethod("AdvanceFigureActions", BindingFlags.Instance | BindingFlags.NonPublic)!;
                                var update = typeof(Simulation).GetMethod("UpdateWorldFigures", BindingFlags.Instance | BindingFlags.NonPublic)!;
                                scene.meshField = typeof(WorldRenderer).GetField("_entScratch", BindingFlags.Instance | BindingFlags.NonPublic)!;
                                // The arrays have 38 entries, the figure count that every loop and
                                // the final tile check below assume.
                                scene.SeedEncounters(Enumerable.Repeat(4, 38).ToArray(), Enumerable.Repeat(1, 38).ToArray(), 1, ref runner);

                                // tiles collects one entry per full-HD action capture: figure
                                // index, action index, label, PNG path and the screen rectangle
                                // covering rest and motion. The contact sheets at the end are cut
                                // from it, and buzzTiles holds the flight frames in the same
                                // shape.
                                var tiles = new List<(int figure, int action, string title, string file, SDraw.Rectangle rect)>();
                                var buzzTiles = new List<(int figure, int action, string title, string file, SDraw.Rectangle rect)>();
                                // Each profile is name, width, height and a last value that goes
                                // into the same slot the finally block resets to 96.
                                var profiles = new[] { ("fullhd", 1920, 1080, 96), ("5k", 5120, 2880, 192) };
                                for (int p = 0; p < profiles.Length; p++)
                                {
                                        var profile = profiles[p]; scene.profile = profile; string packageDirectory = Path.Combine(directory, profile.Item1);
                                        Directory.CreateDirectory(packageDirectory);
                                        WorldRenderer.SetUiViewportContext(profile.Item2, profile.Item3, profile.Item2, profile.Item3, profile.Item4);
                                        WorldRenderer.UiScale = 1f;
                                        // Encounters are re-seeded per profile because the album
                                        // steps of the previous profile restored other player
                                        // counts.
                                        scene.SeedEncounters(Enumerable.Repeat(4, 38).ToArray(), Enumerable.Repeat(1, 38).ToArray(), 1, ref runner);
                                        // The offscreen surface matches the profile resolution and
                                        // is disposed at the end of each profile pass;
                                        // scene.Render draws into it through scene.surface.
                                        using var surface = new OffscreenSurface(device, profile.Item2, profile.Item3);
                                        scene.surface = surface;
                                        // The per-figure action pass runs only for the full-HD
                                        // profile, giving 38 × 3 = 114 tiles for the final count
                                        // check.
                                        if (profile.Item1 == "fullhd") for (int f = 0; f < 38; f++)
                                        {
                                                var figure = figures[f]; scene.ResetActions(); AuditAllesDicht(scene.sim); figure.Pos = scene.stage; figure.Yaw = 0; figure.Moving = false;
                                                // Scale is captured before PlaceFigure, and the
                                                // stability check later requires it to be unchanged
                                                // after every action. The flag is true only for
                                                // figure 1, the same flag used when placing buzz.
                                                float baseScale = figure.Scale; scene.PlaceFigure(figure, f == 1);
                                                // empty is the stage with no entity. It serves as
                                                // the reference that separates actor pixels from
                                                // background in ActorPixelChanges.
                                                var empty = scene.RenderEmpty(); scene.sim.Entities.Add(figure); var rest = scene.Render(null, false);
                                                // A box mesh has 6 faces × 2 triangles × 3 vertices
                                                // = 36 vertices, so a model with 10 boxes must
                                                // produce exactly 360 resting vertices.
                                                check(scene.renderer.EntityDrawCandidateCount == 1 && rest.vertices.Length == figure.Model.Boxes.Length * 36, figure.Model.Name + "/one-complete-real-3d-resting-model", ref runner);
                                                for (int action = 0; action < 3; action++)
                                                {
                                                        // The rejection reason is appended to the check
                                                        // label, so a refused request shows why in the
                                                        // report.
                                                        scene.ResetActions(); string reason = ""; bool accepted = scene.sim.RequestFigureAction(f, action, out reason, 1);
                                                        check(accepted, figure.Model.Name + "/action-" + (action + 1) + "/real-request-accepted: " + reason, ref runner);
                                                        ValteTor.Core.FigureActionState state;
                                                        // If no action state is found, the motion checks for
                                                        // this action are skipped. No tile is added either,
                                                        // which makes the 114-tile check at the end fail.
                                                        if (scene.sim.TryGetFigureAction(figure, out state))
                                                        {
                                                                // The first frame is taken at 35% of the duration
                                                                // and the second at 55%; for a 4 s action that is
                                                                // 1.4 s, then 0.8 s more. The frame with more
                                                                // changed actor pixels is kept, and a tie keeps the
                                                                // first.
                                                                scene.Advance(state.Duration * 0.35f); var firstMotion = scene.Render(null, false);
                                                                scene.Advance(state.Duration * 0.2f); var secondMotion = scene.Render(null, false);
                                                                var motion = ActorPixelChanges(rest.image, firstMotion.image, empty) >= ActorPixelChanges(rest.image, secondMotion.image, empty) ? firstMotion : secondMotion;
                                                                // MeshMovement pairs vertices by index and returns
                                                                // the largest single displacement.
                                                                float distance = MeshMovement(rest.vertices, motion.vertices); int changedActorPixels = ActorPixelChanges(rest.image, motion.image, empty);
                                                                var capture = SDraw.Rectangle.Union(scene.ScreenBounds(rest.vertices), scene.ScreenBounds(motion.vertices));
                                                                // Names look like 07-action-2.png, and the saved
                                                                // image is the full-resolution motion frame.
                                                                string bytesName = f.ToString("00") + "-action-" + (action + 1);
                                                                string pngPath = Path.Combine(packageDirectory, bytesName + ".png");
                                                                SaveRgbaAsPng(motion.image, profile.Item2, profile.Item3, pngPath);
                                                                tiles.Add((f, action, scene.sim.FigureActionLabel(f, action), pngPath, capture));
                                                                // The motion mesh may have more vertices than the
                                                                // rest mesh but not fewer. The largest vertex shift
                                                                // must exceed 0.025, more than 50 actor pixels must
                                                                // change, the capture must be on screen, and no
                                                                // vertex may be non-finite or below the ground
                                                                // tolerance. Summing X, Y and Z lets one IsFinite
                                                                // test catch NaN or infinity in any component.
                                                                bool native3d = motion.vertices.Length >= figure.Model.Boxes.Length * 36 && distance > 0.025f && changedActorPixels > 50 &&
                                                                        scene.IsOnScreen(capture) && motion.vertices.All(p => float.IsFinite(p.X + p.Y + p.Z) && p.Y >= 39.985f);
                                                                check(native3d, figure.Model.Name + "/action-" + (action + 1) + "/native-mesh-motion=" + distance.ToString("F3") + "/actor-pixels=" + changedActorPixels, ref runner);
                                                                // Positions, yaw and scale are compared exactly.
                                                                // Actions must animate only the mesh and leave the
                                                                // entity's own pose untouched.
                                                                bool worldPoseStable = figure.Pos == scene.stage && figure.Yaw == 0 && figure.Scale == baseScale;
                                                                check(worldPoseStable, figure.Model.Name + "/action-" + (action + 1) + "/world-pose-remains-stable", ref runner);
                                                                // The figure is removed for a second empty render
                                                                // and then re-added. Every byte, alpha included,
                                                                // must match the first empty frame, or the
                                                                // actor-pixel counts above would be measured against
                                                                // a background that had shifted.
                                                                scene.sim.Entities.Clear(); var emptyAfter = scene.Render(null, false); scene.sim.Entities.Add(figure);
                                                                bool noChange = !empty.Where((value, p) => value != emptyAfter.image[p]).Any();
                                                                check(noChange, figure.Model.Name + "/action-" + (action + 1) + "/unchanged-background-control", ref runner);
                                                        }
                                                }
                                        }
                                        var buzz = figures[1]; scene.buzz = buzz;
                                        scene.ResetActions(); AuditAllesDicht(scene.sim); scene.PlaceFigure(buzz, true);
                                        var buzzEmpty = scene.RenderEmpty(); scene.sim.Entities.Add(buzz); var buzzRest = scene.Render(null, false);
                                        string flightReason = "";
                                        check(scene.sim.RequestFigureAction(1, 1, out flightReason, 1), profile.Item1 + "/buzz-real-flight-request", ref runner);
                                        // If no state is found, flight stays default and its zero
                                        // Duration fails the duration check on the next lines.
                                        scene.sim.TryGetFigureAction(buzz, out var flight);
                                        scene.wingBoxes = Enumerable.Range(0, buzz.Model.Boxes.Length).Where(scene.IsWingBox).ToArray();
                                        // The maximum span starts at the rest span and rises with
                                        // each rendered checkpoint. The phase-0.93 check requires
                                        // the span to have shrunk below it again.
                                        float srealRestSpan = scene.WingSpan(buzzRest.vertices), srealMaximumSpan = srealRestSpan;
                                        check(scene.wingBoxes.Length >= 6 && srealRestSpan > 0.25f && flight.Duration >= 8.5f, profile.Item1 + "/buzz-solid-layered-wings-and-long-flight-duration=" + flight.Duration, ref runner);
                                        // Phases are fractions of the flight duration. The names
                                        // appear only in report lines, check labels and sheet
                                        // titles.
                                        var timeline = new (float phase, string name)[] { (0f, "Gevouwen"), (0.14f, "Vleugels open"), (0.28f, "Opstijgen"), (0.46f, "Rondvliegen"), (0.62f, "Bocht maken"), (0.8f, "Landen"), (0.93f, "Invouwen"), (1f, "Weer geland") };
                                        float traveled = 0;
                                        foreach (var checkpoint in timeline)
                                        {
                                                // Time advances by the difference from the previous
                                                // phase, so the total elapsed time equals phase ×
                                                // Duration. With Duration 10, the first three steps
                                                // advance 0, 1.4 and 1.4 seconds, reaching 2.8.
                                                scene.Advance((checkpoint.phase - traveled) * flight.Duration); traveled = checkpoint.phase;
                                                // At phase 1 an extra millisecond pushes time past
                                                // the end of the action, so it has finished when the
                                                // landed check after the loop requires that.
                                                if (checkpoint.phase == 1f) scene.Advance(0.001f);
                                                // The phase becomes a three-digit percentage, so
                                                // phase 0.46 is written as buzz-flight-046.png.
                                                string outputName = Path.Combine(packageDirectory, "buzz-flight-" + ((int)(checkpoint.phase * 100)).ToString("000") + ".png");
                                                var frame = scene.Render(outputName, false);
                                                scene.frame = frame;
                                                var frameRect = scene.ScreenBounds(frame.vertices);
                                                // Once the action has ended, the pose is evaluated
                                                // from the original flight state with Remaining set
                                                // to 0.
                                                var frameState = scene.sim.TryGetFigureAction(buzz, out var node) ? node : flight with { Remaining = 0 };
                                                var pose = new FigureActionPose(buzz, frameState);
                                                scene.pose = pose;
                                                float nativeSpan = scene.WingSpan(frame.vertices);
                                                srealMaximumSpan = Math.Max(srealMaximumSpan, nativeSpan);
                                                // A report line is written at every checkpoint
                                                // whether or not the checks pass, recording wing
                                                // opening, native span and the lowest vertex height.
                                                runner.report.AppendLine(profile.Item1 + "/buzz-" + checkpoint.name + "/wing-open=" + pose.FlightWingOpen.ToString("F3") + "/native-wing-span=" + nativeSpan.ToString("F3") + "/native-bottom=" + frame.vertices.Min(p => p.Y).ToString("F3"));
                                                check(scene.wingBoxes.All(scene.IsWingBoxHinged), profile.Item1 + "/buzz-" + checkpoint.name + "/native-wing-panels-and-stripes-share-solid-3d-hinges", ref runner);
                                                check(frame.vertices.Length >= buzz.Model.Boxes.Length * 36 && scene.IsOnScreen(frameRect) &&
                                                        frame.vertices.All(p => float.IsFinite(p.X + p.Y + p.Z) && p.Y >= 39.985f),
                                                        profile.Item1 + "/buzz-" + checkpoint.name + "/complete-native-model-above-ground", ref runner);
                                                // Only the in-flight checkpoints require visible
                                                // change; the endpoints at 0 and 1 are allowed to
                                                // look like the rest pose.
                                                if (checkpoint.phase > 0f && checkpoint.phase < 1f)
                                                        check(MeshMovement(buzzRest.vertices, frame.vertices) > 0.025f && ActorPixelChanges(buzzRest.image, frame.image, buzzEmpty) > 50,
                                                                profile.Item1 + "/buzz-" + checkpoint.name + "/real-flight-mesh-and-actor-pixels", ref runner);
                                                // The exact float comparisons work because
                                                // checkpoint.phase holds the same literals the
                                                // timeline was built from.
                                                if (checkpoint.phase == 0.14f) check(pose.FlightWingOpen > 0.75f && nativeSpan > srealRestSpan * 1.5f, profile.Item1 + "/buzz-unfolds-wings-before-taking-off", ref runner);
                                                // Cruising requires the lowest vertex above 41.4,
                                                // which is more than 1.4 above the grass top at 40.
                                                if (checkpoint.phase is 0.46f or 0.62f)
                                                        check(pose.FlightWingOpen > 0.99f && nativeSpan > srealRestSpan * 1.5f && frame.vertices.Min(p => p.Y) > 41.4f,
                                                                profile.Item1 + "/buzz-" + checkpoint.name + "/flies-with-open-wings-above-ground", ref runner);
                                                // At phase 0.93 the wings must be only partly open,
                                                // the span must be below the largest seen, and the
                                                // figure must be back within 0.05 of the ground.
                                                if (checkpoint.phase == 0.93f) check(pose.FlightWingOpen > 0f && pose.FlightWingOpen < 0.7f && nativeSpan < srealMaximumSpan && frame.vertices.Min(p => p.Y) < 40.05f,
                                                        profile.Item1 + "/buzz-lands-before-folding-wings", ref runner);
                                                // Only full-HD flight frames go on the flight sheet,
                                                // with the phase percentage stored in the action
                                                // slot.
                                                if (profile.Item1 == "fullhd") buzzTiles.Add((1, (int)(checkpoint.phase * 100), checkpoint.name, outputName, frameRect));
                                        }
                                        // After the flight the mesh must match the rest mesh
                                        // within 1e-5, and the position and yaw must be exact.
                                        var landed = scene.Render(null, false); check(!scene.sim.IsFigurePerformingAction(buzz) && MeshMovement(buzzRest.vertices, landed.vertices) < 1e-5f && buzz.Pos == scene.stage && buzz.Yaw == 0, profile.Item1 + "/buzz-finishes-folded-at-exact-original-world-pose", ref runner);
                                        // All figures return to the world with two local players
                                        // for the album checks.
                                        scene.ResetActions(); scene.sim.Entities.Clear(); scene.sim.Entities.AddRange(figures); scene.sim.LocalPlayers = 2;
                                        int[] p2Own = Enumerable.Repeat(4, 38).ToArray();
                                        scene.SeedEncounters(p2Own, new int[38], 1, ref runner);
                                        // Player 2's card is restored with one encounter per
                                        // figure.
                                        check(scene.sim.RestoreLocalFigureEncounterSave(SaveCounts(Enumerable.Repeat(1, 38)), 2), profile.Item1 + "/p2-personal-fixture", ref runner);
                                        foreach (var series in FigureCatalog.Series)
                                        {
                                                SelectFigureAlbumSeries(scene.sim, series.Series); OpenFigureAlbum(scene.sim);
                                                int floatingAlbumWidth, floatingAlbumHeight;
                                                var floatingAlbumCapture = BuildFigureAlbumImage(scene.sim, 1010, 760, out floatingAlbumWidth, out floatingAlbumHeight);
                                                scene.renderer.SetCollectionImage(floatingAlbumCapture, floatingAlbumWidth, floatingAlbumHeight);
                                                scene.Render(Path.Combine(packageDirectory, series.Id + "-p2-found-p1-still-searching.png"), true);
                                                // Player 1 must have found nothing in the series
                                                // while player 2 has found all of it, and none of
                                                // the series' figures may be marked.
                                                check(scene.sim.FigureSeriesFoundForLocal(series.Series, 1) == 0 && scene.sim.FigureSeriesFoundForLocal(series.Series, 2) == series.Count &&
                                                        Enumerable.Range(series.Start, series.Count).All(scene.IsFigureUnmarked) &&
                                                        _infoButtons.Any(button => button.Label == "Zoek deze figuur"), profile.Item1 + "/" + series.Id + "/p2-does-not-colour-p1-or-change-own-goal", ref runner);
                                                // Counts cycle 1, 2, 3, so figure 0 gets 1, figure 2
                                                // gets 3 and figure 3 gets 1 again.
                                                var ownCounts = Enumerable.Range(0, 38).Select(i => i % 3 + 1).ToArray();
                                                scene.ownCounts = ownCounts;
                                                check(scene.sim.RestoreLocalFigureEncounterSave(SaveCounts(ownCounts), 1), profile.Item1 + "/" + series.Id + "/p1-count-fixture", ref runner);
                                                int albumWidth, albumHeight;
                                                var ownBook = BuildFigureAlbumImage(scene.sim, 1010, 760, out albumWidth, out albumHeight);
                                                scene.albumWidth = albumWidth; scene.albumHeight = albumHeight; scene.ownBook = ownBook;
                                                scene.renderer.SetCollectionImage(ownBook, albumWidth, albumHeight);
                                                var nativeBook = scene.Render(Path.Combine(packageDirectory, series.Id + "-personal-encounter-counts.png"), true).image;
                                                scene.nativeBook = nativeBook;
                                                // Every info button must end at or above y = 720
                                                // within the album image.
                                                check(Enumerable.Range(series.Start, series.Count).All(scene.ShowsOwnCount) &&
                                                        _infoButtons.Any(button => button.Label == "Bezoek iedereen opnieuw") &&
                                                        _infoButtons.All(button => button.Rect.Bottom <= 720), profile.Item1 + "/" + series.Id + "/own-counts-and-explicit-revisit-fit", ref runner);
                                                // The album rectangle is centred on the profile
                                                // screen; the scene helpers use it to locate album
                                                // pixels in the rendered frame.
                                                var rect = CenterRect(albumWidth, albumHeight, profile.Item2, profile.Item3);
                                                scene.rect = rect;
                                                int openCount = Enumerable.Range(0, series.Count).Count(scene.ShowsEncounterCount);
                                                // The header hint and the summary line are drawn one
                                                // after the other into a scratch bitmap the size of
                                                // the album. Their rows are found by scanning alpha.
                                                using (var headerMeasure = new SDraw.Bitmap(albumWidth, albumHeight))
                                                using (var measure = SDraw.Graphics.FromImage(headerMeasure))
                                                using (var headerFont = new SDraw.Font(EmojiFontFamily, 17f))
                                                {
                                                        var headerSize = measure.MeasureString(SafeUiText(FigureAlbumHeaderHint), headerFont);
                                                        measure.TextRenderingHint = SDrawText.TextRenderingHint.AntiAlias;
                                                        PanelText(measure, FigureAlbumHeaderHint, 34, 78, albumWidth - 68, 17f, false, true, 0, false);
                                                        // measuredHeaderTop ends as the lowest row (largest
                                                        // y) in 78–145 holding any drawn pixel, or -1 if
                                                        // none.
                                                        int measuredHeaderTop = -1;
                                                        for (int y = 78; y < 146; y++) for (int x = 34; x < albumWidth - 34; x++)
                                                                        {
                                                                                var pixel = headerMeasure.GetPixel(x, y);
                                                                                if (pixel.A > 0) measuredHeaderTop = y;
                                                                        }
                                                        // The bitmap is cleared so the summary scan sees
                                                        // only the summary line. measuredWorldTop ends as
                                                        // the first drawn row in 106–126, or albumHeight if
                                                        // none.
                                                        measure.Clear(SDraw.Color.Transparent);
                                                        PanelText(measure, $"Jij: {series.Count}/{series.Count} · Samen in deze wereld: {series.Count}/{series.Count} · pijl 5 s / rust 30 s · dichtbij precies", 34, 106, albumWidth - 68, 13f, false, true, 21, true);
                                                        int measuredWorldTop = albumHeight;
                                                        for (int y = 106; y < 127; y++) for (int x = 34; x < albumWidth - 34; x++)
                                                                        {
                                                                                var pixel = headerMeasure.GetPixel(x, y);
                                                                                if (pixel.A > 0) measuredWorldTop = Math.Min(measuredWorldTop, y);
                                                                        }
                                                        // The header's last row plus 3 must stay above the
                                                        // summary's first row. A header ending at 100 passes
                                                        // against a summary starting at 110, because 103 <
                                                        // 110.
                                                        check(headerSize.Width <= albumWidth - 68 && measuredHeaderTop >= 78 &&
                                                                        measuredHeaderTop + 3 < measuredWorldTop &&
                                                                        scene.HasReadableGlyphs(new SDraw.Rectangle(34, 78, albumWidth - 68, 29)) &&
                                                                        scene.HasReadableGlyphs(new SDraw.Rectangle(34, 106, albumWidth - 68, 21)),
                                                                        profile.Item1 + "/" + series.Id + "/personal-header-and-world-summary-fit-on-separate-readable-lines=" + measuredHeaderTop + "/" + measuredWorldTop, ref runner);
                                                }
                                                // The rectangle starting at y = 601 covers the
                                                // encounter counts and return instructions strip
                                                // near the foot of the album.
                                                check(openCount == series.Count && scene.HasReadableGlyphs(new SDraw.Rectangle(48, 601, albumWidth - 96, 23)),
                                                        profile.Item1 + "/" + series.Id + "/all-encounter-counts-and-return-instructions-have-native-readable-glyphs=" + openCount, ref runner);
                                                // Player 1's counts go back to zero before the next
                                                // series, so each series starts from the same
                                                // fixture.
                                                check(scene.sim.RestoreLocalFigureEncounterSave(SaveCounts(new int[38]), 1), profile.Item1 + "/" + series.Id + "/restore-independent-p1-card", ref runner);
                                        }
                                        scene.sim.LocalPlayers = 1; AuditAllesDicht(scene.sim); scene.sim.SelectFigureSeries(FigureSeries.Disney);
                                        // Only buzz stays in the world, at the stage, for the
                                        // return-visit checks.
                                        scene.sim.Entities.Clear(); scene.sim.Entities.Add(buzz); scene.PlaceFigure(buzz, true);
                                        // Player 1 starts with one encounter of every figure, so
                                        // the next visit is the second.
                                        check(scene.sim.RestoreLocalFigureEncounterSave(SaveCounts(Enumerable.Repeat(1, 38)), 1), profile.Item1 + "/repeat-toast-known-personal-card-fixture", ref runner);
                                        update.Invoke(scene.sim, new object[] { 1f / 60f });
                                        for (int visit = 2; visit <= 3; visit++)
                                        {
                                                // Each visit spawns the player 40 units along -X and
                                                // runs three one-second updates, then spawns them
                                                // 3.5 units along +Z from the stage for one 1/60 s
                                                // tick. The count must then equal the visit number,
                                                // the toast timer must be exactly 8, and the title
                                                // must contain the figure name and the ordinal text.
                                                scene.sim.Player.Spawn(scene.stage - Vector3.UnitX * 40f); for (int away = 0; away < 3; away++) update.Invoke(scene.sim, new object[] { 1f });
                                                scene.sim.Player.Spawn(scene.stage + Vector3.UnitZ * 3.5f); update.Invoke(scene.sim, new object[] { 1f / 60f });
                                                check(scene.sim.FigureEncounterCountForLocal(1, -1) == visit && scene.sim.LastFigureFoundTimer == 8f &&
                                                        scene.sim.LastFigureFoundTitle.Contains("Buzz") && scene.sim.LastFigureFoundTitle.Contains(visit + "e keer"),
                                                        profile.Item1 + "/actual-return-shows-own-" + visit + "-encounter-eight-second-toast", ref runner);
                                                int hintWidth, hintHeight;
                                                var hintImage = BuildCollectionHintImage(scene.sim, out hintWidth, out hintHeight);
                                                scene.renderer.SetCollectionHintImage(hintImage, hintWidth, hintHeight);
                                                var hintFrame = scene.Render(Path.Combine(packageDirectory, "buzz-own-encounter-" + visit + "-toast.png"), true).image;
                                                var toastRect = scene.renderer.LastTreasureStatusRectNdc;
                                                int signatureCandidates = 0, signatureMatches = 0;
                                                // Every second pixel in rows 4–33 and columns 14 to
                                                // width−15 is sampled. A pixel becomes a candidate
                                                // when all of its RGB channels are at least 160.
                                                for (int scanY = 4; scanY < 34; scanY += 2)
                                                        for (int scanX = 14; scanX < hintWidth - 14; scanX += 2)
                                                        {
                                                                int imageIndex = (scanY * hintWidth + scanX) * 4;
                                                                if (Math.Min(hintImage[imageIndex], Math.Min(hintImage[imageIndex + 1], hintImage[imageIndex + 2])) < 160) continue;
                                                                signatureCandidates++;
                                                                // The toast rectangle is read as NDC left, bottom,
                                                                // right, top and mapped to pixels, with y flipped
                                                                // from the top. With width 1920, left −0.5, right
                                                                // 0.5, hintWidth 400 and scanX 100: 0.5 × 960 +
                                                                // 100.5 × 1 × 1920 / 800 = 480 + 241.2, which gives
                                                                // x = 721.
                                                                int screenX = (int)((toastRect.Item1 + 1f) * profile.Item2 / 2f + (scanX + 0.5f) * (toastRect.Item3 - toastRect.Item1) * profile.Item2 / (2 * hintWidth));
                                                                int screenY = (int)((1f - toastRect.Item4) * profile.Item3 / 2f + (scanY + 0.5f) * (toastRect.Item4 - toastRect.Item2) * profile.Item3 / (2 * hintHeight));
                                                                bool far = false;
                                                                // The 5 × 5 neighbourhood counts as a match when any
                                                                // on-screen pixel is within 55 of the hint pixel on
                                                                // every RGB channel. Setting far ends the search.
                                                                for (int dy = -2; dy <= 2 && !far; dy++) for (int dx = -2; dx <= 2; dx++)
                                                                        {
                                                                                int screenIndex;
                                                                                if (screenX + dx < 0 || screenX + dx >= profile.Item2 || screenY + dy < 0 || screenY + dy >= profile.Item3) continue;
                                                                                screenIndex = ((screenY + dy) * profile.Item2 + screenX + dx) * 4;
                                                                                if (Enumerable.Range(0, 3).Max(c => Math.Abs(hintFrame[screenIndex + c] - hintImage[imageIndex + c])) <= 55) { far = true; break; }
                                                                        }
                                                                if (far) signatureMatches++;
                                                        }
                                                // The title, measured in the same bold font size,
                                                // must fit within the hint width minus the 14-pixel
                                                // margins the scan skips on each side.
                                                using var toastFont = new SDraw.Font(EmojiFontFamily, 16.5f, SDraw.FontStyle.Bold);
                                                using var toastMeasure = new SDraw.Bitmap(hintWidth, hintHeight); using var toastGraphics = SDraw.Graphics.FromImage(toastMeasure);
                                                var titleSize = toastGraphics.MeasureString(scene.sim.LastFigureFoundTitle, toastFont);
                                                // At least 30 candidates and a 75% match rate are
                                                // required; with 40 candidates, 30 must match.
                                                check(scene.renderer.LastFigureFoundStatusDrawn && signatureCandidates > 30 && signatureMatches >= signatureCandidates * 0.75f &&
                                                        titleSize.Width <= hintWidth - 28,
                                                        profile.Item1 + "/own-" + visit + "-encounter-toast-is-unclipped-and-has-native-title-glyphs=" + signatureMatches + "/" + signatureCandidates, ref runner);
                                        }
                                }
                                // 38 figures × 3 actions must give 114 distinct pairs, so a
                                // skipped action or a duplicate capture fails here.
                                check(tiles.Count == 114 && tiles.Select(tile => (tile.figure, tile.action)).Distinct().Count() == 114, "all-38-figures-have-three-native-action-captures", ref runner);
                                WriteCollectionSheet(buzzTiles, Path.Combine(directory, "buzz-vliegshow.png"), true);
                                foreach (var series in FigureCatalog.Series)
                                {
                                        var actiontiles = tiles.Where(tile => series.Contains(tile.figure)).ToArray();
                                        // Each sheet holds at most 24 tiles, so a series with 30
                                        // tiles is written as two sheets of 24 and 6.
                                        for (int part = 0; part * 24 < actiontiles.Length; part++)
                                                WriteCollectionSheet(actiontiles.Skip(part * 24).Take(24).ToArray(), Path.Combine(directory, series.Id + "-actiebeelden-" + (part + 1) + ".png"), false);
                                }
                        }
                        finally { renderer.Dispose(); }
                }
                catch (Exception ex) { runner.failures++; runner.report.AppendLine("figureActionsRenderSmoke=FAIL " + ex); }
                finally
                {
                        // The static UI viewport context and scale are reset even after a failure.
                        ValteTor.Render.WorldRenderer.SetUiViewportContext(0, 0, 0, 0, 96);
                        ValteTor.Render.WorldRenderer.UiScale = 1;
                }

                // A pixel counts as different when the summed absolute RGB difference exceeds 40;
                // alpha is ignored. For example, (100,100,100) against (120,115,110) sums to 45.
                bool PixelDifferent(byte[] first, byte[] second, int index)
                        => Math.Abs(first[index] - second[index]) + Math.Abs(first[index + 1] - second[index + 1]) + Math.Abs(first[index + 2] - second[index + 2]) > 40;
                // Only pixels where the actor covers either frame, meaning either frame differs
                // from the empty background, are counted, and then only if the two frames also
                // differ from each other.
                int ActorPixelChanges(byte[] before, byte[] after, byte[] empty)
                {
                        int count = 0;
                        for (int pixel = 0; pixel < before.Length; pixel += 4)
                                if (PixelDifferent(before, empty, pixel) || PixelDifferent(after, empty, pixel))
                                        if (PixelDifferent(before, after, pixel)) count++;
                        return count;
                }
                float MeshMovement(Vector3[] before, Vector3[] after)
                        => before.Zip(after, Vector3.Distance).DefaultIfEmpty().Max();
                runner.report.AppendLine($"figureActionsRenderSmoke: checks={runner.checks} failures={runner.failures} status={(runner.failures == 0 ? "OK" : "FAIL")}");
                // The report is written to the output directory and echoed to the console before
                // the exit code is returned.
                File.WriteAllText(Path.Combine(directory, "figure-actions-render-smoke.txt"), runner.report.ToString());
                Console.WriteLine(runner.report.ToString());
                return runner.failures == 0 ? 0 : 2;
        }
}
