/*
 * Declares the private value types that WorldRenderer fills with per-pass parameters, each built
 * only from Vector4 fields. Because Vector4 is 16 bytes and C# structs lay fields out in declared
 * order by default, every struct packs without gaps into a whole multiple of 16 bytes. Reordering,
 * inserting or removing a field therefore shifts every later field's byte offset.
 */
using System;
using System.Numerics;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable
{
    /// <summary>
    /// Three Vector4 fields, 48 bytes; Texel is first at offset 0, Viewport at 16 and Grade at 32.
    /// </summary>
    private struct AntialiasingConstants
    {
        public Vector4 Texel;
        public Vector4 Viewport;
        public Vector4 Grade;
    }

    /// <summary>
    /// Ten Vector4 fields, 160 bytes in total.
    /// </summary>
    private struct ChristmasConstants
    {
        public Vector4 Snow;
        public Vector4 Wind;
        public Vector4 Up;
        public Vector4 Right;
        public Vector4 ScreenUp;
        public Vector4 Colour;
        public Vector4 E1;
        public Vector4 E2;
        public Vector4 Cover;
        public Vector4 CoverColour;
    }

    /// <summary>
    /// Six Vector4 fields, 96 bytes.
    /// </summary>
    private struct CloudConstants
    {
        public Vector4 Eye;
        public Vector4 State;
        public Vector4 Pattern;
        public Vector4 AxisX;
        public Vector4 AxisZ;
        public Vector4 Sun;
    }

    /// <summary>
    /// Five Vector4 fields, 80 bytes.
    /// </summary>
    private struct PlanetCoverageConstants
    {
        public Vector4 Origin;
        public Vector4 Info;
        public Vector4 RoadOrigin;
        public Vector4 RoadBox;
        public Vector4 RoadInfo;
    }

    /// <summary>
    /// Seven Vector4 fields, 112 bytes.
    /// </summary>
    private struct PostConstants
    {
        public Vector4 Texel;
        public Vector4 Viewport;
        public Vector4 Lens;
        public Vector4 Shape;
        public Vector4 Options;
        public Vector4 Scale;
        public Vector4 Frame;
    }

    /// <summary>
    /// Eighteen Vector4 fields, 288 bytes, the largest struct here.
    /// </summary>
    private struct PresentationConstants
    {
        public Vector4 Profile;
        public Vector4 Grade;
        public Vector4 Tone;
        public Vector4 Water;
        public Vector4 Terrain;
        public Vector4 TerrainExtra;
        public Vector4 Origin;
        public Vector4 WaterFineBox;
        public Vector4 WaterCoarseBox;
        public Vector4 WaterSwatch;
        public Vector4 Volcano;
        public Vector4 VolcanoInfo;
        public Vector4 LandFineBox;
        public Vector4 LandCoarseBox;
        public Vector4 RoadMaterialBox;
        public Vector4 RoadMaterialInfo;
        public Vector4 GroundSwatches;
        public Vector4 GroundSwatches2;
    }

    /// <summary>
    /// Eight Vector4 fields, 128 bytes.
    /// </summary>
    private struct SkyGradientConstants
    {
        public Vector4 Right;
        public Vector4 Up;
        public Vector4 Forward;
        public Vector4 SunDir;
        public Vector4 WorldUp;
        public Vector4 Horizon;
        public Vector4 Zenith;
        public Vector4 GlowColour;
    }
}
