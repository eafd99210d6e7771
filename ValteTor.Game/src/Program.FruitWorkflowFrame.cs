/*
 * Bundles what one render profile needs: simulation, settings, renderer, surface, size and output
 * folder.
 */
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct FruitWorkflowFrame
    {
        /// <summary>
        /// Called with a pass flag and a label, like the (ok, label) callback the factory smoke run
        /// passes on.
        /// </summary>
        public Action<bool, string> check;
        public string profile;
        public Simulation sim;
        public Settings settings;
        public WorldRenderer renderer;
        public OffscreenSurface surface;
        public int width;
        public int height;
        public string folder;
    }
}
