/*
 * Counts checks and failures and collects their report text in a builder.
 */
using System.Text;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct VisualEvidence
    {
        public int checks;
        public int failures;
        public StringBuilder report;
    }
}
