using System.Numerics;
using System.Runtime.CompilerServices;
using System.Buffers.Binary;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    // ---- real town fire ---------------------------------------------------------------

    /// <summary>Bumped each time a town fire starts or goes out.</summary>
    public int RealTownFireRevision { get; private set; }
    /// <summary>How many town fires the player's own hose has put out.</summary>
    public int RealTownFiresPutOut { get; private set; }
    /// <summary>The town fires burning right now.</summary>
    public IReadOnlyList<RealTownFire> RealTownFires => _townFires;

    /// <summary>Whether this town person is watching a fire.</summary>
    public bool IsTownLifeWatchingFire(int index)
    {
        EnsureRealTownLife();
        return index >= 0 && index < _life.Count && _life[index].Watch == 1;
    }

    /// <summary>Whether this town person is cheering a fire that was put out.</summary>
    public bool IsTownLifeCheering(int index)
    {
        EnsureRealTownLife();
        return index >= 0 && index < _life.Count && _life[index].Watch == 2;
    }

    /// <summary>How many people came to watch the fire — for the test that the whole town does not.</summary>
    public int TownFireWatcherCount => _fireWatchers.Count;

    /// <summary>Where the fire's watchers may stand, along the fire's street on its own side.</summary>
    public IReadOnlyList<Vector3> TownFireWatchSpots => _watchSpots;

    /// <summary>Whether a point is within watching reach of the fire, and where the fire is.</summary>
    private bool NearTownFire(Vector3 at, out Vector3 fire)
    {
        fire = default;
        if (_townFires.Count == 0) return false;
        fire = _townFires[0].Position;
        float dx = fire.X - at.X, dz = fire.Z - at.Z;
        return dx * dx + dz * dz < TownFireWatchReach * TownFireWatchReach;
    }

    /// <summary>Finds who comes to watch as the fire burns and who stays until it is out — called once a frame.</summary>
    private void UpdateFireWatchers(float dt)
    {
        bool burning = _townFires.Count > 0;
        if (burning) _watchFire = _townFires[0].Position;

        // The moment it goes out, everyone still watching picks up and cheers at once.
        if (!burning && _watchBurning)
            foreach (var person in _fireWatchers)
                if (person.Watch == 1)
                {
                    person.Watch = 2;
                    person.WatchT = 0f;
                    person.WatchY = person.At.Y;
                }
        _watchBurning = burning;

        if (burning)
        {
            // A new fire gets its own spots; every half second, look for new watchers.
            if (_watchFireSeen != RealTownFireRevision)
            {
                _watchFireSeen = RealTownFireRevision;
                BuildWatchSpots();
                _watchScan = 0f;
            }
            _watchScan -= dt;
            if (_watchScan <= 0f) { _watchScan = 0.5f; ScanFireWatchers(); }
        }
        if (_fireWatchers.Count == 0) return;
        foreach (var person in _fireWatchers) UpdateFireWatcher(person, dt);
        // People whose watching has ended (Watch back to 0) are dropped only after every watcher
        // has been updated this frame.
        _fireWatchers.RemoveAll(a => a.Watch == 0);
    }

    /// <summary>
    /// Who may stop and watch: a passer-by on a lane (walking, unless cycling, skating or riding), or someone out on
    /// a goal who is shown and not inside — on a walk, a loop or at a spot.
    /// </summary>
    private bool CanWatchFire(LifeActor a, out bool walks)
    {
        walks = false;
        if (a.Info.Role == TownLifeRole.Going)
        {
            if (a.Lane == null) return false;
            string job = a.Info.Job;
            // Riders on these jobs may watch, but they are not walkers, so they get no spot.
            bool rides = job is "vriend-fiets" or "vriend-skate" or "vriend-pony";
            walks = !rides;
            return true;
        }
        if (a.Info.Role != TownLifeRole.Goal) return false;
        if (!_lifeGoalOf.TryGetValue(a, out var goal) || goal.Shown != a || goal.Inside) return false;
        if (goal.Goal.Kind == "walk")
        {
            int stage = goal.Stage;
            // On a walk, only stages 1 and 4 count as walking. Other stages watch where they
            // stand.
            bool walking = stage == 1 || stage == 4;
            walks = walking;
            return true;
        }
        bool works = goal.Goal.Kind == "loop" || goal.Goal.Kind == "spot";
        return works;
    }

    /// <summary>Stops the town's people near the fire to watch, and gives the nearest walkers free spots to stand.</summary>
    private void ScanFireWatchers()
    {
        var fire = new Vector2(_watchFire.X, _watchFire.Z);
        _watchNewcomers.Clear();
        foreach (var person in _life)
        {
            if (person.Watch != 0 || person.Hidden) continue;
            float far = Vector2.Distance(new Vector2(person.At.X, person.At.Z), fire);
            if (far > TownFireWatchReach || !CanWatchFire(person, out var walks)) continue;
            person.Watch = 1;
            person.WatchHome = person.WatchSpot = person.At;
            person.WatchFacing = person.Facing;
            person.WatchT = 0f;
            person.Dance = 0f;
            person.Pause = 0f;
            _fireWatchers.Add(person);
            if (walks) _watchNewcomers.Add((far, person));
        }
        if (_watchNewcomers.Count == 0) return;

        // The nearest to the fire take the free spots first, at most five spots in all.
        _watchNewcomers.Sort((x, y) => x.Far.CompareTo(y.Far));
        int taken = 0;
        // Spots taken by earlier scans count against the cap of five, so later scans fill only
        // what is left.
        foreach (bool b in _watchSpotTaken) if (b) taken++;
        foreach (var new_ in _watchNewcomers)
        {
            var person = new_.Who;
            if (taken >= 5) return;
            int pick = -1;
            // Only spots within 30 m of the walker are considered.
            float bestFar = 30f * 30f;
            for (int i = 0; i < _watchSpots.Count; i++)
            {
                if (_watchSpotTaken[i]) continue;
                var p = _watchSpots[i];
                float far = Vector2.DistanceSquared(new Vector2(p.X, p.Z), new Vector2(person.At.X, person.At.Z));
                if (far >= bestFar) continue;
                // Only on the spots' side of the street, with a clear way there.
                if (MathF.Sign(person.At.Z - _watchStreetZ) != _watchSide) continue;
                if (!ClearWatchWay(person.At, p)) continue;
                bestFar = far;
                pick = i;
            }
            // A walker who finds no spot keeps watching where they stand and does not use up any
            // of the five.
            if (pick < 0) continue;
            _watchSpotTaken[pick] = true;
            taken++;
            person.WatchSpot = new Vector3(_watchSpots[pick].X, person.At.Y, _watchSpots[pick].Z);
        }
    }

    /// <summary>Works out the fire's street and up to eight standing spots along it, on the fire's side and a little way off the fire.</summary>
    private void BuildWatchSpots()
    {
        _watchSpots.Clear();
        _watchSpotTaken.Clear();
        if (!TryRealTownFireStreet(_watchFire, out int street, out _, out var point)) return;
        var (start, end, z, _, _) = TownStreets[street];
        float originX = BrickRealTownPlan.OriginX;
        float originZ = BrickRealTownPlan.OriginZ;
        _watchStreetZ = originZ + z;
        _watchSide = MathF.Sign(_watchFire.Z - _watchStreetZ);
        if (_watchSide == 0f) _watchSide = 1f;
        // The middle of the row is kept at least 4 m inside each end of the street.
        float along = Math.Clamp(point.X, originX + start + 4f, originX + end - 4f);

        // Street furniture blocks a spot; so does a real model's wall.
        _watchPosts ??= new List<(Vector2 At, float R)>(LifePosts());
        EnsureRealTownColliders();
        // Gaps step outward along the street on both sides, and each gap keeps the first clear
        // distance from the street, tried from 6 m out. That gives at most eight spots.
        foreach (float gap in new[] { -3f, 3f, -5.5f, 5.5f, -8f, 8f, -10.5f, 10.5f })
            foreach (float across in new[] { 6.0f, 5.3f, 6.8f, 7.5f })
            {
                var p = new Vector2(along + gap, _watchStreetZ + _watchSide * across);
                // Spots closer than 7 m to the fire are skipped.
                if (Vector2.Distance(p, new Vector2(_watchFire.X, _watchFire.Z)) < 7f) continue;
                float ground = LifeGround(p - new Vector2(originX, originZ), float.NaN);
                if (!LifeClear(p - new Vector2(originX, originZ), ground, _watchPosts, 0.3f)) continue;
                _watchSpots.Add(new Vector3(p.X, ground, p.Y));
                _watchSpotTaken.Add(false);
                break;
            }
    }

    /// <summary>Whether a straight pace between two spots keeps clear of the furniture.</summary>
    private bool ClearWatchWay(Vector3 from, Vector3 to)
    {
        var a = new Vector2(from.X - BrickRealTownPlan.OriginX, from.Z - BrickRealTownPlan.OriginZ);
        var b = new Vector2(to.X - BrickRealTownPlan.OriginX, to.Z - BrickRealTownPlan.OriginZ);
        // The way is checked at points 0.4 apart, and always at least once at the far
        // end.
        int steps = Math.Max(1, (int)MathF.Ceiling(Vector2.Distance(a, b) / 0.4f));
        for (int s = 1; s <= steps; s++)
            if (!LifeClear(Vector2.Lerp(a, b, s / (float)steps), from.Y, _watchPosts!, 0.3f)) return false;
        return true;
    }

    public int UpdateRealTownFireBrigade(float dt, ReadOnlySpan<Vector3> people, out RealTownFire fire)
    {
        fire = default;
        if (!float.IsFinite(dt) || dt <= 0f) return 0;
        dt = MathF.Min(dt, 0.25f);
        EnsureRealTownTraffic();
        _brigadePlayerSpray = MathF.Max(0f, _brigadePlayerSpray - dt);

        // A brigade car that has left the traffic is forgotten.
        if (_brigade != null && (!_brigade.Brigade || !_traffic.Contains(_brigade))) { _brigade = null; _brigadeStage = 0; }
        if (_brigade == null)
        {
            if (_townFires.Count == 0) return 0;
            // The revision check runs once per new fire. It remembers which building burns and
            // draws that fire's call delay from the fire count, the seed and the building, so the
            // same town plays out the same way.
            if (_brigadeFireSeen != RealTownFireRevision) { _brigadeFireSeen = RealTownFireRevision; _brigadeFire = _townFires[0].Building; _brigadeCalled = false; _brigadeDelay = 8f + 7f * Hash01(_townFireCount * 131 + Seed * 7 + _brigadeFire); }
            if (_brigadeCalled) return 0;     // already called for this fire
            // One call per fire, and only when nobody is doing it: the player's own hose (it lays water a while), or 8–15 s unanswered.
            if (_brigadePlayerSpray > 0f) { _brigadeDelay = MathF.Max(_brigadeDelay, 2f); return 0; }
            _brigadeDelay -= dt;
            if (_brigadeDelay > 0f) return 0;
            // This is set before dispatching, so a failed dispatch (no street, no spare truck) is
            // not tried again for this fire.
            _brigadeCalled = true;
            return DispatchBrigade(_townFires[0], people) ? 1 : 0;
        }

        var car = _brigade;
        int result = 0;
        int fireIndex = BrigadeFireIndex();

        switch (_brigadeStage)
        {
            case 1:   // driving to the fire
                if (fireIndex < 0) { _brigadeStage = 3; _brigadeTravelled = 0f; _brigadeStuck = 0f; break; }   // put out on the way
                // The truck stops to hose either when it reaches the fire's point along the loop,
                // or when it has been stuck long enough within 30 m of the fire.
                if (_brigadeLeft <= 0.02f || (_brigadeStuck > 12f && Vector2.Distance(car.Centre, new Vector2(_townFires[fireIndex].Position.X, _townFires[fireIndex].Position.Z)) < 30f))
                { car.Speed = 0f; _brigadeStage = 2; _brigadeTimer = 0f; break; }
                // The speed limit falls with the distance left, capped at 7. For example, with
                // 1.75 m left, sqrt(7 * 1.75) = 3.5, plus 0.4.
                DriveBrigade(car, dt, people, MathF.Min(7f, MathF.Sqrt(7f * _brigadeLeft) + 0.4f));
                break;
            case 2:   // hosing — the water cools the fire after two and a half seconds
                car.Speed = 0f;
                _brigadeTimer += dt;
                if (fireIndex >= 0)
                {
                    // While water is on the fire the timer is held at 2.5, so cooling goes on
                    // every frame. It returns 2 only on the frame the fire goes out.
                    if (_brigadeTimer >= 2.5f && CoolTownFire(fireIndex, dt, out fire))
                    { result = 2; RealTownBrigadeFiresPutOut++; _brigadeTimer = 2.5f; }
                }
                else
                {
                    // If the fire is gone (out by the player's hose, or by the brigade on an
                    // earlier frame), the crew still stands for three seconds, from 2.5 to 5.5,
                    // before leaving.
                    if (_brigadeTimer < 2.5f) _brigadeTimer = 2.5f;
                    if (_brigadeTimer > 5.5f) { _brigadeStage = 3; _brigadeTravelled = 0f; _brigadeStuck = 0f; }
                }
                break;
            case 3:   // driving away, and off the road once nobody is near
                DriveBrigade(car, dt, people, 5.25f);
                // The truck leaves the road only when nobody sees it go: after 25 m of driving
                // with nobody within 70 m, or after 15 s stuck with nobody within 25 m.
                if ((_brigadeTravelled > 25f && NobodyNear(car.Centre, people, 70f)) || (_brigadeStuck > 15f && NobodyNear(car.Centre, people, 25f)))
                { EndBrigade(); return result; }
                break;
        }
        // The car lists are only published, and the revision bumped, while a truck is out. The
        // early returns above leave them untouched.
        PublishCars();
        RealTownTrafficRevision++;
        return result;
    }

    /// <summary>The index in the town's blazes of the fire this brigade was called to, or -1 once it is out.</summary>
    private int BrigadeFireIndex()
    {
        for (int i = 0; i < _townFires.Count; i++)
            if (_townFires[i].Building == _brigadeFire) return i;
        return -1;
    }

    /// <summary>Whether nobody is within reach of a point.</summary>
    private static bool NobodyNear(Vector2 at, ReadOnlySpan<Vector3> people, float reach)
    {
        foreach (var person in people)
        {
            var p = new Vector2(person.X, person.Z);
            if (Vector2.DistanceSquared(p, at) < reach * reach) return false;
        }
        return true;
    }

    /// <summary>Drives the brigade's car one frame along its street: never past <paramref name="limit"/>, slowing for people and the traffic ahead, and swerving past traffic that holds it up.</summary>
    private void DriveBrigade(TownTraffic car, float dt, ReadOnlySpan<Vector3> people, float limit)
    {
        // Pace turns clear road into speed: nothing at TrafficGap or less, a full 7 at 7 m clear,
        // and a straight line in between.
        float Pace(float clear) => 7f * Math.Clamp((clear - TrafficGap) / (7f - TrafficGap), 0f, 1f);
        bool ghost = _brigadeGhost > 0f;
        _brigadeGhost = MathF.Max(0f, _brigadeGhost - dt);
        // While ignoring traffic, only taken cars and people are checked, so the truck never
        // drives through them.
        float clearAhead = BrigadeRoadAhead(car, people, !ghost);
        float target = MathF.Min(limit, Pace(clearAhead));
        // The truck swerves when traffic holds it under 60% of its limit but the road would be
        // open if only people and taken cars counted. After 1.2 seconds of that it ignores
        // the other traffic for 4 s.
        var swerving = !ghost && target < limit * 0.6f && Pace(BrigadeRoadAhead(car, people, false)) >= limit * 0.6f;
        if (swerving)
        {
            car.Idle += dt;
            if (car.Idle > 1.2f)
            {
                _brigadeGhost = 4f;
                car.Idle = 0f;
            }
        }
        else car.Idle = 0f;
        // It brakes at up to 8 m/s² but speeds up at only 2.5 m/s².
        car.Speed = target < car.Speed ? MathF.Max(target, car.Speed - 8f * dt) : MathF.Min(target, car.Speed + 2.5f * dt);
        if (car.Speed < 0.1f) _brigadeStuck += dt; else _brigadeStuck = 0f;
        float move = car.Speed * dt;
        // On the way in, the step is clipped to the distance left, so _brigadeLeft never goes
        // below zero and the truck does not pass the fire.
        if (_brigadeStage == 1) move = MathF.Min(move, _brigadeLeft);
        car.Distance += move;
        _brigadeLeft -= move;
        _brigadeTravelled += move;
        car.Y = RealTownRoadY;
        // Place sets the centre on the lane first. The sideways shift must come after it, or Place
        // would undo it.
        Place(car);   // then eased across the lane to pass

        // The truck eases back to the lane line for the last 12 metres before the fire,
        // and whenever it is not ignoring traffic. It moves at most 1.5 m per second across.
        float targetSwerve = _brigadeGhost > 0f && (_brigadeStage != 1 || _brigadeLeft > 12f) ? car.Lane : 0f;
        _brigadeSwerve = Math.Clamp(targetSwerve, _brigadeSwerve - 1.5f * dt, _brigadeSwerve + 1.5f * dt);
        var sideways = new Vector2(-car.Forward.Y, car.Forward.X) * _brigadeSwerve;
        car.Centre += sideways;
    }

    private float BrigadeRoadAhead(TownTraffic car, ReadOnlySpan<Vector3> people, bool traffic)
    {
        _trafficAhead.Clear();
        // Only cars in front within 7 m plus both half-lengths, one half-width and 2 m of slack
        // are looked at, and only cars on the ground (Air < 0).
        float window = 7f + car.HalfLength + 2f;
        foreach (var other in _traffic)
            if (other != car && other.Air < 0 && (traffic || other.Taken) && Vector2.Dot(other.Centre - car.Centre, car.Forward) > 0f)
            {
                float reach = window + other.HalfLength + other.HalfWidth;
                if (Vector2.DistanceSquared(other.Centre, car.Centre) < reach * reach) _trafficAhead.Add(other);
            }
        bool nearPerson = people.Length > 0 && !NobodyNear(car.Centre, people, window + 1f);
        if (_trafficAhead.Count == 0 && !nearPerson) return 7f;
        // The road ahead is sampled every 0.5 m up to 7 m. The first sample that hits someone
        // gives the clear distance.
        for (float s = 0f; s <= 7f; s += 0.5f)
        {
            var pose = RealTownLoopPose(car.Street, car.Lane, car.Distance + s);
            var centre = pose.At + new Vector2((float)BrickRealTownPlan.OriginX, (float)BrickRealTownPlan.OriginZ);
            // At the truck's own spot people are checked with a wider margin, so someone right
            // beside the bumper still stops it.
            float widen = s == 0f ? 0.35f : 0.15f;
            if (nearPerson)
                foreach (var person in people)
                    if (person.Y >= RealTownRoadY - 1f && person.Y <= RealTownRoadY + car.Height + 0.6f
                        && !PersonInBox(car, person)
                        && RectsOverlap(centre, pose.Forward, car.HalfLength + 0.2f, car.HalfWidth + widen, new Vector2(person.X, person.Z), new Vector2(0f, 1f), 0.35f, 0.35f))
                        return s;
            // Traffic is not checked at the truck's own spot, so a car already overlapping it
            // cannot pin it at zero clear road.
            if (s == 0f) continue;
            foreach (var other in _trafficAhead)
                if (RectsOverlap(centre, pose.Forward, car.HalfLength + 0.3f, car.HalfWidth, other.Centre, other.Forward, other.HalfLength, other.HalfWidth))
                    return s;
        }
        return 7f;
    }

    /// <summary>The street passing closest to a world point within 30 metres, how far along it, and the nearest point on it.</summary>
    public static bool TryRealTownFireStreet(Vector3 at, out int street, out float distance, out Vector2 point)
    {
        // Only streets whose nearest sampled point lies within 30 m are accepted. When several do,
        // the closest one wins.
        street = -1; distance = 0f; point = default;
        float bestUp = 30f;
        for (int s = 0; s < 5; s++)
        {
            if (s == 2) continue;       // never called along this street
            float lane = TownStreets[s].Item4;
            float along = NearestLoopDistance(s, lane, new Vector2(at.X, at.Z), out float gap);
            if (gap >= bestUp) continue;
            bestUp = gap;
            street = s; distance = along;
            point = RealTownLoopPose(s, lane, along).At + new Vector2((float)BrickRealTownPlan.OriginX, (float)BrickRealTownPlan.OriginZ);
        }
        return street >= 0;
    }

    private static float NearestLoopDistance(int street, float lane, Vector2 world, out float off)
    {
        var town = world - new Vector2((float)BrickRealTownPlan.OriginX, (float)BrickRealTownPlan.OriginZ);
        float length = LoopLength(street, lane);
        float bestFar = float.MaxValue, bestS = 0f;
        const float Step = 0.5f;
        // The loop is sampled every 0.5 m, so the distance found is a multiple of 0.5 and off by
        // up to a quarter metre.
        for (float s = 0f; s < length; s += Step)
        {
            float far = Vector2.DistanceSquared(RealTownLoopPose(street, lane, s).At, town);
            if (far >= bestFar) continue;
            bestFar = far; bestS = s;
        }
        off = MathF.Sqrt(bestFar);
        return bestS;
    }

    /// <summary>
    /// This wraps a distance onto the loop, negatives included. For example, -3 on a loop of 100
    /// gives 97.
    /// </summary>
    private static float LoopMod(float d, float length) { d %= length; return d < 0f ? d + length : d; }

    /// <summary>Sends the nearest spare fire truck from a fire station to the fire along its street; false if there is none.</summary>
    private bool DispatchBrigade(RealTownFire fire, ReadOnlySpan<Vector3> people)
    {
        var vehicles = RealTownTrafficVehicles;
        var buildings = BrickRealTownPlan.Buildings;
        if (vehicles is null || !TryRealTownFireStreet(fire.Position, out int street, out float fireDistance, out var onStreet)) return false;

        // The nearest station with a parked fire truck wins; on a near tie, the longer truck.
        int building = -1, vehIdx = -1;
        float bestD = float.MaxValue;
        float bestLength = 0f;
        for (int i = 0; i < buildings.Length; i++)
        {
            if (Array.IndexOf(FireStations, buildings[i].Model) < 0) continue;
            if (!vehicles.TryGetValue(buildings[i].Model, out var fleet)) continue;
            var place = BrickRealTownPlan.WorldPosition(buildings[i]);
            float d = Vector2.Distance(new Vector2(place.X, place.Z), new Vector2(fire.Position.X, fire.Position.Z));
            for (int v = 0; v < fleet.Length; v++)
            {
                var truck = fleet[v];
                if (!truck.Parked || truck.Kind != 0 || InTraffic(i, v)) continue;
                // Stations within 1 m of the same distance count as a tie, and the longer truck is
                // taken.
                if (d < bestD - 1f || (MathF.Abs(d - bestD) <= 1f && truck.Size.X > bestLength))
                { bestD = d; bestLength = truck.Size.X; building = i; vehIdx = v; }
            }
        }
        if (building < 0) return false;

        var truckV = vehicles[buildings[building].Model][vehIdx];
        var (_, _, _, circuitLane, _) = TownStreets[street];
        float circuitLength = LoopLength(street, circuitLane);
        float street7t = float.NaN;
        // If the station stands on the fire's street, a fair way before the fire, the truck starts from home.
        var home = RealTownVehicleHome(building, truckV).Centre;
        float homeD = NearestLoopDistance(street, circuitLane, home, out float homeGap);
        bool intoView = homeGap < 14f;
        if (intoView)
        {
            // This is how far along the loop the fire lies ahead of the station. A station right
            // by the fire, or too far back, does not start from home.
            float up = LoopMod(fireDistance - homeD, circuitLength);
            if (up > 8f && up < 110f) street7t = homeD;
        }
        if (float.IsNaN(street7t))
        {
            // Otherwise the truck appears a set way back along the loop from the fire. The first
            // spot with nobody within 45 m is used, so nobody sees it pop in.
            foreach (float back in BrigadeBack)
                if (NobodyNear(RealTownLoopPose(street, circuitLane, fireDistance - back).At + new Vector2((float)BrickRealTownPlan.OriginX, (float)BrickRealTownPlan.OriginZ), people, 45f))
                { street7t = fireDistance - back; break; }
            if (float.IsNaN(street7t)) street7t = fireDistance - BrigadeBack[0];     // the nearest start rather than none
        }

        // The truck's parked pieces leave the town while it drives.
        var brigade = new TownTraffic
        {
            Building = building, Vehicle = vehIdx, Street = street, Lane = circuitLane, Brigade = true,
            HalfLength = truckV.Size.X * 0.5f, HalfWidth = truckV.Size.Z * 0.5f, Height = truckV.Size.Y,
            Cruise = 7f, Speed = 0f, Distance = LoopMod(street7t, circuitLength),
        };
        Place(brigade);
        _traffic.Add(brigade);
        // The parked truck's parts are hidden while it drives. EndBrigade puts them back.
        foreach (int p in truckV.Instances) _drivenTownParts.Add(TownPartKey(building, p));
        RealTownPartRevision++;
        _brigade = brigade;
        _brigadeStage = 1;
        // The truck drives forward along the loop, so this is the wrapped distance from its start
        // to the fire.
        _brigadeLeft = LoopMod(fireDistance - street7t, circuitLength);
        _brigadeTravelled = _brigadeGhost = _brigadeStuck = _brigadeTimer = _brigadeSwerve = 0f;
        PublishCars();
        RealTownTrafficRevision++;
        return true;
    }

    /// <summary>Whether one of the town's cars is already one of the circuits, so a fire does not take a truck twice.</summary>
    private bool InTraffic(int building, int vehicle)
    {
        foreach (var car in _traffic)
            if (car.Building == building && car.Vehicle == vehicle) return true;
        return false;
    }

    /// <summary>Takes the brigade's car off the road and puts its pieces back.</summary>
    private void EndBrigade()
    {
        var car = _brigade;
        _brigade = null;
        _brigadeStage = 0;
        if (car == null) return;
        _traffic.Remove(car);
        var vehicles = RealTownTrafficVehicles;
        // Parts are put back only if the truck is still in the fleet. The part revision is bumped
        // either way.
        if (vehicles != null && vehicles.TryGetValue(BrickRealTownPlan.Buildings[car.Building].Model, out var fleet) && car.Vehicle < fleet.Length)
            foreach (int p in fleet[car.Vehicle].Instances) _drivenTownParts.Remove(TownPartKey(car.Building, p));
        RealTownPartRevision++;
        PublishCars();
        RealTownTrafficRevision++;
    }

    // ---- the units of a town fire ----------------------------------------------------

    /// <summary>Ages the burning fires and, when none burns and someone is in the town, starts one on the town's own timer; the building set alight, or -1.</summary>
    public int UpdateRealTownFires(float dt, ReadOnlySpan<Vector3> people)
    {
        if (RealTownModelBoxes is null || !float.IsFinite(dt) || dt <= 0f) return -1;
        dt = MathF.Min(dt, 0.25f);   // a stall is not a second of fire

        for (int i = 0; i < _townFires.Count; i++)
        {
            var f = _townFires[i];
            // Heat only climbs during the first 15 seconds of a fire's age, by dt * 0.7 /
            // 15 each frame, and never above 1. After that it holds where it is until water lowers
            // it.
            _townFires[i] = f with { Age = f.Age + dt, Heat = f.Age < 15f ? MathF.Min(1f, f.Heat + dt * 0.7f / 15f) : f.Heat };
        }

        // The town's own timer: only while someone is in the town, and never while one burns.
        if (_townFires.Count > 0) return -1;
        // A fire is only started while someone stands inside the town's bounds.
        bool inShell = false;
        foreach (var person in people)
            if (BrickRealTownPlan.ContainsWorld((int)MathF.Floor(person.X), (int)MathF.Floor(person.Z)))
            { inShell = true; break; }
        if (!inShell) return -1;       // nobody up close enough to notice yet
        _townFireClock -= dt;
        if (_townFireClock > 0f) return -1;
        int building = PickTownFireBuilding();
        // The timer is drawn again before the start is tried, so a failed start (for example -1
        // when nothing can burn) waits a full 150–270 s too.
        _townFireClock = 150f + 120f * Hash01(_townFireCount * 977 + Seed);
        if (!StartRealTownFire(building, 0.3f)) return -1;
        return building;
    }

    /// <summary>Starts a fire on the roof of one of the real town's buildings at a heat; false if one already burns or the building cannot burn.</summary>
    public bool StartRealTownFire(int building, float heat)
    {
        if (RealTownModelBoxes is null || building < 0 || building >= BrickRealTownPlan.Buildings.Length) return false;
        if (_townFires.Count > 0) return false;   // one engine, one blaze
        var b = BrickRealTownPlan.Buildings[building];
        if (!TownFireNames.TryGetValue(b.Model, out string? name)) return false;
        if (!RealTownModelBoxes.ContainsKey(b.Model)) return false;
        // A fire started at full heat gets an age of 15, so it starts past the growing phase. Heat
        // is clamped to 0.05–1, so a new fire is never born already out.
        _townFires.Add(new RealTownFire(building, BrickPartPlacement.Rotate(TownFireRoof(b.Model), b.QuarterTurns) + BrickRealTownPlan.WorldPosition(b), Math.Clamp(heat, 0.05f, 1f), heat >= 1f ? 15 : 0, name));
        _townFireLast = building;
        RealTownFireRevision++;
        return true;
    }

    /// <summary>Picks a building that can burn, never the one that burnt last; -1 if there is none.</summary>
    private int PickTownFireBuilding()
    {
        var buildings = BrickRealTownPlan.Buildings;
        int eligible = 0;
        for (int i = 0; i < buildings.Length; i++)
            if (TownFireNames.ContainsKey(buildings[i].Model) && RealTownModelBoxes!.ContainsKey(buildings[i].Model) && i != _townFireLast) eligible++;
        if (eligible == 0) return -1;
        // The fire count is raised before hashing, so each pick draws a new value. The % keeps the
        // pick in range even if the hash reaches 1.
        int pick = (int)(Hash01(++_townFireCount * 7919 + Seed * 31) * eligible) % eligible;
        for (int i = 0; i < buildings.Length; i++)
        {
            if (!TownFireNames.ContainsKey(buildings[i].Model) || !RealTownModelBoxes!.ContainsKey(buildings[i].Model)) continue;
            if (i == _townFireLast) continue;
            if (pick-- == 0) return i;
        }
        return -1;
    }

    /// <summary>Where a fire sits on a model's roof — above the middle of its footprint, on the highest block there, worked out once from its own blocks.</summary>
    private Vector3 TownFireRoof(string model)
    {
        if (_townFireRoofs.TryGetValue(model, out var cached)) return cached;
        var blocks = RealTownModelBoxes![model];
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);
        foreach (var (min, max) in blocks) { lo = Vector3.Min(lo, min); hi = Vector3.Max(hi, max); }
        float cx = (lo.X + hi.X) * 0.5f, cz = (lo.Z + hi.Z) * 0.5f;
        float top = float.MinValue;
        // Only blocks within 1.5 m of the footprint's middle count as the roof under the fire.
        foreach (var (min, max) in blocks)   // only what stands under the middle
            if (min.X <= cx + 1.5f && max.X >= cx - 1.5f && min.Z <= cz + 1.5f && max.Z >= cz - 1.5f) top = MathF.Max(top, max.Y);
        // If the highest block there is under 2 m above the base, the model's overall top is used
        // instead.
        if (top < lo.Y + 2f) top = hi.Y;   // no block under the middle — a roof above open ground, or none
        var at = new Vector3(cx, top, cz);
        _townFireRoofs[model] = at;
        return at;
    }

    /// <summary>Sprays the nearest fire within 30 metres of a hose's nozzle; false if none is that near.</summary>
    public bool SprayRealTownFire(Vector3 nozzle, float dt, out RealTownFire fire, out bool doused)
    {
        fire = default;
        doused = false;
        if (!float.IsFinite(dt) || dt <= 0f) return false;
        int best = -1;
        float bestAt = 30f;
        for (int i = 0; i < _townFires.Count; i++)
        {
            float far = Vector2.Distance(new Vector2(_townFires[i].Position.X, _townFires[i].Position.Z), new Vector2(nozzle.X, nozzle.Z));
            if (far < bestAt) { bestAt = far; best = i; }
        }
        if (best < 0) return false;
        // Any spray within 30 m, even one that does not put the fire out, holds off the brigade
        // call for three seconds.
        _brigadePlayerSpray = 3f;
        doused = CoolTownFire(best, dt, out fire);
        if (doused) RealTownFiresPutOut++;
        return true;
    }

    /// <summary>Cools one of the town's blazes a moment by the town's own rate, and puts it out and starts its timer again when it stops.</summary>
    private bool CoolTownFire(int index, float dt, out RealTownFire fire)
    {
        var f = _townFires[index];
        // One second of water takes 1/6 off the heat, so a fire at full heat 1 needs six seconds
        // of spraying. Each call counts at most 0.25 s, so a long frame cannot douse a fire in one
        // go.
        float heat = f.Heat - MathF.Min(dt, 0.25f) / 6f;
        if (heat <= 0f)
        {
            // Removing the fire changes the indices of any fires after it. Callers holding an
            // index must look it up again.
            _townFires.RemoveAt(index);
            fire = f with { Heat = 0f };
            RealTownFireRevision++;
            // Putting out a fire restarts the town's timer, so the next fire comes 150–270 s
            // later, as in UpdateRealTownFires.
            _townFireClock = 150f + 120f * Hash01(_townFireCount * 977 + Seed);
            return true;
        }
        // Raising Age to at least 15 stops the climb above, so a fire being sprayed can only cool.
        _townFires[index] = f with { Heat = heat, Age = MathF.Max(f.Age, 15f) };       // one already being sprayed grows no more
        fire = _townFires[index];
        return false;
    }

    /// <summary>Whether the car the pilot drives is a fire engine that can throw water, and where its hose sits — on its roof, ahead of its middle.</summary>
    public bool TryRealTownFireCannon(int pilot, out Vector3 nozzle, out Vector3 forward)
    {
        nozzle = forward = default;
        var car = PilotCar(pilot);
        if (car == null || car.Flies || RealTownModelVehicles is null) return false;
        var b = BrickRealTownPlan.Buildings[car.Building];
        if (!RealTownModelVehicles.TryGetValue(b.Model, out var fleet) || car.Vehicle >= fleet.Length) return false;
        if (!RealTownVehicleName(car.Building, fleet[car.Vehicle]).Contains("brandweer")) return false;   // the brigade's, whichever real fire engine it is
        forward = new Vector3(car.Forward.X, 0f, car.Forward.Y);
        // The nozzle sits on the roof, pushed forward from the middle by 0.4 times the
        // half-length.
        nozzle = new Vector3(car.Centre.X, car.Y + car.Height, car.Centre.Y) + forward * (car.HalfLength * 0.4f);
        return true;
    }
}
