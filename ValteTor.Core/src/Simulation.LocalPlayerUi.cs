/*
 * Builds the HUD text for the active mini-game, restarts mini-game rounds, and keeps up to four
 * local players' UI, camera and vehicle state apart on one Simulation. RunForLocalUi is the hub:
 * for slots two to four it saves player one's camera, target, hotbar, hints and LocalUiState,
 * swaps in the slot's stored values, runs the action, writes the slot's values back and restores
 * player one's. SetActiveLocalPlayerMask fixes which slots count as active; IsLocalPlayerActive
 * then gates the per-slot loops, navigation and nearest-player searches. RunLocalPlayerFrame steps
 * one slot's simulation with that slot's cockpit and build settings. The chase-camera helpers test
 * candidate eye positions around a steered aircraft and fall back to the seat view when none fits.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Compression;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    // ---------- Mini-games: live instructions and progress ----------

    /// <summary>
    /// Plain words for what the active game currently asks of the child.
    /// </summary>
    public string MiniGameInstruction
    {
        get
        {
            // The garden game is checked before the id switch, so its instruction wins whatever
            // ActiveMiniGameId holds.
            if (GardenGameActive) return GardenInstructionFor(1, false);
            switch (ActiveMiniGameId)
            {
                case "draughts": case "four-in-row": return BoardGameInstruction;
                case "chess": return ChessInstructionForLocal(1);
                case "lane-runner":
                case "kart-time-trial":
                    return ArcadeInstruction;
                case "parcours": return "Volg de vlaggetjes op volgorde · WASD + Spatie";
                case "top": return "Bouw naar het baken of vlieg met F · Spatie omhoog";
                case "collect": return "Loop tegen de edelstenen aan · de pijl helpt";
                case "king": return "Blijf bij het baken: elke seconde in de cirkel telt";
                case "sprint": return "Loop tegen alle sterren aan · klikken hoeft niet";
                // (LeafTotal + 1) / 2 is half the total rounded up: 7 leaves gives 4 and 6 gives
                // 3. The balloon case below uses the same rounding.
                case "leaf": return "Vang " + ((LeafTotal + 1) / 2) + " blaadjes voor bonus · loop eronder";
                case "balloon": return "Vang " + ((BalloonPopTotal + 1) / 2) + " ballonnen voor bonus · Spatie: springen";
                case "hop": return "Stap op de volgende gloeiende tegel · volg de pijl";
                case "firefly": return "Loop naar de lichtjes · geen tijdslimiet";
                case "treasure": return "Warmer = dichterbij · zoek bij heet de glinstering";
                // The text flips to the input prompt once SimonInInput is set.
                case "simon": return SimonInInput ? "Stap de onthouden volgorde na · fout? Luister opnieuw" : "Onthoud welke stenen oplichten · wacht op 'Nu jij'";
                case "coop": return "Verzamel samen " + CoopGoal + " edelstenen · loop ertegenaan";
                case "race": return "Ren naar de finishvlag · WASD + Spatie";
                case "hide": return "Zoeker: houd iemand 3 seconden zichtbaar in beeld";
                case "build": return "Plaats losse blokken · iedere nieuwe bouwplek telt één keer · geen kant-en-klare huisjes";
                case "tag": return MiniGameInstructionForLocal(1);
                case "switches": return CoopSwitchInstructionFor(1);
                // An empty or unknown id yields an empty instruction.
                default: return "";
            }
        }
    }

    /// <summary>Timer und Fortschritt der aktuellen Runde (P1).</summary>
    public string MiniGameProgressText
    {
        get
        {
            // The checks run in order and the first active flag wins; garden, board, chess, arcade
            // and shared activities supply their own text.
            if (!AnyMiniGameActive) return "";
            if (GardenGameActive) return GardenProgressFor(1);
            if (BoardGameActive) return BoardGameProgress;
            if (LifeSizeChessActive) return ChessProgressForLocal(1);
            if (ArcadeActive) return ArcadeProgress;
            if (SharedActivityControlled) return SharedActivityProgressForLocal(1);
            // Rounds up and clamps below at zero: 2.1 gives "3s" and -0.5 gives "0s".
            string seconds(float time) => $"{System.Math.Max(0, (int)System.MathF.Ceiling(time))}s";
            // A race counts down on RaceCountdown and every other game on GameCountdown; while
            // this is above zero the start countdown replaces the progress.
            float prep = RaceActive ? RaceCountdown : GameCountdown;
            // The shown countdown never drops below 1, so 0.2 seconds left still reads 1.
            if (prep > 0f) return $"{MiniGameLabel} · start over {System.Math.Max(1, (int)System.MathF.Ceiling(prep))}";
            if (ParcoursActive) return $"{MiniGameLabel} · {MyParcoursProgress}/{ParcoursTotal} vlaggen · {seconds(ParcoursTimer)}";
            if (TopRaceActive) return MiniGameLabel + " · " + seconds(TopRaceTimer);
            if (CollectRaceActive) return $"{MiniGameLabel} · jij {MyCollectRaceScore} · nog {CollectRaceItems.Count} · {seconds(CollectRaceTimer)}";
            if (KingActive) return $"{MiniGameLabel} · jij {MyKingTime:0}s boven · {seconds(KingTimer)}";
            // The total is stars collected plus stars still in SprintStars: 4 collected and 6 left
            // reads "4/10".
            if (SprintActive) return $"{MiniGameLabel} · {SprintStarsCollected}/{SprintStarsCollected + SprintStars.Count} · {seconds(_sprintDespawn)}";
            if (LeafActive) return $"{MiniGameLabel} · {LeafCaught}/{LeafTotal} gevangen";
            if (BalloonPopActive) return $"{MiniGameLabel} · {BalloonsPopped}/{BalloonPopTotal} gevangen";
            if (HopPathActive) return $"{MiniGameLabel} · {HopIndex}/{HopTotal} tegels";
            if (FireflyHuntActive) return $"{MiniGameLabel} · {FirefliesCaught}/{FireflyTotal} gevangen";
            if (TreasureHuntActive) return MiniGameLabel + " · " + TreasureHuntProximity;
            if (SimonActive) return MiniGameLabel + " · " + (SimonInInput ? $"Nu jij · {_simonInputIdx}/{SimonSeq.Count}" : "Kijk en luister");
            if (CoopChallengeActive) return $"{MiniGameLabel} · {CoopCollected}/{CoopGoal} samen · {seconds(CoopTimer)}";
            if (RaceActive) return $"{MiniGameLabel} · {RaceElapsed:0.0}s";
            if (HideSeekActive) return $"{MiniGameLabel} · {HideSeekFound}/{HideSeekTotal} gevonden · {seconds(HideSeekTimer)}";
            if (TagActive) return MiniGameProgressForLocal(1);
            if (CoopSwitchActive) return CoopSwitchProgressText;
            if (BuildContestActive)
            {
                // Over LAN the score text comes from the network-aware helper; otherwise it lists
                // P1 and then each further local player.
                if (LanHostActive || LanClientActive) return BuildContestProgressForLocal(1);
                var local = $"P1 {BuildScore[1]}";
                // The loop stops at LocalPlayers and at the array length, so no slot beyond
                // BuildScore is read; with three players it reads "P1 a · P2 b · P3 c".
                for (int i = 2; i <= LocalPlayers && i < BuildScore.Length; i++) local += $" · P{i} {BuildScore[i]}";
                return "🏗️ Bouwwedstrijd · " + local + " · " + seconds(BuildContestTimer);
            }
            // An active game without its own branch shows just its label.
            return MiniGameLabel;
        }
    }

    /// <summary>Only the host may manage shared mini-game rounds; a client manages only its local ones.</summary>
    public bool CanManageActiveMiniGame =>
        !LanClientActive || !AnyMiniGameActive ||
        (!NetworkMiniGameControlled && !RaceActive && !CoopChallengeActive && !CoopSwitchActive && !SharedActivityActive && !LifeSizeChessActive);

    /// <summary>
    /// Starts the active mini-game again as a fresh round, if this device may manage it.
    /// </summary>
    public bool RestartActiveMiniGame()
    {
        // A client in a host-owned round gets a message in LastCraft and false, with no game state
        // touched.
        if (!CanManageActiveMiniGame)
        {
            LastCraft = "De host beheert deze ronde. Vraag de host om opnieuw te starten.";
            return false;
        }
        // The garden game restarts through its own method, ahead of the id switch.
        if (GardenGameActive) return RestartGardenGame();
        switch (ActiveMiniGameId)
        {
            // The board, chess and arcade cases return at once, so they skip the adventure pick
            // after the switch.
            case "draughts": return StartBoardGame(BoardGameKind.Draughts);
            case "four-in-row": return StartBoardGame(BoardGameKind.FourInRow);
            // Chess reports success by whether the game became active after the start call.
            case "chess": StartLifeSizeChess(ChessWhiteId); return LifeSizeChessActive;
            case "lane-runner": return StartLaneRunner();
            case "kart-time-trial": return StartKartTimeTrial();
            // Parcours and collect use fixed sizes here; sprint, leaf, balloon, hop, firefly and
            // simon ask their Next...Size helpers.
            case "parcours": StartParcours(6); break;
            case "top": StartTopRace(); break;
            case "collect": StartCollectRace(18); break;
            case "king": StartKingOfHill(); break;
            case "sprint": StartStarSprint(NextSprintSize()); break;
            case "leaf": StartLeafCatch(NextLeafSize()); break;
            case "balloon": StartBalloonPop(NextBalloonSize()); break;
            case "hop": StartHopPath(NextHopSize()); break;
            case "firefly": StartFireflyHunt(NextFireflySize()); break;
            case "treasure": StartTreasureHunt(); break;
            case "simon": StartSimon(NextSimonSize()); break;
            // The first argument grows with the local player count and treats zero as one: one
            // player gives 9 and four players give 18.
            case "coop": StartCoopCollect(6 + 3 * System.Math.Max(1, LocalPlayers), 100f); break;
            case "race": StartRace(); break;
            case "hide": StartHideSeek(150f); break;
            case "build": StartBuildContest(); break;
            case "tag": StartTag(90f); break;
            case "switches": StartCoopSwitchChallenge(); break;
            // An unknown id restarts nothing and returns false.
            default: return false;
        }
        // A fresh round picks its adventure again; the treasure hunt chooses its own.
        if (AnyMiniGameActive && ActiveMiniGameId != "treasure") ChooseAdventure(2);
        // The result says whether a round is running after the restart, not just whether a start
        // method was called.
        return AnyMiniGameActive;
    }

    // ---------- Per-player local camera/context isolation ----------

    /// <summary>UI slot active while isolated local-player state is being computed/rendered.</summary>
    public int CurrentLocalUiSlot => _localUiSlot <= 0 ? 1 : _localUiSlot;
    /// <summary>
    /// Whether the main device has reported which local player slots are actually occupied.
    /// </summary>
    public bool UsesActiveLocalPlayerMask { get; private set; }
    /// <summary>
    /// A slot counts only if it lies in 1..4, is within LocalPlayers and has its bit set: mask
    /// 0b0101 with three players makes slots 1 and 3 active and slot 2 inactive.
    /// </summary>
    public bool IsLocalPlayerActive(int slot)
    {
        return slot >= 1 && slot <= 4 && slot <= LocalPlayers && (ActiveLocalPlayerMask & (1 << (slot - 1))) != 0;
    }
    /// <summary>Player for a local slot (P1..P4).</summary>
    public Player LocalPlayer(int slot = 1)
    {
        // Only the range is checked here; PlayerByIndex does the lookup.
        if (slot < 1 || slot > 4) throw new ArgumentOutOfRangeException(nameof(slot));
        return PlayerByIndex(slot);
    }
    public Camera LocalCamera(int slot)
    {
        // While a slot above one runs inside RunForLocalUi, the live Camera field holds that
        // slot's camera. A request for slot 1 then returns player one's camera saved in
        // _primaryUiCamera.
        if (slot == _localUiSlot && slot > 1) return Camera;
        return slot switch { 1 => _localUiSlot > 1 ? _primaryUiCamera : Camera, 2 => Camera2, 3 => Camera3, 4 => Camera4, _ => throw new ArgumentOutOfRangeException(nameof(slot)) };
    }
    /// <summary>
    /// Slot 1 reads PlayerName; other slots normalize their stored name with "P{slot}" as fallback.
    /// </summary>
    public string LocalPlayerName(int slot) => slot == 1 ? PlayerName : NetworkPlayerName.Normalize(_localPlayerNames[slot], $"P{slot}");
    public void SetLocalPlayerName(int slot, string name)
    {
        if (slot is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(slot));
        _localPlayerNames[slot] = NetworkPlayerName.Normalize(name, $"Speler {slot}");
        // Keeps PlayerName in step with slot 1's stored name.
        if (slot == 1) PlayerName = _localPlayerNames[slot];
    }

    /// <summary>Apply the main mobile route's real local occupants before transient players may leave.</summary>
    public void SetActiveLocalPlayerMask(int mask)
    {
        // The flag is set even when the mask is zero.
        UsesActiveLocalPlayerMask = true;
        // Only the low four bits are kept, one per slot.
        mask &= 0b1111;
        ActiveLocalPlayerMask = mask;
        // The player count becomes the highest set slot: mask 0b0101 gives 3, with slot 2 still
        // inactive inside that range. A zero mask gives 1.
        int highest = 1;
        for (int slot = 1; slot <= 4; slot++) if ((mask & (1 << (slot - 1))) != 0) highest = slot;
        SetLocalPlayers(highest);
        // Each inactive slot is stopped and taken out of seats, pet mounts, figure cars and any
        // vehicle it drives.
        for (int slot = 1; slot <= 4; slot++)
        {
            if (IsLocalPlayerActive(slot)) continue;
            PlayerByIndex(slot).Velocity = System.Numerics.Vector3.Zero;
            ClearLocalSeat(slot, true);
            ClearLocalPetMount(slot);
            // The values are copied to a list first, because removing entries from the dictionary
            // while iterating it directly would throw.
            foreach (var pilot in new List<FigureCarPilot>(_figureCarPilots.Values))
                if (pilot.Peer == 1 && pilot.Local == slot) _figureCarPilots.Remove(pilot.Index);
            // Slot 1 also owns the shared boarding flags and mount index, so these are cleared
            // only for it.
            if (slot == 1)
            {
                InAirplane = InBoat = InTrain = InHelicopter = InRocket = InBalloon = false;
                MountedIndex = -1;
            }
            // A split driver of 0 means no slot drives; the vehicle's motion is zeroed with it.
            if (slot == PlaneSplitDriver) { PlaneSplitDriver = 0; AirplaneVelocity = System.Numerics.Vector3.Zero; }
            if (slot == BoatSplitDriver) { BoatSplitDriver = 0; BoatVelocity = System.Numerics.Vector3.Zero; }
            if (slot == TrainSplitDriver) { TrainSplitDriver = 0; TrainCartSpeed = 0f; }
            if (slot == HeliSplitDriver) { HeliSplitDriver = 0; HelicopterVelocity = System.Numerics.Vector3.Zero; }
            if (slot == RocketSplitDriver) { RocketSplitDriver = 0; RocketVelocity = System.Numerics.Vector3.Zero; }
            if (slot == BalloonSplitDriver) { BalloonSplitDriver = 0; BalloonVelocity = System.Numerics.Vector3.Zero; }
        }
        // Planetary is optional and gets the same masked value.
        Planetary?.ReconcileMembership(mask);
    }

    /// <summary>
    /// Snapshots every per-player navigation, waypoint, quest-focus, cockpit and build field into a
    /// LocalUiState. ApplyLocalUiState writes back exactly the same set; a field added to one list
    /// but not the other would leak between players.
    /// </summary>
    private LocalUiState ReadLocalUiState() => new()
    {
        Waypoint = Waypoint,
        FigureWaypoint = _figureWaypoint,
        Vehicle = WaypointFollowVehicle,
        TreasureIndex = WaypointFollowAlbumTreasureIndex,
        Remote = WaypointFollowRemoteSlot,
        FollowFigure = _followFigureIndex,
        TargetEncounters = _figureTargetEncounterCount,
        Quest = WaypointFollowQuestTarget,
        MiniGame = WaypointFollowMiniGameTarget,
        Treasure = WaypointFollowAlbumTreasure,
        Armed = _waypointArmed,
        Near = _waypointNearAnnounced,
        Visit = _visitFigureTarget,
        Revealed = _figureTargetRevealed,
        Cockpit = CockpitView,
        Arrow = _waypointArrowTimer,
        FigureArrow = _figureSearchArrowCycle,
        FigureDistance = _figureSearchDistanceCycle,
        FocusedQuest = _focusedQuestTitle,
        Series = SelectedFigureSeries,
        Rotation = BuildRotation,
        Assist = BuildAssistEnabled,
    };

    /// <summary>
    /// Overwrites the shared fields with a saved snapshot; RunForLocalUi uses it both to load a
    /// slot's state and to restore player one's.
    /// </summary>
    private void ApplyLocalUiState(LocalUiState state)
    {
        Waypoint = state.Waypoint;
        _figureWaypoint = state.FigureWaypoint;
        WaypointFollowVehicle = state.Vehicle;
        WaypointFollowAlbumTreasureIndex = state.TreasureIndex;
        WaypointFollowRemoteSlot = state.Remote;
        _followFigureIndex = state.FollowFigure;
        _figureTargetEncounterCount = state.TargetEncounters;
        WaypointFollowQuestTarget = state.Quest;
        WaypointFollowMiniGameTarget = state.MiniGame;
        WaypointFollowAlbumTreasure = state.Treasure;
        _waypointArmed = state.Armed;
        _waypointNearAnnounced = state.Near;
        _visitFigureTarget = state.Visit;
        _figureTargetRevealed = state.Revealed;
        CockpitView = state.Cockpit;
        _waypointArrowTimer = state.Arrow;
        _figureSearchArrowCycle = state.FigureArrow;
        _figureSearchDistanceCycle = state.FigureDistance;
        _focusedQuestTitle = state.FocusedQuest;
        SelectedFigureSeries = state.Series;
        BuildRotation = state.Rotation;
        BuildAssistEnabled = state.Assist;
    }

    /// <summary>
    /// Runs a UI query or action from one local player's viewpoint: that slot's camera,
    /// target, hotbar and waypoint state are swapped in and player one's are restored afterwards.
    /// Nested calls must stay on the same slot.
    /// </summary>
    public T RunForLocalUi<T>(int slot, Func<T> action)
    {
        if (slot is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(slot));
        ArgumentNullException.ThrowIfNull(action);
        // A nested call on the same slot just runs the action without a second swap. A call for
        // another slot throws, because the shared fields already hold a different player's state.
        if (_localUiSlot != 0)
        {
            if (_localUiSlot != slot) throw new InvalidOperationException("Een actorcontext mag niet naar een andere speler worden genest.");
            return action();
        }
        // Slot 1 owns the shared fields, so it only marks the context and points
        // FruitStorageLocalSlot at 1, restoring both in finally.
        if (slot == 1)
        {
            _localUiSlot = 1;
            int fruitSlot = FruitStorageLocalSlot; FruitStorageLocalSlot = 1;
            try { return action(); }
            finally { FruitStorageLocalSlot = fruitSlot; _localUiSlot = 0; }
        }

        // Slots two to four borrow the shared camera, target, hotbar and hints;
        // player one's values are kept here and put back afterwards.
        var primaryUi = ReadLocalUiState();
        // Player one's values are saved one by one; the finally block puts each one back.
        var primaryCamera = Camera;
        var primaryTarget = Target;
        int primaryHotbar = HotbarIndex;
        string primaryInteractHint = InteractHint;
        Entity? primaryInteractTarget = NearestInteractTarget;
        string primaryControlsHint = ControlsHint;
        bool primaryNearWerkbank = NearWerkbank;
        int primaryFruitStorageSlot = FruitStorageLocalSlot;
        FruitStorageLocalSlot = slot;
        // LocalCamera runs while _localUiSlot is still 0, so it returns the slot's stored
        // Camera2..Camera4 rather than the live Camera.
        var handled = LocalCamera(slot);
        // Lets LocalCamera(1) return player one's camera while the shared Camera field belongs to
        // this slot.
        _primaryUiCamera = primaryCamera;
        _localUiSlot = slot;
        _uiActor = PlayerByIndex(slot);
        Camera = handled;
        // Slot 1 has already returned, so the default arm covers slot 4.
        Target = slot switch { 2 => Target2, 3 => Target3, _ => Target4 };
        HotbarIndex = slot switch { 2 => HotbarIndex2, 3 => HotbarIndex3, _ => HotbarIndex4 };
        // A slot's first use has no stored state and starts from a fresh LocalUiState.
        ApplyLocalUiState(_localUiStates[slot] ?? new LocalUiState());
        try
        {
            // The workbench check and the hints are recomputed for this player's position before
            // the action runs, so the action sees this player's values.
            UpdateNearWerkbank();
            UpdateInteractHint();
            RefreshGameVenueHint();
            return action();
        }
        finally
        {
            // The slot's state must be read back before player one's snapshot is applied; reading
            // it after would store player one's values under this slot.
            _localUiStates[slot] = ReadLocalUiState();
            // Keep this slot's camera, target and hotbar for its next frame.
            switch (slot) { case 2: Camera2 = Camera; Target2 = Target; HotbarIndex2 = HotbarIndex; break; case 3: Camera3 = Camera; Target3 = Target; HotbarIndex3 = HotbarIndex; break; case 4: Camera4 = Camera; Target4 = Target; HotbarIndex4 = HotbarIndex; break; }
            // Player one's hints and workbench flag are restored from the saved copies, not
            // recomputed.
            ApplyLocalUiState(primaryUi);
            Camera = primaryCamera;
            Target = primaryTarget;
            HotbarIndex = primaryHotbar;
            InteractHint = primaryInteractHint;
            NearestInteractTarget = primaryInteractTarget;
            ControlsHint = primaryControlsHint;
            NearWerkbank = primaryNearWerkbank;
            FruitStorageLocalSlot = primaryFruitStorageSlot;
            _uiActor = null;
            // Clearing the slot last ends the context, so the next call performs a full swap
            // again.
            _localUiSlot = 0;
        }
    }

    /// <summary>Advances figure-hunt and waypoint navigation for an active local player other than P1.</summary>
    public void AdvanceLocalUiNavigation(int slot, float dt)
    {
        // Slot 1, inactive slots and a non-finite or non-positive dt do nothing.
        if (slot <= 1 || !IsLocalPlayerActive(slot) || !float.IsFinite(dt) || dt <= 0f) return;
        RunForLocalUi(slot, () =>
        {
            // The step is capped at 0.05 s, so a 0.3 s hitch advances navigation by only 0.05 s.
            AdvanceFigureHuntNavigation(System.Math.Min(dt, 0.05f));
            UpdateFigureWaypoint();
            // A waypoint set for a mini-game is dropped once no mini-game is running.
            if (WaypointFollowMiniGameTarget && !AnyMiniGameActive)
            {
                Waypoint = null;
                WaypointFollowMiniGameTarget = false;
            }
            return true;
        });
    }

    /// <summary>Runs an action once from each active local player's viewpoint.</summary>
    private void ForEachActiveLocalUi(Action action)
    {
        // Each active slot gets its own swapped context in turn. Calling this from inside another
        // slot's context would throw on the first slot that differs.
        for (int slot = 1; slot <= LocalPlayers; slot++)
            if (IsLocalPlayerActive(slot)) RunForLocalUi(slot, () => { action(); return true; });
    }

    /// <summary>
    /// Uses full 3D squared distance against radius squared, strictly less, so a player exactly at
    /// the radius does not count.
    /// </summary>
    private bool AnyActiveLocalPlayerNear(System.Numerics.Vector3 point, float radius)
    {
        for (int slot = 1; slot <= LocalPlayers; slot++)
            if (IsLocalPlayerActive(slot) && System.Numerics.Vector3.DistanceSquared(PlayerByIndex(slot).Position, point) < radius * radius) return true;
        return false;
    }
    /// <summary>Active local slot horizontally closest to the point, optionally only players on foot; 0 if none.</summary>
    private int NearestActiveLocalActor(System.Numerics.Vector3 point, bool walkingOnly = false)
    {
        // Distance is horizontal only (X and Z), so height is ignored. The strict comparison keeps
        // the lower slot on a tie, and 0 stays when no slot is active or eligible.
        int best = 0; float bestD = float.PositiveInfinity;
        for (int slot = 1; slot <= LocalPlayers; slot++)
            if (IsLocalPlayerActive(slot))
            {
                var candidate = PlayerByIndex(slot);
                // With walkingOnly, slots that are flying, swimming, in a vehicle, in a figure car
                // or on a pet are skipped.
                if (walkingOnly && (candidate.Flying || candidate.Swimming || LocalVehicleIndex(slot) >= 0 ||
                                    FigureCarForLocal(slot) >= 0 || IsLocalPetMounted(slot))) continue;
                float dx = candidate.Position.X - point.X, dz = candidate.Position.Z - point.Z, d = dx * dx + dz * dz;
                if (d < bestD) { bestD = d; best = slot; }
            }
        return best;
    }
    /// <summary>Horizontal distance to the active local participant closest to the requested point.</summary>
    private float NearestActiveLocalDistanceSquared(System.Numerics.Vector3 point)
    {
        // No active slot gives infinity, so any "closer than r squared" test by the caller fails.
        int slot = NearestActiveLocalActor(point);
        if (slot == 0) return float.PositiveInfinity;
        var position = PlayerByIndex(slot).Position;
        float dx = position.X - point.X, dz = position.Z - point.Z;
        return dx * dx + dz * dz;
    }
    /// <summary>
    /// Runs one simulation step for a local slot. Slot one uses the regular update;
    /// slots two to four use their own cockpit view, crafted item and build settings.
    /// </summary>
    public void RunLocalPlayerFrame(int slot, FrameInput input, float dt, int craftedId = -1)
    {
        if (slot is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(slot));
        // Slot 1 goes through the regular Update and none of the swapping below.
        if (slot == 1) { Update(input, dt); return; }
        // The build toggles are sent through the slot's UI context only when there is no Planetary
        // or its actor for this slot is legacy-compatible.
        if (Planetary is null || Planetary.Actor(slot).IsLegacyCompatible)
        {
            // Build undo, rotate and assist toggles are handled from the slot's own UI context.
            if (input.BuildUndo || input.BuildRotate || input.ToggleBuildAssist)
                RunForLocalUi(slot, () =>
                {
                    DispatchLocalUiInput(new FrameInput
                    {
                        HotbarSet = -1,
                        BuildUndo = input.BuildUndo,
                        BuildRotate = input.BuildRotate,
                        ToggleBuildAssist = input.ToggleBuildAssist
                    });
                    return true;
                });
        }

        // The shared cockpit, assist, crafted and rotation fields are saved, the slot's values
        // swapped in, and the originals restored in finally even if the update throws.
        bool savedCockpit = CockpitView; bool savedAssist = BuildAssistEnabled; int savedCrafted = SelectedCraftedId;
        int savedRotation = BuildRotation;
        // ??= creates the slot's state on first use, so the reads below never hit null.
        CockpitView = (_localUiStates[slot] ??= new LocalUiState()).Cockpit;
        // The default of -1 means no crafted item, which makes PlaceCraftedForLocal return false.
        SelectedCraftedId = craftedId;
        BuildRotation = _localUiStates[slot].Rotation;
        BuildAssistEnabled = _localUiStates[slot].Assist;
        try
        {
            // Only the cockpit view is written back to the slot's state after the update; rotation
            // and assist are restored from the saved values.
            switch (slot)
            {
                case 2: UpdatePlayer2(input, dt); break;
                case 3: UpdatePlayer3(input, dt); break;
                case 4: UpdatePlayer4(input, dt); break;
            }
        }
        finally { _localUiStates[slot].Cockpit = CockpitView; CockpitView = savedCockpit; SelectedCraftedId = savedCrafted; BuildRotation = savedRotation; BuildAssistEnabled = savedAssist; }
    }

    /// <summary>Takes the current local actor out of any seat or vehicle and respawns it at the start point.</summary>
    private void WarpLocalUiActorHome()
    {
        // Outside a local UI context this is slot 1.
        int slot = CurrentLocalUiSlot;
        ClearLocalSeat(slot, true);
        ClearLocalPetMount(slot);
        foreach (var pilot in new List<FigureCarPilot>(_figureCarPilots.Values))
            if (pilot.Peer == 1 && pilot.Local == slot) _figureCarPilots.Remove(pilot.Index);
        // The same seat, vehicle and driver clearing as for an inactive slot in
        // SetActiveLocalPlayerMask.
        if (slot == 1) { InAirplane = InBoat = InTrain = InHelicopter = InRocket = InBalloon = false; MountedIndex = -1; }
        if (slot == PlaneSplitDriver) { PlaneSplitDriver = 0; AirplaneVelocity = System.Numerics.Vector3.Zero; }
        if (slot == BoatSplitDriver) { BoatSplitDriver = 0; BoatVelocity = System.Numerics.Vector3.Zero; }
        if (slot == TrainSplitDriver) { TrainSplitDriver = 0; TrainCartSpeed = 0f; }
        if (slot == HeliSplitDriver) { HeliSplitDriver = 0; HelicopterVelocity = System.Numerics.Vector3.Zero; }
        if (slot == RocketSplitDriver) { RocketSplitDriver = 0; RocketVelocity = System.Numerics.Vector3.Zero; }
        if (slot == BalloonSplitDriver) { BalloonSplitDriver = 0; BalloonVelocity = System.Numerics.Vector3.Zero; }
        // Respawns Player at the generator's spawn point, ends flight and moves the camera eye to
        // the new position.
        Player.Spawn(Gen.Spawn());
        Player.Flying = false;
        Camera.Eye = Player.Eye;
        LastCraft = "Terug naar het startpunt!";
    }

    private bool PlaceCraftedForLocal(int slot, RayHit target)
    {
        // Returns false only when no crafted item is selected. A miss still returns true, so the
        // input is consumed even when nothing is placed.
        if (SelectedCraftedId < 0) return false;
        // With a crafted item selected the input is used up; it is only placed on a hit.
        if (target.Hit) RunForLocalUi(slot, () => PlaceSelectedCrafted(target.NX, target.NY, target.NZ));
        return true;
    }

    // ---------- Flying: chase view of the aircraft you are steering ----------

    private System.Numerics.Vector3 AircraftChaseCameraEye(ref Camera camera, int vehicle)
    {
        // Resets _camBlendT before the chase eye is computed.
        _camBlendT = 0f;
        // Vehicle 0 reads the helicopter's state; any other value reads the airplane's.
        var pos = vehicle == 0 ? HelicopterPos : AirplanePos;
        float yaw = vehicle == 0 ? HelicopterYaw : AirplaneYaw;
        float pitch = vehicle == 0 ? HelicopterPitch : AirplanePitch;
        float roll = vehicle == 0 ? HelicopterRoll : AirplaneRoll;
        // A non-default edition takes its bounds from the profile; the default edition uses fixed
        // boxes per vehicle, rotated by pitch and roll.
        var bounds = (Edition != default(WorldEdition))
            ? BrickAircraftProfile.Bounds(vehicle, pitch, roll)
            : RotateCameraBounds(vehicle == 0
                  ? new BrickAircraftBounds(new(-1.26f, -0.30f, -1.85f), new(1.26f, 1.03f, 1.25f))
                  : new BrickAircraftBounds(new(-1.42f, -0.49f, -0.86f), new(1.42f, 0.88f, 1.25f)),
                pitch, roll);
        // When no outside eye fits, cockpit view is forced on with a message, and the eye goes to
        // the pilot's eye or 0.8 above the aircraft position.
        if (TryAircraftChaseCameraEye(ref camera, pos, yaw, bounds, out var eye)) return eye;
        CockpitView = true;
        LastCraft = "🎥 Zitplaats-camera: hier is te weinig ruimte om het hele toestel van buiten te bekijken.";
        return TryGetLocalAircraftPilot(1, out var pilot)
            ? pilot.Eye
            : pos + System.Numerics.Vector3.UnitY * 0.8f;
    }

    private static BrickAircraftBounds RotateCameraBounds(BrickAircraftBounds bounds, float pitch, float roll)
    {
        // With no pitch or roll the box is returned as is.
        if (pitch == 0f && roll == 0f) return bounds;
        // Applies roll about Z first, then pitch about X with its sign flipped.
        var rotation = System.Numerics.Matrix4x4.CreateRotationZ(roll) *
                       System.Numerics.Matrix4x4.CreateRotationX(-pitch);
        var min = new System.Numerics.Vector3(float.PositiveInfinity);
        var max = new System.Numerics.Vector3(float.NegativeInfinity);
        // Bits 0, 1 and 2 of the corner index pick Max over Min on X, Y and Z: corner 5 is (Max.X,
        // Min.Y, Max.Z). The result is the axis-aligned box around all eight rotated corners,
        // often larger than the input.
        for (int corner = 0; corner < 8; corner++)
        {
            var point = System.Numerics.Vector3.Transform(new(
                (corner & 1) == 0 ? bounds.Min.X : bounds.Max.X,
                (corner & 2) == 0 ? bounds.Min.Y : bounds.Max.Y,
                (corner & 4) == 0 ? bounds.Min.Z : bounds.Max.Z), rotation);
            min = System.Numerics.Vector3.Min(min, point); max = System.Numerics.Vector3.Max(max, point);
        }
        return new(min, max);
    }

    private bool TryAircraftChaseCameraEye(ref Camera camera, System.Numerics.Vector3 position, float yaw,
        BrickAircraftBounds bounds, out System.Numerics.Vector3 eye)
    {
        // The box centre, turned by the aircraft's yaw, becomes the anchor the camera looks at.
        var local = (bounds.Min + bounds.Max) * 0.5f;
        var half = (bounds.Max - bounds.Min) * 0.5f;
        var anchor = position + System.Numerics.Vector3.TransformNormal(local, System.Numerics.Matrix4x4.CreateRotationY(yaw));
        // The radius is never below 0.5, even for a tiny box.
        float radius = System.MathF.Max(0.5f, half.Length());
        // The field of view is clamped to 0.5..2.1 radians; a non-finite or tiny value falls back
        // to 1.0471976.
        float fov = float.IsFinite(camera.FovY) && camera.FovY > 0.1f ? System.Math.Clamp(camera.FovY, 0.5f, 2.1f) : 1.0471976f;
        // Sets the distance so the radius plus margins fits within 0.45 of the field of view:
        // radius 2 at fov 1.0471976 gives 2.41 / sin(0.4712) ≈ 5.31, then clamped to 5..96.
        float distance = System.Math.Clamp((radius + 0.16f + 0.25f) / System.MathF.Sin(fov * 0.45f), 5f, 96f);
        float minimumEyeY = position.Y + bounds.Min.Y + 0.5f;
        // The eye's height is anchor.Y minus sin(pitch) times distance, so this cap keeps the eye
        // at least 0.5 above the bottom of the box.
        float maximumPitch = System.MathF.Asin(System.Math.Clamp((anchor.Y - minimumEyeY) / distance, -1f, 1f));
        // Pitch is clamped between -1.2 and that cap; a non-finite pitch starts at -0.20, and a
        // non-finite yaw takes the aircraft's yaw.
        float initialPitch = float.IsFinite(camera.Pitch) ? System.Math.Clamp(camera.Pitch, -1.2f, maximumPitch) : -0.20f;
        float initialYaw = float.IsFinite(camera.Yaw) ? camera.Yaw : yaw;
        camera.Yaw = initialYaw; camera.Pitch = initialPitch;
        var farthest = default(System.Numerics.Vector3); float farthestDistance = -1f;
        float farthestPitch = initialPitch, farthestYaw = initialYaw;
        // Negative pitch puts the eye above the anchor. Sample 0 is the current angle; 1 and 7
        // look down at least 0.6 (7 from behind, yaw plus pi); 2 to 4 look down at 1.15, with 3
        // and 4 from the sides; 5 and 6 keep the current pitch from the sides.
        for (int sample = 0; sample < 8; sample++)
        {
            float candidatePitch = sample switch { 1 or 7 => MathF.Min(initialPitch, -0.6f), 2 or 3 or 4 => -1.15f, _ => initialPitch };
            float candidateYaw = initialYaw + (sample == 3 || sample == 5 ? MathF.PI * 0.5f :
                sample == 4 || sample == 6 ? -MathF.PI * 0.5f : sample == 7 ? MathF.PI : 0f);
            float horizontal = System.MathF.Cos(candidatePitch);
            var direction = new System.Numerics.Vector3(MathF.Sin(candidateYaw) * horizontal, MathF.Sin(candidatePitch), MathF.Cos(candidateYaw) * horizontal);
            var desired = anchor - direction * distance;
            // The first sample whose resolved eye reaches within 0.03 of the full distance wins at
            // once, with its angles and the unblocked eye.
            var resolved = ResolveAircraftCamera(anchor, desired);
            var reached = System.Numerics.Vector3.Distance(anchor, resolved);
            if (reached >= distance - 0.03f) { camera.Yaw = candidateYaw; camera.Pitch = candidatePitch; eye = desired; return true; }
            // A blocked position only counts as a fallback when it lies outside the aircraft's own box.
            var offset = System.Numerics.Vector3.TransformNormal(resolved - anchor, System.Numerics.Matrix4x4.CreateRotationY(-yaw));
            if ((MathF.Abs(offset.X) > half.X + 0.25f || MathF.Abs(offset.Y) > half.Y + 0.25f || MathF.Abs(offset.Z) > half.Z + 0.25f) &&
                reached > farthestDistance)
            {
                farthest = resolved; farthestDistance = reached;
                farthestPitch = candidatePitch; farthestYaw = candidateYaw;
            }
        }
        // Without a clear sample, the farthest blocked eye outside the box is used. Failing that,
        // the initial angles are restored and false returns so the caller switches to the seat
        // camera.
        if (farthestDistance > 0f)
        {
            camera.Yaw = farthestYaw;
            camera.Pitch = farthestPitch;
            eye = farthest; return true;
        }
        camera.Yaw = initialYaw; camera.Pitch = initialPitch; eye = default; return false;
    }

}
