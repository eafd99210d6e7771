/*
 * Collects the failure messages of a story check.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct StoryCheckScope
    {
        public List<string> failures;
    }
}
