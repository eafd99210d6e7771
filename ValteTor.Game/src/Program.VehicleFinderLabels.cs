/*
 * Holds the report prefix and the vehicle name that the landing-hint check reports with.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct VehicleFinderLabels
    {
        public string flightPrefix;
        public string vehicleName;
    }
}
