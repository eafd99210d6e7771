/*
 * Shared state of a menu shot run: report text, failure count, output folder and simulation.
 */
using System.Text;
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct MenuShotScope
    {
        public StringBuilder report;
        public int failures;
        public string directory;
        public Simulation sim;
    }
}
