/*
 * Builds, animates and draws instanced cinematic actors, adds circuit devices to the shared scene
 * with per-frame counters, loads and draws a soft cloud layer from a binary field, and exposes
 * skirt and frame statistics. Cinematic work runs in three steps. Prepare packs prototype geometry
 * into batches once. Update fills the instance buffer every frame and writes each batch's
 * DrawStart and DrawCount. Draw reads those values, so Prepare must precede Update and Update must
 * precede Draw. Cloud resources load lazily on first draw, and the world pipeline state is
 * restored after every cloud draw attempt, whether it succeeds or fails.
 */
namespace ValteTor.Render;
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Numerics;using Vortice.Direct3D;using Vortice.Direct3D11;using Vortice.DXGI;using ValteTor.Core;
public sealed partial class WorldRenderer{
 /// <summary>
 /// Returns at once if already prepared or if there are no models. A failure inside the try
 /// disposes whatever buffers were created and rethrows.
 /// </summary>
 void PrepareNativeCinematicActors(){if(_cinematicPrepared||_cinematicModels.Length==0)return;var pack=RealTownPack.Shared;
  var ov=new List<Vertex>();var oi=new List<uint>();var on=new List<Vector3>();
  var bv=new List<Vertex>();var bi=new List<uint>();var bn=new List<Vector3>();
  var slots=new List<CinematicSlot>();var batches=new List<TownBatch>();
  // Parts from all models are grouped by part id and a blend flag (top colour byte equal to 3).
  // Each group's prototype geometry is appended once, and each occurrence gets a slot carrying its
  // model index, part index, transform and swatch. The budget is checked after each group: more
  // than 1,000,000 combined vertices or 3,000,000 combined indices aborts before any GPU buffer
  // exists.
  foreach(var g in _cinematicModels.SelectMany((m,i)=>m.Parts.Select((p,k)=>(ModelIndex:i,Part:p,K:k))).GroupBy(p=>(p.Part.Part,Blend:p.Part.Colour>>24==3))){var batch=new TownBatch{Part=g.Key.Part,BaseVertex=ov.Count,StartIndex=oi.Count,BlendBaseVertex=bv.Count,BlendStartIndex=bi.Count,StartInstance=slots.Count};AppendTownPrototype(pack.Parts[g.Key.Part],g.Key.Blend,ov,oi,bv,bi,on,bn,out var bodyIndexCount,null);batch.BodyIndexCount=bodyIndexCount;batch.IndexCount=oi.Count-batch.StartIndex;batch.BlendIndexCount=bi.Count-batch.BlendStartIndex;foreach(var (model,part,k) in g)slots.Add(new(model,k,part.Transform,TownSwatch(part.Colour)));batch.Count=slots.Count-batch.StartInstance;batches.Add(batch);if(ov.Count+bv.Count>1_000_000||oi.Count+bi.Count>3_000_000)throw new InvalidOperationException("Cinematic prototype geometry budget exceeded.");}
  try{
   // A normal is a Vector3, so the stride is 12 bytes (three floats).
   if(ov.Count>0){_cinematicVertices=Vb(ov.ToArray(),ov.Count*Vertex.Stride);_cinematicIndices=Ib(oi.ToArray());_cinematicNormals=Vb(on.ToArray(),on.Count*12);}
   if(bv.Count>0){_cinematicBlendVertices=Vb(bv.ToArray(),bv.Count*Vertex.Stride);_cinematicBlendIndices=Ib(bi.ToArray());_cinematicBlendNormals=Vb(bn.ToArray(),bn.Count*12);}
   // The dynamic instance buffer is 2,097,152 bytes and is rewritten each frame.
   // _cinematicPrepared is set last, so it stays false if any earlier creation throws.
   _cinematicBuffer=_gd.Device.CreateBuffer(new BufferDescription(2_097_152u,BindFlags.VertexBuffer,ResourceUsage.Dynamic,CpuAccessFlags.Write));_cinematicSlots=slots.ToArray();_cinematicBatches=batches.ToArray();_cinematicInstances=new TownInstance[NativeCinematicMaximumParts];_cinematicPrepared=true;
  }catch{DisposeNativeCinematicActors();throw;}}
 /// <summary>
 /// Counters are reset before the prepared check. When nothing is prepared, the statistics still
 /// report the actor count with zero parts and triangles.
 /// </summary>
 void UpdateNativeCinematicActors(Simulation sim,int localViewer=1){LastNativeCinematicActors=_cinematicActors.Length;LastNativeCinematicParts=0;LastNativeCinematicTriangles=0;if(!_cinematicPrepared)return;
  var transforms=new Matrix4x4[_cinematicActors.Length];var poses=new NativeCinematicAnimation.Pose[_cinematicActors.Length];var terrain=sim.Planetary.Legacy;
  // The actor position is offset by the town plan origin and a height of 41 into legacy
  // coordinates, converted to global space, then made relative to _townAnchor.
  for(int i=0;i<transforms.Length;i++){var actor=_cinematicActors[i];var legacy=actor.Position+new Vector3(BrickRealTownPlan.OriginX,41f,BrickRealTownPlan.OriginZ);
   // With System.Numerics row vectors, the actor is scaled first, then rotated about Y, then
   // translated.
   transforms[i]=Matrix4x4.CreateScale(actor.Scale)*Matrix4x4.CreateRotationY(actor.Yaw)*Matrix4x4.CreateTranslation(terrain.ToGlobal(SpaceBody.Earth,legacy).RelativeTo(_townAnchor));
   // Time comes from NativeCinematicSeconds if finite, else NativeAnimationSeconds if finite, else
   // the look clock. It is the same value for every actor in the frame.
   var seconds=double.IsFinite(NativeCinematicSeconds)?NativeCinematicSeconds:double.IsFinite(NativeAnimationSeconds)?NativeAnimationSeconds:_nativeLookClock.Elapsed.TotalSeconds;
   poses[i]=NativeCinematicAnimation.Sample(_cinematicModels[actor.Model],actor,(float)seconds);}
  // cleared is indexed by actor and may be null, meaning no actor is hidden. byModel maps each
  // model to the indices of the actors using it; models with no actors stay null and are skipped.
  var cleared=ClearedByCamera(sim,localViewer,0.9f);var byModel=new List<int>[_cinematicModels.Length];
  for(int i=0;i<_cinematicActors.Length;i++)(byModel[_cinematicActors[i].Model]??=new()).Add(i);
  // The running joint signature is seeded with the 32-bit FNV offset basis.
  int count=0;uint signature=0x811c9dc5;
  // Taking the batch by ref makes the DrawStart and DrawCount writes land in the stored array
  // element that Draw reads later.
  for(int b=0;b<_cinematicBatches.Length;b++){ref var batch=ref _cinematicBatches[b];batch.DrawStart=count;
   // Instances are written in batch, then slot, then actor order, so each batch's instances are
   // contiguous from DrawStart. The final transform is the animated part-local matrix followed by
   // the actor's world matrix.
   for(int s=batch.StartInstance;s<batch.StartInstance+batch.Count;s++){var slot=_cinematicSlots[s];var actors=byModel[slot.Model];if(actors is null)continue;var model=_cinematicModels[slot.Model];foreach(var i in actors){if(cleared!=null&&cleared[i])continue;var local=NativeCinematicAnimation.Transform(model,slot.PartIndex,_cinematicActors[i],poses[i]);_cinematicInstances[count++]=TownInstance.From(local*transforms[i],slot.Swatch,1f,0f);signature=NativeCinematicAnimation.Signature(signature,local);}}
   // Example: 36 opaque indices plus 0 blend indices give 12 triangles per instance, so 4 drawn
   // instances add 48. The 3L divisor keeps the sum in long.
   batch.DrawCount=count-batch.DrawStart;LastNativeCinematicTriangles+=(batch.IndexCount+batch.BlendIndexCount)/3L*batch.DrawCount;}
  // The limit is checked after instances are filled but before upload, so an over-budget frame
  // uploads nothing.
  if(LastNativeCinematicTriangles>NativeCinematicMaximumTriangles)throw new InvalidOperationException("Cinematic frame triangle budget exceeded.");
  LastNativeCinematicParts=count;LastNativeCinematicJointSignature=signature;UploadTownInstances(_cinematicBuffer,_cinematicInstances,count);}
 /// <summary>
 /// Skips the draw when no parts were produced this frame or when the requested pass (opaque or
 /// blend) has no geometry.
 /// </summary>
 void DrawNativeCinematicActors(bool blend){if(LastNativeCinematicParts==0||(blend?_cinematicBlendVertices:_cinematicVertices)==null)return;
  // Slot 0 holds prototype vertices, slot 1 holds per-instance data from the dynamic buffer, and
  // slot 2 holds normals, with the index buffer matching the pass.
  var d=_gd.Ctx;d.IASetVertexBuffer(0,blend?_cinematicBlendVertices:_cinematicVertices,Vertex.Stride);d.IASetVertexBuffer(1,_cinematicBuffer,TownInstance.Stride);d.IASetVertexBuffer(2,blend?_cinematicBlendNormals:_cinematicNormals,12);d.IASetIndexBuffer(blend?_cinematicBlendIndices:_cinematicIndices,Format.R32_UInt,0);
  // Both passes share DrawStart and DrawCount, so the same instances draw with opaque or blend
  // indices.
  foreach(var b in _cinematicBatches)TownDraw(blend?b.BlendIndexCount:b.IndexCount,b.DrawCount,blend?b.BlendStartIndex:b.StartIndex,blend?b.BlendBaseVertex:b.BaseVertex,b.DrawStart,2);}
 /// <summary>
 /// Nulls every buffer and clears the actor, slot, batch and instance arrays so the next
 /// preparation starts from nothing. _cinematicModels is kept.
 /// </summary>
 void DisposeNativeCinematicActors(){_cinematicVertices?.Dispose();_cinematicIndices?.Dispose();_cinematicNormals?.Dispose();_cinematicBlendVertices?.Dispose();_cinematicBlendIndices?.Dispose();_cinematicBlendNormals?.Dispose();_cinematicBuffer?.Dispose();_cinematicVertices=_cinematicIndices=_cinematicNormals=_cinematicBlendVertices=_cinematicBlendIndices=_cinematicBlendNormals=_cinematicBuffer=null;_cinematicPrepared=false;_cinematicActors=Array.Empty<NativeCinematicActor>();_cinematicSlots=Array.Empty<CinematicSlot>();_cinematicBatches=Array.Empty<TownBatch>();_cinematicInstances=Array.Empty<TownInstance>();LastNativeCinematicActors=LastNativeCinematicParts=0;LastNativeCinematicTriangles=0;}

 public int LastCircuitDeviceCount{get;private set;}public int LastCircuitDeviceSharedVertexCount{get;private set;}public int LastCircuitDeviceEffectVertexCount{get;private set;}public int LastCircuitDeviceRocketVertexCount{get;private set;}public int LastFactoryDeviceCount{get;private set;}public int LastFactoryWorkingDeviceCount{get;private set;}public int LastFactoryDecorationVertexCount{get;private set;}public int LastFactoryFruitCarrierCount{get;private set;}public int LastTransportDeviceCount{get;private set;}public int LastTransportDecorationVertexCount{get;private set;}
 public IReadOnlyDictionary<CircuitDeviceKind,int> LastCircuitDeviceKinds=>_lastCircuitDeviceKinds;

 /// <summary>
 /// Converts a min/max corner pair into the centre and size that SharedScene.Box takes.
 /// </summary>
 void EmitCircuitDeviceBox(System.Numerics.Vector3 min,System.Numerics.Vector3 max,Tile tile,float localLight=0f)=>SharedScene.Box((min+max)*0.5f,max-min,tile,localLight:localLight);
 /// <summary>
 /// All counters and the kind histogram are reset at the start of each call, so they describe only
 /// this call's visible devices.
 /// </summary>
 void DrawCircuitDevices(Simulation sim,System.Numerics.Vector3 eye,System.Numerics.Vector3 forward,float far){LastCircuitDeviceSharedVertexCount=LastCircuitDeviceCount=LastCircuitDeviceRocketVertexCount=LastCircuitDeviceEffectVertexCount=LastFactoryWorkingDeviceCount=LastFactoryDecorationVertexCount=LastFactoryDeviceCount=LastFactoryFruitCarrierCount=LastTransportDecorationVertexCount=LastTransportDeviceCount=0;_lastCircuitDeviceKinds.Clear();
  foreach(var device in sim.CaptureCircuitDevices()){ if(!CircuitDeviceVisuals.IsVisible(device,eye,forward,far))continue;
   // Vertex counts are measured as the growth of _entScratch between a baseline and the current
   // count.
   int baseline=_entScratch.Count;foreach(var box in CircuitDevices.Geometry(device))EmitCircuitDeviceBox(box.Min,box.Max,box.Tile);LastCircuitDeviceSharedVertexCount+=_entScratch.Count-baseline;
   // Fruit mixers also get a support for each fruit that AppendFactoryProductSupport accepts, and
   // each accepted support counts as one carrier. The effect count covers decorations and supports
   // but not the body boxes.
   baseline=_entScratch.Count;_circuitDeviceDecorationScratch.Clear();CircuitDeviceVisuals.AppendDecorations(device,_circuitDeviceDecorationScratch);if(device.Kind==CircuitDeviceKind.FruitMixer)foreach(var fruit in sim.FruitViews)if(CircuitDeviceVisuals.AppendFactoryProductSupport(device,fruit,_circuitDeviceDecorationScratch))LastFactoryFruitCarrierCount++;foreach(var box in _circuitDeviceDecorationScratch)EmitCircuitDeviceBox(box.Min,box.Max,box.Tile,box.LocalLight);LastCircuitDeviceEffectVertexCount+=_entScratch.Count-baseline;
   // Factory and transport decoration counts reuse the decoration baseline, so they exclude body
   // geometry. A factory counts as working only when it is powered and not blocked.
   if(CircuitDevices.IsFactory(device.Kind)){LastFactoryDeviceCount++;LastFactoryDecorationVertexCount+=_entScratch.Count-baseline;if(device.Powered&&!device.Blocked)LastFactoryWorkingDeviceCount++;}
   switch(device.Kind){case CircuitDeviceKind.Conveyor:case CircuitDeviceKind.Elevator:case CircuitDeviceKind.MovingPlatform:LastTransportDeviceCount++;LastTransportDecorationVertexCount+=_entScratch.Count-baseline;break;}
   // Rotation is stored in quarter turns, so a rotation of 1 becomes π/2 radians. The rocket gets
   // its own baseline so its vertices are counted separately.
   if(device.Kind==CircuitDeviceKind.RocketPad){ baseline=_entScratch.Count;EmitRocket3D(CircuitDevices.RocketPosition(device),device.Rotation*MathF.PI/2,0,device.Phase==2);LastCircuitDeviceRocketVertexCount+=_entScratch.Count-baseline;}
   // TryGetValue leaves count at 0 for a kind not yet seen, so the first device of a kind stores
   // 1.
   LastCircuitDeviceCount++;_lastCircuitDeviceKinds.TryGetValue(device.Kind,out int count);_lastCircuitDeviceKinds[device.Kind]=count+1;
  }
 }
 /// <summary>
 /// The texture size estimate is side × side × 2 bytes for the top level, times 4/3 for the mip
 /// chain. Example: side 256 gives 131,072 × 4 / 3 = 174,762 bytes.
 /// </summary>
 public bool LastNativeSoftCloudActive{get;private set;}public int LastNativeCloudSteps{get;private set;}public int LastNativeCloudQuadsSkipped{get;private set;}public string NativeCloudError{get;private set;}public long NativeCloudTextureBytes=>_cloudTexture==null?0:(long)_cloudSide*_cloudSide*2*4/3;
 /// <summary>
 /// Loads once, guarded by _cloudPs. A file on disk is preferred over the embedded resource. The
 /// 32-byte header holds a 4-char tag, an int side, five floats and an int length. Side must be a
 /// power of two from 64 to 512, and the payload holds 2 bytes per texel. The 524,320-byte cap
 /// equals 32 + 512 × 512 × 2. Each float must be finite and in range, with the small scale no
 /// larger than the large one.
 /// </summary>
 void EnsureNativeClouds(){if(_cloudPs!=null)return;var path=Path.Combine(AppContext.BaseDirectory,"scenes","native-clouds.bin");using Stream input=File.Exists(path)?File.OpenRead(path):typeof(WorldRenderer).Assembly.GetManifestResourceStream("FunCraft.NativeClouds.bin")??throw new InvalidDataException("Native cloud data missing.");using var r=new BinaryReader(input);if(input.Length>524_320||new string(r.ReadChars(4))!="FNC1")throw new InvalidDataException("Native cloud data invalid.");int side=r.ReadInt32();float baseAltitude=r.ReadSingle(),thickness=r.ReadSingle(),wind=r.ReadSingle(),large=r.ReadSingle(),small=r.ReadSingle();int length=r.ReadInt32();if(side<64||side>512||(side&side-1)!=0||length!=side*side*2||input.Length!=32+length||!float.IsFinite(baseAltitude)||baseAltitude<100f||baseAltitude>2000f||!float.IsFinite(thickness)||thickness<10f||thickness>1000f||!float.IsFinite(wind)||MathF.Abs(wind)>50f||!float.IsFinite(large)||large<512f||large>32768f||!float.IsFinite(small)||small<128f||small>large)throw new InvalidDataException("Native cloud bounds invalid.");byte[] field=r.ReadBytes(length);
  // MipLevels 0 requests a full chain, and GenerateMips needs the RenderTarget bind flag. The byte
  // array is pinned while UpdateSubresource reads it, with a row pitch of side × 2. The 96-byte
  // constant buffer fits six float4 values. The cloud parameters are stored only after every
  // resource is created.
  try{_cloudPs=_gd.Device.CreatePixelShader(CompilePost(NativeShaderSources.Read("NativeClouds.hlsl"),"PS","ps_4_0"));_cloudTexture=_gd.Device.CreateTexture2D(new Texture2DDescription{Width=(uint)side,Height=(uint)side,MipLevels=0,ArraySize=1,Format=Format.R8G8_UNorm,SampleDescription=new(1,0),Usage=ResourceUsage.Default,BindFlags=BindFlags.ShaderResource|BindFlags.RenderTarget,MiscFlags=ResourceOptionFlags.GenerateMips});_cloudResource=_gd.Device.CreateShaderResourceView(_cloudTexture);var pin=System.Runtime.InteropServices.GCHandle.Alloc(field,System.Runtime.InteropServices.GCHandleType.Pinned);try{_gd.Ctx.UpdateSubresource(_cloudTexture,0,null,pin.AddrOfPinnedObject(),(uint)(side*2),0);}finally{pin.Free();}_gd.Ctx.GenerateMips(_cloudResource);_cloudSampler=_gd.Device.CreateSamplerState(new(){Filter=Filter.MinMagMipLinear,AddressU=TextureAddressMode.Wrap,AddressV=TextureAddressMode.Wrap,AddressW=TextureAddressMode.Wrap,ComparisonFunc=ComparisonFunction.Never,MinLOD=0,MaxLOD=float.MaxValue});_cloudBuffer=_gd.Device.CreateBuffer(new BufferDescription(96,BindFlags.ConstantBuffer,ResourceUsage.Default,CpuAccessFlags.None));_cloudSide=side;_cloudBase=baseAltitude;_cloudThickness=thickness;_cloudWind=wind;_cloudLarge=large;_cloudSmall=small;}catch{DisposeNativeClouds();throw;}}
 /// <summary>
 /// Mod wraps values into [0, large) even when negative. Example: with large 1024, -10 becomes (-10
 /// + 1024) % 1024 = 1014. The status reports the first failing condition, and this early return
 /// happens before the try, so no state is restored.
 /// </summary>
 unsafe void DrawNativeClouds(Simulation sim,ValteTor.Core.Camera camera,PlanetVector eye,bool shown,float day,float wet,int height){float Mod(float v)=>((v%_cloudLarge)+_cloudLarge)%_cloudLarge;LastNativeSoftCloudActive=false;LastNativeCloudSteps=LastNativeCloudQuadsSkipped=0;NativeCloudStatus=sim.Edition!=WorldEdition.Parts?"edition":!shown?"not-shown":_skyGradientVs==null?"gradient":!PlanetaryDrawClouds?"disabled":"preparing";if(NativeCloudStatus!="preparing")return;
  // The cloud frame projects unit X off the up vector, and the Z axis is the negated cross
  // product. Visibility is a smoothstep of day between 0.02 and 0.65; day 0.335 gives 0.5. Presets
  // at or below 0 use 2 steps, preset 1 uses 5, and higher presets use 8. Wetness lowers Eye.w
  // from 0.54 toward 0.24. The three-vertex draw uses no input layout. Errors are logged and
  // recorded rather than rethrown. The finally block restores world shaders, layout, atlas and
  // sampler in every case.
  Vector3 q=default;SpaceBody body=default;try{EnsureNativeClouds();if(!sim.Planetary.Legacy.TryToOriginal(eye,out q,out body)||body!=SpaceBody.Earth){NativeCloudStatus="legacy-or-body";return;}var up=Vector3.Normalize(new Vector3(_sunConstants.Up.X,_sunConstants.Up.Y,_sunConstants.Up.Z));var axisX=Vector3.Normalize(Vector3.UnitX-up*up.X);var axisZ=-Vector3.Normalize(Vector3.Cross(axisX,up));var sun=Vector3.Normalize(new Vector3(_sunConstants.Direction.X,_sunConstants.Direction.Y,_sunConstants.Direction.Z));var planet=PlanetaryUniverse.Body(SpaceBody.Earth);float altitude=(float)(((eye-planet.Center).Length)-planet.Radius),time=(float)(double.IsFinite(NativeAnimationSeconds)?NativeAnimationSeconds:_nativeLookClock.Elapsed.TotalSeconds),visible=Math.Clamp((day-0.02f)/0.63f,0,1);visible=visible*visible*(3-2*visible);int steps=sim.GraphicsPresetSel<=0?2:sim.GraphicsPresetSel==1?5:8;var constants=new CloudConstants{Eye=new(Mod(q.X-_cloudWind*time),Mod(-q.Z),altitude-_cloudBase,.54f-.3f*Math.Clamp(wet,0,1)),State=new(steps,1,2*MathF.Tan(camera.FovY*.5f)/Math.Max(1,height),visible),Pattern=new(_cloudThickness,_cloudLarge,_cloudSmall,_cloudSide),AxisX=new(axisX,0),AxisZ=new(axisZ,0),Sun=new(Vector3.Dot(sun,axisX),Vector3.Dot(sun,up),Vector3.Dot(sun,axisZ),0)};var d=_gd.Ctx;d.UpdateSubresource(_cloudBuffer,0,null,(nint)(&constants),default,default);d.IASetInputLayout(null);d.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);d.OMSetDepthStencilState(_gd.DepthOff);d.OMSetBlendState(_gd.BlendAlpha);d.VSSetShader(_skyGradientVs);d.PSSetShader(_cloudPs);d.PSSetConstantBuffer(3,_skyGradientConstants);d.PSSetConstantBuffer(5,_cloudBuffer);d.PSSetShaderResource(0,_cloudResource);d.PSSetSampler(0,_cloudSampler);d.Draw(3,0);LastNativeSoftCloudActive=true;LastNativeCloudSteps=steps;NativeCloudError=null;NativeCloudStatus="active";}catch(Exception error){NativeCloudStatus="shader-error";NativeCloudError=error.Message;Console.Error.WriteLine("Native cloud fallback: "+error.Message);}finally{_gd.Ctx.IASetInputLayout(_gd.WorldLayout);_gd.Ctx.VSSetShader(_gd.WorldVS);_gd.Ctx.PSSetShader(_gd.WorldPSOpaque);_gd.Ctx.PSSetShaderResource(0,_gd.AtlasSrv);_gd.Ctx.PSSetSampler(0,_gd.PointSampler);}}
 /// <summary>
 /// Reads the atlas texel at the tile's UV centre, 4 bytes per pixel. Returns true only for alpha
 /// above 252 with every colour channel above 229.
 /// </summary>
 bool NativeOpaqueWhite(Tile tile){_gd.Atlas.GetUV(tile,out var u0,out var v0,out var u1,out var v1);int i=((int)((v0+v1)*.5f*_gd.Atlas.Height)*_gd.Atlas.Width+(int)((u0+u1)*.5f*_gd.Atlas.Width))*4;var p=_gd.Atlas.Pixels;return p[i+3]>252&&Math.Min(p[i],Math.Min(p[i+1],p[i+2]))>229;}
 /// <summary>
 /// Nulling the fields lets EnsureNativeClouds load everything again on its next call.
 /// </summary>
 void DisposeNativeClouds(){_cloudPs?.Dispose();_cloudTexture?.Dispose();_cloudResource?.Dispose();_cloudSampler?.Dispose();_cloudBuffer?.Dispose();_cloudPs=null;_cloudTexture=null;_cloudResource=null;_cloudSampler=null;_cloudBuffer=null;}
 void EmitCoopSwitchChallenge(Simulation sim,Vector3 eye,float far)=>SharedScene.EmitCoopSwitchChallenge(sim,eye,far);

 /// <summary>
 /// The skirt statistics read 0, or an empty string, while no skirt exists.
 /// </summary>
 public int SkirtTriangleCount=>_skirt?.TriangleCount??0;
 public int SkirtLandmarkProxyCount=>_skirt?.LandmarkProxyCount??0;
 public int SkirtTreeProxyCount=>_skirt?.TreeProxyCount??0;
 public int SkirtScatterProxyCount=>_skirt?.ScatterProxyCount??0;
 public int SkirtEditProxyCount=>_skirt?.EditProxyCount??0;
 public int SkirtMaterialTransitionCellCount=>_skirt?.MaterialTransitionCellCount??0;
 public int SkirtMixedAtlasUvTriangleCount=>_skirt?.MixedAtlasUvTriangleCount??0;
 public double SkirtLastBuildMs=>_skirt?.LastBuildMs??0;
 public string SkirtLastBuildBreakdown=>_skirt?.LastBuildBreakdown??"";
 public double LastSkirtRenderThreadMs{get;private set;}

 public void InvalidateSkirt()=>_skirt?.Invalidate();public int LastHudCompassArrowCount{get;private set;}
 /// <summary>
 /// Several mesh entries can share a chunk's coordinates, and each one is listed. live shows
 /// whether the world still returns that same chunk object. A fixed marker is returned when none
 /// match.
 /// </summary>
 public string DebugChunkMeshInfo(World w,int cx,int cz){var sb=new System.Text.StringBuilder();int found=0;foreach(var kv in _mesh){if(kv.Key.CX==cx&&kv.Key.CZ==cz){found++;bool isLive=ReferenceEquals(w.ChunkAt(cx,cz),kv.Key);sb.Append($"[O={kv.Value.CountO} B={kv.Value.CountB} lod={kv.Value.Lod} live={isLive} dirty={kv.Key.Dirty}]");}}if(found==0)sb.Append("[geen mesh-entry]");return sb.ToString();}
 public int LastDrawnChunks{get;private set;}
 public long LastDrawnIdxO{get;private set;}
 public long LastDrawnIdxB{get;private set;}public int LastFlockBirds{get;private set;}public Vector3 LastFlockPos{get;private set;}
 public int LastFarCloudQuads{get;private set;}
 public int LastSailboats{get;private set;}public Vector3 LastSailboatPos{get;private set;}
 public int LastSailboatGeometryVertices{get;private set;}
 public int LastRideableBoatGeometryVertices{get;private set;}
 public bool LastRideableBoatHidden{get;private set;}public float LastRideableBoatDistance{get;private set;}public int LastDrawCalls{get;private set;}public long LastIdxONear{get;private set;}
}
