/*
 * Declares immutable value records for ride input, per-peer ride replies and world attraction
 * placement. As record structs, two instances with equal fields compare equal.
 */
using System.Buffers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ValteTor.Core
{
    public readonly record struct NetThemeParkRideInput(int Local, int Sequence, int Action, Vector3 Position);

    public readonly record struct NetThemeParkRideReply(
        int Peer, int Local, int Sequence, bool Accepted, Vector3 Position);

    public readonly record struct NetWorldAttractionSite(
        string Id, int X, int BaseY, int Z, int QuarterTurns);
}
