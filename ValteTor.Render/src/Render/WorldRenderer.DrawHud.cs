/*
 * Builds and draws the heads-up overlay for one viewport as a single triangle list in normalized
 * device coordinates. DrawHud appends quads to a reused scratch list in painter's order: vehicle
 * seat frame, crosshair, inventory column, hotbar with category tabs, minimap, compass arrow,
 * pointer arrow and hover frame. It then uploads the list and issues one draw with depth testing
 * off and alpha blending, so later vertices cover earlier ones. Along the way it writes clickable
 * rectangles (mostly only on the primary viewport) and the quest distance back into the
 * Simulation, so input can hit-test against the geometry drawn this frame. Horizontal sizes are
 * divided by the viewport aspect so squares stay square.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using ValteTor.Core;

namespace ValteTor.Render;


public sealed partial class WorldRenderer : IDisposable
{
    /// <summary>
    /// Grows the dynamic shadow vertex buffer only when it is missing or too small; the old buffer
    /// is disposed and its contents are lost. Capacity never drops below 256 vertices: a request
    /// for 100 allocates 256, while a request for 300 allocates exactly 300.
    /// </summary>
    private void EnsureShadow(int verts)
    {
        if (_shadowVb is not null && _shadowCap >= verts) return;
        _shadowVb?.Dispose();
        _shadowCap = System.Math.Max(verts, 256);
        _shadowVb = _gd.Device.CreateBuffer(new BufferDescription((uint)(_shadowCap * Vertex.Stride),
            BindFlags.VertexBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
    }


    /// <summary>
    /// Appends a cockpit frame for the vehicle this player drives, and appends nothing outside
    /// cockpit view or when no vehicle applies.
    /// </summary>
    private static void AddVehicleSeatHud(List<HudVertex> v, Simulation sim, int playerIndex)
    {
        if (!sim.CockpitView) return;
        // Index 0 or 1 reads the primary In* flags; players 2 to 4 count as driving only when the
        // matching split-driver index equals their own.
        bool primary = playerIndex <= 1;
        bool boat = primary ? sim.InBoat : sim.BoatSplitDriver == playerIndex;
        bool train = primary ? sim.InTrain : sim.TrainSplitDriver == playerIndex;
        bool plane = primary ? sim.InAirplane : sim.PlaneSplitDriver == playerIndex;
        bool heli = primary ? sim.InHelicopter : sim.HeliSplitDriver == playerIndex;
        bool rocket = primary ? sim.InRocket : sim.RocketSplitDriver == playerIndex;
        bool balloon = primary ? sim.InBalloon : sim.BalloonSplitDriver == playerIndex;
        // When several flags are true, the first branch below wins, in the order boat, train,
        // plane, helicopter, rocket, balloon.
        if (!(boat || train || plane || heli || rocket || balloon)) return;
        Vector4 roof = new(0.025f, 0.035f, 0.05f, 0.88f);
        Vector4 glow = new(0.30f, 0.78f, 0.92f, 0.42f);
        // Dark strip along the bottom edge (NDC y = -1 is the bottom), shared by every vehicle
        // before its own parts are added.
        AddQuad(v, -0.54f, -1.00f, 0.54f, -0.84f, roof);
        if (boat)
        {
            Vector4 wood = new(0.34f, 0.16f, 0.055f, 0.94f);
            Vector4 grain = new(0.72f, 0.43f, 0.15f, 0.98f);
            AddQuad(v, -0.92f, -1.00f, -0.60f, -0.64f, wood);   // port gunwale
            AddQuad(v, 0.60f, -1.00f, 0.92f, -0.64f, wood); // starboard gunwale
            AddQuad(v, -0.31f, -1.00f, 0.31f, -0.78f, wood); // center console
            AddQuad(v, -0.92f, -0.68f, -0.58f, -0.62f, grain);
            AddQuad(v, 0.58f, -0.68f, 0.92f, -0.62f, grain);
            AddQuad(v, -0.32f, -0.80f, 0.32f, -0.75f, grain);
            AddQuad(v, -0.10f, -0.91f, 0.10f, -0.84f, glow); // binnacle glass
            return;
        }
        if (train)
        {
            Vector4 rib = new(0.68f, 0.08f, 0.09f, 0.95f);
            Vector4 stripe = new(0.96f, 0.72f, 0.12f, 0.98f);
            AddQuad(v, -0.95f, -1.00f, -0.70f, -0.46f, rib);   // port column
            AddQuad(v, 0.70f, -1.00f, 0.95f, -0.46f, rib); // starboard column
            AddQuad(v, -0.70f, -0.91f, 0.70f, -0.83f, stripe); // speed / power bar
            AddQuad(v, -0.22f, -0.92f, 0.22f, -0.85f, glow);
            return;
        }
        if (plane)
        {
            Vector4 fuselage = new(0.72f, 0.08f, 0.09f, 0.94f);
            AddQuad(v, -1.00f, -1.00f, -0.56f, -0.80f, fuselage);
            AddQuad(v, 0.56f, -1.00f, 1.00f, -0.80f, fuselage);
            AddQuad(v, -0.54f, -0.88f, 0.54f, -0.79f, new(0.12f, 0.14f, 0.18f, 0.98f));
            // Two thin vertical glow bars rising from the panel up to y = 0.35 frame the forward
            // view.
            AddQuad(v, -0.31f, -0.79f, -0.27f, 0.35f, glow);
            AddQuad(v, 0.27f, -0.79f, 0.31f, 0.35f, glow);
            AddQuad(v, -0.09f, -0.91f, -0.03f, -0.85f, new(0.2f, 1f, 0.35f, 1f));
            AddQuad(v, 0.03f, -0.91f, 0.09f, -0.85f, new(1f, 0.18f + 0.54f, 0.18f, 1f));
            return;
        }
        if (heli)
        {
            Vector4 door = new(0.06f, 0.24f, 0.62f, 0.95f);
            AddQuad(v, -0.62f, -0.91f, 0.62f, -0.79f, door);
            // Tall side pillars reaching y = 0.58 are joined by the glow bar across the top at
            // 0.48 to 0.55.
            AddQuad(v, -0.92f, -1.00f, -0.80f, 0.58f, door);
            AddQuad(v, 0.80f, -1.00f, 0.92f, 0.58f, door);
            AddQuad(v, -0.78f, 0.48f, 0.78f, 0.55f, glow);
            AddQuad(v, -0.16f, -0.88f, 0.16f, -0.82f, glow);
            return;
        }
        if (rocket)
        {
            Vector4 panel = new(0.80f, 0.84f, 0.86f, 0.96f);
            Vector4 red = new(0.74f, 0.08f, 0.09f, 0.98f);
            // Side panels reach up to y = 0.72, with a red band across them near the top.
            AddQuad(v, -0.96f, -1.00f, -0.78f, 0.72f, panel);
            AddQuad(v, 0.78f, -1.00f, 0.96f, 0.72f, panel);
            AddQuad(v, -0.78f, 0.58f, 0.78f, 0.69f, red);
            AddQuad(v, -0.45f, -0.91f, 0.45f, -0.81f, red);
            AddQuad(v, -0.13f, -0.90f, 0.13f, -0.84f, glow);
            return;
        }
        if (balloon)
        {
            Vector4 basket = new(0.39f, 0.19f, 0.065f, 0.96f);
            Vector4 rope = new(0.18f, 0.12f, 0.08f, 0.94f);
            AddQuad(v, -0.72f, -1.00f, 0.72f, -0.76f, basket);
            AddQuad(v, -0.73f, -0.78f, 0.73f, -0.72f, new(0.7f, 0.4f, 0.12f, 0.98f));
            // Two ropes rise from the basket rim to y = 0.72; unlike the other vehicles, this
            // branch adds no glow quad.
            AddQuad(v, -0.68f, -0.76f, -0.63f, 0.72f, rope);
            AddQuad(v, 0.63f, -0.76f, 0.68f, 0.72f, rope);
        }
    }

    /// <summary>
    /// Nothing is drawn, and no clickable rectangle is touched, while an arcade cabinet or board
    /// game owns the frame.
    /// </summary>
    private void DrawHud(IRenderSurface s, Simulation sim, int splitPlayerIndex, bool isPrimaryViewport, int viewportW, int viewportH)
    {
        if (sim.ArcadeActive || sim.BoardGameActive)
        {
            // The cabinet/board fill the whole frame: no HUD may sit on top.
            LastHudCompassArrowCount = 0;
            return;
        }
        var ctx = _gd.Ctx;
        // Both sizes are clamped to at least 1 so a zero-sized viewport cannot divide by zero;
        // 1920x1080 gives 1.778, and x extents below are divided by it.
        float aspect = (float)Math.Max(1, viewportW) / Math.Max(1, viewportH);
        // Cleared here, not allocated, so its capacity persists across frames.
        _hudScratch.Clear();
        // Counts compass arrows drawn by this call, so it ends as 0 or 1.
        LastHudCompassArrowCount = 0;
        var v = _hudScratch;

        // Draws one category tab: an outer border (thicker and orange when active, dark
        // otherwise), the atlas icon with v0 and v1 swapped to flip it vertically, and a
        // 0.006-high colour strip along its top edge.
        void DrawHotbarCategoryTab(float left, float bottom, float width, float height,
            Tile icon, bool active, Vector4 color)
        {
            _gd.Atlas.GetUV(icon, out float u0, out float v0, out float u1, out float v1);
            float border = active ? 0.010f : 0.005f;
            AddQuad(v, left - border / aspect, bottom - border, left + width + border / aspect, bottom + height + border,
                active ? new Vector4(1.0f, 0.80f, 0.42f, 1f) : new Vector4(0.086f, 0.098f, 0.165f, 0.95f));
            AddQuadUV(v, left, bottom, left + width, bottom + height,
                u0, v1, u1, v0, Vector4.One);
            AddQuad(v, left, bottom + height - 0.006f, left + width, bottom + height, color);
        }
        bool essentials = sim.HudEssentialsMode;
        // Cockpit / helm rim first, so the vertices below are on top of
        // the seat they'd otherwise land behind.
        AddVehicleSeatHud(v, sim, splitPlayerIndex);
        // Any index outside 1 to 4 falls back to player 1's target and hotbar.
        int splitPlayer = splitPlayerIndex is >= 1 and <= 4 ? splitPlayerIndex : 1;
        // crosshair target — per-viewport in split-screen; the crosshair is
        // color-coded by whether it aims at a door or another interactable block.
        var target = splitPlayer switch { 2 => sim.Target2, 3 => sim.Target3, 4 => sim.Target4, _ => sim.Target };
        int hotbarIndex = splitPlayer switch { 2 => sim.HotbarIndex2, 3 => sim.HotbarIndex3, 4 => sim.HotbarIndex4, _ => sim.HotbarIndex };
        // Despite the name, this tests the aimed block, not the held item; every block the
        // simulation lets the player use (doors, fridges, sinks and the like) counts.
        bool holdingDoorAtTarget = false;
        if (target.Hit)
        {
            holdingDoorAtTarget = sim.IsInteractiveTarget(target.X, target.Y, target.Z);
        }

        // crosshair
        Vector4 crossCol = !target.Hit ? new Vector4(0.95f, 0.95f, 0.98f, 0.85f)
            : holdingDoorAtTarget ? new Vector4(1f, 0.85f, 0.30f, 1f) : new Vector4(0.2f, 0.95f, 0.35f, 1f);
        float t = 0.006f, gap = 0.03f / aspect, len = 0.03f;
        // Horizontal bar spans ±gap; the vertical bar is narrowed by the aspect so both arms look
        // equally thick.
        AddQuad(v, -gap, -t, gap, t, crossCol);
        AddQuad(v, -t / aspect * 1f, -len, t / aspect, len, crossCol);
        if (target.Hit)
        {
            // Small target reticle around the aimed block, with a stronger
            // accent for doors.
            float w = 0.003f, rx = 0.055f / aspect, ry = 0.055f;
            Vector4 targetCol = holdingDoorAtTarget
                ? new Vector4(1f, 0.85f, 0.30f, 0.85f)
                : new Vector4(0.4f, 1f, 0.55f, 0.85f);
            // Four thin edges form a square box of half-size 0.055 (x scaled by aspect) around the
            // crosshair: top, bottom, left and right.
            AddQuad(v, -rx, ry, rx, ry + w, targetCol);
            AddQuad(v, -rx, -ry - w, rx, -ry, targetCol);
            AddQuad(v, -rx - w, -ry, -rx, ry, targetCol);
            AddQuad(v, rx, -ry, rx + w, ry, targetCol);
        }

        // Records where the optional HUD begins; when _cleanFrame is set, everything appended
        // after this point is removed before upload, leaving only the seat frame and crosshair.
        int watchCentreCaretMark = v.Count;
        // Inventory column on the right, below the minimap (and its legend) when shown.
        if (!essentials && sim.HudInventoryEnabled && LogicalUiHeight(viewportH) >= 500f)
        {
            float invX = 0.9f, invTop = 0.52f, invSz = 0.08f;
            if (isPrimaryViewport && sim.MinimapOpen && sim.HudMinimapEnabled)
            {
                // Starts the column just under the minimap rectangle's bottom edge (Item2), minus
                // a gap that scales with UiCanvasScale; the legend is shown only with a single
                // local player, and it pushes the column further down.
                invTop = MinimapHudRect(viewportW, viewportH, sim.PointerMode).Item2 - 16f * UiCanvasScale / Math.Max(1, viewportH);
                if (sim.LocalPlayers == 1 && _mapLegendSrv is not null)
                {
                    float legendH = CornerNdc(_mapLegendW, _mapLegendH, viewportW, viewportH, 0.28f, 0.18f).Item2;
                    invTop -= legendH + 32f * UiCanvasScale / Math.Max(1, viewportH);
                }
            }
            int shown = 0;
            foreach (var entry in sim.Inventory)
            {
                // Entries with a zero or negative count take no slot.
                if (entry.Value <= 0) continue;
                // Keys below 20 index CraftingDb.ItemIcons directly; larger keys are looked up
                // through the recipe book.
                Tile icon = entry.Key < 20 ? CraftingDb.ItemIcons[entry.Key] : RecipeBook.IconOf(entry.Key);
                _gd.Atlas.GetUV(icon, out float u0, out float v0, out float u1, out float v1);
                // Rows step down by the icon size plus 0.01, so each row takes 0.09 of NDC height.
                float top = invTop - shown * (invSz + 0.01f);
                // Stops before an icon would cross y = -0.92, so a low starting point shows fewer
                // rows.
                if (top - invSz < -0.92f) break;
                AddQuad(v, invX - 0.006f / aspect, top - invSz - 0.006f, invX + invSz / aspect + 0.006f / aspect, top + 0.006f,
                    new Vector4(0.15f, 0.15f, 0.18f, 0.7f));
                AddQuadUV(v, invX, top - invSz, invX + invSz / aspect, top, u0, v1, u1, v0, new Vector4(1f, 1f, 1f, 1f));
                shown++;
                // Breaks once shown reaches 9, so at most nine icons appear.
                if (shown > 8) break;
            }
        }

        if (!WorldEditions.IsValid(sim.Edition))
        {
            // An edition this version does not know draws no hotbar, so the clickable rects are
            // zeroed to keep clicks from hitting stale areas from an earlier frame.
            if (isPrimaryViewport) sim.HotbarRectNdc = default;
            if (isPrimaryViewport) sim.HotbarBlocksTabRectNdc = default;
            if (isPrimaryViewport) sim.HotbarStructuresTabRectNdc = default;
            if (isPrimaryViewport) Array.Clear(sim.HotbarCategoryTabRectsNdc);
        }
        else
        {
            // Nine square slots: at aspect 1.778 each tile is about 0.053 wide, the row about
            // 0.481, centred with left near -0.240.
            float slotH = 0.095f, slotW = slotH * 9f / aspect;
            float left = -slotW * 0.5f, bottom = -0.965f;
            float tileW = slotH / aspect, sz = slotH;

            float catW = slotH * 0.7f / aspect;
            // The backing panel reaches left past every category tab; it uses a 0.017 margin while
            // the tabs themselves use 0.012, so the panel extends a little beyond the leftmost
            // tab.
            float catStackLeft = left - ValteTor.Core.PlaceableRegistry.HotbarCategoryNames.Length * (catW + 0.008f / aspect) - 0.017f / aspect;
            float pad = 0.02f / aspect, padY = 0.02f;
            AddQuad(v, catStackLeft - pad, bottom - padY,
                left + slotW + pad, bottom + sz + padY,
                new Vector4(0.086f, 0.098f, 0.165f, 0.84f));
            // Faint light line along the top edge of the backing panel.
            AddQuad(v, catStackLeft - pad, bottom + sz + padY - 0.004f,
                left + slotW + pad, bottom + sz + padY,
                new Vector4(0.69f, 0.77f, 0.93f, 0.25f));

            for (int slot = 0; slot < 9; slot++)
            {
                // The slot's item index; a negative value is an empty slot that gets a border but
                // no icon.
                int item = sim.HotbarSlotIndex(hotbarIndex, slot);
                float tl = left + slot * tileW, tb = bottom;
                // A slot is highlighted when its item index equals the selected hotbar index.
                bool active = item == hotbarIndex;
                if (active)
                {
                    float bw = 0.013f;
                    AddQuad(v, tl - bw / aspect, tb - bw, tl + tileW + bw / aspect, tb + sz + bw, new Vector4(1.0f, 0.8f, 0.42f, 1f));
                    // The active slot is an orange frame of width 0.013 with a dark inner fill
                    // inset by 0.004, drawn before the icon so the icon sits on top.
                    AddQuad(v, tl - (bw-0.004f) / aspect, tb - (bw-0.004f), tl + tileW + (bw-0.004f) / aspect, tb + sz + (bw-0.004f), new Vector4(0.16f, 0.18f, 0.30f, 1f));
                }
                else
                {
                    float border = 0.005f;
                    AddQuad(v, tl - border / aspect, tb - border, tl + tileW + border / aspect, tb + sz + border, new Vector4(0.30f, 0.34f, 0.46f, 0.55f));
                }
                if (item >= 0)
                {
                    var icon = ValteTor.Core.PlaceableRegistry.All[item].Icon;
                    _gd.Atlas.GetUV(icon, out float u0, out float v0, out float u1, out float v1);
                    AddQuadUV(v, tl, tb, tl + tileW, tb + sz, u0, v1, u1, v0, Vector4.One);
                }
                // Short orange underline just below the active slot.
                if (active) AddQuad(v, tl + tileW * 0.18f, tb - 0.020f, tl + tileW * 0.82f, tb - 0.014f, new Vector4(1.0f, 0.72f, 0.34f, 1f));
            }
            // Click rectangles are published only from the primary viewport; the rectangle spans
            // all nine tiles.
            if (isPrimaryViewport) sim.HotbarRectNdc = (left, bottom, left + 9f * tileW, bottom + sz);
            if (isPrimaryViewport) sim.HotbarSlotWidthNdc = tileW;

            // Stacked category tabs to the left of the slots, one per
            // top-level catalog.
            float rm = sz * 0.7f, rw = rm / aspect, ry = bottom + (sz - rm) * 0.5f, rg = 0.008f / aspect;
            int activeCat = ValteTor.Core.PlaceableRegistry.HotbarCategoryOf(hotbarIndex);
            for (int c = 0; c < ValteTor.Core.PlaceableRegistry.HotbarCategoryNames.Length; c++)
            {
                // Tab c sits (count - c) tab widths left of the slots, so the last category ends
                // up nearest the hotbar.
                float rx = left - (ValteTor.Core.PlaceableRegistry.HotbarCategoryNames.Length - c) * (rw + rg) - 0.012f / aspect;
                var catItems = ValteTor.Core.PlaceableRegistry.ItemsInHotbarCategory(c);
                // Category 5 always shows stone bricks; the others show their first item's icon,
                // or planks when the category is empty.
                Tile tabIcon = c == 5
                    ? Tile.StoneBricks
                    : (catItems.Count > 0
                        ? ValteTor.Core.PlaceableRegistry.All[catItems[0]].Icon
                        : Tile.Planks);
                // Categories 4 and any index without its own case share the orange tint.
                Vector4 tabColor = c switch
                {
                    0 => new Vector4(0.54f, 0.88f, 0.51f, 1f),
                    1 => new Vector4(0.45f, 0.74f, 0.94f, 1f),
                    2 => new Vector4(0.96f, 0.58f, 0.75f, 1f),
                    3 => new Vector4(0.43f, 0.89f, 0.83f, 1f),
                    5 => new Vector4(0.67f, 0.92f, 0.43f, 1f),
                    _ => new Vector4(1f, 0.72f, 0.34f, 1f),
                };
                DrawHotbarCategoryTab(rx, ry, rw, rm, tabIcon, c == activeCat, tabColor);
                // HotbarCategoryTabRectsNdc needs one entry per category name, and at least five
                // because entry 4 is read below.
                if (isPrimaryViewport) sim.HotbarCategoryTabRectsNdc[c] =
                    (rx, ry, rx + rw, ry + rm);
            }
            // Tabs 0 and 4 are mirrored into the older blocks and structures tab rectangles.
            if (isPrimaryViewport) sim.HotbarBlocksTabRectNdc = sim.HotbarCategoryTabRectsNdc[0];
            if (isPrimaryViewport) sim.HotbarStructuresTabRectNdc = sim.HotbarCategoryTabRectsNdc[4];
        }

        // The minimap draws only on the primary viewport, outside essentials mode, when it is
        // enabled and open.
        if (isPrimaryViewport
            && !essentials
            && sim.HudMinimapEnabled
            && sim.MinimapOpen)
            DrawMinimap(v, sim, aspect, viewportW, viewportH);
        if (sim.QuestTarget is Vector3 qt)
        {
            float qdx = qt.X - sim.Player.Position.X, qdz = qt.Z - sim.Player.Position.Z;
            // Horizontal (XZ) distance from the first player, computed on every viewport; -1
            // signals that there is no quest target.
            sim.QuestTargetDist = MathF.Sqrt(qdx * qdx + qdz * qdz);
        }
        else sim.QuestTargetDist = -1f;

        bool privateCompassDrawn = false;
        int player = splitPlayerIndex is >= 1 and <= 4 ? splitPlayerIndex : 1;
        var playerPos = (player switch { 2 => sim.Player2, 3 => sim.Player3, 4 => sim.Player4, _ => sim.Player }).Position;
        Vector3? wp;
        // During a mini-game each local player follows their own target; otherwise only the
        // primary viewport shows the waypoint.
        if (sim.AnyMiniGameActive) wp = sim.MiniGameTargetForLocal(player);
        else wp = isPrimaryViewport ? sim.Waypoint : null;
        if (sim.CompassEnabled && wp is Vector3 wpv && !sim.HideSeekPreparingForLocal(player))
        {
            float wdx = wpv.X - playerPos.X, wdz = wpv.Z - playerPos.Z;
            float wd = MathF.Sqrt(wdx * wdx + wdz * wdz);
            // Outside mini-games the arrow is hidden while a figure target exists, unless the
            // figure-search arrow is meant to be visible.
            if ((sim.AnyMiniGameActive
                    || !sim.HasFigureTarget || sim.FigureSearchArrowVisible)
                && ShouldDrawWaypointArrow(playerPos, wpv, sim.WaypointFollowAlbumTreasure))
            {
                // Bearing is the world heading of the target minus camera yaw, so 0 points up the
                // screen. Within 1.5 units of an album treasure it instead points straight up (0)
                // when the target is level or higher and straight down (π) when it is below.
                float relA = sim.WaypointFollowAlbumTreasure && wd <= 1.5f
                    ? (wpv.Y >= playerPos.Y ? 0f : MathF.PI)
                    : MathF.Atan2(wdx, wdz) - sim.Camera.Yaw;
                float cosA = MathF.Cos(relA), sinA = MathF.Sin(relA);
                float ccx = 0f, ccy = 0.86f;
                float Sz = 0.082f;
                Vector4 col = new(1f, 0.62f, 0.95f, 1f);
                // Arrow color follows the kind of the active action target.
                ValteTor.Core.Simulation.PointOfInterest activeTarget = default;
                if (sim.TryGetActiveActionTarget(out activeTarget))
                {
                    switch (activeTarget.Kind)
                    {
                        case ValteTor.Core.Simulation.PoiKind.Climb:
                        case ValteTor.Core.Simulation.PoiKind.Skate:
                            col = new(0.46f, 0.82f, 1.0f, 1f);
                            break;
                        case ValteTor.Core.Simulation.PoiKind.HasBoard:
                        case ValteTor.Core.Simulation.PoiKind.BoardFigure:
                        case ValteTor.Core.Simulation.PoiKind.BoardSeat:
                            col = new(0.48f, 1.0f, 0.62f, 1f);
                            break;
                        case ValteTor.Core.Simulation.PoiKind.BoardGame:
                            col = new(0.35f, 1.0f, 0.94f, 1f);
                            break;
                        case ValteTor.Core.Simulation.PoiKind.Play:
                            col = new(1.0f, 0.84f, 0.24f, 1f);
                            break;
                        default:
                            break;
                    }
                }
                // Published whenever the arrow draws, on any viewport; the primary viewport clears
                // it below when no arrow was drawn.
                sim.CompassRectNdc = (ccx - Sz / aspect, ccy - Sz, ccx + Sz / aspect, ccy + Sz);
                privateCompassDrawn = true;
                // Arrow size grows with distance up to 40 units; for example 20 units gives relLen
                // 0.5, arm 0.042 and tip 0.062, while anything under 14 units clamps to 0.35.
                float relLen = System.Math.Clamp(wd / 40f, 0.35f, 1f);
                float armL = 0.034f + 0.016f * relLen;   // arrow arm length
                float halfBase = 0.007f + 0.0028f * relLen;
                float tip = 0.05f + 0.024f * relLen;
                float armSpread = 0.52f;          // diagonal offset for chevron wings
                // With relLen 0.5 the shaft ends at 0.062 - 0.042·2.35 ≈ -0.037, just past the
                // centre.
                float shaftLen = 2.35f;           // shaft: tip → tip - armL·this

                // Rotates an arrow-space point by the relative bearing.
                (float x, float y) Rot(float lx_, float ly_)
                    => (lx_ * cosA + ly_ * sinA, -lx_ * sinA + ly_ * cosA);

                // filled thick segment between two points
                void Balk(float ax, float ay2, float bx2, float by2, float halfW, Vector4 c)
                {
                    float dx = bx2 - ax, dy = by2 - ay2;
                    float len_ = MathF.Sqrt(dx * dx + dy * dy);
                    // Zero-length segments are skipped so the normal below never divides by zero.
                    if (len_ < 1e-5f) return;
                    // Offsetting each end by ±half-width along the unit normal gives a rectangle
                    // made of two triangles; only x is divided by the aspect, and every vertex
                    // gets UV (-1,-1).
                    float nx = -dy / len_ * halfW, ny = dx / len_ * halfW;
                    v.Add(new HudVertex(new Vector2(ccx + (ax+nx)/aspect, ccy+ay2+ny), new Vector2(-1,-1), c));
                    v.Add(new HudVertex(new Vector2(ccx + (ax-nx)/aspect, ccy+ay2-ny), new Vector2(-1,-1), c));
                    v.Add(new HudVertex(new Vector2(ccx + (bx2-nx)/aspect, ccy+by2-ny), new Vector2(-1,-1), c));
                    v.Add(new HudVertex(new Vector2(ccx + (ax+nx)/aspect, ccy+ay2+ny), new Vector2(-1,-1), c));
                    v.Add(new HudVertex(new Vector2(ccx + (bx2-nx)/aspect, ccy+by2-ny), new Vector2(-1,-1), c));
                    v.Add(new HudVertex(new Vector2(ccx + (bx2+nx)/aspect, ccy+by2+ny), new Vector2(-1,-1), c));
                }

                void Chevron(float halfW, Vector4 c)
                {
                    // The tip joins two back-swept wings and a shaft; the shaft is drawn at 72% of
                    // the wing width.
                    var (tx, ty) = Rot(0f,        tip);
                    var (lx, ly) = Rot(-armL * armSpread, tip-armL);
                    var (rx, ry) = Rot(+armL * armSpread, tip-armL);
                    var (bx, by) = Rot(0f,        tip-armL * shaftLen);
                    Balk(tx,ty, lx,ly, halfW, c);
                    Balk(tx,ty, rx,ry, halfW, c);
                    Balk(tx,ty, bx,by, halfW * 0.72f, c);
                }
                // Dark outline first for contrast.
                Chevron(halfBase + 0.0042f, new Vector4(0.04f, 0.05f, 0.09f, 0.88f));
                // The coloured chevron is thinner by 0.0042 per side, so the dark outline shows
                // around its edges.
                Chevron(halfBase, col);

                LastHudCompassArrowCount++;
            }
        }

        if (isPrimaryViewport)
        {
            // The primary viewport resets these rectangles every frame, so a control that is not
            // drawn cannot be clicked; the pets-away rectangle is never set here, so it stays
            // cleared.
            sim.HudMenuRectNdc = default;
            sim.HudVehicleRectNdc = default;
            sim.HudPetsAwayRectNdc = default;
            if (!privateCompassDrawn) sim.CompassRectNdc = default;
        }
        if (isPrimaryViewport)
        {
            // Item1 is the menu chip and Item2 the resume button.
            var hudRects = HudControlRects(viewportW, viewportH, sim.PointerMode);
            bool pointerMode = sim.PointerMode;
            if (pointerMode)
            {
                sim.ResumeRectNdc = hudRects.Item2;
                sim.HudMenuRectNdc = hudRects.Item1;
                sim.HudVehicleRectNdc = VehicleFinderToggleHudRect(viewportW, viewportH, true);
            }
            else
            {
                // Not clickable outside pointer mode.
                sim.ResumeRectNdc = default;
                sim.HudMenuRectNdc = default;
                // The menu chip position is still kept for drawing even though it is not
                // clickable.
                _menuChipNdc = hudRects.Item1;
            }
        }

        // pointer-mode arrow: a dark outline first (so the arrow stays
        // readable over dark surfaces), then the white arrow on top of it.
        if (isPrimaryViewport && sim.PointerVisible && !HasModalOpen(sim))
        {
            // Clamping keeps the arrow tip on screen even when the pointer leaves the viewport.
            float px = System.Math.Clamp(sim.PointerNdc.Item1, -1f, 1f);
            float py = System.Math.Clamp(sim.PointerNdc.Item2, -1f, 1f);
            float pw = 0.0062f / aspect, ph = 0.0052f;

            // Builds the cursor from 11 rows that widen from pw to 10.5·pw, then 6 narrower stem
            // rows stepping right. grow enlarges every row on the left and right so the first pass
            // forms an outline.
            void Arrow(float tipX, float tipY, float grow, Vector4 col)
            {
                for (int i = 0; i < 11; i++)
                {
                    float row = tipY - i * ph;
                    float rowB = row - ph;
                    float half = (1f + i * 0.95f) * pw + grow;
                    AddQuad(v, tipX - grow, rowB, tipX + half, row, col);
                }
                float stemHalf = pw * 2.8f;
                for (int i = 0; i < 6; i++)
                {
                    float row = tipY - (11 + i) * ph;
                    float rowB = row - ph;
                    float stemX = tipX + pw * (3f + i * 0.3f);
                    AddQuad(v, stemX - grow, rowB, stemX + stemHalf + grow, row, col);
                }
            }
            Arrow(px, py, 0.0022f, new Vector4(0.04f, 0.05f, 0.09f, 0.97f));
            Arrow(px, py, 0f, new Vector4(1f, 1f, 1f, 1f));
        }

        // hovering a clickable control gives it a frame so it's clear what a
        // click on it will do.
        var (hRL, hRB, hRR, hRT) = sim.HoveredButtonRectNdc;
        // The default all-zero rectangle fails the width and height test, so the frame is drawn
        // only when something is hovered.
        if (isPrimaryViewport && hRR > hRL && hRT > hRB && !HasModalOpen(sim))
        {
            Vector4 fc = new(1f, 0.95f, 0.30f, 0.95f);
            float bw = 0.005f, bh = 0.005f; // NDC border thickness
            // Top, bottom, left and right edges sit just outside the rectangle; the top and bottom
            // bars extend past the corners so they meet the side bars.
            AddQuad(v, hRL - bw, hRT,     hRR + bw, hRT + bh, fc);
            AddQuad(v, hRL - bw, hRB - bh, hRR + bw, hRB,     fc);
            AddQuad(v, hRL - bw, hRB - bh, hRL,      hRT + bh, fc);
            AddQuad(v, hRR,      hRB - bh, hRR + bw, hRT + bh, fc);
        }

        if (_cleanFrame && watchCentreCaretMark < v.Count)
            v.RemoveRange(watchCentreCaretMark, v.Count - watchCentreCaretMark);

        int hudVertexCount = v.Count;
        // An empty list leaves the GPU state and the buffer untouched.
        if (hudVertexCount == 0) return;
        EnsureHud(hudVertexCount);
        // 32 is the byte stride used for both the upload and the vertex-buffer binding, so the two
        // must agree.
        this.UploadList(_hudVb!, v, _hudCap, 32);
        ctx.IASetInputLayout(_gd.HudLayout);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.IASetVertexBuffer(0, _hudVb!, 32);
        ctx.VSSetShader(_gd.HudVS);
        ctx.PSSetShader(_gd.HudPS);
        // Point sampling keeps atlas icons pixel-sharp; vertices marked with UV (-1,-1) come out
        // as flat colour.
        ctx.PSSetSampler(0, _gd.PointSampler);
        ctx.PSSetShaderResource(0, _gd.AtlasSrv);
        // With depth testing off and alpha blending on, the HUD draws over the scene in list
        // order.
        ctx.OMSetDepthStencilState(_gd.DepthOff);
        ctx.OMSetBlendState(_gd.BlendAlpha);
        ctx.Draw((uint)hudVertexCount, 0);
    }
}
