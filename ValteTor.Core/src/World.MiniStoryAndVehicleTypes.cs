/*
 * Declares the nested types that World keeps for mini stories and for vehicles that come from the
 * real-town content. The mini-story types are mutable field bags. Concert requests and props point
 * back to the MiniStoryState that owns them. RealTownVehicle records each model's centre and
 * facing direction, and turns a target position and angles into a placement matrix.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    private readonly partial record struct ShoppingResident
    {
        /// <summary>
        /// The backing field is seeded from the positional Worker value, so an object initializer
        /// can still replace it through init.
        /// </summary>
        private readonly bool _worker = Worker;
        public bool Worker { get => _worker; init => _worker = value; }

        /// <summary>
        /// Outputs come in the order Name, Shop, Worker, which lets a resident be deconstructed
        /// positionally into three variables.
        /// </summary>
        public void Deconstruct(out string Name, out string Shop, out bool Worker)
        {
            Name = this.Name;
            Shop = this.Shop;
            Worker = this.Worker;
        }
    }

    private readonly record struct MiniPortal(int Door, Vector3 Centre, Vector3 Normal, Vector3 Floor, int[] Parts);

    private sealed class MiniStoryState
    {
        public TownStoryIdentity Id;
        public RealTownResident Source;
        public LifeActor Life;
        public LifeActor? Dog;
        public TownMiniStoryOwnedProp[] Props = [];
        public int Story;
        public int Step;
        public int Cycle;
        public int PortalLeg;
        public int BlockedTries;
        public string Job = "", Name = "", District = "";
        public int Door = -1;
        public TownMiniStoryCapability Capabilities;
        public int RideBuilding = -1;
        public int SeatSpot = -1;
        public Vector3 Home, At, Up = Vector3.UnitY, Forward, PortalOutside, PortalInside;
        public Vector3 WalkOffset;
        public Vector3[] Route = [];
        public float[] Along = [];
        public float S, FromS, ToS;
        public float PropFloorDrop = .40f, RideHipHeight = .80f;
        /// <summary>
        /// Length is the last entry of Along, or 0 when the array is empty; for example, Along {0,
        /// 3, 7.5} gives 7.5.
        /// </summary>
        public float Length => Along.Length == 0 ? 0 : Along[^1];
        public float Distance, WalkStall;
        public double Started, Due, Last;
        public bool Entered, Assigned, Visible = true, Blocked, HasEvent, PhysicalReady, OwnRoutine;
        public bool RideOutOfReach;
        public long Companion = -1, LastNearTick = -1, Schedule;
        public int StrollTries;
        public Vector3 StrollGoal;
        public bool StrollFound;
        public TownStoryStage Stage = TownStoryStage.Ready;
        public TownStoryAction Action = TownStoryAction.Walk;
    }

    private sealed class MiniConcertRequest
    {
        public MiniStoryState State = null!;
        public float Seconds;
        public double Expires;
        public double Until;
        public bool Playing;
        public int Dancers;
    }

    private sealed class MiniProp
    {
        public MiniStoryState Owner = null!;
        public int Index;
        public TownStoryPropPhase Phase = TownStoryPropPhase.Held;
        public Vector3 Anchor;
        public double Started, Ends, PlacementRetryAt;
    }

    /// <summary>Tiny NPC-only seat occupancy.</summary>
    private sealed class MiniNpcSeat
    {
        public long Actor;
        public RideState Ride;
        public int Train, Car, Seat;
        public float From;
        public bool Committed, Moved, Exiting;
        public double ReservedAt;
    }

    private readonly record struct ToyStoryResident(string Name, string Role, string Station, string Reason,
        string WalkingDoing, string WaitingDoing, string Next);

    /// <summary>Stable copy of the models on the world-map side of the real-content bridge.</summary>
    public sealed record RealTownVehicle(int Kind, bool Parked, Vector3 Centre, Vector2 Forward,
        Vector3 Size, int[] Instances)
    {
        /// <summary>
        /// Kind is compared against these constants: Sails is true only for Boat, and Flies only
        /// for Plane or Helicopter.
        /// </summary>
        public const int Car = 0, Bicycle = 1, Plane = 2, Helicopter = 3, Bus = 4, Boat = 5, Life = 6, Horse = 7;
        public bool Sails => Kind == Boat;
        public bool Flies => Kind is Plane or Helicopter;
        public bool Rider { get; init; }
        public (int Model, Vector3 Offset, float Radius)[] Wheels { get; init; } = [];
        public int RiderColour { get; init; }
        public RealTownDriverSeat DriverSeat { get; init; } = null!;
        public (Vector3 Min, Vector3 Max)[] AircraftPartBounds { get; init; } = [];
        /// <summary>
        /// This is Forward turned a quarter turn in the ground plane; for example, Forward (0, 1)
        /// gives an axle of (1, 0, 0).
        /// </summary>
        public Vector3 HomeAxle => new(Forward.Y, 0, -Forward.X);
        /// <summary>
        /// Yaw is measured from the +Y direction of Forward, so (0, 1) gives 0 and (1, 0) gives
        /// π/2.
        /// </summary>
        public float HomeYaw => MathF.Atan2(Forward.X, Forward.Y);
        public Matrix4x4 Move(Vector3 position, float yaw, float pitch = 0, float roll = 0)
        {
            // With no tilt, the matrix moves Centre to the origin, turns by the difference between
            // the target yaw and HomeYaw, then moves to position; when yaw equals HomeYaw, only
            // the translation remains.
            if (pitch == 0 && roll == 0)
                return Matrix4x4.CreateTranslation(-Centre) *
                    Matrix4x4.CreateRotationY(yaw - HomeYaw) *
                    Matrix4x4.CreateTranslation(position);
            // System.Numerics applies these from left to right: first the home yaw is undone, then
            // roll about Z and negated pitch about X are applied while the model faces its neutral
            // direction, then the full yaw is applied.
            return Matrix4x4.CreateTranslation(-Centre) *
                Matrix4x4.CreateRotationY(-HomeYaw) * Matrix4x4.CreateRotationZ(roll) *
                Matrix4x4.CreateRotationX(-pitch) * Matrix4x4.CreateRotationY(yaw) *
                Matrix4x4.CreateTranslation(position);
        }
    }

    public sealed partial record RealTownDriverSeat(int Style, int Posture, bool SetFigure, Vector3 Hips, Vector3 Grip)
    {
        /// <summary>
        /// Nobody sits well outside the 0 to 3 range of the other constants.
        /// </summary>
        public const int Sit = 0, Stand = 1, Straddle = 2, Ride = 3, Nobody = 255;
    }
}
