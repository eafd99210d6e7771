/*
 * Immutable value records for a sequenced car position reply with an acceptance flag, and a
 * visitor encounter snapshot.
 */
using System.Numerics;

namespace ValteTor.Core;

public readonly record struct NetFigureCarReply(int Peer, int Local,
    int Sequence, Vector3 Pos, bool Accepted);

/// <summary>
/// Counts is an array, so record equality compares its reference, not its contents.
/// </summary>
public readonly record struct NetFigureVisitorEncounterState(int Peer,
    int LocalSlot, ulong FoundMask, int[] Counts, int EventSequence,
    int LastIndex, int LastWorldSequence);
