using System.Text;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>The running report of a self-test: every check adds a line, a failed one is counted.</summary>
    private struct SmokeTally
    {
        public StringBuilder report;
        public int checks;
        public int failures;
    }

    /// <summary>Records one check of a self-test in its tally and report.</summary>
    private static void check(bool ok, string label, ref SmokeTally tally)
    {
        tally.checks++;
        if (!ok) tally.failures++;
        tally.report.AppendLine(label + ": " + (ok ? "OK" : "FAIL"));
    }
}
