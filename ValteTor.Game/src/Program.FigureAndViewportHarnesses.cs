/*
 * Support classes for visual regression checks of figure rendering and split-screen viewports.
 * They drive a Simulation forward through reflection-invoked update methods, aim cameras, render
 * offscreen frames, project meshes to pixel rectangles, and compare RGBA buffers pixel by pixel.
 * Harnesses are chained by reference: BuzzHarness reaches the simulation and renderer through
 * ProjectionHarness and RenderHarness, and ViewportHarness does so through FigureScenarioHarness.
 * Their public fields are the shared state and must be filled in before any method is called. Each
 * result is passed to RecordVisualCheck, which keeps a running tally in the caller's
 * VisualEvidence.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using ValteTor.Render;
using ValteTor.Core;
using System.Linq;
using EQ = System.Linq.Enumerable;
using C = System.Drawing;
using IO = System.IO;
using E = System.Environment;
using CL = System.Globalization.CultureInfo;
using M = System.Math;
using MF = System.MathF;
using V3 = System.Numerics.Vector3;
using V4 = System.Numerics.Vector4;
using System.Reflection;

namespace ValteTor.Game;

static partial class Program
{
    /// <summary>
    /// Every call counts as one check, and a false result also counts as a failure. The struct is
    /// passed by ref, so the caller's totals and report builder see the update. The same "label:
    /// OK" or "label: FAIL" line goes to the report and to the console.
    /// </summary>
    private static void RecordVisualCheck(bool ok, string label, ref VisualEvidence a)
    {
        a.checks++;
        if (!ok) a.failures++;
        string line = label + ": " + (ok ? "OK" : "FAIL");
        a.report.AppendLine(line);
        Console.WriteLine(line);
    }

    private sealed partial class RenderHarness
    {
        public Simulation sim;
        public WorldRenderer renderer;
        public Vector3 stage;
        public MethodInfo advance;
        public FieldInfo meshField;

        /// <summary>
        /// Each index gets its own seed and network id: index 2 gives seed 20261012 + 1994 =
        /// 20263006 and NetworkId 202. Every actor is placed at the shared stage point with Moving
        /// off.
        /// </summary>
        internal Entity CreateActor(Model model, int i) => new(stage, model, 20261012 + i * 997, false)
        { NetworkId = 200 + i, Moving = false };
        /// <summary>
        /// Requires advance to be set to a method that takes one float. It is invoked on sim once
        /// per step.
        /// </summary>
        internal void Advance(float seconds)
        {
            // Time is fed in steps of at most one second: 2.5 runs as 1, 1, 0.5. The small
            // threshold ends the loop once only a float rounding remainder is left, so no
            // near-zero step is issued.
            while (seconds > 0.00001f)
            {
                float step = Math.Min(1f, seconds);
                advance.Invoke(sim, [step]);
                seconds -= step;
            }
        }

        /// <summary>
        /// Advances past the longest remaining action plus one second. Remaining times 0.4 and 2.3
        /// give 3.3 seconds. With no actions, DefaultIfEmpty supplies 0, so the simulation still
        /// advances one second.
        /// </summary>
        internal void SettleActions() => Advance(EQ.DefaultIfEmpty(EQ.Select(sim.CaptureFigureActionStates(), action => action.Remaining), 0f).Max() + 1f);

        internal void RestoreEncounters(int[] worldCounts, int[] localCounts, [Optional, DefaultParameterValue(1)] int localSlot, ref VisualEvidence a)
        {
            // Restores the collection save from the invariant-culture decimal text of this
            // constant before the encounter counts are loaded.
            sim.RestoreFigureCollectionSave(274877906943ul.ToString(CL.InvariantCulture));
            // The world save text is "1|", then the total, then the joined counts. World counts
            // [2, 0, 3] give a total of 5. Each restore's boolean result becomes its own check.
            // The local label carries the slot, so slot 2 gives "fixture/p2-encounter-counts".
            RecordVisualCheck(sim.RestoreFigureEncounterSave(
                $"1|{EQ.Sum(worldCounts)}|{JoinCounts(worldCounts)}"), "fixture/world-encounter-counts", ref a);
            RecordVisualCheck(sim.RestoreLocalFigureEncounterSave(JoinCounts(localCounts), localSlot),
                $"fixture/p{localSlot}-encounter-counts", ref a);
        }
        internal void FrameActor(Entity actor, bool flight = false)
        {
            // Folds all model boxes into one unscaled bounding box. Both sides start at the float
            // extremes, so the first box replaces them. The result is then scaled by the actor's
            // scale.
            Vector3 min = EQ.Aggregate(actor.Model.Boxes, new Vector3(float.MaxValue), (p, box) => Vector3.Min(p, box.Min));
            Vector3 max = EQ.Aggregate(actor.Model.Boxes, new Vector3(float.MinValue), (p, box) => Vector3.Max(p, box.Max));
            min *= actor.Scale;
            max *= actor.Scale;
            // For flight the distance is fixed at 9. Otherwise it is the largest of 4, 2.1 times
            // the top height, 2.4 times the width and 2.1 times the depth. Height 3, width 1 and
            // depth 1 give max(4, 6.3, 2.4, 2.1) = 6.3.
            float distance = flight ? 9f : Math.Max(4f, Math.Max(max.Y * 2.1f, Math.Max((max.X - min.X) * 2.4f, (max.Z - min.Z) * 2.1f)));
            // The camera looks at 55% of the actor's top height, or at a fixed 2.8 for flight. The
            // eye sits off to +X, above, and a full distance along +Z.
            Vector3 focus = stage + Vector3.UnitY * (flight ? 2.8f : max.Y * .55f);
            Vector3 eye = focus + new Vector3(distance * .38f, distance * .26f, distance);
            Vector3 dir = focus - eye;
            // The camera is reset to defaults before the framed values are written, so settings
            // from an earlier fixture do not carry over.
            sim.Camera = Camera.Default;
            sim.Camera.Eye = eye;
            sim.Camera.Far = 64;
            // Yaw is taken from the horizontal direction and pitch from the height against the
            // horizontal length. This is the same formula Aim uses.
            sim.Camera.Yaw = MF.Atan2(dir.X, dir.Z);
            sim.Camera.Pitch = MF.Atan2(dir.Y, new Vector2(dir.X, dir.Z).Length());
            // The local player is spawned 3.5 units along +Z from the stage.
            sim.Player.Spawn(stage + Vector3.UnitZ * 3.5f);
            // Runs after the camera is placed, so prewarming uses the framed eye and the 64-unit
            // far plane.
            renderer.Prewarm(sim.World, eye, sim.Camera.Far);
        }

        /// <summary>
        /// A figure counts as unfound when its encounter card shows exactly this literal text.
        /// </summary>
        internal bool IsUnfound(int i) => FigureEncounterCardText(sim, i) == "Nog zoeken";
    }

    private sealed class ToastCapture
    {
        public byte[] toastFrame;
        public byte[] toastImage;
    }

    private sealed class ToastPixel
    {
        public int p;
        public ToastCapture capture;
    }

    /// <summary>
    /// The three probe fields point into two RGBA buffers: q is a byte offset into the captured
    /// frame and pixel.p is an offset into the reference toast image.
    /// </summary>
    private sealed class ToastProbe
    {
        public int q;
        public ToastPixel pixel;
        /// <summary>
        /// Absolute difference of channel c (0 to 2 for RGB) between the frame pixel at q and the
        /// image pixel at pixel.p.
        /// </summary>
        internal int ChannelDelta(int c) => Math.Abs(pixel.capture.toastFrame[q + c] - pixel.capture.toastImage[pixel.p + c]);
    }

    private sealed class SeriesTileFilter
    {
        public FigureSeriesDefinition series;
        /// <summary>
        /// A tile belongs to the series when its first tuple item, the figure index, is in the
        /// series.
        /// </summary>
        internal bool Holds(ValueTuple<int, int, string, string, System.Drawing.Rectangle> tile) => series.Contains(tile.Item1);
    }

    private sealed class ProjectionHarness
    {
        /// <summary>
        /// Profile fields as used here: Item2 is the frame width in pixels and Item3 the height.
        /// </summary>
        public ValueTuple<string, int, int, int> profile;
        public RenderHarness harness;

        /// <summary>
        /// Each vertex is transformed by view times projection, using the frame's aspect ratio,
        /// then divided by W to get NDC. It is mapped to pixels with Y flipped so v grows downward.
        /// An empty mesh returns Rectangle.Empty, which FitsFrame rejects because its width is 0.
        /// </summary>
        internal System.Drawing.Rectangle ProjectBounds(Vector3[] mesh)
        {
            if (mesh.Length == 0) return System.Drawing.Rectangle.Empty;
            Matrix4x4 viewProj = harness.sim.Camera.View * harness.sim.Camera.Proj((float)profile.Item2 / profile.Item3);
            float minU = float.PositiveInfinity,
                  minV = float.PositiveInfinity,
                  maxU = float.NegativeInfinity,
                  maxV = float.NegativeInfinity;
            foreach (Vector3 point in mesh)
            {
                Vector4 clip = Vector4.Transform(new Vector4(point, 1), viewProj);
                float u = (1 + clip.X / clip.W) * profile.Item2 * .5f;
                float v = (1 - clip.Y / clip.W) * profile.Item3 * .5f;
                minU = Math.Min(minU, u);
                minV = Math.Min(minV, v);
                maxU = Math.Max(maxU, u);
                maxV = Math.Max(maxV, v);
            }
            // The margin grows with the frame height but is never below 15 pixels. A height of
            // 1080 gives 1080 / 35 = 30, while 360 gives 10, so 15 is used.
            int margin = Math.Max(15, profile.Item3 / 35);
            return System.Drawing.Rectangle.FromLTRB(
                (int)MF.Floor(minU) - margin, (int)MF.Floor(minV) - margin,
                (int)MF.Ceiling(maxU) + margin, (int)MF.Ceiling(maxV) + margin);
        }

        /// <summary>
        /// True only for a non-empty rectangle that lies wholly inside the profile frame.
        /// </summary>
        internal bool FitsFrame(System.Drawing.Rectangle crop) =>
            crop.Width > 0 && crop.Height > 0 && crop.Left >= 0 && crop.Top >= 0 &&
            crop.Right <= profile.Item2 && crop.Bottom <= profile.Item3;
    }

    private sealed class BuzzHarness
    {
        public OffscreenSurface surface;
        public Entity buzz;
        public int[] wingBoxes;
        public ProjectionHarness projection;

        /// <summary>
        /// Renders twice with the cloud time fixed at 40, so the captured image comes after the
        /// second pass. With the HUD on and two or more local players, the modal overlay is drawn
        /// after each pass.
        /// </summary>
        internal ValueTuple<byte[], Vector3[]> Render(string path = null, bool hud = false)
        {
            RenderHarness harness = projection.harness;
            for (int pass = 0; pass < 2; pass++)
            {
                harness.renderer.SetCloudTimeForHarness(40);
                harness.renderer.RenderPass(surface, harness.sim, hud, 0, 0, projection.profile.Item2,
                    projection.profile.Item3, true, true, 0);
                if (hud && harness.sim.LocalPlayers >= 2)
                    harness.renderer.RenderModalOverlay(surface, harness.sim);
            }
            byte[] image = surface.Capture();
            // Reads the renderer's vertex list through meshField, which must name a List<Vertex>.
            // Only the first EntityBoxVertexCount positions are kept, so the mesh holds just the
            // entity boxes.
            Vector3[] mesh = ((List<Vertex>)harness.meshField.GetValue(harness.renderer))
                .Take(harness.renderer.EntityBoxVertexCount)
                .Select(vertex => vertex.Pos)
                .ToArray();
            if (path != null) SaveRgbaAsPng(image, projection.profile.Item2, projection.profile.Item3, path);
            return (image, mesh);
        }

        /// <summary>
        /// Clears every entity from the simulation for good, so later renders in the same harness
        /// also show no entities.
        /// </summary>
        internal byte[] RenderEmpty()
        {
            projection.harness.sim.Entities.Clear();
            return Render().Item1;
        }

        /// <summary>
        /// True when box i is attached to either wing joint.
        /// </summary>
        internal bool IsWingBox(int i) =>
            buzz.Model.Boxes[i].Joint is ModelJoint.LeftWing or ModelJoint.RightWing;

        /// <summary>
        /// Each box takes 36 consecutive vertices (6 faces, 2 triangles each, 3 vertices per
        /// triangle). Box i therefore starts at i * 36, and this takes the slices for the listed
        /// wing boxes.
        /// </summary>
        internal Vector3[] WingVertices(Vector3[] mesh) =>
            wingBoxes.SelectMany(i => mesh.Skip(i * 36).Take(36)).ToArray();

        /// <summary>
        /// Wing span is the X extent of all wing vertices. It is 0 when no wing boxes are listed or
        /// none have vertices in the mesh.
        /// </summary>
        internal float WingSpan(Vector3[] mesh)
        {
            Vector3[] wings = WingVertices(mesh);
            if (wings.Length == 0) return 0;
            return wings.Max(p => p.X) - wings.Min(p => p.X);
        }
    }

    private sealed class EmptyFrameProbe
    {
        public ValueTuple<byte[], Vector3[]> emptyAfter;
        /// <summary>
        /// Compares one byte against the byte at the same offset in the empty frame captured after
        /// the entities were cleared.
        /// </summary>
        internal bool Differs(byte value, int p) => value != emptyAfter.Item1[p];
    }

    private sealed class PoseProbe
    {
        public FigureActionPose pose;
        public ValueTuple<byte[], Vector3[]> frame;
        public BuzzHarness buzzHarness;

        internal bool MatchesPose(int i)
        {
            ModelBox box = buzzHarness.buzz.Model.Boxes[i];
            // The box's eight corners are placed in world space by the pose, so the rendered box
            // can be compared with where the pose says it should be.
            Vector3[] expectedCorners = EQ.Range(0, 8)
                .Select(corner => pose.WorldPoint(buzzHarness.buzz, box, FigureActionPose.Corner(box, corner)))
                .ToArray();
            Vector3[] vertices = frame.Item2.Skip(i * 36).Take(36).ToArray();
            // Each of the box's vertices must lie within 1e-3 units of some posed corner. A box
            // with fewer than 36 vertices fails.
            return vertices.Length == 36 && vertices.All(vertex =>
                expectedCorners.Any(expected => Vector3.DistanceSquared(expected, vertex) < 1e-06f));
        }
    }

    private sealed class BookHarness
    {
        /// <summary>
        /// ownBook is the book image in its own bw by bh RGBA buffer. nativeBook is a full-frame
        /// capture. rect places the book on screen in NDC.
        /// </summary>
        public int[] ownCounts;
        public int bw;
        public byte[] ownBook;
        public System.Drawing.RectangleF rect;
        public int bh;
        public byte[] nativeBook;
        public BuzzHarness buzzHarness;

        /// <summary>
        /// The card must read the found text with this figure's own count. A count of 3 gives "✓
        /// Gevonden · 3×".
        /// </summary>
        internal bool IsFoundCard(int i) =>
            FigureEncounterCardText(buzzHarness.projection.harness.sim, i) == $"✓ Gevonden · {ownCounts[i]}×";

        /// <summary>
        /// Samples every second pixel of the area in ownBook and keeps only bright pixels, those
        /// whose darkest RGB channel is at least 160. Each kept pixel is mapped into the screen
        /// frame, and a 5×5 neighbourhood there is searched for a pixel whose largest channel
        /// difference is at most 55.
        /// </summary>
        internal bool MatchesNative(System.Drawing.Rectangle area)
        {
            int width = buzzHarness.projection.profile.Item2;
            int height = buzzHarness.projection.profile.Item3;
            int bright = 0;
            int matched = 0;
            for (int y = area.Top; y < area.Bottom; y += 2)
            for (int x = area.Left; x < area.Right; x += 2)
            {
                int p = (y * bw + x) * 4;
                if (Math.Min(ownBook[p], Math.Min(ownBook[p + 1], ownBook[p + 2])) < 160) continue;
                bright++;
                // Maps book coordinates to screen pixels through rect. Width 1920, rect.Left −0.5,
                // rect.Width 1.0, bw 1000 and x 0 give 0.5 * 960 + 0.5 * 1920 / 2000 = 480.48,
                // truncated to 480. rect.Bottom is used as the top edge because NDC Y points up.
                int screenX = (int)((rect.Left + 1f) * width / 2f + (x + .5f) * rect.Width * width / (2 * bw));
                int screenY = (int)((1f - rect.Bottom) * height / 2f + (y + .5f) * rect.Height * height / (2 * bh));
                bool found = false;
                // The outer condition stops the dy loop once a match is found, because the break
                // only leaves the dx loop. Neighbours outside the frame are skipped.
                for (int dy = -2; dy <= 2 && !found; dy++)
                for (int dx = -2; dx <= 2; dx++)
                {
                    int sx = screenX + dx, sy = screenY + dy;
                    if (sx < 0 || sx >= width || sy < 0 || sy >= height) continue;
                    int q = (sy * width + sx) * 4;
                    if (EQ.Range(0, 3).Max(c => Math.Abs(nativeBook[q + c] - ownBook[p + c])) <= 55)
                    {
                        found = true;
                        break;
                    }
                }
                if (found) matched++;
            }
            // Passes only with more than 15 bright samples and at least 75% of them matched. With
            // 20 bright samples, 15 must match.
            return bright > 15 && matched >= bright * .75f;
        }

        /// <summary>
        /// Cells are laid out four per row in ownBook coordinates. Cell 5 is column 1, row 1,
        /// giving a 155×27 area at (94 + 239, 257 + 80) = (333, 337).
        /// </summary>
        internal bool MatchesCell(int cell) =>
            MatchesNative(new System.Drawing.Rectangle(94 + cell % 4 * 239, 257 + cell / 4 * 80, 155, 27));
    }

    private sealed class FigureScenarioHarness
    {
        public Simulation sim;
        public MethodInfo advanceActions;
        public WorldRenderer renderer;
        public Settings settings;
        public Func<FigureSeriesDefinition, bool> seriesFilter;
        internal void SettleActions()
        {
            // Same target time as RenderHarness.SettleActions: the longest remaining action plus
            // one second. Here steps go through advanceActions, and the loop runs until the time
            // left is no longer above zero.
            float seconds = EQ.DefaultIfEmpty(EQ.Select(sim.CaptureFigureActionStates(), action => action.Remaining), 0f).Max() + 1f;
            while (seconds > 0f)
            {
                float step = Math.Min(1f, seconds);
                advanceActions.Invoke(sim, [step]);
                seconds -= step;
            }
        }

        /// <summary>
        /// Slots other than 2, 3 and 4 use the main camera.
        /// </summary>
        internal void Aim(Vector3 eye, Vector3 target, int slot = 1)
        {
            Camera camera = slot switch
            {
                2 => sim.Camera2,
                3 => sim.Camera3,
                4 => sim.Camera4,
                _ => sim.Camera
            };
            Vector3 dir = target - eye;
            camera.Eye = eye;
            camera.Yaw = MF.Atan2(dir.X, dir.Z);
            camera.Pitch = MF.Atan2(dir.Y, new Vector2(dir.X, dir.Z).Length());
            // The updated copy is written back to the slot it came from, so the change to the
            // local camera takes effect.
            if (slot == 2) sim.Camera2 = camera;
            else if (slot == 3) sim.Camera3 = camera;
            else if (slot == 4) sim.Camera4 = camera;
            else sim.Camera = camera;
        }

        internal byte[] RefreshCollection()
        {
            // Asks for a 1010×760 collection image. The sizes passed to the renderer come from the
            // builder's out values, not from the request.
            byte[] collection = BuildCollectionImage(sim, 1010, 760, out int cw, out int ch);
            renderer.SetCollectionImage(collection, cw, ch);
            return collection;
        }

        /// <summary>
        /// A series counts as untouched when the simulation reports zero figures found in it.
        /// </summary>
        internal bool NoneFound(FigureSeriesDefinition s) => sim.FigureSeriesFound(s.Series) == 0;

        internal void Step(int slot, FrameInput input)
        {
            // Only one local player is driven at a time; the main update gets a neutral
            // frame so the other avatars stay quiet.
            if (slot == 1)
                sim.Update(input, 0.02f);
            else
            {
                sim.Update(new FrameInput { HotbarSet = -1 }, 0.02f);
                if (slot == 2) sim.UpdatePlayer2(ref input, 0.02f);
                else if (slot == 3) sim.UpdatePlayer3(ref input, 0.02f);
                else sim.UpdatePlayer4(ref input, 0.02f);
            }
        }

        /// <summary>
        /// Any slot outside 2 to 4 falls back to player one, as CameraFor and SetCamera also do.
        /// </summary>
        internal Player PlayerFor(int slot) => slot switch
        {
            1 => sim.Player,
            2 => sim.Player2,
            3 => sim.Player3,
            4 => sim.Player4,
            _ => sim.Player
        };

        internal Camera CameraFor(int slot) => slot switch
        {
            1 => sim.Camera,
            2 => sim.Camera2,
            3 => sim.Camera3,
            4 => sim.Camera4,
            _ => sim.Camera
        };

        internal void SetCamera(int slot, Camera camera)
        {
            if (slot == 2) sim.Camera2 = camera;
            else if (slot == 3) sim.Camera3 = camera;
            else if (slot == 4) sim.Camera4 = camera;
            else sim.Camera = camera;
        }

        /// <summary>
        /// The eye must be finite, above height 40.02, and inside a non-solid block. Adding the
        /// coordinates makes any NaN or infinity fail the finite test. Floor puts negative
        /// coordinates in the right cell: (−0.5, 41, 2.3) maps to block (−1, 41, 2).
        /// </summary>
        internal bool HasClearView(int slot)
        {
            Camera camera = CameraFor(slot);
            Vector3 e = camera.Eye;
            return float.IsFinite(e.X + e.Y + e.Z) && e.Y > 40.02f &&
                   !BlockRegistry.IsSolid(sim.World.Get((int)MF.Floor(e.X), (int)MF.Floor(e.Y), (int)MF.Floor(e.Z)));
        }
    }

    private sealed class HintCapture
    {
        public byte[] hintFrame;
        public byte[] hintImage;
    }

    private sealed class HintPixel
    {
        public int p;
        public HintCapture capture;
    }

    private sealed class HintProbe
    {
        /// <summary>
        /// Same layout as ToastProbe: q points into the hint frame and pixel.p into the reference
        /// hint image.
        /// </summary>
        public int q;
        public HintPixel pixel;
        internal int ChannelDelta(int c) => Math.Abs(pixel.capture.hintFrame[q + c] - pixel.capture.hintImage[pixel.p + c]);
    }

    private sealed class ViewportHarness
    {
        public ValueTuple<string, int, int, int> profile;
        public FigureScenarioHarness scenario;

        /// <summary>
        /// Renders twice with the cloud time fixed at 40. A single player fills the frame.
        /// Otherwise each slot is drawn into its own viewport with that slot's camera and target
        /// swapped into the main fields. Only the first viewport clears the target.
        /// </summary>
        internal byte[] Capture(string name, [Optional, DefaultParameterValue(true)] bool hud, ref ScenarioEvidence a)
        {
            for (int pass = 0; pass < 2; pass++)
            {
            scenario.renderer.SetCloudTimeForHarness(40);
            if (scenario.sim.LocalPlayers == 1)
                scenario.renderer.RenderPass(a.surface, scenario.sim, hud, 0, 0, profile.Item2, profile.Item3,
                    clearTarget: true, isPrimaryViewport: true);
            else
            {
                Camera mainCamera = scenario.sim.Camera;
                RayHit mainTarget = scenario.sim.Target;
                try
                {
                    for (int slot = 0; slot < scenario.sim.LocalPlayers; slot++)
                    {
                        scenario.sim.Camera = slot switch
                        {
                            1 => scenario.sim.Camera2,
                            2 => scenario.sim.Camera3,
                            3 => scenario.sim.Camera4,
                            _ => mainCamera
                        };
                        scenario.sim.Target = slot switch
                        {
                            1 => scenario.sim.Target2,
                            2 => scenario.sim.Target3,
                            3 => scenario.sim.Target4,
                            _ => mainTarget
                        };
                        System.Drawing.Rectangle view = ViewportFor(slot + 1);
                        scenario.renderer.RenderPass(a.surface, scenario.sim, hud, view.X,
                            view.Y, view.Width, view.Height, clearTarget: slot == 0,
                            isPrimaryViewport: slot == 0, splitPlayerIndex: slot + 1);
                    }
                }
                finally
                {
                    // The main camera and target are put back even if a render throws, so later
                    // steps see player one's view.
                    scenario.sim.Camera = mainCamera;
                    scenario.sim.Target = mainTarget;
                }
                // With the HUD on, the modal overlay goes over all viewports at once.
                if (hud) scenario.renderer.RenderModalOverlay(a.surface, scenario.sim);
            }
            }
            byte[] image = a.surface.Capture();
            // The PNG goes to the evidence folder only when a name is given. The bytes are
            // returned either way.
            if (name != null) SaveRgbaAsPng(image, profile.Item2, profile.Item3, IO.Path.Combine(a.folder, $"{name}.png"));
            return image;
        }

        /// <summary>
        /// Returns false if no screen buttons are active, no button has the label, the centre point
        /// does not map back into the overlay, or another button is hit first. Only then is the
        /// button invoked through the UI router.
        /// </summary>
        internal bool Click(string label)
        {
            if (!PickActiveScreenButtons(scenario.sim, out var buttons, out int uiW, out int uiH)) return false;
            UiButton target = buttons.FirstOrDefault(candidate => candidate.Label == label);
            if (target == null) return false;
            // Aim at the button's centre and map that screen point back through the
            // same screen-to-overlay conversion as a real cursor.
            System.Drawing.RectangleF cover = CenterRect(uiW, uiH, profile.Item2, profile.Item3);
            // CenterRect gives the overlay's placement in NDC. The button centre in overlay units
            // is scaled by that placement into whole screen pixels, as a cursor position would be.
            int screenX = (int)((cover.Left + 1f) * profile.Item2 / 2f +
                (target.Rect.X + target.Rect.Width / 2f) * cover.Width * profile.Item2 / (2 * uiW));
            int screenY = (int)((1f - cover.Bottom) * profile.Item3 / 2f +
                (target.Rect.Y + target.Rect.Height / 2f) * cover.Height * profile.Item3 / (2 * uiH));
            if (!MenuPointToOverlay(scenario.sim, screenX, screenY, uiW, uiH, profile.Item2, profile.Item3,
                    out int overlayX, out int overlayY))
                return false;
            // Controls can overlap; the click only counts if this button is the first hit.
            UiButton button = buttons.FirstOrDefault(candidate => candidate.Rect.Contains(overlayX, overlayY));
            if (!ReferenceEquals(button, target)) return false;
            UiRouter.InvokeButton(scenario.sim, scenario.settings, button);
            return true;
        }

        internal System.Drawing.Rectangle ViewportFor(int slot)
        {
            // As in the game window: four players get a 2x2 grid and two a single column of
            // half-height rows; with three, the first spans the top row and the other two share the
            // bottom row.
            bool lower = scenario.sim.LocalPlayers == 3 && slot > 1;
            // Worked at 1920×1080: with three players, slot 1 is (0, 0, 1920, 540), slot 2 is cell
            // 2 at (0, 540, 960, 540) and slot 3 is cell 3 at (960, 540, 960, 540). With four
            // players, slot 4 is cell 3 at (960, 540, 960, 540).
            int cols = scenario.sim.LocalPlayers == 4 || lower ? 2 : 1;
            int cell = lower ? slot : slot - 1;
            // Capture draws each slot here, with slots numbered from 1. A single player gets the
            // full frame.
            return new(cell % cols * profile.Item2 / cols,
                       cell / cols * (scenario.sim.LocalPlayers >= 2 ? profile.Item3 / 2 : profile.Item3),
                       profile.Item2 / cols, scenario.sim.LocalPlayers >= 2 ? profile.Item3 / 2 : profile.Item3);
        }

        /// <summary>
        /// The hand box centre sits 0.68 forward, 0.4 right and 0.34 down from the eye. Up is
        /// rebuilt from the forward and right vectors, so the box follows the camera's own
        /// orientation.
        /// </summary>
        internal System.Drawing.Rectangle HandBounds(int slot)
        {
            System.Drawing.Rectangle viewport = ViewportFor(slot);
            Camera camera = scenario.CameraFor(slot);
            Vector3 forward = camera.Forward;
            Vector3 right = camera.Right;
            Vector3 up = Vector3.Normalize(Vector3.Cross(forward, right));
            Vector3 centre = camera.Eye + forward * .68f + right * .4f - up * .34f;
            float swing = slot switch
            {
                2 => scenario.sim.HandSwing2,
                3 => scenario.sim.HandSwing3,
                4 => scenario.sim.HandSwing4,
                _ => scenario.sim.HandSwing
            };
            // The swing is capped at 1 and shaped by a sine curve. The hand tilts 0 rad at swing 0
            // or 1 and peaks at 0.7 rad at swing 0.5. Forward and up are rotated by that angle.
            float pitch = MF.Sin(MF.Min(swing, 1) * MF.PI) * .7f;
            Vector3 handForward = forward * MF.Cos(pitch) + up * MF.Sin(pitch);
            Vector3 handUp = -forward * MF.Sin(pitch) + up * MF.Cos(pitch);
            Matrix4x4 viewProj = camera.View * camera.Proj((float)viewport.Width / viewport.Height);
            float minU = float.PositiveInfinity,
                  minV = float.PositiveInfinity,
                  maxU = float.NegativeInfinity,
                  maxV = float.NegativeInfinity;
            // Project the eight corners of the swung hand box into this slot's viewport.
            for (int corner = 0; corner < 8; corner++)
            {
                // Bits 4, 2 and 1 of the corner index pick the sign along right, hand-up and
                // hand-forward. This covers all eight corners of a box with 0.075 half-extents.
                Vector3 offset = right * ((corner & 4) == 0 ? -.075f : .075f) +
                                handUp * ((corner & 2) == 0 ? -.075f : .075f) +
                                handForward * ((corner & 1) == 0 ? -.075f : .075f);
                Vector4 clip = Vector4.Transform(new Vector4(centre + offset, 1), viewProj);
                float u = viewport.Left + (1 + clip.X / clip.W) * viewport.Width * .5f;
                float v = viewport.Top + (1 - clip.Y / clip.W) * viewport.Height * .5f;
                minU = Math.Min(minU, u);
                maxU = Math.Max(maxU, u);
                minV = Math.Min(minV, v);
                maxV = Math.Max(maxV, v);
            }
            // Adds a 3-pixel margin and clips the result to the slot's viewport.
            return System.Drawing.Rectangle.Intersect(viewport, System.Drawing.Rectangle.FromLTRB(
                (int)MF.Floor(minU) - 3, (int)MF.Floor(minV) - 3,
                (int)MF.Ceiling(maxU) + 3, (int)MF.Ceiling(maxV) + 3));
        }

        /// <summary>
        /// Counts pixels that differ from the empty frame inside the slot's viewport. If a region
        /// is given, only its overlap with the viewport is counted.
        /// </summary>
        internal int CountChanged(byte[] rendered, byte[] empty, int slot, System.Drawing.Rectangle? region = null)
        {
            System.Drawing.Rectangle viewport = ViewportFor(slot);
            System.Drawing.Rectangle bounds = region.HasValue ? System.Drawing.Rectangle.Intersect(viewport, region.Value) : viewport;
            int changed = 0;
            for (int y = bounds.Top; y < bounds.Bottom; y++)
            for (int x = bounds.Left; x < bounds.Right; x++)
            {
                int p = (y * profile.Item2 + x) * 4;
                if (PixelsDiffer(rendered, empty, p)) changed++;
            }
            return changed;
        }

        /// <summary>
        /// Marks a copy of the frame: changed pixels turn red, then the hand rectangle's one-pixel
        /// border turns cyan. The border is drawn second, so it stays visible over red. Alpha bytes
        /// are left as rendered.
        /// </summary>
        internal void SaveHandProbe(byte[] rendered, byte[] empty, int slot, System.Drawing.Rectangle hand, string name,
            ref ScenarioEvidence a)
        {
            System.Drawing.Rectangle viewport = ViewportFor(slot);
            byte[] marked = (byte[])rendered.Clone();
            for (int y = viewport.Top; y < viewport.Bottom; y++)
            for (int x = viewport.Left; x < viewport.Right; x++)
            {
                int p = (y * profile.Item2 + x) * 4;
                if (PixelsDiffer(rendered, empty, p))
                {
                    marked[p] = 255;
                    marked[p + 1] = 0;
                    marked[p + 2] = 0;
                }
                if (hand.Contains(x, y) && (x == hand.Left || x == hand.Right - 1 || y == hand.Top ||
                    y == hand.Bottom - 1))
                {
                    marked[p] = 0;
                    marked[p + 1] = 255;
                    marked[p + 2] = 255;
                }
            }
            SaveRgbaAsPng(marked, profile.Item2, profile.Item3,
                IO.Path.Combine(a.folder, $"{name}-hand-probe.png"));
        }
    }

    private sealed class FigureSeriesHarness
    {
        public FigureSeriesDefinition series;
        public ViewportHarness viewport;

        internal bool IsOtherSeries(FigureSeriesDefinition s) => s.Series != series.Series;

        internal bool SelectCell(int cell)
        {
            // Figures in a series are numbered from its Start, so cell 0 is the first figure of
            // the series.
            int figure = series.Start + cell;
            bool pressed = viewport.Click(Models.WorldFigureNames[figure]);
            // The collection image is rebuilt even when the click fails. Success needs both the
            // click and the panel state's selection to be this figure.
            viewport.scenario.RefreshCollection();
            return pressed && Program.PanelStates.GetOrCreateValue(viewport.scenario.sim).FigureSelection == figure;
        }

        /// <summary>
        /// Same test as IsOtherSeries.
        /// </summary>
        internal bool IsDifferentSeries(FigureSeriesDefinition s) => s.Series != series.Series;
    }

    private sealed partial class FigureButtonHarness
    {
        public UiButton[] buttons;
        public System.Drawing.RectangleF modalRect;
        public FigureSeriesHarness seriesHarness;

        /// <summary>
        /// Each figure name must label exactly one button.
        /// </summary>
        internal bool HasSingleButton(int i) => buttons.Count(b => b.Label == Models.WorldFigureNames[i]) == 1;
        /// <summary>
        /// A series is hidden when none of its figures has a button.
        /// </summary>
        internal bool SeriesHidden(FigureSeriesDefinition s) => EQ.Range(s.Start, s.Count).All(HasNoButton);
        internal bool HasNoButton(int i) => buttons.All(b => b.Label != Models.WorldFigureNames[i]);
        /// <summary>
        /// Compares button b at index i only with buttons after it, so each pair is tested once.
        /// </summary>
        internal IEnumerable<bool> Overlaps(UiButton b, int i) => EQ.Skip(buttons, i + 1).Select(other => b.Rect.IntersectsWith(other.Rect));
    }
}
