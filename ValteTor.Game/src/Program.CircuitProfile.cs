namespace ValteTor.Game;

internal static partial class Program
{
    private struct CircuitProfile
    {
        /// <summary>
        /// A name with a width and a height, kept in one tuple field.
        /// </summary>
        public (string Name, int Width, int Height) profile;
    }
}
