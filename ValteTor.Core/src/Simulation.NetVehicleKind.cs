namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Shared vehicles by their network index, the order LocalVehicleIndex uses.
    /// </summary>
    private enum NetVehicleKind
    {
        Helicopter,
        Rocket,
        Balloon,
        Boat,
        RailDrive,
        Plane,
    }
}
