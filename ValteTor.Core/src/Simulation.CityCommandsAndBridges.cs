using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Input longer than 96 characters is refused before any parsing, so an oversized command never
    /// reaches a handler.
    /// </summary>
    public bool CityCommand(string text, int value, int secondary)
    {
        if (string.IsNullOrEmpty(text) || text.Length > 96)
            return false;
        var colon = text.IndexOf(':');
        var action = colon < 0 ? text : text[..colon];
        var argument = colon < 0 ? "" : text[(colon + 1)..];
        // "open" is the only action accepted before the builder is engaged; it is what engages it.
        if (action == "open")
            return CityOpenBuilder();
        if (_city is null || !_city.Engaged)
            return false;
        // Leaving works while the builder is engaged but not open, so the player can always get
        // out.
        if (action is "walk" or "close")
        {
            CityWalk();
            return true;
        }
        if (!_city.Open)
            return false;
        var builder = _city;
        // Each command clears the previous message; a handler that refuses sets its own reason
        // afterwards.
        builder.Message = "";
        switch (action)
        {
            case "turn":
                builder.Camera.TurnStep(Math.Sign(value)); return true;
            case "move":
                CityMoveSelection();
                return true;
            case "copy":
                CityCopySelection();
                return true;
            case "undo":
                CityUndo();
                return true;
            case "redo":
                // The stroke in progress is ended before redoing, so the redo does not land inside
                // an unfinished stroke.
                CityEndStroke();
                CityRedo();
                return true;
            case "place":
                CityPlaceInHand();
                return true;
            case "street":
                return CityStreetCommand(argument);
            case "resetview":
                // A fresh town opens nearer than the default, so this puts that view back
                // and flies to where the player stands.
                var playerPosition = Player.Position;
                builder.Camera.TurnStep(0);
                builder.Camera.ResetTilt();
                builder.Camera.SetZoomTarget(CityOpeningZoom);
                builder.Camera.FlyTo(playerPosition);
                return true;
            case "fov":
                builder.Camera.SetBirdFov(value); return true;
            case "fly":
                // The values arrive in hundredths of a metre: value 150 and secondary -250 fly to
                // X 1.5, Z -2.5.
                builder.Camera.FlyTo(new Vector3(value * 0.01f, 0f, secondary * 0.01f)); return true;
            case "flyto":
                builder.Camera.FlyTo(new Vector3(value, 0, secondary)); return true;
            case "goal":
                // The lower bound is the current value, so the goal reached can only grow, up to
                // 4096.
                _cityGoalReached = Math.Clamp(value, _cityGoalReached, 4096); return true;
            case "goto":
                if (!World.TryGetPlacedTownSet(value, out var found))
                    return false;
                // Any plan in hand is dropped before the selection changes, so a half-drawn plan
                // never carries over to the new selection.
                CityCancelHand();
                _city.Tool = "select";
                _city.Subtool = "";
                _city.Selection = new CitySelection("building", value, found.Model, found.Model);
                builder.Camera.FlyTo(found.Position);
                return true;
            case "tool":
                if (argument is not ("select" or "erase" or "plaza" or "water" or "building" or "road"
                    or "bridge" or "rail" or "terrain" or "prop" or "prefab"))
                    return false;
                if (argument == "water" && World.Landscape is null)
                {
                    builder.Message = CityOwnCityOnly;
                    return false;
                }
                CityCancelHand();
                builder.Tool = argument;
                builder.Selection = null;
                // Each tool starts on its own default subtool; tools not listed get an empty one.
                _city.Subtool = argument switch { "terrain" => "raise", "water" => "lake",
                    "road" => "asphalt", "bridge" => "piers", "rail" => "lay", _ => "" };
                if (argument == "bridge")
                    CityHand.Kind = CityBridgeKind.Piers;
                if (argument == "rail")
                    CityHand.RailMode = "lay";
                if (argument == "road")
                {
                    builder.Ground = CityGround.Asphalt;
                    builder.RoadKind = null;
                    builder.RoadRing = false;
                }
                return true;
            case "grid":
                builder.GridHalfMetres = Math.Clamp(value, 0, 16);
                return true;
            case "brushshape":
                if (argument is not ("round" or "square"))
                    return false;
                builder.BrushSquare = argument == "square";
                return true;
            case "brush":
                builder.BrushRadius = Math.Clamp(value, 1, 32);
                builder.BrushStrength = Math.Clamp(secondary, 1, 3);
                return true;
            case "gohere":
                builder.GoHere = value != 0;
                return true;
            case "building":
                if (argument.Length == 0 || !World.TryGetRealTownModelBounds(argument, out _, out _))
                {
                    builder.Message = "Dit model is niet beschikbaar.";
                    return false;
                }
                CityCancelHand();
                builder.Tool = "building";
                builder.Model = argument;
                // Only the low two bits are kept, giving a quarter turn from 0 to 3: 5 becomes 1
                // and -1 becomes 3.
                builder.Turns = secondary & 3;
                builder.Selection = null;
                return true;
            case "variant":
                return CityVariantCommand(argument);
            case "prefab":
                if (BrickPartPrefabCatalog.Find(argument) is null)
                    return false;
                CityCancelHand();
                builder.Tool = "prefab";
                builder.Prefab = argument;
                builder.Turns = secondary & 3;
                builder.Selection = null;
                return true;
            case "rotate":
                CityRotate();
                return true;
            case "scene-roads":
                builder.Message = ConnectFarmSceneRoads(value, out _, out var edit, out var failed)
                    ? (edit ? "Scènewegen: verbonden met de stad." : "Scènewegen: het rondje is klaar; er is nog geen vrije aansluiting.")
                    : "Scènewegen: " + failed;
                return true;
            case "roadsnap":
                builder.RoadSnap = value != 0;
                return true;
            case "delete":
                // With nothing selected, or a selection of another kind, nothing is removed but
                // the command still counts as handled.
                if (builder.Selection is { Kind: "building" } selected)
                    CityRemoveBuilding(selected.Id);
                else if (builder.Selection is { Kind: "prop" } prop)
                    CityRemoveProp(prop.Id);
                else if (builder.Selection is { Kind: "bridge" } bridge)
                    CityRemoveBridge(bridge.Id);
                else if (builder.Selection is { Kind: "rail" } line)
                    CityRemoveRail(line.Id);
                return true;
            case "findfree":
                if (builder.Tool != "building" || string.IsNullOrEmpty(builder.Model))
                    return false;
                builder.FreeJumping = true;
                builder.Message = "Zoeken naar een plek waar het past…";
                return true;
            case "deselect":
                // Deselect undoes the innermost step first: a road being drawn, then a bridge or
                // rail plan, and only then the selection and the tool.
                if (builder.Tool == "road" && builder.RoadStart.HasValue)
                {
                    CityRoadStop(builder);
                    return true;
                }
                if (CityWorksDeselect())
                    return true;
                CityCancelHand();
                builder.Selection = null;
                if (builder.Tool is "plaza" or "prefab" or "building" or "road" or "bridge" or "prop" or "rail" or "readybridge")
                    builder.Tool = "select";
                return true;
            default:
                // Unknown actions go to the works commands first and to the land commands only if
                // those refuse.
                return CityWorksCommand(action, argument) || CityLandCommand(action, argument, value);
        }
    }

    internal static bool CityIsReadyBridge(string model)
        => Array.IndexOf(CityReadyBridges, model) >= 0;

    private static string CityBridgeName(CityBridgeKind kind) => kind switch
    {
        CityBridgeKind.Arch => "boogbrug",
        CityBridgeKind.Stone => "stenen brug",
        CityBridgeKind.Tunnel => "tunnel",
        _ => "rijbrug",
    };

    private CityWorksHand CityHand => _worksHand ??= new();

    /// <summary>
    /// A change in any of these stores changes the sum, which invalidates a remembered bridge plan.
    /// </summary>
    private long CityWorldStamp => World.PartWorld.Revision + (World.Landscape?.Revision ?? 0)
        + World.PlacedTownSetRevision + (World.Scenery?.Revision ?? 0) + (World.Works?.Revision ?? 0);

    internal CityWorks CityEnsureWorks() => World.EnsureCityWorks();

    /// <summary>The line a bridge or rail in progress is drawn along, and its width.
    /// Nothing unless that tool is in hand and the line has at least two points.</summary>
    public bool CityWorkPath(out IReadOnlyList<Vector3> path, out float width)
    {
        path = null!;
        width = 0;
        var hand = _city is null ? null : _worksHand;
        // A single point is not drawn as a line; at least two are needed.
        if (hand is null || _city!.Tool is not ("bridge" or "rail") || hand.Path.Count < 2)
            return false;
        path = hand.Path;
        width = hand.PathWidth;
        return true;
    }

    /// <summary>Drops any bridge or rail plan in progress.</summary>
    private void CityWorksStop()
    {
        var hand = _worksHand;
        if (hand is null)
            return;
        // Every field of both plans is reset together, so no stale start survives into the next
        // plan.
        hand.BridgeStart = hand.RailStart = null;
        hand.Plan = null;
        hand.RailPlan = null;
        hand.RailHeading = -1;
        hand.RailLine = 0;
        hand.Path.Clear();
    }

    private bool CityWorksDeselect()
    {
        var hand = _worksHand;
        if (hand is null || _city!.Tool is not ("bridge" or "rail"))
            return false;
        if (hand.BridgeStart is null && hand.RailStart is null)
            return false;
        CityWorksStop();
        return true;
    }

    private void CityBridgeTool(in CityFrameInput input)
    {
        var builder = _city!;
        var hand = CityHand;
        var onGround = CityPointerGround(out var ground);
        var label = CityBridgeName(hand.Kind);
        if (hand.BridgeStart is { } start)
        {
            if (onGround)
                hand.BridgeEnd = ground;
            builder.Ghost = CityBridgeGhost(start, hand.BridgeEnd);
        }
        else if (onGround)
        {
            // Exactly one kind of plan is ever remembered, and a delta from anything the player
            // did not put down is not a plan of their own (2026-05-19).
            hand.Path.Clear();
            var reason = CityBridgeEndReason(ground);
            builder.Ghost = new CityGhost("bridge", label, reason is null, reason ?? "", 0, ground,
                ground - new Vector3(4, 0.2f, 4), ground + new Vector3(4, 1, 4));
        }
        if (input.Tap && onGround)
            CityBridgeStep(ground);
    }

    /// <summary>Everything that refuses an end, in the order the player meets it: outside his
    /// area, then on water (2026-08-03).</summary>
    private string? CityBridgeEndReason(Vector3 point)
    {
        var landscape = World.Landscape;
        // Outside a landscape, any point on a space body counts as outside the build area.
        if (landscape is not null ? !landscape.InBuildArea(point.X, point.Z)
                : World.SpaceBodyAt(point.X, point.Z) != SpaceBody.Earth)
            return "Dit ligt buiten je bouwgebied.";
        // The water test uses the whole cell under the point: X -0.5 floors to -1, not 0.
        if (World.PartsTerrainSource.HasWater((int)MathF.Floor(point.X), (int)MathF.Floor(point.Z)))
            return "Begin en eindig een brug op de oever, niet in het water.";
        return null;
    }

    /// <summary>Start first, then end. The end's reason is never bare any more; it names the
    /// real fault (2026-08-03).</summary>
    private void CityBridgeStep(Vector3 point)
    {
        var builder = _city!;
        var hand = CityHand;
        if (hand.BridgeStart is not { } begin)
        {
            var reason = CityBridgeEndReason(point);
            if (reason is not null)
            {
                builder.Message = reason;
                return;
            }
            // Start and end begin at the same point, and any remembered plan is dropped so the
            // next ghost is drafted fresh.
            hand.BridgeStart = hand.BridgeEnd = point;
            hand.Plan = null;
            builder.Message = "Klik nu op de overkant.";
            return;
        }
        hand.BridgeEnd = point;
        builder.Ghost = CityBridgeGhost(begin, point);
        // The ghost is built for the final end first, so placing uses the same remembered plan as
        // the preview.
        CityPlaceBridge();
    }

    /// <summary>The preview every other part has: the real part at the real place, where it
    /// fits and what in the way marks it the colour a part in the world is while it is still
    /// unplaced. The old thin red line gave none of that, and a tunnel, whose portals stand
    /// out in all directions, got no hint of it at all (2026-08-03).</summary>
    private CityGhost CityBridgeGhost(Vector3 start, Vector3 end)
    {
        var hand = CityHand;
        var plan = CityPlanBridge(hand.Kind, start, end);
        hand.Plan = plan;
        var label = CityBridgeName(hand.Kind);
        hand.Path.Clear();
        // The path and its width are rebuilt for every ghost; the previous line is never kept.
        hand.PathWidth = 8f;
        if (plan.Bridge is null)
        {
            // Too far, or steeper than a bridge may climb: the answer is a line at most, and it
            // changes nothing. The colour across it is the guidance (2026-08-03).
            hand.Path.Add(new Vector3(start.X, start.Y + 0.3f, start.Z));
            hand.Path.Add(new Vector3(end.X, end.Y + 0.3f, end.Z));
            return new CityGhost("bridge", label, false, plan.Reason, 0, start,
                Vector3.Min(start, end) - new Vector3(4f, 0.2f, 4f),
                Vector3.Max(start, end) + new Vector3(4f, 1f, 4f));
        }
        var bridge = plan.Bridge;
        var rows = bridge.Rows.Length;
        // At most about 49 points are traced: 100 rows gives a step of 3 and the points 0, 3 … 99.
        var step = Math.Max(1, (int)MathF.Ceiling(rows / 48f));
        for (var row = 0; row <= rows; row += step)
            hand.Path.Add(CityRowPoint(bridge, Math.Min(row, rows - 1), row == rows));
        // A span some rows over the step count ends before its far end; the deck still says
        // where it stands, so the very end stops being invented.
        if (rows % step != 0)
            hand.Path.Add(CityRowPoint(bridge, rows - 1, true));
        var (min, max) = bridge.Box;
        return new CityGhost("bridge", label, plan.Reason is null,
            plan.Reason ?? plan.Note, 0, bridge.Centre, min, max);
    }

    /// <summary>A point a road would put along its own surface, for the ghost line to trace.</summary>
    private static Vector3 CityRowPoint(CityBridge bridge, int row, bool farEnd)
    {
        // Positions are kept in half-metre units and halved back to metres. From 20, row 3 gives
        // (20 + 6) * 0.5 = 13; as the far end it gives (20 + 8) * 0.5 = 14.
        var along = (bridge.From + (row + (farEnd ? 1 : 0)) * 2) * 0.5f;
        var crossing = bridge.Line * 0.5f;
        var top = bridge.TopOfRow(row) + 0.25f;
        return bridge.AlongX ? new Vector3(along, top, crossing) : new Vector3(crossing, top, along);
    }

    /// <summary>What a bridge from <paramref name="start"/> to <paramref name="end"/> turns into,
    /// and whether it may be made at all. Remembered on the hand while its key and the world
    /// stamp stay the same, so the ghost and the placing never disagree and the planning never
    /// runs twice a frame (2026-08-03).</summary>
    private CityBridgePlan CityPlanBridge(CityBridgeKind kind, Vector3 start, Vector3 end)
    {
        var hand = CityHand;
        // The bridge runs along whichever axis the drag covers more of; a tie goes to X.
        var alongX = MathF.Abs(end.X - start.X) >= MathF.Abs(end.Z - start.Z);
        // Rounding to whole metres before doubling makes small pointer moves give the same key, so
        // the plan is reused. Start X 10.4 and end X 20.6 give from 20, to 42 and 11 rows.
        var crossing = (int)MathF.Round(alongX ? start.Z : start.X) * 2;
        var from = (int)MathF.Round(alongX ? start.X : start.Z) * 2;
        var to = (int)MathF.Round(alongX ? end.X : end.Z) * 2;
        var lo = Math.Min(from, to);
        var hi = Math.Max(from, to);
        var rows = (hi - lo) / 2;
        var key = (alongX, crossing, lo, hi, kind);
        var stamp = CityWorldStamp;
        // A plan is reused only when both the key and the world stamp match; a change in any store
        // forces a new draft.
        if (hand.Plan is { } last && last.Key == key && last.Stamp == stamp)
            return last;
        var plan = new CityBridgePlan { Key = key, Stamp = stamp };
        plan.Reason = CityDraftBridge(plan, kind, alongX, crossing, lo, rows);
        return plan;
    }

    /// <summary>
    /// Drafts the parts of a bridge or tunnel over rows of one metre, each sampled at its centre
    /// line: the ground, the lowest ground across the 16-stud width, the water surface and the
    /// river bed, and whether a road or track runs underneath. A bridge deck starts and ends on
    /// the ground, climbs at most one plate a row and clears water by a metre and roads by 2.4
    /// metres. Returns why it cannot be made, or null.
    /// </summary>
    private string? CityDraftBridge(CityBridgePlan plan, CityBridgeKind kind, bool alongX, int crossing, int lo, int rows)
    {
        if (rows < 4) return "Sleep een langere brug: minstens 4 meter.";
        if (rows > 160) return "Deze brug is te lang. Maak hem korter.";
        var landscape = World.Landscape;
        var land = new float[rows];
        var lowest = new float[rows];
        var water = new float[rows];
        var bed = new float[rows];
        var under = new bool[rows];
        var across = crossing * 0.5f;
        for (var row = 0; row < rows; row++)
        {
            var along = lo * 0.5f + row + 0.5f;
            float X(float a, float c) => alongX ? a : c;
            float Z(float a, float c) => alongX ? c : a;
            land[row] = CityGroundTop(X(along, across), Z(along, across));
            lowest[row] = float.MaxValue;
            for (var offset = -4f; offset <= 4f; offset += 1f)
                lowest[row] = MathF.Min(lowest[row], CityGroundTop(X(along, across + offset), Z(along, across + offset)));
            var cell = landscape?.Cell((int)X(along, across), (int)Z(along, across)) ?? default;
            water[row] = landscape != null && cell.Water > cell.Height ? cell.Water : float.MinValue;
            bed[row] = landscape != null ? MathF.Min(cell.Height, land[row]) : land[row];
            var probe = new Vector3(X(along, across), 0f, Z(along, across));
            under[row] = World.Roads?.Network.RoadAt(probe.X, probe.Z, out _) == true
                || CityRailInTheWay(probe - new Vector3(0.5f, 0f, 0.5f), probe + new Vector3(0.5f, 0f, 0.5f)) != null;
        }
        if (kind == CityBridgeKind.Tunnel)
            return CityDraftTunnel(plan, alongX, crossing, lo, land, lowest, water);

        const byte sub = 0;
        const float offsetY = 0f;
        int PlateOver(float y) => (int)MathF.Ceiling((y - offsetY) / 0.2f - 0.02f);
        var rampA = PlateOver(land[0]);
        var rampB = PlateOver(land[rows - 1]);
        var plates = new int[rows];
        for (var row = 0; row < rows; row++)
        {
            // The highest the deck can climb from either end, one plate a row.
            plates[row] = Math.Min(rampA + row, rampB + (rows - 1 - row));
            var needed = PlateOver(land[row]);
            if (water[row] > float.MinValue) needed = Math.Max(needed, PlateOver(water[row]) + 5);
            if (under[row]) needed = Math.Max(needed, PlateOver(land[row]) + 12);
            if (row > 0 && row < rows - 1 && plates[row] < needed)
                return water[row] > float.MinValue || under[row]
                    ? "Te steil: de brug kan niet hoog genoeg komen boven het water of de weg. Maak hem langer."
                    : "Hier zit de grond in de weg. Kies een andere plek of maak de brug langer.";
        }
        var parts = plan.Parts;
        var feet = new List<int>();
        CityEmitDeck(parts, alongX, crossing, lo, plates, sub, land, offsetY, kind == CityBridgeKind.Piers);
        string? reason = kind switch
        {
            CityBridgeKind.Arch => CityEmitArches(parts, feet, alongX, crossing, lo, plates, sub, land, bed, under, offsetY),
            CityBridgeKind.Stone => CityEmitStoneArches(parts, feet, alongX, crossing, lo, plates, sub, land, bed, under, offsetY),
            _ => null,
        };
        if (kind == CityBridgeKind.Piers)
            CityEmitPiers(parts, feet, alongX, crossing, lo, plates, sub, land, bed, under, offsetY);
        if (reason != null) return reason;
        if (parts.Count > 4096)
            return "Deze brug vraagt te veel onderdelen. Maak hem korter.";
        if (!CityPartsApart(parts))
            return "Deze brug past hier niet. Kies een andere plek of lengte.";
        var low = float.MaxValue;
        foreach (var part in parts)
            low = MathF.Min(low, part.ModelOrigin.Y);
        plan.Bridge = new CityBridge(0, kind, alongX, crossing, lo, sub, plates, feet.ToArray(), 0, parts.Count, low);
        return CityPartsInTheWay(plan);
    }

    /// <summary>What in the way of a draft bridge: a building (hardest, a bridge never cuts
    /// one), then any solid part a bridge could never be placed over, then too many parts
    /// in one chunk or in the whole store (2026-08-03).</summary>
    private string? CityPartsInTheWay(CityBridgePlan plan)
    {
        var parts = plan.Parts;
        var tunnel = plan.Bridge.IsTunnel;
        var perChunk = new Dictionary<(int, int), int>(CellComparer.Instance);
        foreach (var part in parts)
        {
            var (min, max) = part.Bounds;
            // The bounds are shrunk slightly so parts that only touch face to face are not counted
            // as overlapping.
            var inner = min + new Vector3(0.0002f);
            var outer = max - new Vector3(0.0002f);
            if (World.OverlapsRealTown(inner, outer))
                return "Hier staat bebouwing in de weg: een brug kan niet door een gebouw.";
            // A tunnel is the one way under ground: its own portal parts are not in the way,
            // and neither is any generated road it crosses that has not been given up yet
            // (which takes it out, later in the same move). Hand-placed work is still in the
            // way, including a bridge first: a tunnel does not go through that (2026-08-03).
            foreach (var other in World.PartWorld.QueryParts(min, max))
                if (other.Collidable && !World.PartsTerrainSource.IsSceneryPart(other.Id)
                    && (!tunnel || other.Id >= 0) && BrickPartCollision.PartsOverlap(part, other))
                    return World.PartsTerrainSource.IsLandscapePart(other.Id)
                        ? "Hier zit de grond in de weg. Kies een andere plek of maak de brug langer."
                        : "Hier staan al onderdelen in de weg. Kies een vrije plek.";
            // Parts are counted per chunk so that crowding is judged where they land, not over the
            // whole plan.
            var chunkKey = (BrickPartWorld.ChunkOfStud(part.StudX), BrickPartWorld.ChunkOfStud(part.StudZ));
            perChunk[chunkKey] = perChunk.GetValueOrDefault(chunkKey) + 1;
        }
        foreach (var (chunkKey, added) in perChunk)
        {
            plan.BusiestChunk = Math.Max(plan.BusiestChunk, added);
            // A chunk receiving 512 parts or fewer is never queried; only busier chunks are
            // checked against the existing parts, for a total of at most 4096.
            if (added <= 512)
                continue;
            var min = new Vector3(chunkKey.Item1 * 16f, 0, chunkKey.Item2 * 16f);
            var existing = World.PartWorld.QueryParts(min, min + new Vector3(16f, World.Height, 16f)).Count;
            if (existing + added > 4096)
                return "Hier staan al te veel onderdelen dicht bij elkaar.";
        }
        var stats = World.PartWorld.Stats;
        // Removed generated parts count against the same store limit as placed ones.
        if (stats.PlacedParts + stats.RemovedGeneratedParts + parts.Count > RoadEditMaximumCells)
            return "De opslag voor onderdelen is vol: er past geen hele brug meer bij.";
        return null;
    }

    /// <summary>The long way through a mountain: built from the back, because the only parts
    /// that carry a slope have fixed, non-square tops, and a tunnel meets the ground on both
    /// sides or it is not finished (2026-08-03). The far end's refusals are the words, since
    /// the common ones are about where the end stands; hitting rock, a dip under the over-road,
    /// a part in the way.</summary>
    private string? CityDraftTunnel(CityBridgePlan plan, bool alongX, int line, int from,
        float[] land, float[] lowest, float[] water)
    {
        // A plate is 0.2 high, so a height of 1.0 is plate 5.
        int PlateOf(float y) => (int)MathF.Round(y / 0.2f);

        var end = land.Length;
        if (water.Any(level => level > float.MinValue))
            return "Een tunnel gaat niet door water.";
        var rampA = PlateOf(land[0]);
        var rampB = PlateOf(land[end - 1]);
        // The mouth of the tube: where the rock clears the whole tube by enough, end to end.
        var mouthStart = -1;
        var mouthEnd = -1;
        for (var row = 0; row < end; row++)
        {
            // A mouth row needs rock at least CityTubePlates above the higher of the two ramps, so
            // the tube clears the ground at both ends.
            if (PlateOf(lowest[row]) >= Math.Max(rampA, rampB) + CityTubePlates)
            {
                if (mouthStart < 0)
                    mouthStart = row;
                mouthEnd = row;
            }
        }
        // The clearing rows must span at least nine rows, first to last.
        if (mouthStart < 0 || mouthEnd - mouthStart < 8)
            return "Hier is geen berg om doorheen te gaan: de grond moet over 8 meter minstens 5 meter boven de weg uitkomen.";
        // At least two rows of open ground are needed before and after the mouth for the portals
        // to stand on.
        if (mouthStart < 2 || mouthEnd >= end - 2)
            return "Begin en eindig de tunnel een stuk van de berg vandaan, op de grond ervoor.";
        // Every row along the mouth must still clear the whole tube.
        for (var row = mouthStart; row <= mouthEnd; row++)
        {
            if (PlateOf(lowest[row]) < Math.Max(rampA, rampB) + CityTubePlates)
                return "Te weinig berg boven de tunnel: hier zakt de grond te ver in.";
        }
        var mouth = mouthEnd - mouthStart + 1;
        // The slope is at most one plate per row. With rampA 10, rampB 14 and a mouth of 5, the
        // difference 4 equals mouth - 1 and is allowed.
        if (Math.Abs(rampA - rampB) > mouth - 1)
            return "Te steil: het hoogteverschil tussen de twee einden is te groot voor deze tunnel.";
        // Two empty spans either side: a portal below the rock while the rock is still far
        // above it leaves the tunnel floating in that gap, with nothing of it resting on an
        // outside support (2026-08-03). Rows outstretched at the far side are solid under
        // the whole portal.
        var start = mouthStart - 2;
        var tubeRows = mouth + 4;
        var plates = new int[tubeRows];
        for (var row = 0; row < tubeRows; row++)
        {
            // t is clamped so the two rows either side of the mouth keep the ramp height. In the
            // example the plates are 10, 10, 10, 11, 12, 13, 14, 14, 14.
            var t = System.Math.Clamp(row - 2, 0, mouth - 1);
            plates[row] = rampA + (int)MathF.Round((rampB - rampA) * (t / (float)Math.Max(1, mouth - 1)));
        }
        var tubeFrom = from + start * 2;
        var parts = plan.Parts;
        // The tube covers rows 2 to tubeRows - 2; the portals go on the first row and on row
        // tubeRows - 2.
        CityEmitTube(parts, alongX, line, tubeFrom, plates, 2, tubeRows - 2);
        CityEmitPortal(parts, alongX, line, tubeFrom, plates[0]);
        CityEmitPortal(parts, alongX, line, tubeFrom + (tubeRows - 2) * 2, plates[plates.Length - 1]);
        if (parts.Count > 4096)
            return "Deze tunnel vraagt te veel onderdelen. Maak hem korter.";
        if (!CityPartsApart(parts))
            return "Deze tunnel past hier niet. Kies een andere plek of lengte.";
        // The ground before the tube is cut to rampA and the ground after it to rampB, so both
        // approaches meet the portals.
        plan.Cuttings.Add((0, start + 2 - 1, rampA));
        plan.Cuttings.Add((start + tubeRows - 2, end - 1, rampB));
        var lowestStud = float.MaxValue;
        foreach (var part in parts)
            lowestStud = MathF.Min(lowestStud, part.ModelOrigin.Y);
        plan.Bridge = new CityBridge(0, CityBridgeKind.Tunnel, alongX, line, tubeFrom,
            0, plates, [], 0, parts.Count, lowestStud);
        return CityPartsInTheWay(plan);
    }

    /// <summary>The grey tube, by rows. The rows outside the tube get only the deck tiles,
    /// so the rock's own slope can meet them with no gap. Where the plate stays the same for
    /// eight rows, one wide deck with its walls covers the whole run; every other row gets
    /// its own tiles and walls (2026-08-03).</summary>
    private static void CityEmitTube(List<BrickPartPlacement> parts, bool alongX, int line, int from,
        int[] plates, int firstRow, int endRow)
    {
        // The tube is 16 wide across, centred on the line: from line - 8 to line + 7.
        var edge = line - 8;
        var secondWall = edge + 16 - 1;

        void Put(string id, int colour, int along, int across, int plate, bool longAlong)
            => parts.Add(CityPartOn(alongX, id, colour, along, across, plate, 0, longAlong));

        void TileRow(int row)
        {
            var at = from + row * 2;
            Put("69729", CityDeckColour, at, edge, plates[row], false);
            Put("69729", CityDeckColour, at, edge + 6, plates[row], false);
            Put("87079", CityDeckColour, at, edge + 12, plates[row], false);
        }

        // Outstretched studs run as part of the tube to either side, for as far as the entry
        // and the exit run into the rock: the rock's slope then meets the deck exposed at its
        // own level, with nothing of the tube extending upward to be left behind where the
        // rock has fallen away (2026-08-05).
        for (var row = 0; row < firstRow; row++)
            TileRow(row);
        for (var row = endRow; row < plates.Length; row++)
            TileRow(row);
        var row0 = firstRow;
        // Runs of eight or more rows at one plate get the wide pieces and advance eight rows. The
        // rest of such a run is handled on the next pass, as a new run.
        while (row0 < endRow)
        {
            var run = 1;
            while (row0 + run < endRow && plates[row0 + run] == plates[row0])
                run++;
            var at = from + row0 * 2;
            var plate = plates[row0];
            if (run >= 8)
            {
                // A run of one plate: a wide deck with the walls on both sides and the roof
                // over it, for eight rows at once.
                Put("48288", CityDeckColour, at, edge, plate, true);
                Put("48288", CityDeckColour, at, edge + 8, plate, true);
                foreach (var wall in new[] { edge, secondWall })
                {
                    Put("3754", CityPierColour, at, wall, plate + 1, true);
                    Put("3754", CityPierColour, at + 6, wall, plate + 1, true);
                    Put("88393", CityPierColour, at + 12, wall, plate + 1, true);
                    Put("88393", CityPierColour, at + 14, wall, plate + 1, true);
                    Put("2465", CityPierColour, at, wall, plate + 16, true);
                    Put("2465", CityPierColour, at, wall, plate + 19, true);
                }
                Put("92438", CityPierColour, at, edge, plate + 21 + 1, true);
                Put("92438", CityPierColour, at, edge + 8, plate + 21 + 1, true);
                row0 += 8;
                continue;
            }
            // Rows on a slope, or in runs shorter than eight, each get their own tiles, walls and
            // roof.
            TileRow(row0);
            foreach (var wall in new[] { edge, secondWall })
            {
                Put("88393", CityPierColour, at, wall, plate + 1, true);
                Put("3245a", CityPierColour, at, wall, plate + 16, true);
            }
            Put("4282", CityPierColour, at, edge, plate + 21 + 1, false);
            row0++;
        }
    }
}
