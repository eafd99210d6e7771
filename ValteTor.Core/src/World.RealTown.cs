/*
 * Builds and queries the resident figures of the brick town, and reads the binary ride data that
 * feeds them. EnsureTownResidents turns the building plan and its figure models into slots:
 * figures on vehicles or ride trains become dynamic, and the rest are indexed in a grid of cells
 * keyed by packed coordinates. TryFindTownResident searches the caller's cell, the dynamic slots
 * and the traffic walkers, using TownResidentVisible for line of sight. ResidentPurpose works out
 * each resident's position and activity text. InstallRealTownRides publishes parsed rides and
 * bumps the town install counter so the slots rebuild on the next query.
 */
using System.Numerics;
namespace ValteTor.Core;

public sealed partial class World
{
    /// <summary>
    /// Rebuilds the slot cache only when the resident or town install counter, the traffic vehicle
    /// dictionary or the ride dictionary differs from what the last build used.
    /// </summary>
    private void EnsureTownResidents()
    {
        var vehicles = RealTownTrafficVehicles;
        // The dictionaries are compared by reference, so installing a new dictionary triggers a
        // rebuild even if its contents are equal.
        if (_residentsBuilt == _residentInstall && _residentsTown == _townInstall &&
            _residentVehicles == vehicles && _residentRides == RealTownModelRides)
            return;
        _residentsBuilt = _residentInstall;
        _residentsTown = _townInstall;
        _residentVehicles = vehicles;
        _residentRides = RealTownModelRides;
        // Clearing happens before the early return below, so with no models, no part world or a
        // layout version below 9 every query sees an empty town.
        _residents.Clear(); _dynamicResidents.Clear(); _residentCells.Clear();
        if (_residentModels is null || PartWorld is null || PartsLayoutVersion < 9) return;
        var plan = BrickRealTownPlan.Buildings;
        for (int b = 0; b < plan.Length; b++)
        {
            // Buildings whose model has no figure list contribute no residents.
            if (!_residentModels.TryGetValue(plan[b].Model, out var figures)) continue;
            RealTownVehicle[]? cars = null;
            RealTownRide? cabins = null;
            if (vehicles is not null)
                vehicles.TryGetValue(plan[b].Model, out cars);
            if (RealTownModelRides is not null)
                RealTownModelRides.TryGetValue(plan[b].Model, out cabins);
            for (int f = 0; f < figures.Length; f++)
            {
                var figure = figures[f];
                // A figure's torso defines which vehicle frames it follows.
                int ownedVehicle = -1;
                if (cars is not null)
                    for (int vehicle = 0; vehicle < cars.Length; vehicle++)
                        if (Array.IndexOf(cars[vehicle].Instances, figure.Torso) >= 0)
                            { ownedVehicle = vehicle; break; }
                // Figures on Life-kind vehicles are left out entirely, so they are not even
                // counted or found by index.
                if (ownedVehicle >= 0 && cars![ownedVehicle].Kind == RealTownVehicle.Life) continue;
                // The figure's local home is rotated by the building's quarter turns and then
                // offset by the building's world position.
                var home = BrickPartPlacement.Rotate(figure.Home, plan[b].QuarterTurns) +
                           BrickRealTownPlan.WorldPosition(plan[b]);
                var slot = new ResidentSlot { Building = b, Figure = f, Phase = RealTownResidentPhase(b, f), Of = figure, Home = home, Vehicle = ownedVehicle };
                // Unlike the vehicle search, this loop does not break, so if the torso appears in
                // several cars the last match is kept.
                if (cabins is not null)
                    for (int train = 0; train < cabins.Trains.Length; train++)
                    for (int car = 0; car < cabins.Trains[train].Length; car++)
                        if (Array.IndexOf(cabins.Trains[train][car].Instances, figure.Torso) >= 0)
                        { slot.Train = train; slot.Car = car; }
                // Dynamic slots move with their vehicle or ride, so they go into a separate list
                // that every search scans instead of into fixed cells.
                slot.Dynamic = slot.Vehicle >= 0 || slot.Train >= 0;
                DescribeResident(slot, plan[b].Model);
                _residents.Add(slot);
                if (slot.Dynamic) { _dynamicResidents.Add(slot); continue; }
                // The footprint starts as the single home point in the XZ plane and grows to cover
                // every rotated stroll corner.
                var lo = new Vector2(home.X, home.Z);
                var hi = lo;
                if (figure.Corners is not null)
                    foreach (var corner in figure.Corners)
                    {
                        var rotated = BrickPartPlacement.Rotate(new Vector3(corner.X, 0, corner.Y),
                            plan[b].QuarterTurns);
                        var p = new Vector2(home.X + rotated.X, home.Z + rotated.Z);
                        lo = Vector2.Min(lo, p);
                        hi = Vector2.Max(hi, p);
                    }
                // Padding by 3 matches the largest reach TryFindTownResident accepts, so looking
                // up only the searcher's own cell still reaches every static resident within
                // range.
                lo -= new Vector2(3); hi += new Vector2(3);
                // For a cell size of 8, a box from X = -3 to 10 covers floor(-3/8) = -1 up to
                // floor(10/8) = 1, so three columns; the slot is added to every covered cell and
                // may sit in many.
                for (int x = (int)MathF.Floor(lo.X / ResidentCell); x <= (int)MathF.Floor(hi.X / ResidentCell); x++)
                    for (int z = (int)MathF.Floor(lo.Y / ResidentCell); z <= (int)MathF.Floor(hi.Y / ResidentCell); z++)
                    {
                        // X goes to the high 32 bits and Z is cast to uint so a negative Z cannot
                        // spread its sign into X; x = 1, z = -1 gives 0x00000001FFFFFFFF. Lookups
                        // through ResidentCellKey rely on this same packing.
                        long key = ((long)x << 32) | (uint)z;
                        // Cell lists are created lazily on first use.
                        if (!_residentCells.TryGetValue(key, out var list)) _residentCells[key] = list = [];
                        list.Add(slot);
                    }
            }
        }
    }
    /// <summary>
    /// Reading the count triggers a rebuild if anything changed.
    /// </summary>
    public int RealTownResidentCount { get { EnsureTownResidents(); return _residents.Count; } }
    /// <summary>
    /// Linear search for the first slot with this building and figure index; it returns false when
    /// no slot matches or when ResidentPurpose rejects the slot.
    /// </summary>
    public bool TryGetTownResidentPurpose(int building, int figure, out RealTownResidentPurpose purpose)
    {
        EnsureTownResidents();
        foreach (var slot in _residents)
            if (slot.Building == building && slot.Figure == figure)
                return ResidentPurpose(slot, out purpose);
        purpose = default; return false;
    }
    public bool TryFindTownResident(Vector3 feet, float reach, out RealTownResidentPurpose purpose)
    {
        purpose = default;
        // Reach must be finite and in (0, 3]; the upper bound keeps searches within the 3-unit
        // cell padding.
        if (!float.IsFinite(reach) || reach <= 0 || reach > 3) return false;
        // Traffic is ensured as well because the walkers scanned below come from it.
        EnsureTownResidents(); EnsureRealTownTraffic();
        RealTownResidentPurpose nearest = default;
        RealTownResidentPurpose behindGlass = default;
        // Distances are compared squared in the XZ plane. Two winners are kept: one with clear
        // sight and one seen only through glass.
        float best = reach * reach; float bestBehindGlass = best;
        void Pick(ResidentSlot slot)
        {
            // Passengers on vehicles are skipped here; drivers are offered by the walker loop
            // instead.
            if (slot.Vehicle >= 0) return;
            // A vertical gap over 2.2 excludes residents on another floor or level.
            if (!ResidentPurpose(slot, out var option) || MathF.Abs(option.Position.Y - feet.Y) > 2.2f) return;
            float d = Vector2.DistanceSquared(new Vector2(feet.X, feet.Z), new Vector2(option.Position.X, option.Position.Z));
            // A clear-sight hit returns before the glass check, so a closer clear candidate never
            // also updates the glass winner.
            if (d < best && TownResidentVisible(feet, option.Position, slot.Building, slot.Of.Instances, false))
            { best = d; nearest = option; return; }
            if (d < bestBehindGlass && TownResidentVisible(feet, option.Position, slot.Building, slot.Of.Instances, true))
            { bestBehindGlass = d; behindGlass = option; }
        }
        // Only the cell under the feet is searched; the padding applied at build time makes this
        // enough for static slots.
        if (_residentCells.TryGetValue(ResidentCellKey(feet.X, feet.Z), out var cell)) foreach (var slot in cell) Pick(slot);
        foreach (var slot in _dynamicResidents) Pick(slot);
        // Walkers compete only for the clear-sight winner. The driver's purpose is copied with the
        // walker's live position and moving state.
        foreach (var walker in RealTownWalkers)
        {
            if (MathF.Abs(walker.Position.Y - feet.Y) > 2.2f) continue;
            float d = Vector2.DistanceSquared(new Vector2(feet.X, feet.Z),
                new Vector2(walker.Position.X, walker.Position.Z));
            if (d < best && TownResidentVisible(feet, walker.Position, false) &&
                TryGetTownDriverPurpose(walker.Building, walker.Vehicle, out var driver))
            {
                best = d;
                nearest = driver with { Position = walker.Position, Moving = walker.Moving };
            }
        }
        // A default purpose has no name, so a null name means nothing was found; the glass-only
        // winner is used only when no clear one exists.
        if (nearest.Name is null) nearest = behindGlass;
        if (nearest.Name is null) return false;
        purpose = nearest; return true;
    }
    /// <summary>
    /// Convenience overload with throughGlass in third place that forwards to the main check,
    /// defaulting to no building and no figure parts.
    /// </summary>
    private bool TownResidentVisible(Vector3 fromFeet, Vector3 targetFeet, bool throughGlass,
        int building = -1, int[]? figureParts = null)
        => TownResidentVisible(fromFeet, targetFeet, building, figureParts, throughGlass);
    private bool TownResidentVisible(Vector3 fromFeet, Vector3 targetFeet, int building,
        int[]? figureParts, bool throughGlass)
    {
        // Both ends are raised 1.6 above the feet, so sight is tested eye to eye.
        var eye = fromFeet + Vector3.UnitY * 1.6f;
        var delta = targetFeet + Vector3.UnitY * 1.6f - eye;
        float distance = delta.Length();
        // Targets closer than 0.1 count as visible without a ray.
        if (distance < 0.1f) return true;
        // The ray stops 0.05 short so the target's own surface does not count as an obstacle.
        var direction = delta / distance; float maximum = distance - 0.05f;
        // With throughGlass the sight raycast and the opaque-part raycast are used; otherwise the
        // plain raycasts, where any hit blocks.
        var blocked = throughGlass
            ? RaycastRealTownSight(eye, direction, maximum, building, figureParts)
            : RaycastRealTown(eye, direction, maximum, building, figureParts);
        if (blocked.Hit) return false;
        if (!throughGlass && (PartWorld?.Raycast(eye, direction, maximum).Hit ?? false)) return false;
        if (throughGlass && (PartWorld?.RaycastOpaque(eye, direction, maximum).Hit ?? false)) return false;
        // Block and terrain checks sample the segment about every 0.2 units. A maximum of 1.0
        // gives 5 steps, testing i = 1..4 at 0.2 to 0.8 of the full delta, never the endpoints.
        int steps = (int)MathF.Ceiling(maximum / 0.2f);
        for (int i = 1; i < steps; i++)
        {
            var point = eye + delta * ((float)i / steps);
            int x = (int)MathF.Floor(point.X), y = (int)MathF.Floor(point.Y), z = (int)MathF.Floor(point.Z);
            // A known block decides the sample: solid blocks, anything else passes. Only unknown
            // points fall back to terrain, where a point below one above the surface height
            // blocks.
            if (TryGetKnownBlock(x, y, z, out var block))
            {
                if (BlockRegistry.IsSolid(block)) return false;
                continue;
            }
            if (PartsTerrainSource is not null && point.Y < PartsTerrainSource.SurfaceBlock(x, z) + 1) return false;
        }
        return true;
    }

    /// <summary>
    /// Maps a story action to present-tense activity text; actions without an entry get a generic
    /// waiting phrase.
    /// </summary>
    private static string StoryActionDoing(TownStoryAction action) => action switch
    {
        TownStoryAction.Walk => "loopt de vaste route",
        TownStoryAction.Wash => "wast de ramen",
        TownStoryAction.Sweep => "veegt de vloer",
        TownStoryAction.Water => "geeft de planten water",
        TownStoryAction.Inspect => "bekijkt het van dichtbij",
        TownStoryAction.Carry => "zet iets klaar",
        TownStoryAction.Sit => "zit even",
        TownStoryAction.PlayMusic => "speelt muziek",
        TownStoryAction.Bow => "buigt voor het publiek",
        TownStoryAction.Rest => "rust even uit",
        TownStoryAction.Board => "stapt in",
        TownStoryAction.Ride => "rijdt mee",
        TownStoryAction.Enter => "gaat naar binnen",
        TownStoryAction.Pet => "aait het dier",
        TownStoryAction.Wave => "zwaait naar anderen",
        TownStoryAction.Paint => "schildert",
        TownStoryAction.Fish => "vist",
        TownStoryAction.Eat => "neemt iets lekkers",
        TownStoryAction.Photograph => "maakt een foto",
        TownStoryAction.Talk => "praat met anderen",
        TownStoryAction.Dance => "oefent bewegingen",
        TownStoryAction.Repair => "repareert iets",
        _ => "wacht even",
    };
    /// <summary>
    /// Returns false when the torso part was removed, the story hides the figure, the driver
    /// purpose is missing or a ride seat cannot be placed. Later describers can overwrite earlier
    /// text, so the order of the steps below sets priority.
    /// </summary>
    private bool ResidentPurpose(ResidentSlot slot, out RealTownResidentPurpose purpose)
    {
        purpose = default;
        if (IsRealTownPartRemoved(slot.Building, slot.Of.Torso)) return false;
        bool hasStory = TryGetTownStoryPurpose(slot.Building, slot.Figure, out var story);
        if (hasStory && !story.Visible) return false;
        var building = BrickRealTownPlan.Buildings[slot.Building];
        var position = slot.Home;
        var destination = position;
        bool moving = false;
        // These three roles get stationary text about staying at a post unless the figure sweeps.
        bool operatorShift = slot.Role is "politiemedewerker" or "brandweermedewerker" or "ruimteonderzoeker";
        string doing = slot.Of.Sweeps ? "veegt de vloer" : operatorShift ? "blijft op de post" : "geniet van de omgeving";
        string focus = slot.Of.Sweeps ? "Ik blijf hier om de vloer netjes te houden." : operatorShift ? "Ik blijf bij mijn post. Zo is er hier altijd iemand in de buurt." : slot.Role == "bewoner" ? "Vandaag blijf ik lekker in de buurt van mijn huis." : "Voorlopig blijf ik hier; ik neem graag de tijd om de details te bekijken.";
        // The defaults are remembered so that story labels replace only text no specific describer
        // has changed.
        string defaultDoing = doing, defaultFocus = focus;
        // Fixed text for the first three figures of this model; the shopping and Disney describers
        // that follow may still overwrite it.
        if (building.Model == "vrienden-eenhoorncafe" && slot.Figure == 0)
        {
            doing = "werkt achter de toonbank";
            focus = "Ik blijf hier bij de toonbank, zodat bezoekers weten waar ze iets lekkers kunnen halen.";
        }
        else if (building.Model == "vrienden-eenhoorncafe" && slot.Figure == 1)
        {
            doing = "kijkt naar gebak in de vitrine";
            focus = "Ik blijf bij de vitrine om het gebak te bekijken.";
        }
        else if (building.Model == "vrienden-eenhoorncafe" && slot.Figure == 2)
        {
            doing = "zit met een beker aan de wolkentafel";
            focus = "Ik blijf aan de wolkentafel en geniet hier van mijn drankje.";
        }
        if (ShoppingResidentTask(building.Model, slot.Figure, out var shopDoing, out var shopFocus))
        {
            doing = shopDoing; focus = shopFocus;
        }
        // The set task is described only when the history task does not apply.
        if (!DescribeDisneyHistoryTask(slot, ref doing, ref focus))
            DescribeDisneySetTask(slot, ref doing, ref focus);
        if (hasStory)
        {
            // With a story, position and destination come from the story, and the figure counts as
            // moving only for Walk.
            moving = story.Action == TownStoryAction.Walk;
            DescribeToyStoryTask(slot, moving, ref doing, ref focus);
            DescribeLivingResidentTask(slot, moving, ref doing, ref focus);
            // The fallback story leaves the generic text alone; labelled stories fill in action
            // text and their title.
            bool labelled = BrickRealTownPlan.MiniStories[story.StoryId].Id != MiniFallbackStory;
            if (labelled && doing == defaultDoing)
                doing = StoryActionDoing(story.Action);
            if (labelled && focus == defaultFocus)
                focus = $"Mijn vaste rondje: {story.Title}.";
            purpose = new RealTownResidentPurpose(slot.Building, slot.Figure, slot.Vehicle,
                slot.Name, slot.Role, doing, slot.Station, slot.Reason, focus, story.Position,
                story.Destination, moving, !moving);
            return true;
        }
        // A passenger takes the driver's purpose but keeps its own figure, name and role, with its
        // reason put before the driver's.
        if (slot.Vehicle >= 0)
        {
            if (!TryGetTownDriverPurpose(slot.Building, slot.Vehicle, out purpose)) return false;
            purpose = purpose with { Figure = slot.Figure, Name = slot.Name,
                Role = "reiziger", Reason = "Ik reis mee met dit voertuig. " + purpose.Reason };
            return true;
        }
        // Riders are placed first from live ride state, seating the figure's local home with a
        // forward of +Z.
        if (slot.Train >= 0 && RealTownModelRides is not null &&
            RealTownModelRides.TryGetValue(building.Model, out var ride))
        {
            bool placed = false;
            EnsureRealTownRides();
            foreach (var state in _rides)
                if (state.Building == slot.Building)
                {
                    var seat = new RealTownRideSeat(slot.Of.Home, Vector3.UnitZ, false);
                    SeatPose(state, slot.Train, slot.Car, in seat, out position, out _);
                    placed = true; break;
                }
            // Fallback from the published car poses: the home is expressed in the template cabin's
            // right, up and forward axes and rebuilt in the pose's axes.
            if (!placed)
                foreach (var pose in RealTownRideCars)
                    if (pose.Building == slot.Building && pose.Train == slot.Train && pose.Car == slot.Car)
                    {
                        var carTemplate = ride.Trains[slot.Train][slot.Car];
                        var cabinCentre = BrickPartPlacement.Rotate(carTemplate.Centre, building.QuarterTurns) +
                            BrickRealTownPlan.WorldPosition(building);
                        var forward = Vector3.Normalize(BrickPartPlacement.Rotate(carTemplate.Forward, building.QuarterTurns));
                        // Removes forward's share from world up before normalising; a forward of
                        // (0,0,1) gives an up of (0,1,0).
                        var renderUp = Vector3.Normalize(Vector3.UnitY - forward * forward.Y);
                        var renderRight = Vector3.Cross(renderUp, forward);
                        var sourceRight = Vector3.Cross(pose.Up, pose.Forward);
                        // Position still holds the world home here, so this offset is relative to
                        // the template cabin centre.
                        var local = position - cabinCentre;
                        position = pose.Position + sourceRight * Vector3.Dot(local, renderRight) +
                            pose.Up * Vector3.Dot(local, renderUp) + pose.Forward * Vector3.Dot(local, forward);
                        placed = true; break;
                    }
            if (!placed) return false;
            destination = position; doing = "zit in de attractie";
            focus = "Bij ieder rondje kom ik weer langs het instapplatform."; moving = true;
        }
        else if (slot.Of.Corners is { Length: > 0 } stroll)
        {
            // The stroll pose follows the corner path with the slot's phase; the destination
            // samples the same path 1.5 clock units ahead.
            var localStep = RealTownResidentStrollPose(slot.Phase, stroll, 0, RealTownResidentClock);
            position += BrickPartPlacement.Rotate(new Vector3(localStep.Position.X, 0,
                localStep.Position.Y), building.QuarterTurns);
            moving = localStep.Moving;
            var localAhead = RealTownResidentStrollPose(slot.Phase, stroll, 0,
                RealTownResidentClock + 1.5);
            destination = slot.Home + BrickPartPlacement.Rotate(new Vector3(localAhead.Position.X, 0,
                localAhead.Position.Y), building.QuarterTurns);
            doing = moving ? "loopt een rondje in de buurt" : "pauzeert op de vaste plek";
            focus = "Ik volg dit vrije paadje en kom daarna weer terug op mijn vaste plek.";
        }
        // These describers also run for ride riders, strollers and idle figures.
        DescribeToyStoryTask(slot, moving, ref doing, ref focus);
        DescribeLivingResidentTask(slot, moving, ref doing, ref focus);
        purpose = new RealTownResidentPurpose(slot.Building, slot.Figure, slot.Vehicle,
            slot.Name, slot.Role, doing, slot.Station, slot.Reason, focus,
            position, destination, moving, !moving);
        return true;
    }

    /// <summary>
    /// Only Motion rides of this model are changed: any Drop mover lifting above
    /// DropTowerMaximumLift has its first parameter clamped to it.
    /// </summary>
    internal static RealTownRide ConstrainRealTownRideHeadroom(string model, RealTownRide source)
    {
        if (model != "town-park-valtoren" || source.Mode != RealTownRide.Motion) return source;
        RealTownRideCar[][]? trains = null;
        for (int train = 0; train < source.Trains.Length; train++)
            for (int car = 0; car < source.Trains[train].Length; car++)
            {
                var mover = source.Trains[train][car];
                var motion = mover.Motion;
                if (motion is null || motion.Kind != RealTownRideMotion.Drop ||
                    motion.Params.X <= DropTowerMaximumLift) continue;
                // Copy on write: the outer array is cloned once and each affected train once, so
                // the source ride is never modified and is returned as is when nothing exceeds the
                // limit.
                trains ??= (RealTownRideCar[][])source.Trains.Clone();
                if (trains[train] == source.Trains[train])
                    trains[train] = (RealTownRideCar[])source.Trains[train].Clone();
                trains[train][car] = mover with { Motion = motion with {
                    Params = new Vector3(DropTowerMaximumLift, motion.Params.Y, motion.Params.Z) } };
            }
        return trains is null ? source : source with { Trains = trains };
    }

    /// <summary>Snaps every smoothed coaster sample onto its nearest rail
    /// guide when the path matches the known guides; otherwise the plain
    /// smoothed loop is returned.</summary>
    public static Vector3[] SmoothRideLoop(Vector3[] path, string model)
    {
        // The plain smoothed loop is computed first because it is the result whenever snapping
        // cannot be applied.
        var baseline = SmoothRideLoop(path);
        var guides = RealTownCoasterRailGuides.For(model);
        if (!HasCoasterRailGuides(path, model)) return baseline;
        var result = new Vector3[baseline.Length];
        for (int i = 0; i < baseline.Length; i++)
        {
            var point = baseline[i];
            float bestScore = float.MaxValue;
            Vector3 best = default;
            foreach (var guide in guides)
            {
                // Vertical is zero inside the guide's height band and grows with the distance
                // outside it; samples more than 1.2 above or below a guide ignore it.
                float vertical = MathF.Max(0, MathF.Max(guide.LowY - point.Y, point.Y - guide.HighY));
                // A guide more than 1.2 above or below its height band is ignored for this sample.
                if (vertical > 1.2f) continue;
                var offset = point - guide.Origin;
                float alignment = Vector3.Dot(offset, guide.X);
                float lateral = Vector3.Dot(offset, guide.Z);
                Vector3 candidate;
                if (guide.Arc)
                {
                    // Only offsets in the guide's first quadrant use Atan2; others snap to
                    // whichever end is nearer, so alignment -1 with lateral 2 gives PI/2. Arc
                    // guides have a fixed radius of 6.
                    float angle = alignment >= 0 && lateral >= 0 ? MathF.Atan2(lateral, alignment) :
                        alignment >= lateral ? 0 : MathF.PI / 2;
                    angle = Math.Clamp(angle, guide.Min, guide.Max);
                    candidate = guide.Origin + (guide.X * MathF.Cos(angle) +
                        guide.Z * MathF.Sin(angle)) * 6f;
                }
                else candidate = guide.Origin + guide.X * Math.Clamp(alignment, guide.Min, guide.Max);
                // Copying the sample's height makes the distance below count only X and Z
                // differences.
                candidate.Y = point.Y;
                float planarDistanceSquared = Vector3.DistanceSquared(point, candidate);
                // Candidates more than 2 away are dropped; the score weights vertical distance by
                // 4, so a planar 1 and vertical 0.5 score 1 + 0.25 * 4 = 2.
                if (planarDistanceSquared > 4) continue;
                float score = planarDistanceSquared + vertical * vertical * 4;
                if (score < bestScore) { bestScore = score; best = candidate; }
            }
            // One sample with no usable guide abandons snapping for the whole loop.
            if (bestScore == float.MaxValue) return baseline;
            result[i] = best;
        }
        return result;
    }

    /// <summary>
    /// Guides are used only when the model has some and the path hashes to the fingerprint stored
    /// for that model.
    /// </summary>
    private static bool HasCoasterRailGuides(Vector3[] path, string model) =>
        RealTownCoasterRailGuides.For(model).Length > 0 &&
        RidePathFingerprint(path) == RealTownCoasterRailGuides.PathFingerprint(model);

    /// <summary>
    /// Hashes the raw bits of every coordinate, low byte first, XORing each byte in and then
    /// multiplying, so any bit change in any float, even 0 versus -0, changes the result.
    /// </summary>
    private static uint RidePathFingerprint(Vector3[] path)
    {
        uint hash = 2166136261;
        void Add(float value)
        {
            uint bits = (uint)BitConverter.SingleToInt32Bits(value);
            for (int i = 0; i < sizeof(uint); i++)
                hash = (hash ^ (byte)(bits >> (8 * i))) * 16777619;
        }
        foreach (var point in path) { Add(point.X); Add(point.Y); Add(point.Z); }
        return hash;
    }
    public static IReadOnlyDictionary<string, RealTownRide>? RealTownModelRides { get; private set; }
    /// <summary>
    /// Incrementing the town install counter makes the next EnsureTownResidents call rebuild.
    /// </summary>
    public static void InstallRealTownRides(IReadOnlyDictionary<string, RealTownRide> rides)
        { RealTownModelRides = rides; _townInstall++; }
    /// <summary>
    /// Spots are read from the same stream after the rides, so this order must match the file
    /// layout; the rides are installed only after both reads succeed.
    /// </summary>
    public static void InstallRealTownRides(Stream stream)
    {
        var rides = ReadRealTownRides(stream);
        RealTownModelSpots = EnrichImportedSetSpots(ReadRealTownSpots(stream));
        InstallRealTownRides(rides);
    }
    public static Dictionary<string, RealTownRide> ReadRealTownRides(Stream stream)
    {
        // leaveOpen keeps the stream usable after the reader is disposed, which the spot read
        // relies on.
        var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        // Every float goes through F, so any NaN or infinity aborts the whole read.
        float F()
        {
            float value = reader.ReadSingle();
            if (!float.IsFinite(value))
                throw new InvalidDataException("Ride value is not finite.");
            return value;
        }
        Vector3 V() => new(F(), F(), F());
        try
        {
            uint magic = reader.ReadUInt32();
            // Two magic values are accepted; the extended one adds ride mode, timings, entrances,
            // stops, seats and movers.
            bool extended = magic == 0x45525446;
            if (magic != 0x44525446 && !extended) throw new InvalidDataException("Not a real-town ride file (FTRD/FTRE).");
            // The checked casts throw on counts above int.MaxValue, and each count is capped
            // before it is allocated.
            int count = checked((int)reader.ReadUInt32());
            if (count > 256) throw new InvalidDataException("Too many rides.");
            var rides = new Dictionary<string, RealTownRide>(StringComparer.Ordinal);
            for (int i = 0; i < count; i++)
            {
                // Model names are UTF-8 with a 16-bit length prefix; a repeated name overwrites
                // the earlier ride.
                int length = reader.ReadUInt16();
                string model = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(length));
                int mode = 0, flags = 0; float speed = 0, run = 0, load = 0;
                Vector3 entrance = default, exit = default;
                if (extended)
                {
                    // Mode byte, flags byte, then two bytes that are read and skipped.
                    mode = reader.ReadByte(); flags = reader.ReadByte(); reader.ReadUInt16();
                    if (mode > RealTownRide.Lift) throw new InvalidDataException("Unknown ride mode.");
                    speed = F(); run = F(); load = F(); entrance = V(); exit = V();
                }
                int trackLength = checked((int)reader.ReadUInt32());
                if (trackLength > 100000) throw new InvalidDataException("Ride track too long.");
                var track = new Vector3[trackLength];
                for (int p = 0; p < track.Length; p++) track[p] = V();
                Vector3[] stops = System.Array.Empty<Vector3>();
                if (extended)
                {
                    int stopCount = checked((int)reader.ReadUInt32());
                    if (stopCount > 64) throw new InvalidDataException("Too many ride stops.");
                    stops = new Vector3[stopCount];
                    for (int s = 0; s < stopCount; s++) stops[s] = V();
                }
                int trains = checked((int)reader.ReadUInt32());
                if (trains > 16) throw new InvalidDataException("Too many trains.");
                var value = new RealTownRideCar[trains][];
                for (int t = 0; t < trains; t++)
                {
                    int cars = checked((int)reader.ReadUInt32()); if (cars > 16) throw new InvalidDataException("Too many cars.");
                    value[t] = new RealTownRideCar[cars];
                    for (int c = 0; c < cars; c++)
                    {
                        var centre = V(); var forward = V();
                        int parts = checked((int)reader.ReadUInt32()); if (parts > 100000) throw new InvalidDataException("Ride car too big.");
                        var instances = new int[parts];
                        for (int p = 0; p < parts; p++) instances[p] = checked((int)reader.ReadUInt32());
                        var seats = System.Array.Empty<RealTownRideSeat>();
                        RealTownRideMotion? motion = null;
                        if (extended)
                        {
                            int seatCount = checked((int)reader.ReadUInt32());
                            if (seatCount > 64) throw new InvalidDataException("Too many ride seats.");
                            seats = new RealTownRideSeat[seatCount];
                            for (int s = 0; s < seatCount; s++)
                                seats[s] = new RealTownRideSeat(V(), V(), F() != 0);
                            if (mode == RealTownRide.Motion)
                            {
                                // Movers carry a pivot in [-1, 32), a kind byte, three skipped
                                // bytes and three vectors.
                                int pivot = reader.ReadInt32(), kind = reader.ReadByte();
                                reader.ReadByte(); reader.ReadUInt16();
                                if (kind > RealTownRideMotion.Roam || pivot is < -1 or >= 32)
                                    throw new InvalidDataException("Ride mover out of range.");
                                motion = new RealTownRideMotion(pivot, kind, V(), V(), V());
                            }
                        }
                        value[t][c] = new RealTownRideCar(centre, forward, instances) { Seats = seats, Motion = motion };
                    }
                }
                // Flag bit 1 sets Hang, bit 2 keeps the entrance and bit 4 the exit; otherwise
                // they are null. Basic files leave mode, speed, run and load at 0.
                rides[model] = new RealTownRide(track, value)
                { Mode = mode, Hang = (flags & 1) != 0, Speed = speed, Run = run, Load = load,
                  Entrance = (flags & 2) != 0 ? entrance : null, Exit = (flags & 4) != 0 ? exit : null,
                  Stops = stops };
            }
            return rides;
        }
        finally
        {
            reader.Dispose();
        }
    }
    public IReadOnlyList<RealTownRideCarPose> RealTownRideCars
    {
        // Reading the list first ensures the ride state and publishes any pending car poses.
        get { EnsureRealTownRides(); FlushDeferredRideCars(); return _rideCars; }
    }

    public int RealTownRideRevision
    {
        // Flushing first means the revision already counts any deferred publish.
        get { FlushDeferredRideCars(); return _rideRevision; }
        private set => _rideRevision = value;
    }

    public bool DeferRideCarPublish { get; set; }

    public void FlushDeferredRideCars()
    {
        // Publishing happens only when the cars are marked stale.
        if (_rideCarsStale) PublishRideCars();
    }

    /// <summary>
    /// Treats all cars as one flat index across trains: with trains of 3 and 2 cars, index 4 is car
    /// 1 of the second train. Indices past the end give null.
    /// </summary>
    private static RealTownRideCar? MoverAt(RideState ride, int index)
    {
        foreach (var train in ride.Ride.Trains)
        {
            if (index < train.Length) return train[index];
            index -= train.Length;
        }
        return null;
    }

}
