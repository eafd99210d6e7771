/*
 * Scope objects that carry shared state and helper methods for scripted checks and screenshots of
 * vehicles, fruit sites, storage menus and trains. VehicleShotScope drives a Simulation frame by
 * frame and hands named shots to a callback. FactoryHallCheck and FruitScene render the simulation
 * into an offscreen surface, save PNGs and compare glyph pixels from source UI images with the
 * captured screen. Results go through Check methods into a CheckReport or a caller-supplied
 * delegate as labelled pass or fail entries. The remaining classes hold a model name or indices
 * and answer matching predicates over buildings, cars, seats and storage counts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using ValteTor.Common;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program {
    private sealed partial class VehicleShotScope
    {
        /// <summary>
        /// Shared by StepFrames and ShootCockpit, so it must be set before either is called.
        /// </summary>
        public Simulation sim;
        public World world;
        public BrickRealTownPlan.Building[] plan;
        /// <summary>
        /// Vehicle arrays keyed by building model name; a car's Vehicle field indexes into the
        /// array for its building's model.
        /// </summary>
        public IReadOnlyDictionary<string, World.RealTownVehicle[]> models;
        /// <summary>
        /// Receives a base shot name; ShootCockpit adds suffixes such as "-cockpit" and
        /// "-cockpit-down" to it.
        /// </summary>
        public Action<string> gameShot;

        /// <summary>Runs the given number of frames at 30 per second with the same input.</summary>
        internal void StepFrames(int frames, FrameInput input)
        {
            // Set on the parameter copy before the loop, so every frame in the batch uses
            // HotbarSet -1 whatever the caller passed. A frame count of zero or less runs no
            // update.
            input.HotbarSet = -1;
            // Each frame advances 1/30 s, so StepFrames(8, ...) simulates about 0.27 s.
            for (int i = 0; i < frames; i++)
                sim.Update(input, 1f / 30f);
        }

        /// <summary>
        /// Only the group's key is used, not its elements. Each vehicle of that model is paired
        /// with its array index, and flying ones yield "model:index", for example "bus:2". A key
        /// missing from models throws KeyNotFoundException.
        /// </summary>
        internal IEnumerable<string> FlyingVehicleKeys(IGrouping<string, (string Model, int Index)> g)
        {
            return from x in models[g.Key].Select((World.RealTownVehicle v, int i) => (Vehicle: v, Index: i))
                   where x.Vehicle.Flies
                   select g.Key + ":" + x.Index;
        }

        /// <summary>
        /// Looks up the car's model through its building in plan. True only for a Plane that is not
        /// parked. An unknown model, or a vehicle index at or past the array end, gives false.
        /// </summary>
        internal bool IsActiveGlider(World.RealTownCar c)
        {
            if (models.TryGetValue(plan[c.Building].Model, out var src))
            {
                if (c.Vehicle < src.Length)
                {
                    return src[c.Vehicle].Kind == World.RealTownVehicle.Plane && !src[c.Vehicle].Parked;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Takes four shots in a fixed order: cockpit forward, looking down, after steering, and
        /// looking sideways. Each camera change is followed by at least one frame, so the shot
        /// shows the new view.
        /// </summary>
        internal void ShootCockpit(string shot)
        {
            // Only the yaw is kept; it lines the camera up with the driven vehicle's heading.
            world.TryGetDrivenRealTownVehicle(1, out var _, out var yaw, out var _, out var _);
            sim.CockpitView = true;
            // The camera angles are set after this frame. Anything the update does to the camera
            // is then replaced by the vehicle-aligned yaw and pitch.
            StepFrames(1, default(FrameInput));
            sim.Camera.Yaw = yaw;
            // Pitch is in radians. -0.12 tilts slightly down; the later -0.75 gives the steep
            // "down" view.
            sim.Camera.Pitch = -0.12f;
            StepFrames(1, default(FrameInput));
            gameShot(shot + "-cockpit");
            sim.Camera.Pitch = -0.75f;
            StepFrames(1, default(FrameInput));
            gameShot(shot + "-cockpit-down");
            // Eight frames with full forward and sideways input, about 0.27 s of movement, before
            // the steer shot.
            StepFrames(8, new FrameInput
            {
                MoveF = 1f,
                MoveS = 1f
            });
            gameShot(shot + "-cockpit-steer");
            // 1.1 rad, roughly 63 degrees, to the side of the vehicle heading.
            sim.Camera.Yaw = yaw + 1.1f;
            sim.Camera.Pitch = -0.2f;
            StepFrames(1, default(FrameInput));
            gameShot(shot + "-cockpit-side");
            // Leaves the camera on the forward cockpit angles. No frame is stepped, so the next
            // caller's update starts from them.
            sim.Camera.Yaw = yaw;
            sim.Camera.Pitch = -0.12f;
        }
    }
    /// <summary>
    /// Identifies one vehicle by building index b and vehicle index v, with model as the building's
    /// model name. IsSelectedCar and MatchesSelectedCar apply the same test.
    /// </summary>
    private sealed class VehicleSelection
    {
        public string model;

        public int b;

        public int v;

        public VehicleShotScope scope;

        internal bool MatchesModel(BrickRealTownPlan.Building x)
        {
            return x.Model == model;
        }

        internal bool IsSelectedCar(World.RealTownCar c)
        {
            if (c.Building == b)
            {
                return c.Vehicle == v;
            }
            return false;
        }

        internal World.RealTownCar FindSelectedCar()
        {
            // First throws InvalidOperationException when no car in the world has this building
            // and vehicle pair.
            return scope.world.RealTownCars.First((World.RealTownCar c) => c.Building == b && c.Vehicle == v);
        }

        internal bool MatchesSelectedCar(World.RealTownCar c)
        {
            if (c.Building == b)
            {
                return c.Vehicle == v;
            }
            return false;
        }

        internal bool IsNearSelectedVehicle()
        {
            // Asks the world which drivable vehicle is reachable from the player's position. The
            // result is true only when that vehicle is exactly the selected building and vehicle
            // pair; false when none is found.
            if (scope.world.TryFindDrivableRealTownVehicle(scope.sim.Player.Position, out var building, out var vehicle, out var _) && building == b)
            {
                return vehicle == v;
            }
            return false;
        }
    }
    /// <summary>
    /// Same building, vehicle and model matching as VehicleSelection, but without a scope, so it
    /// cannot query the world.
    /// </summary>
    private sealed class VehiclePick
    {
        public string model;

        public int b;

        public int v;

        internal bool MatchesModel(BrickRealTownPlan.Building x)
        {
            return x.Model == model;
        }

        internal bool IsSelectedCar(World.RealTownCar c)
        {
            if (c.Building == b)
            {
                return c.Vehicle == v;
            }
            return false;
        }
    }
    private sealed class FactoryHallCheck
    {
        /// <summary>
        /// Receives the pass flag and the full label; Check builds that label.
        /// </summary>
        public Action<bool, string> check;

        public string profile;

        public Simulation sim;

        public WorldRenderer renderer;

        /// <summary>
        /// A one-pixel image used to blank the interact hint in shots taken without a hint.
        /// </summary>
        public byte[] transparentPixel;

        /// <summary>
        /// Fixed camera used by Shoot unless firstPerson is requested.
        /// </summary>
        public Camera observation;

        public OffscreenSurface surface;

        public int width;

        public int height;

        public string folder;

        public Settings settings;

        /// <summary>
        /// bw and bh bound the first panel, and cw and ch the second, in that panel's own pixel
        /// coordinates.
        /// </summary>
        public int bw;

        public int bh;

        public int cw;

        public int ch;

        internal void Check(bool passed, string label)
        {
            // Labels are namespaced, so profile "hd" with label "x" reports "hd/factory-hall/x".
            check(passed, profile + "/factory-hall/" + label);
        }

        /// <summary>
        /// Builds a fresh default camera with far plane 54 from the player's eye toward target. It
        /// then recasts sim.Target along the new forward direction up to sim.Reach, so the voxel
        /// target agrees with the view.
        /// </summary>
        internal void LookAt(Vector3 target)
        {
            Camera camera = Camera.Default;
            camera.Far = 54f;
            Program.PointCameraAt(ref camera, sim.Player.Eye, target);
            sim.Camera = camera;
            sim.Target = VoxelRay.Cast(sim.World, sim.Player.Eye, camera.Forward, sim.Reach);
        }

        /// <summary>
        /// Returns the captured RGBA bytes of a width by height frame and also saves them as
        /// "hal-&lt;name&gt;.png" in folder. The simulation's camera is put back afterwards, so
        /// shots do not change the view for later steps.
        /// </summary>
        internal byte[] Shoot(string name, bool firstPerson = false, bool fruitHint = false)
        {
            Camera camera = sim.Camera;
            string text = (fruitHint ? Program.FruitContextHintLabel(sim, 1) : null);
            if (text == null)
            {
                // Replaces any earlier hint image, so a hint from a previous shot does not carry
                // into this one.
                renderer.SetInteractHintImage(transparentPixel, 1, 1);
            }
            else
            {
                int srcW;
                int srcH;
                byte[] pixels = Program.BuildInteractHintImage("", 900, 80, out srcW, out srcH, false, false, null, null, null, null, text);
                renderer.SetInteractHintImage(pixels, srcW, srcH);
            }
            sim.InteractHint = "";
            // Time of day here and cloud time in the loop are pinned, so lighting and sky match
            // between shots and runs.
            sim.Time.Day = 0.77f;
            // firstPerson keeps the camera set earlier, for example by LookAt; otherwise the
            // observation camera is used. Both are forced to far plane 54.
            sim.Camera = (firstPerson ? camera : observation);
            sim.Camera.Far = 54f;
            renderer.Prewarm(sim.World, sim.Camera.Eye, sim.Camera.Far);
            // Two full passes are rendered, and only the surface state after the second is
            // captured.
            for (int i = 0; i < 2; i++)
            {
                renderer.SetCloudTimeForHarness(40f);
                renderer.RenderPass(surface, sim, hud: true, 0, 0, width, height, clearTarget: true, isPrimaryViewport: true, 1);
            }
            byte[] result = surface.Capture();
            Program.SaveRgbaAsPng(result, width, height, Path.Combine(folder, "hal-" + name + ".png"));
            sim.Camera = camera;
            return result;
        }

        /// <summary>
        /// Tests whether text from a source image (iw by ih RGBA) appears on the captured screen.
        /// rect gives the image's placement in normalized device coordinates from -1 to 1, with
        /// YMax as the top edge. Every second pixel in area is sampled, and only bright opaque
        /// pixels count as glyph pixels. Each is mapped to the screen and searched for in a 5 by 5
        /// window with a channel tolerance of 55. The test passes with more than 25 samples and at
        /// least 75% found; for example, 40 samples need 30 hits.
        /// </summary>
        internal bool GlyphsMatch(byte[] pixels, byte[] source, int iw, int ih, (float XMin, float YMin, float XMax, float YMax) rect, Rectangle area)
        {
            int num = 0;
            int num2 = 0;
            for (int i = area.Top; i < area.Bottom; i += 2)
            {
                for (int j = area.Left; j < area.Right; j += 2)
                {
                    // Row-major, four bytes per pixel; area must lie inside the source image or
                    // the index runs past the array.
                    int num3 = (i * iw + j) * 4;
                    // Samples with alpha below 220 or all colour channels below 205 are
                    // background, not glyph pixels.
                    if (source[num3 + 3] < 220 || Math.Max(source[num3], Math.Max(source[num3 + 1], source[num3 + 2])) < 205)
                    {
                        continue;
                    }
                    num++;
                    // Example: XMin -0.5, XMax 0.5, width 1000, iw 500 puts the image's left edge
                    // at screen x 250, with one screen pixel per source pixel. Source column j =
                    // 100 then maps to 250 + 100.5, which truncates to 350.
                    int cx = (int)((rect.XMin + 1f) * (float)width * 0.5f + ((float)j + 0.5f) * (rect.XMax - rect.XMin) * (float)width / (float)(2 * iw));
                    // Rows are flipped because NDC Y points up and screen rows go down, so the
                    // image top starts at (1 - YMax) * height / 2.
                    int cy = (int)((1f - rect.YMax) * (float)height * 0.5f + ((float)i + 0.5f) * (rect.YMax - rect.YMin) * (float)height / (float)(2 * ih));
                    bool flag = false;
                    // The 5 by 5 search absorbs rounding and filtering shifts. Neighbours outside
                    // the screen are skipped, not counted as misses.
                    for (int k = -2; k <= 2 && !flag; k++)
                    {
                        for (int l = -2; l <= 2; l++)
                        {
                            int num4;
                            if (cx + l >= 0 && cx + l < width && cy + k >= 0 && cy + k < height)
                            {
                                num4 = ((cy + k) * width + cx + l) * 4;
                                if (Enumerable.All(Enumerable.Range(0, 3), (int c) => Math.Abs(source[num3 + c] - pixels[num4 + c]) <= 55))
                                {
                                    flag = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (flag)
                    {
                        num2++;
                    }
                }
            }
            // Very small samples (25 or fewer glyph pixels) always fail, so an almost empty area
            // cannot pass by chance.
            if (num > 25)
            {
                return num2 >= (float)num * 0.75f;
            }
            return false;
        }

        internal bool CenteredGlyphsMatch(byte[] pixels, byte[] source, int iw, int ih, Rectangle area)
        {
            // Places the image with CenterRect, as if centred on the screen, and passes its Left,
            // Top, Right and Bottom as XMin, YMin, XMax and YMax.
            RectangleF rectangleF = Program.CenterRect(iw, ih, width, height);
            return GlyphsMatch(pixels, source, iw, ih, (rectangleF.Left, rectangleF.Top, rectangleF.Right, rectangleF.Bottom), area);
        }

        /// <summary>
        /// Records two checks: that a button with this label is registered, and that clicking its
        /// centre hits the same button. The button's centre is mapped from physical menu
        /// coordinates to screen pixels, then back through MenuPointToOverlay for a hit test, so
        /// the check covers the real input path. The hit button is invoked only when the hit test
        /// finds one.
        /// </summary>
        internal bool ClickAction(string label)
        {
            int ox;
            int oy;
            UiButton uiButton = (Program.PickActiveScreenButtons(sim, out var buttons, out var physicalWidth, out var physicalHeight) ? buttons.FirstOrDefault((UiButton button) => button.Label == label) : null);
            Check(uiButton != null, "registered-action/" + label);
            if (uiButton == null)
            {
                return false;
            }
            Rectangle rectangle = Program.MenuScreenBounds(UiRouter.Active(sim), physicalWidth, physicalHeight, width, height);
            // The long product avoids int overflow before the division. Example: centre 400 in
            // physical width 800 and screen bounds left 200, width 800 give x = 200 + 400 * 800 /
            // 800 = 600.
            int x = rectangle.Left + (int)((long)(uiButton.Rect.Left + uiButton.Rect.Width / 2) * (long)rectangle.Width / physicalWidth);
            int y = rectangle.Top + (int)((long)(uiButton.Rect.Top + uiButton.Rect.Height / 2) * (long)rectangle.Height / physicalHeight);
            UiButton uiButton2 = (Program.MenuPointToOverlay(sim, x, y, physicalWidth, physicalHeight, width, height, out ox, out oy) ? buttons.FirstOrDefault((UiButton button) => button.Rect.Contains(ox, oy)) : null);
            // Reference comparison: a click landing on a neighbouring button fails this check even
            // though that button is then invoked.
            Check(uiButton == uiButton2, "actual-hitbox/" + label);
            if (uiButton2 == null)
            {
                return false;
            }
            UiRouter.InvokeButton(sim, settings, uiButton2);
            return true;
        }

        internal bool InsideFirstPanel(UiButton button)
        {
            // Right and bottom edges may equal bw and bh; a button is inside only when all four
            // edges lie within the panel.
            if (button.Rect.Left >= 0 && button.Rect.Top >= 0 && button.Rect.Right <= bw)
            {
                return button.Rect.Bottom <= bh;
            }
            return false;
        }

        internal bool InsideSecondPanel(UiButton button)
        {
            if (button.Rect.Left >= 0 && button.Rect.Top >= 0 && button.Rect.Right <= cw)
            {
                return button.Rect.Bottom <= ch;
            }
            return false;
        }
    }
    private sealed class CheckReport
    {
        /// <summary>
        /// checks counts every call and failures only the calls that did not pass; the same text
        /// goes to report and the console.
        /// </summary>
        public int checks;

        public int failures;

        public StringBuilder report;

        internal void Check(bool passed, string label)
        {
            string text = label + ": " + (passed ? "OK" : "FAIL");
            int num = checks;
            checks = num + 1;
            if (!passed)
            {
                num = failures;
                failures = num + 1;
            }
            report.AppendLine(text);
            Console.WriteLine(text);
        }

        /// <summary>
        /// Same sampling, mapping and 75% rule as FactoryHallCheck.GlyphsMatch. Here the screen
        /// size comes from the profile tuple: Item2 is width, Item3 is height.
        /// </summary>
        internal bool GlyphsReadable(byte[] screen, byte[] source, int iw, int ih, (float XMin, float YMin, float XMax, float YMax) rect, Rectangle region, ref FruitSceneProfile a)
        {
            int num = 0;
            int num2 = 0;
            for (int i = region.Top; i < region.Bottom; i += 2)
            {
                for (int j = region.Left; j < region.Right; j += 2)
                {
                    int num3 = (i * iw + j) * 4;
                    if (source[num3 + 3] < 220 || Math.Max(source[num3], Math.Max(source[num3 + 1], source[num3 + 2])) < 205)
                    {
                        continue;
                    }
                    num++;
                    int num4 = (int)((rect.XMin + 1f) * (float)a.profile.Item2 * 0.5f + ((float)j + 0.5f) * (rect.XMax - rect.XMin) * (float)a.profile.Item2 / (float)(2 * iw));
                    int num5 = (int)((1f - rect.YMax) * (float)a.profile.Item3 * 0.5f + ((float)i + 0.5f) * (rect.YMax - rect.YMin) * (float)a.profile.Item3 / (float)(2 * ih));
                    bool flag = false;
                    for (int k = -2; k <= 2 && !flag; k++)
                    {
                        for (int l = -2; l <= 2; l++)
                        {
                            if (num4 + l >= 0 && num4 + l < a.profile.Item2 && num5 + k >= 0 && num5 + k < a.profile.Item3)
                            {
                                int num6 = ((num5 + k) * a.profile.Item2 + num4 + l) * 4;
                                if (Math.Abs(screen[num6] - source[num3]) <= 55 && Math.Abs(screen[num6 + 1] - source[num3 + 1]) <= 55 && Math.Abs(screen[num6 + 2] - source[num3 + 2]) <= 55)
                                {
                                    flag = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (flag)
                    {
                        num2++;
                    }
                }
            }
            // Logged before the threshold test, so a failing ratio such as "text-glyphs=20/40"
            // stays visible in the report.
            report.AppendLine($"text-glyphs={num2}/{num}");
            if (num > 25)
            {
                return num2 >= (float)num * 0.75f;
            }
            return false;
        }
    }
    private sealed class FruitScene
    {
        /// <summary>
        /// The camera Shoot renders with. Aim and its presets change it; LookAt does not.
        /// </summary>
        public Camera camera;

        public Simulation sim;

        public OffscreenSurface surface;

        public string folder;

        public FruitView apple;

        public CheckReport results;

        /// <summary>
        /// Yaw is atan2(dx, dz), so yaw 0 faces +Z. Pitch compares height difference with
        /// horizontal distance. Example: from the origin to (1, 0, 1), yaw is pi/4 and pitch is 0.
        /// </summary>
        internal void Aim(Vector3 eye, Vector3 target)
        {
            camera.Eye = eye;
            Vector3 vector = target - eye;
            camera.Yaw = MathF.Atan2(vector.X, vector.Z);
            camera.Pitch = MathF.Atan2(vector.Y, new Vector2(vector.X, vector.Z).Length());
        }

        internal void AimOverview()
        {
            // Looks about 3.4 units down over roughly 14.4 units of horizontal distance, a shallow
            // downward view.
            Aim(new Vector3(203f, 46f, 198f), new Vector3(211f, 42.6f, 210f));
        }

        internal void AimCloseView()
        {
            Aim(new Vector3(223.8f, 44f, 222.5f), new Vector3(220.5f, 42.1f, 216.75f));
        }

        /// <summary>
        /// Sets only sim.Camera from the player's eye. Shoot replaces that camera with this.camera
        /// while rendering and restores it afterwards.
        /// </summary>
        internal void LookAt(Vector3 target)
        {
            Camera camera = Camera.Default;
            camera.Eye = sim.Player.Eye;
            Vector3 vector = target - camera.Eye;
            camera.Yaw = MathF.Atan2(vector.X, vector.Z);
            camera.Pitch = MathF.Atan2(vector.Y, new Vector2(vector.X, vector.Z).Length());
            sim.Camera = camera;
        }

        internal byte[] Shoot(string file, [Optional, DefaultParameterValue(true)] bool hint, ref FruitSceneView a, ref FruitSceneProfile b)
        {
            Camera camera = sim.Camera;
            sim.InteractHint = "";
            sim.Time.Day = 0.77f;
            string text = (hint ? Program.FruitContextHintLabel(sim, 1) : null);
            sim.InteractHint = text ?? "";
            int srcW;
            int srcH;
            // Built even when text is null, so the renderer always gets a fresh hint image for
            // this shot.
            byte[] pixels = Program.BuildInteractHintImage("", 900, 80, out srcW, out srcH, false, false, null, null, null, null, text);
            a.renderer.SetInteractHintImage(pixels, srcW, srcH);
            sim.Camera = this.camera;
            a.renderer.Prewarm(sim.World, this.camera.Eye, this.camera.Far);
            for (int i = 0; i < 2; i++)
            {
                a.renderer.SetCloudTimeForHarness(40f);
                a.renderer.RenderPass(surface, sim, hud: true, 0, 0, b.profile.Item2, b.profile.Item3, clearTarget: true, isPrimaryViewport: true, 1);
            }
            byte[] array = surface.Capture();
            Program.SaveRgbaAsPng(array, b.profile.Item2, b.profile.Item3, Path.Combine(folder, file + ".png"));
            results.Check(a.renderer.LastFruitSiteCount == 4 && a.renderer.LastFruitBakeryCount == 1, b.profile.Item1 + "/" + file + "/all-four-real-crop-sites-and-real-bakery-rendered");
            results.Check(a.renderer.LastFruitCount > 0 && a.renderer.LastFruitGeometryVertices > 1000, b.profile.Item1 + "/" + file + "/solid-native-fruit-geometry");
            if (text != null)
            {
                bool flag = UiRouter.Active(sim) == ScreenId.None;
                // The hint counts as drawn when its NDC rectangle has positive width.
                bool flag2 = a.renderer.LastInteractHintRectNdc.X1 > a.renderer.LastInteractHintRectNdc.X0;
                results.Check(flag2 == flag, b.profile.Item1 + "/" + file + ((!flag) ? "/world-context-hint-correctly-hidden-under-menu" : "/persistent-real-context-hint-drawn"));
            }
            sim.Camera = camera;
            return array;
        }

        internal Rectangle ScreenBounds(Vector3 min, Vector3 max, ref FruitSceneProfile a)
        {
            // Uses the aspect ratio of the profile's output size, so the bounds match the captured
            // image.
            Matrix4x4 matrix4x = this.camera.View * this.camera.Proj((float)a.profile.Item2 / (float)a.profile.Item3);
            float val = float.PositiveInfinity;
            float val2 = float.PositiveInfinity;
            float num = float.NegativeInfinity;
            float num2 = float.NegativeInfinity;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose max or min on X, Y and Z. For example, i = 5 gives
                // (max.X, min.Y, max.Z), and the loop covers all eight corners.
                Vector4 vector = Vector4.Transform(new Vector4(new Vector3(((i & 1) == 0) ? min.X : max.X, ((i & 2) == 0) ? min.Y : max.Y, ((i & 4) == 0) ? min.Z : max.Z), 1f), matrix4x);
                float num3 = (vector.X / vector.W + 1f) * (float)a.profile.Item2 * 0.5f;
                float num4 = (1f - vector.Y / vector.W) * (float)a.profile.Item3 * 0.5f;
                val = MathF.Min(val, num3);
                val2 = MathF.Min(val2, num4);
                num = MathF.Max(num, num3);
                num2 = MathF.Max(num2, num4);
            }
            // Minimum edges are truncated and maximum edges rounded up, so the rectangle covers
            // every projected corner. All edges are clamped to the image.
            return Rectangle.FromLTRB(Math.Clamp((int)val, 0, a.profile.Item2), Math.Clamp((int)val2, 0, a.profile.Item3), Math.Clamp((int)MathF.Ceiling(num), 0, a.profile.Item2), Math.Clamp((int)MathF.Ceiling(num2), 0, a.profile.Item3));
        }

        /// <summary>
        /// Builds the chest image at width 1100, installs it, shoots, and records these checks: the
        /// panel fits the screen, the title band is readable, and each button is contained, has a
        /// label that fits and shows readable glyphs.
        /// </summary>
        internal void CheckStoragePanel(string file, ref FruitSceneView a, ref FruitSceneProfile b)
        {
            int outW;
            int outH;
            byte[] image = Program.BuildChestImage(sim, 1100, Program.ChestHeight(), out outW, out outH);
            a.renderer.SetChestImage(image, outW, outH);
            byte[] screen = Shoot(file, hint: true, ref a, ref b);
            RectangleF rectangleF = Program.CenterRect(outW, outH, b.profile.Item2, b.profile.Item3);
            int num = 0;
            (int X, int Y)[] array = new(int X, int Y)[4]
            {
                (18, outH / 2),
                (outW - 18, outH / 2),
                (outW / 2, 18),
                (outW / 2, outH - 18)
            };
            foreach (var (num2, num3) in array)
            {
                // Bottom is used as the upper NDC edge, the same YMax role it has in
                // GlyphsReadable. The result is clamped so off-screen probes read an edge pixel
                // instead of failing on the index.
                int num4 = Math.Clamp((int)((rectangleF.Left + 1f) * (float)b.profile.Item2 / 2f + (float)num2 * rectangleF.Width * (float)b.profile.Item2 / (float)(2 * outW)), 0, b.profile.Item2 - 1);
                int num5 = Math.Clamp((int)((1f - rectangleF.Bottom) * (float)b.profile.Item3 / 2f + (float)num3 * rectangleF.Height * (float)b.profile.Item3 / (float)(2 * outH)), 0, b.profile.Item3 - 1);
                int num6 = (num5 * b.profile.Item2 + num4) * 4;
                int num7 = (num3 * outW + num2) * 4;
                // Tolerance per channel is 38 here, tighter than the 55 used for glyphs.
                if (Enumerable.All(Enumerable.Range(0, 3), (int c) => Math.Abs(screen[num6 + c] - image[num7 + c]) <= 38))
                {
                    num++;
                }
            }
            results.Check(num == 4, b.profile.Item1 + "/" + file + "/actual-storage-panel-fits-all-four-edges");
            // The storage title and instructions band runs from x=32 across outW-64 pixels, from
            // row 20 with a height of 80.
            results.Check(results.GlyphsReadable(screen, image, outW, outH, (rectangleF.Left, rectangleF.Top, rectangleF.Right, rectangleF.Bottom), new Rectangle(32, 20, outW - 64, 80), ref b), b.profile.Item1 + "/" + file + "/real-storage-title-and-instructions-readable");
            foreach (UiButton chestButton in Program._chestButtons)
            {
                // Containment is inclusive: a right or bottom edge equal to outW or outH still
                // passes.
                results.Check(chestButton.Rect.Left >= 0 && chestButton.Rect.Top >= 0 && chestButton.Rect.Right <= outW && chestButton.Rect.Bottom <= outH, b.profile.Item1 + "/" + file + "/button-contained/" + chestButton.Label);
                using Bitmap bitmap = new Bitmap(8, 8);
                using Graphics graphics = Graphics.FromImage(bitmap);
                using Font font = new Font("Segoe UI", (chestButton.LabelFontPt > 0f) ? chestButton.LabelFontPt : 18f, FontStyle.Bold);
                // The 8 by 8 bitmap only supplies a Graphics for measuring. The label must fit in
                // the button width minus 18 pixels, at LabelFontPt or at 18 pt when that is unset.
                results.Check(graphics.MeasureString(chestButton.Label, font).Width <= (float)(chestButton.Rect.Width - 18), b.profile.Item1 + "/" + file + "/readable-button-width/" + chestButton.Label);
                // Inset by 9 pixels horizontally and 8 vertically, so the button's border and fill
                // edges are not sampled as glyphs.
                results.Check(results.GlyphsReadable(screen, image, outW, outH, (rectangleF.Left, rectangleF.Top, rectangleF.Right, rectangleF.Bottom), Rectangle.Inflate(chestButton.Rect, -9, -8), ref b), b.profile.Item1 + "/" + file + "/real-button-glyphs/" + chestButton.Label);
            }
        }

        /// <summary>
        /// Checks two text bands of the block book, the card text and the pagination row, then that
        /// every info button lies inside the book image.
        /// </summary>
        internal void CheckBlockBook(string file, ref FruitSceneView a, ref FruitSceneProfile b)
        {
            byte[] pixels = Program.BuildBlockBookImage(sim, 1100, Program.BlockBookHeight(), out var outW, out var outH);
            a.renderer.SetBlockBookImage(pixels, outW, outH);
            byte[] screen = Shoot(file, hint: true, ref a, ref b);
            RectangleF rectangleF = Program.CenterRect(outW, outH, b.profile.Item2, b.profile.Item3);
            // The book card text band starts at y=292 and has a height of 84; pagination is checked
            // separately at y=644 with a height of 56.
            results.Check(results.GlyphsReadable(screen, pixels, outW, outH, (rectangleF.Left, rectangleF.Top, rectangleF.Right, rectangleF.Bottom), new Rectangle(32, 292, outW - 64, 84), ref b), b.profile.Item1 + "/" + file + "/real-book-card-glyphs-readable");
            results.Check(results.GlyphsReadable(screen, pixels, outW, outH, (rectangleF.Left, rectangleF.Top, rectangleF.Right, rectangleF.Bottom), new Rectangle(32, 644, outW - 64, 56), ref b), b.profile.Item1 + "/" + file + "/actual-book-pagination-readable");
            foreach (UiButton infoButton in Program._infoButtons)
            {
                results.Check(infoButton.Rect.Left >= 0 && infoButton.Rect.Top >= 0 && infoButton.Rect.Right <= outW && infoButton.Rect.Bottom <= outH, b.profile.Item1 + "/" + file + "/book-action-contained/" + infoButton.Label);
            }
        }

        internal bool ClickStorageAction(string label, ref FruitSceneProfile a)
        {
            // Exact, case-sensitive label match; the first matching button is used.
            UiButton uiButton = Program._chestButtons.FirstOrDefault((UiButton b) => b.Label.Equals(label, StringComparison.Ordinal));
            results.Check(uiButton != null, a.profile.Item1 + "/real-storage-action-present/" + label);
            // A present button without a handler still passes the presence check but returns
            // false.
            if (uiButton == null || uiButton.OnClick == null)
            {
                return false;
            }
            // Each click receives a new default Settings, not the settings in use elsewhere.
            uiButton.OnClick(sim, new Settings());
            return true;
        }

        internal bool ClickFactoryAction(string word, ref FruitSceneProfile a)
        {
            // Case-insensitive substring match, so the first button whose label contains the word
            // wins.
            UiButton uiButton = Program._chestButtons.FirstOrDefault((UiButton b) => b.Label.Contains(word, StringComparison.OrdinalIgnoreCase));
            results.Check(uiButton != null, a.profile.Item1 + "/actual-factory-menu-action-present/" + word);
            if (uiButton == null || uiButton.OnClick == null)
            {
                return false;
            }
            uiButton.OnClick(sim, new Settings());
            return true;
        }

        /// <summary>
        /// Temporarily points the camera from the player's eye at lookAt and clears the voxel
        /// target, so the use click can only be handled through something other than a voxel hit.
        /// The finally block restores camera and target even if the handler throws.
        /// </summary>
        internal bool ClickRuntimeMesh(Vector3 lookAt, string label, ref FruitSceneProfile a)
        {
            Camera camera = sim.Camera;
            RayHit target = sim.Target;
            try
            {
                Camera camera2 = Camera.Default;
                camera2.Eye = sim.Player.Eye;
                Vector3 vector = lookAt - camera2.Eye;
                camera2.Yaw = MathF.Atan2(vector.X, vector.Z);
                camera2.Pitch = MathF.Atan2(vector.Y, new Vector2(vector.X, vector.Z).Length());
                sim.Camera = camera2;
                sim.Target = default(RayHit);
                // Asserts that a default RayHit reports no hit before the click is handled.
                results.Check(!sim.Target.Hit, a.profile.Item1 + "/" + label + "/runtime-mesh-click-has-no-voxel-target");
                return Program.TryHandleWorldUseClick(sim, false, false);
            }
            finally
            {
                sim.Camera = camera;
                sim.Target = target;
            }
        }

        /// <summary>
        /// Tests a footprint 0.6 units wide from feet + 0.01 to feet + BodyHeight - 0.01. Example:
        /// feet (10.5, 5.0, 3.2) with height 1.8 checks x 10, z 2 to 3 and y 5 to 6. Any cell out
        /// of bounds or solid makes it false.
        /// </summary>
        internal bool FeetClear(Vector3 feet)
        {
            for (int num = (int)MathF.Floor(feet.X - 0.3f); num <= (int)MathF.Floor(feet.X + 0.3f); num++)
            {
                for (int num2 = (int)MathF.Floor(feet.Z - 0.3f); num2 <= (int)MathF.Floor(feet.Z + 0.3f); num2++)
                {
                    for (int num3 = (int)MathF.Floor(feet.Y + 0.01f); num3 <= (int)MathF.Floor(feet.Y + sim.Player.BodyHeight - 0.01f); num3++)
                    {
                        if (!sim.World.InBounds(num, num3, num2) || sim.World.IsSolid(num, num3, num2))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        internal bool IsApple(FruitView f)
        {
            // Compares by Id only, so any FruitView with the apple's id matches.
            return f.Id == apple.Id;
        }

        internal bool HasItem(int id)
        {
            // A missing entry and a count of zero or less both mean the item is absent.
            if (sim.Inventory.TryGetValue(id, out var value))
            {
                return value > 0;
            }
            return false;
        }

        internal int CargoCount(int id)
        {
            // CargoCount and CargoCountAfter read the same value; they differ only in when the
            // caller reads it. A missing id counts as 0.
            return sim.TrainFruitCargo.GetValueOrDefault(id, 0);
        }

        internal int CargoCountAfter(int id)
        {
            return sim.TrainFruitCargo.GetValueOrDefault(id, 0);
        }
    }
    private sealed class StorageButtons
    {
        public Graphics g;

        public Simulation sim;

        public Dictionary<int, int> chest;

        internal void DrawStorageButton(int bx, int by, int buttonW, int buttonH, string label, bool available, string reason, Action<Simulation, Settings> action, bool primary = false)
        {
            // The button is highlighted only when it is both available and primary. An unavailable
            // button gets no click action.
            Program.DrawButton(g, bx, by, buttonW, buttonH, label, available && primary, available ? action : null, 18f);
            if (available)
            {
                return;
            }
            // Unavailable buttons are painted over with a dark rounded rectangle and redrawn with
            // the label and a short reason.
            Program.FillRoundedRect(g, Color.FromArgb(255, 31, 36, 53), bx, by, buttonW, buttonH, 10);
            using Font font = new Font(EmojiFontFamily, 15f, FontStyle.Bold);
            using Font font2 = new Font("Segoe UI", 11f);
            using SolidBrush brush = new SolidBrush(Color.FromArgb(225, 220, 225, 236));
            using SolidBrush brush2 = new SolidBrush(Color.FromArgb(230, 205, 213, 226));
            using StringFormat stringFormat = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
            // The label takes the top 28-pixel band and the reason the 24 pixels below it. Kort
            // shortens both to the button width minus 16.
            g.DrawString(Program.Kort(g, label, font, buttonW - 16), font, brush, new RectangleF(bx + 8, by + 3, buttonW - 16, 28f), stringFormat);
            g.DrawString(Program.Kort(g, Program.FruitStorageShortReason(reason), font2, buttonW - 16), font2, brush2, new RectangleF(bx + 8, by + 30, buttonW - 16, 24f), stringFormat);
            // Sets the last entry in Program._chestButtons to 15 pt, the size the label is redrawn
            // at here. CheckStoragePanel measures that label at 15 pt instead of 18.
            Program._chestButtons[Program._chestButtons.Count - 1].LabelFontPt = 15f;
        }

        internal bool CanStore(int item)
        {
            // Storing needs at least one in the inventory and fewer than 9999 in the chest; a null
            // chest counts as empty.
            if (sim.Inventory.GetValueOrDefault(item) > 0)
            {
                return (chest?.GetValueOrDefault(item) ?? 0) < 9999;
            }
            return false;
        }

        internal bool CanTake(int item)
        {
            // Taking needs at least one in the chest and fewer than 9999 in the inventory.
            if ((chest?.GetValueOrDefault(item) ?? 0) > 0)
            {
                return sim.Inventory.GetValueOrDefault(item) < 9999;
            }
            return false;
        }
    }
    private sealed class TrainModelScope
    {
        /// <summary>
        /// Both predicates compare a Model field with this id by ordinal string equality.
        /// </summary>
        public string modelId;

        internal bool MatchesTrain(BrickRealTownPlan.ImportedTrainDefinition d)
        {
            return d.Model == modelId;
        }

        internal bool MatchesBuilding(BrickRealTownPlan.Building b)
        {
            return b.Model == modelId;
        }
    }
    private sealed partial class TrainBoardScope
    {
        public RealTownPack.Model cad;

        public int carIndex;

        public World.RealTownRideCar carSource;

        /// <summary>
        /// Moves seat positions from the car's own space into the space seatedAt is measured in.
        /// </summary>
        public Matrix4x4 boardMove;

        public Vector3 seatedAt;

        public string partner;

        public int partnerBuilding;

        public Simulation sim;

        public World world;

        public int building;

        public RealTownPack pack;

        public World.RealTownRide source;

        public BrickRealTownPlan.ImportedTrainDefinition spec;

        public int seatIndex;

        public TrainModelScope modelScope;

        internal bool IsOutOfRange(int i)
        {
            // The unsigned cast makes negatives fail too: -1 becomes 4294967295, which is never
            // below the array length.
            return (uint)i >= (uint)cad.Instances.Length;
        }

        internal bool IsBoardedCar(World.RealTownRideCarPose c)
        {
            // Only cars of train 0 can count as the boarded car.
            if (c.Train == 0)
            {
                return c.Car == carIndex;
            }
            return false;
        }

        internal float SeatDistance(int s)
        {
            // Squared distance keeps the same ordering as true distance without a square root, so
            // it can be used to find the closest seat.
            return Vector3.DistanceSquared(Vector3.Transform(carSource.Seats[s].At, boardMove), seatedAt);
        }

        internal bool IsPartner(BrickRealTownPlan.Building b)
        {
            // Matches buildings whose model equals the partner model name.
            return b.Model == partner;
        }
    }
}
