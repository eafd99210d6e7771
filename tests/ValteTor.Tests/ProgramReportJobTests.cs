/*
 * Tests Program's support-bundle and crash-report tools by invoking them through reflection on the
 * tests' temp data folder and reading their key=value output. Fresh empties a folder and fills it
 * with files dated on consecutive days, so the tests know which file each listing or cleanup
 * should treat as newest. The class joins the process-state collection because Cli swaps
 * Console.Out.
 */
using ValteTor.Core;
using Xunit;

namespace ValteTor.Tests;

/// <summary>Main's support-bundle and crash-report tools, on the tests' temp data folder.</summary>
[Collection(ProcessStateCollection.Name)]
public class ProgramReportJobTests
{
    static (int Code, Dictionary<string, string> Lines) Cli(string method, params object[] args) => ProcessStateCollection.Cli(method, args);

    /// <summary>
    /// Each file holds "report {i}\n", which is 9 bytes for i below 10; the bundle listing test
    /// checks for that size. Files are dated from 2020-01-01 onward, one day apart, so the last
    /// index is the newest.
    /// </summary>
    static string[] Fresh(string folder, string pattern, int count)
    {
        Directory.CreateDirectory(folder);
        // Every file in the folder is deleted, not only those matching the pattern, so leftovers
        // from an earlier run cannot change the counts.
        foreach (var old in Directory.GetFiles(folder)) File.Delete(old);
        return Enumerable.Range(0, count).Select(i =>
        {
            string file = Path.Combine(folder, pattern.Replace("*", $"test{i}"));
            File.WriteAllText(file, $"report {i}\n");
            File.SetLastWriteTimeUtc(file, new DateTime(2020, 1, 1 + i, 0, 0, 0, DateTimeKind.Utc));
            return file;
        }).ToArray();
    }

    // --list-support-bundles lists the bundles newest first; --cleanup-support=N keeps the N
    // newest and refuses 0.
    [Fact]
    public void SupportBundles_ListedNewestFirst_CleanupKeepsTheNewest()
    {
        var files = Fresh(Path.Combine(AppPaths.DataDirectory, "support-bundles"), "valtetor-support-*.zip", 3);
        var listed = Cli("PrintListSupportBundlesCli");
        Assert.Equal((0, "3"), (listed.Code, listed.Lines["supportBundleCount"]));
        // files[2] has the latest date, so it comes first; the listing line starts with its path
        // and size.
        Assert.StartsWith(files[2] + " bytes=9 ", listed.Lines["supportBundle[0]"]);
        Assert.StartsWith(files[0] + " ", listed.Lines["supportBundle[2]"]);

        Assert.Equal(15, Cli("PrintCleanupSupportCli", 0).Code);
        Assert.All(files, file => Assert.True(File.Exists(file)));
        // Keeping 2 of 3 deletes only files[0], the oldest.
        var cleaned = Cli("PrintCleanupSupportCli", 2);
        Assert.Equal((0, "1"), (cleaned.Code, cleaned.Lines["supportCleanupDeleted"]));
        Assert.Equal([false, true, true], files.Select(File.Exists));
    }

    // A real crash report stays findable: --crash-report-test archives it before writing its
    // synthetic report, and --crash-summary points at the archived copy. --archive-crash-report
    // copies the current report, --list-crash-reports lists the archive newest first, and
    // --cleanup-crash-reports=N keeps the N newest (0 is refused with 23).
    [Fact]
    public void CrashReports_RealCrashSurvivesTheTest_ArchiveListAndCleanup()
    {
        string report = Path.Combine(AppPaths.DataDirectory, "valtetor-crash-report.txt");
        string archive = Path.Combine(AppPaths.DataDirectory, "crash-reports");
        // One archived report dated 2020 sits in the archive, so it sorts last in the listing.
        var old = Fresh(archive, "*.txt", 1);
        const string real = "FunCraft crash report\ntitle=FATAL MAIN\ncommandLine=FunCraft.exe --seed=5\nerror=boom\n";
        File.WriteAllText(report, real);

        Assert.Equal(0, Cli("PrintCrashReportTestCli").Code);
        var summary = Cli("PrintCrashSummaryCli");
        Assert.Equal(("present", "1", "FunCraft.exe --crash-report-test"), (summary.Lines["lastCrash"], summary.Lines["lastCrashSynthetic"], summary.Lines["lastCrashCommandLine"]));
        Assert.StartsWith(Path.Combine(archive, "real-crash-"), summary.Lines["lastRealCrashPath"]);
        Assert.Equal(real, File.ReadAllText(summary.Lines["lastRealCrashPath"]));

        var archived = Cli("PrintArchiveCrashReportCli");
        Assert.Equal((0, "ok"), (archived.Code, archived.Lines["crashReportArchive"]));
        Assert.Equal(File.ReadAllText(report), File.ReadAllText(archived.Lines["crashReportArchivePath"]));
        // Moves this copy a minute ahead, so it sorts before the real-crash copy that was archived
        // moments earlier. That leaves three entries: this copy, the real-crash copy and the 2020
        // file.
        File.SetLastWriteTimeUtc(archived.Lines["crashReportArchivePath"], DateTime.UtcNow.AddMinutes(1));
        var listed = Cli("PrintListCrashReportsCli");
        Assert.Equal(("3", archived.Lines["crashReportArchivePath"]), (listed.Lines["crashReportArchiveCount"], listed.Lines["crashReportArchive[0]"]));
        Assert.Equal(old[0], listed.Lines["crashReportArchive[2]"]);

        // This cleanup refuses 0 with code 23, where the support cleanup uses 15.
        Assert.Equal(23, Cli("PrintCleanupCrashReportsCli", 0).Code);
        var cleaned = Cli("PrintCleanupCrashReportsCli", 2);
        Assert.Equal((0, "2"), (cleaned.Code, cleaned.Lines["crashReportCleanupAfter"]));
        // Keeping 2 of the 3 archived reports removes the 2020 file.
        Assert.False(File.Exists(old[0]));
    }
}
