/*
 * Holds small scope objects whose fields carry state and whose methods serve as predicates, frame
 * steppers and measurements for benchmark, posture-capture and real-town checks. PlayBench wraps a
 * browser game session: Step ticks it and, when checking is on, folds serialized frame parts into
 * running hashes and an optional trace, while TimePhase calls Step a fixed number of times and
 * prints per-tick averages. The posture scopes render a seated scene, project the avatar mesh to a
 * screen box and compare HUD text pixels against a source image. The real-town scopes place the
 * player, advance the simulation in 1/30 s frames and query the world for vehicles, lifts, rides,
 * doors and town-life actors, several of them through one shared RealTownSmokeScope.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ValteTor.Core;
using ValteTor.Render;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Linq;
using System.Diagnostics;
using System.Numerics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using NAudio.Wave;
using ValteTor.Common.Browser;

namespace ValteTor.Game
{
    internal static partial class Program
    {
        private sealed partial class PlanetaryLegacySlotFilter
        {
            /// <summary>
            /// Each Has method accepts a message only when the slot it names is a key of positions;
            /// where the message field is not already an int, the cast turns it into the
            /// dictionary's int key.
            /// </summary>
            internal bool HasSeatingSlot(NetSeatInput c)
            {
                return positions.ContainsKey(c.LocalSlot);
            }

            internal bool HasFigureCarSlot(NetFigureCarInput c)
            {
                return positions.ContainsKey(c.LocalSlot);
            }

            internal bool HasBrickActivitySlot(NetBrickActivityInput c)
            {
                return positions.ContainsKey((int)c.Local);
            }

            internal bool HasPartEditorSlot(NetPartEditorInput c)
            {
                return positions.ContainsKey((int)c.Local);
            }

            internal bool HasFruitSlot(NetFruitRequest c)
            {
                return positions.ContainsKey((int)c.LocalSlot);
            }

            internal bool HasCakeCarrySlot(NetCakeCarryRequest c)
            {
                return positions.ContainsKey((int)c.LocalSlot);
            }

            /// <summary>
            /// A slot of 0 means that side names no slot and passes; any other slot must be a key.
            /// Example: BuildLocalSlot 0 and CakeLocalSlot 5 passes only if 5 is a key, while
            /// BuildLocalSlot 3 that is missing fails without looking at the cake slot.
            /// </summary>
            internal bool HasBlockDeltaSlots(NetBlockDelta c)
            {
                if (c.BuildLocalSlot == 0 || positions.ContainsKey((int)c.BuildLocalSlot))
                {
                    if (c.CakeLocalSlot == 0)
                    {
                        return true;
                    }
                    return positions.ContainsKey((int)c.CakeLocalSlot);
                }
                return false;
            }
        }

        /// <summary>
        /// Carries one actor entry (slot key and position) so IsActorFinder can be handed out as a
        /// predicate that selects the finder whose LocalSlot equals that key.
        /// </summary>
        private sealed class PlanetaryLegacyActorMatch
        {
            public KeyValuePair<int, Vector3> actor;

            public PlanetaryLegacyActorMatch()
            {
            }

            internal bool IsActorFinder(NetFigureFinder p)
            {
                return p.LocalSlot == actor.Key;
            }
        }

        private sealed class PlayBench
        {
            public BrowserGameSession session;
            /// <summary>
            /// When false, Step only ticks the session and leaves the hashes and the trace
            /// untouched.
            /// </summary>
            public bool check;
            public JsonSerializerOptions json;
            /// <summary>
            /// hash takes the Planetary and GameVisuals bytes of every checked frame, and restHash
            /// takes the rest of the frame, so the two digests can differ independently.
            /// </summary>
            public IncrementalHash hash;
            public IncrementalHash restHash;
            public StreamWriter trace;
            /// <summary>
            /// Running trace line number; it advances only when a line is written.
            /// </summary>
            public int traced;
            /// <summary>
            /// Phase names to run; null runs every phase.
            /// </summary>
            public string[] only;
            /// <summary>
            /// Tick count for each phase and the divisor for its averages; a zero runs no ticks and
            /// gives non-finite averages.
            /// </summary>
            public int ticks;
            public BrowserInput still;

            internal BrowserFrame Step(BrowserInput input)
            {
                BrowserFrame result = session.Tick(input);
                if (check)
                {
                    // Planetary and GameVisuals are serialized on their own, then the frame is
                    // serialized again as a with-copy that has both set to null, so each part
                    // lands in exactly one byte stream. All three use the same options.
                    var block = JsonSerializer.SerializeToUtf8Bytes(result.Planetary, json);
                    var sceneBytes = JsonSerializer.SerializeToUtf8Bytes(result.GameVisuals, json);
                    var restBytes = JsonSerializer.SerializeToUtf8Bytes(result with { Planetary = null, GameVisuals = null }, json);
                    // Order matters: per tick the combined hash takes the block bytes before the
                    // scene bytes, so swapping these lines changes the digest.
                    hash.AppendData(block);
                    hash.AppendData(sceneBytes);
                    restHash.AppendData(restBytes);
                    if (trace != null)
                    {
                        // Each trace line holds the first 12 hex characters (6 bytes) of a
                        // separate SHA-256 of each of the three parts, so lines from two runs can
                        // be compared tick by tick.
                        var digest = System.Convert.ToHexString(SHA256.HashData(block))[..12] + " " + System.Convert.ToHexString(SHA256.HashData(sceneBytes))[..12] + " " + System.Convert.ToHexString(SHA256.HashData(restBytes))[..12];
                        trace.WriteLine($"{traced++} {digest}");
                    }
                }
                return result;
            }

            internal void TimePhase(string name, Func<int, BrowserInput> input)
            {
                // Array.IndexOf compares names with default string equality, which is exact and
                // case-sensitive.
                if (only != null && Array.IndexOf(only, name) < 0)
                    return;
                double advance = 0, capture = 0, far = 0;
                // The stopwatch spans the whole loop, including hashing in Step and the diagnostic
                // reads, so the wall time per tick covers more than the three reported parts.
                var meter = System.Diagnostics.Stopwatch.StartNew();
                BrowserFrame last = null;
                for (int i = 0; i < ticks; i++)
                {
                    last = Step(input(i));
                    // Diagnostics are read after every tick and summed; the division by ticks
                    // below turns the sums into per-tick means.
                    var diag = session.CapturePerformanceDiagnostics(1);
                    advance += diag.AdvanceMilliseconds;
                    capture += diag.CaptureMilliseconds;
                    far += diag.FarMeshMilliseconds;
                }
                // Only the last frame's planetary state is reported; null-conditional access
                // leaves those fields blank when no tick ran or the frame has no planetary data.
                var planet = last?.Planetary;
                var distant = planet?.DistantComponents;
                // Byte counts are divided by 1048576 (2^20), so 52428800 active bytes prints as
                // 50.0 MB.
                Console.WriteLine($"  {name,-11} {meter.Elapsed.TotalMilliseconds / ticks:0.000} ms/tick (advance {advance / ticks:0.000}, capture {capture / ticks:0.000}, skyline {far / ticks:0.000})" +
                    $"  pending {planet?.PendingDistantRegions} active {distant?.ActiveBytes / 1048576.0:0.0}/{distant?.ByteBudget / 1048576.0:0.0} MB overflow {distant?.OverflowRegions} buildings {distant?.CompleteBuildings}/{distant?.VisibleBuildings}");
            }

            /// <summary>
            /// Ignores the tick index and returns the shared still input, so every tick of the
            /// phase gets the same input.
            /// </summary>
            internal BrowserInput StandInput(int _)
            {
                return still;
            }

            /// <summary>
            /// Also returns the shared still input, so a change to still affects both phases alike.
            /// </summary>
            internal BrowserInput StandAfterInput(int _)
            {
                return still;
            }
        }

        private sealed class PostureTileScope
        {
            public int pose;
            public Program.PostureSheetScope sheet;

            /// <summary>
            /// Matches a capture on the sheet's group and slot and on the pose at index pose; pose
            /// must be a valid index into sheet.poses.
            /// </summary>
            internal bool IsTileCapture((string Group, int Slot, string Pose, string Size, Rectangle Rect) v)
            {
                return v.Group == sheet.group && v.Slot == sheet.slot && v.Pose == sheet.poses[pose];
            }
        }

        private sealed class PostureProfileScope
        {
            public (string Name, int W, int H, int Scale) profile;

            /// <summary>
            /// Sets the observer camera, runs two render passes with the cloud time set to 40
            /// before each, then captures the surface. The avatar mesh comes from the renderer's
            /// vertex list, read through meshField, and is sliced by the last player-avatar start
            /// and count, so it reflects the second pass.
            /// </summary>
            internal (byte[] Screen, Vector3[] Mesh) RenderWorld(Simulation sim, int viewSlot, [Optional, DefaultParameterValue(null)] string path, [Optional, DefaultParameterValue(false)] bool hud, ref Program.SeatedAvatarScene v, ref Program.SeatedAvatarView c)
            {
                sim.Camera = c.observer;
                for (int i = 0; i < 2; i++)
                {
                    v.renderer.SetCloudTimeForHarness(40);
                    v.renderer.RenderPass(c.surface, sim, hud, 0, 0, profile.W, profile.H, true, true, viewSlot);
                }
                byte[] screen = c.surface.Capture();
                Vector3[] mesh = ((List<Vertex>)v.meshField.GetValue(v.renderer)).Skip(v.renderer.LastPlayerAvatarVertexStart).Take(v.renderer.LastPlayerAvatarVertexCount).Select(vertex => vertex.Pos).ToArray();
                // A PNG is written only when a path is given; the returned bytes are the same
                // either way.
                if (path != null)
                    SaveRgbaAsPng(screen, profile.W, profile.H, path);
                return (screen, mesh);
            }

            internal Rectangle VisibleFigureBounds(Vector3[] mesh, ref Program.SeatedAvatarScene v, ref Program.SeatedAvatarView c)
            {
                // Each mesh vertex, plus two chair corners spanning 0.6 on X and Z and 0 to 1.4 on
                // Y, is taken through view times projection and mapped to pixels with Y flipped.
                // At 800x600, clip x/w of 0 gives x 400, and y/w of 1 gives y 0.
                Matrix4x4 vp = c.observer.View * c.observer.Proj((float)profile.W / profile.H);
                Vector2[] pixels = mesh.Concat(new[] { v.chair + new Vector3(-0.6f, 0, -0.6f), v.chair + new Vector3(0.6f, 1.4f, 0.6f) })
                    .Select(vertex => Vector4.Transform(new Vector4(vertex, 1), vp)).Select(clip => new Vector2((1 + clip.X / clip.W) * profile.W / 2, (1 - clip.Y / clip.W) * profile.H / 2)).ToArray();
                // The margin is a 40th of the profile height but never drops below 20 pixels.
                int margin = Math.Max(20, profile.H / 40);
                // The box is the min/max of the projected points grown by the margin on each side
                // and is not clamped to the screen; a height of 1080 gives a margin of 27, and a
                // height of 600 gives 20.
                return Rectangle.FromLTRB((int)pixels.Min(p => p.X) - margin, (int)pixels.Min(p => p.Y) - margin, (int)pixels.Max(p => p.X) + margin, (int)pixels.Max(p => p.Y) + margin);
            }

            /// <summary>
            /// Samples every second pixel of area in source, which must lie inside the source image
            /// because only the screen indices are bounds-checked. A sample is text when all three
            /// channels are at least 160. It matches when any screen pixel within 2 of its mapped
            /// position differs by at most 55 in every channel.
            /// </summary>
            internal bool VisibleHudText(byte[] screen, byte[] source, int width, int height, (float X1, float Y1, float X2, float Y2) rect, Rectangle area)
            {
                int bright = 0, matched = 0;
                for (int y = area.Top; y < area.Bottom; y += 2)
                for (int x = area.Left; x < area.Right; x += 2)
                {
                    int p = (y * width + x) * 4;
                    if (Math.Min(source[p], Math.Min(source[p + 1], source[p + 2])) < 160)
                        continue;
                    bright++;
                    // rect is in normalized device units with Y up, so Y2 gives the top row. With
                    // rect from -1 to 1 and width equal to profile.W, drawX works out to x + 0.5,
                    // truncated to x.
                    int drawX = (int)((rect.X1 + 1) * profile.W / 2 + (x + 0.5f) * (rect.X2 - rect.X1) * profile.W / (2 * width));
                    int drawY = (int)((1 - rect.Y2) * profile.H / 2 + (y + 0.5f) * (rect.Y2 - rect.Y1) * profile.H / (2 * height));
                    bool found = false;
                    // The found test ends the row loop; the break ends the column loop.
                    for (int yy = -2; yy <= 2 && !found; yy++)
                    for (int xx = -2; xx <= 2; xx++)
                    {
                        int sx = drawX + xx, sy = drawY + yy;
                        if (sx < 0 || sx >= profile.W || sy < 0 || sy >= profile.H)
                            continue;
                        int q = (sy * profile.W + sx) * 4;
                        if (Enumerable.Range(0, 3).Max(c => Math.Abs(source[p + c] - screen[q + c])) <= 55)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found)
                        matched++;
                }
                // Passes only with more than 25 bright samples and at least three quarters of them
                // matched: 40 bright samples need 30 matches, and 20 bright samples fail whatever
                // matches.
                return bright > 25 && matched >= bright * 0.75f;
            }
        }

        private sealed class PostureSlotScope
        {
            public int slot;
            public Func<NetRemotePlayer, bool> hostSlotFilter;

            internal bool IsHostSlotPlayer(NetRemotePlayer p)
            {
                // Selects the remote player with peer slot 1 whose LocalSlot equals slot.
                return p.PeerSlot == 1 && p.LocalSlot == slot;
            }
        }

        /// <summary>
        /// Names one posture sheet by group and slot; PostureTileScope uses its pose index into
        /// poses.
        /// </summary>
        private sealed class PostureSheetScope
        {
            public string group;
            public string[] poses;
            public int slot;
        }

        private sealed class RealTownFlightScope
        {
            public IReadOnlyDictionary<string, World.RealTownVehicle[]> models;
            public BrickRealTownPlan.Building[] plan;
            public Simulation sim;
            public World world;
            /// <summary>
            /// Receives a pass flag and a message for each flight check.
            /// </summary>
            public Action<bool, string> check;
            /// <summary>
            /// jet is the tracked car, and stand is the ground X/Z point that JetAtStand measures
            /// it against.
            /// </summary>
            public World.RealTownCar jet;
            public Vector2 stand;

            internal World.RealTownVehicle VehicleOf(World.RealTownCar car)
            {
                World.RealTownVehicle[] all;
                // Returns null when the building's model has no vehicle list or the vehicle index
                // is past its end; car.Building must be a valid index into plan.
                return models.TryGetValue(plan[car.Building].Model, out all) && car.Vehicle < all.Length ? all[car.Vehicle] : null;
            }

            internal void StepFrames(int count, FrameInput input)
            {
                for (int i = 0; i < count; i++)
                    sim.Update(input, 1f / 30);
            }

            internal World.RealTownCar CarOf(int building, int vehicle)
            {
                // When no car matches, returns a car whose Building and Vehicle are -1 and whose
                // position is default, so callers can read it without a null check.
                return world.RealTownCars.FirstOrDefault(c => c.Building == building && c.Vehicle == vehicle, new World.RealTownCar(-1, -1, default, 0, 0, false, 0, 0));
            }

            internal bool OnFlight()
            {
                // A failed query counts as not flying; both the return value and the out flag must
                // be true.
                return world.IsFlyingRealTownVehicle(1, out bool flying) && flying;
            }

            internal Vector3 FlightPosition(out float speed)
            {
                // The query's success flag is ignored, so a failed lookup returns whatever the
                // call writes to its outs.
                world.TryGetDrivenRealTownVehicle(1, out Vector3 position, out _, out _, out speed);
                return position;
            }

            internal float Airspeed()
            {
                FlightPosition(out float speed);
                return speed;
            }

            internal void CheckCameraCycle(string what)
            {
                // One idle frame first, then the cockpit must be active with the camera eye within
                // 0.05 of the seat's eye point.
                StepFrames(1, default);
                world.TryGetRealTownVehicleSeat(1, out _, out Vector3 seat, out _);
                float atSeat = Vector3.Distance(sim.Camera.Eye, seat);
                check(sim.CockpitView && atSeat < 0.05f && sim.TownVehicleCockpitFor(1), $"fly/{what}: the view is from the pilot's seat ({atSeat:0.00} m from its eyes, '{sim.LastCraft}')");
                // Each camera-cycle press gets its own frame, and the seat is queried again after
                // every frame instead of reusing the earlier value.
                StepFrames(1, new FrameInput { CycleCameraView = true });
                // This reads the first seat output, not the second, so the rear distance of over 4
                // is measured from a different seat point than the eye checks.
                world.TryGetRealTownVehicleSeat(1, out Vector3 chair, out _, out _);
                float rear = Vector3.Distance(sim.Camera.Eye, chair);
                check(!sim.CockpitView && rear > 4 && !sim.TownVehicleCockpitFor(1), $"fly/{what}: C, the camera behind it ({rear:0.0} m from the seat, '{sim.LastCraft}')");
                StepFrames(1, new FrameInput { CycleCameraView = true });
                world.TryGetRealTownVehicleSeat(1, out _, out seat, out _);
                atSeat = Vector3.Distance(sim.Camera.Eye, seat);
                check(sim.CockpitView && atSeat < 0.05f, $"fly/{what}: C again, back in the pilot's seat ({atSeat:0.00} m from its eyes, '{sim.LastCraft}')");
            }

            internal bool IsRoundingHelicopter(World.RealTownCar c)
            {
                // The balloon exclusion reads the static BrickRealTownPlan.Buildings list, while
                // VehicleOf reads the plan field.
                World.RealTownVehicle vehicle = VehicleOf(c);
                // Matches an airborne helicopter that is not parked, is not a balloon model,
                // and is above height 56.
                return vehicle != null && vehicle.Kind == World.RealTownVehicle.Helicopter && !vehicle.Parked && !BrickRealTownPlan.Buildings[c.Building].Model.StartsWith("veh-ballon", StringComparison.Ordinal) && c.Position.Y > 56;
            }

            internal bool IsPassengerPlane(World.RealTownCar c)
            {
                // Compares against a literal model id with ordinal string equality; a null from
                // VehicleOf makes the kind comparison false.
                return plan[c.Building].Model == "3181" && VehicleOf(c)?.Kind == World.RealTownVehicle.Plane;
            }

            internal bool JetAtStand()
            {
                // The jet is looked up fresh each call; when it is missing, the result's default
                // position is what gets compared.
                World.RealTownCar away = CarOf(jet.Building, jet.Vehicle);
                // The position must be within 3 of stand on the X/Z plane, and PlaneBackInSeconds
                // must report exactly 0.
                return Vector2.Distance(new Vector2(away.Position.X, away.Position.Z), stand) < 3 && world.PlaneBackInSeconds() == 0;
            }
        }

        private sealed class RealTownLiftScope
        {
            public World world;
            public Simulation sim;

            /// <summary>
            /// Linear scan that returns the first lift index whose building model equals model, or
            /// -1 when none does.
            /// </summary>
            internal int ByModel(string model)
            {
                for (int i = 0; i < world.RealTownLiftCount; i++)
                    if (BrickRealTownPlan.Buildings[world.RealTownLiftAt(i).Item1].Model == model)
                        return i;
                return -1;
            }

            internal bool LacksLift(string t)
            {
                return ByModel(t) < 0;
            }

            /// <summary>
            /// Runs n frames of 1/30 s; MountToggle is set only on the first frame so the toggle
            /// fires once, while the forward input holds for all n.
            /// </summary>
            internal void Step(int n, bool x = false, float forward = 0)
            {
                for (int i = 0; i < n; i++)
                    sim.Update(new FrameInput { MountToggle = x && i == 0, MoveF = forward }, 1f / 30);
            }
        }

        private sealed class SignWordScope
        {
            public string word;

            internal bool IsSignWithWord(World.TownSpot s)
            {
                // Both the kind and the text must match exactly, case included.
                return s.Kind == "sign" && s.Text == word;
            }
        }

        private sealed class WheelRideScope
        {
            public int wheel;
            public Func<World.RealTownRideCarPose, bool> wheelCarFilter;

            internal bool IsWheelCar(World.RealTownRideCarPose c)
            {
                // Matches ride cars whose Building equals the stored wheel index.
                return c.Building == wheel;
            }
        }

        private sealed class CableRideScope
        {
            public int cable;

            internal bool IsCableCar(World.RealTownRideCarPose c)
            {
                return c.Building == cable;
            }
        }

        private sealed class RealTownSmokeScope
        {
            public int failures;
            public Simulation sim;
            public World.RealTownDoor[] doors;
            public World.RealTownDoor[] shopDoors;

            /// <summary>
            /// Prints every result but counts only misses.
            /// </summary>
            internal void Fail(bool passed, string label)
            {
                if (!passed)
                    failures++;
                Console.WriteLine(label + ": " + (passed ? "OK" : "FAIL"));
            }

            internal Vector3 Feet()
            {
                // Converts actor 1's walker feet back into original coordinates; on failure all
                // three components are NaN, so any < or > test against them is false.
                var feet = sim.Planetary.Actor(1).Walker.Feet;
                return sim.Planetary.Legacy.TryToOriginal(feet, out Vector3 local, out _) ? local : new Vector3(float.NaN);
            }

            /// <summary>
            /// Spawns the player, clears flying, builds a level default camera at eye height with
            /// the given yaw, adopts and syncs compatibility for actor 1, then loads the 128 by 128
            /// area centred on the truncated X/Z.
            /// </summary>
            internal void Place(Vector3 at, float yaw)
            {
                sim.Player.Spawn(at);
                sim.Player.Flying = false;
                Camera camera = Camera.Default;
                camera.Eye = at + new Vector3(0, sim.Player.EyeHeight, 0);
                camera.Yaw = yaw;
                camera.Pitch = 0;
                sim.Camera = camera;
                sim.Planetary.AdoptCompatibilityAction(1);
                sim.Planetary.SyncCompatibility(1);
                const int Half = 64;
                sim.World.EnsureArea((int)at.X - Half, (int)at.Z - Half, (int)at.X + Half, (int)at.Z + Half);
            }

            internal Vector3 Walk(float x, float z, float yaw)
            {
                // x and z are offsets from the plan origin, and the start height is fixed at 41.5.
                Vector3 at = new(BrickRealTownPlan.OriginX + x, 41.5f, BrickRealTownPlan.OriginZ + z);
                Place(at, yaw);
                // Runs 30 idle frames (1 s), then 150 frames (5 s) of full forward input along
                // yaw. The result is shifted back to plan-relative X and Z, and Y stays absolute.
                for (int i = 0; i < 30; i++)
                    sim.Update(default, 1f / 30);
                for (int i = 0; i < 150; i++)
                    sim.Update(new FrameInput { MoveF = 1 }, 1f / 30);
                Vector3 arrived = Feet();
                arrived.X -= BrickRealTownPlan.OriginX;
                arrived.Z -= BrickRealTownPlan.OriginZ;
                return arrived;
            }

            internal bool DoorReachesFloor(int i)
            {
                // i indexes doors directly; shop doors use the same 0.6 floor threshold.
                return doors[i].Min.Y < 0.6f;
            }

            internal float DoorZ(int i)
            {
                return doors[i].Min.Z;
            }

            internal bool ShopDoorReachesFloor(int i)
            {
                return shopDoors[i].Min.Y < 0.6f;
            }

            internal float ShopDoorZ(int i)
            {
                return shopDoors[i].Min.Z;
            }
        }

        private sealed class PetShopAimScope
        {
            public Vector3 at;
            public int pet;
            public Program.RealTownSmokeScope smoke;

            internal void Aim(float pitch, float yaw = 0)
            {
                // Place resets the camera to level pitch, so pitch is applied afterwards and
                // compatibility is adopted again before 10 idle frames run.
                smoke.Place(at, yaw);
                var look = smoke.sim.Camera;
                look.Pitch = pitch;
                smoke.sim.Camera = look;
                smoke.sim.Planetary.AdoptCompatibilityAction(1);
                for (int i = 0; i < 10; i++)
                    smoke.sim.Update(default, 1f / 30);
            }

            internal bool IsPetShopGroundPlate(int instance)
            {
                // Asks the world whether the instance is a ground plate of the building stored in
                // pet.
                return smoke.sim.World.IsRealTownGroundPlate(pet, instance);
            }
        }

        private sealed class StationCarScope
        {
            public int station;

            internal bool IsStationCar(World.RealTownCar c)
            {
                // Matches cars whose Building equals the stored station index.
                return c.Building == station;
            }
        }

        private sealed class ModelNameScope
        {
            public string model;

            internal bool HasModel(BrickRealTownPlan.Building x)
            {
                // Exact model string comparison; the Building is passed as a predicate argument.
                return x.Model == model;
            }
        }

        private sealed class WalkerRideScope
        {
            public int sawWalker;
            public Func<World.RealTownWalker, bool> otherWalkerFilter;
            public Func<World.RealTownCar, bool> walkerCarFilter;

            internal bool IsOtherWalker(World.RealTownWalker w)
            {
                // Walkers and cars share the key Building * 64 + Vehicle, so building 3, vehicle 5
                // gives 197; keys stay distinct only while Vehicle is below 64.
                return w.Building * 64 + w.Vehicle != sawWalker;
            }

            internal bool IsSeenWalkerAway(World.RealTownCar c)
            {
                // Matches the car that has the saved walker key and whose rider is away.
                return c.Building * 64 + c.Vehicle == sawWalker && c.RiderAway;
            }
        }

        private sealed class TownLifeScope
        {
            /// <summary>
            /// Number of town-life actor indices scanned, 0 to actors - 1.
            /// </summary>
            public int actors;
            public World world;
            public Program.RealTownSmokeScope smoke;
            public Func<int, bool> actorFilter;

            internal int ActorNamed(string name)
            {
                // Returns the first index with that exact name, or -1.
                return Enumerable.Range(0, actors).FirstOrDefault(i => world.TownLifeActorState(i).Item1.Name == name, -1);
            }

            internal bool IsResident(int i)
            {
                return world.TownLifeActorState(i).Item1.Role == global::ValteTor.Core.TownLifeRole.Resident;
            }

            internal Vector3 ActorPosition(int i)
            {
                return world.TownLifeActorState(i).Item2;
            }

            /// <summary>
            /// Tries radii of distance, 0.8x and 1.25x (2 gives 2, 1.6 and 2.5), each at 16
            /// headings 22.5 degrees apart, starting at the actor's facing plus side. Candidates on
            /// a drivable vehicle are skipped. The first free candidate is kept as a fallback, and
            /// a candidate is chosen when the actor search within 2.4 returns this actor. Once one
            /// is found, later radii run no steps.
            /// </summary>
            internal void StandNearActor(int index, float distance, float side = 0)
            {
                Vector3 position = world.TownLifeActorState(index).Item2, away = position, blockedAway = position;
                bool found = false, fallback = false;
                foreach (float ideal in new[] { distance, distance * .8f, distance * 1.25f })
                    for (int step = 0; step < 16 && !found; step++)
                    {
                        float yaw = world.TownLifeActorFacing(index) + side + step * MathF.PI / 8;
                        Vector3 candidate = position + new Vector3(MathF.Sin(yaw), 0, MathF.Cos(yaw)) * ideal;
                        if (!world.TryFindDrivableRealTownVehicle(candidate, out _, out _, out _))
                        {
                            if (!fallback)
                            {
                                blockedAway = candidate;
                                fallback = true;
                            }
                            if (world.TryFindTownLifeActor(candidate, 2.4f, out int occupant, out _) && occupant == index)
                            {
                                away = candidate;
                                found = true;
                            }
                        }
                    }

                // If every candidate was on a vehicle, blockedAway is still the actor's own
                // position, so the player is placed on the actor with a zero offset and yaw 0.
                if (!found)
                    away = blockedAway;
                Vector3 offset = position - away;
                // The player stands 0.3 above the point and faces the actor; Atan2 of the X and Z
                // offsets inverts the Sin and Cos heading used above.
                smoke.Place(away + new Vector3(0, .3f, 0), MathF.Atan2(offset.X, offset.Z));
                for (int i = 0; i < 3; i++)
                    smoke.sim.Update(default, 1f / 30);
            }

            internal bool IsFreeResidentOrVisitor(int i)
            {
                var state = world.TownLifeActorState(i);
                // The is-pattern binds to Lane before &&, so the lane test ("" or "square") is its
                // own clause next to the role, errand-giver, Item3 and vehicle tests.
                return (state.Item1.Role is global::ValteTor.Core.TownLifeRole.Resident or global::ValteTor.Core.TownLifeRole.Visitor) && state.Item1.Lane is "" or "square" && !Simulation.IsTownErrandGiver(state.Item1.Name) && !world.TownLifeActorState(i).Item3 && !world.TryFindDrivableRealTownVehicle(world.TownLifeActorState(i).Item2, out _, out _, out _);
            }

            internal bool IsDancing(int i)
            {
                // Tests only the bit with value 4 in Item4; other bits are ignored.
                return (world.TownLifeActorState(i).Item4 & 4) != 0;
            }

            internal bool IsOnHoliday(int i)
            {
                return world.TownLifeActorState(i).Item1.Role == global::ValteTor.Core.TownLifeRole.Holiday;
            }

            internal bool IsStandingWorker(int i)
            {
                var state = world.TownLifeActorState(i);
                return state.Item1.Role == global::ValteTor.Core.TownLifeRole.Worker && !state.Item3;
            }

            internal bool IsWatcher(int i)
            {
                return world.TownLifeActorState(i).Item1.Role == global::ValteTor.Core.TownLifeRole.Watcher;
            }

            internal bool IsNearbyWatcher(int i)
            {
                var state = world.TownLifeActorState(i);
                // Distance uses full 3D positions, so a height difference counts toward the 3.5
                // limit.
                return state.Item1.Role == global::ValteTor.Core.TownLifeRole.Watcher && Vector3.Distance(state.Item2, smoke.sim.Player.Position) < 3.5f;
            }

            internal bool IsBellRinger(int i)
            {
                return world.TownLifeActorState(i).Item1.Role == global::ValteTor.Core.TownLifeRole.Bell;
            }

            internal bool IsSeated(int i)
            {
                return world.TownLifeActorState(i).Item3;
            }

            internal bool IsNotSeated(int i)
            {
                return !world.TownLifeActorState(i).Item3;
            }

            internal bool IsSittingTrio(int i)
            {
                var state = world.TownLifeActorState(i);
                // The job must equal "sit" exactly.
                return state.Item1.Role == global::ValteTor.Core.TownLifeRole.Trio && state.Item1.Job == "sit";
            }
        }

        private sealed partial class ActorSpotScope
        {
            /// <summary>
            /// Pairs a position with the town-life scope, whose smoke scope supplies the shared
            /// simulation and placement.
            /// </summary>
            public Vector3 spot;
            public Program.TownLifeScope townLife;
        }
    }
}
