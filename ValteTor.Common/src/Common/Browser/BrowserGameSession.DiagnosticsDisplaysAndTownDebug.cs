/*
 * Gathers performance diagnostics, keeps per-display settings for local player slots 1 to 4, and
 * answers debug queries about the town and flight. Display state lives in _displayStates, and
 * properties such as _atlas resolve through _displayLocal, which WithBrowserDisplay switches for
 * the length of one action while pushing that slot's FOV, contrast, distant-terrain and minimap
 * zoom into the engine. Stream timings pair a BeginStreamDiagnostics snapshot with a later
 * FinishStreamDiagnostics call. Most debug methods emit pipe-separated rows, one per line, with
 * positions relative to the town origin and height 41, and several refuse to act in a shared room.
 */
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Numerics;
using System.Text;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
    /// <summary>
    /// The planetary capture is looked up by the slot's LightEffectsEnabled preference, and when
    /// none is stored its mesh figures report as zero. Gen1 and Gen2 collection counts are only
    /// read when GC.MaxGeneration reaches that generation, and are otherwise null. Advance and
    /// stream timings are session-wide, while UI, visual and capture timings come from per-slot
    /// arrays indexed by local.
    /// </summary>
    public BrowserPerformanceDiagnostics CapturePerformanceDiagnostics(int local=1){RequireEngine();var preferences=DisplayPreferences(local);_planetaryCaptures.TryGetValue(preferences.LightEffectsEnabled,out var capture);var managedCollections=ReadManagedCounter(()=>GC.MaxGeneration);return new BrowserPerformanceDiagnostics(
        _lastAdvanceMilliseconds,_lastCaptureMilliseconds[local],_lastAdvanceLoadMilliseconds,_lastCaptureLoadMilliseconds[local],capture?.LastNearMeshMilliseconds??0,capture?.LastFarMeshMilliseconds??0,
        capture?.LastBuiltChunks??0,capture?.LastPendingNearChunks??0,capture?.CachedNearBytes??0,capture?.CachedInactiveNearBytes??0,_engine.World.Chunks.Count(),_engine.World.TotalGeneratedColumns,_engine.Planetary?.Universe.Counters.Samples??0)
    {UiMilliseconds=_lastUiMilliseconds[local],LegacyVisualMilliseconds=_lastLegacyVisualMilliseconds[local],PlanetaryMilliseconds=_lastPlanetaryMilliseconds[local],
        StreamMilliseconds=_lastStreamMilliseconds,StreamColumnLoadMilliseconds=_lastStreamLoadMilliseconds,StreamGeneratedColumns=_lastStreamGeneratedColumns,StreamPlayerLoadMask=_engine.LocalWorldStreamPlayerLoadMask,
        TownBoxPagesMade=World.TownBoxPagesMade,TownBoxPagesHeld=_engine.World.TownBoxPagesHeld,ManagedMemoryBytes=ReadPositiveManagedCounter(()=>GC.GetTotalMemory(false)),
        TotalManagedAllocatedBytes=ReadPositiveManagedCounter(()=>GC.GetTotalAllocatedBytes(false)),ManagedMaxGeneration=managedCollections,Gen0Collections=ReadManagedCounter(()=>GC.CollectionCount(0)),
        Gen1Collections=managedCollections>=1?ReadManagedCounter(()=>GC.CollectionCount(1)):null,Gen2Collections=managedCollections>=2?ReadManagedCounter(()=>GC.CollectionCount(2)):null,
        GcHeapSizeBytes=ReadPositiveManagedCounter(()=>GC.GetGCMemoryInfo().HeapSizeBytes),GcFragmentedBytes=ReadPositiveManagedCounter(()=>GC.GetGCMemoryInfo().FragmentedBytes),
        GcCommittedBytes=ReadPositiveManagedCounter(()=>GC.GetGCMemoryInfo().TotalCommittedBytes)
    };}

    /// <summary>
    /// Returns null both when the read throws NotSupportedException and when the value is zero or
    /// negative, so a GC.GetTotalMemory result of 0 also reports as null.
    /// </summary>
    internal static long? ReadPositiveManagedCounter(Func<long> read)
        => ReadManagedCounter(read) is long value && value>0 ? value : null;
    /// <summary>
    /// Only NotSupportedException turns into null. Any other exception propagates to the caller.
    /// </summary>
    internal static T? ReadManagedCounter<T>(Func<T> read) where T:struct
    { try{return read();}catch(NotSupportedException){return null;} }
    /// <summary>
    /// Records the engine reference together with the cumulative totals, so the finish step can
    /// tell whether the engine was swapped in between.
    /// </summary>
    StreamDiagnosticStart BeginStreamDiagnostics()
        =>new(_engine,_engine.TotalLocalWorldStreamMilliseconds,_engine.TotalLocalWorldStreamColumnLoadMilliseconds,_engine.TotalLocalWorldStreamGeneratedColumns);
    void FinishStreamDiagnostics(StreamDiagnosticStart before)
    {
        // When the engine was replaced, the totals belong to a different engine and all three
        // deltas report zero. Math.Max keeps a shrinking total from giving a negative value, e.g.
        // 120 ms before and 135 ms now gives 15.
        var sameEditionWorld=ReferenceEquals(before.Engine,_engine);
        _lastStreamMilliseconds=sameEditionWorld?Math.Max(0,_engine.TotalLocalWorldStreamMilliseconds-before.Milliseconds):0;
        _lastStreamLoadMilliseconds=sameEditionWorld?Math.Max(0,_engine.TotalLocalWorldStreamColumnLoadMilliseconds-before.LoadMilliseconds):0;
        _lastStreamGeneratedColumns=sameEditionWorld?Math.Max(0,_engine.TotalLocalWorldStreamGeneratedColumns-before.GeneratedColumns):0;
    }
    /// <summary>
    /// Elapsed time is stored against the slot that was captured.
    /// </summary>
    BrowserUi CaptureTimedUi(int local){var start=Stopwatch.GetTimestamp();var result=CaptureUi(local);_lastUiMilliseconds[local]=ElapsedMilliseconds(start);return result;}
    BrowserGameVisuals CaptureTimedLegacyVisuals(int local)
    {
        // The engine is read once so the whole capture works against a single instance.
        var start=Stopwatch.GetTimestamp();var engine=_engine;
        // The visual capture is created lazily through _visualCapture, which resolves against
        // _displayLocal rather than the local argument. The radius is interest radius times 16
        // plus 28, so a radius of 8 gives 156. The first two flags are true only without a
        // planetary system, and the third only with one.
        var visuals=(_visualCapture??=new BrowserVisualCapture(_atlas))
            .Capture(engine,BrowserInterestRadius()*16+28,local,float.NaN,engine.Planetary==null,engine.Planetary==null,engine.Planetary!=null);
        _lastLegacyVisualMilliseconds[local]=ElapsedMilliseconds(start);return visuals;
    }
    /// <summary>
    /// Slots outside 1..4 throw. A missing state is created on first use with the engine's edition,
    /// or Classic when there is no engine yet.
    /// </summary>
    DisplayState DisplayFor(int local){if(local is<1 or>4)throw new ArgumentOutOfRangeException(nameof(local));
        if(!_displayStates.TryGetValue(local,out var state))_displayStates.Add(local,state=new DisplayState(_engine?.Edition??WorldEdition.Classic));return state;}
    /// <summary>
    /// This property and the three below it read the state of _displayLocal, so their values depend
    /// on which slot WithBrowserDisplay has selected.
    /// </summary>
    TextureAtlas _atlas
    {get=>DisplayFor(_displayLocal).Atlas;}
    BrowserAssets? _assets
    {get=>DisplayFor(_displayLocal).Assets;set
    {DisplayFor(_displayLocal).Assets=value;}}
    BrowserVisualCapture? _visualCapture
    {get=>DisplayFor(_displayLocal).VisualCapture;set
    {DisplayFor(_displayLocal).VisualCapture=value;}}
    Dictionary<int,BrowserItemPreview> _itemPreviews
    {get=>DisplayFor(_displayLocal).Previews;}
    /// <summary>
    /// The atlas is rebuilt only when its edition differs, and it keeps the slot's texture quality.
    /// Assets, visual capture and item previews are dropped for every slot so that they rebuild
    /// lazily.
    /// </summary>
    void ResetEditionDisplayAssets(WorldEdition edition)
    {foreach(var state in _displayStates.Values)
    {
        if(state.Atlas.Edition!=edition)state.Atlas=new TextureAtlas(state.TextureQuality,edition);
        state.Assets=null;state.VisualCapture=null;state.Previews.Clear();
    }}
    /// <summary>
    /// Clears assets in every slot but leaves atlases and visual captures in place. It also
    /// releases the imported lookups held by BrickPartMeshBuilder.
    /// </summary>
    public void ReleaseLocalAssets()
    {foreach(var state in _displayStates.Values)state.Assets=null;BrickPartMeshBuilder.ReleaseImportedLookups();}
    /// <summary>
    /// Builds a new preferences record from the slot's current fields, so later changes to the
    /// state do not alter a record already returned.
    /// </summary>
    internal BrowserDisplayPreferences DisplayPreferences(int local)
    {
        var state=DisplayFor(local);return new(state.ViewDistance,state.Sensitivity,state.FovDeg,state.UiScalePct,state.RenderScalePct,state.TextureQuality,
            state.GraphicsPreset,state.AutoViewDistance,state.HighContrastUi,state.LightEffectsEnabled,state.DistantTerrain,state.BloomEnabled,state.SoftEdgesEnabled,
            state.WaterEffectsEnabled,state.ColorGradingEnabled,state.FrameLimit,state.BloomResolutionPct,state.DepthOfFieldEnabled);
    }
    /// <summary>
    /// Runs action as if slot local were the active display. FOV is stored in degrees and converted
    /// to radians, e.g. 90 becomes about 1.571.
    /// </summary>
    T WithBrowserDisplay<T>(int local,Func<T> action)
    {
        var oldLocal=_displayLocal;_displayLocal=local;var state=DisplayFor(local);var engine=_engine;
        var oldFov=engine.BaseFovRad;var oldContrast=engine.HighContrastUi;var oldDistant=engine.DistantTerrain;var oldMapZoom=engine.MinimapZoomLevel;
        engine.BaseFovRad=state.FovDeg*MathF.PI/180f;engine.HighContrastUi=state.HighContrastUi;engine.DistantTerrain=state.DistantTerrain;engine.MinimapZoomLevel=state.MapZoom;
        // Slot 1 keeps its camera untouched. For slots 2 to 4 the camera gets the new FOV and is
        // written back to the main Camera when that slot owns the UI, or else to Camera2, Camera3
        // or Camera4. These camera writes are not undone in the finally block.
        if(local>1)
        {
            var camera=engine.LocalCamera(local);camera.FovY=engine.BaseFovRad;
            if(engine.CurrentLocalUiSlot==local)engine.Camera=camera;
            else switch(local)
            {case 2:engine.Camera2=camera;break;case 3:engine.Camera3=camera;break;case 4:engine.Camera4=camera;break;}
        }
        // _displayLocal is always restored. The engine settings are restored only if the engine
        // was not replaced during action, so a new engine never receives the old engine's values.
        try{return action();}finally{_displayLocal=oldLocal;if(ReferenceEquals(engine,_engine))
        {engine.BaseFovRad=oldFov;engine.HighContrastUi=oldContrast;engine.DistantTerrain=oldDistant;engine.MinimapZoomLevel=oldMapZoom;}}
    }
    /// <summary>
    /// ChunkMesher's flags are static, so the gate serialises meshing. The per-slot light and
    /// Christmas flags are set for a single Build call and restored in finally even when Build
    /// throws.
    /// </summary>
    MeshData BuildBrowserChunkMesh(Chunk chunk){lock(BrowserMesherGate){var oldLight=ChunkMesher.LightEffectsEnabled;var oldChristmas=ChunkMesher.ChristmasDecorations;
        try{var state=DisplayFor(_displayLocal);ChunkMesher.LightEffectsEnabled=state.LightEffectsEnabled;ChunkMesher.ChristmasDecorations=state.ChristmasDecor;return ChunkMesher.Build(_engine.World,chunk,_atlas);}
        finally{ChunkMesher.LightEffectsEnabled=oldLight;ChunkMesher.ChristmasDecorations=oldChristmas;}}}
    /// <summary>
    /// The boost is the height above ground minus 16, divided by 24 and clamped to 0..3. At 64
    /// above ground this gives (64-16)/24 = 2. The total is clamped to 3..31, so a view distance of
    /// 30 with a boost of 3 yields 31.
    /// </summary>
    int BrowserInterestRadius(){var p=_engine.Player.Position;var ground=_engine.Gen.GroundAt((int)p.X,(int)p.Z);
        var boost=(int)MathF.Max(0,MathF.Min(3,(p.Y-ground-16)/24));return Math.Clamp(DisplayFor(_displayLocal).ViewDistance+boost,3,31);}
    /// <summary>
    /// Uses the largest view distance among active local players, or _renderRadius when no slot is
    /// active.
    /// </summary>
    void ApplyBrowserWorldView()
    {
        var distance=_displayStates.Where(p=>_engine.IsLocalPlayerActive(p.Key)).Select(p=>p.Value.ViewDistance)
            .DefaultIfEmpty(_renderRadius).Max();
        _engine.SetViewDistance(distance);
    }
    /// <summary>
    /// Each row holds the model, lift index, start position relative to the town origin and height
    /// 41, end X and Z, stop count, and the first element of the lift state.
    /// </summary>
    public string DebugTownLifts()
    {
        RequireEngine();var world=_engine.World;var lines=new StringBuilder();var culture=System.Globalization.CultureInfo.InvariantCulture;
        for(int i=0;i<world.RealTownLiftCount;i++)
        {
            var (building,start,end,stops)=world.RealTownLiftAt(i);
            lines.Append(BrickRealTownPlan.Buildings[building].Model).Append('|').Append(i).Append('|')
                .Append(string.Join('|',new[]{start.X-BrickRealTownPlan.OriginX,start.Y-41,start.Z-BrickRealTownPlan.OriginZ,end.X,end.Z}.Select(v=>v.ToString("0.###",culture))))
                .Append('|').Append(stops.Count)
                .Append('|').Append(_engine.World.RealTownLiftState(i).Item1).Append('\n');
        }
        return lines.ToString();
    }
    /// <summary>
    /// Changes yaw and pitch on a copy of the main camera, then assigns the copy back.
    /// </summary>
    public void DebugLook(float yaw,float pitch){RequireEngine();var c=_engine.Camera;c.Yaw=yaw;c.Pitch=pitch;_engine.Camera=c;}
    /// <summary>
    /// Returns an empty string in a shared room or when the engine declines. The model list splits
    /// on commas with empty entries dropped, a null list counts as empty, and trees is clamped to
    /// 0..32768. On success it returns built|planted.
    /// </summary>
    public string DebugFillOwnCity(string models,int trees)
    {RequireEngine();return SharedRoom||!_engine.DebugFillOwnCity((models??"").Split(',',StringSplitOptions.RemoveEmptyEntries),Math.Clamp(trees,0,32768),out var built,out var planted)?"":
        FormattableString.Invariant($"{built}|{planted}");}
    /// <summary>
    /// A shared room always returns false without calling the engine.
    /// </summary>
    public bool DebugCityView(float x,float z,float zoom,float yaw,float tilt)
    {RequireEngine();return !SharedRoom&&_engine.DebugCityView(x,z,zoom,yaw,tilt);}
    /// <summary>
    /// blocks is clamped to 1..16 and blockStuds to 40..400. Returns the four counts joined by
    /// pipes, or an empty string in a shared room or when the engine declines.
    /// </summary>
    public string DebugRoadGrid(int blocks,int blockStuds)
    {RequireEngine();return SharedRoom||!_engine.DebugRoadGrid(Math.Clamp(blocks,1,16),Math.Clamp(blockStuds,40,400),out var wires,out var plans,out var bands,out var islands)?"":
        FormattableString.Invariant($"{wires}|{plans}|{bands}|{islands}");}
    /// <summary>
    /// Times a freshly built landscape with the world's seed, template and height, so the cost of
    /// the world's own cached landscape is not measured. The result is a JSON object.
    /// </summary>
    public string DebugLandscapeCost()
    {
        static double Ms(long from)=>(Stopwatch.GetTimestamp()-from)*1000.0/Stopwatch.Frequency;
        RequireEngine();var built=_engine.World.Landscape;var parts=_engine.World.PartsTerrainSource;
        // Without a built landscape or a parts source there is nothing to measure, so the result
        // is an empty string.
        if(built==null||parts==null)return"";
        // The build time includes the first cell lookup at 8192,8192.
        var sw=Stopwatch.GetTimestamp();var fresh=new CityLandscape(_engine.World.Seed,built.Template,_engine.World.Height);long sum=fresh.Cell(8192,8192).Height;var build=Ms(sw);
        // Samples 16384 points inside 7192..9191 on both axes, e.g. i=1 gives (7253,7289) and i=40
        // gives (7632,9072). The next pass repeats the same points, so the first timing counts as
        // cold and the second as warm.
        sw=Stopwatch.GetTimestamp();for(int i=0;i<16384;i++)sum+=fresh.Cell(7192+i*61%2000,7192+i*97%2000).Height;var cold=Ms(sw);
        sw=Stopwatch.GetTimestamp();for(int i=0;i<16384;i++)sum+=fresh.Cell(7192+i*61%2000,7192+i*97%2000).Height;var warm=Ms(sw);
        // The steps of 8 from 480 to 536 give 8 by 8 = 64 chunk generations, and chunkUs is the
        // total time divided by chunkCount.
        sw=Stopwatch.GetTimestamp();int pieces=0,chunkCount=0;for(int x=480;x<544;x+=8)for(int z=480;z<544;z+=8){pieces+=parts.Generate(x,z).Count;chunkCount++;}
        var chunk=Ms(sw);
        sw=Stopwatch.GetTimestamp();var texture=fresh.Print(3000);var print=Ms(sw);
        // Scans every sixth cell over 7168..9215 and keeps the tallest height among cells whose
        // water does not rise above the ground.
        int highest=0;for(int z=7168;z<9216;z+=6)for(int x=7168;x<9216;x+=6)
        {var cell=fresh.Cell(x,z);if(cell.Water<=cell.Height)highest=Math.Max(highest,cell.Height);}
        // Falls and trees are the array lengths divided by 7 and by 4. warmNsPerCell converts the
        // warm pass from milliseconds to nanoseconds per lookup. sum is printed so the lookups'
        // results are actually used.
        return FormattableString.Invariant($"{{\"template\":\"{CityLandscape.TemplateName(built.Template)}\",\"highest\":{highest},\"falls\":{fresh.Waterfalls().Length/7},\"trees\":{fresh.StandingForest().Length/4},\"buildMs\":{build:F2},\"coldMsPer16384\":{cold:F2},\"warmNsPerCell\":{warm*1_000_000/16384.0:F1},\"chunkUs\":{chunk*1000/chunkCount:F0},\"partsPerChunk\":{pieces/chunkCount},\"bakedCells\":{fresh.OrganicBakedCells},\"printMs\":{print:F1},\"print\":\"{texture}\",\"sum\":{sum}}}");
    }
    /// <summary>
    /// Returns false for non-finite coordinates, or when slot 1 is still on a ride or in a vehicle
    /// after trying to leave it. With town set, feet are relative to the origin and height 41, the
    /// inverse of the debug rows. It then respawns without flying, syncs planetary state and loads
    /// a 64-unit square around the feet.
    /// </summary>
    public bool DebugTeleport(Vector3 feet,bool town)
    {
        RequireEngine();var e=_engine;
        if(!float.IsFinite(feet.X)||!float.IsFinite(feet.Y)||!float.IsFinite(feet.Z))return false;
        if(e.OnTownRide)e.World.LeaveRealTownRide(1,out _);
        if(e.InTownVehicle)e.World.LeaveRealTownVehicle(1,new(0.3f,1.8f,0.3f),out _,out _);
        if(e.OnTownRide||e.InTownVehicle)return false;
        if(town)feet+=new Vector3(BrickRealTownPlan.OriginX,41,BrickRealTownPlan.OriginZ);
        e.Player.ClearSeatedPose();e.Player.Spawn(feet);e.Player.Flying=false;
        e.Planetary?.AdoptCompatibilityAction(1);e.Planetary?.SyncCompatibility(1);
        e.World.EnsureArea((int)feet.X-32,(int)feet.Z-32,(int)feet.X+32,(int)feet.Z+32);
        return true;
    }
    /// <summary>
    /// Needs a planetary system, a mounted actor 1 and finite inputs. The ship is placed
    /// height+1.05 above the Moon landing site, or above the surface point on the unit Y axis when
    /// there is none, moving straight down at speed. It returns whether Restore accepted the
    /// snapshot.
    /// </summary>
    public bool DebugRocketOverMoon(float height,float speed)
    {
        RequireEngine();var flight=_engine.Planetary;
        if(flight==null||!flight.Actor(1).Mounted||!float.IsFinite(height)||!float.IsFinite(speed))return false;
        var ship=flight.ShipForActor(1);
        var site=flight.TryLandingSite(SpaceBody.Moon,out var at)?at:flight.Universe.SurfacePoint(SpaceBody.Moon,PlanetVector.UnitY);
        var up=PlanetaryUniverse.Body(SpaceBody.Moon).Up(site);
        var snapshot=ship.Snapshot with{Position=site+up*(height+1.05),
        Velocity=-up*(double)speed,Orientation=ContinuousPlanetaryFlight.Upright(up),Landed=false};
        var restored=ship.Restore(snapshot);flight.SyncCompatibility(1);return restored;
    }
    public string DebugTownPeople()
    {
        // Turns pipes into slashes and newlines into spaces so free text cannot break the row
        // format.
        static string Clean(string? text)=>(text??"").Replace('|','/').Replace('\n',' ');
        RequireEngine();var world=_engine.World;var lines=new System.Text.StringBuilder();
        var culture=System.Globalization.CultureInfo.InvariantCulture;
        void Row(string kind,int building,int figure,string name,string doing,string destination,
            Vector3 at,Vector3 goal)
        {lines.Append(kind).Append('|').Append(building).Append('|').Append(figure).Append('|').Append(Clean(name))
            .Append('|').Append(Clean(doing)).Append('|').Append(Clean(destination));
            foreach(var p in new[]{at,goal})lines.Append('|').Append((p.X-BrickRealTownPlan.OriginX).ToString("0.###",culture))
                .Append('|').Append((p.Y-41).ToString("0.###",culture)).Append('|').Append((p.Z-BrickRealTownPlan.OriginZ).ToString("0.###",culture));
            lines.Append('\n');}
        // Authored actors are listed only when they are not culled and report a purpose. Their
        // index goes in the building column and -1 in the figure column.
        for(int i=0;i<world.TownLifeActorCount;i++)
        {
            var (definition,position,culled,_)=world.TownLifeActorState(i);
            if(!culled && world.TryGetTownLifePurpose(i,out var purpose))
                Row("authored",i,-1,definition.Name,purpose.Doing,purpose.Destination,position,purpose.Point);
        }
        // Set residents are listed per building whose model has a resident list, with the building
        // and resident index as identity.
        var resident=World.RealTownModelResidents;
        if(resident!=null)for(int building=0;building<BrickRealTownPlan.Buildings.Length;building++)
            if(resident.TryGetValue(BrickRealTownPlan.Buildings[building].Model,out var residents))
                for(int i=0;i<residents.Length;i++)
                    if(world.TryGetTownResidentPurpose(building,i,out var purpose))
                        Row("set",building,i,purpose.Name,purpose.Doing,purpose.Destination,
                            purpose.Position,purpose.DestinationPosition);
        return lines.ToString();
    }
    public string DebugTownStories()
    {
        RequireEngine();var routines=new List<TownStoryRoutineState>();_engine.World.CaptureTownStoryRoutines(routines);
        var lines=new System.Text.StringBuilder();var culture=System.Globalization.CultureInfo.InvariantCulture;
        // Each row shows the step as 1-based over the step count, e.g. 2/5, and flags as 1 or 0,
        // then the position relative to the town origin and the story title.
        foreach(var routine in routines)
        {
            var story=BrickRealTownPlan.MiniStories[routine.Story];
            lines.Append(story.Id).Append('|').Append(routine.Identity.Building).Append('|')
                .Append(routine.Identity.Torso).Append('|').Append(routine.Name.Replace('|','/'))
                .Append('|').Append(routine.Step+1).Append('/').Append(story.Steps.Length)
                .Append('|').Append(routine.Cycle).Append('|').Append(routine.Stage).Append('|')
                .Append(routine.Action).Append('|').Append(routine.Near?1:0).Append('|')
                .Append(routine.PhysicalReady?1:0).Append('|').Append(routine.Blocked?1:0).Append('|')
                .Append(routine.Visible?1:0);
            foreach(var value in new[]{routine.Position.X-BrickRealTownPlan.OriginX,routine.Position.Y-41,
                routine.Position.Z-BrickRealTownPlan.OriginZ})lines.Append('|').Append(value.ToString("0.###",culture));
            lines.Append('|').Append(story.Title).Append('\n');
        }
        return lines.ToString();
    }
    public string DebugTownSpots()
    {
        RequireEngine();var spots=_engine.World.RealTownSpots;var lines=new System.Text.StringBuilder();
        var culture=System.Globalization.CultureInfo.InvariantCulture;
        foreach(var spot in spots)
        {
            // The spot is copied because TownSpotStand takes a ref, and a foreach variable cannot
            // be passed by ref. The row pairs the stand's X and Z with the spot's own height,
            // followed by the spot's X and Z.
            var item=spot;var stand=World.TownSpotStand(ref item);
            lines.Append(item.Kind).Append('|').Append(item.Text).Append('|').Append((stand.X-BrickRealTownPlan.OriginX).ToString("0.##",culture)).Append('|')
                .Append((item.At.Y-41).ToString("0.##",culture)).Append('|').Append((stand.Z-BrickRealTownPlan.OriginZ).ToString("0.##",culture))
                .Append('|').Append((item.At.X-BrickRealTownPlan.OriginX).ToString("0.##",culture)).Append('|')
                .Append((item.At.Z-BrickRealTownPlan.OriginZ).ToString("0.##",culture)).Append('\n');
        }
        return lines.ToString();
    }
    public string DebugTownRides()
    {
        RequireEngine();var ok=World.RealTownModelRides;var lines=new StringBuilder();
        if(ok==null)return"";
        var culture=System.Globalization.CultureInfo.InvariantCulture;
        // Keys are sorted ordinally so the output order stays stable. Only rides the world can
        // resolve produce a row.
        foreach(var step in ok.Keys.OrderBy(m=>m,StringComparer.Ordinal))
        {
            if(_engine.World.TryGetRealTownRide(step,out var mount,out var point,out _))
                lines.Append(step).Append('|').Append(mount).Append('|').Append((point.X-BrickRealTownPlan.OriginX).ToString("0.##",culture)).Append('|')
                    .Append((point.Y-41).ToString("0.##",culture)).Append('|').Append((point.Z-BrickRealTownPlan.OriginZ).ToString("0.##",culture)).Append('\n');
        }
        return lines.ToString();
    }
    public string DebugTownVehicles()
    {
        RequireEngine();var all=World.RealTownModelVehicles;var plan=BrickRealTownPlan.Buildings;var lines=new StringBuilder();
        if(all==null)return"";
        var culture=System.Globalization.CultureInfo.InvariantCulture;
        var cars=_engine.World.RealTownCars;
        for(int building=0;building<plan.Length;building++)if(all.TryGetValue(plan[building].Model,out var vehicles))for(int i=0;i<vehicles.Length;i++)
        {var v=vehicles[i];if(v.Kind==6)continue;
            var p=BrickPartPlacement.Rotate(v.Centre,plan[building].QuarterTurns)+BrickRealTownPlan.WorldPosition(plan[building]);
            foreach(var car in cars)if(car.Building==building&&car.Vehicle==i){p=car.Position;break;}
            lines.Append(plan[building].Model).Append('|').Append(i).Append('|').Append(v.Kind).Append('|')
                .Append(v.Parked?1:0).Append('|')
                .Append((p.X-BrickRealTownPlan.OriginX).ToString("0.##",culture)).Append('|').Append((p.Y-41).ToString("0.##",culture))
                .Append('|').Append((p.Z-BrickRealTownPlan.OriginZ).ToString("0.##",culture))
                .Append('|');
            lines.Append(v.Size.X.ToString("0.##",culture)).Append('|').Append(v.Size.Z.ToString("0.##",culture)).Append('\n');
        }
        return lines.ToString();
    }
}
