using System.Numerics;

namespace ValteTor.Core;

/// <summary>The reader-legible reason a town character has initiative. It is display data only; activity authority is untouched.</summary>
public readonly record struct TownStoryPurpose(
    TownStoryIdentity Identity, int StoryId, string Title, TownStoryStage Stage, TownStoryAction Action,
    Vector3 Position, Vector3 Destination, bool Visible, float Progress);

/// <summary>Notification that a music program started or stopped playing at a position.</summary>
public readonly record struct TownStoryMusicEvent(
    long Sequence, long Session, int Program, Vector3 Position, bool Playing, double StartedSeconds);

/// <summary>The props present in the final story beat; owners and instance identities are structured, never parsed.</summary>
public readonly record struct TownStoryPropSource(TownStoryIdentity Owner, int PropIndex, int[] Instances);

/// <summary>One frame's eased authored-prop transform, including the completed recipient handoff when present.</summary>
public readonly record struct TownStoryPropPose(
    long OwnerKey, int PropIndex, TownStoryPropPhase Phase,
    Vector3 WorldAnchor, Vector3 Forward, Vector3 Up, float Progress, long RecipientKey = -1L);
