/*
 * Supplies the player's body dimensions for movement, camera and swimming as one of two shared
 * instances, chosen by world edition. For() returns SetScale only for the Parts edition, and
 * IsSetScale tells the two kinds apart.
 */
namespace ValteTor.Core;

/// The start and end of a city-road section.
public readonly record struct CityRoadLevel(int Start, int End);

/// A player's body measurements, at either the classic scale or set scale.
public sealed record PlayerBody(
    float FigureScale,
    float HalfWidth,
    float Height,
    float EyeHeight,
    float CrouchHeight,
    float CrouchEyeHeight,
    float SittingHeight,
    float SittingEyeHeight,
    double WalkerRadius,
    double WalkerHeight,
    double WalkerCrouchHeight,
    double WalkerEyeHeight,
    double WalkerCrouchEyeHeight,
    float CameraScale,
    float SwimDepth)
{
    /// <summary>
    /// Used for both FigureScale and CameraScale in SetScale, so the figure and camera scale
    /// together.
    /// </summary>
    public const float SetFigureScale = 1.4005603f;
    public const float SetHeight = 2.2f;
    public const float SetEyeHeight = 2.15f;
    public const float SetHalfWidth = 0.25f;

    public static readonly PlayerBody Classic = new(
        FigureScale: 1f, HalfWidth: 0.3f, Height: 1.8f, EyeHeight: 1.74f,
        CrouchHeight: 0.95f, CrouchEyeHeight: 0.8f,
        SittingHeight: 1.5f, SittingEyeHeight: 1.3f,
        WalkerRadius: 0.32, WalkerHeight: 1.8,
        WalkerCrouchHeight: 1.2, WalkerEyeHeight: 1.74f,
        WalkerCrouchEyeHeight: 1.05,
        CameraScale: 1f, SwimDepth: 1.2f);

    /// <summary>
    /// Crouch values match Classic; float literals such as 0.27f widen to double, so the walker
    /// fields hold the float's value.
    /// </summary>
    public static readonly PlayerBody SetScale = new(
        FigureScale: SetFigureScale,
        HalfWidth: SetHalfWidth, Height: SetHeight, EyeHeight: SetEyeHeight,
        CrouchHeight: 0.95f, CrouchEyeHeight: 0.8f,
        SittingHeight: 1.8805323f,
        SittingEyeHeight: 1.6004202f,
        WalkerRadius: 0.27f, WalkerHeight: SetHeight,
        WalkerCrouchHeight: 1.2, WalkerEyeHeight: SetEyeHeight,
        WalkerCrouchEyeHeight: 1.05,
        CameraScale: SetFigureScale, SwimDepth: 1.6100001f);

    /// <summary>
    /// Any edition other than Parts gets Classic, and each call returns the same shared instance.
    /// </summary>
    public static PlayerBody For(WorldEdition edition) =>
        edition == WorldEdition.Parts ? SetScale : Classic;

    /// <summary>
    /// Classic is always false by reference; a `with` copy of Classic keeps FigureScale 1f, so it
    /// is false too, while SetScale (1.4005603) is true.
    /// </summary>
    public bool IsSetScale =>
        !ReferenceEquals(this, Classic) && FigureScale != 1f;
}
