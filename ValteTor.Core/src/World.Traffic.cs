/*
 * Decides which vehicle a building door belongs to, and which vehicle a walker at a given position
 * may board. Boarding looks at live traffic entries first and parked homes second. A generation
 * stamp keeps a vehicle that is already out in traffic from also being offered at its parked home.
 * The parked-home list and its index are cached per vehicle table and town install.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World
{
    /// Tells whether a door of a building belongs to the given vehicle
    /// of that building's model.
    public bool IsRealTownVehicleDoor(
        int doorKey, int building, int vehicle)
    {
        // A door key packs building and door as building × 1024 + door index. For example, key
        // 2050 gives building 2 (2050 / 1024) and door 2 (2050 % 1024). A key whose quotient
        // points at another building is refused.
        var buildings = BrickRealTownPlan.Buildings;
        if (doorKey < 0 || building < 0 ||
            building >= buildings.Length ||
            doorKey / 1024 != building)
            return false;
        var doors = RealTownModelDoors;
        var vehicles = RealTownTrafficVehicles;
        if (doors is null || vehicles is null ||
            !doors.TryGetValue(
                buildings[building].Model, out var modelDoors) ||
            doorKey % 1024 >= modelDoors.Length ||
            !vehicles.TryGetValue(
                buildings[building].Model, out var modelVehicles) ||
            vehicle < 0 || vehicle >= modelVehicles.Length)
            return false;
        var door = modelDoors[doorKey % 1024];
        var target = modelVehicles[vehicle];
        // If the door shares any part instance with the vehicle, that decides the match; otherwise
        // the door is tested by its position.
        foreach (int instance in door.Instances)
            if (Array.IndexOf(target.Instances, instance) >= 0)
                return true;
        // In the fallback, the door centre must lie horizontally within half the vehicle's larger
        // footprint side plus 0.3, and vertically within Size.Y either side of the vehicle centre.
        // For a vehicle 4 by 2 in footprint, this accepts doors up to 2.3 away horizontally.
        var doorCentre = (door.Min + door.Max) * 0.5f;
        return Vector2.Distance(
            new Vector2(doorCentre.X, doorCentre.Z),
            new Vector2(target.Centre.X, target.Centre.Z)) <
            MathF.Max(target.Size.X, target.Size.Z) * 0.5f + 0.3f &&
            doorCentre.Y > target.Centre.Y - target.Size.Y &&
            doorCentre.Y < target.Centre.Y + target.Size.Y;
    }

    /// Finds the nearest unpiloted vehicle, moving or parked, that can be
    /// boarded from the given feet position.
    public bool TryFindDrivableRealTownVehicle(
        Vector3 feet, out int building, out int vehicle,
        out string name)
    {
        // The outputs start at -1 and an empty name, so a building still below zero at the end
        // means no vehicle was in reach.
        building = vehicle = -1;
        name = "";
        EnsureRealTownTraffic();
        var vehicles = RealTownTrafficVehicles;
        if (vehicles is null || PartWorld is null ||
            PartsLayoutVersion < 9)
            return false;
        float nearest = float.MaxValue;
        var buildings = BrickRealTownPlan.Buildings;
        var parked = ParkedVehicleHomes(vehicles);
        var marks = _parkedHomeMarks!;
        // Raising the stamp makes every earlier mark stale without clearing the array. Only when
        // the stamp reaches int.MaxValue is the array cleared and counting restarted at 1.
        int stamp = ++_parkedHomeStamp;
        if (stamp == int.MaxValue)
        {
            Array.Clear(marks);
            stamp = _parkedHomeStamp = 1;
        }
        foreach (var actual in _traffic)
        {
            // A live vehicle's parked home is marked before the pilot check, so even a piloted
            // vehicle hides its home from the parked pass below.
            if (_parkedHomeIndex!.TryGetValue(
                ((long)actual.Building << 32) |
                (uint)actual.Vehicle, out int parkedMark))
                marks[parkedMark] = stamp;
            if (actual.Pilot > 0) continue;
            float actualDistance = actual.Crane is { } actualCrane
                ? CraneFootDistance(
                    new Vector2(feet.X, feet.Z), actual.Centre,
                    actual.CraneHomeForward, actualCrane)
                : RectDistance(new Vector2(feet.X, feet.Z),
                    actual.Centre, actual.Forward,
                    actual.HalfLength, actual.HalfWidth);
            // Untaken aircraft use AirBoardReach instead of TownDriveReach. They require the feet
            // to be between 3 below the aircraft's Y and 1.5 above its top. A vehicle with Air
            // equal to 2 is skipped while _planePassengers has entries.
            if (actual.Air >= 0 && !actual.Taken)
            {
                if (actual.Air == 2 &&
                    _planePassengers.Count > 0 ||
                    feet.Y < actual.Y - 3f ||
                    feet.Y > actual.Y + actual.Height + 1.5f)
                    continue;
                if (actualDistance >= AirBoardReach) continue;
            }
            else if (MathF.Abs(feet.Y - actual.Y -
                (actual.Crane?.FloorOffset ?? 0f)) > 2f ||
                actualDistance >= TownDriveReach ||
                RiderAway(actual) && !actual.Taken)
                continue;
            if (actualDistance >= nearest) continue;
            nearest = actualDistance;
            building = actual.Building;
            vehicle = actual.Vehicle;
        }
        // A parked home must beat both the best live candidate and TownDriveReach.
        nearest = MathF.Min(nearest, TownDriveReach);
        for (int i = 0; i < parked.Length; i++)
        {
            var home = parked[i];
            if (MathF.Abs(feet.Y - home.Y -
                (home.Crane?.FloorOffset ?? 0f)) > 2f ||
                marks[i] == stamp) continue;
            // BoardingStep is subtracted from the distance, so a home with a step can be boarded
            // from that much further away.
            float distance = home.Crane is { } parkedCrane
                ? CraneFootDistance(
                    new Vector2(feet.X, feet.Z), home.Centre,
                    home.Forward, parkedCrane)
                : RectDistance(
                    new Vector2(feet.X, feet.Z), home.Centre,
                    home.Forward, home.HalfLength, home.HalfWidth) -
                    home.BoardingStep;
            if (distance >= nearest) continue;
            nearest = distance;
            building = home.Building;
            vehicle = home.Vehicle;
        }
        if (building < 0) return false;
        name = RealTownVehicleName(
            building, vehicles[buildings[building].Model][vehicle]);
        return true;
    }
    private ParkedHome[] ParkedVehicleHomes(
        IReadOnlyDictionary<string, RealTownVehicle[]> vehicles)
    {
        // The cached list is reused only for the same vehicle table instance and the same town
        // install. Otherwise the homes, index and marks are rebuilt together.
        if (_parkedHomes is not null &&
            ReferenceEquals(_parkedHomesFor, vehicles) &&
            _parkedHomesInstall == _townInstall)
            return _parkedHomes;
        var homes = BuildParkedVehicleHomes(vehicles);
        var index = new Dictionary<long, int>(homes.Length);
        // The key puts building in the high 32 bits and vehicle in the low 32 bits. If a pair
        // repeats, TryAdd keeps its first index.
        for (int i = 0; i < homes.Length; i++)
            index.TryAdd(
                ((long)homes[i].Building << 32) |
                (uint)homes[i].Vehicle, i);
        _parkedHomeIndex = index;
        _parkedHomeMarks = new int[homes.Length];
        // The stamp restarts at 0 because the new marks array is all zeros and the next search
        // raises the stamp to 1.
        _parkedHomeStamp = 0;
        return homes;
    }
}
