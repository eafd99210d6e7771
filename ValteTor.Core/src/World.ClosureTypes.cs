/*
 * Holds small helper types nested in World. One merges town mini-story bindings that share a model
 * and torso. Several others each hold a captured value or two and expose an instance method shaped
 * as a predicate or callback: matching set keys, measuring reach from the feet, matching ride
 * buildings and models, and adding town life actors. The rest are two enums, a static cache of
 * delegates, and auto-layout structs that bundle a reader, writer, search state or geometry.
 */
using System.Numerics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    private sealed partial class MiniBindingMerger
    {
        /// <summary>
        /// Prop bindings are concatenated before story bindings, so when a key repeats, the later
        /// binding is merged over the earlier one. The first binding for a key is stored unchanged.
        /// </summary>
        internal Dictionary<(string Model, int Torso), TownMiniStoryBinding> MergeBindings()
        {
            var result = new Dictionary<(string Model, int Torso), TownMiniStoryBinding>();
            foreach (var binding in BrickRealTownPlan.MiniStoryPropBindings.Concat(BrickRealTownPlan.MiniStoryBindings))
            {
                var key = (binding.Model, binding.Torso);
                if (!result.TryGetValue(key, out var current))
                {
                    result.Add(key, binding);
                    continue;
                }
                // Props are merged by name. Earlier props are added first, so a later prop with
                // the same name replaces the earlier one.
                var props = new Dictionary<string, TownMiniStoryOwnedProp>();
                foreach (var prop in current.Props)
                {
                    props[prop.Name] = prop;
                }
                foreach (var prop in binding.Props)
                {
                    props[prop.Name] = prop;
                }
                // Fields not listed here come from the later binding. Each listed field keeps the
                // later value only when it is set: Vehicle at 0 or above, a non-empty string, or a
                // Route with at least two points. For example, an earlier Vehicle of 3 and a later
                // Vehicle of -1 give 3. A DoorKey of 0 or above carries Outside and Inside along
                // with it. PropFloorDrop takes the larger value, RideOutOfReach is true if either
                // is, and Provenance joins both with "; ".
                result[key] = binding with
                {
                    Vehicle = binding.Vehicle >= 0 ? binding.Vehicle : current.Vehicle,
                    Name = binding.Name.Length > 0 ? binding.Name : current.Name,
                    StoryId = binding.StoryId.Length > 0 ? binding.StoryId : current.StoryId,
                    Props = props.Values.ToArray(),
                    PropFloorDrop = MathF.Max(binding.PropFloorDrop, current.PropFloorDrop),
                    RideOutOfReach = binding.RideOutOfReach || current.RideOutOfReach,
                    Job = binding.Job.Length > 0 ? binding.Job : current.Job,
                    Route = binding.Route.Length > 1 ? binding.Route : current.Route,
                    Outside = binding.DoorKey >= 0 ? binding.Outside : current.Outside,
                    Inside = binding.DoorKey >= 0 ? binding.Inside : current.Inside,
                    DoorKey = binding.DoorKey >= 0 ? binding.DoorKey : current.DoorKey,
                    Provenance = current.Provenance + "; " + binding.Provenance,
                };
            }
            return result;
        }
    }

    private sealed class OwnSetKeys
    {
        public PlacedTownSet @set;
        internal bool IsSetDoor(int key)
    {
        // Integer division takes the building from the key, so key 5123 belongs to building 5.
        return key / 1024 == @set.Building;
    }
        internal void WriteParts(HashSet<long> values, ref OwnColliderWriter a)
    {
        // The predicate here uses key >> 24 for the building, while IsSetDoor uses key / 1024, so the
        // two treat keys in different layouts.
        var rows = values.Where(key => key >> 24 == @set.Building).OrderBy(key => key).ToArray();
        // The count is written as an int, followed by each matching key as a long in ascending
        // order. Sorting makes the output independent of HashSet order, and a reader must read the
        // count before the values.
        a.writer.Write(rows.Length);
        foreach (var row in rows)
        {
            a.writer.Write(row);
        }
    }
    }

    private sealed class FeetReach
    {
        public Vector3 feet;
        public Predicate<Vector3> near;
        internal bool Near(Vector3 spot, float reach)
    {
        // Reach is measured on the XZ plane only, with a separate vertical limit of 4. With feet
        // at (0,10,0), the spot (3,12,4) is exactly 5 away, so it fails the strict test at the
        // default reach of 5.
        return Vector2.Distance(new Vector2(spot.X, spot.Z), new Vector2(feet.X, feet.Z)) < reach && MathF.Abs(spot.Y - feet.Y) < 4f;
    }
        internal bool NearAtDefaultReach(Vector3 p)
    {
        return Near(p, 5f);
    }
    }

    private sealed class MiniRideMatch
    {
        public MiniStoryState state;
        internal bool IsStateRide(RideState r)
    {
        return r.Building == state.RideBuilding;
    }
    }

    private sealed class TownLifeAdder
    {
        public BrickRealTownPlan.Building[] plan;
        public IReadOnlyDictionary<string, RealTownVehicle[]> vehicles;
        public World world;
        /// <summary>
        /// Does nothing when the model has no building in the plan or no vehicle poses; actors
        /// beyond the roster, the poses or the first 64 are dropped.
        /// </summary>
        internal void AddLife(string model, TownLifeActor[] roster)
    {
        // The plan index of the first building with this model becomes each actor's Building.
        var index = Array.FindIndex(plan, x => x.Model == model);
        if (index < 0 || !vehicles.TryGetValue(model, out var poses))
        {
            return;
        }
        // Roster entries and poses are paired by position. A pose that is not Life still uses up
        // its index, so the roster entry at that index is skipped.
        for (int i = 0; i < roster.Length && i < poses.Length && i < 64; i++)
        {
            if (poses[i].Kind != RealTownVehicle.Life)
            {
                continue;
            }
            // Index is the actor's position in _life, taken before it is added.
            var actor = new LifeActor { Building = index, Vehicle = i, Index = world._life.Count, Info = roster[i], HomeYaw = poses[i].HomeYaw };
            world._life.Add(actor);
            switch (roster[i].Role)
            {
                // A walker whose Job is "speeltuin" matches no case and falls through to default,
                // so it goes to _lifeFixed.
                case TownLifeRole.Walker when roster[i].Job != "speeltuin":
                    world._lifeWalkers.Add(actor);
                    break;
                case TownLifeRole.Dog:
                    world._lifeDogs.Add(actor);
                    break;
                case TownLifeRole.Pigeon:
                    world._lifePigeons.Add(actor);
                    break;
                case TownLifeRole.Duck or TownLifeRole.Duckling:
                    world._lifeDucks.Add(actor);
                    break;
                case TownLifeRole.Balloon:
                    // Balloons start hidden.
                    world._lifeBalloons.Add(actor);
                    actor.Hidden = true;
                    break;
                case TownLifeRole.Roundabout or TownLifeRole.SlideKid or TownLifeRole.SpinKid:
                    // Play roles are added through AddPlayActor rather than added to a list
                    // directly.
                    world.AddPlayActor(actor);
                    break;
                default:
                    world._lifeFixed.Add(actor);
                    break;
            }
        }
    }
    }

    private sealed class ModelMatch
    {
        public string model;
        internal bool IsModel(BrickRealTownPlan.Building x)
    {
        // Runs the same model test as the lambda in AddLife.
        return x.Model == model;
    }
    }

    public enum TownRobberNews
    {
        Started,
        PoliceArrive,
        PoliceCaught,
        Jailed,
        Released,
    }

    private enum Visit
    {
        None,
        Stopping,
        ToDoor,
        Inside,
        FromDoor,
    }

    /// <summary>
    /// These fields are static, so one delegate per slot is shared by every World. Each stays null
    /// until something assigns it.
    /// </summary>
    private static class CachedMethodGroups
    {
        public static Func<int, int, bool>? Outer;
        public static Func<CityOwnModelColliderDefinition, CityOwnModelColliderDefinition>? CloneOwnCollider;
        public static Func<int, float>? ChessStartHeight;
        public static Predicate<LifeActor>? IsFriend;
        public static Predicate<LifeActor>? IsIndy;
        public static Predicate<LifeActor>? IsRobberActor;
        public static Predicate<LifeActor>? IsTover;
        public static Predicate<LifeActor>? IsMoonLife;
        public static Predicate<LifeActor>? IsNinjagoFolk;
    }

    /// <summary>
    /// LayoutKind.Auto lets the runtime order the fields, so none of these structs can be
    /// marshalled to unmanaged code. This one carries two running searches: the nearest purpose
    /// and, separately, the nearest purpose behind glass, each with its own best distance.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct NearestPurposeSearch
    {
        public World world;
        public Vector3 feet;
        public float best;
        public RealTownResidentPurpose nearest;
        public float bestBehindGlass;
        public RealTownResidentPurpose behindGlass;
    }
    [StructLayout(LayoutKind.Auto)]
    private struct VehicleValueReader
    {
        public BinaryReader reader;
    }
    [StructLayout(LayoutKind.Auto)]
    private struct FrameAxes
    {
        public Vector3 r1;
        public Vector3 r0;
        public Vector3 u1;
        public Vector3 u0;
        public Vector3 f1;
        public Vector3 f0;
    }
    [StructLayout(LayoutKind.Auto)]
    private struct OwnColliderWriter
    {
        public BinaryWriter writer;
    }
    [StructLayout(LayoutKind.Auto)]
    private struct LaneRange
    {
        public LifeLane lane;
        public float from;
        public float to;
    }
    [StructLayout(LayoutKind.Auto)]
    private struct ResidentValueReader
    {
        public BinaryReader reader;
    }
    [StructLayout(LayoutKind.Auto)]
    private struct RideValueReader
    {
        public BinaryReader reader;
    }
    [StructLayout(LayoutKind.Auto)]
    private struct CityLineScope
    {
        public (string City, bool Local, float CenterX, float CenterZ, Vector2[] Points) line;
    }
    [StructLayout(LayoutKind.Auto)]
    private struct SmoothedLine
    {
        public int count;
        public Vector2[] smooth;
    }
    [StructLayout(LayoutKind.Auto)]
    private struct SideSegmentList
    {
        public List<(int Slot, int Kind, Vector2 Point)> sideSegments;
    }
}
