/*
 * Output folder and collected evidence objects of a mission shot run.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct MissionShotScope
    {
        public string directory;
        public List<object> evidence;
    }
}
