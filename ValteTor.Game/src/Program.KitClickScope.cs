/*
 * Carries two float coordinates, ndcX and ndcY, with a Simulation and a Settings value.
 */
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct KitClickScope
    {
        public float ndcX;
        public float ndcY;
        public Simulation sim;
        public Settings st;
    }
}
