/*
 * Helper routines for scripted probe runs of the game: they build repeatable scenes, place players
 * and cameras, step the simulation with scripted input, render and save frames, and record each
 * result as a "label: OK/FAIL" line. Most helpers take a ref state struct (Options, Resources,
 * DrillScene, HandoffProbe, RailRideProbe and others) that carries the simulation, renderer,
 * surface, output directory and report, so changes made by one helper are seen by the next. A
 * typical probe first clears or flattens the world, then spawns the player, aims the camera, syncs
 * the planetary actor and ensures the loaded area, and only then updates or renders. Planetary
 * feet positions are mapped back to world coordinates, and a NaN vector marks a failed mapping.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Numerics;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Windows.Forms;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Builds one frame of input that steers a local player toward a target. The yaw is the bearing
    /// to the target minus the camera yaw, wrapped into [-π, π]: a bearing of π/2 with camera yaw
    /// -3π/4 gives 5π/4, which wraps to -3π/4. It moves forward only while the horizontal gap
    /// exceeds 0.25, and climbs or descends only while flying and more than 0.35 off in height.
    /// </summary>
    internal static FrameInput JumpTo(Simulation world, int local, Vector3 target)
    {
        Vector3 offset = target - LocalPlayerOf(world, local).Position;
        Camera camera = CameraOfLocal(world, local);
        float turn = MathF.IEEERemainder(MathF.Atan2(offset.X, offset.Z) - camera.Yaw, MathF.PI * 2f);
        return new FrameInput { HotbarSet = -1, LookYaw = turn, MoveF = new Vector2(offset.X, offset.Z).Length() > .25f ? 1 : 0, Jump = LocalPlayerOf(world, local).Flying && offset.Y > .35f, Crouch = LocalPlayerOf(world, local).Flying && offset.Y < -.35f };
    }
    /// <summary>
    /// Unlike the CheckLog and GateLog overloads, this one counts only failures and keeps no check
    /// total.
    /// </summary>
    static void Check(bool passed, string label, ref Options options) { if (!passed) options.failures++; string line = label + ": " + (passed ? "OK" : "FAIL"); Console.WriteLine(line); options.report.AppendLine(line); }
    /// <summary>
    /// Renders four warm-up passes at 1600x900 after preparing, fixing cloud time and prewarming,
    /// then saves the capture as a PNG. The return value is a rough variety measure: the number of
    /// distinct RGB colours among the sampled pixels.
    /// </summary>
    static int RenderView(Simulation world, string name, bool hud, ref Options options, ref Resources resources)
    {
        resources.renderer.PrepareWorldEdition(world);
        resources.renderer.SetCloudTimeForHarness(40f);
        resources.renderer.PrewarmPlanetary(world, null, true);
        int passes = 4;
        for (int index = 0; index < passes; index++) resources.renderer.RenderPass(resources.surface, world, hud, 0, 0, 1600, 900, true, true, 1);
        byte[] pixels = resources.surface.Capture();
    SaveRgbaAsPng(pixels, 1600, 900, Path.Combine(options.directory, name + ".png"));
        HashSet<uint> colours = new();
        // A step of 32 bytes samples every eighth RGBA pixel; alpha is left out of the packed
        // colour key.
        for (int p = 0; p < pixels.Length; p += 32) colours.Add((uint)pixels[p] | (uint)pixels[p + 1] << 8 | (uint)pixels[p + 2] << 16);
        string visual = $"{name}: town prototypes {resources.renderer.RealTownPrototypeCount}, instances {resources.renderer.LastRealTownInstances}, town draws {resources.renderer.LastRealTownDrawCalls}, triangles {resources.renderer.LastRealTownTriangles}, pixel colours {colours.Count}, chunks {resources.renderer.LastDrawnChunks}, pending {resources.renderer.LastPlanetaryPendingChunks}";
        Console.WriteLine(visual);
        options.report.AppendLine(visual);

        using (Process process = Process.GetCurrentProcess())
        {
            // Integer division truncates each figure to whole megabytes.
            string memory = $"{name}: memory working set {process.WorkingSet64 / (1024 * 1024)} MB, peak {process.PeakWorkingSet64 / (1024 * 1024)} MB, private {process.PrivateMemorySize64 / (1024 * 1024)} MB, managed {GC.GetTotalMemory(false) / (1024 * 1024)} MB";
            Console.WriteLine(memory);
            options.report.AppendLine(memory);
        }
        return colours.Count;
    }
    /// <summary>
    /// Sets a flying player and a 60° camera with far plane 112 looking from eye to target, with
    /// the feet 1.74 below the eye. For eye (0,50,0) and target (10,40,10), yaw is atan2(10,10) =
    /// π/4 and pitch is atan2(-10, 14.14) ≈ -0.62. Planetary actor 1 is then synced to this pose,
    /// and blocks within 80 of the eye are ensured.
    /// </summary>
    internal static void ArrangeCamera(Simulation world, Vector3 eye, Vector3 target) { Vector3 offset = target - eye; Camera camera = Camera.Default; camera.Far = 112; camera.FovY = MathF.PI / 3; camera.Eye = eye; camera.Yaw = MathF.Atan2(offset.X, offset.Z); camera.Pitch = MathF.Atan2(offset.Y, new Vector2(offset.X, offset.Z).Length()); world.Player.Spawn(eye - new Vector3(0, 1.74f, 0)); world.Player.Flying = true; world.Camera = camera; world.Planetary.AdoptCompatibilityPose(1, true); world.Planetary.SyncCompatibility(1); const int r = 80; world.World.EnsureArea((int)eye.X - r, (int)eye.Z - r, (int)eye.X + r, (int)eye.Z + r); }
    static void AuditTown(string name, ref Options options, ref Resources resources)
    {
        // Passes only when no plan prototypes are registered in the layer; the next check requires
        // that instances and triangles were both drawn in the last frame.
        Check(resources.renderer.RealTownPrototypeCount == 0, name + "/no-plan-buildings-in-the-layer", ref options);
        Check(resources.renderer.LastRealTownInstances > 0 && resources.renderer.LastRealTownTriangles > 0, name + "/placed-set-drawn", ref options);
    }
    /// <summary>
    /// Converts planetary actor 1's feet back to world coordinates; on a failed mapping it returns
    /// all NaN, which callers detect by testing X.
    /// </summary>
    static Vector3 StationFeet(ref Resources state)
    {
        PlanetVector planet = state.sim.Planetary.Actor(1).Walker.Feet;
        Vector3 original = default;
        SpaceBody source = default;
        return !state.sim.Planetary.Legacy.TryToOriginal(planet, out original, out source)
            ? new Vector3(float.NaN)
            : original;
    }

    /// <summary>
    /// Records a check as an anonymous object with name, outcome and detail, and counts failures.
    /// </summary>
    static void AuditShot(bool ok, string name, string detail, ref ShotAuditReport report) { report.checks.Add(new { name, ok, detail }); if (!ok) report.failures++; Console.WriteLine(name + ": " + ok + " " + detail); }
    static void DrillCamera(Vector3 eye, Vector3 target, ref DrillScene state)
    {
        Vector3 offset = target - eye;
        // Far plane 80; the other camera defaults stay as they are.
        Camera camera = Camera.Default; camera.Eye = eye; camera.Yaw = MathF.Atan2(offset.X, offset.Z); camera.Pitch = MathF.Atan2(offset.Y, new Vector2(offset.X, offset.Z).Length()); camera.Far = 80;
        state.sim.Camera = camera;
    }
    /// <summary>
    /// Spawns a walking player at the fixed drill spot and aims the camera at a point on the same
    /// feet-height plane, distance blocks toward -Z, so it looks slightly down.
    /// </summary>
    static void DrillPlayer(float distance, ref DrillScene state)
    {
        AuditAllesDicht(state.sim);
        state.sim.Player.Spawn(new(208, 20.1f, 218));
        state.sim.Player.Flying = false;
        DrillCamera(state.sim.Player.Eye, new(208, 20.1f, 218 - distance), ref state);
        // The null-conditional skips the planetary sync when the simulation has no planetary
        // layer.
        state.sim.Planetary?.AdoptCompatibilityAction(1);
    }
    /// <summary>
    /// Advances the simulation by one coarse 0.2 second step.
    /// </summary>
    static void SettleDrill(FrameInput input, ref DrillScene state) { input.HotbarSet = -1; state.sim.Update(input, 0.2f); }
    static void ProofRender(string name, ref ShotAuditReport options, ref DrillScene state)
    {
        state.renderer.PrepareWorldEdition(state.sim); state.renderer.PrewarmActiveWorld(state.sim);
        state.renderer.SetCloudTimeForHarness(40f);
        // Two passes at 1600x1000 precede the capture; the frame is saved but not measured.
        for (int pass = 0; pass < 2; pass++) state.renderer.RenderPass(state.surface, state.sim, false, 0, 0, 1600, 1000, true, true, 0);
        SaveRgbaAsPng(state.surface.Capture(), 1600, 1000, Path.Combine(options.directory, name + ".png"));
    }
    /// <summary>
    /// Counts every check as well as its failures, so a report can show failures out of the total.
    /// </summary>
    static void Check(bool ok, string label, ref CheckLog options) { options.checks++; if (!ok) options.failures++; string line = label + ": " + (ok ? "OK" : "FAIL"); Console.WriteLine(line); options.report.AppendLine(line); }
    static void Gate(bool ok, string name, ref GateLog options) { options.checks++; if (!ok) options.failures++; options.report.AppendLine(name + ": " + (ok ? "OK" : "FAIL")); Console.WriteLine(name + ": " + (ok ? "OK" : "FAIL")); }
    /// <summary>
    /// Writes to the report only, with no console output.
    /// </summary>
    static void Assert(bool ok, string label, ref AppearanceChecks gate) { gate.checks++; if (!ok) gate.failures++; gate.report.AppendLine(label + ": " + (ok ? "OK" : "FAIL")); }
    /// <summary>
    /// Slots 2 to 4 select the extra players; any other value, including 1, falls back to the
    /// primary player. The camera accessors below use the same mapping.
    /// </summary>
    internal static Player PlayerForSlot(Simulation sim, int slot) => slot switch { 2 => sim.Player2, 3 => sim.Player3, 4 => sim.Player4, _ => sim.Player };
    internal static Camera CameraForSlot(Simulation sim, int slot) => slot switch { 2 => sim.Camera2, 3 => sim.Camera3, 4 => sim.Camera4, _ => sim.Camera };
    /// <summary>
    /// Camera changes made on a value from CameraForSlot are written back through this setter.
    /// </summary>
    internal static void SetCameraForSlot(Simulation sim, int slot, Camera camera) { switch (slot) { case 2: sim.Camera2 = camera; break; case 3: sim.Camera3 = camera; break; case 4: sim.Camera4 = camera; break; default: sim.Camera = camera; break; } }
    /// <summary>
    /// Strips everything that could vary between runs: entities, remote players, boats, particles,
    /// rings, vehicle flags, UI helpers and distant terrain, then locks clear weather and sets
    /// Time.Day to 0.5.
    /// </summary>
    internal static void ClearRemoteSpectators(Simulation sim)
    {
        AuditAllesDicht(sim);
        sim.Entities.Clear(); sim.RemotePlayers.Clear(); sim.DockedBoats.Clear(); sim.Particles.Clear(); sim.SkyRings.Clear(); sim.ChallengeRings.Clear();
        sim.AirplaneAlive = sim.AirplaneTier2Alive = sim.HelicopterAlive = sim.RocketAlive = sim.BalloonAlive = sim.TrainCartAlive = sim.BoatAlive = false;
        sim.WelcomeOpen = sim.DistantTerrain = sim.DiscoveryHelperEnabled = false;
        sim.HudControlsHintEnabled = false; sim.HudEssentialsMode = true; sim.Weather.ForceState(Weather.Kind.Clear); sim.Weather.Locked = true; sim.Time.Day = 0.5f;
    }
    static void PreparePermutationWorld(Simulation sim, ref AppearanceWorld state)
    {
        ClearRemoteSpectators(sim);
        sim.World.EnsureArea(184, 184, 218, 218);
        // Flattens the inclusive 35x35 square 184..218: stone below y 39, grass at 39, air above.
        for (int x = 184; x <= 218; x++) for (int z = 184; z <= 218; z++) for (int y = 0; y < sim.World.Height; y++) sim.World.Set(x, y, z, y < 39 ? BlockType.Stone : y == 39 ? BlockType.Grass : BlockType.Air);
        // A single marble block placed on the grass at the square's centre.
        sim.World.Set(200, 40, 200, BlockType.Marble);
        // Slots 1 to 4 are spaced 2 apart along X from state.far: slot 1 at far+2, slot 4 at
        // far+8.
        for (int slot = 1; slot <= 4; slot++) PlayerForSlot(sim, slot).Spawn(state.far + Vector3.UnitX * slot * 2);
        sim.PlayerColor = sim.Player2Color = sim.Player3Color = sim.Player4Color = Tile.Slate;
        sim.PlayerSkin = sim.Player2Skin = sim.Player3Skin = sim.Player4Skin = Tile.Sand;
        sim.PlayerHat = sim.Player2Hat = sim.Player3Hat = sim.Player4Hat = null; sim.PlayerHair = sim.Player2Hair = sim.Player3Hair = sim.Player4Hair = null;
        sim.PlayerAccessory = sim.Player2Accessory = sim.Player3Accessory = sim.Player4Accessory = null; sim.PlayerCape = sim.Player2Cape = sim.Player3Cape = sim.Player4Cape = null;
        sim.PlayerEyes = sim.Player2Eyes = sim.Player3Eyes = sim.Player4Eyes = Tile.Stone;
        sim.PlayerExtraKind = 0; sim.ActiveEmote = sim.Player2ActiveEmote = sim.Player3ActiveEmote = sim.Player4ActiveEmote = 0;
    }
    /// <summary>
    /// Steps one guest or the host by a fixed 1/60 second, then clears entities and particles and
    /// resets the day so that each step leaves the scene in the same state.
    /// </summary>
    static void MoveGuest(int slot, FrameInput input, ref AppearanceWorld state)
    {
        input.HotbarSet = -1;
        switch (slot) { case 2: state.host.UpdatePlayer2(ref input, 1f / 60); break; case 3: state.host.UpdatePlayer3(ref input, 1f / 60); break; case 4: state.host.UpdatePlayer4(ref input, 1f / 60); break; default: state.host.Update(input, 1f / 60f); break; }
        state.host.Entities.Clear(); state.host.Particles.Clear(); state.host.Time.Day = .5f;
    }
    static void Seat(int slot, ref AppearanceWorld state)
    {
        Camera camera = CameraForSlot(state.host, slot);
        // Aims the slot's camera from the player's eye toward a point 0.6 above the chair.
        Vector3 offset = state.chair + Vector3.UnitY * .6f - PlayerForSlot(state.host, slot).Eye;
        camera.Eye = PlayerForSlot(state.host, slot).Eye; camera.Yaw = MathF.Atan2(offset.X, offset.Z);
        camera.Pitch = MathF.Atan2(offset.Y, new Vector2(offset.X, offset.Z).Length());
        SetCameraForSlot(state.host, slot, camera);
    }
    /// <summary>
    /// Round-trips a one-player snapshot through the snapshot writer and reader obtained by
    /// reflection, then checks that the decoded seating applies to the guest world. Tile value 255
    /// is used for the hat, hair, accessory and cape slots.
    /// </summary>
    static NetSnapshot Decode(int slot, float yaw, ref AppearanceChecks gate, ref AppearanceWorld state)
    {
        Camera camera = CameraForSlot(state.host, slot); camera.Yaw = yaw; SetCameraForSlot(state.host, slot, camera);
        NetSnapshot snapshot = new() { TimeDay = .5f, DayNumber = 1 };
        snapshot.Players.Add(new NetRemotePlayer { Slot = 1, PeerSlot = 1, LocalSlot = 1, Name = "Testspeler", Pos = state.host.Player.Position, Yaw = yaw, ColorTile = (byte)state.host.PlayerColor, SkinTile = (byte)state.host.PlayerSkin, EyeTile = (byte)state.host.PlayerEyes, HatTile = 255, HairTile = 255, AccessoryTile = 255, CapeTile = 255, ExtraKind = 0, ExtraTile = 20 });
        state.host.CaptureSeating(snapshot); state.host.PopulatePlayerPosture(snapshot);
        using MemoryStream stream = new();
        // The writer is disposed before the rewind so its output is flushed; leaveOpen keeps the
        // stream usable for reading.
        using (BinaryWriter writer = new(stream, Encoding.UTF8, true)) state.writeSnapshot.Invoke(null, new object[] { writer, snapshot });
        stream.Position = 0;
        using BinaryReader reader = new(stream, Encoding.UTF8, true);
		NetSnapshot decoded = (NetSnapshot)state.readSnapshot.Invoke(null, new object[] { reader });
        Assert(decoded.ApplySeating(state.guest), $"p{slot}/real-snapshot-codec-applies-host-seat-state", ref gate);
        // The guest's remote players are replaced with the decoded list, not merged with it.
        state.guest.RemotePlayers.Clear(); state.guest.RemotePlayers.AddRange(decoded.Players);
        return decoded;
    }
    /// <summary>
    /// The alpha byte is ignored. (100,100,100) against (120,120,110) sums to 50, which is over 45
    /// and so counts as different.
    /// </summary>
    internal static bool PixelDifferent(byte[] first, byte[] second, int p) => Math.Abs(first[p] - second[p]) + Math.Abs(first[p+1] - second[p+1]) + Math.Abs(first[p+2] - second[p+2]) > 45;
    /// <summary>
    /// Counts pixels where at least one frame differs from the empty reference frame and the two
    /// frames also differ from each other. All three buffers are indexed with the same offsets.
    /// </summary>
    internal static int DifferentNontransparentPixels(byte[] first, byte[] second, byte[] empty)
    {
        int count = 0;
        for (int p = 0; p < first.Length; p += 4) if ((PixelDifferent(first, empty, p) || PixelDifferent(second, empty, p)) && PixelDifferent(first, second, p)) count++;
        return count;
    }
    /// <summary>
    /// Takes the lowest Y over vertices 72..107 and 180..215; meshes with fewer than 216 vertices
    /// give NaN.
    /// </summary>
    internal static float SailBladeBottom(Vector3[] mesh)
    {
        return mesh.Length >= 216
            ? mesh.Skip(72).Take(36).Concat(mesh.Skip(180).Take(36)).Min(p => p.Y)
            : float.NaN;
    }
    /// <summary>
    /// Same mapping as the Resources overload, reading from the handoff probe state.
    /// </summary>
    static Vector3 StationFeet(ref HandoffProbe state)
    {
        PlanetVector planet = state.sim.Planetary.Actor(1).Walker.Feet;
        Vector3 original = default;
        SpaceBody source = default;
        return !state.sim.Planetary.Legacy.TryToOriginal(planet, out original, out source)
            ? new Vector3(float.NaN)
            : original;
    }

    /// <summary>
    /// Puts the player on foot at a point, sets a level camera at eye height, syncs planetary actor
    /// 1, and ensures blocks within 48 of the point.
    /// </summary>
    static void StandAt(Vector3 at, float yaw, ref HandoffProbe state)
    {
        state.sim.Player.Spawn(at);
        state.sim.Player.Flying = false;
        Camera camera = Camera.Default;
        camera.Eye = at + new Vector3(0, state.sim.Player.EyeHeight, 0);
        camera.Yaw = yaw;
        camera.Pitch = 0;
        state.sim.Camera = camera;
        state.sim.Planetary.AdoptCompatibilityAction(1);
        state.sim.Planetary.SyncCompatibility(1);
        const int fixtureRadiusBlocks = 48;
        state.sim.World.EnsureArea((int)at.X - fixtureRadiusBlocks, (int)at.Z - fixtureRadiusBlocks, (int)at.X + fixtureRadiusBlocks, (int)at.Z + fixtureRadiusBlocks);
    }

    /// <summary>
    /// Walks straight toward target and reports the furthest progress along the direction, the
    /// highest feet Y, the last mapped feet and the unit direction. The horizontal span is the
    /// divisor, so start and target must differ in X or Z. From (0,41,0) to (3,41,4) the direction
    /// is (0.6,0.8); feet at (1.5,_,2) give along 2.5.
    /// </summary>
    static (float Along, float Rise, Vector3 Final, Vector2 Along2D) WalkProbe(Vector3 start, Vector3 target, int frames, ref HandoffProbe state)
    {
        Vector2 offset = new(target.X - start.X, target.Z - start.Z);
        float span = offset.Length();
        offset /= span;

        StandAt(start, MathF.Atan2(offset.X, offset.Y), ref state);
        // Eight idle frames let the player settle before walking starts.
        for (int settle = 0; settle < 8; ++settle) state.sim.Update(new FrameInput(), 1f / 30f);
        float along = float.MinValue, rise = float.MinValue; Vector3 previous = start;
        for (int step = 0; step < frames; ++step)
        {
            state.sim.Update(new FrameInput { MoveF = 1 }, 1f / 30f);
            Vector3 feet = StationFeet(ref state);
            // Stops at the first unmapped frame. If that is the first frame, along and rise stay
            // at float.MinValue and Final stays at start.
            if (float.IsNaN(feet.X)) break;
            along = MathF.Max(along, Vector2.Dot(new(feet.X - start.X, feet.Z - start.Z), offset));
            rise = MathF.Max(rise, feet.Y);
            previous = feet;
        }
        return (along, rise, previous, offset);
    }

    static string RealTownBoxesAhead((float Along, float Rise, Vector3 Final, Vector2 Along2D) walk, ref HandoffProbe state)
    {
        // The probe box sits 0.3 ahead of the final feet along the walk direction. It is 0.6 wide
        // and spans from 0.05 to 0.95 above the feet, so the floor under the feet is not counted.
        Vector3 position = walk.Final + new Vector3(walk.Along2D.X, 0f, walk.Along2D.Y) * .3f, min = position - new Vector3(.3f, -.05f, .3f), max = position + new Vector3(.3f, .95f, .3f);
        List<(Vector3 Min, Vector3 Max)> hits = state.sim.World.RealTownBoxesNear(position, 2f).Where(box => box.Min.X < max.X && box.Max.X > min.X && box.Min.Y < max.Y && box.Max.Y > min.Y && box.Min.Z < max.Z && box.Max.Z > min.Z).ToList();
        // Lists at most three overlapping boxes, with their size and their height range measured
        // from y 41.
        return hits.Count == 0 ? "nothing (floor gap or edge)" : string.Join(" | ", hits.Take(3).Select(box => $"box {box.Max.X - box.Min.X:0.00}x{box.Max.Y - box.Min.Y:0.00}x{box.Max.Z - box.Min.Z:0.00} m, {box.Min.Y - 41f:0.0}..{box.Max.Y - 41f:0.0} m up"));
    }

    /// <summary>
    /// Rotates the local point by the building's quarter turns first and then offsets it to the
    /// building origin.
    /// </summary>
    static Vector3 BuildingToWorld(Vector3 local, ref RailBuildingFrame state) => state.origin + BrickPartPlacement.Rotate(local, state.building.QuarterTurns);

    static Vector3 StandingPoint(float side, ref RailStandingSpan state)
    {
        // For a span running along X, the points lie 0.6 beyond either X end at mid Z; otherwise
        // they lie beyond either Z end at mid X. A negative side picks the min end, and zero or
        // positive picks the max end.
        return state.alongX
            ? new Vector3(side < 0 ? state.min.X - .6f : state.max.X + .6f, state.min.Y + .05f, state.mid.Z)
            : new(state.mid.X, state.min.Y + .05f, side < 0 ? state.min.Z - .6f : state.max.Z + .6f);
    }

    /// <summary>
    /// Whole-unit X,Z offsets from the town plan origin.
    /// </summary>
    internal static string TownCell(Vector3 p) => "(" + (p.X - BrickRealTownPlan.OriginX).ToString("0") + "," + (p.Z - BrickRealTownPlan.OriginZ).ToString("0") + ")";

    /// <summary>
    /// Idles for up to 4500 ticks (150 s at 30 Hz), reading the interact hint every tenth tick.
    /// When the boarding prompt appears, one mount frame is sent and the result is whether the ride
    /// took. hint keeps the last sampled text for diagnostics.
    /// </summary>
    static bool ClimbToBoard(out string hint, ref RailRideProbe state)
    {
        hint = "";
        for (int tick = 0; tick < 30 * 150; ++tick)
        {
            state.sim.Update(new(), 1f / 30f); if (tick % 10 == 0) { hint = state.sim.InteractHint; if (hint.Contains("[X] Instappen")) { state.sim.Update(new() { MountToggle = true }, 1f / 30f); return state.sim.OnTownRide; } }
        }
        return false;
    }

    /// <summary>
    /// Measures a ride from the seat position sampled at the start: the largest straight-line
    /// distance, the highest rise above the start, and the time on board. Leaving after 45 ticks
    /// gives 1.5 seconds.
    /// </summary>
    static (float Reach, float Swing, float Seconds) RideSpan(int seconds, ref RailRideProbe state)
    {
        state.world.TryGetRealTownRideSeat(1, out Vector3 start, out _, out _);
        float reach = 0f, swing = 0f; int tick = 0;
        // The loop ends at the time limit or as soon as the player is off the ride, whichever
        // comes first.
        for (; tick < 30 * seconds && state.sim.OnTownRide; ++tick)
        {
            state.sim.Update(new(), 1f / 30f);
            if (state.world.TryGetRealTownRideSeat(1, out Vector3 seat, out _, out _))
            {
                reach = MathF.Max(reach, Vector3.Distance(seat, start));
                // swing starts at 0, so a ride that only goes down reports 0.
                swing = MathF.Max(swing, seat.Y - start.Y);
            }
        }
        return (reach, swing, tick / 30f);
    }

    /// <summary>
    /// Y is fixed at 41.6 for every plan point.
    /// </summary>
    internal static Vector3 RailTown(float x, float z) => new(BrickRealTownPlan.OriginX + x, 41.6f, BrickRealTownPlan.OriginZ + z);

    /// <summary>
    /// X and Z are relative to the plan origin, to one decimal; Y is absolute.
    /// </summary>
    internal static string RailFrame(Vector3 p) => "(" + (p.X - BrickRealTownPlan.OriginX).ToString("0.0") + ", " + p.Y.ToString("0.0") + ", " + (p.Z - BrickRealTownPlan.OriginZ).ToString("0.0") + ")";

    /// <summary>
    /// Walks toward a plan point for up to 30 frames per second given, stopping within 0.6
    /// horizontally. Every 15th tick the player is re-placed 0.05 higher with its yaw facing the
    /// target to correct drift. After six idle frames it returns the feet, with X and Z relative to
    /// the plan origin.
    /// </summary>
    static Vector3 WalkToTownPoint(float x, float z, float seconds, ref RailRideProbe state)
    {
        Vector3 target = RailTown(x, z); float frames = 30f * seconds;
        for (int tick = 0; tick < frames; ++tick)
        {
            Vector3 feet = state.feet(); Vector2 d = new(target.X - feet.X, target.Z - feet.Z);
            if (d.Length() < .6f) break; if (tick % 15 == 0) state.place(feet + new Vector3(0, .05f, 0), MathF.Atan2(d.X, d.Y));
            state.sim.Update(new() { MoveF = 1 }, 1f / 30f);
        }
        for (int settle = 0; settle < 6; ++settle) state.sim.Update(new(), 1f / 30f);
        Vector3 at = state.feet(); at.X -= BrickRealTownPlan.OriginX; at.Z -= BrickRealTownPlan.OriginZ; return at;
    }

    /// <summary>
    /// Builds a fixed-seed mountain-valley world with the welcome screen, distant terrain and hint
    /// helpers off, weather locked clear, and the planetary round world enabled after construction.
    /// </summary>
    internal static Simulation MountainValleyRoundWorld()
    {
        Simulation sim = new(94071, 128, 4, null, WorldEdition.Classic, 9, CityLandscapeTemplate.MountainValley)
        {
            WelcomeOpen = false, DistantTerrain = false, DiscoveryHelperEnabled = false, HudControlsHintEnabled = false,
        };
        sim.Weather.ForceState(Weather.Kind.Clear);
        sim.Weather.Locked = true;
        sim.EnablePlanetaryRoundWorld();
        return sim;
    }
}
