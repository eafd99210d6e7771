/*
 * Draws far planetary terrain and instanced structure parts into the depth buffer only, so nearer
 * passes depth-test against curved terrain, then puts back the colour pipeline. Alongside this it
 * runs delayed GPU occlusion queries over bounding boxes. CollectPlanetOcclusion starts each frame
 * by harvesting answers and evicting stale entries. Occluded registers candidates during drawing.
 * IssuePlanetOcclusion then draws every candidate box twice, once against scene depth and once at
 * a pinned depth. The shared state is the _occlusion dictionary, the in-flight FIFO queue, the
 * candidate list and the frame counter. The file also validates and groups part instances, bounds
 * them, and caches prototype meshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ValteTor.Common.Browser;
using ValteTor.Core;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace ValteTor.Render
{
    public sealed partial class WorldRenderer : IDisposable
    {
        // Overwrite far terrain with the horizon-to-infinity depth surface. The
        // nearest gameplay/model/billboard pass then depth-tests against actual
        // curved terrain rather than dropping on top of it at the seam.
        internal void DrawPlanetNearDepth(IRenderSurface surface, BrowserPlanetaryVisuals visual,
            Matrix4x4 projection, PlanetVector origin, PlanetVector eye, int local, ref FrameCB frame)
        {
            // Counters are reset on every call, so they describe only this frame's occluder work.
            LastPlanetaryOccluderDrawCalls = 0;
            LastPlanetaryOccluderTriangles = 0;
            var ctx = _gd.Ctx;
            // Coverage is rebuilt when the shader is missing or when the visual carries a
            // different Coverage object by reference; an equal but new object still triggers a
            // rebuild.
            if (_planetCoverageDepthPs is null || !ReferenceEquals(_planetCoverage, visual.Coverage))
                SetPlanetCoverage(visual.Coverage);
            ctx.PSSetConstantBuffer(1, _planetCoverageBuffer);
            ctx.PSSetShaderResource(1, _planetCoverageView);
            ctx.PSSetShader(_planetCoverageDepthPs);
            // A null render target makes this a depth-only pass, so colour is left untouched.
            ctx.OMSetRenderTargets((ID3D11RenderTargetView?)null, surface.Dsv);
            ctx.OMSetDepthStencilState(NativeDepthDefault);
            ctx.OMSetBlendState(_gd.BlendOpaque);
            ctx.VSSetShader(_gd.WorldVS);
            // Zeroing Extra.y keeps the part shader on ordinary depth, because it switches to
            // logarithmic depth only when Extra.y > 0; Extra.z is carried over unchanged.
            frame.Extra = new Vector4(0, 0, frame.Extra.Z, 0);
            foreach (var key in visual.Keys)
            {
                // Skips keys with no GPU entry, non-far or blended meshes, empty index buffers,
                // and meshes that occlusion answers currently hide.
                if (!_planetGpu.TryGetValue(key, out var c) || !c.Far || c.Blend || c.IndexCount == 0 || PlanetHidden(c))
                    continue;
                // Mesh bounds are relative to the mesh anchor, so translating by
                // anchor-minus-origin before projecting gives clip space for the box test.
                if (!PlanetOccluderInView(c.Minimum, c.Maximum, Matrix4x4.CreateTranslation(
                    c.Anchor.RelativeTo(origin)) * projection))
                    continue;
                BindPlanetCoverage(c.Anchor, c.LandQuads is not null || c.GroundPage, !c.RoadBackdrop);
                DrawPlanetMesh(c, projection, origin, eye, ref frame);
                LastPlanetaryOccluderDrawCalls++;
                // A triangle list uses three indices per triangle, so 300 indices count as 100
                // triangles.
                LastPlanetaryOccluderTriangles += c.IndexCount / 3;
            }

            // Structures use the same propagated terrain field but depth only.
            if (_planetPartViews.TryGetValue(local, out var parts) && parts.Batches.Length != 0)
            {
                // The part shader and its input layout are created lazily before their first use
                // here.
                EnsurePlanetPartShader();
                ctx.VSSetShader(_planetPartVs);
                ctx.IASetInputLayout(_planetPartLayout);
                // All part batches share one anchor, so the view-projection and camera position
                // are rebased to it once, and CamPos.W is preserved.
                frame.ViewProj = Matrix4x4.CreateTranslation(parts.Anchor.RelativeTo(origin)) * projection;
                frame.CamPos = new Vector4(eye.RelativeTo(parts.Anchor), frame.CamPos.W);
                _gd.UpdateFrameCB(in frame);
                BindPlanetCoverage(parts.Anchor, false, true);
                foreach (var batch in parts.Batches)
                {
                    // One test per batch; buffers remain retained underneath.
                    if (!batch.Far || !PlanetOccluderInView(batch.Min, batch.Max, frame.ViewProj) || PlanetHidden(batch))
                        continue;
                    var prototype = batch.Prototype;
                    // Slot 0 carries the shared prototype vertices and slot 1 the per-instance
                    // pose and shade, read by VSPlanetPart.
                    ctx.IASetVertexBuffer(0, prototype.VertexBuffer, Vertex.Stride, 0);
                    ctx.IASetVertexBuffer(1, batch.InstanceBuffer, PlanetPartInstance.Stride, 0);
                    ctx.IASetIndexBuffer(prototype.IndexBuffer, Format.R32_UInt, 0);
                    ctx.DrawIndexedInstanced((uint)prototype.IndexCount, (uint)batch.Count, 0, 0, 0);
                    LastPlanetaryOccluderDrawCalls++;
                    LastDrawCalls++;
                    // The 3L makes the product long: 36 indices give 12 triangles, and 12 × 1000
                    // instances gives 12000 without int overflow on large batches.
                    long triangles = prototype.IndexCount / 3L * batch.Count;
                    LastPlanetaryOccluderTriangles += triangles;
                    LastPlanetaryTriangles += triangles;
                }
                // Unbinds the instance stream and restores the world layout, so later world draws
                // do not read part instances.
                ctx.IASetVertexBuffer(1, null, 0, 0);
                ctx.IASetInputLayout(_gd.WorldLayout);
            }

            // Leave colour rendering on native D3D11's ordinary near=0/far=1 convention.
            ctx.OMSetRenderTargets(surface.Rtv, surface.Dsv);
            // Restores the world vertex and opaque pixel shaders that the near-depth pass
            // replaced.
            ctx.VSSetShader(_gd.WorldVS);
            ctx.PSSetShader(_gd.WorldPSOpaque);
        }
        /// <summary>
        /// Outcode frustum test. Each corner gets one bit per clip plane it lies outside, and the
        /// codes are ANDed across all eight corners. A surviving bit means every corner is outside
        /// the same plane, so the box is culled. For example, if every corner has x &lt; -w, bit 1
        /// survives and the result is false. Depth follows D3D's 0..w clip range. Returns true when
        /// the box may be visible.
        /// </summary>
        internal static bool PlanetOccluderInView(Vector3 minimum, Vector3 maximum, Matrix4x4 viewProjection)
        {
            // Starts with all six plane bits set (63), so only planes that every corner fails
            // remain.
            int keep = (1 << 6) - 1;
            for (int corner = 0; corner < 8; corner++)
            {
                var p = Vector4.Transform(new Vector4((corner & 1) == 0 ? minimum.X : maximum.X,
                    (corner & 2) == 0 ? minimum.Y : maximum.Y, (corner & 4) == 0 ? minimum.Z : maximum.Z, 1),
                    viewProjection);
                // A non-finite corner cannot be classified, so the box is conservatively treated
                // as visible.
                if (!float.IsFinite(p.X) || !float.IsFinite(p.Y) || !float.IsFinite(p.Z) || !float.IsFinite(p.W))
                    return true;
                int code = (p.X < -p.W ? 1 : 0) | (p.X > p.W ? 2 : 0) |
                    (p.Y < -p.W ? 4 : 0) | (p.Y > p.W ? 8 : 0) |
                    (p.Z < 0 ? 16 : 0) | (p.Z > p.W ? 32 : 0);
                keep &= code;
            }
            return keep == 0;
        }

        // Existing planet meshes hidden by nearer far meshes. Counted only when
        // native fades the far gate, so these are renderer-truth numbers, not
        // frustum estimates.
        public int LastOccludedFarMeshes { get; private set; }
        public int LastOccludedFarPartBatches { get; private set; }
        public long LastOccludedFarTriangles { get; private set; }
        public int LastOcclusionQueries { get; private set; }
        public int LastOcclusionDoubtNear { get; private set; }
        public int LastOcclusionDoubtEdge { get; private set; }
        public int LastOcclusionDoubtMoved { get; private set; }
        /// <summary>
        /// Depth clipping is disabled so boxes that cross the near or far plane still rasterise and
        /// produce samples; back faces are culled.
        /// </summary>
        internal static RasterizerDescription OcclusionRaster => new RasterizerDescription
        {
            FillMode = FillMode.Solid,
            CullMode = CullMode.Back,
            DepthClipEnable = false
        };
        /// <summary>
        /// Must run before any Occluded call in a frame: it advances the frame counter, records the
        /// current eye pose, clears candidates and statistics, applies finished query answers, and
        /// evicts unused entries.
        /// </summary>
        internal void CollectPlanetOcclusion(int local, PlanetVector eye, Vector3 forward)
        {
            _occlusionFrame++;
            _occlusionLocal = local;
            _occlusionCandidates.Clear();
            _occlusionEye = eye;
            _occlusionForward = forward;
            LastOccludedFarMeshes = LastOccludedFarPartBatches = 0;
            LastOccludedFarTriangles = 0;
            LastOcclusionDoubtNear = LastOcclusionDoubtEdge = LastOcclusionDoubtMoved = 0;
            var ctx = _gd.Ctx;

            List<OcclusionKey>? remove = null;
            // The queue is in ask order, and harvesting stops at the first head that is too recent
            // or not yet answered, so later ready queries wait behind it. DoNotFlush makes these
            // reads non-blocking polls.
            while (_occlusionInFlight.Count > 0)
            {
                var head = _occlusionInFlight.Peek();
                if (_occlusionFrame - head.Asked <= OcclusionAnswerDelay
                    || !ctx.GetData(head.Near, AsyncGetDataFlags.DoNotFlush, out ulong near)
                    || !ctx.GetData(head.Query, AsyncGetDataFlags.DoNotFlush, out ulong fine)) break;
                _occlusionInFlight.Dequeue();
                head.Pending = false;
                // Hidden counts consecutive zero-sample answers, and any visible sample resets it
                // to 0.
                head.Hidden = fine == 0 ? head.Hidden + 1 : 0;
                // The near answer is true when the pinned-depth pass counted more samples than the
                // viewport-share limit.
                head.AnswerNear = near > _occlusionNearLimit;
                // The pose recorded when the query was asked becomes the answer's pose, so Hides
                // compares the current camera against the view the query was actually rendered
                // from.
                head.AnswerEye = head.AskedEye;
                head.AnswerForward = head.AskedForward;
                head.AnswerWhole = head.AskedWhole;
            }
            // Entries that are not pending and have gone unseen for more than 240 frames are
            // collected first and removed after the loop, because a dictionary cannot be modified
            // while it is enumerated.
            foreach (var (key, state) in _occlusion)
                if (!state.Pending && _occlusionFrame - state.Seen > 240)
                    (remove ??= new List<OcclusionKey>()).Add(key);
            if (remove is not null)
                foreach (var key in remove)
                {
                    _occlusion[key].Query?.Dispose(); _occlusion[key].Near?.Dispose();
                    _occlusion.Remove(key);
                }
        }
        /// <summary>
        /// Whole planet meshes always use index 0 in their occlusion key.
        /// </summary>
        bool PlanetOccluded(object item, Vector3 minimum, Vector3 maximum) =>
            PlanetaryOcclusionCulling && Occluded(item, 0, minimum, maximum);
        /// <summary>
        /// Every call queues the box as a candidate for this frame's IssuePlanetOcclusion. A key
        /// with no state yet reports visible.
        /// </summary>
        internal bool Occluded(object item, int index, Vector3 minimum, Vector3 maximum)
        {
            var key = new OcclusionKey(item, index, _occlusionLocal);
            _occlusionCandidates.Add((key, minimum, maximum));
            // Do not fade on the first unproven answer.
            if (!_occlusion.TryGetValue(key, out var state)) return false;
            bool hidden = Hides(state);
            // Doubt counters record items that already had at least two hidden answers and were
            // seen recently, but that Hides rejected. Each is classed as an edge case if the box
            // was not wholly in view, as near if the near answer was set, and otherwise as a
            // camera move or turn.
            if (!hidden && state.Hidden >= 2 && state.Seen >= _occlusionFrame - 2)
            {
                if (!state.AnswerWhole) LastOcclusionDoubtEdge++;
                else if (state.AnswerNear) LastOcclusionDoubtNear++;
                else LastOcclusionDoubtMoved++;
            }
            return hidden;
        }
        /// <summary>
        /// Unlike Occluded, this adds no candidate, so it only reflects answers for keys that were
        /// queued through Occluded.
        /// </summary>
        bool PlanetHidden(object item) => PlanetaryOcclusionCulling &&
            _occlusion.TryGetValue(new OcclusionKey(item, 0, _occlusionLocal), out var state) && Hides(state);
        /// <summary>
        /// An item hides only after two consecutive hidden answers and a sighting within the last
        /// two frames. The camera must also have moved and turned within tolerance since the query.
        /// The larger OcclusionMove distance applies only when the box was wholly in view and not
        /// near; otherwise the still limits apply.
        /// </summary>
        bool Hides(OcclusionState state) => state.Hidden >= 2 && state.Seen >= _occlusionFrame - 2
            && _occlusionEye.RelativeTo(state.AnswerEye).Length() <= (state.AnswerWhole ? state.AnswerNear ? OcclusionStillMove : OcclusionMove : OcclusionStillMove) &&
            Vector3.Dot(_occlusionForward, state.AnswerForward) >= (state.AnswerWhole ? OcclusionTurn : OcclusionStillTurn);
        /// <summary>
        /// True only when all eight corners are in front of the camera (w &gt; 0) and inside the
        /// x/y clip bounds; depth is not checked.
        /// </summary>
        static bool WhollyInView(Vector3 min, Vector3 max, in Matrix4x4 viewProjection)
        {
            for (int i = 0; i < 8; i++)
            {
                var p = Vector4.Transform(new Vector4((i & 1) != 0 ? max.X : min.X,
                    (i & 2) != 0 ? max.Y : min.Y, (i & 4) != 0 ? max.Z : min.Z, 1), viewProjection);
                if (p.W <= 0 || MathF.Abs(p.X) > p.W || MathF.Abs(p.Y) > p.W) return false;
            }
            return true;
        }
        /// <summary>
        /// Must follow the frame's drawing, because it queries only the candidates gathered by
        /// Occluded and tests them against the depth already written.
        /// </summary>
        internal void IssuePlanetOcclusion(Matrix4x4 nearViewProjection, Vector3 eye, ref FrameCB frame, Viewport viewport)
        {
            LastOcclusionQueries = 0;
            if (_occlusionCandidates.Count == 0) return;
            var ctx = _gd.Ctx;
            // The rasterizer, blend and depth states are created once on first use and then
            // reused. The blend state's zero write mask stops any colour writes, and neither depth
            // state writes depth.
            _occlusionRaster ??= _gd.Device.CreateRasterizerState(OcclusionRaster);
            if (_occlusionBlend is null)
            {
                var blend = new BlendDescription(Blend.One, Blend.Zero);
                blend.RenderTarget[0].RenderTargetWriteMask = 0;
                _occlusionBlend = _gd.Device.CreateBlendState(blend);
            }
            _occlusionNearer ??= _gd.Device.CreateDepthStencilState(new DepthStencilDescription
            { DepthEnable = true, DepthWriteMask = DepthWriteMask.Zero, DepthFunc = ComparisonFunction.Greater });
            _occlusionNearerReversed ??= _gd.Device.CreateDepthStencilState(new DepthStencilDescription
            { DepthEnable = true, DepthWriteMask = DepthWriteMask.Zero, DepthFunc = ComparisonFunction.Less });
            // Converts the share into a pixel count; for example, a share of 0.01 on a 1920×1080
            // viewport would give 20736 samples.
            _occlusionNearLimit = (ulong)(viewport.Width * viewport.Height * OcclusionNearShare);
            _occlusionVertices.Clear();
            // The draws below read 36 vertices per candidate starting at i*36, so each candidate's
            // corner list must add exactly 36 vertices in candidate order.
            foreach (var candidate in _occlusionCandidates)
                foreach (int corner in OcclusionBoxCorners)
                    _occlusionVertices.Add(new Vector3((corner & 1) != 0 ? candidate.Maximum.X : candidate.Minimum.X,
                        (corner & 2) != 0 ? candidate.Maximum.Y : candidate.Minimum.Y,
                        (corner & 4) != 0 ? candidate.Maximum.Z : candidate.Minimum.Z));
            // 12 bytes is one Vector3 per vertex.
            EnsureBuf(ref _occlusionBoxes, ref _occlusionBoxCapacity, _occlusionVertices.Count, 12, 1024);
            UploadList(_occlusionBoxes!, _occlusionVertices, _occlusionBoxCapacity, 12);
            frame.ViewProj = nearViewProjection;
            _gd.UpdateFrameCB(in frame);
            ctx.IASetInputLayout(_gd.SolidLayout);
            ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            ctx.IASetVertexBuffer(0, _occlusionBoxes, 12, 0);
            // The query pass uses the solid-pass vertex transform and no pixel
            // shader; rasterisation alone counts the samples.
            ctx.VSSetShader(_gd.SolidVS);
            ctx.PSSetShader(null);
            ctx.RSSetState(_occlusionRaster);
            ctx.OMSetBlendState(_occlusionBlend!);
            // The first pass tests the boxes against the scene depth without writing, so its
            // sample count is the box area left visible.
            ctx.OMSetDepthStencilState(NativeDepthReadOnly);
            _occlusionAsked.Clear();
            for (int i = 0; i < _occlusionCandidates.Count; i++)
            {
                var candidate = _occlusionCandidates[i];
                // State is created on a key's first appearance, and Seen is refreshed every frame
                // the item is a candidate.
                if (!_occlusion.TryGetValue(candidate.Key, out var state))
                    _occlusion[candidate.Key] = state = new OcclusionState();
                state.Seen = _occlusionFrame;
                // A box around the camera itself is no proof of occlusion.
                if (eye.X > candidate.Minimum.X - 1 && eye.X < candidate.Maximum.X + 1 &&
                    eye.Y > candidate.Minimum.Y - 1 && eye.Y < candidate.Maximum.Y + 1 &&
                    eye.Z > candidate.Minimum.Z - 1 && eye.Z < candidate.Maximum.Z + 1)
                {
                    state.Hidden = 0;
                    continue;
                }
                // Each key has at most one query outstanding, so pending keys are not asked again.
                if (state.Pending) continue;
                state.Query ??= _gd.Device.CreateQuery(new QueryDescription(QueryType.Occlusion, QueryFlags.None));
                ctx.Begin(state.Query);
                ctx.Draw(36, (uint)(i * 36));
                ctx.End(state.Query);
                state.Pending = true;
                state.Asked = _occlusionFrame;
                LastOcclusionQueries++;
                _occlusionInFlight.Enqueue(state);
                state.AskedEye = _occlusionEye;
                state.AskedForward = _occlusionForward;
                // The pinned depth comes from a point along the view direction at OcclusionNear
                // times the distance to the box's nearest point. For example, with the box 10
                // units away and a factor of 0.5, the point is 5 units ahead. Its depth is clamped
                // to [0,1], or 0 when it is behind the camera.
                state.AskedWhole = WhollyInView(candidate.Minimum, candidate.Maximum, in nearViewProjection);
                var p = Vector4.Transform(new Vector4(eye +
                    _occlusionForward * ((Vector3.Clamp(eye, candidate.Minimum, candidate.Maximum) - eye).Length() * OcclusionNear), 1), nearViewProjection);
                _occlusionAsked.Add((i, p.W > 0 ? Math.Clamp(p.Z / p.W, 0, 1) : 0));
            }

            // Second pass: the viewport pins every box fragment to that depth. Greater, or Less
            // under reversed depth, with no writes counts samples where stored scene depth lies
            // nearer than the pinned plane.
            ctx.OMSetDepthStencilState(_nativeReversedDepth ? _occlusionNearerReversed : _occlusionNearer);
            foreach (var (index, exactDepth) in _occlusionAsked)
            {
                var state = _occlusion[_occlusionCandidates[index].Key];
                state.Near ??= _gd.Device.CreateQuery(new QueryDescription(QueryType.Occlusion, QueryFlags.None));
                ctx.RSSetViewport(new Viewport(viewport.X, viewport.Y, viewport.Width, viewport.Height, exactDepth, exactDepth));
                ctx.Begin(state.Near);
                ctx.Draw(36, (uint)(index * 36));
                ctx.End(state.Near);
            }
            // Restores the full viewport and the default world raster, blend, depth, layout and
            // shader state for later passes.
            ctx.RSSetViewport(viewport);
            ctx.RSSetState(_gd.RasterNoCull);
            ctx.OMSetBlendState(_gd.BlendOpaque);
            ctx.OMSetDepthStencilState(NativeDepthDefault);
            ctx.IASetInputLayout(_gd.WorldLayout);
            ctx.VSSetShader(_gd.WorldVS);
            ctx.PSSetShader(_gd.WorldPSOpaque);
        }
        /// <summary>
        /// Releases every query and GPU state object and empties all occlusion collections. The
        /// states are lazily recreated when the next queries are issued.
        /// </summary>
        void DisposePlanetOcclusion()
        {
            foreach (var state in _occlusion.Values) { state.Query?.Dispose(); state.Near?.Dispose(); }
            _occlusion.Clear(); _occlusionCandidates.Clear(); _occlusionInFlight.Clear(); _occlusionAsked.Clear();
            _occlusionBoxes?.Dispose(); _occlusionBoxes = null; _occlusionBoxCapacity = 0;
            _occlusionRaster?.Dispose(); _occlusionRaster = null;
            _occlusionBlend?.Dispose(); _occlusionBlend = null;
            _occlusionNearer?.Dispose(); _occlusionNearer = null;
            _occlusionNearerReversed?.Dispose(); _occlusionNearerReversed = null;
        }
        public int LastPlanetaryPartInstances { get; private set; }
        public int LastPlanetaryPartDrawCalls { get; private set; }
        public int LastPlanetaryPartPrototypes => _planetPartPrototypes.Count;
        public long PlanetaryPartPrototypeGpuBytes => _planetPartPrototypes.Values.Sum(p => p.Bytes);
        /// <summary>
        /// Instance memory is the instance count times the instance stride, summed over every batch
        /// of every view.
        /// </summary>
        public long PlanetaryPartInstanceGpuBytes => _planetPartViews.Values.Sum(p => p.Batches.Sum(b => b.Count * (long)PlanetPartInstance.Stride));
        /// <summary>
        /// Distant-component memory adds the horizon part meshes, found by key prefix, to the
        /// prototype and instance totals.
        /// </summary>
        public long PlanetaryDistantComponentGpuBytes => _planetGpu.Where(p => p.Key.StartsWith("planet:parts:horizon:", StringComparison.Ordinal))
                .Sum(p => p.Value.BufferBytes) + PlanetaryPartPrototypeGpuBytes + PlanetaryPartInstanceGpuBytes;
        /// <summary>
        /// Appended to the world shader source. Integral values of instancePose.w become exact
        /// quarter-turn swizzles; for example, 1 maps (x,y,z) to (-z,y,x). Fractional values rotate
        /// by w·π/2 about Y. Extra.y &gt; 0 switches output to logarithmic depth. Light is
        /// multiplied by shade.x, and local light takes the larger of its own value and shade.y.
        /// </summary>
        internal static string PlanetPartShaderSource => Shaders.World + @"
struct VSPartIn {
    float3 pos:POSITION; float2 uv:TEXCOORD0; float light:LIGHT;
    float4 rect:TEXCOORD1; float localLight:TEXCOORD2;
    float4 instancePose:INSTANCEPOSE; float2 instanceShade:INSTANCESHADE;
};
PSIn VSPlanetPart(VSPartIn i) {
    // Whole quarter turns stay exact; scenery may carry a fractional yaw.
    float whole=floor(i.instancePose.w+0.5);
    int turn=((int)whole)&3;
    float3 p=i.pos;
    if(i.instancePose.w!=whole) {
        float angle=i.instancePose.w*1.5707963;
        float cs=cos(angle), sn=sin(angle);
        p=float3(i.pos.x*cs-i.pos.z*sn,i.pos.y,i.pos.x*sn+i.pos.z*cs);
    }
    else if(turn==1) p=float3(-i.pos.z,i.pos.y,i.pos.x);
    else if(turn==2) p=float3(-i.pos.x,i.pos.y,-i.pos.z);
    else if(turn==3) p=float3(i.pos.z,i.pos.y,-i.pos.x);
    p+=i.instancePose.xyz;
    PSIn o;
    o.pos=mul(float4(p,1),ViewProj);
    // Colour uses far logarithmic depth; the near occluder pass uses the same geometry with ordinary depth.
    if(Extra.y>0) o.pos.z=log2(max(1.0,o.pos.w+1.0))*Extra.y*o.pos.w;
    o.uv=i.uv; o.rect=i.rect;
    o.light=i.light*i.instanceShade.x;
    o.localLight=max(i.localLight,i.instanceShade.y);
    o.wpos=p;
    return o;
}";
        /// <summary>
        /// Each instance takes 8 floats: part index, colour, x, y, z, yaw in quarter turns, and two
        /// shade values. Any non-finite value, a non-integral or out-of-range index, an unsupported
        /// or non-integral colour, or a yaw outside [0,4) throws. Instances are grouped by (index,
        /// colour), one group per pair.
        /// </summary>
        internal static PlanetPartInstances[] PackPlanetPartInstances(float[]? objects)
        {
            if (objects is null || objects.Length == 0) return Array.Empty<PlanetPartInstances>();
            if (objects.Length % 8 != 0) throw new ArgumentException("Incomplete planetary component instance.", nameof(objects));
            var groups = new Dictionary<(int, int), List<PlanetPartInstance>>();
            for (int o = 0; o < objects.Length; o += 8)
            {
                for (int i = 0; i < 8; i++) if (!float.IsFinite(objects[o + i]))
                        throw new ArgumentException("Non-finite planetary component instance.", nameof(objects));
                int index = (int)objects[o], colour = (int)objects[o + 1];
                float yaw = objects[o + 5];
                if (index != objects[o] || index < 0 || index >= BrickPartCatalog.Parts.Count ||
                    colour != objects[o + 1] || !BrickPartCatalog.Parts[index].SupportsColour(colour) ||
                    yaw < 0 || yaw >= 4) throw new ArgumentException("Unverified planetary component instance.", nameof(objects));
                var key = (index, colour);
                if (!groups.TryGetValue(key, out var list)) groups[key] = list = new List<PlanetPartInstance>();
                list.Add(new PlanetPartInstance
                {
                    Pose = new Vector4(objects[o + 2], objects[o + 3], objects[o + 4], yaw),
                    Shade = new Vector2(objects[o + 6], objects[o + 7])
                });
            }
            return groups.Select(g => new PlanetPartInstances(g.Key.Item1, g.Key.Item2, g.Value.ToArray())).ToArray();
        }
        /// <summary>
        /// Transforms all eight prototype-box corners by every instance and takes the enclosing
        /// box; an empty span gives a zero box.
        /// </summary>
        internal static (Vector3 Minimum, Vector3 Maximum) PlanetPartInstanceBounds(
            Vector3 minimum, Vector3 maximum, ReadOnlySpan<PlanetPartInstance> instances)
        {
            if (instances.Length == 0) return (Vector3.Zero, Vector3.Zero);
            var lower = new Vector3(float.PositiveInfinity);
            var upper = new Vector3(float.NegativeInfinity);
            foreach (var instance in instances) for (int corner = 0; corner < 8; corner++)
                {
                    var point = instance.Transform(new Vector3((corner & 1) == 0 ? minimum.X : maximum.X,
                        (corner & 2) == 0 ? minimum.Y : maximum.Y,
                        (corner & 4) == 0 ? minimum.Z : maximum.Z));
                    lower = Vector3.Min(lower, point); upper = Vector3.Max(upper, point);
                }
            return (lower, upper);
        }
        /// <summary>
        /// Prototypes are cached per index, colour and stud flag. Bytes is an estimate of 44 per
        /// vertex plus 4 per index. If a buffer creation fails, the partial prototype is disposed
        /// and the exception rethrown, so nothing is cached.
        /// </summary>
        PlanetPartPrototype PlanetPartMesh(int index, int colour, bool studs = false)
        {
            var key = (index, colour, studs);
            if (_planetPartPrototypes.TryGetValue(key, out var existing)) return existing;
            var mesh = BrickPartMeshBuilder.Build(_gd.Atlas, BrickPartCatalog.Parts[index].PartId, colour, studs, studs);
            var vertices = mesh.Opaque.ToArray(); var indices = mesh.OpaqueIdx.ToArray();
            var prototype = new PlanetPartPrototype
            {
                IndexCount = indices.Length,
                Bytes = vertices.Length * 44L + indices.Length * 4L,
                Min = new Vector3(float.PositiveInfinity),
                Max = new Vector3(float.NegativeInfinity)
            };
            foreach (var vertex in vertices) { prototype.Min = Vector3.Min(prototype.Min, vertex.Pos); prototype.Max = Vector3.Max(prototype.Max, vertex.Pos); }
            try
            {
                prototype.VertexBuffer = Vb(vertices, vertices.Length * Vertex.Stride);
                prototype.IndexBuffer = Ib(indices);
                _planetPartPrototypes.Add(key, prototype);
                return prototype;
            }
            catch { prototype.Dispose(); throw; }
        }
    }
}
