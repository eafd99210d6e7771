using System.Numerics;

namespace ValteTor.Core;

/// <summary>What a player at the controls of a town crane or boat is in, and where one may stand.</summary>
public sealed partial class World : IBlockSink
{
    /// <summary>Half the side of the footprint a standing player needs.</summary>
    private const float WalkableHalfWidth = 0.3f;

    /// <summary>Whether the player operates one of the town's cranes.</summary>
    public bool IsRealTownCrane(int pilot)
        => pilot > 0 && _traffic.Count > 0 && PilotCar(pilot)?.Crane != null;

    /// <summary>Whether the crane the player operates turns round its foot (else it runs on rails).</summary>
    public bool IsRealTownSlewingCrane(int pilot)
        => pilot > 0 && _traffic.Count > 0 && PilotCar(pilot)?.Crane?.Slews == true;

    /// <summary>Whether the vehicle slot of a town building is a crane one can operate.</summary>
    public bool IsRealTownCraneAt(int building, int vehicle)
    {
        var plan = BrickRealTownPlan.Buildings;
        return building >= 0 && building < plan.Length && vehicle >= 0
            && ImportedCraneOf(plan[building].Model, vehicle) != null;
    }

    /// <summary>The motion of the boat the player sails: stern, heading, speed, size, engine and any knock.</summary>
    public bool TryGetSailingRealTownBoat(int pilot, out RealTownBoatMotion motion)
    {
        motion = default;
        var car = pilot > 0 && _traffic.Count > 0 ? PilotCar(pilot) : null;
        if (car == null || !car.Boat) return false;
        motion = new RealTownBoatMotion(car.Centre - car.Forward * car.HalfLength, car.Forward,
            car.Forward * car.Speed, car.HalfLength, car.HalfWidth, car.Engine, car.Bump, car.BumpAt);
        return true;
    }

    /// <summary>How far the boat the player sails leans over, in radians.</summary>
    public bool TryGetRealTownBoatHeel(int pilot, out float heel)
    {
        heel = 0f;
        var car = pilot > 0 && _traffic.Count > 0 ? PilotCar(pilot) : null;
        if (car == null || !car.Boat) return false;
        heel = car.Roll;
        return true;
    }

    /// <summary>
    /// The highest floor a player could stand on at a point, at or below <paramref name="maximumY"/>
    /// (parts, the town and the venues); <paramref name="minimumY"/> when there is none.
    /// </summary>
    public float PartWalkableHeight(Vector2 at, float maximumY, float minimumY)
    {
        var half = new Vector2(WalkableHalfWidth);
        return PartSupportHeight(at - half, at + half, maximumY, minimumY) ?? minimumY;
    }
}
