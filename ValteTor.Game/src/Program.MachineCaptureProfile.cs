/*
 * Names a capture profile with its pixel width and height.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct MachineCaptureProfile
    {
        public (string Name, int Width, int Height) profile;
    }
}
