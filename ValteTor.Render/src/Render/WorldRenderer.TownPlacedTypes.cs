/*
 * Holds the placement and per-layer state types for WorldRenderer's town drawing. TownPlaces
 * chains several entries under one (position, tile) key, with separate opaque and blend chains
 * chosen by a flag. TownPlacedLayer owns one layer's GPU buffers and the per-instance arrays used
 * when drawing it.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Vortice.Direct3D11;
using ValteTor.Core;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable {
    private readonly partial record struct TownFigureSlot {
    }

    private readonly record struct TownDoorSlot(int Key, int Slot, Matrix4x4 Local, Matrix4x4 Place, Vector3 Hinge, float Angle, Vector2 Swatch, float Shade);

    private sealed class TownPlaces {
        /// <summary>
        /// Builds a backward chain per key. The dictionary holds the newest index plus one, and the
        /// matching Before list holds, at each index, the entry added before it. For example,
        /// adding indices 3 then 7 under one key gives Opaque[key]=8, before[7]=4 and before[3]=0.
        /// Walking 8 leads to index 7, then 4 leads to index 3, and 0 ends the chain.
        /// </summary>
        public void Add(bool glass, uint position, int tile, uint index) {
            var placed = glass ? Blend : Opaque;
            var before = glass ? BlendBefore : OpaqueBefore;
            // Pads with zeros so the list can be written at index even when indices arrive out of
            // order or skip values.
            while (before.Count <= index) {
                before.Add(0u);
            }

            // A missing key yields 0, which marks the end of the chain, so stored links are always
            // an index plus one.
            before[(int)index] = placed.GetValueOrDefault((position, tile));
            placed[(position, tile)] = index + 1u;
        }

        public readonly Dictionary<(uint, int), uint> Opaque = new();
        public readonly Dictionary<(uint, int), uint> Blend = new();
        public readonly List<uint> OpaqueBefore = new();
        public readonly List<uint> BlendBefore = new();
    }

    private sealed class TownPlacedLayer {
        public int[] ProfileOf;
        public ID3D11Buffer Instances;
        public ID3D11Buffer Vertices;
        public ID3D11Buffer Indices;
        public ID3D11Buffer Normals;
        public ID3D11Buffer BlendVertices;
        public ID3D11Buffer BlendIndices;
        public ID3D11Buffer BlendNormals;
        public int VisibleCount;

        /// <summary>
        /// Each buffer is disposed only if it is not null, since a layer may lack some of them.
        /// Shadows is cleared afterward so the list no longer holds the disposed pairs.
        /// </summary>
        public void Dispose() {
            Instances?.Dispose();
            Vertices?.Dispose();
            Indices?.Dispose();
            Normals?.Dispose();
            BlendVertices?.Dispose();
            BlendIndices?.Dispose();
            BlendNormals?.Dispose();
            foreach (var shadow in Shadows) {
                shadow.Item1?.Dispose();
                shadow.Item2?.Dispose();
            }

            Shadows.Clear();
        }

        public TownBatch[] Batches = Array.Empty<TownBatch>();
        public TownRange[] Ranges = Array.Empty<TownRange>();
        public TownInstance[] Data = Array.Empty<TownInstance>();
        public TownInstance[] Original = Array.Empty<TownInstance>();
        public TownInstance[] Visible = Array.Empty<TownInstance>();
        public bool[] Hidden = Array.Empty<bool>();
        public bool[] Interior = Array.Empty<bool>();
        public bool[] StudNear = Array.Empty<bool>();
        public bool[] Occluded = Array.Empty<bool>();
        public (Vector3, Vector3)[] Bounds = Array.Empty<(Vector3, Vector3)>();
        public float[] Distances = Array.Empty<float>();
        public byte[] Levels = Array.Empty<byte>();
        public readonly Dictionary<long, int> PartSlots = new();
        public readonly HashSet<long> HiddenParts = new();
        public int PartRevision = -1;
        public readonly List<(ID3D11Buffer, ID3D11Buffer, int, Vector3, Vector3)> Shadows = new();
        public bool PackDirty = true;
    }

    private readonly record struct StorySource(int Figure, Vector3 Foot, Vector3 Forward, Vector3 Up, Matrix4x4 Place);

    private readonly record struct StoryPropSource(TownStoryPropSource Source, Vector3 Foot, Matrix4x4 Place);
}
