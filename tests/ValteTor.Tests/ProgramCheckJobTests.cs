using ValteTor.Core;
using Xunit;

namespace ValteTor.Tests;

/// <summary>Main's help, data-folder, profile, HUD and accessibility checks.</summary>
[Collection(ProcessStateCollection.Name)]
public class ProgramCheckJobTests
{
    static (int Code, Dictionary<string, string> Lines) Cli(string method, params object[] args) => ProcessStateCollection.Cli(method, args);

    static (int Code, List<string> Lines) Printed(string method, params object[] args) => ProgramWorldToolJobTests.Run(method, args);

    // --help lists the options, itself and the data-folder ones among them; --quick-help writes
    // its report (the fallback text when no help file ships) and prints exactly what it wrote.
    [Fact]
    public void Help_ListsTheOptions_QuickHelpPrintsTheReportItWrites()
    {
        var help = Printed("PrintCliHelp");
        Assert.Equal(0, help.Code);
        Assert.All(help.Lines.Skip(1), line => Assert.StartsWith("--", line));
        Assert.Contains("--help", help.Lines);
        Assert.Contains("--quick-help", help.Lines);
        Assert.Contains("--data-dir=<map>", help.Lines);

        var quick = Printed("PrintQuickHelpCli", false);
        Assert.Equal(0, quick.Code);
        string report = Path.Combine(AppContext.BaseDirectory, "snelle-hulp-laatste-run.md");
        Assert.Equal(File.ReadAllLines(report).Where(line => line.Length > 0), quick.Lines);
        Assert.Contains(quick.Lines, line => line.Contains("--button-test"));
        Assert.Equal("quickHelpReportWrite=ok", quick.Lines[^1]);
    }

    // --data-dir prints the folder the process uses (chosen from FUNCRAFT_DATA_DIR, which
    // --data-dir=PATH sets); a PATH that can be written is taken as a full path and created, one
    // that cannot falls back to a writable folder.
    [Fact]
    public void DataDir_PrintsTheChosenFolder_AnUnwritablePathFallsBack()
    {
        var printed = Cli("PrintDataDirCli");
        Assert.Equal(Path.GetFullPath(Environment.GetEnvironmentVariable(AppPaths.DataDirectoryEnvironmentVariable)!), printed.Lines["dataDir"]);
        Assert.Equal(Settings.DefaultPath, printed.Lines["settingsPath"]);

        string folder = Path.Combine(Path.GetTempPath(), $"valtetor-dir-{Guid.NewGuid():N}");
        string blocker = folder + ".txt";
        try
        {
            Assert.Equal(folder, AppPaths.ResolveDataDirectory(folder + "/sub/.."));
            Assert.True(Directory.Exists(folder));
            File.WriteAllText(blocker, "a file, not a folder");
            string fallback = AppPaths.ResolveDataDirectory(Path.Combine(blocker, "data"));
            Assert.False(fallback.StartsWith(blocker, StringComparison.Ordinal));
            Assert.True(AppPaths.CanWriteTo(fallback));
        }
        finally { Directory.Delete(folder, true); File.Delete(blocker); }
    }

    // --widget-status on the default HUD warns and names a profile; with that profile applied
    // the status is OK, and the report file holds what was printed.
    [Fact]
    public void WidgetStatus_TheRecommendedProfileClearsTheWarning()
    {
        var settings = new Settings();
        var before = Cli("PrintWidgetStatusCli", settings);
        Assert.Equal((1, "WARN"), (before.Code, before.Lines["widgetStatus"]));
        Assert.True(settings.ApplyProfile(before.Lines["widgetRecommendedProfile"]));

        var after = Cli("PrintWidgetStatusCli", settings);
        Assert.Equal((0, "OK", "none"), (after.Code, after.Lines["widgetStatus"], after.Lines["widgetRecommendedProfile"]));
        Assert.Equal("ok", after.Lines["widgetReportWrite"]);
        Assert.Contains("widgetStatus=OK", File.ReadAllLines(after.Lines["widgetReportPath"]));
    }

    // --action-target-status builds the world of the saved seed and lists one page of the games
    // screen's targets, the recommended one first; its exit code follows its status line.
    [Fact]
    public void ActionTargetStatus_ListsOnePageRecommendedFirst()
    {
        var status = Cli("PrintActionTargetStatusCli", new Settings());
        int all = int.Parse(status.Lines["actionTargetCountAll"]);
        int page = int.Parse(status.Lines["actionTargetKeyboardRows"].Split('-')[1]);
        Assert.True(all > 0);
        Assert.Equal(Math.Min(all, page).ToString(), status.Lines["actionTargetVisibleCount"]);
        Assert.Equal("Aanrader: " + status.Lines["actionTargetRecommended"], status.Lines["actionTargetVisible[1]"]);
        Assert.Equal(status.Code == 0, status.Lines["actionTargetStatus"] == "OK");
    }

    // --accessibility-check names the comfort toggles that are off and the profile that turns
    // them on; with that profile none are missing. --accessibility-report prints the report file
    // the check wrote, line by line.
    [Fact]
    public void AccessibilityCheck_TheRecommendedProfileTurnsEverythingOn_ReportReadsItBack()
    {
        var settings = new Settings();
        var before = Cli("PrintAccessibilityCheckCli", settings);
        Assert.Equal((0, "0"), (before.Code, before.Lines["accessibilityAllRecommendedTogglesOk"]));
        Assert.Contains("reduced-motion", before.Lines["accessibilityMissingToggles"]);
        Assert.True(settings.ApplyProfile(before.Lines["accessibilityRecommendedProfile"]));

        var after = Cli("PrintAccessibilityCheckCli", settings);
        Assert.Equal(("1", "none"), (after.Lines["accessibilityAllRecommendedTogglesOk"], after.Lines["accessibilityMissingToggles"]));

        var report = Printed("PrintAccessibilityReportCli", settings);
        var written = File.ReadAllLines(after.Lines["accessibilityReportPath"]);
        Assert.Equal(0, report.Code);
        Assert.Equal(written.Select(line => "accessibilityReportLine=" + line), report.Lines.Skip(1));
    }
}
