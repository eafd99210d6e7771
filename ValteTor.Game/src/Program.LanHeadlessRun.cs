/*
 * Records one side of a headless LAN run from a driving loop. The loop calls Step for scripted
 * input and Observe for height samples, then calls WriteEvidence once to save a graph and a text
 * summary. The public counters and sync flags are set from outside and are only read here. Remote
 * heights stay NaN until a remote player first appears.
 */
using System.Text;
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// What one headless side did and saw: its own jump, the other side's height over time and
    /// the traffic. The evidence is a graph PNG plus a text summary.
    /// </summary>
    private sealed class LanHeadlessRun
    {
        private readonly string _role;
        private readonly Simulation _sim;
        private readonly float _localBaseY;
        /// <summary>
        /// One entry per Observe call. RemoteY is NaN for any call made without a remote player.
        /// </summary>
        private readonly List<(float Time, float LocalY, float RemoteY)> _samples = new();
        /// <summary>
        /// NaN means no remote position has been seen yet, and the first one sets both base and
        /// max.
        /// </summary>
        private float _localMaxY, _remoteBaseY = float.NaN, _remoteMaxY = float.NaN;
        private bool _jumped, _placed;

        /// <summary>
        /// Filled in by the caller, and this class only reports them.
        /// </summary>
        public int Snapshots, BlockDeltas, PeersSeen, RemoteSlot;
        /// <summary>
        /// -1 means the event has not happened yet.
        /// </summary>
        public long LocalJumpMs = -1, RemoteJumpSeenMs = -1;
        public bool RemoteSeen, EnvironmentSynced, WorldIdentitySynced;

        public LanHeadlessRun(string role, Simulation sim)
        {
            _role = role;
            _sim = sim;
            // The spawn height is both the jump baseline and the starting maximum.
            _localBaseY = _localMaxY = sim.Player.Position.Y;
        }

        /// <summary>
        /// The scripted player: standing still, one jump after two seconds, and on the host one
        /// block placed beside the spawn so an edit travels.
        /// </summary>
        public FrameInput Step(double t, Simulation sim)
        {
            var input = new FrameInput { HotbarSet = -1 };
            // Fires on the first call with t at or past 2.0 seconds, so t=2.5 gives LocalJumpMs
            // 2500.
            if (!_jumped && t >= 2.0)
            {
                _jumped = true;
                input.Jump = true;
                LocalJumpMs = (long)(t * 1000);
            }
            // Only the server places a block, once, at t of 1.0 or later. It puts Stone three
            // units along +X from the floored position, so (10.4, 64.0, -2.7) gives (13, 64, -3).
            if (_role == "server" && !_placed && t >= 1.0)
            {
                _placed = true;
                var p = sim.Player.Position;
                sim.World.Set((int)MathF.Floor(p.X) + 3, (int)MathF.Floor(p.Y), (int)MathF.Floor(p.Z), BlockType.Stone);
            }
            return input;
        }

        public void Observe(double t, NetRemotePlayer? remote)
        {
            float localY = _sim.Player.Position.Y;
            // The local maximum updates on every call, whether or not a remote is present.
            _localMaxY = MathF.Max(_localMaxY, localY);
            float remoteY = float.NaN;
            if (remote is { } other)
            {
                remoteY = other.Pos.Y;
                // The first remote sighting fixes the baseline that later rises are measured
                // against.
                if (float.IsNaN(_remoteBaseY)) _remoteBaseY = _remoteMaxY = remoteY;
                _remoteMaxY = MathF.Max(_remoteMaxY, remoteY);
                // The other side's jump shows as its height rising half a metre over where it stood.
                if (!RemoteSeen && remoteY > _remoteBaseY + 0.5f)
                {
                    // With a baseline of 64.0, the first sample above 64.5 latches this flag, so
                    // later samples cannot move the recorded time.
                    RemoteSeen = true;
                    RemoteJumpSeenMs = (long)(t * 1000);
                }
            }
            // Samples are appended even without a remote, which keeps the local curve continuous.
            _samples.Add(((float)t, localY, remoteY));
        }

        public bool WriteEvidence(string directory, int port, int duration, int localSlot)
        {
            // A blank directory skips all output and counts as success.
            if (string.IsNullOrWhiteSpace(directory)) return true;
            Directory.CreateDirectory(directory);
            string png = Path.Combine(directory, $"lan-{_role}-evidence.png");
            // Remote heights that were never observed are passed as 0 instead of NaN.
            bool pngOk = SaveLanHeadlessEvidencePng(png, _role, port, duration, Snapshots, localSlot, RemoteSlot, PeersSeen,
                LocalJumpMs, RemoteJumpSeenMs, _localBaseY, _localMaxY,
                float.IsNaN(_remoteBaseY) ? 0f : _remoteBaseY, float.IsNaN(_remoteMaxY) ? 0f : _remoteMaxY,
                BlockDeltas, RemoteSeen, EnvironmentSynced, WorldIdentitySynced, _samples);
            var text = new StringBuilder()
                .AppendLine($"role={_role}").AppendLine($"port={port}").AppendLine($"durationSeconds={duration}")
                .AppendLine($"snapshots={Snapshots}").AppendLine($"blockDeltas={BlockDeltas}").AppendLine($"peersSeen={PeersSeen}")
                .AppendLine($"localSlot={localSlot}").AppendLine($"remoteSlot={RemoteSlot}")
                .AppendLine($"localJumpMs={LocalJumpMs}").AppendLine($"remoteJumpSeenMs={RemoteJumpSeenMs}")
                .AppendLine($"remoteSeen={(RemoteSeen ? 1 : 0)}").AppendLine($"environmentSynced={(EnvironmentSynced ? 1 : 0)}")
                .AppendLine($"worldIdentitySynced={(WorldIdentitySynced ? 1 : 0)}").AppendLine($"evidencePng={png}")
                .AppendLine($"evidencePngValid={(pngOk ? 1 : 0)}");
            // The text summary is written even when the PNG step reports failure.
            File.WriteAllText(Path.Combine(directory, $"lan-{_role}-evidence.txt"), text.ToString());
            Console.WriteLine($"[lan-{_role}] evidence={png} valid={pngOk}");
            // The return value reflects only the PNG result.
            return pngOk;
        }
    }
}
