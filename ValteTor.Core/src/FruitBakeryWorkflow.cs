/*
 * Immutable snapshot of a fruit bakery's stock, timer, output and permission reasons.
 */
namespace ValteTor.Core;

public readonly record struct FruitBakeryWorkflow(
    bool Valid,
    int StoredFruit,
    bool Running,
    bool Blocked,
    int SecondsRemaining,
    BlockType OutputBlock,
    bool CanBake,
    bool CanDeliver,
    string Status,
    string BakeReason,
    string DeliverReason)
{
    /// <summary>
    /// These are init-only and outside the positional constructor, so unless set they stay false
    /// and empty.
    /// </summary>
    public bool CanAccess { get; init; } = false;
    public string AccessReason { get; init; } = "";
}
