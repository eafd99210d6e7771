/*
 * Holds one named width-and-height profile for cake renders.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct CakeProfile
    {
        public (string Name, int Width, int Height) profile;
    }
}
