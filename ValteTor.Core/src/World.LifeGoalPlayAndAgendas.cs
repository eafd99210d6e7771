/*
 * Moves the scripted town-life goals that are not plain route walkers, each advanced once per
 * frame: bus riders, ball passing, dogs playing fetch and people queueing. It also handles passing
 * walkers dodging and greeting each other, and gives walkers short back-and-forth agendas along
 * their lanes. Dogs and balls pair up by sharing a model and group. The ball's flight fields serve
 * both the passing code and ThrowBall, and player calls such as KickTownBall and ThrowTownBall
 * start flights that the frame updates then finish. The public methods mostly call
 * EnsureRealTownLife first and range-check actor indices, so an unknown index gives false or a
 * default.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// Rider cycle by Stage: 3 waits visible at a stop, 1 rides hidden, 4 walks from the leave
    /// point to the enter point, and any other value waits offstage. Leg below 2 uses route points
    /// 0..2 and otherwise points 3..5, so a route needs at least six points.
    /// </summary>
    private void UpdateGoalBus(LifeGoalState state, float dt, ReadOnlySpan<TownLifePerson> people)
    {
        LifeActor bus = state.Shown;
        bus.Flags = 0;
        Vector3[] route = state.Points;
        if (!state.Body.Out || route.Length < 6)
        {
            bus.Hidden = true;
            return;
        }
        int left = state.Leg < 2 ? 0 : 3;
        Vector3 stop = route[left], leave = route[left + 1], enter = route[left + 2];
        // A bus only counts when it is heading from the stop toward the leave point, so a bus at
        // the stop going the other way is ignored.
        bool busArrived = BusAtStop(out TownTraffic bus2nd) && Vector2.Dot(bus2nd.Forward, new Vector2(leave.X - stop.X, leave.Z - stop.Z)) > 0;
        switch (state.Stage)
        {
            case 3:
                bus.Hidden = false;
                bus.At = stop;
                if (GoalTalking(bus, dt)) return;
                // The rider waits facing along the line that runs from the leave point to the
                // stop.
                float face = MathF.Atan2(stop.X - leave.X, stop.Z - leave.Z);
                bus.Facing = TurnAngle(bus.Facing, face, dt * 2f);
                // The rider boards once the bus centre is within its half length plus 4 m of the
                // stop.
                if (busArrived && Vector2.Distance(bus2nd.Centre, new Vector2(stop.X, stop.Z)) < bus2nd.HalfLength + 4f)
                {
                    state.Stage = 1;
                    bus.Hidden = true;
                    state.Timer = 0;
                }
                return;
            case 1:
                bus.Hidden = true;
                state.Timer += dt;
                // The rider leaves the bus once it has held for 3 s near the leave point. The
                // 240 s timeout still lets them out if the bus never comes.
                if ((busArrived && state.Timer > 3f && Vector2.Distance(bus2nd.Centre, new Vector2(leave.X, leave.Z)) < bus2nd.HalfLength + 4f) || state.Timer > 240f)
                {
                    state.Stage = 4;
                    bus.Hidden = false;
                    bus.At = leave;
                    bus.Facing = MathF.Atan2(enter.X - leave.X, enter.Z - leave.Z);
                }
                return;
            case 4:
                if (GoalTalking(bus, dt)) return;
                Vector3 to = enter - bus.At;
                to.Y = 0;
                float remaining = to.Length();
                if (remaining < 0.1f)
                {
                    state.Stage = 0;
                    bus.Hidden = true;
                    // The away time is 20 s plus up to 25 s, so riders on different
                    // routes drift out of step.
                    state.Timer = 20f + 25f * LifeRandom();
                    return;
                }
                float gain = MathF.Min(remaining, state.Speed * dt);
                bus.At += to / remaining * gain;
                // Height is blended linearly from leave.Y to enter.Y by the distance still to go.
                // Example: leave.Y 2, enter.Y 0, a 4 m path and 2 m left after this step gives Y =
                // 0 + 2 * 2 / 4 = 1.
                bus.At.Y = enter.Y + (leave.Y - enter.Y) * MathF.Max(0, remaining - gain) / MathF.Max(0.01f, Vector3.Distance(leave, enter));
                bus.Facing = TurnAngle(bus.Facing, MathF.Atan2(to.X, to.Z), dt * 5f);
                // Flag bit 1 marks the actor as walking on this frame. It is cleared at the top of
                // the method.
                bus.Flags |= 1;
                return;
            default:
                bus.Hidden = true;
                state.Timer -= dt;
                if (state.Timer > 0) return;
                // The next trip starts from the other side's stop: Leg below 2 moves to points
                // 3..5 with Leg 2, and otherwise back to points 0..2 with Leg 0.
                int begin = state.Leg < 2 ? 3 : 0;
                foreach (TownLifePerson rider in people)
                    if (Vector3.DistanceSquared(rider.Feet, route[begin]) < 30f * 30f) return;
                state.Leg = begin == 3 ? 2 : 0;
                state.Stage = 3;
                bus.Hidden = false;
                bus.At = route[begin];
                return;
        }
    }
    private void UpdateGoalBall(LifeGoalState ball, float dt, ReadOnlySpan<TownLifePerson> people)
    {
        LifeActor shown = ball.Body;
        shown.Flags = 0;
        LifeGoalState? player = FirstOfGroup(ball);
        // For fetch, the dog code moves the ball, so here its visibility only follows the group's
        // first player.
        if (ball.Goal.Activity == "fetch") { shown.Hidden = player is null || !player.Body.Out || player.Body.Hidden; return; }
        if (player is null || !player.Body.Out || player.Body.Hidden) { shown.Hidden = true; return; }
        shown.Hidden = false;
        if (ball.T < ball.Duration)
        {
            ball.T += dt;
            float along = MathF.Min(1, ball.T / ball.Duration);
            Vector3 flying = Vector3.Lerp(ball.From, ball.To, along);
            // The arc is added as a sine bump, so the ball rises by Arc at the midpoint and is
            // back on the line at both ends.
            flying.Y += ball.Arc * MathF.Sin(MathF.PI * along);
            shown.At = flying;
            shown.Facing += dt * 9f;
            return;
        }
        ball.Timer -= dt;
        if (ball.Timer > 0) return;
        int slot = -1;
        // The last entry for this group gives the slot. A slot above 0 means someone has joined
        // the game.
        foreach ((int group, int place) in _footballPlayers) if (group == ball.Goal.Group) slot = place;
        // With a joined slot, a ball lying free waits to be kicked through KickTownBall and is not
        // passed on.
        if (slot > 0 && ball.Holder is null) return;
        var feet = new List<LifeGoalState>();
        foreach (LifeGoalState other in _lifeGoals)
            if (other.Goal.Group == ball.Goal.Group && other.Model == ball.Model && other.Goal.Kind == "spot" && !other.Body.Hidden)
                feet.Add(other);
        if (feet.Count == 0) return;
        if (ball.Holder is not null && _lifeGoalOf.TryGetValue(ball.Holder, out LifeGoalState? holder))
        {
            holder.Wave = 0.45f;
            TurnToward(ball.Holder, shown.At, 1f, 99f);
        }
        // When a slot is joined, every third kick is sent to the first entry in people with no
        // Holder, leaving the ball free at their feet. If people is empty the loop does nothing
        // and a normal pass follows.
        if (slot > 0 && ball.Kicks % 3 == 2)
        {
            foreach (TownLifePerson human in people)
            {
                ball.From = shown.At;
                ball.To = new Vector3(human.Feet.X, human.Feet.Y + 0.05f, human.Feet.Z);
                ball.T = 0; ball.Duration = 1.1f; ball.Arc = 0.7f; ball.Holder = null; ball.Kicks++;
                return;
            }
        }
        LifeGoalState target;
        // Picks again until the target is not the current holder, unless there is only one spot.
        // The modulo keeps the index in range even if the random product reaches Count.
        do target = feet[(int)(LifeRandom() * feet.Count) % feet.Count]; while (feet.Count > 1 && target.Body == ball.Holder);
        ball.From = shown.At;
        ball.To = BallFeet(target.Body);
        ball.T = 0; ball.Duration = 1f + 0.4f * LifeRandom();
        ball.Arc = 0.3f + 0.8f * LifeRandom();
        ball.Holder = target.Body;
        // The next pass waits for the flight to end plus a short pause of 0.6 s and up to
        // 0.8 s more.
        ball.Timer = ball.Duration + 0.6f + 0.8f * LifeRandom();
        ball.Kicks++;
    }
    /// <summary>
    /// A point 0.45 m in front of the actor along its facing and 0.05 m up, where a ball rests at
    /// its feet.
    /// </summary>
    private static Vector3 BallFeet(LifeActor at) => at.At + new Vector3(MathF.Sin(at.Facing), 0.05f, MathF.Cos(at.Facing)) * 0.45f;
    /// <summary>
    /// Fetch states: 0 walks at heel and throws now and then, 1 chases the ball in flight, and any
    /// other value carries it back to ReturnTo. A talking dog only stops here while at heel.
    /// </summary>
    private void UpdateGoalDog(LifeGoalState dog, float dt)
    {
        LifeActor shown = dog.Body;
        shown.Flags = 0;
        LifeActor owner = dog.Owner!;
        if (owner is null || !owner.Out || owner.Hidden) { shown.Hidden = true; return; }
        shown.Hidden = false;
        LifeGoalState? ball = BallOf(dog);
        if (GoalTalking(shown, dt) && dog.Fetch == 0) return;
        shown.Hop = MathF.Max(0, shown.Hop - dt);
        switch (dog.Fetch)
        {
            case 0:
                // The offset (cos, 0, -sin) of the facing is the owner's right side, 3.5 m away
                // for "dino" and 0.8 m otherwise.
                Vector3 side = owner.At + new Vector3(MathF.Cos(owner.Facing), 0, -MathF.Sin(owner.Facing)) * (dog.Goal.Activity == "dino" ? 3.5f : 0.8f);
                MoveDog(shown, side, 3f, dt);
                if (ball is not null) ball.Body.At = BallFeet(owner);
                dog.Timer -= dt;
                if (dog.Timer <= 0 && ball is not null)
                {
                    dog.Timer = 9f + 6f * LifeRandom();
                    // The owner throws along its own facing. Thrower -1 keeps this automatic throw
                    // out of _fetchesDone.
                    ThrowBall(dog, ball, owner.At, new Vector2(MathF.Sin(owner.Facing), MathF.Cos(owner.Facing)), -1);
                    if (_lifeGoalOf.TryGetValue(owner, out LifeGoalState? state)) state.Wave = 0.6f;
                }
                break;
            case 1:
                if (ball is null) { dog.Fetch = 0; break; }
                // The ball's flight is advanced here, because UpdateGoalBall only sets the
                // visibility of a fetch ball.
                if (ball.T < ball.Duration)
                {
                    ball.T += dt;
                    float along = MathF.Min(1, ball.T / ball.Duration);
                    Vector3 flying = Vector3.Lerp(ball.From, ball.To, along);
                    flying.Y += ball.Arc * MathF.Sin(MathF.PI * along);
                    ball.Body.At = flying;
                }
                // The dog only catches once the flight is over and it is within 0.5 m of the ball,
                // which keeps it from grabbing the ball in mid-air.
                if (MoveDog(shown, ball.Body.At, 5f, dt) < 0.5f && ball.T >= ball.Duration)
                {
                    dog.Fetch = 2;
                    shown.Hop = 0.5f;
                }
                break;
            default:
                // While the dog carries the ball, the ball sits 0.35 m ahead of the dog and 0.12 m
                // up, as if held in its mouth.
                if (ball is not null) ball.Body.At = shown.At + new Vector3(MathF.Sin(shown.Facing), 0.35f, MathF.Cos(shown.Facing)) * 0.35f;
                if (MoveDog(shown, dog.ReturnTo, 4f, dt) < 0.9f)
                {
                    // Only throws from a positive slot are reported through TakeTownFetchesDone.
                    if (dog.Thrower > 0) _fetchesDone.Add((shown.Index, dog.Thrower));
                    dog.Fetch = 0;
                    dog.Thrower = -1;
                    dog.Timer = 5f + 4f * LifeRandom();
                    shown.Hop = 1f;
                }
                break;
        }
        // The bounce is |sin(Hop * 2π)| * 0.3, laid on top of the ground height. Hop 1 gives two
        // hops as it runs down, and Hop 0.5 gives one.
        if (shown.Hop > 0) shown.At.Y += 0.3f * MathF.Abs(MathF.Sin(shown.Hop * MathF.PI * 2f));
    }
    /// <summary>
    /// Returns the flat distance to target measured before the step. Callers compare it with their
    /// own arrival radius.
    /// </summary>
    private float MoveDog(LifeActor dog, Vector3 target, float speed, float dt)
    {
        Vector3 to = target - dog.At;
        to.Y = 0;
        float left = to.Length();
        if (left > 0.05f)
        {
            float step = MathF.Min(left, speed * dt);
            dog.At += to / left * step;
            // The dog only turns while more than 0.3 m away, so it does not spin around when it is
            // nearly on the spot.
            if (left > 0.3f) dog.Facing = TurnAngle(dog.Facing, MathF.Atan2(to.X, to.Z), dt * 7f);
        }
        dog.At.Y = GoalGround(dog.At.X, dog.At.Z, target.Y);
        return left;
    }
    private float GoalGround(float x, float z, float fallback)
    {
        // Without a terrain source, the caller's fallback height is used as it stands.
        if (PartsTerrainSource is not { } source) return fallback;
        // The column's support starts one block above the top surface block. Part supports are
        // then searched within about 0.9 above it and 0.6 below.
        float support = source.SurfaceBlock((int)MathF.Floor(x), (int)MathF.Floor(z)) + 1;
        // Checks a 0.4 m square around the point. With no PartWorld, or no part support found, the
        // column support is used.
        return PartWorld?.SupportHeight(new Vector2(x - 0.2f, z - 0.2f), new Vector2(x + 0.2f, z + 0.2f), support + 0.9f, support - 0.6f) ?? support;
    }
    /// <summary>
    /// Returns the first goal of kind "ball" that shares the dog's model and group, or null.
    /// </summary>
    private LifeGoalState? BallOf(LifeGoalState dog)
    {
        foreach (LifeGoalState state in _lifeGoals)
            if (state.Goal.Kind == "ball" && state.Model == dog.Model && state.Goal.Group == dog.Goal.Group) return state;
        return null;
    }
    private void ThrowBall(LifeGoalState dog, LifeGoalState ball, Vector3 from, Vector2 direction, int thrower)
    {
        // A zero direction is replaced by +Z so that Normalize never divides by zero.
        if (direction.LengthSquared() < 1e-6f) direction = Vector2.UnitY;
        direction = Vector2.Normalize(direction);
        bool dino = dog.Goal.Activity == "dino";
        // The throw length is 4 to 7 m for "dino" and 8 to 13 m otherwise, if LifeRandom stays in
        // [0,1). A landing point farther than the leash from the owner is pulled back onto the
        // leash circle.
        float distance = dino ? 4f + 3f * LifeRandom() : 8f + 5f * LifeRandom();
        float leash = dino ? 8f : 18f;
        Vector3 owner = dog.Owner?.At ?? from;
        Vector3 land = from;
        // Tries full length, then 0.6, then 0.35, then 0.6 behind the thrower, skipping landings
        // on water. Example: a 10 m throw over water tries 6 m, then 3.5 m, then 6 m back. If all
        // four land on water, the last one is kept.
        foreach (float compress in new float[] { 1f, 0.6f, 0.35f, -0.6f })
        {
            land = from + new Vector3(direction.X, 0f, direction.Y) * distance * compress;
            Vector2 taken = new(land.X - owner.X, land.Z - owner.Z);
            if (taken.Length() > leash) land = owner + new Vector3(taken.X, 0f, taken.Y) / taken.Length() * leash;
            if (PartsTerrainSource?.HasWater((int)MathF.Floor(land.X), (int)MathF.Floor(land.Z)) == true) continue;
            break;
        }
        land.Y = GoalGround(land.X, land.Z, owner.Y) + 0.05f;
        ball.From = from + new Vector3(0, 1.2f, 0);
        ball.To = land;
        ball.T = 0;
        // The flight time uses the length before any shortening, so a 10 m try lasts 1.5 s even
        // when it lands at 6 m.
        ball.Duration = 1.1f + distance * 0.04f;
        ball.Arc = 2.2f;
        dog.Fetch = 1;
        // The dog brings the ball back to the throw point at the owner's height.
        dog.ReturnTo = new Vector3(from.X, owner.Y, from.Z);
        dog.Thrower = thrower;
    }
    /// <summary>
    /// A queue member is hidden while Inside until its timer runs out. It then walks at 0.9 m/s to
    /// its place and faces the head of the line.
    /// </summary>
    private void UpdateGoalQueue(LifeGoalState state, float dt, ReadOnlySpan<TownLifePerson> people)
    {
        LifeActor shown = state.Shown;
        shown.Flags = 0;
        if (!state.Body.Out) { shown.Hidden = true; return; }
        List<LifeGoalState> line = QueueOf(state);
        int place = line.IndexOf(state);
        if (state.Inside)
        {
            shown.Hidden = true;
            state.Timer -= dt;
            if (state.Timer > 0) return;
            foreach (TownLifePerson human in people)
                if (Vector3.DistanceSquared(human.Feet, state.Points[^1]) < 20f * 20f) return;
            state.Inside = false;
            shown.Hidden = false;
            shown.At = QueueSpot(state, place);
        }
        shown.Hidden = false;
        if (GoalTalking(shown, dt)) return;
        Vector3 want = QueueSpot(state, place);
        Vector3 to = want - shown.At;
        to.Y = 0;
        float left = to.Length();
        if (left > 0.05f)
        {
            float step = MathF.Min(left, 0.9f * dt);
            shown.At += to / left * step;
            shown.At.Y = want.Y;
            shown.Flags |= 1;
        }
        shown.Facing = TurnAngle(shown.Facing, MathF.Atan2(state.Points[0].X - state.Points[^1].X, state.Points[0].Z - state.Points[^1].Z), dt * 3f);
        // The front member's timer keeps falling below zero from whatever value was left. It goes
        // inside once the timer passes -15 s minus 10 s scaled by LifeHash.
        if (place == 0 && left < 0.1f)
        {
            state.Timer -= dt;
            if (state.Timer <= -15f - 10f * LifeHash(shown.Index))
            {
                state.Timer = 25f + 20f * LifeRandom();
                state.Inside = true;
                shown.Hidden = true;
                // The member goes to the back of the list, so everyone behind it moves up one
                // place and walks 0.85 m forward.
                line.Remove(state);
                line.Add(state);
            }
        }
    }
    /// <summary>
    /// Builds the shared line for a model and group the first time it is needed, in _lifeGoals
    /// order, and places every member straight on its spot. Later calls return the same list.
    /// </summary>
    private List<LifeGoalState> QueueOf(LifeGoalState state)
    {
        var key = (state.Model, state.Goal.Group);
        if (!_goalQueues.TryGetValue(key, out List<LifeGoalState>? line))
        {
            line = new List<LifeGoalState>();
            foreach (LifeGoalState other in _lifeGoals)
                if (other.Model == state.Model && other.Goal.Group == state.Goal.Group && other.Goal.Kind == "queue") line.Add(other);
            _goalQueues[key] = line;
            foreach (LifeGoalState other in line) other.Body.At = QueueSpot(other, line.IndexOf(other));
        }
        return line;
    }
    private static Vector3 QueueSpot(LifeGoalState state, int place)
    {
        Vector3 mouth = state.Points[0];
        Vector3 rest = state.Points[^1] - mouth;
        float length = rest.Length();
        // Spots are 0.85 m apart from Points[0] toward the last point and clamped to its end.
        // Example: a 2 m line puts place 3 (2.55 m) at the end, stacked on any later places.
        return length < 1e-3f ? mouth : mouth + rest / length * MathF.Min(length, place * 0.85f);
    }
    public int TownGoalGreetings { get; private set; }
    private void UpdateGoalMeetings(float dt)
    {
        // Dodge targets are rebuilt each frame. A member with PassBy time left dodges 0.9 m to its
        // right whenever there is room.
        foreach (LifeGoalState state in _lifeGoals)
        {
            state.DodgeTarget = 0;
            state.RoomTimer -= dt;
            if (state.PassBy > 0)
            {
                state.PassBy -= dt;
                if (RoomOnTheRight(state)) state.DodgeTarget = 0.9f;
            }
        }
        for (int a = 0; a < _lifeGoals.Count; a++)
        {
            LifeGoalState first = _lifeGoals[a];
            // The pairs are checked only once each, and only the first member of a pair has to be
            // Close. Both must be movers in stage 1 or 4, visible and not watching anything.
            if (!first.Mover || !first.Close || first.Stage is not (1 or 4)) continue;
            LifeActor one = first.Shown;
            if (one.Hidden || one.Watch != 0) continue;
            for (int b = a + 1; b < _lifeGoals.Count; b++)
            {
                LifeGoalState second = _lifeGoals[b];
                if (!second.Mover || second.Stage is not (1 or 4)) continue;
                LifeActor other = second.Shown;
                if (other.Hidden || other.Watch != 0) continue;
                Vector2 ahead = new(other.At.X - one.At.X, other.At.Z - one.At.Z);
                float gap = ahead.LengthSquared();
                // A pair counts only within 6 m flat, within 1 m in height, and with headings more
                // than about 107° apart, which means facing toward each other.
                if (gap > 36f || MathF.Abs(other.At.Y - one.At.Y) > 1f || MathF.Cos(one.Facing - other.Facing) > -0.3f) continue;
                if (RoomOnTheRight(first)) first.DodgeTarget = MathF.Max(first.DodgeTarget, 0.5f);
                if (RoomOnTheRight(second)) second.DodgeTarget = MathF.Max(second.DodgeTarget, 0.5f);
                // To greet, they must be within 1.8 m, both have kind "walk", be off their 45 s
                // greeting cooldown, and be neither paused nor talking.
                if (gap > 1.8f * 1.8f || first.Greet > 0 || second.Greet > 0) continue;
                if (first.Goal.Kind != "walk" || second.Goal.Kind != "walk") continue;
                if (one.Pause > 0 || other.Pause > 0 || one.Talk > 0 || other.Talk > 0) continue;
                one.Pause = other.Pause = 2.2f;
                one.Wave = other.Wave = 1.6f;
                first.Greet = second.Greet = 45f;
                TownGoalGreetings++;
                TurnToward(one, other.At, 1f, 99f);
                TurnToward(other, one.At, 1f, 99f);
            }
        }
        // Dodge eases toward its target by dt * 2.5 of the gap, capped at all of it. At dt 0.1 it
        // closes 25 % each frame.
        foreach (LifeGoalState state in _lifeGoals) state.Dodge += (state.DodgeTarget - state.Dodge) * MathF.Min(1f, dt * 2.5f);
    }
    private bool RoomOnTheRight(LifeGoalState state)
    {
        if (state.RoomTimer > 0) return state.Room;
        state.RoomTimer = 0.4f;
        LifeActor body = state.Shown;
        // (cos, -sin) of the facing is the right-hand side of the forward vector (sin, cos). The
        // check is made around OnRoute in town-plan coordinates.
        Vector2 right = new(MathF.Cos(body.Facing), -MathF.Sin(body.Facing));
        Vector2 plan = new(state.OnRoute.X - BrickRealTownPlan.OriginX, state.OnRoute.Z - BrickRealTownPlan.OriginZ);
        // Room on the right is cached for 0.4 seconds. Both 0.5 m and 0.9 m to the
        // right have to be clear.
        return state.Room = LifeClear(plan + right * 0.5f, state.OnRoute.Y, NoPosts, 0.3f) && LifeClear(plan + right * 0.9f, state.OnRoute.Y, NoPosts, 0.3f);
    }
    public bool TryGetTownLifeGoal(int index, out TownLifeGoal goal, out int stage, out bool carrying, out int stop)
    {
        EnsureRealTownLife();
        // The out values are set before the lookup, so a false return still leaves them at their
        // defaults and stop at -1.
        goal = default;
        stage = 0;
        carrying = false;
        stop = -1;
        if (index < 0 || index >= _life.Count || !_lifeGoalOf.TryGetValue(_life[index], out LifeGoalState? state)) return false;
        goal = state.Goal;
        stage = state.Stage;
        carrying = state.UsingAlt;
        stop = state.StopAt;
        return true;
    }
    public IEnumerable<int> TownLifeGoalActors()
    {
        EnsureRealTownLife();
        // This is an iterator, so EnsureRealTownLife runs when enumeration starts and not when the
        // method is called.
        foreach (LifeGoalState state in _lifeGoals) yield return state.Body.Index;
    }
    /// <summary>Whether a town-life actor is one of the Friends (a "vriend-" job).</summary>
    public bool IsTownFriend(int index)
    {
        EnsureRealTownLife();
        return index >= 0 && index < _life.Count && IsFriend(_life[index]);
    }
    /// <summary>Whether a town-life actor carries a goal that follows a route.</summary>
    public bool IsTownLifeGoal(int index)
    {
        EnsureRealTownLife();
        return index >= 0 && index < _life.Count && _lifeGoalOf.TryGetValue(_life[index], out LifeGoalState? state)
            && state.Goal.Route is { Length: > 0 };
    }
    /// <summary>Per town-life actor: dancing now, along with the song or in a concert.</summary>
    public bool[] Grooves
    {
        get
        {
            EnsureRealTownLife();
            var grooves = new bool[_life.Count];
            for (int i = 0; i < grooves.Length; i++)
                grooves[i] = !_life[i].Hidden && ((_life[i].Flags & 4) != 0 || _life[i].Dance > 0);
            return grooves;
        }
    }
    public int TownLifeGoalShown(int index)
    {
        EnsureRealTownLife();
        // Maps a goal to the index of the actor it shows. An index that is out of range or has no
        // goal comes back unchanged.
        return index < 0 || index >= _life.Count || !_lifeGoalOf.TryGetValue(_life[index], out LifeGoalState? state) ? index : state.Shown.Index;
    }
    /// <summary>
    /// Finds the dog of the given actor: the actor itself if it is a dog, or the last dog whose
    /// Owner is its body. It refuses while that dog is fetching or hidden. The slot becomes the
    /// Thrower reported later.
    /// </summary>
    public bool ThrowTownBall(int index, int slot, Vector3 from, Vector2 direction)
    {
        EnsureRealTownLife();
        if (index < 0 || index >= _life.Count) return false;
        LifeGoalState? dog = null;
        if (_lifeGoalOf.TryGetValue(_life[index], out LifeGoalState? own))
        {
            if (own.Goal.Kind == "dog") dog = own;
            else foreach (LifeGoalState state in _lifeGoals) if (state.Goal.Kind == "dog" && state.Owner == own.Body) dog = state;
        }
        if (dog is null || dog.Fetch != 0 || dog.Body.Hidden) return false;
        LifeGoalState? football = BallOf(dog);
        if (football is null) return false;
        ThrowBall(dog, football, from, direction, slot);
        return true;
    }
    public List<(int Dog, int Thrower)> TakeTownFetchesDone()
    {
        // When nothing is pending, the NoFetches list is returned. Otherwise a copy is returned
        // and the pending list is cleared.
        if (_fetchesDone.Count == 0) return NoFetches;
        var done = new List<(int Dog, int Thrower)>(_fetchesDone);
        _fetchesDone.Clear();
        return done;
    }
    public bool TownDogFetching(int index)
    {
        EnsureRealTownLife();
        if (index < 0 || index >= _life.Count || !_lifeGoalOf.TryGetValue(_life[index], out LifeGoalState? own)) return false;
        foreach (LifeGoalState state in _lifeGoals)
            if (state.Goal.Kind == "dog" && (state == own || state.Owner == own.Body)) return state.Fetch != 0;
        return false;
    }
    public bool JoinTownFootball(int index, int slot)
    {
        EnsureRealTownLife();
        if (index < 0 || index >= _life.Count || !_lifeGoalOf.TryGetValue(_life[index], out LifeGoalState? state) || state.Goal.Group < 0) return false;
        // Each group keeps at most one joined slot. A slot of 0 or less only removes the group's
        // entry.
        _footballPlayers.RemoveAll(p => p.Group == state.Goal.Group);
        if (slot > 0) _footballPlayers.Add((state.Goal.Group, slot));
        return true;
    }
    public bool TownBallAtPlayer(Vector3 feet, out int group)
    {
        EnsureRealTownLife();
        group = -1;
        foreach (LifeGoalState state in _lifeGoals)
            if (state.Goal.Kind == "ball" && state.Goal.Activity == "football" && state.Holder is null && state.T >= state.Duration && !state.Body.Hidden && Vector2.Distance(new Vector2(state.Body.At.X, state.Body.At.Z), new Vector2(feet.X, feet.Z)) < 2.2f)
            {
                group = state.Goal.Group;
                return true;
            }
        return false;
    }
    public bool KickTownBall(Vector3 feet)
    {
        EnsureRealTownLife();
        foreach (LifeGoalState state in _lifeGoals)
        {
            if (state.Goal.Kind != "ball" || state.Goal.Activity != "football" || state.Holder is not null || state.T < state.Duration) continue;
            if (Vector2.Distance(new Vector2(state.Body.At.X, state.Body.At.Z), new Vector2(feet.X, feet.Z)) > 2.2f) continue;
            var feetPoints = new List<LifeGoalState>();
            foreach (LifeGoalState other in _lifeGoals)
                if (other.Goal.Group == state.Goal.Group && other.Model == state.Model && other.Goal.Kind == "spot" && !other.Body.Hidden)
                    feetPoints.Add(other);
            // The first ball in reach with no visible spots ends the search with false, and later
            // balls are not tried.
            if (feetPoints.Count == 0) return false;
            LifeGoalState target = feetPoints[(int)(LifeRandom() * feetPoints.Count) % feetPoints.Count];
            state.From = state.Body.At;
            state.To = BallFeet(target.Body);
            state.T = 0; state.Duration = 1.1f; state.Arc = 0.9f; state.Holder = target.Body;
            // The timer runs past the flight by 0.8 s, so UpdateGoalBall waits that long before
            // the receiver passes the ball on.
            state.Timer = state.Duration + 0.8f;
            state.Kicks++;
            return true;
        }
        return false;
    }
    public void PutTownLifeGoalOnItsWay(int index, float metres)
    {
        EnsureRealTownLife();
        // Only "walk", "loop" and "ski" goals that no story owns can be started. Others are
        // ignored.
        if (index < 0 || index >= _life.Count || !_lifeGoalOf.TryGetValue(_life[index], out LifeGoalState? state) || state.Goal.Kind is not ("walk" or "loop" or "ski") || state.Body.StoryOwned) return;
        state.Body.Out = true;
        state.Stage = 1;
        state.Dir = 1;
        // The start distance is clamped to [0, Length], and the walk goes forward from there.
        state.S = Math.Clamp(metres, 0, state.Length);
        state.UsingAlt = false;
        state.Inside = false;
        if (state.Alt is not null) state.Alt.Hidden = true;
        state.NextStop = FirstStopAhead(state);
        state.Body.Hidden = false;
        state.Body.Pause = 0;
        PlaceGoal(state, 0);
    }
    public bool TownLifeColumnClear(Vector3 feet, float radius)
    {
        EnsureRealTownColliders();
        // An empty post list is passed, so only the colliders that LifeClear checks by itself are
        // tested.
        return LifeClear(new Vector2(feet.X - BrickRealTownPlan.OriginX, feet.Z - BrickRealTownPlan.OriginZ), feet.Y, new List<(Vector2 At, float Radius)>(), radius);
    }
    public static bool OnTownCarLane(float x, float z)
    {
        // Each street is widened by 2 m at both ends and by 1.6 m beyond its width across Z. The
        // fifth tuple value is not used.
        foreach ((float startX, float endX, float line, float width, float _) in TownStreets)
            if (x >= startX - 2f && x <= endX + 2f && MathF.Abs(z - line) < width + 1.6f) return true;
        return false;
    }
    public float? TownLifeSetFloor(float x, float z, float low, float high)
    {
        EnsureRealTownColliders();
        return LifeSupport(x, z, low, high);
    }
    public bool TownLifeGoalLeft(int index, out float metres)
    {
        EnsureRealTownLife();
        metres = 0;
        if (index < 0 || index >= _life.Count || !_lifeGoalOf.TryGetValue(_life[index], out LifeGoalState? state)) return false;
        // metres is set whenever the goal exists, but the result is true only in stage 1 or 2.
        metres = state.Length - state.S;
        return state.Stage is 1 or 2;
    }
    private void PlaceLifeAgendas()
    {
        _lifeAgendas.Clear();
        foreach (LifeActor actor in _life)
        {
            if (actor.Info.Role != TownLifeRole.Walker || actor.Lane is not LifeLane lane) continue;
            (int runStart, int runEnd) = lane.Runs[actor.Run];
            // Run ends are lane units scaled by 0.5. Example: run 10..50 gives 5..25 m, an inset
            // of min(1, 2.4) = 1 m, and an agenda from 6 to 24 m. Runs shorter than 2 m get no
            // agenda.
            float start = runStart * 0.5f;
            float end = runEnd * 0.5f;
            float inset = MathF.Min(1f, (end - start) * 0.12f);
            if (end - start < 2f) continue;
            var agenda = new LifeAgenda { A = start + inset, B = end - inset };
            if (lane.Loop)
            {
                // On a loop, A lies between 10 % and 30 % of the lane (scaled by LifeHash), and B
                // is half a lap ahead, wrapped.
                agenda.A = lane.Length * (0.1f + 0.2f * LifeHash(actor.Index * 31 + 5));
                agenda.B = (agenda.A + lane.Length * 0.5f) % lane.Length;
            }
            agenda.Target = actor.Dir > 0 ? agenda.B : agenda.A;
            // A walker outside A..B on an open lane heads for the run end it has passed, so it
            // does not turn back at once.
            if (!lane.Loop && actor.S > agenda.B) agenda.Target = end;
            if (!lane.Loop && actor.S < agenda.A) agenda.Target = start;
            _lifeAgendas.Add(actor, agenda);
        }
    }
    private bool BeginNextLifeAgenda(LifeActor actor)
    {
        if (!_lifeAgendas.TryGetValue(actor, out LifeAgenda? agenda) || !agenda.AtDestination) return false;
        agenda.AtDestination = false;
        if (actor.Lane!.Loop)
        {
            // On a loop the target swaps between A and B. On an open lane the walker heads for the
            // end of the half it is not in, and Dir changes to match.
            agenda.Target = MathF.Abs(agenda.Target - agenda.A) < 0.01f ? agenda.B : agenda.A;
        }
        else
        {
            bool goUp = actor.S > (agenda.A + agenda.B) * 0.5f;
            agenda.Target = goUp ? agenda.A : agenda.B;
            actor.Dir = goUp ? -1 : 1;
        }
        return true;
    }
    private bool LimitLifeAgendaStep(LifeActor actor, ref float step)
    {
        if (!_lifeAgendas.TryGetValue(actor, out LifeAgenda? agenda)) return false;
        // The distance to the target is measured along Dir and wrapped into [0, Length) on a loop.
        // Example: length 100, S 95, target 10, Dir 1 gives -85, which becomes 15.
        float ahead = (agenda.Target - actor.S) * actor.Dir;
        if (actor.Lane!.Loop) ahead = (ahead % actor.Lane.Length + actor.Lane.Length) % actor.Lane.Length;
        if (ahead < -0.01f) return false;
        // Returns true only when the target falls within this step, cutting the step down to land
        // on it exactly. A target behind the walker on an open lane gives false.
        if (ahead > step + 0.001f) return false;
        step = MathF.Max(0, ahead);
        return true;
    }
    private void ArriveLifeAgenda(LifeActor actor)
    {
        // The indexer throws if the actor has no agenda, so this must only follow a true result
        // from LimitLifeAgendaStep.
        LifeAgenda agenda = _lifeAgendas[actor];
        actor.S = agenda.Target;
        agenda.Visits++;
        agenda.AtDestination = true;
        if (LifeAgendaContinuous(actor))
        {
            BeginNextLifeAgenda(actor);
            return;
        }
        // Jobs that do not keep moving stop for 3 to 3.5 s, set by LifeHash and the visit count,
        // and the walking bit is cleared.
        actor.Pause = 3f + 0.5f * LifeHash(actor.Index * 17 + agenda.Visits);
        actor.Flags &= ~1;
        PlaceWalker(actor, 0);
    }
    private void TurnLifeAgendaBack(LifeActor actor)
    {
        if (!_lifeAgendas.TryGetValue(actor, out LifeAgenda? agenda)) return;
        // Sets the target to the agenda end that lies in the walker's current direction.
        agenda.Target = actor.Dir > 0 ? agenda.B : agenda.A;
    }
    /// <summary>
    /// These jobs turn at an agenda end and carry on without pausing.
    /// </summary>
    private static bool LifeAgendaContinuous(LifeActor actor) => actor.Info.Job is "jogger" or "strand-jog"
        or "vriend-fiets" or "vriend-skate" or "vriend-pony" or "tover-bezem" or "vriend-tikkertje" or "tover-zwerkbal";
}
