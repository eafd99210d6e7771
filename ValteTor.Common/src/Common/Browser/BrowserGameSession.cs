/*
 * Holds part of a browser game session's state and turns browser requests into changes on the
 * simulation held in _engine. Extra input flags are copied into a FrameInput, and the rocket
 * destination is checked against the current world first. The avatar editor reads each player's
 * look through AvatarPalette and AvatarValue, and writes it back through SetAvatarPart. Each part
 * is a numbered slot: parts 7 and 8 exist only for local player 1, and part 9 is the figure style.
 * Action batches are capped and run one at a time. When a planetary runtime exists, any pose
 * change an action makes is pushed back into that runtime.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using ValteTor.Core;
using ValteTor.Render;
using Tile = ValteTor.Core.Tile;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
    private bool _sharedRoom;
    private float _backupClock;
    private int _nextBackup;
    private Simulation? _boardStateWorld;
    private BrowserBoardGameState? _boardState;
    private Simulation? _brickSetsSimulation;
    private WorldEdition? _partPreviewEdition;

    public bool SharedRoom
    {
        get => _sharedRoom;
        // The setter resets the own-model colliders before the flag changes, and only when turning
        // the room on. It then tells the engine the new LAN race role. If player 1 has no saved
        // menus yet, it stores a copy read with ReadMenus().
        set
        {
            if (value) _engine?.ResetCityOwnModelColliders();
            _sharedRoom = value;
            if (_engine is not null)
            {
                _engine.SetLanRaceRole(value, false, 1, 0L);
                if (value && !_localMenus.ContainsKey(1))
                    _localMenus[1] = ReadMenus();
            }
            InvalidateBrowserUi();
        }
    }

    /// <summary>
    /// Selections are 1-based, and 0 means no choice. With no planetary runtime only 1 to 3 pass.
    /// Otherwise selection - 1 must be a valid SpaceBody, so a selection of 2 is checked as body
    /// value 1.
    /// </summary>
    private bool ValidRocketDestinationSelection(int selection) =>
        selection >= 1 &&
        (_engine?.Planetary is null
            ? selection <= 3
            : SpaceWorlds.IsBodyValid((SpaceBody)(selection - 1)));

    private void ApplyExtraInput(ref FrameInput frame, BrowserInput input)
    {
        frame.Craft = input.Craft;
        frame.Tame = input.Tame;
        frame.Untame = input.Untame;
        frame.PetWhistle = input.Whistle;
        frame.ShooFriends = input.ShooFriends;
        frame.ThrowSnowball = input.Snowball;
        frame.Party = input.Party;
        frame.Fish = input.Fish;
        frame.Sleep = input.Sleep;
        frame.WarpHome = input.WarpHome;
        frame.CycleCameraView = input.CameraView;
        frame.Paint = input.Paint;
        frame.BuildRotate = input.RotateBuild;
        // Any out-of-range selection becomes 0, so the frame never carries a destination the
        // current world cannot use.
        frame.RocketDestinationSelect = ValidRocketDestinationSelection(input.RocketDestinationSelect)
            ? input.RocketDestinationSelect : 0;
        frame.RocketTravelConfirm = input.RocketTravelConfirm;
    }

    private ValteTor.Core.Simulation _engine;
    private bool _paused;
    private bool _lastLoadSucceeded;
    private CultureInfo _chunkNameCulture = CultureInfo.InvariantCulture;
    private string? _chunkNameNegativeSign;
    private int _nextEntityId;
    private string? _browserHintSource;
    private string _browserHint = "";
    private int _browserHintLocal;
    private int _browserHintPlayers;
    private double _lastAdvanceMilliseconds;
    private double _lastAdvanceLoadMilliseconds;
    private double _lastStreamMilliseconds;
    private double _lastStreamLoadMilliseconds;
    private long _lastStreamGeneratedColumns;
    private DistantEditedTops? _distantEditedTops;
    private World? _distantTerrainWorld;
    private int _distantTerrainVersion;
    private const string OriginalFlatBackupName = "Vóór ronde werelden · oorspronkelijke platte wereld";

    private Simulation? _mapTargetWorld;
    private int _mapTargetEpoch;
    private bool _useContinuousPlanets;

    public const double CelebrationSeconds = 5;

    /// <summary>
    /// 1f / 20f is 0.05 seconds.
    /// </summary>
    private const float MaximumElapsedSeconds = 0.25f;
    private const float MaximumSimulationStepSeconds = 1f / 20f;
    private float _uiClock;
    private WeakReference<Simulation>? _viewWaterWorld;
    private WeakReference<BrickPartsTerrainSource>? _viewWaterSource;
    private CityWaterMap? _viewFineWater, _viewCoarseWater;
    private long _viewWaterEpoch, _viewWaterGeneration;
    private int _viewWaterOriginX, _viewWaterOriginZ;
    private int _viewWaterId;
    private int _viewFineLocal, _viewCoarseLocal, _viewFinePublic, _viewCoarsePublic;
    private object? _cityWaterFor;
    private int _cityFineSent, _cityCoarseSent;

    private const string NewWorldNotice = "Een nieuwe wereld maken…";
    private const string RoundWorldNotice = "De wereld rond maken…";
    private const string SavedWorldNotice = "Je bouwwerken terugzetten…";
    private const string TidyNotice = "Even opruimen…";

    private BrowserFrame _firstFrame;

    /// <summary>
    /// Every part returns a Tile?[] so callers can treat them alike. Parts 0, 1, 3 and 8 wrap
    /// non-nullable tiles, so their entries are never null. Parts 2, 4, 5 and 6 use option lists
    /// that are already nullable. Part 7 and any unknown part give an empty array.
    /// </summary>
    private static Tile?[] AvatarPalette(int part) => part switch
    {
        0 => Simulation.PlayerColorOptions.Select(t => (Tile?)t).ToArray(),
        1 => Simulation.PlayerSkinOptions.Select(t => (Tile?)t).ToArray(),
        2 => Simulation.PlayerHairOptions,
        3 => Simulation.PlayerEyesOptions.Select(t => (Tile?)t).ToArray(),
        4 => Simulation.PlayerHatOptions,
        5 => Simulation.PlayerAccessoryOptions,
        6 => Simulation.PlayerCapeOptions,
        8 => Simulation.PlayerExtraTileOptions.Select(t => (Tile?)t).ToArray(),
        _ => []
    };

    /// <summary>
    /// Locals 2 to 4 read their own properties for parts 0 to 6. Every other case falls to the (_,
    /// n) arms and reads player 1's values. Because of this, (2, 8) returns player 1's extra tile,
    /// and local 0 reads as player 1. Parts 0, 1 and 3 never yield null here, which the ! uses in
    /// CaptureAvatar rely on.
    /// </summary>
    private Tile? AvatarValue(int local, int part) => (local, part) switch
    {
        (2, 0) => _engine.Player2Color,
        (2, 1) => _engine.Player2Skin,
        (2, 2) => _engine.Player2Hair,
        (2, 3) => _engine.Player2Eyes,
        (2, 4) => _engine.Player2Hat,
        (2, 5) => _engine.Player2Accessory,
        (2, 6) => _engine.Player2Cape,
        (3, 0) => _engine.Player3Color,
        (3, 1) => _engine.Player3Skin,
        (3, 2) => _engine.Player3Hair,
        (3, 3) => _engine.Player3Eyes,
        (3, 4) => _engine.Player3Hat,
        (3, 5) => _engine.Player3Accessory,
        (3, 6) => _engine.Player3Cape,
        (4, 0) => _engine.Player4Color,
        (4, 1) => _engine.Player4Skin,
        (4, 2) => _engine.Player4Hair,
        (4, 3) => _engine.Player4Eyes,
        (4, 4) => _engine.Player4Hat,
        (4, 5) => _engine.Player4Accessory,
        (4, 6) => _engine.Player4Cape,
        (_, 0) => _engine.PlayerColor,
        (_, 1) => _engine.PlayerSkin,
        (_, 2) => _engine.PlayerHair,
        (_, 3) => _engine.PlayerEyes,
        (_, 4) => _engine.PlayerHat,
        (_, 5) => _engine.PlayerAccessory,
        (_, 6) => _engine.PlayerCape,
        (_, 8) => _engine.PlayerExtraTile,
        _ => null
    };

    /// <summary>
    /// Builds the editor model for one local player: the figure style slot (id 9), then one slot
    /// per part with its option list and selected index. It also includes a preview mesh of the
    /// character. An index of -1 means the current value is not in the list.
    /// </summary>
    private BrowserAvatar CaptureAvatar(int local)
    {
        var sim = _engine;
        var parts = new List<BrowserAvatarPart>
        {
            new(9, "Figuur", (int)sim.FigureStyleFor(local),
                Simulation.FigureStyleOptions.Select(option => new BrowserAvatarOption((int)option.Style, option.Label, -1)).ToArray())
        };
        // Only player 1 gets parts 7 and 8, so the loop stops at 7 for the others and matches the
        // rule in SetAvatarPart.
        var partCount = local == 1 ? 9 : 7;
        for (var part = 0; part < partCount; part++)
        {
            if (part == 7)
            {
                // Part 7 lists extra kinds rather than tiles. The selected index comes from
                // matching PlayerExtraKind, and -1 means no match.
                parts.Add(new BrowserAvatarPart(part, AvatarPartNames[part],
                    Array.FindIndex(Simulation.PlayerExtraOptions, o => o.Kind == sim.PlayerExtraKind),
                    Simulation.PlayerExtraOptions.Select((o, i) => new BrowserAvatarOption(i, o.Label, -1)).ToArray()));
                continue;
            }
            var tiles = AvatarPalette(part);
            // Part 8 has no label table, so each tile's ToString() is used as its label.
            var labels = part < 7 ? AvatarLabels[part] : Simulation.PlayerExtraTileOptions.Select(t => t.ToString()).ToArray();
            parts.Add(new BrowserAvatarPart(part, AvatarPartNames[part], Array.IndexOf(tiles, AvatarValue(local, part)),
                tiles.Select((tile, i) => new BrowserAvatarOption(i, labels[i], tile is { } value ? (int)value : -1)).ToArray()));
        }

        // The preview is drawn at the origin at scale 0.15 with time 0, so it is a still pose.
        var vertices = new List<Vertex>(1024);
        List<BrowserVisualMeshPose> minifigures = [];
        var writer = new SceneGeometryWriter(_atlas, vertices: vertices)
        {
            TimeSeconds = 0,
            MinifigureInstance = (key, m) =>
                minifigures.Add(new BrowserVisualMeshPose(key,
                    [m.M11, m.M12, m.M13, m.M21, m.M22, m.M23, m.M31, m.M32, m.M33, m.M41, m.M42, m.M43]))
        };
        var emote = local switch { 2 => sim.Player2ActiveEmote, 3 => sim.Player3ActiveEmote, 4 => sim.Player4ActiveEmote, _ => sim.ActiveEmote };
        writer.EmitPlayerCharacter3D(Vector3.Zero, 0.15f,
            AvatarValue(local, 0)!.Value, AvatarValue(local, 4),
            AvatarValue(local, 1)!.Value, AvatarValue(local, 2),
            AvatarValue(local, 3)!.Value, AvatarValue(local, 5),
            AvatarValue(local, 6), emote, local == 1 ? sim.PlayerExtraKind : default,
            sim.PlayerExtraTile, false, false, 0, false,
            figureStyle: sim.FigureStyleFor(local));
        return new BrowserAvatar(sim.LocalPlayerName(local), parts.ToArray(),
            AvatarEmoteNames.Select((name, i) => new BrowserAvatarOption(i, name, -1)).ToArray(), Flatten(vertices))
        {
            Minifigures = minifigures.ToArray()
        };
    }

    /// <summary>
    /// Returns false and changes nothing when local, part or option is out of range. On success it
    /// sets the settings and character editor dirty flags.
    /// </summary>
    private bool SetAvatarPart(int local, int part, int option)
    {
        if (local is < 1 or > 4) return false;
        // Part 9 allows only style values 0 and 1. Whether the change succeeds is left to the
        // engine.
        if (part == 9)
            return option is >= 0 and <= 1 &&
                   _engine.SetPlayerFigureStyle(local, (PlayerFigureStyle)(byte)option);
        if (part is < 0 or > 8 || (local != 1 && part >= 7)) return false;
        var sim = _engine;
        if (part == 7)
        {
            if (option < 0 || option >= Simulation.PlayerExtraOptions.Length) return false;
            sim.PlayerExtraKind = Simulation.PlayerExtraOptions[option].Kind;
        }
        else
        {
            var palette = AvatarPalette(part);
            if (option < 0 || option >= palette.Length) return false;
            var tile = palette[option];
            // Player 1 and part 8 fall to the (_, n) arms. The non-nullable parts (0, 1, 3, 8)
            // take tile!.Value, which is safe because their palettes were built from non-null
            // tiles.
            switch ((local, part))
            {
                case (2, 0): sim.Player2Color = tile!.Value; break;
                case (2, 1): sim.Player2Skin = tile!.Value; break;
                case (2, 2): sim.Player2Hair = tile; break;
                case (2, 3): sim.Player2Eyes = tile!.Value; break;
                case (2, 4): sim.Player2Hat = tile; break;
                case (2, 5): sim.Player2Accessory = tile; break;
                case (2, 6): sim.Player2Cape = tile; break;
                case (3, 0): sim.Player3Color = tile!.Value; break;
                case (3, 1): sim.Player3Skin = tile!.Value; break;
                case (3, 2): sim.Player3Hair = tile; break;
                case (3, 3): sim.Player3Eyes = tile!.Value; break;
                case (3, 4): sim.Player3Hat = tile; break;
                case (3, 5): sim.Player3Accessory = tile; break;
                case (3, 6): sim.Player3Cape = tile; break;
                case (4, 0): sim.Player4Color = tile!.Value; break;
                case (4, 1): sim.Player4Skin = tile!.Value; break;
                case (4, 2): sim.Player4Hair = tile; break;
                case (4, 3): sim.Player4Eyes = tile!.Value; break;
                case (4, 4): sim.Player4Hat = tile; break;
                case (4, 5): sim.Player4Accessory = tile; break;
                case (4, 6): sim.Player4Cape = tile; break;
                case (_, 0): sim.PlayerColor = tile!.Value; break;
                case (_, 1): sim.PlayerSkin = tile!.Value; break;
                case (_, 2): sim.PlayerHair = tile; break;
                case (_, 3): sim.PlayerEyes = tile!.Value; break;
                case (_, 4): sim.PlayerHat = tile; break;
                case (_, 5): sim.PlayerAccessory = tile; break;
                case (_, 6): sim.PlayerCape = tile; break;
                case (_, 8): sim.PlayerExtraTile = tile!.Value; break;
            }
        }
        sim.SettingsDirty = true;
        sim.CharacterEditorDirty = true;
        return true;
    }

    private void ApplyFigureKey(BrowserInput input, int local)
    {
        // Interaction wins its key before travel mode's A/D steer look. Menus,
        // pause and channel pickers remain modal, and moving vehicles cannot be
        // hijacked by a dismount key bound to the same letter.
        if (_engine.ArcadeActive || _engine.BoardGameActive ||
            input.Paused || input.FigureAction is < 1 or > 3 || VehicleForLocal(local).Length > 0)
            return;
        var index = _engine.GetNearbyFigureActionIndex(local);
        // The 1-based key number becomes a 0-based action, so key 1 requests action 0. An index
        // below 0 means nothing is near, and the key is ignored.
        if (index >= 0) _engine.RequestFigureAction(index, input.FigureAction - 1, out _, local);
    }

    private void ApplyActions(BrowserAction[]? actions, int local)
    {
        if (actions is null) return;
        // The HTTP body arrives buffered, so one request can carry many
        // actions (held keys or a UI loop repeating an edit). Each one mutates
        // the sim and invalidates the derived client caches, so bound the work
        // here instead of relying on clients to send well-behaved batches.
        foreach (var action in actions.Take(16))
            if (action is not null) ExecuteAction(action, local);
    }

    /// <summary>
    /// Byte caps for JSON payloads: 1_048_576 is 1 MiB, and 524_288 is 512 KiB.
    /// </summary>
    private const int DressingMaximumJsonBytes = 1_048_576;
    private const int LandscapeOpsMaximumJsonBytes = 524_288;
    private const int OwnColliderMaximumJsonBytes = 1_048_576;
    private const int OwnSceneMaximumJsonBytes = 262_144;
    private const int RoadEditsMaximumJsonBytes = 16_384;
    /// <summary>The transport's raw save cap: 16M base64 characters (~12 MB
    /// snapshot). One save per browser — a single player's whole world, so
    /// there is no shared per-space budget to split.</summary>
    public const int MaxSaveCharacters = 16 * 1024 * 1024;

    private const int MaxNearbyActors = 128;

    /// <summary>
    /// This public entry always acts as local player 1.
    /// </summary>
    public BrowserFrame Execute(BrowserAction action) => ExecuteForLocal(1, action);
    /// <summary>
    /// Without a planetary runtime the action runs directly. Otherwise the position, velocity and
    /// movement flags of all four local players are saved first, so any change the action makes to
    /// a pose can be found afterwards.
    /// </summary>
    private bool ExecuteAction(BrowserAction action, int local)
    {
        var sim = _engine;
        var planet = sim.Planetary;
        if (planet is null) return ExecuteActionCore(action, local);
        var poses = new (Vector3 Position, Vector3 Velocity, bool Flying, bool Swimming, bool OnGround)[4];
        for (var p = 1; p <= 4; p++)
        {
            var player = sim.LocalPlayer(p);
            poses[p - 1] = (player.Position, player.Velocity, player.Flying, player.Swimming, player.OnGround);
        }
        // The finally block runs even when the action throws, so changes made before the failure
        // are still synced.
        try { return ExecuteActionCore(action, local); }
        finally
        {
            // If the action replaced the simulation or its planetary runtime, the saved poses
            // belong to the old world, and syncing is skipped.
            if (ReferenceEquals(sim, _engine) && ReferenceEquals(planet, sim.Planetary))
            {
                for (var p = 1; p <= 4; p++)
                {
                    // Inactive players are skipped even though their poses were saved.
                    if (!sim.IsLocalPlayerActive(p)) continue;
                    var player = sim.LocalPlayer(p);
                    var old = poses[p - 1];
                    if (player.Position != old.Position || player.Velocity != old.Velocity ||
                        player.Flying != old.Flying || player.Swimming != old.Swimming ||
                        player.OnGround != old.OnGround)
                    {
                        // These moments freeze the game for local prompts and
                        // applying their immediate offline pose back into the
                        // continent would fight the hidden orbital runtime.
                        if ((sim.ArcadeActive || sim.BoardGameActive) && p == 1)
                            planet.AdoptCompatibilityPose(p, preserveCamera: true);
                        else
                            planet.AdoptCompatibilityAction(p);
                    }
                }
            }
        }
    }
}
