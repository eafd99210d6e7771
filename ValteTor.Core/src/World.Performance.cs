/*
 * Builds and queries the town's mini-story layer, which gives about half of the resident figures
 * that carry a story rig a scripted routine, and exposes their state and poses.
 * EnsureTownMiniStories is the lazy gate that every public reader calls first. It rebuilds the
 * roster only when the resident or town install counters change, then picks the stories and fills
 * the spatial cell maps and the due queue. Pose capture reads those cell maps to find the nearest
 * figures for each viewer, or filters the replicated poses when this world is not authoritative.
 * Revision counters let callers see when the roster or the source list has changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// Clears and refills the caller's list with one snapshot per storied figure, building the
    /// roster first if it is stale.
    /// </summary>
    public void CaptureTownStoryRoutines(List<TownStoryRoutineState> output)
    {
        if (output == null) throw new ArgumentNullException(nameof(output));
        output.Clear();
        EnsureTownMiniStories();
        foreach (MiniStoryState state in _miniStories)
        {
            // queuePlace stays -1 when the figure has no ride building or is not in that
            // building's queue. committed counts the props whose phase is anything other than
            // Held.
            int queuePlace = -1, committed = 0;
            bool owned = _miniNpcSeats.TryGetValue(state.Id.Key, out MiniNpcSeat seat);
            if (state.RideBuilding >= 0 && _miniQueues.TryGetValue(state.RideBuilding, out List<long>? queue))
                queuePlace = queue.IndexOf(state.Id.Key);
            if (_miniProps.TryGetValue(state.Id.Key, out MiniProp[]? props))
                foreach (MiniProp prop in props)
                    if (prop.Phase != TownStoryPropPhase.Held) committed++;
            // The near flag is true only when the figure was picked on the current mini tick. Seat
            // flags are false unless the figure owns a seat.
            output.Add(new TownStoryRoutineState(state.Id, state.Story, state.Step, state.Cycle,
                state.Stage, state.Action, state.At, state.Home, state.Visible, state.Entered,
                state.Blocked, state.PhysicalReady, state.LastNearTick == _miniTick, state.Started,
                state.Due, state.Door, state.RideBuilding, queuePlace, owned, owned && seat.Committed,
                owned && seat.Moved, committed, state.Name, state.Job, state.District,
                state.OwnRoutine, state.Length));
        }
    }

    public void CaptureTownStoryPoses(ReadOnlySpan<Vector3> viewers, List<TownStoryFigurePose> output,
        int maxPerView = 64)
        => CaptureTownStoryPosesCore(viewers, output, maxPerView);

    public bool TryGetTownStoryPurpose(int building, int figure, out TownStoryPurpose purpose)
        => TryGetTownStoryPurposeCore(building, figure, out purpose);

    /// <summary>
    /// Raised after each roster rebuild, so callers can tell that cached story data is out of date.
    /// </summary>
    public long TownStoryRevision => _miniRevision;
    public double TownStorySeconds => _miniSeconds;
    public IReadOnlyList<TownStoryIdentity> TownStorySources
    {
        get { EnsureTownMiniStories(); return _miniSources; }
    }
    /// <summary>
    /// Raised on every rebuild attempt, even one that returns early with an empty roster.
    /// </summary>
    public long TownStorySourceRevision
    {
        get { EnsureTownMiniStories(); return _miniSourceRevision; }
    }
    public TownStoryDecisionMetrics TownStoryMetrics
    {
        get
        {
            EnsureTownMiniStories();
            // Own-routine figures are counted on each read rather than kept in a field.
            int own = 0;
            foreach (MiniStoryState state in _miniStories)
                if (state.OwnRoutine) own++;
            return new TownStoryDecisionMetrics(_miniHumans.Count, _miniStories.Count, _miniNearDecisions,
                _miniFarDecisions, _miniDue.Count, _miniNpcSeats.Count)
            {
                InitializationMilliseconds = _miniInitMilliseconds,
                InitializationAllocatedBytes = _miniInitBytes,
                RosterAllocatedBytes = _miniRosterBytes,
                SelectionAllocatedBytes = _miniSelectionBytes,
                OwnRoutines = own
            };
        }
    }
    public IReadOnlyDictionary<string, int> TownStoryUsage
    {
        get
        {
            EnsureTownMiniStories();
            // Every catalog story starts at zero, so unused stories still appear in the result.
            // Figures on their own routine are counted under their story as well.
            Dictionary<string, int> totals = new();
            foreach (TownMiniStoryDefinition story in BrickRealTownPlan.MiniStories) totals[story.Id] = 0;
            foreach (MiniStoryState state in _miniStories) totals[BrickRealTownPlan.MiniStories[state.Story].Id]++;
            return totals;
        }
    }

    /// <summary>
    /// Packs the floored X cell into the high 32 bits and the floored Z cell into the low 32; the
    /// uint cast keeps a negative Z from sign-extending over X. Example with MiniCell 32: X=-3, Z=70
    /// gives cells -1 and 2, key 0xFFFFFFFF_00000002.
    /// </summary>
    private static long MiniCellKey(Vector3 at) =>
        ((long)(int)MathF.Floor(at.X / MiniCell) << 32) | (uint)(int)MathF.Floor(at.Z / MiniCell);

    /// <summary>
    /// Mixes the key with the seed, and with the salt in the high half, through two
    /// xor-shift-multiply rounds. The result is a stable pseudo-random number per figure. Different
    /// salts (none, 3, 19) give independent draws for ordering, start delay and story choice.
    /// </summary>
    private static uint MiniHash(long key, int seed, int salt = 0)
    {
        unchecked
        {
            ulong value = (ulong)key ^ (uint)seed ^ ((ulong)(uint)salt << 32);
            value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9;
            value = (value ^ (value >> 27)) * 0x94D049BB133111EB;
            return (uint)(value ^ (value >> 31));
        }
    }

    /// <summary>
    /// Returns the district whose containing shape has the smallest area, measured against the town
    /// origin. A shape with R &gt; 0 is a circle; otherwise it is an X0..X1 by Z0..Z1 rectangle.
    /// Example: a point inside both a circle of radius 10 (area about 314) and a 20 by 30 rectangle
    /// (area 600) gets the circle's district. A point inside no shape keeps "centrum".
    /// </summary>
    private static string MiniDistrict(Vector3 at)
    {
        float x = at.X - BrickRealTownPlan.OriginX;
        float z = at.Z - BrickRealTownPlan.OriginZ;
        float bestArea = float.MaxValue;
        string district = "centrum";
        foreach ((string name, BrickWorldAtlas.Shape[] shapes) in MiniAtlas.Value)
            foreach (BrickWorldAtlas.Shape shape in shapes)
            {
                bool inside = shape.R > 0
                    ? (x - shape.X0) * (x - shape.X0) + (z - shape.Z0) * (z - shape.Z0) <= shape.R * shape.R
                    : x >= shape.X0 && x <= shape.X1 && z >= shape.Z0 && z <= shape.Z1;
                float area = shape.R > 0 ? MathF.PI * shape.R * shape.R : (shape.X1 - shape.X0) * (shape.Z1 - shape.Z0);
                if (!inside || area >= bestArea) continue;
                bestArea = area;
                district = name;
            }
        return district;
    }

    private void EnsureTownMiniStories()
    {
        // Both install counters must match for the cached roster to be reused.
        if (_miniInstalled == _residentInstall && _miniTown == _townInstall) return;
        EnsureRealTownLife();
        EnsureTownResidents();
        long initStarted = Stopwatch.GetTimestamp(), rosterBase = GC.GetAllocatedBytesForCurrentThread();
        _miniInstalled = _residentInstall;
        _miniTown = _townInstall;
        // Hands control of every life actor back to its normal life logic before the old stories
        // are dropped.
        foreach (MiniStoryState old in _miniStories)
            if (old.Life != null) old.Life.StoryOwned = false;
        _miniHumans.Clear(); _miniStories.Clear(); _miniMusicians.Clear(); _miniSources.Clear(); _miniSourceRevision++;
        _miniReplicaRevision = -1; _miniReplica.Clear(); _miniReplicaProps.Clear(); _miniConcerts.Clear();
        _miniConcertRequest = null; _miniRequestedMusicPlaying = false;
        _miniProps.Clear(); _miniLooseProps.Clear(); _miniPropSources.Clear(); _miniByKey.Clear();
        _miniLifeStories.Clear(); _miniSourceLife.Clear();
        _miniCells.Clear(); _miniRouteCells.Clear(); _miniActorCells.Clear(); _miniDue.Clear(); _miniNpcSeats.Clear(); _miniStationSeats.Clear(); _miniQueues.Clear();
        // With no resident models, no part world, or layout version below 9, the roster stays
        // empty. The install marks are already updated, so this is not retried until a counter
        // changes.
        if (_residentModels == null || PartWorld == null || PartsLayoutVersion < 9) return;
        BrickRealTownPlan.Building[] plan = BrickRealTownPlan.Buildings;
        IReadOnlyDictionary<string, RealTownVehicle[]>? vehicles = RealTownTrafficVehicles;
        TownMiniStoryDefinition[] catalog = BrickRealTownPlan.MiniStories;
        Dictionary<(int Building, int Group), LifeActor> lives = _miniSourceLife;
        // Maps (building, vehicle row) to its life actor so that torso matches below can find the
        // actor that moves them.
        foreach (LifeActor actor in _life) lives[(actor.Building, actor.Vehicle)] = actor;
        for (int sourceBuilding = 0; sourceBuilding < plan.Length; sourceBuilding++)
        {
            if (!_residentModels.TryGetValue(plan[sourceBuilding].Model, out RealTownResident[]? sources)) continue;
            for (int sourceFigure = 0; sourceFigure < sources.Length; sourceFigure++)
            {
                RealTownResident source = sources[sourceFigure];
                TownStoryIdentity identity = new(sourceBuilding, sourceFigure, source.Torso, -1);
                // Skips figures without a story rig and duplicate identities.
                if (!source.HasStoryRig || _miniByKey.ContainsKey(identity.Key)) continue;
                int group = -1;
                LifeActor? actor = null;
                // A torso found in a vehicle row becomes part of that group only if the row is a
                // Life vehicle with an actor. Any other row sets group to -2, which excludes the
                // figure.
                if (vehicles != null && vehicles.TryGetValue(plan[sourceBuilding].Model, out RealTownVehicle[]? vehicleRows))
                    for (int row = 0; row < vehicleRows.Length; row++)
                    {
                        if (Array.IndexOf(vehicleRows[row].Instances, source.Torso) < 0) continue;
                        if (vehicleRows[row].Kind == RealTownVehicle.Life && lives.TryGetValue((sourceBuilding, row), out actor))
                        {
                            group = row;
                            break;
                        }
                        group = -2;
                        break;
                    }
                if (group == -2 || source.Rides) continue;
                // Skips an actor that is the Alt of its own goal state.
                if (actor != null && _lifeGoalOf.TryGetValue(actor, out LifeGoalState lifeState) && lifeState.Alt == actor) continue;
                Vector3 home = BrickPartPlacement.Rotate(source.Home, plan[sourceBuilding].QuarterTurns) + BrickRealTownPlan.WorldPosition(plan[sourceBuilding]);
                MiniStoryState state = new()
                {
                    Id = group >= 0 ? new TownStoryIdentity(sourceBuilding, -1, source.Torso, group) : identity,
                    Source = source,
                    Home = home,
                    At = home,
                    Life = actor,
                    Capabilities = TownMiniStoryCapability.Workstation,
                    Stage = TownStoryStage.Ready
                };
                // The hip height is taken from the rig home for a static figure. For a driven
                // figure it is taken from the vehicle centre plus the actor's vertical offset.
                state.RideHipHeight = actor == null ? source.Hip.Y - source.Home.Y :
                    source.Hip.Y - vehicles![plan[sourceBuilding].Model][group].Centre.Y + actor.Info.OY;
                if (actor != null)
                {
                    // A life-driven figure starts where its actor currently is, not at the rig
                    // home.
                    state.At = state.Home = actor.At;
                    state.Name = actor.Info.Name;
                    state.Job = actor.Info.Job;
                    if (actor.Info.Role == TownLifeRole.BalloonSeller) state.Job = "balloon-vendor";
                    if (actor.Info.Role == TownLifeRole.IceCream) state.Job = "icecream";
                    if (_lifeGoalOf.TryGetValue(actor, out LifeGoalState goal) && goal.Points.Length > 1)
                        state.Route = goal.Points;
                    else if (actor.Lane is { } lane)
                    {
                        (int first, int last) = lane.Runs[actor.Run];
                        float low = first * 0.5f, high = last * 0.5f;
                        Vector3 back = LanePoint(lane, Math.Clamp(actor.S - 6f, low, high), out _, out _);
                        Vector3 forward = LanePoint(lane, Math.Clamp(actor.S + 6f, low, high), out _, out _);
                        state.Route = new Vector3[] { state.At, back, forward, state.At };
                    }
                    if (actor.Info.Role == TownLifeRole.Musician)
                    {
                        state.Capabilities |= TownMiniStoryCapability.Music;
                        state.Job = "musician";
                    }
                    if (state.Job == "vriend-zingen") state.Capabilities |= TownMiniStoryCapability.Music;
                    if (actor.Info.Dog >= 0 || _lifeGoalOf.TryGetValue(actor, out LifeGoalState petGoal) && petGoal.Goal.Pet.Length > 0)
                        state.Capabilities |= TownMiniStoryCapability.Pet;
                    // Only the first dog whose owner index matches is attached.
                    foreach (LifeActor dog in _lifeDogs)
                        if (dog.Owner == actor.Index)
                        {
                            state.Dog = dog;
                            // The companion key packs the dog's building above bit 24 and its
                            // vehicle's first instance below.
                            state.Companion = ((long)dog.Building << 24) | (uint)vehicles![plan[dog.Building].Model][dog.Vehicle].Instances[0];
                            state.Capabilities |= TownMiniStoryCapability.Pet;
                            break;
                        }
                }
                else
                {
                    // A static figure with rig corners gets a closed loop: home, each rotated
                    // corner, then home again.
                    Vector2[]? local = source.Corners;
                    if (local is { Length: > 0 })
                    {
                        state.Route = new Vector3[local.Length + 2];
                        state.Route[0] = home;
                        state.Route[^1] = home;
                        for (int point = 0; point < local.Length; point++)
                            state.Route[point + 1] = home + BrickPartPlacement.Rotate(
                                new Vector3(local[point].X, 0, local[point].Y), plan[sourceBuilding].QuarterTurns);
                    }
                }
                // A binding with a negative Vehicle applies to any group; otherwise it must match
                // this figure's group.
                if (MiniBindings.Value.TryGetValue((plan[sourceBuilding].Model, source.Torso), out TownMiniStoryBinding binding) &&
                    (binding.Vehicle < 0 || binding.Vehicle == state.Id.Vehicle))
                {
                    if (state.Job.Length == 0 && binding.Job.Length > 0) state.Job = binding.Job;
                    if (state.Name.Length == 0 && binding.Name.Length > 0) state.Name = binding.Name;
                    state.PropFloorDrop = Math.Clamp(binding.PropFloorDrop, 0.4f, 1.5f);
                    state.RideOutOfReach = binding.RideOutOfReach;
                    string model = plan[sourceBuilding].Model;
                    // A prop is kept only if all of its instances belong to this figure's rig or
                    // to its vehicle group.
                    state.Props = Array.FindAll(binding.Props, p => p.Instances.Length > 0 &&
                        Array.TrueForAll(p.Instances, i => Array.IndexOf(source.Instances, i) >= 0 ||
                            group >= 0 && Array.IndexOf(vehicles![model][group].Instances, i) >= 0));
                    if (state.Props.Length > 0) state.Capabilities |= TownMiniStoryCapability.Prop;
                    Vector3 offset = new(BrickRealTownPlan.OriginX, 0, BrickRealTownPlan.OriginZ);
                    if (binding.Route.Length > 1)
                    {
                        // Bound routes are stored relative to the town origin. The figure's home
                        // moves to the first route point.
                        state.Route = Array.ConvertAll(binding.Route, p => p + offset);
                        state.Home = state.Route[0];
                    }
                    if (binding.DoorKey >= 0 && ValidateMiniBoundPortal(binding))
                    {
                        state.Door = binding.DoorKey;
                        state.PortalOutside = binding.Outside + offset;
                        state.PortalInside = binding.Inside + offset;
                        state.Capabilities |= TownMiniStoryCapability.Door;
                    }
                }
                if (state.Route.Length > 1)
                {
                    // Along holds cumulative distance at each route point. Example: points 5 apart
                    // and then 5 back give 0, 5, 10.
                    state.Along = new float[state.Route.Length];
                    for (int point = 1; point < state.Route.Length; point++)
                        state.Along[point] = state.Along[point - 1] + Vector3.Distance(state.Route[point - 1], state.Route[point]);
                    if (state.Length > 0.1f)
                    {
                        state.Capabilities |= TownMiniStoryCapability.LocalRoute;
                        state.S = ProjectMiniRoute(state, state.At);
                    }
                }
                // Models whose names start with "maan" skip the atlas lookup entirely.
                state.District = plan[sourceBuilding].Model.StartsWith("maan", StringComparison.Ordinal) ? "maanbasis" :
                    MiniDistrict(state.Home);
                _miniHumans.Add(state);
                _miniByKey.Add(identity.Key, state);
            }
        }
        _miniRosterBytes = GC.GetAllocatedBytesForCurrentThread() - rosterBase;
        if (_miniHumans.Count > MaximumTownStoryStates)
            throw new InvalidOperationException("Town human roster exceeds its bound");
        // Only half the roster gets a story, rounded down. Example: 7 humans give 3.
        int visible = _miniHumans.Count / 2;
        Dictionary<long, int> forced = new();
        // Collects figures whose binding names a story that exists in the catalog. These are
        // ordered first so they always fall within the visible half.
        foreach (MiniStoryState state in _miniHumans)
        {
            if (!MiniBindings.Value.TryGetValue((plan[state.Id.Building].Model, state.Id.Torso), out TownMiniStoryBinding binding)) continue;
            if (binding.Vehicle >= 0 && binding.Vehicle != state.Id.Vehicle) continue;
            int story = -1;
            for (int index = 0; index < catalog.Length; index++)
                if (catalog[index].Id == binding.StoryId) { story = index; break; }
            if (story >= 0) forced[state.Id.Key] = story;
        }
        // The seeded hash gives a stable shuffle for a given Seed. The key breaks hash ties so the
        // order is fully determined.
        System.Linq.IOrderedEnumerable<MiniStoryState> order = _miniHumans
            .OrderBy(s => forced.ContainsKey(s.Id.Key) ? 0 : 1)
            .ThenBy(s => MiniHash(s.Id.Key, Seed))
            .ThenBy(s => s.Id.Key);
        long selectionBase = GC.GetAllocatedBytesForCurrentThread();
        foreach (MiniStoryState state in order.Take(visible))
        {
            BindMiniRide(state);
            BindMiniStationSeat(state);
            List<int> compatible = new();
            for (int index = 0; index < catalog.Length; index++)
                if (MiniCanUse(state, catalog[index]) && MiniDraws(state, index)) compatible.Add(index);
            // The fallback story is tried only when nothing else matched. If even it does not fit,
            // the rebuild fails with the figure's key.
            if (compatible.Count == 0 && MiniCanUse(state, catalog[MiniFallbackIndex])) compatible.Add(MiniFallbackIndex);
            if (compatible.Count == 0)
                throw new InvalidOperationException("No compatible physical story: " + state.Id.Key);
            // Static figures keep only the compatible stories with the highest MiniUses count.
            if (state.Life == null)
            {
                int most = 0;
                foreach (int candidate in compatible) most = Math.Max(most, MiniUses(catalog[candidate]));
                compatible.RemoveAll(s => MiniUses(catalog[s]) < most);
            }
            // A forced story wins if it is usable. Otherwise the pick is the salt-19 hash modulo
            // the candidate count, so 3 candidates and a hash of 10 give index 1.
            state.Story = forced.TryGetValue(state.Id.Key, out int chosen) && MiniCanUse(state, catalog[chosen])
                ? chosen : compatible[(int)(MiniHash(state.Id.Key, Seed, 19) % (uint)compatible.Count)];
            state.Assigned = true;
            // A story that needs a door or a ride starts not ready.
            state.PhysicalReady = (catalog[state.Story].RequiredCapabilities &
                (TownMiniStoryCapability.Door | TownMiniStoryCapability.Ride)) == 0;
            state.Started = _miniSeconds;
            // Staggers the first event by 0 to 19.99 seconds from now. Example: a hash of 1234
            // modulo 2000 gives a delay of 12.34 s.
            state.Due = _miniSeconds + MiniHash(state.Id.Key, Seed, 3) % 2000 / 100.0;
            state.Last = _miniSeconds;
            _miniStories.Add(state);
            // A fallback story on a life actor or on a cornered figure stays on its own routine.
            // Only its props are registered: it gets no cell, route index, schedule or source
            // entry, and its actor stays un-owned.
            if (catalog[state.Story].Id == MiniFallbackStory &&
                (state.Life != null || state.Source.Corners is { Length: > 0 }))
            {
                state.OwnRoutine = true;
                RegisterMiniProps(state);
                continue;
            }
            if (state.Life != null)
            {
                // Marks the actor as story-owned so the life code yields to the story. The next
                // rebuild clears this again.
                state.Life.StoryOwned = true;
                _miniLifeStories[(state.Id.Building, state.Id.Vehicle)] = state;
            }
            RegisterMiniProps(state);
            PutMiniCell(state);
            IndexMiniRoute(state);
            ScheduleMini(state, state.Due);
            _miniSources.Add(state.Id);
            if (catalog[state.Story].Activity == TownMiniStoryActivity.Music) _miniMusicians.Add(state);
            LifeActor? dog = state.Dog;
            // A dog companion is also published as a source, under its vehicle's first instance.
            if (dog != null)
            {
                RealTownVehicle info = vehicles![plan[dog.Building].Model][dog.Vehicle];
                _miniSources.Add(new TownStoryIdentity(dog.Building, -1, info.Instances[0], dog.Vehicle));
            }
        }
        _miniSelectionBytes = GC.GetAllocatedBytesForCurrentThread() - selectionBase;
        _miniRevision++;
        _miniInitMilliseconds = Stopwatch.GetElapsedTime(initStarted).TotalMilliseconds;
        _miniInitBytes = GC.GetAllocatedBytesForCurrentThread() - rosterBase;
    }

    /// <summary>
    /// Filters the catalog by how the figure is driven. Stories that need a ride are refused if the
    /// ride is out of reach. Life actors may use the fallback, or any story if they have a job.
    /// Static figures never use the fallback, and figures with rig corners only take LocalRoute
    /// stories that need no ride.
    /// </summary>
    private static bool MiniDraws(MiniStoryState state, int story)
    {
        TownMiniStoryCapability required = BrickRealTownPlan.MiniStories[story].RequiredCapabilities;
        bool ambient = (required & TownMiniStoryCapability.Ride) != 0;
        if (ambient && state.RideOutOfReach) return false;
        if (state.Life != null) return story == MiniFallbackIndex || state.Job.Length > 0;
        if (story == MiniFallbackIndex) return false;
        Vector2[]? route = state.Source.Corners;
        return route == null || route.Length <= 0 || (required & TownMiniStoryCapability.LocalRoute) != 0 && !ambient;
    }

    /// <summary>
    /// Counts the required capability bits that remain after the 0xFFEF mask. The count ranks
    /// stories for static figures.
    /// </summary>
    private static int MiniUses(TownMiniStoryDefinition story) =>
        System.Numerics.BitOperations.PopCount((ushort)story.RequiredCapabilities & 0xFFEFu);

    /// <summary>
    /// A story is usable only if all of its required capabilities are present and it has 1 to 32
    /// steps. Its duration must be above 0 and at most 3600 s. Any district or job list it has must
    /// contain the figure's value, and every step that names a prop must find that prop among the
    /// figure's props.
    /// </summary>
    private static bool MiniCanUse(MiniStoryState state, TownMiniStoryDefinition story) =>
        (state.Capabilities & story.RequiredCapabilities) == story.RequiredCapabilities &&
        story.Steps is { Length: > 0 and <= 32 } && story.DurationSeconds is > 0 and <= 3600 &&
        (story.Districts is not { Length: > 0 } || Array.IndexOf(story.Districts, state.District) >= 0) &&
        (story.Jobs is not { Length: > 0 } || Array.IndexOf(story.Jobs, state.Job) >= 0) &&
        Array.TrueForAll(story.Steps, step => step.Prop.Length == 0 ||
            Array.Exists(state.Props, owned => owned.Name == step.Prop));

    /// <summary>
    /// Moves the figure between position cells only when its cell key has changed, and tracks its
    /// current cell per key.
    /// </summary>
    private void PutMiniCell(MiniStoryState state)
    {
        long key = MiniCellKey(state.At);
        if (_miniActorCells.TryGetValue(state.Id.Key, out long old))
        {
            if (old == key) return;
            _miniCells[old].Remove(state);
        }
        if (!_miniCells.TryGetValue(key, out List<MiniStoryState>? cell)) _miniCells[key] = cell = new();
        cell.Add(state);
        _miniActorCells[state.Id.Key] = key;
    }

    private void ScheduleMini(MiniStoryState state, double due)
    {
        // Reschedules within a millisecond of the pending time are ignored. Each real reschedule
        // raises Schedule, so earlier queue entries carry an older number. Equal due times are
        // ordered by key.
        if (state.HasEvent && Math.Abs(state.Due - due) < 0.001) return;
        state.Due = due;
        state.Schedule++;
        state.HasEvent = true;
        _miniDue.Enqueue((state, state.Schedule), (due, state.Id.Key));
    }

    private void IndexMiniRoute(MiniStoryState state)
    {
        // own stops a route that passes through the same cell twice from being listed there twice.
        HashSet<long> own = new();
        for (int point = 1; point < state.Route.Length; point++)
        {
            // Samples each segment about once per cell, with 1 to 4096 steps and both ends
            // included. Example: if MiniCell were 32, a 70-long segment would take 3 steps and
            // sample at 0, 1/3, 2/3 and 1.
            int steps = Math.Min(4096, Math.Max(1, (int)MathF.Ceiling(
                Vector3.Distance(state.Route[point - 1], state.Route[point]) / MiniCell)));
            for (int step = 0; step <= steps; step++)
            {
                long key = MiniCellKey(Vector3.Lerp(state.Route[point - 1], state.Route[point],
                    step / (float)steps));
                if (!own.Add(key)) continue;
                if (!_miniRouteCells.TryGetValue(key, out List<MiniStoryState>? cell))
                    _miniRouteCells[key] = cell = new();
                cell.Add(state);
            }
        }
    }

    private Vector3 SampleMiniPosition(MiniStoryState state)
    {
        // Only walking figures with a route move. All others report their stored position.
        if (state.Action != TownStoryAction.Walk || state.Route.Length < 2) return state.At;
        float span = state.ToS - state.FromS;
        // Distance walked is the elapsed time since Started times MiniStrollSpeed, capped at the
        // leg length. If the speed were 1.5, 2 s would give 3.
        float moved = MathF.Min(MathF.Abs(span),
            (float)Math.Max(0, _miniSeconds - state.Started) * MiniStrollSpeed);
        return MiniWalkPosition(state, moved, out _);
    }

    private static Vector3 MiniWalkPosition(MiniStoryState state, float moved, out Vector3 direction)
    {
        // Steps from FromS toward ToS, in whichever direction the leg runs.
        Vector3 on = MiniRoutePoint(state, state.FromS + MathF.Sign(state.ToS - state.FromS) * moved, out direction);
        // The sideways walk offset fades linearly over lead = max(1, twice its length). Example:
        // an offset of length 0.5 gives lead 1, so after moving 0.25 three quarters of the offset
        // remains.
        float lead = MathF.Max(1, state.WalkOffset.Length() * 2);
        return on + state.WalkOffset * (1 - MathF.Min(1, moved / lead));
    }

    private void PickMiniNear(ReadOnlySpan<Vector3> viewers, int maximum)
    {
        _miniNear.Clear();
        _miniPicked.Clear();
        maximum = Math.Clamp(maximum, 1, MaximumTownStoryPosesPerView);
        // Viewers beyond MaximumTownStoryViews are ignored, and each view reuses its own queue and
        // visited set.
        for (int view = 0; view < viewers.Length && view < MaximumTownStoryViews; view++)
        {
            Vector3 at = viewers[view];
            PriorityQueue<MiniStoryState, (float Distance, long Key)> picks = _miniPicks[view];
            picks.Clear();
            HashSet<long> visited = _miniVisited[view];
            visited.Clear();
            int left = (int)MathF.Floor(at.X / MiniCell), back = (int)MathF.Floor(at.Z / MiniCell);
            // Scans a 9 by 9 block of cells centred on the viewer's cell. Each cell is checked in
            // both the position map and the route map.
            for (int x = left - 4; x <= left + 4; x++)
                for (int z = back - 4; z <= back + 4; z++)
                {
                    long key = ((long)x << 32) | (uint)z;
                    if (_miniCells.TryGetValue(key, out List<MiniStoryState>? cell))
                        PickMiniCell(cell, at, picks, visited, maximum);
                    if (_miniRouteCells.TryGetValue(key, out List<MiniStoryState>? locality))
                        PickMiniCell(locality, at, picks, visited, maximum);
                }
            // A figure near several viewers is emitted once. The final sort by key gives a stable
            // output order.
            while (picks.TryDequeue(out MiniStoryState? state, out _))
                if (_miniPicked.Add(state.Id.Key)) _miniNear.Add(state);
        }
        _miniNear.Sort((a, b) => a.Id.Key.CompareTo(b.Id.Key));
    }

    private void PickMiniCell(List<MiniStoryState> cell, Vector3 at,
        PriorityQueue<MiniStoryState, (float Distance, long Key)> picks, HashSet<long> visited, int maximum)
    {
        foreach (MiniStoryState state in cell)
        {
            // visited stops a figure that is in both maps, or in several route cells, from being
            // queued twice.
            if (!visited.Add(state.Id.Key)) continue;
            float distance = Vector3.DistanceSquared(SampleMiniPosition(state), at);
            // TownStoryViewDistance is the pose radius around each viewer.
            if (distance > TownStoryViewDistance * TownStoryViewDistance) continue;
            // The priority is negated, so Dequeue removes the farthest figure, or the higher key
            // on a tie. This keeps the nearest maximum figures.
            picks.Enqueue(state, (-distance, -state.Id.Key));
            if (picks.Count > maximum) picks.Dequeue();
        }
    }

    private void CaptureTownStoryPosesCore(ReadOnlySpan<Vector3> viewers, List<TownStoryFigurePose> output, int maxPerView)
    {
        if (output == null) throw new ArgumentNullException(nameof(output));
        output.Clear();
        EnsureTownMiniStories();
        // The total budget is the per-view cap times the number of counted viewers. Example: 64
        // per view and 2 viewers allow 128 poses; no viewers allow none.
        int maximum = Math.Clamp(maxPerView, 1, MaximumTownStoryPosesPerView) * Math.Min(MaximumTownStoryViews, viewers.Length);
        if (!TownStoriesAuthoritative)
        {
            // Replicas only filter the received poses by view distance. This uses a strict
            // comparison, while the authoritative pick accepts a figure exactly at the radius.
            foreach (TownStoryFigurePose state in _miniReplica)
            {
                if (output.Count >= maximum) break;
                TownStoryFigurePose pose = MiniReplicaSeatPose(state);
                foreach (Vector3 at in viewers)
                    if (Vector3.DistanceSquared(pose.WorldFoot, at) < TownStoryViewDistance * TownStoryViewDistance) { output.Add(pose); break; }
            }
            return;
        }
        PickMiniNear(viewers, maxPerView);
        foreach (MiniStoryState state in _miniNear)
        {
            // A figure with a dog needs two slots. One that does not fit is skipped rather than
            // ending the loop, so smaller entries after it can still fit.
            if (output.Count + (state.Dog == null ? 1 : 2) > maximum) continue;
            output.Add(MiniPose(state));
            bool shown = MiniShown(state);
            LifeActor? dog = state.Dog;
            if (dog != null)
            {
                RealTownVehicle info = RealTownTrafficVehicles![BrickRealTownPlan.Buildings[dog.Building].Model][dog.Vehicle];
                MiniLifePose(dog, dog.At, new Vector3(MathF.Sin(dog.Facing), 0, MathF.Cos(dog.Facing)), Vector3.UnitY,
                    out Vector3 foot, out Vector3 up);
                // The dog walks while its owner walks and otherwise idles, and it carries the
                // owner's story, stage and key.
                output.Add(new TownStoryFigurePose(new TownStoryIdentity(dog.Building, -1, info.Instances[0], dog.Vehicle),
                    foot, up, Vector3.UnitY, shown,
                    state.Action == TownStoryAction.Walk ? TownStoryAction.Walk : TownStoryAction.Idle,
                    0, 0, state.Story, state.Stage, state.Id.Key, TownStoryEffect.Companion));
            }
        }
    }

    /// <summary>
    /// A figure is shown when it is visible and either has no life actor or its actor is out.
    /// </summary>
    private static bool MiniShown(MiniStoryState state) => state.Visible && (state.Life?.Out ?? true);

    private void UpdateMiniCompanion(MiniStoryState state, bool doorway)
    {
        LifeActor? dog = state.Dog;
        if (dog == null) return;
        dog.Hidden = !MiniShown(state);
        // The figure's forward vector is used when it is long enough. Otherwise the actor's facing
        // is used, which needs a life actor.
        Vector3 front = state.Forward.LengthSquared() > 0.1f
            ? state.Forward : new Vector3(MathF.Sin(state.Life!.Facing), 0, MathF.Cos(state.Life.Facing));
        Vector3 right = Vector3.Cross(Vector3.UnitY, front);
        // In a doorway the dog trails 0.65 straight behind. Elsewhere it sits 0.35 behind and 0.65
        // along Cross(UnitY, front), which is +X when front is +Z.
        Vector3 at = state.At - front * (doorway ? 0.65f : 0.35f) + right * (doorway ? 0 : 0.65f);
        dog.At = at;
        // Atan2(X, Z) matches the Sin/Cos facing convention used when the dog's pose is built.
        dog.Facing = MathF.Atan2(front.X, front.Z);
        dog.Flags = 0;
    }
}
