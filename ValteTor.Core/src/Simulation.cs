using System; using System.Collections.Concurrent; using System.Collections.Generic; using System.IO; using System.IO.Compression; using System.Linq; using System.Numerics; using System.Text; using System.Threading; namespace ValteTor.Core;
public sealed partial class Simulation
{
  void MoveFlyingVehicleWithoutTerrainSnap(int index,ref Vector3 position,ref Vector3 velocity,float dt,float maxHeight)
  {
    // A NaN or infinite dt becomes 0, and a long frame is capped at 0.1 s, so one hitch cannot
    // carry the hull through a wall.
    dt=float.IsFinite(dt)?Math.Clamp(dt,0,.1f):0;
    Vector3 delta=velocity*dt;
    var hull=FlyingVehicleHull(index);
    bool hasChart=TryVehicleSurfaceChart(position,out var chart);
    float yaw=FlyingVehicleYaw(index);
    if(hasChart&&!SurfaceChartVehicleFits(chart,position,yaw,hull,height:true))
    {velocity=Vector3.Zero;SurfaceChartVehicleBoundary(chart);return;}
    // With no chart, if the hull is above the world's top body height, it moves freely. Only the
    // 16..16368 horizontal bounds and maxHeight apply, and each clamped axis loses its velocity.
    if(!hasChart&&World!=null&&Math.Min(position.Y,position.Y+delta.Y)+hull.MinY>(World.PartWorld==null?World.Height:PartWorldMaximumBodyY))
    {
      // The first path may be a top-down dismount. Once its climb starts, there
      // is no sound grounding pass until it has passed the presentation terrain.
      var candidate=position+delta;
      float candidateX=Math.Clamp(candidate.X,16,16368);
      float candidateZ=Math.Clamp(candidate.Z,16,16368);
      float candidateY=Math.Min(candidate.Y,maxHeight);
      if(candidateX!=candidate.X)velocity.X=0;if(candidateZ!=candidate.Z)velocity.Z=0;
      if(candidateY!=candidate.Y)velocity.Y=0;
      position=new Vector3(candidateX,candidateY,candidateZ);
      return;
    }
    // Sub-steps of at most 0.2 m, so a 1 m move runs as 5 steps. Any remainder, even zero, still
    // counts as one step.
    int steps=Math.Max(1,(int)MathF.Ceiling(delta.Length()/.2f));
    Vector3 stepDelta=delta/steps;
    for(int step=0;step<steps;step++)
    {
      // Evaluate movement and height independently, then keep whichever solid
      // candidate is valid. This allows level turns to lift off and prevents an
      // obstacle from making the climb command disappear entirely.
      var horizontal=position+new Vector3(stepDelta.X,0,stepDelta.Z);
      bool horizontalOk=!hasChart||SurfaceChartVehicleFits(chart,horizontal,yaw,hull,height:true);
      if(!horizontalOk)SurfaceChartVehicleBoundary(chart);
      if(horizontalOk&&FlyingVehicleHullIsClear(index,horizontal))position=horizontal;
      else {velocity.X=velocity.Z=0;stepDelta.X=stepDelta.Z=0;}

      float below=FlyingVehicleSurfaceBelow(index,position,out _);
      float lowest=below-hull.MinY;
      // The target never goes below the resting height on the surface and never above maxHeight,
      // so a step that sinks is lifted back up onto the ground.
      float verticalTarget=Math.Min(maxHeight,Math.Max(lowest,position.Y+stepDelta.Y));
      // When the ground has risen more than 0.15 m above the hull, the vertical move is skipped
      // rather than snapping the flyer up a cliff; only the horizontal step was allowed.
      if(lowest>position.Y+.15f)
        {velocity.Y=0;stepDelta.Y=0;}
      else
      {
        var vertical=position;vertical.Y=verticalTarget;
        bool verticalOk=!hasChart||SurfaceChartVehicleFits(chart,vertical,yaw,hull,height:true);
        if(!verticalOk)SurfaceChartVehicleBoundary(chart);
        if(verticalOk&&FlyingVehicleHullIsClear(index,vertical))position=vertical;
        else {velocity.Y=0;stepDelta.Y=0;}
        // Downward speed is cleared while resting on the surface, so it does not build up against
        // the ground over later frames.
        if(position.Y<=lowest+.001f&&velocity.Y<0)velocity.Y=0;
        if(position.Y>=maxHeight&&velocity.Y>0)velocity.Y=0;
      }
    }
    // Only vehicle 1 is held inside the 16..16368 horizontal bounds after the stepped move.
    if(index==1&&World!=null)
    {
      float x=Math.Clamp(position.X,16,16368),z=Math.Clamp(position.Z,16,16368);
      if(x!=position.X)velocity.X=0;if(z!=position.Z)velocity.Z=0;
      position.X=x;position.Z=z;
    }
  }

/// Whether the occupied vehicle is in a stable position and there is solid
/// land immediately beneath it for a dry, level first step.
public bool VehicleCanExitSafely(int index)
    {
      if(index==AircraftKind.Airplane)return AirplaneCanExitSafely;
      if(index is 3 or 4)return true;
      if(index<0 || index > 2 || VehiclePosByIndex(index) is not {} position)return false;
      if(index==1&&!RocketIsUprightForLanding)return false;
      float groundY=FlyingVehicleSurfaceBelow(index,position,out bool missingSupport);
      // Gap between the hull underside and the ground. Negative means the hull is sunk into the
      // surface, and down to -0.10 m is still accepted.
      float bodyUnderside=position.Y+FlyingVehicleHull(index).MinY-groundY;
      // Vehicle 1 must be practically touching the ground, within 8 mm. The other flyers may hover
      // up to 0.08 m.
      float maximumGap=index==1 ? .008f : .08f;
      if(!missingSupport&&bodyUnderside<=maximumGap&&bodyUnderside>=-.10f)
      {
        Vector3 velocity=FlyingVehicleVelocity(index);
        // 0.25 is 0.5 squared, so the speed must be at most 0.5 m/s. A free dismount spot must
        // also exist.
        return velocity.LengthSquared()<=.25f&&FlyingVehicleHullIsClear(index,position)&&TryFlyingVehicleDismountSpot(index,out _);
      }
      return false;
    }

/// Height above the measured surface below the occupied vehicle, in metres.
public float VehicleAltitudeAboveGround(int index)
    {
      if(index==AircraftKind.Airplane)return AirplaneAltitudeAboveGround;
      if(index<0 || index > 2 || VehiclePosByIndex(index) is not {} position)return 0;
      float groundY=FlyingVehicleSurfaceBelow(index,position,out _);
      // Never below zero, so a hull sunk into the ground reports an altitude of 0.
      return System.Math.Max(0,position.Y+FlyingVehicleHull(index).MinY-groundY);
    }

Vector3 SafeFlyingVehicleDismountSpot(int index)
    {
      TryFlyingVehicleDismountSpot(index,out var best);
      return best;
    }

bool TryFlyingVehicleDismountSpot(int index,out Vector3 best)
{
  var vehicle=VehiclePosByIndex(index)??Player.Position;
  return TryFlyingVehicleDismountSpot(index,vehicle,out best);
}

bool TryFlyingVehicleDismountSpot(int index,Vector3 position,out Vector3 best)
    {
      best=position;
      if(World==null)return false;
      if(World.PartWorld!=null)
        return TryPartVehicleDismount(position,out best,index==0&&Edition==WorldEdition.Parts?FlyingVehicleHull(0):null,
          FlyingVehicleYaw(index));
    int cx=(int)MathF.Floor(position.X),cz=(int)MathF.Floor(position.Z),r=8;
    EnsureVehicleSearchArea(position,cx-r,cz-r,cx+r,cz+r);
    int startY=Math.Clamp((int)MathF.Floor(position.Y+.2f),0,World.Height-1);
    int lowestY=Math.Max(0,(int)MathF.Ceiling(position.Y-1.5f)-1);
    float score=float.MaxValue;
    for(int dz=-r;dz<=r;dz++)for(int dx=-r;dx<=r;dx++)
    {
      // Cells within 2 blocks of the centre are skipped, so the exit lands clear of the vehicle
      // body.
      if(dx*dx+dz*dz<4||!World.InBounds(cx+dx,0,cz+dz)||!SurfaceChartSearchCellFits(position,cx+dx,cz+dz))continue;
      for(int y=startY;y>=lowestY;y--) if(World.IsSolid(cx+dx,y,cz+dz))
      {
        var p=new Vector3(cx+dx+.5f,y+1,cz+dz+.5f);
        // Never choose a spot above the vehicle.
        if(p.Y<=position.Y+.2f&&SurfaceChartExitFits(position,p)&&IsSafeStandingPosition(p))
        {
          // Horizontal distance dominates the score. A drop of 5 blocks costs the same as one
          // extra unit of squared distance.
          float s=dx*dx+dz*dz+MathF.Abs(p.Y-position.Y)*.2f;
          if(s<score){best=p;score=s;}
        }
        // Only the topmost solid block in each column counts, whether or not it gave an acceptable
        // spot.
        break;
      }
    }
    // If no spot scored, best stays equal to the input position and the method returns false.
    return score<float.MaxValue;
  }

bool TryFindFlyingVehicleLandingSite(int index,Vector3 desired,out Vector3 best,Vector3? nearby=null)
{
  best=desired;if(World==null)return false;
  if(World.PartWorld!=null)return TryFindPartFlyingVehicleLandingSite(index,desired,out best,nearby);
  int cx=(int)MathF.Floor(desired.X),cz=(int)MathF.Floor(desired.Z),r=12;
  EnsureVehicleSearchArea(desired,cx-r,cz-r,cx+r,cz+r);
  var hull=FlyingVehicleHull(index);
  float yaw=FlyingVehicleYaw(index);float score=float.MaxValue;
  var hasChart=TryVehicleSurfaceChart(desired,out var chart);
  for(int dz=-8;dz<=8;dz++)for(int dx=-8;dx<=8;dx++){
    var candidate=new Vector3(cx+dx+.5f,0,cz+dz+.5f);
    if(!World.InBounds(cx+dx,0,cz+dz))continue;
    // Test only cheap horizontal containment before grounding each candidate.
    if(hasChart&&!SurfaceChartVehicleFits(chart,candidate,yaw,hull,height:false))continue;
    if(nearby is Vector3 actor){var d=new Vector2(candidate.X,candidate.Z)-new Vector2(actor.X,actor.Z);
      // When nearby is given, candidates more than 8 blocks horizontally from it (64 squared) are
      // dropped.
      if(d.LengthSquared()>64)continue;}
    FlyingVehicleGridBounds(candidate,yaw,hull,out int x0,out int x1,out int z0,out int z1);
    int floor=0;
    for(int z=z0;z<=z1;z++)for(int x=x0;x<=x1;x++)
    {
      if(!World.InBounds(x,0,z)||!FlyingVehicleCellOverlaps(candidate,yaw,hull,x,z))continue;
      // Do not probe above the grounded candidate.
      for(int y=Math.Min(World.Height-1,World.GroundHeight(x,z)-1);y>=0;y--)
      {
        var material=World.Get(x,y,z);
        // Cloud and leaves are passed over when finding the floor, so a landing rests on what lies
        // under them.
        if(material==BlockType.Cloud||material==BlockType.Leaves)continue;
        if(World.IsSolid(x,y,z)){floor=Math.Max(floor,y+1);break;}
      }
    }
    // The hull is placed so its underside sits on the highest floor under its footprint. A floor
    // of 0 means no support, and the check below rejects it.
    candidate.Y=floor-hull.MinY;
    if(hasChart&&!SurfaceChartVehicleFits(chart,candidate,yaw,hull,height:true))continue;
    if(floor>0&&IsSafeStandingPosition(new Vector3(candidate.X,floor,candidate.Z))&&FlyingVehicleHullIsClear(index,candidate)&&TryFlyingVehicleDismountSpot(index,candidate,out _)
        &&FlyingVehicleHasDryLaunchColumn(index,candidate,floor))
    {
      // The height difference is squared and weighted at 0.1, so nearness in the horizontal plane
      // matters most.
      float s=dx*dx+dz*dz+(candidate.Y-desired.Y)*(candidate.Y-desired.Y)*.1f;
      if(s<score){best=candidate;score=s;}
    }
  }
  return score<float.MaxValue;
}

bool PlaceFlyingVehicleNear(int index,Vector3 desired,Vector3? nearby=null)
{
  // Vehicles owned by another player, or occupied remotely, are never moved.
  if(VehicleLocalOwner(index)!=0||VehicleIsRemotelyOccupied(index))return false;
  // The pitch and roll are zeroed for the search so the hull is tested level. On failure the old
  // values are put back, so a failed search changes nothing.
  float oldRocketPitch=RocketPitch,oldHelicopterPitch=HelicopterPitch,oldBank=HelicopterRoll;
  if(index==1)RocketPitch=0;if(index==0)HelicopterPitch=HelicopterRoll=0;
  if(!TryFindFlyingVehicleLandingSite(index,desired,out var spot,nearby)){
    if(index==1)RocketPitch=oldRocketPitch;
    if(index==0){HelicopterPitch=oldHelicopterPitch;HelicopterRoll=oldBank;}
    return false;
  }
  // Dismount recovery leaves an authoritative flyer in a stopped state on a
  // verified support column. Do not inherit possibly unsafe residual control
  // input; the next deliberate control starts from this safe proxy.
  if(index==0){HelicopterPos=spot;HelicopterVelocity=Vector3.Zero;HelicopterPitch=HelicopterRoll=0;ResetAircraftControls(AircraftKind.Helicopter);_helicopterPrevPos=spot;}
  else if(index==1){RocketPos=spot;RocketVelocity=Vector3.Zero;RocketPitch=0;RocketFiring=false;_rocketPrevPos=spot;}
  else if(index==2){BalloonPos=spot;BalloonVelocity=Vector3.Zero;_balloonPrevPos=spot;}
  return true;
}

public void EnsureSafeParkedFlyingVehiclePlacements()
{
  // Only the host or a local game moves parked flyers, so LAN clients do not fight over their
  // placement.
  if(World==null||LanClientActive)return;
  EnsureSafeParkedAirplanePlacements();
  for(int i=0;i<3;i++)if(VehiclePosByIndex(i) is {} p&&VehicleLocalOwner(i)==0&&!VehicleIsRemotelyOccupied(i))
    {if(!FlyingVehicleHullIsClear(i,p)||FlyingVehicleParkingContainsWater(i,p))PlaceFlyingVehicleNear(i,p);}
}

/// User-facing exit state for the interaction prompt; empty for parked vehicles.
public string VehicleExitInstruction(int index)
    {
      if(index==AircraftKind.Airplane)return AirplaneExitInstruction;
      if(VehicleCanExitSafely(index))return "X = veilig uitstappen";
      if(index<0 || index > 2 || VehiclePosByIndex(index) is not {} position)return "Loop naar een vrij voertuig om in te stappen.";
      if(index==1&&!RocketIsUprightForLanding)return "Zet de raket rechtop om veilig te landen; rem met S/F.";
      float groundY=FlyingVehicleSurfaceBelow(index,position,out bool missingSupport);
      // Near the ground but without support means water or no land, which calls for a different
      // hint than too high.
      if(missingSupport&&position.Y+FlyingVehicleHull(index).MinY-groundY<=.08f)return "Kies droge grond om te landen en uit te stappen.";
      if(position.Y+FlyingVehicleHull(index).MinY-groundY>.08f)return index==1
          ?"Land eerst: draai om te dalen; houd S/F vlak boven de grond voor landingshulp."
          :"Land eerst: daal tot op de grond.";
      // With a standing prompt the dismounter is placed beside the vehicle,
      // not merely at its current spot. Do not imply that it is safe to step
      // when no free spot beside the vehicle is found.
      var velocity=FlyingVehicleVelocity(index);
      // The spot hint applies only once the vehicle has slowed to at most 0.5 m/s; a vehicle still
      // moving gets the stop hint.
      if(velocity.LengthSquared()<=.25f&&!TryFlyingVehicleDismountSpot(index,out _))return "Kies een ruimere landingsplek om veilig naast het voertuig uit te stappen.";
      return "Stop eerst met bewegen om veilig uit te stappen.";
    }

/// Per-player orbit distance, on one shared terrain-safe camera path.
public float FootCameraDistanceFor(int slot)=>slot is >=1 and <=4?_footCameraDistances[slot]:FootCameraBack;
/// Sets the per-player orbit distance, clamped to a usable range.
public void SetFootCameraDistance(int slot,float metres)
    {if(slot is>=1 and<=4)_footCameraDistances[slot]=float.IsFinite(metres)?Math.Clamp(metres,FootCameraMinDistance,FootCameraMaxDistance):FootCameraBack;}

public float FootCameraShoulderFor(int slot)=>slot is >=1 and <=4?_footCameraShoulders[slot]:0;
public void SetFootCameraShoulder(int slot,float metres)
    {if(slot is>=1 and<=4)_footCameraShoulders[slot]=float.IsFinite(metres)?Math.Clamp(metres,-FootCameraMaxShoulder,FootCameraMaxShoulder):0;}

public float FootCameraDistance{get=>FootCameraDistanceFor(1);set=>SetFootCameraDistance(1,value);}
public float FootCameraShoulder{get=>FootCameraShoulderFor(1);set=>SetFootCameraShoulder(1,value);}

/// True only when this explicit choice has an owned, collision-cleared blend.
public bool FootThirdPersonFor(int slot)=>slot>=1&&slot<=4&&_footThirdPerson[slot];
public float FootCameraAmount(int slot)=>slot is >=1 and <=4?_footCameraAmount[slot]:0;

/// True only when the selected follow camera actually sees this player's
/// body. A mid-blend shoulder offset must not reveal any clipped fragment.
public bool SeesOwnFigure(int slot)=>(ArcadeActive&&slot==1)||
  (slot is >=1 and <=4&&_footCameraAmount[slot]*_footCameraBack[slot]>.65f);

/// Clearance only applies while this player walks on foot and the follow
/// camera shows the own body.
bool FootClearanceApplies(int slot)=>!ArcadeActive&&SeesOwnFigure(slot)&&
  FootCameraAmount(slot)>0&&OnFootFor(slot);

/// Returns the offset from this viewer's camera to the player's eye while the
/// follow camera shows the body.
public CameraClearance CameraClearanceFor(int slot)
{
  if(!FootClearanceApplies(slot))return default;
  var start=LocalCamera(slot).Eye+ViewBobOffset(slot);
  return CameraClearance.FromCameraToPlayer(LocalPlayer(slot).Eye-start);
}

/// The same clearance for a planetary actor's view frame.
public CameraClearance PlanetaryCameraClearanceFor(PlanetaryActor actor,int slot)
{
  if(actor==null||!FootClearanceApplies(slot))return default;
  return CameraClearance.FromCameraToPlayer((actor.ViewEye-PlanetaryViewEye(actor,slot)).ToVector3());
}

bool OnFootFor(int slot)=>!LocalPlayer(slot).Sitting && !ViewBobVehicle(slot) &&
  FigureCarForLocal(slot)<0 && !IsLocalPetMounted(slot) &&
  !IsThemeParkRider(slot) && !InTownVehicleFor(slot) && !OnTownRideFor(slot);

/// Choose this player's own on-foot viewpoint. Splitscreen slots are otherwise
/// independent; entering a vehicle, theme-park train, or having no eligible
/// figure always restores the unchanged first-person camera.
internal void ToggleFootCamera(int slot)
{
  if(slot is<1 or>4)return;
  _footThirdPerson[slot]=!_footThirdPerson[slot];
  LastCraft=_footThirdPerson[slot] ? "🎥 Camera achter je · C: weer door je eigen ogen"
    : "🎥 Door je eigen ogen · C: camera achter je";
}

/// The direct platform command chooses an absolute state, while C remains
/// a toggle. This lets remote users address a slot's camera authoritatively.
public void SetFootThirdPerson(int slot,bool on)
{if(slot is>=1 and<=4)_footThirdPerson[slot]=on;}

void UpdateFootCamera(int slot,float dt)
{
  // Slot 1 always updates; slots 2 to 4 update only while that local player is active.
  if(slot<1||slot>4||(slot>1&&!IsLocalPlayerActive(slot)))return;
  var player=LocalPlayer(slot);var flip=player.Air;bool onFoot=OnFootFor(slot);
  UpdateSwimFlyLean(slot,player,onFoot,dt);
  bool followFlip=SaltoCamera&&(flip.Flipping||flip.Stage==2)&&!player.Flying;
  float target=onFoot&&(_footThirdPerson[slot]||followFlip)?1f:0;
  // Return to first person gently after a salto, but keep manual C switching
  // responsive.
  float rate=target>_footCameraAmount[slot]?(followFlip&&!_footThirdPerson[slot]?10:6):4;
  // Frame-rate independent exponential approach. At rate 6 and dt 0.1, the step covers about 45%
  // of the remaining gap.
  _footCameraAmount[slot]+=(target-_footCameraAmount[slot])*(1-MathF.Exp(-rate*MathF.Max(0,dt)));
  // Snaps to exactly 0 once it is nearly closed, and resets the back and side offsets so the next
  // blend starts from the eye.
  if(!onFoot||(_footCameraAmount[slot]<.01f&&target==0))
    {_footCameraAmount[slot]=0;_footCameraBack[slot]=0;_footCameraSide[slot]=0;return;}
  float clear=FootCameraClear(slot,out float expectedSide);
  float back=_footCameraBack[slot];
  // The back distance drops at once to the clear distance so it never pokes through walls. It
  // eases back out only when more room opens up.
  back=clear<back?clear:back+(clear-back)*(1-MathF.Exp(-5*MathF.Max(0,dt)));
  _footCameraBack[slot]=back;
  // Pull the side offset in at once when it is blocked, and only ease it
  // back out toward the free value.
  float side=_footCameraSide[slot];
  side=MathF.Abs(expectedSide)<MathF.Abs(side)
    ?expectedSide:side+(expectedSide-side)*(1-MathF.Exp(-5*MathF.Max(0,dt)));
  _footCameraSide[slot]=side;
}


/// Smoothly lean the owned body fairly forward when swimming or using Telvatec
/// Fly. Normal walking and a swimmer hanging still remain upright.
/// The offset is a camera/body rotation only, never a move.
void UpdateSwimFlyLean(int slot,Player player,bool onFoot,float dt)
{
  float target=0;
  if(onFoot&&(player.Swimming||player.Flying))
  {
    var horizontal=MathF.Sqrt(player.Velocity.X*player.Velocity.X+player.Velocity.Z*player.Velocity.Z);
    // Flying leans at least 0.3 and reaches the full 1 at 4 m/s horizontal speed. Swimming leans
    // from 0 at 0.4 m/s to 1 at 2 m/s.
    target=player.Flying?Math.Clamp(.3f+(horizontal-.5f)/5,.3f,1):Math.Clamp((horizontal-.4f)/1.6f,0,1);
  }
  _swimFlyLean[slot]+=(target-_swimFlyLean[slot])*(1-MathF.Exp(-6*MathF.Max(0,dt)));
  if(_swimFlyLean[slot]<.002f&&target==0)_swimFlyLean[slot]=0;
}

/// Forward lean angle in radians for a body-renderer slot.
public float SwimFlyLean(int slot)
{
  if(slot<1||slot>4)return 0;
  return _swimFlyLean[slot]*(LocalPlayer(slot).Flying?FlyLeanAngle:SwimLeanAngle);
}

float FootCameraClear(int slot,out float side)
{
  side=0;float desired=_footCameraDistances[slot];
  // Negative is this player's left lens.
  float shoulder=_footCameraShoulders[slot],sidesign=MathF.Abs(shoulder);
  var planetary=Planetary;
  if(planetary!=null)
  {
    var actor=planetary.Actor(slot);
    if(!actor.Mounted&&!World.TryGetSurfaceChart(actor.CompatibilityPosition.X,
      actor.CompatibilityPosition.Z,out _))
    {
      var eye=actor.ViewEye;
      var up=eye+actor.ViewUp*.1f;
      var hard=planetary.Universe.SweepSphere(eye,up,FootCameraClearance);
      // If the space just above the eye is blocked, the camera stays in first person.
      if(hard.Hit)return 0;
      var origin=up;
      if(sidesign>.01f)
      {
        var lateralAxis=PlanetVector.Cross(actor.ViewUp,actor.ViewForward).Normalized;
        var lateral=planetary.Universe.SweepSphere(origin,
          origin+lateralAxis*(MathF.Sign(shoulder)*sidesign),FootCameraClearance);
        // The 0.1 m is taken off the hit distance, giving the sphere a margin from the surface.
        side=MathF.Sign(shoulder)*(lateral.Hit?MathF.Max(0,(float)lateral.Fraction*sidesign-.1f):sidesign);
        origin+=lateralAxis*side;
      }
      var backward=origin-actor.ViewForward*desired;
      var shape=planetary.Universe.SweepSphere(origin,backward,FootCameraClearance);
      return shape.Hit?MathF.Max(0,(float)shape.Fraction*desired-.1f):desired;
    }
  }
  var camera=LocalCamera(slot);Vector3 pivot=LocalPlayer(slot).Eye;
  var up2=pivot+Vector3.UnitY*.1f;
  // When the 0.1 m lift is already blocked, the distance is 0 and the blend offset is cancelled.
  if(!ClearSegment(pivot,up2,out _))return 0;
  if(sidesign>.01f)
  {
    ClearSegment(up2,up2+camera.Right*(MathF.Sign(shoulder)*sidesign),out float free);
    side=MathF.Sign(shoulder)*MathF.Min(sidesign,free);
    up2+=camera.Right*side;
  }
  ClearSegment(up2,up2-camera.Forward*desired,out float distance);
  return distance;
}

// Steps a padded camera box along the segment in 0.1 m steps and reports how
// far it got before touching solid geometry.
bool ClearSegment(Vector3 from,Vector3 to,out float free)
{
  float length=Vector3.Distance(from,to);free=0;
  if(length<.0001f)return true;
  Vector3 direction=(to-from)/length;
  var extents=new Vector3(FootCameraClearance);
  // The first probe is at 0.1 m, so the start point itself is never tested.
  float travelled=.1f;
  while(true)
  {
    var center=from+direction*travelled;
    bool blocked=World.PartWorld!=null
      ?World.OverlapsPartStaticGeometry(center-extents,center+extents)
      :World.IsSolid((int)MathF.Floor(center.X),(int)MathF.Floor(center.Y),(int)MathF.Floor(center.Z));
    if(blocked)
    {
      // Back off a little from the first blocked step.
      free=MathF.Max(0,travelled-.15f);
      return false;
    }
    if(travelled>=length){free=length;return true;}
    travelled=MathF.Min(length,travelled+.1f);
  }
}
Vector3 FootCameraOffset(int slot)
{
  float amount=FootCameraAmount(slot);if(amount<=0)return Vector3.Zero;
  var forward=LocalCamera(slot).Forward;
  // The 0.1 m lift applies only while a back distance exists, matching the raised start of the
  // clearance sweep.
  float lift=_footCameraBack[slot]>0?.1f:0;
  return (Vector3.UnitY*lift-forward*_footCameraBack[slot]+LocalCamera(slot).Right*_footCameraSide[slot])*amount;
}
PlanetVector FootCameraOffset(PlanetaryActor actor,int slot)
{
  float amount=FootCameraAmount(slot);if(amount<=0)return PlanetVector.Zero;
  float lift=_footCameraBack[slot]>0?.1f:0;
  return (actor.ViewUp*lift-actor.ViewForward*_footCameraBack[slot]+
    PlanetVector.Cross(actor.ViewUp,actor.ViewForward).Normalized*_footCameraSide[slot])*amount;
}

static ulong FreshEditStamp(World world)
{
  var edits=new List<(int,int,int,byte)>();world.CollectEdits(edits);
  // FNV-1a style 64-bit hash over every collected edit; the order of the edits changes the stamp,
  // so both captures must collect edits in the same order.
  ulong h=14695981039346656037UL;
  foreach(var(x,y,z,id)in edits)
  {h=(h^(uint)x)*1099511628211UL;h=(h^(uint)y)*1099511628211UL;h=(h^(uint)z)*1099511628211UL;h=(h^id)*1099511628211UL;}
  // Folding in the edit count separates edit lists that a plain fold would not, such as an empty
  // list and a list whose fold happens to land back on the start value.
  return (h^(uint)edits.Count)*1099511628211UL;
}
/// <summary>
/// CX fills the high 32 bits and CZ the low 32; casting CZ to uint keeps a negative CZ from
/// sign-extending over the CX half.
/// </summary>
static long FreshChunkKey(Chunk chunk)=>((long)chunk.CX<<32)|(uint)chunk.CZ;

void CaptureFreshSaveLoadWorld()
{
  _freshSaveLoadChunks=new();
  foreach(var chunk in World.Chunks)_freshSaveLoadChunks.Add(FreshChunkKey(chunk),chunk.MeshVersion);
  _freshSaveLoadBaseline=World.GeneratedBaselineFingerprint;
  _freshSaveLoadEdits=FreshEditStamp(World);
}

internal bool TryRetainFreshSaveLoadWorld()
{
  // The world counts as unchanged only when the baseline is sealed, the baseline fingerprint
  // matches, and the edit stamp matches. Any chunk whose mesh version differs also fails below.
  if(_freshSaveLoadChunks==null||!World.GeneratedBaselineSealed||
     World.GeneratedBaselineFingerprint!=_freshSaveLoadBaseline||FreshEditStamp(World)!=_freshSaveLoadEdits)return false;
  int count=0;
  foreach(var chunk in World.Chunks)
  {
    if(!_freshSaveLoadChunks.TryGetValue(FreshChunkKey(chunk),out int version)||version!=chunk.MeshVersion)return false;
    count++;
  }
  // A chunk that was unloaded since the capture never shows up in the loop, so the counts must
  // also match; together they require the exact same set of chunks.
  if(count!=_freshSaveLoadChunks.Count)return false;
  // The snapshot is used at most once; after a successful retain, later calls return false until
  // the world is captured again.
  _freshSaveLoadChunks=null;
  return true;
}

/// <summary>
/// Stations 14 to 28 map onto FriendsActivityIds starting at index 0; any other station has no site
/// and gets an empty string.
/// </summary>
static string FriendsStationSite(byte station)=>station is >=14 and <=28?FriendsActivityIds[station-14]:"";
/// <summary>
/// The friends lot of each station from 14 to 28, in station order.
/// </summary>
static readonly string[] FriendsActivityIds=["friendsbakery","friendsvet","friendsmarket","friendsmusic","friendspool","friendsanimals","friendscamp","friendscafe","friendsgarden","friendsmarina","friendslibrary","friendscinema","friendshotel","friendsbeach","friendsworkshop"];
bool FriendsEditionStation(byte station)=>station<14||Edition==WorldEdition.Parts;
string FriendsActivityHint(byte station)=>BrickWorldSets.Find(FriendsStationSite(station))?.Instruction??"";

void InitializeFriendsCircuitRanges()
{
  if(Edition!=WorldEdition.Parts)return;
  foreach(var site in _worldAttractions)
  {
    if(!site.Id.StartsWith("friends",StringComparison.Ordinal))continue;
    var (x,y,z)=BrickSiteCell(site,0,1,9);MachineSettings.TryAdd(PackPos(x,y,z),0);
  }
}

void InitializeFriendsAnimals()
{
  if(Edition!=WorldEdition.Parts || LanClientActive || !EditionRules.AllowOrdinaryAnimals)return;
  foreach(var (id,count) in new[]{("friendsanimals",3),("friendsvet",2),("friendscafe",1)})
  {
    var site=BrickActivitySite(id);if(!site.HasValue)continue;
    var site0=site.Value;
    string[] species=id=="friendsanimals"?new[]{"Konijn","Hond","Panda"}:id=="friendsvet"?new[]{"Kat","Konijn"}:new[]{"Kat"};
    for(int i=0;i<count;i++)
    {
      var point=BrickWorldPoint(site0,new Vector3(-8+i*6,1,-3));
      // An animal of the same species that is persistent and within 32 m is treated as already
      // placed, so running this again does not duplicate animals.
      if(Entities.Any(e=>e.Model?.Name==species[i]&&IsPersistentAnimal(e)&&Vector3.DistanceSquared(e.Pos,point)<32*32))continue;
      var model=Models.Creatures.Find(m=>m.Name==species[i]&&m.Animated&&!m.Worker);
      if(model==null)continue;
      // The seed grows with the entity count so each spawned animal gets a different seed.
      var entity=new Entity(point,model,WorldSeed+191+Entities.Count){LeashCenter=point,FollowTarget=point};
      // The lowest model box, scaled, is lifted to 1.1 above the site base so the feet rest on the
      // floor.
      point.Y=site0.BaseY+1.1f-model.Boxes.Min(b=>b.Min.Y)*entity.Scale;
      entity.Pos=entity.FollowTarget=entity.LeashCenter=point;
      Entities.Add(entity);MarkAnimalPersistent(entity);
    }
  }
}
}
