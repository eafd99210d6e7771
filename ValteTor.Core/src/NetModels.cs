/*
 * Immutable value records sent over the network: a figure action's result for a peer, and a figure
 * car's owner, position, yaw and speed.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;

namespace ValteTor.Core;

public readonly record struct NetFigureActionResult(int PeerSlot, int Sequence, bool Accepted, string Message);

public readonly record struct NetFigureCarState(int FigureIndex, int OwnerPeer, int OwnerLocal,
    Vector3 Pos, float Yaw, float Speed);
