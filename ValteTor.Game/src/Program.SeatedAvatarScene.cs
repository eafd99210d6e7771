/*
 * A chair position, a reflected mesh field and the renderer for a seated avatar.
 */
using System.Numerics;
using System.Reflection;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct SeatedAvatarScene
    {
        public Vector3 chair;
        public FieldInfo meshField;
        public WorldRenderer renderer;
    }
}
