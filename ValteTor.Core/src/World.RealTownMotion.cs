using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// How the real town's boats, cranes and circuit plane move, the sets imported into the town,
/// the beach walkers and the clock that drives the figures' mini stories.
/// </summary>
public sealed partial class World : IBlockSink
{
    /// <summary>Bits of a town life pose, as the renderer reads them.</summary>
    private static class TownLifeFlags
    {
        public const int None = 0, Walking = 1, Waving = 2, Dancing = 4, Music = 8;
    }

    /// <summary>Bits a moving life actor sets on itself while it walks or gestures.</summary>
    private static class LifeActorFlags
    {
        public const int Walking = TownLifeFlags.Walking, Gesturing = TownLifeFlags.Waving;
    }

    /// <summary>The figure of a display set that is its visitor, given the guide card.</summary>
    private static class VisitorFigure
    {
        public const int Visitor = 0;
    }

    private static bool IsValidBlock(BlockType block) => (byte)block < (byte)BlockType.Count;

    /// <summary>Marks a loaded chunk's mesh out of date.</summary>
    private void Touch(int cx, int cz)
    {
        if (!_chunks.TryGetValue(Key(cx, cz), out var chunk)) return;
        chunk.Dirty = true;
        chunk.MeshVersion++;
    }

    // ----- sets imported into the town -----

    /// <summary>Spots read at start from the real-town spot file beside the program, if there is one.</summary>
    private static IReadOnlyDictionary<string, RealTownSpot[]> LoadRealTownSpots()
    {
        string file = Path.Combine(AppContext.BaseDirectory, "realtown", "realtown-spots.bin");
        try
        {
            if (File.Exists(file))
            {
                using var stream = File.OpenRead(file);
                return EnrichImportedSetSpots(ReadRealTownSpots(stream));
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or EndOfStreamException) { }
        return EnrichImportedSetSpots(new Dictionary<string, RealTownSpot[]>(StringComparer.Ordinal));
    }

    /// <summary>Adds a seat spot for every seat of the imported trains' cars to their model's spots.</summary>
    private static IReadOnlyDictionary<string, RealTownSpot[]> EnrichImportedSetSpots(IReadOnlyDictionary<string, RealTownSpot[]> spots)
    {
        if (BrickRealTownPlan.ImportedTrains.Length == 0) return spots;
        var result = new Dictionary<string, RealTownSpot[]>(StringComparer.Ordinal);
        foreach (var (model, list) in spots) result[model] = list;
        foreach (var train in BrickRealTownPlan.ImportedTrains)
        {
            var seats = new List<RealTownSpot>(result.TryGetValue(train.Model, out var known) ? known : []);
            foreach (var car in train.Cars)
                foreach (var seat in car.Seats)
                    if (!seat.Occupied)
                        seats.Add(new RealTownSpot("seat", seat.At, seat.Facing, train.Name));
            result[train.Model] = seats.ToArray();
        }
        return result;
    }

    /// <summary>Adds the vehicles of extra models to the installed ones; a model already installed keeps its own.</summary>
    private static IReadOnlyDictionary<string, RealTownVehicle[]> EnrichImportedSetVehicles(
        IReadOnlyDictionary<string, RealTownVehicle[]> vehicles, IReadOnlyDictionary<string, RealTownVehicle[]>? extra)
    {
        if (extra is null || extra.Count == 0) return vehicles;
        var result = new Dictionary<string, RealTownVehicle[]>(StringComparer.Ordinal);
        foreach (var (model, list) in vehicles) result[model] = list;
        foreach (var (model, list) in extra) result.TryAdd(model, list);
        return result;
    }

    private static ImportedCrane? ImportedCraneOf(string model, int vehicle)
    {
        foreach (var crane in ImportedCranes)
            if (crane.Model == model && crane.Vehicle == vehicle) return crane;
        return null;
    }

    /// <summary>How much further away a vehicle of an imported train may be boarded, the height of its step.</summary>
    private static float ImportedBoardingStep(string model, RealTownVehicle vehicle)
    {
        foreach (var train in BrickRealTownPlan.ImportedTrains)
            if (train.Model == model && train.Cars.Length > 0)
                return MathF.Max(0f, train.Cars[0].Seats.Length > 0 ? train.Cars[0].Seats[0].At.Y : 0f);
        return 0f;
    }

    /// <summary>An imported train drives at its own speed; every other model at the town's.</summary>
    private static float ImportedVehiclePace(string model)
    {
        foreach (var train in BrickRealTownPlan.ImportedTrains)
            if (train.Model == model) return Math.Clamp(train.Speed / 2f, 0.25f, 2f);
        return 1f;
    }

    private static string? ImportedVehicleName(string model, RealTownVehicle vehicle)
    {
        foreach (var train in BrickRealTownPlan.ImportedTrains)
            if (train.Model == model) return "de " + train.Name;
        return null;
    }

    // ----- cranes -----

    private void TakeCrane(TownTraffic car, ImportedCrane crane, RealTownVehicle roster, Vector2 home, Vector2 homeForward)
    {
        car.Crane = crane;
        car.CraneHome = home;
        car.CraneHomeForward = homeForward;
        car.CraneParts = new HashSet<int>(roster.Instances);
        car.Distance = 0f;
        if (!_takenCranes.Contains(car)) _takenCranes.Add(car);
    }

    /// <summary>
    /// A slewing crane turns round its home with the steering; a travelling one runs along its
    /// track between its travel limits.
    /// </summary>
    private void RunCrane(TownTraffic car, float steering, float dt)
    {
        var crane = car.Crane!;
        if (crane.Slews)
        {
            car.YawRate = steering * CraneSlewRate;
            float turn = car.YawRate * dt, cos = MathF.Cos(turn), sin = MathF.Sin(turn);
            car.Forward = Vector2.Normalize(new Vector2(car.Forward.X * cos - car.Forward.Y * sin, car.Forward.X * sin + car.Forward.Y * cos));
            return;
        }
        car.Speed = steering * 1.5f;
        car.Distance = Math.Clamp(car.Distance + car.Speed * dt, crane.MinTravel, crane.MaxTravel);
        car.Centre = car.CraneHome + car.CraneHomeForward * car.Distance;
    }

    /// <summary>Flat distance from a point to the nearest foot of a crane standing at a centre.</summary>
    private static float CraneFootDistance(Vector2 point, Vector2 centre, Vector2 forward, ImportedCrane crane)
    {
        var side = new Vector2(-forward.Y, forward.X);
        float best = Vector2.Distance(point, centre);
        foreach (var foot in crane.Feet)
            best = MathF.Min(best, Vector2.Distance(point, centre + forward * foot.X + side * foot.Y));
        return best;
    }

    // ----- boats -----

    /// <summary>
    /// A boat with a skipper: the throttle sets its speed, the steering turns it while it moves,
    /// and it only goes where there is water under its bow; it trims, heels and rides the swell.
    /// </summary>
    private void SailRealTownVehicle(TownTraffic car, float throttle, float steering, float dt)
    {
        float target = throttle > 0f ? 5f * throttle : 2f * throttle;
        float rate = throttle == 0f ? 1f : 2f;
        car.Speed = car.Speed < target ? MathF.Min(target, car.Speed + rate * dt) : MathF.Max(target, car.Speed - rate * dt);
        float grip = Math.Clamp(MathF.Abs(car.Speed) / 2f, 0.2f, 1f);
        car.YawRate = steering * 0.9f * grip * MathF.Sign(car.Speed == 0f ? 1f : car.Speed);
        float turn = car.YawRate * dt, cos = MathF.Cos(turn), sin = MathF.Sin(turn);
        car.Forward = Vector2.Normalize(new Vector2(car.Forward.X * cos - car.Forward.Y * sin, car.Forward.X * sin + car.Forward.Y * cos));
        var next = car.Centre + car.Forward * car.Speed * dt;
        var bow = next + car.Forward * MathF.Sign(car.Speed) * car.HalfLength;
        if (PartsTerrainSource is { } terrain && !terrain.HasWater((int)MathF.Floor(bow.X), (int)MathF.Floor(bow.Y)))
        {
            // Running aground stops the boat with a knock at its bow.
            car.Bump = MathF.Min(1f, MathF.Abs(car.Speed) / 5f);
            car.BumpAt = bow;
            car.Speed = 0f;
        }
        else car.Centre = next;
        car.Trim = -0.02f * car.Speed;
        car.Heel = -steering * 0.08f * MathF.Min(1f, MathF.Abs(car.Speed) / 4f);
        car.Bump = MathF.Max(0f, car.Bump - dt);
        Swell(car, dt, 1f);
    }

    /// <summary>A boat nobody steers drifts to a stop and rocks on the water while someone is near to see it.</summary>
    private void LieInTheWater(TownTraffic car, float dt, bool watched)
    {
        car.Speed = MathF.Abs(car.Speed) < 0.05f ? 0f : car.Speed * MathF.Max(0f, 1f - dt);
        car.Trim += (0f - car.Trim) * MathF.Min(1f, dt * 2f);
        car.Heel += (0f - car.Heel) * MathF.Min(1f, dt * 2f);
        // Unseen boats fade their swell out, so nothing keeps moving where nobody looks.
        car.SwellFade = Math.Clamp(car.SwellFade + (watched ? dt : -dt), 0f, 1f);
        Swell(car, dt, car.SwellFade);
    }

    private static void Swell(TownTraffic car, float dt, float amount)
    {
        car.BoatClock += dt;
        float clock = (float)car.BoatClock;
        car.Heave = 0.05f * MathF.Sin(clock * 1.7f) * amount;
        car.Pitch = car.Trim + 0.015f * MathF.Sin(clock * 1.3f + 0.7f) * amount;
        car.Roll = car.Heel + 0.025f * MathF.Sin(clock * 0.9f) * amount;
    }

    /// <summary>Whether anyone stands within sight of a boat.</summary>
    private static bool BoatWatched(TownTraffic car, ReadOnlySpan<Vector3> people)
    {
        foreach (var person in people)
            if (Vector2.DistanceSquared(new Vector2(person.X, person.Z), car.Centre) < 80f * 80f) return true;
        return false;
    }

    /// <summary>The boat's pitch and roll about its own heading.</summary>
    private static Quaternion BoatLean(TownTraffic car)
    {
        float yaw = MathF.Atan2(car.Forward.X, car.Forward.Y);
        return Quaternion.CreateFromYawPitchRoll(yaw, car.Pitch, car.Roll) * Quaternion.Inverse(Quaternion.CreateFromYawPitchRoll(yaw, 0f, 0f));
    }

    /// <summary>A point on the deck carried along as the hull leans and heaves about its waterline.</summary>
    private static Vector3 OnBoatDeck(TownTraffic car, Vector3 ground, Vector3 point, Quaternion tilt)
    {
        return ground + Vector3.Transform(point - ground, tilt) + Vector3.UnitY * car.Heave;
    }

    // ----- the circuit plane -----

    /// <summary>Sets the circuit plane on its flight path at its distance.</summary>
    private void PlaceCircuit(TownTraffic car)
    {
        var at = CircuitPose(car.Distance, out var forward, out _, out _);
        car.Centre = new Vector2(BrickRealTownPlan.OriginX + at.X, BrickRealTownPlan.OriginZ + at.Z);
        car.Y = RealTownRoadY + at.Y;
        car.Forward = new Vector2(forward.X, forward.Z);
    }

    /// <summary>Flies the circuit plane on along its path, holding at a waypoint for its wait.</summary>
    private void AdvanceCircuit(TownTraffic car, float dt)
    {
        CircuitPose(car.Distance, out _, out float speed, out int sample);
        if (car.Hold > 0f) car.Hold = MathF.Max(0f, car.Hold - dt);
        else
        {
            float before = car.Distance;
            car.Distance += MathF.Max(0.5f, speed) * dt;
            CircuitPose(car.Distance, out _, out _, out int reached);
            // Passing onto a sample that carries a wait holds the plane there.
            if (reached != sample && _circuitWait![reached] > 0f)
            {
                car.Hold = _circuitWait[reached];
                car.Distance = MathF.Max(before, _circuitAlong![reached] + MathF.Floor(car.Distance / _circuitLength) * _circuitLength);
            }
        }
        car.Speed = car.Hold > 0f ? 0f : speed;
        PlaceCircuit(car);
    }

    // ----- beach walkers -----

    /// <summary>Puts every beach walker at a place of its own along the beach.</summary>
    private void PlaceBeachLifeAtStart()
    {
        for (int i = 0; i < _beachWalkers.Count; i++)
        {
            var walker = _beachWalkers[i];
            _beachRandom = _beachRandom * 1664525u + 1013904223u;
            float x = -50f + (_beachRandom >> 8) % 340u;
            walker.S = x;
            walker.Dir = (_beachRandom & 1u) == 0 ? 1 : -1;
            PlaceBeachWalker(walker);
        }
    }

    /// <summary>Beach walkers stroll along the sand between the beach top and the water and turn back at its ends.</summary>
    private void UpdateBeachLife(float dt, ReadOnlySpan<TownLifePerson> people)
    {
        foreach (var walker in _beachWalkers)
        {
            if (walker.Hidden) continue;
            walker.S += walker.Dir * 0.9f * dt;
            if (walker.S < -50f || walker.S > 290f) walker.Dir = -walker.Dir;
            PlaceBeachWalker(walker);
            walker.Flags = TownLifeFlags.Walking;
        }
    }

    private static void PlaceBeachWalker(LifeActor walker)
    {
        float x = walker.S, z = (BrickRealTownPlan.BeachTop(x) + BrickRealTownPlan.Shore(x)) * 0.5f;
        walker.At = new Vector3(BrickRealTownPlan.OriginX + x, BrickRealTownPlan.GroundAt(x, z) + 1.3f, BrickRealTownPlan.OriginZ + z);
        walker.Facing = walker.Dir > 0 ? MathF.PI / 2f : -MathF.PI / 2f;
    }

    // ----- the mini stories' clock -----

    /// <summary>
    /// Moves the town's mini stories on: figures near anyone advance every frame, the rest only
    /// when their next step falls due.
    /// </summary>
    private void UpdateTownMiniStories(float dt, ReadOnlySpan<TownLifePerson> people)
    {
        EnsureTownMiniStories();
        if (_miniHumans.Count == 0 || !float.IsFinite(dt) || dt <= 0f) return;
        _miniSeconds += dt;
        _miniTick++;
        _miniActivationBudget = 8;
        _miniNearDecisions = _miniFarDecisions = 0;
        int reach = (int)MathF.Ceiling(TownStoryViewDistance / MiniCell);
        foreach (var person in people)
        {
            long centre = MiniCellKey(person.Feet);
            int cx = (int)(centre >> 32), cz = (int)(uint)centre;
            for (int dz = -reach; dz <= reach; dz++)
                for (int dx = -reach; dx <= reach; dx++)
                {
                    long key = ((long)(cx + dx) << 32) | (uint)(cz + dz);
                    if (!_miniCells.TryGetValue(key, out var cell)) continue;
                    foreach (var state in cell.ToArray())
                    {
                        if (state.LastNearTick == _miniTick || state.OwnRoutine) continue;
                        if (Vector3.DistanceSquared(state.At, person.Feet) > TownStoryViewDistance * TownStoryViewDistance) continue;
                        state.LastNearTick = _miniTick;
                        _miniNearDecisions++;
                        AdvanceMini(state, people, true);
                    }
                }
        }
        // Far figures only take their due steps, a bounded number per frame.
        int budget = 256;
        while (budget-- > 0 && _miniDue.TryPeek(out var item, out var due) && due.Distance <= _miniSeconds)
        {
            _miniDue.Dequeue();
            var (state, version) = item;
            if (!state.HasEvent || version != state.Schedule) continue;
            state.HasEvent = false;
            if (state.LastNearTick == _miniTick) continue;
            _miniFarDecisions++;
            AdvanceMini(state, people, false);
        }
        UpdateMiniConcerts();
        UpdateMiniRideRiders();
    }

    /// <summary>
    /// One figure's story at this moment: a walk goes on along its route (waiting for people in
    /// the way when someone can see it), a door leg takes it in or out, and a step that is done
    /// hands on to the next.
    /// </summary>
    private void AdvanceMiniCore(MiniStoryState state, ReadOnlySpan<TownLifePerson> people, bool nearby)
    {
        if (state.Story < 0 || state.Story >= BrickRealTownPlan.MiniStories.Length) return;
        double now = _miniSeconds;
        double elapsed = state.Last > 0 ? Math.Max(0, now - state.Last) : 0;
        state.Last = now;
        var step = CurrentMiniStep(state);
        if (state.Stage is TownStoryStage.Going or TownStoryStage.Returning && state.Route.Length > 1)
        {
            double span = Math.Max(1e-3, state.Due - state.Started);
            float t = (float)Math.Clamp((now - state.Started) / span, 0, 1);
            float along = state.FromS + (state.ToS - state.FromS) * t;
            var point = MiniRoutePoint(state, along, out var direction) + state.WalkOffset * (1f - t);
            bool blocked = false;
            if (nearby)
                foreach (var person in people)
                    if (MiniPersonBlocks(state.At, point, person.Feet)) { blocked = true; break; }
            if (blocked)
            {
                // Held up: the walk and its end move on by the time spent waiting, until patience runs out.
                state.WalkStall += (float)elapsed;
                state.Started += elapsed;
                state.Action = TownStoryAction.Wait;
                if (state.WalkStall < MiniWalkPatience)
                {
                    ScheduleMini(state, state.Due + elapsed);
                    return;
                }
                state.Blocked = true;
            }
            else
            {
                state.WalkStall = 0;
                state.S = along;
                state.At = point;
                state.Action = TownStoryAction.Walk;
                MiniWalkingFacing(state, direction * MathF.Sign(state.ToS - state.FromS));
            }
        }
        if (now + 1e-6 < state.Due && !state.Blocked)
        {
            if (!state.HasEvent) ScheduleMini(state, state.Due);
            PutMiniCell(state);
            return;
        }
        if (step.Kind == TownMiniStoryPrimitive.UseDoor && !state.Blocked && state.Door >= 0)
        {
            // A door leg ends on the side it was going to.
            state.Entered = step.Target == TownMiniStoryTarget.Inside;
            state.At = state.Entered ? state.PortalInside : state.PortalOutside;
            state.Visible = !state.Entered;
        }
        if (state.Blocked && ++state.BlockedTries >= MiniBlockedTries)
        {
            // A figure that keeps getting stuck goes back home and starts its story over.
            state.At = state.Home;
            state.S = state.Route.Length > 1 ? ProjectMiniRoute(state, state.Home) : 0;
            state.Entered = false;
            state.Visible = true;
            state.Step = BrickRealTownPlan.MiniStories[state.Story].Steps.Length - 1;
            state.BlockedTries = 0;
        }
        MiniNext(state);
        PutMiniCell(state);
    }
}
