/*
 * Runs the city editing hand for each frame and keeps its undo history. CityUpdateTool clears last
 * frame's preview, then branches on the current tool string. It either shows a ghost under the
 * pointer or pin and acts on a tap, or hands the frame to the road, plaza, bridge, rail or brush
 * tools. A building ghost is built by turning the model's bounds, optionally snapping toward a
 * nearby road, snapping to the building grid and resting on the highest support below. Placing,
 * removing, rotating and moving each push one CityAction, wrapped with cleared greenery, levelled
 * land and footing, onto a trimmed undo list. All of this state is shared through the _city
 * object.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Numerics;
using System.Text.Json;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    // -------------------------------------------------------------------
    // Een frame van de stad-hand
    // -------------------------------------------------------------------

    void CityUpdateTool(in CityFrameInput input, float seconds)
    {
        // The ghost and the brush and free flags are reset every frame, so a tool that shows
        // nothing this frame leaves no stale preview behind.
        var c = _city;
        c.Ghost = null;
        c.BrushShown = false;
        c.FreeShown = false;
        // Go-here mode bypasses the tool entirely: a tap on the ground flies the camera there and
        // ends the mode, and any other frame does nothing more.
        if (c.GoHere)
        {
            if (input.Tap && CityPointerGround(out var to))
            {
                c.Camera.FlyTo(to);
                c.GoHere = false;
            }
            return;
        }
        switch (c.Tool)
        {
            case "building":
            case "prefab":
                {
                    // The ghost stands at the pinned point by default and follows the pointer only
                    // while hovering over ground with no held pin; with neither, no ghost is
                    // drawn.
                    var where = c.Pinned;
                    var onGround = CityPointerGround(out var p);
                    // Moving the pointer away from the pin lets the ghost follow the pointer again.
                    if (c.PinHeld
                        && MathF.Abs(c.PointerX - c.PinX)
                        + MathF.Abs(c.PointerY - c.PinY) > 0.02f)
                    {
                        c.PinHeld = false;
                    }
                    if (c.Hovering && onGround && !c.PinHeld) where = p;
                    if (where is { } at) CityGhostAt(at);
                    if (input.Tap && onGround)
                    {
                        // Only X and Z are tested against the ghost box, so height plays no part;
                        // p is valid here because this branch needs onGround.
                        var hitTheGhost = c.Ghost is { } g
                            && p.X >= g.Min.X && p.X <= g.Max.X
                            && p.Z >= g.Min.Z && p.Z <= g.Max.Z;
                        // With a hovering pointer a single tap places. Otherwise the first tap
                        // pins a ghost and a second tap inside that pinned box places it; a tap
                        // outside the box re-pins at the new point.
                        if (c.Hovering || (hitTheGhost && c.Pinned is not null))
                        {
                            CityPlaceInHand();
                        }
                        else
                        {
                            c.Pinned = p; c.PinHeld = false; CityGhostAt(p);
                        }
                    }
                    // Only the building tool runs the free step; prefabs skip it.
                    if (c.Tool == "building") CityFreeStep();
                    break;
                }
            case "select":
                {
                    if (input.Tap) CitySelectAtPointer();
                    // The first match wins: a works selection ghost, then a placed building, then
                    // a prop, then a building of the real town.
                    if (CityWorksSelectionGhost() is { } walked)
                    {
                        c.Ghost = walked;
                        break;
                    }
                    if (c.Selection is { Kind: "building" } chosen
                        && World.TryGetPlacedTownSet(chosen.Id, out var set)
                        && World.TryGetPlacedTownSetBox(set.Model, set.Position,
                            set.QuarterTurns, out var min, out var max))
                    {
                        // A selection ghost is always valid with an empty reason; it only outlines
                        // the chosen building's box.
                        c.Ghost = new CityGhost("selection", set.Model, true, "", set.QuarterTurns,
                            set.Position, min, max);
                        break;
                    }
                    if (c.Selection is { Kind: "prop" } take
                        && World.Scenery is { } scenery && scenery.TryGet(take.Id, out var prop))
                    {
                        c.Ghost = CitySelectedPropGhost(prop);
                        break;
                    }
                    if (c.Selection is { Kind: "town" } made
                        && CityBuildingBox(made.Id, out var kind, out var turns,
                            out var lo, out var hi))
                    {
                        c.Ghost = new CityGhost("selection", kind, true, "",
                            turns, lo, lo, hi);
                    }
                    break;
                }
            case "erase":
                {
                    // Each tap check erases as a side effect and reports success, hence the empty
                    // bodies. The brush runs when there is no tap, or when a tap hit no building,
                    // road or works.
                    if (input.Tap && CityPickBuilding(out var building))
                    {
                        CityRemoveBuilding(building);
                    }
                    else if (input.Tap && CityEraseRoadAtPointer())
                    {
                    }
                    else if (input.Tap && CityEraseWorks())
                    {
                    }
                    else
                    {
                        CityBrushTool(in input, seconds);
                    }
                    break;
                }
            case "prop":
                {
                    // In brush mode the prop tool uses the brush; otherwise a single prop ghost
                    // follows the ground point and a tap places it, and off-ground frames show
                    // nothing.
                    if (c.PropBrush) { CityBrushTool(in input, seconds); break; }
                    if (!CityPointerGround(out var at)) break;
                    c.Ghost = CityPropGhost(at);
                    if (input.Tap) CityPlaceProp(at);
                    break;
                }
            case "water":
            case "terrain":
                CityBrushTool(in input, seconds);
                break;
            case "road":
                {
                    // The value from CityStreetBegin is passed to CityStreetEnd after the road
                    // tool, so the pair must stay around the call.
                    var before = CityStreetBegin();
                    CityRoadTool(input);
                    CityStreetEnd(before);
                    break;
                }
            case "plaza":
                CityPlazaTool(input);
                break;
            case "bridge":
                CityBridgeTool(input);
                break;
            case "rail":
                CityRailTool(input);
                break;
            case "readybridge":
                {
                    // The same pin and hover rules as for buildings, but the ghost comes from
                    // CityReadyBridgeGhost, and GhostPoint is set directly because CityGhostAt
                    // only builds building or prefab ghosts.
                    var where = c.Pinned;
                    var onGround = CityPointerGround(out var p);
                    if (c.PinHeld
                        && MathF.Abs(c.PointerX - c.PinX)
                        + MathF.Abs(c.PointerY - c.PinY) > 0.02f)
                    {
                        c.PinHeld = false;
                    }
                    if (c.Hovering && onGround && !c.PinHeld) where = p;
                    if (where is { } at)
                    {
                        c.GhostPoint = at;
                        c.Ghost = CityReadyBridgeGhost(c.Model, c.Turns, at);
                    }
                    if (input.Tap && onGround)
                    {
                        var hitTheGhost = c.Ghost is { } g
                            && p.X >= g.Min.X && p.X <= g.Max.X
                            && p.Z >= g.Min.Z && p.Z <= g.Max.Z;
                        if (c.Hovering || (hitTheGhost && c.Pinned is not null))
                        {
                            CityPlaceInHand();
                        }
                        else { c.Pinned = p; c.PinHeld = false; c.GhostPoint = p; c.Ghost = CityReadyBridgeGhost(c.Model, c.Turns, p); }
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// Records the ghost point and builds the ghost for the current tool; every tool other than
    /// "building" gets a prefab ghost.
    /// </summary>
    void CityGhostAt(Vector3 point)
    {
        var c = _city;
        c.GhostPoint = point;
        c.Ghost = c.Tool == "building"
            ? CityBuildingGhost(c.Model, c.Turns, point)
            : CityPrefabGhost(c.Prefab, c.Turns, point);
    }

    /// <summary>The snapping step of the building grid.</summary>
    float CityGridStep => MathF.Max(0.5f, _city.GridHalfMetres * 0.5f);

    /// <summary>Rounds a value to the nearest multiple of the step.</summary>
    static float CitySnap(float value, float step)
        => MathF.Round(value / step) * step;

    /// <summary>The ghost of a town building set down at the point, corrected the way it will actually land.</summary>
    internal CityGhost CityBuildingGhost(string model, int turns, Vector3 point)
    {
        // A failed ghost carries the reason and a unit box at the point, so callers always get a
        // box to draw.
        CityGhost Invalid(string reason) =>
            new("building", model, false, reason, turns & 3, point, point, point + Vector3.One);
        // Without a model name or known bounds, no footprint can be computed.
        if (string.IsNullOrEmpty(model)
            || !World.TryGetRealTownModelBounds(model, out var mountLo, out var mountHi))
        {
            return Invalid("Dit model is niet beschikbaar.");
        }
        // Masking with 3 wraps any turn count into 0..3, for example 5 gives 1 and -1 gives 3.
        var quarter = turns & 3;
        // A successful road snap replaces both the point and the rotation, ignoring the quarter
        // computed above.
        if (_city.RoadSnap && CityRoadSnap(point, mountLo, mountHi, turns,
            out var snapped, out var facing))
        {
            point = snapped;
            quarter = facing;
        }
        // Rotating can swap corners, so min and max are taken again per axis.
        var turnedLo = BrickPartPlacement.Rotate(mountLo, quarter);
        var turnedHi = BrickPartPlacement.Rotate(mountHi, quarter);
        var minLocal = Vector3.Min(turnedLo, turnedHi);
        var maxLocal = Vector3.Max(turnedLo, turnedHi);
        // The middle of the footprint is snapped to the building grid.
        var centre = (minLocal + maxLocal) * 0.5f;
        float step = CityGridStep;
        // The offset from the footprint centre to the point is rounded, so the model origin lands
        // on the grid. With step 1, point.X 10.3 and centre.X 0.5, the shift is 10 and the centre
        // ends up at 10.5.
        var shiftX = CitySnap(point.X - centre.X, step);
        var shiftZ = CitySnap(point.Z - centre.Z, step);
        // The rest height is taken over the whole footprint, not only the pointed point.
        var ghostRest = CityRestHeight(shiftX + minLocal.X, shiftZ + minLocal.Z,
            shiftX + maxLocal.X, shiftZ + maxLocal.Z, CityGroundTop(point.X, point.Z),
            out var blocked);
        // The paving lift is sampled at the footprint centre and added on top of the rest height.
        ghostRest += CityPavingUnder(shiftX + centre.X, shiftZ + centre.Z);
        // Subtracting minLocal.Y puts the model's lowest point on the rest height; for example
        // rest 2.0 with minLocal.Y -0.4 puts the origin at 2.4.
        var rest = new Vector3(shiftX, ghostRest - minLocal.Y, shiftZ);
        var min = minLocal + rest;
        var max = maxLocal + rest;
        // The first reason found wins: terrain block, then road overlap, then another placed set,
        // then rail. The ghost is valid only when all four are null.
        var road = blocked ?? CityRoadInWay(min, max)
            ?? World.PlacedTownSetBlocked(model, rest, quarter, true)
            ?? CityRailInTheWay(min, max);
        return new CityGhost("building", model, road is null, road ?? "",
            quarter, rest, min, max);
    }

    /// <summary>The height a footprint rests on: the landscape's own ground where there is one,
    /// otherwise the highest of the ground, the real town's buildings and, without scenery in the way, placed parts.</summary>
    float CityRestHeight(float minX, float minZ, float maxX, float maxZ, float ground,
        out string blocked)
    {
        // On a landscape, CityOwnGround decides both the height and the block reason; on the other
        // path, blocked is always null.
        var land = World.Landscape;
        if (land is not null)
        {
            return CityOwnGround(land, minX, minZ, maxX, maxZ, out blocked);
        }
        blocked = null;
        ground = CityHighestLand(minX, minZ, maxX, maxZ, ground);
        // The query area is inset 0.05 on each side, so boxes that only touch the footprint's edge
        // are not counted.
        var from = new Vector2(minX + 0.05f, minZ + 0.05f);
        var to = new Vector2(maxX - 0.05f, maxZ - 0.05f);
        // Supports are searched from 0.6 above the ground down to 0.05 below it.
        var near = ground + 0.6f;
        var far = ground - 0.05f;
        var realTop = World.RealTownStaticSupportHeight(from, to, near, far);
        // Scenery inside the footprint turns off support from placed parts. For example, with
        // ground 1.0, no real-town top and parts at 1.4, the rest is 1.4 without scenery and 1.0
        // with it.
        var sceneryHere = World.Scenery is { Count: > 0 } sceneryInfo
            && sceneryInfo.Query(from, to).Count > 0;
        var restShort = sceneryHere
            ? MathF.Max(ground, realTop ?? ground)
            : MathF.Max(ground, MathF.Max(realTop ?? ground,
                World.PartSupportHeight(from, to, near, far) ?? ground));
        return restShort;
    }

    /// <summary>Turns and moves a building so it faces the nearest road within reach of the point.</summary>
    unsafe bool CityRoadSnap(Vector3 point, Vector3 lo, Vector3 hi, int turns,
        out Vector3 snapped, out int facing)
    {
        // These defaults are what callers see when no road is found.
        snapped = point;
        facing = 0;
        // The closest road over the four sides wins.
        var nearest = int.MaxValue;
        var side = -1;
        // Four sides outward the lot.
        ReadOnlySpan<(int X, int Z)> outward = [(0, -1), (1, 0), (0, 1), (-1, 0)];
        for (var s = 0; s < 4; s++)
        {
            // Each side is probed every 2 units, up to 16 units out, and stops at its first road.
            // The strict less-than keeps the earlier side on ties.
            for (var step = 1; step <= 8; step++)
            {
                if (!CityRoadAt(point.X + outward[s].X * step * 2,
                    point.Z + outward[s].Z * step * 2))
                {
                    continue;
                }
                if (step < nearest) { nearest = step; side = s; }
                break;
            }
        }
        if (side < 0) return false;
        // The tool's own turns are added to the side index; for example side 1 with turns 3 gives
        // facing 0.
        facing = (side + (turns & 3)) & 3;
        var turnedLo = BrickPartPlacement.Rotate(lo, facing);
        var turnedHi = BrickPartPlacement.Rotate(hi, facing);
        var turnedFoot = Vector3.Max(turnedLo, turnedHi) - Vector3.Min(turnedLo, turnedHi);
        var depth = turnedFoot.Z;
        var width = turnedFoot.X;
        // Sides 0 and 2 lie along Z, so the turned depth is used for them and the turned width for
        // sides 1 and 3.
        var isWidth = (side & 1) == 0;
        var length = isWidth ? depth : width;
        // along is the near edge of the road cell on the 2-unit grid. For point.Z 5.3, side 2 and
        // nearest 3, it is 4 + 6 = 10; for side 0 it is 4 - 4 = 0.
        var along = isWidth
            ? MathF.Floor(point.Z / 2f) * 2f
                + (outward[side].Z > 0 ? nearest * 2 : -(nearest - 1) * 2)
            : MathF.Floor(point.X / 2f) * 2f
                + (outward[side].X > 0 ? nearest * 2 : -(nearest - 1) * 2);
        // The building backs off one unit plus half its length from that edge. In the side 2
        // example with depth 4, Z becomes 10 - 3 = 7, leaving a 1-unit gap; the other axis is left
        // for the grid snap.
        snapped = isWidth
            ? new Vector3(point.X, point.Y, along - outward[side].Z * (1f + length * 0.5f))
            : new Vector3(along - outward[side].X * (1f + length * 0.5f), point.Y, point.Z);
        return true;
    }

    /// <summary>Whether a road, footpath or plaza lies at the point.</summary>
    bool CityRoadAt(float x, float z)
        => World.Roads is { RoadCount: > 0 } roads && roads.RoadAt(x, z, out _)
            || (World.Landscape is { } land
                ? land.Cell((int)MathF.Floor(x), (int)MathF.Floor(z)).Ground
                    is CityGround.Asphalt or CityGround.Paving
                : BrickRealTownPlan.PavedAtWorld((int)x, (int)z) || CityTownRoadAt(x, z));

    /// <summary>
    /// Only the road network is checked here, not landscape paving; the result is a message, or
    /// null when the box is clear.
    /// </summary>
    string? CityRoadInWay(Vector3 min, Vector3 max)
        => World.Roads is { RoadCount: > 0 } roads
            && roads.RoadIn(new Vector2(min.X, min.Z), new Vector2(max.X, max.Z))
            ? "Hier ligt een weg. Zet het gebouw ernaast."
            : null;

    /// <summary>How far a building is lifted for the paving under the point.</summary>
    float CityPavingUnder(float x, float z)
    {
        // Plazas are looked up only when the road network has at least one.
        var onPlaza = World.Roads is { PlazaCount: > 0 } roads && roads.PlazaAt(x, z, out _);
        // On a landscape, the lift applies on a plaza or with lot paving; without one, it applies
        // only with lot paving off a plaza. The 0.2 is the same height used per plate for prefabs.
        return (World.Landscape is not null ? onPlaza || _city.LotPaving : !onPlaza && _city.LotPaving)
            ? 0.2f
            : 0f;
    }

    /// <summary>The ghost of a prefab model set down at the point.</summary>
    CityGhost CityPrefabGhost(string prefab, int turns, Vector3 point)
    {
        // When greenery overlaps the prefab's box, a valid ghost is returned without any target
        // check, since placement clears that greenery first.
        var definition = BrickPartPrefabCatalog.Find(prefab);
        if (definition is not null
            && World.Scenery is { Count: > 0 } greenery)
        {
            // Odd turns swap the width and depth studs.
            var along = (turns & 1) == 0 ? definition.WidthStuds : definition.DepthStuds;
            var across = (turns & 1) == 0 ? definition.DepthStuds : definition.WidthStuds;
            var halfAlong = along * 0.5f;
            var halfAcross = across * 0.5f;
            // The box corner is rounded to half units and the extent is half the stud count. For
            // point.X 3.3 and 4 studs, the corner is round(4.6)*0.5 = 2.5 and the far side is 4.5.
            var minx = MathF.Round(point.X * 2f - halfAlong) * 0.5f;
            var minz = MathF.Round(point.Z * 2f - halfAcross) * 0.5f;
            var minpt = new Vector3(minx, CityGroundTop(point.X, point.Z),
                minz);
            var maxpt = minpt + new Vector3(halfAlong, definition.HeightPlates * 0.2f,
                halfAcross);
            if (CityGreenIn(minpt, maxpt).Count > 0)
            {
                return new CityGhost("prefab", prefab, true, "", turns & 3,
                    minpt, minpt, maxpt);
            }
        }
        // Otherwise a camera 2 units above the point looks straight down, and the target is
        // computed as for a normal prefab placement without forcing.
        var camera = LocalCamera(1);
        camera.UseExplicitBasis = true;
        camera.ExplicitForward = -Vector3.UnitY;
        camera.ExplicitUp = Vector3.UnitZ;
        camera.Eye = point + Vector3.UnitY * 2f;
        var target = PrefabTargetFromCamera(1, prefab, turns & 3, camera, force: false);
        return new CityGhost("prefab", prefab, target.Valid,
            target.Valid ? "" : target.Reason, turns & 3,
            target.Position, target.Min, target.Max);
    }

    /// <summary>Sets down what the hand holds, clearing the greenery in its way.</summary>
    void CityPlaceInHand()
    {
        var c = _city;
        // Without a ghost there is nothing to place, and an invalid ghost only shows its reason.
        if (c.Ghost is not { } ghost) return;
        if (!ghost.Valid)
        {
            c.Message = ghost.Reason;
            return;
        }
        if (ghost.Kind == "building")
        {
            // Greenery is cleared before placing so it cannot block the set; every failure path
            // plants it back.
            var plus = CityClearGreen(ghost.Min, ghost.Max);
            // The lot is levelled first and the building only afterwards.
            var level = CityLevelFor(ghost.Model, ghost.Position, ghost.Turns);
            var id = World.PlaceTownSet(ghost.Model, ghost.Position, ghost.Turns, true);
            if (id < 0)
            {
                c.Message = World.PlacedTownSetBlocked(ghost.Model, ghost.Position,
                    ghost.Turns, true) ?? "Hier past het niet.";
                if (level is not null) World.UndoLandscape(level);
                CityPlantBack(plus);
                return;
            }
            // The footing is built only after a successful placement, from the ghost's box.
            World.TryGetPlacedTownSet(id, out var placed);
            // On a slope the building gets a footing of plates.
            var footing = CityPlaceFooting(ghost.Min, ghost.Max);
            CityAction pressed;
            // The core action is wrapped by land, then footing, then greenery, then optional lot
            // paving outermost. A moved building records its lifted original and switches the hand
            // to select with the new id.
            if (c.Moving is { } lifted)
            {
                pressed = CityWithGreen(plus, CityWithFooting(footing,
                    CityWithLand(level, new CityMoveAction(lifted, placed) { Label = "gebouw verplaatst" })));
                c.Moving = null;
                c.Tool = "select";
                c.Selection = new CitySelection("building", id, placed.Model, placed.Model);
            }
            else
            {
                pressed = CityWithGreen(plus, CityWithFooting(footing,
                    CityWithLand(level, new CityPlaceAction(placed) { Label = "gebouw neergezet" })));
            }
            CityPush(c.LotPaving ? CityPaveLot(ghost, pressed) : pressed);
            c.Pinned = null;
            c.PinHeld = false;
            // PlaceCount counts one per building here, while prefabs add their part count.
            PlaceCount++;
            BlockBookDirty = AdventureBookDirty = true;
            c.Message = footing.Length > 0
                ? "Op de helling staat het op een sokkel van platen. Ongedaan maken haalt die ook weg."
                : CityClearedMessage(plus.Length);
        }
        else if (ghost.Kind == "prefab")
        {
            CityPlacePrefab(ghost);
        }
        else if (ghost.Kind == "prop")
        {
            // BrushPoint is set to the ghost position as part of the same call.
            CityPlaceProp(c.BrushPoint = ghost.Position);
        }
        else if (ghost.Kind == "road" && c.RoadRing)
        {
            CityPlaceRing(ghost.Position);
        }
        else if (ghost.Kind == "road")
        {
            var before = CityStreetBegin();
            // The first placement starts at the ghost position; once a start exists, the road's
            // pending end point is used instead.
            CityRoadStep(c.RoadStart is null ? ghost.Position : c.RoadEnd);
            CityStreetEnd(before);
        }
        else if (ghost.Kind == "bridge")
        {
            CityBridgeStep(CityHand.BridgeStart is null ? ghost.Position : CityHand.BridgeEnd);
        }
        else if (ghost.Kind == "rail")
        {
            CityRailStep(CityHand.RailStart is null ? ghost.Position : CityHand.RailEnd);
        }
    }

    /// <summary>
    /// The target is recomputed at GhostPoint with force on, so ghosts from the greenery path are
    /// checked only here.
    /// </summary>
    void CityPlacePrefab(CityGhost ghost)
    {
        var c = _city;
        var plus = CityClearGreen(ghost.Min, ghost.Max);
        var camera = LocalCamera(1);
        camera.UseExplicitBasis = true;
        camera.ExplicitForward = -Vector3.UnitY;
        camera.ExplicitUp = Vector3.UnitZ;
        camera.Eye = c.GhostPoint + Vector3.UnitY * 2f;
        var target = PrefabTargetFromCamera(1, ghost.Model, ghost.Turns, camera, force: true);
        // A rejected target plants the cleared greenery back and shows the reason, with nothing
        // pushed.
        if (!target.Valid)
        {
            CityPlantBack(plus);
            c.Message = target.Reason;
            return;
        }
        var setDown = BrickPartPrefabCatalog.Find(ghost.Model).PlaceAt(
            target.StudX, target.PlateY, target.StudZ, target.QuarterTurns, target.SubPlateY);
        // On failure the greenery is replanted and the problem shown; on success, all placed parts
        // form one undo step.
        if (!World.PartWorld.TryPlaceBatch(setDown, out var placed, out var problem,
            false))
        {
            CityPlantBack(plus);
            c.Message = problem;
            return;
        }
        CityPush(CityWithGreen(plus, new CityPartsAction(placed) { Label = "bouwmodel neergezet" }));
        _cityGoalPrefabs++;
        c.Pinned = null;
        PlaceCount += placed.Length;
        BlockBookDirty = AdventureBookDirty = true;
        c.Message = CityClearedMessage(plus.Length);
    }

    /// <summary>The placed town building under the pointer, if any.</summary>
    bool CityPickBuilding(out int building)
    {
        // This fails without a pointer, or when the hit is not a placed town building.
        var c = _city;
        building = -1;
        if (!c.HasPointer) return false;
        var hit = CityPointerHit();
        if (!hit.Hit || !World.IsPlacedTownSetBuilding(hit.Building)) return false;
        building = hit.Building;
        return true;
    }

    /// <summary>Selects what lies under the pointer, or clears the selection.</summary>
    void CitySelectAtPointer()
    {
        // The pick is tried first, then works. The selection is cleared only when neither finds
        // anything.
        var c = _city;
        if (CityPick(out var kind, out var id, out var model, out _))
        {
            c.Selection = new CitySelection(kind, id, model, model);
            return;
        }
        if (!CitySelectWorks()) c.Selection = null;
    }

    /// <summary>Removes a placed town building as one undo step.</summary>
    void CityRemoveBuilding(int building)
    {
        if (!World.TryGetPlacedTownSet(building, out var set)) return;
        // Parts removed from this set go into the undo step with it.
        var holes = World.RemovedRealTownParts.Where(key => key >> 24 == building).ToArray();
        if (!World.RemovePlacedTownSet(building)) return;
        // Starter records whether the set's slot was in the starter slots; that entry is removed
        // at the same time.
        CityPush(new CityRemoveAction(set, holes)
        {
            Label = "gebouw weggehaald", Starter = _cityStarterSlots.Remove(set.Slot),
        });
        BreakCount++;
        BlockBookDirty = AdventureBookDirty = true;
        // A selection pointing at the removed building is dropped.
        if (_city.Selection is { Kind: "building" } picked && picked.Id == building)
            _city.Selection = null;
    }

    /// <summary>Turns the tool in hand, or the selected prop or building, a quarter.</summary>
    void CityRotate()
    {
        // Tools in hand just advance a quarter, wrapping 3 back to 0.
        var c = _city;
        if (c.Tool is "building" or "prefab" or "prop" or "readybridge")
        {
            c.Turns = (c.Turns + 1) & 3;
            return;
        }
        if (c.Selection is { Kind: "prop" } atHand)
        {
            CityRotateProp(atHand.Id);
            return;
        }
        if (c.Selection is not { Kind: "building" } chosen
            || !World.TryGetPlacedTownSet(chosen.Id, out var set)) return;
        // A building is rotated by removing it and placing it again at the next turn. The removed
        // parts of the old set are remembered first.
        var holes = World.RemovedRealTownParts.Where(key => key >> 24 == chosen.Id).ToArray();
        World.RemovePlacedTownSet(chosen.Id);
        var turned = (set.QuarterTurns + 1) & 3;
        World.TryGetPlacedTownSetBox(set.Model, set.Position, turned, out var lo, out var hi);
        var plus = CityClearGreen(lo, hi);
        var level = CityLevelFor(set.Model, set.Position, turned);
        var id = World.PlaceTownSet(set.Model, set.Position, turned, true);
        // On failure, the land and greenery are restored, the old set is put back, and its removed
        // parts are removed again, so it looks as before.
        if (id < 0)
        {
            if (level is not null) World.UndoLandscape(level);
            CityPlantBack(plus);
            World.RestorePlacedTownSet(set, false, false);
            foreach (var key in holes) World.RemoveRealTownPart((int)(key >> 24), (int)(key & 0xFFFFFF));
            c.Message = "Gedraaid past het hier niet.";
            return;
        }
        World.TryGetPlacedTownSet(id, out var placed);
        // The move action records the old set and the newly placed one, so it covers the whole
        // turn.
        CityPush(CityWithGreen(plus, CityWithLand(level, new CityMoveAction(set, placed) { Label = "gebouw gedraaid" })));
        c.Selection = new CitySelection("building", id, placed.Model, placed.Model);
        c.Message = CityClearedMessage(plus.Length);
    }

    /// <summary>Lifts the selected building or prop into the hand, to be set down elsewhere.</summary>
    void CityMoveSelection()
    {
        // No undo step is pushed when lifting. The building waits in Moving until placement
        // records a move action, or until CityCancelHand puts it back.
        var c = _city;
        if (c.Selection is { Kind: "prop" } prop)
        {
            CityPickUpProp(prop.Id, true);
            return;
        }
        if (c.Selection is not { Kind: "building" } chosen
            || !World.TryGetPlacedTownSet(chosen.Id, out var set)) return;
        World.RemovePlacedTownSet(chosen.Id);
        c.Moving = set;
        c.Selection = null;
        c.Tool = CityIsReadyBridge(set.Model) ? "readybridge" : "building";
        c.Model = set.Model;
        c.Turns = set.QuarterTurns;
        c.Pinned = null;
    }

    /// <summary>Puts a copy of the selection in the hand.</summary>
    void CityCopySelection()
    {
        // A copy leaves the original in place. A real-town model starts at 0 turns, while a placed
        // building keeps its turns.
        var c = _city;
        if (c.Selection is { Kind: "prop" } atHand)
        {
            CityPickUpProp(atHand.Id, false);
            return;
        }
        if (c.Selection is { Kind: "town" } model)
        {
            c.Selection = null;
            c.Tool = "building";
            c.Model = model.Model;
            c.Turns = 0;
            c.Pinned = null;
            return;
        }
        if (c.Selection is not { Kind: "building" } chosen
            || !World.TryGetPlacedTownSet(chosen.Id, out var set)) return;
        c.Selection = null;
        c.Tool = "building";
        c.Model = set.Model;
        c.Turns = set.QuarterTurns;
        c.Pinned = null;
    }

    /// <summary>Drops whatever the hand holds and puts lifted buildings and props back.</summary>
    void CityCancelHand()
    {
        // All pending input is stopped, and lifted buildings and props return to the world. The
        // prop re-add ignores its out results.
        var c = _city;
        c.Pinned = null;
        c.PinHeld = false;
        c.FreeJumping = false;
        c.PlazaStart = null;
        CityRoadStop(c);
        CityWorksStop();
        CityEndStroke();
        if (c.Moving is { } lifted)
        {
            World.RestorePlacedTownSet(lifted, false, false);
            c.Moving = null;
        }
        if (c.MovingProp is { } carried)
        {
            World.Scenery?.TryAdd(carried, out _, out _);
            c.MovingProp = null;
        }
    }

    /// <summary>
    /// A new action clears redo. The oldest entries are dropped while there are more than 64 or the
    /// byte total exceeds CityUndoBytes, but one entry always stays, even if it alone is over
    /// budget.
    /// </summary>
    void CityPush(CityAction action)
    {
        var c = _city;
        c.Undo.Add(action);
        c.Redo.Clear();
        long bytes = 0;
        foreach (var entry in c.Undo) bytes += entry.Bytes;
        while (c.Undo.Count > 1 && (c.Undo.Count > 64 || bytes > CityUndoBytes))
        {
            bytes -= c.Undo[0].Bytes;
            c.Undo.RemoveAt(0);
        }
    }

    /// <summary>
    /// Any ongoing stroke, road and works input is ended before the stack is read. A failed undo
    /// keeps the action on the stack and shows its problem.
    /// </summary>
    void CityUndo()
    {
        CityEndStroke();
        CityRoadStop(_city);
        CityWorksStop();
        var c = _city;
        if (c.Undo.Count == 0) return;
        var action = c.Undo[^1];
        if (!action.Undo(this, out var problem)) { c.Message = problem; return; }
        c.Undo.RemoveAt(c.Undo.Count - 1);
        c.Redo.Add(action);
        // The selection is cleared because the undone action may have removed what it pointed at.
        c.Selection = null;
    }

    /// <summary>
    /// Unlike undo, redo does not end ongoing input first. It adds straight back to the undo list,
    /// so neither trimming nor clearing the redo list happens.
    /// </summary>
    void CityRedo()
    {
        var c = _city;
        if (c.Redo.Count == 0) return;
        var action = c.Redo[^1];
        if (!action.Redo(this, out var problem)) { c.Message = problem; return; }
        c.Redo.RemoveAt(c.Redo.Count - 1);
        c.Undo.Add(action);
        c.Selection = null;
    }
}
