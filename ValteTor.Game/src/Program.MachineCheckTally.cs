/*
 * Check count, failure count and report text of a machine playtest.
 */
using System.Text;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct MachineCheckTally
    {
        public int checks;
        public int failures;
        public StringBuilder report;
    }
}
