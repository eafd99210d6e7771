namespace ValteTor.Game;

internal static partial class Program
{
    private struct zl
    {
        public int flyingVehicle;
    }
}
