using System.Text.Json;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// A town resident: its torso model, home spot, patrol corners and what it may do.
    /// </summary>
    public sealed record RealTownResident(int Torso, Vector3 Home, Vector2[] Corners, bool Sweeps, bool Doll, bool Rides)
    {
        /// <summary>
        /// Defaults to an empty array rather than null, so callers can loop over it without a null
        /// check.
        /// </summary>
        public int[] Instances { get; init; } = [];
        /// <summary>
        /// This and CanSit default to true, so an initializer that leaves them out turns them on.
        /// </summary>
        public bool HasStoryRig { get; init; } = true;
        public Vector3 Hip { get; init; }
        public bool CanSit { get; init; } = true;
    }

    /// <summary>
    /// What a resident is doing and where it is headed, worded for display.
    /// </summary>
    public readonly record struct RealTownResidentPurpose(
        int Building, int Figure, int Vehicle, string Name, string Role, string Doing, string Destination,
        string Reason, string Next, Vector3 Position, Vector3 DestinationPosition, bool Moving, bool AtDestination);

    private sealed class ResidentSlot
    {
        public int Building, Figure, Phase;
        /// <summary>
        /// These start at -1 rather than 0, so a new slot never points at index 0 of any list.
        /// </summary>
        public int Vehicle = -1, Train = -1, Car = -1;
        /// <summary>
        /// The null! values only silence the compiler; whoever creates a slot must set these before
        /// they are read.
        /// </summary>
        public RealTownResident Of = null!;
        public Vector3 Home;
        public string Name = null!, Role = null!, Station = null!, Reason = null!;
        public bool Dynamic;
    }

    /// <summary>
    /// One seat of a ride car: where it is, which way it faces and whether it is taken.
    /// </summary>
    public readonly record struct RealTownRideSeat(Vector3 At, Vector3 Facing, bool Taken);

    /// <summary>
    /// How one part of a ride moves: its parent part, the kind of motion, the pivot and axis it
    /// moves about, and the motion's parameters.
    /// </summary>
    public sealed record RealTownRideMotion(
        int Parent,
        int Kind,
        Vector3 Pivot,
        Vector3 Axis,
        Vector3 Params
    )
    {
        /// <summary>
        /// Fixed is 0, so a Kind left at its default value means Fixed.
        /// </summary>
        public const int Fixed = 0, Spin = 1, Swing = 2, Lift = 3, Hang = 4, Drop = 5, Roam = 6;
    }

    public sealed partial record RealTownRideCar(
        Vector3 Centre,
        Vector3 Forward,
        int[] Instances)
    {
        public RealTownRideSeat[] Seats { get; init; } = [];
        /// <summary>
        /// A car built without a Motion has null here.
        /// </summary>
        public RealTownRideMotion? Motion { get; init; }
    }
}
