/*
 * Builds offline diagnostics from a preview Simulation of the parts world. RunWorldCensus writes a
 * plain-text census of terrain, collision-box heights, walk lanes and signs, sampled every 2
 * metres around the town origin. RunWorldMap renders a relief-shaded top-down PNG, draws markers
 * and labels on it, and writes a text report of building extents and ride entrances beside it.
 * Both construct the Simulation with identical arguments and read the ground through
 * PartsTerrainSource. The remaining members are report path properties plus command-line helpers
 * for quoting an argument, unquoting a path and picking the newest matching file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Forms;
using ValteTor.Core;

namespace ValteTor.Game;

static partial class Program
{
    static int RunWorldCensus(string argument)
    {
        // The argument must contain '=' or indexing [1] throws. Everything after it is
        // ';'-separated: parts[0] is the output file, then either the word "network" or one or
        // more "minX,minZ,maxX,maxZ" rectangles relative to the town origin, e.g.
        // "=out.txt;0,0,40,20".
        var parts = argument.Split('=', 2)[1].Split(';');
        var preview = new Simulation(94071, 128, 4, null, WorldEdition.Parts) { WelcomeOpen = false, DiscoveryHelperEnabled = false, HudControlsHintEnabled = false };
        var source = preview.World.PartsTerrainSource;
        int ox = BrickRealTownPlan.OriginX, oz = BrickRealTownPlan.OriginZ;
        // Each box is a (min, max) Vector3 pair, read below as Item1 and Item2; the search centre
        // sits 300 m east of the town origin.
        var boxes = preview.World.RealTownBoxesNear(new(ox + 300, 41f, oz), 2600f);
        using var output = new StreamWriter(parts[0]);
        if (parts.Length > 1 && parts[1] == "network")
        {
            // Spatial hash of 16-metre XZ cells so each 2 m sample tests only nearby boxes instead
            // of every box.
            var grid = new Dictionary<long, List<int>>();
            for (int n = 0; n < boxes.Count; n++)
                for (int cx = (int)MathF.Floor(boxes[n].Item1.X / 16f); cx <= (int)MathF.Floor(boxes[n].Item2.X / 16f); cx++)
                    for (int cz = (int)MathF.Floor(boxes[n].Item1.Z / 16f); cz <= (int)MathF.Floor(boxes[n].Item2.Z / 16f); cz++)
                    {
                        // cx fills the upper 32 bits and cz is cast to uint for the lower 32, so a
                        // negative cz cannot sign-extend over cx. A box spanning X 10..40
                        // registers in cx 0, 1 and 2.
                        long key = ((long)cx << 32) | (uint)cz;
                        if (!grid.TryGetValue(key, out var bucket)) grid[key] = bucket = new(); bucket.Add(n);
                    }
            // Census rows cover x -1400..1598 and z -880..978 relative to the origin in 2 m steps.
            for (int z = -880; z < 980; z += 2)
                for (int x = -1400; x < 1600; x += 2)
                {
                    int wx = ox + x, wz = oz + z;
                    bool real = BrickRealTownPlan.ContainsWorld(wx, wz) || BrickCompactCityPlan.ContainsWorld(wx, wz);
                    var surface = source.SurfaceBlock(wx, wz);
                    float ride = 0, platform = 0;
                    // Looks up the single cell that holds the sample's centre point (wx+1, wz+1).
                    if (grid.TryGetValue((((long)(int)MathF.Floor((wx + 1f) / 16f)) << 32) | (uint)(int)MathF.Floor((wz + 1f) / 16f), out var near))
                        foreach (int n in near)
                        {
                            var box = boxes[n];
                            // Boxes must overlap the inset square wx+0.3..wx+1.7, so a box merely
                            // touching the sample's edge does not count.
                            if (box.Item2.X <= wx + 0.3f || box.Item1.X >= wx + 1.7f || box.Item2.Z <= wz + 0.3f || box.Item1.Z >= wz + 1.7f) continue;
                            // Tops lower than surface+1.35 count as walkable platforms, higher
                            // tops as rides; each keeps its maximum. With surface 40, a top at 41
                            // is a platform and one at 45 is a ride.
                            if (box.Item2.Y < surface + 1.35f) platform = MathF.Max(platform, box.Item2.Y); else ride = MathF.Max(ride, box.Item2.Y);
                        }
                    var colour = source.TopColour(wx, wz);
                    // Height above 40 selects an expected colour code by bands: a drop of 80 or
                    // more gives 1, 50..79 gives 194, 24..49 gives 192, anything lower gives 28.
                    // For surface 100 the drop is 60, so 194.
                    var drop = surface - 40;
                    var white = drop >= 80 ? 1 : drop >= 50 ? 194 : drop >= 24 ? 192 : 28;
                    int plannedRegionColour = BrickRealTownPlan.RegionColourAtWorld(wx, wz);
                    // A non-zero planned region colour replaces the height-band choice.
                    if (plannedRegionColour != 0) white = plannedRegionColour;
                    // Flags dry ground whose top colour is neither 1 nor the expected colour,
                    // outside both beach kinds and the canyon; inside either city plan only colour
                    // 194 can be flagged.
                    bool pavedFallback = !source.HasWater(wx, wz) && colour != 1 && colour != white
                        && !BrickRealTownPlan.BeachAtWorld(wx, wz)
                        && !BrickRealTownPlan.CountryBeachAtWorld(wx, wz)
                        && !BrickPartsTerrainSource.InGrandCanyonWorld(wx, wz)
                        && (!real || colour == 194);
                    // Row layout: x z surface colour water ride platform paved, with ride and
                    // platform printed to at most two decimals.
                    output.WriteLine($"{x} {z} {surface} {colour} {(source.HasWater(wx, wz) ? 1 : 0)} {ride:0.##} {platform:0.##} {(pavedFallback ? 1 : 0)}");
                }
            var building = BrickRealTownPlan.Buildings;
            foreach (var path in World.LifeLanePaths) Lane(path, false);
            // Shortcut stairs and bridge climbs deliberately leave the walk lanes for
            // one strand of counted steps; round-trip coverage must follow those
            // sections too.
            foreach (var goals in BrickRealTownPlan.LifeGoals)
                foreach (var goal in goals)
                    if (goal.Route is { } r)
                    {
                        // Routes are flat x,y,z triples; Y is dropped and any trailing partial
                        // triple is ignored. Only "loop" goals are closed back to their start.
                        var path = new Vector2[r.Length / 3];
                        for (int i = 0; i < path.Length; i++) path[i] = new(r[i * 3], r[i * 3 + 2]);
                        Lane(path, goal.Kind == "loop");
                    }
            foreach (var way in BrickRealTownPlan.AllWays) Lane([.. way.Line.Select(p => new Vector2(p.X, p.Z))], false);
            foreach (var route in BrickRealTownPlan.JoinRoutes) Lane([.. route.Item2.Select(p => new Vector2(p.Item1, p.Item2))], false);
            // Each street loop is walked in 1-metre steps, stopping once the pose comes back
            // within 0.6 m of where it started, or after 4000 steps.
            for (int street = 0; street < World.RealTownStreetCount; street++)
                for (float distance = 0; distance < 4000; distance++)
                {
                    var pose = World.RealTownLoopPose(street, 0, distance);
                    var at = pose.Item1; if (distance > 0 && Vector2.Distance(at, World.RealTownLoopPose(street, 0, 0).Item1) < 0.6f) break;
                    // These lane rows carry one point rather than the start and end written by
                    // Lane, and they are printed as the pose returns them, with no ox/oz
                    // subtracted.
                    output.WriteLine($"lane {at.X:0.0} {at.Y:0.0}");
                }
            foreach (var spot in preview.World.RealTownSpots)
                if (spot.Kind == "sign") output.WriteLine($"sign {spot.At.X - ox:0.0} {spot.At.Z - oz:0.0} {spot.Text} {building[spot.Building].Model}");
        }
        else for (int index = 1; index < parts.Length; index++)
        {
            // int.Parse throws on a malformed rectangle, and a rectangle with fewer than four
            // values fails on the index reads below.
            var v = parts[index].Split(',').Select(int.Parse).ToArray();
            // Pre-filters the boxes down to those overlapping the whole rectangle so each sample
            // loops over fewer.
            var covering = boxes.Where(box => box.Item2.X > ox + v[0] && box.Item1.X < ox + v[2] && box.Item2.Z > oz + v[1] && box.Item1.Z < oz + v[3]).ToList();
            for (int z = v[1]; z < v[3]; z += 2)
                for (int x = v[0]; x < v[2]; x += 2)
                {
                    int wx = ox + x, wz = oz + z;
                    float ride = 0;
                    // Strict comparisons against the full 2x2 cell leave out boxes that only touch
                    // it; here every box height goes into one ride column, with no platform split.
                    foreach (var (min, max) in covering)
                        if (max.X > wx && min.X < wx + 2 && max.Z > wz && min.Z < wz + 2)
                            ride = MathF.Max(ride, max.Y);
                    // Row layout: x z surface colour water region ride.
                    output.WriteLine($"{x} {z} {source.SurfaceBlock(wx, wz)} {source.TopColour(wx, wz)} {(source.HasWater(wx, wz) ? 1 : 0)} {BrickRealTownPlan.RegionAtWorld(wx, wz)} {ride:0.##}");
                }
        }
        return 0;

        // Uses source and output captured from the enclosing method; the water predicate rounds
        // each point to the nearest block before asking HasWater.
        void Lane(Vector2[] path, bool wrap)
        {
            foreach (var line in ValteTor.Core.World.LivedLaneSegments(path, wrap, v => source.HasWater((int)MathF.Round(v.X), (int)MathF.Round(v.Z))))
                output.WriteLine($"lane {line.Start.X - ox:0.0} {line.Start.Z - oz:0.0} {line.End.X - ox:0.0} {line.End.Z - oz:0.0}");
        }
    }

    // The real playable world as one PNG, top-down, 1 pixel = 1 game metre, with
    // ride entrances, sights, themed districts and named buildings drawn on it and
    // 100-metre ticks along the edges. One readable picture instead of dozens of audit numbers:
    //   BrickTown.exe --world-map=out.png[,metrespersample[,minX,minZ,maxX,maxZ]]
    // Defaults 1.0 and the world's own footprint; a finer sample for close-ups
    // (0.25 = 4 px/m) or a smaller corner through minX,minZ,maxX,maxZ. Building
    // footprints and ride entrances are listed in out.txt beside the image.
    static int RunWorldMap(string argument)
    {
        (byte R, byte G, byte B) Rgb(int colour)
        {
            // The catalogue colour is packed 0xRRGGBB and is split into its three bytes.
            int rgb = BrickPartCatalog.GetColour(colour).Rgb24;
            return ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }
        SetConsoleUtf8BestEffort();
        // Text after '=' is optional and comma-separated; with no '=' every setting keeps its
        // default.
        var parts = argument.Split('=', 2).ElementAtOrDefault(1)?.Split(',') ?? Array.Empty<string>();
        string path = parts.ElementAtOrDefault(0) is { Length: > 0 } given ? given : "world-map.png";
        // Parsed with the invariant culture, so the decimal separator is always '.'.
        float scale = parts.Length > 1 && float.TryParse(parts[1], CultureInfo.InvariantCulture, out var metresPerSample) ? metresPerSample : 1f;
        int left = -470, bottom = -400, right = 1560, top = 400;
        // Bounds are offsets from the world centre and are replaced only when all four are given.
        if (parts.Length >= 6) { left = int.Parse(parts[2]); bottom = int.Parse(parts[3]); right = int.Parse(parts[4]); top = int.Parse(parts[5]); }
        var preview = new Simulation(94071, 128, 4, null, WorldEdition.Parts) { WelcomeOpen = false, DiscoveryHelperEnabled = false, HudControlsHintEnabled = false };
        var world = preview.World;
        var source = world.PartsTerrainSource;
        // World X and Z are the centre plus the offsets used for the bounds.
        const int centre = 8192;
        // Assigned only after the bitmap exists, so Label must not run before that point.
        Graphics g;
        // Maps world X/Z to pixels, flipping Z so larger Z is higher on the image. With scale 1,
        // left -470 and top 400, the centre (8192, 8192) lands at pixel (470, 400).
        PointF At(float sx, float day) => new((sx - centre - left) / scale, (centre + top - day) / scale);
        // Draws the text centred on the point over a half-transparent white box so it stays
        // readable on any ground.
        void Label(string text, PointF eye, Font font, Color colour)
        {
            var size = g.MeasureString(text, font);
            var far = new RectangleF(eye.X - size.Width / 2, eye.Y - size.Height / 2, size.Width, size.Height);
            using var back = new SolidBrush(Color.FromArgb(150, 255, 255, 255)); g.FillRectangle(back, far);
            using var brush = new SolidBrush(colour); g.DrawString(text, font, brush, far.Location);
        }
        var width = (int)((right - left) / scale);
        var height = (int)((top - bottom) / scale);
        var heights = new float[width * height];
        var colours = new (byte R, byte G, byte B)[width * height];
        for (int row = 0; row < height; row++)
            for (int column = 0; column < width; column++)
            {
                // Each pixel samples the middle of its cell: at scale 1, column 0 gives floor(0.5)
                // = 0, the left bound itself, and row 0 gives the top bound.
                int wx = centre + left + (int)MathF.Floor((column + .5f) * scale);
                int wz = centre + top - (int)MathF.Floor((row + .5f) * scale);
                int surface = source.SurfaceBlock(wx, wz);
                int index = row * width + column;
                heights[index] = surface;
                if (source.HasWater(wx, wz))
                {
                    // Water darkens as its surface drops below 34, up to 10 steps; surface 30
                    // gives shade 4 and colour (58, 120, 178).
                    var shade = Math.Clamp(34 - surface, 0, 10);
                    colours[index] = ((byte)(70 - shade * 3), (byte)(140 - shade * 5), (byte)(190 - shade * 3));
                }
                else if (BrickCompactCityPlan.ContainsWorld(wx, wz) && !BrickRealTownPlan.ContainsWorld(wx, wz)) colours[index] = Rgb(BrickPartsTerrainSource.CityPavingColour(wx, wz, world.PartsLayoutVersion));
                else colours[index] = Rgb(source.TopColour(wx, wz));
            }
        var pixels = new byte[width * height * 4];
        for (int row = 0; row < height; row++)
            for (int column = 0; column < width; column++)
            {
                int index = row * width + column;
                // One level of relief so slopes read as slopes rather than flat paint.
                var slope = heights[row * width + Math.Max(0, column - 1)] - heights[row * width + Math.Min(width - 1, column + 1)]
                    + heights[Math.Max(0, row - 1) * width + column] - heights[Math.Min(height - 1, row + 1) * width + column];
                // Dividing by scale keeps the relief comparable across sample sizes. A slope of 4
                // at scale 1 gives 1.2, and the factor is held to 0.55..1.35.
                var shade = Math.Clamp(1f + slope * .05f / scale, .55f, 1.35f);
                var (r, gr, bl) = colours[index];
                pixels[index * 4] = (byte)Math.Clamp(r * shade, 0, 255);
                pixels[index * 4 + 1] = (byte)Math.Clamp(gr * shade, 0, 255);
                pixels[index * 4 + 2] = (byte)Math.Clamp(bl * shade, 0, 255);
                pixels[index * 4 + 3] = 255;
            }
        using var image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        var data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        var bgra = (byte[])pixels.Clone();
        // Swaps R and B in place; the copy leaves the RGBA buffer untouched.
        for (int i = 0; i < bgra.Length; i += 4) (bgra[i], bgra[i + 2]) = (bgra[i + 2], bgra[i]);     // the bitmap wants BGRA
        // A single copy works because 32-bit rows are width*4 bytes with no padding.
        System.Runtime.InteropServices.Marshal.Copy(bgra, 0, data.Scan0, bgra.Length);
        image.UnlockBits(data);
        // From here g is live for At, Label and the drawing below; the using on the next line
        // disposes it when the method ends.
        g = Graphics.FromImage(image);
        using var graphics = g;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        var boxes = world.RealTownBoxesNear(new Vector3(BrickRealTownPlan.OriginX, 41f, BrickRealTownPlan.OriginZ), 2000f);
        using (var wall = new SolidBrush(Color.FromArgb(160, 150, 150, 156))) // slab / stone
        using (var roof = new SolidBrush(Color.FromArgb(210, 58, 58, 70)))    // roofs read on top
            foreach (var above in new[] { false, true })
                foreach (var (min, max) in boxes)
                {
                    if ((max.Y - min.Y >= 1.2f) != above) continue;
                    // Because Z is flipped, the rectangle's top-left corner comes from min X and
                    // max Z.
                    var o = At(min.X, max.Z); var far = At(max.X, min.Z);
                    // Very thin boxes are widened to one pixel so they remain visible.
                    g.FillRectangle(above ? roof : wall, o.X, o.Y, Math.Max(1, far.X - o.X), Math.Max(1, far.Y - o.Y));
                }
        var truth = new List<string>();
        var buildings = BrickRealTownPlan.Buildings;
        foreach (var building in buildings)
            if (World.RealTownModelRides is not null && World.RealTownModelRides.TryGetValue(building.Model, out var ride)
                && ride.Entrance is { } entrance)
            {
                // The model-local entrance is turned by the building's quarter turns, then moved
                // to the building's world position.
                var at = BrickPartPlacement.Rotate(entrance, building.QuarterTurns) + BrickRealTownPlan.WorldPosition(building);
                var eye = At(at.X, at.Z);
                g.FillEllipse(Brushes.DeepSkyBlue, eye.X - 3, eye.Y - 3, 6, 6);
                g.DrawEllipse(Pens.Navy, eye.X - 3, eye.Y - 3, 6, 6);
                truth.Add($"ride {building.Model,-24} entrance ({at.X - BrickRealTownPlan.OriginX,7:0.0},{at.Z - BrickRealTownPlan.OriginZ,7:0.0}) y {at.Y:0.0}");
            }
        // Fonts grow as the scale gets finer but never shrink below 7 and 9 points; the finally
        // block disposes them.
        var small = new Font("Segoe UI", Math.Max(7f, 9f / scale * 1.2f), FontStyle.Regular);
        var large = new Font("Segoe UI", Math.Max(9f, 13f / scale * 1.2f), FontStyle.Bold);
        try
        {
            foreach (var site in preview.WorldAttractions)
            {
                var eye = At(site.X, site.Z);
                g.FillRectangle(Brushes.Firebrick, eye.X - 2, eye.Y - 2, 4, 4);
                Label(site.Name, new PointF(eye.X, eye.Y + 8), small, Color.Firebrick);
            }
            // The themed cities come out as dashed rings.
            foreach (var district in BrickCompactCityPlan.Districts)
            {
                // District centres are stored as offsets from the world centre.
                var eye = At(centre + district.X, centre + district.Z);
                float ring = district.Radius / scale;
                using var pen = new Pen(Color.FromArgb(160, 30, 60, 160), 1.5f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                g.DrawEllipse(pen, eye.X - ring, eye.Y - ring, 2 * ring, 2 * ring);
                // A fixed prefix is removed from the district name to keep the label short.
                Label(district.Name.Replace("LEGO ", ""), eye, large, Color.FromArgb(30, 50, 140));
            }
            // Fixed model ids paired with the display label to print at that building.
            foreach (var (model, name) in new[] { ("10224", "Steentjesstad"), ("10159", "Vliegveld"), ("10261", "Achtbaan"), ("3315", "Heartlake"),
                ("10184", "City"), ("town-brug", "Steentjesbrug"), ("3187", "Park"), ("6416", "Strand"),
                ("wijk-palmenplein", "Villapark Zonnedal"), ("wijk-kroontoren", "Zakenwijk Noord"), ("wijk-zakenplein", "Zakenwijk Hoog"),
                ("wijk-nationaal-museum", "Nationaal Museum"),
                ("wijk-stadion", "Sportpark"), ("wijk-diner", "Route 66 Diner") })
            {
                var building = buildings.FirstOrDefault(b => b.Model == model);
                // FirstOrDefault yields a default with a null Model when the id is absent, and
                // that model is skipped. The label sits 10 m toward negative Z, lower on the
                // image.
                if (building.Model is not null) { var position = BrickRealTownPlan.WorldPosition(building); Label(name, At(position.X, position.Z - 10), large, Color.DarkGreen); }
            }
            Label("meer", At(BrickRealTownPlan.OriginX + 930, BrickRealTownPlan.OriginZ + 130), large, Color.Navy);
            var spawn = At(preview.SpawnPos.X, preview.SpawnPos.Z);
            g.FillEllipse(Brushes.Gold, spawn.X - 5, spawn.Y - 5, 10, 10); g.DrawEllipse(Pens.Black, spawn.X - 5, spawn.Y - 5, 10, 10);
            using (var pen = new Pen(Color.FromArgb(120, 0, 0, 0)))
            {
                // Ticks fall on every multiple of 100 inside the bounds; the first is rounded up,
                // so left -470 starts at -400.
                for (int x = (int)Math.Ceiling(left / 100.0) * 100; x <= right; x += 100)
                {
                    var eye = At(centre + x, centre + top);
                    g.DrawLine(pen, eye.X, 0, eye.X, 8); g.DrawString(x.ToString(), small, Brushes.Black, eye.X + 1, 8);
                }
                for (int z = (int)Math.Ceiling(bottom / 100.0) * 100; z <= top; z += 100)
                {
                    var eye = At(centre + left, centre + z);
                    g.DrawLine(pen, 0, eye.Y, 8, eye.Y); g.DrawString(z.ToString(), small, Brushes.Black, 9, eye.Y - 6);
                }
            }
            image.Save(path, ImageFormat.Png);
            var report = new List<string>();
            // Only buildings whose model has at least one collision box get an extent line.
            for (int index = 0; index < buildings.Length; index++)
                if (World.RealTownModelBoxes is not null && World.RealTownModelBoxes.TryGetValue(buildings[index].Model, out var modelBoxes) && modelBoxes.Length > 0)
                {
                    var min = new Vector3(float.MaxValue); var max = new Vector3(float.MinValue);
                    foreach (var (minv, maxv) in modelBoxes)
                    {
                        // Both corners are rotated and merged by component min and max, because a
                        // quarter turn can swap which corner is smaller.
                        var a = BrickPartPlacement.Rotate(minv, buildings[index].QuarterTurns);
                        var b = BrickPartPlacement.Rotate(maxv, buildings[index].QuarterTurns);
                        min = Vector3.Min(min, Vector3.Min(a, b)); max = Vector3.Max(max, Vector3.Max(a, b));
                    }
                    // Building X and Z are printed as stored, unlike the origin-relative ride
                    // lines appended after them; h is the highest box top.
                    report.Add($"{buildings[index].Model,-16} at ({buildings[index].X,7:0.0},{buildings[index].Z,7:0.0}) turn {buildings[index].QuarterTurns}  x {buildings[index].X + min.X,7:0.0}..{buildings[index].X + max.X,7:0.0}  z {buildings[index].Z + min.Z,7:0.0}..{buildings[index].Z + max.Z,7:0.0}  h {max.Y,5:0.0}");
                }
            report.AddRange(truth);
            // The report takes the image's name with a .txt extension.
            File.WriteAllLines(Path.ChangeExtension(path, ".txt"), report);
            Console.WriteLine($"world map {width}x{height} at {scale} m/px -> {path} (town origin {BrickRealTownPlan.OriginX - centre},{BrickRealTownPlan.OriginZ - centre}; sites {preview.WorldAttractions.Count})");
        }
        finally { small.Dispose(); large.Dispose(); }
        return 0;
    }

    /// <summary>
    /// Backups and support bundles live under the data directory, while each run report below sits
    /// beside the executable under a fixed file name.
    /// </summary>
    static string BackupDirPath => Path.Combine(AppPaths.DataDirectory, "backups");
    static string SupportBundleDirPath => Path.Combine(AppPaths.DataDirectory, "support-bundles");
    static string IntegrityReportPath => Path.Combine(AppContext.BaseDirectory, "integriteit-laatste-run.txt");
    static string AllCheckReportPath => Path.Combine(AppContext.BaseDirectory, "allescheck-laatste-run.txt");
    static string ApplicationErrorReportPath => Path.Combine(AppContext.BaseDirectory, "application-error-laatste-run.txt");
    static string UiSamplesReportPath => Path.Combine(AppContext.BaseDirectory, "ui-samples-check-laatste-run.txt");
    static string VisualCheckReportPath => Path.Combine(AppContext.BaseDirectory, VisualCheckReportFile);
    static string ActionTargetReportPath => Path.Combine(AppContext.BaseDirectory, "action-target-status-laatste-run.txt");
    static string HudStatusReportPath => Path.Combine(AppContext.BaseDirectory, "hud-status-laatste-run.txt");

    static string FirewallReportPath => Path.Combine(AppContext.BaseDirectory, "firewall-laatste-run.txt");

    /// <summary>
    /// The running executable, or the entry assembly when the process path is unknown; "" when
    /// neither can be read.
    /// </summary>
    static string CurrentExecutablePathBestEffort()
    {
        try
        {
            // An empty or whitespace process path falls through to the entry assembly's location,
            // and any exception gives "".
            var path = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(path)) return path;
            return System.Reflection.Assembly.GetEntryAssembly()?.Location ?? "";
        }
        catch { return ""; }
    }

    /// <summary>Quotes one command-line argument for a child process, escaping inner quotes.</summary>
    static string QuoteCliArg(string value)
    {
        // A null value is quoted as an empty argument, producing "".
        value ??= "";
        // Backslashes directly before a quote (or at the end, before the closing quote) are
        // doubled, so the argument parser reads them back unchanged.
        var quoted = new System.Text.StringBuilder("\"");
        int slashes = 0;
        foreach (char c in value)
        {
            if (c == '\\') { slashes++; continue; }
            // Backslashes just before a quote are doubled and one more escapes the quote itself:
            // a\"b becomes "a\\\"b". Backslashes before any other character stay as they were.
            quoted.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
            slashes = 0;
            quoted.Append(c);
        }
        // Trailing backslashes are doubled so they do not escape the closing quote: c:\dir\
        // becomes "c:\dir\\".
        quoted.Append('\\', slashes * 2).Append('"');
        return quoted.ToString();
    }

    // Batch-quoted paths can reach argv with edge quotes: "e:\games\brickcraft.exe".
    static string NormalizeCliPathArg(string? value)
    {
        if (value == null) return "";
        var t = value.Trim();
        // Strips a single pair only when both ends are quotes; a lone '"' character is left
        // unchanged.
        if (t.Length >= 2 && t[0] == '"' && t[^1] == '"') t = t[1..^1];
        return t;
    }

    static string LatestFileDeterministic(string directory, string pattern)
    {
        try
        {
            if (!Directory.Exists(directory)) return "";
            var files = new DirectoryInfo(directory).GetFiles(pattern, SearchOption.TopDirectoryOnly);
            // Newest last-write time first, with ties broken by name in descending order ignoring
            // case, so equal timestamps still give the same pick every call.
            Array.Sort(files, (a, b) =>
            {
                var c = b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc);
                if (c != 0) return c;
                return string.Compare(b.Name, a.Name, StringComparison.OrdinalIgnoreCase);
            });
            // Returns "" for a missing directory, no matching file, or any exception.
            return files.Length == 0 ? "" : files[0].FullName;
        }
        catch { return ""; }
    }
}
