using System.Text;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct mn
    {
        public string directory;
        public List<bj<string, string, int, int, long, string, string, string>> shots;
        public int checks;
        public int failures;
        public StringBuilder report;
    }
}
