/*
 * Builds a small world with an empty stone-and-dirt square, picks the fruit factory hall from the
 * build book and places it. It then walks the player inside to the oven, stores fruit, bakes a
 * cake and opens the factory help. Each step is checked through `check` with a named result, and
 * the key views are rendered offscreen and saved as PNG files. The local helpers share the
 * captured `sim`, `observation` and `settings`. `ReviewFrame` records the frame size in
 * `_reviewFrameSize`, which the `ShowsImageRegion` overloads read. So every region test must
 * follow the `ReviewFrame` that produced its scene.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using ValteTor.Core;
using ValteTor.Render;
using Vortice.Direct3D11;
using WinMouse = System.Windows.Forms.Cursors;
using WinKeys = System.Windows.Forms.Keys;
using Rectangle = System.Drawing.Rectangle;

namespace ValteTor.Game {
    internal static partial class Program {
        /// <summary>
        /// Runs the steps strictly in order: each check relies on the world, selection, open screen
        /// and camera left by the steps before it.
        /// </summary>
        private static void ReviewFruitFactoryHall(GraphicsDevice device, WorldRenderer renderer, OffscreenSurface surface, int width, int height, string folder, string profile, Action<bool, string> check) {
            var sim = new Simulation(20261025, 96, 1);
            var settings = new Settings();
            // The audit runs on the freshly built simulation, before the flags and collections
            // below are cleared.
            AuditAllesDicht(sim);
            sim.CircuitSettingsOpen = sim.WelcomeOpen = sim.DistantTerrain = sim.DiscoveryHelperEnabled = false;
            // Entities, particles, rings, boats and remote players are emptied so the frames and
            // counts below only reflect the hall and the player.
            sim.Entities.Clear(); sim.Particles.Clear(); sim.SkyRings.Clear(); sim.ChallengeRings.Clear(); sim.DockedBoats.Clear(); sim.RemotePlayers.Clear();
            sim.AirplaneAlive = sim.AirplaneTier2Alive = sim.HelicopterAlive = sim.RocketAlive = sim.BalloonAlive = sim.TrainCartAlive = sim.BoatAlive = false;
            // Weather is forced clear and locked, and the time of day is fixed, so repeated runs
            // render the same lighting.
            sim.Weather.ForceState(Weather.Kind.Clear); sim.Weather.Locked = true; sim.Time.Day = 0.77f;
            sim.ResetFruitLogisticsForLoad(); sim.Inventory.Clear();
            sim.BuildAssistEnabled = false;
            // Inclusive bounds give a 41 by 41 column square, from 188 to 228 on both horizontal
            // axes.
            const int HallMinX = 188, HallMinY = 188, HallMaxX = 228, HallMaxY = 228;
            sim.World.EnsureArea(HallMinX, HallMinY, HallMaxX, HallMaxY);
            // Every column is rebuilt with the height in the middle argument: stone below layer
            // 39, dirt at 39 and air above, giving a flat ground whose top face is at 40.
            for (int x = HallMinX; x <= HallMaxX; x++) for (int y = HallMinY; y <= HallMaxY; y++) for (int z = 0; z < sim.World.Height; z++)
                    sim.World.Set(y, z, x, z < 39 ? BlockType.Stone : (z == 39 ? BlockType.Dirt : BlockType.Air));
            // A single fully transparent RGBA pixel replaces the selected-item and interact-hint
            // pictures, so no leftover HUD image shows in the first frames.
            var transparentPixel = new byte[] { 0, 0, 0, 0 };
            renderer.SetSelectedItemImage(1, transparentPixel, 1, 1);
            renderer.SetInteractHintImage(transparentPixel, 1, 1);
            // The observation camera copies the default camera with a far plane of 54, which also
            // bounds how much world `ReviewFrame` prewarms around it.
            var observation = Camera.Default with { Far = 54f };
            ObserveWorld(ref observation, new Vector3(193f, 51f, 190f), new Vector3(207f, 42f, 208f));
            sim.Player.Spawn(new Vector3(209.5f, 40f, 203.5f)); sim.Player.Flying = false;
            sim.BlockBookOpen = true; sim.SetBlockBookFilter(7); sim.BlockBookPage = 0;
            // The book picture is built 1100 pixels wide; its real size comes back through `bookW`
            // and `bookH` and is used for both the renderer and the measurements.
            var hallBook = BuildBlockBookImage(sim, 1100, BlockBookHeight(), out int bookW, out int bookH);
            renderer.SetBlockBookImage(hallBook, bookW, bookH);
            var factoryChoices = BuildBookCatalog(7);
            check(factoryChoices.Count > 0 && IsFruitFactoryHall(PlaceableRegistry.All[factoryChoices[0]]), "walk-in-hall-is-first-factory-choice");
            check(factoryChoices.Any(i => PlaceableRegistry.All[i].IsBlock && PlaceableRegistry.All[i].Block == BlockType.FruitBakkerij), "compact-oven-remains-available");
            check(BuildBookDisplayName(new Placeable(BlockType.FruitBakkerij), WorldEdition.Classic) == "Taartoven · compact", "compact-oven-is-named-clearly");
            var hallButton = _infoButtons.FirstOrDefault(button => button.Label == "Fruitfabriekhal");
            check(hallButton != null, "hall-card-on-first-page");
            // The explanation text is measured on a scratch bitmap of the book's size with the
            // 15-point emoji font. It fits when it is at most 66 pixels narrower than the card,
            // leaving room for the card's margins.
            if (hallButton != null) using (var measure = new System.Drawing.Bitmap(bookW, bookH))
                using (var graphics = System.Drawing.Graphics.FromImage(measure))
                using (var font = new System.Drawing.Font(EmojiFontFamily, 15f)) {
                    var hallDefinition = PlaceableRegistry.All[factoryChoices[0]];
                    var explanationSize = graphics.MeasureString(BuildBookExplanation(hallDefinition), font);
                    check(explanationSize.Width <= hallButton.Rect.Width - 66, "walk-in-hall-explanation-fits-without-ellipsis");
                }
            check(_infoButtons.All(ButtonFitsScreen), "all-buildbook-actions-fit-screen");
            var bookScene = ReviewFrame(device, renderer, surface, width, height, settings, folder, "01-bouwboek", false);
            // The card rectangle is in book-picture pixels; the book is assumed drawn centred, so
            // the two-argument `ShowsImageRegion` overload is used.
            if (hallButton != null) check(ShowsImageRegion(bookScene, hallBook, bookW, bookH, hallButton.Rect), "hall-name-and-walk-in-instruction-visible");
            // The click must land on the card, close every screen (`ScreenId.None`) and leave the
            // hall as the selected placeable.
            check(ClickUiButton("Fruitfabriekhal") && UiRouter.Active(sim) == ScreenId.None && IsFruitFactoryHall(sim.Selected), "actual-card-chooses-self-buildable-hall");
            check(sim.LastCraft.Contains("loop binnen", StringComparison.Ordinal), "selected-hall-explains-entry-and-own-transport");
            ObserveWorld(ref observation, new Vector3(208.5f, 39.99f, 208.5f));
            // The point lies just below the top of the dirt layer, so the ray from the player's
            // eye hits that block, and the check expects the neighbouring cell at 208, 40, 208 as
            // the placement anchor.
            check(sim.Target.Hit && sim.Target.NX == 208 && sim.Target.NY == 40 && sim.Target.NZ == 208, "ordinary-ground-ray-selects-real-placement-anchor");
            // One frame of ordinary place input; `HotbarSet` -1 is passed with every input here,
            // leaving the hall as the selection.
            sim.Update(new FrameInput { HotbarSet = -1, Place = true }, 1f / 60f);
            // A single undo entry labelled with the hall proves the whole structure was placed as
            // one build action.
            check(sim.BuildUndoAvailable == 1 && sim.BuildUndoLastLabel == "Fruitfabriekhal", "ordinary-place-input-builds-complete-hall-as-one-action");
            check(sim.World.Get(207, 41, 208) == BlockType.FruitBakkerij && sim.FruitBakeryViews.Count == 1, "player-built-hall-contains-one-real-functional-oven");
            check(sim.World.Get(207, 42, 209) == BlockType.Air, "oven-output-is-free-inside-hall");
            int hallHotbarW, hallHotbarH;
            byte[] hallHotbar = BuildSelectedItemHudImage(sim.Selected, sim.HotbarIndex, 1, out hallHotbarW, out hallHotbarH, false, WorldEdition.Classic);
            renderer.SetSelectedItemImage(1, hallHotbar, hallHotbarW, hallHotbarH);
            var hallNearScene = ReviewFrame(device, renderer, surface, width, height, settings, folder, "02-zelfgebouwde-fabriek-en-losplaats");
            check(renderer.LastFruitBakeryCount == 1, "real-oven-visible-in-native-hall-scene");
            // Both text regions are tested inside the hotbar picture, which the renderer draws at
            // the NDC rectangle from `SelectedItemHudRect`.
            check(ShowsImageRegion(hallNearScene, hallHotbar, hallHotbarW, hallHotbarH, WorldRenderer.SelectedItemHudRect(hallHotbarW, hallHotbarH, width, height), new Rectangle(192, 86, 315, 28)), "selected-hall-name-remains-readable-in-game");
            check(ShowsImageRegion(hallNearScene, hallHotbar, hallHotbarW, hallHotbarH, WorldRenderer.SelectedItemHudRect(hallHotbarW, hallHotbarH, width, height), new Rectangle(14, 64, hallHotbarW - 28, 20)), "selected-hall-building-and-entry-help-visible-in-game");
            // The player is moved 5 blocks back on Z from the build position so the walk below
            // must pass the door.
            sim.Player.Spawn(new Vector3(209.5f, 40f, 198.5f)); sim.Player.Flying = false;
            ObserveWorld(ref observation, sim.Player.Eye + Vector3.UnitZ * 10f);
            int walkFrames = 0;
            // At 1/60 s per frame, 240 frames give the forward walk four seconds to pass Z 205.6;
            // the count is kept so the later loop continues from it.
            while (walkFrames < 240 && sim.Player.Position.Z < 205.6f) { sim.Update(new FrameInput { HotbarSet = -1, MoveF = 1f }, 1f / 60f); walkFrames++; }
            check(walkFrames > 0 && walkFrames < 240 && sim.Player.Position.Z > 205f, "ordinary-walking-enters-through-wide-door");
            // A Y position near 41 means the player stands one block above the ground top at 40,
            // on a floor inside the hall, not on the outside dirt.
            check(MathF.Abs(sim.Player.Position.Y - 40f - 1f) < 0.1f && !sim.Player.Flying, "walking-stands-on-real-factory-floor");
            // The same counter continues up to 360 frames in total, so the aisle walk gets at most
            // the remaining two seconds.
            while (walkFrames < 360 && sim.Player.Position.Z < 210.6f) { sim.Update(new FrameInput { HotbarSet = -1, MoveF = 1f }, 1f / 60f); walkFrames++; }
            check(walkFrames < 360 && sim.Player.Position.Z > 210f, "real-aisle-allows-walking-to-front-of-oven");
            // The returned point is used as a single target, so the view is aimed from the
            // player's own eyes.
            var ovenView = FruitFactoryHall.Oven(208, 40, 208, 0);
            ObserveWorld(ref observation, ovenView);
            var ovenContext = FruitContextHintLabel(sim, 1);
            check(ovenContext != null && ovenContext.Contains("Rechtsklik", StringComparison.Ordinal) && ovenContext.Contains("Tab: muis vrij", StringComparison.Ordinal), "inside-oven-has-direct-action-and-cursor-instructions");
            var insideScene = ReviewFrame(device, renderer, surface, width, height, settings, folder, "03-binnen-bij-de-oven", true, true);
            if (ovenContext != null) {
                // The hint is rebuilt with the same 900 by 80 request and compared where the
                // renderer last drew its hint, given in NDC.
                var hint = BuildInteractHintImage("", 900, 80, out int hintWidth, out int hintHeight, false, false, null, null, null, null, ovenContext);
                var rectangle = renderer.LastInteractHintRectNdc;
                check(ShowsImageRegion(insideScene, hint, hintWidth, hintHeight, rectangle, new Rectangle(22, 7, 620, 66)), "inside-oven-context-readable-at-monitor-scale");
            }
            check(TryHandleWorldUseClick(sim, false) && sim.FruitStorageOpen, "ordinary-rightclick-opens-real-oven-inside-hall");
            // Three apples are put in the bag before the panel is built, so the panel shows them
            // and the deposit action has something to store.
            sim.Inventory[(int)Item.Appel] = 3;
            var ovenPanel = BuildChestImage(sim, 1100, ChestHeight(), out int panelWidth, out int panelHeight);
            renderer.SetChestImage(ovenPanel, panelWidth, panelHeight);
            var ovenScene = ReviewFrame(device, renderer, surface, width, height, settings, folder, "04-ovenopslag", true, false);
            check(ShowsImageRegion(ovenScene, ovenPanel, panelWidth, panelHeight, new Rectangle(32, 20, panelWidth - 64, 100)), "oven-panel-title-and-fruit-instructions-visible");
            check(_chestButtons.All(ButtonFitsScreen), "oven-actions-fit-screen");
            check(ClickUiButton("Fruit uit mijn tas opslaan"), "real-storage-action-deposits-three-fruits");
            // After the deposit the panel is rebuilt and handed to the renderer again, so the
            // picture reflects the stored fruit before the bake button is sought.
            ovenPanel = BuildChestImage(sim, 1100, ChestHeight(), out panelWidth, out panelHeight);
            renderer.SetChestImage(ovenPanel, panelWidth, panelHeight);
            check(ClickUiButton("Taart bakken · 3 fruit") && sim.FruitBakeryViews.Single().Running, "real-oven-action-starts-baking");
            sim.ChestOpen = false; sim.UpdateFruitLogistics(8f);
            check(sim.World.Get(207, 42, 209) == BlockType.FruitCake && sim.FruitCakesBaked == 1, "real-fruit-cake-appears-on-free-indoor-oven-counter");
            ObserveWorld(ref observation, new Vector3(207.5f, 42.3f, 209.5f));
            ReviewFrame(device, renderer, surface, width, height, settings, folder, "05-taart-binnen-klaar", true, false);
            sim.HelpOpen = true; SetHelpSection(sim, 1, 3);
            var factoryHelp = BuildHelpImage(1, 1000, HelpHeight(1), out int helpWidth, out int helpHeight, sim);
            renderer.SetHelpImage(factoryHelp, helpWidth, helpHeight);
            var helpScene = ReviewFrame(device, renderer, surface, width, height, settings, folder, "06-fabriek-uitleg");
            check(_helpButtons.Any(button => button.Label == "Bouw je fabriek"), "factory-help-has-direct-buildbook-action");
            // The region starts 278 pixels down the help picture and is 320 pixels tall, inset 32
            // pixels on each side.
            check(ShowsImageRegion(helpScene, factoryHelp, helpWidth, helpHeight, new Rectangle(32, 278, helpWidth - 64, 320)), "six-factory-steps-visible-at-monitor-scale");
            check(ClickUiButton("Bouw je fabriek") && sim.BlockBookOpen && sim.BlockBookFilter == 7, "factory-help-opens-real-factory-buildbook");
            // Returns the simulation to normal play so no screen stays open after the review.
            UiRouter.ResumeGameplay(sim);

            // Puts the observation camera at eye looking at target, or, given one point, at the
            // player's eyes looking at it. It becomes the game's view, so the player's aim and
            // target follow it.
            void ObserveWorld(ref Camera camera, Vector3 first, Vector3? second = null)
            {
                // With two points the first is the eye; with one the eye is the player's and the
                // single point is the target.
                var eye = second.HasValue ? first : sim.Player.Eye;
                var target = second ?? first;
                var look = target - eye;
                camera.Eye = eye;
                // Yaw is measured from +Z towards +X: a look of (0, 0, 10) gives 0, and (10, 0, 0)
                // gives π/2.
                camera.Yaw = MathF.Atan2(look.X, look.Z);
                // The horizontal length is kept at least 0.001, so a look straight up or down
                // still gives a pitch close to ±π/2.
                camera.Pitch = MathF.Atan2(look.Y, MathF.Max(0.001f, new Vector2(look.X, look.Z).Length()));
                sim.Camera = camera;
                // The ray starts at the player's eye even when the camera eye differs. Its length
                // is the reach or the target distance plus 1, whichever is larger, so a far target
                // is still hit.
                sim.Target = VoxelRay.Cast(sim.World, sim.Player.Eye, Vector3.Normalize(target - sim.Player.Eye),
                    MathF.Max(sim.Reach, Vector3.Distance(sim.Player.Eye, target) + 1f));
            }

            // Renders what the observation camera sees with the HUD and any open screen (twice,
            // cloud time pinned), saves it as fabriekshal-name.png and returns it. The world around
            // the view is loaded first unless only a full screen is reviewed; with contextHint the
            // hint panel is built from the cake, fruit or device prompt, as the game shows it.
            byte[] ReviewFrame(GraphicsDevice graphics, WorldRenderer view, OffscreenSurface target, int frameW, int frameH, Settings frameSettings,
                string directory, string name, bool loadWorld = true, bool contextHint = false)
            {
                // Sets the shared static `KitSettings` before anything is built or rendered for
                // the frame.
                KitSettings = frameSettings;
                if (contextHint)
                {
                    string? cake = CakeContextHintLabel(sim, 1), fruit = FruitContextHintLabel(sim, 1), circuit = CircuitSettingsHintLabel(sim);
                    var hint = BuildInteractHintImage("", 900, 80, out int hintW, out int hintH, false, false, null, null, circuit, cake, fruit);
                    view.SetInteractHintImage(hint, hintW, hintH);
                }
                // The frame always uses the latest `observation` set by `ObserveWorld`, not a
                // camera passed in.
                sim.Camera = observation;
                if (loadWorld) view.Prewarm(sim.World, observation.Eye, observation.Far);
                for (int pass = 0; pass < 2; pass++)
                {
                    // Cloud time is pinned to 40 before each pass, so clouds match across passes
                    // and runs.
                    view.SetCloudTimeForHarness(40f);
                    view.RenderPass(target, sim, true, 0, 0, frameW, frameH, true, true);
                }
                var frame = target.Capture();
                // Later `ShowsImageRegion` calls take the frame size from here, so they must
                // compare against this frame.
                _reviewFrameSize = (frameW, frameH);
                SaveRgbaAsPng(frame, frameW, frameH, System.IO.Path.Combine(directory, "fabriekshal-" + name + ".png"));
                return frame;
            }

            // Clicks a button of the open screen where the window shows it: its centre is mapped
            // to window pixels and back through the screen's hit test; only a hit on that button
            // is invoked.
            bool ClickUiButton(string label)
            {
                var screen = UiRouter.Active(sim);
                // Fails without an active screen that offers buttons, or with an empty picture
                // size.
                if (!PickActiveScreenButtons(sim, out var buttons, out int imageW, out int imageH) || buttons == null || imageW <= 0 || imageH <= 0) return false;
                // Only a button with a click handler can be chosen; the first label match wins.
                var button = buttons.FirstOrDefault(b => b.Label == label && b.OnClick != null);
                if (button == null) return false;
                var bounds = MenuScreenBounds(screen, imageW, imageH, width, height);
                // The button centre is scaled from picture pixels to the drawn bounds. For
                // example, with a picture 1100 wide drawn 1650 wide, a centre at 100 lands 150
                // pixels right of `bounds.Left`.
                int px = bounds.Left + (int)((button.Rect.Left + button.Rect.Width / 2f) * bounds.Width / imageW);
                int py = bounds.Top + (int)((button.Rect.Top + button.Rect.Height / 2f) * bounds.Height / imageH);
                if (!MenuPointToOverlay(sim, px, py, imageW, imageH, width, height, out int ox, out int oy)) return false;
                // The first button containing the mapped point must be this very button, so an
                // overlapping earlier button makes the click fail instead of hitting the wrong
                // action.
                if (!ReferenceEquals(buttons.FirstOrDefault(b => b.Rect.Contains(ox, oy)), button)) return false;
                UiRouter.InvokeButton(sim, settings, button);
                return true;
            }

            // A button of the open screen lies inside its picture and, where the picture is drawn,
            // inside the window.
            bool ButtonFitsScreen(UiButton button)
            {
                if (!PickActiveScreenButtons(sim, out _, out int imageW, out int imageH) || imageW <= 0 || imageH <= 0) return false;
                // The button must lie fully inside the picture; a negative edge or one past the
                // picture size fails.
                if (button.Rect.Left < 0 || button.Rect.Top < 0 || button.Rect.Right > imageW || button.Rect.Bottom > imageH) return false;
                var bounds = MenuScreenBounds(UiRouter.Active(sim), imageW, imageH, width, height);
                // The drawn bounds depend only on the screen and picture size, so this part is the
                // same for every button of a screen.
                return bounds.Left >= 0 && bounds.Top >= 0 && bounds.Right <= width && bounds.Bottom <= height;
            }
        }
    
        /// <summary>Width and height of the last frame a review rendered; the frames handed to ShowsImageRegion come from it.</summary>
        private static (int Width, int Height) _reviewFrameSize;

        /// <summary>A region of a screen picture (drawn centred, as screens are) is readable in the review frame.</summary>
        private static bool ShowsImageRegion(byte[] scene, byte[] image, int imageW, int imageH, Rectangle region)
        {
            // Uses the size recorded by the last `ReviewFrame`; before any frame this is (0, 0)
            // and the test returns false.
            var (width, height) = _reviewFrameSize;
            var centred = CenterRect(imageW, imageH, width, height);
            // The centred rectangle's Left, Top, Right and Bottom are passed in that order as X0,
            // Y0, X1 and Y1.
            return ShowsImageRegion(scene, image, imageW, imageH, (centred.Left, centred.Top, centred.Right, centred.Bottom), region);
        }

        /// <summary>
        /// A region of a HUD picture drawn at an NDC rectangle (x0, y0 bottom-left; x1, y1
        /// top-right) is readable in the review frame: its light glyph pixels (nearly opaque, every
        /// channel 125 or more and one 165 or more), sampled every second pixel, are found there,
        /// more than 15 of them and 75% within 55 per channel in a 5x5 neighbourhood.
        /// </summary>
        private static bool ShowsImageRegion(byte[] scene, byte[] image, int imageW, int imageH, (float X0, float Y0, float X1, float Y1) rect, Rectangle region)
        {
            var (width, height) = _reviewFrameSize;
            return ShowsImageRegion(scene, image, imageW, imageH, rect, region, width, height);
        }

        /// <summary>The same test against a frame of the given size.</summary>
        private static bool ShowsImageRegion(byte[] scene, byte[] image, int imageW, int imageH, (float X0, float Y0, float X1, float Y1) rect, Rectangle region, int width, int height)
        {
            // A frame size of zero or a scene buffer shorter than width × height × 4 bytes fails
            // at once.
            if (width <= 0 || height <= 0 || scene.Length < width * height * 4) return false;
            int expected = 0, matched = 0;
            // Sampling starts one pixel inside the region and steps by 2, clipped to the picture.
            // Region (192, 86, 315, 28) gives rows 87 to 113, 14 rows, and columns 193 to 505, 157
            // columns.
            for (int y = region.Top + 1; y < region.Bottom && y < imageH; y += 2)
                for (int x = region.Left + 1; x < region.Right && x < imageW; x += 2)
                {
                    if (x < 0 || y < 0) continue;
                    int p = (y * imageW + x) * 4;
                    // The lowest and highest of the red, green and blue values decide whether the
                    // pixel is a light glyph pixel.
                    int low = Math.Min(image[p], Math.Min(image[p + 1], image[p + 2])), high = Math.Max(image[p], Math.Max(image[p + 1], image[p + 2]));
                    if (image[p + 3] < 240 || low < 125 || high < 165) continue;
                    expected++;
                    // A picture column is scaled into the NDC rectangle, then into frame pixels.
                    // With X0 -1, X1 1, width 1920 and `imageW` 960, column 10 maps to (10.5) × 2
                    // × 1920 / 1920 = 21.
                    int sx = (int)((rect.X0 + 1f) * width / 2f + (x + 0.5f) * (rect.X1 - rect.X0) * width / (2f * imageW));
                    // Rows are counted from the top, so the mapping starts at Y1, the top edge in
                    // NDC, and grows downward.
                    int sy = (int)((1f - rect.Y1) * height / 2f + (y + 0.5f) * (rect.Y1 - rect.Y0) * height / (2f * imageH));
                    bool found = false;
                    // A 5 by 5 window around the mapped pixel absorbs scaling and rounding
                    // offsets; the search stops at the first match.
                    for (int dy = -2; dy <= 2 && !found; dy++)
                        for (int dx = -2; dx <= 2 && !found; dx++)
                        {
                            int fx = sx + dx, fy = sy + dy;
                            // Neighbours outside the frame are skipped, not counted as mismatches.
                            if (fx < 0 || fy < 0 || fx >= width || fy >= height) continue;
                            int q = (fy * width + fx) * 4;
                            found = Math.Abs(scene[q] - image[p]) <= 55 && Math.Abs(scene[q + 1] - image[p + 1]) <= 55 && Math.Abs(scene[q + 2] - image[p + 2]) <= 55;
                        }
                    if (found) matched++;
                }
            // More than 15 glyph pixels must be sampled, and at least three quarters found: 40
            // sampled pixels need 30 matches.
            return expected > 15 && matched >= expected * 0.75f;
        }
}
}
