/*
 * Lets a local player aim, preview, validate and place a whole multi-part brick prefab. It also
 * searches for landing, parking and dismount spots for vehicles among placed parts, keeps bound
 * blocks and water in step with part changes, and saves and loads the part world as key=value
 * lines. Aiming runs through PrefabTargetFromCamera, which snaps the hit to stud and plate
 * coordinates and keeps one validation cache per local player (1–4). The preview and target
 * getters reuse that cache until the aim or a world revision changes, while placement forces a
 * fresh check. The vehicle searches share PartVehicleBounds, a yaw-rotated box, and test
 * clearance, surface height, water and a walkable exit in turn. ReadPartWorldLine relies on
 * BeginPartWorldLoad having cleared the pending state, and parses the lines WritePartWorldLines
 * emits.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core
{
    public sealed partial class Simulation
    {

/// <summary>
/// Adds one quarter turn to the selected prefab, wrapping 3 back to 0 through the &amp;3 mask, and
/// reselects it; returns false when nothing is selected.
/// </summary>
public bool RotateBrickPrefab(int local=1)
{
 var s=SelectedBrickPrefab(local);if(s.Id==null)return false;
 return SelectBrickPrefab(local,s.Id,(s.QuarterTurns+1)&3);
}

 public IReadOnlyList<BrickPartPlacement> GetBrickPrefabPreview(int local=1)
 {
  // The target call runs for its side effect: it rebuilds this player's cache when the aim has
  // moved, so the parts returned below match the current aim.
  if(ArcadeActive)return Array.Empty<BrickPartPlacement>();GetBrickPrefabTarget(local);
  if(local<1||local>4)return Array.Empty<BrickPartPlacement>();
  // Players outside 1..4 have no cache slot and get an empty preview; a cache whose validation
  // failed still returns its parts.
  return _brickPrefabCaches[local-1]?.Parts??Array.Empty<BrickPartPlacement>();
 }

 public BrickPartPrefabBuildTarget GetBrickPrefabTarget(int local=1)
 {
  // Without a selection or a part world the result is an invalid target carrying the prompt and
  // the current quarter turns; arcade mode returns the default value, whose Valid is false.
  if(ArcadeActive)return default;var s=SelectedBrickPrefab(local);if(s.Id==null||World.PartWorld==null)return new(false,default,"Kies eerst een bouwmodel.",0,0,0,0,s.QuarterTurns,default,default,0L);
  return PrefabTargetFromCamera(local,s.Id,s.QuarterTurns,LocalCamera(local),false);
 }
 /// <summary>
 /// Turns the camera ray into a snapped prefab placement plus a reason; force skips the cache
 /// lookup so the check reruns even when no cache key changed.
 /// </summary>
 BrickPartPrefabBuildTarget PrefabTargetFromCamera(int local,string id,int turn,Camera camera,bool force=false)
 {
  var aim=new PrefabAimScope{local=local,turn=turn};
  BrickPartPrefabBuildTarget PrefabBad(string reason,Vector3 point=default)=>FailPrefabTarget(reason,point,ref aim);
  var d=BrickPartPrefabCatalog.Find(id);
  if(d==null)return default;
  float longSide=(d.WidthStuds>d.DepthStuds?d.WidthStuds:d.DepthStuds);
  // The reach grows by a quarter for each stud of the longer side, capped at CityPointerPiece; an
  // 8-stud-long model adds 2 to Reach.
  float limit=MathF.Min(Simulation.CityPointerPiece,Reach+(longSide*0.25f));
  float rayLen=World.SurfaceChartRayLength(camera.Eye,camera.Forward,limit);
  var part=World.PartWorld.Raycast(camera.Eye,camera.Forward,rayLen);
  var real=World.RaycastRealTown(camera.Eye,camera.Forward,rayLen);
  // The town hit wins only when it is nearer than the part hit by more than 0.01, so near-ties go
  // to the part world.
  bool useTown=real.Hit&&(!part.Hit||real.Distance<Vector3.Distance(camera.Eye,part.Point)-0.01f);
  if(!useTown&&!part.Hit)return PrefabBad("Richt dichtbij op een vloer of bouwplaat.");
  Vector3 hit=useTown?real.Point:part.Point;Vector3 normal=useTown?real.Normal:part.Normal;
  bool partTop=!useTown&&World.PartWorld.TryGet(part.PartId,out var referenceHit)&&hit.Y>=referenceHit.ModelOrigin.Y+referenceHit.Definition.BodyHeightWorld-0.001f;
  // Normals with Y below 0.45, steeper than about 63 degrees, are rejected unless the hit lies on
  // the top face of the part's body.
  if(normal.Y<0.45f&&!partTop)return PrefabBad("Zet een heel bouwmodel op een vlakke vloer; richt op de bovenkant.",hit);
  float reference=hit.Y;
  // On a part, the build height is the top of that part's body rather than the hit point, wherever
  // on the part the ray landed.
  if(!useTown&&World.PartWorld.TryGet(part.PartId,out var referenceBase))
   reference=referenceBase.ModelOrigin.Y+(float)referenceBase.Definition.BodyHeightWorld;
  // Odd quarter turns swap width and depth so the footprint matches the rotated model.
  int wx=(turn&1)==0?d.WidthStuds:d.DepthStuds,wz=(turn&1)==0?d.DepthStuds:d.WidthStuds;
  // Studs are half a world unit, so the hit is doubled and half the footprint subtracted to center
  // the model: hit X 10.3 with wx 4 gives round(20.6-2)=19, a corner at 9.5.
  int x=(int)MathF.Round(hit.X*2f-(wx*0.5f)),z=(int)MathF.Round(hit.Z*2f-(wz*0.5f));
  // Heights count 0.025-unit steps, eight per plate row; the 0.05 slack stops float noise just
  // above a step from rounding up. Reference 0.6 gives ceil(23.95)=24, so y=3 and sub=0; 0.61
  // gives 25, y=3, sub=1.
  int targetHeight=(int)MathF.Ceiling((reference/0.025f)-0.05f);
  if(targetHeight<0)return PrefabBad("Onder de bodem kun je niet bouwen.",hit);
  int y=targetHeight/8;byte sub=(byte)(targetHeight%8);
  var c=local>=1&&local<=4?_brickPrefabCaches[local-1]:null;
  // The cache is reused only when every key matches: prefab, snapped position, sub-step, turn, the
  // same part world instance and its revision, and the town part and door revisions.
  if(force||c==null||c.Id!=id||c.X!=x||c.Y!=y||c.Z!=z||c.Sub!=sub||c.Turn!=turn||
     !ReferenceEquals(c.World,World.PartWorld)||c.Revision!=World.PartWorld.Revision||c.TownRevision!=World.RealTownPartRevision||c.DoorRevision!=World.RealTownDoorRevision)
  {
   var parts=d.PlaceAt(x,y,z,turn,sub);
   // Bounds are the union of each placed part's box, starting from infinities so the first part
   // sets them.
   var min=new Vector3(float.PositiveInfinity);var max=new Vector3(float.NegativeInfinity);foreach(var p in parts){var b=p.Bounds;min=Vector3.Min(min,b.Min);max=Vector3.Max(max,b.Max);}
   var error=ValidatePrefabParts(parts,min,max,reference);
   c=new PrefabAimCache(id,x,y,z,sub,turn,World.PartWorld,World.PartWorld.Revision,World.RealTownPartRevision,World.RealTownDoorRevision,parts,min,max,error);
   if(local>=1&&local<=4)_brickPrefabCaches[local-1]=c;
  }
  // The trap check runs on every call, cached or not, because players move without changing any
  // cached key; it applies only once validation passed.
  var result=c.Error;if(result==null&&c.Parts.Any(PartTrapsPlayer))result="Hier staat iemand. Kies een bouwplek naast jullie.";
  // The origin is the snapped corner in world units (stud × 0.5, step × 0.025); HitPartId is 0
  // when the town was hit.
  return new(result==null,new Vector3(x*0.5f,targetHeight*0.025f,z*0.5f),result??$"Plaats heel bouwmodel: {d.Name} · {d.PartCount} onderdelen · F3 draaien",x,y,z,sub,turn,c.Min,c.Max,useTown?0:part.PartId);
 }
 /// <summary>
 /// Returns null when the prefab may stand here, otherwise the first failing reason. Checks run in
 /// order: world limits (Y up to 600), the part world's batch rules, the surface chart at the min
 /// corner, water within 0.2 of the build height, then each part.
 /// </summary>
 string ValidatePrefabParts(BrickPartPlacement[] parts,Vector3 min,Vector3 max,float referenceY)
 {
  if(min.X<0||min.Z<0||max.X>=World.SizeX||max.Z>=World.SizeZ||min.Y<0||max.Y>600f)return "Het hele bouwmodel past hier niet binnen de bouwgrens.";
  if(!World.PartWorld.CanPlaceBatch(parts,out string reason))return reason;
  PlanetarySurfaceChart chart;if(World.TryGetSurfaceChart(min.X,min.Z,out chart)&&!chart.Contains(min,max,World.Height))return "Het hele bouwmodel past niet binnen deze lokale planeetbouwplek.";
  if(PartWaterOverlaps(new(min.X,referenceY-.2f,min.Z),new(max.X,referenceY+.2f,max.Z)))return "Kies een droge, vlakke bouwplek.";
  // Every part must miss town buildings, using boxes shrunk by 0.0002 so touching faces pass.
  // Parts at the lowest origin Y (within 0.001) also need support: a 0.12-wide square under the
  // origin, probed from 0.03 above to 0.15 below the base, must top out within 0.12 of it.
  float baseY=parts.Min(p=>p.ModelOrigin.Y);foreach(var p in parts){var b=p.Bounds;if(World.OverlapsRealTown(b.Min+new Vector3(.0002f),b.Max-new Vector3(.0002f)))return "Hier staat al een gebouw. Maak eerst de hele bouwplek vrij.";if(MathF.Abs(p.ModelOrigin.Y-baseY)>.001f)continue;var o=p.ModelOrigin;var support=World.PartSupportHeight(new Vector2(o.X-.06f,o.Z-.06f),new Vector2(o.X+.06f,o.Z+.06f),baseY+.03f,baseY-.15f);if(support==null||MathF.Abs(support.Value-baseY)>.12f)return "De onderkant heeft hier geen vlakke steun. Kies een grotere vlakke bouwplek.";}
  return null;
 }
 /// <summary>
 /// Returns true after placing locally or after sending the request to the host, so true on a LAN
 /// client does not mean the parts exist yet.
 /// </summary>
 public bool TryPlaceBrickPrefab(int local,out string error)
 {
  error="Kies eerst een bouwmodel.";
  // These early failures keep the default message and leave LastCraft untouched.
  var s=SelectedBrickPrefab(local);if(s.Id==null||World.PartWorld==null||!IsLocalPlayerActive(local))return false;
  if(EmptyHandsForLocal(local)){LastCraft=error="Je hebt lege handen. Kies eerst een bouwstuk.";return false;}
  if(LocalPlayerIsAttached(local)||IsThemeParkRider(local)||LocalVehicleIndex(local)>=0){error="Stap eerst af om een bouwmodel te plaatsen.";LastCraft=error;return false;}
  // Forcing bypasses the preview cache so placement checks against the world as it is now.
  var camera=LocalCamera(local);var target=PrefabTargetFromCamera(local,s.Id,s.QuarterTurns,camera,true);
  if(!target.Valid){LastCraft=error=target.Reason;return false;}
  if(LanClientActive)
  {
   if(!CanAcceptPartToolInput(local)){error="Wacht even op de vorige bouwactie.";LastCraft=error;return false;}
   // The request carries one placement whose part id is the prefab id, with id 0 and colour 0, at
   // the snapped target.
   var ghost=new BrickPartPlacement(0,s.Id,0,target.StudX,target.PlateY,target.StudZ,target.QuarterTurns,target.SubPlateY);
   QueuePartEditorRequest(local,4,ghost,target.HitPartId,camera);LastCraft=error="Het hele bouwmodel is aangevraagd bij de host…";return true;
  }
  // Parts are rebuilt from the catalog at the validated target instead of being taken from the
  // cache.
  var parts=BrickPartPrefabCatalog.Find(s.Id).PlaceAt(target.StudX,target.PlateY,target.StudZ,target.QuarterTurns,target.SubPlateY);
  if(!World.PartWorld.TryPlaceBatch(parts,out var placed,out error,false)){LastCraft=error;return false;}
  // The undo entry pairs each placed id with a null part, so one undo removes the whole model;
  // PlaceCount grows by the number of parts actually placed.
  PushPartUndoBatch(local,placed.Select(p=>new BrickPartEdit(p.Id,null)).ToArray());PlaceCount+=placed.Length;BlockBookDirty=AdventureBookDirty=true;
  LastCraft=error=$"{s.Name} geplaatst · {placed.Length} echte onderdelen · Ctrl+Z: heel bouwmodel ongedaan";return true;
 }

 /// <summary>
 /// Axis-aligned box around a hull turned by yaw: the hull's Z center is offset along the heading
 /// (sin for X, cos for Z), and the half extents are those of the rotated rectangle. At yaw 0 they
 /// are HalfWidth and the Z half-length; at a quarter turn the two swap.
 /// </summary>
 static (Vector3 min,Vector3 max) PartVehicleBounds(Vector3 position,float yaw,FlyingHull hull){
  var c=MathF.Cos(yaw);var s=MathF.Sin(yaw);var centerZ=(hull.MinZ+hull.MaxZ)*.5f;var extentZ=(hull.MaxZ-hull.MinZ)*.5f;
  var x=position.X+centerZ*s;var z=position.Z+centerZ*c;var ex=hull.HalfWidth*MathF.Abs(c)+extentZ*MathF.Abs(s);
  var ez=hull.HalfWidth*MathF.Abs(s)+extentZ*MathF.Abs(c);
  return(new Vector3(x-ex,position.Y+hull.MinY,z-ez),new Vector3(x+ex,position.Y+hull.MaxY,z+ez));
 }
 bool PartVehicleHullIsClear(Vector3 position,float yaw,FlyingHull hull){
  var b=PartVehicleBounds(position,yaw,hull);
  // Clear means inside the 0..16384 square with Y not below 0, and no part in the box shrunk by
  // 0.001, so parts that only touch its faces don't block.
  return b.min.X>=0&&b.min.Y>=0&&b.min.Z>=0&&b.max.X<16384f&&b.max.Z<16384f&&
   !World.PartWorld.OverlapsAabb(b.min+new Vector3(.001f),b.max-new Vector3(.001f));
 }
 bool PartWaterOverlaps(Vector3 min,Vector3 max){
  // Water in the part world is a non-collidable part with part id 3022 and colour 23; any such
  // part in the box counts.
  foreach(var p in World.PartWorld.QueryParts(min,max))if(p.Collidable==false&&p.PartId=="3022"&&p.Colour==23)return true;
  return false;
 }
 bool TrySupportedPartExit(Vector3 expected,float below,float above,out Vector3 feet){
  // Feet snap to the highest support under the player's footprint between expected.Y+above and
  // expected.Y-below (not below 0), then must pass the standing check; without support, feet stays
  // at expected.
  feet=expected;if(World.PartWorld==null)return false;var support=World.PartSupportHeight(new Vector2(expected.X-Player.HalfW,expected.Z-Player.HalfW),new Vector2(expected.X+Player.HalfW,expected.Z+Player.HalfW),expected.Y+above,MathF.Max(0,expected.Y-below));
  if(support==null)return false;feet.Y=support.Value;return IsSafeStandingPosition(feet);
 }
 /// <summary>
 /// Returns the height a hull rests on: solid support under its footprint from the clamped maximumY
 /// down to 0, or 0 if none, raised to any water top at or above it but not above maximumY. water
 /// tells whether that height is water.
 /// </summary>
 float PartVehicleSurface(Vector3 position,float yaw,FlyingHull hull,float maximumY,out bool water){
  var bounds=PartVehicleBounds(position,yaw,hull);var min=new Vector2(bounds.min.X,bounds.min.Z);var max=new Vector2(bounds.max.X,bounds.max.Z);
  maximumY=Math.Clamp(maximumY,0f,PartWorldMaximumBodyY);var support=World.PartSupportHeight(min,max,maximumY,0f)??0;water=false;
  foreach(var p in World.PartWorld.QueryParts(new(min.X,0,min.Y),new(max.X,maximumY+.001f,max.Y)))if(p.Collidable==false&&p.PartId=="3022"&&p.Colour==23){
   var y=p.ModelOrigin.Y+(float)p.Definition.BodyHeightWorld;if(y<=maximumY+.001f&&y>=support){support=y;water=true;}
  }
  return support;
 }
 bool PartLaunchColumnIsClear(Vector3 position,float yaw,FlyingHull hull,float ground){
  // The column runs from 0.012 above the ground to past the highest body, so nothing may hang over
  // the footprint; the water test reaches 0.03 lower to catch water at ground level.
  var b=PartVehicleBounds(position,yaw,hull);var min=new Vector3(b.min.X,ground+0.012f,b.min.Z);var max=new Vector3(b.max.X,PartWorldMaximumBodyY+1,b.max.Z);
  return !World.PartWorld.OverlapsAabb(min,max)&&!PartWaterOverlaps(min-new Vector3(0,.03f,0),max);
 }
 /// <summary>
 /// Highest body a part world holds: its top plate row in world units.
 /// </summary>
 const float PartWorldMaximumBodyY=BrickPartWorld.MaximumPlateY*(float)BrickPartCatalog.WorldUnitsPerPlate;
 /// <summary>
 /// How far a standing exit may sit below the walkable height found for it: one plate.
 /// </summary>
 const float FlyingVehicleStandingLift=(float)BrickPartCatalog.WorldUnitsPerPlate;
 /// <summary>
 /// An exit spot outside the vehicle's own cell stands in the middle of its cell; a spot that
 /// would land back in the vehicle's cell keeps its position.
 /// </summary>
 static Vector3 WithBalloonCell(Vector3 v,int vehicleX,int vehicleZ){
  // Example: v at (12.7, y, 5.2) with vehicle cell (10, 5) becomes (12.5, y, 5.5).
  int x=(int)MathF.Floor(v.X),z=(int)MathF.Floor(v.Z);
  return x==vehicleX&&z==vehicleZ?v:new Vector3(x+.5f,v.Y,z+.5f);
 }
 /// <summary>
 /// Searches square rings of radius 2 to 8 cells, nearest first, for a free, supported spot; feet
 /// is the found foot position, or the vehicle position on failure.
 /// </summary>
 bool TryPartVehicleDismount(Vector3 vehicle,out Vector3 feet,FlyingHull? avoidHull=null,float vehicleYaw=0){
  // Each offset is at least 2 cells, so every candidate leaves the vehicle's cell and snaps to a
  // cell center.
  feet=vehicle;int bx=(int)MathF.Floor(vehicle.X),bz=(int)MathF.Floor(vehicle.Z);Vector3 Good(Vector3 v)=>bx!=(int)MathF.Floor(v.X)||bz!=(int)MathF.Floor(v.Z)?WithBalloonCell(v,bx,bz):v;
  bool Consider(int dx,int dz,out Vector3 found){
   found=default;var candidate=Good(vehicle+new Vector3(dx,0,dz));
   float h=World.PartWalkableHeight(new Vector2(candidate.X,candidate.Z),candidate.Y+8.0001f,0);
   var actual=new Vector3(candidate.X,h,candidate.Z);
   int cellX=(int)MathF.Floor(actual.X),cellZ=(int)MathF.Floor(actual.Z),cellY=(int)MathF.Floor(MathF.Min(actual.Y-0.1f,PartWorldMaximumBodyY));
   // The cell just below the feet (0.1 down, capped at the top row) must hold no collidable part,
   // and a height below 0.1 gives a negative cell and rejects the spot. With avoidHull set, the
   // spot must also lie outside the hull at the negated yaw. The stand needs support within a
   // plate plus 0.05 below and a plate above.
   if(cellY<0||World.PartWorld.HasCollidableCell(cellX,cellY,cellZ)||(avoidHull!=null&&FlyingVehicleCellOverlaps(actual,-vehicleYaw,avoidHull.Value,cellX,cellZ))||!TrySupportedPartExit(actual,FlyingVehicleStandingLift+.05f,(float)BrickPartCatalog.WorldUnitsPerPlate+.001f,out var candidateFeet))return false;
   found=candidateFeet;return true;
  }
  for(int radius=2;radius<=8;radius++)
  {
   // Top and bottom rows span the full width and side columns skip the corners, so a ring of
   // radius r tries 8r spots.
   for(int x=-radius;x<=radius;x++)if(Consider(x,-radius,out feet)||Consider(x,radius,out feet))return true;
   for(int z=-radius+1;z<radius;z++)if(Consider(-radius,z,out feet)||Consider(radius,z,out feet))return true;
  }
  feet=vehicle;return false;
 }
 /// <summary>
 /// Scans a 17×17 grid of cell centers around the desired point and keeps the lowest-scoring spot;
 /// returns whether any spot passed.
 /// </summary>
 bool TryFindPartFlyingVehicleLandingSite(int index,Vector3 desired,out Vector3 best,Vector3? nearby){
  best=desired;var hull=FlyingVehicleHull(index);float yaw=FlyingVehicleYaw(index);float bestScore=float.PositiveInfinity;
  bool useTown=TryVehicleSurfaceChart(desired,out var chart);
  int ox=(int)MathF.Floor(desired.X),oz=(int)MathF.Floor(desired.Z);
  for(int dz=-8;dz<=8;dz++)for(int dx=-8;dx<=8;dx++){
   var candidate=new Vector3(ox+dx+.5f,0,oz+dz+.5f);
   // With nearby set, cells more than 8 units from it horizontally are skipped.
   if(nearby is Vector3 n&&Vector2.DistanceSquared(new(candidate.X,candidate.Z),new(n.X,n.Z))>64f)continue;
   var b=PartVehicleBounds(candidate,yaw,hull);if(b.min.X<0||b.min.Z<0||b.max.X>=16384f||b.max.Z>=16384f)continue;
   if(useTown&&!SurfaceChartVehicleFits(chart,candidate,yaw,hull))continue;
   // The probe ceiling is half a unit above the desired height, at least 1; candidate.Y is then
   // set so the hull's bottom rests on the support.
   float supportY=PartVehicleSurface(candidate,yaw,hull,MathF.Max(1f,desired.Y+.5f),out bool water);candidate.Y=supportY-hull.MinY;
   // The chart is checked twice: on the footprint first, then again once the resting height is
   // known.
   if(useTown&&!SurfaceChartVehicleFits(chart,candidate,yaw,hull,true))continue;
   // Horizontal distance weighs ten times more than height: one cell east, two north and 3 units
   // higher scores 1+4+0.9=5.9.
   float height=candidate.Y-desired.Y;float score=dx*dx+dz*dz+height*height*.1f;
   // On equal scores the earlier candidate in scan order is kept.
   if(supportY<=0||water||score>=bestScore||!PartVehicleHullIsClear(candidate,yaw,hull)||!PartLaunchColumnIsClear(candidate,yaw,hull,supportY))continue;
   // Only vehicle 0 in the Parts edition makes the exit search avoid the hull.
   var exitHull=index==0&&Edition==WorldEdition.Parts?new FlyingHull?(hull):null;
   if(TryPartVehicleDismount(candidate,out _,exitHull,yaw)){best=candidate;bestScore=score;}
  }
  return float.IsFinite(bestScore);
 }
 /// <summary>
 /// Tests one cell as an airplane parking spot at the given yaw; the parked position sits half a
 /// unit above its support.
 /// </summary>
 bool TryPartAirplaneParkingSite(int x,int z,float yaw,out Vector3 parked){
  parked=default;Vector3 origin=new(x+.5f,0,z+.5f);var bounds=PartVehicleBounds(origin,yaw,AirplaneParkingHull);
  if(bounds.min.X<0||bounds.min.Z<0||bounds.max.X>=16384f||bounds.max.Z>=16384f)return false;
  bool useTown=TryVehicleSurfaceChart(origin,out var chart);
  if(useTown&&!SurfaceChartVehicleFits(chart,origin,yaw,AirplaneParkingHull))return false;
  float supportY;bool insideHull;
  // The Parts edition takes height from the wheel support; other editions use the hull surface,
  // where a water surface rejects the spot through the same flag.
  if(Edition==WorldEdition.Parts){
   if(!PartAirplaneWheelSupport(origin,yaw,PartWorldMaximumBodyY,out supportY,out insideHull))return false;
  }else supportY=PartVehicleSurface(origin,yaw,AirplaneParkingHull,PartWorldMaximumBodyY,out insideHull);
  if(supportY<=0||insideHull)return false;origin.Y=supportY+0.5f;
  if(useTown&&!SurfaceChartVehicleFits(chart,origin,yaw,AirplaneParkingHull,true))return false;
  var launchBounds=PartVehicleBounds(origin,yaw,AirplaneParkingHull);
  if(PartWaterOverlaps(launchBounds.min-new Vector3(0,.01f,0),launchBounds.max))return false;
  if(!PartVehicleHullIsClear(origin,yaw,AirplaneParkingHull)||!PartLaunchColumnIsClear(origin,yaw,AirplaneParkingHull,supportY))return false;
  FlyingVehicleGridBounds(origin,yaw,AirplaneParkingHull,out int minX,out int maxX,out int minZ,out int maxZ);
  // Each grid cell under the hull needs support found between 0.025 above and 0.35 below the
  // chosen height, and no more than 0.3 beneath it, so the plane can't overhang a drop.
  for(int cellZ=minZ;cellZ<=maxZ;cellZ++)for(int cellX=minX;cellX<=maxX;cellX++)if(FlyingVehicleCellOverlaps(origin,yaw,AirplaneParkingHull,cellX,cellZ)){
       var cellSupport=World.PartSupportHeight(new(cellX+.15f,cellZ+.15f),new(cellX+.85f,cellZ+.85f),supportY+0.025f,MathF.Max(0,supportY-.35f));
       if(cellSupport==null||supportY-cellSupport.Value>0.3f)return false;
      }
  // In the Parts edition the exit must also clear the parked hull.
  Vector3 parkedVehicle=origin;Vector3 feet;FlyingHull? parkedExit=null;if(Edition==WorldEdition.Parts)parkedExit=AirplaneParkedHull;
  if(!TryPartVehicleDismount(parkedVehicle,out feet,parkedExit,yaw))return false;parked=origin;return true;
 }
 /// <summary>
 /// Acts only when a collidable part is removed. It scans known blocks in the part's box widened by
 /// one cell, and at the first water block it pokes water flow once, at the cell holding the part's
 /// center.
 /// </summary>
 void PartWaterChanged(BrickPartChange change)
 {
  if(change.Before is not {} removed||change.After!=null||!removed.Collidable)return;
  var source=removed.Bounds;
  int x0=(int)MathF.Floor(source.Min.X)-1,x1=(int)MathF.Floor(source.Max.X)+1,y0=(int)MathF.Floor(source.Min.Y)-1,y1=(int)MathF.Floor(source.Max.Y)+1,z0=(int)MathF.Floor(source.Min.Z)-1,z1=(int)MathF.Floor(source.Max.Z)+1;
  for(int x=x0;x<=x1;x++)for(int y=y0;y<=y1;y++)for(int z=z0;z<=z1;z++)
   if(World.TryGetKnownBlock(x,y,z,out var block)&&block==BlockType.Water)
   {Vector3 c=(source.Min+source.Max)*.5f;PokeWaterFlowAt((int)MathF.Floor(c.X),(int)MathF.Floor(c.Y),(int)MathF.Floor(c.Z));return;}
 }
 /// <summary>
 /// An iterator: each yielded string is a configuration step, and the part world is built and
 /// hooked up only after the caller enumerates to the end. Stopping early leaves that setup undone;
 /// other editions yield nothing.
 /// </summary>
 IEnumerable<string> InitializePartTerrainSourceSteps(){
  if(Edition!=WorldEdition.Parts)yield break;
  var terrain=new BrickPartsTerrainSource(World);foreach(var exp in terrain.ConfigureSteps(ExpectedBrickCityAttractionSites()))yield return exp;
  World.PartsTerrainSource=terrain;
  // KeepLastGeneratedFloor is set only for layout version 9 and later.
  World.PartWorld=new BrickPartWorld(WorldSeed,terrain.Generate,1024){ResolveGeneratedPart=terrain.Resolve,CanRemoveGeneratedPart=terrain.CanRemoveTerrainPart,KeepLastGeneratedFloor=World.PartsLayoutVersion>=9};
  World.AmbientLifeOverlap=OverlapsAmbientLife;
  World.PartWorld.PartChanged+=PartInteractionChanged;
  World.PartWorld.PartChanged+=PartWaterChanged;
  if(World.CustomLandscape)World.LandscapeApplied+=OwnCityLandscapeApplied;
  InitializeBrickPartEditor();
 }
 /// <summary>
 /// Handles parts with a negative id that the terrain source binds to a block cell. Removing such a
 /// part clears the cell to air and remembers its block; bringing the part back restores that
 /// block, or the binding's own block if none was remembered.
 /// </summary>
 void PartInteractionChanged(BrickPartChange change)
 {
  if(change.Id>=0||World.PartsTerrainSource==null||!World.PartsTerrainSource.TryBinding(change.Id,out int x,out int y,out int z,out var existing))return;
  BlockType target;
  if(change.After==null)
  {
   // The remembered block is the cell's current known block, falling back to the binding's.
   target=World.TryGetKnownBlock(x,y,z,out var currentLocal)?currentLocal:existing;
   _removedPartInteractions[change.Id]=target;target=BlockType.Air;
  }
  else
  {
   target=_removedPartInteractions.GetValueOrDefault(change.Id,existing);
   _removedPartInteractions.Remove(change.Id);
  }
  // When the circuit path doesn't take the block, it is written as a load edit and the change
  // event is raised directly.
  if(!World.SetKnownCircuitBlock(x,y,z,target))
  {World.LoadEdit(x,y,z,target,false);World.OnBlockChanged?.Invoke(x,y,z,target);}
 }
 internal void RefreshPartTerrainSource()
 {
  // Reconfigures only when the attractions differ, then invalidates generated parts to match the
  // new configuration.
  if(World.PartsTerrainSource==null||World.PartsTerrainSource.IsConfiguredFor(_worldAttractions))return;
  World.PartsTerrainSource.Configure(_worldAttractions);World.PartWorld.InvalidateGenerated();
 }
 void BeginPartWorldLoad()
 {
  // Clears all pending collections and the loaded flag and empties removed town parts and placed
  // sets, so later ReadPartWorldLine calls append to a fresh state.
  _pendingPartSave=null;_pendingPartEdits.Clear();_pendingPartChoices.Clear();_loadedUnicornCafeRevision=false;World.LoadRemovedRealTownParts(null);World.LoadPlacedTownSets(null);BeginCityLoad();
 }
 /// <summary>
 /// Reads back what WritePartWorldLines writes: the part-world header and edits, each local
 /// player's chosen part, the removed town parts and placed town sets, then the city lines.
 /// </summary>
 bool ReadPartWorldLine(string key,string value)
 {
  // Keys match only in lower case, so the writer's camel-case keys need lowercasing by the caller.
  // Values split on '|' and parse with the invariant culture, and malformed part, choice and town
  // lines throw InvalidDataException.
  var p=value.Split('|');var c=CultureInfo.InvariantCulture;
  switch(key)
  {
   case "partslayoutversion":return true;
   // The flag is true only when the value equals the constant WritePartWorldLines writes.
   case "towncaferevision":_loadedUnicornCafeRevision=value=="42684";return true;
   case "partworld":
    if(p.Length!=3||!int.TryParse(p[0],NumberStyles.Integer,c,out int version)||!int.TryParse(p[1],NumberStyles.Integer,c,out int seed)||!long.TryParse(p[2],NumberStyles.Integer,c,out long next))
     throw new InvalidDataException("De onderdelenopslag heeft een ongeldige kopregel.");
    // The save starts with an empty edit list, because edits collect in _pendingPartEdits.
    _pendingPartSave=new BrickPartWorldSave(version,seed,next,[]);return true;
   case "partedit":
    // A lone id is a removal; eight fields are a placement: id, part id, colour, stud X, plate Y,
    // stud Z, turns and sub-step.
    if(p.Length==1&&long.TryParse(p[0],NumberStyles.Integer,c,out long removed)){_pendingPartEdits.Add(new BrickPartEdit(removed,null));return true;}
    if(p.Length!=8||!long.TryParse(p[0],NumberStyles.Integer,c,out long id)||!int.TryParse(p[2],NumberStyles.Integer,c,out int colour)||
       !int.TryParse(p[3],NumberStyles.Integer,c,out int sx)||!int.TryParse(p[4],NumberStyles.Integer,c,out int py)||!int.TryParse(p[5],NumberStyles.Integer,c,out int sz)||
       !int.TryParse(p[6],NumberStyles.Integer,c,out int turns)||!byte.TryParse(p[7],NumberStyles.Integer,c,out byte sub))
     throw new InvalidDataException("Een opgeslagen onderdeel is ongeldig.");
    _pendingPartEdits.Add(new BrickPartEdit(id,new BrickPartPlacement(id,p[1],colour,sx,py,sz,turns,sub)));return true;
   case "partchoice":
    if(p.Length!=4||!int.TryParse(p[0],NumberStyles.Integer,c,out int local)||local is<1 or>4||!int.TryParse(p[2],NumberStyles.Integer,c,out int choiceColour)||!int.TryParse(p[3],NumberStyles.Integer,c,out int choiceTurns))
     throw new InvalidDataException("De gekozen steen is ongeldig.");
    _pendingPartChoices.Add((local,p[1],choiceColour,choiceTurns));return true;
   case "townpart":
    if(!long.TryParse(value,NumberStyles.Integer,c,out long part))throw new InvalidDataException("Een weggehaald stadsonderdeel is ongeldig.");
    // Each line rebuilds the removed-parts array with one more id.
    World.LoadRemovedRealTownParts(World.RemovedRealTownParts.Append(part).ToArray());return true;
   case "townset":
    if(p.Length!=6||!int.TryParse(p[0],NumberStyles.Integer,c,out int slot)||!float.TryParse(p[2],NumberStyles.Float,c,out float x)||
       !float.TryParse(p[3],NumberStyles.Float,c,out float y)||!float.TryParse(p[4],NumberStyles.Float,c,out float z)||!int.TryParse(p[5],NumberStyles.Integer,c,out int quarter))
     throw new InvalidDataException("Een geplaatst stadsgebouw is ongeldig.");
    // Placed and parked sets share one key, so each line appends to both merged and they reload as
    // a single list.
    World.LoadPlacedTownSets(World.PlacedTownSets.Concat(World.ParkedPlacedTownSets).Append(new World.PlacedTownSet(slot,p[1],new Vector3(x,y,z),quarter)).ToArray());return true;
   default:return ReadCityLine(key,value);
  }
 }
 void WritePartWorldLines(List<string> lines)
 {
  // Nothing is written without a part world.
  if(World.PartWorld==null)return;var save=World.PartWorld.CaptureSave();
  lines.Add(FormattableString.Invariant($"partsLayoutVersion={PartsLayoutVersion}"));lines.Add("townCafeRevision=42684");
  lines.Add(FormattableString.Invariant($"partWorld={save.Version}|{save.Seed}|{save.NextId}"));
  foreach(var edit in save.Edits)
   if(edit.Part is {} p)lines.Add(FormattableString.Invariant($"partEdit={p.Id}|{p.PartId}|{p.Colour}|{p.StudX}|{p.PlateY}|{p.StudZ}|{p.QuarterTurns}|{p.SubPlateY}"));
   else lines.Add(FormattableString.Invariant($"partEdit={edit.Id}"));
  // All four local choices are written every time, whether or not those players are active.
  for(int local=1;local<=4;local++){var choice=GetPartSelection(local);lines.Add(FormattableString.Invariant($"partChoice={local}|{choice.PartId}|{choice.Colour}|{choice.QuarterTurns}"));}
  // Sorting keeps the output identical for the same set of ids.
  foreach(var id in World.RemovedRealTownParts.OrderBy(id=>id))lines.Add(FormattableString.Invariant($"townPart={id}"));
  foreach(var p in World.PlacedTownSets)lines.Add(FormattableString.Invariant($"townSet={p.Slot}|{p.Model}|{p.Position.X}|{p.Position.Y}|{p.Position.Z}|{p.QuarterTurns}"));
  foreach(var p in World.ParkedPlacedTownSets)lines.Add(FormattableString.Invariant($"townSet={p.Slot}|{p.Model}|{p.Position.X}|{p.Position.Y}|{p.Position.Z}|{p.QuarterTurns}"));
  WriteCityLines(lines);
 }
    }
}
