/*
 * Rebuilds a frame of browser visuals for a viewer on a planet. It starts from the legacy scene,
 * which is built in the flat "original" space, and each box, vertex, sprite, mesh, sky and cloud
 * quad is moved into planet space relative to the viewer's origin. Legacy rocket, local and remote
 * figures are masked out and drawn again here: each is emitted around zero by the shared writer
 * (`_writer`, whose output lands in `_newBoxes`, `_newTriangles` and `_newMinifigures`), then
 * turned and placed with `AddTransformedCoreVisuals`. The writer buffers must be flushed before
 * each emit so one figure's output never leaks into the next. Reused lists, the skip masks and the
 * cloud cache are instance fields, so calls on one instance must not overlap.
 */
using System.Numerics;
using ValteTor.Core;
using ValteTor.Render;


namespace ValteTor.Common.Browser;

public sealed partial class PlanetaryVisualCapture
{
    /// <summary>
    /// Packed layouts used throughout: a box is 15 floats with its anchor at 9..11, a triangle
    /// vertex is 11 floats with its position at 0..2, a sprite is 9 floats, and a sky or cloud quad
    /// is 15 floats with its anchor at 9..11. Group start and count values index boxes and
    /// vertices, not floats.
    /// </summary>
    private BrowserGameVisuals TransformVisuals(Simulation sim, PlanetaryRuntime runtime, int local, BrowserDisplayPreferences display, BrowserGameVisuals legacy, Viewer viewer, float timeSeconds, bool reuseStableVisuals)
    {
        PlanetVector origin=viewer.Origin;
        StableLegacyMeshes stableMeshes=viewer.StableMeshes;
        // When reusing stable meshes, the cache is opened against the origin and chart revision
        // here and closed by `stableMeshes.End` in the return.
        if(reuseStableVisuals)stableMeshes.Begin(origin,sim.World.SurfaceChartRevision);
        PlanetaryActor actor=runtime.Actor(local);
        List<float> boxes=_boxes,triangles=_triangles,quads=_quads;List<BrowserVisualMeshPose> meshes=_meshes;List<BrowserVisualGroup> groups=_groups;
        boxes.Clear();triangles.Clear();quads.Clear();meshes.Clear();groups.Clear();
        float[] legacyBoxes = legacy.BoxTransforms, legacyTriangles = legacy.TriangleVertices;
        // One mask slot per legacy box; the array is reallocated only when the box count changes,
        // otherwise cleared for reuse.
        if (_skipBox.Length != legacyBoxes.Length / 15) _skipBox = new bool[legacyBoxes.Length / 15]; else Array.Clear(_skipBox);
        if (_skipTriangle.Length != legacyTriangles.Length / 11) _skipTriangle = new bool[legacyTriangles.Length / 11]; else Array.Clear(_skipTriangle);
        bool[] skipBox = _skipBox, skipTriangle = _skipTriangle;
        foreach (BrowserVisualGroup group in legacy.BoxGroups)
            if (group.Key == "vehicle:rocket" || group.Key.StartsWith("local:", StringComparison.Ordinal) || group.Key.StartsWith("remote:", StringComparison.Ordinal))
            {
                // The clamps keep malformed ranges inside the mask: with 10 boxes, Start 8 and
                // Count 5 mark only boxes 8 and 9; with Start 12 the count clamps to 0 and nothing
                // is marked.
                Array.Fill(skipBox, true, Math.Clamp(group.Start, 0, skipBox.Length), Math.Clamp(group.Count, 0, Math.Max(0, skipBox.Length - group.Start)));
                Array.Fill(skipTriangle, true, Math.Clamp(group.TriangleStart, 0, skipTriangle.Length), Math.Clamp(group.TriangleCount, 0, Math.Max(0, skipTriangle.Length - group.TriangleStart)));
            }
        // Legacy geometry is carried over only for an actor that can map to the legacy world;
        // otherwise just the figures, sky and atmosphere below are produced.
        if (actor.IsLegacyCompatible)
        {
            // These arrays only grow; the used prefix is reset to -1, meaning "not in a rigid
            // group", so each box or vertex is placed on its own.
            if (_boxGroupIndices.Length < skipBox.Length) _boxGroupIndices = new int[skipBox.Length]; Array.Fill(_boxGroupIndices, -1, 0, skipBox.Length);
            if (_triangleGroupIndices.Length < skipTriangle.Length) _triangleGroupIndices = new int[skipTriangle.Length]; Array.Fill(_triangleGroupIndices, -1, 0, skipTriangle.Length);
            _groupFrames.Clear();
            foreach (BrowserVisualGroup group in legacy.BoxGroups)
            {
                // A frame slot is added for every group, skipped ones included, so frame indices
                // follow the group order in `BoxGroups`.
                int frameIndex = _groupFrames.Count; _groupFrames.Add(default);
                // Empty groups get no frame, since they have nothing to place.
                if (group.Key == "vehicle:rocket" || group.Key.StartsWith("local:", StringComparison.Ordinal) || group.Key.StartsWith("remote:", StringComparison.Ordinal) || group.Count == 0 && group.TriangleCount == 0) continue;
                // The pivot is the group's explicit three-float anchor, else its first box's
                // anchor, else its first triangle vertex.
                Vector3 anchor = group.Anchor?.Length == 3 ? From(group.Anchor, 0) : group.Count > 0 ? From(legacyBoxes, group.Start * 15 + 9) : From(legacyTriangles, group.TriangleStart * 11);
                var original = OriginalFrame(sim, runtime, anchor);
                // The frame pairs the planet rotation at the pivot with the pivot's original
                // position and its viewer-relative planet position.
                _groupFrames[frameIndex] = new RigidFrame(original.Rotation, anchor, original.Position.RelativeTo(origin));
                Array.Fill(_boxGroupIndices, frameIndex, group.Start, group.Count);
                Array.Fill(_triangleGroupIndices, frameIndex, group.TriangleStart, group.TriangleCount);
            }
            if (_boxMap.Length != skipBox.Length + 1) _boxMap = new int[skipBox.Length + 1];
            if (_triangleMap.Length != skipTriangle.Length + 1) _triangleMap = new int[skipTriangle.Length + 1];
            int[] boxMap = _boxMap, triangleMap = _triangleMap;
            for (int box = 0; box < legacyBoxes.Length / 15; box++)
            {
                // `boxMap` records how many boxes were written before this one, so a skipped box
                // maps to the next kept index: with box 1 of 0..2 skipped the map is 0,1,1 and the
                // end entry is 2.
                boxMap[box] = boxes.Count / 15; if (skipBox[box]) continue;
                int offset=box*15;Vector3 anchor=From(legacyBoxes,offset+9);int group=_boxGroupIndices[box];
                // Grouped boxes share one rotation around the group pivot (relative anchor plus
                // the rotated offset from the original anchor), so the group keeps its shape
                // instead of each box following its own surface frame.
                if(group>=0) {RigidFrame frame=_groupFrames[group];AddRotatedBox(boxes,legacyBoxes,offset,frame.Rotation,frame.RelativeAnchor+Vector3.Transform(anchor-frame.OriginalAnchor,frame.Rotation));}
                else {var transformed=OriginalFrame(sim,runtime,anchor);AddRotatedBox(boxes,legacyBoxes,offset,transformed.Rotation,transformed.Position.RelativeTo(origin));}
            }
            // The extra end entry lets a group ending at the last box look up Start+Count without
            // going out of range.
            boxMap[^1] = boxes.Count / 15;
            for (int triangle = 0; triangle < legacyTriangles.Length / 11; triangle++)
            {
                // Same old-to-new index bookkeeping as for boxes, counted in vertices.
                triangleMap[triangle] = triangles.Count / 11; if (skipTriangle[triangle]) continue;
                int offset=triangle*11;Vector3 position=From(legacyTriangles,offset);int group=_triangleGroupIndices[triangle];
                // Grouped vertices use the same rigid transform as the group's boxes so boxes and
                // triangles stay aligned.
                if(group>=0) {RigidFrame frame=_groupFrames[group];AddVertex(triangles,frame.RelativeAnchor+Vector3.Transform(position-frame.OriginalAnchor,frame.Rotation),legacyTriangles,offset);}
                else AddVertex(triangles,OriginalFrame(sim,runtime,position).Position.RelativeTo(origin),legacyTriangles,offset);
            }
            triangleMap[^1] = triangles.Count / 11;
            foreach (BrowserVisualGroup group in legacy.BoxGroups)
                if (group.Key != "vehicle:rocket" && !group.Key.StartsWith("local:", StringComparison.Ordinal) && !group.Key.StartsWith("remote:", StringComparison.Ordinal))
                {
                    // Group ranges are remapped through the maps so they cover only kept items: a
                    // group of boxes 0..2 with box 1 skipped becomes Start 0, Count 2.
                    int boxStart = boxMap[group.Start], boxEnd = boxMap[group.Start + group.Count], triangleStart = triangleMap[group.TriangleStart], triangleEnd = triangleMap[group.TriangleStart + group.TriangleCount];
                    groups.Add(new(group.Key, boxStart, boxEnd - boxStart, triangleStart, triangleEnd - triangleStart));
                }
            // Sub-meshes keyed "vehicle:rocket:..." are also dropped here, because rockets are
            // drawn again below.
            foreach (BrowserVisualMeshPose mesh in legacy.Meshes.Where(mesh => mesh.Key != "vehicle:rocket" && !mesh.Key.StartsWith("vehicle:rocket:", StringComparison.Ordinal) && !mesh.Key.StartsWith("local:", StringComparison.Ordinal) && !mesh.Key.StartsWith("remote:", StringComparison.Ordinal)))
                meshes.Add(reuseStableVisuals ? stableMeshes.Get(mesh,this,sim,runtime,origin) : TransformLegacyMesh(mesh, sim, runtime, origin));

            float[] legacySprites=legacy.Sprites;
            // Each sprite holds anchor at 0..2, two edge lengths at 3 and 4, a tile at 5, an
            // orientation flag at 6 and two more values at 7 and 8 passed to `AddQuad`.
            for (int offset = 0; offset + 8 < legacySprites.Length; offset += 9)
            {
                Vector3 anchor = From(legacySprites, offset), right, up;
                // A nonzero flag fixes the quad to the planet frame at its anchor; a zero flag
                // builds its edges from the view (up from cross(ViewUp, ViewForward), right from
                // ViewUp), so it turns with the camera.
                if (legacySprites[offset + 6] != 0f) { Quaternion orientation=OriginalFrame(sim, runtime, anchor).Rotation; up=Vector3.Transform(Vector3.UnitX,orientation); right=Vector3.Transform(Vector3.UnitZ,orientation); }
                else { up=(PlanetVector.Cross(actor.ViewUp,actor.ViewForward)).Normalized.ToVector3(); right=actor.ViewUp.ToVector3(); }
                var transformedAnchor=OriginalFrame(sim,runtime,anchor);
                AddQuad(quads, transformedAnchor.Position.RelativeTo(origin), up * legacySprites[offset + 3], right * legacySprites[offset + 4], (Tile)(int)legacySprites[offset + 5], legacySprites[offset + 7], legacySprites[offset + 8]);
            }
        }
        // Clears anything the writer left from earlier use before rockets and figures are emitted.
        FlushWriter();
        // A non-finite time falls back to the process tick count in seconds.
        _writer.TimeSeconds = float.IsFinite(timeSeconds) ? timeSeconds : Environment.TickCount64 * .001f;
        int independentRockets = 0;
        for (int rocketIndex = 0; rocketIndex < runtime.Rockets.Count; rocketIndex++)
        {
            ContinuousPlanetaryFlight rocket=runtime.Rockets[rocketIndex];
            // Rockets farther than the larger of 512 and sixteen times the view distance are
            // culled (view distance 20 gives 320, so 512 applies). The rocket the viewer is
            // mounted in with the cockpit view is also skipped.
            if ((rocket.Position - actor.ViewEye).Length >= Math.Max(512, display.ViewDistance * 16) || actor.Mounted && actor.Cockpit && actor.RocketIndex == rocketIndex) continue;
            // A resting rocket needs both its index in this frame's resting set and a cached
            // entry; then only its stored minifigure poses are reused.
            if (_restingRocketsNow.Contains(rocketIndex) && _restingRockets.TryGetValue(rocketIndex,out RestingRocket resting))
            {
                // Row-vector matrices: the rocket's rotation is applied first, then its
                // translation relative to the origin.
                Matrix4x4 matrix = Matrix4x4.CreateFromQuaternion(resting.Orientation)*Matrix4x4.CreateTranslation(resting.Position.RelativeTo(origin));
                foreach((string key,Matrix4x4 pose) in resting.Minifigures)
                {
                    Matrix4x4 world=pose*matrix;
                    // Twelve floats per pose: the three rotation rows, then the translation row.
                    meshes.Add(new(key,new[]{world.M11,world.M12,world.M13,world.M21,world.M22,world.M23,world.M31,world.M32,world.M33,world.M41,world.M42,world.M43}));
                }
                independentRockets++; continue;
            }
            FlushWriter();
            int boxStart = boxes.Count/15, trianglesStart=triangles.Count/11;
            // Emitting at zero leaves the writer output in the rocket's own frame for the
            // transform that follows.
            _writer.EmitRocket3D(Vector3.Zero,0,0,rocket.Thrusting,RocketLegs(rocket),RocketDust(rocket));
            string rocketKey = "universe:rocket:" + rocketIndex;
            // The rocket is placed 1.05 units back along its thrust direction from its position.
            AddTransformedCoreVisuals(rocket.Orientation,rocket.Position-rocket.ThrustDirection*1.05,rocketKey);
            // The group covers exactly the boxes and vertices appended since the counts were taken
            // above.
            groups.Add(new(rocketKey,boxStart,boxes.Count/15-boxStart,trianglesStart,triangles.Count/11-trianglesStart));
            independentRockets++;
        }
        int avatars=0;
        // Coaster riders in the legacy scene count as avatars even though they are not redrawn
        // here.
        if(actor.IsLegacyCompatible) foreach(BrowserVisualGroup group in legacy.BoxGroups) if(group.Key.StartsWith("coaster:rider:",StringComparison.Ordinal)) avatars++;
        AircraftPilotAnchor localAircraftPilot=default;
        for (int localIndex = 1; localIndex <= 4; localIndex++)
        {
            // `townRideVisible` is true when the player is watched on a town ride, or is in a town
            // vehicle without its cockpit view.
            bool ownsAirPilot=sim.TryGetLocalAircraftPilot(localIndex,out localAircraftPilot),townForPlayer=sim.InTownVehicleFor(localIndex),townRideForPlayer=sim.OnTownRideFor(localIndex)||townForPlayer,townRideVisible=sim.OnTownRideFor(localIndex)&&sim.WatchedOnTownRide(localIndex)||townForPlayer&&!sim.TownVehicleCockpitFor(localIndex),ownFigureVisible=localIndex==local&&!ownsAirPilot&&sim.SeesOwnFigure(localIndex);
            // The viewer's own slot is drawn only as slot 1 flying an aircraft outside cockpit
            // view, when visible on a town ride, or when it sees its own figure; inactive slots
            // and theme-park riders are never drawn.
            if (localIndex==local&&!(ownsAirPilot&&localIndex==1&&!sim.CockpitView)&&!townRideVisible&&!ownFigureVisible||!sim.IsLocalPlayerActive(localIndex)||sim.IsThemeParkRider(localIndex)) continue;
            PlanetaryActor rider=runtime.Actor(localIndex);
            if(rider.Mounted)continue;
            // Figures use a smaller cull floor of 192 units.
            if((rider.Position-actor.ViewEye).Length>Math.Max(192,display.ViewDistance*16))continue;
            // Slots 2 to 4 read their own appearance fields; slot 1 and any other value use the
            // unsuffixed ones.
            FlushWriter();(Tile Color,Tile? Hat,Tile Skin,Tile? Hair,Tile Eyes,Tile? Accessory,Tile? Cape,Simulation.Emote Emote) appearance=localIndex switch{2=>(sim.Player2Color,sim.Player2Hat,sim.Player2Skin,sim.Player2Hair,sim.Player2Eyes,sim.Player2Accessory,sim.Player2Cape,sim.Player2ActiveEmote),3=>(sim.Player3Color,sim.Player3Hat,sim.Player3Skin,sim.Player3Hair,sim.Player3Eyes,sim.Player3Accessory,sim.Player3Cape,sim.Player3ActiveEmote),4=>(sim.Player4Color,sim.Player4Hat,sim.Player4Skin,sim.Player4Hair,sim.Player4Eyes,sim.Player4Accessory,sim.Player4Cape,sim.Player4ActiveEmote),_=>(sim.PlayerColor,sim.PlayerHat,sim.PlayerSkin,sim.PlayerHair,sim.PlayerEyes,sim.PlayerAccessory,sim.PlayerCape,sim.ActiveEmote)};
            Player walker=sim.LocalPlayer(localIndex);
            // An air pose applies only to a figure that is neither piloting nor mounted.
            PlayerAirPose localAirPose=ownsAirPilot||rider.Mounted?default:sim.LocalPlayerAirPose(localIndex);
            // The figure sits when piloting, mounted or sitting, and may crouch only when not
            // piloting.
            _writer.EmitPlayerCharacter3D(Vector3.Zero,0,appearance.Color,appearance.Hat,appearance.Skin,appearance.Hair,appearance.Eyes,appearance.Accessory,appearance.Cape,appearance.Emote,Simulation.PlayerExtra.None,sim.PlayerExtraTile,ownsAirPilot||rider.Mounted||walker.Sitting,!ownsAirPilot&&walker.Crouching,0,false,null,localAirPose.Angle,localAirPose.Heading,localAirPose.Tuck,sim.LocalPlayerLocomotion(localIndex).InFrame(sim.LocalCamera(localIndex).Yaw),sim.FigureStyleFor(localIndex),sim.StoryMissionCarrying(localIndex)&&sim.StoryMissionCargoVisible(localIndex));
            PlanetVector normal=rider.Mounted?runtime.ShipForActor(localIndex).ThrustDirection:rider.Walker.Up;
            // The view direction is projected onto the plane perpendicular to the surface normal,
            // so the figure stands upright however far the view pitches.
            PlanetVector forward=(rider.ViewForward-normal*PlanetVector.Dot(rider.ViewForward,normal)).Normalized;
            PlanetVector pitchedUp=PlanetVector.Cross(normal,forward).Normalized;
            // Basis rows: X is cross(normal, forward), Y is the normal, Z is the flattened
            // forward.
            Matrix4x4 pivot=new(pitchedUp.ToVector3().X,pitchedUp.ToVector3().Y,pitchedUp.ToVector3().Z,0,normal.ToVector3().X,normal.ToVector3().Y,normal.ToVector3().Z,0,forward.ToVector3().X,forward.ToVector3().Y,forward.ToVector3().Z,0,0,0,0,1);
            int boxStart = boxes.Count/15, trianglesStart=triangles.Count/11;
            Quaternion rotation=Quaternion.CreateFromRotationMatrix(pivot);PlanetVector position=rider.Position;
            // A pilot takes the cockpit's frame: the pilot frame times the planet orientation at
            // the cockpit origin, with the pilot offset rotated into that orientation and added to
            // the origin's global position.
            if(ownsAirPilot){rotation=Quaternion.CreateFromRotationMatrix(localAircraftPilot.PilotFrame*Matrix4x4.CreateFromQuaternion(runtime.OriginalOrientation(localAircraftPilot.Origin,0f)));position=runtime.OriginalToGlobal(localAircraftPilot.Origin)+PlanetVector.From(Vector3.Transform(localAircraftPilot.RelativePilotOffset,runtime.OriginalOrientation(localAircraftPilot.Origin,0f)));}
            else if(townRideForPlayer&&walker.Sitting){rotation=runtime.OriginalOrientation(walker.Position,walker.SeatedYaw);position=runtime.OriginalToGlobal(walker.Position);}
            AddTransformedCoreVisuals(rotation,position,$"universe:local:{localIndex}");
            groups.Add(new("universe:local:"+localIndex,boxStart,boxes.Count/15-boxStart,trianglesStart,triangles.Count/11-trianglesStart));avatars++;
            // A ground shadow is drawn only for a figure on foot whose actor does not map to the
            // legacy world.
            if(!ownsAirPilot&&!rider.Mounted&&!rider.IsLegacyCompatible)
            {
                // The ray starts 0.2 units above the figure and reaches 3 units down along the
                // normal.
                PlanetRayHit ground=runtime.Universe.Raycast(rider.Position+normal*.2,-normal,3,false);
                // The shadow is a 0.3-unit quad lifted 0.025 units off the hit point so it lies
                // just above the ground.
                if(ground.Hit)AddQuad(quads,(ground.Point+normal*.025).RelativeTo(origin),pitchedUp.ToVector3()*.3f,forward.ToVector3()*.3f,Tile.EntityShadow,.18f,0);
            }
        }
        foreach(NetRemotePlayer remote in sim.RemotePlayers)
        {
            // A zero peer slot falls back to `Slot`, and a zero local slot to 1.
            int peer=remote.PeerSlot>0?remote.PeerSlot:remote.Slot;
            int peerLocal=remote.LocalSlot>0?remote.LocalSlot:1;
            // From this list only remote players flying an aircraft are drawn.
            if(!sim.TryGetRemoteAircraftPilot(peer,peerLocal,out AircraftPilotAnchor remotePilot))continue;
            if((runtime.OriginalToGlobal(remotePilot.Origin)-actor.ViewEye).Length>Math.Max(192,display.ViewDistance*16))continue;
            // A pilot that also appears as a native LAN actor is left to the loop below, so it is
            // not drawn twice.
            if(runtime.NativeLan?.RemoteActors.Any(p=>p.Id.Peer==peer&&p.Id.Local==peerLocal)==true)continue;
            FlushWriter();
            _writer.EmitPlayerCharacter3D(Vector3.Zero,0,(Tile)remote.ColorTile,OptionalTile(remote.HatTile),(Tile)remote.SkinTile,OptionalTile(remote.HairTile),(Tile)remote.EyeTile,OptionalTile(remote.AccessoryTile),OptionalTile(remote.CapeTile),(Simulation.Emote)remote.EmoteId,(Simulation.PlayerExtra)remote.ExtraKind,(Tile)remote.ExtraTile,true,false,0,false,null,0,0,0,default,default,false);
            Quaternion pilotOrientation=runtime.OriginalOrientation(remotePilot.Origin,0f);Quaternion rotation=Quaternion.CreateFromRotationMatrix(remotePilot.PilotFrame*Matrix4x4.CreateFromQuaternion(pilotOrientation));PlanetVector position=runtime.OriginalToGlobal(remotePilot.Origin)+PlanetVector.From(Vector3.Transform(remotePilot.RelativePilotOffset,pilotOrientation));
            int boxStart=boxes.Count/15,trianglesStart=triangles.Count/11;string key="universe:peer:"+peer+":"+peerLocal;
            AddTransformedCoreVisuals(rotation,position,key);
            groups.Add(new(key,boxStart,boxes.Count/15-boxStart,trianglesStart,triangles.Count/11-trianglesStart));
            avatars++;
        }
        foreach(NetPlanetaryActor remote in runtime.NativeLan?.RemoteActors??[])
        {
            // The own peer's actors and mounted actors are not drawn.
            if(remote.Id.Peer==runtime.NativeLan!.OwnPeer||remote.Mounted)continue;
            if((remote.Position-actor.ViewEye).Length>Math.Max(192,display.ViewDistance*16))continue;
            if(SceneGeometryWriter.IsThemeParkRideOwner(sim,remote.Id.Peer,remote.Id.Local))continue;
            FlushWriter();NetRemotePlayer appearanceData=remote.Appearance;
            bool maintainedAirPilot=sim.TryGetRemoteAircraftPilot(remote.Id.Peer,remote.Id.Local,out AircraftPilotAnchor nativeAirPilot);
            // Bit value 2 in `Flags` sets crouching, which is ignored while piloting.
            _writer.EmitPlayerCharacter3D(Vector3.Zero,0,(Tile)appearanceData.ColorTile,OptionalPeerTile(appearanceData.HatTile),(Tile)appearanceData.SkinTile,OptionalPeerTile(appearanceData.HairTile),(Tile)appearanceData.EyeTile,OptionalPeerTile(appearanceData.AccessoryTile),OptionalPeerTile(appearanceData.CapeTile),(Simulation.Emote)appearanceData.EmoteId,(Simulation.PlayerExtra)appearanceData.ExtraKind,(Tile)appearanceData.ExtraTile,maintainedAirPilot||remote.Mounted,!maintainedAirPilot&&(remote.Flags&2)!=0,0,false,null,0,0,0,default,default,false);
            // The up axis is the rocket's thrust direction when mounted with a valid rocket index,
            // else the reported up, else the up of the nearest body at the actor's position.
            PlanetVector remoteNormal=remote.Mounted&&remote.RocketIndex>=0&&remote.RocketIndex<runtime.Rockets.Count?runtime.Rockets[remote.RocketIndex].ThrustDirection:(remote.Up??runtime.Universe.NearestBody(remote.Position).Up(remote.Position));
            // The remote view rotation turns +Z into the forward direction, which is then
            // flattened against the normal as for local figures.
            PlanetVector remoteForward=PlanetVector.From(Vector3.Transform(Vector3.UnitZ,remote.View));
            remoteForward=(remoteForward-remoteNormal*PlanetVector.Dot(remoteForward,remoteNormal)).Normalized;
            PlanetVector remoteUp=PlanetVector.Cross(remoteNormal,remoteForward).Normalized;
            Vector3 ux=remoteUp.ToVector3(),uy=remoteNormal.ToVector3(),uz=remoteForward.ToVector3();
            Quaternion rotation=Quaternion.CreateFromRotationMatrix(new(ux.X,ux.Y,ux.Z,0,uy.X,uy.Y,uy.Z,0,uz.X,uz.Y,uz.Z,0,0,0,0,1));
            PlanetVector position=remote.Position;
            if(maintainedAirPilot){rotation=Quaternion.CreateFromRotationMatrix(nativeAirPilot.PilotFrame*Matrix4x4.CreateFromQuaternion(runtime.OriginalOrientation(nativeAirPilot.Origin,0f)));position=runtime.OriginalToGlobal(nativeAirPilot.Origin)+PlanetVector.From(Vector3.Transform(nativeAirPilot.RelativePilotOffset,runtime.OriginalOrientation(nativeAirPilot.Origin,0f)));}
            int boxStart=boxes.Count/15,trianglesStart=triangles.Count/11;
            AddTransformedCoreVisuals(rotation,position,"universe:peer:"+remote.Id.Peer+":"+remote.Id.Local);
            groups.Add(new("universe:peer:"+remote.Id.Peer+":"+remote.Id.Local,boxStart,boxes.Count/15-boxStart,trianglesStart,triangles.Count/11-trianglesStart));
            avatars++;
        }
        PlanetBody body = runtime.Universe.NearestBody(actor.ViewEye);
        float altitude = (float)runtime.Universe.Altitude(actor.ViewEye);
        // The sky is emitted with the camera eye at zero and its quads are shifted to the viewer
        // afterwards.
        Camera localCamera=sim.Camera;localCamera.Eye=Vector3.Zero;
        _sky.ShowPlanarDestinations=false;_sky.BodyOverride=body.Id;_sky.AltitudeOverride=altitude;_sky.ForwardOverride=actor.ViewForward.ToVector3();_sky.RightOverride=PlanetVector.Cross(actor.ViewUp,actor.ViewForward).Normalized.ToVector3();_sky.TimeSeconds=float.IsFinite(timeSeconds)?timeSeconds:Environment.TickCount64*.001f;
        List<float> sky=_skyQuads;sky.Clear();_sky.EmitSky(sim,localCamera,null,sky);
        Vector3 skyOrigin=actor.ViewEye.RelativeTo(origin);
        // Each sky quad's anchor at 9..11 is moved by the eye's position relative to the origin.
        for(int offset=0;offset+14<sky.Count;offset+=15){sky[offset+9]+=skyOrigin.X;sky[offset+10]+=skyOrigin.Y;sky[offset+11]+=skyOrigin.Z;}
        // Clouds show only on Earth below altitude 500 for a legacy-compatible actor; `cloudEye`
        // is the eye in original space.
        List<float> cloudsList=_cloudQuads;bool cloudsShown=body.Id==SpaceBody.Earth&&altitude<500&&actor.IsLegacyCompatible,haveClouds=runtime.Legacy.TryToOriginal(actor.ViewEye,out Vector3 cloudEye,out SpaceBody cloudBody);float timeNow=_sky.TimeSeconds;
        // The cloud cache is rebuilt when clouds are hidden or toggled, the origin changes, the
        // eye has no original position, over 10 seconds have passed, or the eye has moved over 24
        // units (compared squared, 576).
        if(!cloudsShown||_cloudsShown!=cloudsShown||_cloudsOrigin!=origin||!haveClouds||MathF.Abs(timeNow-_cloudsTime)>10||Vector3.DistanceSquared(cloudEye,_cloudsEye)>24*24)
        {
            cloudsList.Clear();_cloudsShown=cloudsShown;_cloudsOrigin=origin;_cloudsTime=timeNow;_cloudsEye=cloudEye;
            // Clearing the cached array makes the line after this block rebuild it from the new
            // list.
            _cloudsArray=null;
            // Each cloud quad's three vectors at 0, 3 and 6 are rotated into the planet frame at
            // its anchor, and the anchor at 9 is placed relative to the origin.
            if(cloudsShown){_sky.EmitClouds(sim,sim.Camera,null,cloudsList);for(int pointer=0;pointer+14<cloudsList.Count;pointer+=15){Vector3 anchorOriginal=new(cloudsList[pointer+9],cloudsList[pointer+10],cloudsList[pointer+11]);var cloudFrame=runtime.OriginalOrientation(anchorOriginal,0);Put(cloudsList,pointer,Vector3.Transform(From(cloudsList,pointer),cloudFrame));Put(cloudsList,pointer+3,Vector3.Transform(From(cloudsList,pointer+3),cloudFrame));Put(cloudsList,pointer+6,Vector3.Transform(From(cloudsList,pointer+6),cloudFrame));Put(cloudsList,pointer+9,runtime.OriginalToGlobal(anchorOriginal).RelativeTo(origin));}}
        }
        _cloudsArray??=cloudsList.ToArray();
        float[] cloudOffset=Array.Empty<float>();
        // Between rebuilds the clouds drift 1.2 units per second along original X; five seconds
        // after caching gives 6 units, turned into a planet-space offset.
        if(cloudsShown&&haveClouds&&timeNow!=_cloudsTime)
        {
            Vector3 moved=(runtime.OriginalToGlobal(_cloudsEye+new Vector3(1.2f*(timeNow-_cloudsTime),0,0))-runtime.OriginalToGlobal(_cloudsEye)).ToVector3();
            cloudOffset=[moved.X,moved.Y,moved.Z];
        }
        // Venus and Mars use fixed fog densities; elsewhere density follows the view range (5280
        // with distant terrain, else at least 64) and grows with overcast up to 1.9 times, with a
        // floor of .045 when submerged.
        var atmosphere=SceneAtmosphere.Capture(sim,body.Id,altitude);float fogDensity=body.Id==SpaceBody.Venus?.00015f:body.Id==SpaceBody.Mars?.001f:SceneAtmosphere.FogDensityFor(display.DistantTerrain?5280:Math.Max(64,display.ViewDistance*16))*(1+.9f*atmosphere.Overcast);if(atmosphere.Submerged)fogDensity=MathF.Max(fogDensity,.045f);
        BrowserAtmosphere browserAtmosphere=new(Vector(atmosphere.SkyColor),Vector(atmosphere.FogColor),atmosphere.WorldLight,atmosphere.DayLight,Vector(atmosphere.SunDirection),Vector(atmosphere.MoonDirection),atmosphere.Night,atmosphere.Space,atmosphere.Submerged,(int)sim.Weather.State,sim.Weather.Strength,(int)sim.Time.SeasonNow){FogDensity=fogDensity};
        // City lights are captured only when the eye maps to Earth in original space; the callback
        // places each light relative to the origin.
        float[] cityLights=runtime.Legacy.TryToOriginal(actor.ViewEye,out Vector3 lightCenter,out SpaceBody lightBody)&&lightBody==SpaceBody.Earth
            ? BrowserCityLightCapture.Capture(sim,lightCenter,atmosphere.DayLight,display.GraphicsPreset,display.LightEffectsEnabled,c=>AddCityLightBillboard(c,origin)) : [];
        float[] lampGlows=lightBody==SpaceBody.Earth&&display.LightEffectsEnabled&&cityLights!=null ? BrowserCityLightCapture.CaptureGlows(sim,lightCenter,atmosphere.DayLight,c=>AddCityLampGlow(c,origin)) : [];
        // Legacy sprites are emptied because they were turned into oriented quads above; entity
        // counts are zeroed when no legacy geometry was carried over, and the rockets drawn here
        // are added to the vehicle count.
        return legacy with {BoxTransforms=boxes.ToArray(),TriangleVertices=triangles.ToArray(),Sprites=[],OrientedSpriteQuads=quads.ToArray(),Meshes=reuseStableVisuals?stableMeshes.End(meshes):meshes.ToArray(),BoxGroups=groups.ToArray(),SkyQuads=sky.ToArray(),CloudQuads=_cloudsArray,CloudOffset=cloudOffset,Atmosphere=browserAtmosphere,CityLights=cityLights,LampGlows=lampGlows,EntityCount=actor.IsLegacyCompatible?legacy.EntityCount:0,VehicleCount=(actor.IsLegacyCompatible?legacy.VehicleCount:0)+independentRockets,AvatarCount=avatars};

        // Drops what the writer produced since the last flush.
        void FlushWriter(){_newBoxes.Clear();_newTriangles.Clear();_newMinifigures.Clear();}
        // The writer drew around zero in the figure's own frame; its boxes, triangles and
        // minifigure instances are turned by the rotation and moved to the position, relative to
        // the viewer origin, and the instances are tagged with the owner's key.
        void AddTransformedCoreVisuals(Quaternion rotation,PlanetVector position,string key)
        {
            // All parts of one figure share this viewer-relative position.
            Vector3 at=position.RelativeTo(origin);
            // Each box is rotated with the figure and its anchor rotated about zero before the
            // offset is added.
            for(int offset=0;offset+14<_newBoxes.Count;offset+=15)
                AddRotatedBox(boxes,_newBoxes,offset,rotation,at+Vector3.Transform(From(_newBoxes,offset+9),rotation));
            foreach(Vertex vertex in _newTriangles)
            {
                // Vertex data is written in the 11-float layout: position, UV, light, atlas
                // rectangle, local light.
                Vector3 p=at+Vector3.Transform(vertex.Pos,rotation);
                triangles.Add(p.X);triangles.Add(p.Y);triangles.Add(p.Z);triangles.Add(vertex.UV.X);triangles.Add(vertex.UV.Y);triangles.Add(vertex.Light);
                triangles.Add(vertex.AtlasRect.X);triangles.Add(vertex.AtlasRect.Y);triangles.Add(vertex.AtlasRect.Z);triangles.Add(vertex.AtlasRect.W);triangles.Add(vertex.LocalLight);
            }
            // The frame applies the figure's rotation and then moves it to its position.
            Matrix4x4 frame=Matrix4x4.CreateFromQuaternion(rotation)*Matrix4x4.CreateTranslation(at);
            foreach((string mesh,Matrix4x4 pose) in _newMinifigures)
            {
                Matrix4x4 world=pose*frame;
                meshes.Add(new(mesh,new[]{world.M11,world.M12,world.M13,world.M21,world.M22,world.M23,world.M31,world.M32,world.M33,world.M41,world.M42,world.M43}){Key=key});
            }
            // Clears the writer output so the next figure begins with empty buffers.
            FlushWriter();
        }
        // City lights and lamp glows are captured in original space and placed on the planet
        // relative to the viewer origin.
        Vector3 AddCityLightBillboard(Vector3 original,PlanetVector at)=>runtime.OriginalToGlobal(original).RelativeTo(at);
        Vector3 AddCityLampGlow(Vector3 original,PlanetVector at)=>runtime.OriginalToGlobal(original).RelativeTo(at);
    }

    /// <summary>A local appearance tile; 255 means none.</summary>
    private static Tile? OptionalTile(byte tile)=>tile==byte.MaxValue?null:(Tile)tile;
    /// <summary>A peer's appearance tile; anything outside the atlas, 255 included, means none.</summary>
    private static Tile? OptionalPeerTile(byte tile)=>tile<(int)Tile.Count?(Tile)tile:null;
}
