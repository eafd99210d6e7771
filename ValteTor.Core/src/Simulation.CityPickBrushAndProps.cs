/*
 * Runs the city editor's pointer-driven work: a per-frame, time-limited spiral search for a grid
 * spot where the current building ghost fits, picking of buildings and props under the pointer,
 * and brush strokes that reshape terrain, paint water or ground, or scatter and erase props. It
 * also saves and reads the city-goal counters as one pipe-separated line, and builds text reports
 * of the camera focus, progress counts and town incidents. All state lives on `_city` and `World`.
 * While a stroke is held, its edits collect in `city.Stroke`, `StrokeAdded`, `StrokeRemoved` and
 * `StrokeBare`, and `CityEndStroke` turns each of these into one undo action when the button is
 * released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    private void CityFreeStep()
    {
        var city = _city;
        // Carries on only while a ghost exists and is invalid, or while a jump is pending. A null
        // or valid ghost with no jump just hides the hint.
        if (city.Ghost is not { Valid: false } && !city.FreeJumping)
        {
            city.FreeShown = false;
            return;
        }

        // With no bounds for the model there is no footprint to size the grid by, so the hint and
        // any pending jump are dropped.
        if (!World.TryGetRealTownModelBounds(city.Model, out var boundsMin, out var boundsMax))
        {
            city.FreeShown = false;
            city.FreeJumping = false;
            return;
        }

        // The search object is kept across frames so that its cache of tested cells lasts while
        // model, turns and stamp stay the same.
        var search = city.FreeMap ??= new CityFreeSearch();
        long stamp = CityFreeStamp();
        // A change of model, quarter turn (masked to 0..3) or stamp makes every cached verdict
        // stale, so the cache is emptied and the spiral restarts around the ghost.
        if (search.Model != city.Model || search.Turns != (city.Turns & 3) || search.Stamp != stamp)
        {
            var size = boundsMax - boundsMin;
            search.Model = city.Model;
            search.Turns = city.Turns & 3;
            search.Stamp = stamp;
            search.Tried.Clear();
            // The grid step is half the smaller footprint side, rounded up to a multiple of 4 and
            // kept within 8 to 32. A 20-wide side gives ceil(20/8)*4 = 12.
            search.Step = Math.Clamp(MathF.Ceiling(MathF.Min(size.X, size.Z) / 8f) * 4f, 8f, 32f);
            CityFreeCentre(search, city.GhostPoint);
        }
        else if (!city.FreeJumping
                 && MathF.Max(MathF.Abs(city.GhostPoint.X / search.Step - search.CentreX),
                              MathF.Abs(city.GhostPoint.Z / search.Step - search.CentreZ)) > 2f)
        {
            CityFreeCentre(search, city.GhostPoint);
        }

        city.FreeShown = true;
        // The background walk only refreshes already-digested answers. The
        // long spiral exists only after the player explicitly presses the
        // button, so ordinary placement follows the pointer instead of a hill.
        float reach = city.FreeJumping ? CityFreeJumpReach : CityFreeShownReach;
        // A search marked done while its ring still lies inside the jump reach stopped under the
        // smaller shown reach, so it is reopened to walk further out.
        if (city.FreeJumping && search.Done && search.Ring * search.Step <= reach)
        {
            search.Done = false;
        }

        // During a jump that already has spots, no more cells are tested. Otherwise the walk gets
        // 4 ms per frame when jumping and 2 ms when only showing the hint.
        if (!city.FreeJumping || search.Spots.Count <= 0)
        {
            CityFreeAdvance(search, reach, city.FreeJumping ? 4.0 : 2.0);
        }

        if (!city.FreeJumping)
        {
            return;
        }

        // Spots are collected ring by ring from the centre, so the first one is among the nearest.
        // The ghost is pinned there, the pointer position is remembered, and the camera flies to
        // it.
        if (search.Spots.Count > 0)
        {
            var point = search.Spots[0];
            city.FreeJumping = false;
            city.Pinned = point;
            city.GhostPoint = point;
            city.PinHeld = true;
            city.PinX = city.PointerX;
            city.PinY = city.PointerY;
            CityGhostAt(point);
            city.Camera.FlyTo(point);
            city.FreeShown = false;
            city.Message = "Hier past het. Plaatsen zet het neer.";
        }
        else if (search.Done || search.Ring * search.Step > reach)
        {
            city.FreeJumping = false;
            city.Message = "Binnen 1,6 km past dit nergens. Draai het, of kies iets kleiners.";
        }
    }

    /// <summary>
    /// Turns a world point into the spiral's centre cell by rounding point/step. X 150 at step 12
    /// gives 12.5, which `MathF.Round` sends to the even value 12. The walk and the found spots
    /// restart, but `Tried` is left alone.
    /// </summary>
    private static void CityFreeCentre(CityFreeSearch search, Vector3 point)
    {
        search.CentreX = (int)MathF.Round(point.X / search.Step);
        search.CentreZ = (int)MathF.Round(point.Z / search.Step);
        search.Ring = search.Index = 0;
        search.Done = false;
        search.Spots.Clear();
    }

    /// <summary>
    /// Walks a square spiral. Ring 0 is the centre cell; ring r has 8r cells, split into four sides
    /// of 2r. For ring 1, index 0 gives side 0, edge 0, offset (−1,−1); index 3 gives side 1, edge
    /// 1, offset (1,0); index 7 gives side 3, edge 1, offset (−1,0). Together these cover all eight
    /// neighbours.
    /// </summary>
    private void CityFreeAdvance(CityFreeSearch search, float reach, double milliseconds)
    {
        long start = Stopwatch.GetTimestamp();
        // Stops when already done, once the ring radius in world units passes the reach, or at 96
        // stored spots.
        while (!search.Done && search.Ring * search.Step <= reach && search.Spots.Count < 96)
        {
            int ring = search.Ring;
            int side = ring == 0 ? 0 : search.Index / (2 * ring);
            int edge = ring == 0 ? 0 : search.Index % (2 * ring);
            (int dx, int dz) = ring == 0
                ? (0, 0)
                : side switch
                {
                    0 => (-ring + edge, -ring),
                    1 => (ring, -ring + edge),
                    2 => (ring - edge, ring),
                    _ => (-ring, ring - edge)
                };
            // The position moves on before the cell is tested, so the bounds `continue` and the
            // early time-out return both resume at the next cell.
            if (++search.Index >= (ring == 0 ? 1 : 8 * ring)) { search.Index = 0; search.Ring++; }
            int cellX = search.CentreX + dx, cellZ = search.CentreZ + dz;
            float x = cellX * search.Step, z = cellZ * search.Step;
            // Cells whose world corner falls outside the map are skipped without being cached.
            if (x < 0f || z < 0f || x >= World.SizeX || z >= World.SizeZ) continue;
            bool pass;
            // Each cell is built as a ghost at most once per model, turn and stamp. Cached cells
            // cost no time and never trigger the time-out.
            if (!search.Tried.TryGetValue((cellX, cellZ), out pass))
            {
                pass = CityBuildingGhost(search.Model, search.Turns, new Vector3(x, CityGroundTop(x, z), z)).Valid;
                search.Tried[(cellX, cellZ)] = pass;
                // The clock is only read after a fresh test. When it runs out the walk returns
                // without setting `Done`, so the next call continues from here.
                if (Stopwatch.GetElapsedTime(start).TotalMilliseconds >= milliseconds)
                {
                    // The spot is stored before returning because the early return skips the add
                    // below.
                    if (pass) search.Spots.Add(new Vector3(x, CityGroundTop(x, z), z));
                    return;
                }
            }
            if (pass) search.Spots.Add(new Vector3(x, CityGroundTop(x, z), z));
        }
        // Reached only through the loop condition, so hitting the spot cap or the reach also
        // counts as done.
        search.Done = true;
    }

    /// <summary>
    /// Counts goal prefabs plus every placed set whose slot was not recorded as a starter by
    /// `CityMarkStarter`.
    /// </summary>
    public int CityBuiltByPlayer => _cityGoalPrefabs + World.PlacedTownSets.Count(set => !_cityStarterSlots.Contains(set.Slot));
    internal int CityGoalReached { get => _cityGoalReached; }

    /// <summary>
    /// Takes the baselines that later counts are measured against: the slots of the sets already
    /// placed, the scenery count and the number of edited landscape regions.
    /// </summary>
    public void CityMarkStarter()
    {
        foreach (var set in World.PlacedTownSets) _cityStarterSlots.Add(set.Slot);
        _cityBaseProps = World.Scenery?.Count ?? 0;
        _cityBaseLand = World.Landscape?.EditedRegions ?? 0;
    }

    /// <summary>
    /// Writes `cityGoal=reached|prefabs|props|land|` followed by each starter slot and a comma, or
    /// nothing when every counter is zero and no slot is stored. Reached 2, prefabs 5, props 10,
    /// land 0 and slots 1 and 4 give `cityGoal=2|5|10|0|1,4,`, with the slot order following the
    /// collection's enumeration.
    /// </summary>
    private void WriteCityGoalLine(List<string> lines)
    {
        if (_cityGoalReached == 0 && _cityGoalPrefabs == 0 && _cityStarterSlots.Count == 0
            && _cityBaseProps == 0 && _cityBaseLand == 0) return;
        var value = new StringBuilder("cityGoal=");
        Span<int> numbers = stackalloc int[] { _cityGoalReached, _cityGoalPrefabs, _cityBaseProps, _cityBaseLand };
        foreach (int number in (ReadOnlySpan<int>)numbers)
            value.Append(number.ToString(CultureInfo.InvariantCulture)).Append('|');
        foreach (int slot in _cityStarterSlots)
            value.Append(slot.ToString(CultureInfo.InvariantCulture)).Append(',');
        lines.Add(value.ToString());
    }

    /// <summary>
    /// On a parse failure it returns false and leaves `number` unchanged. On success it clamps into
    /// 0..most, so "-3" stores 0.
    /// </summary>
    private static bool CityGoalNumber(string text, int most, ref int number)
    {
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) return false;
        number = Math.Clamp(value, 0, most);
        return true;
    }

    /// <summary>
    /// Reads the fields written by `WriteCityGoalLine`. Text over 4096 characters or with fewer
    /// than five fields is ignored.
    /// </summary>
    private void ReadCityGoalLine(string value)
    {
        var parts = value.Split('|');
        if (value.Length > 4096 || parts.Length < 5) return;
        // If either of the first two counters fails to parse, reading stops. A bad third or fourth
        // field only keeps that counter's old value.
        if (!CityGoalNumber(parts[0], 4096, ref _cityGoalReached)
            || !CityGoalNumber(parts[1], 65536, ref _cityGoalPrefabs)) return;
        CityGoalNumber(parts[2], 32768, ref _cityBaseProps);
        CityGoalNumber(parts[3], 65536, ref _cityBaseLand);
        // The empty entry after the trailing comma and any slot outside 0..4095 are skipped. Slots
        // are added to the existing set rather than replacing it.
        foreach (string text in parts[4].Split(','))
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot) && slot >= 0 && slot < 4096)
                _cityStarterSlots.Add(slot);
    }

    /// <summary>
    /// Appends `|x|y|z` and a newline with at most two decimals in invariant culture, so (1.5, 0,
    /// 12.25) becomes `|1.5|0|12.25`.
    /// </summary>
    internal static void CityAppendPoint(StringBuilder text, Vector3 at)
    {
        Span<float> floats = stackalloc float[] { at.X, at.Y, at.Z };
        foreach (float number in floats)
            text.Append('|').Append(number.ToString("0.##", CultureInfo.InvariantCulture));
        text.Append('\n');
    }

    /// <summary>
    /// Builds a line-based report, or returns "" when the city editor is not open. The `f` line
    /// holds the camera focus in local and then global coordinates with three decimals. The `g`
    /// line holds five counts: built by the player, goals reached, props added and landscape
    /// regions edited since the starter baseline, and placed parts.
    /// </summary>
    public string CityLifeText(float radius)
    {
        var city = _city;
        if (city is not { Open: true }) return "";
        var focus = _city.Camera.Focus;
        var text = new StringBuilder(512);
        // Without a planetary frame, the global position is derived from the local focus alone.
        var global = Planetary?.Legacy.ToGlobalSmooth(focus) ?? PlanetVector.From(focus);
        text.Append('f');
        Span<float> floats = stackalloc float[] { focus.X, focus.Y, focus.Z };
        foreach (float number in floats)
            text.Append('|').Append(number.ToString("0.###", CultureInfo.InvariantCulture));
        text.Append('|').Append(global.X.ToString("0.###", CultureInfo.InvariantCulture))
            .Append('|').Append(global.Y.ToString("0.###", CultureInfo.InvariantCulture))
            .Append('|').Append(global.Z.ToString("0.###", CultureInfo.InvariantCulture)).Append("\ng");
        // The scenery and landscape figures are differences from the `CityMarkStarter` baselines,
        // floored at zero so that removing starter content never shows a negative count.
        Span<int> counts = stackalloc int[] { CityBuiltByPlayer, _cityGoalReached,
            Math.Max(0, (World.Scenery?.Count ?? 0) - _cityBaseProps),
            Math.Max(0, (World.Landscape?.EditedRegions ?? 0) - _cityBaseLand),
            World.PartWorld?.Stats.PlacedParts ?? 0 };
        foreach (int number in counts)
            text.Append('|').Append(number.ToString(CultureInfo.InvariantCulture));
        text.Append('\n');
        // Fire and robbery lines are only written when there is no landscape and the parts layout
        // version is at least 9.
        if (World.Landscape != null || PartsLayoutVersion < 9) return text.ToString();
        foreach (var fire in World.RealTownFires)
        {
            // Each incident is an `a|` line with a kind-prefixed id, the kind, a name and its
            // extra fields, followed by a position from `CityAppendPoint`.
            text.Append("a|fire:").Append(fire.Building.ToString(CultureInfo.InvariantCulture))
                .Append("|fire|").Append(fire.Name).Append('|')
                .Append(World.RealTownBrigadeStage.ToString(CultureInfo.InvariantCulture));
            CityAppendPoint(text, fire.Position);
        }
        if (World.CurrentTownRobbery is { } robbery)
        {
            text.Append("a|robbery:").Append(robbery.Robber.ToString(CultureInfo.InvariantCulture))
                .Append("|robbery|").Append(robbery.Name).Append(robbery.Caught ? "|1|" : "|0|")
                .Append(robbery.Place).Append('|').Append(robbery.Loot);
            CityAppendPoint(text, robbery.At);
        }
        // Story labels are added only for a positive radius around the focus.
        if (radius > 0f)
            World.AppendTownStoryLabels(focus, radius, text);
        return text.ToString();
    }

    /// <summary>
    /// Writes one `id|title` line per mini story, in the plan's order.
    /// </summary>
    public static string CityStoryTitles()
    {
        var text = new StringBuilder(4096);
        foreach (var story in BrickRealTownPlan.MiniStories)
            text.Append(story.Id).Append('|').Append(story.Title).Append('\n');
        return text.ToString();
    }

    /// <summary>
    /// Resolves a building id to its model, quarter turns and world box. Placed sets are looked up
    /// first. Ids that count as placed-set buildings but were not found, and ids outside the plan
    /// array, fail. Plan buildings with an empty model also fail. The outputs are reset first, so a
    /// failure leaves "" and 0 in model and turns.
    /// </summary>
    private bool CityBuildingBox(int building, out string model, out int turns, out Vector3 min, out Vector3 max)
    {
        model = "";
        turns = 0;
        max = min = default;
        if (World.TryGetPlacedTownSet(building, out var set))
        {
            model = set.Model;
            turns = set.QuarterTurns;
            return World.TryGetPlacedTownSetBox(set.Model, set.Position, turns, out min, out max);
        }
        if (World.IsPlacedTownSetBuilding(building) || building < 0 || building >= BrickRealTownPlan.Buildings.Length)
            return false;
        var robuuste = BrickRealTownPlan.Buildings[building];
        model = robuuste.Model;
        turns = robuuste.QuarterTurns;
        return model.Length > 0 && World.TryGetPlacedTownSetBox(model, BrickRealTownPlan.WorldPosition(robuuste), turns, out min, out max);
    }

    /// <summary>
    /// Casts the pointer ray and marches it in pieces of `CityPointerPiece`. With a ground hit the
    /// march ends just 0.5 past the ground point; otherwise it runs to `CityPointerSkyReach`. It
    /// returns the first town hit, or a default value with `Hit` false.
    /// </summary>
    private World.RealTownRayHit CityPointerHit()
    {
        var city = _city;
        _city.Camera.PointerRay(city.PointerX, city.PointerY, city.PointerAspect, city.PointerFov, out var origin, out var direction);
        bool wasHit = CityPointerGround(out var ground);
        float limit = wasHit ? Vector3.Distance(origin, ground) + 0.5f : CityPointerSkyReach;
        float start = 0f;
        // When looking down, the part of the ray higher than `CityPointerAboveGround` above the
        // ground is skipped, at distance (origin height − ground height − that margin) /
        // −direction.Y. Rays flatter than −0.01 are left alone, since dividing by a near-zero
        // slope would push the start far out.
        if (wasHit && direction.Y < -0.01f) start = MathF.Max(0f, (origin.Y - ground.Y - CityPointerAboveGround) / -direction.Y);
        for (float distance = start; distance < limit; distance += CityPointerPiece)
        {
            // The last piece is shortened so the march never tests past the limit.
            var hit = World.RaycastRealTown(origin + direction * distance, direction, MathF.Min(CityPointerPiece, limit - distance));
            if (!hit.Hit) continue;
            return hit;
        }
        return default;
    }

    private bool CityPick(out string kind, out int id, out string model, out Vector3 top)
    {
        kind = model = "";
        id = 0;
        top = default;
        if (!_city.HasPointer) return false;
        var hit = CityPointerHit();
        // Buildings win over props. Placed sets always count, but plan buildings must be at least
        // 2 tall, so low plan pieces fall through to prop picking.
        if (hit.Hit
            && CityBuildingBox(hit.Building, out model, out _, out var box, out var boxMax)
            && (World.IsPlacedTownSetBuilding(hit.Building) || boxMax.Y - box.Y >= 2f))
        {
            kind = World.IsPlacedTownSetBuilding(hit.Building) ? "building" : "town";
            id = hit.Building;
            // The reported point is the centre of the box's top face.
            top = new Vector3((box.X + boxMax.X) * 0.5f, boxMax.Y, (box.Z + boxMax.Z) * 0.5f);
            return true;
        }
        // Props need both a nearby prop and a ground point. Their point is the prop's stud
        // position halved, 2 above the ground under the pointer.
        if (!CityPickProp(out var prop) || !CityPointerGround(out var ground)) return false;
        kind = "prop";
        id = prop.Id;
        model = CityProps.Name(prop.Kind);
        top = new Vector3(prop.StudX * 0.5f, ground.Y + 2f, prop.StudZ * 0.5f);
        return true;
    }

    /// <summary>
    /// Only answers with the select tool while hovering. The result reads `kind|id|model|x|y|z`
    /// with a newline, or "" otherwise.
    /// </summary>
    public string CityPickText()
    {
        if (_city is not { Open: true, Tool: "select", Hovering: true }
            || !CityPick(out string kind, out int id, out string model, out var top)) return "";
        var text = new StringBuilder(64).Append(kind).Append('|').Append(id.ToString(CultureInfo.InvariantCulture)).Append('|').Append(model);
        CityAppendPoint(text, top);
        return text.ToString();
    }

    private void CityBrushTool(in CityFrameInput input, float seconds)
    {
        var city = _city;
        // The preview follows the pointer every frame, held or not. Without a landscape every
        // point counts as inside the build area.
        var touched = CityPointerGround(out var point);
        city.BrushShown = touched;
        if (touched)
        {
            city.BrushPoint = point;
            city.BrushValid = World.Landscape?.InBuildArea(point.X, point.Z) ?? true;
            city.BrushHeight = CitySurfaceAt((int)MathF.Floor(point.X), (int)MathF.Floor(point.Z)).Item2;
        }
        // Releasing ends the stroke. Losing the ground while still held only pauses it, so the
        // pending edits stay in one action.
        if (!input.StrokeHeld) { CityEndStroke(); return; }
        if (!touched) return;
        bool first = !city.Stroking;
        city.StrokeFirst = first;
        // The first frame stores the flatten height from the landscape cell under the start point,
        // so a whole flatten stroke levels to that one height.
        if (first)
        {
            city.Stroking = true;
            city.StrokeClock = 0f;
            city.StrokeLast = point;
            var landscape = World.Landscape;
            if (landscape != null)
                city.StrokeHeight = landscape.Cell((int)MathF.Floor(point.X), (int)MathF.Floor(point.Z)).Height;
        }
        // The first frame applies at once. After that, applications come at most every 0.1 s of
        // simulated time.
        city.StrokeClock -= seconds;
        if (!first && city.StrokeClock > 0f) return;
        city.StrokeClock = 0.1f;
        CityStrokeAt(point);
        // Updated only after applying, so the next trace interpolates from the last point actually
        // edited.
        city.StrokeLast = point;
    }

    private void CityStrokeAt(Vector3 point)
    {
        var city = _city;
        float radius = city.BrushRadius;
        // Prop and erase tools do not touch the landscape edit, and record their changes in the
        // stroke lists instead.
        if (city.Tool == "prop") { CityScatterProps(point); return; }
        if (city.Tool == "erase") { CityEraseProps(point); return; }
        var landscape = World.Landscape;
        // Without a landscape, only the terrain tool has an effect, through the town hill stroke.
        if (landscape == null)
        {
            if (city.Tool == "terrain") CityTownHillStroke(point, city.StrokeFirst);
            return;
        }
        CityLandscapeEdit stroke;
        // One edit object serves the whole stroke and is committed in `CityEndStroke`.
        stroke = city.Stroke ??= landscape.BeginEdit();
        stroke.Square = city.BrushSquare && city.Tool == "terrain";
        // Strength is clamped to 1..3, giving a height step of 0.1, 0.2 or 0.4.
        float step = 0.05f * (1 << Math.Clamp(city.BrushStrength, 1, 3));
        switch (city.Subtool)
        {
            case "raise": stroke.Raise(point.X, point.Z, radius, step); break;
            case "lower": stroke.Lower(point.X, point.Z, radius, step); break;
            case "flatten": stroke.Flatten(point.X, point.Z, radius, city.StrokeHeight); break;
            case "smooth": stroke.Smooth(point.X, point.Z, radius); break;
            // Water and paint subtools are traced along the path since the last application, in
            // steps of half the radius (at least 1), with between 1 and 8 passes. Radius 4 with a
            // move of 5 gives ceil(5/2) = 3 passes, at 1/3, 2/3 and the full way. Starting at pass
            // 1 avoids tracing the previous point again.
            default:
                var previous = city.StrokeLast;
                int passes = Math.Clamp((int)MathF.Ceiling(Vector2.Distance(
                    new Vector2(previous.X, previous.Z), new Vector2(point.X, point.Z)) / MathF.Max(1f, radius * 0.5f)), 1, 8);
                for (int pass = 1; pass <= passes; pass++)
                {
                    var middle = Vector3.Lerp(previous, point, pass / (float)passes);
                    CityTrace(stroke, middle.X, middle.Z, radius);
                }
                break;
        }
        // Dirty regions are applied each time so the edit shows while the stroke is still held.
        World.ApplyLandscape(stroke.DirtyRegions);
    }

    private void CityTrace(CityLandscapeEdit edit, float x, float z, float radius)
    {
        var city = _city;
        switch (city.Subtool)
        {
            case "lake": edit.Lake(x, z, radius); break;
            case "river": edit.River(x, z, radius); break;
            case "sea": edit.Sea(x, z, radius); break;
            case "beach": edit.Beach(x, z, radius); break;
            case "remove": edit.RemoveWater(x, z, radius); break;
            default:
                // Subtools starting with `ground:` paint `city.Ground`. Any other unmatched
                // subtool does nothing.
                if (city.Subtool.StartsWith("ground:", StringComparison.Ordinal))
                    edit.Paint(x, z, radius, city.Ground);
                break;
        }
    }

    /// <summary>
    /// Runs on every frame without a held stroke, so each block is guarded and does nothing when
    /// nothing is pending. Each non-empty kind of change becomes its own undo action.
    /// </summary>
    private void CityEndStroke()
    {
        var city = _city;
        city.Stroking = false;
        var stroke = city.Stroke;
        if (stroke != null)
        {
            city.Stroke = null;
            World.ApplyLandscape(stroke.DirtyRegions);
            // The edit is only pushed when the commit reports changed regions, so a click that
            // altered nothing leaves no undo step.
            var change = stroke.Commit();
            if (change.Regions.Count > 0)
                CityPush(new CityLandAction(change) { Label = city.Tool == "water" ? "water aangepast" : "terrein aangepast" });
        }
        CityEndTownStroke();
        if (city.StrokeBare.Count > 0)
        {
            // The list is copied into the action before it is cleared, so the action keeps its own
            // entries.
            CityPush(new CityForestAction([.. city.StrokeBare]) { Label = "bos weggehaald" });
            city.StrokeBare.Clear();
        }
        if (city.StrokeAdded.Count + city.StrokeRemoved.Count > 0)
        {
            // A stroke that both added and removed props is labelled as adding.
            CityPush(new CityPropsAction([.. city.StrokeAdded], [.. city.StrokeRemoved])
                { Label = city.StrokeAdded.Count > 0 ? "groen neergezet" : "groen weggehaald" });
            city.StrokeAdded.Clear();
            city.StrokeRemoved.Clear();
        }
    }

    /// <summary>
    /// Major is the half-width and Minor the height of a prop's box. Named kinds are matched first;
    /// other kinds whose underlying value is at most 8 get 1.5 and 5, and the rest 0.5 and 0.75.
    /// </summary>
    private static (float Major, float Minor) CityPropSize(CityPropKind kind) => kind switch
    {
        CityPropKind.Bush => (1, 1.5f),
        CityPropKind.RockLarge => (1.25f, 1.5f),
        CityPropKind.Lantern => (0.5f, 3.5f),
        CityPropKind.FenceWood or CityPropKind.FenceWhite or CityPropKind.Hedge or CityPropKind.Bench
            => (1, 1.25f),
        _ when (byte)kind <= 8 => (1.5f, 5f),
        _ => (0.5f, 0.75f)
    };

    /// <summary>
    /// The half-side of the square that must be free of other props before scattering places one.
    /// </summary>
    private static float CityPropSpacing(CityPropKind kind) => kind switch
    {
        CityPropKind.Bush or CityPropKind.RockLarge => 2,
        _ when (byte)kind <= 8 => 3.5f,
        _ => 1
    };

    /// <summary>
    /// Converts world units to studs by doubling and rounding, and masks the turn to 0..3. X 3.3
    /// becomes 7 studs, which reads back as 3.5.
    /// </summary>
    private static CityProp CityPropAt(float x, float z, CityPropKind kind, byte variant, int turn)
        => new(0, kind, variant, (int)MathF.Round(x * 2f), -1, (int)MathF.Round(z * 2f), (byte)(turn & 3));

    /// <summary>
    /// Returns null when the prop may be placed, otherwise the first blocking reason. The checks
    /// run in order: building overlap, carriageway, rail, then the world's own prop rules.
    /// </summary>
    private string CityPropBlocked(in CityProp prop)
    {
        float x = prop.StudX * 0.5f, z = prop.StudZ * 0.5f;
        float ground = CityGroundTop(x, z);
        (float major, float minor) = CityPropSize(prop.Kind);
        if (World.OverlapsRealTown(new Vector3(x - major, ground + 0.06f, z - major), new Vector3(x + major, ground + minor, z + major)))
            return "Hier staat een gebouw. Kies een vrije plek.";
        // The road itself is tarmac, not soil: a peeled-off tree must land
        // beside it rather than on it.
        var roads = World.Roads;
        if (roads is { RoadCount: > 0 } && roads.OnCarriageway(x, z))
            return "Dit staat midden op de weg. Zet het op de stoep of ernaast.";
        if (CityRailInTheWay(new Vector3(x - major, 0f, z - major), new Vector3(x + major, 0f, z + major)) is { } rail) return rail;
        return World.CanAddProp(in prop, out string reason) ? null : reason;
    }

    private CityGhost CityPropGhost(Vector3 point)
    {
        var city = _city;
        var prop = CityPropAt(point.X, point.Z, city.PropKind, city.PropVariant, city.Turns);
        // One reason per state: PropChecked records what the reason says, so
        // a static verdict (in-a-building, on-the-road, road-in-the-way) is
        // worked out once instead of once per frame a placement holds.
        long stamp = (World.Scenery?.Revision ?? 0L) + World.PlacedTownSetRevision + (World.Landscape?.Revision ?? 0L);
        if (city.PropChecked != prop || city.PropCheckedStamp != stamp)
        {
            city.PropChecked = prop;
            city.PropCheckedStamp = stamp;
            city.PropReason = CityPropBlocked(in prop);
        }
        float x = prop.StudX * 0.5f, z = prop.StudZ * 0.5f;
        float ground = CityGroundTop(x, z);
        (float major, float minor) = CityPropSize(prop.Kind);
        // The ghost is valid exactly when no reason is cached, and its box matches the one used by
        // the building check.
        return new CityGhost("prop", CityProps.Name(prop.Kind), city.PropReason == null,
            city.PropReason ?? "", city.Turns & 3, new Vector3(x, ground, z),
            new Vector3(x - major, ground, z - major), new Vector3(x + major, ground + minor, z + major));
    }

    private void CityPlaceProp(Vector3 point)
    {
        var city = _city;
        if (World.Scenery == null) return;
        var prop = CityPropAt(point.X, point.Z, city.PropKind, city.PropVariant, city.Turns);
        if (CityPropBlocked(in prop) is { } reason) { city.Message = reason; return; }
        if (!World.Scenery.TryAdd(prop, out var added, out string error)) { city.Message = error; return; }
        // When an existing prop was being moved, the new prop and the old one form a single
        // action, and the tool returns to select with the new prop selected.
        if (city.MovingProp is { } from)
        {
            // Picking it up and putting it down again is one tidy action, not
            // a second scenery object standing next to where it was picked up.
            city.MovingProp = null;
            city.Tool = "select";
            city.Selection = new CitySelection("prop", added.Id, CityProps.Name(added.Kind), CityProps.Name(added.Kind));
            CityPush(new CityPropsAction([added], [from]) { Label = "groen verplaatst" });
        }
        else
        {
            CityPush(new CityPropsAction([added], []) { Label = "groen neergezet" });
        }
    }

    private void CityScatterProps(Vector3 point)
    {
        var city = _city;
        var scenery = World.Scenery;
        if (scenery == null) return;
        // The random source is created once from the world seed and kept on the city, so it keeps
        // advancing across strokes.
        var random = city.Scatter ??= new Random(World.Seed);
        float radius = city.BrushRadius;
        float spacing = CityPropSpacing(city.PropKind);
        // Strength 1..3 is the most props per application, with four attempts for each.
        int budget = Math.Clamp(city.BrushStrength, 1, 3);
        for (int attempt = budget * 4; attempt > 0 && budget > 0; attempt--)
        {
            float angle = random.NextSingle() * MathF.Tau;
            // The square root of a uniform value spreads points evenly over the disc instead of
            // bunching them at the centre.
            float distance = MathF.Sqrt(random.NextSingle()) * radius;
            float x = point.X + MathF.Cos(angle) * distance, z = point.Z + MathF.Sin(angle) * distance;
            // Any prop within the spacing square rejects the attempt, so dense spots use up
            // attempts without adding.
            if (scenery.Query(new Vector2(x - spacing, z - spacing), new Vector2(x + spacing, z + spacing)).Count > 0) continue;
            // Trees other than bushes get a random variant 0..2; everything else keeps the chosen
            // variant.
            byte variant = CityProps.IsTree(city.PropKind) && city.PropKind != CityPropKind.Bush
                ? (byte)random.Next(3) : city.PropVariant;
            var prop = CityPropAt(x, z, city.PropKind, variant, random.Next(4));
            if (CityPropBlocked(in prop) is { } || !scenery.TryAdd(prop, out var added, out _)) continue;
            city.StrokeAdded.Add(added);
            budget--;
        }
    }

    private void CityEraseProps(Vector3 point)
    {
        var city = _city;
        float radius = city.BrushRadius;
        // Clearing is not a separate tool: the forest you peel off sits on the
        // very ground you are about to decorate, so erase does this too. What
        // the air no longer hides is bare soil you can plant straight back —
        // still real ground, which is why the action remembers it for undo.
        var landscape = World.Landscape;
        if (landscape != null)
        {
            int before = city.StrokeBare.Count;
            // Cleared forest cells are added to `StrokeBare` for the whole stroke. When it grows,
            // the full accumulated list is re-applied.
            landscape.ClearForest(point.X, point.Z, radius, city.StrokeBare);
            if (city.StrokeBare.Count > before) World.ApplyLandscape(city.StrokeBare);
        }
        var scenery = World.Scenery;
        if (scenery == null || scenery.Count <= 0) return;
        // The square query is narrowed to the brush circle. Only props that were actually removed
        // are recorded for undo.
        foreach (var prop in scenery.Query(new Vector2(point.X - radius, point.Z - radius),
                     new Vector2(point.X + radius, point.Z + radius)))
        {
            float dx = prop.StudX * 0.5f - point.X, dz = prop.StudZ * 0.5f - point.Z;
            if (dx * dx + dz * dz > radius * radius || !scenery.Remove(prop.Id)) continue;
            city.StrokeRemoved.Add(prop);
        }
    }

    /// <summary>
    /// Finds the prop nearest the ground point within 2 units, comparing squared distances against
    /// 4. A later candidate at an equal distance replaces an earlier one because only strictly
    /// greater distances are skipped.
    /// </summary>
    private bool CityPickProp(out CityProp prop)
    {
        prop = default;
        var scenery = World.Scenery;
        if (scenery == null || scenery.Count <= 0 || !CityPointerGround(out var point)) return false;
        float best = 4f;
        bool found = false;
        foreach (var candidate in scenery.Query(new Vector2(point.X - 2, point.Z - 2), new Vector2(point.X + 2, point.Z + 2)))
        {
            float dx = candidate.StudX * 0.5f - point.X, dz = candidate.StudZ * 0.5f - point.Z;
            float distanceSquared = dx * dx + dz * dz;
            if (distanceSquared > best) continue;
            best = distanceSquared;
            prop = candidate;
            found = true;
        }
        return found;
    }

    /// <summary>
    /// Builds the selection outline for an existing prop. It is always valid and uses the prop's
    /// own turn instead of the tool's.
    /// </summary>
    private CityGhost CitySelectedPropGhost(in CityProp prop)
    {
        float x = prop.StudX * 0.5f, z = prop.StudZ * 0.5f, ground = CityGroundTop(x, z);
        (float major, float minor) = CityPropSize(prop.Kind);
        return new CityGhost("selection", CityProps.Name(prop.Kind), true, "", prop.Turn, new Vector3(x, ground, z),
            new Vector3(x - major, ground, z - major), new Vector3(x + major, ground + minor, z + major));
    }
}
