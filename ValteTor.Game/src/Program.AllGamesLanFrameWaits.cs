using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>The two waits of one lock-step TCP frame: the host reading this frame's guest input,
    /// then the guest reading the snapshot the host broadcast.</summary>
    private sealed class AllGamesLanFrameWaits
    {
        public AllGamesLanScope playtest;
        public List<(int, string, NetInput)> batch;
        public NetSnapshot received;

        /// <summary>
        /// Ready once the host's inputs hold the guest's slot with the sequence number just sent, so
        /// a stale batch from an earlier frame is never taken.
        /// </summary>
        internal bool ReadCurrentBatch()
        {
            var inputs = playtest.server.ReadAllInputs();
            if (!inputs.Any(peer => peer.Item1 == playtest.client.MySlot && peer.Item3.EntityActionSequence == playtest.sequence))
                return false;
            batch = inputs;
            return true;
        }

        internal bool ReceiveSnapshot() => (received = playtest.client.ConsumeLatest()) != null;
    }
}
