/*
 * Poses mini-story figures, moves their props through put-down and pick-up, runs a fixed 44-second
 * concert cycle for musicians, and binds figures to seats, rides and ride queues. MiniStoryState
 * holds each figure's story, step, timing and position, and `_miniSeconds` is the shared clock
 * that all timing is measured against. Prop steps go through BeginMiniProp and then
 * FinishMiniProp, which move a MiniProp from Held to Placing to Placed to Fetching and back to
 * Held, adding it to `_miniLooseProps` or removing it. CaptureTownStoryProps reads that set.
 * UpdateMiniConcerts rebuilds `_miniConcerts` for CaptureTownStoryMusic, and it shares the single
 * `_miniConcertRequest` with RequestMiniConcert.
 */
using System.Numerics;
using System.Buffers.Binary;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// Progress is elapsed time over Due minus Started, with the duration floored at .001 s. For
    /// example, Started 10, Due 14 and clock 11 give progress .25. A Sit action by a Sitter-role
    /// life is reported as Rest. Wash, Water and PlayMusic each select their matching effect.
    /// Walking speed is nonzero only while walking.
    /// </summary>
    TownStoryFigurePose MiniPose(MiniStoryState state)
    {
        var foot = state.At;
        var travel = state.Forward;
        // Only figures with a negative figure id and a life actor take their foot and travel
        // direction from the life pivot. All others use At and Forward as stored.
        if (state.Id.Figure < 0 && state.Life is { } life) MiniLifePose(life, state.At, state.Forward, state.Up, out foot, out travel);
        var duration = (float)Math.Max(.001, state.Due - state.Started);
        return new(state.Id, foot, travel, state.Up, MiniShown(state),
            state.Action == TownStoryAction.Sit && state.Life?.Info.Role == TownLifeRole.Sitter ? TownStoryAction.Rest : state.Action,
            (float)Math.Max(0, _miniSeconds - state.Started),
            Math.Clamp((float)((_miniSeconds - state.Started) / duration), 0, 1),
            state.Story,
            state.Stage,
            state.Companion,
            state.Action == TownStoryAction.Wash ? TownStoryEffect.WashStroke : state.Action == TownStoryAction.Water ? TownStoryEffect.Water : state.Action == TownStoryAction.PlayMusic ? TownStoryEffect.Music : TownStoryEffect.None)
        { WalkingDistance = state.Distance, WalkingSpeed = state.Action == TownStoryAction.Walk ? MiniStrollSpeed : 0 };
    }

    /// <summary>Derives the foot position and group facing of a life actor from its pivot.</summary>
    static void MiniLifePose(LifeActor life, Vector3 at, Vector3 forward, Vector3 up, out Vector3 foot, out Vector3 groupForward)
    {
        // A forward with squared length of .1 or less is treated as missing, so the life actor's
        // Facing yaw supplies the direction instead.
        var source = forward.LengthSquared() > .1f ? forward : new Vector3(MathF.Sin(life.Facing), 0, MathF.Cos(life.Facing));
        // Removing the up component keeps the basis in the plane perpendicular to up, so the
        // offsets below are applied in the actor's own frame.
        source -= up * Vector3.Dot(source, up);
        source = Vector3.Normalize(source);
        var across = Vector3.Normalize(Vector3.Cross(up, source));
        // OX is applied across, OY along up and OZ backwards along source. MiniLifeAnchor applies
        // the same offsets with opposite signs.
        foot = at - across * life.Info.OX + up * life.Info.OY - source * life.Info.OZ;
        // With HomeYaw equal to PI, groupYaw is 0 and the group forward equals source. Other yaws
        // rotate it within the across/source plane.
        var groupYaw = life.HomeYaw - MathF.PI;
        groupForward = across * MathF.Sin(groupYaw) + source * MathF.Cos(groupYaw);
    }

    /// <summary>
    /// Undoes MiniLifePose for a unit up vector. Rotating the pose forward back by groupYaw
    /// recovers the source direction, the across axis is rebuilt from it, and the offsets are added
    /// with flipped signs to return the pivot.
    /// </summary>
    static void MiniLifeAnchor(LifeActor life, TownStoryFigurePose pose, out Vector3 at, out Vector3 travel)
    {
        var groupYaw = life.HomeYaw - MathF.PI;
        var across = Vector3.Normalize(Vector3.Cross(pose.Up, pose.Forward));
        travel = pose.Forward * MathF.Cos(groupYaw) - across * MathF.Sin(groupYaw);
        across = Vector3.Cross(pose.Up, travel);
        at = pose.WorldFoot + across * life.Info.OX - pose.Up * life.Info.OY + travel * life.Info.OZ;
    }

    /// <summary>
    /// Returns false when the stories are not set up, when either index is out of range (the uint
    /// casts also reject negatives), when the building's model has no residents, or when the state
    /// is unassigned or runs its own routine.
    /// </summary>
    bool TryGetTownStoryPurposeCore(int building, int figure, out TownStoryPurpose purpose)
    {
        EnsureTownMiniStories();
        purpose = default;
        if (_residentModels is null || (uint)building >= (uint)BrickRealTownPlan.Buildings.Length
            || !_residentModels.TryGetValue(BrickRealTownPlan.Buildings[building].Model, out var residents)
            || (uint)figure >= (uint)residents.Length) return false;
        // The key puts the building above bit 24 and the torso in the low 24 bits. For example,
        // building 3 with torso 5 gives 50331653.
        if (!_miniByKey.TryGetValue((long)building << 24 | (uint)residents[figure].Torso, out var state) || !state.Assigned || state.OwnRoutine) return false;
        var pose = MiniPose(state);
        purpose = new(state.Id, state.Story, BrickRealTownPlan.MiniStories[state.Story].Title, state.Stage,
            state.Action, state.At, MiniTarget(state, CurrentMiniStep(state).Target), state.Visible, pose.Progress);
        return true;
    }

    static TownMiniStoryStep CurrentMiniStep(MiniStoryState s) => BrickRealTownPlan.MiniStories[s.Story].Steps[s.Step];

    /// <summary>
    /// Returns the arc length along the route of the point nearest to `at`. Each segment is
    /// projected onto with the parameter clamped to 0..1, and the closest segment's parameter
    /// interpolates Along. Example: a route (0,0,0)→(4,0,0) with Along [0,4] and at (1,0,3) gives
    /// 1. Routes with fewer than two points return 0.
    /// </summary>
    static float ProjectMiniRoute(MiniStoryState s, Vector3 at)
    {
        float best = float.MaxValue, distance = 0;
        for (int i = 1; i < s.Route.Length; i++)
        {
            var delta = s.Route[i] - s.Route[i - 1];
            var length = delta.LengthSquared();
            // Segments of near-zero length use their start point, which avoids dividing by zero.
            var amount = length > 0.00000001f ? Math.Clamp(Vector3.Dot(at - s.Route[i - 1], delta) / length, 0, 1) : 0;
            var distanceSquared = Vector3.DistanceSquared(at, s.Route[i - 1] + delta * amount);
            // The strict comparison keeps the earlier segment on a tie.
            if (distanceSquared < best) { best = distanceSquared; distance = s.Along[i - 1] + (s.Along[i] - s.Along[i - 1]) * amount; }
        }
        return distance;
    }

    /// <summary>
    /// Finds the first segment whose end distance reaches `distance`, or the last segment for
    /// anything beyond the route. The parameter is clamped, so out-of-range distances snap to the
    /// route's ends. Example: Along [0,3,5] with distance 4 gives the midpoint of the second
    /// segment. With fewer than two points it returns Home and a zero direction.
    /// </summary>
    static Vector3 MiniRoutePoint(MiniStoryState s, float distance, out Vector3 direction)
    {
        direction = Vector3.Zero;
        for (int i = 1; i < s.Route.Length; i++)
        {
            if (distance > s.Along[i] && i < s.Route.Length - 1) continue;
            var segment = s.Along[i] - s.Along[i - 1];
            var delta = s.Route[i] - s.Route[i - 1];
            // Segments shorter than .001 leave the direction at zero rather than normalizing a
            // tiny vector.
            if (segment > .001f) direction = Vector3.Normalize(delta);
            return Vector3.Lerp(s.Route[i - 1], s.Route[i], segment > .001f ? Math.Clamp((distance - s.Along[i - 1]) / segment, 0, 1) : 0);
        }
        return s.Home;
    }

    bool RequestMiniConcert(LifeActor musician, float seconds, out int dancers)
    {
        dancers = 0;
        if (PartWorld is null) return false;
        EnsureTownMiniStories();
        // Only a story-owned musician whose (Building, Vehicle) maps to a Music story can take a
        // request. All others get false.
        if (!musician.StoryOwned || !_miniLifeStories.TryGetValue((musician.Building, musician.Vehicle), out var state)
            || BrickRealTownPlan.MiniStories[state.Story].Activity != TownMiniStoryActivity.Music) return false;
        // Non-authoritative worlds and non-positive or non-finite durations report success but
        // register nothing, so dancers stays 0.
        if (!TownStoriesAuthoritative || !float.IsFinite(seconds) || seconds <= 0) return true;
        var request = _miniConcertRequest;
        // A request for the same state keeps its original length and expiry. Only a different
        // state replaces it, with the length clamped to .1–20 s and an expiry 64 s later.
        if (request is null || !ReferenceEquals(request.State, state))
            _miniConcertRequest = request = new() { State = state, Seconds = Math.Clamp(seconds, .1f, 20f), Expires = _miniSeconds + 64 };
        // The request starts at once only if the musician is already playing and the current step
        // has at least the requested time left. Otherwise UpdateMiniConcerts starts it once the
        // schedule allows.
        if (!request.Playing && state.Action == TownStoryAction.PlayMusic && state.Due - _miniSeconds >= request.Seconds) StartRequestedMiniConcert(request);
        dancers = request.Dancers;
        return true;
    }

    /// <summary>
    /// Must follow the remaining-time check. Until ends the request within the current play
    /// station, and the dancer count comes from StartTownMusicDancers for the musician's life.
    /// </summary>
    void StartRequestedMiniConcert(MiniConcertRequest request)
    {
        request.Playing = true;
        request.Until = _miniSeconds + request.Seconds;
        _miniRequestedMusicPlaying = true;
        request.Dancers = StartTownMusicDancers(request.State.Life, request.Seconds);
    }

    void UpdateMiniConcerts()
    {
        // Both the event list and the playing flag are rebuilt from scratch on each call, so they
        // reflect only the current clock.
        _miniConcerts.Clear();
        _miniRequestedMusicPlaying = false;
        if (_miniConcertRequest is { } request && _miniSeconds >= request.Expires) _miniConcertRequest = null;
        foreach (var s in _miniMusicians)
        {
            if (IsRealTownPartRemoved(s.Id.Building, s.Id.Torso)) continue;
            if (s.Life?.Out == false || (s.Capabilities & TownMiniStoryCapability.Music) == 0
                || BrickRealTownPlan.MiniStories[s.Story].Activity != TownMiniStoryActivity.Music) continue;
            var key = MiniCellKey(s.Home);
            // The phase is the hash remainder mod 4400 divided by 100, giving an offset of 0 to
            // 43.99 s. A remainder of 1234 gives 12.34 s. Musicians sharing a home cell share a
            // schedule, while other cells run out of step.
            var phase = MiniHash(key, Seed, 711) % 4400 / 100.0;
            var time = _miniSeconds + phase;
            const int First = 0, Bow = 1, Break = 2, Second = 3;
            // Cycle of 44 s: 0–20 play, 20–24 bow, 24–36 break, 36–44 second part. For example,
            // time 100 gives episode 12, round 2 and the play station, so started is the clock
            // minus 12.
            var episode = time % 44;
            var round = (long)(time / 44);
            var station = episode < 20 ? First : episode < 24 ? Bow : episode < 36 ? Break : Second;
            var started = _miniSeconds - episode + station switch { First => 0, Bow => 20, Break => 24, _ => 36 };
            s.Stage = station switch { First => TownStoryStage.Performance, Bow => TownStoryStage.Bow, Break => TownStoryStage.Break, _ => TownStoryStage.Going };
            s.Action = station switch { First => TownStoryAction.PlayMusic, Bow => TownStoryAction.Bow, Break => TownStoryAction.Rest, _ => TownStoryAction.Wave };
            s.Started = started;
            // Each station's length matches the bounds above (20, 4 and 8 s), except Break, which
            // takes 12 s, so Due may not line up with the next
            // station.
            s.Due = started + (station switch { First => 20, Bow => 4, Break => 12, _ => 8 });
            s.Visible = true;
            MiniConcertProp(s, station, started);
            // A request that is already playing stays alive only during the play station and
            // before Until. Leaving that station or passing Until clears it. A pending request
            // starts only in the play station with enough time left.
            if (_miniConcertRequest is { } requested && ReferenceEquals(requested.State, s))
            {
                if (requested.Playing)
                {
                    if (station == First && _miniSeconds < requested.Until) _miniRequestedMusicPlaying = true;
                    else _miniConcertRequest = null;
                }
                else if (station == First && s.Due - _miniSeconds >= requested.Seconds) StartRequestedMiniConcert(requested);
            }
            // The life flag value is chosen per station: 2 in the second part, 8 while playing, 0
            // otherwise.
            if (s.Life is not null) s.Life.Flags = station == Second ? 2 : station == First ? 8 : 0;
            // Only one event is kept per home cell, taken from the first musician seen there.
            bool known = false;
            foreach (var existing in _miniConcerts)
                if (existing.Session == key) { known = true; break; }
            // The first argument counts stations across rounds. Round 2 in Break gives 10. The
            // boolean marks the play station.
            if (!known) _miniConcerts.Add(new(round * 4 + station, key, 0, s.Home, station == 0, started));
        }
    }

    /// <summary>
    /// Drives only the first prop named "instrument". During Break it is put down over 2 s. During
    /// the second part it is picked up over 4 s. In any other station it snaps back into the hand
    /// and leaves the loose set. A refused Begin simply returns, and the next update tries again.
    /// </summary>
    void MiniConcertProp(MiniStoryState state, int part, double began)
    {
        if (!_miniProps.TryGetValue(state.Id.Key, out var props)) return;
        for (int i = 0; i < state.Props.Length; i++)
        {
            if (state.Props[i].Name != "instrument") continue;
            var instrument = props[i];
            if (part == 2)
            {
                if (instrument.Phase == TownStoryPropPhase.Held)
                {
                    if (!BeginMiniProp(state, new(TownMiniStoryPrimitive.PlaceProp, TownStoryAction.Carry, TownMiniStoryTarget.Station, 2f, "instrument"))) return;
                    // Overwrites the timing that BeginMiniProp took from the step, so the
                    // animation follows the concert schedule.
                    instrument.Started = began;
                    instrument.Ends = began + 2f;
                }
                if (instrument.Phase == TownStoryPropPhase.Placing && _miniSeconds >= instrument.Ends)
                    FinishMiniProp(state, new(TownMiniStoryPrimitive.Work, TownStoryAction.Carry, TownMiniStoryTarget.Station, 0f, "instrument"));
            }
            else if (part == 3)
            {
                if (instrument.Phase == TownStoryPropPhase.Placed)
                {
                    if (!BeginMiniProp(state, new(TownMiniStoryPrimitive.FetchProp, TownStoryAction.Carry, TownMiniStoryTarget.Station, 4f, "instrument"))) return;
                    instrument.Started = began;
                    instrument.Ends = began + 4f;
                }
                if (instrument.Phase == TownStoryPropPhase.Fetching && _miniSeconds >= instrument.Ends)
                    FinishMiniProp(state, new(TownMiniStoryPrimitive.Work, TownStoryAction.Carry, TownMiniStoryTarget.Station, 0f, "instrument"));
            }
            else if (instrument.Phase is TownStoryPropPhase.Fetching or TownStoryPropPhase.Placed)
            {
                instrument.Phase = TownStoryPropPhase.Held;
                _miniLooseProps.Remove(instrument);
            }
            return;
        }
    }

    /// <summary>Captures at most one nearby performance per view.</summary>
    public void CaptureTownStoryMusic(ReadOnlySpan<Vector3> viewers, List<TownStoryMusicEvent> output)
    {
        ArgumentNullException.ThrowIfNull(output);
        output.Clear();
        // Handles at most four viewers. Each takes the nearest concert within 32 units (1024
        // squared), and the first found wins a tie.
        for (int viewer = 0; viewer < viewers.Length && viewer < 4; viewer++)
        {
            float best = 1024f;
            TownStoryMusicEvent? selected = null;
            foreach (var evt in _miniConcerts)
            {
                var distance = Vector3.DistanceSquared(viewers[viewer], evt.Position);
                if (distance >= best) continue;
                selected = evt;
                best = distance;
            }
            if (selected is { } e)
            {
                bool known = false;
                // Events are deduplicated by Session, which UpdateMiniConcerts fills with the cell
                // key, so viewers near the same concert yield one event.
                foreach (var existing in output) if (existing.Session == e.Session) { known = true; break; }
                if (!known) output.Add(e);
            }
        }
    }

    public IReadOnlyList<TownStoryPropSource> TownStoryPropSources { get { EnsureTownMiniStories(); return _miniPropSources; } }

    /// <summary>
    /// Each declared prop starts Held at the figure's home. Figures that run their own routine get
    /// no prop sources.
    /// </summary>
    void RegisterMiniProps(MiniStoryState state)
    {
        if (state.Props.Length == 0) return;
        var props = new MiniProp[state.Props.Length];
        for (int i = 0; i < props.Length; i++)
        {
            props[i] = new() { Owner = state, Index = i, Phase = TownStoryPropPhase.Held, Anchor = state.Home };
            if (!state.OwnRoutine) _miniPropSources.Add(new(state.Id, i, state.Props[i].Instances));
        }
        _miniProps.Add(state.Id.Key, props);
    }

    static int MiniPropIndex(MiniStoryState state, string name)
    {
        // Returns the first prop with that name, or -1.
        for (int i = 0; i < state.Props.Length; i++) if (state.Props[i].Name == name) return i;
        return -1;
    }

    /// <summary>
    /// Reports whether a step may start. Steps without a prop always succeed, HandOff is always
    /// refused, and Work needs the prop in hand. PlaceProp succeeds at once on an already-placed
    /// prop and otherwise needs it Held.
    /// </summary>
    bool BeginMiniProp(MiniStoryState state, TownMiniStoryStep step)
    {
        if (step.Prop.Length == 0) return true;
        if (!_miniProps.TryGetValue(state.Id.Key, out var props)) return false;
        int index = MiniPropIndex(state, step.Prop);
        if (index < 0) return false;
        var prop = props[index];
        if (step.Kind == TownMiniStoryPrimitive.HandOff) return false;
        if (step.Kind == TownMiniStoryPrimitive.PlaceProp)
        {
            if (prop.Phase == TownStoryPropPhase.Placed) return true;
            if (prop.Phase != TownStoryPropPhase.Held) return false;
            // GroundOffset X is sideways and Y is forward in the figure's frame. A missing forward
            // falls back to +Z.
            var forward = state.Forward.LengthSquared() > .1f ? state.Forward : Vector3.UnitZ;
            var local = state.Props[index].GroundOffset;
            var pivot = state.At + Vector3.Cross(Vector3.UnitY, forward) * local.X + forward * local.Y;
            // Props without a ground footprint still use a .15 half-size square to search for
            // support.
            var clearance = new Vector2(.15f);
            float height = 0;
            if (state.Props[index].GroundSize.X > 0)
            {
                // Footprint placement is retried at most every .5 s, so repeated failures do not
                // rerun the geometry tests on every update.
                if (_miniSeconds < prop.PlacementRetryAt) return false;
                prop.PlacementRetryAt = _miniSeconds + .5;
                clearance = new(state.Props[index].GroundSize.X * .5f, state.Props[index].GroundSize.Z * .5f);
                height = state.Props[index].GroundSize.Y;
                // Buildings turned an odd number of quarter turns swap the footprint's X and Z
                // half-sizes.
                if ((BrickRealTownPlan.Buildings[state.Id.Building].QuarterTurns & 1) != 0) clearance = new(clearance.Y, clearance.X);
                bool free = false;
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    // Attempts 0–3 mirror the offset as (+,+), (−,+), (+,−) and (−,−) on the side
                    // and forward axes.
                    float sideSign = (attempt & 1) == 0 ? 1 : -1, forwardSign = (attempt & 2) == 0 ? 1 : -1;
                    pivot = state.At + Vector3.Cross(Vector3.UnitY, forward) * (local.X * sideSign)
                        + forward * (local.Y * forwardSign);
                    var sMin = pivot - new Vector3(clearance.X, 0, clearance.Y);
                    var sMax = pivot + new Vector3(clearance.X, height, clearance.Y);
                    var wall = Vector2.Abs(new Vector2(state.At.X - pivot.X, state.At.Z - pivot.Z)) - clearance;
                    // Positions whose footprint comes within .4 of the figure's own position on
                    // both axes are skipped.
                    if (wall.X < 0.4f && wall.Y < 0.4f) continue;
                    // A position is accepted within 1.5 units of the figure if its box, lifted
                    // .015 off the floor, overlaps no geometry.
                    if (Vector3.DistanceSquared(pivot, state.At) <= 2.25f && !OverlapsPartGeometry(sMin + Vector3.UnitY * .015f, sMax)) { free = true; break; }
                }
                if (!free) return false;
            }
            var min = new Vector2(pivot.X - clearance.X, pivot.Z - clearance.Y);
            var max = new Vector2(pivot.X + clearance.X, pivot.Z + clearance.Y);
            // Support is searched from .3 above the feet down to PropFloorDrop plus .05 below
            // them. The higher of the town and brick results wins.
            float? support = RealTownSupportHeight(min, max, state.At.Y + .3f, state.At.Y - state.PropFloorDrop - .05f);
            var bricked = PartWorld?.SupportHeight(min, max, state.At.Y + .3f, state.At.Y - state.PropFloorDrop - .05f);
            var y = MathF.Max(support ?? float.NegativeInfinity, bricked ?? float.NegativeInfinity);
            // Placement is refused when no support is found or when the support lies further than
            // PropFloorDrop from the feet.
            if (!float.IsFinite(y) || MathF.Abs(y - state.At.Y) > state.PropFloorDrop) return false;
            // Requires the prop's full height above the support to be free.
            if (height > 0 && OverlapsPartGeometry(new(min.X, y + .015f, min.Y), new(max.X, y + height + .01f, max.Y))) return false;
            prop.PlacementRetryAt = 0;
            // The anchor sits .01 above the support. The prop becomes loose as soon as placing
            // begins.
            prop.Anchor = new(pivot.X, y + .01f, pivot.Z);
            prop.Phase = TownStoryPropPhase.Placing;
            _miniLooseProps.Add(prop);
        }
        else if (step.Kind == TownMiniStoryPrimitive.FetchProp)
        {
            if (prop.Phase == TownStoryPropPhase.Placed)
            {
                // A placed prop can be fetched only within 1.5 units. A prop already Held passes
                // unchanged.
                if (Vector3.DistanceSquared(state.At, prop.Anchor) > 2.25f) return false;
                prop.Phase = TownStoryPropPhase.Fetching;
            }
            else if (prop.Phase != TownStoryPropPhase.Held) return false;
        }
        else if (step.Kind == TownMiniStoryPrimitive.Work && prop.Phase != TownStoryPropPhase.Held) return false;
        // Timing comes from the state's current step, and MiniPropPose turns it into progress.
        prop.Started = state.Started;
        prop.Ends = state.Due;
        return true;
    }

    /// <summary>
    /// Completes the transition BeginMiniProp started. Placing becomes Placed and stays loose,
    /// Fetching becomes Held and leaves the loose set, and any other phase is untouched.
    /// </summary>
    void FinishMiniProp(MiniStoryState state, TownMiniStoryStep step)
    {
        if (step.Prop.Length == 0 || !_miniProps.TryGetValue(state.Id.Key, out var props)) return;
        int index = MiniPropIndex(state, step.Prop);
        if (index < 0) return;
        var prop = props[index];
        if (prop.Phase == TownStoryPropPhase.Placing) { prop.Phase = TownStoryPropPhase.Placed; return; }
        if (prop.Phase == TownStoryPropPhase.Fetching)
        {
            prop.Phase = TownStoryPropPhase.Held;
            _miniLooseProps.Remove(prop);
        }
    }

    /// <summary>
    /// Progress is shown only while placing or fetching, for example Started 5, Ends 7 and clock 6
    /// give .5. Every other phase reports 1.
    /// </summary>
    TownStoryPropPose MiniPropPose(MiniProp prop) => new(prop.Owner.Id.Key, prop.Index, prop.Phase, prop.Anchor, Vector3.Zero,
        Vector3.UnitY, prop.Phase is TownStoryPropPhase.Placing or TownStoryPropPhase.Fetching
            ? Math.Clamp((float)((_miniSeconds - prop.Started) / Math.Max(.001, prop.Ends - prop.Started)), 0, 1) : 1, -1);

    /// <summary>Returns the nearest loose props per view, at most sixteen each.</summary>
    public void CaptureTownStoryProps(ReadOnlySpan<Vector3> viewers, List<TownStoryPropPose> output, int maxPerView = 16)
    {
        ArgumentNullException.ThrowIfNull(output);
        output.Clear();
        EnsureTownMiniStories();
        // The replica limit is the clamped per-view cap times the number of views, which is capped
        // by MaximumTownStoryViews. No viewers gives a limit of 0.
        int limit = Math.Clamp(maxPerView, 1, 16) * Math.Min(MaximumTownStoryViews, viewers.Length);
        if (!TownStoriesAuthoritative)
        {
            foreach (var pose in _miniReplicaProps)
            {
                if (output.Count == limit) break;
                output.Add(pose);
            }
            return;
        }
        _miniCapturedProps.Clear();
        const int Range = 110;
        for (int viewer = 0; viewer < viewers.Length && viewer < 4; viewer++)
        {
            var picks = _miniPropPicks[viewer];
            picks.Clear();
            foreach (var prop in _miniLooseProps)
            {
                if (IsRealTownPartRemoved(prop.Owner.Id.Building, prop.Owner.Id.Torso)) continue;
                var distance = Vector3.DistanceSquared(prop.Anchor, viewers[viewer]);
                if (distance >= Range * Range) continue;
                // Priorities are negated so that Dequeue drops the farthest prop, keeping the
                // nearest capped count within 110 units. At equal distance the higher key and
                // index are dropped first.
                picks.Enqueue(prop, (-distance, -prop.Owner.Id.Key, -prop.Index));
                if (picks.Count > Math.Clamp(maxPerView, 1, 16)) picks.Dequeue();
            }
            // Props are emitted farthest first, and a prop seen by several viewers is added only
            // once.
            while (picks.TryDequeue(out var prop, out _))
                if (_miniCapturedProps.Add((prop.Owner.Id.Key, prop.Index))) output.Add(MiniPropPose(prop));
        }
    }

    /// <summary>
    /// Only Sitter-role figures bind. The nearest seat or bench spot within 1.5 units horizontally
    /// and 1.4 vertically is chosen. When none qualifies, SeatSpot keeps its previous value.
    /// </summary>
    void BindMiniStationSeat(MiniStoryState state)
    {
        if (state.Life?.Info.Role != TownLifeRole.Sitter) return;
        EnsureRealTownSpots();
        var best = 2.25f;
        for (int i = 0; i < _townSpots.Count; i++)
        {
            var spot = _townSpots[i];
            if (spot.Kind is not "seat" and not "bench" || Math.Abs(spot.At.Y - state.At.Y) > 1.4f) continue;
            var distance = Vector2.DistanceSquared(new(spot.At.X, spot.At.Z), new(state.At.X, state.At.Z));
            if (distance >= best) continue;
            best = distance;
            state.SeatSpot = i;
            state.Capabilities |= TownMiniStoryCapability.Seat;
        }
        if (state.SeatSpot >= 0)
        {
            if (!_miniStationSeats.TryGetValue(state.SeatSpot, out var group)) _miniStationSeats[state.SeatSpot] = group = [];
            group.Add(state);
        }
    }

    /// <summary>
    /// A seat counts as occupied when any visible, unhidden, not-removed member of its group stands
    /// within 1.5 units of it horizontally.
    /// </summary>
    bool MiniStationSeatOccupied(int spot)
    {
        EnsureTownMiniStories();
        if (!_miniStationSeats.TryGetValue(spot, out var group)) return false;
        foreach (var other in group)
        {
            if (!other.Visible || other.Life?.Hidden == true || IsRealTownPartRemoved(other.Id.Building, other.Id.Torso)) continue;
            if (Vector2.DistanceSquared(new(other.At.X, other.At.Z), new(_townSpots[spot].At.X, _townSpots[spot].At.Z)) < 2.25f) return true;
        }
        return false;
    }

    bool MiniSeatOccupied(RideState ride, int train, int car, int seat)
    {
        // Scans every NPC seat binding, comparing rides by reference.
        foreach (var other in _miniNpcSeats.Values)
            if (ReferenceEquals(other.Ride, ride) && other.Train == train && other.Car == car && other.Seat == seat) return true;
        return false;
    }

    /// <summary>Binds the nearest ride entrance that still has a free seat.</summary>
    void BindMiniRide(MiniStoryState state)
    {
        // Figures that cannot sit, Sitter-role figures, and hip heights outside .30–3 are left
        // unbound.
        if (!state.Source.CanSit || state.Life?.Info.Role == TownLifeRole.Sitter
            || state.RideHipHeight < .30f || state.RideHipHeight > 3f) return;
        EnsureRealTownRides();
        // The search starts from the route's end, or from At when there is no usable route.
        var start = state.Route.Length > 1 ? state.Route[^1] : state.At;
        var best = 64f;
        var needsRoute = state.Route.Length < 2;
        foreach (var ride in _rides)
        {
            // An entrance must be within 1.2 units vertically and 8 units in distance (64
            // squared), and have at least one untaken seat.
            if (ride.Entrance is not { } entrance || MathF.Abs(entrance.Y - start.Y) > 1.2f) continue;
            var distance = Vector3.DistanceSquared(entrance, start);
            if (distance >= best) continue;
            bool free = false;
            foreach (var row in ride.Ride.Trains) foreach (var car in row) foreach (var seat in car.Seats) if (!seat.Taken) free = true;
            if (!free) continue;
            best = distance;
            state.RideBuilding = ride.Building;
            state.Capabilities |= TownMiniStoryCapability.Ride;
            // A closer ride overwrites the earlier binding, including the two-point route built
            // for figures that had none.
            if (needsRoute)
            {
                state.Route = [start, entrance];
                state.Along = [0, Vector3.Distance(start, entrance)];
                state.Capabilities |= TownMiniStoryCapability.LocalRoute;
            }
        }
    }

    /// <summary>Adds the figure to its ride's queue once.</summary>
    void JoinMiniQueue(MiniStoryState state)
    {
        if (state.RideBuilding < 0) return;
        if (!_miniQueues.TryGetValue(state.RideBuilding, out var queue)) _miniQueues[state.RideBuilding] = queue = [];
        // A figure that joins again keeps its original place, so its index in the list is its
        // rank.
        if (!queue.Contains(state.Id.Key)) queue.Add(state.Id.Key);
    }

    /// <summary>Spaces queued figures back from the entrance along the route's final direction.</summary>
    Vector3 MiniQueueSpot(MiniStoryState state)
    {
        if (_rides.Find(r => r.Building == state.RideBuilding)?.Entrance is not { } start) return state.Home;
        // A figure missing from the queue is treated as rank 0.
        var rank = _miniQueues.TryGetValue(state.RideBuilding, out var queue) ? Math.Max(0, queue.IndexOf(state.Id.Key)) : 0;
        var back = state.Route.Length > 1 ? state.Route[^1] : state.Home;
        var off = back - start; off.Y = 0;
        // When the route ends on the entrance, the previous route point gives the direction. With
        // no usable direction, +Z is used.
        if (off.LengthSquared() <= .01f && state.Route.Length > 1) { var previous = state.Route[^2] - start; previous.Y = 0; off = previous; }
        off = off.LengthSquared() > .01f ? Vector3.Normalize(off) : Vector3.UnitZ;
        // Spacing starts .6 from the entrance and adds .85 per rank, so rank 2 stands 2.3 units
        // back.
        return start + off * (.6f + rank * .85f);
    }
}
