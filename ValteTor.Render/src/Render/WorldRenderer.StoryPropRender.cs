using System.Numerics;

namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    /// <summary>
    /// This frame's pose of one loose story prop: whether a story has moved it away from its home,
    /// and the move from its home in the building to where it is now, in town-anchor space.
    /// </summary>
    private struct StoryPropRender
    {
        public bool Active;
        public Matrix4x4 Move;
    }
}
