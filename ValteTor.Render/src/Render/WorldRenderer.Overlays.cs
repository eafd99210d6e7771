/*
 * Uploads CPU-drawn RGBA overlay images (menus, scores, split-screen labels, messages, help) into
 * Direct3D 11 textures with shader views, replacing whatever texture the slot held before. It also
 * rasterises Earth's land quads into two top-down colour and slope maps around the eye: a fine one
 * 4096 units wide and a coarse one 32768 wide. The maps are rebuilt at most once every 1.5 seconds
 * and bound to pixel-shader slots 9 to 12. The remaining methods append figure props, fruit, train
 * cargo and held items to the scratch vertex lists _entScratch and _handScratch, record counts in
 * the Last* properties, and supply HLSL source for the lamp glow pass.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using ValteTor.Common;
using ValteTor.Core;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable
{
    /// <summary>
    /// Disposes the view before its texture and leaves the slot null with a zero size.
    /// </summary>
    public void ClearCraftFxImage() { _craftFxSrv?.Dispose(); _craftFxTex?.Dispose(); _craftFxSrv = null; _craftFxTex = null; _craftFxW = 0; _craftFxH = 0; }
    /// <summary>
    /// Each setter here passes its own texture, view and size fields by ref to UploadOverlay, which
    /// replaces whatever that slot held.
    /// </summary>
    public void SetVehicleFinderImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _vfTex, ref _vfSrv, ref _vfW, ref _vfH);
    public void SetScoreImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _scoreTex, ref _scoreSrv, ref _scoreW, ref _scoreH);
    public void SetCompactScoreImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _scoreCompactTex, ref _scoreCompactSrv, ref _scoreCompactW, ref _scoreCompactH);
    public void SetMenuButtonImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _menuBtnTex, ref _menuBtnSrv, ref _menuBtnW, ref _menuBtnH);
    public void SetVehicleFinderButtonImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _vehicleBtnTex, ref _vehicleBtnSrv, ref _vehicleBtnW, ref _vehicleBtnH);
    public void SetResumeButtonImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _resumeBtnTex, ref _resumeBtnSrv, ref _resumeBtnW, ref _resumeBtnH);
    public void SetMessageImage(byte[] rgba, int w, int h, bool fromModal = false)
    {
        // The flag is stored alongside the image, and ClearMessageImage resets it together with
        // the texture.
        _msgFromModal = fromModal;
        UploadOverlay(rgba, w, h, ref _msgTex, ref _msgSrv, ref _msgW, ref _msgH);
    }
    public void ClearMessageImage()
    { _msgSrv?.Dispose(); _msgTex?.Dispose(); _msgSrv = null; _msgTex = null; _msgW = 0; _msgH = 0; _msgFromModal = false; }
    /// <summary>
    /// Players 1 to 4 index the arrays directly, so element 0 is never written here, and any other
    /// player number is silently ignored.
    /// </summary>
    public void SetSplitLabelImage(int player, byte[] rgba, int w, int h)
    { if (player is < 1 or > 4) return; UploadOverlay(rgba, w, h, ref _splitTex[player], ref _splitSrv[player], ref _splitW[player], ref _splitH[player]); }
    public void SetSelectedItemImage(int player, byte[] rgba, int w, int h)
    {
        // Uses the same 1-to-4 player guard as the split labels.
        if (player is < 1 or > 4)
            return;
        UploadOverlay(
            rgba,
            w,
            h,
            ref _selectedTex[player],
            ref _selectedSrv[player],
            ref _selectedW[player],
            ref _selectedH[player]);
    }
    public void SetCollectionHintImage(byte[] rgba, int w, int h) =>
        UploadOverlay(rgba, w, h, ref _collectionHintTex, ref _collectionHintSrv, ref _collectionHintW, ref _collectionHintH);
    public void SetCompassStatusImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _compassStatusTex, ref _compassStatusSrv, ref _compassStatusW, ref _compassStatusH);
    public void SetMapLegendImage(byte[] rgba, int w, int h) => UploadOverlay(rgba, w, h, ref _mapLegendTex, ref _mapLegendSrv, ref _mapLegendW, ref _mapLegendH);
    public void ClearVehicleFinderImage() { _vfSrv?.Dispose(); _vfTex?.Dispose(); _vfSrv = null; _vfTex = null; _vfW = 0; _vfH = 0; }
    /// <summary>
    /// Expects rgba to hold w*h*4 bytes in unpadded row order, because the row pitch is w*4. The
    /// old view and texture are disposed and the new size is stored before the replacement texture
    /// is created.
    /// </summary>
    private unsafe void UploadOverlay(byte[] rgba, int w, int h, ref ID3D11Texture2D? tex, ref ID3D11ShaderResourceView? srv, ref int ow, ref int oh)
    {
        srv?.Dispose(); tex?.Dispose(); ow = w; oh = h;
        Texture2DDescription d = new() { Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = Format.R8G8B8A8_UNorm, SampleDescription = new(1, 0), Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource };
        // Pinning stops the garbage collector from moving the array while the device copies from
        // its address, and the finally block frees the handle even if creation throws.
        GCHandle pin = GCHandle.Alloc(rgba, GCHandleType.Pinned);
        try { SubresourceData sd = new(pin.AddrOfPinnedObject(), (uint)(w * 4));
            tex = _gd.Device.CreateTexture2D(d, [sd]);
        } finally { pin.Free(); }
        srv = _gd.Device.CreateShaderResourceView(tex);
    }
    /// <summary>
    /// Performs the same steps as UploadOverlay, written out for the help image fields.
    /// </summary>
    public void SetHelpImage(byte[] rgba, int w, int h)
    {
        _helpSrv?.Dispose(); _helpTex?.Dispose(); _helpW = w; _helpH = h;
        Texture2DDescription d = new() { Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = Format.R8G8B8A8_UNorm, SampleDescription = new(1, 0), Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource };
        GCHandle pin = GCHandle.Alloc(rgba, GCHandleType.Pinned);
        try { SubresourceData sd = new(pin.AddrOfPinnedObject(), (uint)(w * 4));
            _helpTex = _gd.Device.CreateTexture2D(d, [sd]);
        } finally { pin.Free(); }
        _helpSrv = _gd.Device.CreateShaderResourceView(_helpTex);
    }

    /// <summary>
    /// Adds a fixed byte figure for each map that exists, so the result is 0, 2097150 or 4194300.
    /// </summary>
    public long NativeLandTextureBytes => (_nativeLandFine is null ? 0L : 2097150L) + (_nativeLandCoarse is null ? 0L : 2097150L);
    public string? NativeLandError { get; private set; }
    public bool NativeLandPending { get; private set; }
    /// <summary>
    /// Returns the minimum corner of a span-wide square centred on the eye, snapped to a grid of
    /// span/32. For eye 5000 and span 4096: quad is 128, (5000-2048)/128 = 23.06 rounds to 23,
    /// giving corner 2944.
    /// </summary>
    private static float LandCorner(float eye, float span)
    { float quad = span / 32f; return MathF.Round((eye - span * .5f) / quad) * quad; }

    /// <summary>
    /// Decides whether the far-land maps are stale for this eye and, if so, rebuilds both of them.
    /// </summary>
    private void UpdateNativeFarLand(Simulation sim, PlanetVector viewEye)
    {
        // Pending is cleared on every call and set again only when a rebuild is due but held back
        // by the throttle.
        NativeLandPending = false;
        // If either profile component is below .5 the method returns at once, leaving any existing
        // maps in place.
        if (_presentation.Profile.X < .5f || _presentation.Profile.W < .5f) return;
        Vector3 eye = default; SpaceBody body = default;
        // Land is only built when the eye maps back into Earth's legacy coordinates.
        if (!sim.Planetary.Legacy.TryToOriginal(viewEye, out eye, out body) || body != SpaceBody.Earth) return;
        long version = 0;
        // Folds the versions of every planet that has land quads into one number, so a change to
        // any of those meshes alters it.
        foreach (PlanetGpu gpu in _planetGpu.Values)
            if (gpu.LandQuads != null) version = version * 31 + gpu.Version;
        // The fine map's X and Z are its corner, so corner+2048 is its centre, and the eye may
        // drift 512 units on either axis before a rebuild. For example, corner 2944 gives centre
        // 4992, so an eye X of 5505 triggers a rebuild.
        bool offCentre = _nativeLandFine is null || MathF.Abs(eye.X - (_nativeLandFine.X + 2048)) > 512 || MathF.Abs(eye.Z - (_nativeLandFine.Z + 2048)) > 512;
        // Returns early when the world, the version and the position all still match.
        if (ReferenceEquals(_nativeLandWorld, sim.World) && version == _nativeLandVersion && !offCentre) return;
        // Keeps rebuilds at least 1500 ms apart.
        if (Environment.TickCount64 < _nativeLandNext) { NativeLandPending = true; return; }
        _nativeLandNext = Environment.TickCount64 + 1500;

        PlanetVector planetRoot = sim.Planetary.Legacy.ToGlobal(SpaceBody.Earth, Vector3.Zero);
        // Rasterises each land quad near the eye's height into a 512x512 RGBA colour buffer and a
        // two-byte-per-texel slope buffer covering a span-wide square, then uploads both buffers.
        NativeLandMap Build(float span)
        {
            float cx = LandCorner(eye.X, span), cz = LandCorner(eye.Z, span);
            byte[] c = new byte[512*512*4], s = new byte[512*512*2];
            foreach (PlanetGpu gpu in _planetGpu.Values)
            {
                var q = gpu.LandQuads; if (q == null) continue;
                // The planet's anchor relative to Earth's origin shifts each quad centre into the
                // same frame as the eye.
                var planet = gpu.Anchor.RelativeTo(planetRoot);
                // Each land quad takes 15 floats: side at 0, across at 3, lift at 6, centre at 9,
                // then the tile id at offset 12. A partial trailing quad is skipped.
                for (int i = 0; i + 14 < q.Length; i += 15)
                {
                    // Quads lying more than 30000 units above or below the eye are skipped.
                    var side=F(q,i);var across=F(q,i+3);var lift=F(q,i+6);var centre=F(q,i+9)+planet;if(MathF.Abs(centre.Y-eye.Y)>30000)continue;
                    Tile tile = (Tile)q[i+12];_gd.Atlas.GetUV(tile,out var u0,out var v0,out var u1,out var v1);
                    // Uses the atlas texel at the middle of the tile's UV rectangle as the tile's
                    // single map colour; o is the byte offset of that RGBA texel.
                    int o=((int)(((v0+v1)*.5f)*_gd.Atlas.Height)*_gd.Atlas.Width+(int)(((u0+u1)*.5f)*_gd.Atlas.Width))*4;var px=_gd.Atlas.Pixels;
                    // One palette tile is skipped outright.
                    byte r=px[o],g=px[o+1],b=px[o+2];if(tile==BrickPalette.TileForColour(23))continue;
                    // Texels that are bluer than both red and green by more than 15 are left out
                    // of the map.
                    if(b>g+15&&b>r+15)continue;
                    // One tile is blended 55% towards the centre texel of another palette tile.
                    // For example, a red of 100 mixed with 200 gives 200*.55+100*.45 = 155.
                    if(tile==BrickPalette.TileForColour(141))
                    { _gd.Atlas.GetUV(BrickPalette.TileForColour(28),out var ru,out var rv,out var ru2,out var rv2);int blendTexel=((int)(((rv+rv2)*.5f)*_gd.Atlas.Height)*_gd.Atlas.Width+(int)(((ru+ru2)*.5f)*_gd.Atlas.Width))*4;
                      r=(byte)(px[blendTexel]*.55f+r*.45f);g=(byte)(px[blendTexel+1]*.55f+g*.45f);b=(byte)(px[blendTexel+2]*.55f+b*.45f); }
                    // The quad is split into triangles v0-v1-v2 and v0-v2-v3, and only v2 carries
                    // the lift offset.
                    var v0w=centre-side-across;var v1w=centre-side+across;var v2w=centre+side+across+lift;var v3w=centre+side-across;
                    NativeLandRaster.Triangle(c,s,512,cx,cz,span,v0w,v1w,v2w,r,g,b);NativeLandRaster.Triangle(c,s,512,cx,cz,span,v0w,v2w,v3w,r,g,b);
                }
            }
            // If either upload fails, the partly built map is disposed and the exception is
            // rethrown to the outer catch.
            var map=new NativeLandMap{X=cx,Z=cz,Span=span};try{(map.Colour,map.ColourView)=LandTexture(c,4);(map.Slope,map.SlopeView)=LandTexture(s,2);return map;}
            catch{map.Dispose();throw;}
        }
        // Slots 9 to 12 are unbound before the old maps are disposed, so the context does not keep
        // views of textures that are being released.
        _gd.Ctx.PSSetShaderResource(9,null); _gd.Ctx.PSSetShaderResource(10,null);
        _gd.Ctx.PSSetShaderResource(11,null); _gd.Ctx.PSSetShaderResource(12,null);
        try
        {
            // The old maps are released first. If Build throws, one or both fields stay null and
            // BindNativeFarLand binds null for them. The world and version are left unchanged, so
            // a later call retries once the throttle allows.
            _nativeLandFine?.Dispose(); _nativeLandCoarse?.Dispose();
            _nativeLandFine = _nativeLandCoarse = null;
            _nativeLandFine = Build(4096);
            _nativeLandCoarse = Build(32768);
            _nativeLandWorld = sim.World; _nativeLandVersion = version; NativeLandError = null;
        }
        catch (Exception ex){NativeLandError=ex.Message;NativeLandPending=false;Console.Error.WriteLine("Native land fallback: "+ex.Message);}
    }
    /// <summary>
    /// Creates a 512x512 texture with a full mip chain (MipLevels 0) and a RenderTarget binding,
    /// which GenerateMips requires. It uploads mip 0 with a row pitch of 512*channels. A channel
    /// count of 4 selects RGBA8, and any other value selects two-channel RG8.
    /// </summary>
    private (ID3D11Texture2D,ID3D11ShaderResourceView)LandTexture(byte[] bytes,int channels)
    {
        ID3D11Texture2D t=_gd.Device.CreateTexture2D(new Texture2DDescription{Width=512,Height=512,MipLevels=0,ArraySize=1,Format=channels==4?Format.R8G8B8A8_UNorm:Format.R8G8_UNorm,SampleDescription=new SampleDescription(1,0),Usage=ResourceUsage.Default,BindFlags=BindFlags.ShaderResource|BindFlags.RenderTarget,MiscFlags=ResourceOptionFlags.GenerateMips});
        // On failure, the view and texture made so far are disposed before the exception is
        // rethrown.
        ID3D11ShaderResourceView v=null!;try{v=_gd.Device.CreateShaderResourceView(t);unsafe{fixed(byte*p=bytes)_gd.Ctx.UpdateSubresource(t,0,null,(nint)p,(uint)(512*channels),0);}_gd.Ctx.GenerateMips(v);return (t,v);}catch{v?.Dispose();t.Dispose();throw;}
    }
    /// <summary>
    /// A null view unbinds a slot whenever the matching map is missing.
    /// </summary>
    private void BindNativeFarLand()
    { _gd.Ctx.PSSetShaderResource(9,_nativeLandFine?.ColourView);_gd.Ctx.PSSetShaderResource(10,_nativeLandFine?.SlopeView);
      _gd.Ctx.PSSetShaderResource(11,_nativeLandCoarse?.ColourView);_gd.Ctx.PSSetShaderResource(12,_nativeLandCoarse?.SlopeView); }
    /// <summary>
    /// Clearing the stored world makes the next update's match check fail, which forces a rebuild.
    /// </summary>
    private void DisposeNativeFarLand()
    { _nativeLandFine?.Dispose();_nativeLandCoarse?.Dispose();_nativeLandFine=_nativeLandCoarse=null;_nativeLandWorld=null;_nativeLandVersion=-1; }

    /// <summary>
    /// For each prop box, places its eight corners through the pose joint, scales them by the
    /// entity, turns them about Y by yaw and offsets them by the entity's position. It then appends
    /// six two-triangle faces to _entScratch and returns 36 vertices per prop.
    /// </summary>
    private int EmitFigureActionProps(Entity entity,FigurePose pose)
    {
        int count=0;
        foreach(ModelBox prop in pose.Props)
        {
            pose.Joint(prop,out Quaternion rotation,out Vector3 translation);
            float sy=MathF.Sin(entity.Yaw),cy=MathF.Cos(entity.Yaw);
            for(int i=0;i<8;i++)
            {
                var p=pose.Transform(FigureActionPose.Corner(prop,i),rotation,translation)*entity.Scale;
                // Rotates about Y with x' = x·cos + z·sin and z' = z·cos − x·sin, so at yaw 0 each
                // corner is unchanged.
                _corner[i]=entity.Pos+new Vector3(p.X*cy+p.Z*sy,p.Y,p.Z*cy-p.X*sy);
            }
            _gd.Atlas.GetUV(prop.Tile,out float u0,out float v0,out float u1,out float v1);
            for(int face=0;face<6;face++)
            {
                // Each face takes four corner indices and a flat shade, and the tile's whole UV
                // rectangle covers the face.
                var f=FaceIdx[face];float l=FaceLit[face];
                // Corners 0,1,2 and 0,2,3 form the two triangles, with UVs following the same
                // corners.
                _entScratch.Add(new(_corner[f[0]],new(u0,v1),l));
                _entScratch.Add(new(_corner[f[1]],new(u0,v0),l));
                _entScratch.Add(new(_corner[f[2]],new(u1,v0),l));
                _entScratch.Add(new(_corner[f[0]],new(u0,v1),l));
                _entScratch.Add(new(_corner[f[2]],new(u1,v0),l));
                _entScratch.Add(new(_corner[f[3]],new(u1,v1),l));
            }
            count++;
        }
        return count*36;
    }

    /// <summary>
    /// These diagnostic counts are filled in by DrawFruitLogistics and EmitTrainFruitChest each
    /// time they run.
    /// </summary>
    public int LastFruitGeometryVertices { get; private set; }
    public int LastFruitSiteCount { get; private set; }
    public int LastFruitCount { get; private set; }
    public int LastFruitBakeryCount { get; private set; }
    public int LastTrainCargoFruitCount { get; private set; }
    public int LastTrainCargoGeometryVertices { get; private set; }
    public Vector3 LastTrainCargoCenter { get; private set; }

    /// <summary>
    /// Builds a box from its centre and full size, with corners at centre ± size/2.
    /// </summary>
    private void FruitBox(Vector3 center,Vector3 size,Tile tile,float light=1)=>EmitBoxAA(_entScratch,center-size*.5f,center+size*.5f,tile,light);
    private void FruitEllipsoid(Vector3 center,Vector3 radius,Tile tile,bool distant=false,bool melonStripes=false,float phase=0)=>SharedScene.FruitEllipsoid(center,radius,tile,distant,melonStripes,phase);
    private void FruitBranch(Vector3 start,Vector3 end,float width,Tile tile)=>SharedScene.FruitBranch(start,end,width,tile);
    private void EmitFruit3D(int item,Vector3 pos,float scale,bool ripe,bool grounded,bool distant,float phase=0)=>SharedScene.EmitFruit3D(item,pos,scale,ripe,grounded,distant,phase);
    private void EmitFruitSite3D(FruitSiteView site,bool distant)=>SharedScene.EmitFruitSite3D(site,distant);
    private void EmitFruitBakery3D(FruitBakeryView bakery,bool distant)=>SharedScene.EmitFruitBakery3D(bakery,distant);

    /// <summary>
    /// Culls fruit sites, loose fruit and bakeries by distance and facing, emits the survivors into
    /// _entScratch, and records how many were drawn and how many vertices were added.
    /// </summary>
    private void DrawFruitLogistics(Simulation sim,Vector3 eye,Vector3 forward,float far)
    {
        // Keeps objects within far+radius of the eye that are also either within 8 units or no
        // more than radius behind the eye along forward. For example, with far 100 and radius 3, a
        // site 102 units ahead passes and one 104 units away fails.
        bool Visible(Vector3 center,float radius)
        {
            Vector3 delta=center-eye;
            return delta.LengthSquared()<=(far+radius)*(far+radius)&&(delta.LengthSquared()<=64||Vector3.Dot(delta,forward)>=-radius);
        }
        // Also zeroes the train cargo counts, so EmitTrainFruitChest must run after this pass for
        // its figures to be reported. start marks where this pass's vertices begin.
        int start=_entScratch.Count;LastFruitCount=LastFruitBakeryCount=LastFruitSiteCount=LastFruitGeometryVertices=
            LastTrainCargoGeometryVertices=LastTrainCargoFruitCount=0;
        // Sites and bakeries switch to their distant form beyond 40 units, loose fruit beyond 25.
        foreach(FruitSiteView site in sim.FruitSiteViews)
            if(Visible(site.Position+new Vector3(0,1.5f,0),3)){EmitFruitSite3D(site,Vector3.DistanceSquared(site.Position,eye)>40*40);LastFruitSiteCount++;}
        // A falling fruit passes twice its height as the phase, and every other fruit passes 0.
        foreach(FruitView fruit in sim.FruitViews)
            if(Visible(fruit.Position,.5f))
            {
                // Restore client-relative size in this presentation layer.
                EmitFruit3D(fruit.ItemId,fruit.Position,fruit.Scale/FruitLogistics.FullScale(fruit.ItemId),fruit.Ripe,fruit.Grounded,Vector3.DistanceSquared(fruit.Position,eye)>25*25,fruit.Falling?fruit.Position.Y*2:0);LastFruitCount++;
            }
        foreach(FruitBakeryView bakery in sim.FruitBakeryViews)
            if(Visible(bakery.Position+new Vector3(0,1.2f,0),3)){EmitFruitBakery3D(bakery,Vector3.DistanceSquared(bakery.Position,eye)>40*40);LastFruitBakeryCount++;}
        LastFruitGeometryVertices=_entScratch.Count-start;
    }

    /// <summary>
    /// Emits the cargo chest and records three things: its vertex count, a centre offset from the
    /// cart by 1.52 units along minus (sin yaw, cos yaw) and .37 up, and the total fruit.
    /// </summary>
    private void EmitTrainFruitChest(Simulation sim)
    {
        int start=_entScratch.Count;SharedScene.EmitTrainFruitChest(sim);
        float sy=MathF.Sin(sim.TrainCartYaw),cy=MathF.Cos(sim.TrainCartYaw);
        LastTrainCargoCenter=sim.TrainCartPos+new Vector3(-1.52f*sy,.37f,-1.52f*cy);
        // Each entry is clamped to 0..4096, so entries of 10, -3 and 5000 count as 10+0+4096 =
        // 4106.
        int count=0;foreach(var entry in sim.TrainFruitCargo)count+=Math.Clamp(entry.Value,0,4096);
        LastTrainCargoFruitCount=count;LastTrainCargoGeometryVertices=_entScratch.Count-start;
    }

    /// <summary>
    /// The hand mesh is built from the atlas on first use and cached. Each call copies its opaque
    /// vertices in index order into _handScratch, shifted by (.02, -.13, -.03) and placed on the
    /// given basis.
    /// </summary>
    private void AppendMinifigureHand(Vector3 center,Vector3 right,Vector3 up,Vector3 forward)
    {
        _minifigureHandMesh??=MinifigureMesh.Hand(_gd.Atlas);
        foreach(uint id in _minifigureHandMesh.OpaqueIdx)
        {
            var v=_minifigureHandMesh.Opaque[(int)id];var p=v.Pos;
            v.Pos=center+right*(p.X+.02f)+up*(p.Y-.13f)+forward*(p.Z-.03f);
            _handScratch.Add(v);
        }
    }

    /// <summary>
    /// A held cake (LastHandCakeBlock not Air) takes precedence over the selected item, and when no
    /// hand was drawn these report an empty name or zero.
    /// </summary>
    public string LastHandItemName => LastHandDrawn
        ? LastHandCakeBlock == BlockType.Air ? _lastSelectedHandName : CakeEating.IsFruitCake(LastHandCakeBlock) ? "Gebakken fruittaart" : "Taart"
        : "";
    public int LastHandItemVertices => LastHandDrawn ? LastHandCakeBlock == BlockType.Air ? _lastSelectedHandVertices : LastHandCakeVertices : 0;
    public bool LastHandItemIsBuildPlan => LastHandDrawn && LastHandCakeBlock == BlockType.Air && _lastSelectedHandIsPlan;
    public int LastHandPreviewCacheCount => _selectedHandPreviews.Count;
    /// <summary>
    /// Appends a cached preview mesh of the player's selected item to _handScratch, scaled and
    /// placed on the hand basis, and returns false when nothing is drawn.
    /// </summary>
    private bool EmitSelectedItemInHand(Simulation sim, int playerIndex, Vector3 center, Vector3 right, Vector3 up, Vector3 forward)
    {
        _lastSelectedHandVertices=0;_lastSelectedHandIsPlan=false;
        // The Brick edition takes its own path, and a carried cake suppresses the selected item.
        if(sim.Edition==WorldEdition.Brick)return EmitBrickPartInHand(sim,playerIndex,center,right,up,forward);
        if(sim.HasCarriedCake(playerIndex))return false;
        // Player indices other than 2, 3 and 4 fall back to player 1's hotbar slot and selection.
        int slot=playerIndex switch{2=>sim.HotbarIndex2,3=>sim.HotbarIndex3,4=>sim.HotbarIndex4,_=>sim.HotbarIndex};
        Placeable selected=playerIndex switch{2=>sim.Selected2,3=>sim.Selected3,4=>sim.Selected4,_=>sim.Selected};int cacheKey=slot;
        // Only player 1 can hold a crafted item. Its cache key is -id-1000, so crafted id 0 gives
        // -1000.
        if(playerIndex==1&&sim.SelectedCraftedId>=0&&sim.SelectedCraftedCount>0)
        {
            var crafted=Simulation.CraftedPlaceBlock(sim.SelectedCraftedId);
            // A crafted id with no placeable block draws nothing.
            if(crafted is null)return false;
            selected=new Placeable(crafted.Value);cacheKey=-sim.SelectedCraftedId-1000;_lastSelectedHandName=sim.SelectedCraftedName;
        }
        else _lastSelectedHandName=selected.Name;
        _lastSelectedHandIsPlan=ItemPreviewMesh.IsBuildPlan(selected);
        // Previews are keyed by cacheKey. At HandPreviewLimit the oldest keys are evicted first
        // in, first out. An empty mesh is neither cached nor drawn.
        if(!_selectedHandPreviews.TryGetValue(cacheKey,out Vertex[]? values))
        {
            values=BuildHandPreview(selected,_lastSelectedHandIsPlan);
            if(values.Length==0)return false;
            while(_selectedHandPreviews.Count>=HandPreviewLimit)_selectedHandPreviews.Remove(_selectedHandPreviewOrder.Dequeue());
            _selectedHandPreviews.Add(cacheKey,values);_selectedHandPreviewOrder.Enqueue(cacheKey);
        }
        // The hand scale is .32 for cake, .29 for a build plan, .27 for an animal and .24 for
        // everything else.
        bool cake=selected.IsBlock&&CakeEating.IsCake(selected.Block);
        // Cake keeps a deliberate, in-world handheld size while remaining readable as a cake.
        float scale=cake?.32f:_lastSelectedHandIsPlan?.29f:selected.IsAnimal?.27f:.24f;
        // Preview meshes are centred on (.5,.5,.5), and cakes on (.5,.25,.5), which puts that
        // pivot at the hand. For example, a block vertex at (1,1,1) with scale .24 lands .12 along
        // right, up and forward from center.
        Vector3 preview=cake?new Vector3(.5f,.25f,.5f):new Vector3(.5f);
        foreach(Vertex source in values)
        {
            Vertex vertex=source;Vector3 local=(source.Pos-preview)*scale;
            vertex.Pos=center+right*local.X+up*local.Y+forward*local.Z;_handScratch.Add(vertex);
        }
        _lastSelectedHandVertices=values.Length;return true;
    }

    /// <summary>
    /// Flattens the indexed preview mesh into a plain triangle list, with the opaque triangles
    /// first and the blended ones after.
    /// </summary>
    private Vertex[] BuildHandPreview(Placeable selected, bool plan)
    {
        var mesh=ItemPreviewMesh.Build(selected, _gd.Atlas);
        var list=new List<Vertex>(mesh.OpaqueIdx.Count+mesh.BlendIdx.Count);
        foreach(uint i in mesh.OpaqueIdx)list.Add(mesh.Opaque[(int)i]);
        foreach(uint i in mesh.BlendIdx)list.Add(mesh.Blend[(int)i]);
        return list.ToArray();
    }

    public int LastLampGlows { get; private set; }
    /// <summary>
    /// Appends the glow shaders to the world shader source. A halo's alpha adds a Gaussian core, a
    /// sharp inner disc that fades by r = .16, a squared edge falloff and rays, and is zero past
    /// the radius. A cone is measured along -SunUp from its top, with width .2 +
    /// spread·length·along and at least .05. The output is colour times alpha, with an alpha of 1.
    /// </summary>
    internal static string GlowShaderSource => Shaders.World + """

// Each vertex carries its glow: rect.xyz the lamp's centre (a cone's top), rect.w the halo radius (a cone's length),
// uv and light its colour, localLight 0 for a halo or the cone's spread (bottom half-width per metre of length).
struct VSGlowIn { float3 pos:POSITION; float2 uv:TEXCOORD0; float light:LIGHT; float4 rect:TEXCOORD1; float localLight:TEXCOORD2; };
struct PSGlowIn { float4 pos:SV_POSITION; float3 wpos:TEXCOORD0; float4 lamp:TEXCOORD1; float4 colour:TEXCOORD2; };
PSGlowIn VSGlow(VSGlowIn i)
{
    PSGlowIn o;o.pos=mul(float4(i.pos,1),ViewProj);o.wpos=i.pos;o.lamp=i.rect;o.colour=float4(i.uv,i.light,i.localLight);return o;
}
// A halo: a bright core in a soft wide glow round the lamp. A cone: brightest along its axis near the lamp, fading out
// sideways and towards the ground.
float4 PSGlow(PSGlowIn i):SV_TARGET
{
    float3 delta=i.wpos-i.lamp.xyz;float a;
    if(i.colour.a<=0)
    {
        float r=length(delta)/i.lamp.w,edge=saturate(1-r);
        // Four soft rays (up, down and to the sides, as seen from the eye) radiate from the core.
        float3 view=normalize(CamPos.xyz-i.lamp.xyz);float3 upright=SunUp.xyz-view*dot(SunUp.xyz,view);
        upright=dot(upright,upright)>1e-4?normalize(upright):float3(0,1,0);
        float angle=atan2(dot(delta,cross(upright,view)),dot(delta,upright));
        float rays=pow(abs(cos(angle*2)),48)*pow(edge,1.6)*.55;
        a=(exp(-r*r*5)*.8+(1-smoothstep(0,.16,r))*.6+edge*edge*.28+rays)*step(r,1);
    }
    else
    {
        float along=saturate(dot(delta,-SunUp.xyz)/i.lamp.w);
        float across=length(delta+SunUp.xyz*dot(delta,-SunUp.xyz))/max(.2+i.colour.a*i.lamp.w*along,.05);
        a=pow(saturate(1-across),1.8)*(.35+.65*pow(1-along,1.5))*smoothstep(0,.06,along)*.8;
    }
    return float4(i.colour.rgb*a,1);
}
""";
}
