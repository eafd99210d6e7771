namespace ValteTor.Game;

internal static partial class Program
{
    private struct xz
    {
        public (string Name, int Dpi, int Width, int Height) size;
    }
}
