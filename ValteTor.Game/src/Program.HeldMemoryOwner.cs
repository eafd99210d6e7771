/*
 * Pairs an owner label string with a runtime Type as one value.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct HeldMemoryOwner
    {
        public string owner;
        public Type type;
    }
}
