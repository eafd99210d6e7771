/*
 * Builds entity geometry and draws the modal overlays. Entity emitters append triangles to the
 * scratch vertex list, mostly by forwarding to SharedScene. The local ones stack flat billboards
 * or axis-aligned boxes out of six-vertex quads, and several record vertex counts into the Last*
 * statistics. Dynamic vertex buffers are grown on demand and refilled through WriteDiscard maps.
 * RenderModalOverlay binds the surface, draws the one panel chosen by a fixed priority order, then
 * the feedback message, hover border and pointer, and draws the sleep fade last so it covers
 * everything.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using ValteTor.Core;
using Vortice.Direct3D11;
using Vortice.DXGI;
using static Vortice.Direct3D11.D3D11;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable
{
    /// <summary>
    /// Counts only replacements of an existing buffer in EnsureBuf; a buffer's first creation and
    /// EnsureEnt's regrowth are not counted.
    /// </summary>
    public long BufRecreates { get; private set; }
    /// <summary>
    /// Grows the entity buffer to exactly the requested count with a floor of 600, with no
    /// headroom. For example, 900 vertices gives a capacity of 900, and 100 gives 600.
    /// </summary>
    private void EnsureEnt(int verts)
    {
        if (_entVb != null && _entCap >= verts) return;
        _entVb?.Dispose();
        _entCap = Math.Max(verts, 600);
        _entVb = _gd.Device.CreateBuffer(
            new BufferDescription((uint)(_entCap * Vertex.Stride), BindFlags.VertexBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
    }
    /// <summary>
    /// New capacity is one and a half times the request, with minCap as a floor: verts=1000 and
    /// minCap=600 give 1500, while verts=100 gives 600. Because buf and cap are passed by ref, the
    /// caller's own fields receive the new buffer and size.
    /// </summary>
    private void EnsureBuf(ref ID3D11Buffer? buf, ref int cap, int verts, int stride, int minCap)
    {
        if (buf != null && cap >= verts) return;
        if (buf != null) BufRecreates++;
        buf?.Dispose();
        cap = Math.Max(verts + verts / 2, minCap);
        buf = _gd.Device.CreateBuffer(
            new BufferDescription((uint)(cap * stride), BindFlags.VertexBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
    }
    /// <summary>
    /// The caller must keep data.Length within cap, because Buffer.MemoryCopy throws when the
    /// source bytes exceed the cap*stride destination size. The stride must match the byte size of
    /// T.
    /// </summary>
    private unsafe void Upload<T>(ID3D11Buffer buf, T[] data, int cap, int stride) where T : unmanaged
    {
        // WriteDiscard hands back fresh memory, so nothing from the previous frame survives; the
        // whole array is rewritten each time.
        MappedSubresource m = _gd.Ctx.Map(buf, 0, MapMode.WriteDiscard, MapFlags.None);
        fixed (T* p = data)
            Buffer.MemoryCopy(p, (void*)m.DataPointer, (long)cap * stride, (long)data.Length * stride);
        _gd.Ctx.Unmap(buf, 0);
    }
    /// <summary>
    /// Same contract as Upload: the list's count must not exceed cap, and the list must not change
    /// while the span is in use.
    /// </summary>
    private unsafe void UploadList<T>(ID3D11Buffer buf, List<T> data, int cap, int stride) where T : unmanaged
    {
        // Skip the T[] round trip: Span over the list's own buffer, memcpy the same way.
        Span<T> span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(data);
        MappedSubresource m = _gd.Ctx.Map(buf, 0, MapMode.WriteDiscard, MapFlags.None);
        fixed (T* p = span)
            Buffer.MemoryCopy(p, (void*)m.DataPointer, (long)cap * stride, (long)span.Length * stride);
        _gd.Ctx.Unmap(buf, 0);
    }
    /// <summary>
    /// Emits two triangles, p0-p1-p2 and p0-p2-p3. The UVs map p0 to (u0,v1), p1 to (u0,v0), p2 to
    /// (u1,v0) and p3 to (u1,v1), so the edge from p0 to p1 spans the tile's v range. Emission is
    /// stored in LocalLight on all six vertices.
    /// </summary>
    private void Quad(List<Vertex> v, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float u0, float v0, float u1, float v1, float lit, float emission = 0f)
    {
        v.Add(new Vertex(p0, new Vector2(u0, v1), lit) { LocalLight = emission });
        v.Add(new Vertex(p1, new Vector2(u0, v0), lit) { LocalLight = emission });
        v.Add(new Vertex(p2, new Vector2(u1, v0), lit) { LocalLight = emission });
        v.Add(new Vertex(p0, new Vector2(u0, v1), lit) { LocalLight = emission });
        v.Add(new Vertex(p2, new Vector2(u1, v0), lit) { LocalLight = emission });
        v.Add(new Vertex(p3, new Vector2(u1, v1), lit) { LocalLight = emission });
    }
    // Face-culling-safe quad: emit BOTH windings so the face shows from either side
    // (the true culprit behind the Tinker/crest "missing face" is clockwise triangles
    // culled by CullMode.Back, not world axis handedness) — entity geometry only.
    private void EmitBillboard(List<Vertex> v, Vector3 c, Vector3 right, Vector3 up, float hw, float hh, Tile tile, float lit, float emission = 0f)
    {
        // hw and hh are half extents, so hw=0.08 gives a quad 0.16 wide. The corners run
        // bottom-left, top-left, top-right, bottom-right relative to right and up.
        _gd.Atlas.GetUV(tile, out float u0, out float v0, out float u1, out float v1);
        Vector3 p0 = c - right * hw - up * hh, p1 = c - right * hw + up * hh, p2 = c + right * hw + up * hh, p3 = c + right * hw - up * hh;
        Quad(v, p0, p1, p2, p3, u0, v0, u1, v1, lit, emission);
        // The reversed winding is added only for the entity scratch list, so billboards written to
        // other lists get one side. The back face is emitted without the emission argument, so its
        // LocalLight stays 0.
        if (ReferenceEquals(v, _entScratch))
            Quad(v, p0, p3, p2, p1, u0, v0, u1, v1, lit);
    }
    /// <summary>
    /// Forwards with crouching fixed to false and boatPilot equal to seated, so every seated full
    /// character is treated as a boat pilot.
    /// </summary>
    private void EmitFullCharacter3D(Vector3 pos, float yaw,
        Tile bodyColor, Tile? hat, Tile skin, Tile? hair, Tile eyes,
        Tile? accessory, Tile? cape, Simulation.Emote emote,
        Simulation.PlayerExtra extra = 0, Tile extraTile = default, bool seated = false,
        PlayerFigureStyle figureStyle = PlayerFigureStyle.Minifigure) =>
        EmitPlayerCharacter3D(pos, yaw, bodyColor, hat, skin, hair, eyes, accessory, cape,
            emote, extra, extraTile, seated, crouching: false, boatPilot: seated, figureStyle: figureStyle);
    private void EmitPlayerCharacter3D(Vector3 pos, float yaw,
        Tile bodyColor, Tile? hat, Tile skin, Tile? hair, Tile eyes,
        Tile? accessory, Tile? cape, Simulation.Emote emote, Simulation.PlayerExtra extra, Tile extraTile,
        bool seated, bool crouching, float footLift = 0f, bool boatPilot = false,
        Matrix4x4? authoredRoot = null, PlayerAirPose flip = default, PlayerLocomotionPose locomotion = default,
        PlayerFigureStyle figureStyle = PlayerFigureStyle.Minifigure, bool carrying = false)
    {
        // The list count before the call lets the vertices SharedScene appends be measured
        // afterwards.
        int before = _entScratch.Count;
        SharedScene.EmitPlayerCharacter3D(pos, yaw, bodyColor, hat, skin, hair, eyes, accessory, cape,
            emote, extra, extraTile, seated, crouching, footLift, boatPilot,
            authoredRoot, flip.Angle, flip.Heading, flip.Tuck, locomotion, figureStyle, carrying);
        // The pose receives seated && !boatPilot, so a seated boat pilot adds to neither the
        // sitting nor the crouching counter. Those counters accumulate with +=, while the start
        // and count below are overwritten and describe only the latest avatar.
        PlayerAvatarPose pose = new(crouching, seated && !boatPilot, footLift);
        if (pose.Sitting)
            LastSittingPlayerGeometryVertices += _entScratch.Count - before;
        else if (pose.Crouching)
            LastCrouchingPlayerGeometryVertices += _entScratch.Count - before;
        LastPlayerAvatarVertexStart = before;
        LastPlayerAvatarVertexCount = _entScratch.Count - before;
    }
    private static Vector3 BoatPilotRenderPosition(Vector3 boatPos, float yaw, int kind) =>
        SceneGeometryWriter.BoatPilotRenderPosition(boatPos, yaw, kind);
    private void EmitTinker3D(Vector3 pos, float yaw, float wingFlap)
    {
        SharedScene.EmitTinker3D(pos, yaw, wingFlap);
    }
    private void EmitBoat3D(Vector3 pos, float yaw, float scale = 1f, int kind = 1, bool distant = false)
        => SharedScene.EmitBoat3D(pos, yaw, scale, kind, distant);
    private void EmitDecorativeBoats(Simulation sim, Vector3 eye)
    {
        // Per-call statistics are reset first, so they hold their zero values when FarBoats is
        // off.
        LastSailboats = 0;
        LastSailboatGeometryVertices = 0;
        _nearestBoatD2 = float.MaxValue;
        if (!FarBoats) return;
        // Fills the reused _ambientBoats list using the eye position and a 500 argument.
        sim.CollectAmbientBoats(eye, 500f, _ambientBoats);
        foreach (var ab in _ambientBoats)
        {
            float d2 = Vector3.DistanceSquared(ab.Pos, eye);
            int beforeBoat = _entScratch.Count;
            // Boats whose squared distance exceeds 220*220 = 48400, that is, farther than 220
            // units, get the distant variant. Comparing squared values avoids a square root.
            EmitBoat3D(ab.Pos, ab.Yaw, Simulation.BoatKindScale(ab.Kind), ab.Kind, distant: d2 > 220f * 220f);
            LastSailboatGeometryVertices += _entScratch.Count - beforeBoat;
            // LastSailboatPos ends up at the nearest boat, raised 2.4 units above it.
            if (d2 < _nearestBoatD2) { _nearestBoatD2 = d2; LastSailboatPos = ab.Pos + new Vector3(0f, 2.4f, 0f); }
            LastSailboats++;
        }
    }
    private void EmitTrainCart3D(Vector3 pos, float yaw, bool ownTrack = false)
    {
        SharedScene.EmitTrainCart3D(pos, yaw, ownTrack);
    }
    private void EmitRails(Simulation sim)
    {
        SharedScene.EmitRails(sim);
    }
    private void EmitMiniBoxAt(Vector3 center, float size, Tile tile)
    {
        SharedScene.EmitMiniBoxAt(center, size, tile);
    }
    private void EmitAirplane3D(Vector3 pos, float yaw, int tier = 0, float pitch = 0f, float roll = 0f)
        => SharedScene.EmitAirplane3D(pos, yaw, tier, pitch, roll);
    private void EmitHelicopter3D(Vector3 pos, float yaw, float pitch = 0f, float roll = 0f)
        => SharedScene.EmitHelicopter3D(pos, yaw, pitch, roll);
    private void EmitRocket3D(Vector3 pos, float yaw, float pitch = 0f, bool firing = false)
        => SharedScene.EmitRocket3D(pos, yaw, pitch, firing);
    private void EmitBalloon3D(Vector3 pos, float yaw, bool expandedParts = false)
        => SharedScene.EmitBalloon3D(pos, yaw, expandedParts);
    /// <summary>
    /// The figure is built from flat billboards that all use Vector3.UnitY as up, so it stays
    /// upright and faces along right. Body parts share a time phase so the limbs swing together.
    /// </summary>
    private void EmitFullCharacter(Vector3 pos, Vector3 right, Vector3 fwd,
        Tile bodyColor, Tile? hat, Tile skin, Tile? hair, Tile eyes,
        Tile? accessory, Tile? cape, Simulation.Emote emote)
    {
        Tile shorts = Tile.Chocolate, shoe = Tile.Slate;

        // --- Walk / idle animation (de-synchronized via the world position) ---
        float bobT = Environment.TickCount * 0.005f + pos.X * 0.7f + pos.Z * 0.3f;
        // Walk and Run swing the arms by 0.18; every other emote uses a small 0.06 idle sway.
        float swingMag = emote == Simulation.Emote.Walk || emote == Simulation.Emote.Run ? 0.18f : 0.06f;
        float swingS = MathF.Sin(bobT) * swingMag;
        float swingG = -swingS;
        // sin(t+π) = -sin(t), so the legs swing against the arms on the same side. The legs swing
        // 0.1 only for Walk; Run falls back to 0.04.
        float softSwingS = MathF.Sin(bobT + MathF.PI) * (emote == Simulation.Emote.Walk ? 0.1f : 0.04f);
        float softSwingG = -softSwingS;
        // Only Walk bobs, by |sin(2t)|*0.08, which ranges from 0 to 0.08 twice per swing cycle.
        // The neck and head do not add bob, so they stay at a fixed height while the body moves.
        float bob = emote == Simulation.Emote.Walk ? MathF.Abs(MathF.Sin(bobT * 2f)) * 0.08f : 0f;

        // --- Shoes (y 0.00-0.12) ---
        float shoeY = pos.Y + 0.06f + bob;
        // The shoes sit 0.08 to either side along right, centred 0.06 up, which spans y 0.00 to
        // 0.12.
        EmitBillboard(_entScratch, new Vector3(pos.X, shoeY, pos.Z) + right * -0.08f + fwd * softSwingS, right, Vector3.UnitY, 0.08f, 0.06f, shoe, 1f);
        EmitBillboard(_entScratch, new Vector3(pos.X, shoeY, pos.Z) + right * 0.08f + fwd * softSwingG, right, Vector3.UnitY, 0.08f, 0.06f, shoe, 1f);

        // --- Shorts (y 0.12-0.84) — exactly two legs, no third center piece ---
        float shortsY = pos.Y + 0.48f + bob;
        EmitBillboard(_entScratch, new Vector3(pos.X, shortsY, pos.Z) + right * -0.08f + fwd * softSwingS * 0.5f, right, Vector3.UnitY, 0.08f, 0.36f, shorts, 1f);
        EmitBillboard(_entScratch, new Vector3(pos.X, shortsY, pos.Z) + right * 0.08f + fwd * softSwingG * 0.5f, right, Vector3.UnitY, 0.08f, 0.36f, shorts, 1f);

        // --- Shirt (torso) (y 0.83-1.37) — narrow torso so it clears the hanging arms ---
        float shirtY = pos.Y + 1.1f + bob;
        EmitBillboard(_entScratch, new Vector3(pos.X, shirtY, pos.Z), right, Vector3.UnitY, 0.18f, 0.27f, bodyColor, 1f);

        // --- Cape (gently flapping) ---
        if (cape != null)
        {
            float flap = MathF.Sin(bobT * 1.5f) * 0.04f;
            // The cape is offset along -fwd by 0.08 plus a flap of up to ±0.04, and it is 0.44
            // wide by 1.0 tall.
            EmitBillboard(_entScratch, new Vector3(pos.X, pos.Y + 0.9f + bob, pos.Z) - fwd * (0.08f + flap), right, Vector3.UnitY, 0.22f, 0.5f, cape.Value, 1f);
        }

        // --- Arms (y 0.83-1.37) ---
        EmitBillboard(_entScratch, new Vector3(pos.X, shirtY, pos.Z) + right * -0.24f + fwd * swingS, right, Vector3.UnitY, 0.06f, 0.27f, bodyColor, 1f);
        EmitBillboard(_entScratch, new Vector3(pos.X, shirtY, pos.Z) + right * 0.24f + fwd * swingG, right, Vector3.UnitY, 0.06f, 0.27f, bodyColor, 1f);

        // --- Hands (skin, small cuffs at the ends) — thinned to match ---
        float handY = pos.Y + 0.86f + bob;
        EmitBillboard(_entScratch, new Vector3(pos.X, handY, pos.Z) + right * -0.24f + fwd * swingS, right, Vector3.UnitY, 0.06f, 0.07f, skin, 1f);
        EmitBillboard(_entScratch, new Vector3(pos.X, handY, pos.Z) + right * 0.24f + fwd * swingG, right, Vector3.UnitY, 0.06f, 0.07f, skin, 1f);

        // --- Neck (skin) ---
        float neckY = pos.Y + 1.43f;
        EmitBillboard(_entScratch, new Vector3(pos.X, neckY, pos.Z), right, Vector3.UnitY, 0.08f, 0.04f, skin, 1f);

        // --- Head (y 1.45-1.81) ---
        float headY = pos.Y + 1.63f;
        EmitBillboard(_entScratch, new Vector3(pos.X, headY, pos.Z), right, Vector3.UnitY, 0.16f, 0.18f, skin, 1f);

        // --- Premium Facial Details ---
        // Eyes (in front of the face plane)
        float faceY = pos.Y + 1.63f;
        float faceZ = pos.Z;
        // The eye whites sit ±0.06 along right and 0.04 along -fwd. The pupils below sit 0.005
        // further along -fwd so they layer over the whites.
        EmitBillboard(_entScratch, new Vector3(pos.X, faceY, faceZ) + right * -0.06f - fwd * 0.04f, right, Vector3.UnitY, 0.04f, 0.04f, eyes, 1f);
        EmitBillboard(_entScratch, new Vector3(pos.X, faceY, faceZ) + right * 0.06f - fwd * 0.04f, right, Vector3.UnitY, 0.04f, 0.04f, eyes, 1f);

        // Pupils
        EmitBillboard(_entScratch, new Vector3(pos.X, faceY, faceZ) + right * -0.06f - fwd * 0.045f, right, Vector3.UnitY, 0.02f, 0.02f, Tile.Chocolate, 1f);
        EmitBillboard(_entScratch, new Vector3(pos.X, faceY, faceZ) + right * 0.06f - fwd * 0.045f, right, Vector3.UnitY, 0.02f, 0.02f, Tile.Chocolate, 1f);

        // Mouth
        EmitBillboard(_entScratch, new Vector3(pos.X, faceY - 0.08f, faceZ) - fwd * 0.03f, right, Vector3.UnitY, 0.05f, 0.012f, Tile.Chocolate, 1f);

        // --- Hair panel at the top of the head ---
        if (hair != null)
            EmitBillboard(_entScratch, new Vector3(pos.X, pos.Y + 1.78f, pos.Z) - fwd * 0.02f, right, Vector3.UnitY, 0.17f, 0.07f, hair.Value, 1f);

        // Accessory (cheek patch / stripe)
        if (accessory != null)
            EmitBillboard(_entScratch, new Vector3(pos.X, faceY, faceZ) - fwd * 0.055f, right, Vector3.UnitY, 0.16f, 0.05f, accessory.Value, 1f);

        // Hat/cap on top of the head
        if (hat != null)
            EmitBillboard(_entScratch, new Vector3(pos.X, pos.Y + 1.9f, pos.Z) - fwd * 0.03f, right, Vector3.UnitY, 0.2f, 0.10f, hat.Value, 1f);

        // --- Emote Bubble ---
        if (emote != Simulation.Emote.None)
        {
            // The bounce uses only the tick count, not the position, so every character's emote
            // icon bounces in step. The sideways sway applies only while walking or running.
            Tile iconTile = Simulation.EmoteIconTile(emote);
            float bounce = MathF.Sin(Environment.TickCount * 0.008f) * 0.08f;
            float swayX = emote is Simulation.Emote.Walk or Simulation.Emote.Run
                ? MathF.Sin(Environment.TickCount * 0.012f) * 0.15f
                : 0f;
            EmitBillboard(_entScratch, new Vector3(pos.X + swayX, pos.Y + 2.15f + bounce, pos.Z) - fwd * 0.05f, right, Vector3.UnitY, 0.18f, 0.18f, iconTile, 1f);
        }
    }
    /// <summary>
    /// A 0.64 by 0.52 cloud backdrop, with the status icon 0.05 along -fwd so it layers over the
    /// cloud.
    /// </summary>
    private void EmitSpeechBubble(List<Vertex> v, Vector3 center, Vector3 right, Vector3 up, Vector3 fwd, Tile statusTile)
    {
        EmitBillboard(v, center, right, up, 0.32f, 0.26f, Tile.Cloud, 1f);
        EmitBillboard(v, center - fwd * 0.05f, right, up, 0.16f, 0.16f, statusTile, 1f);
    }
    /// <summary>Writes the 6 faces of an axis-aligned box (min..max, y up) directly into `v`.
    /// No per-call allocation.</summary>
    private void EmitBoxAA(List<Vertex> v, Vector3 mn, Vector3 mx, Tile tile, float litMul)
    {
        // Reuses the shared _corner array, so the corners must be consumed by EmitBoxFromCorners
        // before another box is built. Index bits are x,y,z from high to low: 5 = 101 gives (mx.X,
        // mn.Y, mx.Z).
        Vector3[] corners = _corner;
        corners[0] = new(mn.X, mn.Y, mn.Z); corners[1] = new(mn.X, mn.Y, mx.Z);
        corners[2] = new(mn.X, mx.Y, mn.Z); corners[3] = new(mn.X, mx.Y, mx.Z);
        corners[4] = new(mx.X, mn.Y, mn.Z); corners[5] = new(mx.X, mn.Y, mx.Z);
        corners[6] = new(mx.X, mx.Y, mn.Z); corners[7] = new(mx.X, mx.Y, mx.Z);
        EmitBoxFromCorners(v, tile, litMul);
    }
    /// <summary>A ring of twelve small flat boxes on the ground around a player's position.</summary>
    private void EmitLanGroundMarker(Vector3 pos, float supportY)
    {
        // The ring sits 0.025 above the support height, with radius 0.62. It has twelve boxes
        // spaced 30° apart, each 0.13 square and 0.025 tall.
        float y = supportY + 0.025f;
        for (int i = 0; i < 12; i++)
        {
            float angle = i * (MathF.PI / 6f);
            float x = pos.X + MathF.Cos(angle) * 0.62f;
            float z = pos.Z + MathF.Sin(angle) * 0.62f;
            EmitBoxAA(_entScratch, new Vector3(x - 0.065f, y, z - 0.065f), new Vector3(x + 0.065f, y + 0.025f, z + 0.065f), Tile.Ruby, 0.85f);
        }
        LanGroundMarkerCount++;
        // Each box is 6 faces of 6 vertices, so 36 vertices, and 12*36 = 432 per marker. Box faces
        // go through Quad directly and are not doubled.
        LanGroundMarkerVertexCount += 12 * 36;
    }
    /// <summary>Writes the 6 faces of a box whose eight corners are already set
    /// in <see cref="_corner"/>.</summary>
    private void EmitBoxFromCorners(List<Vertex> v, Tile tile, float litMul)
    {
        _gd.Atlas.GetUV(tile, out float u0, out float v0, out float u1, out float v1);
        // FaceIdx picks each face's four corners, and FaceLit gives its base shade, which litMul
        // then scales.
        for (int f = 0; f < 6; f++)
        {
            int[] q = FaceIdx[f];
            float lit = FaceLit[f] * litMul;
            Quad(v, _corner[q[0]], _corner[q[1]], _corner[q[2]], _corner[q[3]], u0, v0, u1, v1, lit);
        }
    }
    /// Utility/debug box below the collection hint, same anchoring and overlap protection.
    private (float X, float Y, float W, float H) CollectionStatusRect(int viewportW, int viewportH)
    {
        (float X, float Y, float W, float H) rect = CollectionHintHudRect(_collectionHintW, _collectionHintH, viewportW, viewportH);
        // An interact hint rectangle with X1 > X0 counts as present; otherwise the collection
        // rectangle is returned unchanged.
        var interact = LastInteractHintRectNdc;
        if (interact.X1 > interact.X0)
        {
            float minimumScreenHeight = 16f * UiCanvasScale;
            // The height is capped to end a 16-canvas-pixel margin below the interact hint's Y0.
            // For example, with scale 1, viewportH 800, H 0.2 and Y0 0.15, the margin is 16/800 =
            // 0.02, the available height is 0.13, and Y shifts down by 0.07.
            float availableHeight = MathF.Min(rect.H, interact.Y0 - minimumScreenHeight / Math.Max(1, viewportH));
            rect.Y -= rect.H - availableHeight;
            rect.H = availableHeight;
        }
        return rect;
    }
    /// <summary>
    /// These are NDC rectangles recorded by the rest of the class; outside code can only read them.
    /// </summary>
    public (float X0, float Y0, float X1, float Y1) LastInteractHintRectNdc { get; private set; }
    public (float X0, float Y0, float X1, float Y1) LastMessageRectNdc { get; private set; }
    public (float X0, float Y0, float X1, float Y1) LastScoreRectNdc { get; private set; }
    /// <summary>
    /// True when any of these flags is set. The flags match, one for one, the branches
    /// RenderModalOverlay dispatches on.
    /// </summary>
    public static bool HasModalOpen(Simulation sim) =>
        sim.WelcomeOpen || sim.PauseOpen || sim.PhotoGalleryOpen || sim.BlockBookOpen || sim.AdventureBookOpen ||
        sim.LanLobbyOpen ||
        sim.GamesOpen || sim.AchievementsOpen || sim.StatsOpen || sim.QuestsOpen ||
        sim.BestiaryOpen || sim.CollectionOpen || sim.RecipesOpen ||
        sim.SettingsOpen || sim.CircuitSettingsOpen || sim.HelpOpen || sim.CraftPickerOpen || sim.ChestOpen || sim.CharacterEditorOpen || sim.DiaryOpen || sim.ChatOpen;
    /// <summary>Renders only the open modal's own panel/grid/still-life (no world scene).</summary>
    public void RenderModalOverlay(IRenderSurface s, Simulation sim)
    {
        // The sleep fade can start behind help/pause/chat. Draw it for
        // every surface, not only when HasModalOpen() is already true.
        if (!HasModalOpen(sim) && sim.SleepFade <= 0.01f) return;
        // Binds the surface's own targets and a full-size viewport before any panel draws.
        _gd.Ctx.OMSetRenderTargets(s.Rtv, s.Dsv); _gd.Ctx.RSSetViewport(0, 0, s.Width, s.Height);
        // When several flags are set, only the first in this order is drawn; for example, with
        // pause and chat both open, only the pause panel appears. The character editor draws a
        // preview panel and then the editor.
        if (sim.WelcomeOpen) DrawWelcome(s);
        else if (sim.PauseOpen) DrawPause(s);
        else if (sim.PhotoGalleryOpen) DrawPhotoGallery(s);
        else if (sim.BlockBookOpen) DrawBlockBook(s);
        else if (sim.AdventureBookOpen) DrawAdventureBook(s);
        else if (sim.LanLobbyOpen) DrawLanLobby(s);
        else if (sim.GamesOpen) DrawGames(s);
        else if (sim.AchievementsOpen) DrawAchievements(s);
        else if (sim.StatsOpen) DrawStats(s);
        else if (sim.QuestsOpen) DrawQuests(s);
        else if (sim.BestiaryOpen) DrawBestiary(s);
        else if (sim.CollectionOpen) DrawCollection(s);
        else if (sim.RecipesOpen) DrawRecipes(s);
        else if (sim.SettingsOpen) DrawSettings(s);
        else if (sim.CircuitSettingsOpen) DrawCircuitSettings(s);
        else if (sim.HelpOpen) DrawHelp(s);
        else if (sim.CraftPickerOpen) DrawCraftPicker(s);
        else if (sim.ChestOpen) DrawChest(s);
        else if (sim.CharacterEditorOpen) { DrawCharacterPreviewPanel(s,sim); DrawCharacterEditor(s); }
        else if (sim.DiaryOpen) DrawDiary(s);
        else if (sim.ChatOpen) DrawChat(s);
        // A sleep fade with no modal open skips the feedback message and the hover and pointer
        // overlay.
        if (HasModalOpen(sim))
        {
            DrawModalFeedback(s, sim);
            DrawModalInteraction(s, sim);
        }
        // Drawn last so the fade darkens the panels beneath it.
        if (sim.SleepFade > 0.01f) DrawSleepFade(s, sim.SleepFade);
    }
    private void DrawModalFeedback(IRenderSurface s, Simulation sim)
    {
        // The message is shown only when it came from a modal, the craft message is visible, and
        // its texture exists.
        if (!_msgFromModal || !sim.LastCraftVisible || _msgSrv == null) return;
        // The message is centred horizontally at x = -w/2 with its top at 0.98.
        var (w, h) = CornerNdc(_msgW, _msgH, s.Width, s.Height, 0.92f, 0.18f);
        DrawCornerOverlay(s, _msgSrv, -w / 2f, 0.98f - h, w, h);
    }
    private void DrawModalInteraction(IRenderSurface s, Simulation sim)
    {
        var v = _hudScratch; v.Clear();
        var button = sim.HoveredButtonRectNdc;
        float bx0 = button.Item1, by0 = button.Item2, bx1 = button.Item3, by1 = button.Item4;
        // The border is 4 canvas pixels converted by the surface size. Math.Max keeps a zero width
        // or height from dividing by zero.
        float borderX = 4f * UiCanvasScale / Math.Max(1, s.Width);
        float borderY = 4f * UiCanvasScale / Math.Max(1, s.Height);
        // A collapsed rectangle means no button is hovered, so no border is drawn.
        if (bx1 > bx0 && by1 > by0)
        {
            var gold = new Vector4(1f, 0.91f, 0.36f, 1f);
            // Top, bottom, left and right strips sit just outside the button, and the top and
            // bottom strips extend over the corners.
            AddQuad(v, bx0 - borderX, by1, bx1 + borderX, by1 + borderY, gold);
            AddQuad(v, bx0 - borderX, by0 - borderY, bx1 + borderX, by0, gold);
            AddQuad(v, bx0 - borderX, by0, bx0, by1, gold);
            AddQuad(v, bx1, by0, bx1 + borderX, by1, gold);
        }

        if (sim.PointerVisible)
        {
            // Clamping keeps the cursor on screen even when the pointer reports coordinates
            // outside NDC.
            float px = Math.Clamp(sim.PointerNdc.Item1, -1f, 1f);
            float py = Math.Clamp(sim.PointerNdc.Item2, -1f, 1f);
            float shadowX = 2f * UiCanvasScale / Math.Max(1, s.Width), shadowY = 2f * UiCanvasScale / Math.Max(1, s.Height);
            // Sixteen rows stack downward from the tip, row i being (1+0.6i) shadow units wide, up
            // to 10 units at row 15. A dark quad one unit wider on each side sits behind each
            // white row as an outline.
            for (int i = 0; i < 16; i++)
            {
                float y0 = py - (i + 1) * shadowY, y1 = py - i * shadowY;
                float width = (1 + i * 0.6f) * shadowX;
                AddQuad(v, px - shadowX, y0, px + width + shadowX, y1, new Vector4(0.03f, 0.04f, 0.07f, 1f));
                AddQuad(v, px, y0, px + width, y1, Vector4.One);
            }
        }
        // With nothing queued, the buffer upload and state binding are skipped entirely.
        if (v.Count == 0) return;
        EnsureHud(v.Count);
        // 32 is the HUD vertex stride used for both the upload and the draw.
        UploadList(_hudVb!, v, _hudCap, 32);
        var ctx = _gd.Ctx;
        ctx.IASetInputLayout(_gd.HudLayout); ctx.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleList);
        ctx.IASetVertexBuffer(0, _hudVb, 32, 0);
        ctx.VSSetShader(_gd.HudVS); ctx.PSSetShader(_gd.HudPS);
        ctx.PSSetSampler(0, _gd.PointSampler); ctx.PSSetShaderResource(0, _gd.AtlasSrv);
        // Depth testing is off, so overlays draw over whatever is already in the target, and alpha
        // blending applies.
        ctx.OMSetDepthStencilState(_gd.DepthOff); ctx.OMSetBlendState(_gd.BlendAlpha);
        ctx.Draw((uint)v.Count, 0);
    }
    private unsafe void DrawSleepFade(IRenderSurface s, float a)
    {
        _hudScratch.Clear();
        // A full-screen NDC quad whose alpha is the fade amount, capped at 1.
        AddQuad(_hudScratch, -1, -1, 1, 1, new Vector4(0.03f, 0.03f, 0.08f, MathF.Min(1f, a)));
        // EnsureHud must size the buffer before the copy, since the copy's destination limit is
        // _hudCap*32 bytes.
        var data = _hudScratch.ToArray(); EnsureHud(data.Length);
        var m = _gd.Ctx.Map(_hudVb!, 0, MapMode.WriteDiscard, MapFlags.None);
        fixed (HudVertex* p = data) Buffer.MemoryCopy(p, (void*)m.DataPointer, _hudCap * 32L, data.Length * 32L);
        _gd.Ctx.Unmap(_hudVb!, 0);
        var ctx = _gd.Ctx;
        ctx.IASetInputLayout(_gd.HudLayout); ctx.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleList);
        ctx.IASetVertexBuffer(0, _hudVb, 32, 0); ctx.VSSetShader(_gd.HudVS); ctx.PSSetShader(_gd.HudPS);
        ctx.OMSetDepthStencilState(_gd.DepthOff); ctx.OMSetBlendState(_gd.BlendAlpha); ctx.Draw((uint)data.Length, 0);
    }
}
