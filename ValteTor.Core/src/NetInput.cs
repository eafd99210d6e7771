using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

/// <summary>One block change, shared between a player's input (their edits) and the host's snapshot (everyone's edits).</summary>
public struct NetBlockDelta
{
    public int X, Y, Z;
    public BlockType Block;
    public bool IsConditional;
    public BlockType ExpectedBlock;
    // Null means no circuit-setting expectation or restore.
    public int? ExpectedCircuitSetting;
    public int? RestoreCircuitSetting;
    // One-based sender-local cake identity; zero is unassigned.
    public byte CakeLocalSlot;
    // One-based sender-local build identity; zero is unassigned.
    public byte BuildLocalSlot;
    // Zero is an ordinary edit outside a build round.
    public int BuildRoundId;
    /// <summary>
    /// Produces an unconditional edit with no expectations and no cake, build or round identity, so
    /// every optional field starts at its "unset" value.
    /// </summary>
    public NetBlockDelta(int x, int y, int z, BlockType b)
    { X = x; Y = y; Z = z; Block = b; IsConditional = false; ExpectedBlock = BlockType.Air; ExpectedCircuitSetting = RestoreCircuitSetting = null; CakeLocalSlot = BuildLocalSlot = 0; BuildRoundId = 0; }
    /// <summary>
    /// A conditional edit applies only while the block at the position is still the expected one;
    /// Air is the default expectation for unconditional edits.
    /// </summary>
    public NetBlockDelta(int x, int y, int z, BlockType b, BlockType expectedBlock)
        : this(x, y, z, b)
    {
        IsConditional = true;
        ExpectedBlock = expectedBlock;
    }
}

/// <summary>
/// One player → host packet: axis inputs rather than discrete buttons, plus the
/// sender's edits and activity inputs. <see cref="ProtocolVersion"/> must equal
/// <see cref="NetProtocol.CurrentVersion"/> for the packet to match a world.
/// </summary>
public struct NetInput
{
    /// <summary>
    /// Upper bound on block edits one input message may carry.
    /// </summary>
    public const int MaxBlockDeltasPerMessage = 8192;
    public WorldEdition Edition;
    public bool HasWorldEdition;
    public float MoveF, MoveS;
    public float LookYaw, LookPitch;
    public bool Jump, Sprint, Crouch, ToggleFly;
    public bool Break, Place, Pick;
    public int HotbarSet;
    public Vector3 Pos;
    public float CamYaw, CamPitch;
    public byte ColorTile, HatTile, SkinTile, HairTile, EyeTile, AccessoryTile, CapeTile;
    public byte EmoteId;
    public byte ExtraKind, ExtraTile;
    /// <summary>Block edits made by the sender.</summary>
    public List<NetBlockDelta> BlockDeltas;
    /// <summary>World seed the sender generated its landscape from.</summary>
    public int WorldSeed;
    /// <summary>
    /// A mismatch with the current version makes MatchesWorld false even when the seed and
    /// fingerprint agree.
    /// </summary>
    public int ProtocolVersion;
    /// <summary>Exact start-time baseline hash proving both peers generated the same world.</summary>
    public ulong WorldBaselineFingerprint;
    /// <summary>
    /// Only compared when the edition is Parts; other editions ignore it.
    /// </summary>
    public int PartsLayoutVersion;
    public bool HasWorldIdentity;
    public int EntityActionSequence;
    public int EntityActionId;
    public byte EntityActionKind;
    public byte EntityActionValue;
    public List<NetFigureFinder> LocalFigureFinders;
    public int VehicleInputSequence;
    public List<NetVehicleInput> VehicleInputs;
    public NetAnimalBuildRequest? AnimalBuildRequest;
    public FigureActionRequest? FigureActionRequest;
    public int FigureCarInputSequence;
    public List<NetFigureCarInput> FigureCarInputs;
    public int PartEditorInputSequence;
    public long PartWorldAckRevision;
    public List<NetPartEditorInput> PartEditorInputs;
    public int BrickActivityInputSequence;
    public List<NetBrickActivityInput> BrickActivityInputs;
    public string FigureVisitorIdentity;
    public bool Crouching;
    public bool Sitting;
    public int SeatingInputSequence;
    public List<NetSeatInput> SeatingInputs;
    public int ThemeParkRideInputSequence;
    public List<NetThemeParkRideInput> ThemeParkRideInputs;
    public List<NetCircuitSettingRequest> CircuitSettingRequests;
    public List<NetFruitRequest> FruitRequests;
    public List<NetCakeCarryRequest> CakeCarryRequests;
    public NetMiniGameRequest? MiniGameRequest;
    public NetChessInput? ChessInput;
    // True only when the sender's protocol version and generated world identity
    // match this sealed world exactly.
    public bool MatchesWorld(World world) =>
        HasWorldIdentity && world is { GeneratedBaselineSealed: true } &&
        ProtocolVersion == NetProtocol.CurrentVersion && WorldSeed == world.Seed &&
        WorldBaselineFingerprint == world.GeneratedBaselineFingerprint &&
        Edition == world.Edition && !world.CustomLandscape &&
        (Edition != WorldEdition.Parts || PartsLayoutVersion == world.PartsLayoutVersion);
}
