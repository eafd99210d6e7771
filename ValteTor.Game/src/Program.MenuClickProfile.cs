/*
 * Names a menu click profile with its pixel width and height.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct MenuClickProfile
    {
        public (string Name, int Width, int Height) profile;
    }
}
