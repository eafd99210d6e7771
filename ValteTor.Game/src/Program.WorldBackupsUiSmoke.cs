using System.Text;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// --world-backups-ui-smoke=DIR: the world backups page of the menu, drawn by the real
    /// renderer at full HD. A fixture save gets eight backups of its own (beside DIR, never the
    /// player's), and the page is captured on both list pages, with a backup chosen, while asking
    /// to restore, during LAN and in four-player split screen. A click on a backup row selects it,
    /// and a confirmed restore really puts that world back. Writes report.txt; 0 when every check
    /// passed.
    /// </summary>
    private static int RunWorldBackupsUiSmoke(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        string directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(directory);
        var tally = new BackupCheckResults { report = new StringBuilder() };
        try
        {
            string savePath = Path.Combine(directory, "fixture", "valtetor-save.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(savePath)!);
            var sim = new Simulation(20261013, 96, 1) { WelcomeOpen = false, DistantTerrain = false };
            var settings = new Settings();
            ApplyPersistentSettingsToSim(sim, settings);
            var session = new WorldBackupSession(savePath);
            WorldBackupSessions.AddOrUpdate(sim, session);
            // Eight backups an hour apart, each of a slightly different world, so the list needs
            // two pages and every row is its own world.
            var start = DateTimeOffset.UtcNow.AddDays(-1);
            for (int i = 0; i < 8; i++)
            {
                sim.World.Set(200 + i, 45, 200, BlockType.Stone);
                SaveGame.TrySave(sim, savePath, out _);
                bool created = WorldBackups.TryCreate(sim, savePath, WorldBackupReason.Manual, out _, out string error, start.AddHours(i));
                RecordBackupCheck("fixture-backup-" + i, created, ref tally);
                if (!created) tally.report.AppendLine("  " + error);
            }
            session.Refresh();
            var fixtures = session.Entries.ToList();
            RecordBackupCheck("fixture-listed", fixtures.Count >= 8, ref tally);
            var chosen = fixtures.Count > 2 ? fixtures[2] : fixtures.FirstOrDefault();

            using var device = new GraphicsDevice(new TextureAtlas(), false);
            using var renderer = new WorldRenderer(device) { ShowFirstPersonHand = false };
            using var surface = new OffscreenSurface(device, 1920, 1080);
            WorldRenderer.SetUiViewportContext(1920, 1080, 1920, 1080, 96);
            WorldRenderer.UiScale = 1f;
            var scope = new BackupScreenProfile { profile = ("fullhd", 1920, 1080, 1920, 1080) };
            var output = new BackupScreenOutput { profileDirectory = directory, surface = surface };
            var pause = new WorldBackupPauseScope { sim = sim, renderer = renderer, session = session, chosen = chosen, fixtures = fixtures };
            if (chosen != null)
            {
                pause.CaptureScreen("list-first-page", pause.ShowFirstPage, 1, ref tally, ref scope, ref output);
                pause.CaptureScreen("list-chosen", pause.SelectChosenOnFirstPage, 1, ref tally, ref scope, ref output);
                pause.CaptureScreen("restore-confirm", pause.RequestChosenRestore, 1, ref tally, ref scope, ref output);
                pause.CaptureScreen("list-second-page", pause.ShowSecondPage, 1, ref tally, ref scope, ref output);
                pause.CaptureScreen("second-page-chosen", pause.SelectFirstFixtureOnSecondPage, 1, ref tally, ref scope, ref output);
                pause.CaptureScreen("lan-host", pause.SelectChosenAsLanHost, 1, ref tally, ref scope, ref output);
                pause.CaptureScreen("lan-guest", pause.SelectChosenAsLanGuest, 1, ref tally, ref scope, ref output);
                pause.CaptureScreen("split-four", pause.ShowFirstPage, 4, ref tally, ref scope, ref output);

                // A click on the chosen backup's row, through the buttons the page registered.
                sim.SetLanRaceRole(false, false, 1, 0L);
                sim.LocalPlayers = 1;
                session.Select(fixtures[0].Id);
                var clicks = new WorldBackupClicks { sim = sim, settings = settings, chosen = chosen, session = session, renderer = renderer, fixtures = fixtures };
                sim.PauseOpen = true;
                sim.PausePage = 7;
                WorldBackupsPages.GetOrCreateValue(sim).Page = 0;
                clicks.RebuildPauseImage();
                var row = UiRouter.TryGetActiveButtons(sim, out var buttons, out _, out _) ? buttons.FirstOrDefault(clicks.IsChosenRow) : null;
                if (row != null) UiRouter.InvokeButton(sim, settings, row);
                RecordBackupCheck("row-click-selects", row != null && session.SelectedId == chosen.Id, ref tally);

                // The confirmed restore replaces the world with the chosen backup.
                session.Select(chosen.Id);
                session.RequestRestore();
                bool handled = session.ProcessRequests(sim, 1, out Simulation restored);
                RecordBackupCheck("restore-applies", handled && restored != null && restored.WorldSeed == chosen.Seed, ref tally);
            }
        }
        catch (Exception ex)
        {
            RecordBackupCheck("no-exception: " + ex.Message, false, ref tally);
        }
        tally.report.AppendLine($"worldBackupsUi checks={tally.checks} failures={tally.failures}");
        File.WriteAllText(Path.Combine(directory, "report.txt"), tally.report.ToString());
        Console.WriteLine($"worldBackupsUi checks={tally.checks} failures={tally.failures} -> {directory}");
        return tally.failures == 0 ? 0 : 2;
    }
}
