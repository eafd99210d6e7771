/*
 * Records whether a UI audit draws in split screen.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct UiAuditLayout
    {
        public bool split;
    }
}
