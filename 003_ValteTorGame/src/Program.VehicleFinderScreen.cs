namespace ValteTor.Game;

internal static partial class Program
{
    private struct ze
    {
        public (string Name, int Width, int Height) profile;
    }
}
