/*
 * Holds one story figure pose as a struct with a public field.
 */
using ValteTor.Core;

namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    private struct StoryPoseScope
    {
        public TownStoryFigurePose pose;
    }
}
