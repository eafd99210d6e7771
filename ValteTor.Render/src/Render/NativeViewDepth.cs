/*
 * Builds a left-handed perspective projection, passing near and far swapped when reversed depth is
 * requested.
 */
using System.Numerics;

namespace ValteTor.Render;

internal static class NativeViewDepth
{
    internal static Matrix4x4 Projection(float fov, float aspect, float near, float far, bool reversed) =>
        Core.Mathx.PerspectiveFovLH(fov, aspect, reversed ? far : near, reversed ? near : far);
}
