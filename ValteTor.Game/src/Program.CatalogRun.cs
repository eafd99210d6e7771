/*
 * Counts the missing entries found during one catalog run.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct CatalogRun
    {
        public int missing;
    }
}
