using System.Reflection;
using ValteTor.Core;
using Xunit;

namespace ValteTor.Tests;

/// <summary>The crash report that the window's fatal paths write, as the crash tools read it.</summary>
[Collection(ProcessStateCollection.Name)]
public class CrashReportTests
{
    // The fatal paths write the report without the synthetic marker, so --crash-summary takes it
    // for a real crash.
    [Fact]
    public void RealCrashReport_IsTakenForARealCrash()
    {
        var write = typeof(ValteTor.Game.Program).GetMethod("WriteSyntheticCrashReport", BindingFlags.NonPublic | BindingFlags.Static)!;
        write.Invoke(null, ["FATAL MAIN", "--seed=7", "System.InvalidOperationException: device lost", null, false]);
        try
        {
            var summary = ProcessStateCollection.Cli("PrintCrashSummaryCli");
            Assert.Equal(("0", "present", "FunCraft.exe --seed=7"),
                (summary.Lines["lastCrashSynthetic"], summary.Lines["lastRealCrash"], summary.Lines["lastCrashCommandLine"]));
        }
        finally { File.Delete(Path.Combine(AppPaths.DataDirectory, "valtetor-crash-report.txt")); }
    }
}
