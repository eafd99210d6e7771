/*
 * Running state of a layout check: output folder, report text and check and failure counts.
 */
using System.Text;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct LayoutRun
    {
        public string directory;
        public StringBuilder report;
        public int checks;
        public int failures;
    }
}
