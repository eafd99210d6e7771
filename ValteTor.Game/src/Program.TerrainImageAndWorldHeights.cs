/*
 * Turns the parts-world terrain into a pixel image and into text for inspection. RenderTerrainRgba
 * samples one world column per pixel and picks its colour from water, city paving or ordinary
 * ground. It then applies hillshading in a second pass, because shading needs the heights of
 * neighbouring pixels to be known first. RunWorldHeights builds a fresh simulation and prints the
 * ground height and any water at steps along a straight line. WorldBackupSessionFor hands out a
 * backup session keyed by simulation.
 */
using System.Globalization;
using System.Numerics;
using ValteTor.Core;
using ValteTor.Render;
using NAudio.Wave;

namespace ValteTor.Game;

static partial class Program
{
/// <summary>
/// Returns width*height*4 bytes, row-major from the top row, with alpha always 255; worldX0 is the
/// left edge, worldZ1 the top edge, and scale is world units per pixel.
/// </summary>
static byte[] RenderTerrainRgba(Simulation sim, float worldX0, float worldZ1, int width, int height, float scale)
{
    static (byte R, byte G, byte B) Rgb(int colour)
    {
        int rgb = ValteTor.Core.BrickPartCatalog.GetColour(colour).Rgb24;
        return ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    var world = sim.World;
    var source = world.PartsTerrainSource;
    var ground = new float[width * height];
    var colours = new(byte R, byte G, byte B)[width * height];
    for (int row = 0; row < height; ++row)
        for (int column = 0; column < width; ++column)
        {
            // Samples pixel centres; Z decreases down the rows, so row 0 lies nearest worldZ1.
            int worldX = (int)MathF.Floor(worldX0 + (column + 0.5f) * scale);
            int worldZ = (int)MathF.Floor(worldZ1 - (row + 0.5f) * scale);
            int surface = source.SurfaceBlock(worldX, worldZ);
            int index = row * width + column;
            ground[index] = surface;
            if (source.HasWater(worldX, worldZ))
            {
                // Deeper water is darker: surface 30 gives shade 4 and colour (58, 120, 178), and
                // shade stops at 10.
                int shade = Math.Clamp(34 - surface, 0, 10);
                colours[index] = ((byte)(70 - shade * 3), (byte)(140 - shade * 5), (byte)(190 - shade * 3));
            }
            else if (BrickCompactCityPlan.ContainsWorld(worldX, worldZ) && !BrickRealTownPlan.ContainsWorld(worldX, worldZ))
                colours[index] = Rgb(BrickPartsTerrainSource.CityPavingColour(worldX, worldZ, world.PartsLayoutVersion));
            else
                colours[index] = Rgb(WebWorldMapPresentation.TerrainColour(worldX, worldZ, surface, source.TopColour(worldX, worldZ)));
        }
    var rgba = new byte[width * height * 4];
    for (int row = 0; row < height; ++row)
        for (int column = 0; column < width; ++column)
        {
            int index = row * width + column;
            // Takes height differences across the pixel, left minus right plus above minus below;
            // edge pixels reuse themselves as the missing neighbour, so higher ground to the left
            // or above brightens.
            float slope = ground[row * width + Math.Max(0, column - 1)] - ground[row * width + Math.Min(width - 1, column + 1)]
                        + ground[Math.Max(0, row - 1) * width + column] - ground[Math.Min(height - 1, row + 1) * width + column];
            // Slope 4 at scale 1 gives 1.2; dividing by scale makes the result a per-unit
            // gradient, and the clamp keeps it within 0.55 to 1.35.
            float shade = Math.Clamp(1f + slope * 0.05f / scale, 0.55f, 1.35f);
            var colour = colours[index];
            rgba[index * 4] = (byte)Math.Clamp((int)(colour.R * shade), 0, 255);
            rgba[index * 4 + 1] = (byte)Math.Clamp((int)(colour.G * shade), 0, 255);
            rgba[index * 4 + 2] = (byte)Math.Clamp((int)(colour.B * shade), 0, 255);
            rgba[index * 4 + 3] = 255;
        }
    return rgba;
}

/// <summary>
/// Returns the session stored for this simulation, creating one with the default save path on first
/// request.
/// </summary>
static WorldBackupSession WorldBackupSessionFor(Simulation sim)
    => WorldBackupSessions.GetValue(sim, _ => new WorldBackupSession(SaveGame.DefaultPath));

static int RunWorldHeights(string argument)
{
    // Reads the text after the first '=' as five invariant-culture numbers: start x, start z, end
    // x, end z and step.
    var values = argument.Split('=', 2)[1].Split(',')
        .Select(text => float.Parse(text, CultureInfo.InvariantCulture))
        .ToArray();
    var source = new Simulation(94071, 128, 4, null, WorldEdition.Parts, 9, default)
    {
        WelcomeOpen = false,
        DiscoveryHelperEnabled = false,
        HudControlsHintEnabled = false,
    }.World.PartsTerrainSource;
    float length = MathF.Sqrt((values[2] - values[0]) * (values[2] - values[0])
                            + (values[3] - values[1]) * (values[3] - values[1]));
    for (float distance = 0f; distance <= length; distance += values[4])
    {
        float x = values[0] + (values[2] - values[0]) * distance / length;
        float z = values[1] + (values[3] - values[1]) * distance / length;
        // Line coordinates are offsets from the town plan origin.
        int worldX = (int)MathF.Floor(BrickRealTownPlan.OriginX + x);
        int worldZ = (int)MathF.Floor(BrickRealTownPlan.OriginZ + z);
        Console.WriteLine($"{x,8:0.0} {z,8:0.0}  ground {source.SurfaceBlock(worldX, worldZ),4}{(source.HasWater(worldX, worldZ) ? " water" : "")}");
    }
    return 0;
}
}
