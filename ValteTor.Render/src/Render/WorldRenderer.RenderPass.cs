/*
 * Draws one viewport of a frame: the 3D world first, then the screen-space HUD and menu overlays
 * on top. The method sets up presentation and antialiasing, then either hands the world to the
 * planetary renderer or runs the flat-world path. That path captures the atmosphere, adjusts the
 * camera, uploads frame constants, syncs chunks and lighting, and culls chunks into a
 * distance-sorted draw list. It then draws an opaque pass front to back, entities, a blended pass
 * back to front, effects and the first-person hand. The UI section places cards whose rectangles
 * depend on each other, so rectangles computed earlier feed later placements and are published
 * through Last* properties. Split-screen calls this once per viewport; the isPrimaryViewport flag
 * gates the sky, clouds, particles, most HUD cards and the per-frame status resets.
 */
using System.Numerics;
using System.Diagnostics;
using System.Threading.Channels;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using ValteTor.Core;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable
{
    /// <summary>
    /// vx, vy, vw and vh are the pixel viewport inside the surface. When splitPlayerIndex is
    /// outside 1..4, including the default 0, it is mapped to player 1 everywhere it selects a
    /// player.
    /// </summary>
    public void RenderPass(IRenderSurface s, Simulation sim, bool hud,
        int vx, int vy, int vw, int vh, bool clearTarget,
        bool isPrimaryViewport = true, int splitPlayerIndex = 0)
    {
        // These three setup calls run for both the planetary and the flat-world path, before the
        // surface is swapped for antialiasing.
        PrepareWorldEdition(sim);
        BeginNativePresentation(sim);
        ConfigureNativePost(sim);
        // finalSurface keeps the caller's surface, because s may be replaced by an intermediate
        // antialiasing target until FinishWorldAntialiasing hands back the surface that the UI is
        // drawn on.
        IRenderSurface finalSurface = s;
        s = BeginWorldAntialiasing(s, sim.GraphicsPresetSel);
        // A planetary world replaces the whole flat-world block below; antialiasing finish and all
        // UI drawing after it still run for both paths.
        if (sim.Planetary != null) { RenderPlanetaryWorld(s, sim, vx, vy, vw, vh, clearTarget, splitPlayerIndex is >= 1 and <= 4 ? splitPlayerIndex : 1); }
        else
        {
        var ctx = _gd.Ctx;
        // atmos is a snapshot of sky, fog and light values; the following Christmas step may
        // replace it with a modified copy through the with-expression.
        var atmos = SceneAtmosphere.Capture(sim);
        UpdateChristmasState(sim);
        // The winter tint applies only when the Christmas state is active, a profile exists, the
        // camera is not submerged and the scene is essentially not in space (Space at most 0.01).
        if (_christmasState.Active && _christmasProfile != null && !sim.IsSubmerged && atmos.Space <= 0.01f)
            atmos = atmos with { SkyColor = _christmasProfile.Winter(atmos.SkyColor, _christmasProfile.WinterSky), FogColor = _christmasProfile.Winter(atmos.FogColor, _christmasProfile.WinterFog) };
        var sky = atmos.SkyColor;
        // Targets and viewport are bound here for the clears, and again later after the sync and
        // lighting steps, so that the world draws use s and this viewport.
        ctx.OMSetRenderTargets(s.Rtv, s.Dsv);
        ctx.RSSetViewport(vx, vy, vw, vh, 0, 1);
        if (clearTarget)
        {
            // A full clear paints the viewport with the sky colour at alpha 1, so any area no
            // geometry covers already shows sky.
            ctx.ClearRenderTargetView(s.Rtv, new Color4(sky.X, sky.Y, sky.Z, 1));
            ctx.ClearDepthStencilView(s.Dsv, DepthStencilClearFlags.Depth, 1f, 0);
        }
        else
        {
            // Ein gemeinsamer Bildspeicher kann die Splitscreen-Hälften nacheinander enthalten: seine
            // alte Tiefe hätte die zweite Ansicht sichtbarer Blöcke verworfen. Farbe bleibt unberührt;
            // die geometrische Trennung übernimmt der Ziel-Viewport.
            ctx.ClearDepthStencilView(s.Dsv, DepthStencilClearFlags.Depth, 1f, 0);
        }
        // Aspect comes from the viewport, not the surface, so each split-screen half gets its own
        // correct projection.
        float aspect = (float)vw / vh;
        // Nebenansichten bekommen eine verkürzte Sichtweite, aber nie unter 60 Blöcke.
        var viewCamera = sim.Camera;
        // Example: Far 200 becomes 120; Far 80 gives 48, which is raised to the 60-block minimum.
        if (!isPrimaryViewport)
        {
            viewCamera.Far = MathF.Max(60f, viewCamera.Far * 0.6f);
        }
        // Shake is skipped entirely in reduced-motion mode and when CamShake is at most 0.01.
        if (!sim.ReducedMotion && sim.CamShake > 0.01f)
        {
            _cloudTime += 0f;
            // The shake phase is derived from _cloudTime, which advances by 1/60 each flat-world
            // pass further down, and it wraps near 2π. The different multipliers make the three
            // axes oscillate at different rates.
            float kAngle = (float)(_cloudTime * 1000.0 % 6.2831f);
            // Amplitudes scale linearly with CamShake: at CamShake 1 the eye moves up to 0.18 in
            // X, 0.1 in Y and 0.12 in Z.
            float kx = MathF.Sin(kAngle * 17.3f) * sim.CamShake * 0.18f;
            float ky = MathF.Cos(kAngle * 21.7f) * sim.CamShake * 0.1f;
            float kz = MathF.Sin(kAngle * 13.1f) * sim.CamShake * 0.12f;
            viewCamera.Eye = new Vector3(viewCamera.Eye.X + kx, viewCamera.Eye.Y + ky, viewCamera.Eye.Z + kz);
        }
        // View bob is added after shake, so the eye used for projection, culling, sync and
        // lighting includes both offsets.
        viewCamera.Eye += sim.ViewBobOffset(splitPlayerIndex is >= 1 and <= 4 ? splitPlayerIndex : 1);
        // The terrain projection far plane is derived from the view distance, eye height and world
        // height, so the projection can reach further than Far itself.
        float terrainProjectionFar = SceneVisibility.TerrainProjectionFar(
            viewCamera.Far,
            viewCamera.Eye.Y,
            sim.World.Height);
        // Only the primary viewport with distant terrain enabled gets a far plane of at least
        // 5280, so the distant skirt is not clipped; split views keep the terrain value.
        float projFar = isPrimaryViewport && sim.DistantTerrain
            ? MathF.Max(terrainProjectionFar, 5280f)
            : terrainProjectionFar;
        float sunLight = atmos.WorldLight;
        SetNativePostCamera(viewCamera.Near, projFar, viewCamera.FovY, aspect, atmos.DayLight, false);
        // Fog density follows the projection far plane, so a larger projFar gives a density
        // matched to that larger range.
        float fogDensity = FogDensityFor(projFar);
        if (sim.IsSubmerged) fogDensity = MathF.Max(fogDensity, 0.045f); // unter Wasser dichterer Nebel
        var fc = atmos.FogColor;
        // ViewProj is built as View * Proj, the row-vector order of System.Numerics; the frustum
        // planes below are extracted from this same matrix.
        var cb = new FrameCB
        {
            ViewProj = viewCamera.View * viewCamera.ProjWithFar(aspect, projFar),
            CamPos = new Vector4(viewCamera.Eye, 1),
            Fog = new Vector4(fc, fogDensity),
        };
        // This first upload holds CamPos.w = 1 and no Extra value, and it is the state the sync,
        // lighting and sky steps see.
        _gd.UpdateFrameCB(cb);
        _christmasDaylight = atmos.DayLight;
        UploadChristmasConstants(viewCamera, NativeChristmasSeconds(), Vector3.UnitY, vh);
        // A change of the global light-effects switch since the last pass marks lighting for
        // refresh. The flag then selects the smaller Sync argument, 4 instead of 40.
        if (_lastLightEffectsEnabled != ChunkMesher.LightEffectsEnabled)
        {
            _lastLightEffectsEnabled = ChunkMesher.LightEffectsEnabled;
            _lightingRefreshPending = true;
        }
        Sync(sim.World, viewCamera.Eye, viewCamera.Far,
            _lightingRefreshPending ? 4 : 40,
            viewCamera.Forward);
        // The normalized player index is passed so lighting uses that split-screen player.
        LegacySunLighting(
            sim, viewCamera, atmos,
            splitPlayerIndex is >= 1 and <= 4 ? splitPlayerIndex : 1);
        ctx.OMSetRenderTargets(s.Rtv, s.Dsv);
        ctx.RSSetViewport(vx, vy, vw, vh, 0, 1);
        // _cloudTime advances by a fixed 1/60 per flat-world pass, not by measured frame time, so
        // its rate depends on how often this runs.
        _cloudTime += 1.0f / 60f;

        // The distant skirt exists only for the primary viewport. It is created lazily on first
        // use and reused afterwards.
        if (isPrimaryViewport && sim.DistantTerrain && sim.Gen != null)
        {
            long skirtStart = Stopwatch.GetTimestamp();
            _skirt ??= new DistantSkirt(_gd);
            // Loeschungen auch ohne Bewegungsschwelle einlesen. Danach prueft NeedsRebuild erneut,
            // ob ein veralteter Ersatzwunsch verworfen werden muss.
            _skirt.SyncPending();
            // A rebuild is requested only when NeedsRebuild reports one for the current eye XZ.
            // SyncPending runs first, so already finished or cancelled work is accounted for
            // before that check.
            if (_skirt.NeedsRebuild(viewCamera.Eye.X, viewCamera.Eye.Z))
            {
                _skirt.RequestRebuild(
                    sim.Gen,
                    sim.World,
                    viewCamera.Eye.X,
                    viewCamera.Eye.Z,
                    viewCamera.Far);
            }
            // Elapsed Stopwatch ticks are converted to milliseconds: ticks * 1000 / Frequency.
            // This times only the skirt bookkeeping on this thread, not the skirt draw.
            LastSkirtRenderThreadMs =
                (Stopwatch.GetTimestamp() - skirtStart)
                * 1000.0 / Stopwatch.Frequency;
        }

        // World pipeline state shared by the opaque and blended passes: triangle lists, the frame
        // constant buffer in slot 0 for both stages, the point sampler and the atlas texture, with
        // culling disabled.
        ctx.IASetInputLayout(_gd.WorldLayout);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(_gd.WorldVS);
        ctx.VSSetConstantBuffer(0, _gd.FrameCBuf);
        ctx.PSSetConstantBuffer(0, _gd.FrameCBuf);
        ctx.PSSetSampler(0, _gd.PointSampler);
        ctx.PSSetShaderResource(0, _gd.AtlasSrv);
        ctx.RSSetState(_gd.RasterNoCull);

        // Frustum (RH, Z in [0,1]) + Entfernung -> unsichtbare Chunks gar nicht zeichnen.
        Vector3 camEye = viewCamera.Eye; Vector3 camFwd = viewCamera.Forward;
        float camFar = viewCamera.Far;
        // Visible reads _frustum when it is called, not when it is declared. The planes are filled
        // below before the chunk loop calls it, so that order must be kept.
        bool Visible(Vector3 center, float topY, Vector2 halfXZ)
        {
            // dsq is the squared horizontal distance from the eye to the chunk centre; height is
            // ignored.
            float dx = center.X - camEye.X, dz = center.Z - camEye.Z;
            float dsq = dx * dx + dz * dz;
            // The view-distance test runs first, so even chunks within 24 blocks are dropped when
            // they fall outside the view distance.
            if (!ChunkWithinViewDistance(
                    center, camEye,
                    camFar, halfXZ.X, halfXZ.Y))
                return false;
            if (dsq <= 24f * 24f)
                return true; // nah: nie wegwerfen (Konstruieren darf nie ploetzlich fehlen)
            float ex = halfXZ.X, ez = halfXZ.Y;
            // With tight bounds the box height is the chunk's top plus 2; otherwise a fixed 256 is
            // assumed. Example: topY 70 gives a box from 0 to 72.
            float chunkHeight = TightChunkBounds
                ? topY + 2f
                : 256f;
            // cy and hy are both half the height, so the test box always spans y from 0 to
            // chunkHeight, regardless of center.Y.
            float cy = chunkHeight * 0.5f, hy = chunkHeight / 2;
            // Only four planes are tested (left, right, bottom, top); near and far are covered by
            // the distance check above.
            for (int p = 0; p < 4; p++)
            {
                Vector4 pl = _frustum[p];
                // d is the signed plane value at the box centre and r is the box's projected
                // half-extent on the plane normal. The box is rejected only when it lies entirely
                // on the negative side. The planes are not normalized, but d and r scale by the
                // same factor, so the comparison still holds.
                float d = pl.X * center.X + pl.Y * cy + pl.Z * center.Z + pl.W;
                float r = MathF.Abs(pl.X) * ex + MathF.Abs(pl.Y) * hy + MathF.Abs(pl.Z) * ez;
                if (d < -r) return false;
            }
            return true;
        }
        // Ebenen der Welt-Ansicht werden aus der sichtbaren ViewProj-Matrix extrahiert
        // (links, rechts, unten, oben).
        var cumulView = cb.ViewProj;
        // Each plane is column 4 plus or minus column 1 or 2 of ViewProj (Gribb-Hartmann
        // extraction for row vectors): +column 1 gives left, -column 1 gives right, +column 2
        // gives bottom, -column 2 gives top.
        _frustum[0] = new Vector4(cumulView.M14 + cumulView.M11, cumulView.M24 + cumulView.M21, cumulView.M34 + cumulView.M31, cumulView.M44 + cumulView.M41);
        _frustum[1] = new Vector4(cumulView.M14 - cumulView.M11, cumulView.M24 - cumulView.M21, cumulView.M34 - cumulView.M31, cumulView.M44 - cumulView.M41);
        _frustum[2] = new Vector4(cumulView.M14 + cumulView.M12, cumulView.M24 + cumulView.M22, cumulView.M34 + cumulView.M32, cumulView.M44 + cumulView.M42);
        _frustum[3] = new Vector4(cumulView.M14 - cumulView.M12, cumulView.M24 - cumulView.M22, cumulView.M34 - cumulView.M32, cumulView.M44 - cumulView.M42);
        // The sky is drawn with sun lighting unbound and with the constants that still carry
        // CamPos.w = 1.
        BindSunLighting(PlanetVector.Zero, false, false, false);
        _gd.UpdateFrameCB(cb);
        if (isPrimaryViewport) DrawSky(sim, viewCamera);
        // For the world passes, CamPos.w carries the world light level. Extra.x starts the fog
        // gradient at 85 % of Far, for example 170 for Far 200.
        cb.CamPos = new Vector4(viewCamera.Eye, sunLight);
        cb.Extra = new Vector4(viewCamera.Far * 0.85f, 0, 0, 0); // sanfter Nebel-Verlauf, kein Block-frisst-Block
        _gd.UpdateFrameCB(cb);
        BindSunLighting(PlanetVector.Zero, true, true, true);
        _drawList.Clear();
        if (DebugTrackSkips) LastNearSkips.Clear();
        // Empty chunks and culled chunks never enter _drawList, so both draw passes and the
        // statistics see only visible chunks with indices.
        foreach (var kv in _mesh)
        {
            var g = kv.Value;
            bool empty = g.CountO == 0 && g.CountB == 0;
            if (empty || !Visible(g.Center, g.TopY, g.HalfXZ))
            {
                // Diagnose: Chunks in 48-Block-Nähe, die verworfen werden — Chunkrand-Leck.
                if (DebugTrackSkips)
                {
                    float nx0 = g.Center.X - camEye.X, nz0 = g.Center.Z - camEye.Z;
                    // Diagnostics record skipped chunks within 48 blocks and drawn chunks within
                    // 32 blocks, each measured horizontally.
                    if (nx0 * nx0 + nz0 * nz0 < 48f * 48f)
                        LastNearSkips.Add($"({kv.Key.CX},{kv.Key.CZ}) leeg={empty} center=({g.Center.X:0},{g.Center.Y:0},{g.Center.Z:0}) topY={g.TopY} dHoriz={MathF.Sqrt(nx0 * nx0 + nz0 * nz0):0.0} viewFar={camFar:0}");
                }
                continue;
            }
            var dx = g.Center.X - camEye.X; var dz = g.Center.Z - camEye.Z;
            if (DebugTrackSkips && (dx * dx + dz * dz) < 32f * 32f) LastNearSkips.Add($"DRAWN ({kv.Key.CX},{kv.Key.CZ}) O={g.CountO} B={g.CountB}");
            // The stored distance is squared, which sorts the same as real distance and avoids a
            // square root per chunk.
            _drawList.Add((dx * dx + dz * dz, g));
        }
        // Nach Entfernung sortieren: nahe Chunks zuerst.
        _drawList.Sort((a, b) => a.Dist.CompareTo(b.Dist));

        // --- Statistik der gezeichneten Indizes ---------------------------
        long totalO = 0;
        // Opaque indices are bucketed by squared distance: under 100 blocks counts as near, 100 to
        // under 200 as mid, everything else as far. Example: a chunk 150 blocks away (22500) goes
        // to mid.
        long totalB = 0;
        long onearO = 0;
        long oMidO = 0;
        long oFarO = 0;
        int lodChunks = 0;
        for (int i = 0; i < _drawList.Count; i++)
        {
            var e = _drawList[i];
            var g = e.G;
            totalO += g.CountO;
            totalB += g.CountB;
            if (g.Lod != 0) lodChunks++;
            if (e.Dist < 100f * 100f) onearO += g.CountO;
            else if (e.Dist < 200f * 200f) oMidO += g.CountO;
            else oFarO += g.CountO;
        }
        LastDrawnChunks = _drawList.Count;
        LastDrawnIdxO = totalO;
        LastDrawnIdxB = totalB;
        LastIdxONear = onearO;
        LastIdxOMid = oMidO;
        LastIdxOFar = oFarO;
        LastLodChunks = lodChunks;

        // Weltpass A: deckende Fassung — entscheidet den Tiefenpuffer, schreibt ihn.
        ctx.PSSetShader(_gd.WorldPSOpaque);
        // The opaque pass writes depth and draws front to back, so nearer chunks fill depth first
        // and hidden fragments behind them can be rejected.
        ctx.OMSetDepthStencilState(NativeDepthDefault, 0);
        ctx.OMSetBlendState(_gd.BlendOpaque);
        LastDrawCalls = 0;
        // LastDrawCalls is reset above and counts every DrawIndexed issued from here through the
        // blended pass.
        for (int i = 0; i < _drawList.Count; i++)
        {
            var g = _drawList[i].G;
            if (g.CountO == 0) continue;
            ctx.IASetVertexBuffer(0, g.VbO, Vertex.Stride, 0);
            ctx.IASetIndexBuffer(g.IbO, Format.R32_UInt, 0);
            // The harness split keeps both halves on triangle boundaries, because first is a
            // multiple of 3. Example: CountO 42 gives first = 21, drawn as 21 indices from 0, then
            // 21 from 21. Counts under 6 are drawn in one call.
            if (SplitDrawsForHarness && g.CountO >= 6)
            {
                int first = (((g.CountO / 6) * 3));
                ctx.DrawIndexed((uint)first, 0, 0);
                ctx.DrawIndexed((uint)(g.CountO - first), (uint)first, 0);
                LastDrawCalls += 2;
            }
            else
            {
                ctx.DrawIndexed((uint)g.CountO, 0, 0);
                LastDrawCalls++;
            }
        }
        // The skirt, entities and arcade arena are drawn while opaque depth state is still bound,
        // before the blended pass.
        if (isPrimaryViewport && sim.DistantTerrain && _skirt != null)
            _skirt.Draw();
        DrawEntities(sim, camEye, camFwd, camFar, splitPlayerIndex);
        DrawArcadeArena(sim, camEye, camFar);
        // Weltpass B: durchsichtige Fassung — liest den Puffer, schreibt keine Tiefe.
        ctx.PSSetShader(_gd.WorldPSBlend);
        // The blended pass tests against the finished opaque depth but does not write it, and it
        // walks the sorted list backwards so that farther transparent chunks are blended first.
        ctx.OMSetDepthStencilState(NativeDepthReadOnly, 0);
        ctx.OMSetBlendState(_gd.BlendAlpha);
        // rueckwaerts: durchsichtige Flaechen von hinten nach vorn
        for (int i = _drawList.Count - 1; i >= 0; i--)
        {
            var g = _drawList[i].G;
            if (g.CountB == 0) continue;
            ctx.IASetVertexBuffer(0, g.VbB, Vertex.Stride, 0);
            ctx.IASetIndexBuffer(g.IbB, Format.R32_UInt, 0);
            ctx.DrawIndexed((uint)g.CountB, 0, 0);
            LastDrawCalls++;
        }
        // Clouds, particles and snow run with sun lighting unbound and only in the primary
        // viewport. Crack overlay and highlight are drawn for every viewport's player.
        BindSunLighting(PlanetVector.Zero, false, false, false);
        if (isPrimaryViewport) DrawClouds(sim, viewCamera);
        if (isPrimaryViewport) DrawParticles(sim);
        if (isPrimaryViewport) DrawChristmasSnow(viewCamera, sim.IsSubmerged);
        DrawCrackOverlay(sim, splitPlayerIndex);
        DrawHighlight(sim, splitPlayerIndex);
        // The hand diagnostics are reset every pass, so they stay false or zero whenever the hand
        // is not drawn.
        LastHandCakeBlock = BlockType.Air;
        LastHandCakeVertices = 0;
        LastHandDrawn = false;
        LastHandDepthIsolated = false;
        if (ShowFirstPersonHand && !CleanScreen &&
            !sim.CityEngaged)
        {
            // The hand is skipped while the player carries a story mission item, sits in a
            // vehicle, or sees their own figure. It is also skipped when the hand is hidden, a
            // clean screen is requested, or a city is engaged.
            int handPlayer = splitPlayerIndex is >= 1 and <= 4
                ? splitPlayerIndex : 1;
            if (!sim.StoryMissionCarrying(handPlayer) &&
                !LocalPlayerInVehicle(sim, splitPlayerIndex))
            {
                if (!sim.SeesOwnFigure(handPlayer))
                {
                    // Die Hand bekommt eine frische Tiefe, damit sie nicht in nahen Bloecken verschwindet.
                    ctx.ClearDepthStencilView(
                        s.Dsv, DepthStencilClearFlags.Depth, 1f, 0);
                    // Clearing depth here discards the world depth for the rest of the pass, so
                    // the hand is always drawn over nearby blocks.
                    LastHandDepthIsolated = true;
                    BindSunLighting(PlanetVector.Zero, false, false, true);
                    DrawHand(sim, viewCamera, splitPlayerIndex);
                }
            }
        }
        }
        // From here on s is the surface returned by the antialiasing finish, and all UI is drawn
        // onto it.
        s = FinishWorldAntialiasing(s, finalSurface, vx, vy, vw, vh);
        bool modalUi = HasModalOpen(sim);

        // --- screen-space UI overlays ----------------------------------------
        //
        // Split/four-player windows re-enter RenderPass for every viewport.
        // Only the primary viewport resets the per-frame status flags; the
        // Direct3D calls below still use the supplied per-player surface/viewport.
        if (isPrimaryViewport)
        {
            // These flags are set further down by the treasure and figure cards. Resetting them
            // only on the primary pass keeps the values from that pass for the frame.
            LastTreasureFoundStatusDrawn = false;
            LastAlbumTreasureStatusDrawn = false;
            LastFigureFoundStatusDrawn = false;
            LastFigureTargetStatusDrawn = false;
            LastTreasureStatusRectNdc = default;
        }
        int activePlayer = splitPlayerIndex is >= 1 and <= 4 ? splitPlayerIndex : 1;
        // _cleanFrame captures CleanScreen once. The blindfold and DrawHud below run before hud is
        // cleared for clean frames, so they depend only on the hud parameter and modal state.
        _cleanFrame = CleanScreen;
        DrawHideSeekBlindfold(s, sim, activePlayer);
        if (hud && !modalUi) DrawHud(s, sim, splitPlayerIndex, isPrimaryViewport, vw, vh);
        else LastHudCompassArrowCount = 0;
        // fullSemanticHud keeps the caller's hud value. The method switches hud off for clean
        // frames around cosmetic cards, restores it for the menu button block, and finally
        // restores it for the modal cards.
        bool fullSemanticHud = hud;
        if (_cleanFrame) hud = false;
        int selectedPlayer = splitPlayerIndex is >= 1 and <= 4 ? splitPlayerIndex : 1;
        if (hud && !modalUi && !sim.ArcadeActive && !sim.BoardGameActive &&
            _selectedSrv[selectedPlayer] is not null)
        {
            // The selected-item card uses the active player's cached texture and size, so each
            // split viewport shows its own player's item.
            var (ssx, ssy, sex, sey) = SelectedItemHudRect(
                _selectedW[selectedPlayer], _selectedH[selectedPlayer], vw, vh);
            DrawCornerOverlay(s, _selectedSrv[selectedPlayer], ssx, ssy,
                sex - ssx, sey - ssy);
        }
        if (isPrimaryViewport && hud && !modalUi && !sim.VehicleFinderOpen &&
            sim.CompassEnabled && !sim.HasAlbumTreasureTarget && !sim.HasFigureTarget &&
            !sim.AnyMiniGameActive &&
            sim.Waypoint.HasValue && _compassStatusSrv is not null &&
            (_intSrv is null || string.IsNullOrEmpty(sim.InteractHint)))
        {
            var (csx, csy, sex, sey) = CompassStatusHudRect(
                _compassStatusW, _compassStatusH, vw, vh);
            // In pointer mode with a menu rectangle of positive width, the compass card moves left
            // by its overlap plus a scaled 16-unit gap. Example: sex 0.9, menu X0 0.8,
            // UiCanvasScale 1 and vw 1600 give 0.1 + 0.01 = 0.11. The shift is never negative.
            if (sim.PointerMode && sim.HudMenuRectNdc.Item3 > sim.HudMenuRectNdc.Item1)
            {
                float fieldsShift = Math.Max(0f, sex - sim.HudMenuRectNdc.Item1 +
                    16f * UiCanvasScale / Math.Max(1, vw));
                csx -= fieldsShift;
                sex -= fieldsShift;
            }
            DrawCornerOverlay(s, _compassStatusSrv, csx, csy, sex - csx, sey - csy);
        }
        if (isPrimaryViewport && hud && !modalUi && !sim.HudEssentialsMode &&
            sim.HudMinimapEnabled && sim.MinimapOpen && sim.LocalPlayers == 1 &&
            LogicalUiHeight(vh) >= 500f && _mapLegendSrv is not null)
        {
            // The legend is capped at 0.28 by 0.18 of the viewport and right-aligned to the
            // minimap's x1. Its top edge sits a scaled 32-unit gap below the minimap's y0.
            var (legw, legh) = CornerNdc(
                _mapLegendW, _mapLegendH, vw, vh, 0.28f, 0.18f);
            var (mx0, my0, mx1, _) = MinimapHudRect(
                vw, vh, sim.PointerMode);
            DrawCornerOverlay(
                s, _mapLegendSrv, mx1 - legw, my0 - 32f * UiCanvasScale / Math.Max(1, vh) - legh,
                legw, legh);
        }
        // The && parts bind tighter than ||: the hint shows when controls hints are on outside
        // essentials mode, or when this player drives the rocket split. Either way the index must
        // be 2 to 4 and a texture must exist.
        if (hud && !modalUi &&
            (!sim.HudEssentialsMode && sim.HudControlsHintEnabled ||
             splitPlayerIndex >= 2 && sim.RocketSplitDriver == splitPlayerIndex) &&
            splitPlayerIndex is >= 2 and <= 4 && _splitSrv[splitPlayerIndex] is not null)
        {
            // The rocket driver's card may take up to 0.4 of the height instead of 0.18.
            var (spw, sph) = CornerNdc(
                _splitW[splitPlayerIndex], _splitH[splitPlayerIndex], vw, vh,
                0.95f, sim.RocketSplitDriver == splitPlayerIndex ? 0.4f : 0.18f);
            DrawCornerOverlay(s, _splitSrv[splitPlayerIndex], -0.98f, 0.98f - sph, spw, sph);
        }
        // LastScoreRectNdc is cleared each primary pass and set only when the badge is drawn,
        // because the interact hint placement below reads it.
        if (isPrimaryViewport)
            LastScoreRectNdc = default;
        if (isPrimaryViewport && hud && !modalUi && !sim.HudEssentialsMode &&
            !sim.VehicleFinderOpen && sim.HudScoreBadgeEnabled && _scoreSrv is not null)
        {
            // Below 500 logical pixels of height, the compact badge is used if it exists;
            // otherwise the full badge is used at any size.
            bool compactScore = LogicalUiHeight(vh) < 500f && _scoreCompactSrv is not null;
            var (scw, sch) = compactScore
                ? CornerNdc(_scoreCompactW, _scoreCompactH, vw, vh, 0.3f, 0.12f)
                : CornerNdc(_scoreW, _scoreH, vw, vh, 0.6f, 0.3f);
            DrawCornerOverlay(s, compactScore ? _scoreCompactSrv : _scoreSrv,
                -0.98f, 0.98f - sch, scw, sch);
            LastScoreRectNdc = (-0.98f, 0.98f - sch, -0.98f + scw, 0.98f);
        }
        // Quest-Tracker: kleine Anzeige im unteren linken Bereich.
        if (isPrimaryViewport && hud && !modalUi && !sim.HudEssentialsMode && !sim.VehicleFinderOpen &&
            sim.HudQuestTrackerEnabled && _qhSrv is not null && sim.Quests.Count > 0)
        {
            // Compact browser/mobile viewports have only a few hundred logical
            // pixels. A full quest card near the shared bottom-left menu button
            // and below the point counter leaves no reliably usable work area,
            // though we must then suppress its cached hit rectangle (zero below).
            if (!sim.PointerMode || LogicalUiHeight(vh) >= 300f)
            {
                // Narrow screens get the compact card; larger boards retain full cards.
                bool compactQuest = LogicalUiHeight(vh) < 700f && _qhCompactSrv is not null;
                // Quest cards are anchored by their top edge at -0.4 (compact) or -0.34 (full).
                // The stored hit rectangle matches exactly what was drawn.
                var (q0w, q0h) = compactQuest
                    ? CornerNdc(_qhCompactW, _qhCompactH, vw, vh, 0.48f, 0.14f)
                    : CornerNdc(_qhW, _qhH, vw, vh, 0.6f, 0.5f);
                float qTop = compactQuest ? -0.4f : -0.34f;
                DrawCornerOverlay(s, compactQuest ? _qhCompactSrv : _qhSrv,
                    -0.98f, qTop, q0w, q0h);
                sim.QuestTrackerRectNdc = (-0.98f, qTop, -0.98f + q0w, qTop + q0h);
            }
            else sim.QuestTrackerRectNdc = default;
        }
        else if (isPrimaryViewport) sim.QuestTrackerRectNdc = default;

        // Hauptmenue-Knopf in der linken unteren Ecke.
        if (_cleanFrame) hud = fullSemanticHud;
        // This block runs under the restored hud value, so the menu button survives a clean frame.
        // The resume, vehicle and quality buttons inside it still test _cleanFrame.
        if (isPrimaryViewport && hud && !modalUi)
        {
            (float X0, float Y0, float X1, float Y1) menuRect = sim.PointerMode ? sim.HudMenuRectNdc : _menuChipNdc;
            // A zero or inverted menu rectangle (X1 <= X0) means no button is drawn.
            if (_menuBtnSrv is not null && menuRect.X1 > menuRect.X0)
                DrawCornerOverlay(s, _menuBtnSrv, menuRect.X0, menuRect.Y0,
                    menuRect.X1 - menuRect.X0, menuRect.Y1 - menuRect.Y0);
            if (sim.PointerMode && _resumeBtnSrv is not null && !_cleanFrame)
            {
                (float X0, float Y0, float X1, float Y1) rr = sim.ResumeRectNdc;
                DrawCornerOverlay(
                    s, _resumeBtnSrv, rr.X0, rr.Y0, rr.X1 - rr.X0, rr.Y1 - rr.Y0);
            }
            // Knopf fuer die Fahrzeugsuche.
            if (_vehicleBtnSrv is not null && !_cleanFrame)
            {
                (float X0, float Y0, float X1, float Y1) vr = VehicleFinderToggleHudRect(vw, vh, sim.PointerMode);
                // The vehicle finder toggle button is drawn at its own computed rectangle,
                // separate from the vehicle finder card itself.
                DrawCornerOverlay(s, _vehicleBtnSrv, vr.X0, vr.Y0,
                    vr.X1 - vr.X0, vr.Y1 - vr.Y0);
            }
            if (QualityWindowVisible && _qwSrv is not null && !_cleanFrame)
            {
                (float X0, float Y0, float X1, float Y1) qr = QualityWindowHudRect(vw, vh, sim.PointerMode);
                // QualityWindowRectNdc is set whenever the window is drawn and cleared otherwise,
                // including on non-primary passes that skip this block.
                QualityWindowRectNdc = qr;
                DrawCornerOverlay(s, _qwSrv, qr.X0, qr.Y0,
                    qr.X1 - qr.X0, qr.Y1 - qr.Y0);
            }
            else QualityWindowRectNdc = default;
        }
        if (_cleanFrame) hud = false;
        // A hit prompt exists for a targeted circuit block, or for an edible targeted block when
        // no minigame is active and the player is not in a vehicle. A fruit interaction hint also
        // counts, and it is still allowed on a train.
        bool hitPromptVisible = sim.Target.Hit &&
            (CircuitBlocks.IsCircuit(sim.Target.Block) ||
             !sim.AnyMiniGameActive && !sim.InAnyVehicle &&
             CakeEating.IsEdible(sim.World.Get(
                 sim.Target.X, sim.Target.Y, sim.Target.Z)));
        hitPromptVisible |= !sim.AnyMiniGameActive &&
                            (!sim.InAnyVehicle || sim.InTrain) &&
                            !string.IsNullOrEmpty(
                                sim.FruitInteractionHint(1, true));
        bool vehicleFinderVisible = isPrimaryViewport && hud && !modalUi &&
                                _vfSrv is not null &&
                                sim.VehicleFinderOpen;
        // The vehicle finder rectangle is computed before the interact hint and the treasure
        // status so both can avoid it, but the card itself is drawn after them.
        var vehicleFinderRectNdc = default((float, float, float, float));
        if (vehicleFinderVisible)
        {
            var selectedRectNdc = _selectedSrv[1] is not null
                ? SelectedItemHudRect(_selectedW[1], _selectedH[1], vw, vh)
                : default;
            // The finder's base offset starts at the interact hint card height when any
            // interaction prompt is showing. It then grows by a status card height plus a 16-unit
            // gap when a collection card or compass target is visible.
            float vehicleFinderBaseY =
                _intSrv is not null && (!string.IsNullOrEmpty(sim.InteractHint) ||
                                        sim.NearbyFigureActionIndex >= 0 ||
                                        hitPromptVisible)
                    ? CornerNdc(_intW, _intH, vw, vh, 0.96f, 0.4f).Item2
                    : 0f;
            if ((sim.TreasureFoundVisible || sim.LastFigureFoundTimer > 0f ||
                 (sim.HasAlbumTreasureTarget || sim.HasFigureTarget) &&
                 sim.CompassEnabled))
            {
                bool collectionCard = sim.TreasureFoundVisible ||
                                      sim.LastFigureFoundTimer > 0f;
                // A collection card takes priority over the compass card when choosing which size
                // to reserve.
                int statusW = collectionCard
                    ? _collectionHintW
                    : _compassStatusW;
                int statusH = collectionCard
                    ? _collectionHintH
                    : _compassStatusH;
                vehicleFinderBaseY +=
                    CornerNdc(statusW, statusH, vw, vh, 0.8f, 0.16f).Item2 +
                    16f * UiCanvasScale / Math.Max(1, vh);
            }
            vehicleFinderRectNdc = VehicleFinderHudRect(
                _vfW, _vfH, vw, vh, selectedRectNdc, vehicleFinderBaseY);
        }
        if (isPrimaryViewport)
            LastInteractHintRectNdc = default;
        // LastInteractHintRectNdc is cleared first, so a stale rectangle never survives a pass in
        // which no hint is drawn.
        if (hud && !modalUi)
            DrawActivityHud(s, sim, activePlayer, vw, vh);
        if (isPrimaryViewport && hud && !modalUi && !sim.AnyMiniGameActive &&
            !sim.MiniGameResultVisible &&
            !BrickActivityHudVisible(sim, activePlayer) && _intSrv is not null &&
            (!string.IsNullOrEmpty(sim.InteractHint) || sim.NearbyFigureActionIndex >= 0 || hitPromptVisible))
        {
            (float X0, float Y0, float X1, float Y1) intRect = InteractHintHudRect(
                _intW, _intH, vw, vh, sim.PointerMode,
                !sim.HudEssentialsMode && sim.HudMinimapEnabled && sim.MinimapOpen,
                LastScoreRectNdc, vehicleFinderRectNdc);
            DrawCornerOverlay(
                s, _intSrv, intRect.X0, intRect.Y0,
                intRect.X1 - intRect.X0, intRect.Y1 - intRect.Y0);
            LastInteractHintRectNdc = intRect;
        }
        // The collection card and the message toast both read this local rectangle, so it must be
        // set before they run.
        var lastTreasureStatusRectNdc = default((float X0, float Y0, float X1, float Y1));
        bool collectionStatusVisible = sim.TreasureFoundVisible || sim.LastFigureFoundTimer > 0f;
        bool compassStatusVisible = (sim.HasAlbumTreasureTarget || sim.HasFigureTarget) && sim.CompassEnabled;
        // The compass status card appears only when a target is tracked and no collection card is
        // pending, because a collection card claims the same slot.
        if (isPrimaryViewport && hud && !modalUi && !sim.AnyMiniGameActive && !collectionStatusVisible && compassStatusVisible &&
            _compassStatusSrv is not null)
        {
            lastTreasureStatusRectNdc = TreasureStatusHudRect(
                _compassStatusW, _compassStatusH, vw, vh, sim.PointerMode,
                !sim.HudEssentialsMode && sim.HudMinimapEnabled && sim.MinimapOpen,
                LastInteractHintRectNdc, vehicleFinderRectNdc);
            DrawCornerOverlay(s, _compassStatusSrv,
                lastTreasureStatusRectNdc.X0, lastTreasureStatusRectNdc.Y0,
                lastTreasureStatusRectNdc.X1 - lastTreasureStatusRectNdc.X0,
                lastTreasureStatusRectNdc.Y1 - lastTreasureStatusRectNdc.Y0);
            LastAlbumTreasureStatusDrawn = sim.HasAlbumTreasureTarget;
            LastFigureTargetStatusDrawn = sim.HasFigureTarget;
            LastTreasureStatusRectNdc = lastTreasureStatusRectNdc;
        }
        if (isPrimaryViewport && hud && !modalUi && !sim.AnyMiniGameActive && _collectionHintSrv is not null)
        {
            // The collection hint shows either as a found card in the status slot, or as an idle
            // card at CollectionStatusRect. The idle card appears only when the finder, compass
            // status and craft message are all absent.
            if (collectionStatusVisible ||
                !sim.VehicleFinderOpen && !compassStatusVisible &&
                (!sim.LastCraftVisible || _msgSrv is null))
            {
                (float X0, float Y0, float X1, float Y1) collectionRect = collectionStatusVisible
                    ? TreasureStatusHudRect(
                        _collectionHintW, _collectionHintH, vw, vh, sim.PointerMode,
                        !sim.HudEssentialsMode && sim.HudMinimapEnabled && sim.MinimapOpen,
                        LastInteractHintRectNdc, vehicleFinderRectNdc)
                    : CollectionStatusRect(vw, vh);
                DrawCornerOverlay(s, _collectionHintSrv,
                    collectionRect.X0, collectionRect.Y0,
                    collectionRect.X1 - collectionRect.X0, collectionRect.Y1 - collectionRect.Y0);
                if (collectionStatusVisible)
                {
                    LastTreasureStatusRectNdc = lastTreasureStatusRectNdc = collectionRect;
                    // When a figure and a treasure were both found, the figure card wins only if
                    // its timer is at least LastTreasureGlow; the two flags never both become
                    // true.
                    LastFigureFoundStatusDrawn = sim.LastFigureFoundTimer > 0f &&
                                                sim.LastFigureFoundTimer >= sim.LastTreasureGlow;
                    LastTreasureFoundStatusDrawn = !LastFigureFoundStatusDrawn && sim.TreasureFoundVisible;
                }
            }
        }
        if (vehicleFinderVisible)
            DrawCornerOverlay(s, _vfSrv,
                vehicleFinderRectNdc.Item1, vehicleFinderRectNdc.Item2,
                vehicleFinderRectNdc.Item3 - vehicleFinderRectNdc.Item1,
                vehicleFinderRectNdc.Item4 - vehicleFinderRectNdc.Item2);
        // The craft effect card is centered horizontally, with its y origin at 0.3 and its size
        // capped at 0.6 by 0.5.
        if (isPrimaryViewport && hud && !modalUi && sim.CraftFxVisible && _craftFxSrv is not null)
        {
            var (crw, crh) = CornerNdc(_craftFxW, _craftFxH, vw, vh, 0.6f, 0.5f);
            DrawCornerOverlay(s, _craftFxSrv, -crw * 0.5f, 0.3f, crw, crh);
        }
        if (isPrimaryViewport)
            LastMessageRectNdc = default;
        if (isPrimaryViewport && hud && !modalUi && sim.LastCraftVisible && _msgSrv is not null)
        {
            (float X0, float Y0, float X1, float Y1) collectionRect = CollectionStatusRect(vw, vh);
            // The toast top starts at the collection slot's top edge. It moves down to stay a
            // scaled 16-unit gap below a drawn status card or a visible activity HUD. Zero-width
            // rectangles are ignored.
            float stackedMessageTop = lastTreasureStatusRectNdc.X1 > lastTreasureStatusRectNdc.X0
                ? Math.Min(
                    collectionRect.Y1,
                    lastTreasureStatusRectNdc.Y0 -
                        16f * UiCanvasScale / Math.Max(1, vh))
                : collectionRect.Y1;
            if (LastActivityHudPlayer > 0 &&
                LastActivityHudRectNdc.Right > LastActivityHudRectNdc.Left)
                stackedMessageTop = Math.Min(
                    stackedMessageTop,
                    LastActivityHudRectNdc.Top -
                        16f * UiCanvasScale / Math.Max(1, vh));
            (float X0, float Y0, float X1, float Y1) msgRect = MessageToastHudRect(
                _msgW, _msgH, vw, vh, stackedMessageTop, sim.PointerMode,
                !sim.HudEssentialsMode && sim.HudMinimapEnabled && sim.MinimapOpen);
            DrawCornerOverlay(s, _msgSrv,
                msgRect.X0, msgRect.Y0,
                msgRect.X1 - msgRect.X0, msgRect.Y1 - msgRect.Y0);
            LastMessageRectNdc = msgRect;
        }
        hud = fullSemanticHud;
        // Endscreen and modal cards remain single-player only.
        if (isPrimaryViewport && sim.LocalPlayers < 2)
        {
            // Only the first open screen in this chain is drawn, so the order sets precedence when
            // several open flags are set at once.
            if (hud && sim.WelcomeOpen) DrawWelcome(s);
            else if (hud && sim.PauseOpen) DrawPause(s);
            else if (hud && sim.PhotoGalleryOpen) DrawPhotoGallery(s);
            else if (hud && sim.BlockBookOpen) DrawBlockBook(s);
            else if (hud && sim.AdventureBookOpen) DrawAdventureBook(s);
            else if (hud && sim.LanLobbyOpen) DrawLanLobby(s);
            else if (hud && sim.GamesOpen) DrawGames(s);
            else if (hud && sim.AchievementsOpen) DrawAchievements(s);
            else if (hud && sim.StatsOpen) DrawStats(s);
            else if (hud && sim.QuestsOpen) DrawQuests(s);
            else if (hud && sim.BestiaryOpen) DrawBestiary(s);
            else if (hud && sim.CollectionOpen) DrawCollection(s);
            else if (hud && sim.RecipesOpen) DrawRecipes(s);
            else if (hud && sim.SettingsOpen) DrawSettings(s);
            else if (hud && sim.CircuitSettingsOpen) DrawCircuitSettings(s);
            else if (hud && sim.HelpOpen) DrawHelp(s);
            else if (hud && sim.CraftPickerOpen) DrawCraftPicker(s);
            else if (hud && sim.ChestOpen) DrawChest(s);
            else if (hud && sim.CharacterEditorOpen)
            {
                // The preview panel is drawn before the editor, so the editor controls appear on
                // top of it.
                DrawCharacterPreviewPanel(s, sim);
                DrawCharacterEditor(s);
            }
            else if (hud && sim.DiaryOpen) DrawDiary(s);
            else if (hud && sim.ChatOpen) DrawChat(s);
            // Modal feedback and interaction layers go over whichever card was drawn.
            if (hud && HasModalOpen(sim))
            {
                DrawModalFeedback(s, sim);
                DrawModalInteraction(s, sim);
            }
            // The sleep fade is drawn last, above every other card, once SleepFade exceeds 0.01.
            if (hud && sim.SleepFade > 0.01f) DrawSleepFade(s, sim.SleepFade);
        }
    }
}
