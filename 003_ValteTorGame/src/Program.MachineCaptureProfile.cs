namespace ValteTor.Game;

internal static partial class Program
{
    private struct lt
    {
        public (string Name, int Width, int Height) profile;
    }
}
