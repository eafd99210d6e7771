/*
 * Counts the failures found while walking through screens.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct ScreenWalk
    {
        public int failures;
    }
}
