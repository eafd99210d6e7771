/*
 * Helper classes that hold the state for the game's town, ride, weather, mission and story checks.
 * They drive a Simulation with fixed frame steps, read world and pack data, and either return
 * values, print console summaries or add failures and evidence to a scope passed by reference.
 * Each class keeps its inputs in public fields, so the caller must fill those fields before
 * calling any method. Private simulation records are reached through reflection, either with
 * ReadMember or with direct field and method lookups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Reads a field or property of an object by name, public or not; the simulation's private
    /// pose and seat records are checked this way.
    /// </summary>
    private static T ReadMember<T>(object source, string name)
    {
        // Only instance members are searched, so a static field or property of that name is not
        // found.
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        var type = source.GetType();
        // The field is tried first and the property second. A member that exists but holds null
        // also falls through, so a null value ends in MissingMemberException just like an absent
        // name.
        object value = type.GetField(name, flags)?.GetValue(source)
            ?? type.GetProperty(name, flags)?.GetValue(source)
            ?? throw new MissingMemberException(type.Name, name);
        // The cast unboxes the value, so T must match the stored type exactly. Reading a float
        // member as Vector3, for example, throws InvalidCastException.
        return (T)value;
    }

    private sealed partial class PersonContract
    {
        /// <summary>
        /// Must be set before FigureCount is called; the method reads Models and Parts from it.
        /// </summary>
        public RealTownPack pack;

        /// <summary>
        /// Counts the instances in the model keyed by riding.id whose part name equals part,
        /// compared with exact ordinal string equality. The ref parameters are only read.
        /// </summary>
        internal int FigureCount(string part, ref TownLifeRidingStateMachine riding, ref TrainRide rideModel)
        {
            // When the ride model does not exist, the method returns 0 without reading pack.
            if (!rideModel.exists)
                return 0;
            return System.Linq.Enumerable.Count(pack.Models[riding.id].Instances,
                i => pack.Parts[i.Part].Name == part);
        }
    }

    /// <summary>
    /// Selects a plan building whose Model string equals model exactly, with case-sensitive ordinal
    /// comparison.
    /// </summary>
    private sealed class BuildingModelFilter
    {
        public string model;

        internal bool Matches(BrickRealTownPlan.Building building)
        {
            return building.Model == model;
        }
    }

    private sealed class RideCarProbe
    {
        public int building;

        /// <summary>
        /// Returns the position of car 0 of train 0 on the given building. First throws
        /// InvalidOperationException when no such car is in RealTownRideCars.
        /// </summary>
        internal Vector3 FirstCarPosition(ref RideCheckScope scope)
        {
            return scope.world.RealTownRideCars
                .First(c => c.Building == building && c.Train == 0 && c.Car == 0)
                .Position;
        }
    }

    /// <summary>
    /// Works the same way as BuildingModelFilter: exact, case-sensitive comparison of
    /// building.Model.
    /// </summary>
    private sealed class SecondBuildingModelFilter
    {
        public string model;

        internal bool Matches(BrickRealTownPlan.Building building)
        {
            return building.Model == model;
        }
    }

    private sealed class SecondRideCarProbe
    {
        public int building;

        /// <summary>
        /// Works the same way as RideCarProbe but reads from a SecondRideCheckScope. It also throws
        /// when train 0 car 0 of the building is absent.
        /// </summary>
        internal Vector3 FirstCarPosition(ref SecondRideCheckScope scope)
        {
            return scope.world.RealTownRideCars
                .First(c => c.Building == building && c.Train == 0 && c.Car == 0)
                .Position;
        }
    }

    private sealed class WeatherProbe
    {
        public Vector3 origin;
        public Simulation sim;

        internal string Describe(Vector3 p)
        {
            // Prints p relative to origin with one decimal. For example, p (105.27, 64, 200.9)
            // with origin (100, 60, 200) gives "(5.3, 4.0, 0.9)". The town test uses the absolute
            // X and Z cast to int, which truncates toward zero, so -0.7 becomes 0.
            return $"({p.X - origin.X:0.0}, {p.Y - origin.Y:0.0}, {p.Z - origin.Z:0.0}){(BrickRealTownPlan.ContainsWorld((int)p.X, (int)p.Z) ? " IN TOWN" : "")}";
        }

        internal bool IsMovingModel(Entity entity)
        {
            // True only for an entity with a model that is not stationary and lies within 160
            // units of the simulation's spawn point.
            return entity.Model is not null && !entity.Stationary && Vector3.Distance(entity.Pos, sim.SpawnPos) < 160f;
        }

        internal string DescribeEntity(Entity entity)
        {
            return Describe(entity.Pos);
        }

        /// <summary>
        /// Sets the day, respawns the player at the spawn point, then runs 2700 updates of 1/30 s
        /// each, which is 90 simulated seconds. Particles are tallied on every 30th frame, so there
        /// are 90 snapshots, one per simulated second. The printed counts are sums over those
        /// snapshots, not distinct particles.
        /// </summary>
        internal void SampleWeather(string label, float day)
        {
            sim.Time.Day = day;
            var counts = new Dictionary<string, int>();
            var examples = new Dictionary<string, string>();
            var messages = new HashSet<string>();
            sim.Player.Spawn(sim.SpawnPos);
            for (int frame = 0; frame < 2700; frame++)
            {
                sim.Update(default(FrameInput), 0.033333335f);
                if (frame % 30 == 0)
                {
                    foreach (ParticleP particle in sim.Particles)
                    {
                        Tile tile = particle.Tile;
                        // The key is the tile text, with a suffix only when vertical speed exceeds
                        // 0.5. A particle with Vel.Y of -2 gets " falling" and one with 0.3 gets
                        // no suffix.
                        string key = tile.ToString() + (particle.Vel.Y < -0.5f ? " falling" : particle.Vel.Y > 0.5f ? " rising" : "");
                        // GetValueOrDefault returns 0 for a key not seen yet, so the first hit
                        // stores 1.
                        counts[key] = counts.GetValueOrDefault(key) + 1;
                        // Only the first particle seen for each key is kept as its example.
                        if (!examples.ContainsKey(key))
                            examples[key] = $"vel {particle.Vel} maxLife {particle.MaxLife:0.00} size {particle.Size:0.00} lift {particle.Lift:0.00} rel {particle.Pos - sim.Player.Position}";
                    }
                }
                // The HashSet removes repeats, so a message that stays set across many frames is
                // printed once.
                if (!string.IsNullOrEmpty(sim.LastCraft))
                    messages.Add(sim.LastCraft);
                if (!string.IsNullOrEmpty(sim.LastAmbientMessage))
                    messages.Add(sim.LastAmbientMessage);
            }
            // Groups are printed from most to least frequent. The weather state is read after the
            // last update.
            Console.WriteLine($"--- {label}: weather {sim.Weather.State}, particle samples (per second, 90 s):");
            foreach (KeyValuePair<string, int> pair in counts.OrderByDescending(p => p.Value))
                Console.WriteLine($"   {pair.Key}: {pair.Value}   e.g. {examples[pair.Key]}");
            // Output is capped at 20 messages.
            foreach (string message in messages.Take(20))
                Console.WriteLine("   message: " + message);
        }
    }

    private sealed class PlanProbe
    {
        public BrickRealTownPlan.Building[] plan;
        public Simulation sim;

        internal bool HasModel(string model)
        {
            // Linear scan of the plan array; true when any building's Model equals model exactly.
            return Array.Exists(plan, b => b.Model == model);
        }

        internal void Step(int count, FrameInput input)
        {
            // Feeds the same input on every frame at 1/30 s; a count of zero or less runs no
            // updates.
            for (int frame = 0; frame < count; frame++)
                sim.Update(input, 0.033333335f);
        }
    }

    private sealed class MissionShot
    {
        public string title;
        public Simulation sim;
        public WorldRenderer renderer;
        public OffscreenSurface surface;

        internal bool IsQuest(Simulation.Quest quest)
        {
            return quest.Title == title;
        }

        /// <summary>
        /// Tries nine spots in turn: eight on a 1.4-unit ring around the mission target at
        /// 45-degree steps, then the target itself. The first spot with support and a clear
        /// standing pose becomes the observer position. If QuestTargetForActive gives null, an
        /// exception is thrown before any spot is tried.
        /// </summary>
        internal void PlaceObserver()
        {
            Vector3 target = sim.QuestTargetForActive(title)
                ?? throw new InvalidOperationException("Mission target missing.");
            bool placed = false;
            for (int step = 0; step < 9; step++)
            {
                // For example, step 2 gives an angle of π/2 and an offset of (0, 0, 1.4). Step 8
                // ignores the angle and uses a zero offset.
                float angle = step * MathF.PI * 0.25f;
                Vector3 spot = target + (step == 8 ? Vector3.Zero : new Vector3(MathF.Cos(angle) * 1.4f, 0f, MathF.Sin(angle) * 1.4f));
                // Looks for support under a 0.6 by 0.6 footprint centred on the spot, limited to
                // heights within 0.7 above and below the target.
                float? support = sim.World.PartSupportHeight(
                    new Vector2(spot.X - 0.3f, spot.Z - 0.3f),
                    new Vector2(spot.X + 0.3f, spot.Z + 0.3f),
                    target.Y + 0.7f, target.Y - 0.7f);
                if (support is float height)
                {
                    // The spot is lifted 0.015 above the measured surface before the pose test.
                    spot.Y = height + 0.015f;
                    // The pose test runs on a new Player, and the simulation's own player is
                    // spawned only after the test passes.
                    if (new Player().TryLeaveSeatedPose(sim.World, spot))
                    {
                        sim.Player.Spawn(spot);
                        sim.Player.Flying = false;
                        sim.Player.Velocity = Vector3.Zero;
                        // The camera aims half a unit above the target, measured from the player's
                        // eye after spawning.
                        Vector3 look = target + Vector3.UnitY * 0.5f - sim.Player.Eye;
                        ValteTor.Core.Camera camera = ValteTor.Core.Camera.Default;
                        camera.Eye = sim.Player.Eye;
                        // Yaw is atan2(x, z), so zero yaw faces +Z. A look vector of (1, 0, 1)
                        // gives a yaw of π/4 and a pitch of 0, because pitch is atan2 of height
                        // over horizontal distance.
                        camera.Yaw = MathF.Atan2(look.X, look.Z);
                        camera.Pitch = MathF.Atan2(look.Y, new Vector2(look.X, look.Z).Length());
                        camera.Far = 80f;
                        sim.Camera = camera;
                        sim.Planetary.AdoptCompatibilityPose(1, true);
                        placed = true;
                        break;
                    }
                }
            }
            // Reached only when none of the nine spots had both support and a clear pose.
            if (!placed)
                throw new InvalidOperationException("No supported clear observer position near actual mission target.");
        }

        internal void PlaceObserverAndMount()
        {
            PlaceObserver();
            // After placement, a single 0.05 s update sends MountToggle with HotbarSet set to -1.
            sim.Update(new FrameInput { HotbarSet = -1, MountToggle = true }, 0.05f);
        }

        /// <summary>
        /// Prepares the renderer, builds a quest tracker image 460 pixels wide, renders three
        /// passes at 1280 by 720 and saves the surface as a PNG. It then records the player's
        /// style, carrying state, figure visibility, mission hint and nearby story visuals in
        /// scope.evidence.
        /// </summary>
        internal void Capture(string name, ref MissionShotScope scope)
        {
            renderer.PrepareWorldEdition(sim);
            renderer.PrewarmPlanetary(sim, null, false);
            byte[] tracker = BuildQuestsTrackerImage(sim, 460, QuestTrackerHeight(sim), out int trackerWidth, out int trackerHeight);
            renderer.SetQuestTrackerImage(tracker, trackerWidth, trackerHeight);
            // The width and height passed here must match those given to SaveRgbaAsPng, because
            // the captured buffer is saved with those dimensions.
            for (int pass = 0; pass < 3; pass++)
                renderer.RenderPass(surface, sim, true, 0, 0, 1280, 720, true, true, 1);
            SaveRgbaAsPng(surface.Capture(), 1280, 720, Path.Combine(scope.directory, name + ".png"));
            var visuals = new List<StoryMissionVisual>();
            sim.CaptureStoryMissionVisuals(sim.Camera.Eye, 128f, visuals, 1);
            scope.evidence.Add(new
            {
                Name = name,
                Style = sim.FigureStyleFor(1).ToString(),
                Carrying = sim.StoryMissionCarrying(1),
                SeesOwnFigure = sim.SeesOwnFigure(1),
                Hint = sim.StoryMissionHint(title),
                Visuals = visuals,
            });
            // This check runs after the PNG and the evidence entry are written, so a failing shot
            // still leaves its image and record.
            if (sim.StoryMissionCarrying(1) && renderer.LastHandDrawn)
                throw new InvalidOperationException("Construction hand obscures carried mission item.");
        }

        internal bool IsQuestDone(Simulation.Quest quest)
        {
            // True only for a quest with the matching title that is also marked done.
            return quest.Title == title && quest.Done;
        }
    }

    private sealed class TownLifeBenchmark
    {
        public System.Diagnostics.Stopwatch watch;
        public Vector3 feet;
        public Simulation without;
        public World.TownLifePerson[] near;
        public World.TownLifePerson[] far;

        /// <summary>
        /// The timed part covers only the first read of TownLifeActorCount. After timing, the
        /// player is spawned at feet, the area 64 units around feet in X and Z is loaded, and 240
        /// updates of 1/60 s (4 simulated seconds) run as warm-up. The watch field must be set
        /// first.
        /// </summary>
        internal (int, double) Warm(Simulation s)
        {
            watch.Restart();
            int actors = s.World.TownLifeActorCount;
            double milliseconds = watch.Elapsed.TotalMilliseconds;
            s.Player.Spawn(feet);
            s.Planetary.AdoptCompatibilityAction(1);
            s.World.EnsureArea((int)feet.X - 64, (int)feet.Z - 64, (int)feet.X + 64, (int)feet.Z + 64);
            for (int frame = 0; frame < 240; frame++)
                s.Update(default(FrameInput), 0.016666668f);
            return (actors, milliseconds);
        }

        internal (int, double) WarmWithout()
        {
            return Warm(without);
        }

        internal double TimeTownLife(Simulation s, World.TownLifePerson[] people)
        {
            // Sixty untimed calls come first, so the timed loop does not include start-up cost.
            for (int frame = 0; frame < 60; frame++)
                s.World.UpdateRealTownLife(0.016666668f, people, 0.5f);
            watch.Restart();
            for (int frame = 0; frame < 2000; frame++)
                s.World.UpdateRealTownLife(0.016666668f, people, 0.5f);
            // Converts the total milliseconds to microseconds per call. For example, 50 ms over
            // 2000 calls gives 50 × 1000 / 2000 = 25 µs.
            return watch.Elapsed.TotalMilliseconds * 1000d / 2000d;
        }

        internal double TimeUpdate(Simulation s)
        {
            watch.Restart();
            for (int frame = 0; frame < 300; frame++)
                s.Update(default(FrameInput), 0.016666668f);
            // Average milliseconds per full Update over 300 frames of 1/60 s.
            return watch.Elapsed.TotalMilliseconds / 300d;
        }

        /// <summary>
        /// TimeNear and TimeFar run the same timing on the without simulation, with different
        /// person arrays, so their results can be compared directly.
        /// </summary>
        internal double TimeNear()
        {
            return TimeTownLife(without, near);
        }

        internal double TimeFar()
        {
            return TimeTownLife(without, far);
        }

        internal double TimeUpdateWithout()
        {
            return TimeUpdate(without);
        }

        internal int ActorCountWithout()
        {
            return without.World.TownLifeActorCount;
        }
    }

    /// <summary>
    /// The goals array holds indices that are used both as goal indices and as actor indices. The
    /// photos, fish and treats fields are baselines that the caller must set before CheckGoal,
    /// because TookPhoto, CaughtFish and GaveTreat compare against them.
    /// </summary>
    private sealed class TownGoalCheck
    {
        public World world;
        public int[] goals;
        public Action<Vector3, float> place;
        public Simulation sim;
        public Action<bool, string> check;
        public int photos;
        public int fish;
        public int treats;

        internal string ActorName(int index)
        {
            return world.TownLifeActorState(index).Item1.Name;
        }

        internal int GoalFor(string name)
        {
            // Returns the first goal whose actor name matches, or -1 when none matches.
            return goals.FirstOrDefault(i => ActorName(i) == name, -1);
        }

        internal TownLifeGoal Goal(int index)
        {
            // The Try result is ignored; if the lookup fails, the returned goal is whatever the
            // out parameter holds.
            world.TryGetTownLifeGoal(index, out TownLifeGoal goal, out _, out _, out _);
            return goal;
        }

        internal int Stage(int index)
        {
            world.TryGetTownLifeGoal(index, out _, out int stage, out _, out _);
            return stage;
        }

        internal bool IsWalkGoal(int index)
        {
            return Goal(index).Kind == "walk";
        }

        internal bool IsShownInside(int index)
        {
            // Item3 of the actor state for the actor shown by this goal; IsShownOutside is its
            // negation.
            return world.TownLifeActorState(world.TownLifeGoalShown(index)).Item3;
        }

        internal bool IsShownOutside(int index)
        {
            return !world.TownLifeActorState(world.TownLifeGoalShown(index)).Item3;
        }

        /// <summary>
        /// Tries 16 spots on a 1.5-unit ring around the shown actor. It starts in front of the
        /// actor and moves in π/8 (22.5-degree) steps, so step 4 is a quarter turn from the facing.
        /// A spot counts only if the nearest-actor search within 2.4 finds this same actor. The
        /// player is then placed 0.3 higher, facing the actor, and 12 frames (0.4 s) run. The spot
        /// is accepted only when no door interaction is offered; otherwise the next angle is tried.
        /// </summary>
        internal bool StandBefore(int index)
        {
            int actor = world.TownLifeGoalShown(index);
            Vector3 actorAt = world.TownLifeActorState(actor).Item2;
            for (int step = 0; step < 16; step++)
            {
                float angle = world.TownLifeActorFacing(actor) + step * MathF.PI / 8f;
                // Sin goes to X and Cos to Z, matching the atan2(x, z) yaw used for the look
                // direction.
                Vector3 spot = actorAt + new Vector3(MathF.Sin(angle), 0f, MathF.Cos(angle)) * 1.5f;
                if (world.TryFindTownLifeActor(spot, 2.4f, out int found, out TownLifeActor _) && found == actor)
                {
                    Vector3 look = actorAt - spot;
                    place(spot + new Vector3(0f, 0.3f, 0f), MathF.Atan2(look.X, look.Z));
                    for (int frame = 0; frame < 12; frame++)
                        sim.Update(default(FrameInput), 0.033333335f);
                    if (!sim.TryRealTownDoorForInteract(out bool _))
                        return true;
                }
            }
            return false;
        }

        internal void Interact()
        {
            sim.Update(new FrameInput { MountToggle = true }, 0.033333335f);
        }

        internal void Wait(int frames)
        {
            for (int frame = 0; frame < frames; frame++)
                sim.Update(default(FrameInput), 0.033333335f);
        }

        internal bool SendOnWay(int index)
        {
            // Returns true only when, after the move, the goal is at stage 1, its shown actor is
            // outside and more than 20 units remain. Because of short-circuiting, TownLifeGoalLeft
            // is called only when the first two conditions hold.
            world.PutTownLifeGoalOnItsWay(index, 6f);
            return Stage(index) == 1
                && !world.TownLifeActorState(world.TownLifeGoalShown(index)).Item3
                && world.TownLifeGoalLeft(index, out float left)
                && left > 20f;
        }

        internal bool IsStorySource(int index)
        {
            World.RealTownLifePose at = world.RealTownLife[index];
            // True when any story source shares both the building and the vehicle of this actor's
            // pose.
            return world.TownStorySources.Any(s => s.Building == at.Building && s.Vehicle == at.Vehicle);
        }

        internal bool IsWorkWalkWithoutStory(int index)
        {
            return Goal(index).Activity == "work" && Goal(index).Kind == "walk" && !IsStorySource(index);
        }

        /// <summary>
        /// Steps in order: find the named actor, set the day to 0.4, wait 2 frames, send walk goals
        /// on their way (ignoring the result), stand in front of the actor, then take baselines,
        /// interact and wait. The check passes only when exactly one more task is done, stars rose
        /// by at least one and done() holds.
        /// </summary>
        internal void CheckGoal(string name, string what, int frames, Func<bool> done)
        {
            int index = GoalFor(name);
            if (index < 0)
            {
                check(false, "goals/" + what + ": nobody called " + name);
                return;
            }
            sim.Time.Day = 0.4f;
            Wait(2);
            if (Goal(index).Kind == "walk")
                SendOnWay(index);
            if (!StandBefore(index))
            {
                check(false, "goals/" + what + ": nowhere to stand before " + name);
                return;
            }
            // The baselines are read before Interact, so the gains counted include the interaction
            // frame.
            int stars = sim.Stars;
            int tasksDone = sim.TownGoalTasksDone;
            Interact();
            // LastCraft is read right after the interaction and again after the wait; both values
            // go into the check message.
            string craftBefore = sim.LastCraft;
            Wait(frames);
            check(sim.TownGoalTasksDone == tasksDone + 1 && sim.Stars >= stars + 1 && done(),
                "goals/" + what + ": +1 star ('" + craftBefore + "' / '" + sim.LastCraft + "')");
        }

        internal bool TookPhoto()
        {
            return sim.PhotosTaken == photos + 1;
        }

        internal bool CaughtFish()
        {
            return sim.FishCaught == fish + 1;
        }

        internal bool TaskCleared()
        {
            return sim.TownGoalTask == null;
        }

        internal bool GaveTreat()
        {
            return sim.TownTreats == treats + 1;
        }

        internal bool IsBusGoal(int index)
        {
            return Goal(index).Kind == "bus";
        }

        internal string DescribeActor(int index)
        {
            return ActorName(index) + " stage " + Stage(index).ToString()
                + (world.TownLifeActorState(index).Item3 ? " (in)" : " at " + LocalText(world.TownLifeActorState(index).Item2));
        }
    }

    private sealed class AbsentFilter
    {
        public HashSet<int> there;

        internal bool IsMissing(int index)
        {
            // True for any index not in the there set.
            return !there.Contains(index);
        }
    }

    private sealed partial class StoryFigureCheck
    {
        public IDictionary states;
        public object wim;
        public World world;
        public HashSet<string> saved;
        public object jan;
        public List<TownStoryFigurePose> poses;
        public object wheel;
        public Simulation sim;
        public WorldRenderer renderer;
        public OffscreenSurface surface;
        public List<TownStoryPropPose> props;
        public List<TownStoryMusicEvent> music;
        public object lars;

        internal object Actor(int building, int torso)
        {
            // The key puts the building in the bits above 24 and the torso in the low bits.
            // Building 3 with torso 299 gives 50331648 + 299 = 50331947. Keys stay distinct only
            // while the torso value fits in 24 bits. A null entry throws.
            return states[((long)building << 24) | (uint)torso]
                ?? throw new InvalidOperationException($"Missing real actor {building}/{torso}.");
        }

        /// <summary>
        /// Samples the wipe motion 25 times and measures the gap between the brush and a pane in
        /// the placed building. It adds a failure if the gap never drops below 0.015. It also
        /// compares the lowest point of the figure's joints from index 3 onward with the floor
        /// measured at Wim's position. The measurements are returned as an anonymous record.
        /// </summary>
        internal object CheckWimWipe(TownStoryFigurePose pose, ref StoryCheckScope scope)
        {
            RealTownPack pack = RealTownPack.Shared;
            RealTownPack.Model model = pack.Models["town-life-stad"];
            RealTownPack.Instance brush = model.Instances[305];
            RealTownPack.Figure figure = model.Figures.Single(f => f.Torso == 299);
            RealTownPack.FigureGroup arm = figure.Joints[2];
            Matrix4x4 torso = model.Instances[299].Transform;
            // The first row of the torso transform is the torso's local X axis in System.Numerics'
            // row-vector convention; the arm rotates about this axis.
            Vector3 axis = Vector3.Normalize(new Vector3(torso.M11, torso.M12, torso.M13));
            World.RealTownVehicle vehicle = World.RealTownModelVehicles["town-life-stad"][27];
            Matrix4x4 move = RealTownPack.StoryMove(vehicle.Centre, new Vector3(vehicle.Forward.X, 0f, vehicle.Forward.Y), Vector3.UnitY, pose.WorldFoot, pose.Forward, pose.Up);
            BrickRealTownPlan.Building building = BrickRealTownPlan.Buildings.First(b => b.Model == "10246");
            RealTownPack.Instance pane = pack.Models["10246"].Instances[815];
            // The building is rotated by minus a quarter turn per QuarterTurns, so 1 gives -π/2,
            // and then moved to its world position.
            Matrix4x4 placement = Matrix4x4.CreateRotationY(-building.QuarterTurns * MathF.PI * 0.5f) * Matrix4x4.CreateTranslation(BrickRealTownPlan.WorldPosition(building));
            (Vector3, Vector3) paneBounds = PartBounds(pack.Parts[pane.Part], pane.Transform * placement);
            float closest = float.PositiveInfinity;
            int touches = 0;
            for (int sample = 0; sample <= 24; sample++)
            {
                // Samples run at times 0, 0.5, and so on up to 12. Only the third joint angle is
                // used.
                float angle = RealTownPack.StoryJoints(TownStoryAction.Wipe, sample * 0.5f, 0, false, 0f, 0f, default(RealTownPack.FigureWalkingRig)).Item3;
                // The brush is moved so the arm pivot sits at the origin, rotated, moved back, and
                // then placed in the world by the story move.
                Matrix4x4 brushTransform = brush.Transform * Matrix4x4.CreateTranslation(-arm.Pivot) * Matrix4x4.CreateFromAxisAngle(axis, angle) * Matrix4x4.CreateTranslation(arm.Pivot);
                (Vector3, Vector3) brushBounds = PartBounds(pack.Parts[brush.Part], brushTransform * move);
                // Clamping each box's corner into the other gives two points that coincide on
                // every overlapping axis. For a brush spanning 0 to 1 and a pane spanning 3 to 4,
                // the points are 1 and 3, so the gap is 2. Overlapping boxes give 0.
                float gap = Vector3.Distance(
                    Vector3.Max(brushBounds.Item1, Vector3.Min(paneBounds.Item1, brushBounds.Item2)),
                    Vector3.Max(paneBounds.Item1, Vector3.Min(brushBounds.Item1, paneBounds.Item2)));
                closest = MathF.Min(closest, gap);
                if (gap < 0.015f)
                    touches++;
            }
            if (touches == 0)
                scope.failures.Add("Wim's source brush never reaches the actual transparent source pane during a wipe.");
            float lowestFoot = float.PositiveInfinity;
            foreach (RealTownPack.FigureGroup group in figure.Joints.Skip(3))
            {
                foreach (int instance in group.Instances)
                    lowestFoot = MathF.Min(lowestFoot, PartBounds(pack.Parts[model.Instances[instance].Part], model.Instances[instance].Transform * move).Item1.Y);
            }
            Vector3 at = ReadMember<Vector3>(wim, "At");
            // When no support is found the floor is NaN. Any comparison with NaN is false, so no
            // feet failure is added and the record shows NaN.
            float floor = world.PartSupportHeight(
                new Vector2(at.X - 0.16f, at.Z - 0.16f),
                new Vector2(at.X + 0.16f, at.Z + 0.16f),
                at.Y + 0.35f, at.Y - 0.35f).GetValueOrDefault(float.NaN);
            if (MathF.Abs(lowestFoot - floor) > 0.02f)
                scope.failures.Add("Wim source feet do not meet the measured component/set floor.");
            return new
            {
                Brush = pack.Parts[brush.Part].Name,
                Pane = pack.Parts[pane.Part].Name,
                PaneInstance = 815,
                PaneColour = pane.Colour,
                PaneBounds = paneBounds,
                ClosestGap = closest,
                Touches = touches,
                Samples = 25,
                LowestFoot = lowestFoot,
                Floor = floor,
            };
        }

        internal object CheckSeat(object actor, TownStoryFigurePose pose, ref StoryCheckScope scope)
        {
            // Reads World's private seat table by reflection. A missing field or a null entry ends
            // in an exception from the null-forgiving dereferences.
            var seats = (IDictionary)typeof(World).GetField("_miniNpcSeats", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(world)!;
            object seat = seats[pose.Identity.Key]!;
            object ride = ReadMember<object>(seat, "Ride");
            int train = ReadMember<int>(seat, "Train");
            int car = ReadMember<int>(seat, "Car");
            object rideCar = ride.GetType().GetMethod("Car")!.Invoke(ride, new object[] { train, car })!;
            var carSeats = (World.RealTownRideSeat[])rideCar.GetType().GetProperty("Seats")!.GetValue(rideCar)!;
            // The last three slots receive SeatFrame's results. Reflection copies ref and out
            // values back into this array, so frame[4] is read after the call.
            object[] frame = { ride, train, car, carSeats[ReadMember<int>(seat, "Seat")], Vector3.Zero, Vector3.Zero, Vector3.Zero };
            typeof(World).GetMethod("SeatFrame", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(world, frame);
            // The hip is the actor's position raised along its up vector by its ride hip height.
            // It must lie within 0.01 of the seat position or a failure is added.
            Vector3 hip = ReadMember<Vector3>(actor, "At") + ReadMember<Vector3>(actor, "Up") * ReadMember<float>(actor, "RideHipHeight");
            float offset = Vector3.Distance(hip, (Vector3)frame[4]);
            if (offset > 0.01f)
                scope.failures.Add("Actual source hip is not on its reserved moving seat.");
            return new
            {
                Train = train,
                Car = car,
                Seat = ReadMember<int>(seat, "Seat"),
                Hip = hip,
                SeatPosition = (Vector3)frame[4],
                Offset = offset,
            };
        }
    }
}
