using System.Numerics;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Common.Browser;

public sealed partial class PlanetaryVisualCapture
{
    /// <summary>
    /// State of one legacy column build (see LegacyColumnSteps): the column's world origin, its
    /// chart when it has one, its offset from the planet centre and the smallest curvature drop
    /// across it.
    /// </summary>
    private sealed class LegacyColumnState
    {
        public ChunkAddress address;
        public int wx, wz;
        public PlanetarySurfaceChart chart;
        public int bx, bz;
        public int minDrop;
        public Func<BrickPartPlacement, int> plateOffset;
        /// <summary>
        /// Moves charted vertices from world space to the column origin the anchor names.
        /// </summary>
        internal void MoveToColumnOrigin(List<Vertex> vertices)
        { for (int i = 0; i < vertices.Count; i++) { var v = vertices[i]; v.Pos -= new Vector3(wx, 0, wz); vertices[i] = v; } }
        /// <summary>
        /// Plates to lower world column x,z so it follows the curvature: the column's own drop
        /// below the shallowest drop the anchor sits at, five plates per block.
        /// </summary>
        internal int ColumnPlateOffset(int x, int z) => -(PlanetaryLegacyTerrain.ColumnDrop(address.Body, bx + x - wx, bz + z - wz) - minDrop) * 5;
        /// <summary>
        /// A part follows the drop of the block column its stud origin stands on.
        /// </summary>
        internal int PlateOffset(BrickPartPlacement part) => ColumnPlateOffset(part.StudX >> 1, part.StudZ >> 1);
    }
}
