/*
 * Holds one mesh's vertices and indices, split into opaque and blend lists.
 */
using ValteTor.Core;

namespace ValteTor.Render;

public sealed class MeshData
{
    public readonly List<Vertex> Opaque = new(), Blend = new();
    public readonly List<uint> OpaqueIdx = new(), BlendIdx = new();
    public int MaxY;
    /// <summary>
    /// Only index counts matter here; vertices without indices still read as empty.
    /// </summary>
    public bool Empty => OpaqueIdx.Count == 0 && BlendIdx.Count == 0;
}
