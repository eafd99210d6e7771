/*
 * Loads the real town's vehicle files, builds moving traffic from them and advances that traffic
 * each frame. ReadRealTownVehicles turns a binary stream into per-model vehicle arrays.
 * InstallRealTownVehicles stores that set statically and bumps _townInstall, and
 * EnsureRealTownTraffic compares the counter with _trafficBuiltFor to rebuild _traffic lazily
 * whenever RealTownCars, RealTownSticks or UpdateRealTownTraffic is reached. Each driver, boat or
 * aircraft is a TownTraffic holding a distance along a street loop or air route; Place turns that
 * distance into a centre and heading, and PublishCars copies the results into _cars and _sticks.
 * The Toy Story helpers fill a resident slot's text from entries keyed by model and torso.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Numerics;
using System.Text;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// Copies name, role, station and reason from the entry keyed by the given model and the slot's
    /// torso. When the building is not a Toy Story placement or no entry matches, it returns false
    /// and leaves the slot untouched.
    /// </summary>
    private static bool TryDescribeToyStoryResident(ResidentSlot slot, string model)
    {
        if (!BrickRealTownPlan.IsToyStoryPlacement(slot.Building))
        {
            return false;
        }

        if (!ToyStoryResidentData.Value.TryGetValue((model, slot.Of.Torso),
            out ToyStoryResident selected))
        {
            return false;
        }

        slot.Name = selected.Name;
        slot.Role = selected.Role;
        slot.Station = selected.Station;
        slot.Reason = selected.Reason;
        return true;
    }

    /// <summary>
    /// Overwrites doing and next only when the slot's building is a Toy Story placement with a
    /// matching entry; otherwise the caller's values pass through unchanged. Unlike
    /// TryDescribeToyStoryResident, it takes the model from the slot's building; moving picks the
    /// walking text over the waiting one.
    /// </summary>
    private static void DescribeToyStoryTask(ResidentSlot slot, bool moving,
        ref string doing, ref string next)
    {
        if (!BrickRealTownPlan.IsToyStoryPlacement(slot.Building))
        {
            return;
        }

        string model = BrickRealTownPlan.Buildings[slot.Building].Model;
        if (!ToyStoryResidentData.Value.TryGetValue((model, slot.Of.Torso),
            out ToyStoryResident selected))
        {
            return;
        }

        doing = moving ? selected.WalkingDoing : selected.WaitingDoing;
        next = selected.Next;
    }

    /// <summary>
    /// Vehicles of the real town's models, keyed by model name. Installed
    /// directly or read from an FTR2/FTR3/FTR4 stream.
    /// </summary>
    public static IReadOnlyDictionary<string, RealTownVehicle[]>? RealTownModelVehicles { get; private set; }

    /// <summary>
    /// Passing null clears the set. Incrementing the static install counter makes the next
    /// EnsureRealTownTraffic call on any World see a new install and rebuild its traffic.
    /// </summary>
    public static void InstallRealTownVehicles(IReadOnlyDictionary<string, RealTownVehicle[]>? vehicles)
    {
        RealTownModelVehicles = vehicles;
        _townInstall++;
    }

    public static void InstallRealTownVehicles(Stream stream)
    {
        // The parsed set passes through EnrichImportedSetVehicles, with null as its second
        // argument, before it is installed.
        InstallRealTownVehicles(EnrichImportedSetVehicles(ReadRealTownVehicles(stream), null));
    }

    public static Dictionary<string, RealTownVehicle[]> ReadRealTownVehicles(Stream stream)
    {
        // The reader is created with leaveOpen true, so disposing it in the finally block leaves
        // the caller's stream open.
        BinaryReader reader = new(stream, Encoding.UTF8, true);
        // Reads one float and rejects NaN and infinities, so every coordinate, size and radius
        // read through it is finite.
        float Finite()
        {
            float value = reader.ReadSingle();
            if (!float.IsFinite(value))
            {
                throw new InvalidDataException("Vehicle value is not finite.");
            }

            return value;
        }

        try
        {
            // The magic picks the layout. The driven magic also counts as posed, so that layout
            // carries wheels and rider colour plus a driver seat record. The remaining accepted
            // magic carries neither.
            uint magic = reader.ReadUInt32();
            bool driven = magic == 0x34525446u;
            bool posed = magic == 0x33525446u || driven;
            if (magic != 0x32525446u && !posed)
            {
                throw new InvalidDataException("Not a real-town vehicle file (FTR2/FTR3/FTR4).");
            }

            // The checked cast turns a count above int.MaxValue into an OverflowException instead
            // of a negative number. Up to 10,000 models are accepted.
            int models = checked((int)reader.ReadUInt32());
            if (models < 0 || models > 10_000)
            {
                throw new InvalidDataException("Vehicle model count out of range.");
            }

            Dictionary<string, RealTownVehicle[]> result = new(StringComparer.Ordinal);
            for (int model = 0; model < models; model++)
            {
                // A model name is UTF-8 text preceded by a 16-bit byte length, so it is at most
                // 65,535 bytes long.
                string name = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadUInt16()));
                // Each model holds at most 256 vehicles.
                int count = checked((int)reader.ReadUInt32());
                if (count < 0 || count > 256)
                {
                    throw new InvalidDataException("Vehicle count out of range.");
                }

                RealTownVehicle[] vehicles = new RealTownVehicle[count];
                for (int vehicle = 0; vehicle < count; vehicle++)
                {
                    // A vehicle record starts with a kind byte and a flags byte. Bit 0 of the
                    // flags marks a sailing vehicle and bit 1 a rider.
                    int kind = reader.ReadByte();
                    int flags = reader.ReadByte();
                    bool sails = (flags & 1) != 0;
                    Vector3 centre = new(Finite(), Finite(), Finite());
                    Vector2 heading = new(Finite(), Finite());
                    Vector3 size = new(Finite(), Finite(), Finite());
                    // Up to 4,096 part indices follow, each stored as a UInt32.
                    int partCount = checked((int)reader.ReadUInt32());
                    if (partCount < 0 || partCount > 4_096)
                    {
                        throw new InvalidDataException("Vehicle part count out of range.");
                    }

                    int[] parts = new int[partCount];
                    for (int part = 0; part < partCount; part++)
                    {
                        parts[part] = checked((int)reader.ReadUInt32());
                    }
                    // A heading with squared length of at least 0.5 keeps the Normalize call below
                    // away from a near-zero vector; for example, (0.6, 0.6) gives 0.72 and is
                    // accepted. Every size component must be positive.
                    if (heading.LengthSquared() < .5f || size.X <= 0 || size.Y <= 0 || size.Z <= 0)
                    {
                        throw new InvalidDataException("Vehicle frame out of range.");
                    }

                    (int shape, Vector3 offset, float radius)[] wheels = [];
                    if (posed)
                    {
                        // Up to 64 wheels follow. Each has a UInt32 shape, an offset vector and a
                        // radius, which must lie in (0, 10].
                        int count2 = checked((int)reader.ReadUInt32());
                        if (count2 < 0 || count2 > 64)
                        {
                            throw new InvalidDataException("Vehicle wheel count out of range.");
                        }

                        wheels = new (int, Vector3, float)[count2];
                        for (int wheel = 0; wheel < count2; wheel++)
                        {
                            int shape = checked((int)reader.ReadUInt32());
                            Vector3 offset = new(Finite(), Finite(), Finite());
                            float radius = Finite();
                            if (radius <= 0 || radius > 10)
                            {
                                throw new InvalidDataException("Vehicle wheel radius out of range.");
                            }

                            wheels[wheel] = (shape, offset, radius);
                        }
                    }

                    // Only the low 24 bits of the rider colour are kept, so 0xFF112233 becomes
                    // 0x112233.
                    int riderColour = posed ? (int)reader.ReadUInt32() & 0xFFFFFF : 0;

                    RealTownDriverSeat? driverSeat = null;
                    if (driven)
                    {
                        // The seat record is always read in the driven layout, which keeps the
                        // stream aligned: three bytes, one skipped byte, then neck and hand
                        // vectors. A seat is created only when narrow is non-zero.
                        int narrow = reader.ReadByte();
                        int kerb = reader.ReadByte();
                        bool side = reader.ReadByte() != 0;
                        reader.ReadByte();
                        Vector3 neck = new(Finite(), Finite(), Finite());
                        Vector3 hand = new(Finite(), Finite(), Finite());
                        if (narrow != 0)
                        {
                            driverSeat = new RealTownDriverSeat(narrow, kerb, side, neck, hand);
                        }
                    }

                    // The stored heading is a unit vector.
                    vehicles[vehicle] = new RealTownVehicle(kind, sails, centre, Vector2.Normalize(heading), size, parts)
                    {
                        Rider = (flags & 2) != 0,
                        Wheels = wheels,
                        RiderColour = riderColour,
                        DriverSeat = driverSeat
                    };
                }

                // A repeated model name replaces the vehicles stored under it earlier.
                result[name] = vehicles;
            }

            // Aircraft bounds follow all the models; the reader is told whether the layout is the
            // driven one.
            ReadRealTownAircraftBounds(reader, result, driven);
            return result;
        }
        finally
        {
            // Any exception, including a read past the end of the stream, propagates after the
            // reader is disposed.
            reader.Dispose();
        }
    }

    /// <summary>Whether a bridge street's loop runs along z rather than x.</summary>
    private static bool StreetAlongZ(int street)
    {
        // An index inside TownStreetLines uses that line's own axis. An index at or above
        // BridgeStreetIndex(0) is a bridge street, looked up by its offset from the first bridge;
        // any other index counts as running along x.
        if (street >= 0 && street < TownStreetLines.Length) return StreetLineAlongZ(TownStreetLines[street]);
        return street >= BrickRealTownPlan.BridgeStreetIndex(0)
            && BrickRealTownPlan.BridgeStreetAlongZ(street
                - BrickRealTownPlan.BridgeStreetIndex(0));
    }

    /// <summary>The vehicles that may drive; unless set, the installed model
    /// vehicles.</summary>
    public IReadOnlyDictionary<string, RealTownVehicle[]>? RealTownTrafficVehicles
    {
        // Falls back to the installed model vehicles when no traffic set was given.
        get => _trafficVehicles ?? RealTownModelVehicles;
        set
        {
            _trafficVehicles = value;
            // Marks the traffic stale so the next access rebuilds it from the new set.
            _trafficBuiltFor = -1;
        }
    }

    /// <summary>Bumped whenever the traffic is rebuilt or moved.</summary>
    public int RealTownTrafficRevision { get; private set; }

    /// <summary>Who is driving which part right now.</summary>
    public IReadOnlyList<RealTownCar> RealTownCars
    {
        get
        {
            // Rebuilds first if the install counter changed, so callers never see traffic from an
            // older vehicle set.
            EnsureRealTownTraffic();
            return _cars;
        }
    }

    private void EnsureRealTownTraffic()
    {
        // The traffic is rebuilt at most once per value of the install counter.
        if (_trafficBuiltFor == _townInstall)
        {
            return;
        }

        // The stamp is taken and the lists are cleared before the checks below. With no vehicles,
        // no PartWorld or a layout version below 9, the world keeps empty traffic and does not
        // retry until the counter changes again; the revision is bumped either way.
        _trafficBuiltFor = _townInstall;
        _traffic.Clear();
        _cars.Clear();
        _visits.Clear();
        _shopStops.Clear();
        _walkers.Clear();
        _drivenTownParts.Clear();
        _takenCranes.Clear();
        RealTownTrafficRevision++;

        IReadOnlyDictionary<string, RealTownVehicle[]>? vehicles = RealTownTrafficVehicles;
        if (vehicles == null || PartWorld == null || PartsLayoutVersion < 9)
        {
            return;
        }

        BrickRealTownPlan.Building[] buildings = BrickRealTownPlan.Buildings;
        for (int building = 0; building < buildings.Length; building++)
        {
            // Buildings whose model has no vehicles are skipped. A vehicle is identified by its
            // building and its index in the model's array.
            if (!vehicles.TryGetValue(buildings[building].Model, out RealTownVehicle[]? carried))
            {
                continue;
            }

            for (int vehicle = 0; vehicle < carried.Length; vehicle++)
            {
                RealTownVehicle model = carried[vehicle];

                // Parked vehicles and kinds 6 and 7 stay where they stand.
                if (model.Parked || model.Kind == 6 || model.Kind == 7)
                {
                    continue;
                }

                if (model.Flies)
                {
                    // The circuit aircraft is marked by Air 2. It gets no Cruise or Speed here,
                    // because PlaceCircuit and AdvanceCircuit move it.
                    if (model.Kind == 2 && !_traffic.Exists(car => car.Air == 2))
                    {
                        // The first kind-2 aircraft flies the circuit.
                        _traffic.Add(new TownTraffic
                        {
                            Building = building,
                            Vehicle = vehicle,
                            Street = -1,
                            Air = 2,
                            HalfLength = model.Size.X * 0.5f,
                            HalfWidth = model.Size.Z * 0.5f,
                            Height = model.Size.Y,
                            Flies = true
                        });
                        continue;
                    }

                    // Other kind-2 aircraft take route 0 at base 15; all other fliers take route 1
                    // at base 7, and kind 3 is marked as a helicopter. Cruise varies by up to 10
                    // percent: a hash of 0 gives 13.5 on route 0, 0.5 gives 15 and 1 gives 16.5.
                    int route = model.Kind == 2 ? 0 : 1;
                    _traffic.Add(new TownTraffic
                    {
                        Building = building,
                        Vehicle = vehicle,
                        Street = -1,
                        Air = route,
                        HalfLength = model.Size.X * 0.5f,
                        HalfWidth = model.Size.Z * 0.5f,
                        Height = model.Size.Y,
                        Cruise = (route == 0 ? 15f : 7f)
                            * (0.9f + 0.2f * Hash01(building * 31 + vehicle)),
                        Speed = route == 0 ? 15f : 7f,
                        Flies = true,
                        Heli = model.Kind == 3
                    });
                    continue;
                }

                if (model.Sails)
                {
                    // Draught is 15 percent of the height, clamped to 0.4–1.4: a height of 4 gives
                    // 0.6, and a height of 20 gives 1.4. The boat sits that far below 35.
                    float draught = Math.Clamp(model.Size.Y * 0.15f, 0.4f, 1.4f);

                    // Strand boats keep to the Strand; the rest to the river
                    // west or east of x = 150.
                    int water = BrickRealTownPlan.StrandBoat(buildings[building].Model)
                        ? StrandStreet : buildings[building].X < 150f ? 2 : RiverEastStreet;
                    // Boats start on the south lane of their water street and cruise near 3.2,
                    // varied between 0.85 and 1.15 times.
                    _traffic.Add(new TownTraffic
                    {
                        Building = building,
                        Vehicle = vehicle,
                        Street = water,
                        Boat = true,
                        Lane = TownStreets[water].SouthLane,
                        HalfLength = model.Size.X * 0.5f,
                        HalfWidth = model.Size.Z * 0.5f,
                        Height = model.Size.Y,
                        Cruise = 3.2f * (0.85f + 0.3f * Hash01(building * 31 + vehicle)),
                        Speed = 3f,
                        Y = 35f - draught
                    });
                    continue;
                }

                // Kind 1, or anything narrower than 2.2 along z, uses the walking lane.
                bool onFoot = model.Kind == 1 || model.Size.Z < 2.2f;
                // Kind 4 stays on street 1, the loop that the bus stop logic measures.
                int street = 1;
                if (model.Kind != 4)
                {
                    // Drive the street nearest the building.
                    float best = float.MaxValue;
                    for (int i = 0; i < TownStreets.Length; i++)
                    {
                        // Streets 2 and 5 and above are left out of the nearest-street search. The
                        // strict comparison keeps the lower index on a tie.
                        if (i == 2 || i >= 5)
                        {
                            continue;
                        }

                        float gap = MathF.Abs(buildings[building].Z - TownStreets[i].SouthZ);
                        if (gap < best)
                        {
                            best = gap;
                            street = i;
                        }
                    }
                }

                // Base pace is 2.6 for kind 1, 3.2 for a bus, 3.4 on foot and 4.2 otherwise, times
                // 0.9 to 1.1. For example, 4.2 with a hash of 0.25 gives 4.2 × 0.95 = 3.99.
                float cruise = (model.Kind == 1 ? 2.6f : model.Kind == 4 ? 3.2f : onFoot ? 3.4f : 4.2f)
                    * (0.9f + 0.2f * Hash01(building * 31 + vehicle));

                // A registry entry may send a model to a town street of its
                // own, at its own pace.
                if (BrickRealTownPlan.TryVehicleTraffic(buildings[building].Model,
                    out int drivenStreet, out float pace) && drivenStreet >= 0
                    && drivenStreet < TownStreets.Length && drivenStreet != 2
                    && drivenStreet != RiverEastStreet)
                {
                    street = drivenStreet;
                    cruise *= pace;
                }

                // The lane is at least half the vehicle's width plus 0.1, so wide
                // vehicles turn outside the street's lane.
                float lane = MathF.Max(onFoot ? TownStreets[street].WalkLane
                    : TownStreets[street].SouthLane, model.Size.Z * 0.5f + 0.1f);
                _traffic.Add(new TownTraffic
                {
                    Building = building,
                    Vehicle = vehicle,
                    Street = street,
                    Bus = model.Kind == 4,
                    Lane = lane,
                    HalfLength = model.Size.X * 0.5f,
                    HalfWidth = model.Size.Z * 0.5f,
                    Height = model.Size.Y,
                    Cruise = cruise,
                    Speed = cruise
                });
            }
        }

        // Spread the drivers along the loop so that no two begin together.
        for (int street = 0; street < TownStreets.Length; street++)
        {
            // Each driver's loop length uses its own lane. Three drivers on a 120-long loop start
            // at 20, 60 and 100. Boats are spread here too; fliers have Street -1 and are not.
            List<TownTraffic> flowing = _traffic.FindAll(t => t.Street == street);
            for (int i = 0; i < flowing.Count; i++)
            {
                flowing[i].Distance = (i + 0.5f) / flowing.Count * LoopLength(street, flowing[i].Lane);
            }
        }

        // Spread the aircraft round their routes likewise.
        for (int route = 0; route < AirRoutes.Length; route++)
        {
            List<TownTraffic> flying = _traffic.FindAll(t => t.Air == route);
            for (int i = 0; i < flying.Count; i++)
            {
                // Each flier's starting distance is its share of the route's circumference.
                flying[i].Distance = (i + 0.5f) / flying.Count * MathF.Tau * AirRoutes[route].Radius;
            }
        }

        // Every vehicle is placed once, so positions exist before the first publish.
        foreach (TownTraffic car in _traffic)
        {
            Place(car);
        }

        PublishCars();
    }

    /// <summary>
    /// A deterministic integer hash, so a given building and vehicle always get the same variation.
    /// The unsigned shifts keep sign bits from smearing, and the mask leaves 16 bits; 0xFFFF
    /// divided by 65535 gives exactly 1, so the result lies in [0, 1].
    /// </summary>
    private static float Hash01(int value)
    {
        unchecked
        {
            int noise = ((value * (int)0x9E3779B1) ^ ((value * (int)0x9E3779B1) >>> 15)) * (int)0x85EBCA77;
            noise = (noise ^ (noise >>> 13)) & 0xFFFF;
            return noise / 65535f;
        }
    }

    private static float LoopLength(int street, float lane)
    {
        // Two straights plus two half-circles of radius lane. With West 0, East 100 and lane 3,
        // that is 200 + 18.85 = 218.85.
        return 2 * (TownStreets[street].East - TownStreets[street].West) + MathF.Tau * lane;
    }

    /// <summary>Position and unit heading at a distance along a street's
    /// loop, relative to the town origin.</summary>
    public static (Vector2 At, Vector2 Forward) RealTownLoopPose(int street, float lane, float distance)
    {
        (Vector2 position, Vector2 heading) = LoopPoseAlongX(street, lane, distance);
        // A street along z reuses the x-loop shape and rotates the result.
        if (!StreetAlongZ(street))
        {
            return (position, heading);
        }

        // A street along z is the loop along x turned a quarter turn.
        float axis = TownStreets[street].SouthZ;
        // Maps the point (x, z) to (2·axis − z, x) and the heading (hx, hz) to (−hz, hx). With
        // axis 10, the point (5, 7) becomes (13, 5).
        return (new Vector2(2f * axis - position.Y, position.X),
            new Vector2(-heading.Y, heading.X));
    }

    /// <summary>The lap along x: eastward, round the east end, westward,
    /// round the west end, with the lane as the turning radius.</summary>
    private static (Vector2 position, Vector2 heading) LoopPoseAlongX(int street, float lane, float distance)
    {
        (float west, float east, float axis, _, _) = TownStreets[street];
        float straight = east - west;
        float halfTurn = MathF.PI * lane;
        float loop = 2f * straight + 2f * halfTurn;
        // Within one lap the distance is used as it is.
        float remaining = distance >= 0f && distance < loop ? distance : distance % loop;
        if (remaining < 0f)
        {
            remaining += loop;
        }

        // The first straight runs along the south side at axis − lane, heading +x.
        if (remaining < straight)
        {
            return (new Vector2(west + remaining, axis - lane), new Vector2(1f, 0f));
        }

        remaining -= straight;
        if (remaining < halfTurn)
        {
            // The east turn goes from (east, axis − lane) to (east, axis + lane). With lane 2 and
            // π of arc, the angle is π/2, which gives (east + 2, axis) heading (0, 1).
            float angle = remaining / lane;
            return (new Vector2(east + lane * MathF.Sin(angle), axis - lane * MathF.Cos(angle)),
                new Vector2(MathF.Cos(angle), MathF.Sin(angle)));
        }

        remaining -= halfTurn;
        if (remaining < straight)
        {
            // The north straight runs westward at axis + lane.
            return (new Vector2(east - remaining, axis + lane), new Vector2(-1f, 0f));
        }

        remaining -= straight;
        // The west turn goes from (west, axis + lane), heading −x, back to the lap's start at
        // (west, axis − lane), heading +x.
        float end = remaining / lane;
        return (new Vector2(west - lane * MathF.Sin(end), axis + lane * MathF.Cos(end)),
            new Vector2(-MathF.Cos(end), -MathF.Sin(end)));
    }

    private void Place(TownTraffic car)
    {
        // The circuit aircraft is positioned by PlaceCircuit, not by a route circle.
        if (car.Air == 2)
        {
            PlaceCircuit(car);
            return;
        }

        if (car.Air >= 0)
        {
            (float cx, float cz, float radius, float height, float speed) = AirRoutes[car.Air];
            // Angle 0 lies at (cx, cz + radius). Forward is the derivative of (sin, cos), scaled
            // by the route's speed, so it is not a unit vector; a negative speed reverses the
            // direction.
            float angle = car.Distance / radius * speed;
            car.Centre = new Vector2((float)BrickRealTownPlan.OriginX + cx + radius * MathF.Sin(angle),
                (float)BrickRealTownPlan.OriginZ + cz + radius * MathF.Cos(angle));
            car.Forward = new Vector2(MathF.Cos(angle), -MathF.Sin(angle)) * speed;
            // Route 1 bobs by 1.2 as it flies.
            car.Y = 41f + height + (car.Air == 1 ? 1.2f * MathF.Sin(car.Distance * 0.05f) : 0f);
            return;
        }

        (Vector2 position, Vector2 heading) = RealTownLoopPose(car.Street, car.Lane, car.Distance);
        // Loop poses are relative to the town origin, which is added here.
        car.Centre = position + new Vector2((float)BrickRealTownPlan.OriginX, (float)BrickRealTownPlan.OriginZ);
        car.Forward = heading;
    }

    private void PublishCars()
    {
        // Both lists are rebuilt in _traffic order on every publish.
        _cars.Clear();
        _sticks.Clear();
        foreach (TownTraffic car in _traffic)
        {
            // The heading angle is Atan2(x, z): 0 faces +z and π/2 faces +x. The published height
            // includes Heave, and fliers publish a distance of 0.
            _cars.Add(new RealTownCar(car.Building, car.Vehicle,
                new Vector3(car.Centre.X, car.Y + car.Heave, car.Centre.Y),
                MathF.Atan2(car.Forward.X, car.Forward.Y), car.Air >= 0 ? 0f : car.Distance, RiderAway(car),
                car.Pitch, car.Roll) { Speed = car.Speed });
            // Only flying, piloted vehicles publish a control stick.
            if (car.Flies && car.Pilot > 0)
            {
                _sticks.Add((car.Building, car.Vehicle, car.Stick));
            }
        }

        PublishWalkers();
    }

    /// <summary>Control sticks of the aircraft that are being piloted.</summary>
    public IReadOnlyList<(int building, int vehicle, Vector2 stick)> RealTownSticks
    {
        get
        {
            // Rebuilds first if the install counter changed, like RealTownCars.
            EnsureRealTownTraffic();
            return _sticks;
        }
    }

    /// <summary>Distance along the bus loop to a stop at x, on the eastbound
    /// or the westbound side.</summary>
    private static float BusStopDistance(float x, bool east)
    {
        (float west, float eastEnd, _, float radius, _) = TownStreets[1];
        float straight = eastEnd - west;
        if (!east)
        {
            return straight + MathF.PI * radius + (eastEnd - x);
        }

        return x - west;
    }

    /// <summary>How far ahead along its loop the nearest bus stop is.</summary>
    private static float BusStopAhead(TownTraffic car)
    {
        float loop = LoopLength(car.Street, car.Lane);
        // Wraps the distance into [0, loop), even when it is negative.
        float here = ((car.Distance % loop) + loop) % loop;
        float ahead = float.PositiveInfinity;
        foreach ((float[] stops, bool east) in new[] { (BusStopsEast, true), (BusStopsWest, false) })
        {
            foreach (float stop in stops)
            {
                // Gaps of 0.001 or less are ignored, so a bus standing at a stop looks to the next
                // one. The result is infinity when there are no stops.
                float gap = ((BusStopDistance(stop, east) - here) % loop + loop) % loop;

                if (gap > 0.001f && gap < ahead)
                {
                    ahead = gap;
                }
            }
        }

        return ahead;
    }

    /// <summary>Accelerates and brakes the drivers toward what is ahead.
    /// People near a road are in the way before anything else.</summary>
    public void UpdateRealTownTraffic(float dt, ReadOnlySpan<Vector3> people)
    {
        EnsureRealTownTraffic();
        // Does nothing when there is no traffic or dt is not a positive finite number.
        if (_traffic.Count == 0 || !float.IsFinite(dt) || dt <= 0f)
        {
            return;
        }

        // Long frames are clamped.
        dt = MathF.Min(dt, 0.1f);
        NotePeopleNearStand(people);

        // The grid is built once from the positions at the start of the frame, and every
        // ClearRoadAhead call in this frame reads it.
        IndexTrafficCells();
        foreach (TownTraffic car in _traffic)
        {
            // The first pass sets speeds for everyone before anyone moves, and the second pass
            // moves them, so a vehicle's place in the list does not change what the others see.
            if (car.Taken)
            {
                // A taken vehicle left without a pilot makes its way back.
                if (car.Pilot == 0)
                {
                    car.Speed = 0f;
                    ReturnTakenVehicle(car, dt, people);
                }

                continue;
            }

            if (car.Air == 2)
            {
                AdvanceCircuit(car, dt);
                continue;
            }

            // Brigade vehicles are neither sped nor moved here; the second pass skips them as
            // well.
            if (car.Brigade)
            {
                continue;
            }

            if (car.Air >= 0)
            {
                // Aircraft speed up by at most 3 and slow down by at most 5 per second toward
                // their pace.
                float pace = AircraftPace(car, people);
                car.Speed = car.Speed < pace
                    ? MathF.Min(pace, car.Speed + 3f * dt)
                    : MathF.Max(pace, car.Speed - 5f * dt);
                continue;
            }

            // A bus standing at a stop counts down its hold and stays still.
            if (car.Bus && car.Hold > 0f)
            {
                car.Hold -= dt;
                car.Speed = 0f;
                continue;
            }

            float limit = VisitSpeedLimit(car, dt, people);
            // A limit of zero or below stops the vehicle at once, with no braking curve.
            if (limit <= 0f)
            {
                car.Speed = 0f;
                continue;
            }

            float ahead = ClearRoadAhead(car, people);
            // Cruise is scaled by the clear distance beyond TrafficGap over 5.8. A clear distance
            // 2.9 beyond TrafficGap gives half cruise, and the 7 returned for an empty road gives
            // full cruise only if 7 − TrafficGap is at least 5.8.
            float target = MathF.Min(limit, car.Cruise * Math.Clamp((ahead - TrafficGap) / 5.8f, 0f, 1f));
            if (car.Bus && car.Street == 1)
            {
                // Slow down toward the next stop.
                target = MathF.Min(target, MathF.Max(0.8f, BusStopAhead(car) * 0.45f));
            }

            // Braking is up to 8 per second, acceleration only 1.6 per second.
            car.Speed = target < car.Speed
                ? MathF.Max(target, car.Speed - 8f * dt)
                : MathF.Min(target, car.Speed + 1.6f * dt);
        }

        foreach (TownTraffic car in _traffic)
        {
            if (car.Taken || car.Air == 2 || car.Brigade)
            {
                continue;
            }

            float step = car.Speed * dt;
            if (car.Bus && car.Street == 1 && step > 0f)
            {
                float gap = BusStopAhead(car);
                // The step is shortened so the bus lands exactly on the stop, then holds for 8
                // seconds. Afterwards BusStopAhead ignores that stop and looks to the next one.
                if (gap <= step)
                {
                    // Close on the stop and let everyone off.
                    step = gap;
                    car.Hold = 8f;
                    car.Speed = 0f;
                }
            }

            // Stop rather than drive into someone on the road.
            if (car.Air < 0 && step > 0f && WouldDriveIntoSomeone(car, step, people))
            {
                step = 0f;
                car.Speed = 0f;
            }

            Vector2 before = car.Forward;
            car.Distance += step;
            Place(car);

            // Boats keep their rate of turn.
            if (car.Boat)
            {
                // The cross product of the old and new headings divided by dt approximates the
                // turn rate in radians per second for small turns; it is 0 on the straights.
                car.YawRate = (before.Y * car.Forward.X - before.X * car.Forward.Y) / dt;
            }
        }

        // Unpiloted boats settle in the water only after every vehicle has moved.
        foreach (TownTraffic car in _traffic)
        {
            if (car.Boat && car.Pilot == 0)
            {
                LieInTheWater(car, dt, BoatWatched(car, people));
            }
        }

        // The revision is bumped after publishing, so watchers see the new positions.
        PublishCars();
        RealTownTrafficRevision++;
    }

    /// <summary>Sorts the road drivers into grid cells so that each looks only
    /// at its neighbours; a town spread too widely is left unindexed.</summary>
    private void IndexTrafficCells()
    {
        // The loose list and the grid size are reset every frame before any early return.
        _trafficLoose.Clear();
        _trafficCellW = _trafficCellH = 0;
        float widest = 0f;
        foreach (TownTraffic candidate in _traffic)
        {
            widest = MathF.Max(widest, candidate.HalfLength + candidate.HalfWidth);
        }

        // A cell must be wider than the reach ahead of the widest driver.
        _trafficCellsUsable = 9f + 2f * widest + 1f < TrafficCell;
        if (!_trafficCellsUsable)
        {
            return;
        }

        int drivers = _traffic.Count;
        int minX = int.MaxValue, minZ = int.MaxValue, maxX = int.MinValue, maxZ = int.MinValue;
        int placed = 0;
        if (_trafficCellX.Length < drivers)
        {
            _trafficCellX = new int[drivers];
            _trafficCellZ = new int[drivers];
        }

        for (int i = 0; i < drivers; i++)
        {
            TownTraffic car = _traffic[i];
            _trafficCellX[i] = int.MinValue;
            // Aircraft never enter the grid; ConsiderAhead ignores them anyway.
            if (car.Air >= 0)
            {
                continue;
            }

            // Taken vehicles and non-finite centres are checked by everyone.
            if (car.Taken || !float.IsFinite(car.Centre.X) || !float.IsFinite(car.Centre.Y))
            {
                _trafficLoose.Add(car);
                continue;
            }

            // Floor puts negative coordinates into the lower cell, so −0.5 cells maps to −1, not
            // 0.
            int cx = (int)MathF.Floor(car.Centre.X / TrafficCell);
            int cz = (int)MathF.Floor(car.Centre.Y / TrafficCell);
            _trafficCellX[i] = cx;
            _trafficCellZ[i] = cz;
            placed++;
            minX = Math.Min(minX, cx); minZ = Math.Min(minZ, cz);
            maxX = Math.Max(maxX, cx); maxZ = Math.Max(maxZ, cz);
        }

        if (placed == 0)
        {
            return;
        }

        // A grid of more than 4,096 cells is abandoned, and ClearRoadAhead scans the whole list
        // instead.
        if ((long)(maxX - minX + 1) * (maxZ - minZ + 1) > 4096)
        {
            _trafficCellsUsable = false;
            _trafficLoose.Clear();
            return;
        }

        _trafficCellX0 = minX;
        _trafficCellZ0 = minZ;
        // A counting sort: counts go into start[index + 1], prefix sums turn them into offsets,
        // start[cell] serves as a write cursor, and a final shift restores each cell's start.
        _trafficCellW = maxX - minX + 1;
        _trafficCellH = maxZ - minZ + 1;
        int cells = _trafficCellW * _trafficCellH;
        if (_trafficCellStart.Length < cells + 1)
        {
            _trafficCellStart = new int[cells + 1];
        }
        else
        {
            Array.Clear(_trafficCellStart, 0, cells + 1);
        }

        if (_trafficSorted.Length < placed)
        {
            _trafficSorted = new TownTraffic[placed];
        }

        for (int i = 0; i < drivers; i++)
        {
            if (_trafficCellX[i] != int.MinValue)
            {
                // Cells are numbered column by column, as x·H + z.
                _trafficCellStart[(_trafficCellX[i] - minX) * _trafficCellH + (_trafficCellZ[i] - minZ) + 1]++;
            }
        }

        // After this, start[c] is the first slot of cell c and start[c + 1] is one past its last
        // slot.
        for (int c = 1; c <= cells; c++)
        {
            _trafficCellStart[c] += _trafficCellStart[c - 1];
        }

        for (int i = 0; i < drivers; i++)
        {
            if (_trafficCellX[i] != int.MinValue)
            {
                _trafficSorted[_trafficCellStart[(_trafficCellX[i] - minX) * _trafficCellH
                    + (_trafficCellZ[i] - minZ)]++] = _traffic[i];
            }
        }

        // Writing advanced each start to the end of its cell, which is the next cell's start, so
        // shifting right by one and setting index 0 to 0 restores the offsets.
        for (int c = cells; c > 0; c--)
        {
            _trafficCellStart[c] = _trafficCellStart[c - 1];
        }

        _trafficCellStart[0] = 0;
    }

    /// <summary>How much clear road lies ahead of a driver, probed in
    /// half-metre steps up to 7 metres.</summary>
    private float ClearRoadAhead(TownTraffic car, ReadOnlySpan<Vector3> people)
    {
        _trafficAhead.Clear();
        // The search radius is the 7-metre probe plus this driver's half length plus 2.
        float reach = 7f + car.HalfLength + 2f;
        void ConsiderAhead(TownTraffic other)
        {
            // Ignores the driver itself, fliers and anyone not in front, meaning a dot product
            // with Forward of 0 or less. The rest pass a circle test.
            if (ReferenceEquals(other, car) || other.Air >= 0 || Vector2.Dot(other.Centre - car.Centre, car.Forward) <= 0f)
            {
                return;
            }

            float combined = reach + other.HalfLength + other.HalfWidth;
            if (Vector2.DistanceSquared(other.Centre, car.Centre) < combined * combined)
            {
                _trafficAhead.Add(other);
            }
        }

        if (_trafficCellsUsable
            && float.IsFinite(car.Centre.X)
            && float.IsFinite(car.Centre.Y))
        {
            // With a usable grid, only the 3×3 cells around the driver and the loose list are
            // scanned. Otherwise, including when this driver's centre is not finite, the whole
            // list is scanned.
            int cellX = (int)MathF.Floor(car.Centre.X / TrafficCell);
            int cellZ = (int)MathF.Floor(car.Centre.Y / TrafficCell);
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    int gridX = cellX + dx - _trafficCellX0, gridZ = cellZ + dz - _trafficCellZ0;
                    if (gridX >= 0 && gridZ >= 0 && gridX < _trafficCellW && gridZ < _trafficCellH)
                    {
                        int cell = gridX * _trafficCellH + gridZ;
                        for (int i = _trafficCellStart[cell]; i < _trafficCellStart[cell + 1]; i++)
                        {
                            ConsiderAhead(_trafficSorted[i]);
                        }
                    }
                }
            }

            foreach (TownTraffic candidate in _trafficLoose)
            {
                ConsiderAhead(candidate);
            }
        }
        else
        {
            foreach (TownTraffic candidate in _traffic)
            {
                ConsiderAhead(candidate);
            }
        }

        bool peopleAhead = false;
        foreach (Vector3 body in people)
        {
            // Any person within reach + 1 on the ground plane triggers the stepped probe; height
            // is checked only later.
            if (Vector2.DistanceSquared(new Vector2(body.X, body.Z), car.Centre) < (reach + 1f) * (reach + 1f))
            {
                peopleAhead = true;
                break;
            }
        }

        if (_trafficAhead.Count == 0 && !peopleAhead)
        {
            // Nothing and no one near: the road is clear.
            return 7f;
        }

        // Samples the path at 0, 0.5, …, 7 and returns the first distance where something is hit.
        for (float step = 0; step <= 7f; step += .5f)
        {
            (Vector2 position, Vector2 heading) = RealTownLoopPose(car.Street, car.Lane, car.Distance + step);
            position += new Vector2((float)BrickRealTownPlan.OriginX, (float)BrickRealTownPlan.OriginZ);

            // The side margin is wider at the current pose than further ahead.
            float allowance = step == 0f ? 0.35f : 0.15f;
            if (peopleAhead)
            {
                foreach (Vector3 human in people)
                {
                    // A person is skipped when below 40.2, above road height plus the vehicle's
                    // height plus 0.6, already inside the vehicle, or when their 0.7-square
                    // footprint misses the box. For example, a first overlap at 2.5 returns 2.5.
                    if (human.Y < 40.2f || human.Y > RealTownRoadY + car.Height + 0.6f
                        || PersonInBox(car, human)
                        || !RectsOverlap(position, heading, car.HalfLength + 0.2f, car.HalfWidth + allowance,
                        new Vector2(human.X, human.Z), new Vector2(0f, 1f), 0.35f, 0.35f))
                    {
                        continue;
                    }

                    return step;
                }
            }

            // Other vehicles are tested only from 0.5 on, so one already touching at the current
            // pose does not by itself make the result 0.
            if (step == 0f)
            {
                continue;
            }

            foreach (TownTraffic other in _trafficAhead)
            {
                // The driver's box is lengthened by 0.3 when testing other vehicles.
                if (RectsOverlap(position, heading, car.HalfLength + 0.3f, car.HalfWidth,
                    other.Centre, other.Forward, other.HalfLength, other.HalfWidth))
                {
                    return step;
                }
            }
        }

        // Nothing was hit within 7 metres.
        return 7f;
    }

    /// <summary>Whether moving forward by a step would put this driver into a
    /// person on the road; someone already inside the vehicle does not
    /// count.</summary>
    private bool WouldDriveIntoSomeone(TownTraffic car, float step, ReadOnlySpan<Vector3> people)
    {
        // A circle prefilter; only people inside it lead to the box test.
        float reach = car.HalfLength + car.HalfWidth + step + 1f;
        bool checkedPose = false;
        Vector2 position = default, heading = default;
        foreach (Vector3 body in people)
        {
            // The height band here ends strictly at road height plus the vehicle's height, without
            // the 0.6 used in ClearRoadAhead.
            if (body.Y < 40.2f || body.Y >= RealTownRoadY + car.Height || PersonInBox(car, body)
                || Vector2.DistanceSquared(new Vector2(body.X, body.Z), car.Centre) > reach * reach)
            {
                continue;
            }

            // The pose after the step is computed once, and only when someone passes the filter.
            if (!checkedPose)
            {
                (Vector2 ahead, Vector2 async) = RealTownLoopPose(car.Street, car.Lane, car.Distance + step);
                position = ahead + new Vector2((float)BrickRealTownPlan.OriginX, (float)BrickRealTownPlan.OriginZ);
                heading = async;
                checkedPose = true;
            }

            // Each person is a 0.6-square footprint, and the vehicle box gains a 0.02 margin.
            if (RectsOverlap(position, heading, car.HalfLength + 0.02f, car.HalfWidth + 0.02f,
                new Vector2(body.X, body.Z), new Vector2(0f, 1f), 0.3f, 0.3f))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>An aircraft's pace given the people near its level: slowed
    /// when someone is near, stopped when someone is very close.</summary>
    private static float AircraftPace(TownTraffic car, ReadOnlySpan<Vector3> people)
    {
        // Only people within 12 vertically of the aircraft's mid-height count. With a half length
        // of 5, a plane slows for anyone within 35 and a helicopter within 21, and both stop
        // within 8.5.
        float halfBand = car.HalfLength + (car.Heli ? 16 : 30);
        float stopBand = car.HalfLength + 3.5f;
        float level = car.Y + car.Height * .5f;
        float pace = car.Cruise;
        foreach (Vector3 body in people)
        {
            if (MathF.Abs(body.Y - level) >= 12f)
            {
                continue;
            }

            float gap = Vector2.DistanceSquared(new Vector2(body.X, body.Z), car.Centre);
            if (gap < stopBand * stopBand)
            {
                // Any person inside the stop band ends the scan with a pace of 0.
                return 0f;
            }

            if (gap < halfBand * halfBand)
            {
                // The slowed pace is 2 for helicopters and 3 otherwise, never above Cruise.
                pace = MathF.Min(pace, car.Heli ? 2f : 3f);
            }
        }

        return pace;
    }
}
