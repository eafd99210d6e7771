namespace ValteTor.Game;

internal static partial class Program
{
    private struct aap
    {
        public (string Name, int Width, int Height) profile;
    }
}
