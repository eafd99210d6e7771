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
    /// Renders each figure at two screen profiles and walks the album, hunt HUD, swimming, boat,
    /// shared-found and action flows, recording every Check. Returns 1 when any check fails or an
    /// exception escapes, otherwise 0; the report is written in both cases.
    /// </summary>
    private static int RunFiguresRenderSmoke(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        // Trims whitespace and then surrounding quotes so a quoted path argument still resolves.
        string folder = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(folder);
        var report = new StringBuilder();
        int checks = 0, failures = 0;
        try
        {
            // Hardware D3D11 is requested, but a WARP fallback is still reported and counted as a
            // failed check below rather than aborting the run.
            using var device = new GraphicsDevice(new ValteTor.Core.TextureAtlas(1, ValteTor.Core.WorldEdition.Normal), false);
            using var renderer = new WorldRenderer(device) { FarBoats = false, ShowFirstPersonHand = false };
            report.AppendLine("device=" + (device.IsWarp ? "WARP" : "HardwareD3D11"));
            Check(!device.IsWarp, "hardware-d3d11", ref checks, ref failures);
            var settings = new ValteTor.Core.Settings();
            // Each profile pairs a pixel size with a DPI. The second profile has double the DPI of
            // the first, so UI layout is exercised at two scale factors.
            foreach (var (name, width, height, dpi) in new[] { ("fullhd", 1920, 1080, 96), ("5k", 5120, 2880, 192) })
            {
                var profileFolder = Path.Combine(folder, name); Directory.CreateDirectory(profileFolder);
                // A fresh simulation per profile keeps found state, actions and timers from one
                // profile out of the next.
                var sim = new ValteTor.Core.Simulation(20261007, 96, 3, edition: ValteTor.Core.WorldEdition.Normal)
                { WelcomeOpen = false, DistantTerrain = false };
                AuditAllesDicht(sim);
                // All entities, docked boats and vehicles are removed so only the spawned figures
                // can change pixels or trigger interaction.
                sim.Entities.Clear(); sim.DockedBoats.Clear();
                sim.AirplaneAlive = sim.HelicopterAlive = sim.RocketAlive = sim.BalloonAlive = sim.TrainCartAlive = false;
                sim.BoatAlive = false;
                sim.DiscoveryHelperEnabled = false;
                // Clear, locked weather at a fixed time of day keeps lighting stable, so pixel
                // differences come from the figure, not the sky.
                sim.Weather.ForceState(ValteTor.Core.Weather.Kind.Clear); sim.Weather.Locked = true; sim.Time.Day = 0.5f;
                // TZ and PZ mark the corner beyond which the test area becomes a pool. Sand fills
                // up to y 31 and water up to y 40; elsewhere dirt is capped by grass at y 39, so
                // entities at y 40 stand on ground.
                const int Origin = 160, TZ = 204, PZ = 194;
                // The area must be loaded before the per-block writes below, or Set would target
                // chunks that do not exist yet.
                sim.World.EnsureArea(Origin, Origin, Origin + 64, Origin + 64);
                // Covers Origin..Origin+64 inclusive on both axes, 65 by 65 columns, over the full
                // world height.
                for (int x0 = Origin; x0 <= Origin + 64; x0++)
                for (int z0 = Origin; z0 <= Origin + 64; z0++)
                for (int y0 = 0; y0 < sim.World.Height; y0++)
                    sim.World.Set(x0, y0, z0, x0 >= TZ && z0 >= PZ
                        ? (y0 <= 31 ? ValteTor.Core.BlockType.Sand : y0 <= 40 ? ValteTor.Core.BlockType.Water : ValteTor.Core.BlockType.Air)
                        : (y0 < 39 ? ValteTor.Core.BlockType.Dirt : y0 == 39 ? ValteTor.Core.BlockType.Grass : ValteTor.Core.BlockType.Air));
                // Sixteen figures sit on a 4 by 4 grid with 6-block spacing. For example, index 5
                // is at column 1, row 1, so it lands at Origin+18.5, Origin+18.5. Each gets a
                // distinct seed and a NetworkId of 100 plus its index, which later checks compare
                // against.
                var figures = ValteTor.Core.Models.WorldFigures.Take(16)
                    .Select((m, i) => new ValteTor.Core.Entity(new Vector3(Origin + 12.5f + (i % 4) * 6f, 40f, Origin + 12.5f + (i / 4) * 6f), m, 20261007 + i * 997, false) { NetworkId = 100 + i }).ToArray();
                sim.Entities.AddRange(figures);
                sim.Player.Spawn(new Vector3(Origin + 38.5f, 40f, Origin + 28.5f));
                sim.Player2.Spawn(new Vector3(Origin + 39.5f, 40f, Origin + 28.5f)); sim.Player3.Spawn(new Vector3(Origin + 40.5f, 40f, Origin + 28.5f)); sim.Player4.Spawn(new Vector3(Origin + 41.5f, 40f, Origin + 28.5f));
                // The save string lists each figure's index and exact position. The R format
                // round-trips the floats, so the restore can be compared with == against Pos. The
                // trailing ';' matches the separator after each entry.
                string saved = "1|198.5,40,188.5|65535|" +
                    string.Join(";", figures.Select((e, i) => FormattableString.Invariant($"{i},{e.Pos.X:R},{e.Pos.Y:R},{e.Pos.Z:R}"))) + ";";
                Check(sim.RestoreFigureHuntSave(saved), name + "/valid-persisted-native-stage-homes", ref checks, ref failures);
                // The private presence timer is pushed far ahead so the simulation does not
                // respawn or move figures during the test.
                typeof(ValteTor.Core.Simulation).GetField("_figurePresenceTimer", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(sim, 3600f);
                // Sixteen figures are spawned, but the hunt counts 38 in total, so FiguresTotal
                // differs from the spawned count.
                Check(figures.Length == 16 && sim.FiguresTotal == 38 && sim.FiguresFound == 0, name + "/sixteen-unfound-real-figures", ref checks, ref failures);
                // Height is the highest box top times the entity's scale. Index 1 must be the
                // tallest of the spawned figures.
                Check(figures.Select((e, i) => new { i, height = e.Model.Boxes.Max(box => box.Max.Y) * e.Scale }).MaxBy(e => e.height).i == 1,
                    name + "/Buzz-is-tallest-actual-spawned-model", ref checks, ref failures);
                // Requires a clear margin: Buzz's unscaled height times 0.85 must still exceed
                // every other figure's height times 1.2, so the check fails on close calls.
                float buzzMin = figures[1].Model.Boxes.Max(box => box.Max.Y) * 0.85f;
                float otherMax = figures.Where((_, i) => i != 1).Max(e => e.Model.Boxes.Max(box => box.Max.Y) * 1.2f);
                Check(buzzMin > otherMax, name + $"/Buzz-minimum-height={buzzMin:F3}-exceeds-other-maximum={otherMax:F3}", ref checks, ref failures);

                // Must reuse the entities restored above rather than spawn new ones; the next
                // check compares identity, position and NetworkId for all sixteen.
                sim.EnsureWorldFiguresNear(sim.Player.Position);
                Check(figures.All(e => sim.Entities.Contains(e)) &&
                        Enumerable.Range(0, 16).All(i => sim.FigureEntity(i) == figures[i] && sim.FigureWorldPosition(i) == figures[i].Pos &&
                        sim.FigureNetworkId(i) == 100 + i),
                    name + "/existing-Disney-figures-are-reused-with-new-series", ref checks, ref failures);

                // Sets the static UI viewport for this profile; the finally block resets it so
                // later runs do not inherit it.
                WorldRenderer.SetUiViewportContext(width, height, width, height, dpi);
                WorldRenderer.UiScale = 1f;
                using var surface = new OffscreenSurface(device, width, height);
                // These fields are shared with the local render helpers and are reset per profile.
                viewportW = width; viewportH = height; primaryCompassArrows = selectedW = selectedH = 0;
                for (int i = 2; i <= 4; i++)
                {
                    var bytes = BuildSplitLabelImage(i, out int lw, out int lh);
                    renderer.SetSplitLabelImage(i, bytes, lw, lh);
                }
                // Single-player view so each figure's 3D render fills one viewport.
                sim.LocalPlayers = 1;
                for (int i = 0; i < figures.Length; i++)
                {
                    var e = figures[i];
                    string prefix = name + "/model-" + i + "-" + e.Model.Name;
                    Check(sim.FigureEntity(i) == e && sim.FigureWorldPosition(i) == e.Pos &&
                        sim.FigureNetworkId(i) == 100 + i &&
                        e.IsGroundPoseSafe(sim.World, e.Pos, e.Yaw, 4f) && e.Model.Animated &&
                        e.Model.Behavior == ValteTor.Core.Behavior.Walk && !e.Stationary,
                        prefix + "/live-grounded-walker", ref checks, ref failures);
                    var basePos = e.Pos;
                    // Private walking state is forced: a long timer with nonzero velocity, so the
                    // next Update produces a walk instead of an idle pause.
                    foreach (var (field, value) in new (string Field, float Value)[] {
                        ("_timer", 600), ("_vx", 0.6f), ("_vz", 0.8f) })
                    {
                        typeof(ValteTor.Core.Entity).GetField(field,
                            BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(e, value);
                    }
                    // A tiny update records a settled yaw and phase, then the position is restored
                    // so the base render is taken from the original spot.
                    e.Update(sim.World, 0.001f); float baseYaw = e.Yaw, basePhase = e.Phase; e.Pos = basePos;
                    // Only this figure is left in the scene, so changed pixels and draw counts
                    // belong to it alone.
                    sim.Entities.Clear(); sim.Entities.Add(e);
                    float figureHeight = e.Model.Boxes.Max(box => box.Max.Y) * e.Scale;
                    // Aims at 48% of the figure's height, about its middle, from 5.5 blocks away
                    // and at least 1.4 blocks up.
                    var target = basePos + Vector3.UnitY * figureHeight * 0.48f;
                    const float distance = 5.5f;
                    AimAt(basePos + new Vector3(distance, MathF.Max(1.4f, figureHeight * 0.75f), 1.2f), target);
                    var baseBytes = RenderCurrentScene($"figure-{i}-{e.Model.Name.Replace(' ', '-')}-3d", false);
                    int actualBoxVertices = renderer.EntityBoxVertexCount;
                    // Each model box is drawn as 36 vertices: 6 faces times 2 triangles times 3
                    // vertices.
                    Check(renderer.EntityDrawCandidateCount == 1 && actualBoxVertices == e.Model.Boxes.Length * 36,
                        prefix + "/actual-box-vertices=" + actualBoxVertices, ref checks, ref failures);
                    // Advances by PI/(18*PhaseSpeed) seconds, which moves the gait phase by PI/18
                    // radians, enough to move the limbs visibly.
                    e.Update(sim.World, MathF.PI / (18f * e.PhaseSpeed));
                    float moved = Vector3.Distance(basePos, e.Pos);
                    Check(moved > .05f && e.Moving && e.Phase > basePhase && e.IsGroundPoseSafe(sim.World, e.Pos, e.Yaw, 4f),
                        prefix + "/real-walk-moved=" + moved.ToString("F3"), ref checks, ref failures);
                    // Position and yaw are restored while the advanced phase is kept, so the pixel
                    // diff isolates the animation pose rather than movement.
                    e.Pos = basePos; e.Yaw = baseYaw;
                    var gaitBytes = RenderCurrentScene(name == "fullhd" ? $"figure-{i}-walking" : null, false);
                    // Projects the target point so the measurement rectangle follows where the
                    // figure actually appears on screen. Clip.W must be positive, which the
                    // visibility check requires.
                    var clip = Vector4.Transform(new Vector4(target, 1), sim.Camera.View * sim.Camera.Proj((float)width / height));
                    float ndcX = clip.X / clip.W, ndcY = clip.Y / clip.W;
                    // The rectangle is a window in NDC space, half-width 0.25 and half-height
                    // 0.45, centred on the projected target.
                    var measureRect = (ndcX - .25f, ndcY - .45f, ndcX + .25f, ndcY + .45f);
                    int changed = ChangedModelPixels(baseBytes, gaitBytes, measureRect, false);
                    // Comparing against an empty scene measures how many pixels the figure itself
                    // covers.
                    sim.Entities.Clear(); var empty = RenderCurrentScene(null, false);
                    int actualPixels = ChangedModelPixels(gaitBytes, empty, measureRect, false);
                    Check(clip.W > 0 && actualPixels > 100, prefix + "/visible-3d-pixels=" + actualPixels,
                        ref checks, ref failures);
                    Check(changed > BuildBookMaterialsPerPage, prefix + "/actual-walking-animation-pixels=" + changed,
                        ref checks, ref failures);
                    // The portrait is 43 by 58 pixels, the same size as the album card portrait
                    // checked later.
                    using var portrait = new Bitmap(21 * 2 + 1, 29 * 2);
                    using (var g = Graphics.FromImage(portrait))
                        DrawFigurePortrait(g, e.Model, new Rectangle(0, 0, portrait.Width, portrait.Height), true);
                    int realModelPixels = 0;
                    for (int y = 0; y < portrait.Height; y++)
                    for (int x = 0; x < portrait.Width; x++)
                    {
                        var pixel = portrait.GetPixel(x, y);
                        // Counts only mostly opaque pixels, so antialiased edges do not inflate
                        // the count.
                        if (pixel.A > 128) realModelPixels++;
                    }
                    Check(realModelPixels > 150, prefix + "/actual-model-portrait-pixels=" + realModelPixels,
                        ref checks, ref failures);
                    // Restores all figures after each per-figure isolation.
                    sim.Entities.AddRange(figures);
                }
                // Four 320-pixel tiles across make a 1280-pixel-wide sheet. Rows are spaced 300
                // apart, so four rows fit in the 1200-pixel height.
                const int figureTilesAcross = 4, figureTileSize = 320, figureTileTextSpace = 30;
                int compositeSize = figureTilesAcross * figureTileSize;
                // Crops a centred square 80% of the frame height from each saved render. For
                // example, at 1080 high this is 864 pixels, scaled down to a 256-pixel tile.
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
                // A shared camera for all split-screen views keeps the album renders comparable
                // across player counts.
                AimAt(new Vector3(198.5f, 42f, 190.5f), new Vector3(182f, 41f, 181f));
                sim.Camera4 = sim.Camera3 = sim.Camera2 = sim.Camera;
                int[] playerCounts = { 1, 2, 4 };
                for (int pc = 0; pc < playerCounts.Length; pc++)
                {
                    int players = playerCounts[pc];
                    string prefix = $"{name}/p{players}";
                    sim.LocalPlayers = players;
                    AuditAllesDicht(sim);
                    EnablePanelHistory(sim);
                    sim.PauseOpen = true; sim.PausePage = 2;
                    RenderActivePanel();
                    // Enters the album through the real pause-menu button, not by setting state
                    // directly.
                    Check(AssignUiButton("Figuren vinden")
                        && UiRouter.Active(sim) == ScreenId.Collection && PanelStates.GetOrCreateValue(sim).FigureAlbum,
                        prefix + "/actual-pause-book-entry-hitbox", ref checks, ref failures);
                    var book = RenderActualCollection();
                    var buttons = _infoButtons.ToArray();
                    // Every figure needs a card button. All buttons must lie within the 1010 by
                    // 760 book image, and no pair may intersect; each pair is compared once.
                    Check(figures.All(e => buttons.Any(b => b.Label == e.Model.Name))
                            && buttons.All(b => b.Rect.Left >= 0 && b.Rect.Top >= 0 && b.Rect.Right <= 1010 && b.Rect.Bottom <= 760)
                            && !buttons.SelectMany((b, index) => buttons.Skip(index + 1).Select(other => other.Rect.IntersectsWith(b.Rect))).Any(v => v),
                        prefix + "/all-sixteen-cards-and-actions-fit-without-overlap", ref checks, ref failures);
                    var actual = RenderCurrentScene("p" + players + "-figure-book", true);
                    SaveRgbaAsPng(book, 1010, 760,
                        Path.Combine(profileFolder, $"p{players}-figure-book-source.png"));
                    // The book texture is centred in the frame; bodyRect is its position in NDC
                    // space.
                    var bodyRect = CenterRect(1010, 760, width, height);
                    int portraitMatches = 0;
                    for (int i = 0; i < figures.Length; i++)
                    {
                        // Card origins follow a 4-column grid with 239-pixel columns, plus a
                        // 9-pixel inset to reach the portrait area.
                        int cardX = 32 + (i % 4) * 239 + 9;
                        int cardY = 214 + (i / 4) * P + 9;
                        using var portrait = new Bitmap(43, 58);
                        using (var g = Graphics.FromImage(portrait))
                            DrawFigurePortrait(g, figures[i].Model, new Rectangle(0, 0, 43, 58), false);
                        var (matched, expected) = MatchProjectedPixels(actual, book, 1010, 760,
                            new Rectangle(cardX, cardY, 43, 58),
                            (bodyRect.Left, bodyRect.Top, bodyRect.Right, bodyRect.Bottom), false,
                            BitmapToRgba(portrait, 43, 58), false);
                        // A portrait counts only if at least 15 pixels are expected and 75% of
                        // them are found.
                        if (expected >= 15 && matched >= expected * 0.75f)
                            portraitMatches++;
                        report.AppendLine($"{prefix}/portrait-{i}: matched-model-pixels={matched}/{expected}");
                        int x = cardX + 21;
                        int y = cardY + 27;
                        // Maps one book pixel, the portrait centre, to frame pixels. The divisors
                        // 2020 and 1520 are twice the book size, because the NDC span is 2 wide.
                        // Only the mismatch is logged; it never fails the run.
                        int actualX = (int)((bodyRect.Left + 1f) * width / 2f +
                            x * bodyRect.Width * width / 2020f);
                        int actualY = (int)((1f - bodyRect.Bottom) * height / 2f +
                            y * bodyRect.Height * height / 1520f);
                        // The frame and book buffers are tightly packed RGBA, so a pixel's index
                        // is (y*stride+x)*4.
                        int actualIndex = (actualY * width + actualX) * 4;
                        int sourceIndex = (y * 1010 + x) * 4;
                        int delta = Enumerable.Range(0, 3).Max(c => Math.Abs(actual[actualIndex + c] - book[sourceIndex + c]));
                        if (delta > 40)
                        {
                            report.AppendLine($"{prefix}/original-one-point-diagnostic {figures[i].Model.Name}: delta={delta}; " +
                                $"source={book[sourceIndex]},{book[sourceIndex + 1]},{book[sourceIndex + 2]}; " +
                                $"actual={actual[actualIndex]},{actual[actualIndex + 1]},{actual[actualIndex + 2]}");
                        }
                    }
                    Check(portraitMatches == 16, prefix + "/all-model-portraits-reach-real-modal-pixels=" + portraitMatches, ref checks, ref failures);
                    RenderAndCollectionImage(actual, book, prefix + "/unfound-saving-card", ref checks, ref failures);

                    // Rows 546 to 605 of the book hold the selection text. Changes there show that
                    // the hint was redrawn.
                    const int actualTextTop = 546, actualTextBottom = actualTextTop + 60;
                    for (int i = 0; i < figures.Length; i++)
                    {
                        var previous = book;
                        bool selected = AssignUiButton(figures[i].Model.Name);
                        book = RenderActualCollection();
                        int changed = 0;
                        for (int y = actualTextTop; y < actualTextBottom; y++)
                        for (int x = 48, row = y * 1010 * 4; x < 1010 - 48; x++)
                        {
                            int index = row + x * 4;
                            // The per-channel RGB difference must exceed 35 in total to count,
                            // which ignores small blending noise.
                            if (Math.Abs(previous[index] - book[index]) + Math.Abs(previous[index + 1] - book[index + 1]) + Math.Abs(previous[index + 2] - book[index + 2]) > 35)
                                changed++;
                        }
                        // The first selection may already be the default, so only later selections
                        // must change the text area.
                        Check(selected && PanelStates.GetOrCreateValue(sim).FigureSelection == i && sim.FigureHint(i).Length > 0 && sim.FigureSearchAreaName(i).Length > 0 && (i == 0 || changed > 50),
                            prefix + "/select-and-show-hint-" + i, ref checks, ref failures);
                    }

                    RenderCurrentScene("p" + players + "-selected-sulley", true);
                    // After the selection loop the last figure is selected. Its locked action must
                    // leave the book open and unlock nothing.
                    Check(AssignUiButton("🔒 " + sim.FigureActionLabel(15, 0))
                        && UiRouter.Active(sim) == ScreenId.Collection && sim.FigureFoundMask == 0 && !sim.CanPerformFigureAction(15),
                        prefix + "/locked-figure-action-does-not-unlock-or-close-book", ref checks, ref failures);
                    Check(AssignUiButton("Zoek deze figuur") && UiRouter.Active(sim) == default(ScreenId) && sim.HasFigureTarget
                        && sim.FigureTargetName == "Sulley" && sim.FigureTargetMeters > 0 && !sim.PointerMode,
                        prefix + "/follow-selected-and-resume", ref checks, ref failures);
                    OpenFigureAlbum(sim);
                    RenderActualCollection();
                    Check(AssignUiButton("Pijl uit") && UiRouter.Active(sim) == default(ScreenId) && !sim.HasFigureTarget,
                        prefix + "/stop-figure-arrow-and-resume", ref checks, ref failures);
                    OpenFigureAlbum(sim);
                    RenderActualCollection();
                    Check(AssignUiButton("Zoek ze allemaal") && UiRouter.Active(sim) == default(ScreenId) && sim.HasFigureTarget,
                        prefix + "/start-hunt-and-resume", ref checks, ref failures);
                    AuditAllesDicht(sim);
                    sim.PauseOpen = true; sim.PausePage = 2;
                    RenderActivePanel();
                    // Reopens through the pause menu, so the back button returns to pause page 2.
                    AssignUiButton("Figuren vinden");
                    RenderActualCollection();
                    Check(AssignUiButton("← Terug") && UiRouter.Active(sim) == ScreenId.Pause && sim.PausePage == 2,
                        prefix + "/back-retains-books-menu", ref checks, ref failures);
                    RenderActivePanel();
                    AssignUiButton("Figuren vinden");
                    RenderActualCollection();
                    Check(AssignUiButton("Schattenalbum →") && !PanelStates.GetOrCreateValue(sim).FigureAlbum,
                        prefix + "/switch-to-treasure-book", ref checks, ref failures);
                    RenderActualCollection();
                    Check(AssignUiButton("Figuren vinden →") && PanelStates.GetOrCreateValue(sim).FigureAlbum,
                        prefix + "/switch-back-to-figures", ref checks, ref failures);
                    RenderActualCollection();
                    Check(AssignUiButton("Sluiten") && UiRouter.Active(sim) == default(ScreenId) && !sim.PointerMode,
                        prefix + "/close-resumes-playing", ref checks, ref failures);
                    // None of the navigation above may mark a figure as found.
                    Check(sim.FigureFoundMask == 0, prefix + "/opening-selecting-and-following-do-not-unlock-cards", ref checks, ref failures);

                    sim.LastTreasureGlow = 0f;
                    sim.LastCraft = "";
                    sim.InBoat = false;
                    sim.BoatAlive = false;
                    sim.VehicleFinderOpen = false;
                    // Follows the first figure to set up a hunt target for the HUD scenes.
                    sim.FollowFigure(0);
                    sim.LastCraft = "";
                    sim.Player.Spawn(new Vector3(198.5f, 40f, 188.5f));
                    sim.Player.Flying = false;
                    sim.HudEssentialsMode = false;
                    sim.HudControlsHintEnabled = true;
                    sim.MinimapOpen = true;
                    UpdateInteraction(0f);
                    CheckHudScene(prefix, "normal-hud", false, false, false, null, ref checks, ref failures);
                    sim.HudEssentialsMode = true;
                    sim.HudControlsHintEnabled = false;
                    CheckHudScene(prefix, "quiet-hud", false, false, false, null, ref checks, ref failures);

                    var home = sim.Player.Position;
                    var advanceNavigation = typeof(ValteTor.Core.Simulation).GetMethod("AdvanceFigureHuntNavigation", BindingFlags.Instance | BindingFlags.NonPublic)!;
                    var updateWaypoint = typeof(ValteTor.Core.Simulation).GetMethod("UpdateFigureWaypoint", BindingFlags.Instance | BindingFlags.NonPublic)!;
                    using (var measureBitmap = new Bitmap(560, L))
                    using (var measureGraphics = Graphics.FromImage(measureBitmap))
                    using (var measureFont = new Font("Segoe UI", 11.5f, FontStyle.Bold))
                    {
                        // From 180 blocks away the target is never exact. Area and hint text must
                        // each fit within 532 of the 560-pixel width at this font.
                        for (int i = 0; i < figures.Length; i++)
                        {
                            sim.Player.Spawn(figures[i].Pos + new Vector3(180f, 0f, 0f));
                            sim.FollowFigure(i);
                            float areaWidth = measureGraphics.MeasureString(sim.FigureTargetAreaName, measureFont).Width;
                            float hintWidth = measureGraphics.MeasureString(sim.FigureTargetHint, measureFont).Width;
                            Check(!sim.FigureTargetIsExact && areaWidth <= 532f && hintWidth <= 532f,
                                prefix + "/readable-unabridged-area-and-recognition-hint/" + i + $"-widths={areaWidth:F1},{hintWidth:F1}", ref checks, ref failures);
                        }
                    }

                    // Distances cover the three tiers. Coarse tiers must keep the waypoint off the
                    // figure and round the distance to multiples of 50; only the near tier points
                    // exactly at the figure.
                    foreach (var (label, distance, exact) in new (string, float, bool)[] { ("far", 180f, false), ("search-area", 55f, false), ("near", 18f, true) })
                    {
                        sim.Player.Spawn(figures[0].Pos + new Vector3(distance, 0f, 0f));
                        bool navigates = sim.FollowFigure(0) && sim.FigureTargetIsExact == exact && !sim.IsFigureFound(0)
                            && sim.FigureTargetAreaName == sim.FigureSearchAreaName(0)
                            && (exact
                                ? sim.Waypoint == figures[0].Pos
                                : sim.Waypoint != figures[0].Pos && sim.FigureTargetMeters % 50 == 0);
                        Check(navigates, prefix + "/" + label + "/actual-region-or-precise-navigation-without-unlocking", ref checks, ref failures);
                        sim.LastCraft = "";
                        CheckHudScene(prefix, "hunt-" + label, false, false, false, true, ref checks, ref failures);
                        if (label == "far")
                        {
                            var beforeRest = BuildFigureNavigationImage(sim, out _, out _);
                            // Advances 6 seconds and then refreshes the waypoint. The arrow should
                            // be resting, but the distance text stays visible.
                            for (int step = 0; step < 6; step++)
                                advanceNavigation.Invoke(sim, new object[] { 1f });
                            updateWaypoint.Invoke(sim, null);
                            Check(sim.FigureSearchDistanceVisible && sim.FigureTargetDistanceText.Length > 0,
                                prefix + "/distance-remains-visible-during-arrow-rest", ref checks, ref failures);
                            CheckHudScene(prefix, "hunt-far-arrow-rest", false, false, false, false, ref checks, ref failures);
                            var savedWaypoint = sim.Waypoint;
                            // A temporary quest waypoint must still draw one compass arrow while
                            // the figure arrow rests. It is restored right after.
                            sim.Waypoint = sim.Player.Position + new Vector3(0f, 0f, 60f);
                            sim.WaypointFollowQuestTarget = true;
                            RenderCurrentScene(null, true);
                            Check(!sim.HasFigureTarget && primaryCompassArrows == 1,
                                prefix + "/ordinary-quest-arrow-remains-visible-during-search-arrow-rest", ref checks, ref failures);
                            sim.Waypoint = savedWaypoint;
                            sim.WaypointFollowQuestTarget = false;
                            // A further 9 seconds brings the total to 15, when the distance hides.
                            // Only the first 67200 bytes, the distance area, may differ; the rest
                            // must be identical.
                            for (int step = 0; step < 9; step++)
                                advanceNavigation.Invoke(sim, new object[] { 1f });
                            var hiddenDistance = BuildFigureNavigationImage(sim, out _, out _);
                            Check(!sim.FigureSearchDistanceVisible && sim.FigureTargetDistanceText.Length == 0
                                && !beforeRest.Take(67200).SequenceEqual(hiddenDistance.Take(67200))
                                && beforeRest.Skip(67200).SequenceEqual(hiddenDistance.Skip(67200)),
                                prefix + "/distance-hidden-at-15-seconds-keeps-identical-area-and-recognition-pixels", ref checks, ref failures);
                            CheckHudScene(prefix, "hunt-far-distance-rest", false, false, false, false, ref checks, ref failures);
                            // 15 more seconds makes 30. The distance returns, and the image must
                            // match the one from before the rest.
                            for (int step = 0; step < 15; step++)
                                advanceNavigation.Invoke(sim, new object[] { 1f });
                            Check(sim.FigureSearchDistanceVisible && sim.FigureTargetDistanceText.Length > 0
                                && beforeRest.SequenceEqual(BuildFigureNavigationImage(sim, out _, out _)),
                                prefix + "/distance-returns-at-30-seconds-before-arrow", ref checks, ref failures);
                            CheckHudScene(prefix, "hunt-far-distance-return", false, false, false, false, ref checks, ref failures);
                            // 5 more seconds completes the 35-second cycle, after which the search
                            // arrow is shown again.
                            for (int step = 0; step < 5; step++)
                                advanceNavigation.Invoke(sim, new object[] { 1f });
                            updateWaypoint.Invoke(sim, null);
                            Check(sim.FigureSearchArrowVisible && sim.HasFigureTarget,
                                prefix + "/search-arrow-resumes-after-35-second-cycle", ref checks, ref failures);
                        }
                    }

                    sim.Player.Spawn(home);
                    sim.FollowFigure(0);
                    sim.LastCraft = "";
                    // This position is inside the water column of the pool, so the player is
                    // swimming.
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
                    // The player is placed just beyond the boat's scaled reach plus 0.8, in water
                    // but close enough to board.
                    sim.Player.Spawn(sim.BoatPos + new Vector3(0.61f * ValteTor.Core.Simulation.BoatKindScale(1) + 0.8f, 0f, 0f));
                    UpdateInteraction(0f);
                    Check(sim.Player.Swimming && sim.CanBoardBoatNow && sim.InteractHint.Contains("Ctrl duiken") && sim.InteractHint.Contains("Spatie omhoog"),
                        prefix + "/real-boardable-X-preserves-swim-controls", ref checks, ref failures);
                    CheckHudScene(prefix, "swimming-near-boat", false, true, false, null, ref checks, ref failures);
                    sim.VehicleFinderOpen = true;
                    CheckHudScene(prefix, "swimming-boat-finder", false, true, true, null, ref checks, ref failures);
                    sim.VehicleFinderOpen = false;
                    // Boarding goes through a real simulation frame with the mount input, not by
                    // setting InBoat directly.
                    sim.Update(new ValteTor.Core.FrameInput { HotbarSet = -1, MountToggle = true }, 0.016666668f);
                    UpdateInteraction(0.016666668f);
                    Check(sim.InBoat && sim.InteractHint.Contains("varen") && sim.InteractHint.Contains("uitstappen") && sim.HasFigureTarget,
                        prefix + "/actual-X-boards-boat-and-retains-figure-route", ref checks, ref failures);
                    CheckHudScene(prefix, "boating", false, true, false, null, ref checks, ref failures);
                    sim.InBoat = false;
                    sim.BoatAlive = false;
                }

                sim.LocalPlayers = 1;
                AuditAllesDicht(sim);
                // Captured before any find, this snapshot later stands in for a host with nothing
                // found.
                var emptySnapshot = new ValteTor.Core.NetSnapshot();
                sim.CaptureFigureCollection(emptySnapshot);
                sim.CaptureFigureEncounters(emptySnapshot);
                // Two blocks from the first figure, close enough for one world-figure update to
                // register the encounter.
                sim.Player.Spawn(figures[0].Pos + new Vector3(2f, 0f, 0f));
                var updateFigures = typeof(ValteTor.Core.Simulation).GetMethod("UpdateWorldFigures", BindingFlags.Instance | BindingFlags.NonPublic)!;
                updateFigures.Invoke(sim, new object[] { 0.016666668f });
                // Exact float comparisons work here because the timer is set to 8 and then
                // decreased by exact values below.
                Check(sim.IsFigureFound(0) && sim.LastFigureFoundTimer == 8f && sim.LastFigureFoundTitle.Contains("Woody"),
                    name + "/real-encounter-named-eight-second-found-feedback", ref checks, ref failures);
                var foundSnapshot = new ValteTor.Core.NetSnapshot();
                sim.CaptureFigureCollection(foundSnapshot);
                sim.CaptureFigureEncounters(foundSnapshot);
                sim.LastCraft = "Je kunt samen blijven zoeken.";
                foreach (int players in new[] { 1, 2, 4 })
                {
                    sim.LocalPlayers = players;
                    var frame = RenderCurrentScene("p" + players + "-found-with-other-toast", true);
                    var status = renderer.LastTreasureStatusRectNdc;
                    var message = renderer.LastMessageRectNdc;
                    Check(renderer.LastFigureFoundStatusDrawn && IsVisibleRect(status) && IsVisibleRect(message) && !HudRectsOverlap(status, message),
                        name + "/p" + players + "/found-visible-in-quiet-HUD-with-other-toast", ref checks, ref failures);
                    var hint = BuildCollectionHintImage(sim, out int hintW, out int hintH);
                    foreach (var (label, top) in new (string, int)[] { ("found-name", 4), ("own-progress-and-album-route", 34) })
                    {
                        // Compares the two hint text rows, name and progress, against the status
                        // rectangle in the rendered frame.
                        var (matched, expected) = MatchProjectedPixels(frame, hint, hintW, hintH, new Rectangle(14, top, hintW - 28, 30), status, true, null, false);
                        Check(expected > 30 && matched >= expected * 0.75f,
                            name + "/p" + players + "/visible-" + label + $"-glyphs={matched}/{expected}", ref checks, ref failures);
                    }
                    var withoutHud = RenderCurrentScene(null, false);
                    Check(ChangedModelPixels(frame, withoutHud, status, true) > 100 && ChangedModelPixels(frame, withoutHud, message, true) > 100,
                        name + "/p" + players + "/found-and-toast-have-real-pixels", ref checks, ref failures);
                }
                // 7.75 plus the 0.25 below adds up to the full 8 seconds.
                updateFigures.Invoke(sim, new object[] { 7.75f });
                Check(sim.LastFigureFoundTimer == 0.25f, name + "/found-message-lasts-7-75-seconds", ref checks, ref failures);
                updateFigures.Invoke(sim, new object[] { 0.25f });
                RenderCurrentScene(null, true);
                Check(sim.LastFigureFoundTimer == 0f && !renderer.LastFigureFoundStatusDrawn,
                    name + "/found-message-expires-after-eight-seconds", ref checks, ref failures);
                Check(sim.FigureFoundMask == 1, name + "/real-encounter-unlocks-only-one-card", ref checks, ref failures);
                CheckSavingCard("real-encounter-one-colour", ref checks, ref failures);

                // The guest is a separate one-player simulation. Snapshots from the host are
                // applied to it to test shared found state.
                var host = sim;
                sim = new ValteTor.Core.Simulation(20261007, 96, 1, edition: ValteTor.Core.WorldEdition.Normal)
                { WelcomeOpen = false, DistantTerrain = false, HudEssentialsMode = true, HudControlsHintEnabled = false };
                sim.SetLanRaceRole(false, true, 2, 0L);
                sim.Player.Spawn(new Vector3(198.5f, 40f, 188.5f));
                sim.Camera = host.Camera;
                sim.Camera4 = sim.Camera3 = sim.Camera2 = sim.Camera;
                Check(emptySnapshot.ApplyFigures(sim) && sim.FiguresFound == 0,
                    name + "/guest-receives-empty-host-saving-card", ref checks, ref failures);
                CheckSavingCard("guest-unfound", ref checks, ref failures);
                // The world mask follows the host, but the guest's own card stays unfound, and no
                // found toast appears for a find the host made.
                Check(foundSnapshot.ApplyFigures(sim) && sim.FigureFoundMask == host.FigureFoundMask && sim.FiguresFound == 1
                    && !sim.IsFigureFoundForLocal(0, -1) && sim.LastFigureFoundTimer == 0f,
                    name + "/actual-host-encounter-updates-world-but-keeps-guest-card-unfound-without-host-toast", ref checks, ref failures);
                CheckSavingCard("guest-world-one-own-unfound", ref checks, ref failures);
                host.LocalPlayers = 1;
                // Restores every figure but one as found, so the encounter with the last figure
                // completes the collection.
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
                // A complete world grants the guest the bonus once, but the guest's own series
                // count stays at zero.
                Check(completeSnapshot.ApplyFigures(sim) && sim.FigureCollectionComplete && sim.FigureCollectionBonusGranted
                    && sim.Stars == guestStars + sim.FigureCollectionBonusStars
                    && sim.FigureSeriesFoundForLocal(default(ValteTor.Core.FigureSeries), -1) == 0 && sim.LastFigureFoundTimer == 0f,
                    name + "/complete-world-rewards-guest-once-without-completing-own-card-or-showing-host-find", ref checks, ref failures);
                CheckSavingCard("guest-world-bonus-own-card-still-searching", ref checks, ref failures);
                int replayStars = sim.Stars;
                float replayTimer = sim.LastFigureFoundTimer;
                // Applying the same snapshot again must not grant stars or restart the found
                // feedback.
                Check(completeSnapshot.ApplyFigures(sim) && sim.Stars == replayStars && sim.LastFigureFoundTimer == replayTimer,
                    name + "/replayed-complete-snapshot-does-not-reward-or-repeat-found-feedback", ref checks, ref failures);
                sim = host;
                // The renderer is prewarmed with every chunk marked dirty, so the host world draws
                // fully after the guest's simulation was swapped in.
                foreach (ValteTor.Core.Chunk chunk in sim.World.Chunks)
                    chunk.Dirty = true;
                renderer.Prewarm(sim.World, sim.Camera.Eye, sim.Camera.Far, null);
                Check(sim.LastFigureFoundTimer == 8f && sim.LastFigureFoundTitle.Contains(sim.FigureCollectionBonusTitle)
                    && sim.LastFigureFoundTitle.Contains("+" + sim.FigureCollectionBonusStars),
                    name + "/completion-names-ten-star-bonus-for-eight-seconds", ref checks, ref failures);
                sim.LastCraft = "Samen verder spelen: alle kaartjes zijn gevonden!";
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
                // Loading a partial card must keep a bonus already claimed and must not take stars
                // back.
                sim.RestoreFigureCollectionSave("32767");
                Check(sim.FigureCollectionBonusGranted && !sim.FigureCollectionComplete && sim.Stars == bonusStars,
                    name + "/personal-bonus-survives-incomplete-shared-card", ref checks, ref failures);
                CheckSavingCard("previously-claimed-bonus-partial-card", ref checks, ref failures);
                sim.RestoreFigureCollectionSave("65535");
                sim.LocalPlayers = 1;
                PanelStates.GetOrCreateValue(sim).FigureSelection = 1;
                sim.Player.Spawn(new Vector3(198.5f, 40f, 188.5f));
                OpenFigureAlbum(sim);
                var collection = BuildCollectionImage(sim, 1010, 760, out int collectionW, out int collectionH);
                renderer.SetCollectionImage(collection, collectionW, collectionH);
                // Buzz is selected while the player is far from it, so its action stays locked and
                // only explains why.
                RenderCurrentScene("known-Buzz-too-far-for-action", true);
                Check(!sim.CanPerformFigureAction(1) && ClickCollectionButton("🔒 " + sim.FigureActionLabel(1, 1))
                    && UiRouter.Active(sim) == ScreenId.Collection && !sim.IsFigurePerformingAction(figures[1]),
                    name + "/known-but-too-far-action-keeps-book-open-with-explanation", ref checks, ref failures);
                Check(ClickCollectionButton("Ga naar deze figuur") && UiRouter.Active(sim) == default(ScreenId) && sim.HasFigureTarget
                    && sim.FigureTargetName == "Buzz Lightyear" && sim.FigureTargetMeters > 3,
                    name + "/complete-saving-card-can-follow-its-selected-found-figure-again", ref checks, ref failures);
                var visitFrame = RenderCurrentScene("found-Buzz-visit-compass", true);
                var visitStatus = renderer.LastTreasureStatusRectNdc;
                var navigationImage = BuildFigureNavigationImage(sim, out int navW, out int navH);
                var (visitMatched, visitExpected) = MatchProjectedPixels(visitFrame, navigationImage, navW, navH, new Rectangle(14, 4, navW - 28, 30), visitStatus, true, null, false);
                Check(renderer.LastFigureTargetStatusDrawn && IsVisibleRect(visitStatus) && visitExpected > 30 && visitMatched >= visitExpected * 0.75f,
                    name + "/found-figure-visit-keeps-real-name-and-distance-visible", ref checks, ref failures);

                advanceActions = typeof(ValteTor.Core.Simulation).GetMethod("AdvanceFigureActions", BindingFlags.Instance | BindingFlags.NonPublic);
                ValteTor.Core.FigureActionState greeting = default, flight = default, performed = default;
                foreach (int players in new[] { 1, 2, 4 })
                {
                    sim.LocalPlayers = players;
                    sim.Player.Spawn(figures[1].Pos + new Vector3(12f, 0f, 0f));
                    // Updates are repeated at 1-second steps from 12 blocks away, letting
                    // encounter timers settle before approaching.
                    for (int repeat = 0; repeat < BuildBookMaterialsPerPage; repeat++)
                        updateFigures.Invoke(sim, new object[] { 1f });
                    sim.Player.Spawn(figures[1].Pos + new Vector3(2f, 0f, 0f));
                    AimAt(sim.Player.Eye, figures[1].Pos + Vector3.UnitY * 1.2f);
                    // Half a second at 60 fps near Buzz should start the passive greeting without
                    // any input.
                    for (int step = 0; step < 30; step++)
                        updateFigures.Invoke(sim, new object[] { 0.016666668f });
                    AuditAllesDicht(sim);
                    sim.HudEssentialsMode = true;
                    sim.HudControlsHintEnabled = false;
                    typeof(ValteTor.Core.Simulation).GetMethod("UpdateInteractHint", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(sim, null);
                    // Tab handling must not switch to pointer mode while no screen is open.
                    bool pointerAfterTab = GameFramePolicy.PointerModeAfterTab(sim.PointerMode, false, UiRouter.Active(sim) != default(ScreenId));
                    sim.PointerMode = pointerAfterTab;
                    var greetingFrame = RenderCurrentScene("p" + players + "-near-Buzz-passive-greeting", true);
                    var hintRect = renderer.LastInteractHintRectNdc;
                    var hintImage = BuildInteractHintImage(sim.InteractHint, 900, P, out int hintW, out int hintH, false, false, null,
                        NearbyFigureActionLabel(sim, 1), null, null, null, null);
                    var (greetMatched, greetExpected) = MatchProjectedPixels(greetingFrame, hintImage, hintW, hintH, new Rectangle(18, 8, 864, 62), hintRect, true, null, false);
                    Check(!pointerAfterTab && !sim.PointerMode && IsVisibleRect(hintRect) && greetExpected > 30 && greetMatched >= greetExpected * 0.75f
                        && UiRouter.Active(sim) == default(ScreenId) && sim.TryGetFigureAction(figures[1], ref greeting) && greeting.Remaining > 0f,
                        name + "/p" + players + "/quiet-passive-greeting-starts-without-Tab-or-click", ref checks, ref failures);
                    FinishFigureActions();
                    OpenFigureAlbum(sim);
                    PanelStates.GetOrCreateValue(sim).FigureSelection = 1;
                    var actionBook = BuildCollectionImage(sim, 1010, 760, out int bookW, out int bookH);
                    renderer.SetCollectionImage(actionBook, bookW, bookH);
                    var actionFrame = RenderCurrentScene("p" + players + "-Buzz-three-available-actions", true);
                    var actionRect = CenterRect(bookW, bookH, width, height);
                    var (glyphsMatched, glyphsExpected) = MatchProjectedPixels(actionFrame, actionBook, bookW, bookH,
                        new Rectangle(48, 624, bookW - 96, 40), (actionRect.Left, actionRect.Top, actionRect.Right, actionRect.Bottom), false, null, false);
                    // Action buttons share the row at y 624. The row must hold exactly three, all
                    // above the follow button.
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

                    PickActiveScreenButtons(sim, out var screenButtons, out _, out _);
                    var navigationState = new ValteTor.Core.MenuNavigationState();
                    var bounds = screenButtons.Select(b => new ValteTor.Core.MenuBounds(b.Rect.X, b.Rect.Y, b.Rect.Width, b.Rect.Height, b.OnClick != null, b.DefaultFocus)).ToArray();
                    long context = UiRouter.NavigationContext(sim, PanelNavigationContext(sim));
                    int firstAction = screenButtons.FindIndex(b => b.Rect.Y == 624);
                    // Focus starts on the first action. Inputs right, right, left should give +1,
                    // +2, +1. Each step is followed by an empty input so the key press is
                    // released.
                    navigationState.Update(context, bounds, default(ValteTor.Core.MenuNavigationInput), firstAction, false);
                    int[] expectedFocus = { firstAction + 1, firstAction + 2, firstAction + 1 };
                    bool arrowsSelect = true;
                    for (int step = 0; step < expectedFocus.Length; step++)
                    {
                        navigationState.Update(context, bounds,
                            new ValteTor.Core.MenuNavigationInput(false, false, step == 2, step != 2, false, false, false, false, false, false, false), -1, false);
                        arrowsSelect &= navigationState.KeyboardActive && navigationState.FocusIndex == expectedFocus[step];
                        navigationState.Update(context, bounds, default(ValteTor.Core.MenuNavigationInput), -1, false);
                    }
                    sim.HoveredButtonRectNdc = MenuButtonHighlight(sim, screenButtons[navigationState.FocusIndex].Rect, bookW, bookH, width, height);
                    RenderCurrentScene("p" + players + "-Buzz-keyboard-flight-focus", true);
                    int activated = navigationState.Update(context, bounds,
                        new ValteTor.Core.MenuNavigationInput(false, false, false, false, false, false, false, false, true, false, false), -1, false);
                    // The button is invoked only if the navigation context is unchanged, so a
                    // stale index cannot trigger a button on another screen.
                    if (activated >= 0 && context == UiRouter.NavigationContext(sim, PanelNavigationContext(sim)))
                        UiRouter.InvokeButton(sim, settings, screenButtons[activated]);
                    Check(arrowsSelect && activated == firstAction + 1 && UiRouter.Active(sim) == default(ScreenId) && !sim.PointerMode
                        && sim.TryGetFigureAction(figures[1], ref flight) && flight.ActionIndex == 1,
                        name + "/p" + players + "/actual-arrows-select-three-actions-and-Enter-starts-Buzz-flight", ref checks, ref failures);
                    FinishFigureActions();
                    sim.HoveredButtonRectNdc = default;
                }

                sim.LocalPlayers = 1;
                var savedCamera = sim.Camera;
                for (int i = 0; i < figures.Length; i++)
                for (int action = 0; action < 3; action++)
                {
                    byte[] before = null;
                    (float, float, float, float) poseRect = default;
                    // Pose captures run only in the Full HD profile, to keep the 5K run shorter. A
                    // null before skips pose checks.
                    if (name == "fullhd")
                    {
                        sim.Entities.Clear();
                        sim.Entities.Add(figures[i]);
                        float figureHeight = figures[i].Model.Boxes.Max(box => box.Max.Y) * figures[i].Scale;
                        var target = figures[i].Pos + Vector3.UnitY * figureHeight * 0.48f;
                        // The camera is placed in front of the figure and slightly to the side,
                        // using the figure's yaw.
                        var forward = new Vector3(MathF.Sin(figures[i].Yaw), 0f, MathF.Cos(figures[i].Yaw));
                        var side = new Vector3(forward.Z, 0f, -forward.X);
                        AimAt(figures[i].Pos + forward * 5.2f + side * 1.8f + Vector3.UnitY * MathF.Max(1.4f, figureHeight * 0.75f), target);
                        before = RenderCurrentScene(null, false);
                        var clip = Vector4.Transform(new Vector4(target, 1f), sim.Camera.View * sim.Camera.Proj((float)width / height));
                        float ndcX = clip.X / clip.W, ndcY = clip.Y / clip.W;
                        poseRect = (ndcX - .35f, ndcY - .75f, ndcX + .35f, ndcY + .75f);
                    }
                    AuditAllesDicht(sim);
                    OpenFigureAlbum(sim);
                    PanelStates.GetOrCreateValue(sim).FigureSelection = i;
                    sim.Player.Spawn(figures[i].Pos + new Vector3(2f, 0f, 0f));
                    var card = BuildCollectionImage(sim, 1010, 760, out int cardW, out int cardH);
                    renderer.SetCollectionImage(card, cardW, cardH);
                    Check(ClickCollectionButton(sim.FigureActionLabel(i, action)) && UiRouter.Active(sim) == default(ScreenId) && !sim.PointerMode
                        && sim.TryGetFigureAction(figures[i], ref performed) && performed.FigureIndex == i && performed.ActionIndex == action && performed.Remaining > 0f,
                        name + "/actual-card-action-click/" + figures[i].Model.Name + "/" + sim.FigureActionLabel(i, action), ref checks, ref failures);
                    if (before != null)
                    {
                        // Advances the action 0.8 seconds so the pose differs from the idle
                        // render.
                        advanceActions.Invoke(sim, new object[] { 0.8f });
                        var pose = RenderCurrentScene("action-" + i + "-" + action + "-" + figures[i].Model.Name.Replace(' ', '-'), false);
                        int changed = ChangedModelPixels(before, pose, poseRect, false);
                        Check(renderer.EntityDrawCandidateCount == 1 && changed > BuildBookMaterialsPerPage,
                            name + "/native-action-pose/" + figures[i].Model.Name + "/" + sim.FigureActionLabel(i, action) + "-changed-model-pixels=" + changed, ref checks, ref failures);
                    }
                    if (i == 1 && action == 0)
                    {
                        OpenFigureAlbum(sim);
                        // The second refresh, with dirty cleared, must not set it again while
                        // availability is unchanged. After the action finishes, the book must be
                        // marked dirty.
                        RefreshFigureAlbumActionAvailability(sim);
                        sim.CollectionDirty = false;
                        RefreshFigureAlbumActionAvailability(sim);
                        Check(!sim.CollectionDirty && !sim.CanPerformFigureAction(i),
                            name + "/unchanged-action-status-does-not-rebuild-book-every-frame", ref checks, ref failures);
                    }
                    FinishFigureActions();
                    if (i == 1 && action == 0)
                    {
                        RefreshFigureAlbumActionAvailability(sim);
                        Check(sim.CollectionDirty && sim.CanPerformFigureAction(i),
                            name + "/finished-action-unlocks-open-book-without-reopening-it", ref checks, ref failures);
                    }
                    Check(!sim.IsFigurePerformingAction(figures[i]) && sim.CanPerformFigureAction(i),
                        name + "/actual-action-timer-completes/" + i + "/" + action, ref checks, ref failures);
                    if (before != null)
                    {
                        sim.Entities.Clear();
                        sim.Entities.AddRange(figures);
                    }
                }
                sim.Camera = savedCamera;
            }
        }
        catch (Exception error)
        {
            // Any exception counts as one failure and is written into the report, so the run still
            // finishes and returns 1.
            failures++;
            report.AppendLine("figuresRenderSmoke=FAIL " + error);
        }
        finally
        {
            // Resets the static UI context so later runs are not affected by this profile's size
            // and DPI.
            WorldRenderer.SetUiViewportContext(0, 0, 0, 0, 96);
            WorldRenderer.UiScale = 1f;
        }
        report.AppendLine($"checks={checks}; failures={failures}; worldSaves=none; networking=none");
        // UTF-8 is written without a BOM. The report includes emoji and Dutch button labels.
        File.WriteAllText(Path.Combine(folder, "report.txt"), report.ToString(), new UTF8Encoding(false));
        Console.WriteLine(report.ToString());
        return failures != 0 ? 1 : 0;
    }
}
