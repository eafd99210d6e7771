/*
 * Distance rules for level of detail and culling, used by entity and terrain rendering.
 */
using System;
using System.Numerics;
namespace ValteTor.Render;
public static class SceneVisibility
{
    public const float EntityLodDetailFraction=0.12f;
    public const float EntityLodFarMultiplier=2f;
    public const float EntityLodFarFraction=0.4f;
    /// <summary>
    /// Far 200 gives 36. Far below about 122 gives 22, and far above about 333 gives 60.
    /// </summary>
    public static float EntityLodDistanceFor(float far)=>Math.Clamp(far*0.18f,22,60);
    public static float TerrainProjectionFar(float horizontalFar,float eyeY,float highestY)=>MathF.Sqrt(horizontalFar*horizontalFar+MathF.Max(MathF.Abs(eyeY),MathF.Abs(highestY-eyeY))*MathF.Max(MathF.Abs(eyeY),MathF.Abs(highestY-eyeY)))+8;
    /// <summary>
    /// Tests a point 0.6 above the feet. Within 6 units it is always visible; farther out it must
    /// lie inside far and not too far behind the forward direction.
    /// </summary>
    public static bool EntityVisible(Vector3 feet,Vector3 eye,Vector3 forward,float far){var d=feet+new Vector3(0,0.6f,0)-eye;var l=d.Length();return l<=far&&(l<=6||Vector3.Dot(d/l,forward)>=-0.2f);}
}
