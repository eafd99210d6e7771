/*
 * Holds the local player count for the landing-hint check, which is one here.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct VehicleFinderSetup
    {
        public int players;
    }
}
