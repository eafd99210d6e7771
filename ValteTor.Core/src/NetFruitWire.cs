/*
 * Immutable value records for a sequenced fruit action request at a coordinate, and one identity's
 * fruit counts with a message.
 */
namespace ValteTor.Core;

public readonly record struct NetFruitRequest(
    int Sequence, byte LocalSlot, FruitAction Action,
    int ItemId, int Count, int X, int Y, int Z)
{
    public const int MaxPerMessage = 32;
    public const int MaxPending = 256;
}

public readonly record struct NetFruitBag(
    string Identity, int Apples, int Melons, int Oranges,
    int Strawberries, int Sequence, string Message);
