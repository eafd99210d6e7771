using System.Collections.Generic;

namespace ValteTor.Render;

/// <summary>Opaque and transparent geometry plus brick stud and object data built for one chunk.</summary>
public sealed class MeshData
{
    public readonly List<Vertex> Opaque = new();
    public readonly List<uint> OpaqueIdx = new();
    public readonly List<Vertex> Blend = new();
    public readonly List<uint> BlendIdx = new();
    public readonly List<float> BrickStuds = new();
    public readonly List<float> BrickObjects = new();

    public bool CompactBrickStuds;
    public int BodyVertexCount;
    public int BodyIndexCount;
    /// <summary>
    /// -1 in both ground stud bounds means no ground stud range is set; Reset restores this.
    /// </summary>
    public int GroundStudStart = -1;
    public int GroundStudEnd = -1;
    public int MaxY;

    /// <summary>True when there is nothing to draw.</summary>
    public bool Empty =>
        OpaqueIdx.Count == 0 && BlendIdx.Count == 0 && BrickStuds.Count == 0 && BrickObjects.Count == 0;

    /// <summary>Bytes reserved by the list capacities (44 bytes per vertex, 4 per index or float).</summary>
    internal long ReservedBytes =>
        ((long)Opaque.Capacity + Blend.Capacity) * Vertex.Stride
        + ((long)OpaqueIdx.Capacity + BlendIdx.Capacity + BrickStuds.Capacity + BrickObjects.Capacity) * 4L;

    /// <summary>
    /// Clears contents but keeps list capacities, so the instance can be refilled without
    /// reallocating and ReservedBytes stays as it was.
    /// </summary>
    public void Reset()
    {
        Opaque.Clear();
        OpaqueIdx.Clear();
        Blend.Clear();
        BlendIdx.Clear();
        BrickStuds.Clear();
        BrickObjects.Clear();
        CompactBrickStuds = false;
        BodyVertexCount = 0;
        BodyIndexCount = 0;
        GroundStudStart = -1;
        GroundStudEnd = -1;
        MaxY = 0;
    }

    /// <summary>Copies all data into a new instance whose lists are sized exactly to their contents.</summary>
    public MeshData ExactCopy()
    {
        // Scalar fields are copied first; the lists are readonly and filled below.
        var copy = new MeshData
        {
            CompactBrickStuds = CompactBrickStuds,
            BodyVertexCount = BodyVertexCount,
            BodyIndexCount = BodyIndexCount,
            GroundStudStart = GroundStudStart,
            GroundStudEnd = GroundStudEnd,
            MaxY = MaxY,
        };

        // Capacity is set before AddRange so each list allocates once at exactly its count, with
        // no growth slack; ReservedBytes on the copy then reports only what the data needs.
        // Setting capacity to zero on an empty source is allowed.
        copy.Opaque.Capacity = Opaque.Count;
        copy.OpaqueIdx.Capacity = OpaqueIdx.Count;
        copy.Blend.Capacity = Blend.Count;
        copy.BlendIdx.Capacity = BlendIdx.Count;
        copy.BrickStuds.Capacity = BrickStuds.Count;
        copy.BrickObjects.Capacity = BrickObjects.Count;

        copy.Opaque.AddRange(Opaque);
        copy.OpaqueIdx.AddRange(OpaqueIdx);
        copy.Blend.AddRange(Blend);
        copy.BlendIdx.AddRange(BlendIdx);
        copy.BrickStuds.AddRange(BrickStuds);
        copy.BrickObjects.AddRange(BrickObjects);
        return copy;
    }
}
