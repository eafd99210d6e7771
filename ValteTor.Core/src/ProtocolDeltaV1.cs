/*
 * Network payload types for a planetary session: an input carrying actors and block edits, a
 * snapshot carrying actors, occupants, seats, edits and flight state, seat updates and replies,
 * and the state of one shared minigame. The input and the snapshot each hold the same world
 * identity fields, and MatchesWorld checks those fields against a World. The minigame state
 * exposes IsValid, which bounds every field and checks each one against the game kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// One block change in a cell, keeping the block type both before and after it.
/// </summary>
public readonly record struct NetPlanetaryEdit(int Sequence, byte Local, PlanetCell Cell, BlockType Before, BlockType After);

/// <summary>
/// Seed, Baseline, Edition and PartsLayoutVersion identify the world this input was built for, and
/// MatchesWorld compares them with a live World.
/// </summary>
public sealed class NetPlanetaryInput {
    public int Seed;
    /// <summary>
    /// Compared with the world's generated-baseline fingerprint, separately from the seed.
    /// </summary>
    public ulong Baseline;
    public WorldEdition Edition;
    /// <summary>
    /// Compared only when Edition is Parts, so for any other edition its value never affects
    /// matching.
    /// </summary>
    public int PartsLayoutVersion;
    public byte JoinMask;
    public readonly List<NetPlanetaryActor> Actors = new();
    public readonly List<NetPlanetaryEdit> Edits = new();
    /// <summary>True when this input describes exactly the sealed generated world the host has prepared.</summary>
    public bool MatchesWorld(World? world) =>
        world?.GeneratedBaselineSealed == true && WorldEditions.IsValid(Edition) && Seed == world.Seed &&
        Baseline == world.GeneratedBaselineFingerprint && Edition == world.Edition && !world.CustomLandscape &&
        (Edition != WorldEdition.Parts || PartsLayoutVersion == world.PartsLayoutVersion);
}

public sealed class NetPlanetarySnapshot {
    public readonly List<NetPlanetaryActor> Actors = new();
    public readonly List<PlanetaryPeerActor> Occupants = new();
    public readonly List<NetPlanetarySeat> Seats = new();
    public readonly List<PlanetEdit> Edits = new();
    public TownStoryNetworkState TownStories;
    public string SpaceRegions;
    public int Seed;
    public ulong Baseline;
    public WorldEdition Edition;
    public int PartsLayoutVersion;
    public PlanetFlightSnapshot Rocket;
    public PlanetaryPeerActor Pilot;
    public PlanetFlightSnapshot[] Fleet;
    public PlanetaryPeerActor[] Pilots;
    public bool ResetEdits;
    public int EditAck;
    public int EditRemaining;
    /// <summary>
    /// A null world yields false because the null-conditional gives null, and null never equals
    /// true. Otherwise the baseline must be sealed, the edition valid, and seed, fingerprint and
    /// edition equal to the world's. The world must also have no custom landscape, and the layout
    /// versions must agree for the Parts edition.
    /// </summary>
    public bool MatchesWorld(World? world) =>
        world?.GeneratedBaselineSealed == true && WorldEditions.IsValid(Edition) && Seed == world.Seed &&
        Baseline == world.GeneratedBaselineFingerprint && Edition == world.Edition && !world.CustomLandscape &&
        (Edition != WorldEdition.Parts || PartsLayoutVersion == world.PartsLayoutVersion);
}

public readonly record struct NetSeatState(int Peer, int Local, int X, int Y, int Z, BlockType Type, int Place, Vector3 Pos, float Yaw);
public readonly record struct NetSeatReply(int Peer, int Local, int Sequence, Vector3 Pos, bool Accepted);
/// <summary>Finite shared-minigame target.</summary>
public readonly record struct NetSharedActivityTarget(Vector3 Position, Vector3 Velocity, float Floor, float Ceiling);
/// <summary>State of one shared minigame. Type, target and peer counts are capped.</summary>
public sealed class NetSharedActivityState {
    public NetMiniGameKind Kind;
    public int RoundId, Revision;
    /// <summary>
    /// FlashPad of -1 means no pad is lit, so FlashTimer must then be 0. Unless Kind is Simon, all
    /// four flash and input fields must stay at their defaults.
    /// </summary>
    public int FlashPad = -1, Total, Progress, FlashSerial;
    public bool Active, Won, Waiting, SimonInput;
    public float Timer, FlashTimer;
    public readonly List<NetSharedActivityTarget> Targets = new();
    /// <summary>
    /// Peer ids run from 1 to 256 with no duplicates, and peer 1 must be listed whenever a round is
    /// active or won.
    /// </summary>
    public readonly List<int> EligiblePeers = new();

    /// <summary>
    /// An active Simon round needs Total from 2 to 16 and exactly three targets. For an active
    /// Sprint round with Total 4 and Progress 1, from one to three targets are allowed. A won Leaf
    /// round with Total 5 needs Progress of at least (5+1)/2 = 3, while a won Hop round needs
    /// Progress 5.
    /// </summary>
    public bool IsValid() => !(
        (Kind != NetMiniGameKind.None && !Simulation.IsSharedActivityKind(Kind)) || RoundId < 0 || Revision < 0 ||
        Total is < 0 or > 32 ||
        Progress < 0 || Progress > Total || Kind == NetMiniGameKind.None &&
            (Active || Won || Total != 0 || Progress != 0 || Targets.Count != 0) || (Active || Won) &&
            (RoundId == 0 || Total == 0 || Kind == NetMiniGameKind.None) ||
        Active && Won || Waiting && !Active || !float.IsFinite(Timer) || Timer is < 0 or > 240 ||
        FlashSerial < 0 || FlashPad is < -1 or > 2 || !float.IsFinite(FlashTimer) || FlashTimer is < 0 or > .5f ||
        (FlashPad < 0 && FlashTimer > 0) || Kind != NetMiniGameKind.Simon &&
            (SimonInput || FlashPad != -1 || FlashTimer != 0 || FlashSerial != 0) ||
        Targets.Count > 32 || EligiblePeers.Count > 256 ||
        EligiblePeers.Any(peer => peer is < 1 or > 256) || EligiblePeers.Distinct().Count() != EligiblePeers.Count ||
        (Active || Won) && !EligiblePeers.Contains(1) ||
        Active && ((Kind == NetMiniGameKind.Simon && (Total is < 2 or > 16 || Targets.Count != 3)) ||
            (Kind == NetMiniGameKind.Treasure && (Total != 1 || Targets.Count != 1)) ||
            (Kind == NetMiniGameKind.Hop && Targets.Count != Total) ||
            (Kind is NetMiniGameKind.Sprint or NetMiniGameKind.Leaf or NetMiniGameKind.Balloon ||
                Kind == NetMiniGameKind.Firefly) &&
                (Targets.Count == 0 || Targets.Count > Total - Progress)) ||
        Won && Progress < (Kind is NetMiniGameKind.Leaf or NetMiniGameKind.Balloon ? (Total + 1) / 2 : Total) ||
        Targets.Any(target => !ValidPosition(target.Position) ||
            !float.IsFinite(target.Velocity.X) || !float.IsFinite(target.Velocity.Y) ||
            !float.IsFinite(target.Velocity.Z) || target.Velocity.LengthSquared() > 100 ||
            !float.IsFinite(target.Floor) || !float.IsFinite(target.Ceiling) ||
            target.Floor < 0 || target.Ceiling < target.Floor || target.Ceiling >= 600));
    /// <summary>
    /// X and Z must lie in [0, 16384) and Y in [0, 600), all finite. IsValid also requires each
    /// target's speed to be at most 10 (squared length up to 100) and 0 ≤ Floor ≤ Ceiling &lt; 600.
    /// </summary>
    internal static bool ValidPosition(Vector3 position) =>
        float.IsFinite(position.X) && float.IsFinite(position.Y) && float.IsFinite(position.Z) &&
        position.X is >= 0 and < 16384 && position.Z is >= 0 and < 16384 && position.Y is >= 0 and < 600;
}
