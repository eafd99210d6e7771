using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct uj
    {
        public float ndcX;
        public float ndcY;
        public Simulation sim;
        public Settings st;
    }
}
