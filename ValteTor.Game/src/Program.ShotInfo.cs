/*
 * Carries the name of one shot.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct ShotInfo
    {
        public string name;
    }
}
