namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// A ridden horse's stride, kept per horse: the ground it stands on, how high it is off it in a
    /// jump and how fast it rises, and the gallop swing and its phase.
    /// </summary>
    private sealed class HorseGait
    {
        public float Ground;
        public float Hop;
        public float Rise;
        public float Swing;
        public float Phase;
    }
}
