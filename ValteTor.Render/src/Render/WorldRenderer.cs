/*
 * Part of WorldRenderer: holds the renderer's GPU handles, cached overlay sizes and tuning
 * constants, and implements the per-player brick activity hint panel, the hide-and-seek blindfold,
 * ambient life emission and the switchable final antialiasing setup. Hint images enter through
 * SetActivityHudImage into player slots 1 to 4, and DrawActivityHud later reads the same slots, so
 * a player's image must be uploaded before that player's panel can appear. Both overlay draws
 * reset or set their Last… properties on every call, so those properties describe only the most
 * recent draw. The antialiasing shaders and constant buffer are created lazily, and a real change
 * of SoftEdgesEnabled clears the failure latch so a new attempt can follow.
 */
using System;
using System.Numerics;
using System.CodeDom.Compiler;
using System.Text.Json;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.Direct3D11.Shader;
using Vortice.DXGI;
using Vortice.Mathematics;
using ValteTor.Core;
using ValteTor.Common.Browser;
using Buf = Vortice.Direct3D11.ID3D11Buffer;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Channels;
using Jint;
using DXGI = Vortice.DXGI;
using D3D = Vortice.Direct3D;

namespace ValteTor.Render;

/// <summary>Final native antialiasing and world drawing — what each frame shows and in what draw order.</summary>
public sealed partial class WorldRenderer : IDisposable
{
    /// <summary>
    /// Full-viewport cover drawn by DrawHideSeekBlindfold; it is created on first use from a single
    /// opaque pixel and released in DisposeActivityHud.
    /// </summary>
    private ID3D11Texture2D _hideBlindTex;
    private ID3D11ShaderResourceView _hideBlindSrv;
    private int _hideBlindW;
    private int _hideBlindH;
    /// <summary>
    /// When this is null, LastMultisampleCount falls back to 1, and NativeMultisampleBytes and
    /// AntialiasingTargetBytes fall back to 0.
    /// </summary>
    private AntialiasingSurface _antialiasingSurface;
    /// <summary>
    /// These three are created together by EnsureAntialiasingShaders, which checks only the vertex
    /// shader to decide whether they already exist.
    /// </summary>
    private ID3D11VertexShader _antialiasingVs;
    private ID3D11PixelShader _antialiasingPs;
    private ID3D11Buffer _antialiasingConstants;
    /// <summary>
    /// Failure latch for antialiasing; the SoftEdgesEnabled setter clears it whenever the setting
    /// actually changes value.
    /// </summary>
    private bool _antialiasingFailed;
    private int _antialiasingFailedWidth;
    private int _antialiasingFailedHeight;
    private ID3D11Buffer _arcadeShowcaseVb;
    private int _arcadeShowcaseVertices;
    private ValteTor.Core.Simulation _arcadeArenaSim;
    private ID3D11Buffer _partGhostVb;
    private int _partGhostCap;
    private int _partGhostCount;
    private (string, Vector3, int) _partGhostKey;
    private Quaternion _partGhostRotation;
    private const int TownSetGhostBoxes = 3000;
    private CameraClearance _townClearance;
    private Vector3 _townClearanceCamera;
    private Vector3 _townClearanceUp;
    private ID3D11VertexShader _snowVs;
    private ID3D11PixelShader _snowPs;
    private ID3D11Buffer _christmasConstants;
    private bool _snowFailed;
    private NativeChristmas _christmasProfile;
    /// <summary>
    /// These four are static, so they belong to the type: every WorldRenderer instance reads and
    /// writes the same values.
    /// </summary>
    private static string _envMode;
    private static string _envSnow;
    private static string _envLights;
    private static bool _envRead;
    private bool _christmasBound;
    private ID3D11Buffer _churchDayBuffer;
    private ID3D11Buffer _churchGlowBuffer;
    private int _churchDayCapacity;
    private int _churchGlowCapacity;
    private ID3D11VertexShader _churchVs;
    private ID3D11PixelShader _churchPs;
    private ID3D11InputLayout _churchLayout;
    private ID3D11BlendState _churchBlend;
    /// <summary>
    /// Public mutable statics: a write from any code changes the value seen by every renderer
    /// instance at once.
    /// </summary>
    public static bool ChurchLightAtOnce;
    public static bool ChurchLightOff;
    private BrowserPlanetaryVisuals _cinematicLastTerrain;
    private BrowserPlanetaryVisuals _cinematicFrozenTerrain;
    private World _cinematicWorld;
    /// <summary>
    /// Public constants are copied into calling code when it is compiled, so changing one of these
    /// values means rebuilding the code that reads it.
    /// </summary>
    public const int NativeCinematicMaximumParts = 32768;
    public const int NativeCinematicMaximumActors = 1024;
    public const int NativeCinematicMaximumModels = 512;
    public const long NativeCinematicMaximumTriangles = 8000000L;
    private ID3D11Buffer _cinematicVertices;
    private ID3D11Buffer _cinematicIndices;
    private ID3D11Buffer _cinematicNormals;
    private ID3D11Buffer _cinematicBlendVertices;
    private ID3D11Buffer _cinematicBlendIndices;
    private ID3D11Buffer _cinematicBlendNormals;
    private ID3D11Buffer _cinematicBuffer;
    private bool _cinematicPrepared;
    private NativeCityModels _cinematicOwnModels;
    private ID3D11PixelShader _cloudPs;
    private ID3D11Texture2D _cloudTexture;
    private ID3D11ShaderResourceView _cloudResource;
    private ID3D11SamplerState _cloudSampler;
    private ID3D11Buffer _cloudBuffer;
    private float _cloudBase;
    private float _cloudThickness;
    private float _cloudWind;
    private float _cloudLarge;
    private float _cloudSmall;
    private int _cloudSide;
    /// <summary>
    /// Readonly, so it is set once during construction; its Device creates the antialiasing shaders
    /// and their constant buffer.
    /// </summary>
    private readonly GraphicsDevice _gd;
    private DistantSkirt _skirt;
    private ID3D11Buffer _hudVb;
    private int _hudCap;
    private ID3D11Buffer _entVb;
    private ID3D11Buffer _shadowVb;
    private int _shadowCap;
    private int _entCap;
    private ID3D11Buffer _skyVb;
    private ID3D11Buffer _partVb;
    private ID3D11Buffer _hlVb;
    private ID3D11Buffer _handVb;
    private ID3D11Buffer _cloudVb;
    private int _skyCap;
    private int _partCap;
    private int _hlCap;
    private int _handCap;
    private int _cloudCap;
    /// <summary>
    /// Each overlay keeps four parallel pieces of state: a texture, its shader resource view, and a
    /// width and height. UploadOverlay fills all four at once through ref parameters, as the hint
    /// and blindfold code below shows.
    /// </summary>
    private ID3D11Texture2D _helpTex;
    private ID3D11Texture2D _setTex;
    private ID3D11Texture2D _recTex;
    private ID3D11Texture2D _staTex;
    private ID3D11Texture2D _qstTex;
    private ID3D11Texture2D _bstTex;
    private ID3D11Texture2D _achTex;
    private ID3D11Texture2D _pseTex;
    private ID3D11Texture2D _pgyTex;
    private ID3D11Texture2D _bbkTex;
    private ID3D11Texture2D _advTex;
    private ID3D11Texture2D _lanTex;
    private ID3D11Texture2D _gamesTex;
    private ID3D11Texture2D _qhTex;
    private ID3D11Texture2D _wlcTex;
    private ID3D11Texture2D _intTex;
    private ID3D11Texture2D _craftFxTex;
    private ID3D11Texture2D _cpkTex;
    private ID3D11Texture2D _chestTex;
    private ID3D11Texture2D _charEdTex;
    private ID3D11Texture2D _diaTex;
    private ID3D11Texture2D _chatTex;
    private ID3D11Texture2D _colTex;
    private ID3D11ShaderResourceView _helpSrv;
    private ID3D11ShaderResourceView _setSrv;
    private ID3D11ShaderResourceView _recSrv;
    private ID3D11ShaderResourceView _staSrv;
    private ID3D11ShaderResourceView _qstSrv;
    private ID3D11ShaderResourceView _bstSrv;
    private ID3D11ShaderResourceView _achSrv;
    private ID3D11ShaderResourceView _pseSrv;
    private ID3D11ShaderResourceView _pgySrv;
    private ID3D11ShaderResourceView _bbkSrv;
    private ID3D11ShaderResourceView _advSrv;
    private ID3D11ShaderResourceView _lanSrv;
    private ID3D11ShaderResourceView _gamesSrv;
    private ID3D11ShaderResourceView _qhSrv;
    private ID3D11ShaderResourceView _wlcSrv;
    private ID3D11ShaderResourceView _intSrv;
    private ID3D11ShaderResourceView _craftFxSrv;
    private ID3D11ShaderResourceView _cpkSrv;
    private ID3D11ShaderResourceView _chestSrv;
    private ID3D11ShaderResourceView _charEdSrv;
    private ID3D11ShaderResourceView _diaSrv;
    private ID3D11ShaderResourceView _chatSrv;
    private ID3D11ShaderResourceView _colSrv;
    private ID3D11Texture2D _circuitSettingsTex;
    private ID3D11ShaderResourceView _circuitSettingsSrv;
    private int _circuitSettingsW;
    private int _circuitSettingsH;
    private int _helpW;
    private int _helpH;
    private int _setW;
    private int _setH;
    private int _recW;
    private int _recH;
    private int _staW;
    private int _staH;
    private int _qstW;
    private int _qstH;
    private int _bstW;
    private int _bstH;
    private int _achW;
    private int _achH;
    private int _pseW;
    private int _pseH;
    private int _pgyW;
    private int _pgyH;
    private int _bbkW;
    private int _bbkH;
    private int _advW;
    private int _advH;
    private int _lanW;
    private int _lanH;
    private int _gamesW;
    private int _gamesH;
    private int _qhW;
    private int _qhH;
    private int _wlcW;
    private int _wlcH;
    private int _intW;
    private int _intH;
    private int _craftFxW;
    private int _craftFxH;
    private int _cpkW;
    private int _cpkH;
    private int _chestW;
    private int _chestH;
    private int _charEdW;
    private int _charEdH;
    private int _diaW;
    private int _diaH;
    private int _chatW;
    private int _chatH;
    private int _colW;
    private int _colH;
    private double _mmAge;
    public bool DebugTrackSkips;
    public bool DebugLogRemeshes;
    private int _syncFrame;
    private const float DecorativeFlockNearMeters = 1.5f;
    public bool SplitDrawsForHarness;
    private const float LodFarD2 = 12544f;
    private const float LodNearD2 = 9216f;
    private float _cloudTime;
    private float? _harnessEnvironmentTime;
    private bool _lightingRefreshPending;
    private ID3D11Buffer _crackVb;
    private int _crackCap;
    private const float EntityLodDetailFrac = 0.12f;
    private const float EntityLodFarMul = 2f;
    private const float EntityLodFarFrac = 0.4f;
    public const float UiBaseScale = 0.82f;
    private (float, float, float, float) _mmLayout;
    private ID3D11Texture2D _qhCompactTex;
    private ID3D11ShaderResourceView _qhCompactSrv;
    private int _qhCompactW;
    private int _qhCompactH;
    private ID3D11Texture2D _vfTex;
    private ID3D11ShaderResourceView _vfSrv;
    private int _vfW;
    private int _vfH;
    private ID3D11Texture2D _scoreTex;
    private ID3D11ShaderResourceView _scoreSrv;
    private int _scoreW;
    private int _scoreH;
    private ID3D11Texture2D _scoreCompactTex;
    private ID3D11ShaderResourceView _scoreCompactSrv;
    private int _scoreCompactW;
    private int _scoreCompactH;
    private ID3D11Texture2D _menuBtnTex;
    private ID3D11ShaderResourceView _menuBtnSrv;
    private int _menuBtnW;
    private int _menuBtnH;
    private ID3D11Texture2D _vehicleBtnTex;
    private ID3D11ShaderResourceView _vehicleBtnSrv;
    private int _vehicleBtnW;
    private int _vehicleBtnH;
    private ID3D11Texture2D _resumeBtnTex;
    private ID3D11ShaderResourceView _resumeBtnSrv;
    private int _resumeBtnW;
    private int _resumeBtnH;
    private (float, float, float, float) _menuChipNdc;
    private ID3D11Texture2D _msgTex;
    private ID3D11ShaderResourceView _msgSrv;
    private int _msgW;
    private int _msgH;
    private bool _msgFromModal;
    private ID3D11Texture2D _collectionHintTex;
    private ID3D11Texture2D _compassStatusTex;
    private ID3D11Texture2D _mapLegendTex;
    private ID3D11ShaderResourceView _collectionHintSrv;
    private ID3D11ShaderResourceView _compassStatusSrv;
    private ID3D11ShaderResourceView _mapLegendSrv;
    private int _collectionHintW;
    private int _collectionHintH;
    private int _compassStatusW;
    private int _compassStatusH;
    private int _mapLegendW;
    private int _mapLegendH;
    private NativeLandMap _nativeLandFine;
    private NativeLandMap _nativeLandCoarse;
    private long _nativeLandNext;
    private World _nativeLandWorld;
    private ValteTor.Core.Simulation _figureActionSimulation;
    private const int HandPreviewLimit = 250;
    private int _lastSelectedHandVertices;
    private bool _lastSelectedHandIsPlan;
    private MeshData _minifigureHandMesh;
    private ID3D11VertexShader _glowVs;
    private ID3D11PixelShader _glowPs;
    private ID3D11InputLayout _glowLayout;
    private ID3D11BlendState _glowBlend;
    private ID3D11Buffer _glowBuffer;
    private int _glowCapacity;
    private const float TownLampRange = 90f;
    private const int TownLampBudget = 160;
    private const float ConeSpread = 0.42f;
    private NativeCityModels _nativeCityModels;
    private long _nativeModelCheckedAt;
    private DateTime _nativeModelStamp;
    private int _nativeModelRevision;
    private bool _nativeModelPhysicsReady;
    private const long NativeSurfaceBudget = 67108864L;
    private const int NativeSurfaceDrawTriangles = 600000;
    private const int NativeSurfaceDrawBuildings = 4;
    private NativeGeometryCatalogue _nativeGeometryCatalogue;
    private bool _nativeGeometryTried;
    private string _nativeBankHash;
    private ID3D11Buffer _nativeSurfaceInstances;
    private World _nativeWaterWorld;
    private int _nativeFineWaterUploaded;
    private int _nativeCoarseWaterUploaded;
    private ID3D11Texture2D _nativeFineWaterTexture;
    private ID3D11Texture2D _nativeCoarseWaterTexture;
    private ID3D11ShaderResourceView _nativeFineWaterResource;
    private ID3D11ShaderResourceView _nativeCoarseWaterResource;
    private PlanetaryRuntime _planetRuntime;
    private BrowserVisualCapture _planetLegacyCapture;
    private PlanetaryVisualCapture _planetCapture;
    private ID3D11VertexShader _planetFarVs;
    private ID3D11Buffer _planetDynamic;
    private int _planetDynamicCapacity;
    private ID3D11PixelShader _planetCoveragePs;
    private ID3D11PixelShader _planetCoverageDepthPs;
    private ID3D11PixelShader _planetCoverageBlendPs;
    private ID3D11Buffer _planetCoverageBuffer;
    private ID3D11Texture2D _planetCoverageTexture;
    private ID3D11ShaderResourceView _planetCoverageView;
    private uint _planetCoverageHash;
    private int _planetCoverageSide;
    private BrowserPlanetaryCoverage _planetCoverage;
    internal const float PlanetPartCellSize = 128f;
    public static int OcclusionAnswerDelay;
    private long _occlusionFrame;
    private int _occlusionLocal;
    private PlanetVector _occlusionEye;
    private Vector3 _occlusionForward;
    private ulong _occlusionNearLimit;
    private ID3D11Buffer _occlusionBoxes;
    private int _occlusionBoxCapacity;
    private ID3D11RasterizerState _occlusionRaster;
    private ID3D11BlendState _occlusionBlend;
    private ID3D11DepthStencilState _occlusionNearer;
    private ID3D11DepthStencilState _occlusionNearerReversed;
    private const float OcclusionMove = 0.15f;
    private const float OcclusionStillMove = 0.05f;
    private const float OcclusionNear = 0.25f;
    private const float OcclusionNearShare = 0.00025f;
    private ID3D11VertexShader _planetPartVs;
    private ID3D11InputLayout _planetPartLayout;
    private ID3D11VertexShader _postVs;
    private ID3D11Buffer _postBuffer;
    private long _postShaderCheck;
    private DateTime _postShaderStamp;
    private PostTarget _postA;
    private PostTarget _postB;
    private PostTarget _postTile;
    private PostTarget _postFocus;
    private PostTarget _postAoA;
    private PostTarget _postAoB;
    private PostTarget _postBloomA;
    private PostTarget _postBloomB;
    private PostConstants _post;
    private bool _postWantsDof;
    private bool _postWantsAo;
    private float _postStrength;
    private int _postBloomQuality;
    private Vector4 _nativeVolcano;
    private float _nativeVolcanoHeight;
    private ID3D11Buffer _presentationBuffer;
    private PresentationConstants _presentation;
    /// <summary>
    /// Visibility levels as bytes, rising from culled (0) through far and mid to near (3).
    /// </summary>
    private const byte TownCulled = 0;
    private const byte TownFar = 1;
    private const byte TownMid = 2;
    private const byte TownNear = 3;
    private int _townVisibleCount;
    private ID3D11Buffer _townShellInstances;
    private TownBatch _townStandIn;
    private ID3D11Buffer _townFigureInstances;
    public const float RealTownFigureDetail = 150f;
    public const float RealTownVehicleDetail = 240f;
    public static double? RealTownFigureClock;
    private ID3D11Buffer _townVertices;
    private ID3D11Buffer _townIndices;
    private ID3D11Buffer _townBlendVertices;
    private ID3D11Buffer _townBlendIndices;
    private ID3D11Buffer _townInstances;
    private ID3D11Buffer _townNormals;
    private ID3D11Buffer _townBlendNormals;
    private PlanetVector _townAnchor;
    private Vector3 _townCentre;
    private SpaceBody _townBody;
    private ID3D11VertexShader _townVs;
    private ID3D11PixelShader _townPs;
    private ID3D11InputLayout _townLayout;
    private const int TownCoarseShellCells = 4;
    private const int TownShellLevels = 3;
    public const float RealTownSmallPart = 0.75f;
    internal const float TownCrease = 0.79f;
    private int _townFigureFrame;
    /// <summary>
    /// Per-part draw modes numbered 0 to 3; hidden is 0, so an int left at its default value reads
    /// as hidden.
    /// </summary>
    private const int TownPartHidden = 0;
    private const int TownPartFull = 1;
    private const int TownPartStandIn = 2;
    private const int TownPartSimpler = 3;
    private Vector3 _townRideSeat;
    private bool _townRideFromSeat;
    internal const float RideSeatRadius = 0.6f;
    internal const float RideEyeMargin = 0.12f;
    private const float RideCarReach = 16f;
    private long _townDoorClock;
    private bool _townDoorsMoving;
    private const float TownDoorSeconds = 0.5f;
    public static bool RealTownDoorSnap;
    private const float TownInstanceStuds = 30f;
    private const float TownFarSmall = 30f;
    private const float TownViewMargin = 0.18f;
    private const float TownRepackMove = 2f;
    public const float TownLodDistance = 48f;
    private Vector3 _townPackedLeft;
    private Vector3 _townPackedRight;
    private const float TownOcclusionMargin = 0.5f;
    private TownPlacedLayer _townPlaced;
    internal const string NativeRoadBackdropKey = "native:city:road-backdrop";
    private float[] _nativeRoadBackdropSource;
    private BrowserPlanetaryMesh _nativeRoadBackdrop;
    private long _nativeRoadBackdropVersion;
    private Vector2 _nativeRoadBackdropPaint;
    private float[] _nativeRoadSource;
    private NativeCityRoadMask _nativeRoadMask;
    private PlanetVector _nativeRoadAnchor;
    private ID3D11Texture2D _nativeRoadTexture;
    private ID3D11ShaderResourceView _nativeRoadView;
    private SceneGeometryWriter _sharedScene;
    private SceneSkyGeometry _sharedSky;
    private ID3D11VertexShader _skyGradientVs;
    private ID3D11PixelShader _skyGradientPs;
    private ID3D11Buffer _skyGradientConstants;
    private bool _skyGradientFailed;
    private ID3D11RasterizerState _sunRaster;
    private NativeSunView _sunCurrent;
    private NativeSunConstants _sunConstants;
    private NativeCityLightConstants _cityLights;
    private PlanetVector _cityLightOrigin;
    /// <summary>
    /// 288 is a multiple of 16, which is the size step Direct3D 11 requires for constant buffers,
    /// so any new value should keep that property.
    /// </summary>
    public const int DynamicCityLightConstantBytes = 288;
    private ID3D11Buffer _townShellZeroNormal;
    /// <summary>
    /// The same two sizes appear again as literals inside ToyStorySurfaceShader, so these constants
    /// and the shader text must change together.
    /// </summary>
    internal const int ToyStorySurfaceWidth = 300;
    internal const int ToyStorySurfaceHeight = 290;
    private ID3D11Texture2D _toyStorySurfaceTexture;
    private ID3D11ShaderResourceView _toyStorySurfaceView;
    /// <summary>
    /// HLSL helper reading texture slot t3. It maps a town position's x and z onto 2-unit cells
    /// counted from (1920, 200) and loads that texel. For example, (1925, 207) gives cell (2, 3).
    /// Any position below the origin, or at x ≥ 2520 or z ≥ 780, falls outside the 300 by 290 grid
    /// and returns a fixed opaque colour instead.
    /// </summary>
    internal const string ToyStorySurfaceShader = "\nTexture2D ToyStorySurface : register(t3);\nfloat4 ToyStorySurfaceTexel(float3 town) {\n    int2 cell=int2(floor((town.xz-float2(1920,200))/2));\n    if(any(cell<0)||cell.x>=300||cell.y>=290)return float4(.843137255,.729411765,.549019608,1);\n    return ToyStorySurface.Load(int3(cell,0));\n}\n";
    private bool _cleanFrame;
    private ID3D11Texture2D _qwTex;
    private ID3D11ShaderResourceView _qwSrv;
    private int _qwW;
    private int _qwH;
    private bool _nativeReversedDepth;

    /// <summary>Player number (1–4) for the hint currently drawn by the brick activity overlay; zero after titles or results.</summary>
    public int LastActivityHudPlayer { get; private set; }

    /// <summary>True while the hide-and-seek blind preparation overlay was drawn last frame.</summary>
    public bool LastHideSeekBlindfoldDrawn { get; private set; }

    /// <summary>Screen rectangle of the brick activity panel in normalized device coordinates.</summary>
    public (float Left, float Top, float Right, float Bottom) LastActivityHudRectNdc { get; private set; }

    /// <summary>Shows the current controls whenever BrickActivityHint is non-empty; hidden while a minigame or its
    /// result is showing, in essentials mode, or when the controls hint is switched off.</summary>
    public static bool BrickActivityHudVisible(ValteTor.Core.Simulation sim, int player = 1)
        => !sim.AnyMiniGameActive
           && !sim.MiniGameResultVisible
           && !sim.HudEssentialsMode
           && sim.HudControlsHintEnabled
           && !string.IsNullOrEmpty(sim.BrickActivityHint(player));

    /// <summary>Installs a player's current activity hint image for the brick activity overlay.</summary>
    public void SetActivityHudImage(int player, byte[] rgba, int w, int h)
    {
        // Only players 1 to 4 have slots; any other number, such as 0 or 5, returns without
        // uploading.
        if (player is < 1 or > 4)
            return;
        // Passing array elements by reference lets UploadOverlay replace this player's texture,
        // view and size in place without touching the other players' slots.
        UploadOverlay(rgba, w, h, ref _activityTex[player], ref _activitySrv[player],
            ref _activityW[player], ref _activityH[player]);
    }

    private void DrawHideSeekBlindfold(IRenderSurface surface, ValteTor.Core.Simulation sim, int player)
    {
        // The flag is assigned before the early return, so on frames with no blindfold it reads
        // false instead of keeping the previous frame's value.
        LastHideSeekBlindfoldDrawn = sim.HideSeekPreparingForLocal(player);
        if (!LastHideSeekBlindfoldDrawn)
            return;

        // Opaque around the whole viewport, not a thumbnail, so nobody can spectate another player's choice.
        if (_hideBlindSrv == null)
            UploadOverlay(new byte[] { 10, 15, 25, 255 }, 1, 1, ref _hideBlindTex,
                ref _hideBlindSrv, ref _hideBlindW, ref _hideBlindH);
        // The pixel is uploaded only while the view is still null, then reused on later frames. An
        // origin of (-1, -1) with a size of 2 by 2 spans the whole normalized range from -1 to 1
        // on both axes, stretching that one pixel over the viewport.
        DrawCornerOverlay(surface, _hideBlindSrv, -1f, -1f, 2f, 2f);
    }

    private void DrawActivityHud(IRenderSurface surface, ValteTor.Core.Simulation sim, int player, int vw, int vh)
    {
        // Reset first, so every early return leaves the properties reporting that nothing was
        // drawn: player 0 and a default rectangle.
        LastActivityHudPlayer = 0;
        LastActivityHudRectNdc = default;
        // A running minigame or its result keeps the panel even when the hint itself is hidden.
        bool noticeLayer = sim.AnyMiniGameActive
            || sim.MiniGameResultVisible;
        // Either a notice layer or normal hint visibility is enough to continue, but nothing draws
        // until SetActivityHudImage has filled this player's view.
        if ((!noticeLayer && !BrickActivityHudVisible(sim, player))
            || _activitySrv[player] == null)
            return;

        (float Left, float Top, float Right, float Bottom) rect = InteractHintHudRect(_activityW[player], _activityH[player], vw, vh,
            pointerMode: false, minimapVisible: !sim.HudEssentialsMode && sim.HudMinimapEnabled && sim.MinimapOpen);
        // The rectangle's edges are turned into an origin plus a width and height. For example,
        // Left -0.9 and Right -0.3 pass on a width of 0.6. The minimap counts as visible only when
        // essentials mode is off and the minimap is both enabled and open.
        DrawCornerOverlay(surface, _activitySrv[player],
            rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
        // These are set only after a draw, so callers can tell which player's panel was shown and
        // where it was.
        LastActivityHudPlayer = player;
        LastActivityHudRectNdc = rect;
    }

    private void DisposeActivityHud()
    {
        // Slots 1 to 4 match the range SetActivityHudImage accepts. The null-conditional calls
        // skip players whose image never arrived.
        for (int p = 1; p <= 4; p++)
        {
            // Each view is released before the texture it was created from.
            _activitySrv[p]?.Dispose();
            _activityTex[p]?.Dispose();
        }
        // The blindfold cover is released the same way and is skipped if it was never created.
        _hideBlindSrv?.Dispose(); _hideBlindTex?.Dispose();
    }

    /// <summary>Ambient pedestrians and vehicles in view, skipping those the camera clearance blocks.</summary>
    private void EmitAmbientLife(ValteTor.Core.Simulation sim, Vector3 eye, Vector3 forward, float far)
    {
        // The simulation gathers candidates near the eye into the reused _ambientLife collection,
        // and the loop below filters them.
        sim.CollectAmbientLife(eye, far, _ambientLife);
        // The clearance is fetched once for player 1, outside the loop, and the same value is
        // applied to every item.
        var clearance = FlatClearance(sim, 1);
        foreach (var item in _ambientLife)
        {
            // Items that fail the view test against the eye, the forward direction and the far
            // distance are skipped before the clearance is checked.
            if (!SceneGeometryWriter.AmbientLifeVisible(item, eye, forward, far))
                continue;
            // The test point is 0.9 units above the item's position, taken relative to the eye.
            // Items are dropped for clearance only while the clearance is active.
            if (clearance.Active &&
                clearance.Blocks(item.Position + Vector3.UnitY * 0.9f - eye, 0f))
                continue;
            // Only items that pass both tests reach the shared scene writer.
            SharedScene.EmitAmbientLife(item);
        }
    }

    /// <summary>Controls the switchable final antialiasing layer for a rendering frame.</summary>
    public bool SoftEdgesEnabled
    {
        get => _softEdgesEnabled;
        set
        {
            // Setting the same value returns early and leaves any failure latch in place; only a
            // real change resets it.
            if (_softEdgesEnabled == value)
                return;
            _softEdgesEnabled = value;
            // Clearing the latch lets antialiasing be attempted again after an earlier failure.
            _antialiasingFailed = false;
        }
    }

    /// <summary>True when the final frame reserved the native multisampled depth and present path.</summary>
    public bool LastAntialiasingActive { get; private set; }

    /// <summary>The fixed odd-sample resolve used by the bounded native shader edge filter.</summary>
    public int LastAntialiasingShaderSamples => LastAntialiasingActive ? NativeAntialiasing.MaximumShaderSamples : 0;

    /// <summary>The D3D multisample count retained by the native depth and present surfaces.</summary>
    public int LastMultisampleCount => LastAntialiasingActive
        ? _antialiasingSurface?.Samples ?? 1 : 1;

    /// <summary>Native bytes held by multisampled depth/present surfaces on the last changed size.</summary>
    public long NativeMultisampleBytes => _antialiasingSurface?.MultisampleBytes ?? 0;

    /// <summary>The retained final colour and depth target area in bytes from native format strides.</summary>
    public long AntialiasingTargetBytes => _antialiasingSurface == null ? 0
        : NativeAntialiasing.TargetBytes(_antialiasingSurface.Width,
            _antialiasingSurface.Height);

    /// <summary>Milliseconds of native CPU work to resolve, blur, sharpen and present the last frame.</summary>
    public double LastAntialiasingSubmitMilliseconds { get; private set; }

    private void EnsureAntialiasingShaders()
    {
        // The vertex shader stands in as the marker that all three resources already exist.
        if (_antialiasingVs != null)
            return;
        try
        {
            // Both stages compile from the same antialiasing source, using entry points VS and PS
            // with shader model 4.0 profiles.
            _antialiasingVs = _gd.Device.CreateVertexShader(
                CompileAntialiasingShader("VS", "vs_4_0"), null);
            _antialiasingPs = _gd.Device.CreatePixelShader(
                CompileAntialiasingShader("PS", "ps_4_0"), null);
            // 48 bytes is three 16-byte registers, and Direct3D 11 requires constant buffer sizes
            // to be multiples of 16. Default usage with no CPU access means the contents are
            // written through the device context rather than by mapping.
            _antialiasingConstants = _gd.Device.CreateBuffer(new BufferDescription(48,
                BindFlags.ConstantBuffer, ResourceUsage.Default, CpuAccessFlags.None,
                ResourceOptionFlags.None, 0));
        }
        catch
        {
            // If any step fails partway, cleanup goes to DisposeAntialiasing, and the rethrow
            // still passes the original error to the caller.
            DisposeAntialiasing();
            throw;
        }
    }
}
