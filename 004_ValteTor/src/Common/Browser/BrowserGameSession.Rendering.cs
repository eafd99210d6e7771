using System.Numerics;
using System.Runtime.CompilerServices;
using ValteTor.Core;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
    /// <summary>
    /// Record equality compares every field, so any change in a count, fingerprint, profile or
    /// center makes two otherwise matching states unequal.
    /// </summary>
    private sealed record DistantTerrainState(
        World World,
        TextureAtlas Atlas,
        Vector2 Center,
        float Far,
        int Edits,
        int Places,
        int Breaks,
        ulong TopsFingerprint,
        SpaceBody Body,
        string SpaceProfile,
        BrowserChunkMesh Mesh);
}
