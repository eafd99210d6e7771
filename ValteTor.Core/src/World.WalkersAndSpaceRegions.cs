/*
 * Answers collision and support queries against the moving vehicles of the real town, runs the
 * shop visits in which a car stops at a door and its rider walks inside and back, and assigns and
 * records space regions for other bodies. Each traffic query first checks the town's padded bounds
 * and then calls EnsureRealTownTraffic before it reads _traffic. Every car test reduces the car to
 * a rotated rectangle on the XZ plane, from RealTownRoadY up to RealTownRoadY plus its height, and
 * checks it with RectsOverlap. VisitSpeedLimit keeps per-car state in _visits, and PublishWalkers
 * turns that state and any waiting riders into the _walkers list. Space regions live in
 * _spaceRegions, sorted by body, and each new reservation refreshes the profile string that
 * ExportSpaceRegions returns.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink {
    /// <summary>
    /// Separating-axis test for two rectangles given by centre, forward direction, half-length
    /// along forward and half-width along the right vector (f.Y, -f.X). It tests the four edge
    /// normals, and a gap on any one of them means no overlap. A projected distance equal to the
    /// sum of radii counts as apart, so rectangles that only touch do not overlap.
    /// </summary>
    static bool RectsOverlap(Vector2 a, Vector2 af, float al, float aw, Vector2 b, Vector2 bf, float bl, float bw) {
        var ar = new Vector2(af.Y, -af.X);
        var br = new Vector2(bf.Y, -bf.X);
        var delta = b - a;
        Span<Vector2> axes = [af, ar, bf, br];
        foreach (var axis in axes) {
            float ra = al * MathF.Abs(Vector2.Dot(af, axis)) + aw * MathF.Abs(Vector2.Dot(ar, axis));
            float rb = bl * MathF.Abs(Vector2.Dot(bf, axis)) + bw * MathF.Abs(Vector2.Dot(br, axis));
            if (MathF.Abs(Vector2.Dot(delta, axis)) >= ra + rb) return false;
        }
        return true;
    }

    public static int RealTownStreetCount => TownStreets.Length;

    /// <summary>
    /// Inputs are absolute X/Z bounds, and the plan's area is shifted by its origin before
    /// comparing.
    /// </summary>
    bool InRealTownArea(float minX, float minZ, float maxX, float maxZ) {
        var area = BrickRealTownPlan.Area; float ox = BrickRealTownPlan.OriginX, oz = BrickRealTownPlan.OriginZ;
        // Padded by 12 on every side, so boxes just outside the plan still count. Always
        // false when PartWorld is null.
        return PartWorld != null && maxX >= ox + area.MinX - 12f && minX <= ox + area.MaxX + 12f
            && maxZ >= oz + area.MinZ - 12f && minZ <= oz + area.MaxZ + 12f;
    }

    /// <summary>
    /// Reports whether an upright box hits any grounded car body. Cars that are airborne or held by
    /// a crane are ignored, as are boxes lying fully at or below road level.
    /// </summary>
    bool OverlapsRealTownTraffic(Vector3 min, Vector3 max) {
        if (!InRealTownArea(min.X, min.Z, max.X, max.Z)) return false; EnsureRealTownTraffic();
        if (_traffic.Count == 0 || max.Y <= RealTownRoadY) return false;
        // The box becomes a centre and half-extents on the XZ plane, with the vector's Y holding
        // Z.
        var xz = new Vector2((min.X + max.X) * .5f, (min.Z + max.Z) * .5f);
        float hx = (max.X - min.X) * .5f, hz = (max.Z - min.Z) * .5f;
        foreach (var car in _traffic) {
            // Cheap reject before the full test: the sum of all four half-extents bounds how far
            // apart two overlapping centres can be. Example: half-length 2, half-width 1, box 0.5
            // by 0.5 gives radius 4.01, so a squared distance above about 16.08 skips the car. The
            // box passes forward (0,1), so hz is its half-length along Z and hx its half-width
            // along X. While a leaving box is set, cars whose body lies in it do not count.
            if (car.Air < 0 && car.Crane == null && min.Y < RealTownRoadY + car.Height
                && Vector2.DistanceSquared(car.Centre, xz) <= (car.HalfLength + car.HalfWidth + hx + hz + .01f) * (car.HalfLength + car.HalfWidth + hx + hz + .01f)
                && RectsOverlap(car.Centre, car.Forward, car.HalfLength, car.HalfWidth, xz, new(0, 1), hz, hx)
                && !(_leavingTraffic && BodyInBox(car, _leavingMin, _leavingMax))) return true;
        }
        return false;
    }

    // Does a vehicle's rotated rectangle occupy a column of space? (Top down.)
    static bool BodyInBox(TownTraffic car, Vector3 min, Vector3 max) {
        // The car occupies RealTownRoadY up to RealTownRoadY + Height, and any vertical overlap
        // with the box passes on to the top-down test.
        if (car.Air >= 0 || car.Crane != null || min.Y >= RealTownRoadY + car.Height || max.Y <= RealTownRoadY) return false;
        return RectsOverlap(car.Centre, car.Forward, car.HalfLength, car.HalfWidth,
            new Vector2((min.X + max.X) * .5f, (min.Z + max.Z) * .5f), new(0, 1), (max.Z - min.Z) * .5f, (max.X - min.X) * .5f);
    }

    /// <summary>
    /// A standing person is modelled as a 0.6 by 0.6 column, 1.8 tall, above the feet.
    /// </summary>
    static bool PersonInBox(TownTraffic car, Vector3 feet)
        => BodyInBox(car, feet - new Vector3(.3f, 0, .3f), feet + new Vector3(.3f, 1.8f, .3f));

    /// <summary>
    /// roof gets the highest car top among bodies in the box and stays negative infinity when there
    /// are none, which makes the result false.
    /// </summary>
    internal bool InRealTownTraffic(Vector3 min, Vector3 max, out float roof) {
        roof = float.NegativeInfinity;
        if (!InRealTownArea(min.X, min.Z, max.X, max.Z)) return false; EnsureRealTownTraffic();
        foreach (var car in _traffic) if (BodyInBox(car, min, max)) roof = MathF.Max(roof, RealTownRoadY + car.Height);
        return roof > float.NegativeInfinity;
    }

    /// <summary>
    /// Until EndLeavingRealTownTraffic is called, OverlapsRealTownTraffic ignores any car whose
    /// body lies inside this box.
    /// </summary>
    internal void BeginLeavingRealTownTraffic(Vector3 min, Vector3 max) { _leavingMin = min; _leavingMax = max; _leavingTraffic = true; }
    internal void EndLeavingRealTownTraffic() => _leavingTraffic = false;

    // Walking mode may rest on a vehicle body: the highest support within a vertical band.
    float? RealTownTrafficSupport(Vector2 min, Vector2 max, float maximumY, float minimumY) {
        // min and max are XZ corners with Y holding Z. Only car roofs between minimumY and
        // maximumY (plus 0.0001) count.
        if (!InRealTownArea(min.X, min.Y, max.X, max.Y)) return null; EnsureRealTownTraffic();
        float? best = null; var xz = (min + max) * .5f;
        foreach (var car in _traffic) {
            // A car is skipped when its roof is not higher than the best support already found, so
            // the loop keeps the highest roof.
            if (car.Air >= 0 || car.Crane != null || RealTownRoadY + car.Height > maximumY + .0001f || RealTownRoadY + car.Height < minimumY
                || best is { } supported && supported >= RealTownRoadY + car.Height) continue;
            if (RectsOverlap(car.Centre, car.Forward, car.HalfLength, car.HalfWidth,
                    xz, new(0, 1), (max.Y - min.Y) * .5f, (max.X - min.X) * .5f)) best = RealTownRoadY + car.Height;
        }
        return best;
    }

    // The ride words of a catalogue vehicle.
    static RealTownRideWords? VehicleRideWords(string model) {
        var v = BrickRealTownPlan.VehicleRide(model);
        // Null when the catalogue has no ride record for the model.
        return v is not { } ride ? null : new RealTownRideWords(ride.Emoji, ride.Name, ride.Board, ride.Noun);
    }
    static float LevelRideSpeed(string model, float speed, float dt) {
        float cruise = RideCruise(model);
        // The result is never below 2.2. Above that it rises by at most 1.2*dt per step, up
        // to cruise. Example: cruise 5, speed 2.2, 1.2*dt 0.5 gives 2.7.
        return cruise <= 2.2f ? MathF.Max(speed, 2.2f) : MathF.Max(speed, MathF.Min(cruise, MathF.Max(2.2f, speed) + 1.2f * dt));
    }
    /// <summary>
    /// Cached per model, with a null model stored under the empty key. Models without a ride record
    /// use a cruise of 2.2.
    /// </summary>
    static float RideCruise(string model)
        => _rideCruise.GetOrAdd(model ?? "", key => BrickRealTownPlan.VehicleRide(key) is { } ride ? ride.Cruise : 2.2f);

    /// <summary>
    /// PublishWalkers fills this list again on each call.
    /// </summary>
    public IReadOnlyList<RealTownWalker> RealTownWalkers { get { EnsureRealTownTraffic(); return _walkers; } }

    // All ground-floor doors along one street and side, ordered by road distance (cached).
    ShopStop[] ShopStopsFor(int street, float lane) {
        // Results are cached per street and lane, including empty ones. Streets along Z never get
        // stops.
        if (_shopStops.TryGetValue((street, lane), out var stops)) return stops;
        if (StreetAlongZ(street)) return _shopStops[(street, lane)] = [];
        var list = new List<ShopStop>(); var s = TownStreets[street];
        // The tuple holds the street's start X, end X and line Z. The road distance runs the
        // street length on one side, then PI times the lane, then back along the other side.
        float centre = s.Item2 - s.Item1, spur = MathF.PI * lane;
        var buildings = BrickRealTownPlan.Buildings; var doors = RealTownModelDoors;
        if (doors != null) for (int b = 0; b < buildings.Length; b++)
            if (doors.TryGetValue(buildings[b].Model, out var parts)) for (int p = 0; p < parts.Length && p < 1024; p++) {
                var part = parts[p];
                // Only parts starting at or below 1.2 count, which keeps to the ground
                // floor.
                if (part.Min.Y > 1.2f) continue;
                var c = BrickPartPlacement.Rotate(part.Min, buildings[b].QuarterTurns);
                var d = BrickPartPlacement.Rotate(part.Max, buildings[b].QuarterTurns);
                var min = Vector3.Min(c, d) + BrickRealTownPlan.WorldPosition(buildings[b]); var max = Vector3.Max(c, d) + BrickRealTownPlan.WorldPosition(buildings[b]);
                // Parts deeper in Z than wide in X are dropped.
                if (max.Z - min.Z > max.X - min.X) continue;
                var centroid = (min + max) * .5f; float x = centroid.X - BrickRealTownPlan.OriginX, z = centroid.Z - BrickRealTownPlan.OriginZ;
                var facing = MathF.Sign(z - s.Item3); if (facing == 0) continue;
                // The door must lie within 13 of the lane line on its side and at least 4 in from
                // each street end.
                if (MathF.Abs(z - (s.Item3 + facing * lane)) > 13f || x < s.Item1 + 4 || x > s.Item2 - 4) continue;
                // Example: street from X 0 to 100, lane 3, door at x 30 on the higher-Z side gives
                // 100 + 9.42 + 70 = 179.42. On the lower side it gives 30.
                float roadX = facing < 0 ? x - s.Item1 : centre + spur + (s.Item2 - x);
                // The car stops 1.2 back from the door towards the road. The walker's
                // target sits 1.4 inside it.
                var stop = new Vector3(centroid.X, min.Y, centroid.Z - facing * 1.2f);
                var front = new Vector3(centroid.X, min.Y, centroid.Z + facing * 1.4f);
                list.Add(new(roadX, b * 1024 + p, stop, front, facing));
            }
        list.Sort((p, q) => p.Distance.CompareTo(q.Distance));
        return _shopStops[(street, lane)] = list.ToArray();
    }

    // Trade on foot. Returns the speed cap for the coming step (0 while browsing).
    float VisitSpeedLimit(TownTraffic car, float dt, ReadOnlySpan<Vector3> people) {
        // Only grounded cars that are neither buses nor boats make visits, and float.MaxValue
        // means no cap.
        if (car.Air >= 0 || car.Bus || car.Boat) return float.MaxValue;
        if (!_visits.TryGetValue(car, out var visit))
            _visits[car] = visit = new() { NextVisit = 60f + 120f * Hash01(car.Building * 131 + car.Vehicle) };
        switch (visit.State) {
            case Visit.None:
                visit.NextVisit -= dt;
                if (visit.NextVisit > 0) return float.MaxValue;
                var stops = ShopStopsFor(car.Street, car.Lane);
                float loop = LoopLength(car.Street, car.Lane);
                visit.NextVisit = 12f; // re-consider shortly; None again if nothing is due
                foreach (var stop in stops) {
                    // The double modulo wraps negative gaps onto the loop. Example: loop 200, stop
                    // at 10, car at 180 gives -170 % 200 + 200 = 30 ahead.
                    float ahead = ((stop.Distance - car.Distance) % loop + loop) % loop;
                    // Stops under 14 ahead are too close to brake for. Stops beyond 70
                    // are left for a later check.
                    if (ahead >= 14f && ahead <= 70f) {
                        visit.Stop = stop; visit.StopAt = car.Distance + ahead; visit.State = Visit.Stopping; break;
                    }
                }
                return float.MaxValue;
            case Visit.Stopping:
                // The speed cap falls linearly over the last 6 before StopAt. The car is snapped
                // exactly onto StopAt once it is within 0.25 and slower than 0.3.
                float gap = visit.StopAt - car.Distance;
                if (gap < .25f && car.Speed < .3f) {
                    car.Distance = visit.StopAt; car.Speed = 0; Place(car);
                    var side = new Vector3(0, 0, visit.Stop.Side);
                    // The seat is beside the car on the door's side (Side is ±1 in Z), half a unit
                    // past its flank.
                    visit.Seat = new Vector3(car.Centre.X, RealTownRoadY, car.Centre.Y) + side * (car.HalfWidth + .5f);
                    visit.Walker = visit.Seat; visit.State = Visit.ToDoor; visit.Leg2 = false; BeginLeg(visit, visit.Seat, visit.Stop.Front);
                    return 0;
                }
                return MathF.Max(0, car.Cruise * Math.Clamp(gap / 6f, 0f, 1f));
            case Visit.ToDoor:
                // Two legs: seat to Front, then with the door opened, Front to Inside. The door
                // also opens early once the walker is within 1.6 of Front.
                if (Walk(visit, dt, visit.Leg2 ? visit.Stop.Inside : visit.Stop.Front)) {
                    if (!visit.Leg2) { visit.Leg2 = true; OpenDoor(visit.Stop.Door); BeginLeg(visit, visit.Stop.Front, visit.Stop.Inside); }
                    else { visit.State = Visit.Inside; visit.Timer = 6f + 5f * Hash01((int)(car.Distance * 7)); }
                } else if (!visit.Leg2 && Vector3.Distance(visit.Walker, visit.Stop.Front) < 1.6f) OpenDoor(visit.Stop.Door);
                return 0;
            case Visit.Inside:
                // The close is retried each step while more than 4 of the timer remain. CloseDoor
                // leaves the door open while anyone stands near it.
                if (visit.Timer > 4f) CloseDoor(visit.Stop.Door, people);
                visit.Timer -= dt;
                if (visit.Timer <= 0) {
                    OpenDoor(visit.Stop.Door);
                    visit.State = Visit.FromDoor; visit.Leg2 = false; BeginLeg(visit, visit.Stop.Inside, visit.Stop.Front);
                }
                return 0;
            case Visit.FromDoor:
                // Reverses the route through Front back to the seat. The door is closed once the
                // walker is more than 1.4 past Front, and the next visit is set 90 plus 120 times
                // a hash away.
                if (Walk(visit, dt, visit.Leg2 ? visit.Seat : visit.Stop.Front)) {
                    if (!visit.Leg2) { visit.Leg2 = true; BeginLeg(visit, visit.Stop.Front, visit.Seat); }
                    else { visit.State = Visit.None; visit.NextVisit = 90f + 120f * Hash01((int)(car.Distance * 13) + car.Building); }
                } else if (visit.Leg2 && Vector3.Distance(visit.Walker, visit.Stop.Front) > 1.4f) CloseDoor(visit.Stop.Door, people);
                return 0;
            default: return float.MaxValue;
        }
    }

    /// <summary>
    /// Only turns the walker to face the target, and yaw 0 faces +Z. Near-zero horizontal moves
    /// keep the old yaw.
    /// </summary>
    static void BeginLeg(VisitState visit, Vector3 from, Vector3 to) {
        var delta = to - from;
        if (delta.X * delta.X + delta.Z * delta.Z > .0001f) visit.Yaw = MathF.Atan2(delta.X, delta.Z);
    }

    /// <summary>
    /// Moves the walker 1.4 units per second toward the target and snaps onto it when within one
    /// step. Returns true on the step that arrives.
    /// </summary>
    static bool Walk(VisitState visit, float dt, Vector3 target) {
        var delta = target - visit.Walker;
        float distance = delta.Length(), step = 1.4f * dt;
        if (delta.X * delta.X + delta.Z * delta.Z > .0001f) visit.Yaw = MathF.Atan2(delta.X, delta.Z);
        var previous = visit.Walker;
        if (distance <= step) visit.Walker = target; else visit.Walker += delta / distance * step;
        float moved = Vector2.Distance(new(previous.X, previous.Z), new(visit.Walker.X, visit.Walker.Z));
        // The gait phase advances by PI per unit walked, one full cycle per 2 units. Phase stays
        // put on a bad dt, and a jump over 1.5 resets it.
        if (float.IsFinite(moved) && moved <= 1.5f && float.IsFinite(dt) && dt > 0 && dt <= .25f)
            visit.Phase = (visit.Phase + moved * 2 * MathF.PI / 2) % (2 * MathF.PI);
        else if (moved > 1.5f) visit.Phase = 0;
        return distance <= step;
    }

    /// <summary>
    /// Toggles only when the door is closed, so repeated calls are harmless.
    /// </summary>
    void OpenDoor(int key) { if (!IsRealTownDoorOpen(key / 1024, key % 1024)) ToggleRealTownDoor(key); }
    void CloseDoor(int key, ReadOnlySpan<Vector3> people) {
        // Nothing happens if the door is already closed or has no known centre. Any person within
        // 1.6 on both X and Z keeps it open.
        if (!IsRealTownDoorOpen(key / 1024, key % 1024) || !TryRealTownDoorCentre(key, out var c)) return;
        foreach (var p in people)
            if (MathF.Abs(p.X - c.X) < 1.6f && MathF.Abs(p.Z - c.Z) < 1.6f) return; // hold it for the rider
        ToggleRealTownDoor(key);
    }

    void PublishWalkers() {
        _walkers.Clear();
        foreach (var (car, visit) in _visits)
            if (visit.State is Visit.ToDoor or Visit.FromDoor) _walkers.Add(new(car.Building, car.Vehicle, visit.Walker, visit.Yaw, true, visit.Phase, RealTownTrafficVehicles?[BrickRealTownPlan.Buildings[car.Building].Model][car.Vehicle]?.RiderColour ?? 0));
        foreach (var car in _traffic)
            if (car.HasWaiting) _walkers.Add(new(car.Building, car.Vehicle, car.Waiting, MathF.Atan2(car.Centre.X - car.Waiting.X, car.Centre.Y - car.Waiting.Z), false, 0, RealTownTrafficVehicles?[BrickRealTownPlan.Buildings[car.Building].Model][car.Vehicle]?.RiderColour ?? 0));
    }

    bool RiderAway(TownTraffic car) => car.Parked || car.Pilot > 0 || car.HasWaiting || _visits.TryGetValue(car, out var v) && v.State is Visit.ToDoor or Visit.Inside or Visit.FromDoor;
    // Winter fairground rides have no catalogue record; their Dutch ride words are fixed here.
    static RealTownRideWords? WinterRideWords(string model) => model switch {
        "winter-trein" => new("🚂", "Kersttrein", "In de kersttrein! Tuut tuut, rond de ijsbaan", "kersttrein"),
        "winter-stoeltjeslift" => new("🚡", "Stoeltjeslift", "In de stoeltjeslift! Omhoog naar de top van de berg", "stoeltje"),
        "winter-rodelbaan" => new("🛷", "Rodelbaan", "Op de slee! Joehoe, naar beneden door de bochten", "slee"),
        "winter-skiers" => new("⛷\uFE0F", "Skiërs", "Mee met de skiërs! Zoef, de piste af", "ski's"),
        _ => null
    };

    /// <summary>
    /// The read-only wrapper is made once and follows later additions to the list.
    /// </summary>
    public IReadOnlyList<SpaceRegion> SpaceRegions => _spaceRegionView ??= _spaceRegions.AsReadOnly();
    /// <summary>
    /// A surface chart wins, then the first region containing the point. Points in neither give
    /// Earth.
    /// </summary>
    public SpaceBody SpaceBodyAt(int x, int z) {
        if (TryGetSurfaceChart(x, z, out var chart)) return chart.Body;
        foreach (var region in _spaceRegions) if (region.Contains(x, z)) return region.Body;
        return SpaceBody.Earth;
    }
    public SpaceBody SpaceBodyAt(float x, float z) {
        if (TryGetSurfaceChart(x, z, out var chart)) return chart.Body;
        foreach (var region in _spaceRegions) if (region.Contains(x, z)) return region.Body;
        return SpaceBody.Earth;
    }

    public bool TryGetSpaceRegion(SpaceBody body, out SpaceRegion region) {
        foreach (var r in _spaceRegions) if (r.Body == body) { region = r; return true; }
        region = default; return false;
    }

    /// <summary>
    /// Only destination bodies qualify, and a body that already has a region gets that region back.
    /// Returned centres add 0.5 to sit mid-block.
    /// </summary>
    public bool TryReserveSpaceRegion(SpaceBody body, out Vector3 center, IEnumerable<Vector3> occupiedPositions = null) {
        center = default;
        if (!SpaceWorlds.IsDestination(body)) return false;
        if (TryGetSpaceRegion(body, out var existing)) { center = new(existing.CenterX + .5f, 0, existing.CenterZ + .5f); return true; }
        // Eight fixed candidate centres. The Moon tries them starting from the low corner and
        // other bodies from the opposite corner.
        ReadOnlySpan<(int X, int Z)> candidates = body == SpaceBody.Moon
            ? [(2048, 2048),(2048,14336),(14336,2048),(14336,14336),(2048,8192),(8192,2048),(14336,8192),(8192,14336)]
            : [(14336,14336),(14336,2048),(2048,14336),(2048,2048),(14336,8192),(8192,14336),(2048,8192),(8192,2048)];
        foreach (var c in candidates) {
            var region = new SpaceRegion(body, c.X, c.Z);
            bool occupied = false;
            foreach (var chart in _surfaceCharts) if (ChartOverlapsRegion(chart, region)) { occupied = true; break; }
            foreach (var other in _spaceRegions) if (region.Overlaps(other)) { occupied = true; break; }
            // Any chunk, block edit or generated baseline inside a region keeps it from being reserved.
            if (!occupied && !HasSpaceRegionData(region)) {
                if (occupiedPositions != null) foreach (var position in occupiedPositions) if (region.Contains(position.X, position.Z)) { occupied = true; break; }
                if (occupied) continue;
                // On success the list is kept sorted by body and the exported profile is rebuilt.
                // If all eight candidates are taken, the method returns false and changes nothing.
                _spaceRegions.Add(region);
                _spaceRegions.Sort((a, b) => a.Body.CompareTo(b.Body));
                _spaceRegionProfile = SerializeSpaceRegions();
                center = new(region.CenterX + .5f, 0, region.CenterZ + .5f);
                return true;
            }
        }
        return false;
    }

    bool HasSpaceRegionData(SpaceRegion region) {
        foreach (long key in _chunks.Keys) if (SpaceRegionContainsChunk(region, key)) return true;
        foreach (long key in _edits.Keys) if (SpaceRegionContainsChunk(region, key)) return true;
        foreach (long key in _generatedBaseline.Keys) if (SpaceRegionContainsChunk(region, key)) return true;
        return false;
    }

    /// <summary>
    /// Chunk keys hold chunk X in the high 32 bits and chunk Z in the low 32. Only the chunk's
    /// corner block is tested. Example: (3 &lt;&lt; 32) | 5 tests (48, 80).
    /// </summary>
    static bool SpaceRegionContainsChunk(SpaceRegion region, long key)
        => region.Contains(((int)(key >> 32)) * 16, ((int)key) * 16);

    public string ExportSpaceRegions() => _spaceRegionProfile;
    /// <summary>
    /// Gives the "v1|" prefix without surface charts and "v2|" with them, then ";"-separated
    /// entries of body number, centre X and centre Z in invariant culture. The length check works
    /// because the prefix is exactly 3 characters.
    /// </summary>
    string SerializeSpaceRegions() {
        var b = new System.Text.StringBuilder(_surfaceCharts.Count == 0 ? "v1|" : "v2|");
        foreach (var r in _spaceRegions) {
            if (b.Length > 3) b.Append(';');
            b.Append(((int)r.Body).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',').Append(r.CenterX.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',').Append(r.CenterZ.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        AppendSurfaceCharts(b); return b.ToString();
    }
}
