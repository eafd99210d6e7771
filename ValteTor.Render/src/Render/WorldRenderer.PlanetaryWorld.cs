/*
 * Renders the planetary world for one local viewer per frame. CapturePlanetary builds a visual
 * snapshot. RetainPlanetMeshes turns that snapshot's meshes into GPU buffers that all viewers
 * share. RenderPlanetaryWorld then draws the sky, opaque far terrain, blended far terrain, near
 * opaque geometry, dynamic objects, transparent meshes, effects and the first-person hand, in that
 * order. A GPU mesh in _planetGpu stays resident while any viewer's key set in _planetViewerKeys
 * still names it. The prewarm methods repeat capture and upload until no chunks are pending. The
 * frame constants in fc are changed between passes, so each pass depends on the fog, extra and
 * camera values set just before it.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Linq;
using ValteTor.Core;
using System.Text.Json;
using ValteTor.Common.Browser;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable
{
    /// <summary>
    /// Produces the capture for one local viewer and keeps shared per-runtime state consistent
    /// before capturing. The detail factor is the cinematic bias when RealTownLodBias is finite;
    /// otherwise it is 2 for graphics preset 3 and 1 for any other preset.
    /// </summary>
    PlanetaryCapture CapturePlanetary(Simulation sim, int local)
    {
        EnsureNativeCityModels(sim);
        var presentation = NativeWorldPresentation.Current;
        float detail = float.IsFinite(RealTownLodBias)
            ? NativeCinematicDetail.Bias(RealTownLodBias,
                NativePhotoMode)
            : sim.GraphicsPresetSel == 3 ? 2f : 1f;
        var globeProjection = presentation.GroundProjection(_planetViewportHeight,
            sim.LocalCamera(local).FovY * 180f / Math.PI,
            _planetViewportWidth / (double)_planetViewportHeight,
            detail);
        // Ground projection is requested only when the presentation enables it, the edition is
        // Parts and the world has a custom landscape. The runtime rejecting the settings is
        // treated as fatal.
        bool groundProjection = globeProjection.Enabled &&
            sim.Edition == WorldEdition.Parts &&
            sim.World.CustomLandscape;
        if (sim.Planetary is not null && !sim.Planetary.SetGroundPresentation(
                groundProjection,
                globeProjection.ReliefErrorPixels,
                globeProjection.ReliefRangeMetres,
                globeProjection.ViewportHeight,
                globeProjection.VerticalFovDegrees,
                globeProjection.AspectRatio))
            throw new InvalidOperationException(
                "De eigen Windows-terreinprojectie is ongeldig.");
        // A different planetary runtime invalidates every GPU mesh, viewer key set and part
        // resource built for the previous one, so all of them are released before the new runtime
        // is recorded.
        if (!ReferenceEquals(_planetRuntime, sim.Planetary))
        {
            foreach (var gpu in _planetGpu.Values) gpu.Dispose();
            _planetGpu.Clear();
            _planetViewerKeys.Clear();
            DisposePlanetaryParts();
            _planetRuntime = sim.Planetary;
        }
        // The keys are copied with ToArray first, because removing entries while enumerating the
        // dictionary would throw. Viewers whose slot is no longer active lose their key set, which
        // lets RetainPlanetMeshes free meshes only they used.
        foreach (int slot in _planetViewerKeys.Keys.Where(slot => !sim.IsLocalPlayerActive(slot)).ToArray())
        {
            _planetViewerKeys.Remove(slot);
            if (_planetPartViews.Remove(slot, out PlanetPartView partView)) partView.Dispose();
        }
        TrimPlanetPartPrototypes();
        // Both capture objects are created on first use and reused on later frames. The legacy
        // visual capture feeds the planetary capture inside RunForLocalUi.
        _planetLegacyCapture ??= new BrowserVisualCapture(_gd.Atlas);
        _planetCapture ??= new PlanetaryVisualCapture(_gd.Atlas, true);
        _planetCapture.ProtectGroundOverestimates = NativePhotoMode;
        var capture = sim.RunForLocalUi(local, () =>
        {
            var visual = _planetLegacyCapture.Capture(sim, sim.Camera.Far, local,
                _harnessEnvironmentTime ?? float.NaN);
            return _planetCapture.Capture(sim, sim.Planetary, local, PlanetDisplay(sim),
                visual, _harnessEnvironmentTime ?? float.NaN);
        });
        // The road backdrop is added before cinematic processing, so the cinematic step sees it as
        // part of the capture.
        capture = CinematicCapture(sim, WithNativeRoadBackdrop(capture));
        // These pending counts are what PrewarmPlanetary polls to decide when loading has settled.
        LastPlanetaryPendingChunks = capture.Planetary.PendingChunks;
        LastPlanetaryPendingDistantRegions = capture.Planetary.PendingDistantRegions;
        return capture;
    }
    /// <summary>
    /// Warm the exact planetary terrain render path used by the game loop. Startup loads the
    /// centre chunk, but the first spawn view can otherwise expose merging and D3D upload work.
    /// </summary>
    public void PrewarmPlanetary(Simulation sim, Action<float> progress = null,
        bool includeDistant = false)
    {
        PrepareWorldEdition(sim);
        if (sim.Planetary is null) return;
        // Each attempt captures and uploads for local viewer 1, capped at 2048 attempts. Progress
        // example: on attempt 0 with 6 pending chunks it reports 1 / (1 + 3) = 0.25, and it jumps
        // to 1 once nothing is pending. Distant regions only hold the loop open when
        // includeDistant is set.
        for (int attempt = 0; attempt < 2048; attempt++)
        {
            var capture = CapturePlanetary(sim, local: 1);
            RetainPlanetMeshes(capture.Planetary, 1);
            progress?.Invoke(LastPlanetaryPendingChunks == 0 ? 1f :
                (attempt + 1f) / (attempt + 1f + LastPlanetaryPendingChunks / 2f));
            if (LastPlanetaryPendingChunks == 0 && (!includeDistant ||
                LastPlanetaryPendingDistantRegions == 0)) break;
        }
        PreparationProgress?.Invoke("planetary prewarm");
    }
    /// <summary>
    /// For a non-planetary world, it falls back to block-world prewarming. The camera far plane is
    /// used as the radius, or 480 when the far plane is 1 or less.
    /// </summary>
    public void PrewarmActiveWorld(Simulation sim)
    {
        PrepareWorldEdition(sim);
        if (sim.Planetary is not null) { PrewarmPlanetary(sim); return; }
        Prewarm(sim.World, sim.Player.Eye,
            sim.Camera.Far > 1f ? sim.Camera.Far : 480f);
    }
    /// <summary>
    /// Records this viewer's key set, then disposes every GPU mesh that no viewer's set contains.
    /// After that it uploads each mesh that is new or whose version changed. Keys are compared
    /// ordinally.
    /// </summary>
    internal void RetainPlanetMeshes(BrowserPlanetaryVisuals visual, int local)
    {
        _planetViewerKeys[local] = new HashSet<string>(visual.Keys, StringComparer.Ordinal);
        var live = new HashSet<string>(StringComparer.Ordinal);
        foreach (var keys in _planetViewerKeys.Values) live.UnionWith(keys);
        foreach (string key in _planetGpu.Keys.Where(key => !live.Contains(key)).ToArray())
        {
            _planetGpu[key].Dispose();
            _planetGpu.Remove(key);
        }
        foreach (var mesh in visual.Meshes)
        {
            if (_planetGpu.TryGetValue(mesh.Key, out var current))
            {
                // An unchanged version keeps the existing buffers. A changed version is removed
                // from the dictionary before disposal, so a failed upload below leaves no stale
                // entry under that key.
                if (current.Version == mesh.Version) continue;
                _planetGpu.Remove(mesh.Key);
                current.Dispose();
            }
            Vertex[] vertices;
            var anchor = new PlanetVector(mesh.Anchor[0], mesh.Anchor[1], mesh.Anchor[2]);
            var quads = mesh.FarQuads;
            uint[] indices;
            // Far quads whose key starts with this prefix are rebased onto the capture origin when
            // it has three components. The anchor then becomes that origin, so the GPU mesh is
            // positioned from it instead of from its own anchor.
            if (quads.Length > 0 && mesh.Key.StartsWith("planet:0:far:",
                StringComparison.Ordinal) && visual.Origin.Length == 3)
            {
                var newOrigin = new PlanetVector(visual.Origin[0], visual.Origin[1], visual.Origin[2]);
                quads = RebasePlanetQuads(quads, anchor, newOrigin);
                anchor = newOrigin;
            }
            // Quad meshes are expanded through the shared _planetVertices list. Indices are an
            // identity sequence 0..n-1, so every unpacked vertex is drawn once, in order.
            if (quads.Length > 0)
            {
                _planetVertices.Clear();
                UnpackPlanetQuads(quads, _planetVertices);
                vertices = _planetVertices.ToArray();
                indices = new uint[vertices.Length];
                for (int i = 0; i < indices.Length; i++) indices[i] = (uint)i;
            }
            else
            {
                vertices = UnpackPlanetVertices(mesh.Vertices);
                indices = mesh.Indices;
            }
            // These are local-space bounds used for culling and occlusion. A mesh with no vertices
            // keeps +infinity as its minimum and -infinity as its maximum.
            Vector3 minimum = new(float.PositiveInfinity),
                maximum = new(float.NegativeInfinity);
            foreach (Vertex vertex in vertices)
            {
                minimum = Vector3.Min(minimum, vertex.Pos);
                maximum = Vector3.Max(maximum, vertex.Pos);
            }
            NativeGroundStudMesh studs = null;
            // Near meshes with a stud range have those studs split into a separate
            // NativeGroundStudMesh. That is why the GPU record stores a stud start and count of
            // zero and keeps the split mesh as StudSource.
            if (!mesh.Far && mesh.GroundStudCount > 0)
            {
                (vertices, indices, studs) = NativeGroundStudMesh.Split(vertices, indices,
                    mesh.GroundStudStart, mesh.GroundStudCount);
            }
            // BufferBytes counts 44 bytes per vertex and 4 per index. For example, 1000 vertices
            // and 1500 indices give 44000 + 6000 = 50000. LandQuads is kept only for rebased far
            // quads, and GroundPage marks far meshes with the horizon key prefix.
            var gpu = new PlanetGpu
            {
                Version = mesh.Version, Anchor = anchor, Far = mesh.Far,
                Blend = mesh.Blend, Atmospheric = mesh.Atmospheric,
                GroundQuads = mesh.FarQuads.Length > 0,
                GroundPage = mesh.Far && mesh.Key.StartsWith(
                    "planet:parts:horizon:", StringComparison.Ordinal),
                IndexCount = indices.Length,
                LandQuads = quads.Length > 0 && mesh.Key.StartsWith("planet:0:far:",
                    StringComparison.Ordinal) ? quads : null,
                RoadBackdrop = mesh.Key == NativeRoadBackdropKey,
                GroundStudStart = 0,
                GroundStudCount = 0, StudSource = studs, StudPatches = mesh.BrickStuds ?? Array.Empty<float>(),
                BufferBytes = vertices.Length * 44L + indices.Length * 4L,
                Minimum = minimum, Maximum = maximum,
                PartSources = PackPlanetPartInstances(mesh.BrickObjects)
            };
            // Empty arrays leave their buffer null instead of creating a zero-sized one. On
            // failure the partly built record is disposed and never added, and the error reports
            // the sizes and the current residency.
            try
            {
                gpu.VertexBuffer = vertices.Length == 0 ? null : Vb(vertices, vertices.Length * Vertex.Stride);
                gpu.IndexBuffer = indices.Length == 0 ? null : Ib(indices);
                _planetGpu.Add(mesh.Key, gpu);
            }
            catch (Exception exception)
            {
                gpu.Dispose();
                throw new InvalidOperationException(
                    $"Planetary GPU upload {mesh.Key}: {vertices.Length} vertices " +
                    $"({vertices.Length * 44L} bytes), {indices.Length} indices; " +
                    $"{_planetGpu.Count} resident meshes, {LastPlanetaryGpuBytes} bytes.",
                    exception);
            }
        }
    }
    /// <summary>
    /// One planetary frame for one viewport. It captures and retains meshes, derives fog and sky
    /// colours, then issues every pass into the surface. Far and near geometry use separate depth
    /// clears, so the long far range does not limit near precision.
    /// </summary>
    void RenderPlanetaryWorld(IRenderSurface surface, Simulation sim, int vx, int vy, int width,
        int height, bool clearTarget, int local)
    {
        SetPlanetaryViewport(width, height);
        var capture = CapturePlanetary(sim, local);
        var planet = capture.Planetary;
        var game = capture.GameVisuals;
        RetainPlanetMeshes(planet, local);
        ReleaseDistantPlanetStuds(sim);
        var partView = RetainPlanetPartView(planet, local);
        var ctx = _gd.Ctx;
        var atmosphere = game.Atmosphere;
        // Without atmosphere data the sky falls back to a fixed dark blue, and the fog colour
        // falls back to that sky.
        var sky = atmosphere?.SkyColor ?? new[] { .08f, .12f, .2f };
        var origin = new PlanetVector(planet.Origin[0], planet.Origin[1], planet.Origin[2]);
        var planetActor = sim.Planetary.Actor(local);
        UpdateNativeRoadCoverage(planet.RealTown);
        UpdateNativeFarLand(sim, planetActor.ViewEye);
        BindNativeFarLand();
        var presentation = NativeWorldPresentation.Current;
        float fogDensity = atmosphere?.FogDensity ?? 0;
        float[] fogColor = atmosphere?.FogColor ?? sky;
        // The space-visible presentation needs the Parts edition, an enabled presentation, an
        // atmosphere that is neither submerged nor above 0.01 space, and Earth as the nearest body
        // to the actor. When it holds, fog density and horizon colour are reshaped by daylight and
        // wetness.
        bool visibleSpace = sim.Edition == WorldEdition.Parts &&
            presentation.Enabled &&
            atmosphere is not null && atmosphere.Space <= .01f &&
            !atmosphere.Submerged &&
            sim.Planetary.Universe.NearestBody(planetActor.Position).Id ==
                SpaceBody.Earth;
        if (visibleSpace)
        {
            float wetness = SceneAtmosphere.Wetness(sim);
            fogDensity = presentation.Density(fogDensity, atmosphere.DayLight, wetness);
            var horizon = NativeWorldPresentation.Horizon(
                new Vector3(fogColor[0], fogColor[1], fogColor[2]),
                atmosphere.SunDirection[1], wetness);
            fogColor = new[] { horizon.X, horizon.Y, horizon.Z };
        }
        UpdateChristmasState(sim);
        // The winter tint applies to sky and fog only while the seasonal state is active, a
        // profile exists and the viewer is neither underwater nor in space.
        if (_christmasState.Active && _christmasProfile is not null &&
            atmosphere is not null && !atmosphere.Submerged && atmosphere.Space <= .01f)
        {
            var season = _christmasProfile.Winter(new Vector3(sky[0], sky[1], sky[2]), _christmasProfile.WinterSky);
            sky = new[] { season.X, season.Y, season.Z };
            var fog = _christmasProfile.Winter(new Vector3(fogColor[0], fogColor[1], fogColor[2]), _christmasProfile.WinterFog);
            fogColor = new[] { fog.X, fog.Y, fog.Z };
        }
        // This test uses the view eye rather than the actor position, unlike visibleSpace. Photo
        // density is applied in photo mode or while the city is engaged.
        if (sim.Edition == WorldEdition.Parts && atmosphere is not null &&
            !atmosphere.Submerged &&
            sim.Planetary.Universe.NearestBody(planetActor.ViewEye).Id ==
                SpaceBody.Earth)
            fogDensity = NativeWorldPresentation.PhotoDensity(fogDensity, _postFocusHint,
                NativePhotoMode || sim.CityEngaged);
        // The final fog values are published for code that reads them after the frame.
        NativeAtmosphereSpace = atmosphere?.Space ?? 0;
        NativeAtmosphereFog = fogDensity;
        SetCityLighting(sim, game.CityLights, origin);
        PlanetSunLighting(sim, local, planetActor, planet.Keys,
            atmosphere?.SunDirection ?? new[] { 0f, 1f, 0f },
            atmosphere?.DayLight ?? 1f);
        ctx.OMSetRenderTargets(surface.Rtv, surface.Dsv);
        ctx.RSSetViewport(vx, vy, width, height);
        // Colour is cleared only when the caller asks for it, but depth is always reset to 1 for
        // the sky and far passes.
        if (clearTarget)
            ctx.ClearRenderTargetView(surface.Rtv, new Color4(sky[0], sky[1], sky[2], 1));
        ctx.ClearDepthStencilView(surface.Dsv, DepthStencilClearFlags.Depth, 1, 0);
        ctx.IASetInputLayout(_gd.WorldLayout);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.RSSetState(_gd.RasterNoCull);
        ctx.VSSetConstantBuffer(0, _gd.FrameCBuf);
        ctx.PSSetConstantBuffer(0, _gd.FrameCBuf);
        ctx.PSSetSampler(0, _gd.PointSampler);
        ctx.PSSetShaderResource(0, _gd.AtlasSrv);
        var camera = sim.LocalCamera(local);
        // The eye is expressed relative to the capture origin, so all mesh anchors below use the
        // same RelativeTo(origin) frame. The camera basis comes directly from the actor's view
        // vectors.
        camera.Eye = sim.PlanetaryViewEye(planetActor, local).RelativeTo(origin);
        camera.UseExplicitBasis = true; camera.ExplicitForward = (planetActor.ViewForward).ToVector3();
        camera.ExplicitUp = (planetActor.ViewUp).ToVector3();
        camera.Near = 0.05f;
        float aspect = (float)width / Math.Max(1, height);
        DrawSkyGradient(camera, aspect, sky, fogColor,
            atmosphere?.Space ?? 0,
            atmosphere?.DayLight ?? 1,
            atmosphere is not null && atmosphere.Weather is
                1 or 2 && sim.Edition == WorldEdition.Parts
                    ? System.Math.Clamp(atmosphere.Strength, 0, 1) : 0);
        // The same detail rule as in CapturePlanetary. Example: camera far 1000, draw distance
        // 2000 and detail 1 give max(1256, 2256) = 2256, which is inside the 512–8192 clamp.
        float detail = float.IsFinite(RealTownLodBias)
            ? NativeCinematicDetail.Bias(
                RealTownLodBias,
                NativePhotoMode)
            : sim.GraphicsPresetSel == 3 ? 2f : 1f;
        float terrainFar = Math.Clamp(MathF.Max(
            sim.LocalCamera(local).Far + 256,
            RealTownDrawDistance * detail + 256), 512, 8192);
        SetNativePostCamera(camera.Near, terrainFar, camera.FovY, aspect,
            atmosphere?.DayLight ?? 1, NativeReversedDepth);
        BindNativePresentation(origin.ToVector3(), false, false, false, false);
        _christmasDaylight = atmosphere?.DayLight ?? 1;
        UploadChristmasConstants(camera, NativeChristmasSeconds(),
            camera.ExplicitUp, height);
        var view = camera.View;
        // Despite its name, proj already includes the view matrix. Every near pass below uses it
        // as the full view-projection.
        var proj = view * NativeViewDepth.Projection(camera.FovY, aspect,
            camera.Near, terrainFar, NativeReversedDepth);
        // Extra.Z enables light effects only for brick-part editions with light effects on and a
        // graphics preset above 0. The later passes preserve this flag.
        FrameCB fc = new()
        {
            ViewProj = proj, CamPos = new Vector4(camera.Eye, 1),
            Fog = Vector4.Zero,
            Extra = new Vector4(
                0, 0,
                WorldEditions.UsesBrickParts(sim.Edition) &&
                    ChunkMesher.LightEffectsEnabled && sim.GraphicsPresetSel > 0
                    ? 1 : 0, 0)
        };
        _gd.UpdateFrameCB(in fc);
        BindSunLighting(origin, false, false, false);
        ctx.VSSetShader(_gd.WorldVS);
        ctx.PSSetShader(_gd.WorldPSBlend);
        // Sky quads are drawn without depth and with alpha blending, so everything drawn
        // afterwards covers them.
        ctx.OMSetDepthStencilState(_gd.DepthOff);
        ctx.OMSetBlendState(_gd.BlendAlpha);
        _planetVertices.Clear();
        UnpackPlanetQuads(game.SkyQuads, _planetVertices);
        DrawPlanetDynamic();
        // Clouds count as visible only when there are cloud quads, the viewer is not submerged and
        // space is at most 0.01.
        bool cloudsVisible = game.CloudQuads.Length != 0 &&
            atmosphere?.Submerged != true &&
            (atmosphere?.Space ?? 0) <= .01f;
        DrawNativeClouds(sim, camera, planetActor.ViewEye, cloudsVisible,
            atmosphere?.DayLight ?? 1, SceneAtmosphere.Wetness(sim), height);
        // Far geometry gets its own projection, which reaches out to the planet's far distance.
        var planetFarProj = camera.View * camera.ProjWithFar(aspect, planet.Far);
        EnsurePlanetFarShader();
        ctx.VSSetShader(_planetFarVs);
        SetPlanetCoverage(planet.Coverage);
        ctx.OMSetDepthStencilState(_gd.DepthDefault);
        ctx.OMSetBlendState(_gd.BlendOpaque);
        // Extra.Y is 1 / log2(Far + 1). For Far = 65535 that is 1/16 = 0.0625.
        fc.Extra.Y = (float)(1 / Math.Log2(planet.Far + 1));
        fc.CamPos.W = atmosphere?.WorldLight ?? 1;
        // The per-frame statistics are reset here, so they describe only this frame's far and near
        // passes.
        LastPlanetaryTriangles = 0;
        LastDrawCalls = 0;
        LastDrawnChunks = 0;
        LastPlanetaryStudFreeChunks = 0;
        LastPlanetaryPartInstances = 0;
        LastPlanetaryPartDrawCalls = 0;
        LastPlanetaryOccluderDrawCalls = 0;
        LastPlanetaryOccluderTriangles = 0;
        CollectPlanetOcclusion(local, planetActor.ViewEye,
            Vector3.Normalize((planetActor.ViewForward).ToVector3()));
        // First far pass: opaque far meshes only. Blended far meshes wait for the second pass.
        foreach (string key in planet.Keys)
        {
            if (!PlanetaryDrawFar || !_planetGpu.TryGetValue(key, out var mesh) || !mesh.Far ||
                mesh.Blend) continue;
            float distance = mesh.GroundQuads
                ? PlanetStudDistance(mesh, planetActor.ViewEye) : 0;
            // With space visible and daylight at least 0.55, ground-quad meshes more than 200000
            // away are not drawn at all.
            if (visibleSpace && mesh.GroundQuads && distance > 200000f &&
                atmosphere.DayLight >= .55f) continue;
            // The frustum test moves the local bounds by the mesh anchor relative to the origin,
            // matching how the mesh is drawn.
            if (PlanetarySpatialCulling && !PlanetFarInView(mesh.Minimum, mesh.Maximum,
                Matrix4x4.CreateTranslation(mesh.Anchor.RelativeTo(origin)) * planetFarProj))
                continue;
            var anchor = mesh.Anchor.RelativeTo(origin);
            // Occluded meshes are skipped and counted, with triangles taken as the index count
            // divided by 3.
            if (mesh.IndexCount > 0 && PlanetOccluded(mesh,
                anchor + mesh.Minimum, anchor + mesh.Maximum))
            {
                LastOccludedFarMeshes++;
                LastOccludedFarTriangles += mesh.IndexCount / 3;
                continue;
            }
            // && binds tighter than ||, so fog applies to every atmospheric mesh, and also to
            // ground-quad meshes closer than 200000 when space is visible.
            fc.Fog = mesh.Atmospheric || visibleSpace && mesh.GroundQuads &&
                distance < 200000f
                ? new Vector4(fogColor[0], fogColor[1], fogColor[2], fogDensity)
                : Vector4.Zero;
            // Extra.W flags ground-quad meshes while the atmosphere is in the Parts edition. It is
            // cleared again after the loop so the parts pass does not inherit it.
            fc.Extra.W = mesh.GroundQuads && _gd.Atlas.Edition == WorldEdition.Parts
                ? 1 : 0;
            BindPlanetCoverage(mesh.Anchor,
                mesh.LandQuads is not null || mesh.GroundPage,
                !mesh.RoadBackdrop);
            DrawPlanetMesh(mesh, planetFarProj, origin, planetActor.ViewEye, ref fc);
        }
        fc.Extra.W = 0;
        if (PlanetaryDrawFar)
            DrawPlanetParts(partView, planetFarProj, origin, planetActor.ViewEye, fogColor, fogDensity, ref fc, far: true);
        // Second far pass: blended far meshes, drawn with the coverage-blend shader. Depth is
        // tested but not written, and alpha blending is on.
        ctx.PSSetShader(_planetCoverageBlendPs);
        ctx.OMSetDepthStencilState(_gd.DepthReadOnly);
        ctx.OMSetBlendState(_gd.BlendAlpha);
        foreach (string key in planet.Keys)
        {
            if (!PlanetaryDrawFar || !_planetGpu.TryGetValue(key, out var mesh) || !mesh.Far || !mesh.Blend) continue;
            if (PlanetarySpatialCulling && !PlanetFarInView(mesh.Minimum, mesh.Maximum,
                Matrix4x4.CreateTranslation(mesh.Anchor.RelativeTo(origin)) * planetFarProj))
                continue;
            fc.Fog = mesh.Atmospheric ? new Vector4(fogColor[0], fogColor[1], fogColor[2], fogDensity) : Vector4.Zero;
            BindPlanetCoverage(mesh.Anchor, false, true);
            DrawPlanetMesh(mesh, planetFarProj, origin, planetActor.ViewEye, ref fc);
        }
        ctx.OMSetDepthStencilState(_gd.DepthDefault);
        ctx.OMSetBlendState(_gd.BlendOpaque);
        // Depth is cleared again so that near geometry uses its own depth range. With reversed
        // depth the clear value is 0 instead of 1.
        LastNativeReversedDepth = _nativeReversedDepth = NativeReversedDepth;
        ctx.OMSetDepthStencilState(NativeDepthDefault);
        ctx.ClearDepthStencilView(surface.Dsv,
            DepthStencilClearFlags.Depth,
            _nativeReversedDepth ? 0 : 1, 0);
        ctx.VSSetShader(_gd.WorldVS);
        ctx.PSSetShader(_gd.WorldPSOpaque);
        // Only the light-effects flag in Z survives into the near passes, and fog is applied to
        // all near geometry.
        fc.Extra = new Vector4(0, 0, fc.Extra.Z, 0);
        fc.Fog = new Vector4(fogColor[0], fogColor[1], fogColor[2], fogDensity);
        if (PlanetaryDrawFar)
            DrawPlanetNearDepth(surface, planet, proj, origin,
                planetActor.ViewEye, local, ref fc);
        LastNativeTerrainMaterial = WorldEditions.UsesBrickParts(_gd.Atlas.Edition) &&
            _sunConstants.Material.Y > .5f;
        // Near opaque meshes are culled against the near view-projection rather than the far one.
        foreach (var key in planet.Keys)
        {
            if (!_planetGpu.TryGetValue(key, out var mesh) || mesh.Far || mesh.Blend) continue;
            if (PlanetarySpatialCulling && !PlanetOccluderInView(mesh.Minimum, mesh.Maximum,
                Matrix4x4.CreateTranslation(mesh.Anchor.RelativeTo(origin)) * proj))
                continue;
            DrawPlanetMesh(mesh, proj, origin, planetActor.ViewEye, ref fc);
        }
        DrawRealTown(sim, proj, origin,
            planetActor.ViewEye, ref fc,
            blend: false, localViewer: local);
        DrawPlanetParts(partView, proj, origin, planetActor.ViewEye, fogColor, fogDensity, ref fc, far: false);
        // Occlusion queries are issued after all near opaque geometry, including the real town and
        // parts, has written depth.
        IssuePlanetOcclusion(proj, camera.Eye, ref fc,
            new Viewport(vx, vy, width, height));
        // The frame constants are rewritten because the earlier draws took fc by reference and may
        // have changed it.
        fc.ViewProj = proj; fc.CamPos = new Vector4(camera.Eye, atmosphere?.WorldLight ?? 1);
        _gd.UpdateFrameCB(in fc);
        BindSunLighting(origin, true, true, true);
        // Boxes, triangles and posed asset meshes are gathered into one dynamic batch and drawn
        // with a single DrawPlanetDynamic call.
        _planetVertices.Clear(); UnpackPlanetBoxes(game.BoxTransforms, _planetVertices);
        _planetVertices.AddRange(UnpackPlanetVertices(game.TriangleVertices));
        // Bundled asset meshes are loaded only the first time they are needed. Posed meshes whose
        // key is unknown are skipped.
        if (_planetAssets.Count == 0)
        {
            var bundled = BrowserVisualAssets.Create(_gd.Atlas);
            foreach (var mesh in bundled.Meshes) _planetAssets[mesh.Key] = mesh;
        }
        foreach (var posed in game.Meshes)
        {
            if (!_planetAssets.TryGetValue(posed.MeshKey, out var mesh)) continue;
            var transform = posed.Transform;
            // Each vertex is read by index at 11 floats per vertex. Only the position is
            // transformed: columns at offsets 0, 3 and 6, translation at 9. Example: an identity
            // basis with translation (1,2,3) moves (0,1,0) to (1,3,3).
            foreach (uint index in mesh.Indices)
            {
                var vertex = UnpackPlanetVertex(mesh.Vertices, (int)index * 11);
                vertex.Pos = F(transform, 9) + F(transform, 0) * vertex.Pos.X + F(transform, 3) * vertex.Pos.Y + F(transform, 6) * vertex.Pos.Z;
                _planetVertices.Add(vertex);
            }
        }
        DrawPlanetDynamic();
        ctx.PSSetShader(_gd.WorldPSBlend);
        ctx.OMSetDepthStencilState(NativeDepthReadOnly);
        ctx.OMSetBlendState(_gd.BlendAlpha);
        // Near blended meshes are drawn in reverse key order with read-only depth.
        foreach (var key in Enumerable.Reverse(planet.Keys))
        {
            if (!PlanetaryDrawNearBlend || !_planetGpu.TryGetValue(key, out var mesh) ||
                mesh.Far || !mesh.Blend) continue;
            if (PlanetarySpatialCulling && !PlanetOccluderInView(mesh.Minimum, mesh.Maximum,
                Matrix4x4.CreateTranslation(mesh.Anchor.RelativeTo(origin)) * proj))
                continue;
            DrawPlanetMesh(mesh, proj, origin, planetActor.ViewEye, ref fc);
        }
        if (PlanetaryDrawNearBlend)
            DrawRealTown(sim, proj, origin,
                planetActor.ViewEye, ref fc,
                blend: true, localViewer: 1);
        DrawChurchLight(origin, planetActor.ViewEye, proj, ref fc);
        fc.ViewProj = proj; fc.CamPos = new Vector4(camera.Eye, atmosphere?.WorldLight ?? 1);
        _gd.UpdateFrameCB(in fc);
        BindSunLighting(origin, false, false, false);
        // Oriented sprites are drawn after all transparent meshes, with fresh constants and all
        // sun-lighting flags off.
        _planetVertices.Clear(); UnpackPlanetQuads(game.OrientedSpriteQuads, _planetVertices);
        DrawPlanetDynamic();
        // In the Parts edition clouds use the linear sampler. The point sampler is restored
        // afterwards, because the later passes expect it.
        if (PlanetaryDrawClouds)
        {
            bool linearClouds = _gd.Atlas.Edition == WorldEdition.Parts;
            _planetVertices.Clear();
            UnpackPlanetQuads(game.CloudQuads, _planetVertices, signedDistanceClouds: true,
                game.CloudOffset.Length == 3
                    ? new Vector3(game.CloudOffset[0], game.CloudOffset[1],
                        game.CloudOffset[2])
                    : Vector3.Zero);
            if (linearClouds) ctx.PSSetSampler(0, _gd.LinearSampler);
            DrawPlanetDynamic();
            if (linearClouds) ctx.PSSetSampler(0, _gd.PointSampler);
        }
        DrawLampGlows(sim, game, origin, camera,
            atmosphere?.DayLight ?? 1f);
        // Snow is hidden when the viewer is submerged or in space.
        DrawChristmasSnow(camera, atmosphere is not null && atmosphere.Submerged ||
            atmosphere?.Space > .01f);
        DrawPlanetaryAim(sim, local, origin);
        // The hand statistics are reset every frame, so they stay cleared when the hand is not
        // drawn.
        LastHandCakeBlock = BlockType.Air;
        LastHandCakeVertices = 0;
        LastHandDepthIsolated = LastHandDrawn = false;
        // The hand is drawn only in normal first-person play: no clean screen, city, carried
        // mission item, mount, vehicle or visible own figure.
        if (ShowFirstPersonHand && !CleanScreen && !sim.CityEngaged &&
            !sim.StoryMissionCarrying(local) && !planetActor.Mounted &&
            !LocalPlayerInVehicle(sim, local) && !sim.SeesOwnFigure(local))
            {
                // Present only this weapon in a clean depth space: alpha particles,
                // transparent landscape and the long far plane must not affect it.
                ctx.ClearDepthStencilView(surface.Dsv,
                    DepthStencilClearFlags.Depth,
                    _nativeReversedDepth ? 0 : 1, 0);
                LastHandDepthIsolated = true;
                // Fog is turned off so that the hand is never tinted by scene fog.
                fc.Fog = Vector4.Zero;
                _gd.UpdateFrameCB(in fc);
                BindSunLighting(origin, false, false, true);
                DrawHand(sim, camera, local);
            }
    }
}
