/*
 * Places a planet body in the sky so it fits inside the camera's far plane. TryProject lifts and
 * fades the body's sphere above a surface target as the camera moves away, then pulls its center
 * and radius toward the eye by one shrink factor. TryProjectSurface gives a shrink factor for a
 * bounding box. Both reject non-finite points and cameras whose near and far are invalid.
 */
using System;
using System.Numerics;
using ValteTor.Core;
namespace ValteTor.Render;

public readonly record struct SpacePlanetProjection(Vector3 WorldCenter,float WorldRadius,Vector3 Center,float Radius,float Visibility,float VerticalScale=1);
public static class SpaceSkyProjection
{
    public const float SurfaceAppearanceDistance=4200;
    public readonly static float TerrainHandoffDistance=1024f*MathF.Sqrt(2)+64;
    /// <summary>
    /// Moon 768, Mars 896, any other body 1024.
    /// </summary>
    public static float WorldRadius(SpaceBody body)=>1024f*(body==SpaceBody.Moon?.75f:body==SpaceBody.Mars?.875f:1);
    /// <summary>
    /// At distance 1350, appearance is 0.5 and visibility 1; at 450 or less nothing is projected.
    /// For non-destination bodies, only horizontal distance beyond the handoff fades them in, over
    /// 900 units. With center distance 2400 and far 1000, scale is min(1, 0.1, 800/3628.8) = 0.1.
    /// </summary>
    public static bool TryProject(Camera camera,SpaceBody body,Vector3 surfaceTarget,out SpacePlanetProjection projection){projection=default;if(!Valid(camera)||!Finite(surfaceTarget))return false;var distance=Vector3.Distance(surfaceTarget,camera.Eye);var appearance=Math.Clamp((distance-450)/1800,0f,1f);var visibility=Math.Clamp((distance-450)/600,0f,1f);if(!SpaceWorlds.IsDestination(body)){var horizontal=Vector2.Distance(new(camera.Eye.X,camera.Eye.Z),new(surfaceTarget.X,surfaceTarget.Z));appearance=1;visibility=Math.Clamp((horizontal-TerrainHandoffDistance)/900,0,1);}if(appearance<=0||visibility<=0)return false;var radius=WorldRadius(body);var worldCenter=surfaceTarget+Vector3.UnitY*(radius*appearance);var worldTarget=worldCenter-camera.Eye;var worldDistance=worldTarget.Length();if(!float.IsFinite(worldDistance)||worldDistance<=.001f)return false;var scale=MathF.Min(1,MathF.Min(240/worldDistance,(camera.Far*.8f)/(worldDistance+radius*1.2f)));projection=new(worldCenter,radius,camera.Eye+worldTarget*scale,radius*scale,visibility,appearance);return true;}
    /// <summary>
    /// The box's half-diagonal is added so the whole box, not just its center, fits within 80% of
    /// far.
    /// </summary>
    public static bool TryProjectSurface(Camera camera,Vector3 min,Vector3 max,out float scale){scale=0;if(!Valid(camera)||!Finite(min)||!Finite(max))return false;var center=(min+max)*.5f;var worldDistance=Vector3.Distance(camera.Eye,center)+Vector3.Distance(min,max)*.5f;if(!float.IsFinite(worldDistance)||worldDistance<=.001f)return false;scale=MathF.Min(1,camera.Far*.8f/worldDistance);return float.IsFinite(scale)&&scale>0;}
    static bool Valid(Camera camera)=>Finite(camera.Eye)&&float.IsFinite(camera.Far)&&float.IsFinite(camera.Near)&&camera.Far>camera.Near&&camera.Near>=0;
    static bool Finite(Vector3 p)=>float.IsFinite(p.X)&&float.IsFinite(p.Y)&&float.IsFinite(p.Z);
}
