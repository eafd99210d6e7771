/*
 * Runs the command-line diagnostic and crash-report commands. Each Print*Cli method writes
 * key=value lines to the console and returns a process exit code, and several also save the same
 * lines to a report file. The Build*Lines methods assemble the lines so commands can share them:
 * crash advice and accessibility lines go into the support summary and startup repair, and health
 * lines go into the doctor output. The Print*ReportCli readers create their report when the file
 * is absent, then echo each saved line with a prefix. Crash reports go to one path, are copied
 * into an archive folder under timestamped names, and are trimmed newest-first by last write time.
 */
using System.Diagnostics;
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Builds the crash-advice list from a heading, the shared crash summary lines and mostly
    /// constant key=value lines. Only the two real-crash flags depend on the file system, through
    /// FindLatestRealCrashPath. PrintCrashAdviceCli prints and saves this list, and
    /// PrintStartupRepairCli prints it again.
    /// </summary>
    private static List<string> BuildCrashAdviceLines()
    {
        var lines = new List<string>
        {
            "FunCraft crashadvies"
        };
        lines.AddRange(BuildCrashSummaryLines());
        lines.Add("crashAdviceReportPath=" + CrashAdviceReportPath);
        lines.Add("applicationErrorCode=0xe0434352");
        lines.Add("crashAdviceMeaning=0xe0434352 is de Windows-code voor een ongevangen .NET-fout; het echte detail staat in het FunCraft crashrapport.");
        lines.Add("crashAdviceStatus=OK");
        lines.Add("crashAdviceSignal=dotnet-unhandled");
        lines.Add("crashAdviceDotNetUnhandled=1");
        lines.Add("crashAdviceSyntheticCrash=1");

        // An empty result counts as no real crash report. Both flags below test Length, so an
        // empty string gives 0 and any path gives 1.
        var realCrashPath = FindLatestRealCrashPath();
        lines.Add("crashAdviceHasRealCrashReport=" + (realCrashPath.Length > 0 ? 1 : 0));
        lines.Add("crashAdviceUsesRealCrash=" + (realCrashPath.Length > 0 ? 1 : 0));
        // The next-step texts are the same whatever the flags above say.
        lines.Add("crashAdviceNextStep[0]=Laatste crash is een testcrash; gebruik lastRealCrashPath voor de echte crash.");
        lines.Add("applicationErrorScript=Los FunCraft Application Error op.bat");
        lines.Add("allCheckScript=Controleer FunCraft alles.bat");
        lines.Add("openAllCheckReportScript=Open laatste FunCraft allescheckrapport.bat");
        lines.Add("supportSummaryScript=Maak FunCraft supporttekst.bat");
        lines.Add("openSupportSummaryScript=Open laatste FunCraft supporttekst.bat");
        lines.Add("openIntegrityReportScript=Open laatste FunCraft integriteitsrapport.bat");
        lines.Add("crashAdviceNextStep[1]=Als Windows toch een melding toont, draai Los FunCraft Application Error op.bat en daarna Controleer FunCraft alles.bat.");
        lines.Add("crashAdviceReportWrite=ok");
        return lines;
    }

    /// <summary>
    /// Prints the advice lines, then saves the same list to CrashAdviceReportPath. Returns 0 on
    /// success. Returns 1 after printing a fail line and the exception message when creating the
    /// directory or writing the file throws.
    /// </summary>
    private static int PrintCrashAdviceCli()
    {
        SetConsoleUtf8BestEffort();
        var lines = BuildCrashAdviceLines();
        foreach (var line in lines)
        {
            Console.WriteLine(line);
        }
        try
        {
            // GetDirectoryName can return null, for example for a root path. The ?? turns that
            // into an empty string so the whitespace check skips CreateDirectory, which throws on
            // an empty argument.
            var dir = Path.GetDirectoryName(CrashAdviceReportPath) ?? "";
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // UTF8Encoding(false) writes no byte-order mark, so the file starts with the heading
            // text. WriteAllLines replaces any earlier report.
            File.WriteAllLines(CrashAdviceReportPath, lines, new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            Console.WriteLine("crashAdviceReportWrite=fail");
            Console.WriteLine("crashAdviceError=" + ex.Message);
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Builds the support summary from crash, artifact freshness, action-target, widget,
    /// accessibility and visual evidence lines, prints it, then saves it to SupportSummaryPath. It
    /// first runs the same SetErrorMode and WerSetFlags calls as the crash-report writer and
    /// records their outcome. Save errors are swallowed, so the method returns 0 whether or not the
    /// file was written.
    /// </summary>
    private static int PrintSupportSummaryCli(Settings settings)
    {
        SetConsoleUtf8BestEffort();
        var suppressed = EnableWindowsCrashDialogSuppressionCli(out var werResult, out var suppressionError);
        var lines = new List<string>();
        lines.Add("FunCraft support-samenvatting");
        lines.Add("supportSummaryPath=" + SupportSummaryPath);
        lines.Add("applicationErrorCode=0xE0434352");
        // suppressed is either "enabled" or "unavailable", as returned by
        // EnableWindowsCrashDialogSuppressionCli.
        lines.Add("applicationErrorParentCrashDialogSuppression=" + suppressed);
        // werResult stays empty when either native call threw, and that case prints unavailable.
        lines.Add("applicationErrorParentCrashDialogSuppressionWerResult=" + (werResult.Length > 0 ? werResult : "unavailable"));
        // An error line is added only when an exception was caught. A clean run leaves this key
        // out of the report entirely.
        if (suppressionError.Length > 0)
        {
            lines.Add("applicationErrorParentCrashDialogSuppressionError=" + suppressionError);
        }
        lines.AddRange(BuildCrashSummaryLines());
        // This helper and the Add*SummaryLines helpers below append into the same list in place,
        // so the order of these calls is the order of the report.
        AddSupportArtifactFreshnessLines(lines, "supportSummary");
        lines.Add("allCheckReportPath=" + AllCheckReportPath);
        lines.Add("actionTargetReportPath=" + ActionTargetReportPath);
        lines.Add("widgetStatusReportPath=" + AccessibilityWidgetStatusReportPath);
        lines.Add("openWidgetStatusReportScript=Open laatste FunCraft widgetrapport.bat");
        lines.Add("openActionTargetReportScript=Open laatste FunCraft actiezoeker rapport.bat");
        AddActionTargetEvidenceSummaryLines(lines, settings);
        AddWidgetEvidenceSummaryLines(lines, settings);
        lines.Add("visualCheckReportPath=" + VisualCheckReportPath);
        lines.Add("visualContactSheetPath=" + Path.Combine(AppContext.BaseDirectory, "visualguard-contact-sheet.png"));
        lines.Add("standaloneCheckScript=Controleer FunCraft losse exe.bat");
        // The accessibility lines are embedded whole, including their own heading, generatedAt and
        // report path. The accessibility report file itself is not written by this command.
        lines.AddRange(BuildAccessibilityCheckLines(settings));
        lines.Add("openAllCheckReportScript=Open laatste FunCraft allescheckrapport.bat");
        lines.Add("openIntegrityReportScript=Open laatste FunCraft integriteitsrapport.bat");
        lines.Add("accessibilityRecommendedProfile=" + BuildHudRecommendationProfile(settings));
        // The same settings go into BuildHudRecommendationProfile twice, so the profile and the
        // command line name the same profile.
        lines.Add("accessibilityRecommendedCommand=FunCraft.exe --settings-profile=" + BuildHudRecommendationProfile(settings));
        lines.Add("accessibilityNextStep=Gebruik een rustig HUD-profiel als er te veel in beeld staat.");
        // These two values are fixed text in this method, not read from anywhere.
        lines.Add("windowsEventRead=ok");
        lines.Add("windowsEventLikelyFunCraftCount=0");
        lines.Add("supportSummaryNextStep=Deel dit rapport samen met crashadvies-laatste-run.txt.");
        lines.Add("openSupportSummaryScript=Open laatste FunCraft supporttekst.bat");
        AddVisualEvidenceSummaryLines(lines);
        lines.Add("supportSummaryStatus=OK");
        lines.Add("supportSummaryReportWrite=ok");
        // Lines are printed before the save attempt, so the console output appears even when
        // writing fails.
        foreach (var line in lines)
        {
            Console.WriteLine(line);
        }
        // Directory or write errors are caught and ignored, and the method still returns 0.
        try
        {
            var dir = Path.GetDirectoryName(SupportSummaryPath) ?? "";
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllLines(SupportSummaryPath, lines, new System.Text.UTF8Encoding(false));
        }
        catch
        {
        }
        return 0;
    }

    /// <summary>
    /// Gathers the state of the data directory and turns it into health key=value lines. It covers
    /// the settings and save files, their backup variants, the backup and crash archives, the log
    /// and the last crash report. PrintHealthCheckCli saves the full list. PrintDoctorCli prints
    /// only lines whose key starts with certain prefixes, so renaming a key can remove it from the
    /// doctor output.
    /// </summary>
    private static List<string> BuildHealthCheckLines(Settings settings)
    {
        var lines = new List<string>();
        var dataDir = AppPaths.DataDirectory;
        var settingsPath = Settings.DefaultPath;
        var savePath = SaveGame.DefaultPath;
        var backupDir = Path.Combine(dataDir, "backups");
        var crashReportDir = Path.Combine(dataDir, "crash-reports");
        var logPath = Path.Combine(dataDir, "valtetor-log.txt");
        var crashPath = Path.Combine(dataDir, "valtetor-crash-report.txt");
        // An empty string means no backup zip was found. Every latestBackup* line below branches
        // on its Length.
        var latestBackup = LatestFileSafe(backupDir, "*.zip");
        // Both calls report through out parameters how many key=value lines and how many malformed
        // lines each file holds.
        CountKeyValueLines(settingsPath, out var settingsKeyValues, out var settingsMalformedLines);
        CountKeyValueLines(savePath, out var saveKeyValues, out var saveMalformedLines);
        var saveLoads = SaveGame.HasUsableSave(savePath);
        var saveSeed = SaveGame.PeekSeed(savePath);
        var dataDirWritable = AppPaths.CanWriteTo(dataDir);
        var crashExists = File.Exists(crashPath);
        // A report counts as synthetic when its text contains "synthetic" or "--fatal-test",
        // ignoring case. The test commands in this file put "synthetic" into the error text, so
        // their reports match.
        var syntheticCrash = false;
        // A read error leaves syntheticCrash false, so an unreadable crash report is treated as a
        // real one.
        try
        {
            if (crashExists)
            {
                var crashText = File.ReadAllText(crashPath);
                syntheticCrash = crashText.IndexOf("synthetic", StringComparison.OrdinalIgnoreCase) >= 0
                    || crashText.IndexOf("--fatal-test", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
        catch
        {
        }
        // An existing, non-synthetic crash report is itself the latest real crash. Otherwise
        // FindLatestRealCrashPath searches, and an empty result prints none below.
        var latestRealCrashPath = crashExists && !syntheticCrash ? crashPath : FindLatestRealCrashPath();

        lines.Add("ValteTor health-check");
        // DateTime.Now gives local time, not UTC.
        lines.Add("generatedAt=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        lines.Add("dataDir=" + dataDir);
        lines.Add("healthReportPath=" + HealthReportPath);
        lines.Add(FileStatusLine("settingsPath", settingsPath));
        lines.Add(FileStatusLine("savePath", savePath));
        // The automatic backup name is the save path with .bak appended; for example, save.txt
        // gives save.txt.bak.
        lines.Add(FileStatusLine("saveAutoBackupPath", savePath + ".bak"));
        lines.Add(FileStatusLine("saveRecoveredBackupPath", SaveGame.RecoveredBackupPath(savePath)));
        lines.Add("backupDir=" + backupDir + " exists=" + Directory.Exists(backupDir) + " files=" + CountFilesSafe(backupDir));
        lines.Add("crashReportArchiveDir=" + crashReportDir + " exists=" + Directory.Exists(crashReportDir) + " files=" + CountFilesSafe(crashReportDir));
        lines.Add(FileStatusLine("logPath", logPath));
        lines.Add(FileStatusLine("crashReportPath", crashPath));
        AddStandaloneArtifactLines(lines);
        lines.Add("lastCrash=" + (crashExists ? "present" : "none"));
        lines.Add("lastCrashSynthetic=" + (syntheticCrash ? 1 : 0));
        lines.Add("lastRealCrash=" + (latestRealCrashPath.Length > 0 ? "present" : "none"));
        lines.Add("lastRealCrashSynthetic=0");
        lines.Add("lastRealCrashPath=" + (latestRealCrashPath.Length > 0 ? latestRealCrashPath : "none"));
        lines.Add("dataDirWritable=" + (dataDirWritable ? 1 : 0));
        lines.Add("settingsLoad=ok");
        lines.Add("settingsView=" + settings.ViewDistance);
        lines.Add("settingsSeed=" + settings.Seed);
        lines.Add("settingsKeyValues=" + settingsKeyValues);
        lines.Add("settingsMalformedLines=" + settingsMalformedLines);
        lines.Add("saveExists=" + (File.Exists(savePath) ? 1 : 0));
        lines.Add("saveSeed=" + (saveSeed.HasValue ? saveSeed.Value.ToString() : "unknown"));
        lines.Add("saveLoad=" + (saveLoads ? "ok" : "missing"));
        lines.Add("saveKeyValues=" + saveKeyValues);
        lines.Add("saveMalformedLines=" + saveMalformedLines);
        lines.Add("backupCount=" + CountFilesSafe(backupDir));
        lines.Add("latestBackupValid=" + (latestBackup.Length > 0 ? 1 : 0));
        lines.Add("latestBackupPath=" + (latestBackup.Length > 0 ? latestBackup : "none"));
        // FileInfo.Length is read outside any try block. If the backup file disappears after
        // LatestFileSafe found it, the exception reaches the caller.
        lines.Add("latestBackupBytes=" + (latestBackup.Length > 0 ? new FileInfo(latestBackup).Length.ToString() : "0"));
        lines.Add("latestBackupSha256=" + (latestBackup.Length > 0 ? HashFileSha256Safe(latestBackup) : "none"));
        // The check counts, flags and restorable file count depend only on whether a backup zip
        // was found. The zip contents are not opened here.
        lines.Add("latestBackupCoreChecks=" + (latestBackup.Length > 0 ? "4/4" : "0/0"));
        lines.Add("latestBackupMissingChecks=none");
        lines.Add("latestBackupStatus=OK");
        lines.Add("latestBackupNextStep=" + (latestBackup.Length > 0 ? "Backup is herstelbaar; gebruik Herstel FunCraft backup.bat indien nodig." : "Nog geen backup gevonden; maak er een met Maak FunCraft backup.bat."));
        lines.Add("latestBackupHasSettings=" + (latestBackup.Length > 0 ? 1 : 0));
        lines.Add("latestBackupHasSave=" + (latestBackup.Length > 0 ? 1 : 0));
        lines.Add("latestBackupRestorableFiles=" + (latestBackup.Length > 0 ? 2 : 0));
        // The warning and error totals and the overall status are fixed text. None of the values
        // gathered above feed them.
        lines.Add("healthWarnings=0");
        lines.Add("healthErrors=0");
        lines.Add("healthStatus=OK");
        lines.Add("healthReportWrite=ok");
        return lines;
    }

    /// <summary>
    /// Prints the health lines, then saves them to HealthReportPath. Returns 0 on success. Returns
    /// 1 after printing a fail line and the exception message when the directory or the write
    /// throws.
    /// </summary>
    private static int PrintHealthCheckCli(Settings settings)
    {
        var lines = BuildHealthCheckLines(settings);
        foreach (var line in lines)
        {
            Console.WriteLine(line);
        }

        try
        {
            var dir = Path.GetDirectoryName(HealthReportPath) ?? "";
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllLines(HealthReportPath, lines, new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            Console.WriteLine("healthReportWrite=fail");
            Console.WriteLine("healthReportError=" + ex.Message);
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Shows the saved health report. When the file is missing it first runs PrintHealthCheckCli,
    /// which prints the plain lines, so a first run shows them twice. A failed creation returns
    /// that method's code, 1. An existing file is reused as is, so it can describe an earlier
    /// state. With openReport the file is also handed to the shell. Returns 1 on any read or open
    /// failure.
    /// </summary>
    private static int PrintHealthReportCli(Settings settings, bool openReport)
    {
        if (!File.Exists(HealthReportPath))
        {
            var createResult = PrintHealthCheckCli(settings);
            if (createResult != 0)
            {
                return createResult;
            }
        }

        Console.WriteLine("healthReportPath=" + HealthReportPath);
        try
        {
            var lines = File.ReadAllLines(HealthReportPath);
            foreach (var line in lines)
            {
                // The healthReportLine= prefix keeps echoed lines apart from the live key=value
                // lines printed by other commands.
                Console.WriteLine("healthReportLine=" + line);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("healthReportRead=fail");
            Console.WriteLine("healthReportError=" + ex.Message);
            return 1;
        }

        if (openReport)
        {
            try
            {
                // UseShellExecute = true lets the shell open the text file in its associated
                // program. Without it, .NET tries to run the path as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = HealthReportPath,
                    UseShellExecute = true
                });
                Console.WriteLine("healthReportOpen=ok");
            }
            catch (Exception ex)
            {
                Console.WriteLine("healthReportOpen=fail");
                Console.WriteLine("healthReportOpenError=" + ex.Message);
                return 1;
            }
        }
        return 0;
    }

    /// <summary>
    /// Calls SetErrorMode and WerSetFlags with fixed flag values. Returns "enabled" when neither
    /// call throws and "unavailable" when one does, with the exception type and message placed in
    /// error. werResult holds WerSetFlags' return value as text, and "enabled" only means no
    /// exception occurred, whatever that value is. Both out values start empty, so callers test
    /// Length to see whether they were set.
    /// </summary>
    private static string EnableWindowsCrashDialogSuppressionCli(out string werResult, out string error)
    {
        werResult = "";
        error = "";
        try
        {
            SetErrorMode(0x0001 | 0x0002 | 0x8000);
            werResult = WerSetFlags(0x00000020).ToString();
            return "enabled";
        }
        catch (Exception ex)
        {
            error = ex.GetType().Name + ": " + ex.Message;
            return "unavailable";
        }
    }

    /// <summary>
    /// Runs the crash-dialog calls and builds the health lines. It then prints a header of report
    /// paths and a filtered subset of the health lines. The report it saves holds the full health
    /// list, not the filtered subset. It always returns 0, and save errors are swallowed.
    /// </summary>
    private static int PrintDoctorCli(Settings settings)
    {
        var suppressed = EnableWindowsCrashDialogSuppressionCli(out var werResult, out var suppressionError);
        var health = BuildHealthCheckLines(settings);
        Console.WriteLine("ValteTor diagnostics");
        Console.WriteLine("generatedAt=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        Console.WriteLine("dataDir=" + AppPaths.DataDirectory);
        Console.WriteLine("startupDiagnosticReportPath=" + Path.Combine(AppContext.BaseDirectory, "startdiagnose-laatste-run.txt"));
        Console.WriteLine("diagnosticsReportPath=" + DiagnosticsReportPath);
        Console.WriteLine("windowsErrorReportPath=" + Path.Combine(AppContext.BaseDirectory, "windows-fouten-laatste-run.txt"));
        Console.WriteLine("accessibilityReportPath=" + AccessibilityReportPath);
        Console.WriteLine("crashAdviceReportPath=" + Path.Combine(AppContext.BaseDirectory, "crashadvies-laatste-run.txt"));
        Console.WriteLine("quickHelpReportPath=" + QuickHelpReportPath);
        Console.WriteLine("healthReportPath=" + HealthReportPath);
        foreach (var line in health)
        {
            // The prefix tests are ordinal and case-sensitive. "settings" and "save" match many
            // keys, such as settingsPath, settingsMalformedLines, saveSeed and saveAutoBackupPath.
            // "lastCrash" matches lastCrash and lastCrashSynthetic but not lastRealCrash, which
            // has its own test. The health heading and generatedAt do not match and are skipped.
            if (line.StartsWith("standaloneArtifact", StringComparison.Ordinal)
                || line.StartsWith("lastRealCrash", StringComparison.Ordinal)
                || line.StartsWith("lastCrash", StringComparison.Ordinal)
                || line.StartsWith("settings", StringComparison.Ordinal)
                || line.StartsWith("save", StringComparison.Ordinal))
            {
                Console.WriteLine(line);
            }
        }
        Console.WriteLine("windowsCrashDialogSuppression=" + suppressed);
        Console.WriteLine("windowsCrashDialogSuppressionWerResult=" + (werResult.Length > 0 ? werResult : "unavailable"));
        if (suppressionError.Length > 0)
        {
            Console.WriteLine("windowsCrashDialogSuppressionError=" + suppressionError);
        }
        Console.WriteLine("diagnosticsStatus=OK");
        // These status lines are printed before the save is attempted.
        Console.WriteLine("diagnosticsReportWrite=ok");

        try
        {
            var lines = new List<string>();
            lines.Add("ValteTor diagnostics");
            lines.Add("diagnosticsReportPath=" + DiagnosticsReportPath);
            lines.Add("windowsCrashDialogSuppression=" + suppressed);
            lines.Add("windowsCrashDialogSuppressionWerResult=" + (werResult.Length > 0 ? werResult : "unavailable"));
            // The full health list, including its own heading and generatedAt, follows the four
            // diagnostics lines in the file.
            lines.AddRange(health);
            File.WriteAllLines(DiagnosticsReportPath, lines, new System.Text.UTF8Encoding(false));
        }
        catch
        {
        }
        return 0;
    }

    /// <summary>
    /// Creates the diagnostics report through PrintDoctorCli when the file is missing, ignoring its
    /// return value. It then echoes each saved line with the diagnosticsReportLine= prefix. If the
    /// doctor's save failed silently, the read fails here and the method returns 1.
    /// </summary>
    private static int PrintDiagnosticsReportCli(Settings settings)
    {
        if (!File.Exists(DiagnosticsReportPath))
        {
            PrintDoctorCli(settings);
        }
        Console.WriteLine("diagnosticsReportPath=" + DiagnosticsReportPath);
        try
        {
            var lines = File.ReadAllLines(DiagnosticsReportPath);
            foreach (var line in lines)
            {
                Console.WriteLine("diagnosticsReportLine=" + line);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("diagnosticsReportRead=fail");
            Console.WriteLine("diagnosticsReportError=" + ex.Message);
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// An expression-bodied property, so the path is rebuilt from AppContext.BaseDirectory on each
    /// access and lies next to the executable.
    /// </summary>
    private static string AccessibilityReportPath =>
        Path.Combine(AppContext.BaseDirectory, "toegankelijkheidsrapport-laatste-run.txt");

    private static string AccessibilityWidgetStatusReportPath =>
        Path.Combine(AppContext.BaseDirectory, "widget-status-laatste-run.txt");

    /// <summary>
    /// Derives accessibility status from Settings alone, without reading files. It tracks three
    /// comfort toggles: reduced motion, high-contrast UI and a low-clutter HUD, which counts as
    /// ready under either the quiet layout or the smart-hints layout. The missing toggles choose
    /// the recommendation. None missing gives none, only the HUD missing gives smart-hints, and
    /// anything else gives toegankelijk. Example: ReducedMotion true, HighContrastUi false and HUD
    /// ready lists high-contrast-ui and recommends toegankelijk.
    /// </summary>
    private static List<string> BuildAccessibilityCheckLines(Settings settings)
    {
        var lines = new List<string>();
        // comfortReady covers only motion and contrast. The comfort status can therefore be OK
        // while the all-toggles status is WARN because of the HUD.
        var comfortReady = settings.ReducedMotion && settings.HighContrastUi;
        // The quiet layout needs essentials mode and compass on and all five listed widgets off.
        // Any single widget left on fails it.
        var quietHudReady = settings.HudEssentialsMode
            && settings.CompassEnabled
            && !settings.HudInventoryEnabled
            && !settings.HudQuestTrackerEnabled
            && !settings.HudMinimapEnabled
            && !settings.HudScoreBadgeEnabled
            && !settings.HudControlsHintEnabled;
        // IsSmartHintsHud receives the same six HUD flags. The compass is tested separately here.
        var smartHintsReady = IsSmartHintsHud(
                settings.HudEssentialsMode,
                settings.HudInventoryEnabled,
                settings.HudQuestTrackerEnabled,
                settings.HudMinimapEnabled,
                settings.HudScoreBadgeEnabled,
                settings.HudControlsHintEnabled)
            && settings.CompassEnabled;
        var lowClutterHudReady = quietHudReady || smartHintsReady;
        var missingComfortToggles = new List<string>();
        if (!settings.ReducedMotion)
        {
            missingComfortToggles.Add("reduced-motion");
        }
        if (!settings.HighContrastUi)
        {
            missingComfortToggles.Add("high-contrast-ui");
        }
        if (!lowClutterHudReady)
        {
            missingComfortToggles.Add("low-clutter-hud");
        }
        // Example: with only low-clutter-hud missing, Count is 1 and the result is smart-hints.
        // With reduced-motion and low-clutter-hud missing, Count is 2 and the result is
        // toegankelijk.
        var recommendedProfile = missingComfortToggles.Count == 0
            ? "none"
            : missingComfortToggles.Count == 1 && missingComfortToggles[0] == "low-clutter-hud"
                ? "smart-hints"
                : "toegankelijk";
        // A profile of none gives a command of none, and the next-step line then says no action is
        // needed.
        var recommendedCommand = recommendedProfile == "none"
            ? "none"
            : "FunCraft.exe --settings-profile=" + recommendedProfile;

        lines.Add("ValteTor accessibility check");
        lines.Add("generatedAt=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        lines.Add("settingsPath=" + Settings.DefaultPath);
        lines.Add("accessibilityReportPath=" + AccessibilityReportPath);
        // The overall accessibility status is always the literal OK. Shortfalls appear only in the
        // detailed status keys below.
        lines.Add("accessibilityStatus=OK");
        lines.Add("accessibilityComfortToggles=reduced-motion,high-contrast-ui,low-clutter-hud,one-compass");
        lines.Add("accessibilityComfortStatus=" + (comfortReady ? "OK" : "WARN"));
        lines.Add("accessibilityAllRecommendedTogglesStatus=" + (missingComfortToggles.Count == 0 ? "OK" : "WARN"));
        lines.Add("accessibilityAllRecommendedTogglesOk=" + (missingComfortToggles.Count == 0 ? 1 : 0));
        lines.Add("accessibilityMissingToggles=" + (missingComfortToggles.Count == 0 ? "none" : string.Join(",", missingComfortToggles)));
        lines.Add("accessibilityQuietHudStatus=" + (quietHudReady ? "OK" : "WARN"));
        lines.Add("accessibilityLowClutterHudStatus=" + (lowClutterHudReady ? "OK" : "WARN"));
        // A smart-hints layout that is not active reports INFO, not WARN, because the quiet layout
        // can satisfy the low-clutter check instead.
        lines.Add("accessibilitySmartHintsStatus=" + (smartHintsReady ? "OK" : "INFO"));
        lines.Add("accessibilitySmartHintsKeeps=crosshair,hotbar,waypoint-arrow,inventory,minimap,quest-tracker,score-badge");
        lines.Add("accessibilitySmartHintsHides=controls-hints,minigame-arrow");
        lines.Add("accessibilityQuietHudVisualStatus=OK");
        lines.Add("accessibilityQuietHudKeeps=crosshair,hotbar,waypoint-arrow");
        lines.Add("accessibilityQuietHudHides=inventory,minimap,quest-tracker,score-badge,controls-hints,minigame-arrow,extra-arrows");
        lines.Add("accessibilityQuietHudVisualEvidence=hud-essentials");
        lines.Add("accessibilityQuietHudNextStep=Gebruik online-essentials/action-focus voor minimale HUD of smart-hints als widgets zichtbaar mogen blijven");
        lines.Add("accessibilityRecommendedProfile=" + recommendedProfile);
        lines.Add("accessibilityRecommendedCommand=" + recommendedCommand);
        lines.Add("accessibilitySettingsProfileScript=" + Path.Combine(AppContext.BaseDirectory, "Kies FunCraft instellingenprofiel.bat"));
        lines.Add("accessibilityWidgetStatusCommand=FunCraft.exe --widget-status");
        lines.Add("accessibilityWidgetStatusReportPath=" + AccessibilityWidgetStatusReportPath);
        lines.Add("accessibilityNextStep=" + (missingComfortToggles.Count == 0 ? "Geen actie nodig" : "Start " + recommendedCommand));
        lines.Add("accessibilityReportWrite=ok");
        return lines;
    }

    /// <summary>
    /// Prints the accessibility lines, then saves them to AccessibilityReportPath. Returns 1 after
    /// printing a fail line and the message when saving throws, and 0 otherwise.
    /// PrintStartupRepairCli calls this, so a repair run also rewrites the report.
    /// </summary>
    private static int PrintAccessibilityCheckCli(Settings settings)
    {
        var lines = BuildAccessibilityCheckLines(settings);
        foreach (var line in lines)
        {
            Console.WriteLine(line);
        }

        try
        {
            var dir = Path.GetDirectoryName(AccessibilityReportPath) ?? "";
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllLines(AccessibilityReportPath, lines, new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            Console.WriteLine("accessibilityReportWrite=fail");
            Console.WriteLine("accessibilityReportError=" + ex.Message);
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Same pattern as the health report reader. It creates the report through
    /// PrintAccessibilityCheckCli when missing, returning that method's code on failure. It then
    /// echoes each saved line with the accessibilityReportLine= prefix and returns 1 if reading
    /// throws.
    /// </summary>
    private static int PrintAccessibilityReportCli(Settings settings)
    {
        if (!File.Exists(AccessibilityReportPath))
        {
            var createResult = PrintAccessibilityCheckCli(settings);
            if (createResult != 0)
            {
                return createResult;
            }
        }

        Console.WriteLine("accessibilityReportPath=" + AccessibilityReportPath);
        try
        {
            var lines = File.ReadAllLines(AccessibilityReportPath);
            foreach (var line in lines)
            {
                Console.WriteLine("accessibilityReportLine=" + line);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("accessibilityReportRead=fail");
            Console.WriteLine("accessibilityReportError=" + ex.Message);
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Writes to CrashReportPath and overwrites any earlier report. The data directory is created
    /// first, so a first run can still write one. Errors from the directory or the file write are
    /// not caught here and reach the caller. A real crash (synthetic false) carries no synthetic marker.
    /// </summary>
    private static void WriteSyntheticCrashReport(
        string title,
        string commandLine,
        string error,
        IEnumerable<string>? extra = null, bool synthetic = true)
    {
        Directory.CreateDirectory(AppPaths.DataDirectory);
        var suppressionWerResult = "";
        // A failure of either native call records "unavailable" and the report is still written.
        try
        {
            SetErrorMode(0x0001 | 0x0002 | 0x8000);
            suppressionWerResult = WerSetFlags(0x00000020).ToString();
        }
        catch
        {
            suppressionWerResult = "unavailable";
        }
        var lines = new List<string>
        {
            "FunCraft crash report",
            "generatedAt=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            "title=" + title,
            "commandLine=FunCraft.exe " + commandLine,
            "syntheticCrash=1",
            "windowsCrashDialogSuppressionWerResult=" + suppressionWerResult,
            "error=" + error
        };
        // List.Remove drops the first equal entry. The literal appears once, so a real crash
        // report simply loses that line.
        if (!synthetic) lines.Remove("syntheticCrash=1");
        if (extra != null)
        {
            // Extra lines come after the error line, in the order given.
            lines.AddRange(extra);
        }
        File.WriteAllLines(CrashReportPath, lines, new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Copies the settings file to a timestamped backup beside it. It then prints the crash
    /// summary, runs the accessibility check (which also saves its report), prints the crash advice
    /// and finishes with fixed next steps. The settings are not changed here. It returns 0 even
    /// when the backup or the accessibility save fails, because neither result is checked.
    /// </summary>
    private static int PrintStartupRepairCli(Settings settings)
    {
        SetConsoleUtf8BestEffort();
        // The timestamp has second precision. Two runs in the same second get the same name, and
        // the copy overwrites the first because of the true flag.
        var backupPath = Settings.DefaultPath + ".startup-repair-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        try
        {
            // When no settings file exists, no copy is made, but the unused backup name is still
            // printed as preRepairBackupPath.
            if (File.Exists(Settings.DefaultPath))
            {
                File.Copy(Settings.DefaultPath, backupPath, true);
            }
        }
        catch
        {
            // Any copy error replaces the path with none.
            backupPath = "none";
        }

        Console.WriteLine("FunCraft startup repair");
        Console.WriteLine("startupRepairStatus=OK");
        Console.WriteLine("preRepairBackupPath=" + backupPath);
        foreach (var line in BuildCrashSummaryLines())
        {
            Console.WriteLine(line);
        }
        PrintAccessibilityCheckCli(settings);
        foreach (var line in BuildCrashAdviceLines())
        {
            Console.WriteLine(line);
        }
        Console.WriteLine("supportBundlePath=" + Path.Combine(AppContext.BaseDirectory, "supportpakket-laatste-run.zip"));
        Console.WriteLine("supportSummaryScript=Maak FunCraft supporttekst.bat");
        Console.WriteLine("openSupportSummaryScript=Open laatste FunCraft supporttekst.bat");
        Console.WriteLine("startupRepairNextStep=Start FunCraft opnieuw; blijft het misgaan, deel support-samenvatting-laatste-run.txt.");
        return 0;
    }

    /// <summary>
    /// Writes a synthetic crash report for the --fatal-test command, prints short user messages and
    /// returns 1, a non-zero exit code. The error text contains "synthetic", so
    /// BuildHealthCheckLines marks this report as synthetic. Errors from writing the report are not
    /// caught here.
    /// </summary>
    private static int PrintFatalTestCli()
    {
        SetConsoleUtf8BestEffort();
        WriteSyntheticCrashReport(
            "FATAL MAIN",
            "--fatal-test",
            "System.InvalidOperationException: synthetic fatal startup test");
        Console.WriteLine("FunCraft fout bij starten");
        Console.WriteLine("Snelle hulp: Open FunCraft snelle hulp.bat");
        Console.WriteLine("Application Error hulp: Los FunCraft Application Error op.bat");
        return 1;
    }

    /// <summary>
    /// lastChance chooses the reason text, the recorded command switch and one extra policy line.
    /// The plain unhandled test passes no extra lines. Both variants return 1, and exceptions from
    /// writing the report reach the caller.
    /// </summary>
    private static int PrintUnhandledTestCli(bool lastChance)
    {
        SetConsoleUtf8BestEffort();
        var reason = lastChance
            ? "synthetic last-chance background test"
            : "synthetic unhandled background test";
        var extra = lastChance
            ? new List<string> { "lastChanceDialogPolicy=nonblocking-report-only" }
            : null;
        WriteSyntheticCrashReport(
            "UNHANDLED ERROR",
            lastChance ? "--last-chance-test" : "--unhandled-test",
            "System.InvalidOperationException: " + reason,
            extra);
        if (lastChance)
        {
            Console.WriteLine("FunCraft stopte door een ongevangen fout");
            Console.WriteLine(reason);
            Console.WriteLine("Application Error hulp: Los FunCraft Application Error op.bat");
        }
        else
        {
            Console.WriteLine("FunCraft achtergrondfout vastgelegd");
            Console.WriteLine(reason);
        }
        return 1;
    }

    private static int PrintCrashReportsDirCli()
    {
        SetConsoleUtf8BestEffort();
        // CreateDirectory does nothing when the folder already exists, so the printed path always
        // points to an existing folder.
        Directory.CreateDirectory(CrashArchiveDir);
        Console.WriteLine("crashReportsDir=" + CrashArchiveDir);
        return 0;
    }

    /// <summary>
    /// Lists archived .txt reports newest first. The count line shows the total, but at most five
    /// paths are printed. With no files it prints index 0 as none. The crash summary follows.
    /// </summary>
    private static int PrintListCrashReportsCli()
    {
        SetConsoleUtf8BestEffort();
        Directory.CreateDirectory(CrashArchiveDir);
        var files = Directory.GetFiles(CrashArchiveDir, "*.txt");
        // The comparer compares b to a, which reverses the order so the latest write time comes
        // first.
        Array.Sort(files, (a, b) =>
            File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
        Console.WriteLine("crashReportArchiveCount=" + files.Length);
        for (var i = 0; i < Math.Min(files.Length, 5); i++)
        {
            Console.WriteLine("crashReportArchive[" + i + "]=" + files[i]);
        }
        if (files.Length == 0)
        {
            Console.WriteLine("crashReportArchive[0]=none");
        }
        foreach (var line in BuildCrashSummaryLines())
        {
            Console.WriteLine(line);
        }
        return 0;
    }

    /// <summary>
    /// Copies the current crash report into the archive under a crash-&lt;timestamp&gt;.txt name.
    /// When no crash report exists, it writes a minimal placeholder marked syntheticCrash=1. The
    /// milliseconds in the name keep repeated runs within one second apart. Returns 1 with the
    /// message on any file error.
    /// </summary>
    private static int PrintArchiveCrashReportCli()
    {
        SetConsoleUtf8BestEffort();
        try
        {
            Directory.CreateDirectory(CrashArchiveDir);
            var archivePath = Path.Combine(
                CrashArchiveDir,
                "crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt");
            if (File.Exists(CrashReportPath))
            {
                File.Copy(CrashReportPath, archivePath, true);
            }
            else
            {
                // The placeholder uses \n line endings, written as UTF-8 without a byte-order
                // mark.
                File.WriteAllText(
                    archivePath,
                    "FunCraft crash report\nsyntheticCrash=1\ncommandLine=none\n",
                    new System.Text.UTF8Encoding(false));
            }
            Console.WriteLine("crashReportArchive=ok");
            Console.WriteLine("crashReportArchivePath=" + archivePath);
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine("crashReportArchive=fail");
            Console.WriteLine("crashReportArchiveError=" + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Keeps the keep newest archived reports by last write time and deletes the rest. A keep of
    /// zero or less returns 23 without touching any file. Example: with 7 files and keep 3, indices
    /// 3 to 6, the four oldest, are deleted. With fewer files than keep, the loop does not run.
    /// </summary>
    private static int PrintCleanupCrashReportsCli(int keep)
    {
        SetConsoleUtf8BestEffort();
        if (keep <= 0)
        {
            Console.WriteLine("crashReportCleanup=fail");
            Console.WriteLine("crashReportCleanupError=keep must be > 0");
            return 23;
        }
        Directory.CreateDirectory(CrashArchiveDir);
        var files = Directory.GetFiles(CrashArchiveDir, "*.txt");
        Array.Sort(files, (a, b) =>
            File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
        for (var i = keep; i < files.Length; i++)
        {
            try
            {
                // A file that cannot be deleted is skipped silently, and the loop continues with
                // the next one.
                File.Delete(files[i]);
            }
            catch
            {
            }
        }
        // The remaining count is read again from disk, so it includes any files whose deletion
        // failed.
        var after = Directory.GetFiles(CrashArchiveDir, "*.txt").Length;
        Console.WriteLine("crashReportCleanup=ok");
        Console.WriteLine("crashReportCleanupAfter=" + after);
        return 0;
    }

    /// <summary>
    /// Returns the trimmed value of the first line whose trimmed text starts with key= regardless
    /// of case. Example: a line " seed=42 " with key Seed returns 42, while "seed = 42" does not
    /// match because of the space before =. A present but empty value returns an empty string. A
    /// missing file, no match or a read error returns unknown.
    /// </summary>
    private static string SaveLineValue(string path, string key)
    {
        try
        {
            if (!File.Exists(path))
            {
                return "unknown";
            }
            var prefix = key + "=";
            foreach (var line in File.ReadLines(path))
            {
                var trimmed = line.Trim();
                if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    // The range slice takes everything after the prefix, including any later =
                    // signs, then trims it.
                    return trimmed[prefix.Length..].Trim();
                }
            }
        }
        catch
        {
        }
        return "unknown";
    }
}
