namespace ValteTor.Core;

/// <summary>
/// The small stories town figures act out, and what ties figures to their own story and props.
/// </summary>
public static partial class BrickRealTownPlan
{
    /// <summary>
    /// Every mini story a town figure may be given. "detail-visitor" is the fallback any figure
    /// can take; the others need a door, a ride or a stage to play on.
    /// </summary>
    public static TownMiniStoryDefinition[] MiniStories { get; } =
    [
        Story("detail-visitor", "Rondkijken", TownMiniStoryActivity.Visit, TownMiniStoryCapability.None, [], [],
            StoryStep(TownMiniStoryPrimitive.WalkTo, TownStoryAction.Walk),
            StoryStep(TownMiniStoryPrimitive.Work, TownStoryAction.Inspect, seconds: 6f),
            StoryStep(TownMiniStoryPrimitive.Wait, TownStoryAction.Wait),
            StoryStep(TownMiniStoryPrimitive.Return, TownStoryAction.Walk)),
        Story("window-washer", "Ramen lappen", TownMiniStoryActivity.Windows, TownMiniStoryCapability.None, [], [],
            StoryStep(TownMiniStoryPrimitive.WalkTo, TownStoryAction.Walk),
            StoryStep(TownMiniStoryPrimitive.Work, TownStoryAction.Wash, seconds: 8f),
            StoryStep(TownMiniStoryPrimitive.Wait, TownStoryAction.Rest),
            StoryStep(TownMiniStoryPrimitive.Return, TownStoryAction.Walk)),
        Story("street-sweeper", "Straat vegen", TownMiniStoryActivity.Work, TownMiniStoryCapability.LocalRoute, [], [],
            StoryStep(TownMiniStoryPrimitive.WalkTo, TownStoryAction.Walk),
            StoryStep(TownMiniStoryPrimitive.Work, TownStoryAction.Sweep, seconds: 10f),
            StoryStep(TownMiniStoryPrimitive.Return, TownStoryAction.Walk)),
        Story("garden-water", "Planten water geven", TownMiniStoryActivity.Gardening, TownMiniStoryCapability.None, [], [],
            StoryStep(TownMiniStoryPrimitive.WalkTo, TownStoryAction.Walk),
            StoryStep(TownMiniStoryPrimitive.Work, TownStoryAction.Water, seconds: 7f),
            StoryStep(TownMiniStoryPrimitive.Return, TownStoryAction.Walk)),
        Story("door-visit", "Even binnen kijken", TownMiniStoryActivity.Visit, TownMiniStoryCapability.Door, [], [],
            StoryStep(TownMiniStoryPrimitive.WalkTo, TownStoryAction.Walk, TownMiniStoryTarget.DoorOutside),
            StoryStep(TownMiniStoryPrimitive.UseDoor, TownStoryAction.Enter, TownMiniStoryTarget.Inside),
            StoryStep(TownMiniStoryPrimitive.Wait, TownStoryAction.Wait, seconds: 8f),
            StoryStep(TownMiniStoryPrimitive.UseDoor, TownStoryAction.Enter, TownMiniStoryTarget.DoorOutside),
            StoryStep(TownMiniStoryPrimitive.Return, TownStoryAction.Walk)),
        Story("ride-queue", "Een ritje maken", TownMiniStoryActivity.QueueRide, TownMiniStoryCapability.Ride, [], [],
            StoryStep(TownMiniStoryPrimitive.WalkTo, TownStoryAction.Walk, TownMiniStoryTarget.RideQueue),
            StoryStep(TownMiniStoryPrimitive.BoardRide, TownStoryAction.Board, TownMiniStoryTarget.RideSeat),
            StoryStep(TownMiniStoryPrimitive.TravelRide, TownStoryAction.Ride, TownMiniStoryTarget.RideSeat, 20f),
            StoryStep(TownMiniStoryPrimitive.LeaveRide, TownStoryAction.Walk),
            StoryStep(TownMiniStoryPrimitive.Return, TownStoryAction.Walk)),
        Story("street-music", "Muziek maken", TownMiniStoryActivity.Music, TownMiniStoryCapability.Music, [], [],
            StoryStep(TownMiniStoryPrimitive.WalkTo, TownStoryAction.Walk, TownMiniStoryTarget.Stage),
            StoryStep(TownMiniStoryPrimitive.Perform, TownStoryAction.PlayMusic, TownMiniStoryTarget.Stage, 12f),
            StoryStep(TownMiniStoryPrimitive.Bow, TownStoryAction.Bow, TownMiniStoryTarget.Stage, 2f),
            StoryStep(TownMiniStoryPrimitive.Break, TownStoryAction.Rest, seconds: 6f),
            StoryStep(TownMiniStoryPrimitive.Return, TownStoryAction.Walk)),
    ];

    /// <summary>Figures tied to a story of their own; this plan ties none.</summary>
    public static TownMiniStoryBinding[] MiniStoryBindings { get; } = [];

    /// <summary>Figures that own props for their story; this plan gives none.</summary>
    public static TownMiniStoryBinding[] MiniStoryPropBindings { get; } = [];
}
