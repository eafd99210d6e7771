using System.Numerics;

namespace ValteTor.Core;

/// <summary>Peer and local ids of one actor.</summary>
public readonly record struct PlanetaryPeerActor(byte Peer, byte Local);

/// <summary>Replicated state of one planetary actor.</summary>
public sealed record NetPlanetaryActor(PlanetaryPeerActor Id, PlanetVector Position, PlanetVector Velocity,
    Quaternion View, byte Flags, int ActionSequence, PlanetFlightInput Controls, NetRemotePlayer Appearance)
{
    /// <summary>
    /// Bit 0 of Flags marks the actor as mounted; other bits are read elsewhere.
    /// </summary>
    public bool Mounted => (Flags & 1) != 0;
    /// <summary>
    /// -1 means the actor is not in a rocket.
    /// </summary>
    public int RocketIndex { get; init; } = -1;
    public int PlacementSequence { get; init; }
    /// <summary>
    /// Null leaves the up direction unset.
    /// </summary>
    public PlanetVector? Up { get; init; }
}

/// <summary>Seat of an actor in a rocket.</summary>
public readonly record struct NetPlanetarySeat(PlanetaryPeerActor Actor, byte RocketIndex);
