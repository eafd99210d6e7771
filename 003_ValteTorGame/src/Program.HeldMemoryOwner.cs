namespace ValteTor.Game;

internal static partial class Program
{
    private struct mb
    {
        public string owner;
        public Type type;
    }
}
