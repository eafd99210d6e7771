namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Vehicle indices of the two aircraft, as LocalVehicleIndex numbers them.
    /// </summary>
    private static class AircraftKind
    {
        public const int Helicopter = 0;
        public const int Airplane = 5;
    }
}
