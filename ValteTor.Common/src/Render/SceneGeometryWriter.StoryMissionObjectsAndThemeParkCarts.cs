/*
 * Builds the triangle geometry for story-mission props and theme-park ride carts, plus
 * seat-ownership tests for the ride. Mission props are assembled from scaled box and stud pieces
 * placed in a prop frame, and each piece goes either to the MinifigureInstance callback or, as
 * cached posed mesh triangles, into _entScratch. The single cart is built in local space around
 * the origin and then moved as a whole by TransformThemeParkGeometry. The brick edition and the
 * expanded coaster hand that work to brick scene templates instead. The static helpers read seat
 * owners from the simulation to decide who rides and which seated figures a viewer sees.
 */
using System;
using System.Linq;
using System.Numerics;

namespace ValteTor.Render;

public sealed partial class SceneGeometryWriter
{
  /// <summary>
  /// Draws one mission prop chosen by visual.Kind, either resting in the world or carried as cargo,
  /// and adds a floating marker above props that are active, unfinished and not carried.
  /// </summary>
  public void EmitStoryMissionObject(ValteTor.Core.Simulation sim, ValteTor.Core.StoryMissionVisual visual, int viewerSlot = 1) {
    // A NaN or infinite position or yaw would poison every pose matrix, so such a prop draws
    // nothing.
    if (!float.IsFinite(visual.Position.X) || !float.IsFinite(visual.Position.Y) || !float.IsFinite(visual.Position.Z) || !float.IsFinite(visual.Yaw)) return;
    var origin = visual.Position; float yaw = visual.Yaw;
    // System.Numerics multiplies row vectors, so a point is rotated about Y first and then moved
    // to the prop's position.
    var frame = Matrix4x4.CreateRotationY(yaw) * Matrix4x4.CreateTranslation(origin);
    // Each piece is scaled, then offset within the prop, then placed by whatever frame holds at
    // the moment of the call, so later reassignments of frame move every piece drawn after them.
    void Piece(MinifigurePart part, Vector3 local, Vector3 size, ValteTor.Core.Tile colour) => StoryMissionPiece(part, colour, Matrix4x4.CreateScale(size)*Matrix4x4.CreateTranslation(local)*frame);
    void Box(float x,float y,float z,float sx,float sy,float sz,ValteTor.Core.Tile c)=>Piece(MinifigurePart.Box,new(x,y,z),new(sx,sy,sz),c);
    // The stud mesh is scaled by radius*10 across and height/0.065 upward; for example radius .31
    // and height .055 give scales 3.1 and about 0.85.
    void Stud(float x,float y,float z,float radius,float height,ValteTor.Core.Tile c)=>Piece(MinifigurePart.Stud,new(x,y,z),new(radius*10f,height/0.065f,radius*10f),c);
    // Carried props ignore their world position and follow the carrier's presentation frame for
    // this viewer; cargo visibility and figure style are read for slot 1.
    if (visual.Carried) {
      if (!sim.StoryMissionCargoVisible(1)) return;
      frame=sim.StoryMissionCarryPresentationFrame(viewerSlot);
      var cargo=ValteTor.Core.Simulation.StoryMissionCargoOffset(sim.FigureStyleFor(1));
      // The flat base under the cargo is .86 deep for the Minifigure figure style and .74 for every
      // other style. It sits at the cargo's Z offset, but without the cargo's X and Y offsets.
      StoryMissionPiece(MinifigurePart.Box,ValteTor.Core.Tile.Confetti,Matrix4x4.CreateScale(.94f,.045f,sim.FigureStyleFor(1)==ValteTor.Core.PlayerFigureStyle.Minifigure?.86f:.74f)*Matrix4x4.CreateTranslation(0,.0225f,cargo.Z)*frame);
      // Applied after the base is drawn, so the base stays at the frame's X and Y while every
      // later piece gets the full cargo offset.
      frame=Matrix4x4.CreateTranslation(cargo)*frame;
    }
    // These kinds sink slightly by lift so their lowest pieces meet the ground; all other kinds
    // keep a lift of 0.
    var lift=visual.Kind switch{"suitcase" or "treasure"=>.03f,"gear" or "camera" or "photo-target"=>.025f,_=>0f}; frame=Matrix4x4.CreateTranslation(0,-lift,0)*frame;
    var accent=visual.Complete?ValteTor.Core.Tile.Ice:ValteTor.Core.Tile.Leaves;
    // Phase is truncated and held to 0..2, with a non-finite value read as 0; a phase of 1.7 gives
    // 1, which picks WerkbankSide as the light colour.
    int phase=float.IsFinite(visual.Phase)?Math.Clamp((int)visual.Phase,0,2):0;
    var light=phase switch{0=>ValteTor.Core.Tile.Gravel,1=>ValteTor.Core.Tile.WerkbankSide,_=>ValteTor.Core.Tile.Ice};
    switch(visual.Kind){
    case "pizza":
      Box(0,.035f,0,.72f,.07f,.72f,ValteTor.Core.Tile.Kurk);
      Stud(0,.07f,0,.31f,.055f,ValteTor.Core.Tile.Leaves);
      Stud(-.13f,.125f,-.10f,.055f,.018f,ValteTor.Core.Tile.Gravel);Stud(.12f,.125f,-.12f,.055f,.018f,ValteTor.Core.Tile.Gravel);Stud(0,.125f,.14f,.055f,.018f,ValteTor.Core.Tile.Gravel);break;
    case "fossil":
      Box(0,.08f,0,.58f,.16f,.34f,ValteTor.Core.Tile.Kurk);Stud(-.20f,.06f,0,.14f,.13f,ValteTor.Core.Tile.BrickModel24);Stud(.20f,.06f,0,.14f,.13f,ValteTor.Core.Tile.BrickModel24);break;
    case "suitcase":
      // The loops that run while i <= phase draw phase+1 indicator tiles, so one to three tiles
      // show progress here and in the rune, clue and receiver props.
      Box(0,.28f,0,.65f,.50f,.30f,ValteTor.Core.Tile.WerkbankSide);Box(0,.54f,0,.28f,.09f,.09f,ValteTor.Core.Tile.Slate);Box(.21f,.28f,.16f,.11f,.18f,.025f,light);for(int i=0;i<=phase;i++)Box(-.16f+i*.12f,.30f,-.16f,.055f,.07f,.025f,ValteTor.Core.Tile.BrickModel24);break;
    case "cable":
      Box(0,.035f,0,.09f,.07f,1.30f,ValteTor.Core.Tile.Slate);Box(0,.065f,-.67f,.24f,.13f,.18f,ValteTor.Core.Tile.WerkbankSide);Box(0,.065f,.67f,.24f,.13f,.18f,visual.Complete?ValteTor.Core.Tile.Ice:ValteTor.Core.Tile.Gravel);break;
    case "hose":
      Stud(0,0,0,.22f,.10f,ValteTor.Core.Tile.Slate);Stud(0,.10f,0,.13f,.025f,ValteTor.Core.Tile.WerkbankSide);Box(.22f,.09f,0,.30f,.10f,.10f,ValteTor.Core.Tile.Slate);Box(.40f,.10f,0,.16f,.16f,.16f,ValteTor.Core.Tile.Leaves);break;
    case "battery":
      Box(0,.16f,0,.25f,.32f,.23f,ValteTor.Core.Tile.Slate);Box(0,.29f,0,.27f,.08f,.25f,ValteTor.Core.Tile.Leaves);Stud(0,.33f,0,.045f,.035f,ValteTor.Core.Tile.BrickModel24);break;
    case "lantern":
      Box(0,.08f,0,.48f,.16f,.48f,ValteTor.Core.Tile.Slate);Box(0,.42f,0,.30f,.50f,.30f,visual.Complete?ValteTor.Core.Tile.Leaves:ValteTor.Core.Tile.BrickModel24);Box(0,.72f,0,.48f,.12f,.48f,ValteTor.Core.Tile.Slate);for(int x=-1;x<=1;x+=2)Box(x*.19f,.42f,0,.07f,.56f,.40f,ValteTor.Core.Tile.Slate);if(visual.Complete)Stud(0,.85f,0,.11f,.05f,ValteTor.Core.Tile.Leaves);break;
    case "pump":
      Box(0,.10f,0,.80f,.20f,.60f,ValteTor.Core.Tile.Gravel);Box(0,.45f,0,.42f,.50f,.34f,ValteTor.Core.Tile.Slate);Box(0,.82f,0,.90f,.12f,.12f,accent);Stud(0,.7f,0,.09f,.15f,ValteTor.Core.Tile.BrickModel24);break;
    case "fire":
      Box(0,.05f,0,.65f,.1f,.65f,ValteTor.Core.Tile.Slate);
      // Flame height scales with p held to 0..1, with a non-finite phase read as full size; each
      // centre rises by half the added height, so both flames keep their bottom at y .05 for any
      // p.
      if(!visual.Complete){float p=float.IsFinite(visual.Phase)?Math.Clamp(visual.Phase,0f,1f):1;Box(-.14f,.06f+.30f*p,0,.20f,.6f*p+.02f,.24f,ValteTor.Core.Tile.Gravel);Box(.12f,.06f+.39f*p,.08f,.22f,.78f*p+.02f,.23f,ValteTor.Core.Tile.Leaves);}
      else Box(0,.12f,0,.40f,.08f,.40f,ValteTor.Core.Tile.WerkbankSide);break;
    case "watering-can":Stud(0,0,0,.20f,.32f,ValteTor.Core.Tile.Ice);Box(.28f,.21f,0,.28f,.09f,.09f,ValteTor.Core.Tile.Ice);Box(-.22f,.27f,0,.08f,.30f,.08f,ValteTor.Core.Tile.Ice);Box(-.14f,.4f,0,.22f,.07f,.08f,ValteTor.Core.Tile.Ice);break;
    case "flower":
      Box(0,.06f,0,.65f,.12f,.65f,ValteTor.Core.Tile.BrickModel72);for(int x=-1;x<=1;x+=2){Box(x*.17f,.26f,0,.05f,.3f,.05f,ValteTor.Core.Tile.Ice);Stud(x*.17f,.39f,0,.13f,.065f,visual.Complete?ValteTor.Core.Tile.Pearl:ValteTor.Core.Tile.Leaves);}if(visual.Complete)Stud(0,.13f,.2f,.11f,.025f,ValteTor.Core.Tile.WerkbankSide);break;
    case "rune":
      Box(0,.36f,0,.45f,.72f,.25f,ValteTor.Core.Tile.BrickModel32);Box(0,.42f,-.14f,.08f,.32f,.035f,accent);Box(0,.42f,-.14f,.28f,.07f,.035f,accent);for(int i=0;i<=phase;i++)Box(-.12f+i*.12f,.21f,-.14f,.06f,.06f,.035f,light);break;
    case "chest":
      // A complete chest stands its lid as a tall thin box toward +Z, as if opened, and adds a
      // stud inside; otherwise the lid lies flat on top.
      Box(0,.28f,0,.85f,.56f,.55f,ValteTor.Core.Tile.Confetti);if(visual.Complete)Box(0,.86f,.25f,.88f,.59f,.13f,ValteTor.Core.Tile.Glass);else Box(0,.6f,0,.88f,.13f,.59f,ValteTor.Core.Tile.Glass);Box(0,.43f,-.30f,.17f,.19f,.06f,ValteTor.Core.Tile.Leaves);if(visual.Complete)Stud(0,.57f,0,.22f,.07f,ValteTor.Core.Tile.Leaves);break;
    // The four teeth sit at 0, 90, 180 and 270 degrees on a .22 radius in the X-Z plane.
    case "gear":Stud(0,.03f,0,.22f,.12f,ValteTor.Core.Tile.BrickModel32);for(int i=0;i<4;i++){float a=i*MathF.PI/2;Box(MathF.Sin(a)*.22f,.09f,MathF.Cos(a)*.22f,.13f,.13f,.13f,ValteTor.Core.Tile.BrickModel32);}Stud(0,.15f,0,.07f,.025f,ValteTor.Core.Tile.Slate);Stud(.11f,.16f,0,.04f,.025f,light);break;
    // The extra stud below the body shows only while the rocket is active.
    case "rocket":Stud(0,0,0,.23f,.9f,ValteTor.Core.Tile.BrickModel24);Stud(0,.9f,0,.15f,.18f,ValteTor.Core.Tile.Gravel);for(int x=-1;x<=1;x+=2)Box(x*.26f,.2f,0,.17f,.4f,.32f,ValteTor.Core.Tile.Gravel);if(visual.Active)Stud(0,-.3f,0,.1f,.3f,ValteTor.Core.Tile.Leaves);break;
    case "camera":
    case "photo-target":Box(0,.20f,0,.58f,.35f,.25f,ValteTor.Core.Tile.Slate);Stud(0,.38f,0,.11f,.05f,accent);Box(0,.20f,-.18f,.23f,.23f,.15f,ValteTor.Core.Tile.WerkbankSide);break;
    case "npc":Box(0,.035f,0,.7f,.07f,.7f,accent);break;
    case "clue":Box(0,.45f,.07f,.09f,.9f,.09f,ValteTor.Core.Tile.Confetti);Box(0,.89f,0,.66f,.45f,.09f,ValteTor.Core.Tile.Kurk);for(int i=0;i<=phase;i++)Box(-.19f+i*.19f,.9f,-.055f,.1f,.18f,.035f,light);break;
    case "receiver":Box(0,.36f,0,.9f,.72f,.7f,ValteTor.Core.Tile.BrickModel24);Box(0,.76f,0,.9f,.08f,.7f,visual.Complete?ValteTor.Core.Tile.Ice:ValteTor.Core.Tile.Slate);for(int i=0;i<=phase;i++)Box(-.22f+i*.22f,.58f,-.365f,.09f,.1f,.035f,light);break;
    case "amplifier":Box(0,.31f,0,1.6f,.62f,.8f,ValteTor.Core.Tile.Slate);Box(0,.64f,0,1.6f,.04f,.8f,ValteTor.Core.Tile.BrickModel32);Box(0,.30f,-.413f,1.4f,.43f,.025f,ValteTor.Core.Tile.Glass);for(int x=0;x<6;x++)Box(-.57f+x*.23f,.30f,-.431f,.035f,.38f,.012f,ValteTor.Core.Tile.BrickModel32);Box(.59f,.57f,-.43f,.09f,.06f,.025f,visual.Complete?ValteTor.Core.Tile.Ice:ValteTor.Core.Tile.Gravel);break;
    case "treasure":for(int i=0;i<3;i++)Stud(-.18f+i*.18f,.03f+i*.015f,0,.13f,.065f,ValteTor.Core.Tile.Leaves);break;
    case "water":Stud(0,0,0,.045f,.08f,ValteTor.Core.Tile.WerkbankSide);break;
    case "fossil-frame":Box(0,.14f,0,1.4f,.28f,.6f,ValteTor.Core.Tile.Confetti);for(int i=0;i<3;i++)Box(-.44f+i*.44f,.30f,0,.32f,.035f,.4f,ValteTor.Core.Tile.Slate);break;
    // An unknown kind draws nothing and skips the marker, though for carried cargo the base plate
    // has already been emitted.
    default:return;
    }
    // The marker is a short box over a stud, floating about a unit above the prop.
    if(visual.Active&&!visual.Complete&&!visual.Carried){
      Box(0,1.2f,0,.12f,.32f,.12f,ValteTor.Core.Tile.Leaves);Stud(0,1.08f,0,.12f,.07f,ValteTor.Core.Tile.Leaves);
    }
    }
  /// <summary>
  /// Emits one posed piece, canonicalising the colour first so both the instance key and the mesh
  /// cache share one entry per look.
  /// </summary>
  void StoryMissionPiece(MinifigurePart part, ValteTor.Core.Tile colour, Matrix4x4 pose) {
    colour=MinifigureMesh.CanonicalTile(colour);
    // When an instancing callback is set, only the asset key and pose are passed on and no mesh is
    // built or cached.
    if(MinifigureInstance is not null){MinifigureInstance(MinifigureMesh.AssetKey(part,colour,false),pose);return;}
    var key=(part,colour);MeshData mesh;
    // Meshes are built from the atlas once per part and colour pair, then reused on every later
    // call.
    if(!_storyMissionMeshes.TryGetValue(key,out mesh))_storyMissionMeshes.Add(key,mesh=MinifigureMesh.Build(_atlas,part,colour));
    // Only the opaque triangles are copied, with the second and third indices swapped, so each
    // emitted triangle has the reverse winding of its stored order.
    for(int i=0;i<mesh.OpaqueIdx.Count;i+=3){Add(mesh.OpaqueIdx[i]);Add(mesh.OpaqueIdx[i+2]);Add(mesh.OpaqueIdx[i+1]);}
    // The mesh vertex keeps its UV and light; only its position is posed.
    void Add(uint source){var v=mesh.Opaque[(int)source];v.Pos=Vector3.Transform(v.Pos,pose);_entScratch.Add(v);}
  }

  /// <summary>
  /// Without the expanded coaster a single handmade cart is drawn at the ride pose; with it, each
  /// car gets its own pose from the simulation.
  /// </summary>
  public void EmitThemeParkCart3D(ValteTor.Core.Simulation simulation) {
    if(!simulation.ExpandedPartsCoaster){EmitThemeParkCart3D(simulation.ThemeParkRideCartPosition,simulation.ThemeParkRideYaw,simulation.ThemeParkRidePitch);return;}
    for(int i=0;i<simulation.ThemeParkRideCarCount;i++){var pose=simulation.GetThemeParkRideCarPose(i);
      // The emit callback is created once and cached in _brickEmit, so later frames reuse the same
      // delegate.
      BrickSceneTemplates.Emit(BrickSceneKind.Coaster,BrickSceneTemplates.Pose(pose.Position,pose.Yaw,pose.Pitch,0f),21,TimeSeconds,_brickEmit??=EmitBrickPart);
    }
  }
  /// <summary>
  /// Builds the cart around the local origin with +Z toward the front, then moves it to position,
  /// yaw and pitch in one final pass.
  /// </summary>
  public void EmitThemeParkCart3D(Vector3 position, float yaw, float pitch) {
    // A wheel is a 12-sided disc of radius .25 in the Y-Z plane, .18 wide along X, with a box hub
    // at its centre.
    void Wheel(Vector3 center){_atlas.GetUV(ValteTor.Core.Tile.Slate,out float u0,out float v0,out float u1,out float v1);
      void Triangle(Vector3 a,Vector3 b,Vector3 c,float light){_entScratch.Add(new(a,new(u0,v1),light));_entScratch.Add(new(b,new(u1,v1),light));_entScratch.Add(new(c,new(u1,v0),light));}
      for(int i=0;i<12;i++){
        // Each segment spans 30 degrees, from a0 to a1.
        float a0=i*MathF.PI*2/12,a1=(i+1)*MathF.PI*2/12;
        Vector3 r0=new(0,MathF.Cos(a0)*.25f,MathF.Sin(a0)*.25f),r1=new(0,MathF.Cos(a1)*.25f,MathF.Sin(a1)*.25f);
        Vector3 left=center-Vector3.UnitX*.09f,right=center+Vector3.UnitX*.09f;
        // Two triangles form the tread quad of each segment; the end caps are fans from the
        // centre, shaded .65 on the left and 1.0 on the right.
        Triangle(left+r0,right+r1,right+r0,.8f);Triangle(left+r0,left+r1,right+r1,.8f);
        Triangle(left,left+r1,left+r0,.65f);Triangle(right,right+r0,right+r1,1.0f);
      }
      Box(center,new(.22f,.13f,.13f),ValteTor.Core.Tile.BrickModel00,1f,0f);
    }
    // The brick edition replaces all handmade geometry with the coaster brick scene.
    if(BrickEdition){EmitBrickScene(BrickSceneKind.Coaster,position,yaw,pitch,0,ValteTor.Core.Tile.Gravel,false,1f,false,-1f);return;}
    // These marks must be taken before any geometry is added, because TransformThemeParkGeometry
    // moves only entries past them; a null box list counts as starting at 0.
    int entityStart=_entScratch.Count,boxStart=_boxes?.Count??0;
    Box(new(0,.08f,0),new(2.1f,.16f,2.95f),ValteTor.Core.Tile.Lantern,1f,0f); // wider car skirt/surround
    Box(new(0,.19f,0),new(2.02f,.06f,2.83f),ValteTor.Core.Tile.Gravel,1f,0f); // floor
    Box(new(0,.49f,1.43f),new(2.1f,.48f,.16f),ValteTor.Core.Tile.Gravel,1f,0f);
    Box(new(0,.50f,-1.43f),new(2.1f,.50f,.14f),ValteTor.Core.Tile.WerkbankSide,1f,0f);
    for(int side=-1;side<=1;side+=2){
      Box(new(side*1.01f,.50f,0),new(.13f,.50f,2.82f),ValteTor.Core.Tile.Gravel,1f,0f);
      Box(new(side*1.02f,.79f,0),new(.11f,.09f,2.85f),ValteTor.Core.Tile.Lantern,1f,0f);
    }
    // Two axles at z .62 and -.62, each with two seats at x -.52 and .52, give four seats and four
    // wheels.
    for(int axle=0;axle<2;axle++){float z=axle==0?.62f:-.62f;
      Box(new(0,-.10f,z),new(2.31f,.10f,.10f),ValteTor.Core.Tile.Lantern,1f,0f);
      for(int slot=0;slot<2;slot++){float x=slot==0?-.52f:.52f;
        // Each of the four seats gets its own colour by axle and side.
        var seatColor=axle switch{0=>slot==0?ValteTor.Core.Tile.Leaves:ValteTor.Core.Tile.WerkbankSide,1=>slot==0?ValteTor.Core.Tile.Ice:ValteTor.Core.Tile.BrickModel33,_=>ValteTor.Core.Tile.BrickModel33};
        Box(new(x,.70f,z),new(.77f,.14f,.68f),seatColor,1f,0f);
        // The backrest sits at the seat's -Z edge and the lap bar with its two posts near the +Z
        // edge.
        Box(new(x,1.05f,z-.32f),new(.77f,.69f,.13f),seatColor,1f,0f);
        Box(new(x,.98f,z+.40f),new(.77f,.08f,.08f),ValteTor.Core.Tile.Lantern,1f,0f);
        Box(new(x-.35f,.83f,z+.39f),new(.06f,.30f,.07f),ValteTor.Core.Tile.Lantern,1f,0f);
        Box(new(x+.35f,.83f,z+.39f),new(.06f,.30f,.07f),ValteTor.Core.Tile.Lantern,1f,0f);
      }
      Wheel(new(-1.09f,-.08f,z));Wheel(new(1.09f,-.08f,z));
    }
    Box(new(0,.53f,1.53f),new(.52f,.17f,.06f),ValteTor.Core.Tile.BrickModel56,1f,0f);
    // Poses every entity vertex and box added since the start marks, including the wheel
    // triangles.
    TransformThemeParkGeometry(entityStart,boxStart,position,yaw,pitch);
  }
  /// <summary>
  /// True only when the ride is available, the ids are in range (peer at least 1, local 1 to 4) and
  /// one of the four seats is owned by exactly that peer and local pair.
  /// </summary>
  public static bool IsThemeParkRideOwner(ValteTor.Core.Simulation sim,int peer,int local)=>sim.ThemeParkRideAvailable&&peer>=1&&local is>=1 and<=4&&Enumerable.Range(0,4).Select(index=>sim.ThemeParkRideSeatOwner(index)).Any(owner=>owner.Peer==peer&&owner.Local==local);
  /// <summary>
  /// A remote player with no peer slot falls back to its Slot, and one with no local slot counts as
  /// local player 1.
  /// </summary>
  public static bool IsThemeParkRideRemotePlayer(ValteTor.Core.Simulation sim,ValteTor.Core.NetRemotePlayer player)=>IsThemeParkRideOwner(sim,player.PeerSlot>0?player.PeerSlot:player.Slot,player.LocalSlot>0?player.LocalSlot:1);
  /// <summary>
  /// A seat shows its rider only when it is occupied by a local id of 1 to 4, unless it is this
  /// viewer's own seat on the local peer while that viewer is in cockpit view; for example viewer 2
  /// in cockpit view hides the figure in its own seat but still sees the figure of local player 1.
  /// </summary>
  public static bool ThemeParkRideSeatVisibleTo(ValteTor.Core.Simulation sim,int seat,int viewerSlot) {
    var owner=sim.ThemeParkRideSeatOwner(seat);
    return owner.Peer > 0 && owner.Local is >= 1 and <= 4
      && (owner.Peer != sim.LocalThemeParkRidePeer || owner.Local != viewerSlot || !sim.ThemeParkRideCockpitView(viewerSlot));
  }
}
