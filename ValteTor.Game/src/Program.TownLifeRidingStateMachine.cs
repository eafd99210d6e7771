/*
 * Carries the id of a town life riding state.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct TownLifeRidingStateMachine
    {
        public string id;
    }
}
