/*
 * Declares the types World uses for town traffic, walkers and shop visits. Read-only record
 * structs describe one car or walker at a moment, and private mutable classes hold per-vehicle and
 * per-visit state across updates.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    public sealed partial record RealTownDriverSeat;

    /// <summary>
    /// Rolled, RiderAway, Pitch and Roll have defaults, so callers may pass only the first four
    /// values. Speed sits outside the positional list, so it is set with an initializer and is left
    /// out of Deconstruct, yet it still counts in equality.
    /// </summary>
    public readonly record struct RealTownCar(
        int Building,
        int Vehicle,
        Vector3 Position,
        float Yaw,
        float Rolled = 0f,
        bool RiderAway = false,
        float Pitch = 0f,
        float Roll = 0f)
    {
        /// <summary>How fast the car drives along its street, in metres per second.</summary>
        public float Speed { get; init; }
    }

    /// <summary>
    /// A reference type with public fields, so every holder of an instance sees the same changes.
    /// Most fields start at zero, false or null, but Air and Y have their own start values.
    /// </summary>
    private sealed class TownTraffic
    {
        public int Air = -1;
        public int Building, Vehicle, Street;
        public bool Bus;
        public int Pilot;
        public bool Taken, Parked, HasWaiting;
        public float Idle;
        public Vector3 Waiting;
        public ImportedCrane? Crane;
        public Vector2 CraneHome, CraneHomeForward;
        public HashSet<int>? CraneParts;
        public float Hold;
        public bool Flies, Heli;
        public float Lever;
        public float Engine;
        public float Climb;
        public float Y = 41.2f;
        public float Pitch, Roll;
        public float YawRate, PitchRate, RollRate;
        public Vector3 AirVelocity;
        public object? AircraftBoundsSource, AircraftRotationSource;
        public bool AircraftBoundsReady, AircraftRotationReady;
        public float AircraftBoundsPitch, AircraftBoundsRoll, AircraftRotationPitch,
            AircraftRotationRoll, AircraftRotationYaw;
        public Vector3 AircraftBoundsMin, AircraftBoundsMax;
        public (Vector3 Min, Vector3 Max)[]? AircraftRotationBounds;
        public object? AircraftContactsSource;
        public Vector3[]? AircraftGroundContacts;
        public bool Boat;
        public float Slip;
        public float Trim;
        public float Heel;
        public float Heave;
        public float SwellFade;
        public float Bump;
        public double BoatClock;
        public Vector2 BumpAt;
        public bool Brigade;
        public Vector2 Stick;
        public float Lane;
        public float HalfLength;
        public float HalfWidth;
        public float Height;
        public float Cruise;
        public float Distance;
        public float Speed;
        public Vector2 Centre, Forward, WedgeAnchor;
        public float WedgeSeconds;
    }

    public readonly record struct RealTownWalker(
        int Building, int Vehicle, Vector3 Position, float Yaw, bool Moving, float Phase,
        int Colour);

    /// <summary>
    /// As a readonly record struct, a stop is copied by value and cannot be edited in place. To
    /// change VisitState.Stop, assign a new value, for example with a with expression.
    /// </summary>
    private readonly record struct ShopStop(
        float Distance, int Door, Vector3 Front, Vector3 Inside, float Side);

    private sealed class VisitState
    {
        public Visit State;
        public float NextVisit, StopAt, Timer, Phase;
        public float PathFrom, PathTo;
        public ShopStop Stop;
        public Vector3 Walker, Seat;
        public float Yaw;
        public bool Leg2;
    }
}
