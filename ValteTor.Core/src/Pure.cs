/*
 * Declares immutable value records for a town figure's current purpose, its story identity and a
 * snapshot of its routine state, with positions held as System.Numerics vectors.
 */
using System.Numerics;

namespace ValteTor.Core;

public readonly record struct TownLifePurpose(string Title, string Destination, string Doing, string Why, string Next,
    Vector3 Point, bool AtDestination, int Visits);

public readonly record struct TownStoryIdentity(int Building, int Figure, int Torso, int Vehicle = -1) {
    /// <summary>
    /// Shifts Building up 24 bits and ORs in Torso as unsigned, leaving Figure and Vehicle out of
    /// the key; for example, Building 2 and Torso 5 give 33554432 | 5 = 33554437.
    /// </summary>
    public long Key => (long)Building<<24 | (uint)Torso;
}


public readonly record struct TownStoryRoutineState(TownStoryIdentity Identity, int Story, int Step, int Cycle,
    TownStoryStage Stage, TownStoryAction Action, Vector3 Position, Vector3 Home, bool Visible, bool Entered,
    bool Blocked, bool PhysicalReady, bool Near, double StepStarted, double StepDue, int Door, int RideBuilding,
    int QueuePlace, bool Seated, bool SeatCommitted, bool SeatMoved, int PropsDown, string Name, string Job, string District,
    bool OwnRoutine, float RouteLength);
