/*
 * Planetary snapshots go into a FIFO queue instead of a newest-only slot, so each one is
 * delivered. The queue shares _lock with ordinary snapshots, and planetary input uses the same
 * send queue.
 */
using System.Collections.Generic;
using System.IO;

namespace ValteTor.Core;

public sealed partial class NetClient
{
    private readonly Queue<NetPlanetarySnapshot> _planetSnapshots = new();

    private void ReceivePlanetary(NetPlanetarySnapshot s)
    {
        lock (_lock)
        {
            // A 257th pending snapshot throws, and ReadLoop treats that as a protocol error and
            // disconnects permanently.
            if (_planetSnapshots.Count >= 256) throw new InvalidDataException("planet snapshot backlog");
            _planetSnapshots.Enqueue(s);
        }
    }

    public NetPlanetarySnapshot ConsumePlanetarySnapshot()
    {
        lock (_lock) return _planetSnapshots.Count == 0 ? null : _planetSnapshots.Dequeue();
    }

    public bool SendPlanetaryInput(NetPlanetaryInput input)
        => Connected && _running && EnqueueFrame(NetIO.EncodeMsg(NetMsg.PlanetaryInput, w => NetIO.WritePlanetaryInput(w, input)));
}
