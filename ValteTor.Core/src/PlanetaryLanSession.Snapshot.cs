using System.Numerics;

namespace ValteTor.Core;

/// <summary>What the host sends one peer each tick: the world it must match, the rockets and their
/// pilots, who sits where, the actors near the peer's own, and the next slice of planet edits.</summary>
public sealed partial class PlanetaryLanSession
{
    /// <summary>The most planet edits one snapshot carries; the rest follow in later snapshots.</summary>
    private const int SnapshotEditLimit = 4096;

    private NetPlanetarySnapshot CaptureSnapshot(int peer, double radius)
    {
        if (!_peers.TryGetValue(peer, out PeerSync? sync))
            _peers[peer] = sync = new() { Initial = _runtime.Universe.CaptureEdits(), Cursor = _journalBase + _journal.Count };
        // A peer whose journal position was trimmed away starts over with a full reset.
        if (!sync.Reset && sync.Cursor < _journalBase)
            _peers[peer] = sync = new() { Initial = _runtime.Universe.CaptureEdits(), Cursor = _journalBase + _journal.Count, EditAck = sync.EditAck };

        NetPlanetarySnapshot snapshot = new()
        {
            Seed = _simulation.WorldSeed,
            Baseline = _simulation.World.GeneratedBaselineFingerprint,
            Edition = _simulation.Edition,
            PartsLayoutVersion = _simulation.PartsLayoutVersion,
            SpaceRegions = _simulation.World.ExportSpaceRegions(),
            Rocket = _runtime.SharedRocket.Snapshot,
            Pilot = Pilot,
            Fleet = [.. _runtime.Rockets.Select(ship => ship.Snapshot)],
            Pilots = [.. _pilots],
            EditAck = sync.EditAck,
        };
        foreach (PlanetaryPeerActor occupant in _occupants)
        {
            snapshot.Occupants.Add(occupant);
            snapshot.Seats.Add(new NetPlanetarySeat(occupant, (byte)ShipIndex(occupant)));
        }

        // The peer sees its own actors, everyone seated and every actor within the radius of one
        // of its own; without an actor of its own yet, it sees everyone.
        var own = _actors.Values.Where(a => a.Id.Peer == peer).Select(a => a.Position).ToArray();
        foreach (NetPlanetaryActor actor in _actors.Values.OrderBy(a => a.Id.Peer).ThenBy(a => a.Id.Local))
        {
            if (snapshot.Actors.Count >= 256) break;
            bool near = own.Length == 0 || actor.Id.Peer == peer || _occupants.Contains(actor.Id)
                        || own.Any(p => PlanetVector.Distance(p, actor.Position) <= radius);
            if (near) snapshot.Actors.Add(actor);
        }
        LastSentActorCount = snapshot.Actors.Count;

        if (_simulation.Edition == WorldEdition.Parts && World.RealTownResidentsInstalled)
        {
            Span<Vector3> viewers = stackalloc Vector3[4];
            int count = 0;
            foreach (PlanetVector position in own)
                if (count < viewers.Length && _runtime.Legacy.TryToOriginal(position, out Vector3 original, out _))
                    viewers[count++] = original;
            snapshot.TownStories = _simulation.World.CaptureTownStoryNetworkState(viewers[..count]);
        }

        if (sync.Reset)
        {
            // The peer's world is rebuilt from the full edit list, a slice at a time; the first
            // slice tells it to start over.
            PlanetEdit[] initial = sync.Initial ?? [];
            snapshot.ResetEdits = sync.Offset == 0;
            int take = Math.Min(SnapshotEditLimit, initial.Length - sync.Offset);
            snapshot.Edits.AddRange(initial.AsSpan(sync.Offset, take).ToArray());
            sync.Offset += take;
            snapshot.EditRemaining = initial.Length - sync.Offset;
            if (snapshot.EditRemaining == 0) { sync.Reset = false; sync.Initial = null; sync.Offset = 0; }
        }
        else
        {
            // After the reset the peer gets the journal from its cursor on.
            int from = (int)(sync.Cursor - _journalBase);
            int take = Math.Min(SnapshotEditLimit, _journal.Count - from);
            snapshot.Edits.AddRange(_journal.GetRange(from, take));
            sync.Cursor += take;
            snapshot.EditRemaining = _journal.Count - from - take;
        }
        return snapshot;
    }
}
