namespace ValteTor.Core;


/// <summary>
/// Wire constants shared by client and host.
/// </summary>
public static class NetProtocol
{
    /// <summary>Current wire protocol version.</summary>
    public const int CurrentVersion = 45;
/// <summary>
/// Maximum byte length of a serialized snapshot.
/// </summary>
    public const int MaximumSnapshotBytes = 8 * 1024 * 1024;

    /// <summary>Highest valid emote id; larger values normalize to 0.</summary>
    public const byte MaxEmoteId = 12;

    /// <summary>
    /// Out-of-range emote ids become 0 instead of being rejected, so a bad value never drops the
    /// packet.
    /// </summary>
    public static byte NormalizeEmoteId(byte value) => value > MaxEmoteId ? (byte)0 : value;
}
