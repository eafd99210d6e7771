/*
 * Renders a sun shadow depth map from the collected shadow casters and binds the sun, shadow,
 * atmosphere and city-light constants for later draws. The planet and legacy paths each fill
 * _sunCasters around a focus point and then call RenderSunShadow, which redraws only when the
 * caster set, eye, sun or view direction has changed enough. The file also builds and pools town
 * shell meshes per active local view, uploads a fixed landscape-sampled surface texture, emits
 * treasure chest markers and places the treasure status panel. Several public properties record
 * the last frame's counts and rectangles for diagnostics and layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Numerics;
using Vortice.Mathematics;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ValteTor.Core;
using ValteTor.Common;
using ValteTor.Common.Browser;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable
{
    /// <summary>
    /// Selects casters twice with identical rules: once to hash the selection and once to draw it.
    /// Any change to the selection loop must be made in both loops, or the stored hash will
    /// describe a different set from the one drawn.
    /// </summary>
    private void RenderSunShadow(Simulation sim, PlanetVector eye, Vector3 forward, NativeSunBudget budget) {
        if (_sunCurrent == null) { return; }
        // Sorted ascending by the float key, so casters earlier in this order claim the caster and
        // triangle budgets first.
        _sunCasters.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        NativeSunView view = _sunCurrent;
        // This is 64-bit FNV-1a (offset basis and prime). It folds in the identity of each chosen
        // vertex buffer, its instance buffer when present, and its version, so replacing or
        // re-versioning a buffer changes the hash.
        ulong hash = 14695981039346656037UL;
        int chosen = 0, triangles = 0;
        foreach ((float _, NativeSunCaster caster) in _sunCasters) {
            // The checked multiply throws OverflowException rather than wrapping. For example, 36
            // indices drawn 10 times count as 12 × 10 = 120 triangles.
            int tris = checked(caster.Count / 3 * caster.InstanceCount);
            // Reaching the caster cap ends selection. An over-budget triangle count only skips
            // that caster, so a smaller later one can still fit: with a 1000 budget and 900 used,
            // a 200-triangle caster is skipped but a later 50-triangle one is taken.
            if (chosen >= budget.MaximumCasters) { break; }
            if (triangles + tris > budget.MaximumTriangles) { continue; }
            hash = (hash ^ (ulong)RuntimeHelpers.GetHashCode(caster.Vertices)) * 1099511628211UL;
            if (caster.Instances != null) { hash = (hash ^ (ulong)RuntimeHelpers.GetHashCode(caster.Instances)) * 1099511628211UL; }
            hash = (hash ^ (ulong)caster.Version) * 1099511628211UL;
            chosen++;
            triangles += tris;
        }
        long updateStarted = Stopwatch.GetTimestamp();
        // Seconds since the stored view was last redrawn, measured from the timestamp saved at its
        // last update.
        double age = (double)(updateStarted - view.Updated) / Stopwatch.Frequency;
        Vector3 sun = new(_sunConstants.Direction.X, _sunConstants.Direction.Y, _sunConstants.Direction.Z);
        // A view that was never drawn, or that was drawn for a different World object, must be
        // redrawn whatever else matches.
        bool scene = !view.Ready || !ReferenceEquals(view.World, sim.World);
        // Reuse needs the same caster hash, an eye shift of at most 0.75 units, a sun direction
        // change of at most 0.005, and a squared forward change of at most 0.03, which is a change
        // of about 0.17.
        bool unchanged = !scene
            && view.CastersHash == hash
            && eye.RelativeTo(view.Eye).LengthSquared() <= 0.75f * 0.75f
            && Vector3.DistanceSquared(view.Sun, sun) <= 0.005f * 0.005f
            && Vector3.DistanceSquared(view.Forward, forward) <= 0.03f;
        // Even when something changed, a view under 0.1 s old on the same world is kept. This caps
        // redraws at about ten per second, and the reported statistics are the stored ones.
        if (unchanged || !scene && age < 0.1) {
            LastSunShadowCasters = view.CasterCount;
            LastSunShadowTriangles = view.Triangles;
            LastSunShadowSubmitMilliseconds = view.SubmitMilliseconds;
            BindSunLighting(eye); return;
        }
        long started = Stopwatch.GetTimestamp();
        ID3D11DeviceContext d = _gd.Ctx;
        // Created once and reused. Culling is off so both faces of a surface cast shadows, and the
        // depth bias offsets stored depths to reduce self-shadowing.
        _sunRaster ??= _gd.Device.CreateRasterizerState(new RasterizerDescription {
            FillMode = FillMode.Solid, CullMode = CullMode.None, DepthClipEnable = true,
            DepthBias = 32, SlopeScaledDepthBias = 1.0f, DepthBiasClamp = 0.0002f
        });
        d.PSSetShaderResource(2, null); // depth target cannot be depth-output and shader input together
        // No colour target is bound; only the view's depth buffer is written.
        d.OMSetRenderTargets((ID3D11RenderTargetView)null!, view.Depth);
        // The shadow map is square, budget.Size texels on each side.
        d.RSSetViewport(0, 0, budget.Size, budget.Size, 0, 1);
        d.ClearDepthStencilView(view.Depth, DepthStencilClearFlags.Depth, 1, 0);
        d.IASetInputLayout(_gd.WorldLayout); d.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        d.RSSetState(_sunRaster); d.VSSetShader(_gd.WorldVS); d.PSSetShader(_gd.WorldPSDepth);
        d.VSSetConstantBuffer(0, _gd.FrameCBuf); d.PSSetConstantBuffer(0, _gd.FrameCBuf);
        d.PSSetSampler(0, _gd.PointSampler); d.PSSetShaderResource(0, _gd.AtlasSrv);
        d.OMSetDepthStencilState(_gd.DepthDefault, 0); d.OMSetBlendState(_gd.BlendOpaque);
        Vector3 up = new(_sunConstants.Up.X, _sunConstants.Up.Y, _sunConstants.Up.Z);
        // The origin snaps down to a 16-unit grid. For example, an eye X of 37.5 gives floor(2.34)
        // × 16 = 32. It therefore stays fixed while the eye moves within a cell, and the
        // projection works on small offsets from it.
        PlanetVector origin = new(Math.Floor(eye.X / 16d) * 16d, Math.Floor(eye.Y / 16d) * 16d, Math.Floor(eye.Z / 16d) * 16d);
        Matrix4x4 projection = NativeSunLighting.Projection(sun, up, forward, budget, eye.RelativeTo(origin), origin);
        chosen = 0; triangles = 0;
        foreach ((float _, NativeSunCaster caster) in _sunCasters) {
            int tris = checked(caster.Count / 3 * caster.InstanceCount);
            if (chosen >= budget.MaximumCasters) { break; }
            if (triangles + tris > budget.MaximumTriangles) { continue; }
            // Each caster is translated from its own anchor to the snapped origin before the
            // shared sun projection is applied.
            _gd.UpdateFrameCB(new FrameCB {
                ViewProj = Matrix4x4.CreateTranslation(caster.Anchor.RelativeTo(origin)) * projection,
                CamPos = new Vector4(0, 0, 0, 1)
            });
            // Instanced casters switch to the planet part shader and layout, with per-instance
            // data in slot 1 at a 24-byte stride. Plain casters restore the world shader and clear
            // slot 1 so no stale instance stream remains.
            if (caster.Instances != null) {
                EnsurePlanetPartShader(); d.VSSetShader(_planetPartVs); d.IASetInputLayout(_planetPartLayout);
                d.IASetVertexBuffer(1, caster.Instances, 24u, 0);
            } else {
                d.VSSetShader(_gd.WorldVS); d.IASetInputLayout(_gd.WorldLayout);
                d.IASetVertexBuffer(1, null, 0, 0);
            }
            // Vertex data uses a 44-byte stride and 32-bit indices.
            d.IASetVertexBuffer(0, caster.Vertices, 44u, 0);
            d.IASetIndexBuffer(caster.Indices, Format.R32_UInt, 0);
            if (caster.Instances != null) { d.DrawIndexedInstanced((uint)caster.Count, (uint)caster.InstanceCount, 0, 0, 0); }
            else { d.DrawIndexed((uint)caster.Count, 0, 0); }
            chosen++;
            triangles += tris;
        }
        // Unbinding the depth target lets BindSunLighting bind the same map as a shader resource
        // in slot 2. Slot 1 and the world shader state are restored for the draws that follow.
        d.OMSetRenderTargets((ID3D11RenderTargetView)null!, null);
        d.IASetVertexBuffer(1, null, 0, 0);
        d.IASetInputLayout(_gd.WorldLayout); d.VSSetShader(_gd.WorldVS);
        // Records exactly what the next call's reuse test compares. Updated is taken before
        // drawing, so the time spent drawing counts toward the view's age.
        view.Ready = true; view.World = sim.World; view.Origin = origin; view.Eye = eye;
        view.Projection = projection; view.Sun = sun; view.Forward = forward;
        view.CastersHash = hash; view.Updated = updateStarted; view.CasterCount = chosen; view.Triangles = triangles;
        LastSunShadowCasters = chosen; LastSunShadowTriangles = triangles; LastSunShadowUpdated = true;
        // Measures CPU time spent issuing the commands, not GPU execution time.
        LastSunShadowSubmitMilliseconds = (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
        view.SubmitMilliseconds = LastSunShadowSubmitMilliseconds;
        BindSunLighting(eye);
    }

    /// <summary>
    /// ShadowInfo and Atmosphere are reset on every call, so turning shadow or atmosphere off also
    /// clears the values left from an earlier bind.
    /// </summary>
    private void BindSunLighting(PlanetVector meshAnchor, bool shadow = true, bool atmosphere = true, bool surface = true) {
        NativeSunView? view = _sunCurrent;
        _sunConstants.ShadowInfo = Vector4.Zero;
        _sunConstants.Atmosphere = Vector4.Zero;
        if (view?.Ready == true && shadow) {
            _sunConstants.ShadowProjection = view.Projection;
            // Offset from the shadow origin to the mesh's own anchor, so meshes placed relative to
            // different anchors share one shadow projection.
            _sunConstants.ShadowOffset = new Vector4(meshAnchor.RelativeTo(view.Origin), 0);
            // Packs an enable flag, the texel size, a fixed bias and comparison-sampler support.
            // For example, a 2048 map gives a texel size of about 0.000488.
            _sunConstants.ShadowInfo = new Vector4(
                1.0f, 1.0f / view.Budget.Size, 2.5e-5f, _gd.SupportsShadowComparison ? 1 : 0);
            if (atmosphere && view.Budget.ScatterSteps > 0) {
                _sunConstants.Atmosphere = new Vector4(view.Budget.ScatterSteps, view.Budget.Radius, 0.003f, 0.12f);
            }
        }
        NativeSunConstants constants = _sunConstants;
        // With surface lighting off, the material Y value is zeroed in the uploaded constants,
        // which also disables city lighting below.
        if (!surface) { constants.Material.Y = 0; }
        _gd.UpdateSunConstants(constants);
        NativeCityLightConstants lights = _cityLights;
        lights.Offset = new Vector4(meshAnchor.RelativeTo(_cityLightOrigin), 0);
        // No grounded sun, no city light.
        if (!surface || constants.Material.Y <= 0 || lights.Info.X <= 0) { _gd.DisableCityLighting(); }
        else { _gd.UpdateCityLightConstants(lights); }
        // The shadow map goes to slot 2 only when it is requested and has been drawn at least
        // once; otherwise the slot is cleared. Samplers 1 and 2 supply point and comparison
        // sampling.
        _gd.Ctx.PSSetShaderResource(2, shadow && view?.Ready == true ? view.Resource : null);
        _gd.Ctx.PSSetSampler(1, _gd.PointSampler);
        _gd.Ctx.PSSetSampler(2, _gd.ShadowComparisonSampler);
    }

    /// <summary>
    /// BeginSunLighting yields the budget. A size of 0 means no shadow this frame, and the caster
    /// list is cleared before that check so no earlier casters remain.
    /// </summary>
    private void PlanetSunLighting(Simulation sim, int local, PlanetaryActor actor, IEnumerable<string> keys, float[] sun, float daylight) {
        NativeSunBudget budget = BeginSunLighting(
            sim, local, new Vector3(sun[0], sun[1], sun[2]), NativeSunLighting.SurfaceUp(sim.Planetary.Universe, actor.Position),
            daylight, actor.ViewForward.ToVector3(), sim.LocalCamera(local).FovY, (float)_planetViewportWidth / _planetViewportHeight);
        _sunCasters.Clear(); if (budget.Size == 0) { return; }
        bool photo = NativePhotoMode || sim.CityEngaged;
        Vector3 up = NativeSunLighting.SurfaceUp(sim.Planetary.Universe, actor.Position);
        // The focus point may be moved away from the eye. Its distance from the eye is published
        // for diagnostics, and casters are gathered within the budget radius plus 20 of it.
        PlanetVector focus = NativeSunLighting.FocusEye(actor.ViewEye, actor.ViewForward.ToVector3(), _postFocusHint, photo, up, LastSunFocusShift);
        LastSunFocusDistance = PlanetVector.Distance(focus, actor.ViewEye);
        foreach (string key in keys) {
            // Missing keys and parts flagged Far or Blend do not cast.
            if (!_planetGpu.TryGetValue(key, out PlanetGpu? part) || part.Far || part.Blend) { continue; }
            AddSunCaster(new NativeSunCaster(part.VertexBuffer, part.IndexBuffer, part.IndexCount, part.Anchor,
                part.Minimum, part.Maximum, part.Version), focus, budget.Radius + 20);
        }
        if (_planetPartViews.TryGetValue(local, out PlanetPartView? parts)) {
            foreach (PlanetPartBatch batch in parts.Batches) {
                if (batch.Far) { continue; }
                // Batches pass version 0, so for them only a change of buffer identity alters the
                // shadow hash.
                AddSunCaster(new NativeSunCaster(batch.Prototype.VertexBuffer, batch.Prototype.IndexBuffer, batch.Prototype.IndexCount,
                    parts.Anchor, batch.Min, batch.Max, 0, batch.InstanceBuffer, batch.Count), focus, budget.Radius + 20);
            }
        }
        AddRealTownSunCasters(focus, budget.Radius + 20);
        // In photo mode the forward passed is zero, so later forward changes never block reuse.
        RenderSunShadow(sim, focus, photo ? Vector3.Zero : actor.ViewForward.ToVector3(), budget);
    }

    /// <summary>
    /// City lighting is captured first, anchored at the zero origin. Up is fixed to +Y and the
    /// aspect ratio comes from the post lens values.
    /// </summary>
    private void LegacySunLighting(Simulation sim, Camera camera, SceneAtmosphere atmosphere, int local) {
        SetCityLighting(sim, BrowserCityLightCapture.Capture(sim, camera.Eye, atmosphere.DayLight,
            sim.GraphicsPresetSel, ChunkMesher.LightEffectsEnabled), PlanetVector.Zero);
        NativeSunBudget budget = BeginSunLighting(sim, local, atmosphere.SunDirection, Vector3.UnitY,
            atmosphere.DayLight, camera.Forward, camera.FovY, _post.Lens.Z / _post.Lens.W);
        _sunCasters.Clear(); if (budget.Size == 0) { return; }
        bool photo = NativePhotoMode || sim.CityEngaged;
        PlanetVector focus = NativeSunLighting.FocusEye(PlanetVector.From(camera.Eye), camera.Forward, _postFocusHint, photo, Vector3.UnitY, LastSunFocusShift);
        LastSunFocusDistance = PlanetVector.Distance(focus, PlanetVector.From(camera.Eye));
        // Each chunk mesh casts with a box spanning its horizontal half-extent around its center
        // and from Y 0 to its top.
        foreach (Gpu mesh in _mesh.Values) {
            AddSunCaster(new NativeSunCaster(mesh.VbO, mesh.IbO, mesh.CountO, PlanetVector.Zero,
                new Vector3(mesh.Center.X - mesh.HalfXZ.X, 0, mesh.Center.Z - mesh.HalfXZ.Y),
                new Vector3(mesh.Center.X + mesh.HalfXZ.X, mesh.TopY, mesh.Center.Z + mesh.HalfXZ.Y), 0), focus, budget.Radius + 20);
        }
        RenderSunShadow(sim, focus, photo ? Vector3.Zero : camera.Forward, budget);
    }

    private void DisposeSunLighting() {
        // Slot 2 is unbound before the views are disposed, so the context keeps no binding to a
        // released map.
        _gd.Ctx.PSSetShaderResource(2, null);
        foreach (NativeSunView view in _sunViews.Values) { view.Dispose(); }
        _sunViews.Clear(); _sunCurrent = null; _sunCasters.Clear();
        _sunRaster?.Dispose(); _sunRaster = null;
    }

    /// <summary>Measures terrain surface quads projected over water near the town, including whether each deep
    /// projection falls inside the camera's focus rectangle.</summary>
    public object NativeTerrainGeometryAudit(Simulation sim) {
        // Each record holds the drop height, the point, a padding size, the quad index and whether
        // the point lies in the focus rectangle.
        var projections = new List<(float Drop, Vector3 Center, float Size, int Quad, bool Focused)>(); int excavated = 0;
        if (sim.World.Landscape != null) foreach (PlanetGpu gpu in _planetGpu.Values) {
            float[]? projected = gpu.LandQuads; if (projected == null) { continue; }
            for (int q = 0; q < projected.Length; q += RealTownPack.ShellQuadStride) {
                // w3 acts as the quad centre and w0 and w1 as half-axes, giving four corners. Each
                // of the quad's two triangles is then tested at its centroid, such as w3 + (w1 −
                // w0) / 3 for the first.
                Vector3 w0 = F(projected, q), w1 = F(projected, q + 3), w2 = F(projected, q + 6), w3 = F(projected, q + 9);
                Vector3 c00 = w3 - w0 - w1, c10 = w3 - w0 + w1, c11 = w3 + w0 + w1, c01 = w3 + w0 - w1;
                foreach (Vector3 projectedPoint in new[] { (c00 + c10 + c11) / 3, (c00 + c11 + c01) / 3 }) {
                    // Only points that map back to Earth within 1800 units of the town origin on
                    // both X and Z are measured.
                    if (!sim.Planetary.Legacy.TryToOriginal(gpu.Anchor + PlanetVector.From(projectedPoint), out Vector3 point, out SpaceBody body)
                        || body != SpaceBody.Earth || MathF.Abs(point.X - BrickRealTownPlan.OriginX) > 1800f
                        || MathF.Abs(point.Z - BrickRealTownPlan.OriginZ) > 1800f) { continue; }
                    CityCell cell = sim.World.Landscape.Cell((int)MathF.Floor(point.X), (int)MathF.Floor(point.Z));
                    // Only cells whose water lies above the ground count. The drop is the height
                    // above the ground less 1, and only drops above 8 are recorded.
                    if (cell.Water <= cell.Height) { continue; }
                    excavated++; float drop = point.Y - cell.Height - 1;
                    Vector3 d = point - sim.Camera.Eye;
                    // Padding is twice the longer of the w1 and w2 axes. The focus test is 1.78
                    // times wider horizontally than vertically, and points behind the camera never
                    // count.
                    float depth = Vector3.Dot(d, sim.Camera.Forward), tan = MathF.Tan(sim.Camera.FovY * .5f), pad = MathF.Max(w1.Length(), w2.Length()) * 2;
                    Vector3 sideward = Vector3.Normalize(Vector3.Cross(sim.Camera.Forward, sim.Camera.Right));
                    bool focused = depth > 0 && MathF.Abs(Vector3.Dot(d, sim.Camera.Right)) <= depth * tan * 1.78f + pad && MathF.Abs(Vector3.Dot(d, sideward)) <= depth * tan + pad;
                    if (drop > 8) { projections.Add((drop, point, pad, q / RealTownPack.ShellQuadStride, focused)); }
                }
            }
        }
        return new {
            SurfaceQuadsExcavatedOverWater = excavated, Projections = projections.Count,
            MaximumDroppedHeight = projections.Count == 0 ? 0f : projections.Max(e => e.Drop),
            FocusedProjections = projections.Count(e => e.Focused),
            Worst = projections.OrderByDescending(e => e.Drop).Where(e => e.Focused).Take(12).Select(e => new { e.Drop, e.Center, e.Size, e.Quad }).ToArray()
        };
    }
    /// <summary>Total GPU bytes held by the pooled town shells.</summary>
    public long RealTownShellGpuBytes => _townShells.Sum(s => s.GpuBytes);

    /// <summary>Number of shells with pooled uploaded geometry.</summary>
    public int RealTownResidentShells => _townShells.Count(s => s.Vertices != null);

    /// <summary>Records the real-block shells this local view needs and releases every shell that no active view needs.</summary>
    private void RetainVisibleTownShells(Simulation sim, int local) {
        // A shell key is the shell index plus the source's level offset. Only sources at body
        // detail that are neither occluded nor seeded as surface buildings are counted.
        var keys = new HashSet<int>();
        for (int source = 0; source < _townShellOf.Length; source++) {
            if (_townShellOf[source] >= 0 && _townLevels[source] == (byte)RealTownDetail.Body
                && !_townOccluded[source] && !_nativeSeededSurfaceBuildings.Contains(source)) {
                keys.Add(_townShellOf[source] + TownShellLevel(source));
            }
        }
        // The current view's set is stored before pruning, so it is dropped as well if this local
        // player is inactive.
        _townShellViewKeys[local] = keys;
        foreach (int stale in _townShellViewKeys.Keys.Where(v => !sim.IsLocalPlayerActive(v)).ToArray()) { _townShellViewKeys.Remove(stale); }
        var union = new HashSet<int>();
        foreach (HashSet<int> viewKeys in _townShellViewKeys.Values) { union.UnionWith(viewKeys); }
        // A shell is released only when no remaining view's set contains it.
        for (int i = 0; i < _townShells.Length; i++) { if (!union.Contains(i)) { _townShells[i].Release(); } }
    }

    private void EnsureTownShell(TownShell shell) {
        // Already uploaded shells are kept as they are. A shell with no quads never gets a buffer,
        // so it is rebuilt on each call.
        if (shell.Vertices != null) { return; }
        // Prefers the native high shell, then the source itself at factor 1, otherwise a coarsened
        // copy.
        RealTownPack.Model high = NativeHighShell(shell.Source, shell.Level)
            ?? (shell.Factor == 1 ? shell.Source : shell.Source.CoarseShell(shell.Factor));
        // Each quad becomes four vertices and six indices, drawn as triangles (0,1,2) and (0,2,3).
        // The checked sizes throw on overflow.
        var vertices = new Vertex[checked(high.Shell.Length * 4)];
        var indices = new uint[checked(high.Shell.Length * 6)];
        Span<Vector3> c = stackalloc Vector3[4]; int vertex = 0, index = 0;
        foreach (RealTownPack.ShellQuad quad in high.Shell) {
            RealTownPack.ShellQuad surface = quad; high.ShellCorners(ref surface, c);
            bool toyStorySurface = ToyStorySurfaceShell(high.Id, surface.Colour);
            Vector2 marker = toyStorySurface ? ToyStorySurfaceMarker : TownSwatch(surface.Colour);
            float coverage = surface.Light / 255f;
            uint first = (uint)vertex;
            foreach (Vector3 p in c) { vertices[vertex++] = new Vertex(p, marker, coverage, default); }
            indices[index++] = first; indices[index++] = first + 1; indices[index++] = first + 2;
            indices[index++] = first; indices[index++] = first + 2; indices[index++] = first + 3;
        }
        if (indices.Length == 0) { return; }
        try {
            shell.Vertices = Vb(vertices, vertices.Length * Vertex.Stride); shell.Indices = Ib(indices); shell.IndexCount = indices.Length;
            // For example, 100 quads give 400 × 44 + 600 × 4 = 20000 bytes.
            shell.GpuBytes = vertices.Length * 44L + indices.Length * sizeof(uint);
            _townShellZeroNormal ??= Vb(new[] { Vector3.Zero }, 12);
        } catch { shell.Release(); throw; }
    }

    /// <summary>
    /// True only for that exact model id together with that exact colour.
    /// </summary>
    internal static bool ToyStorySurfaceShell(string model, uint colour)
        => model == "toystory-district-walks" && colour == 0x02d7ba8cu;

    /// <summary>Samples the landscape colour every second world unit to build the RGBA pixels of the surface texture.</summary>
    internal static byte[] ToyStorySurfacePixels() {
        // 348000 bytes is 300 × 290 pixels at 4 bytes each, the size the texture upload assumes.
        // Samples start at (1921, 201) and step 2 units; red comes from bits 16–23, green from
        // bits 8–15, blue from the low byte, and alpha is always opaque.
        byte[] pixels = new byte[348000];
        for (int y = 0; y < ToyStorySurfaceHeight; y++) { for (int x = 0; x < ToyStorySurfaceWidth; x++) {
            int c = BrickRealTownPlan.ToyStoryLandscapeRgb(1921 + x * 2, 201 + y * 2);
            int p = (y * ToyStorySurfaceWidth + x) * 4; pixels[p] = (byte)(c >> 16); pixels[p + 1] = (byte)(c >> 8); pixels[p + 2] = (byte)c; pixels[p + 3] = 255;
        } }
        return pixels;
    }

    /// <summary>Uploads the surface texture once and binds it to pixel shader slot 3.</summary>
    private void BindToyStorySurface() {
        if (_toyStorySurfaceView == null) {
            byte[] pixels = ToyStorySurfacePixels();
            var description = new Texture2DDescription {
                Width = 300, Height = 290, MipLevels = 1, ArraySize = 1,
                Format = Format.R8G8B8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Immutable, BindFlags = BindFlags.ShaderResource
            };
            // The array is pinned so its address stays valid while the immutable texture copies
            // it; the row pitch is 300 × 4 = 1200. The pin is always freed.
            GCHandle pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try {
                _toyStorySurfaceTexture = _gd.Device.CreateTexture2D(description, new[] { new SubresourceData(pin.AddrOfPinnedObject(), 1200) });
            } finally { pin.Free(); }
            _toyStorySurfaceView = _gd.Device.CreateShaderResourceView(_toyStorySurfaceTexture);
        }
        _gd.Ctx.PSSetShaderResource(3, _toyStorySurfaceView);
    }

    private void DisposeToyStorySurface() {
        // Slot 3 is unbound before its view is disposed.
        if (_toyStorySurfaceView != null) { _gd.Ctx.PSSetShaderResource(3, null); }
        _toyStorySurfaceView?.Dispose(); _toyStorySurfaceTexture?.Dispose();
        _toyStorySurfaceView = null; _toyStorySurfaceTexture = null;
    }

    /// <summary>Treasure chest markers emitted in the last frame.</summary>
    public int LastTreasureMarkerCount { get; private set; }
    public int LastTreasureMarkerVertexCount { get; private set; }
    public bool LastAlbumTreasureStatusDrawn { get; private set; }
    public bool LastTreasureFoundStatusDrawn { get; private set; }
    public bool LastFigureTargetStatusDrawn { get; private set; }
    public bool LastFigureFoundStatusDrawn { get; private set; }
    /// <summary>NDC rectangle of the treasure status panel.</summary>
    public (float Left, float Bottom, float Right, float Top) LastTreasureStatusRectNdc { get; private set; }

    /// <summary>Emits a small treasure chest built from boxes into the part scratch buffer.</summary>
    private void EmitTreasureChest(Vector3 position, float scale) {
        // Converts a centre and size in chest units into scaled min and max corners around the
        // position. The six boxes are body, lid, two bands, a latch and a top diamond.
        void Box(Vector3 center, Vector3 size, Tile tile) => EmitBoxAA(_partScratch, position + (center - size * .5f) * scale, position + (center + size * .5f) * scale, tile, 1);
        int before = _partScratch.Count;
        Box(Vector3.Zero, new Vector3(.72f, .42f, .52f), Tile.KistSide); Box(new Vector3(0, .24f, 0), new Vector3(.78f, .12f, .58f), Tile.KistTop);
        Box(new Vector3(-.23f, .02f, 0), new Vector3(.065f, .46f, .56f), Tile.Gold); Box(new Vector3(.23f, .02f, 0), new Vector3(.065f, .46f, .56f), Tile.Gold);
        Box(new Vector3(0, .06f, .28f), new Vector3(.12f, .16f, .045f), Tile.Gold); Box(new Vector3(0, .39f, 0), new Vector3(.11f, .11f, .11f), Tile.Diamond);
        // The vertex count is the growth of the scratch buffer during this chest.
        LastTreasureMarkerCount++; LastTreasureMarkerVertexCount += _partScratch.Count - before;
    }

    public static (float Left, float Bottom, float Right, float Top) TreasureStatusHudRect(
        int imgW, int imgH, int viewportW, int viewportH, bool pointerMode, bool minimapVisible,
        (float Left, float Bottom, float Right, float Top) interactionRect = default,
        (float Left, float Bottom, float Right, float Top) finderRect = default) {
        // Starts below the collection hint and moves down to keep a 16-canvas-pixel gap under the
        // controls and under any non-empty interaction or finder rectangle. For example, a scale
        // of 1 with a height of 1000 gives 0.016.
        float reserved = CollectionHintHudRect(imgW, imgH, viewportW, viewportH).y1;
        float reachHeight = 16f * UiCanvasScale / Math.Max(1, viewportH);
        reserved = Math.Min(reserved, HudControlRects(viewportW, viewportH, pointerMode).controls.y0 - reachHeight);
        // A rectangle with Right ≤ Left, including the default, is treated as absent.
        if (interactionRect.Right > interactionRect.Left) { reserved = Math.Min(reserved, interactionRect.Bottom - reachHeight); }
        if (finderRect.Right > finderRect.Left) { reserved = Math.Min(reserved, finderRect.Bottom - reachHeight); }
        var (statusW, statusH) = CornerNdc(imgW, imgH, viewportW, viewportH, 0.80f, 0.16f);
        // The panel is centred horizontally with its top at the reserved line, then fitted beside
        // the minimap.
        return FitHudBesideMinimap((-statusW * .5f, reserved - statusH, statusW * .5f, reserved),
            viewportW, viewportH, pointerMode, minimapVisible);
    }

    public bool CleanScreen { get; set; }

    /// <summary>Whether the quality window is shown.</summary>
    public bool QualityWindowVisible { get; set; }

    /// <summary>NDC rectangle of the quality window.</summary>
    public (float Left, float Bottom, float Right, float Top) QualityWindowRectNdc { get; private set; }

    /// <summary>
    /// Uploads the image into the quality window's texture, view and size fields, which are passed
    /// by reference.
    /// </summary>
    public void SetQualityWindowImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _qwTex, ref _qwSrv, ref _qwW, ref _qwH);
}
