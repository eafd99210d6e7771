/*
 * Provides helper state and steps for scripted checks that drive a live Simulation and record what
 * it produces. ImportedTrainRideScene works on one imported ride. It steps the simulation, finds
 * standing spots, renders and saves observer frames, and measures camera and rider geometry
 * against the source CAD car parts, throwing InvalidOperationException when a measurement fails
 * and returning anonymous diagnostic objects otherwise. MachineFieldScope clears a fixed block
 * area, builds a circuit device on it, flips a switch through the aim-and-use path, clicks menu
 * buttons through screen coordinates and captures screenshots, recording each outcome with
 * Program.RecordMachineCheck into a tally passed by reference. Both classes share one Simulation
 * through their sim field, and several helpers change its player, camera or UI state without
 * restoring it.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using ValteTor.Common;
using ValteTor.Common.Browser;
using ValteTor.Core;
using ValteTor.Render;
using NAudio.Wave;
using System.IO.Compression;
using System.Text.Json;
using System.Numerics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using static ValteTor.Core.BlockType;

namespace ValteTor.Game;

internal static partial class Program
{
    private sealed partial class ImportedTrainRideScene
    {
        public Simulation sim;
        public World world;
        public RealTownPack pack;
        public RealTownPack.Model cad;
        public World.RealTownRide source;
        public World.RealTownRideCar carSource;
        public BrickRealTownPlan.ImportedTrainDefinition spec;
        public (string modelId, string partner) modelPair;
        /// <summary>
        /// Building index whose car poses Orders returns; partnerBuilding is the index that the two
        /// partner predicates match.
        /// </summary>
        public int building;
        public int partnerBuilding;
        /// <summary>
        /// carIndex selects the ridden car in train 0 and indexes spec.Cars; seatIndex selects a
        /// seat within that car's spec.
        /// </summary>
        public int carIndex;
        public int seatIndex;

        /// <summary>
        /// Both partner predicates test only the building, so they give the same answer for every
        /// pose.
        /// </summary>
        internal bool IsPartnerStationCar(World.RealTownRideCarPose c)
        { return c.Building == partnerBuilding; }

        internal bool IsPartnerCarriage(World.RealTownRideCarPose c)
        { return c.Building == partnerBuilding; }

        /// <summary>
        /// Advances the simulation by one 0.1 s step whose input carries only HotbarSet -1 plus the
        /// mount-toggle and camera-cycle flags, both off by default.
        /// </summary>
        internal void Act(bool x = false, bool c = false)
        {
            sim.Update(
                new FrameInput { HotbarSet = -1, MountToggle = x, CycleCameraView = c },
                .1f);
        }

        /// <summary>
        /// Sorts this building's car poses by train, then car, giving a fixed order that
        /// ViewBlockerAt walks and that the Single lookups for train 0, car carIndex search.
        /// </summary>
        internal World.RealTownRideCarPose[] Orders()
        {
            return world.RealTownRideCars.Where(p => p.Building == building).OrderBy(p => p.Train)
.ThenBy(p => p.Car).ToArray();
        }

        /// <summary>
        /// Asks the world for part support under a 0.6 by 0.6 square centred on at in X and Z,
        /// searched from at.Y + above down to at.Y - below; null means nothing supports that band.
        /// </summary>
        internal float? SupportHeight(Vector3 at, float above, float below)
        {
            return world.PartSupportHeight(
                new Vector2(at.X - .3f, at.Z - .3f), new Vector2(at.X + .3f, at.Z + .3f),
                at.Y + above, at.Y - below);
        }

        /// <summary>
        /// Tries up to 37 spots: the target itself, then rings of 12 at 30-degree steps with radius
        /// 0.45, 0.9 and 1.35. The first spot with support within 1.1 above and 1.5 below, and that
        /// a seated pose can be left into, becomes the player's position.
        /// </summary>
        internal Vector3 StandNear(Vector3 target)
        {
            for (int r = 0; r < 4; r++)
            {
                for (int a = 0; a < (r == 0 ? 1 : 12); a++)
                {
                    float angle = a * MathF.PI * 2 / 12;
                    var at = target + new Vector3(MathF.Cos(angle) * r * .45f, 0,
                        MathF.Sin(angle) * r * .45f);
                    var support = SupportHeight(at, 1.1f, 1.5f);
                    if (support == null)
                    {
                        continue;
                    }
                    // Feet are lifted 0.015 above the measured surface before the pose test.
                    at.Y = support.Value + .015f;
                    // A fresh Player runs the test, so the simulation's own player is only moved
                    // once a spot passes.
                    if (new Player().TryLeaveSeatedPose(world, at))
                    {
                        // After spawning, flying is cleared and velocity zeroed so the player
                        // starts grounded and at rest.
                        sim.Player.Spawn(at);
                        sim.Player.Flying = false;
                        sim.Player.Velocity = Vector3.Zero;
                        return at;
                    }
                }
            }
            throw new InvalidOperationException("No measured supported, clear station observer at " + target);
        }

        /// <summary>
        /// Fixes cloud time at 40, prewarms, renders three full 1280x720 passes into the shared
        /// surface, then saves the capture as a PNG in the receipt directory and returns its file
        /// name.
        /// </summary>
        internal string WriteObserverFrame(string tag, ref Program.ImportedTrainReceipt a, ref Program.ImportedTrainFrames b)
        {
            b.renderer.PrepareWorldEdition(sim);
            b.renderer.SetCloudTimeForHarness(40);
            b.renderer.PrewarmPlanetary(sim);
            for (int i = 0; i < 3; i++)
            {
                b.renderer.RenderPass(b.surface, sim, true, 0, 0, 1280, 720, true, true, 1);
            }
            // A frame in which no imported-town instances were drawn fails instead of being saved.
            if (b.renderer.LastRealTownInstances == 0)
            {
                throw new InvalidOperationException("No production source CAD instances rendered.");
            }
            // The ordinal lives in the frames struct passed by ref, so it grows across calls: the
            // first call writes 01-<modelId>-<tag>.png, the next 02-.
            string name = $"{++b.ordinal:00}-{modelPair.modelId}-{tag}.png";
            Program.SaveRgbaAsPng(b.surface.Capture(), 1280, 720, System.IO.Path.Combine(a.directory, name));
            return name;
        }

        /// <summary>
        /// Reads the renderer's private planetary capture through reflection to show the local
        /// rider figure was submitted for drawing, and measures whether the camera sits outside the
        /// ridden car. The JSON file is written before the last three checks, so it exists even
        /// when one of them throws.
        /// </summary>
        internal object OutsideObserverState(ref Program.ImportedTrainReceipt a, ref Program.ImportedTrainFrames b)
        {
            // If a field is missing, GetField returns null and the null-forgiving access throws
            // NullReferenceException.
            var capture = (PlanetaryVisualCapture)typeof(WorldRenderer)
                .GetField("_planetCapture", System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic)!.GetValue(b.renderer)!;
            var meshes = (List<BrowserVisualMeshPose>)typeof(PlanetaryVisualCapture)
                .GetField("_meshes", System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic)!.GetValue(capture)!;
            var assets = (Dictionary<string, BrowserVisualMesh>)typeof(WorldRenderer)
                .GetField("_planetAssets", System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic)!.GetValue(b.renderer)!;
            // Rider meshes are the poses under the universe:local:1: key prefix; their index
            // counts are summed into drawn below.
            var riders = meshes.Where(p => p.Key.StartsWith("universe:local:1:", StringComparison.Ordinal)).ToArray();
            int drawn = 0; var diagnostics = new List<object>(); int screenRejected = 0;
            var eye = sim.Planetary.Actor(1).ViewEye;
            // Origin is the viewer eye snapped down to multiples of 32 on each axis (eye X 70.4
            // gives 64, eye X -5 gives -32); each sampled box centre is added to it before
            // conversion to the town frame.
            var origin = new PlanetVector(Math.Floor(eye.X / 32) * 32, Math.Floor(eye.Y / 32) * 32, Math.Floor(eye.Z / 32) * 32);
            foreach (var p in riders)
            {
                // Every rider pose must have a registered asset; one missing asset fails the whole
                // check.
                if (!assets.TryGetValue(p.MeshKey, out var asset))
                {
                    throw new InvalidOperationException("Actual rider mesh is not registered for native drawing: " + p.MeshKey);
                }
                drawn += asset.Indices.Length;
                // The second colon-separated field of the mesh key is parsed as a slot; only slots
                // 1, 2, 13 and 14 are sampled, while other or unparsable keys still count toward
                // drawn.
                var keyParts = p.MeshKey.Split(':');
                if (keyParts.Length < 2 || !int.TryParse(keyParts[1], out int slot) ||
                    slot is not (1 or 2 or 13 or 14))
                {
                    continue;
                }
                var min = new Vector3(float.PositiveInfinity);
                var max = new Vector3(float.NegativeInfinity);
                var matrix = p.Transform;
                // Vertices are packed 11 floats each with the position first; the loop stops
                // before a trailing partial record.
                for (int vertex = 0; vertex + 10 < asset.Vertices.Length; vertex += 11)
                {
                    float x = asset.Vertices[vertex], y = asset.Vertices[vertex + 1], z = asset.Vertices[vertex + 2];
                    // The transform is a 12-float array: basis columns at 0-2, 3-5 and 6-8 and the
                    // translation at 9-11, applied to each vertex to grow a world-space bounding
                    // box.
                    var world = new Vector3(
                        matrix[9] + matrix[0] * x + matrix[3] * y + matrix[6] * z,
                        matrix[10] + matrix[1] * x + matrix[4] * y + matrix[7] * z,
                        matrix[11] + matrix[2] * x + matrix[5] * y + matrix[8] * z);
                    min = Vector3.Min(min, world);
                    max = Vector3.Max(max, world);
                }
                // A centre that cannot be mapped back into the source town frame throws rather
                // than being skipped.
                if (!sim.Planetary.Legacy.TryToOriginal(origin + PlanetVector.From((min + max) * .5f),
                    out var wPos, out _))
                {
                    throw new InvalidOperationException(
                        "Submitted avatar centre cannot be projected to its source town frame.");
                }
                // Samples for which ViewBlockerAt finds no triangle between the camera and the
                // centre are counted in screenRejected.
                var found = ViewBlockerAt(wPos);
                if (found == null)
                {
                    screenRejected++;
                }
                diagnostics.Add(new { mesh = p.MeshKey, plan = wPos, viewerBlock = found });
            }
            // Checked after the loop, so an empty rider list reaches this throw; drawn is zero
            // only if every rider asset has no indices.
            if (riders.Length == 0 || drawn == 0)
            {
                throw new InvalidOperationException(
                    "No seated player geometry in the actual outside native draw capture.");
            }
            // Single throws unless exactly one pose is train 0, car carIndex; the camera eye is
            // then moved into that car's local frame through the inverted pose matrix.
            var mine = Orders().Single(p => p.Train == 0 && p.Car == carIndex);
            Matrix4x4.Invert(Program.Move(carSource, mine), out var inv);
            var lo = new Vector3(float.PositiveInfinity);
            var hi = new Vector3(float.NegativeInfinity);
            var eyeLocal = Vector3.Transform(sim.Camera.Eye, inv);
            float surfaceDistance = float.PositiveInfinity;
            // Builds the car-local bounding box of all source part vertices and the smallest
            // squared distance from the local eye to any source triangle; the square root is taken
            // once afterwards.
            foreach (var sampled in carSource.Instances)
            {
                var instance = cad.Instances[sampled];
                var drawnPart = pack.Parts[instance.Part];
                for (int i = 0; i < drawnPart.Positions.Length; i++)
                {
                    var local = Vector3.Transform(drawnPart.Positions[i], instance.Transform);
                    lo = Vector3.Min(lo, local); hi = Vector3.Max(hi, local);
                }
                for (int i = 0; i + 2 < drawnPart.Indices.Length; i += 3)
                {
                    surfaceDistance = MathF.Min(surfaceDistance, Program.TriangleDistanceSquared(eyeLocal,
                        Vector3.Transform(drawnPart.Positions[drawnPart.Indices[i]], instance.Transform),
                        Vector3.Transform(drawnPart.Positions[drawnPart.Indices[i + 1]], instance.Transform),
                        Vector3.Transform(drawnPart.Positions[drawnPart.Indices[i + 2]], instance.Transform)));
                }
            }
            surfaceDistance = MathF.Sqrt(surfaceDistance);
            // Outside means the eye lies beyond the box on at least one axis; an eye exactly on a
            // face counts as inside.
            bool outside = eyeLocal.X < lo.X || eyeLocal.X > hi.X || eyeLocal.Y < lo.Y ||
                eyeLocal.Y > hi.Y || eyeLocal.Z < lo.Z || eyeLocal.Z > hi.Z;
            // minimumSourceSurfaceDistance records the same 0.04 threshold the check below
            // applies; viewerBlockRejections is true only when every sample found a blocker.
            var result = new { localRiderCount = riders.Length, localRiderVertexIndexCount = drawn,
                localRiderMeshKeys = riders.Select(p => p.MeshKey).ToArray(),
                viewerSitting = sim.Player.Sitting,
                peerWatchedByThisClient = sim.WatchedOnTownRide(1),
                peerOwnFiguresVisibleToThisClient = sim.SeesOwnFigure(1),
                outsideEye = sim.Camera.Eye,
                ownCarMotionalLocal = eyeLocal, sourceCarLocalMin = lo, sourceCarLocalMax = hi,
                outsideSourceBody = outside,
                minimumSourceSurfaceDistance = 0.04f,
                viewSourceSurfaceDistance = surfaceDistance,
                screenRejectedSamples = screenRejected,
                viewerBlockRejections = screenRejected == 0, samples = diagnostics };
            File.WriteAllText(System.IO.Path.Combine(a.directory, modelPair.modelId + "-outside-visibility.json"),
                JsonSerializer.Serialize(result, a.json));
            if (diagnostics.Count == 0)
            {
                throw new InvalidOperationException(
                    "No actual submitted avatar head/torso diagnostic samples.");
            }
            // The eye must be outside the box and at least 0.04 from every triangle; an infinite
            // distance, from a car with no triangles, also fails.
            if (!outside || !float.IsFinite(surfaceDistance) || surfaceDistance < .04f)
            {
                throw new InvalidOperationException(
                    "Outside camera is inside or intersects the original source car body.");
            }
            return result;
        }

        /// <summary>
        /// Same test as IsSeatCar: train 0 and the ridden car index.
        /// </summary>
        internal bool IsRiddenCar(World.RealTownRideCarPose p)
        { return p.Train == 0 && p.Car == carIndex; }

        /// <summary>
        /// Finds the nearest triangle of any car in this building crossing the straight segment
        /// from the camera eye to target, testing in each car's local frame, and returns an
        /// anonymous record of that hit or null.
        /// </summary>
        internal object? ViewBlockerAt(Vector3 target)
        {
            // best is a fraction along the segment, starting at 1 (the target); each accepted hit
            // lowers it, so only the closest hit survives.
            float best = 1; object? q = null;
            foreach (var p in Orders())
            {
                var car = source.Trains[p.Train][p.Car];
                Matrix4x4.Invert(Program.Move(car, p), out var m);
                // Both segment ends are moved into car-local space so part instance transforms
                // apply without the car pose.
                var eye = Vector3.Transform(sim.Camera.Eye, m);
                var t = Vector3.Transform(target, m);
                foreach (int v in car.Instances)
                {
                    var i = cad.Instances[v]; var part = pack.Parts[i.Part];
                    for (int x = 0; x + 2 < part.Indices.Length; x += 3)
                    {
                        // Materials are per triangle; triangles past the end of the list, and
                        // those whose material is 16, take the instance colour.
                        uint c = x / 3 < part.Materials.Length ? part.Materials[x / 3] : 16u;
                        if (c == 16u)
                        {
                            c = i.Colour;
                        }
                        // Triangles with 3 in the material's top byte are never counted as
                        // blockers.
                        if (c >> 24 == 3u)
                        {
                            continue;
                        }
                        var pa = Vector3.Transform(part.Positions[part.Indices[x]], i.Transform);
                        var pb = Vector3.Transform(part.Positions[part.Indices[x + 1]], i.Transform);
                        var pc = Vector3.Transform(part.Positions[part.Indices[x + 2]], i.Transform);
                        // distance is a fraction of the segment, as the Lerp below shows; hits
                        // within 0.001 of the eye or not nearer than best are dropped. For a
                        // 4-unit segment a hit at 0.5 gives planDistance 2 and point at its
                        // midpoint.
                        if (!Program.SegmentTriangle(eye, t, pa, pb, pc, out float distance) || distance < .001f ||
                            distance >= best)
                        {
                            continue;
                        }
                        // Hits in the last 1.5% of the segment, next to the target, are not
                        // counted.
                        if (distance > .985f)
                        {
                            continue;
                        }
                        best = distance;
                        q = new
                        {
                            car = p.Car,
                            part = v,
                            name = part.Name,
                            material = c,
                            rayDistance = distance,
                            planDistance = Vector3.Distance(eye, t) * distance,
                            point = Vector3.Lerp(eye, t, distance)
                        };
                    }
                }
            }
            return q;
        }

        /// <summary>
        /// Measures the world's ride eye for index 1 against the ridden car: it must clear every
        /// source triangle by 0.04, and in cockpit view the camera must sit within 0.05 of it.
        /// Returns the eye data, clearances and the selected seat spec.
        /// </summary>
        internal object TestObserverState()
        {
            if (!world.TryGetRealTownRideEyes(1, out var seat, out var look, out var sitEye))
            {
                throw new InvalidOperationException("No production rider eye.");
            }
            var mine = Orders().Single(c => c.Train == 0 && c.Car == carIndex);
            if (!Matrix4x4.Invert(Program.Move(carSource, mine),
                out var inv))
            {
                throw new InvalidOperationException("Invalid car basis.");
            }
            // Only the seat eye is moved into the ridden car's local frame for the distance and
            // floor tests.
            var eyeLocal = Vector3.Transform(seat, inv);
            float distance = float.PositiveInfinity; float floor = float.PositiveInfinity;
            foreach (int v in carSource.Instances)
            {
                var i = cad.Instances[v]; var p = pack.Parts[i.Part];
                for (int x = 0; x + 2 < p.Indices.Length; x += 3)
                {
                    var pa = Vector3.Transform(p.Positions[p.Indices[x]], i.Transform);
                    var pb = Vector3.Transform(p.Positions[p.Indices[x + 1]], i.Transform);
                    var pc = Vector3.Transform(p.Positions[p.Indices[x + 2]], i.Transform);
                    distance = MathF.Min(distance, Program.TriangleDistanceSquared(eyeLocal, pa, pb, pc));
                    // XZ-only barycentric height under the eye.
                    float denominator = (pb.Z - pc.Z) * (pa.X - pc.X) + (pc.X - pb.X) * (pa.Z - pc.Z);
                    // Triangles seen edge-on from above have a near-zero denominator and cannot
                    // cover a point in X and Z, so they are skipped.
                    if (MathF.Abs(denominator) < 1e-9f)
                    {
                        continue;
                    }
                    // Worked example: for pa (0,0), pb (1,0), pc (0,1) in XZ and an eye at (0.25,
                    // 0.25), the denominator is 1 and wa, wb, wc come out 0.5, 0.25, 0.25; any
                    // negative weight means the eye is outside.
                    float wa = ((pb.Z - pc.Z) * (eyeLocal.X - pc.X) + (pc.X - pb.X) * (eyeLocal.Z - pc.Z)) / denominator;
                    float wb = ((pc.Z - pa.Z) * (eyeLocal.X - pc.X) + (pa.X - pc.X) * (eyeLocal.Z - pc.Z)) / denominator;
                    float wc = 1 - wa - wb;
                    if (wa < 0 || wb < 0 || wc < 0)
                    {
                        continue;
                    }
                    float height = wa * pa.Y + wb * pb.Y + wc * pc.Y;
                    // Only surfaces above the eye count; floor keeps the smallest such gap, or
                    // stays infinite and is reported as null.
                    if (height > eyeLocal.Y)
                    {
                        floor = MathF.Min(floor, height - eyeLocal.Y);
                    }
                }
            }
            // An infinite distance, from a car with no triangles, fails here as well as a
            // too-close one.
            distance = MathF.Sqrt(distance);
            if (!float.IsFinite(distance) || distance < .04f)
            {
                throw new InvalidOperationException("Actual first-person eye volume intersects source car geometry (" + distance + ").");
            }
            // Outside cockpit view the camera is not compared with the seat eye, and
            // headOwnerDistance is reported as null.
            if (sim.CockpitView && Vector3.Distance(sim.Camera.Eye, seat) > .05f)
            {
                throw new InvalidOperationException(
                    "First-person camera does not follow its actual moving seat eye.");
            }
            world.TryGetRealTownRideCarSeat(1, out _, out var seatFeet);
            return new { viewerEyeLocal = seat, sourceFloorEyeLocal = look,
                seatFeet,
                actualEyeGeometryDistance = distance,
                minimumActualEyeGeometryDistance = .04f,
                floorClearance = float.IsFinite(floor) ? floor : (float?)null,
                selectedSeat = spec.Cars[carIndex].Seats[seatIndex],
                headOwnerDistance = sim.CockpitView ? Vector3.Distance(sim.Camera.Eye, seat) : (float?)null };
        }

        internal bool IsSeatCar(World.RealTownRideCarPose c)
        { return c.Train == 0 && c.Car == carIndex; }

        /// <summary>
        /// Folds every instance of every given car, with its world transform (instance transform
        /// times car pose), into a 64-bit hash that starts from the FNV-1a offset basis, calling
        /// Mix once per instance in array order.
        /// </summary>
        internal ulong FrameHash(World.RealTownRideCarPose[] cars)
        {
            ulong hash = 14695981039346656037UL;
            foreach (var p in cars)
            {
                foreach (int v in source.Trains[p.Train][p.Car].Instances)
                {
                    Program.Mix(ref hash, v, cad.Instances[v], cad.Instances[v].Transform * Program.Move(source.Trains[p.Train][p.Car], p));
                }
            }
            return hash;
        }
    }

    private sealed partial class MachineFieldScope
    {
        /// <summary>
        /// Shared simulation that every helper mutates; observer is the fixed camera that
        /// CaptureShot installs before rendering.
        /// </summary>
        public Simulation sim;
        public Camera observer;

        public OffscreenSurface surface;
        public string folder;
        public Settings settings;
        public System.Func<Simulation.PointOfInterest, bool> receiverBeaconFilter;
        /// <summary>
        /// The receiver is the one circuit device at block (208, 41, 208), the cell BuildDevice
        /// places on; Single throws if there is none or more than one.
        /// </summary>
        internal CircuitDeviceView ReceiverDevice()
        {
            return sim.CaptureCircuitDevices().Single(v => v.X == 208 && v.Y == 41 && v.Z == 208);
        }

        /// <summary>
        /// Sets grounded to the opposite of flying and snaps the camera to the player's eye, level
        /// and facing yaw 0.
        /// </summary>
        internal void PlacePlayer(Vector3 feet, bool flying = false)
        {
            sim.Player.Spawn(feet);
            sim.Player.Flying = flying;
            sim.Player.OnGround = !flying;
            sim.Camera.Eye = sim.Player.Eye;
            sim.Camera.Yaw = 0;
            sim.Camera.Pitch = 0;
        }

        /// <summary>
        /// Runs ceil(seconds × 60) frames of 1/60 s with a constant forward input: 0.5 s is 30
        /// frames, 0.51 s is 31.
        /// </summary>
        internal void RunSeconds(float seconds, float forward = 0)
        {
            for (int i = 0; i < (int)MathF.Ceiling(seconds * 60); i++)
            {
                sim.Update(new FrameInput { HotbarSet = -1, MoveF = forward }, 1f / 60);
            }
        }

        /// <summary>
        /// Points the camera from the player's eye at point and refreshes sim.Target with a
        /// reach-limited voxel ray. Yaw is atan2(dx, dz), so a point straight ahead on +Z gives yaw
        /// 0; pitch is the angle above the horizontal distance.
        /// </summary>
        internal void AimAt(Vector3 point)
        {
            sim.Camera.Eye = sim.Player.Eye;
            var delta = point - sim.Camera.Eye;
            sim.Camera.Yaw = MathF.Atan2(delta.X, delta.Z);
            sim.Camera.Pitch = MathF.Atan2(delta.Y, new Vector2(delta.X, delta.Z).Length());
            sim.Target = VoxelRay.Cast(sim.World, sim.Camera.Eye, sim.Camera.Forward,
                sim.Reach);
        }

        /// <summary>
        /// Renders two HUD passes from the observer camera at the profile's size with day time 0.77
        /// and cloud time 40, saves &lt;name&gt;.png in folder and returns the raw pixels;
        /// sim.Camera stays set to observer afterwards.
        /// </summary>
        internal byte[] CaptureShot(string name,
            [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(null)] string caption,
            ref Program.MachineView a, ref Program.MachineCaptureProfile b)
        {
            // A caption is drawn into a 900 by 80 interact hint image before rendering.
            if (caption != null)
            {
                a.renderer.SetInteractHintImage(Program.BuildInteractHintImage("", 900, 80,
                    out int hw, out int hh, false, false, null, null, caption),
                    hw, hh);
            }
            sim.Camera = observer;
            sim.Time.Day = .77f;
            a.renderer.Prewarm(sim.World, observer.Eye, observer.Far);
            for (int i = 0; i < 2; i++)
            {
                a.renderer.SetCloudTimeForHarness(40);
                a.renderer.RenderPass(surface, sim, hud: true, 0, 0, b.profile.Item2,
                    b.profile.Item3, clearTarget: true, isPrimaryViewport: true, 0);
            }
            byte[] pixels = surface.Capture();
            Program.SaveRgbaAsPng(pixels, b.profile.Item2, b.profile.Item3, System.IO.Path.Combine(folder, name + ".png"));
            return pixels;
        }

        /// <summary>
        /// Clicks a labelled menu button through screen coordinates, recording one check that the
        /// label is visible and one that the mapped point lands back on the same button; returns
        /// true only when a button was hit and invoked.
        /// </summary>
        internal bool ClickScreenButton(string label, string scope, ref Program.MachineCheckTally a, ref Program.MachineCaptureProfile b)
        {
            var button = Program.PickActiveScreenButtons(sim, out var buttons, out int sw, out int sh)
                ? buttons.FirstOrDefault(c => c.Label == label) : null;
            Program.RecordMachineCheck(button != null, scope + "/visible-button/" + label, ref a);
            if (button == null)
            {
                return false;
            }
            var screen = Program.MenuScreenBounds(UiRouter.Active(sim), sw, sh, b.profile.Item2, b.profile.Item3);
            // The button centre is scaled from the menu size sw by sh into the on-screen menu
            // bounds, with long arithmetic so the product cannot overflow int. Example: centre X
            // 120 in a 400-wide menu shown 800 wide from left 0 gives x 240.
            int x = screen.Left + (int)((long)(button.Rect.Left + button.Rect.Width / 2) * screen.Width / sw);
            int y = screen.Top + (int)((long)(button.Rect.Top + button.Rect.Height / 2) * screen.Height / sh);
            // Mapping the point back to overlay coordinates and hit-testing it makes a wrong
            // mapping show up as a different or missing button.
            var hit = Program.MenuPointToOverlay(sim, x, y, sw, sh, b.profile.Item2, b.profile.Item3,
                out int ox, out int oy) ? buttons!.FirstOrDefault(c => c.Rect.Contains(ox, oy)) : null;
            Program.RecordMachineCheck(ReferenceEquals(button, hit), scope + "/actual-screen-coordinate/" + label, ref a);
            if (hit == null)
            {
                return false;
            }
            // The hit button is invoked even if it differs from the labelled one; that mismatch is
            // already recorded as a failed check.
            UiRouter.InvokeButton(sim, settings, hit);
            return true;
        }

        /// <summary>
        /// Sets the switch at (205, 41, 206) on or off with an aimed use click and waits for the
        /// receiver to follow, recording each step. Position, velocity and flying are restored only
        /// if the player had to be moved.
        /// </summary>
        internal void SetSwitch(bool on, string scope, ref Program.MachineCheckTally a)
        {
            var p = sim.Player.Position;
            var v = sim.Player.Velocity;
            bool f = sim.Player.Flying;
            AimAt(new Vector3(205.5f, 41.5f, 206.5f));
            // moved is true when the ray misses the switch block; the player is then put flying
            // two blocks in front of it at Z 204.5 and re-aimed.
            bool moved = !sim.Target.Hit || sim.Target.X != 205 || sim.Target.Y != 41 ||
                sim.Target.Z != 206;
            if (moved)
            {
                PlacePlayer(new Vector3(205.5f, 41f, 204.5f), true);
                AimAt(new Vector3(205.5f, 41.5f, 206.5f));
            }
            Program.RecordMachineCheck(sim.Target.Hit && sim.Target.X == 205 && sim.Target.Y == 41 &&
                sim.Target.Z == 206, scope + "/real-switch-ray", ref a);
            // A click is sent only when the block state differs from the wanted one; SchakelaarAan
            // is the state expected for on.
            if ((sim.World.Get(205, 41, 206) == SchakelaarAan) != on)
            {
                Program.RecordMachineCheck(Program.TryHandleWorldUseClick(sim, false, false), scope + "/normal-rightclick-switch", ref a);
            }
            // Steps at most 18 frames of 1/60 s, stopping once the receiver's power matches;
            // ReceiverDevice is queried again on each test.
            for (int i = 0; i < 18 && ReceiverDevice().Powered != on; i++)
            {
                sim.Update(new FrameInput { HotbarSet = -1 }, 1f / 60);
            }
            Program.RecordMachineCheck(sim.World.Get(205, 41, 206) == (on ? SchakelaarAan : Schakelaar),
                scope + "/switch-really-" + (on ? "on" : "off"), ref a);
            Program.RecordMachineCheck(ReceiverDevice().Powered == on, scope + "/receiver-follows-switch-within-one-normal-scan/" +
                Program.CircuitDeviceStatus(ReceiverDevice()), ref a);
            if (moved)
            {
                PlacePlayer(p, f);
                sim.Player.Velocity = v;
            }
        }

        /// <summary>
        /// Returns to gameplay and clears machine settings, circuit runtime, particles and
        /// entities. It then rewrites a box with first coordinate 192–228, third 193–228 and y
        /// 35–71: grass below y 41 and air from 41 up, so the ground's top layer is y 40.
        /// </summary>
        internal void ClearField()
        {
            UiRouter.ResumeGameplay(sim);
            sim.MachineSettings.Clear();
            sim.ResetCircuitRuntime();
            sim.Particles.Clear();
            sim.Entities.Clear();
            for (int x = 193; x <= 228; x++)
            {
                for (int z = 192; z <= 228; z++)
                {
                    for (int y = 35; y <= 71; y++)
                    {
                        sim.World.Set(z, y, x, y < 41 ? Grass : Air);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one device of kind on a cleared field: hovering at (208.5, 44, 208.5), looking
        /// straight down, placing with the selected hotbar entry. The ray's NX, NY, NZ must be
        /// (208, 41, 208), the air cell on the grass where ReceiverDevice looks.
        /// </summary>
        internal void BuildDevice(CircuitDeviceKind kind, string scope, ref Program.MachineCheckTally a)
        {
            ClearField();
            PlacePlayer(new Vector3(208.5f, 44, 208.5f), true);
            // FindIndex yields -1 when no device placeable has this kind.
            sim.HotbarIndex = PlaceableRegistry.All.FindIndex(p => p.IsDevice && p.DeviceKind == kind);
            sim.BuildRotation = 0;
            sim.Camera.Pitch = -MathF.PI / 2; // straight down at the real ground face
            var down = VoxelRay.Cast(sim.World, sim.Camera.Eye, sim.Camera.Forward, sim.Reach);
            Program.RecordMachineCheck(down.Hit && down.NX == 208 && down.NY == 41 && down.NZ == 208, scope +
                "/real-ground-build-target", ref a);
            sim.Update(new FrameInput { HotbarSet = -1, Place = true }, 1f / 60);
            Program.RecordMachineCheck(sim.TryGetCircuitDevice(208, 41, 208, out var built) && built.Kind == kind, scope +
                "/normal-rightclick-build/" + sim.LastCraft, ref a);
            // The switch block is set directly rather than built, then given circuit range 18
            // before a refresh is requested.
            sim.World.Set(205, 41, 206, Schakelaar);
            Program.RecordMachineCheck(sim.TrySetCircuitRange(205, 41, 206, 18), scope + "/real-switch-range", ref a);
            sim.RequestCircuitRefresh();
        }

        /// <summary>
        /// Calls ReceiverDevice on each test, so it throws when the receiver cell holds no device.
        /// </summary>
        internal bool IsReceiverBeacon(Simulation.PointOfInterest p)
        {
            return p.Name == "Lichtbaken" && Vector3.Distance(p.Pos, CircuitDevices.Origin(ReceiverDevice())) < .01f;
        }

        /// <summary>
        /// Toggles the block book, filters it, pages to the block's card and captures it, then
        /// clicks that card by its display name and checks that the block became the selection.
        /// </summary>
        internal void PickFromBlockBook(BlockType block, string scope, ref Program.MachineCheckTally a, ref Program.MachineView b, ref Program.MachineCaptureProfile c)
        {
            UiRouter.ResumeGameplay(sim);
            sim.Update(new FrameInput { ToggleBlockBook = true, HotbarSet = -1 }, 1 / 60f);
            sim.SetBlockBookFilter(2);
            int catalogIndex = Program.BuildBookCatalog(2, sim.Edition)
                .FindIndex(i => PlaceableRegistry.All[i].IsBlock &&
                    PlaceableRegistry.All[i].Block == block);
            Program.RecordMachineCheck(catalogIndex >= 0, scope + "/real-interactive-book-contains/" + block,
                ref a);
            // Page is the catalogue index divided by cards per page; with 12 cards per page, index
            // 25 is page 2, and a missing block (-1) is clamped to page 0.
            sim.BlockBookPage = Math.Max(0, catalogIndex) / Program.BuildBookCardsPerPage;
            byte[] book = Program.BuildBlockBookImage(sim, 1100,
                Program.BlockBookHeight(),
                out int bw, out int bh);
            b.renderer.SetBlockBookImage(book, bw, bh);
            // This capture also switches sim.Camera to the observer before the card is clicked.
            CaptureShot("automation-book-" + block, null, ref b, ref c);
            string card = Program.BuildBookDisplayName(new Placeable(block), sim.Edition);
            Program.RecordMachineCheck(ClickScreenButton(card, scope, ref a, ref c) && sim.Selected.IsBlock &&
                sim.Selected.Block == block, scope + "/real-book-card-selects/" + card, ref a);
        }
    }
}
