namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>The model of the river boat that sails the harbour.</summary>
    public const string RealTownBoatModel = "library-6542-1";

    /// <summary>The installed vehicle a town car is, or null when its model lists no such vehicle.</summary>
    public static RealTownVehicle? RealTownVehicleOf(RealTownCar car)
    {
        var plan = BrickRealTownPlan.Buildings;
        if (RealTownModelVehicles is not { } fleets || car.Building < 0 || car.Building >= plan.Length
            || !fleets.TryGetValue(plan[car.Building].Model, out var vehicles)
            || car.Vehicle < 0 || car.Vehicle >= vehicles.Length) return null;
        return vehicles[car.Vehicle];
    }
}
