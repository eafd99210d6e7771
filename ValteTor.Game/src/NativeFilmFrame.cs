using System.Numerics;
using ValteTor.Render;

namespace ValteTor.Game;

/// <summary>One timestamped trailer camera and joint state.</summary>
internal sealed record NativeFilmFrame(float Time, float Animation, NativeTrailerPose Pose, Vector3? Feet,
    NativeCinematicActor[] Actors, float FocusBlend);
