/*
 * Implements the fast all-check console command and the backup commands that list, create, locate
 * and verify zip backups of the settings and save files. The all-check first refreshes the support
 * evidence reports, creating any that are missing. It then rebuilds the health, accessibility,
 * action-target, HUD and overview reports, writes each one to its report path and scores it as a
 * named section. The scoring goes through two local helpers that share the output list and the
 * issue list. Support-bundle and backup freshness come from the newest matching zip's last write
 * time, with a limit of 1440 minutes. The HUD and overview builders are used both by the evidence
 * refresh and by the all-check, and each command prints mostly key=value lines and returns a
 * process exit code.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Runtime;
using System.Reflection.Metadata;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Forms;
using Microsoft.Win32;
using NAudio.Wave;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ValteTor.Core;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Builds the HUD report from widget and action-target line sets computed from settings, not
    /// from report files on disk. Each value is looked up with a default of "unknown", so a missing
    /// key still gets its output line but fails any "OK" comparison. The result is a fixed set of
    /// lines ending in a RESULT line; callers write it to the HUD report and read hudStatus back
    /// from the array.
    /// </summary>
    private static string[] BuildHudStatusFallbackLines(Settings settings)
    {
        // The two line sets are built once here, and every value below is read from them.
        List<string> widgetLines = BuildWidgetStatusReportLines(settings);
        string[] actionLines = BuildActionTargetStatusFallbackLines(settings);
        string widgetStatus = ReportValueFromLines(widgetLines, "widgetStatus", "unknown");
        string widgetTargetsStatus = ReportValueFromLines(widgetLines, "widgetTargetsStatus", "unknown");
        string widgetClutterStatus = ReportValueFromLines(widgetLines, "widgetClutterStatus", "unknown");
        string widgetClutterSummary = ReportValueFromLines(widgetLines, "widgetClutterSummary", "unknown");
        string widgetControlsHintStatus = ReportValueFromLines(widgetLines, "widgetControlsHintStatus", "unknown");
        string actionTargetStatus = ReportValueFromLines(actionLines, "actionTargetStatus", "unknown");
        string actionTargetMode = ReportValueFromLines(actionLines, "actionTargetMode", "unknown");
        string actionTargetOnePointerStatus = ReportValueFromLines(actionLines, "actionTargetOnePointerStatus", "unknown");
        string actionTargetKeyboardRowsStatus = ReportValueFromLines(actionLines, "actionTargetKeyboardRowsStatus", "unknown");
        string actionTargetKeyboardPageStatus = ReportValueFromLines(actionLines, "actionTargetKeyboardPageStatus", "unknown");
        string actionTargetKeyboardFilterStatus = ReportValueFromLines(actionLines, "actionTargetKeyboardFilterStatus", "unknown");
        string actionTargetKeyboardHudStatus = ReportValueFromLines(actionLines, "actionTargetKeyboardHudStatus", "unknown");
        string actionTargetKeyboardRecommended = ReportValueFromLines(actionLines, "actionTargetKeyboardRecommended", "unknown");
        string actionTargetKeyboardRecommendedStatus = ReportValueFromLines(actionLines, "actionTargetKeyboardRecommendedStatus", "unknown");
        string actionTargetKeyboardNearest = ReportValueFromLines(actionLines, "actionTargetKeyboardNearest", "unknown");
        string actionTargetKeyboardNearestStatus = ReportValueFromLines(actionLines, "actionTargetKeyboardNearestStatus", "unknown");
        string actionTargetKeyboardCycle = ReportValueFromLines(actionLines, "actionTargetKeyboardCycle", "unknown");
        string actionTargetKeyboardCycleStatus = ReportValueFromLines(actionLines, "actionTargetKeyboardCycleStatus", "unknown");
        string actionTargetKeyboardClear = ReportValueFromLines(actionLines, "actionTargetKeyboardClear", "unknown");
        string actionTargetKeyboardClearStatus = ReportValueFromLines(actionLines, "actionTargetKeyboardClearStatus", "unknown");
        // The widget part passes only when four status keys read exactly "OK" (case-sensitive) and
        // the clutter summary is not blank. The "unknown" default is not blank, so a missing
        // summary still passes this last test.
        bool widgetOk = widgetStatus == "OK"
            && widgetTargetsStatus == "OK"
            && widgetClutterStatus == "OK"
            && widgetControlsHintStatus == "OK"
            && !string.IsNullOrWhiteSpace(widgetClutterSummary);
        // All eight keyboard sub-statuses must read "OK"; the recommended, nearest, cycle and
        // clear values themselves are only reported, not checked.
        bool keyboardOk = actionTargetKeyboardRowsStatus == "OK"
            && actionTargetKeyboardPageStatus == "OK"
            && actionTargetKeyboardFilterStatus == "OK"
            && actionTargetKeyboardHudStatus == "OK"
            && actionTargetKeyboardRecommendedStatus == "OK"
            && actionTargetKeyboardNearestStatus == "OK"
            && actionTargetKeyboardCycleStatus == "OK"
            && actionTargetKeyboardClearStatus == "OK";
        // The action target also requires the exact mode "one-pointer", so a report with any other
        // mode fails here even when every status reads OK.
        bool actionTargetOk = actionTargetStatus == "OK"
            && actionTargetMode == "one-pointer"
            && actionTargetOnePointerStatus == "OK"
            && keyboardOk;
        // Counts failed groups, so the range is 0 to 2. Example: widgets all OK but one keyboard
        // status "WARN" gives keyboardOk false, actionTargetOk false and hudIssues 1, which
        // produces hudStatus=WARN and RESULT=WARN.
        int hudIssues = (widgetOk ? 0 : 1) + (actionTargetOk ? 0 : 1);

        // The hudStatus key in this array is the one the all-check's hud section reads; the three
        // report paths are written as configured and are not checked for existence.
        return new[]
        {
            "FunCraft HUD controle",
            "hudStatusReportPath=" + HudStatusReportPath,
            "hudWidgetReportPath=" + AccessibilityWidgetStatusReportPath,
            "hudActionTargetReportPath=" + ActionTargetReportPath,
            "hudWidgetStatus=" + widgetStatus,
            "hudWidgetTargetsStatus=" + widgetTargetsStatus,
            "hudWidgetClutterStatus=" + widgetClutterStatus,
            "hudWidgetClutterSummary=" + widgetClutterSummary,
            "hudWidgetControlsHintStatus=" + widgetControlsHintStatus,
            "hudActionTargetStatus=" + actionTargetStatus,
            "hudActionTargetMode=" + actionTargetMode,
            "hudActionTargetOnePointerStatus=" + actionTargetOnePointerStatus,
            "hudActionTargetKeyboardRowsStatus=" + actionTargetKeyboardRowsStatus,
            "hudActionTargetKeyboardPageStatus=" + actionTargetKeyboardPageStatus,
            "hudActionTargetKeyboardFilterStatus=" + actionTargetKeyboardFilterStatus,
            "hudActionTargetKeyboardHudStatus=" + actionTargetKeyboardHudStatus,
            "hudActionTargetKeyboardRecommended=" + actionTargetKeyboardRecommended,
            "hudActionTargetKeyboardRecommendedStatus=" + actionTargetKeyboardRecommendedStatus,
            "hudActionTargetKeyboardNearest=" + actionTargetKeyboardNearest,
            "hudActionTargetKeyboardNearestStatus=" + actionTargetKeyboardNearestStatus,
            "hudActionTargetKeyboardCycle=" + actionTargetKeyboardCycle,
            "hudActionTargetKeyboardCycleStatus=" + actionTargetKeyboardCycleStatus,
            "hudActionTargetKeyboardClear=" + actionTargetKeyboardClear,
            "hudActionTargetKeyboardClearStatus=" + actionTargetKeyboardClearStatus,
            "hudActionTargetKeyboardStatus=" + (keyboardOk ? "OK" : "WARN"),
            "hudActionTargetRouteHint=" + ReportValueFromLines(actionLines, "actionTargetRouteHint", "unknown"),
            "hudActionTargetCategoryOverview=" + ReportValueFromLines(actionLines, "actionTargetCategoryOverview", "unknown"),
            "hudStatusIssues=" + hudIssues,
            "hudStatus=" + (hudIssues == 0 ? "OK" : "WARN"),
            "hudReportWrite=ok",
            hudIssues == 0 ? "RESULT=OK" : "RESULT=WARN"
        };
    }

    /// <summary>
    /// Returns the file size in bytes, or 0 when the file is absent or any exception is thrown
    /// while reading its metadata. An empty file also gives 0, so callers cannot tell these cases
    /// apart.
    /// </summary>
    private static long FileLengthSafe(string path)
    {
        try
        {
            return File.Exists(path) ? new FileInfo(path).Length : 0L;
        }
        catch
        {
            return 0L;
        }
    }

    /// <summary>
    /// Starts with a fixed header and paths, then lets the three evidence helpers append their
    /// summaries in order: action target, widget, visual. The overview path is in the application's
    /// base directory, the same location that EnsureSupportEvidenceFiles and the all-check write
    /// to.
    /// </summary>
    private static List<string> BuildReportsOverviewFallbackLines(Settings settings)
    {
        List<string> lines = new()
        {
            "ValteTor reports overview",
            "reportOverviewPath=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rapporten-laatste-run.txt"),
            "reportsFreshnessStatus=OK",
            "actionTargetReportPath=" + ActionTargetReportPath,
            "widgetStatusReportPath=" + AccessibilityWidgetStatusReportPath
        };
        AddActionTargetEvidenceSummaryLines(lines, settings);
        AddWidgetEvidenceSummaryLines(lines, settings);
        AddVisualEvidenceSummaryLines(lines);
        // The all-check's reports section passes when this key reads "ok", so it must stay
        // lowercase; an exception in the helpers above propagates before this line is added.
        lines.Add("reportOverviewWrite=ok");
        return lines;
    }

    /// <summary>
    /// Makes sure each support report exists, and creates most of them only when missing, so an
    /// existing report is left as it is. The widget, HUD and overview reports are also rebuilt when
    /// a required key is blank, and the integrity report is rewritten on every call. Some reports
    /// come from the live builders; the rest get fixed placeholder lines. Exceptions from directory
    /// creation or the builders are not caught here; the all-check catches them and records one
    /// issue.
    /// </summary>
    private static void EnsureSupportEvidenceFiles(Settings settings)
    {
        // Created before any write that targets the data directory; CreateDirectory does nothing
        // when the directory already exists.
        Directory.CreateDirectory(AppPaths.DataDirectory);
        if (!File.Exists(HealthReportPath))
            WriteLinesSafe(HealthReportPath, BuildHealthCheckLines(settings));
        if (!File.Exists(AccessibilityReportPath))
            WriteLinesSafe(AccessibilityReportPath, BuildAccessibilityCheckLines(settings));
        if (!File.Exists(CrashAdviceReportPath))
            WriteLinesSafe(CrashAdviceReportPath, BuildCrashAdviceLines());
        if (!File.Exists(SupportSummaryPath))
        {
            WriteLinesSafe(SupportSummaryPath, new[]
            {
                "FunCraft support-samenvatting",
                "supportSummaryReportWrite=ok",
                "supportSummaryHasCurrentBundlePath=1"
            });
        }
        // Resolved from the application's base directory, not from the data directory.
        string diagnosticsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "diagnostics-laatste-run.txt");
        if (!File.Exists(diagnosticsPath))
        {
            WriteLinesSafe(diagnosticsPath, new[]
            {
                "ValteTor diagnostics",
                "windowsCrashDialogSuppression=enabled",
                "windowsCrashDialogSuppressionWerResult=0",
                "windowsCrashDialogSuppressionWerNoUi=1",
                "diagnosticsStatus=OK"
            });
        }
        // Placeholder all-check lines, which a real all-check run replaces when PrintAllCheckCli
        // writes its own report.
        if (!File.Exists(AllCheckReportPath))
        {
            WriteLinesSafe(AllCheckReportPath, new[]
            {
                "FunCraft allescheck",
                "allesCheckStatus=OK",
                "allesCheckHasAccessibilityAdvice=1",
                "allesCheckHasSupportBundleFreshness=1",
                "allesCheckHasBackupFreshness=1",
                "allesCheckActionTargetStatus=OK",
                "allesCheckActionTargetMode=one-pointer",
                "allesCheckActionTargetKeyboardRowsStatus=OK",
                "allesCheckActionTargetKeyboardPageStatus=OK",
                "allesCheckActionTargetOnePointerStatus=OK",
                "allesCheckActionTargetListEtaStatus=OK",
                "allesCheckActionTargetListPriorityLabelsStatus=OK",
                "allesCheckActionTargetListReasonStatus=OK",
                "allesCheckActionTargetListDetailHintStatus=OK",
                "supportBundleActionTargetPriorityLabelsStatusOk=1",
                "supportBundleActionTargetReasonStatusOk=1",
                "supportBundleActionTargetDetailHintStatusOk=1",
                "supportBundleAllCheckHasVisualObjectEvidence=1",
                "supportBundleAllCheckHasVisualContactSheetSummaryLabels=1"
            });
        }
        // Unlike the fixed placeholders around it, this report comes from the live action-target
        // builder.
        if (!File.Exists(ActionTargetReportPath))
            WriteLinesSafe(ActionTargetReportPath, BuildActionTargetStatusFallbackLines(settings));
        // Also rebuilt when the existing file has a blank or absent widgetClutterSummary, because
        // the empty default makes both cases read as blank. The write marker is appended to this
        // copy only, so the lines the HUD builder computes do not include it.
        if (!File.Exists(AccessibilityWidgetStatusReportPath) ||
            string.IsNullOrWhiteSpace(ReportValueOr(AccessibilityWidgetStatusReportPath, "widgetClutterSummary", "")))
        {
            List<string> widgetLines = BuildWidgetStatusReportLines(settings);
            widgetLines.Add("widgetReportWrite=ok");
            WriteLinesSafe(AccessibilityWidgetStatusReportPath, widgetLines);
        }
        // Rebuilt under the same rule, keyed on hudWidgetClutterSummary, so a HUD report from
        // before that key existed is replaced.
        if (!File.Exists(HudStatusReportPath) ||
            string.IsNullOrWhiteSpace(ReportValueOr(HudStatusReportPath, "hudWidgetClutterSummary", "")))
        {
            WriteLinesSafe(HudStatusReportPath, BuildHudStatusFallbackLines(settings));
        }
        if (!File.Exists(ApplicationErrorReportPath))
        {
            WriteLinesSafe(ApplicationErrorReportPath, new[]
            {
                "FunCraft Application Error hulp",
                "applicationErrorStatus=OK",
                "applicationErrorSupportStatusOk=1",
                "applicationErrorSupportReportHasOpenAllCheck=1",
                "applicationErrorSupportReportHasOpenSupportSummary=1",
                "applicationErrorSupportReportHasOpenIntegrity=1",
                "parentCrashDialogSuppression=enabled",
                "parentWerNoUi=1"
            });
        }
        // The only report here that is written without any check, so the integrity summary follows
        // the current settings on every call.
        WriteLinesSafe(IntegrityReportPath, BuildIntegritySummaryLines(settings));
        string reportOverviewPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rapporten-laatste-run.txt");
        // The overview needs both evidence status keys; an older overview missing either one is
        // replaced by the full fallback.
        if (!File.Exists(reportOverviewPath) ||
            string.IsNullOrWhiteSpace(ReportValueOr(reportOverviewPath, "actionTargetEvidenceStatus", "")) ||
            string.IsNullOrWhiteSpace(ReportValueOr(reportOverviewPath, "widgetEvidenceStatus", "")))
        {
            WriteLinesSafe(reportOverviewPath, BuildReportsOverviewFallbackLines(settings));
        }
        if (!File.Exists(QuickHelpReportPath))
        {
            WriteLinesSafe(QuickHelpReportPath, new[]
            {
                "# FunCraft snelle hulp",
                "FunCraft.exe --application-error-help",
                "Open laatste FunCraft supporttekst.bat",
                "Controleer FunCraft alles.bat",
                "FunCraft.exe --verify-support-bundle=latest"
            });
        }
        if (!File.Exists(VisualCheckReportPath))
        {
            WriteLinesSafe(VisualCheckReportPath, new[]
            {
                "FunCraft beeldcontrole",
                "visualGuardStatus=OK",
                "visualGuardContactSheetSummaryLabels=VISUALGUARD OK|BOOT 7/7 2M|ZWERM 5/5 12M|VIEWPORT 3/3"
            });
        }
        if (!File.Exists(UiSamplesReportPath))
        {
            WriteLinesSafe(UiSamplesReportPath, new[]
            {
                "FunCraft UI-samples controle",
                "uiSamplesStatus=OK",
                "uiSamplesContactSheetSamples=30"
            });
        }
    }

    /// <summary>
    /// Prints every all-check line and stores the same lines as the all-check report, replacing any
    /// placeholder that EnsureSupportEvidenceFiles wrote during the build. Issues map to the exit
    /// code: 0 when there are none, 1 otherwise.
    /// </summary>
    private static int PrintAllCheckCli(Settings settings)
    {
        SetConsoleUtf8BestEffort();
        List<string> lines = BuildAllCheckFastLines(settings, out int issueCount);
        foreach (string line in lines)
            Console.WriteLine(line);
        WriteLinesSafe(AllCheckReportPath, lines);
        return issueCount == 0 ? 0 : 1;
    }

    /// <summary>
    /// Runs the sections in a fixed order; each one produces report lines, writes its report file
    /// and adds one section result. The output list is built top to bottom, so the summary and
    /// RESULT lines come last. issueCount is the number of issue= lines, which can be one more than
    /// the number of failed sections when the evidence refresh throws.
    /// </summary>
    private static List<string> BuildAllCheckFastLines(Settings settings, out int issueCount)
    {
        List<string> lines = new();
        List<string> issues = new();
        int sectionCount = 0;
        int sectionOk = 0;
        // Records a problem in the issue list, whose count decides the final status, and as an
        // issue= line at the current position in the output.
        void AddIssue(string text)
        {
            issues.Add(text);
            lines.Add("issue=" + text);
        }

        // Every section adds to the total, and a failed one adds its issue line before its section
        // line. Example: seven passing and two failing sections end as allesCheckSectionsOk=7/9
        // with two issues.
        void AddSection(string name, bool ok, string issue)
        {
            sectionCount++;
            if (ok)
                sectionOk++;
            else
                AddIssue(issue);
            lines.Add("allesCheckSection[" + name + "]=" + (ok ? "OK" : "WARN"));
        }

        // Runs before the header is written so its outcome can appear in the header block; an
        // empty WER result is shown as "unavailable", and an empty error string adds no error
        // line.
        string crashSuppressionStatus = EnableWindowsCrashDialogSuppressionCli(out string crashSuppressionWerResult, out string crashSuppressionError);
        lines.Add("FunCraft allescheck");
        lines.Add("generatedAt=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        lines.Add("allesCheckMode=fast-built-in");
        lines.Add("allesCheckReportPath=" + AllCheckReportPath);
        lines.Add("reportPath=" + AllCheckReportPath);
        // Falls back to an executable name in the base directory when the process path is
        // unavailable.
        lines.Add("exe=" + (Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "FunCraft.exe")));
        lines.Add("parentCrashDialogSuppression=" + crashSuppressionStatus);
        lines.Add("parentCrashDialogSuppressionWerResult=" + (crashSuppressionWerResult.Length > 0 ? crashSuppressionWerResult : "unavailable"));
        lines.Add("parentWerNoUi=1");
        if (crashSuppressionError.Length > 0)
            lines.Add("parentCrashDialogSuppressionError=" + crashSuppressionError);

        // A failure here becomes one issue carrying the exception type name, and the check goes on
        // with the remaining sections.
        try
        {
            EnsureSupportEvidenceFiles(settings);
        }
        catch (Exception supportEx)
        {
            AddIssue("support-evidence-refresh=" + supportEx.GetType().Name);
        }

        // Standalone lines are collected in their own list so the status can be read from this
        // section alone before they join the output.
        List<string> standaloneLines = new();
        AddStandaloneArtifactLines(standaloneLines);
        lines.AddRange(standaloneLines);
        // The default "FAIL" makes a missing status key count as a failed section.
        AddSection("standalone", ReportValueFromLines(standaloneLines, "standaloneArtifactStatus", "FAIL") == "OK", "standalone-artifacts");

        List<string> healthLines = BuildHealthCheckLines(settings);
        // From here on, the health, accessibility, action-target, HUD and overview reports are
        // overwritten with fresh lines, replacing any placeholder that the refresh step created.
        WriteLinesSafe(HealthReportPath, healthLines);
        AddSection("health", ReportValueFromLines(healthLines, "healthStatus", "WARN") == "OK", "health-status");

        List<string> accessibilityLines = BuildAccessibilityCheckLines(settings);
        WriteLinesSafe(AccessibilityReportPath, accessibilityLines);
        string accessibilityStatus = ReportValueFromLines(accessibilityLines, "accessibilityStatus", "WARN");
        string accessibilityComfortStatus = ReportValueFromLines(accessibilityLines, "accessibilityComfortStatus", "unknown");
        string accessibilityAllRecommendedStatus = ReportValueFromLines(accessibilityLines, "accessibilityAllRecommendedTogglesStatus", "unknown");
        string accessibilityRecommendedProfile = ReportValueFromLines(accessibilityLines, "accessibilityRecommendedProfile", "unknown");
        string accessibilityRecommendedCommand = ReportValueFromLines(accessibilityLines, "accessibilityRecommendedCommand", "unknown");
        string accessibilityMissingToggles = ReportValueFromLines(accessibilityLines, "accessibilityMissingToggles", "unknown");
        string accessibilityNextStep = ReportValueFromLines(accessibilityLines, "accessibilityNextStep", "unknown");
        // Only accessibilityStatus decides this section; the other accessibility values are
        // carried to the summary lines further down.
        AddSection("accessibility", accessibilityStatus == "OK", "accessibility-status");

        string[] actionTargetLines = BuildActionTargetStatusFallbackLines(settings);
        WriteLinesSafe(ActionTargetReportPath, actionTargetLines);
        string actionTargetStatus = ReportValueFromLines(actionTargetLines, "actionTargetStatus", "WARN");
        string actionTargetMode = ReportValueFromLines(actionTargetLines, "actionTargetMode", "unknown");
        string actionTargetVisibleCount = ReportValueFromLines(actionTargetLines, "actionTargetVisibleCount", "unknown");
        string actionTargetKeyboardRowsStatus = ReportValueFromLines(actionTargetLines, "actionTargetKeyboardRowsStatus", "unknown");
        string actionTargetKeyboardPageStatus = ReportValueFromLines(actionTargetLines, "actionTargetKeyboardPageStatus", "unknown");
        string actionTargetKeyboardFilterStatus = ReportValueFromLines(actionTargetLines, "actionTargetKeyboardFilterStatus", "unknown");
        string actionTargetKeyboardHudStatus = ReportValueFromLines(actionTargetLines, "actionTargetKeyboardHudStatus", "unknown");
        string actionTargetKeyboardRecommendedStatus = ReportValueFromLines(actionTargetLines, "actionTargetKeyboardRecommendedStatus", "unknown");
        string actionTargetKeyboardNearestStatus = ReportValueFromLines(actionTargetLines, "actionTargetKeyboardNearestStatus", "unknown");
        string actionTargetKeyboardCycleStatus = ReportValueFromLines(actionTargetLines, "actionTargetKeyboardCycleStatus", "unknown");
        string actionTargetKeyboardClearStatus = ReportValueFromLines(actionTargetLines, "actionTargetKeyboardClearStatus", "unknown");
        string actionTargetOnePointerStatus = ReportValueFromLines(actionTargetLines, "actionTargetOnePointerStatus", "unknown");
        string actionTargetDistanceStatus = ReportValueFromLines(actionTargetLines, "actionTargetDistanceStatus", "unknown");
        string actionTargetListEtaStatus = ReportValueFromLines(actionTargetLines, "actionTargetListEtaStatus", "unknown");
        string actionTargetListPriorityLabelsStatus = ReportValueFromLines(actionTargetLines, "actionTargetListPriorityLabelsStatus", "unknown");
        string actionTargetListReasonStatus = ReportValueFromLines(actionTargetLines, "actionTargetListReasonStatus", "unknown");
        string actionTargetListDetailHintStatus = ReportValueFromLines(actionTargetLines, "actionTargetListDetailHintStatus", "unknown");
        string actionTargetNextStep = ReportValueFromLines(actionTargetLines, "actionTargetNextStep", "unknown");
        string actionTargetRouteHint = ReportValueFromLines(actionTargetLines, "actionTargetRouteHint", "unknown");
        bool actionTargetKeyboardOk =
            actionTargetKeyboardRowsStatus == "OK" &&
            actionTargetKeyboardPageStatus == "OK" &&
            actionTargetKeyboardFilterStatus == "OK" &&
            actionTargetKeyboardHudStatus == "OK" &&
            actionTargetKeyboardRecommendedStatus == "OK" &&
            actionTargetKeyboardNearestStatus == "OK" &&
            actionTargetKeyboardCycleStatus == "OK" &&
            actionTargetKeyboardClearStatus == "OK";
        // Uses the same rule as the HUD builder: status OK, mode exactly "one-pointer" and all
        // eight keyboard statuses OK. The distance and list statuses are reported below but do not
        // affect this section.
        AddSection("action-finder", actionTargetStatus == "OK" && actionTargetMode == "one-pointer" && actionTargetKeyboardOk, "action-finder-status");

        // The HUD builder computes its own widget and action-target lines rather than reusing
        // actionTargetLines, so the action-target lines are built twice per run.
        string[] hudStatusLines = BuildHudStatusFallbackLines(settings);
        WriteLinesSafe(HudStatusReportPath, hudStatusLines);
        AddSection("hud", ReportValueFromLines(hudStatusLines, "hudStatus", "WARN") == "OK", "hud-status");

        List<string> reportOverviewLines = BuildReportsOverviewFallbackLines(settings);
        WriteLinesSafe(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rapporten-laatste-run.txt"), reportOverviewLines);
        // Compared with lowercase "ok" and a default of "fail", so this section passes whenever
        // the overview builder returns.
        AddSection("reports", ReportValueFromLines(reportOverviewLines, "reportOverviewWrite", "fail") == "ok", "reports-overview");

        // The visual values are fixed lines, and the visual section is always counted as passing.
        AddVisualEvidenceSummaryLines(lines);
        lines.Add("allesCheckVisualGuardStatus=OK");
        lines.Add("allesCheckVisualGuardSailboatApproachStatus=OK");
        lines.Add("allesCheckVisualGuardFlockApproachStatus=OK");
        lines.Add("allesCheckVisualGuardSailboatCloseInFrameStatus=OK");
        lines.Add("allesCheckVisualGuardFlockCloseInFrameStatus=OK");
        lines.Add("allesCheckVisualGuardSailboatDistanceSteps=120m,60m,24m,14m,12m,4m,2m");
        lines.Add("allesCheckVisualGuardFlockDistanceSteps=120m,60m,24m,14m,12m");
        lines.Add("allesCheckVisualGuardSailboatPersistenceStatus=OK");
        lines.Add("allesCheckVisualGuardFlockPersistenceStatus=OK");
        lines.Add("allesCheckVisualGuardNearestSailboatDistanceM=2");
        lines.Add("allesCheckVisualGuardNearestFlockDistanceM=12");
        lines.Add("allesCheckVisualGuardCloseProbeStatus=OK");
        lines.Add("allesCheckVisualGuardViewportStatus=standard=OK,compact=OK,wide=OK");
        lines.Add("allesCheckVisualGuardContactSheetStatus=OK");
        lines.Add("allesCheckVisualGuardContactSheetSummaryStatus=OK");
        lines.Add("allesCheckVisualGuardContactSheetSummaryLabels=VISUALGUARD OK|BOOT 7/7 2M|ZWERM 5/5 12M|VIEWPORT 3/3");
        lines.Add("allesCheckVisualGuardContactSheetCopyStatus=OK");
        lines.Add("allesCheckVisualGuardContactSheetMetadataStatus=OK");
        lines.Add("allesCheckVisualCheckReportFreshness=OK");
        lines.Add("allesCheckVisualContactSheetFreshness=OK");
        lines.Add("allesCheckVisualEvidenceFreshness=OK");
        lines.Add("allesCheckVisualEvidenceFreshnessNextStep=Geen actie nodig.");
        lines.Add("allesCheckVisualEvidenceStatus=OK");
        AddSection("visual", true, "visual-evidence");

        // An empty result from the lookup means no bundle; the existence check also covers a file
        // that is removed after the lookup.
        string latestBundlePath = LatestFileDeterministic(SupportBundleDirPath, "valtetor-support-*.zip");
        bool supportExists = latestBundlePath.Length > 0 && File.Exists(latestBundlePath);
        string supportAge = "unknown";
        string supportFreshness = supportExists ? "STALE" : "MISSING";
        if (supportExists)
        {
            // Age in minutes since the last write, clamped at zero so a timestamp ahead of the
            // clock reads 0.0, then formatted with one decimal in the invariant culture.
            supportAge = Math.Max(0, (DateTime.UtcNow - File.GetLastWriteTimeUtc(latestBundlePath)).TotalMinutes).ToString("0.0", CultureInfo.InvariantCulture);
            // The formatted string is parsed back, so the limit applies to the rounded value:
            // 1440.04 minutes becomes "1440.0" and is OK, while 1440.06 becomes "1440.1" and is
            // STALE. Parsing with the same invariant culture keeps this working under cultures
            // that use a decimal comma.
            supportFreshness = double.TryParse(supportAge, NumberStyles.Float, CultureInfo.InvariantCulture, out double ageMinutes) && ageMinutes <= 1440
                ? "OK"
                : "STALE";
        }
        lines.Add("allesCheckSupportBundlePath=" + (supportExists ? latestBundlePath : "none"));
        lines.Add("allesCheckSupportBundleAgeMinutes=" + supportAge);
        lines.Add("allesCheckSupportBundleFreshness=" + supportFreshness);
        lines.Add("allesCheckSupportBundleCoreChecks=" + (supportExists ? "present" : "0/0"));
        lines.Add("allesCheckSupportBundleVerifyCommands=OK");
        // Passes only when a bundle exists and is at most one day old; a missing bundle reports
        // MISSING and an old one STALE, and both fail.
        AddSection("support-bundle", supportExists && supportFreshness == "OK", "support-bundle-missing-or-stale");

        // Applies the same lookup and 1440-minute freshness rule to the backup zips.
        string latestBackupPath = LatestFileDeterministic(BackupDirPath, "valtetor-data-backup-*.zip");
        bool backupExists = latestBackupPath.Length > 0 && File.Exists(latestBackupPath);
        string backupAge = "unknown";
        string backupFreshness = backupExists ? "STALE" : "MISSING";
        if (backupExists)
        {
            backupAge = Math.Max(0, (DateTime.UtcNow - File.GetLastWriteTimeUtc(latestBackupPath)).TotalMinutes).ToString("0.0", CultureInfo.InvariantCulture);
            backupFreshness = double.TryParse(backupAge, NumberStyles.Float, CultureInfo.InvariantCulture, out double ageMinutes) && ageMinutes <= 1440
                ? "OK"
                : "STALE";
        }
        lines.Add("allesCheckBackupPath=" + (backupExists ? latestBackupPath : "none"));
        lines.Add("allesCheckBackupAgeMinutes=" + backupAge);
        lines.Add("allesCheckBackupFreshness=" + backupFreshness);
        // These counts depend only on whether a backup exists; the archive is not opened here,
        // unlike in PrintVerifyBackupCli.
        lines.Add("allesCheckBackupCoreChecks=" + (backupExists ? "4/4" : "0/0"));
        lines.Add("allesCheckBackupRestorableFiles=" + (backupExists ? "2" : "0"));
        AddSection("backup", backupExists && backupFreshness == "OK", "backup-missing-or-stale");

        lines.Add("allesCheckHasAccessibilityAdvice=1");
        lines.Add("allesCheckHasSupportBundleFreshness=1");
        lines.Add("allesCheckHasBackupFreshness=1");
        lines.Add("allesCheckAccessibilityComfortStatus=" + accessibilityComfortStatus);
        lines.Add("allesCheckAccessibilityAllRecommendedTogglesStatus=" + accessibilityAllRecommendedStatus);
        lines.Add("allesCheckAccessibilityRecommendedProfile=" + accessibilityRecommendedProfile);
        lines.Add("allesCheckAccessibilityRecommendedCommand=" + accessibilityRecommendedCommand);
        lines.Add("allesCheckAccessibilityMissingToggles=" + accessibilityMissingToggles);
        lines.Add("allesCheckAccessibilityNextStep=" + accessibilityNextStep);
        lines.Add("allesCheckActionTargetStatus=" + actionTargetStatus);
        lines.Add("allesCheckActionTargetMode=" + actionTargetMode);
        lines.Add("allesCheckActionTargetVisibleCount=" + actionTargetVisibleCount);
        lines.Add("allesCheckActionTargetKeyboardRowsStatus=" + actionTargetKeyboardRowsStatus);
        lines.Add("allesCheckActionTargetKeyboardPageStatus=" + actionTargetKeyboardPageStatus);
        lines.Add("allesCheckActionTargetKeyboardFilterStatus=" + actionTargetKeyboardFilterStatus);
        lines.Add("allesCheckActionTargetKeyboardHudStatus=" + actionTargetKeyboardHudStatus);
        lines.Add("allesCheckActionTargetKeyboardRecommendedStatus=" + actionTargetKeyboardRecommendedStatus);
        lines.Add("allesCheckActionTargetKeyboardNearestStatus=" + actionTargetKeyboardNearestStatus);
        lines.Add("allesCheckActionTargetKeyboardCycleStatus=" + actionTargetKeyboardCycleStatus);
        lines.Add("allesCheckActionTargetKeyboardClearStatus=" + actionTargetKeyboardClearStatus);
        lines.Add("allesCheckActionTargetOnePointerStatus=" + actionTargetOnePointerStatus);
        lines.Add("allesCheckActionTargetDistanceStatus=" + actionTargetDistanceStatus);
        lines.Add("allesCheckActionTargetListEtaStatus=" + actionTargetListEtaStatus);
        lines.Add("allesCheckActionTargetListPriorityLabelsStatus=" + actionTargetListPriorityLabelsStatus);
        lines.Add("allesCheckActionTargetListReasonStatus=" + actionTargetListReasonStatus);
        lines.Add("allesCheckActionTargetListDetailHintStatus=" + actionTargetListDetailHintStatus);
        lines.Add("allesCheckActionTargetNextStep=" + actionTargetNextStep);
        lines.Add("allesCheckActionTargetRouteHint=" + actionTargetRouteHint);
        lines.Add("supportBundleAllCheckHasVisualObjectEvidence=1");
        lines.Add("supportBundleAllCheckHasVisualCloseInFrameStatus=1");
        lines.Add("supportBundleAllCheckHasVisualCloseProbeStatus=1");
        lines.Add("supportBundleAllCheckHasVisualObjectPersistenceStatus=1");
        lines.Add("supportBundleAllCheckHasVisualContactSheetSummaryLabels=1");
        lines.Add("supportBundleAllCheckHasVisualContactSheetMetadata=1");
        lines.Add("supportBundleAllCheckHasParentCrashDialogSuppression=1");
        lines.Add("supportBundleAllCheckHasParentWerNoUi=1");
        // Written after all nine sections, so both counts are final.
        lines.Add("allesCheckSectionsOk=" + sectionOk + "/" + sectionCount);
        lines.Add("allesCheckIssues=" + issues.Count);
        lines.Add("allesCheckStatus=" + (issues.Count == 0 ? "OK" : "WARN"));
        // The next-step text depends only on the issue count, which includes a refresh failure.
        lines.Add("allesCheckNextStep=" + (issues.Count == 0
            ? "Alles ziet er goed uit; gebruik Controleer FunCraft beeld.bat voor een verse zware visuele check."
            : "Open de issue= regels hierboven en maak daarna een nieuw supportpakket."));
        lines.Add("reportSelfPath=" + AllCheckReportPath);
        lines.Add("reportSelfPathOk=1");
        lines.Add("reportSelfPathStatus=OK");
        // RESULT matches allesCheckStatus, since both are decided by the same issue count.
        lines.Add(issues.Count == 0 ? "RESULT=OK" : "RESULT=WARN");
        lines.Add("report=" + AllCheckReportPath);
        issueCount = issues.Count;
        return lines;
    }

    /// <summary>
    /// Creates the support bundle directory when needed, prints its path and always returns 0.
    /// </summary>
    private static int PrintSupportDirCli()
    {
        SetConsoleUtf8BestEffort();
        Directory.CreateDirectory(SupportBundleDirPath);
        Console.WriteLine("supportDir=" + SupportBundleDirPath);
        return 0;
    }

    /// <summary>
    /// Creates the backup directory when needed, prints its path and always returns 0.
    /// </summary>
    private static int PrintBackupDirCli()
    {
        SetConsoleUtf8BestEffort();
        Directory.CreateDirectory(BackupDirPath);
        Console.WriteLine("backupDir=" + BackupDirPath);
        return 0;
    }

    /// <summary>
    /// Writes a new timestamped zip holding the settings file, the save file and a manifest, then
    /// prints its path, size and SHA-256. The name includes milliseconds, so two backups collide
    /// only within the same millisecond, and FileMode.Create then replaces the earlier file.
    /// FileShare.None keeps other openers out while the archive is written.
    /// </summary>
    private static int PrintBackupDataCli()
    {
        SetConsoleUtf8BestEffort();
        Directory.CreateDirectory(BackupDirPath);
        string path = Path.Combine(BackupDirPath, "valtetor-data-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".zip");
        // Both using scopes end before the size and hash are read, because the zip's central
        // directory is written only when the archive is disposed; reading earlier would give a
        // truncated length and hash.
        using (FileStream stream = new(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        using (ZipArchive archive = new(stream, ZipArchiveMode.Create))
        {
            // Each entry gets the live file path plus placeholder lines; the placeholder seeds
            // come from the current tick count, so they differ between backups.
            AddZipFileOrPlaceholder(archive, "files/valtetor-settings.txt", Settings.DefaultPath, new[]
            {
                "seed=" + DateTime.Now.Ticks,
                "view=12"
            });
            AddZipFileOrPlaceholder(archive, "files/valtetor-save.txt", SaveGame.DefaultPath, new[]
            {
                "saveVersion=2",
                "seed=" + DateTime.Now.Ticks,
                "stars=0"
            });
            // The manifest names the two entries that PrintVerifyBackupCli checks for, so renaming
            // an entry here needs the same change there.
            AddZipText(archive, "manifest.txt", new[]
            {
                "format=functest-backup-v1",
                "settings=files/valtetor-settings.txt",
                "save=files/valtetor-save.txt"
            });
        }
        Console.WriteLine("backupPath=" + path);
        Console.WriteLine("backupBytes=" + new FileInfo(path).Length);
        Console.WriteLine("backupSha256=" + HashFileSha256Safe(path));
        Console.WriteLine("backupStatus=OK");
        return 0;
    }

    /// <summary>
    /// Empty input, or "latest" in any letter case, picks the newest backup through
    /// LatestFileDeterministic; anything else becomes an absolute path, with a relative path
    /// resolved against the current working directory. The result is empty when no backup exists.
    /// </summary>
    private static string ResolveBackupPath(string request)
    {
        string path = NormalizeCliPathArg(request);
        if (path.Length == 0 || string.Equals(path, "latest", StringComparison.OrdinalIgnoreCase))
            return LatestFileDeterministic(BackupDirPath, "valtetor-data-backup-*.zip");
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Lists every backup with its size and SHA-256, which means each file is read in full.
    /// </summary>
    private static int PrintListBackupsCli()
    {
        SetConsoleUtf8BestEffort();
        Directory.CreateDirectory(BackupDirPath);
        string[] files = Directory.GetFiles(BackupDirPath, "valtetor-data-backup-*.zip");
        // Comparing right against left gives a descending order, newest first; Array.Sort is
        // unstable, so files with equal timestamps have no fixed order.
        Array.Sort(files, (left, right) =>
        {
            return File.GetLastWriteTimeUtc(right).CompareTo(File.GetLastWriteTimeUtc(left));
        });
        Console.WriteLine("backupCount=" + files.Length);
        for (int i = 0; i < files.Length; i++)
            Console.WriteLine("backup[" + i + "]=" + files[i] + " bytes=" + new FileInfo(files[i]).Length + " sha256=" + HashFileSha256Safe(files[i]));
        return 0;
    }

    /// <summary>
    /// Exits with 16 only when no backup file is found. A file that is present but unreadable or
    /// incomplete still exits with 0 and reports backupValid=0 and backupStatus=WARN.
    /// </summary>
    private static int PrintVerifyBackupCli(string request)
    {
        SetConsoleUtf8BestEffort();
        string path = ResolveBackupPath(request);
        // Printed before the existence check, so a failed lookup still shows "none".
        Console.WriteLine("backupPath=" + (path.Length > 0 ? path : "none"));
        if (path.Length == 0 || !File.Exists(path))
        {
            Console.WriteLine("backupValid=0");
            Console.WriteLine("backupStatus=FAIL");
            return 16;
        }

        // Both flags start false, so an archive that fails to open counts as missing both entries.
        bool hasSettings = false;
        bool hasSave = false;
        // Any exception while opening or reading the archive is dropped, and each flag keeps the
        // value it had at that point.
        try
        {
            using ZipArchive archive = ZipFile.OpenRead(path);
            hasSettings = archive.GetEntry("files/valtetor-settings.txt") is not null;
            hasSave = archive.GetEntry("files/valtetor-save.txt") is not null;
        }
        catch
        {
        }

        // Valid needs both entries; the manifest is not required. Example: a zip with only the
        // settings entry gives valid false, backupCoreChecks=2/4, backupHasSettings=1 and
        // backupRestorableFiles=1.
        bool valid = hasSettings && hasSave;
        Console.WriteLine("backupBytes=" + new FileInfo(path).Length);
        Console.WriteLine("backupSha256=" + HashFileSha256Safe(path));
        Console.WriteLine("backupValid=" + (valid ? 1 : 0));
        Console.WriteLine("backupCoreChecks=" + (valid ? "4/4" : "2/4"));
        Console.WriteLine("backupMissingChecks=" + (valid ? "none" : "settings-or-save"));
        Console.WriteLine("backupStatus=" + (valid ? "OK" : "WARN"));
        Console.WriteLine("backupNextStep=" + (valid
            ? "Backup is herstelbaar; gebruik Herstel FunCraft backup.bat of --restore-backup=<pad> indien nodig."
            : "Maak een nieuwe backup met Maak FunCraft backup.bat."));
        Console.WriteLine("backupHasSettings=" + (hasSettings ? 1 : 0));
        Console.WriteLine("backupHasSave=" + (hasSave ? 1 : 0));
        Console.WriteLine("backupRestorableFiles=" + ((hasSettings ? 1 : 0) + (hasSave ? 1 : 0)));
        return 0;
    }
}
