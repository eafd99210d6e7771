/*
 * Declares enums and constants for brick-built visuals: part shapes, joint slots with Automatic as
 * the zero default, joint motion presets, actor styles and fixed balloon dimensions.
 */
using System.Numerics;

namespace ValteTor.Core;

public enum BrickPartShape
{
    Brick, Plate, Tile, Slope, Arch, RoundBrick, RoundPlate, RoundTile, Leaf, CurvedSlope, Baseplate, Panel
}

/// <summary>Skeletal joint slot a loose brick attaches to.</summary>
public enum ModelJoint
{
    Automatic, Body, LeftArm, RightArm, LeftLeg, RightLeg,
    Head, LeftEar, RightEar, Tail, Hair, Cape,
    LeftWing, RightWing, TowHook, Fork
}

/// <summary>Runtime joint transform presets.</summary>
public enum ModelMotion
{
    None, SwimTailSideways, SwimTailVertical, SwimFlipper, SwimTentacle, WheelSpin
}

/// <summary>
/// These are const, so their values are compiled into calling code; other assemblies see a change
/// only after rebuilding.
/// </summary>
public static class BrickBalloonProfile
{
    public const float FloorTop = 0.3f;
    public const float EyeHeight = 1.8f;
    public const float HalfWidth = 2.1f;
    public const float Height = 6.3f;
}

public enum ActorVisualStyle { Classic, BrickMinifigure }
