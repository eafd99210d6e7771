/*
 * Copies brick activity state (the disco timer, counters, projectile views, per-station results
 * and per-player replies) into a network snapshot on the sending side, and rebuilds it from one on
 * the client. Each capture gets a new revision number. The client checks every limit and every
 * list before it changes any field, so a rejected snapshot leaves local state as it was. After
 * applying a snapshot, only replies addressed to this client's slot are acted on, each at most
 * once. The reset method clears all of this tracking so the next session starts from revision
 * zero.
 */
using System;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    public void CaptureBrickActivities(NetSnapshot snapshot)
    {
        if (snapshot is null) return;
        // In editions without brick parts the lists are still cleared, so a reused snapshot object
        // does not carry old entries forward.
        if (!WorldEditions.UsesBrickParts(Edition))
        {
            snapshot.HasBrickActivities = false;
            snapshot.BrickActivityProjectiles.Clear();
            snapshot.BrickActivityResults.Clear();
            snapshot.BrickActivityReplies.Clear();
            snapshot.BrickDiscoRemaining = 0;
            snapshot.BrickBumperHits = snapshot.BrickRaceLaps = snapshot.BrickSkiersActive = 0;
            return;
        }
        snapshot.HasBrickActivities = true;
        // Pre-increment means the first capture after a reset sends revision 1. The client rejects
        // any revision at or below the last one it applied, so stale and repeated snapshots are
        // dropped.
        snapshot.BrickActivityRevision = ++_brickActivitySnapshotRevision;
        snapshot.BrickDiscoRemaining = _brickDiscoRemaining;
        snapshot.BrickBumperHits = BrickBumperHits;
        snapshot.BrickRaceLaps = BrickRaceLaps;
        snapshot.BrickSkiersActive = BrickSkiersActive;
        snapshot.BrickActivityProjectiles.Clear();
        snapshot.BrickActivityProjectiles.AddRange(_brickProjectileViews);
        snapshot.BrickActivityResults.Clear();
        snapshot.BrickActivityResults.AddRange(_brickActivityResults.Values);
        snapshot.BrickActivityReplies.Clear();
        snapshot.BrickActivityReplies.AddRange(_brickActivityReplies.Values);
    }

    public bool ApplyNetworkBrickActivities(NetSnapshot? snapshot)
    {
        // Every bound is checked before anything is written. For example, a disco timer of 25, a
        // 13th projectile or a negative lap count rejects the whole snapshot.
        if (!LanClientActive || !WorldEditions.UsesBrickParts(Edition) || snapshot is null ||
            !snapshot.HasBrickActivities || !snapshot.MatchesWorld(World) ||
            snapshot.BrickActivityRevision <= _brickActivityReceivedRevision ||
            !float.IsFinite(snapshot.BrickDiscoRemaining) || snapshot.BrickDiscoRemaining < 0 || snapshot.BrickDiscoRemaining > 24f ||
            snapshot.BrickActivityProjectiles.Count > 12 || snapshot.BrickActivityResults.Count > 27 ||
            snapshot.BrickBumperHits < 0 || snapshot.BrickBumperHits > 999_999 || snapshot.BrickRaceLaps < 0 || snapshot.BrickRaceLaps > 999_999 ||
            snapshot.BrickSkiersActive < 0 || snapshot.BrickSkiersActive > 1024 || snapshot.BrickActivityReplies.Count > 1024)
            return false;
        var projectileIds = new System.Collections.Generic.HashSet<int>();
        int receivedStations = 0;
        var repliesSeen = new System.Collections.Generic.HashSet<(int, byte)>();
        foreach (var projectile in snapshot.BrickActivityProjectiles)
            if (!NetIO.ValidBrickProjectile(projectile) || !projectileIds.Add(projectile.Id)) return false;
        foreach (var result in snapshot.BrickActivityResults)
        {
            // The station number is used as a bit index into one int mask. Station 3 sets bit 8,
            // so a second result for station 3 finds that bit set and rejects the snapshot.
            if (!NetIO.ValidBrickResult(result) || (receivedStations & (1 << result.Station)) != 0) return false;
            receivedStations |= 1 << result.Station;
        }
        foreach (var reply in snapshot.BrickActivityReplies)
            if (!NetIO.ValidBrickReply(reply) || !repliesSeen.Add((reply.Peer, reply.Local))) return false;
        _brickActivityReceivedRevision = snapshot.BrickActivityRevision;
        _brickDiscoRemaining = snapshot.BrickDiscoRemaining;
        _brickBumperHits = snapshot.BrickBumperHits; _brickSavedRaceLaps = snapshot.BrickRaceLaps; _brickRacers.Clear(); _brickReceivedSkiers = snapshot.BrickSkiersActive;
        _brickProjectileViews.Clear(); _brickProjectileViews.AddRange(snapshot.BrickActivityProjectiles);
        _brickActivityResults.Clear();
        // Results are keyed by station; the duplicate check above guarantees that no entry is
        // overwritten here.
        foreach (var result in snapshot.BrickActivityResults) _brickActivityResults[result.Station] = result;
        foreach (var reply in snapshot.BrickActivityReplies)
        {
            // The host resends stored replies in every snapshot. Only replies for this client's
            // slot whose sequence is above the last one seen for that local player (indexed Local
            // − 1) are handled, so each reply fires once.
            if (reply.Peer != LanLocalSlot || reply.Sequence <= _brickActivityReceivedReplies[reply.Local - 1]) continue;
            _brickActivityReceivedReplies[reply.Local - 1] = reply.Sequence;
            // An accepted station-12 reply also starts the local skier, but only when a "brickski"
            // site exists.
            if (reply.Accepted && reply.Station == 12 && BrickActivitySite("brickski") is { } skiSite)
            {
                _brickSkiers[(LanLocalSlot, reply.Local)] = new BrickCourse { Active = true };
                StartBrickSkier(reply.Local, skiSite);
            }
            // The message depends on the station: 6 or lower is a throw, 12 is slalom, and 14 or
            // higher uses that station's result message when one was received.
            LastCraft = reply.Accepted
                ? reply.Station <= 6 ? "Worp gestart · kijk hoe je scoort"
                    : reply.Station == 12 ? "Slalom gestart · A/D sturen" : reply.Station >= 14 && _brickActivityResults.TryGetValue(reply.Station, out var result) ? result.Message : "Gelukt · bekijk je bestelling of de dansvloer"
                : "Kom dichter bij een vrije speelplek en probeer opnieuw.";
        }
        return true;
    }
    private void ResetBrickActivityNetwork()
    {
        Array.Clear(_brickActivityInputs);
        Array.Clear(_brickActivityReceivedReplies);
        _brickActivityReplies.Clear();
        _brickActivityPeerCooldown.Clear();
        _brickActivityPeerSamples.Clear();
        _brickActivityInputSample = 0;
        _brickActivityPeerIdentities.Clear();
        _brickActivitySnapshotRevision = 0;
        // Setting the received revision to −1 makes the first snapshot of a new session acceptable
        // whatever its revision.
        _brickActivityReceivedRevision = -1;
    }
}
