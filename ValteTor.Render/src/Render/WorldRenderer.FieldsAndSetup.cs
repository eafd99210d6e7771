/*
 * Holds the renderer's long-lived state and the setup code that prepares chunk meshes before play.
 * The fields fall into three kinds: GPU resource caches keyed by chunk, string or id; scratch
 * lists and arrays kept across frames so drawing can refill them instead of allocating; and public
 * settings or telemetry the frame code reads and writes. Change tracking starts from values that
 * cannot match real data (NaN, -1, int.MinValue). The constructor keeps the graphics device and
 * builds the shared sky geometry from its atlas. Prewarm calls Sync repeatedly with a small build
 * budget, counting in-range dirty chunks before and after each call to report progress.
 */
using System.Diagnostics;
using System.Numerics;
using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Direct3D11;
using ValteTor.Common.Browser;
using ValteTor.Core;
using static ValteTor.Core.Simulation;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable
{
    /// <summary>
    /// Five texture slots; the view and the width and height arrays below share the same index, so
    /// slot i's texture, view and size stay together.
    /// </summary>
    readonly ID3D11Texture2D?[] _activityTex = new ID3D11Texture2D?[5];
    readonly ID3D11ShaderResourceView?[] _activitySrv = new ID3D11ShaderResourceView?[5];
    readonly int[] _activityW = new int[5], _activityH = new int[5];
    readonly List<AmbientLifePose> _ambientLife = new(64);
    bool _softEdgesEnabled = true;
    /// <summary>
    /// Defaults to on before any frame has set it.
    /// </summary>
    public bool FinishingPass { get; set; } = true;
    /// <summary>
    /// Stays "not-rendered" until a frame assigns a reason.
    /// </summary>
    public string AntialiasingFallbackReason { get; private set; } = "not-rendered";
    readonly ID3D11Buffer?[] _arcadeArenaVbs = new ID3D11Buffer?[2];
    /// <summary>
    /// Both score slots start at -1, a value that differs from any score of zero or more.
    /// </summary>
    readonly int[] _arcadeArenaCounts = new int[2], _arcadeArenaScores = [-1, -1];
    readonly Vector3[] _arcadeArenaOrigins = new Vector3[2], _arcadeArenaStations = new Vector3[2];
    readonly float[] _arcadeArenaYaws = new float[2];
    readonly bool[] _arcadeArenaFull = new bool[2], _arcadeArenaPermanent = new bool[2];
    /// <summary>
    /// Cache of hand preview vertices keyed by a string together with an int.
    /// </summary>
    readonly Dictionary<(string, int), Vertex[]> _partHandPreviews = new();
    readonly Dictionary<string, Vector3[]> _partGhostProfiles = new();
    readonly List<Vector3> _partGhostScratch = new();
    public string LastPartGhostId { get; private set; } = "";
    public bool CameraClearanceEnabled { get; set; } = true;
    readonly Dictionary<int, float> _cinematicModelReach = new();
    /// <summary>
    /// Starts Off, with full daylight in the next field.
    /// </summary>
    NativeChristmas.State _christmasState = NativeChristmas.State.Off;
    float _christmasDaylight = 1f;
    readonly List<ChristmasBulb> _christmasBulbs = [];
    readonly List<Vector3> _stringLamps = [];
    /// <summary>
    /// NaN compares unequal to every float, so an equality check against any real position fails
    /// until this is assigned.
    /// </summary>
    Vector3 _bulbsAt = new(float.NaN);
    /// <summary>
    /// Starting at -1 means a count or budget of zero or more never matches the initial value.
    /// </summary>
    int _bulbsLampCount = -1, _bulbsBudget = -1;
    readonly List<TownChurch> _townChurches = [];
    readonly List<Vertex> _churchDayVertices = [], _churchGlowVertices = [];   // reused per frame, no allocs
    readonly List<TownChurch> _churchNear = [];                                // nearest-towers pick, reused
    readonly NativeCinematicDetail _cinematicDetail = new();
    /// <summary>
    /// NaN is the initial value and is distinct from any real radius a caller sets.
    /// </summary>
    public float NativeCinematicShadowRadius { get; set; } = float.NaN;
    NativeCinematicModel[] _cinematicModels = [];
    NativeCinematicActor[] _cinematicActors = [];
    readonly HashSet<long> _cinematicHiddenParts = [];
    CinematicSlot[] _cinematicSlots = [];
    TownBatch[] _cinematicBatches = [];
    TownInstance[] _cinematicInstances = [];
    public double NativeCinematicSeconds { get; set; } = double.NaN;
    readonly List<CircuitDeviceVisualBox> _circuitDeviceDecorationScratch = new(64);
    readonly Dictionary<CircuitDeviceKind, int> _lastCircuitDeviceKinds = new();
    public string NativeCloudStatus { get; private set; } = "not-rendered";
    /// <summary>
    /// Maps each chunk to its GPU mesh entry; ChunkHasMesh reads it to decide whether a chunk can
    /// be drawn.
    /// </summary>
    readonly Dictionary<Chunk, Gpu> _mesh = new();
    readonly List<Vertex> _shadowScratch = new();
    readonly List<Vertex> _entScratch = new();
    readonly List<AmbientBoat> _ambientBoats = new();            // reused per frame, no allocation
    public int EntityCullMode = 2;
    public bool ShowFirstPersonHand = true;
    readonly List<HudVertex> _hudScratch = new();
    readonly List<HudVertex> _mmCache = new();   // minimap glyphs, reused whole while nothing has changed
    /// <summary>
    /// int.MinValue and -1 cannot equal a real position or zoom, so the first comparison with the
    /// cached minimap key always fails.
    /// </summary>
    int _mmPx = int.MinValue, _mmPz = int.MinValue, _mmZoom = -1;
    readonly List<Vertex> _skyScratch = new();
    readonly List<Vertex> _cloudScratch = new();
    /// <summary>
    /// Each entry pairs a distance with its mesh, so the list can be ordered by distance before
    /// drawing.
    /// </summary>
    readonly List<(float Dist, Gpu G)> _drawList = new();
    /// <summary>
    /// Four planes, each stored as a Vector4.
    /// </summary>
    readonly Vector4[] _frustum = new Vector4[4];
    public readonly List<string> LastNearSkips = new();   // near chunks the build budget made us skip (diagnostic only)
    public readonly List<string> RemeshLog = new();       // running trace: when/why each chunk was (re)built, and what faulted
    public bool FarClouds = true;                         // draw clouds past the greedy range (LOD)
    public bool FarBoats = true;                          // draw boats far away
    float _nearestBoatD2 = float.MaxValue;                // nearest boat to the camera in the last frame's draw pass
    public bool TightChunkBounds = true;                  // per-frame filled-extent AABB vs the chunk's full box; off = the legacy full-box cull for comparison
    public bool FarMeshLod = true;                        // far chunks drawn from a LOD mesh instead of full detail; off = legacy full-detail everywhere
    public long LastIdxOMid { get; private set; }         // index count the last frame submitted, mid/far sets (fill-rate telemetry)
    public long LastIdxOFar { get; private set; }
    public long LodRemeshes { get; private set; }         // mid-distance full/LOD1 remeshes this session
    public int LastLodChunks { get; private set; }        // how many live chunks the last LOD pass stood down (full mesh no longer needed)
    public Vector3 LastMeteorDir { get; private set; }
    /// <summary>
    /// Sets the cloud clock and the harness environment clock to the same value, so both stay in
    /// step.
    /// </summary>
    public void SetCloudTimeForHarness(float t) { _cloudTime = t; _harnessEnvironmentTime = t; }
    public BlockType LastHandCakeBlock { get; private set; }
    public int LastHandCakeVertices { get; private set; }
    public bool LastHandDrawn { get; private set; }
    public bool LastHandDepthIsolated { get; private set; }
    readonly List<Vertex> _partScratch = new();
    readonly List<Vertex> _handScratch = new();      // first-person held model, drawn through its own tiny matrix
    readonly Dictionary<BlockType, MeshData> _carriedCakeHandMeshes = new();
    readonly List<(float D2, Chunk c, Gpu g)> _build = new();   // unbuilt Dirty-chunk queue, reused every frame
    readonly List<Chunk> _dead = new();                        // GC list for evicted chunks, reused likewise
    /// <summary>
    /// Captures the mesher's static light-effects setting at construction time.
    /// </summary>
    bool _lastLightEffectsEnabled = ChunkMesher.LightEffectsEnabled;
    readonly List<Vertex> _crackScratch = new();
    readonly Vector3[] _hlBuf = new Vector3[24];   // 12 edges x 2 endpoints, reused every frame
    readonly Vector3[] _corner = new Vector3[8];   // 8 reusable cube corners (targeted-block outline)
    readonly ID3D11Texture2D?[] _splitTex = new ID3D11Texture2D?[5];
    readonly ID3D11ShaderResourceView?[] _splitSrv = new ID3D11ShaderResourceView?[5];
    readonly int[] _splitW = new int[5], _splitH = new int[5];
    readonly ID3D11Texture2D?[] _selectedTex = new ID3D11Texture2D?[5];
    readonly ID3D11ShaderResourceView?[] _selectedSrv = new ID3D11ShaderResourceView?[5];
    readonly int[] _selectedW = new int[5], _selectedH = new int[5];
    long _nativeLandVersion = -1;
    /// <summary>
    /// The queue beside this dictionary holds its keys in the order they were added.
    /// </summary>
    readonly Dictionary<int, Vertex[]> _selectedHandPreviews = new();
    readonly Queue<int> _selectedHandPreviewOrder = new();
    string _lastSelectedHandName = "";
    readonly List<Vertex> _glowVertices = new();
    readonly List<(Vector3 Centre, Vector3 Light, float Ground, int Building, int Instance)> _townLamps = new();
    readonly List<(float Distance, int Index)> _townLampOrder = new();
    /// <summary>
    /// A weak reference keeps track of a world without keeping that world alive.
    /// </summary>
    readonly WeakReference<World?> _nativeModelWorld = new(null);
    readonly Dictionary<string, NativeSurfaceGpu> _nativeSurfaces = new(StringComparer.Ordinal);
    readonly Dictionary<string, uint> _nativeModelSignatures = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps an int key to the set of surface names held under it.
    /// </summary>
    readonly Dictionary<int, HashSet<string>> _nativeSurfacePins = new();
    readonly List<(NativeSurfaceGpu Surface, TownInstance Instance)> _nativeSurfaceDraws = new();
    readonly HashSet<int> _nativeSeededSurfaceBuildings = new();
    readonly Dictionary<string, RealTownPack.Model[]> _nativeHighShells = new(StringComparer.Ordinal);
    CityWaterMap _nativeFineWater = new(2);
    CityWaterMap _nativeCoarseWater = new(16);
    readonly Dictionary<string, PlanetGpu> _planetGpu = new(StringComparer.Ordinal);
    readonly Dictionary<int, HashSet<string>> _planetViewerKeys = new();
    int _planetViewportWidth = 1920, _planetViewportHeight = 1080;
    readonly List<Vertex> _planetVertices = new(8192);
    readonly Dictionary<string, BrowserVisualMesh> _planetAssets = new(StringComparer.Ordinal);
    public bool PlanetaryDrawFar { get; set; } = true;
    public float PlanetaryGroundStudDistance { get; set; } = 80f;
    bool _planetarySpatialCulling = true;
    public bool PlanetaryDrawNearBlend { get; set; } = true;
    public bool PlanetaryDrawClouds { get; set; } = true;
    public bool PlanetaryOcclusionCulling { get; set; } = true;
    /// <summary>
    /// Occlusion state per key; the queue below holds the same objects in the order their queries
    /// were issued.
    /// </summary>
    readonly Dictionary<OcclusionKey, OcclusionState> _occlusion = new();
    readonly Queue<OcclusionState> _occlusionInFlight = new();   // the same state objects, in issue order
    readonly List<(OcclusionKey Key, Vector3 Minimum, Vector3 Maximum)> _occlusionCandidates = new();
    readonly List<(int Id, float Eff)> _occlusionAsked = new();
    readonly List<Vector3> _occlusionVertices = new();
    /// <summary>
    /// Prototype cache keyed by identity, kind and a low flag, so the low and full variants of one
    /// part are stored as separate entries.
    /// </summary>
    readonly Dictionary<(int Identity, int Kind, bool Low), PlanetPartPrototype> _planetPartPrototypes = new();
    readonly Dictionary<int, PlanetPartView> _planetPartViews = new();
    readonly Dictionary<string, ID3D11PixelShader> _postShaders = new();
    float _postFocusHint = 60f;
    public float NativeFocusStrength { get; set; } = float.NaN;
    public float NativeFocusDistance { get; set; } = float.NaN;
    public float NativeFocusBlend { get; set; } = 1f;
    public float NativeFocusHint { get; set; } = float.NaN;
    public Vector2 NativeFocusPoint { get; set; } = new(0.5f, 0.5f);
    public bool NativeAmbientOcclusion { get; set; } = true;
    public string NativePostFallbackReason { get; private set; } = "not-rendered";
    float _postDaylight = 1f;
    /// <summary>
    /// Starts timing when the renderer is constructed.
    /// </summary>
    readonly Stopwatch _nativeLookClock = Stopwatch.StartNew();
    public double NativeAnimationSeconds { get; set; } = double.NaN;
    /// <summary>
    /// Array.Empty returns a shared empty array, so these town arrays cost nothing until they are
    /// replaced with sized ones.
    /// </summary>
    TownRange[] _townRanges = Array.Empty<TownRange>();
    (Vector3 Min, Vector3 Max)[] _townBounds = Array.Empty<(Vector3, Vector3)>();
    (Vector3 Min, Vector3 Max)[] _townOcclusionBounds = Array.Empty<(Vector3, Vector3)>();
    byte[] _townLevels = Array.Empty<byte>();
    float[] _townDistances = Array.Empty<float>();
    /// <summary>
    /// Starts true, so the town pack is marked as needing work before the first frame.
    /// </summary>
    bool _townPackDirty = true;
    TownInstance[] _townVisible = Array.Empty<TownInstance>();
    int[] _townShellOf = Array.Empty<int>();
    TownShell[] _townShells = Array.Empty<TownShell>();
    TownBatch[] _townBatches = Array.Empty<TownBatch>();
    TownBatch[] _townFigureBatches = Array.Empty<TownBatch>();
    TownInstance[] _townFigureData = Array.Empty<TownInstance>();
    TownInstance[] _townStandInData = Array.Empty<TownInstance>();
    readonly Dictionary<int, (Matrix4x4 World, Vector3 WorldCentre, float WorldYaw, float Phase, bool Fade)> _townVehiclePoses = new();
    readonly HashSet<int> _townRotorRunning = new();
    public float RealTownVehicleDistance { get; set; } = 160f;
    public float RealTownFlyerDistance { get; set; } = 500f;
    public float RealTownLifeDistance { get; set; } = 110f;
    readonly Dictionary<int, int> _townLifeFlags = new();
    readonly Dictionary<int, (float X, float Z)> _townLifeGaits = new();
    TownFigureSlot[] _townFigureSlots = Array.Empty<TownFigureSlot>();
    (Vector3 Centre, Vector2[] Offsets, float Amp, int Channel)?[] _townStrolls =
        Array.Empty<(Vector3, Vector2[], float, int)?>();
    bool[] _townDolls = Array.Empty<bool>();
    RealTownPack.FigureWalkingRig[] _townWalkingRigs = Array.Empty<RealTownPack.FigureWalkingRig>();
    float[] _townStrollDistances = Array.Empty<float>();
    float[] _townWalkingLifts = Array.Empty<float>();
    TownInstance[] _townInstanceData = Array.Empty<TownInstance>();
    TownDoorSlot[] _townDoorSlots = Array.Empty<TownDoorSlot>();
    /// <summary>
    /// -1 differs from any door revision of zero or more, so the first comparison reports a change.
    /// </summary>
    int _townDoorRevision = -1;
    Dictionary<long, int> _townPartSlots = new();
    TownInstance[] _townInstanceOriginal = Array.Empty<TownInstance>();
    bool[] _townSlotHidden = Array.Empty<bool>();
    bool[] _townInterior = Array.Empty<bool>();
    readonly HashSet<long> _townHiddenParts = new();
    /// <summary>
    /// Same sentinel scheme as the door revision, applied to part revisions.
    /// </summary>
    int _townPartRevision = -1;
    readonly List<(ID3D11Buffer Vb, ID3D11Buffer Ib, int Count, Vector3 Min, Vector3 Max)> _townShadowCasters = new();
    /// <summary>
    /// int.MinValue serves as the "no seed yet" value, so any real seed compares unequal to it.
    /// </summary>
    int _townWorldSeed = int.MinValue;
    BrickRealTownPlan.Building[] _townPlan = Array.Empty<BrickRealTownPlan.Building>();
    readonly Dictionary<(int Asset, bool Glow), int> _townBatchOf = new();
    public float RealTownStudDistance { get; set; } = 32f;
    public float RealTownDetailDistance { get; set; } = 60f;
    /// <summary>
    /// Two ascending distances, one per shell level.
    /// </summary>
    public float[] RealTownShellLevelDistances { get; set; } = { 200f, 480f };
    public float RealTownLodBias { get; set; } = float.NaN;
    float _townLodBias = 1f;
    /// <summary>The real-town level-of-detail factor the last frame used.</summary>
    public float ActiveRealTownLodBias => _townLodBias;
    /// <summary>Called with a stage name as each preparation step ends: a new world edition, a planetary prewarm.</summary>
    public Action<string>? PreparationProgress { get; set; }
    public bool RealTownCulling { get; set; } = true;
    public float RealTownDrawDistance { get; set; } = 1400f;
    int[] _townFigureStamp = Array.Empty<int>();
    int[] _townPoseStamp = Array.Empty<int>();
    byte[] _townFigureState = Array.Empty<byte>();
    int[] _townSlotBuilding = Array.Empty<int>();
    int[] _townVehicleStamp = Array.Empty<int>();
    short[] _townSlotVehicle = Array.Empty<short>();
    bool[] _townVehicleShown = Array.Empty<bool>();
    float[] _townFigurePoses = Array.Empty<float>();                 // reused every frame
    (Vector2 Offset, float Gait, bool Walking)[] _townStrollPoses =
        Array.Empty<(Vector2, float, bool)>();
    readonly Dictionary<int, Vector2> _townSticks = new();
    int _townRideKey = -1;
    float[] _townDoorProgress = Array.Empty<float>();
    readonly Vector4[] _townPlanes = new Vector4[4];                 // shared frustum-plane scratch
    TownInstance[] _townLodScratch = Array.Empty<TownInstance>();    // reused compacting buffer for the per-batch, per-level writes
    readonly Vector4[] _townUnitPlanes = new Vector4[4];
    /// <summary>
    /// NaN eye position fails any equality test against a real eye, so the first packing never
    /// counts as up to date.
    /// </summary>
    Vector3 _townPackedEye = new(float.NaN);
    bool[] _townStudNear = Array.Empty<bool>();
    public bool RealTownOcclusionCulling { get; set; } = true;
    bool[] _townOccluded = Array.Empty<bool>();
    readonly WeakReference<World?> _townPlacedWorld = new(null);
    /// <summary>
    /// Each starts at a value no real revision, town index or count matches.
    /// </summary>
    int _townPlacedRevision = -1, _townPlacedTown = int.MinValue, _townPlacedModels = -1,
        _townPlacedPaletteRevision = -1;
    Vector3[] _townPlacedCentres = Array.Empty<Vector3>();
    readonly Dictionary<long, StorySource> _townStorySources = new();
    readonly HashSet<long> _townStoryAssignedSources = new();
    readonly HashSet<int> _townStoryAssignedVehicles = new();
    readonly HashSet<int> _townStoryAssignedFigures = new();
    readonly Dictionary<int, (TownStoryFigurePose Pose, Matrix4x4 World, Vector3 Centre)> _townStoryFigures = new();
    readonly Dictionary<int, TownStoryFigurePose> _townStoryVehicleActions = new();
    readonly List<TownStoryFigurePose> _townStoryCapture = new(64);
    readonly List<StoryPropSource> _townStoryPropSources = new();
    readonly Dictionary<(long Anchor, int Kind), int> _townStoryPropIds = new();
    readonly Dictionary<long, int> _townStoryPropParts = new();
    readonly List<TownStoryPropPose> _townStoryPropCapture = new(16);
    StoryPropRender[] _townStoryPropRenders = Array.Empty<StoryPropRender>();
    /// <summary>
    /// Milliseconds since system start, captured once when the renderer is built.
    /// </summary>
    readonly long _sceneAnimationEpoch = Environment.TickCount64;
    readonly Dictionary<int, NativeSunView> _sunViews = new();
    readonly List<(float Distance, NativeSunCaster Mode)> _sunCasters = new();   // reused per frame, preference order
    readonly Dictionary<int, HashSet<int>> _townShellViewKeys = new();
    public bool NativeReversedDepth { get; set; } = true;

    /// <summary>
    /// Keeps the device for every later resource call and builds the sky geometry from that
    /// device's atlas.
    /// </summary>
    public WorldRenderer(GraphicsDevice gd)
    {
        _gd = gd;
        _sharedSky = new SceneSkyGeometry(_gd.Atlas);
    }

    /// <summary>
    /// Creates a default-usage vertex buffer with no CPU access, so its contents are uploaded when
    /// it is created and the CPU cannot map it. The byte size is passed separately from the data,
    /// so callers must keep it consistent with the array.
    /// </summary>
    ID3D11Buffer Vb<T>(T[] data, int bytes) where T : unmanaged =>
        _gd.Device.CreateBuffer<T>(data, new BufferDescription((uint)bytes, BindFlags.VertexBuffer,
            ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.None, 0));

    /// <summary>
    /// Index buffers use 32-bit indices, and the size comes from the array: 36 indices take 36 × 4
    /// = 144 bytes.
    /// </summary>
    ID3D11Buffer Ib(uint[] data) =>
        _gd.Device.CreateBuffer<uint>(data, new BufferDescription((uint)(data.Length * sizeof(uint)), BindFlags.IndexBuffer,
            ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.None, 0));

    /// <summary>
    /// True only when the chunk under the point exists, is not dirty, has a GPU entry and has at
    /// least one non-zero index count in CountO or CountB.
    /// </summary>
    public bool ChunkHasMesh(World w, float bx, float bz)
    {
        // Floor rather than truncation keeps negative coordinates correct: bx = -1 gives
        // floor(-0.0625) = -1, chunk -1, where a cast alone would give chunk 0.
        var c = w.ChunkAt((int)MathF.Floor(bx / 16f), (int)MathF.Floor(bz / 16f));
        return c is not null && !c.Dirty && _mesh.TryGetValue(c, out var g) && (g.CountO > 0 || g.CountB > 0);
    }

    /// <summary>
    /// Passes int.MaxValue where the stepped overload passes perStep, so this single Sync call gets
    /// no practical build limit.
    /// </summary>
    public void Prewarm(World w, Vector3 eye, float far) => Sync(w, eye, far, int.MaxValue, default);

    public void Prewarm(World w, Vector3 eye, float far, Action<float>? onProgress)
    {
        // With no callback, the stepped loop buys nothing, so it falls back to one unlimited Sync.
        if (onProgress == null)
        {
            Sync(w, eye, far, int.MaxValue, default);
            return;
        }
        // Adds the build margin to the draw distance and squares it, so the chunk test below can
        // compare squared distances without a square root.
        float reach = far + ChunkBuildMargin(w);
        float buildR2 = reach * reach;

        // Counts dirty chunks whose centre (origin + 8 on each axis) lies within reach, measured
        // only across X and Z, so height plays no part.
        int Remaining()
        {
            int n = 0;
            foreach (var c in w.Chunks)
            {
                if (!c.Dirty) continue;
                float dx = c.OriginX + 8f - eye.X, dz = c.OriginZ + 8f - eye.Z;
                if (dx * dx + dz * dz <= buildR2) n++;
            }
            return n;
        }

        int total = Remaining();
        // With nothing to build, progress jumps straight to complete.
        if (total <= 0)
        {
            onProgress(1f);
            return;
        }
        // Each step builds at least 6 chunks, otherwise about a twentieth of the total. With 50
        // chunks, 50 / 20 = 2, so 6 is used; with 400 chunks each step allows 20, which gives
        // roughly 20 steps.
        int perStep = Math.Max(6, total / 20);
        // Caps the loop at 10000 passes whatever Sync does.
        int guard = 0;
        while (guard++ < 10000)
        {
            // Recounts before each step, because the count can change between steps.
            int before = Remaining();
            if (before <= 0) break;
            Sync(w, eye, far, perStep, default);
            int after = Remaining();
            // Progress is the share of the first total already built: with 400 total and 300 left
            // it reports 0.25. The value is capped at 0.999 so that 1 only arrives from the final
            // call.
            onProgress(Math.Clamp(1f - (float)after / total, 0f, 0.999f));
            // A step that leaves the count unchanged or higher ends the loop, so it cannot spin on
            // chunks that Sync does not build.
            if (after >= before) break;   // no progress this step
        }
        // Runs after every exit from the loop, so the callback always ends on 1 even when the loop
        // stopped early.
        onProgress(1f);
    }
}
