/*
 * Offscreen surface and folder where a scenario's evidence images go.
 */
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct ScenarioEvidence
    {
        public OffscreenSurface surface;
        public string folder;
    }
}
