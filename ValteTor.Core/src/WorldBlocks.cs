#nullable enable
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;
public sealed partial class World : IBlockSink
{
    /// <summary>A painted box on a real Brick Hustle train. Unlike the base BoxModels used for rail
    /// riders, these are world blocks, so players, projectiles, and splash damage collide with the
    /// cab and carriages exactly like any other build instead of phasing through as fake meshes.</summary>
    public sealed partial record RealTownRideCar;
    /// <summary>One built night ride. Every instance stays editable; the runtime simply moves the car group.</summary>
    public sealed record RealTownRide(Vector3[] Path, RealTownRideCar[][] Trains)
    {
        /// <summary>Type 2 is a non-stop aerial tramway; Type 3 is the Harry Potter style moving-
        /// scenery sim. Older generated rides with unset modes default to gravity.</summary>
        public const int Coaster = 0, Cruise = 1, Cable = 2, Motion = 3, Lift = 4, Shuttle = 5, Vehicle = 6, Monorail = 7;
        /// <summary>
        /// Holds one of the Coaster, Cruise, Cable, Motion or Lift constants above; an unset value
        /// reads as 0, which is Coaster.
        /// </summary>
        public int Mode { get; init; }
        public bool Hang { get; init; }
        public float Speed { get; init; }
        public float Run { get; init; }
        public float Load { get; init; }
        /// <summary>
        /// Starts as an empty array rather than null, so a ride with no extra stops can be walked
        /// without a null check.
        /// </summary>
        public Vector3[] Stops { get; init; } = [];
        /// <summary>
        /// Null means the ride has no separate entrance point.
        /// </summary>
        public Vector3? Entrance { get; init; }
        public Vector3? Exit { get; init; }
    }
    /// <summary>One big deterministic twenty-minute town-walking robbery. States used by the
    /// private gameplay layer are deliberately integers, keeping the Core API dependency-free.</summary>
    public readonly record struct TownRobbery(int Robber, string Name, string Place, string Loot, bool Caught, bool ByPlayer, Vector3 At, float Seconds);
    /// <summary>Authored model studs, car-local metres for the generated transparent BoxModel.</summary>
    public readonly record struct RealTownRideCarPose(int Building, int Train, int Car, Vector3 Position, Vector3 Forward)
    {
        /// <summary>
        /// Defaults to world up, so a pose built without setting Up is treated as an upright car.
        /// </summary>
        public Vector3 Up { get; init; } = Vector3.UnitY;
    }

    private sealed class RideTrain
    {
        public float Distance, Speed, Wait;
        /// <summary>
        /// Declared non-null but left null until set after construction; reading them earlier
        /// throws.
        /// </summary>
        public float[] Offsets = null!, Heights = null!;
        public float Moved;
    }

    private sealed class RideRider
    {
        public int Rider, Train, Car, Seat;
        public float From;
        public bool Moved;
    }
    private sealed class RideState
    {
        public int Building, Quarter;
        /// <summary>
        /// Declared non-null but left null until set after construction.
        /// </summary>
        public string Model = null!;
        public Vector3 Origin;
        public RealTownRide Ride = null!;
        public Vector3[] Points = null!;
        /// <summary>
        /// Expected to run parallel to Points, one value per path point.
        /// </summary>
        public float[] Along = null!;
        public float Length;
        public float Station;
        public RideTrain[] Trains = null!;
        public readonly List<RideRider> Riders = [];
        public bool Level;
        public float[] Stops = null!;
        public Vector3? Entrance, Exit;
        public Vector3[] ImportedPlatforms = null!;
        public BrickRealTownPlan.ImportedTrainDefinition? Imported;
        public RideState? ImportedLeader;
        /// <summary>
        /// Left null until set after construction, like the other imported arrays.
        /// </summary>
        public RideState[] ImportedMembers = null!;
        public float[] ImportedBogieFront = null!;
        public float[] ImportedBogieRear = null!;
        public Vector3[] ImportedBogieReferenceRear = null!;
        public Vector3[] ImportedBogieReferenceAxis = null!;
        public int Mode => Ride.Mode;
        public bool Motion => Ride.Mode == RealTownRide.Motion;
        public RealTownRideCar Car(int train, int car) => Ride.Trains[train][car];
        public bool Running, PosePending;
        public float Clock, Wait, PoseU;
        public System.Numerics.Matrix4x4[] Movers = null!;
    }
    private readonly partial record struct ShoppingResident(string Name, string Shop, bool Worker);
    /// <summary>
    /// A plain value record, so two instances with the same strings compare equal.
    /// </summary>
    public readonly record struct RealTownRideWords(string Emoji, string Name, string Board, string Noun);
    private sealed class TownRobber
    {
        /// <summary>
        /// Starts at -1 and Stage at 0, so a new robber holds no cell yet.
        /// </summary>
        public int Cell = -1, Stage;
        public float Jail;
        /// <summary>
        /// Either actor may be null.
        /// </summary>
        public LifeActor? Runner, Prisoner;
    }
}
