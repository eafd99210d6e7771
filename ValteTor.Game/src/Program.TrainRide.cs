/*
 * Records whether a train ride exists.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct TrainRide
    {
        public bool exists;
    }
}
