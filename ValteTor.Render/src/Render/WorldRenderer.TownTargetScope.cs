/*
 * Private WorldRenderer struct whose only field is one Vector3, at.
 */
using System.Numerics;

namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    private struct TownTargetScope
    {
        public Vector3 at;
    }
}
