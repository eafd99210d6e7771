using System.Numerics;
using Vortice.Direct3D11;
using ValteTor.Core;

namespace ValteTor.Render;

/// <summary>
/// One mesh that may cast into the sun shadow map: its buffers and index count, the anchor its
/// vertices are relative to, its bounds around that anchor and a version for the map's
/// fingerprint. Instanced casters carry the 24-byte planet-part instance buffer and its count.
/// </summary>
internal readonly record struct NativeSunCaster(ID3D11Buffer Vertices, ID3D11Buffer Indices, int Count,
    PlanetVector Anchor, Vector3 Minimum, Vector3 Maximum, long Version,
    ID3D11Buffer? Instances = null, int InstanceCount = 1);
