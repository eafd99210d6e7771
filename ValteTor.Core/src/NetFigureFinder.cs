/*
 * Carries one local figure's slot and position, plus yaw and pitch when the figure has a facing.
 * The two-argument constructor zeroes both angles and leaves HasFacing false. The yaw-only
 * constructor chains to the four-argument one with pitch 0, so any constructor given a yaw sets
 * HasFacing true.
 */
using System.Buffers.Binary;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;

namespace ValteTor.Core
{
    /// <summary>A local figure's position and (optional) facing.</summary>
    public readonly struct NetFigureFinder
    {
        public readonly byte LocalSlot;
        public readonly Vector3 Pos;
        /// <summary>Rig yaw, valid when <see cref="HasFacing"/>.</summary>
        public readonly float Yaw;
        /// <summary>Rig head pitch, valid when <see cref="HasFacing"/>.</summary>
        public readonly float Pitch;
        /// <summary>
        /// Check this before reading Yaw or Pitch, which are 0 when it is false.
        /// </summary>
        public readonly bool HasFacing;
        public NetFigureFinder(byte localSlot, Vector3 position)
        {
            LocalSlot = localSlot;
            Pos = position;
            Yaw = Pitch = 0f;
            HasFacing = false;
        }
        public NetFigureFinder(byte localSlot, Vector3 position, float yaw)
            : this(localSlot, position, yaw, 0f)
        {
        }
        public NetFigureFinder(byte localSlot, Vector3 position, float yaw, float pitch)
        {
            LocalSlot = localSlot;
            Pos = position;
            Yaw = yaw;
            Pitch = pitch;
            HasFacing = true;
        }
    }
}
