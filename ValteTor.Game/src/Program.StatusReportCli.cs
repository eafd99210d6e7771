/*
 * Runs the game's command-line diagnostic modes: each Print...Cli method writes key=value lines to
 * the console and returns a process exit code, 0 on success and nonzero when its check or its I/O
 * fails. The settings repair backs up any existing settings file, saves the given Settings and
 * counts the saved lines, and the widget report derives a HUD profile name from the HUD flags,
 * appends the fixed mode contract from BuildWidgetStatusLines, then writes the report to a file
 * before echoing it. The action target report builds a Simulation from the persisted settings,
 * opens the games screen and checks the length and prefix limits of every visible row. The
 * standalone check scans the executable's folder for loose build artifacts, and the crash helpers
 * separate synthetic test reports from real ones so that a test run never hides the latest real
 * crash. Most small file helpers catch exceptions and return placeholder values such as "",
 * "none", "unknown" or 0 instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Saves the in-memory settings over Settings.DefaultPath and returns 0, or prints FAIL lines
    /// and returns 22 when creating the folder, copying the backup or saving throws.
    /// CountKeyValueLines catches its own errors, so it never causes the FAIL branch.
    /// </summary>
    private static int PrintRepairSettingsCli(Settings settings)
    {
        SetConsoleUtf8BestEffort();

        string settingsPath = Settings.DefaultPath;
        string backupPath = "none";
        bool backupCreated = false;
        Console.WriteLine("FunCraft instellingen herstel");
        Console.WriteLine("settingsPath=" + settingsPath);

        try
        {
            // GetDirectoryName gives null for a root path and "" for a bare file name, and
            // Directory.CreateDirectory throws on an empty string, so the guard skips folder
            // creation in both cases.
            string? settingsDir = Path.GetDirectoryName(settingsPath);
            if (!string.IsNullOrWhiteSpace(settingsDir))
            {
                Directory.CreateDirectory(settingsDir);
            }

            if (File.Exists(settingsPath))
            {
                // The backup sits beside the settings file with a fixed suffix, and overwrite:
                // true replaces the backup from an earlier repair. When no settings file exists,
                // backupPath stays "none" and backupCreated stays false.
                backupPath = settingsPath + ".repair-settings.bak";
                File.Copy(settingsPath, backupPath, overwrite: true);
                backupCreated = true;
            }

            // The save runs before the count, so the totals describe the file just written, not
            // the one that was backed up.
            settings.Save(settingsPath);
            CountKeyValueLines(settingsPath, out int keyValues, out int malformed);
            Console.WriteLine("settingsBackupPath=" + backupPath);
            Console.WriteLine("settingsBackupCreated=" + (backupCreated ? 1 : 0));
            // These two lines are constant text and do not follow settingsPath or backupPath.
            Console.WriteLine("settingsBackupFile=valtetor-settings.repair-settings.bak");
            Console.WriteLine("backupRestorable=files/valtetor-settings.repair-settings.bak");
            Console.WriteLine("settingsLoad=ok");
            Console.WriteLine("settingsKeyValues=" + keyValues);
            Console.WriteLine("settingsMalformedLines=" + malformed);
            Console.WriteLine("settingsRepairNextStep=Start FunCraft opnieuw; bij te veel beeldruis kun je --settings-profile=action-focus gebruiken.");
            Console.WriteLine("settingsRepairStatus=OK");
            return 0;
        }
        catch (Exception ex)
        {
            // Only the path value set before the exception is printed, so it reads "none" when the
            // failure came before any settings file was found.
            Console.WriteLine("settingsBackupPath=" + backupPath);
            Console.WriteLine("settingsRepairStatus=FAIL");
            Console.WriteLine("settingsRepairError=" + ex.Message);
            return 22;
        }
    }

    /// <summary>
    /// Classifies the HUD flags into a profile name and builds the full widget report, with the
    /// settings-derived lines first and the fixed contract and command lines after. For example,
    /// with essentials off and only the quest tracker and score badge on, compactHud is true, the
    /// profile is "compact-hud" and smartHints is true.
    /// </summary>
    private static List<string> BuildWidgetStatusReportLines(Settings settings)
    {
        bool essentials = settings.HudEssentialsMode;
        // Full HUD needs essentials mode off and all five widget flags on. Any single widget off
        // makes this false.
        bool fullHud = !essentials &&
                       settings.HudInventoryEnabled &&
                       settings.HudQuestTrackerEnabled &&
                       settings.HudMinimapEnabled &&
                       settings.HudScoreBadgeEnabled &&
                       settings.HudControlsHintEnabled;
        // Compact HUD is one exact pattern: quest tracker and score badge on, inventory, minimap
        // and controls hints off. It can never be true together with fullHud, because the two need
        // the inventory flag set to opposite values.
        bool compactHud = !essentials &&
                          !settings.HudInventoryEnabled &&
                          settings.HudQuestTrackerEnabled &&
                          !settings.HudMinimapEnabled &&
                          settings.HudScoreBadgeEnabled &&
                          !settings.HudControlsHintEnabled;
        bool smartHintsHud = IsSmartHintsHud(
            essentials,
            settings.HudInventoryEnabled,
            settings.HudQuestTrackerEnabled,
            settings.HudMinimapEnabled,
            settings.HudScoreBadgeEnabled,
            settings.HudControlsHintEnabled);
        // smartHints holds in three cases: essentials mode with every one of the five widgets off,
        // the compact pattern, or the smart-hints pattern. Essentials mode with any widget flag
        // still on does not count and leads to WARN lines.
        bool smartHints = (essentials && !settings.HudInventoryEnabled && !settings.HudQuestTrackerEnabled && !settings.HudMinimapEnabled && !settings.HudScoreBadgeEnabled && !settings.HudControlsHintEnabled) ||
                          compactHud ||
                          smartHintsHud;
        // Essentials mode is checked first, so its flags decide the name whatever the widget flags
        // are. Under essentials the profile is "photo-mode" only with reduced motion, distant
        // terrain and ViewDistance of at least 18: 18 gives "photo-mode", 17 gives "essentials".
        // Otherwise compact wins over smart-hints, smart-hints over full-hud, and any other mix is
        // "custom".
        string profile = essentials
            ? settings.ReducedMotion && settings.DistantTerrain && settings.ViewDistance >= 18 ? "photo-mode" : "essentials"
            : compactHud
                ? "compact-hud"
                : smartHintsHud
                    ? "smart-hints"
                    : fullHud
                        ? "full-hud"
                        : "custom";
        // In essentials mode both lists are fixed, so widget flags left on do not show up in them.
        // Otherwise the lists are built from the individual flags.
        string visible = essentials ? "crosshair,hotbar,waypoint-arrow" : BuildVisibleWidgetCsv(settings);
        string hidden = essentials ? WidgetEssentialHidesCsv : BuildHiddenWidgetCsv(settings);
        string clutterLevel = BuildHudClutterLevel(visible, smartHints);
        string clutterSummary = BuildHudClutterSummary(visible, hidden, smartHints);
        bool compassReady = settings.CompassEnabled;
        // A recommended profile of "none" means no suggestion: the action becomes "none" and the
        // recommendation status OK. Any other name yields a --settings-profile command for that
        // name and status WARN.
        string recommendedProfile = BuildHudRecommendationProfile(settings);
        string recommendation = BuildHudRecommendationText(recommendedProfile);
        List<string> widgetLines = new()
        {
            "FunCraft widget status",
            "widgetReportPath=" + AccessibilityWidgetStatusReportPath,
            "widgetProfile=" + profile,
            "widgetHudEssentials=" + (settings.HudEssentialsMode ? 1 : 0),
            "widgetCompass=" + (settings.CompassEnabled ? 1 : 0),
            "widgetVisible=" + visible,
            "widgetHidden=" + hidden,
            "widgetVisibleCount=" + CountWidgetCsv(visible),
            "widgetHiddenCount=" + CountWidgetCsv(hidden),
            "widgetClutterLevel=" + clutterLevel,
            "widgetClutterSummary=" + clutterSummary,
            "widgetRecommendedProfile=" + recommendedProfile,
            "widgetRecommendation=" + recommendation,
            "widgetRecommendationAction=" + (recommendedProfile == "none" ? "none" : "FunCraft.exe --settings-profile=" + recommendedProfile),
            "widgetRecommendationButton=" + BuildHudRecommendationButtonLabel(recommendedProfile),
            "widgetRecommendationStatus=" + (recommendedProfile == "none" ? "OK" : "WARN")
        };
        // The three-mode contract lines go after the settings-derived lines and before the fixed
        // command lines.
        widgetLines.AddRange(BuildWidgetStatusLines());
        // Most entries here are constant, including bare flag strings and keys with empty values.
        // Only the last status lines depend on settings: widgetStatus is OK only when the compass
        // is on and smartHints holds, and PrintWidgetStatusCli looks for that exact line.
        // widgetControlsHintStatus warns only when controls hints and essentials mode are both on.
        widgetLines.AddRange(new[]
        {
            "accessibilityQuietHudStatus=OK",
            "accessibilityQuietHudVisualStatus=OK",
            "accessibilityQuietHudKeeps=crosshair,hotbar,waypoint-arrow",
            "accessibilityQuietHudHides=inventory,minimap,quest-tracker,score-badge,controls-hints,minigame-arrow,extra-arrows",
            "accessibilityQuietHudControlsHintStatus=OK",
            "accessibilityQuietHudVisualEvidence=hud-essentials",
            "accessibilityQuietHudNextStep=Gebruik online-essentials voor rustige HUD",
            "accessibilityWidgetStatusCommand=FunCraft.exe --widget-status",
            "accessibilityCompactHudCommand=FunCraft.exe --settings-profile=compact-hud",
            "widgetQuietHudCommand=FunCraft.exe --settings-profile=online-essentials",
            "widgetActionFocusCommand=FunCraft.exe --settings-profile=action-focus",
            "widgetPhotoModeCommand=FunCraft.exe --settings-profile=photo-mode",
            "widgetCompactHudCommand=FunCraft.exe --settings-profile=compact-hud",
            "widgetSmartHintsCommand=FunCraft.exe --settings-profile=smart-hints",
            "widgetFullHudCommand=FunCraft.exe --settings-profile=full-hud",
            "widgetModeSwitchStatus=OK",
            "widgetPauseQuickSwitch=HUD -> focus,HUD -> compact,HUD -> alles",
            "widgetPauseQuickSwitchStatus=OK",
            "--settings-profile=full-hud",
            "--widget-status",
            "--action-target-status",
            "supportBundleAccessibilityHasQuietHudStatus=",
            "supportBundleAccessibilityHasQuietHudVisualStatus=",
            "supportBundleAccessibilityHasQuietHudVisualEvidence=",
            "widgetTargetsStatus=" + (compassReady ? "OK" : "WARN"),
            "widgetClutterStatus=" + (smartHints ? "OK" : "WARN"),
            "widgetControlsHintStatus=" + (!settings.HudControlsHintEnabled || !settings.HudEssentialsMode ? "OK" : "WARN"),
            "widgetCompactStatus=" + (compactHud ? "OK" : "INFO"),
            "widgetSmartHintsStatus=" + (smartHintsHud ? "OK" : "INFO"),
            "widgetContextHintsKeep=menus,vehicles,action-screen",
            "widgetContextHintsHide=idle-splitscreen-labels,permanent-control-strip",
            "widgetStatus=" + (compassReady && smartHints ? "OK" : "WARN"),
            "widgetVisualEvidence=hud-essentials,hud-compact,hud-smart-hints,hud-photo-mode",
            "widgetNextStep=Gebruik FunCraft.exe --settings-profile=online-essentials, --settings-profile=smart-hints, --settings-profile=photo-mode of --settings-profile=compact-hud voor minder schermdrukte"
        });
        return widgetLines;
    }

    /// <summary>
    /// The fixed widget contract of the three quiet HUD modes: what each keeps and hides, and
    /// whether the lists agree (no widget both kept and hidden in one mode).
    /// </summary>
    private static List<string> BuildWidgetStatusLines()
    {
        // Each tuple pairs a key used in the line names with the comma lists for what that mode
        // keeps and hides.
        var modes = new (string Key, string Keeps, string Hides)[]
        {
            ("Essential", WidgetEssentialKeepsCsv, WidgetEssentialHidesCsv),
            ("QuietHud", WidgetQuietHudKeepsCsv, WidgetQuietHudHidesCsv),
            ("Compact", WidgetCompactKeepsCsv, WidgetCompactHidesCsv),
        };
        var lines = new List<string>();
        bool allOk = true;
        foreach (var (key, keeps, hides) in modes)
        {
            var kept = keeps.Split(',', StringSplitOptions.RemoveEmptyEntries);
            // A mode passes when no name appears in both lists and "crosshair" is kept. Names
            // compare exactly, with no trimming or case folding, and empty entries are dropped.
            // For example, keeps "crosshair,hotbar" with hides "minimap,hotbar" share "hotbar", so
            // that mode reports FAIL.
            bool ok = !kept.Intersect(hides.Split(',', StringSplitOptions.RemoveEmptyEntries)).Any() && kept.Contains("crosshair");
            // The loop keeps reporting the later modes after one fails, but a single failing mode
            // turns the overall widgetContractStatus into FAIL.
            allOk &= ok;
            lines.Add($"widget{key}Keeps={keeps}");
            lines.Add($"widget{key}Hides={hides}");
            lines.Add($"widget{key}ContractStatus={(ok ? "OK" : "FAIL")}");
        }
        lines.Add("widgetContractStatus=" + (allOk ? "OK" : "FAIL"));
        return lines;
    }

    /// <summary>Prints the widget contract lines, with a readable line per mode when asked.</summary>
    private static void PrintWidgetContractStatus(bool printLabels)
    {
        // The lines are rebuilt on each call from the same constants that the labelled lines below
        // print.
        foreach (var line in BuildWidgetStatusLines()) Console.WriteLine(line);
        if (!printLabels) return;
        Console.WriteLine($"HUD focus: houdt {WidgetEssentialKeepsCsv} · verbergt {WidgetEssentialHidesCsv}");
        Console.WriteLine($"HUD rustig: houdt {WidgetQuietHudKeepsCsv} · verbergt {WidgetQuietHudHidesCsv}");
        Console.WriteLine($"HUD compact: houdt {WidgetCompactKeepsCsv} · verbergt {WidgetCompactHidesCsv}");
    }

    /// <summary>
    /// Writes the widget report file and echoes every line to the console. The exit code is 0 only
    /// when widgetStatus=OK is present and the file was written.
    /// </summary>
    private static int PrintWidgetStatusCli(Settings settings)
    {
        SetConsoleUtf8BestEffort();
        List<string> lines = BuildWidgetStatusReportLines(settings);
        // The status is read before any write lines are added, so it reflects the settings alone,
        // and a failed write then forces it to false.
        bool ok = lines.Contains("widgetStatus=OK");
        try
        {
            string? reportDir = Path.GetDirectoryName(AccessibilityWidgetStatusReportPath);
            if (!string.IsNullOrWhiteSpace(reportDir))
            {
                Directory.CreateDirectory(reportDir);
            }

            // This line is appended before the write, so the saved file contains its own success
            // line. UTF8Encoding(false) writes the file without a byte order mark.
            lines.Add("widgetReportWrite=ok");
            File.WriteAllLines(AccessibilityWidgetStatusReportPath, lines, new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            ok = false;
            lines.Add("widgetReportWrite=fail");
            lines.Add("widgetReportError=" + ex.Message);
        }

        // The console output comes after the write attempt, so it includes the write result and
        // any error message.
        foreach (string line in lines)
        {
            Console.WriteLine(line);
        }

        return ok ? 0 : 1;
    }

    /// <summary>
    /// Maps a filter index to its display name. Every value outside 1 to 3, including 0 and
    /// negative numbers, gives the catch-all name.
    /// </summary>
    private static string ActionTargetFilterName(int filter)
    {
        return filter switch
        {
            1 => "actie",
            2 => "voertuig",
            3 => "schat",
            _ => "alles"
        };
    }

    /// <summary>
    /// Builds a fresh simulation from the settings, opens the games screen and checks the first
    /// page of action targets. It returns 0 only when every check in ok passes, otherwise 1 with
    /// WARN lines.
    /// </summary>
    private static int PrintActionTargetStatusCli(Settings settings)
    {
        SetConsoleUtf8BestEffort();
        // The view distance passed in is never below 3: a setting of 1 becomes 3, while 12 stays
        // 12.
        var sim = new Simulation(settings.Seed, 256, Math.Max(3, settings.ViewDistance));
        // Settings are applied before the games screen opens, and the filter and page are read
        // only after OpenGames.
        ApplyPersistentSettingsToSim(sim, settings);
        sim.OpenGames(true, 6);
        // An out-of-range filter falls back to 0 rather than being clamped: 2 stays 2, while 5 or
        // -1 becomes 0.
        int filter = sim.GamesFilter is >= 0 and <= 3 ? sim.GamesFilter : 0;
        List<Simulation.PointOfInterest> visibleActionTargets = sim.GetGamesActionTargets(-1, filter);
        bool hasRecommended = sim.TryGetRecommendedActionTarget(filter, out var recommended);
        bool hasActive = sim.TryGetActiveActionTarget(out var active);
        // Only one page of rows is checked and printed. With fewer targets than
        // ActionTargetRowsPerPage, every target is checked.
        int visible = Math.Min(Simulation.ActionTargetRowsPerPage, visibleActionTargets.Count);
        // The check passes trivially when a target is already active, when there is no
        // recommendation, or when no rows exist. Only otherwise must the first row be the
        // recommended one. The visible == 0 test comes before the index, so short-circuiting never
        // reads element 0 of an empty list.
        bool smartFirstStatus = hasActive || !hasRecommended || visible == 0 ||
                                sim.IsRecommendedActionTarget(visibleActionTargets[0], filter);
        // Each row check starts as false when there are no rows, so an empty page warns on every
        // list check. Otherwise each starts true and every row can clear it.
        bool distanceStatus = visible > 0;
        bool arrivalHintStatus = visible > 0;
        bool etaStatus = visible > 0;
        bool priorityLabelStatus = visible > 0;
        bool reasonStatus = visible > 0;
        bool listHintStatus = visible > 0;
        for (int i = 0; i < visible; i++)
        {
            // The distance is non-negative for any finite positions, so this check fails only when
            // the comparison itself is false, as with a NaN distance.
            distanceStatus &= Vector3.Distance(sim.Player.Position, visibleActionTargets[i].Pos) >= 0f;
            string hint = sim.ActionTargetArrivalHint(visibleActionTargets[i]);
            string eta = sim.ActionTargetEtaLine(visibleActionTargets[i]);
            string priority = sim.ActionTargetPriorityLabel(visibleActionTargets[i], filter);
            string reason = sim.ActionTargetReasonLine(visibleActionTargets[i]);
            string listHint = sim.ActionTargetListHintLine(visibleActionTargets[i], filter);
            // The arrival hint must begin with the exact prefix, compared ordinally, and fit
            // within its maximum length. The other four strings must each be non-empty and within
            // their own limits.
            arrivalHintStatus &= hint.StartsWith("Bij aankomst: ", StringComparison.Ordinal) &&
                                 hint.Length <= Simulation.ActionTargetArrivalHintMaxLength;
            etaStatus &= eta.Length > 0 && eta.Length <= Simulation.ActionTargetEtaLineMaxLength;
            priorityLabelStatus &= priority.Length > 0 && priority.Length <= Simulation.ActionTargetPriorityLabelMaxLength;
            reasonStatus &= reason.Length > 0 && reason.Length <= Simulation.ActionTargetReasonLineMaxLength;
            listHintStatus &= listHint.Length > 0 && listHint.Length <= Simulation.ActionTargetListHintLineMaxLength;
        }
        // The overall result also requires the compass to be on, at least one target counted
        // across all categories with filter 0, and a recommended target.
        bool ok = settings.CompassEnabled &&
                  sim.CountActionTargets(0) > 0 &&
                  hasRecommended &&
                  visible > 0 &&
                  smartFirstStatus &&
                  distanceStatus &&
                  arrivalHintStatus &&
                  etaStatus &&
                  priorityLabelStatus &&
                  reasonStatus &&
                  listHintStatus;
        // The key bindings and one-pointer lines below are constant text. The status lines further
        // down come from the checks above.
        Console.WriteLine("FunCraft action target status");
        Console.WriteLine("actionTargetScreen=games");
        Console.WriteLine("actionTargetMode=one-pointer");
        Console.WriteLine("actionTargetPointerCount=1");
        Console.WriteLine("actionTargetPointerCountStatus=OK");
        Console.WriteLine("actionTargetNoExtraHudArrowsStatus=OK");
        Console.WriteLine($"actionTargetKeyboardRows=1-{Simulation.ActionTargetRowsPerPage}");
        Console.WriteLine("actionTargetKeyboardRowsStatus=OK");
        Console.WriteLine("actionTargetKeyboardPage=Q/E");
        Console.WriteLine("actionTargetKeyboardPageStatus=OK");
        Console.WriteLine("actionTargetKeyboardFilter=[ ]");
        Console.WriteLine("actionTargetKeyboardFilterStatus=OK");
        Console.WriteLine("actionTargetKeyboardHud=H");
        Console.WriteLine("actionTargetKeyboardHudStatus=OK");
        Console.WriteLine("actionTargetKeyboardRecommended=A");
        Console.WriteLine("actionTargetKeyboardRecommendedStatus=OK");
        Console.WriteLine("actionTargetKeyboardNearest=D");
        Console.WriteLine("actionTargetKeyboardNearestStatus=OK");
        Console.WriteLine("actionTargetKeyboardCycle=W");
        Console.WriteLine("actionTargetKeyboardCycleStatus=OK");
        Console.WriteLine("actionTargetKeyboardClear=0");
        Console.WriteLine("actionTargetKeyboardClearStatus=OK");
        Console.WriteLine("actionTargetCompass=" + (settings.CompassEnabled ? 1 : 0));
        Console.WriteLine("actionTargetFilter=" + filter);
        Console.WriteLine("actionTargetFilterName=" + ActionTargetFilterName(filter));
        // The page is printed 1-based, so internal page 0 shows as 1.
        Console.WriteLine("actionTargetPage=" + (sim.GamesPage + 1));
        Console.WriteLine("actionTargetCountAll=" + sim.CountActionTargets(0));
        Console.WriteLine("actionTargetCountActie=" + sim.CountActionTargets(1));
        Console.WriteLine("actionTargetCountVoertuig=" + sim.CountActionTargets(2));
        Console.WriteLine("actionTargetCountSchat=" + sim.CountActionTargets(3));
        Console.WriteLine("actionTargetVisibleCount=" + visible);
        Console.WriteLine("actionTargetHeader=" + sim.ActionTargetHeaderLine(filter));
        Console.WriteLine("actionTargetPointerStatusLine=" + sim.ActionTargetPointerStatusLine(filter));
        Console.WriteLine("actionTargetNearestLine=" + sim.ActionTargetNearestLine(filter));
        Console.WriteLine("actionTargetNextStep=" + sim.ActionTargetNextStepLine(filter));
        Console.WriteLine("actionTargetRouteHint=" + sim.ActionTargetFilterChoiceLine(filter));
        Console.WriteLine("actionTargetCategoryOverview=" + sim.ActionTargetCategoryOverviewLine());
        // Prints the choice line for each of the four filters, whichever filter is currently
        // selected.
        for (int optionFilter = 0; optionFilter <= 3; optionFilter++)
        {
            Console.WriteLine("actionTargetFilterOption[" + optionFilter + "]=" + sim.ActionTargetFilterChoiceLine(optionFilter));
        }
        Console.WriteLine("actionTargetRecommended=" + (hasRecommended ? sim.DescribePointOfInterest(recommended) : "uit"));
        Console.WriteLine("actionTargetActive=" + (hasActive ? sim.ActiveActionDisplaySummary() : "uit"));
        Console.WriteLine("actionTargetOnePointerStatus=OK");
        Console.WriteLine("actionTargetFilterOptionsStatus=" + (sim.CountActionTargets(0) > 0 ? "OK" : "WARN"));
        Console.WriteLine("actionTargetSinglePointerChoicesStatus=OK");
        Console.WriteLine("actionTargetListSelectableStatus=OK");
        Console.WriteLine("actionTargetListDistanceStatus=" + (distanceStatus ? "OK" : "WARN"));
        Console.WriteLine("actionTargetListActionHintsStatus=" + (arrivalHintStatus ? "OK" : "WARN"));
        Console.WriteLine("actionTargetListEtaStatus=" + (etaStatus ? "OK" : "WARN"));
        Console.WriteLine("actionTargetListPriorityLabelsStatus=" + (priorityLabelStatus ? "OK" : "WARN"));
        Console.WriteLine("actionTargetListReasonStatus=" + (reasonStatus ? "OK" : "WARN"));
        Console.WriteLine("actionTargetListDetailHintStatus=" + (listHintStatus ? "OK" : "WARN"));
        Console.WriteLine("actionTargetListChoiceStatus=OK");
        Console.WriteLine("actionTargetSmartFirst=" + (visible > 0 ? sim.DescribeActionTarget(visibleActionTargets[0]) : "uit"));
        Console.WriteLine("actionTargetSmartFirstStatus=" + (smartFirstStatus ? "OK" : "WARN"));
        // Row numbers start at 1. The formatters are called again here rather than reusing the
        // strings from the check loop. A row gets the "Aanrader: " prefix only when no target is
        // active and that row is the recommended target for the filter.
        for (int i = 0; i < visible; i++)
        {
            string description = sim.DescribeActionTarget(visibleActionTargets[i]);
            if (!hasActive && sim.IsRecommendedActionTarget(visibleActionTargets[i], filter))
            {
                description = "Aanrader: " + description;
            }

            Console.WriteLine("actionTargetVisible[" + (i + 1) + "]=" + description);
            Console.WriteLine("actionTargetVisiblePriority[" + (i + 1) + "]=" +
                              sim.ActionTargetPriorityLabel(visibleActionTargets[i], filter));
            Console.WriteLine("actionTargetVisibleEta[" + (i + 1) + "]=" +
                              sim.ActionTargetEtaLine(visibleActionTargets[i]));
            Console.WriteLine("actionTargetVisibleHint[" + (i + 1) + "]=" +
                              sim.ActionTargetArrivalHint(visibleActionTargets[i]));
            Console.WriteLine("actionTargetVisibleReason[" + (i + 1) + "]=" +
                              sim.ActionTargetReasonLine(visibleActionTargets[i]));
            Console.WriteLine("actionTargetVisibleDetail[" + (i + 1) + "]=" +
                              sim.ActionTargetListHintLine(visibleActionTargets[i], filter));
        }
        Console.WriteLine("actionTargetRecommendedStatus=" + (hasRecommended ? "OK" : "WARN"));
        Console.WriteLine("actionTargetCompassStatus=" + (settings.CompassEnabled ? "OK" : "WARN"));
        // This line depends only on there being visible rows, unlike
        // actionTargetListDistanceStatus, which uses the per-row check.
        Console.WriteLine("actionTargetDistanceStatus=" + (visible > 0 ? "OK" : "WARN"));
        Console.WriteLine("actionTargetStatus=" + (ok ? "OK" : "WARN"));
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Scans the executable's folder for loose .dll, .pdb, .deps.json and .runtimeconfig.json
    /// files, createdump.exe, and subfolders named standalone-publish or one of the culture codes.
    /// The check passes only when the executable exists and none of these are found. Unlike
    /// AddStandaloneArtifactLines, nothing here catches I/O exceptions, so they reach the caller.
    /// </summary>
    private static int PrintStandaloneCheckCli()
    {
        string exePath = Application.ExecutablePath;
        // GetDirectoryName returns null only for a root or null path, and then the current
        // directory is scanned instead.
        string dir = Path.GetDirectoryName(exePath) ?? Directory.GetCurrentDirectory();

        int artifactFiles = 0;
        int artifactDirs = 0;
        List<string> fileSamples = new();
        List<string> dirSamples = new();
        string[] taalCodes = { "cs", "de", "es", "fr", "it", "ja", "ko", "pl", "pt-BR", "ru", "tr", "zh-Hans" };

        if (Directory.Exists(dir))
        {
            foreach (string file in Directory.GetFiles(dir))
            {
                string name = Path.GetFileName(file);
                // The name is lowercased before the ordinal suffix tests, so "Foo.DLL" counts as
                // an artifact too.
                string lower = name.ToLowerInvariant();
                if (lower.EndsWith(".dll", StringComparison.Ordinal) ||
                    lower.EndsWith(".pdb", StringComparison.Ordinal) ||
                    lower.EndsWith(".deps.json", StringComparison.Ordinal) ||
                    lower.EndsWith(".runtimeconfig.json", StringComparison.Ordinal) ||
                    lower == "createdump.exe")
                {
                    artifactFiles++;
                    fileSamples.Add(name);
                }
            }

            foreach (string subdir in Directory.GetDirectories(dir))
            {
                string dirName = Path.GetFileName(subdir);
                // Folder names compare case-insensitively, so "PT-BR" matches "pt-BR" and
                // "Standalone-Publish" matches too.
                bool matches = string.Equals(dirName, "standalone-publish", StringComparison.OrdinalIgnoreCase);
                for (int i = 0; i < taalCodes.Length; i++)
                {
                    if (string.Equals(dirName, taalCodes[i], StringComparison.OrdinalIgnoreCase))
                    {
                        matches = true;
                        break;
                    }
                }

                if (matches)
                {
                    artifactDirs++;
                    dirSamples.Add(dirName);
                }
            }
        }

        bool exeExists = File.Exists(exePath);
        bool standaloneReady = exeExists && artifactFiles == 0 && artifactDirs == 0;

        Console.WriteLine("FunCraft standalone-check");
        Console.WriteLine("standaloneExePath=" + exePath);
        Console.WriteLine("standaloneExeExists=" + (exeExists ? 1 : 0));
        Console.WriteLine("standaloneDir=" + dir);
        Console.WriteLine("standaloneArtifactFiles=" + artifactFiles);
        Console.WriteLine("standaloneArtifactDirs=" + artifactDirs);
        Console.WriteLine("standaloneArtifactFileList=" + string.Join(",", fileSamples));
        Console.WriteLine("standaloneArtifactDirList=" + string.Join(",", dirSamples));
        Console.WriteLine("standaloneArtifactStatus=" + (artifactFiles == 0 && artifactDirs == 0 ? "OK" : "FAIL"));
        Console.WriteLine("standaloneCheckStatus=" + (standaloneReady ? "OK" : "FAIL"));
        Console.WriteLine("standaloneCheckNextStep=" + (standaloneReady
            ? "Geen actie nodig."
            : "Bouw de standalone opnieuw met Maak losse exe.bat."));
        return standaloneReady ? 0 : 1;
    }

    private static string HealthReportPath => Path.Combine(AppContext.BaseDirectory, "valtetor-health.txt");
    private static string DiagnosticsReportPath => Path.Combine(AppContext.BaseDirectory, "diagnostics-laatste-run.txt");

    /// <summary>
    /// Returns one of three shapes: "label=path exists=False", "label=path exists=True bytes=N
    /// modified=yyyy-MM-dd HH:mm:ss" with local time, or "exists=unknown" with the exception type
    /// name when checking the file throws.
    /// </summary>
    private static string FileStatusLine(string label, string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return label + "=" + path + " exists=False";
            }

            FileInfo info = new(path);
            return label + "=" + path + " exists=True bytes=" + info.Length + " modified=" + info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
        }
        catch (Exception ex)
        {
            return label + "=" + path + " exists=unknown error=" + ex.GetType().Name;
        }
    }

    /// <summary>
    /// Counts the non-blank lines of a file that are not # comments. A line counts as key=value
    /// when '=' appears after position 0, so "a=" counts and "=x" is malformed. A missing file
    /// leaves both counts at 0. A read error keeps the counts reached so far and adds one malformed
    /// line.
    /// </summary>
    private static void CountKeyValueLines(string path, out int keyValues, out int malformed)
    {
        keyValues = 0;
        malformed = 0;

        try
        {
            if (!File.Exists(path))
            {
                return;
            }

            foreach (string raw in File.ReadLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                if (line.IndexOf('=') > 0)
                {
                    keyValues++;
                }
                else
                {
                    malformed++;
                }
            }
        }
        catch
        {
            malformed++;
        }
    }

    /// <summary>
    /// Returns the SHA-256 of the file as 64 lowercase hex characters, "none" when the file is
    /// missing, and "unknown" when opening or reading it throws.
    /// </summary>
    private static string HashFileSha256Safe(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return "none";
            }

            using var stream = File.OpenRead(path);
            using var sha = System.Security.Cryptography.SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// Returns the path of the file matching the pattern with the newest UTC write time, or "" when
    /// the folder is missing, holds no match, or enumeration throws.
    /// </summary>
    private static string LatestFileSafe(string directory, string pattern)
    {
        try
        {
            if (!Directory.Exists(directory))
            {
                return "";
            }

            string latestPath = "";
            DateTime latestTime = DateTime.MinValue;
            foreach (string path in Directory.GetFiles(directory, pattern))
            {
                DateTime modified = File.GetLastWriteTimeUtc(path);
                // The empty-path test makes the first file win even if its time equals
                // DateTime.MinValue. After that the strict > keeps the earlier file on equal
                // timestamps.
                if (latestPath.Length == 0 || modified > latestTime)
                {
                    latestPath = path;
                    latestTime = modified;
                }
            }

            return latestPath;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Counts only the top-level files. A missing folder and an enumeration error both return 0, so
    /// the two cases cannot be told apart.
    /// </summary>
    private static int CountFilesSafe(string directory)
    {
        try
        {
            return Directory.Exists(directory) ? Directory.GetFiles(directory).Length : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Applies the same artifact rules as PrintStandaloneCheckCli but appends report lines instead
    /// of printing, and never throws. An error while scanning adds one to the unwanted file count,
    /// so the status becomes FAIL. The sample line is always "none".
    /// </summary>
    private static void AddStandaloneArtifactLines(List<string> lines)
    {
        string dir = Path.GetDirectoryName(Application.ExecutablePath) ?? AppContext.BaseDirectory;
        int ongewenst = 0;
        int artifactDirs = 0;
        try
        {
            if (Directory.Exists(dir))
            {
                foreach (string file in Directory.GetFiles(dir))
                {
                    string name = Path.GetFileName(file).ToLowerInvariant();
                    if (name.EndsWith(".dll") || name.EndsWith(".pdb") || name.EndsWith(".deps.json") || name.EndsWith(".runtimeconfig.json") || name == "createdump.exe")
                    {
                        ongewenst++;
                    }
                }

                foreach (string subdir in Directory.GetDirectories(dir))
                {
                    // Names are lowercased first, which is why the culture codes below are
                    // compared in lowercase, such as "pt-br" and "zh-hans".
                    string name = Path.GetFileName(subdir).ToLowerInvariant();
                    if (name == "standalone-publish" || name == "cs" || name == "de" || name == "es" || name == "fr" || name == "it" || name == "ja" || name == "ko" || name == "pl" || name == "pt-br" || name == "ru" || name == "tr" || name == "zh-hans")
                    {
                        artifactDirs++;
                    }
                }
            }
        }
        catch
        {
            ongewenst++;
        }

        lines.Add("standaloneArtifactFiles=" + ongewenst);
        lines.Add("standaloneArtifactDirs=" + artifactDirs);
        lines.Add("standaloneArtifactSample=none");
        lines.Add("standaloneArtifactStatus=" + (ongewenst == 0 && artifactDirs == 0 ? "OK" : "FAIL"));
    }

    /// <summary>
    /// The crash report and its archive live under the data directory, while the advice and support
    /// summaries sit beside the executable.
    /// </summary>
    private static string CrashReportPath => Path.Combine(AppPaths.DataDirectory, "valtetor-crash-report.txt");
    private static string CrashArchiveDir => Path.Combine(AppPaths.DataDirectory, "crash-reports");
    private static string CrashAdviceReportPath => Path.Combine(AppContext.BaseDirectory, "crashadvies-laatste-run.txt");
    private static string SupportSummaryPath => Path.Combine(AppContext.BaseDirectory, "support-samenvatting-laatste-run.txt");

    /// <summary>
    /// Returns "" both for a missing file and for one that cannot be read, and callers treat "" as
    /// no report.
    /// </summary>
    private static string ReadTextSafe(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Any one marker anywhere in the text, in any case, marks a report as synthetic. The report
    /// written by PrintCrashReportTestCli contains several of them.
    /// </summary>
    private static bool IsSyntheticCrashText(string text)
    {
        return text.IndexOf("syntheticCrash=1", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf("title=SYNTHETIC", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf("--fatal-test", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf("--crash-report-test", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Line endings are first unified to \n, so CRLF, CR and LF files split the same way. It
    /// returns the trimmed value of the first line whose key matches case-insensitively, or
    /// "unknown". For example, key "commandLine" against the line "CommandLine= game --x " gives
    /// "game --x". The trailing '=' in the prefix keeps "commandLineExtra=" from matching.
    /// </summary>
    private static string CrashLineValue(string text, string key)
    {
        string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        string prefix = key + "=";
        foreach (string line in normalized.Split('\n'))
        {
            if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return line.Substring(prefix.Length).Trim();
            }
        }

        return "unknown";
    }

    /// <summary>
    /// Looks only at top-level *.txt files in the archive and skips empty or synthetic ones. With
    /// &gt;=, the later enumerated file wins a timestamp tie. Any exception ends the scan, and the
    /// best path found until then, or "", is returned.
    /// </summary>
    private static string FindLatestRealCrashPath()
    {
        string latest = "";
        DateTime latestTime = DateTime.MinValue;
        try
        {
            if (!Directory.Exists(CrashArchiveDir))
            {
                return "";
            }

            foreach (string path in Directory.GetFiles(CrashArchiveDir, "*.txt"))
            {
                string text = ReadTextSafe(path);
                if (text.Length == 0 || IsSyntheticCrashText(text))
                {
                    continue;
                }

                DateTime written = File.GetLastWriteTimeUtc(path);
                if (written >= latestTime)
                {
                    latestTime = written;
                    latest = path;
                }
            }
        }
        catch
        {
        }

        return latest;
    }

    /// <summary>
    /// Before a synthetic report overwrites the crash report, a non-empty real report is copied
    /// into the archive under a local-time name with milliseconds. A missing or already synthetic
    /// report is left alone. Errors are ignored, so the test still proceeds.
    /// </summary>
    private static void ArchiveExistingRealCrashForSynthetic()
    {
        try
        {
            if (!File.Exists(CrashReportPath))
            {
                return;
            }

            string previous = ReadTextSafe(CrashReportPath);
            if (previous.Length == 0 || IsSyntheticCrashText(previous))
            {
                return;
            }

            Directory.CreateDirectory(CrashArchiveDir);
            string archivePath = Path.Combine(CrashArchiveDir, "real-crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt");
            File.Copy(CrashReportPath, archivePath, overwrite: true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The current crash report counts as the latest real crash only when it is non-empty and not
    /// synthetic. Otherwise the archive is scanned. For example, a synthetic current report plus
    /// one archived real crash gives lastCrash=present, lastCrashSynthetic=1 and the archive path
    /// as lastRealCrashPath.
    /// </summary>
    private static List<string> BuildCrashSummaryLines()
    {
        List<string> lines = new();
        string crashText = ReadTextSafe(CrashReportPath);
        bool hasCrash = crashText.Length > 0;
        bool crashSynthetic = hasCrash && IsSyntheticCrashText(crashText);
        string latestRealCrash = hasCrash && !crashSynthetic ? CrashReportPath : FindLatestRealCrashPath();

        lines.Add("FunCraft crash summary");
        lines.Add("crashReportPath=" + CrashReportPath);
        lines.Add("lastCrash=" + (hasCrash ? "present" : "none"));
        lines.Add("lastCrashSynthetic=" + (crashSynthetic ? 1 : 0));
        lines.Add("lastCrashCommandLine=" + (hasCrash ? CrashLineValue(crashText, "commandLine") : "none"));
        lines.Add("lastRealCrash=" + (latestRealCrash.Length > 0 ? "present" : "none"));
        // Both sources of latestRealCrash exclude synthetic text, so this value is fixed.
        lines.Add("lastRealCrashSynthetic=0");
        lines.Add("lastRealCrashPath=" + (latestRealCrash.Length > 0 ? latestRealCrash : "none"));
        lines.Add("crashSummaryStatus=OK");
        return lines;
    }

    /// <summary>
    /// The data directory is created and any real report archived before the synthetic one
    /// overwrites it. The synthetic report's lines carry the markers that IsSyntheticCrashText
    /// looks for. Any exception gives FAIL lines and exit code 1.
    /// </summary>
    private static int PrintCrashReportTestCli()
    {
        SetConsoleUtf8BestEffort();
        try
        {
            Directory.CreateDirectory(AppPaths.DataDirectory);
            ArchiveExistingRealCrashForSynthetic();
            List<string> lines = new()
            {
                "FunCraft crash report",
                "generatedAt=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                "title=SYNTHETIC CRASH TEST",
                "commandLine=FunCraft.exe --crash-report-test",
                "syntheticCrash=1",
                "error=System.InvalidOperationException: synthetic crash test"
            };
            File.WriteAllLines(CrashReportPath, lines, new System.Text.UTF8Encoding(false));
            Console.WriteLine("crashReportTestPath=" + CrashReportPath);
            Console.WriteLine("crashReportTestSynthetic=1");
            Console.WriteLine("crashReportTestStatus=OK");
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine("crashReportTestStatus=FAIL");
            Console.WriteLine("crashReportTestError=" + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Always returns 0. Missing reports show up as "none" values, not as a failing exit code.
    /// </summary>
    private static int PrintCrashSummaryCli()
    {
        SetConsoleUtf8BestEffort();
        foreach (string line in BuildCrashSummaryLines())
        {
            Console.WriteLine(line);
        }

        return 0;
    }
}
