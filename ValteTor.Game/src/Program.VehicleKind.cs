using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Names for the kind numbers of the real town's vehicle models (<see cref="World.RealTownVehicle"/>),
    /// as the look and probe tools test them.
    /// </summary>
    private static class VehicleKind
    {
        /// <summary>The town's aircraft are all propeller planes, so both names mean the plane kind.</summary>
        internal const int Airplane = World.RealTownVehicle.Plane;
        internal const int PropellerAircraft = World.RealTownVehicle.Plane;
        internal const int Bus = World.RealTownVehicle.Bus;
        internal const int Boat = World.RealTownVehicle.Boat;
        /// <summary>Entries of a fleet that are townsfolk models rather than vehicles with a driver.</summary>
        internal const int TownLife = World.RealTownVehicle.Life;
    }
}
