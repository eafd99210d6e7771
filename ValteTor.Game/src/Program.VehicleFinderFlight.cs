/*
 * Holds the flying vehicle number for the landing-hint check; the smoke run sets 5.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct VehicleFinderFlight
    {
        public int flyingVehicle;
    }
}
