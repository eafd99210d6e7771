using Vortice.Direct3D11;

namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    /// <summary>
    /// The outer walls of one town model at one distance level. Geometry is uploaded on first use
    /// by EnsureTownShell and released again when no active view needs it.
    /// </summary>
    private sealed class TownShell
    {
        public TownShell(RealTownPack.Model source, int level, int factor)
        {
            Source = source;
            Level = level;
            Factor = factor;
        }

        public readonly RealTownPack.Model Source;
        /// <summary>Distance level, 0 nearest.</summary>
        public readonly int Level;
        /// <summary>Cell merge factor used when the model carries no coarser level of its own.</summary>
        public readonly int Factor;
        public ID3D11Buffer? Vertices;
        public ID3D11Buffer? Indices;
        public int IndexCount;
        public long GpuBytes;

        public void Release()
        {
            Vertices?.Dispose();
            Indices?.Dispose();
            Vertices = null;
            Indices = null;
            IndexCount = 0;
            GpuBytes = 0;
        }
    }
}
