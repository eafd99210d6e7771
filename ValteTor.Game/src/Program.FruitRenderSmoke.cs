/*
 * Runs a self-test of the fruit chain on a small flat test world, once at 1920x1080 and once at
 * 5120x2880. For each profile it plants four fruit hosts, a fruit bakery and a four-point rail
 * loop. It then drives fruit through the game's own calls: growing, ripening, falling, picking by
 * world clicks, eating, loading into the train, driving and unloading at the bakery, baking and
 * eating a cake, and finally the block book cards. Each stage records a labelled check, and many
 * stages save a PNG and compare pixel regions with an earlier frame. The local helpers share the
 * counters and the report through ref parameters. Steps must run in this order because each one
 * builds on the state left by the previous one.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game
{
    internal static partial class Program
    {
        /// <summary>
        /// Returns 0 only when every recorded check passed and no exception escaped, and 1
        /// otherwise. All PNGs go into one subfolder per profile under outputDirectory, and the
        /// text report goes into outputDirectory itself.
        /// </summary>
        private static int RunFruitRenderSmoke(string outputDirectory)
        {
            SetConsoleUtf8BestEffort();
            // Surrounding spaces and then double quotes are stripped first, so a quoted argument
            // such as ` "out" ` becomes `out` before it is made absolute.
            string folder = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
            Directory.CreateDirectory(folder);
            var report = new StringBuilder();
            // checks and failures are changed only by Check and by the exception handler, and the
            // exit status and summary line are derived from them.
            int checks = 0, failures = 0;
            try
            {
                // The device and renderer are shared by both profiles and are disposed when the
                // try block ends, after the last profile.
                using var device = new GraphicsDevice(new TextureAtlas(1, default), false);
                using var rgr = new WorldRenderer(device) { ShowFirstPersonHand = false, FarBoats = false };
                // Records a failure when the device reports IsWarp, but the run still continues
                // with it.
                Check("hardware-d3d11", !device.IsWarp, ref checks, ref failures, report);

                // Each tuple holds a folder name, a frame width, a frame height, and a fourth
                // value that is only handed to SetUiViewportContext.
                foreach (var profile in new[] { ("fullhd", 1920, 1080, 96), ("5k", 5120, 2880, 192) })
                {
                    string root = Path.Combine(folder, profile.Item1);
                    Directory.CreateDirectory(root);
                    // Each profile gets a fresh simulation, so the second profile does not inherit
                    // picked fruit, cargo or cake from the first.
                    var sim = new Simulation(20261024, 96, 1, null, default, 9, default);
                    AuditAllesDicht(sim);
                    // The open screens, moving entities, vehicles, remote players and weather
                    // changes are all cleared or pinned here. The weather is locked, so frames
                    // captured later differ mainly by the fruit scene.
                    sim.CircuitSettingsOpen = false;
                    sim.WelcomeOpen = false;
                    sim.DistantTerrain = false; sim.DiscoveryHelperEnabled = false;
                    sim.Entities.Clear(); sim.Particles.Clear(); sim.SkyRings.Clear(); sim.ChallengeRings.Clear();
                    sim.DockedBoats.Clear(); sim.RemotePlayers.Clear(); sim.AirplaneAlive = sim.AirplaneTier2Alive = sim.HelicopterAlive = sim.RocketAlive = false;
                    sim.BalloonAlive = sim.BoatAlive = false;
                    sim.Weather.ForceState(Weather.Kind.Clear); sim.Weather.Locked = true;
                    sim.Time.Day = 0.77f;
                    // Fruit logistics are reset before any site is registered and the bag is
                    // emptied, so the first check starts from zero collected items.
                    sim.ResetFruitLogisticsForLoad(); sim.Inventory.Clear();
                    // Fills the box from x 196 to 230 and z 194 to 228 with stone below y 40,
                    // grass at y 40 and air above. Every spot at y 41 therefore has solid ground
                    // under it, which the later spawns and StandingSpotClear rely on.
                    sim.World.EnsureArea(196, 194, 230, 228);
                    for (int z = 194; z <= 228; z++)
                        for (int x = 196; x <= 230; x++)
                        for (int y = 0; y < sim.World.Height; y++)
                            sim.World.Set(x, y, z, y < 40 ? BlockType.Stone : y == 40 ? BlockType.Grass : BlockType.Air);

                    // Each entry is an x/z offset from (208, 41, 208) and a block. The hosts land
                    // at 208/213 by 208/213, and the bakery lands at (220, 41, 216), the position
                    // the storage key is later checked against.
                    var anchors = new[]
                    {
                        (0,0,BlockType.Appelboom), (5,0,BlockType.Sinaasappelboom), (0,5,BlockType.Aardbeiplant), (5,5,BlockType.Meloenplant),
                        (12,8,BlockType.FruitBakkerij),
                    };
                    // Each anchor block is placed first and then registered as a fruit site at the
                    // same position.
                    foreach (var a in anchors) { sim.World.Set(208+a.Item1, 41, 208+a.Item2, a.Item3); sim.RegisterFruitSite(208+a.Item1, 41, 208+a.Item2); }
                    sim.TrainTrack.Clear();
                    // A rectangle of rails at y 41 with corners x 211/220 and z 205/212, starting
                    // at its south-west corner.
                    sim.TrainTrack.AddRange(new[] { new Vector3(211, 41, 205), new Vector3(220, 41, 205), new Vector3(220, 41, 212), new Vector3(211, 41, 212) });
                    sim.TrainCartAlive = true; sim.TrainCartSpeed = sim.TrainCartProgress = sim.TrainCartYaw = 0;
                    // The cart starts on the first rail point, raised 0.4 above it, with zero
                    // speed and progress.
                    sim.TrainCartPos = sim.TrainTrack[0] + new Vector3(0, 0.4f, 0);
                    // Start far from both the trees and the chest, so every later click is a deliberate
                    // proof of one particular interaction rather than a wall, station, or crop-ray artifact.
                    sim.Player.Spawn(new Vector3(198, 41, 198)); sim.Player.Flying = false;

                    // The UI viewport equals the full offscreen frame at UI scale 1, so hint
                    // rectangles and menu bounds map directly onto captured pixels.
                    WorldRenderer.SetUiViewportContext(profile.Item2, profile.Item3, profile.Item2, profile.Item3, profile.Item4);
                    WorldRenderer.UiScale = 1.0f;
                    using var surface = new OffscreenSurface(device, profile.Item2, profile.Item3);
                    var camera = Camera.Default; camera.Far = 45f;
                    // Expects 12 fruit (4 + 4 + 2 + 2 from the hosts), none of them ripe, falling
                    // or grounded yet.
                    Check($"{profile.Item1}/all-four-crops-have-real-growing-fruit", sim.FruitViews.Count == 12 && sim.FruitViews.All(f=>!f.Ripe && !f.Falling && !f.Grounded), ref checks, ref failures, report);
                    // With a dt of 0 the fruit clock does not move. The view goes from the
                    // player's eyes toward the orchard centre.
                    Draw(0f, ref camera, sim, surface);
                    byte[] grow = Capture(root, "01-fruit-groeit", true, rgr, profile, sim, surface, camera);

                    // A single 35-second step of the fruit clock must ripen all 12 hanging fruit
                    // without dropping any.
                    sim.UpdateFruitLogistics(35f);
                    Check($"{profile.Item1}/host-clock-really-ripens-hanging-fruit", sim.FruitViews.Count == 12 && sim.FruitViews.All(f=>f.Ripe && !f.Falling && !f.Grounded), ref checks, ref failures, report);
                    var apple = sim.FruitViews.First(f => f.ItemId == (int)Item.Appel);
                    // The player stands 2.35 below and 1.2 toward -Z from the apple, and the next
                    // Draw turns the view onto the apple.
                    sim.Player.Spawn(apple.Position + new Vector3(0, -(2.35f), -1.2f));
                    Draw(0f, ref camera, sim, surface, apple.Position);
                    string hint = FruitContextHintLabel(sim, 1);
                    // The hint must contain "rijp" in any case. A null hint makes the comparison
                    // false and the check fails.
                    Check($"{profile.Item1}/ripe-fruit-has-real-picking-instructions", hint?.Contains("rijp", StringComparison.OrdinalIgnoreCase) == true, ref checks, ref failures, report);
                    byte[] ripe = Capture(root, "02-fruit-rijp-plukhint", true, rgr, profile, sim, surface, camera);
                    // The box is projected with the camera left by the last Draw. No Draw runs
                    // again before the fall capture, so the same region is valid for both
                    // comparisons that use it.
                    var lowerRegion = FruitCenterScreenRegion(new Vector3(207.2f, 42.8f, 207.2f), new Vector3(209.6f, 44.1f, 209.4f), camera, profile);
                    // More than 25 pixels in the orchard region must differ between the growing
                    // frame and the ripe frame.
                    Check($"{profile.Item1}/actual-fruit-pixels-grow-and-ripen", DifferentPixels(grow, ripe, lowerRegion, profile) > 25, ref checks, ref failures, report);

                    // Snapshots the saved fruit-logistics lines before the pick, so the same state
                    // can be read back afterwards.
                    var beforeAir = sim.SaveFruitLogisticsLines().ToArray();
                    var airPosition = sim.Player.Position; string craftBeforeAir = sim.LastCraft;
                    // Passes only when the click is handled, that exact apple id has left the
                    // fruit views, and the bag holds exactly one apple.
                    Check($"{profile.Item1}/actual-main-world-rightclick-picks-a-ripe-apple-with-no-voxel-hit", ClickFruit(sim, surface, camera, apple.Position, "hanging-apple-main-world-click", profile) && !sim.FruitViews.Any(f => f.Id == apple.Id) && sim.Inventory.TryGetValue((int)Item.Appel, out int mainPicked) && mainPicked == 1, ref checks, ref failures, report);

                    // Every other scene starts from a fresh growth preview instead of being
                    // made false by the one real apple picked here.
                    sim.ResetFruitLogisticsForLoad(); sim.Inventory.Clear();
                    // Each saved line is read back and recorded as its own check under its key.
                    // FinishFruitLogisticsLoad runs only after every line is read.
                    foreach (var kv in beforeAir) Check($"{profile.Item1}/restore-growth-preview-after-air-click/{kv.Key}", sim.ReadFruitLogisticsLine(kv.Key, kv.Value), ref checks, ref failures, report);
                    // The player position and LastCraft text are restored, so the toast and aim
                    // match the state before the pick.
                    sim.FinishFruitLogisticsLoad(); sim.Player.Spawn(airPosition); sim.LastCraft = craftBeforeAir;
                    // After the restore there must be 12 fruit again, a collected count of zero
                    // and an empty bag, so the picked apple is neither lost nor doubled.
                    Check($"{profile.Item1}/growth-preview-restored-without-losing-or-duplicating-an-apple", sim.FruitViews.Count==12 && sim.FruitCollected==0 && sim.Inventory.Count==0, ref checks, ref failures, report);
                    sim.Player.Spawn(new Vector3(198f, 41f, 198f));

                    // 59 steps of 0.1 s plus one of 0.2 s advance the clock by 6.1 s, after which
                    // at least one apple must be falling.
                    for (int ripen = 0; ripen < 59; ripen++) sim.UpdateFruitLogistics(0.1f);
                    sim.UpdateFruitLogistics(0.2f);
                    Check($"{profile.Item1}/ripe-apples-really-fall-under-gravity", sim.FruitViews.Any(f => f.Falling && f.ItemId == (int)Item.Appel), ref checks, ref failures, report);
                    byte[] fall = Capture(root, "03-appels-vallen", true, rgr, profile, sim, surface, camera);
                    // The same orchard region must now differ by more than 25 pixels from the ripe
                    // frame.
                    Check($"{profile.Item1}/falling-fruit-really-moves-on-screen", DifferentPixels(ripe, fall, lowerRegion, profile) > 25, ref checks, ref failures, report);
                    // 25 more steps of 0.1 s (2.5 s). Each grounded fruit must then rest at y 41
                    // plus FullScale of its item, within 0.01, which is on top of the grass block.
                    for (int wait = 0; wait < 25; wait++) sim.UpdateFruitLogistics(0.1f);
                    Check($"{profile.Item1}/all-fruit-lands-on-grass-at-its-real-height", sim.FruitViews.Count(f=>f.Grounded)==12 && sim.FruitViews.Where(f=>f.Grounded).All(f=>MathF.Abs(f.Position.Y-41f-FruitLogistics.FullScale(f.ItemId))<0.01f), ref checks, ref failures, report);
                    Capture(root, "04-fruit-op-grond", true, rgr, profile, sim, surface, camera);

                    // No test-only collection API; the exact in-world click route is exercised per fruit.
                    int actualClicks = 0;
                    // At most 24 rounds, twice the 12 fruit, and the loop also stops at the first
                    // fruit that no standing spot could pick.
                    while (sim.FruitViews.Any(f=>f.Grounded) && actualClicks < 24)
                    {
                        var fruit = sim.FruitViews.First(f=>f.Grounded);
                        bool clicked = false;
                        int collectedBefore = sim.FruitCollected;
                        int groundedBefore = sim.FruitViews.Count(f => f.Grounded);
                        // Four spots one block away along the axes, then four diagonal spots 0.8
                        // along each axis (about 1.13 away), tried in order.
                        Vector2[] standingOffsets = new[] { new Vector2(0,-1), new Vector2(-1,0), new Vector2(1,0), new Vector2(0,1), new Vector2(-0.8f,-0.8f), new Vector2(0.8f,-0.8f), new Vector2(-0.8f,0.8f), new Vector2(0.8f,0.8f) };
                        foreach (var offset in standingOffsets) {
                            // The feet are always at y 41, the top of the grass layer, whatever
                            // height the fruit rests at.
                            var standPos = new Vector3(fruit.Position.X + offset.X, 41f, fruit.Position.Z + offset.Y);
                            if (!StandingSpotClear(sim, standPos)) continue;
                            // The chest is closed because ClickFruit only acts when no screen is
                            // active, and an earlier click could have left one open.
                            sim.Player.Spawn(standPos); sim.ChestOpen=false;
                            ClickFruit(sim, surface, camera, fruit.Position, "grounded-fruit-" + fruit.Id.ToString(), profile);
                            // Success requires exactly one more fruit collected and exactly one
                            // fewer grounded. A click that picks nothing, or more than one, moves
                            // on to the next spot.
                            if (sim.FruitCollected==collectedBefore+1 && sim.FruitViews.Count(f=>f.Grounded)==groundedBefore-1) { clicked = true; break; }
                        }
                        Check($"{profile.Item1}/actual-world-click-picks-one-fruit-from-a-clear-standing-point/{CraftingDb.ItemNames[fruit.ItemId]}-{fruit.Id}", clicked, ref checks, ref failures, report);
                        if (!clicked) break; actualClicks++;
                    }
                    // The two trees hang four fruit each and the two plants two, so the bag holds 4
                    // apples, 4 oranges, 2 melons and 2 strawberries.
                    Check($"{profile.Item1}/picked-fruit-really-in-bag", sim.FruitCollected == 12 && Enumerable.Range((int)Item.Appel, 4).All(t => sim.Inventory.TryGetValue(t, out int c) && c == (t is (int)Item.Appel or (int)Item.Sinaasappel ? 4 : 2)), ref checks, ref failures, report);
                    Check($"{profile.Item1}/picked-fruit-removed-from-world", !sim.FruitViews.Any(f => f.Grounded), ref checks, ref failures, report);

                    // Stands 1.2 west of the cart. The observer eye sits at the cart plus (3, 2.7,
                    // -4.4), looking at a point just ahead of the cart.
                    sim.Player.Spawn(sim.TrainCartPos + new Vector3(-1.2f, 0, 0));
                    Draw(0f, ref camera, sim, surface, sim.TrainCartPos + new Vector3(0f, 0.25f, -0.65f), sim.TrainCartPos + new Vector3(3f, 2.7f, -4.4f));
                    byte[] emptyChest = Capture(root, "05-treinkist-leeg", true, rgr, profile, sim, surface, camera);
                    Check($"{profile.Item1}/actual-main-world-rightclick-opens-empty-train-chest-with-no-voxel-hit",
                        ClickFruit(sim, surface, camera, sim.TrainCartPos + new Vector3(0,.5f,0), "empty-train-main-world-click", profile) && sim.ChestOpen && sim.ChestPosKey == -24L, ref checks, ref failures, report);
                    CaptureMenu(root, "06-fruit-laden-menu", rgr, profile, sim, surface, camera);
                    // The eat button must raise FruitEaten to 1 and lower the apples from 4 to 3.
                    Check($"{profile.Item1}/actual-eat-button-consumes-one-real-picked-apple", Click(sim, "Eet 1", profile) && sim.FruitEaten == 1 && sim.Inventory[(int)Item.Appel] == 3, ref checks, ref failures, report);
                    Click(sim, "Fruit uit mijn tas opslaan", profile);
                    // The cargo across the four fruit ids must total 11, the 12 picked fruit minus
                    // the one eaten.
                    Check($"{profile.Item1}/actual-storage-button-loads-picked-fruit-into-train", Enumerable.Range((int)Item.Appel, 4).Sum(t=>sim.TrainFruitCargo.GetValueOrDefault(t))==11, ref checks, ref failures, report);
                    // The chest is closed before capturing, so the menu does not cover the wagon.
                    sim.ChestOpen = false;
                    byte[] loaded = Capture(root, "07-treinkist-met-fruit", true, rgr, profile, sim, surface, camera);
                    // The renderer's counters come from the last render pass. They must report 11
                    // cargo fruit and more than 500 cargo vertices.
                    Check($"{profile.Item1}/actual-cargo-fruit-rendered-in-moving-wagon", rgr.LastTrainCargoFruitCount==11 && rgr.LastTrainCargoGeometryVertices>500, ref checks, ref failures, report);
                    // The box sits relative to the cart and is projected with the camera from the
                    // cart Draw, the view used by both the empty frame and the loaded frame.
                    var cargoRegion = FruitCenterScreenRegion(sim.TrainCartPos + new Vector3(-0.8f,-0.2f,-2.2f), sim.TrainCartPos + new Vector3(0.8f,1f,-0.8f), camera, profile);
                    Check($"{profile.Item1}/chest-fruit-really-appears-on-screen", DifferentPixels(emptyChest, loaded, cargoRegion, profile) > 40, ref checks, ref failures, report);
                    // Now drive the train for real: no scripting of position. The actual rail physics and
                    // loaded cart must carry both the crate body and the fruit mesh to a new rail point.
                    Vector3 before=sim.TrainCartPos, beforeFruit=rgr.LastTrainCargoCenter;
                    sim.InTrain=true; sim.Camera=camera; sim.Camera.Far=45; int drive=0;
                    // Holds forward input for at most 700 frames at 1/60 s (about 11.7 s). It
                    // stops once the cart is within 6.3 of (220.5, 41.5, 216.5), next to the
                    // bakery.
                    while (drive<700 && Vector3.DistanceSquared(sim.TrainCartPos,new Vector3(220.5f,41.5f,216.5f))>6.3f*6.3f) { sim.Update(new FrameInput{HotbarSet=-1,MoveF=1}, 1/60f); drive++; }
                    // drive below 700 means the cart arrived before the cap. It must also have
                    // moved more than √5 ≈ 2.24 from where it started.
                    Check($"{profile.Item1}/real-train-physics-transports-fruit-along-real-rails", drive>0 && drive<700 && Vector3.DistanceSquared(before,sim.TrainCartPos)>5, ref checks, ref failures, report);
                    Draw(0f, ref camera, sim, surface, sim.TrainCartPos + new Vector3(0f, 0.25f, -0.65f), sim.TrainCartPos + new Vector3(3f, 2.7f, -4.4f));
                    Capture(root, "08-fruittrein-onderweg", true, rgr, profile, sim, surface, camera);
                    // The cargo centre must have moved more than √5, and its distance to the cart
                    // must be unchanged within 0.01. This shows the fruit rides at a fixed offset
                    // and none were left behind.
                    Check($"{profile.Item1}/cargo-chest-follows-moving-train-without-left-behind-fruit", Vector3.DistanceSquared(beforeFruit,rgr.LastTrainCargoCenter)>5 && Math.Abs(Vector3.Distance(rgr.LastTrainCargoCenter,sim.TrainCartPos)-Vector3.Distance(beforeFruit,before))<.01f&&rgr.LastTrainCargoFruitCount==11, ref checks, ref failures, report);

                    // A ground fruit factory is where a registered picked harvest can be stored and turned
                    // into a fruit cake. Drive the already-picked train somewhere real, then use the normal
                    // right-click/menu route at a factory crate; no test helper is allowed to empty either
                    // the train cargo or the bakery crate.
                    for (int brake = 0; brake < 360 && MathF.Abs(sim.TrainCartSpeed) > .05f; brake++) sim.Update(new FrameInput { HotbarSet = -1 }, 1/60f);
                    sim.InTrain = false;
                    sim.Player.Spawn(new Vector3(222f, 41f, 216.5f));
                    // A plain view from the player's eyes replaces the train camera before aiming
                    // at the bakery.
                    ResetWorldView(sim, ref camera);
                    Draw(0f, ref camera, sim, surface, new Vector3(220.5f,41.5f,216.5f));
                    hint = FruitContextHintLabel(sim, 1);
                    // Both phrases are matched exactly with ordinal comparison, so a change of
                    // case or wording fails the check.
                    Check($"{profile.Item1}/factory-hint-names-direct-click-and-free-cursor", hint?.Contains("Rechtsklik: gebruiken", StringComparison.Ordinal) == true && hint.Contains("Tab: muis vrij", StringComparison.Ordinal), ref checks, ref failures, report);
                    // Applies the Tab key through the game's pointer policy. Its third argument
                    // says whether a screen is active.
                    sim.PointerMode = GameFramePolicy.PointerModeAfterTab(sim.PointerMode, true, UiRouter.Active(sim) != ScreenId.None);
                    Check($"{profile.Item1}/ordinary-Tab-releases-cursor-without-opening-menu-or-needing-vehicle", sim.PointerMode && !sim.PauseOpen && UiRouter.Active(sim) == ScreenId.None, ref checks, ref failures, report);
                    byte[] pointerFree = Capture(root, "09a-fabriek-Tab-vrije-muis", true, rgr, profile, sim, surface, camera);
                    // Rebuilds the hint image with the hint in the fruit-prompt position, as
                    // Capture does, so it matches the image the renderer just drew.
                    var fabrikBericht = BuildInteractHintImage(string.Empty, 900, 80, out int bericht_w, out int bericht_h, false, false, null, null, null, null, hint, null);
                    var berichtRect = rgr.LastInteractHintRectNdc;
                    // Two areas of the 900x80 hint image must be found in the captured frame at
                    // the place the renderer put the hint.
                    Check($"{profile.Item1}/actual-GPU-rightclick-and-Tab-instructions-and-action-readable", FruitFactoryMessageIsActuallyReadable(pointerFree,fabrikBericht,bericht_w,bericht_h,berichtRect,new Rectangle(22,40,620,34),profile) && FruitFactoryMessageIsActuallyReadable(pointerFree,fabrikBericht,bericht_w,bericht_h,berichtRect,new Rectangle(665,10,222,60),profile), ref checks, ref failures, report);
                    // Maps NDC to pixels: x is taken 86% across the hint and y at its vertical
                    // middle. For example, with X0 = -0.5 and X1 = 0.5, x is 0.36 in NDC, which at
                    // width 1920 becomes (1.36) × 960 ≈ 1305.
                    int hotX=(int)((berichtRect.Item1+(berichtRect.Item3-berichtRect.Item1)*.86f+1)*profile.Item2*.5f),
                        hotY=(int)((1-(berichtRect.Item2+berichtRect.Item4)*.5f)*profile.Item3*.5f);
                    // The prompt click must open storage without opening pause and must leave
                    // pointer mode off.
                    Check($"{profile.Item1}/ordinary-HUD-hitbox-click-opens-storage-and-mouse-stays-free-for-panel", TryHandleWorldContextPromptClick(sim,hotX,hotY,profile.Item2,profile.Item3,profile.Item2,profile.Item3,berichtRect,false) && sim.ChestOpen && !sim.PauseOpen && !sim.PointerMode, ref checks, ref failures, report);
                    // The opened storage must belong to the bakery block placed at (220, 41, 216).
                    Check($"{profile.Item1}/actual-factory-storage-opens-from-rightclick-context", sim.ChestPosKey == Simulation.PackPos(220,41,216), ref checks, ref failures, report);
                    CaptureMenu(root, "09-fruitfabriek-afleveren-menu", rgr, profile, sim, surface, camera);
                    Check($"{profile.Item1}/actual-menu-delivery-action-invoked", ClickContaining(sim, "lossen", profile), ref checks, ref failures, report);
                    // The train cargo must drop to 0 and the single bakery must now store all 11
                    // fruit.
                    Check($"{profile.Item1}/delivery-transfers-once-and-empties-cargo", Enumerable.Range((int)Item.Appel,4).Sum(t=>sim.TrainFruitCargo.GetValueOrDefault(t))==0 && sim.FruitBakeryViews.Single().StoredFruit==11, ref checks, ref failures, report);
                    // Reopens the bakery directly, because the delivery click may have closed its
                    // screen.
                    Check($"{profile.Item1}/filled-factory-storage-reopens", sim.TryOpenFruitBakery(220,41,216,1), ref checks, ref failures, report);
                    CaptureMenu(root, "10-fruitfabriek-gevuld-menu", rgr, profile, sim, surface, camera);
                    Check($"{profile.Item1}/actual-menu-action-starts-fruit-cake-baking", ClickContaining(sim, "bakken", profile) && sim.FruitBakeryViews.Single().Running, ref checks, ref failures, report);
                    // Four seconds of the fruit clock must leave baking half done, at a progress
                    // of 0.5 within 0.01.
                    sim.UpdateFruitLogistics(4f); sim.ChestOpen=false;
                    Check($"{profile.Item1}/real-factory-clock-and-progress", sim.FruitBakeryViews.Single().Running && MathF.Abs(sim.FruitBakeryViews.Single().Progress-.5f)<.01f, ref checks, ref failures, report);
                    byte[] baking = Capture(root, "11-fabriek-bakt-taart", true, rgr, profile, sim, surface, camera);
                    sim.UpdateFruitLogistics(4f);
                    // Another 4 s must place a cake at (220, 42, 217), above and one step south of
                    // the bakery, and take 3 of the 11 fruit (11 → 8).
                    Check($"{profile.Item1}/three-picked-fruits-become-one-real-world-cake", sim.World.Get(220,42,217)==BlockType.FruitCake && sim.FruitCakesBaked==1 && sim.FruitBakeryViews.Single().StoredFruit==8, ref checks, ref failures, report);
                    byte[] cake = Capture(root, "12-taart-klaar", true, rgr, profile, sim, surface, camera);
                    // Compares the cake block area between the baking frame and the finished
                    // frame, seen through the camera from the bakery Draw.
                    Check($"{profile.Item1}/fresh-cake-really-appears-on-factory-counter", DifferentPixels(baking,cake,FruitCenterScreenRegion(new Vector3(220,41.9f,217),new Vector3(221,43,218),camera,profile), profile)>40, ref checks, ref failures, report);
                    sim.Player.Spawn(new Vector3(220.5f,41,219));
                    Check($"{profile.Item1}/fresh-fruit-cake-can-really-be-eaten", sim.TryEatCake(220,42,217,1), ref checks, ref failures, report);
                    // After one bite the cake block must report 5 portions left.
                    Check($"{profile.Item1}/factory-cake-has-five-real-slices-after-one-bite", CakeEating.Portions(sim.World.Get(220,42,217))==5, ref checks, ref failures, report);
                    Capture(root, "13-fruittaart-een-hapje", true, rgr, profile, sim, surface, camera);

                    // The Grondstoffenboek must show the real material categories and the four near fruit
                    // (with their growing hosts in the tree/plant group).  Open its actual card and prove
                    // it remains a real selected world item, not just a decorative page.
                    AuditAllesDicht(sim);
                    // Opens the book with filter 5 on its first page. CaptureBook builds that
                    // page, which fills _infoButtons for the lookups below.
                    sim.BlockBookOpen=true;sim.SetBlockBookFilter(5);
                    sim.BlockBookPage=0;CaptureBook(root,"14-grondstoffenboek-eerste-blad",rgr,profile,sim,surface,camera);
                    var next = _infoButtons.FirstOrDefault(b => b.PageDelta == 1);
                    Check($"{profile.Item1}/material-book-next-page-action-present", next != null, ref checks, ref failures, report);
                    // The pager button is invoked directly, not through a screen click.
                    next?.OnClick(sim, new Settings());
                    Check($"{profile.Item1}/actual-pager-reaches-four-new-fruits", sim.BlockBookPage==1, ref checks, ref failures, report);
                    CaptureBook(root,"15-grondstoffenboek-fruit",rgr,profile,sim,surface,camera);
                    foreach (int item in Enumerable.Range((int)Item.Appel,4))
                    {
                        // A card click closes the book, so each round reopens it on page 1 with
                        // filter 5. The page is rebuilt so that _infoButtons lists that page's
                        // cards.
                        sim.BlockBookOpen=true;sim.BlockBookFilter=5;sim.BlockBookPage=1;
                        BuildBlockBookImage(sim,1100,BlockBookHeight(),out _,out int pages);
                        var card = _infoButtons.FirstOrDefault(b=>b.Label==CraftingDb.ItemNames[item]);
                        Check($"{profile.Item1}/fruit-card-present/{CraftingDb.ItemNames[item]}", card!=null, ref checks, ref failures, report);
                        card?.OnClick(sim,new Settings());
                        // Maps apple and orange to their trees and strawberry to its plant; any
                        // other item id maps to the melon plant.
                        BlockType expected = item == (int)Item.Appel ? BlockType.Appelboom : item == (int)Item.Sinaasappel ? BlockType.Sinaasappelboom : item == (int)Item.Aardbei ? BlockType.Aardbeiplant : BlockType.Meloenplant;
                        Check($"{profile.Item1}/actual-fruit-card-selects-its-growing-tree-or-plant/{CraftingDb.ItemNames[item]}", !sim.BlockBookOpen && sim.Selected.IsBlock && sim.Selected.Block == expected, ref checks, ref failures, report);
                    }

                    // Every remaining fruit item has a real, working card too: you can place/select each
                    // growing host or the berry bush, and ordinary buildable product cards do the same.
                    var catalog = BuildBookCatalog(2, default(WorldEdition));
                    foreach (BlockType anchor in new[] {BlockType.Appelboom,BlockType.Sinaasappelboom,BlockType.Aardbeiplant,BlockType.Meloenplant,BlockType.FruitBakkerij})
                    {
                        sim.BlockBookOpen=true;sim.BlockBookFilter=2;
                        // The catalog holds indices into PlaceableRegistry.All, and FindIndex
                        // returns -1 when no entry is this block.
                        int iPlaceable=catalog.FindIndex(i=>PlaceableRegistry.All[i].IsBlock&&PlaceableRegistry.All[i].Block==anchor);
                        Check($"{profile.Item1}/interactive-catalog-includes-fruit-chain/{anchor}", iPlaceable>=0, ref checks, ref failures, report);
                        // Twelve cards per page, so index 30 falls on page 2. A missing anchor
                        // (-1) is clamped to page 0, so the capture still runs after the failed
                        // check.
                        sim.BlockBookPage=Math.Max(0,iPlaceable)/12;
                        CaptureBook(root,"16-interactief-"+anchor.ToString(),rgr,profile,sim,surface,camera);
                        // The card is looked up by the same display name the book builds for its
                        // label.
                        string name=BuildBookDisplayName(PlaceableRegistry.All[catalog[Math.Max(0,iPlaceable)]],default(WorldEdition));
                        var card=_infoButtons.FirstOrDefault(b=>b.Label==name);
                        Check($"{profile.Item1}/interactive-card-has-real-action/{anchor}",card!=null, ref checks, ref failures, report);
                        card?.OnClick(sim,new Settings());
                        Check($"{profile.Item1}/interactive-card-actually-selects-buildable-anchor/{anchor}",!sim.BlockBookOpen&&sim.Selected.IsBlock&&sim.Selected.Block==anchor, ref checks, ref failures, report);
                    }
                    // Two further reviews reuse the device, renderer and surface, and feed each of
                    // their results into the shared counters through Check.
                    ReviewFruitFactoryHall(device, rgr, surface, profile.Item2, profile.Item3, root, profile.Item1, (ok, label) => Check(label, ok, ref checks, ref failures, report));
                    ReviewFruitBakeryWorkflow(device, rgr, surface, profile.Item2, profile.Item3, root, profile.Item1, (ok, label) => Check(label, ok, ref checks, ref failures, report));
                }
            }
            catch (Exception ex)
            {
                // Any exception counts as one extra failure and skips every remaining step,
                // including the other profile.
                failures++;
                report.AppendLine("exception=" + ex);
                Console.Error.WriteLine(ex);
            }
            string result = $"fruitRenderSmoke: checks={checks} failures={failures} status={(failures == 0 ? "OK" : "FAIL")}";
            // The summary goes to the console and to the report, and the report is written as
            // UTF-8 without a byte-order mark.
            report.AppendLine(result); Console.WriteLine(result); File.WriteAllText(Path.Combine(folder, "fruit-render-smoke.txt"), report.ToString(), new UTF8Encoding(false));
            return failures == 0 ? 0 : 1;

            // ---- Helpers of the fruit self-test ----

            static void Check(string label, bool ok, ref int checks, ref int failures, StringBuilder report)
            {
                // Each call adds one check and writes one "label: OK" or "label: FAIL" line, in
                // the order of the calls.
                checks++;
                if (!ok) failures++;
                report.AppendLine(label + ": " + (ok ? "OK" : "FAIL"));
            }
            // Looks from eye (or, without one, from the player's own eyes) at target (or, without
            // one, at the middle of the test orchard) and makes that view the game's camera, so the
            // player's aim and target follow it; dt first runs the fruit clock.
            static void Draw(float dt, ref Camera camera, Simulation sim, OffscreenSurface surface, Vector3? target = null, Vector3? eye = null)
            {
                // Every call in this run passes a dt of 0, so the fruit clock is never advanced
                // here.
                if (dt > 0f) sim.UpdateFruitLogistics(dt);
                var from = eye ?? sim.Player.Eye;
                var at = target ?? new Vector3(210.5f, 42.5f, 210.5f);
                var look = at - from;
                camera.Eye = from;
                // Yaw comes from Atan2(x, z), so looking along +Z gives a yaw of 0.
                camera.Yaw = MathF.Atan2(look.X, look.Z);
                // The horizontal length is floored at 0.25, which keeps pitch finite and limits
                // steepness. For example, looking straight up with a height of 1 gives Atan2(1,
                // 0.25) ≈ 76°.
                camera.Pitch = MathF.Atan2(look.Y, MathF.Max(0.25f, new Vector2(look.X, look.Z).Length()));
                sim.Camera = camera;
                // The aim of a player standing at the eye reaches at least the looked-at point.
                sim.Target = eye is null
                    ? VoxelRay.Cast(sim.World, camera.Eye, camera.Forward, MathF.Max(sim.Reach, look.Length() + 1f))
                    : VoxelRay.Cast(sim.World, sim.Player.Eye, Vector3.Normalize(at - sim.Player.Eye), MathF.Max(sim.Reach, Vector3.Distance(sim.Player.Eye, at) + 1f));
            }

            // A plain camera (far plane 45) at the player's eyes becomes the game's view again.
            static void ResetWorldView(Simulation sim, ref Camera camera)
            {
                // Camera.Default also resets yaw and pitch, so the view faces the default
                // direction from the player's eyes.
                camera = Camera.Default;
                camera.Far = 45f;
                camera.Eye = sim.Player.Eye;
                sim.Camera = camera;
                sim.Target = VoxelRay.Cast(sim.World, camera.Eye, camera.Forward, sim.Reach);
            }
            // Renders the scene as the observer camera sees it (twice, cloud time pinned) and saves
            // root/name.png. With the HUD, the selected item, the toast and the context hint are
            // built as the game shows them: a cake, fruit or device prompt takes the place of the
            // plain hint text. The game's own camera is restored afterwards.
            static byte[] Capture(string root, string name, bool hud, WorldRenderer renderer, (string, int, int, int) profile,
                Simulation sim, OffscreenSurface surface, Camera camera)
            {
                // Without the HUD, the renderer keeps whatever hint, toast and selected-item
                // images it already had.
                if (hud)
                {
                    var selected = BuildPlayerSelectedItemHudImage(sim, sim.Selected, sim.HotbarIndex, 1, out int sw, out int sh);
                    // A null image leaves the previous selected-item image in place.
                    if (selected != null) renderer.SetSelectedItemImage(1, selected, sw, sh);
                    string? cake = CakeContextHintLabel(sim, 1), fruit = FruitContextHintLabel(sim, 1), circuit = CircuitSettingsHintLabel(sim);
                    bool prompt = cake != null || fruit != null || circuit != null;
                    // When any cake, fruit or circuit prompt exists, the plain interact text is
                    // replaced by an empty string.
                    var hint = BuildInteractHintImage(prompt ? string.Empty : sim.InteractHint, 900, 80, out int hw, out int hh, false, false, null, null, circuit, cake, fruit, null);
                    renderer.SetInteractHintImage(hint, hw, hh);
                    // The toast is cleared when hidden, so a toast from an earlier capture does
                    // not linger in this frame.
                    if (sim.LastCraftVisible) renderer.SetMessageImage(BuildMessageToastImage(sim.LastCraft, out int mw, out int mh), mw, mh, UiRouter.MessageAboveModal(sim));
                    else renderer.ClearMessageImage();
                }
                // The game camera is swapped for the observer camera only while rendering, and the
                // finally block restores it even when rendering throws.
                var gameCamera = sim.Camera;
                sim.Camera = camera;
                try
                {
                    renderer.Prewarm(sim.World, camera.Eye, camera.Far);
                    // Both passes pin the cloud time to 40, and the captured pixels come from
                    // after the second pass.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        renderer.SetCloudTimeForHarness(40f);
                        renderer.RenderPass(surface, sim, hud, 0, 0, profile.Item2, profile.Item3, true, true);
                    }
                }
                finally { sim.Camera = gameCamera; }
                // The pixels hold four bytes per pixel in row order, which is the layout
                // DifferentPixels indexes.
                var pixels = surface.Capture();
                SaveRgbaAsPng(pixels, profile.Item2, profile.Item3, Path.Combine(root, name + ".png"));
                return pixels;
            }

            // Builds the open screen (storage menu or book), hands it to the renderer and captures the frame.
            static byte[] CaptureMenu(string root, string name, WorldRenderer renderer, (string, int, int, int) profile,
                Simulation sim, OffscreenSurface surface, Camera camera)
            {
                // EnforceExclusive runs before the screen is built, so only one screen is active
                // for the capture.
                UiRouter.EnforceExclusive(sim);
                var screen = BuildActiveScreenImage(sim, KitSettings, out int w, out int h);
                SetActiveScreenImage(renderer, UiRouter.Active(sim), screen, w, h);
                return Capture(root, name, true, renderer, profile, sim, surface, camera);
            }

            // The block book is a screen like any other: built, handed over and captured.
            static byte[] CaptureBook(string root, string name, WorldRenderer renderer, (string, int, int, int) profile,
                Simulation sim, OffscreenSurface surface, Camera camera) =>
                CaptureMenu(root, name, renderer, profile, sim, surface, camera);

            // Pixels inside the region whose summed RGB difference exceeds 40.
            static int DifferentPixels(byte[] first, byte[] second, Rectangle region, (string, int, int, int) profile)
            {
                // Clipping to the frame keeps indices inside the buffer. An empty region returns
                // 0, which fails every "more than" check.
                var area = Rectangle.Intersect(region, new Rectangle(0, 0, profile.Item2, profile.Item3));
                int changed = 0;
                for (int y = area.Top; y < area.Bottom; y++)
                    for (int x = area.Left; x < area.Right; x++)
                    {
                        // Each pixel is four bytes and alpha is ignored. For example, (10,10,10)
                        // against (30,30,30) sums to 60, which is more than 40 and counts.
                        int p = (y * profile.Item2 + x) * 4;
                        if (Math.Abs(first[p] - second[p]) + Math.Abs(first[p + 1] - second[p + 1]) + Math.Abs(first[p + 2] - second[p + 2]) > 40) changed++;
                    }
                return changed;
            }

            // The window rectangle that a world box covers in the camera's view, clipped to the frame.
            static Rectangle FruitCenterScreenRegion(Vector3 min, Vector3 max, Camera camera, (string, int, int, int) profile)
            {
                // System.Numerics uses row vectors, so View is multiplied before Proj. The aspect
                // ratio is the frame width over its height.
                var viewProjection = camera.View * camera.Proj((float)profile.Item2 / profile.Item3);
                float left = float.PositiveInfinity, top = float.PositiveInfinity, right = float.NegativeInfinity, bottom = float.NegativeInfinity;
                // Bits 0, 1 and 2 of the corner number choose min or max for x, y and z, covering
                // all 8 box corners.
                for (int corner = 0; corner < 8; corner++)
                {
                    var point = new Vector3((corner & 1) == 0 ? min.X : max.X, (corner & 2) == 0 ? min.Y : max.Y, (corner & 4) == 0 ? min.Z : max.Z);
                    var clip = Vector4.Transform(new Vector4(point, 1f), viewProjection);
                    // Corners at or behind the camera plane are skipped, so they cannot flip the
                    // rectangle.
                    if (clip.W <= 0.01f) continue;
                    float x = (1f + clip.X / clip.W) * profile.Item2 * 0.5f, y = (1f - clip.Y / clip.W) * profile.Item3 * 0.5f;
                    left = MathF.Min(left, x); right = MathF.Max(right, x);
                    top = MathF.Min(top, y); bottom = MathF.Max(bottom, y);
                }
                // When every corner was skipped the bounds stay infinite and the region is Empty.
                if (!float.IsFinite(left + right + top + bottom)) return Rectangle.Empty;
                return Rectangle.Intersect(Rectangle.FromLTRB((int)MathF.Floor(left), (int)MathF.Floor(top), (int)MathF.Ceiling(right), (int)MathF.Ceiling(bottom)),
                    new Rectangle(0, 0, profile.Item2, profile.Item3));
            }
            // The player turns from where they stand to look at the point and right-clicks as in the
            // game (cake, fruit, then block use). The observer camera is left as it was. Returns
            // whether the click did something; the attempt is logged under its name.
            static bool ClickFruit(Simulation sim, OffscreenSurface surface, Camera camera, Vector3 point, string name, (string, int, int, int) profile)
            {
                // A separate camera aims from the player's eyes at the point, so the observer
                // camera passed in stays unchanged.
                var look = Camera.Default;
                look.Far = camera.Far;
                look.Eye = sim.Player.Eye;
                var direction = point - look.Eye;
                look.Yaw = MathF.Atan2(direction.X, direction.Z);
                // The floor of 0.001 (against 0.25 in Draw) allows aiming almost straight down at
                // fruit lying close to the feet.
                look.Pitch = MathF.Atan2(direction.Y, MathF.Max(0.001f, new Vector2(direction.X, direction.Z).Length()));
                sim.Camera = look;
                sim.Target = VoxelRay.Cast(sim.World, look.Eye, look.Forward, sim.Reach);
                // The short-circuit means no use-click happens while a screen is active, and the
                // result is false.
                bool handled = UiRouter.Active(sim) == ScreenId.None && TryHandleWorldUseClick(sim);
                // Applied after the click, in case the click opened a screen that must become the
                // only active one.
                UiRouter.EnforceExclusive(sim);
                Console.WriteLine($"{profile.Item1}/click {name}: distance={direction.Length():F2} voxel-hit={sim.Target.Hit} handled={handled}");
                return handled;
            }
            // Clicks the button with exactly this label where the open screen shows it: its centre is
            // mapped to window pixels and back through the screen's hit test; only a hit on that
            // button is invoked.
            static bool Click(Simulation sim, string label, (string, int, int, int) profile) =>
                ClickScreenButton(sim, profile, button => button.Label == label);

            // The same physical click on the first button whose label contains the text.
            static bool ClickContaining(Simulation sim, string text, (string, int, int, int) profile) =>
                ClickScreenButton(sim, profile, button => button.Label != null && button.Label.Contains(text, StringComparison.OrdinalIgnoreCase));

            static bool ClickScreenButton(Simulation sim, (string, int, int, int) profile, Func<UiButton, bool> wanted)
            {
                var screen = UiRouter.Active(sim);
                // Builds the active screen first, so the picked button list reflects its current
                // state.
                BuildActiveScreenImage(sim, KitSettings, out _, out _);
                // Fails on a missing button list or a zero image size, which would otherwise break
                // the scaling below.
                if (!PickActiveScreenButtons(sim, out var buttons, out int imageW, out int imageH) || buttons == null || imageW <= 0 || imageH <= 0) return false;
                var target = buttons.FirstOrDefault(button => button.OnClick != null && wanted(button));
                if (target == null) return false;
                var bounds = MenuScreenBounds(screen, imageW, imageH, profile.Item2, profile.Item3);
                // Scales the button centre from image space into the screen bounds. For example,
                // with an 800-wide image drawn 1600 wide from x 160, a centre at 100 lands at 160
                // + 200 = 360.
                int px = bounds.Left + (int)((target.Rect.Left + target.Rect.Width / 2f) * bounds.Width / imageW);
                int py = bounds.Top + (int)((target.Rect.Top + target.Rect.Height / 2f) * bounds.Height / imageH);
                // Maps the window pixel back into image space the same way a real mouse click is
                // mapped.
                if (!MenuPointToOverlay(sim, px, py, imageW, imageH, profile.Item2, profile.Item3, out int ox, out int oy)) return false;
                var hit = buttons.FirstOrDefault(button => button.Rect.Contains(ox, oy));
                // The first button containing that point must be the very same object, so an
                // overlapping earlier button makes the click fail.
                if (!ReferenceEquals(hit, target)) return false;
                UiRouter.InvokeButton(sim, KitSettings, target);
                return true;
            }

            // The player's body fits standing at this spot: free at feet and head height, on solid ground.
            static bool StandingSpotClear(Simulation sim, Vector3 feet)
            {
                // Tests the four corners of the player's footprint, each HalfW from the feet
                // position on both axes.
                foreach (var (dx, dz) in new[] { (-Player.HalfW, -Player.HalfW), (Player.HalfW, -Player.HalfW), (-Player.HalfW, Player.HalfW), (Player.HalfW, Player.HalfW) })
                {
                    int x = (int)MathF.Floor(feet.X + dx), z = (int)MathF.Floor(feet.Z + dz), y = (int)MathF.Floor(feet.Y);
                    // Any corner with a solid block at foot height or one block above rules the
                    // spot out.
                    if (sim.World.IsSolid(x, y, z) || sim.World.IsSolid(x, y + 1, z)) return false;
                }
                // Only the block under the centre must be solid. For feet at y 41, blocks 41 and
                // 42 must be free and block 40, the grass, must be solid.
                return sim.World.IsSolid((int)MathF.Floor(feet.X), (int)MathF.Floor(feet.Y) - 1, (int)MathF.Floor(feet.Z));
            }
            // The hint text in the region reached the frame: its bright pixels (nearly opaque, every
            // channel 125 or more and one 165 or more), sampled every second pixel, are projected
            // through the hint's NDC rectangle; more than 15 of them, 75% found within 55 per channel.
            static bool FruitFactoryMessageIsActuallyReadable(byte[] frame, byte[] image, int imageW, int imageH,
                (float X0, float Y0, float X1, float Y1) rect, Rectangle region, (string, int, int, int) profile)
                => ShowsImageRegion(frame, image, imageW, imageH, rect, region, profile.Item2, profile.Item3);
        }
    
}
}
