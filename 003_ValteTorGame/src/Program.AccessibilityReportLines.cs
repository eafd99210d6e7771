namespace ValteTor.Game;

internal static partial class Program
{
    private struct aaf
    {
        public List<string> widgetLines;
        public string[] actionLines;
    }
}
