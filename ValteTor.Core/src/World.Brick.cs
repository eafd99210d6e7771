/*
 * Places ambient figures (walking people, skiers, lift chairs, aircraft and coaster riders) around
 * a viewpoint for each frame, and tests whether they block a box. Routes are built once from the
 * world's attraction sites and rebuilt only when a hash of the site layout changes. Person routes
 * are then fitted to real ground and cached until the world's edit or part revision moves on. Each
 * call samples a route at the season clock, pushes people aside from nearby players, and culls by
 * distance into a buffer capped at 64 poses.
 */
namespace ValteTor.Core;

using System;
using System.Collections.Generic;
using System.Numerics;

public sealed partial class Simulation
{
    /// <summary>Sample a Parts skier climbing the stairs, skiing down the slope and walking back.</summary>
    private static bool TrySamplePartsSkier(AmbientLifeRoute route, float clock, out AmbientLifePose pose)
    {
        // Horizontal distance that ignores height; the walking-phase distance below is summed from
        // these flat legs.
        static float Flat(Vector3 a, Vector3 z) => Vector2.Distance(new Vector2(a.X, a.Z), new Vector2(z.X, z.Z));
        pose = default;
        // The skier loop is 80 seconds; before second 36 the figure is on the chair and
        // no pose is returned, which matches the chair's HasPassenger test.
        var cycle = AmbientWrap(clock + route.Phase, 80f);
        if (cycle < 36f) return false;

        // Forward is the route's A-to-B direction with height removed, and right is perpendicular
        // to it; both are used by At to place points in the slope's own frame.
        var axis = Vector3.Normalize(route.B - route.A);
        var forward = Vector3.Normalize(new Vector3(axis.X, 0, axis.Z));
        var right = new Vector3(-forward.Z, 0, forward.X);
        // Low is the route start dropped 2.2 units; the skier's loop starts and ends here.
        var low = route.A - new Vector3(0, 2.2f, 0);
        // Maps slope-local coordinates (lateral at, height ax, along ay) to world space, with
        // At(6, 1.2, 18) equal to low. A larger ay moves against forward, so run = At(6, 1.2,
        // 20.7) lies 2.7 units behind low.
        Vector3 At(float at, float ax, float ay) => low + right * (at - 6f) - forward * (ay - 18f) + Vector3.UnitY * (ax - 1.2f);
        var stair = route.B - new Vector3(0, 2.2f, 0);
        // Top and slope share height 14.2 and sit 2 units apart along the slope, at its upper end.
        var top = At(-5, 14.2f, -21f);
        var slope = At(-5, 14.2f, -19f);
        var snow = At(-5, 1.025f, 18f);
        var toe = At(-5, 1.2f, 20.7f);
        var run = At(6, 1.2f, 20.7f);
        // Flat lengths of the climb and of the walk back, so each 80-second loop adds stairs +
        // townroad of walking distance.
        var stairs = Flat(stair, top) + Flat(top, slope);
        var townroad = Flat(snow, toe) + Flat(toe, run) + Flat(run, low);
        // Credits every completed loop so the walking phase keeps going across loops; with clock +
        // phase = 170, two loops are already counted.
        var distance = Math.Floor((clock + route.Phase) / 80f) * (stairs + townroad);

        Vector3 position;
        AmbientLifeActivity activity;
        float pitch = 0, roll = 0;
        if (cycle < 42f)
        {
            // The 6-second climb spends its first 80% going from stair to top and the last 20%
            // stepping onto the slope; at cycle 39, u = .5 places the skier 62.5% of the way up
            // the stairs.
            var u = (cycle - 36f) / 6f;
            var from = top;
            var to = slope;
            if (u < .8f) { position = Vector3.Lerp(stair, from, u / .8f); forward = from - stair; }
            else { position = Vector3.Lerp(from, to, (u - .8f) / .2f); forward = to - from; }
            // Adds only the part of each leg walked so far, matching the leg the position is on.
            distance += u < .8f ? Flat(stair, from) * u / .8f : Flat(stair, from) + Flat(from, to) * (u - .8f) / .2f;
            activity = AmbientLifeActivity.Walking;
        }
        else if (cycle < 68f)
        {
            // Skiing lasts 26 seconds and covers local z from -19 to 18, so halfway (v = .5) is z
            // = -.5.
            var v = (cycle - 42f) / 26f;
            var z = -19f + v * 37f;
            // Two full side-to-side weaves of 1.6 units; the heading leans by the cosine of the
            // same angle, so it turns along the weave.
            var cross = MathF.Sin(v * MathF.Tau * 2f) * 1.6f;
            // Height comes from the slope profile, raised .025 so the skis sit just above the
            // surface.
            position = At(-5f + cross, PartsSkiSurface(z) + .025f, z);
            // Downhill runs against forward, so the heading is reversed before the weave lean is
            // added.
            forward = -forward + right * (MathF.Cos(v * MathF.Tau * 2f) * .54f);
            activity = AmbientLifeActivity.Skiing;
            pitch = -.18f;
            roll = MathF.Sin(v * MathF.Tau * 2f) * .12f;
        }
        else if (cycle < 77f)
        {
            // The 9-second walk back uses 20% from snow to toe, 60% from toe to run and 20% from
            // run back to low.
            var u = (cycle - 68f) / 9f;
            var snowTown = snow;
            var toeTown = toe;
            var runTown = run;
            if (u < .2f) { position = Vector3.Lerp(snowTown, toeTown, u / .2f); forward = toeTown - snowTown; }
            else if (u < .8f) { position = Vector3.Lerp(toeTown, runTown, (u - .2f) / .6f); forward = runTown - toeTown; }
            else { position = Vector3.Lerp(runTown, low, (u - .8f) / .2f); forward = low - runTown; }
            // The whole climb is already behind the skier, so stairs is added before the partial
            // walk-back distance.
            distance += stairs + (u < .2f ? Flat(snowTown, toeTown) * u / .2f : u < .8f ? Flat(snowTown, toeTown) + Flat(toeTown, runTown) * (u - .2f) / .6f : Flat(snowTown, toeTown) + Flat(toeTown, runTown) + Flat(runTown, low) * (u - .8f) / .2f);
            activity = AmbientLifeActivity.Walking;
        }
        else
        {
            // Waits at low for the last 3 seconds. Forward still holds the flat route direction
            // from the start of the method, so yaw faces up the route.
            position = low;
            activity = AmbientLifeActivity.Waiting;
        }
        // Yaw 0 faces +Z and grows toward +X.
        var yaw = MathF.Atan2(forward.X, forward.Z);
        // The flag passed after the colour is true for every phase except waiting. A walking phase
        // is attached only while walking.
        pose = new(route.Key, AmbientLifeKind.Skier, position, yaw, pitch, roll, clock + route.Phase, activity, route.Colour, cycle < 77f)
        {
            WalkingPhase = activity == AmbientLifeActivity.Walking ? AmbientWalkingPhase(distance) : null
        };
        return true;
    }

    /// <summary>Ski surface height at a local position along the slope.</summary>
    public static float PartsSkiSurface(float localZ)
    {
        // Height of one integer row: 14.2 above row -18, 1 from row 17 on, and otherwise an
        // integer-division staircase, so rows 0 to 2 all give 2 + 16/3 = 7 and row -18 gives 13.
        static float Top(int z) => z < -18 ? 14.2f : z >= 17 ? 1f : 2 + (16 - z) / 3;
        // Non-finite input throws instead of feeding NaN into the row arithmetic.
        if (!float.IsFinite(localZ)) throw new ArgumentOutOfRangeException(nameof(localZ));
        if (localZ < -18) return 14.2f;
        if (localZ >= 18f) return 1f;
        // Row is the floor of localZ and b is the next row uphill. At localZ = -.5, row -1 gives a
        // = 7 and b = 8.
        var row = (int)MathF.Floor(localZ); var a = Top(row); var b = Top(row - 1);
        // Where a is at least b the result is exactly a. Otherwise it blends between b and a by
        // the eased fraction of the row, stretched over .9 of a unit.
        return a + (MathF.Max(a, b) - a) * (1 - AmbientEase((localZ - row) / .9f));
    }

    private void CollectAmbientCoasterRiders(Vector3 eye, float radius, List<AmbientLifePose> output)
    {
        // Riders exist only in the Parts edition while the ride is available.
        if (Edition != WorldEdition.Parts || !ThemeParkRideAvailable) return;
        // Reach is the view radius capped at 180, plus a 12-unit margin; a cart beyond it adds
        // nothing.
        var reach = MathF.Min(radius, 180f) + 12f;
        if (Vector3.DistanceSquared(eye, ThemeParkRideCartPosition) > reach * reach) return;
        var moving = !ThemeParkRideAtStation;
        for (var i = 0; i < 4 && output.Count < 64; i++)
        {
            // Seats with an owner are skipped, so a figure never fills a seat someone else holds.
            if (ThemeParkRideSeatOwner(i) != default) continue;
            // Each seat has a fixed key and colour, and its clock is offset 2.7 seconds per seat
            // so the riders do not move in step. The shared 64-pose cap is checked before each
            // add.
            output.Add(new("coaster:visitor:" + i, AmbientLifeKind.CoasterRider,
                GetThemeParkRideSeatPosition(i), GetThemeParkRideSeatYaw(i),
                GetThemeParkRideSeatPitch(i), 0, AmbientLifeClock + i * 2.7f,
                AmbientLifeActivity.Riding, i switch { 0 => Tile.WoolBlue, 1 => Tile.WoolRed, 2 => Tile.WoolGreen, _ => Tile.WoolPurple }, moving) { SeatIndex = i });
        }
    }
    /// <summary>
    /// Returns a copy of the pose shifted sideways across its route, away from any player standing
    /// close to it.
    /// </summary>
    private AmbientLifePose AvoidAmbientPlayers(AmbientLifePose pose, AmbientLifeRoute route)
    {
        var axis = route.B - route.A; axis.Y = 0;
        // Right is perpendicular to the flat route axis. For a route with almost no horizontal
        // length it is taken from the facing yaw instead.
        var right = axis.LengthSquared() > .01f ? Vector3.Normalize(new Vector3(axis.Z, 0, -axis.X)) : new Vector3(MathF.Cos(route.FacingYaw), 0, -MathF.Sin(route.FacingYaw));
        float displacement = 0;
        void Avoid(Vector3 feet)
        {
            // Players more than 1.6 units above or below, or 1.6 units away horizontally, have no
            // effect.
            if (MathF.Abs(feet.Y - pose.Position.Y) > 1.6f) return;
            var delta = feet - pose.Position; delta.Y = 0; var distance = delta.Length();
            if (distance >= 1.6f) return;
            // The push goes to the side away from the player, reaching up to .75 units and
            // shrinking with the eased distance between .5 and 1.6.
            var side = (Vector3.Dot(delta, right) >= 0 ? -1f : 1f) * .75f * (1 - AmbientEase((distance - .5f) / 1.1f));
            // Only the strongest single push is kept, so two players never add their pushes
            // together.
            if (MathF.Abs(side) > MathF.Abs(displacement)) displacement = side;
        }
        // Checks local player slots 1 to 4 and every remote player.
        for (var i = 1; i <= 4; i++) if (IsLocalPlayerActive(i)) Avoid(LocalPlayer(i).Position);
        foreach (var remote in RemotePlayers) Avoid(remote.Pos);
        return pose with { Position = pose.Position + right * displacement };
    }

    /// <summary>
    /// Reports whether any walking person overlaps the given box at the current clock, sampled the
    /// same way the renderer samples it.
    /// </summary>
    private bool OverlapsAmbientLife(Vector3 min, Vector3 max)
    {
        if (Edition != WorldEdition.Parts || _worldAttractions.Count == 0) return false;
        EnsureAmbientLifeRoutes();
        var clock = AmbientLifeClock;
        var centre = (min + max) * .5f;
        var halfDiagonal = (max - min).Length() * .5f + 1.5f + 8f;
        foreach (var authored in _ambientLifeRoutes)
        {
            if (authored.Kind != AmbientLifeKind.Person) continue;
            // Routes with the Sitting first activity and no length are skipped without sampling.
            if (authored.StopA == AmbientLifeActivity.Sitting && authored.A == authored.B) continue;
            var maxOffset = Vector3.Distance(authored.A, authored.B) * .5f;
            // Cheap reject: the box centre must lie within half the route length plus half the box
            // diagonal and a 9.5-unit margin of the route midpoint.
            if (Vector3.DistanceSquared(centre, (authored.A + authored.B) * .5f) > MathF.Pow(maxOffset + halfDiagonal, 2)) continue;
            if (!TryResolveAmbientRoute(authored, out var route)) continue;
            // Player avoidance is applied so the tested position matches the drawn one.
            var pose = AvoidAmbientPlayers(SampleAmbientLife(route, clock), route);
            if (pose.Activity == AmbientLifeActivity.Sitting) continue;
            // Each figure is a .56-wide box from .04 to 1.8 above its feet. The comparisons are
            // strict, so boxes that only touch do not count.
            var min2 = pose.Position + new Vector3(-.28f, .04f, -.28f);
            var max2 = pose.Position + new Vector3(.28f, 1.8f, .28f);
            if (min.X < max2.X && max.X > min2.X && min.Y < max2.Y && max.Y > min2.Y && min.Z < max2.Z && max.Z > min2.Z) return true;
        }
        return false;
    }

    /// <summary>Fill a buffer with visible ambient life, capped at 64.</summary>
    public void CollectAmbientLife(Vector3 eye, float radius, List<AmbientLifePose> output)
    {
        ArgumentNullException.ThrowIfNull(output);
        output.Clear();
        // Bad input leaves the buffer empty rather than throwing.
        if (!float.IsFinite(radius) || radius <= 0 || !float.IsFinite(eye.X) || !float.IsFinite(eye.Y) || !float.IsFinite(eye.Z)) return;
        EnsureAmbientLifeRoutes();
        var clock = AmbientLifeClock;
        foreach (var authored in _ambientLifeRoutes)
        {
            // The route midpoint cull allows for half the route length plus 5 units, since a
            // figure can be anywhere along the route.
            var maxOffset = Vector3.Distance(authored.A, authored.B) * .5f + 5;
            var reach = AmbientLifeReach(authored.Kind, radius);
            if (Vector3.DistanceSquared(eye, (authored.A + authored.B) * .5f) > MathF.Pow(reach + maxOffset, 2)) continue;
            if (!TryResolveAmbientRoute(authored, out var route)) continue;
            AmbientLifePose pose;
            if (authored.Kind == AmbientLifeKind.Skier)
            {
                // Skiers return no pose while riding the chair, so they are skipped for that span.
                if (!TrySamplePartsSkier(route, clock, out pose)) continue;
            }
            else
            {
                pose = SampleAmbientLife(route, clock);
                if (authored.Kind == AmbientLifeKind.Person && Edition == WorldEdition.Parts)
                {
                    // People in the Parts edition are pushed aside from players and count as solid
                    // unless sitting.
                    pose = AvoidAmbientPlayers(pose, route); pose = pose with { Solid = pose.Activity != AmbientLifeActivity.Sitting };
                }
                if (authored.Kind == AmbientLifeKind.SkiChair && Edition == WorldEdition.Parts)
                    pose = pose with { HasPassenger = AmbientWrap(clock + authored.Phase, 80f) < 36f };
            }
            // After sampling, the pose must lie within reach plus 30 units for the lift rig or 5
            // for anything else. The 64-pose cap applies here too.
            var distance = authored.Kind == AmbientLifeKind.SkiLift ? 30 : 5;
            if (Vector3.DistanceSquared(eye, pose.Position) <= MathF.Pow(reach + distance, 2) && output.Count < 64) output.Add(pose);
        }
        CollectAmbientCoasterRiders(eye, radius, output);
        CollectRealTownDrivers(eye, radius, output);
    }
    /// <summary>
    /// A non-finite season clock becomes 0 so every sampled pose stays finite.
    /// </summary>
    private float AmbientLifeClock => float.IsFinite(Time.SeasonClock) ? Time.SeasonClock : 0f;
    /// <summary>
    /// Wraps into [0, period) even for negative input: -5 with period 80 gives 75.
    /// </summary>
    private static float AmbientWrap(float value, float period) { var wrapped = value % period; return wrapped < 0 ? wrapped + period : wrapped; }
    /// <summary>
    /// Aircraft and balloons use fixed view ranges whatever the radius; everything else uses the
    /// radius capped at 180.
    /// </summary>
    private static float AmbientLifeReach(AmbientLifeKind kind, float radius) => kind switch
    {
        AmbientLifeKind.Airplane => 450f,
        AmbientLifeKind.Helicopter => 260f,
        AmbientLifeKind.Balloon => 360f,
        _ => MathF.Min(radius, 180f),
    };
    private void EnsureAmbientLifeRoutes()
    {
        // Hashes the seed, layout version and every site's position, rotation and id, in list
        // order, by repeated multiply-by-397 and xor.
        var layout = WorldSeed * 397L ^ PartsLayoutVersion;
        foreach (var site in _worldAttractions)
        {
            layout = ((((layout * 397L ^ site.X) * 397L ^ site.BaseY) * 397L ^ site.Z) * 397L ^ site.QuarterTurns);
            foreach (var c in site.Id)
                layout = layout * 397L ^ c;
        }

        // A restored or remap-placed landmark has the same Simulation but different geometry.
        // The ambient life is rebuilt only when that placement changes, never just to move a figure.
        if (layout != _ambientLifeLayout)
        {
            BuildAmbientLife();
            _ambientLifeLayout = layout;
        }
    }
    /// <summary>
    /// Fits a route to current ground. It returns false when the route cannot be shown yet or is
    /// blocked. Kinds other than people and benches pass through unchanged.
    /// </summary>
    private bool TryResolveAmbientRoute(AmbientLifeRoute route, out AmbientLifeRoute current)
    {
        current = route;
        if (route.Kind == AmbientLifeKind.Person)
        {
            // A cached fit is reused only while the world edit revision, the part world instance
            // and its revision all match those recorded with it.
            if (!_ambientGroundRoutes.TryGetValue(route.Key, out var resolved)
                || resolved.Revision != World.EditRevision
                || !ReferenceEquals(resolved.Parts, World.PartWorld)
                || resolved.PartRevision != (World.PartWorld?.Revision ?? 0))
            {
                // A failed fit (unloaded ground) is not cached, so it is tried again on the next
                // call.
                if (!TryAmbientGroundRoute(route, out resolved)) return false;
                _ambientGroundRoutes[route.Key] = resolved;
            }
            if (!resolved.Clear) return false;
            current = resolved.Route;
        }
        else if (route.Kind == AmbientLifeKind.Bench)
        {
            // Removes the 6-character "bench:" prefix to find the person route the bench belongs
            // to, so "bench:street:x" uses "street:x". A bench appears only once that person's fit
            // is cached and clear.
            if (!_ambientGroundRoutes.TryGetValue(route.Key[6..], out var resolved) || !resolved.Clear) return false;
            // The bench sits at the fitted start point of its person's route.
            current = route with { A = resolved.Route.A, B = resolved.Route.A };
        }
        return true;
    }

    private void BuildAmbientLife()
    {
        var ambient = new SlopeScope();
        _ambientLifeRoutes.Clear();
        _ambientGroundRoutes.Clear();
        // This mode adds four more street stops, a third plane, a rescue helicopter and six lift
        // seats instead of four.
        var legacy = Edition == WorldEdition.Parts && PartsLayoutVersion >= 3;
        var stops = Edition == WorldEdition.Parts
            ? ["friendscafe", "brickshops", "brickfire", "brickpolice", "bricktrain", "friendsmarket", "friendsgarden", "friendsworkshop"]
            : new[] { "station", "picnic", "pool", "workshop", "park", "ski", "eiffel", "pavilion" };
        if (legacy)
            stops = new[] { "friendscafe", "brickshops", "brickfire", "brickpolice", "bricktrain", "friendsmarket", "friendsgarden", "friendsworkshop", "friendsbakery", "friendslibrary", "friendsmusic", "friendsmarina" };
        WorldAttractionSite? airportSite = null, helipadSite = null, skiSite = null;
        // If several sites share an id, the last one in the list wins.
        foreach (var site in _worldAttractions)
        {
            if (site.Id == "brickairport") airportSite = site;
            if (site.Id == "brickheli") helipadSite = site;
            if (site.Id is "ski" or "brickski") skiSite = site;
        }
        var stop = 0;
        // The outer loop runs over stop ids, so the order of stop indices, and with it the
        // activities and phases, follows the stop list and not the site list.
        foreach (var id in stops)
        foreach (var site in _worldAttractions)
        {
            if (site.Id != id) continue;
            // The station uses its base height; other sites are raised 1.1 in the Parts edition
            // and 1 otherwise.
            var floor = site.Id == "station" ? site.BaseY : site.BaseY + (Edition == WorldEdition.Parts ? 1.1f : 1);
            var inward = BrickPartPlacement.Rotate(Vector3.UnitX, site.QuarterTurns);
            var lateral = BrickPartPlacement.Rotate(Vector3.UnitZ, site.QuarterTurns);
            // The Parts edition places the walkway 3 units past the set's front (19 when the set
            // is not found); the other edition uses 3.
            var frontOffset = Edition == WorldEdition.Parts ? (BrickWorldSets.Find(site.Id)?.Front ?? 19) + 3 : 3;
            var centre = Edition == WorldEdition.Parts
                ? new Vector3(site.X + .5f, floor, site.Z + .5f) + lateral * frontOffset
                : new Vector3(site.Position.X, floor, site.Position.Z) + lateral * frontOffset;
            if (site.Id == "station")
            {
                inward = BrickPartPlacement.Rotate(Vector3.UnitZ, site.QuarterTurns);
                lateral = BrickPartPlacement.Rotate(-Vector3.UnitX, site.QuarterTurns);
                centre = new Vector3(site.X + .5f, floor, site.Z + .5f) + BrickPartPlacement.Rotate(new Vector3(5, 0, 3), site.QuarterTurns);
            }
            var facing = MathF.Atan2(lateral.X, lateral.Z);
            // Street activity cycles Waving, Shopping, Sweeping, Sitting, and the job cycles
            // Shopping, Sitting, Sweeping. At stop 3 the street figure sits, so a bench is added,
            // and at stop 1 the job figure sits.
            var activity = (stop % 4) switch { 0 => AmbientLifeActivity.Waving, 1 => AmbientLifeActivity.Shopping, 2 => AmbientLifeActivity.Sweeping, _ => AmbientLifeActivity.Sitting };
            // The street walker paces between 10 and 4 units out from the centre, with its phase
            // staggered 4.7 seconds per stop.
            AddAmbientRoute($"street:{id}", AmbientLifeKind.Person, centre - inward * 10f, centre - inward * 4f, stop * 4.7f, activity, AmbientLifeActivity.Waving, facing, c: ref ambient);
            if (activity == AmbientLifeActivity.Sitting)
                AddAmbientRoute("bench:street:" + id, AmbientLifeKind.Bench, centre - inward * 10f, centre - inward * 10f, 0, AmbientLifeActivity.Walking, AmbientLifeActivity.Walking, facing, c: ref ambient);
            var job = (stop % 3) switch { 0 => AmbientLifeActivity.Shopping, 1 => AmbientLifeActivity.Sitting, _ => AmbientLifeActivity.Sweeping };
            var jobPoint = site.Id == "station" ? centre + inward * 3 + lateral * .5f : centre + inward * 8 + lateral * 1.5f;
            AddAmbientRoute("job:" + id, AmbientLifeKind.Person, jobPoint, jobPoint, stop * 6.3f, job, job, facing, c: ref ambient);
            if (job == AmbientLifeActivity.Sitting)
                AddAmbientRoute("bench:job:" + id, AmbientLifeKind.Bench, jobPoint, jobPoint, 0, AmbientLifeActivity.Walking, AmbientLifeActivity.Walking, facing, c: ref ambient);
            stop++;
        }
        // With no matching sites there is still one walker near the spawn point.
        if (stop == 0)
        {
            var p = SpawnPos + new Vector3(6, 0, 6);
            AddAmbientRoute("street:home", AmbientLifeKind.Person, p, p + new Vector3(8, 0, 0), 0, AmbientLifeActivity.Waving, AmbientLifeActivity.Shopping, c: ref ambient);
        }
        // Aircraft circle the airport when one exists and the spawn point otherwise; the helipad
        // falls back to a point offset from that.
        var airport = airportSite is { } a ? new Vector3(a.X, a.BaseY, a.Z) : SpawnPos;
        AddAmbientRoute("air:1", AmbientLifeKind.Airplane, airport + new Vector3(-220, 110, -160), airport + new Vector3(220, 110, 160), 0, AmbientLifeActivity.Walking, AmbientLifeActivity.Walking, c: ref ambient);
        AddAmbientRoute("air:2", AmbientLifeKind.Airplane, airport + new Vector3(-270, 145, -190), airport + new Vector3(270, 145, 190), 39, AmbientLifeActivity.Walking, AmbientLifeActivity.Walking, c: ref ambient);
        var helipad = helipadSite is { } h ? new Vector3(h.X, h.BaseY, h.Z) : airport + new Vector3(-45, 0, 20);
        AddAmbientRoute("air:helicopter", AmbientLifeKind.Helicopter, helipad + new Vector3(-38, 32f, -28), helipad + new Vector3(38, 32f, 28), 13, AmbientLifeActivity.Walking, AmbientLifeActivity.Walking, c: ref ambient);
        if (legacy)
        {
            AddAmbientRoute("air:3", AmbientLifeKind.Airplane, airport + new Vector3(-160, 78, -95), airport + new Vector3(160f, 78, 95), 67, AmbientLifeActivity.Walking, AmbientLifeActivity.Walking, c: ref ambient);
            var fireSite = _worldAttractions.Find(s => s.Id == "brickfire");
            // The rescue helicopter flies 48 units above the fire station when it is found, or
            // above the helipad otherwise.
            var rescuePad = fireSite is { Id: not null } ? new Vector3(fireSite.X, fireSite.BaseY + 48, fireSite.Z) : helipad + Vector3.UnitY * 48;
            AddAmbientRoute("air:rescue-helicopter", AmbientLifeKind.Helicopter, rescuePad + new Vector3(-60, 0, -40), rescuePad + new Vector3(60, 0, 40), 37, AmbientLifeActivity.Walking, AmbientLifeActivity.Walking, c: ref ambient);
        }
        if (skiSite is { } slope)
        {
            var cycle = Edition == WorldEdition.Parts ? 3.4f : 6.4f;
            ambient.slope = slope; var bottom = SlopePoint(6f, cycle, 18f, ref ambient); var top = SlopePoint(6f, cycle + 13f, -20f, ref ambient);
            AddAmbientRoute("ski:rig", AmbientLifeKind.SkiLift, bottom, top, 0, AmbientLifeActivity.Walking, AmbientLifeActivity.Walking, c: ref ambient);
            var seats = legacy ? 6 : 4;
            // Chair phases spread evenly over the 80-second loop: with 6 seats they are 0, 13.3,
            // 26.7 and so on.
            for (var i = 0; i < seats; i++) AddAmbientRoute("ski:chair:" + i, AmbientLifeKind.SkiChair, bottom, top, i * 80f / seats, AmbientLifeActivity.Walking, AmbientLifeActivity.Walking, c: ref ambient);
            // Each skier copies the matching chair's phase, which pairs skier i with chair i.
            if (Edition == WorldEdition.Parts)
                for (var i = 0; i < seats; i++) AddAmbientRoute("ski:skier:" + i, AmbientLifeKind.Skier, bottom, top, i * 80f / seats, AmbientLifeActivity.Walking, AmbientLifeActivity.Walking, slope.QuarterTurns * MathF.PI * .5f, c: ref ambient);
        }
        if (Edition == WorldEdition.Parts)
        {
            AddAmbientRoute("air:balloon", AmbientLifeKind.Balloon, airport + new Vector3(-68, 26, -45), airport + new Vector3(68, 26, 45), 9, AmbientLifeActivity.Walking, AmbientLifeActivity.Walking, 0, c: ref ambient);
            // Only the first park site gets fair visitors.
            foreach (var park in _worldAttractions)
                if (park.Id == "brickpark")
                {
                    var fair = new ParkScope { park = park };
                    AddAmbientRoute("fair:visitor", AmbientLifeKind.Person, ParkPoint(-12f, 25f, ref fair), ParkPoint(-19f, 25f, ref fair), 18f, AmbientLifeActivity.Waving, AmbientLifeActivity.Shopping, park.QuarterTurns * MathF.PI * .5f, c: ref ambient);
                    AddAmbientRoute("fair:caretaker", AmbientLifeKind.Person, ParkPoint(14f, 24f, ref fair), ParkPoint(20f, 24f, ref fair), 29f, AmbientLifeActivity.Sweeping, AmbientLifeActivity.Waving, park.QuarterTurns * MathF.PI * .5f, c: ref ambient);
                    break;
                }
            if (PartsLayoutVersion >= 7)
            {
                var groundSquare = 0;
                foreach (var building in BrickQualityCityPlan.ForLayout(PartsLayoutVersion))
                {
                    // Covers at most the first six buildings. The counter is incremented before
                    // use, so phases run 5.3 to 31.8 and the first building gets Walking.
                    if (groundSquare++ >= 6) break;
                    var spawn = building.Depth * .5f + 3f;
                    AddAmbientRoute("square:" + building.Id, AmbientLifeKind.Person, building.ToWorld(-3f, (float)(1.2f - building.BaseLift), spawn), building.ToWorld(3f, (float)(1.2f - building.BaseLift), spawn), groundSquare * 5.3f, (groundSquare % 2) == 0 ? AmbientLifeActivity.Shopping : AmbientLifeActivity.Walking, AmbientLifeActivity.Waving, building.QuarterTurns * MathF.PI * .5f, c: ref ambient);
                }
            }
        }
    }
    /// <summary>
    /// Tries the route and then copies shifted 2, 4, 6 and 8 units along the facing direction. It
    /// keeps the first copy with ground under every sample, no blocking geometry, and floor heights
    /// within .11 of each other.
    /// </summary>
    private bool TryAmbientGroundRoute(AmbientLifeRoute route, out AmbientGroundRoute result)
    {
        result = default;
        var lateral = new Vector3(MathF.Sin(route.FacingYaw), 0, MathF.Cos(route.FacingYaw));
        for (var rung = 0; rung < 5; rung++)
        {
            var offset = lateral * (rung * 2f);
            var a0 = route.A + offset;
            var b0 = route.B + offset;
            var clear = true;
            var low = float.PositiveInfinity;
            var high = float.NegativeInfinity;
            // About one sample per unit of length; a zero-length route takes a single sample at A.
            var samples = (int)MathF.Ceiling(Vector3.Distance(a0, b0));
            for (var sample = 0; sample <= samples; sample++)
            {
                var point = Vector3.Lerp(a0, b0, samples == 0 ? 0 : (float)sample / samples);
                var (x, z) = ((int)MathF.Floor(point.X), (int)MathF.Floor(point.Z));
                // Do not resolve across a missing/unloaded chunk.
                if (World.ChunkAt(x >> 4, z >> 4) == null) return false;
                if (World.PartWorld is { } parts && !parts.CanQueryCached(point - new Vector3(2, .8f, 2), point + new Vector3(2, 3, 2))) return false;
                float? support = null;
                if (World.PartWorld != null)
                    support = World.PartSupportHeight(new(point.X - .32f, point.Z - .32f), new(point.X + .32f, point.Z + .32f), route.A.Y + .15f, route.A.Y - .8f);
                else
                    for (var y = Math.Min(World.Height - 1, (int)MathF.Floor(route.A.Y + .1f)); y >= Math.Max(0, (int)MathF.Floor(route.A.Y - .9f)); y--)
                        if (World.IsSolid(x, y, z)) { support = y + 1; break; }
                if (support is not { } floor) { clear = false; break; }
                point.Y = floor;
                // Clearance is checked with a wider box in the Parts edition (.95 each way) than
                // in block worlds (.38).
                var radius = Edition == WorldEdition.Parts ? .95f : .38f;
                var feet = point + new Vector3(-radius, .025f, -radius);
                var head = point + new Vector3(radius, 1.85f, radius);
                if (World.PartWorld != null)
                {
                    if (World.OverlapsPartStaticGeometry(feet, head)) { clear = false; break; }
                }
                else
                {
                    for (var y = (int)MathF.Floor(feet.Y); y <= (int)MathF.Floor(head.Y) && clear; y++)
                        for (var bx = (int)MathF.Floor(feet.X); bx <= (int)MathF.Floor(head.X) && clear; bx++)
                            for (var bz = (int)MathF.Floor(feet.Z); bz <= (int)MathF.Floor(head.Z); bz++)
                                if (World.IsSolid(bx, y, bz)) { clear = false; break; }
                }
                high = MathF.Max(high, floor);
                low = MathF.Min(low, floor);
            }
            if (!clear || high - low > .11f) continue;
            // Both ends are raised to the highest floor sampled so the walker never sinks into a
            // step.
            result = new(World.EditRevision, World.PartWorld, World.PartWorld?.Revision ?? 0, route with { A = a0 with { Y = high }, B = b0 with { Y = high } }, true);
            return true;
        }
        // When all five copies fail, a blocked result is still returned and cached, so the route
        // stays hidden without being refitted until a revision changes.
        result = new(World.EditRevision, World.PartWorld, World.PartWorld?.Revision ?? 0, route, false);
        return true;
    }
}
