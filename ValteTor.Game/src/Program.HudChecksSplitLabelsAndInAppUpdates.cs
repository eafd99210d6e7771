/*
 * Holds HUD, split-screen label and in-app update helpers for the static Program class. Rectangle
 * tests and a pixel probe work in normalized device coordinates (x and y from -1 to 1, y up)
 * against RGBA buffers, and labels and panels are drawn with GDI+ and returned as RGBA bytes. For
 * updates, SearchAppUpdates and DownloadAppUpdate start async work on a lazily built updater that
 * shares one cancellation source. BuildUpdatesImage draws the page from the updater's snapshot and
 * per-simulation state in UpdatesPages. PumpInAppUpdates, called repeatedly, marks the page for
 * rebuild when the snapshot changes and turns a restart request into a save followed by
 * install-and-restart.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Security.Principal;
using System.Text.Json;
using System.Net.Sockets;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Uses strict comparisons, so rectangles that only share an edge do not count: a spanning X
    /// 0..1 and b spanning X 1..2 fail on a.X1 &gt; b.X0, since 1 &gt; 1 is false.
    /// </summary>
    private static bool HudRectsOverlap((float X0, float Y0, float X1, float Y1) a,
                                        (float X0, float Y0, float X1, float Y1) b)
    {
        return a.X0 < b.X1 && a.X1 > b.X0 && a.Y0 < b.Y1 && a.Y1 > b.Y0;
    }

    /// <summary>
    /// Audit set-up: closes every open screen ("alles dicht") and the vehicle finder, and hands the
    /// mouse back, so a scene starts with only the game world in view.
    /// </summary>
    internal static void AuditAllesDicht(Simulation sim)
    {
        // Each CloseActive closes the first open screen; there are never more open screens than
        // screen ids, so the loop is bounded.
        for (int i = 0; i < Enum.GetValues<ScreenId>().Length && UiRouter.CloseActive(sim); i++) { }
        // Resets finder and pointer state separately, because the close loop above only handles
        // router screens.
        sim.VehicleFinderOpen = false;
        sim.PointerMode = false;
        sim.PointerVisible = false;
    }

    /// <summary>
    /// Centres the overlay size from ComputeOverlayNdc on the origin, so the rectangle runs from
    /// -w/2 to w/2 and from -h/2 to h/2.
    /// </summary>
    private static RectangleF CenterRect(int imageW, int imageH, int screenW, int screenH)
    {
        var (w, h) = WorldRenderer.ComputeOverlayNdc(imageW, imageH, screenW, screenH);
        return new RectangleF(-w / 2f, -h / 2f, w, h);
    }

    /// <summary>
    /// Samples five pixels in one column at the rectangle's horizontal centre, from two rows above
    /// to two rows below a row just above its top edge. It returns true if any has red over 220,
    /// green over 185 and blue under 130. The buffer is read as w*h RGBA pixels with row 0 at the
    /// top.
    /// </summary>
    private static bool HasFocusBorder(byte[] pixels, int w, int h, (float X0, float Y0, float X1, float Y1) rect)
    {
        // Maps the centre x from NDC to a pixel column: X0 = -0.5 and X1 = 0.5 with w = 800 give
        // (0 + 2) * 800 / 4 = 400.
        int px = Math.Clamp((int)(((rect.X0 + rect.X1 + 2f) * w) / 4f), 0, w - 1);
        // Flips y because NDC grows upward and rows grow downward. Y1 = 0.5 with h = 600 gives 150
        // - 1 = 149, and Y1 = 1 gives -1, which is clamped to row 0.
        int py = Math.Clamp((int)(((1f - rect.Y1) * h) / 2f) - 1, 0, h - 1);
        for (int dy = -2; dy <= 2; dy++)
        {
            // Each row offset is clamped again, so probes near the top or bottom edge re-read the
            // edge row instead of leaving the buffer.
            int i = ((Math.Clamp(py + dy, 0, h - 1) * w) + px) * 4;
            if (pixels[i] > 220 && pixels[i + 1] > 185 && pixels[i + 2] < 130)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Packs everything that changes players 2–4's split labels into one hash. It covers posture
    /// flags, the targeted cake or candle-stand state, whether a fruit hint exists, and each
    /// player's carried cake block. Player 1 is not included. Being a hash, a different value shows
    /// a change, but equal values do not prove nothing changed.
    /// </summary>
    private static int SplitPostureHudState(Simulation sim)
    {
        int packed = 0;
        for (int player = 2; player <= 4; player++)
        {
            Player splitPlayer = player == 2 ? sim.Player2 : player == 3 ? sim.Player3 : sim.Player4;
            int posture = (splitPlayer.Sitting ? 1 : 0) | (splitPlayer.Crouching ? 2 : 0)
                          | (splitPlayer.Swimming ? 4 : 0) | (splitPlayer.Flying ? 8 : 0);
            // Four posture bits per player fill bits 0–11. For example, player 3 crouching and
            // flying gives (2 | 8) << 4 = 160.
            packed |= posture << ((player - 2) * 4);
            RayHit splitTarget = player == 2 ? sim.Target2 : player == 3 ? sim.Target3 : sim.Target4;
            // A miss counts as Air, so the eating bits only come from a block the player actually
            // targets.
            BlockType splitBlock = splitTarget.Hit ? (BlockType)sim.World.Get(splitTarget.X, splitTarget.Y, splitTarget.Z)
                                               : BlockType.Air;
            int eating = CakeEating.Portions(splitBlock) | (splitBlock == BlockType.Kaarsenstandaard ? 8 : 0)
                         | (CakeEating.IsFruitCake(splitBlock) ? 16 : 0);
            int hint = string.IsNullOrEmpty(sim.FruitInteractionHint(player)) ? 0 : 1;
            // Eating bits start at bit 12 with five bits per player (12, 17, 22), and the hint
            // flags sit at bits 28, 29 and 30.
            packed |= (eating << (12 + (player - 2) * 5)) | (hint << (28 + player - 2));
        }
        return HashCode.Combine(packed, sim.CakeCarryBlockForLocal(2), sim.CakeCarryBlockForLocal(3),
            sim.CakeCarryBlockForLocal(4));
    }

    /// <summary>
    /// Builds a title and hint line for one local player. Later cases override earlier ones in this
    /// order: a mounted planetary ship, then the split airplane driver, then the other vehicles,
    /// then a cake hint, and finally a fruit hint. With sim null, only the default keys and an
    /// all-false posture hint are returned.
    /// </summary>
    private static (string Title, string Hint) SplitControlLines(int player, Simulation? sim = null)
    {
        // Player numbers outside 2–4 fall back to sim.Player, matching the default arm of the
        // title switch.
        Player? local = sim == null ? null : (player == 2 ? sim.Player2 : player == 3 ? sim.Player3 : player == 4 ? sim.Player4 : sim.Player);
        string posture = SplitControls.PostureHintFor(player, local?.Sitting ?? false,
            local?.Crouching ?? false, local?.Swimming ?? false, local?.Flying ?? false);
        string title = player switch
        {
            2 => "Speler 2 · pijltjes lopen · R-Shift springen",
            3 => "Speler 3 · IJKL lopen · U springen",
            4 => "Speler 4 · TFGH lopen · R springen",
            _ => "Speler 1 · WASD lopen · muis kijken",
        };
        string hint = player switch
        {
            2 => $"Num 8/2/4/6 kijken · {posture}",
            3 => posture,
            4 => posture,
            _ => $"Spatie springen · {posture}",
        };
        PlanetaryRuntime? stellar = sim?.Planetary;
        if (stellar is not null && stellar.Actor(player).Mounted)
        {
            PlanetaryActor actor = stellar.Actor(player);
            ContinuousPlanetaryFlight ship = stellar.ShipForActor(player);
            PlanetBody destination = PlanetaryUniverse.Body(actor.SelectedDestination);
            double distance = stellar.DestinationDistance(actor.SelectedDestination, ship.Position);
            // Below 1000 whole metres are shown, otherwise kilometres with one decimal: 850
            // becomes "850 m" and 12345 becomes "12.3 km".
            string distanceText = distance < 1000 ? $"{distance:0} m" : $"{distance / 1000:0.0} km";
            // In a LAN session the pilot is identified by this peer plus the local player byte.
            // Without LAN, the local player number is compared directly.
            bool pilot = stellar.NativeLan is PlanetaryLanSession lan
                ? lan.GetPilot(actor.RocketIndex) == new PlanetaryPeerActor(lan.OwnPeer, (byte)player)
                : stellar.GetPilot(actor.RocketIndex) == player;
            title = $"Speler {player} · Raket · {ship.NearestBody.Name} → {destination.Name}";
            // Produces three lines: flight data, the pilot or passenger controls, and only the
            // last line of PhysicalRocketHint. sim is non-null here because stellar was read from
            // it.
            hint = $"Grond {Math.Max(0, ship.Altitude):0} m · {ship.Velocity.Length:0} m/s · doel {distanceText}\n" +
                   (pilot ? "1–9 doel kiezen · 0 Graafplaneet" : "Passagier · je piloot bestuurt de raket") +
                   $"\n{sim!.PhysicalRocketHint(player).Split('\n')[^1]}";
        }
        else if (sim is not null && sim.PlaneSplitDriver == player)
        {
            var (move, fly, exit) = player switch {
                2 => ("pijlen", "R-Ctrl", "9"), 3 => ("IJKL", "O", "M"),
                4 => ("TFGH", "Y", "V"), _ => ("WASD", "Ctrl", "X")
            };
            title = $"Speler {player} · {move} sturen/neus · {sim.AirplaneVelocity.Length():0} m/s";
            hint = $"{SplitControls.AirplaneThrottleHintFor(player, sim.LocalPlayers)} · {fly} dalen · " +
                   $"{(sim.AirplaneCanExitSafely ? exit + " uitstappen" : "eerst landen/remmen")}";
        }
        else if (sim is not null)
        {
            // Maps the driven vehicle to 0 (helicopter), 1 (rocket), 2 (balloon), 3 (boat) or 4
            // (train), and -1 for none. If a player is listed as driver of several vehicles, the
            // first match in this order wins.
            int vehicle = sim.HeliSplitDriver == player ? 0 : sim.RocketSplitDriver == player ? 1 : sim.BalloonSplitDriver == player ? 2 : sim.BoatSplitDriver == player ? 3 : sim.TrainSplitDriver == player ? 4 : -1;
            var (move, fly, jump, dive, exit) = player switch {
                2 => ("pijlen", "↑", "R-Shift", "R-Ctrl", "9"), 3 => ("IJKL", "I", "U", "O", "M"),
                4 => ("TFGH", "T", "R", "Y", "V"), _ => ("WASD", "W", "Space", "Ctrl", "X")
            };
            if (vehicle >= 0)
            {
                string name = vehicle switch { 0 => "Helikopter", 1 => "Raket", 2 => "Ballon", 3 => "Boot", _ => "Treintje" };
                string exitText = sim.VehicleCanExitSafely(vehicle) ? exit+" uitstappen" : "eerst landen/stoppen";
                title = $"Speler {player} · {name} · {move} sturen";
                // The rocket gets throttle text, helicopter and balloon (below 3) get climb and
                // descend keys, and boat and train get the stop-and-park text.
                hint = vehicle == 1 ? $"{fly} gas · loslaten = landen · {exitText}"
                     : vehicle < 3 ? $"{jump} stijgen · {dive} dalen · {exitText}"
                     : $"Loslaten stopt · {exit} parkeren/uitstappen";
                // For the rocket, the generic lines are replaced by a four-line navigation
                // readout, which the tall label image lays out row by row.
                if (vehicle == 1)
                {
                    string origin = SpaceWorlds.Name(sim.CurrentSpaceBodyForLocal(player));
                    string goal = SpaceWorlds.Name(sim.RocketSelectedDestination);
                    RocketNavigationState nav = sim.CaptureRocketNavigation();
                    string heightText = $"Grond {nav.SurfaceAltitude:0} m · {sim.RocketVelocity.Length():0} m/s · neus {sim.RocketPitch * 180f / MathF.PI:0}°";
                    string distanceText = nav.Distance < 1000 ? $"{nav.Distance:0} m" : $"{nav.Distance / 1000:0.0} km";
                    string routeText = nav.HasTarget
                        ? $"{distanceText} · koers {nav.Bearing:0}° · afwijking {nav.Alignment:0}°"
                        : "Geen vrije landingsplek gevonden";
                    // Keeps only the text before the first '·' of the navigation phase.
                    string phaseText = nav.Phase.Split('·')[0].Trim();
                    string autonomy = nav.Landed ? $"{fly} opstijgen · {exit} uitstappen"
                        : $"{jump}/{dive} kantelen · {fly} gas · achteruit rem";
                    title = $"Speler {player} · Raket · {origin} → {goal}";
                    hint = $"{heightText}\n{routeText}\n{phaseText} · 1/2/3 doel kiezen\n{autonomy}";
                }
            }
            else
            {
                // The cake label's first line becomes part of the title and the rest becomes the
                // hint. A fruit label is only checked when no cake label applies.
                var pillarName = CakeContextHintLabel(sim, player);
                if (pillarName != null)
                {
                    var parts = pillarName.Split('\n', 2);
                    title = $"Speler {player} · {parts[0]}";
                    hint = parts[1];
                }
                else
                {
                    var fruit = FruitContextHintLabel(sim, player);
                    if (fruit != null)
                    {
                        var parts = fruit.Split('\n', 2);
                        title = $"Speler {player} · {parts[0]}";
                        // The fruit case keeps only the label's first line and uses a fixed hint
                        // built around this player's place key.
                        hint = $"{SplitControls.PlaceKeyFor(player)}: plukken / opslag openen · loop over gevallen fruit";
                    }
                }
            }
        }
        return (title, hint);
    }

    /// <summary>
    /// Renders the split label to a 500-pixel-wide RGBA image. The box is 156 pixels tall when the
    /// player drives the rocket or is mounted in the planetary runtime, and 64 otherwise. Hint rows
    /// sit at y = 38 + 29·n, so four rows end at 151, inside 156.
    /// </summary>
    private static byte[] BuildSplitLabelImage(int player, out int outW, out int outH, Simulation? sim = null)
    {
        bool planeSplit = sim != null
            && (sim.RocketSplitDriver == player || sim.Planetary?.Actor(player).Mounted == true);
        int boxH = planeSplit ? 156 : 64;
        outW = 500; outH = boxH;
        var (title, hint) = SplitControlLines(player, sim);
        Color accent = player switch {
            2 => Color.FromArgb(255, 248, 127, 145),
            3 => Color.FromArgb(255, 143, 226, 150),
            4 => Color.FromArgb(255, 255, 213, 92),
            _ => Color.FromArgb(255, 126, 183, 243)
        };
        using var bmp = new Bitmap(500, boxH, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.Clear(Color.Transparent);
        HudPanel(g, 0, 0, 500, boxH, accent, radius: 10);
        using var f1 = new Font("Segoe UI", 15f, FontStyle.Bold);
        using var brush = new SolidBrush(Color.White);
        using var brush2 = new SolidBrush(Color.FromArgb(240, 218, 229, 244));
        using var fmt = new StringFormat { FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
        g.DrawString(title, f1, brush, new RectangleF(16, 5, 468, 28), fmt);
        // Only the tall box splits the hint into separate rows; the short box draws it as a single
        // row.
        string[] lines = planeSplit ? hint.Split('\n') : new[] { hint };
        for (int detailLine = 0; detailLine < lines.Length; detailLine++)
        {
            using var probe = new Font("Segoe UI", 14f);
            // Scales each line so that at 14 pt it fits about 460 pixels (6440 / 14), limited to
            // 12–14 pt. A line measuring 500 pixels gets 12.88 pt, and one measuring 400 pixels
            // stays at 14 pt.
            float size = Math.Clamp(6440f / Math.Max(1f, g.MeasureString(lines[detailLine], probe).Width), 12f, 14f);
            using var f2 = new Font("Segoe UI", size);
            g.DrawString(lines[detailLine], f2, brush2, new RectangleF(16, 38 + detailLine * 29, 468, 26), fmt);
        }
        return BitmapToRgba(bmp, 500, boxH);
    }

    /// <summary>
    /// Draws the 200×52 HUD menu button with an update icon panel starting at x = 151.
    /// HitUpdatesBadge relies on this, because its right-quarter test begins at 0.75 × 200 = 150.
    /// </summary>
    private static byte[] BuildHudMenuUpdateImage(bool pointerMode, out int outW, out int outH)
    {
        outW = 200;
        outH = 52;
        using var bitmap = new Bitmap(outW, outH, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bitmap);
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.Clear(Color.Transparent);

        const int baseW = 200;
        const int baseH = 52;
        HudPanel(g, 0, 0, baseW, baseH, HudAccent, radius: 12);
        PanelText(g, pointerMode ? "≡ Menu" : "Menu · Esc", 10, 12, 132, 15, heading: true, muted: false, height: 35, singleLine: true);

        HudPanel(g, 151, 4, 45, 44, Color.FromArgb(255, 126, 212, 211), radius: 8);
        using var iconFont = new Font("Segoe UI", 22, FontStyle.Bold);
        using var iconBrush = new SolidBrush(HudText);
        g.DrawString("↻", iconFont, iconBrush, 157, 7);

        return BitmapToRgba(bitmap, outW, outH);
    }

    private static bool HitUpdatesBadge(float x, float y, (float X0, float Y0, float X1, float Y1) menu)
    {
        // Only the right 25% of the menu rectangle counts, and a rectangle with zero or negative
        // width never hits.
        return menu.X1 > menu.X0 && x >= (menu.X0 + ((menu.X1 - menu.X0) * 0.75f)) && x <= menu.X1
            && y >= menu.Y0 && y <= menu.Y1;
    }

    /// <summary>
    /// Returns true when the click landed on the badge and was used to open the updates page,
    /// leaving pointer mode.
    /// </summary>
    private static bool TryOpenUpdatesFromHud(Simulation sim, float x, float y)
    {
        if (!HitUpdatesBadge(x, y, sim.HudMenuRectNdc)) return false;
        OpenUpdatesPage(sim);
        sim.PointerMode = false;
        return true;
    }

    /// <summary>
    /// The updater is created on first read. PumpInAppUpdates checks the backing field directly, so
    /// it does nothing until some other path has read this property.
    /// </summary>
    private static FunCraftUpdater InAppUpdater =>
        _inAppUpdater ??= new FunCraftUpdater(Version.Parse(FunCraftVersion), Environment.ProcessPath);

    private static void OpenUpdatesPage(Simulation sim)
    {
        sim.PauseOpen = true;
        // Page 6 is the updates page, as PumpInAppUpdates also checks before marking the page for
        // rebuild.
        sim.PausePage = 6;
        sim.PauseDirty = true;
    }

    /// <summary>
    /// Clears an earlier restart error, replaces the shared cancellation source and starts the
    /// check without awaiting it. Progress then arrives through the updater snapshot that
    /// PumpInAppUpdates watches.
    /// </summary>
    private static void SearchAppUpdates(Simulation sim)
    {
        var page = UpdatesPages.GetOrCreateValue(sim);
        page.RestartError = "";
        _updateCancellation?.Dispose();
        _updateCancellation = new CancellationTokenSource();
        InAppUpdater.CheckAsync(_updateCancellation.Token);
        sim.PauseDirty = true;
    }

    /// <summary>
    /// Works like SearchAppUpdates but starts a download. The Cancel button on the updates page
    /// cancels the source created here.
    /// </summary>
    private static void DownloadAppUpdate(Simulation sim)
    {
        var page = UpdatesPages.GetOrCreateValue(sim);
        page.RestartError = "";
        _updateCancellation?.Dispose();
        _updateCancellation = new CancellationTokenSource();
        InAppUpdater.DownloadAsync(_updateCancellation.Token);
        sim.PauseDirty = true;
    }

    /// <summary>
    /// Rebuilds the updates page. The shared button list is cleared and made the drawing target
    /// first, because each _pauseButtons[^1] below is read as the button just drawn. A probe
    /// snapshot, when set, replaces the live one.
    /// </summary>
    private static byte[] BuildUpdatesImage(Simulation sim, int w, int h, out int outW, out int outH)
    {
        outW = w;
        outH = h;
        _uiHighContrast = sim.HighContrastUi;
        _pauseButtons.Clear();
        _knopDoel = _pauseButtons;
        _pauseImgW = w;
        _pauseImgH = h;
        var page = UpdatesPages.GetOrCreateValue(sim);
        var snap = _updateUiProbeSnapshot ?? InAppUpdater.Snapshot;

        using var bitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bitmap);
        PanelBackground(g, w, h);
        PanelText(g, "Spel bijwerken", 32, 20, w - 370, 30, heading: true);
        PanelText(g, "Jij kiest wanneer je zoekt, downloadt en herstart.", 34, 80, w - 68, 17, muted: true, height: 40, singleLine: true);
        DrawButton(g, w - 300, 26, 130, 56, "← Terug", false, (s, _) => UiRouter.BackActive(s), 18f);
        DrawButton(g, w - 158, 26, 126, 56, "Sluiten", false, (s, _) => UiRouter.ResumeGameplay(s), 18f);

        const int gap = 12;
        // Splits the width into two columns with a 12-pixel gap: w = 1000 gives (1000 - 76) / 2 =
        // 462.
        int half = (w - 64 - gap) / 2;
        HudPanel(g, 32, 137, half, 104, HudAccent, radius: 12);
        HudPanel(g, 32 + half + gap, 137, half, 104, Color.FromArgb(160, 150, 180, 222), radius: 12);
        PanelText(g, "Jouw versie", 48, 149, half - 32, 17, muted: true, height: 28);
        PanelText(g, snap.CurrentVersion, 48, 180, half - 32, 24, heading: true, height: 44);
        PanelText(g, "Beschikbaar op funcraft.example", 32 + half + gap + 16, 149, half - 32, 16, muted: true, height: 28, singleLine: true);
        PanelText(g, string.IsNullOrEmpty(snap.AvailableVersion) ? "Nog niet gezocht" : snap.AvailableVersion,
            32 + half + gap + 16, 180, half - 32, 24, heading: true, height: 44);

        var statusAccent = page.RestartError.Length > 0 || snap.Phase == FunCraftUpdatePhase.Error
            ? Color.FromArgb(255, 0xEA, 0x91, 0x7C) : HudAccent;
        HudPanel(g, 32, 255, w - 64, 162, statusAccent, radius: 12);
        string statusText = page.HelperStart != null
            ? "De update wordt voorbereid. Je wereld is opgeslagen…"
            : page.RestartRequested
                ? "Je wereld wordt opgeslagen…"
                : page.RestartError.Length > 0 ? page.RestartError : snap.Status;
        PanelText(g, statusText, 48, 270, w - 96, 19, heading: true, muted: false, height: 70);
        // Busy covers running updater phases as well as a pending restart request or a running
        // install helper, so no start button appears while any of them is active.
        bool busy = snap.Phase is FunCraftUpdatePhase.Checking or FunCraftUpdatePhase.Downloading
            or FunCraftUpdatePhase.Restarting || page.RestartRequested || page.HelperStart != null;
        if (snap.Phase == FunCraftUpdatePhase.Downloading)
        {
            FillRoundedRect(g, Color.FromArgb(220, 39, 51, 70), 48, 354, w - 200, 20, 8);
            int percent = Math.Clamp(snap.ProgressPercent, 0, 100);
            if (percent > 0) FillRoundedRect(g, HudAccent, 48, 354, (w - 200) * percent / 100, 20, 8);
            PanelText(g, $"{percent}%", w - 137, 346, 89, 17, muted: false, height: 36, singleLine: true);
        }
        else
        {
            PanelText(g, "Bron: https://funcraft.example/version.json", 48, 356, w - 96, 15, muted: true, height: 38, singleLine: true);
        }

        // Chooses one main action: download when available, restart when ready (both only if
        // CanInstall), otherwise search. While downloading it offers cancel, and during other busy
        // states it shows only a text line.
        if (!busy && snap.Phase == FunCraftUpdatePhase.Available && snap.CanInstall)
        {
            DrawButton(g, 32, 435, w - 64, 66, "Download nieuwe versie", true,
                (s, _) => DownloadAppUpdate(s), 22f);
            _pauseButtons[^1].DefaultFocus = true;
        }
        else if (!busy && snap.Phase == FunCraftUpdatePhase.Ready && snap.CanInstall)
        {
            // This button only sets RestartRequested. The saving and install work happens on the
            // next PumpInAppUpdates call.
            DrawButton(g, 32, 435, w - 64, 66, "Opslaan, installeren en herstarten", true, (s, _) =>
            {
                var p = UpdatesPages.GetOrCreateValue(s);
                p.RestartError = "";
                p.RestartRequested = true;
                s.PauseDirty = true;
            }, 21f);
            _pauseButtons[^1].DefaultFocus = true;
        }
        else if (!busy)
        {
            DrawButton(g, 32, 435, w - 64, 66, "Zoek updates", true,
                (s, _) => SearchAppUpdates(s), 22f);
            _pauseButtons[^1].DefaultFocus = true;
        }
        else if (snap.Phase == FunCraftUpdatePhase.Downloading)
        {
            DrawButton(g, 32, 435, w - 64, 66, "Download annuleren", false,
                (s, _) => { _updateCancellation?.Cancel(); s.PauseDirty = true; }, 21f);
        }
        else
        {
            PanelText(g, "Je kunt ondertussen verder spelen.", 48, 449, w - 96, 20, muted: true, height: 45);
        }
        DrawButton(g, 32, 515, half, 56, "Verder spelen", false,
            (s, _) => UiRouter.ResumeGameplay(s), 18f);
        if (!busy && snap.Phase is FunCraftUpdatePhase.Available or FunCraftUpdatePhase.Ready)
        {
            DrawButton(g, 32 + half + gap, 515, half, 56,
                "Zoek updates", false, (s, _) => SearchAppUpdates(s), 18f);
        }
        string blockedText = string.IsNullOrEmpty(snap.InstallUnavailableReason)
            ? "Downloaden verandert je spel nog niet. Installeren bewaart je wereld en herstart het spel."
            : snap.InstallUnavailableReason;
        PanelText(g, blockedText, 34, 586, w - 68, 16, muted: true, height: 48);
        PanelText(g,
            sim.LanHostActive || sim.LanClientActive
                ? "LAN: installeren verbreekt deze sessie. Laat iedereen dezelfde nieuwe versie installeren."
                : "Samen spelen via LAN? Iedereen moet dezelfde versie gebruiken. Een herstart verbreekt de verbinding.",
            34, 640, w - 68, 16, muted: true, height: 56);
        PanelText(g, "Tab / pijltjes kiezen · Enter openen · Esc terug · Sluiten = verder spelen", 34, h - 42, w - 68, 15, muted: true, height: 32, singleLine: true);
        // Registers the buttons with the router only after all of them are drawn, so the snapshot
        // holds the complete list.
        UiRouter.Snapshot(ScreenId.Pause, _pauseButtons, w, h);
        return BitmapToRgba(bitmap, w, h);
    }

    /// <summary>
    /// Returns true only when the install-and-restart helper task has completed successfully; every
    /// other path returns false. An unfinished helper makes the call return early, so a new restart
    /// request waits until it completes.
    /// </summary>
    private static bool PumpInAppUpdates(Simulation sim, string[] restartArgs)
    {
        if (_inAppUpdater == null) return false;
        var page = UpdatesPages.GetOrCreateValue(sim);
        var snap = InAppUpdater.Snapshot;
        if (snap != page.LastSeen)
        {
            page.LastSeen = snap;
            if (sim.PauseOpen && sim.PausePage == 6) sim.PauseDirty = true;
        }

        if (page.HelperStart != null)
        {
            if (!page.HelperStart.IsCompleted) return false;
            var helper = page.HelperStart;
            page.HelperStart = null;
            if (helper.IsCompletedSuccessfully) return true;
            // A cancelled task has no exception, so the fallback message is used in that case.
            page.RestartError = "Bijwerken is niet gestart. Je blijft in het spel. " +
                (helper.Exception?.GetBaseException().Message ?? "De voorbereiding werd geannuleerd.");
            sim.PauseDirty = true;
            return false;
        }
        if (!page.RestartRequested) return false;
        page.RestartRequested = false;
        // Checks the readiness again here, because the snapshot can change between drawing the
        // button and this call.
        if (snap.Phase != FunCraftUpdatePhase.Ready || !snap.CanInstall)
        {
            page.RestartError = "De download is nog niet klaar. Zoek opnieuw naar updates.";
            sim.PauseDirty = true;
            return false;
        }
        // The first delegate returns null when the world saved, otherwise a message. The second
        // stores the helper task, which the branch above polls on later calls. A null failure
        // clears the error shown on the page.
        FunCraftUpdater.TryStartAfterSave(() =>
        {
            if (SaveGame.TrySave(sim, SaveGame.DefaultPath, out string error)) return null;
            return "Je wereld kon niet worden opgeslagen. Je blijft in het spel. " + error;
        }, () => page.HelperStart = _inAppUpdater.StartInstallAndRestartAsync(restartArgs,
            Environment.CurrentDirectory, AppPaths.DataDirectory), out string failure);
        page.RestartError = failure ?? "";
        sim.PauseDirty = true;
        return false;
    }

    /// <summary>
    /// Runs at most once per process. For each argument carrying the ready-event prefix and a name
    /// made of the required prefix plus a 32-digit "N" GUID, it sets that existing event in the
    /// Local namespace. A missing event or denied access is ignored.
    /// </summary>
    private static void SignalInAppUpdateReady(string[] args)
    {
        if (_updateReadySignalled) return;
        _updateReadySignalled = true;
        foreach (string argument in args)
        {
            const string prefix = "--update-ready-event=";
            if (!argument.StartsWith(prefix, StringComparison.Ordinal)) continue;
            string name = argument[prefix.Length..];
            const string namePrefix = @"FunCraftUpdate.";
            if (!name.StartsWith(namePrefix, StringComparison.Ordinal) ||
                !Guid.TryParseExact(name[namePrefix.Length..], "N", out _)) continue;
            try
            {
                using var ready = EventWaitHandle.OpenExisting(@"Local\" + name);
                ready.Set();
            }
            catch (WaitHandleCannotBeOpenedException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// With fewer than four local players the V key closes the finder; with four players, Tab plus
    /// a click does.
    /// </summary>
    private static string VehicleFinderShortcut(int localPlayers) =>
        localPlayers < 4 ? "V sluiten" : "Tab + klik sluiten";

    private static void OpenVehicleFinderFromMenu(Simulation sim)
    {
        // Resumes gameplay first so the menu closes, then opens the finder over the game.
        UiRouter.ResumeGameplay(sim);
        sim.VehicleFinderOpen = true;
    }

    private static void ToggleVehicleFinder(Simulation sim) => sim.VehicleFinderOpen = !sim.VehicleFinderOpen;
}
