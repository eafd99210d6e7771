/*
 * Lays out and draws the minimap corner of the HUD, manages the HUD vertex buffer, and releases
 * the renderer's GPU resources. MinimapHudRect and VehicleFinderToggleHudRect turn the viewport
 * size into normalised-device rectangles placed beside the rects from HudControlRects. DrawMinimap
 * uses the first of these to build a cached 33 by 33 grid of coloured cells around the player. On
 * each call it then appends markers, the player dot and compass arrows to a caller-owned vertex
 * list. AddQuad, AddQuadUV and QuadUv emit two triangles per rectangle, EnsureHud grows the
 * dynamic buffer those vertices go into, and the one-line methods at the end forward RGBA overlay
 * images and their texture fields to UploadOverlay and DrawOverlay.
 */
using System.Numerics;
using Vortice.Direct3D11;
using ValteTor.Core;
using static Vortice.Direct3D11.D3D11;
using PoiKind = ValteTor.Core.Simulation.PoiKind;
using PointOfInterest = ValteTor.Core.Simulation.PointOfInterest;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable
{
    /// <summary>
    /// Returns the minimap rectangle in normalised device coordinates, set 16·UiCanvasScale above
    /// the first rect from HudControlRects and the same amount in from the right edge. Its height
    /// is 0.42 and its width 0.42·H/W, so it is square in pixels: at 1920x1080 the width is
    /// 0.42·0.5625 = 0.236. The Top slot holds the lower y value and Bottom holds the upper one,
    /// and DrawMinimap reads them back that way.
    /// </summary>
    public static (float Left, float Top, float Right, float Bottom) MinimapHudRect(int viewportW, int viewportH, bool pointerMode)
    {
        var (buttonRect, _) = HudControlRects(viewportW, viewportH, pointerMode);
        // Math.Max(1, …) keeps a zero-sized viewport from dividing by zero.
        float mmTop = buttonRect.y0 - 16f * UiCanvasScale / Math.Max(1, viewportH), mmHalf = 0.42f, mmAspect = (float)Math.Max(1, viewportH) / Math.Max(1, viewportW);
        float mmRight = 1f - 16f * UiCanvasScale / Math.Max(1, viewportW);
        return (mmRight - mmHalf * mmAspect, mmTop - mmHalf, mmRight, mmTop);
    }

    /// <summary>
    /// Places the vehicle-finder toggle left of the controls rect (the second item from
    /// HudControlRects), sharing its Top and Bottom. The width is the smaller of 30% of the
    /// viewport width and 210 pixels scaled by EffectiveUiScale/UiBaseScale, turned into NDC by
    /// 2/W. At W = 1920 with equal scales that is min(576, 210) = 210 px, or 0.219.
    /// </summary>
    public static (float Left, float Top, float Right, float Bottom) VehicleFinderToggleHudRect(int viewportW, int viewportH, bool pointerMode)
    {
        (float Left, float Top, float Right, float Bottom) buttonRect = HudControlRects(viewportW, viewportH, pointerMode).controls;
        float gapToMinimap = 12f * UiCanvasScale / Math.Max(1, viewportW);
        float finderW = Math.Min(viewportW * 0.3f, 210f * EffectiveUiScale / UiBaseScale) * 2f / Math.Max(1, viewportW);
        float right = buttonRect.Left - gapToMinimap, left = right - finderW;
        return (left, buttonRect.Top, right, buttonRect.Bottom);
    }

    /// <summary>
    /// Appends the minimap to v. The frame and terrain grid are rebuilt into _mmCache only when the
    /// rect moved or MinimapCacheNeedsRebuild asks for it, and they are copied into v on every
    /// call. Markers are recomputed on every call. aspect only thins the horizontal frame widths so
    /// the border looks even.
    /// </summary>
    void DrawMinimap(List<HudVertex> v, Simulation sim, float aspect, int viewportW, int viewportH)
    {
        // World blocks per cell: zoom 0 gives 1, zoom 1 gives 2, and any other level gives 4, so
        // the 33-cell grid spans 33, 66 or 132 blocks.
        int mmStep = sim.MinimapZoomLevel == 0 ? 1 : (sim.MinimapZoomLevel == 1 ? 2 : 4);
        var mmRect = MinimapHudRect(viewportW, viewportH, sim.PointerMode);
        float mmRight = mmRect.Right, mmTop = mmRect.Bottom, mmL = mmRect.Left, mmB = mmRect.Top;
        // The grid is 33 cells across, with r = 16 cells on each side of the centre cell that
        // holds the player.
        float cellW = (mmRight - mmL) / 33f, cellH = (mmTop - mmB) / 33f;
        const int r = 16;
        int px = (int)MathF.Floor(sim.Player.Position.X), pz = (int)MathF.Floor(sim.Player.Position.Z);
        // Age advances a fixed 1/60 per call regardless of real frame time, and it is reset to 0
        // at each rebuild.
        _mmAge += 1.0 / 60.0;
        // Tuple comparison with the last drawn rect; a resize or pointer-mode change moves the
        // rect and forces a rebuild.
        bool layoutChanged = _mmLayout != (mmL, mmB, mmRight, mmTop);
        if (layoutChanged || MinimapCacheNeedsRebuild(_mmCache.Count == 0, _mmAge, _mmPx, _mmPz, _mmZoom, px, pz, sim.MinimapZoomLevel))
        {
            _mmLayout = (mmL, mmB, mmRight, mmTop); _mmCache.Clear();
            // Three stacked quads: a dark outer border, a gold inner border and the panel fill.
            // Horizontal border widths are divided by aspect so that 0.013 and 0.007 look the same
            // thickness on both axes.
            AddQuad(_mmCache, mmL - (0.013f / aspect), mmB - 0.013f, mmRight + (0.013f / aspect), mmTop + 0.013f, new Vector4(0.086f, 0.098f, 0.165f, 0.9f));
            AddQuad(_mmCache, mmL - (0.007f / aspect), mmB - 0.007f, mmRight + (0.007f / aspect), mmTop + 0.007f, new Vector4(1f, 0.8f, 0.42f, 0.7f));
            AddQuad(_mmCache, mmL, mmB, mmRight, mmTop, new Vector4(0.06f, 0.1f, 0.18f, 0.85f));
            for (int row = 0; row < 33; row++) for (int col = 0; col < 33; col++)
                {
                    // Column 16, row 16 is the player's floored block, and each cell away moves
                    // mmStep blocks. Rows grow in +z upward because y0 rises with row.
                    int wx = px + (col - r) * mmStep, wz = pz + (row - r) * mmStep;
                    Vector4 c;
                    // BrickCityMapPalette decides first; otherwise the colour comes from the block
                    // just below GroundHeight at that column.
                    if (BrickCityMapPalette.TryColour(sim.World, wx, wz, out var palette)) c = new Vector4(palette.R / 255f, palette.G / 255f, palette.B / 255f, 1f);
                    else
                    {
                        int gy = sim.World.GroundHeight(wx, wz);
                        c = sim.World.Get(wx, gy - 1, wz) switch
                        {
                            BlockType.Grass => new Vector4(0.45f, 0.75f, 0.3f, 1f),
                            BlockType.Path => new Vector4(0.92f, 0.85f, 0.55f, 1f),
                            BlockType.Water => new Vector4(0.3f, 0.55f, 0.92f, 1f),
                            BlockType.Stone or BlockType.Cobblestone or BlockType.StoneBricks => new Vector4(0.55f, 0.55f, 0.58f, 1f),
                            BlockType.OakPlanks or BlockType.Sand => new Vector4(0.55f, 0.4f, 0.28f, 1f),
                            BlockType.Cactus => new Vector4(0.95f, 0.95f, 1f, 1f),
                            BlockType.Ice => new Vector4(0.75f, 0.9f, 1f, 1f),
                            BlockType.Dirt => new Vector4(0.55f, 0.35f, 0.2f, 1f),
                            BlockType.Leaves => new Vector4(0.3f, 0.65f, 0.3f, 1f),
                            BlockType.Air => new Vector4(0.12f, 0.18f, 0.28f, 1f),
                            _ => new Vector4(0.65f, 0.65f, 0.7f, 1f),
                        };
                    }
                    float x0 = mmL + col * cellW, y0 = mmB + row * cellH;
                    AddQuad(_mmCache, x0, y0, x0 + cellW, y0 + cellH, c);
                }
            // Records the position and zoom the cache was built for, so the next call compares
            // against them.
            _mmAge = 0; _mmPx = px; _mmPz = pz; _mmZoom = sim.MinimapZoomLevel;
        }
        // The cached quads go into v first, so every marker appended below lands after them.
        v.AddRange(_mmCache);
        // Marker helper: world (x,z) -> minimap point; edge-clamped markers still show at the rim when off the map.
        void Marker(float wx, float wz, Vector4 c, bool clampToEdge, int tile, float scale)
        {
            // Maps a world point to the minimap: its offset from the player in blocks, divided by
            // mmStep and multiplied by cell size, is added to the map centre. With step 2 and
            // cellW 0.01, a point 10 blocks east lands 5 cells, or 0.05, right of centre.
            float u = (mmL + 0.5f * (mmRight - mmL)) + ((wx - px) / (float)mmStep) * cellW, w = (mmB + 0.5f * (mmTop - mmB)) + ((wz - pz) / (float)mmStep) * cellH;
            // Unclamped markers that fall off the map are dropped; clamped ones fall through and
            // are pinned to the rim.
            if (!clampToEdge && (u < mmL || u > mmRight || w < mmB || w > mmTop)) return;
            // Both kinds are pulled slightly inside the frame so that a marker centre never sits
            // on the border.
            u = Math.Clamp(u, mmL + 0.004f, mmRight - 0.004f); w = Math.Clamp(w, mmB + 0.005f, mmTop - 0.005f);
            // A positive tile draws an atlas icon with half-extents of 0.66 and 0.87 cells times
            // scale; tile 0 draws a plain square 2·scale cells wide.
            if (tile > 0) { float hx = cellW * 0.66f * scale, hy = cellH * 0.87f * scale; QuadUv(v, u - hx, w - hy, u + hx, w + hy, MinimapMarkerUv(tile), c); }
            else { float hx = cellW * scale, hy = cellH * scale; AddQuad(v, u - hx, w - hy, u + hx, w + hy, c); }
        }
        // Spawn, hunt target and wish star are hidden when off the map. The flower, chest, rescue
        // pet and trail markers use clampToEdge so they stay visible at the rim, and each vanishes
        // once its Found or Completed counter is non-zero.
        Vector3 spawn = sim.Gen.Spawn(); Marker(spawn.X, spawn.Z, new Vector4(1f, 0.85f, 0.3f, 1f), false, 0, 1f);
        if (sim.HuntTarget.HasValue) Marker(sim.HuntTarget.Value.X, sim.HuntTarget.Value.Z, new Vector4(1f, 1f, 0.4f, 1f), false, 0, 1f);
        if (sim.RainbowFlowerPos.HasValue && sim.RainbowFlowerFound == 0) Marker(sim.RainbowFlowerPos.Value.X, sim.RainbowFlowerPos.Value.Z, new Vector4(0.4f, 1f, 0.85f, 1f), true, 7, 0.9f);
        if (sim.TreasureChestPos.HasValue && sim.TreasureChestFound == 0) Marker(sim.TreasureChestPos.Value.X, sim.TreasureChestPos.Value.Z, new Vector4(1f, 0.85f, 0.3f, 1f), true, 8, 0.9f);
        if (sim.CaveRescuePet is not null && sim.CaveRescueCompleted == 0) Marker(sim.CaveRescuePet.Pos.X, sim.CaveRescuePet.Pos.Z, new Vector4(0.5f, 0.8f, 1f, 1f), true, 7, 0.9f);
        // Only the next unreached trail waypoint is shown; a TrailNextIndex at or past the array
        // length means none is left.
        if (sim.TrailWaypoints is not null && sim.TrailCompleted == 0 && sim.TrailNextIndex < sim.TrailWaypoints.Length) { Vector3 twp = sim.TrailWaypoints[sim.TrailNextIndex]; Marker(twp.X, twp.Z, new Vector4(1f, 0.55f, 0.85f, 1f), true, 7, 0.9f); }
        if (sim.HasWishStar && sim.WishStarPos is { } ws) Marker(ws.X, ws.Z, new Vector4(0.5f, 0.9f, 1f, 1f), false, 0, 1f);
        // Tamed entities get a smaller square, at scale 0.65.
        foreach (var e in sim.Entities) if (e.Tamed) Marker(e.Pos.X, e.Pos.Z, new Vector4(1f, 0.4f, 0.65f, 1f), false, 0, 0.65f);
        foreach (PointOfInterest poi in sim.GetPointsOfInterest())
        {
            int markerKind;
            // Kinds without a colour here get default (all zeros), whose W of 0 makes the check
            // below skip them.
            Vector4 pc = poi.Kind switch
            {
                PoiKind.Vehicle => new Vector4(0.55f, 0.95f, 1f, 1f),
                PoiKind.Ally => new Vector4(0.45f, 1f, 0.45f, 1f),
                PoiKind.Team => new Vector4(0.35f, 1f, 1f, 1f),
                PoiKind.Exit => new Vector4(1f, 0.85f, 0.2f, 1f),
                PoiKind.Landmark => new Vector4(0.9f, 0.9f, 1f, 1f),
                PoiKind.Nature => new Vector4(0.52f, 0.94f, 0.68f, 1f),
                _ => default
            };
            // Icon kind for MinimapMarkerUv. Team and Ally use 7, which has no entry there and so
            // shows the star.
            markerKind = poi.Kind switch
            {
                PoiKind.Vehicle => MinimapVehicleMarkerKind(poi.Name),
                PoiKind.Landmark => 1,
                PoiKind.Team or PoiKind.Ally => 7,
                PoiKind.Exit => 8,
                PoiKind.Nature => MinimapNatureMarkerKind(poi.Name),
                _ => 0,
            };
            // MinimapPoiClampsToEdge decides per kind whether a POI sticks to the rim; vehicles
            // and landmarks are drawn slightly larger.
            if (pc.W > 0f) Marker(poi.Pos.X, poi.Pos.Z, pc, MinimapPoiClampsToEdge(poi.Kind), markerKind, poi.Kind is PoiKind.Vehicle or PoiKind.Landmark ? 1.05f : 0.9f);
        }
        // The player-set waypoint is always clamped to the rim and uses the lantern icon (kind 9).
        if (sim.Waypoint.HasValue) Marker(sim.Waypoint.Value.X, sim.Waypoint.Value.Z, new Vector4(1f, 0.55f, 0.9f, 1f), true, 9, 1.05f);
        // Local players 2 to 4 are drawn only when that many local players are active, each in its
        // own colour.
        if (sim.LocalPlayers >= 2) Marker(sim.Player2.Position.X, sim.Player2.Position.Z, new Vector4(1f, 1f, 0.3f, 1f), false, 0, 1f);
        if (sim.LocalPlayers >= 3) Marker(sim.Player3.Position.X, sim.Player3.Position.Z, new Vector4(0.3f, 1f, 1f, 1f), false, 0, 1f);
        if (sim.LocalPlayers >= 4) Marker(sim.Player4.Position.X, sim.Player4.Position.Z, new Vector4(1f, 0.5f, 1f, 1f), false, 0, 1f);
        if (sim.RemotePlayers is not null)
        {
            var remoteColours = SlotMarkColors;
            foreach (var rp in sim.RemotePlayers)
            {
                // Skips remote entries within about 0.71 blocks of the local player (squared
                // distance 0.5), so an entry at the local position adds no marker over the player
                // dot.
                if ((rp.Pos - sim.Player.Position).LengthSquared() < 0.5f) continue;
                // Slot 1 takes the first colour in SlotMarkColors, and higher slots wrap around
                // its length.
                Marker(rp.Pos.X, rp.Pos.Z, remoteColours[(rp.Slot - 1) % remoteColours.Length], false, 0, 1f);
            }
        }
        float cu = mmL + 0.5f * (mmRight - mmL), cw = mmB + 0.5f * (mmTop - mmB);
        // The red player dot is two cells wide and high and centred on the map. It is appended
        // after all markers.
        AddQuad(v, cu - cellW, cw - cellH, cu + cellW, cw + cellH, new Vector4(1f, 0.3f, 0.3f, 1f));
        float arrowW = cellW * 1.4f, arrowH = cellH * 2.0f;
        float centerU = mmL + 0.5f * (mmRight - mmL);
        float centerW = mmB + 0.5f * (mmTop - mmB);
        Vector4 nColor = new Vector4(1f, 0.55f, 0.85f, 1f);
        Vector4 sColor = new Vector4(0.55f, 0.85f, 1f, 1f);
        Vector4 eColor = new Vector4(0.85f, 1f, 0.55f, 1f);
        Vector4 wColor = new Vector4(1f, 0.85f, 0.55f, 1f);
        // Four compass triangles of three raw vertices each. Each tip sits 0.1 of the arrow size
        // in from an edge and each base 1.1 in, so every arrow points outward. The top, bottom,
        // right and left arrows take the N, S, E and W colours.
        v.Add(new HudVertex(new Vector2(centerU, mmTop - arrowH * 0.1f), -Vector2.One, nColor));
        v.Add(new HudVertex(new Vector2(centerU - arrowW * 0.5f, mmTop - arrowH * 1.1f), -Vector2.One, nColor));
        v.Add(new HudVertex(new Vector2(centerU + arrowW * 0.5f, mmTop - arrowH * 1.1f), -Vector2.One, nColor));
        v.Add(new HudVertex(new Vector2(centerU, mmB + arrowH * 0.1f), -Vector2.One, sColor));
        v.Add(new HudVertex(new Vector2(centerU - arrowW * 0.5f, mmB + arrowH * 1.1f), -Vector2.One, sColor));
        v.Add(new HudVertex(new Vector2(centerU + arrowW * 0.5f, mmB + arrowH * 1.1f), -Vector2.One, sColor));
        v.Add(new HudVertex(new Vector2(mmRight - arrowW * 0.1f, centerW), -Vector2.One, eColor));
        v.Add(new HudVertex(new Vector2(mmRight - arrowW * 1.1f, centerW - arrowH * 0.5f), -Vector2.One, eColor));
        v.Add(new HudVertex(new Vector2(mmRight - arrowW * 1.1f, centerW + arrowH * 0.5f), -Vector2.One, eColor));
        v.Add(new HudVertex(new Vector2(mmL + arrowW * 0.1f, centerW), -Vector2.One, wColor));
        v.Add(new HudVertex(new Vector2(mmL + arrowW * 1.1f, centerW - arrowH * 0.5f), -Vector2.One, wColor));
        v.Add(new HudVertex(new Vector2(mmL + arrowW * 1.1f, centerW + arrowH * 0.5f), -Vector2.One, wColor));
    }

    /// <summary>
    /// Makes sure the dynamic HUD vertex buffer can hold count vertices. The buffer is replaced
    /// only when it is missing or too small. The new capacity is count, with a minimum of 256, and
    /// the old buffer's contents are not kept.
    /// </summary>
    void EnsureHud(int count)
    {
        if (_hudVb != null && _hudCap >= count) return;
        _hudVb?.Dispose(); _hudCap = Math.Max(count, 256);
        // Dynamic usage with CPU write access lets the CPU refill the buffer; its size in bytes is
        // capacity times HudVertex.Stride.
        _hudVb = _gd.Device.CreateBuffer(new BufferDescription((uint)(_hudCap * HudVertex.Stride), BindFlags.VertexBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
    }

    /// <summary>
    /// Emits an untextured rectangle as two triangles, six vertices with no indices:
    /// (x0,y0)-(x0,y1)-(x1,y1) and (x0,y0)-(x1,y1)-(x1,y0). The UV (-1,-1) is what the untextured
    /// HUD vertices in this file carry.
    /// </summary>
    static void AddQuad(List<HudVertex> v,
        float x0, float y0, float x1, float y1, Vector4 c)
    {
        v.Add(new HudVertex(new Vector2(x0, y0), -Vector2.One, c));
        v.Add(new HudVertex(new Vector2(x0, y1), -Vector2.One, c));
        v.Add(new HudVertex(new Vector2(x1, y1), -Vector2.One, c));
        v.Add(new HudVertex(new Vector2(x0, y0), -Vector2.One, c));
        v.Add(new HudVertex(new Vector2(x1, y1), -Vector2.One, c));
        v.Add(new HudVertex(new Vector2(x1, y0), -Vector2.One, c));
    }

    /// <summary>AddQuad with a caller-chosen UV rect.</summary>
    static void AddQuadUV(List<HudVertex> v,
        float x0, float y0, float x1, float y1, float u0, float v0, float u1, float v1, Vector4 c)
    {
        // v is swapped against y: the y0 edge gets v1 and the y1 edge gets v0. y grows upward in
        // device coordinates while texture v grows downward, so the swap keeps the image upright.
        v.Add(new HudVertex(new Vector2(x0, y0), new Vector2(u0, v1), c));
        v.Add(new HudVertex(new Vector2(x0, y1), new Vector2(u0, v0), c));
        v.Add(new HudVertex(new Vector2(x1, y1), new Vector2(u1, v0), c));
        v.Add(new HudVertex(new Vector2(x0, y0), new Vector2(u0, v1), c));
        v.Add(new HudVertex(new Vector2(x1, y1), new Vector2(u1, v0), c));
        v.Add(new HudVertex(new Vector2(x1, y0), new Vector2(u1, v1), c));
    }

    /// <summary>AddQuadUV with the UV rect packed as (u0, v0, u1, v1).</summary>
    static void QuadUv(List<HudVertex> v, float x0, float y0, float x1, float y1, Vector4 uv, Vector4 c)
        => AddQuadUV(v, x0, y0, x1, y1, uv.X, uv.Y, uv.Z, uv.W, c);

    /// <summary>The atlas rect of the icon drawn for a minimap marker kind (see MinimapVehicleMarkerKind
    /// and MinimapNatureMarkerKind); unknown kinds show a star.</summary>
    Vector4 MinimapMarkerUv(int kind)
    {
        // Kinds 1 and 17 share the sign icon; kind 7 and any other unlisted kind fall through to
        // the star.
        Tile icon = kind switch
        {
            1 or 17 => Tile.Sign, 2 => Tile.VentilatorTopTile, 3 => Tile.Moon, 4 => Tile.Balloon, 5 => Tile.Sailboat,
            6 => Tile.BandOostTile, 8 => Tile.GiftBox, 9 => Tile.Lantern, 10 => Tile.Koper, 11 => Tile.SnowFlake,
            12 => Tile.BalloonYellow, 13 => Tile.Ice, 14 => Tile.Bricks, 15 => Tile.FlowerRed, 16 => Tile.Cobble,
            18 => Tile.BalloonRed, 19 => Tile.LampAanTile, 20 => Tile.Sterrenhemel, 21 => Tile.Marble, 22 => Tile.MushroomRed,
            23 => Tile.Bookshelf, 24 => Tile.WerkbankTop, 25 => Tile.LampTile, 26 => Tile.CupcakeTop, 27 => Tile.Confetti,
            28 => Tile.BeachBall, 29 => Tile.DrukplaatTile, 30 => Tile.Puppy, 31 => Tile.Popcorn,
            _ => Tile.Star,
        };
        // The atlas UVs are packed in the (u0, v0, u1, v1) order that QuadUv unpacks.
        _gd.Atlas.GetUV(icon, out float u0, out float v0, out float u1, out float v1);
        return new Vector4(u0, v0, u1, v1);
    }

    /// <summary>
    /// Releases the GPU resources held by this renderer. Subsystem helpers run first, then the
    /// meshes in _mesh, the skirt, the split and selection textures, the HUD vertex buffers and the
    /// overlay views and textures. Each view is disposed before the texture it belongs to.
    /// </summary>
    public void Dispose()
    {
        DisposeNativeCinematicActors();
        DisposeArcadeArena(); _partGhostVb?.Dispose();
        DisposePlanetary();
        DisposeSunLighting();
        DisposeAntialiasing();
        DisposeNativePost();
        DisposeNativeWaterTextures();
        _presentationBuffer?.Dispose();
        DisposeSkyGradient();
        DisposeLampGlows();
        DisposeChurchLight(true);
        // Each mesh is freed one by one, and then the map is cleared.
        foreach (var g in _mesh.Values) g.Free(); _mesh.Clear();
        _skirt?.Dispose(); _skirt = null;
        // The loop bound comes from the view array, and the same index reaches the matching
        // texture array; null slots are skipped.
        for (int i = 0; i < _splitSrv.Length; i++) { _splitSrv[i]?.Dispose(); _splitTex[i]?.Dispose(); }
        for (int i = 0; i < _selectedSrv.Length; i++) { _selectedSrv[i]?.Dispose(); _selectedTex[i]?.Dispose(); }
        DisposeActivityHud(); _hudVb?.Dispose(); _entVb?.Dispose(); _shadowVb?.Dispose(); _skyVb?.Dispose(); _partVb?.Dispose(); _hlVb?.Dispose(); _handVb?.Dispose(); _cloudVb?.Dispose(); _crackVb?.Dispose();
        _helpSrv?.Dispose(); _helpTex?.Dispose(); _setSrv?.Dispose(); _setTex?.Dispose(); _circuitSettingsSrv?.Dispose(); _circuitSettingsTex?.Dispose(); _qhSrv?.Dispose(); _qhTex?.Dispose(); _qhCompactSrv?.Dispose(); _qhCompactTex?.Dispose(); _wlcSrv?.Dispose(); _wlcTex?.Dispose(); _diaSrv?.Dispose(); _diaTex?.Dispose(); _chatSrv?.Dispose(); _chatTex?.Dispose();
        _recSrv?.Dispose(); _recTex?.Dispose(); _staSrv?.Dispose(); _staTex?.Dispose(); _qstSrv?.Dispose(); _qstTex?.Dispose(); _bstSrv?.Dispose(); _bstTex?.Dispose();
        _colSrv?.Dispose(); _colTex?.Dispose(); _achSrv?.Dispose(); _achTex?.Dispose(); _pseSrv?.Dispose(); _pseTex?.Dispose(); _pgySrv?.Dispose(); _pgyTex?.Dispose();
        _bbkSrv?.Dispose(); _bbkTex?.Dispose(); _advSrv?.Dispose(); _advTex?.Dispose(); _lanSrv?.Dispose(); _lanTex?.Dispose();
        _collectionHintSrv?.Dispose(); _collectionHintTex?.Dispose(); _compassStatusSrv?.Dispose(); _compassStatusTex?.Dispose(); _mapLegendSrv?.Dispose(); _mapLegendTex?.Dispose();
        // The last three calls release their images through Clear helpers rather than by disposing
        // fields here.
        _scoreCompactSrv?.Dispose(); _scoreCompactTex?.Dispose(); _scoreSrv?.Dispose(); _scoreTex?.Dispose(); _menuBtnSrv?.Dispose(); _menuBtnTex?.Dispose(); _qwSrv?.Dispose(); _qwTex?.Dispose(); _vehicleBtnSrv?.Dispose(); _vehicleBtnTex?.Dispose(); _resumeBtnSrv?.Dispose(); _resumeBtnTex?.Dispose(); ClearMessageImage(); ClearCraftFxImage(); ClearVehicleFinderImage();
    }

    /// <summary>
    /// Each setter passes UploadOverlay the RGBA bytes and, by ref, its panel's texture, view,
    /// width and height fields, so the helper can replace them in place.
    /// </summary>
    public void SetSettingsImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _setTex, ref _setSrv, ref _setW, ref _setH);
    public void SetCircuitSettingsImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _circuitSettingsTex, ref _circuitSettingsSrv, ref _circuitSettingsW, ref _circuitSettingsH);
    /// <summary>
    /// The Draw methods pass the stored view and its size to DrawOverlay.
    /// </summary>
    void DrawCircuitSettings(IRenderSurface s) => DrawOverlay(s, _circuitSettingsSrv, _circuitSettingsW, _circuitSettingsH);
    public void SetQuestTrackerImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _qhTex, ref _qhSrv, ref _qhW, ref _qhH);
    public void SetCompactQuestTrackerImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _qhCompactTex, ref _qhCompactSrv, ref _qhCompactW, ref _qhCompactH);
    public void SetWelcomeImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _wlcTex, ref _wlcSrv, ref _wlcW, ref _wlcH);
    public void SetChatImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _chatTex, ref _chatSrv, ref _chatW, ref _chatH);
    public void SetDiaryImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _diaTex, ref _diaSrv, ref _diaW, ref _diaH);
    void DrawWelcome(IRenderSurface s) => DrawOverlay(s, _wlcSrv, _wlcW, _wlcH);
    void DrawChat(IRenderSurface s) => DrawOverlay(s, _chatSrv, _chatW, _chatH);
    void DrawDiary(IRenderSurface s) => DrawOverlay(s, _diaSrv, _diaW, _diaH);
    public void SetRecipesImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _recTex, ref _recSrv, ref _recW, ref _recH);
    public void SetStatsImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _staTex, ref _staSrv, ref _staW, ref _staH);
    public void SetQuestsImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _qstTex, ref _qstSrv, ref _qstW, ref _qstH);
    public void SetBestiaryImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _bstTex, ref _bstSrv, ref _bstW, ref _bstH);
    public void SetCollectionImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _colTex, ref _colSrv, ref _colW, ref _colH);
    public void SetAchievementsImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _achTex, ref _achSrv, ref _achW, ref _achH);
    public void SetPauseImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _pseTex, ref _pseSrv, ref _pseW, ref _pseH);
    public void SetPhotoGalleryImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _pgyTex, ref _pgySrv, ref _pgyW, ref _pgyH);
    public void SetBlockBookImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _bbkTex, ref _bbkSrv, ref _bbkW, ref _bbkH);
    public void SetAdventureBookImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _advTex, ref _advSrv, ref _advW, ref _advH);
    public void SetLanLobbyImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _lanTex, ref _lanSrv, ref _lanW, ref _lanH);
    public void SetGamesImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _gamesTex, ref _gamesSrv, ref _gamesW, ref _gamesH);
    public void SetInteractHintImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _intTex, ref _intSrv, ref _intW, ref _intH);
    public void SetCraftPickerImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _cpkTex, ref _cpkSrv, ref _cpkW, ref _cpkH);
    public void SetChestImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _chestTex, ref _chestSrv, ref _chestW, ref _chestH);
    public void SetCharacterEditorImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _charEdTex, ref _charEdSrv, ref _charEdW, ref _charEdH);
    public void SetCraftFxImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _craftFxTex, ref _craftFxSrv, ref _craftFxW, ref _craftFxH);
}
