namespace ValteTor.Core;
/// <summary>One named visitor archetype.</summary>
public readonly record struct TownLifeActor(string Name,TownLifeRole Role,string Lane="",bool Kid=false,bool Old=false,string Job="",int Dog=-1,float X=0f,float Z=0f,float Y=0f,float Facing=0f,float OX=0f,float OY=0f,float OZ=0f);
/// <summary>One actor's next life choice.</summary>
public readonly record struct TownLifeGoal(string Kind,string Activity,string Place,float[] Route,int[] Stops=null,float[] Seconds=null,string[] Doings=null,float[] Looks=null,string Pet="",string Invite="",int Partner=-1,int Group=-1,float Speed=0f,float LookX=float.NaN,float LookZ=float.NaN);
