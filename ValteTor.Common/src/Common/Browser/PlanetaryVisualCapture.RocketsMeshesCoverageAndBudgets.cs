/*
 * Tracks which cached chunks each viewer is using, evicts unused ones under a byte and count
 * budget, and builds the retained meshes, coverage bitmaps and far-patch budgets sent to browser
 * viewers. Each viewer gets one bit, and _activeChunks maps a chunk to the OR of those bits.
 * SetActiveMask moves a chunk between the active byte totals and the _inactiveChunks queue that
 * TrimInactiveChunks evicts from. RetainMesh and RetainNearMesh return the previous mesh object
 * when its content is unchanged, so its version stays the same; otherwise they draw a new version.
 * The coverage methods reduce the chunks a viewer has received to a square bitmap.
 */
using System.Numerics;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Common.Browser;

/// <summary>
/// Builds independent native visual contributions around one or more viewers.  The outer sphere
/// preserves a broad biome at coarse resolution; each refined patch is retained only for its own viewer.
/// </summary>
public sealed partial class PlanetaryVisualCapture
{
    private static BrowserRealTown BuildRealTownVisual(PlanetaryRuntime runtime,bool moon,out PlanetVector anchor)
    {
        // Places the town on the Moon or Earth, then turns every plan building into an offset from
        // that town's global anchor. Buildings on the other body become empty entries, so the
        // array keeps one entry per plan building in plan order. A custom landscape yields no
        // buildings at all.
        SpaceBody body=moon?SpaceBody.Moon:SpaceBody.Earth;
        Vector3 local=moon?BrickRealTownPlan.MoonBaseCentre:new((float)BrickRealTownPlan.OriginX,41,(float)BrickRealTownPlan.OriginZ);
        PlanetVector town=anchor=runtime.Legacy.ToGlobal(body,local);
        BrowserRealTownBuilding[] buildings=(runtime.Legacy.OriginalWorld.CustomLandscape?[]:BrickRealTownPlan.Buildings).Select(b=>
        {
            if(BrickRealTownPlan.BodyOf(b)!=body)return new BrowserRealTownBuilding("",new float[3],0);
            Vector3 offset=runtime.Legacy.ToGlobal(body,BrickRealTownPlan.WorldPosition(b)).RelativeTo(town);
            return new BrowserRealTownBuilding(b.Model,[offset.X,offset.Y,offset.Z],b.QuarterTurns);
        }).ToArray();
        return new BrowserRealTown([town.X,town.Y,town.Z],buildings,177,BrickModelPalette.Colours.Select(c=>c.Item3).ToArray(),168)
        { Body=moon?"moon":"earth" };
    }

    /// <summary>
    /// Diffs the viewer's new candidate set against its previous active set and flips only this
    /// viewer's bit. Shift binds looser than subtraction, so this is 1&lt;&lt;(local-1): local 1
    /// gives bit 1 and local 3 gives bit 4.
    /// </summary>
    private void SetActiveCandidates(Viewer viewer,int local)
    {
        HashSet<ChunkAddress> on=new(viewer.Candidates);
        int bit=1<<local-1;
        // The indexer, rather than GetValueOrDefault, relies on every previously active candidate
        // still having an entry that carries this viewer's bit.
        foreach(ChunkAddress a in viewer.ActiveCandidates)if(!on.Contains(a))SetActiveMask(a,_activeChunks[a]&~bit);
        foreach(ChunkAddress a in on)if(!viewer.ActiveCandidates.Contains(a))SetActiveMask(a,_activeChunks.GetValueOrDefault(a)|bit);
        viewer.ActiveCandidates=on;
    }
    /// <summary>
    /// Drops this viewer's bit from every chunk it had active, then empties its set and sets Radius
    /// to -1.
    /// </summary>
    private void ClearActiveCandidates(Viewer viewer,int local)
    {
        int bit=1<<local-1;
        foreach(ChunkAddress a in viewer.ActiveCandidates)SetActiveMask(a,_activeChunks[a]&~bit);
        viewer.ActiveCandidates.Clear();
        viewer.Radius=-1;
    }
    /// <summary>
    /// Counters and the inactive queue change only when a chunk's mask passes between zero and
    /// nonzero. A chunk that is not in _chunks only has its mask stored.
    /// </summary>
    private void SetActiveMask(ChunkAddress address,int mask)
    {
        bool was=_activeChunks.ContainsKey(address);
        if(mask==0)_activeChunks.Remove(address);else _activeChunks[address]=mask;
        if(was==(mask!=0)||!_chunks.TryGetValue(address,out ChunkEntry entry))return;
        if(mask==0)
        {
            _activeNearBytes-=entry.RetainedBytes;_activeChunkCount--;
            // A chunk that becomes inactive is appended at the tail, so the chunk that has been
            // inactive longest sits at the head and is evicted first.
            entry.InactiveNode=_inactiveChunks.AddLast(address);
            return;
        }
        _activeNearBytes+=entry.RetainedBytes;_activeChunkCount++;
        _inactiveChunks.Remove(entry.InactiveNode!);entry.InactiveNode=null;
    }
    /// <summary>
    /// Evicts the longest-inactive chunks while either the byte budget or the chunk cap is
    /// exceeded. It stops once the queue is empty, even if still over budget, because chunks with a
    /// nonzero mask are never in the queue.
    /// </summary>
    private void TrimInactiveChunks()
    {
        while((_cachedNearBytes>_nearCacheByteBudget||_chunks.Count>MaxCachedChunks)&&_inactiveChunks.First!=null)
        {
            LinkedListNode<ChunkAddress> node=_inactiveChunks.First!;
            ChunkEntry inactive=_chunks[node.Value];
            _inactiveChunks.RemoveFirst();_chunks.Remove(node.Value);
            _cachedNearBytes-=inactive.RetainedBytes;_cachedNearRawBytes-=inactive.RawBytes;
        }
    }
    /// <summary>
    /// Legs are fully out when landed; otherwise they open linearly from 0 at altitude 40 to 1 at
    /// altitude 10. For example, altitude 25 gives (40-25)/30 = 0.5.
    /// </summary>
    internal static float RocketLegs(ContinuousPlanetaryFlight rocket)=>
        rocket.Landed?1f:(float)Math.Clamp((40-rocket.Altitude)/30,0,1);
    /// <summary>
    /// Returns the seconds since touchdown during the first 1.8 s after landing, and -1 at any
    /// other time. For example, 0.5 s after touchdown returns 0.5, and 2 s after returns -1.
    /// </summary>
    internal static float RocketDust(ContinuousPlanetaryFlight rocket)
    {
        float elapsed=(float)(rocket.Time-rocket.TouchdownTime);
        return rocket.Landed&&elapsed>=0&&elapsed<1.8f?elapsed:-1;
    }
    /// <summary>
    /// A rocket becomes a retained static mesh only when it is not thrusting, is in the same pose
    /// as on the previous capture and is not raising dust. _restingRocketsNow lists the rockets
    /// sent this call.
    /// </summary>
    private void CaptureRestingRockets(PlanetaryRuntime runtime,PlanetaryActor actor,int local,BrowserDisplayPreferences display,
        Viewer viewer,List<BrowserPlanetaryMesh> updates,List<string> keys)
    {
        _restingRocketsNow.Clear();
        for(int i=0;i<runtime.Rockets.Count;i++)
        {
            ContinuousPlanetaryFlight rocket=runtime.Rockets[i];
            // The range is at least 512. For example, ViewDistance 24 gives 384, so 512 is used
            // instead.
            if((rocket.Position-actor.ViewEye).Length>=Math.Max(512,display.ViewDistance*16))continue;
            if(actor.Mounted&&actor.Cockpit&&actor.RocketIndex==i)continue;
            PlanetVector position=rocket.Position-rocket.ThrustDirection*1.05;
            Quaternion orientation=rocket.Orientation;
            // On a rocket's first sighting there is no earlier pose, so the rocket counts as
            // unchanged only if it is landed.
            bool poseUnchanged=_rocketLastPose.TryGetValue(i,out var previousPose)
                ?previousPose.Position==position&&previousPose.Rotation==orientation:rocket.Landed;
            // The pose is stored before the thrust and motion skips, so the next capture always
            // compares against this one.
            _rocketLastPose[i]=(position,orientation);
            if(rocket.Thrusting)continue;
            if(!poseUnchanged||RocketDust(rocket)>=0)continue;
            if(!_restingRockets.TryGetValue(i,out RestingRocket? entry)||entry.Position!=position||entry.Orientation!=orientation)
            {
                _newBoxes.Clear();_newTriangles.Clear();_newMinifigures.Clear();
                // The scratch lists are cleared, the rocket is emitted at the origin, and the
                // result is read back from them. Only a result made purely of triangles is kept.
                _writer.EmitRocket3D(Vector3.Zero,0,0,false,RocketLegs(rocket),-1);
                if(_newBoxes.Count>0||_newTriangles.Count==0){_newBoxes.Clear();_newTriangles.Clear();_newMinifigures.Clear();continue;}
                // The triangles are not indexed: each rotated vertex gets its own index 0, 1, 2
                // and so on.
                List<Vertex> vertices=new(_newTriangles.Count);List<uint> indices=new(_newTriangles.Count);
                foreach(Vertex source in _newTriangles)
                {
                    Vertex v=source;v.Pos=Vector3.Transform(source.Pos,orientation);
                    vertices.Add(v);indices.Add((uint)indices.Count);
                }
                // Passing the old mesh lets RetainMesh keep its version when the rebuilt geometry
                // is identical. The key is unique per rocket index and viewer.
                _restingRockets[i]=entry=new RestingRocket{Position=position,Orientation=orientation,
                    Mesh=RetainMesh(entry?.Mesh,$"planet:rocket:{i}:{local}",position,vertices,indices),
                    Minifigures=_newMinifigures.ToArray()};
                _newBoxes.Clear();_newTriangles.Clear();_newMinifigures.Clear();
            }
            if(entry.Mesh==null)continue;
            keys.Add(entry.Mesh.Key);Send(entry.Mesh,viewer,updates);_restingRocketsNow.Add(i);
        }
    }

    /// <summary>
    /// Parts worlds use their own horizon path. Otherwise the proxy objects exist only when distant
    /// terrain is on and the eye maps into the original world on the body nearest to it.
    /// </summary>
    private void CaptureHorizonObjects(Simulation sim,PlanetaryRuntime runtime,Viewer viewer,int local,PlanetVector eye,
        int radius,BrowserDisplayPreferences display,List<BrowserPlanetaryMesh> updates,List<string> keys)
    {
        if(sim.Edition==WorldEdition.Parts)
        {
            CapturePartHorizon(sim,runtime,viewer,eye,radius,display,updates,keys);
            return;
        }
        if(!display.DistantTerrain||!runtime.Legacy.TryToOriginal(eye,out Vector3 originalEye,out SpaceBody body)
            ||body!=runtime.Universe.NearestBody(eye).Id)
            return;
        ProxyEntry proxy=viewer.Proxies??=new();
        Vector2 center=new(originalEye.X,originalEye.Z);
        // The proxy is rebuilt when it is missing, after world edits, after a radius or body
        // change, or once the centre drifts more than 90 units from the stored centre.
        if(proxy.Mesh==null||proxy.Revision!=sim.World.EditRevision||proxy.Radius!=radius||
           proxy.Body!=body||Vector2.DistanceSquared(proxy.Center,center)>90*90)
        {
            // The snapshot of edited tops is shared by all viewers and is retaken only when the
            // edit revision changes.
            if(_proxyTops==null||_proxyTopsRevision!=sim.World.EditRevision)
            {_proxyTops=sim.World.SnapshotEditedTops();_proxyTopsRevision=sim.World.EditRevision;}
            // The radius is in chunks and is converted to blocks plus 28. For example, radius 8
            // gives 156.
            MeshData mesh=new DistantTerrainMesh(_atlas).BuildProxiesOnly(sim.Gen,_proxyTops,
                center.X,center.Y,radius*16+28);
            PlanetVector source=runtime.Legacy.ToGlobal(body,new Vector3(center.X,0,center.Y));
            // Each vertex is mapped to global space, then made relative to the anchor at height 0
            // below the proxy centre.
            for(int i=0;i<mesh.Opaque.Count;i++)
            {
                Vertex v=mesh.Opaque[i];v.Pos=(runtime.Legacy.ToGlobal(body,v.Pos)-source).ToVector3();mesh.Opaque[i]=v;
            }
            proxy.Mesh=RetainMesh(proxy.Mesh,$"planet:{(int)body}:objects:{local}",source,
                mesh.Opaque,mesh.OpaqueIdx,false,true,true);
            // The stored centre is the one MeshCenter returns, and the 90-unit drift check
            // compares against that value, not the raw eye position.
            proxy.Center=DistantTerrainMesh.MeshCenter(center.X,center.Y);
            proxy.Revision=sim.World.EditRevision;proxy.Radius=radius;proxy.Body=body;
        }
        if(proxy.Mesh==null)return;
        keys.Add(proxy.Mesh.Key);Send(proxy.Mesh,viewer,updates);
    }
    /// <summary>
    /// Empty geometry yields null unless far is set. When the flags, anchor, vertices, indices and
    /// brick objects all match the previous mesh, that same object and version are returned.
    /// </summary>
    private BrowserPlanetaryMesh? RetainMesh(BrowserPlanetaryMesh? previous,string key,PlanetVector anchor,
        List<Vertex> vertices,List<uint> indices,bool blend=false,bool far=false,bool atmospheric=false,
        float[]? brickObjects=null)
    {
        if(indices.Count==0&&!far)return null;
        double[] a=Point(anchor);float[] v=BrowserVisualAssets.Flatten(vertices);uint[] i=indices.ToArray();
        if(previous!=null&&previous.Blend==blend&&previous.Far==far&&previous.Atmospheric==atmospheric&&
           a.AsSpan().SequenceEqual(previous.Anchor)&&v.AsSpan().SequenceEqual(previous.Vertices)&&
           i.AsSpan().SequenceEqual(previous.Indices)&&
           (brickObjects??[]).AsSpan().SequenceEqual(previous.BrickObjects??[]))return previous;
        return new BrowserPlanetaryMesh(key,NextVersion(),a,v,i,blend,far){Atmospheric=atmospheric,BrickObjects=brickObjects};
    }

    internal static CachedPlanetaryMesh? RetainNearMesh(
        CachedPlanetaryMesh? previous,
        string key,
        PlanetVector anchor,
        List<Vertex> vertices,
        List<uint> indices,
        out BrowserPlanetaryMesh? firstSend,
        bool blend = false,
        float[]? brickStuds = null,
        float[]? brickObjects = null,
        int groundStudStart = 0,
        int groundStudCount = 0)
    {
        // firstSend is set only when a new entry is created. It stays null when the result is
        // empty or the previous entry is reused.
        firstSend = null;
        if (indices.Count == 0 && (brickStuds == null || brickStuds.Length == 0) &&
            (brickObjects == null || brickObjects.Length == 0))
            return null;
        double[] anchorValues = Point(anchor);
        float[] vertexValues = BrowserVisualAssets.Flatten(vertices);
        uint[] indexValues = indices.ToArray();
        if (previous != null &&
            previous.Matches(anchorValues,vertexValues,indexValues,blend,brickStuds,brickObjects,groundStudStart,groundStudCount))
            return previous;
        long version = NextVersion();
        CachedPlanetaryMesh entry = new(key,version,anchorValues,vertexValues,indexValues,blend,brickStuds,brickObjects,
            groundStudStart,groundStudCount);
        // The cached entry and the first send share the same arrays.
        firstSend = new BrowserPlanetaryMesh(key,version,anchorValues,vertexValues,indexValues,blend,false)
        {
            BrickStuds = brickStuds,BrickObjects = brickObjects,GroundStudStart = groundStudStart,GroundStudCount = groundStudCount
        };
        return entry;
    }

    private BrowserPlanetaryCoverage? LegacyCoverage(Viewer viewer,PlanetaryRuntime runtime,int depth)
    {
        // Collects legacy chunks, marked by Y == int.MinValue, that are built (Version > 0) and
        // already received by this viewer.
        List<ChunkAddress> built=_coverageBuilt;built.Clear();
        foreach(ChunkAddress candidate in viewer.Candidates)
            if(candidate.Y==int.MinValue&&_chunks.TryGetValue(candidate,out ChunkEntry? entry)&&
               entry.Version>0&&Received(entry,viewer))built.Add(candidate);
        if(built.Count==0)return null;
        int minimumX=built[0].X,minimumZ=built[0].Z,maximumX=minimumX,maximumZ=minimumZ;
        foreach(ChunkAddress entry in built)
        {
            minimumX=Math.Min(minimumX,entry.X);minimumZ=Math.Min(minimumZ,entry.Z);
            maximumX=Math.Max(maximumX,entry.X);maximumZ=Math.Max(maximumZ,entry.Z);
        }
        // The bitmap is square, with its side equal to the larger extent. For example, X 3..5 and
        // Z 10..11 give width 3, and chunk (4,11) sets byte (11-10)*3+(4-3) = 4.
        int width=Math.Max(maximumX-minimumX,maximumZ-minimumZ)+1;
        byte[] bits=new byte[width*width];
        foreach(ChunkAddress entry in built)bits[(entry.Z-minimumZ)*width+entry.X-minimumX]=1;
        PlanetVector origin=runtime.Legacy.ToGlobal(built[0].Body,new(minimumX*16,0,minimumZ*16));
        return new(Point(origin),width,bits,1,depth);
    }
    private BrowserPlanetaryCoverage? NativeCoverage(Viewer viewer,PlanetaryRuntime runtime,PlanetVector point)
    {
        // Picks the dominant axis of the point: Y when |Y| is largest, otherwise X or Z. Coverage
        // columns run along that axis.
        int axis=Math.Abs(point.Y)>=Math.Abs(point.X)&&Math.Abs(point.Y)>=Math.Abs(point.Z)?1:
            Math.Abs(point.X)>=Math.Abs(point.Z)?0:2;
        List<(ChunkAddress Origin,ChunkAddress Physical)> physical=[];
        foreach(ChunkAddress candidate in viewer.Candidates)
        {
            if(candidate.Y!=int.MinValue){physical.Add((candidate,candidate));continue;}
            World legacy=runtime.Legacy.OriginalWorld;
            // A legacy candidate is expanded into every native chunk that its chart-mapped box,
            // from the ground up to world height, spans relative to the body centre. The upper
            // bounds are exclusive.
            if(!legacy.TryGetSurfaceChart(candidate.X*16,candidate.Z*16,out PlanetarySurfaceChart chart))continue;
            PlanetVector a=chart.ToGlobal(new(candidate.X*16,0,candidate.Z*16))-PlanetaryUniverse.Body(candidate.Body).Center;
            PlanetVector b=chart.ToGlobal(new(candidate.X*16+16,legacy.Height,candidate.Z*16+16))-PlanetaryUniverse.Body(candidate.Body).Center;
            for(int x=FloorChunk(Math.Min(a.X,b.X));x<FloorChunk(Math.Max(a.X,b.X));x++)
                for(int y=FloorChunk(Math.Min(a.Y,b.Y));y<FloorChunk(Math.Max(a.Y,b.Y));y++)
                    for(int z=FloorChunk(Math.Min(a.Z,b.Z));z<FloorChunk(Math.Max(a.Z,b.Z));z++)
                        physical.Add((candidate,new(candidate.Body,x,y,z)));
        }
        // Each physical chunk is projected to two in-plane coordinates plus a layer along the
        // axis, and takes its received flag from its originating candidate.
        return NativeCoverageColumns(PlanetaryUniverse.Body(viewer.Center.Body).Center,axis,physical.Select(p=>
            (axis==0?p.Physical.Y:p.Physical.X,axis==2?p.Physical.Y:p.Physical.Z,axis==0?p.Physical.X:axis==1?p.Physical.Y:p.Physical.Z,
             _chunks.TryGetValue(p.Origin,out ChunkEntry? entry)&&entry.Version>0&&Received(entry,viewer))));
    }
    internal static BrowserPlanetaryCoverage? NativeCoverageColumns(PlanetVector bodyCenter,int axis,
        IEnumerable<(int X,int Z,int Y,bool Received)> physical)
    {
        // A column counts only if every chunk in it was received. The layer range is then taken
        // from those columns.
        var columns=physical.GroupBy(c=>(c.X,c.Z)).Where(g=>g.All(c=>c.Received)).ToArray();if(columns.Length==0)return null;
        int minimumLayer=columns.SelectMany(g=>g).Min(c=>c.Y),maximumLayer=columns.SelectMany(g=>g).Max(c=>c.Y);
        long layerCount=(long)maximumLayer-minimumLayer+1;
        // Columns are kept only if they contain every layer from minimum to maximum. The count is
        // a long so that an extreme layer range cannot overflow.
        columns=columns.Where(g=>g.Select(c=>c.Y).Distinct().LongCount()==layerCount).ToArray();if(columns.Length==0)return null;
        int minimumX=columns.Min(g=>g.Key.X),minimumZ=columns.Min(g=>g.Key.Z),maximumX=columns.Max(g=>g.Key.X),maximumZ=columns.Max(g=>g.Key.Z);
        int width=Math.Max(maximumX-minimumX,maximumZ-minimumZ)+1;if(width>128)return null;
        byte[] bits=new byte[width*width];foreach(var column in columns)bits[(column.Key.Z-minimumZ)*width+column.Key.X-minimumX]=1;
        // This is the midpoint of the layer span in blocks. For example, layers 2..4 span 32..80
        // and give (2+4+1)*8 = 56. The thickness passed below, layerCount*8, is half the span: 24
        // for those three layers.
        double altitude=(minimumLayer+maximumLayer+1)*8;
        PlanetVector origin=bodyCenter+(axis==0?new PlanetVector(altitude,minimumX*16,minimumZ*16):
            axis==1?new PlanetVector(minimumX*16,altitude,minimumZ*16):new PlanetVector(minimumX*16,minimumZ*16,altitude));
        return new(Point(origin),width,bits,axis,(float)(layerCount*8));
    }
    /// <summary>Gives every capture a base of 384 patches, then hands out the rest of the total in order.</summary>
    internal static int[] AllocateFarPatchBudgets(int count)
    {
        // Accepts 1 to 16 captures. Whatever exceeds the base is granted in order, at most 1664
        // per capture. For example, if 2000 remains for 3 captures, the budgets are 2048, 720 and
        // 384. If nothing remains, every capture keeps the base.
        if(count is < 1 or > 16)throw new ArgumentOutOfRangeException(nameof(count));
        int[] budgets=new int[count];Array.Fill(budgets,384);
        int remaining=Math.Min(TotalFarPatchBudget,count*FarPatchBudget)-count*384;
        for(int i=0;i<count&&remaining>0;i++)
        {
            int grant=Math.Min(1664,remaining);
            budgets[i]+=grant;remaining-=grant;
        }
        return budgets;
    }
    private void FinishFarMesh(FarEntry far,PlanetBody body,int local,float[] packed,PlanetaryUniverse universe,
        int budget,PlanetVector cell,
        (long,long,long,int,int,int,int,(int,int)) groundKey,long presentationRevision,long now)
    {
        // A new mesh and version are created only when the packed quads differ from the current
        // ones.
        if(far.Mesh==null||!packed.AsSpan().SequenceEqual(far.Mesh.FarQuads))
            far.Mesh=new("planet:"+(int)body.Id+":far:"+local,NextVersion(),Point(body.Center),[],[],false,true)
            {FarQuads=packed};
        far.Revision=universe.SurfaceRevision;far.BuiltMillis=now;far.ViewCell=cell;far.Budget=budget;
        // Each patch occupies 15 floats in the packed array.
        LastFarPatches+=packed.Length/15;far.GroundPresentationRevision=presentationRevision;
        far.GroundView=groundKey;
    }

    /// <summary>
    /// The distance per-view owner may grow; other simultaneous viewers keep the normal allocation.
    /// </summary>
    internal static int FarPatchBudgetFor(
        int allocated,bool nearest,SpaceBody body,bool ownCity,bool builderOpen,bool groundEnabled,int preset) =>
        nearest&&body==SpaceBody.Earth&&ownCity&&(builderOpen||groundEnabled)
            ?groundEnabled&&preset==3?UltraOwnCityFarPatchBudget:OwnCityFarPatchBudget:allocated;
    /// <summary>
    /// Floors rather than truncating, so -1 maps to chunk -1 instead of 0.
    /// </summary>
    private static int FloorChunk(double value) => (int)Math.Floor(value/16);
    /// <summary>
    /// Squared distance from the chunk's centre to the eye; smaller values mean nearer chunks.
    /// </summary>
    private static double Priority(ChunkAddress c,PlanetVector eye)=>
        (new PlanetVector(c.X*16+8,c.Y*16+8,c.Z*16+8)-eye).LengthSquared;
}
