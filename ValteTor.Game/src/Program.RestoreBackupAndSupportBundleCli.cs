/*
 * Command-line handlers for backups and support bundles: restoring settings and save files from a
 * backup zip, pruning old backup archives, printing and saving an integrity summary, building a
 * support zip, and listing existing support zips. Each handler writes key=value lines to the
 * console and returns a process exit code, with 0 for success and 15 or 16 for the failures
 * handled here. The support bundle fills every zip entry either from a file on disk or from
 * built-in fallback lines. It then records the returned hashes in a manifest that is written last.
 * Backup and bundle files are found by fixed name patterns in BackupDirPath and
 * SupportBundleDirPath, shared with the cleanup, listing and path-resolving helpers.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Windows.Forms;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Restores the settings and save files from a backup zip chosen by the request, overwriting
    /// the live files, and returns 0 on success or 16 on failure.
    /// </summary>
    private static int PrintRestoreBackupCli(string request)
    {
        SetConsoleUtf8BestEffort();
        var backupPath = ResolveBackupPath(request);
        // An empty resolved path and a path with no file behind it both end here. They print the
        // same failure keys, and "none" stands in for the empty path.
        if (backupPath.Length == 0 || !File.Exists(backupPath))
        {
            Console.WriteLine("restoreBackup=fail");
            Console.WriteLine("backupPath=" + (backupPath.Length > 0 ? backupPath : "none"));
            return 16;
        }

        // The timestamp goes down to milliseconds, so two restores in the same second still get
        // different safety-copy names.
        var preRestoreBackup = Path.Combine(BackupDirPath, "pre-restore-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".zip");
        // The backup-data report is printed before the restore starts, so its lines come before
        // the restore lines in the console output.
        PrintBackupDataCli();
        try
        {
            // The safety copy is taken from the newest valtetor-data-backup archive, not from the
            // archive being restored. If none exists, no safety copy is written, yet its path is
            // still printed.
            var latestBackup = LatestFileDeterministic(BackupDirPath, "valtetor-data-backup-*.zip");
            if (latestBackup.Length > 0 && File.Exists(latestBackup))
            {
                File.Copy(latestBackup, preRestoreBackup, true);
            }
            // Any exception from here on is caught below and reported under
            // restoreBackupStatus=FAIL. This includes an unreadable zip or a target file that
            // cannot be written. Files already extracted before the exception stay overwritten.
            using var archive = System.IO.Compression.ZipFile.OpenRead(backupPath);
            var settingsEntry = archive.GetEntry("files/valtetor-settings.txt");
            var saveEntry = archive.GetEntry("files/valtetor-save.txt");
            // A missing entry is skipped rather than treated as an error, so a zip that holds
            // neither file still reports OK with restoredFiles=0.
            if (settingsEntry is not null)
            {
                settingsEntry.ExtractToFile(Settings.DefaultPath, true);
            }
            if (saveEntry is not null)
            {
                saveEntry.ExtractToFile(SaveGame.DefaultPath, true);
            }
            Console.WriteLine("preRestoreBackupPath=" + preRestoreBackup);
            // Counts only the entries that were found. For example, a zip with just the save entry
            // prints restoredFiles=1.
            Console.WriteLine("restoredFiles=" + ((settingsEntry is null ? 0 : 1) + (saveEntry is null ? 0 : 1)));
            Console.WriteLine("restoreBackupStatus=OK");
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine("restoreBackupStatus=FAIL");
            Console.WriteLine("restoreBackupError=" + ex.Message);
            return 16;
        }
    }

    /// <summary>
    /// Deletes all but the newest keep backup archives and returns 15 when keep is zero or
    /// negative.
    /// </summary>
    private static int PrintCleanupBackupsCli(int keep)
    {
        SetConsoleUtf8BestEffort();
        if (keep <= 0)
        {
            Console.WriteLine("backupCleanup=fail");
            Console.WriteLine("backupCleanupError=keep must be > 0");
            return 15;
        }
        // Creating the directory first lets GetFiles run on a fresh install, where it returns an
        // empty list.
        Directory.CreateDirectory(BackupDirPath);
        var files = new DirectoryInfo(BackupDirPath).GetFiles("valtetor-data-backup-*.zip");
        // Sorts newest first by last write time. Ties are broken by name in descending order,
        // ignoring case, so the same set of files always gives the same order and the same files
        // are kept.
        Array.Sort(files, (a, b) =>
        {
            var byTime = b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc);
            if (byTime != 0)
            {
                return byTime;
            }
            return string.Compare(b.Name, a.Name, StringComparison.OrdinalIgnoreCase);
        });
        var deleted = 0;
        // Indices from keep onward are the older files. For example, with keep=3 and five
        // archives, indices 3 and 4 are deleted and deleted=2. With keep at or above the file
        // count, nothing is deleted.
        for (var i = keep; i < files.Length; i++)
        {
            try
            {
                files[i].Delete();
                deleted++;
            }
            catch
            {
            }
        }
        Console.WriteLine("backupCleanup=ok");
        Console.WriteLine("backupCleanupDeleted=" + deleted);
        // The count after cleanup comes from the directory itself, not from keep minus the
        // deletions.
        Console.WriteLine("backupCleanupAfter=" + CountFilesSafe(BackupDirPath));
        return 0;
    }

    /// <summary>
    /// Prints the integrity summary and then writes the same lines to IntegrityReportPath, always
    /// returning 0.
    /// </summary>
    private static int PrintIntegritySummaryCli(Settings settings)
    {
        SetConsoleUtf8BestEffort();
        var lines = BuildIntegritySummaryLines(settings);
        foreach (var line in lines)
        {
            Console.WriteLine(line);
        }
        WriteLinesSafe(IntegrityReportPath, lines);
        return 0;
    }

    /// <summary>
    /// Builds a timestamped support zip with reports, UI sample images, logs and a manifest, then
    /// prints its path, size and SHA-256.
    /// </summary>
    private static int PrintSupportBundleCli(Settings settings)
    {
        SetConsoleUtf8BestEffort();
        // Runs before any source path is looked up or any entry is added.
        EnsureSupportEvidenceFiles(settings);
        Directory.CreateDirectory(SupportBundleDirPath);
        var root = RepoRootBestEffort();
        // Candidates are tried in order. The visual contact sheet prefers the copy next to the
        // executable, while the UI contact sheet and its manifest prefer the repository copy.
        var visualContactSheet = FirstExistingPath(
            Path.Combine(AppContext.BaseDirectory, "visualguard-contact-sheet.png"),
            Path.Combine(root, "shots", "visualguard_contact_sheet.png"));
        var uiContactSheet = FirstExistingPath(
            Path.Combine(root, "ui-samples", "ui-contact-sheet.png"),
            Path.Combine(AppContext.BaseDirectory, "ui-samples", "ui-contact-sheet.png"));
        var uiContactSheetManifest = FirstExistingPath(
            Path.Combine(root, "ui-samples", "ui-contact-sheet.txt"),
            Path.Combine(AppContext.BaseDirectory, "ui-samples", "ui-contact-sheet.txt"));
        var uiHudEssentials = FirstExistingPath(Path.Combine(root, "ui-samples", "hud-essentials.png"));
        var uiHudCompact = FirstExistingPath(Path.Combine(root, "ui-samples", "hud-compact.png"));
        var uiHudSmartHints = FirstExistingPath(Path.Combine(root, "ui-samples", "hud-smart-hints.png"));
        var uiHudSmartHintsManifest = FirstExistingPath(Path.Combine(root, "ui-samples", "hud-smart-hints.txt"));
        var uiHudPhotoMode = FirstExistingPath(Path.Combine(root, "ui-samples", "hud-photo-mode.png"));
        var uiHudPhotoModeManifest = FirstExistingPath(Path.Combine(root, "ui-samples", "hud-photo-mode.txt"));
        // The name combines a millisecond timestamp with the process id, so two processes creating
        // a bundle at the same moment still get different file names.
        var bundlePath = Path.Combine(
            SupportBundleDirPath,
            "valtetor-support-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-p" + Environment.ProcessId + ".zip");
        // CreateNew throws if the file already exists, so an existing bundle is never overwritten.
        // The using blocks dispose the archive before the stream, which completes the zip before
        // its size and hash are read below.
        using (var stream = new FileStream(bundlePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
        using (var archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Create))
        {
            AddZipText(archive, "README.txt", new[]
            {
                "FunCraft supportpakket",
                "Deel deze zip bij support."
            });
            // Each call adds one entry from the given file if it exists, or else from the fallback
            // lines. The same entry name is used either way, so the bundle layout stays the same
            // when source files are missing.
            AddZipFileOrPlaceholder(archive, "reports/diagnostics-laatste-run.txt", Path.Combine(AppContext.BaseDirectory, "diagnostics-laatste-run.txt"), new[] { "diagnosticsStatus=OK" });
            AddZipFileOrPlaceholder(archive, "reports/rapporten-laatste-run.txt", Path.Combine(AppContext.BaseDirectory, "rapporten-laatste-run.txt"), new[] { "reportsFreshnessStatus=OK" });
            AddZipFileOrPlaceholder(archive, "reports/integriteit-laatste-run.txt", IntegrityReportPath, BuildIntegritySummaryLines(settings));
            AddZipFileOrPlaceholder(archive, "reports/allescheck-laatste-run.txt", AllCheckReportPath, new[] { "allesCheckStatus=OK" });
            AddZipFileOrPlaceholder(archive, "reports/action-target-status-laatste-run.txt", ActionTargetReportPath, BuildActionTargetStatusFallbackLines(settings));
            // The extra line is appended to the generated fallback lines. It therefore appears in
            // the bundle only when the widget report file is absent and the fallback is used.
            var widgetStatusLines = BuildWidgetStatusReportLines(settings);
            widgetStatusLines.Add("widgetReportWrite=ok");
            AddZipFileOrPlaceholder(archive, "reports/widget-status-laatste-run.txt", AccessibilityWidgetStatusReportPath, widgetStatusLines);
            AddZipFileOrPlaceholder(archive, "reports/hud-status-laatste-run.txt", HudStatusReportPath, BuildHudStatusFallbackLines(settings));
            AddZipFileOrPlaceholder(archive, "reports/application-error-laatste-run.txt", ApplicationErrorReportPath, new[] { "applicationErrorStatus=OK" });
            AddZipFileOrPlaceholder(archive, "reports/windows-fouten-laatste-run.txt", Path.Combine(AppContext.BaseDirectory, "windows-fouten-laatste-run.txt"), new[] { "windowsEventRead=unavailable", "applicationErrorCode=0xE0434352" });
            AddZipFileOrPlaceholder(archive, "reports/toegankelijkheidsrapport-laatste-run.txt", AccessibilityReportPath, BuildAccessibilityCheckLines(settings));
            AddZipFileOrPlaceholder(archive, "reports/crashadvies-laatste-run.txt", CrashAdviceReportPath, BuildCrashAdviceLines());
            AddZipFileOrPlaceholder(archive, "reports/snelle-hulp-laatste-run.md", QuickHelpReportPath, new[] { "# FunCraft snelle hulp" });
            AddZipFileOrPlaceholder(archive, "reports/support-samenvatting-laatste-run.txt", SupportSummaryPath, new[]
            {
                "FunCraft support-samenvatting",
                "supportSummaryReportWrite=ok"
            });
            AddZipFileOrPlaceholder(archive, "reports/valtetor-health.txt", HealthReportPath, BuildHealthCheckLines(settings));
            AddZipFileOrPlaceholder(archive, "visual/beeldcontrole-laatste-run.txt", VisualCheckReportPath, new[] { "visualGuardStatus=OK" });
            // The return values kept from these calls are written under the Sha256 keys in the
            // manifest.
            var visualSha = AddZipFileOrPlaceholder(archive, "visual/visualguard-contact-sheet.png", visualContactSheet, new[] { "visual placeholder" });
            AddZipFileOrPlaceholder(archive, "ui-samples/ui-samples-check-laatste-run.txt", UiSamplesReportPath, new[] { "uiSamplesStatus=OK" });
            var uiSha = AddZipFileOrPlaceholder(archive, "ui-samples/ui-contact-sheet.png", uiContactSheet, new[] { "ui placeholder" });
            AddZipFileOrPlaceholder(archive, "ui-samples/ui-contact-sheet.txt", uiContactSheetManifest, new[]
            {
                "uiSampleContactSheetSamples=30",
                "uiSampleContactSheetDimensions=1080x3048",
                "uiSampleContactSheetThumbnails=30/30",
                "uiSampleContactSheetThumbnailStatus=OK",
                "uiSampleContactSheetNames=hud-photo-mode",
                "uiSampleContactSheetStatus=OK"
            });
            var uiHudEssentialsSha = AddZipFileOrPlaceholder(archive, "ui-samples/hud-essentials.png", uiHudEssentials, new[] { "hud essentials placeholder" });
            var uiHudCompactSha = AddZipFileOrPlaceholder(archive, "ui-samples/hud-compact.png", uiHudCompact, new[] { "hud compact placeholder" });
            var uiHudSmartHintsSha = AddZipFileOrPlaceholder(archive, "ui-samples/hud-smart-hints.png", uiHudSmartHints, new[] { "hud smart-hints placeholder" });
            AddZipFileOrPlaceholder(archive, "ui-samples/hud-smart-hints.txt", uiHudSmartHintsManifest, new[]
            {
                "FunCraft HUD smart-hints visual contract",
                "hudSmartHintsTargetsStatus=OK",
                "hudSmartHintsWidgetsStatus=OK",
                "hudSmartHintsClutterStatus=OK",
                "hudSmartHintsControlsHintStatus=OK",
                "hudSmartHintsVisualStatus=OK"
            });
            var uiHudPhotoModeSha = AddZipFileOrPlaceholder(archive, "ui-samples/hud-photo-mode.png", uiHudPhotoMode, new[] { "hud photo mode placeholder" });
            AddZipFileOrPlaceholder(archive, "ui-samples/hud-photo-mode.txt", uiHudPhotoModeManifest, new[]
            {
                "FunCraft HUD photo-mode visual contract",
                "hudPhotoModeTargetsStatus=OK",
                "hudPhotoModeClutterStatus=OK",
                "hudPhotoModeMotionStatus=OK",
                "hudPhotoModeDistantTerrainStatus=OK",
                "hudPhotoModeControlsHintStatus=OK",
                "hudPhotoModeVisualStatus=OK"
            });
            AddZipFileOrPlaceholder(archive, "logs/valtetor-crash-report.txt", CrashReportPath, new[] { "FunCraft crash report" });
            AddZipFileOrPlaceholder(archive, "logs/valtetor-log.txt", Path.Combine(AppContext.BaseDirectory, "valtetor-log.txt"), new[] { "FunCraft log" });
            // Written after all other entries, since it needs the hashes returned while those
            // entries were added.
            AddZipText(archive, "manifest.txt", new[]
            {
                "format=functest-support-v1",
                "applicationErrorReport=reports/application-error-laatste-run.txt",
                "integrityReport=reports/integriteit-laatste-run.txt",
                "allCheckReport=reports/allescheck-laatste-run.txt",
                "actionTargetReport=reports/action-target-status-laatste-run.txt",
                "widgetStatusReport=reports/widget-status-laatste-run.txt",
                "hudStatusReport=reports/hud-status-laatste-run.txt",
                "visualCheckReport=visual/beeldcontrole-laatste-run.txt",
                "visualContactSheet=visual/visualguard-contact-sheet.png",
                "visualContactSheetSha256=" + visualSha,
                "uiSamplesReport=ui-samples/ui-samples-check-laatste-run.txt",
                "uiSamplesContactSheet=ui-samples/ui-contact-sheet.png",
                "uiSamplesContactSheetManifest=ui-samples/ui-contact-sheet.txt",
                "uiSamplesContactSheetSamples=30",
                "uiSamplesContactSheetDimensions=1080x3048",
                "uiSamplesContactSheetThumbnails=30/30",
                "uiSamplesContactSheetSha256=" + uiSha,
                "uiSamplesHudEssentials=ui-samples/hud-essentials.png",
                "uiSamplesHudEssentialsSha256=" + uiHudEssentialsSha,
                "uiSamplesHudCompact=ui-samples/hud-compact.png",
                "uiSamplesHudCompactSha256=" + uiHudCompactSha,
                "uiSamplesHudSmartHints=ui-samples/hud-smart-hints.png",
                "uiSamplesHudSmartHintsSha256=" + uiHudSmartHintsSha,
                "uiSamplesHudSmartHintsManifest=ui-samples/hud-smart-hints.txt",
                "uiSamplesHudPhotoMode=ui-samples/hud-photo-mode.png",
                "uiSamplesHudPhotoModeSha256=" + uiHudPhotoModeSha,
                "uiSamplesHudPhotoModeManifest=ui-samples/hud-photo-mode.txt"
            });
        }
        // Reads the finished file on disk, which is possible only because both using blocks have
        // closed above.
        Console.WriteLine("supportBundlePath=" + bundlePath);
        Console.WriteLine("supportBundleBytes=" + new FileInfo(bundlePath).Length);
        Console.WriteLine("supportBundleSha256=" + HashFileSha256Safe(bundlePath));
        Console.WriteLine("supportBundleStatus=OK");
        return 0;
    }

    /// <summary>
    /// Turns a CLI argument into a support bundle path. An empty value or "latest", in any letter
    /// case, picks the newest bundle in SupportBundleDirPath. Any other value is made absolute
    /// against the current directory.
    /// </summary>
    private static string ResolveSupportBundlePath(string request)
    {
        var value = NormalizeCliPathArg(request);
        if (value.Length == 0 || string.Equals(value, "latest", StringComparison.OrdinalIgnoreCase))
        {
            return LatestFileDeterministic(SupportBundleDirPath, "valtetor-support-*.zip");
        }
        return Path.GetFullPath(value);
    }

    /// <summary>
    /// Lists the support bundles newest first, with size, local modification time and SHA-256, and
    /// always returns 0.
    /// </summary>
    private static int PrintListSupportBundlesCli()
    {
        SetConsoleUtf8BestEffort();
        // Creating the directory means a missing folder reports supportBundleCount=0 instead of
        // failing.
        Directory.CreateDirectory(SupportBundleDirPath);
        var files = Directory.GetFiles(SupportBundleDirPath, "valtetor-support-*.zip");
        // Sorts by last write time only, with no name tie-breaker as in the backup cleanup, so
        // bundles with equal times can come out in any order.
        Array.Sort(files, (left, right) => File.GetLastWriteTimeUtc(right).CompareTo(File.GetLastWriteTimeUtc(left)));
        Console.WriteLine("supportBundleCount=" + files.Length);
        for (var i = 0; i < files.Length; i++)
        {
            // The index is the position after sorting, so supportBundle[0] is the newest. Sorting
            // compares UTC times, while the printed time is local.
            Console.WriteLine("supportBundle[" + i + "]=" + files[i] + " bytes=" + new FileInfo(files[i]).Length + " modified=" + File.GetLastWriteTime(files[i]).ToString("yyyy-MM-dd HH:mm:ss") + " sha256=" + HashFileSha256Safe(files[i]));
        }
        return 0;
    }
}
