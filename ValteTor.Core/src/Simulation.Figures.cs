/*
 * Finds a safe place to stand when a player leaves a figure car, and keeps score of figure
 * encounters, both as one shared world aggregate and as per-visitor ledgers keyed by visitor
 * identity and local slot. Each frame UpdateFigureEncounters rebuilds the visitor list, credits a
 * first sighting, and credits a return once a visitor has stayed away long enough and comes back
 * into view, all through RecordFigureEncounter. For LAN play, CaptureFigureEncounters fills a
 * snapshot, CanApplyNetworkFigureEncounters checks it in full, and only then
 * ApplyNetworkFigureEncounters overwrites counts and ledgers. SyncFigureEncounterIdentities binds
 * peers to identities, and dropping or rebinding a peer deletes its visits.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Searches rings of growing radius, from just outside the widened footprint out to 8 units in
    /// 0.5 steps, with 16 headings per ring and up to three foot heights per heading. The first
    /// candidate that passes every check wins, so the order is ring, then heading, then height. On
    /// failure safe stays default and the caller must choose its own fallback. The Min and Max
    /// calls need the model to have at least one box.
    /// </summary>
    bool TryFigureCarDismountSpot(Entity car, out Vector3 safe)
    {
        safe = default;
        // Computed once and reused to turn each world offset into the car's body frame, where the
        // footprint is an axis-aligned box.
        float sin = MathF.Sin(car.Yaw), cos = MathF.Cos(car.Yaw);
        // The footprint is the union of all model boxes, scaled and widened by Player.HalfW
        // plus 0.15, so candidate feet do not touch the body.
        float footprintMinX = car.Model.Boxes.Min(box => box.Min.X) * car.Scale
                            - Player.HalfW - 0.15f;
        float footprintMaxX = car.Model.Boxes.Max(box => box.Max.X) * car.Scale
                            + Player.HalfW + 0.15f;
        float footprintMinZ = car.Model.Boxes.Min(box => box.Min.Z) * car.Scale
                            - Player.HalfW - 0.15f;
        float footprintMaxZ = car.Model.Boxes.Max(box => box.Max.Z) * car.Scale
                            + Player.HalfW + 0.15f;
        // Start just outside the side-door footprint rather than the enclosing radius.
        float first = MathF.Max(MathF.Abs(footprintMinX), MathF.Abs(footprintMaxX))
                    + Player.HalfW;
        // Example with a footprint X range of -1.45 to 1.45 and a HalfW of 0.3: first is 1.75, so
        // the rings are 1.75, 2.25 and so on up to 7.75. That is 13 rings and 208 headings before
        // the search gives up.
        for (float distance = first; distance <= 8f; distance += 0.5f)
        {
            for (int sample = 0; sample < 16; ++sample)
            {
                // Headings are 22.5 degrees apart and begin a quarter turn from the yaw. Traced
                // through the rotation below, sample 0 gives bodyX equal to distance and bodyZ
                // equal to 0, straight out along the body X axis. Since first already lies past
                // footprintMaxX, this first heading is never inside the footprint.
                float angle = car.Yaw + MathF.PI / 2f
                            + sample * (MathF.PI * 2f)
                            / 16f;
                float x = car.Pos.X + MathF.Sin(angle) * distance;
                float z = car.Pos.Z + MathF.Cos(angle) * distance;
                // This is the same offset as sin and cos of angle times distance, taken again from
                // the world point so that the rotation works on a plain offset from the car.
                float localX = x - car.Pos.X, localZ = z - car.Pos.Z;
                float bodyX = localX * cos - localZ * sin;
                float bodyZ = localX * sin + localZ * cos;
                // The rings grow from the X extent only, so on a body longer in Z the headings
                // near its ends fall inside the footprint on the inner rings and are skipped until
                // a larger ring clears them.
                if (bodyX > footprintMinX
                    && bodyX < footprintMaxX
                    && bodyZ > footprintMinZ
                    && bodyZ < footprintMaxZ)
                    // Sample a fine circular path instead of skipping the whole heading.
                    continue;
                // A block world tries feet one block above the car's floor, then level with it,
                // then one below. A part world makes a single attempt and lets
                // TrySupportedPartExit choose the height.
                int maximumFeetLift = World.PartWorld == null ? 2 : 0;
                for (int lift = 0; lift <= maximumFeetLift; ++lift)
                {
                    // Example: a car at Y 10.4 gives foot heights 11, 10 and 9 for lift 0, 1 and
                    // 2.
                    int floor = (int)MathF.Floor(car.Pos.Y) + 1 - lift;
                    var candidate = new Vector3(x, floor, z);
                    if (World.PartWorld != null)
                    {
                        // On success candidate is replaced by the supported exit it returns. On
                        // failure only this lift is skipped and the loop moves to the next one.
                        if (!TrySupportedPartExit(
                                new Vector3(x, car.Pos.Y, z),
                                1.5f,
                                1.1f,
                                out candidate))
                            continue;
                    }
                    else if (!IsSafeStandingPosition(candidate))
                        continue;
                    // Each check below can only clear this flag, and all of them run even after
                    // one has failed, so the candidate passes only if no check objects.
                    bool clear = true;
                    if (World.PartWorld == null)
                    {
                        // Every corner of the feet needs solid ground without water.
                        foreach (float offsetX in new[] { -Player.HalfW, Player.HalfW })
                            foreach (float offsetZ in new[] { -Player.HalfW, Player.HalfW })
                            {
                                // Tests the four corners of the square foot of half-width HalfW.
                                // Each corner needs a solid block under the feet and no water in
                                // either the feet block or the block above it.
                                int blockX = (int)MathF.Floor(x + offsetX);
                                int blockZ = (int)MathF.Floor(z + offsetZ);
                                if (!World.IsSolid(blockX, floor - 1, blockZ)
                                    || World.Get(blockX, floor, blockZ) == BlockType.Water
                                    || World.Get(blockX, floor + 1, blockZ) == BlockType.Water)
                                    clear = false;
                            }
                    }
                    // Dismounting must also clear other local players who are on foot.
                    for (int exit = 1; exit <= LocalPlayers; ++exit)
                        if (FigureCarForLocal(exit) < 0
                            && Vector3.DistanceSquared(
                                PlayerByIndex(exit).Position, candidate) < 0.9f * 0.9f)
                            clear = false;
                    // Validated remote players must be cleared too.
                    foreach (var (_, _, seeker, _, _, _) in _validatedFigureSeekers)
                        if (Vector3.DistanceSquared(seeker, candidate) < 0.9f * 0.9f)
                            clear = false;
                    // The 10-unit radius test (100 is its square) is a cheap filter before the
                    // full box test, and it skips the car being left.
                    foreach (var entity in Entities)
                        // Leaving another figure's roof or bumper footprint is allowed;
                        // fitting inside its body is the hazard to prevent.
                        if (entity != car
                            && (Models.IsWorldFigure(entity.Model)
                                || CityTransportCatalog.IsTransport(entity.Model))
                            && Vector3.DistanceSquared(entity.Pos, candidate) < 100f
                            && FigureBodyContainsPlayer(entity, candidate))
                            clear = false;
                    if (clear)
                    {
                        // Returning at once keeps the nearest ring, earliest heading and highest
                        // foot height.
                        safe = candidate; return true;
                    }
                }
            }
        }
        // Reached only after every ring, heading and lift up to 8 units has failed.
        return false;
    }

    /// <summary>
    /// Merges all model boxes into one scaled box and asks whether a standing player at feet would
    /// overlap it. The vertical test compares the column from feet.Y to feet.Y plus Player.Height
    /// with the box's height span. The horizontal test widens the box by HalfW in the figure's
    /// rotated frame. All comparisons are strict, so merely touching the box counts as outside.
    /// Aggregate with no seed needs at least one box.
    /// </summary>
    static bool FigureBodyContainsPlayer(Entity figure, Vector3 feet)
    {
        Vector3 min = figure.Model.Boxes.Select(box => box.Min)
                       .Aggregate(Vector3.Min) * figure.Scale;
        Vector3 max = figure.Model.Boxes.Select(box => box.Max)
                       .Aggregate(Vector3.Max) * figure.Scale;
        float headroom = Player.Height;
        if (feet.Y + headroom <= figure.Pos.Y + min.Y
            || feet.Y >= figure.Pos.Y + max.Y)
            return false;
        // This uses the same yaw rotation as the dismount search, so the same footprint convention
        // holds for both.
        Vector3 relative = feet - figure.Pos;
        float cos = MathF.Cos(figure.Yaw), sin = MathF.Sin(figure.Yaw);
        float x = relative.X * cos - relative.Z * sin;
        float z = relative.X * sin + relative.Z * cos;
        return x > min.X - Player.HalfW && x < max.X + Player.HalfW
            && z > min.Z - Player.HalfW && z < max.Z + Player.HalfW;
    }

    /// <summary>
    /// Tears down figure car control. On a LAN client it first unseats each local player the host
    /// lists as owning a figure car and moves them to a dismount spot, or to Gen.Spawn when none is
    /// found. Then it releases every piloted figure car and clears all received, reply and input
    /// state. The player pass must come first, because it reads _receivedFigureCars before that
    /// table is cleared.
    /// </summary>
    void ResetFigureCars()
    {
        if (LanClientActive)
        {
            foreach (var received in _receivedFigureCars.Values)
            {
                // Only rows owned by this client's slot with a valid local index are acted on, so
                // rows for other peers or out-of-range locals are ignored.
                if (received.OwnerPeer == LanLocalSlot
                    && received.OwnerLocal >= 1 && received.OwnerLocal <= LocalPlayers)
                {
                    var player = PlayerByIndex(received.OwnerLocal);
                    player.ClearSeatedPose();
                    var figure = FigureEntity(received.FigureIndex);
                    // When the figure entity no longer exists the position is left as is, but the
                    // seated pose and the velocity are still cleared.
                    if (figure is not null)
                        player.Position = TryFigureCarDismountSpot(figure, out var safe)
                            ? safe
                            : Gen.Spawn();
                    player.Velocity = Vector3.Zero;
                }
            }
        }
        // Copies the keys first, so the loop never enumerates the dictionary while releases run.
        foreach (int figureIndex in _figureCarPilots.Keys.ToArray())
            ReleaseFigureCar(figureIndex, true);
        _receivedFigureCars.Clear();
        _figureCarReplies.Clear();
        _figureCarPeerSamples.Clear();
        // After a client releases its control, its transmitter must not resend
        // the stale keys from its final frame.
        Array.Clear(_figureCarInputs);
        Array.Clear(_figureCarReplySequences);
        // Together with the cleared reply sequences, this restarts figure car input numbering from
        // zero for the next session.
        _figureCarInputSequence = 0;
        Array.Clear(_figureCarLocalCockpit);
    }

    /// <summary>Stable identity for figure encounter progress. Connection ordinals reset per
    /// launch; this identity lets a returning visitor recover the same result.</summary>
    public string FigureVisitorIdentity
    {
        get => _figureVisitorIdentity;
        set
        {
            // An invalid value throws before any state changes. A valid value always marks the
            // identity as explicit, even when it matches the current one.
            if (!TryFigureVisitorIdentity(value, out string normalized))
                throw new ArgumentException("Expected a nonempty visitor Guid.", nameof(value));
            _figureVisitorIdentityExplicit = true;
            // Setting the same identity again returns here, keeping the current visits and leaving
            // the dirty flags untouched.
            if (_figureVisitorIdentity == normalized) return;
            _figureVisitorIdentity = normalized;
            // Only visit tracking is reset. Profiles stay keyed by identity, so ledgers stored
            // under the old identity remain in the table.
            ResetFigureEncounterVisits();
            FigureCollectionDirty = CollectionDirty = true;
        }
    }

    /// <summary>Accepts a nonempty GUID of bounded length and returns its canonical form.</summary>
    internal static bool TryFigureVisitorIdentity(string value, out string identity)
    {
        // Identity is null whenever false is returned.
        identity = null!;
        // The GUID parser accepts several textual forms; the result is always stored
        // as its lowercase, separator-free value form.
        if (value is null || value.Length > 64
            || !Guid.TryParse(value, out var parsed) || parsed == Guid.Empty) return false;
        // Example: a GUID written with braces and hyphens and the same GUID written bare both give
        // one identical 32-digit string, so a duplicate check on identities is not fooled by
        // formatting.
        identity = parsed.ToString("N");
        return true;
    }

    public int FigureEncounterEventSequence { get; private set; }
    public int FigureEncounterToastSequence { get; private set; }
    /// <summary>
    /// The world aggregate for one figure. Out-of-range indexes and unfound figures give 0 whatever
    /// is stored, and a found figure reports at least 1 even when its stored count is 0.
    /// </summary>
    public int FigureEncounterCount(int index) =>
        (index is >= 0 and < Models.WorldFigureCount)
            ? (IsFigureFound(index)
                ? Math.Max(1, _figureEncounterCounts[index]) : 0)
            : 0;
    public bool IsFigureFoundForLocal(int index, int localSlot = -1) =>
        FigureEncounterCountForLocal(index, localSlot) > 0;
    /// <summary>
    /// Reads the ledger of the current visitor identity for a local slot. A slot of -1 means the
    /// slot whose UI is active. Slots outside 1 to 4, bad indexes and missing profiles all give 0.
    /// </summary>
    public int FigureEncounterCountForLocal(int index, int localSlot = -1)
    {
        if (localSlot == -1) localSlot = CurrentLocalUiSlot;
        return index < 0 || index >= Models.WorldFigureCount
            || localSlot is < 1 or > 4
            ? 0
            : _figureVisitorProfiles.TryGetValue((FigureVisitorIdentity, localSlot),
                        out var profile)
                ? profile.Counts[index] : 0;
    }
    public ulong FigureFoundMaskForLocal(int localSlot = -1)
    {
        if (localSlot == -1) localSlot = CurrentLocalUiSlot;
        return localSlot is >= 1 and <= 4
            && _figureVisitorProfiles.TryGetValue((FigureVisitorIdentity, localSlot),
                out var profile)
                ? profile.Mask : 0;
    }
    /// <summary>
    /// Counts the set bits shared by the local found mask and the series mask. Example: found
    /// 0b1011 and series 0b0110 share 0b0010, giving 1.
    /// </summary>
    public int FigureSeriesFoundForLocal(FigureSeries series, int localSlot = -1) =>
        System.Numerics.BitOperations.PopCount(
            FigureFoundMaskForLocal(localSlot)
            & FigureCatalog.GetSeries(series).Mask);

    /// <summary>
    /// Looks up a ledger or, when create is set, adds an empty one. It returns null when the ledger
    /// is absent and create is false, or when the table already holds MaximumFigureVisitorProfiles
    /// entries. Callers must handle null.
    /// </summary>
    FigureVisitorProgress? FigureVisitorProfile(
        string identity, int local, bool create)
    {
        var key = (identity, local);
        if (_figureVisitorProfiles.TryGetValue(key, out var profile)) return profile;
        if (!create || _figureVisitorProfiles.Count >= MaximumFigureVisitorProfiles) return null;
        // The assignment expression returns the profile it has just stored.
        return _figureVisitorProfiles[key] = new();
    }

    /// <summary>
    /// Clears only the visit-tracking tables. Ledgers, aggregate counts and sequences are kept.
    /// </summary>
    void ResetFigureEncounterVisits()
    {
        _figureEncounterVisits.Clear();
        _figureEncounterVisitors.Clear();
        _figureEncounterActiveVisitors.Clear();
        _figureEncounterExpiredVisitors.Clear();
    }

    // Visits are not replicated or saved; a new network session starts them afresh.
    void BeginFigureEncounterNetworkSession()
    {
        // Peer identities are forgotten along with the visits, so every peer is bound afresh by
        // the next identity sync.
        ResetFigureEncounterVisits();
        _figureEncounterPeerIdentities.Clear();
        _receivedFigureEncounterState = false;
        _lastFigureEncounterCount = 0;
        FigureEncounterToastSequence = 0;
    }

    // Migration input intentionally contained an aggregate but no per-character ledger.
    // The optional reset variant covers host installation; loads use additive repair.
    void RestoreLegacyFigureEncounterCounts(bool reset, bool personal = false)
    {
        // Brings the counts into line with the found mask: found figures get at least 1 and
        // unfound ones get 0. The event sequence becomes their sum. Example: found figures stored
        // as 0 and 3 plus an unfound one stored as 2 become 1, 3 and 0, with a sequence of 4.
        if (reset) Array.Clear(_figureEncounterCounts);
        int sum = 0;
        for (int i = 0; i < Models.WorldFigureCount; i++)
        {
            _figureEncounterCounts[i] = IsFigureFound(i)
                ? Math.Max(1, _figureEncounterCounts[i]) : 0;
            sum += _figureEncounterCounts[i];
        }
        FigureEncounterEventSequence = sum;
        if (reset)
        {
            _lastFigureEncounterIndex = -1;
            _lastFigureEncounterFinderSlot = _lastFigureEncounterCount = 0;
            _receivedFigureEncounterState = false;
            FigureEncounterToastSequence = 0;
            ResetFigureEncounterVisits();
        }
        if (personal)
        {
            // A legacy aggregate does not distinguish independent entrants' finds, so
            // apply it once to Player 1 rather than fanning it into separate ledgers.
            _figureVisitorProfiles.Clear();
            // The table was just cleared, so the cap check in FigureVisitorProfile passes whenever
            // the cap is positive.
            var profile = FigureVisitorProfile(FigureVisitorIdentity, 1, true)!;
            profile.Mask = FigureFoundMask;
            // Each found figure counts as one event, so the sequence equals the number of found
            // figures and matches the counts written below.
            profile.Sequence = System.Numerics.BitOperations.PopCount(FigureFoundMask);
            for (int i = 0; i < Models.WorldFigureCount; i++)
                profile.Counts[i] = IsFigureFound(i) ? 1 : 0;
        }
    }

    // Each remote peer is bound to one visitor identity. An identity already in use
    // is never claimed by a second peer.
    void SyncFigureEncounterIdentities(
        IReadOnlyList<(int Peer, string EntrantName, NetInput Input)> inputs)
    {
        // Builds a fresh peer-to-identity table from the inputs, then drops the visits of any peer
        // whose binding vanished or changed, and replaces the stored bindings with the new table.
        var entrantTable = new Dictionary<int, string>();
        // The host's own identity is reserved first, so a peer presenting it is left unbound.
        ISet<string> used = new HashSet<string>(StringComparer.Ordinal)
            { FigureVisitorIdentity };
        if (inputs != null)
            foreach (var (peer, _, input) in inputs)
            {
                // Peer numbers outside 2 to 256 are skipped. For a repeated peer only its first
                // row counts. Inputs for a different world are ignored.
                if (peer is < 2 or > 256 || entrantTable.ContainsKey(peer) || !input.MatchesWorld(World))
                    continue;
                string identity;
                if (input.FigureVisitorIdentity == null)
                {
                    // A peer without an identity keeps its previous one, or gets a
                    // private random one.
                    if (!_figureEncounterPeerIdentities.TryGetValue(peer, out identity!))
                    {
                        // The random identity is stored with the new bindings at the end, so later
                        // syncs keep it for as long as the peer stays present.
                        identity = Guid.NewGuid().ToString("N");
                    }
                }
                else if (!TryFigureVisitorIdentity(input.FigureVisitorIdentity, out identity!))
                    continue;
                // Add fails when the host or an earlier peer in this batch already holds the
                // identity. That peer is then left out of the table and loses its visits below.
                if (used.Add(identity)) entrantTable[peer] = identity;
            }

        // Dropping a missing peer removes its connection-local visits. A peer with a new
        // identity does the same, while unchanged peers keep their visits.
        foreach (var (peer, identity) in _figureEncounterPeerIdentities)
            if (!entrantTable.TryGetValue(peer, out var replacement)
                || identity != replacement)
                RemoveFigureEncounterPeerVisits(peer);
        _figureEncounterPeerIdentities.Clear();
        foreach (var pair in entrantTable) _figureEncounterPeerIdentities.Add(
            pair.Key, pair.Value);
    }

    /// <summary>
    /// Keys are gathered into the shared scratch list first and removed afterwards, because a
    /// dictionary cannot be changed while it is being enumerated.
    /// </summary>
    void RemoveFigureEncounterPeerVisits(int peer)
    {
        _figureEncounterExpiredVisitors.Clear();
        foreach (var key in _figureEncounterVisits.Keys)
            if (key.Peer == peer) _figureEncounterExpiredVisitors.Add(key);
        foreach (var key in _figureEncounterExpiredVisitors)
            _figureEncounterVisits.Remove(key);
    }

    /// <summary>
    /// Peer 1 is this machine: a visitor there drives when it has a figure car or a vehicle, or
    /// when it is Player 1 and mounted. Other peers drive when any figure car or vehicle pilot
    /// record matches both their peer and local numbers.
    /// </summary>
    bool FigureEncounterVisitorDriving(int peer, int local)
    {
        if (peer == 1)
            return FigureCarForLocal(local) >= 0 || LocalVehicleIndex(local) >= 0
                || local == 1 && MountedIndex >= 0;
        foreach (var pilot in _figureCarPilots.Values)
            if (pilot.Peer == peer && pilot.Local == local)
                return true;
        foreach (var pilot in _remoteVehiclePilots)
            if (pilot != null && pilot.Peer == peer && pilot.Local == local)
                return true;
        return false;
    }

    /// <summary>
    /// Rebuilds the current visitors, which are active local players and, on a host, either the
    /// validated seekers from the input batch or each remote player as local 1. It then deletes
    /// visits whose peer and local pair is no longer in the active set.
    /// </summary>
    void CaptureFigureEncounterVisitors()
    {
        void AddVisitor(int peer, int local, Vector3 position) => AddFigureVisitor(peer, local, position);
        _figureEncounterVisitors.Clear();
        _figureEncounterActiveVisitors.Clear();
        for (int i = 1; i <= Math.Clamp(LocalPlayers, 1, 4); i++)
            if (IsLocalPlayerActive(i))
                AddVisitor(1, i, PlayerByIndex(i).Position);
        if (LanHostActive)
        {
            if (_hasFigureInputBatch)
                foreach (var (peer, local, seeker, _, _, _) in _validatedFigureSeekers)
                    AddVisitor(peer, local, seeker);
            else if (RemotePlayers != null)
                foreach (var remote in RemotePlayers)
                    AddVisitor(remote.Slot, 1, remote.Pos);
        }

        // The removals go through the scratch list so that the visits dictionary is not changed
        // while it is being enumerated.
        _figureEncounterExpiredVisitors.Clear();
        foreach (var key in _figureEncounterVisits.Keys)
            if (!_figureEncounterActiveVisitors.Contains((key.Peer, key.Local)))
                _figureEncounterExpiredVisitors.Add(key);
        foreach (var key in _figureEncounterExpiredVisitors)
            _figureEncounterVisits.Remove(key);
    }

    void UpdateFigureEncounters(float dt)
    {
        // A non-finite, zero or negative time step does nothing at all, not even the visitor
        // capture.
        if (!float.IsFinite(dt) || dt <= 0f) return;
        const float FarDistanceSq = FigureEncounterReturnDistance * FigureEncounterReturnDistance;
        bool host = LanHostActive;
        // Switching between host and non-host discards every visit, since visits belong to one
        // role's view of the players.
        if (_figureEncounterHostRole != host)
        {
            ResetFigureEncounterVisits();
            _figureEncounterHostRole = host;
        }
        CaptureFigureEncounterVisitors();
        // A frame hitch or debugger pause must not consume several seconds of the return
        // requirement.
        dt = Math.Min(dt, 1f);
        for (int i = 0; i < Models.WorldFigureCount; i++)
        {
            var entity = FigureEntity(i);
            if (entity is null) continue;
            // Several local players and peers have independent visits to the same figure.
            foreach (var (peer, local, position, driving, visitorIdentity) in _figureEncounterVisitors)
            {
                // A null profile means the ledger cap has been reached, and that visitor earns
                // nothing this frame.
                var profile = FigureVisitorProfile(visitorIdentity, local, true);
                if (profile is null) continue;
                var visit = (peer, local, i);
                // A first personal find needs only a sighting while not driving. The sighting spot
                // becomes the visit anchor, so the return timer cannot start until the visitor is
                // far from both the figure and that spot.
                if (profile.Counts[i] == 0)
                {
                    // A driving visitor gets no credit.
                    if (!driving && CanSeeFigure(position, entity))
                    {
                        RecordFigureEncounter(i, peer, local, profile, true);
                        _figureEncounterVisits[visit] = new()
                            { HasVisitAnchor = true, VisitAnchor = position };
                    }
                    continue;
                }

                // Distance is measured in the horizontal plane only, so height differences neither
                // help nor hurt.
                float separationSquared = HorizontalDistanceSquared(position, entity.Pos);
                // The anchor is set only if the visitor is already inside the return distance,
                // which makes them leave before any away time counts.
                if (!_figureEncounterVisits.TryGetValue(visit, out var state))
                    _figureEncounterVisits.Add(visit, state = new()
                        // A new LAN visitor can spawn immediately beside a figure whose
                        // earlier visit never completed. Continuity is measured from that
                        // entrance.
                        { HasVisitAnchor = separationSquared < FarDistanceSq,
                          VisitAnchor = position });
                // While disarmed, away time builds only on frames spent far from both the figure
                // and the anchor. Arming records where the requirement was met.
                if (!state.Armed)
                {
                    // Accumulate contiguous time far from this figure and from the
                    // visit anchor.
                    bool away = separationSquared >= FarDistanceSq
                        && (!state.HasVisitAnchor
                            || HorizontalDistanceSquared(
                                position, state.VisitAnchor) >= FarDistanceSq);
                    // Any frame that is not away resets the timer to zero, so the away time must
                    // be unbroken.
                    state.FarSeconds = away ? state.FarSeconds + dt : 0f;
                    if (state.FarSeconds >= FigureEncounterReturnSeconds)
                    {
                        state.Armed = true;
                        state.FarAnchor = position;
                    }
                }
                // An armed visitor must still move at least 5 horizontal units (25 is its square)
                // from the arming spot, be on foot, and see the figure. Example: arming at one
                // spot and walking 4 units closer does not count yet.
                if (!driving && state.Armed && HorizontalDistanceSquared(
                        position, state.FarAnchor) >= 25f
                    && CanSeeFigure(position, entity))
                {
                    // Each visitor's return is recorded independently.
                    RecordFigureEncounter(i, peer, local, profile, false);
                    // This disarms and re-anchors at the return spot, so each later return needs a
                    // new away period.
                    state.Armed = false;
                    state.HasVisitAnchor = true;
                    state.VisitAnchor = position;
                    state.FarSeconds = 0f;
                }
            }
        }
    }

    /// <summary>
    /// Adds one encounter to the world aggregate and to one ledger. It does nothing once either
    /// count has reached MaximumFigureEncounterCount. A world first also sets the found bit and
    /// records its finder. The finder slot is the local index for peer 1 and the peer number
    /// otherwise.
    /// </summary>
    void RecordFigureEncounter(int index, int peer, int local,
                               FigureVisitorProgress profile, bool firstPersonal)
    {
        int count = FigureEncounterCount(index);
        // Redundant edge-case visits cannot grow a ledger beyond its encoded bound.
        if (count >= MaximumFigureEncounterCount
            || profile.Counts[index] >= MaximumFigureEncounterCount) return;
        bool first = !IsFigureFound(index);
        if (first)
        {
            FigureFoundMask |= 1UL << index;
            FigureFoundEventSequence++;
            _lastFigureFoundIndex = index;
            _lastFigureUniqueFinderSlot = peer == 1 ? local : peer;
        }
        // A found figure's count from FigureEncounterCount is at least 1, so a repeat adds one to
        // that value.
        _figureEncounterCounts[index] = first ? 1 : count + 1;
        FigureEncounterEventSequence++;
        profile.Counts[index]++;
        profile.Mask |= 1UL << index;
        profile.Sequence++;
        profile.LastIndex = index;
        // Ties this ledger event to the world sequence, which is the position that
        // ValidFigureVisitorState and the later client toast selection compare.
        profile.LastWorldSequence = FigureEncounterEventSequence;
        _lastFigureEncounterIndex = index;
        _lastFigureEncounterFinderSlot = peer == 1 ? local : peer;
        _lastFigureEncounterEventWasLocal = peer == 1;
        if (first) FigureLastFinderSlot = _lastFigureEncounterFinderSlot;
        FigureCollectionDirty = CollectionDirty = true;
        // Finds by remote peers update state only. Announcements and the hunt stop happen only for
        // visitors on this machine.
        if (peer != 1) return;
        // Player 1 finding the followed figure ends the hunt.
        if (local == 1 && _followFigureIndex == index && OwnsFigureWaypoint)
            StopFigureHunt();
        ShowPersonalFigureEncounter(index, local, profile.Counts[index], firstPersonal);
    }

    void ShowPersonalFigureEncounter(int index, int finderSlot, int personalCount, bool first)
    {
        _lastFigureEncounterEventWasLocal = true;
        _lastFigureEncounterCount = personalCount;
        // A first personal find goes through the full found announcement. Later finds take the
        // repeat path below.
        if (first) { ShowFigureFound(index, finderSlot); return; }
        FigureEncounterToastSequence++;
        _lastFoundGrantedCompletionBonus = false;
        // Repeated encounters are announced, but distinctness and completion are unchanged.
        LastFigureFound = Models.WorldFigureNames[index];
        // A repeat announcement uses the figure's name with an 8-second timer and resets the
        // completion bonus flag.
        LastFigureFoundTimer = 8f;
        FigureLastFinderSlot = finderSlot;
        LastCraft = LastFigureFoundTitle;
        FigureCollectionDirty = CollectionDirty = true;
    }

    /// <summary>
    /// Checks an aggregate. Counts need one entry per figure, the mask may use only the low
    /// WorldFigureCount bits, and a count must be nonzero exactly where the mask bit is set and no
    /// more than the maximum. A last index needs a nonzero finder slot and count, while no last
    /// index needs slot 0. The sequence must equal the sum of counts.
    /// </summary>
    internal static bool ValidFigureEncounterState(
        int[]? counts, int sequence, int lastIndex, int lastSlot, ulong mask)
    {
        if (counts == null || counts.Length != Models.WorldFigureCount
            || sequence < 0 || lastIndex < -1 || lastIndex >= Models.WorldFigureCount
            || lastSlot < 0 || lastSlot > 256
            || (mask & ~(~0UL >> (64 - Models.WorldFigureCount))) != 0
            || (lastIndex >= 0 && (lastSlot == 0 || counts[lastIndex] == 0))
            || (lastIndex < 0 && lastSlot != 0)) return false;
        // Example: counts 2, 0, 1 with mask 0b101 are valid with sequence 3 and invalid with
        // sequence 4.
        int events = 0;
        for (int i = 0; i < counts.Length; i++)
        {
            int count = counts[i];
            // A count must be within bounds and nonzero exactly for found figures.
            if (count is < 0 or > MaximumFigureEncounterCount
                || ((mask & (1UL << i)) != 0 ? count == 0 : count != 0))
                return false;
            events += count;
        }
        return sequence == events;
    }

    internal static bool ValidFigureVisitorState(
        NetFigureVisitorEncounterState state, int[] worldCounts,
        int worldSequence, ulong worldMask)
    {
        // Passing Peer as the last slot whenever a last index exists means the inner slot rule
        // always holds. The ledger's mask must also lie within the world mask, and
        // LastWorldSequence must be 0 exactly when there is no last index and otherwise within 1
        // to worldSequence.
        if (state.Peer is < 1 or > 256 || state.LocalSlot is < 1 or > 4
            || (state.FoundMask & ~worldMask) != 0
            || !ValidFigureEncounterState(state.Counts, state.EventSequence,
                state.LastIndex, state.LastIndex < 0 ? 0 : state.Peer, state.FoundMask)
            || state.LastWorldSequence < 0
            || state.LastWorldSequence > worldSequence
            || (state.LastIndex < 0
               ? state.LastWorldSequence != 0 : state.LastWorldSequence == 0))
            return false;
        // A visitor profile cannot exceed the shared world count.
        for (int i = 0; i < Models.WorldFigureCount; i++)
            if (state.Counts[i] > worldCounts[i]) return false;
        // All per-figure counts are within the world counts.
        return true;
    }

    /// <summary>Validate a whole aggregate before adoption; callers mutate only after this.</summary>
    public bool CanApplyNetworkFigureEncounters(NetSnapshot snapshot)
    {
        // Rejects a missing snapshot, one without encounter state, and one whose world identity
        // differs from this world.
        if (snapshot == null || !snapshot.HasFigureEncounterState
            || (snapshot.HasWorldIdentity && !snapshot.MatchesWorld(World)))
            return false;
        // The snapshot's found mask is used when it carries one. Otherwise the local mask must
        // agree with the snapshot's counts.
        ulong worldMask = snapshot.HasFigureCollectionState
            ? snapshot.FigureFoundMask : FigureFoundMask;
        if (!ValidFigureEncounterState(snapshot.FigureEncounterCounts,
                snapshot.FigureEncounterEventSequence,
                snapshot.FigureEncounterLastIndex,
                snapshot.FigureEncounterLastFinderSlot, worldMask)
            || snapshot.FigureVisitorEncounters.Count > Math.Min(MaximumFigureVisitorProfiles, 256 * 4)) return false;

        var peerSigned = new HashSet<(int, int)>();
        // Sums are kept as long so many rows cannot overflow. Each figure's sum across rows may
        // not exceed its world count.
        var sums = new long[Models.WorldFigureCount];
        foreach (var state in snapshot.FigureVisitorEncounters)
        {
            // A malformed or duplicate row rejects the whole aggregate.
            if (!peerSigned.Add((state.Peer, state.LocalSlot))
                || !ValidFigureVisitorState(state, snapshot.FigureEncounterCounts,
                    snapshot.FigureEncounterEventSequence, worldMask))
                return false;
            for (int i = 0; i < Models.WorldFigureCount; i++)
            {
                sums[i] += state.Counts[i];
                if (sums[i] > snapshot.FigureEncounterCounts[i]) return false;
            }
            // An established local ledger may only grow.
            if (_receivedFigureEncounterState
                && state.Peer == (LanClientActive ? LanLocalSlot : 1)
                && _figureVisitorProfiles.TryGetValue((FigureVisitorIdentity,
                        state.LocalSlot), out var established))
            {
                if (state.EventSequence < established.Sequence) return false;
                for (int i = 0; i < Models.WorldFigureCount; i++)
                    if (state.Counts[i] < established.Counts[i]) return false;
                if (state.EventSequence == established.Sequence
                    && (state.LastIndex != established.LastIndex
                       || state.LastWorldSequence != established.LastWorldSequence))
                    return false;
            }
        }
        // The first aggregate is accepted without comparison to the local one, which may be legacy
        // or empty.
        if (!_receivedFigureEncounterState) return true;
        if (snapshot.FigureEncounterEventSequence < FigureEncounterEventSequence) return false;
        // The aggregate remains the monotonic consensus and rejects a stale announcement.
        for (int i = 0; i < Models.WorldFigureCount; i++)
            if (snapshot.FigureEncounterCounts[i] < _figureEncounterCounts[i]) return false;
        // An equal sequence is accepted only if the last event matches. Example: with a local
        // sequence of 7, last index 3 and slot 2, a snapshot with sequence 7 and last index 5 is
        // rejected.
        return snapshot.FigureEncounterEventSequence > FigureEncounterEventSequence
            || (snapshot.FigureEncounterLastIndex == _lastFigureEncounterIndex
                && snapshot.FigureEncounterLastFinderSlot == _lastFigureEncounterFinderSlot);
    }

    /// <summary>Adopt a validated encounter aggregate and the local visitors' ledgers.
    /// Returns false when the aggregate was rejected.</summary>
    public bool ApplyNetworkFigureEncounters(NetSnapshot snapshot)
    {
        if (!CanApplyNetworkFigureEncounters(snapshot)) return false;
        bool hadState = _receivedFigureEncounterState;
        // Durable means saved collection data must be rewritten. That holds for a first aggregate
        // or a changed sequence.
        bool durable = !hadState || snapshot.FigureEncounterEventSequence != FigureEncounterEventSequence;
        int localPeer = LanClientActive ? LanLocalSlot : 1;
        NetFigureVisitorEncounterState? latestLocal = null;
        // The first received aggregate replaces every local visitor ledger.
        if (!hadState) _figureVisitorProfiles.Clear();
        foreach (var state in snapshot.FigureVisitorEncounters)
            if (state.Peer == localPeer)
            {
                // Records whether the ledger existed before this apply. A ledger created here
                // always counts as a durable change.
                bool keyedByAdapter = _figureVisitorProfiles.ContainsKey(
                    (FigureVisitorIdentity, state.LocalSlot));
                var profile = FigureVisitorProfile(
                    FigureVisitorIdentity, state.LocalSlot, true);
                if (profile is null) continue;
                durable |= !keyedByAdapter
                    || state.EventSequence != profile.Sequence
                    || state.FoundMask != profile.Mask;
                // A client can miss an intervening update and receive a newer one.
                // The host's latest ledger is the authority; adopt it without
                // announcing stale per-step events.
                if (hadState && state.EventSequence > profile.Sequence && state.LastIndex >= 0
                    && (latestLocal is null
                        || state.LastWorldSequence > latestLocal.Value.LastWorldSequence))
                    latestLocal = state;
                // The host's ledger overwrites the local one outright rather than being merged
                // with it.
                Array.Copy(state.Counts, profile.Counts, Models.WorldFigureCount);
                profile.Mask = state.FoundMask;
                profile.Sequence = state.EventSequence;
                profile.LastIndex = state.LastIndex;
                profile.LastWorldSequence = state.LastWorldSequence;
            }
        Array.Copy(snapshot.FigureEncounterCounts, _figureEncounterCounts, Models.WorldFigureCount);
        FigureEncounterEventSequence = snapshot.FigureEncounterEventSequence;
        _lastFigureEncounterIndex = snapshot.FigureEncounterLastIndex;
        _lastFigureEncounterFinderSlot = snapshot.FigureEncounterLastFinderSlot;
        _receivedFigureEncounterState = true;
        // The event is marked local only when one of this machine's ledgers produced the
        // announcement.
        _lastFigureEncounterEventWasLocal = latestLocal is not null;
        if (durable) FigureCollectionDirty = CollectionDirty = true;
        if (latestLocal is { } toast)
        {
            if (toast.LocalSlot == 1 && _followFigureIndex == toast.LastIndex
                && OwnsFigureWaypoint) StopFigureHunt();
            // A personal count of 1 means this is the visitor's first find of that figure, which
            // selects the full found announcement.
            ShowPersonalFigureEncounter(toast.LastIndex, toast.LocalSlot,
                toast.Counts[toast.LastIndex], toast.Counts[toast.LastIndex] == 1);
        }
        // The bonus check runs after every accepted apply, whether or not anything changed.
        GrantFigureCollectionBonus();
        return true;
    }

    // Captures the encounter aggregate and the ledger of every present visitor.
    public void CaptureFigureEncounters(NetSnapshot? snapshot)
    {
        if (snapshot == null)
            return;

        // Normalizes counts and the sequence first, so the copy matches the found mask and its
        // sum, which are the rules ValidFigureEncounterState checks on receipt.
        RestoreLegacyFigureEncounterCounts(false);
        snapshot.HasFigureEncounterState = true;
        // A clone keeps later local encounters from changing a snapshot already built.
        snapshot.FigureEncounterCounts = (int[])_figureEncounterCounts.Clone();
        snapshot.FigureEncounterEventSequence = FigureEncounterEventSequence;
        snapshot.FigureEncounterLastIndex = _lastFigureEncounterIndex;
        snapshot.FigureEncounterLastFinderSlot = _lastFigureEncounterFinderSlot;
        snapshot.FigureVisitorEncounters.Clear();
        var scope = new SnapshotScope { snapshot = snapshot };
        void AddVisitorState(int peer, int local, string identity) => AddVisitorEncounter(peer, local, identity, ref scope);
        // Local visitors are written under this machine's identity as peer 1.
        for (int local = 1; local <= Math.Clamp(LocalPlayers, 1, 4); ++local)
            if (IsLocalPlayerActive(local))
                AddVisitorState(1, local, FigureVisitorIdentity);
        // Remote rows are written only for peers with a bound identity. Seekers from the input
        // batch take precedence over the remote player list.
        if (LanHostActive && _hasFigureInputBatch)
        {
            foreach (var (peer, local, _, _, _, _) in _validatedFigureSeekers)
                if (_figureEncounterPeerIdentities.TryGetValue(peer, out var identity))
                    AddVisitorState(peer, local, identity);
        }
        else if (LanHostActive && RemotePlayers != null)
        {
            foreach (var remote in RemotePlayers)
                if (_figureEncounterPeerIdentities.TryGetValue(remote.Slot, out var identity))
                    AddVisitorState(remote.Slot, 1, identity);
        }
    }

    // The ordinary campaign save mirrors the authoritative snapshot state. Peer slots
    // are connection-local and therefore omitted.
    public string CaptureFigureEncounterSave()
    {
        // The format is 1, then the sequence, then the comma-joined counts, separated by bars.
        // Example: counts 1, 0, 3 give "1|4|1,0,3".
        RestoreLegacyFigureEncounterCounts(false);
        return "1|" + FigureEncounterEventSequence.ToString(
                System.Globalization.CultureInfo.InvariantCulture)
            + "|" + string.Join(',', _figureEncounterCounts);
    }
}
