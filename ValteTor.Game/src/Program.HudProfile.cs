/*
 * Wraps one unnamed tuple of a string and three integers.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct HudProfile
    {
        public (string, int, int, int) profile;
    }
}
