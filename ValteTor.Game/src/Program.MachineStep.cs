/*
 * Carries the scope label that a machine step reports under.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct MachineStep
    {
        public string scope;
    }
}
