/*
 * Runs three render smoke tests from the command line, each writing PNG captures and a text report
 * into a chosen directory and returning 0 on success or 1 on failure. The notification test draws
 * message toasts at two viewport sizes and checks their text and size. The own-city test builds a
 * hilly own city with one placed town set and five props, saves it, loads it into a new
 * simulation, walks a player against the set, saves again and renders the views. It can also
 * render the Real town world with the same renderer. The memory test logs process memory after
 * each loading step.
 */
using System.Diagnostics;
using System.Numerics;
using System.Text;
using ValteTor.Core;
using ValteTor.Render;
using SdBitmap = System.Drawing.Bitmap;
using SdFont = System.Drawing.Font;
using SdFontStyle = System.Drawing.FontStyle;
using SdGraphics = System.Drawing.Graphics;
using SdStringAlignment = System.Drawing.StringAlignment;
using SdStringFormat = System.Drawing.StringFormat;
using SdStringTrimming = System.Drawing.StringTrimming;

namespace ValteTor.Game;

static partial class Program
{
    // `--render-smoke DIR` — draws three message toasts into the textures the
    // game uses, at 1920 × 1080 and at 5 k (5 120 × 2 880). For each one it checks
    //   • that the complete text fits the toast image,
    //   • that the toast draws inside the viewport and stays compact,
    //   • and it saves the composed frame as a PNG so a person can look at it.
    static int RunNotificationRenderSmoke(string outputDirectory)
    {
        // The directory argument may arrive with spaces or surrounding quotes; both are stripped
        // before the path is made absolute and created.
        SetConsoleUtf8BestEffort();
        string directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(directory);
        var report = new StringBuilder();
        int checks = 0, failures = 0;
        // Counts every check and every failure, and writes one OK/FAIL line per label into the
        // report that is saved and printed at the end.
        void Check(bool pass, string label)
        {
            checks++;
            if (!pass) { failures++; }
            report.AppendLine($"{label}: {(pass ? "OK" : "FAIL")}");
        }

        try
        {
            // The device and renderer are shared by both viewport sizes and all three messages, so
            // state left by one pass is still there for the next.
            using var graphics = new GraphicsDevice(new TextureAtlas(1, WorldEdition.Classic));
            using var renderer = new WorldRenderer(graphics) { FarBoats = false };
            // This check fails whenever the device fell back to WARP, even if every later check
            // passes.
            Check(!graphics.IsWarp, "hardware-d3d11");
            // A land the renderer can draw; the surface only has to exist.
            var sim = new Simulation(20261013, 96, 1) { DistantTerrain = false };
            // The rest of this setup removes entities, particles, the minimap and the interact
            // hint, so the captured frame shows little besides the terrain and the toast.
            AuditAllesDicht(sim);
            sim.Entities.Clear();
            sim.Particles.Clear();
            sim.HudMinimapEnabled = false;  // the minimap panel sits where the toast draws
            sim.InteractHint = "";        // an unrelated line in the bottom-left corner
            sim.Camera.Far = 24f;

            // Each entry holds a report prefix, the pixel size, and the fifth argument to
            // SetUiViewportContext. The 5 k entry doubles both the size and that value (96 to
            // 192).
            foreach ((string viewport, int pw, int ph, int budget) in new[]
            {
                ("fullhd", 1920, 1080, 96),
                ("5k", 2 * 2560, 2 * 1440, 192),
            })
            {
                // The UI context and scale are static, so they are set again for each size before
                // that size's surface is created and drawn.
                WorldRenderer.SetUiViewportContext(pw, ph, pw, ph, budget);
                WorldRenderer.UiScale = 1f;
                using var surface = new OffscreenSurface(graphics, pw, ph);
                foreach ((string name, string message) in new[]
                {
                    ("terugmelding", "Schakelaar aan"),
                    ("uitleg", "Loop naar een stilstaande fruittrein. Rechtsklik om je fruit in " +
                        "de bak te laden. Rijd naar de fabriek, stop bij de losplaats en gebruik " +
                        "de taartoven om je fruit af te leveren."),
                    ("waarschuwing", "Je kunt hier nog niet veilig uitstappen. Land eerst en " +
                        "rem tot stilstand."),
                })
                {
                    // The simulation is given the same text that the toast image below is built
                    // from.
                    sim.LastCraft = message;
                    // Returns the encoded toast image and its pixel size. That size also bounds
                    // the reference measurement below.
                    var png = BuildMessageToastImage(message, out int w, out int h);
                    using (var reference = new SdBitmap(w, h))
                    using (var measure = SdGraphics.FromImage(reference))
                    using (var font = new SdFont(EmojiFontFamily, 16, SdFontStyle.Regular))
                    using (var format = new SdStringFormat()
                    {
                        Alignment = SdStringAlignment.Center,
                        LineAlignment = SdStringAlignment.Center,
                        Trimming = SdStringTrimming.None,
                    })
                    {
                        // Measures the text with a 16-point regular font in a box 40 px narrower
                        // and 16 px lower than the toast. This leaves a 20 px inset on the left
                        // and right and 8 px at the top and bottom. `fit` is the number of
                        // characters that fit, so it equals the length only if nothing was cut
                        // off.
                        measure.MeasureString(message, font, new System.Drawing.SizeF(w - 40, h - 16), format,
                            out int fit, out int lines);
                        Check(fit == message.Length, $"{viewport}/{name}/complete-text-fits");
                        // Only the long explanation must wrap. The short confirmation may stay on
                        // one line.
                        if (name == "uitleg") Check(lines > 1, $"{viewport}/long-explanation-wraps");
                    }
                    // Order matters: the image goes to the renderer first, terrain around the
                    // camera is prewarmed, then a full pass draws the frame whose toast rectangle
                    // is read next.
                    renderer.SetMessageImage(png, w, h);
                    renderer.Prewarm(sim.World, sim.Camera.Eye, sim.Camera.Far);
                    renderer.RenderPass(surface, sim, true, 0, 0, pw, ph, true, true);
                    // The rectangle is in normalized device coordinates, where the viewport runs
                    // from −1 to 1 on each axis. An empty or clipped rectangle fails the next
                    // check.
                    var (x0, y0, x1, y1) = renderer.LastMessageRectNdc;
                    Check(x1 > x0 && y1 > y0 && x0 >= -1f && x1 <= 1f && y0 >= -1f && y1 <= 1f,
                        $"{viewport}/{name}/visible-in-viewport");
                    // The full viewport width is 2 in these units, so 1.24 caps the toast at 62 %
                    // of the width. At 1920 px that is about 1190 px.
                    Check(x1 - x0 <= 1.24f, $"{viewport}/{name}/compact-width");
                    // The capture is named from the size and message, for example `5k-uitleg.png`.
                    SaveRgbaAsPng(surface.Capture(), pw, ph, Path.Combine(directory, $"{viewport}-{name}.png"));
                }
            }
        }
        catch (Exception exception)
        {
            // Any exception ends the remaining steps and counts as one failure. The report below
            // is still written.
            Check(false, $"exception={exception}");
        }

        // The final line sums up all checks, including the exception entry if there was one.
        report.AppendLine($"notifications: checks={checks} failures={failures} " +
                          $"status={(failures == 0 ? "OK" : "FAIL")}");
        File.WriteAllText(Path.Combine(directory, "notifications-render-smoke.txt"), report.ToString());
        Console.Write(report);
        // The exit code is 0 only when no check failed.
        return failures == 0 ? 0 : 1;
    }

    // `--own-city-render-smoke DESTINATION` — an own city with the 10185 Grand
    // Hotel on a levelled square and five props around it.
    //
    // The steps, every one of them checked:
    //   build   a landscape, the hotel over a square of it, the props;
    //   save    the file holds the landscape, the hotel and the props;
    //   load    into a new world; the hotel is back — same model, same
    //           place — the landscape the same, and the props; walking
    //           against the hotel stops the player in front of it;
    //   together unless FUNCRAFT_SMOKE_ONLY=own, the Real town is rendered
    //           as well, and the own city once more afterwards.
    static int RunOwnCityRenderSmoke(string destination)
    {
        // The destination is cleaned and created the same way as in the notification test.
        SetConsoleUtf8BestEffort();
        string directory = Path.GetFullPath(destination.Trim().Trim('"'));
        Directory.CreateDirectory(directory);

        // When the variable is "town", only the memory test runs. "own" skips the Real town part
        // further down. Any other value runs everything.
        if (Environment.GetEnvironmentVariable("FUNCRAFT_SMOKE_ONLY") == "town")
            return RunTownMemorySmoke(directory);

        int failures = 0;
        var report = new StringBuilder();
        // Unlike the notification test, this only counts failures. Each report line starts with a
        // fixed-width "ok  " or "FAIL" tag.
        void Check(bool pass, string what)
        {
            if (!pass) failures++;
            report.AppendLine($"{(pass ? "ok  " : "FAIL")} {what}");
        }

        try
        {
            // Failing to install the colliders throws, and the catch below records it as a single
            // failure.
            if (!RealTownPack.InstallColliders())
                throw new InvalidOperationException("Real LEGO town metadata unavailable.");

            // Uses the same seed and height as the Real town world rendered later, with the Hills
            // landscape template.
            var sim = new Simulation(94071, 128, 3, null, WorldEdition.Parts, 0, CityLandscapeTemplate.Hills);
            var land = sim.World.Landscape;
            var spawn = sim.SpawnPos;

            // 10185 (Grand Hotel) in the open, south of the spawn.
            Vector3 hmin = default, hmax = default;
            // The model's bounds are relative to its origin. The origin is placed in the code that
            // follows.
            if (!World.TryGetRealTownModelBounds("10185", out hmin, out hmax))
                throw new InvalidOperationException("10185 is not in the model pack.");
            // hx is chosen so that the centre of the bounds lands on the spawn's X, rounded to a
            // whole unit. For example, spawn.X = 100.3 and bounds −10..14 give hx = round(100.3 −
            // 2) = 98, so the centre is at 100. hz does the same but puts the centre 32 units past
            // the spawn in +Z.
            float hx = MathF.Round(spawn.X - (hmin.X + hmax.X) * 0.5f);
            float hz = MathF.Round(spawn.Z + 32f - (hmin.Z + hmax.Z) * 0.5f);
            // The world XZ of the footprint centre. Camera placement, the props and the walk test
            // are all measured from it.
            var hotelCenter = new Vector2(hx + (hmin.X + hmax.X) * 0.5f, hz + (hmin.Z + hmax.Z) * 0.5f);

            // Level the hotel's square at the highest cell of its footprint;
            // the hotel's origin is the top of that floor, so the set stands
            // on the floor instead of crossing it.
            int baseH = int.MinValue;
            // Samples the footprint every 2 units and keeps the highest cell. This way the
            // levelled floor never cuts through higher ground under the set.
            for (float x = hx + hmin.X; x <= hx + hmax.X; x += 2f)
                for (float z = hz + hmin.Z; z <= hz + hmax.Z; z += 2f)
                    baseH = Math.Max(baseH, sim.World.Landscape.Cell((int)x, (int)z).Height);
            // The edit levels the footprint rectangle to baseH, passes its dirty regions to the
            // world, and is then committed.
            var plateau = land.BeginEdit();
            plateau.LevelRect(hx + hmin.X, hz + hmin.Z, hx + hmax.X, hz + hmax.Z, baseH, null);
            sim.World.ApplyLandscape(plateau.DirtyRegions);
            plateau.Commit();
            // Lifts the origin so that the lowest point of the model (hmin.Y) sits at baseH + 1,
            // the top of the levelled floor. With baseH = 40 and hmin.Y = −0.5, the origin is at
            // 41.5.
            var hotelOrigin = new Vector3(hx, baseH + 1 - hmin.Y, hz);

            // The blocked reason only goes into the check label. Placement is attempted anyway.
            string blocked = sim.World.PlacedTownSetBlocked("10185", hotelOrigin, 0);
            var lastSet = sim.World.PlaceTownSet("10185", hotelOrigin, 0);
            // `lastSet` is kept so that the loaded world can later be compared against the same
            // building value.
            Check(World.IsPlacedTownSetBuilding(lastSet), $"built/set 10185 placed at {hotelOrigin} {blocked}");

            (float, float, CityPropKind, int)[] propAt =
            {
                (-15f, -9f, CityPropKind.TreeRound, 2), (15f, -8f, CityPropKind.TreeAutumn, 2),
                (-18f, 6f, CityPropKind.TreeFir, 2), (17f, 7f, CityPropKind.TreeFruit, 1),
                (7f, -16f, CityPropKind.TreePoplar, 0),
            };
            string why = null;
            // Offsets are in world units from the footprint centre and are stored doubled. With a
            // centre X of 100, the −15 offset becomes (100 − 15) × 2 = 170. `why` is overwritten
            // by each call.
            foreach (var (px, pz, t, v) in propAt)
                Check(sim.World.Scenery.TryAdd(new CityProp(0, t, (byte)v,
                    (int)((hotelCenter.X + px) * 2), -1, (int)((hotelCenter.Y + pz) * 2), 0), out why), $"built/{t} {why}");

            var firstSave = Path.Combine(directory, "own-city.save");
            Check(SaveGame.TrySave(sim, firstSave, out string savedWhy), $"save/written {savedWhy}");
            var savedLines = File.ReadAllLines(firstSave);
            // The first save must hold the hills landscape line, exactly one town set line and
            // exactly five prop lines.
            Check(savedLines.Contains("cityLand=hills")
                  && savedLines.Count(l => l.StartsWith("townSet=", StringComparison.Ordinal)) == 1
                  && savedLines.Count(l => l.StartsWith("cityProp=", StringComparison.Ordinal)) == 5,
                "save/holds-land-set-and-trees");

            // Seed, height, edition and layout version are read from the file, not from `sim`. A
            // missing value makes `.Value` throw, which the catch counts as a failure.
            int seed = SaveGame.PeekSeed(firstSave)!.Value;
            int height = SaveGame.PeekWorldHeight(firstSave)!.Value;
            int view = 3;
            var edition = SaveGame.PeekWorldEdition(firstSave)!.Value;
            int partsVersion = SaveGame.PeekPartsLayoutVersion(firstSave)!.Value;
            var reopened = new Simulation(seed, height, view, edition: edition,
                partsLayoutVersion: partsVersion);
            Check(SaveGame.TryLoad(reopened, firstSave, out string loadedWhy), $"load/startup-route {loadedWhy}");
            // After loading, the world is switched to the round planetary mode and fixed for
            // repeatable captures: clear weather, locked, at a set time of day, with the welcome
            // screen, helpers and hints off.
            reopened.EnablePlanetaryRoundWorld();
            reopened.SetViewDistance(view);
            reopened.MiniGamesEnabled = true;
            AuditAllesDicht(reopened);
            reopened.WelcomeOpen = false;
            reopened.DiscoveryHelperEnabled = false;
            reopened.HudControlsHintEnabled = false;
            reopened.SelectEmptyHands(1);
            reopened.Weather.ForceState(Weather.Kind.Clear);
            reopened.Weather.Locked = true;
            reopened.Time.Day = 0.42f;
            // The edited regions are compared with == against the landscape of the original
            // simulation.
            Check(reopened.World.CustomLandscape
                  && reopened.World.Landscape.Template == CityLandscapeTemplate.Hills
                  && reopened.World.Landscape.EditedRegions == land.EditedRegions,
                "load/still-the-own-city-with-its-land");
            // More than one placed set makes SingleOrDefault throw. The set's position must match
            // the origin computed before saving exactly.
            var hotelAfter = reopened.World.PlacedTownSets.SingleOrDefault();
            Check(hotelAfter.Model == "10185" && hotelAfter.Position == hotelOrigin
                  && hotelAfter.Building == lastSet,
                "load/set-back-in-place");
            Check(reopened.World.Scenery.Count == 5,
                "load/trees-back");
            // No collider of the town plan at the town's own square.
            var squareAfter = new Vector3(BrickRealTownPlan.OriginX, 41f,
                BrickRealTownPlan.OriginZ);
            Check(reopened.World.RealTownBoxesNear(squareAfter, 40f).Count == 0,
                "load/no-plan-colliders-at-the-town-square");

            Check(CurrentWorldEditionLabel(reopened) == "Eigen stad",
                $"ui/world-label '{CurrentWorldEditionLabel(reopened)}'");
            // LAN: an own city cannot be shared, nor can it join a LAN world.
            reopened.RequestLanHost();
            Check(reopened.LanHostRequests == 0
                  && reopened.LanStatus == "Een eigen stad kun je niet via LAN delen: alleen jouw computer kent dit landschap.",
                "lan/host-refused");
            reopened.RequestLanJoinRemote("127.0.0.1", 7757);
            Check(reopened.LanJoinRemoteRequests == 0
                  && reopened.LanStatus == "Vanuit een eigen stad kun je niet bij een LAN-wereld aansluiten. Open eerst een andere wereld.",
                "lan/join-refused");
            // Only checks that drawing the parts guide does not throw. Its output is discarded.
            BuildPartPlacesImage(reopened, 1100, BlockBookHeight(), out _, out _);
            Check(true, "ui/parts-guide-draws");

            // The device is hardware unless FUNCRAFT_SMOKE_WARP=1. The device line printed below
            // states which one was used.
            using var graphics = new GraphicsDevice(new TextureAtlas(1, WorldEdition.Parts),
                Environment.GetEnvironmentVariable("FUNCRAFT_SMOKE_WARP") == "1");
            using var renderer = new WorldRenderer(graphics) { ShowFirstPersonHand = false, FarBoats = false };
            using var surface = new OffscreenSurface(graphics, 1600, 900);
            WorldRenderer.SetUiViewportContext(1600, 900, 1600, 900, 96);
            WorldRenderer.UiScale = 1f;
            string device = $"D3D11={(graphics.IsWarp ? "WARP" : "hardware")}; adapter {graphics.AdapterDescription}";
            Console.WriteLine(device);
            report.AppendLine(device);
            Simulation shot = null;
            // Records the simulation for ShootSlow, prepares the renderer for that world's
            // edition, prewarms it, renders three passes, and saves the last one. It then logs the
            // town counters left by that final pass.
            void Shoot(Simulation world, string name, bool hud)
            {
                shot = world;
                renderer.PrepareWorldEdition(world);
                renderer.SetCloudTimeForHarness(40f);
                renderer.PrewarmPlanetary(world);
                for (int pass = 0; pass < 3; pass++) renderer.RenderPass(surface, world, hud, 0, 0, 1600, 900, true, true);
                SaveRgbaAsPng(surface.Capture(), 1600, 900, Path.Combine(directory, name + ".png"));
                report.AppendLine($"shot {name}: town prototypes {renderer.RealTownPrototypeCount}, instances {renderer.LastRealTownInstances}, draws {renderer.LastRealTownDrawCalls}, triangles {renderer.LastRealTownTriangles}");
            }
            // Times four more frames of the last shot's view, so a slow frame shows in the report.
            void ShootSlow(string tag)
            {
                var clock = Stopwatch.StartNew();
                for (int frame = 0; frame < 4; frame++) renderer.RenderPass(surface, shot, false, 0, 0, 1600, 900, true, true);
                report.AppendLine($"{tag}/frame-ms {clock.Elapsed.TotalMilliseconds / 4:0.0}");
            }
            // Maps planetary actor 1's feet back to the original world coordinates. If that fails
            // it returns NaN, and every comparison with NaN is false, so the walk checks then
            // fail.
            Vector3 WalkedPosition() => reopened.Planetary.Legacy.TryToOriginal(reopened.Planetary.Actor(1).Walker.Feet, out var feet, out _)
                ? feet : new Vector3(float.NaN);

            float slabAfter = baseH + 1;
            Vector3 overview = new Vector3(hotelCenter.X, slabAfter + 5f, hotelCenter.Y);
            string only = Environment.GetEnvironmentVariable("FUNCRAFT_SMOKE_ONLY") ?? "";
            // Camera 40 units west and north of the square, 34 units above the height of the
            // original landscape at that cell.
            Vector3 owncity = new(squareAfter.X - 40f,
                land.Cell((int)squareAfter.X - 40, (int)squareAfter.Z - 40).Height + 34,
                squareAfter.Z - 40f);   // from the north-west, toward the square
            AimCamera(reopened, new Vector3(hotelCenter.X - 16f, slabAfter + 7f, hotelCenter.Y - 34f), overview);
            Shoot(reopened, "01-own-city-set", false);
            ShootSlow("01");
            var square = new Vector3(squareAfter.X, land.Cell((int)squareAfter.X, (int)squareAfter.Z).Height, squareAfter.Z);
            AimCamera(reopened, owncity, square);
            Shoot(reopened, "02-own-city-town-square-is-empty", false);
            // The counters come from the last Shoot pass, so the own city must load no Real town
            // prototypes at the square.
            Check(renderer.RealTownPrototypeCount == 0 && renderer.LastRealTownInstances == 0,
                "02/no-town-at-its-square");

            // The hotel's walk gate: the surface is standable and the bricks
            // block the player in front of the set.
            Vector3 setMin = default, setMax = default;
            // The set's world box. Its minimum Z is the face the player walks toward.
            World.TryGetPlacedTownSetBox("10185", hotelOrigin, 0, out setMin, out setMax);
            // Starts the player 6 units before the set's near face, 0.2 units above the floor,
            // walking rather than flying.
            var walkPos = new Vector3(hotelCenter.X, slabAfter + 0.2f, setMin.Z - 6f);
            reopened.Player.Spawn(walkPos);
            reopened.Player.Flying = false;
            Camera wc = Camera.Default;
            wc.Eye = walkPos + new Vector3(0f, reopened.Player.EyeHeight, 0f);
            // Yaw 0 looks along +Z, from the start point toward the set.
            wc.Yaw = 0f; wc.Pitch = 0f;   // facing the hotel
            reopened.Camera = wc;
            // Actor 1 is the one WalkedPosition reads. These calls come after the spawn and camera
            // are set and before any update.
            reopened.Planetary.AdoptCompatibilityAction(1); reopened.Planetary.SyncCompatibility(1);
            // Loads 64 units on every side of the start, so the walk and the set lie inside loaded
            // ground.
            reopened.World.EnsureArea((int)walkPos.X - 64, (int)walkPos.Z - 64, (int)walkPos.X + 64, (int)walkPos.Z + 64);
            // Thirty updates of 1/30 s make one simulated second of standing still, so the player
            // can settle onto the floor.
            for (int i = 0; i < 30; i++) reopened.Update(new FrameInput { HotbarSet = -1 }, 1f / 30f);
            var settledReopened = WalkedPosition();
            // The feet must be within 0.6 of the floor top and the player on the ground.
            Check(MathF.Abs(settledReopened.Y - slabAfter) < 0.6f && reopened.Player.OnGround,
                $"walk/stands-on-the-ground y={settledReopened.Y:0.00} ground={slabAfter}");
            // Six seconds of walking forward, then one more second. The player must have moved
            // more than 3 units, must still be short of the footprint centre, and must move less
            // than 0.1 in the extra second, which shows the bricks stop the walk.
            for (int i = 0; i < 180; i++) reopened.Update(new FrameInput { HotbarSet = -1, MoveF = 1f }, 1f / 30f);
            var walked2 = WalkedPosition();
            for (int i = 0; i < 30; i++) reopened.Update(new FrameInput { HotbarSet = -1, MoveF = 1f }, 1f / 30f);
            var settled2 = WalkedPosition();
            Check(walked2.Z > settledReopened.Z + 3f && walked2.Z < hotelCenter.Y
                  && MathF.Abs(settled2.Z - walked2.Z) < 0.1f,
                $"walk/stopped-by-the-set z={walked2.Z:0.0} (set {setMin.Z:0.0}..{setMax.Z:0.0})");

            Shoot(reopened, "03-own-city-walked-against-it", true);
            ShootSlow("03");

            var secondSave = Path.Combine(directory, "own-city-again.save");
            Check(SaveGame.TrySave(reopened, secondSave, out string againWhy), $"save/again {againWhy}");
            // Compares the sorted town set, prop, landscape and region lines of both saves. Lines
            // in any other key are ignored.
            Check(File.ReadAllLines(secondSave).Where(l => l.StartsWith("townSet=", StringComparison.Ordinal) || l.StartsWith("cityProp=", StringComparison.Ordinal) || l.StartsWith("cityLand=", StringComparison.Ordinal) || l.StartsWith("cityRegion=", StringComparison.Ordinal)).OrderBy(l => l, StringComparer.Ordinal).SequenceEqual(
                      savedLines.Where(l => l.StartsWith("townSet=", StringComparison.Ordinal) || l.StartsWith("cityProp=", StringComparison.Ordinal) || l.StartsWith("cityLand=", StringComparison.Ordinal) || l.StartsWith("cityRegion=", StringComparison.Ordinal)).OrderBy(l => l, StringComparer.Ordinal)),
                "save/same-city-after-playing");

            // With FUNCRAFT_SMOKE_ONLY=own, the Real town shots 04 and 05 are skipped.
            if (only != "own")
            {
                // ---- The Real town world, rendered with the same renderer.
                var prime = new Simulation(94071, 128, 3, edition: WorldEdition.Parts)
                {
                    WelcomeOpen = false,
                    DiscoveryHelperEnabled = false,
                    HudControlsHintEnabled = false
                };
                prime.EnablePlanetaryRoundWorld();
                AuditAllesDicht(prime);
                prime.SelectEmptyHands(1);
                prime.Weather.ForceState(Weather.Kind.Clear);
                prime.Weather.Locked = true;
                prime.Time.Day = 0.42f;
                // The same view as the own-city square shot, but at a fixed height of 75, aimed at
                // the plan origin.
                var cam2 = owncity; cam2.Y = 75f;
                AimCamera(prime, cam2, new Vector3(squareAfter.X, 41f, squareAfter.Z));
                Shoot(prime, "04-lego-town-same-spot", false);
                // Above 1000 prototypes and instances counts as the town having drawn. The memory
                // test uses the same threshold.
                Check(renderer.RealTownPrototypeCount > 1000 && renderer.LastRealTownInstances > 1000,
                    "04/the-town-still-draws");

                // ---- The own city again, after the town.
                AimCamera(reopened, new Vector3(hotelCenter.X - 16f, slabAfter + 7f, hotelCenter.Y - 34f), overview);
                // Renders the own city again after the town has used the same renderer, with shot
                // 05 from the same viewpoint as shot 01.
                Shoot(reopened, "05-own-city-after-the-town", false);
                ShootSlow("05");
            }
        }
        catch (Exception exception)
        {
            // An exception ends the remaining steps, counts as one failure and goes to the report
            // and to standard error.
            failures++;
            report.AppendLine(exception.ToString());
            Console.Error.WriteLine(exception);
        }

        // The report is written even when a check failed or an exception ended the run early.
        File.WriteAllText(Path.Combine(directory, "report.txt"), report.ToString());
        Console.WriteLine(failures == 0
            ? "OWN CITY RENDER SMOKE: PASS"
            : $"OWN CITY RENDER SMOKE: {failures} FAILED");
        return failures == 0 ? 0 : 1;
    }

    // `--own-city-render-smoke` when FUNCRAFT_SMOKE_ONLY=town: renders the Real
    // town fully loaded and prints WorkingSet64/PeakWorkingSet64 around every
    // step, so a regression in the loaded memory shows in the log.
    static int RunTownMemorySmoke(string directory)
    {
        // Opens and disposes a fresh process object for each reading and prints values in MiB
        // (1048576 bytes). The managed figure is read without forcing a collection.
        void Memory(string stage)
        {
            using var process = Process.GetCurrentProcess();
            Console.WriteLine($"{stage}: memory working set {process.WorkingSet64 / 1048576} MB, peak {process.PeakWorkingSet64 / 1048576} MB, private {process.PrivateMemorySize64 / 1048576} MB, managed {GC.GetTotalMemory(false) / 1048576} MB");
        }
        Memory("start");
        // Nothing in this method catches exceptions, so a failure here propagates to its caller.
        if (!RealTownPack.InstallColliders()) throw new InvalidOperationException("Real LEGO town metadata unavailable.");
        Memory("colliders");
        var sim = new Simulation(94071, 128, 3, edition: WorldEdition.Parts)
        {
            WelcomeOpen = false, DiscoveryHelperEnabled = false, HudControlsHintEnabled = false
        };
        Memory("simulation");
        sim.EnablePlanetaryRoundWorld();
        AuditAllesDicht(sim);
        sim.SelectEmptyHands(1);
        sim.Weather.ForceState(Weather.Kind.Clear);
        sim.Weather.Locked = true;
        sim.Time.Day = 0.42f;
        Memory("round-world");
        using var graphics = new GraphicsDevice(new TextureAtlas(1, WorldEdition.Parts),
            Environment.GetEnvironmentVariable("FUNCRAFT_SMOKE_WARP") == "1");
        using var renderer = new WorldRenderer(graphics) { ShowFirstPersonHand = false, FarBoats = false };
        using var surface = new OffscreenSurface(graphics, 1600, 900);
        WorldRenderer.SetUiViewportContext(1600, 900, 1600, 900, 96);
        WorldRenderer.UiScale = 1f;
        Console.WriteLine("D3D11=" + (graphics.IsWarp ? "WARP" : "hardware") + "; adapter " + graphics.AdapterDescription);
        Memory("device");
        // Eye (centre − 40, centre + 34, centre − 40) toward the town's centre,
        // FOV 60°, far 112.
        var townCentre = new Vector3(
            BrickRealTownPlan.OriginX, 41f,
            BrickRealTownPlan.OriginZ);
        // Sits 40 units back on X and Z and 34 up from the town centre.
        var eye = new Vector3(townCentre.X - 40f, townCentre.Y + 34f, townCentre.Z - 40f);
        var toward = townCentre - eye;
        var cam = Camera.Default;
        cam.Far = 112f;
        cam.FovY = MathF.PI / 3f;                               // 60°
        cam.Eye = eye;
        // The yaw comes from the XZ direction and the pitch from the height over the horizontal
        // distance. With toward = (40, −34, 40), yaw is π/4 and pitch is atan2(−34, 56.6), about
        // −31°.
        cam.Yaw = MathF.Atan2(toward.X, toward.Z);
        cam.Pitch = MathF.Atan2(toward.Y, new Vector2(toward.X, toward.Z).Length());
        // The player hovers so that its eye is the camera's eye.
        sim.Player.Spawn(eye - new Vector3(0f, 1.74f, 0f));
        sim.Player.Flying = true;
        sim.Camera = cam;
        sim.Planetary.AdoptCompatibilityPose(1, true); sim.Planetary.SyncCompatibility(1);
        // Loads 80 units on every side of the eye, a 160 × 160 area.
        int listen = 80;
        sim.World.EnsureArea((int)eye.X - listen, (int)eye.Z - listen, (int)eye.X + listen, (int)eye.Z + listen);
        Memory("area");
        renderer.PrepareWorldEdition(sim);
        Memory("prepare");
        renderer.SetCloudTimeForHarness(40f);
        renderer.PrewarmPlanetary(sim);
        Memory("prewarm");
        // Memory is logged after each of four frames, so growth from frame to frame shows up.
        for (int frame = 0; frame < 4; frame++)
        {
            renderer.RenderPass(surface, sim, false, 0, 0, 1600, 900, true, true);
            Memory($"frame {frame}");
        }
        SaveRgbaAsPng(surface.Capture(), 1600, 900, Path.Combine(directory, "04-lego-town.png"));
        // Passes on the counters from the last of the four frames.
        bool ok = renderer.RealTownPrototypeCount > 1000 && renderer.LastRealTownInstances > 1000;
        Console.WriteLine($"town prototypes {renderer.RealTownPrototypeCount}, instances {renderer.LastRealTownInstances}, town draws {renderer.LastRealTownDrawCalls}, triangles {renderer.LastRealTownTriangles}");
        // Prints the same PASS/FAILED line format as the full own-city test.
        Console.WriteLine(ok ? "OWN CITY RENDER SMOKE: PASS" : "OWN CITY RENDER SMOKE: 1 FAILED");
        return ok ? 0 : 1;
    }
}
