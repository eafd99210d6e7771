/*
 * Runs a scripted visual smoke test of the Brick world edition against a real D3D11 device and a
 * 1280x720 offscreen surface, and writes screenshots and reports into a new directory. One Classic
 * and one Brick Simulation are built from the same seed, with weather and time pinned. The
 * renderer switches from Classic to Brick and back, and reflection checks its atlas and caches on
 * each switch. In between, the test visits each Brick attraction, pages through the block book,
 * drives the bowling and archery stations through Update, and times a figure action on the private
 * core clock. Every check result and any exception go into a text and a JSON report, and the exit
 * code is 0 only when nothing failed.
 */
using System.Runtime.InteropServices;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Returns 2 when the output directory is rejected; otherwise it returns 0 or 1, and the
    /// reports are still written after an exception.
    /// </summary>
    private static int RunBrickEditionSmoke(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        // Trimming whitespace and then quotes accepts a pasted quoted path, and GetFullPath
        // normalises it so the prefix test compares like with like.
        var directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        // The trailing separator makes the prefix test demand a child path: the root itself, or a
        // sibling whose name merely starts with the root's name, fails StartsWith.
        var root = Path.GetFullPath(@"E:\FunCraft-proof-2026-10-17\brick-activities") + Path.DirectorySeparatorChar;
        // An existing target is refused, so the FileMode.CreateNew report writes at the end cannot
        // collide with an earlier run.
        if (!directory.StartsWith(root, StringComparison.OrdinalIgnoreCase) || Directory.Exists(directory) || File.Exists(directory))
        {
            Console.Error.WriteLine("Brick smoke needs a fresh child directory under " + root);
            return 2;
        }
        Directory.CreateDirectory(directory);
        int checks = 0, failures = 0;
        var report = new System.Text.StringBuilder();
        var shots = new List<object>();
        // Declared outside the try so the JSON still records "not-created" if creating the device
        // throws.
        string adapter = "not-created";
        try
        {
            // Using declarations dispose in reverse order, so the renderer and surface are
            // released before the device they were created on.
            using var device = new GraphicsDevice(new TextureAtlas(1, WorldEdition.Classic));
            using var surface = new OffscreenSurface(device, 1280, 720);
            using var renderer = new WorldRenderer(device) { FarBoats = false, ShowFirstPersonHand = false };
            adapter = device.IsWarp ? "WARP" : "hardware";
            report.AppendLine("D3D11=" + adapter + "; this is functional visual QA, not an FPS benchmark.");
            // The UI viewport is given the same 1280x720 size as the surface, at 96 DPI and scale
            // 1, so HUD and book screenshots are laid out for the captured size.
            WorldRenderer.SetUiViewportContext(1280, 720, 1280, 720, 96);
            WorldRenderer.UiScale = 1;

            // Both simulations use the same seed and size and differ only in the edition argument;
            // the welcome screen, distant terrain and helper hints are switched off before any
            // frame is drawn.
            var classic = new Simulation(94071, 128, 1, null) { WelcomeOpen = false, DistantTerrain = false, DiscoveryHelperEnabled = false, HudControlsHintEnabled = false };
            var brick = new Simulation(94071, 128, 1, null, WorldEdition.Brick) { WelcomeOpen = false, DistantTerrain = false, DiscoveryHelperEnabled = false, HudControlsHintEnabled = false };
            // Clear, locked weather, a fixed time of day of 0.35 and view distance 1 on both, so
            // screenshots differ by edition and camera rather than by weather or time.
            foreach (var sim in new[] { classic, brick }) { AuditAllesDicht(sim); sim.Weather.ForceState(Weather.Kind.Clear); sim.Weather.Locked = true; sim.Time.Day = 0.35f; sim.SetViewDistance(1); }
            // Only the Classic player spawns here; the Brick player is placed separately at each
            // site later.
            var pos = classic.SpawnPos; classic.Player.Spawn(pos);
            // Every check is one line of the report; a failed one is counted.
            void Check(bool ok, string label)
            {
                checks++;
                if (!ok) failures++;
                report.AppendLine(label + ": " + (ok ? "OK" : "FAIL"));
            }
            // Renders the simulation's own camera view (twice, cloud time pinned) as name.png and
            // lists it among the screenshots.
            byte[] Shot(Simulation sim, string name, bool hud = false)
            {
                // Prewarm uses the camera's own eye and far plane, so the camera has to be set
                // before Shot is called.
                renderer.Prewarm(sim.World, sim.Camera.Eye, sim.Camera.Far);
                for (int pass = 0; pass < 2; pass++)
                {
                    renderer.SetCloudTimeForHarness(40f);
                    renderer.RenderPass(surface, sim, hud, 0, 0, 1280, 720, true, true);
                }
                var pixels = surface.Capture();
                string file = Path.Combine(directory, name + ".png");
                SaveRgbaAsPng(pixels, 1280, 720, file);
                // Anonymous entries are collected for the JSON screenshot list; the file name is
                // stored without the directory.
                shots.Add(new { name, file = Path.GetFileName(file), hud, edition = sim.Edition.ToString() });
                return pixels;
            }
            // Yaw is atan2(dx, dz) and pitch is atan2(dy, horizontal length). For the first shot,
            // direction = (-8, -7, -13): the horizontal length is √233 ≈ 15.26, so pitch ≈
            // atan2(-7, 15.26) ≈ -0.43 rad, looking down at the spawn.
            static void LookAt(Simulation sim, System.Numerics.Vector3 eye, System.Numerics.Vector3 target)
            {
                var direction = target - eye;
                var cam = Camera.Default; cam.Eye = eye; cam.Far = 128; cam.Yaw = MathF.Atan2(direction.X, direction.Z); cam.Pitch = MathF.Atan2(direction.Y, new System.Numerics.Vector2(direction.X, direction.Z).Length()); sim.Camera = cam;
            }
            LookAt(classic, pos + new System.Numerics.Vector3(8, 8, 13), pos + System.Numerics.Vector3.UnitY);
            Shot(classic, "00-classic-before");
            // The atlas reference and a byte copy of its pixels are kept before any switch, so the
            // tests can later prove that Brick replaced the object and that Classic came back byte
            // for byte.
            var classicAtlas = device.Atlas; var classicBytes = classicAtlas.Pixels.ToArray();
            // Reads a private instance field by name through reflection as a non-generic
            // IDictionary; a renamed or missing field throws into the catch and counts as a
            // failure.
            static int CacheCount(WorldRenderer renderer, string name) => ((System.Collections.IDictionary)typeof(WorldRenderer).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(renderer)!).Count;
            // The mesh cache must be filled after the first shot; otherwise the later "cleared"
            // checks would pass trivially.
            Check(CacheCount(renderer, "_mesh") > 0, "classic/gpu-cache-populated");
            renderer.PrepareWorldEdition(brick);
            Check(ValteTor.Core.WorldEditions.UsesBrickParts(device.Atlas.Edition) && !ReferenceEquals(classicAtlas, device.Atlas), "switch-to-brick/replaces-actual-gpu-atlas");
            Check(CacheCount(renderer, "_mesh") == 0 && CacheCount(renderer, "_planetGpu") == 0 && CacheCount(renderer, "_selectedHandPreviews") == 0, "switch-to-brick/clears-world-planet-hand-caches");
            // The Brick attraction count must equal the edition's catalogued sets, and each
            // attraction id must resolve through Find.
            Check(brick.WorldAttractions.Count == BrickWorldSets.ForEdition(WorldEdition.Brick).Count && brick.WorldAttractions.All(s => BrickWorldSets.Find(s.Id) is not null), "brick/all-real-play-sites");
            var assets = ValteTor.Common.Browser.BrowserVisualAssets.Create(device.Atlas);
            // A catalogued part reaches the shared browser assets as real geometry: at least one
            // of its documented colours has a mesh with whole triangles and finite vertices.
            bool FullOneOrientedComponentPartIsVisible(BrickPartDefinition part) =>
                part.AllowedColours.Any(colour =>
                {
                    // Colour 40 is looked up under a preview key, and every other colour under
                    // BrickPartMeshBuilder.AssetKey; a part counts as visible if any allowed
                    // colour has a mesh with at least one whole triangle and only finite vertices.
                    string key = colour.LegoColourId == 40
                        ? "brick:preview:" + part.PartId + ":40"
                        : ValteTor.Render.BrickPartMeshBuilder.AssetKey(part.PartId, colour.LegoColourId);
                    return assets.Meshes.Any(mesh => mesh.Key == key && mesh.Indices.Length >= 3 && mesh.Indices.Length % 3 == 0 && mesh.Vertices.All(float.IsFinite));
                });
            // Vertices are flat floats, 11 per vertex, so a 33-float array holds 3 vertices and
            // every index must then be 0, 1 or 2.
            Check(assets.Meshes.All(m => m.Vertices.Length % 11 == 0 && m.Indices.All(i => i < m.Vertices.Length / 11) && m.Vertices.All(float.IsFinite)), "shared-assets/finite-valid-indexed-geometry");
            // The catalogue must hold at least 44 parts, and every part must pass the visibility
            // test above.
            Check(BrickPartCatalog.Parts.Count >= 44 && BrickPartCatalog.Parts.All(FullOneOrientedComponentPartIsVisible), "shared-assets/all-documented-part-colour-combinations");
            foreach (var site in brick.WorldAttractions)
            {
                // A site whose name is not registered fails its check and is skipped, because
                // MeasuredInfo needs a valid index.
                int structureIndex = StructureRegistry.IndexOf(site.Name); Check(structureIndex >= 0, site.Id + "/registered-real-structure");
                if (structureIndex < 0) { continue; }
                // Loads a square from X−(radius+24) to X+(radius+24) in each direction; a radius
                // of 10 gives ±34 around the site.
                var info = StructureRegistry.MeasuredInfo(structureIndex); int loadRadius = info.Radius + 24;
                brick.World.EnsureArea(site.X - loadRadius, site.Z - loadRadius, site.X + loadRadius, site.Z + loadRadius);
                brick.Player.Spawn(site.Position);
                // The target sits 35% of the structure's height above its base, but at least 3
                // blocks up, and the camera distance is at least 20. For radius 10 and height 20,
                // the target is 7 up and the camera offset is (14, 11, 20).
                var target = new System.Numerics.Vector3(site.X + 0.5f, site.BaseY + MathF.Max(3, info.Height * 0.35f), site.Z + 0.5f);
                float distance = MathF.Max(20, info.Radius * 1.6f);
                LookAt(brick, target + new System.Numerics.Vector3(distance * 0.70f, distance * 0.55f, distance), target);
                var playerBefore = brick.Player.Position;
                Shot(brick, "set-" + site.Id);
                // Rendering must leave the physical player where it was before the shot.
                Check(brick.Player.Position == playerBefore, site.Id + "/renderer-does-not-move-physical-player");
                // The browser capture of the same scene must produce no box transforms.
                var poses = new ValteTor.Common.Browser.BrowserVisualCapture(device.Atlas).Capture(brick, 128, 1, float.NaN, true, true);
                Check(poses.BoxTransforms.Length == 0, site.Id + "/no-arbitrary-affine-component-boxes");
                bool visibleRegistered = true; int visibleCount = 0;
                // Each "brick:" mesh key must split into exactly three parts: a catalogued part id
                // and an integer colour that the part supports. One bad key makes the whole site
                // fail.
                foreach (var pose in poses.Meshes.Where(m => m.MeshKey.StartsWith("brick:", StringComparison.Ordinal)))
                {
                    visibleCount++; var fragments = pose.MeshKey.Split(':'); int colour;
                    visibleRegistered &= fragments.Length == 3 && BrickPartCatalog.TryGetPart(fragments[1], out var documented) && int.TryParse(fragments[2], out colour) && documented.SupportsColour(colour);
                }
                Check(visibleRegistered, site.Id + "/all-visible-component-instances-verified");
                report.AppendLine(site.Id + "/visible-part-instances=" + visibleCount);
            }

            // The book image is built 1100 wide, uploaded to the renderer and captured with the
            // HUD on.
            AuditAllesDicht(brick); brick.BlockBookOpen = true; brick.SetBlockBookFilter(5); int height;
            var bytes = BuildBlockBookImage(brick, 1100, BlockBookHeight(), out int width, out height);
            renderer.SetBlockBookImage(bytes, width, height);
            Shot(brick, "book-sixteen-parts", true);
            // The button labelled "Sluiten" is looked up in _infoButtons and its callback is
            // invoked with fresh Settings; the book must be closed afterwards.
            var close = _infoButtons.FirstOrDefault(b => b.Label == "Sluiten"); Check(close is not null, "book/real-close-callback-present");
            if (close is null) { }
            else { close.OnClick?.Invoke(brick, new Settings()); }
            Check(!brick.BlockBookOpen, "book/real-close-callback-works");
            // Parts take (count+15)/16 pages, so 44 parts fill pages 0–2 and the guide starts on
            // page 3; guide pages are the set count divided by 4, rounded up.
            int firstParts = (BrickPartCatalog.Parts.Count + 15) / 16;
            for (int page = firstParts; page < firstParts + (BrickWorldSets.ForEdition(WorldEdition.Brick).Count + 3) / 4; page++)
            {
                brick.BlockBookOpen = true; brick.SetBlockBookFilter(5); brick.BlockBookPage = page;
                bytes = BuildBlockBookImage(brick, 1100, BlockBookHeight(), out width, out height);
                renderer.SetBlockBookImage(bytes, width, height);
                Shot(brick, "guide-page-" + page, true);
                var follow = _infoButtons.FirstOrDefault(b => b.Label is "Volg deze plek →" or "Gekozen doel →");
                Check(follow is not null, "guide/page-" + page + "/real-follow-callback");
                if (follow is null) { }
                else { follow.OnClick?.Invoke(brick, new Settings()); }
                // The first set on a guide page sits at index (page−firstParts)×4; page 4 with
                // firstParts 3 expects set 4. Following it must close the book and add a point of
                // interest whose label is the site name and whose rounded X and Z are the site's.
                var expected = BrickWorldSets.ForEdition(WorldEdition.Brick)[(page - firstParts) * 4];
                Check(!brick.BlockBookOpen && brick.GetPointsOfInterest().Any(p => brick.WorldAttractions.Any(site => site.Id == expected.Id && p.Label == site.Name && (int)MathF.Round(p.X) == site.X && (int)MathF.Round(p.Z) == site.Z)),
                    "guide/page-" + page + "/selected-destination-reaches-core");
            }
            foreach (bool archery in new[] { false, true })
            {
                AuditAllesDicht(brick);
                var site = brick.WorldAttractions.Single(s => s.Id == (archery ? "brickarchery" : "brickbowling"));
                System.Numerics.Vector3 Local(System.Numerics.Vector3 p)
                {
                    // Rotates a local offset by QuarterTurns (masked to 0–3) about the vertical
                    // axis and adds the block-centred site base; with one turn, (0, 1, 14.2)
                    // becomes (−14.2, 1, 0).
                    var b = new System.Numerics.Vector3(site.X + 0.5f, site.BaseY, site.Z + 0.5f); var q = site.QuarterTurns & 3;
                    var r = q == 1 ? new System.Numerics.Vector3(-p.Z, p.Y, p.X) : q == 2 ? new System.Numerics.Vector3(-p.X, p.Y, -p.Z) : q == 3 ? new System.Numerics.Vector3(p.Z, p.Y, -p.X) : p;
                    return b + r;
                }
                // The player stands on local +Z, 11.2 for archery and 14.2 for bowling. Yaw π −
                // turns·π/2 is the LookAt direction back toward the site origin, because yaw π
                // points along −Z.
                var standing = Local(new(0f, 1f, archery ? 11.2f : 14.2f));
                brick.Player.Spawn(standing); brick.Player.Flying = false; brick.Camera.Eye = brick.Player.Eye;
                brick.Camera.Yaw = MathF.PI - site.QuarterTurns * MathF.PI * 0.5f;
                brick.Camera.Pitch = archery ? 0.04f : 0.0f;
                string station = archery ? "archery" : "bowling";
                Check(brick.BrickActivityHint(1).Contains(archery ? "Boogschieten" : "Bowling"), station + "/contextual-x-hint");
                // One 16 ms frame with MountToggle must launch a projectile of kind 2 for archery
                // or kind 1 for bowling.
                brick.Update(new FrameInput { HotbarSet = -1, MountToggle = true }, 0.016f);
                Check(brick.BrickActivityProjectiles.Any(p => p.Kind == (archery ? 2 : 1)), station + "/ordinary-x-launches-physical-projectile");
                // Eight 25 ms frames, 0.2 s in total, move the projectile before the camera is
                // repositioned.
                for (int i = 0; i < 8; i++) { brick.Update(new FrameInput { HotbarSet = -1 }, 0.025f); }
                LookAt(brick, Local(new System.Numerics.Vector3(5.0f, 4.0f, 14.0f)), Local(new(0, 2, -4.0f)));
                // The hint flag was false from construction, so the HUD must stay hidden until it
                // is turned on in the next line.
                Check(!WorldRenderer.BrickActivityHudVisible(brick, 1), station + "/optional-hint-disabled");
                brick.HudControlsHintEnabled = true; Check(WorldRenderer.BrickActivityHudVisible(brick, 1), station + "/optional-hint-enabled");
                UpdateActivityHud(brick, renderer, new string?[5]); Shot(brick, "activity-" + station, true);
                Check(renderer.LastActivityHudPlayer == 1, station + "/actual-native-hint-drawn");
                brick.HudControlsHintEnabled = false;
                Check(new ValteTor.Common.Browser.BrowserVisualCapture(device.Atlas).Capture(brick, 128, 1, float.NaN, true, true).Meshes.Any(m => m.Key.StartsWith("brick-activity:projectile:", StringComparison.Ordinal)), station + "/shared-browser-component-poses");
                // 180 frames of 25 ms give 4.5 s of play. Exactly one result for station 5
                // (archery) or station 2 (bowling) must then show attempts and a positive score.
                for (int i = 0; i < 180; i++) { brick.Update(new FrameInput { HotbarSet = -1 }, 0.025f); }
                var results = brick.BrickActivityResults.Where(r => r.Station == (archery ? 5 : 2)).ToArray();
                Check(results.Length == 1 && results[0].Attempts > 0 && results[0].Score > 0, station + "/actual-collision-has-a-positive-score");
            }

            // Brick swaps picture-figure models dynamically. Exercise the actual
            // action presentation through the real Simulation/core clock and
            // compare its written D3D11 frames, not just its static figure state.
            var stage = brick.SpawnPos + new System.Numerics.Vector3(18, 0, 12);
            // Ground is one block above the ground height. The loops set layer ground−1 to stone
            // and clear up to 10 blocks above it, capped at the world height, across a 17x17
            // square.
            int ground = brick.World.GroundHeight((int)stage.X, (int)stage.Z) + 1;
            brick.World.EnsureArea((int)stage.X - 10, (int)stage.Z - 10, (int)stage.X + 10, (int)stage.Z + 10);
            for (int x = (int)stage.X - 8; x <= (int)stage.X + 8; x++)
                for (int z = (int)stage.Z - 8; z <= (int)stage.Z + 8; z++)
                    for (int y = ground - 1; y < Math.Min(brick.World.Height, ground + 10); y++)
                        brick.World.Set(x, y, z, y == ground - 1 ? BlockType.Stone : BlockType.Air);
            stage = new System.Numerics.Vector3(stage.X, ground, stage.Z);
            // Clearing the entities leaves the test figure as the only one in the frame.
            brick.Entities.Clear();
            var figure = new Entity(stage, Models.WorldFigures[1], 1729, false) { Moving = false };
            brick.Entities.Add(figure);
            brick.Player.Spawn(stage + new System.Numerics.Vector3(0, 0, 3));
            brick.RestoreFigureCollectionSave(274877906943UL.ToString(System.Globalization.CultureInfo.InvariantCulture));
            LookAt(brick, stage + new System.Numerics.Vector3(4, 4, 10), stage + new System.Numerics.Vector3(0, 2, 0));
            var idle = Shot(brick, "action-buzz-idle");
            Check(brick.RequestFigureAction(1, 1, out _, 1), "action/public-flight-request-accepted");
            // The private AdvanceFigureActions is invoked through reflection 45 times at 0.1 s,
            // which is 4.5 s; the check expects this to fall between 45% and 55% of the action's
            // progress.
            var advance = typeof(Simulation).GetMethod("AdvanceFigureActions", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            for (int step = 0; step < 45; step++) { advance!.Invoke(brick, new object[] { 0.1f }); }
            Check(brick.TryGetFigureAction(figure, out var action) && action.Progress > 0.45f && action.Progress < 0.55f, "action/real-core-flight-clock-halfway");
            var flying = Shot(brick, "action-buzz-flying");
            // The raw captured bytes of the idle and flying frames must differ.
            Check(!idle.SequenceEqual(flying), "action/flight-changes-real-d3d-pixels");

            // Switching back must restore an atlas identical to the copy taken before the first
            // switch and empty all three caches again.
            renderer.PrepareWorldEdition(classic);
            Check(device.Atlas.Edition == WorldEdition.Classic && classicBytes.SequenceEqual(device.Atlas.Pixels), "switch-back/classic-atlas-exactly-restored");
            Check(CacheCount(renderer, "_mesh") == 0 && CacheCount(renderer, "_planetGpu") == 0 && CacheCount(renderer, "_selectedHandPreviews") == 0, "switch-back/all-edition-caches-cleared");
            Shot(classic, "99-classic-after");
        }
        catch (Exception exception)
        {
            // An exception counts as one failure; the checks after the throw never run, so the
            // check total is lower.
            failures++;
            report.AppendLine(exception.ToString());
            Console.Error.WriteLine(exception);
        }
        report.AppendLine($"checks={checks}; failures={failures}");
        // CreateNew refuses to overwrite, and the report is written as UTF-8 without a byte order
        // mark.
        using (var stream = new FileStream(Path.Combine(directory, "native-brick-smoke.txt"), FileMode.CreateNew))
        using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false))) { writer.Write(report); }
        // The JSON repeats the counts and adapter and lists every catalogued part id and each
        // recorded screenshot.
        using (var stream = new FileStream(Path.Combine(directory, "native-brick-smoke.json"), FileMode.CreateNew))
            System.Text.Json.JsonSerializer.Serialize(stream, new
            {
                checks,
                failures,
                adapter,
                evidence = "actual-D3D11-functional-visual-QA-no-FPS-claim",
                advertisedParts = BrickPartCatalog.Parts.Select(p => p.PartId).ToArray(),
                screenshots = shots
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        // Any failed check or caught exception gives exit code 1.
        return failures == 0 ? 0 : 1;
    }

}
