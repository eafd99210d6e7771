/*
 * Immutable records holding town story decision counts with timing and allocation figures, plus
 * seat, train and ride snapshots; they carry data only.
 */
namespace ValteTor.Core;

public readonly record struct TownStoryDecisionMetrics(
    int EligibleHumans,
    int AssignedStories,
    int NearDecisions,
    int FarDecisions,
    int PendingEvents,
    int ActiveReservations
)
{
    /// <summary>
    /// These init-only values sit outside the positional constructor, so they are set by object
    /// initializer but still count in equality.
    /// </summary>
    public double InitializationMilliseconds { get; init; }
    public long InitializationAllocatedBytes { get; init; }
    public long RosterAllocatedBytes { get; init; }
    public long SelectionAllocatedBytes { get; init; }
    public int OwnRoutines { get; init; }
}

public readonly record struct TownStorySeatState(
    long Actor,
    int Building,
    int Train,
    int Car,
    int Seat,
    bool Committed,
    bool Moved,
    bool Exiting,
    double ReservedAt = 0,
    float From = 0
);

public readonly record struct TownStoryTrainState(
    float Distance,
    float Speed,
    float Wait,
    float Moved
);

/// <summary>
/// Equality compares the Trains array by reference, not element by element.
/// </summary>
public sealed record TownStoryRideState(
    int Building,
    bool Running,
    float Clock,
    float Wait,
    TownStoryTrainState[] Trains
);
