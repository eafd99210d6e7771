/*
 * The name, dpi, width and height of a UI audit profile.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct UiAuditView
    {
        public (string Name, int Dpi, int Width, int Height) size;
    }
}
