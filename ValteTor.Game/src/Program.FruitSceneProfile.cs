/*
 * Wraps one render profile: a name with its width and height.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct FruitSceneProfile
    {
        public (string Name, int Width, int Height) profile;
    }
}
