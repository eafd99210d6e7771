/*
 * Immutable records carrying display values for animals, treasures, quests and quest choices, with
 * no logic beyond the value equality records provide.
 */
namespace ValteTor.Common.Browser;

public sealed record BrowserAnimal(
    int Id,
    string Name,
    string ModelKey,
    bool Discovered,
    string Habitat,
    string Behavior,
    int TamedCount,
    int Friendship,
    string PetName,
    string Hint,
    int BuildIndex);

public sealed record BrowserTreasure(int Id, string Name, string Emoji, string Hint, bool Found, bool Active);
public sealed record BrowserQuest(string Title, int Progress, int Target, int Reward, bool Done, bool Focused, string Hint);
public sealed record BrowserQuestChoice(string Title, int Target, int Reward, bool Active, bool CanStart, string Reason)
{
    /// <summary>
    /// Set only through an object initializer, not the positional constructor, so it stays null
    /// unless assigned.
    /// </summary>
    public string Description { get; init; }
    /// <summary>
    /// Defaults to false when an initializer omits it.
    /// </summary>
    public bool CanReplace { get; init; }
}
