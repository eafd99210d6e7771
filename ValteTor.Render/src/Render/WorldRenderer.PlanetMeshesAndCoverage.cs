/*
 * Draws planetary terrain for a frame: each chunk's mesh, its optional ground studs, the aimed-at
 * block's highlight and crack overlay, plus cloud and box geometry unpacked from packed float
 * arrays. Stud meshes are built lazily while a viewer is inside PlanetaryGroundStudDistance and
 * freed when every local player is beyond it. A coverage mask texture and a road height mask let
 * the pixel shaders discard terrain pixels under covered cells or roads. SetPlanetCoverage must
 * run before BindPlanetCoverage, because it creates the constant buffer that BindPlanetCoverage
 * writes. Far chunks use a logarithmic depth that the vertex and pixel shaders compute with the
 * same formula.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Threading.Channels;
using ValteTor.Common;
using ValteTor.Common.Browser;
using ValteTor.Core;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using D3D11 = Vortice.Direct3D11.D3D11;
using DXFormat = Vortice.DXGI.Format;
using Size = System.Drawing.Size;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : System.IDisposable
{
    // Keeps aim and trains in one command set. Draw parts; the cylindrical presentation supplies the earth.
    void DrawPlanetaryAim(Simulation sim, int local, PlanetVector origin)
    {
        // In the Parts edition the brick part target replaces the block highlight and crack
        // overlay entirely.
        if (sim.Edition == WorldEdition.Parts)
        { DrawBrickPartTarget(sim, local, origin); return; }
        var hit = sim.PlanetaryAim(local);
        if (!hit.Hit) return;
        // Cell coordinates are offsets from the body's centre, so this is the block's minimum
        // corner in planet space; RelativeTo then turns it into a float offset from the camera
        // origin.
        var origin2 = PlanetaryUniverse.Body(hit.Cell.Body).Center + new PlanetVector(hit.Cell.X, hit.Cell.Y, hit.Cell.Z);
        var minimum = origin2.RelativeTo(origin);
        // Bit 4 selects X, bit 2 Y and bit 1 Z; the box is grown by 0.003 on every side so the
        // overlay sits just outside the block faces. For example corner 5 (binary 101) gives
        // (1.003, -0.003, 1.003).
        Vector3 Corner(int corner) => minimum + new Vector3(
            (corner & 4) == 0 ? -0.003f : 1.003f,
            (corner & 2) == 0 ? -0.003f : 1.003f,
            (corner & 1) == 0 ? -0.003f : 1.003f);

        // The larger of the two mining progress values decides the stage; a negative stage means
        // no crack overlay is drawn.
        var crack = Simulation.CrackStage(Math.Max(sim.PlanetaryMiningProgressFor(local), sim.MiningProgressFor(local)));
        var ctx = _gd.Ctx;
        if (crack >= 0)
        {
            // Crack tiles are addressed as consecutive entries after CrackStage1, one per stage.
            _gd.Atlas.GetUV(Tile.CrackStage1 + crack, out float u0, out float v0, out float u1, out float v1);
            // The scratch list is reused across calls and must be emptied before the six faces are
            // appended.
            _planetVertices.Clear();
            for (int f = 0; f < 6; ++f)
            {
                var idx = FaceIdx[f];
                Quad(_planetVertices, Corner(idx[0]), Corner(idx[1]), Corner(idx[2]), Corner(idx[3]), u0, v0, u1, v1, FaceLit[f]);
            }
            DrawPlanetDynamic();
        }
        // Twelve cube edges, four parallel to each axis, give 24 line endpoints in _hlBuf.
        int cnt = 0;
        for (int axis = 0; axis < 3; ++axis)
            for (int u = 0; u < 2; ++u)
                for (int v = 0; v < 2; ++v)
                {
                    // u and v pick one of four edges: u * 1.01 - 0.005 gives -0.005 or 1.005, and
                    // the edge spans 1.01 along the axis, so the outline sits slightly outside the
                    // crack overlay.
                    Vector3 start = axis switch
                    {
                        0 => new Vector3(-0.005f, u * 1.01f - 0.005f, v * 1.01f - 0.005f),
                        1 => new Vector3(u * 1.01f - 0.005f, -0.005f, v * 1.01f - 0.005f),
                        _ => new Vector3(u * 1.01f - 0.005f, v * 1.01f - 0.005f, -0.005f)
                    };
                    var end = start + axis switch { 0 => Vector3.UnitX, 1 => Vector3.UnitY, _ => Vector3.UnitZ } * 1.01f;
                    _hlBuf[cnt++] = minimum + start; _hlBuf[cnt++] = minimum + end;
                }
        EnsureBuf(ref _hlVb, ref _hlCap, cnt, 12, 64);
        this.Upload(_hlVb!, _hlBuf, _hlCap, 12);
        ctx.IASetInputLayout(_gd.SolidLayout);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.LineList);
        ctx.VSSetShader(_gd.SolidVS);
        ctx.PSSetShader(_gd.SolidGhostPS);
        // The outline is depth tested against the scene but does not write depth.
        ctx.OMSetDepthStencilState(NativeDepthReadOnly);
        ctx.OMSetBlendState(_gd.BlendAlpha);
        ctx.IASetVertexBuffer(0, _hlVb, 12);
        ctx.Draw((uint)cnt, 0);
        // Only the input layout, topology and vertex shader are put back for the terrain draws
        // that follow; pixel shader, depth and blend state are left as set here.
        ctx.IASetInputLayout(_gd.WorldLayout);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(_gd.WorldVS);
    }

    void DrawPlanetMesh(PlanetGpu entry, Matrix4x4 viewProjection, PlanetVector origin, PlanetVector eye, ref FrameCB frame)
    {
        // A chunk with no indices and no stud data has nothing to draw, so no state is touched.
        if (entry.IndexCount == 0 && entry.StudSource == null && entry.StudPatches.Length == 0) return;
        var ctx = _gd.Ctx;
        // Translating by the anchor's offset from the origin keeps vertex coordinates small enough
        // for float precision.
        frame.ViewProj = Matrix4x4.CreateTranslation(entry.Anchor.RelativeTo(origin)) * viewProjection;
        BindSunLighting(entry.Anchor, true, !entry.Far, surface: true);
        BindNativePresentation(entry.Anchor.RelativeTo(_townAnchor) + _townCentre,
            !entry.Far || entry.GroundQuads || entry.GroundPage, false, entry.Far, entry.GroundPage);
        // The camera position is given in the chunk's local space; the existing W component is
        // kept.
        frame.CamPos = new Vector4(eye.RelativeTo(entry.Anchor), frame.CamPos.W);
        _gd.UpdateFrameCB(in frame);
        ctx.IASetVertexBuffer(0, entry.VertexBuffer, Vertex.Stride);
        ctx.IASetIndexBuffer(entry.IndexBuffer, DXFormat.R32_UInt, 0);
        if (!entry.Far && entry.GroundStudCount > 0 && PlanetaryGroundStudDistance > 0)
        {
            var local = eye.RelativeTo(entry.Anchor);
            // Clamping the eye to the chunk's bounds gives the nearest point of the box, so the
            // distance is zero when the eye is inside.
            var near = Vector3.Clamp(local, entry.Minimum, entry.Maximum);
            if (Vector3.Distance(local, near) > PlanetaryGroundStudDistance)
            {
                // While studs are skipped, Extra.W is 1 in the Parts edition and 0 otherwise, and
                // is restored after the two draws.
                float restore = frame.Extra.W;
                frame.Extra.W = _gd.Atlas.Edition == WorldEdition.Parts ? 1f : 0f;
                _gd.UpdateFrameCB(in frame);
                // Indices [GroundStudStart, end) hold the ground studs and are skipped. For
                // example start 300, count 600, IndexCount 1200 draws 300 indices from 0 and 300
                // from 900.
                int end = entry.GroundStudStart + entry.GroundStudCount;
                if (entry.GroundStudStart > 0) ctx.DrawIndexed((uint)entry.GroundStudStart, 0, 0);
                if (end < entry.IndexCount) ctx.DrawIndexed((uint)(entry.IndexCount - end), (uint)end, 0);
                frame.Extra.W = restore;
                _gd.UpdateFrameCB(in frame);
                LastPlanetaryTriangles += (entry.IndexCount - entry.GroundStudCount) / 3;
                LastDrawCalls += 2;
                LastDrawnChunks++;
                LastPlanetaryStudFreeChunks++;
                // Each return path unbinds the presentation so later draws do not inherit this
                // chunk's settings.
                BindNativePresentation(default, false, false);
                return;
            }
        }
        float studRestore = frame.Extra.W;
        // This may build the stud buffers now, and it returns false when the chunk is out of range
        // or has no studs.
        bool studs = EnsurePlanetStuds(entry, eye);
        // In the Parts edition a chunk that has stud data but no stud mesh this frame is
        // drawn with Extra.W = 1; the original value is put back once after the draws.
        if ((entry.StudSource != null || entry.StudPatches.Length > 0) && !studs
            && _gd.Atlas.Edition == WorldEdition.Parts)
        { frame.Extra.W = 1; _gd.UpdateFrameCB(in frame); LastPlanetaryStudFreeChunks++; }
        // The base mesh is drawn first, and the separate stud buffers follow with their own
        // presentation binding.
        if (entry.IndexCount > 0) ctx.DrawIndexed((uint)entry.IndexCount, 0, 0);
        if (studs)
        {
            BindNativePresentation(entry.Anchor.RelativeTo(_townAnchor) + _townCentre, true, true);
            ctx.IASetVertexBuffer(0, entry.StudVertexBuffer!, Vertex.Stride);
            ctx.IASetIndexBuffer(entry.StudIndexBuffer, DXFormat.R32_UInt, 0);
            ctx.DrawIndexed((uint)entry.StudIndexCount, 0, 0);
            LastPlanetaryTriangles += entry.StudIndexCount / 3; LastDrawCalls++;
        }
        // The constant buffer is re-uploaded only when Extra.W was changed above.
        if (frame.Extra.W != studRestore) { frame.Extra.W = studRestore; _gd.UpdateFrameCB(in frame); }
        LastPlanetaryTriangles += entry.IndexCount / 3;
        LastDrawCalls++;
        // Far chunks add triangles and draw calls but are not counted as drawn chunks.
        if (!entry.Far) LastDrawnChunks++;
        BindNativePresentation(default, false, false);
    }

    /// <summary>
    /// Frees stud buffers of every chunk farther than PlanetaryGroundStudDistance from each active
    /// local player in slots 1 to 4; a distance of zero or less keeps them all.
    /// </summary>
    void ReleaseDistantPlanetStuds(Simulation sim)
    {
        foreach (var entry in _planetGpu.Values)
        {
            if (entry.StudIndexCount <= 0 || PlanetaryGroundStudDistance <= 0) continue;
            bool needed = false;
            for (int player = 1; player <= 4 && !needed; ++player)
                if (sim.IsLocalPlayerActive(player))
                    needed = PlanetStudDistance(entry, sim.Planetary.Actor(player).ViewEye) <= PlanetaryGroundStudDistance;
            if (!needed) entry.ReleaseStuds();
        }
    }

    /// <summary>
    /// Distance from the eye to the chunk's bounding box in chunk-local coordinates, zero when the
    /// eye is inside.
    /// </summary>
    static float PlanetStudDistance(PlanetGpu entry, PlanetVector eye)
    {
        var local = eye.RelativeTo(entry.Anchor);
        var near = Vector3.Clamp(local, entry.Minimum, entry.Maximum);
        return Vector3.Distance(local, near);
    }

    /// <summary>
    /// Returns whether stud buffers exist after the call, building them on first use from the
    /// encoded source and the patch list.
    /// </summary>
    bool EnsurePlanetStuds(PlanetGpu entry, PlanetVector eye)
    {
        if ((entry.StudSource == null && entry.StudPatches.Length == 0)
            || (PlanetaryGroundStudDistance > 0
                && PlanetStudDistance(entry, eye) > PlanetaryGroundStudDistance)) return false;
        // Once built, buffers are reused until ReleaseStuds clears StudIndexCount.
        if (entry.StudIndexCount > 0) return true;
        // Without a StudSource the mesh starts empty, and patches alone can still produce studs.
        var (vertices, indices) = entry.StudSource?.Decode() ?? ([], []);
        if (entry.StudPatches.Length > 0)
        {
            var generated = new MeshData();
            generated.Opaque.AddRange(vertices); generated.OpaqueIdx.AddRange(indices);
            var patches = entry.StudPatches;
            // Each patch is eight floats: origin at 0 to 2, cell counts along X and Z at 3 and 4,
            // tile at 5, and two values passed to EmitStud at 6 and 7. Every top stud of part
            // "3022" is emitted in each cell, offset from the cell centre (+0.5) by the stud's X
            // and Z.
            for (int i = 0; i < patches.Length; i += 8)
                for (int x = 0; x < patches[i + 3]; ++x) for (int z = 0; z < patches[i + 4]; ++z)
                    foreach (var stud in BrickPartCatalog.GetPart("3022").TopStuds)
                        BrickPartMeshBuilder.EmitStud(generated, _gd.Atlas!, (Tile)(int)patches[i + 5],
                            new(patches[i] + x + 0.5f + (float)stud.X, patches[i + 1],
                                patches[i + 2] + z + 0.5f + (float)stud.Z), patches[i + 6], patches[i + 7]);
            (vertices, indices) = (generated.Opaque.ToArray(), generated.OpaqueIdx.ToArray());
        }
        // Empty stud data allocates nothing and counts as no studs.
        if (indices.Length == 0) return false;
        // Chunks within 12000 units of the town anchor are reshaped by Mosaic when Profile.W
        // exceeds 0.5, and the result can be empty, hence the second check.
        if (_presentation.Profile.W > .5 && entry.Anchor.RelativeTo(_townAnchor).LengthSquared() < 12000f * 12000f)
            (vertices, indices) = NativeGroundStudMesh.Mosaic(vertices, indices, entry.Anchor.RelativeTo(_townAnchor) + _townCentre);
        if (indices.Length == 0) return false;
        // If either buffer fails to be created, whatever was assigned is released before the
        // exception continues.
        try
        {
            entry.StudVertexBuffer = this.Vb(vertices, vertices.Length * Vertex.Stride);
            entry.StudIndexBuffer = Ib(indices);
            entry.StudIndexCount = indices.Length;
            // Indices are 32-bit, so each costs 4 bytes in the accounting.
            entry.StudBufferBytes = (long)vertices.Length * Vertex.Stride + (long)indices.Length * 4;
            return true;
        }
        catch { entry.ReleaseStuds(); throw; }
    }

    /// <summary>
    /// Uploads the scratch vertex list into a growable dynamic buffer and draws it unindexed with
    /// whatever pipeline state is bound.
    /// </summary>
    void DrawPlanetDynamic()
    {
        if (_planetVertices.Count == 0) return;
        EnsureBuf(ref _planetDynamic, ref _planetDynamicCapacity, _planetVertices.Count, Vertex.Stride,
            1024);
        UploadList(_planetDynamic!, _planetVertices, _planetDynamicCapacity, Vertex.Stride);
        _gd.Ctx.IASetVertexBuffer(0, _planetDynamic!, Vertex.Stride);
        _gd.Ctx.Draw((uint)_planetVertices.Count, 0);
    }

    /// <summary>
    /// Compiled once. The world vertex shader text is patched so z becomes log2(max(1, w + 1)) *
    /// Extra.y * w; after the divide by w the depth is log2(w + 1) * Extra.y, so w = 1023 gives 10
    /// * Extra.y. The search is exact and ordinal, so it must match the line in Shaders.World
    /// character for character.
    /// </summary>
    void EnsurePlanetFarShader()
    {
        if (_planetFarVs != null) return;
        var compile = Compiler.Compile(
            Shaders.World.Replace("o.pos   = mul(float4(i.pos,1), ViewProj);",
                "o.pos = mul(float4(i.pos,1), ViewProj); o.pos.z = log2(max(1.0, o.pos.w + 1.0)) * Extra.y * o.pos.w;",
                StringComparison.Ordinal), "VS", "planet-far.hlsl", "vs_4_0", out var blob, out var errors);
        using (blob) using (errors)
        {
            // A compile failure throws with the compiler's error text; the blobs are disposed
            // either way.
            if (compile.Failure) throw new InvalidOperationException("De planeetshader kon niet worden gemaakt: " + errors?.AsString());
            _planetFarVs = _gd.Device.CreateVertexShader(blob!.AsSpan());
        }
    }

    /// <summary>
    /// Each vertex takes 11 floats, and a trailing partial record is dropped by the integer
    /// division, so 25 floats give 2 vertices.
    /// </summary>
    static Vertex[] UnpackPlanetVertices(float[] data)
    {
        var vertices = new Vertex[data.Length / 11];
        for (int index = 0; index < vertices.Length; ++index) vertices[index] = UnpackPlanetVertex(data, index * 11);
        return vertices;
    }

    /// <summary>
    /// Floats 0 to 2 are the position, 3 and 4 a 2D value, 5 a scalar, 6 to 9 a Vector4 and 10 a
    /// final scalar, in constructor order.
    /// </summary>
    static Vertex UnpackPlanetVertex(float[] data, int o) => new(F(data, o), new(data[o + 3], data[o + 4]),
        data[o + 5], new Vector4(data[o + 6], data[o + 7], data[o + 8], data[o + 9]), data[o + 10]);

    static Vector3 F(IReadOnlyList<float> data, int offset) => new(data[offset], data[offset + 1], data[offset + 2]);

    /// <summary>
    /// Each 15-float record is one box: edge vectors at 0, 3 and 6, minimum corner at 9, tile at
    /// 12, a light scale at 13 and local light at 14. The loop condition stops before an incomplete
    /// record.
    /// </summary>
    void UnpackPlanetBoxes(float[] data, List<Vertex> output)
    {
        var corners = new Vector3[8];
        for (int o = 0; o + 14 < data.Length; o += 15)
        {
            var u = F(data, o); var v = F(data, o + 3); var w = F(data, o + 6); var min = F(data, o + 9);
            // Same bit layout as the aim box: bit 4 adds u, bit 2 adds v and bit 1 adds w to the
            // minimum corner.
            for (int corner = 0; corner < 8; ++corner)
                corners[corner] = min + ((corner & 4) == 0 ? Vector3.Zero : u) + ((corner & 2) == 0 ? Vector3.Zero : v) + ((corner & 1) == 0 ? Vector3.Zero : w);
            _gd.Atlas!.GetUV((Tile)(int)data[o + 12], out float u0, out float v0, out float u1, out float v1);
            for (int face = 0; face < 6; ++face)
            {
                var idx = FaceIdx[face];
                int first = output.Count;
                Quad(output, corners[idx[0]], corners[idx[1]], corners[idx[2]], corners[idx[3]], u0, v0, u1, v1, FaceLit[face] * data[o + 12 + 1]);
                for (int index = first; index < output.Count; ++index)
                {
                    // LocalLight is overwritten on every vertex the face's Quad appended, starting
                    // from the count taken before it.
                    var vertex = output[index]; vertex.LocalLight = data[o + 14]; output[index] = vertex;
                }
            }
        }
    }

    /// <summary>
    /// Each 15-float record is one quad: half-extent vectors du and dv, an extra offset, a centre
    /// at 9, tile at 12, light at 13 and local light at 14. The drift moves every quad's centre by
    /// the same amount.
    /// </summary>
    void UnpackPlanetQuads(float[] data, List<Vertex> output, bool signedDistanceClouds = false,
        Vector3 drift = default)
    {
        // Cloud filtering and the cloud UV treatment apply only when requested and the atlas is
        // the Parts edition.
        bool cloudDistanceField = signedDistanceClouds && _gd.Atlas!.Edition == WorldEdition.Parts;
        for (int o = 0; o + 14 < data.Length; o += 15)
        {
            var du = F(data, o); var dv = F(data, o + 3); var offset = F(data, o + 6);
            var origin = F(data, o + 9) + drift;
            var tile = (Tile)(int)data[o + 12];
            if (cloudDistanceField)
            {
                var geometricNormal = Vector3.Cross(du, dv);
                var up = new Vector3(_sunConstants.Up.X, _sunConstants.Up.Y, _sunConstants.Up.Z);
                // A quad counts as ground when its normal is within about 45 degrees of up (|cos|
                // > 0.7) and it has a side shorter than 1.2 or near-equal side lengths (within
                // 0.2%). Such quads and opaque-white tiles are skipped and counted.
                bool ground = MathF.Abs(Vector3.Dot(geometricNormal, up)) > 0.7f * geometricNormal.Length()
                              && (MathF.Min(du.Length(), dv.Length()) < 1.2f
                                  || MathF.Abs(du.Length() - dv.Length()) < 0.002f * du.Length());
                if (NativeOpaqueWhite(tile) || ground) { LastNativeCloudQuadsSkipped++; continue; }
            }
            _gd.Atlas!.GetUV(tile, out float u0, out float v0, out float u1, out float v1);
            bool nativeFormula = cloudDistanceField && tile == Tile.Cloud;
            if (nativeFormula)
            {
                // The UV rectangle shrinks by 1/32 of its width and height on each side, so a
                // width of 0.0625 loses about 0.00195 at each edge.
                float inset = (u1 - u0) / 32, outset = (v1 - v0) / 32;
                u0 += inset; v0 += outset; u1 -= inset; v1 -= outset;
            }
            int first = output.Count;
            // Corners are centre ± du ± dv, and the offset moves only the +du+dv corner.
            Quad(output, origin - du - dv, origin - du + dv, origin + du + dv + offset, origin + du - dv,
                u0, v0, u1, v1, data[o + 13]);
            for (int index = first; index < output.Count; ++index)
            {
                var vertex = output[index];
                vertex.LocalLight = data[o + 14];
                if (nativeFormula) vertex.AtlasRect = new(0, 0, 0, -3);
                output[index] = vertex;
            }
        }
    }

    /// <summary>
    /// Releases every planetary GPU resource and nulls the lazily created fields so later calls
    /// rebuild them; entries are disposed before the dictionary is cleared.
    /// </summary>
    void DisposePlanetary()
    {
        DisposeNativeFarLand();
        DisposeNativeClouds();
        DisposePlanetCoverage();
        _planetViewerKeys.Clear();
        foreach (var entry in _planetGpu.Values) entry.Dispose();
        _planetGpu.Clear();
        DisposePlanetaryParts();
        _planetFarVs?.Dispose(); _planetFarVs = null;
        _planetDynamic?.Dispose(); _planetDynamic = null;
    }

    /// <summary>
    /// Adds an 80-byte constant buffer (five float4) at b1 and a mask at t1. CoverageInfo.z picks
    /// the plane: 0 projects onto yz with depth x, 2 onto xy with depth z, otherwise xz with depth
    /// y, in 16-unit cells. For example delta (40, 5, 20) with axis 1 gives cell (2, 1) and depth
    /// 5. Road pixels are discarded when blue exceeds 0.55 and local y lies between height - 0.12
    /// and height + 2, and PlanetPixelDepth matches the far vertex shader's log formula.
    /// </summary>
    internal static string PlanetCoverageShaderSource =>
        Shaders.World + """

cbuffer PlanetCoverage : register(b1) { float4 CoverageOrigin; float4 CoverageInfo; float4 RoadOrigin; float4 RoadBox; float4 RoadInfo; };
Texture2D CoverageMask : register(t1);
void DiscardPlanetCoverage(PSIn i) {
    if (CoverageInfo.w > 0.5) {
        float3 delta = i.wpos - CoverageOrigin.xyz;
        float2 projected = CoverageInfo.z < 0.5 ? delta.yz : (CoverageInfo.z > 1.5 ? delta.xy : delta.xz);
        float depth = CoverageInfo.z < 0.5 ? delta.x : (CoverageInfo.z > 1.5 ? delta.z : delta.y);
        int2 cell = int2(floor(projected / 16.0));
        if (abs(depth) < CoverageInfo.y && all(cell >= 0) && all(cell < (int)CoverageInfo.x)
            && CoverageMask.Load(int3(cell,0)).r > 0.5) discard;
    }
    if(RoadInfo.z>.5) {
        float3 local=i.wpos-RoadOrigin.xyz;
        float2 uv=(local.xz-RoadBox.xy)*RoadBox.zw;
        if(all(uv>=0)&&all(uv<=1)) {
            float4 road=RoadHeightMask.SampleLevel(NativeWaterSampler,uv,0);
            float height=dot(road.rg,float2(65280,255))/max(road.b,.001)*.01-327.68;
            if(road.b>.55&&local.y>height-.12&&local.y<height+2.0)discard;
        }
    }
}
// Logarithms cannot be interpolated over a coarse terrain triangle. Rebuild
// its camera depth from the perspective-correct position at each pixel;
// otherwise a large quad cuts through roads and small distant buildings.
struct PlanetPixel { float4 colour:SV_TARGET; float depth:SV_Depth; };
float PlanetPixelDepth(PSIn i) {
    float viewDepth=mul(float4(i.wpos,1),ViewProj).w;
    return log2(max(1.0,viewDepth+1.0))*Extra.y;
}
PlanetPixel PSPlanet(PSIn i) { DiscardPlanetCoverage(i); PlanetPixel o; o.colour=PSOpaque(i); o.depth=PlanetPixelDepth(i); return o; }
PlanetPixel PSPlanetBlend(PSIn i) { DiscardPlanetCoverage(i); PlanetPixel o; o.colour=PSBlend(i); o.depth=PlanetPixelDepth(i); return o; }
void PSPlanetDepth(PSIn i) { DiscardPlanetCoverage(i); PSDepth(i); }

""";

    /// <summary>
    /// On the first call this compiles three pixel shaders and creates the 80-byte constant buffer;
    /// it then binds the coverage shader, buffer, mask, road view and sampler. A null coverage
    /// keeps the old texture, but BindPlanetCoverage then leaves the mask test off.
    /// </summary>
    void SetPlanetCoverage(BrowserPlanetaryCoverage? coverage)
    {
        _planetCoverage = coverage;
        if (_planetCoveragePs == null)
        {
            _planetCoverageDepthPs = CompileCoverageShader("PSPlanetDepth");
            _planetCoveragePs = CompileCoverageShader("PSPlanet");
            _planetCoverageBlendPs = CompileCoverageShader("PSPlanetBlend");
            _planetCoverageBuffer = _gd.Device.CreateBuffer(new BufferDescription(80,
                BindFlags.ConstantBuffer, ResourceUsage.Default));
        }

        if (coverage != null)
        {
            // The side must be 1 to 128 and the cell array exactly side × side.
            if (coverage.Side is < 1 or > 128 || coverage.Cells.Length != coverage.Side * coverage.Side)
                throw new InvalidOperationException("Ongeldige terreinbedekking.");
            // An FNV-1a hash of the cells, together with the side, decides whether the texture
            // must be rebuilt.
            uint hash = 2166136261;
            foreach (byte cell in coverage.Cells) unchecked { hash = (hash ^ cell) * 16777619; }
            if (_planetCoverageSide != coverage.Side || _planetCoverageHash != hash || _planetCoverageView == null)
            {
                // Slot 1 is unbound before the old view is disposed so the context holds no
                // released view.
                _gd.Ctx.PSSetShaderResource(1, null);
                _planetCoverageView?.Dispose();
                _planetCoverageTexture?.Dispose();
                var red = new byte[coverage.Cells.Length];
                // Any nonzero cell becomes 255, which the shader reads as above 0.5.
                for (int i = 0; i < red.Length; ++i) red[i] = coverage.Cells[i] == 0 ? (byte)0 : (byte)255;
                var description = new Texture2DDescription
                {
                    Width = (uint)coverage.Side,
                    Height = (uint)coverage.Side,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = DXFormat.R8_UNorm,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Immutable,
                    BindFlags = BindFlags.ShaderResource
                };
                // The array stays pinned while the texture is created; the row pitch equals Side
                // because R8 uses one byte per texel.
                var pin = System.Runtime.InteropServices.GCHandle.Alloc(red, System.Runtime.InteropServices.GCHandleType.Pinned);
                try
                {
                    _planetCoverageTexture = _gd.Device.CreateTexture2D(description,
                        [new SubresourceData(pin.AddrOfPinnedObject(), (uint)coverage.Side)]);
                }
                finally { pin.Free(); }
                _planetCoverageView = _gd.Device.CreateShaderResourceView(_planetCoverageTexture);
                _planetCoverageHash = hash;
                _planetCoverageSide = coverage.Side;
            }
        }

        _gd.Ctx.PSSetShader(_planetCoveragePs);
        _gd.Ctx.PSSetConstantBuffer(1, _planetCoverageBuffer);
        _gd.Ctx.PSSetShaderResource(1, _planetCoverageView);
        _gd.Ctx.PSSetShaderResource(13,_nativeRoadView);
        _gd.Ctx.PSSetSampler(3,_gd.LinearSampler);
    }

    /// <summary>
    /// Starts from zeroed constants, so the coverage and road tests stay off unless enabled here.
    /// Origins are made relative to the mesh anchor to share the space of the shader's world
    /// position.
    /// </summary>
    unsafe void BindPlanetCoverage(PlanetVector meshAnchor,bool roadSurface=false,bool nearCoverage=true)
    {
        var constants = new PlanetCoverageConstants();
        if (nearCoverage && _planetCoverage != null)
        {
            var coverage = _planetCoverage;
            var anchor = new PlanetVector(coverage.Anchor[0], coverage.Anchor[1], coverage.Anchor[2]);
            constants.Origin = new Vector4(anchor.RelativeTo(meshAnchor), 0);
            // The components match the shader: x side, y depth limit, z axis and w = 1 to enable.
            constants.Info = new Vector4(coverage.Side, coverage.Depth, coverage.Axis, 1);
        }
        if(roadSurface&&_nativeRoadMask!=null)
        {
            constants.RoadOrigin=new(_nativeRoadAnchor.RelativeTo(meshAnchor),0);
            constants.RoadBox=_nativeRoadMask.Box;
            // Setting RoadInfo.z to 1 enables the road discard in the pixel shader.
            constants.RoadInfo=new(_nativeRoadMask.Width,_nativeRoadMask.Height,1,0);
        }
        _gd.Ctx.UpdateSubresource(_planetCoverageBuffer!, 0, null, (nint)(&constants), 0, 0);
    }

    /// <summary>
    /// Nulling _planetCoveragePs makes the next SetPlanetCoverage recompile; a null view forces the
    /// mask to be rebuilt.
    /// </summary>
    void DisposePlanetCoverage()
    {
        DisposeNativeRoadCoverage();
        _planetCoveragePs?.Dispose(); _planetCoveragePs = null;
        _planetCoverageDepthPs?.Dispose();_planetCoverageDepthPs=null;
        _planetCoverageBlendPs?.Dispose(); _planetCoverageBlendPs = null;
        _planetCoverageBuffer?.Dispose(); _planetCoverageBuffer = null;
        _planetCoverageView?.Dispose(); _planetCoverageView = null;
        _planetCoverageTexture?.Dispose(); _planetCoverageTexture = null;
    }

    /// <summary>
    /// Offsets each instance's pose and buckets it by part, colour, atmospheric flag, far flag and
    /// cell. The cell is floor(pose / step) with step PlanetPartCellSize when far and 32 otherwise,
    /// so X = -5 gives cell -1. Without spatial every instance shares cell (0, 0, 0).
    /// </summary>
    internal static void AddPlanetPartSpatialGroups(Dictionary<PlanetPartGroupKey, List<PlanetPartInstance>> groups,
        int part, int colour, bool atmospheric, ReadOnlySpan<PlanetPartInstance> instances, Vector4 offset,
        bool spatial = true, bool far = true)
    {
        foreach (var original in instances)
        {
            var instance = original;
            instance.Pose += offset;
            var pose = instance.Pose;
            float step = far ? PlanetPartCellSize : 32f;
            var key = new PlanetPartGroupKey(part, colour, atmospheric,
                spatial ? (int)MathF.Floor(pose.X / step) : 0,
                spatial ? (int)MathF.Floor(pose.Y / step) : 0,
                spatial ? (int)MathF.Floor(pose.Z / step) : 0, far);
            if (!groups.TryGetValue(key, out var bucket)) groups[key] = bucket = [];
            bucket.Add(instance);
        }
    }

    /// <summary>
    /// Box-in-frustum test with clip-space outcodes for left, right, bottom, top and behind the eye
    /// (w &lt; 0). ANDing over all eight corners leaves a bit only if every corner is outside the
    /// same plane; for example all corners with x &lt; -w keep bit 1 and return false. Near and far
    /// z are not tested.
    /// </summary>
    internal static bool PlanetFarInView(Vector3 minimum, Vector3 maximum, Matrix4x4 viewProjection)
    {
        int inside = 0x1F;
        for (int corner = 0; corner < 8; ++corner)
        {
            var clip = Vector4.Transform(new Vector4((corner & 1) == 0 ? minimum.X : maximum.X,
                (corner & 2) == 0 ? minimum.Y : maximum.Y, (corner & 4) == 0 ? minimum.Z : maximum.Z, 1f), viewProjection);
            // A non-finite corner cannot be classified, so the box is treated as visible.
            if (!float.IsFinite(clip.X) || !float.IsFinite(clip.Y) || !float.IsFinite(clip.W)) return true;
            // The tolerance scales with |w|, using at least 1, so distant corners get a
            // proportionally wider margin.
            float safety = MathF.Max(1f, MathF.Abs(clip.W));
            int bits = (clip.X < -clip.W - 1e-5f * safety ? 1 : 0) | (clip.X > clip.W + 1e-5f * safety ? 2 : 0)
                | (clip.Y < -clip.W - 1e-5f * safety ? 4 : 0) | (clip.Y > clip.W + 1e-5f * safety ? 8 : 0)
                | (clip.W < -1e-5f * safety ? 16 : 0);
            inside &= bits;
        }
        return inside == 0;
    }

    /// <summary>
    /// Read-only outside this class; only the class itself sets these counters.
    /// </summary>
    public int LastPlanetaryOccluderDrawCalls { get; private set; }

    public long LastPlanetaryOccluderTriangles { get; private set; }
}
