using System;
using System.Numerics;

namespace ValteTor.Core
{
    /// <summary>
    /// Maps between a cube face's local frame and the world frame. Each face
    /// is an exact 90-degree rotation within the unit cell.
    /// </summary>
    public readonly struct PlanetaryCellFrame
    {
        /// <summary>
        /// 0 and 1 are the +Y and -Y sides, 2 and 3 the X sides, 4 and 5 the Z sides.
        /// </summary>
        readonly int _side;
        PlanetaryCellFrame(int side) => _side = side;

        public bool IsIdentity => _side == 0;

        /// <summary>The local up direction expressed in world space.</summary>
        public Vector3 Up => ToWorldDirection(Vector3.UnitY);

        /// <summary>Selects the cube side for the centre of a cell. Ties
        /// prefer the Y sides, then the X sides.</summary>
        public static PlanetaryCellFrame For(PlanetCell cell)
        {
            // Cell centres sit at half-integers, so no coordinate is zero and the sign test never
            // meets an exact zero.
            double x = cell.X + 0.5, y = cell.Y + 0.5, z = cell.Z + 0.5;
            // Ties resolve by order: Y wins over X and Z, then X over Z, so edge and corner cells
            // map to one side.
            if (Math.Abs(y) >= Math.Abs(x) && Math.Abs(y) >= Math.Abs(z)) return new PlanetaryCellFrame(y >= 0 ? 0 : 1);
            if (Math.Abs(x) >= Math.Abs(z)) return new PlanetaryCellFrame(x >= 0 ? 2 : 3);
            return new PlanetaryCellFrame(z >= 0 ? 4 : 5);
        }

        public Vector3 ToWorldPoint(Vector3 p)
        {
            switch (_side)
            {
                // Points rotate inside the unit cell, so 1 - v replaces negation and keeps the
                // cell in [0, 1]; local (0,1,0) on side 1 becomes (0,0,1).
                case 1: return new Vector3(p.X, 1f - p.Y, 1f - p.Z);
                case 2: return new Vector3(p.Y, 1f - p.X, p.Z);
                case 3: return new Vector3(1f - p.Y, p.X, p.Z);
                case 4: return new Vector3(p.X, 1f - p.Z, p.Y);
                case 5: return new Vector3(p.X, p.Z, 1f - p.Y);
                default: return p;
            }
        }
        /// <summary>
        /// Each case undoes the matching ToWorldPoint case; both must change together.
        /// </summary>
        public Vector3 ToLocalPoint(Vector3 p)
        {
            switch (_side)
            {
                case 1: return new Vector3(p.X, 1f - p.Y, 1f - p.Z);
                case 2: return new Vector3(1f - p.Y, p.X, p.Z);
                case 3: return new Vector3(p.Y, 1f - p.X, p.Z);
                case 4: return new Vector3(p.X, p.Z, 1f - p.Y);
                case 5: return new Vector3(p.X, 1f - p.Z, p.Y);
                default: return p;
            }
        }
        /// <summary>
        /// Directions use the same rotations with no 1 - offset, since they carry no position.
        /// </summary>
        public Vector3 ToWorldDirection(Vector3 p)
        {
            switch (_side)
            {
                case 1: return new Vector3(p.X, -p.Y, -p.Z);
                case 2: return new Vector3(p.Y, -p.X, p.Z);
                case 3: return new Vector3(-p.Y, p.X, p.Z);
                case 4: return new Vector3(p.X, -p.Z, p.Y);
                case 5: return new Vector3(p.X, p.Z, -p.Y);
                default: return p;
            }
        }
        /// <summary>
        /// Inverse of ToWorldDirection for the same side.
        /// </summary>
        public Vector3 ToLocalDirection(Vector3 p)
        {
            switch (_side)
            {
                case 1: return new Vector3(p.X, -p.Y, -p.Z);
                case 2: return new Vector3(-p.Y, p.X, p.Z);
                case 3: return new Vector3(p.Y, -p.X, p.Z);
                case 4: return new Vector3(p.X, p.Z, -p.Y);
                case 5: return new Vector3(p.X, -p.Z, p.Y);
                default: return p;
            }
        }

        /// <summary>Converts local bounds to the world-space axis-aligned
        /// bounds of the same box.</summary>
        public void TransformBounds(ref Vector3 low, ref Vector3 high)
        {
            // Rotation can swap which corner is smaller on an axis, so the corners are re-sorted
            // per component.
            var a = ToWorldPoint(low);
            var b = ToWorldPoint(high);
            low = Vector3.Min(a, b);
            high = Vector3.Max(a, b);
        }
    }
}
