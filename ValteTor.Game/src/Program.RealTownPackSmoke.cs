/*
 * Smoke-tests the Friends part of the brick town. It checks that each listed set stands in the
 * building plan, that the shared pack's doll figures have joints, and that, in daylight, enough
 * street-life actors appear on the lanes and cover ground. It then drives the player through a
 * chat, a song and a balloon hand-out, follows two goal carriers, and checks the horses, the
 * ambulance and the camper. The actor list `friends` is built once after the day is set, and the
 * local `Friend` helper searches it. Every result goes through `check`, and the player is moved
 * with `place`.
 */
using System.Numerics;
using ValteTor.Core;
using static ValteTor.Core.World;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// De Friends-buurt op zijn dak: alle Friends-sets staan, bij daglicht lopen minstens 30
    /// mini-poppetjes over de lanes, en de meisjes op de fietsen rijden rondjes. Detectie en
    /// woorden zijn die van de speler: praten, zingen en een ballon.
    /// </summary>
    private static void RealTownFriendsSmoke(Simulation sim, Action<Vector3, float> place,
                                             Action<bool, string> check)
    {
        // One frame at 30 fps, used for every `sim.Update` step; the street-life and traffic loops
        // use their own 0.1 s step instead.
        const float Dt = 1f / 30f;
        World world = sim.World;
        var plan = BrickRealTownPlan.Buildings;

        // Alle 22 Friends-dingen staan ergens op de buurt
        var friendsThings = new[] { "vrienden-eenhoorncafe", "vrienden-plein", "vrienden-winkels",
            "vrienden-huizen", "vrienden-dierenkliniek", "vrienden-school", "vrienden-manege",
            "vrienden-waterpark", "vrienden-boomhut", "vrienden-park", "vrienden-strandhuis",
            "vrienden-surfwinkel", "30100", "30105", "vrienden-bos", "vrienden-camping",
            "vrienden-boshuis", "vrienden-hartjesvilla", "vrienden-autumnhuis", "vrienden-diner",
            "vrienden-hoofdstraat", "vrienden-theaterschool" };
        // Each listed name counts once if any plan building uses it as its model, so the check
        // passes only when every entry is found.
        int onTown = friendsThings.Count(m => Array.FindIndex(plan, b => b.Model == m) >= 0);
        check(onTown == friendsThings.Length,
              $"friends/{onTown} of {friendsThings.Length} Friends sets stand and collide");

        var pack = RealTownPack.Shared;
        // When no shared pack is loaded, the figure check is skipped entirely.
        if (pack is not null)
        {
            int figures = 0, walking = 0;
            foreach (string m in new[] { "3315", "3188", "3189", "3061", "3187", "3185", "3942",
                                         "3932" })
            {
                // Model ids missing from the pack are skipped, so only sets that are present add
                // figures.
                if (!pack.Models.TryGetValue(m, out RealTownPack.Model? set)) continue;
                figures += set.Figures.Length;
                // A figure counts as moving only when both its first and second joints have
                // instances; this indexes `Joints[0]` and `Joints[1]` directly.
                walking += set.Figures.Count(f =>
                    f.Joints[0].Instances.Length > 0 && f.Joints[1].Instances.Length > 0);
            }
            check(figures >= 8 && walking >= 8,
                  $"friends/the mini-dolls in the Friends sets move ({figures} figures, {walking}"
                  + " with a head and arms)");
        }

        // Set before the actors are collected and before any street-life updates, so the selection
        // and measurements happen in daytime behaviour.
        sim.Time.Day = 0.45f; // dag: de mensjes wandelen dan en de meiden rijden dan fietsrondjes
        int n = world.TownLifeActorCount;
        // An actor is a Friend if named Holly, if it has one of the three stationary jobs, or if
        // its job starts with "vriend-".
        var friends = Enumerable.Range(0, n)
            .Where(i => world.TownLifeActorState(i).Item1.Name == "Holly"
                     || world.TownLifeActorState(i).Item1.Job is "being-friend"
                                                              or "Friend singer" or "balloon girl"
                     || world.TownLifeActorState(i).Item1.Job.StartsWith("vriend-",
                         StringComparison.Ordinal)).ToArray();
        check(friends.Length >= 30,
              $"friends/{friends.Length} Friends mini-dolls in the street life");
        // Entries are separated by "; ". An entry is kept when it starts with "vriend-" and has
        // non-empty text after ": ", and its first space-separated token is taken. For example,
        // "vriend-plein: Mia" yields "vriend-plein:" with the colon kept; `Distinct` drops
        // repeats.
        var lanes = world.TownLifeLaneSummary().Split("; ")
            .Where(l => l.StartsWith("vriend-", StringComparison.Ordinal)
                        && l.Split(": ").Length > 1 && l.Split(": ")[1].Length > 0)
            .Select(l => l.Split(' ')[0]).Distinct().ToArray();
        check(lanes.Length >= 6,
              $"friends/Heartlake City's lanes are laid out ({string.Join(", ", lanes)})");

        // Eerst alle branden blussen
        foreach (RealTownFire fire in world.RealTownFires.ToArray())
        {
            // Up to 200 sprays per fire from a fixed offset, stopping as soon as no fires remain,
            // so watching a fire does not hold walkers in place.
            for (int s = 0; s < 200 && world.RealTownFires.Count > 0; s++)
                world.SprayRealTownFire(fire.Position + new Vector3(6f, -6f, 0f), 0.1f,
                                        out _, out _);
        }

        // Bij daglicht even laten inlopen, dan meten hoe ver elk lopend poppetje komt
        for (int s = 0; s < 100; s++)
            world.UpdateRealTownLife(0.1f, ReadOnlySpan<TownLifePerson>.Empty, 0.45f);
        // The singer, the balloon girl and the "being-friend" actors stand still, so they are left
        // out of the distance measurement.
        var walkers = friends.Where(i => world.TownLifeActorState(i).Item1.Job
                                                 is not ("balloon girl" or "Friend singer"
                                                       or "being-friend"))
                .ToArray();
        // Starting positions, taken after the 10 s warm-up above.
        var last = walkers.Select(i => world.TownLifeActorState(i).Item2).ToArray();
        var walked = new float[walkers.Length];
        // 300 steps of 0.1 s give 30 s of simulated time.
        for (int s = 0; s < 300; s++) // 30 s echte tijd
        {
            world.UpdateRealTownLife(0.1f, ReadOnlySpan<TownLifePerson>.Empty, 0.45f);
            for (int i = 0; i < walkers.Length; i++)
            {
                Vector3 now = world.TownLifeActorState(walkers[i]).Item2;
                // Only horizontal movement counts, since Y is ignored. Distance is summed per
                // step, so pacing back and forth still adds up.
                walked[i] += Vector2.Distance(new Vector2(now.X, now.Z),
                                              new Vector2(last[i].X, last[i].Z));
                last[i] = now;
            }
        }
        int farWalkers = walked.Count(m => m > 12f);
        for (int i = 0; i < walkers.Length; i++)
        {
            // Each walker under 12 m is printed with its lane, hidden state, flags, chain and fire
            // status, to help with diagnosis.
            if (walked[i] <= 12f)
            {
                var (actor, at, hidden, flags) = world.TownLifeActorState(walkers[i]);
                RealTownLifePose lane = world.RealTownLife[walkers[i]];
                // True when any story source shares this pose's building and vehicle.
                bool onChain = world.TownStorySources.Any(s => s.Building == lane.Building
                                                            && s.Vehicle == lane.Vehicle);
                Console.WriteLine($"  (not far: {actor.Name} {actor.Job} on lane {actor.Lane}, "
                    + $"{walked[i]:0.0} m, hidden {hidden}, flags {flags}, on a chain {onChain}, "
                    + $"watching a fire {world.IsTownLifeWatchingFire(walkers[i])}, "
                    + $"at {at - new Vector3(BrickRealTownPlan.OriginX, 0f,
                                             BrickRealTownPlan.OriginZ)})");
            }
        }
        // Integer arithmetic: with 10 walkers, 10 * 3 / 4 = 7 must pass. With no walkers the check
        // passes trivially.
        check(farWalkers >= walkers.Length * 3 / 4,
              $"friends/{farWalkers} of {walkers.Length} walking mini-dolls went 12 m or more in 30"
              + " s");
        // Each walker is paired with its position k so the matching `walked` entry can be read.
        // With no bike riders, `DefaultIfEmpty` gives 0 and the check fails. Passing 45 m in 30 s
        // means an average above 1.5 m/s.
        float biked = walkers.Select((i, k) => (i, k))
            .Where(t => world.TownLifeActorState(t.i).Item1.Job == "girl-on-bike")
            .Select(t => walked[t.k]).DefaultIfEmpty(0f).Average();
        check(biked > 45f, $"friends/the girls on bikes ride round ({biked:0} m in 30 s)");

        // Leo: iets tegen je aan gebabbeld
        int leo = Friend("Leo");
        if (leo >= 0)
        {
            // The offset is about 2.12 m, inside the 2.4 m search radius used just below.
            place(world.TownLifeActorState(leo).Item2 + new Vector3(1.5f, 0f, 1.5f), 0f);
            // Read before the interaction frame, while the hint still shows what is offered near
            // Leo.
            string noted = sim.InteractHint;
            bool found = world.TryFindTownLifeActor(sim.Player.Position, 2.4f, out int talker,
                                                    out TownLifeActor said);
            // `MountToggle` acts as the interact key here.
            sim.Update(new FrameInput { MountToggle = true }, Dt);
            check(found && noted.Contains("Praten")
                  && sim.LastCraft.StartsWith($"💬 {said.Name}:")
                  && said.Job.StartsWith("vriend-", StringComparison.Ordinal),
                  $"friends/X has a chat with {said.Name} ('{sim.LastCraft}')");
        }

        // Andrea: midden op straat gaat ze staan zingen en gaan de Friends dansen
        int andrea = Friend("Andrea");
        if (andrea >= 0)
        {
            // About 2.83 m from Andrea before interacting.
            place(world.TownLifeActorState(andrea).Item2 + new Vector3(2f, 0f, 2f), 0f);
            sim.Update(new FrameInput { MountToggle = true }, Dt);
            // 20 frames, about two thirds of a second, give the dancers time to start.
            for (int s = 0; s < 20; s++) sim.Update(new FrameInput(), Dt); // even echte tijd
            // `Grooves` is indexed by the same actor index as the street life.
            int dancing = friends.Count(i => world.Grooves[i]);
            check(world.FriendsSinging && dancing >= 3,
                  $"friends/Andrea sings and {dancing} dance ({sim.LastCraft})");
        }
        // De ballonnenverkoopster: eerst de oude ballon kwijt, dan geeft zij je er een
        int balloon = Friend("ballonnenmeisje Pien");
        if (balloon >= 0)
        {
            // Any old balloon on slot 1 is released first, so the check can only pass on a newly
            // given one. The 40 frames after that let the release settle.
            if (world.HasTownBalloon(1)) world.ReleaseTownBalloon(1);
            for (int s = 0; s < 40; s++) sim.Update(new FrameInput(), Dt);
            place(world.TownLifeActorState(balloon).Item2 + new Vector3(-2.5f, 0f, 1.5f), 0f);
            sim.Update(new FrameInput { MountToggle = true }, Dt);
            check(world.HasTownBalloon(1),
                  $"friends/the balloon girl gives you a balloon ({sim.LastCraft})");
            // Released again so later steps start without a balloon.
            world.ReleaseTownBalloon(1);
        }

        // De Friends weten wat ze van plan zijn, en maken dat ook waar: een puppy komt uit
        // de dierenkliniek, en donuts komen uit de bakker en gaan aan de straat kletsen
        int[] goalFriends = world.TownLifeGoalActors().Where(world.IsTownFriend).ToArray();
        // Goals whose kind is null or "twin" are not counted as designed goals.
        int goalsDesigned = BrickRealTownPlan.FriendsGoals.Count(g => g.Kind
            is not (null or "twin"));
        int goalsWithRoute = goalFriends.Count(world.IsTownLifeGoal);
        check(goalFriends.Length == goalsDesigned && goalsDesigned >= 10 && goalsWithRoute
                  == goalsDesigned,
              $"friends/{goalFriends.Length} of {goalsDesigned} Friends with a goal,"
              + $" {goalsWithRoute} with a route");
        foreach (int carrier in new[] { Friend("Stephanie"), Friend("Lynn") })
        {
            if (carrier < 0)
            {
                check(false, "friends/no Friend with a goal to watch");
                continue;
            }
            // Started at distance 0 only to read the full route length, then restarted 2 m before
            // the end so the drop happens within the loop.
            world.PutTownLifeGoalOnItsWay(carrier, 0f);
            world.TownLifeGoalLeft(carrier, out float routeLength);
            world.PutTownLifeGoalOnItsWay(carrier, routeLength - 2f); // een paar stappen voorbij
            bool dropped = false;
            // At most 700 steps of 0.1 s, which is 70 s of simulated time.
            for (int s = 0; s < 700 && !dropped; s++)
            {
                world.UpdateRealTownLife(0.1f, ReadOnlySpan<TownLifePerson>.Empty, 0.45f);
                world.TryGetTownLifeGoal(carrier, out _, out _, out bool on, out _);
                // A drop is when the goal is on and the actor shown for it is no longer hidden.
                dropped = on && !world.TownLifeActorState(
                    world.TownLifeGoalShown(carrier)).Item3;
            }
            var (dropper, _, _, _) = world.TownLifeActorState(carrier);
            if (carrier == Friend("Lynn"))
                check(dropped, $"friends/{dropper.Name} comes out of the pet clinic with her"
                               + " puppy");
            else
            {
                check(dropped, $"friends/{dropper.Name} comes out of the donut bakery with a"
                               + " box of donuts");
                if (dropped)
                {
                    // The player stands near the shown goal actor, not near the carrier.
                    place(world.TownLifeActorState(
                          world.TownLifeGoalShown(carrier)).Item2 + new Vector3(2f, 0f, 2f),
                          0f);
                    sim.Update(new FrameInput { MountToggle = true }, Dt);
                    check(sim.LastCraft.Contains($"{dropper.Name}:")
                          && sim.LastCraft.Contains("donuts"),
                          $"friends/{dropper.Name} tells you about her donuts"
                          + $" ('{sim.LastCraft}')");
                }
            }
        }

        // De manege: paarden om op te rijden
        int horses = RealTownModelVehicles
                        is { } onModels
            && onModels.TryGetValue("vrienden-manege", out RealTownVehicle[]? gear)
                ? gear.Count(v => v.Kind == RealTownVehicle.Horse) : 0;
        // Zero when there is no model-vehicle table or it has no riding-centre entry.
        check(horses >= 3, $"friends/the riding centre has {horses} horses to ride");

        // De ambulance rijdt: meer dan vijf meter van waar hij stond
        int ambulance = Array.FindIndex(plan, b => b.Model == "vrienden-ambulance");
        // Starting positions of cars whose building's model is the ambulance.
        Vector3[] earlier = world.RealTownCars.Where(IsAmbulance)
            .Select(c => c.Position).ToArray();
        float driven = 0f;
        int drivenSeconds = 0;
        // Up to 900 steps (90 s), ending early once more than 5 m has been covered.
        for (int s = 1; s <= 900 && driven <= 5f; s++)
        {
            world.UpdateRealTownTraffic(0.1f, ReadOnlySpan<Vector3>.Empty);
            Vector3[] later = world.RealTownCars.Where(IsAmbulance)
                .Select(c => c.Position).ToArray();
            // Distance counts only when exactly one ambulance exists both before and after the
            // step; otherwise it reads 0.
            driven = earlier.Length == 1 && later.Length == 1
                ? Vector3.Distance(earlier[0], later[0])
                : 0f;
            // Integer division truncates: step 37 reports 3 s.
            drivenSeconds = s / 10;
        }
        check(ambulance >= 0 && driven > 5f,
              $"friends/the ambulance drives through Heartlake ({driven:0.0} m in"
              + $" {drivenSeconds} s)");

        // De camper: precies één, geparkeerd op z'n plek
        RealTownVehicle[] onCamp = RealTownModelVehicles is { } modelVehicles
            && modelVehicles.TryGetValue("vrienden-camper", out RealTownVehicle[]? campers) ? campers : [];
        int campBuilding = Array.FindIndex(plan, b => b.Model == "vrienden-camper");
        // Exactly one vehicle, of kind car, parked, and named "de camper" for the camper building.
        check(campBuilding >= 0 && onCamp.Length == 1
              && onCamp[0].Kind == RealTownVehicle.Car && onCamp[0].Parked
              && RealTownVehicleName(campBuilding, onCamp[0]) == "de camper",
              "friends/Mia's camper stands at the campsite, ready to drive");

        // --- helpers ---
        static bool IsAmbulance(RealTownCar car) => car.Building >= 0 && BrickRealTownPlan.Buildings[car.Building].Model == "vrienden-ambulance";

        // Returns the first `friends` index whose name matches exactly, or -1. The single-actor
        // scenes skip on -1, while the goal loop reports a failed check instead.
        int Friend(string name)
        {
            foreach (int i in friends)
                if (world.TownLifeActorState(i).Item1.Name == name) return i;
            return -1;
        }
    }
}
