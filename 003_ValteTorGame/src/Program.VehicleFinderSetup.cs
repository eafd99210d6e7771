namespace ValteTor.Game;

internal static partial class Program
{
    private struct zj
    {
        public int players;
    }
}
