namespace ValteTor.Game;

internal static partial class Program
{
    private struct ly
    {
        public string scope;
    }
}
