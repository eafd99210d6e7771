/*
 * Builds the minimap marker glyphs, a rasterised land map, a grid distance field and run-time
 * compiled shaders for the world renderer. A marker is a set of ink and colour quads and triangles
 * that are appended to the HUD vertex list in `frame.v`. Their positions are scaled around a
 * centre that `AddMinimapMarker` stores in a `MinimapGlyph` before the first shape is added. The
 * land map takes colours from the tile atlas centres, draws each planet's land quads into two CPU
 * byte buffers, and uploads both as textures. `SweepDistances` updates a distance field in place
 * with a chamfer pass in one of two scan directions.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using ValteTor.Core;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.D3DCompiler;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable
{
    /// <summary>
    ///     Draws one minimap marker glyph at a world position; positions outside the map are skipped unless
    ///     <paramref name="clampEdge"/> pins them to the map's edge.
    /// </summary>
    private static void AddMinimapMarker(float wx, float wz, Vector4 c, [Optional, DefaultParameterValue(false)] bool clampEdge, [Optional, DefaultParameterValue(0)] int markerKind, [Optional, DefaultParameterValue(1.0f)] float size, ref MinimapScope frame)
    {
        // `MinimapNormalizedPosition` returns a pair, and the code below reads [0,1] on each axis
        // as inside the map. Any other value counts as off-map.
        var normalized = MinimapNormalizedPosition(wx, wz, frame.px, frame.pz, frame.Step, 33);
        float nx = normalized.Item1, nz = normalized.Item2;
        if (nx < 0f || nx > 1f || nz < 0f || nz > 1f)
        {
            // Off-map markers are dropped unless edge clamping is requested.
            if (!clampEdge)
            {
                return;
            }
            // The clamp limits of 0.04 and 0.96 keep a clamped glyph just inside the border rather
            // than centred on it. For example, nx = 1.3 becomes 0.96 and nz = -0.2 becomes 0.04.
            nx = Math.Clamp(nx, 0.04f, 0.96f);
            nz = Math.Clamp(nz, 0.04f, 0.96f);
        }
        // The glyph centre is a linear map from normalised space into the minimap rectangle. With
        // mmL = 0.5, mmR = 0.9 and nx = 0.5, mx0 = 0.5 + 0.5 × 0.4 = 0.7. Local y grows toward
        // mmT.
        MinimapGlyph glyph;
        glyph.mx0 = frame.mmL + (nx * (frame.mmR - frame.mmL));
        glyph.my0 = frame.mmB + (nz * (frame.mmT - frame.mmB));
        // Each shape coordinate below is in multiples of one cell, scaled by `size`. A coordinate
        // of 1.9 with cellW = 4 and size = 1 puts an edge 7.6 units from the centre.
        glyph.sw = frame.cellW * size;
        glyph.sh = frame.cellH * size;
        // This is the shared dark colour. In most kinds it is appended first as a slightly larger
        // shape, so the later coloured shape in `c` leaves a dark border when vertices are drawn
        // in list order.
        Vector4 ink = new(0.025f, 0.035f, 0.07f, 0.96f);

        // Each kind is a fixed list of shapes in cell units around the centre, and list order
        // decides which shape lies over which. Any kind outside 1–31, including the default 0,
        // falls to the bordered square at the end.
        switch (markerKind)
        {
            case 1:
                // Two crossing ink bars, then thinner crossing colour bars on top, make a plus
                // shape with an outline.
                MarkerQuad(-1.9f, -0.48f, 1.9f, 0.48f, ink, ref frame, ref glyph);
                MarkerQuad(-0.5f, -1.65f, 0.5f, 1.65f, ink, ref frame, ref glyph);
                MarkerQuad(-1.65f, -0.25f, 1.65f, 0.25f, c, ref frame, ref glyph);
                MarkerQuad(-0.26f, -1.42f, 0.26f, 1.42f, c, ref frame, ref glyph);
                break;
            case 2:
                MarkerQuad(-1.9f, 0.78f, 1.9f, 1.18f, ink, ref frame, ref glyph);
                MarkerQuad(-1.65f, 0.90f, 1.65f, 1.06f, c, ref frame, ref glyph);
                MarkerQuad(-0.92f, -0.68f, 0.92f, 0.72f, ink, ref frame, ref glyph);
                MarkerQuad(-0.65f, -0.45f, 0.65f, 0.50f, c, ref frame, ref glyph);
                MarkerQuad(0.55f, -0.12f, 1.70f, 0.22f, c, ref frame, ref glyph);
                break;
            case 3:
                MarkerTriangle(0f, 1.85f, -0.92f, -0.38f, 0.92f, -0.38f, ink, ref frame, ref glyph);
                MarkerTriangle(0f, 1.48f, -0.58f, -0.22f, 0.58f, -0.22f, c, ref frame, ref glyph);
                MarkerQuad(-0.48f, -0.42f, 0.48f, 0.48f, c, ref frame, ref glyph);
                // This kind adds a fixed orange triangle below the body, whatever `c` is.
                MarkerTriangle(0f, -1.55f, -0.42f, -0.38f, 0.42f, -0.38f, new(1.0f, 0.5f, 0.18f, 1f), ref frame, ref glyph);
                break;
            case 4:
                MarkerQuad(-1.12f, -0.45f, 1.12f, 0.75f, ink, ref frame, ref glyph);
                MarkerQuad(-0.82f, -0.72f, 0.82f, 1.12f, c, ref frame, ref glyph);
                MarkerQuad(-0.36f, -1.45f, 0.36f, -0.74f, ink, ref frame, ref glyph);
                // A fixed brown small quad is drawn inside the ink stub below the main body.
                MarkerQuad(-0.23f, -1.30f, 0.23f, -0.82f, new(0.75f, 0.47f, 0.18f, 1f), ref frame, ref glyph);
                break;
            case 5:
                MarkerTriangle(-1.45f, -0.72f, 1.45f, -0.72f, 0.92f, 0.28f, ink, ref frame, ref glyph);
                MarkerTriangle(-1.15f, -0.52f, 1.15f, -0.52f, 0.78f, 0.10f, c, ref frame, ref glyph);
                MarkerQuad(-0.12f, -0.05f, 0.12f, 1.55f, ink, ref frame, ref glyph);
                MarkerTriangle(0.10f, 1.35f, 0.12f, 0.05f, 1.02f, 0.25f, new(0.96f, 0.98f, 1.0f, 1f), ref frame, ref glyph);
                break;
            case 6:
                MarkerQuad(-1.55f, -0.9f, 1.55f, 0.9f, ink, ref frame, ref glyph);
                MarkerQuad(-1.3f, -0.6f, 1.3f, 0.62f, c, ref frame, ref glyph);
                MarkerQuad(-0.98f, -1.25f, -0.38f, -0.62f, ink, ref frame, ref glyph);
                MarkerQuad(0.38f, -1.25f, 0.98f, -0.62f, ink, ref frame, ref glyph);
                break;
            case 7:
                // Two triangles that share the vertical axis form a diamond. The inner colour pair
                // repeats it at a smaller size, and a white square marks the middle.
                MarkerTriangle(0f, 1.65f, -1.55f, 0f, 0f, -1.65f, ink, ref frame, ref glyph);
                MarkerTriangle(0f, 1.65f, 0f, -1.65f, 1.55f, 0f, ink, ref frame, ref glyph);
                MarkerTriangle(0f, 1.20f, -1.10f, 0f, 0f, -1.20f, c, ref frame, ref glyph);
                MarkerTriangle(0f, 1.20f, 0f, -1.20f, 1.10f, 0f, c, ref frame, ref glyph);
                MarkerQuad(-0.24f, -0.24f, 0.24f, 0.24f, Vector4.One, ref frame, ref glyph);
                break;
            case 8:
                MarkerTriangle(0f, 1.55f, -1.45f, 0f, 0f, -1.55f, ink, ref frame, ref glyph);
                MarkerTriangle(0f, 1.55f, 0f, -1.55f, 1.45f, 0f, ink, ref frame, ref glyph);
                MarkerTriangle(0f, 1.15f, -1.05f, 0f, 0f, -1.15f, c, ref frame, ref glyph);
                MarkerTriangle(0f, 1.15f, 0f, -1.15f, 1.05f, 0f, c, ref frame, ref glyph);
                break;
            case 9:
                // Four ink bars form a hollow square frame. The four colour bars that follow sit
                // inside them, so the middle stays empty.
                MarkerQuad(-1.75f, 1.2f, 1.75f, 1.62f, ink, ref frame, ref glyph);
                MarkerQuad(-1.75f, -1.62f, 1.75f, -1.2f, ink, ref frame, ref glyph);
                MarkerQuad(-1.62f, -1.2f, -1.2f, 1.2f, ink, ref frame, ref glyph);
                MarkerQuad(1.2f, -1.2f, 1.62f, 1.2f, ink, ref frame, ref glyph);
                MarkerQuad(-1.48f, 1.26f, 1.48f, 1.48f, c, ref frame, ref glyph);
                MarkerQuad(-1.48f, -1.48f, 1.48f, -1.26f, c, ref frame, ref glyph);
                MarkerQuad(-1.48f, -1.26f, -1.26f, 1.26f, c, ref frame, ref glyph);
                MarkerQuad(1.26f, -1.26f, 1.48f, 1.26f, c, ref frame, ref glyph);
                break;
            case 10:
                MarkerTriangle(0f, 1.85f, -1.48f, -1.28f, 1.48f, -1.28f, ink, ref frame, ref glyph);
                MarkerTriangle(0f, 1.52f, -1.12f, -1.08f, 1.12f, -1.08f, c, ref frame, ref glyph);
                MarkerTriangle(0f, -0.1f, -0.57f, -1.30f, 0.57f, -1.30f, ink, ref frame, ref glyph);
                MarkerQuad(-1.02f, -0.25f, 1.02f, 0.02f, c, ref frame, ref glyph);
                MarkerQuad(-0.7f, 0.58f, 0.7f, 0.82f, c, ref frame, ref glyph);
                break;
            case 11:
                MarkerTriangle(0f, 1.75f, -1.65f, -1.25f, 1.65f, -1.25f, ink, ref frame, ref glyph);
                MarkerTriangle(0f, 1.4f, -1.28f, -1.02f, 1.28f, -1.02f, c, ref frame, ref glyph);
                MarkerTriangle(0f, 1.4f, -0.47f, 0.5f, 0.47f, 0.5f, Vector4.One, ref frame, ref glyph);
                MarkerQuad(-0.13f, -0.95f, 0.13f, 0.32f, ink, ref frame, ref glyph);
                break;
            case 12:
                MarkerQuad(-0.2f, -0.95f, 0.20f, 1.42f, ink, ref frame, ref glyph);
                MarkerQuad(-1.28f, 0.08f, 1.28f, 0.48f, ink, ref frame, ref glyph);
                MarkerQuad(-0.95f, -0.67f, 0.95f, 1.22f, ink, ref frame, ref glyph);
                MarkerQuad(-0.66f, -0.38f, 0.66f, 0.92f, c, ref frame, ref glyph);
                MarkerQuad(-0.36f, -0.08f, 0.36f, 0.62f, ink, ref frame, ref glyph);
                MarkerQuad(-0.37f, 1.04f, 0.37f, 1.62f, c, ref frame, ref glyph);
                MarkerQuad(-0.37f, -1.03f, 0.37f, -0.45f, c, ref frame, ref glyph);
                MarkerQuad(-1.50f, -0.02f, -0.94f, 0.58f, c, ref frame, ref glyph);
                MarkerQuad(0.94f, -0.02f, 1.50f, 0.58f, c, ref frame, ref glyph);
                MarkerTriangle(-0.18f, -0.32f, -0.98f, -1.50f, 0.98f, -1.50f, ink, ref frame, ref glyph);
                break;
            case 13:
                MarkerQuad(-1.6f, -1.12f, 1.6f, 1.12f, ink, ref frame, ref glyph);
                MarkerQuad(-1.3f, -0.82f, 1.3f, 0.82f, c, ref frame, ref glyph);
                MarkerQuad(-1.06f, -0.46f, 1.06f, -0.23f, Vector4.One, ref frame, ref glyph);
                MarkerQuad(-1.06f, 0.23f, 1.06f, 0.46f, Vector4.One, ref frame, ref glyph);
                MarkerQuad(0.65f, 0.6f, 0.84f, 1.53f, ink, ref frame, ref glyph);
                MarkerQuad(1.04f, 0.6f, 1.23f, 1.53f, ink, ref frame, ref glyph);
                break;
            case 14:
                MarkerTriangle(0f, 1.62f, -1.65f, 0.26f, 1.65f, 0.26f, ink, ref frame, ref glyph);
                MarkerTriangle(0f, 1.25f, -1.21f, 0.4f, 1.21f, 0.4f, c, ref frame, ref glyph);
                MarkerQuad(-1.14f, -0.97f, 1.14f, 0.42f, ink, ref frame, ref glyph);
                MarkerQuad(-0.87f, -0.73f, 0.87f, 0.26f, c, ref frame, ref glyph);
                MarkerQuad(-0.30f, -0.97f, 0.3f, 0.12f, ink, ref frame, ref glyph);
                MarkerQuad(-1.45f, -1.43f, 1.45f, -1.16f, c, ref frame, ref glyph);
                break;
            case 15:
                MarkerQuad(-1.62f, 0.38f, 1.62f, 0.88f, ink, ref frame, ref glyph);
                MarkerQuad(-1.36f, 0.50f, 1.36f, 0.73f, c, ref frame, ref glyph);
                MarkerQuad(-0.88f, -1.22f, -0.44f, 0.42f, c, ref frame, ref glyph);
                MarkerQuad(0.44f, -1.22f, 0.88f, 0.42f, c, ref frame, ref glyph);
                MarkerQuad(-1.57f, -0.62f, 1.57f, -0.18f, ink, ref frame, ref glyph);
                MarkerQuad(-1.33f, -0.50f, 1.33f, -0.30f, c, ref frame, ref glyph);
                break;
            case 16:
                MarkerQuad(-1.50f, -1.20f, 1.50f, 0.54f, ink, ref frame, ref glyph);
                MarkerQuad(-1.23f, -0.96f, 1.23f, 0.27f, c, ref frame, ref glyph);
                MarkerTriangle(-1.23f, 0.20f, -0.25f, 1.08f, -0.25f, 0.20f, c, ref frame, ref glyph);
                MarkerTriangle(-0.25f, 0.20f, 0.71f, 1.08f, 0.71f, 0.20f, c, ref frame, ref glyph);
                MarkerQuad(0.86f, 0.16f, 1.23f, 1.63f, c, ref frame, ref glyph);
                MarkerQuad(-0.98f, -0.59f, -0.45f, -0.18f, ink, ref frame, ref glyph);
                MarkerQuad(-0.12f, -0.59f, 0.41f, -0.18f, ink, ref frame, ref glyph);
                break;
            case 17:
                MarkerQuad(-0.35f, -1.48f, 0.35f, 0.22f, ink, ref frame, ref glyph);
                MarkerQuad(-0.16f, -1.25f, 0.16f, 0.22f, c, ref frame, ref glyph);
                MarkerTriangle(0f, 1.65f, -1.46f, -0.28f, 1.46f, -0.28f, ink, ref frame, ref glyph);
                MarkerTriangle(0f, 1.26f, -1.02f, -0.05f, 1.02f, -0.05f, c, ref frame, ref glyph);
                break;
            case 18:
                MarkerQuad(-1.65f, -0.98f, 1.65f, -0.73f, ink, ref frame, ref glyph);
                MarkerQuad(-1.40f, -1.48f, -1.15f, -0.78f, c, ref frame, ref glyph);
                MarkerQuad(0.98f, -1.48f, 1.23f, -0.78f, c, ref frame, ref glyph);
                MarkerTriangle(-1.55f, -0.75f, 0.76f, 1.58f, 1.55f, -0.75f, ink, ref frame, ref glyph);
                MarkerTriangle(-1.17f, -0.73f, 0.76f, 1.20f, 1.17f, -0.73f, c, ref frame, ref glyph);
                MarkerQuad(-1.23f, -0.45f, 0.05f, 0.14f, ink, ref frame, ref glyph);
                MarkerQuad(-1.05f, -0.25f, -0.14f, 0.02f, c, ref frame, ref glyph);
                MarkerQuad(-1.07f, 0.08f, -0.82f, 0.48f, c, ref frame, ref glyph);
                MarkerQuad(-0.52f, 0.08f, -0.27f, 0.48f, c, ref frame, ref glyph);
                break;
            case 19:
                MarkerTriangle(-0.38f, 1.00f, -1.00f, -1.48f, 1.00f, -1.48f, ink, ref frame, ref glyph);
                MarkerTriangle(-0.24f, 0.74f, -0.65f, -1.24f, 0.65f, -1.24f, c, ref frame, ref glyph);
                MarkerQuad(-0.62f, 0.68f, 0.62f, 1.42f, ink, ref frame, ref glyph);
                MarkerQuad(-0.36f, 0.86f, 0.36f, 1.24f, c, ref frame, ref glyph);
                MarkerQuad(-1.54f, 0.98f, -0.88f, 1.16f, c, ref frame, ref glyph);
                MarkerQuad(0.88f, 0.98f, 1.54f, 1.16f, c, ref frame, ref glyph);
                break;
            case 20:
                MarkerQuad(-1.54f, -1.23f, 1.54f, -0.42f, ink, ref frame, ref glyph);
                MarkerTriangle(-1.50f, -0.46f, -0.64f, 1.22f, 0.64f, 1.22f, ink, ref frame, ref glyph);
                MarkerTriangle(-1.50f, -0.46f, 0.64f, 1.22f, 1.50f, -0.46f, ink, ref frame, ref glyph);
                MarkerQuad(-1.20f, -1.00f, 1.20f, -0.60f, c, ref frame, ref glyph);
                MarkerTriangle(-1.12f, -0.45f, 0f, 1.02f, 1.12f, -0.45f, c, ref frame, ref glyph);
                MarkerTriangle(0.14f, 0.58f, 1.20f, 1.66f, 1.52f, 1.32f, c, ref frame, ref glyph);
                break;
            case 21:
                MarkerTriangle(0f, 1.60f, -1.64f, 0.32f, 1.64f, 0.32f, ink, ref frame, ref glyph);
                MarkerTriangle(0f, 1.28f, -1.25f, 0.45f, 1.25f, 0.45f, c, ref frame, ref glyph);
                MarkerQuad(-1.25f, -1.15f, -0.95f, 0.35f, ink, ref frame, ref glyph);
                MarkerQuad(-0.23f, -1.15f, 0.23f, 0.35f, ink, ref frame, ref glyph);
                MarkerQuad(0.95f, -1.15f, 1.25f, 0.35f, ink, ref frame, ref glyph);
                MarkerQuad(-1.58f, -1.45f, 1.58f, -1.15f, c, ref frame, ref glyph);
                break;
            case 22:
                MarkerQuad(-0.73f, -1.47f, 0.73f, -0.04f, ink, ref frame, ref glyph);
                MarkerQuad(-0.48f, -1.25f, 0.48f, -0.04f, c, ref frame, ref glyph);
                MarkerTriangle(0f, 1.62f, -1.67f, -0.09f, 1.67f, -0.09f, ink, ref frame, ref glyph);
                MarkerTriangle(0f, 1.27f, -1.22f, 0.12f, 1.22f, 0.12f, c, ref frame, ref glyph);
                MarkerQuad(-0.18f, -1.47f, 0.18f, -0.65f, ink, ref frame, ref glyph);
                break;
            case 23:
                MarkerQuad(-1.50f, -1.42f, -0.75f, 0.45f, ink, ref frame, ref glyph);
                MarkerQuad(0.75f, -1.42f, 1.50f, 0.45f, ink, ref frame, ref glyph);
                MarkerTriangle(-1.50f, 0.44f, 0f, 1.62f, 1.50f, 0.44f, ink, ref frame, ref glyph);
                MarkerTriangle(-1.06f, 0.30f, 0f, 1.16f, 1.06f, 0.30f, c, ref frame, ref glyph);
                MarkerQuad(-1.23f, -1.17f, -0.94f, 0.38f, c, ref frame, ref glyph);
                MarkerQuad(0.94f, -1.17f, 1.23f, 0.38f, c, ref frame, ref glyph);
                break;
            case 24:
                MarkerQuad(-1.48f, -1.44f, -0.45f, 1.47f, ink, ref frame, ref glyph);
                MarkerQuad(-1.48f, -1.44f, 1.50f, -0.41f, ink, ref frame, ref glyph);
                MarkerQuad(-1.21f, -1.17f, -0.71f, 1.20f, c, ref frame, ref glyph);
                MarkerQuad(-1.21f, -1.17f, 1.23f, -0.68f, c, ref frame, ref glyph);
                break;
            case 25:
                MarkerQuad(-1.45f, -0.7f, 1.45f, 0.7f, ink, ref frame, ref glyph);
                MarkerQuad(-1.18f, -0.48f, 1.18f, 0.48f, c, ref frame, ref glyph);
                MarkerQuad(-0.58f, 0.48f, 0.58f, 1.12f, c, ref frame, ref glyph);
                MarkerQuad(-1.09f, -1.1f, -0.50f, -0.65f, ink, ref frame, ref glyph);
                MarkerQuad(0.50f, -1.1f, 1.09f, -0.65f, ink, ref frame, ref glyph);
                break;
            case 26:
                MarkerQuad(-1.50f, -1.38f, 1.50f, 1.15f, ink, ref frame, ref glyph);
                MarkerQuad(-1.23f, -1.12f, 1.23f, 0.54f, c, ref frame, ref glyph);
                MarkerQuad(-1.62f, 0.58f, 1.62f, 1.35f, c, ref frame, ref glyph);
                MarkerQuad(-0.69f, 0.60f, -0.38f, 1.35f, Vector4.One, ref frame, ref glyph);
                MarkerQuad(0.38f, 0.60f, 0.69f, 1.35f, Vector4.One, ref frame, ref glyph);
                MarkerQuad(-0.31f, -1.13f, 0.31f, 0.10f, ink, ref frame, ref glyph);
                break;
            case 27:
                MarkerTriangle(0f, 1.58f, -1.39f, 0.21f, 0f, -1.16f, ink, ref frame, ref glyph);
                MarkerTriangle(0f, 1.58f, 0f, -1.16f, 1.39f, 0.21f, ink, ref frame, ref glyph);
                MarkerTriangle(0f, 1.19f, -1.01f, 0.21f, 0f, -0.77f, c, ref frame, ref glyph);
                MarkerTriangle(0f, 1.19f, 0f, -0.77f, 1.01f, 0.21f, c, ref frame, ref glyph);
                MarkerQuad(-1.00f, 0.09f, 1.00f, 0.34f, Vector4.One, ref frame, ref glyph);
                MarkerQuad(-0.13f, -0.78f, 0.13f, 1.19f, Vector4.One, ref frame, ref glyph);
                MarkerQuad(-0.12f, 1.47f, 0.12f, 1.93f, c, ref frame, ref glyph);
                break;
            case 28:
                MarkerQuad(-0.30f, 0.75f, 0.30f, 1.53f, ink, ref frame, ref glyph);
                MarkerQuad(-0.15f, 0.90f, 0.15f, 1.36f, c, ref frame, ref glyph);
                MarkerTriangle(0f, 1.00f, -0.74f, -1.26f, 0.74f, -1.26f, ink, ref frame, ref glyph);
                MarkerTriangle(0f, 0.64f, -0.46f, -1.03f, 0.46f, -1.03f, c, ref frame, ref glyph);
                MarkerQuad(0.80f, -1.26f, 1.65f, -0.41f, ink, ref frame, ref glyph);
                MarkerQuad(0.98f, -1.08f, 1.47f, -0.59f, c, ref frame, ref glyph);
                break;
            case 29:
                // Five nested squares alternate ink, colour, white, colour and ink to make
                // concentric rings.
                MarkerQuad(-1.48f, -1.48f, 1.48f, 1.48f, ink, ref frame, ref glyph);
                MarkerQuad(-1.22f, -1.22f, 1.22f, 1.22f, c, ref frame, ref glyph);
                MarkerQuad(-0.88f, -0.88f, 0.88f, 0.88f, Vector4.One, ref frame, ref glyph);
                MarkerQuad(-0.56f, -0.56f, 0.56f, 0.56f, c, ref frame, ref glyph);
                MarkerQuad(-0.22f, -0.22f, 0.22f, 0.22f, ink, ref frame, ref glyph);
                break;
            case 30:
                MarkerQuad(-1.45f, 0.35f, -0.85f, 1.10f, c, ref frame, ref glyph);
                MarkerQuad(-0.70f, 0.80f, -0.10f, 1.55f, c, ref frame, ref glyph);
                MarkerQuad(0.10f, 0.80f, 0.70f, 1.55f, c, ref frame, ref glyph);
                MarkerQuad(0.85f, 0.35f, 1.45f, 1.10f, c, ref frame, ref glyph);
                MarkerTriangle(0f, 0.50f, -1.15f, -1.30f, 1.15f, -1.30f, ink, ref frame, ref glyph);
                MarkerTriangle(0f, 0.20f, -0.82f, -1.08f, 0.82f, -1.08f, c, ref frame, ref glyph);
                break;
            case 31:
                MarkerQuad(-1.60f, -1.10f, 1.60f, 1.40f, ink, ref frame, ref glyph);
                MarkerQuad(-1.34f, -0.84f, 1.34f, 1.14f, c, ref frame, ref glyph);
                MarkerTriangle(-0.4f, -0.48f, -0.4f, 0.82f, 0.7f, 0.17f, ink, ref frame, ref glyph);
                MarkerQuad(-1.05f, -1.55f, 1.05f, -1.30f, c, ref frame, ref glyph);
                break;
            default:
                // Fallback glyph: an ink square with a colour square inset by 0.4 cells per side.
                MarkerQuad(-1.28f, -1.28f, 1.28f, 1.28f, ink, ref frame, ref glyph);
                MarkerQuad(-0.88f, -0.88f, 0.88f, 0.88f, c, ref frame, ref glyph);
                break;
        }
    }

    /// <summary>
    /// Turns a cell-unit rectangle into screen space around the glyph centre and hands it to
    /// `AddQuad` on the shared vertex list. With mx0 = 100, sw = 4 and x0 = -1.9, the left edge is
    /// 92.4.
    /// </summary>
    private static void MarkerQuad(float x0, float y0, float x1, float y1, Vector4 color, ref MinimapScope frame, ref MinimapGlyph glyph)
    {
        AddQuad(frame.v, glyph.mx0 + (x0 * glyph.sw), glyph.my0 + (y0 * glyph.sh), glyph.mx0 + (x1 * glyph.sw), glyph.my0 + (y1 * glyph.sh), color);
    }

    /// <summary>
    /// Appends three vertices straight to the vertex list in the given order, so each call grows
    /// `frame.v` by exactly three. Each vertex carries texture coordinate (-1, -1) and the given
    /// colour.
    /// </summary>
    private static void MarkerTriangle(float ax, float ay, float bx, float by, float cx, float cy, Vector4 color, ref MinimapScope frame, ref MinimapGlyph glyph)
    {
        frame.v.Add(new HudVertex(new Vector2(glyph.mx0 + (ax * glyph.sw), glyph.my0 + (ay * glyph.sh)), new Vector2(-1f, -1f), color));
        frame.v.Add(new HudVertex(new Vector2(glyph.mx0 + (bx * glyph.sw), glyph.my0 + (by * glyph.sh)), new Vector2(-1f, -1f), color));
        frame.v.Add(new HudVertex(new Vector2(glyph.mx0 + (cx * glyph.sw), glyph.my0 + (cy * glyph.sh)), new Vector2(-1f, -1f), color));
    }

    /// <summary>
    /// Draws every planet's land quads into a 512-cell grid around the eye and returns the GPU
    /// textures made from it. The colour buffer holds 512 × 512 × 4 bytes and the slope buffer 512
    /// × 512 × 2 bytes, matching the per-cell sizes passed to `LandTexture` below. `originX` and
    /// `originZ` come from `LandCorner` with the same span used for rasterising, so the stored X, Z
    /// and Span describe the grid that was filled.
    /// </summary>
    private NativeLandMap RasteriseLandMap(float span, ref LandMapScope view)
    {
        float originX = LandCorner(view.eye.X, span), originZ = LandCorner(view.eye.Z, span);
        var colour = new byte[1048576];
        var slope = new byte[524288];
        foreach (PlanetGpu planet in _planetGpu.Values)
        {
            var quads = planet.LandQuads;
            // A planet without land quads adds nothing.
            if (quads is null)
            {
                continue;
            }

            // This offset moves the planet's quad centres into the frame of `view.planetRoot`, so
            // quads from different planets share one coordinate space.
            var legacyOffset = planet.Anchor.RelativeTo(view.planetRoot);
            // Records are 15 floats long: side, across, lift and centre vectors at offsets 0, 3, 6
            // and 9, and the tile id at 12. The `o + 14` test makes sure a whole record is left,
            // so a trailing partial record is ignored.
            for (var o = 0; o + 14 < quads.Length; o += 15)
            {
                var side = F(quads, o);
                var across = F(quads, o + 3);
                var lift = F(quads, o + 6);
                var center = F(quads, o + 9) + legacyOffset;
                // Quads whose centre is more than 30,000 units above or below the eye are skipped.
                if (Math.Abs(center.Y - view.eye.Y) > 30_000f)
                {
                    continue;
                }

                var tile = (Tile)(int)quads[o + 12];
                _gd.Atlas.GetUV(tile, out var u0, out var v0, out var u1, out var v1);
                // The colour comes from the single atlas texel at the centre of the tile's UV
                // rectangle. With u0 = 0.25, u1 = 0.5 and an atlas 256 wide, the column is
                // (int)(0.375 × 256) = 96. Pixels are four bytes each, and only RGB is read.
                var texel = (int)((v0 + v1) * .5f * _gd.Atlas.Height) * _gd.Atlas.Width +
                            (int)((u0 + u1) * .5f * _gd.Atlas.Width);
                var atlas = _gd.Atlas.Pixels;
                var red = atlas[(texel * 4)];
                var green = atlas[(texel * 4) + 1];
                var blue = atlas[(texel * 4) + 2];
                // The quad is skipped for palette colour 23 or for any bluish texel. Bytes are
                // widened to int before the +15, so green = 250 gives 265 with no wrap. Example: r
                // = 40, g = 60, b = 90 is skipped because 90 > 75 and 90 > 55.
                if (tile == BrickPalette.TileForColour(23) || (blue > green + 15 && blue > red + 15))
                {
                    continue;
                }

                // Tiles of palette colour 141 are blended 55% toward the atlas centre colour of
                // palette 28. With red 200 and palette-28 red 100, the result is (byte)(55 + 90) =
                // 145.
                if (tile == BrickPalette.TileForColour(141))
                {
                    _gd.Atlas.GetUV(BrickPalette.TileForColour(28), out u0, out v0, out u1, out v1);
                    var rock = (int)((v0 + v1) * .5f * _gd.Atlas.Height) * _gd.Atlas.Width +
                               (int)((u0 + u1) * .5f * _gd.Atlas.Width);
                    red = (byte)(atlas[rock * 4] * 0.55f + red * 0.45f);
                    green = (byte)(atlas[(rock * 4) + 1] * 0.55f + green * 0.45f);
                    blue = (byte)(atlas[(rock * 4) + 2] * 0.55f + blue * 0.45f);
                }

                // `lift` is added only to the corner opposite p0, so the quad can slope across its
                // diagonal.
                var p0 = center - side - across;
                var p1 = center - side + across;
                var p2 = center + side + across + lift;
                var p3 = center + side - across;
                // The quad is split along p0–p2 into two triangles with the same colour. Both
                // write into the same colour and slope buffers.
                NativeLandRaster.Triangle(colour, slope, 512, originX, originZ, span, p0, p1,
                    p2, red, green, blue);
                NativeLandRaster.Triangle(colour, slope, 512, originX, originZ, span, p0, p2,
                    p3, red, green, blue);
            }
        }
        // The origin and span are recorded so the textures can be placed in world space later.
        var result = new NativeLandMap { X = originX, Z = originZ, Span = span };
        try
        {
            (result.Colour, result.ColourView) = LandTexture(colour, 4);
            (result.Slope, result.SlopeView) = LandTexture(slope, 2);
            return result;
        }
        catch
        {
            // If the slope texture fails after the colour texture was made, disposing the partly
            // filled result releases what exists. The bare `throw` keeps the original exception.
            result.Dispose();
            throw;
        }
    }

    private float TownDistance(int i)
    {
        // The index is not checked here, so an out-of-range index fails in the collection's
        // indexer.
        return _townDistances[i];
    }

    private static bool HasMapCell(int x, int z, ref WaterDistanceScope field)
    {
        // Cells are laid out row by row with two entries per cell, and only the first entry is
        // tested. For side 64, x = 3 and z = 2, the index is (2 × 64 + 3) × 2 = 262.
        return field.map.Cells[(((z * field.side) + x) * 2)] != 0;
    }

    /// <summary>
    /// Runs one in-place chamfer pass over the square distance grid. It lowers each cell to the
    /// smallest of its own value and the values of already-visited neighbours plus step cost: 1
    /// across, √2 ≈ 1.414214 diagonally. The forward pass looks left and at the row above, and the
    /// reverse pass looks right and at the row below. A single pass only spreads distances along
    /// its own scan direction. Values only ever decrease.
    /// </summary>
    private static void SweepDistances(bool reverse, ref WaterDistanceScope field)
    {
        var start = reverse ? field.side - 1 : 0;
        var end = reverse ? -1 : field.side;
        var step = reverse ? -1 : 1;
        for (var z = start; z != end; z += step)
        {
            for (var x = start; x != end; x += step)
            {
                var i = (z * field.side) + x;
                var d = field.distances[i];
                // The horizontal neighbour is the cell just visited: x−1 going forward, x+1 in
                // reverse. The bound test stops wrapping into the next row at row ends.
                if (x - step >= 0 && x - step < field.side)
                {
                    d = MathF.Min(d, field.distances[i - step] + 1f);
                }

                // The previous row in scan order is z−1 going forward and z+1 in reverse. It gives
                // the straight neighbour and both diagonals.
                if (z - step >= 0 && z - step < field.side)
                {
                    d = MathF.Min(d, field.distances[i - (step * field.side)] + 1f);
                    // The diagonal guards test x and x+1 in both directions, so both corner
                    // neighbours in the previous row are used whenever they exist. Example:
                    // straight value 3 gives 4, diagonal value 2 gives 3.414, and the cell keeps
                    // 3.414 unless it was already lower.
                    if (x > 0)
                    {
                        d = MathF.Min(d, field.distances[(i - (step * field.side)) - 1] + 1.414214f);
                    }

                    if (x + 1 < field.side)
                    {
                        d = MathF.Min(d, field.distances[(i - (step * field.side)) + 1] + 1.414214f);
                    }
                }

                // Writing back at once lets later cells in the same pass build on this cell's new
                // value.
                field.distances[i] = d;
            }
        }
    }

    /// <summary>
    /// Bits 4, 2 and 1 of `corner` choose the high or low side on x, y and z, so corners 0–7 cover
    /// the eight corners of a unit cube at `minimum`. Each side reaches 0.003 past the cube. Corner
    /// 5 (binary 101) gives minimum + (1.003, -0.003, 1.003).
    /// </summary>
    private static Vector3 CoverageCorner(int corner, ref AimCellScope cell)
    {
        return cell.minimum + new Vector3((corner & 4) == 0 ? -0.003f : 1.003f,
            (corner & 2) == 0 ? -0.003f : 1.003f,
            (corner & 1) == 0 ? -0.003f : 1.003f);
    }

    private ID3D11PixelShader CompileCoverageShader(string entry)
    {
        // The coverage source is compiled as a ps_4_0 pixel shader for the requested entry point.
        var result = Compiler.Compile(PlanetCoverageShaderSource, entry, "planet-coverage.hlsl", "ps_4_0",
            out Blob? shader,
            out Blob? diagnostics);
        try
        {
            if (result.Failure)
            {
                // The compiler's diagnostics text, when present, goes into the exception message.
                throw new InvalidOperationException($"De terreinbedekking kon niet worden gemaakt: {diagnostics?.AsString()}");
            }

            // `shader` is only dereferenced on the success path. The pixel shader is created
            // before the `finally` block disposes the blob.
            return _gd.Device.CreatePixelShader(shader!.AsSpan());
        }
        finally
        {
            // Both blobs are released on success and on failure.
            shader?.Dispose();
            diagnostics?.Dispose();
        }
    }

    private Vector2 PaletteCentreUV(int colour)
    {
        _gd.Atlas.GetUV(BrickPalette.TileForColour(colour), out var u0, out var v0, out var u1, out var v1);
        // Returns the middle of the palette colour's atlas rectangle. With u from 0.25 to 0.5 and
        // v from 0 to 0.125, the result is (0.375, 0.0625).
        return new((u0 + u1) * .5f, (v0 + v1) * .5f);
    }

    private int TownBatchRank(KeyValuePair<(int X, bool Water), List<(int I, bool W, TownInstance I2, int Part, bool R)>> group)
    {
        // Groups whose key already has an entry in `_townBatchOf` rank 0 and all others rank 1. An
        // ascending sort on this value therefore puts already-batched groups first.
        return _townBatchOf.ContainsKey(group.Key) ? 0 : 1;
    }

    private Vector3 TownDirection(Vector3 v, ref TownLegacyScope town, ref StoryPoseScope rider, ref TownTargetScope target)
    {
        // Vectors shorter than about 0.001 (squared length below 1e-6) return zero instead of
        // being normalised, which would give NaN for a zero vector. Otherwise the result is the
        // unit direction from `target.at` to the rider's foot offset by `v`, after moving that
        // point into global space and making it relative to `_townAnchor`.
        return v.LengthSquared() < 1e-6f
            ? Vector3.Zero
            : Vector3.Normalize(
                town.legacy.ToGlobal(rider.pose.WorldFoot + v).RelativeTo(_townAnchor) -
                target.at);
    }

    /// <summary>The gradient sky shader, compiled at run time.</summary>
    internal static byte[] CompileSkyGradient(string entry, string profile)
    {
        // The vertex shader makes one screen-covering triangle from SV_VertexID with no vertex
        // buffer. Vertices 0, 1 and 2 map to NDC (-1,1), (3,1) and (-1,-3), and depth 1 puts the
        // sky at the far plane. The pixel shader blends from horizon to zenith by elevation e,
        // with e = 0.1 giving 0.1^0.62 ≈ 0.24, and applies a haze band where |e| < 0.1. The sun
        // halo peaks at 0.92 × SunDir.w when looking straight at the sun.
        var compiled = Compiler.Compile(
            """

            cbuffer SkyCB : register(b3)
            {
                float4 Right;     // camera right * tan(fov/2) * aspect
                float4 Up;        // camera up * tan(fov/2)
                float4 Forward;
                float4 SunDir;    // xyz sun direction, w sun-halo strength
                float4 WorldUp;   // xyz physical up
                float4 Horizon;   // rgb display colour at the horizon (== fog colour)
                float4 Zenith;    // rgb display colour straight up
                float4 GlowColour;
            };
            struct VSOut { float4 pos:SV_POSITION; float2 ndc:TEXCOORD0; };
            VSOut VS(uint vertex:SV_VertexID)
            {
                VSOut o;
                float2 uv=float2((vertex<<1)&2,vertex&2);
                o.ndc=uv*float2(2,-2)+float2(-1,1);
                o.pos=float4(o.ndc,1,1);
                return o;
            }
            float4 PS(VSOut i):SV_TARGET
            {
                float3 ray=normalize(Forward.xyz+Right.xyz*i.ndc.x+Up.xyz*i.ndc.y);
                float e=dot(ray,WorldUp.xyz);
                // Rises quickly just above the horizon, then eases into the zenith colour.
                float g=pow(saturate(e),.62);
                float3 c=lerp(Horizon.rgb,Zenith.rgb,g);
                // Slightly brighter haze band right at the horizon.
                c=lerp(c,Horizon.rgb*1.04,(1-smoothstep(0,.10,abs(e)))*.5);
                float s=saturate(dot(ray,SunDir.xyz));
                float halo=pow(s,36)*.65+pow(s,7)*.22+pow(s,2)*.05;
                c+=GlowColour.rgb*halo*SunDir.w;
                return float4(saturate(c),1);
            }
            """,
            entry, "native-sky-gradient.hlsl", profile, out Blob? blob, out Blob? errors);
        // Bytecode is copied out before the blob is disposed, so the caller owns a separate array.
        try
        {
            if (compiled.Failure)
            {
                // If the compiler gives no error text, a fixed message is used instead.
                throw new InvalidOperationException(errors?.AsString() ?? "Sky gradient shader failed.");
            }
            return blob!.AsSpan().ToArray();
        }
        finally
        {
            blob?.Dispose();
            errors?.Dispose();
        }
    }
}
