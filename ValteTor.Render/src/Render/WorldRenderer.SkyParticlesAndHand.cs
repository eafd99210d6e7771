/*
 * Draws the transient layers of the world view each frame: sky and clouds from the shared sky
 * emitter, particles with treasure and race markers, the mining crack decal, the target outline
 * with placement ghosts, and the first-person hand. Each draw method clears a reusable scratch
 * vertex list, fills it, grows and uploads its own GPU vertex buffer, then sets shader, depth and
 * blend state and issues one or more Draw calls. Where one list mixes geometry that needs
 * different state, it is drawn as separate vertex ranges. Several methods copy per-frame
 * statistics into public properties. DrawHighlight switches to line topology and a solid layout,
 * then restores the triangle-list world pipeline that later draws rely on.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using ValteTor.Core;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ValteTor.Render;

/// <summary>Small box-model 3-D renderer for the procedural world.</summary>
public sealed partial class WorldRenderer : IDisposable
{
    /// <summary>Upload and draw vertical sunset/moon pillars plus night stars.</summary>
    private void DrawSky(Simulation sim, Camera cam)
    {
        // The emitter's clock is set before EmitSky so the sky animates on the same time value as
        // the clouds. EmitSky returns how many leading vertices need linear sampling.
        _skyScratch.Clear();
        _sharedSky.TimeSeconds = _cloudTime;
        int opaqueCount = _sharedSky.EmitSky(sim, cam, _skyScratch);
        // Copied before the empty check, so the meteor direction updates even on frames with
        // nothing to draw.
        LastMeteorDir = _sharedSky.MeteorDirection;
        if (_skyScratch.Count == 0) return;
        int need = _skyScratch.Count;
        // Grows _skyVb, tracked by _skyCap, so it can take need vertices before the upload.
        EnsureBuf(ref _skyVb, ref _skyCap, need, Vertex.Stride, 2048);
        UploadList(_skyVb, _skyScratch, _skyCap, Vertex.Stride);
        var ctx = _gd.Ctx;
        ctx.PSSetShader(_gd.WorldPSBlend); ctx.OMSetDepthStencilState(_gd.DepthOff); ctx.OMSetBlendState(_gd.BlendAlpha);
        ctx.IASetVertexBuffer(0, _skyVb, Vertex.Stride);
        // Splits the list into two ranges by sampler. For example, need 600 and opaqueCount 200
        // draw 200 vertices from 0 with linear sampling and 400 from 200 with point sampling. The
        // sampler goes back to point sampling because later draws expect it.
        if (opaqueCount > 0)
        {
            ctx.PSSetSampler(0, _gd.LinearSampler);
            ctx.Draw((uint)opaqueCount, 0);
            ctx.PSSetSampler(0, _gd.PointSampler);
        }
        // Skipped when the emitter marked every vertex as a linear-sampled one.
        if (need > opaqueCount) ctx.Draw((uint)(need - opaqueCount), (uint)opaqueCount);
    }

    /// <summary>Cinematic cluster clouds.</summary>
    private void DrawClouds(Simulation sim, Camera cam)
    {
        _cloudScratch.Clear();
        _sharedSky.TimeSeconds = _cloudTime;
        // FarClouds is handed to the emitter before emitting. The bird and far-cloud statistics
        // are copied before the empty check, so they stay current even when no cloud vertices come
        // back.
        _sharedSky.FarClouds = FarClouds;
        _sharedSky.EmitClouds(sim, cam, _cloudScratch);
        LastFarCloudQuads = _sharedSky.LastFarCloudQuads;
        LastFlockBirds = _sharedSky.LastFlockBirds;
        LastFlockPos = _sharedSky.LastFlockPos;
        if (_cloudScratch.Count == 0) return;
        int need = _cloudScratch.Count;
        EnsureBuf(ref _cloudVb, ref _cloudCap, need, Vertex.Stride, 1024);
        UploadList(_cloudVb, _cloudScratch, _cloudCap, Vertex.Stride);
        var ctx = _gd.Ctx;
        // Clouds are alpha-blended under the NativeDepthReadOnly depth state.
        ctx.PSSetShader(_gd.WorldPSBlend); ctx.OMSetDepthStencilState(NativeDepthReadOnly); ctx.OMSetBlendState(_gd.BlendAlpha);
        ctx.IASetVertexBuffer(0, _cloudVb, Vertex.Stride);
        // Only the Brick edition samples the clouds linearly, and it restores the point sampler
        // after its draw.
        bool ownsMappedTexture = sim.Edition == WorldEdition.Brick;
        if (ownsMappedTexture) ctx.PSSetSampler(0, _gd.LinearSampler);
        ctx.Draw((uint)need, 0);
        if (ownsMappedTexture) ctx.PSSetSampler(0, _gd.PointSampler);
    }

    /// <summary>The falling life — discs along every live particle's path, king's-gift
    /// drops, and the detective's rainbow rockets.</summary>
    private void DrawParticles(Simulation sim)
    {
        // The early return below fires only when nothing is pending: no particles, gift, rocket or
        // race, no active hunt, and every treasure found.
        bool hasGift = sim.HasFallingGift(out Vector3 giftPos);
        bool rocket = sim.HasRocket(out Vector3 rPos, out float rYaw);
        bool ring = sim.TreasuresFound < sim.TreasuresTotal;
        // The counters are zeroed before the early return, so they read zero on frames that draw
        // nothing.
        LastTreasureMarkerCount = LastTreasureMarkerVertexCount = 0;
        if (sim.Particles.Count == 0 && !hasGift && !rocket && !ring && !sim.RaceActive && !sim.TreasureHuntActive) return;

        _partScratch.Clear();
        // Billboards use the camera's right vector but world up, so they face the viewer yet stay
        // upright.
        Vector3 right = sim.Camera.Right, up = Vector3.UnitY;
        Vector3 eye = sim.Camera.Eye;
        foreach (var p in sim.Particles)
        {
            // Skips particles within 4 units of the eye; 16 is that distance squared.
            if ((p.Pos - eye).LengthSquared() < 16) continue;
            // CakeTop particles are drawn with the CakeSide tile at 1.6 times their size, so a
            // size of 0.1 becomes 0.16.
            bool cake = p.Tile == Tile.CakeTop; var t = cake ? Tile.CakeSide : p.Tile;
            float s = cake ? p.Size * 1.6f : p.Size;
            // Flat particles lie in the horizontal XZ plane. Rising particles (Lift > 0) pass 2
            // instead of 1 as the last EmitBillboard argument.
            if (p.Flat) EmitBillboard(_partScratch, p.Pos, Vector3.UnitX, Vector3.UnitZ, s, s, t, 1f);
            else EmitBillboard(_partScratch, p.Pos, right, up, s, s, t, p.Lift > 0 ? 2f : 1f);
        }
        if (hasGift) EmitBillboard(_partScratch, giftPos, right, up, 0.55f, 0.55f, Tile.GiftBox, 1f);
        if (rocket)
        {
            // The rocket is three stacked billboards at heights 0.3, 1.0 and 1.4 that shrink
            // towards the top.
            EmitBillboard(_partScratch, rPos + new Vector3(0, 0.3f, 0), right, up, 0.3f, 0.55f, Tile.Confetti, 1f);
            EmitBillboard(_partScratch, rPos + new Vector3(0, 1.0f, 0), right, up, 0.22f, 0.30f, Tile.LampAanTile, 1f);
            EmitBillboard(_partScratch, rPos + new Vector3(0, 1.4f, 0), right, up, 0.10f, 0.18f, Tile.Star, 1f);
        }
        // Treasure chests are authored 3-D objects. Separate them so the chest receives the
        // same opaque, depth-tested treatment as blocks, while the billboards around them are blended.
        int treasureStart = _partScratch.Count;
        if (ring)
            for (int t = 0; t < Simulation.Treasures.Length; t++)
            {
                // Chests already collected are skipped by their Id.
                if (sim.TreasuresCollected.Contains(Simulation.Treasures[t].Id)) continue;
                Vector3 tp = sim.TreasureWorldPos(t);
                // Offsetting the phase by the chest index stops chests bobbing in unison. The
                // amplitude is 0.06 units.
                float bob = MathF.Sin(_cloudTime * 2.2f + t * 1.3f) * 0.06f;
                Vector3 markerPos = tp + new Vector3(0, 0.75f + bob, 0);
                // At 0.9 units from the eye the scale is 0.5. Below 0.018 units it falls under
                // 0.01 and the chest is not emitted.
                float markerScale = TreasureMarkerVisualScale(
                    Vector3.Distance(markerPos, eye));
                if (markerScale >= 0.01f)
                    EmitTreasureChest(markerPos, markerScale);
            }
        // The hunt chest appears only within 14 units of the eye (196 is 14 squared), always at
        // full scale.
        if (sim.TreasureHuntActive && Vector3.DistanceSquared(sim.TreasureHuntPos, eye) < 196f)
            EmitTreasureChest(sim.TreasureHuntPos + new Vector3(0, 0.25f, 0), 1f);
        // The chest vertices form one contiguous range starting at treasureStart. That lets them
        // be drawn with different state from the billboards on either side.
        int treasureMarkerVertices = _partScratch.Count - treasureStart;
        // The finish marker is a column of 20 billboards spaced 0.8 apart, alternating WoolWhite
        // and Confetti up to 15.2 units. A KistFront billboard sits on top at 16.
        if (sim.RaceActive)
        {
            Vector3 r = sim.RaceFinish;
            for (int i = 0; i < 20; i++)
                EmitBillboard(_partScratch, r + new Vector3(0, i * 0.8f, 0), right, up, 0.5f, 0.5f,
                              (i & 1) == 0 ? Tile.WoolWhite : Tile.Confetti, 1f);
            EmitBillboard(_partScratch, r + new Vector3(0, 16f, 0), right, up, 1.3f, 1.3f, Tile.KistFront, 1f);
        }

        int need = _partScratch.Count;
        EnsureBuf(ref _partVb, ref _partCap, need, Vertex.Stride, 1024);
        UploadList(_partVb, _partScratch, _partCap, Vertex.Stride);
        var ctx = _gd.Ctx;
        ctx.IASetVertexBuffer(0, _partVb, Vertex.Stride);
        // Chests are drawn first with opaque shading, default depth and no blending. The blended
        // billboards drawn next then sort against them by depth.
        if (treasureMarkerVertices > 0)
        {
            ctx.PSSetShader(_gd.WorldPSOpaque); ctx.OMSetDepthStencilState(NativeDepthDefault); ctx.OMSetBlendState(_gd.BlendOpaque);
            ctx.Draw((uint)treasureMarkerVertices, (uint)treasureStart);
        }

        ctx.PSSetShader(_gd.WorldPSBlend); ctx.OMSetDepthStencilState(NativeDepthReadOnly); ctx.OMSetBlendState(_gd.BlendAlpha);
        // With no chests the whole list is one blended draw.
        if (treasureMarkerVertices == 0)
        {
            ctx.Draw((uint)need, 0);
            return;
        }
        // Otherwise the blended ranges before and after the chests are drawn separately. For
        // example, treasureStart 300, 120 chest vertices and need 500 give Draw(300, 0) then
        // Draw(80, 420).
        if (treasureStart > 0) ctx.Draw((uint)treasureStart, 0);
        int volumetricStart = treasureStart + treasureMarkerVertices;
        if (need > volumetricStart)
            ctx.Draw((uint)(need - volumetricStart), (uint)volumetricStart);
    }

    /// <summary>
    /// Visual scale for native treasure markers: full size beyond 1.8 blocks from
    /// the eye, shrinking linearly towards nothing as the eye closes in.
    /// </summary>
    public static float TreasureMarkerVisualScale(float eyeDistance)
    {
        // Returns 0 for NaN, infinity, zero or negative distances, so bad input hides the marker
        // instead of producing a bad scale.
        if (!float.IsFinite(eyeDistance) || eyeDistance <= 0f) return 0f;
        // A distance of 0.9 gives 0.5; anything from 1.8 up gives 1.
        return MathF.Min(1f, eyeDistance / 1.8f);
    }

    // ---------------------------------------------------------------- overlays
    /// <summary>Crack decal on the six faces of the block being mined.</summary>
    private void DrawCrackOverlay(Simulation sim, int splitPlayerIndex = 0)
    {
        // The brick edition draws no crack decals.
        if (sim.Edition == WorldEdition.Brick) return;
        // Split-screen indices 2 to 4 pick their own target; any other index, including 0 and 1,
        // uses sim.Target.
        var h = splitPlayerIndex switch { 2 => sim.Target2, 3 => sim.Target3, 4 => sim.Target4, _ => sim.Target };
        if (!h.Hit) return;
        // A negative stage means no crack to show. Otherwise the stage offsets from CrackStage1 to
        // choose the atlas tile.
        int stage = Simulation.CrackStage(sim.MiningProgressFor(splitPlayerIndex));
        if (stage < 0) return;
        _gd.Atlas.GetUV((Tile)(Tile.CrackStage1 + stage), out float u0, out float v0, out float u1, out float v1);
        float x0 = h.X, x1 = h.X + 1, y0 = h.Y, y1 = h.Y + 1, z0 = h.Z, z1 = h.Z + 1;
        var v = _crackScratch; v.Clear();
        // Each face is pushed 0.003 outward from the block surface so the decal lies in front of
        // it rather than in the same plane. The last argument shades the faces: top 1.0, bottom
        // 0.55, and the four sides 0.88 to 0.70.
        Quad(v, new Vector3(x0, y1 + 0.003f, z0), new Vector3(x0, y1 + 0.003f, z1), new Vector3(x1, y1 + 0.003f, z1), new Vector3(x1, y1 + 0.003f, z0), u0, v0, u1, v1, 1.0f);
        Quad(v, new Vector3(x0, y0 - 0.003f, z1), new Vector3(x0, y0 - 0.003f, z0), new Vector3(x1, y0 - 0.003f, z0), new Vector3(x1, y0 - 0.003f, z1), u0, v0, u1, v1, 0.55f);
        Quad(v, new Vector3(x1, y0, z1 + 0.003f), new Vector3(x1, y1, z1 + 0.003f), new Vector3(x0, y1, z1 + 0.003f), new Vector3(x0, y0, z1 + 0.003f), u0, v0, u1, v1, 0.88f);
        Quad(v, new Vector3(x0, y0, z0 - 0.003f), new Vector3(x0, y1, z0 - 0.003f), new Vector3(x1, y1, z0 - 0.003f), new Vector3(x1, y0, z0 - 0.003f), u0, v0, u1, v1, 0.82f);
        Quad(v, new Vector3(x1 + 0.003f, y0, z0), new Vector3(x1 + 0.003f, y1, z0), new Vector3(x1 + 0.003f, y1, z1), new Vector3(x1 + 0.003f, y0, z1), u0, v0, u1, v1, 0.76f);
        Quad(v, new Vector3(x0 - 0.003f, y0, z1), new Vector3(x0 - 0.003f, y1, z1), new Vector3(x0 - 0.003f, y1, z0), new Vector3(x0 - 0.003f, y0, z0), u0, v0, u1, v1, 0.70f);
        EnsureBuf(ref _crackVb, ref _crackCap, v.Count, Vertex.Stride, 64);
        UploadList(_crackVb, v, _crackCap, Vertex.Stride);
        var ctx = _gd.Ctx;
        // Sets the layout, topology, vertex shader and no-cull raster state itself rather than
        // depending on state left by an earlier draw.
        ctx.IASetInputLayout(_gd.WorldLayout);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(_gd.WorldVS);
        ctx.PSSetShader(_gd.WorldPSBlend); ctx.OMSetDepthStencilState(NativeDepthReadOnly); ctx.OMSetBlendState(_gd.BlendAlpha); ctx.RSSetState(_gd.RasterNoCull);
        ctx.IASetVertexBuffer(0, _crackVb, Vertex.Stride);
        ctx.Draw((uint)v.Count, 0);
    }

    /// <summary>Translucent edge box around the targeted cell.</summary>
    private void DrawHighlight(Simulation sim, int splitPlayerIndex = 0)
    {
        // No outline while an arcade or board game is active; the Brick edition hands off to its
        // part-target drawing.
        if (sim.ArcadeActive || sim.BoardGameActive) return;
        if (sim.Edition == WorldEdition.Brick)
        {
            DrawBrickPartTarget(sim, splitPlayerIndex, null);
            return;
        }
        var h = splitPlayerIndex switch { 2 => sim.Target2, 3 => sim.Target3, 4 => sim.Target4, _ => sim.Target };
        Placeable pl = splitPlayerIndex switch { 2 => sim.Selected2, 3 => sim.Selected3, 4 => sim.Selected4, _ => sim.Selected };
        if (!h.Hit) return;
        // eps grows the outline by 0.005 on every side, so the lines sit just outside the block
        // faces.
        float eps = 0.005f;
        float x0 = h.X - eps, x1 = h.X + 1 + eps, y0 = h.Y - eps, y1 = h.Y + 1 + eps, z0 = h.Z - eps, z1 = h.Z + 1 + eps;
        Vector3 a = new(x0, y0, z0), b = new(x1, y0, z0), c = new(x0, y1, z0), d = new(x1, y1, z0);
        Vector3 e = new(x0, y0, z1), f = new(x1, y0, z1), g = new(x0, y1, z1), q = new(x1, y1, z1);
        int n = 0;
        // 12 edges as 24 vertices.
        _hlBuf[n++] = a; _hlBuf[n++] = b; _hlBuf[n++] = b; _hlBuf[n++] = f; _hlBuf[n++] = f; _hlBuf[n++] = e; _hlBuf[n++] = e; _hlBuf[n++] = a;
        // Top rectangle at y1; the line before is the bottom rectangle at y0.
        _hlBuf[n++] = c; _hlBuf[n++] = d; _hlBuf[n++] = d; _hlBuf[n++] = q; _hlBuf[n++] = q; _hlBuf[n++] = g; _hlBuf[n++] = g; _hlBuf[n++] = c;
        // The four vertical edges, each joining a bottom corner to the top corner above it.
        _hlBuf[n++] = a; _hlBuf[n++] = c; _hlBuf[n++] = b; _hlBuf[n++] = d; _hlBuf[n++] = e; _hlBuf[n++] = g; _hlBuf[n++] = f; _hlBuf[n++] = q;
        int vc = 24;
        // Stride 12 is one Vector3 position (three floats) per vertex, matching SolidLayout.
        EnsureBuf(ref _hlVb, ref _hlCap, vc, 12, 64);
        Upload(_hlVb, _hlBuf, _hlCap, 12);
        var ctx = _gd.Ctx;
        ctx.IASetInputLayout(_gd.SolidLayout);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.LineList);
        ctx.IASetVertexBuffer(0, _hlVb, 12);
        ctx.VSSetShader(_gd.SolidVS);
        // Depth testing is off, so the outline shows through blocks in front of it.
        ctx.PSSetShader(_gd.SolidGhostPS); ctx.OMSetDepthStencilState(_gd.DepthOff); ctx.OMSetBlendState(_gd.BlendAlpha);
        ctx.Draw((uint)vc, 0);
        // A small ghost cube in the empty cell the block will land in.
        if (!sim.EmptyHandsForLocal(splitPlayerIndex >= 1 && splitPlayerIndex <= 4 ? splitPlayerIndex : 1) &&
            pl.IsBlock && (h.NX != h.X || h.NY != h.Y || h.NZ != h.Z) &&
            sim.World.InBounds(h.NX, h.NY, h.NZ) && sim.World.Get(h.NX, h.NY, h.NZ) == BlockType.Air)
        {
            // The ghost needs all of these: a held block, a neighbour cell NX/NY/NZ that differs
            // from the hit cell, and that neighbour in bounds and empty. The 0.05 inset makes the
            // ghost 0.9 units wide, inside the cell.
            const float k = 0.05f;
            float nx0 = h.NX + k, nx1 = h.NX + 1 - k, ny0 = h.NY + k, ny1 = h.NY + 1 - k, nz0 = h.NZ + k, nz1 = h.NZ + 1 - k;
            Vector3 pa = new(nx0, ny0, nz0), pb = new(nx1, ny0, nz0), pc = new(nx0, ny1, nz0), pd = new(nx1, ny1, nz0);
            Vector3 pe = new(nx0, ny0, nz1), pf = new(nx1, ny0, nz1), pg = new(nx0, ny1, nz1), pq = new(nx1, ny1, nz1);
            int on = 0;
            _hlBuf[on++] = pa; _hlBuf[on++] = pb; _hlBuf[on++] = pb; _hlBuf[on++] = pf; _hlBuf[on++] = pf; _hlBuf[on++] = pe; _hlBuf[on++] = pe; _hlBuf[on++] = pa;
            _hlBuf[on++] = pc; _hlBuf[on++] = pd; _hlBuf[on++] = pd; _hlBuf[on++] = pq; _hlBuf[on++] = pq; _hlBuf[on++] = pg; _hlBuf[on++] = pg; _hlBuf[on++] = pc;
            _hlBuf[on++] = pa; _hlBuf[on++] = pc; _hlBuf[on++] = pb; _hlBuf[on++] = pd; _hlBuf[on++] = pe; _hlBuf[on++] = pg; _hlBuf[on++] = pf; _hlBuf[on++] = pq;
            // Reuses _hlBuf and _hlVb, overwriting the outline after its draw. The 24 vertices fit
            // the capacity already ensured for the outline.
            Upload(_hlVb, _hlBuf, _hlCap, 12);
            ctx.IASetVertexBuffer(0, _hlVb, 12);
            ctx.Draw(24, 0);
        }
        // Building blueprint: a thin ghost box showing the whole finished structure footprint.
        if (!sim.EmptyHandsForLocal(splitPlayerIndex >= 1 && splitPlayerIndex <= 4 ? splitPlayerIndex : 1) &&
            sim.BuildAssistEnabled && pl.IsStructure &&
            (h.NX != h.X || h.NY != h.Y || h.NZ != h.Z))
        {
            // Radius and height are clamped to at least 1. With NX = 10 and radius 3, cx is 10.5
            // and the box spans x 7.5 to 14.5. It is lifted 0.05 above the base cell.
            var si = StructureRegistry.MeasuredInfo(pl.StructIndex);
            float rad = MathF.Max(1, si.Radius), hgt = MathF.Max(1, si.Height);
            float cx = h.NX + 0.5f, baseY = h.NY, cz = h.NZ + 0.5f;
            float bx0 = cx - rad, bx1 = cx + rad + 1, by0 = baseY + 0.05f, by1 = baseY + hgt + 0.05f, bz0 = cz - rad, bz1 = cz + rad + 1;
            Vector3 ba = new(bx0, by0, bz0), bb = new(bx1, by0, bz0), bc = new(bx0, by1, bz0), bd = new(bx1, by1, bz0);
            Vector3 be = new(bx0, by0, bz1), bf = new(bx1, by0, bz1), bg = new(bx0, by1, bz1), bq = new(bx1, by1, bz1);
            int n3 = 0;
            _hlBuf[n3++] = ba; _hlBuf[n3++] = bb; _hlBuf[n3++] = bb; _hlBuf[n3++] = bf; _hlBuf[n3++] = bf; _hlBuf[n3++] = be; _hlBuf[n3++] = be; _hlBuf[n3++] = ba;
            _hlBuf[n3++] = bc; _hlBuf[n3++] = bd; _hlBuf[n3++] = bd; _hlBuf[n3++] = bq; _hlBuf[n3++] = bq; _hlBuf[n3++] = bg; _hlBuf[n3++] = bg; _hlBuf[n3++] = bc;
            _hlBuf[n3++] = ba; _hlBuf[n3++] = bc; _hlBuf[n3++] = bb; _hlBuf[n3++] = bd; _hlBuf[n3++] = be; _hlBuf[n3++] = bg; _hlBuf[n3++] = bf; _hlBuf[n3++] = bq;
            Upload(_hlVb, _hlBuf, _hlCap, 12);
            ctx.IASetVertexBuffer(0, _hlVb, 12);
            ctx.Draw(24, 0);
        }
        // Restores the triangle-list world pipeline for later draws. The early returns happen
        // before any state change, so they need no reset.
        ctx.OMSetBlendState(_gd.BlendOpaque); ctx.IASetInputLayout(_gd.WorldLayout); ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList); ctx.VSSetShader(_gd.WorldVS);
    }

    /// <summary>
    /// True when the player drives a figure car. Otherwise, for players 2 and up, true when that
    /// index matches any split-screen driver field. For player 1 or lower, sim.InAnyVehicle
    /// decides.
    /// </summary>
    public static bool LocalPlayerInVehicle(Simulation sim, int playerIndex) =>
        sim.FigureCarForLocal(playerIndex) >= 0
        || (playerIndex > 1
            ? sim.BoatSplitDriver == playerIndex
              || sim.TrainSplitDriver == playerIndex
              || sim.PlaneSplitDriver == playerIndex
              || sim.HeliSplitDriver == playerIndex
              || sim.RocketSplitDriver == playerIndex
              || sim.BalloonSplitDriver == playerIndex
            : sim.InAnyVehicle);

    /// <summary>First-person hand: the selected cube or item (tiny).</summary>
    private void DrawHand(Simulation sim, Camera cam, int playerIndex)
    {
        // Hiding the hand also resets the hand statistics, so they do not keep values from an
        // earlier frame.
        if (sim.BoardGameActive || sim.ArcadeActive ||
            sim.EmptyHandsForLocal(playerIndex >= 1 && playerIndex <= 4 ? playerIndex : 1))
        { LastHandDrawn = false; LastHandCakeBlock = BlockType.Air; _lastSelectedHandVertices = 0; return; }
        LastHandDrawn = true;
        _handScratch.Clear();
        Vector3 eye = cam.Eye, fwd = cam.Forward, right = cam.Right;
        // up is rebuilt from forward and right, so the hand basis stays orthogonal whatever the
        // camera pitch.
        Vector3 up = Vector3.Normalize(Vector3.Cross(fwd, right));
        // The hand rests 0.68 units ahead, 0.4 right and 0.34 down from the eye.
        Vector3 basePos = eye + fwd * 0.68f + right * 0.4f - up * 0.34f;
        // Swing: a quick down-right arc over its duration.
        float swing = playerIndex switch { 2 => sim.HandSwing2, 3 => sim.HandSwing3, 4 => sim.HandSwing4, _ => sim.HandSwing };
        // Swing is clamped at 1, so s rises to 0.7 radians at a swing of 0.5 and returns to 0 at
        // 1. tilt and side then rotate the forward/up pair by s about the right axis.
        float s = MathF.Sin(MathF.Min(swing, 1f) * MathF.PI) * 0.7f;
        Vector3 tilt = fwd * MathF.Cos(s) + up * MathF.Sin(s);
        Vector3 side = -fwd * MathF.Sin(s) + up * MathF.Cos(s);
        var sel = sim.CakeCarryBlockForLocal(playerIndex); LastHandCakeBlock = sel;
        if (CakeEating.IsCake(sel))
        {
            // Actual cake block mesh, scaled down into the hand.
            if (!_carriedCakeHandMeshes.TryGetValue(sel, out MeshData? cakeMesh))
            {
                // Each cake block type's mesh is built once and cached, then rebuilt into hand
                // space every frame.
                cakeMesh = new MeshData();
                FruitCakeMesh.Emit(cakeMesh, _gd.Atlas, sel, Vector3.Zero, 1f, 1f);
                _carriedCakeHandMeshes.Add(sel, cakeMesh);
            }
            // Walking the opaque index list expands the mesh into a plain triangle list, as the
            // non-indexed Draw below needs.
            foreach (uint ix in cakeMesh.OpaqueIdx)
            {
                var v = cakeMesh.Opaque[(int)ix];
                // Centres the cake on (0.5, 0.25, 0.5) and scales it to 0.32, then maps x, y and z
                // onto right, side and tilt.
                var p = (v.Pos - new Vector3(.5f, .25f, .5f)) * 0.32f;
                v.Pos = basePos + right * p.X + side * p.Y + tilt * p.Z;
                _handScratch.Add(v);
            }
        }
        else if (!EmitSelectedItemInHand(sim, playerIndex, basePos, right, side, tilt))
        {
            var corner = _corner;
            Vector3 lo = Vector3.Zero, hi = Vector3.One; if (CakeEating.IsCake(sel)) CakeEating.TryBounds(sel, out lo, out hi);
            // Bits 2, 1 and 0 of i pick hi or lo for x, y and z, so i = 5 gives (hi.X, lo.Y,
            // hi.Z).
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = new((i & 4) != 0 ? hi.X : lo.X, (i & 2) != 0 ? hi.Y : lo.Y, (i & 1) != 0 ? hi.Z : lo.Z);
                // Centres the unit box and shrinks it to 0.15 units before mapping it into hand
                // space.
                c = (c - new Vector3(.5f)) * 0.15f;
                corner[i] = basePos + right * c.X + side * c.Y + tilt * c.Z;
            }
            var pl = playerIndex switch { 2 => sim.Selected2, 3 => sim.Selected3, 4 => sim.Selected4, _ => sim.Selected };
            // EmitBoxFromCorners reads the _corner array filled above, so the corners must be
            // written first.
            EmitBoxFromCorners(_handScratch, CakeEating.IsCake(sel) ? Tile.CakeSide : pl.Icon, 1f);
        }
        // Taken before the minifigure hand is appended, so it counts only the held item.
        if (sel != BlockType.Air) LastHandCakeVertices = _handScratch.Count;
        if (sim.EditionRules.ActorStyle == ActorVisualStyle.BrickMinifigure) AppendMinifigureHand(basePos, right, side, tilt);
        int need = _handScratch.Count;
        EnsureBuf(ref _handVb, ref _handCap, need, Vertex.Stride, 64);
        UploadList(_handVb, _handScratch, _handCap, Vertex.Stride);
        var ctx = _gd.Ctx;
        // Translucent drawing applies only in the Brick edition, when no cake is carried and the
        // part selection's colour equals 40.
        bool translucentMouse = sim.Edition == WorldEdition.Brick
                                && !CakeEating.IsCake(sel)
                                && sim.GetPartSelection(playerIndex >= 1 && playerIndex <= 4 ? playerIndex : 1).Colour == 40;
        ctx.PSSetShader(translucentMouse ? _gd.WorldPSBlend : _gd.WorldPSOpaque);
        ctx.OMSetDepthStencilState(NativeDepthDefault);
        ctx.OMSetBlendState(translucentMouse ? _gd.BlendAlpha : _gd.BlendOpaque);
        ctx.IASetVertexBuffer(0, _handVb, Vertex.Stride);
        ctx.Draw((uint)need, 0);
        // Blending returns to opaque so the translucent case does not leak alpha blending into
        // later draws.
        if (translucentMouse) ctx.OMSetBlendState(_gd.BlendOpaque);
    }

    /// <summary>
    /// Returns true only if every quad in FaceIdx forms two triangles on the unit cube with
    /// area-one normals pointing the same way. A wrong corner order fails the length or dot-product
    /// test.
    /// </summary>
    public static bool EntityBoxFacesAreClosed()
    {
        var v = new[] { new Vector3(0,0,0), new Vector3(0,0,1), new Vector3(0,1,0), new Vector3(0,1,1),
                        new Vector3(1,0,0), new Vector3(1,0,1), new Vector3(1,1,0), new Vector3(1,1,1) };
        foreach (int[] face in FaceIdx)
        {
            var n1 = Vector3.Cross(v[face[1]] - v[face[0]], v[face[2]] - v[face[0]]);
            var n2 = Vector3.Cross(v[face[2]] - v[face[0]], v[face[3]] - v[face[0]]);
            if (n1.LengthSquared() < 0.99f || n2.LengthSquared() < 0.99f || Vector3.Dot(n1, n2) < 0.99f) return false;
        }
        return true;
    }

    public int EntityBoxVertexCount { get; private set; }
    public int EntityDrawCandidateCount { get; private set; }
    /// <summary>
    /// Delegates to SceneVisibility, so both renderers share one LOD distance rule.
    /// </summary>
    public static float EntityLodDistanceFor(float far) => SceneVisibility.EntityLodDistanceFor(far);

    public int LanGroundMarkerCount { get; private set; }

    public int LanGroundMarkerVertexCount { get; private set; }

    /// <summary>
    /// The figure action is passed only when _figureActionSimulation exists and reports one;
    /// otherwise null is passed.
    /// </summary>
    private int EmitEntityModel3D(Entity e, bool lod, float lodMinVol) =>
        SharedScene.EmitEntityModel3D(e, lod, lodMinVol,
            _figureActionSimulation?.TryGetFigureAction(e, out var action) == true ? action : null);

    /// <summary>Vertices emitted for the boat pilot's geometry.</summary>
    public int LastBoatPilotGeometryVertices { get; private set; }

    public int LastSittingPlayerGeometryVertices { get; private set; }

    public int LastCrouchingPlayerGeometryVertices { get; private set; }

    public int LastPlayerAvatarVertexStart { get; private set; }

    public int LastPlayerAvatarVertexCount { get; private set; }

    /// <summary>
    /// A sitting avatar rests on the floor of feet Y plus 0.55, so feet at 3.5 give 4. A standing
    /// one uses the support surface found near its block column.
    /// </summary>
    private static float PlayerAvatarSupportY(World world, Vector3 feetPosition, bool sitting) =>
        sitting
            ? MathF.Floor(feetPosition.Y + .55f)
            : Entity.SupportSurfaceNear(world, (int)MathF.Floor(feetPosition.X), (int)MathF.Floor(feetPosition.Z), feetPosition.Y);
}
