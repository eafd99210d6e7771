/*
 * Supplies the scene helpers for an offscreen UI check harness. The pause scope resets the
 * simulation to a fixed pause state, lets a callback arrange a backup-menu scenario, and renders
 * it in one full view or four split views. It then saves a PNG and records pass/fail checks on
 * button layout, label fit and modal visibility. The menu-click scene snapshots a block region,
 * resets the player, and clicks buttons by mapping overlay rectangles to screen points and back.
 * LaneWriter samples paths to a text stream, and LaneBoundsFilter tests boxes against a rectangle
 * offset by that writer's origin. Tallies are passed by ref so counts add up across calls.
 */
using System.Numerics;
using ValteTor.Core;
using ValteTor.Render;
namespace ValteTor.Game;

internal static partial class Program
{
    private sealed partial class WorldBackupPauseScope
    {
        public Simulation sim;
        public WorldRenderer renderer;
        public WorldBackupSession session;
        public WorldBackupInfo chosen;
        public List<WorldBackupInfo> fixtures;

        /// <summary>
        /// Resets LAN role, pause page, player count and any pending restore before calling
        /// arrange, so each scenario starts from the same state and arrange's changes are the ones
        /// captured. The built pause image goes to the renderer and is also kept as the reference
        /// for the pixel comparison further down.
        /// </summary>
        internal void CaptureScreen(string name, Action arrange, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(1)] int players, ref BackupCheckResults tally, ref BackupScreenProfile scope, ref BackupScreenOutput output)
        {
            AuditAllesDicht(sim);
            sim.SetLanRaceRole(false, false, 1, 0L);
            sim.PauseOpen = true;
            sim.PausePage = 7;
            sim.LocalPlayers = players;
            session.CancelRestore();
            arrange();
            var image = BuildPauseImage(sim, PauseWidth, PauseHeight(sim), out var imageWidth, out var imageHeight);
            renderer.SetPauseImage(image, imageWidth, imageHeight);
            var buttons = _pauseButtons.ToArray();
            RecordBackupCheck(scope.profile.Item1 + "/" + name + "-buttons-in-bounds",
                buttons.All(button => button.Rect.Left >= 0 && button.Rect.Top >= 0 && button.Rect.Right <= imageWidth && button.Rect.Bottom <= imageHeight),
                ref tally);
            // Builds every unordered pair (i, j) with j after i, so each pair of buttons is tested
            // for intersection exactly once.
            RecordBackupCheck(scope.profile.Item1 + "/" + name + "-buttons-no-overlap",
                !buttons.SelectMany((button, i) => buttons.Skip(i + 1).Select(other => (button, other))).Any(pair => pair.button.Rect.IntersectsWith(pair.other.Rect)),
                ref tally);
            using (var bitmap = new System.Drawing.Bitmap(imageWidth, imageHeight))
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                RecordBackupCheck(scope.profile.Item1 + "/" + name + "-button-labels-fit", buttons.All(button =>
                {
                    // A LabelFontPt of zero or less falls back to 18 pt, and a label must leave 12
                    // px of width and 6 px of height spare.
                    using var font = new System.Drawing.Font(EmojiFontFamily, button.LabelFontPt > 0f ? button.LabelFontPt : 18f, System.Drawing.FontStyle.Bold);
                    var size = MeasureStringSafe(graphics, button.Label, font);
                    return size.Width <= button.Rect.Width - 12 && size.Height <= button.Rect.Height - 6;
                }), ref tally);
            }
            // Prefers the button marked DefaultFocus, then the first button; with no buttons the
            // focus is null and the hover rectangle becomes default.
            var focus = buttons.FirstOrDefault(button => button.DefaultFocus) ?? buttons.FirstOrDefault();
            var modal = CenterRect(imageWidth, imageHeight, scope.profile.Item4, scope.profile.Item5);
            sim.PointerVisible = false;
            // Maps the image-space rectangle into the modal's NDC rectangle and flips y, because
            // image rows grow downward and modal.Top is the lower NDC edge. For example, with
            // imageHeight 400 and Rect.Bottom 100, the lower edge lands 0.75 of the modal height
            // above modal.Top.
            sim.HoveredButtonRectNdc = focus != null
                ? (modal.Left + focus.Rect.Left * modal.Width / imageWidth,
                    modal.Top + (imageHeight - focus.Rect.Bottom) * modal.Height / imageHeight,
                    modal.Left + focus.Rect.Right * modal.Width / imageWidth,
                    modal.Top + (imageHeight - focus.Rect.Top) * modal.Height / imageHeight)
                : default;
            if (players == 1)
            {
                renderer.RenderPass(output.surface, sim, true, 0, 0, scope.profile.Item4, scope.profile.Item5, true, true, 0);
            }
            else
            {
                // The loop below overwrites Camera and Target for each quadrant, so the originals
                // are saved and restored in finally even if a render pass throws.
                var savedCamera = sim.Camera;
                var savedTarget = sim.Target;
                try
                {
                    // Any player count other than 1 renders all four quadrants. The column is view
                    // % 2 and the row is view / 2, so view 3 is drawn at (width/2, height/2).
                    for (var view = 0; view < 4; view++)
                    {
                        sim.Camera = view switch
                        {
                            1 => sim.Camera2,
                            2 => sim.Camera3,
                            3 => sim.Camera4,
                            _ => savedCamera,
                        };
                        sim.Target = view switch
                        {
                            1 => sim.Target2,
                            2 => sim.Target3,
                            3 => sim.Target4,
                            _ => savedTarget,
                        };
                        renderer.RenderPass(output.surface, sim, true,
                            view % 2 * (scope.profile.Item4 / 2), view / 2 * (scope.profile.Item5 / 2),
                            scope.profile.Item4 / 2, scope.profile.Item5 / 2,
                            view == 0, view == 0, view + 1);
                    }
                }
                finally
                {
                    sim.Camera = savedCamera;
                    sim.Target = savedTarget;
                }
                // The modal is drawn once over the finished split view rather than inside each
                // quadrant pass.
                renderer.RenderModalOverlay(output.surface, sim);
            }
            var pixels = output.surface.Capture();
            SaveRgbaAsPng(pixels, scope.profile.Item4, scope.profile.Item5, Path.Combine(output.profileDirectory, name + ".png"));
            var matchingSamples = 0;
            // Samples points 18 px inside the midpoint of each edge of the pause image.
            foreach (var (sampleX, sampleY) in new[] { (18, imageHeight / 2), (imageWidth - 18, imageHeight / 2), (imageWidth / 2, 18), (imageWidth / 2, imageHeight - 18) })
            {
                // Converts the image point to a screen pixel through the modal's NDC rectangle.
                // For example, with modal.Left -0.5, modal.Width 1, a screen width of 800 and an
                // image width of 400, sampleX 18 maps to 200 + 36 = 236, clamped to the surface.
                var screenX = Math.Clamp((int)((modal.Left + 1f) * scope.profile.Item4 / 2f + sampleX * modal.Width * scope.profile.Item4 / (2 * imageWidth)), 0, scope.profile.Item4 - 1);
                var screenY = Math.Clamp((int)((1f - modal.Bottom) * scope.profile.Item5 / 2f + sampleY * modal.Height * scope.profile.Item5 / (2 * imageHeight)), 0, scope.profile.Item5 - 1);
                // Both buffers are RGBA, 4 bytes per pixel, and only the first three channels are
                // compared, with a tolerance of 38 per channel.
                var actual = (screenY * scope.profile.Item4 + screenX) * 4;
                var expected = (sampleY * imageWidth + sampleX) * 4;
                if (Enumerable.Range(0, 3).Max(channel => Math.Abs(pixels[actual + channel] - image[expected + channel])) <= 38)
                    matchingSamples++;
            }
            RecordBackupCheck(scope.profile.Item1 + "/" + name + "-modal-visible",
                matchingSamples == 4 && (focus == null || HasFocusBorder(pixels, scope.profile.Item4, scope.profile.Item5, sim.HoveredButtonRectNdc)),
                ref tally);
        }

        /// <summary>
        /// These methods are arrange callbacks for CaptureScreen. The page number is stored per
        /// simulation through WorldBackupsPages.
        /// </summary>
        internal void SelectChosenOnFirstPage()
        {
            session.Select(chosen.Id);
            WorldBackupsPages.GetOrCreateValue(sim).Page = 0;
        }

        internal void RequestChosenRestore()
        {
            session.Select(chosen.Id);
            session.RequestRestore();
        }

        internal void ShowSecondPage()
        {
            WorldBackupsPages.GetOrCreateValue(sim).Page = 1;
        }

        /// <summary>
        /// Needs at least one entry in fixtures.
        /// </summary>
        internal void SelectFirstFixtureOnSecondPage()
        {
            session.Select(fixtures[0].Id);
            WorldBackupsPages.GetOrCreateValue(sim).Page = 1;
        }

        /// <summary>
        /// CaptureScreen clears the LAN role before each arrange, so the host or guest role set
        /// here lasts only for that capture.
        /// </summary>
        internal void SelectChosenAsLanHost()
        {
            session.Select(chosen.Id);
            sim.SetLanRaceRole(true, false, 1, 0L);
        }

        internal void SelectChosenAsLanGuest()
        {
            session.Select(chosen.Id);
            sim.SetLanRaceRole(false, true, 1, 0L);
        }

        internal void ShowFirstPage()
        {
            WorldBackupsPages.GetOrCreateValue(sim).Page = 0;
        }
    }

    /// <summary>
    /// ox and oz are not used by WritePath; LaneBoundsFilter reads them as the lane origin.
    /// </summary>
    private sealed class LaneWriter
    {
        public StreamWriter output;
        public int ox;
        public int oz;

        internal void WritePath(IReadOnlyList<Vector2> points, bool loop)
        {
            // A looped path adds a closing segment from the last point back to the first, while an
            // open path has Count - 1 segments. An empty list writes nothing either way.
            for (var i = 0; i < (loop ? points.Count : points.Count - 1); i++)
            {
                var from = points[i];
                var to = points[(i + 1) % points.Count];
                // Takes about one sample per unit of length. A segment 3.7 long gives 3 samples at
                // t = 0, 1/3 and 2/3. A segment's end point is only written as the next segment's
                // start, so the final point of an open path is never written.
                var steps = Math.Max(1, (int)Vector2.Distance(from, to));
                for (var step = 0; step < steps; step++)
                {
                    var point = Vector2.Lerp(from, to, (float)step / steps);
                    output.WriteLine($"lane {point.X:0.0} {point.Y:0.0}");
                }
            }
        }
    }

    private sealed class LaneBoundsFilter
    {
        public int[] bounds;
        public LaneWriter lanes;

        internal bool Overlaps((Vector3 Min, Vector3 Max) box)
        {
            // bounds holds min X, min Z, max X and max Z relative to the origin. The rectangle is
            // widened by 2 on every side, and touching edges count as overlap.
            return box.Max.X >= lanes.ox + bounds[0] - 2 && box.Min.X <= lanes.ox + bounds[2] + 2
                && box.Max.Z >= lanes.oz + bounds[1] - 2 && box.Min.Z <= lanes.oz + bounds[3] + 2;
        }
    }

    /// <summary>
    /// Counts the check, counts a failure when ok is false, and writes the same result line to the
    /// report and the console.
    /// </summary>
    private static void RecordMenuClickCheck(bool ok, string name, ref MenuClickTally tally)
    {
        tally.checks++;
        if (!ok) tally.failures++;
        string line = name + ": " + (ok ? "OK" : "FAIL");
        tally.report.AppendLine(line);
        Console.WriteLine(line);
    }

    private sealed class MenuClickScene
    {
        public Simulation sim;
        public Camera observer;
        public WorldRenderer renderer;
        public Settings settings;

        /// <summary>
        /// Copies the inclusive box x 189–211, y 32–62, z 189–219 around the spawn point, which is
        /// 23 × 31 × 31 = 22,103 cells.
        /// </summary>
        internal Dictionary<(int, int, int), BlockType> SnapshotBlocks()
        {
            var blocks = new Dictionary<(int, int, int), BlockType>();
            for (var z = 189; z <= 219; z++)
            {
                for (var x = 189; x <= 211; x++)
                {
                    for (var y = 32; y <= 62; y++)
                    {
                        blocks.Add((x, y, z), sim.World.Get(x, y, z));
                    }
                }
            }
            return blocks;
        }

        internal int CountChangedBlocks(Dictionary<(int, int, int), BlockType> before)
        {
            return before.Count(cell => sim.World.Get(cell.Key.Item1, cell.Key.Item2, cell.Key.Item3) != cell.Value);
        }

        /// <summary>
        /// Spawn has to come before the camera copies the player's eye, or the camera would keep
        /// the previous eye position.
        /// </summary>
        internal void ResetScene()
        {
            AuditAllesDicht(sim);
            sim.Player.Spawn(new Vector3(200.5f, 40f, 200.5f));
            sim.Camera = Camera.Default;
            sim.Camera.Eye = sim.Player.Eye;
            sim.Camera.Yaw = 0f;
            sim.Camera.Pitch = 0f;
            sim.Entities.Clear();
            sim.Particles.Clear();
            sim.Time.Day = 0.5f;
        }

        /// <summary>
        /// Records two checks: the label must be found on the expected active screen, and the
        /// computed click point must hit that same button instance. It returns false when either
        /// lookup yields nothing.
        /// </summary>
        internal bool ClickButton(string label, ScreenId expectedScreen, ref MenuClickTally tally, ref MenuClickProfile scope)
        {
            var button = PickActiveScreenButtons(sim, out var buttons, out var overlayWidth, out var overlayHeight)
                ? buttons.FirstOrDefault(candidate => candidate.Label == label)
                : null;
            RecordMenuClickCheck(button != null && UiRouter.Active(sim) == expectedScreen, scope.profile.Item1 + "/registered-visible-button-" + label, ref tally);
            if (button == null)
                return false;
            var bounds = MenuScreenBounds(expectedScreen, overlayWidth, overlayHeight, scope.profile.Item2, scope.profile.Item3);
            // Clicks the button's centre, scaled from overlay pixels to screen bounds, with long
            // arithmetic so the product cannot overflow int. For example, Left 100 and Width 40
            // give 120, which becomes bounds.Left + 240 when the bounds are twice as wide as the
            // overlay.
            var clickX = bounds.Left + (int)((long)(button.Rect.Left + button.Rect.Width / 2) * bounds.Width / overlayWidth);
            var clickY = bounds.Top + (int)((long)(button.Rect.Top + button.Rect.Height / 2) * bounds.Height / overlayHeight);
            var hit = MenuPointToOverlay(sim, clickX, clickY, overlayWidth, overlayHeight, scope.profile.Item2, scope.profile.Item3, out var overlayX, out var overlayY)
                ? buttons.FirstOrDefault(candidate => candidate.Rect.Contains(overlayX, overlayY))
                : null;
            RecordMenuClickCheck(ReferenceEquals(hit, button), scope.profile.Item1 + "/actual-click-coordinate-" + label, ref tally);
            if (hit == null)
                return false;
            // Invokes whichever button was hit, even when the check above recorded a mismatch.
            UiRouter.InvokeButton(sim, settings, hit);
            return true;
        }
    }

    private sealed class MenuCaptureScope
    {
        public OffscreenSurface surface;
        public string folder;
        public int bw;
        public int bh;
        public MenuClickScene scene;

        /// <summary>
        /// Renders two passes with cloud time set to 40 before each and captures only the surface
        /// left by the second. The camera is switched to the observer first, replacing the
        /// simulation's current camera.
        /// </summary>
        internal byte[] Capture(string name, ref MenuClickProfile scope)
        {
            scene.sim.Camera = scene.observer;
            for (var pass = 0; pass < 2; pass++)
            {
                scene.renderer.SetCloudTimeForHarness(40f);
                scene.renderer.RenderPass(surface, scene.sim, true, 0, 0, scope.profile.Item2, scope.profile.Item3, true, true, 0);
            }
            var pixels = surface.Capture();
            SaveRgbaAsPng(pixels, scope.profile.Item2, scope.profile.Item3, Path.Combine(folder, name + ".png"));
            return pixels;
        }

        internal bool IsInBounds(UiButton button)
        {
            // Uses bw and bh as the overlay size, with inclusive right and bottom limits.
            return button.Rect.Left >= 0 && button.Rect.Top >= 0 && button.Rect.Right <= bw && button.Rect.Bottom <= bh;
        }
    }
}
