/*
 * Runs a render smoke test that builds a small flat test world with a pond and places the first
 * sixteen world figures in it. It renders that world offscreen at a full-HD profile and a 5K
 * profile, and compares captured RGBA frames against the UI pictures that were drawn into them.
 * For each profile one simulation is driven through the figure album, HUD route cards, the
 * navigation rest cycle, swimming and boating, a real encounter, host-to-guest snapshots and every
 * card action, reaching some private simulation members by reflection. The local helpers share
 * that profile's simulation, renderer and surface, and viewportW and viewportH always hold the
 * layout of the last RenderCurrentScene call. Every check appends an OK or FAIL line to a report
 * that is saved as report.txt and printed; the return value is 1 when any check failed or an
 * exception stopped the run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ValteTor.Render;
namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Returns 0 only when every check passed and no exception escaped; outputDirectory may carry
    /// surrounding spaces and quotes, which are trimmed before the path is made absolute.
    /// </summary>
    private static int RunFiguresRenderSmoke(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        // Trimming spaces first and then quotes lets a pasted argument such as " \"C:\\out\" "
        // resolve to the bare folder.
        string folder = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(folder);
        var report = new StringBuilder();
        // Running totals; the catch block adds one more failure for an exception, and the final
        // report line prints both counts.
        int checks = 0, failures = 0;
        // Its parameters shadow the outer counters, so each caller passes ref checks and ref
        // failures explicitly; every call adds exactly one check and one report line ending in OK
        // or FAIL.
        void Check(bool ok, string label, ref int checks, ref int failures)
        {
            checks++;
            if (!ok) failures++;
            report.AppendLine(label + ": " + (ok ? "OK" : "FAIL"));
        }
        try
        {
            // The device and renderer are shared by both profiles; only the surface, simulation
            // and UI viewport context are rebuilt per profile.
            using var device = new GraphicsDevice(new ValteTor.Core.TextureAtlas(1, ValteTor.Core.WorldEdition.Classic), false);
            using var renderer = new WorldRenderer(device) { FarBoats = false, ShowFirstPersonHand = false };
            report.AppendLine("device=" + (device.IsWarp ? "WARP" : "HardwareD3D11"));
            // A WARP software device is reported as a failed check, but the run continues so the
            // rest of the report is still produced.
            Check(!device.IsWarp, "hardware-d3d11", ref checks, ref failures);
            // One Settings instance is handed to every UiRouter.InvokeButton call below.
            var settings = new ValteTor.Core.Settings();
            // Two profiles: 1920x1080 at 96 dpi and 5120x2880 at 192 dpi; each gets its own
            // subfolder for saved frames.
            foreach (var (name, width, height, dpi) in new[] { ("fullhd", 1920, 1080, 96), ("5k", 5120, 2880, 192) })
            {
                var profileFolder = Path.Combine(folder, name); Directory.CreateDirectory(profileFolder);
                // A fresh simulation with a fixed seed per profile keeps both profiles' world and
                // figure state independent of each other.
                var sim = new ValteTor.Core.Simulation(20261007, 96, 3, edition: ValteTor.Core.WorldEdition.Classic)
                { WelcomeOpen = false, DistantTerrain = false };
                AuditAllesDicht(sim);
                // Removing every entity, docked boat, vehicle and the discovery helper leaves a
                // scene in which only the test figures and players can change pixels.
                sim.Entities.Clear(); sim.DockedBoats.Clear();
                sim.AirplaneAlive = sim.HelicopterAlive = sim.RocketAlive = sim.BalloonAlive = sim.TrainCartAlive = false;
                sim.BoatAlive = false;
                sim.DiscoveryHelperEnabled = false;
                // Clear weather that is locked and a fixed time of day keep lighting identical
                // between the frames that are later compared pixel by pixel.
                sim.Weather.ForceState(ValteTor.Core.Weather.Kind.Clear); sim.Weather.Locked = true; sim.Time.Day = 0.5f;
                // Origin is the corner of the 65x65 test area; columns with x >= TZ and z >= PZ
                // form the pond, the rest is dry ground.
                const int Origin = 160, TZ = 204, PZ = 194;
                // The area is made available before the triple loop writes every block from Origin
                // to Origin + 64 inclusive on both axes.
                sim.World.EnsureArea(Origin, Origin, Origin + 64, Origin + 64);
                for (int x0 = Origin; x0 <= Origin + 64; x0++)
                for (int z0 = Origin; z0 <= Origin + 64; z0++)
                for (int y0 = 0; y0 < sim.World.Height; y0++)
                    sim.World.Set(x0, y0, z0, x0 >= TZ && z0 >= PZ
                        ? (y0 <= 31 ? ValteTor.Core.BlockType.Sand : y0 <= 40 ? ValteTor.Core.BlockType.Water : ValteTor.Core.BlockType.Air)
                        : (y0 < 39 ? ValteTor.Core.BlockType.Dirt : y0 == 39 ? ValteTor.Core.BlockType.Grass : ValteTor.Core.BlockType.Air));
                // Figures are laid on a 4x4 grid 6 blocks apart: figure i stands at x = 172.5 + (i
                // % 4) * 6, z = 172.5 + (i / 4) * 6, so figure 5 is at (178.5, 40, 178.5); all lie
                // on dry ground west of the pond.
                var figures = ValteTor.Core.Models.WorldFigures.Take(16)
                    .Select((m, i) => new ValteTor.Core.Entity(new Vector3(Origin + 12.5f + (i % 4) * 6f, 40f, Origin + 12.5f + (i / 4) * 6f), m, 20261007 + i * 997, false) { NetworkId = 100 + i }).ToArray();
                sim.Entities.AddRange(figures);
                // All four local players are spawned side by side one block apart, so later
                // split-screen renders have a valid player for every view.
                sim.Player.Spawn(new Vector3(Origin + 38.5f, 40f, Origin + 28.5f));
                sim.Player2.Spawn(new Vector3(Origin + 39.5f, 40f, Origin + 28.5f)); sim.Player3.Spawn(new Vector3(Origin + 40.5f, 40f, Origin + 28.5f)); sim.Player4.Spawn(new Vector3(Origin + 41.5f, 40f, Origin + 28.5f));
                // The save string ends with one entry per figure, as index,x,y,z separated by
                // semicolons; the R format with invariant culture writes each float so it parses
                // back to the same value.
                string saved = "1|198.5,40,188.5|65535|" +
                    string.Join(";", figures.Select((e, i) => FormattableString.Invariant($"{i},{e.Pos.X:R},{e.Pos.Y:R},{e.Pos.Z:R}"))) + ";";
                Check(sim.RestoreFigureHuntSave(saved), name + "/valid-persisted-native-stage-homes", ref checks, ref failures);
                // Writes 3600 into the private field _figurePresenceTimer by reflection; the
                // null-forgiving operator makes a renamed field surface as an exception that the
                // catch block reports.
                typeof(ValteTor.Core.Simulation).GetField("_figurePresenceTimer", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(sim, 3600f);
                // FiguresTotal is expected to be 38 although only sixteen figures are spawned, and
                // nothing may count as found yet.
                Check(figures.Length == 16 && sim.FiguresTotal == 38 && sim.FiguresFound == 0, name + "/sixteen-unfound-real-figures", ref checks, ref failures);
                // Height is the highest box top times the entity's scale; the tallest spawned
                // figure must be index 1.
                Check(figures.Select((e, i) => new { i, height = e.Model.Boxes.Max(box => box.Max.Y) * e.Scale }).MaxBy(e => e.height).i == 1,
                    name + "/Buzz-is-tallest-actual-spawned-model", ref checks, ref failures);
                // A margin check on unscaled heights: 0.85 times figure 1's height must exceed 1.2
                // times every other height, i.e. figure 1 must be more than about 1.41 times as
                // tall; if the next tallest is 2.0, it needs more than 2.82.
                float buzzMin = figures[1].Model.Boxes.Max(box => box.Max.Y) * 0.85f;
                float otherMax = figures.Where((_, i) => i != 1).Max(e => e.Model.Boxes.Max(box => box.Max.Y) * 1.2f);
                Check(buzzMin > otherMax, name + $"/Buzz-minimum-height={buzzMin:F3}-exceeds-other-maximum={otherMax:F3}", ref checks, ref failures);

                // The figures already stand in the entity list, so ensuring figures near the
                // player must reuse those same instances, positions and network ids instead of
                // spawning new ones.
                sim.EnsureWorldFiguresNear(sim.Player.Position);
                Check(figures.All(e => sim.Entities.Contains(e)) &&
                        Enumerable.Range(0, 16).All(i => sim.FigureEntity(i) == figures[i] && sim.FigureWorldPosition(i) == figures[i].Pos &&
                        sim.FigureNetworkId(i) == 100 + i),
                    name + "/existing-Disney-figures-are-reused-with-new-series", ref checks, ref failures);

                // The UI viewport context and scale are global renderer state; the finally block
                // resets them after both profiles.
                WorldRenderer.SetUiViewportContext(width, height, width, height, dpi);
                WorldRenderer.UiScale = 1f;
                using var surface = new OffscreenSurface(device, width, height);
                // These locals are written by RenderCurrentScene and PrepareHud and read by the
                // pixel helpers; advanceActions is assigned later and used by FinishFigureActions.
                int viewportW = width, viewportH = height, primaryCompassArrows = 0, selectedW = 0, selectedH = 0;
                MethodInfo? advanceActions = null;
                // Split-screen labels exist for players 2 to 4 only; player 1 has none.
                for (int i = 2; i <= 4; i++)
                {
                    var bytes = BuildSplitLabelImage(i, out int lw, out int lh);
                    renderer.SetSplitLabelImage(i, bytes, lw, lh);
                }
                // The per-figure 3D checks render a single full-window view.
                sim.LocalPlayers = 1;
                for (int i = 0; i < figures.Length; i++)
                {
                    var e = figures[i];
                    string prefix = name + "/model-" + i + "-" + e.Model.Name;
                    // Each figure must be the same entity the simulation reports for its index,
                    // stand safely on the ground and be an animated, non-stationary walker.
                    Check(sim.FigureEntity(i) == e && sim.FigureWorldPosition(i) == e.Pos &&
                        sim.FigureNetworkId(i) == 100 + i &&
                        e.IsGroundPoseSafe(sim.World, e.Pos, e.Yaw, 4f) && e.Model.Animated &&
                        e.Model.Behavior == ValteTor.Core.Behavior.Walk && !e.Stationary,
                        prefix + "/live-grounded-walker", ref checks, ref failures);
                    var basePos = e.Pos;
                    // Fixed values go into the private fields _timer, _vx and _vz by reflection,
                    // so the walk step below can be expected to move the figure.
                    foreach (var (field, value) in new (string Field, float Value)[] {
                        ("_timer", 600), ("_vx", 0.6f), ("_vz", 0.8f) })
                    {
                        typeof(ValteTor.Core.Entity).GetField(field,
                            BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(e, value);
                    }
                    // A 0.001 second update settles yaw and phase, which are recorded; the
                    // position is put back so the base render shows the figure at its start point.
                    e.Update(sim.World, 0.001f); float baseYaw = e.Yaw, basePhase = e.Phase; e.Pos = basePos;
                    // With only this figure in the entity list, the renderer's draw candidate
                    // count must be 1 and every changed pixel belongs to this figure.
                    sim.Entities.Clear(); sim.Entities.Add(e);
                    float figureHeight = e.Model.Boxes.Max(box => box.Max.Y) * e.Scale;
                    // The camera aims at 48 percent of the figure's height from a point 5.5 units
                    // along x and 1.2 along z, raised to 75 percent of the height but at least
                    // 1.4.
                    var target = basePos + Vector3.UnitY * figureHeight * 0.48f;
                    const float distance = 5.5f;
                    AimAt(basePos + new Vector3(distance, MathF.Max(1.4f, figureHeight * 0.75f), 1.2f), target);
                    // Spaces in the model name become hyphens in the file name; the composite
                    // sheet below loads these exact files again.
                    var baseBytes = RenderCurrentScene($"figure-{i}-{e.Model.Name.Replace(' ', '-')}-3d", false);
                    int actualBoxVertices = renderer.EntityBoxVertexCount;
                    // Each box is drawn as 36 vertices (6 faces of 2 triangles of 3 vertices), so
                    // a model of 10 boxes must yield exactly 360.
                    Check(renderer.EntityDrawCandidateCount == 1 && actualBoxVertices == e.Model.Boxes.Length * 36,
                        prefix + "/actual-box-vertices=" + actualBoxVertices, ref checks, ref failures);
                    // The step is chosen so that dt times PhaseSpeed equals pi/18; with PhaseSpeed
                    // 10 that is about 0.01745 seconds.
                    e.Update(sim.World, MathF.PI / (18f * e.PhaseSpeed));
                    float moved = Vector3.Distance(basePos, e.Pos);
                    Check(moved > .05f && e.Moving && e.Phase > basePhase && e.IsGroundPoseSafe(sim.World, e.Pos, e.Yaw, 4f),
                        prefix + "/real-walk-moved=" + moved.ToString("F3"), ref checks, ref failures);
                    // Position and yaw go back to the base values while the advanced phase is
                    // kept, so the gait render differs from the base render only in pose.
                    e.Pos = basePos; e.Yaw = baseYaw;
                    var gaitBytes = RenderCurrentScene(name == "fullhd" ? $"figure-{i}-walking" : null, false);
                    // The target is projected with the same view and projection the renderer uses;
                    // dividing by W gives NDC, and the measure box spans 0.25 either side in x and
                    // 0.45 in y around it.
                    var clip = Vector4.Transform(new Vector4(target, 1), sim.Camera.View * sim.Camera.Proj((float)width / height));
                    float ndcX = clip.X / clip.W, ndcY = clip.Y / clip.W;
                    var measureRect = (ndcX - .25f, ndcY - .45f, ndcX + .25f, ndcY + .45f);
                    // Base against gait measures the walking animation; gait against an empty
                    // scene measures how much of the figure is visible at all.
                    int changed = ChangedModelPixels(baseBytes, gaitBytes, measureRect, false);
                    sim.Entities.Clear(); var empty = RenderCurrentScene(null, false);
                    int actualPixels = ChangedModelPixels(gaitBytes, empty, measureRect, false);
                    // A positive W means the target lies in front of the camera, so the projected
                    // box is meaningful.
                    Check(clip.W > 0 && actualPixels > 100, prefix + "/visible-3d-pixels=" + actualPixels,
                        ref checks, ref failures);
                    Check(changed > 20, prefix + "/actual-walking-animation-pixels=" + changed,
                        ref checks, ref failures);
                    // 43x58 matches the card portrait size used in the album checks.
                    using var portrait = new Bitmap(21 * 2 + 1, 29 * 2);
                    using (var g = Graphics.FromImage(portrait))
                        DrawFigurePortrait(g, e.Model, new Rectangle(0, 0, portrait.Width, portrait.Height), true);
                    int realModelPixels = 0;
                    for (int y = 0; y < portrait.Height; y++)
                    for (int x = 0; x < portrait.Width; x++)
                    {
                        var pixel = portrait.GetPixel(x, y);
                        // Only clearly opaque pixels (alpha above 128) count as drawn model
                        // pixels.
                        if (pixel.A > 128) realModelPixels++;
                    }
                    Check(realModelPixels > 150, prefix + "/actual-model-portrait-pixels=" + realModelPixels,
                        ref checks, ref failures);
                    // The entity list was cleared for the empty render, so all figures are put
                    // back before the next figure is examined.
                    sim.Entities.AddRange(figures);
                }
                // The composite sheet holds four tiles across, 320 wide and 300 apart vertically,
                // each with 30 pixels above the picture for the name.
                const int figureTilesAcross = 4, figureTileSize = 320, figureTileTextSpace = 30;
                int compositeSize = figureTilesAcross * figureTileSize;
                // Each tile crops a centred square of 80 percent of the frame height; at full HD
                // that is 864 pixels starting at (528, 108), scaled down to 256x256.
                int tilePixels = (int)(height * 0.8f);
                using (var composite = new Bitmap(compositeSize, 1200))
                using (var graphics = Graphics.FromImage(composite))
                using (var label = new SolidBrush(Color.White))
                using (var font = new Font("Segoe UI", 14f, FontStyle.Bold))
                {
                    graphics.Clear(Color.FromArgb(22, 28, 44));
                    for (int i = 0; i < figures.Length; i++)
                    using (var piece = Image.FromFile(Path.Combine(profileFolder, "figure-" + i + "-" + figures[i].Model.Name.Replace(' ', '-') + "-3d.png")))
                    {
                        int x = (i % figureTilesAcross) * figureTileSize, y = (i / figureTilesAcross) * 300;
                        graphics.DrawString(figures[i].Model.Name, font, label, x + 12, y + 4);
                        graphics.DrawImage(piece, new Rectangle(x + 32, y + figureTileTextSpace, 256, 256),
                            new Rectangle((width - tilePixels) / 2, (height - tilePixels) / 2, tilePixels, tilePixels), GraphicsUnit.Pixel);
                    }
                    composite.Save(Path.Combine(profileFolder, "sixteen-real-3d-figures.png"), ImageFormat.Png);
                }
                // One fixed camera looks from the pond side toward the figure grid, and every
                // split-screen camera is set to the same one, so UI scenes are comparable across
                // player counts.
                AimAt(new Vector3(198.5f, 42f, 190.5f), new Vector3(182f, 41f, 181f));
                sim.Camera4 = sim.Camera3 = sim.Camera2 = sim.Camera;
                // Each UI scenario is repeated for one, two and four local players, which changes
                // the viewport layout and HUD compactness.
                int[] playerCounts = { 1, 2, 4 };
                for (int pc = 0; pc < playerCounts.Length; pc++)
                {
                    int players = playerCounts[pc];
                    string prefix = $"{name}/p{players}";
                    sim.LocalPlayers = players;
                    AuditAllesDicht(sim);
                    EnablePanelHistory(sim);
                    // Page 2 of the pause menu is opened and rendered so the button lookup below
                    // finds the button labeled "Figuren vinden" where it is drawn.
                    sim.PauseOpen = true; sim.PausePage = 2;
                    RenderActivePanel();
                    // Clicking that button must switch the active screen to the collection book in
                    // its figure album mode.
                    Check(AssignUiButton("Figuren vinden")
                        && UiRouter.Active(sim) == ScreenId.Collection && PanelStates.GetOrCreateValue(sim).FigureAlbum,
                        prefix + "/actual-pause-book-entry-hitbox", ref checks, ref failures);
                    var book = RenderActualCollection();
                    var buttons = _infoButtons.ToArray();
                    // Every figure name must have a button, every button must lie inside the
                    // 1010x760 book, and no two button rectangles may intersect; the pair test
                    // compares each button with the ones after it.
                    Check(figures.All(e => buttons.Any(b => b.Label == e.Model.Name))
                            && buttons.All(b => b.Rect.Left >= 0 && b.Rect.Top >= 0 && b.Rect.Right <= 1010 && b.Rect.Bottom <= 760)
                            && !buttons.SelectMany((b, index) => buttons.Skip(index + 1).Select(other => other.Rect.IntersectsWith(b.Rect))).Any(v => v),
                        prefix + "/all-sixteen-cards-and-actions-fit-without-overlap", ref checks, ref failures);
                    var actual = RenderCurrentScene("p" + players + "-figure-book", true);
                    // The source picture of the book is saved beside the rendered frame for
                    // inspection.
                    SaveRgbaAsPng(book, 1010, 760,
                        Path.Combine(profileFolder, $"p{players}-figure-book-source.png"));
                    // bodyRect is the NDC rectangle where the 1010x760 book is shown inside the
                    // window.
                    var bodyRect = CenterRect(1010, 760, width, height);
                    int portraitMatches = 0;
                    for (int i = 0; i < figures.Length; i++)
                    {
                        // Card portraits sit on a 4-column grid 239 wide and 80 tall from (32,
                        // 214) with a 9 pixel inset; figure 6 (column 2, row 1) starts at (519,
                        // 303).
                        int cardX = 32 + (i % 4) * 239 + 9;
                        int cardY = 214 + (i / 4) * 80 + 9;
                        using var portrait = new Bitmap(43, 58);
                        using (var g = Graphics.FromImage(portrait))
                            DrawFigurePortrait(g, figures[i].Model, new Rectangle(0, 0, 43, 58), false);
                        // The expected portrait is drawn grey because nothing is found yet; its
                        // opaque pixels act as the mask, so only pixels of the figure shape are
                        // matched in the frame.
                        var (matched, expected) = MatchProjectedPixels(actual, book, 1010, 760,
                            new Rectangle(cardX, cardY, 43, 58),
                            (bodyRect.Left, bodyRect.Top, bodyRect.Right, bodyRect.Bottom), false,
                            BitmapToRgba(portrait, 43, 58), false);
                        // A portrait counts when at least 15 pixels are expected and three
                        // quarters of them reappear.
                        if (expected >= 15 && matched >= expected * 0.75f)
                            portraitMatches++;
                        report.AppendLine($"{prefix}/portrait-{i}: matched-model-pixels={matched}/{expected}");
                        // A single point near the portrait centre is compared directly; the
                        // divisors 2020 and 1520 are twice the book's width and height, turning a
                        // book pixel into an NDC offset scaled to the window.
                        int x = cardX + 21;
                        int y = cardY + 27;
                        int actualX = (int)((bodyRect.Left + 1f) * width / 2f +
                            x * bodyRect.Width * width / 2020f);
                        int actualY = (int)((1f - bodyRect.Bottom) * height / 2f +
                            y * bodyRect.Height * height / 1520f);
                        int actualIndex = (actualY * width + actualX) * 4;
                        int sourceIndex = (y * 1010 + x) * 4;
                        int delta = Enumerable.Range(0, 3).Max(c => Math.Abs(actual[actualIndex + c] - book[sourceIndex + c]));
                        // A channel difference above 40 is only logged as a diagnostic; it does
                        // not count as a failed check.
                        if (delta > 40)
                        {
                            report.AppendLine($"{prefix}/original-one-point-diagnostic {figures[i].Model.Name}: delta={delta}; " +
                                $"source={book[sourceIndex]},{book[sourceIndex + 1]},{book[sourceIndex + 2]}; " +
                                $"actual={actual[actualIndex]},{actual[actualIndex + 1]},{actual[actualIndex + 2]}");
                        }
                    }
                    Check(portraitMatches == 16, prefix + "/all-model-portraits-reach-real-modal-pixels=" + portraitMatches, ref checks, ref failures);
                    // Also saves the side-by-side sheet and checks that the book's text glyphs
                    // reached the frame.
                    RenderAndCollectionImage(actual, book, prefix + "/unfound-saving-card", ref checks, ref failures);

                    // The hint text band of the book spans rows 546 to 605, and columns 48 to 961
                    // are compared.
                    const int actualTextTop = 546, actualTextBottom = actualTextTop + 60;
                    for (int i = 0; i < figures.Length; i++)
                    {
                        // The book picture before the click is kept to measure how much the hint
                        // band changed.
                        var previous = book;
                        bool selected = AssignUiButton(figures[i].Model.Name);
                        book = RenderActualCollection();
                        int changed = 0;
                        for (int y = actualTextTop; y < actualTextBottom; y++)
                        for (int x = 48, row = y * 1010 * 4; x < 1010 - 48; x++)
                        {
                            int index = row + x * 4;
                            // A pixel counts as changed when its summed RGB difference exceeds 35.
                            if (Math.Abs(previous[index] - book[index]) + Math.Abs(previous[index + 1] - book[index + 1]) + Math.Abs(previous[index + 2] - book[index + 2]) > 35)
                                changed++;
                        }
                        // Figure 0 is exempt from the change requirement; every other selection
                        // must change more than 50 hint pixels and give a non-empty hint and
                        // search area.
                        Check(selected && PanelStates.GetOrCreateValue(sim).FigureSelection == i && sim.FigureHint(i).Length > 0 && sim.FigureSearchAreaName(i).Length > 0 && (i == 0 || changed > 50),
                            prefix + "/select-and-show-hint-" + i, ref checks, ref failures);
                    }

                    // After the selection loop figure 15 is selected, which the following checks
                    // rely on.
                    RenderCurrentScene("p" + players + "-selected-sulley", true);
                    // The locked action button carries a lock symbol in front of the action label;
                    // clicking it must keep the book open and leave the found mask at zero.
                    Check(AssignUiButton("🔒 " + sim.FigureActionLabel(15, 0))
                        && UiRouter.Active(sim) == ScreenId.Collection && sim.FigureFoundMask == 0 && !sim.CanPerformFigureAction(15),
                        prefix + "/locked-figure-action-does-not-unlock-or-close-book", ref checks, ref failures);
                    // Following the selected figure closes the book, leaves pointer mode and sets
                    // a target with a positive distance.
                    Check(AssignUiButton("Zoek deze figuur") && UiRouter.Active(sim) == default(ScreenId) && sim.HasFigureTarget
                        && sim.FigureTargetName == "Sulley" && sim.FigureTargetMeters > 0 && !sim.PointerMode,
                        prefix + "/follow-selected-and-resume", ref checks, ref failures);
                    // Each action closes the book, so it is reopened and its picture rebuilt
                    // before the next button can be found.
                    OpenFigureAlbum(sim);
                    RenderActualCollection();
                    Check(AssignUiButton("Pijl uit") && UiRouter.Active(sim) == default(ScreenId) && !sim.HasFigureTarget,
                        prefix + "/stop-figure-arrow-and-resume", ref checks, ref failures);
                    OpenFigureAlbum(sim);
                    RenderActualCollection();
                    Check(AssignUiButton("Zoek ze allemaal") && UiRouter.Active(sim) == default(ScreenId) && sim.HasFigureTarget,
                        prefix + "/start-hunt-and-resume", ref checks, ref failures);
                    // Reopening from the pause menu lets the back button be checked against a
                    // known origin: it must return to page 2 of the pause menu.
                    AuditAllesDicht(sim);
                    sim.PauseOpen = true; sim.PausePage = 2;
                    RenderActivePanel();
                    AssignUiButton("Figuren vinden");
                    RenderActualCollection();
                    Check(AssignUiButton("← Terug") && UiRouter.Active(sim) == ScreenId.Pause && sim.PausePage == 2,
                        prefix + "/back-retains-books-menu", ref checks, ref failures);
                    RenderActivePanel();
                    AssignUiButton("Figuren vinden");
                    RenderActualCollection();
                    // Switching albums toggles the panel state's FigureAlbum flag each way.
                    Check(AssignUiButton("Schattenalbum →") && !PanelStates.GetOrCreateValue(sim).FigureAlbum,
                        prefix + "/switch-to-treasure-book", ref checks, ref failures);
                    RenderActualCollection();
                    Check(AssignUiButton("Figuren vinden →") && PanelStates.GetOrCreateValue(sim).FigureAlbum,
                        prefix + "/switch-back-to-figures", ref checks, ref failures);
                    RenderActualCollection();
                    Check(AssignUiButton("Sluiten") && UiRouter.Active(sim) == default(ScreenId) && !sim.PointerMode,
                        prefix + "/close-resumes-playing", ref checks, ref failures);
                    // None of the opening, selecting and following above may mark any figure as
                    // found.
                    Check(sim.FigureFoundMask == 0, prefix + "/opening-selecting-and-following-do-not-unlock-cards", ref checks, ref failures);

                    // HUD-related state is reset, figure 0 is followed and the player is placed at
                    // the fixed spot so both HUD variants start from the same situation.
                    sim.LastTreasureGlow = 0f;
                    sim.LastCraft = "";
                    sim.InBoat = false;
                    sim.BoatAlive = false;
                    sim.VehicleFinderOpen = false;
                    sim.FollowFigure(0);
                    sim.LastCraft = "";
                    sim.Player.Spawn(new Vector3(198.5f, 40f, 188.5f));
                    sim.Player.Flying = false;
                    sim.HudEssentialsMode = false;
                    sim.HudControlsHintEnabled = true;
                    sim.MinimapOpen = true;
                    // A zero-length update refreshes swimming state, target and interaction hint
                    // without advancing time.
                    UpdateInteraction(0f);
                    CheckHudScene(prefix, "normal-hud", false, false, false, null, ref checks, ref failures);
                    sim.HudEssentialsMode = true;
                    sim.HudControlsHintEnabled = false;
                    // The quiet variant turns on the essentials mode and hides the controls hint.
                    CheckHudScene(prefix, "quiet-hud", false, false, false, null, ref checks, ref failures);

                    var home = sim.Player.Position;
                    // Two private simulation methods are invoked by reflection to drive navigation
                    // time and waypoint updates directly.
                    var advanceNavigation = typeof(ValteTor.Core.Simulation).GetMethod("AdvanceFigureHuntNavigation", BindingFlags.Instance | BindingFlags.NonPublic)!;
                    var updateWaypoint = typeof(ValteTor.Core.Simulation).GetMethod("UpdateFigureWaypoint", BindingFlags.Instance | BindingFlags.NonPublic)!;
                    // Text widths are measured with an 11.5 point bold font; 532 equals the 560
                    // pixel measuring width minus 28.
                    using (var measureBitmap = new Bitmap(560, 76))
                    using (var measureGraphics = Graphics.FromImage(measureBitmap))
                    using (var measureFont = new Font("Segoe UI", 11.5f, FontStyle.Bold))
                    {
                        for (int i = 0; i < figures.Length; i++)
                        {
                            // A player 180 units east of each figure gets an area-level (not
                            // exact) target, whose area name and hint must fit within that width.
                            sim.Player.Spawn(figures[i].Pos + new Vector3(180f, 0f, 0f));
                            sim.FollowFigure(i);
                            float areaWidth = measureGraphics.MeasureString(sim.FigureTargetAreaName, measureFont).Width;
                            float hintWidth = measureGraphics.MeasureString(sim.FigureTargetHint, measureFont).Width;
                            Check(!sim.FigureTargetIsExact && areaWidth <= 532f && hintWidth <= 532f,
                                prefix + "/readable-unabridged-area-and-recognition-hint/" + i + $"-widths={areaWidth:F1},{hintWidth:F1}", ref checks, ref failures);
                        }
                    }

                    // Three distances along x: at 180 and 55 the route must point at the search
                    // area, at 18 at the figure itself.
                    foreach (var (label, distance, exact) in new (string, float, bool)[] { ("far", 180f, false), ("search-area", 55f, false), ("near", 18f, true) })
                    {
                        sim.Player.Spawn(figures[0].Pos + new Vector3(distance, 0f, 0f));
                        // An area route uses a waypoint different from the figure's position and a
                        // distance that is a multiple of 50; an exact route puts the waypoint on
                        // the figure; following must never mark the figure found.
                        bool navigates = sim.FollowFigure(0) && sim.FigureTargetIsExact == exact && !sim.IsFigureFound(0)
                            && sim.FigureTargetAreaName == sim.FigureSearchAreaName(0)
                            && (exact
                                ? sim.Waypoint == figures[0].Pos
                                : sim.Waypoint != figures[0].Pos && sim.FigureTargetMeters % 50 == 0);
                        Check(navigates, prefix + "/" + label + "/actual-region-or-precise-navigation-without-unlocking", ref checks, ref failures);
                        sim.LastCraft = "";
                        CheckHudScene(prefix, "hunt-" + label, false, false, false, true, ref checks, ref failures);
                        // The rest cycle is only traced for the far case, using one-second
                        // navigation steps.
                        if (label == "far")
                        {
                            var beforeRest = BuildFigureNavigationImage(sim, out _, out _);
                            // After 6 seconds the arrow is resting but the distance must still be
                            // visible.
                            for (int step = 0; step < 6; step++)
                                advanceNavigation.Invoke(sim, new object[] { 1f });
                            updateWaypoint.Invoke(sim, null);
                            Check(sim.FigureSearchDistanceVisible && sim.FigureTargetDistanceText.Length > 0,
                                prefix + "/distance-remains-visible-during-arrow-rest", ref checks, ref failures);
                            CheckHudScene(prefix, "hunt-far-arrow-rest", false, false, false, false, ref checks, ref failures);
                            var savedWaypoint = sim.Waypoint;
                            // A quest waypoint 60 units ahead in z is set temporarily; during the
                            // search arrow rest the figure target is absent and exactly one
                            // compass arrow must be drawn.
                            sim.Waypoint = sim.Player.Position + new Vector3(0f, 0f, 60f);
                            sim.WaypointFollowQuestTarget = true;
                            RenderCurrentScene(null, true);
                            Check(!sim.HasFigureTarget && primaryCompassArrows == 1,
                                prefix + "/ordinary-quest-arrow-remains-visible-during-search-arrow-rest", ref checks, ref failures);
                            sim.Waypoint = savedWaypoint;
                            sim.WaypointFollowQuestTarget = false;
                            // Nine more steps reach 15 seconds in total, where the distance must
                            // disappear.
                            for (int step = 0; step < 9; step++)
                                advanceNavigation.Invoke(sim, new object[] { 1f });
                            var hiddenDistance = BuildFigureNavigationImage(sim, out _, out _);
                            // The first 67200 bytes of the navigation picture must differ from
                            // before the rest while every byte after them stays identical.
                            Check(!sim.FigureSearchDistanceVisible && sim.FigureTargetDistanceText.Length == 0
                                && !beforeRest.Take(67200).SequenceEqual(hiddenDistance.Take(67200))
                                && beforeRest.Skip(67200).SequenceEqual(hiddenDistance.Skip(67200)),
                                prefix + "/distance-hidden-at-15-seconds-keeps-identical-area-and-recognition-pixels", ref checks, ref failures);
                            CheckHudScene(prefix, "hunt-far-distance-rest", false, false, false, false, ref checks, ref failures);
                            // Fifteen more steps reach 30 seconds, where the picture must equal
                            // the one from before the rest.
                            for (int step = 0; step < 15; step++)
                                advanceNavigation.Invoke(sim, new object[] { 1f });
                            Check(sim.FigureSearchDistanceVisible && sim.FigureTargetDistanceText.Length > 0
                                && beforeRest.SequenceEqual(BuildFigureNavigationImage(sim, out _, out _)),
                                prefix + "/distance-returns-at-30-seconds-before-arrow", ref checks, ref failures);
                            CheckHudScene(prefix, "hunt-far-distance-return", false, false, false, false, ref checks, ref failures);
                            // Five more steps reach 35 seconds, where the search arrow must be
                            // visible again.
                            for (int step = 0; step < 5; step++)
                                advanceNavigation.Invoke(sim, new object[] { 1f });
                            updateWaypoint.Invoke(sim, null);
                            Check(sim.FigureSearchArrowVisible && sim.HasFigureTarget,
                                prefix + "/search-arrow-resumes-after-35-second-cycle", ref checks, ref failures);
                        }
                    }

                    // Figure 0 is followed again from the recorded home position before the
                    // swimming checks.
                    sim.Player.Spawn(home);
                    sim.FollowFigure(0);
                    sim.LastCraft = "";
                    // This spot lies in the pond columns (x >= 204, z >= 194) where water fills y
                    // 32 to 40, so the player must be swimming.
                    sim.Player.Spawn(new Vector3(208.5f, 39.8f, 200.5f));
                    UpdateInteraction(0f);
                    Check(sim.Player.Swimming && sim.InteractHint.Contains("Ctrl duiken") && sim.HasFigureTarget,
                        prefix + "/swim-preserves-figure-target-and-controls", ref checks, ref failures);
                    CheckHudScene(prefix, "swimming", false, true, false, null, ref checks, ref failures);
                    sim.BoatKind = 1;
                    sim.BoatAlive = true;
                    sim.BoatYaw = 0f;
                    sim.BoatPos = new Vector3(208.5f, 40.5f, 200.5f);
                    sim.BoatVelocity = Vector3.Zero;
                    // The player is placed 0.61 times the boat kind's scale plus 0.8 units east of
                    // the boat, where boarding must be offered while still swimming.
                    sim.Player.Spawn(sim.BoatPos + new Vector3(0.61f * ValteTor.Core.Simulation.BoatKindScale(1) + 0.8f, 0f, 0f));
                    UpdateInteraction(0f);
                    Check(sim.Player.Swimming && sim.CanBoardBoatNow && sim.InteractHint.Contains("Ctrl duiken") && sim.InteractHint.Contains("Spatie omhoog"),
                        prefix + "/real-boardable-X-preserves-swim-controls", ref checks, ref failures);
                    CheckHudScene(prefix, "swimming-near-boat", false, true, false, null, ref checks, ref failures);
                    sim.VehicleFinderOpen = true;
                    CheckHudScene(prefix, "swimming-boat-finder", false, true, true, null, ref checks, ref failures);
                    sim.VehicleFinderOpen = false;
                    // One frame at 60 Hz with the mount toggle pressed must board the boat and
                    // keep the figure route.
                    sim.Update(new ValteTor.Core.FrameInput { HotbarSet = -1, MountToggle = true }, 0.016666668f);
                    UpdateInteraction(0.016666668f);
                    Check(sim.InBoat && sim.InteractHint.Contains("varen") && sim.InteractHint.Contains("uitstappen") && sim.HasFigureTarget,
                        prefix + "/actual-X-boards-boat-and-retains-figure-route", ref checks, ref failures);
                    CheckHudScene(prefix, "boating", false, true, false, null, ref checks, ref failures);
                    // Boat state is cleared so the next player count starts on foot.
                    sim.InBoat = false;
                    sim.BoatAlive = false;
                }

                sim.LocalPlayers = 1;
                AuditAllesDicht(sim);
                // The empty snapshot is captured before any figure is found, to be applied to the
                // guest later.
                var emptySnapshot = new ValteTor.Core.NetSnapshot();
                sim.CaptureFigureCollection(emptySnapshot);
                sim.CaptureFigureEncounters(emptySnapshot);
                // Placing the player 2 units from figure 0 and running one 60 Hz update of the
                // private figure update must register the encounter.
                sim.Player.Spawn(figures[0].Pos + new Vector3(2f, 0f, 0f));
                var updateFigures = typeof(ValteTor.Core.Simulation).GetMethod("UpdateWorldFigures", BindingFlags.Instance | BindingFlags.NonPublic)!;
                updateFigures.Invoke(sim, new object[] { 0.016666668f });
                Check(sim.IsFigureFound(0) && sim.LastFigureFoundTimer == 8f && sim.LastFigureFoundTitle.Contains("Woody"),
                    name + "/real-encounter-named-eight-second-found-feedback", ref checks, ref failures);
                var foundSnapshot = new ValteTor.Core.NetSnapshot();
                sim.CaptureFigureCollection(foundSnapshot);
                sim.CaptureFigureEncounters(foundSnapshot);
                // A second toast is shown so the found status and the toast can be checked for
                // overlap.
                sim.LastCraft = "Je kunt samen blijven zoeken.";
                foreach (int players in new[] { 1, 2, 4 })
                {
                    sim.LocalPlayers = players;
                    var frame = RenderCurrentScene("p" + players + "-found-with-other-toast", true);
                    // The renderer reports the NDC rectangles it last used for the status and the
                    // message.
                    var status = renderer.LastTreasureStatusRectNdc;
                    var message = renderer.LastMessageRectNdc;
                    Check(renderer.LastFigureFoundStatusDrawn && IsVisibleRect(status) && IsVisibleRect(message) && !HudRectsOverlap(status, message),
                        name + "/p" + players + "/found-visible-in-quiet-HUD-with-other-toast", ref checks, ref failures);
                    var hint = BuildCollectionHintImage(sim, out int hintW, out int hintH);
                    foreach (var (label, top) in new (string, int)[] { ("found-name", 4), ("own-progress-and-album-route", 34) })
                    {
                        var (matched, expected) = MatchProjectedPixels(frame, hint, hintW, hintH, new Rectangle(14, top, hintW - 28, 30), status, true, null, false);
                        Check(expected > 30 && matched >= expected * 0.75f,
                            name + "/p" + players + "/visible-" + label + $"-glyphs={matched}/{expected}", ref checks, ref failures);
                    }
                    // A render without HUD gives the reference against which the status and toast
                    // must each change more than 100 pixels.
                    var withoutHud = RenderCurrentScene(null, false);
                    Check(ChangedModelPixels(frame, withoutHud, status, true) > 100 && ChangedModelPixels(frame, withoutHud, message, true) > 100,
                        name + "/p" + players + "/found-and-toast-have-real-pixels", ref checks, ref failures);
                }
                // 8 minus 7.75 leaves 0.25 seconds; a further 0.25 must bring the timer to exactly
                // 0 and stop drawing the status.
                updateFigures.Invoke(sim, new object[] { 7.75f });
                Check(sim.LastFigureFoundTimer == 0.25f, name + "/found-message-lasts-7-75-seconds", ref checks, ref failures);
                updateFigures.Invoke(sim, new object[] { 0.25f });
                RenderCurrentScene(null, true);
                Check(sim.LastFigureFoundTimer == 0f && !renderer.LastFigureFoundStatusDrawn,
                    name + "/found-message-expires-after-eight-seconds", ref checks, ref failures);
                // Exactly one bit of the found mask may be set after the single encounter.
                Check(sim.FigureFoundMask == 1, name + "/real-encounter-unlocks-only-one-card", ref checks, ref failures);
                CheckSavingCard("real-encounter-one-colour", ref checks, ref failures);

                // The host simulation is kept aside while sim points to a new one-player guest, so
                // the local helpers render the guest.
                var host = sim;
                sim = new ValteTor.Core.Simulation(20261007, 96, 1, edition: ValteTor.Core.WorldEdition.Classic)
                { WelcomeOpen = false, DistantTerrain = false, HudEssentialsMode = true, HudControlsHintEnabled = false };
                // The guest role is set with these arguments; the following checks expect world
                // state from the host without the guest's own finds.
                sim.SetLanRaceRole(false, true, 2, 0L);
                sim.Player.Spawn(new Vector3(198.5f, 40f, 188.5f));
                // The guest shares the host camera so its renders frame the same view.
                sim.Camera = host.Camera;
                sim.Camera4 = sim.Camera3 = sim.Camera2 = sim.Camera;
                Check(emptySnapshot.ApplyFigures(sim) && sim.FiguresFound == 0,
                    name + "/guest-receives-empty-host-saving-card", ref checks, ref failures);
                CheckSavingCard("guest-unfound", ref checks, ref failures);
                // The found snapshot must copy the host's mask and count but leave the guest's own
                // card unfound and show no found message.
                Check(foundSnapshot.ApplyFigures(sim) && sim.FigureFoundMask == host.FigureFoundMask && sim.FiguresFound == 1
                    && !sim.IsFigureFoundForLocal(0, -1) && sim.LastFigureFoundTimer == 0f,
                    name + "/actual-host-encounter-updates-world-but-keeps-guest-card-unfound-without-host-toast", ref checks, ref failures);
                CheckSavingCard("guest-world-one-own-unfound", ref checks, ref failures);
                host.LocalPlayers = 1;
                // After restoring a collection save, an encounter with figure 15 must complete the
                // collection and add exactly the bonus stars.
                host.RestoreFigureCollectionSave("32767");
                host.Player.Spawn(figures[15].Pos + new Vector3(2f, 0f, 0f));
                int hostStars = host.Stars;
                updateFigures.Invoke(host, new object[] { 0.016666668f });
                Check(host.FigureCollectionComplete && host.FigureCollectionBonusGranted && host.Stars == hostStars + host.FigureCollectionBonusStars,
                    name + "/last-real-encounter-completes-and-rewards-host", ref checks, ref failures);
                var completeSnapshot = new ValteTor.Core.NetSnapshot();
                host.CaptureFigureCollection(completeSnapshot);
                host.CaptureFigureEncounters(completeSnapshot);
                int guestStars = sim.Stars;
                // Applying the complete snapshot must give the guest the bonus once while its own
                // card for the default series stays at zero.
                Check(completeSnapshot.ApplyFigures(sim) && sim.FigureCollectionComplete && sim.FigureCollectionBonusGranted
                    && sim.Stars == guestStars + sim.FigureCollectionBonusStars
                    && sim.FigureSeriesFoundForLocal(default(ValteTor.Core.FigureSeries), -1) == 0 && sim.LastFigureFoundTimer == 0f,
                    name + "/complete-world-rewards-guest-once-without-completing-own-card-or-showing-host-find", ref checks, ref failures);
                CheckSavingCard("guest-world-bonus-own-card-still-searching", ref checks, ref failures);
                int replayStars = sim.Stars;
                float replayTimer = sim.LastFigureFoundTimer;
                // Applying the same snapshot again must change neither stars nor the found timer.
                Check(completeSnapshot.ApplyFigures(sim) && sim.Stars == replayStars && sim.LastFigureFoundTimer == replayTimer,
                    name + "/replayed-complete-snapshot-does-not-reward-or-repeat-found-feedback", ref checks, ref failures);
                // The renderer last drew the guest's world, so every host chunk is marked dirty
                // and prewarmed before the host is rendered again.
                sim = host;
                foreach (ValteTor.Core.Chunk chunk in sim.World.Chunks)
                    chunk.Dirty = true;
                renderer.Prewarm(sim.World, sim.Camera.Eye, sim.Camera.Far, null);
                // No update has run since the completing encounter, so the timer still reads 8 and
                // the title must name the bonus and its star count.
                Check(sim.LastFigureFoundTimer == 8f && sim.LastFigureFoundTitle.Contains(sim.FigureCollectionBonusTitle)
                    && sim.LastFigureFoundTitle.Contains("+" + sim.FigureCollectionBonusStars),
                    name + "/completion-names-ten-star-bonus-for-eight-seconds", ref checks, ref failures);
                sim.LastCraft = "Samen verder spelen: alle kaartjes zijn gevonden!";
                // The completion title must be drawn as real glyphs beside the toast for each
                // player count.
                foreach (int players in new[] { 1, 2, 4 })
                {
                    sim.LocalPlayers = players;
                    var frame = RenderCurrentScene("p" + players + "-completion-bonus-with-other-toast", true);
                    var status = renderer.LastTreasureStatusRectNdc;
                    var hint = BuildCollectionHintImage(sim, out int hintW, out int hintH);
                    var (matched, expected) = MatchProjectedPixels(frame, hint, hintW, hintH, new Rectangle(14, 4, hintW - 28, 30), status, true, null, false);
                    Check(renderer.LastFigureFoundStatusDrawn && IsVisibleRect(status) && expected > 30 && matched >= expected * 0.75f
                        && !HudRectsOverlap(status, renderer.LastMessageRectNdc),
                        name + "/p" + players + "/completion-bonus-title-has-actual-quiet-HUD-glyphs-beside-toast", ref checks, ref failures);
                }
                CheckSavingCard("host-complete-bonus-received", ref checks, ref failures);
                int bonusStars = sim.Stars;
                // Restoring a save after the bonus keeps the bonus flag and stars while the
                // collection is no longer complete.
                sim.RestoreFigureCollectionSave("32767");
                Check(sim.FigureCollectionBonusGranted && !sim.FigureCollectionComplete && sim.Stars == bonusStars,
                    name + "/personal-bonus-survives-incomplete-shared-card", ref checks, ref failures);
                CheckSavingCard("previously-claimed-bonus-partial-card", ref checks, ref failures);
                sim.RestoreFigureCollectionSave("65535");
                sim.LocalPlayers = 1;
                // Figure 1 is selected while the player stands at the fixed spot, which is too far
                // for its actions.
                PanelStates.GetOrCreateValue(sim).FigureSelection = 1;
                sim.Player.Spawn(new Vector3(198.5f, 40f, 188.5f));
                OpenFigureAlbum(sim);
                var collection = BuildCollectionImage(sim, 1010, 760, out int collectionW, out int collectionH);
                renderer.SetCollectionImage(collection, collectionW, collectionH);
                RenderCurrentScene("known-Buzz-too-far-for-action", true);
                // The locked action button of a known figure must keep the book open and start no
                // action.
                Check(!sim.CanPerformFigureAction(1) && ClickCollectionButton("🔒 " + sim.FigureActionLabel(1, 1))
                    && UiRouter.Active(sim) == ScreenId.Collection && !sim.IsFigurePerformingAction(figures[1]),
                    name + "/known-but-too-far-action-keeps-book-open-with-explanation", ref checks, ref failures);
                // A found figure can still be followed from the card, which closes the book with a
                // distance over 3.
                Check(ClickCollectionButton("Ga naar deze figuur") && UiRouter.Active(sim) == default(ScreenId) && sim.HasFigureTarget
                    && sim.FigureTargetName == "Buzz Lightyear" && sim.FigureTargetMeters > 3,
                    name + "/complete-saving-card-can-follow-its-selected-found-figure-again", ref checks, ref failures);
                var visitFrame = RenderCurrentScene("found-Buzz-visit-compass", true);
                var visitStatus = renderer.LastTreasureStatusRectNdc;
                var navigationImage = BuildFigureNavigationImage(sim, out int navW, out int navH);
                var (visitMatched, visitExpected) = MatchProjectedPixels(visitFrame, navigationImage, navW, navH, new Rectangle(14, 4, navW - 28, 30), visitStatus, true, null, false);
                Check(renderer.LastFigureTargetStatusDrawn && IsVisibleRect(visitStatus) && visitExpected > 30 && visitMatched >= visitExpected * 0.75f,
                    name + "/found-figure-visit-keeps-real-name-and-distance-visible", ref checks, ref failures);

                // AdvanceFigureActions is found once and used by every FinishFigureActions call
                // below.
                advanceActions = typeof(ValteTor.Core.Simulation).GetMethod("AdvanceFigureActions", BindingFlags.Instance | BindingFlags.NonPublic);
                // These receive the action states read back from the simulation in the checks
                // below.
                ValteTor.Core.FigureActionState greeting = default, flight = default, performed = default;
                foreach (int players in new[] { 1, 2, 4 })
                {
                    sim.LocalPlayers = players;
                    // Twenty one-second updates at 12 units away come first, then 30 frames at 60
                    // Hz (half a second) at 2 units with the camera aimed at figure 1.
                    sim.Player.Spawn(figures[1].Pos + new Vector3(12f, 0f, 0f));
                    for (int repeat = 0; repeat < 20; repeat++)
                        updateFigures.Invoke(sim, new object[] { 1f });
                    sim.Player.Spawn(figures[1].Pos + new Vector3(2f, 0f, 0f));
                    AimAt(sim.Player.Eye, figures[1].Pos + Vector3.UnitY * 1.2f);
                    for (int step = 0; step < 30; step++)
                        updateFigures.Invoke(sim, new object[] { 0.016666668f });
                    AuditAllesDicht(sim);
                    sim.HudEssentialsMode = true;
                    sim.HudControlsHintEnabled = false;
                    // The private hint update is invoked directly so the interaction hint reflects
                    // the new position before rendering.
                    typeof(ValteTor.Core.Simulation).GetMethod("UpdateInteractHint", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(sim, null);
                    // Pointer mode must stay off in the state after Tab, so the greeting starts
                    // without any input.
                    bool pointerAfterTab = GameFramePolicy.PointerModeAfterTab(sim.PointerMode, false, UiRouter.Active(sim) != default(ScreenId));
                    sim.PointerMode = pointerAfterTab;
                    var greetingFrame = RenderCurrentScene("p" + players + "-near-Buzz-passive-greeting", true);
                    var hintRect = renderer.LastInteractHintRectNdc;
                    var hintImage = BuildInteractHintImage(sim.InteractHint, 900, 80, out int hintW, out int hintH, false, false, null,
                        NearbyFigureActionLabel(sim, 1), null, null, null, null);
                    var (greetMatched, greetExpected) = MatchProjectedPixels(greetingFrame, hintImage, hintW, hintH, new Rectangle(18, 8, 864, 62), hintRect, true, null, false);
                    Check(!pointerAfterTab && !sim.PointerMode && IsVisibleRect(hintRect) && greetExpected > 30 && greetMatched >= greetExpected * 0.75f
                        && UiRouter.Active(sim) == default(ScreenId) && sim.TryGetFigureAction(figures[1], out greeting) && greeting.Remaining > 0f,
                        name + "/p" + players + "/quiet-passive-greeting-starts-without-Tab-or-click", ref checks, ref failures);
                    FinishFigureActions();
                    OpenFigureAlbum(sim);
                    PanelStates.GetOrCreateValue(sim).FigureSelection = 1;
                    var actionBook = BuildCollectionImage(sim, 1010, 760, out int bookW, out int bookH);
                    renderer.SetCollectionImage(actionBook, bookW, bookH);
                    var actionFrame = RenderCurrentScene("p" + players + "-Buzz-three-available-actions", true);
                    // The book is centred in the window, and its action row at y 624 is matched
                    // against the frame.
                    var actionRect = CenterRect(bookW, bookH, width, height);
                    var (glyphsMatched, glyphsExpected) = MatchProjectedPixels(actionFrame, actionBook, bookW, bookH,
                        new Rectangle(48, 624, bookW - 96, 40), (actionRect.Left, actionRect.Top, actionRect.Right, actionRect.Bottom), false, null, false);
                    // Action buttons are recognised by their top edge at 624; exactly three must
                    // exist, labelled as the simulation names figure 1's actions, all ending above
                    // the follow button's row.
                    var actionButtons = _infoButtons.Where(b => b.Rect.Y == 624).ToArray();
                    int nextButtonRow = _infoButtons.First(b => b.Label == "Ga naar deze figuur").Rect.Top;
                    bool labelsMatch = actionButtons.Length == 3 && Enumerable.Range(0, 3).All(index => actionButtons[index].Label == sim.FigureActionLabel(1, index));
                    bool fitsRow = actionButtons.All(b => b.Rect.Bottom < nextButtonRow);
                    report.AppendLine(name + "/p" + players + "/Buzz-action-layout: available=" + sim.CanPerformFigureAction(1) +
                        ", labels=" + labelsMatch + ", fonts-and-row-gap=" + fitsRow +
                        ", action-bottom=" + actionButtons.Select(b => b.Rect.Bottom).DefaultIfEmpty(-1).Max() +
                        ", next-row=" + nextButtonRow + ", native-glyphs=" + glyphsMatched + "/" + glyphsExpected);
                    Check(sim.CanPerformFigureAction(1) && actionButtons.Length == 3 && labelsMatch && fitsRow
                        && glyphsExpected > 30 && glyphsMatched >= glyphsExpected * 0.75f,
                        name + "/p" + players + "/three-available-Buzz-action-buttons-have-real-glyphs-and-fit", ref checks, ref failures);

                    // Keyboard navigation runs on the same buttons the screen hit test uses, with
                    // focus starting on the first action.
                    PickActiveScreenButtons(sim, out var screenButtons, out _, out _);
                    var navigationState = new ValteTor.Core.MenuNavigationState();
                    var bounds = screenButtons.Select(b => new ValteTor.Core.MenuBounds(b.Rect.X, b.Rect.Y, b.Rect.Width, b.Rect.Height, b.OnClick != null, b.DefaultFocus)).ToArray();
                    long context = UiRouter.NavigationContext(sim, PanelNavigationContext(sim));
                    int firstAction = screenButtons.FindIndex(b => b.Rect.Y == 624);
                    // The first update with neutral input only establishes the context and initial
                    // focus.
                    navigationState.Update(context, bounds, default(ValteTor.Core.MenuNavigationInput), firstAction, false);
                    // Two presses in one direction then one in the other must move focus to the
                    // second, third and second action.
                    int[] expectedFocus = { firstAction + 1, firstAction + 2, firstAction + 1 };
                    bool arrowsSelect = true;
                    for (int step = 0; step < expectedFocus.Length; step++)
                    {
                        // A neutral update after each press releases the key, so each press counts
                        // once.
                        navigationState.Update(context, bounds,
                            new ValteTor.Core.MenuNavigationInput(false, false, step == 2, step != 2, false, false, false, false, false, false, false), -1, false);
                        arrowsSelect &= navigationState.KeyboardActive && navigationState.FocusIndex == expectedFocus[step];
                        navigationState.Update(context, bounds, default(ValteTor.Core.MenuNavigationInput), -1, false);
                    }
                    // The focused button's rectangle is highlighted for the saved screenshot.
                    sim.HoveredButtonRectNdc = MenuButtonHighlight(sim, screenButtons[navigationState.FocusIndex].Rect, bookW, bookH, width, height);
                    RenderCurrentScene("p" + players + "-Buzz-keyboard-flight-focus", true);
                    // The activation input returns the focused index; the button is invoked only
                    // if the navigation context has not changed since the bounds were taken.
                    int activated = navigationState.Update(context, bounds,
                        new ValteTor.Core.MenuNavigationInput(false, false, false, false, false, false, false, false, true, false, false), -1, false);
                    if (activated >= 0 && context == UiRouter.NavigationContext(sim, PanelNavigationContext(sim)))
                        UiRouter.InvokeButton(sim, settings, screenButtons[activated]);
                    // Activating the second action must close the book and start figure 1's action
                    // with index 1.
                    Check(arrowsSelect && activated == firstAction + 1 && UiRouter.Active(sim) == default(ScreenId) && !sim.PointerMode
                        && sim.TryGetFigureAction(figures[1], out flight) && flight.ActionIndex == 1,
                        name + "/p" + players + "/actual-arrows-select-three-actions-and-Enter-starts-Buzz-flight", ref checks, ref failures);
                    FinishFigureActions();
                    sim.HoveredButtonRectNdc = default;
                }

                // Every figure's three actions are clicked on its card with the player 2 units
                // away; only the full-HD profile also renders and compares poses.
                sim.LocalPlayers = 1;
                var savedCamera = sim.Camera;
                for (int i = 0; i < figures.Length; i++)
                for (int action = 0; action < 3; action++)
                {
                    byte[] before = null;
                    (float, float, float, float) poseRect = default;
                    if (name == "fullhd")
                    {
                        sim.Entities.Clear();
                        sim.Entities.Add(figures[i]);
                        float figureHeight = figures[i].Model.Boxes.Max(box => box.Max.Y) * figures[i].Scale;
                        var target = figures[i].Pos + Vector3.UnitY * figureHeight * 0.48f;
                        // forward follows the figure's yaw and side is perpendicular to it, so the
                        // camera sits 5.2 in front and 1.8 to the side of the figure.
                        var forward = new Vector3(MathF.Sin(figures[i].Yaw), 0f, MathF.Cos(figures[i].Yaw));
                        var side = new Vector3(forward.Z, 0f, -forward.X);
                        AimAt(figures[i].Pos + forward * 5.2f + side * 1.8f + Vector3.UnitY * MathF.Max(1.4f, figureHeight * 0.75f), target);
                        before = RenderCurrentScene(null, false);
                        var clip = Vector4.Transform(new Vector4(target, 1f), sim.Camera.View * sim.Camera.Proj((float)width / height));
                        float ndcX = clip.X / clip.W, ndcY = clip.Y / clip.W;
                        // The pose box spans 0.35 either side in x and 0.75 in y around the
                        // projected target.
                        poseRect = (ndcX - .35f, ndcY - .75f, ndcX + .35f, ndcY + .75f);
                    }
                    AuditAllesDicht(sim);
                    OpenFigureAlbum(sim);
                    PanelStates.GetOrCreateValue(sim).FigureSelection = i;
                    sim.Player.Spawn(figures[i].Pos + new Vector3(2f, 0f, 0f));
                    var card = BuildCollectionImage(sim, 1010, 760, out int cardW, out int cardH);
                    renderer.SetCollectionImage(card, cardW, cardH);
                    // A physical card click must close the book and start exactly this figure and
                    // action with time remaining.
                    Check(ClickCollectionButton(sim.FigureActionLabel(i, action)) && UiRouter.Active(sim) == default(ScreenId) && !sim.PointerMode
                        && sim.TryGetFigureAction(figures[i], out performed) && performed.FigureIndex == i && performed.ActionIndex == action && performed.Remaining > 0f,
                        name + "/actual-card-action-click/" + figures[i].Model.Name + "/" + sim.FigureActionLabel(i, action), ref checks, ref failures);
                    if (before != null)
                    {
                        // Advancing actions by 0.8 seconds moves the figure into its action pose
                        // before the comparison render.
                        advanceActions.Invoke(sim, new object[] { 0.8f });
                        var pose = RenderCurrentScene("action-" + i + "-" + action + "-" + figures[i].Model.Name.Replace(' ', '-'), false);
                        int changed = ChangedModelPixels(before, pose, poseRect, false);
                        Check(renderer.EntityDrawCandidateCount == 1 && changed > 20,
                            name + "/native-action-pose/" + figures[i].Model.Name + "/" + sim.FigureActionLabel(i, action) + "-changed-model-pixels=" + changed, ref checks, ref failures);
                    }
                    // While figure 1's first action runs, two availability refreshes must leave
                    // the book clean, so an unchanged status does not mark it dirty.
                    if (i == 1 && action == 0)
                    {
                        OpenFigureAlbum(sim);
                        RefreshFigureAlbumActionAvailability(sim);
                        sim.CollectionDirty = false;
                        RefreshFigureAlbumActionAvailability(sim);
                        Check(!sim.CollectionDirty && !sim.CanPerformFigureAction(i),
                            name + "/unchanged-action-status-does-not-rebuild-book-every-frame", ref checks, ref failures);
                    }
                    FinishFigureActions();
                    // After the action ends, one refresh must mark the book dirty and make the
                    // action available again.
                    if (i == 1 && action == 0)
                    {
                        RefreshFigureAlbumActionAvailability(sim);
                        Check(sim.CollectionDirty && sim.CanPerformFigureAction(i),
                            name + "/finished-action-unlocks-open-book-without-reopening-it", ref checks, ref failures);
                    }
                    Check(!sim.IsFigurePerformingAction(figures[i]) && sim.CanPerformFigureAction(i),
                        name + "/actual-action-timer-completes/" + i + "/" + action, ref checks, ref failures);
                    // The entity list was narrowed to one figure for the pose render, so all
                    // figures are restored.
                    if (before != null)
                    {
                        sim.Entities.Clear();
                        sim.Entities.AddRange(figures);
                    }
                }
                // The camera saved before the action loop is put back.
                sim.Camera = savedCamera;

                // ---- Local render and UI helpers of this profile ----

                // Places the observer camera at eye, looking straight at target.
                void AimAt(Vector3 eye, Vector3 target)
                {
                    // Yaw is atan2 of x over z and pitch atan2 of height over horizontal distance,
                    // so a look vector (1, 1, 0) gives yaw pi/2 and pitch pi/4.
                    var look = target - eye;
                    sim.Camera.Eye = eye;
                    sim.Camera.Yaw = MathF.Atan2(look.X, look.Z);
                    sim.Camera.Pitch = MathF.Atan2(look.Y, new Vector2(look.X, look.Z).Length());
                    sim.Camera.Roll = 0f;
                }

                // Builds every HUD picture the game loop would show for the current state.
                void PrepareHud()
                {
                    // The out width and height of each builder are passed straight into the
                    // matching renderer setter.
                    renderer.SetMenuButtonImage(BuildHudMenuUpdateImage(sim.PointerMode, out int w, out int h), w, h);
                    renderer.SetResumeButtonImage(BuildHudButtonImage("▶ Doorgaan", null, true, 200, 52, out w, out h), w, h);
                    renderer.SetVehicleFinderButtonImage(BuildVehicleFinderToggleImage(sim.VehicleFinderOpen, sim.LocalPlayers, out w, out h), w, h);
                    renderer.SetScoreImage(BuildScoreBadgeImage(sim.Score, 0f, 0, 360, 120, out w, out h), w, h);
                    renderer.SetCompactScoreImage(BuildCompactScoreImage(sim.Score, out w, out h), w, h);
                    renderer.SetQuestTrackerImage(BuildQuestsTrackerImage(sim, 460, QuestTrackerHeight(sim), out w, out h), w, h);
                    renderer.SetCompactQuestTrackerImage(BuildCompactQuestTrackerImage(sim, out w, out h), w, h);
                    // The HUD is compact when the logical UI height of one player's view is under
                    // 800; with two or more players that view is half the window height.
                    bool compact = WorldRenderer.LogicalUiHeight(sim.LocalPlayers >= 2 ? height / 2 : height) < 800f;
                    for (int player = 1; player <= 4; player++)
                    {
                        // Player 1 reads the unnumbered properties, players 2 to 4 the numbered
                        // ones.
                        var selected = player switch { 2 => sim.Selected2, 3 => sim.Selected3, 4 => sim.Selected4, _ => sim.Selected };
                        int index = player switch { 2 => sim.HotbarIndex2, 3 => sim.HotbarIndex3, 4 => sim.HotbarIndex4, _ => sim.HotbarIndex };
                        var image = BuildPlayerSelectedItemHudImage(sim, selected, index, player, out w, out h, compact);
                        // A player without a selected-item picture keeps whatever image the
                        // renderer already had.
                        if (image == null) continue;
                        renderer.SetSelectedItemImage(player, image, w, h);
                        // Only player 1's item picture size is stored.
                        if (player == 1) { selectedW = w; selectedH = h; }
                    }
                    renderer.SetInteractHintImage(BuildInteractHintImage(sim.InteractHint, 900, 80, out w, out h, sim.CanBoardBoatNow,
                        sim.AnyMiniGameActive || sim.Player.Swimming, BoardableVehicleLabel(sim), NearbyFigureActionLabel(sim, 1)), w, h);
                    // A figure target takes priority over an album treasure target for the compass
                    // picture.
                    if (sim.HasFigureTarget)
                        renderer.SetCompassStatusImage(BuildFigureNavigationImage(sim, out w, out h), w, h);
                    else if (sim.HasAlbumTreasureTarget)
                    {
                        var compass = BuildCompassStatusImage(sim.AlbumTreasureTargetName, sim.AlbumTreasureTargetMeters, out w, out h, sim.AlbumTreasureTargetInstruction);
                        if (compass != null) renderer.SetCompassStatusImage(compass, w, h);
                    }
                    var collectionHint = BuildCollectionHintImage(sim, out w, out h);
                    if (collectionHint != null) renderer.SetCollectionHintImage(collectionHint, w, h);
                    // The toast is set or cleared each time, so a hidden message cannot linger
                    // from an earlier scene.
                    if (sim.LastCraftVisible)
                        renderer.SetMessageImage(BuildMessageToastImage(sim.LastCraft, out w, out h), w, h, UiRouter.MessageAboveModal(sim));
                    else renderer.ClearMessageImage();
                    if (sim.VehicleFinderOpen) renderer.SetVehicleFinderImage(BuildVehicleFinderImage(sim, out w, out h), w, h);
                    else renderer.ClearVehicleFinderImage();
                }

                // Renders the current state twice with the cloud time pinned and returns the second
                // frame as RGBA; player 1's viewport size is kept in viewportW and viewportH. With a
                // name the frame is also saved in the profile folder.
                byte[] RenderCurrentScene(string? file, bool hud)
                {
                    // HUD pictures are rebuilt only for HUD renders.
                    if (hud) PrepareHud();
                    int players = Math.Clamp(sim.LocalPlayers, 1, 4);
                    int halfX = width / 2, halfY = height / 2;
                    // Four players split into quadrants; two or three players halve the height,
                    // and only four players also halve the width.
                    viewportW = players == 4 ? halfX : width;
                    viewportH = players >= 2 ? halfY : height;
                    renderer.Prewarm(sim.World, sim.Camera.Eye, sim.Camera.Far);
                    for (int pass = 0; pass < 2; pass++)
                    {
                        // The cloud time is pinned at 40 before every pass.
                        renderer.SetCloudTimeForHarness(40f);
                        if (players == 1)
                        {
                            // A single player renders one full-window view and skips the separate
                            // modal overlay call.
                            renderer.RenderPass(surface, sim, hud, 0, 0, width, height, true, true);
                            continue;
                        }
                        // Two players stack top and bottom; three put one wide view on top and two
                        // below; four use quadrants; odd sizes give the remainder to the lower and
                        // right views.
                        var views = players switch
                        {
                            2 => new[] { (0, 0, width, halfY), (0, halfY, width, height - halfY) },
                            3 => new[] { (0, 0, width, halfY), (0, halfY, halfX, height - halfY), (halfX, halfY, width - halfX, height - halfY) },
                            _ => new[] { (0, 0, halfX, halfY), (halfX, 0, width - halfX, halfY), (0, halfY, halfX, height - halfY), (halfX, halfY, width - halfX, height - halfY) },
                        };
                        var camera = sim.Camera;
                        var target = sim.Target;
                        // The finally block puts back player 1's camera and target, which the loop
                        // swaps for each view.
                        try
                        {
                            for (int view = 0; view < views.Length; view++)
                            {
                                sim.Camera = view switch { 1 => sim.Camera2, 2 => sim.Camera3, 3 => sim.Camera4, _ => camera };
                                sim.Target = view switch { 1 => sim.Target2, 2 => sim.Target3, 3 => sim.Target4, _ => target };
                                var (vx, vy, vw, vh) = views[view];
                                // Only the first view gets the two true flags, and the view number
                                // passed is one-based.
                                renderer.RenderPass(surface, sim, hud, vx, vy, vw, vh, view == 0, view == 0, view + 1);
                            }
                        }
                        finally
                        {
                            sim.Camera = camera;
                            sim.Target = target;
                        }
                        // An open screen is drawn once over the whole surface, after all views.
                        if (hud && UiRouter.Active(sim) != ScreenId.None) renderer.RenderModalOverlay(surface, sim);
                    }
                    // The compass arrow count comes from the last HUD drawn, which is player 1's.
                    primaryCompassArrows = renderer.LastHudCompassArrowCount;
                    var pixels = surface.Capture();
                    if (file != null) SaveRgbaAsPng(pixels, width, height, Path.Combine(profileFolder, file + ".png"));
                    return pixels;
                }

                // Builds the open screen, hands it to the renderer and draws one frame with it.
                void RenderActivePanel()
                {
                    // The image is built for whichever screen is active, and that screen id
                    // decides where it is shown.
                    var panel = BuildActiveScreenImage(sim, settings, out int w, out int h);
                    SetActiveScreenImage(renderer, UiRouter.Active(sim), panel, w, h);
                    RenderCurrentScene(null, true);
                }

                // Builds the collection book (treasure or figure album) at 1010x760 and hands it to
                // the renderer; returns its RGBA pixels.
                byte[] RenderActualCollection()
                {
                    var book = BuildCollectionImage(sim, 1010, 760, out int w, out int h);
                    renderer.SetCollectionImage(book, w, h);
                    return book;
                }

                // Clicks the button with this label where the open screen shows it: its centre is
                // mapped to window pixels and back through the screen's hit test, and only a hit on
                // that same button invokes it.
                bool AssignUiButton(string label)
                {
                    var screen = UiRouter.Active(sim);
                    // Fails when the active screen reports no buttons or a zero-sized picture.
                    if (!PickActiveScreenButtons(sim, out var buttons, out int imgW, out int imgH) || buttons == null || imgW <= 0 || imgH <= 0) return false;
                    var button = buttons.FirstOrDefault(b => b.Label == label);
                    if (button == null) return false;
                    var bounds = MenuScreenBounds(screen, imgW, imgH, width, height);
                    // The button centre in the screen picture is scaled into the screen's window
                    // bounds, then mapped back to picture coordinates.
                    int px = bounds.Left + (int)((button.Rect.Left + button.Rect.Width / 2f) * bounds.Width / imgW);
                    int py = bounds.Top + (int)((button.Rect.Top + button.Rect.Height / 2f) * bounds.Height / imgH);
                    if (!MenuPointToOverlay(sim, px, py, imgW, imgH, width, height, out int ox, out int oy)) return false;
                    // The last button containing the mapped point is taken as the hit; a different
                    // button there fails the click.
                    var hit = buttons.LastOrDefault(b => b.Rect.Contains(ox, oy));
                    if (!ReferenceEquals(hit, button)) return false;
                    UiRouter.InvokeButton(sim, settings, button);
                    return true;
                }

                // The same physical click, only while the collection book is the open screen.
                bool ClickCollectionButton(string label) =>
                    UiRouter.Active(sim) == ScreenId.Collection && AssignUiButton(label);

                // Runs the simulation for dt (also zero) with idle input, so the player's swimming
                // state, the aimed-at target and the interaction hint are current.
                void UpdateInteraction(float dt) =>
                    sim.Update(new ValteTor.Core.FrameInput { HotbarSet = -1 }, dt);

                // Ends every running figure action and its cooldown.
                void FinishFigureActions() => Program.FinishFigureActions(sim, advanceActions!);

                bool IsVisibleRect((float X0, float Y0, float X1, float Y1) rect) => OnScreen(rect);

                // Counts pixels in the NDC rectangle whose summed RGB difference exceeds 30, in player
                // 1's viewport or in the whole frame.
                int ChangedModelPixels(byte[] first, byte[] second, (float X0, float Y0, float X1, float Y1) rect, bool inViewport)
                {
                    // Player 1's viewport starts at the window's top-left, so pixels are still
                    // indexed with the full window width as row stride.
                    int vw = inViewport ? viewportW : width, vh = inViewport ? viewportH : height;
                    // The NDC box becomes pixel bounds rounded outward and clamped; with X0 =
                    // -0.25 and a 1920 wide viewport, left is 720.
                    int left = Math.Clamp((int)MathF.Floor((rect.X0 + 1f) * vw / 2f), 0, vw), right = Math.Clamp((int)MathF.Ceiling((rect.X1 + 1f) * vw / 2f), 0, vw);
                    int top = Math.Clamp((int)MathF.Floor((1f - rect.Y1) * vh / 2f), 0, vh), bottom = Math.Clamp((int)MathF.Ceiling((1f - rect.Y0) * vh / 2f), 0, vh);
                    int changed = 0;
                    for (int y = top; y < bottom; y++)
                        for (int x = left; x < right; x++)
                        {
                            int index = (y * width + x) * 4;
                            // The sum of the three channel differences must exceed 30; alpha is
                            // ignored.
                            if (Math.Abs(first[index] - second[index]) + Math.Abs(first[index + 1] - second[index + 1]) + Math.Abs(first[index + 2] - second[index + 2]) > 30)
                                changed++;
                        }
                    return changed;
                }

                // Projects source pixels of an overlay through the NDC rectangle it was drawn at and
                // counts how many reappear in the frame (each channel within 55, in a 5x5
                // neighbourhood). Expected pixels are the masked pixels (mask alpha 250 or more) or,
                // without a mask, the glyph pixels: nearly opaque and light, or dark when asked.
                (int matched, int expected) MatchProjectedPixels(byte[] frame, byte[] source, int sourceW, int sourceH, Rectangle area,
                    (float X0, float Y0, float X1, float Y1) rect, bool inViewport, byte[]? mask, bool darkGlyphs)
                {
                    int vw = inViewport ? viewportW : width, vh = inViewport ? viewportH : height;
                    // With a mask every pixel of the area is tested; without one every second
                    // pixel from offset 1 on each axis.
                    int matched = 0, expected = 0, step = mask != null ? 1 : 2;
                    for (int y = area.Top + (mask != null ? 0 : 1); y < area.Bottom && y < sourceH; y += step)
                        for (int x = area.Left + (mask != null ? 0 : 1); x < area.Right && x < sourceW; x += step)
                        {
                            if (x < 0 || y < 0) continue;
                            int s = (y * sourceW + x) * 4;
                            if (mask != null)
                            {
                                // The mask covers only the area, so it is indexed relative to the
                                // area's top-left with the area width as stride.
                                int m = ((y - area.Top) * area.Width + (x - area.Left)) * 4;
                                if (mask[m + 3] < 250) continue;
                            }
                            else
                            {
                                int low = Math.Min(source[s], Math.Min(source[s + 1], source[s + 2]));
                                int high = Math.Max(source[s], Math.Max(source[s + 1], source[s + 2]));
                                // With light glyphs the darkest channel must be at least 125 and
                                // the brightest at least 165; with dark glyphs the brightest
                                // channel must be at most 90.
                                bool glyph = source[s + 3] >= 240 && (darkGlyphs ? high <= 90 : low >= 125 && high >= 165);
                                if (!glyph) continue;
                            }
                            expected++;
                            // The source pixel centre is placed proportionally inside the NDC box;
                            // for a box from -0.5 to 0.5 in a 1920 wide view, source pixel 0 of
                            // 1010 lands at x 480.
                            int screenX = (int)((rect.X0 + 1f) * vw / 2f + (x + 0.5f) * (rect.X1 - rect.X0) * vw / (2f * sourceW));
                            int screenY = (int)((1f - rect.Y1) * vh / 2f + (y + 0.5f) * (rect.Y1 - rect.Y0) * vh / (2f * sourceH));
                            bool found = false;
                            // A 5x5 search around the projected point tolerates rounding and
                            // filtering; pixels outside the viewport are skipped.
                            for (int dy = -2; dy <= 2 && !found; dy++)
                                for (int dx = -2; dx <= 2 && !found; dx++)
                                {
                                    int fx = screenX + dx, fy = screenY + dy;
                                    if (fx < 0 || fy < 0 || fx >= vw || fy >= vh) continue;
                                    int f = (fy * width + fx) * 4;
                                    found = Math.Abs(frame[f] - source[s]) <= 55 && Math.Abs(frame[f + 1] - source[s + 1]) <= 55 && Math.Abs(frame[f + 2] - source[s + 2]) <= 55;
                                }
                            if (found) matched++;
                        }
                    return (matched, expected);
                }

                // An RGBA buffer as a bitmap (Format32bppArgb keeps its bytes as BGRA).
                Bitmap RgbaToBitmap(byte[] rgba, int w, int h)
                {
                    var bitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                    var data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    // A copy is swapped from RGBA to BGRA so the caller's buffer is left
                    // untouched.
                    var bgra = (byte[])rgba.Clone();
                    for (int i = 0; i + 3 < bgra.Length; i += 4) (bgra[i], bgra[i + 2]) = (bgra[i + 2], bgra[i]);
                    // At most w*h*4 bytes are copied; the copy assumes the locked bitmap has no
                    // row padding, which holds for 32 bits per pixel.
                    System.Runtime.InteropServices.Marshal.Copy(bgra, 0, data.Scan0, Math.Min(bgra.Length, w * h * 4));
                    bitmap.UnlockBits(data);
                    return bitmap;
                }

                // Saves the rendered book beside its source picture and checks that the book's text
                // really reached the frame.
                void RenderAndCollectionImage(byte[] frame, byte[] book, string label, ref int checks, ref int failures)
                {
                    var body = CenterRect(1010, 760, width, height);
                    var (matched, expected) = MatchProjectedPixels(frame, book, 1010, 760, new Rectangle(0, 0, 1010, 760),
                        (body.Left, body.Top, body.Right, body.Bottom), false, null, false);
                    // The book's NDC rectangle becomes a clamped pixel crop, at least 1 pixel wide
                    // and tall, which is scaled back to 1010x760 for the left half of the sheet.
                    int left = Math.Clamp((int)((body.Left + 1f) * width / 2f), 0, width - 1);
                    int top = Math.Clamp((int)((1f - body.Bottom) * height / 2f), 0, height - 1);
                    int shownW = Math.Clamp((int)(body.Width * width / 2f), 1, width - left);
                    int shownH = Math.Clamp((int)(body.Height * height / 2f), 1, height - top);
                    // The sheet holds the rendered crop on the left and the source picture 12
                    // pixels to its right.
                    using (var sheet = new Bitmap(1010 * 2 + 12, 760))
                    using (var graphics = Graphics.FromImage(sheet))
                    using (var rendered = RgbaToBitmap(frame, width, height))
                    using (var source = RgbaToBitmap(book, 1010, 760))
                    {
                        graphics.Clear(Color.FromArgb(22, 28, 44));
                        graphics.DrawImage(rendered, new Rectangle(0, 0, 1010, 760), new Rectangle(left, top, shownW, shownH), GraphicsUnit.Pixel);
                        graphics.DrawImage(source, new Rectangle(1022, 0, 1010, 760));
                        sheet.Save(Path.Combine(profileFolder, label.Replace('/', '-') + "-rendered-and-source.png"), ImageFormat.Png);
                    }
                    // The whole book must yield over 100 expected glyph pixels, 75 percent of
                    // which must match.
                    Check(expected > 100 && matched >= expected * 0.75f, label + $"/book-glyphs-in-frame={matched}/{expected}", ref checks, ref failures);
                }

                // Opens the player's own saving card of the first series and checks that every card
                // shows the right state (coloured portrait when this player met the figure, grey
                // otherwise), that the count line matches and that the rendered frame shows the card.
                void CheckSavingCard(string label, ref int checks, ref int failures)
                {
                    // The series at the default series value is checked, and the previous series
                    // selection is restored at the end.
                    var series = FigureCatalog.GetSeries(default);
                    bool wasOpen = UiRouter.Active(sim) == ScreenId.Collection;
                    var savedSeries = sim.SelectedFigureSeries;
                    OpenFigureAlbum(sim);
                    SelectFigureAlbumSeries(sim, series.Series);
                    var book = RenderActualCollection();
                    var frame = RenderCurrentScene("saving-card-" + label, true);
                    int rightCards = 0, own = 0;
                    for (int card = 0; card < series.Count; card++)
                    {
                        int figure = series.Start + card;
                        // Each card's expected portrait is drawn in colour when this player found
                        // the figure and grey otherwise.
                        bool found = sim.IsFigureFoundForLocal(figure);
                        if (found) own++;
                        using var expectedPortrait = new Bitmap(43, 58);
                        using (var g = Graphics.FromImage(expectedPortrait))
                            DrawFigurePortrait(g, ValteTor.Core.Models.WorldFigures[figure], new Rectangle(0, 0, 43, 58), found);
                        // Cards share the 4-column grid used for the album portraits; card 5
                        // starts at (280, 303).
                        int cardX = 32 + card % 4 * 239 + 9, cardY = 214 + card / 4 * 80 + 9, pixels = 0, same = 0;
                        for (int y = 0; y < 58; y++)
                            for (int x = 0; x < 43; x++)
                            {
                                var want = expectedPortrait.GetPixel(x, y);
                                if (want.A < 250) continue;
                                pixels++;
                                int index = ((cardY + y) * 1010 + cardX + x) * 4;
                                // Book pixels must match the expected portrait within 8 per
                                // channel, and 90 percent of opaque portrait pixels must match for
                                // the card to be right.
                                if (Math.Abs(book[index] - want.R) <= 8 && Math.Abs(book[index + 1] - want.G) <= 8 && Math.Abs(book[index + 2] - want.B) <= 8)
                                    same++;
                            }
                        if (pixels > 0 && same >= pixels * 0.9f) rightCards++;
                    }
                    var body = CenterRect(1010, 760, width, height);
                    var (matched, expected) = MatchProjectedPixels(frame, book, 1010, 760, new Rectangle(0, 0, 1010, 760),
                        (body.Left, body.Top, body.Right, body.Bottom), false, null, false);
                    // Every card must be right, the count of own finds must match the simulation,
                    // a follow button must exist and the book's glyphs must reach the frame.
                    Check(rightCards == series.Count && own == sim.FigureSeriesFoundForLocal(series.Series)
                        && _infoButtons.Any(b => b.Label == "Zoek deze figuur" || b.Label == "Ga naar deze figuur")
                        && expected > 100 && matched >= expected * 0.75f,
                        name + "/saving-card/" + label + $"/own={own}/{series.Count}-world={sim.FigureSeriesFound(series.Series)}/{series.Count}-cards={rightCards}-glyphs={matched}/{expected}",
                        ref checks, ref failures);
                    sim.SelectFigureSeries(savedSeries);
                    // The book is closed again only if it was not already open before the check.
                    if (!wasOpen) UiRouter.ResumeGameplay(sim);
                }

                // Renders one HUD situation and checks what the player must see there: the hint
                // panel when one is expected, the figure route card with its real glyphs while a
                // figure is followed, the vehicle finder when it is open, no overlap between hint,
                // route card and toast, and the figure search arrow resting or showing.
                void CheckHudScene(string prefix, string scene, bool pointer, bool hintExpected, bool finderExpected, bool? searchArrow,
                    ref int checks, ref int failures)
                {
                    bool savedPointer = sim.PointerMode;
                    // Pointer mode is forced for the scene and restored at the end.
                    sim.PointerMode = pointer;
                    var frame = RenderCurrentScene(prefix.Replace('/', '-') + "-" + scene, true);
                    var hintRect = renderer.LastInteractHintRectNdc;
                    var statusRect = renderer.LastTreasureStatusRectNdc;
                    var messageRect = renderer.LastMessageRectNdc;
                    int arrows = primaryCompassArrows;
                    bool hintOk = true;
                    string detail = "";
                    // The hint picture is rebuilt with the same inputs PrepareHud used, so its
                    // glyphs can be matched inside the rectangle the renderer reported.
                    if (hintExpected)
                    {
                        var hintImage = BuildInteractHintImage(sim.InteractHint, 900, 80, out int hintW, out int hintH, sim.CanBoardBoatNow,
                            sim.AnyMiniGameActive || sim.Player.Swimming, BoardableVehicleLabel(sim), NearbyFigureActionLabel(sim, 1));
                        var (hm, he) = MatchProjectedPixels(frame, hintImage, hintW, hintH, new Rectangle(18, 6, hintW - 36, hintH - 12), hintRect, true, null, false);
                        hintOk = IsVisibleRect(hintRect) && he > 30 && hm >= he * 0.75f;
                        detail += $"-hint={hm}/{he}";
                    }
                    bool statusOk = true;
                    // The route card is checked only while a figure is followed and the compass is
                    // enabled.
                    if (sim.HasFigureTarget && sim.CompassEnabled)
                    {
                        var navigation = BuildFigureNavigationImage(sim, out int navW, out int navH);
                        var (sm, se) = MatchProjectedPixels(frame, navigation, navW, navH, new Rectangle(14, 4, navW - 28, 30), statusRect, true, null, false);
                        statusOk = renderer.LastFigureTargetStatusDrawn && IsVisibleRect(statusRect) && se > 30 && sm >= se * 0.75f;
                        detail += $"-route={sm}/{se}";
                    }
                    bool finderOk = true;
                    if (finderExpected)
                    {
                        // A second render with the finder closed gives the reference; more than
                        // 1000 changed pixels in player 1's view prove the finder was drawn, and
                        // the flag is set back to open.
                        sim.VehicleFinderOpen = false;
                        var withoutFinder = RenderCurrentScene(null, true);
                        sim.VehicleFinderOpen = true;
                        int finderPixels = ChangedModelPixels(frame, withoutFinder, (-1f, -1f, 1f, 1f), true);
                        finderOk = finderPixels > 1000;
                        detail += $"-finder-pixels={finderPixels}";
                    }
                    var shown = new List<(float X0, float Y0, float X1, float Y1)>();
                    // Only rectangles that lie on screen take part in the pairwise overlap test.
                    foreach (var rect in new[] { hintRect, statusRect, messageRect })
                        if (IsVisibleRect(rect)) shown.Add(rect);
                    bool apart = !shown.SelectMany((a, i) => shown.Skip(i + 1).Select(b => HudRectsOverlap(a, b))).Any(v => v);
                    // With an expected arrow state, both the simulation's flag and the drawn arrow
                    // count must agree with it; null skips this test.
                    bool arrowOk = searchArrow is null || (sim.FigureSearchArrowVisible == searchArrow.Value && (arrows > 0) == searchArrow.Value);
                    if (searchArrow is not null) detail += $"-arrows={arrows}";
                    Check(hintOk && statusOk && finderOk && apart && arrowOk, prefix + "/hud-" + scene + detail, ref checks, ref failures);
                    sim.PointerMode = savedPointer;
                }
            }
        }
        catch (Exception error)
        {
            // An exception ends the remaining checks and counts as one extra failure, with its
            // full text in the report.
            failures++;
            report.AppendLine("figuresRenderSmoke=FAIL " + error);
        }
        finally
        {
            // The global UI viewport context and scale are reset even after an exception.
            WorldRenderer.SetUiViewportContext(0, 0, 0, 0, 96);
            WorldRenderer.UiScale = 1f;
        }
        report.AppendLine($"checks={checks}; failures={failures}; worldSaves=none; networking=none");
        // The report is written as UTF-8 without a byte order mark and also printed to the
        // console.
        File.WriteAllText(Path.Combine(folder, "report.txt"), report.ToString(), new UTF8Encoding(false));
        Console.WriteLine(report.ToString());
        return failures != 0 ? 1 : 0;
    }

    /// <summary>
    /// The focus highlight for a button of the open screen: the button's rectangle in the screen
    /// picture, mapped to where the screen is drawn, as NDC (left, bottom, right, top).
    /// </summary>
    private static (float X, float Y, float W, float H) MenuButtonHighlight(ValteTor.Core.Simulation sim, Rectangle button, int imageW, int imageH, int screenW, int screenH)
    {
        // Any zero or negative size returns the default rectangle instead of dividing by zero.
        if (imageW <= 0 || imageH <= 0 || screenW <= 0 || screenH <= 0) return default;
        var bounds = MenuScreenBounds(UiRouter.Active(sim), imageW, imageH, screenW, screenH);
        // Button edges are scaled from picture pixels into the window area where the active screen
        // is shown.
        float x0 = bounds.Left + (float)button.Left * bounds.Width / imageW, x1 = bounds.Left + (float)button.Right * bounds.Width / imageW;
        float y0 = bounds.Top + (float)button.Top * bounds.Height / imageH, y1 = bounds.Top + (float)button.Bottom * bounds.Height / imageH;
        // x maps from 0..screenW to -1..1, while y is flipped, so the bottom NDC edge comes from
        // the lower pixel edge; y1 = 540 on a 1080 high screen gives 0.
        return (x0 / screenW * 2f - 1f, 1f - y1 / screenH * 2f, x1 / screenW * 2f - 1f, 1f - y0 / screenH * 2f);
    }
}
