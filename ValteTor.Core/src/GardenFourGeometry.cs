using System;
using System.Numerics;

namespace ValteTor.Core
{
    /// <summary>
    /// The geometry the four-in-a-row frame is built to, gathered where both
    /// the builder and the play can reach it so the two cannot drift apart.
    /// </summary>
    public static class GardenFourGeometry
    {
        public const float ColumnPitch = 1.2f;
        public const float RowPitch = 1f;
        public const float FrameZ = -3f;
        public const float BottomY = 0.8f;
        public const float LaneNear = -1.6f;
        public const float LaneFar = 6.5f;

        /// Local x of the middle of a column, the centre column at zero.
        public static float ColumnX(int column) => (column - 3) * ColumnPitch;

        /// Height of the middle of a row, row zero at the top.
        public static float RowY(int row) => BottomY + (5 - row) * RowPitch + 0.5f;

        /// The column in front of a local x, or -1 when it is beside the frame.
        public static int ColumnAt(float x)
        {
            // Adding 3.5 shifts the centre column's middle to 3.5, so each column spans ±0.6
            // around ColumnX. For example, x = 0.7 gives floor(4.08) = 4.
            var column = (int)MathF.Floor(x / ColumnPitch + 3.5f);
            if (column < 0 || column >= FourInRowGame.Columns)
                return -1;
            return column;
        }

        public static (Vector3 Min, Vector3 Max)[] FrameSolids()
            => new[] { (new Vector3(-4.5f, 0, -3.3f), new Vector3(4.5f, 7.2f, -2.7f)) };
    }
}
