/*
 * Chooses which nearby town buildings get full native surface meshes, draws those meshes, and
 * builds the signed-distance water textures that the pixel shader samples. The placed and seeded
 * selectors share the draw list, per-viewer pin sets, a cache of at most four loaded surfaces, a
 * triangle budget and one instance buffer. The seeded pass appends to the placed pass when a
 * placed layer exists, so the two must run in that order before drawing. Water runs on its own:
 * each frame two incremental maps are stepped, re-uploaded as immutable textures when their id
 * changes, and bound to pixel slots 7 and 8.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using ValteTor.Core;
using ValteTor.Common;
using ValteTor.Common.Browser;
using Vortice.Direct3D11;
using DxOb = Vortice.Direct3D11.ID3D11Buffer;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable
{
    /// <summary>Pin slot of the planetary simulation's own view; local viewers count from 1.</summary>
    private const int PlanetarySimulationViewerId = 0;

    /// <summary>Selects native surfaces for up to four of the nearest unoccluded
    /// level-1 placed buildings whose profile matches. At most one new surface is
    /// loaded per call, evicting unpinned surfaces to stay within the GPU budget.
    /// Returns whether the per-building profile selection changed.</summary>
    private bool SelectNativePlacedProfiles(Simulation sim, int viewer)
    {
        // With no placed layer nothing is cleared here; the seeded pass then resets the shared
        // draw state itself.
        var layer = _townPlaced;
        if (layer is null)
            return false;
        // The previous slot-to-draw mapping is kept so the return value can report whether any
        // building switched between native and normal drawing.
        var oldProfiles = layer.ProfileOf;
        var selected = new int[layer.Levels.Length];
        // Each entry ends up as an index into _nativeSurfaceDraws, or -1 when that slot has no
        // native surface.
        Array.Fill(selected, -1);
        _nativeSurfaceDraws.Clear();
        LastNativeSurfaceTriangles = LastNativeSurfaceBuildings = NativeSurfacePending = 0;
        _nativeSeededSurfaceBuildings.Clear();
        NativeSurfaceMatchingSets = 0;
        var catalogue = NativeGeometry();
        var pinned = new HashSet<string>(StringComparer.Ordinal);
        // This viewer's pins are rebuilt from scratch each call. Pins of every other local viewer
        // are dropped, while the planetary simulation's slot 0 keeps its pins and so still
        // protects its models from eviction.
        _nativeSurfacePins[viewer] = pinned;
        foreach (var otherViewer in _nativeSurfacePins.Keys
                     .Where(key => key != viewer && key != PlanetarySimulationViewerId)
                     .ToArray())
            _nativeSurfacePins.Remove(otherViewer);
        // The count check matters because the same slot indexes both the simulation's set list and
        // the layer's arrays.
        if (catalogue is not null
            && sim.GraphicsPresetSel >= 2
            && _townLodBias >= 1.5f
            && sim.World.PlacedTownSets.Count == layer.Levels.Length)
        {
            var opaque = 0;
            var created = 0;
            var set = sim.World.PlacedTownSets.ToArray();
            NativeSurfaceMatchingSets = set.Count(value =>
                catalogue.Surfaces.ContainsKey(value.Model));
            // The upper 32 bits of each hidden part key are taken as a building id, so a building
            // with any hidden part is skipped.
            var hidden = new HashSet<int>(layer.HiddenParts.Select(part =>
                unchecked((int)(uint)(part >> 32))));
            // Closest first.
            foreach (int slot in Enumerable.Range(0, layer.Levels.Length)
                                           .OrderBy(index => layer.Distances[index]))
            {
                var placed = set[slot];
                // A slot is skipped once four draws exist, or if it is not at level 1, is
                // occluded, lies at or beyond the first shell distance scaled by the LOD bias, is
                // hidden, has no matching profile, or would push total triangles past the draw
                // limit.
                if (_nativeSurfaceDraws.Count >= 4 || layer.Levels[slot] != 1
                    || layer.Occluded[slot]
                    || layer.Distances[slot] >= RealTownShellLevelDistances[0] * _townLodBias
                    || hidden.Contains(placed.Building)
                    || !catalogue.Surfaces.TryGetValue(placed.Model, out var profile)
                    || !MatchesNativeProfile(profile)
                    || opaque + profile.Triangles > NativeSurfaceDrawTriangles)
                    continue;
                // A model that is already loaded is reused at no cost. Otherwise at most one new
                // load happens per call; further misses only increase the pending count.
                if (!_nativeSurfaces.TryGetValue(profile.Model, out var surface))
                {
                    if (created > 0)
                    {
                        NativeSurfacePending++;
                        continue;
                    }
                    // Models pinned by any viewer, including this one's picks so far, are exempt
                    // from eviction.
                    var protect = new HashSet<string>(_nativeSurfacePins.Values.SelectMany(value => value), StringComparer.Ordinal);
                    // Candidates are the unpinned surfaces, least recently used first.
                    var victims = _nativeSurfaces.Values
                        .Where(value => !protect.Contains(value.Profile.Model))
                        .OrderBy(value => value.Used)
                        .ToArray();
                    foreach (var candidate in victims)
                    {
                        // Eviction stops once there is room for a fifth model slot and the new
                        // surface plus 256 bytes of headroom fits the budget.
                        if (_nativeSurfaces.Count < 4
                            && NativeSurfaceGpuBytes + profile.SurfaceGpuBytes + 256
                                <= NativeSurfaceBudget)
                            break;
                        candidate.Dispose();
                        _nativeSurfaces.Remove(candidate.Profile.Model);
                    }
                    // If evicting every unpinned surface still leaves no room, this building is
                    // skipped rather than going over the budget.
                    if (_nativeSurfaces.Count >= 4
                        || NativeSurfaceGpuBytes + profile.SurfaceGpuBytes + 256
                            > NativeSurfaceBudget)
                        continue;
                    try
                    {
                        surface = LoadNativeSurface(profile);
                        _nativeSurfaces.Add(profile.Model, surface);
                        created++;
                    }
                    catch (Exception error)
                    {
                        // A failed load records its message and skips the building; nothing is
                        // cached, so a later call tries again.
                        NativeGeometryProfileError = error.Message;
                        continue;
                    }
                }
                var terrain = sim.Planetary.Legacy;
                // The building is turned by its quarter turns about Y (for example 1 gives -π/2)
                // and then moved to its global position, taken relative to the town anchor.
                var matrix = Matrix4x4.CreateRotationY(-placed.QuarterTurns * MathF.PI * 0.5f)
                             * Matrix4x4.CreateTranslation(terrain.ToGlobal(SpaceBody.Earth,
                                    placed.Position).RelativeTo(_townAnchor));
                // The tick stamp feeds the least-recently-used order in later evictions.
                surface.Used = Environment.TickCount64;
                pinned.Add(profile.Model);
                // The slot records which instance it will be, matching the order in which
                // instances are uploaded below.
                selected[slot] = _nativeSurfaceDraws.Count;
                _nativeSurfaceDraws.Add((surface,
                    TownInstance.From(matrix, Vector2.Zero, 1f)));
                opaque += profile.Triangles;
            }
        }
        layer.ProfileOf = selected;
        if (_nativeSurfaceDraws.Count > 0)
        {
            // The 256-byte dynamic buffer is created once and reused. Draws pick their instance by
            // index through the start-instance argument.
            _nativeSurfaceInstances ??= _gd.Device.CreateBuffer(new(
                256,
                BindFlags.VertexBuffer,
                ResourceUsage.Dynamic,
                CpuAccessFlags.Write));
            var instances = _nativeSurfaceDraws.Select(value => value.Instance).ToArray();
            UploadTownInstances(_nativeSurfaceInstances, instances, instances.Length);
        }
        // A first call, with no previous mapping, always reports a change.
        return oldProfiles is null || !oldProfiles.AsSpan().SequenceEqual(selected);
    }

    /// <summary>Selects native surfaces for up to four unoccluded level-1 seeded
    /// town buildings at shell level 0, adding to the placed selection when a
    /// placed layer exists.</summary>
    private void SelectNativeSeededProfiles(Simulation sim, int viewer)
    {
        // This pass adds nothing unless the catalogue exists, the graphics preset is at least 2,
        // the LOD bias is at least 1.5 and there is a seeded plan.
        var catalogue = NativeGeometry();
        if (catalogue is null || sim.GraphicsPresetSel < 2
            || _townLodBias < 1.5f || _townPlan.Length == 0)
            return;
        // Without a placed layer, this pass performs the reset the placed pass would otherwise
        // have done.
        if (_townPlaced is null)
        {
            _nativeSurfaceDraws.Clear();
            _nativeSeededSurfaceBuildings.Clear();
            _nativeSurfacePins[viewer] = new HashSet<string>(StringComparer.Ordinal);
            NativeSurfacePending = 0;
            LastNativeSurfaceTriangles = LastNativeSurfaceBuildings = 0;
        }
        if (!_nativeSurfacePins.TryGetValue(viewer, out var pinned))
            _nativeSurfacePins[viewer] = pinned = new HashSet<string>(StringComparer.Ordinal);
        // The triangle budget starts from whatever the placed pass already chose, so both passes
        // share the one limit, along with the limit of four draws.
        var opaque = _nativeSurfaceDraws.Sum(value => value.Surface.Profile.Triangles);
        var created = 0;
        // Removed real-town part ids are compared directly with plan indices after truncation to
        // int.
        var removed = new HashSet<int>(sim.World.RemovedRealTownParts.Select(value => unchecked((int)value)));
        // Buildings are ordered by squared distance from the plan's origin, not from the camera;
        // for example (3,4) scores 25 and comes before (6,0) at 36.
        foreach (int id in Enumerable.Range(0, _townPlan.Length)
                                     .OrderBy(index => _townPlan[index].X * _townPlan[index].X
                                         + _townPlan[index].Z * _townPlan[index].Z))
        {
            var building = _townPlan[id];
            // A seeded building must also be at shell level 0, in addition to the level, occlusion
            // and budget tests used for placed buildings.
            if (_nativeSurfaceDraws.Count >= 4 || _townLevels[id] != 1 || _townOccluded[id]
                || TownShellLevel(id) != 0 || removed.Contains(id)
                || !catalogue.Surfaces.TryGetValue(building.Model, out var profile)
                || !MatchesNativeProfile(profile)
                || opaque + profile.Triangles > NativeSurfaceDrawTriangles)
                continue;
            // Loading and eviction follow the same rules as the placed pass; its created count is
            // separate, so each pass can load one new surface per call.
            if (!_nativeSurfaces.TryGetValue(profile.Model, out var surface))
            {
                if (created > 0)
                {
                    NativeSurfacePending++;
                    continue;
                }
                var protect = new HashSet<string>(_nativeSurfacePins.Values.SelectMany(value => value),
                    StringComparer.Ordinal);
                var victims = _nativeSurfaces.Values
                    .Where(value => !protect.Contains(value.Profile.Model))
                    .OrderBy(value => value.Used).ToArray();
                foreach (var candidate in victims)
                {
                    if (_nativeSurfaces.Count < 4
                        && NativeSurfaceGpuBytes + profile.SurfaceGpuBytes + 256
                            <= NativeSurfaceBudget)
                        break;
                    candidate.Dispose();
                    _nativeSurfaces.Remove(candidate.Profile.Model);
                }
                if (_nativeSurfaces.Count >= 4
                    || NativeSurfaceGpuBytes + profile.SurfaceGpuBytes + 256
                        > NativeSurfaceBudget)
                    continue;
                try
                {
                    surface = LoadNativeSurface(profile);
                    _nativeSurfaces.Add(profile.Model, surface);
                    created++;
                }
                catch (Exception error)
                {
                    NativeGeometryProfileError = error.Message;
                    continue;
                }
            }
            // The rotation and translation match the placed pass, using the town body and the
            // plan's world position instead of a placed position.
            var matrix = Matrix4x4.CreateRotationY(-building.QuarterTurns * MathF.PI * 0.5f)
                         * Matrix4x4.CreateTranslation(
                              sim.Planetary.Legacy.ToGlobal(_townBody,
                                  BrickRealTownPlan.WorldPosition(building)).RelativeTo(_townAnchor));
            surface.Used = Environment.TickCount64;
            pinned.Add(profile.Model);
            // Seeded picks are tracked by plan index because they have no entry in the placed
            // layer's mapping.
            _nativeSeededSurfaceBuildings.Add(id);
            _nativeSurfaceDraws.Add((surface, TownInstance.From(matrix, Vector2.Zero, 1f)));
            opaque += profile.Triangles;
        }
        // The whole combined draw list is uploaded again, replacing the placed pass's upload with
        // a superset.
        if (_nativeSurfaceDraws.Count > 0)
        {
            _nativeSurfaceInstances ??= _gd.Device.CreateBuffer(new(
                256, BindFlags.VertexBuffer,
                ResourceUsage.Dynamic, CpuAccessFlags.Write));
            var instances = _nativeSurfaceDraws.Select(value => value.Instance).ToArray();
            UploadTownInstances(_nativeSurfaceInstances, instances, instances.Length);
        }
    }

    private void DrawNativePlacedProfiles(bool blend)
    {
        var context = _gd.Ctx;
        // Slot 1 holds the shared instance buffer. Slot 0 carries positions and slot 2 normals,
        // with a 12-byte stride, from each surface.
        context.IASetVertexBuffer(1, _nativeSurfaceInstances!, TownInstance.Stride);
        for (var slot = 0; slot < _nativeSurfaceDraws.Count; slot++)
        {
            var gpu = _nativeSurfaceDraws[slot].Surface;
            // The same list is drawn twice, once for opaque indices and once for glass; entries
            // with nothing of the requested kind are skipped.
            var count = blend ? gpu.GlassCount : gpu.OpaqueCount;
            if (count == 0)
                continue;
            context.IASetVertexBuffer(0, gpu.Vertices, Vertex.Stride);
            context.IASetVertexBuffer(2, gpu.Normals, 12);
            context.IASetIndexBuffer(blend ? gpu.Glass : gpu.Opaque, global::Vortice.DXGI.Format.R32_UInt, 0);
            // The start instance equals the list position, so each surface reads the transform
            // that was uploaded at its index.
            context.DrawIndexedInstanced((uint)count, 1, 0, 0, (uint)slot);
            LastRealTownDrawCalls++;
            LastDrawCalls++;
            LastRealTownTriangles += count / 3;
            LastRealTownShellTriangles += count / 3;
            // The native-surface statistics count only the opaque pass, so a building is not
            // counted twice.
            if (blend == false)
            {
                LastNativeSurfaceBuildings++;
                LastNativeSurfaceTriangles += count / 3;
            }
        }
    }

    /// <summary>Returns the native shell of the model for a level, clamped to the
    /// levels its profile provides; null when no matching profile exists or
    /// loading fails.</summary>
    private RealTownPack.Model? NativeHighShell(RealTownPack.Model model, int level)
    {
        // Only models whose shell profile matches are served; in every other case the caller gets
        // null.
        var catalogue = NativeGeometry();
        if (catalogue is null
            || !catalogue.Shells.TryGetValue(model.Id, out var profile)
            || !MatchesNativeProfile(profile))
            return null;
        // Shell levels are loaded once per profile model and cached. A failure is not cached, so a
        // later call tries again.
        if (!_nativeHighShells.TryGetValue(profile.Model, out var shells))
        {
            try
            {
                using var source = OpenNativeProfile(profile);
                shells = NativeGeometryCatalogue.ShellLevels(
                    NativeGeometryCatalogue.Geometry(source, profile), profile);
                _nativeHighShells.Add(profile.Model, shells);
            }
            catch (Exception error)
            {
                NativeGeometryProfileError = error.Message;
                return null;
            }
        }
        // The level is clamped to what the profile provides; with three shells, a request for 5
        // returns shell 2 and a request for -1 returns shell 0.
        return shells[Math.Clamp(level, 0, shells.Length - 1)];
    }

    /// <summary>
    /// Every loaded surface, the instance buffer, the draw list, all pins and the shell cache are
    /// released together, so the next selection starts cold.
    /// </summary>
    private void DisposeNativeGeometryProfiles()
    {
        foreach (var surface in _nativeSurfaces.Values)
            surface.Dispose();
        _nativeSurfaces.Clear();
        _nativeSurfaceInstances?.Dispose();
        _nativeSurfaceInstances = null;
        _nativeSurfaceDraws.Clear();
        _nativeSurfacePins.Clear();
        _nativeHighShells.Clear();
    }

    public bool NativeWaterPending { get; private set; }
    /// <summary>
    /// This is the id of the last fine map uploaded, 0 until one is uploaded or after the world
    /// changes.
    /// </summary>
    public int NativeFineWaterMapId => _nativeFineWaterUploaded;
    public int NativeCoarseWaterMapId => _nativeCoarseWaterUploaded;

    /// <summary>
    /// Each texture is 256×256 texels of two 32-bit floats, that is 65,536 × 8 = 524,288 bytes.
    /// </summary>
    public long NativeWaterTextureBytes
        => (_nativeFineWaterTexture is null ? 0 : 524288)
           + (_nativeCoarseWaterTexture is null ? 0 : 524288);

    /// <summary>Packs the map corner relative to the origin, the reciprocal map
    /// extent, and a ready flag in ``.w``.</summary>
    private static Vector4 NativeWaterBox(CityWaterMap map, Vector3 origin, bool ready)
        => new(map.X - origin.X, map.Z - origin.Z,
            1f / (256 * map.CellMetres), ready ? 1f : 0f);

    /// <summary>Unbinds, steps and, when a new map is ready, re-uploads the 2 m and
    /// 16 m water maps around the focus, then binds them to slots 7 and 8.</summary>
    private void UpdateNativeWater(Simulation sim)
    {
        var context = _gd.Ctx;
        // Both slots are unbound first, so an early return leaves nothing bound and no view that
        // an upload below may dispose is still bound.
        context.PSSetShaderResource(7, null);
        context.PSSetShaderResource(8, null);
        NativeWaterPending = false;
        // Water is skipped when the presentation profile's W component is under 0.5 or the world
        // has no parts terrain source.
        if (_presentation.Profile.W < 0.5
            || sim.World.PartsTerrainSource is not { } terrain)
            return;
        // A different world object drops the textures and starts fresh maps with 2 m and 16 m
        // cells.
        if (!ReferenceEquals(_nativeWaterWorld, sim.World))
        {
            DisposeNativeWaterTextures();
            _nativeWaterWorld = sim.World;
            _nativeFineWaterUploaded = _nativeCoarseWaterUploaded = 0;
            _nativeFineWater = new(2);
            _nativeCoarseWater = new(16);
        }
        // In city mode the builder camera's focus is used. Otherwise the point is ahead of the eye
        // by NativeFocusHint, or 60 when the hint is not finite.
        var focus = sim.CityEngaged ? sim.CityBuilder.Camera.Focus : sim.Camera.Eye
            + sim.Camera.Forward
            * (float.IsFinite(NativeFocusHint) ? NativeFocusHint : 60f);
        // The landscape and part-generation revisions are summed, so a change to either shows up
        // as a different revision for the maps.
        var revision = (sim.World.Landscape?.Revision ?? 0)
            + (sim.World.PartWorld?.GenerationRevision ?? 0);
        // The fine map gets 2 ms per frame and the coarse map 1, the coarse one only on frames
        // where the fine one has no more to do.
        var more = _nativeFineWater.Step(terrain, focus.X, focus.Z, revision, 2);
        more = more || _nativeCoarseWater.Step(terrain, focus.X, focus.Z, revision, 1);
        NativeWaterPending = more;
        // An id of 0 means no map has finished yet. A texture is rebuilt only when a map's id
        // differs from the one last uploaded.
        if (_nativeFineWater.Id > 0 && _nativeFineWater.Id != _nativeFineWaterUploaded)
        {
            UploadNativeWater(_nativeFineWater, ref _nativeFineWaterTexture, ref _nativeFineWaterResource);
            _nativeFineWaterUploaded = _nativeFineWater.Id;
        }
        if (_nativeCoarseWater.Id > 0 && _nativeCoarseWater.Id != _nativeCoarseWaterUploaded)
        {
            UploadNativeWater(_nativeCoarseWater, ref _nativeCoarseWaterTexture, ref _nativeCoarseWaterResource);
            _nativeCoarseWaterUploaded = _nativeCoarseWater.Id;
        }
        context.PSSetShaderResource(7, _nativeFineWaterResource);
        context.PSSetShaderResource(8, _nativeCoarseWaterResource);
        // Both water maps are read through the linear sampler in slot 3.
        context.PSSetSampler(3, _gd.LinearSampler);
    }

    /// <summary>
    /// The map is turned into a signed distance to the nearest wet/dry edge, in metres, plus a
    /// second channel, and stored as an R32G32 float texture.
    /// </summary>
    private void UploadNativeWater(CityWaterMap map, ref ID3D11Texture2D? texture,
        ref ID3D11ShaderResourceView? resource)
    {
        const int Side = 256;
        var source = new Vector2[Side * Side];
        var distances = new float[source.Length];
        // Cells hold two values per cell; the first one decides wet or dry.
        bool Wet(int l, int z) => map.Cells[(z * Side + l) * 2] != 0;
        // This is one raster pass of a chamfer distance transform. The forward pass pulls from the
        // left, upper and upper-diagonal neighbours at cost 1 or √2; the reverse pass does the
        // mirror image from the right and below.
        void Sweep(bool reverse)
        {
            int start = reverse ? Side - 1 : 0, stop = reverse ? -1 : Side,
                step = reverse ? -1 : 1;
            for (var z = start; z != stop; z += step)
                for (var l = start; l != stop; l += step)
                {
                    var index = z * Side + l;
                    var value = distances[index];
                    // The row test keeps the sideways neighbour inside the same row, so the pass
                    // never wraps to the next row.
                    if (l - step >= 0 && l - step < Side)
                        value = MathF.Min(value, distances[index - step] + 1);
                    if (z - step >= 0 && z - step < Side)
                    {
                        value = MathF.Min(value, distances[index - step * Side] + 1);
                        if (l > 0)
                            value = MathF.Min(value, distances[index - step * Side - 1] + 1.41421356f);
                        if (l + 1 < Side)
                            value = MathF.Min(value, distances[index - step * Side + 1] + 1.41421356f);
                    }
                    distances[index] = value;
                }
        }
        for (var z = 0; z < Side; z++)
            for (var l = 0; l < Side; l++)
            {
                var wet = Wet(l, z);
                // A cell whose four-neighbour differs in wetness is an edge cell and is seeded at
                // half a cell; all other cells start effectively at infinity.
                var boundary = (l > 0 && Wet(l - 1, z) != wet)
                               || (z > 0 && Wet(l, z - 1) != wet)
                               || (l + 1 < Side && Wet(l + 1, z) != wet)
                               || (z + 1 < Side && Wet(l, z + 1) != wet);
                distances[z * Side + l] = boundary ? 0.5f : 100_000f;
            }
        // Two opposite passes suffice for a chamfer transform. A cell three steps along a row from
        // an edge cell gets 3.5 cells, or 7 m on the 2 m map.
        Sweep(false);
        Sweep(true);
        for (var index = 0; index < source.Length; index++)
            source[index] = new(MathF.Min(1024f, distances[index] * map.CellMetres)
                * (map.Cells[index * 2] > 0 ? 1 : -1), map.Cells[index * 2 + 1] * 0.125f);
        // The array is pinned so its address stays valid while the device copies it as initial
        // data.
        var pin = GCHandle.Alloc(source, GCHandleType.Pinned);
        try
        {
            var next = _gd.Device.CreateTexture2D(new()
            {
                Width = Side,
                Height = Side,
                MipLevels = 1,
                ArraySize = 1,
                Format = global::Vortice.DXGI.Format.R32G32_Float,
                SampleDescription = new(1, 0),
                Usage = ResourceUsage.Immutable,
                BindFlags = BindFlags.ShaderResource,
            }, new[] { new SubresourceData(pin.AddrOfPinnedObject(), (uint)(Side * 8)) });
            ID3D11ShaderResourceView shader;
            // If the view fails, only the new texture is released and the old texture and view
            // stay in place.
            try { shader = _gd.Device.CreateShaderResourceView(next); }
            catch
            {
                next.Dispose();
                throw;
            }
            // The old pair is released only after the new texture and its view both exist.
            resource?.Dispose();
            texture?.Dispose();
            texture = next;
            resource = shader;
        }
        finally
        {
            // The pin is freed even when creation throws.
            pin.Free();
        }
    }

    /// <summary>
    /// Views are released before their textures, and the fields are nulled so
    /// NativeWaterTextureBytes reports 0.
    /// </summary>
    private void DisposeNativeWaterTextures()
    {
        _nativeFineWaterResource?.Dispose();
        _nativeCoarseWaterResource?.Dispose();
        _nativeFineWaterTexture?.Dispose();
        _nativeCoarseWaterTexture?.Dispose();
        _nativeFineWaterResource = _nativeCoarseWaterResource = null;
        _nativeFineWaterTexture = _nativeCoarseWaterTexture = null;
    }

    /// <summary>Records the framebuffer size the planet is drawn into, clamped to
    /// 64–8192 pixels per side.</summary>
    public void SetPlanetaryViewport(int width, int height)
    {
        // For example, a width of 20 is stored as 64 and a width of 10000 as 8192.
        _planetViewportWidth = Math.Clamp(width, 64, 8192);
        _planetViewportHeight = Math.Clamp(height, 64, 8192);
    }

    /// <summary>Chunk meshes currently held at planet scale.</summary>
    public int LastPlanetaryGpuMeshes => _planetGpu.Count;
    /// <summary>GPU bytes held for the planet's chunks.</summary>
    public long LastPlanetaryGpuBytes
        => _planetGpu.Values.Sum(mesh => mesh.BufferBytes + mesh.StudBufferBytes);

    /// <summary>The ground chunks' stud share of the planet's GPU bytes.</summary>
    public long LastPlanetaryGroundStudGpuBytes
        => _planetGpu.Values.Sum(mesh => mesh.StudBufferBytes);
    public bool LastNativeTerrainMaterial { get; private set; }
    /// <summary>Chunks meshed by the planetary capture in its last pass.</summary>
    public int LastPlanetaryBuiltChunks => _planetCapture?.LastBuiltChunks ?? 0;
    /// <summary>Chunks still queued at the end of the last pass.</summary>
    public int LastPlanetaryPendingChunks { get; private set; }
    public int LastPlanetaryPendingDistantRegions { get; private set; }
    /// <summary>Bytes held by the capture's active part horizon.</summary>
    public long LastPlanetaryPartHorizonBytes
        => _planetCapture?.LastActivePartHorizonBytes ?? 0;
    /// <summary>Authored buildings visible to the planetary capture.</summary>
    public int LastPlanetaryVisibleAuthoredBuildings
        => _planetCapture?.LastVisibleAuthoredBuildings ?? 0;
    public int LastPlanetaryCompleteAuthoredBuildings
        => _planetCapture?.LastCompleteAuthoredBuildings ?? 0;
    /// <summary>Regions that overflowed the part horizon in the last capture.</summary>
    public int LastPlanetaryPartHorizonOverflowRegions
        => _planetCapture?.LastPartHorizonOverflowRegions ?? 0;
    public int LastPlanetaryStudFreeChunks { get; private set; }
    /// <summary>Toggles spatial culling of planet parts; a change disposes the
    /// cached part views.</summary>
    public bool PlanetarySpatialCulling
    {
        get => _planetarySpatialCulling;
        set
        {
            // Setting the current value again does nothing, so the cached part views survive.
            if (value == _planetarySpatialCulling)
                return;
            _planetarySpatialCulling = value;
            // Views built under the previous culling setting are disposed and the cache is
            // emptied.
            foreach (var partView in _planetPartViews.Values)
                partView.Dispose();
            _planetPartViews.Clear();
        }
    }
    public long LastPlanetaryTriangles { get; private set; }

    /// <summary>
    /// The browser preferences are built from the simulation's settings for planet drawing. View
    /// distance is clamped to 3..28 chunks, and the field of view is converted from radians to
    /// rounded degrees (1.0472 rad gives 60).
    /// </summary>
    private BrowserDisplayPreferences PlanetDisplay(Simulation sim) => new(
        ViewDistance: global::System.Math.Clamp(sim.ViewDistanceChunks, 3, 28),
        Sensitivity: 1,
        FovDeg: (int)MathF.Round(sim.Camera.FovY * 180f / MathF.PI),
        UiScalePct: 100, RenderScalePct: 100,
        TextureQuality: _gd.Atlas.UpscaleFactor,
        GraphicsPreset: sim.GraphicsPresetSel,
        AutoViewDistance: false, HighContrastUi: sim.HighContrastUi,
        LightEffectsEnabled: ChunkMesher.LightEffectsEnabled,
        DistantTerrain: sim.DistantTerrain);
}
