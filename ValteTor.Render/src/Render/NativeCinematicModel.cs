/*
 * Plain data records for cinematics: a model built from instance parts with optional joints and
 * walking rig, joints pivoting about an axis, actors with position, yaw and animation state, and
 * parts hidden by slot and instance.
 */
using System.Numerics;
using static ValteTor.Render.RealTownPack;

namespace ValteTor.Render;

public sealed record NativeCinematicModel(string Id, Instance[] Parts)
{
    public NativeCinematicJoint[] Joints { get; init; } = [];
    public FigureWalkingRig? WalkingRig { get; init; }
}

public readonly record struct NativeCinematicJoint(int Joint, Vector3 Pivot, Vector3 Axis, float Radius = 0f);

public readonly record struct NativeCinematicActor(
    int Id,
    int Model,
    Vector3 Position,
    float Yaw)
{
    public int Action { get; init; }

    public float Phase { get; init; }

    public float Walked { get; init; }

    public float Speed { get; init; }

    public double? Travelled { get; init; }

    public NativeCinematicAnimation.Pose? Explicit { get; init; }

    /// <summary>
    /// The initializer runs only through the constructor, so default(NativeCinematicActor) still
    /// has Scale 0.
    /// </summary>
    public float Scale { get; init; } = 1;
}

public readonly record struct NativeCinematicHiddenPart(int Slot, int Instance);
