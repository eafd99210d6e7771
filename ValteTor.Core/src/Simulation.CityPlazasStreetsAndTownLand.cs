/*
 * Implements the city editor's ground tools: dragging out plazas, paving a lot around a placed
 * model, erasing roads and plazas, lining a freshly drawn street with buildings on both sides, and
 * raising or lowering brick "town land" when the world has no landscape. Plazas and roads live in
 * `World.Roads` in half-unit coordinates on a grid of 2-unit cells, so many helpers convert with
 * `* 0.5f`, `/ 2f` and `* 4`. Each successful change is pushed through `CityPush` as one undoable
 * action, often wrapping a landscape undo, footing plates or cleared greenery around the core
 * action. Town-land sculpting keeps per-stroke state in `_city` (rests, stroke level, placed and
 * removed parts), so a stroke must begin with `first` set.
 */
using System.Numerics;
using static ValteTor.Core.World;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Snaps a world-space rectangle to whole 2-unit cells, orders its corners and returns it in
    /// half-unit coordinates with id 0, the far edge exclusive. Example: x0 = 3.2, x1 = 0.7 gives
    /// floor(0.35)·4 = 0 and (floor(1.6)+1)·4 = 8, so world 0 to 4.
    /// </summary>
    private static CityPlaza CityPlazaRect(CityPlazaKind kind, float x0, float z0, float x1, float z1)
    {
        return new CityPlaza(0, kind,
            (int)MathF.Floor(MathF.Min(x0, x1) / 2f) * 4,
            (int)MathF.Floor(MathF.Min(z0, z1) / 2f) * 4,
            ((int)MathF.Floor(MathF.Max(x0, x1) / 2f) + 1) * 4,
            ((int)MathF.Floor(MathF.Max(z0, z1) / 2f) + 1) * 4);
    }
    /// <summary>
    /// Runs each frame: the end point follows the pointer over ground, the start is fixed on the
    /// first held frame over ground, and the plaza is committed on the frame the stroke is
    /// released.
    /// </summary>
    private void CityPlazaTool(in CityFrameInput input)
    {
        var state = _city!;
        bool floor;
        Vector3 point;
        floor = CityPointerGround(out point);
        if (floor) state.PlazaEnd = point;
        if (input.StrokeHeld && floor && state.PlazaStart == null) state.PlazaStart = point;
        // Before a drag starts, the preview is a single cell under the pointer, since start falls
        // back to end.
        if (floor || state.PlazaStart != null)
            state.Ghost = CityPlazaGhost(state.PlazaStart ?? state.PlazaEnd, state.PlazaEnd);
        if (input.StrokeHeld || !(state.PlazaStart != null)) return;
        // The start is cleared before validation, so an invalid drop still ends the drag.
        state.PlazaStart = null;
        if (!(state.Ghost != null)) return;
        var ghost = state.Ghost.GetValueOrDefault();
        if (!(ghost.Valid))
        {
            state.Message = ghost.Reason;
            return;
        }
        // The ghost's max sits exactly on a cell boundary, and re-snapping it would add a cell
        // (Max.X = 4 gives floor(2)+1 = 3, i.e. 12). Shrinking by 0.01 gives 3.99, which snaps
        // back to 8.
        var plaza = CityPlazaRect(state.PlazaKind,
            ghost.Min.X + 0.01f, ghost.Min.Z + 0.01f,
            ghost.Max.X - 0.01f, ghost.Max.Z - 0.01f);
        CityLayPlaza(in plaza, ghost.Position);
    }
    /// <summary>
    /// Builds the plaza preview box 0.4 high on the land top at the start point and tests it in
    /// order: size above 256 half-units (128 world units) per side, outside the build area,
    /// overlapping a building, then water. The first failing test sets the reason, and the ghost is
    /// valid only when none does.
    /// </summary>
    private CityGhost CityPlazaGhost(Vector3 from, Vector3 to)
    {
        var state = _city!;
        var plaza = CityPlazaRect(state.PlazaKind, from.X, from.Z, to.X, to.Z);
        var ground = CityLandTop(from.X, from.Z);
        var min = new Vector3(plaza.X0 * 0.5f, ground, plaza.Z0 * 0.5f);
        var max = new Vector3(plaza.X1 * 0.5f, ground + 0.4f, plaza.Z1 * 0.5f);
        string? reason = null;
        if (plaza.X1 - plaza.X0 > 256 || plaza.Z1 - plaza.Z0 > 256)
            reason = "Dit plein is te groot. Leg het in stukken.";
        else
        {
            var land = World.Landscape;
            // With a landscape the build area decides, using max minus 0.01 so the exclusive far
            // corner is not tested; without one both corners must lie on Earth.
            if (land != null
                ? (!land.InBuildArea(min.X, min.Z) || !land.InBuildArea(max.X - 0.01f, max.Z - 0.01f))
                : World.SpaceBodyAt(min.X, min.Z) != SpaceBody.Earth
                    || World.SpaceBodyAt(max.X, max.Z) != SpaceBody.Earth)
                reason = "Dit ligt buiten je bouwgebied.";
            else if (World.OverlapsRealTown(new Vector3(min.X, ground + 0.06f, min.Z),
                         new Vector3(max.X, ground + 2f, max.Z)))
                reason = "Hier staat een gebouw. Kies een vrije plek.";
            else if (World.Landscape == null && PartWaterOverlaps(
                new Vector3(min.X, ground - 0.4f, min.Z),
                new Vector3(max.X, ground + 0.4f, max.Z)))
                reason = "Hier is water. In de LEGO-stad komt een plein alleen op het land.";
        }
        return new CityGhost("plaza", state.Subtool, reason == null, reason ?? "", 0, from, min, max);
    }
    /// <summary>
    /// `TryAdd` may hand back a changed plaza (`placed`), which is used from here on. The ground is
    /// levelled to the landscape cell height at the drag start, and the level undo is bundled with
    /// the road action so one undo reverses both.
    /// </summary>
    private void CityLayPlaza(in CityPlaza plaza, Vector3 from)
    {
        var state = _city!;
        if (!World.Roads.TryAdd(plaza, out var placed, out var reason))
        {
            state.Message = reason;
            return;
        }
        var ground = CityLevelPlaza(in placed,
            World.Landscape?.Cell(
                (int)MathF.Floor(from.X), (int)MathF.Floor(from.Z)).Height);
        CityPush(CityWithLand(ground, new CityRoadsAction(
            Array.Empty<CityRoad>(), new[] { placed }, true)
        {
            Label = placed.Kind == CityPlazaKind.Parking ? "parkeerplaats aangelegd"
                : placed.Kind == CityPlazaKind.Grass ? "grasveld aangelegd" : "plein aangelegd",
        }));
    }
    /// <summary>
    /// Returns null when there is no landscape or no target height, and also when levelling changed
    /// no region, so callers add no empty land step. Dirty regions are applied to the world before
    /// `Commit`.
    /// </summary>
    private CityLandscapeUndo? CityLevelPlaza(in CityPlaza plaza, int? height)
    {
        if (World.Landscape is not { } land || height is not { } h) return null;
        var edit = land.BeginEdit();
        edit.LevelRect(plaza.X0 * 0.5f, plaza.Z0 * 0.5f, plaza.X1 * 0.5f, plaza.Z1 * 0.5f, h);
        World.ApplyLandscape(edit.DirtyRegions);
        var undo = edit.Commit();
        return undo.Regions.Count > 0 ? undo : null;
    }
    /// <summary>
    /// Lays a paving plaza extending 2 units past the ghost on every side (with the same 0.01
    /// far-edge shrink) and levels it one step below the rounded ghost base. If paving is refused,
    /// the message is shown and the original action is returned unchanged; otherwise both actions
    /// are combined under its label.
    /// </summary>
    private CityAction CityPaveLot(CityGhost ghost, CityAction placed)
    {
        var state = _city!;
        var plaza = CityPlazaRect(CityPlazaKind.Paving,
            ghost.Min.X - 2f, ghost.Min.Z - 2f, ghost.Max.X + 2f - 0.01f, ghost.Max.Z + 2f - 0.01f);
        if (!World.Roads.TryAdd(plaza, out var paved, out var why))
        {
            state.Message = why;
            return placed;
        }
        var ground = CityLevelPlaza(in paved,
            World.Landscape != null ? (int)MathF.Round(ghost.Min.Y) - 1 : null);
        return new CityBothAction(placed, CityWithLand(ground, new CityRoadsAction(
            Array.Empty<CityRoad>(), new[] { paved }, true) { Label = placed.Label }))
        { Label = placed.Label };
    }
    /// <summary>
    /// Builds a test street grid centred on spawn (spawn × 2 converts to half-units): blocks + 1
    /// lines in each direction, e.g. blocks = 2 with 32 per block gives span 64 and six lines. Only
    /// accepted roads are counted, then parts are tallied per road chunk, with `chunks` counting
    /// non-empty chunks and `busiest` the largest count.
    /// </summary>
    public bool DebugRoadGrid(int blocks, int blockStuds, out int roads, out int parts, out int chunks, out int busiest)
    {
        roads = parts = chunks = busiest = 0;
        if (World.Landscape == null || blocks < 1) return false;
        var spawn = Gen.Spawn();
        var span = blocks * blockStuds;
        var x0 = (int)(spawn.X * 2f) - span / 2;
        var z0 = (int)(spawn.Z * 2f) - span / 2;
        for (var i = 0; i <= blocks; i++)
        {
            if (World.Roads.TryAdd(new CityRoad(0, CityRoadKind.Street, CityRoadShape.Line,
                    x0, z0 + i * blockStuds, x0 + span, z0 + i * blockStuds, 0, 0, false), out _, out _))
                roads++;
            if (World.Roads.TryAdd(new CityRoad(0, CityRoadKind.Street, CityRoadShape.Line,
                    x0 + i * blockStuds, z0, x0 + i * blockStuds, z0 + span, 0, 0, false), out _, out _))
                roads++;
        }
        foreach (var (cx, cz) in World.Roads.Chunks)
        {
            var count = World.Roads.Network.CountParts(World.PartsTerrainSource, cx, cz);
            parts += count;
            busiest = Math.Max(busiest, count);
            if (count > 0) chunks++;
        }
        return true;
    }
    /// <summary>
    /// First records the tallest town-land part top per cell (StudX &gt;&gt; 2 is the cell index),
    /// then samples each 2-unit cell centre in the box. The last sample per axis is clamped to max
    /// − 0.5, so the far edge is always sampled and at least one cell is read even for a tiny box.
    /// </summary>
    private float CityHighestLand(float minX, float minZ, float maxX, float maxZ, float ground)
    {
        Dictionary<(int, int), float>? tall = null;
        foreach (var part in World.PartWorld.QueryPartList(
            new Vector3(minX, ground - 3f, minZ), new Vector3(maxX, World.Height, maxZ)))
        {
            if (part.Id <= 0 || !CityIsTownLand(part)) continue;
            var key = (part.StudX >> 2, part.StudZ >> 2);
            (tall ??= new())[key] = MathF.Max(tall.GetValueOrDefault(key), CityPartTop(part));
        }
        var high = float.MinValue;
        var low = float.MaxValue;
        var cells = 0;
        for (var x = minX + 0.5f; ; x += 2f)
        {
            for (var z = minZ + 0.5f; ; z += 2f)
            {
                var x2 = MathF.Min(x, maxX - 0.5f);
                var z2 = MathF.Min(z, maxZ - 0.5f);
                var top = CityGroundTop(x2, z2);
                if (tall != null && tall.TryGetValue(
                        ((int)MathF.Floor(x2 / 2f), (int)MathF.Floor(z2 / 2f)), out var low2))
                    top = MathF.Max(top, low2);
                high = MathF.Max(high, top);
                low = MathF.Min(low, top);
                cells++;
                if (z >= maxZ - 0.5f) break;
            }
            if (x >= maxX - 0.5f) break;
        }
        // If the sampled tops differ by more than 3, or filling the difference would take more
        // than 4096 plate layers in total (cells × spread / 0.2), the caller's ground is kept.
        // Otherwise the highest top is used; e.g. 10 cells with spread 1 need 50, so the highest
        // top wins.
        return high - low > 3f || cells * (high - low) / 0.2f > 4096f
            ? ground
            : MathF.Max(ground, high);
    }
    /// <summary>
    /// Only without a landscape: stacks 0.2-high hill plates in every unpaved cell under the box,
    /// from its town-land top up to min.Y with 0.01 tolerance (top 1.0, min.Y 1.6 gives plates at
    /// 1.0, 1.2 and 1.4). A column stops at the first plate that does not fit, and only plates
    /// actually placed are returned.
    /// </summary>
    private BrickPartPlacement[] CityPlaceFooting(Vector3 min, Vector3 max)
    {
        if (World.Landscape != null) return Array.Empty<BrickPartPlacement>();
        var fresh = new List<BrickPartPlacement>();
        var cx0 = (int)MathF.Floor(min.X / 2f);
        var cx1 = (int)MathF.Ceiling(max.X / 2f) - 1;
        var cz1 = (int)MathF.Ceiling(max.Z / 2f) - 1;
        for (var cz = (int)MathF.Floor(min.Z / 2f); cz <= cz1; cz++)
            for (var cx = cx0; cx <= cx1; cx++)
            {
                if (CityPavedCell(cx, cz)) continue;
                for (float top = CityTownLandTop(cx, cz); top + 0.2f <= min.Y + 0.01f; top += 0.2f)
                {
                    var (plate, tick) = CityPlateFor(top);
                    var piece = new BrickPartPlacement(0, CityHillPart, CityHillColour,
                        cx * 4, plate, cz * 4) { SubPlateY = tick };
                    if (!CityTownPartFits(piece)) break;
                    fresh.Add(piece);
                }
            }
        return fresh.Count > 0 ? CityPlaceTownParts(fresh).ToArray() : Array.Empty<BrickPartPlacement>();
    }
    /// <summary>
    /// Adds the footing as a town-land step ahead of the action only when there is any footing.
    /// </summary>
    private static CityAction CityWithFooting(BrickPartPlacement[] footing, CityAction action)
        => footing.Length == 0 ? action
            : new CityBothAction(new CityTownLandAction(footing, Array.Empty<BrickPartPlacement>()), action)
            { Label = action.Label };
    /// <summary>
    /// A road under the pointer takes priority over a plaza. Removing a road also restores its
    /// ground; removing a plaza leaves the land as it is.
    /// </summary>
    private bool CityEraseRoadAtPointer()
    {
        _ = _city!;
        if (World.Roads is not { IsEmpty: false } roads || !CityPointerGround(out var point))
            return false;

        if (roads.RoadAt(point.X, point.Z, out var road))
        {
            if (!roads.Remove(road.Id)) return false;
            var roadErase = new CityRoadsAction(new[] { road }, Array.Empty<CityPlaza>(), false)
            { Label = road.Shape == CityRoadShape.Ring ? "rotonde weggehaald" : "weg weggehaald" };
            var roadGround = CityRestoreGround(road);
            CityPush(CityWithLand(roadGround, roadErase));
            return true;
        }
        if (!roads.PlazaAt(point.X, point.Z, out var plaza) || !roads.RemovePlaza(plaza.Id)) return false;
        CityPush(new CityRoadsAction(Array.Empty<CityRoad>(), new[] { plaza }, false)
        { Label = "plein weggehaald" });
        return true;
    }
    /// <summary>
    /// Ring roads and worlds without a landscape are skipped. The road bed is cleared along each
    /// segment of the flattened road outline with the road's half width, and null is returned when
    /// nothing changed.
    /// </summary>
    private CityLandscapeUndo? CityRestoreGround(in CityRoad road)
    {
        if (World.Landscape is not { } land || road.Shape == CityRoadShape.Ring) return null;
        var radius = CityRoadNetwork.HalfWidth(road, World.CustomLandscape);
        var edit = land.BeginEdit();
        var edge = CityRoadNetwork.Flatten(road);
        for (var i = 1; i < edge.Length; i++)
            edit.ClearRoadBed(edge[i - 1].X, edge[i - 1].Y, edge[i].X, edge[i].Y, radius, World.Roads.Covers);
        World.ApplyLandscape(edit.DirtyRegions);
        var undo = edit.Commit();
        return undo.Regions.Count > 0 ? undo : null;
    }
    /// <summary>
    /// An empty style is accepted and switches street building off, because `CityStreetEnd` returns
    /// early on an empty style. An unknown style leaves the current one in place.
    /// </summary>
    private bool CityStreetCommand(string style)
    {
        var state = _city!;
        if (style.Length > 0 && !CityStreetWall.Styles.ContainsKey(style))
        {
            state.Message = "Deze straat ken ik niet.";
            return false;
        }
        state.StreetStyle = style;
        return true;
    }
    /// <summary>
    /// Snapshot taken before the road tool runs; `CityStreetEnd` compares against it afterwards, so
    /// the two must bracket the same road-tool step.
    /// </summary>
    private CityStreetBefore CityStreetBegin()
    {
        var state = _city!;
        return new CityStreetBefore(state.RoadStart, state.RoadBend,
            state.Undo.Count > 0 ? state.Undo[^1] : null);
    }
    private void CityStreetEnd(in CityStreetBefore before)
    {
        var state = _city!;
        // Acts only when a style is set, a road start existed before, a new undo entry was pushed
        // since the snapshot, and a road start is still set. That current start is used as the end
        // point of the finished road.
        if (string.IsNullOrEmpty(state.StreetStyle) || before.Start is not { } start
            || (state.Undo.Count == 0 || ReferenceEquals(state.Undo[^1], before.Top))
            || state.RoadStart is not { } end)
            return;
        var road = state.Undo[^1];
        var points = new List<Vector3>();
        CityRoadLine(start, before.Bend, end, points);
        var line = points.Select(point => new Vector2(point.X, point.Z)).ToArray();
        // The road action is popped and re-pushed inside a group with its buildings, so a single
        // undo removes the whole street.
        state.Undo.RemoveAt(state.Undo.Count - 1);
        var steps = new List<CityAction> { road };
        // The seed depends only on the world seed, both endpoints and the style length, so the
        // same street drawn again gets the same layout; the two sides use seed and seed + 1.
        var seed = World.Seed * 31 + (int)start.X * 131 + (int)start.Z * 137
            + (int)end.X * 139 + (int)end.Z * 149 + state.StreetStyle.Length;
        var built = CityBuildStreetWall(line, state.StreetStyle, 1, seed, steps)
            + CityBuildStreetWall(line, state.StreetStyle, -1, seed + 1, steps);
        CityPush(new CityGroupAction(steps)
        {
            Label = built > 0 ? "straat gebouwd" : road.Label,
        });
        if (built > 0)
            BlockBookDirty = AdventureBookDirty = true;
        state.Message = built > 0 ? $"{built} gebouwen langs de straat. Ongedaan maken haalt de hele straat weg."
            : "Hier is geen plek voor gebouwen langs de weg.";
    }
    /// <summary>
    /// Buildings are set back half a road width plus 1.5 from the line, and the planner uses
    /// `CityStreetSpot` to position or reject each spot. For each plan, greenery is cleared from 1
    /// below to 64 above the footprint (plan.Min.Y is a Z value) and the land is levelled before
    /// placing. A failed placement undoes the levelling and replants the greenery.
    /// </summary>
    private int CityBuildStreetWall(IReadOnlyList<Vector2> line, string style, int side, int seed,
        List<CityAction> steps)
    {
        var options = new CityStreetWall.Options
        {
            Side = side,
            Seed = seed,
            Setback = CityRoadWidth * 0.5f + 1.5f,
            Place = (model, origin, turns) => CityStreetSpot(model, origin, turns),
        };
        var built = 0;
        foreach (var plan in CityStreetWall.Plan(line, style, options))
        {
            var green = CityClearGreen(
                new Vector3(plan.Min.X, plan.Position.Y - 1f, plan.Min.Y),
                new Vector3(plan.Max.X, plan.Position.Y + 64f, plan.Max.Y));
            var shaped = CityLevelFor(plan.Model, plan.Position, plan.QuarterTurns);
            var set = World.PlaceTownSet(plan.Model, plan.Position, plan.QuarterTurns);
            if (set < 0)
            {
                if (shaped != null) World.UndoLandscape(shaped);
                CityPlantBack(green);
                continue;
            }
            World.TryGetPlacedTownSet(set, out var placed);
            steps.Add(CityWithGreen(green,
                CityWithLand(shaped, new CityPlaceAction(placed) { Label = "gebouw neergezet" })));
            built++;
            PlaceCount++;
        }
        return built;
    }
    /// <summary>
    /// Rotates the model bounds and re-takes min and max, since a turn can swap corners. The rest
    /// height is found from the ground at the footprint centre, and the origin is lifted by −min.Y
    /// so the model's bottom sits on it. Returns null if the bounds are unknown, no rest height is
    /// found, or the spot is blocked.
    /// </summary>
    private Vector3? CityStreetSpot(string model, Vector2 origin, int turns)
    {
        if (!World.TryGetRealTownModelBounds(model, out var minimum, out var maximum)) return null;
        var a = BrickPartPlacement.Rotate(minimum, turns);
        var b = BrickPartPlacement.Rotate(maximum, turns);
        var min = Vector3.Min(a, b);
        var max = Vector3.Max(a, b);
        var x = origin.X + (min.X + max.X) * 0.5f;
        var z = origin.Y + (min.Z + max.Z) * 0.5f;
        var base_ = CityRestHeight(origin.X + min.X, origin.Y + min.Z,
            origin.X + max.X, origin.Y + max.Z, CityGroundTop(x, z), out var why);
        if (why != null) return null;
        var at = new Vector3(origin.X, base_ - min.Y, origin.Y);
        return World.PlacedTownSetBlocked(model, at, turns) != null ? null : at;
    }
    /// <summary>
    /// Checks the nine integer points from the cell's near corner through its far corner, edges
    /// included, so paving on a shared edge also marks the neighbour cell as paved.
    /// </summary>
    private static bool CityPavedCell(int cx, int cz)
    {
        for (var z = 0; z <= 2; z++)
            for (var x = 0; x <= 2; x++)
                if (BrickRealTownPlan.PavedAtWorld(cx * 2 + x, cz * 2 + z)) return true;
        return false;
    }
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this accepts three kinds of placed part: hill
    /// plates aligned to the 4-unit cell grid, asphalt tops in deck or pier colour, and gravel tops
    /// in gravel colour.
    /// </summary>
    internal static bool CityIsTownLand(in BrickPartPlacement part)
        => part.Id > 0 && part.PartId == CityHillPart && part.Colour == CityHillColour
            && part.StudX % 4 == 0 && part.StudZ % 4 == 0
            || part.Id > 0 && part.PartId == CityGrounds.TopPart(CityGround.Asphalt)
                && part.Colour is CityDeckColour or CityPierColour
            || part.Id > 0 && part.PartId == CityGrounds.TopPart(CityGround.Gravel)
                && part.Colour == CityGrounds.TopColour(CityGround.Gravel);
    private static bool CityIsTownRoad(in BrickPartPlacement part)
        => CityIsTownLand(part) && part.PartId != CityHillPart;
    internal static float CityPartTop(in BrickPartPlacement part)
        => part.ModelOrigin.Y + (float)part.Definition.BodyHeightWorld;
    /// <summary>
    /// The query box also catches parts from neighbouring cells that overlap it, so parts are kept
    /// only when their origin lies inside this cell.
    /// </summary>
    private List<BrickPartPlacement> CityTownLandIn(int cx, int cz)
    {
        var fresh = new List<BrickPartPlacement>();
        foreach (var part in World.PartWorld.QueryPartList(
            new Vector3(cx * 2, 0f, cz * 2),
            new Vector3(cx * 2 + 2, World.Height, cz * 2 + 2)))
            if (CityIsTownLand(part) && part.StudX >= cx * 4 && part.StudX < cx * 4 + 4
                && part.StudZ >= cz * 4 && part.StudZ < cz * 4 + 4) fresh.Add(part);
        return fresh;
    }
    private float CityTownLandTop(int cx, int cz)
    {
        var top = CityGroundTop(cx * 2 + 1, cz * 2 + 1);
        foreach (var part in CityTownLandIn(cx, cz)) top = MathF.Max(top, CityPartTop(part));
        return top;
    }
    private float CityLandTop(float x, float z)
        => World.Landscape == null ? CityTownLandTop((int)MathF.Floor(x / 2f), (int)MathF.Floor(z / 2f))
            : CityGroundTop(x, z);
    private bool CityTownRoadAt(float x, float z)
    {
        foreach (var part in CityTownLandIn((int)MathF.Floor(x / 2f), (int)MathF.Floor(z / 2f)))
            if (CityIsTownRoad(part)) return true;
        return false;
    }
    /// <summary>
    /// Without a landscape, a point stands on raised town land when that land is above the bare
    /// ground and a 0.6 × 1.8 body box above it is free; in every other case the world's
    /// standing-spot search decides.
    /// </summary>
    public bool CityLandingSpot(float x, float z, out Vector3 feet)
    {
        if (World.Landscape == null)
        {
            var carrier = (int)MathF.Floor(x / 2f);
            var row = (int)MathF.Floor(z / 2f);
            var high = CityTownLandTop(carrier, row);
            if (high > CityGroundTop(carrier * 2 + 1, row * 2 + 1) + 0.01f
                && !World.PartWorld.OverlapsAabb(new Vector3(x - 0.3f, high + 0.01f, z - 0.3f),
                    new Vector3(x + 0.3f, high + 1.8f, z + 0.3f)))
            {
                feet = new Vector3(x, high, z);
                return true;
            }
        }
        return World.CityStandingSpot(x, z, out feet);
    }
    private void CityTownHillStroke(Vector3 point, bool first)
    {
        var state = _city!;
        var radius = state.BrushRadius;
        // Strength levels 1 to 3 give 0.1, 0.2 or 0.4 per call.
        var strength = 0.05f * (1 << Math.Clamp(state.BrushStrength, 1, 3));
        if (first)
        {
            // A new stroke drops leftover fractions and fixes the flatten target at the land top
            // under the first point.
            state.TownRests.Clear();
            state.StrokeLevel = CityLandTop(point.X, point.Z);
        }
        var up = new List<BrickPartPlacement>();
        var down = new List<BrickPartPlacement>();
        var x0 = (int)MathF.Floor((point.X - radius) / 2f);
        var x2 = (int)MathF.Floor((point.X + radius) / 2f);
        for (var cz = (int)MathF.Floor((point.Z - radius) / 2f);
             cz <= (int)MathF.Floor((point.Z + radius) / 2f); cz++)
            for (var cx = x0; cx <= x2; cx++)
            {
                var dx = cx * 2 + 1 - point.X;
                var dz = cz * 2 + 1 - point.Z;
                var range = state.BrushSquare ? MathF.Max(MathF.Abs(dx), MathF.Abs(dz))
                    : MathF.Sqrt(dx * dx + dz * dz);
                // The reach is at least 1, so a tiny brush still touches the cell under the
                // pointer.
                if (range > MathF.Max(radius, 1f)) continue;
                int steps;
                if (state.Subtool == "flatten")
                {
                    var height = CityTownLandTop(cx, cz);
                    // Flatten moves at most one plate per cell per call, raising when more than
                    // 0.1 below the target and lowering when more than 0.05 above.
                    steps = height < state.StrokeLevel - 0.1f ? 1
                        : height > state.StrokeLevel + 0.05f ? -1 : 0;
                }
                else
                {
                    // Fractional height is carried per cell in `TownRests` until it reaches a 0.2
                    // plate. E.g. 0.1 strength at softness 0.5 adds 0.05 per call, so the fourth
                    // call places one plate. Truncation toward zero keeps negative remainders for
                    // lowering.
                    var raw = state.TownRests.GetValueOrDefault((cx, cz))
                        + (state.Subtool == "lower" ? -strength : strength)
                        * CityLandscapeEdit.Soft(range, radius);
                    steps = (int)MathF.Truncate(raw / 0.2f);
                    state.TownRests[(cx, cz)] = raw - steps * 0.2f;
                }
                if (steps > 0) CityHillUp(cx, cz, steps, up);
                else if (steps < 0) CityHillDown(cx, cz, -steps, down);
            }
        // Removals run first, in batches of 4096. If one fails the stroke stops before anything is
        // raised. Parts placed earlier in this stroke are forgotten; older ones go to
        // `TownRemoved`.
        if (down.Count > 0)
        {
            foreach (var chunk in down.Select(part => new BrickPartEdit(part.Id, null))
                .Chunk(4096))
            {
                if (!World.PartWorld.TryUndoBatch(chunk, out var why)) { state.Message = why; return; }
            }
            foreach (var part in down)
                if (!state.TownPlaced.Remove(part.Id)) state.TownRemoved.Add(part);
        }
        foreach (var part in CityPlaceTownParts(up)) state.TownPlaced[part.Id] = part;
    }
    /// <summary>
    /// Places in batches of 4096 and stops at the first refused batch, setting the message; parts
    /// placed by earlier batches are still returned.
    /// </summary>
    private List<BrickPartPlacement> CityPlaceTownParts(List<BrickPartPlacement> parts)
    {
        var fresh = new List<BrickPartPlacement>();
        foreach (var chunk in parts.Chunk(4096))
        {
            if (!World.PartWorld.TryPlaceBatch(chunk, out var placed, out var why))
            { _city!.Message = why; break; }
            fresh.AddRange(placed);
        }
        return fresh;
    }
    /// <summary>
    /// Paved cells and cells within 3 of a rail are never raised, height above ground is capped at
    /// 12, and adding stops at the first plate that does not fit.
    /// </summary>
    private void CityHillUp(int cx, int cz, int layers, List<BrickPartPlacement> add)
    {
        if (CityPavedCell(cx, cz) || World.Works?.RailNear(cx * 2 + 1, cz * 2 + 1, 3f) == true) return;
        var ground = CityGroundTop(cx * 2 + 1, cz * 2 + 1);
        var top = CityTownLandTop(cx, cz);
        for (var i = 0; i < layers && top - ground < 12f; i++, top += 0.2f)
        {
            var (plate, tick) = CityPlateFor(top);
            var piece = new BrickPartPlacement(0, CityHillPart, CityHillColour,
                cx * 4, plate, cz * 4) { SubPlateY = tick };
            if (!CityTownPartFits(piece)) return;
            add.Add(piece);
        }
    }
    /// <summary>
    /// Heights are counted in 0.025 ticks, eight per plate. The −0.05 lets a height a hair above a
    /// tick round down to it. Example: 1.05 gives ceil(41.95) = 42, i.e. plate 5, tick 2.
    /// </summary>
    private static (int Plate, byte Tick) CityPlateFor(float top)
    {
        var tick = (int)MathF.Ceiling(top / 0.025f - 0.05f);
        return (tick / 8, (byte)(tick % 8));
    }
    /// <summary>
    /// Visits the cell's town land from the top down, treating parts whose origins are within 0.01
    /// of each other as one layer. Every part in the top `layers` layers is removed, including
    /// asphalt and gravel.
    /// </summary>
    private void CityHillDown(int cx, int cz, int layers, List<BrickPartPlacement> remove)
    {
        var carrier = float.MaxValue;
        var seen = 0;
        foreach (var part in CityTownLandIn(cx, cz).OrderByDescending(part => part.ModelOrigin.Y))
        {
            if (part.ModelOrigin.Y < carrier - 0.01f)
            {
                if (seen++ == layers) return;
                carrier = part.ModelOrigin.Y;
            }
            remove.Add(part);
        }
    }
    /// <summary>
    /// A plate fits only inside the world on Earth, clear of water down to 0.2 below it, clear of
    /// town buildings (bounds shrunk by 0.0002 so mere touching is allowed), and when the part
    /// world accepts it.
    /// </summary>
    private bool CityTownPartFits(in BrickPartPlacement part)
    {
        var (min, max) = part.Bounds;
        if (min.X < 0 || min.Z < 0 || max.X >= World.SizeX || max.Z >= World.SizeZ
            || World.SpaceBodyAt(min.X, min.Z) != SpaceBody.Earth) return false;
        if (PartWaterOverlaps(new Vector3(min.X, min.Y - 0.2f, min.Z),
            new Vector3(max.X, max.Y, max.Z))) return false;
        if (World.OverlapsRealTown(min + new Vector3(0.0002f), max - new Vector3(0.0002f))) return false;
        return World.PartWorld.CanPlaceBatch(new[] { part }, out _);
    }
}
