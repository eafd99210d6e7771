/*
 * Two offscreen acceptance runs for the Parts edition, plus a helper that keeps the planetary LAN
 * session in step with the current network objects. Each run builds a Simulation, drives it
 * through FrameInput ticks, book button callbacks and a WorldRenderer drawing into an
 * OffscreenSurface, and writes PNGs and a report into a directory it has just created. Every
 * outcome goes through a local Record function that also counts failures. An exception ends the
 * scenario early, but the report is still written. Each run returns 0 when nothing failed, 1 on
 * any failure, and 2 when the output directory is refused.
 */
using ValteTor.Core;
using ValteTor.Render;
using ImageSharp = SixLabors.ImageSharp;
using ImageSharpPixelFormat = SixLabors.ImageSharp.PixelFormats;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Build-input run: checks the hotbar wheels, places, undoes and save-restores every prefab,
    /// repeats the place and undo for two models on the round world, and saves two book images. It
    /// writes check.json with one entry per Record call.
    /// </summary>
    private static int RunPartsBuildSmoke(string outputDirectory)
    {
        string directory = Path.GetFullPath(outputDirectory);
        // An existing file or directory is refused before anything is created, so files from an
        // earlier proof are never mixed with the new ones.
        if (Directory.Exists(directory) || File.Exists(directory))
        {
            Console.Error.WriteLine("Choose a fresh proof directory.");
            return 2;
        }
        Directory.CreateDirectory(directory);
        // Anonymous objects, serialized as-is into check.json; checks and failures are passed by
        // ref to the local helpers.
        var checks = new List<object>();
        int failures = 0;

        try
        {
            var sim = new Simulation(94071, 128, 1, null, WorldEdition.Parts, 9, CityLandscapeTemplate.Flat)
            {
                DistantTerrain = false,
                DiscoveryHelperEnabled = false
            };
            AuditAllesDicht(sim);
            sim.WelcomeOpen = false;
            // Removes entities and particles from the scene before any frame is captured.
            sim.Entities.Clear();
            sim.Particles.Clear();
            sim.SetViewDistance(1);
            // The part world is replaced by one whose generator fills only chunks 12 to 15 on both
            // axes, 16 chunks in all, with one placement per chunk at (cx*32, 100, cz*32); for
            // example, chunk (12,12) gives (384, 100, 384). Every other chunk is empty.
            sim.World.PartWorld = new BrickPartWorld(sim.WorldSeed, (cx, cz) =>
                cx >= 12 && cx <= 15 && cz >= 12 && cz <= 15
                    ? new[] { new BrickPartPlacement(0, "3811", 23, cx * 32, 100, cz * 32, 0) }
                    : Array.Empty<BrickPartPlacement>(), 256);
            // Runs after PartWorld has been replaced, so the editor starts on the new part world.
            sim.InitializeBrickPartEditor();
            sim.Weather.ForceState(Weather.Kind.Clear);
            // Clear weather, the lock and a fixed time of day are set so that every capture in
            // this run uses the same lighting.
            sim.Weather.Locked = true;
            sim.Time.Day = 0.4f;

            // software: false asks for a hardware device; the check below records whether it
            // actually got WARP instead.
            using var graphics = new GraphicsDevice(new TextureAtlas(1, WorldEdition.Parts), software: false);
            // Large enough that the smallest parts remain legible even if a future
            // headless target disables the renderer's favourable high-resolution bias.
            using var surface = new OffscreenSurface(graphics, 1600, 1000);
            using var renderer = new WorldRenderer(graphics) { ShowFirstPersonHand = true, FarBoats = false };
            // The UI viewport is given the surface size, 1600 by 1000 at 96 DPI, so HUD captures
            // line up with the offscreen frame.
            WorldRenderer.SetUiViewportContext(1600, 1000, 1600, 1000, 96);
            WorldRenderer.UiScale = 1f;
            // A WARP fallback is recorded as a failure, but the run still goes on.
            Record(!graphics.IsWarp, "hardware-D3D11", "", ref checks, ref failures);
            Capture(4f, sim, surface, renderer);

            // Player 1, part "3003", colour 1. The next check only passes if one wheel step moves
            // to "3004", so it relies on that catalogue order.
            sim.SelectBrickPart(1, "3003", 1);
            var wheel = new FrameInput { HotbarScroll = 1 };
            Tick(wheel, sim, surface, renderer);
            var selection = sim.GetPartSelection(1);
            Record(selection.PartId == "3004", "wheel-changes-real-part", "", ref checks, ref failures);

            // The selection is taken before the colour scroll, so the check can require the same
            // part with a different colour.
            var selectionBeforeColour = sim.GetPartSelection(1);
            var colourWheel = new FrameInput { HotbarColourScroll = 1 };
            Tick(colourWheel, sim, surface, renderer);
            selection = sim.GetPartSelection(1);
            Record(selection.PartId == selectionBeforeColour.PartId &&
                selection.Colour != selectionBeforeColour.Colour,
                "shift-wheel-changes-colour", "", ref checks, ref failures);

            var categoryWheel = new FrameInput { HotbarCategoryScroll = 1 };
            Tick(categoryWheel, sim, surface, renderer);
            selection = sim.GetPartSelection(1);
            // One category step from this selection has to land in the group with id "platen".
            Record(BrickPartCatalog.BuildGroupForPart(selection.PartId).Id == "platen",
                "ctrl-wheel-changes-group", "", ref checks, ref failures);

            // Declared outside the loop; each TryRestore overwrites it, so the detail recorded
            // always belongs to the current prefab.
            string? restoreError = null;
            foreach (var definition in BrickPartPrefabCatalog.All)
            {
                // The ground target is placed just past the model's depth. For example, DepthStuds
                // 16 gives 16 * 0.25 + 2.5 = 6.5 units ahead of the player.
                Capture(definition.DepthStuds * 0.25f + 2.5f, sim, surface, renderer);
                Record(sim.SelectBrickPrefab(1, definition.Id),
                    definition.Id + "/select", "", ref checks, ref failures);
                var target = sim.GetBrickPrefabTarget(1);
                Record(target.Valid, definition.Id + "/ground-target", target.Reason,
                    ref checks, ref failures);
                // The failed target has already been recorded; the rest of the steps for this
                // prefab would need a valid target, so they are skipped.
                if (!target.Valid) continue;

                CapturePreview(definition.Id + "-preview", sim, surface, renderer,
                    ref checks, ref failures);
                // The renderer's last ghost has to be this prefab, with more than 36 vertices.
                Record(renderer.LastPartGhostId == "prefab:" + definition.Id &&
                    renderer.LastPartGhostVertices > 36,
                    definition.Id + "/complete-ghost", "", ref checks, ref failures);

                // One right click assembles every verified brick of the prefab into
                // a single undoable action.
                int before = sim.PlaceCount;
                var place = new FrameInput { Place = true };
                Tick(place, sim, surface, renderer);
                // Placing is counted through PlaceCount, so one Place tick has to add exactly
                // PartCount parts; LastCraft gives the game's message as the detail.
                Record(sim.PlaceCount - before == definition.PartCount,
                    definition.Id + "/one-click-whole-model", sim.LastCraft,
                    ref checks, ref failures);
                Record(sim.PartUndoAvailable(1) == 1,
                    definition.Id + "/one-undo-action", "", ref checks, ref failures);

                // The save is restored into a fresh world whose generator yields nothing, so only
                // edits from the save can appear. Because each earlier prefab was undone, the edit
                // count has to equal this prefab's PartCount.
                var saved = sim.World.PartWorld.CaptureSave();
                var restored = new BrickPartWorld(sim.WorldSeed, static (_, _) =>
                    Array.Empty<BrickPartPlacement>(), 256);
                // The && short-circuits: when TryRestore fails, the count is not read and
                // restoreError carries the reason.
                Record(restored.TryRestore(saved, out restoreError) &&
                    restored.CaptureSave().Edits.Length == definition.PartCount,
                    definition.Id + "/save-restore", restoreError, ref checks, ref failures);

                // The prefab selection is cleared before the view of the placed model is captured.
                sim.ClearBrickPrefabSelection(1);
                // Use the verified construction volume itself and look at its centre.
                Vector3 build = (target.Min + target.Max) * 0.5f;
                // The camera sits 14, 10 and 18 units from the centre of the build volume and
                // looks back at it.
                Point(build + new Vector3(14f, 10f, 18f), build, sim,
                    surface, renderer);
                CapturePreview(definition.Id + "-placed", sim, surface, renderer,
                    ref checks, ref failures);

                var undo = new FrameInput { BuildUndo = true };
                Tick(undo, sim, surface, renderer);
                // After undo the part world has to hold no edits, so the next prefab's save check
                // starts from zero.
                Record(sim.World.PartWorld.CaptureSave().Edits.Length == 0,
                    definition.Id + "/whole-model-undone", sim.LastCraft,
                    ref checks, ref failures);
            }

            // The same ordinary button command on a tabletop and a much larger core
            // model, both on the round world.
            sim = new Simulation(94071, 256, 1, null, WorldEdition.Parts, 9, CityLandscapeTemplate.Flat)
            {
                DistantTerrain = false,
                DiscoveryHelperEnabled = false
            };
            // Round-world mode is switched on before the audit and the editor setup that follow.
            sim.EnablePlanetaryRoundWorld();
            AuditAllesDicht(sim);
            sim.WelcomeOpen = false;
            sim.Entities.Clear();
            sim.Particles.Clear();
            sim.SetViewDistance(1);
            sim.InitializeBrickPartEditor();
            sim.Weather.ForceState(Weather.Kind.Clear);
            sim.Weather.Locked = true;
            sim.Time.Day = 0.4f;
            // Only these two models are tried on the round world; each is placed and undone at the
            // same spawn.
            foreach (string id in new[] { "table", "castle" })
            {
                var definition = BrickPartPrefabCatalog.Find(id);
                AuditAllesDicht(sim);
                // Both models start from the same fixed spawn on the ground, with flying switched
                // off.
                sim.Player.Spawn(new Vector3(8828.5f, 41.125f, 8178.0f));
                sim.Player.Flying = false;
                // Keep the whole round-world build target in view.
                Point(sim.Player.Eye,
                    new Vector3(8828.5f, 41.0f,
                        8178.0f - definition.DepthStuds * 0.25f - 4.5f),
                    sim, surface, renderer);
                // Called before the prefab is selected, in the same order that Capture uses.
                sim.Planetary.AdoptCompatibilityAction(1);
                sim.SelectBrickPrefab(1, id);
                var target = sim.GetBrickPrefabTarget(1);
                Record(target.Valid, id + "/round-world-target", target.Reason, ref checks, ref failures);
                CapturePreview(id + "-round-world-preview", sim, surface, renderer,
                    ref checks, ref failures);
                Record(renderer.LastPartGhostId == "prefab:" + id && renderer.LastPartGhostVertices > 36,
                    id + "/round-world-complete-ghost", "", ref checks, ref failures);
                int before = sim.PlaceCount;
                var place = new FrameInput { Place = true };
                Tick(place, sim, surface, renderer);
                Record(sim.PlaceCount - before == definition.PartCount,
                    id + "/round-world-whole-model", sim.LastCraft, ref checks, ref failures);
                // Undo follows straight after placing, so the castle also starts with no edits;
                // this pass has no save check.
                var undo = new FrameInput { BuildUndo = true };
                Tick(undo, sim, surface, renderer);
                Record(sim.World.PartWorld.CaptureSave().Edits.Length == 0,
                    id + "/round-world-whole-undo", sim.LastCraft, ref checks, ref failures);
            }

            // Returns the player to spawn before the book images are rendered.
            Capture(4f, sim, surface, renderer);
            sim.SelectBrickPrefab(1, "castle");
            // Book view state is looked up per simulation. These two images are only saved, not
            // checked, so they add a failure only if something throws.
            BuildBookViews.GetOrCreateValue(sim).Models = true;
            SaveRgbaAsPng(BuildPartBookImage(sim, 1100, BlockBookHeight(),
                out int previewW, out int previewH), previewW, previewH,
                Path.Combine(directory, "build-models-book.png"));
            // Restore the ordinary item-book layout, then search for a part number.
            BuildBookViews.GetOrCreateValue(sim).Models = false;
            // Models is switched off first, so the search runs on the item book and not on the
            // models page.
            BuildBookViews.GetOrCreateValue(sim).Query = "87079";
            SaveRgbaAsPng(BuildPartBookImage(sim, 1100, BlockBookHeight(),
                out int searchW, out int searchH), searchW, searchH,
                Path.Combine(directory, "search-new-part.png"));
        }
        catch (Exception exception)
        {
            // Record the failure so the report is still written.
            failures++;
            // Checks after the failing step are never reached, so check.json lists only the checks
            // made before the exception.
            checks.Add(new { name = "exception", passed = false, detail = exception.ToString() });
            Console.Error.WriteLine(exception);
        }
        // Runs after the try block, so check.json is written whether or not an exception happened.
        File.WriteAllText(Path.Combine(directory, "check.json"), JsonSerializer.Serialize(
            new { version = FunCraftVersion, failures, checks },
            new JsonSerializerOptions { WriteIndented = true }));
        return failures == 0 ? 0 : 1;

        // Every check is one entry of check.json, with its detail (the game's own message or
        // reason) when one is given.
        static void Record(bool passed, string name, string? detail, ref List<object> checks, ref int failures)
        {
            // A failed check adds one to failures; detail is stored as "" when null.
            if (!passed) failures++;
            checks.Add(new { name, passed, detail = detail ?? "" });
        }

        // Puts the camera exactly at eye, looking at target, and loads the world around it.
        static void Point(Vector3 eye, Vector3 target, Simulation sim, OffscreenSurface surface, WorldRenderer renderer)
        {
            // Yaw is atan2(x, z), so yaw 0 faces +Z. Pitch is the vertical angle over the
            // horizontal length, with that length kept at least 0.001. For example, look (0, -3,
            // 4) gives yaw 0 and pitch atan2(-3, 4), about -0.64 rad.
            var look = target - eye;
            sim.Camera.Eye = eye;
            sim.Camera.Yaw = MathF.Atan2(look.X, look.Z);
            sim.Camera.Pitch = MathF.Atan2(look.Y, MathF.Max(0.001f, new Vector2(look.X, look.Z).Length()));
            // Loads the world around the new eye out to Camera.Far before anything is drawn.
            renderer.Prewarm(sim.World, eye, sim.Camera.Far);
        }

        // Renders one frame of the current state, so the renderer's ghost and hand readings
        // follow what the player now sees.
        static void Draw(Simulation sim, OffscreenSurface surface, WorldRenderer renderer)
        {
            // Cloud time is pinned at 40, so the clouds look the same in every captured frame.
            renderer.SetCloudTimeForHarness(40f);
            renderer.RenderPass(surface, sim, true, 0, 0, surface.Width, surface.Height, true, true);
        }

        // The player stands on the ground at the world's spawn and looks down at the ground the
        // given distance ahead (+Z), where a build target is wanted; one frame is drawn.
        static void Capture(float distance, Simulation sim, OffscreenSurface surface, WorldRenderer renderer)
        {
            // Capture always starts again from SpawnPos on foot, whatever the earlier steps did to
            // the player.
            sim.Player.Spawn(sim.SpawnPos);
            sim.Player.Flying = false;
            // Planetary is null on the flat world, so this call only happens after
            // EnablePlanetaryRoundWorld.
            sim.Planetary?.AdoptCompatibilityAction(1);
            var feet = sim.Player.Position;
            // The target is the feet position moved `distance` along +Z. Because the eye is above
            // the feet, the view tilts down onto the ground ahead.
            Point(sim.Player.Eye, feet + new Vector3(0f, 0f, distance), sim, surface, renderer);
            Draw(sim, surface, renderer);
        }

        // One game frame of this input (the hotbar slot is never picked by it), then one frame
        // drawn.
        static void Tick(FrameInput input, Simulation sim, OffscreenSurface surface, WorldRenderer renderer)
        {
            // Writes into the caller's FrameInput before the update, so -1 is set on every tick.
            input.HotbarSet = -1;
            // Each tick advances the game by a fixed 1/60 s step.
            sim.Update(input, 1f / 60f);
            Draw(sim, surface, renderer);
        }

        // Renders the view with the HUD (twice, cloud time pinned), saves name.png beside
        // check.json and records whether the frame really shows something: more than 64
        // different colours.
        void CapturePreview(string name, Simulation sim, OffscreenSurface surface, WorldRenderer renderer, ref List<object> checks, ref int failures)
        {
            Draw(sim, surface, renderer);
            Draw(sim, surface, renderer);
            // Only the second of the two frames drawn is captured.
            var pixels = surface.Capture();
            SaveRgbaAsPng(pixels, surface.Width, surface.Height, Path.Combine(directory, name + ".png"));
            var colours = new HashSet<int>();
            // The stride is 4 * 97 bytes, so every 97th RGBA pixel is sampled, with alpha ignored.
            // Sampling stops once 65 colours are found. At 1600 by 1000 that is at most about
            // 16,495 samples.
            for (int p = 0; p + 3 < pixels.Length && colours.Count <= 64; p += 4 * 97)
                colours.Add(pixels[p] << 16 | pixels[p + 1] << 8 | pixels[p + 2]);
            Record(colours.Count > 64, name + "/rendered-frame", colours.Count + " colours", ref checks, ref failures);
        }
    }

    /// <summary>
    /// World run: checks a fresh Parts world, its attractions and standalone prototypes, places and
    /// undoes a part through input, drives the book and guide callbacks, and saves the world. It
    /// writes report.txt and result.json and returns 0, 1 or 2.
    /// </summary>
    private static int RunPartsWorldSmoke(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        // Surrounding whitespace and quotes are trimmed, so a quoted path argument resolves to the
        // same directory.
        string directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        // The added separator means StartsWith only accepts a child of root, not root itself or a
        // sibling folder whose name starts with the same text.
        string root = Path.GetFullPath(@"E:\FunCraft-proof-2026-10-17\brick-components") +
                      Path.DirectorySeparatorChar;
        // The match is case-insensitive. An existing target is refused just as in the build run.
        if (!directory.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
            Directory.Exists(directory) || File.Exists(directory))
        {
            Console.Error.WriteLine("Parts smoke needs a fresh child directory under " + root);
            return 2;
        }
        Directory.CreateDirectory(directory);

        // Here checks is a count, not a list; the outcome of each check goes into report as one
        // text line.
        int checks = 0, failures = 0;
        var report = new StringBuilder();
        var shots = new List<object>();

        try
        {
            using var graphics = new GraphicsDevice(new TextureAtlas(1, WorldEdition.Parts), software: false);
            using var surface = new OffscreenSurface(graphics, 1280, 720);
            using var renderer = new WorldRenderer(graphics)
            {
                ShowFirstPersonHand = false, FarBoats = false
            };
            // The device type is only written to the report here; unlike the build run, WARP does
            // not count as a failure.
            report.AppendLine("D3D11=" + (graphics.IsWarp ? "WARP" : "hardware") +
                "; visual acceptance, not an FPS benchmark.");

            WorldRenderer.SetUiViewportContext(1280, 720, 1280, 720, 96);
            WorldRenderer.UiScale = 1f;

            // Core edition already contains all verified traditional sets.
            var sim = new Simulation(94071, 128, 1, null, WorldEdition.Parts, 9, CityLandscapeTemplate.Flat)
            {
                WelcomeOpen = false,
                DistantTerrain = false,
                DiscoveryHelperEnabled = false,
                HudControlsHintEnabled = false
            };
            AuditAllesDicht(sim);
            sim.SetViewDistance(1);
            sim.Weather.ForceState(Weather.Kind.Clear);
            sim.Weather.Locked = true;
            sim.Time.Day = 0.35f;
            Record(sim.World.PartWorld != null &&
                sim.Edition == WorldEdition.Parts,
                "fresh-world/actual-component-storage", ref checks, ref failures);
            // The check passes with at least 44 parts, so a larger catalogue still passes.
            Record(BrickPartCatalog.Parts.Count >= 44,
                "catalogue/all-forty-four-verified-parts", ref checks, ref failures);

            // The real world spawn.
            Vector3 start = sim.SpawnPos;
            sim.Player.Spawn(start);
            // The camera sits 10, 8 and 16 units from the spawn and looks at a point one unit
            // above it.
            Point(start + new Vector3(10f, 8f, 16f), start + Vector3.UnitY,
                sim, surface, renderer);
            // checks is passed by value, so each shot records how many checks came before it.
            Snap("00-fresh-components", false, shots, checks, ref failures);
            Record(sim.WorldAttractions.Count == BrickWorldSets.ForEdition(sim.Edition).Count,
                "fresh-world/all-playable-prefabs", ref checks, ref failures);

            // One real view per ordinary Brick Park prefab. The camera distance comes
            // from the measured shell so wide landmarks remain inspectable.
            foreach (WorldAttractionSite attraction in sim.WorldAttractions)
            {
                sim.Player.Spawn(attraction.Position);
                // IndexOf is looked up by the attraction's Name; a negative index fails the check
                // and skips the view.
                int prefabIndex = StructureRegistry.IndexOf(attraction.Name);
                Record(prefabIndex >= 0,
                    attraction.Id + "/registered-component-prefab", ref checks, ref failures);
                if (prefabIndex >= 0)
                {
                    var info = StructureRegistry.MeasuredInfo(prefabIndex);
                    // The view point is max(3, Height * 0.35) above the site, and the distance is
                    // max(20, Radius * 1.6). For example, Radius 30 and Height 20 give a view 7 up
                    // and a camera offset of (33.6, 26.4, 48).
                    Vector3 view = attraction.Position +
                        new Vector3(0f, MathF.Max(3f, info.Height * 0.35f), 0f);
                    float distance = MathF.Max(20f, info.Radius * 1.6f);
                    Point(view + new Vector3(distance * 0.7f, distance * 0.55f, distance),
                        view, sim, surface, renderer);
                    Snap("prefab-" + attraction.Id, false, shots, checks, ref failures);

                    // The box reaches Radius + 8 sideways, 20 below and 80 above the view point.
                    // The check needs at least one placement, and each placement's colour has to
                    // be supported by its definition.
                    var placements = sim.World.PartWorld!.QueryParts(
                        view - new Vector3(info.Radius + 8, 20, info.Radius + 8),
                        view + new Vector3(info.Radius + 8, 80, info.Radius + 8)).ToArray();
                    Record(placements.Length > 0 &&
                        placements.All(static p => p.Definition.SupportsColour(p.Colour)),
                        attraction.Id + "/individual-verified-components", ref checks, ref failures);
                }
            }

            // Ordinary prototypes: straight, curved, round, wide, tall and a
            // transparent round dome are all placed as single components.
            var prototypeParts = new[]
            {
                "3001", "3020", "35381", "3941", "2417", "2423", "11477", "50950", "3811"
            };
            // These hold the out values of each TryPlace call and are overwritten on every
            // iteration.
            BrickPartPlacement origin = default;
            string? reason = null;
            for (int i = 0; i < prototypeParts.Length; i++)
            {
                var definition = BrickPartCatalog.GetPart(prototypeParts[i]);
                // Every prototype is placed in the first colour its definition allows.
                int first = definition.AllowedColours[0].LegoColourId;
                // Keep every standalone prototype apart from its neighbours.
                bool placed = sim.World.PartWorld!.TryPlace(
                    definition.PartId, first,
                    (int)start.X * 2 + i * 48, 500,
                    (int)start.Z * 2,
                    0, out origin, out reason);
                // The placement reason is added to the check name; a null reason adds nothing.
                Record(placed, "prototype-" + definition.PartId + "/ordinary-component-placement " + reason,
                    ref checks, ref failures);
                if (!placed) continue;
                // The largest body dimension sets the camera distance, so big and small parts fill
                // the view in a similar way.
                float extent = MathF.Max((float)definition.BodyWidthWorld,
                    MathF.Max((float)definition.BodyDepthWorld, (float)definition.BodyHeightWorld));
                Vector3 looking = origin.ModelOrigin + new Vector3(0,
                    (float)definition.BodyHeightWorld * 0.5f, 0);
                sim.Player.Spawn(looking + new Vector3(0, 0, 4));
                // The player is moved 4 units toward +Z from the part and set to flying.
                sim.Player.Flying = true;
                Point(looking + new Vector3(extent * 0.9f + 1f,
                        extent * 0.6f + 1f, extent * 1.2f + 2f), looking,
                    sim, surface, renderer);
                Snap("prototype-" + definition.PartId, false, shots, checks, ref failures);
            }

            // The proof uses gameplay input dispatch rather than changing arrays behind the UI.
            AuditAllesDicht(sim);
            sim.Player.Spawn(start);
            sim.Player.Flying = false;
            // The eye is 1.62 units above the spawn, looking at the ground 3 units along X and 2
            // along Z, where the placement target is expected.
            Vector3 eye = start + new Vector3(0f, 1.62f, 0f);
            Vector3 ghostLook = start + new Vector3(3f, 0f, 2f);
            Point(eye, ghostLook, sim, surface, renderer);
            sim.SelectBrickPart(1, "3003", 21);
            var placedBeforeGhost = sim.World.PartWorld!.Stats;
            // The part count before placing; the place and undo checks below both compare against
            // it.
            int ghostBeforePlacement = placedBeforeGhost.PlacedParts;
            var targetBeforePlacement = sim.GetPartTarget(1);
            Record(targetBeforePlacement.Valid,
                "editing/ordinary-crosshair-valid-placement", ref checks, ref failures);
            report.AppendLine("editing/target=" + targetBeforePlacement);
            // HotbarSet -1 is set directly because this run calls Update without the Tick helper.
            var placeFrame = new FrameInput { HotbarSet = -1, Place = true };
            sim.Update(placeFrame, 0.016f);
            var stats = sim.World.PartWorld.Stats;
            Record(stats.PlacedParts == ghostBeforePlacement + 1,
                "editing/ordinary-rightclick-places-one-real-part", ref checks, ref failures);
            // Ten empty updates of 0.025 s each, 0.25 s of game time, run between placing and
            // undoing.
            for (int repeatTick = 0; repeatTick < 10; repeatTick++)
            {
                var larger = new FrameInput { HotbarSet = -1 };
                sim.Update(larger, 0.025f);
            }
            var undoGhost = new FrameInput { HotbarSet = -1, BuildUndo = true };
            sim.Update(undoGhost, 0.016f);
            stats = sim.World.PartWorld.Stats;
            // Undo has to bring PlacedParts back to its value from before placing.
            Record(stats.PlacedParts == ghostBeforePlacement,
                "editing/ordinary-control-z-restores-world", ref checks, ref failures);

            // The camera is pointed from the player's current Eye, now that the updates have run.
            Point(sim.Player.Eye, ghostLook, sim, surface, renderer);
            renderer.ShowFirstPersonHand = true;
            // The hand image is built from the current selection and hotbar slot and given to the
            // renderer before the HUD shot, so the check below can read LastHandItemName.
            renderer.SetSelectedItemImage(1,
                BuildPlayerSelectedItemHudImage(sim, sim.Selected, sim.HotbarIndex, 1,
                    out int handW, out int handH),
                handW, handH);
            Snap("editing-selected-hand-and-ghost", true, shots, checks, ref failures);
            Record(renderer.LastHandItemName.Contains("3003"),
                "editing/actual-selected-part-in-hand", ref checks, ref failures);
            Record(renderer.LastPartGhostId == "3003" && renderer.LastPartGhostVertices > 0,
                "editing/actual-shape-ghost-not-voxel-box", ref checks, ref failures);
            renderer.ShowFirstPersonHand = false;

            // Exercise every ordinary book category through the real book callbacks,
            // rendering each page into the menu texture before its screenshot.
            foreach (int category in Enumerable.Range(0, PartBookCategories.Length))
            {
                AuditAllesDicht(sim);
                sim.BlockBookOpen = true;
                PanelState panel = PanelStates.GetOrCreateValue(sim);
                panel.PartBookCategory = category;
                panel.PartBookPage = 0;
                var image = BuildBlockBookImage(sim, 1100, BlockBookHeight(),
                    out int imageW, out int imageH);
                renderer.SetBlockBookImage(image, imageW, imageH);
                Snap("book-category-" + category, true, shots, checks, ref failures);
                // The checks read _infoButtons after each page is built and need both labels to be
                // present.
                Record(_infoButtons!.Any(b => b.Label == "Bouwen →") &&
                    _infoButtons.Any(b => b.Label == "↻ Draai 90°"),
                    "book/category-" + category + "/real-build-and-rotation-controls",
                    ref checks, ref failures);
            }
            // First throws when the label is missing; the outer catch then records that as a
            // failure.
            var rotateButton = _infoButtons!.First(b => b.Label == "↻ Draai 90°");
            var beforeRotate = sim.GetPartSelection(1);
            int beforeQuarter = beforeRotate.QuarterTurns;
            rotateButton.OnClick?.Invoke(sim, new Settings());
            var afterRotate = sim.GetPartSelection(1);
            // The & 3 wraps quarter turns, so 3 goes back to 0.
            Record(afterRotate.QuarterTurns == ((beforeQuarter + 1) & 3),
                "book/real-rotation-callback", ref checks, ref failures);
            // The page is rebuilt after the rotation, and only then is the build button read from
            // _infoButtons; the image is not used.
            BuildBlockBookImage(sim, 1100, BlockBookHeight(),
                out int rotatedW, out int rotatedH);

            var buildButton = _infoButtons.First(b => b.Label == "Bouwen →");
            buildButton.OnClick?.Invoke(sim, new Settings());
            Record(!sim.BlockBookOpen, "book/build-button-resumes-game", ref checks, ref failures);
            // Review the complete global catalogue by guide pages, one page at a time.
            for (int guideIndex = 0; guideIndex < (BrickWorldSets.All.Count + 3) / 4; guideIndex++)
            {
                sim.BlockBookOpen = true;
                PanelState panel = PanelStates.GetOrCreateValue(sim);
                panel.PartBookPlaces = true;
                panel.PartBookPlacePage = guideIndex;
                var image = BuildBlockBookImage(sim, 1100, BlockBookHeight(),
                    out int imageW, out int imageH);
                renderer.SetBlockBookImage(image, imageW, imageH);
                Snap("parts-guide-page-" + guideIndex, true, shots, checks, ref failures);
                // Either label counts as a follow button.
                var followButton = _infoButtons.FirstOrDefault(b =>
                    b.Label is "Volg deze plek →" or "Gekozen doel →");
                Record(followButton != null,
                    "guide/page-" + guideIndex + "/real-follow-button",
                    ref checks, ref failures);
                if (followButton != null)
                    followButton.OnClick?.Invoke(sim, new Settings());
                // The first set on each page is the destination the follow button has to choose.
                string expectedName = BrickWorldSets.All[guideIndex * 4].Name;
                Record(!sim.BlockBookOpen &&
                    sim.GetPointsOfInterest().Any(p => p.Kind == Simulation.PoiKind.Nature &&
                        p.Name == expectedName),
                    "guide/page-" + guideIndex + "/chooses-real-core-destination",
                    ref checks, ref failures);
            }

            // Ordinary world save: no special actions or a separate component editor.
            string savePath = Path.Combine(directory, "acceptance-world.funcraft.save");
            // The save message is added to the check name, so it shows up in the report.
            Record(SaveGame.TrySave(sim, savePath, out string saveMessage),
                "save/ordinary-world-save " + saveMessage, ref checks, ref failures);
            // The saved file has to contain "parts", in any case.
            Record(File.Exists(savePath) && File.ReadAllText(savePath).Contains("parts",
                    StringComparison.OrdinalIgnoreCase),
                "save/new-edition-preserved", ref checks, ref failures);

            // Renders the view (with or without HUD, twice, cloud time pinned) as name.png and lists
            // it among the shots with the number of checks made before it. A frame with hardly any
            // different colours is a failed shot.
            void Snap(string name, bool hud, List<object> shotList, int checksSoFar, ref int failures)
            {
                for (int pass = 0; pass < 2; pass++)
                {
                    renderer.SetCloudTimeForHarness(40f);
                    renderer.RenderPass(surface, sim, hud, 0, 0, surface.Width, surface.Height, true, true);
                }
                var pixels = surface.Capture();
                string file = Path.Combine(directory, name + ".png");
                SaveRgbaAsPng(pixels, surface.Width, surface.Height, file);
                var colours = new HashSet<int>();
                for (int p = 0; p + 3 < pixels.Length && colours.Count <= 64; p += 4 * 97)
                    colours.Add(pixels[p] << 16 | pixels[p + 1] << 8 | pixels[p + 2]);
                bool shown = colours.Count > 64;
                // The blank frame is reported by name; the shot is still listed, with shown set to
                // false.
                if (!shown) { failures++; report.AppendLine(name + ": FAIL (blank frame)"); }
                shotList.Add(new { name, file = Path.GetFileName(file), hud, afterChecks = checksSoFar, colours = colours.Count, shown });
            }
        }
        catch (Exception exception)
        {
            failures++;
            report.AppendLine(exception.ToString());
            Console.Error.WriteLine(exception);
        }

        // Both files are written after the try, whether or not an exception happened.
        File.WriteAllText(Path.Combine(directory, "report.txt"), report.ToString());
        File.WriteAllText(Path.Combine(directory, "result.json"), JsonSerializer.Serialize(
            new { checks, failures, shots }, new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine($"Parts smoke: {checks} checks, {failures} failures. Proof: {directory}");
        return failures == 0 ? 0 : 1;

        // Every check is one line of report.txt.
        void Record(bool passed, string name, ref int checks, ref int failures)
        {
            checks++;
            if (!passed) failures++;
            report.AppendLine(name + ": " + (passed ? "OK" : "FAIL"));
        }

        // Puts the camera exactly at eye, looking at target, and loads the world around it.
        static void Point(Vector3 eye, Vector3 target, Simulation sim, OffscreenSurface surface, WorldRenderer renderer)
        {
            // Same calculation as the Point in RunPartsBuildSmoke: yaw 0 faces +Z, and the
            // horizontal length is kept at least 0.001.
            var look = target - eye;
            sim.Camera.Eye = eye;
            sim.Camera.Yaw = MathF.Atan2(look.X, look.Z);
            sim.Camera.Pitch = MathF.Atan2(look.Y, MathF.Max(0.001f, new Vector2(look.X, look.Z).Length()));
            renderer.Prewarm(sim.World, eye, sim.Camera.Far);
        }

    }

    /// <summary>
    /// Keeps sim.Planetary.NativeLan matching the current server and client; it returns straight
    /// away when there is no planetary world.
    /// </summary>
    private static void EnsurePlanetaryLan(Simulation sim, NetServer? server, NetClient? client)
    {
        if (sim.Planetary == null) return;
        // A client counts as authority only when it is connected with MySlot between 2 and 64,
        // inclusive.
        bool authority = client != null && client.Connected &&
            client.MySlot is >= 2 and <= 64;
        var current = sim.Planetary.NativeLan;
        // The transport instances can vanish without a disconnect packet if the app
        // or process state changes. Drop a stale adapter rather than retaining a
        // long-lived simulation reference to a dead transport.
        if (current != null &&
            (!ReferenceEquals(current.Server, server) ||
             !ReferenceEquals(current.Client, authority ? client : null) ||
             (authority && server == null && current.OwnPeer != client!.MySlot)))
        {
            current.Dispose();
            current = null;
        }
        // A new session is created only when there is a server or an authority client. The client
        // is passed only when there is no server, so a client in slot 0 or 1 without a server gets
        // no session.
        if (current == null && (server != null || authority))
            _ = new PlanetaryLanSession(sim, server, server == null ? client : null);
    }
}
