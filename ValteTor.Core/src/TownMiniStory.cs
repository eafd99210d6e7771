/*
 * Immutable records describe a small town activity, with its capabilities, total duration and an
 * array of steps, each naming a primitive and an action.
 */
namespace ValteTor.Core;

/// <summary>
/// Unless given, a step uses the Station target, zero duration and an empty prop.
/// </summary>
public readonly record struct TownMiniStoryStep(TownMiniStoryPrimitive Kind, TownStoryAction Action,
    TownMiniStoryTarget Target = TownMiniStoryTarget.Station, float DurationSeconds = 0f, string Prop = "");

/// <summary>Definition for a small town activity and its steps.</summary>
public sealed record TownMiniStoryDefinition(string Id, string Title, TownMiniStoryActivity Activity,
    TownMiniStoryCapability RequiredCapabilities, float DurationSeconds, TownMiniStoryStep[] Steps,
    string[]? Districts = null, string[]? Jobs = null);
