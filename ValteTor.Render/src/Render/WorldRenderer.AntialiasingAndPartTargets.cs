/*
 * Chooses where each frame's world is drawn: a multisampled surface that is later resolved and
 * post-processed into the real output, or the output itself when that path is off or has failed.
 * It also draws the two arcade arenas, the held brick-part and prefab previews, and the placement
 * ghosts for parts, prefabs and town sets. The three ghost drawers share one vertex buffer, its
 * cache key and rotation, a scratch list and a position-profile cache, so a ghost is re-uploaded
 * only when its key or rotation changes. The hand previews share a vertex cache that is emptied
 * completely once it holds 96 entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.DXGI.Debug;
using ValteTor.Core;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable
{
    /// <summary>
    /// Returns the surface the world should be drawn into for this frame. Callers must later pass
    /// that same surface to FinishWorldAntialiasing. Any fallback returns the output unchanged.
    /// </summary>
    internal IRenderSurface BeginWorldAntialiasing(IRenderSurface output, int quality)
    {
        LastAntialiasingActive = false;
        LastAntialiasingSubmitMilliseconds = 0;
        // The first matching reason wins, so quality 0 on a lost device reports "low-preset". With
        // soft edges off, the surface is still used if the finishing pass, depth of field or
        // ambient occlusion wants it. In that case it is single-sample.
        string? reason = !SoftEdgesEnabled && !FinishingPass && !_postWantsDof && !_postWantsAo ? "soft-edges-off"
            : quality <= 0 ? "low-preset"
            : output.DeviceLost ? "device-lost"
            : NativeAntialiasing.TargetBytes(output.Width, output.Height) == 0 ? "target-budget"
            : null;
        if (reason != null)
        {
            // Fallback frees the multisample surface and the depth post targets, so no unused GPU
            // memory is held.
            _antialiasingSurface?.Dispose();
            _antialiasingSurface = null;
            ReleaseDepthPostTargets(false);
            AntialiasingFallbackReason = reason;
            return output;
        }
        // A failure sticks for as long as the output size stays the same. Only a resize retries
        // creation. This path leaves the earlier fallback reason in place.
        if (_antialiasingFailed && output.Width == _antialiasingFailedWidth
            && output.Height == _antialiasingFailedHeight)
        {
            _antialiasingSurface?.Dispose();
            _antialiasingSurface = null;
            return output;
        }
        try
        {
            EnsureAntialiasingShaders();
            // The sample count only grows above 1 when soft edges are on. Otherwise the surface is
            // a single-sample intermediate for the post passes.
            int samples = SoftEdgesEnabled ? NativePostProcessing.Samples(
                output.Width, output.Height, quality, NativePreviewQuality) : 1;
            // The count is halved until both the colour and depth formats support it. For example,
            // 8 unsupported for D32 gives 4, and 6 falls to 3 and then 1. The loop stops at 1.
            while (samples > 1 && (_gd.Device.CheckMultisampleQualityLevels(Vortice.DXGI.Format.R8G8B8A8_UNorm,
                (uint)samples) == 0 || _gd.Device.CheckMultisampleQualityLevels(Vortice.DXGI.Format.D32_Float,
                (uint)samples) == 0))
                samples /= 2;
            // The surface is rebuilt only when the width, height or sample count changes.
            // Otherwise the existing GPU resources are reused across frames.
            if (_antialiasingSurface == null || _antialiasingSurface.Width != output.Width
                || _antialiasingSurface.Height != output.Height
                || _antialiasingSurface.Samples != samples)
            {
                _antialiasingSurface?.Dispose();
                // The field is cleared before construction. If the constructor throws, the catch
                // then finds null and does not dispose the old surface a second time.
                _antialiasingSurface = null;
                _antialiasingSurface = new AntialiasingSurface(_gd, output, samples);
            }
            // The output is refreshed every frame, because a new output object of the same size
            // keeps the cached surface.
            _antialiasingSurface.Output = output;
            _antialiasingFailed = false;
            AntialiasingFallbackReason = "none";
            return _antialiasingSurface;
        }
        catch
        {
            _antialiasingSurface?.Dispose();
            _antialiasingSurface = null;
            _antialiasingFailed = true;
            _antialiasingFailedWidth = output.Width;
            _antialiasingFailedHeight = output.Height;
            AntialiasingFallbackReason = "resource-unavailable";
            return output;
        }
    }

    /// <summary>
    /// Does work only when the world was drawn into the antialiasing surface. Otherwise the output
    /// already holds the world and is returned untouched. The elapsed time is always recorded in
    /// the finally block.
    /// </summary>
    internal IRenderSurface FinishWorldAntialiasing(
        IRenderSurface world,
        IRenderSurface output,
        int x,
        int y,
        int width,
        int height)
    {
        if (!ReferenceEquals(world, _antialiasingSurface)) return output;
        long start = Stopwatch.GetTimestamp();
        var ctx = _gd.Ctx;
        var constants = new AntialiasingConstants
        {
            Texel = new Vector4(1f / output.Width, 1f / output.Height, 0, 0),
            Viewport = NativeAntialiasing.ViewportUv(output.Width, output.Height, x, y, width, height),
            Grade = FinishingPass && WorldEditions.UsesBrickParts(_gd.Atlas.Edition)
                && Environment.GetEnvironmentVariable("LOOK_NOGRADE") != "1"
                ? new Vector4(0.3f, 0.3f, 0.1f, 0.16f) : default
        };
        try
        {
            // The multisampled world is resolved first, then the native post pass writes the
            // result into the given region of the output.
            _antialiasingSurface!.Resolve(_gd, _antialiasingVs!, _post.Lens.X < 0f);
            RenderNativePost(output, x, y, width, height);
            // Reported as active only with soft edges on. The single-sample post-only path does
            // not count as antialiasing.
            LastAntialiasingActive = SoftEdgesEnabled;
        }
        catch (Exception exception)
        {
            // The shader resource and render targets are unbound before the resolved colour is
            // copied straight into the output region. The box spans x to x+width and y to
            // y+height, so the frame still shows the world without post.
            ctx.PSSetShaderResource(0, null);
            ctx.OMSetRenderTargets((ID3D11RenderTargetView?)null, null);
            ctx.CopySubresourceRegion(output.ColorTexture, 0, (uint)x, (uint)y, 0,
                _antialiasingSurface!.ResolvedColour, 0, new Vortice.Mathematics.Box(x, y, 0,
                x + width, y + height, 1));
            // Marks this size as failed, so the next BeginWorldAntialiasing returns the output
            // directly.
            _antialiasingFailed = true;
            _antialiasingFailedWidth = output.Width;
            _antialiasingFailedHeight = output.Height;
            AntialiasingFallbackReason = "submit-unavailable";
            NativePostFallbackReason = exception.Message;
            Console.Error.WriteLine($"Native post fallback: {exception.Message}");
        }
        finally
        {
            // Rebinds the output targets and viewport on success and on failure alike, so later
            // drawing lands in the output.
            ctx.PSSetShaderResource(0, null);
            ctx.OMSetRenderTargets(output.Rtv, output.Dsv);
            ctx.RSSetViewport(x, y, width, height);
            // Converts timestamp ticks to milliseconds. For example, 30000 ticks at a 10,000,000
            // Hz frequency gives 3 ms.
            LastAntialiasingSubmitMilliseconds = (Stopwatch.GetTimestamp() - start)
                * 1000.0 / Stopwatch.Frequency;
        }
        return output;
    }

    /// <summary>
    /// Releases the surface, constant buffer and both shaders. Each field is nulled so a repeated
    /// call finds nothing to release.
    /// </summary>
    private void DisposeAntialiasing()
    {
        _antialiasingSurface?.Dispose();
        _antialiasingSurface = null;
        _antialiasingConstants?.Dispose();
        _antialiasingConstants = null;
        _antialiasingPs?.Dispose();
        _antialiasingPs = null;
        _antialiasingVs?.Dispose();
        _antialiasingVs = null;
    }

    /// <summary>
    /// Slot 0 is the lane runner and slot 1 the kart time trial. Clearing the buffers and the
    /// simulation reference makes the next draw rebuild both.
    /// </summary>
    private void DisposeArcadeArena()
    {
        for (int slot = 0; slot < 2; slot++)
        {
            _arcadeArenaVbs[slot]?.Dispose();
            _arcadeArenaVbs[slot] = null;
            _arcadeArenaCounts[slot] = 0;
        }
        _arcadeShowcaseVb?.Dispose();
        _arcadeShowcaseVb = null;
        _arcadeShowcaseVertices = 0;
        _arcadeArenaSim = null;
    }

    /// <summary>
    /// For each arena slot, decides whether to draw the whole arena or only its station. It skips
    /// slots out of range, rebuilds a slot's vertex buffer when any cached input changed, then
    /// draws it with world shaders.
    /// </summary>
    private void DrawArcadeArena(Simulation sim, Vector3 eye, float far)
    {
        // A different simulation instance invalidates every cached buffer, because origins and
        // scores belong to that simulation.
        if (!ReferenceEquals(sim, _arcadeArenaSim))
        {
            DisposeArcadeArena();
            _arcadeArenaSim = sim;
        }
        var ctx = _gd.Ctx;
        bool shaderReady = false;
        for (int slot = 0; slot < 2; slot++)
        {
            ArcadeGameKind kind = slot == 0 ? ArcadeGameKind.LaneRunner
                : ArcadeGameKind.KartTimeTrial;
            Vector3 origin = sim.ArcadeArenaOrigin(kind);
            Vector3 station = slot == 0 ? sim.ArcadeRunnerStation
                : sim.ArcadeKartStation;
            float yaw = sim.ArcadeArenaYaw(kind);
            bool permanent = sim.HasPermanentArcadeArenas;
            // The full arena is shown when arenas are permanent, or when the running arcade game
            // is this slot's kind.
            bool full = permanent ? true : sim.Arcade?.Kind == kind;
            // A station alone is culled within min(far, 80) using squared distance. For example,
            // far 200 gives an 80-unit radius, which is compared against 6400.
            bool near = full
                ? SceneGeometryWriter.ArcadeArenaNear(kind, origin, eye, far, yaw)
                : Vector3.DistanceSquared(eye, station) <= MathF.Min(far, 80f)
                    * MathF.Min(far, 80f);
            if (!near) continue;
            int score = slot == 0 ? sim.RunnerBestScore : sim.KartBestScore;
            // Any change in origin, station, best score, yaw, full flag or permanence rebuilds the
            // buffer. This is how a new best score reaches the station geometry.
            if (_arcadeArenaVbs[slot] == null || _arcadeArenaOrigins[slot] != origin
                || _arcadeArenaStations[slot] != station || _arcadeArenaScores[slot] != score
                || _arcadeArenaYaws[slot] != yaw || _arcadeArenaFull[slot] != full
                || _arcadeArenaPermanent[slot] != permanent)
            {
                _arcadeArenaVbs[slot]?.Dispose();
                var vertices = new List<Vertex>(7000);
                var writer = new SceneGeometryWriter(_gd.Atlas, vertices);
                // The station is always emitted. The arena appears only when full, and the
                // approach only when permanent. Permanent stations use yaw 0 and a false final
                // flag.
                if (full) writer.EmitArcadeArena(kind, origin, yaw);
                writer.EmitArcadeStation(kind, station, score,
                    permanent ? 0 : yaw, !permanent);
                if (permanent) writer.EmitArcadeApproach(kind, station);
                _arcadeArenaCounts[slot] = vertices.Count;
                var data = vertices.ToArray();
                _arcadeArenaVbs[slot] = _gd.Device.CreateBuffer(data, new BufferDescription(
                    (uint)(data.Length * Vertex.Stride), BindFlags.VertexBuffer));
                // Only slot 0 owns the showcase. It reuses the same writer after clearing the
                // list, and leaves the showcase buffer null when nothing is emitted, which happens
                // whenever arenas are not permanent.
                if (slot == 0)
                {
                    _arcadeShowcaseVb?.Dispose();
                    _arcadeShowcaseVb = null;
                    vertices.Clear();
                    if (permanent) writer.EmitArcadeShowcase(origin, yaw);
                    _arcadeShowcaseVertices = vertices.Count;
                    data = vertices.ToArray();
                    if (data.Length > 0) _arcadeShowcaseVb = _gd.Device.CreateBuffer(data, new BufferDescription(
                        (uint)(data.Length * Vertex.Stride), BindFlags.VertexBuffer));
                }
                _arcadeArenaOrigins[slot] = origin; _arcadeArenaStations[slot] = station;
                _arcadeArenaScores[slot] = score; _arcadeArenaYaws[slot] = yaw;
                _arcadeArenaFull[slot] = full; _arcadeArenaPermanent[slot] = permanent;
            }
            // Pipeline state is set once, at the first slot that passes the range test. When both
            // slots are skipped, no state is touched.
            if (!shaderReady)
            {
                ctx.PSSetShader(_gd.WorldPSOpaque);
                ctx.OMSetDepthStencilState(NativeDepthDefault);
                ctx.OMSetBlendState(_gd.BlendOpaque);
                ctx.RSSetState(_gd.RasterNoCull);
                shaderReady = true;
            }
            ctx.IASetVertexBuffer(0, _arcadeArenaVbs[slot]!, Vertex.Stride);
            ctx.Draw((uint)_arcadeArenaCounts[slot], 0);
            LastDrawCalls++;
            // The showcase is hidden while any arcade game is running.
            if (slot == 0 && !sim.ArcadeActive && _arcadeShowcaseVb != null)
            {
                ctx.IASetVertexBuffer(0, _arcadeShowcaseVb, Vertex.Stride);
                ctx.Draw((uint)_arcadeShowcaseVertices, 0);
                LastDrawCalls++;
            }
        }
    }

    /// <summary>
    /// Vertex count of the most recent ghost upload, written by all three target drawers.
    /// </summary>
    public int LastPartGhostVertices => _partGhostCount;

    /// <summary>
    /// Returns true only when preview vertices were appended to the hand scratch list. A selected
    /// prefab takes precedence, then a town set, which records only its name and plan flag, then
    /// the single part.
    /// </summary>
    private bool EmitBrickPartInHand(Simulation sim, int local,
        Vector3 center, Vector3 right, Vector3 up, Vector3 forward)
    {
        var prefab = sim.SelectedBrickPrefab(local);
        if (prefab.Id != null)
            return EmitBrickPrefabInHand(prefab, center, right, up, forward);
        var townSet = sim.SelectedTownSet(local is >= 1 and <= 4 ? local : 1);
        if (townSet.Model != null)
        {
            _lastSelectedHandName = $"{townSet.SetNumber} · {townSet.Name}";
            _lastSelectedHandIsPlan = true;
            _lastSelectedHandVertices = 0;
            return false;
        }
        // Player slots outside 1 to 4 fall back to slot 1.
        local = local is >= 1 and <= 4 ? local : 1;
        var selection = sim.GetPartSelection(local);
        var definition = BrickPartCatalog.GetPart(selection.PartId);
        var key = (selection.PartId, selection.Colour);
        if (!_partHandPreviews.TryGetValue(key, out var previewBase))
        {
            // The indexed mesh is flattened into a plain triangle list: opaque triangles first,
            // blended ones after.
            var mesh = BrickPartMeshBuilder.Build(_gd.Atlas, key.PartId, key.Colour,
                true, true);
            previewBase = new Vertex[mesh.OpaqueIdx.Count + mesh.BlendIdx.Count];
            for (int i = 0; i < mesh.OpaqueIdx.Count; i++)
                previewBase[i] = mesh.Opaque[(int)mesh.OpaqueIdx[i]];
            for (int i = 0; i < mesh.BlendIdx.Count; i++)
                previewBase[mesh.OpaqueIdx.Count + i] = mesh.Blend[(int)mesh.BlendIdx[i]];
            // At 96 entries the whole cache is emptied rather than evicting a single entry.
            if (_partHandPreviews.Count >= 96)
                _partHandPreviews.Clear();
            _partHandPreviews[key] = previewBase;
        }
        // The largest body dimension sets the scale. A span of 2 gives 0.28/2 = 0.14, while spans
        // below 1 keep 0.28, so small parts are never enlarged.
        float horizontalSpan = MathF.Max((float)definition.BodyHeightWorld,
            MathF.Max((float)definition.BodyWidthWorld, (float)definition.BodyDepthWorld));
        float scale = 0.28f / MathF.Max(1f, horizontalSpan);
        // Keep the generated part's grip at the local origin instead of the
        // centre of its combined bounds, so hand placement remains consistent
        // when a part geometry changes bounds.
        var gripOffset = new Vector3(0f, (float)definition.BodyHeightWorld * 0.5f, 0f);
        // Each vertex is shifted by the grip, turned by the selected quarter turns, scaled, and
        // then laid onto the hand's right/up/forward basis around the centre.
        foreach (var source in previewBase)
        {
            var vertex = source;
            vertex.Pos = center
                + right * (BrickPartPlacement.Rotate(source.Pos - gripOffset, selection.QuarterTurns).X * scale)
                + up * (BrickPartPlacement.Rotate(source.Pos - gripOffset, selection.QuarterTurns).Y * scale)
                + forward * (BrickPartPlacement.Rotate(source.Pos - gripOffset, selection.QuarterTurns).Z * scale);
            _handScratch.Add(vertex);
        }
        _lastSelectedHandName = $"{selection.PartId} · {definition.Name}";
        _lastSelectedHandIsPlan = false;
        _lastSelectedHandVertices = previewBase.Length;
        return true;
    }

    /// <summary>
    /// Draws the translucent placement ghost for a single brick part. It hands off to the town-set
    /// or prefab drawer when one of those is selected, and returns early whenever the player's
    /// hands or the game mode leave no build tool.
    /// </summary>
    private void DrawBrickPartTarget(Simulation sim, int local = 1,
        PlanetVector? renderOrigin = null)
    {
        // A carried mission object displaces the player's build tool.
        if (sim.StoryMissionCarrying(local)) return;
        local = local is >= 1 and <= 4 ? local : 1;
        // Cleared here so every early return below leaves no ghost id reported.
        LastPartGhostId = "";
        if (sim.ArcadeActive || sim.BoardGameActive) return;
        if (sim.HasCarriedCake(local) || sim.EmptyHandsForLocal(local)) return;
        if (sim.SelectedTownSet(local).Model != null)
        {
            DrawTownSetTarget(sim, local, renderOrigin);
            return;
        }
        if (sim.SelectedBrickPrefab(local).Id != null)
        {
            DrawBrickPrefabTarget(sim, local, renderOrigin);
            return;
        }
        var target = sim.GetPartTarget(local);
        // A zero position with no hit part means there is no target this frame.
        if (target.HitPartId == 0 && target.Position == Vector3.Zero) return;
        var selection = sim.GetPartSelection(local);
        var frame = PartGhostFrame(sim, target.Position, renderOrigin);
        var ghostKey = (selection.PartId, frame.position, selection.QuarterTurns);
        // Positions are cached per part id alone. Whichever colour is selected first builds the
        // profile, and later colours reuse it.
        if (!_partGhostProfiles.TryGetValue(selection.PartId, out var definitionVertices))
        {
            var mesh = BrickPartMeshBuilder.Build(_gd.Atlas, selection.PartId, selection.Colour, false, true);
            definitionVertices = new Vector3[mesh.OpaqueIdx.Count + mesh.BlendIdx.Count];
            for (int i = 0; i < mesh.OpaqueIdx.Count; i++)
                definitionVertices[i] = mesh.Opaque[(int)mesh.OpaqueIdx[i]].Pos;
            for (int i = 0; i < mesh.BlendIdx.Count; i++)
                definitionVertices[mesh.OpaqueIdx.Count + i] = mesh.Blend[(int)mesh.BlendIdx[i]].Pos;
            _partGhostProfiles[selection.PartId] = definitionVertices;
        }
        // The shared buffer is rebuilt only when the key or rotation changes. Part, prefab and
        // town-set keys differ in their first element, so switching between them always triggers a
        // re-upload.
        if (_partGhostVb == null || !_partGhostKey.Equals(ghostKey) || _partGhostRotation != frame.rotation)
        {
            _partGhostKey = ghostKey; _partGhostRotation = frame.rotation;
            _partGhostScratch.Clear();
            foreach (var vertex in definitionVertices)
                _partGhostScratch.Add(frame.position + Vector3.Transform(
                    BrickPartPlacement.Rotate(vertex, selection.QuarterTurns), frame.rotation));
            _partGhostCount = _partGhostScratch.Count;
            // The stride is 12 bytes because each ghost vertex is a bare Vector3 position.
            EnsureBuf(ref _partGhostVb, ref _partGhostCap, _partGhostCount, 12, 64);
            UploadList(_partGhostVb, _partGhostScratch, _partGhostCap, 12);
        }
        if (_partGhostCount == 0) return;
        LastPartGhostId = selection.PartId;
        var ctx = _gd.Ctx;
        ctx.IASetInputLayout(_gd.SolidLayout);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.IASetVertexBuffer(0, _partGhostVb, 12);
        ctx.VSSetShader(_gd.SolidVS);
        // The ghost shader marks a valid placement, the blocked shader an invalid one.
        ctx.PSSetShader(target.Valid ? _gd.SolidPartGhostPS : _gd.SolidPartBlockedPS);
        // Depth is read but not written, so the ghost is hidden behind world geometry yet never
        // occludes later draws. Afterwards only the blend, input layout and vertex shader are
        // restored to world settings.
        ctx.OMSetDepthStencilState(NativeDepthReadOnly);
        ctx.OMSetBlendState(_gd.BlendAlpha);
        ctx.RSSetState(_gd.RasterBackCull);
        ctx.Draw((uint)_partGhostCount, 0);
        ctx.OMSetBlendState(_gd.BlendOpaque);
        ctx.IASetInputLayout(_gd.WorldLayout);
        ctx.VSSetShader(_gd.WorldVS);
    }

    /// <summary>
    /// Merges every local part of a prefab into one triangle list in prefab space, via each part's
    /// ToWorld. The "prefab:" key prefix keeps these entries distinct from single-part entries in
    /// the shared cache.
    /// </summary>
    private Vertex[] BrickPrefabHandVertices(BrickPartPrefabDefinition definition)
    {
        var key = ($"prefab:{definition.Id}", 0);
        if (_partHandPreviews.TryGetValue(key, out var cached)) return cached;
        var vertices = new List<Vertex>();
        foreach (var part in definition.LocalParts)
        {
            var mesh = BrickPartMeshBuilder.Build(_gd.Atlas, part.PartId, part.Colour,
                false, false);
            foreach (uint j in mesh.OpaqueIdx)
            {
                var v = mesh.Opaque[(int)j]; v.Pos = part.ToWorld(v.Pos); vertices.Add(v);
            }
            foreach (uint j in mesh.BlendIdx)
            {
                var v = mesh.Blend[(int)j]; v.Pos = part.ToWorld(v.Pos); vertices.Add(v);
            }
        }
        if (_partHandPreviews.Count >= 96) _partHandPreviews.Clear();
        return _partHandPreviews[key] = vertices.ToArray();
    }

    /// <summary>
    /// The size is width × 0.25, height × 0.1, depth × 0.25, and vertices are shifted by it before
    /// rotating. For a 4 by 2 stud, 3-plate prefab, the scale is 0.28 / max(1, max(0.6, 2)) = 0.14.
    /// </summary>
    private bool EmitBrickPrefabInHand(BrickPartPrefabSelection selection,
        Vector3 center, Vector3 right, Vector3 up, Vector3 forward)
    {
        var definition = BrickPartPrefabCatalog.Find(selection.Id);
        var preview = BrickPrefabHandVertices(definition);
        var size = new Vector3(definition.WidthStuds * 0.25f,
            definition.HeightPlates * 0.1f, definition.DepthStuds * 0.25f);
        float scale = 0.28f / MathF.Max(1f, MathF.Max(definition.HeightPlates * 0.2f,
            MathF.Max((float)definition.WidthStuds, (float)definition.DepthStuds) * 0.5f));
        foreach (var source in preview)
        {
            var vertex = source;
            var rotated = BrickPartPlacement.Rotate(source.Pos - size, selection.QuarterTurns) * scale;
            vertex.Pos = center + right * rotated.X + up * rotated.Y
                + forward * rotated.Z;
            _handScratch.Add(vertex);
        }
        _lastSelectedHandName = selection.Name;
        _lastSelectedHandIsPlan = true;
        _lastSelectedHandVertices = preview.Length;
        return true;
    }

    /// <summary>
    /// Without a render origin or planetary data, the position is used as-is with no rotation.
    /// Otherwise it becomes global, is made relative to the render origin, and takes the surface
    /// orientation at that point.
    /// </summary>
    private static (Vector3 position, Quaternion rotation) PartGhostFrame(
        Simulation sim, Vector3 position, PlanetVector? origin)
    {
        if (!origin.HasValue || sim.Planetary == null) return (position, Quaternion.Identity);
        return (sim.Planetary.OriginalToGlobal(position).RelativeTo(origin.Value),
            sim.Planetary.OriginalOrientation(position));
    }

    private void DrawBrickPrefabTarget(Simulation sim, int local,
        PlanetVector? renderOrigin)
    {
        var selection = sim.SelectedBrickPrefab(local);
        var target = sim.GetBrickPrefabTarget(local);
        if (target.Position == Vector3.Zero) return;
        var definition = BrickPartPrefabCatalog.Find(selection.Id);
        var profileKey = $"prefab:{selection.Id}";
        var frame = PartGhostFrame(sim, target.Position, renderOrigin);
        var ghostKey = (profileKey, frame.position, selection.QuarterTurns);
        // The ghost profile reuses the hand-preview geometry, keeping only positions.
        if (!_partGhostProfiles.TryGetValue(profileKey, out var definitionVertices))
        {
            var preview = BrickPrefabHandVertices(definition);
            definitionVertices = new Vector3[preview.Length];
            for (int i = 0; i < preview.Length; i++) definitionVertices[i] = preview[i].Pos;
            _partGhostProfiles[profileKey] = definitionVertices;
        }
        if (_partGhostVb == null || !_partGhostKey.Equals(ghostKey)
            || _partGhostRotation != frame.rotation)
        {
            _partGhostKey = ghostKey; _partGhostRotation = frame.rotation;
            _partGhostScratch.Clear();
            // Shifts the rotated prefab by a per-turn offset. For 4 by 2 studs, turn 1 gives
            // (1,0,0) and turn 2 gives (2,0,1). Any other value adds nothing.
            float halfX = definition.WidthStuds / 2f, halfZ = definition.DepthStuds / 2f;
            var lower = selection.QuarterTurns switch
            {
                1 => new Vector3(halfZ, 0, 0),
                2 => new Vector3(halfX, 0, halfZ),
                3 => new Vector3(0, 0, halfX),
                _ => Vector3.Zero
            };
            foreach (var vertex in definitionVertices)
                _partGhostScratch.Add(frame.position + Vector3.Transform(lower
                    + BrickPartPlacement.Rotate(vertex, selection.QuarterTurns), frame.rotation));
            _partGhostCount = _partGhostScratch.Count;
            EnsureBuf(ref _partGhostVb, ref _partGhostCap, _partGhostCount, 12, 64);
            UploadList(_partGhostVb, _partGhostScratch, _partGhostCap, 12);
        }
        if (_partGhostCount == 0) return;
        LastPartGhostId = profileKey;
        var ctx = _gd.Ctx;
        ctx.IASetInputLayout(_gd.SolidLayout);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.IASetVertexBuffer(0, _partGhostVb, 12);
        ctx.VSSetShader(_gd.SolidVS);
        ctx.PSSetShader(target.Valid ? _gd.SolidPartGhostPS : _gd.SolidPartBlockedPS);
        ctx.OMSetDepthStencilState(NativeDepthReadOnly);
        ctx.OMSetBlendState(_gd.BlendAlpha);
        ctx.RSSetState(_gd.RasterBackCull);
        ctx.Draw((uint)_partGhostCount, 0);
        ctx.OMSetBlendState(_gd.BlendOpaque);
        ctx.IASetInputLayout(_gd.WorldLayout);
        ctx.VSSetShader(_gd.WorldVS);
    }

    private void DrawTownSetTarget(Simulation sim, int local,
        PlanetVector? renderOrigin)
    {
        var selection = sim.SelectedTownSet(local);
        var target = sim.GetTownSetTarget(local);
        // Nothing is drawn unless the model has collision boxes in the town model table.
        if (target.Position == Vector3.Zero
            || World.RealTownModelBoxes == null
            || !World.RealTownModelBoxes.TryGetValue(selection.Model, out var gameBoxes)) return;
        // Quarter turns are part of the profile key because the rotation is baked into the cached
        // boxes, not applied afterwards.
        string profileKey = $"townset:{selection.Model}:{target.QuarterTurns}";
        var frame = PartGhostFrame(sim, target.Position, renderOrigin);
        var ghostKey = (profileKey, frame.position, target.QuarterTurns);
        if (!_partGhostProfiles.TryGetValue(profileKey, out var definitionVertices))
        {
            // Large models keep only their TownSetGhostBoxes largest boxes, ranked by volume, to
            // bound the ghost's vertex count.
            var ghostBoxes = gameBoxes.Length <= TownSetGhostBoxes ? gameBoxes
                : gameBoxes.OrderByDescending(box => (box.Item2 - box.Item1).X
                    * (box.Item2 - box.Item1).Y * (box.Item2 - box.Item1).Z)
                    .Take(TownSetGhostBoxes).ToArray();
            // Each box contributes 36 vertices, which is 12 triangles.
            definitionVertices = new Vector3[ghostBoxes.Length * 36];
            int v = 0;
            foreach (var (min, max) in ghostBoxes)
            {
                // Rotate both corners, then rebuild an axis-aligned box from them.
                var a = BrickPartPlacement.Rotate(min, target.QuarterTurns);
                var b = BrickPartPlacement.Rotate(max, target.QuarterTurns);
                var lo = Vector3.Min(a, b);
                var hi = Vector3.Max(a, b);
                // Index bits choose corners: bit 0 picks X, bit 1 Y, and bit 2 Z. For example, 5
                // gives (hi.X, lo.Y, hi.Z).
                foreach (int idx in GhostBoxIndices)
                    definitionVertices[v++] = new Vector3(
                        (idx & 1) != 0 ? hi.X : lo.X,
                        (idx & 2) != 0 ? hi.Y : lo.Y,
                        (idx & 4) != 0 ? hi.Z : lo.Z);
            }
            _partGhostProfiles[profileKey] = definitionVertices;
        }
        if (_partGhostVb == null || !_partGhostKey.Equals(ghostKey)
            || _partGhostRotation != frame.rotation)
        {
            _partGhostKey = ghostKey; _partGhostRotation = frame.rotation;
            _partGhostScratch.Clear();
            foreach (var vertex in definitionVertices)
                _partGhostScratch.Add(frame.position + Vector3.Transform(vertex, frame.rotation));
            _partGhostCount = _partGhostScratch.Count;
            EnsureBuf(ref _partGhostVb, ref _partGhostCap, _partGhostCount, 12, 64);
            UploadList(_partGhostVb, _partGhostScratch, _partGhostCap, 12);
        }
        if (_partGhostCount == 0) return;
        LastPartGhostId = profileKey;
        var ctx = _gd.Ctx;
        ctx.IASetInputLayout(_gd.SolidLayout);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.IASetVertexBuffer(0, _partGhostVb, 12);
        ctx.VSSetShader(_gd.SolidVS);
        ctx.PSSetShader(target.Valid ? _gd.SolidPartGhostPS : _gd.SolidPartBlockedPS);
        ctx.OMSetDepthStencilState(NativeDepthReadOnly);
        ctx.OMSetBlendState(_gd.BlendAlpha);
        // Unlike the other ghosts, both faces of the boxes are drawn.
        ctx.RSSetState(_gd.RasterNoCull);
        ctx.Draw((uint)_partGhostCount, 0);
        ctx.OMSetBlendState(_gd.BlendOpaque);
        ctx.IASetInputLayout(_gd.WorldLayout);
        ctx.VSSetShader(_gd.WorldVS);
    }

    /// <summary>
    /// Returns the default clearance when camera clearance is disabled.
    /// </summary>
    private CameraClearance FlatClearance(Simulation sim, int slot)
    {
        return CameraClearanceEnabled
            ? sim.CameraClearanceFor(slot) : default(CameraClearance);
    }

    public int LastCameraClearedActors { get; private set; }
    public int LastCameraClearedEntities { get; private set; }
    public int LastCameraClearedTownFigures { get; private set; }
}
