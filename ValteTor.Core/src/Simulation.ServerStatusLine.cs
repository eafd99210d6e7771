namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// One server status report: its text line, the round trip in milliseconds, where it came
    /// from, the server's load (0-1), its view range in blocks, and whether the link is up and the
    /// world in step.
    /// </summary>
    public sealed record ServerStatusLine(string Text, long RoundTripMilliseconds, string Source,
        float Load, int ViewBlocks, bool Connected, bool Synced);

    /// <summary>The last server status reported; null until the first report.</summary>
    public ServerStatusLine? ServerStatus { get; private set; }

    public void UpdateServerStatus(string text, long roundTripMilliseconds, string source,
        float load, int viewBlocks, bool connected, bool synced) =>
        ServerStatus = new(text, roundTripMilliseconds, source, load, viewBlocks, connected, synced);
}
