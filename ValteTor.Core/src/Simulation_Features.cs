/*
 * Runs the per-frame logic for several play features: the Simon memory game, fireworks, the race
 * (locally and over LAN), switching the LAN role, and world bonuses (a second airplane, a daily
 * ring challenge and an island treasure). UpdateFeatures is the per-frame driver. It calls each
 * mini-game update in a fixed order, and for several games it compares the active flag before and
 * after the update so that CaptureLegacyMiniGameFinish sees the moment a game ends. A race is set
 * up by StartRace on the host or in a local game, advanced by UpdateRace and closed by FinishRace.
 * On a LAN client, ApplyNetworkRaceState copies the host's snapshots instead, and it sets
 * RaceNetworkControlled so that UpdateRace stops simulating there. Every feature reports through
 * the shared LastCraft message and the Stars counter, and draws its particle effects through
 * Spawn.
 */
using System;
using System.Numerics;

namespace ValteTor.Core {
public sealed partial class Simulation {
    /// <summary>
    /// The Simon game has two phases. During playback (SimonInInput false), one pad of SimonSeq
    /// flashes every 0.65 s. During input, the player steps on the pads in the same order.
    /// _simonOverall is a single time limit covering both phases, and when it runs out the game
    /// ends with no reward. The game is never simulated on a LAN client or while a shared activity
    /// is in control.
    /// </summary>
    private void UpdateSimon(float dt) {
        if (LanClientActive || SharedActivityControlled) return;
        if (!SimonActive) return;
        _simonOverall -= dt;
        if (_simonOverall <= 0f) { RestoreSimonPads(); SimonActive = false; LastCraft = "🎵 Het deuntje verstomde… speel zo nog eens!"; RememberLegacyMiniGameResult("simon", LastCraft); return; }
        if (!SimonInInput) {
            _simonTimer -= dt;
            if (_simonTimer <= 0f) {
                // Playback gets one timer tick per note. For a 3-note sequence, the pads flash on
                // ticks 1 to 3, and tick 4 switches to input. Setting _simonOnPad to -1 means that
                // a player who is already standing on a pad at that moment is counted as stepping
                // onto it.
                if (_simonPlayIdx < SimonSeq.Count) {
                    SimonFlash(SimonSeq[_simonPlayIdx], false);
                    _simonPlayIdx++;
                    _simonTimer = 0.65f;
                } else { SimonInInput = true; _simonInputIdx = 0; _simonOnPad = -1; LastCraft = "🎵 Nu jij! Stap het deuntje na op de tegels."; }
            }
            // Returning here means no pad input is read during playback.
            return;
        }
        // A pad counts as stood on when the player is within 0.9 horizontally and 1.6 vertically
        // of it. The check goes through pad 0, 1 and 2 in that order and takes the first match.
        int onPad = -1;
        for (int i = 0; i < 3; i++) {
            Vector3 d = _simonPad[i] - Player.Position;
            if (d.X * d.X + d.Z * d.Z < 0.9f * 0.9f && MathF.Abs(Player.Position.Y - _simonPad[i].Y) < 1.6f) { onPad = i; break; }
        }
        // Only a change of pad counts as a step, so standing still does not repeat a note. To play
        // the same pad twice in a row, the player must step off it first, which sets onPad to -1,
        // and then step back on.
        if (onPad != _simonOnPad) {
            _simonOnPad = onPad;
            if (onPad >= 0) {
                // _simonInputIdx stays inside SimonSeq because reaching Count ends the game at
                // once. A wrong pad sends the game back to playback from the first note after a
                // 0.8 s pause, with the same sequence. The overall timer keeps running through
                // this.
                if (onPad == SimonSeq[_simonInputIdx]) {
                    SimonFlash(onPad, false); _simonInputIdx++;
                    if (_simonInputIdx >= SimonSeq.Count) {
                        // This is the only winning path. It gives +5 stars, a fanfare, a camera
                        // shake of at least 0.4 and four firework bursts, then restores the pads.
                        SimonRoundsWon++; Stars += 5; LastCraft = $"🏆 Goed onthouden! Deuntje van {SimonSeq.Count} noten nagespeeld! +5 ⭐"; RememberLegacyMiniGameResult("simon", LastCraft); FanfareEvents++; CamShake = MathF.Max(CamShake, 0.4f); TriggerFireworks(4); RestoreSimonPads(); SimonActive = false;
                    }
                } else { LastCraft = "🎵 Oeps! Luister nog eens…"; SimonInInput = false; _simonPlayIdx = 0; _simonTimer = 0.8f; _simonInputIdx = 0; }
            }
        }
    }

    /// <summary>Vuurwerk, los aanroepbaar: hetzelfde knalwerk als de mini-game-finish.</summary>
    public void TriggerFireworks(int bursts = 4) {
        // Zero or negative burst counts still produce one burst.
        if (bursts < 1) bursts = 1;
        Tile[] pal = PartyPalette;
        for (int burst = 0; burst < bursts; burst++) {
            // Each burst centre is random: within ±8 of the player on X and Z, and 12 to 20 above
            // the player.
            Vector3 burstAt = Player.Position + new Vector3((Rnd() - 0.5f) * 16f, 12f + Rnd() * 8f, (Rnd() - 0.5f) * 16f);
            // The modulo keeps the palette index in range even if the product reaches pal.Length.
            Tile tint = pal[(int)(Rnd() * pal.Length) % pal.Length];
            // The loop runs 20 times, but only the even iterations spawn, so each burst shows 10
            // particles. Each particle flies in a random spherical direction (angles th and ph) at
            // a speed between 3 and 5.
            for (int i = 0; i < 20; i++) {
                float th = Rnd() * MathF.Tau, ph = Rnd() * MathF.PI, sp = 3f + Rnd() * 2f;
                if (i % 2 == 0) Spawn(burstAt, new Vector3(MathF.Sin(ph) * MathF.Cos(th) * sp, MathF.Cos(ph) * sp, MathF.Sin(ph) * MathF.Sin(th) * sp), 1.4f, 0.16f, tint);
            }
        }
        // FireworksCount goes up once per call, however many bursts the call made.
        FireworksCount++;
    }

    /// <summary>
    /// Slot 1, and any value other than 2, 3 or 4, maps to the primary player.
    /// </summary>
    private Player PlayerByIndex(int n) => n switch { 2 => Player2, 3 => Player3, 4 => Player4, _ => _primaryPlayer };

    // ==== LAN WITH FRIENDS ====
    /// <summary>De spelers die meedoen: lokaal de splitscreen-spelers, over LAN de host
    /// + verbonden vrienden.</summary>
    public int RaceParticipantCount {
        get {
            // Outside LAN this is the split-screen player count, and never less than 1. On LAN it
            // refills the shared scratch list and returns its size, which overwrites whatever the
            // list held before.
            if (!LanHostActive && !LanClientActive) return Math.Max(1, LocalPlayers);
            GatherMiniGameParticipants(_miniGameParticipantScratch);
            return _miniGameParticipantScratch.Count;
        }
    }
    public void SetLanRaceRole(bool host, bool client, int localSlot, long connectionGeneration = 0) {
        // Entering either LAN role ends the arcade, board and garden games on every call, even
        // when the role is unchanged.
        if (host || client) { EndArcadeGame(); StopBoardGame(); EndGardenGame(); }
        // All of these flags compare the requested role against the stored one, so they must be
        // computed before the assignments further down. A connection generation of 0 means "not
        // given" and never forces a reset. hostLeftClientSession means the game was on LAN and is
        // now in neither role.
        bool roleChanged = host != LanHostActive || client != LanClientActive;
        bool localSlotChanged = client && LanClientActive &&
            Math.Max(1, localSlot) != LanLocalSlot;
        bool clientGenerationChanged = client && LanClientActive && connectionGeneration > 0 &&
            connectionGeneration != _figureClientConnectionGeneration;
        bool hostLeftClientSession = (LanHostActive || LanClientActive) &&
            !host && !client;
        // A change of role, of local slot or of client connection resets every network-bound
        // session, so that no state from the old connection carries over into the new one.
        if (roleChanged || localSlotChanged || clientGenerationChanged) {
            ResetNetworkMiniGames();
            ResetPartEditorNetwork();
            // The coop switch session is reset only when the client side is involved, whether in
            // the old role or the new one.
            if (LanClientActive || client) ResetNetworkCoopSwitchSession();
            _clientFigureFinders.Clear();
            _validatedFigureSeekers.Clear();
            _hasFigureInputBatch = false;
            ResetNetworkVehicleSession(client);
            // Voertuigen bij ELKE rolwissel of LAN-einde terugzetten.
            ResetFigureCars(); ResetNetworkAnimalBuildingSession();
            ResetNetworkFigureActionBridge();
            ResetFigureGreetingEncounters();
            ClearSeatingState(true); ClearBuildUndoHistory();
            ResetCakeEating();
            ResetNetworkCakeCarrySession(client);
            ClearNetworkFruitState();
            ClearNetworkCircuitState();
            // Alleen de runtime-toestand van de baan terugzetten.
            ResetCircuitRuntime(); CircuitSettingsOpen = false;
        }
        // Race state is cleared only when leaving LAN entirely. A host who becomes a client keeps
        // it until the new host's snapshots replace it.
        if (hostLeftClientSession) ClearNetworkRaceState();
        // A figure collection session starts when the game becomes a client, and starts again when
        // an existing client's slot or connection generation changes.
        if (client && (!LanClientActive || localSlotChanged || clientGenerationChanged)) BeginFigureCollectionNetworkSession();
        if (NetworkEntitiesControlled && (host || hostLeftClientSession)) ClearNetworkEntityControl();
        LanHostActive = host; LanClientActive = client;
        LanLocalSlot = Math.Max(1, localSlot);
        // When the game is not a client, the stored generation is forgotten. A client call that
        // passes 0 keeps the previous generation.
        if (!client) _figureClientConnectionGeneration = 0;
        else if (connectionGeneration > 0) _figureClientConnectionGeneration = connectionGeneration;
    }
    /// <summary>De startplek van een speler: de gedeelde startlijn, ruim uit
    /// elkaar, met de échte bodemhoogte + 1 (op helling of steile heuvel staat
    /// niemand in de grond). Elke speler vertrekt dus vanaf dezelfde startlijn.</summary>
    public Vector3 RaceStartForSlot(int slot) {
        // Slots are spaced 2 tiles apart along +X on the start line. For example, slot 3 stands at
        // floor(RaceStart.X) + 4. Without a world, the player stands at RaceStart.Y.
        slot = Math.Clamp(slot, 1, 256);
        int x = (int)MathF.Floor(RaceStart.X) + (slot - 1) * 2;
        int z = (int)MathF.Floor(RaceStart.Z);
        float ground = World is null ? RaceStart.Y - 1f : World.GroundHeight(x, z);
        return new Vector3(x + 0.5f, ground + 1f, z + 0.5f);
    }
    private string RaceDisplayName(int slot) {
        // Real names are used only on the host: its own name for slot 1 and the remote players'
        // names for the other slots. Clients and local games always show "Speler" plus the slot
        // number.
        if (LanHostActive) {
            if (slot == 1) return !string.IsNullOrWhiteSpace(PlayerName) ? PlayerName : "Host";
            NetRemotePlayer? r = RemotePlayers?.Find(p => p.Slot == slot);
            if (r is not null && !string.IsNullOrWhiteSpace(r.Value.Name)) return r.Value.Name;
        }
        return "Speler " + slot;
    }
    /// <summary>Een race mikt op een veilige LANDplek: een natuurlijke bodemtegel,
    /// geen water en vrije ruimte voor lijf en hoofd.</summary>
    private bool IsDryRaceSpot(int x, int z, out int ground) {
        // ground is 0 whenever the spot is rejected before the height lookup.
        ground = 0;
        // InBounds is checked at height 2, which only confirms that the column exists.
        if (World is null || !World.InBounds(x, 2, z)) return false;
        ground = World.GroundHeight(x, z);
        // GroundHeight is treated as the first cell above the top solid tile. It must be at least
        // 2 and leave two cells below the world top.
        if (ground < 2 || ground >= World.Height - 2) return false;
        BlockType top = World.Get(x, ground - 1, z);    // de bovenste vaste tegel
        if (top != BlockType.Grass && top != BlockType.Dirt && top != BlockType.Stone && top != BlockType.Cobblestone && top != BlockType.Sand && top != BlockType.Snow && top != BlockType.Ice && top != BlockType.Path) return false;
        // Geen water IN de bodem/oppervlaktetegel en geen vaste tegels op lijf+hoofd.
        if (World.Get(x, ground, z) == BlockType.Water || (ground <= World.SeaLevel && World.Get(x, World.SeaLevel, z) == BlockType.Water)) return false;
        return !World.IsSolid(x, ground, z) && !World.IsSolid(x, ground + 1, z);
    }
    /// <summary>Finish op de dichtstbijzijnde droge, veilige plek binnen ±16 tegels
    /// van de ideale plek, met hoogstens 10 tegels hoogteverschil met de start;
    /// anders de bodem op de ideale plek.</summary>
    private Vector3 FindDryRaceFinish(int idealX, int idealZ, int startGround) {
        // Without a world, the finish is simply placed at the ideal column at start height.
        if (World is null) return new Vector3(idealX + 0.5f, startGround + 1f, idealZ + 0.5f);
        float best = float.MaxValue; Vector3 bestV = default;
        // The search covers a 33×33 area. Spots more than 10 tiles higher or lower than the start
        // are skipped.
        for (int dz = -16; dz <= 16; dz++) {
            for (int dx = -16; dx <= 16; dx++) {
                int x = idealX + dx, z = idealZ + dz;
                if (!IsDryRaceSpot(x, z, out int g)) continue;
                int drop = Math.Abs(g - startGround);
                if (drop > 10) continue;
                // The score is the squared distance plus 4 per tile of height difference. For
                // example, dx=3, dz=4 and drop=2 give 9+16+8 = 33. Because the comparison is
                // strict, a tie keeps the spot found first, scanning rows from dz=-16.
                float score = dx * dx + dz * dz + drop * 4f;
                if (score >= best) continue;
                best = score;
                bestV = new Vector3(x + 0.5f, g + 1f, z + 0.5f);
            }
        }
        if (best < float.MaxValue) return bestV;
        // If no dry spot qualifies, the ground at the ideal column is used even if it is wet or
        // steep.
        int fb = World.GroundHeight(idealX, idealZ);
        return new Vector3(idealX + 0.5f, fb + 1f, idealZ + 0.5f);
    }
    // Een race met mensen, lokaal en over LAN; alleen met twee of meer.
    /// <summary>Start een race. Over LAN start ALLEEN de host; een client vraagt erom.
    /// De baan loopt vanaf de spawnplek (of de spelers in de stad) naar een droge finish.</summary>
    public void StartRace() {
        // A LAN client never starts a race itself; it only sends a request to the host.
        if (LanClientActive) { RequestNetworkMiniGame(NetMiniGameKind.Race); return; }
        int participants = RaceParticipantCount;
        if (participants < 2) { LastCraft = LanHostActive ? "Wacht tot minstens een andere LAN-speler verbonden is." : "Voor een race zijn minstens twee spelers nodig. Zet splitscreen aan of start LAN."; return; }
        // Part worlds with layout version 9 or higher use a route along the brick floor. If no
        // route is found, the method returns before any running mini-game is ended.
        bool brickPartStart = World.PartWorld is not null && PartsLayoutVersion >= 9;
        Vector3 partStart = default, partFinish = default;
        if (brickPartStart && !TryNearbyPartRace(out partStart, out partFinish)) return;
        EndActiveMiniGames();
        ReleaseLocalRaceRiders();
        Vector3 startPos = brickPartStart ? partStart : SpawnPos;
        int sx = (int)MathF.Floor(startPos.X), sz = (int)MathF.Floor(startPos.Z);
        // For the normal start, the spawn point is snapped to the centre of its tile and set on
        // the real ground.
        float ground = brickPartStart ? startPos.Y - 1f : World is null ? startPos.Y - 1f : World.GroundHeight(sx, sz);
        RaceStart = brickPartStart ? partStart : new Vector3(sx + 0.5f, ground + 1f, sz + 0.5f);
        // The argument tells whether players are repositioned; on the part route nobody is moved.
        ReleaseRemoteRaceRiders(!brickPartStart);
        // The ideal finish lies 45 tiles in +Z from the start, and FindDryRaceFinish may shift it
        // by up to 16 tiles.
        int fx = sx, fz = sz + 45;
        RaceFinish = brickPartStart ? partFinish : FindDryRaceFinish(fx, fz, (int)MathF.Floor(RaceStart.Y - 1f));
        // Alle lokale spelers 1..N naar hun startplek.
        for (int i = LocalPlayers, n = 1; n <= i; n++) {
            Player player = PlayerByIndex(n);
            if (!brickPartStart) player.Position = LanHostActive ? RaceStartForLocal(1, n) : RaceStartForSlot(n);
            player.Velocity = Vector3.Zero;
        }
        // The round id wraps to 1 rather than 0, because round 0 with no activity and no winner is
        // the "clear" snapshot in ApplyNetworkRaceState.
        RaceRoundId = RaceRoundId == int.MaxValue ? 1 : RaceRoundId + 1;
        RaceNetworkControlled = false;
        // A 3-second countdown comes before RaceElapsed starts counting.
        RaceCountdown = 3f; RaceElapsed = 0f; RaceWinner = 0; RaceWinnerName = ""; RaceActive = true;
        BeginLanRaceParticipants();
        Planetary?.AdoptRaceStart(!brickPartStart);
        // The waypoint arrow is pointed at the finish and detached from every other target it may
        // have followed.
        Waypoint = RaceFinish; WaypointFollowAlbumTreasure = false;
        WaypointFollowVehicle = -1; WaypointFollowQuestTarget = false;
        WaypointFollowMiniGameTarget = true; WaypointFollowRemoteSlot = -1;
        LastCraft = LanHostActive
            ? $"LAN-race gestart voor {participants} spelers. Volg de pijl naar de finish."
            : "Race gestart. Volg de pijl naar de finish.";
    }

    private bool TryNearbyPartRace(out Vector3 start, out Vector3 finish) {
        finish = default;
        start = default;
        GatherMiniGameParticipants(_miniGameParticipantScratch);
        // Nobody is moved here, so all participants must already be gathered. Each failure leaves
        // a message explaining why and returns false.
        if (_miniGameParticipantScratch.Count < 2) {
            LastCraft = "Verzamel minstens twee spelers bij de startplek.";
            return false;
        }
        foreach ((_, Vector3 position) in _miniGameParticipantScratch) {
            Vector3 delta = position - Player.Position;
            if (delta.LengthSquared() > 12f * 12f) {
                LastCraft = "Verzamel eerst alle spelers bij de startplek (binnen 12 meter). Niemand wordt verplaatst.";
                return false;
            }
            // A surface is searched for with a 0.35 tolerance, and the participant must stand
            // within 0.2 of it, which rules out anyone jumping or falling.
            if (!TryMiniGamePartSurfaceAt(position.X, position.Z, position.Y, out float participantY, 0.35f) ||
                MathF.Abs(position.Y - participantY) > 0.2f) {
                LastCraft = "Ga eerst allemaal op een vrije, droge vloer bij de startplek staan.";
                return false;
            }
        }
        // The start is the local player's exact X/Z, not snapped to a tile. If no surface is found
        // here, the method fails without a new message.
        if (!TryMiniGamePartSurfaceAt(Player.Position.X, Player.Position.Z, Player.Position.Y,
                out float startY, 0.35f)) return false;
        start = new Vector3(Player.Position.X, startY, Player.Position.Z);
        // Zoek een richting voor de finish: eerst acht richtingen vanaf de kijkrichting,
        // dan de vier hoofdrichtingen en ten slotte 32 fijnere richtingen.
        for (int candidate = 0; candidate < 44; candidate++) {
            // Candidates 0–7 step 45° from the camera yaw, 8–11 are the world axes and 12–43 are
            // 11.25° steps. For example, candidate 8 gives angle 0, which is the +Z direction, and
            // candidate 9 gives +X.
            float angle = candidate < 8
                ? Camera.Yaw + candidate * MathF.Tau / 8f
                : candidate < 12
                    ? (candidate - 8) * MathF.Tau / 4f
                    : (candidate - 12) * MathF.Tau / 32f;
            Vector3 direction = new(MathF.Sin(angle), 0f, MathF.Cos(angle));
            float currentY = startY;
            bool fits = true;
            // 90 steps of 0.5 make 45 m, the same length as the finish offset. Each step looks for
            // a surface near the previous height, within 0.6, so the route can follow gentle
            // slopes and stairs.
            for (int step = 1; step <= 90 && fits; step++) {
                Vector3 point = start + direction * (step * 0.5f);
                if (!TryMiniGamePartSurfaceAt(point.X, point.Z, currentY, out float pointY, 0.6f)) fits = false;
                else currentY = pointY;
            }
            if (fits) {
                finish = start + direction * 45f;
                // The finish takes the height of the last surface reached on the route, not the
                // start height.
                finish.Y = currentY;
                return true;
            }
        }
        LastCraft = "Hier is geen vrije hardloopbaan van 45 meter. Kies samen een opener stuk van de stad.";
        return false;
    }

    private void FinishRace(int slot, string winnerName) {
        RaceWinner = slot;
        RaceWinnerName = string.IsNullOrWhiteSpace(winnerName) ? "Speler " + slot : winnerName;
        RaceActive = false;
        // In a local game the finisher is always on this computer. On the host,
        // RaceWinnerOnComputer decides whether slot belongs to this machine, and only then are
        // stars awarded.
        bool finisherOnThisComputer = !LanHostActive || RaceWinnerOnComputer(slot, 1);
        LastCraft = finisherOnThisComputer ? RaceWinnerName + " wint de race. +3 sterren." : RaceWinnerName + " wint de LAN-race.";
        if (finisherOnThisComputer) { Stars += 3; ScoreGlow = 1.5f; }
        // 24 particles burst from above the finish, alternating gold and pink.
        for (int i = 0; i < 24; i++) {
            float a = Rnd() * MathF.Tau;
            Spawn(RaceFinish + new Vector3(0, 1.2f, 0), new Vector3(MathF.Cos(a) * 3f, 4f + Rnd() * 2.5f, MathF.Sin(a) * 3f), 1.3f, 0.2f, (i & 1) == 0 ? Tile.Gold : Tile.WoolPink);
        }
        RememberLegacyMiniGameResult("race", LastCraft);
    }
    private void UpdateRace(float dt) {
        // A network-controlled race is driven by ApplyNetworkRaceState instead of being simulated
        // here.
        if (!RaceActive || RaceNetworkControlled) return;
        if (LanHostActive) {
            // Op de LAN-host volgt de race de verbonden deelnemers; is de race
            // daarmee afgehandeld, dan stoppen we hier.
            if (UpdateLanRaceParticipants(RaceCountdown <= 0f)) return;
        }
        if (RaceCountdown > 0f) {
            RaceCountdown -= dt;
            if (RaceCountdown <= 0f) LastCraft = "GO! Ren naar de finish.";
            // Returning here means elapsed time starts counting on the frame after "GO".
            return;
        }
        RaceElapsed += dt;
        // On the host, lastSlot is 0, so this loop is skipped and finishes come from the
        // participant tracking above. Locally, the lowest slot at the finish wins ties within a
        // frame.
        int lastSlot = LanHostActive ? 0 : LocalPlayers;
        for (int n = 1; n <= lastSlot; n++) { Player player = PlayerByIndex(n); if (IsAtRaceFinish(player.Position)) { FinishRace(n, RaceDisplayName(n)); return; } }
        if (RaceElapsed >= RaceTimeLimit) { RaceActive = false; RaceWinner = 0; RaceWinnerName = ""; LastCraft = "De race is voorbij: niemand haalde de finish op tijd."; RememberLegacyMiniGameResult("race", LastCraft); }
    }
    /// <summary>
    /// The method returns false for a rejected snapshot and true when the snapshot is applied or
    /// clears the race.
    /// </summary>
    public bool ApplyNetworkRaceState(
        int roundId, bool active, Vector3 start, Vector3 finish, float countdown,
        float elapsed, int winner, string winnerName, int localSlot) {
        bool coordinatesFinite = float.IsFinite(start.X) && float.IsFinite(start.Y) && float.IsFinite(start.Z) &&
            float.IsFinite(finish.X) && float.IsFinite(finish.Y) && float.IsFinite(finish.Z);
        // Snapshots outside these bounds are dropped whole: a countdown outside -1..10, an elapsed
        // time outside 0..100, or non-finite coordinates.
        if (roundId < 0 || localSlot <= 0 || !ValidRaceParticipantId(winner) ||
            !coordinatesFinite ||
            !float.IsFinite(countdown) || countdown is < -1f or > 10f ||
            !float.IsFinite(elapsed) || elapsed is < 0f or > 100f) {
            return false;
        }
        // Older rounds are rejected unless the snapshot is the clear snapshot. An active snapshot
        // for a round already seen closed is also rejected, so a late packet cannot reopen it. For
        // example, once round 7 has ended, an active round 7 snapshot is dropped.
        if ((roundId < RaceRoundId && (roundId > 0 || active || winner != 0)) ||
            (active && roundId > 0 && roundId <= _closedNetworkRaceRoundId))
            return false;
        // Round 0 with no activity and no winner clears any network race.
        if (roundId == 0 && !active && winner == 0) {
            if (RaceNetworkControlled) ClearNetworkRaceState();
            return true;
        }
        bool newRoundReceived = roundId != RaceRoundId;
        bool wasActive = RaceActive;
        float wasCountdown = RaceCountdown;
        int previousWinner = RaceWinner;
        // Players are placed only when an active round is new to this client. Later snapshots of
        // the same round leave positions alone.
        if (newRoundReceived && active) {
            EndActiveMiniGames();
            ReleaseLocalRaceRiders();
            RaceStart = start; RaceFinish = finish;
            // At most four local players are moved, and at least one.
            for (int n = 1; n <= Math.Clamp(LocalPlayers, 1, 4); n++) {
                if (World.PartWorld is null || PartsLayoutVersion < 9)
                    PlayerByIndex(n).Position = RaceStartForLocal(localSlot, n);
                PlayerByIndex(n).Velocity = Vector3.Zero;
            }
            Planetary?.AdoptRaceStart(World.PartWorld is null || PartsLayoutVersion < 9);
            Waypoint = finish; WaypointFollowAlbumTreasure = false; WaypointFollowVehicle = -1;
            WaypointFollowQuestTarget = false; WaypointFollowMiniGameTarget = true;
            WaypointFollowRemoteSlot = -1;
            LastCraft = "De LAN-host start een race. Volg de pijl naar de finish.";
        }
        bool localMiniGame = SprintActive || LeafActive || BalloonPopActive ||
            HopPathActive || FireflyHuntActive || TreasureHuntActive || SimonActive || BuildContestActive;
        // Local mini-games are ended by every active snapshot, not only by the first one of a
        // round.
        if (active && localMiniGame) EndActiveMiniGames();
        RaceNetworkControlled = true;
        // The highest closed round is remembered for the rejection check above.
        if (!active && roundId > 0) _closedNetworkRaceRoundId = Math.Max(_closedNetworkRaceRoundId, roundId);
        RaceRoundId = roundId;
        RaceStart = start; RaceFinish = finish;
        RaceCountdown = countdown; RaceElapsed = elapsed;
        RaceWinner = winner;
        RaceWinnerName = winner > 0
            ? string.IsNullOrWhiteSpace(winnerName) ? "Speler " + winner : winnerName
            : "";
        RaceActive = active;
        LanLocalSlot = localSlot;
        // "GO" is shown once, on the snapshot where the countdown crosses zero.
        if (wasCountdown > 0f && countdown <= 0f && active) LastCraft = "GO! Ren naar de finish.";
        if (winner > 0 && previousWinner != winner) {
            // Stars are awarded only if this client saw the same round running before the winner
            // arrived. Joining a round that has already finished shows the winner without any
            // reward.
            bool finisherOnThisComputer = !newRoundReceived && wasActive && RaceWinnerOnComputer(winner, localSlot);
            LastCraft = finisherOnThisComputer
                ? "Jij wint de LAN-race. +3 sterren."
                : RaceWinnerName + " wint de LAN-race.";
            if (finisherOnThisComputer) { Stars += 3; ScoreGlow = 1.5f; }
        } else if (wasActive && !active && winner == 0) {
            LastCraft = "De LAN-race is voorbij zonder winnaar.";
        }
        // The result is recorded once, on the change from active to inactive.
        if (wasActive && !active) RememberLegacyMiniGameResult("race", LastCraft);
        return true;
    }
    public void ClearNetworkRaceState() {
        // Clearing also resets the closed round id, so the next host's rounds, starting again from
        // 1, are accepted.
        if (!RaceNetworkControlled && !LanHostActive && !LanClientActive) return;
        RaceNetworkControlled = false; RaceActive = false;
        RaceRoundId = 0; _closedNetworkRaceRoundId = 0;
        RaceWinner = 0; RaceWinnerName = "";
        RaceCountdown = 0f; RaceElapsed = 0f;
        _lanRaceParticipants.Clear();
    }

    // ==== WIE BOUWT HET MOOISTE? ====
    public void StartBuildContest() => StartMultiplayerBuildContest();
    private void UpdateBuildContest(float dt) => UpdateMultiplayerBuildContest(dt);

    /// <summary>
    /// The multiplayer lifecycle runs both first and last in this method. Several updates are
    /// wrapped in a before/after check of their active flag, so that a game which ends during this
    /// frame is recorded under its key.
    /// </summary>
    private void UpdateFeatures(float dt) {
        UpdateMultiplayerMiniGameLifecycle();
        UpdateLifeSizeChess(dt);
        bool wasActive = TagActive;
        UpdateTag(dt);
        CaptureLegacyMiniGameFinish("tag", wasActive, TagActive);
        UpdateCoopSwitchChallenge(dt);
        UpdateSharedActivity(dt);
        UpdateStarSprint(dt);
        UpdateLeafCatch(dt);
        UpdateBalloonPop(dt);
        UpdateHopPath(dt);
        UpdateFireflyHunt(dt);
        UpdateTreasureHunt(dt);
        UpdateSimon(dt);
        UpdateRace(dt);
        wasActive = BuildContestActive;
        UpdateBuildContest(dt);
        CaptureLegacyMiniGameFinish("build", wasActive, BuildContestActive);
        UpdateCoopCollect(dt);
        wasActive = HideSeekActive;
        UpdateHideSeek(dt);
        CaptureLegacyMiniGameFinish("hide", wasActive, HideSeekActive);
        UpdateMelody(dt);
        if (_postGameHintTimer > 0f) _postGameHintTimer -= dt;
        if (DancePartyTimer > 0f) DancePartyTimer -= dt;
        UpdateSleepWaiting(dt);
        UpdateResting(dt);
        KeepSwimmersInWater();
        UpdateTogetherMoment(dt);
        UpdateRoomParty(dt);
        wasActive = ParcoursActive;
        UpdateParcours(dt);
        CaptureLegacyMiniGameFinish("parcours", wasActive, ParcoursActive);
        wasActive = TopRaceActive;
        UpdateTopRace(dt);
        CaptureLegacyMiniGameFinish("top", wasActive, TopRaceActive);
        wasActive = CollectRaceActive;
        UpdateCollectRace(dt);
        CaptureLegacyMiniGameFinish("collect", wasActive, CollectRaceActive);
        wasActive = KingActive;
        UpdateKingOfHill(dt);
        CaptureLegacyMiniGameFinish("king", wasActive, KingActive);
        UpdateMultiplayerMiniGameLifecycle();

        // Het tweede vliegtuig: vonkjes in de buurt, feest bij het vinden.
        if (AirplaneTier2Alive && !AirplaneTier2Found) {
            float dx = AirplaneTier2Pos.X - Player.Position.X;
            float dz = AirplaneTier2Pos.Z - Player.Position.Z;
            if (!WorldEditions.UsesBrickParts(Edition) && dx * dx + dz * dz < 80f * 80f) {
                _tier2SparkleT -= dt;
                if (_tier2SparkleT <= 0f) {
                    _tier2SparkleT = 0.25f;
                    _tier2SparkleStep = (_tier2SparkleStep + 1) % 10;
                    Spawn(AirplaneTier2Pos + new Vector3(0, 1f + _tier2SparkleStep * 1.6f, 0), new Vector3(0, 1.2f, 0), 1.2f, 0.16f, Tile.Gold);
                }
            }
            if (dx * dx + dz * dz < 10f * 10f) {
                AirplaneTier2Found = true;
                Stars += 5;
                LastCraft = "✨ Tweede vliegtuig gevonden! Sneller dan je eerste. +5 ⭐";
                FanfareEvents++;
                CamShake = MathF.Max(CamShake, 0.5f);
                Tile[] pal = PartyPalette;
                for (int i = 0; i < 30; i++) {
                    float a = Rnd() * MathF.Tau;
                    Spawn(AirplaneTier2Pos + new Vector3(0, 1f, 0), new Vector3(MathF.Cos(a) * 3f, 2f + Rnd() * 2f, MathF.Sin(a) * 3f), 1.8f, 0.2f, pal[(int)(Rnd() * pal.Length) % pal.Length]);
                }
            }
        }

        // Dagelijkse ringen-uitdaging: hoog in de lucht verschijnen tien gouden ringen.
        int day = DayNumber;
        // A new day arms the challenge after a 30-second delay.
        if (day != _challengeLastDay) { _challengeLastDay = day; _challengeDayTimer = 30f; }
        _challengeDayTimer -= dt;
        // Rings spawn only when there are none, the delay has passed, the player is above height
        // 50, and the player is flying or in the airplane. Setting the timer to 9999 stops another
        // set from appearing until the day changes and resets it to 30.
        if (ChallengeRings.Count == 0 && _challengeDayTimer <= 0f && Player.Position.Y > 50f) {
            if (InAirplane || Player.Flying) { SpawnChallengeRings(); _challengeDayTimer = 9999f; }
        }
        if (ChallengeRings.Count > 0) {
            Vector3 flyer = InAirplane ? AirplanePos : Player.Position;
            // Iterating backwards keeps indices valid across RemoveAt, and several rings can be
            // passed in one frame.
            for (int i = ChallengeRings.Count - 1; i >= 0; i--) {
                if ((ChallengeRings[i] - flyer).Length() < 3f) {
                    ChallengeRings.RemoveAt(i);
                    ChallengeRingsPassed++;
                    Stars++;
                    LastCraft = $"🎯 Ring {ChallengeRingsPassed}/10! +1 ⭐";
                    for (int k = 0; k < 20; k++) {
                        float a = Rnd() * MathF.Tau;
                        Spawn(flyer, new Vector3(MathF.Cos(a) * 2f, 1.5f, MathF.Sin(a) * 2f), 1.2f, 0.18f, Tile.Gold);
                    }
                }
            }
            // Resetting ChallengeRingsPassed to 0 makes the +10 bonus fire once, instead of on
            // every frame that the list stays empty.
            if (ChallengeRings.Count == 0 && ChallengeRingsPassed > 0) {
                Stars += 10;
                ChallengeCompletions++;
                ChallengeRingsPassed = 0;
                LastCraft = "🏆 10/10 RINGEN! Fanfare + 10 ⭐ bonus!";
                FanfareEvents++;
                CamShake = MathF.Max(CamShake, 0.7f);
                Tile[] pal = PartyPalette;
                for (int i = 0; i < 60; i++) {
                    float a = Rnd() * MathF.Tau;
                    Spawn(Player.Position + new Vector3(0, 1f, 0), new Vector3(MathF.Cos(a) * 4f, 3f + Rnd() * 3f, MathF.Sin(a) * 4f), 2.2f, 0.24f, pal[(int)(Rnd() * pal.Length) % pal.Length]);
                }
            }
        }

        // De schat van het eiland.
        if (TreasureIslandPos.HasValue && !TreasureIslandFound) {
            float dx = TreasureIslandPos.Value.X - Player.Position.X;
            float dz = TreasureIslandPos.Value.Z - Player.Position.Z;
            // The treasure is found within 4 units horizontally, at any height.
            if (dx * dx + dz * dz < 4f * 4f) {
                TreasureIslandFound = true;
                TreasureChestsFound++;
                Stars += 10;
                LastCraft = "🏝\uFE0F🏆 Schat van het eiland gevonden! +10 ⭐";
                FanfareEvents++;
                CamShake = MathF.Max(CamShake, 0.6f);
                GrantAchievement("treasure_island", "Eiland-schat gevonden!");
                Tile[] pal = PartyPalette;
                for (int i = 0; i < 40; i++) {
                    float a = Rnd() * MathF.Tau;
                    Spawn(TreasureIslandPos.Value + new Vector3(0, 0.5f, 0), new Vector3(MathF.Cos(a) * 3f, 2.5f + Rnd() * 2f, MathF.Sin(a) * 3f), 1.8f, 0.22f, pal[(int)(Rnd() * pal.Length) % pal.Length]);
                }
            }
        }
    }

    /// <summary>Tien ringen voor de speler uit, slingerend opzij en op en neer.</summary>
    private void SpawnChallengeRings() {
        ChallengeRings.Clear();
        ChallengeRingsPassed = 0;
        // right is forward turned 90° around the vertical axis, so the rings weave sideways
        // relative to the camera direction.
        Vector3 forward = new(MathF.Sin(Camera.Yaw), 0f, MathF.Cos(Camera.Yaw));
        Vector3 right = new(MathF.Cos(Camera.Yaw), 0f, -MathF.Sin(Camera.Yaw));
        Vector3 origin = Player.Position + forward * 15f + new Vector3(0, 5f, 0);
        // The rings sit 12 apart along forward, starting 15 ahead of the player and 5 up, so the
        // course runs 108 further. Sideways they swing 1.5 sine periods with an amplitude of 10,
        // and vertically one period with an amplitude of 5. For example, ring 3 has t=1/3, side =
        // 10·sin(π) = 0 and lift = 5·sin(2π/3) ≈ 4.33.
        for (int i = 0; i < 10; i++) {
            float t = i / 9f;
            float side = MathF.Sin(t * MathF.Tau * 1.5f) * 10f;
            float lift = MathF.Sin(t * MathF.Tau) * 5f;
            ChallengeRings.Add(origin + forward * (i * 12f) + right * side + new Vector3(0, lift, 0));
        }
        LastCraft = "🎯 Mini-game: vlieg door alle 10 GOUDEN ringen!";
    }
}}
