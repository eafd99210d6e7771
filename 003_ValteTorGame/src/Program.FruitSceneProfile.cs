namespace ValteTor.Game;

internal static partial class Program
{
    private struct kp
    {
        public (string Name, int Width, int Height) profile;
    }
}
