/*
 * Two developer checks on the town's life layer. The first grounds authored walking routes into
 * JSON point tracks, with one lookup grid per actor. The second runs a fixed-seed simulation,
 * drives four story figures it reads by reflection, and saves six PNG captures when they reach set
 * story stages. A local Save function shares the saved labels, the capture records and the failure
 * list with the tick loop. Both return 0 on success and 1 otherwise.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using ValteTor.Core;
using ValteTor.Render;
using static ValteTor.Render.WorldRenderer;

namespace ValteTor.Game;

static partial class Program
{
    /// <summary>
    /// Grounds every actor's authored waypoints on standable terrain, writes the
    /// routes relative to the town origin as JSON and returns 1 when any leg
    /// found no way.
    /// </summary>
    static int TownLifeRoutes(Simulation sim, string waysPath, string outPath)
    {
        var world = sim.World;
        var terrain = world.PartsTerrainSource;
        using var doc = JsonDocument.Parse(File.ReadAllText(waysPath));
        var output = new StringBuilder();
        // The JSON is built by hand; the root and the routes object opened here are closed
        // together at the end.
        output.Append("{\"routes\":{\n");
        // Controls the comma placed between route entries.
        var first = true;
        // Counts only notes that begin with "no way", and this count sets the exit code.
        var defects = 0;
        foreach (var route in doc.RootElement.GetProperty("actors").EnumerateArray())
        {
            var key = route.GetProperty("key").GetString()!;
            var waypoints = route.GetProperty("ways").EnumerateArray()
                .Select(point => new Vector2(point[0].GetSingle(), point[1].GetSingle()))
                .ToList();
            var loop = route.TryGetProperty("loop", out var authoredLoop) && authoredLoop.GetBoolean();
            // A missing "raw" gives an empty string, which selects the routed mode below.
            var raw = route.TryGetProperty("raw", out var authoredRaw) ? authoredRaw.GetString() : "";
            // Actors without waypoints get no entry at all, and no area is loaded for them.
            if (waypoints.Count == 0) continue;

            var notes = new List<string>();
            var track = new List<Vector3>();
            var leaves = new List<int>();
            // Waypoint Y is the Z axis. The box is padded by 70 m on each side, so waypoints
            // spanning x 10..50 give a grid from -60 to 120.
            var minX = waypoints.Min(w => w.X) - 70;
            var maxX = waypoints.Max(w => w.X) + 70;
            var minZ = waypoints.Min(w => w.Y) - 70;
            var maxZ = waypoints.Max(w => w.Y) + 70;
            // Waypoints are relative to the town origin, so the origin is added to get world
            // cells; the int casts truncate toward zero.
            world.EnsureArea((int)(BrickRealTownPlan.OriginX + minX), (int)(BrickRealTownPlan.OriginZ + minZ),
                (int)(BrickRealTownPlan.OriginX + maxX), (int)(BrickRealTownPlan.OriginZ + maxZ));
            var grid = new WalkGrid(world, terrain, minX, minZ, maxX, maxZ);
            // A loop closes back to the first waypoint. Four looped waypoints give 4 legs, the
            // last running 3→0; four open ones give 3.
            var legs = loop ? waypoints.Count : waypoints.Count - 1;
            if (raw == "points")
            {
                // Explicit positions: ground each one as authored.
                for (var w = 0; w < waypoints.Count; w++)
                {
                    track.Add(grid.Ground(waypoints[w]));
                    leaves.Add(w);
                }
                // No routing: leaves map one to one onto waypoint indices.
                legs = 0;
            }
            else if (raw == "line")
            {
                // Straight segments with no pathfinding, and no closing segment even when loop is
                // set. Samples are at most 1.5 m apart: points 4 m apart give ceil(2.67)=3 steps,
                // adding points at 1/3 and 2/3 before the endpoint.
                for (var w = 0; w < waypoints.Count; w++)
                {
                    if (w > 0)
                    {
                        var a = waypoints[w - 1];
                        var b = waypoints[w];
                        var steps = Math.Max(1, (int)MathF.Ceiling(Vector2.Distance(a, b) / 1.5f));
                        for (var s = 1; s < steps; s++)
                            track.Add(grid.Ground(Vector2.Lerp(a, b, s / (float)steps)));
                    }
                    track.Add(grid.Ground(waypoints[w]));
                    // Records the track index at which each authored waypoint lands.
                    leaves.Add(track.Count - 1);
                }
                legs = 0;
            }
            // A single waypoint has no leg: emit its nearest cell directly.
            else if (waypoints.Count == 1)
            {
                var cell = grid.Nearest(waypoints[0], out var moved);
                if (moved) notes.Add($"way 0 moved to {Decimals3(grid.X(cell))},{Decimals3(grid.Z(cell))}");
                if (!grid.Stands(cell)) notes.Add("no way: nowhere to stand within 5 m of way 0");
                // The cell's point is emitted even when nothing stands there, so the entry still
                // has a position.
                track.Add(grid.Point(cell));
                leaves.Add(0);
            }

            for (var leg = 0; leg < legs; leg++)
            {
                var start = grid.Nearest(waypoints[leg], out var startMoved);
                // The modulo wraps a loop's last leg back to waypoint 0.
                var end = grid.Nearest(waypoints[(leg + 1) % waypoints.Count], out var endMoved);
                if (!grid.Stands(start) || !grid.Stands(end))
                    notes.Add($"no way: nowhere to stand within 5 m of way {(grid.Stands(start) ? (leg + 1) % waypoints.Count : leg)}");
                // A later leg's start is the earlier leg's end, already reported by the next line,
                // so a moved start is noted only on leg 0.
                if (startMoved && leg == 0) notes.Add($"way {leg} moved to {Decimals3(grid.X(start))},{Decimals3(grid.Z(start))}");
                if (endMoved) notes.Add($"way {(leg + 1) % waypoints.Count} moved to {Decimals3(grid.X(end))},{Decimals3(grid.Z(end))}");
                var row = grid.Path(start, end);
                // No connected floor between the two points: cross straight
                // rather than stay frozen at the start for the whole leg.
                if (row == null)
                {
                    notes.Add($"no way from {leg} to {(leg + 1) % waypoints.Count}: straight on");
                    row = new List<int> { start, end };
                }
                // Later legs skip pulled[0], which is taken as the point where the previous leg
                // ended.
                var pulled = grid.Pull(row);
                // The first routed leg seeds the track with its start as leaf 0.
                if (track.Count == 0)
                {
                    track.Add(grid.Point(pulled[0]));
                    leaves.Add(0);
                }
                for (var p = 1; p < pulled.Count; p++) track.Add(grid.Point(pulled[p]));
                // A looped route's last leg ends back on waypoint 0, so it adds no new leaf.
                if (!loop || leg < legs - 1) leaves.Add(track.Count - 1);
            }
            // A loop's last leg ends on its first point; drop the duplicate.
            if (loop && track.Count > 1 && Vector3.Distance(track[0], track[^1]) < 0.01f)
                track.RemoveAt(track.Count - 1);

            if (!first) output.Append(",\n");
            first = false;
            // X and Z are written relative to the town origin, while Y stays absolute.
            output.Append($"\"{key}\":{{\"points\":[{string.Join(",", track.Select(p => $"[{Decimals3(p.X - BrickRealTownPlan.OriginX)},{Decimals3(p.Y)},{Decimals3(p.Z - BrickRealTownPlan.OriginZ)}]"))}],");
            // "ways" holds track indices, not waypoint numbers.
            output.Append($"\"ways\":[{string.Join(",", leaves)}],\"notes\":[{string.Join(",", notes.Select(n => $"\"{n}\""))}]}}");
            var meters = 0f;
            // The length is summed in 3D, so climbs count.
            for (var p = 1; p < track.Count; p++) meters += Vector3.Distance(track[p - 1], track[p]);
            Console.WriteLine($"{key,-28} {route.GetProperty("name").GetString(),-22} {track.Count,4} points {meters,7:0} m {string.Join("; ", notes)}");
            defects += notes.Count(n => n.StartsWith("no way"));
        }
        output.Append("\n}}\n");
        File.WriteAllText(outPath, output.ToString());
        Console.WriteLine($"town life routes -> {outPath} ({defects} legs without a way)");
        return defects > 0 ? 1 : 0;
    }

    /// <summary>
    /// Returns 0 only when every expected stage is captured and the doorway check passes. Any
    /// exception writes an error file and returns 1.
    /// </summary>
    static int RunTownStoryRenderSmoke(string destination)
    {
        var directory = Path.GetFullPath(destination);
        Directory.CreateDirectory(directory);
        var records = new List<object>();
        var failures = new List<string>();
        try
        {
            // A false result throws, and the catch turns that into the error file.
            if (!RealTownPack.InstallColliders()) throw new InvalidOperationException("Published town metadata unavailable.");
            // The seed is fixed and repeated in the report, so runs can be compared.
            var sim = new Simulation(94071, 128, 2, null, WorldEdition.Parts, 9, default(CityLandscapeTemplate)) { WelcomeOpen = false };
            AuditAllesDicht(sim);
            sim.MiniGamesEnabled = false;
            // Clear, locked weather keeps the captures comparable from run to run.
            sim.Weather.ForceState(Weather.Kind.Clear);
            sim.Weather.Locked = true;
            sim.Time.Day = 0.5f;
            sim.SelectEmptyHands(1);
            sim.EnablePlanetaryRoundWorld();
            var world = sim.World;
            _ = world.TownStoryMetrics;
            // Reads a private dictionary of story states keyed by position text such as
            // "598.00,299.00". A missing field throws into the catch.
            var states = (System.Collections.IDictionary)typeof(World).GetField("_miniByKey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(world)!;
            object Mini(float x, float z) => states[$"{x:F2},{z:F2}"]!;
            var wim = Mini(598f, 299f); var lars = Mini(185f, 198f); var wheel = Mini(200f, 31f); var jan = Mini(185f, 376f);
            object[] driven = { wim, lars, wheel, jan };
            var pair = new World.TownLifePerson[driven.Length];
            var poses = new List<TownStoryFigurePose>();
            var props = new List<TownStoryPropPose>();
            var music = new List<TownStoryMusicEvent>();
            using var device = new GraphicsDevice(new TextureAtlas(upscaleFactor: 1, WorldEdition.Parts), false);
            using var renderer = new WorldRenderer(device) { ShowFirstPersonHand = false, FarBoats = false };
            using var surface = new OffscreenSurface(device, 1600, 1000);
            SetUiViewportContext(1600, 1000, 1600, 1000, 96); UiScale = 1f;
            var saved = new HashSet<string>();
            // Holds the ride position from the first Riding tick.
            var walkDoorCrossed = false; Vector3? wheelEnd = null;
            // At most 3600 ticks of 0.1 s each, which is 360 simulated seconds.
            for (var tick = 0; tick < 3600; tick++)
            {
                // Rebuilt each tick from each figure's current At, lifted 3 m, with a zero second
                // vector.
                for (var c = 0; c < driven.Length; c++) pair[c] = new(FieldOf<Vector3>(driven[c], "At") + Vector3.UnitY * 3f, Vector3.Zero);
                world.UpdateRealTownRides(0.1f); world.UpdateRealTownLife(0.1f, pair, 0.45f);
                // Captures only after more than one story second of washing.
                if (FieldOf<TownStoryAction>(wim, "Action") == TownStoryAction.Wash && world.TownStorySeconds - FieldOf<double>(wim, "Started") > 1) Save("01-wim-washes-window", wim);
                if (FieldOf<TownStoryStage>(lars, "Stage") == TownStoryStage.Entering && FieldOf<bool>(lars, "Visible"))
                {
                    Vector3 outside = FieldOf<Vector3>(lars, "PortalOutside"), inside = FieldOf<Vector3>(lars, "PortalInside");
                    // Fires within 0.7 m of the doorway midpoint.
                    if (Vector3.Distance(FieldOf<Vector3>(lars, "At"), (outside + inside) * .5f) < .7f) Save("02-lars-max-enter-open-door", lars, outside, inside);
                }
                if (!FieldOf<bool>(lars, "Visible") && !walkDoorCrossed)
                {
                    walkDoorCrossed = true; var dog = FieldOf<object>(lars, "Dog"); Vector3 o = FieldOf<Vector3>(lars, "PortalOutside"), i = FieldOf<Vector3>(lars, "PortalInside");
                    // Projects the dog's offset from the doorway midpoint onto the outside→inside
                    // direction. With a midpoint at x=0, inside toward +x and the dog at x=0.3,
                    // the result is 0.3, which passes the 0.1 m threshold.
                    var sign = Vector3.Dot(FieldOf<Vector3>(dog, "At") - (o + i) * .5f, Vector3.Normalize(i - o));
                    records.Add(new { label = "lars-max-crossed-inside-proof", seconds = world.TownStorySeconds, stage = FieldOf<TownStoryStage>(lars, "Stage").ToString(), maxHidden = FieldOf<bool>(dog, "Hidden"), side = sign });
                    if (!FieldOf<bool>(dog, "Hidden") || sign <= .1f) failures.Add("Max hidden before actual inside-door crossing");
                }
                if (FieldOf<TownStoryStage>(wheel, "Stage") == TownStoryStage.Queue) Save("03-ride-queue-before-boarding", wheel);
                // The capture waits until the figure is more than 0.35 m from where riding began,
                // showing it moves with the car.
                if (FieldOf<TownStoryStage>(wheel, "Stage") == TownStoryStage.Riding) { var now = FieldOf<Vector3>(wheel, "At"); if (wheelEnd == null) wheelEnd = now; if (Vector3.Distance(wheelEnd.Value, now) > .35f) Save("04-ride-seated-moving-with-car", wheel); }
                if (FieldOf<TownStoryStage>(jan, "Stage") == TownStoryStage.Performance) Save("05-band-performs-with-instrument", jan);
                if (FieldOf<TownStoryStage>(jan, "Stage") == TownStoryStage.Break) { world.CaptureTownStoryProps(new[] { FieldOf<Vector3>(jan, "At") }, props, 16); if (props.Any(p => p.PropIndex == 16)) Save("06-band-real-break-instrument-down", jan); }
                // Stops early once all six labels are saved and the doorway check has run.
                if (saved.Count == 6 && walkDoorCrossed) break;
            }
            if (saved.Count != 6) failures.Add($"Expected six real-stage captures, found {saved.Count}");
            if (!walkDoorCrossed) failures.Add("Lars and Max did not cross actual doorway");
            // ok is false on the WARP software renderer even without failures. IncludeFields lets
            // field-based values serialize.
            File.WriteAllText(Path.Combine(directory, "native-story-visual-qa.json"), JsonSerializer.Serialize(new { ok = !device.IsWarp && failures.Count == 0, seed = 94071, distinctRealMeshes = RealTownPack.Shared.Models.Count, decisionMetrics = world.TownStoryMetrics, captures = records, failures, authority = "Actual World clock/poses and published FTF/FTR mesh ownership; observer camera only. No injected NPC poses." }, new JsonSerializerOptions { WriteIndented = true, IncludeFields = true }));
            return failures.Count == 0 ? 0 : 1;
            void Save(string label, object mini, Vector3? outside = null, Vector3? inside = null)
            {
                // Each label is captured once, on the first tick its condition holds.
                if (saved.Contains(label)) return;
                saved.Add(label); Vector3 player = sim.Player.Position;
                // The camera sits 15 m above the figure. Its yaw faces the player, with Atan2(dx,
                // dz) giving 0 along +Z, and it pitches down by 0.62 rad.
                var camera = sim.Camera; camera.Eye = FieldOf<Vector3>(mini, "At") + Vector3.UnitY * 15f; camera.Yaw = MathF.Atan2(player.X - camera.Eye.X, player.Z - camera.Eye.Z); camera.Pitch = -.62f; sim.Camera = camera;
                // Prewarms, then renders two passes at a fixed cloud time; only the surface left
                // by the second pass is saved.
                renderer.Prewarm(world, camera.Eye, camera.Far); for (int pass = 0; pass < 2; pass++) { renderer.SetCloudTimeForHarness(40f); renderer.RenderPass(surface, sim, false, 0, 0, surface.Width, surface.Height, true, true); }
                SaveRgbaAsPng(surface.Capture(), surface.Width, surface.Height, Path.Combine(directory, label + ".png"));
                var always = FieldOf<bool>(mini, "Always");
                // headY is the highest WorldFoot.Y among the captured parts. An empty pose list
                // makes Max throw, which ends in the catch.
                poses.Clear(); world.CaptureTownStoryPoses(new[] { FieldOf<Vector3>(mini, "At") }, poses); records.Add(new { label, seconds = world.TownStorySeconds, stage = FieldOf<TownStoryStage>(mini, "Stage").ToString(), alwaysVisible = always, parts = poses.Count, headY = poses.Max(p => p.WorldFoot.Y), renderWarp = device.IsWarp });
                // Always-visible figures must show at least 30 parts.
                if (always && poses.Count < 30) failures.Add($"{label}: story body captured only {poses.Count} real/procedural parts");
            }
        }
        catch (Exception e) { File.WriteAllText(Path.Combine(directory, "native-story-error.txt"), e.ToString()); return 1; }
    }
}
