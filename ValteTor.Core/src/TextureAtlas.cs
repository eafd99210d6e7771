/*
 * Builds a texture atlas in memory by painting one 16×16 RGBA tile per Tile value into a grid
 * eight tiles wide, entirely from code. The constructor points Px at a zeroed base buffer through
 * _paintingPixels and _paintingStride and calls Paint for every tile index in enum order. If the
 * edition uses brick parts, PaintBrickPalette then overwrites eligible tiles with flat part
 * colours. The base buffer is then either used as Pixels or bilinearly enlarged into it, and
 * BuildUvCache fills the per-tile UV table that GetUV reads. All random-looking detail comes from
 * the integer Hash with fixed salts, so each tile's pattern is fixed rather than seeded.
 */
using System;
using System.Collections.Generic;

namespace ValteTor.Core;

/// <summary>
/// Procedurally painted block atlas.
/// Tiles are 16x16 pixel art per Tile enum order. Colorful cartoon palette.
/// </summary>
public sealed class TextureAtlas
{
    /// <summary>
    /// Edge length of one tile in source pixels. Px clipping, the tile-origin arithmetic and the
    /// per-tile clamp in UpscaleBilinear all use it. Many Paint cases instead use literal 15 or 16
    /// for borders and wrap coordinates with &amp; 15, and those only match while this stays 16.
    /// </summary>
    public const int TileSize = 16;
    /// <summary>
    /// Enlargement applied after painting. The constructor clamps it to 1..4, and at 1 the painted
    /// buffer itself becomes Pixels.
    /// </summary>
    public readonly int UpscaleFactor;
    /// <summary>
    /// Tiles per atlas row. It is fixed at 8, so tile index i sits at column i % 8 and row i / 8
    /// everywhere: in Px, PaintBrickPalette and BuildUvCache.
    /// </summary>
    public readonly int Cols;
    /// <summary>
    /// Tile rows, rounded up so a partial last row still exists. Grid cells past the final tile are
    /// never painted, so they stay zero, which is transparent black.
    /// </summary>
    public readonly int Rows;
    /// <summary>
    /// Final atlas width in pixels after upscaling: Cols * 16 * UpscaleFactor, so 128 at factor 1
    /// and 512 at factor 4.
    /// </summary>
    public readonly int Width;
    public readonly int Height;
    /// <summary>
    /// Final RGBA bytes, four per pixel in R, G, B, A order, stored row by row from the top with
    /// Width pixels per row.
    /// </summary>
    public readonly byte[] Pixels;
    /// <summary>
    /// Edition chosen at construction. PaintBrickPalette reads it to decide which tiles get
    /// recoloured and whether the brick cloud and sky dome are repainted.
    /// </summary>
    public readonly WorldEdition Edition;

    /// <summary>
    /// Buffer that Px writes into while the constructor paints. It is the unscaled base buffer, not
    /// Pixels, and it is non-null only between the start of painting and the point where the
    /// constructor clears it.
    /// </summary>
    private byte[]? _paintingPixels;
    /// <summary>
    /// Row width in pixels of the buffer Px writes to. It is set to the base width so Px can
    /// address the unscaled layout before Width has been assigned.
    /// </summary>
    private int _paintingStride;

    // === Brick colour palette: flat part colours with a darker rim ===
    private void PaintBrickPalette(byte[] pixels, int stride)
    {
        // Overwrites every eligible tile in the base buffer with one flat colour from the brick
        // palettes, replacing whatever Paint drew. Translucent tiles that pass the filters, such
        // as Water, come out fully opaque. In the Parts edition a tile qualifies only if it is in
        // the listed set or is a model tile; in every other brick edition all tiles pass that
        // first test. Effect tiles are then excluded by name in either case.
        for (int i = 0; i < (int)Tile.Count; i++)
        {
            // In the Parts edition only the tiles listed here and the model tiles are recoloured
            if (Edition == WorldEdition.Parts &&
                (Tile)i is not (Tile.GrassSide or Tile.Cobble or Tile.Sand or Tile.SnowSide or Tile.Water or Tile.LogSide
                or Tile.Bricks or Tile.StoneBricks or Tile.WoolWhite or Tile.WoolRed or Tile.WoolYellow or Tile.WoolGreen
                or Tile.WoolBlue or Tile.Gold or Tile.Chocolate or Tile.Path or Tile.BomTile or Tile.Slate or Tile.BrickLightPurple or Tile.BrickMediumLavender
                or Tile.BrickMediumAzure or Tile.BrickEarthGreen or Tile.BrickDarkStone or Tile.BrickEarthBlue
                or Tile.BrickOrange or Tile.BrickTeal or Tile.BrickDarkRed or Tile.BrickDarkBrown
                or Tile.BrickPink) &&
                !BrickModelPalette.IsModelTile((Tile)i))
                continue;
            // Skip overlay/effect tiles that keep their own look.
            var tileName = ((Tile)i).ToString();
            // The effect check compares enum member names as strings. Every CrackStage value is
            // caught by its prefix, and the other effects by exact name, so renaming one of these
            // members would make it eligible for recolouring.
            if (tileName.StartsWith("CrackStage", StringComparison.Ordinal) ||
                tileName is "EntityShadow" or "SkyZenith" or "SnowFlake" or "Moon" or "Sun"
                        or "RainDrop" or "Cloud")
                continue;

            // Model tiles take a packed colour from BrickModelPalette. Every other tile is mapped
            // to a part colour by BrickPalette.ColourForTile, and that colour's Rgb24 value comes
            // from BrickPartCatalog.
            int rgb = BrickModelPalette.IsModelTile((Tile)i)
                ? BrickModelPalette.RgbForTile((Tile)i)
                : BrickPartCatalog.GetColour(BrickPalette.ColourForTile((Tile)i)).Rgb24;
            // Locates the tile's cell in the grid, using the same column and row rule as Px and
            // BuildUvCache.
            int col = i % Cols, row = i / Cols;
            // Splits the packed value as 0xRRGGBB: bits 16 and up are red, bits 8-15 green, bits
            // 0-7 blue. For example, 0xD67923 gives r 214, g 121, b 35.
            int r = rgb >> 16, g = (rgb >> 8) & 0xFF, b = rgb & 0xFF;

            // Darker top and left rim, plus two darker rows on the textured tiles
            for (int y = 0; y < TileSize; y++)
            {
                for (int x = 0; x < TileSize; x++)
                {
                    // Byte offset of pixel (x, y) in this tile. It is the absolute row times the
                    // stride, plus the tile's left edge and x, times four bytes. With stride 128,
                    // tile 9 (column 1, row 1) at pixel (0, 0) starts at ((16 * 128) + 16) * 4 =
                    // 8256.
                    int off = ((row * TileSize + y) * stride + col * TileSize + x) * 4;

                    // Tiles that also get two darker inner rows. The result depends only on the
                    // tile, not on the pixel.
                    bool isEdge = (Tile)i is Tile.GrassSide or Tile.Cobble or Tile.SnowSide
                        or Tile.Water or Tile.LogSide or Tile.Bricks
                        or Tile.Gold or Tile.Path or Tile.BomTile;

                    // The left column and top row, and on the listed tiles rows 3 and 6 as well,
                    // are scaled to 79 percent. A red channel of 200 becomes (byte)(200 * 0.79) =
                    // 158, truncated toward zero.
                    float highlight = (x == 0 || y == 0 || ((y == 3 || y == 6) && isEdge))
                        ? 0.79f : 1.0f;

                    pixels[off + 0] = (byte)((r * highlight));
                    pixels[off + 1] = (byte)((g * highlight));
                    pixels[off + 2] = (byte)((b * highlight));
                    // Bytes are written directly with no blending, so nothing Paint left in this
                    // cell survives.
                    pixels[off + 3] = 0xFF;
                }
            }
        }

        // Brick skyline tiles — sky dome and cloud painted directly.
        if (Edition == WorldEdition.Parts)
        {
            // These two calls run only for Parts. The loop above skips Cloud and SkyZenith by
            // name, so in other brick editions those two tiles keep the versions Paint drew.
            PaintBrickCloud(pixels, stride);
            PaintBrickZenith(pixels, stride); // last, so it wins over the per-tile loop above
        }
    }

    /// Brick sky dome — a soft purple disc, strongest at the centre and fading out toward the rim.
    /// Authored directly so it bypasses the generic palette's per-tile pattern.
    private void PaintBrickZenith(byte[] pixels, int stride)
    {
        // Writes straight into the buffer it is given, with its own offset math instead of Px. The
        // caller must therefore pass the base buffer and its stride, as PaintBrickPalette does.
        const int idx = (int)Tile.SkyZenith;
        int col = idx % Cols, row = idx / Cols;
        for (int y = 0; y < TileSize; y++)
        {
            for (int x = 0; x < TileSize; x++)
            {
                // Normalised offset from the tile centre at 7.5. It is 0 in the middle, 1 at the
                // middle of each edge and about 1.41 at the corners.
                float nx = (x - 7.5f) / 7.5f, ny = (y - 7.5f) / 7.5f;
                float d = MathF.Sqrt(nx * nx + ny * ny);
                // 1 - d is clamped to 0..1 and then passed through smoothstep v*v*(3-2v), which
                // flattens the curve at both ends. Every pixel with d of 1 or more, including all
                // four corners, ends up with alpha 0.
                float v = Math.Clamp(1f - d, 0f, 1f);
                v = v * v * (3f - 2f * v);                    // smoothstep
                int off = ((row * TileSize + y) * stride + col * TileSize + x) * 4;
                pixels[off + 0] = 150;                        // soft purple
                pixels[off + 1] = 122;
                pixels[off + 2] = 232;
                // The colour is constant and only alpha carries the shape. At pixel (7, 7), d is
                // about 0.094 and v about 0.906; smoothstep gives about 0.975, so alpha is
                // (byte)(0.975 * 118) = 115, close to the 118 maximum.
                pixels[off + 3] = (byte)(v * 118);
            }
        }
    }

    /// Brick puffy cloud — a rounded white bump with a slight blue tint at the bottom.
    private void PaintBrickCloud(byte[] pixels, int stride)
    {
        // Like the zenith, this writes into the given buffer with its own offset arithmetic, so it
        // depends on receiving the base buffer and base stride.
        const int idx = (int)Tile.Cloud;
        int col = idx % Cols, row = idx / Cols;
        for (int y = 0; y < TileSize; y++)
        {
            for (int x = 0; x < TileSize; x++)
            {
                // Measures from pixel centres (x + 0.5) around 8, so the disc is symmetric over
                // the 16 columns: x = 0 and x = 15 both give |nx| = 0.9375.
                float nx = (x + 0.5f - 8f) / 8f, ny = (y + 0.5f - 8f) / 8f;
                float d = MathF.Sqrt(nx * nx + ny * ny);
                // v is 0 for d up to 0.52 and 1 from d = 0.98 on. After the inverted smoothstep
                // below, alpha is the full 244 inside the inner disc and fades to 0 across that
                // band.
                float v = Math.Clamp((d - 0.52f) / 0.46f, 0f, 1f);
                float a = 1f - v * v * (3f - 2f * v);          // soft edge
                // shade follows ny downward. The top row (ny -0.9375) gives about 0.03 and the
                // bottom row (ny 0.9375) gives about 0.97.
                float shade = Math.Clamp(0.5f + ny * 0.5f, 0f, 1f); // gentle top-down shading
                // Red loses the most and blue the least, so lower rows turn slightly bluish. On
                // the bottom row, r = (int)(255 - 36.8) = 218, g = (int)(255 - 21.3) = 233 and b =
                // (int)(255 - 5.8) = 249.
                int r = (int)(255 - shade * 38), g = (int)(255 - shade * 22), b = (int)(255 - shade * 6);
                int off = ((row * TileSize + y) * stride + col * TileSize + x) * 4;
                pixels[off + 0] = (byte)r;
                pixels[off + 1] = (byte)g;
                pixels[off + 2] = (byte)b;
                // Alpha peaks at 244 instead of 255, so even the cloud core stays slightly
                // see-through.
                pixels[off + 3] = (byte)(a * 244);
            }
        }
    }

    /// <summary>
    /// Parameterless form: factor 1, meaning no upscaling, and the Classic edition.
    /// </summary>
    public TextureAtlas() : this(1) { }

    /// <summary>
    /// All painting happens here, in a fixed order. The edition is validated, every tile is painted
    /// into a zeroed base buffer, brick editions are recoloured, Px routing is stopped, and then
    /// Pixels is produced at the requested scale and the UV cache is built. An invalid edition
    /// throws ArgumentOutOfRangeException before any field is set. An out-of-range factor is
    /// clamped instead, so 0 or -3 become 1 and 10 becomes 4.
    /// </summary>
    public TextureAtlas(int upscaleFactor, WorldEdition edition = WorldEdition.Classic)
    {
        if (!WorldEditions.IsValid(edition))
            throw new ArgumentOutOfRangeException(nameof(edition));
        Edition = edition;
        UpscaleFactor = Math.Clamp(upscaleFactor, 1, 4);
        // The tile count also sizes _uvCache and bounds the loops in PaintBrickPalette and
        // BuildUvCache.
        int tileCount = (int)Tile.Count;
        Cols = 8;
        // Ceiling division by Cols. With 100 tiles, for example, (100 + 7) / 8 = 13 rows, and the
        // last row holds 4 tiles.
        Rows = (tileCount + Cols - 1) / Cols;
        int baseW = Cols * TileSize;
        int baseH = Rows * TileSize;
        // Four bytes per pixel. A new array is zero-filled, so unused grid cells and any pixel a
        // case never writes remain transparent black.
        var baseBuf = new byte[baseW * baseH * 4];

        // Route Paint() writes to the base buffer
        _paintingPixels = baseBuf;
        // Px uses _paintingStride when it is positive and otherwise falls back to Width, which is
        // still 0 here. This stride must therefore be set before the first Paint call.
        _paintingStride = baseW;

        // Tiles are painted in enum order, each into its own cell. Px clips every write to the
        // tile being painted, so no tile can spill into a neighbour and the painting order does
        // not change the result.
        for (int i = 0; i < tileCount; i++) Paint((Tile)i);

        // ── Brick part colour overrides for editions built from brick parts ──
        if (WorldEditions.UsesBrickParts(edition)) PaintBrickPalette(baseBuf, baseW);

        // No later step in the constructor calls Px. From here on, the base pixels are reached
        // only through baseBuf.
        _paintingPixels = null; // done painting; Px falls back to Pixels

        // At factor 1 the base buffer object itself becomes Pixels, with no copy made.
        if (UpscaleFactor == 1)
        {
            Pixels = baseBuf;
            Width = baseW;
            Height = baseH;
        }
        else
        {
            // Both axes are scaled, so memory grows with the square of the factor: factor 4 needs
            // 16 times the base bytes.
            Width = baseW * UpscaleFactor;
            Height = baseH * UpscaleFactor;
            Pixels = new byte[Width * Height * 4];
            UpscaleBilinear(baseBuf, baseW, baseH, Pixels, Width, Height, UpscaleFactor);
        }
        // The UV cache depends only on Cols and Rows, not on the factor, because UVs are fractions
        // of the whole atlas.
        BuildUvCache();
    }

    /// <summary>Smooth bilinear upscale: reads from tile-aligned source, writes smooth dest.</summary>
    private static void UpscaleBilinear(byte[] src, int sw, int sh, byte[] dst, int dw, int dh, int factor)
    {
        // Each destination pixel maps back to source coordinate (dx / factor, dy / factor) and
        // blends the four texels around it. The right and lower neighbours are clamped to the last
        // texel of the same tile, so colours never blend across a tile boundary. There is no
        // half-pixel offset, so each blend starts at the top-left texel and leans right and down.
        for (int dy = 0; dy < dh; dy++)
        {
            float sy = dy / (float)factor;
            int ty = (int)sy;
            int row = ty / TileSize;
            int ty0 = ty;
            // Example at factor 2: dy = 31 gives sy 15.5, ty 15 and row 0, and ty1 = min(16, 15) =
            // 15. The bottom half-step therefore repeats the tile's last row instead of sampling
            // the first row of the tile below.
            int ty1 = Math.Min(ty + 1, (row + 1) * TileSize - 1);
            // fx and fy are the weights of the second texel. At factor 2 they are 0 or 0.5; at
            // factor 4 they are 0, 0.25, 0.5 or 0.75.
            float fy = sy - ty;
            for (int dx = 0; dx < dw; dx++)
            {
                float sx = dx / (float)factor;
                int tx = (int)sx;
                int col = tx / TileSize;
                int tx0 = tx;
                int tx1 = Math.Min(tx + 1, (col + 1) * TileSize - 1);
                float fx = sx - tx;

                // Offsets of the four texels. In each name, the first digit selects the x
                // neighbour and the second the y neighbour.
                int o00 = (ty0 * sw + tx0) * 4, o10 = (ty0 * sw + tx1) * 4;
                int o01 = (ty1 * sw + tx0) * 4, o11 = (ty1 * sw + tx1) * 4;
                int od = (dy * dw + dx) * 4;

                // All four channels, alpha included, are interpolated the same way, so alpha edges
                // soften when enlarged. Each result is truncated and clamped to 0..255.
                for (int ch = 0; ch < 4; ch++)
                {
                    float a = src[o00 + ch] * (1 - fx) + src[o10 + ch] * fx;
                    float b = src[o01 + ch] * (1 - fx) + src[o11 + ch] * fx;
                    dst[od + ch] = (byte)Math.Clamp((int)(a * (1 - fy) + b * fy), 0, 255);
                }
            }
        }
    }

    /// <summary>Returns UVs (U0..U1, V0..V1) with small inset to avoid bleed.</summary>
    public void GetUV(Tile t, out float u0, out float v0, out float u1, out float v1)
    {
        // Reads the four floats stored at t * 4. A Tile value outside 0..Count-1 indexes past the
        // cache and throws IndexOutOfRangeException.
        int o = (int)t * 4;
        u0 = _uvCache[o]; v0 = _uvCache[o + 1]; u1 = _uvCache[o + 2]; v1 = _uvCache[o + 3];
    }

    /// <summary>
    /// Four floats per tile, in the order u0, v0, u1, v1. As a field initializer it is allocated
    /// before the constructor body runs, and BuildUvCache fills it once at the end.
    /// </summary>
    private readonly float[] _uvCache = new float[(int)Tile.Count * 4];

    private void BuildUvCache()
    {
        // Inset as a fraction of one tile: 0.02 × 16 = 0.32 source texels on each side, which is
        // the same share of a tile at every upscale factor.
        float ins = 0.02f;
        for (int i = 0; i < (int)Tile.Count; i++)
        {
            int col = i % Cols, row = i / Cols;
            int o = i * 4;
            // With Cols 8, column 0 gives u0 = 0.02 / 8 = 0.0025 and u1 = 0.98 / 8 = 0.1225. V is
            // computed the same way over Rows and is measured from the first row of Pixels, so its
            // spacing depends on how many rows the tile count needs.
            _uvCache[o + 0] = (col + ins) / Cols;
            _uvCache[o + 1] = (row + ins) / Rows;
            _uvCache[o + 2] = (col + 1 - ins) / Cols;
            _uvCache[o + 3] = (row + 1 - ins) / Rows;
        }
    }

    /// <summary>
    /// Single-pixel write used by every painting helper. Coordinates are local to the tile, and any
    /// x or y outside 0..15 is dropped, which lets crack branches and shapes run past the edge
    /// without touching neighbouring tiles. Colour and alpha are clamped to 0..255, so callers may
    /// pass overflowing sums such as 255 + 30.
    /// </summary>
    private void Px(int idx, int x, int y, int r, int g, int b, int a = 255)
    {
        if (x < 0 || y < 0 || x >= TileSize || y >= TileSize) return;
        // Tile origin in the whole buffer. Index 10, for example, is column 2, row 1, so it starts
        // at pixel (32, 16).
        int ox = (idx % Cols) * TileSize, oy = (idx / Cols) * TileSize;
        var dst = _paintingPixels ?? Pixels;
        // The stride must describe the buffer chosen above. During construction both come from the
        // painting fields, so writes land in the base layout.
        int stride = _paintingStride > 0 ? _paintingStride : Width;
        int o = ((oy + y) * stride + (ox + x)) * 4;
        // This clamp gives the same byte as calling Clamp first, so cases may pass raw sums or
        // pre-clamped values.
        dst[o] = (byte)Math.Clamp(r, 0, 255);
        dst[o + 1] = (byte)Math.Clamp(g, 0, 255);
        dst[o + 2] = (byte)Math.Clamp(b, 0, 255);
        dst[o + 3] = (byte)Math.Clamp(a, 0, 255);
    }

    /// <summary>
    /// Same 0..255 clamp that Px applies. Cases use it on values before passing them in.
    /// </summary>
    private static int Clamp(int v) => v < 0 ? 0 : v > 255 ? 255 : v;

    /// <summary>
    /// Deterministic per-pixel noise in 0..1 from two integer coordinates and a salt. Different
    /// salts give unrelated patterns for the same pixel, so each case and layer uses its own salt
    /// to avoid repeating another layer's noise. The value has 16-bit resolution and is exactly 1.0
    /// only when all 16 kept bits are ones, which is why several callers guard an index computed as
    /// Hash * n.
    /// </summary>
    private static float Hash(int x, int y, int s)
    {
        unchecked
        {
            // unchecked lets s * 374761393 wrap as an int. The x and y terms are computed in long,
            // and the cast to uint keeps only the low 32 bits of the sum.
            uint h = (uint)(s * 374761393 + x * 668265263L + y * 2246822519L);
            // The xor-shift followed by a multiply mixes high bits into low ones, so neighbouring
            // coordinates give unrelated values.
            h = (h ^ (h >> 13)) * 2654435761u;
            // Only the low 16 bits are kept and divided by 65535, so the result spans 0 to 1
            // inclusive.
            return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
        }
    }

    /// <summary>
    /// Sets all 256 pixels of a tile to one colour. With alpha 0 it clears a tile to transparency,
    /// which several cases do before drawing a shape.
    /// </summary>
    private void Fill(int idx, int r, int g, int b, int a = 255)
    {
        for (int y = 0; y < TileSize; y++)
            for (int x = 0; x < TileSize; x++)
                Px(idx, x, y, r, g, b, a);
    }

    /// <summary>
    /// Adds one grey offset d to all three channels, so the tile keeps its hue while its brightness
    /// varies. (Hash - 0.5) * 2 * amp spans about -amp..amp and is truncated toward zero; with amp
    /// 28, a hash of 0.9 gives d = (int)22.4 = 22.
    /// </summary>
    private void Speckle(int idx, int r, int g, int b, int amp, int salt)
    {
        for (int y = 0; y < TileSize; y++)
            for (int x = 0; x < TileSize; x++)
            {
                int d = (int)((Hash(x, y, salt) - 0.5f) * 2 * amp);
                Px(idx, x, y, r + d, g + d, b + d);
            }
    }

    /// <summary>Minecraft-style pixel-art tile from a glyph map: '.' = transparent, others map to a color.</summary>
    private void Sprite(int idx, string[] rows, Dictionary<char, (int r, int g, int b)> pal)
    {
        // Paints a tile from up to 16 strings of up to 16 glyphs each. Rows absent from the array,
        // and characters past the end of a short string, count as '.', so they become transparent.
        // Any other glyph must be a key in pal, because the dictionary indexer throws
        // KeyNotFoundException otherwise. Sprite pixels get alpha 255 or 0, never anything in
        // between.
        for (int y = 0; y < TileSize; y++)
        {
            string line = y < rows.Length ? rows[y] : "";
            for (int x = 0; x < TileSize; x++)
            {
                char ch = x < line.Length ? line[x] : '.';
                // Transparent pixels are written as black with alpha 0, replacing whatever the
                // cell held before.
                if (ch == '.' || ch == ' ') { Px(idx, x, y, 0, 0, 0, 0); continue; }
                var (r, g, b) = pal[ch];
                Px(idx, x, y, r, g, b);
            }
        }
    }

    /// <summary>
    /// Paints one tile into its cell of the current painting buffer. Model tiles return early with
    /// a flat colour. All other tiles dispatch to a case that builds the pattern from Hash noise,
    /// sines, distance tests or glyph maps. Within a case, later Px calls replace earlier ones,
    /// which is how outlines, icons and highlights are layered over the base fill.
    /// </summary>
    private void Paint(Tile t)
    {
        // A heart mask around the centre (cx, cy). It has two lobes one row up at dx=±1, a
        // 5-wide row through the centre, a 3-wide row below it, and a single tip two rows down.
        // That is 12 pixels in total.
        bool InHeart(int x, int y, int cx, int cy) { var dx = x - cx; var dy = y - cy; if (dy == -1 && dx is -1 or 1) return true; if (dy == 0 && dx >= -2 && dx <= 2) return true; if (dy == 1 && dx >= -1 && dx <= 1) return true; return dy == 2 && dx == 0; }
        int i = (int)t;
        // Captures the tile index i, so it is only valid for the tile being painted. Draws a
        // horizontal dash of len pixels starting at (x, y).
        void Dash(int x, int y, int len) { for (int k = 0; k < len; k++) Px(i, x + k, y, 64, 54, 44); }
        // Three-pixel L-shaped resin knot: a darker pixel at (x, y) and lighter ones to its right
        // and below it. Only the SparSide case uses it.
        void Knot(int x, int y) { Px(i, x, y, 70, 40, 26); Px(i, x + 1, y, 80, 46, 30); Px(i, x, y + 1, 80, 46, 30); }

        // Model (non-cube) tiles get a flat fill in their model colour.
        if (BrickModelPalette.IsModelTile(t))
        {
            // This check comes before the switch, so a model tile never reaches its case even if
            // the switch has one for it.
            int mrgb = BrickModelPalette.RgbForTile(t);
            Fill(i, mrgb >> 16, (mrgb >> 8) & 0xFF, mrgb & 0xFF);
            return;
        }
        switch (t)
        {
            // ---------- Grass top: lush green with clover specks ----------
            case Tile.GrassTop:
                // Green base with grey speckle, then about 18 percent of pixels (hash above 0.82)
                // replaced with a lighter green.
                Speckle(i, 86, 165, 64, 28, 1);
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                        if (Hash(x, y, 71) > 0.82f) Px(i, x, y, 112, 198, 88); // clover glints
                break;

            // ---------- Grass side: earth with grass fringe ----------
            case Tile.GrassSide:
                Speckle(i, 134, 100, 66, 22, 2);
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // The fringe depth depends only on x, so each column's grass runs straight
                        // down from row 0. It is 4 or 5 rows, and 6 only when the hash is exactly
                        // 1.
                        int fringe = 4 + (int)(Hash(x, 0, 3) * 2);
                        if (y < fringe)
                            Px(i, x, y, 86 + (int)((Hash(x, y, 3) - 0.5f) * 30), 165, 64);
                    }
                break;

            // ---------- Dirt / earth: wavy earth with light and dark chips ----------
            case Tile.Dirt:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // w is per-pixel noise of about ±13. wave sums one sine along x and one
                        // along the diagonal, scaled by 4, so it spans about ±8. Green and blue
                        // take smaller shares of both, which keeps the earth tone while brightness
                        // shifts.
                        int w = (int)((Hash(x, y, 4) - 0.5f) * 26);
                        float wave = (MathF.Sin(x * 0.3926991f) + MathF.Sin((x + y) * 0.3926991f)) * 4;
                        Px(i, x, y, 138 + w + (int)wave, 100 + (int)(w * 0.8f) + (int)(wave * 0.7f), 64 + (int)(w * 0.6f) + (int)(wave * 0.4f));
                    }
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // A second pass replaces roughly 5 percent of pixels with light chips and
                        // 5 percent with dark ones. It runs after the base pass so the chips are
                        // not painted over.
                        float hs = Hash(x, y, 21);
                        if (hs > 0.95f) Px(i, x, y, 150, 120, 86);
                        else if (hs < 0.05f) Px(i, x, y, 86, 60, 38);
                    }
                break;

            // ---------- Stone: cool marble chips + grit ----------
            case Tile.Stone:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int w = (int)((Hash(x, y, 5) - 0.5f) * 24);
                        float wv = (MathF.Sin(x * 0.3926991f) + MathF.Sin(y * 0.3926991f)) * 5;
                        // Grey value 130 plus noise and a two-sine wave, with blue raised by 3.
                        // For example, w = 5 and wv = 7.2 give 142, 142, 145.
                        int b = 130 + w + (int)wv;
                        Px(i, x, y, b, b, b + 3);
                    }
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        float hs = Hash(x, y, 17);
                        // Same two-pass approach as Dirt, with about 7 percent light grit and 6
                        // percent dark grit.
                        if (hs > 0.93f) Px(i, x, y, 168, 168, 172);
                        else if (hs < 0.06f) Px(i, x, y, 96, 96, 102);
                    }
                break;

            // ---------- Cobblestone: offset grid of chunky rounded stones ----------
            case Tile.Cobble:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Each sine shifts the grid by up to 1.3 pixels along the other axis,
                        // bending the mortar lines. & 15 then wraps the shifted coordinate back
                        // into 0..15.
                        float wavyX = MathF.Sin(y * 0.3926991f) * 1.3f;
                        float wavyY = MathF.Sin(x * 0.3926991f) * 1.3f;
                        int cx = ((int)MathF.Floor(x + wavyX)) & 15;
                        int cy = ((int)MathF.Floor(y + wavyY)) & 15;
                        // A pixel is mortar when its wrapped coordinate is a multiple of 4 on
                        // either axis. This gives a 4×4 grid of stones, each with a 3×3 interior.
                        bool gap = (cx & 3) == 0 || (cy & 3) == 0;
                        if (gap)
                        {
                            int mortar = (int)((Hash(x, y, 31) - 0.5f) * 10);
                            Px(i, x, y, 70 + mortar, 70 + mortar, 75 + mortar);
                        }
                        else
                        {
                            // col and row (0..3) identify the stone, so basec gives each stone a
                            // single shade while dome brightens its middle.
                            int col = cx >> 2, row = cy >> 2;
                            float fxc = (cx & 3) - 2f, fyc = (cy & 3) - 2f;
                            float basec = 118f + (Hash(col, row, 5) - 0.5f) * 44f;
                            // fxc and fyc range from -2 to 1. A stone's centre pixel (offset 2, 2)
                            // gets dome 8, while offset (1, 1) gets 8 - (1 + 1) * 5 = -2.
                            float dome = 8f - (MathF.Abs(fxc) + MathF.Abs(fyc)) * 5f;
                            int w = (int)((Hash(x, y, 17) - 0.5f) * 10);
                            int v = (int)(basec + dome + w);
                            // Brightness is held within 40..215 before blue gets its +5, so blue
                            // can reach 220.
                            if (v < 40) v = 40; if (v > 215) v = 215;
                            Px(i, x, y, v, v, v + 5);
                        }
                    }
                break;

            // ---------- Sand: cream dunes ----------
            case Tile.Sand:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // The noise shifts all channels equally. The diagonal sine, with x
                        // weighted twice, gives slanted dune bands, and green and blue take
                        // smaller shares of it.
                        int w = (int)((Hash(x, y, 7) - 0.5f) * 20);
                        float wv = MathF.Sin((x * 2 + y) * 0.3926991f) * 5;
                        Px(i, x, y, 232 + w + (int)wv, 214 + w + (int)(wv * 0.8f), 160 + w + (int)(wv * 0.55f));
                    }
                break;

            // ---------- Snow: white crystal sparkle ----------
            case Tile.SnowTop:
                // Near-white with ±12 grey noise. Px clamps the values that rise past 255.
                Speckle(i, 240, 246, 252, 12, 8);
                break;

            // ---------- Snow side: earth + snow cap ----------
            case Tile.SnowSide:
                Speckle(i, 134, 100, 66, 18, 2);
                // The earth speckle is drawn first, and then the top six rows are overwritten with
                // flat snow.
                for (int y = 0; y < 6; y++)
                    for (int x = 0; x < TileSize; x++)
                        Px(i, x, y, 240, 246, 252);
                break;

            // ---------- Ice: pale aqua with sparkles ----------
            case Tile.Ice:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Diagonal sine bands of ±10 lighten and darken the aqua. Blue takes only
                        // half of the wave.
                        float w = MathF.Sin((x * 2 + y) * 0.3926991f) * 10;
                        int n = (int)((Hash(x, y, 44) - 0.5f) * 7);
                        int r = 178 + (int)w + n, gg = 218 + (int)w + n, bb = 242 + (int)(w * 0.5f) + n;
                        // About 7 percent of pixels get a glint boost before the channels are
                        // clamped.
                        if (Hash(x, y, 45) > 0.93f) { r += 30; gg += 24; bb += 12; }
                        Px(i, x, y, Clamp(r), Clamp(gg), Clamp(bb));
                    }
                break;

            // ---------- Water: flowing two-tone cartoon water ----------
            case Tile.Water:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Two sines along the two diagonals make a soft criss-cross ripple of
                        // about ±9. Blue takes half of it.
                        int w = (int)((MathF.Sin((x + y) * 0.6f) * 0.5f + MathF.Sin((x - y) * 0.9f) * 0.5f) * 9);
                        int rr = 56 + w, gg = 138 + w, bb = 206 + w / 2;
                        if (Hash(x, y, 70) > 0.92f) { rr += 50; gg += 40; bb += 24; }
                        // Alpha 150 makes the water partly see-through. Brick editions that
                        // recolour Water replace it with alpha 255.
                        Px(i, x, y, rr, gg, bb, 150);
                    }
                break;

            // ---------- Log top: concentric tree rings ----------
            case Tile.LogTop:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Distance from the centre at 7.5. When floor(d) is divisible by 3 (0, 3,
                        // 6 or 9) the pixel is a darker ring, so rings are one unit wide with
                        // two-unit gaps, and the four centre pixels (d about 0.71) are dark.
                        float d = MathF.Sqrt((x - 7.5f) * (x - 7.5f) + (y - 7.5f) * (y - 7.5f));
                        int ring = (int)d % 3 == 0 ? -22 : 0;
                        Px(i, x, y, 168 + ring, 130 + ring, 86 + ring);
                    }
                break;

            // ---------- Log side: bark ridges ----------
            case Tile.LogSide:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Columns 0, 5, 10 and 15 are dark ridges 30 below the base. All other
                        // pixels get ±10 noise.
                        int bark = (x % 5 == 0) ? -30 : (int)((Hash(x, y, 9) - 0.5f) * 20);
                        Px(i, x, y, 120 + bark, 84 + bark, 52 + bark);
                    }
                break;

            // ---------- Planks: warm wood grain with plank seams ----------
            case Tile.Planks:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Each board is 4 rows tall (plank = y / 4), and odd boards are shifted by
                        // 4 columns, giving a staggered layout.
                        int plank = y >> 2, offset = (plank & 1) * 4;
                        // Row seams fall on the first row of each board, and column seams every 8
                        // columns after the shift.
                        bool seamH = (y & 3) == 0, seamV = ((x + offset) % 8) == 0;
                        if (seamH || seamV)
                        {
                            int sr = (int)((Hash(x, y, 13) - 0.5f) * 8);
                            Px(i, x, y, Clamp(120 + sr), Clamp(88 + sr), Clamp(52 + sr));
                        }
                        else
                        {
                            int block = (x + offset) / 8 & 1;
                            // basePlank numbers each board piece from 0 to 7. pv gives each piece
                            // its own tint, and grain adds a per-row streak within the piece.
                            int basePlank = plank * 2 + block;
                            int pv = (int)((Hash(basePlank, 0, 7) - 0.5f) * 26);
                            int grain = (int)((Hash(basePlank, y, 21) - 0.5f) * 18);
                            int nn = (int)((Hash(x, y, 10) - 0.5f) * 8);
                            int v = pv + grain + nn;
                            Px(i, x, y, Clamp(182 + v), Clamp(140 + v), Clamp(92 + v));
                        }
                    }
                break;

            // ---------- Leaves: layered green with dark speckle ----------
            case Tile.Leaves:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        float hs = Hash(x, y, 11);
                        // The top 20 percent of hashes become dark spots at -34. The rest map to
                        // about -18..+10.
                        int v = hs > 0.8f ? -34 : (int)((hs - 0.5f) * 36);
                        int r = 50 + v, gg = 134 + v, bb = 48 + v;
                        if (Hash(x, y, 72) > 0.86f) { r += 26; gg += 28; bb += 12; }
                        // The same hash above 0.955 also sets alpha to 0, so about 4.5 percent of
                        // leaf pixels are holes.
                        Px(i, x, y, r, gg, bb, hs > 0.955f ? 0 : 255);
                    }
                break;

            // ---------- Glass: pale blue panes with bright highlight ----------
            case Tile.Glass:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // frame is the one-pixel border. glint is two short parallel diagonals (x
                        // - y = 3 and x - y = 6) above the main diagonal; where they touch row 0,
                        // the frame takes priority.
                        bool frame = x == 0 || y == 0 || x == 15 || y == 15;
                        bool glint = (x - y == 3 && x >= 3 && x <= 8) || (x - y == 6 && x >= 6 && x <= 11);
                        // The default pane alpha of 38 is nearly clear. The frame (165) and the
                        // glints (150) are much more opaque.
                        int r = 205, g = 235, b = 248, a = 38;
                        if (frame) { r = 188; g = 222; b = 236; a = 165; }
                        else if (glint) { r = 240; g = 252; b = 255; a = 150; }
                        Px(i, x, y, r, g, b, a);
                    }
                break;

            // ---------- Bricks: red bricks on a mortar grid ----------
            case Tile.Bricks:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Uses the same 4-row courses as Planks, with odd courses shifted by 4
                        // columns, but bricks are 8 wide and vertical joints use & 7.
                        int row = y >> 2, offset = (row & 1) * 4;
                        bool mortar = (y & 3) == 0 || ((x + offset) & 7) == 0;
                        if (mortar)
                        {
                            int m = (int)((Hash(x, y, 61) - 0.5f) * 10);
                            Px(i, x, y, Clamp(198 + m), Clamp(193 + m), Clamp(186 + m));
                            continue;
                        }
                        int brick = (x + offset) / 8 & 1;
                        // bv depends only on brick (0 or 1) and row, so each brick has a single
                        // tint. Green takes half of it and blue a third.
                        int bv = (int)((Hash(brick, row, 29) - 0.5f) * 40);
                        int strip = y & 3;
                        // Within a course, row 1 is raised by 8 and row 3 darkened by 14, giving
                        // each brick a lit top and a shaded bottom.
                        int stV = strip >= 3 ? -14 : strip == 1 ? 8 : 0;
                        int n = (int)((Hash(x, y, 17) - 0.5f) * 10);
                        Px(i, x, y, Clamp(172 + bv + stV + n), Clamp(72 + (bv / 2) + stV + n), Clamp(58 + (bv / 3) + stV + n));
                    }
                break;

            // ---------- Bookshelf: two shelves of colourful books ----------
            case Tile.Bookshelf:
                Fill(i, 120, 84, 52);
                for (int x = 0; x < TileSize; x++)
                    for (int y = 2; y < 14; y++)
                    {
                        // Rows 0, 1, 14 and 15 keep the wood fill, and rows 7 and 8 are redrawn as
                        // wood to form the middle shelf.
                        if (y == 7 || y == 8) { Px(i, x, y, 120, 84, 52); continue; }
                        // Each colour covers two columns, and four colours repeat every 8 columns:
                        // x 0-1 red, 2-3 green, 4-5 blue, 6-7 yellow.
                        int k = x / 2 % 4;
                        int[] R = { 210, 90, 90, 220 }, G = { 70, 170, 90, 200 }, B = { 70, 90, 200, 60 };
                        Px(i, x, y, R[k], G[k], B[k]);
                    }
                break;

            // ---------- Stone bricks: stepped cool stone blocks ----------
            case Tile.StoneBricks:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Same layout and course shading as Bricks, but in grey, with different
                        // salts so the noise does not repeat.
                        int row = y >> 2, offset = (row & 1) * 4;
                        bool mortar = (y & 3) == 0 || ((x + offset) & 7) == 0;
                        if (mortar)
                        {
                            int m = (int)((Hash(x, y, 62) - 0.5f) * 10);
                            Px(i, x, y, Clamp(92 + m), Clamp(92 + m), Clamp(96 + m));
                            continue;
                        }
                        int brick = (x + offset) / 8 & 1;
                        int bv = (int)((Hash(brick, row, 28) - 0.5f) * 34);
                        int strip = y & 3;
                        int stV = strip >= 3 ? -14 : strip == 1 ? 8 : 0;
                        int n = (int)((Hash(x, y, 16) - 0.5f) * 10);
                        int v = 150 + bv + stV + n;
                        Px(i, x, y, Clamp(v), Clamp(v), Clamp(v + 4));
                    }
                break;

            // ---------- Marble: polished swirly vein ----------
            case Tile.Marble:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int n = (int)((Hash(x, y, 19) - 0.5f) * 8);
                        Px(i, x, y, Clamp(236 + n), Clamp(236 + n), Clamp(242 + n));
                    }
                float[] ph = { 0f, 2.3f, 4.6f };
                int[] vc = { 196, 208, 202 };
                for (int v = 0; v < 3; v++)
                    for (int y = 0; y < TileSize; y++)
                    {
                        // Each vein's column is 8 plus two sines of y, with a separate phase per
                        // vein. The double modulo maps any negative value into 0..15; for example,
                        // -2 becomes 14.
                        int col2 = ((int)(8 + MathF.Sin(y * 0.3926991f + ph[v]) * 4.5f + MathF.Sin(y * 0.7853982f + ph[v]) * 2f) % 16 + 16) % 16;
                        Px(i, col2, y, vc[v], vc[v], vc[v] + 6);
                        // The second, lighter pixel of each vein wraps with % 16, so a vein at
                        // column 15 continues at column 0.
                        Px(i, (col2 + 1) % 16, y, vc[v] + 18, vc[v] + 18, vc[v] + 22);
                    }
                break;

            // ---------- Wool: fluffy solid colors ----------
            case Tile.WoolWhite: Wool(i, 244, 244, 244); break;
            // Wool noise is salted with 20 + r. WoolYellow and WoolPink both pass r = 240, so they
            // share the same noise pattern.
            case Tile.WoolRed: Wool(i, 214, 70, 70); break;
            case Tile.WoolOrange: Wool(i, 232, 150, 64); break;
            case Tile.WoolYellow: Wool(i, 240, 214, 80); break;
            case Tile.WoolGreen: Wool(i, 110, 196, 96); break;
            case Tile.WoolBlue: Wool(i, 88, 140, 220); break;
            case Tile.WoolPurple: Wool(i, 162, 102, 206); break;
            case Tile.WoolPink: Wool(i, 240, 150, 196); break;

            // ---------- Gem blocks: faceted with bright specks ----------
            case Tile.Gold: Gem(i, 240, 200, 70, 255, 240, 160); break;
            // All gem tiles use one checker-and-speck layout and differ only in their base and
            // speck colours.
            case Tile.Diamond: Gem(i, 130, 224, 232, 220, 255, 255); break;
            case Tile.Emerald: Gem(i, 70, 200, 120, 170, 255, 200); break;
            case Tile.Ruby: Gem(i, 224, 70, 96, 255, 170, 190); break;
            case Tile.Amethyst: Gem(i, 150, 86, 205, 214, 176, 255); break;
            case Tile.Rainbow:
            {
                int[] rr = { 228, 240, 244, 110, 80, 110, 170 };
                int[] rg = { 60, 140, 214, 196, 150, 90, 90 };
                int[] rb = { 80, 60, 80, 96, 220, 200, 210 };
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // band = y * 7 / 16 splits the 16 rows into 7 bands: rows 0-2, 3-4, 5-6,
                        // 7-9, 10-11, 12-13 and 14-15. Each band is two or three rows tall.
                        int band = y * 7 / TileSize;
                        Px(i, x, y, rr[band], rg[band], rb[band]);
                    }
                break;
            }

            // ---------- Effects ----------
            case Tile.Cloud:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Centred on 8 with integer offsets. Alpha is 235 inside radius 7, 150 up
                        // to 8.5 and 60 beyond that, so the corners stay faintly visible.
                        float d = MathF.Sqrt((x - 8) * (x - 8) + (y - 8) * (y - 8));
                        Px(i, x, y, 252, 252, 255, d < 7 ? 235 : (d < 8.5f ? 150 : 60));
                    }
                break;

            // The ellipse under mobs: dark centre fading to transparent at the rim.
            case Tile.EntityShadow:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        float dx = (x - 7.5f) / 7.5f, dy = (y - 7.5f) / 7.5f;
                        // e is 0 at the centre and about 1 at the middle of each edge. Alpha stays
                        // at the full 82 up to e = 0.18, then eases down by smoothstep, and is set
                        // to 0 from e = 1, so the corners are transparent.
                        float e = MathF.Sqrt(dx * dx + dy * dy);
                        float u = Math.Clamp((e - 0.18f) / 0.82f, 0f, 1f);
                        float shade = 1f - u * u * (3f - 2f * u);     // smoothstep falloff
                        int a = e >= 1f ? 0 : (int)(82 * shade);
                        Px(i, x, y, 8, 10, 14, a);
                    }
                break;

            // The falling-snow glyph: an eight-armed flake over a transparent tile.
            case Tile.SnowFlake:
                Fill(i, 0, 0, 0, 0);
                // Only rows and columns 1..14 are tested, so a one-pixel border stays clear.
                for (int y = 1; y < 15; y++)
                    for (int x = 1; x < 15; x++)
                    {
                        float dx = x - 7.5f, dy = y - 7.5f;
                        float r = MathF.Sqrt(dx * dx + dy * dy);
                        // petal is | |dx| - |dy| |, and multiplying it by 0.7071 turns it into the
                        // distance from the diagonals. The minimum with |dx| and |dy| is the
                        // distance to the nearest of the eight arms.
                        float petal = (MathF.Abs(MathF.Abs(dx) - MathF.Abs(dy)));            // rotated plus
                        float d = MathF.Min(MathF.Min(MathF.Abs(dx), MathF.Abs(dy)), petal * 0.7071f);
                        // Because the centre sits at 7.5, the smallest |dx| is 0.5. Columns 7 and
                        // 8 both fall within 0.72, so the straight arms are two pixels wide.
                        if (r <= 5.9f && d <= 0.72f)
                        {
                            // Alpha steps with radius: 255 in the core, 225 along the arms and 170
                            // beyond 4.9.
                            int a = r < 1.6f ? 255 : r > 4.9f ? 170 : 225;
                            Px(i, x, y, 244, 249, 255, a);
                        }
                    }
                break;

            // The falling-rain glyph: a vertical streak centred on column 8, fading sideways and toward the top.
            case Tile.RainDrop:
                // Worked example for column 8. At y = 0, base alpha 165 scales to 165 * 5 / 18 =
                // 45, and the soft curve lifts it to 255 - 210 * 210 / 255 = 83. At y = 15 it
                // scales to 183 and lifts to 255 - 72 * 72 / 255 = 235. Columns three or more away
                // from 8 stay fully transparent.
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int rel = System.Math.Abs(x - 8);                                 // centre is column 8
                        int baseA = rel == 0 ? 165 : rel == 1 ? 115 : rel == 2 ? 50 : 0;  // falls off sideways
                        int a = baseA > 0 ? System.Math.Min(200, baseA * (y + 5) / 18) : 0; // brighter toward the bottom
                        if (a > 0) a = 255 - (255 - a) * (255 - a) / 255;                 // soft square falloff
                        Px(i, x, y, 200, 219, 238, a);
                    }
                break;

            // ---------- Candy ----------
            case Tile.CandyRed: Candy(i, 220, 60, 70); break;
            case Tile.CandyBlue: Candy(i, 70, 130, 224); break;
            case Tile.Chocolate:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Grid lines where x or y is 0 or 8 split the tile into four 7×7 squares.
                        bool grid = (x % 8 == 0) || (y % 8 == 0);
                        Px(i, x, y, grid ? 70 : 104, grid ? 40 : 62, grid ? 24 : 36);
                    }
                break;
            case Tile.CakeTop:
                // Cream top with a 2×2 cherry at the centre; the upper-left cherry pixel is
                // slightly lighter.
                Fill(i, 250, 244, 238);
                Px(i, 8, 8, 220, 60, 80); Px(i, 7, 8, 220, 60, 80); Px(i, 8, 7, 220, 60, 80); Px(i, 7, 7, 230, 80, 100);
                // Eight dots at angles of 0..7 radians on a radius-5 circle around (8, 8). The
                // casts truncate, so k = 3 lands at x = (int)(8 - 4.95) = 3.
                for (int k = 0; k < 8; k++) Px(i, (int)(8 + 5 * Math.Cos(k)), (int)(8 + 5 * Math.Sin(k)), 240, 120, 170);
                break;
            case Tile.CakeSide:
                // Cream on rows 0-3 and 7-9, sponge on all other rows.
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                        if (y is < 4 or (>= 7 and < 10)) Px(i, x, y, 250, 244, 238);
                        else Px(i, x, y, 196, 130, 90);
                // Six sprinkles on row 2 at x = (k * 5 + 2) % 16, which gives 2, 7, 12, 1, 6 and
                // 11, alternating red and blue.
                for (int k = 0; k < 6; k++) { int gx = (k * 5 + 2) % 16; Px(i, gx, 2, k % 2 == 0 ? 220 : 90, 90, k % 2 == 0 ? 90 : 200); }
                break;
            case Tile.PumpkinTop:
                // Orange speckle with a 2×2 green stem at the centre.
                Speckle(i, 226, 132, 44, 14, 30);
                Px(i, 7, 7, 96, 150, 60); Px(i, 8, 7, 96, 150, 60); Px(i, 7, 8, 110, 160, 64); Px(i, 8, 8, 110, 160, 64);
                break;
            case Tile.PumpkinSide:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Ribs fall on columns 0, 5, 10 and 15. The face pixels below are drawn
                        // afterwards, so they sit on top of the ribs.
                        bool rib = x % 5 == 0;
                        Px(i, x, y, rib ? 196 : 230, rib ? 104 : 138, rib ? 34 : 46);
                    }
                // Each eye is a two-pixel bar on row 6.
                foreach (var (fx, fy) in new[] { (4, 6), (5, 6), (10, 6), (11, 6) }) Px(i, fx, fy, 60, 36, 12);
                // The mouth is a curve from (4, 10) down to row 12 and back up to (11, 10).
                foreach (var (mx, my) in new[] { (4, 10), (5, 11), (6, 12), (7, 12), (8, 12), (9, 12), (10, 11), (11, 10) }) Px(i, mx, my, 60, 36, 12);
                break;
            case Tile.HayTop:
                Speckle(i, 224, 190, 90, 16, 34);
                // x % TileSize is just x here, so this draws the single diagonal from (0, 0) to
                // (15, 15) over the speckle.
                for (int x = 0; x < TileSize; x++) Px(i, x, x % TileSize, 180, 150, 60);
                break;
            case Tile.HaySide:
                // Straw bands on rows 0, 5, 10 and 15 are drawn after the speckle.
                Speckle(i, 226, 196, 96, 14, 35);
                for (int y = 0; y < TileSize; y++)
                    if (y % 5 == 0) for (int x = 0; x < TileSize; x++) Px(i, x, y, 150, 120, 50);
                break;
            case Tile.Path:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // w is per-pixel noise and wave is a diagonal sine for the soil. The
                        // pebble grid is warped by up to one pixel, as in Cobble.
                        int w = (int)((Hash(x, y, 36) - 0.5f) * 14);
                        float wave = MathF.Sin((x + y) * 0.3926991f) * 4;
                        float cpx = MathF.Sin(y * 0.3926991f) * 1f, cpy = MathF.Sin(x * 0.3926991f) * 1f;
                        int cx = ((int)MathF.Floor(x + cpx)) & 15, cy = ((int)MathF.Floor(y + cpy)) & 15;
                        int col = cx >> 2, row = cy >> 2;
                        float fxc2 = (cx & 3) - 1.5f, fyc2 = (cy & 3) - 1.5f, rr = MathF.Sqrt(fxc2 * fxc2 + fyc2 * fyc2);
                        // A 4×4 cell holds a pebble only when its hash exceeds 0.5, and only
                        // pixels within 1.7 of the cell centre (1.5, 1.5) belong to it. The
                        // corners of the cell stay soil.
                        if (Hash(col, row, 88) > 0.5f && rr <= 1.7f)
                        {
                            int v = 138 + (int)((Hash(col, row, 5) - 0.5f) * 36);
                            // Pebble pixels below the centre (fyc2 > 0.6) darken by 18 and those
                            // above it lighten by 7.
                            int dom = fyc2 > 0.6f ? -18 : (fyc2 < -0.6f ? 7 : 0);
                            Px(i, x, y, (v + dom + w / 2), (v - 8 + dom + w / 2), (v - 26 + dom + w / 2));
                        }
                        else Px(i, x, y, (150 + w + (int)wave), (122 + w + (int)(wave * 0.8f)), (82 + w + (int)(wave * 0.5f)));
                    }
                break;
            case Tile.Lantern:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // fr is the distance from the centre divided by 9.5, capped at 1. The glow
                        // fades from near white at the centre toward orange at the corners.
                        float dx = x - 7.5f, dy = y - 7.5f, fr = MathF.Sqrt(dx * dx + dy * dy) / 9.5f;
                        if (fr > 1f) fr = 1f;
                        Px(i, x, y, Clamp((int)(255 - fr * 35)), Clamp((int)(252 - fr * 162)), Clamp((int)(220 - fr * 175)));
                    }
                for (int k = 0; k < TileSize; k++)
                {
                    // A dark frame goes on the outer border first. Lighter bars on rows 1 and 14
                    // and posts on columns 5 and 10 are then drawn over the glow.
                    Px(i, k, 0, 58, 40, 20); Px(i, k, 15, 58, 40, 20); Px(i, 0, k, 58, 40, 20); Px(i, 15, k, 58, 40, 20);
                }
                for (int k = 0; k < TileSize; k++) { Px(i, k, 1, 92, 66, 34); Px(i, k, 14, 92, 66, 34); }
                for (int k = 2; k < 14; k++) { Px(i, 5, k, 86, 60, 30); Px(i, 10, k, 86, 60, 30); }
                // A lighter pair on the top row and two highlight pixels at column 3 are drawn
                // last.
                Px(i, 7, 0, 120, 92, 52); Px(i, 8, 0, 120, 92, 52);
                Px(i, 3, 4, 255, 252, 232); Px(i, 3, 5, 255, 248, 222);
                break;
            case Tile.GiftBox:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // sh is a vertical gradient: row 0 gives (int)11.25 = 11 and row 15 gives
                        // -11, so the box darkens downward. Green and blue take half of it.
                        int sh = (int)((7.5f - y) * 1.5f), n = (int)((Hash(x, y, 22) - 0.5f) * 12);
                        Px(i, x, y, Clamp(214 + sh + n), Clamp(82 + sh / 2 + n), Clamp(110 + sh / 2 + n));
                    }
                for (int k = 0; k < TileSize; k++)
                {
                    // Light top and left edges and dark bottom and right edges form a bevel.
                    Px(i, k, 0, 238, 150, 172); Px(i, 0, k, 238, 150, 172);
                    Px(i, k, 15, 150, 46, 72); Px(i, 15, k, 150, 46, 72);
                }
                for (int k = 0; k < TileSize; k++)
                {
                    // A two-pixel ribbon cross on columns and rows 7 and 8, with a lighter and a
                    // darker half.
                    Px(i, 7, k, 252, 222, 96); Px(i, 8, k, 232, 192, 72);
                    Px(i, k, 7, 252, 222, 96); Px(i, k, 8, 232, 192, 72);
                }
                Px(i, 7, 7, 255, 244, 160); Px(i, 8, 7, 255, 230, 124); Px(i, 7, 8, 255, 230, 124); Px(i, 8, 8, 250, 214, 96);
                // The left and right bow loops are drawn after the ribbon, with lighter centres on
                // row 7.
                foreach (var (bx, by) in new[] { (5, 6), (4, 6), (4, 8), (5, 8) }) { Px(i, bx, by, 250, 214, 96); Px(i, bx, by, 250, 214, 96); Px(i, 4, 7, 255, 232, 140); Px(i, 5, 7, 255, 232, 140); }
                foreach (var (bx, by) in new[] { (10, 6), (11, 6), (11, 8), (10, 8) }) { Px(i, bx, by, 250, 214, 96); Px(i, 11, 7, 255, 232, 140); Px(i, 10, 7, 255, 232, 140); }
                break;
            case Tile.WatermelonSide:
                Speckle(i, 96, 178, 86, 12, 53);
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // s shifts each row by -1..1 pixels using a sine of y. +16 keeps the value
                        // non-negative before % 6. When s is 0 or 1 the pixel is part of a dark
                        // stripe, so stripes are two pixels wide and repeat every six.
                        int s = (x + (int)(MathF.Sin(y * 0.7f) * 1.6f) + 16) % 6;
                        if (s == 0 || s == 1) Px(i, x, y, 38, 112, 52);
                    }
                break;
            case Tile.BeachBall:
                var ballC = new[] { (228, 70, 80), (248, 248, 248), (90, 150, 230), (245, 215, 80), (120, 200, 120), (240, 150, 200) };
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Atan2 returns -π..π, so adding 3.1415927 and dividing by 6.2831855 maps
                        // the angle to 0..1. Multiplying by 6 picks one of six wedges, and % 6
                        // keeps the index within 0..5 even for a value of exactly 6.
                        int p = (int)(((MathF.Atan2(y - 7.5f, x - 7.5f) + 3.1415927f) / 6.2831855f * 6)) % 6;
                        var (br, bgg, bb) = ballC[p];
                        float rr = MathF.Sqrt((x - 7.5f) * (x - 7.5f) + (y - 7.5f) * (y - 7.5f));
                        // Edge shading: pixels beyond radius 7.2 are drawn at 78 percent and those
                        // between 5.5 and 7.2 at 92 percent.
                        float sh = rr > 7.2f ? 0.78f : rr > 5.5f ? 0.92f : 1f;
                        Px(i, x, y, (int)(br * sh), (int)(bgg * sh), (int)(bb * sh));
                    }
                break;
            case Tile.WatermelonTop:
                Fill(i, 232, 72, 92);
                for (int k = 0; k < TileSize; k++)
                {
                    // Dark green rind on the border, pale rind one pixel inside it, and the seeds
                    // drawn last.
                    Px(i, k, 0, 80, 160, 70); Px(i, k, 15, 80, 160, 70); Px(i, 0, k, 80, 160, 70); Px(i, 15, k, 80, 160, 70);
                    Px(i, k, 1, 206, 240, 196); Px(i, k, 14, 206, 240, 196); Px(i, 1, k, 206, 240, 196); Px(i, 14, k, 206, 240, 196);
                }
                foreach (var (sx, sy) in new[] { (5, 5), (9, 6), (7, 9), (10, 10), (5, 11), (11, 4) }) Px(i, sx, sy, 30, 24, 20);
                break;
            case Tile.AardbeiSide:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        float dx = x - 7.5f, dy = y - 7.5f, rr = MathF.Sqrt(dx * dx + dy * dy);
                        float sh = rr > 7.4f ? 0.8f : rr > 5.8f ? 0.92f : 1f;
                        Px(i, x, y, (int)(224f * sh), (int)(42f * sh), (int)(60f * sh));
                    }
                for (int py = 0; py < 5; py++)
                    for (int px = 0; px < 4; px++)
                    {
                        // Seeds sit in 5 rows at y = 2, 5, 8, 11 and 14, with 4 per row. Odd rows
                        // shift by 2, so x is 1, 5, 9, 13 or 3, 7, 11, 15, and each seed gets a
                        // darker pixel above it.
                        int dx = px * 4 + (py % 2) * 2 + 1, dy = py * 3 + 2;
                        if (dx < TileSize && dy < TileSize) { Px(i, dx, dy, 252, 234, 130); if (dy > 0) Px(i, dx, dy - 1, 150, 26, 40); }
                    }
                break;
            case Tile.AardbeiTop:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        float dx = x - 7.5f, dy = y - 7.5f, rr = MathF.Sqrt(dx * dx + dy * dy);
                        // cos(angle * 5) > 0.3 selects five angular lobes. Limited to the ring
                        // between 3.5 and 7.6, they become the lighter leaf tips.
                        bool thorn = MathF.Cos(MathF.Atan2(dy, dx) * 5) > 0.3f && rr > 3.5f && rr < 7.6f;
                        // The tests run in order: stem core, leaf tip, darker leaf disc, and red
                        // fruit only outside radius 7.7.
                        if (rr < 2.2f) Px(i, x, y, 120, 86, 50);
                        else if (thorn) Px(i, x, y, 112, 198, 98);
                        else if (rr < 7.7f) Px(i, x, y, 58, 142, 62);
                        else Px(i, x, y, 214, 40, 58);
                    }
                break;
            case Tile.Honeycomb:
                // Four cell centres, two per row, with the second row shifted by 4. Each centre is
                // also tried at ±16 offsets so that cells continue across tile edges.
                var hexCenters = new[] { (0f, 0f), (8f, 0f), (4f, 8f), (12f, 8f) };
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        float d1 = 9999f, d2 = 9999f;
                        foreach (var (cx, cy) in hexCenters)
                        {
                            for (int ox = -16; ox <= 16; ox += 16)
                                for (int oy = -16; oy <= 16; oy += 16)
                                {
                                    float d = (x - (cx + ox)) * (x - (cx + ox)) + (y - (cy + oy)) * (y - (cy + oy));
                                    // Tracks the smallest (d1) and second-smallest (d2) squared
                                    // distances among all 36 candidates, which is four centres
                                    // times nine offsets.
                                    if (d < d1) { d2 = d1; d1 = d; } else if (d < d2) d2 = d;
                                }
                        }
                        // The gap between the two nearest distances shrinks toward the line where
                        // two cells meet, so a gap below 1.15 draws the wall. d1 below 2.4 means
                        // within about 1.55 pixels of a centre, which gets the highlight.
                        float edge = MathF.Sqrt(d2) - MathF.Sqrt(d1);
                        if (edge < 1.15f) { Px(i, x, y, 168, 110, 22); continue; }
                        if (d1 < 2.4f) Px(i, x, y, 252, 216, 116);
                        else Px(i, x, y, 236, 178, 54);
                    }
                break;
            case Tile.Cheese:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int v = (int)((Hash(x, y, 23) - 0.5f) * 10);
                        Px(i, x, y, 246 + v, 206 + v, 74 + (int)(v * 0.6f));
                    }
                // Five holes, each given as a centre and a radius. Pixels within the radius are
                // dark and pixels within one more pixel form a mid ring. Later holes overwrite
                // earlier ones where they overlap.
                foreach (var (cx, cy, rr) in new[] { (4, 4, 2f), (11, 5, 1.6f), (7, 10, 2.2f), (13, 12, 1.4f), (3, 12, 1.5f) })
                    for (int y = 0; y < TileSize; y++)
                        for (int x = 0; x < TileSize; x++)
                        {
                            float d = MathF.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                            if (d <= rr) Px(i, x, y, 196, 150, 36); else if (d <= rr + 1) Px(i, x, y, 220, 176, 54);
                        }
                break;
            case Tile.DonutTop:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        float dx = x - 7.5f, dy = y - 7.5f, rr = MathF.Sqrt(dx * dx + dy * dy);
                        int n = (int)((Hash(x, y, 41) - 0.5f) * 16);
                        // Inside radius 2.8 is the dough showing through the hole, and its outer
                        // band from radius 2 is darker.
                        if (rr < 2.8f) { int sh = rr > 2f ? -22 : 0; Px(i, x, y, Clamp(120 + n + sh), Clamp(78 + n + sh), Clamp(46 + n / 2 + sh)); }
                        else
                        {
                            // Icing is shaded by -dx - dy so that the upper left is lighter. Pixel
                            // (0, 0), unless it is a sprinkle, gets (int)(15 * 0.9) = 13.
                            int r = 250 + n / 2, gg = 150 + n / 2, b = 190 + n / 2;
                            // About 14 percent of icing pixels become sprinkles, and a second hash
                            // picks the colour from five equal ranges.
                            if (Hash(x, y, 53) > 0.86f)
                            {
                                float cc = Hash(x, y, 67);
                                if (cc < 0.2f) { r = 235; gg = 70; b = 70; }
                                else if (cc < 0.4f) { r = 70; gg = 130; b = 240; }
                                else if (cc < 0.6f) { r = 250; gg = 222; b = 70; }
                                else if (cc < 0.8f) { r = 90; gg = 210; b = 110; }
                                else { r = 255; gg = 255; b = 255; }
                            }
                            else { int sh = (int)((-dx - dy) * 0.9f); r += sh; gg += sh; b += sh; }
                            Px(i, x, y, Clamp(r), Clamp(gg), Clamp(b));
                        }
                    }
                break;
            case Tile.DonutSide:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int n = (int)((Hash(x, y, 41) - 0.5f) * 16);
                        // The icing's lower edge sits near row 5. It moves with a sine of x (±1.7)
                        // and a per-column hash (±0.7), so it lies between about 2.6 and 7.4.
                        float icing = 5f + MathF.Sin(x * 0.3926991f) * 1.7f + (Hash(x, 3, 71) - 0.5f) * 1.4f;
                        if (y < icing)
                        {
                            int r = 250 + n / 2, gg = 150 + n / 2, b = 190 + n / 2;
                            if (Hash(x, y, 53) > 0.9f)
                            {
                                float cc = Hash(x, y, 67);
                                if (cc < 0.25f) { r = 235; gg = 70; b = 70; } else if (cc < 0.5f) { r = 70; gg = 130; b = 240; } else if (cc < 0.75f) { r = 250; gg = 222; b = 70; } else { r = 255; gg = 255; b = 255; }
                            }
                            else { int sh = (int)((3 - y) * 1.4f); r += sh; gg += sh; b += sh; }
                            Px(i, x, y, Clamp(r), Clamp(gg), Clamp(b));
                        }
                        else { int sh = y > 12 ? -18 : 0; Px(i, x, y, Clamp(198 + n + sh), Clamp(150 + n + sh), Clamp(96 + n + sh)); }
                    }
                break;
            case Tile.Cookie:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int n = (int)((Hash(x, y, 44) - 0.5f) * 18);
                        float wv = MathF.Sin((x * 2 + y) * 0.3926991f) * 5;
                        float cpx = MathF.Sin(y * 0.3926991f) * 1f, cpy = MathF.Sin(x * 0.3926991f) * 1f;
                        // Same warped 4×4 grid as Path. A cell holds a chocolate chip when its
                        // hash exceeds 0.55, and only pixels within 1.6 of the cell centre belong
                        // to the chip.
                        int cx = ((int)MathF.Floor(x + cpx)) & 15, cy = ((int)MathF.Floor(y + cpy)) & 15;
                        int col = cx >> 2, row = cy >> 2;
                        float fx = (cx & 3) - 1.5f, fy = (cy & 3) - 1.5f, rr = MathF.Sqrt(fx * fx + fy * fy);
                        if (Hash(col, row, 90) > 0.55f && rr <= 1.6f)
                        {
                            // Chip pixels up and to the left of the chip centre get +26 as a
                            // highlight.
                            int dom = fx < -0.3f && fy < -0.3f ? 26 : 0;
                            Px(i, x, y, Clamp(64 + dom + n / 2), Clamp(40 + dom + n / 2), Clamp(26 + (dom * 2 / 3) + n / 2));
                        }
                        else Px(i, x, y, Clamp(202 + n + (int)wv), Clamp(150 + n + (int)(wv * 0.85f)), Clamp(92 + n + (int)(wv * 0.6f)));
                    }
                break;
            case Tile.BouwblokTop:
            {
                // Stud centres on a 3×3 grid about 5.33 pixels apart. Each pixel finds its nearest
                // stud.
                var ctr = new[] { 2.67f, 8f, 13.33f };
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int n = (int)((Hash(x, y, 51) - 0.5f) * 8);
                        float best = 99, bdx = 0, bdy = 0;
                        foreach (float cx in ctr) foreach (float cy in ctr)
                            {
                                float dx = x - cx, dy = y - cy, dd = MathF.Sqrt(dx * dx + dy * dy);
                                if (dd < best) { best = dd; bdx = dx; bdy = dy; }
                            }
                        // Pixels within 2.4 of a stud belong to it, and those from 1.9 to 2.4 form
                        // its darker ridge. For example, pixel (1, 1) is 2.36 from stud (2.67,
                        // 2.67), so it gets the -44 ridge and hi = 3.34 * 6 = 20 because it lies
                        // up and to the left.
                        if (best <= 2.4f)
                        {
                            float hi = (-bdx - bdy) * 6f;             // top-left = up-left
                            int ridge = best > 1.9f ? -44 : 0;
                            Px(i, x, y, Clamp(234 + (int)hi + ridge + n), Clamp(70 + (int)hi / 2 + ridge + n), Clamp(70 + (int)hi / 2 + ridge + n));
                        }
                        else Px(i, x, y, Clamp(208 + n), Clamp(54 + n), Clamp(54 + n));
                    }
                break;
            }
            case Tile.BouwblokSide:
                // Red side face with a vertical gradient; red takes the full shade and green and
                // blue take half.
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int n = (int)((Hash(x, y, 52) - 0.5f) * 9);
                        int band = y < 2 ? -18 : 0;                   // darker ridge line at top
                        int shade = 7 - y;                            // bottom darkest (face in shadow)
                        Px(i, x, y, Clamp(206 + band + shade + n), Clamp(52 + band + shade / 2 + n), Clamp(52 + band + shade / 2 + n));
                    }
                break;
            case Tile.Moss: // bright moss blanket
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // crown is hashed on x >> 1 and y >> 1, so it changes per 2×2 block and
                        // forms clumps. fleck changes per pixel.
                        int crown = (int)((Hash(x >> 1, y >> 1, 33) - 0.5f) * 46);
                        int fleck = (int)((Hash(x, y, 34) - 0.5f) * 16);
                        int rr = 50 + crown / 2 + fleck, g = 112 + crown + fleck, b = 60 + crown / 3 + fleck;
                        float rim = Hash(x, y, 35);
                        if (rim > 0.92f) { rr += 26; g += 40; b += 16; }      // lit rim
                        else if (rim < 0.05f) { rr -= 18; g -= 32; b -= 14; }  // deep pocket
                        Px(i, x, y, Clamp(rr), Clamp(g), Clamp(b));
                    }
                break;
            case Tile.Pearl: // pearl — soft banded sheen with a radial highlight toward the upper left
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Offsets are divided by 8, so rr is about 1.33 at the corners and about
                        // 0.09 next to the centre.
                        float dx = (x - 7.5f) / 8f, dy = (y - 7.5f) / 8f;
                        float aw = (x + y) * 0.3926991f;              // faint agate-band cue
                        // The three channel bands share one diagonal angle with different phases,
                        // so the tint shifts across the tile in diagonal stripes.
                        int bandR = (int)(MathF.Sin(aw) * 18), bandG = (int)(MathF.Sin(aw + 2.1f) * 12), bandB = (int)(MathF.Sin(aw + 4.2f) * 18);
                        float rr = MathF.Sqrt(dx * dx + dy * dy);
                        int rib = (int)((0.5f - rr) * 24) + (dx < -0.1f && dy < -0.1f ? 18 : 0); // radial highlight falloff
                        int n = (int)((Hash(x, y, 41) - 0.5f) * 7);
                        Px(i, x, y, Clamp(230 + bandR + rib + n), Clamp(228 + bandG + rib + n), Clamp(240 + bandB + rib + n));
                    }
                break;
            case Tile.Gravel: // loose crushed stones with stepped faces
                var gv = new[] { (152, 150, 146), (126, 122, 116), (172, 162, 140), (108, 99, 86), (140, 136, 128), (162, 150, 124), (96, 92, 86) };
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Each 2×2 block picks one of seven stone colours. The check catches a
                        // hash of exactly 1, which would otherwise give index 7.
                        int pi = (int)(Hash(x >> 1, y >> 1, 36) * gv.Length); if (pi >= gv.Length) pi = gv.Length - 1;
                        var (gr, gg2, gb) = gv[pi];
                        int n = (int)((Hash(x, y, 37) - 0.5f) * 18);
                        int step = (y & 1) == 0 ? 6 : -4;                      // stepped-face faking
                        Px(i, x, y, Clamp(gr + n + step), Clamp(gg2 + n + step), Clamp(gb + n + step));
                    }
                break;
            case Tile.Slate: // leisteen — banded dark slate plates
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        float band = MathF.Sin(y * 0.7853982f) * 7;
                        int n = (int)((Hash(x, y, 48) - 0.5f) * 10);
                        // Every fourth row (0, 4, 8, 12) is a darker plate edge, on top of a ±7
                        // sine band in y.
                        int ridge = (y % 4) == 0 ? -12 : 0;
                        int c = (int)band + n + ridge;
                        Px(i, x, y, Clamp(60 + c), Clamp(64 + c), Clamp(74 + c));
                    }
                break;
            case Tile.BamboeSide: // bamboe stalk — fibrous vertical cane, dark segment rings
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // cur is the distance from the middle of the tile. curve scales the colour
                        // from about 1 at the centre to 0.66 at columns 0 and 15, after the noise
                        // and streaks have been added.
                        float cur = MathF.Abs(x - 7.5f);
                        float curve = 1f - cur / 7.5f * 0.34f;                  // round-stick falloff (dimmer at edges)
                        int br = 92, bg = 166, bb = 64;
                        int fiber = (y % 8);
                        if (fiber == 0) { br = 56; bg = 108; bb = 44; }         // node/segment ring
                        else if (fiber == 1) { br = 152; bg = 212; bb = 112; }  // bright fiber sheen
                        int n = (int)((Hash(x, y, 31) - 0.5f) * 8);
                        br += n; bg += n; bb += n;
                        if (x == 5 || x == 6) { br += 16; bg += 18; bb += 10; } // vertical fiber streaks
                        Px(i, x, y, Clamp((int)(br * curve)), Clamp((int)(bg * curve)), Clamp((int)(bb * curve)));
                    }
                break;
            case Tile.BamboeTop: // bamboe end-grain — concentric cane rings
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Three zones by distance from the centre: pith within 4.2, wall out to 7,
                        // and rim beyond 7 at the corners and edges.
                        float rr = MathF.Sqrt((x - 7.5f) * (x - 7.5f) + (y - 7.5f) * (y - 7.5f));
                        int n = (int)((Hash(x, y, 17) - 0.5f) * 8);
                        int r, g, b;
                        if (rr > 7f) { r = 52; g = 100; b = 40; }            // hull rim
                        else if (rr > 4.2f) { r = 96; g = 170; b = 66; }     // fibrous wall ring
                        else { r = 198; g = 208; b = 150; }                  // pale pith core
                        r += n; g += n; b += n;
                        Px(i, x, y, Clamp(r), Clamp(g), Clamp(b));
                    }
                Px(i, 7, 7, 150, 162, 110); Px(i, 8, 7, 150, 162, 110); Px(i, 7, 8, 150, 162, 110); Px(i, 8, 8, 150, 162, 110); // heart pith
                break;
            case Tile.Terracotta: // terracotta — broad bands with darker course lines
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        float wave = MathF.Sin(y * 0.7853982f) * 5;
                        int n = (int)((Hash(x, y, 41) - 0.5f) * 14);
                        // Course lines appear on rows 0 and 8 only.
                        int edge = (y % 8 == 0) ? -10 : 0;
                        int c = (int)wave + n + edge;
                        Px(i, x, y, Clamp(192 + c), Clamp(96 + c), Clamp(60 + c));
                    }
                break;
            case Tile.Stroopwafel: // stroopwafel — raised waffle cells between syrup grooves
                // Lines where x or y is a multiple of 4 outline 3×3 domes. The middle column or
                // row of a dome counts 2 toward dist, so the centre pixel (2, 2) gets dist 4 and
                // then the shine: r = 200 + 20 + 12 = 232.
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int gx = x & 3, gy = y & 3;                            // syrup gape cells
                        int n = (int)((Hash(x, y, 53) - 0.5f) * 10);
                        int r, g, b;
                        if (gx == 0 || gy == 0) { r = 148; g = 90; b = 40; }   // syrup gape
                        else
                        {
                            int dist = (gx == 2 ? 2 : 1) + (gy == 2 ? 2 : 1); // 2..4
                            r = 200 + dist * 5; g = 146 + dist * 5; b = 78 + dist * 4; // stepped domes — legible relief
                            if (gx == 2 && gy == 2) { r += 12; g += 10; b += 8; }    // high-centre shine lift
                        }
                        Px(i, x, y, Clamp(r + n), Clamp(g + n), Clamp(b + n));
                    }
                break;
            case Tile.BerkenSide: // birch side — pale wood, short dark grain dashes
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // n is hashed on x only, so each column has its own tint. Blue takes the
                        // full amount and red and green take half.
                        int n = (int)((Hash(x, 0, 61) - 0.5f) * 22);
                        int v = (int)((Hash(x, y, 62) - 0.5f) * 8);
                        Px(i, x, y, Clamp(230 + n / 2 + v), Clamp(226 + n / 2 + v), Clamp(214 + n + v));
                    }
                // Six grain dashes are drawn after the base, each starting at its (x, y) and
                // extending to the right.
                Dash(2, 3, 3); Dash(10, 5, 2); Dash(5, 8, 3); Dash(12, 10, 2); Dash(3, 12, 2); Dash(8, 13, 3);
                break;
            case Tile.BerkenTop: // birch top — soft concentric rings, light bark frame
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Rings come from a ±12 sine of the distance to the centre.
                        int rr = (int)(MathF.Sin(MathF.Sqrt((x - 7.5f) * (x - 7.5f) + (y - 7.5f) * (y - 7.5f)) * 1.9634955f) * 12);
                        int n = (int)((Hash(x, y, 63) - 0.5f) * 8);
                        int c = rr + n;
                        Px(i, x, y, Clamp(222 + c), Clamp(208 + c), Clamp(176 + c));
                    }
                // A light one-pixel border on all four sides, drawn over the rings.
                for (int x = 0; x < TileSize; x++) { Px(i, x, 0, 238, 235, 226); Px(i, x, 15, 238, 235, 226); Px(i, 0, x, 238, 235, 226); Px(i, 15, x, 238, 235, 226); }
                break;
            case Tile.SparSide: // spar side — rough pine bark, dark resin knots
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int n = (int)((Hash(x, 0, 73) - 0.5f) * 26);          // per-column vertical bark ridges
                        int m = (int)((Hash(x, y, 74) - 0.5f) * 10);
                        Px(i, x, y, Clamp(126 + n + m), Clamp(76 + n / 2 + m), Clamp(48 + n / 3 + m));
                    }
                // Three knots are drawn last so they sit on top of the bark.
                Knot(4, 5); Knot(11, 9); Knot(7, 13);
                break;
            case Tile.SparTop: // spar top — growth rings, dark end-frame
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int rr = (int)(MathF.Sin(MathF.Sqrt((x - 7.5f) * (x - 7.5f) + (y - 7.5f) * (y - 7.5f)) * 2.0943952f) * 13);  // growth rings
                        int n = (int)((Hash(x, y, 75) - 0.5f) * 8);
                        int c = rr + n;
                        Px(i, x, y, Clamp(150 + c), Clamp(96 + c), Clamp(62 + c));
                    }
                // A dark border framing the rings.
                for (int x = 0; x < TileSize; x++) { Px(i, x, 0, 84, 50, 32); Px(i, x, 15, 84, 50, 32); Px(i, 0, x, 84, 50, 32); Px(i, 15, x, 84, 50, 32); }
                break;
            case Tile.CupcakeTop: // cupcake top — pink frosting swirl with sprinkles
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        float frx = x - 7.5f, fry = y - 7.5f;
                        float rr = MathF.Sqrt(frx * frx + fry * fry);
                        int band = (int)((8 - rr) * 4);                               // outer frosting ring
                        int spiral = (int)(MathF.Sin(rr * 1.4f) * 10);                // gloss swirl
                        Px(i, x, y, Clamp(238 + band / 4 + spiral), Clamp(150 + band / 2 + spiral), Clamp(186 + band / 3 + spiral));
                    }
                // Six single-pixel sprinkles, each with its own colour, drawn over the frosting.
                foreach (var (sx, sy, r, g, b) in new[] { (4, 5, 250, 230, 70), (10, 4, 90, 200, 120), (6, 10, 90, 160, 240), (11, 11, 240, 90, 120), (8, 7, 250, 250, 250), (3, 9, 180, 110, 220) })
                    Px(i, sx, sy, r, g, b);
                break;
            case Tile.CupcakeSide: // cupcake side — ridged paper liner on the lower part, frosting band above
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Frosting covers rows 0-5. Below it, the liner alternates +14 and -10 by
                        // column parity to form ridges.
                        if (y < 6)
                        {
                            int shade = (int)(MathF.Sin(x * 0.7853982f) * 8);   // light frosting drip band
                            Px(i, x, y, Clamp(240 + shade), Clamp(150 + shade), Clamp(186 + shade));
                        }
                        else
                        {
                            int wave = (x % 2) == 0 ? 14 : -10;
                            int n = (int)((Hash(x, y, 81) - 0.5f) * 8);
                            Px(i, x, y, Clamp(226 + wave + n), Clamp(178 + wave + n), Clamp(122 + wave + n));
                        }
                    }
                break;
            case Tile.Klei: // klei — soft grey-blue clay plates
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // The product of a sine in x and a cosine in y makes a checker of soft
                        // raised and sunken plates of about ±10.
                        int plate = (int)(MathF.Sin(x * 0.7853982f) * MathF.Cos(y * 0.7853982f) * 10);
                        int n = (int)((Hash(x, y, 91) - 0.5f) * 7);
                        int c = plate + n;
                        Px(i, x, y, Clamp(150 + c), Clamp(160 + c), Clamp(170 + c));
                    }
                break;
            case Tile.Kurk:       // kurk — pale cork with small dark blemishes
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Tan base with ±8 noise. About 18 percent of pixels are then darkened as
                        // blemishes.
                        int n = (int)((Hash(x, y, 101) - 0.5f) * 16);
                        int r = 202 + n, g = 168 + n, b = 120 + n;
                        if (Hash(x, y, 102) > 0.82f) { r -= 34; g -= 30; b -= 22; }    // dark blemish
                        Px(i, x, y, Clamp(r), Clamp(g), Clamp(b));
                    }
                break;
            case Tile.MahonieSide: // mahogany side — warm plank grain
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // plank is a per-column hash, so streaks run vertically. lengthW adds
                        // broad bands from a sine across x.
                        int plank = (int)((Hash(x, 0, 111) - 0.5f) * 18);
                        int lengthW = (int)(MathF.Sin(x * 0.3926991f) * 8);
                        int n = (int)((Hash(x, y, 112) - 0.5f) * 7);
                        Px(i, x, y, Clamp(112 + plank + lengthW + n), Clamp(56 + plank / 2 + lengthW / 2 + n), Clamp(40 + plank / 3 + n));
                    }
                break;
            case Tile.MahonieTop: // mahogany top — end-grain rings + dark border
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int ring = (int)(MathF.Sin(MathF.Sqrt((x - 7.5f) * (x - 7.5f) + (y - 7.5f) * (y - 7.5f)) * 1.8479956f) * 11);
                        int n = (int)((Hash(x, y, 113) - 0.5f) * 7);
                        int c = ring + n;
                        Px(i, x, y, Clamp(120 + c), Clamp(62 + c), Clamp(44 + c));
                    }
                // A dark border is drawn after the rings.
                for (int k = 0; k < TileSize; k++) { Px(i, k, 0, 70, 36, 26); Px(i, k, 15, 70, 36, 26); Px(i, 0, k, 70, 36, 26); Px(i, 15, k, 70, 36, 26); }
                break;
            case Tile.WilgSide: // willow side — greyish bark with soft banding
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Same structure as MahonieSide: per-column ridges, a sine across x and
                        // small per-pixel noise, in grey-green.
                        int ridge = (int)((Hash(x, 0, 121) - 0.5f) * 16);
                        int band = (int)(MathF.Sin(x * 0.3926991f) * 7);
                        int inner = (int)((Hash(x, y, 122) - 0.5f) * 6);
                        Px(i, x, y, Clamp(158 + ridge + band + inner), Clamp(170 + ridge + band + inner), Clamp(146 + ridge / 2 + band / 2 + inner));
                    }
                break;
            case Tile.WilgTop: // willow top — end-grain rings
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int ring = (int)(MathF.Sin(MathF.Sqrt((x - 7.5f) * (x - 7.5f) + (y - 7.5f) * (y - 7.5f)) * 1.8479956f) * 10);
                        int n = (int)((Hash(x, y, 123) - 0.5f) * 6);
                        int c = ring + n;
                        Px(i, x, y, Clamp(164 + c), Clamp(176 + c), Clamp(150 + c));
                    }
                // A muted border is drawn after the rings.
                for (int k = 0; k < TileSize; k++) { Px(i, k, 0, 120, 134, 116); Px(i, k, 15, 120, 134, 116); Px(i, 0, k, 120, 134, 116); Px(i, 15, k, 120, 134, 116); }
                break;
            case Tile.Suikerspin: // suikerspin — wavy pink and pale blue cotton-candy bands
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        float sweep = MathF.Sin(x * 0.3926991f) * 2.2f;
                        // The row coordinate is bent by a sine of x before a second sine picks
                        // pink or blue by its sign, which gives wavy horizontal bands.
                        float col = MathF.Sin((y + sweep) * 0.3926991f * 2f);
                        int n = (int)((Hash(x, y, 141) - 0.5f) * 24);
                        bool pink = col > 0;
                        Px(i, x, y, Clamp((pink ? 244 : 170) + n), Clamp((pink ? 160 : 198) + n), Clamp((pink ? 208 : 240) + n));
                    }
                break;
            case Tile.Popcorn: // popcorn — chunky butter-kernels with shadow cleft
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // The product of sines in x and y gives a grid of bumps. Values above 0.25
                        // are crowns, below -0.25 clefts, and the rest mid tone.
                        float kernel = MathF.Sin(x * 0.3926991f * 2f) * MathF.Sin(y * 0.3926991f * 2f);
                        int n = (int)((Hash(x, y, 151) - 0.5f) * 18);
                        int r, g, b;
                        if (kernel > 0.25f) { r = 250; g = 242; b = 205; }     // butter crown
                        else if (kernel < -0.25f) { r = 206; g = 168; b = 98; } // husk-shadow cleft
                        else { r = 236; g = 208; b = 140; }                      // mid kernel
                        Px(i, x, y, Clamp(r + n), Clamp(g + n), Clamp(b + n));
                    }
                break;
            case Tile.Sinaasappel: // sinaasappel — orange with a 2px checker of lighter and darker peel
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // + binds tighter than &, so this is ((x >> 1) + (y >> 1)) & 1: a checker
                        // of 2×2 blocks, +10 on even blocks and -16 on odd ones.
                        int quad = ((x >> 1) + (y >> 1) & 1) == 0 ? 10 : -16;
                        int n = (int)((Hash(x, y, 161) - 0.5f) * 14);
                        Px(i, x, y, Clamp(238 + quad / 2 + n), Clamp(136 + quad + n), Clamp(34 + n));
                    }
                break;
            case Tile.Citroen: // citroen — lemon with a 2px checker of peel tones
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Dots and glints use hashes of scaled coordinates with their own salts,
                        // so they fall independently of the base noise n.
                        int quad = ((x >> 1) + (y >> 1) & 1) == 0 ? 8 : -12;
                        int n = (int)((Hash(x, y, 173) - 0.5f) * 12);
                        int dot = Hash(x * 3 + 1, y * 3 + 2, 174) > 0.90f ? -26 : 0;     // dark pip holes
                        int glint = Hash(x * 2, y * 2 + 1, 175) > 0.93f ? 24 : 0;        // essential-oil glint
                        Px(i, x, y, Clamp(246 + quad / 2 + n + dot + glint), Clamp(226 + quad + n + dot / 2 + glint), Clamp(54 + n + (dot < 0 ? 8 : 0)));
                    }
                break;
            case Tile.Limoen: // limoen — lime with a 2px checker of darker green tones
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Same checker, dot and glint scheme as Citroen, with lime colours and
                        // different salts.
                        int quad = ((x >> 1) + (y >> 1) & 1) == 0 ? 8 : -12;
                        int n = (int)((Hash(x, y, 295) - 0.5f) * 12);
                        int dot = Hash(x * 3 + 1, y * 3 + 2, 296) > 0.90f ? -26 : 0;   // darker pip-hole dots
                        int glint = Hash(x * 2, y * 2 + 1, 297) > 0.93f ? 26 : 0;      // bright citrus glint
                        Px(i, x, y, Clamp(150 + quad / 2 + n + dot / 2 + glint), Clamp(206 + quad + n + dot / 2 + glint), Clamp(56 + n + (dot < 0 ? 6 : 0)));
                    }
                break;
            case Tile.Zon: // zon — golden sun: warm yellow disc with rays
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int dx = x * 2 - 15, dy = y * 2 - 15;   // doubled offsets: avoids float spill into neighbouring cells
                        // With doubled offsets, d2 is four times the squared distance from 7.5. d2
                        // <= 12 holds for the 12 pixels at offsets (±1, ±1), (±3, ±1) and (±1,
                        // ±3), which form the core. The ring reaches d2 96, about 4.9 pixels.
                        int d2 = dx * dx + dy * dy;
                        // For the rays, |dx| < 3 or |dy| < 3 picks columns or rows 7 and 8, and
                        // |dx - dy| < 3 or |dx + dy| < 3 picks the two diagonals. All rays stop at
                        // d2 240, about 7.7 pixels.
                        int n = (int)((Hash(x, y, 301) - 0.5f) * 16);
                        // Soft warm core, a brighter ring, then sunbeams, else a pale sky pad.
                        if (d2 <= 12) Px(i, x, y, 255, Clamp(248 + n / 2), Clamp(195 + n));
                        else if (d2 <= 96) Px(i, x, y, Clamp(252 + n / 2), Clamp(214 + n), Clamp(60 + n));
                        else if ((Math.Abs(dx) < 3 || Math.Abs(dy) < 3 || Math.Abs(dx - dy) < 3 || Math.Abs(dx + dy) < 3) && d2 <= 240)
                            Px(i, x, y, Clamp(246 + n / 2), Clamp(168 + n), Clamp(44 + n));
                        else Px(i, x, y, Clamp(250 + n / 3), Clamp(236 + n / 3), Clamp(206 + n / 3));   // pale sky pad
                    }
                break;
            case Tile.Gouderts: // goudertjes — grey foil with small gold leaf patches
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Five fixed 2×2 patches of gold foil. Every other pixel is grey foil with
                        // stronger noise.
                        bool leaf = (x is >= 3 and <= 4 && y is >= 4 and <= 5) || (x is >= 11 and <= 12 && y is >= 9 and <= 10)
                            || (x is >= 6 and <= 7 && y is >= 12 and <= 13) || (x is >= 13 and <= 14 && y is >= 3 and <= 4)
                            || (x is >= 2 and <= 3 && y is >= 10 and <= 11);
                        if (leaf)
                        {
                            int n = (int)((Hash(x, y, 303) - 0.5f) * 20);
                            Px(i, x, y, Clamp(232 + n), Clamp(186 + n), Clamp(64 + n / 2));     // gold foil leaf
                        }
                        else
                        {
                            int n = (int)((Hash(x, y, 302) - 0.5f) * 30);
                            Px(i, x, y, Clamp(120 + n), Clamp(118 + n), Clamp(114 + n));        // grey foil fold
                        }
                    }
                break;
            case Tile.AnanasSide: // ananas side — diagonal lattice: dark seams, darker core spots,
                                  // bright flesh with lifted edges
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int qx = (x + y) & 3;                                // position along one diagonal
                        int qy = (x - y) & 3;                                // position along the other diagonal
                        int n = (int)((Hash(x, y, 304) - 0.5f) * 22);
                        // Seams are where either diagonal coordinate is 0. Where both are 2 is the
                        // middle of a diamond, drawn darker; everything else is flesh.
                        if (qx == 0 || qy == 0) { Px(i, x, y, Clamp(150 + n), Clamp(96 + n), Clamp(36 + n / 2)); continue; }
                        if (qx == 2 && qy == 2) { Px(i, x, y, Clamp(112 + n), Clamp(68 + n), Clamp(26 + n / 2)); continue; }
                        int lift = (qx == 1 || qy == 1) ? 16 : 0;            // highlight of the bright spot
                        Px(i, x, y, Clamp(224 + n + lift), Clamp(172 + n + lift), Clamp(60 + n + lift / 2));
                    }
                break;
            case Tile.AnanasTop: // ananas top — green radial leaf bands with a darker rim
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        float dx = x - 7.5f, dy = y - 7.5f;
                        float rr = MathF.Sqrt(dx * dx + dy * dy);
                        // The angle is mapped to 0..1 and split into 12 sectors. Even sectors are
                        // lighter leaves (+26 green) and odd ones darker (-20).
                        bool vertBand = ((int)((MathF.Atan2(dy, dx) + 3.1415927f) / 6.2831855f * 12) & 1) == 0;
                        int dom = vertBand ? 26 : -20;                     // alternating leaf bands
                        int rim = rr > 6.5f ? -34 : 0;
                        int n = (int)((Hash(x, y, 306) - 0.5f) * 18);
                        Px(i, x, y, Clamp(54 + n + rim / 2), Clamp(140 + n + dom + rim), Clamp(46 + n + rim / 2));
                    }
                break;
            case Tile.Kiwi: // kiwi — brown rim, pale core, a ring of dark seeds and green flesh
                            // with radial shading
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        float kx = x - 7.5f, ky = y - 7.5f;
                        float rr = MathF.Sqrt(kx * kx + ky * ky);
                        float ang = MathF.Atan2(ky, kx);
                        int n = (int)((Hash(x, y, 307) - 0.5f) * 20);
                        if (rr > 7f) { Px(i, x, y, Clamp(124 + n), Clamp(92 + n), Clamp(58 + n / 2)); continue; }   // brown rim
                        if (rr < 1.7f) { Px(i, x, y, Clamp(232 + n), Clamp(236 + n), Clamp(214 + n)); continue; }  // pale core
                        float spoke = (ang + 3.1415927f) / 6.2831855f * 10;          // 10 seed spokes around the core
                        // fp is the position between two spokes. Within 0.2 of a spoke, on the
                        // ring from 2.8 to 3.7, a seed is drawn, so each seed covers 40 percent of
                        // its spoke's spacing.
                        float fp = spoke - MathF.Floor(spoke);
                        if (rr > 2.8f && rr < 3.7f && (fp < 0.2f || fp > 0.8f)) { Px(i, x, y, Clamp(34 + n), Clamp(32 + n), Clamp(28 + n)); continue; }  // dark seed
                        int shade = ((int)((ang + 3.1415927f) / 6.2831855f * 20) & 1) == 0 ? 20 : 0;  // radial spoke shading
                        int glossInset = (int)(rr * 5);                            // flesh darkens toward the rim
                        Px(i, x, y, Clamp(120 + shade + n - glossInset / 2), Clamp(178 + shade + n - glossInset / 3), Clamp(72 + shade / 2 + n - glossInset / 2));
                    }
                break;
            case Tile.Hartjes: // hartjes — small pink hearts on a pale pink field
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int n = (int)((Hash(x, y, 308) - 0.5f) * 16);
                        // Five hearts at fixed centres. The heart at (2, 13) reaches row 15 with
                        // its tip.
                        bool inHeart = InHeart(x, y, 4, 4) || InHeart(x, y, 11, 5) || InHeart(x, y, 7, 11) || InHeart(x, y, 13, 12) || InHeart(x, y, 2, 13);
                        Px(i, x, y, Clamp(inHeart ? 228 + n : 248 + n), Clamp(inHeart ? 72 + n : 196 + n), Clamp(inHeart ? 116 + n : 216 + n));
                    }
                break;
            case Tile.Dobbelsteen: // dobbelsteen — die face showing five
                // Pip centres are the four corners at 4 and 11 plus the middle at 7.5, which lies
                // between pixels so the middle pip is symmetric. The radius is about √5.3 ≈ 2.3.
                float[] pipX = { 4f, 11f, 4f, 11f, 7.5f }, pipY = { 4f, 4f, 11f, 11f, 7.5f };
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int n = (int)((Hash(x, y, 309) - 0.5f) * 12);
                        bool pip = false;
                        for (int k = 0; k < 5; k++)                                 // 5 pips, r^2 <= 5.3
                        {
                            float dx = x - pipX[k], dy = y - pipY[k];
                            if (dx * dx + dy * dy <= 5.3f) { pip = true; break; }
                        }
                        if (pip) Px(i, x, y, Clamp(34 + n), Clamp(34 + n), Clamp(36 + n));      // near-black pip
                        else Px(i, x, y, Clamp(244 + n), Clamp(244 + n), Clamp(238 + n));       // near-white face
                    }
                break;
            case Tile.Maiskolf: // maiskolf — yellow kernels on a husk grid, three brightness classes
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int qx = x & 3, qy = y & 3;
                        float dx = qx - 1.5f, dy = qy - 1.5f;
                        float cr = MathF.Sqrt(dx * dx + dy * dy);
                        // grp is chosen per 4×4 kernel. A hash of exactly 1 gives 3, which falls
                        // into the last lift branch (2).
                        int grp = (int)(Hash(x >> 2, y >> 2, 310) * 3);             // 3 brightness classes
                        int lift = grp == 0 ? 12 : grp == 1 ? -8 : 2;
                        // cr > 1.9 holds only at the four corners of each 4×4 cell, where the
                        // offsets are ±1.5 on both axes (cr 2.12). The husk therefore shows as a
                        // dotted grid rather than continuous lines.
                        if (cr > 1.9f) Px(i, x, y, Clamp(150 + lift), Clamp(108 + lift), Clamp(30));   // husk joint between kernels
                        else
                        {
                            int sh = dx < -0.3f && dy < -0.3f ? 26 : 0;             // upper-left highlight
                            int darken = (int)(cr * 12);                           // darker toward the kernel edge
                            Px(i, x, y, Clamp(240 + lift + sh - darken), Clamp(208 + lift + sh - darken), Clamp(64 + lift / 2 + sh / 2 - darken / 2));
                        }
                    }
                break;
            case Tile.Snoepstaaf: // snoepstaaf — diagonal candy-cane stripes, 3-on/3-off
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int stripe = ((x + y) / 3) & 1;                              // 3-on / 3-off diagonal
                        int n = (int)(Hash(x, y, 311) * 12) - 6;                     // muted grain
                        if (stripe == 0) Px(i, x, y, Clamp(248 + n), Clamp(243 + n), Clamp(247 + n));    // cream
                        else Px(i, x, y, Clamp(235 + n / 2), Clamp(112 + n), Clamp(168 + n));            // flat rose
                    }
                break;
            case Tile.Boomschijf: // boomschijf — tree slice: dark core and alternating growth rings
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        float cx = x - 7.5f, cy = y - 7.5f;
                        float cr = MathF.Sqrt(cx * cx + cy * cy);
                        int n = (int)(Hash(x, y, 312) * 14) - 7;
                        if (cr < 1.8f) Px(i, x, y, Clamp(72 + n), Clamp(46 + n), Clamp(26 + n));   // dark core pip at tile centre
                        else
                        {
                            // The ring parity flips every 1 / 1.15 ≈ 0.87 pixels of radius,
                            // alternating light 168 and dark 138. Green and blue sit lower by
                            // fixed amounts.
                            int ring = ((int)(cr * 1.15f) & 1) == 0 ? 168 : 138;  // brown growth ring
                            Px(i, x, y, Clamp(ring + n), Clamp(ring - 38 + n), Clamp(ring - 86 + n));
                        }
                    }
                break;
            case Tile.WortelSide: // wortel — orange with a darker row every third line and a lighter middle band
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int n = (int)(Hash(x, y, 314) * 12) - 6;
                        int mounded = y % 3 == 0 ? -28 : 0;                          // darker rows
                        int discSpot = (x >= 5 && x <= 8) ? 16 : 0;                  // lighter middle columns
                        Px(i, x, y, Clamp(232 + mounded + discSpot + n), Clamp(126 + mounded + discSpot / 2 + n), Clamp(38 + n));
                    }
                break;
            case Tile.WortelTop: // wortel top — random mix of two green tones
                for (int y = 0; y < TileSize; y++)
                {
                    for (int x = 0; x < TileSize; x++)
                    {
                        // The two hashes swap their arguments, so the green level and the noise
                        // come from different values.
                        int cell = Hash(x, y, 313) < 0.5f ? 150 : 118;
                        int n = (int)(Hash(y, x, 313) * 16) - 8;
                        Px(i, x, y, Clamp(42 + n), Clamp(cell + n), Clamp(38 + n / 2));
                    }
                }
                break;
            case Tile.Harlekijn: // harlekijn — dark-red / bright-yellow diagonal diamonds
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int diamond = (x + y) >> 2;                                // 4px diamond stripes
                        // Adding 16 keeps x - y non-negative before the shift.
                        int stripe = (x - y + 16) >> 2;                            // opposite-direction stripes
                        int stripeVar = (diamond + stripe) & 1;                    // checker: alternating diamond fills
                        int n = (int)(Hash(x, y, 315) * 12) - 6;                   // muted grain
                        if (stripeVar == 0) Px(i, x, y, Clamp(214 + n), Clamp(58 + n), Clamp(48 + n));       // dark red
                        else Px(i, x, y, Clamp(232 + n), Clamp(196 + n), Clamp(86 + n));                      // bright yellow
                    }
                break;
            case Tile.Cactus: // cactus — green ribs with a few cream spines
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Four spine pixels at fixed positions; every other pixel belongs to the
                        // ribs.
                        bool spine = (x == 2 && y == 3) || (x == 6 && y == 9) || (x == 10 && y == 5) || (x == 13 && y == 12);
                        int n = (int)(Hash(x, y, 316) * 10) - 5;                          // muted grain
                        if (spine) Px(i, x, y, Clamp(224 + n), Clamp(216 + n), Clamp(150 + n));   // flat cream spine
                        else
                        {
                            int sl = (x & 3);                                              // column within a 4px rib
                            int ribShade = sl == 1 || sl == 2 ? 18 : -16;                    // lit rib centre, darker grooves
                            Px(i, x, y, Clamp(46 + ribShade + n), Clamp(132 + ribShade + n), Clamp(54 + ribShade + n));  // flat cactus green
                        }
                    }
                break;
            case Tile.Druiven: // druiven — purple grapes on a dark grid
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int qx = x & 3, qy = y & 3;
                        float dx = qx - 1.5f, dy = qy - 1.5f;
                        float cr = MathF.Sqrt(dx * dx + dy * dy);
                        // Same kernel grid as Maiskolf: dark joints only at the four cell corners,
                        // a highlight up and to the left, and darkening with distance from each
                        // cell centre.
                        int grp = (int)(Hash(x >> 2, y >> 2, 181) * 3);
                        int lift = grp == 0 ? 18 : grp == 1 ? -10 : 4;
                        if (cr > 1.9f) Px(i, x, y, Clamp(40 + lift), 18, Clamp(72));
                        else
                        {
                            int sh = dx < -0.3f && dy < -0.3f ? 40 : 0;
                            int darken = (int)(cr * 14);
                            Px(i, x, y, Clamp(120 + lift + sh - darken), Clamp(52 + sh - darken / 2), Clamp(150 + sh - darken));
                        }
                    }
                break;
            case Tile.Zandsteen: // zandsteen — warm clay-cream sandstone course
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int band = (int)(MathF.Sin(y * 0.7854f) * 8);
                        // Course lines on rows 0 and 8, over a sine band in y.
                        int course = y % 8 == 0 ? -14 : 0;
                        int n = (int)((Hash(x, y, 191) - 0.5f) * 16);
                        Px(i, x, y, Clamp(214 + band + course + n), Clamp(196 + band + course + n), Clamp(150 + band + course / 2 + n));
                    }
                break;
            case Tile.Sterrenhemel: // nightsky — near-black-blue with flare/steady/regular star glints
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // The sky lightens downward, with blue changing twice as fast as red and
                        // green.
                        int r = 16 + y, g = 22 + y, b = 56 + y * 2;
                        bool flare = (x == 3 && y == 3) || (x == 11 && y == 9) || (x == 7 && y == 13);
                        // Steady stars (hash above 0.95) scale from 205 to 255 across that range.
                        // A hash of 0.975 gives 205 + 25 = 230.
                        float sv = Hash(x, y, 244);
                        if (flare) Px(i, x, y, 245, 245, 230);                    // star flare, brightest glint
                        else if (sv > 0.95f) { int br2 = 205 + (int)((sv - 0.95f) / 0.05f * 50); Px(i, x, y, Clamp(br2), Clamp(br2), Clamp(br2 - 18)); }  // steady star, brighter specks
                        else if (sv > 0.90f) Px(i, x, y, Clamp(r + 70), Clamp(g + 75), Clamp(b + 60));  // regular star
                        else Px(i, x, y, Clamp(r), Clamp(g), Clamp(b));           // colour-field background
                    }
                break;
            case Tile.Confetti: // confetti — seven-colour palette scattered over a near-white field
            {
                var cfc = new[] { (228, 60, 70), (240, 140, 50), (245, 205, 60), (90, 190, 95), (80, 150, 230), (165, 110, 210), (240, 130, 185) };
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int sn = (int)((Hash(x, y, 251) - 0.5f) * 10);
                        if (Hash(x, y, 252) > 0.86f)                              // scattered confetti chip
                        {
                            // % cfc.Length wraps the index 7 produced by a hash of exactly 1.
                            var (r2, g2, b2) = cfc[(int)(Hash(x, y, 253) * cfc.Length) % cfc.Length];
                            Px(i, x, y, Clamp(r2), Clamp(g2), Clamp(b2));
                        }
                        else Px(i, x, y, Clamp(244 + sn), Clamp(242 + sn), Clamp(248 + sn));       // warm-white field
                    }
                break;
            }
            case Tile.Koraal: // koraal — coral: salmon field with sparse brighter polyps
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int n = (int)((Hash(x, y, 262) - 0.5f) * 36);
                        bool bump = Hash(x, y, 261) > 0.9f;                       // sparse polyp crest
                        // Polyps halve the noise on red only. The noise n spans about ±18.
                        Px(i, x, y, Clamp((bump ? 245 : 232) + n / (bump ? 2 : 1)), Clamp((bump ? 150 : 118) + n), Clamp((bump ? 70 : 128) + n));
                    }
                break;
            case Tile.Saffier: // saffier — sapphire: diagonal-facet gem cells
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int qx = x >> 2, qy = y >> 2;                                      // per-cell jitter key
                        int jitter = (int)((Hash(qx, qy, 271) - 0.5f) * 44);
                        // n = 14 - x - y falls from +14 at the top left to -16 at the bottom
                        // right. jitter adds ±22 per 4×4 cell.
                        int n = 7 - x + (7 - y);
                        int val = jitter + n;                                              // diagonal facet stack
                        if ((x & 3) == 0 || (y & 3) == 0)                                  // faceted grout line
                            Px(i, x, y, Clamp(26 + (val / 2)), Clamp(72 + (val / 2)), Clamp(168 + (val / 2)));
                        else Px(i, x, y, Clamp(38 + val), Clamp(105 + val), Clamp(222 + val));      // diagonal facet colours
                        // Glints are written after the cell colour, replacing it on about 7
                        // percent of pixels, grout included.
                        if (Hash(x, y, 272) > 0.93f) Px(i, x, y, Clamp(200 + val), Clamp(220 + val), 255);  // glint
                    }
                break;
            case Tile.Appel: // appel — red apple with diagonal shading, stem and leaf at the top
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int jitter = (int)((Hash(x, y, 281) - 0.5f) * 18);                  // per-pixel jitter
                        // n runs from 22 at (0, 0) to -8 at (15, 15). Red takes half of it and
                        // green and blue a quarter.
                        int n = 12 - x + (10 - y);                                          // diagonal shading
                        int r = 196 + n / 2 + jitter, g = 36 + n / 4 + jitter, b = 44 + n / 4 + jitter;
                        if (x is 7 or 8 && y <= 1) { r = 110; g = 72; b = 34; }             // stem
                        if (x is 9 or 10 && y <= 1) { r = 70; g = 150; b = 60; }            // leaf
                        Px(i, x, y, Clamp(r), Clamp(g), Clamp(b));
                    }
                break;
            case Tile.Maan: // maan — full moon disc with craters, blue night sky and small stars
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int qx = (x << 1) - 15, qy = (y << 1) - 15;                         // integer point-in-disc (r2=11^2)
                        if (qx * qx + qy * qy <= 11 * 11)
                        {
                            int n = 7 - x + (7 - y);                                         // inside moon disc
                            if ((x == 5 && y == 6) || (x == 10 && y == 5) || (x == 9 && y == 10) || (x == 6 && y == 11))
                                Px(i, x, y, Clamp(198 + (int)(n / 2.0)), Clamp(192 + (int)(n / 2.0)), Clamp(158 + (int)(n / 3.0)));  // dark craters
                            else
                                Px(i, x, y, Clamp(238 + (int)(n / 2.0)), Clamp(232 + (int)(n / 2.0)), Clamp(196 + (int)(n / 3.0)));  // moon body
                        }
                        else
                        {
                            if (Hash(x, y, 292) > 0.9f) Px(i, x, y, 210, 212, 228);         // sparse white stars
                            else Px(i, x, y, Clamp(20 + y), Clamp(26 + y), Clamp(70 + y));  // clear blue night sky
                        }
                    }
                break;
            case Tile.Schaakbord: // schaakbord — zwart-wit: flat hard-edged checker squares
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int qsx = x >> 2, qsy = y >> 2;                                     // 4px quadrants
                        int c = (int)((Hash(x, y, 293) - 0.5f) * 12);
                        if (((qsx + qsy) & 1) == 0) Px(i, x, y, Clamp(236 + c), Clamp(236 + c), Clamp(239 + c));        // flat light square
                        else Px(i, x, y, Clamp(40 + c), Clamp(40 + c), Clamp(46 + c));        // flat near-black square
                    }
                break;
            case Tile.Mozaiek: // mozaiektegel — randomly coloured small tiles in mortar
                {
                    // Eight tile colours. Each 4×4 cell picks one by hash, and the modulo guards
                    // against a hash of exactly 1.
                    var tile = new[] { (220, 70, 80), (238, 150, 60), (244, 212, 70), (110, 196, 96), (96, 180, 220), (96, 140, 228), (168, 118, 210), (240, 150, 196) };
                    for (int y = 0; y < TileSize; y++)
                        for (int x = 0; x < TileSize; x++)
                        {
                            int qx = x & 3, qy = y & 3;
                            if (qx == 0 || qy == 0) { Px(i, x, y, 70, 66, 60); continue; }  // backing mortar
                            var (tr, tg, tb) = tile[(int)(Hash(x >> 2, y >> 2, 71) * tile.Length) % tile.Length];
                            int n = (int)((Hash(x, y, 72) - 0.5f) * 14);                     // per-pixel jitter
                            int bevel = (qx == 1 && qy == 1) ? 22 : 0;                       // top-left highlight
                            Px(i, x, y, Clamp(tr + n + bevel), Clamp(tg + n + bevel), Clamp(tb + n + bevel));
                        }
                    break;
                }
            case Tile.Koper: // koper — weathered copper plating: vertical stepped-relief panels
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int band = (int)((Hash(x, 0, 41) - 0.5f) * 22);              // per-column panel relief
                        int step = (int)(MathF.Sin(x * 0.3926991f) * 16);            // vertical buffing streaks
                        int n = (int)((Hash(x, y, 42) - 0.5f) * 9);                 // per-texel grain
                        int r = 190 + band + step + n, g = 116 + band / 2 + (step / 2) + n, b = 66 + band / 3 + n;  // copper: warm red-orange
                        if (Hash(x, y, 43) > 0.92f) { r = 84 + n; g = 150 + n; b = 120 + n; }   // verdigris pocket, sparse
                        Px(i, x, y, Clamp(r), Clamp(g), Clamp(b));
                    }
                break;
            case Tile.Graniet: // graniet — polished plates with crystalline glimmer
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int n = (int)((Hash(x, y, 51) - 0.5f) * 26);                 // fine plate-grain noise
                        int r = 176 + n, g = 150 + n, b = 150 + n;                    // warm grey base
                        float glitter = Hash(x, y, 52);
                        if (glitter > 0.9f) { r = 214 + n; g = 206 + n; b = 206 + n; }  // quartz glitter (rare)
                        else if (glitter < 0.07f) { r = 70 + n; g = 64 + n; b = 70 + n; }   // dark flake cluster (rare)
                        else r += (int)((Hash(x, y, 53) - 0.5f) * 18);          // slight plate variation
                        Px(i, x, y, Clamp(r), Clamp(g), Clamp(b));
                    }
                break;
            // ---------- Flowers ----------
            case Tile.FlowerRed: Flower(i, (228, 64, 72), (250, 210, 90)); break;
            case Tile.FlowerYellow: Flower(i, (244, 214, 70), (250, 250, 200)); break;
            case Tile.FlowerBlue: Flower(i, (96, 150, 230), (220, 230, 255)); break;
            case Tile.FlowerPink: Flower(i, (242, 150, 196), (255, 230, 245)); break;

            // ---------- Plants / decor sprites (16×16, MC-style pixel art) ----------
            case Tile.MushroomRed:
                // Glyphs: 'r' is the cap, 'W' the white spots and 'S' the stem. The leading space
                // on the fourth row is transparent, like '.'.
                Sprite(i, new[] {
                    "................", "................", "....rrrrrr......", " ..rWrrWrrWr....",
                    ".rWrrWrrWrrWr...", ".rrrrrrrrrrrr...", ".rrWrrWrrWrrr...", "..rrrrrrrrrr....",
                    "....SSSSSS......", "....SSSSSS......", "....SSSSSS......", "....SSSSSS......",
                    "....SSSSSS......", "...SSSSSSSS.....", "................", "................" },
                    new() { ['r'] = (214, 56, 56), ['W'] = (245, 245, 245), ['S'] = (232, 224, 196) });
                break;
            case Tile.TallGrass:
                // Single-colour blades from alternating glyphs, with the last two rows empty.
                Sprite(i, new[] {
                    "................", "................", "......g...g.....", ".....g.g.g.g....",
                    "....g..g.g..g...", "....g.g...g.g...", "...g.g.g.g.g.g..", "...g.g.g.g.g.g..",
                    "..g.g.g.g.g.g.g.", "..g.g.g.g.g.g.g.", ".g.g.g.g.g.g.g.g", ".g.g.g.g.g.g.g.g",
                    "g.g.g.g.g.g.g.g.", "g..g..g..g..g...", "................", "................" },
                    new() { ['g'] = (96, 176, 72) });
                break;
            case Tile.Sapling:
                // 'g' and 'G' are the two leaf shades and 't' is the trunk.
                Sprite(i, new[] {
                    "................", "......ggg.......", ".....ggggg......", "....ggGGGgg.....",
                    "....ggGGGgg.....", ".....ggggg......", "......ggg.......", ".......t........",
                    ".......t........", ".......t........", ".......t........", ".......t........",
                    "......ttt.......", "................", "................", "................" },
                    new() { ['g'] = (74, 168, 74), ['G'] = (54, 140, 54), ['t'] = (120, 84, 52) });
                break;
            case Tile.Lollipop:
                // Swirled candy head on a white stick, with seven palette entries.
                Sprite(i, new[] {
                    "................", "....rryybb......", "...r..gg..b.....", "..r.ooWWoo.b....",
                    "..y.WppppW.y....", "..b.opppgo.r....", "..g.WggggW.y....", "...y.oooo.b.....",
                    "....bggyr.......", ".......W........", ".......W........", ".......W........",
                    ".......W........", ".......W........", "................", "................" },
                    new() { ['r'] = (228, 70, 80), ['y'] = (244, 214, 80), ['b'] = (96, 150, 230), ['g'] = (110, 196, 96), ['o'] = (232, 150, 64), ['p'] = (240, 150, 196), ['W'] = (250, 250, 250) });
                break;

            case Tile.CandyCane: // Candy cane: white shaft with red stripes, hook at top
                Sprite(i, new[] { "....WWWW........", "...WrrrrW.......", "..Wrr..rrW......", "..Wr....rW......",
                "..WWr...WW......", "..Wrr...........", "..WWr...........", "..rWW...........",
                "..rrW...........", "..Wrr...........", "..WWr...........", "..rWW...........",
                "..rrW...........", "..Wrr...........", "..WWr...........", "................" }, new() { ['W'] = (248, 248, 250), ['r'] = (224, 62, 74) });
                break;

            case Tile.Star: // Golden star on a 16×16 grid
                Sprite(i, new[] {
                    ".......YY.......", ".......YY.......", "......YYYY......", "......YYYY......",
                    ".YYYYYYYYYYYYYY.", "..YYYYYYYYYYYY..", "...YYYYYYYYYY...", "...YYYYYYYYYY...",
                    "..YYYYYYYYYYYY..", "..YYYYY..YYYYY..", ".YYYY......YYYY.", ".YYY........YYY.",
                    ".YY..........YY.", ".Y............Y.", "................", "................" },
                    new() { ['Y'] = (252, 224, 90) });
                break;

            case Tile.Unicorn: // White unicorn with rainbow mane and golden horn
                // The sixth row starts with a space, which Sprite treats as transparent.
                Sprite(i, new[] {
                    "...........G....",
                    "..........G.....",
                    "....rr...G......",
                    "...rooy.GG......",
                    "..roygbWWWW.....",
                    " roygbcWWWWW....",
                    "WWWWk.WWWWWWb...",
                    "WWWWWWWWWWWWvv..",
                    ".WWWWWWWWWWWWcv.",
                    ".WWWWWWWWWWWWgv.",
                    ".WWWWWWWWWWWWyv.",
                    ".W.W.W.W.W.WWov.",
                    ".W.W.W.W.W.W.rv.",
                    ".W.W.W.W.W.W....",
                    ".P.P.P.P.P.P....",
                    "................"
                }, new()
                {
                    ['W'] = (250, 250, 252), ['P'] = (240, 150, 196),
                    ['G'] = (250, 210, 90), ['k'] = (40, 40, 48),
                    ['r'] = (228, 70, 80), ['o'] = (232, 150, 64), ['y'] = (244, 214, 80),
                    ['g'] = (110, 196, 96), ['b'] = (96, 150, 230), ['c'] = (120, 210, 224), ['v'] = (178, 120, 210)
                });
                break;

            case Tile.Balloon: // Blue balloon with string
                Sprite(i, new[] {
                    ".....bbbb.......", "...bbBBBBbb.....", "..bBBBBBBBBb....", "..bBBBBBBBBb....",
                    "..bBBBBBBBBb....", "..bBBBBBBBBb....", "...bBBBBBBb.....", "....bBBBBb......",
                    "......bb........", ".......w........", "......w.........", ".......w........",
                    "......w.........", ".......w........", "......w.........", "................" },
                    new() { ['b'] = (96, 150, 230), ['B'] = (140, 190, 250), ['w'] = (220, 220, 220) });
                break;

            case Tile.BalloonRed: // Red balloon
                // Same glyph map as the blue balloon, with different colours for 'b' and 'B'.
                Sprite(i, new[] {
                    ".....bbbb.......", "...bbBBBBbb.....", "..bBBBBBBBBb....", "..bBBBBBBBBb....",
                    "..bBBBBBBBBb....", "..bBBBBBBBBb....", "...bBBBBBBb.....", "....bBBBBb......",
                    "......bb........", ".......w........", "......w.........", ".......w........",
                    "......w.........", ".......w........", "......w.........", "................" },
                    new() { ['b'] = (196, 40, 52), ['B'] = (238, 72, 84), ['w'] = (220, 220, 220) });
                break;

            case Tile.BalloonYellow: // Yellow balloon
                Sprite(i, new[] {
                    ".....bbbb.......", "...bbBBBBbb.....", "..bBBBBBBBBb....", "..bBBBBBBBBb....",
                    "..bBBBBBBBBb....", "..bBBBBBBBBb....", "...bBBBBBBb.....", "....bBBBBb......",
                    "......bb........", ".......w........", "......w.........", ".......w........",
                    "......w.........", ".......w........", "......w.........", "................" },
                    new() { ['b'] = (214, 164, 28), ['B'] = (248, 206, 56), ['w'] = (220, 220, 220) });
                break;

            case Tile.ButterflyBush: // Green shrub with pink and blue butterflies
                Sprite(i, new[] {
                    "................", "...P.......b....", "..PkP.....bkb...", "...P.......b....",
                    "................", "....gggggg......", "...gggGggggg....", "..ggGgggggGgg...",
                    "..gggggggggg....", "...gggggggg.....", "....gg..gg......", "....g....g......",
                    "....g....g......", "...gg....gg.....", "................", "................" },
                    new() { ['g'] = (80, 164, 72), ['G'] = (60, 140, 56), ['P'] = (240, 150, 196), ['b'] = (96, 150, 230), ['k'] = (40, 40, 48) });
                break;

            case Tile.Sign: // Wooden sign post
                // The fourth row is only 15 characters long. Sprite pads it with '.', so its last
                // column stays transparent.
                Sprite(i, new[] {
                    "................", "..bbbbbbbbbb....", ".bBBBBBBBBBBb...", ".bB.tttt.tBb...",
                    ".bBtttttttBBb...", ".bB.tt.ttt.Bb...", ".bBtttt.ttBBb...", ".bBBBBBBBBBBb...",
                    ".bbbbbbbbbbbb...", "......bb........", "......bb........", "......bb........",
                    "......bb........", "......bb........", "......bb........", "................" },
                    new() { ['b'] = (120, 84, 52), ['B'] = (170, 128, 84), ['t'] = (70, 48, 28) });
                break;

            case Tile.Bunny:
                // 'p' marks the inner ears and 'k' the single eye.
                Sprite(i, new[]
                {
                    // ears
                    "................",
                    "....WW..........",
                    "...WppW.........",
                    "...WppW.........",
                    "...WppW.........",
                    "...WWWW.........",
                    // head and body
                    "..WWWWWW........",
                    ".WWWWWWWW.......",
                    ".WWkWWWWW.......",
                    ".WWWWWWWWW......",
                    ".WWWWWWWWW......",
                    ".WWWWWWWWW......",
                    ".WWWWWWWW.......",
                    "..WW..WW........",
                    "..WW..WW........",
                    "................"
                }, new()
                {
                    ['W'] = (246, 246, 250), ['p'] = (240, 168, 200),
                    ['k'] = (40, 40, 48)
                });
                break;

            case Tile.Cat:
                Sprite(i, new[]
                {
                    // ears top
                    "................",
                    "..o....o........",
                    ".ooo..ooo.......",
                    ".oooooooo.......",
                    ".okooooko.......",
                    ".oooppooo.......",
                    ".oooooooo.......",
                    "..oooooo...o....",
                    "..oooooo..oo....",
                    "..oooooo.oo.....",
                    "..oooooooo......",
                    "..oooooooo......",
                    "..oo..oo........",
                    "..oo..oo........",
                    "................",
                    "................"
                }, new()
                {
                    ['o'] = (234, 152, 66), ['k'] = (40, 40, 48),
                    ['p'] = (230, 120, 140)
                });
                break;

            case Tile.Puppy:
                Sprite(i, new[]
                {
                    "................",
                    "..b.....b.......",
                    ".bbb...bbb......",
                    ".bbbbbbbbb......",
                    ".bbBbbbBbb......",
                    ".bbbbppbbb......",
                    ".bbbbbbbbb......",
                    "..bbbbbbb.......",
                    ".bbbbbbbbb......",
                    ".bbbbbbbbbb.....",
                    ".bbbbbbbbb......",
                    ".bbbbbbbbb......",
                    ".bb..bb.bb......",
                    ".bb..bb.........",
                    "................",
                    "................"
                }, new()
                {
                    ['b'] = (154, 104, 62), ['B'] = (40, 40, 48),
                    ['p'] = (60, 40, 30)
                });
                break;

            case Tile.Penguin:
                // 'o' and 'K' map to the same orange, so the beak and feet share one colour.
                Sprite(i, new[]
                {
                    ".....kkkk.......",
                    "....kkkkkk......",
                    "....kkWWkk......",
                    "....kWkWkk......",
                    "....kkooKk......",
                    "...kkWWWWkk.....",
                    "...kWWWWWWk.....",
                    "...kWWWWWWk.....",
                    "...kWWWWWWk.....",
                    "...kWWWWWWk.....",
                    "...kkWWWWkk.....",
                    "....kWWWWk......",
                    "....kWWWWk......",
                    "....oo..oo......",
                    "................",
                    "................"
                }, new()
                {
                    ['k'] = (44, 44, 52), ['W'] = (246, 246, 250),
                    ['o'] = (242, 152, 42), ['K'] = (242, 152, 42)
                });
                break;

            case Tile.Snowman:
                // 's' marks the stick arms, and the two 'k' pixels in the body are buttons.
                Sprite(i, new[]
                {
                    // hat and head
                    ".....kkk........",
                    ".....kkk........",
                    "....WWWWW.......",
                    "...WWkWkWW......",
                    "...WWWoWWW......",
                    "...WWWWWWW......",
                    "....WWWWW.......",
                    // stick arms
                    "s...WWWWW....s..",
                    ".sssWWWWWsss....",
                    // body
                    "...WWWWWWW......",
                    "..WWWWWWWWW.....",
                    "..WWWkWWkWW.....",
                    "..WWWWWWWWW.....",
                    "..WWWWWWWWW.....",
                    "...WWWWWWW......",
                    "................"
                }, new()
                {
                    ['W'] = (246, 249, 253), ['k'] = (40, 40, 48),
                    ['o'] = (242, 152, 42), ['s'] = (120, 84, 52)
                });
                break;

            case Tile.Bird:
                Sprite(i, new[]
                {
                    "................",
                    "................",
                    ".......bbb......",
                    "......bbbbb.....",
                    ".....bbBbbb.....",
                    "...yybbbbbb.....",
                    ".....bbbbbbb....",
                    ".....bbbbbbb....",
                    "......bbbbb.....",
                    ".......bbb......",
                    "......b...b.....",
                    "......b...b.....",
                    "................",
                    "................",
                    "................",
                    "................"
                }, new()
                {
                    ['b'] = (82, 142, 226), ['B'] = (28, 28, 40),
                    ['y'] = (242, 200, 70)
                });
                break;

            case Tile.TeddyBear:
                Sprite(i, new[]
                {
                    "................",
                    "..rr....rr......",
                    ".rrrr..rrrr.....",
                    ".rrrrrrrrrr.....",
                    ".rrBrrrrBrr.....",
                    ".rrrrMMrrrr.....",
                    ".rrrMMMMrrr.....",
                    ".rrrrMMrrrr.....",
                    "..rrrrrrrr......",
                    ".rrrrrrrrrr.....",
                    "rrrrrrrrrrrr....",
                    "rrrrrrrrrrrr....",
                    "rrrrrrrrrrrr....",
                    ".rrr....rrr.....",
                    ".rrr....rrr.....",
                    "................"
                }, new()
                {
                    ['r'] = (152, 102, 62), ['B'] = (40, 40, 48),
                    ['M'] = (212, 182, 142)
                });
                break;

            case Tile.WerkbankTop: // Workbench top with tools
                // Noisy wood base for the workbench top.
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int v = (int)((Hash(x, y, 51) - 0.5f) * 14);
                        Px(i, x, y, 178 + v, 138 + v, 90 + v);
                    }
                // A two-pixel dark cross on rows and columns 7 and 8 divides the top into four
                // panels. The tool pixels are drawn after it.
                for (int k = 0; k < TileSize; k++) { Px(i, k, 7, 90, 60, 30); Px(i, k, 8, 90, 60, 30); Px(i, 7, k, 90, 60, 30); Px(i, 8, k, 90, 60, 30); }
                // hammer icon
                Px(i, 2, 12, 200, 200, 200); Px(i, 3, 12, 200, 200, 200); Px(i, 4, 12, 200, 200, 200);
                Px(i, 3, 13, 120, 84, 52); Px(i, 3, 14, 120, 84, 52);
                // wrench icon
                Px(i, 12, 3, 220, 200, 80); Px(i, 12, 4, 200, 180, 60);
                break;

            case Tile.WerkbankSide:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Rows 4, 9 and 14 are dark grooves; other rows get ±7 noise.
                        int v = (y % 5 == 4) ? -40 : (int)((Hash(x, y, 52) - 0.5f) * 14);
                        Px(i, x, y, 178 + v, 138 + v, 90 + v);
                    }
                // corner marks
                Px(i, 0, 0, 90, 60, 30); Px(i, 1, 0, 90, 60, 30); Px(i, 15, 0, 90, 60, 30); Px(i, 14, 0, 90, 60, 30);
                Px(i, 0, 15, 90, 60, 30); Px(i, 1, 15, 90, 60, 30); Px(i, 15, 15, 90, 60, 30); Px(i, 14, 15, 90, 60, 30);
                Px(i, 7, 7, 220, 200, 80); Px(i, 8, 7, 220, 200, 80); Px(i, 7, 8, 220, 200, 80); Px(i, 8, 8, 220, 200, 80);
                break;

            case Tile.KistTop: // Wooden crate top
                // Crate top: noisy wood, a dark two-row plank across rows 7 and 8, and nails at
                // columns 0, 4, 8 and 12 on that plank.
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int v = (int)((Hash(x, y, 53) - 0.5f) * 14);
                        Px(i, x, y, 168 + v, 122 + v, 76 + v);
                    }
                // cross plank
                for (int k = 0; k < TileSize; k++) { Px(i, k, 7, 70, 56, 36); Px(i, k, 8, 70, 56, 36); }
                // nails
                for (int k = 0; k < TileSize; k += 4) { Px(i, k, 7, 220, 200, 80); Px(i, k, 8, 220, 200, 80); }
                break;

            case Tile.KistSide:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Rows 5 and 11 are darker seams. Bands go on rows 3 and 12, each with a
                        // nail one pixel in from both ends.
                        int v = (y % 6 == 5) ? -30 : (int)((Hash(x, y, 54) - 0.5f) * 14);
                        Px(i, x, y, 168 + v, 122 + v, 76 + v);
                    }
                // wooden bands
                for (int k = 0; k < TileSize; k++) { Px(i, k, 3, 70, 56, 36); Px(i, k, 12, 70, 56, 36); }
                Px(i, 1, 3, 220, 200, 80); Px(i, 14, 3, 220, 200, 80); Px(i, 1, 12, 220, 200, 80); Px(i, 14, 12, 220, 200, 80);
                break;

            // ---------- BOM tiles ----------
            case Tile.BomTile: // Gewone BOM-tegel
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Dark, noisy red base. The three letter glyphs are each 3×3, covering
                        // columns 3-5, 7-9 and 11-13 on rows 6-8.
                        int v = (int)((Hash(x, y, 60) - 0.5f) * 12);
                        Px(i, x, y, 60 + v, 30 + v, 30 + v);
                    }
                // "BOM" letters
                foreach (var (px, py) in new[] { (3, 6), (3, 7), (3, 8), (4, 6), (4, 8), (5, 6), (5, 7), (5, 8) })
                    Px(i, px, py, 240, 230, 220);
                foreach (var (px, py) in new[] { (7, 6), (7, 7), (7, 8), (8, 6), (8, 8), (9, 6), (9, 7), (9, 8) })
                    Px(i, px, py, 240, 230, 220);
                foreach (var (px, py) in new[] { (11, 6), (11, 7), (11, 8), (12, 6), (13, 6), (13, 7), (13, 8), (12, 8) })
                    Px(i, px, py, 240, 230, 220);
                // fuse
                Px(i, 7, 1, 200, 160, 80); Px(i, 8, 1, 200, 160, 80); Px(i, 7, 2, 200, 160, 80); Px(i, 8, 2, 200, 160, 80);
                break;

            case Tile.BomBrandendTile: // Burning BOM tile
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Same letter layout as BomTile, in a brighter tone on a redder base, plus
                        // flame pixels on the fuse and sparks on rows 0 and 1.
                        int v = (int)((Hash(x, y, 61) - 0.5f) * 12);
                        Px(i, x, y, 80 + v, 40 + v, 40 + v);
                    }
                foreach (var (px, py) in new[] { (3, 6), (3, 7), (3, 8), (4, 6), (4, 8), (5, 6), (5, 7), (5, 8) })
                    Px(i, px, py, 250, 240, 200);
                foreach (var (px, py) in new[] { (7, 6), (7, 7), (7, 8), (8, 6), (8, 8), (9, 6), (9, 7), (9, 8) })
                    Px(i, px, py, 250, 240, 200);
                foreach (var (px, py) in new[] { (11, 6), (11, 7), (11, 8), (12, 6), (13, 6), (13, 7), (13, 8), (12, 8) })
                    Px(i, px, py, 250, 240, 200);
                // burning fuse with flame
                Px(i, 7, 0, 240, 60, 20); Px(i, 8, 0, 250, 200, 60);
                Px(i, 7, 1, 250, 200, 60); Px(i, 8, 1, 240, 100, 40);
                Px(i, 7, 2, 220, 80, 30); Px(i, 8, 2, 230, 110, 40);
                // sparks
                Px(i, 5, 0, 255, 220, 80); Px(i, 10, 0, 255, 220, 80); Px(i, 11, 1, 255, 220, 80);
                break;

            // ---------- Electronics & utilities ----------
            case Tile.SchakelaarTile: // Switch - off
                // The knob is every pixel within 1.6 of (4.5, 7.5): a 12-pixel disc made of the
                // centre 2×2 block plus two pixels on each side. The LED is on the right.
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int v = (int)((Hash(x, y, 62) - 0.5f) * 12);
                        Px(i, x, y, 100 + v, 70 + v, 50 + v);
                    }
                // Switch knob (dark) in left position
                for (int y = 6; y <= 9; y++)
                    for (int x = 3; x <= 6; x++)
                        if (MathF.Sqrt((x - 4.5f) * (x - 4.5f) + (y - 7.5f) * (y - 7.5f)) < 1.6f)
                            Px(i, x, y, 50, 50, 60);
                // Red LED indicator
                Px(i, 11, 7, 180, 30, 30); Px(i, 12, 7, 180, 30, 30);
                Px(i, 11, 8, 180, 30, 30); Px(i, 12, 8, 180, 30, 30);
                break;

            case Tile.SchakelaarAanTile: // Switch - on
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        // Mirror of the off tile: the knob is around (10.5, 7.5), the green LED is
                        // on the left, and two glow pixels sit at the top and bottom.
                        int v = (int)((Hash(x, y, 63) - 0.5f) * 12);
                        Px(i, x, y, 110 + v, 80 + v, 60 + v);
                    }
                // Switch knob (dark) in right position
                for (int y = 6; y <= 9; y++)
                    for (int x = 9; x <= 12; x++)
                        if (MathF.Sqrt((x - 10.5f) * (x - 10.5f) + (y - 7.5f) * (y - 7.5f)) < 1.6f)
                            Px(i, x, y, 50, 50, 60);
                // Green LED indicator
                Px(i, 3, 7, 60, 220, 80); Px(i, 4, 7, 60, 220, 80);
                Px(i, 3, 8, 60, 220, 80); Px(i, 4, 8, 60, 220, 80);
                // Power glow
                Px(i, 8, 2, 255, 255, 200); Px(i, 8, 13, 255, 255, 200);
                break;

            case Tile.LampTile: // Lamp off
                Fill(i, 60, 50, 40);
                // Bulb disc of radius 4 around (7.5, 7), drawn only within the loop's box.
                for (int y = 3; y < 11; y++)
                    for (int x = 4; x < 12; x++)
                        if (MathF.Sqrt((x - 7.5f) * (x - 7.5f) + (y - 7f) * (y - 7f)) < 4f)
                            Px(i, x, y, 120, 110, 90);
                // Stand
                for (int y = 12; y < 15; y++)
                    for (int x = 5; x < 11; x++)
                        Px(i, x, y, 90, 80, 60);
                break;

            case Tile.LampAanTile: // Lamp on (glowing)
                Fill(i, 100, 80, 50);
                for (int y = 2; y < 12; y++)
                    for (int x = 3; x < 13; x++)
                    {
                        // Colour falls with radius. At rd 4.9, blue is (int)(160 - 117.6) = 42, so
                        // the edge turns orange-yellow.
                        float rd = MathF.Sqrt((x - 7.5f) * (x - 7.5f) + (y - 7f) * (y - 7f));
                        if (rd < 5f)
                            Px(i, x, y, (int)(255 - rd * 12), (int)(240 - rd * 18), (int)(160 - rd * 24));
                    }
                // Stand
                for (int y = 12; y < 15; y++)
                    for (int x = 5; x < 11; x++)
                        Px(i, x, y, 200, 180, 120);
                // Light rays
                Px(i, 7, 0, 255, 255, 200);
                Px(i, 1, 6, 255, 255, 200);
                Px(i, 14, 6, 255, 255, 200);
                break;

            case Tile.DrukplaatTile: // Pressure plate (up)
                Fill(i, 90, 80, 70);
                for (int y = 1; y < 15; y++)
                    for (int x = 1; x < 15; x++)
                        Px(i, x, y, 130, 120, 100);
                // X mark along both diagonals for k = 5..10, drawing (k, k) and (k, 15 - k).
                for (int k = 5; k < 11; k++) { Px(i, k, k, 200, 180, 80); Px(i, k, 15 - k, 200, 180, 80); }
                break;

            case Tile.BandNoordTile: // Direction belt - North
                Fill(i, 60, 60, 60);
                // The four belt tiles share this background: a 60-grey border and an inner field
                // where red drops by 10 whenever (x + y) % 3 == 0, which makes a faint diagonal
                // hatch. Only the arrow pixels differ.
                for (int y = 1; y < 15; y++)
                    for (int x = 1; x < 15; x++)
                        Px(i, x, y, 80 + ((x + y) % 3 == 0 ? -10 : 0), 80, 80);
                // Arrow pointing up
                foreach (var (px, py) in new[] { (7, 2), (8, 2), (7, 3), (8, 3), (7, 4), (8, 4), (7, 5), (8, 5), (7, 6), (8, 6),
                                                  (7, 7), (8, 7), (7, 8), (8, 8), (7, 9), (8, 9), (7, 10), (8, 10), (7, 11), (8, 11),
                                                  (6, 3), (9, 3), (5, 4), (10, 4), (4, 5), (11, 5), (3, 6), (12, 6) })
                    Px(i, px, py, 240, 240, 100);
                break;

            case Tile.BandOostTile: // Direction belt - East
                Fill(i, 60, 60, 60);
                for (int y = 1; y < 15; y++)
                    for (int x = 1; x < 15; x++)
                        Px(i, x, y, 80 + ((x + y) % 3 == 0 ? -10 : 0), 80, 80);
                // Arrow pointing right
                foreach (var (px, py) in new[] { (4, 7), (4, 8), (5, 7), (5, 8), (6, 7), (6, 8), (7, 7), (7, 8),
                                                  (8, 7), (8, 8), (9, 7), (9, 8), (10, 7), (10, 8), (11, 7), (11, 8),
                                                  (12, 7), (12, 8), (13, 7), (13, 8),
                                                  (11, 5), (11, 10), (10, 4), (10, 11), (9, 3), (9, 12), (8, 2), (8, 13) })
                    Px(i, px, py, 240, 240, 100);
                break;

            case Tile.BandZuidTile: // Direction belt - South
                Fill(i, 60, 60, 60);
                for (int y = 1; y < 15; y++)
                    for (int x = 1; x < 15; x++)
                        Px(i, x, y, 80 + ((x + y) % 3 == 0 ? -10 : 0), 80, 80);
                // Arrow pointing down
                foreach (var (px, py) in new[] { (7, 13), (8, 13), (7, 12), (8, 12), (7, 11), (8, 11), (7, 10), (8, 10),
                                                  (7, 9), (8, 9), (7, 8), (8, 8), (7, 7), (8, 7), (7, 6), (8, 6), (7, 5), (8, 5), (7, 4), (8, 4),
                                                  (6, 12), (9, 12), (5, 11), (10, 11), (4, 10), (11, 10), (3, 9), (12, 9) })
                    Px(i, px, py, 240, 240, 100);
                break;

            case Tile.BandWestTile: // Direction belt - West
                Fill(i, 60, 60, 60);
                for (int y = 1; y < 15; y++)
                    for (int x = 1; x < 15; x++)
                        Px(i, x, y, 80 + ((x + y) % 3 == 0 ? -10 : 0), 80, 80);
                // Arrow pointing left
                foreach (var (px, py) in new[] { (12, 7), (12, 8), (11, 7), (11, 8), (10, 7), (10, 8), (9, 7), (9, 8),
                                                  (8, 7), (8, 8), (7, 7), (7, 8), (6, 7), (6, 8), (5, 7), (5, 8),
                                                  (4, 7), (4, 8), (3, 7), (3, 8), (2, 7), (2, 8),
                                                  (5, 5), (5, 10), (6, 4), (6, 11), (7, 3), (7, 12) })
                    Px(i, px, py, 240, 240, 100);
                break;

            case Tile.VentilatorTopTile: // Fan top
                Fill(i, 70, 80, 100);
                for (int y = 1; y < 15; y++)
                    for (int x = 1; x < 15; x++)
                    {
                        // Grid lines where x or y is a multiple of 4 inside the border. The hub
                        // cross is drawn over them.
                        bool blade = (x % 4 == 0 || y % 4 == 0);
                        Px(i, x, y, blade ? 40 : 110, blade ? 50 : 130, blade ? 60 : 160);
                    }
                // Hub
                for (int x = 4; x < 12; x++) { Px(i, x, 7, 100, 220, 240); Px(i, x, 8, 100, 220, 240); Px(i, 7, x, 100, 220, 240); Px(i, 8, x, 100, 220, 240); }
                Px(i, 3, 3, 240, 240, 200); Px(i, 12, 3, 240, 240, 200); Px(i, 3, 12, 240, 240, 200); Px(i, 12, 12, 240, 240, 200);
                break;

            case Tile.VentilatorSideTile: // Fan side
                Fill(i, 80, 90, 110);
                for (int y = 1; y < 15; y++)
                    for (int x = 1; x < 15; x++)
                        Px(i, x, y, 110, 130, 160);
                // Vents are 2×2 dark squares at x = 2, 6 and 10 and y = 3, 8 and 13.
                for (int x = 2; x < 14; x += 4)
                    for (int y = 3; y < 14; y += 5)
                    {
                        Px(i, x, y, 40, 60, 80); Px(i, x + 1, y, 40, 60, 80);
                        Px(i, x, y + 1, 40, 60, 80); Px(i, x + 1, y + 1, 40, 60, 80);
                    }
                break;

            case Tile.SpringpadTile: // Trampoline
                Fill(i, 60, 30, 80);
                for (int y = 1; y < 15; y++)
                    for (int x = 1; x < 15; x++)
                    {
                        // Pink field with a faint diagonal hatch, then the jump icon in light
                        // pixels and four dark corner marks.
                        int v = (x + y) % 3 == 0 ? -8 : 0;
                        Px(i, x, y, 220 + v, 90 + v, 200 + v);
                    }
                // Jump icon
                foreach (var (px, py) in new[] { (4, 8), (5, 7), (6, 6), (7, 5), (8, 5), (9, 6), (10, 7), (11, 8),
                                                  (4, 8), (5, 9), (6, 10), (7, 11), (8, 11), (9, 10), (10, 9), (11, 8),
                                                  (6, 4), (7, 4), (8, 4), (9, 4), (6, 12), (7, 12), (8, 12), (9, 12) })
                    Px(i, px, py, 255, 255, 230);
                Px(i, 2, 2, 100, 60, 30); Px(i, 13, 2, 100, 60, 30); Px(i, 2, 13, 100, 60, 30); Px(i, 13, 13, 100, 60, 30);
                break;

            case Tile.NotepadCTile: // Red note
                // Darker border, lighter page, a two-row white header on rows 3 and 4, and then a
                // letter drawn pixel by pixel.
                Fill(i, 220, 60, 70);
                for (int y = 2; y < 14; y++)
                    for (int x = 2; x < 14; x++)
                        Px(i, x, y, 240, 80, 90);
                for (int x = 3; x < 13; x++) { Px(i, x, 3, 250, 250, 250); Px(i, x, 4, 250, 250, 250); }
                foreach (var (px, py) in new[] { (6, 7), (7, 7), (8, 7), (9, 7), (5, 8), (5, 9), (5, 10), (5, 11),
                                                  (6, 12), (7, 12), (8, 12), (9, 12) })
                    Px(i, px, py, 255, 255, 255);
                break;

            case Tile.NotepadETile: // Yellow note
                Fill(i, 230, 200, 60);
                for (int y = 2; y < 14; y++)
                    for (int x = 2; x < 14; x++)
                        Px(i, x, y, 250, 220, 70);
                for (int x = 3; x < 13; x++) { Px(i, x, 3, 250, 250, 250); Px(i, x, 4, 250, 250, 250); }
                foreach (var (px, py) in new[] { (5, 7), (5, 8), (5, 9), (5, 10), (5, 11), (5, 12),
                                                  (6, 7), (7, 7), (8, 7), (9, 7), (6, 9), (7, 9), (8, 9),
                                                  (6, 12), (7, 12), (8, 12), (9, 12) })
                    Px(i, px, py, 60, 40, 20);
                break;

            case Tile.NotepadGTile: // Blue note
                Fill(i, 60, 120, 220);
                for (int y = 2; y < 14; y++)
                    for (int x = 2; x < 14; x++)
                        Px(i, x, y, 80, 140, 240);
                for (int x = 3; x < 13; x++) { Px(i, x, 3, 250, 250, 250); Px(i, x, 4, 250, 250, 250); }
                foreach (var (px, py) in new[] { (6, 7), (7, 7), (8, 7), (9, 7), (5, 8), (5, 9), (5, 10), (5, 11),
                                                  (6, 12), (7, 12), (8, 12), (9, 12), (9, 11), (9, 10), (8, 10) })
                    Px(i, px, py, 255, 255, 255);
                break;

            case Tile.DrukplaatIngedruktTile: // Pressure plate (depressed)
                Fill(i, 70, 60, 50);
                for (int y = 1; y < 15; y++)
                    for (int x = 1; x < 15; x++)
                        Px(i, x, y, 100, 90, 70);
                for (int k = 5; k < 11; k++) { Px(i, k, k, 60, 220, 80); Px(i, k, 15 - k, 60, 220, 80); }
                Px(i, 7, 7, 255, 255, 200); Px(i, 8, 8, 255, 255, 200);
                break;

            // ---------- Kist voorkant ----------
            case Tile.KistFront:
                // Same side pattern as KistSide with its own salt. A gold lock sits at the centre
                // with a dark keyhole under it on row 9.
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        int v = (y % 6 == 5) ? -30 : (int)((Hash(x, y, 55) - 0.5f) * 14);
                        Px(i, x, y, 168 + v, 122 + v, 76 + v);
                    }
                for (int k = 0; k < TileSize; k++) { Px(i, k, 3, 70, 56, 36); Px(i, k, 12, 70, 56, 36); }
                Px(i, 7, 7, 220, 200, 80); Px(i, 8, 7, 220, 200, 80); Px(i, 7, 8, 220, 200, 80); Px(i, 8, 8, 220, 200, 80);
                Px(i, 6, 8, 220, 200, 80); Px(i, 9, 8, 220, 200, 80); Px(i, 7, 9, 30, 20, 10); Px(i, 8, 9, 30, 20, 10);
                break;

            // Crack tiles are transparent overlays. The stage decides how many branches are drawn,
            // how long they are, and how much extra detail is added.
            case Tile.CrackStage1: CrackTile(i, 1); break;
            case Tile.CrackStage2: CrackTile(i, 2); break;
            case Tile.CrackStage3: CrackTile(i, 3); break;
            case Tile.CrackStage4: CrackTile(i, 4); break;

            case Tile.SkyZenith: // soft purple dome fragment, strongest at the centre and
                // transparent at the edges
                Fill(i, 0, 0, 0, 0);
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        float dx = (x - 7.5f) / 7.5f, dy = (y - 7.5f) / 7.5f;
                        float d = MathF.Sqrt(dx * dx + dy * dy);     // 0 at center, ~1 at corners
                        float a = MathF.Max(0f, 1f - d);             // falls off to the rim
                        // The power of 1.3 lowers mid values: halfway (a = 0.5) becomes about
                        // 0.41, giving alpha (int)(0.41 * 235) = 95.
                        a = MathF.Pow(a, 1.3f);                      // soft gradient curve
                        // Pixels with a of 0.01 or less keep the transparent fill.
                        if (a > 0.01f) Px(i, x, y, 92, 70, 155, (int)(a * 235));
                    }
                break;

            // The mast is on column 6, rows 1-11. The sail on row y spans columns 7 to 4 + y, from
            // one pixel on row 3 to eight on row 10. There are two hull rows, the lower one a
            // pixel shorter on each side.
            case Tile.Sailboat: // a tiny sail on a mast, with a red pennant and a wooden hull
                Fill(i, 0, 0, 0, 0);                                  // transparent background
                // mast
                for (int y = 1; y <= 11; y++) Px(i, 6, y, 96, 64, 38);
                // red pennant at the top
                Px(i, 7, 1, 220, 60, 60); Px(i, 8, 1, 220, 60, 60);
                // sail — a widening triangle from the mast
                for (int y = 3; y <= 10; y++)
                    for (int x = 7; x <= 7 + (y - 3) && x <= 14; x++) Px(i, x, y, 246, 246, 250);
                // hull — a shallow wooden dinghy
                for (int x = 2; x <= 13; x++) Px(i, x, 12, 120, 76, 44);
                for (int x = 3; x <= 12; x++) Px(i, x, 13, 100, 62, 36);
                break;

            case Tile.Moon: // a full moon disc on a transparent tile
                Fill(i, 0, 0, 0, 0);                                  // transparent background
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                    {
                        float dx = (x - 7.5f) / 7f, dy = (y - 7.5f) / 7f;
                        // d is distance scaled by 7, so 1.08 is about 7.6 pixels. From 0.92 to
                        // 1.08 alpha ramps down; d = 1.0 gives (0.08 / 0.16) * 255 = 127.
                        float d = MathF.Sqrt(dx * dx + dy * dy);
                        if (d > 1.08f) continue;                      // transparent outside the disc
                        int a = d < 0.92f ? 255 : (int)(((1.08f - d) / 0.16f) * 255); // soft anti-aliased edge
                        int r = 238, gg = 240, bb = 228;               // cool moon white
                        if ((x == 5 && y == 6) || (x == 6 && y == 6) || (x == 5 && y == 7) ||
                            (x == 10 && y == 9) || (x == 9 && y == 4) || (x == 10 && y == 4) ||
                            (x == 7 && y == 11)) { r = 214; gg = 218; bb = 204; } // crater shading
                        Px(i, x, y, r, gg, bb, a);
                    }
                break;

            // ---------- Brick block colours — solid fills ----------
            case Tile.BrickLightPurple:
                // Solid opaque fills. In editions that use brick parts, PaintBrickPalette may
                // overwrite these cells afterwards.
                Fill(i, 255, 158, 205, 255);
                break;
            case Tile.BrickMediumLavender:
                Fill(i, 160, 110, 185, 255);
                break;
            case Tile.BrickMediumAzure:
                Fill(i, 104, 195, 226, 255);
                break;
            case Tile.BrickEarthGreen:
                Fill(i, 0, 69, 26, 255);
                break;
            case Tile.BrickDarkStone:
                Fill(i, 100, 100, 100, 255);
                break;
            case Tile.BrickEarthBlue:
                Fill(i, 25, 50, 90, 255);
                break;
            case Tile.BrickOrange:
                Fill(i, 214, 121, 35, 255);
                break;
            case Tile.BrickTeal:
                Fill(i, 6, 157, 159, 255);
                break;
            case Tile.BrickDarkRed:
                Fill(i, 114, 0, 18, 255);
                break;
            case Tile.BrickDarkBrown:
                Fill(i, 53, 33, 0, 255);
                break;
            case Tile.BrickPink:
                Fill(i, 246, 169, 187, 255);
                break;
            // BrickGlass is not in the Parts list, so in the Parts edition it keeps this
            // translucent fill unless it is a model tile. Other brick editions recolour it opaque.
            case Tile.BrickGlass:
                for (int y = 0; y < TileSize; y++)
                    for (int x = 0; x < TileSize; x++)
                        Px(i, x, y, 228, 240, 248, 42);  // soft frosted pane, see-through
                break;

            // Any tile value with no case above gets an opaque bright magenta fill, which stands
            // out in the atlas.
            default: Fill(i, 255, 0, 220, 255); break;
        }
    }

    /// <summary>
    /// Draws a transparent tile with dark cracks radiating from the centre. Branch count and
    /// maximum length grow with the stage: 3 and 5, 5 and 7, 7 and 8, 9 and 8 for stages 1-4, and
    /// any other stage takes the last pair. Each branch starts at (8, 8), moves one pixel per step
    /// along a drifting angle and loses 10 alpha per step. Pixels that leave the tile are dropped
    /// by Px.
    /// </summary>
    private void CrackTile(int i, int stage)
    {
        Fill(i, 0, 0, 0, 0); // fully transparent background

        int branches = stage switch { 1 => 3, 2 => 5, 3 => 7, _ => 9 };
        int maxLen = stage switch { 1 => 5, 2 => 7, 3 => 8, _ => 8 };

        for (int b = 0; b < branches; b++)
        {
            // Branches are spread evenly around the circle, each offset by up to ±0.45 radians.
            // The offset is hashed from the branch and stage, so a given stage always draws the
            // same shape.
            float baseAngle = b * (MathF.PI * 2f / branches) + (Hash(b, stage, 91) - 0.5f) * 0.9f;
            float x = 8f, y = 8f;
            // Length is maxLen or one less; it is two less only for a hash of exactly 1.
            int len = maxLen - (int)(Hash(b, stage, 92) * 2f);
            for (int s = 0; s < len; s++)
            {
                x += MathF.Cos(baseAngle);
                y += MathF.Sin(baseAngle);
                int px = (int)MathF.Round(x), py = (int)MathF.Round(y);
                // Step 0 is drawn at alpha 240 and step 7 at 170. The extra widening pixel gets
                // two thirds of that.
                int a = 240 - s * 10; // fades with distance
                Px(i, px, py, 15, 12, 10, a);
                // Widen the branch a little for clearer cracks
                if (Hash(px, py, 93 + stage) > 0.5f) Px(i, px + 1, py, 15, 12, 10, a * 2 / 3);
                else Px(i, px, py + 1, 15, 12, 10, a * 2 / 3);
                // The heading drifts by up to ±0.4 radians per step, which bends the crack.
                baseAngle += (Hash(s, b * 7 + stage, 94) - 0.5f) * 0.8f;
                // Branch → sub-branch at stage 3+
                if (stage >= 3 && s == len / 2 && Hash(b, s, 95) > 0.4f)
                {
                    // From stage 3 on, about 60 percent of branches get a three-pixel offshoot. It
                    // leaves the midpoint at ±1.1 radians from the current heading.
                    float sub = baseAngle + (Hash(b, s, 96) > 0.5f ? 1.1f : -1.1f);
                    float sx = x, sy = y;
                    for (int k = 0; k < 3; k++)
                    {
                        sx += MathF.Cos(sub);
                        sy += MathF.Sin(sub);
                        Px(i, (int)MathF.Round(sx), (int)MathF.Round(sy), 15, 12, 10, 200);
                    }
                }
            }
        }

        // Stage 4: extra radial fractures
        if (stage >= 4)
        {
            for (int b = 0; b < 14; b++)
            {
                // Stage 4 adds 14 dots on a ring of radius 4.2. Rounding to whole pixels can make
                // some of them coincide.
                float a2 = b * (MathF.PI * 2f / 14f);
                Px(i, 8 + (int)MathF.Round(MathF.Cos(a2) * 4.2f), 8 + (int)MathF.Round(MathF.Sin(a2) * 4.2f), 15, 12, 10, 220);
            }
        }

        // Center dot (point of impact)
        Px(i, 8, 8, 15, 12, 10, 250);
        // The 2×2 impact dot on pixels 7 and 8 is drawn last, so it sits on top of the branch
        // starts.
        Px(i, 7, 8, 15, 12, 10, 230);
        Px(i, 8, 7, 15, 12, 10, 230);
        Px(i, 7, 7, 15, 12, 10, 250);
    }

    /// <summary>
    /// Adds ±12 grey noise to the given colour. The salt is 20 + r, so the pattern depends only on
    /// the red value.
    /// </summary>
    private void Wool(int i, int r, int g, int b)
    {
        for (int y = 0; y < TileSize; y++)
            for (int x = 0; x < TileSize; x++)
            {
                int v = (int)((Hash(x, y, 20 + r) - 0.5f) * 24);
                Px(i, x, y, r + v, g + v, b + v);
            }
    }

    /// <summary>
    /// 4×4 checker: cells where x / 4 + y / 4 is even use the base colour and the others are 30
    /// darker. The pixel at offset (1, 1) in each cell is a bright speck, 16 in all. Px clamps any
    /// darkened channel that falls below 0.
    /// </summary>
    private void Gem(int i, int r, int g, int b, int hr, int hg, int hb)
    {
        for (int y = 0; y < TileSize; y++)
            for (int x = 0; x < TileSize; x++)
            {
                // faceted checker with bright specks
                bool facet = ((x / 4) + (y / 4)) % 2 == 0;
                bool speck = (x % 4 == 1 && y % 4 == 1);
                Px(i, x, y, speck ? hr : (facet ? r : r - 30), speck ? hg : (facet ? g : g - 30), speck ? hb : (facet ? b : b - 30));
            }
    }

    /// <summary>
    /// Diagonal stripes three pixels wide: where (x + y) / 3 is even the pixel is near-white 248,
    /// otherwise it takes the candy colour.
    /// </summary>
    private void Candy(int i, int r, int g, int b)
    {
        for (int y = 0; y < TileSize; y++)
            for (int x = 0; x < TileSize; x++)
            {
                bool stripe = ((x + y) / 3) % 2 == 0;
                Px(i, x, y, stripe ? 248 : r, stripe ? 248 : g, stripe ? 248 : b);
            }
    }

    /// <summary>
    /// Builds the flower sprite from two colours. The 'c' centre dot is the centre colour 30 darker
    /// on each channel, and the stem and leaves use fixed greens.
    /// </summary>
    private void Flower(int i, (int r, int g, int b) petal, (int r, int g, int b) center)
    {
        Sprite(i, new[] {
            "................", "......ppp.......", ".....ppppp......", "....ppCCCpp.....",
            "....pCCCCCp.....", "....pCCcCCp.....", "....pCCCCCp.....", "....ppCCCpp.....",
            ".....ppppp......", "......ppp.......", ".......s........", "......Ls........",
            ".......sL.......", "......Ls........", ".......s........", "................" },
            new() { ['p'] = petal, ['C'] = center, ['c'] = (center.r - 30, center.g - 30, center.b - 30),
                    ['s'] = (74, 150, 64), ['L'] = (90, 176, 76) });
    }
}
