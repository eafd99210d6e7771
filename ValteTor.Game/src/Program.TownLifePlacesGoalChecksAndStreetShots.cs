using ValteTor.Core;
using static ValteTor.Core.World;
using System.Numerics;
using System.Text;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>Writes the town's sets, with their boxes and ground-level doors, and its
    /// regions as JSON to the given path.</summary>
    private static int TownLifePlaces(Simulation sim, string path)
    {
        var buildings = BrickRealTownPlan.Buildings;
        var json = new StringBuilder();
        json.Append("{\"buildings\":[\n");
        bool first = true;
        for (int i = 0; i < buildings.Length; i++)
        {
            var b = buildings[i];
            var anchor = BrickRealTownPlan.WorldPosition(b);
            var boxMin = new Vector3(float.MaxValue);
            var boxMax = new Vector3(float.MinValue);
            if (World.RealTownModelBoxes != null
                && World.RealTownModelBoxes.TryGetValue(b.Model, out var boxes))
            {
                foreach (var (mn, mx) in boxes)
                {
                    // Both corners are rotated and then re-ordered with Min/Max, because a quarter
                    // turn can swap which corner is smaller on an axis.
                    var a = BrickPartPlacement.Rotate(mn, b.QuarterTurns);
                    var c = BrickPartPlacement.Rotate(mx, b.QuarterTurns);
                    boxMin = Vector3.Min(boxMin, Vector3.Min(a, c));
                    boxMax = Vector3.Max(boxMax, Vector3.Max(a, c));
                }
            }
            var doors = new List<string>();
            if (World.RealTownModelDoors != null
                && World.RealTownModelDoors.TryGetValue(b.Model, out var modelDoors))
            {
                foreach (var d in modelDoors)
                {
                    // Only doors whose bottom is at most 1.2 above the model's base count as
                    // ground-level; upper-floor doors are left out of the list.
                    if (d.Min.Y > 1.2f) continue;
                    // The door point is the middle of its box, turned with the set, then moved to
                    // the set's anchor in the world.
                    var p = BrickPartPlacement.Rotate((d.Min + d.Max) * 0.5f, b.QuarterTurns) + anchor;
                    // Doors are written as [x, z, y]: x and z relative to the town origin like the
                    // set's own x and z, y as the anchor height plus the door's bottom.
                    doors.Add($"[{J(p.X - BrickRealTownPlan.OriginX)},{J(p.Z - BrickRealTownPlan.OriginZ)},{J(anchor.Y + d.Min.Y)}]");
                }
            }
            // The comma goes before every set but the first, so the array carries no trailing
            // comma.
            if (!first) json.Append(",\n");
            first = false;
            // boxMin only drops below float.MaxValue if at least one model box was folded in; with
            // no boxes (or no box table) the set is written without "box" and "h".
            bool hasBox = boxMin.X < float.MaxValue;
            // Model and region ids go into the JSON unescaped, so a quote or backslash in one
            // would break the file.
            json.Append($"{{\"i\":{i},\"model\":\"{b.Model}\",\"x\":{J(b.X)},\"z\":{J(b.Z)}," +
                $"\"turn\":{b.QuarterTurns},\"y\":{J(anchor.Y)}");
            if (hasBox)
                json.Append($",\"box\":[{J(b.X + boxMin.X)},{J(b.Z + boxMin.Z)},{J(b.X + boxMax.X)},{J(b.Z + boxMax.Z)}]" +
                    $",\"h\":{J(boxMax.Y)}");
            json.Append($",\"doors\":[{string.Join(",", doors)}]}}");
        }
        json.Append("\n],\"regions\":[");
        json.Append(string.Join(",", BrickRealTownPlan.Regions.Select(r =>
            $"{{\"id\":\"{r.Id}\",\"box\":[{r.Bounds.MinX},{r.Bounds.MinZ},{r.Bounds.MaxX},{r.Bounds.MaxZ}],\"ground\":{r.Ground}}}")));
        json.Append("]}\n");
        File.WriteAllText(path, json.ToString());
        Console.WriteLine($"town life places: {buildings.Length} sets -> {path}");
        return 0;

        // A number as JSON: invariant culture, at most three decimals.
        static string J(float value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>What each TownLifeGoal line must be true of: the walkers get there and come
    /// back, the inside people stay in at night and are out by day, and the outside people
    /// walk out, fetch, kick, take a photo or take you along.</summary>
    private static void RealTownGoalChecks(Simulation sim, Action<bool, string> check, Action<Vector3, float> place)
    {
        var world = sim.World;
        sim.Time.Day = 0.4f;
        int[] goals = world.TownLifeGoalActors().ToArray();
        // Goals of kind null or "twin" are left out of the count, so the live goal actors must
        // match exactly the rest; the check also wants at least 90 of them.
        int givenGoals = BrickRealTownPlan.LifeGoals.Sum(list => list.Count(g => g.Kind is not (null or "twin")));
        Vector3 Point(float[] route, int i) => new(
            BrickRealTownPlan.OriginX + route[i * 3], route[i * 3 + 1],
            BrickRealTownPlan.OriginZ + route[i * 3 + 2]);
        check(goals.Length == givenGoals && givenGoals >= 90,
            $"goals/{goals.Length} of {givenGoals} townsfolk with a goal ({BrickRealTownPlan.LifeGoalModels.Length} models)");

        // the walkers' routes are not free space by arithmetic, they are walked: every
        // metre of every walk route has to be clear of the houses, or someone walks through one
        int stepsRouted = 0, stepsInside = 0;
        foreach (int g in goals)
        {
            var goal = TownLifeGoalOf(g);
            string kind = goal.Kind;
            if (kind is not ("walk" or "loop" or "ski")) continue;
            float[] route = goal.Route;
            int points = route.Length / 3;
            // A loop also walks from its last point back to its first, via the modulo below; an
            // open route stops at its last point.
            for (int i = 0, nodes = kind == "loop" ? points : points - 1; i < nodes; i++)
            {
                var a = Point(route, i);
                var b = Point(route, (i + 1) % points);
                // About one sample per metre: a 7.9 m leg gives 7 samples, and a leg under a metre
                // still gets one.
                int steps = Math.Max(1, (int)Vector3.Distance(a, b));
                for (int k = 0; k < steps; k++)
                {
                    var at = Vector3.Lerp(a, b, k / (float)steps);
                    stepsRouted++;
                    // Only the first six stray samples are printed; counting goes on for the
                    // check.
                    if (!world.TownLifeClearOfSets(at) && ++stepsInside <= 6)
                        Console.WriteLine("  (route in a set: " + TownHouse(g) + " at " + V(at) + ": " + world.TownLifeBoxesAt(at) + ")");
                }
            }
        }
        // Up to one metre in 200 may lie in a set: 2400 metres routed allow 12 inside.
        check(stepsRouted > 2000 && stepsInside * 200 <= stepsRouted,
            $"goals/the routes keep clear of the sets ({stepsInside} of {stepsRouted} metres in one)");

        // when a walker gets where she is going she turns for home, and the shopper
        // comes out carrying something. Someone stands in the square.
        var greeter = new TownLifePerson[] { new(new Vector3(BrickRealTownPlan.OriginX + 64, 42, BrickRealTownPlan.OriginZ), Vector3.Zero) };
        int[] walkers = goals.Where(i => world.TryGetTownLifeGoal(i, out var walkKind, out _, out _, out _) &&
            World.TownLifeRouteGoal(walkKind)).ToArray();
        var there = new HashSet<int>();
        var home = new HashSet<int>();
        bool shopperOut = false;
        int greetedFrom = world.TownGoalGreetings;
        int shopperActor = TownLifePersonNamed("Ilse");
        // 4200 steps of 0.1 s are the 7 minutes named in the check; stages are only sampled on
        // every fifth step.
        for (int t = 0; t < 35 * 120; t++)
        {
            world.UpdateRealTownLife(0.1f, greeter, 0.4f);
            if (t % 5 != 0) continue;
            foreach (int g in walkers)
            {
                world.TryGetTownLifeGoal(g, out _, out var stage, out var carrying, out _);
                if (stage == 3) there.Add(g);
                // Home counts only for a walker already seen at stage 3, so someone starting at
                // stage 4 does not pass.
                if (stage == 4 && there.Contains(g)) home.Add(g);
                if (g == shopperActor && carrying && !world.TownLifeActorState(world.TownLifeGoalShown(g)).Hidden) shopperOut = true;
            }
        }
        foreach (int g in walkers.Where(i => !there.Contains(i)).Take(5))
        {
            world.TownLifeGoalLeft(g, out float left);
            Console.WriteLine("  (not there yet: " + TownHouse(g) + ", stage " + TownLifeStage(g) + ", " + left.ToString("0") + " m to go)");
        }
        // Integer division: with 10 walkers, 7 must arrive (10 * 3 / 4 = 7).
        check(there.Count >= walkers.Length * 3 / 4,
            $"goals/{there.Count} of {walkers.Length} walkers got where they were going in 7 minutes");
        check(home.Count >= there.Count / 2, $"goals/{home.Count} of them turned for home again");
        check(shopperActor >= 0 && shopperOut, "goals/a shopper comes out of the shop with a full bag");
        check(world.TownGoalGreetings > greetedFrom, $"goals/townsfolk meet and greet ({world.TownGoalGreetings - greetedFrom} greetings)");

        // at night the indoor people stay in, and by day the walkers are out
        // (a short step, the day is not minutes)
        for (int t = 0; t < 10; t++) world.UpdateRealTownLife(0.1f, ReadOnlySpan<TownLifePerson>.Empty, 0.02f);
        int inside = goals.Count(j => TownLifeInside(j) is true);
        for (int t = 0; t < 100; t++) world.UpdateRealTownLife(0.1f, ReadOnlySpan<TownLifePerson>.Empty, 0.4f);
        int outByDay = goals.Count(j => TownLifeInside(j) is false);
        check(inside >= goals.Length * 3 / 4 && outByDay >= goals.Length / 2,
            $"goals/{inside} of {goals.Length} indoors at night, {outByDay} out by day");
        // FirstOrDefault with -1 gives -1 when no goal is a plain "walk", which the next check
        // reports.
        int atWork = goals.FirstOrDefault(i => TownLifeGoalOf(i).Kind == "walk", -1);
        check(atWork >= 0, "goals/someone walks to work on their own route");
        if (atWork >= 0 && GoalOutdoor(atWork) && GoalVisible(atWork))
        {
            Solid();
            var walk = TownLifeGoalOf(atWork);
            check(sim.LastCraft.Contains(walk.Place) && sim.LastCraft.StartsWith("💼"),
                $"goals/X: where they go ('{sim.LastCraft}')");
            Free(150);
        }
        int chained = TownLifePersonNamed("meneer Jansen");
        check(chained >= 0 && GoalByDay(chained) && GoalVisible(chained), "goals/meneer Jansen on his chain can be stood beside");
        if (chained >= 0 && GoalByDay(chained))
        {
            Solid();
            check(sim.LastCraft.StartsWith("💼") && sim.LastCraft.Contains("Jansen"), $"goals/X: a chained walker answers ('{sim.LastCraft}')");
            Free(150);
        }
        int walkingOutside = TownLifePersonNamed("Lieve");
        if (walkingOutside >= 0 && GoalOutdoor(walkingOutside) && GoalVisible(walkingOutside))
        {
            string hint = sim.InteractHint;
            int starsBefore = sim.Stars;
            Solid();
            string craft = sim.LastCraft;
            check(craft.Contains("Bobbie") && craft.Contains("park") && sim.TownGoalTask == "walk",
                $"goals/a dog walker asks you along (hint '{hint}', '{craft}')");
            // she leads the way to the park and arrives there: +1 star
            float led = 0;
            Vector3 at = sim.Player.Position;
            // The task ends when the walk is done, so the loop stops early; 7200 frames at 1/30 s
            // give it at most four minutes.
            for (int t = 0; t < 60 * 120 && sim.TownGoalTask == "walk"; t++)
            {
                if (t % 10 == 0)
                {
                    int shown = world.TownLifeGoalShown(walkingOutside);
                    var (_, pos, _, _) = world.TownLifeActorState(shown);
                    float heading = world.TownLifeActorFacing(shown);
                    // Every tenth frame the player is put 2.2 m behind the leader along her
                    // facing, so she is followed rather than blocked.
                    var leaderTo = pos - new Vector3(MathF.Sin(heading), 0, MathF.Cos(heading)) * 2.2f;
                    place(leaderTo + new Vector3(0, 0.3f, 0), heading);
                    // Only the flat distance between placements is summed, so height changes do
                    // not add to the metres led.
                    led += Vector2.Distance(new Vector2(leaderTo.X, leaderTo.Z), new Vector2(at.X, at.Z));
                    at = leaderTo;
                }
                sim.Update(new FrameInput(), 1 / 30f);
            }
            check(sim.TownGoalTask == null && sim.Stars >= starsBefore + 1 && sim.LastCraft.Contains("We zijn er"),
                $"goals/walked along {led:0} m to the park: +1 star ('{sim.LastCraft}')");
        }
        int dog = TownLifePersonNamed("Floor");
        if (dog >= 0 && GoalVisible(dog))
        {
            // Any fetch already running is let finish first (up to 25 s), so the talk starts a
            // fresh throw.
            for (int t = 0; t < 25 * 30 && world.TownDogFetching(dog); t++) sim.Update(new FrameInput(), 1 / 30f);
            int caughtBefore = sim.Stars;
            int solvedBefore = sim.TownGoalTasksDone;
            Solid();
            string craft = sim.LastCraft;
            bool carrying = world.TownDogFetching(dog);
            for (int t = 0; t < 30 * 30 && sim.TownGoalTask == "fetch"; t++) sim.Update(new FrameInput(), 1 / 30f);
            check(craft.StartsWith("🎾") && carrying && sim.TownGoalTasksDone == solvedBefore + 1 && sim.Stars >= caughtBefore + 1,
                $"goals/the dog fetches the ball you throw: +1 star ('{craft}' / '{sim.LastCraft}')");
        }
        int kicker = TownLifePersonNamed("Jayden");
        if (kicker >= 0 && GoalVisible(kicker))
        {
            int startsBefore = sim.Stars;
            Solid();
            string craft = sim.LastCraft;
            int kicks = 0;
            for (int t = 0; t < 30 * 90 && sim.TownGoalTask == "football"; t++)
            {
                // When the ball reaches the player it is kicked back by talking instead of
                // advancing the frame, and that kick is counted.
                if (world.TownBallAtPlayer(sim.Player.Position, out _))
                {
                    Solid();
                    kicks++;
                }
                else sim.Update(new FrameInput(), 1 / 30f);
            }
            check(craft.StartsWith("⚽") && kicks >= 3 && sim.Stars >= startsBefore + 1,
                $"goals/football: {kicks} kicks back and a goal, +1 star ('{craft}' / '{sim.LastCraft}')");
        }
        int photos = sim.PhotosTaken, fish = sim.FishCaught, treats = sim.TownTreats;
        TownGoalCheck("toerist Pierre", "a photo for a tourist", 5, () => sim.PhotosTaken > photos);
        TownGoalCheck("visser Gerrit", "a fish on the angler's rod", 180, () => sim.FishCaught > fish);
        TownGoalCheck("schilder Vincent", "sitting for the painter", 180, () => sim.TownTreats > treats);
        int rolls = sim.TownTreats;
        TownGoalCheck("bakker Henk", "a roll from the baker", 5, () => sim.TownTreats > rolls);
        // Those two pass on the talk alone, with no counter to watch.
        TownGoalCheck("ridder Walter", "knighted at the castle", 5, () => true);
        TownGoalCheck("boer Teun", "feeding the farmer's hens", 5, () => true);

        // the postman hands you a letter, and taking it to its door delivers it
        int postman = TownLifePersonNamed("postbode Ria");
        if (postman >= 0 && GoalOutdoor(postman) && GoalVisible(postman))
        {
            int starsBefore = sim.Stars;
            Solid();
            string craft = sim.LastCraft;
            var letterTo = sim.TownGoalLetterTo;
            // Only with a letter is the player put at its door; without one the check still fails
            // on the null.
            if (letterTo is Vector3 door)
            {
                place(door + new Vector3(0, 0.4f, 0), 0);
                Free(20);
            }
            check(letterTo != null && sim.Stars >= starsBefore + 1 && sim.LastCraft.Contains("Bezorgd"),
                $"goals/the postman's letter delivered: +1 star ('{craft}' / '{sim.LastCraft}')");
        }

        // the bus: people waiting at a stop get on, and the car drives away with them and
        // lets one off further along. It is watched with the player standing at the spawn
        int[] bus = goals.Where(i => world.TryGetTownLifeGoal(i, out var goal, out _, out _, out _)
            && goal.Kind?.StartsWith("bus", StringComparison.Ordinal) == true).ToArray();
        var boarded = new HashSet<int>();
        var alighted = new HashSet<int>();
        // Time is moved to 0.3 and the player put at the spawn before the bus is watched, so it
        // runs from a known place.
        sim.Time.Day = 0.3f;
        place(BrickRealTownPlan.Spawn + new Vector3(0, 0.3f, 0), 0);
        var buses = BrickRealTownPlan.Buildings;
        var busModels = World.RealTownModelVehicles;
        // At most 7200 frames (four minutes at 1/30 s), ending as soon as one passenger has got
        // off.
        for (int t = 0; t < 2 * 3600 && alighted.Count == 0; t++)
        {
            sim.Update(new FrameInput(), 1 / 30f);
            if (t % 15 != 0) continue;
            foreach (int i in bus)
            {
                int stage = TownLifeStage(i);
                // Stage 1 marks boarding; getting off counts only at stage 4 for someone already
                // seen boarding.
                if (stage == 1) boarded.Add(i);
                else if (stage == 4 && boarded.Contains(i)) alighted.Add(i);
            }
            if (t % 600 == 0)
            {
                string where = "none";
                foreach (var car in world.RealTownCars)
                {
                    if (busModels is null || !busModels.TryGetValue(buses[car.Building].Model, out var parts)) continue;
                    if (car.Vehicle >= parts.Length || parts[car.Vehicle].Kind != VehicleKind.Bus) continue;
                    // A bus is only reported when its z lies within 8 of 40 past the town origin;
                    // otherwise "none" is printed.
                    if (MathF.Abs(car.Position.Z - BrickRealTownPlan.OriginZ - 40f) < 8f) where = V(car.Position);
                }
                Console.WriteLine($"  (bus at {where}; passengers: {string.Join(", ", bus.Select(TownHouse))})");
            }
        }
        check(bus.Length >= 3 && boarded.Count > 0 && alighted.Count > 0,
            $"goals/the bus takes {boarded.Count} of {bus.Length} passengers and lets {alighted.Count} off at the next stop");

        // A place in the town, relative to its origin, for the console lines.
        static string V(Vector3 at) => LocalText(at);

        TownLifeGoal TownLifeGoalOf(int index)
        {
            world.TryGetTownLifeGoal(index, out var goal, out _, out _, out _);
            return goal;
        }

        int TownLifeStage(int index)
        {
            world.TryGetTownLifeGoal(index, out _, out int stage, out _, out _);
            return stage;
        }

        // The goal person with this name, or -1.
        int TownLifePersonNamed(string name) =>
            goals.FirstOrDefault(i => world.TownLifeActorState(i).Info.Name == name, -1);

        // Who a goal person is and what the goal is about: name, kind and place.
        string TownHouse(int index)
        {
            var goal = TownLifeGoalOf(index);
            return world.TownLifeActorState(index).Info.Name + " (" + goal.Kind + (string.IsNullOrEmpty(goal.Place) ? "" : " to " + goal.Place) + ")";
        }

        // Whether the person a goal shows is indoors now; null for a goal nobody shows.
        bool? TownLifeInside(int index)
        {
            int shown = world.TownLifeGoalShown(index);
            if (shown < 0 || shown >= world.TownLifeActorCount) return null;
            return world.TownLifeActorState(shown).Hidden;
        }

        // An indoor goal person is put on the way of their goal so they are outside.
        bool GoalOutdoor(int index)
        {
            if (TownLifeInside(index) is true) world.PutTownLifeGoalOnItsWay(index, 6f);
            return TownLifeInside(index) is false;
        }

        // In daylight (a few frames at day 0.4) the person is out.
        bool GoalByDay(int index)
        {
            sim.Time.Day = 0.4f;
            Free(2);
            return GoalOutdoor(index);
        }

        // The player is put in front of the person: sixteen spots 1.5 m around them, starting at
        // their facing, until one where this very person is the nearest within 2.4 m and no door
        // offers itself instead after twelve frames.
        bool GoalVisible(int index)
        {
            int actor = world.TownLifeGoalShown(index);
            for (int step = 0; step < 16; step++)
            {
                var at = world.TownLifeActorState(actor).At;
                float angle = world.TownLifeActorFacing(actor) + step * MathF.PI / 8f;
                var spot = at + new Vector3(MathF.Sin(angle), 0f, MathF.Cos(angle)) * 1.5f;
                if (!world.TryFindTownLifeActor(spot, 2.4f, out int found, out _) || found != actor) continue;
                var look = at - spot;
                place(spot + new Vector3(0f, 0.3f, 0f), MathF.Atan2(look.X, look.Z));
                Free(12);
                if (!sim.TryRealTownDoorForInteract(out _)) return true;
            }
            return false;
        }

        // X: talk to whoever stands in front.
        void Solid() => sim.Update(new FrameInput { MountToggle = true }, 1 / 30f);

        // Lets the town run on for the given frames of 1/30 s.
        void Free(int frames)
        {
            for (int frame = 0; frame < frames; frame++) sim.Update(new FrameInput(), 1 / 30f);
        }

        // Talks to the named person and checks their task: one more task done, at least one more
        // star, and the task's own result after the given frames.
        void TownGoalCheck(string name, string what, int frames, Func<bool> done)
        {
            int index = TownLifePersonNamed(name);
            if (index < 0) { check(false, "goals/" + what + ": nobody called " + name); return; }
            sim.Time.Day = 0.4f;
            Free(2);
            if (TownLifeGoalOf(index).Kind == "walk") GoalOutdoor(index);
            if (!GoalVisible(index)) { check(false, "goals/" + what + ": nowhere to stand before " + name); return; }
            int stars = sim.Stars, tasksDone = sim.TownGoalTasksDone;
            Solid();
            string craftBefore = sim.LastCraft;
            Free(frames);
            check(sim.TownGoalTasksDone == tasksDone + 1 && sim.Stars >= stars + 1 && done(),
                "goals/" + what + ": +1 star ('" + craftBefore + "' / '" + sim.LastCraft + "')");
        }
    }

    /// <summary>The look shots FUNCRAFT_LOOK_LIFE asks for: an actor (or several) by name,
    /// and optionally a number of seconds to let the town live first (FUNCRAFT_LOOK_LIFE_SECONDS)
    /// and a thing to do: wave (talk to the actor from the camera), music (the town music).</summary>
    private static void StreetLifeLookShots(Simulation sim, Action<string, Vector3, Vector3> shot)
    {
        string names = Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_LIFE") ?? "";
        // With no names set, no shots are taken and the town is not advanced.
        if (string.IsNullOrEmpty(names)) return;
        var world = sim.World;
        // The seconds are read in the invariant culture, so "2.5" parses the same on every
        // machine; a missing or bad value skips the waiting.
        if (float.TryParse(Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_LIFE_SECONDS"),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float grow))
            for (float t = 0; t < grow; t += 0.1f) world.UpdateRealTownLife(0.1f, ReadOnlySpan<TownLifePerson>.Empty, sim.Time.Day);
        string act = Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_LIFE_ACT") ?? "";
        if (act == "music") world.PlayTownMusic(30);
        foreach (string wanted in names.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            string name = wanted.Trim();
            // Names match without regard to case; a name not found is reported and skipped, not
            // fatal.
            int a = Enumerable.Range(0, world.TownLifeActorCount)
                .FirstOrDefault(i => world.TownLifeActorState(i).Info.Name.Equals(name, StringComparison.OrdinalIgnoreCase), -1);
            if (a < 0) { Console.WriteLine("no street-life actor " + name); continue; }
            // someone who is indoors is first put on the way to their goal, so they are out to be shot
            if (world.TownLifeActorState(a).Hidden) world.PutTownLifeGoalOnItsWay(a, 25);
            var (actor, pos, _, _) = world.TownLifeActorState(a);
            float heading = world.TownLifeActorFacing(a);
            // the camera does not always sit to their front: FUNCRAFT_LOOK_LIFE_SIDE puts it
            // to their side, so the people on that side get shot from there
            var toward = new Vector3(MathF.Sin(heading), 0, MathF.Cos(heading));
            if (Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_LIFE_SIDE") == "1")
                toward = new Vector3(toward.Z, 0, -toward.X);
            // Riders are shot from 1.8, the mayor from 5 and everyone else from 3.6; the eye sits
            // at 0.45 of that distance up and looks at 0.32 of it up.
            float far = actor.Role is TownLifeRole.Cyclist or TownLifeRole.Ski or TownLifeRole.Sleigh ? 1.8f
                : actor.Role == TownLifeRole.Mayor ? 5 : 3.6f;
            var eye = pos + toward * far + new Vector3(0, far * 0.45f, 0);
            if (act == "wave") world.TalkToTownLife(a, eye);
            shot("town-life-" + name.Replace(' ', '-'), eye, pos + new Vector3(0, far * 0.32f, 0));
        }
    }
}
