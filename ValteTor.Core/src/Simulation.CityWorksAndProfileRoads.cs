/*
 * Keeps the city builder's rail lines, bridges and profile roads in step with the world, the
 * pointer, commands and save files. After land changes, rail joints near the changed regions drop
 * onto the ground unless they rest on a deck. Picking, erasing and selecting all go through
 * CityPickWorks, and commands only switch tool state on _city and the works hand. Saved lines are
 * buffered in the pending lists until FinishCityWorksLoad rebuilds the works. The road tool snaps
 * the pointer, builds a ghost in _city.Ghost from the flattened path in _city.RoadPath, and
 * CityLayRoad turns a valid ghost into one undoable action.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// For a line with Count pieces there are Count + 1 joints: joint 0 is Start and joint i is the
    /// end B of piece i - 1, matching the indexing of JointY. A joint is touched when its 16-metre
    /// region is within one region of a changed one on both axes; for example X = -3 gives floor(-3
    /// / 16) = -1, which touches regions 0, -1 and -2.
    /// </summary>
    private void CityRailsFollowLand(IReadOnlyCollection<(int X, int Z)> regions)
    {
        CityWorks? works = World.Works;
        if (works == null || works.Lines.Count == 0 || World.Landscape == null) return;
        List<CityRailLine>? moved = null;
        foreach (CityRailLine line in works.Lines)
        {
            // The height array is copied from JointY only when the first joint actually moves, so
            // lines with no change never allocate or get replaced.
            float[]? heights = null;
            for (int i = 0; i <= line.Count; i++)
            {
                Vector2 at = i == 0 ? line.Start : line.Pieces[i - 1].B;
                int cx = (int)MathF.Floor(at.X / 16f), cz = (int)MathF.Floor(at.Y / 16f);
                bool touched = false;
                foreach ((int x, int z) in regions)
                {
                    if (Math.Abs(x - cx) <= 1 && Math.Abs(z - cz) <= 1) { touched = true; break; }
                }
                if (!touched) continue;
                float? deck = works.DeckAt(at.X, at.Y);
                // A joint resting on a deck keeps its height while the deck lies within
                // CityRailDeckStep of it. A joint that is off any deck, or too far from it, falls
                // through to the ground test.
                if (deck.HasValue && MathF.Abs(deck.Value - line.JointY[i]) <= CityRailDeckStep) continue;
                float ground = CityGroundTop(at.X, at.Y);
                // Differences of 0.01 or less are ignored, so rounding noise does not rebuild a
                // line.
                if (MathF.Abs(ground - line.JointY[i]) > 0.01f) (heights ??= line.JointY.ToArray())[i] = ground;
            }
            // Changed lines are collected and only handed to works.Put after the loop has finished
            // walking works.Lines.
            if (heights != null) (moved ??= new List<CityRailLine>()).Add(line.WithHeights(heights));
        }
        if (moved != null)
            foreach (CityRailLine line in moved) works.Put(line);
    }

    /// <summary>What the construction hand is pointing at: a rail on the ground or a deck above it.</summary>
    bool CityPickWorks(out string kind, out int id)
    {
        // Outputs start empty so that a false return always leaves kind as "" and id as 0.
        kind = "";
        id = 0;
        CityBuilderState s = _city;
        CityWorks? works = World.Works;
        if (works == null || !s.HasPointer || works.Empty) return false;
        s.Camera.PointerRay(s.PointerX, s.PointerY, s.PointerAspect, s.PointerFov, out Vector3 origin, out Vector3 dir);
        // A rail within 3.5 metres of the rail pointer wins over every bridge.
        if (CityRailPointer(out Vector3 point))
        {
            CityRailLine? line = works.LineNear(point.X, point.Z, 3.5f);
            if (line != null) { kind = "rail"; id = line.Id; return true; }
        }
        // Tunnels are matched on the ground instead of by ray, and the first match returns at
        // once. A tunnel is hit when the pointer lies within 6 metres sideways and within 5 metres
        // of either end, where From and To are halved before comparing.
        float best = float.MaxValue;
        foreach (CityBridge bridge in works.Bridges)
        {
            if (bridge.IsTunnel)
            {
                if (!CityPointerGround(out Vector3 g) || bridge.Sideways(g.X, g.Z) >= 6f) continue;
                float along = bridge.AlongX ? g.X : g.Z;
                if (MathF.Abs(along - bridge.From * 0.5f) >= 5f && MathF.Abs(along - bridge.To * 0.5f) >= 5f) continue;
                kind = "bridge";
                id = bridge.Id;
                return true;
            }
            (Vector3 min, Vector3 max) = bridge.Box;
            // Other bridges are hit by the pointer ray against their box, and the nearest hit
            // distance t wins.
            if (CityRayBox(origin, dir, min, max, out float t, out _) && t < best)
            {
                best = t;
                kind = "bridge";
                id = bridge.Id;
            }
        }
        // True only when one of the branches above set kind.
        return kind.Length > 0;
    }

    bool CityEraseWorks()
    {
        if (!CityPickWorks(out string kind, out int id)) return false;
        // Any kind other than "bridge" is treated as a rail id.
        if (kind == "bridge") CityRemoveBridge(id); else CityRemoveRail(id);
        return true;
    }

    bool CitySelectWorks()
    {
        if (!CityPickWorks(out string kind, out int id)) return false;
        _city.Selection = new CitySelection(kind, id, kind, kind == "bridge" ? "Brug" : "Spoorlijn");
        return true;
    }

    /// <summary>
    /// Builds an outline ghost around the selected bridge or rail. A bridge is placed at its Centre
    /// and a rail line at the middle of its box; a stale selection whose id no longer exists yields
    /// null.
    /// </summary>
    CityGhost? CityWorksSelectionGhost()
    {
        if (!_city.Selection.HasValue || World.Works == null) return null;
        CitySelection s = _city.Selection.Value;
        if (s.Kind == "bridge" && World.Works.FindBridge(s.Id) is { } bridge)
        {
            (Vector3 min, Vector3 max) = bridge.Box;
            return new CityGhost("selection", s.Name, true, "", 0, bridge.Centre, min, max);
        }
        if (s.Kind == "rail" && World.Works.TryGetLine(s.Id, out CityRailLine? line))
        {
            (Vector3 min, Vector3 max) = line.Box;
            return new CityGhost("selection", s.Name, true, "", 0, (min + max) * 0.5f, min, max);
        }
        return null;
    }

    string? CityRailInTheWay(Vector3 min, Vector3 max)
    {
        // `!= true` also covers a world without works, which counts as no rail in the way.
        if (World.Works?.RailIn(min, max, 2f) != true) return null;
        return "Hier ligt spoor. Kies een andere plek of haal het spoor eerst weg.";
    }

    /// <summary>
    /// Returns false for an unknown verb or argument and leaves the state unchanged in that case.
    /// </summary>
    bool CityWorksCommand(string verb, string argument)
    {
        CityBuilderState s = _city;
        CityWorksHand hand = CityHand;
        switch (verb)
        {
            case "bridge":
                if (argument is not ("piers" or "arch" or "stone" or "tunnel")) return false;
                // The hand is cancelled only when coming from another tool, so switching bridge
                // kinds keeps the bridge tool. The current plan is always dropped, and unknown
                // arguments were already rejected, so the default arm means "piers".
                if (s.Tool != "bridge") CityCancelHand();
                s.Tool = "bridge";
                s.Subtool = argument;
                hand.Plan = null;
                s.Selection = null;
                hand.Kind = argument switch
                {
                    "arch" => CityBridgeKind.Arch,
                    "stone" => CityBridgeKind.Stone,
                    "tunnel" => CityBridgeKind.Tunnel,
                    _ => CityBridgeKind.Piers,
                };
                return true;
            case "readybridge":
                // A ready bridge must pass both checks: it is a ready-bridge name and the world
                // knows bounds for the model. Otherwise only a message is set.
                if (!CityIsReadyBridge(argument) || !World.TryGetRealTownModelBounds(argument, out _, out _))
                {
                    s.Message = "Dit model is niet beschikbaar.";
                    return false;
                }
                CityCancelHand();
                s.Tool = "readybridge";
                s.Subtool = argument;
                s.Model = argument;
                s.Selection = null;
                return true;
            case "rail":
                if (argument is not ("lay" or "train")) return false;
                // Within the rail tool, switching between "lay" and "train" stops the running
                // works action instead of cancelling the whole hand.
                if (s.Tool != "rail") CityCancelHand();
                else if (hand.RailMode != argument) CityWorksStop();
                s.Tool = "rail";
                s.Subtool = argument;
                hand.RailMode = argument;
                s.Selection = null;
                return true;
            case "train":
                // Only names listed in CityTrainModels are accepted. Choosing a train always stops
                // the current works action, even when train mode was already active.
                if (Array.IndexOf(CityTrainModels, argument) < 0) return false;
                hand.TrainModel = argument;
                if (s.Tool != "rail") CityCancelHand();
                s.Tool = "rail";
                s.Subtool = "train";
                hand.RailMode = "train";
                CityWorksStop();
                s.Selection = null;
                return true;
            default:
                return false;
        }
    }

    void WriteCityWorksLines(List<string> lines)
    {
        CityWorks? works = World.Works;
        if (works == null) return;
        foreach (CityBridge bridge in works.Bridges)
            lines.Add("cityBridge=" + bridge.SaveText());
        foreach (CityRailLine line in works.Lines)
            lines.Add("cityRail=" + line.SaveText(works.Trains.GetValueOrDefault(line.Id)));
    }

    bool ReadCityWorksLine(string key, string value)
    {
        // Keys are compared in lower case here. Any recognised key returns true even when its
        // value is dropped, so the caller counts it as handled.
        if (key is not ("citybridge" or "cityrail")) return false;
        if (value == null) return true;
        if (key == "citybridge")
        {
            // At most 64 bridges are kept and a repeated id is ignored, so the first entry with an
            // id wins.
            if (_pendingCityBridges.Count < 64)
            {
                CityBridge? bridge = CityBridge.Parse(value);
                if (bridge != null && _pendingCityBridges.TrueForAll(b => b.Id != bridge.Id))
                    _pendingCityBridges.Add(bridge);
            }
            return true;
        }
        if (_pendingCityRails.Count < 64)
        {
            CityRailLine? line = CityRailLine.Parse(value, out string model, out float at, out int direction);
            // Rails follow the same 64-entry and first-id rules, and also stop once the pieces of
            // all kept lines would pass 2048 in total. For example, with 2000 pieces already
            // buffered, a 50-piece line is refused.
            if (line != null && _pendingCityRails.TrueForAll(r => r.Item1.Id != line.Id)
                && _pendingCityRails.Sum(r => r.Item1.Count) + line.Count <= 2048)
                _pendingCityRails.Add((line, model, at, direction));
        }
        return true;
    }

    void FinishCityWorksLoad()
    {
        // Existing works are cleared even when the file held none, so a load never keeps works
        // from before it.
        World.Works?.Clear();
        if (_pendingCityBridges.Count + _pendingCityRails.Count == 0) return;
        CityWorks works = CityEnsureWorks();
        foreach (CityBridge bridge in _pendingCityBridges)
        {
            works.Add(bridge);
            // CityTunnelChanged runs once for each loaded bridge, right after it is added.
            CityTunnelChanged(bridge);
        }
        foreach ((CityRailLine line, string model, float at, int direction) in _pendingCityRails)
        {
            works.Put(line);
            CityTrain? train = CityMakeTrain(model);
            // The line is kept even when its train cannot be made or does not fit; only the train
            // is left out.
            if (train != null && CityWorks.Fits(line, train))
            {
                train.At = at;
                train.Direction = direction;
                works.PutTrain(line.Id, train);
            }
        }
        // The buffers are emptied so a later load starts fresh.
        _pendingCityBridges.Clear();
        _pendingCityRails.Clear();
    }

    /// <summary>
    /// Studs are half a metre, and this returns the centre of the stud holding the value. For
    /// example 3.3 gives floor(6.6) = 6 and then 6.5 * 0.5 = 3.25, while -0.2 gives -1 and then
    /// -0.25.
    /// </summary>
    static float CityStudMiddle(float metres) => (MathF.Floor(metres * 2f) + 0.5f) * 0.5f;

    /// <summary>
    /// Stud index in half metres: 3.3 gives 6 and -0.2 gives -1.
    /// </summary>
    static int CityStud(float metres) => (int)MathF.Floor(metres * 2f);

    string CityRoadKindText => _city.RoadRing ? "rotonde" : _city.RoadKind switch
    {
        CityRoadKind.Avenue => "grote weg",
        CityRoadKind.Country => "landweg",
        _ => "straat",
    };

    /// <summary>
    /// Half of the first profile value for the current road kind, or 0 when no kind is set or _city
    /// is null.
    /// </summary>
    public float CityRoadPathRoad =>
        _city?.RoadKind is CityRoadKind kind ? CityRoadNetwork.Profile(kind, false).Item1 * 0.5f : 0f;

    bool CityRoadCommand(string verb, string argument, int value)
    {
        CityBuilderState s = _city;
        switch (verb)
        {
            case "road":
                if (argument == "ring")
                {
                    // Picking the ring while the road tool is active stops the road in progress; a
                    // ring is always a Street.
                    if (s.Tool != "road") CityCancelHand();
                    else CityRoadStop(s);
                    s.Tool = "road";
                    s.Subtool = "ring";
                    s.RoadKind = CityRoadKind.Street;
                    s.RoadRing = true;
                    s.Selection = null;
                    return true;
                }
                if (!CityRoadNames.TryParse(argument, out CityRoadKind kind)) return false;
                // A plain kind change within the road tool keeps any road in progress, so its next
                // piece uses the new kind.
                if (s.Tool != "road") CityCancelHand();
                s.Tool = "road";
                s.Subtool = argument;
                s.RoadKind = kind;
                s.RoadRing = false;
                s.Selection = null;
                return true;
            case "plaza":
                if (!CityRoadNames.TryParse(argument, out CityPlazaKind plaza)) return false;
                CityCancelHand();
                s.Tool = "plaza";
                s.Subtool = "plaza-" + argument;
                s.PlazaKind = plaza;
                s.Selection = null;
                return true;
            case "lotpaving":
                s.LotPaving = value != 0;
                return true;
            case "roadgreen":
                s.RoadGreen = value != 0;
                return true;
            case "roaddecor":
                s.RoadDecor = value != 0;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// A point that snaps onto an existing road moves to the nearest stud centre. Otherwise it goes
    /// to the cell centre shifted by a quarter metre. Y is passed through unchanged.
    /// </summary>
    Vector3 CityRoadPoint(Vector3 point, out bool onRoad)
    {
        onRoad = World.Roads.Snap(new Vector2(point.X, point.Z), out Vector2 snapped);
        if (!onRoad) return new Vector3(CityCellCentre(point.X) + 0.25f, point.Y, CityCellCentre(point.Z) + 0.25f);
        return new Vector3(CityStudMiddle(snapped.X), point.Y, CityStudMiddle(snapped.Y));
    }

    /// <summary>
    /// Tries the snaps in a fixed order: square to an existing road, then along the direction from
    /// start to CityRoadEnd's result, then any road point. When none of them hits, it falls back to
    /// CityRoadEnd's result itself.
    /// </summary>
    Vector3 CityStraightEnd(Vector3 start, Vector3 point, out bool onRoad)
    {
        Vector3 end = CityRoadEnd(start, point);
        Vector2 from = new(start.X, start.Z);
        Vector2 along = new Vector2(end.X, end.Z) - from;
        if (World.Roads.SnapSquare(from, new Vector2(point.X, point.Z), out Vector2 square))
        {
            onRoad = true;
            return new Vector3(CityStudMiddle(square.X), point.Y, CityStudMiddle(square.Y));
        }
        // The along snap needs a direction longer than 0.1 metre (squared 0.01), because a zero
        // vector cannot be normalised.
        if (along.LengthSquared() > 0.01f && World.Roads.SnapAlong(from, Vector2.Normalize(along), new Vector2(point.X, point.Z), out Vector2 onLine))
        {
            onRoad = true;
            return new Vector3(CityStudMiddle(onLine.X), point.Y, CityStudMiddle(onLine.Y));
        }
        Vector3 snapped = CityRoadPoint(point, out onRoad);
        return onRoad ? snapped : end;
    }

    void CityProfileRoadTool(in CityFrameInput input)
    {
        CityBuilderState s = _city;
        bool hit = CityPointerGround(out Vector3 ground);
        if (s.RoadRing)
        {
            if (!hit) return;
            // A ring is centred on the cell centre plus a quarter metre and ignores road snapping.
            Vector3 centre = new(CityCellCentre(ground.X) + 0.25f, ground.Y, CityCellCentre(ground.Z) + 0.25f);
            s.Ghost = CityRingGhost(centre);
            if (input.Tap) CityPlaceRing(centre);
            return;
        }
        Vector3 point = hit ? CityRoadPoint(ground, out _) : default;
        if (s.RoadStart is { } start)
        {
            // When the pointer leaves the ground, RoadEnd keeps its last value and the ghost keeps
            // following it.
            if (hit)
            {
                bool onRoad;
                s.RoadEnd = s.RoadCurve ? CityRoadPoint(ground, out onRoad) : CityStraightEnd(start, ground, out onRoad);
                // The end also counts as on a road when the terrain reports a closed road at the
                // 2-metre cell. For example X = 5.3 gives floor(2.65) * 2 = 4.
                s.RoadEndsOnRoad = onRoad || World.PartsTerrainSource.RoadClosed((int)MathF.Floor(s.RoadEnd.X / 2f) * 2, (int)MathF.Floor(s.RoadEnd.Z / 2f) * 2);
            }
            s.Ghost = CityProfileRoadGhost(start, s.RoadEnd);
        }
        else if (hit)
        {
            s.Ghost = CityProfileRoadGhost(point, point);
        }
        if (input.Tap && hit)
            CityRoadStep(!s.RoadStart.HasValue || s.RoadCurve && !s.RoadBend.HasValue ? point : s.RoadEnd);
    }

    CityRoad CityRoadRecord(Vector3 start, Vector3? bend, Vector3 end)
    {
        // Coordinates are stored as stud indices and the id is 0. A missing bend is written as 0,
        // 0 with the Line shape.
        return new CityRoad(0, _city.RoadKind.GetValueOrDefault(), bend.HasValue ? CityRoadShape.Curve : CityRoadShape.Line,
            CityStud(start.X), CityStud(start.Z), CityStud(end.X), CityStud(end.Z),
            bend.HasValue ? CityStud(bend.Value.X) : 0, bend.HasValue ? CityStud(bend.Value.Z) : 0, _city.RoadGreen);
    }

    CityGhost CityProfileRoadGhost(Vector3 start, Vector3 end)
    {
        CityBuilderState s = _city;
        CityRoad road = CityRoadRecord(start, s.RoadBend, end);
        s.RoadPath.Clear();
        // A straight road with both ends on one point becomes a single path point, so the ghost
        // covers only that spot.
        if (start.X == end.X && start.Z == end.Z && !s.RoadBend.HasValue)
            s.RoadPath.Add(start);
        else
            foreach (Vector2 p in CityRoadNetwork.Flatten(in road)) s.RoadPath.Add(new Vector3(p.X, start.Y, p.Y));
        CityGhost ghost = CityRoadGhostOver(s.RoadPath, start);
        // The larger axis span is measured in studs. For example a 1100-metre span is 2200 studs,
        // which passes 2048 and makes the ghost invalid. An earlier reason is never replaced.
        if (ghost.Valid && MathF.Max(MathF.Abs(end.X - start.X), MathF.Abs(end.Z - start.Z)) * 2f > 2048f)
        {
            ghost = ghost with { Valid = false, Reason = "Dit is een erg lange weg. Leg hem in stukken." };
        }
        return ghost;
    }

    CityGhost CityRingGhost(Vector3 centre)
    {
        CityBuilderState s = _city;
        // The ring's fourth value, 18, is the same one CityRoadWorks uses; CityLevelRoad halves it
        // when working out the area to level.
        CityRoad ring = new(0, CityRoadKind.Street, CityRoadShape.Ring, CityStud(centre.X), CityStud(centre.Z), 18, 0, 0, 0, false);
        s.RoadPath.Clear();
        foreach (Vector2 p in CityRoadNetwork.Flatten(in ring)) s.RoadPath.Add(new Vector3(p.X, centre.Y, p.Y));
        return CityRoadGhostOver(s.RoadPath, centre);
    }

    /// <summary>Why a road along the line cannot be laid: outside the build area, on water,
    /// through a building or over land the player raised or put there.</summary>
    CityGhost CityRoadGhostOver(List<Vector3> line, Vector3 position)
    {
        CityBuilderState s = _city;
        float margin = CityRoadWidth * 0.5f;
        // The box grows around every path point by half the road width and half a metre above and
        // below the ground there.
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        string? reason = null;
        foreach (Vector3 p in line)
        {
            float ground = CityGroundTop(p.X, p.Z);
            min = Vector3.Min(min, new Vector3(p.X - margin, ground - 0.5f, p.Z - margin));
            max = Vector3.Max(max, new Vector3(p.X + margin, ground + 0.5f, p.Z + margin));
            // With a landscape its build area decides; without one, the point must lie on Earth.
            // Later failing points overwrite the reason, so the last one found is shown.
            if (World.Landscape is { } outside ? !outside.InBuildArea(p.X, p.Z) : World.SpaceBodyAt(p.X, p.Z) != SpaceBody.Earth)
                reason = "Dit ligt buiten je bouwgebied.";
            else if (World.Landscape == null && PartWaterOverlaps(new Vector3(p.X - margin, ground - 0.4f, p.Z - margin),
                                                           new Vector3(p.X + margin, ground + 0.4f, p.Z + margin)))
                reason = "Hier is water. In de LEGO-stad komt een weg alleen op het land.";
        }

        // Buildings are sampled about every 3 metres, with 1 to 64 steps per leg. A 10-metre leg
        // gives 3 steps, sampled at 0, 1/3, 2/3 and the end, in a box from just above the ground
        // up to 2 metres.
        for (int leg = 1; leg < line.Count && reason == null; leg++)
        {
            Vector3 a = line[leg - 1], b = line[leg];
            int steps = Math.Clamp((int)(Vector2.Distance(new Vector2(a.X, a.Z), new Vector2(b.X, b.Z)) / 3f), 1, 64);
            for (int i = 0; i <= steps && reason == null; i++)
            {
                Vector3 p = Vector3.Lerp(a, b, i / (float)steps);
                float ground = CityGroundTop(p.X, p.Z);
                if (World.OverlapsRealTown(new Vector3(p.X - margin, ground + 0.06f, p.Z - margin),
                                           new Vector3(p.X + margin, ground + 2f, p.Z + margin)))
                    reason = "Hier staat een gebouw in de weg. Leg de weg eromheen.";
            }
        }

        reason ??= CityTownLandInWay(line);
        return new CityGhost("road", s.Subtool, reason == null, reason ?? "", 0, position, min, max);
    }

    /// <summary>Whether any of it is land a piece places, not ground that only counts as land.</summary>
    string? CityTownLandInWay(List<Vector3> line)
    {
        // The result is cached on a key built from the part world revision and the doubled point
        // coordinates. The same path over unchanged parts returns the stored reason without
        // sampling again.
        CityBuilderState s = _city;
        if (World.Landscape != null || line.Count < 2) return null;
        long mark = World.PartWorld.Revision;
        foreach (Vector3 p in line) mark = mark * 31 + (long)(p.X * 2) * 1009 + (long)(p.Z * 2);
        if (s.RoadLandKey == mark) return s.RoadLandReason;
        s.RoadLandKey = mark;
        s.RoadLandReason = null;
        for (int leg = 1; leg < line.Count && s.RoadLandReason == null; leg++)
        {
            Vector3 a = line[leg - 1], b = line[leg];
            // Samples every 2 metres, 1 to 256 steps per leg, in 2-metre cells. The break leaves
            // only the inner loop, and the outer condition then stops at the first reason.
            int steps = Math.Clamp((int)(Vector2.Distance(new Vector2(a.X, a.Z), new Vector2(b.X, b.Z)) / 2f), 1, 256);
            for (int i = 0; i <= steps; i++)
            {
                Vector3 p = Vector3.Lerp(a, b, i / (float)steps);
                if (CityTownLandIn((int)MathF.Floor(p.X / 2f), (int)MathF.Floor(p.Z / 2f)).Count > 0)
                {
                    s.RoadLandReason = "Hier ligt iets wat je zelf hebt opgehoogd of neergelegd. Haal dat eerst weg.";
                    break;
                }
            }
        }
        return s.RoadLandReason;
    }

    void CityPlaceProfileRoad()
    {
        CityBuilderState s = _city;
        // Placing needs both a start and a current ghost; an invalid ghost only shows its reason.
        if (s.RoadStart is not { } start || s.Ghost is not { } ghost) return;
        if (!ghost.Valid)
        {
            s.Message = ghost.Reason;
            return;
        }
        Vector3 end = s.RoadEnd;
        CityRoad road = CityRoadRecord(start, s.RoadBend, end);
        // If laying fails, the start, bend and end stay as they were, so the player can try again.
        if (!CityLayRoad(in road)) return;
        if (s.RoadEndsOnRoad)
        {
            CityRoadStop(s);
        }
        else
        {
            // When the road did not end on a road, its end becomes the next start and the road
            // chains on.
            s.RoadStart = s.RoadEnd = end;
            s.RoadBend = null;
            s.RoadChained = true;
            s.Ghost = null;
            s.RoadPath.Clear();
        }
        s.RoadEndsOnRoad = false;
    }

    void CityPlaceRing(Vector3 centre)
    {
        CityBuilderState s = _city;
        if (s.Ghost is not { } ghost) return;
        if (!ghost.Valid)
        {
            s.Message = ghost.Reason;
            return;
        }
        // Rebuilds the same ring as CityRingGhost, so what is laid matches the ghost that was
        // checked.
        CityRoad ring = new(0, CityRoadKind.Street, CityRoadShape.Ring, CityStud(centre.X), CityStud(centre.Z), 18, 0, 0, 0, false);
        CityLayRoad(in ring);
    }

    bool CityLayRoad(in CityRoad road)
    {
        CityBuilderState s = _city;
        List<Vector3> line = new();
        // Flattened at height 0, since the path is only used to clear greenery beside it.
        foreach (Vector2 p in CityRoadNetwork.Flatten(in road)) line.Add(new Vector3(p.X, 0f, p.Y));
        CityProp[] cleared = CityClearGreenAlong(line, CityRoadWidth);
        if (!World.Roads.TryAdd(road, out CityRoad laid, out string? error))
        {
            // If the network refuses the road, the cleared greenery is planted back and the error
            // is shown.
            CityPlantBack(cleared);
            s.Message = error;
            return false;
        }
        // Leveling uses the road the network returned, not the request. The road action is wrapped
        // first with the land undo and then with the cleared greenery, so one undo step restores
        // all three.
        CityLandscapeUndo? land = CityLevelRoad(in laid);
        CityAction action = CityWithGreen(cleared, CityWithLand(land, new CityRoadsAction(new[] { laid }, Array.Empty<CityPlaza>(), true)
        {
            Label = (laid.Shape == CityRoadShape.Ring ? "rotonde" : CityRoadKindText) + " aangelegd"
        }));
        s.Message = CityClearedMessage(cleared.Length);
        if (s.RoadDecor)
        {
            // Props are joined into a second action that keeps the road's label. A skipped count
            // replaces the cleared-greenery message.
            CityProp[] props = CityDecorateRoad(in laid, out int skipped);
            if (props.Length > 0)
                action = new CityBothAction(action, new CityPropsAction(props, Array.Empty<CityProp>())) { Label = action.Label };
            if (skipped > 0)
                s.Message = skipped == 1 ? "Eén lantaarn of boom paste er niet meer bij." : $"{skipped} lantaarns en bomen pasten er niet meer bij.";
        }
        CityPush(action);
        return true;
    }

    CityProp[] CityDecorateRoad(in CityRoad road, out int skipped)
    {
        skipped = 0;
        CityScenery? scenery = World.Scenery;
        CityRoadNetwork.Stroke? stroke = World.Roads.Network.StrokeOf(road.Id);
        // Nothing is decorated without scenery, without a stroke for the road, or when the stroke
        // is shorter than 8 metres.
        if (scenery == null || stroke == null || stroke.Length < 8f) return Array.Empty<CityProp>();
        List<CityProp> added = new();
        int left = 0;

        // Places one prop at distance "at" along the stroke, "from" metres to the left or right of
        // it along the normal (-tangent.Y, tangent.X). The prop is shifted back by nudge on both
        // axes, and every blocked or refused prop is counted.
        void Put(float at, int side, CityPropKind kind, float from, float nudge)
        {
            Vector2 p = stroke.Point(at);
            Vector2 tangent = stroke.Tangent(at);
            Vector2 spot = p + new Vector2(-tangent.Y, tangent.X) * (side * from);
            CityProp prop = CityPropAt(spot.X - nudge, spot.Y - nudge, kind, 1, 0);
            if (CityPropBlocked(in prop) == null && scenery.TryAdd(prop, out CityProp placed, out _))
            {
                added.Add(placed);
                return;
            }
            left++;
        }

        float lampFrom = stroke.HalfRoad + 1f;
        float treeFrom = stroke.HasGreen ? stroke.HalfRoad + 1f : stroke.HalfAll + 1.5f;
        CityPropKind tree = stroke.HasGreen ? CityPropKind.TreePoplar : CityPropKind.TreeRound;
        // Lanterns come every 16 metres starting at 4, with a tree 8 metres after each on both
        // sides, and spots the stroke reports as plain are skipped. For a 40-metre stroke,
        // lanterns go at 4, 20 and 36 and trees at 12 and 28, while 44 falls past 38.
        for (float at = 4f; at < stroke.Length - 2f; at += 16f)
        {
            for (int side = -1; side <= 1; side += 2)
            {
                if (!stroke.IsPlain(at)) Put(at, side, CityPropKind.Lantern, lampFrom, 0.5f);
                if (at + 8f < stroke.Length - 2f && !stroke.IsPlain(at + 8f)) Put(at + 8f, side, tree, treeFrom, 0f);
            }
        }
        skipped = left;
        return added.ToArray();
    }

    CityLandscapeUndo? CityLevelRoad(in CityRoad road)
    {
        CityLandscape? land = World.Landscape;
        if (land == null) return null;
        float half = CityRoadNetwork.HalfWidth(in road, World.CustomLandscape);
        CityLandscapeEdit edit = land.BeginEdit();
        Vector2[] line = CityRoadNetwork.Flatten(in road);
        if (road.Shape == CityRoadShape.Ring)
        {
            // The ring centre is the stud centre, and reach is half of X1 plus the half width plus
            // one metre. The whole square is leveled to the height of the landscape cell at the
            // centre.
            float x = (road.X0 + 0.5f) * 0.5f;
            float z = (road.Z0 + 0.5f) * 0.5f;
            float reach = road.X1 * 0.5f + half + 1f;
            edit.LevelRect(x - reach, z - reach, x + reach, z + reach, land.Cell((int)x, (int)z).Height, null);
        }
        else
        {
            // Other shapes get a road bed along each segment of the flattened path.
            for (int i = 1; i < line.Length; i++)
                edit.RoadBed(line[i - 1].X, line[i - 1].Y, line[i].X, line[i].Y, half);
        }
        World.ApplyLandscape(edit.DirtyRegions);
        CityLandscapeUndo undo = edit.Commit();
        // An edit that changed no region returns null, so the undo action has no land part to
        // wrap.
        return undo.Regions.Count > 0 ? undo : null;
    }
}
