/*
 * Tallies an all-games LAN run: it counts checks and failures, builds the report text, counts TCP
 * and movement frames, and keeps a stopwatch.
 */
using System.Diagnostics;
using System.Text;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct AllGamesLanTally
    {
        public int checks;
        public int failures;
        public StringBuilder report;
        public int tcpFrames;
        public int movementFrames;
        public Stopwatch clock;
    }
}
