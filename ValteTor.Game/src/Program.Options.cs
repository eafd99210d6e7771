/*
 * Output folder, failure count and report text passed between helpers.
 */
using System.Text;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct Options
    {
        public string directory;
        public int failures;
        public StringBuilder report;
    }
}
