/*
 * Holds story locations and a per-figure pose snapshot with its position, orientation, visibility,
 * action timing, stage, companion and effect.
 */
using System.Numerics;
namespace ValteTor.Core;

public enum TownStoryLocation { Rise, Square, Lake, Town, Market, Creative, Van, Yard }
public readonly record struct TownStoryFigurePose(TownStoryIdentity Identity, Vector3 WorldFoot, Vector3 Forward,
    Vector3 Up, bool Visible, TownStoryAction Action, float ActionSeconds, float Progress, int StoryId,
    TownStoryStage Stage, long CompanionKey = -1, TownStoryEffect Effect = TownStoryEffect.None) {
    /// <summary>
    /// These sit outside the positional parameters, so they stay zero unless set with an
    /// initializer.
    /// </summary>
    public float WalkingDistance { get; init; }
    public float WalkingSpeed { get; init; }
}
