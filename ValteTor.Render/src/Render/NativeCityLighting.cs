/*
 * Checks a flat float array of light records and copies it into a fixed struct of eight position
 * and colour slots for a shader constant buffer. If any record is malformed or out of range, the
 * whole packet is rejected and an all-default struct with a count of zero is returned.
 */
using System;
using System.Numerics;
using Vortice.Direct3D11;

namespace ValteTor.Render;

// The D3D11 mesh shader receives up to eight local light positions/colours; Info.X holds the light count.
internal struct NativeCityLightConstants
{
    public Vector4 Info; public Vector4 Offset;
    public Vector4 Position0, Position1, Position2, Position3, Position4, Position5, Position6, Position7;
    public Vector4 Colour0, Colour1, Colour2, Colour3, Colour4, Colour5, Colour6, Colour7;
    /// <summary>
    /// Indices 0 to 7 are the only valid slots. Any other index throws.
    /// </summary>
    public void Set(int i, Vector4 position, Vector4 colour)
    { switch (i) { case 0: Position0 = position; Colour0 = colour; break; case 1: Position1 = position; Colour1 = colour; break; case 2: Position2 = position; Colour2 = colour; break; case 3: Position3 = position; Colour3 = colour; break; case 4: Position4 = position; Colour4 = colour; break; case 5: Position5 = position; Colour5 = colour; break; case 6: Position6 = position; Colour6 = colour; break; case 7: Position7 = position; Colour7 = colour; break; default: throw new ArgumentOutOfRangeException(nameof(i)); } }
    public readonly Vector4 Position(int i) => i switch { 0 => Position0, 1 => Position1, 2 => Position2, 3 => Position3, 4 => Position4, 5 => Position5, 6 => Position6, 7 => Position7, _ => throw new ArgumentOutOfRangeException(nameof(i)) };
}

internal static class NativeCityLighting
{
    public static NativeCityLightConstants Pack(float[]? packet, bool enabled)
    {
        // Each light takes eight floats, so valid lengths are 0, 8, …, 64. A length of 24, for
        // example, gives three lights.
        if (!enabled || packet == null || packet.Length > 64 || packet.Length % 8 != 0) return default;
        NativeCityLightConstants c = default;
        for (int i = 0; i < packet.Length; i += 8)
        {
            // Each record holds xyz, w and rgb, a: position components within ±25,000,000, w in
            // (0, 16], colour channels in [0, 1] and the last value in [0, 4].
            for (int j = 0; j < 8; j++) if (!float.IsFinite(packet[i + j])) return default;
            // Eight constant slots, filled in the produced order.
            if (MathF.Max(MathF.Abs(packet[i]), MathF.Max(MathF.Abs(packet[i + 1]), MathF.Abs(packet[i + 2]))) > 25_000_000f
                || packet[i + 3] <= 0 || packet[i + 3] > 16 || packet[i + 7] < 0 || packet[i + 7] > 4
                || packet[i + 4] < 0 || packet[i + 4] > 1 || packet[i + 5] < 0 || packet[i + 5] > 1
                || packet[i + 6] < 0 || packet[i + 6] > 1) return default;
            c.Set(i / 8, new(packet[i], packet[i + 1], packet[i + 2], packet[i + 3]), new(packet[i + 4], packet[i + 5], packet[i + 6], packet[i + 7]));
        }
        // The count is written only after every record has passed its checks. For example, 24
        // floats give Info.X = 3.
        c.Info.X = packet.Length / 8;
        return c;
    }
}
