using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct P4FRelativeHandoff
    {
        public Simulation sim;
    }
}
