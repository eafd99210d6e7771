namespace ValteTor.Game;

internal static partial class Program
{
    private struct P4AShotReport
    {
        public string directory;
        public List<object> checks;
        public int failures;
    }
}
