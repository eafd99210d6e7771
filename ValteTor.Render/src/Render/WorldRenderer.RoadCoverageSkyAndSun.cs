/*
 * Prepares and draws several world-rendering extras: town story props, a cached road backdrop
 * mesh, a road-coverage mask texture, a sky gradient and the per-frame sun shadow setup. Story
 * props are measured from their model instances once and indexed by several keys, and
 * StoryPropBlend moves each one between a held and a placed transform. The road backdrop and road
 * mask are rebuilt only when the town's street map object, or the road paint, changes, and both
 * apply only to an earth town. PrepareWorldEdition throws away every mesh, cache and preview built
 * against the old atlas. BeginSunLighting must run before casters are gathered through
 * AddSunCaster, because it picks the shadow budget, the shadow view and the sun constants that the
 * sky gradient then reads.
 */
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using ValteTor.Common.Browser;
using ValteTor.Core;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace ValteTor.Render;

/// <summary>Draws the voxel world (solid pass, then a blended water pass) and the wireframe highlight.</summary>
public sealed partial class WorldRenderer : IDisposable
{
    /// <summary>
    /// Each prop source is skipped if its building index is out of range, the building sits on
    /// another body, or the pack has no model for it; otherwise it gets an id equal to its position
    /// in _townStoryPropSources.
    /// </summary>
    private void PrepareTownStoryProps(Simulation sim, RealTownPack pack, PlanetaryLegacyTerrain legacy) {
        foreach (var source in sim.World.TownStoryPropSources) {
            var buildingIndex = source.Owner.Building;
            if (buildingIndex is < 0 || buildingIndex >= BrickRealTownPlan.Buildings.Length)
                continue;
            var building = BrickRealTownPlan.Buildings[buildingIndex];
            if (BrickRealTownPlan.BodyOf(building) != _townBody || !pack.Models.TryGetValue(building.Model, out var model))
                continue;
            // Seeded with opposite extremes so the first transformed corner replaces both; if no
            // instance index is valid they stay untouched and the check below skips the source.
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            foreach (var instanceIndex in source.Instances) {
                if (instanceIndex < 0 || instanceIndex >= model.Instances.Length)
                    continue;
                var instance = model.Instances[instanceIndex];
                var part = pack.Parts[instance.Part];
                // The three low bits of i choose the min or max of each axis, so the eight values
                // cover every box corner; for example i = 5 (binary 101) gives Max.X, Min.Y,
                // Max.Z.
                for (var i = 0; i < 8; i++) {
                    var local = new Vector3((i & 1) == 0 ? part.Min.X : part.Max.X,
                        (i & 2) == 0 ? part.Min.Y : part.Max.Y,
                        (i & 4) == 0 ? part.Min.Z : part.Max.Z);
                    var point = Vector3.Transform(local, instance.Transform);
                    min = Vector3.Min(min, point);
                    max = Vector3.Max(max, point);
                }
            }
            if (min.X == float.MaxValue)
                continue;
            var anchor = legacy.ToGlobal(_townBody, BrickRealTownPlan.WorldPosition(building));
            // System.Numerics uses row vectors, so the Y rotation by minus QuarterTurns × 90° is
            // applied before the move to the anchor, which is expressed relative to _townAnchor.
            var placed = Matrix4x4.CreateRotationY(-building.QuarterTurns * MathF.PI * 0.5f)
                         * Matrix4x4.CreateTranslation(anchor.RelativeTo(_townAnchor));
            var id = _townStoryPropSources.Count;
            // The stored pivot is the box centre in X and Z but its lowest Y, so the prop's base
            // is the reference point.
            _townStoryPropSources.Add(new(source, new((min.X + max.X) * 0.5f, min.Y, (min.Z + max.Z) * 0.5f), placed));
            _townStoryPropIds[(source.Owner.Key, source.PropIndex)] = id;
            foreach (var instanceIndex in source.Instances)
                _townStoryPropParts[((long)buildingIndex << 24) | (uint)instanceIndex] = id;
        }
        // Sized after all sources are registered, so every id handed out above indexes this array
        // directly.
        _townStoryPropRenders = new StoryPropRender[_townStoryPropSources.Count];
    }
    /// <summary>
    /// Phase maps to a 0..1 weight toward the placed transform: Placed is 1, Fetching falls from 1
    /// to 0 as progress rises, Placing rises from 0 to 1, and any other phase stays held. The
    /// weight is smoothstepped, so Placing at progress 0.25 gives 0.0625 × 2.5 = 0.15625, and the
    /// matrices are blended element by element.
    /// </summary>
    private static Matrix4x4 StoryPropBlend(Matrix4x4 held, Matrix4x4 placed, TownStoryPropPhase phase, float progress) {
        var time = phase switch {
            TownStoryPropPhase.Placed => 1,
            TownStoryPropPhase.Fetching => 1 - progress,
            TownStoryPropPhase.Placing => progress,
            _ => 0,
        };
        time = Math.Clamp(time, 0, 1);
        var eased = time * time * (3 - 2 * time);
        return Matrix4x4.Lerp(held, placed, eased);
    }
    /// <summary>
    /// Counts triangles as index count divided by three.
    /// </summary>
    public int NativeRoadBackdropTriangles => _nativeRoadBackdrop is null ? 0 : _nativeRoadBackdrop.Indices.Length / 3;
    /// <summary>
    /// Adds the road backdrop to a planetary capture. The mesh is rebuilt only when the street map
    /// reference or the road paint changes, and each rebuild bumps the version. An empty geometry
    /// leaves the backdrop null, and the capture is then returned unchanged.
    /// </summary>
    private PlanetaryCapture WithNativeRoadBackdrop(PlanetaryCapture capture)
    {
        var planetary = capture.Planetary;
        var town = planetary.RealTown;
        var roadMap = town?.Body == "earth" ? town.StreetMap : null;
        var paint = NativeWorldPresentation.Current.RoadPaint;
        // Reference equality: a new map object triggers a rebuild even if its content matches the
        // old one.
        if (!ReferenceEquals(roadMap, _nativeRoadBackdropSource) || paint != _nativeRoadBackdropPaint) {
            _nativeRoadBackdropSource = roadMap;
            _nativeRoadBackdropPaint = paint;
            _nativeRoadBackdrop = null;
            if (roadMap is not null) {
                var geometry = NativeCityRoadBackdrop.Build(roadMap, swatch => TownSwatch(swatch), paint.X, paint.Y);
                if (geometry.Indices.Length != 0)
                    _nativeRoadBackdrop = new(NativeRoadBackdropKey, ++_nativeRoadBackdropVersion,
                        (double[])town!.Anchor.Clone(), geometry.Vertices, geometry.Indices, false, true) {
                        Atmospheric = true
                    };
            }
        }
        if (_nativeRoadBackdrop is null)
            return capture;
        var meshes = planetary.Meshes;
        // The mesh is appended only when the GPU cache lacks this key at the current version, so
        // an unchanged backdrop is not sent again, while its key is still listed every frame.
        if (!_planetGpu.TryGetValue(NativeRoadBackdropKey, out var current) || current.Version != _nativeRoadBackdrop.Version)
            meshes = meshes.Append(_nativeRoadBackdrop).ToArray();
        return capture with {
            Planetary = planetary with {
                Keys = planetary.Keys.Append(NativeRoadBackdropKey).ToArray(),
                Meshes = meshes
            }
        };
    }
    public long NativeRoadMaskBytes => _nativeRoadMask?.Pixels.LongLength ?? 0;
    /// <summary>
    /// Rebuilds the road mask texture only when the street map object changes; a null or non-earth
    /// town clears it.
    /// </summary>
    private void UpdateNativeRoadCoverage(BrowserRealTown town)
    {
        var roadMap = town?.Body == "earth" ? town.StreetMap : null;
        if (ReferenceEquals(roadMap, _nativeRoadSource))
            return;
        // Slot 13 is unbound before the old view is released, so the pipeline does not keep a
        // disposed view bound.
        _gd.Ctx.PSSetShaderResource(13, null);
        DisposeNativeRoadCoverage();
        // The source is recorded before the build, so a null mask is not retried until the street
        // map changes.
        _nativeRoadSource = roadMap;
        if (roadMap is null)
            return;
        var mask = NativeCityRoadMask.Build(roadMap, 1536);
        if (mask is null)
            return;
        // The pixel array is pinned so its address stays fixed while the immutable texture copies
        // it; the row pitch is width × 4 bytes for RGBA8.
        var pixels = GCHandle.Alloc(mask.Pixels, GCHandleType.Pinned);
        try {
            _nativeRoadTexture = _gd.Device.CreateTexture2D(new Texture2DDescription {
                Width = (uint)mask.Width,
                Height = (uint)mask.Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.R8G8B8A8_UNorm,
                SampleDescription = new(1, 0),
                Usage = ResourceUsage.Immutable,
                BindFlags = BindFlags.ShaderResource
            }, new[] { new SubresourceData(pixels.AddrOfPinnedObject(), (uint)(mask.Width * 4)) });
            _nativeRoadView = _gd.Device.CreateShaderResourceView(_nativeRoadTexture);
            _nativeRoadMask = mask;
            _nativeRoadAnchor = new(town!.Anchor[0], town.Anchor[1], town.Anchor[2]);
        }
        finally {
            pixels.Free();
        }
    }
    /// <summary>
    /// Clearing the source as well lets the next UpdateNativeRoadCoverage treat any non-null street
    /// map as new.
    /// </summary>
    private void DisposeNativeRoadCoverage()
    {
        _nativeRoadView?.Dispose();
        _nativeRoadTexture?.Dispose();
        _nativeRoadTexture = null;
        _nativeRoadView = null;
        _nativeRoadMask = null;
        _nativeRoadSource = null;
    }

    public void PrepareWorldEdition(Simulation sim) => PrepareWorldEdition(sim.Edition);

    /// <summary>
    /// Does nothing unless EnsureAtlasEdition reports that the atlas edition changed. It then marks
    /// every chunk dirty and frees its mesh so chunks are rebuilt against the new atlas, drops the
    /// planetary state and cached hand and ghost previews, and recreates the shared sky with the
    /// new atlas.
    /// </summary>
    private void PrepareWorldEdition(WorldEdition edition)
    {
        if (!_gd.EnsureAtlasEdition(edition))
            return;
        foreach (var pair in _mesh) {
            pair.Key.Dirty = true;
            pair.Value.Free();
        }
        _mesh.Clear();
        _skirt?.Dispose();
        _skirt = null;
        DisposePlanetary();
        _planetRuntime = null;
        _planetCapture = null;
        _planetLegacyCapture = null;
        _planetAssets.Clear();
        _sharedScene = null;
        _sharedSky = new(_gd.Atlas);
        _carriedCakeHandMeshes.Clear();
        _minifigureHandMesh = null;
        _selectedHandPreviews.Clear();
        _selectedHandPreviewOrder.Clear();
        _partHandPreviews.Clear();
        _partGhostProfiles.Clear();
        _partGhostKey = default;
        _partGhostCount = 0;
        PreparationProgress?.Invoke("edition " + WorldEditions.Name(edition));
    }

    /// <summary>
    /// Created lazily on first use; each read sets TimeSeconds from milliseconds since
    /// _sceneAnimationEpoch, so 2500 ms gives 2.5 s.
    /// </summary>
    private SceneGeometryWriter SharedScene {
        get {
            _sharedScene ??= new(_gd.Atlas, _entScratch, null, null);
            _sharedScene.TimeSeconds = (Environment.TickCount64 - _sceneAnimationEpoch) * 0.001f;
            return _sharedScene;
        }
    }
    private void EmitSharedSimonActivity(Simulation sim, Vector3 eye, float far) =>
        SharedScene.EmitSharedSimonActivity(sim, eye, far);

    /// <summary>
    /// Compiles once. Any failure sets _skyGradientFailed so later frames stop retrying, and frees
    /// whichever shader was made; a null _skyGradientVs then means the sky is not drawn.
    /// </summary>
    private void EnsureSkyGradientShaders() {
        if (_skyGradientVs is not null || _skyGradientFailed)
            return;
        try {
            _skyGradientVs = _gd.Device.CreateVertexShader(CompileSkyGradient("VS", "vs_4_0"));
            _skyGradientPs = _gd.Device.CreatePixelShader(CompileSkyGradient("PS", "ps_4_0"));
            _skyGradientConstants = _gd.Device.CreateBuffer(new BufferDescription(
                (uint)Marshal.SizeOf<SkyGradientConstants>(), BindFlags.ConstantBuffer, ResourceUsage.Default));
        }
        catch {
            _skyGradientFailed = true;
            _skyGradientVs?.Dispose();
            _skyGradientVs = null;
            _skyGradientPs?.Dispose();
            _skyGradientPs = null;
        }
    }
    /// <summary>
    /// Runs only for brick-part editions, space at 0.5 or less, and when LOOK_NOSKY is not "1". Sun
    /// elevation is its dot with the world up: brightness smoothsteps over 0..0.35 (elevation 0.175
    /// gives 0.5), and occlusion rises from elevation −0.08 down to −0.33. The zenith colour fades
    /// from night to day by brightness, toward an overcast blue by up to 70%, then toward a dimmed
    /// sky colour by occlusion.
    /// </summary>
    internal unsafe void DrawSkyGradient(Camera camera, float aspect, float[] sky, float[] fog,
        float space, float dayLight, float overcast) {
        if (!WorldEditions.UsesBrickParts(_gd.Atlas.Edition) || space > 0.5f || Environment.GetEnvironmentVariable("LOOK_NOSKY") == "1")
            return;
        EnsureSkyGradientShaders();
        if (_skyGradientVs is null)
            return;
        var sun = _sunConstants.Direction;
        var worldUp = new Vector3(_sunConstants.Up.X, _sunConstants.Up.Y, _sunConstants.Up.Z);
        var sunDirection = new Vector3(sun.X, sun.Y, sun.Z);
        var elevation = Vector3.Dot(sunDirection, worldUp);
        var brightness = Math.Clamp(elevation / 0.35f, 0f, 1f);
        brightness = brightness * brightness * (3f - 2f * brightness);
        var occlusion = Math.Clamp((-elevation - 0.08f) / 0.25f, 0f, 1f);
        occlusion = occlusion * occlusion * (3f - 2f * occlusion);
        var horizon = new Vector3(fog[0], fog[1], fog[2]);
        var dayZenith = new Vector3(0.10f, 0.31f, 0.80f);
        var zenith = Vector3.Lerp(new Vector3(0.32f, 0.26f, 0.6f), dayZenith, brightness);
        zenith = Vector3.Lerp(zenith, new Vector3(0.38f, 0.53f, 0.76f) * (0.5f + 0.5f * brightness), overcast * 0.7f);
        zenith = Vector3.Lerp(zenith, new Vector3(sky[0] * 0.6f, sky[1] * 0.6f, sky[2] * 0.8f), occlusion);
        var forward = camera.Forward;
        var right = camera.Right;
        // Right and Up are later scaled by the tangent of half the vertical field of view (Right
        // also by aspect), which are the frustum half-extents at unit distance.
        var up = Vector3.Normalize(Vector3.Cross(forward, right));
        var tan = MathF.Tan(camera.FovY * 0.5f);
        var context = _gd.Ctx;
        var constants = new SkyGradientConstants {
            Right = new Vector4(right * tan * aspect, 0),
            Up = new Vector4(up * tan, 0),
            Forward = new Vector4(forward, 0),
            SunDir = new Vector4(sunDirection, Math.Clamp(sun.W * dayLight * (1f - space * 2f)
                * (1f - 0.75f * overcast), 0f, 1f)),
            WorldUp = new Vector4(Vector3.Normalize(worldUp), 0),
            Horizon = new Vector4(horizon, 1),
            Zenith = new Vector4(zenith, 1),
            GlowColour = new Vector4(Vector3.Lerp(
                new Vector3(1.0f, 0.72f, 0.42f), new Vector3(1.0f, 0.92f, 0.72f), brightness), 1f)
        };
        // No input layout is needed because the vertices carry no buffer data; culling and depth
        // are off, so the triangle covers the screen behind everything.
        context.IASetInputLayout(null);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.RSSetState(_gd.RasterNoCull);
        context.OMSetDepthStencilState(_gd.DepthOff);
        context.OMSetBlendState(_gd.BlendOpaque);
        context.VSSetShader(_skyGradientVs);
        context.PSSetShader(_skyGradientPs);
        context.UpdateSubresource(_skyGradientConstants, 0, null, (nint)(&constants), 0, 0);
        context.PSSetConstantBuffer(3, _skyGradientConstants);
        // Three hardware-generated vertices; no per-frame buffer allocation.
        context.Draw(3, 0);
        // Restores the world layout and opaque world shaders for the draws that follow.
        context.IASetInputLayout(_gd.WorldLayout);
        context.VSSetShader(_gd.WorldVS);
        context.PSSetShader(_gd.WorldPSOpaque);
    }
    private void DisposeSkyGradient() {
        _skyGradientConstants?.Dispose();
        _skyGradientConstants = null;
        _skyGradientPs?.Dispose();
        _skyGradientPs = null;
        _skyGradientVs?.Dispose();
        _skyGradientVs = null;
    }

    public int LastDynamicCityLights => (int)_cityLights.Info.X;
    /// <summary>
    /// Dynamic city lights are enabled only for the Brick edition with light effects on and a
    /// graphics preset above zero.
    /// </summary>
    private void SetCityLighting(Simulation sim, float[] packet, PlanetVector origin) {
        _cityLightOrigin = origin;
        _cityLights = NativeCityLighting.Pack(packet,
            sim.Edition == WorldEdition.Brick && ChunkMesher.LightEffectsEnabled && sim.GraphicsPresetSel > 0);
    }

    public long SunShadowTextureBytes => _sunViews.Values.Sum(view => view.Budget.TextureBytes);
    public int LastSunShadowCasters { get; private set; }
    public long LastSunShadowTriangles { get; private set; }
    public bool LastSunShadowUpdated { get; private set; }
    public int SunShadowMapSize => _sunCurrent?.Budget.Size ?? 0;
    public bool SunShadowReady => _sunCurrent?.Ready ?? false;
    public bool SunShadowComparisonFiltered =>
        SunShadowReady && _gd.SupportsShadowComparison;
    public double LastSunShadowSubmitMilliseconds { get; private set; }
    public int LastSunScatterSteps => _sunCurrent?.Budget.ScatterSteps ?? 0;
    public double LastSunFocusDistance { get; private set; }
    public float LastSunFocusShift { get; private set; }
    public float SunShadowRadius => _sunCurrent?.Budget.Radius ?? 0;
    /// <summary>
    /// Resets the per-frame sun statistics, then picks a shadow budget from the preset, the number
    /// of active local players (slots 1 to 4) and whether shadows are visible at all. Wetness cuts
    /// shadow strength by up to 55%. A photo or city framing, and then a finite cinematic radius
    /// clamped to 32..640, can override the radius.
    /// </summary>
    private NativeSunBudget BeginSunLighting(Simulation sim, int local,
        Vector3 sun, Vector3 up, float daylight,
        Vector3 forward = default, float fov = 0, float aspect = 1) {
        LastSunShadowCasters = 0;
        LastSunShadowTriangles = 0;
        LastSunShadowUpdated = false;
        LastSunShadowSubmitMilliseconds = 0;
        LastSunFocusDistance = 0;
        var humanCount = Enumerable.Range(1, 4).Count(sim.IsLocalPlayerActive);
        var wetness = SceneAtmosphere.Wetness(sim);
        var presentation = NativeWorldPresentation.Current;
        if (sim.Edition == WorldEdition.Brick && presentation.Enabled)
            sun = NativeWorldPresentation.LowerSun(sun, up, presentation.SunHeight);
        var shadowVisible = NativeSunLighting.SolarAmount(sun, up, daylight)
                            * (1f - 0.55f * wetness);
        var budget = NativeSunLighting.Budget(sim.GraphicsPresetSel, humanCount,
            WorldEditions.UsesBrickParts(sim.Edition) && ChunkMesher.LightEffectsEnabled
            && shadowVisible > 0.005f);
        LastSunFocusShift = 0;
        if (budget.Size > 0 && (NativePhotoMode || sim.CityEngaged) && fov > 0) {
            // Pitch is positive when the camera looks down, since it negates the dot of the
            // forward direction with up.
            var pitch = MathF.Asin(Math.Clamp(-Vector3.Dot(
                NativeSunLighting.Direction(forward), NativeSunLighting.Direction(up)), -1, 1));
            var frame = NativeSunLighting.PhotoFrame(_postFocusHint, pitch, fov, aspect, sim.GraphicsPresetSel);
            if (frame.Distance > 0) {
                budget = budget with { Radius = frame.Distance };
                LastSunFocusShift = frame.Shift;
            }
        }
        // Slot 2 is unbound before any shadow view can be disposed below.
        _gd.Ctx.PSSetShaderResource(2, null);
        if (budget.Size > 0 && float.IsFinite(NativeCinematicShadowRadius))
            budget = budget with { Radius = Math.Clamp(NativeCinematicShadowRadius, 32f, 640f) };
        // Views for inactive player slots, or whose map size differs from the new budget, are
        // freed so they can be recreated at the right size.
        foreach (var slot in _sunViews.Keys.Where(slot =>
                     !sim.IsLocalPlayerActive(slot) || _sunViews[slot].Budget.Size != budget.Size).ToArray()) {
            _sunViews[slot].Dispose();
            _sunViews.Remove(slot);
        }
        _sunCurrent = null;
        _sunConstants = new NativeSunConstants {
            Direction = new Vector4(
                NativeSunLighting.Direction(sun), shadowVisible),
            Up = new Vector4(NativeSunLighting.Direction(up), 0),
            Material = NativeSunLighting.Material(
                daylight,
                WorldEditions.UsesBrickParts(sim.Edition)
                && ChunkMesher.LightEffectsEnabled && sim.GraphicsPresetSel > 0,
                wetness)
        };
        // With no shadow map, lighting is bound without shadows and _sunCurrent stays null.
        if (budget.Size == 0) {
            BindSunLighting(PlanetVector.Zero, false, true, true);
            return budget;
        }
        if (!_sunViews.TryGetValue(local, out var view)) {
            view = new() { Budget = budget };
            try {
                // A typeless 32-bit format lets the same texture serve as a D32 depth target and
                // as an R32 shader resource.
                view.Texture = _gd.Device.CreateTexture2D(new Texture2DDescription {
                    Width = (uint)budget.Size, Height = (uint)budget.Size,
                    MipLevels = 1, ArraySize = 1,
                    Format = Format.R32_Typeless,
                    SampleDescription = new(1, 0),
                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.DepthStencil | BindFlags.ShaderResource
                });
                view.Depth = _gd.Device.CreateDepthStencilView(view.Texture,
                    new(DepthStencilViewDimension.Texture2D, Format.D32_Float));
                view.Resource = _gd.Device.CreateShaderResourceView(view.Texture,
                    new ShaderResourceViewDescription(ShaderResourceViewDimension.Texture2D, Format.R32_Float, 0, 1));
                _sunViews.Add(local, view);
            }
            catch {
                // Partly created views are released before the exception is passed on, so nothing
                // is stored half-built.
                view.Dispose();
                throw;
            }
        }
        view.SetBudget(budget);
        _sunCurrent = view;
        return budget;
    }
    /// <summary>
    /// Casters with no geometry are ignored. The squared distance from the eye (the origin after
    /// re-anchoring) to the caster's box is compared with radius squared: with radius 100, a box 80
    /// away (6400 &lt; 10000) is kept together with its distance.
    /// </summary>
    private void AddSunCaster(NativeSunCaster caster, PlanetVector eye, float radius) {
        if (caster.Count == 0 || caster.Vertices is null || caster.Indices is null)
            return;
        var anchor = caster.Anchor.RelativeTo(eye);
        var distance = NativeSunLighting.DistanceSquared(Vector3.Zero,
            caster.Minimum + anchor, caster.Maximum + anchor);
        if (distance < radius * radius)
            _sunCasters.Add((distance, caster));
    }
}
