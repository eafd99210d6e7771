/*
 * A plot's origin offset on the horizontal x and z axes.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct PlotFrame
    {
        public float ox;
        public float oz;
    }
}
