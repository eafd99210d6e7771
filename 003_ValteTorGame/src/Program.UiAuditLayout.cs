namespace ValteTor.Game;

internal static partial class Program
{
    private struct yi
    {
        public bool split;
    }
}
