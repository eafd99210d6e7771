/*
 * Output folder, collected check objects and failure count of a shot audit.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct ShotAuditReport
    {
        public string directory;
        public List<object> checks;
        public int failures;
    }
}
