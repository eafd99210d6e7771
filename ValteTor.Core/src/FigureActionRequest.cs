/*
 * Immutable value record for a sequenced figure action, carrying the actor's position.
 */
using System.Numerics;

namespace ValteTor.Core;

public readonly record struct FigureActionRequest(
    int Sequence,
    int FigureIndex,
    int ActionIndex,
    int LocalSlot,
    Vector3 ActorPosition);
