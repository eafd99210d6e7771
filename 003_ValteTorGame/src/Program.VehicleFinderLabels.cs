namespace ValteTor.Game;

internal static partial class Program
{
    private struct zd
    {
        public string flightPrefix;
        public string vehicleName;
    }
}
