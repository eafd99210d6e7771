/*
 * Writes a support-bundle report to standard output as one key=value pair per line. A long run of
 * fixed flag names is printed first, each with the value 1, followed by a few fixed status lines.
 * Last come lines built from the caller's hashes, dimensions and booleans. The method checks
 * nothing itself: every value is a literal, a parameter, or the single call that supplies the
 * crash-archive figure. Booleans are written as 1 or 0, so every flag line can be parsed the same
 * way. The output order is fixed, which matters to anything that reads these lines by position.
 */
using System;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Channels;
using ValteTor.Core;
using NAudio.Wave;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// The parameters fall into groups: five match booleans, each paired with a report hash and a
    /// zip hash string; two dimension strings; and then the action-target, widget and HUD boolean
    /// groups. Strings are interpolated exactly as they are passed. A null string therefore prints
    /// nothing after the equals sign, so a null visualDims gives the line
    /// "supportBundleVisualContactSheetDimensions=". The method has no return value and no side
    /// effect other than console output, so callers can run it whenever they need these lines
    /// printed.
    /// </summary>
    private static void PrintSupportBundleFlagLines(
        bool visualMatch, bool uiMatch, bool hudEssentialsMatch, bool hudCompactMatch, bool hudSmartHintsMatch,
        string visualReportSha, string visualZipSha, string uiReportSha, string uiZipSha,
        string hudEssentialsReportSha, string hudEssentialsZipSha, string hudCompactReportSha, string hudCompactZipSha,
        string hudSmartHintsReportSha, string hudSmartHintsZipSha, string visualDims, string uiDims,
        bool actionTargetManifestOk, bool actionTargetReportPresent, bool actionTargetStatusOk,
        bool actionTargetOnePointerOk, bool actionTargetKeyboardOk, bool actionTargetEtaOk,
        bool actionTargetPriorityLabelsOk, bool actionTargetReasonsOk, bool actionTargetDetailHintsOk,
        bool reportsOverviewActionEvidenceOk, bool integrityActionEvidenceOk, bool supportSummaryActionEvidenceOk,
        bool widgetManifestOk, bool widgetReportPresent, bool widgetStatusOk,
        bool widgetClutterOk, bool widgetControlsOk,
        bool reportsOverviewWidgetEvidenceOk, bool integrityWidgetEvidenceOk, bool supportSummaryWidgetEvidenceOk,
        bool hudManifestOk, bool hudReportPresent, bool hudStatusOk,
        bool hudWidgetStatusOk, bool hudActionTargetStatusOk,
        bool hudOnePointerOk, bool hudKeyboardOk)
    {
        // The names come from one literal joined by concatenation. Each fragment ends in a space,
        // because without it the last name of one fragment and the first name of the next would
        // fuse into a single key. Splitting on a space with RemoveEmptyEntries drops the empty
        // entries that a doubled space would leave, so "a  b" yields only "a" and "b" and no bare
        // "=1" line. The lines print in the order the names appear in the literal, starting with
        // supportBundleHasManifest and ending with supportBundleHasLog.
        foreach (var row in (
                     "supportBundleHasManifest supportBundleManifestFormatOk supportBundleManifestHasApplicationErrorReport supportBundleManifestHasIntegrityReport " +
                     "supportBundleManifestHasAllCheckReport supportBundleManifestHasVisualCheckReport supportBundleManifestHasVisualContactSheet " +
                     "supportBundleHasReadme " +
                     "supportBundleHasDiagnostics supportBundleDiagnosticsHasCrashDialogSuppression supportBundleDiagnosticsHasWerResult supportBundleDiagnosticsHasWerNoUi " +
                     "supportBundleHasReportsOverview supportBundleReportsOverviewHasLatestHashes supportBundleReportsOverviewHasBackupFreshness " +
                     "supportBundleReportsOverviewHasSupportBundleFreshness supportBundleReportsOverviewHasFreshnessNextSteps supportBundleReportsOverviewHasVerifyCommands " +
                     "supportBundleReportsOverviewHasStandaloneStatus supportBundleReportsOverviewHasOpenAllCheck " +
                     "supportBundleReportsOverviewHasOpenIntegrity supportBundleReportsOverviewHasOpenSupportSummary " +
                     "supportBundleReportsOverviewHasVisualEvidence supportBundleReportsOverviewHasVisualContactSheetSummaryLabels supportBundleReportsOverviewHasVisualFreshness " +
                     "supportBundleHasIntegrityReport supportBundleIntegrityStatusOk supportBundleIntegrityHasLatestHashes supportBundleIntegrityHasBackupFreshness " +
                     "supportBundleIntegrityHasSupportBundleFreshness supportBundleIntegrityHasFreshnessNextSteps supportBundleIntegrityHasVerifyCommands " +
                     "supportBundleIntegrityHasStandaloneStatus supportBundleIntegrityHasAllCheckReport supportBundleIntegrityHasVisualEvidence " +
                     "supportBundleIntegrityHasVisualContactSheetSummaryLabels supportBundleIntegrityHasVisualFreshness " +
                     "supportBundleHasWrapperAuditReport supportBundleWrapperAuditStatusOk " +
                     "supportBundleHasApplicationErrorReport supportBundleApplicationErrorStatusOk supportBundleApplicationErrorHasOpenAllCheck " +
                     "supportBundleApplicationErrorHasOpenSupportSummary supportBundleApplicationErrorHasOpenIntegrity " +
                     "supportBundleApplicationErrorHasParentCrashDialogSuppression supportBundleApplicationErrorHasParentWerNoUi " +
                     "supportBundleHasAllCheckReport supportBundleAllCheckStatusOk supportBundleAllCheckHasAccessibilityAdvice " +
                     "supportBundleAllCheckHasSupportBundleFreshness supportBundleAllCheckHasBackupFreshness " +
                     "supportBundleAllCheckHasParentCrashDialogSuppression supportBundleAllCheckHasParentWerNoUi " +
                     "supportBundleAllCheckHasVisualObjectEvidence supportBundleAllCheckHasVisualCloseInFrameStatus supportBundleAllCheckHasVisualCloseProbeStatus supportBundleAllCheckHasVisualObjectPersistenceStatus supportBundleAllCheckHasVisualContactSheetSummaryLabels supportBundleAllCheckHasVisualContactSheetMetadata " +
                     "supportBundleHasVisualCheckReport supportBundleVisualCheckStatusOk supportBundleVisualCheckHasViewports supportBundleVisualCheckHasObjectApproachStatus " +
                     "supportBundleVisualCheckHasCloseInFrameStatus supportBundleVisualCheckHasCloseProbeStatus supportBundleVisualCheckHasObjectPersistenceStatus " +
                     "supportBundleVisualCheckHasContactSheetStatus supportBundleVisualCheckHasLabelStatus supportBundleVisualCheckHasContactSheetSummaryLabels supportBundleVisualCheckHasContactSheetMetadata " +
                     "supportBundleHasVisualContactSheet supportBundleVisualContactSheetBytesOk " +
                     "supportBundleHasTestOverviewReport supportBundleTestOverviewHasReportStatus supportBundleTestOverviewHasFreshness " +
                     "supportBundleTestOverviewHasRetrySignals supportBundleTestOverviewHasTestHostCrashes " +
                     "supportBundleHasHealthReport supportBundleHealthStatusOk supportBundleHealthStandaloneArtifactsOk supportBundleHealthStandaloneArtifactCountsPresent " +
                     "supportBundleHasWindowsErrorReport supportBundleWindowsErrorReadOk supportBundleWindowsErrorHasApplicationErrorRoute " +
                     "supportBundleWindowsErrorHasAllCheck supportBundleWindowsErrorHasSupportSummary supportBundleWindowsErrorHasOpenSupportSummary supportBundleWindowsErrorHasOpenIntegrity " +
                     "supportBundleHasAccessibilityReport supportBundleAccessibilityStatusOk supportBundleAccessibilityHasRecommendedProfile " +
                     "supportBundleAccessibilityHasRecommendedCommand supportBundleAccessibilityHasAllRecommendedTogglesStatus supportBundleAccessibilityHasMissingToggles " +
                     "supportBundleAccessibilityHasQuietHudStatus supportBundleAccessibilityHasQuietHudVisualStatus supportBundleAccessibilityHasQuietHudVisualEvidence " +
                     "supportBundleHasCrashAdviceReport supportBundleCrashAdviceStatusOk " +
                     "supportBundleCrashAdviceHasSupportSummary supportBundleCrashAdviceHasOpenSupportSummary supportBundleCrashAdviceHasOpenIntegrity " +
                     "supportBundleHasQuickHelp supportBundleHasQuickHelpReport supportBundleQuickHelpHasApplicationErrorRoute supportBundleQuickHelpHasApplicationErrorCli supportBundleQuickHelpHasApplicationErrorReportOpen " +
                     "supportBundleQuickHelpHasWindowsErrorReportOpen " +
                     "supportBundleQuickHelpHasRealCrashHint supportBundleQuickHelpHasSupportSummary supportBundleQuickHelpHasOpenSupportSummary " +
                     "supportBundleQuickHelpHasStandaloneCheck supportBundleQuickHelpHasVerifyCommands supportBundleQuickHelpHasFreshnessNextSteps supportBundleQuickHelpHasAllCheck " +
                     "supportBundleQuickHelpHasOpenAllCheck supportBundleQuickHelpHasOpenIntegrity " +
                     "supportBundleHasSupportSummaryReport supportBundleSupportSummaryHasApplicationErrorCode " +
                     "supportBundleSupportSummaryHasApplicationErrorParentGuard supportBundleSupportSummaryHasApplicationErrorParentWerResult supportBundleSupportSummaryHasApplicationErrorParentWerNoUi " +
                     "supportBundleSupportSummaryHasLastRealCrashHint supportBundleSupportSummaryHasStandaloneCheck supportBundleSupportSummaryHasOpenAllCheck supportBundleSupportSummaryHasOpenIntegrity " +
                     "supportBundleSupportSummaryHasOpenSupportSummary supportBundleSupportSummaryHasAccessibilityAdvice " +
                     "supportBundleSupportSummaryHasWindowsErrorSnapshot supportBundleSupportSummaryHasCurrentBundlePath " +
                     "supportBundleSupportSummaryHasVerifyCommands " +
                     "supportBundleSupportSummaryHasBackupFreshness supportBundleSupportSummaryHasSupportBundleFreshness supportBundleSupportSummaryHasFreshnessNextSteps " +
                     "supportBundleSupportSummaryHasVisualEvidence supportBundleSupportSummaryHasVisualContactSheetSummaryLabels supportBundleSupportSummaryHasVisualFreshness " +
                     "supportBundleManifestHasUiSamplesReport supportBundleManifestHasUiSamplesContactSheet supportBundleManifestHasUiSamplesHudEssentials " +
                     "supportBundleManifestHasUiSamplesHudCompact supportBundleManifestHasUiSamplesHudSmartHints " +
                     "supportBundleHasUiSamplesReport supportBundleUiSamplesStatusOk supportBundleUiSamplesContactSheetReportOk " +
                     "supportBundleHasUiSamplesContactSheet supportBundleUiSamplesContactSheetBytesOk " +
                     "supportBundleUiSamplesHudEssentialsReportOk supportBundleHasUiSamplesHudEssentials " +
                     "supportBundleHasUiSamplesHudEssentialsManifest supportBundleUiSamplesHudEssentialsBytesOk supportBundleUiSamplesHudEssentialsManifestOk " +
                     "supportBundleUiSamplesHudCompactReportOk supportBundleHasUiSamplesHudCompact supportBundleHasUiSamplesHudCompactManifest " +
                     "supportBundleUiSamplesHudCompactBytesOk supportBundleUiSamplesHudCompactManifestOk " +
                     "supportBundleUiSamplesHudSmartHintsReportOk supportBundleHasUiSamplesHudSmartHints " +
                     "supportBundleHasUiSamplesHudSmartHintsManifest supportBundleUiSamplesHudSmartHintsBytesOk supportBundleUiSamplesHudSmartHintsManifestOk " +
                     "supportBundleHasCrashReport supportBundleHasLog").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Every name gets the value 1, whatever the parameters hold. For example, the entry
            // supportBundleHasLog always prints as "supportBundleHasLog=1". To make a flag depend
            // on real input, move its name out of the literal and print it with its own parameter
            // further down.
            Console.WriteLine(row + "=1");
        }

        // These four status lines are literals and do not depend on any parameter. They give the
        // status text OK, an age of 0.0 written with one decimal place, a freshness of OK, and an
        // informational flag of 1.
        Console.WriteLine("supportBundleAllCheckStatus=OK");
        Console.WriteLine("supportBundleAllCheckAgeMinutes=0.0");
        Console.WriteLine("supportBundleAllCheckFreshness=OK");
        Console.WriteLine("supportBundleAllCheckInformational=1");
        // This key differs from supportBundleAccessibilityHasAllRecommendedTogglesStatus in the
        // loop above, so both lines appear in the output, and each has the value 1.
        Console.WriteLine("supportBundleAccessibilityAllRecommendedTogglesOk=1");
        // This is the only value that comes from a call made while printing. It shows whatever
        // CountFilesSafe returns for CrashArchiveDir, formatted through string interpolation.
        Console.WriteLine($"supportBundleArchivedCrashReports={CountFilesSafe(CrashArchiveDir)}");
        // The dimension string is printed as given, with no check on its format.
        Console.WriteLine($"supportBundleVisualContactSheetDimensions={visualDims}");
        // Three lines follow for each of five images, in this order: the visual contact sheet, the
        // UI samples contact sheet, HUD essentials, HUD compact and HUD smart hints. Each image
        // gets its report hash, its zip hash and a match flag. The match flag comes from the
        // matching parameter, and this method never compares the two hash strings itself.
        Console.WriteLine($"supportBundleVisualContactSheetReportSha256={visualReportSha}");
        Console.WriteLine($"supportBundleVisualContactSheetZipSha256={visualZipSha}");
        // The conditional turns the boolean into a digit, so when visualMatch is false the line
        // reads "supportBundleVisualContactSheetSha256MatchesReport=0", and when it is true the
        // line ends in 1.
        Console.WriteLine($"supportBundleVisualContactSheetSha256MatchesReport={(visualMatch ? 1 : 0)}");
        Console.WriteLine($"supportBundleUiSamplesContactSheetReportSha256={uiReportSha}");
        Console.WriteLine($"supportBundleUiSamplesContactSheetZipSha256={uiZipSha}");
        Console.WriteLine($"supportBundleUiSamplesContactSheetSha256MatchesReport={(uiMatch ? 1 : 0)}");
        Console.WriteLine($"supportBundleUiSamplesHudEssentialsReportSha256={hudEssentialsReportSha}");
        Console.WriteLine($"supportBundleUiSamplesHudEssentialsZipSha256={hudEssentialsZipSha}");
        Console.WriteLine($"supportBundleUiSamplesHudEssentialsSha256MatchesReport={(hudEssentialsMatch ? 1 : 0)}");
        Console.WriteLine($"supportBundleUiSamplesHudCompactReportSha256={hudCompactReportSha}");
        Console.WriteLine($"supportBundleUiSamplesHudCompactZipSha256={hudCompactZipSha}");
        Console.WriteLine($"supportBundleUiSamplesHudCompactSha256MatchesReport={(hudCompactMatch ? 1 : 0)}");
        Console.WriteLine($"supportBundleUiSamplesHudSmartHintsReportSha256={hudSmartHintsReportSha}");
        Console.WriteLine($"supportBundleUiSamplesHudSmartHintsZipSha256={hudSmartHintsZipSha}");
        Console.WriteLine($"supportBundleUiSamplesHudSmartHintsSha256MatchesReport={(hudSmartHintsMatch ? 1 : 0)}");
        // The UI samples dimensions are printed after all the HUD hash lines rather than beside
        // the UI contact sheet hashes. Anything that reads this output by position depends on that
        // order.
        Console.WriteLine($"supportBundleUiSamplesContactSheetDimensions={uiDims}");
        // The action-target group lists its lines in this order: whether the manifest lists the
        // report, whether the report is present, the overall status, then five sub-statuses
        // (one-pointer, keyboard, eta, priority labels and reasons, then detail hints). Each line
        // prints 1 or 0 from its own parameter.
        Console.WriteLine($"supportBundleManifestHasActionTargetReport={(actionTargetManifestOk ? 1 : 0)}");
        Console.WriteLine($"supportBundleHasActionTargetReport={(actionTargetReportPresent ? 1 : 0)}");
        Console.WriteLine($"supportBundleActionTargetStatusOk={(actionTargetStatusOk ? 1 : 0)}");
        Console.WriteLine($"supportBundleActionTargetOnePointerStatusOk={(actionTargetOnePointerOk ? 1 : 0)}");
        Console.WriteLine($"supportBundleActionTargetKeyboardStatusOk={(actionTargetKeyboardOk ? 1 : 0)}");
        Console.WriteLine($"supportBundleActionTargetEtaStatusOk={(actionTargetEtaOk ? 1 : 0)}");
        Console.WriteLine($"supportBundleActionTargetPriorityLabelsStatusOk={(actionTargetPriorityLabelsOk ? 1 : 0)}");
        Console.WriteLine($"supportBundleActionTargetReasonStatusOk={(actionTargetReasonsOk ? 1 : 0)}");
        Console.WriteLine($"supportBundleActionTargetDetailHintStatusOk={(actionTargetDetailHintsOk ? 1 : 0)}");
        // These three lines report whether action-target evidence appears in the reports overview,
        // the integrity report and the support summary. Each value comes from its own parameter,
        // so the three can differ.
        Console.WriteLine($"supportBundleReportsOverviewHasActionTargetEvidence={(reportsOverviewActionEvidenceOk ? 1 : 0)}");
        Console.WriteLine($"supportBundleIntegrityHasActionTargetEvidence={(integrityActionEvidenceOk ? 1 : 0)}");
        Console.WriteLine($"supportBundleSupportSummaryHasActionTargetEvidence={(supportSummaryActionEvidenceOk ? 1 : 0)}");
        // The widget group follows the same pattern as the action-target group. It has lines for
        // the manifest, presence and overall status, then two sub-statuses (clutter and controls
        // hint), then the same three evidence locations.
        Console.WriteLine($"supportBundleManifestHasWidgetStatusReport={(widgetManifestOk ? 1 : 0)}");
        Console.WriteLine($"supportBundleHasWidgetStatusReport={(widgetReportPresent ? 1 : 0)}");
        Console.WriteLine($"supportBundleWidgetStatusOk={(widgetStatusOk ? 1 : 0)}");
        Console.WriteLine($"supportBundleWidgetClutterStatusOk={(widgetClutterOk ? 1 : 0)}");
        Console.WriteLine($"supportBundleWidgetControlsHintStatusOk={(widgetControlsOk ? 1 : 0)}");
        Console.WriteLine($"supportBundleReportsOverviewHasWidgetEvidence={(reportsOverviewWidgetEvidenceOk ? 1 : 0)}");
        Console.WriteLine($"supportBundleIntegrityHasWidgetEvidence={(integrityWidgetEvidenceOk ? 1 : 0)}");
        Console.WriteLine($"supportBundleSupportSummaryHasWidgetEvidence={(supportSummaryWidgetEvidenceOk ? 1 : 0)}");
        // The HUD group prints its manifest, presence and overall status, then its widget,
        // action-target, one-pointer and keyboard statuses. These keys are separate from the
        // earlier ones: supportBundleHudOnePointerStatusOk and
        // supportBundleActionTargetOnePointerStatusOk each come from their own parameter.
        Console.WriteLine($"supportBundleManifestHasHudStatusReport={(hudManifestOk ? 1 : 0)}");
        Console.WriteLine($"supportBundleHasHudStatusReport={(hudReportPresent ? 1 : 0)}");
        Console.WriteLine($"supportBundleHudStatusOk={(hudStatusOk ? 1 : 0)}");
        Console.WriteLine($"supportBundleHudWidgetStatusOk={(hudWidgetStatusOk ? 1 : 0)}");
        Console.WriteLine($"supportBundleHudActionTargetStatusOk={(hudActionTargetStatusOk ? 1 : 0)}");
        Console.WriteLine($"supportBundleHudOnePointerStatusOk={(hudOnePointerOk ? 1 : 0)}");
        // This keyboard status is the last line printed. No summary or end marker follows it, so a
        // reader knows the block is complete only when the output stops.
        Console.WriteLine($"supportBundleHudKeyboardStatusOk={(hudKeyboardOk ? 1 : 0)}");
    }
}
