/*
 * Manages the Parts edition's city vehicles and the LAN state that is shared between host and
 * clients. It picks boat deck sizes, decides which transport vehicles exist for the current
 * edition and layout, and places them when the world starts. The host packs cooperative switch
 * rounds, shared activities, town stories and edition data into a `NetSnapshot`. Clients check
 * each received state against their current round and revision before copying it into local
 * fields, so late or stale packets are dropped. Mini-game ids map to Dutch rules text and result
 * text through fixed priority chains.
 */
namespace ValteTor.Core;

using System.Buffers.Binary;
using System.Numerics;

public sealed partial class Simulation
{
    /// <summary>
    /// In the Parts edition the sizes come from the brick boat profile for the kind. Otherwise they
    /// scale one base hull. At scale 1 this gives half-width 0.61, half-length 1.10 and deck offset
    /// 0.275. At scale 2 it gives 1.22, 2.20 and 0.53, because the extra 0.020 on the deck offset
    /// is not scaled.
    /// </summary>
    public (float halfWidth, float halfLength, float surfaceOffset) BoatDeckProfile(int kind)
    {
        if (Edition == WorldEdition.Parts)
        {
            var profile = BrickBoatProfile.ForKind(kind);
            return (profile.HalfWidth, profile.HalfLength, profile.DeckContact);
        }
        float scale = BoatKindScale(kind);
        return (0.610f * scale, 1.10f * scale, 0.255f * scale + 0.020f);
    }

    /// <summary>
    /// The basic transport (the bus) needs the Parts edition with layout 3 or later, or a custom
    /// landscape. The expanded set below needs layout 4 or later under the same edition rule.
    /// </summary>
    public bool CityTransportEnabled => Edition == WorldEdition.Parts
        && (PartsLayoutVersion >= 3 || World.CustomLandscape);
    /// <summary>
    /// Finds the first entity whose model the catalog treats as a bus. Returns null when transport
    /// is disabled or no such entity exists.
    /// </summary>
    public Entity? CityBus => CityTransportEnabled
        ? Entities.Find(entity => CityTransportCatalog.IsBus(entity.Model))
        : null;
    public bool IsCityBus(int index) => CityTransportEnabled && index == CityTransportCatalog.BusIndex;
    public bool ExpandedCityTransportEnabled => Edition == WorldEdition.Parts
        && (PartsLayoutVersion >= 4 || World.CustomLandscape);
    /// <summary>
    /// The bus index only needs basic transport. Every other transport index also needs the
    /// expanded set. Indexes outside the catalog are always false.
    /// </summary>
    public bool IsCityTransport(int index) => CityTransportCatalog.IsTransportIndex(index)
        && CityTransportEnabled && (index == CityTransportCatalog.BusIndex || ExpandedCityTransportEnabled);
    /// <summary>
    /// Matches by reference to the catalog's model instance, so only entities built with that exact
    /// model object are found.
    /// </summary>
    public Entity? CityTransport(int index) => IsCityTransport(index)
        ? Entities.Find(entity => ReferenceEquals(
            entity.Model, CityTransportCatalog.ModelFor(index)))
        : null;

    /// <summary>
    /// Transport vehicles use their model name and driveable figures use the world figure name
    /// table. Any other index falls back to the generic Dutch label.
    /// </summary>
    public string FigureCarDisplayName(int index) =>
        IsCityTransport(index) ? CityTransportCatalog.ModelFor(index).Name
        : FigureCatalog.IsDriveable(index) ? Models.WorldFigureNames[index]
        : "Voertuig";

    /// <summary>
    /// Adds one slot for the bus and two more when the expanded set is enabled. With both enabled,
    /// the limit is TotalCount + 3.
    /// </summary>
    int DriveableCarLimit => FigureCatalog.TotalCount + (CityTransportEnabled ? 1 : 0) + (ExpandedCityTransportEnabled ? 2 : 0);

    /// <summary>
    /// Ordinary figures put the driver 0.25 above the entity origin. Transport vehicles use a seat
    /// offset in the vehicle's own frame, rotated about Y by its yaw. For example, a bus at yaw 0
    /// seats the driver at its position plus (-0.35, 0.65, 1.75). Transport indexes other than the
    /// bus and fire engine use the default (0, 0.35, 0.35).
    /// </summary>
    Vector3 FigureCarDriverPosition(int index, Entity entity)
    {
        if (!IsCityTransport(index))
            return entity.Pos + Vector3.UnitY * 0.25f;
        Vector3 local = index switch
        {
            CityTransportCatalog.BusIndex => new Vector3(-0.35f, 0.65f, 1.75f),
            CityTransportCatalog.FireEngineIndex => new(0, 0.65f, 1.05f),
            _ => new(0, 0.35f, 0.35f),
        };
        return entity.Pos + Vector3.Transform(local, Matrix4x4.CreateRotationY(entity.Yaw));
    }

    /// <summary>
    /// Does nothing when transport is off or this instance is a LAN client. A custom landscape
    /// hands off to its own rover setup and skips all fixed placements. Layout 8 and later derives
    /// spawn points from attraction sites and the space base; earlier layouts use fixed world
    /// coordinates.
    /// </summary>
    void InitializeCityTransport()
    {
        if (!CityTransportEnabled || LanClientActive) return;
        if (World.CustomLandscape) { EnsureOwnCityRover(); return; }
        var bus = PartsLayoutVersion >= 8 ? SiteFront("bricktrain", 0, 25.5f)
            : new Vector3(8133.5f, 41.1f, 8360.5f);
        // Loads a 10-by-10 block area around the bus point before any placement.
        World.EnsureArea((int)bus.X - 5, (int)bus.Z - 5, (int)bus.X + 5, (int)bus.Z + 5);
        Place(CityTransportCatalog.BusIndex, bus);
        if (ExpandedCityTransportEnabled)
        {
            // Flying vehicles are only placed while their alive flags hold. The balloon's previous
            // position is seeded only when its placement reports success.
            if (RocketAlive) PlaceFlyingVehicleNear(1,
                PartsLayoutVersion >= 8 ? SpaceAt(-17.5f, 1.2f, -8.5f) : new Vector3(8342.5f, 41.2f, 7728.5f), null);
            Place(CityTransportCatalog.FireEngineIndex,
                PartsLayoutVersion >= 8 ? SiteFront("brickfire", -7, 20.5f) : new Vector3(8121.5f, 41.1f, 7765.5f));
            Place(CityTransportCatalog.RoverIndex,
                PartsLayoutVersion >= 8 ? SpaceAt(0.5f, 1.1f, 32.5f) : new Vector3(8360.5f, 41.1f, 7769.5f));
            if (BalloonAlive && PlaceFlyingVehicleNear(2,
                PartsLayoutVersion >= 8 ? SpaceAt(-43.5f, 1.1f, 55.5f) : new Vector3(8316.5f, 41.1f, 7792.5f), null)) _balloonPrevPos = BalloonPos;
        }
        // Does nothing when a vehicle with this index's model already exists, so repeated calls do
        // not duplicate vehicles. The entity seed mixes the world seed with a constant, plus the
        // index for every vehicle except the bus. The vehicle starts at a quarter-turn yaw and is
        // snapped to the surface. It is added only if its ground pose passes the safety check;
        // otherwise it is silently dropped.
        void Place(int index, Vector3 origin)
        {
            if (CityTransport(index) is not null) return;
            World.EnsureArea((int)origin.X - 5, (int)origin.Z - 5, (int)origin.X + 5, (int)origin.Z + 5);
            var vehicle = new Entity(origin, CityTransportCatalog.ModelFor(index),
                World.Seed ^ 0x425553 ^ (index == CityTransportCatalog.BusIndex ? 0 : index), true)
            { Yaw = MathF.PI / 2 };
            vehicle.SnapGroundedEntityToSurface(World);
            if (vehicle.IsGroundPoseSafe(World, vehicle.Pos, vehicle.Yaw, 4)) Entities.Add(vehicle);
        }
        // Uses the first attraction with a matching id. The base point is the block centre plus
        // 1.2 above the site base. The local (x, z) offset is turned by the site's quarter turns.
        // Falls back to SpawnPos when no site matches.
        Vector3 SiteFront(string id, float x, float z)
        {
            foreach (var site in _worldAttractions)
                if (site.Id == id)
                    return new Vector3(site.X + 0.5f, site.BaseY + 1.2f, site.Z + 0.5f)
                        + BrickPartPlacement.Rotate(new Vector3(x, 0, z), site.QuarterTurns);
            return SpawnPos;
        }
        // Converts local coordinates through the first space-base building in the layout plan.
        // Falls back to SpawnPos when the plan has none.
        Vector3 SpaceAt(float x, float y, float z)
        {
            foreach (var building in BrickSpectacleBuildingPlan.ForLayout(PartsLayoutVersion))
                if (building.IsSpaceBase) return building.ToWorld(x, y, z);
            return SpawnPos;
        }
    }

    /// <summary>
    /// Measures the squared distance from a point to a box around the bus, in the bus's own frame:
    /// half-width 1 sideways and half-length 3 along its length. Inside the box the distance is 0.
    /// A height gap over 2 returns infinity. Example: at yaw 0 with offset x=2, z=5 and no height
    /// gap, lateral = 2−1 = 1 and longitudinal = 5−3 = 2, giving 1+4 = 5.
    /// </summary>
    static float CityBusBoardingDistanceSquared(Vector3 from, Entity bus)
    {
        if (MathF.Abs(from.Y - bus.Pos.Y) > 2) return float.PositiveInfinity;
        float x = from.X - bus.Pos.X, z = from.Z - bus.Pos.Z;
        float cos = MathF.Cos(bus.Yaw), sin = MathF.Sin(bus.Yaw);
        float lateral = MathF.Max(0, MathF.Abs(x * cos - z * sin) - 1.0f);
        float longitudinal = MathF.Max(0, MathF.Abs(x * sin + z * cos) - 3.0f);
        return lateral * lateral + longitudinal * longitudinal + (from.Y - bus.Pos.Y) * (from.Y - bus.Pos.Y);
    }

    public GameEditionProfile EditionRules => GameEditionRules.For(Edition);

    /// <summary>
    /// On a client, records a finished or idle round that is not older than the current one.
    /// Setting the result round stops a later apply from storing another result for that round.
    /// Marking a won round as rewarded stops a second star reward.
    /// </summary>
    public bool ObserveInactiveCoopSwitchState(NetCoopSwitchState state)
    {
        if (!LanClientActive || state is null || state.Active || !state.IsValid() || state.RoundId < CoopSwitchRoundId)
            return false;
        CoopSwitchRoundId = state.RoundId;
        _coopSwitchResultRoundId = state.RoundId;
        if (state.Won) _coopSwitchRewardedRoundId = state.RoundId;
        return true;
    }

    /// <summary>
    /// Copies every switch field and the pad list into the snapshot. A null snapshot is ignored.
    /// </summary>
    public void CaptureCoopSwitches(NetSnapshot? snapshot)
    {
        if (snapshot is null) return;
        var state = new NetCoopSwitchState
        {
            RoundId = CoopSwitchRoundId,
            Stage = CoopSwitchStage, Participants = CoopSwitchParticipantCount,
            Active = CoopSwitchActive, Won = CoopSwitchWon,
            Waiting = CoopSwitchWaitingForPartner, OrangeOccupied = CoopSwitchOrangeOccupied,
            BlueOccupied = CoopSwitchBlueOccupied, Hold = CoopSwitchHold,
            FinishHold = CoopSwitchFinishHold, Timer = CoopSwitchTimer, Finish = CoopSwitchFinish,
        };
        state.Pads.AddRange(_coopSwitchPads);
        snapshot.CoopSwitches = state;
    }

    /// <summary>
    /// Accepts only valid states on a client whose round is not older than the current one. Every
    /// pad must lie inside world bounds, with coordinates floored. The finish point is only checked
    /// when the round is active or won.
    /// </summary>
    public bool ApplyNetworkCoopSwitchState(NetCoopSwitchState? state)
    {
        if (!LanClientActive || state is null || !state.IsValid() || state.RoundId < CoopSwitchRoundId)
            return false;
        foreach (var pad in state.Pads)
            if (!World.InBounds((int)MathF.Floor(pad.X), (int)MathF.Floor(pad.Y), (int)MathF.Floor(pad.Z)))
                return false;
        if (state.Active || state.Won)
        {
            var finish = state.Finish;
            if (!World.InBounds((int)MathF.Floor(finish.X), (int)MathF.Floor(finish.Y), (int)MathF.Floor(finish.Z)))
                return false;
        }
        // Within the same round, rejects a packet that would turn a won round active again or move
        // an active round back to an earlier stage. This keeps out-of-order packets from rewinding
        // progress.
        bool roundChanged = state.RoundId != CoopSwitchRoundId;
        if (!roundChanged && ((CoopSwitchWon && state.Active) || (state.Active && state.Stage < CoopSwitchStage)))
            return false;
        // These flags are computed before any field is overwritten, because each compares incoming
        // values with the old local state. remoteCancel also holds when a new round arrives
        // inactive and not won.
        bool starts = state.Active && (!CoopSwitchActive || roundChanged);
        bool stopsVisibleRound = CoopSwitchActive && !roundChanged && !state.Active;
        bool newWin = state.Won && state.RoundId != _coopSwitchRewardedRoundId;
        bool remoteCancel = CoopSwitchActive && !state.Active && !state.Won;
        // Other running mini-games are ended only when a switch round starts, before its state is
        // copied in.
        if (starts) EndActiveMiniGames();
        CoopSwitchRoundId = state.RoundId;
        CoopSwitchStage = state.Stage;
        CoopSwitchParticipantCount = state.Participants;
        CoopSwitchActive = state.Active; CoopSwitchWon = state.Won;
        CoopSwitchWaitingForPartner = state.Waiting;
        CoopSwitchOrangeOccupied = state.OrangeOccupied;
        CoopSwitchBlueOccupied = state.BlueOccupied; CoopSwitchHold = state.Hold;
        CoopSwitchFinishHold = state.FinishHold;
        CoopSwitchTimer = state.Timer; CoopSwitchFinish = state.Finish;
        // The pad list is replaced as a whole, not merged.
        _coopSwitchPads.Clear(); _coopSwitchPads.AddRange(state.Pads);
        if (starts)
        {
            LastCraft = "Samen schakelen gestart! Ieder op een andere kleur. Houd samen 3 seconden vast bij alle drie de poorten.";
            ChooseAdventure(2);
        }
        else if (remoteCancel)
        {
            // Shows the time-out message only when the timer has run out and pads exist. Otherwise
            // it shows the general stop text.
            LastCraft = state.Timer <= 0f && state.Pads.Count > 0
                ? "Tijd om! Overleg samen en probeer Samen schakelen opnieuw."
                : "Samen schakelen is gestopt. Kies samen een nieuw spel.";
            ShowPlayAgainHint();
        }
        // The reward is paid once per round: stars +5, one more completion and a 7-second result
        // timer.
        if (newWin)
        {
            _coopSwitchRewardedRoundId = state.RoundId;
            CoopSwitchResultTimer = 7; CoopSwitchCompletions++; Stars += 5; GameWinBurst(true);
            LastCraft = "Samen gewonnen! Alle drie de poorten geopend en samen gefinisht. +5 sterren voor teamwork!";
        }
        // Stores at most one result per round. If the round was already rewarded earlier, a
        // generic win text is used; otherwise the current LastCraft message is stored.
        if (stopsVisibleRound && _coopSwitchResultRoundId != state.RoundId)
        {
            _coopSwitchResultRoundId = state.RoundId;
            RememberLegacyMiniGameResult("switches",
                state.Won && !newWin ? "Samen gewonnen! De gezamenlijke ronde is afgerond." : LastCraft);
        }
        return true;
    }

    public void CaptureFigureHunt(NetSnapshot? snapshot)
    {
        if (snapshot is not null) snapshot.FigureHuntLayout = CaptureFigureHuntLayout();
    }

    /// <summary>
    /// Runs only on the host. Simon flash fields are sent only for Simon; other kinds send 0, −1
    /// and 0. Eligible peers are sorted so the list order is deterministic.
    /// </summary>
    public void CaptureSharedActivity(NetSnapshot? snapshot)
    {
        if (snapshot is null || LanClientActive) return;
        var state = new NetSharedActivityState
        {
            Kind = SharedActivityKind, RoundId = SharedActivityRoundId,
            Revision = _sharedActivityRevision, Active = SharedActivityActive,
            Won = SharedActivityWon, Waiting = SharedActivityWaitingForPartner,
            Total = SharedActivityTotal, Progress = SharedActivityProgress,
            Timer = SharedActivityTimer, SimonInput = SimonActive && SimonInInput,
            FlashSerial = SharedActivityKind == NetMiniGameKind.Simon ? SharedSimonFlashSerial : 0,
            FlashPad = SharedActivityKind == NetMiniGameKind.Simon ? SharedSimonFlashPad : -1,
            FlashTimer = SharedActivityKind == NetMiniGameKind.Simon ? SharedSimonFlashTimer : 0,
        };
        state.EligiblePeers.AddRange(_sharedActivityPeers.OrderBy(peer => peer));
        // Simon sends its pads, and Treasure sends one target. In both cases velocity is zero and
        // floor and ceiling equal the Y coordinate. Other kinds pair each position with its
        // velocity, or zero when the velocity list is shorter. They also read floors and ceilings
        // by the same index, so those lists must be at least as long as the position list.
        if (SharedActivityActive)
        {
            if (SharedActivityKind == NetMiniGameKind.Simon)
                foreach (var pad in _simonPad)
                    state.Targets.Add(new NetSharedActivityTarget(pad, Vector3.Zero, pad.Y, pad.Y));
            else if (SharedActivityKind == NetMiniGameKind.Treasure)
                state.Targets.Add(new NetSharedActivityTarget(TreasureHuntPos, Vector3.Zero,
                    TreasureHuntPos.Y, TreasureHuntPos.Y));
            else
            {
                var positions = SharedActivityPositions();
                var velocities = SharedActivityVelocities();
                for (int index = 0; index < positions.Count; index++)
                    state.Targets.Add(new NetSharedActivityTarget(positions[index],
                        index < velocities.Count ? velocities[index] : Vector3.Zero,
                        _sharedActivityFloors[index], _sharedActivityCeilings[index]));
            }
        }
        snapshot.SharedActivity = state;
    }

    /// <summary>
    /// States are ordered by round and then by revision within a round. Only inactive states newer
    /// than or equal to the local ones are recorded. A won round is marked as rewarded.
    /// </summary>
    public bool ObserveInactiveSharedActivityState(NetSharedActivityState? state)
    {
        if (!LanClientActive || state is null || state.Active || !state.IsValid()
            || state.RoundId < SharedActivityRoundId
            || (state.RoundId == SharedActivityRoundId && state.Revision < _sharedActivityRevision))
            return false;
        SharedActivityRoundId = state.RoundId;
        _sharedActivityRevision = state.Revision;
        if (state.Won) _sharedActivityRewardedRound = state.RoundId;
        return true;
    }

    /// <summary>
    /// Uses the same round and revision ordering as the observe path. Each target is checked
    /// against world bounds with int-cast coordinates, and its floor and ceiling must be below
    /// World.Height. Any failure rejects the whole state.
    /// </summary>
    public bool ApplyNetworkSharedActivityState(NetSharedActivityState? state)
    {
        if (!LanClientActive || state is null || !state.IsValid()
            || state.RoundId < SharedActivityRoundId
            || (state.RoundId == SharedActivityRoundId && state.Revision < _sharedActivityRevision)) return false;
        foreach (var target in state.Targets)
        {
            if (!World.InBounds((int)target.Position.X, (int)target.Position.Y, (int)target.Position.Z)
                || target.Floor >= World.Height || target.Ceiling >= World.Height) return false;
        }
        // Within the same round, rejects reactivation after a win and any change between two
        // non-None activity kinds.
        bool roundChanged = state.RoundId != SharedActivityRoundId;
        if (!roundChanged && ((SharedActivityWon && state.Active)
            || (state.Kind != NetMiniGameKind.None && SharedActivityKind != NetMiniGameKind.None
                && state.Kind != SharedActivityKind)))
            return false;
        bool starts = state.Active && (roundChanged || !SharedActivityActive);
        bool stopsVisibleRound = SharedActivityActive && !roundChanged && !state.Active
            && state.Kind == SharedActivityKind && state.Kind != NetMiniGameKind.None;
        // A win is rewarded only if this client saw the round while it was active, is among the
        // eligible peers, and has not been rewarded for it yet. A player who joins after the round
        // ends gets no reward.
        bool newWin = state.Won && _sharedActivityObservedRound == state.RoundId
            && state.EligiblePeers.Contains(LanLocalSlot)
            && _sharedActivityRewardedRound != state.RoundId;
        // The serial baseline resets to 0 on a new round, so any positive serial in the new round
        // counts as a new flash.
        int previousFlashSerial = roundChanged ? 0 : SharedSimonFlashSerial;
        bool remoteCancel = SharedActivityActive && !state.Active && !state.Won;
        if (starts) EndActiveMiniGames();
        // Runs before the per-target lists below are filled, because those lists are appended to
        // rather than replaced.
        if (SharedActivityControlled) ClearSharedActivityVisuals();
        SharedActivityKind = state.Kind; SharedActivityRoundId = state.RoundId;
        _sharedActivityRevision = state.Revision;
        SharedActivityActive = state.Active; SharedActivityWon = state.Won;
        SharedActivityWaitingForPartner = state.Waiting; SharedActivityProgress = state.Progress;
        SharedActivityTotal = state.Total; SharedActivityTimer = state.Timer;
        _sharedActivityPeers.Clear(); _sharedActivityPeers.UnionWith(state.EligiblePeers);
        // The observed round is set only from active states. It feeds the newWin check on a later
        // packet.
        if (state.Active) _sharedActivityObservedRound = state.RoundId;
        // A new round resets the result timer and all per-player treasure hint state.
        if (roundChanged)
        {
            SharedActivityResultTimer = 0;
            _sharedTreasureHintClock = 0;
            _sharedTreasurePreviousDistance.Clear();
            _sharedTreasureDirections.Clear();
        }
        if (state.Active)
        {
            if (state.Kind == NetMiniGameKind.Simon)
            {
                // The first three targets are the Simon pads. The sequence is filled with Total
                // entries of −1, so the client knows the length but not the notes.
                for (int index = 0; index < 3; index++) _simonPad[index] = state.Targets[index].Position;
                SimonSeq.Clear();
                for (int index = 0; index < state.Total; index++) SimonSeq.Add(-1);
                SimonActive = true; SimonInInput = state.SimonInput;
            }
            else if (state.Kind == NetMiniGameKind.Treasure)
            {
                TreasureHuntActive = true;
                TreasureHuntPos = state.Targets[0].Position;
            }
            else
            {
                var positions = SharedActivityPositions();
                var velocities = SharedActivityVelocities();
                foreach (var target in state.Targets)
                {
                    positions.Add(target.Position);
                    // Velocities are stored only for the three moving kinds. Floors and ceilings
                    // are stored for every target. Leaf floors and balloon ceilings are also
                    // copied into their own lists.
                    if (state.Kind is NetMiniGameKind.GravityBird or NetMiniGameKind.WindmillFlight
                        or NetMiniGameKind.Firefly) velocities.Add(target.Velocity);
                    _sharedActivityFloors.Add(target.Floor);
                    _sharedActivityCeilings.Add(target.Ceiling);
                    if (state.Kind == NetMiniGameKind.Leaf)
                        _leafFloor.Add(target.Floor);
                    if (state.Kind == NetMiniGameKind.Balloon)
                        _balloonCeilings.Add(target.Ceiling);
                }
            }
        }
        SynchronizeSharedActivityCounters();
        SharedSimonFlashSerial = state.FlashSerial;
        SharedSimonFlashPad = state.FlashPad;
        SharedSimonFlashTimer = state.FlashTimer;
        // The flash is replayed only when its serial rises, so the same flash arriving in repeated
        // snapshots plays once.
        if (state.Active && state.Kind == NetMiniGameKind.Simon
            && state.FlashSerial > previousFlashSerial && state.FlashPad >= 0)
            SimonFlash(state.FlashPad, false);
        if (starts)
        {
            LastCraft = "Samen gestart! " + SharedActivityInstructionForLocal(1);
            // Treasure skips ChooseAdventure. If the waypoint was following the mini-game target,
            // it is cleared instead.
            if (state.Kind != NetMiniGameKind.Treasure) ChooseAdventure(2);
            else if (WaypointFollowMiniGameTarget)
            { Waypoint = null; WaypointFollowMiniGameTarget = false; }
        }
        if (newWin) RewardSharedActivity();
        else if (remoteCancel)
        {
            LastCraft = "De gezamenlijke ronde is gestopt. F1: kies samen opnieuw.";
            ShowPlayAgainHint();
        }
        // A new win stores the current result text, an earlier win stores a generic success line,
        // and a stop without a win stores LastCraft.
        if (stopsVisibleRound)
            RememberLegacyMiniGameResult(SharedActivityGameId(state.Kind),
                state.Won ? (newWin ? SharedActivityResultText : "Samen gehaald! De gezamenlijke ronde is afgerond.")
                : LastCraft);
        return true;
    }

    /// <summary>
    /// Outside the Parts edition, or without town residents, TownStories is set to null explicitly.
    /// Otherwise it collects at most four positions: active local slots 1 to 4 first, then remote
    /// players until the buffer is full. With three local players and two remote ones, only the
    /// first remote player is included.
    /// </summary>
    public void CaptureTownStories(NetSnapshot? snapshot)
    {
        if (snapshot is null) return;
        if (Edition != WorldEdition.Parts || !World.RealTownResidentsInstalled)
        { snapshot.TownStories = null; return; }
        Span<Vector3> residents = stackalloc Vector3[4];
        int count = 0;
        for (int slot = 1; slot <= 4 && count < residents.Length; slot++)
            if (IsLocalPlayerActive(slot))
                residents[count++] = LocalPlayer(slot).Position;
        if (RemotePlayers is not null) foreach (var player in RemotePlayers)
        { if (count == residents.Length) break; residents[count++] = player.Pos; }
        snapshot.TownStories = World.CaptureTownStoryNetworkState(residents[..count]);
    }

    /// <summary>
    /// Applies only on a client, only when stories are present, and only when the snapshot matches
    /// this world. The result is whatever the world apply call returns.
    /// </summary>
    public bool ApplyNetworkTownStories(NetSnapshot? snapshot)
        => LanClientActive && snapshot?.TownStories is not null
            && snapshot.MatchesWorld(World)
            && World.ApplyTownStoryNetworkState(snapshot.TownStories);

    /// <summary>
    /// Stamps the edition and layout version and marks them present. It also adds town stories,
    /// which may set them to null.
    /// </summary>
    public void CaptureWorldEdition(NetSnapshot? snapshot)
    {
        if (snapshot is null) return;
        snapshot.Edition = Edition;
        snapshot.PartsLayoutVersion = PartsLayoutVersion;
        snapshot.HasWorldEdition = true;
        CaptureTownStories(snapshot);
    }

    /// <summary>
    /// The input path carries the edition and layout only, with no town stories.
    /// </summary>
    public void CaptureWorldEditionInput(ref NetInput input)
    {
        input.Edition = Edition;
        input.PartsLayoutVersion = PartsLayoutVersion;
        input.HasWorldEdition = true;
    }

    /// <summary>
    /// Returns the id of the first active game in this fixed order, so if several flags are set the
    /// earlier one wins. Returns an empty string when no game is active. Garden games return their
    /// venue id.
    /// </summary>
    public string ActiveMiniGameId => GardenGameActive ? _garden.Venue.Id
        : BoardGameActive ? BoardGameKind == ValteTor.Core.BoardGameKind.Draughts ? "draughts" : "four-in-row"
        : LifeSizeChessActive ? "chess"
        : ArcadeActive ? Arcade.Kind == ArcadeGameKind.LaneRunner ? "lane-runner" : "kart-time-trial"
        : ParcoursActive ? "parcours"
        : TopRaceActive ? "top"
        : CollectRaceActive ? "collect"
        : KingActive ? "king"
        : SprintActive ? "sprint"
        : LeafActive ? "leaf"
        : BalloonPopActive ? "balloon"
        : HopPathActive ? "hop"
        : FireflyHuntActive ? "firefly"
        : TreasureHuntActive ? "treasure"
        : SimonActive ? "simon"
        : CoopChallengeActive ? "coop"
        : RaceActive ? "race"
        : HideSeekActive ? "hide"
        : BuildContestActive ? "build"
        : TagActive ? "tag"
        : CoopSwitchActive ? "switches" : "";

    /// <summary>
    /// Known ids return fixed Dutch rules. Any other id, including the empty one, is looked up as a
    /// garden venue. If that lookup finds nothing, it returns a prompt to pick a game.
    /// </summary>
    public static string MiniGameRules(string id) => id switch
    {
        "draughts" => "Loop naar de damtafel en druk X. Jij bent wit, de computer zwart. Kies een witte steen en een gemarkeerd eindveld. Slaan en de langste slag zijn verplicht; dammen gaan over diagonalen. "
            + "WASD/pijlen kiest een veld, Spatie bevestigt. X: van tafel. F1/Tab: pauze.",
        "four-in-row" => "Loop naar de Vier-op-een-rijtafel en druk X. Kies met A/D of de kolomknoppen een vrije kolom en laat met Spatie een schijf vallen. Maak als eerste vier op een rij, horizontaal, verticaal of diagonaal. "
            + "Je speelt om de beurt tegen de computer. X: stoppen; F1/Tab: pauze.",
        "chess" => "Loop op het bord in de schaaktuin en druk X. Kijk naar je stuk: X of klik pakt het op; loop naar een gouden veld en zet het neer. Alle regels gelden: schaak, mat, pat, rokade (draag de koning twee velden), en passant, promotie. "
            + "Alleen speel je wit tegen de computer; staat er iemand bij, dan speelt die zwart.",
        "lane-runner" => "Vaste loopbandbaan naast het pretpark: loop naar de sterpoort en druk X. 60 seconden, drie banen en drie harten. A/D of ←/→: één baan per druk. Touch: joystick links/rechts. Gouden ster +10, rode hindernis -1 hart en afremmen. X: uitstappen. F1/Tab: pauze. Eén speler, buiten LAN.",
        "kart-time-trial" => "Vaste kartbaan bij het pretpark: loop naar de startpoort en druk X. Drie ronden door acht poorten op volgorde. W/↑: gas, S/↓: rem en achteruit, A/D of ←/→: sturen; touch: joystick. Vangrails en kisten houden je tegen. Poort +100, ronde +500, snelle finish = bonus. Spatie: laatste poort (-25). X: uitstappen. Solo buiten LAN.",
        "parcours" => "Loop door alle vlaggetjes in volgorde. De pijl wijst naar het volgende checkpoint. "
            + "Gebruik WASD en Spatie om te springen. De snelste eindtijd wint; je kunt ook alleen oefenen.",
        "top" => "Bereik het gouden baken boven je. "
            + "Bouw een trap of vlieg met F. Gebruik WASD om te bewegen en Spatie om omhoog te gaan. "
            + "De pijl wijst naar het baken. Wie er het eerst is, wint. Alleen oefenen kan ook.",
        "collect" => "Loop tegen de edelstenen aan om ze op te pakken. "
            + "De pijl volgt een steen. Pak de meeste voordat de tijd om is. "
            + "Gelijke hoogste scores geven gelijkspel. Alleen probeer je je record te verbeteren.",
        "king" => "Blijf bij het gouden baken. "
            + "Elke seconde binnen de cirkel telt. Wie er het langst staat, wint als de tijd om is. "
            + "Gelijke langste tijden geven gelijkspel. Alleen speel je voor je record.",
        "sprint" => "Verzamel samen alle sterretjes binnen twee minuten. "
            + "Loop ertegenaan; klikken hoeft niet. Iedereen helpt dezelfde teller. "
            + "Je eigen pijl wijst naar een ster in jouw buurt. Samen klaar geeft een bonus.",
        "leaf" => "Vang samen de dwarrelende blaadjes voordat ze landen. "
            + "Loop eronder; je vangt automatisch dichtbij. De persoonlijke pijl helpt zoeken. "
            + "Vang met het team minstens de helft voor de bonus.",
        "balloon" => "Vang samen de opstijgende ballonnen voordat ze wegzweven. "
            + "Loop ertegenaan en spring als ze hoog zitten. Klikken hoeft niet. "
            + "Iedereen helpt dezelfde teller; minstens de helft geeft een teambonus.",
        "hop" => "Stap samen op de gloeiende tegels in de aangegeven volgorde. "
            + "Iedereen mag de volgende stap zetten. De pijl wijst naar de volgende tegel. "
            + "Gebruik je loop- en springtoetsen. Een verkeerde tegel geeft geen punt.",
        "firefly" => "Vang samen alle zwevende lichtjes. "
            + "Je vangt automatisch dichtbij; klikken hoeft niet. Iedereen helpt dezelfde teller, met een eigen pijl naar een lichtje in de buurt. Er is geen tijdslimiet.",
        "treasure" => "Zoek samen de verstopte schat. "
            + "Iedereen krijgt eigen warmer- en kouderhints. Bij heet zoek je de glinstering. "
            + "Loop ernaartoe; een vondst telt voor het hele team. Kaart en pijl verklappen de plek niet.",
        "simon" => "Kijk en luister samen naar de muziekstenen. "
            + "Onthoud de volgorde. Bij 'Nu jullie' stap je die om de beurt na. "
            + "Spreek af wie de volgende noot doet. Stap van een steen af voor je hem opnieuw gebruikt. "
            + "Fout? Luister opnieuw. De pijl verklapt geen noten.",
        "coop" => "Haal samen het aantal edelstenen in de teller voordat de tijd om is. "
            + "Loop tegen een steen aan; iedereen helpt hetzelfde doel. "
            + "Er liggen extra stenen, dus je hoeft niet alles te vinden. Alleen oefenen kan ook.",
        "race" => "Twee of meer spelers rennen na de aftelling naar de finishvlag. "
            + "WASD en Spatie voor speler 1; andere spelers zien hun eigen toetsen in beeld. Wie de vlag het eerst bereikt, wint.",
        "hide" => "De zoeker telt twaalf seconden met een donker scherm; de anderen verstoppen zich. "
            + "Houd daarna iemand drie seconden zichtbaar in beeld om die te vinden. Muren schermen je af. "
            + "Tijdelijke pijlen helpen; blijf binnen de arena.",
        "build" => "Bouw 90 seconden met splitscreen of LAN. "
            + "Plaats losse bouwblokken met je bouwtoets en grondstofkeuze. "
            + "Iedere nieuwe plek telt één keer; kant-en-klare huisjes en machines tellen niet. "
            + "De hoogste score wint. Bij nul punten of gelijkspel is er geen winnaar.",
        "tag" => "De tikker raakt een andere speler aan om de tik door te geven. "
            + "Muren houden een tik tegen. Na een tik heb je even rust voordat je teruggetikt kunt worden. "
            + "Wie het langst vrij blijft, wint. Je eigen rol en vrije tijd staan in beeld.",
        "switches" => "Ga ieder op een andere gekleurde tegel staan. Houd samen drie seconden vast, bij alle drie de poorten. "
            + "Loop daarna samen in de gouden finishcirkel. Alleen lukt het niet. Zonder je maatje wacht het spel.",
        _ => GardenVenuePlan.ForId(id) is { } garden ? GardenTexts.Rules(garden.Kind)
            : "Kies een spel om de uitleg te lezen.",
    };

    public string MiniGameHelpText => MiniGameRules(ActiveMiniGameId);

    /// <summary>
    /// True when a garden game is finished, a board game has a winner, an arcade round is finished,
    /// or any legacy, switch or shared result is showing.
    /// </summary>
    public bool MiniGameResultVisible => (GardenGameActive && _garden.Finished)
        || (BoardGameActive && BoardGameWinner != 0)
        || (ArcadeActive && Arcade.Phase == ArcadeRoundPhase.Finished)
        || LegacyMiniGameResultVisible || CoopSwitchResultVisible || SharedActivityResultVisible;
    /// <summary>
    /// Follows the same priority as the visibility check. Switch text is the final fallback even
    /// when no switch result is visible.
    /// </summary>
    public string MiniGameResultText => GardenGameActive ? _garden.ResultText
        : BoardGameActive ? BoardGameProgress : ArcadeActive ? ArcadeResult
        : LegacyMiniGameResultVisible ? LegacyMiniGameResultText
        : SharedActivityResultVisible ? SharedActivityResultText
        : CoopSwitchResultText;
    /// <summary>
    /// The fixed switch instruction is the final fallback, matching the text chain above.
    /// </summary>
    public string MiniGameResultInstruction => GardenGameActive ? MiniGameResultGardenInstruction
        : BoardGameActive ? BoardGameInstruction : ArcadeActive ? ArcadeInstruction
        : LegacyMiniGameResultVisible ? LegacyMiniGameResultInstruction
        : SharedActivityResultVisible ? SharedActivityResultInstruction
        : "Drie poorten geopend en samen gefinisht · F1: nog een keer spelen";
}
