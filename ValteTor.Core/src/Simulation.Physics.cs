/*
 * Finishes loading a part-based world, builds and checks a player-made rail route for a freight
 * train, moves that train along a point-list track, and tracks scores for a build contest.
 * ValidateTransportPlacement and RefreshBuildableTransport both turn placed rail pieces into a
 * route through TryBuildTransportRoute, which links pieces that share a grid endpoint.
 * RefreshBuildableTransport fills the shared TrainTrack list, and TrainTrackPose and
 * ProjectTrainToTrack turn track progress into a cart position and back. RememberStarterTrainTrack
 * has to capture the original track before any built route replaces it, so that removing the
 * freight train can restore it.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Runs the other part-load finishers before restoring, so the restore sees the terrain source
    /// they refresh. The pending save, edits and choices are cleared only once every step has
    /// succeeded, so any thrown exception leaves them in place.
    /// </summary>
    void FinishPartWorldLoad()
    {
        if (World.PartWorld == null) return;
        FinishUnicornCafePartLoad(); FinishCityLandLoad(); FinishCityPropLoad(); RefreshPartTerrainSource();
        // With no pending header, an empty save built from WorldSeed is used. Edits without a
        // header are treated as corrupt data.
        var save = _pendingPartSave ?? new BrickPartWorldSave(1, WorldSeed, 1, []);
        if (_pendingPartSave == null && _pendingPartEdits.Count > 0) throw new InvalidDataException("De onderdelenopslag mist de kopregel.");
        // In a custom landscape only edits with a positive Id are restored; otherwise every
        // pending edit is copied.
        var restoredEdits = World.CustomLandscape ? _pendingPartEdits.Where(edit => edit.Id > 0).ToArray() : [.. _pendingPartEdits];
        // The record copy swaps in the filtered edits and keeps the other header fields; the
        // restore error text becomes the exception message.
        if (!World.PartWorld.TryRestore(save with { Edits = restoredEdits }, out string error)) throw new InvalidDataException(error);
        FinishCityLoad();
        // Choices for inactive local players are skipped without error; a rejected choice for an
        // active player aborts the load.
        foreach (var (local, recipe, index, variant) in _pendingPartChoices)
            if (IsLocalPlayerActive(local) && !SelectBrickPart(local, recipe, index, variant)) throw new InvalidDataException("De gekozen steen is ongeldig.");
        _pendingPartSave = null; _pendingPartEdits.Clear(); _pendingPartChoices.Clear();
    }

    public bool HasBuildableTrain { get; set; }
    /// <summary>
    /// Height of the cart above the track points: 0.19 on a built route, 0.4 on the starter track.
    /// Both the pose and the projection code add it.
    /// </summary>
    public float TrainTrackCartOffset => HasBuildableTrain ? 0.19f : 0.4f;
    public int BuildableTrainRailCount { get; private set; }

    public static bool IsTransportKind(CircuitDeviceKind kind) => kind is CircuitDeviceKind.RailStraight or CircuitDeviceKind.RailCorner or CircuitDeviceKind.FreightTrain;

    static System.Numerics.Vector3[] TransportRailPath(CircuitDeviceView view) => [.. CircuitDevices.RailPath(view, TransportSegments)];

    /// <summary>
    /// Port 0 sits two cells along local -Z; port 1 sits two cells along +X for a corner and +Z
    /// otherwise. After rotation the offset is rounded to whole cells, so two pieces connect when
    /// their ports land on the same grid point. With a rotation that leaves the offset as is, a
    /// straight piece at (10,5,10) has ports (10,5,8) and (10,5,12).
    /// </summary>
    static RailPort TransportPort(CircuitDeviceView view, int port)
    {
        var local = port == 0 ? -System.Numerics.Vector3.UnitZ * 2 : view.Kind == CircuitDeviceKind.RailCorner
            ? System.Numerics.Vector3.UnitX * 2 : System.Numerics.Vector3.UnitZ * 2;
        var rotated = CircuitDevices.Rotate(local, view.Rotation);
        return new(view.X + (int)MathF.Round(rotated.X), view.Y, view.Z + (int)MathF.Round(rotated.Z));
    }
    /// <summary>
    /// Unit vector pointing out of the piece at the given port, using the same local axes as
    /// TransportPort but without the length of two.
    /// </summary>
    static System.Numerics.Vector3 TransportPortDirection(CircuitDeviceView view, int port)
    {
        var local = port == 0 ? -System.Numerics.Vector3.UnitZ
            : view.Kind == CircuitDeviceKind.RailCorner ? System.Numerics.Vector3.UnitX : System.Numerics.Vector3.UnitZ;
        return CircuitDevices.Rotate(local, view.Rotation);
    }
    /// <summary>
    /// The train counts as occupied when the local player rides it, a split-screen driver is set,
    /// or vehicle slot 4 is held remotely.
    /// </summary>
    bool TransportTrainOccupied => InTrain || TrainSplitDriver != 0 || VehicleIsRemotelyOccupied(4);

    // De netvriendelijke spiegel wijst af vóór de server het bouwrecord bezit: zo krijgen alle
    // computers eenzelfde spoor- en botsfilter en ontstaat nooit een fantoomtreintje.
    public bool ValidateTransportPlacement(CircuitDeviceView view, long ignoredKey, out string error)
    {
        // ignoredKey is the cell of the piece being replaced; a LAN client reads it from the
        // received mirror, the host from its runtime devices.
        error = null;
        CircuitDeviceView oldPlaced = default;
        bool occupied;
        if (LanClientActive) occupied = _receivedCircuitDevices.TryGetValue(ignoredKey, out oldPlaced);
        else { occupied = _circuitDevices.TryGetValue(ignoredKey, out var oldRuntime); if (occupied) oldPlaced = oldRuntime.View; }
        // Changing the kind or rotation of an existing freight train runs the same stop-and-exit
        // check as removing it.
        if (occupied && oldPlaced.Kind == CircuitDeviceKind.FreightTrain && (view.Kind != oldPlaced.Kind || view.Rotation != oldPlaced.Rotation)
            && !CanRemoveBuildableTransport(ignoredKey, out error)) return false;
        // Non-transport devices only need the check above.
        if (!IsTransportKind(view.Kind)) return true;
        if (view.Span != 2) { error = "spoorstukken hebben een vaste lengte van vier vakken"; return false; }
        // The host copies runtime views into a new dictionary so both roles check against the same
        // shape of data.
        var pieces = LanClientActive ? _receivedCircuitDevices : _circuitDevices.ToDictionary(p => p.Key, p => p.Value.View);
        if (view.Kind == CircuitDeviceKind.FreightTrain)
        {
            // Only one freight train may exist; replacing the train itself is allowed because its
            // own key is skipped.
            foreach (var existing in pieces) if (existing.Key != ignoredKey && existing.Value.Kind == CircuitDeviceKind.FreightTrain)
            { error = "er staat al een echte goederentrein; verleng zijn spoor"; return false; }
            // The train must be empty and have a finite speed no faster than 0.5 in either
            // direction.
            if (TransportTrainOccupied || !float.IsFinite(TrainCartSpeed) || MathF.Abs(TrainCartSpeed) > 0.5f)
            { error = "stop de trein en stap uit voordat je de goederentrein bouwt of verplaatst"; return false; }
        }
        foreach (var point in TransportRailPath(view))
        {
            // Each sampled point of the piece's rail path needs a solid, in-bounds block one level
            // below the piece.
            int x = (int)MathF.Floor(point.X), z = (int)MathF.Floor(point.Z);
            if (!World.InBounds(x, view.Y - 1, z) || !World.IsSolid(x, view.Y - 1, z)) { error = "bouw eerst een stevige vlakke ondergrond onder het hele spoor"; return false; }
        }
        // The candidate layout drops the entry at ignoredKey and adds the new piece at its packed
        // position, so a moved piece does not count twice.
        var candidate = pieces.Where(p => IsTransportKind(p.Value.Kind) && p.Key != ignoredKey).ToDictionary(p => p.Key, p => p.Value);
        candidate[PackPos(view.X, view.Y, view.Z)] = view;
        var freight = candidate.FirstOrDefault(p => p.Value.Kind == CircuitDeviceKind.FreightTrain).Key;
        // The route is only checked when a freight train is in the candidate layout; loose rails
        // with no train are accepted.
        if (candidate.Any(p => p.Value.Kind == CircuitDeviceKind.FreightTrain) && !TryBuildTransportRoute(candidate, freight, out _, out _, out _, out error)) return false;
        return true;
    }

    /// <summary>
    /// Only a freight train can be refused here: it needs the same stopped, empty train as in
    /// placement. Every other key returns true.
    /// </summary>
    public bool CanRemoveBuildableTransport(long key, out string error)
    {
        error = null;
        CircuitDeviceView view = default;
        bool runtimeOccupied;
        if (LanClientActive) runtimeOccupied = _receivedCircuitDevices.TryGetValue(key, out view);
        else { runtimeOccupied = _circuitDevices.TryGetValue(key, out var runtime); if (runtimeOccupied) view = runtime.View; }
        if (runtimeOccupied && view.Kind == CircuitDeviceKind.FreightTrain && (TransportTrainOccupied || !float.IsFinite(TrainCartSpeed) || MathF.Abs(TrainCartSpeed) > 0.5f))
        { error = "stop de trein en stap uit voordat je het treinonderdeel verwijdert of verandert"; return false; }
        return true;
    }

    /// <summary>
    /// Builds a graph where each piece has two ports and ports meeting at one grid point are
    /// linked. The route is then walked from the freight train's piece.
    /// </summary>
    static bool TryBuildTransportRoute(Dictionary<long, CircuitDeviceView> pieces, long freight, out List<System.Numerics.Vector3> route,
        out bool closed, out int railCount, out string error)
    {
        route = []; closed = false; railCount = 0; error = null;
        // Maps each grid endpoint to the piece ports that land on it.
        var incidence = new Dictionary<RailPort, List<RailLink>>();
        var links = new Dictionary<(long Key, int Port), RailLink>();
        foreach (var placed in pieces)
            for (int port = 0; port < 2; port++)
            {
                var endpoint = TransportPort(placed.Value, port);
                if (!incidence.TryGetValue(endpoint, out var at)) incidence[endpoint] = at = [];
                at.Add(new(placed.Key, port));
                // Three or more ports on one point would make a junction, so the route is
                // rejected.
                if (at.Count > 2) { error = "op dit aansluitpunt komen te veel spoorstukken samen"; return false; }
            }
        // Points with one port stay open ends. Points with two ports are linked both ways, but
        // only if their outward directions are almost exactly opposite (dot product at or below
        // -0.99).
        foreach (var pair in incidence.Values.Where(v => v.Count == 2))
        {
            var first = TransportPortDirection(pieces[pair[0].Key], pair[0].Port);
            var second = TransportPortDirection(pieces[pair[1].Key], pair[1].Port);
            if (Vector3.Dot(first, second) > -0.99f) { error = "draai het spoorstuk: aansluitingen moeten recht tegenover elkaar liggen"; return false; }
            links[(pair[0].Key, pair[0].Port)] = pair[1];
            links[(pair[1].Key, pair[1].Port)] = pair[0];
        }
        // Depth-first search from the freight piece. The number of pieces reached becomes
        // railCount, and it includes the train piece.
        var reachable = new HashSet<long>(); var stack = new Stack<long>(); stack.Push(freight);
        while (stack.Count > 0)
        {
            long id = stack.Pop(); if (!reachable.Add(id)) continue;
            for (int port = 0; port < 2; port++) if (links.TryGetValue((id, port), out var next)) stack.Push(next.Key);
        }
        // Walks backwards from the freight piece through port 0 to find the start of the line. If
        // that walk returns to a piece it has already seen, the track is a loop, and the route
        // starts at the freight piece entering through port 0. Otherwise it starts at the open end
        // it reached.
        long currentId = freight; int enterPort = 0; closed = true; long walkId = freight; int walkNext = 0;
        var seenWalk = new HashSet<long>();
        while (seenWalk.Add(walkId))
        {
            // For example, in a chain A–B–train where the train's port 0 links to B, the walk goes
            // train, B, A. It stops at A's free port and marks the track open.
            if (!links.TryGetValue((walkId, walkNext), out var backwardLink)) { currentId = walkId; enterPort = walkNext; closed = false; break; }
            walkId = backwardLink.Key; walkNext = 1 - backwardLink.Port;
        }
        var seenPieces = new HashSet<long>();
        // Walks forwards, adding each piece's path points. A piece entered through port 1 has its
        // points reversed. The walk stops at an open port or at a piece already added.
        for (long current = currentId; seenPieces.Add(current); )
        {
            var points = TransportRailPath(pieces[current]); if (enterPort == 1) Array.Reverse(points);
            foreach (var point in points)
            {
                // Skips a point that is within 0.001 of the previous one, so the shared joint
                // between two pieces is not added twice.
                if (route.Count > 0 && Vector3.DistanceSquared(route[^1], point) < 0.000001f) continue;
                route.Add(point);
                if (route.Count > MaxBuildableTrackPoints) { error = "dit spoor is te lang; maak een kleinere route"; return false; }
            }
            if (!links.TryGetValue((current, 1 - enterPort), out var next)) break;
            current = next.Key; enterPort = next.Port;
        }
        // A closed track wraps from its last point back to the first, so a final point that
        // repeats the first is dropped.
        if (closed && route.Count > 1 && Vector3.DistanceSquared(route[0], route[^1]) < 0.000001f) route.RemoveAt(route.Count - 1);
        // Pieces not connected to the train add nothing to the route. The build fails with an
        // empty error unless at least two points remain.
        railCount = reachable.Count; return route.Count >= 2;
    }

    /// <summary>
    /// Host only. The signature lists key, kind and rotation in key order, so the route is rebuilt
    /// only when the layout actually changes.
    /// </summary>
    public void RefreshBuildableTransport()
    {
        if (LanClientActive) return;
        var transport = _circuitDevices.Where(p => IsTransportKind(p.Value.View.Kind)).ToDictionary(p => p.Key, p => p.Value.View);
        var signature = string.Join(";", transport.OrderBy(p => p.Key).Select(p => $"{p.Key}:{(int)p.Value.Kind}:{p.Value.Rotation}"));
        if (signature == _transportSignature) return;
        _transportSignature = signature;
        var freightPieces = transport.Where(p => p.Value.Kind == CircuitDeviceKind.FreightTrain).ToArray();
        // With no freight train the starter track comes back, unless someone is on the train. In
        // that case the signature is cleared so the next call tries again.
        if (freightPieces.Length == 0)
        {
            BuildableTrainRailCount = 0; _freightTrainKey = long.MinValue; _buildableTrainBlocked = false;
            if (HasBuildableTrain)
            {
                TrainCartSpeed = 0;
                if (TransportTrainOccupied) { _buildableTrainBlocked = true; _transportSignature = null; return; }
                HasBuildableTrain = false; TrainTrackClosed = true; TrainTrack.Clear();
                TrainTrack.AddRange(_starterTrainTrack);
                if (TrainTrack.Count > 0)
                {
                    TrainCartPos = TrainTrack[0] + System.Numerics.Vector3.UnitY * 0.4f;
                    TrainCartProgress = 0; TrainCartAlive = true;
                }
                else TrainCartAlive = false;
            }
            return;
        }
        // Captures the original track the first time a freight train appears, before TrainTrack is
        // overwritten.
        RememberStarterTrainTrack();
        // If there are several trains or no valid route, the old TrainTrack is kept, the train is
        // stopped and marked blocked.
        if (freightPieces.Length != 1 || !TryBuildTransportRoute(transport, freightPieces[0].Key, out var route, out bool loop, out int rails, out _))
        { TrainCartSpeed = 0; _freightTrainKey = long.MinValue; _buildableTrainBlocked = true; return; }
        bool wasTrain = HasBuildableTrain;
        var desired = TrainCartPos;
        HasBuildableTrain = true; TrainTrackClosed = loop; BuildableTrainRailCount = rails; _freightTrainKey = freightPieces[0].Key;
        TrainTrack.Clear(); TrainTrack.AddRange(route); TrainCartAlive = true;
        // A new train starts 0.31 above its piece's origin. A train that already existed keeps its
        // position and is projected onto the new route.
        Vector3 desiredCenter = wasTrain ? desired : CircuitDevices.Origin(freightPieces[0].Value) + System.Numerics.Vector3.UnitY * 0.31f;
        ProjectTrainToTrack(desiredCenter, out float progress, out System.Numerics.Vector3 trackCenter, out float yaw, out float deviation);
        TrainCartProgress = progress;
        // A drift under 0.65 snaps the cart onto the track; a larger one leaves it where it is,
        // stopped and blocked until the track is fixed.
        if (!wasTrain || deviation < 0.65f) { TrainCartPos = trackCenter; TrainCartYaw = yaw; _buildableTrainBlocked = false; }
        else { TrainCartPos = desired; TrainCartSpeed = 0; _buildableTrainBlocked = true; }
        if (!wasTrain) TrainCartSpeed = 0;
    }
    /// <summary>
    /// Runs once; ResetBuildableTransport does not clear the flag, so the first captured track
    /// stays the starter.
    /// </summary>
    void RememberStarterTrainTrack()
    {
        if (_transportInitialized) return;
        _starterTrainTrack.Clear(); _starterTrainTrack.AddRange(TrainTrack);
        _transportInitialized = true;
    }
    /// <summary>
    /// Clearing the signature forces the next RefreshBuildableTransport to rebuild.
    /// </summary>
    public void ResetBuildableTransport() { _transportSignature = null; _freightTrainKey = long.MinValue; _buildableTrainBlocked = false; }

    /// <summary>
    /// Puts the starter track back and resets cart state before a load, so stale built-route state
    /// does not carry over.
    /// </summary>
    public void PrepareBuildableTransportLoad()
    {
        RememberStarterTrainTrack();
        TrainTrack.Clear(); TrainTrack.AddRange(_starterTrainTrack); ResetBuildableTransport();
        HasBuildableTrain = false; TrainTrackClosed = true; BuildableTrainRailCount = 0; TrainCartSpeed = 0;
        if (TrainTrack.Count > 0) { TrainCartAlive = true; TrainCartProgress = 0; TrainCartPos = TrainTrack[0] + System.Numerics.Vector3.UnitY * 0.4f; }
        else TrainCartAlive = false;
    }
    public string BuildableTransportStatus()
    {
        if (!HasBuildableTrain) return "Treintje · volg het spoor";
        if (_buildableTrainBlocked) return "Eigen trein gestopt · herstel het spoor of maak de rijruimte vrij";
        return TrainTrackClosed ? $"Eigen spoorlus · {BuildableTrainRailCount} spoorstukken · W/S rijden" : $"Eigen spoor · {BuildableTrainRailCount} spoorstukken · bij het eindpunt: S = terug";
    }
    /// <summary>
    /// A closed track also counts the segment from the last point back to the first: for four
    /// corners of a unit square that gives 4, and 3 when open.
    /// </summary>
    float TrainTrackLength()
    {
        float length = 0;
        int count = TrainTrackClosed ? TrainTrack.Count : TrainTrack.Count - 1;
        for (int i = 0; i < count; i++) length += Vector3.Distance(TrainTrack[i], TrainTrack[(i + 1) % TrainTrack.Count]);
        return length;
    }
    /// <summary>
    /// Maps progress in 0..1 to a distance along the track and walks segment by segment; the last
    /// segment takes any remainder. With segments 2 and 2, progress 0.75 gives distance 3, so the
    /// cart sits halfway along the second segment. If the track has fewer than two points or a
    /// length under 0.01, it returns false with the current pose.
    /// </summary>
    bool TrainTrackPose(float progress, out Vector3 position, out float yaw)
    {
        position = TrainCartPos; yaw = TrainCartYaw;
        if (TrainTrack.Count < 2) return false;
        float total = TrainTrackLength();
        if (total < 0.01f) return false;
        float wanted = Math.Clamp(progress, 0, 1) * total, walked = 0;
        int count = TrainTrackClosed ? TrainTrack.Count : TrainTrack.Count - 1;
        for (int i = 0; i < count; i++)
        {
            var a = TrainTrack[i]; var b = TrainTrack[(i + 1) % TrainTrack.Count];
            float leg = Vector3.Distance(a, b);
            if (walked + leg < wanted && i != count - 1) { walked += leg; continue; }
            position = Vector3.Lerp(a, b, leg > 0 ? Math.Clamp((wanted - walked) / leg, 0, 1) : 0) + System.Numerics.Vector3.UnitY * TrainTrackCartOffset;
            var direction = b - a;
            // Atan2(X, Z) makes yaw 0 face +Z; a zero-length segment keeps the previous yaw.
            if (direction.LengthSquared() > 0.0001f) yaw = MathF.Atan2(direction.X, direction.Z);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Finds the closest point to desired over all raised segments, clamping each projection to its
    /// segment. Progress is the distance walked to that point divided by the total length. Distance
    /// stays infinite when there is no segment to project onto.
    /// </summary>
    void ProjectTrainToTrack(Vector3 desired, out float progress, out System.Numerics.Vector3 position, out float yaw, out float distance)
    {
        progress = 0; position = desired; yaw = TrainCartYaw; distance = float.PositiveInfinity;
        if (TrainTrack.Count < 2) return;
        float total = TrainTrackLength(), walked = 0;
        int count = TrainTrackClosed ? TrainTrack.Count : TrainTrack.Count - 1;
        for (int i = 0; i < count; i++)
        {
            var a = TrainTrack[i] + System.Numerics.Vector3.UnitY * TrainTrackCartOffset;
            var b = TrainTrack[(i + 1) % TrainTrack.Count] + System.Numerics.Vector3.UnitY * TrainTrackCartOffset;
            var leg = b - a; float length = leg.Length();
            float amount = length > 0.0001f ? Math.Clamp(System.Numerics.Vector3.Dot(desired - a, leg) / (length * length), 0, 1) : 0;
            var candidate = Vector3.Lerp(a, b, amount); float error = Vector3.Distance(desired, candidate);
            if (error < distance)
            {
                distance = error; position = candidate;
                progress = total > 0.0001f ? (walked + amount * length) / total : 0;
                if (length > 0.0001f) yaw = MathF.Atan2(leg.X, leg.Z);
            }
            walked += length;
        }
    }
    /// <summary>
    /// Samples the move every 0.1 units (0.65 / 6.5); a move of length 1 gives 10 steps and 11
    /// samples. At each sample the cart needs solid ground below, no circuit device inside its
    /// 1.3-wide box, and no solid block in nearby cells except transport pieces.
    /// </summary>
    bool BuildableTrainMoveClear(Vector3 from, Vector3 to)
    {
        if (!HasBuildableTrain) return true;
        // Fails when the stored freight key is missing or that cell no longer holds a freight
        // train.
        if (_freightTrainKey == long.MinValue
            || !_circuitDevices.TryGetValue(_freightTrainKey, out var freight) || freight.View.Kind != CircuitDeviceKind.FreightTrain) return false;
        const float half = 0.65f;
        int steps = Math.Max(1, (int)MathF.Ceiling(Vector3.Distance(from, to) / (half / 6.5f)));
        for (int step = 0; step <= steps; step++)
        {
            var position = Vector3.Lerp(from, to, step / (float)steps);
            int floorY = (int)MathF.Floor(position.Y);
            int sampleX = (int)MathF.Floor(position.X), sampleZ = (int)MathF.Floor(position.Z);
            if (!World.InBounds(sampleX, floorY - 1, sampleZ) || !World.IsSolid(sampleX, floorY - 1, sampleZ)) return false;
            var minimum = position + new System.Numerics.Vector3(-half, 0.01f, -half);
            var maximum = position + new System.Numerics.Vector3(half, 1.55f, half);
            if (World.IntersectsCircuitDevices(minimum, maximum, ignoredKey: long.MinValue)) return false;
            for (int x = (int)MathF.Floor(position.X - 0.7f); x <= (int)MathF.Floor(position.X + 0.7f); x++)
                for (int z = (int)MathF.Floor(position.Z - 0.7f); z <= (int)MathF.Floor(position.Z + 0.7f); z++)
                    for (int height = floorY; height <= (int)MathF.Floor(position.Y + 1.55f); height++)
                    {
                        // A cell out of bounds counts as blocked.
                        if (!World.InBounds(x, height, z)) return false;
                        var cellBlock = World.Get(x, height, z);
                        if (BlockRegistry.IsSolid(cellBlock)
                            && (cellBlock != BlockType.CircuitDevice
                                || !_circuitDevices.TryGetValue(PackPos(x, height, z), out var transport)
                                || !IsTransportKind(transport.View.Kind))) return false;
                    }
        }
        return true;
    }

    public int BuildContestWinnerId { get; private set; }

    /// <summary>
    /// Slots outside 1..4 or above LocalPlayers become slot 0.
    /// </summary>
    public BuildContestEditScope BeginBuildContestEdit(int localSlot) => new(this, localSlot is >= 1 and <= 4 && localSlot <= LocalPlayers ? localSlot : 0);
    /// <summary>
    /// Tags a delta only on a LAN client during a running contest after the countdown, for a plain
    /// contest-block placement by a participating local actor. Every other delta is returned
    /// unchanged.
    /// </summary>
    public NetBlockDelta StampBuildContestDelta(NetBlockDelta delta)
    {
        if (LanClientActive && BuildContestActive && GameCountdown <= 0f && _buildContestActorLocalSlot != 0
            && !delta.IsConditional && delta.CakeLocalSlot == 0 && ContestBlocks.Contains(delta.Block) && _miniGameParticipants.Contains(MiniGameLocalId(_buildContestActorLocalSlot)))
        { delta.BuildLocalSlot = (byte)_buildContestActorLocalSlot; delta.BuildRoundId = _multiplayerRoundId; }
        return delta;
    }
    public int BuildContestScoreForLocal(int local)
    {
        // Clamps the slot to 1..LocalPlayers, treating zero players as one.
        return BuildContestScoreForParticipant(MiniGameLocalId(System.Math.Clamp(local, 1, System.Math.Max(1, LocalPlayers))));
    }
    int BuildContestScoreForParticipant(int id)
    {
        // Offline, id 1 maps to local 1 and ids 102–104 map to locals 2–4, and negative scores
        // show as 0. Online, a missing id scores 0.
        if (!LanHostActive && !LanClientActive) { int local = id == 1 ? 1 : id is >= 102 and <= 104 ? id - 100 : 0; return local > 0 && local <= LocalPlayers ? Math.Max(0, BuildScore[local]) : 0; }
        return _buildContestScores.GetValueOrDefault(id);
    }
    bool OwnsMiniGameParticipant(int id)
    {
        for (int i = 1; i <= LocalPlayers; i++) if (id == MiniGameLocalId(i)) return true;
        return false;
    }
    public string BuildContestProgressForLocal(int local)
    {
        string score = $"Bouwwedstrijd · jij {BuildContestScoreForLocal(local)} blokken";
        // Rounds up remaining seconds, so a countdown of 2.3 shows 3.
        return GameCountdown > 0 ? $"{score} · start over {System.MathF.Ceiling(GameCountdown):0}s" : $"{score} · nog {System.MathF.Ceiling(System.MathF.Max(0, BuildContestTimer)):0}s";
    }
    /// <summary>
    /// A LAN client only asks the host. The host needs two participants, clears every score store,
    /// then starts the timer, countdown and network round. Finally it gives every entry in
    /// _miniGameParticipants a score of 0.
    /// </summary>
    void StartMultiplayerBuildContest()
    {
        if (LanClientActive) { RequestNetworkMiniGame(NetMiniGameKind.Build); return; }
        GatherMiniGameParticipants(_miniGameParticipantScratch);
        if (_miniGameParticipantScratch.Count < 2) { LastCraft = "🏗️ Bouwwedstrijd heeft twee spelers nodig: splitscreen of LAN."; return; }
        EndActiveMiniGames(); Array.Clear(BuildScore); _buildContestScores.Clear(); _buildContestScoredCells.Clear(); _buildContestScoredPartCells.Clear();
        BuildContestWinner = BuildContestWinnerId = 0; BuildContestTimer = BuildContestDuration; BuildContestActive = true; BeginGameCountdown(); BeginMultiplayerMiniGame(NetMiniGameKind.Build);
        foreach (int id in _miniGameParticipants) _buildContestScores[id] = 0;
        LastCraft = "🏗️ Bouwwedstrijd! Plaats in 90 seconden losse bouwblokken. Elke nieuwe plek telt één keer; huisjes en machines tellen niet.";
    }
}
