/*
 * Saves and restores the authoritative town-story simulation as one bounded binary blob, and keeps
 * a separate group of walkers moving on their own random stream. Capture writes the sections in a
 * fixed order: header, story states, ride queues, owned props, ride clocks and trains, then the
 * network frame. Restore reads them back in that same order and checks every value first. It
 * queues the saved assignments as deferred actions and runs them only once the whole blob,
 * including the trailing network frame, has passed. A version-2 header carries a roster count and
 * hash. When that shows a shorter or alternately hashed roster, restore takes a migration path
 * that rebuilds stories instead of applying the saved per-story and prop fields.
 * PlaceToverLifeAtStart moves the tover walkers out of _lifeWalkers, and UpdateToverLife splices
 * them back in only while it updates them.
 */
using System.Collections.Concurrent;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// Throws unless this world is authoritative. The write order below is the exact read order
    /// that RestoreTownStorySave expects, so any field added here must be added there at the same
    /// position.
    /// </summary>
    public byte[] CaptureTownStorySave() {
        if (!TownStoriesAuthoritative) {
            throw new InvalidOperationException("Only the authoritative world can save complete town story state");
        }
        // Runs before any count is taken, so the collections below are read after this set-up
        // step.
        EnsureTownMiniStories();
        using var Bytes = new MemoryStream();
        using (var Writer = new BinaryWriter(Bytes)) {
            // Magic value that RestoreTownStorySave checks first.
            Writer.Write(827544646u);
            // Version 2 means the roster count and a 32-byte roster hash follow; restore also
            // accepts version 1, which lacks both.
            Writer.Write((byte)2);
            Writer.Write(_miniHumans.Count);
            // The false variant is the hash restore compares first. A match with full length means
            // no migration.
            Writer.Write(MiniSourceRosterHash(_miniHumans.Count, false));
            Writer.Write(_miniSeconds);
            Writer.Write(_miniRevision);
            Writer.Write(_miniStories.Count);
            foreach (var state in _miniStories) {
                Writer.Write(state.Id.Key);
                // The story is stored as its definition Id string rather than its index, so
                // restore can resolve it with FindIndex even if the definition order changes.
                Writer.Write(BrickRealTownPlan.MiniStories[state.Story].Id);
                Writer.Write(state.Step);
                Writer.Write(state.Cycle);
                Writer.Write(state.Started);
                Writer.Write(state.Due);
                // Vectors go through TownStoryWire so restore can read them back with the matching
                // TownStoryWire.Vector overload and check them with Finite.
                TownStoryWire.Vector(Writer, state.At);
                TownStoryWire.Vector(Writer, state.Forward);
                TownStoryWire.Vector(Writer, state.Up);
                TownStoryWire.Vector(Writer, state.WalkOffset);
                Writer.Write(state.S);
                Writer.Write(state.FromS);
                Writer.Write(state.ToS);
                Writer.Write(state.Distance);
                Writer.Write(state.Visible);
                Writer.Write(state.Entered);
                Writer.Write(state.PortalLeg);
                Writer.Write((byte)state.Stage);
                Writer.Write((byte)state.Action);
                Writer.Write(state.Blocked);
            }
            // Each queue is a building key, a member count and the member keys. Restore requires a
            // ride for every building and lets each actor key appear in only one queue.
            Writer.Write(_miniQueues.Count);
            foreach (var item in _miniQueues) {
                Writer.Write(item.Key);
                Writer.Write(item.Value.Count);
                foreach (long member in item.Value) {
                    Writer.Write(member);
                }
            }
            // The total across all prop arrays is written up front. Restore requires its own total
            // to equal it, so no prop can be left out.
            Writer.Write(_miniProps.Values.Sum(Props => Props.Length));
            foreach (var props in _miniProps.Values) {
                foreach (var prop in props) {
                    Writer.Write(prop.Owner.Id.Key);
                    Writer.Write(prop.Index);
                    Writer.Write((byte)prop.Phase);
                    TownStoryWire.Vector(Writer, prop.Anchor);
                    Writer.Write(prop.Started);
                    Writer.Write(prop.Ends);
                }
            }
            // Restore rejects a ride whose train count differs from the live ride's Trains length.
            Writer.Write(_rides.Count);
            foreach (var ride in _rides) {
                Writer.Write(ride.Building);
                Writer.Write(ride.Running);
                Writer.Write(ride.Clock);
                Writer.Write(ride.Wait);
                Writer.Write(ride.Trains.Length);
                foreach (var train in ride.Trains) {
                    Writer.Write(train.Distance);
                    Writer.Write(train.Speed);
                    Writer.Write(train.Wait);
                    Writer.Write(train.Moved);
                }
            }
            // Captured with an empty span and written last. Restore requires its Seconds and
            // Revision to equal the header values written above.
            var network = CaptureTownStoryNetworkState(ReadOnlySpan<Vector3>.Empty);
            TownStoryWire.Write(Writer, network);
            Writer.Flush();
            // The same bound is checked on restore, so an oversized state throws here instead of
            // producing a blob that could never be read back.
            if (Bytes.Length > MaximumRealTownResidentBytes) {
                throw new InvalidDataException("Town stories save exceeds bound");
            }
            return Bytes.ToArray();
        }
    }
    /// <summary>
    /// Checks the whole blob before applying anything saved, throwing InvalidDataException on the
    /// first bad value. Story, prop and ride assignments are collected as closures and run only
    /// after the trailing network frame has been read and matched.
    /// </summary>
    public void RestoreTownStorySave(byte[] bytes) {
        // Null and oversized input are rejected before any parsing.
        if (bytes == null || bytes.Length > MaximumRealTownResidentBytes) {
            throw new InvalidDataException("Town stories save exceeds bound");
        }
        EnsureTownMiniStories();
        EnsureRealTownRides();
        using var Input = new MemoryStream(bytes);
        using var Reader = new BinaryReader(Input);
        if (Reader.ReadUInt32() != 827544646u) {
            throw new InvalidDataException("Unknown town stories save");
        }
        byte version = Reader.ReadByte();
        // With version 1 the roster section is absent, so sourceRoster stays the current count and
        // migration stays false.
        if (version is not 1 and not 2) {
            throw new InvalidDataException("Unknown town stories save version");
        }
        bool migration = false;
        bool definitionMigration = false;
        Dictionary<long, MiniStoryState>? previous = null;
        int sourceRoster = _miniHumans.Count;
        if (version == 2) {
            sourceRoster = Reader.ReadInt32();
            var hash = Reader.ReadBytes(32);
            // The saved roster may be shorter than the current one but never longer. ReadBytes
            // returns fewer than 32 bytes at end of stream, which the length test catches.
            if (sourceRoster < 0 || sourceRoster > _miniHumans.Count || hash.Length != 32) {
                throw new InvalidDataException("Town story source roster changed without an identical prefix");
            }
            // The hash must match the current-prefix hash (false) or, failing that, the alternate
            // hash (true). Any other value means the roster changed in a way that cannot be
            // mapped.
            bool currentRoster = System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    hash, MiniSourceRosterHash(sourceRoster, false));
            if (!currentRoster && !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    hash, MiniSourceRosterHash(sourceRoster, true))) {
                throw new InvalidDataException("Town story source roster changed without an identical prefix");
            }
            // Migration is needed when only the alternate hash matched or when the save covers
            // fewer humans. For example, 40 saved against 44 current builds the previous roster
            // for 40.
            migration = !currentRoster || sourceRoster < _miniHumans.Count;
            if (migration) {
                previous = MiniPreviousRoster(sourceRoster);
            }
        }
        double seconds = Reader.ReadDouble();
        long revision = Reader.ReadInt64();
        int storyCount = Reader.ReadInt32();
        // In migration the story count must be half the source roster (40 humans give 20 stories).
        // Otherwise it must equal the live story count exactly.
        if (!double.IsFinite(seconds) || seconds < 0d || seconds > 1_000_000_000_000d || revision < 0 ||
                storyCount != (migration ? sourceRoster / 2 : _miniStories.Count) || storyCount > MaximumTownStoryStates) {
            throw new InvalidDataException("Invalid town stories save count");
        }
        // Ride assignments are kept apart because the migration path applies only them and drops
        // the story and prop closures.
        var completions = new List<Action>();
        var rideCompletions = new List<Action>();
        var storyKeys = new HashSet<long>();
        for (int I = 0; I < storyCount; I++) {
            long key = Reader.ReadInt64();
            string definition = Reader.ReadString();
            // An unknown definition Id yields -1, which the check below rejects through story < 0.
            int story = Array.FindIndex(BrickRealTownPlan.MiniStories, D => D.Id == definition);
            int step = Reader.ReadInt32();
            int cycle = Reader.ReadInt32();
            double started = Reader.ReadDouble();
            double due = Reader.ReadDouble();
            var at = TownStoryWire.Vector(Reader);
            var forward = TownStoryWire.Vector(Reader);
            var up = TownStoryWire.Vector(Reader);
            var walkOffset = TownStoryWire.Vector(Reader);
            float s = Reader.ReadSingle();
            float from = Reader.ReadSingle();
            float to = Reader.ReadSingle();
            float distance = Reader.ReadSingle();
            bool visible = Reader.ReadBoolean();
            bool entered = Reader.ReadBoolean();
            int leg = Reader.ReadInt32();
            var stage = (TownStoryStage)Reader.ReadByte();
            var action = (TownStoryAction)Reader.ReadByte();
            bool blocked = Reader.ReadBoolean();
            // In migration the key is looked up in the previous roster, so state.Length there is
            // the previous state's length. Started may go down to -44 only for Music stories and
            // otherwise not below 0. Due may run at most 3600 seconds past the save time. Path
            // positions may exceed Length by 0.01 to allow for float rounding.
            if (!((migration ? previous! : _miniByKey).TryGetValue(key, out var state))
                    || (!migration && !state.Assigned) || !storyKeys.Add(key) || story < 0
                    || !MiniCanUse(state, BrickRealTownPlan.MiniStories[story])
                    || step < 0 || step >= BrickRealTownPlan.MiniStories[story].Steps.Length || cycle < 0 || !double.IsFinite(started)
                    || started < (BrickRealTownPlan.MiniStories[story].Activity == TownMiniStoryActivity.Music
                        ? -44 : 0)
                    || started > seconds || !double.IsFinite(due) || due < started || due > seconds + 3600
                    || !TownStoryWire.Finite(at) || !TownStoryWire.Finite(forward) || !TownStoryWire.Finite(up)
                    || !TownStoryWire.Finite(walkOffset) || !float.IsFinite(s) || s < 0f || s > state.Length + 0.01f
                    || !float.IsFinite(from) || from < 0f || from > state.Length + 0.01f || !float.IsFinite(to)
                    || to < 0f || to > state.Length + 0.01f || !float.IsFinite(distance) || distance < 0f || leg is < 0 or > 2
                    || !Enum.IsDefined(stage) || !Enum.IsDefined(action)) {
                throw new InvalidDataException("Invalid saved town story");
            }
            // The same key now maps to a different definition index, which forces the rebuild path
            // below even without a roster change.
            if (!migration && story != state.Story) {
                definitionMigration = true;
            }
            // Last is set to the save time so the story resumes from the saved clock.
            completions.Add(() => {
                state.Story = story; state.Step = step; state.Cycle = cycle; state.Started = started; state.Due = due;
                state.At = at; state.Forward = forward; state.Up = up; state.WalkOffset = walkOffset; state.S = s;
                state.FromS = from; state.ToS = to; state.Distance = distance; state.Visible = visible;
                state.Entered = entered; state.PortalLeg = leg; state.Stage = stage; state.Action = action;
                state.Blocked = blocked; state.Last = seconds;
            });
        }
        int queueCount = Reader.ReadInt32();
        if (queueCount < 0 || queueCount > 1_024) {
            throw new InvalidDataException("Invalid saved queues");
        }
        var queues = new Dictionary<int, List<long>>();
        var queued = new HashSet<long>();
        for (int I = 0; I < queueCount; I++) {
            int building = Reader.ReadInt32();
            int count = Reader.ReadInt32();
            // Each building may appear once and must belong to an existing ride.
            if (count < 0 || count > MaximumTownStoryStates || queues.ContainsKey(building) || !_rides.Exists(r => r.Building == building)) {
                throw new InvalidDataException("Invalid queue identity");
            }
            var members = new List<long>();
            for (int Member = 0; Member < count; Member++) {
                long key = Reader.ReadInt64();
                // In migration the only check is that the key exists in the previous roster;
                // otherwise the live state must be assigned. The queued set makes a key invalid in
                // a second queue.
                if (!(migration ? previous!.ContainsKey(key) : _miniByKey.TryGetValue(key, out var state) && state.Assigned) || !queued.Add(key)) {
                    throw new InvalidDataException("Invalid queued actor");
                }
                members.Add(key);
            }
            queues.Add(building, members);
        }
        int propertyCount = Reader.ReadInt32();
        if (propertyCount < 0 || propertyCount > MaximumTownStoryStates) {
            throw new InvalidDataException("Invalid saved prop count");
        }
        // Unique (key, index) pairs, each within its owner's array, together with the total check
        // below make every prop appear exactly once.
        var saved = new HashSet<(long Key, int Index)>();
        for (int I = 0; I < propertyCount; I++) {
            long key = Reader.ReadInt64();
            int index = Reader.ReadInt32();
            var phase = (TownStoryPropPhase)Reader.ReadByte();
            var anchor = TownStoryWire.Vector(Reader);
            double start = Reader.ReadDouble();
            double end = Reader.ReadDouble();
            // An unknown owner key gives a limit of -1, so every index fails the range test.
            int limit = migration
                ? previous!.TryGetValue(key, out var previousState) ? previousState.Props.Length : -1
                : _miniProps.TryGetValue(key, out var currentProps) ? currentProps.Length : -1;
            // HandOff is never accepted from a save. Times use the same -44 floor and the same
            // 3600-second ceiling as the stories.
            if (index < 0 || index >= limit || !saved.Add((key, index)) || !Enum.IsDefined(phase)
                    || phase == TownStoryPropPhase.HandOff
                    || !TownStoryWire.Finite(anchor) || !double.IsFinite(start) || start < -44d
                    || start > seconds || !double.IsFinite(end) || end < start || end > seconds + 3600) {
                throw new InvalidDataException("Invalid saved owned prop");
            }
            // In migration props are still read and checked so the stream stays aligned, but they
            // are not applied.
            if (!migration) {
                var target = _miniProps[key][index];
                completions.Add(() => { target.Phase = phase; target.Anchor = anchor; target.Started = start; target.Ends = end; });
            }
        }
        if (propertyCount != (migration ? previous!.Values.Sum(p => p.Props.Length) : _miniProps.Values.Sum(p => p.Length))) {
            throw new InvalidDataException("Missing saved owned props");
        }
        int rideCount = Reader.ReadInt32();
        if (rideCount < 0 || rideCount > 1_024) {
            throw new InvalidDataException("Invalid story ride count");
        }
        var rideIds = new HashSet<int>();
        for (int I = 0; I < rideCount; I++) {
            int id = Reader.ReadInt32();
            bool running = Reader.ReadBoolean();
            float clock = Reader.ReadSingle();
            float wait = Reader.ReadSingle();
            int trains = Reader.ReadInt32();
            var ride = _rides.Find(R => R.Building == id);
            // Clock and wait must lie in [0, 3600] seconds, and the train count must match so the
            // per-train loop reads the right number of records.
            if (ride == null || !rideIds.Add(id) || trains != ride.Trains.Length || !float.IsFinite(clock) || clock < 0f || clock > 3600f
                    || !float.IsFinite(wait) || wait < 0f || wait > 3600f) {
                throw new InvalidDataException("Invalid saved ride clock");
            }
            rideCompletions.Add(() => { ride.Running = running; ride.Clock = clock; ride.Wait = wait; });
            for (int Train = 0; Train < trains; Train++) {
                float distance = Reader.ReadSingle();
                float speed = Reader.ReadSingle();
                float hold = Reader.ReadSingle();
                float moved = Reader.ReadSingle();
                var carriage = ride.Trains[Train];
                // Distances and movement are capped at 1e9 in magnitude and speed at 100, and hold
                // uses the same 0 to 3600 range as ride wait.
                if (!float.IsFinite(distance) || MathF.Abs(distance) > 1e9f || !float.IsFinite(speed) || MathF.Abs(speed) > 100f
                        || !float.IsFinite(hold) || hold < 0f || hold > 3600f || !float.IsFinite(moved) || MathF.Abs(moved) > 1e9f) {
                    throw new InvalidDataException("Invalid saved train");
                }
                rideCompletions.Add(() => { carriage.Distance = distance; carriage.Speed = speed; carriage.Wait = hold; carriage.Moved = moved; });
            }
        }
        var network = TownStoryWire.Read(Reader);
        // Any trailing bytes, or a network clock or revision that disagrees with the header,
        // rejects the save.
        if (Input.Position != Input.Length || network.Seconds != seconds || network.Revision != revision) {
            throw new InvalidDataException("Trailing/mismatched story save");
        }
        // The rebuild path checks the network frame against the previous roster, then returns life
        // actors to Home and unhides them. It resets the clock, keeps the larger revision, sets
        // _miniInstalled to -1 and clears door users before calling EnsureTownMiniStories again.
        if (migration || definitionMigration) {
            // previous is still null when only a definition changed, so it is built from the full
            // current roster.
            previous ??= MiniPreviousRoster(_miniHumans.Count);
            if (!MiniMigrationFrameValid(network, previous)) {
                throw new InvalidDataException("Invalid previous-roster story occupancy");
            }
            foreach (var state in _miniStories) {
                if (state.Life is { } LifeActor && !state.OwnRoutine) {
                    LifeActor.At = state.Home;
                    LifeActor.Hidden = false;
                }
            }
            _miniSeconds = seconds; _miniRevision = Math.Max(_miniRevision, revision); _miniInstalled = -1; _miniDoorUsers.Clear();
            EnsureTownMiniStories();
            TownStoriesAuthoritative = true;
            foreach (var completion in rideCompletions) {
                completion();
            }
            // ToggleRealTownDoor flips a door's state. It is called first for open doors missing
            // from the frame, then for frame doors not yet open, so each door is flipped only when
            // it differs.
            foreach (int Door in _openTownDoors.ToArray()) {
                if (Array.IndexOf(network.OpenDoors, Door) < 0) {
                    ToggleRealTownDoor(Door, default, default);
                }
            }
            foreach (int Door in network.OpenDoors) {
                if (!_openTownDoors.Contains(Door)) {
                    ToggleRealTownDoor(Door, default, default);
                }
            }
            foreach (var state in _miniStories) {
                if (!state.OwnRoutine) {
                    UpdateMiniCompanion(state, false);
                }
            }
            foreach (var ride in _rides) {
                if (ride.Motion) {
                    // The pose fraction is clock divided by run, with 30 used when run is not
                    // positive. For example, clock 15 with run 0 gives 0.5; a stopped ride gives
                    // 0.
                    PoseMovers(ride, ride.Running ? ride.Clock / (ride.Ride.Run > 0f ? ride.Ride.Run : 30f) : 0f);
                }
            }
            PublishRideCars();
            return;
        }
        // Occupancy is applied before the story closures. A failure throws while the saved story
        // and ride fields are still unapplied.
        if (!ApplyTownStoryNetworkState(network)) {
            throw new InvalidDataException("Invalid saved story occupancy");
        }
        foreach (var completion in completions) {
            completion();
        }
        foreach (var completion in rideCompletions) {
            completion();
        }
        TownStoriesAuthoritative = true;
        _miniSeconds = seconds; _miniRevision = revision;
        // Due events and loose props are derived indices, so they are rebuilt here. A prop counts
        // as loose when its phase is not the default.
        _miniDue.Clear(); _miniLooseProps.Clear();
        foreach (var props in _miniProps.Values) {
            foreach (var prop in props) {
                if (prop.Phase != default(TownStoryPropPhase)) {
                    _miniLooseProps.Add(prop);
                }
            }
        }
        _miniQueues.Clear();
        foreach (var item in queues) {
            _miniQueues.Add(item.Key, item.Value);
        }
        _miniDoorUsers.Clear();
        // Door users are rebuilt only from stories in the Entering stage that have a door of 0 or
        // above.
        foreach (var state in _miniStories) {
            if (state.Stage == TownStoryStage.Entering && state.Door >= 0) {
                if (!_miniDoorUsers.TryGetValue(state.Door, out var users)) {
                    _miniDoorUsers[state.Door] = users = [];
                }
                users.Add(state.Id.Key);
            }
        }
        // Each non-own-routine story is put back in its cell and rescheduled at its saved Due with
        // its event flag cleared. Its companion is updated as entering when its stage is Entering.
        foreach (var state in _miniStories) {
            if (!state.OwnRoutine) {
                PutMiniCell(state);
                state.HasEvent = false;
                ScheduleMini(state, state.Due);
                UpdateMiniCompanion(state, state.Stage == TownStoryStage.Entering);
            }
        }
        foreach (var ride in _rides) {
            if (ride.Motion) {
                PoseMovers(ride, ride.Running ? ride.Clock / (ride.Ride.Run > 0f ? ride.Ride.Run : 30f) : 0f);
            }
        }
        UpdateMiniRideRiders();
        PublishRideCars();

    }
    /// <summary>
    /// Returns the pose unchanged unless the key holds a committed seat that is not exiting.
    /// Otherwise it takes the seat's frame, lowers the foot along up by the resident's ride hip
    /// height, and for negative figure indices passes it through the source life actor's pose. The
    /// result is a copy with the new foot, forward and up.
    /// </summary>
    private TownStoryFigurePose MiniReplicaSeatPose(TownStoryFigurePose pose) {
        if (!_miniNpcSeats.TryGetValue(pose.Identity.Key, out var seat) || !seat.Committed || seat.Exiting) {
            return pose;
        }
        SeatFrame(seat.Ride, seat.Train, seat.Car, in seat.Ride.Car(seat.Train, seat.Car).Seats[seat.Seat],
            out var worldFoot, out var forward, out var up);
        if (_miniByKey.TryGetValue(pose.Identity.Key, out var residentState)) {
            worldFoot -= up * residentState.RideHipHeight;
        }
        if (pose.Identity.Figure < 0
                && _miniSourceLife.TryGetValue((pose.Identity.Building, pose.Identity.Vehicle), out var sourceActor)) {
            MiniLifePose(sourceActor, worldFoot, forward, up, out worldFoot, out forward);
        }
        return pose with { WorldFoot = worldFoot, Forward = forward, Up = up };
    }
    private static bool IsTover(LifeActor actor) {
        // Ordinal comparison, so the "tover-" prefix must match case and characters exactly.
        return actor.Info.Job.StartsWith("tover-", StringComparison.Ordinal);
    }
    /// <summary>
    /// Moves every tover walker out of the general walker list into _toverWalkers and seeds their
    /// separate random state from Seed.
    /// </summary>
    private void PlaceToverLifeAtStart() {
        _toverWalkers.Clear();
        foreach (var walker in _lifeWalkers) {
            if (IsTover(walker)) {
                _toverWalkers.Add(walker);
            }
        }
        // Removing them keeps the general life update from moving them; UpdateToverLife drives
        // them instead.
        _lifeWalkers.RemoveAll(IsTover);
        _toverRandom = (uint)(668265263 ^ Seed);
    }
    /// <summary>
    /// Returns ride words for the three tover ride models and null for any other model.
    /// </summary>
    private static RealTownRideWords? ToverRideWords(string model) {
        return model switch {
            "tover-trein" => new RealTownRideWords("🚂", "Zweinstein Express", "In de Zweinstein Express! Tuuut, door het dal langs het meer", "trein"),
            "tover-bootjes" => new RealTownRideWords("🛶", "Bootjes", "In het bootje met de lantaarn! Over het Tovermeer, onder het kasteel langs", "bootje"),
            "tover-bezemvlucht" => new RealTownRideWords("🧹", "Bezemvlucht", "Op de bezem! Hou je vast, we vliegen een rondje over het zwerkbalveld", "bezem"),
            _ => null,
        };
    }
    /// <summary>
    /// Swaps in the tover random state and appends the tover walkers so UpdateWalker sees them in
    /// _lifeWalkers. For example, with 10 life walkers and 3 tover walkers the list grows to 13 and
    /// finally loses the range starting at index 10 with count 3. The finally block keeps the
    /// advanced tover random state and restores the life one, even if an update throws.
    /// </summary>
    private void UpdateToverLife(float dt, ReadOnlySpan<TownLifePerson> people) {
        if (_toverWalkers.Count == 0) {
            return;
        }
        uint lifeRandom = _lifeRandom;
        int lifeCount = _lifeWalkers.Count;
        _lifeRandom = _toverRandom;
        _lifeWalkers.AddRange(_toverWalkers);
        try {
            foreach (var walker in _toverWalkers) {
                UpdateWalker(walker, dt, people);
            }
        } finally {
            _lifeWalkers.RemoveRange(lifeCount, _lifeWalkers.Count - lifeCount);
            _toverRandom = _lifeRandom;
            _lifeRandom = lifeRandom;
        }
    }
    /// <summary>
    /// Fills a dictionary keyed by file and slot through AddToyStoryResidents and hands it out as a
    /// read-only view.
    /// </summary>
    private static IReadOnlyDictionary<(string File, int Slot), ToyStoryResident> BuildToyStoryResidentData() {
        var calls = new Dictionary<(string File, int Slot), ToyStoryResident>();
        AddToyStoryResidents(calls);
        return calls;
    }
}
