/*
 * Drives the townsfolk who follow a scripted goal, such as walking a route with stops, circling a
 * loop, skiing, standing at a spot, queueing, or minding a ball or a dog. PlaceLifeGoalsAtStart
 * matches each walker or loiterer to a goal through its building's model and its Vehicle index,
 * and builds a LifeGoalState for it. It then links twin bodies and dog owners, and puts every
 * state at a staggered starting point. Each frame, UpdateLifeGoals first applies waking hours and
 * then steps the state by its goal kind. Routes are polylines in metres, and a state's S is its
 * distance along the route; GoalPoint turns S into a position and a heading, and PlaceGoal moves
 * the shown body there.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValteTor.Core;
public sealed partial class World : IBlockSink
{
    /// <summary>
    /// Runs four passes over _life in a fixed order. Twins and dogs can only be linked once every
    /// ordinary goal has a state in _lifeGoalOf, and each start position needs those links and the
    /// full _lifeGoals list.
    /// </summary>
    private void PlaceLifeGoalsAtStart()
    {
        BrickRealTownPlan.Building[] areas = BrickRealTownPlan.Buildings;
        foreach (LifeActor actor in _life)
            if (actor.Info.Role == TownLifeRole.Walker || actor.Info.Role == TownLifeRole.Loiterer)
            {
                // The goal table is indexed by the position of the building's model in
                // LifeGoalModels, and each actor picks its row by its Vehicle number.
                int m = Array.IndexOf(BrickRealTownPlan.LifeGoalModels, areas[actor.Building].Model);
                // An actor with no goal for its model or index is hidden for good and gets no
                // state.
                if (m < 0 || actor.Vehicle >= BrickRealTownPlan.LifeGoals[m].Length)
                {
                    actor.Hidden = true;
                    continue;
                }
                TownLifeGoal goal = BrickRealTownPlan.LifeGoals[m][actor.Vehicle];
                // A twin has no state of its own here; the second pass attaches it to its
                // partner's state.
                if (goal.Kind == "twin")
                    continue;
                // Mover is true only for walk and loop goals.
                LifeGoalState state = new() { Goal = goal, Body = actor, Model = m, Mover = goal.Kind is "walk" or "loop" };
                BuildGoalRoute(state);
                _lifeGoals.Add(state);
                _lifeGoalOf[actor] = state;
                int serial = actor.Index;
                // The hours are fractions of a day. With a hash in 0..1, a walker wakes between
                // 0.22 and 0.29 and goes to bed between 0.78 and 0.88, each varied by its Index.
                actor.Wake = 0.22f + 0.07f * LifeHash(serial * 7 + 11);
                actor.Bed = 0.78f + 0.1f * LifeHash(serial * 7 + 12);
                // Bed 1.15 runs 0.15 of a day past midnight, and UpdateGoalHours reads any Bed
                // above 1 that way.
                if (serial % 7 == 3)             // some stay up past midnight
                    actor.Bed = 1.15f;
                // The museum staff are on duty all day.
                if (areas[actor.Building].Model == "wijk-museum-leven")
                {
                    // Wake 0 and Bed 2 cover every clock value in 0..1, so these actors are never
                    // sent in.
                    actor.Wake = 0f;
                    actor.Bed = 2f;
                }
                // An explicit goal speed wins. Otherwise the speed comes from the kind and
                // activity, in metres per second: for a plain walker, 0.8 if old, 1.15 if a kid,
                // or else between 1 and 1.3 from the hash.
                state.Speed = goal.Speed > 0f ? goal.Speed
                    : goal.Kind switch
                    {
                        "ski" => 6f,
                        "loop" when goal.Activity == "cycle" => 4.2f,
                        "loop" when goal.Activity == "jog" => 2.6f,
                        "loop" when goal.Activity == "skate" => 2.2f,
                        _ => actor.Info.Old ? 0.8f : actor.Info.Kid ? 1.15f
                            : 1f + 0.3f * LifeHash(serial * 5 + 3),
                    };
            }
        // A twin's body joins its partner's goal.
        foreach (LifeActor actor in _life)
            if (actor.Info.Role == TownLifeRole.Walker || actor.Info.Role == TownLifeRole.Loiterer)
            {
                int m = Array.IndexOf(BrickRealTownPlan.LifeGoalModels, areas[actor.Building].Model);
                if (m < 0 || actor.Vehicle >= BrickRealTownPlan.LifeGoals[m].Length)
                    continue;
                TownLifeGoal goal = BrickRealTownPlan.LifeGoals[m][actor.Vehicle];
                if (goal.Kind != "twin")
                    continue;
                // A twin body stays hidden until its partner's update chooses to show it as the
                // alternate body.
                actor.Hidden = true;
                // If the partner has no state, for example because it is a twin itself or has no
                // goal, this twin stays hidden with no state mapped.
                LifeActor other = GoalActor(m, goal.Partner);
                if (other != null && _lifeGoalOf.TryGetValue(other, out LifeGoalState otherState))
                {
                    otherState.Alt = actor;
                    _lifeGoalOf[actor] = otherState;
                }
            }
        // The dog's Owner is the partner actor found by GoalActor, and it stays null when the
        // partner index is negative or unmatched.
        foreach (LifeActor actor in _life)
            if (actor.Info.Role == TownLifeRole.Walker || actor.Info.Role == TownLifeRole.Loiterer)
            {
                int m = Array.IndexOf(BrickRealTownPlan.LifeGoalModels, areas[actor.Building].Model);
                if (m < 0 || actor.Vehicle >= BrickRealTownPlan.LifeGoals[m].Length)
                    continue;
                TownLifeGoal goal = BrickRealTownPlan.LifeGoals[m][actor.Vehicle];
                if (goal.Kind == "dog" && _lifeGoalOf.TryGetValue(actor, out LifeGoalState dogState))
                    dogState.Owner = GoalActor(m, goal.Partner);
            }
        // Start positions come last, because ball goals search the finished _lifeGoals list for
        // their group's spot.
        foreach (LifeGoalState state in _lifeGoals)
            PlaceGoalAtStart(state);
    }
    /// <summary>
    /// Returns the first actor in _life order whose Vehicle is v and whose building has model m.
    /// When several buildings share a model, the earliest actor wins.
    /// </summary>
    private LifeActor GoalActor(int m, int v)
    {
        if (v < 0)
            return null;
        string placeModel = BrickRealTownPlan.LifeGoalModels[m];
        var buildings = BrickRealTownPlan.Buildings;
        foreach (LifeActor actor in _life)
            if (actor.Vehicle == v && buildings[actor.Building].Model == placeModel)
                return actor;
        return null;
    }
    /// <summary>
    /// Reads the route as flat x, y, z triples relative to the town origin in X and Z only. Any
    /// trailing one or two floats are ignored.
    /// </summary>
    private static void BuildGoalRoute(LifeGoalState state)
    {
        float[] route = state.Goal.Route ?? Array.Empty<float>();
        int n = route.Length / 3;
        // The points array always has at least one entry, so later code can read Points[0] and
        // Along[^1].
        state.Points = new Vector3[Math.Max(1, n)];
        state.Along = new float[state.Points.Length];
        for (int i = 0; i < n; i++)
            state.Points[i] = new Vector3(BrickRealTownPlan.OriginX + route[i * 3], route[i * 3 + 1],
                BrickRealTownPlan.OriginZ + route[i * 3 + 2]);
        // With no route at all, the goal stands at the town origin at height 41.
        if (n == 0)
            state.Points[0] = new(BrickRealTownPlan.OriginX, 41f, BrickRealTownPlan.OriginZ);
        bool loop = state.Goal.Kind is "loop" or "exhibit";
        // Along[i] is the running distance to point i. For points (0,0,0), (3,0,4) and (3,0,0) it
        // is 0, 5 and 9.
        for (int i = 1; i < state.Points.Length; i++)
            state.Along[i] = state.Along[i - 1] + Vector3.Distance(state.Points[i - 1], state.Points[i]);
        // A loop or exhibit adds its closing segment back to the first point, which gives a Length
        // of 12 in the example above; other kinds end at the last point.
        state.Length = state.Along[^1] + (loop && n > 1 ? Vector3.Distance(state.Points[^1], state.Points[0]) : 0f);
    }
    /// <summary>A point and heading s metres along the route. A loop comes
    /// round on itself; any other route stops at both ends.</summary>
    private static Vector3 GoalPoint(LifeGoalState state, float s, out float heading)
    {
        Vector3[] route = state.Points;
        int n = route.Length;
        heading = 0f;
        // A single-point route has no direction, so the heading stays 0.
        if (n == 1)
            return route[0];
        bool loop = state.Goal.Kind is "loop" or "exhibit";
        // A loop wraps S into 0..Length, including negative S, and any other kind is clamped to
        // the ends.
        if (loop)
        {
            s %= state.Length;
            if (s < 0f) s += state.Length;
        }
        else
            s = Math.Clamp(s, 0f, state.Length);
        // A negative result is read as the complement of the insertion index, so ~i - 1 is the
        // point that starts the segment containing s.
        int i = Mathx.BinarySearch(state.Along, s);
        if (i < 0) i = ~i - 1;
        i = Math.Clamp(i, 0, n - 1);
        Vector3 from = route[i];
        // On a loop the segment after the last point closes back to point 0. For Along 0, 5, 9 and
        // Length 12, an s of 10.5 gives i = 2, a segment of 3 and f = 0.5, which is halfway home.
        Vector3 to = loop ? route[(i + 1) % n] : route[Math.Min(i + 1, n - 1)];
        float segment = (i + 1 < n ? state.Along[i + 1] : state.Length) - state.Along[i];
        // Only an open route can reach i = n - 1 here, because s is clamped to Length. Stepping
        // back one segment gives f = 1, so the result is the end point with the last segment's
        // heading.
        if (i == n - 1 && !loop)                // at the last point, keep the last segment's heading
        {
            from = route[n - 2]; to = route[n - 1]; i = n - 2;
            segment = state.Along[n - 1] - state.Along[n - 2];
        }
        // Coincident points give a zero-length segment; f is forced to 0 so nothing is divided by
        // zero.
        float f = segment > 1e-4f ? Math.Clamp((s - state.Along[i]) / segment, 0f, 1f) : 0f;
        Vector3 direction = to - from;
        // A purely vertical segment leaves the heading at 0. Atan2(x, z) measures the heading from
        // +Z toward +X.
        if (direction.X * direction.X + direction.Z * direction.Z > 1e-8f)
            heading = MathF.Atan2(direction.X, direction.Z);
        return Vector3.Lerp(from, to, f);
    }
    /// <summary>
    /// Maps a route-point index to its distance: a negative index gives 0, and an index past the
    /// last point gives the full Length.
    /// </summary>
    private static float GoalAlong(LifeGoalState state, int k)
        => k >= 0 ? (k < state.Along.Length ? state.Along[k] : state.Length) : 0f;
    private void PlaceGoalAtStart(LifeGoalState state)
    {
        TownLifeGoal goal = state.Goal;
        LifeActor actor = state.Body;
        int serial = actor.Index;
        switch (goal.Kind)
        {
            case "walk":
                // A walker starts at home 25% of the time, heading out 40% of the time, and
                // heading back 35% of the time.
                float pick = LifeHash(serial * 13 + 21);
                if (pick < 0.25f)                // at home, base hidden
                {
                    state.Stage = 0;
                    state.Timer = 20f * LifeHash(serial * 13 + 22);
                    actor.Hidden = true;
                    state.Inside = true;
                    state.NextStop = FirstStopAhead(state);
                }
                else
                {
                    // Stage 1 walks outward and stage 4 walks home. The outward stage is Dir 1 and
                    // the homeward stage is Dir -1.
                    state.Stage = pick < 0.65f ? 1 : 4;
                    state.Dir = state.Stage == 1 ? 1 : -1;
                    state.S = state.Length * LifeHash(serial * 13 + 23);
                    // FirstStopAhead returns -1 while Dir is negative, so a walker placed on its
                    // way home makes no stops.
                    state.NextStop = FirstStopAhead(state);
                }
                break;
            case "loop":
            case "ski":
                // Already running, so a half-watched town is not all at the gates.
                state.Stage = 1;
                state.S = state.Length * LifeHash(serial * 13 + 24);
                break;
            case "bus":
                state.Stage = 3;
                // A bus goal starts on leg 0 at the first point, or on leg 2 at point 3, or at the
                // last point when the route is shorter.
                state.Leg = LifeHash(serial * 13 + 25) < 0.5f ? 0 : 2;
                actor.At = state.Points[state.Leg < 2 ? 0 : Math.Min(3, state.Points.Length - 1)];
                break;
            default:
                state.Stage = 3;
                actor.At = state.Points[0];
                break;
        }
        // PlaceGoal leaves At and Facing alone only for spot, queue, dog and ball kinds, so this
        // look direction stays in place only for those.
        if (!float.IsNaN(goal.LookX))
            actor.Facing = MathF.Atan2(BrickRealTownPlan.OriginX + goal.LookX - actor.At.X,
                BrickRealTownPlan.OriginZ + goal.LookZ - actor.At.Z);
        // NextSniff is counted down in metres walked and drives the dog, sweep and patrol pauses.
        state.NextSniff = 8f + 15f * LifeHash(serial * 13 + 26);
        PlaceGoal(state, 0f);
        if (goal.Kind == "ball")
        {
            // The ball starts at the feet of the group's first spot.
            LifeGoalState spot = FirstOfGroup(state);
            if (spot != null)
            {
                state.Holder = spot.Body;
                actor.At = BallFeet(spot.Body);
            }
        }
    }
    /// <summary>
    /// Returns the first stop, in array order, that lies beyond S, or -1 when moving homeward or
    /// when the goal has no stops. For stops at points 1 and 2 with Along 0, 5, 9 and S = 6, the
    /// result is index 1.
    /// </summary>
    private static int FirstStopAhead(LifeGoalState state)
    {
        var stops = state.Goal.Stops;
        if (stops == null)
            return -1;
        if (state.Dir > 0)
            for (int i = 0; i < stops.Length; i++)
                if (GoalAlong(state, stops[i]) > state.S + 0.01f)
                    return i;
        return -1;
    }
    /// <summary>
    /// Finds the first spot goal in the same group and model as the ball, skipping the ball's own
    /// state.
    /// </summary>
    private LifeGoalState FirstOfGroup(LifeGoalState ball)
    {
        foreach (LifeGoalState state in _lifeGoals)
            if (!ReferenceEquals(state, ball) && state.Goal.Group == ball.Goal.Group
                && state.Model == ball.Model && state.Goal.Kind == "spot")
                return state;
        return null;
    }
    /// <summary>
    /// The day argument can run past 1, so only its fractional part is used as the clock.
    /// </summary>
    private void UpdateLifeGoals(float dt, ReadOnlySpan<TownLifePerson> people, float day)
    {
        if (_lifeGoals.Count == 0)
            return;
        float clock = day - MathF.Floor(day);
        foreach (LifeGoalState state in _lifeGoals)
        {
            // While a story owns the body, only its hours are kept; the goal itself does not move.
            if (state.Body.StoryOwned)
            {
                // month holds Out from before the hours update, so a change made by
                // UpdateGoalHours can be detected.
                bool month = state.Body.Out;
                UpdateGoalHours(state, people, clock);
                // A mini that left for the story comes home when it ends,
                // whenever its hours otherwise let it back.
                if (month != state.Body.Out && _miniLifeStories.TryGetValue(
                    (state.Body.Building, state.Body.Vehicle), out MiniStoryState ministory))
                    state.Body.Hidden = !MiniShown(ministory);
                continue;
            }
            // A non-zero Watch on the shown body means a story is driving it this frame.
            if (state.Shown.Watch != 0)         // the story has their hands and feet
                continue;
            // When swap is set, SwapFriendsRandom is called both before and after this state's
            // update.
            bool swap = FriendsGoal(state);
            if (swap)
                SwapFriendsRandom();
            // Distance is measured from whichever body is on show.
            LifeActor room = state.Shown;
            // near is the squared horizontal distance to the closest person. With no people it
            // stays at MaxValue, and both close and Close are false.
            float near = float.MaxValue;
            foreach (TownLifePerson person in people)
                near = MathF.Min(near, Vector2.DistanceSquared(
                    new(person.Feet.X, person.Feet.Z), new(room.At.X, room.At.Z)));
            // Beyond 260 m, the walk, loop, exhibit and spot updates get an empty people span, so
            // nobody blocks or greets them. Bus, ball and queue always see everyone.
            bool close = near < 260f * 260f;
            state.Near = close;
            state.Close = near < 80f * 80f;
            UpdateGoalHours(state, people, clock);
            room.Wave = MathF.Max(0f, room.Wave - dt);
            room.Hop = MathF.Max(0f, room.Hop - dt);
            state.Greet = MathF.Max(0f, state.Greet - dt);
            switch (state.Goal.Kind)
            {
                case "walk":
                    UpdateGoalWalk(state, dt, close ? people : ReadOnlySpan<TownLifePerson>.Empty, clock);
                    break;
                case "loop":
                    UpdateGoalLoop(state, dt, close ? people : ReadOnlySpan<TownLifePerson>.Empty);
                    break;
                case "ski":
                    UpdateGoalSki(state, dt);
                    break;
                case "bus":
                    UpdateGoalBus(state, dt, people);
                    break;
                case "ball":
                    UpdateGoalBall(state, dt, people);
                    break;
                case "dog":
                    UpdateGoalDog(state, dt);
                    break;
                case "queue":
                    UpdateGoalQueue(state, dt, people);
                    break;
                case "exhibit":
                    UpdateGoalExhibit(state, dt, close ? people : ReadOnlySpan<TownLifePerson>.Empty, clock);
                    break;
                default:
                    UpdateGoalSpot(state, dt, close ? people : ReadOnlySpan<TownLifePerson>.Empty);
                    break;
            }
            // This runs after the kind update because the update can flip UsingAlt. The body not
            // on show is hidden and its flags are cleared.
            if (state.Alt != null)
            {
                LifeActor other = state.UsingAlt ? state.Body : state.Alt;
                other.Hidden = true;
                other.Flags = 0;
            }
            if (swap)
                SwapFriendsRandom();
        }
        // Meetings are handled once, after every state has been updated this frame.
        UpdateGoalMeetings(dt);
    }
    /// <summary>
    /// Sends someone inside outside their hours and back out within them,
    /// unless a person is close by. A walker comes out at the start of the route.
    /// </summary>
    private void UpdateGoalHours(LifeGoalState state, ReadOnlySpan<TownLifePerson> people, float day)
    {
        // The window is [Wake, Bed). A Bed above 1 also counts the hours after midnight: with Bed
        // 1.15, a clock of 0.1 is still inside the hours.
        LifeActor actor = state.Body;
        bool hours = day >= actor.Wake && day < actor.Bed
            // A bedtime past midnight also covers the small hours.
            || actor.Bed > 1f && day < actor.Bed - 1f;
        if (hours == actor.Out)
            return;
        // Anyone within 45 m of the shown body delays the switch in either direction, so nobody
        // vanishes or appears in view.
        foreach (TownLifePerson person in people)
            if (Vector3.DistanceSquared(person.Feet, state.Shown.At) < 45f * 45f)
                return;                         // someone is there: same rule as the rest
        actor.Out = hours;
        if (!hours)
        {
            state.Shown.Hidden = true;
            state.Inside = true;
            // Clearing Talk ends any conversation that GoalTalking would otherwise continue.
            state.Shown.Talk = 0f;              // broke off; the meeting frees its hand
            return;
        }
        // A non-walk goal reappears straight away at its place, with no door delay.
        if (state.Goal.Kind != "walk")          // staff are there from dawn
        {
            state.Inside = false;
            state.Shown.Hidden = false;
            return;
        }
        // A walker restarts at the door in stage 0, outward bound, and waits up to 5 seconds
        // before showing.
        state.Stage = 0;
        state.Timer = 5f * LifeHash(actor.Index * 3 + 1);
        state.S = 0f;
        state.Dir = 1;
        state.UsingAlt = false;                 // they come out as themselves
        state.NextStop = FirstStopAhead(state);
    }
    private bool GoalPersonAhead(LifeActor actor, float heading, ReadOnlySpan<TownLifePerson> people)
    {
        // The forward vector (sin, cos) matches the Atan2(x, z) headings used for routes.
        Vector2 ahead = new(MathF.Sin(heading), MathF.Cos(heading));
        foreach (TownLifePerson person in people)
        {
            Vector2 to = new(person.Feet.X - actor.At.X, person.Feet.Z - actor.At.Z);
            float along = Vector2.Dot(to, ahead);
            // A person counts when they are 0 to 1.3 m ahead, less than 0.75 m to either side,
            // measured by the cross product with the unit forward vector, and within 1.5 m in
            // height.
            if (along > 0f && along < 1.3f && MathF.Abs(to.X * ahead.Y - to.Y * ahead.X) < 0.75f
                && MathF.Abs(person.Feet.Y - actor.At.Y) < 1.5f)
                return true;
        }
        return false;
    }
    private static bool AnyoneClose(LifeActor actor, ReadOnlySpan<TownLifePerson> people)
    {
        foreach (TownLifePerson person in people)
            if ((person.Feet.X - actor.At.X) * (person.Feet.X - actor.At.X)
                + (person.Feet.Z - actor.At.Z) * (person.Feet.Z - actor.At.Z) <= 2.3f)
                return true;
        return false;
    }
    /// <summary>Someone ahead stops them for a few seconds before they give
    /// way; someone behind them, or beside them, is simply passed through.</summary>
    private bool BlockedByPerson(LifeGoalState state, LifeActor actor, float heading, ReadOnlySpan<TownLifePerson> people, float dt)
    {
        // Resetting Wait once the way is clear lets the next blockage wait the full 3 seconds
        // again.
        if (!GoalPersonAhead(actor, heading, people))
        {
            actor.Wait = 0f;
            return false;
        }
        if (actor.Wait < 3f)
        {
            // The first blocked frame starts a 1.4-second wave, and the actor gestures while it
            // runs down.
            if (actor.Wait == 0f)
                actor.Wave = 1.4f;
            actor.Wait += dt;
            if (actor.Wave > 0f)
                actor.Flags |= LifeActorFlags.Gesturing;
            return true;
        }
        // Stuck behind the same person for too long: go round, once.
        state.PassBy = 1.5f;
        return false;
    }
    /// <summary>Broken off by a town-wide meeting; while it lasts they face
    /// the person they are talking to and neither walk nor work.</summary>
    private static bool GoalTalking(LifeActor actor, float dt)
    {
        if (actor.Talk <= 0f)
            return false;
        actor.Talk = MathF.Max(0f, actor.Talk - dt);
        TurnToward(actor, actor.LookAt, dt, 4f);
        // This assignment replaces all flags, so nobody walks while talking.
        actor.Flags = actor.Wave > 0f ? LifeActorFlags.Gesturing : 0;
        return true;
    }
    /// <summary>
    /// Stages: 0 is behind the door, 2 is at a stop, 3 is at the far end, and 1 and 4 are walking
    /// outward and homeward. Any stage other than 0, 2 or 3 is handled as walking.
    /// </summary>
    private void UpdateGoalWalk(LifeGoalState state, float dt, ReadOnlySpan<TownLifePerson> people, float day)
    {
        TownLifeGoal goal = state.Goal;
        LifeActor body = state.Shown;
        body.Flags = 0;
        if (!state.Body.Out)
        {
            body.Hidden = true;
            return;
        }
        switch (state.Stage)
        {
            case 0:                             // behind the door
                body.Hidden = true;
                state.Inside = true;
                state.Timer -= dt;
                // A walker does not set out once a stop timed by the clock is within 0.02 of a day
                // of its time, or has already passed it.
                if (state.Timer <= 0f && !DayDone(goal, day))
                {
                    state.Stage = 1;
                    state.Dir = 1;
                    state.S = 0f;
                    state.UsingAlt = false;
                    state.Inside = false;
                    state.NextStop = FirstStopAhead(state);
                    // Shown depends on UsingAlt, so the body is read again after UsingAlt is
                    // reset.
                    body = state.Shown;
                    body.Hidden = false;
                    PlaceGoal(state, 0f);
                }
                break;
            case 2:                             // at the stop
            case 3:                             // reached the end, about to come back
                if (GoalTalking(body, dt))
                    break;
                // A stop without seconds or doings waits 0 and does nothing. The far end has
                // StopAt -1 and runs on the 8-second timer set when it arrived.
                float limit = state.StopAt >= 0 && goal.Seconds != null && state.StopAt < goal.Seconds.Length
                    ? goal.Seconds[state.StopAt] : 0f;
                string what = state.StopAt >= 0 && goal.Doings != null && state.StopAt < goal.Doings.Length
                    ? goal.Doings[state.StopAt] : "";
                // A negative limit is a clock time: with -0.75, the walker waits until the clock
                // reaches 0.75. The wait also ends in the small hours before Wake. A positive
                // limit counts Timer down.
                bool done = limit < 0f ? day >= -limit || day < body.Wake - 0.02f
                    : (state.Timer -= dt) <= 0f;
                if (what == "enter")            // in through the door and gone
                {
                    body.Hidden = true;
                    state.Inside = true;
                    if (!done)
                        break;
                    state.Inside = false;
                    // For a shop or vet with an alternate body, the other body comes back out and
                    // the walk continues under UsingAlt.
                    if (state.Alt != null && goal.Activity is "shop" or "vet")
                        state.UsingAlt = true;  // the caretaker at the desk
                    body = state.Shown;
                    body.Hidden = false;
                }
                else
                {
                    body.Hidden = false;
                    if (state.LookAt != default)
                        TurnToward(body, state.LookAt, dt, 3f);
                    // A delivery gestures for its last 1.4 seconds. A photo or tourist stop
                    // gestures 1.5 seconds out of every 5.
                    if (what == "deliver" && state.Timer < 1.4f)
                        body.Flags |= LifeActorFlags.Gesturing;
                    if (what == "look" && goal.Activity is "photo" or "tourist" && state.Timer % 5f < 1.5f)
                        body.Flags |= LifeActorFlags.Gesturing;
                    if (!done)
                        break;
                }
                // After the far end the walker turns for home. After an ordinary stop it carries
                // on in its current direction.
                if (state.Stage == 3)
                {
                    state.Stage = 4;
                    state.Dir = -1;
                }
                else
                    state.Stage = state.Dir > 0 ? 1 : 4;
                state.StopAt = -1;
                // Stops are only made outward; the homeward leg walks straight through them.
                state.NextStop = state.Dir > 0 ? NextStopAfter(state) : -1;
                break;
            default:
                if (GoalTalking(body, dt))
                    break;
                if (body.Pause > 0f)
                {
                    body.Pause -= dt;           // a delivery, a door at a stop
                    if (body.Wave > 0f)
                        body.Flags |= LifeActorFlags.Gesturing;
                    break;
                }
                if (AnyoneClose(body, people))
                {
                    // On the homeward leg the route heading is turned by half a turn, so "ahead"
                    // means the way they are really walking.
                    GoalPoint(state, state.S, out float current);
                    if (state.Dir < 0)
                        current += MathF.PI;
                    if (BlockedByPerson(state, body, current, people, dt))
                        break;
                }
                else
                    body.Wait = 0f;
                float step = state.Speed * dt;
                // S moves with Dir, while Walked only grows; Walked drives the bobbing and swaying
                // in PlaceGoal.
                state.S += state.Dir * step;
                state.Walked += step;
                // Reaching a stop is checked before reaching the end, so a stop placed at the
                // route's end uses its own seconds and look instead of the default 8 seconds.
                if (state.Dir > 0 && state.NextStop >= 0 && goal.Stops != null && state.NextStop < goal.Stops.Length
                    && state.S >= GoalAlong(state, goal.Stops[state.NextStop]))
                {
                    int made = state.NextStop;
                    state.S = GoalAlong(state, goal.Stops[made]);
                    state.StopAt = made;
                    // Timer uses the absolute value, so a clock-timed stop still gets a positive
                    // number. Without seconds it is 3.
                    state.Timer = goal.Seconds != null && made < goal.Seconds.Length ? MathF.Abs(goal.Seconds[made]) : 3f;
                    // Looks holds x, z pairs per stop, relative to the town origin; a NaN x means
                    // no look. The height comes from the body.
                    state.LookAt = goal.Looks != null && made * 2 + 1 < goal.Looks.Length
                        && !float.IsNaN(goal.Looks[made * 2])
                        ? new(BrickRealTownPlan.OriginX + goal.Looks[made * 2], body.At.Y,
                            BrickRealTownPlan.OriginZ + goal.Looks[made * 2 + 1]) : default;
                    // Stage 3 is chosen when the stop lies within 0.01 m of the route's end.
                    state.Stage = state.S >= state.Length - 0.01f ? 3 : 2;
                    PlaceGoal(state, 0f);
                    break;
                }
                if (state.S >= state.Length)            // at the far end
                {
                    state.S = state.Length;
                    state.Stage = 3;
                    state.StopAt = -1;
                    state.Timer = 8f;
                    state.LookAt = default;
                    PlaceGoal(state, 0f);
                    break;
                }
                // Only the homeward leg can bring S back to 0. The walker then stays in for 25 to
                // 65 seconds before the next trip.
                if (state.S <= 0f)              // back behind the door
                {
                    state.S = 0f;
                    state.Stage = 0;
                    state.Timer = 25f + 40f * LifeRandom();
                    body.Hidden = true;
                    state.Inside = true;
                    state.UsingAlt = false;
                    break;
                }
                // Every 12 to 30 m the dog walker stops for 2 to 4 seconds and turns 0.9 rad to
                // one side. The break keeps the turn from being undone by the PlaceGoal below.
                if (goal.Activity == "dog")
                {
                    state.NextSniff -= step;
                    if (state.NextSniff <= 0f)
                    {
                        state.NextSniff = 12f + 18f * LifeRandom();
                        body.Pause = 2f + 2f * LifeRandom();
                        PlaceGoal(state, dt);
                        body.Facing += (LifeRandom() < 0.5f ? 1 : -1) * 0.9f;   // a look round
                        break;
                    }
                }
                else if (goal.Activity == "sweep")
                {
                    state.NextSniff -= step;
                    if (state.NextSniff <= 0f)
                    {
                        state.NextSniff = 4f + 4f * LifeRandom();
                        body.Pause = 2.5f;
                    }
                }
                // Cycle and pizza activities never get the Walking flag.
                if (goal.Activity is not "cycle" and not "pizza")
                    body.Flags |= LifeActorFlags.Walking;
                PlaceGoal(state, dt);
                break;
        }
    }
    /// <summary>
    /// True once the clock is within 0.02 of a day (about 29 minutes) of any clock-timed stop, or
    /// past it.
    /// </summary>
    private static bool DayDone(TownLifeGoal goal, float day)
    {
        if (goal.Seconds == null)
            return false;
        foreach (float limit in goal.Seconds)
            if (limit < 0f && day >= -limit - 0.02f)
                return true;
        return false;
    }
    /// <summary>
    /// The same search as FirstStopAhead, but without the direction check; it is only called while
    /// Dir is positive.
    /// </summary>
    private static int NextStopAfter(LifeGoalState state)
    {
        var stops = state.Goal.Stops;
        if (stops == null)
            return -1;
        for (int i = 0; i < stops.Length; i++)
            if (GoalAlong(state, stops[i]) > state.S + 0.01f)
                return i;
        return -1;
    }
    /// <summary>Where the body is now, turned the way they are going and
    /// moved aside by their dodge.</summary>
    private void PlaceGoal(LifeGoalState state, float dt)
    {
        LifeActor body = state.Shown;
        TownLifeGoal goal = state.Goal;
        // These kinds hold their place through their own update code, so the route is not used for
        // them.
        switch (goal.Kind)
        {
            case "spot":
            case "queue":
            case "dog":
            case "ball":
                return;
        }
        Vector3 ahead = GoalPoint(state, state.S, out float heading);
        // The heading is turned half a turn for a homeward walker so that it faces the way it
        // moves.
        if (state.Dir < 0)
            heading += MathF.PI;
        // (cos h, 0, -sin h) is perpendicular to the forward (sin h, 0, cos h), so Dodge moves the
        // body sideways off the route. OnRoute keeps the point without that offset.
        Vector3 along = new(MathF.Cos(heading), 0f, -MathF.Sin(heading));
        state.OnRoute = ahead;
        body.At = ahead + along * state.Dodge;
        // Kids and joggers bob up to 0.07 m while walking, with a bob every 0.55 m for a kid and
        // every 1.1 m for a jogger. The Walking flag has to be set before this call.
        if ((body.Flags & LifeActorFlags.Walking) != 0 && (body.Info.Kid || goal.Activity == "jog"))
            body.At.Y += 0.07f * MathF.Abs(MathF.Sin(state.Walked * MathF.PI / (body.Info.Kid ? 0.55f : 1.1f)));
        if (goal.Activity == "skate")            // rolls and glides, feet together
            body.Facing = heading + 0.25f * MathF.Sin(state.Walked * 0.9f);
        else
            body.Facing = dt <= 0f ? heading : TurnAngle(body.Facing, heading, dt * 5f);
    }
    /// <summary>
    /// Loop goals only move forward; GoalPoint wraps S, so it can grow without limit.
    /// </summary>
    private void UpdateGoalLoop(LifeGoalState state, float dt, ReadOnlySpan<TownLifePerson> people)
    {
        LifeActor body = state.Shown;
        body.Flags = 0;
        if (!state.Body.Out)
        {
            body.Hidden = true;
            return;
        }
        body.Hidden = false;
        if (GoalTalking(body, dt))
            return;
        if (body.Pause > 0f)                // looking at the tiles or the sky
        {
            body.Pause -= dt;
            if (body.Wave > 0f)
                body.Flags |= LifeActorFlags.Gesturing;
            return;
        }
        if (AnyoneClose(body, people))
        {
            GoalPoint(state, state.S, out float current);
            if (BlockedByPerson(state, body, current, people, dt))
                return;
        }
        else
            body.Wait = 0f;
        float step = state.Speed * dt;
        state.S += step;
        state.Walked += step;
        // A patrol stops for 3 seconds every 25 to 50 m.
        if (state.Goal.Activity == "patrol")
        {
            state.NextSniff -= step;
            if (state.NextSniff <= 0f)
            {
                state.NextSniff = 25f + 25f * LifeRandom();
                body.Pause = 3f;
            }
        }
        // Flags here are either Walking or, when Gesturing is set, left as they are. Cycle and
        // skate activities never get Walking.
        if ((body.Flags & LifeActorFlags.Gesturing) == 0 && state.Goal.Activity is not "cycle" and not "skate")
            body.Flags = LifeActorFlags.Walking;
        PlaceGoal(state, dt);
    }
    private void UpdateGoalSki(LifeGoalState state, float dt)
    {
        LifeActor body = state.Shown;
        body.Flags = 0;
        if (!state.Body.Out)
        {
            body.Hidden = true;
            return;
        }
        // Stage 0 stands for the time between runs. The skier shows again at the top, with S set
        // to 0.
        if (state.Stage == 0)               // down in the valley, base hidden
        {
            body.Hidden = true;
            state.Timer -= dt;
            if (state.Timer <= 0f)
            {
                state.Stage = 1;
                state.S = 0f;
                body.Hidden = false;
                PlaceGoal(state, 0f);
            }
            return;
        }
        body.Hidden = false;
        if (GoalTalking(body, dt))
            return;
        Vector3 here = GoalPoint(state, state.S, out float heading);
        Vector3 next = GoalPoint(state, state.S + 2f, out _);
        // drop is the descent per metre over the next 2 m and is never negative. The ski route is
        // not a loop, so near the end the look-ahead is clamped to the route's end.
        float drop = MathF.Max(0f, (here.Y - next.Y) / 2f);
        // Flat ground gives 0.6 times the speed, and a drop of 0.5 m per metre or more gives 1.4
        // times. A base speed of 6 with a drop of 0.25 gives 6 × (0.6 + 0.4) = 6 m/s.
        float speed = state.Speed * (0.6f + 0.8f * MathF.Min(1f, drop * 2f));
        state.S += speed * dt;
        state.Walked += speed * dt;
        // Reaching the bottom hides the skier for 18 to 28 seconds before the next run.
        if (state.S >= state.Length)
        {
            state.Stage = 0;
            state.Timer = 18f + 10f * LifeRandom();
            body.Hidden = true;
            return;
        }
        PlaceGoal(state, dt);
        // Swing from side to side down the slope.
        Vector3 across = new(MathF.Cos(heading), 0f, -MathF.Sin(heading));
        // The skier swings up to 1.2 m to each side, once every 2π/0.35 ≈ 18 m walked, with the
        // facing turned ahead of the swing.
        body.At += across * 1.2f * MathF.Sin(state.Walked * 0.35f);
        body.Facing = heading + 0.3f * MathF.Cos(state.Walked * 0.35f);
    }
    private void UpdateGoalExhibit(LifeGoalState state, float dt, ReadOnlySpan<TownLifePerson> people, float day)
    {
        // The exhibit moves only before 0.23 and after 0.8 of the day; in between it stands as a
        // spot.
        bool open = day is < 0.23f or > 0.8f;
        float clock = state.Length > 0 ? state.S % state.Length : 0f;
        // Once the exhibit closes, a lap already under way is finished first. A single-point route
        // always stands.
        if (state.Points.Length > 1 && (open || clock > 0.05f))
        {
            UpdateGoalLoop(state, dt, people);
            // Detects the wrap past the start of the loop. With Length 40, S going from 39.9 to
            // 40.1 gives 0.1 < 39.9, so S is reset to 0 and the next frame stands.
            if (!open && state.Length > 0 && state.S % state.Length < clock)
                state.S = 0f;
            return;
        }
        state.S = 0f;
        UpdateGoalSpot(state, dt, people);
    }
    /// <summary>Someone standing in the spot: facing the street, giving the
    /// neighbour a wave, hopping at the match.</summary>
    private void UpdateGoalSpot(LifeGoalState state, float dt, ReadOnlySpan<TownLifePerson> people)
    {
        TownLifeGoal goal = state.Goal;
        LifeActor body = state.Shown;
        body.Flags = 0;
        if (!state.Body.Out)
        {
            body.Hidden = true;
            return;
        }
        body.Hidden = false;
        // The body is pinned to the route's first point each frame.
        body.At = state.Points[0];
        if (GoalTalking(body, dt))
            return;
        // With no look target, the current facing is kept; otherwise the body turns toward the
        // target at a rate of 2 times dt.
        float face = !float.IsNaN(goal.LookX)
            ? MathF.Atan2(BrickRealTownPlan.OriginX + goal.LookX - body.At.X,
                BrickRealTownPlan.OriginZ + goal.LookZ - body.At.Z) : body.Facing;
        body.Facing = TurnAngle(body.Facing, face, dt * 2f);
        state.Timer -= dt;
        // Timer paces the waves: a fisher every 18 to 43 seconds, a photographer or tourist every
        // 6 to 12 seconds. Farm, vendor and knight goals greet the first person within 7 m once
        // the timer runs out, then wait 25 seconds.
        switch (goal.Activity)
        {
            case "fish":
                if (state.Timer <= 0f)
                {
                    state.Timer = 18f + 25f * LifeRandom();
                    state.Wave = 2.2f;
                }
                break;
            case "photo":
            case "tourist":
                if (state.Timer <= 0f)
                {
                    state.Timer = 6f + 6f * LifeRandom();
                    state.Wave = 1.4f;
                }
                break;
            case "farm":
            case "vendor":
            case "knight":
                if (state.Timer <= 0f)
                    foreach (TownLifePerson person in people)
                        if (Vector3.DistanceSquared(person.Feet, body.At) < 7f * 7f)
                        {
                            state.Timer = 25f;
                            state.Wave = 1.6f;
                            // A rate of 99 with a step of 1 turns the body to face the person
                            // straight away.
                            TurnToward(body, person.Feet, 1f, 99f);
                            break;
                        }
                break;
            // For a footballer, state.Wave makes it hop through the Walking flag instead of
            // gesturing, and the return skips the common gesture code below.
            case "football":
                // The footballer hops while the wave lasts.
                if (state.Wave > 0f)
                    body.Flags |= LifeActorFlags.Walking;
                state.Wave = MathF.Max(0f, state.Wave - dt);
                return;
        }
        state.Wave = MathF.Max(0f, state.Wave - dt);
        if (state.Wave > 0f)
            body.Flags |= LifeActorFlags.Gesturing;
    }
}
