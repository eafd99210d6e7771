/*
 * Draws two HUD images and one pause-menu page into 32-bit bitmaps and returns them as RGBA byte
 * arrays: a vehicle-finder toggle, a vehicle-finder panel and a world-backups page.
 * VehicleFinderRows gathers the live vehicles and sorts them by distance. BuildVehicleFinderImage
 * then limits how many rows are shown and asks VehicleFinderRowBoardable and
 * VehicleFinderRowInstruction about each row. The backups page reads a per-simulation
 * WorldBackupSession and WorldBackupsPageState and registers its clickable buttons in the shared
 * _pauseButtons list, which UiRouter snapshots. Button callbacks change the session or the page
 * state and set PauseDirty so the page is drawn again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Numerics;

namespace ValteTor.Game;
internal static partial class Program
{
    /// <summary>
    /// Builds a fixed 240×52 button. When open it uses the accent border and appends " ×". With
    /// four or more local players it drops the " · V" key hint from the label.
    /// </summary>
    private static byte[] BuildVehicleFinderToggleImage(bool open, int localPlayers, out int outW, out int outH)
    {
        outW = 240;
        outH = 52;
        using var bitmap = new Bitmap(outW, outH, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.Clear(Color.Transparent);
        HudPanel(g, 0, 0, outW, outH, open ? HudAccent : Color.FromArgb(255, 126, 212, 211), 12);
        string label = localPlayers >= 4 ? "Voertuigen" : "Voertuigen · V";
        using var font = new Font(EmojiFontFamily, 15f, FontStyle.Bold);
        using var brush = new SolidBrush(HudText);
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap,
        };
        // The text rectangle is inset 8 px left and right and 5 px top and bottom, and is centred
        // without wrapping.
        g.DrawString(label + (open ? " ×" : ""), font, brush, new RectangleF(8f, 5f, outW - 16, outH - 10), format);
        return BitmapToRgba(bitmap, outW, outH);
    }

    /// <summary>
    /// Builds one row per live vehicle, every docked boat, each city transport that exists and
    /// every ambient boat within 160 units of the player. Rows are ordered by ascending boarding
    /// distance. Each row's SourceOrder is its insertion index, so it is unique and later serves as
    /// a tie-breaker.
    /// </summary>
    private static List<VehicleFinderRow> VehicleFinderRows(ValteTor.Core.Simulation sim)
    {
        var rows = new List<VehicleFinderRow>();

        // Skips vehicles that are not alive. rows.Count is read before the insert, so SourceOrder
        // runs 0, 1, 2 and so on.
        void Add(bool alive, int vehicleIndex, string name, Vector3 position, bool riding, bool occupied,
            string detail, float boatYaw, int boatKind, bool alternateVehicle)
        {
            if (!alive) return;
            rows.Add(new VehicleFinderRow(vehicleIndex, name, position, riding, occupied, detail, boatYaw, boatKind, rows.Count, alternateVehicle));
        }

        // VehicleIndex codes used here are 5 plane, 6 second plane, 3 boat, 4 train, 0 helicopter,
        // 1 rocket and 2 balloon. Occupied means the split-driver field is nonzero. The second
        // plane is never marked riding or occupied, and its detail text depends on whether it has
        // been found.
        Add(sim.AirplaneAlive, 5, "✈ Vliegtuig", sim.AirplanePos, sim.InAirplane, sim.PlaneSplitDriver != 0, "", 0f, 0, false);
        Add(sim.AirplaneTier2Alive, 6, "🛫 Tweede vliegtuig", sim.AirplaneTier2Pos, false, false,
            sim.AirplaneTier2Found ? "Ontdekt zoek-avontuur" : "Zoek-avontuur: ontdek dit vliegtuig", 0f, 0, false);
        Add(sim.BoatAlive, 3, "⛵ " + ValteTor.Core.Simulation.BoatKindName(sim.BoatKind), sim.BoatPos, sim.InBoat,
            sim.BoatSplitDriver != 0, "", sim.BoatYaw, sim.BoatKind, false);
        // Docked boats are always listed, never marked riding or occupied, and flagged
        // AlternateVehicle so the occupied message can tell them apart from the main boat.
        foreach (ValteTor.Core.Simulation.DockedBoat docked in sim.DockedBoats)
        {
            Add(true, 3, "⛵ " + ValteTor.Core.Simulation.BoatKindName(docked.Kind), docked.Pos, false, false, "", docked.Yaw, docked.Kind, true);
        }
        Add(sim.TrainCartAlive, 4, "🚂 Trein", sim.TrainCartPos, sim.InTrain, sim.TrainSplitDriver != 0, "", 0f, 0, false);
        Add(sim.HelicopterAlive, 0, "🚁 Helikopter", sim.HelicopterPos, sim.InHelicopter, sim.HeliSplitDriver != 0, "", 0f, 0, false);
        Add(sim.RocketAlive, 1, "🚀 Raket", sim.RocketPos, sim.InRocket, sim.RocketSplitDriver != 0, "", 0f, 0, false);
        Add(sim.BalloonAlive, 2, "🎈 Luchtballon", sim.BalloonPos, sim.InBalloon, sim.BalloonSplitDriver != 0, "", 0f, 0, false);
        // City transports keep their catalog index as VehicleIndex and are added directly when
        // CityTransport returns an instance. A transport counts as riding when local player 1's
        // figure car is that index. It counts as occupied only when someone else occupies it.
        foreach (int index in new[] { ValteTor.Core.CityTransportCatalog.BusIndex, ValteTor.Core.CityTransportCatalog.FireEngineIndex, ValteTor.Core.CityTransportCatalog.RoverIndex })
        {
            var transport = sim.CityTransport(index);
            if (transport is not null)
            {
                rows.Add(new VehicleFinderRow(index, transport.Model.Name, transport.Pos,
                    sim.FigureCarForLocal(1) == index,
                    sim.IsFigureCarOccupied(index) && sim.FigureCarForLocal(1) != index,
                    "", 0f, 0, rows.Count, false));
            }
        }
        var ambientBoats = new List<ValteTor.Core.Simulation.AmbientBoat>();
        // Fills the list with ambient boats within radius 160 of the player's position.
        sim.CollectAmbientBoats(sim.Player.Position, 160f, ambientBoats);
        foreach (ValteTor.Core.Simulation.AmbientBoat boat in ambientBoats)
        {
            Add(true, 3, "⛵ Oceaanzeilboot", boat.Pos, false, false, "", boat.Yaw, boat.Kind, true);
        }
        // OrderBy is a stable sort, so rows at equal distance keep their insertion order.
        return rows.OrderBy(row => VehicleFinderRowBoardingDistance(sim, row)).ToList();
    }

    /// <summary>
    /// Boat rows use the simulation's boat-specific squared boarding distance, which takes the
    /// boat's yaw and kind. All other rows return the plain squared 3D distance, so height counts
    /// fully. A delta of (3, 4, 0) gives 25.
    /// </summary>
    private static float VehicleFinderRowBoardingDistance(ValteTor.Core.Simulation sim, VehicleFinderRow row)
    {
        if (row.VehicleIndex == 3)
            return ValteTor.Core.Simulation.BoatBoardingDistanceSquared(sim.Player.Position, row.Position, row.BoatYaw, row.BoatKind);
        Vector3 delta = row.Position - sim.Player.Position;
        return delta.X * delta.X + delta.Z * delta.Z + delta.Y * delta.Y;
    }

    /// <summary>
    /// Transport rows are boardable when the simulation allows boarding, the row is free and it is
    /// player 1's nearby boardable figure car. Other rows map the second plane (6) onto the plane
    /// kind (5). They must match the kind from NearestBoardableVehicle, where a value below 0 means
    /// none. The row must also be the nearest free row of that kind, so at most one row per kind,
    /// for example one of several boats, is highlighted.
    /// </summary>
    private static bool VehicleFinderRowBoardable(ValteTor.Core.Simulation sim, VehicleFinderRow row, int selected, IReadOnlyList<VehicleFinderRow> rows)
    {
        if (ValteTor.Core.CityTransportCatalog.IsTransportIndex(row.VehicleIndex))
            return sim.CanBoardVehicleNow && !row.Riding && !row.Occupied && sim.NearbyBoardableFigureCar(1) == row.VehicleIndex;
        int kind = row.VehicleIndex == 6 ? 5 : row.VehicleIndex;
        if (!sim.CanBoardVehicleNow || selected < 0 || kind != selected || row.Riding || row.Occupied)
            return false;
        // The current row passed every check above, so it is always in this sequence and
        // FirstOrDefault finds an element. Equal distances are settled by SourceOrder.
        return rows
            .Where(candidate => (candidate.VehicleIndex == 6 ? 5 : candidate.VehicleIndex) == selected && !candidate.Riding && !candidate.Occupied)
            .OrderBy(candidate => VehicleFinderRowBoardingDistance(sim, candidate))
            .ThenBy(candidate => candidate.SourceOrder)
            .FirstOrDefault().SourceOrder == row.SourceOrder;
    }

    /// <summary>
    /// Picks the first matching message in this order: riding, occupied (with special wording for
    /// the second plane and alternate boats), boardable, the row's own detail text, a height gap
    /// over 12 m, and finally a hint to come closer.
    /// </summary>
    private static string VehicleFinderRowInstruction(ValteTor.Core.Simulation sim, VehicleFinderRow row, bool boardable)
    {
        if (row.Riding) return "Je zit erin · X uitstappen";
        if (row.Occupied)
        {
            if (row.VehicleIndex == 6) return "Ander vliegtuig in gebruik · wacht tot het vrij is";
            if (row.VehicleIndex == 3 && row.AlternateVehicle) return "Andere boot in gebruik · wacht tot het vrij is";
            return "In gebruik door een andere speler";
        }
        if (boardable)
            return sim.LanClientActive ? "X instappen · gedeeld voertuig" : "X instappen";
        if (row.Detail.Length > 0) return row.Detail;
        float heightDiff = row.Position.Y - sim.Player.Position.Y;
        // For example, a vehicle 15.4 m above the player gives "↑ 15 m hoger". A gap of exactly 12
        // m falls through to the final hint.
        if (MathF.Abs(heightDiff) > 12f)
            return $"{(heightDiff > 0f ? "↑" : "↓")} {MathF.Abs(heightDiff):0} m {(heightDiff > 0f ? "hoger" : "lager")} · kom op dezelfde hoogte";
        return "Kom dichterbij · volg het pijltje rechts";
    }

    private static byte[] BuildVehicleFinderImage(ValteTor.Core.Simulation sim, out int outW, out int outH)
    {
        List<VehicleFinderRow> rows = VehicleFinderRows(sim);
        // A visible target or treasure message takes HUD space, which limits the rows in
        // split-screen.
        bool targetVisible = sim.TreasureFoundVisible || sim.LastFigureFoundTimer > 0f
            || sim.CompassEnabled && (sim.HasFigureTarget || sim.HasAlbumTreasureTarget);
        // A single local player gets up to 5 rows. Split-screen gets 3, or 2 when a target and an
        // interact hint are also on screen.
        int maxRows = sim.LocalPlayers >= 2 ? (targetVisible && !string.IsNullOrEmpty(sim.InteractHint) ? 2 : 3) : 5;
        int shown = Math.Min(rows.Count, maxRows);
        outW = 520;
        // The height is an 86 px header, 64 px per row and a 64 px footer. At least one row slot
        // is kept so the empty message fits. Three rows give 86 + 192 + 64 = 342.
        outH = 86 + Math.Max(1, shown) * 64 + 64;
        using var bitmap = new Bitmap(outW, outH, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.Clear(Color.Transparent);
        HudPanel(g, 0, 0, outW, outH, Color.FromArgb(255, 126, 212, 211), 16);
        using var titleFont = new Font(EmojiFontFamily, 20f, FontStyle.Bold);
        using var nameFont = new Font(EmojiFontFamily, 15f, FontStyle.Bold);
        using var smallFont = new Font("Segoe UI", 11.5f);
        using var distanceFont = new Font("Segoe UI", 13f, FontStyle.Bold);
        using var textBrush = new SolidBrush(HudText);
        using var mutedBrush = new SolidBrush(HudMuted);
        using var accentBrush = new SolidBrush(HudAccent);
        using var readyBrush = new SolidBrush(Color.FromArgb(255, 122, 226, 150));
        using var rightAligned = new StringFormat { Alignment = StringAlignment.Far };

        g.DrawString("Voertuigen", titleFont, textBrush, 18f, 10f);
        g.DrawString(VehicleFinderShortcut(sim.LocalPlayers) + " · X instappen bij een voertuig", smallFont, mutedBrush, 20f, 48f);
        int selected = sim.NearestBoardableVehicle(out _);
        // The empty-state text sits at y 94 and 120, inside the single reserved row slot.
        if (shown == 0)
        {
            g.DrawString(sim.LanClientActive ? "Nog geen gedeelde voertuigen ontvangen." : "Nog geen voertuigen in deze wereld.", smallFont, textBrush, 20f, 94f);
            g.DrawString("Zoek een voertuig of open de doelen in het menu.", smallFont, mutedBrush, 20f, 120f);
        }
        for (int i = 0; i < shown; i++)
        {
            VehicleFinderRow row = rows[i];
            // The full sorted list is passed, not just the shown rows, so the "nearest of its
            // kind" check also sees rows cut off by maxRows.
            bool boardable = VehicleFinderRowBoardable(sim, row, selected, rows);
            int y = 86 + i * 64;
            HudPanel(g, 10, y, 500, 58, boardable || row.Riding ? Color.FromArgb(255, 122, 226, 150) : HudAccent, 10);
            g.DrawString(Kort(g, row.Name, nameFont, 350f), nameFont, textBrush, 22f, y + 4);
            // The displayed distance is the true 3D distance in metres, unlike the squared value
            // used for sorting.
            float distance = Vector3.Distance(sim.Player.Position, row.Position);
            g.DrawString($"{distance:0} m", distanceFont, accentBrush, new RectangleF(385f, y + 6, 85f, 26f), rightAligned);
            g.DrawString(Kort(g, VehicleFinderRowInstruction(sim, row, boardable), smallFont, 430f), smallFont, boardable ? readyBrush : mutedBrush, 22f, y + 32);

            Vector3 delta = row.Position - sim.Player.Position;
            // When the vehicle is within 2.5 horizontally and more than 4 above or below, the
            // arrow points straight up (0) or down (π). Otherwise it uses the world bearing
            // atan2(x, z) minus the camera yaw, so a vehicle straight ahead of the view gives 0.
            float angle = new Vector2(delta.X, delta.Z).Length() < 2.5f && MathF.Abs(delta.Y) > 4f
                ? (delta.Y > 0f ? 0f : MathF.PI)
                : MathF.Atan2(delta.X, delta.Z) - sim.Camera.Yaw;
            // Screen y grows downward, so angle 0 gives forward (0, −1) and the arrow points up.
            // side is perpendicular to forward.
            var forward = new Vector2(MathF.Sin(angle), -MathF.Cos(angle));
            var side = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
            var center = new Vector2(487f, y + 28);
            // A triangle with its tip 14 px along forward and its base 7 px back, 9 px to each
            // side, centred at the right edge of the row.
            g.FillPolygon(boardable ? readyBrush : accentBrush, new[]
            {
                new PointF(center.X + forward.X * 14f, center.Y + forward.Y * 14f),
                new PointF(center.X - forward.X * 7f + side.X * 9f, center.Y - forward.Y * 7f + side.Y * 9f),
                new PointF(center.X - forward.X * 7f - side.X * 9f, center.Y - forward.Y * 7f - side.Y * 9f),
            });
        }
        int footerY = outH - 64;
        // When rows were cut off, shows "shown/total", for example "3/7 dichtbij".
        g.DrawString(shown < rows.Count ? $"{shown}/{rows.Count} dichtbij · meer: Esc → Spelen → Doelen" : "Dichtstbij bovenaan · afstand telt ook de hoogte",
            smallFont, mutedBrush, 20f, footerY + 9);
        g.DrawString(sim.LanClientActive ? "Gast: dezelfde voertuigen · instappen via X" : "Pijltjes rechts wijzen vanuit jouw kijkrichting",
            smallFont, mutedBrush, 20f, footerY + 33);
        return BitmapToRgba(bitmap, outW, outH);
    }

    /// <summary>
    /// Only acts while pause page 7 is open, the game is not a LAN client and no restore
    /// confirmation is showing. PauseDirty is set only when the whole-second countdown changes, so
    /// the page is redrawn about once a second and not every frame. For example, 61.2 s left rounds
    /// up to 62.
    /// </summary>
    private static void RefreshWorldBackupsCountdown(ValteTor.Core.Simulation sim)
    {
        if (!sim.PauseOpen || sim.PausePage != 7 || sim.LanClientActive) return;
        WorldBackupSession session = WorldBackupSessionFor(sim);
        if (session.ConfirmRestore) return;
        // Ceiling and clamping keep the value within 0 to IntervalSeconds. BuildWorldBackupsImage
        // uses the same formula, so the two agree.
        int seconds = (int)Math.Clamp(Math.Ceiling(session.SecondsUntilNextBackup), 0d, WorldBackupSession.IntervalSeconds);
        WorldBackupsPageState state = WorldBackupsPages.GetOrCreateValue(sim);
        if (state.LastCountdown == seconds) return;
        state.LastCountdown = seconds;
        sim.PauseDirty = true;
    }

    /// <summary>
    /// Clears any pending confirmation, reloads the list and resets to the first page before
    /// switching the pause menu to page 7.
    /// </summary>
    private static void OpenWorldBackupsPage(ValteTor.Core.Simulation sim)
    {
        WorldBackupSession session = WorldBackupSessionFor(sim);
        session.CancelRestore();
        session.Refresh();
        WorldBackupsPages.GetOrCreateValue(sim).Page = 0;
        sim.PauseOpen = true;
        sim.PausePage = 7;
        sim.PauseDirty = true;
    }

    /// <summary>
    /// Converts the UTC timestamp to local time in a fixed day-month-year format that does not
    /// depend on the system culture.
    /// </summary>
    private static string WorldBackupDate(ValteTor.Core.WorldBackupInfo entry)
        => entry.CreatedUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Any reason not listed falls back to the generic "Herstelpunt".
    /// </summary>
    private static string WorldBackupReasonLabel(ValteTor.Core.WorldBackupInfo entry) => entry.Reason switch
        {
            ValteTor.Core.WorldBackupReason.Automatic => "Automatisch",
            ValteTor.Core.WorldBackupReason.Manual => "Zelf gemaakt",
            ValteTor.Core.WorldBackupReason.BeforeRestore => "Voor terugzetten",
            ValteTor.Core.WorldBackupReason.AppStart => "Bij spelstart",
            _ => "Herstelpunt",
        };
    /// <summary>
    /// Sizes below 1 MiB show whole KB with invariant formatting. Larger sizes show MB with one
    /// decimal and a Dutch comma. 500,000 bytes gives "488 KB" and 1,572,864 bytes gives "1,5 MB".
    /// </summary>
    private static string WorldBackupSize(long bytes) => bytes < 1024L * 1024
        ? (bytes / 1024d).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " KB"
        : (bytes / 1048576d).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("nl-NL")) + " MB";
    /// <summary>
    /// ConfirmRestore is read before CancelRestore runs. If the confirmation was open, Back only
    /// closes it and stays on the page. Otherwise it navigates back through UiRouter.
    /// </summary>
    private static void BackFromWorldBackups(ValteTor.Core.Simulation sim)
    {
        WorldBackupSession session = WorldBackupSessionFor(sim);
        bool closeConfirm = session.ConfirmRestore;
        session.CancelRestore();
        if (!closeConfirm) UiRouter.BackActive(sim);
        sim.PauseDirty = true;
    }
    /// <summary>
    /// Returns true when the backups page handled Back itself. Other pages defer to UiRouter's
    /// result.
    /// </summary>
    private static bool BackFromGameMenu(ValteTor.Core.Simulation sim)
    {
        if (!sim.PauseOpen || sim.PausePage != 7) return UiRouter.BackActive(sim);
        BackFromWorldBackups(sim);
        return true;
    }
    private static void CloseWorldBackups(ValteTor.Core.Simulation sim)
    {
        WorldBackupSessionFor(sim).CancelRestore();
        UiRouter.ResumeGameplay(sim);
    }

    /// <summary>
    /// Resets the shared pause-drawing state first: the cleared button list, its alias _knopDoel,
    /// the image size and the contrast flag. The code below treats the last entry of _pauseButtons
    /// as the button DrawButton has just added.
    /// </summary>
    private static byte[] BuildWorldBackupsImage(ValteTor.Core.Simulation sim, int w, int h, out int outW, out int outH)
    {
        outW = w;
        outH = h;
        _uiHighContrast = sim.HighContrastUi;
        _pauseButtons.Clear();
        _knopDoel = _pauseButtons;
        _pauseImgW = w;
        _pauseImgH = h;
        WorldBackupSession session = WorldBackupSessionFor(sim);
        WorldBackupsPageState state = WorldBackupsPages.GetOrCreateValue(sim);
        IReadOnlyList<ValteTor.Core.WorldBackupInfo> entries = session.Entries;
        // Null when SelectedId is not among the current entries, for example after a refresh
        // removed it.
        ValteTor.Core.WorldBackupInfo selectedEntry = entries.FirstOrDefault(candidate => candidate.Id == session.SelectedId);
        bool lanActive = sim.LanHostActive || sim.LanClientActive;
        // Restoring needs no LAN session, neither host nor client, and a selected entry that is
        // valid.
        bool canRestore = !lanActive && selectedEntry is not null && selectedEntry.IsValid;
        // Drops a stale confirmation once restoring is no longer possible, for example after LAN
        // started or the entry disappeared.
        if (session.ConfirmRestore && !canRestore) session.CancelRestore();

        using var bitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bitmap);
        PanelBackground(g, w, h);
        PanelText(g, "Wereldback-ups", 32, 20, w - 370, 30f, true, false, 0, false);
        DrawButton(g, w - 300, 26, 130, 56, "← Terug", false, (s, _) => BackFromWorldBackups(s), 18f);
        DrawButton(g, w - 158, 26, 126, 56, "Sluiten", false, (s, _) => CloseWorldBackups(s), 18f);
        string intro = sim.LanClientActive
            ? "Back-ups van deze wereld staan bij de host. Hieronder staan jouw eigen herstelpunten."
            : "Elke 15 minuten spelen. Bewaard: 48 automatische en 12 extra wereldback-ups.";
        PanelText(g, intro, 34, 80, w - 68, 17f, false, true, 32, true);
        // Status priority is a pending request, then an error, then the session status, then a
        // default tip when all are blank.
        string status = session.HasPendingRequests ? "Je verzoek wordt verwerkt…"
            : !string.IsNullOrEmpty(session.Error) ? session.Error : session.Status;
        if (string.IsNullOrWhiteSpace(status))
            status = "Je kunt ook zelf een back-up maken voordat je iets verandert.";
        PanelText(g, status, 34, 116, w - 68, 16f, !string.IsNullOrEmpty(session.Error), string.IsNullOrEmpty(session.Error), 34, true);

        // Confirmation dialog branch. It replaces the list, paging and restore controls until the
        // dialog is cancelled or confirmed.
        if (session.ConfirmRestore && selectedEntry is not null)
        {
            HudPanel(g, 32, 168, w - 64, 328, HudAccent, 12);
            PanelText(g, "Deze wereld terugzetten?", 50, 186, w - 100, 25f, true, false, 48, false);
            PanelText(g, WorldBackupDate(selectedEntry) + " · " + WorldBackupReasonLabel(selectedEntry), 50, 244, w - 100, 22f, true, false, 42, true);
            PanelText(g, "Wereld " + selectedEntry.Seed.ToString() + " · hoogte " + selectedEntry.WorldHeight.ToString() + " · " + WorldBackupSize(selectedEntry.SizeBytes),
                50, 292, w - 100, 17f, false, true, 36, true);
            PanelText(g, "Je bouwwerken, inventaris, albums en spelvoortgang gaan terug naar dit herstelpunt.", 50, 344, w - 100, 20f, false, false, 72, false);
            PanelText(g, "Eerst bewaren we automatisch je huidige wereld. Zo kun je deze stap ook weer terugdraaien.", 50, 426, w - 100, 17f, false, true, 56, false);
            DrawButton(g, 32, 520, (w - 76) / 2, 68, "Annuleren", true, (s, _) =>
            {
                WorldBackupSessionFor(s).CancelRestore();
                s.PauseDirty = true;
            }, 22f);
            // The cancel button gets default focus, so the destructive choice is never
            // preselected.
            _pauseButtons[_pauseButtons.Count - 1].DefaultFocus = true;
            // The confirm button is left out while a request is pending, so the same restore
            // cannot be queued twice.
            if (!session.HasPendingRequests)
            {
                DrawButton(g, 44 + (w - 76) / 2, 520, (w - 76) / 2, 68, "Ja, zet deze wereld terug", false, (s, _) =>
                {
                    WorldBackupSessionFor(s).RequestRestore();
                    s.PauseDirty = true;
                }, 20f);
            }
            PanelText(g, "Annuleren laat je huidige wereld staan en gaat terug naar de lijst.", 34, 612, w - 68, 17f, false, true, 52, false);
        }
        else
        {
            // The manual-backup button appears only for a non-client with no pending request. A
            // LAN client gets a note instead. A host with a pending request gets neither.
            if (!sim.LanClientActive && !session.HasPendingRequests)
            {
                DrawButton(g, 32, 158, 330, 48, "Nu een back-up maken", false, (s, _) =>
                {
                    WorldBackupSessionFor(s).RequestManualBackup();
                    s.PauseDirty = true;
                }, 18f);
            }
            else if (sim.LanClientActive)
            {
                PanelText(g, "De host maakt de gezamenlijke back-ups.", 34, 168, 490, 16f, false, true, 32, false);
            }
            // Refresh also cancels any restore confirmation before reloading the entries.
            DrawButton(g, w - 190, 158, 158, 48, "Vernieuwen", false, (s, _) =>
            {
                WorldBackupSessionFor(s).CancelRestore();
                WorldBackupSessionFor(s).Refresh();
                s.PauseDirty = true;
            }, 17f);
            if (!sim.LanClientActive)
            {
                int seconds = (int)Math.Clamp(Math.Ceiling(session.SecondsUntilNextBackup), 0d, WorldBackupSession.IntervalSeconds);
                PanelText(g, $"Volgende na {seconds / 60:00}:{seconds % 60:00} spelen", 380, 170, w - 586, 16f, false, true, 30, true);
            }
            // Ceiling division with a minimum of one page. With 8 rows per page, 17 entries give
            // (17 + 7) / 8 = 3 pages, and 0 entries still give 1.
            int pageCount = Math.Max(1, (entries.Count + WorldBackupRowsPerPage - 1) / WorldBackupRowsPerPage);
            // Clamping keeps the page valid after the list shrinks, for example after a refresh.
            state.Page = Math.Clamp(state.Page, 0, pageCount - 1);
            int first = state.Page * WorldBackupRowsPerPage;
            // The last page may hold fewer rows than WorldBackupRowsPerPage.
            for (int i = 0; i < Math.Min(WorldBackupRowsPerPage, entries.Count - first); i++)
            {
                ValteTor.Core.WorldBackupInfo entry = entries[first + i];
                bool selected = entry.Id == session.SelectedId;
                int y = 220 + i * 62;
                HudPanel(g, 32, y, w - 64, 56,
                    !entry.IsValid ? Color.FromArgb(255, 234, 145, 124) : selected ? HudAccent : Color.FromArgb(160, 150, 180, 222), 9);
                string title = WorldBackupDate(entry) + " · " + WorldBackupReasonLabel(entry) + (selected ? " · Geselecteerd" : "");
                PanelText(g, title, 48, y + 3, w - 96, 17f, true, false, 27, true);
                string detail = entry.IsValid
                    ? "Wereld " + entry.Seed.ToString() + " · hoogte " + entry.WorldHeight.ToString() + " · " + WorldBackupSize(entry.SizeBytes)
                    : "Niet terug te zetten: " + entry.ValidationError;
                PanelText(g, detail, 48, y + 29, w - 96, 14f, false, true, 24, true);
                // The row is registered as a button by hand, with a rectangle matching its panel.
                // Clicking only selects the entry. Each iteration declares its own entry, so every
                // callback selects its own Id.
                _pauseButtons.Add(new UiButton
                {
                    Rect = new Rectangle(32, y, w - 64, 56),
                    Label = title,
                    LabelFontPt = 17f,
                    DefaultFocus = selected,
                    OnClick = (s, _) =>
                    {
                        WorldBackupSessionFor(s).Select(entry.Id);
                        s.PauseDirty = true;
                    },
                });
            }
            // The empty-state panel covers the list area when there are no entries.
            if (entries.Count == 0)
            {
                HudPanel(g, 32, 220, w - 64, 300, HudAccent, 12);
                PanelText(g, "Nog geen wereldback-ups", 52, 278, w - 104, 24f, true, false, 46, false);
                PanelText(g, sim.LanClientActive
                        ? "Speel je samen? Vraag de host om de wereldback-ups te bekijken."
                        : "Tijdens het spelen bewaren we ook je startpunt. Of kies hierboven ‘Nu een back-up maken’.",
                    52, 340, w - 104, 18f, false, true, 90, false);
            }
            if (state.Page > 0)
            {
                DrawButton(g, 32, 606, 220, 44, "← Vorige", false, (s, _) =>
                {
                    WorldBackupsPages.GetOrCreateValue(s).Page--;
                    s.PauseDirty = true;
                }, 17f);
                // Tags the button just added with PageDelta -1. The Next button below gets +1.
                _pauseButtons[_pauseButtons.Count - 1].PageDelta = -1;
            }
            PanelText(g, $"Pagina {state.Page + 1} / {pageCount} · {entries.Count} herstelpunten", 268, 616, w - 536, 16f, false, true, 28, true);
            if (state.Page + 1 < pageCount)
            {
                DrawButton(g, w - 252, 606, 220, 44, "Volgende →", false, (s, _) =>
                {
                    WorldBackupsPages.GetOrCreateValue(s).Page++;
                    s.PauseDirty = true;
                }, 17f);
                _pauseButtons[_pauseButtons.Count - 1].PageDelta = 1;
            }
            // Hint priority is LAN active, then nothing selected, then an invalid selection, then
            // a summary of the selected restore point.
            string hint = lanActive ? "Stop eerst LAN om een back-up terug te zetten."
                : selectedEntry is null ? "Kies een herstelpunt uit de lijst om terug te zetten."
                : !selectedEntry.IsValid ? "Deze back-up is beschadigd of onvolledig. Kies een ander herstelpunt."
                : "Terug naar: " + WorldBackupDate(selectedEntry) + " · wereld " + selectedEntry.Seed.ToString();
            PanelText(g, hint, 34, 662, w - 68, 17f, false, true, 30, true);
            // Both this button and the dialog's confirm button call RequestRestore. The session
            // decides what follows each call.
            if (canRestore && !session.HasPendingRequests)
            {
                DrawButton(g, 32, 704, w - 64, 48, "Geselecteerde wereld terugzetten…", true, (s, _) =>
                {
                    WorldBackupSessionFor(s).RequestRestore();
                    s.PauseDirty = true;
                }, 20f);
            }
            else
            {
                // When restoring is unavailable, a dimmed panel is drawn with no registered
                // button, so nothing here can be clicked.
                HudPanel(g, 32, 704, w - 64, 48, Color.FromArgb(100, 150, 180, 222), 9);
                PanelText(g, "Terugzetten niet beschikbaar", 48, 714, w - 96, 18f, false, true, 30, true);
            }
        }
        PanelText(g, "Tab / pijltjes kiezen · Enter openen · Page Up/Down bladeren · Esc terug", 34, h - 38, w - 68, 14f, false, true, 28, true);
        // Hands the collected buttons and the image size to UiRouter as the pause screen's current
        // layout.
        UiRouter.Snapshot(ScreenId.Pause, _pauseButtons, w, h);
        return BitmapToRgba(bitmap, w, h);
    }
}
