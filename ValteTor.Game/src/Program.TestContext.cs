namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// State of one button-coverage run, passed by ref to every helper: whether samples are saved,
    /// the failure count, the size the last image builder reported and the click-walk counters.
    /// </summary>
    private struct TestContext
    {
        public bool saveSamples;
        public int failures;
        public int outW;
        public int outH;
        public int walkedScreens;
        public int walkedButtons;
    }
}
