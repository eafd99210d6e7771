/*
 * Declares the replicated mini-game data: a request with a sequence and kind, a per-peer result
 * with acceptance and message, per-participant score and progress, and the round state.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

public readonly record struct NetMiniGameRequest(int Sequence, NetMiniGameKind Kind);
public readonly record struct NetMiniGameRequestResult(int Peer, int Sequence, bool Accepted, string Message);

public readonly record struct NetMiniGameParticipant(int Id, float Score, int Progress, bool Found);

/// <summary>Replicated mini-game state.</summary>
public sealed class NetMiniGameState
{
    public int RoundId, WinnerId, SeekerId, Total, Found;
    public NetMiniGameKind Kind;
    public bool Active;
    public float Countdown, Timer, Radius, Cooldown;
    public Vector3 Center, Goal;
    /// <summary>
    /// Hint is nullable, so a state can carry no hint at all.
    /// </summary>
    public Vector3? Hint;
    public string Result = "";
    public List<Vector3> Targets = new();
    public List<NetMiniGameParticipant> Participants = new();
}
