/*
 * Contains offline tools that drive a real Simulation and write their findings to disk or the
 * console. RunSaltoLook stages a player on flat ground, performs a jump and a mid-air double jump,
 * renders shots from a side camera, checks the flip and the first-person camera, and builds a
 * contact sheet. DrawStoryMissionCatalogue paints one page of story missions and registers click
 * handlers that start or replace a quest. RunStoryMissionRenderSmoke uses that menu to start the
 * first story and plays it in the town through ordinary X presses, saving screenshots.
 * RunTownLifeTool dispatches to town-life tools, including a benchmark that compares a world with
 * townsfolk goals against one built without them.
 */
using ValteTor.Common;
using ValteTor.Core;
using ValteTor.Render;
using System.Diagnostics;
using System.Drawing;
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace ValteTor.Game;

static partial class Program
{
    /// <summary>
    /// The argument is "destination[;parts]", for example "out;parts". The return value is 0 only
    /// when no check failed and no exception was thrown, otherwise 1.
    /// </summary>
    static int RunSaltoLook(string argument)
    {
        SetConsoleUtf8BestEffort();
        var arguments = argument.Split(';');
        string destination = Path.GetFullPath(arguments[0].Trim().Trim('"'));
        // Any later segment equal to "parts", in any letter case, turns on the Parts edition.
        bool parts = arguments.Skip(1).Any(p => p.Trim().Equals("parts", StringComparison.OrdinalIgnoreCase));
        Directory.CreateDirectory(destination);
        var report = new StringBuilder();
        int checks = 0, failures = 0;
        // Every check adds one line to the report, so the report shows passes as well as failures.
        void Check(bool ok, string name) { checks++; if (!ok) failures++; report.AppendLine($"{name}: {(ok ? "OK" : "FAIL")}"); }
        // An exception counts as one more failure and is logged, and the report below is still
        // written and printed.
        try
        {
            using var device = new GraphicsDevice(new TextureAtlas(1));
            using var renderer = new WorldRenderer(device) { FarBoats = false, ShowFirstPersonHand = false };
            var sim = new Simulation(20261024, parts ? 256 : 96, 1, edition: parts ? WorldEdition.Parts : 0) { WelcomeOpen = false, DistantTerrain = false, HudControlsHintEnabled = false, DiscoveryHelperEnabled = false };
            // One fixed 1/60 s step. After each update any entities are removed and the day is
            // pinned to .45, so neither can change what the shots show.
            void Tick(FrameInput input)
            {
                // FrameInput is a value type (Tick(default) works), so this only changes the local
                // copy.
                input.HotbarSet = -1;
                sim.Update(input, 1 / 60f);
                sim.Entities.Clear();
                sim.Time.Day = .45f;
            }
            AuditAllesDicht(sim);
            // Removes entities, docked boats, sky rings and live vehicles, so nothing but the two
            // players and the terrain is left in view.
            sim.Entities.Clear(); sim.DockedBoats.Clear(); sim.SkyRings.Clear();
            sim.AirplaneAlive = sim.HelicopterAlive = sim.RocketAlive = sim.BalloonAlive = sim.TrainCartAlive = sim.BoatAlive = false;
            sim.Weather.ForceState(Weather.Kind.Clear); sim.Weather.Locked = true; sim.Time.Day = .45f;
            sim.PlayerColor = Tile.WoolRed; sim.PlayerHair = Tile.Gold; sim.PlayerHat = null; sim.PlayerCape = Tile.LogSide;
            if (!parts)
            {
                // Without Parts, a 67×67 patch is rebuilt as stone below y 39, grass at y 39 and
                // air above. The player spawns at y 40, just on top of the grass.
                sim.World.EnsureArea(170, 170, 236, 236);
                for (int z = 170; z <= 236; z++) for (int x = 170; x <= 236; x++) for (int y = 0; y < sim.World.Height; y++) sim.World.Set(x, y, z, y < 39 ? BlockType.Stone : y == 39 ? BlockType.Grass : BlockType.Air);
                sim.Player.Spawn(new(200.5f, 40, 196.5f));
            }
            sim.LocalPlayers = 2; sim.Player2.Spawn(sim.Player.Position + new Vector3(30, 0, -30));
            var look = sim.Camera; look.Yaw = 0; look.Pitch = -.1f; sim.Camera = look;
            // 90 ticks of 1/60 s give the player 1.5 s to settle, and the next check requires it
            // to be standing.
            for (int i = 0; i < 90; i++) Tick(default);
            Check(sim.Player.OnGround, "stage/player-stands-on-the-ground");
            var start = sim.Player.Position;
            // Forward and right are captured before the jump, so the observer is placed relative
            // to the standing pose.
            var forward = sim.Camera.FlatForward; var right = sim.Camera.Right;
            using var surface = new OffscreenSurface(device, 1280, 720);
            WorldRenderer.SetUiViewportContext(1280, 720, 1280, 720, 96);
            WorldRenderer.UiScale = 1;
            // The observer stands beside the jump and looks at the point where it peaks.
            var observer = Camera.Default;
            // The look target sits 2.6 ahead of the start and 1.9 up, where the flip is expected
            // to peak.
            var target = start + forward * 2.6f + Vector3.UnitY * 1.9f;
            observer.Eye = target + right * 6.5f + Vector3.UnitY * 0.4f - forward * 0.5f;
            observer.Far = 64;
            var toTarget = target - observer.Eye;
            // Yaw and pitch are derived from the eye-to-target vector. If right and forward are
            // horizontal unit vectors, the offset is about 6.52 horizontally and -0.4 vertically,
            // so the pitch is atan2(-0.4, 6.52) ≈ -0.061 rad, looking slightly down.
            observer.Yaw = MathF.Atan2(toTarget.X, toTarget.Z);
            observer.Pitch = MathF.Atan2(toTarget.Y, new Vector2(toTarget.X, toTarget.Z).Length());
            renderer.Prewarm(sim.World, observer.Eye, observer.Far);
            // Maps a world point to pixels on the 1280×720 shot. Clip X/W from -1 to 1 becomes 0
            // to 1280, and Y is inverted because screen rows grow downwards. A point at the view
            // centre lands on (640, 360).
            Vector2 Project(Vector3 point)
            {
                var clip = Vector4.Transform(new Vector4(point, 1), observer.View * observer.Proj(1280f / 720f));
                return new((1 + clip.X / clip.W) * 1280 * 0.5f, (1 - clip.Y / clip.W) * 720 * 0.5f);
            }
            var frames = new List<(string Path, byte[] Pixels, Vector2 Feet, float Flip)>();
            // The player's own camera angles before the jump. Every flip frame is compared against
            // them.
            float baseYaw = sim.Camera.Yaw, basePitch = sim.Camera.Pitch;
            // One shot from the observer's camera, with where the figure's feet land on screen.
            void Shot(string name)
            {
                // The player's camera is swapped for the observer only during rendering and then
                // restored, so the first-person camera checks still see the player's camera.
                var shotCamera = sim.Camera;
                sim.Camera = observer;
                // Cloud time is pinned to 40 before each pass, so clouds look the same in every
                // shot.
                for (int pass = 0; pass < 2; pass++) { renderer.SetCloudTimeForHarness(40); renderer.RenderPass(surface, sim, false, 0, 0, 1280, 720, true, true, 2); }
                sim.Camera = shotCamera;
                var pixels = surface.Capture(); var path = Path.Combine(destination, name + ".png"); SaveRgbaAsPng(pixels, 1280, 720, path);
                // The projected point 0.9 above the player's position is stored as "Feet" and
                // later centres each cut-out on the contact sheet.
                frames.Add((path, pixels, Project(sim.Player.Position + new Vector3(0, 0.9f, 0)), sim.Player.Air.FlipAngle));
                // Invariant formatting keeps the decimal point the same under any culture.
                report.AppendLine(FormattableString.Invariant($"{name}: flip={sim.Player.Air.FlipAngle:F2} rad tuck={sim.Player.Air.Tuck:F2} height={sim.Player.Position.Y - start.Y:F2} m camera roll={sim.Camera.Roll:F3} pitch={sim.Camera.Pitch:F3}"));
            }
            {
            var idle = new FrameInput { MoveF = 1 };
            // A struct copy of idle with Jump set. Both inputs keep walking forwards.
            var tap = idle; tap.Jump = true;
            Tick(tap);
            // Nine idle ticks let the first jump rise before the second press.
            for (int i = 0; i < 9; i++) Tick(idle);
            Shot("salto-0-first-jump");
            tap = idle; tap.Jump = true; Tick(tap);
            // The second press must start a flip and raise the double-jump counter to exactly 1.
            Check(sim.Player.Air.Flipping && sim.DoubleJumpEvents == 1, "salto/second-press-in-the-air-starts-the-double-jump");
            Check(Math.Abs(sim.Player.Air.FlipHeading) < 1e-2f, "salto/walking-forwards-turns-forwards");
            int shotNumber = 1;
            // Runs for at most 60 frames (1 s) and stops as soon as the flip ends. A shot is taken
            // at frames 3, 8, 13 and so on.
            for (int frame = 0; frame < 60 && sim.Player.Air.Flipping; frame++)
            {
                if (frame % 5 == 3) Shot("salto-" + shotNumber++ + "-mid-air");
                Tick(idle);
                // Roll must stay exactly 0, and yaw and pitch must stay within 1e-4 rad of the
                // pre-jump values, on every frame of the flip.
                bool levelCamera = sim.Camera.Roll == 0 && Math.Abs(sim.Camera.Yaw - baseYaw) < 1e-4f && Math.Abs(sim.Camera.Pitch - basePitch) < 1e-4f;
                Check(levelCamera, $"salto/frame-{frame}/first-person-camera-stays-level");
            }
            Shot("salto-" + shotNumber + "-upright-again");
            // A flip angle between 2.6 and 3.7 rad lies around π, which is upside down.
            Check(frames.Any(f => f.Flip > 2.6f && f.Flip < 3.7f), "salto/a-shot-shows-the-figure-upside-down");
            Check(sim.LocalPlayerAirPose(1).Tuck == 0, "salto/stretched-out-again-before-landing");
            // Allows up to 120 more ticks (2 s) to land.
            for (int landing = 0; landing < 120 && !sim.Player.OnGround; landing++) Tick(idle);
            Check(sim.Player.OnGround && sim.Player.Air.FlipAngle == 0, "salto/lands-upright");
            // For each pair of consecutive shots, more than 200 RGBA bytes must differ by over 40.
            // With a single shot there are no pairs and this check passes.
            Check(frames.Zip(frames.Skip(1), (a, b) => a.Pixels.Where((v, p) => Math.Abs(v - b.Pixels[p]) > 40).Count()).All(c => c > 200), "salto/each-shot-differs-from-the-last");
            // Contact sheet of all frames, one column per shot, each cut out around the figure's feet.
            {
                int count = frames.Count;
                // The sheet is 300 pixels wide per shot and 520 high, with 4 bytes per pixel.
                var strip = new byte[300 * count * 520 * 4];
                for (int f = 0; f < count; f++)
                {
                    // The cut-out starts 150 left of and 260 above the feet, clamped to 1280-300
                    // and 720-520 so it always fits inside the shot. Feet at (640, 400) give ox
                    // 490 and oy 140.
                    int ox = Math.Clamp((int)frames[f].Feet.X - 150, 0, 980), oy = Math.Clamp((int)frames[f].Feet.Y - 260, 0, 200);
                    // Copies one 300-pixel row at a time. The source stride is 1280 pixels, and
                    // the destination stride is 300×count pixels with column f starting at f×300.
                    for (int y = 0; y < 520; y++) Array.Copy(frames[f].Pixels, ((oy + y) * 1280 + ox) * 4, strip, (y * 300 * count + f * 300) * 4, 300 * 4);
                }
                var stripPath = Path.Combine(destination, "salto-strip.png"); SaveRgbaAsPng(strip, 300 * count, 520, stripPath);
                report.AppendLine("strip: " + stripPath);
            }
            }
        }
        catch (Exception exception) { failures++; report.AppendLine("exception: " + exception); }
        // The summary line is inserted at the front only after all checks are counted.
        report.Insert(0, $"SALTO LOOK {(failures == 0 ? "PASS" : "FAIL")} checks={checks} failures={failures}{Environment.NewLine}");
        File.WriteAllText(Path.Combine(destination, "salto-look.txt"), report.ToString());
        Console.WriteLine(report.ToString());
        return failures == 0 ? 0 : 1;
    }
    static void DrawStoryMissionCatalogue(Graphics g, Simulation sim, int w, int h, StoryMissionMenuState state)
    {
        // Shows three stories per page. Slice clamps the requested page, and the clamped value is
        // written back to the menu state.
        var stories = Simulation.StoryMissionCatalogue;
        (int Page, int Pages, int Start, int Count) page = UiPagination.Slice(stories.Count, state.Page, 3);
        state.Page = page.Page;
        // With three or more quests and none finished, starting a story replaces the focused quest
        // instead of adding one.
        bool replaces = sim.Quests.Count >= 3 && !sim.Quests.Any(q => q.Done);
        for (int row = 0; row < page.Count; row++)
        {
            // Rows are 152 apart, starting at 128, so three rows sit at y 128, 280 and 432.
            var story = stories[page.Start + row]; int columnY = 128 + row * 152;
            // A story counts as selected when an unfinished quest has the same title.
            bool selected = sim.Quests.Any(q => !q.Done && q.Title == story.Title);
            HudPanel(g, 32, columnY, w - 64, 140, HudAccent, 14);
            PanelText(g, story.Title, 48, columnY + 10, w - 350, 21, true, false, 40, true);
            PanelText(g, Simulation.StoryMissionDescription(story.Title), 50, columnY + 51, w - 350, 16, false, true, 78, false);
            PanelText(g, story.Reward + " sterren", w - 262, columnY + 13, 210, 18, false, false, 32, true);
            bool replace = replaces && !selected;
            // The label follows the state: "follow" if already selected, "replace" when the quest
            // list is full, otherwise "start". The longer replace label uses size 14 instead of
            // 17.
            DrawButton(g, w - 278, columnY + 57, 228, 58, selected ? "Volg dit verhaal" : replace ? "Vervang huidige opdracht" : "Start dit verhaal", selected, (s, _) => {
                // The handler takes the simulation it is clicked with and looks up that
                // simulation's menu state. On failure, the message shown is s.LastCraft. On
                // success, the menu closes and activity resumes. QuestsDirty is set in both cases.
                bool ok = replace ? s.ReplaceFocusedQuest(story.Title) : s.SelectQuest(story.Title);
                var menu = StoryMissionMenuStates.GetOrCreateValue(s); menu.Message = ok ? null : s.LastCraft;
                if (ok) { menu.Open = false; ResumeActivityFromMenu(s); } s.QuestsDirty = true; }, replace ? 14f : 17f);
        }
        DrawButton(g, 32, 596, 190, 58, "Mijn opdrachten", false, (s, _) => { StoryMissionMenuStates.GetOrCreateValue(s).Open = false; s.QuestsDirty = true; }, 17f);
        DrawPageButton(g, 240, 596, 185, 58, "← Vorige", false, (s, _) => {
            // Move steps the page by -1 or +1 over the story count, with three per page.
            var menu = StoryMissionMenuStates.GetOrCreateValue(s); menu.Page = UiPagination.Move(menu.Page, -1, stories.Count, 3); s.QuestsDirty = true; }, -1);
        DrawPageButton(g, w - 232, 596, 200, 58, "Volgende →", false, (s, _) => {
            var menu = StoryMissionMenuStates.GetOrCreateValue(s); menu.Page = UiPagination.Move(menu.Page, 1, stories.Count, 3); s.QuestsDirty = true; }, 1);
        // Pages are shown counting from 1.
        PanelText(g, $"{page.Page + 1} / {page.Pages}", w / 2 - 70, 612, 140, 17, false, true, 0, false);
        AddPlayScreenTabs(g, w, h - 82, "Opdrachten");
    }
    /// <summary>
    /// Returns 0 after writing screenshots and receipt.json. Any exception writes failure.txt with
    /// its text and returns 1.
    /// </summary>
    static int RunStoryMissionRenderSmoke(string destination)
    {
        string directory = Path.GetFullPath(destination);
        Directory.CreateDirectory(directory);
        var evidence = new List<object>();
        try
        {
            // Starts the first story mission from the menu and plays it through in the real LEGO town,
            // saving a screenshot of each step.
            if (!RealTownPack.InstallColliders()) throw new InvalidOperationException("Real LEGO town data unavailable.");
            var root = new Simulation(94071, 128, 2, edition: WorldEdition.Parts) { WelcomeOpen = false };
            AuditAllesDicht(root);
            root.EnablePlanetaryRoundWorld();
            root.Time.Day = .45f; root.Weather.ForceState(Weather.Kind.Clear); root.Weather.Locked = true;
            root.Update(new FrameInput { HotbarSet = -1 }, .05f); root.SelectEmptyHands(1); root.QuestsOpen = true;
            var root_state = StoryMissionMenuStates.GetOrCreateValue(root); root_state.Open = true;
            // Drawing the quest menu with the story menu open draws the catalogue. The start or
            // replace button is then looked up by its label among the recorded _infoButtons.
            SaveRgbaAsPng(BuildQuestsImage(root, 1100, 760, out int width, out int height), width, height, Path.Combine(directory, "01-LEGO-city-missions-Z.png"));
            var button = _infoButtons.FirstOrDefault(b => b.Label is "Vervang huidige opdracht" or "Start dit verhaal") ?? throw new InvalidOperationException("Explicit quest start/replacement button missing.");
            // Runs the same click handler a player would trigger. If the quest is missing
            // afterwards, the handler's failure message in LastCraft is thrown.
            button.OnClick(root, new Settings());
            var storyTitle = Simulation.StoryMissionCatalogue[0].Title;
            if (!root.Quests.Any(q => q.Title == storyTitle)) throw new InvalidOperationException(root.LastCraft);
            using var device = new GraphicsDevice(new TextureAtlas(1, WorldEdition.Parts));
            using var renderer = new WorldRenderer(device) { FarBoats = false };
            using var surface = new OffscreenSurface(device, 1280, 720);
            void Shot(string name)
            {
                renderer.RenderPass(surface, root, false, 0, 0, 1280, 720, true, true);
                var p = surface.Capture(); var f = Path.Combine(directory, name + ".png"); SaveRgbaAsPng(p, 1280, 720, f); evidence.Add(new { name, path = f, bytes = File.ReadAllBytes(f).Length });
            }
            // The town's ground cell: the first whole cell above its play floor.
            int surfaceY = (int)MathF.Ceiling(BrickRealTownPlan.GroundY);
            (int X, int Z) CityPassage()
            {
                // Scans z from 8 to 14, then x from 135 to 219, and returns the first column with
                // two air cells above a non-water cell at surfaceY.
                foreach (int z in Enumerable.Range(8, 7))
                    foreach (int x in Enumerable.Range(135, 85))
                        if (root.World.Get(x, surfaceY + 1, z) == BlockType.Air && root.World.Get(x, surfaceY + 2, z) == BlockType.Air
                            && root.World.Get(x, surfaceY, z) != BlockType.Water) return (x, z);
                throw new InvalidOperationException("No legal safe Z-observer position");
            }
            // Puts the players and the observer on a safe spot and presses X once.
            void PressX()
            {
                // The spot is recomputed on every press, because the world may change between
                // presses.
                var passage = CityPassage();
                root.World.EnsureArea(passage.X - 5, passage.Z - 5, passage.X + 5, passage.Z + 5);
                // Clears two tiles around the observer so it stands on bare legal terrain.
                for (int x = passage.X - 2; x <= passage.X + 2; x++)
                    for (int z = passage.Z - 2; z <= passage.Z + 2; z++)
                        for (int y = surfaceY + 1; y <= surfaceY + 2; y++) if (root.World.InBounds(x, y, z)) root.World.Set(x, y, z, BlockType.Air);
                // PreferredSchoolSite is cleared only for the first player's spawn and then put
                // back unchanged.
                var preferred = root.PreferredSchoolSite; root.PreferredSchoolSite = null;
                root.Player.Spawn(new Vector3(passage.X + 0.5f, surfaceY + 0.25f, passage.Z + 0.5f));
                root.PreferredSchoolSite = preferred;
                root.Player2.Spawn(new Vector3(passage.X + 2.5f, surfaceY + 0.25f, passage.Z + 2.5f));
                root.Camera.Yaw = 0; root.Camera.Pitch = 0; root.DebugCameraEye = null;
                // The observer camera floats 5 above the ground and 9 further along z, aiming at
                // the first player.
                root.DebugCameraEyeAbsolute = new Vector3(passage.X + 2, surfaceY + 5, passage.Z + 9);
                root.DebugCameraLook = root.Player.Position - root.DebugCameraEyeAbsolute!.Value;
                renderer.Prewarm(root.World, root.DebugCameraEyeAbsolute.Value, 64);
                // MountToggle in a single update is the X press.
                root.Update(new FrameInput { HotbarSet = -1, MountToggle = true }, .05f);
            }
            PressX();
            // Both presses must happen before the carry check below.
            PressX();
            if (!root.StoryMissionCarrying(1)) throw new InvalidOperationException("Normal X input did not pick up the pizza: " + root.LastCraft);
            Shot("02-pizza-carried-first-person");
            root.Update(new FrameInput { HotbarSet = -1, CycleCameraView = true }, .05f);
            // 24 updates of 0.05 s after cycling the camera view give 1.2 s before the next shot.
            for (int frame = 0; frame < 24; frame++) root.Update(new FrameInput { HotbarSet = -1 }, .05f);
            Shot("03-pizza-carried-LEGO-minifigure");
            root.SetPlayerFigureStyle(1, PlayerFigureStyle.Friends);
            Shot("04-pizza-carried-Friends");
            PressX();
            if (root.StoryMissionCarrying(1)) throw new InvalidOperationException("Normal X did not deliver the actual carried pizza.");
            Shot("05-pizza-delivered-to-studio");
            PressX();
            if (!root.Quests.Any(q => q.Done && q.Title == storyTitle)) throw new InvalidOperationException("Receipt step did not complete the actual pizza mission.");
            // The receipt records the number of town part models and every screenshot's path and
            // byte size.
            File.WriteAllText(Path.Combine(directory, "receipt.json"), JsonSerializer.Serialize(new { status = "pass", kind = "Actual LEGO Parts/layout9+Planetary, production Z start/replacement and X/C actions, observer repositioned between safe workplaces", parts = RealTownPack.Shared.Models.Count, evidence }, new JsonSerializerOptions { WriteIndented = true, IncludeFields = true }));
            return 0;
        }
        catch (Exception exception) { File.WriteAllText(Path.Combine(directory, "failure.txt"), exception.ToString()); return 1; }
    }
    // --town-life-bench / --town-life-places / --town-life-routes, run against the town the game starts in.
    static int RunTownLifeTool(string argument)
    {
        SetConsoleUtf8BestEffort();
        var sim = new Simulation(94071, 128, 4, edition: WorldEdition.Parts)
            { WelcomeOpen = false, DistantTerrain = false, DiscoveryHelperEnabled = false, HudControlsHintEnabled = false };
        sim.Weather.ForceState(Weather.Kind.Clear); sim.Weather.Locked = true;
        sim.EnablePlanetaryRoundWorld();
        // A bench argument matches by prefix alone. The other tools take the text after the first
        // '='.
        if (argument.StartsWith("--town-life-bench", StringComparison.OrdinalIgnoreCase)) return TownLifeBench(sim);
        if (argument.StartsWith("--town-life-places=", StringComparison.OrdinalIgnoreCase)) return TownLifePlaces(sim, argument.Split('=', 2)[1]);
        if (argument.StartsWith("--town-life-routes=", StringComparison.OrdinalIgnoreCase))
        {
            // The routes tool expects two comma-separated paths, the ways input and the routes
            // output.
            var paths = argument.Split('=', 2)[1].Split(','); return TownLifeRoutes(sim, paths[0], paths[1]);
        }
        Console.WriteLine("usage: --town-life-bench | --town-life-places=<out.json> | --town-life-routes=<ways.json>,<routes.json>");
        // Exit code 2 marks an unrecognised argument.
        return 2;
    }
    // Times the town life update and the whole game tick with the townsfolk, against a second
    // world built without them.
    static int TownLifeBench(Simulation sim)
    {
        // A second world with the same seed and settings serves as the baseline. It is read only
        // inside WithoutTownLifeGoals.
        var without = new Simulation(94071, 128, 4, edition: WorldEdition.Parts)
            { WelcomeOpen = false, DistantTerrain = false, DiscoveryHelperEnabled = false, HudControlsHintEnabled = false };
        without.Weather.ForceState(Weather.Kind.Clear); without.Weather.Locked = true;
        without.EnablePlanetaryRoundWorld();
        var feet = BrickRealTownPlan.Spawn;
        var watch = new Stopwatch();
        (int actors, double ElapsedMilliseconds) Build(Simulation town)
        {
            watch.Restart();
            int count = town.World.TownLifeActorCount;
            watch.Stop();
            return (count, watch.Elapsed.TotalMilliseconds);
        }
        var built = Build(sim);
        int actors = built.actors; double buildMs = built.ElapsedMilliseconds;
        var offBuild = WithoutTownLifeGoals(() => Build(without));
        int townsfolk = offBuild.actors; double offBuildMs = offBuild.ElapsedMilliseconds;
        // One person standing at the town spawn, compared with one 3000 away in both X and Z,
        // measures the update with someone close and with nobody near.
        var near = new[] { new World.TownLifePerson(feet, Vector3.Zero) };
        var far = new[] { new World.TownLifePerson(feet + new Vector3(3000, 0, 3000), Vector3.Zero) };
        var bench = new TownLifeBenchmark { watch = watch, feet = feet, without = without, near = near, far = far };
        // Microseconds per town life update and milliseconds per whole game tick, each timed over many frames.
        double NeedsTickMicroseconds(Simulation town, World.TownLifePerson[] people) => bench.TimeTownLife(town, people);
        double WholeTickMilliseconds(Simulation town) => bench.TimeUpdate(town);
        double needsOn = double.MaxValue, needsOff = double.MaxValue;
        double farOn = double.MaxValue, farOff = double.MaxValue;
        double tickOn = double.MaxValue, tickOff = double.MaxValue;
        // Each figure is the minimum over five rounds, so a single slow round does not inflate the
        // result.
        for (int i = 0; i < 5; i++)
        {
            needsOn = Math.Min(needsOn, NeedsTickMicroseconds(sim, near));
            // The baselines always time the world without townsfolk goals, passing no people.
            needsOff = Math.Min(needsOff, WithoutTownLifeGoals(() => NeedsTickMicroseconds(without, [])));
            farOn = Math.Min(farOn, NeedsTickMicroseconds(sim, far));
            farOff = Math.Min(farOff, WithoutTownLifeGoals(() => NeedsTickMicroseconds(without, [])));
            tickOn = Math.Min(tickOn, WholeTickMilliseconds(sim));
            tickOff = Math.Min(tickOff, WithoutTownLifeGoals(() => WholeTickMilliseconds(without)));
        }
        int outside = 0;
        // Poses with Y above -500 are counted as "out" in the printed summary.
        foreach (var pose in sim.World.RealTownLife) if (pose.Position.Y > -500) outside++;
        // The count is read again after the timing runs.
        actors = sim.World.TownLifeActorCount;
        int trafficActors = WithoutTownLifeGoals(() => without.World.TownLifeActorCount);
        Console.WriteLine($"town life bench: {actors} actors ({outside} out) with the townsfolk with goals, {trafficActors} without; built in {buildMs:0.0} / {offBuildMs:0.0} ms");
        Console.WriteLine($"  life update per tick, player on the square: {needsOn:0.0} us with them, {needsOff:0.0} us without (+{needsOn - needsOff:0.0})");
        Console.WriteLine($"  life update per tick, nobody near: {farOn:0.0} us with them, {farOff:0.0} us without (+{farOn - farOff:0.0})");
        Console.WriteLine($"  whole game tick on the square: {tickOn:0.000} ms with them, {tickOff:0.000} ms without");
        return 0;
    }
}
