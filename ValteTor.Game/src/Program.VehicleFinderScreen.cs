/*
 * Holds the screen profile for the finder captures: its name, width and height.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct VehicleFinderScreen
    {
        public (string Name, int Width, int Height) profile;
    }
}
