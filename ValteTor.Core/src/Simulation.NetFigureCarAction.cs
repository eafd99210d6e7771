namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Values of NetFigureCarInput.Action: a client asks to get in, to get out, or to be taken out
    /// and sent home.
    /// </summary>
    private static class NetFigureCarAction
    {
        public const int None = 0;
        public const int Enter = 1;
        public const int Eject = 2;
        public const int Abandon = 3;
    }
}
