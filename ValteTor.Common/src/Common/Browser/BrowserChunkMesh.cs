/*
 * Immutable record for one chunk's mesh, with separate opaque and blend vertex and index arrays.
 */
using System;
using ValteTor.Core;

namespace ValteTor.Common.Browser;

public sealed record BrowserChunkMesh(
    int X,
    int Z,
    int Version,
    int MaxY,
    float[] OpaqueVertices,
    uint[] OpaqueIndices,
    float[] BlendVertices,
    uint[] BlendIndices)
{
    public const int VertexComponents = 11;
    /// <summary>
    /// For example, X = -1 and Z = 3 give the key "-1:3".
    /// </summary>
    public string Key => X.ToString() + ":" + Z.ToString();
    public int OriginX => X * Chunk.SX;
    public int OriginZ => Z * Chunk.SZ;
}
