/*
 * Rasterises road polylines, packed into a flat float array, into an RGBA byte grid in which each
 * covered cell stores the road height as a 16-bit value. Build reads the array twice. The first
 * pass checks every road header and point and grows a padded world bounding box. The second pass
 * picks a cell size that fits that box within maximumSide and stamps each segment's nearby cells,
 * keeping the highest road per cell through a parallel height buffer. The returned Box maps world
 * X/Z onto the grid.
 */
using System.Numerics;

namespace ValteTor.Render;

internal sealed record NativeCityRoadMask(byte[] Pixels, int Width, int Height, Vector4 Box, float Cell)
{
    internal static NativeCityRoadMask Build(float[] map, int maximumSide = 1536)
    {
        // A missing or short array, or a leading value other than 1, returns null; malformed
        // content after that throws.
        if (map == null || map.Length < 5 || map[0] != 1) return null;
        if (maximumSide < 16 || maximumSide > 1536) throw new ArgumentOutOfRangeException(nameof(maximumSide));
        int count = (int)map[1];
        // The comparison with map[1] rejects fractional counts such as 3.5, which the cast alone
        // would truncate to 3.
        if (count < 0 || count > 48000 || map[1] != count) throw new ArgumentException("Invalid road count.");
        var roads = new List<(float Half, float Step, int Index, int Count)>();
        // The bounds start inverted, so the first point sets all four.
        float left = float.PositiveInfinity, bottom = left, right = float.NegativeInfinity, top = right;
        int p = 5, segments = 0;
        for (int road = 0; road < count; road++)
        {
            if (p + 6 > map.Length) throw new ArgumentException("Incomplete road header.");
            int n = (int)map[p + 5];
            float half = map[p + 2], step = map[p + 3];
            // The running segments total caps points across all roads at 48000, step must be at
            // least half, and all n xyz triples must fit in the array.
            if (n < 2 || n > 48000 || map[p + 5] != n || (segments += n) > 48000
                || !float.IsFinite(half) || !float.IsFinite(step) || half <= 0 || step < half
                || step > 128 || p + 6 + n * 3 > map.Length) throw new ArgumentException("Invalid road geometry.");
            p += 6;
            // Index points at the x of the road's first point, after its six-float header.
            roads.Add((half, step, p, n));
            for (int i = 0; i < n; i++)
            {
                float x = map[p + i * 3], y = map[p + i * 3 + 1], z = map[p + i * 3 + 2];
                if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z)) throw new ArgumentException("Non-finite road point.");
                // Padding by step + 2 keeps the widened half-width used later, which never exceeds
                // step, inside the box.
                left = MathF.Min(left, x - step - 2);
                right = MathF.Max(right, x + step + 2);
                bottom = MathF.Min(bottom, z - step - 2);
                top = MathF.Max(top, z + step + 2);
            }
            p += n * 3;
        }
        if (roads.Count == 0) return null;
        // The cell fits the longer side within maximumSide but is never below 0.25. A 3072-unit
        // extent with maximumSide 1536 gives 2; a 100-unit extent gives 0.25 and 400 cells.
        float cell = MathF.Max(MathF.Max((right - left) / maximumSide, (top - bottom) / maximumSide), .25f);
        int width = Math.Clamp((int)MathF.Ceiling((right - left) / cell), 1, maximumSide);
        int height = Math.Clamp((int)MathF.Ceiling((top - bottom) / cell), 1, maximumSide);
        var pixels = new byte[width * height * 4];
        var heights = new float[width * height];
        // Negative infinity lets the first road to touch a cell always win it.
        Array.Fill(heights, float.NegativeInfinity);
        foreach (var road in roads)
        {
            for (int s = 1; s < road.Count; s++)
            {
                // i0 is the x of point s, so i0-3, i0-2 and i0-1 are the previous point's x, y and
                // z.
                int i0 = road.Index + s * 3;
                float x0 = map[i0 - 3], z0 = map[i0 - 1];
                float dx = map[i0] - x0, dz = map[i0 + 2] - z0, length = dx * dx + dz * dz;
                // Segments shorter than 0.1 units are skipped, which keeps the division by length
                // away from near-zero values.
                if (length < .01f) continue;
                // Narrow roads widen with coarse cells: half 2, step 6, cell 2 gives max(2, 4.4) =
                // 4.4.
                float half = MathF.Max(road.Half, road.Step - cell * .8f);
                int firstX = Math.Max(0, (int)MathF.Floor((MathF.Min(x0, map[i0]) - half - left) / cell));
                int lastX = Math.Min(width - 1, (int)MathF.Ceiling((MathF.Max(x0, map[i0]) + half - left) / cell));
                int firstZ = Math.Max(0, (int)MathF.Floor((MathF.Min(z0, map[i0 + 2]) - half - bottom) / cell));
                int lastZ = Math.Min(height - 1, (int)MathF.Ceiling((MathF.Max(z0, map[i0 + 2]) + half - bottom) / cell));
                for (int z = firstZ; z <= lastZ; z++)
                    for (int x = firstX; x <= lastX; x++)
                    {
                        float px = left + (x + .5f) * cell, pz = bottom + (z + .5f) * cell;
                        // Clamping u to 0..1 measures the distance to the nearest point on the
                        // segment, which rounds the road's ends.
                        float u = Math.Clamp(((px - x0) * dx + (pz - z0) * dz) / length, 0, 1);
                        float ex = px - x0 - dx * u, ez = pz - z0 - dz * u;
                        if (ex * ex + ez * ez > half * half) continue;
                        float y = map[i0 - 2] + (map[i0 + 1] - map[i0 - 2]) * u;
                        int o = z * width + x;
                        // Only a higher road replaces a cell, and heights outside ±327 are dropped
                        // because their encoding would not fit in 16 bits.
                        if (y <= heights[o] || y is < -327 or > 327) continue;
                        heights[o] = y;
                        // The height becomes hundredths offset by 327.68: y = 0 gives 32768,
                        // stored as red 0x80 and green 0x00.
                        int encoded = (int)MathF.Floor((y + 327.68f) * 100 + .5f);
                        int pixel = o * 4;
                        pixels[pixel] = (byte)(encoded >> 8);
                        pixels[pixel + 1] = (byte)encoded;
                        // Blue and alpha at 255 mark covered cells; uncovered cells stay all zero.
                        pixels[pixel + 2] = 255; pixels[pixel + 3] = 255;
                    }
            }
        }
        // Box holds the grid origin and the reciprocal world size of the grid, so (worldX - left)
        // * Box.Z gives a 0..1 coordinate.
        return new NativeCityRoadMask(pixels, width, height, new Vector4(left, bottom, 1 / (width * cell), 1 / (height * cell)), cell);
    }
}
