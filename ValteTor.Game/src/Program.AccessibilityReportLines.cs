/*
 * Groups an accessibility report's widget lines, kept as a list, with its action lines, kept as an
 * array.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct AccessibilityReportLines
    {
        public List<string> widgetLines;
        public string[] actionLines;
    }
}
