namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// One fixed resident of a Disney history or Harry Potter set: name, role, place, reason, what
    /// it is doing and what comes next.
    /// </summary>
    private readonly record struct DisneyHistoryResident(string Name, string Role, string Station, string Reason,
        string Doing, string Next);
}
