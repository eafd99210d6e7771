/*
 * Builds and runs a town's catalogue rides. EnsureRealTownRides rebuilds the ride states whenever
 * the town install or its ride signature changes: each placed ride's authored path becomes a
 * world-space polyline with an arc-length table, train offsets and a stop list.
 * UpdateRealTownRides then advances every ride each frame, sending it to an imported, motion,
 * cable or loop-train handler. Riders whose trip ends are queued in _motionDone or _cableArrivals.
 * Project, Sample, SampleRideLoop and LoopDelta all measure positions against that shared
 * arc-length table, whose last entry is the lap length. The camera and word lookups find a rider's
 * ride through RiderOf.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World
{
    /// <summary>Camera for a rider seated on a catalogue ride: beside an imported train, out along a turning ride's axis, or behind and above a track car.</summary>
    public bool TryGetRealTownRideView(int rider, out Vector3 eye, out Vector3 target)
    {
        // The out values must be assigned before the early false returns below, so a failed lookup
        // hands back zero vectors.
        eye = target = default;
        // RiderOf leaves ride null-forgiven when the rider is on nothing, so the null check on
        // seated must come before ride is touched.
        RideRider? seated = RiderOf(rider, out RideState ride);
        if (seated == null || ride.Mode == RealTownRide.Cable)
        {
            return false;
        }
        RealTownRideSeat[] seats = ride.Car(seated.Train, seated.Car).Seats;
        // A seat index outside the car's seat array yields no view rather than an index exception.
        if (seated.Seat < 0 || seated.Seat >= seats.Length)
        {
            return false;
        }
        SeatPose(ride, seated.Train, seated.Car, in seats[seated.Seat], out Vector3 seat, out Vector3 facing);
        // This default target is kept by the motion branch, which blends it toward the pivot; the
        // other branches overwrite it.
        target = seat + Vector3.UnitY * 0.8f;
        if (ride.Imported != null)
        {
            TrackCarPose(ride, seated.Train, seated.Car, out _, out Vector3 heading, out _);
            // The heading turned a quarter turn in the ground plane, from (x, y, z) to (z, 0, -x);
            // a heading of (1, 0, 0) gives a side of (0, 0, -1).
            Vector3 side = Vector3.Normalize(new Vector3(heading.Z, 0f, -heading.X));
            RealTownRideCar car = ride.Car(seated.Train, seated.Car);
            Vector3 centre = BrickPartPlacement.Rotate(car.Centre, ride.Quarter) + ride.Origin;
            Vector3 forward = BrickPartPlacement.Rotate(car.Forward, ride.Quarter);
            // The same perpendicular as side, but built from the car's authored forward, so the
            // platform test depends on the placed ride and not on where the train currently
            // points.
            var across = new Vector3(forward.Z, 0f, -forward.X);
            // look from the platform side of the line
            if (ride.Entrance is Vector3 entrance && Vector3.Dot(entrance - centre, across) < 0f)
            {
                side = -side;
            }
            // The camera sits 8 m out to the side, 3 m back along the heading and 1.5 m up,
            // looking at a point 1.1 m above the seat.
            eye = seat + side * 8f - heading * 3f + Vector3.UnitY * 1.5f;
            target = seat + Vector3.UnitY * 1.1f;
            return true;
        }
        if (ride.Motion)
        {
            RealTownRideMotion? motion = ride.Car(seated.Train, seated.Car).Motion;
            // climb the mover chain to its root, with a bound against a malformed chain
            for (int depth = 0; depth < 16 && motion != null && motion.Parent >= 0; depth++)
            {
                motion = MoverAt(ride, motion.Parent)?.Motion ?? motion;
            }
            // The orbit view only applies to a spin or swing whose unit axis has |Y| below 0.5,
            // which means it lies within 30 degrees of horizontal. A carousel-like vertical axis
            // falls through to the entrance view below.
            if (motion != null && motion.Kind is RealTownRideMotion.Spin or RealTownRideMotion.Swing
                && motion.Axis.LengthSquared() > 1e-6f && MathF.Abs(Vector3.Normalize(motion.Axis).Y) < 0.5f)
            {
                Vector3 pivot = BrickPartPlacement.Rotate(motion.Pivot, ride.Quarter) + ride.Origin;
                Vector3 axis = Vector3.Normalize(BrickPartPlacement.Rotate(motion.Axis, ride.Quarter));
                // The axis is flipped so the camera ends up on the same side of the pivot as the
                // entrance.
                if (ride.Entrance is Vector3 gate && Vector3.Dot(gate - pivot, axis) < 0f)
                {
                    axis = -axis;
                }
                // The camera backs off at least 10 m, or 1.25 times the seat's distance from the
                // pivot; a seat 12 m out gives 15 m.
                float back = MathF.Max(10f, 1.25f * Vector3.Distance(seat, pivot));
                eye = pivot + axis * back;
                // The target is placed 70% of the way from the pivot to the point above the seat,
                // so the whole ride stays in frame while leaning toward the rider.
                target = Vector3.Lerp(pivot, target, 0.7f);
                // The eye is lifted to at least 6 m above the ride origin, so a low axis does not
                // put the camera in the ground.
                eye.Y = MathF.Max(eye.Y, ride.Origin.Y + 6f);
                return true;
            }
            if (ride.Entrance is Vector3 door)
            {
                var outward = new Vector3(door.X - ride.Origin.X, 0f, door.Z - ride.Origin.Z);
                // An entrance within 0.5 m of the origin horizontally (squared length 0.25) gives
                // no usable direction, so -Z is used instead.
                outward = outward.LengthSquared() > 0.25f ? Vector3.Normalize(outward) : -Vector3.UnitZ;
                eye = door + outward * 5f + Vector3.UnitY * 6f;
            }
            else
            {
                // With no entrance, the eye is 4 m along the seat's flattened facing and 1.2 m up;
                // a vertical facing falls back to +Z.
                var flat = new Vector3(facing.X, 0f, facing.Z);
                flat = flat.LengthSquared() > 1e-4f ? Vector3.Normalize(flat) : Vector3.UnitZ;
                eye = seat + flat * 4f + Vector3.UnitY * 1.2f;
            }
            return true;
        }
        TrackCarPose(ride, seated.Train, seated.Car, out _, out Vector3 ahead, out _);
        var level = new Vector3(ahead.X, 0f, ahead.Z);
        level = level.LengthSquared() > 1e-4f ? Vector3.Normalize(level) : Vector3.UnitZ;
        float height = RideViewUp;
        // The ray starts half a metre above the seat and looks straight up for at most RideViewUp
        // metres, to find a roof over the track.
        RealTownRayHit roof = RaycastRealTown(seat + Vector3.UnitY * 0.5f, Vector3.UnitY, RideViewUp);
        if (roof.Hit)
        {
            // The roof is at seat + 0.5 + Distance, so this keeps 0.4 m below it. A hit at 3 m
            // gives 3.1 m, and the camera is never lower than 1.6 m.
            height = MathF.Max(1.6f, 0.5f + roof.Distance - 0.4f); // stay under a roof over the track
        }
        // A chase camera 5 m behind along the flattened heading, looking at a point 5 m ahead.
        eye = seat - level * 5f + Vector3.UnitY * height;
        target = seat + level * 5f + Vector3.UnitY * 0.5f;
        return true;
    }

    /// <summary>
    /// Exact model keys are matched first. Any other model, the empty string included, goes through
    /// a chain of lookups that each return null when they do not know the model, and ends at a
    /// generic entry.
    /// </summary>
    public static RealTownRideWords RealTownRideWordsFor(string model)
    {
        return model switch
        {
            "10261" => new RealTownRideWords("🎢", "Achtbaan", "In de achtbaan! Hou je vast", "treintje"),
            "town-park-speeltuin" => new RealTownRideWords("🛝", "Schommel", "Op de schommel! Hoger, hoger!", "schommel"),
            "40138" => new RealTownRideWords("🚂", "Kersttrein", "In de kersttrein! Tuut tuut, rond de kerstboom", "kersttrein"),
            "town-park-treintje" => new RealTownRideWords("🚂", "Treintje", "In het treintje! Tuut tuut", "treintje"),
            "town-park-ponyrit" => new RealTownRideWords("🐴", "Ponyrit", "Op de pony! Hou je goed vast", "pony"),
            "town-park-bootjes" => new RealTownRideWords("⛵", "Bootjes", "In het bootje! Varen maar", "bootje"),
            "town-park-skelters" => new RealTownRideWords("🏎\uFE0F", "Skelters", "In de skelter! Trappen maar", "skelter"),
            "town-park-wheel" => new RealTownRideWords("🎡", "Reuzenrad", "In het reuzenrad! Hoog boven het park", "reuzenrad"),
            "town-park-carousel" => new RealTownRideWords("🎠", "Draaimolen", "Op het paardje! Daar gaat hij", "paardje"),
            "town-park-zweefmolen" => new RealTownRideWords("🎠", "Zweefmolen", "In de zweefmolen! Vliegen maar", "stoeltje"),
            "town-park-theekopjes" => new RealTownRideWords("☕", "Theekopjes", "In het theekopje! Draaien maar", "kopje"),
            "town-park-valtoren" => new RealTownRideWords("🗼", "Valtoren", "In de valtoren! Omhoog... en naar beneden!", "stoeltje"),
            "town-park-schommelschip" => new RealTownRideWords("🏴\u200D☠\uFE0F", "Schommelschip", "In het schommelschip! Hou je vast", "schip"),
            "town-park-vliegtuigjes" => new RealTownRideWords("✈\uFE0F", "Vliegtuigjes", "In het vliegtuigje! Opstijgen maar", "vliegtuigje"),
            "town-park-botsautos" => new RealTownRideWords("🚗", "Botsauto's", "In de botsauto! Toet toet", "botsauto"),
            "31084" => new RealTownRideWords("🏴\u200D☠\uFE0F", "Piratenachtbaan", "In de piratenachtbaan! Hou je vast", "treintje"),
            "40335" => new RealTownRideWords("🚀", "Raket", "In de raket! Drie, twee, een... lancering!", "raket"),
            "area-cablecar" => new RealTownRideWords("🚡", "Kabelbaan", "In de gondel! Op weg naar het andere station", "gondel"),
            _ => ImportedTrainWords(model)
                ?? DisneyRideWords(model)
                ?? ToverRideWords(model)
                ?? WinterRideWords(model)
                ?? VehicleRideWords(model)
                ?? BrickRealTownPlan.StrandRideWords(model) ?? new RealTownRideWords("🎡", "Attractie", "Instappen! Daar gaan we", "attractie"),
        };
    }

    public RealTownRideWords RealTownRideWordsNear(Vector3 feet)
    {
        // The seat sentinel SeatRide uses SeatWords. An index outside _rides, or no boardable ride
        // nearby, falls back to the lookup for an empty model.
        return TryFindBoardableRealTownRide(feet, out int ride, out _)
            ? (ride == SeatRide ? SeatWords
                : ride >= 0 && ride < _rides.Count ? RealTownRideWordsFor(_rides[ride].Model) : RealTownRideWordsFor(""))
            : RealTownRideWordsFor("");
    }

    public RealTownRideWords RealTownRideWordsOf(int rider)
    {
        // A town seat is checked before the ride registry, so a rider on a seat gets SeatWords.
        return IsOnTownSeat(rider)
            ? SeatWords
            : RiderOf(rider, out RideState ride) == null ? RealTownRideWordsFor("") : RealTownRideWordsFor(ride.Model);
    }

    /// <summary>Which catalogue ride a rider is on (null when on nothing).</summary>
    public string? RealTownRideModelOf(int rider) => RiderOf(rider, out RideState ride) == null ? null : ride.Model;

    /// <summary>The ride a rider is registered on, and their place in it.</summary>
    private RideRider? RiderOf(int rider, out RideState ride)
    {
        // A linear scan over every rider of every ride; the first registration found wins.
        for (int r = 0; r < _rides.Count; r++)
        {
            RideState state = _rides[r];
            List<RideRider> riders = state.Riders;
            for (int i = 0; i < riders.Count; i++)
            {
                if (riders[i].Rider == rider)
                {
                    ride = state;
                    return riders[i];
                }
            }
        }
        // ride is null here, so callers must test the returned rider before reading ride.
        ride = null!;
        return null;
    }

    private void EnsureRealTownRides()
    {
        // The build is keyed on both the install and the ride signature; when neither changes, the
        // existing states, trains and rider lists are kept.
        int signature = TownRideSignature();
        if (_ridesBuiltFor == _townInstall && _ridesBuiltSignature == signature)
        {
            return;
        }
        // The keys are recorded before the early return below, so an unsupported setup is not
        // rebuilt every frame until one of them changes.
        _ridesBuiltFor = _townInstall;
        _ridesBuiltSignature = signature;
        _rides.Clear();
        _rideCars.Clear();
        _rideCarsStale = false;
        _rideTownParts.Clear();
        _lifts.Clear();
        // The revision is bumped even when no rides get built, so anything keyed on it sees that
        // the old rides are gone.
        _rideRevision++;
        IReadOnlyDictionary<string, RealTownRide>? rides = RealTownModelRides;
        // && binds tighter than ||, so an old parts layout only blocks rides when the landscape is
        // not custom.
        if (rides == null || PartWorld == null || PartsLayoutVersion < 9 && !CustomLandscape)
        {
            return; // no catalogue rides, because the on-disk parts cannot supply their authored props/windows
        }
        BuildRealTownLifts();
        foreach (TownInstance placement in TownRideInstances())
        {
            int building = placement.Building;
            string model = placement.Model;
            // An unknown model, a ride with no trains and vehicle-mode rides are skipped here.
            if (!rides.TryGetValue(model, out RealTownRide ride) || ride.Trains.Length == 0 || ride.Mode == RealTownRide.Vehicle)
            {
                continue;
            }
            ride = ConstrainRealTownRideHeadroom(model, ride);
            bool shuttle = ride.Mode == RealTownRide.Shuttle;
            BrickRealTownPlan.ImportedTrainDefinition? imported = ImportedDefinition(model, ride);
            // A loop needs at least eight path points. Shuttles are exempt, and so are open
            // imported lines, because ClosedLoop != false is only false for an imported line that
            // is open.
            if (!shuttle && ride.Path.Length < 8 && imported?.ClosedLoop != false)
            {
                continue; // no usable rail guide
            }
            Vector3 origin = placement.Origin;
            int quarter = placement.Quarter;
            foreach (RealTownRideCar[] train in ride.Trains)
            {
                foreach (RealTownRideCar car in train)
                {
                    foreach (int inst in car.Instances)
                    {
                        // Collects the keys of the town parts the ride's cars are made of.
                        _rideTownParts.Add(TownPartKey(building, inst));
                    }
                }
            }
            var state = new RideState
            {
                Building = building,
                Model = model,
                Quarter = quarter,
                Origin = origin,
                Ride = ride,
                Imported = imported,
                Entrance = ride.Entrance is Vector3 entrance ? BrickPartPlacement.Rotate(entrance, quarter) + origin : null,
                Exit = ride.Exit is Vector3 exit ? BrickPartPlacement.Rotate(exit, quarter) + origin : null
            };
            // Shuttle rides move by posed bodies, not along a loop, so they get movers and an
            // empty train array.
            if (shuttle)
            {
                int bodyCount = 0;
                foreach (RealTownRideCar[] train in ride.Trains)
                {
                    bodyCount += train.Length;
                }
                // One matrix per car over all trains, in the same train-then-car order that
                // PoseMovers walks.
                state.Movers = new Matrix4x4[bodyCount];
                Array.Fill(state.Movers, Matrix4x4.Identity);
                // a hashed share of the load time, so the rides of a town do not all start together
                state.Wait = MathF.Max(2f, ride.Load) * (0.3f + 0.7f * Hash01(building * 977));
                state.Trains = [];
                // Poses every body at u = 0, so the ride shows at rest before its first run.
                PoseMovers(state, 0f);
                _rides.Add(state);
                continue;
            }
            Vector3[] path = ride.Path;
            // The authored path placed in the world: rotated by the placement quarter, then moved
            // to the origin.
            Vector3[] world = [.. System.Array.ConvertAll(path, p => BrickPartPlacement.Rotate(p, quarter) + origin)];
            float lowest = float.MaxValue, highest = float.MinValue;
            foreach (Vector3 p in world)
            {
                lowest = MathF.Min(lowest, p.Y);
                highest = MathF.Max(highest, p.Y);
            }
            // Only a coaster whose path climbs at least 1.5 m gets smoothed. With rail guides, the
            // authored path is smoothed and then placed again; otherwise the world points are
            // smoothed directly.
            if (ride.Mode == RealTownRide.Coaster && highest - lowest >= 1.5f)
            {
                if (HasCoasterRailGuides(path, model))
                {
                    path = SmoothRideLoop(path, model);
                    world = [.. System.Array.ConvertAll(path, p => BrickPartPlacement.Rotate(p, quarter) + origin)];
                }
                else
                {
                    world = SmoothRideLoop(world);
                }
            }
            // along has one more entry than world. Its last entry includes the closing segment
            // back to the first point and becomes the lap length.
            float[] along = RideLoopAlong(world);
            state.Points = world;
            state.Along = along;
            state.Length = along[^1];
            // A path with under 1.5 m of height range is level and later runs at a set speed
            // instead of under gravity.
            state.Level = highest - lowest < 1.5f;
            state.Trains = new RideTrain[ride.Trains.Length];
            for (int t = 0; t < ride.Trains.Length; t++)
            {
                RealTownRideCar[] cars = ride.Trains[t];
                var train = new RideTrain { Offsets = new float[cars.Length], Heights = new float[cars.Length] };
                // each car keeps its distance behind the head car along the loop
                float head = Project(state, BrickPartPlacement.Rotate(cars[0].Centre, quarter) + origin);
                for (int c = 0; c < cars.Length; c++)
                {
                    Vector3 centre = BrickPartPlacement.Rotate(cars[c].Centre, quarter) + origin;
                    float s = Project(state, centre);
                    // The gap is wrapped into the lap. With a length of 100, a head at 2 and a car
                    // at 98, behind is -96 + 100 = 4.
                    float behind = head - s;
                    if (behind < 0f)
                    {
                        behind += state.Length;
                    }
                    // The trip closes where it starts. If the head has not yet crossed the loop's seam,
                    // a later car's wrapped position is on the opposite side of the whole lap.
                    // Keep that car at the boarding point.
                    if (behind > state.Length / 2f && ride.Mode != RealTownRide.Cable)
                    {
                        behind = 0f;
                    }
                    train.Offsets[c] = behind;
                    // This records how far the car sits above the polyline at its own projection.
                    train.Heights[c] = centre.Y - Sample(state, s, out _).Y;
                }
                train.Distance = head;
                state.Trains[t] = train;
            }
            // The station is the first train's head position, so every loop train's arrival is
            // measured against train 0's starting point.
            state.Station = state.Trains[0].Distance;
            // the boarding station first, then every authored stop not already on the list
            var stops = new List<float> { state.Station };
            foreach (Vector3 stop in ride.Stops)
            {
                float at = Project(state, BrickPartPlacement.Rotate(stop, quarter) + origin);
                // An authored stop within 1 m, along the loop, of any stop already listed counts
                // as a duplicate and is dropped.
                if (stops.TrueForAll(s => MathF.Abs(LoopDelta(state, s, at)) > 1f))
                {
                    stops.Add(at);
                }
            }
            state.Stops = [.. stops];
            _rides.Add(state);
        }
        // Imported trains are configured only once every ride state exists, and the cars are
        // published after that.
        ConfigureImportedTrains();
        PublishRideCars();
    }

    private static float LoopDelta(RideState state, float a, float b)
    {
        // C# % keeps the dividend's sign; the two checks below fold the result into the shortest
        // signed gap. With a length of 100, a = 95 and b = 5 give -90 + 100 = 10, while a = 5 and
        // b = 95 give 90 - 100 = -10.
        float d = (b - a) % state.Length;
        if (d > state.Length / 2f)
        {
            d -= state.Length;
        }
        if (d < -state.Length / 2f)
        {
            d += state.Length;
        }
        return d;
    }

    /// <summary>Distance along a ride's own polyline (the straight trips and the oval loops share machinery).</summary>
    private static float Project(RideState state, Vector3 point)
    {
        // Only polyline vertices are compared, so the result snaps to the arc distance of the
        // nearest vertex, and on a tie the earlier vertex is kept.
        float best = float.MaxValue, at = 0f;
        for (int i = 0; i < state.Points.Length; i++)
        {
            float d = Vector3.DistanceSquared(state.Points[i], point);
            if (d < best)
            {
                best = d;
                at = state.Along[i];
            }
        }
        return at;
    }

    /// <summary>Point and unit heading on a ride polyline at an arc distance (wrapped over the loop).</summary>
    private static Vector3 Sample(RideState state, float distance, out Vector3 forward)
    {
        // an open imported line is posed from its own path, not from the loop polyline
        if (state.Imported != null && !state.Imported.ClosedLoop)
        {
            // The heading is the first car's authored forward, rotated into the world, and it does
            // not change along the line.
            forward = Vector3.Normalize(BrickPartPlacement.Rotate(state.Car(0, 0).Forward, state.Quarter));
            return ImportedShuttleCentre(state, 0, distance);
        }
        return SampleRideLoop(state.Points, state.Along, distance, out forward);
    }

    public static float[] RideLoopAlong(Vector3[] points)
    {
        // along[0] is 0, and i % points.Length closes the loop. A unit square gives 0, 1, 2, 3, 4.
        var along = new float[points.Length + 1];
        for (int i = 1; i <= points.Length; i++)
        {
            along[i] = along[i - 1] + Vector3.Distance(points[i - 1], points[i % points.Length]);
        }
        return along;
    }

    public static Vector3 SampleRideLoop(Vector3[] points, float[] along, float distance, out Vector3 forward)
    {
        float total = along[^1];
        // Distances inside the lap skip the modulo. With a total of 100, a distance of -5 stays -5
        // and becomes 95 below.
        float d = distance >= 0f && distance < total ? distance : distance % total;
        if (d < 0f)
        {
            d += total;
        }
        // When the search returns a negative value, its complement minus one is used as the
        // segment starting before d.
        int index = Mathx.BinarySearch(along, d);
        if (index < 0)
        {
            index = ~index - 1;
        }
        // The index is clamped so that index + 1 in along and the wrapped point reads stay in
        // range.
        index = Math.Clamp(index, 0, points.Length - 1);
        Vector3 a = points[index], b = points[(index + 1) % points.Length];
        float span = along[index + 1] - along[index];
        float t = span > 1e-5f ? (d - along[index]) / span : 0f;
        // the tangent across the knot, so a car swings round the corner instead of kinking
        Vector3 before = points[(index + 2) % points.Length], previous = points[(index + points.Length - 1) % points.Length];
        // The heading blends from a's tangent to b's as t goes from 0 to 1, so it turns smoothly
        // across each knot.
        forward = Vector3.Normalize(Vector3.Lerp(b - previous, before - a, t));
        return Vector3.Lerp(a, b, t);
    }

    /// <summary>One smoothing pass over a closed ride loop: resample it at even spacing of about half a metre, then replace every station by a Gaussian-weighted average of its neighbours.</summary>
    public static Vector3[] SmoothRideLoop(Vector3[] path)
    {
        int count = path.Length;
        // A path of fewer than eight points is returned as the same array, not a copy.
        if (count < 8)
        {
            return path; // too few knots to smooth
        }
        float[] along = RideLoopAlong(path);
        float length = along[^1];
        // one station every half metre, and never fewer than eight
        int stations = Math.Max(8, (int)MathF.Round(length / RideLoopSpacing));
        float metres = length / stations;
        var dense = new Vector3[stations];
        for (int s = 0, seg = 0; s < stations; s++)
        {
            float d = s * metres;
            // seg only moves forward and stops at count - 1, which is the closing segment back to
            // path[0] through the modulo.
            while (seg < count - 1 && along[seg + 1] < d)
            {
                seg++;
            }
            float span = along[seg + 1] - along[seg];
            dense[s] = Vector3.Lerp(path[seg], path[(seg + 1) % count], span > 1e-6f ? (d - along[seg]) / span : 0f);
        }
        // the window may not reach round a small loop onto itself
        int reach = Math.Min((stations - 1) / 2, (int)MathF.Ceiling(4.5f / metres));
        var weight = new float[reach * 2 + 1];
        var weights = 0f;
        for (int step = -reach; step <= reach; step++)
        {
            float offset = step * metres / RideLoopSigma;
            // Gaussian weights with sigma RideLoopSigma in metres; their total divides the sum
            // below, so the weights add up to one.
            weights += weight[step + reach] = MathF.Exp(-0.5f * offset * offset);
        }
        var smoothed = new Vector3[stations];
        for (int i = 0; i < stations; i++)
        {
            Vector3 sum = Vector3.Zero;
            for (int step = -reach; step <= reach; step++)
            {
                // Adding stations before the modulo keeps the index non-negative for steps left of
                // station 0.
                sum += dense[(i + step + stations) % stations] * weight[step + reach];
            }
            smoothed[i] = sum / weights;
        }
        return smoothed;
    }

    public void UpdateRealTownRides(float dt)
    {
        // The ride list is refreshed before anything else, so a changed town is rebuilt before it
        // is advanced.
        EnsureRealTownRides();
        if (_rides.Count == 0 || !float.IsFinite(dt) || dt <= 0f)
        {
            return;
        }
        // pending arrivals of riders no longer on a ride are dropped
        _motionDone.RemoveAll(id => !IsRidingRealTownRide(id));
        _cableArrivals.RemoveAll(id => !IsRidingRealTownRide(id));
        dt = MathF.Min(dt, 0.1f); // a long frame (cold start, a hitch) must not jump the train or skip a station
        foreach (RideState ride in _rides)
        {
            // an open imported line runs out and back, not round a loop
            if (ride.Imported is { ClosedLoop: false })
            {
                // The checks run in order, and a ride that matches several is handled only by the
                // first one that matches.
                AdvanceImportedTrain(ride, dt);
                continue;
            }
            // a closed imported line with platforms stops at each of them
            if (ride.ImportedPlatforms != null)
            {
                AdvanceImportedTrainStops(ride, dt);
                continue;
            }
            if (ride.Motion)
            {
                AdvanceMotionRide(ride, dt);
                continue;
            }
            if (ride.Mode == RealTownRide.Cable)
            {
                AdvanceCable(ride, dt);
                continue;
            }
            for (int t = 0; t < ride.Trains.Length; t++)
            {
                RideTrain train = ride.Trains[t];
                if (train.Wait > 0f)
                {
                    // On the frame the wait runs out, the train moves straight away at its restart
                    // speed.
                    train.Wait = MathF.Max(0f, train.Wait - dt);
                    train.Speed = 0f;
                    if (train.Wait > 0f)
                    {
                        continue;
                    }
                    // Leaving the station restarts from 1.2 m/s rather than from
                    // standstill.
                    train.Speed = 1.2f;
                }
                foreach (RideRider rider in ride.Riders)
                {
                    if (rider.Train == t)
                    {
                        // Moved marks riders who have really left the station, so the arrival
                        // below only finishes riders who made a trip.
                        rider.Moved = true;
                    }
                }
                float ahead = float.MaxValue;
                for (int other = 0; other < ride.Trains.Length; other++)
                {
                    if (other != t)
                    {
                        // The gap runs from this head to the rear car of the other train, wrapped
                        // into [0, Length).
                        float gap = ride.Trains[other].Distance - ride.Trains[other].Offsets[^1] - train.Distance;
                        gap %= ride.Length;
                        if (gap < 0f)
                        {
                            gap += ride.Length;
                        }
                        ahead = MathF.Min(ahead, gap);
                    }
                }
                Sample(ride, train.Distance, out Vector3 tangent);
                float sinceStation = (train.Distance - ride.Station) % ride.Length;
                if (sinceStation < 0f)
                {
                    sinceStation += ride.Length;
                }
                float toStation = ride.Length - sinceStation;
                // A climb steeper than a slope of 0.12 near either end of the lap, within 35%
                // after the station or 30% before it, is taken at lift speed.
                if (tangent.Y > 0.12f && (sinceStation < ride.Length * 0.35f || toStation < ride.Length * 0.3f))
                {
                    train.Speed = MathF.Max(train.Speed, RideLift); // momentum must clear a climb at the entrance, or the train rolls back to the station
                }
                else
                {
                    // gravity on the slope, a whisper of drag
                    train.Speed += (-9.81f * tangent.Y - 0.02f * train.Speed * train.Speed - 0.15f) * dt;
                }
                // The lower bound of 1 m/s keeps a train from stalling on the loop; only the gap
                // rule below can drop it lower.
                train.Speed = Math.Clamp(train.Speed, 1f, RideMaxSpeed);
                if (ride.Level || ride.Mode == RealTownRide.Cruise)
                {
                    // A level or cruise ride uses the authored speed as a floor, or LevelRideSpeed
                    // when none is set.
                    train.Speed = ride.Ride.Speed > 0f ? MathF.Max(train.Speed, ride.Ride.Speed) : LevelRideSpeed(ride.Model, train.Speed, dt);
                }
                if (toStation < 14f)
                {
                    // The train brakes into the station: 10 m out it is limited to 4.5 m/s, but
                    // never below 1 m/s.
                    train.Speed = MathF.Min(train.Speed, MathF.Max(1f, toStation * 0.45f));
                }
                if (ahead < RideMinGap)
                {
                    // The gap brake: 10 m ahead allows 1.2 m/s, and 6 m or less stops the train.
                    train.Speed = MathF.Min(train.Speed, MathF.Max(0f, (ahead - 6f) * 0.3f));
                }
                float step = train.Speed * dt;
                // A train that would reach the station this frame is snapped to it and not carried
                // past, and only riders who moved are queued.
                if (toStation <= step)
                {
                    train.Distance = ride.Station;
                    train.Speed = 0f;
                    train.Wait = RideStationWait;
                    foreach (RideRider rider in ride.Riders)
                    {
                        if (rider.Train == t && rider.Moved)
                        {
                            rider.From = ride.Station;
                            _motionDone.Add(rider.Rider);
                        }
                    }
                }
                else
                {
                    train.Distance = (train.Distance + step) % ride.Length;
                }
            }
        }
        // With publishing deferred, imported followers are synced and the cars are marked stale,
        // to be published later.
        if (DeferRideCarPublish)
        {
            SynchronizeImportedTrainFollowers();
            _rideCarsStale = true;
        }
        else
        {
            PublishRideCars();
        }
    }

    /// <summary>Cable car: one gondola, pulled from stop to stop, waiting at each before it goes on.</summary>
    private void AdvanceCable(RideState ride, float dt)
    {
        // Cable rides move only their first train.
        RideTrain train = ride.Trains[0];
        if (train.Wait > 0f)
        {
            train.Wait = MathF.Max(0f, train.Wait - dt);
            train.Speed = 0f;
            if (train.Wait > 0f)
            {
                return;
            }
        }
        // The run speed is the authored speed, or 4 m/s by default.
        float run = ride.Ride.Speed > 0f ? ride.Ride.Speed : 4f;
        float to = NextCableStop(ride, train, out _, out float stop);
        // The cap follows v = √(2 · 1.2 · distance), so the gondola can stop at 1.2 m/s². At 1 m
        // out it is 1.55 m/s, never under 0.4 m/s.
        float want = MathF.Min(run, MathF.Max(0.4f, MathF.Sqrt(2.4f * MathF.Max(0f, to)))); // eases to a stop
        // The gondola speeds up at 1.2 m/s² but drops to a lower wanted speed at once.
        train.Speed = want > train.Speed ? MathF.Min(want, train.Speed + 1.2f * dt) : want;
        float step = train.Speed * dt;
        if (to <= step)
        {
            // The gondola lands exactly on the stop. Moved is reset so NextCableStop treats this
            // stop as the one it is still standing at.
            train.Distance = (train.Distance + to) % ride.Length;
            train.Speed = 0f;
            train.Wait = ride.Ride.Load > 0f ? ride.Ride.Load : RideCableWait;
            train.Moved = 0f;
            for (int i = ride.Riders.Count - 1; i >= 0; i--)
            {
                RideRider rider = ride.Riders[i];
                float station = train.Distance - train.Offsets[rider.Car];
                // A rider is queued only where their car stands at a stop more than 1 m along the
                // loop from the stop they boarded.
                if (AtStop(ride, station, out float there) && MathF.Abs(LoopDelta(ride, there, rider.From)) > 1f)
                {
                    _cableArrivals.Add(rider.Rider);
                }
            }
            return;
        }
        train.Distance = (train.Distance + step) % ride.Length;
        train.Moved += step;
    }

    /// <summary>Distance to the nearest stop ahead of any car; a stop the gondola has not yet left counts a full lap away.</summary>
    private float NextCableStop(RideState ride, RideTrain train, out int car, out float stop)
    {
        float best = float.MaxValue;
        car = 0;
        stop = 0f;
        for (int c = 0; c < train.Offsets.Length; c++)
        {
            foreach (float candidate in ride.Stops)
            {
                // The double modulo keeps the distance ahead within [0, Length), even when the car
                // is past the candidate.
                float ahead = ((candidate - (train.Distance - train.Offsets[c])) % ride.Length + ride.Length) % ride.Length;
                // Within 0.6 m of a stop and under 0.6 m travelled since the last stop means the
                // gondola is still at that stop.
                if (ahead < 0.6f && train.Moved < 0.6f)
                {
                    ahead += ride.Length; // still standing at this stop: the next visit is a full lap on
                }
                if (ahead < best)
                {
                    best = ahead;
                    car = c;
                    stop = candidate;
                }
            }
        }
        return best;
    }

    private static bool AtStop(RideState ride, float distance, out float stop)
    {
        foreach (float candidate in ride.Stops)
        {
            // The same 0.6 m tolerance that NextCableStop uses to tell that the gondola is
            // standing at a stop.
            if (MathF.Abs(LoopDelta(ride, candidate, distance)) < 0.6f)
            {
                stop = candidate;
                return true;
            }
        }
        stop = 0f;
        return false;
    }

    /// <summary>One run of a self-moving ride: wait while loading, run for its set time, stop — then the riders step off.</summary>
    private void AdvanceMotionRide(RideState ride, float dt)
    {
        // Defaults apply when the ride sets none: a 30 s run and an 8 s load.
        float run = ride.Ride.Run > 0f ? ride.Ride.Run : 30f, wait = ride.Ride.Load > 0f ? ride.Ride.Load : 8f;
        if (!ride.Running)
        {
            ride.Wait = MathF.Max(0f, ride.Wait - dt);
            if (ride.Wait <= 0f)
            {
                ride.Running = true;
                ride.Clock = 0f;
            }
        }
        else
        {
            ride.Clock += dt;
            if (ride.Clock >= run)
            {
                ride.Running = false;
                ride.Clock = 0f;
                ride.Wait = wait;
                foreach (RideRider rider in ride.Riders)
                {
                    // Every rider on the ride is queued at the end of the run, without any Moved
                    // check.
                    _motionDone.Add(rider.Rider);
                }
            }
        }
        // PoseU runs from 0 to just under 1 over a run; PoseMovers eases it so bodies start and
        // stop at rest.
        ride.PoseU = ride.Running ? ride.Clock / run : 0f; // the resting pose keeps no clock: a new run starts every body from rest
        ride.PosePending = true;                           // posed lazily; time keeps running either way
    }

    private static void EnsurePosed(RideState ride)
    {
        // PoseMovers clears the flag, so repeated calls between updates pose only once.
        if (ride.PosePending)
        {
            PoseMovers(ride, ride.PoseU);
        }
    }

}
