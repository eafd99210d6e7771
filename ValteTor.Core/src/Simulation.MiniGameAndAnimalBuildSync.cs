/*
 * Keeps LAN mini-game rounds, client animal-build requests and brick-activity actions in step
 * between the host and its clients. On the host, CaptureMultiplayerMiniGame and
 * CaptureNetworkAnimalBuildResults write the current round and per-peer build replies into an
 * outgoing NetSnapshot, while SyncClientAnimalBuildRequests and SyncClientBrickActivities read the
 * peers' NetInput list. On a client, ApplyNetworkMiniGame, ObserveInactiveMultiplayerMiniGame and
 * ApplyNetworkAnimalBuildResults read snapshots back. Round ids and request sequence numbers are
 * compared at every step so that late or repeated messages are ignored. A pending client request
 * ends when the host echoes its sequence or, for animal builds, after a 15-second timeout.
 */
using System.Net.Sockets;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// The order of the checks sets priority: chess, garden, shared activity and co-op switch come
    /// before any competitive game, and when no mini game is active the generic
    /// MiniGameProgressText is returned.
    /// </summary>
    public string MiniGameProgressForLocal(int local)
    {
        if (LifeSizeChessActive) return ChessProgressForLocal(local);
        if (GardenGameActive) return GardenProgressFor(local);
        if (SharedActivityControlled) return SharedActivityProgressForLocal(local);
        if (CoopSwitchActive) return CoopSwitchProgressText;
        int id = MiniGameLocalId(local);
        if (!AnyMiniGameActive) return MiniGameProgressText;
        if (BuildContestActive) return BuildContestProgressForLocal(local);
        // Takes the timer of the first active game in this order, and 0 for any other game. Build
        // contests have already returned above.
        float shown = TagActive ? TagTimer : HideSeekActive ? HideSeekTimer : ParcoursActive ? ParcoursTimer : CollectRaceActive ? CollectRaceTimer : KingActive ? KingTimer : 0;
        // Ceiling rounds partial seconds up and Max stops negative timers from showing, so 12.2
        // shows as 13s and -0.4 as 0s.
        int seconds = Math.Max(0, (int)MathF.Ceiling(shown));
        if (TagActive) return $"Tikkertje · {_tagSurvival.GetValueOrDefault(id):0}s vrij · nog {seconds}s · tikker: {MiniGamePlayerName(TaggerId)}";
        // While GameCountdown runs, hide-and-seek shows the hiding phase and the seeker's name.
        // After that it shows found/total and the arena radius.
        if (HideSeekActive) return GameCountdown > 0 ? $"Verstoppen · nog {(int)MathF.Ceiling(GameCountdown)}s · zoeker: {MiniGamePlayerName(HideSeekSeekerId)}" : $"Verstoppertje · {HideSeekFound}/{HideSeekTotal} gevonden · nog {seconds}s · arena {HideSeekArenaRadius:0}m";
        // Tag and hide-and-seek are handled above, so this only holds back the live status of the
        // games below during the countdown.
        if (GameCountdown > 0) return MiniGameProgressText;
        if (ParcoursActive) return $"Parcours · {_parcoursProgress.GetValueOrDefault(id)}/{ParcoursTotal} vlaggen · {seconds}s";
        if (CollectRaceActive) return $"Verzamelrace · jij {_collectRaceScore.GetValueOrDefault(id)} · nog {CollectRaceItems.Count} · {seconds}s";
        if (KingActive) return $"Koning · jij {_kingTime.GetValueOrDefault(id):0}s in de cirkel · nog {seconds}s";
        return MiniGameProgressText;
    }

    /// <summary>
    /// Runs on the host only, because clients return at once. The lifecycle update runs first so
    /// that round id, kind and result are current before they are packaged. The countdown is
    /// clamped to 0..30 seconds.
    /// </summary>
    public void CaptureMultiplayerMiniGame(NetSnapshot snapshot)
    {
        if (snapshot is null || LanClientActive) return;
        UpdateMultiplayerMiniGameLifecycle();
        NetMiniGameState state = new()
        {
            RoundId = _multiplayerRoundId,
            Kind = _multiplayerRoundKind,
            Active = MultiplayerMiniGameIsActive,
            Countdown = Math.Clamp(GameCountdown, 0, 30),
            Result = _multiplayerResult
        };
        // Only the fields that matter for the round's kind are filled. Any other kind, None
        // included, keeps the defaults of NetMiniGameState.
        switch (_multiplayerRoundKind)
        {
            case NetMiniGameKind.Tag:
                state.Timer = MathF.Max(0, TagTimer);
                state.SeekerId = TaggerId;
                state.WinnerId = TagWinnerId;
                state.Cooldown = TagCooldown;
                break;
            case NetMiniGameKind.Hide:
                state.Timer = MathF.Max(0, HideSeekTimer);
                state.SeekerId = HideSeekSeekerId;
                state.Total = HideSeekTotal;
                state.Found = HideSeekFound;
                state.Center = HideSeekArenaCenter;
                state.Radius = HideSeekArenaRadius;
                state.Hint = HideSeekHintTarget;
                // A winner is reported only for a finished round where every hider was found and
                // there was at least one. For example, 3/3 found and no longer active gives the
                // seeker's id, while 2/3 gives 0.
                state.WinnerId = !HideSeekActive && HideSeekFound == HideSeekTotal && HideSeekTotal > 0 ? HideSeekSeekerId : 0;
                break;
            case NetMiniGameKind.Parcours:
                state.Timer = MathF.Max(0, ParcoursTimer);
                state.WinnerId = ParcoursWinnerId;
                state.Total = ParcoursTotal;
                state.Targets.AddRange(ParcoursCheckpoints);
                break;
            case NetMiniGameKind.Top:
                state.Timer = MathF.Max(0, TopRaceTimer);
                state.WinnerId = TopRaceWinnerId;
                state.Goal = TopGoal;
                break;
            case NetMiniGameKind.Collect:
                state.Timer = MathF.Max(0, CollectRaceTimer);
                state.WinnerId = CollectRaceWinnerId;
                state.Targets.AddRange(CollectRaceItems);
                break;
            case NetMiniGameKind.King:
                state.Timer = MathF.Max(0, KingTimer);
                state.WinnerId = KingWinnerId;
                state.Goal = KingZone;
                break;
            case NetMiniGameKind.Build:
                state.Timer = MathF.Max(0, BuildContestTimer);
                state.WinnerId = BuildContestWinnerId;
                break;
        }
        // Each participant carries one Score whose meaning depends on the kind: seconds in the
        // circle for King, survival seconds for Tag, the build score for Build, and the collect
        // count otherwise. Progress and the found flag are sent for every kind.
        foreach (int id in _miniGameParticipants)
            state.Participants.Add(new(id,
                _multiplayerRoundKind == NetMiniGameKind.King ? _kingTime.GetValueOrDefault(id)
                : _multiplayerRoundKind == NetMiniGameKind.Tag ? _tagSurvival.GetValueOrDefault(id)
                : _multiplayerRoundKind == NetMiniGameKind.Build ? BuildContestScoreForParticipant(id)
                : _collectRaceScore.GetValueOrDefault(id),
                _parcoursProgress.GetValueOrDefault(id),
                _hideSeekFound.Contains(id)));
        snapshot.MultiplayerMiniGame = state;
        // Results of clients' mini-game requests ride along so that each client can clear its own
        // pending request.
        snapshot.MiniGameRequestResults.AddRange(_miniGameRequestResults.Values);
    }

    /// <summary>
    /// Takes only the result that is addressed to this client's slot and carries the sequence of
    /// its outstanding request. A match clears that request, and when announce is true a rejection
    /// shows the host's message.
    /// </summary>
    private void ApplyMiniGameRequestResults(NetSnapshot snapshot, bool announce)
    {
        foreach (NetMiniGameRequestResult result in snapshot.MiniGameRequestResults)
        {
            // When no request is pending, the null-conditional comparison is never equal, so every
            // result is skipped.
            if (result.Peer != LanLocalSlot || _pendingMiniGameRequest?.Sequence != result.Sequence) continue;
            _pendingMiniGameRequest = null;
            if (announce && !result.Accepted) LastCraft = result.Message;
        }
    }

    /// <summary>
    /// On a client, takes a valid inactive round state whose id is not older than the current one.
    /// It records the round as closed and drops network control, but it does not end local games or
    /// copy any game fields. It returns true only when the state was taken.
    /// </summary>
    public bool ObserveInactiveMultiplayerMiniGame(NetSnapshot snapshot)
    {
        if (!LanClientActive || snapshot is null || (snapshot.HasWorldIdentity && !snapshot.MatchesWorld(World)) ||
            !NetIO.ValidMiniGameState(snapshot.MultiplayerMiniGame) || snapshot.MultiplayerMiniGame.Active ||
            snapshot.MultiplayerMiniGame.RoundId < _multiplayerRoundId) return false;
        ApplyMiniGameRequestResults(snapshot, false);
        _multiplayerRoundId = snapshot.MultiplayerMiniGame.RoundId;
        // The closed id only grows. This lets ApplyNetworkMiniGame refuse a later active packet
        // for a round at or below it.
        _closedMultiplayerRoundId = Math.Max(_closedMultiplayerRoundId, _multiplayerRoundId);
        _multiplayerRoundKind = snapshot.MultiplayerMiniGame.Kind;
        _multiplayerWasActive = false;
        _networkMiniGameControlled = false;
        _multiplayerResult = snapshot.MultiplayerMiniGame.Result;
        return true;
    }

    /// <summary>
    /// Mirrors the host's round on a client. It returns false for an invalid state, a world
    /// mismatch or an outdated round, and true once the state has been applied.
    /// </summary>
    public bool ApplyNetworkMiniGame(NetSnapshot snapshot)
    {
        if (!LanClientActive || snapshot is null ||
            (snapshot.HasWorldIdentity && !snapshot.MatchesWorld(World)) ||
            !NetIO.ValidMiniGameState(snapshot.MultiplayerMiniGame)) return false;
        ApplyMiniGameRequestResults(snapshot, true);
        NetMiniGameState state = snapshot.MultiplayerMiniGame;
        // Refuses older rounds and active states of rounds already closed. For example, with
        // closed id 5, an active state with id 5 is refused and id 6 is accepted.
        if (state.RoundId < _multiplayerRoundId || (state.Active && state.RoundId <= _closedMultiplayerRoundId)) return false;
        if (!state.Active) _closedMultiplayerRoundId = Math.Max(_closedMultiplayerRoundId, state.RoundId);
        bool newRound = state.RoundId != _multiplayerRoundId || state.Kind != _multiplayerRoundKind;
        // Computed before any state changes: true when this client was already following an active
        // host round. The result handling below uses it.
        bool replacingOwnRound = _networkMiniGameControlled && MultiplayerMiniGameIsActive;
        // A None kind means the host stopped the round. Local games are ended only when they were
        // being driven by the network.
        if (state.Kind == NetMiniGameKind.None)
        {
            if (_networkMiniGameControlled) { EndActiveMiniGames(); LastCraft = "De host heeft de gezamenlijke ronde gestopt."; }
            _multiplayerRoundId = state.RoundId;
            return true;
        }
        // The flag is raised only while ending games, and finally clears it even if ending throws.
        _applyingMiniGameState = true;
        try
        {
            // Local games end on a change of round or kind, and also when an active host round
            // arrives while local games were not network-driven.
            if (newRound || (state.Active && !_networkMiniGameControlled)) EndActiveMiniGames();
        }
        finally { _applyingMiniGameState = false; }
        _multiplayerRoundId = state.RoundId;
        _multiplayerRoundKind = state.Kind;
        _networkMiniGameControlled = true;
        GameCountdown = state.Countdown;
        // Every score map is rebuilt from the snapshot each time, so the host's values replace all
        // local ones.
        _miniGameParticipants.Clear();
        _parcoursProgress.Clear();
        _collectRaceScore.Clear();
        _kingTime.Clear();
        _tagSurvival.Clear();
        _hideSeekFound.Clear();
        // Build scores are reset only for build rounds, so other kinds leave the contest tallies
        // alone.
        if (state.Kind == NetMiniGameKind.Build) { _buildContestScores.Clear(); Array.Clear(BuildScore); }
        foreach (NetMiniGameParticipant p in state.Participants)
        {
            _miniGameParticipants.Add(p.Id);
            _parcoursProgress[p.Id] = p.Progress;
            // Score is a float, and the int cast truncates it, so 4.9 becomes 4.
            _collectRaceScore[p.Id] = (int)p.Score;
            _kingTime[p.Id] = p.Score;
            _tagSurvival[p.Id] = p.Score;
            if (p.Found) _hideSeekFound.Add(p.Id);
            if (state.Kind == NetMiniGameKind.Build)
            {
                _buildContestScores[p.Id] = (int)p.Score;
                // Copies the score into the split-screen slot, from 1 to LocalPlayers, whose
                // mini-game id matches this participant.
                for (int local = 1; local <= LocalPlayers; local++)
                    if (p.Id == MiniGameLocalId(local)) BuildScore[local] = (int)p.Score;
            }
        }
        switch (state.Kind)
        {
            case NetMiniGameKind.Tag:
                TagActive = state.Active; TagTimer = state.Timer; TaggerId = state.SeekerId;
                TagWinnerId = state.WinnerId; TagCooldown = state.Cooldown;
                break;
            case NetMiniGameKind.Hide:
                HideSeekActive = state.Active; HideSeekTimer = state.Timer; HideSeekSeekerId = state.SeekerId;
                HideSeekFound = state.Found; HideSeekTotal = state.Total;
                HideSeekArenaCenter = state.Center; HideSeekArenaRadius = state.Radius;
                HideSeekHintTarget = state.Hint; HideSeekHintOn = state.Hint.HasValue;
                // The hint distance is horizontal only: X and Z from the camera eye to the hint
                // point.
                HideSeekHintDistance = state.Hint.HasValue
                    ? Vector2.Distance(new(Camera.Eye.X, Camera.Eye.Z), new(state.Hint.Value.X, state.Hint.Value.Z)) : 0;
                break;
            case NetMiniGameKind.Parcours:
                ParcoursActive = state.Active; ParcoursTimer = state.Timer; ParcoursWinnerId = state.WinnerId;
                ParcoursTotal = state.Total; ParcoursCheckpoints.Clear(); ParcoursCheckpoints.AddRange(state.Targets);
                break;
            case NetMiniGameKind.Top:
                TopRaceActive = state.Active; TopRaceTimer = state.Timer; TopRaceWinnerId = state.WinnerId; TopGoal = state.Goal;
                break;
            case NetMiniGameKind.Collect:
                CollectRaceActive = state.Active; CollectRaceTimer = state.Timer; CollectRaceWinnerId = state.WinnerId;
                CollectRaceItems.Clear(); CollectRaceItems.AddRange(state.Targets);
                break;
            case NetMiniGameKind.King:
                KingActive = state.Active; KingTimer = state.Timer; KingWinnerId = state.WinnerId; KingZone = state.Goal;
                break;
            case NetMiniGameKind.Build:
                BuildContestActive = state.Active; BuildContestTimer = state.Timer;
                BuildContestWinnerId = state.WinnerId; BuildContestWinner = state.WinnerId;
                break;
        }
        // A round that is both new and active is announced with the first local player's
        // instructions.
        if (newRound && state.Active)
        {
            LastCraft = "Samen gestart! " + MiniGameInstructionForLocal(1);
            ChooseAdventure(2);
        }
        // A result is shown for a finished round with text when this client saw a new round or
        // kind, or was already following the round.
        if (!state.Active && ((replacingOwnRound && !newRound) || newRound) && state.Result.Length > 0)
        {
            LastCraft = state.Result;
            if (state.Kind == NetMiniGameKind.Build)
            {
                // Stars for a build win are given only to a client that followed the round. The
                // last rewarded round id stops a repeated snapshot of the same round from paying
                // again.
                if (replacingOwnRound && !newRound && state.RoundId > _buildContestLastRewardedRound && OwnsMiniGameParticipant(state.WinnerId))
                {
                    _buildContestLastRewardedRound = state.RoundId; Stars += 3; GameWinBurst(true);
                }
            }
            else if (replacingOwnRound && !newRound && OwnsMiniGameParticipant(state.WinnerId)) { Stars += 3; GameWinBurst(true); }
            // Only a round this client followed is recorded as a result. A finished round seen for
            // the first time is not.
            if (replacingOwnRound && !newRound)
                RememberLegacyMiniGameResult(LegacyCompetitiveGameId(state.Kind), state.Result);
        }
        return true;
    }

    /// <summary>
    /// Outcome of the most recent finished animal-build request, whether it was answered by the
    /// host or timed out.
    /// </summary>
    public bool LastNetworkAnimalBuildSucceeded { get; private set; }
    public int LastNetworkAnimalBuildResultSequence { get; private set; }
    /// <summary>
    /// Client side: checks the request locally and stores it as pending for the next input. It
    /// always returns false, because the animal only exists after the host replies, and reason
    /// carries the text to show.
    /// </summary>
    private bool QueueNetworkAnimalBuildRequest(string species, Vector3 desired, Vector3? visibleFrom,
        Vector3? facing, out string reason)
    {
        // Capturing first lets a timed-out request clear before the pending check, so one lost
        // reply cannot block new requests.
        CaptureNetworkAnimalBuildRequest(); if (_pendingAnimalBuild.HasValue)
        { reason = "De host controleert je vorige dier nog. Wacht heel even."; return false; }
        // The species is looked up by exact name, and its list index is what goes over the
        // network.
        int speciesId = -1; for (int i = 0; i < Models.BuildableAnimals.Count; i++)
            if (Models.BuildableAnimals[i].Name == species) { speciesId = i; break; }
        // Defaults to the player position and the flat camera forward. Y is zeroed so that the
        // facing is horizontal.
        Vector3 actor = visibleFrom ?? Player.Position, look = facing ?? Camera.FlatForward; look.Y = 0;
        // The squared comparison limits the target to 32 units from the actor.
        if (speciesId < 0 || !AnimalBuildPointInWorld(desired) || !AnimalBuildPointInWorld(actor) ||
            !float.IsFinite(look.X) || !float.IsFinite(look.Z) || look.LengthSquared() < 1e-3f ||
            Vector3.DistanceSquared(desired, actor) > 32f * 32f)
        { reason = "Kies een dier en richt op een vrije plek dichtbij je."; return false; }
        // The sequence wraps from int.MaxValue to 1, never 0 or negative, which matters because
        // the host requires Sequence > 0.
        look = Vector3.Normalize(look); _animalBuildSequence = _animalBuildSequence == int.MaxValue ? 1 : _animalBuildSequence + 1;
        _pendingAnimalBuild = new(_animalBuildSequence, (byte)speciesId, desired, actor, look);
        // Environment.TickCount64 is in milliseconds, and the timeout below measures from this
        // stamp.
        _pendingAnimalBuildStarted = Environment.TickCount64; LastNetworkAnimalBuildSucceeded = false;
        reason = LastNetworkAnimalBuildMessage = "Aan de LAN-host gevraagd om " + species + " te bouwen. Even wachten…"; return false;
    }
    /// <summary>
    /// A point counts as in the world when all coordinates are finite, its X/Z column is in bounds
    /// (checked at y 0), and Y lies between -32 and World.Height + 256.
    /// </summary>
    private bool AnimalBuildPointInWorld(Vector3 point)
        => World is not null && float.IsFinite(point.X) && float.IsFinite(point.Y) && float.IsFinite(point.Z) &&
           World.InBounds((int)MathF.Floor(point.X), 0, (int)MathF.Floor(point.Z)) &&
           point.Y >= -32f && point.Y <= World.Height + 256f;
    /// <summary>
    /// Expires a request after 15000 ms without an answer and marks the book views dirty. It
    /// returns the pending request for the outgoing input only while this is a LAN client.
    /// </summary>
    public NetAnimalBuildRequest? CaptureNetworkAnimalBuildRequest()
    {
        if (_pendingAnimalBuild.HasValue && Environment.TickCount64 - _pendingAnimalBuildStarted > 15000)
        {
            LastNetworkAnimalBuildResultSequence = _pendingAnimalBuild.Value.Sequence; _pendingAnimalBuild = null;
            LastNetworkAnimalBuildSucceeded = false; LastCraft = LastNetworkAnimalBuildMessage = "De host antwoordde niet. Controleer LAN en probeer het dier opnieuw.";
            BestiaryDirty = BlockBookDirty = true;
        }
        return LanClientActive ? _pendingAnimalBuild : null;
    }
    /// <summary>
    /// The timeout is measured from Environment.TickCount64, so dt has no effect here.
    /// </summary>
    public void AdvanceNetworkAnimalBuildRequests(float dt) => CaptureNetworkAnimalBuildRequest();
    /// <summary>
    /// Forgets the pending request, the cached host results and the last outcome.
    /// </summary>
    public void ResetNetworkAnimalBuildingSession()
    { _pendingAnimalBuild = null; _animalBuildResults.Clear(); LastNetworkAnimalBuildMessage = "";
      LastNetworkAnimalBuildSucceeded = false; LastNetworkAnimalBuildResultSequence = 0; }
    /// <summary>
    /// Host side, skipped while network entities are controlled elsewhere. It handles at most one
    /// request per peer per call and caches a result per peer, which is resent until that peer
    /// stops appearing in the inputs.
    /// </summary>
    public void SyncClientAnimalBuildRequests(IReadOnlyList<(int Peer, string Name, NetInput Input)>? inputs)
    {
        if (!LanHostActive || NetworkEntitiesControlled) return;
        HashSet<int> seenPeers = new();
        foreach ((int peer, _, NetInput input) in inputs ?? Array.Empty<(int, string, NetInput)>())
        {
            // Accepts peers 2..256 only. After the first entry for a peer, later ones are ignored,
            // as are inputs for another world.
            if (peer is < 2 or > 256 || !seenPeers.Add(peer) || !input.MatchesWorld(World) || input.AnimalBuildRequest is not NetAnimalBuildRequest request) continue;
            // A sequence that has already been answered is not built again. The cached result
            // keeps being sent, so a repeated request spawns only once.
            if (_animalBuildResults.TryGetValue(peer, out NetAnimalBuildResult oldResult) && oldResult.Sequence == request.Sequence) continue;
            // The actor position must lie within 4 units (16 squared) of the peer's reported
            // position, or of one of its local figure finders in slots 2..4 when at most three are
            // listed.
            bool nearbyFormerHost = Vector3.DistanceSquared(request.ActorPosition, input.Pos) <= 16f;
            if (!nearbyFormerHost && input.LocalFigureFinders is { Count: <= 3 })
                foreach (NetFigureFinder finder in input.LocalFigureFinders)
                {
                    byte finderSlot = finder.LocalSlot;
                    if (finderSlot is >= 2 and <= 4 && Vector3.DistanceSquared(request.ActorPosition, finder.Pos) <= 16f)
                    { nearbyFormerHost = true; break; }
                }
            // The host repeats the client's checks and also bounds the facing's squared length to
            // 1e-3..4.
            bool ready = request.Sequence > 0 && request.SpeciesIndex < Models.BuildableAnimals.Count && nearbyFormerHost &&
                         AnimalBuildPointInWorld(request.Desired) && AnimalBuildPointInWorld(request.ActorPosition) &&
                         Vector3.DistanceSquared(request.Desired, request.ActorPosition) <= 32f * 32f &&
                         float.IsFinite(request.Facing.X) && float.IsFinite(request.Facing.Y) && float.IsFinite(request.Facing.Z) &&
                         request.Facing.LengthSquared() is >= 1e-3f and <= 4f;
            bool accepted = false;
            string message = "Richt op een vrije plek dichtbij je en probeer opnieuw.";
            Entity? spawned = null;
            // The shared-world capacity check runs before any building, and a refusal replaces the
            // generic message.
            if (ready && !NetworkAnimalBuildFitsSharedWorld())
            {
                ready = false;
                message = "Er zijn te veel dieren in deze wereld om dit nieuwe dier aan iedereen te tonen. Vraag de host om eerst ruimte te maken.";
            }
            if (ready)
            {
                // Loads a block area 16 in each direction around the target column before trying
                // to build.
                int chunkX = (int)MathF.Floor(request.Desired.X), chunkZ = (int)MathF.Floor(request.Desired.Z);
                World.EnsureArea(chunkX - 16, chunkZ - 16, chunkX + 16, chunkZ + 16);
                Vector3 lookAt = request.Facing; lookAt.Y = 0;
                if (lookAt.LengthSquared() >= 1e-3f)
                    accepted = TryBuildAnimal(Models.BuildableAnimals[request.SpeciesIndex].Name, request.Desired,
                        out spawned, out message, request.ActorPosition, Vector3.Normalize(lookAt));
            }
            // On success the reply carries the host's LastCraft text rather than the message
            // returned by TryBuildAnimal.
            if (accepted) message = LastCraft;
            // The reply text is cut to 160 characters.
            if (message.Length > 160) message = message[..160];
            // The stored sequence is at least 1. The spawned entity's network id is sent only when
            // the build was accepted, and otherwise 0.
            _animalBuildResults[peer] = new(peer, Math.Max(1, request.Sequence), accepted,
                accepted ? spawned!.NetworkId : 0, message);
        }
        // Results for peers missing from this input list are removed, so they are no longer sent.
        List<int> stale = new(); foreach (int peer in _animalBuildResults.Keys) if (!seenPeers.Contains(peer)) stale.Add(peer);
        foreach (int peer in stale) _animalBuildResults.Remove(peer);
    }
    /// <summary>
    /// Counts world figures and tamed or persistent animals. Figures count as at least
    /// WorldFigureNames.Length, so every named figure keeps a slot. For example, with 10 names, 4
    /// figures present and 117 persistent animals, 10 + 117 = 127 fits, and one more animal does
    /// not.
    /// </summary>
    private bool NetworkAnimalBuildFitsSharedWorld()
    {
        int figures = 0, persistentAnimals = 0;
        foreach (Entity entity in Entities)
        {
            if (entity?.Model is null) continue;
            if (Models.IsWorldFigure(entity.Model)) figures++;
            else if (entity.Tamed || IsPersistentAnimal(entity)) persistentAnimals++;
        }
        return Math.Max(Models.WorldFigureNames.Length, figures) + persistentAnimals < 128;
    }
    /// <summary>
    /// Marks the snapshot as carrying results even when the list is empty, so clients can tell an
    /// empty list from an absent one.
    /// </summary>
    public void CaptureNetworkAnimalBuildResults(NetSnapshot? snapshot)
    { if (snapshot is null) return; snapshot.HasAnimalBuildResults = true; snapshot.AnimalBuildResults.Clear();
      foreach (NetAnimalBuildResult result in _animalBuildResults.Values) snapshot.AnimalBuildResults.Add(result); }
    /// <summary>
    /// On a client with a pending request, takes the first result for its own slot and sequence. It
    /// clears the request, records the outcome and returns true, and returns false when nothing
    /// matched.
    /// </summary>
    public bool ApplyNetworkAnimalBuildResults(NetSnapshot? snapshot, int localNetSlot)
    {
        if (!LanClientActive || snapshot is null || !snapshot.HasAnimalBuildResults || _pendingAnimalBuild is null) return false;
        bool changed = false;
        foreach (NetAnimalBuildResult result in snapshot.AnimalBuildResults)
        {
            if (result.PeerSlot != localNetSlot || result.Sequence != _pendingAnimalBuild.Value.Sequence) continue;
            _pendingAnimalBuild = null; LastNetworkAnimalBuildSucceeded = result.Accepted;
            LastNetworkAnimalBuildResultSequence = result.Sequence;
            LastCraft = LastNetworkAnimalBuildMessage = result.Message; BestiaryDirty = BlockBookDirty = true;
            changed = true; break;
        }
        return changed;
    }

    /// <summary>
    /// Bumps the 1-based local player's request sequence. At int.MaxValue it stops and does not
    /// wrap.
    /// </summary>
    private void QueueBrickActivityRequest(int local, byte station, Vector3 feet, float yaw, float pitch)
    {
        NetBrickActivityInput previous = _brickActivityInputs[local - 1];
        if (previous.Sequence == int.MaxValue) return;
        _brickActivityInputs[local - 1] = new((byte)local, previous.Sequence + 1, station, feet, yaw, pitch);
        LastCraft = "Actie aangevraagd…";
    }
    /// <summary>
    /// Adds one entry per local player, up to four, with a fresh sample number. While a request's
    /// sequence is above the last reply received, its station and pose are resent. Otherwise
    /// station 0 is sent with the live position and camera angles, which the host uses for ski
    /// tracking.
    /// </summary>
    public void CaptureBrickActivityInput(ref NetInput input)
    {
        if (!LanClientActive || !WorldEditions.UsesBrickParts(Edition)) return;
        input.BrickActivityInputSequence = ++_brickActivityInputSample;
        input.BrickActivityInputs = new();
        for (int local = 1; local <= LocalPlayers && local <= 4; local++)
        {
            NetBrickActivityInput raw = _brickActivityInputs[local - 1];
            bool signalAwaitingReply = raw.Sequence > _brickActivityReceivedReplies[local - 1];
            input.BrickActivityInputs.Add(raw with
            {
                Local = (byte)local,
                Station = signalAwaitingReply ? raw.Station : (byte)0,
                Position = signalAwaitingReply ? raw.Position : LocalPlayer(local).Position,
                Yaw = signalAwaitingReply ? raw.Yaw : LocalCamera(local).Yaw,
                Pitch = signalAwaitingReply ? raw.Pitch : LocalCamera(local).Pitch
            });
        }
    }
    /// <summary>
    /// Host side: validates each peer's brick inputs, advances remote ski runs, performs new
    /// actions and stores one reply per (peer, local) actor. State for actors and peers that no
    /// longer appear is then removed.
    /// </summary>
    public void SyncClientBrickActivities(IReadOnlyList<(int Peer, string Name, NetInput Input)>? inputs)
    {
        if (!LanHostActive || LanClientActive || !WorldEditions.UsesBrickParts(Edition)) return;
        HashSet<int> seenPeers = new(); HashSet<(int Peer, int Local)> actors = new();
        foreach ((int peer, _, NetInput input) in inputs ?? Array.Empty<(int, string, NetInput)>())
        {
            // Skips out-of-range or repeated peers, other worlds, more than four entries, or a
            // sample number that is not positive.
            if (peer is < 2 or > 256 || !seenPeers.Add(peer) || !input.MatchesWorld(World) ||
                input.BrickActivityInputs is not { Count: <= 4 } ||
                input.BrickActivityInputSequence <= 0) continue;
            if (TryFigureVisitorIdentity(input.FigureVisitorIdentity, out string registeredIdentity)) _brickActivityPeerIdentities[peer] = registeredIdentity;
            _brickActivityPeerSamples.TryGetValue(peer, out int previousSample);
            // Older samples are ignored, but the peer's actors stay seen so the sweep below keeps
            // their replies and ski runs. An equal sample still updates ski progress but cannot
            // trigger a new action, because freshnessUpdated stays false.
            if (input.BrickActivityInputSequence < previousSample)
            {
                foreach ((int Peer, int Local) actor in _brickActivityReplies.Keys) if (actor.Peer == peer) actors.Add(actor);
                continue;
            }
            bool freshnessUpdated = input.BrickActivityInputSequence > previousSample;
            _brickActivityPeerSamples[peer] = input.BrickActivityInputSequence;
            int seenLocals = 0;
            foreach (NetBrickActivityInput raw in input.BrickActivityInputs)
            {
                // A bitmask drops repeated local slots. The vehicle-actor check is reused with
                // VehicleIndex -1 only to validate the reported position.
                if (!NetIO.ValidBrickActivityInput(raw) || (seenLocals & (1 << raw.Local)) != 0 ||
                    !ValidRemoteVehicleActor(input, new NetVehicleInput { LocalSlot = raw.Local, VehicleIndex = -1, Pos = raw.Position })) continue;
                seenLocals |= 1 << raw.Local; (int, int) actor = (peer, raw.Local); actors.Add(actor);
                // Tracks an active ski run in the site's local frame. Gate n counts once Z ≥ -10 +
                // 10n with X in -12..2, so gates sit at Z -10, 0 and 10, and at most one gate is
                // added per update. Z ≥ 16 finishes the run, and leaving the box cancels it.
                if (raw.Station != (byte)BrickStation.Ski && _brickSkiers.TryGetValue(actor, out BrickCourse skier) && skier.Active)
                {
                    WorldAttractionSite? site = BrickActivitySite("brickski");
                    if (site is not null)
                    {
                        Vector3 local = BrickLocalPoint(site.Value, raw.Position);
                        if (skier.Gate < 3 && local.Z >= -10 + skier.Gate * 10 && local.X >= -12 && local.X <= 2) skier.Gate++;
                        if (local.Z >= 16f) { skier.Active = false; SetBrickResult((byte)BrickStation.Ski, skier.Gate, 3, $"Slalom: {skier.Gate}/3 poorten"); }
                        if (local.X < -15 || local.X > 5 || local.Z < -24) skier.Active = false;
                    }
                }
                int lastReply = _brickActivityReplies.TryGetValue(actor, out NetBrickActivityReply oldReply) ? oldReply.Sequence : 0;
                // Only a fresher sample with a non-zero station and a sequence above the last
                // reply can start an action.
                if (freshnessUpdated && raw.Station != (byte)BrickStation.None && raw.Sequence > lastReply)
                {
                    // A 0.35 s per-actor cooldown applies except at the ski station. Actors in a
                    // vehicle, figure car, seat or ride cannot act.
                    bool recentlyAttempted = _brickActivityPeerCooldown.TryGetValue(actor, out float previousAttempt) && _brickActivityClock - previousAttempt < 0.35f;
                    bool insideVehicle = TryGetNetworkVehiclePlayerPosition(peer, raw.Local, out _) ||
                                         TryGetNetworkFigureCarPlayerPosition(peer, raw.Local, out _) ||
                                         TryGetNetworkSeatedPlayerPosition(peer, raw.Local, out _) ||
                                         ThemeParkRideSeatForOwner(new(peer, raw.Local)) >= 0;
                    bool changedState = (raw.Station == (byte)BrickStation.Ski || !recentlyAttempted) &&
                                        !insideVehicle &&
                                        TryBrickActivityAction(peer, raw.Local, raw.Station, raw.Position, raw.Yaw, raw.Pitch);
                    // The reply and the cooldown are recorded even when the action was refused.
                    // This stops the client resending a sequence that is not above the reply, and
                    // changedState tells it nothing happened.
                    _brickActivityPeerCooldown[actor] = _brickActivityClock;
                    _brickActivityReplies[actor] = new(peer, raw.Local, raw.Sequence, raw.Station, changedState);
                }
            }
        }
        foreach ((int Peer, int Local) actor in _brickActivityReplies.Keys.ToArray()) if (!actors.Contains(actor)) _brickActivityReplies.Remove(actor);
        foreach ((int Peer, int Local) actor in _brickActivityPeerCooldown.Keys.ToArray()) if (!actors.Contains(actor)) _brickActivityPeerCooldown.Remove(actor);
        // Only remote skiers (peer above 1) are removed, so the host's own local skiers are kept.
        foreach ((int Peer, int Local) actor in _brickSkiers.Keys.Where(k => k.Peer > 1 && !actors.Contains(k)).ToArray()) _brickSkiers.Remove(actor);
        foreach (int peer in _brickActivityPeerSamples.Keys.ToArray()) if (!seenPeers.Contains(peer)) _brickActivityPeerSamples.Remove(peer);
        foreach (int peer in _brickActivityPeerIdentities.Keys.ToArray()) if (!seenPeers.Contains(peer)) _brickActivityPeerIdentities.Remove(peer);
    }
}
