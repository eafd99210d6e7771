/*
 * Defines network snapshot payloads: structs for animal build requests and their results, and a
 * mutable NetSnapshot carrying replicated state for many subsystems. Optional blocks are marked by
 * Has flags or by a null reference. The snapshot's Apply methods push those blocks into a
 * Simulation or World, mostly by delegating to ApplyNetwork handlers and returning whether the
 * data was accepted. Several of them first call MatchesWorld so state from a differently generated
 * world is refused. ApplySharedMiniGames lets only the active mini-game block be applied fully,
 * and ApplyFigures runs its validation probes before any figure state is changed.
 */
using System.Numerics;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValteTor.Core;

/// <summary>
/// Carries a Sequence and a SpeciesIndex plus the desired position, the actor position and the
/// facing; NetAnimalBuildResult also carries a Sequence and a PeerSlot, which lets a reply be
/// paired with its request and requester.
/// </summary>
public readonly struct NetAnimalBuildRequest
{
    public readonly int Sequence;
    public readonly byte SpeciesIndex;
    public readonly Vector3 Desired;
    public readonly Vector3 ActorPosition;
    public readonly Vector3 Facing;

    public NetAnimalBuildRequest(int sequence, byte speciesIndex, Vector3 desired, Vector3 actorPosition, Vector3 facing)
    {
        Sequence = sequence;
        SpeciesIndex = speciesIndex;
        Desired = desired;
        ActorPosition = actorPosition;
        Facing = facing;
    }
}

public readonly struct NetAnimalBuildResult
{
    public readonly int PeerSlot;
    public readonly int Sequence;
    public readonly int EntityId;
    public readonly bool Accepted;
    public readonly string Message;

    /// <summary>
    /// The parameter order puts accepted before entityId, unlike the field order. A null message is
    /// stored as an empty string.
    /// </summary>
    public NetAnimalBuildResult(int peerSlot, int sequence, bool accepted, int entityId, string message)
    {
        PeerSlot = peerSlot;
        Sequence = sequence;
        Accepted = accepted;
        EntityId = entityId;
        Message = message ?? "";
    }
}

public sealed class NetSnapshot
{
    /// <summary>
    /// Has flags tell which optional blocks this snapshot carries; the appliers test them before
    /// reading the matching fields, because unset fields only hold their defaults.
    /// </summary>
    public bool HasAnimalBuildResults;
    public readonly List<NetAnimalBuildResult> AnimalBuildResults = new();
    public bool HasBrickActivities;
    public long BrickActivityRevision;
    public float BrickDiscoRemaining;
    public int BrickBumperHits;
    public int BrickRaceLaps;
    public int BrickSkiersActive;
    public readonly List<BrickActivityProjectile> BrickActivityProjectiles = new();
    public readonly List<BrickActivityResult> BrickActivityResults = new();
    public readonly List<NetBrickActivityReply> BrickActivityReplies = new();
    public bool HasPartWorld;
    public long PartWorldRevision;
    public BrickPartWorldSave PartWorldState;
    public readonly List<NetPartEditorReply> PartEditorReplies = new();
    public bool HasCakeCarryState;
    public long CakeCarryRevision;
    public readonly List<NetCakeCarryState> CakeCarryStates = new();
    public const int MaxCircuitSettings = 32_768;
    public bool HasCircuitSettings;
    public readonly List<NetCircuitSetting> CircuitSettings = new();
    public readonly List<NetCircuitConveyor> CircuitConveyors = new();
    public readonly List<CircuitDeviceView> CircuitDevices = new();
    public NetCoopSwitchState CoopSwitches;
    public float TimeDay;
    public int DayNumber;
    public byte WeatherState;
    public float WeatherStrength;
    public float SeasonClock;
    public float WeatherRainbowFade;
    public bool HasEnvironmentState;
    public int ProtocolVersion;
    public int WorldSeed;
    public int WorldHeight;
    public ulong WorldBaselineFingerprint;
    public int PartsLayoutVersion;
    public int WorldEditSyncTotal;
    public int WorldEditSyncRemaining;
    public bool HasWorldIdentity;
    public bool HasCompetitionState;
    public int RaceRoundId;
    public bool RaceActive;
    public Vector3 RaceStart;
    public Vector3 RaceFinish;
    public float RaceCountdown;
    public float RaceElapsed;
    public int RaceWinner;
    public bool HasWorldEffectsState;
    public bool HasRainbowAnchor;
    public Vector3 RainbowAnchor;
    public bool HasPortalPair;
    public Vector3 PortalA;
    public Vector3 PortalB;
    public bool HasEntityState;
    public List<NetEntityState> EntityStates = new();
    public List<NetBlockDelta> BlockDeltas = new();
    public List<NetRemotePlayer> Players = new();
    public bool HasCoopState;
    public bool CoopActive;
    public int CoopGoal;
    public int CoopCollected;
    public float CoopTimer;
    public bool CoopWon;
    public List<Vector3> CoopGems = new();
    public bool HasFigureActionState;
    public int FigureActionSequence;
    public readonly List<FigureActionState> FigureActions = new();
    public readonly List<NetFigureActionResult> FigureActionResults = new();
    public bool HasFigureCars;
    public readonly List<NetFigureCarState> FigureCars = new();
    public readonly List<NetFigureCarReply> FigureCarReplies = new();
    /// <summary>
    /// Starts at -1, below any list index, as the value before anything is recorded.
    /// </summary>
    public int FigureEncounterLastIndex = -1;
    public readonly List<NetFigureVisitorEncounterState> FigureVisitorEncounters = new();
    public bool HasFigureEncounterState;
    public int[] FigureEncounterCounts;
    public int FigureEncounterEventSequence;
    public int FigureEncounterLastFinderSlot;
    public FigureHuntLayoutState FigureHuntLayout;
    public bool HasFruitState;
    public readonly List<KeyValuePair<string, string>> FruitState = new();
    public readonly List<NetFruitBag> FruitBags = new();
    public NetChessState Chess;
    public NetMiniGameState MultiplayerMiniGame;
    public List<NetMiniGameRequestResult> MiniGameRequestResults = new();
    public bool ApplyBrickActivities(Simulation simulation)
    {
        // The null-conditional call gives null for a null simulation, and the comparison with true
        // turns that, or a false result, into false.
        return simulation?.ApplyNetworkBrickActivities(this) == true;
    }

    public bool ApplyPartWorld(Simulation simulation)
    {
        return simulation?.ApplyNetworkPartWorld(this) == true;
    }

    public bool ApplyCoopSwitches(Simulation simulation)
    {
        // Without a CoopSwitches block nothing is applied and the method returns false.
        return simulation != null && CoopSwitches != null
            && simulation.ApplyNetworkCoopSwitchState(CoopSwitches);
    }
    public bool HasSeating;
    public int SeatingSequence;
    public readonly List<NetSeatState> Seats = new();
    public readonly List<NetSeatReply> SeatReplies = new();
    public NetSharedActivityState SharedActivity;
    public bool HasThemeParkRideState;
    public bool ThemeParkRideAvailable;
    public long ThemeParkRideSequence;
    public Vector3 ThemeParkRidePosition;
    public float ThemeParkRideYaw;
    public float ThemeParkRidePitch;
    public ThemeParkRideState ThemeParkRide;
    public readonly List<NetThemeParkRideReply> ThemeParkRideReplies = new();
    public TownStoryNetworkState TownStories;
    public bool HasVehicleState;
    public List<NetVehicleState> Vehicles = new();
    public List<Simulation.DockedBoat> DockedVehicles = new();
    public List<long> ClaimedBoatKeys = new();
    public bool VehicleHasBuildableTrain;
    public List<Vector3> VehicleTrainTrack = new();
    public bool VehicleTrainTrackClosed = true;
    public bool VehiclePlane2Alive;
    public bool VehiclePlane2Found;
    public Vector3 VehiclePlane2Pos;
    public float VehiclePlane2Yaw;
    public List<NetVehicleReply> VehicleReplies = new();
    public string SpaceRegions;
    public string RocketSpaceFlight;
    public bool HasWorldAttractionState;
    public WorldEdition Edition;
    public bool HasWorldEdition;
    public readonly List<NetWorldAttractionSite> WorldAttractionSites = new();
    public bool HasFigureCollectionState;
    public ulong FigureFoundMask;
    public int FigureFoundEventSequence;
    public int FigureLastFoundIndex = -1;
    public int FigureLastFinderSlot;

    /// <summary>
    /// True once the world identity is known and no world edits are left to sync, e.g. a total of
    /// 500 with 0 remaining.
    /// </summary>
    public bool WorldSyncComplete => HasWorldIdentity && WorldEditSyncRemaining == 0;

    /// <summary>
    /// Accepts only a generated world, with its baseline sealed, that is not a custom landscape and
    /// that agrees on protocol version, seed, height, baseline fingerprint and edition. The parts
    /// layout version is compared only for the Parts edition.
    /// </summary>
    public bool MatchesWorld(World world)
    {
        return HasWorldIdentity && world != null && world.GeneratedBaselineSealed &&
            ProtocolVersion == NetProtocol.CurrentVersion && WorldSeed == world.Seed && WorldHeight == world.Height &&
            WorldBaselineFingerprint == world.GeneratedBaselineFingerprint && Edition == world.Edition &&
            !world.CustomLandscape &&
            (Edition != WorldEdition.Parts || PartsLayoutVersion == world.PartsLayoutVersion);
    }

    public bool ApplyEnvironment(Simulation simulation)
    {
        if (simulation == null) return false;
        // Non-finite time or weather values, a day number of zero or less, and a weather state
        // above 3 are all rejected before anything is written, so such a snapshot changes nothing.
        if (!float.IsFinite(TimeDay) || DayNumber <= 0 || WeatherState > 3 ||
            !float.IsFinite(WeatherStrength) ||
            (HasEnvironmentState && (!float.IsFinite(SeasonClock) || !float.IsFinite(WeatherRainbowFade)))) return false;
        // Without the extended environment block the rainbow fade is inferred: weather state 3
        // gives 1, and any other state gives 0.
        float rainbowFade = HasEnvironmentState ? WeatherRainbowFade : (WeatherState == 3 ? 1f : 0f);
        // Only the fractional part of TimeDay is kept: 2.75 gives 0.75, and -0.25 also gives 0.75
        // because Floor rounds down; whole days travel in DayNumber.
        simulation.Time.Day = TimeDay - MathF.Floor(TimeDay);
        simulation.DayNumber = DayNumber;
        if (HasEnvironmentState) simulation.Time.SeasonClock = SeasonClock;
        // Time and day are already written at this point, even if the weather state is rejected
        // here.
        bool applied = simulation.Weather.ApplyNetworkState(
            WeatherState, WeatherStrength, rainbowFade);
        // Town stories are applied only while running as a LAN client. Their result is ANDed with
        // the weather result, so a failure in either makes the method return false.
        if (TownStories != null && simulation.LanClientActive)
            applied &= simulation.ApplyNetworkTownStories(this);
        return applied;
    }

    public bool ApplyCompetition(Simulation simulation, int localSlot)
    {
        if (!HasCompetitionState || simulation == null) return false;

        // Winner values above 3000 pack a peer slot and a local slot as 3000 + peer*4 + (local-1);
        // e.g. 3010 decodes to peer 2, local 3. Smaller values are a plain peer slot with local
        // slot 1.
        static int Peer(int encoded) => encoded > 3000 ? (encoded - 3000) / 4 : encoded;
        static int Local(int encoded) => encoded > 3000 ? (encoded - 3000) % 4 + 1 : 1;

        string name = "";
        if (RaceWinner > 0)
        {
            // A player matches when its PeerSlot (or its Slot, if PeerSlot is 0 or less) and its
            // LocalSlot (taken as 1 if 0 or less) equal the decoded winner.
            NetRemotePlayer? cached = Players.Find(player =>
                (player.PeerSlot > 0 ? player.PeerSlot : player.Slot) == Peer(RaceWinner) &&
                (player.LocalSlot > 0 ? player.LocalSlot : 1) == Local(RaceWinner));
            if (cached.HasValue)
                name = cached.Value.Name;
        }

        return simulation.ApplyNetworkRaceState(RaceRoundId, RaceActive, RaceStart,
            RaceFinish, RaceCountdown, RaceElapsed, RaceWinner, name, localSlot);
    }

    public bool ApplyCoop(Simulation simulation)
    {
        if (simulation == null || !HasCoopState) return false;
        // The method reports true whenever the block is present and the simulation exists; it does
        // not look at how the simulation handles the values.
        simulation.ApplyNetworkCoopState(CoopActive, CoopGoal,
            CoopCollected, CoopTimer, CoopWon, CoopGems);
        return true;
    }

    public bool ApplyWorldEffects(Simulation simulation)
    {
        if (!HasWorldEffectsState || simulation == null) return false;
        // A portal end must be finite and must floor to a cell inside the world, e.g. (10.7, -0.2,
        // 5) checks cell (10, -1, 5).
        bool ValidPortal(Vector3 value) =>
            float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z) &&
            simulation.World.InBounds((int)MathF.Floor(value.X), (int)MathF.Floor(value.Y),
                (int)MathF.Floor(value.Z));
        if (HasPortalPair &&
            (!ValidPortal(PortalA) || !ValidPortal(PortalB))) return false;
        if (!simulation.ApplyNetworkWorldEffects(HasRainbowAnchor, RainbowAnchor))
            return false;
        // Portals are restored only after the world effects were accepted. Without a pair, null
        // ends are passed.
        simulation.RestoreMagicPortalPair(HasPortalPair ? PortalA : default(Vector3?),
            HasPortalPair ? PortalB : default(Vector3?));
        return true;
    }

    public bool ApplyEntities(Simulation simulation)
    {
        if (!HasEntityState || simulation == null) return false;
        return simulation.ApplyNetworkEntityStates(EntityStates);
    }

    public void ApplyBlockDeltas(World world)
    {
        if (world == null) return;
        // Each delta is written straight into the world through LoadEdit, in list order.
        foreach (NetBlockDelta delta in BlockDeltas)
            world.LoadEdit(delta.X, delta.Y, delta.Z, delta.Block, false);
    }

    public void ApplyBlockDeltas(Simulation simulation)
    {
        if (simulation == null) return;
        // Unlike the World overload, each delta goes through the simulation's own handler.
        foreach (NetBlockDelta delta in BlockDeltas)
            simulation.ApplyNetworkBlockDelta(delta);
    }

    /// <summary>
    /// Appends to BlockDeltas rather than replacing them. The returned count covers only the edits
    /// added by this call.
    /// </summary>
    public int AddWorldEdits(World world)
    {
        if (world == null) return 0;
        var edits = new List<(int X, int Y, int Z, byte Block)>();
        world.CollectEdits(edits);
        foreach (var edit in edits)
            BlockDeltas.Add(new NetBlockDelta(edit.X, edit.Y, edit.Z, (BlockType)edit.Block));
        return edits.Count;
    }

    public List<NetRemotePlayer> PlayersExceptSlot(int localSlot)
    {
        // A slot of 0 or less copies all players. Otherwise a player is dropped when its Slot or
        // its PeerSlot equals the local slot. A new list is returned either way, so the caller may
        // change it.
        if (localSlot <= 0) return new List<NetRemotePlayer>(Players);
        var filtered = new List<NetRemotePlayer>(Players.Count);
        foreach (NetRemotePlayer player in Players)
        {
            if (player.Slot != localSlot && player.PeerSlot != localSlot)
                filtered.Add(player);
        }
        return filtered;
    }

    public bool ApplyFigureActions(Simulation simulation)
    {
        // Only a LAN client applies figure actions, and the world check is skipped when the
        // snapshot has no identity. The per-request results are handled only after the action list
        // itself is accepted.
        if (!HasFigureActionState || simulation == null || !simulation.LanClientActive ||
            (HasWorldIdentity && !MatchesWorld(simulation.World)) ||
            !simulation.ApplyNetworkFigureActions(FigureActionSequence, FigureActions)) return false;
        foreach (NetFigureActionResult result in FigureActionResults)
        {
            // Only results addressed to this client's slot are delivered.
            if (result.PeerSlot != simulation.LanLocalSlot) continue;
            simulation.ApplyNetworkFigureActionResult(
                result.Sequence, result.Accepted, result.Message);
        }
        return true;
    }

    public bool ApplyFigureCars(Simulation simulation)
    {
        return HasFigureCars && simulation != null && simulation.ApplyNetworkFigureCars(this);
    }

    public bool ApplyFigureEncounters(Simulation simulation)
    {
        return simulation != null && HasFigureEncounterState &&
            simulation.ApplyNetworkFigureEncounters(this);
    }

    public bool HasFigureHuntLayout => FigureHuntLayout != null;
    public bool ApplyFigureHunt(Simulation simulation)
    {
        return FigureHuntLayout != null && simulation != null &&
            simulation.LanClientActive &&
            (!HasWorldIdentity || MatchesWorld(simulation.World)) &&
            simulation.ApplyNetworkFigureHuntLayout(FigureHuntLayout);
    }

    public bool ApplyChess(Simulation simulation)
    {
        return simulation != null && Chess != null && simulation.ApplyNetworkChessState(Chess);
    }

    public bool ApplyMultiplayerMiniGame(Simulation simulation)
    {
        return simulation != null && simulation.ApplyNetworkMiniGame(this);
    }

    public void ApplySharedMiniGames(Simulation simulation, int localSlot)
    {
        // The && binds tighter than ||, so mismatch only blocks when identity is present; a
        // snapshot without identity is applied.
        if (simulation == null || HasWorldIdentity && !MatchesWorld(simulation.World))
            return;
        bool sharedActive = MultiplayerMiniGame?.Active == true;
        bool switchActive = CoopSwitches?.Active == true;
        bool brickActive = SharedActivity?.Active == true;
        // Mini-game blocks compete: each is applied fully when its own activity is active, or when
        // no other one is; otherwise the simulation only observes it. E.g. with only RaceActive
        // set, the competition block is applied, coop keeps just its won flag, and the
        // multiplayer, switch and shared activity blocks are observed. The RaceActive and
        // CoopActive fields are read even when their Has flags are unset.
        if (!sharedActive && (switchActive || brickActive || RaceActive || CoopActive))
            simulation.ObserveInactiveMultiplayerMiniGame(this);
        else
            ApplyMultiplayerMiniGame(simulation);

        if (HasCompetitionState)
        {
            if (RaceActive || (!sharedActive && !switchActive && !brickActive && !CoopActive))
                ApplyCompetition(simulation, localSlot);
            else
                simulation.ObserveInactiveRaceState(this);
        }
        if (HasCoopState)
        {
            if (CoopActive || (!sharedActive && !switchActive && !brickActive && !RaceActive))
                ApplyCoop(simulation);
            else
                simulation.CoopWon = CoopWon;
        }
        if (CoopSwitches != null)
        {
            if (switchActive || (!sharedActive && !brickActive && !RaceActive && !CoopActive))
                ApplyCoopSwitches(simulation);
            else
                simulation.ObserveInactiveCoopSwitchState(CoopSwitches);
        }
        if (SharedActivity != null)
        {
            if (brickActive || (!sharedActive && !switchActive && !RaceActive && !CoopActive))
                ApplySharedActivity(simulation);
            else
                simulation.ObserveInactiveSharedActivityState(SharedActivity);
        }
        // Chess is applied whatever mini-game is active.
        ApplyChess(simulation);
    }

    public bool ApplySeating(Simulation simulation)
    {
        return simulation != null && simulation.ApplyNetworkSeating(this);
    }

    public bool ApplySharedActivity(Simulation simulation)
    {
        return simulation != null && SharedActivity != null &&
            simulation.ApplyNetworkSharedActivityState(SharedActivity);
    }

    public bool ApplyThemeParkRide(Simulation simulation)
    {
        return simulation != null && simulation.ApplyNetworkThemeParkRide(this);
    }

    public bool ApplyVehicles(Simulation simulation)
    {
        return HasVehicleState && simulation != null && simulation.ApplyNetworkVehicles(this);
    }

    public bool ApplyWorldAttractions(Simulation simulation)
    {
        return simulation != null && simulation.ApplyNetworkWorldAttractions(this);
    }

    /// <summary>
    /// The hunt layout and the encounters are first checked with the Can probes, before anything
    /// changes. Then the collection, the encounters and the hunt are applied in that order, so a
    /// failure in a later step returns false after the earlier steps have already taken effect.
    /// </summary>
    public bool ApplyFigures(Simulation simulation)
    {
        if (!HasFigureCollectionState || simulation == null ||
            (HasWorldIdentity && !MatchesWorld(simulation.World))) return false;
        if (HasFigureHuntLayout && !simulation.CanApplyNetworkFigureHuntLayout(FigureHuntLayout))
            return false;
        if (HasFigureEncounterState && !simulation.CanApplyNetworkFigureEncounters(this))
            return false;
        // HasFigureEncounterState is passed on so the collection handler knows encounter data
        // follows in the same snapshot.
        if (!simulation.ApplyNetworkFigureCollection(
            FigureFoundMask, FigureFoundEventSequence, FigureLastFoundIndex,
            FigureLastFinderSlot, HasFigureEncounterState)) return false;
        if (HasFigureEncounterState && !ApplyFigureEncounters(simulation)) return false;
        // The hunt layout is optional: without one the result is true once the earlier steps
        // succeed.
        return !HasFigureHuntLayout || ApplyFigureHunt(simulation);
    }
}
