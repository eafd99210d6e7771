/*
 * Runs the city rail tool. Each frame, CityRailTool reads the pointer, preferring a bridge deck
 * the pointer ray meets before the ground, and shows a ghost. A click goes to CityRailStep, which
 * either fixes a start through CityRailBegin or lays the line through CityPlaceRail. Planning runs
 * through CityPlanRail, which caches on start, heading, line, target and world stamp;
 * CityDraftRail then picks piece kinds and joint heights, and CityCheckRail walks the result for
 * obstacles. The hand state (RailStart, RailEnd, RailLine, RailHeading, RailPlan, Path) is shared
 * by these methods, reset at begin and after each placement, so the next piece continues from the
 * new end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Rail tool. A new line starts at a point and then follows the cursor.
    /// While it is only a gap, its shape is planned from the same rules that
    /// build it. A plan that fails says why and builds nothing. Clicking close to
    /// the start again ends the line.
    /// </summary>
    private void CityRailTool(in CityFrameInput input)
    {
        var state = _city;
        var hand = CityHand;
        var pointing = CityRailPointer(out var point);
        // In train mode no rail is planned. The path is cleared, the line within 4 m of the
        // pointer is looked up, and the ghost shows whether a train of the hand's model may go on
        // it. A tap then either reports the reason or puts the train.
        if (hand.RailMode == "train")
        {
            hand.Path.Clear();
            if (!pointing) return;
            var line = World.Works?.LineNear(point.X, point.Z, 4f);
            var reason = line is null ? "Klik op een spoorlijn om er een trein op te zetten." : CityTrainReason(line, hand.TrainModel);
            state.Ghost = new CityGhost("rail", "trein", reason is null, reason ?? "", 0, point,
                point - new Vector3(3f, 0.2f, 3f), point + new Vector3(3f, 2.5f, 3f));
            if (input.Tap)
            {
                if (reason is not null) state.Message = reason;
                else CityPutTrain(line!, hand.TrainModel);
            }
            return;
        }
        // While a start is fixed, the end follows the pointer. When the pointer is off the ground
        // the last end is kept, so the ghost and its plan stay shown instead of vanishing.
        if (hand.RailStart is { } start)
        {
            if (pointing) hand.RailEnd = point;
            state.Ghost = CityRailGhost(start, hand.RailEnd);
        }
        else if (pointing)
        {
            hand.Path.Clear();
            // With no start yet, the ghost only shows whether a line may begin here; no plan is
            // made.
            var reason = CityRailStartReason(point);
            state.Ghost = new CityGhost("rail", "spoor", reason is null, reason ?? "", 0, point,
                point - new Vector3(2f, 0.2f, 2f), point + new Vector3(2f, 0.8f, 2f));
        }
        // Taps without a ground or deck point are ignored, so a click that hits nothing never
        // fixes or lays anything.
        if (input.Tap && pointing) CityRailStep(point);
    }

    /// <summary>The ground point the pointer is on, or a bridge deck the pointer ray meets first.</summary>
    private bool CityRailPointer(out Vector3 point)
    {
        var state = _city;
        var ground = CityPointerGround(out point);
        var works = World.Works;
        // Without a pointer or any bridge, the plain ground result stands and no ray is cast.
        if (!state.HasPointer || works is null || works.Bridges is null || works.Bridges.Count == 0) return ground;
        state.Camera.PointerRay(state.PointerX, state.PointerY, state.PointerAspect, state.PointerFov, out var origin, out var direction);
        // The search limit is the ray distance to the ground hit, or the full reach when the
        // ground was missed, so only decks in front of the ground can take the point.
        var nearest = ground ? Vector3.Distance(origin, point) : CityPointerReach;
        foreach (var bridge in works.Bridges)
        {
            // Tunnels never give a pointer point.
            if (bridge.IsTunnel) continue;
            var (low, high) = bridge.Box;
            // Boxes the ray misses, or enters no nearer than the current best, are skipped.
            // Because nearest shrinks on each hit, the closest deck across all bridges wins.
            if (!CityRayBox(origin, direction, low, high, out var enter, out var leave) || enter >= nearest) continue;
            // The deck is searched in half-metre steps. The first sample at or below the deck,
            // plus 0.05, takes the point and ends the search of this bridge.
            for (var step = enter; step <= MathF.Min(leave, nearest); step += 0.5f)
            {
                var sample = origin + direction * step;
                if (bridge.DeckAt(sample.X, sample.Z) is { } deck && sample.Y <= deck + 0.05f)
                {
                    point = new Vector3(sample.X, deck, sample.Z);
                    nearest = step;
                    ground = true;
                    break;
                }
            }
        }
        return ground;
    }

    /// <summary>Slab test.</summary>
    private static bool CityRayBox(Vector3 origin, Vector3 direction, Vector3 low, Vector3 high, out float enter, out float leave)
    {
        // enter starts at zero, so a box wholly behind the origin ends with leave below enter and
        // fails, while a box holding the origin reports enter 0. Example: origin (0,0,0),
        // direction (1,0,0), box x 2..4 with y and z spanning 0: the x slab gives 2..4, y and z
        // are parallel and inside, so enter is 2 and leave is 4.
        enter = 0f;
        leave = float.MaxValue;
        for (var axis = 0; axis < 3; axis++)
        {
            var from = axis == 0 ? origin.X : axis == 1 ? origin.Y : origin.Z;
            var step = axis == 0 ? direction.X : axis == 1 ? direction.Y : direction.Z;
            var a = axis == 0 ? low.X : axis == 1 ? low.Y : low.Z;
            var b = axis == 0 ? high.X : axis == 1 ? high.Y : high.Z;
            // A near-zero direction component crosses no slab plane, so the ray hits only if its
            // origin already lies between the two planes.
            if (MathF.Abs(step) < 1e-6f)
            {
                if (from < a || from > b) return false;
                continue;
            }
            var near = (a - from) / step;
            var far = (b - from) / step;
            // The swap keeps near before far when the direction is negative on this axis.
            if (near > far) (near, far) = (far, near);
            enter = MathF.Max(enter, near);
            leave = MathF.Min(leave, far);
            if (enter > leave) return false;
        }
        return true;
    }

    /// <summary>Why a line cannot start at this point, or null when it can.</summary>
    private string? CityRailStartReason(Vector3 point)
    {
        var landscape = World.Landscape;
        // With a landscape the build area decides; without one, only ground over the Earth body
        // counts.
        if (landscape is not null ? !landscape.InBuildArea(point.X, point.Z)
            : World.SpaceBodyAt(point.X, point.Z) != SpaceBody.Earth) return "Dit ligt buiten je bouwgebied.";
        // A bridge deck is accepted before the water check, which is how a line may start over
        // water.
        if (World.Works?.DeckAt(point.X, point.Z) is not null) return null;
        return World.PartsTerrainSource.HasWater((int)MathF.Floor(point.X), (int)MathF.Floor(point.Z))
            ? "Hier is water. Spoor gaat alleen over een brug over het water."
            : null;
    }

    /// <summary>
    /// The first click fixes where the line goes from; the next click lays the
    /// line to where it was made. A click close to the start ends the line.
    /// </summary>
    private void CityRailStep(Vector3 point)
    {
        var state = _city;
        var hand = CityHand;
        // On the first click, a refused start only sets the message and leaves the hand without a
        // start.
        if (hand.RailStart is not { } start)
        {
            var reason = CityRailStartReason(point);
            if (reason is not null) { state.Message = reason; return; }
            CityRailBegin(point);
            state.Message = "Klik nu op waar het spoor heen moet.";
            return;
        }
        // Distance is measured flat, ignoring height. A click within 3 m of the start ends the
        // tool when a line was already laid or joined; on a fresh start it only asks for a farther
        // point.
        if (Vector2.Distance(new Vector2(start.X, start.Z), new Vector2(point.X, point.Z)) < 3f)
        {
            if (hand.RailLine != 0) CityWorksStop();
            else state.Message = "Kies een punt verder weg.";
            return;
        }
        // The ghost is rebuilt for the clicked point before placing, because CityPlaceRail lays
        // whatever plan and ghost the hand holds.
        hand.RailEnd = point;
        state.Ghost = CityRailGhost(start, point);
        CityPlaceRail();
    }

    /// <summary>
    /// Fixes the start of a line. An end of an existing line within 6 m wins, then a bridge under
    /// the point, then a half-metre grid snap. RailHeading stays -1 only in the last case, leaving
    /// the first piece's direction free.
    /// </summary>
    private void CityRailBegin(Vector3 point)
    {
        var hand = CityHand;
        var works = World.Works;
        hand.RailLine = 0;
        hand.RailHeading = -1;
        hand.RailPlan = null;
        hand.RailEnd = point;
        if (works is not null)
        {
            var clicked = new Vector2(point.X, point.Z);
            CityRailLine? found = null;
            var atEnd = false;
            var best = 6f;
            foreach (var line in works.Lines)
            {
                var toEnd = Vector2.Distance(clicked, line.End);
                var toStart = Vector2.Distance(clicked, line.Start);
                // Ends are compared in order, and a start replaces an equally near end only when
                // strictly closer. Joining at a line's start stores the id negated, which makes
                // placement reverse that line before extending it.
                if (toEnd < best) { best = toEnd; found = line; atEnd = false; }
                if (toStart < best) { best = toStart; found = line; atEnd = true; }
            }
            if (found is not null)
            {
                hand.RailLine = atEnd ? -found.Id : found.Id;
                var joinPoint = atEnd ? found.Start : found.End;
                // Adding 8 modulo 16 turns the start heading round, so the new pieces point away
                // from the line.
                hand.RailHeading = atEnd ? (found.StartHeading + 8) % 16 : found.EndHeading;
                // The join keeps the height of the matching end joint; the line point's Y is the
                // world Z.
                hand.RailStart = new Vector3(joinPoint.X, atEnd ? found.JointY[0] : found.JointY[^1], joinPoint.Y);
                return;
            }
            if (works.BridgeAt(point.X, point.Z) is { } bridge)
            {
                // On a bridge the start is centred across it, with Line in half-metres, and
                // rounded to a whole metre along it; the heading is 0 or 4, following its axis.
                var across = bridge.Line * 0.5f;
                var along = MathF.Round(bridge.AlongX ? point.X : point.Z);
                hand.RailStart = bridge.AlongX ? new Vector3(along, point.Y, across) : new Vector3(across, point.Y, along);
                hand.RailHeading = bridge.AlongX ? 0 : 4;
                hand.RailLine = 0;
                return;
            }
        }
        // Example: a click at (10.3, y, 7.76) starts at (10.5, y, 8.0).
        hand.RailStart = new Vector3(MathF.Round(point.X * 2f) * 0.5f, point.Y, MathF.Round(point.Z * 2f) * 0.5f);
    }

    /// <summary>The ghost of the planned line between start and end, with the path it would follow.</summary>
    private CityGhost CityRailGhost(Vector3 start, Vector3 end)
    {
        var hand = CityHand;
        var plan = CityPlanRail(start, end);
        hand.RailPlan = plan;
        hand.Path.Clear();
        hand.PathWidth = 4f;
        // A refused plan with no candidate shows a straight two-point path and an invalid ghost
        // carrying the reason.
        if (plan.Candidate is null)
        {
            hand.Path.Add(new Vector3(start.X, start.Y + 0.3f, start.Z));
            hand.Path.Add(new Vector3(end.X, end.Y + 0.3f, end.Z));
            return new CityGhost("rail", "spoor", false, plan.Reason, 0, start,
                Vector3.Min(start, end) + new Vector3(-2f, -0.2f, -2f), Vector3.Max(start, end) + new Vector3(2f, 0.8f, 2f));
        }
        var candidate = plan.Candidate;
        var length = candidate.Length;
        // There is one path segment per two metres, clamped to 2..48: a 30 m line gives 15
        // segments and 16 points, and a 200 m line gives 48 segments.
        var samples = Math.Clamp((int)(length / 2f), 2, 48);
        for (var i = 0; i <= samples; i++) hand.Path.Add(candidate.Sample(length * i / samples, out _) + Vector3.UnitY * 0.45f);
        var (low, high) = candidate.Box;
        // A candidate can exist while CityCheckRail refuses the plan, so validity follows Reason,
        // not Candidate.
        return new CityGhost("rail", "spoor", plan.Reason is null, plan.Reason ?? "", 0, (low + high) * 0.5f, low, high);
    }

    /// <summary>
    /// Planning works in whole metres. A plan is kept as long as its start,
    /// heading, target and the world stay the same.
    /// </summary>
    private CityRailPlan CityPlanRail(Vector3 start, Vector3 end)
    {
        var hand = CityHand;
        var startXz = new Vector2(start.X, start.Z);
        // Only the target is rounded; the start is already snapped by CityRailBegin or taken from
        // a line end.
        var target = new Vector2(MathF.Round(end.X), MathF.Round(end.Z));
        // Heading and line id are packed into one int for the key, with the line id scaled by 1000
        // so that small headings of different lines don't collide.
        var key = (startXz, hand.RailHeading + 1000 * hand.RailLine, target);
        var stamp = CityWorldStamp;
        // A kept plan is returned as it is, with its Level list and reason, so nothing is checked
        // again until the key or the world stamp changes.
        if (hand.RailPlan is { } kept && kept.Key == key && kept.Stamp == stamp) return kept;

        var plan = new CityRailPlan { Key = key, Stamp = stamp, Start = startXz };
        plan.Reason = CityDraftRail(plan, start, target);
        return plan;
    }

    /// <summary>
    /// Shape first, then each joint's height from the ground under it. Returns
    /// why the plan is refused, or null when it can be built.
    /// </summary>
    private string? CityDraftRail(CityRailPlan plan, Vector3 start, Vector2 target)
    {
        var hand = CityHand;
        var works = World.Works;
        var startXz = plan.Start;
        // A new line turns round when the target lies behind its heading
        var heading = hand.RailHeading;
        // Only new lines with a fixed heading turn round: a joined line must keep its heading, and
        // a free start has none.
        if (hand.RailLine == 0 && heading >= 0 && Vector2.Dot(target - startXz, CityRailLine.Direction(CityRailLine.Angle(heading))) < 0)
            heading = (heading + 8) % 16;

        var kinds = new List<byte>();
        var cursor = startXz;
        var lead = 0;
        // A new line started on a bridge first runs straight along it in 8 m pieces, up to the
        // bridge end or the target, whichever is nearer. Bridge From and To are in half-metres.
        if (hand.RailLine == 0 && heading >= 0 && works?.BridgeAt(startXz.X, startXz.Y) is { } bridgeHere)
        {
            var along = CityRailLine.Direction(CityRailLine.Angle(heading));
            var toEnd = Vector2.Dot(new Vector2(bridgeHere.AlongX
                ? along.X > 0 ? bridgeHere.To * 0.5f : bridgeHere.From * 0.5f : startXz.X,
                bridgeHere.AlongX ? startXz.Y : along.Y > 0 ? bridgeHere.To * 0.5f : bridgeHere.From * 0.5f) - startXz, along);
            var toTarget = Vector2.Dot(target - startXz, along);
            // Example: with the bridge end 30 m ahead and the target 50 m ahead, lead =
            // round(30/8) = 4 and the cursor moves 32 m; since 50 > 38, planning continues from
            // there. With the target 35 m ahead, the target becomes the cursor and no curve is
            // planned.
            lead = (int)MathF.Round(MathF.Min(toEnd, toTarget) / 8f);
            cursor = startXz + along * (lead * 8f);
            if (toTarget <= toEnd + 8f) target = cursor;
        }
        var start8 = heading;
        plan.Miss = 0;
        // PlanTrack is skipped below 4 m, leaving kinds to the lead pieces alone; start8 then
        // keeps the initial heading and Miss stays 0.
        if (Vector2.Distance(cursor, target) >= 4f && !CityWorks.PlanTrack(cursor, heading, target, kinds, out start8, out plan.Miss))
            return "Dit punt is te dichtbij voor een bocht van echt spoor. Kies een punt verder weg.";
        for (var i = 0; i < lead; i++) kinds.Insert(0, (byte)0); // kind 0 is straight track
        if (kinds.Count == 0) return "Dit punt is te dichtbij voor een stuk spoor. Kies een punt verder weg.";
        plan.Heading = start8;
        plan.Kinds = [.. kinds];
        var length0 = 0;
        if (hand.RailLine != 0 && works is not null && works.TryGetLine(Math.Abs(hand.RailLine), out var extended)) length0 = extended.Count;
        // Limits are checked against the extended line's pieces, then all pieces in the world,
        // then, for new lines only, the line count.
        if (length0 + kinds.Count > CityWorks.MostLinePieces) return "Deze spoorlijn wordt te lang: hoogstens 512 stukken spoor.";
        if ((works?.Pieces ?? 0) + kinds.Count > CityWorks.MostPieces) return "Je wereld heeft het maximum van 2048 stukken spoor bereikt.";
        if (hand.RailLine == 0 && (works?.Lines.Count ?? 0) >= CityWorks.MostLines) return "Er liggen al 64 spoorlijnen.";

        // Heights: a joint on a bridge deck within reach takes the deck, any other
        // joint the land under it.
        var drawn = plan.Y = new float[kinds.Count + 1];
        // This line is built only to read piece end points, while its heights are still zero.
        // drawn is the same array as plan.Y, so the clamps below change the plan's heights
        // directly.
        var candidateLine = new CityRailLine(0, startXz, start8, plan.Kinds, drawn);
        var onDeck = new bool[drawn.Length];
        var ground = new float[drawn.Length];
        var landscape = World.Landscape;
        // here follows the last joint's height, so only a deck within CityRailDeckStep of it is
        // taken. A deck far above or below is ignored, and the land height is used.
        var here = start.Y;
        for (var i = 0; i < drawn.Length; i++)
        {
            var point = i == 0 ? startXz : candidateLine.Pieces[i - 1].B;
            var x = point.X;
            var z = point.Y;
            // Every joint must lie in the build area or, without a landscape, at least 2 m from
            // the world edge and over Earth.
            if (landscape is not null ? !landscape.InBuildArea(x, z)
                : x < 2 || z < 2 || x >= World.SizeX - 2 || z >= World.SizeZ - 2
                    || World.SpaceBodyAt(x, z) != SpaceBody.Earth)
                return "Dit ligt buiten je bouwgebied.";
            if (i == 0 && hand.RailLine != 0)
            {
                // The joint keeps the height of the line it extends
                drawn[i] = ground[0] = start.Y;
                onDeck[0] = works is not null && works.DeckAt(x, z) is not null;
            }
            else if (works?.DeckAt(x, z) is { } deck && MathF.Abs(deck - here) <= CityRailDeckStep)
            {
                drawn[i] = ground[i] = deck;
                onDeck[i] = true;
                here = deck;
            }
            else
            { drawn[i] = ground[i] = CityRailLand(x, z); here = drawn[i]; }
        }
        if (landscape is not null)
        {
            // Each joint is brought to within a metre of its neighbours; the land is
            // levelled to the result later.
            for (var i = 1; i < drawn.Length; i++)
                if (!onDeck[i]) drawn[i] = Math.Clamp(drawn[i], drawn[i - 1] - 1f, drawn[i - 1] + 1f);
            // The backward pass carries rises back that the forward pass could only start; deck
            // joints and joint 0 of an extended line stay fixed. Example: ground heights 0,0,5,0
            // become 0,0,1,0 and stay so backward; the 4 m gap to the ground at joint 2 is within
            // 6 m, so the land there is cut.
            for (var i = drawn.Length - 2; i >= 0; i--)
                if (!onDeck[i] && (i != 0 || hand.RailLine == 0))
                    drawn[i] = Math.Clamp(drawn[i], drawn[i + 1] - 1f, drawn[i + 1] + 1f);
            for (var i = 0; i < drawn.Length; i++)
                if (MathF.Abs(drawn[i] - ground[i]) > 6f)
                    return "Te steil voor spoor: hier is de grond te hoog of te laag. Egaliseer eerst of kies een andere route.";
        }
        // The step check also covers the case without a landscape, where heights are not smoothed
        // and the raw ground must already climb gently enough.
        for (var i = 1; i < drawn.Length; i++)
            if (MathF.Abs(drawn[i] - drawn[i - 1]) > (onDeck[i] || onDeck[i - 1] ? CityRailDeckStep : CityRailLandStep))
                return "Te steil voor spoor: echt spoor klimt hoogstens een meter per stuk.";

        var candidate = plan.Candidate = new CityRailLine(0, startXz, start8, plan.Kinds, drawn);
        return CityCheckRail(plan, candidate, onDeck);
    }

    /// <summary>
    /// Ground height for a joint. Without a landscape, a support standing just
    /// beside the point lifts it.
    /// </summary>
    private float CityRailLand(float x, float z)
    {
        var top = CityLandTop(x, z);
        // Four diagonal spots 1.2 m out, each a 0.4 m square, are asked for a static support
        // height, with limits just above and below the land top. Any support found raises the
        // result to the highest one.
        if (World.Landscape is null)
            for (var dx = -1; dx <= 1; dx += 2)
            for (var dz = -1; dz <= 1; dz += 2)
                if (World.PartStaticSupportHeight(new Vector2(x + dx * 1.2f - 0.2f, z + dz * 1.2f - 0.2f),
                    new Vector2(x + dx * 1.2f + 0.2f, z + dz * 1.2f + 0.2f), top + 0.7f, top - 0.1f) is { } support)
                    top = MathF.Max(top, support);
        return top;
    }

    /// <summary>
    /// Walks the candidate line in two-metre steps and returns the first thing that
    /// stands in its way, or null when nothing does.
    /// </summary>
    private string? CityCheckRail(CityRailPlan plan, CityRailLine line, bool[] onDeck)
    {
        var hand = CityHand;
        var works = World.Works;
        var partSource = World.PartsTerrainSource;
        var length = line.Length;
        // There is at least one interval, so a very short line still samples both ends.
        var iterations = Math.Max(1, (int)(length / 2f));
        var roadSamples = 0;
        var cells = new Dictionary<(int, int), float>();
        var existingId = Math.Abs(hand.RailLine);
        for (var i = 0; i <= iterations; i++)
        {
            var along = length * i / iterations;
            var at = line.Sample(along, out _);
            var x = (int)MathF.Floor(at.X);
            var z = (int)MathF.Floor(at.Z);
            var bridge = works?.BridgeAt(at.X, at.Z);
            if (bridge is not null)
            {
                var topHere = bridge.TopOfRow(bridge.RowAt(at.X, at.Z));
                // A sample within 0.9 m of the row top counts as on the deck. It passes when
                // Sideways is not above 1.5, skipping every later check including water, and is
                // refused otherwise.
                if (MathF.Abs(topHere - at.Y) <= 0.9f) { if (!(bridge.Sideways(at.X, at.Z) > 1.5f)) continue; return bridge.IsTunnel ? "Laat het spoor midden door de tunnel lopen." : "Laat het spoor midden over de brug lopen: begin het op de brug zelf."; }
                if (!bridge.IsTunnel)
                {
                    // Under a bridge that is not a tunnel, the track needs CityUnderRoom of
                    // headroom below the row's underside.
                    var free = bridge.UnderOfRow(bridge.RowAt(at.X, at.Z)) - at.Y;
                    if (free < CityUnderRoom) return "Deze brug ligt te laag om onderdoor te gaan.";
                }
            }
            if (partSource.HasWater(x, z)) return "Hier is water. Spoor gaat alleen over een brug over het water: bouw eerst een brug.";
            // The clearance box is 3.8 m square and runs from just above the rail to 3.4 m up.
            var low = new Vector3(at.X - 1.9f, at.Y + 0.12f, at.Z - 1.9f);
            var high = new Vector3(at.X + 1.9f, at.Y + 3.4f, at.Z + 1.9f);
            if (World.OverlapsRealTown(low, high)) return "Hier staat een gebouw in de weg. Leg het spoor eromheen.";
            if (World.PartWorld.OverlapsAabbExcept(low, high, partSource.IsLandscapePart))
            {
                // Parts in the box give the general message, unless the sample is under a bridge
                // or a bridge holds a point 2 m to one side; then the bridge or its pier message
                // is given.
                if (works is null || works.BridgeAt(at.X, at.Z) is not null || !works.Bridges.Any(b => b.Holds(at.X - 2, at.Z) || b.Holds(at.X + 2, at.Z) || b.Holds(at.X, at.Z - 2) || b.Holds(at.X, at.Z + 2)))
                    if (works?.BridgeAt(at.X, at.Z) is null) return "Hier staat iets in de weg. Leg het spoor eromheen.";
                return "Deze brug ligt te laag om onderdoor te gaan, of er staat een pijler in de weg.";
            }
            // Without a landscape nothing is levelled, so land more than 0.45 m above the track
            // refuses it.
            if (World.Landscape is null && CityRailLand(at.X, at.Z) > at.Y + 0.45f) return "Te steil voor spoor: hier komt de grond boven het spoor uit.";
            // Road samples are counted in a row and reset off the road, so a short crossing passes
            // but a long run along a road does not.
            if (CityRoadAt(at.X, at.Z))
            {
                if (++roadSamples > CityRailMostRoadSamples) return "Spoor mag een weg oversteken, niet eroverheen doorlopen.";
            }
            else roadSamples = 0;
            if (works is not null)
                foreach (var other in works.Lines)
                {
                    // The line being extended is ignored for the first 10 m, where the new pieces
                    // join it.
                    if (other.Id == existingId && along < 10) continue;
                    // Another line within 3.4 m blocks only at a similar height; one at least
                    // CityUnderRoom above or below is let pass.
                    if (other.Near(at.X, at.Z, 3.4f, out _) && MathF.Abs(CityRailHeightNear(other, at.X, at.Z) - at.Y) < CityUnderRoom) return "Spoor kan spoor niet gelijkvloers kruisen: er is geen kruisingsstuk. Leg het eromheen of gebruik een brug.";
                }
            // A four-metre cell met again more than twenty metres further along the
            // line means the line crosses itself.
            var cell = ((int)MathF.Floor(at.X / 4f), (int)MathF.Floor(at.Z / 4f));
            if (cells.TryGetValue(cell, out var reached) && along - reached > 20f) return "Het spoor kruist zichzelf. Kies een andere route.";
            // Each cell keeps the farthest distance reached in it. A cell met at 4 m and 6 m
            // stores 6, and meeting it again at 40 m refuses the line, since 34 > 20.
            if (!cells.ContainsKey(cell)) cells[cell] = along; else if (along > cells[cell]) cells[cell] = along;
            // Each sample adds a levelling spot at its rounded track height, which CityPlaceRail
            // grades around.
            if (World.Landscape is not null) plan.Level.Add((at.X, at.Z, (int)MathF.Round(at.Y)));
        }
        return null;
    }

    /// <summary>
    /// Returns the height of the joint nearest in plan view; only joints are compared, not points
    /// between them.
    /// </summary>
    private static float CityRailHeightNear(CityRailLine line, float x, float z)
    {
        var near = float.MaxValue;
        var height = 0f;
        var point = new Vector2(x, z);
        for (var i = 0; i <= line.Count; i++)
        {
            var d = Vector2.DistanceSquared(i == 0 ? line.Start : line.Pieces[i - 1].B, point);
            if (d < near) { near = d; height = line.JointY[i]; }
        }
        return height;
    }

    /// <summary>
    /// Lays the planned line: clears greenery along it, levels the land under it,
    /// then puts or extends the line as one undo step.
    /// </summary>
    private void CityPlaceRail()
    {
        var state = _city;
        var hand = CityHand;
        // Placement needs both a rail ghost and a plan; a refused plan only repeats the ghost's
        // reason.
        if (state.Ghost is not { Kind: "rail" } ghost || hand.RailPlan is not { } plan) return;
        if (!ghost.Valid || plan.Candidate is null || plan.Reason is not null) { state.Message = ghost.Reason; return; }
        var works = CityEnsureWorks();
        var existing = hand.RailLine != 0 && works.TryGetLine(Math.Abs(hand.RailLine), out var found) ? found : null;
        var centres = new List<Vector3>();
        // Joint centres are passed at height 0 to clear greenery within 4.5 m.
        for (var i = 0; i <= plan.Candidate.Count; i++)
        {
            var point = i == 0 ? plan.Candidate.Start : plan.Candidate.Pieces[i - 1].B;
            centres.Add(new Vector3(point.X, 0f, point.Y));
        }
        var overgrown = CityClearGreenAlong(centres, 4.5f);
        // The land is levelled before the line is put.
        CityLandscapeUndo? graded = null;
        if (World.Landscape is { } landscape && plan.Level.Count > 0)
        {
            var edit = landscape.BeginEdit();
            // Each spot levels from 2 m either side of it to one below the rounded track height.
            // The edit is applied to the world before committing, and a commit with no regions
            // adds no land step to the undo.
            foreach (var (x, z, height) in plan.Level) edit.LevelRect(x - 2, z - 2, x + 2, z + 2, height - 1);
            World.ApplyLandscape(edit.DirtyRegions);
            var action = edit.Commit();
            graded = action.Regions.Count > 0 ? action : null;
        }
        // When joined at a line's start, the existing line is reversed first, so the new pieces
        // extend its old start, which is now its end.
        var line = existing is null
            ? new CityRailLine(works.TakeId(), plan.Start, plan.Heading, plan.Kinds, plan.Y)
            : (hand.RailLine < 0 ? existing.Reversed() : existing).Extended(plan.Kinds, plan.Y);
        works.Put(line);
        // Green, land and rail changes nest into one undo action, which also holds the line's
        // train.
        CityPush(CityWithGreen(overgrown, CityWithLand(graded,
            new CityRailAction(existing, line, works.Trains.GetValueOrDefault(line.Id)) { Label = "spoor gelegd" })));
        // After a join at the start the train is put back at the start of the new line, with
        // direction 1 and Wait 2.
        if (hand.RailLine < 0 && works.Trains.TryGetValue(line.Id, out var train)) { train.At = CityWorks.StartOf(line, train); train.Direction = 1; train.Wait = 2f; }
        state.Message = overgrown.Length > 0 ? CityClearedMessage(overgrown.Length) : "";
        BlockBookDirty = AdventureBookDirty = true;
        // The hand continues from the new end with the positive id, so the next click extends the
        // same line without reversing it.
        hand.RailLine = line.Id;
        hand.RailHeading = line.EndHeading;
        hand.RailStart = hand.RailEnd = new Vector3(line.End.X, line.JointY[^1], line.End.Y);
        hand.RailPlan = null;
        hand.Path.Clear();
        state.Ghost = null;
    }

    /// <summary>
    /// Removes a line and pushes an undo action holding the line and its train, then drops the
    /// selection if it pointed at that line.
    /// </summary>
    private void CityRemoveRail(int id)
    {
        var works = World.Works;
        if (works is null || !works.TryGetLine(id, out var line)) return;
        var train = works.Trains.GetValueOrDefault(id);
        works.RemoveLine(id);
        CityPush(new CityRailAction(line, null, train) { Label = "spoor weggehaald" });
        if (_city.Selection is { Kind: "rail" } selection && selection.Id == id) _city.Selection = null;
    }

    /// <summary>A train of the given model, measured from the first train of its ride,
    /// or null when the model is not in the pack.</summary>
    internal static CityTrain? CityMakeTrain(string model)
    {
        // Only the first train of the ride is measured; a missing pack, an unknown model or an
        // empty train gives null.
        if (model is not null && World.RealTownModelRides is { } lines && lines.TryGetValue(model, out var ride) && ride.Trains.Length > 0 && ride.Trains[0].Length > 0)
        {
            var cars = ride.Trains[0];
            var count = cars.Length;
            var offsets = new float[count];
            var flipped = new bool[count];
            var room = new float[count];
            var lead = cars[0].Forward;
            var along = 0f;
            for (var i = 0; i < count; i++)
            {
                // Offsets add up the straight distances between successive car centres, starting
                // at 0 for the lead car.
                if (i > 0) along += Vector3.Distance(cars[i].Centre, cars[i - 1].Centre);
                offsets[i] = along;
                // Some wagons sit the other way round.
                flipped[i] = Vector3.Dot(cars[i].Forward, lead) < 0;
            }
            // Each wagon gets the room its own spacing needs, not the train's single largest
            // step.
            for (var i = 0; i < count; i++)
            {
                // Room is 0.36 of the tighter neighbour gap, clamped to 1.5..4.5; a single car
                // uses 8, giving 2.88. Example: offsets 0, 10 and 18 give rooms 3.6, 2.88 and
                // 2.88.
                var neighbour = count == 1 ? 8f : i == 0 ? offsets[1] : i == count - 1 ? offsets[i] - offsets[i - 1] : MathF.Min(offsets[i] - offsets[i - 1], offsets[i + 1] - offsets[i]);
                room[i] = Math.Clamp(neighbour * 0.36f, 1.5f, 4.5f);
            }
            return new CityTrain(model, offsets, flipped, room);
        }
        return null;
    }

    /// <summary>Why a train of this model cannot go on the line, or null when it can.</summary>
    private string? CityTrainReason(CityRailLine line, string model)
    {
        var train = CityMakeTrain(model);
        if (train is null) return "Deze trein zit niet in het modelpakket.";
        // The message names the train length plus 10 m, rounded to whole metres.
        if (!CityWorks.Fits(line, train)) return $"Deze lijn is te kort voor deze trein: hij moet minstens {train.Length + 10f:0} meter lang zijn.";
        return null;
    }

    /// <summary>
    /// Replaces any train on the line; the previous train is kept in the undo action.
    /// </summary>
    private void CityPutTrain(CityRailLine line, string model)
    {
        var train = CityMakeTrain(model);
        if (train is null || World.Works is not { } works) return;
        var previous = works.Trains.GetValueOrDefault(line.Id);
        // The new train starts at the line's start, with Wait 1.
        train.At = CityWorks.StartOf(line, train);
        train.Wait = 1f;
        works.PutTrain(line.Id, train);
        CityPush(new CityTrainAction(line.Id, previous, train) { Label = "trein op het spoor" });
        _city.Message = "De trein rijdt. Hij pendelt tussen de twee einden van de lijn.";
    }

    /// <summary>Lets the works forget their lines.</summary>
    public void CityForgetRails() { World.Works?.ForgetLines(); }
}
