/*
 * Collects signal state text in a string builder.
 */
using System.Text;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct SignalDump
    {
        public StringBuilder state;
    }
}
