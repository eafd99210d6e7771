/*
 * Holds the command-line helpers of the game: a cached build stamp, a 1 ms system timer that is
 * taken and given back around frame pacing, a settings-profile switch, pruning of old support
 * bundles, and a check of one support bundle against its own manifest. Each command prints
 * key=value lines to the console and returns an exit code. The code is 0 on success, 15 for an
 * unknown profile or a refused keep count, and 16 for a bundle that is missing or unreadable.
 * BeginFineTimer and EndFineTimer work as a pair, and the end call only gives the timer back when
 * the begin call returned true.
 */
using System.IO.Compression;
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>When this program file was built (its last write time), read once.</summary>
    private static string BuildStamp => _buildStamp ??= BuildStampOf(Environment.ProcessPath ?? typeof(Program).Assembly.Location);

    /// <summary>
    /// The stamp is formatted to the minute; when the file time can't be read, a fixed text is
    /// returned instead.
    /// </summary>
    private static string BuildStampOf(string path)
    {
        try { return File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm"); }
        catch { return "onbekend"; }
    }

    /// <summary>Asks Windows for a 1 ms timer, so the 60 Hz frame pacing sleeps accurately.</summary>
    private static bool BeginFineTimer()
    {
        // A result of zero means the 1 ms period was granted; any other result or any exception
        // leaves the coarse timer in place and returns false.
        try { return TimeBeginPeriod(1) == 0; }
        catch { return false; }
    }

    /// <summary>Returns the 1 ms timer taken by <see cref="BeginFineTimer"/>.</summary>
    private static void EndFineTimer(bool fine)
    {
        // Only a period that was actually granted is given back, because begin and end calls must
        // pair up.
        if (!fine) return;
        try { TimeEndPeriod(1); } catch { }
    }

    /// <summary>
    /// --settings-profile=NAME: sets the named profile in the saved settings. The current settings
    /// file is copied aside first unless the backup is switched off, so the old defaults can be put
    /// back by hand.
    /// </summary>
    private static int ApplySettingsProfileCli(Settings settings, string profile, bool backup)
    {
        SetConsoleUtf8BestEffort();
        // A null profile is treated as empty, and surrounding spaces are removed before the
        // lookup.
        string name = (profile ?? "").Trim();
        Console.WriteLine("settingsProfile=" + name);
        // The backup is taken before the profile is applied, even when the name later proves
        // unknown, so it holds the old settings; its name carries the local time to the second.
        string backupPath = backup ? SaveGame.BackupIfExists(Settings.DefaultPath, "profile-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")) : null;
        // An unknown name leaves the settings file untouched and prints the list of valid profile
        // names.
        if (!settings.ApplyProfile(name))
        {
            Console.WriteLine("settingsProfileStatus=FAIL");
            Console.WriteLine("settingsProfileError=onbekend profiel");
            Console.WriteLine("settingsProfiles=" + string.Join(",", Settings.SettingsProfileNames));
            return 15;
        }
        // The profile's values are brought into the allowed view ranges before they are written.
        settings.ClampView();
        settings.Save(Settings.DefaultPath);
        Console.WriteLine("settingsProfileDescription=" + Settings.ProfileDescription(name));
        Console.WriteLine("settingsProfileBackup=" + (backupPath ?? "none"));
        Console.WriteLine("settingsPath=" + Settings.DefaultPath);
        Console.WriteLine("settingsProfileStatus=OK");
        return 0;
    }

    /// <summary>
    /// --cleanup-support=N: keeps the N newest support bundles and deletes the rest, like
    /// --cleanup-backups does for backups.
    /// </summary>
    private static int PrintCleanupSupportCli(int keep)
    {
        SetConsoleUtf8BestEffort();
        // A keep of zero or less is refused, so a cleanup never deletes every bundle.
        if (keep <= 0)
        {
            Console.WriteLine("supportCleanup=fail");
            Console.WriteLine("supportCleanupError=keep must be > 0");
            return 15;
        }
        // Creating the folder first lets a fresh setup report zero deletions instead of failing.
        Directory.CreateDirectory(SupportBundleDirPath);
        // Only files that match the support-bundle name pattern take part; other files in the
        // folder are left alone.
        var files = new DirectoryInfo(SupportBundleDirPath).GetFiles("valtetor-support-*.zip");
        // Newest first; equal times fall back to the name so the same files keep the same survivors.
        Array.Sort(files, (a, b) =>
        {
            // Comparing b against a sorts in descending order; for example, the times 10:00, 12:00
            // and 11:00 become 12:00, 11:00, 10:00.
            int byTime = b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc);
            return byTime != 0 ? byTime : string.Compare(b.Name, a.Name, StringComparison.OrdinalIgnoreCase);
        });
        int deleted = 0;
        // Every file from index keep onward is deleted; for example, with keep 3 and 5 bundles,
        // the files at indices 3 and 4 are removed.
        for (int i = keep; i < files.Length; i++)
        {
            // A file that can't be deleted is skipped and not counted, so the deleted count can be
            // lower than the surplus.
            try
            {
                files[i].Delete();
                deleted++;
            }
            catch
            {
            }
        }
        Console.WriteLine("supportCleanup=ok");
        Console.WriteLine("supportCleanupDeleted=" + deleted);
        // The folder is counted again after the deletions, so any file that failed to delete still
        // shows up here.
        Console.WriteLine("supportCleanupAfter=" + CountFilesSafe(SupportBundleDirPath));
        return 0;
    }

    /// <summary>
    /// --verify-support-bundle=PATH|latest: opens a support bundle and checks what it holds
    /// against its own manifest: the entries, the recorded contact-sheet hashes and the statuses
    /// in the action-target, widget and HUD reports.
    /// </summary>
    private static int PrintVerifySupportBundleCli(string request)
    {
        SetConsoleUtf8BestEffort();
        // An empty path means the request could not be resolved; in that case, as with a missing
        // file, the method exits with 16.
        string path = ResolveSupportBundlePath(request);
        Console.WriteLine("supportBundlePath=" + (path.Length > 0 ? path : "none"));
        if (path.Length == 0 || !File.Exists(path))
        {
            Console.WriteLine("supportBundleValid=0");
            Console.WriteLine("supportBundleStatus=FAIL");
            return 16;
        }
        ZipArchive zip;
        // A file that can't be opened as a zip gives the same exit code as a missing one, and the
        // exception message is printed.
        try { zip = ZipFile.OpenRead(path); }
        catch (Exception ex)
        {
            Console.WriteLine("supportBundleValid=0");
            Console.WriteLine("supportBundleError=" + ex.Message);
            Console.WriteLine("supportBundleStatus=FAIL");
            return 16;
        }
        // The archive stays open for every read below and is closed when the method returns.
        using (zip)
        {
            // The bundle is only valid when the manifest names exactly this support format.
            var manifest = ParseKeyValueBytes(ReadZipEntryBytes(zip, "manifest.txt"));
            bool manifestOk = manifest.TryGetValue("format", out string format) && format == "functest-support-v1";
            // A manifest key that is missing reads as none, and none never equals a real hash from
            // the zip.
            string Recorded(string key) => manifest.TryGetValue(key, out string value) ? value : "none";
            // A picture matches only when the manifest records its hash and the zip holds it.
            bool Matches(string key, string sha) => sha != "none" && Recorded(key) == sha;
            (byte[] Bytes, string Sha) Entry(string name)
            {
                byte[] bytes = ReadZipEntryBytes(zip, name);
                // An entry with no bytes hashes as none, and Matches rejects none, so such an
                // entry can never match.
                return (bytes, bytes.Length > 0 ? HashBytesSha256(bytes) : "none");
            }
            var visual = Entry("visual/visualguard-contact-sheet.png");
            var ui = Entry("ui-samples/ui-contact-sheet.png");
            var essentials = Entry("ui-samples/hud-essentials.png");
            var compact = Entry("ui-samples/hud-compact.png");
            var smart = Entry("ui-samples/hud-smart-hints.png");
            // Each report is read as key=value pairs; a report counts as present only when at
            // least one key was parsed.
            var action = ParseKeyValueBytes(ReadZipEntryBytes(zip, "reports/action-target-status-laatste-run.txt"));
            var widget = ParseKeyValueBytes(ReadZipEntryBytes(zip, "reports/widget-status-laatste-run.txt"));
            var hud = ParseKeyValueBytes(ReadZipEntryBytes(zip, "reports/hud-status-laatste-run.txt"));
            var overview = ParseKeyValueBytes(ReadZipEntryBytes(zip, "reports/rapporten-laatste-run.txt"));
            var integrity = ParseKeyValueBytes(ReadZipEntryBytes(zip, "reports/integriteit-laatste-run.txt"));
            var summary = ParseKeyValueBytes(ReadZipEntryBytes(zip, "reports/support-samenvatting-laatste-run.txt"));
            // A status passes only when its key exists and reads exactly OK; any other value
            // fails.
            static bool Ok(Dictionary<string, string> report, string key) => report.TryGetValue(key, out string value) && value == "OK";
            // All eight keyboard part statuses must be OK, from actionTargetKeyboardRowsStatus
            // through actionTargetKeyboardClearStatus.
            bool keyboardOk = new[] { "Rows", "Page", "Filter", "Hud", "Recommended", "Nearest", "Cycle", "Clear" }
                .All(part => Ok(action, "actionTargetKeyboard" + part + "Status"));

            // Five pictures are compared against the manifest: the two contact sheets and the
            // three HUD samples.
            bool visualMatch = Matches("visualContactSheetSha256", visual.Sha), uiMatch = Matches("uiSamplesContactSheetSha256", ui.Sha),
                hudEssentialsMatch = Matches("uiSamplesHudEssentialsSha256", essentials.Sha),
                hudCompactMatch = Matches("uiSamplesHudCompactSha256", compact.Sha),
                hudSmartHintsMatch = Matches("uiSamplesHudSmartHintsSha256", smart.Sha);
            PrintSupportBundleFlagLines(visualMatch, uiMatch, hudEssentialsMatch, hudCompactMatch, hudSmartHintsMatch,
                visualReportSha: Recorded("visualContactSheetSha256"), visualZipSha: visual.Sha,
                uiReportSha: Recorded("uiSamplesContactSheetSha256"), uiZipSha: ui.Sha,
                hudEssentialsReportSha: Recorded("uiSamplesHudEssentialsSha256"), hudEssentialsZipSha: essentials.Sha,
                hudCompactReportSha: Recorded("uiSamplesHudCompactSha256"), hudCompactZipSha: compact.Sha,
                hudSmartHintsReportSha: Recorded("uiSamplesHudSmartHintsSha256"), hudSmartHintsZipSha: smart.Sha,
                visualDims: PngDimensionsFromBytes(visual.Bytes), uiDims: PngDimensionsFromBytes(ui.Bytes),
                actionTargetManifestOk: manifest.ContainsKey("actionTargetReport"),
                actionTargetReportPresent: action.Count > 0,
                actionTargetStatusOk: Ok(action, "actionTargetStatus"),
                actionTargetOnePointerOk: Ok(action, "actionTargetOnePointerStatus"),
                actionTargetKeyboardOk: keyboardOk,
                actionTargetEtaOk: Ok(action, "actionTargetListEtaStatus"),
                actionTargetPriorityLabelsOk: Ok(action, "actionTargetListPriorityLabelsStatus"),
                actionTargetReasonsOk: Ok(action, "actionTargetListReasonStatus"),
                actionTargetDetailHintsOk: Ok(action, "actionTargetListDetailHintStatus"),
                reportsOverviewActionEvidenceOk: overview.ContainsKey("actionTargetReportPath"),
                integrityActionEvidenceOk: integrity.ContainsKey("actionTargetReportPath"),
                supportSummaryActionEvidenceOk: summary.ContainsKey("actionTargetReportPath"),
                widgetManifestOk: manifest.ContainsKey("widgetStatusReport"),
                widgetReportPresent: widget.Count > 0,
                widgetStatusOk: Ok(widget, "widgetStatus"),
                widgetClutterOk: Ok(widget, "widgetClutterStatus"),
                widgetControlsOk: Ok(widget, "widgetControlsHintStatus"),
                reportsOverviewWidgetEvidenceOk: overview.ContainsKey("widgetStatusReportPath"),
                integrityWidgetEvidenceOk: integrity.ContainsKey("widgetStatusReportPath"),
                supportSummaryWidgetEvidenceOk: summary.ContainsKey("widgetStatusReportPath"),
                hudManifestOk: manifest.ContainsKey("hudStatusReport"),
                hudReportPresent: hud.Count > 0,
                hudStatusOk: Ok(hud, "hudStatus"),
                hudWidgetStatusOk: Ok(hud, "hudWidgetStatus"),
                hudActionTargetStatusOk: Ok(hud, "hudActionTargetStatus"),
                hudOnePointerOk: Ok(hud, "hudActionTargetOnePointerStatus"),
                hudKeyboardOk: Ok(hud, "hudActionTargetKeyboardStatus"));

            // Validity depends only on the manifest format, the README, the two non-empty contact
            // sheets and the five hash matches; the report statuses above are printed but don't
            // change it.
            bool valid = manifestOk && zip.GetEntry("README.txt") != null && visual.Bytes.Length > 0 && ui.Bytes.Length > 0
                && visualMatch && uiMatch && hudEssentialsMatch && hudCompactMatch && hudSmartHintsMatch;
            Console.WriteLine("supportBundleBytes=" + new FileInfo(path).Length);
            Console.WriteLine("supportBundleSha256=" + HashFileSha256Safe(path));
            Console.WriteLine("supportBundleEntries=" + zip.Entries.Count);
            Console.WriteLine("supportBundleValid=" + (valid ? 1 : 0));
            // An invalid bundle is reported as WARN rather than FAIL and still exits with 0,
            // unlike a bundle that is missing or unreadable.
            Console.WriteLine("supportBundleStatus=" + (valid ? "OK" : "WARN"));
            Console.WriteLine("supportBundleNextStep=" + (valid
                ? "Supportpakket is compleet; deel deze zip met support."
                : "Maak een nieuw supportpakket met --support-bundle."));
            return 0;
        }
    }
}
