/*
 * Holds one snapshot of town story state and turns it into a versioned binary stream and back. The
 * record carries figure poses, open doors, seat reservations, ride clocks, music events and props.
 * The static codec's Valid method sets the rules that both Write and Read enforce: Write checks
 * them before emitting any byte, and Read checks them again on what it decoded. Sections go out in
 * a fixed order (header, poses, doors, seats, rides, music, props), and Read must consume them in
 * exactly that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace ValteTor.Core;
public sealed record TownStoryNetworkState
{
    /// <summary>
    /// Only five arrays come through the constructor; Rides, Music and Props start as empty arrays
    /// so Valid's null checks pass, and callers that need them set them through init, as Read does.
    /// </summary>
    public TownStoryNetworkState(long Revision, double Seconds, TownStoryFigurePose[] Poses, int[] OpenDoors, TownStorySeatState[] Seats)
    {
        this.Revision = Revision;
        this.Seconds = Seconds;
        this.Poses = Poses;
        this.OpenDoors = OpenDoors;
        this.Seats = Seats;
        this.Rides = Array.Empty<TownStoryRideState>();
        this.Music = Array.Empty<TownStoryMusicEvent>();
        this.Props = Array.Empty<TownStoryPropPose>();
    }
    public long Revision { get; init; }
    public double Seconds { get; init; }
    public TownStoryFigurePose[] Poses { get; init; }
    public int[] OpenDoors { get; init; }
    public TownStorySeatState[] Seats { get; init; }
    public TownStoryRideState[] Rides { get; init; }
    public TownStoryMusicEvent[] Music { get; init; }
    public TownStoryPropPose[] Props { get; init; }
    /// <summary>
    /// Yields only the five constructor values; Rides, Music and Props are not part of the
    /// deconstruction.
    /// </summary>
    public void Deconstruct(out long Revision, out double Seconds, out TownStoryFigurePose[] Poses, out int[] OpenDoors, out TownStorySeatState[] Seats)
    {
        Revision = this.Revision;
        Seconds = this.Seconds;
        Poses = this.Poses;
        OpenDoors = this.OpenDoors;
        Seats = this.Seats;
    }
}
public static class TownStoryWire
{
    /// <summary>
    /// MaximumPoses also caps seats and rides; both limits fit the ushort counts that Write emits.
    /// </summary>
    public const int MaximumPoses=256,MaximumDoors=4096;
    /// <summary>
    /// Rejects NaN, infinities and any coordinate of magnitude 100000 or more, e.g. (0, 99999.5, 0)
    /// passes and (100000, 0, 0) fails.
    /// </summary>
    static internal bool Finite(Vector3 p)=>float.IsFinite(p.X)&&float.IsFinite(p.Y)&&float.IsFinite(p.Z)&&MathF.Abs(p.X)<100000&&MathF.Abs(p.Y)<100000&&MathF.Abs(p.Z)<100000;
    /// <summary>
    /// Writes X, Y, Z as three 4-byte floats (12 bytes), the order the reader overload below reads
    /// back.
    /// </summary>
    static internal void Vector(BinaryWriter w,Vector3 p){w.Write(p.X);w.Write(p.Y);w.Write(p.Z);}
    static internal Vector3 Vector(BinaryReader r)=>new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
    public static bool Valid(TownStoryNetworkState state)
    {
        // Music and props are capped at 64 and rides' trains at 32 because their counts are
        // written as single bytes.
        if(state==null||state.Revision<0||!double.IsFinite(state.Seconds)||state.Seconds<0||state.Seconds>1e12||state.Poses==null||state.Poses.Length>MaximumPoses||state.OpenDoors==null||state.OpenDoors.Length>MaximumDoors||state.Seats==null||state.Seats.Length>MaximumPoses||state.Rides==null||state.Rides.Length>MaximumPoses||state.Music==null||state.Music.Length>64||state.Props==null||state.Props.Length>64)return false;
        // One set is reused for each section's uniqueness check and cleared between sections; pose
        // keys are longs and other ids widen into it.
        HashSet<long> keys=new();
        foreach(var f in state.Poses)
        {
            // Figure and Vehicle may be -1. When Figure is negative, Forward must be unit length
            // (squared length 0.99 to 1.01); otherwise it only must not exceed that, so zero is
            // allowed. Up must be unit within 0.01 and nearly perpendicular to Forward. StoryId 0
            // to 41 fits the byte it is written as.
            bool bad=!keys.Add(f.Identity.Key)||f.Identity.Building<0||f.Identity.Building>10000||f.Identity.Torso<0||f.Identity.Torso>1000000||f.Identity.Figure<-1||f.Identity.Figure>1024||f.Identity.Vehicle<-1||f.Identity.Vehicle>64||!Finite(f.WorldFoot)||!Finite(f.Forward)||f.Forward.LengthSquared()>1.01f||(f.Identity.Figure<0&&f.Forward.LengthSquared()<0.99f)||!Finite(f.Up)||MathF.Abs(f.Up.LengthSquared()-1)>.01f||MathF.Abs(Vector3.Dot(f.Forward,f.Up))>.01f||!float.IsFinite(f.ActionSeconds)||f.ActionSeconds<0||f.ActionSeconds>1e9||!float.IsFinite(f.Progress)||f.Progress<0||f.Progress>1||f.StoryId<0||f.StoryId>=42||!Enum.IsDefined(f.Action)||!Enum.IsDefined(f.Stage)||!Enum.IsDefined(f.Effect)||!float.IsFinite(f.WalkingDistance)||f.WalkingDistance<0||!float.IsFinite(f.WalkingSpeed)||f.WalkingSpeed<0||f.WalkingSpeed>20;
            if(bad)return false;
        }
        keys.Clear();
        // Door ids must be non-negative and appear once.
        foreach(var d in state.OpenDoors)if(d<0||!keys.Add(d))return false;
        keys.Clear();
        // Each actor holds at most one seat, and no two entries may claim the same building,
        // train, car and seat slot.
        var reserved=new HashSet<(int,int,int,int)>();
        foreach(var s in state.Seats)
        {
            // ReservedAt may not lie after the snapshot's own Seconds.
            bool bad=s.Actor<0||!keys.Add(s.Actor)||s.Building<0||s.Train<0||s.Train>32||s.Car<0||s.Car>32||s.Seat<0||s.Seat>MaximumPoses||!double.IsFinite(s.ReservedAt)||s.ReservedAt<0||s.ReservedAt>state.Seconds||!float.IsFinite(s.From)||MathF.Abs(s.From)>1e9||!reserved.Add((s.Building,s.Train,s.Car,s.Seat));
            if(bad)return false;
        }
        keys.Clear();
        foreach(var r in state.Rides)
        {
            // A building appears in at most one ride entry; clocks and waits stay within 0 to
            // 3600.
            bool bad=r==null||r.Building<0||!keys.Add(r.Building)||!float.IsFinite(r.Clock)||r.Clock<0||r.Clock>3600||!float.IsFinite(r.Wait)||r.Wait<0||r.Wait>3600||r.Trains==null||r.Trains.Length>32;
            if(bad)return false;
            // Train speed is limited to 100 in either direction; distances and moves only need to
            // be finite and under 1e9 in magnitude.
            foreach(var t in r.Trains){if(!float.IsFinite(t.Distance)||MathF.Abs(t.Distance)>1e9||!float.IsFinite(t.Speed)||MathF.Abs(t.Speed)>100||!float.IsFinite(t.Wait)||t.Wait<0||t.Wait>3600||!float.IsFinite(t.Moved)||MathF.Abs(t.Moved)>1e9)return false;}
        }
        keys.Clear();
        // Sessions are unique, Program stays in 0 to 42, and an event may not start after the
        // snapshot time.
        foreach(var m in state.Music){if(!keys.Add(m.Session)||m.Sequence<0||m.Program<0||m.Program>42||!Finite(m.Position)||!double.IsFinite(m.StartedSeconds)||m.StartedSeconds>state.Seconds)return false;}
        var props=new HashSet<(long,int)>();
        // The HandOff phase is rejected and RecipientKey must be -1, so a valid snapshot never
        // carries a prop being passed between owners; PropIndex 0 to 31 fits its byte.
        foreach(var q in state.Props){bool bad=q.OwnerKey<0||q.PropIndex<0||q.PropIndex>31||!props.Add((q.OwnerKey,q.PropIndex))||!Enum.IsDefined(q.Phase)||q.Phase==TownStoryPropPhase.HandOff||!Finite(q.WorldAnchor)||!Finite(q.Forward)||q.Forward.LengthSquared()>1.01f||!Finite(q.Up)||MathF.Abs(q.Up.LengthSquared()-1)>.01f||!float.IsFinite(q.Progress)||q.Progress<0||q.Progress>1||q.RecipientKey!=-1;if(bad)return false;}
        return true;
    }
    public static void Write(BinaryWriter w,TownStoryNetworkState state)
    {
        // Validation runs before any byte is written, so a rejected state leaves the stream
        // untouched.
        if(!Valid(state))throw new InvalidDataException("Invalid town story snapshot");
        // Header is version byte 1, then an 8-byte revision and an 8-byte time; the ushort cast is
        // exact because Valid capped the length.
        w.Write((byte)1);w.Write(state.Revision);w.Write(state.Seconds);w.Write((ushort)state.Poses.Length);
        // Field order here must match the constructor argument order in Read, with the walking
        // values last.
        foreach(var p in state.Poses){w.Write(p.Identity.Building);w.Write(p.Identity.Figure);w.Write(p.Identity.Torso);w.Write(p.Identity.Vehicle);Vector(w,p.WorldFoot);Vector(w,p.Forward);Vector(w,p.Up);w.Write(p.Visible);w.Write((byte)p.Action);w.Write(p.ActionSeconds);w.Write(p.Progress);w.Write((byte)p.StoryId);w.Write((byte)p.Stage);w.Write(p.CompanionKey);w.Write((byte)p.Effect);w.Write(p.WalkingDistance);w.Write(p.WalkingSpeed);}
        w.Write((ushort)state.OpenDoors.Length);foreach(var d in state.OpenDoors)w.Write(d);
        w.Write((ushort)state.Seats.Length);foreach(var s in state.Seats){w.Write(s.Actor);w.Write(s.Building);w.Write(s.Train);w.Write(s.Car);w.Write(s.Seat);w.Write(s.Committed);w.Write(s.Moved);w.Write(s.Exiting);w.Write(s.ReservedAt);w.Write(s.From);}
        // Each ride is followed by a byte train count and 16 bytes per train.
        w.Write((ushort)state.Rides.Length);foreach(var r in state.Rides){w.Write(r.Building);w.Write(r.Running);w.Write(r.Clock);w.Write(r.Wait);w.Write((byte)r.Trains.Length);foreach(var t in r.Trains){w.Write(t.Distance);w.Write(t.Speed);w.Write(t.Wait);w.Write(t.Moved);}}
        w.Write((byte)state.Music.Length);foreach(var m in state.Music){w.Write(m.Sequence);w.Write(m.Session);w.Write(m.Program);Vector(w,m.Position);w.Write(m.Playing);w.Write(m.StartedSeconds);}
        w.Write((byte)state.Props.Length);
        foreach(var q in state.Props){w.Write(q.OwnerKey);w.Write((byte)q.PropIndex);w.Write((byte)q.Phase);Vector(w,q.WorldAnchor);Vector(w,q.Forward);Vector(w,q.Up);w.Write(q.Progress);w.Write(q.RecipientKey);}
    }
    public static TownStoryNetworkState Read(BinaryReader r)
    {
        // Only version 1 is understood; anything else throws before further reading.
        if(r.ReadByte()!=1)throw new InvalidDataException("Unknown story snapshot version");
        long revision=r.ReadInt64();double seconds=r.ReadDouble();int count=r.ReadUInt16();
        // A count above the limit throws before the array is allocated.
        if(count>MaximumPoses)throw new InvalidDataException("Story snapshot pose limit");
        TownStoryFigurePose[] poses=new TownStoryFigurePose[count];
        // Arguments evaluate left to right, so the three Vector reads fill WorldFoot, Forward and
        // Up in written order; the initializer runs after the constructor, so the walking values
        // are read last, as written.
        for(int i=0;i<count;i++){var id=new TownStoryIdentity(r.ReadInt32(),r.ReadInt32(),r.ReadInt32(),r.ReadInt32());poses[i]=new TownStoryFigurePose(id,Vector(r),Vector(r),Vector(r),r.ReadBoolean(),(TownStoryAction)r.ReadByte(),r.ReadSingle(),r.ReadSingle(),r.ReadByte(),(TownStoryStage)r.ReadByte(),r.ReadInt64(),(TownStoryEffect)r.ReadByte()){WalkingDistance=r.ReadSingle(),WalkingSpeed=r.ReadSingle()};}
        count=r.ReadUInt16();if(count>MaximumDoors)throw new InvalidDataException("Story door limit");int[] doors=new int[count];for(int i=0;i<count;i++)doors[i]=r.ReadInt32();
        count=r.ReadUInt16();if(count>MaximumPoses)throw new InvalidDataException("Story seat limit");TownStorySeatState[] seats=new TownStorySeatState[count];for(int i=0;i<count;i++)seats[i]=new TownStorySeatState(r.ReadInt64(),r.ReadInt32(),r.ReadInt32(),r.ReadInt32(),r.ReadInt32(),r.ReadBoolean(),r.ReadBoolean(),r.ReadBoolean(),r.ReadDouble(),r.ReadSingle());
        count=r.ReadUInt16();if(count>MaximumPoses)throw new InvalidDataException("Story ride clock limit");TownStoryRideState[] rides=new TownStoryRideState[count];
        // The train count byte can reach 255 and is rejected above 32.
        for(int i=0;i<count;i++){int b=r.ReadInt32();bool run=r.ReadBoolean();float clock=r.ReadSingle(),wait=r.ReadSingle();int n=r.ReadByte();if(n>32)throw new InvalidDataException("Story train limit");TownStoryTrainState[] trains=new TownStoryTrainState[n];for(int j=0;j<n;j++)trains[j]=new TownStoryTrainState(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle());rides[i]=new TownStoryRideState(b,run,clock,wait,trains);}
        count=r.ReadByte();if(count>64)throw new InvalidDataException("Story music limit");TownStoryMusicEvent[] music=new TownStoryMusicEvent[count];for(int i=0;i<count;i++)music[i]=new TownStoryMusicEvent(r.ReadInt64(),r.ReadInt64(),r.ReadInt32(),Vector(r),r.ReadBoolean(),r.ReadDouble());
        count=r.ReadByte();if(count>64)throw new InvalidDataException("Story prop limit");TownStoryPropPose[] props=new TownStoryPropPose[count];for(int i=0;i<count;i++)props[i]=new TownStoryPropPose(r.ReadInt64(),r.ReadByte(),(TownStoryPropPhase)r.ReadByte(),Vector(r),Vector(r),Vector(r),r.ReadSingle(),r.ReadInt64());
        // Rides, Music and Props go through init because the constructor leaves them empty.
        TownStoryNetworkState result=new TownStoryNetworkState(revision,seconds,poses,doors,seats){Rides=rides,Music=music,Props=props};
        // The final check catches what the per-section limits do not, such as undefined enum
        // bytes, duplicate keys or non-finite floats; by then the reader has already advanced past
        // the snapshot.
        if(!Valid(result))throw new InvalidDataException("Invalid town story snapshot");return result;
    }
}
