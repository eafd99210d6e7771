/*
 * Runs shared mini-game rounds for split-screen and LAN play. It collects each participant's id
 * and position, names them and resolves their pose. A LAN client does not start rounds itself: it
 * queues a request that CaptureNetworkMiniGameRequest exposes. The host checks that request in
 * HandleNetworkMiniGameRequest and CanAcceptFixedGameVenueRequest before calling the matching
 * start method. StartTag then calls BeginMultiplayerMiniGame, which fixes the participant set in
 * _miniGameParticipants, and UpdateMultiplayerMiniGameLifecycle on the host stops the round when a
 * member of that set disappears. The file also holds the tag game's scoring and tagging, plus
 * per-player arrow targets and instruction lines.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Clears the list, then adds active local players, then remote players. A client reads
    /// RemotePlayers; a host prefers the validated figure-seeker batch and falls back to
    /// RemotePlayers only when no batch is present.
    /// </summary>
    private void GatherMiniGameParticipants(List<(int Id, Vector3 Pos)> list)
    {
        list.Clear();
        // LocalPlayers is clamped to 1–4, so player 1 is still checked when LocalPlayers is zero.
        // Each local player is added only while active.
        for (int local = 1; local <= Math.Clamp(LocalPlayers, 1, 4); local++)
            if (IsLocalPlayerActive(local)) list.Add((MiniGameLocalId(local), PlayerByIndex(local).Position));
        if (LanClientActive)
        {
            // Seeded with the local ids so that a remote entry resolving to an id already listed,
            // such as this client's own echo, is skipped.
            var local = list.Select(p => p.Id).ToHashSet();
            foreach (var remote in RemotePlayers ?? new())
            {
                // PeerSlot is used when positive, otherwise Slot. A local slot outside 1–4 counts
                // as 1, and a peer of 0 or less is dropped at the Add below.
                int peer = remote.PeerSlot > 0 ? remote.PeerSlot : remote.Slot;
                int participant = MiniGameParticipantId(peer,
                    remote.LocalSlot is >= 1 and <= 4 ? remote.LocalSlot : 1);
                // Unlike the host branch, a client keeps peer 1, which is how the host appears in
                // its list.
                if (peer > 0 && local.Add(participant)) list.Add((participant, remote.Pos));
            }
            return;
        }
        if (!LanHostActive) return;
        // With a batch, its entries are added as they stand, with no duplicate or finiteness
        // filtering here.
        if (_hasFigureInputBatch)
        {
            foreach (var (peerSlot, localSlot, feet, _, _, _) in _validatedFigureSeekers)
                list.Add((MiniGameParticipantId(peerSlot, localSlot), feet));
            return;
        }
        if (RemotePlayers == null) return;
        var peers = new HashSet<int>();
        foreach (var remote in RemotePlayers)
        {
            // On the host, peer 1 is the host itself, so the slot fallback and the check below
            // require a peer above 1.
            int peer = remote.PeerSlot > 1 ? remote.PeerSlot : remote.Slot;
            int participant = MiniGameParticipantId(peer, remote.LocalSlot is >= 1 and <= 4 ? remote.LocalSlot : 1);
            // Drops repeated remote ids and any entry with a NaN or infinite coordinate.
            if (peer > 1 && peers.Add(participant) &&
                float.IsFinite(remote.Pos.X) && float.IsFinite(remote.Pos.Y) && float.IsFinite(remote.Pos.Z))
                list.Add((participant, remote.Pos));
        }
    }

    // Human-readable name for a local or remote mini-game participant.
    private string MiniGamePlayerName(int id)
    {
        // Id 1 is player one. On a client the name comes from the remote entry with Slot 1;
        // otherwise it is this machine's PlayerName. A blank name becomes "P1".
        if (id == 1)
        {
            string? name = LanClientActive ? RemotePlayers?.FirstOrDefault(p => p.Slot == 1).Name : PlayerName;
            return string.IsNullOrWhiteSpace(name) ? "P1" : name;
        }
        // Ids 102–104 name local split-screen players 2–4.
        if (id >= 102 && id <= 104) return LocalPlayerName(id - 100);
        // Other ids are read as 1000 + peer * 4 + (local - 1). For example, 1009 gives peer 9 / 4
        // = 2 and local 9 % 4 + 1 = 2.
        int peer = (id - 1000) / 4;
        int local = (id - 1000) % 4 + 1;
        // On a client, a decoded peer equal to its own LanLocalSlot uses this machine's PlayerName
        // instead of a remote entry.
        string? baseName = LanClientActive && peer == LanLocalSlot
            ? PlayerName : RemotePlayers?.FirstOrDefault(p => p.Slot == peer || p.PeerSlot == peer).Name;
        // A missing name falls back to "Speler" plus the peer number. Local slots above 1 get a
        // suffix, so the example above reads "<name> P2".
        if (string.IsNullOrWhiteSpace(baseName)) baseName = "Speler " + peer;
        return local == 1 ? baseName : $"{baseName} P{local}";
    }

    /// <summary>
    /// Looks up three sources in order: active local players, host-validated seekers flagged as
    /// real, then RemotePlayers. The first id match supplies the feet, the eye and the forward
    /// vector.
    /// </summary>
    private bool TryMiniGamePose(int id, out Vector3 feet, out Vector3 eye, out Vector3 forward)
    {
        // Local split-screen players first.
        for (int local = 1; local <= LocalPlayers; local++)
        {
            if (!IsLocalPlayerActive(local) || MiniGameLocalId(local) != id) continue;
            // Local index 1, and any index other than 2–4, uses the main Camera.
            var camera = local switch { 2 => Camera2, 3 => Camera3, 4 => Camera4, _ => Camera };
            feet = PlayerByIndex(local).Position;
            eye = PlayerByIndex(local).Eye;
            forward = camera.Forward;
            return true;
        }

        // Host-validated real LAN players.
        foreach (var (peerSlot, localSlot, seekerFeet, yaw, pitch, isReal) in _validatedFigureSeekers)
        {
            if (MiniGameParticipantId(peerSlot, localSlot) != id || !isReal) continue;
            feet = seekerFeet;
            // Remote figures have no eye position of their own, so it is placed 1.74 above the
            // feet. Forward is rebuilt from yaw and pitch through a fresh Camera.
            eye = feet + Vector3.UnitY * 1.74f;
            var camera = new Camera { Yaw = yaw, Pitch = pitch };
            forward = camera.Forward;
            return true;
        }

        // Uses the same slot rules as the host branch of GatherMiniGameParticipants, so ids
        // resolve the same way in both places.
        foreach (var remote in RemotePlayers ?? new List<NetRemotePlayer>())
        {
            int peer = remote.PeerSlot > 1 ? remote.PeerSlot : remote.Slot;
            int local = remote.LocalSlot is >= 1 and <= 4 ? remote.LocalSlot : 1;
            if (peer <= 1 || MiniGameParticipantId(peer, local) != id) continue;
            feet = remote.Pos;
            eye = feet + Vector3.UnitY * 1.74f;
            var camera = new Camera { Yaw = remote.Yaw, Pitch = remote.Pitch };
            forward = camera.Forward;
            return true;
        }

        // When no source matches, all outputs are zeroed and false tells callers such as UpdateTag
        // to skip contact checks.
        feet = eye = forward = default;
        return false;
    }

    private void BeginMultiplayerMiniGame(NetMiniGameKind kind)
    {
        _multiplayerRoundKind = kind;
        // Wraps from int.MaxValue back to 1 rather than overflowing, so a started round id stays
        // positive. ResetNetworkMiniGames sets it to 0.
        _multiplayerRoundId = _multiplayerRoundId == int.MaxValue ? 1 : _multiplayerRoundId + 1;
        // Cleared so that UpdateMultiplayerMiniGameLifecycle, which returns early while this flag
        // is set, watches this round.
        _networkMiniGameControlled = false;
        _multiplayerResult = "";
        _multiplayerWasActive = true;
        // Fixes the participant set for the round. Later gathers are compared against this
        // snapshot for leave detection, tag scoring and spectator handling.
        GatherMiniGameParticipants(_miniGameParticipantScratch);
        _miniGameParticipants.Clear();
        foreach (var (participantId, _) in _miniGameParticipantScratch)
            _miniGameParticipants.Add(participantId);
    }

    private void EndMultiplayerMiniGame()
    {
        // Tag flags are cleared even when the early return below is taken.
        TagActive = false;
        TagCooldown = 0f;
        // While _applyingMiniGameState is set, the round kind, participants and result are left in
        // place.
        if (_applyingMiniGameState) return;
        _multiplayerRoundKind = NetMiniGameKind.None;
        _networkMiniGameControlled = false;
        _miniGameParticipants.Clear();
        _multiplayerWasActive = false;
        _multiplayerResult = "";
    }

    /// <summary>Clients never mutate round state. They queue a request that the
    /// host validates before starting the same round for everybody.</summary>
    public bool RequestNetworkMiniGame(NetMiniGameKind kind)
    {
        // Only a LAN client can request a round, and only for a kind that NetIO.ValidMiniGameKind
        // accepts.
        if (!LanClientActive || !NetIO.ValidMiniGameKind(kind, true)) return false;
        // Only one request may be pending at a time. The counter stops at int.MaxValue instead of
        // wrapping, because the host rejects any sequence that is not higher than the last one.
        if (_pendingMiniGameRequest.HasValue || _nextMiniGameRequest == int.MaxValue) return false;
        // Pre-increment makes the first sequence 1, which meets the host's Sequence > 0 rule.
        _pendingMiniGameRequest = new NetMiniGameRequest(++_nextMiniGameRequest, kind);
        LastCraft = "Aan de host gevraagd om dit spel samen te starten…";
        return true;
    }

    /// <summary>
    /// Returns the pending request without clearing it. On a host or offline it returns null.
    /// </summary>
    public NetMiniGameRequest? CaptureNetworkMiniGameRequest() => LanClientActive ? _pendingMiniGameRequest : null;

    /// <summary>
    /// Host side of a client request. It returns whether a round actually started, and it records a
    /// result for the peer once the request passes the early checks.
    /// </summary>
    public bool HandleNetworkMiniGameRequest(int peer, NetMiniGameRequest request)
    {
        // Peer 1 is the host, so valid requesting peers are 2–256.
        if (!LanHostActive || LanClientActive || peer < 2 || peer > 256 ||
            request.Sequence <= 0 || !NetIO.ValidMiniGameKind(request.Kind, true)) return false;
        // Rejects replays and reorders. If the last stored sequence is 3, a request with sequence
        // 3 is dropped without a new result, while sequence 4 proceeds.
        if (_miniGameRequestResults.TryGetValue(peer, out var previous) && request.Sequence <= previous.Sequence)
            return false;
        // A stale/closed peer cannot start a game and leave it stranded.
        if (!(_hasFigureInputBatch
            ? _validatedFigureSeekers.Any(player => player.Item1 == peer)
            : RemotePlayers?.Any(player => player.Slot == peer || player.PeerSlot == peer) == true)) return false;
        bool started = false;
        string message;
        // Restarting or stopping the shared city round is kept for the host. Such a request only
        // returns a refusal message.
        if (request.Kind is NetMiniGameKind.CityGo or NetMiniGameKind.CityStop)
        {
            message = "De host beheert opnieuw starten en stoppen van de gezamenlijke ronde.";
        }
        else if (AnyMiniGameActive)
        {
            message = "Er loopt al een spel. Speel eerst de ronde uit, of vraag de host om te stoppen.";
        }
        else if (!CanAcceptFixedGameVenueRequest(peer, request.Kind, out message))
        {
            // The venue check has already written the refusal into message; it is also shown on
            // the host.
            LastCraft = message;
        }
        else
        {
            switch (request.Kind)
            {
                case NetMiniGameKind.Tag: StartTag(); break;
                case NetMiniGameKind.Hide: StartHideSeek(); break;
                case NetMiniGameKind.Parcours: StartParcours(); break;
                case NetMiniGameKind.Top: StartTopRace(); break;
                case NetMiniGameKind.Collect: StartCollectRace(); break;
                case NetMiniGameKind.King: StartKingOfHill(); break;
                case NetMiniGameKind.Switches: StartCoopSwitchChallenge(); break;
                case NetMiniGameKind.Race: StartRace(); break;
                case NetMiniGameKind.Coop: StartCoopCollectFromNetwork(); break;
                case NetMiniGameKind.Build: StartBuildContest(); break;
                case NetMiniGameKind.Sprint:
                case NetMiniGameKind.Leaf:
                case NetMiniGameKind.Balloon:
                case NetMiniGameKind.Hop:
                case NetMiniGameKind.Firefly:
                case NetMiniGameKind.Treasure:
                case NetMiniGameKind.Simon:
                    StartSharedActivity(request.Kind);
                    break;
                case NetMiniGameKind.Chess:
                    // The requesting peer was already checked to stand on the chess board.
                    StartLifeSizeChess(MiniGameParticipantId(peer, 1));
                    break;
            }
            // Start methods can decline, for example tag with fewer than two players, so success
            // is read back from AnyMiniGameActive and the message falls back to what the start
            // method wrote.
            started = AnyMiniGameActive;
            message = started ? "Samen gestart! Kijk naar de speluitleg in beeld." : LastCraft;
        }
        // Refusals are stored too, so the peer gets a reply to every request that reached this
        // point.
        _miniGameRequestResults[peer] = new NetMiniGameRequestResult(peer, request.Sequence, started, message);
        return started;
    }

    /// Fixed arena starts require the requester at the venue and every
    /// participant, including the host, gathered nearby. Nobody is moved.
    private bool CanAcceptFixedGameVenueRequest(int peer, NetMiniGameKind kind, out string message)
    {
        // Keeps message empty on the success paths.
        message = "";
        // Without permanent arenas, every kind passes with no position checks.
        if (!HasPermanentArcadeArenas) return true;
        // Chess only requires the requester's validated position to be on the board. No gathering
        // check is made.
        if (kind == NetMiniGameKind.Chess)
        {
            foreach (var (peerSlot, _, feet, _, _, _) in _validatedFigureSeekers)
                if (peerSlot == peer && ChessVenuePlan.AtBoard(feet)) return true;
            message = "Loop naar de schaaktuin en druk op het bord op X.";
            return false;
        }
        // Maps the kind to a venue id. Any other kind gives an empty id, which the check below
        // refuses.
        string id = kind switch
        {
            NetMiniGameKind.Tag => "tag", NetMiniGameKind.Hide => "hide", NetMiniGameKind.Parcours => "parcours",
            NetMiniGameKind.Top => "top", NetMiniGameKind.Collect => "collect", NetMiniGameKind.King => "king",
            NetMiniGameKind.Switches => "switches", NetMiniGameKind.Race => "race", NetMiniGameKind.Coop => "coop",
            NetMiniGameKind.Build => "build", NetMiniGameKind.Sprint => "sprint", NetMiniGameKind.Leaf => "leaf",
            NetMiniGameKind.Balloon => "balloon", NetMiniGameKind.Hop => "hop", NetMiniGameKind.Firefly => "firefly",
            NetMiniGameKind.Treasure => "treasure", NetMiniGameKind.Simon => "simon", _ => ""
        };
        GameVenue venue = default;
        // Takes the first venue whose id matches. If none matches, venue stays default and its Id
        // is null.
        foreach (var candidate in GetGameVenues())
        {
            if (candidate.Id != id) continue;
            venue = candidate;
            break;
        }
        // Positions come only from the validated seeker batch, so without a batch the request is
        // refused and the message asks the player to wait.
        if (id.Length == 0 || venue.Id is null || !_hasFigureInputBatch)
        {
            message = "Wacht op de actuele spelerposities en druk daarna bij de speelplek op X.";
            return false;
        }
        bool requesterAtVenue = false;
        // The requester must stand within 2.4 m of the venue, since 5.76 is 2.4 squared.
        foreach (var (peerSlot, _, feet, _, _, _) in _validatedFigureSeekers)
            if (peerSlot == peer && Vector3.DistanceSquared(feet, venue.Position) <= 5.76f)
            {
                requesterAtVenue = true;
                break;
            }
        if (!requesterAtVenue)
        {
            message = $"Loop naar {venue.Name} en druk daar op X. Je actuele positie is niet bij dit spelbord.";
            return false;
        }
        // Actor 1 is the host. The start is refused while it reports busy.
        if (GameVenueActorBusy(1))
        {
            message = $"Wacht tot de host is uitgestapt en op de grond bij {venue.Name} staat.";
            return false;
        }
        // Every gathered participant, local and remote, must have finite coordinates and stand
        // within 12 m (squared limit 144) of the venue.
        GatherMiniGameParticipants(_miniGameParticipantScratch);
        bool host = false;
        foreach (var (playerId, playerPos) in _miniGameParticipantScratch)
        {
            // The host's own participant id must appear among those gathered.
            if (playerId == MiniGameParticipantId(1, 1)) host = true;
            if (float.IsNaN(playerPos.X) || float.IsNaN(playerPos.Y) || float.IsNaN(playerPos.Z) ||
                float.IsInfinity(playerPos.X) || float.IsInfinity(playerPos.Y) || float.IsInfinity(playerPos.Z) ||
                Vector3.DistanceSquared(playerPos, venue.Position) > 12f * 12f)
            {
                message = $"Verzamel eerst alle spelers, ook de host, bij {venue.Name} (binnen 12 meter). Niemand wordt verplaatst.";
                return false;
            }
        }
        // Needs the host plus at least one other player, for a count of two or more.
        if (!host || _miniGameParticipantScratch.Count < 2)
        {
            message = $"Verzamel minstens twee spelers, ook de host, bij {venue.Name}.";
            return false;
        }
        return true;
    }

    private void ResetNetworkMiniGames()
    {
        // Games are ended only if a network round is running, either mirrored from the host or run
        // on this host.
        if (_networkMiniGameControlled || LanHostActive && _multiplayerRoundKind != NetMiniGameKind.None)
            EndActiveMiniGames();
        _pendingMiniGameRequest = null;
        _nextMiniGameRequest = 0;
        _miniGameRequestResults.Clear();
        // Both round counters drop to 0, so the next BeginMultiplayerMiniGame produces round 1.
        _multiplayerRoundId = _closedMultiplayerRoundId = 0;
        _networkMiniGameControlled = false;
        // A coop challenge is ended here only when a LAN session is active.
        if (CoopChallengeActive && (LanClientActive || LanHostActive)) EndActiveMiniGames();
        EndCoopSwitchChallenge();
        ResetNetworkSharedActivitySession();
        ResetNetworkChess();
        _buildContestLastRewardedRound = 0;
    }

    private void UpdateMultiplayerMiniGameLifecycle()
    {
        // Only rounds driven on this machine are tracked. Mirrored rounds and the no-round state
        // return at once.
        if (_networkMiniGameControlled || _multiplayerRoundKind == NetMiniGameKind.None) return;
        bool active = MultiplayerMiniGameIsActive;
        if (active && LanHostActive)
        {
            GatherMiniGameParticipants(_miniGameParticipantScratch);
            // Host leave check. For example, a snapshot of {1, 1009} with 1009 no longer gathered
            // ends the round.
            var present = _miniGameParticipantScratch.Select(p => p.Item1).ToHashSet();
            if (_miniGameParticipants.Any(id => !present.Contains(id)))
            {
                var kind = _multiplayerRoundKind;
                EndActiveMiniGames();
                // The kind is restored after EndActiveMiniGames so the stop message stays tied to
                // this round's kind.
                _multiplayerRoundKind = kind;
                _multiplayerResult = LastCraft = "Ronde gestopt: een speler is vertrokken. Start samen een nieuwe ronde.";
                return;
            }
        }
        // On the frame a round goes from active to inactive, the start method's final LastCraft
        // becomes the round result.
        if (!active && _multiplayerWasActive) _multiplayerResult = LastCraft;
        _multiplayerWasActive = active;
    }

    /// <summary>
    /// Only these seven kinds report activity. Any other kind reads as inactive, so neither the
    /// leave check nor result capture applies to it.
    /// </summary>
    private bool MultiplayerMiniGameIsActive => _multiplayerRoundKind switch
    {
        NetMiniGameKind.Tag => TagActive,
        NetMiniGameKind.Hide => HideSeekActive,
        NetMiniGameKind.Parcours => ParcoursActive,
        NetMiniGameKind.Top => TopRaceActive,
        NetMiniGameKind.Collect => CollectRaceActive,
        NetMiniGameKind.King => KingActive,
        NetMiniGameKind.Build => BuildContestActive,
        _ => false
    };

    // ----- Tag ---------------------------------------------------------------
    public void StartTag(float seconds = 90f)
    {
        // A client cannot start tag itself; the call becomes a request to the host.
        if (LanClientActive) { RequestNetworkMiniGame(NetMiniGameKind.Tag); return; }
        GatherMiniGameParticipants(_miniGameParticipantScratch);
        if (_miniGameParticipantScratch.Count < 2)
        {
            LastCraft = "Tikkertje heeft twee spelers nodig: splitscreen of LAN.";
            return;
        }
        // Post-increment rotates the first tagger across rounds. With 3 participants and a counter
        // of 4, index 1 starts as tagger.
        int index = _nextTagger++ % _miniGameParticipantScratch.Count;
        int tagger = _miniGameParticipantScratch[index].Item1;
        // Closes any running game before setting tag state, so the previous round's cleanup cannot
        // clear the new flags.
        EndActiveMiniGames();
        TagActive = true;
        TaggerId = tagger;
        TagPasses = TagWinnerId = 0;
        // The duration is clamped to between 30 s and 180 s. A NaN or infinite value
        // falls back to 90 s.
        TagTimer = float.IsFinite(seconds) ? Math.Clamp(seconds, 30f, 180f) : 90f;
        TagCooldown = 0f;
        _tagSurvival.Clear();
        BeginGameCountdown(); BeginMultiplayerMiniGame(NetMiniGameKind.Tag);
        // Seeds a zero score for each snapshot member so that every participant counts in the
        // final comparison.
        foreach (var participant in _miniGameParticipants) _tagSurvival[participant] = 0f;
        LastCraft = "Tikkertje! " + MiniGamePlayerName(TaggerId) + " is tikker. Aanraken wisselt de tikker; blijf zo lang mogelijk vrij.";
    }

    private void UpdateTag(float dt)
    {
        // Only the host or an offline game runs tag logic, and nothing happens while the start
        // countdown is running.
        if (!TagActive || LanClientActive || CountingDown(dt)) return;
        GatherMiniGameParticipants(_miniGameParticipantScratch);
        if (_miniGameParticipants.Count == 0) return;
        TagTimer -= dt; TagCooldown = MathF.Max(0, TagCooldown - dt);
        // Time accrues only to snapshot members who are present this frame and are not the tagger.
        foreach (var (participantId, _) in _miniGameParticipantScratch)
            if (_miniGameParticipants.Contains(participantId) && participantId != TaggerId)
                _tagSurvival[participantId] = _tagSurvival.GetValueOrDefault(participantId) + dt;
        if (TagTimer <= 0)
        {
            TagActive = false;
            // Scores within 0.001 s of the best count as tied, and any tie, or a best of 0, leaves
            // no winner. For example, 40.0 and 40.0005 tie.
            float best = _tagSurvival.Values.DefaultIfEmpty(0).Max();
            var winners = _tagSurvival.Where(score => MathF.Abs(score.Value - best) < .001f).ToArray();
            TagWinnerId = winners.Length == 1 && best > 0 ? winners[0].Key : 0;
            LastCraft = TagWinnerId == 0 ? "Tikkertje: gelijkspel! Speel nog een ronde."
                : "Tikkertje: " + MiniGamePlayerName(TagWinnerId) + $" wint met {best:0}s vrij!";
            // Stars go only to a winner owned by this machine; the burst plays either way, with
            // localWin passed in.
            bool localWin = OwnsMiniGameParticipant(TagWinnerId);
            if (localWin) Stars += 3;
            GameWinBurst(localWin);
            return;
        }
        // No tagging happens during the cooldown or when the tagger's pose cannot be resolved.
        if (TagCooldown > 0 || !TryMiniGamePose(TaggerId, out Vector3 tag, out _, out _)) return;

        // Fixed separation distance.
        const float separation = 1.65f;
        foreach (var (participantId, position) in _miniGameParticipantScratch)
        {
            if (participantId == TaggerId || !_miniGameParticipants.Contains(participantId)) continue;
            Vector3 d = position - tag;
            // Contact needs a vertical gap under 1.8 and a horizontal distance of at most 1.65.
            // For example, d = (1, 0.5, 1) gives 2 ≤ 2.7225 and passes.
            if (MathF.Abs(d.Y) >= 1.8f || d.X * d.X + d.Z * d.Z > separation * separation) continue;
            // A touch also requires a clear line of sight; walls block it.
            if (!MiniGameContactVisible(tag, position + Vector3.UnitY * .9f)) continue;
            // The first qualifying participant in gather order becomes tagger. The return limits
            // the tag to one pass per frame.
            TaggerId = participantId;
            TagCooldown = 2.5f;
            TagPasses++;
            LastCraft = "Tik! " + MiniGamePlayerName(TaggerId) + " is nu tikker. 3 seconden om weg te rennen!";
            SparkleBurst(position + Vector3.UnitY);
            LastNoteHz = 660f; NoteHits++;
            return;
        }
    }

    // ----- Hide and seek -----------------------------------------------------
    public bool HideSeekPreparingForLocal(int local)
        => HideSeekActive && GameCountdown > 0 && MiniGameLocalId(local) == HideSeekSeekerId;

    /// <summary>
    /// While this local player is the seeker in the countdown, movement, look, throttle, every
    /// action and horizontal velocity are zeroed, so the seeker can neither move nor peek. Vertical
    /// velocity is left alone.
    /// </summary>
    private FrameInput HideSeekPreparationInput(FrameInput input, int local)
    {
        if (!HideSeekPreparingForLocal(local)) return input;
        input.MoveF = input.MoveS = input.LookYaw = input.LookPitch = 0;
        input.Throttle = 0;
        PlayerByIndex(local).Velocity.X = PlayerByIndex(local).Velocity.Z = 0;
        input.Jump = input.ToggleFly = input.Break = input.Place = input.Pick = false;
        input.MountToggle = false;
        return input;
    }

    // ----- Mini-game targeting -----------------------------------------------
    public Vector3? MiniGameTargetForLocal(int local)
    {
        // Garden and shared activities take precedence and receive the unclamped local index.
        if (GardenGameActive) return GardenGoalFor(local);
        if (SharedActivityControlled) return SharedActivityTargetForLocal(local);
        // Clamped to 1–4 via LocalPlayers, with at least 1, before indexing players.
        local = Math.Clamp(local, 1, Math.Max(1, LocalPlayers));
        if (LifeSizeChessActive)
        {
            // Guide the player to the chess board until they stand on it.
            return ChessVenuePlan.AtBoard(PlayerByIndex(local).Position)
                ? null : ChessVenuePlan.Station;
        }
        var playerPosition = PlayerByIndex(local).Position;
        int actor = MiniGameLocalId(local);
        // Players outside the current network round get no target.
        if (_networkMiniGameControlled && MultiplayerMiniGameIsActive && !_miniGameParticipants.Contains(actor)) return null;
        if (TagActive)
        {
            // Only the tagger gets an arrow. It points at the other gathered players, including
            // ones outside the snapshot.
            if (actor != TaggerId) return null;
            GatherMiniGameParticipants(_miniGameParticipantScratch);
            return ArrowTarget(playerPosition,
                _miniGameParticipantScratch.Where(p => p.Item1 != TaggerId).Select(p => p.Item2).ToArray());
        }
        if (HideSeekActive)
        {
            // The seeker gets no arrow during the countdown and the hint target afterwards.
            if (actor == HideSeekSeekerId) return GameCountdown > 0f ? null : HideSeekHintTarget;
            // Hiders only get an arrow once they are outside the arena circle.
            float dx = playerPosition.X - HideSeekArenaCenter.X, dz = playerPosition.Z - HideSeekArenaCenter.Z;
            // For example, with a radius of 10 a hider at dx = 8, dz = 7 gives 113 > 100 and is
            // pointed back to the centre.
            return dx * dx + dz * dz > HideSeekArenaRadius * HideSeekArenaRadius ? HideSeekArenaCenter : null;
        }
        if (ParcoursActive)
        {
            int progress = _parcoursProgress.GetValueOrDefault(actor);
            // Progress indexes the next checkpoint. Once every checkpoint is passed, there is no
            // target.
            return progress < ParcoursCheckpoints.Count ? ParcoursCheckpoints[progress] : null;
        }
        if (TopRaceActive) return TopGoal;
        if (CollectRaceActive) return ArrowTarget(playerPosition, CollectRaceItems);
        if (KingActive) return KingZone;
        if (CoopChallengeActive) return ArrowTarget(playerPosition, CoopGems);
        if (CoopSwitchActive) return CoopSwitchTargetFor(local);
        // Build contest: no required destination — free creative building.
        if (BuildContestActive) return null;
        // Any other game falls back to the generic MiniGameTarget.
        return MiniGameTarget;
    }

    /// <summary>Instruction line for one split-screen player in the active mini-game.</summary>
    public string MiniGameInstructionForLocal(int local)
    {
        // Chess is checked before garden here, while the target lookup checks garden first.
        if (LifeSizeChessActive) return ChessInstructionForLocal(local);
        if (GardenGameActive) return GardenInstructionFor(local, false);
        if (SharedActivityControlled) return SharedActivityInstructionForLocal(local);
        if (CoopSwitchActive) return CoopSwitchInstructionFor(local);
        int actor = MiniGameLocalId(local);
        // Gives the same spectator rule as the target lookup, with a line telling the player they
        // join next round.
        if (_networkMiniGameControlled && MultiplayerMiniGameIsActive && !_miniGameParticipants.Contains(actor))
            return "Je kijkt deze ronde mee · bij de volgende ronde doe je mee.";
        if (TagActive) return actor == TaggerId
            ? "Jij bent tikker · raak een speler aan · " + (TagCooldown > 0 ? $"even wachten: {TagCooldown:0}s" : "de pijl helpt zoeken")
            : "Blijf uit de buurt van de tikker · na een tik wisselen jullie";
        if (HideSeekActive)
        {
            if (actor == HideSeekSeekerId)
                return GameCountdown > 0 ? "Jij zoekt · ogen dicht: geef de ander tijd om te verstoppen"
                                         : "Jij zoekt · houd iemand 3 seconden zichtbaar in beeld · muren schermen af";
            if (_hideSeekFound.Contains(actor)) return "Je bent gevonden! Wacht op de volgende ronde; dan wisselen de rollen.";
            return GameCountdown > 0 ? "Jij verstopt · zoek nu een plek achter een muur!"
                : "Blijf verstopt · blijf binnen de krimpende arena · buiten de arena wijst een pijl je aan";
        }
        // The null-forgiving operator asserts that MiniGameInstruction is set whenever no earlier
        // case applies.
        return BuildContestActive ? SplitControls.PlaceKeyFor(local) + ": bouw · nieuwe plek +1 · geen huisjes of machines"
                                  : MiniGameInstruction!;
    }
}
