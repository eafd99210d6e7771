/*
 * Declares immutable data records for ambient life poses, brick activity projectiles and results,
 * and brick world sets; they hold values only and have no behaviour.
 */
using System.Numerics;
namespace ValteTor.Core;
/// <summary>
/// End becomes the zero vector when omitted.
/// </summary>
public readonly record struct AmbientLifePose(string Key,AmbientLifeKind Kind,Vector3 Position,float Yaw,float Pitch,float Roll,float Phase,AmbientLifeActivity Activity,Tile Colour,bool Moving,Vector3 End=default)
{
    /// <summary>
    /// Defaults to true unless an initializer sets it.
    /// </summary>
    public bool HasPassenger{get;init;} = true;
    public bool Solid{get;init;}
    /// <summary>
    /// Defaults to -1 rather than 0 unless an initializer sets it.
    /// </summary>
    public int SeatIndex{get;init;} = -1;
    public bool Driver{get;init;}
    public float? ArmPitch{get;init;}
    public float? LegPitch{get;init;}
    public float? WalkingPhase{get;init;}
}
public readonly record struct BrickActivityProjectile(int Id,byte Kind,byte Lane,Vector3 Position,Vector3 Velocity);
public readonly record struct BrickActivityResult(byte Station,int Attempts,int Score,int Best,string Message);
public sealed record BrickWorldSet(string Id,string Name,int SetNumber,int Front,string Instruction,string SourceUrl);
