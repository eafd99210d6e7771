/*
 * Holds the data types World uses for its town life simulation. Immutable value types describe
 * spots, poses, people, residents and placed sets, while mutable classes with public fields carry
 * the state of walking actors, goals, agendas, lifts and slide rounds. Apart from a few computed
 * properties the classes have no behaviour, so the code that writes their fields keeps their
 * rules. TownSpot gets hand-written equality, hashing, printing and deconstruction over its five
 * members.
 */
using System;
using System.Numerics;
using System.Collections.Generic;
namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    public readonly partial struct TownSpot : IEquatable<TownSpot>
    {
        /// <summary>
        /// Writes the five members as "Name = value" pairs separated by commas and returns true.
        /// Kind and Text use the object overload, which appends nothing for null.
        /// </summary>
        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append("Building = ");
            builder.Append(Building.ToString());
            builder.Append(", Kind = ");
            builder.Append((object)Kind);
            builder.Append(", Text = ");
            builder.Append((object)Text);
            builder.Append(", At = ");
            builder.Append(At.ToString());
            builder.Append(", Facing = ");
            builder.Append(Facing.ToString());
            return true;
        }
        public static bool operator!=(TownSpot left,TownSpot right)=>!(left==right);
        public static bool operator==(TownSpot left,TownSpot right)=>left.Equals(right);
        /// <summary>
        /// Combines the five fields in a fixed order: each step multiplies the running hash by the
        /// same constant and adds the next field's hash. Swapping two same-typed values, such as
        /// Kind and Text, therefore changes the result. A null string hashes to 0 through the
        /// default comparer.
        /// </summary>
        public override int GetHashCode()=>
            (((EqualityComparer<int>.Default.GetHashCode(_building)*-1521134295
            +EqualityComparer<string>.Default.GetHashCode(_kind))*-1521134295
            +EqualityComparer<string>.Default.GetHashCode(_text))*-1521134295
            +EqualityComparer<Vector3>.Default.GetHashCode(_at))*-1521134295
            +EqualityComparer<Vector3>.Default.GetHashCode(_facing);
        /// <summary>
        /// Anything that is not a boxed TownSpot, including null, is unequal.
        /// </summary>
        public override bool Equals(object? obj)=>obj is TownSpot other&&Equals(other);
        /// <summary>
        /// Compares the fields in the same order as the hash and stops at the first difference.
        /// Strings compare ordinally and accept null. Vectors compare exact components, so spots
        /// that differ only by float rounding are unequal.
        /// </summary>
        public bool Equals(TownSpot other)=>
            EqualityComparer<int>.Default.Equals(_building,other._building)
            &&EqualityComparer<string>.Default.Equals(_kind,other._kind)
            &&EqualityComparer<string>.Default.Equals(_text,other._text)
            &&EqualityComparer<Vector3>.Default.Equals(_at,other._at)
            &&EqualityComparer<Vector3>.Default.Equals(_facing,other._facing);
        /// <summary>
        /// Lets a spot be split into locals, as in var (b, kind, text, at, facing) = spot. It reads
        /// the public properties rather than the fields that Equals uses.
        /// </summary>
        public void Deconstruct(out int Building,out string Kind,out string Text,out Vector3 At,out Vector3 Facing)
        {
            Building=this.Building;
            Kind=this.Kind;
            Text=this.Text;
            At=this.At;
            Facing=this.Facing;
        }
    }
    public readonly record struct RealTownLifePose(int Building,int Vehicle,Vector3 Position,float Yaw,int Flags)
    {
        /// <summary>
        /// Distance and Speed are set only through initializers. They are left out of the
        /// positional deconstruction but still count in the record's equality.
        /// </summary>
        public float Distance{get;init;}
        public float Speed{get;init;}
    }
    private sealed class LifeActor
    {
        public int Building;
        public int Vehicle;
        public int Index;
        public TownLifeActor Info;
        public float HomeYaw;
        public bool StoryOwned;
        public Vector3 At;
        public float Facing;
        public int Flags;
        public bool Hidden;
        public LifeLane Lane;
        public int Run;
        public float S;
        public float Speed;
        public float Side;
        public float Pause;
        public float Wait;
        public float Stroll;
        public float Walked;
        public float Talk;
        public float Dance;
        public float Wave;
        public float Hop;
        public float Wake;
        public float Bed;
        public Vector3 LookAt;
        public int Line;
        public int State;
        public float Timer;
        public float T;
        public float Duration;
        public float Arc;
        public Vector3 From;
        public Vector3 To;
        public double GaitDistance;
        public float GaitSpeed;
        public Vector3 GaitAt;
        public bool GaitKnown;
        public int Watch;
        public Vector3 WatchHome;
        public Vector3 WatchSpot;
        public float WatchFacing;
        public float WatchT;
        public float WatchY;
        /// <summary>
        /// Owner, Out and Dir are the only fields given starting values; every other field starts
        /// at its type default.
        /// </summary>
        public int Owner=-1;
        public bool Out=true;
        public int Dir=1;
    }
    private sealed class LifeLane
    {
        public string Name;
        public bool Loop;
        public Vector2[] Points;
        public float[] Y;
        public float[] Room;
        public (int Start, int End)[] Runs;
        /// <summary>
        /// Counts each point-to-point segment as half a unit, and a loop adds the closing segment.
        /// With five points a looped lane measures 2.5 and an open lane 2.0.
        /// </summary>
        public float Length=>Loop?Points.Length*.5f:(Points.Length-1)*.5f;
    }
    public readonly record struct TownLifePerson(Vector3 Feet,Vector3 Velocity);
    private sealed class LifeGoalState
    {
        public TownLifeGoal Goal;
        public LifeActor Body;
        public LifeActor Alt;
        public bool UsingAlt;
        public int Model;
        public Vector3[] Points;
        public float[] Along;
        public float Length;
        public int Stage;
        public float S;
        public float Timer;
        public float Speed;
        public float Greet;
        public float Walked;
        public float NextSniff;
        public float Wave;
        public int NextStop;
        public Vector3 LookAt;
        public bool Inside;
        public float Dodge;
        public float DodgeTarget;
        public Vector3 OnRoute;
        public float PassBy;
        public float RoomTimer;
        public bool Room;
        public bool Mover;
        public bool Near;
        public bool Close;
        public Vector3 From;
        public Vector3 To;
        public float T;
        public float Duration;
        public float Arc;
        public LifeActor Holder;
        public int Kicks;
        public int Fetch;
        public LifeActor Owner;
        public Vector3 ReturnTo;
        public int Leg;
        /// <summary>
        /// Falls back to Body whenever UsingAlt is off or Alt is null.
        /// </summary>
        public LifeActor Shown=>!UsingAlt||Alt==null?Body:Alt;
        public int Dir=1;
        public int StopAt=-1;
        public int Thrower=-1;
    }
    private sealed class LifeAgenda
    {
        public float A;
        public float B;
        public float Target;
        public bool AtDestination;
        public int Visits;
    }
    private readonly record struct LifePurposeProfileData(string Task,string Why,string Next);
    private sealed class LiftState
    {
        public int Building;
        public int Car;
        public Vector3 Home;
        public Vector3 Facing;
        public Vector3 Right;
        public Vector3 CabForward;
        public float[] Stops;
        public string[] Names;
        public float Y;
        public float Speed;
        public float Door;
        public float Hold;
        public float PickTimer;
        public float Moved;
        public int At;
        public Vector3 Min;
        public Vector3 Max;
        /// <summary>
        /// Each leaf array starts with two zero vectors.
        /// </summary>
        public Vector3[] LeafHome=new Vector3[2];
        public Vector3[] LeafSlide=new Vector3[2];
        public int Target=-1;
        public int Pick=-1;
        /// <summary>
        /// The Calls list object is fixed but its contents can change. Target and Pick start at -1.
        /// </summary>
        public readonly List<int> Calls=new();
    }
    private readonly record struct LivingResident(string Name,string Role,string Station,string Reason,string WalkingDoing,string WaitingDoing,string Next);
    public readonly record struct PlacedTownSet(int Slot,string Model,Vector3 Position,int QuarterTurns)
    {
        /// <summary>
        /// Copying the constructor values into explicit init properties keeps them settable through
        /// with expressions.
        /// </summary>
        public int Slot{get;init;}=Slot;
        public string Model{get;init;}=Model;
        public Vector3 Position{get;init;}=Position;
        public int QuarterTurns{get;init;}=QuarterTurns;
        /// <summary>
        /// Offsets the slot by PlacedTownSetBase, so slot 3 yields PlacedTownSetBase + 3.
        /// </summary>
        public int Building=>PlacedTownSetBase+Slot;
        /// <summary>
        /// Generation is not a constructor parameter, so it is 0 unless initialized. It still takes
        /// part in equality.
        /// </summary>
        public long Generation{get;init;}
        /// <summary>
        /// Builds a new plan on every read. X and Z move into the plan's frame by subtracting its
        /// origin, and Y becomes Level. For example, position (10, 2, 5) with origin (4, 1) gives
        /// plan coordinates (6, 4) at level 2.
        /// </summary>
        public BrickRealTownPlan.Building Plan=>new(Model,Position.X-BrickRealTownPlan.OriginX,Position.Z-BrickRealTownPlan.OriginZ,QuarterTurns)
        {
            Level = Position.Y
        };
    }
    private sealed class SlideRound
    {
        public int Stage;
        public float T;
        public Vector3 From;
    }
}
