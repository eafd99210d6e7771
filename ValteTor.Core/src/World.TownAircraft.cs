/*
 * Builds chunks for surface-chart areas, answers questions about recorded block edits, and runs
 * the town's aircraft. ReadRealTownAircraftBounds reads an optional trailer and stores per-part
 * bounds on flying vehicles. TownAircraftCollisionProfile and AircraftContactFloor later read
 * those bounds for collision and ground contact. The parked plane's loop is a closed spline built
 * lazily by EnsureCircuit into shared static arrays. CircuitPose, StandDistance and
 * PlaneBackInSeconds all call EnsureCircuit before they read those arrays.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace ValteTor.Core;
public sealed partial class World : IBlockSink
{
internal bool TryGenerateSurfaceChartChunk(Chunk chunk){
// When no chart covers the chunk origin, the chunk is left untouched and false is returned.
if(!TryGetSurfaceChart(chunk.OriginX,chunk.OriginZ,out var chart))return false;
// The terrain generator is created on the first chart chunk and reused for every later one.
_nativeChartTerrain??=new PlanetaryUniverse(Seed);
// Columns with chart ground are flat fill: for ground 40, y 0..39 become Stone, 40 Snow and
// everything above Air. Other columns take the generator's cell at the chart-mapped coordinate.
for(int lx=0;lx<Chunk.SX;lx++)for(int lz=0;lz<Chunk.SX;lz++){int wx=chunk.OriginX+lx,wz=chunk.OriginZ+lz;if(chart.Half>0&&TryGetSurfaceChartGround(wx,wz,out int cg)){for(int y=0;y<Height;y++)chunk.SetLocal(lx,y,lz,y<cg?BlockType.Stone:y==cg?BlockType.Snow:BlockType.Air);}else for(int y=0;y<Height;y++)chunk.SetLocal(lx,y,lz,_nativeChartTerrain.NonImportedGeneratedCell(chart.ToCell(wx,y,wz)));}
return true;
}
/// <summary>
/// The arithmetic shift and mask stay consistent for negative coordinates: x = -1 gives chunk -1
/// and local 15.
/// </summary>
internal bool HasExplicitCellEdit(int x,int y,int z)=>_edits.TryGetValue(Key(x>>4,z>>4),out var edits)&&edits.ContainsKey(LocalIdx(x&15,y,z&15));
/// <summary>
/// The highest edited cell of column (x, z) that holds a solid block, with that block as surface.
/// Without a solid edit in the column the result is -1 with Air. Only recorded edits count;
/// generated terrain is not looked at.
/// </summary>
public int EditedTopSolid(int x,int z,out BlockType surface){
surface=BlockType.Air;
if(!_edits.TryGetValue(Key(x>>4,z>>4),out var edits))return -1;
// Scanning from the top down makes the first solid hit the highest one.
for(int y=Height-1;y>=0;y--){if(edits.TryGetValue(LocalIdx(x&15,y,z&15),out byte block)&&BlockRegistry.IsSolid((BlockType)block)){surface=(BlockType)block;return y;}}
return -1;
}
/// <summary>
/// Called between the pieces of long one-off work, such as building every part mesh, so a host
/// like the browser can collect garbage or yield there. Null when the host needs no such point.
/// </summary>
public static Action? LongWorkSafePoint;
static void ReadRealTownAircraftBounds(BinaryReader reader,Dictionary<string,RealTownVehicle[]> vehicles,bool modern){
float Next(){float v=reader.ReadSingle();if(!float.IsFinite(v)||MathF.Abs(v)>1000f)throw new InvalidDataException("Aircraft bounds are not finite local metres.");return v;}
// A stream that ends right here has no trailer, and the vehicles are left unchanged.
byte first;try{first=reader.ReadByte();}catch(EndOfStreamException){return;}
// The tag is read little-endian. Only the first byte is guarded, so a stream that ends inside the
// tag throws EndOfStreamException.
uint magic=first|(uint)reader.ReadByte()<<8|(uint)reader.ReadByte()<<16|(uint)reader.ReadByte()<<24;
if(!modern||magic!=826364998u)throw new InvalidDataException("Unknown vehicle metadata trailer.");
uint count=reader.ReadUInt32();if(count>4096u)throw new InvalidDataException("Aircraft profile count out of range.");
var seen=new HashSet<(string,int)>();int parts=0;var utf=new UTF8Encoding(false,true);
// Each entry must name an existing flying vehicle at most once. It must carry exactly one box per
// instance, and the running part total must stay at or below 131072. Boxes are read as min then
// max, each component finite and within 1000 of zero. Names are strict UTF-8, so invalid bytes
// throw.
for(uint i=0;i<count;i++){int nameLength=reader.ReadUInt16();if(nameLength>1024||nameLength==0)throw new InvalidDataException("Aircraft model name out of range.");byte[] nameBytes=reader.ReadBytes(nameLength);if(nameBytes.Length!=nameLength)throw new EndOfStreamException();string model=utf.GetString(nameBytes);int vehicle=reader.ReadUInt16();uint profileCount=reader.ReadUInt32();if(!vehicles.TryGetValue(model,out var family)||vehicle>=family.Length||!family[vehicle].Flies||!seen.Add((model,vehicle)))throw new InvalidDataException("Aircraft profile has no unique matching vehicle.");if(profileCount>16384u||profileCount==0||(uint)family[vehicle].Instances.Length!=profileCount||(parts+=checked((int)profileCount))>131072)throw new InvalidDataException("Aircraft part bounds count out of range.");var profile=new(Vector3,Vector3)[(int)profileCount];for(int p=0;p<profile.Length;p++){var mn=new Vector3(Next(),Next(),Next());var mx=new Vector3(Next(),Next(),Next());if(mn.X>mx.X||mn.Y>mx.Y||mn.Z>mx.Z)throw new InvalidDataException("Inverted aircraft bounds.");profile[p]=(mn,mx);}
// Only AircraftPartBounds changes on the stored vehicle record.
family[vehicle]=family[vehicle] with{AircraftPartBounds=profile};
}
// BaseStream.ReadByte returns -1 only at end of stream, so any byte left over rejects the file.
if(reader.BaseStream.ReadByte()!=-1)throw new InvalidDataException("Unexpected bytes after aircraft profiles.");
}
static void EnsureCircuit(){
    // The cached path is built once and shared by every caller afterwards.
    if(_circuit!=null)return;const int samples=12;int n=CircuitWaypoints.Length;
    Vector3 P(int i){var q=CircuitWaypoints[((i%n)+n)%n];return new Vector3(q.X,0,q.Z);}
    var points=new Vector3[n*samples];var speeds=new float[points.Length];var waits=new float[points.Length];
    // Each segment is a Catmull-Rom curve through its neighbouring waypoints, with indices
    // wrapping so the loop closes. Speed blends linearly toward the next waypoint. The waypoint's
    // wait sits only on its first sample.
    for(int s=0;s<n;s++)for(int k=0;k<samples;k++){float u=k/12f,u2=u*u,u3=u2*u;Vector3 p0=P(s-1),p1=P(s),p2=P(s+1),p3=P(s+2);var point=0.5f*(2*p1+(-p0+p2)*u+(2*p0-5*p1+4*p2-p3)*u2+(-p0+3*p1-3*p2+p3)*u3);point.Y=MathF.Max(0,point.Y);points[s*samples+k]=point;speeds[s*samples+k]=CircuitWaypoints[s].Cruise+(CircuitWaypoints[(s+1)%n].Cruise-CircuitWaypoints[s].Cruise)*u;waits[s*samples+k]=k==0?CircuitWaypoints[s].Wait:0;}
    var along=new float[points.Length+1];
    // The distance table has one more entry than there are samples, because its last step runs
    // from the final sample back to sample 0. With 4 waypoints there are 48 samples, 49 entries,
    // and the full loop length ends up in the last entry.
    for(int i=1;i<=points.Length;i++)along[i]=along[i-1]+Vector3.Distance(points[i-1],points[i%points.Length]);
    _circuit=points;_circuitAlong=along;_circuitSpeed=speeds;_circuitWait=waits;_circuitLength=along[^1];
}
static Vector3 CircuitPose(float distance,out Vector3 forward,out float speed,out int sample){
    // The distance wraps into one lap: -5 on a 100-long loop becomes 95.
    EnsureCircuit();float at=distance%_circuitLength;if(at<0)at+=_circuitLength;
    // A negative search result is taken as the complement of the insertion point, so ~i-1 picks
    // the sample at or before the distance.
    int i=Mathx.BinarySearch(_circuitAlong,at);if(i<0)i= ~i-1;i=Math.Clamp(i,0,_circuit.Length-1);
    // i+1 is always a valid index, because the distance table is one entry longer than the sample
    // array.
    int next=(i+1)%_circuit.Length;float seg=_circuitAlong[i+1]-_circuitAlong[i];float blend=seg>1e-5f?(at-_circuitAlong[i])/seg:0;
    // Heading ignores height and falls back to +X on a zero-length step.
    forward=_circuit[next]-_circuit[i];forward.Y=0;forward=forward.LengthSquared()>1e-6f?Vector3.Normalize(forward):Vector3.UnitX;
    speed=_circuitSpeed[i]+(_circuitSpeed[next]-_circuitSpeed[i])*blend;sample=i;return Vector3.Lerp(_circuit[i],_circuit[next],blend);
}
    public static float RunwayY=>41.12f;
    void NotePeopleNearStand(ReadOnlySpan<Vector3>people){
        // The flag is cleared first, so it reflects only the people passed in this call.
        _peopleNearStand=false;var stand=new Vector2(BrickRealTownPlan.OriginX+StandX,BrickRealTownPlan.OriginZ+StandZ);
        // Only horizontal distance counts, and the first person within 60 ends the scan.
        foreach(var p in people)if(Vector2.Distance(new Vector2(p.X,p.Z),stand)<60f){_peopleNearStand=true;return;}
    }
    bool TryPlaneExit(TownTraffic plane,out Vector3 feet){
        // The exit point takes the plane's current height, not the ground's.
        var exit=new Vector3(BrickRealTownPlan.OriginX+GateExitX,plane.Y,BrickRealTownPlan.OriginZ+GateExitZ);
        return TrySafeTownExit(exit,1.4f,1.5f,out feet);}
    bool PlaneAtStand(out TownTraffic plane){
        EnsureRealTownTraffic();
        // The plane is boardable only when untaken, still holding, and within 3 of the stand.
        plane=_traffic.Find(t=>t.Air==2);return plane!=null&&!plane.Taken&&plane.Hold>0&&Vector2.Distance(plane.Centre,new Vector2(BrickRealTownPlan.OriginX+StandX,BrickRealTownPlan.OriginZ+StandZ))<3f;
    }
    /// <summary>
    /// Feet must be within 3 of runway height and within 25 of the stand or 8 of the gate exit.
    /// </summary>
    public bool NearPlaneStand(Vector3 feet)=>MathF.Abs(feet.Y-RunwayY)<3f&&(Vector2.Distance(new Vector2(feet.X,feet.Z),new Vector2(BrickRealTownPlan.OriginX+StandX,BrickRealTownPlan.OriginZ+StandZ))<25f||Vector2.Distance(new Vector2(feet.X,feet.Z),new Vector2(BrickRealTownPlan.OriginX+GateExitX,BrickRealTownPlan.OriginZ+GateExitZ))<8f);
    public float PlaneBackInSeconds(){EnsureRealTownTraffic();var plane=_traffic.Find(t=>t.Air==2);if(plane==null||plane.Taken)return 0;
        if(PlaneAtStand(out _))return 0;
        // The double modulo turns C#'s negative remainder into a forward distance. On a 1000 loop
        // with the stand at 200 and the plane at 900, the result is 300 / 11 ≈ 27.3 plus any
        // remaining hold.
        EnsureCircuit();return(((StandDistance()-plane.Distance)%_circuitLength)+_circuitLength)%_circuitLength/11f+(plane.Hold>0?plane.Hold:0);
    }
    // arc-length of the departure stand: first circuit sample of the pause waypoint (cached)
    static float StandDistance(){
        // While no sample has been found, the stored value stays negative and the search repeats
        // on each call.
        if(_standDistance>=0)return _standDistance;EnsureCircuit();
        for(int i=0;i<_circuit.Length;i++)if(_circuitWait[i]>=30){_standDistance=_circuitAlong[i];break;}
        return _standDistance;
    }
    (Vector3 Min,Vector3 Max)[] TownAircraftCollisionProfile(TownTraffic car)
    {
        // Non-fliers and balloon models get no profile.
        if(!car.Flies)return null;
        var model=BrickRealTownPlan.Buildings[car.Building].Model;
        if(model.StartsWith("veh-ballon",StringComparison.Ordinal))return null;
        // The cache is emptied whenever the install or the vehicle dictionary object changes.
        if(_aircraftCollisionInstall!=_townInstall||!ReferenceEquals(_aircraftCollisionVehicles,RealTownTrafficVehicles))
        {
            _aircraftCollisionProfiles.Clear();_aircraftCollisionInstall=_townInstall;_aircraftCollisionVehicles=RealTownTrafficVehicles;
        }
        var key=(model,car.Vehicle);
        if(_aircraftCollisionProfiles.TryGetValue(key,out var cached))return cached;
        // The cache is capped by clearing it outright at 64 entries. Failed lookups are cached as
        // null too.
        if(_aircraftCollisionProfiles.Count>=64)_aircraftCollisionProfiles.Clear();
        if(RealTownTrafficVehicles==null||!RealTownTrafficVehicles.TryGetValue(model,out var cars)||car.Vehicle>=cars.Length){_aircraftCollisionProfiles[key]=null;return null;}
        var real=cars[car.Vehicle];
        (Vector3 Min,Vector3 Max)[] records=real.AircraftPartBounds;
        if(real.AircraftPartBounds.Length==0){
            if(car.Heli){_aircraftCollisionProfiles[key]=null;return null;}
            if(RealTownModelBoxes==null||RealTownModelBoxOwners==null||!RealTownModelBoxes.TryGetValue(model,out var boxes)||!RealTownModelBoxOwners.TryGetValue(model,out var owners)||owners.Length!=boxes.Length){_aircraftCollisionProfiles[key]=null;return null;}
            var visible=new HashSet<int>(real.Instances);var local=new List<(Vector3 Min,Vector3 Max)>();
            // Model boxes are moved into the vehicle's own frame by undoing its centre and home
            // yaw. Only boxes owned by one of its instances are kept.
            Matrix4x4 unrotate=Matrix4x4.CreateTranslation(-real.Centre)*Matrix4x4.CreateRotationY(-real.HomeYaw);
            for(int i=0;i<boxes.Length;i++){if(visible.Contains(owners[i]))local.Add(TransformAircraftBounds(boxes[i],unrotate));}
            records=local.ToArray();if(records.Length==0){_aircraftCollisionProfiles[key]=null;return null;}
        }
        var floors=new Dictionary<(int X,int Y,int Z),(Vector3 Min,Vector3 Max)>();
        foreach(var source in records)
        {
            var b=source;float min=MathF.Max(.05f,b.Min.Y);if(b.Max.Y<=min||b.Max.X<=b.Min.X||b.Max.Z<=b.Min.Z)continue;
            // Bounds are split into cells 1 wide in X, 0.5 in Y and 2 in Z, with the bottom raised
            // to 0.05. For example, min (0.3,0,-1) and max (2.5,1.2,3) give x 0..2, y 0..2 and z
            // -1..1, which is 27 cells.
            int y0=(int)MathF.Floor(min*2),y1=(int)MathF.Ceiling(b.Max.Y*2)-1,z0=(int)MathF.Floor(b.Min.Z*.5f),z1=(int)MathF.Ceiling(b.Max.Z*.5f)-1,x0=(int)MathF.Floor(b.Min.X),x1=(int)MathF.Ceiling(b.Max.X)-1;
            if((long)(x1-x0+1)*(y1-y0+1)*(z1-z0+1)>8192){_aircraftCollisionProfiles[key]=null;return null;}
            // Pieces landing in the same cell merge into their union. Passing 8192 cells abandons
            // the whole profile as null.
            for(int x=x0;x<=x1;x++)for(int y=y0;y<=y1;y++)for(int z=z0;z<=z1;z++){var piece=(new Vector3(MathF.Max(b.Min.X,x),MathF.Max(min,y*.5f),MathF.Max(b.Min.Z,z*2)),new Vector3(MathF.Min(b.Max.X,x+1),MathF.Min(b.Max.Y,(y+1)*.5f),MathF.Min(b.Max.Z,(z+1)*2)));if(floors.TryGetValue((x,y,z),out var old))piece=(Vector3.Min(piece.Item1,old.Min),Vector3.Max(piece.Item2,old.Max));floors[(x,y,z)]=piece;if(floors.Count>8192){_aircraftCollisionProfiles[key]=null;return null;}}
        }
        // The output is ordered bottom layer first, then by Z and X.
        var output=floors.Count==0?null:floors.OrderBy(x=>x.Key.Y).ThenBy(x=>x.Key.Z).ThenBy(x=>x.Key.X).Select(x=>x.Value).ToArray();_aircraftCollisionProfiles[key]=output;
        return output;
    }
    /// <summary>
    /// All eight corners are transformed, so a rotated box yields the axis-aligned box enclosing
    /// them, which can be larger than the original.
    /// </summary>
    static (Vector3 Min,Vector3 Max) TransformAircraftBounds((Vector3 Min,Vector3 Max)box,Matrix4x4 transform)
    {
        var min=new Vector3(float.PositiveInfinity);var max=new Vector3(float.NegativeInfinity);
        for(int c=0;c<8;c++){var p=Vector3.Transform(new Vector3(((c&1)==0?box.Min.X:box.Max.X),((c&2)==0?box.Min.Y:box.Max.Y),((c&4)==0?box.Min.Z:box.Max.Z)),transform);min=Vector3.Min(min,p);max=Vector3.Max(max,p);}return(min,max);
    }
    float AircraftContactFloor(TownTraffic car,float floor)
    {
        var model=BrickRealTownPlan.Buildings[car.Building].Model;
        if(RealTownTrafficVehicles==null||!RealTownTrafficVehicles.TryGetValue(model,out var cars)||car.Vehicle>=cars.Length)return floor;
        var parts=cars[car.Vehicle].AircraftPartBounds;if(parts.Length==0)return floor;
        // Contact points are cached per car and rebuilt only when the bounds array object changes.
        if(!ReferenceEquals(car.AircraftContactsSource,parts))
        {
            float baseline=float.PositiveInfinity;foreach(var p in parts)baseline=MathF.Min(baseline,p.Min.Y);
            var contacts=new List<Vector3>();
            foreach(var p in parts)
            {
                // Only parts whose bottoms lie within 0.05 of the lowest part add contacts. Each
                // adds its bottom centre, plus four corners inset by 0.004 when wide enough.
                if(p.Min.Y>baseline+.05f)continue;
                float x0=p.Min.X+.004f,x1=p.Max.X-.004f,z0=p.Min.Z+.004f,z1=p.Max.Z-.004f;
                contacts.Add(new Vector3((p.Min.X+p.Max.X)*.5f,p.Min.Y,(p.Min.Z+p.Max.Z)*.5f));
                if(x1>x0&&z1>z0){contacts.Add(new Vector3(x0,p.Min.Y,z0));contacts.Add(new Vector3(x1,p.Min.Y,z0));contacts.Add(new Vector3(x0,p.Min.Y,z1));contacts.Add(new Vector3(x1,p.Min.Y,z1));}
                // The cap is checked after adding, so the list can reach a few points past 128.
                if(contacts.Count>=128)break;
            }
            car.AircraftGroundContacts=contacts.ToArray();car.AircraftContactsSource=parts;
        }
        var rotation=Matrix4x4.CreateRotationZ(car.Roll)*Matrix4x4.CreateRotationX(-car.Pitch)*Matrix4x4.CreateRotationY(MathF.Atan2(car.Forward.X,car.Forward.Y));
        float wholeBase=TownAircraftBounds(car).Min.Y,neededYOffset=floor-wholeBase;
        foreach(var local in car.AircraftGroundContacts)
        {
            var q=Vector3.Transform(local,rotation);float y=car.Y+q.Y;var xz=car.Centre+new Vector2(q.X,q.Z);
            // A floor more than 0.302 above a contact is skipped rather than climbed.
            if(!AircraftFloor(xz,y,out var target,out _,0.6f)||target>y+.302f)continue;
            neededYOffset=MathF.Max(neededYOffset,target-q.Y);
        }
        // The result is never below the given floor, and it rises as far as the highest reachable
        // floor under any rotated contact requires.
        return neededYOffset+wholeBase;
    }
    bool TownAircraftProfileBlocked(TownTraffic car,Vector2 centre,Vector2 forward,float y,(Vector3 Min,Vector3 Max)[]profile)
    {
        float yaw=MathF.Atan2(forward.X,forward.Y);
        // Rotated bounds are cached per car and recomputed only when the profile, pitch, roll or
        // yaw change.
        if(!car.AircraftRotationReady||!ReferenceEquals(car.AircraftRotationSource,profile)||car.AircraftRotationPitch!=car.Pitch||car.AircraftRotationRoll!=car.Roll||car.AircraftRotationYaw!=yaw)
        {
            var rotation=Matrix4x4.CreateRotationZ(car.Roll)*Matrix4x4.CreateRotationX(-car.Pitch)*Matrix4x4.CreateRotationY(yaw);
            if(car.AircraftRotationBounds?.Length!=profile.Length)car.AircraftRotationBounds=new (Vector3 Min,Vector3 Max)[profile.Length];
            for(int i=0;i<profile.Length;i++)car.AircraftRotationBounds[i]=TransformAircraftBounds(profile[i],rotation);
            car.AircraftRotationSource=profile;car.AircraftRotationPitch=car.Pitch;car.AircraftRotationRoll=car.Roll;car.AircraftRotationYaw=yaw;car.AircraftRotationReady=true;
        }
        var position=new Vector3(centre.X,y,centre.Y);
        foreach(var local in car.AircraftRotationBounds)
        {
            // The inset is 0.001 per axis, or a quarter of the size when smaller, so boxes that
            // merely touch do not count.
            var inset=Vector3.Min(new Vector3(.001f),(local.Max-local.Min)*.25f);
            var min=local.Min+position+inset;var max=local.Max+position-inset;if(min.X>=max.X||min.Y>=max.Y||min.Z>=max.Z)continue;
            if(NearRealTown(min,max))
            {
                foreach(int i in TownCandidates(min,max))
                {
                    var box=_townBoxes[i];
                    // Overlap is strict on every axis, and passable town boxes are ignored.
                    if(!Passable(in box)&&box.Max.X>min.X&&box.Min.X<max.X&&box.Max.Y>min.Y&&box.Min.Y<max.Y&&box.Max.Z>min.Z&&box.Min.Z<max.Z)return true;
                }
            }
            if(OverlapsTownDriveParts(min,max))return true;
            foreach(var other in _traffic)
            {
                // Only traffic with negative Air is tested, and only when its height span overlaps
                // the box.
                if(ReferenceEquals(other,car)||other.Air>=0||other.Y+other.Height<=min.Y||other.Y>=max.Y)continue;
                if(RectsOverlap(new Vector2((min.X+max.X)*.5f,(min.Z+max.Z)*.5f),Vector2.UnitY,(max.Z-min.Z)*.5f,(max.X-min.X)*.5f,other.Centre,other.Forward,other.HalfLength,other.HalfWidth))return true;
            }
        }return false;
    }
}
