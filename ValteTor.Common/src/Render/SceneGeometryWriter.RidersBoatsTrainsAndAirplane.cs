/*
 * Builds world-space geometry for ride riders, boats, train carts, train track rails, small cubes
 * and airplanes. Each non-brick model is made of boxes: a local helper computes eight rotated
 * corners into the shared _corner array and AddBoxCorners emits them with a tile, while sail
 * triangles go straight into _entScratch. Brick editions hand most models to EmitBrickScene or a
 * brick template instead. The rider path draws a character at the origin, then
 * TransformThemeParkGeometry moves every vertex and box added since the recorded counts into the
 * seat's pose, so nothing else may be appended between those two points.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

public sealed partial class SceneGeometryWriter
{
    /// <summary>
    /// Draws the rider of a theme park ride seat at the seat's position, yaw and pitch.
    /// </summary>
    public void EmitThemeParkRideRider3D(Simulation sim, int seat)
    {
        // Maps a stored appearance byte to a tile, or to null when it is the "none" marker (255) or
        // lies outside the atlas, so the callers below fall back to defaults.
        Tile? T(byte value) => value == byte.MaxValue || value >= (int)Tile.Count ? null : (Tile)value;
        // The brick-person path uses the ride-wide yaw and pitch rather than the per-seat values,
        // and returns even for an empty seat, so these editions never reach the minifigure code
        // below.
        if (BrickEdition && GameEditionRules.For(_atlas.Edition).ActorStyle != ActorVisualStyle.BrickMinifigure)
        {
            // Editions without minifigure actors draw an occupied seat as a brick person.
            ThemeParkRideOwner remote = sim.ThemeParkRideSeatOwner(seat);
            if (remote.Peer > 0) EmitBrickScene(BrickSceneKind.Person, sim.GetThemeParkRideSeatPosition(seat), sim.ThemeParkRideYaw, sim.ThemeParkRidePitch, 0f, Tile.BrickModel07, true);
            return;
        }
        ThemeParkRideOwner owner = sim.ThemeParkRideSeatOwner(seat);
        // An owner needs a positive peer and a local slot from 1 to 4, matching the four
        // appearance sets below; any other seat draws nothing.
        if (owner.Peer < 1 || owner.Local is < 1 or > 4) return;
        var (yaw, pitch) = (sim.GetThemeParkRideSeatYaw(seat), sim.GetThemeParkRideSeatPitch(seat));
        // The scope is disposed only when the method returns, after TransformThemeParkGeometry has
        // run.
        using var pose = new MinifigureFrameScope(this, BrickSceneTemplates.Pose(sim.GetThemeParkRideSeatPosition(seat), yaw, pitch, 0f));
        // These counts mark where this rider's geometry starts in the vertex and box lists; a null
        // box list counts as zero.
        int firstVertex = _entScratch.Count, firstBox = _boxes?.Count ?? 0;
        // A seat held by this machine's peer reads appearance from the simulation's own player
        // fields; slot 1 takes the default arm.
        if (owner.Peer == sim.LocalThemeParkRidePeer)
        {
            var (color, hat, skin, hair, eyes, accessory, cape) = owner.Local switch {
                2 => (sim.Player2Color, sim.Player2Hat, sim.Player2Skin, sim.Player2Hair, sim.Player2Eyes, sim.Player2Accessory, sim.Player2Cape),
                3 => (sim.Player3Color, sim.Player3Hat, sim.Player3Skin, sim.Player3Hair, sim.Player3Eyes, sim.Player3Accessory, sim.Player3Cape),
                4 => (sim.Player4Color, sim.Player4Hat, sim.Player4Skin, sim.Player4Hair, sim.Player4Eyes, sim.Player4Accessory, sim.Player4Cape),
                _ => (sim.PlayerColor, sim.PlayerHat, sim.PlayerSkin, sim.PlayerHair, sim.PlayerEyes, sim.PlayerAccessory, sim.PlayerCape)
            };
            // Only the first local player's companion is drawn.
            EmitPlayerCharacter3D(System.Numerics.Vector3.Zero, 0f, color, hat, skin, hair, eyes, accessory, cape, Simulation.Emote.None, owner.Local == 1 ? sim.PlayerExtraKind : Simulation.PlayerExtra.None, sim.PlayerExtraTile, true, false);
        }
        else
        {
            NetRemotePlayer current = default;
            var planetary = sim.Planetary?.NativeLan;
            // Actors must match both peer and local id, and the first hit wins; without a native
            // LAN link this search is skipped.
            if (planetary is not null) foreach (var actor in planetary.RemoteActors) if (actor.Id.Peer == owner.Peer && actor.Id.Local == owner.Local) { current = actor.Appearance; break; }
            // Fall back to the known remote players when no actor matched the seat owner.
            if (current.Slot == 0 && current.PeerSlot == 0) foreach (var known in sim.RemotePlayers) if ((known.PeerSlot > 0 ? known.PeerSlot : known.Slot) == owner.Peer && (known.LocalSlot > 0 ? known.LocalSlot : 1) == owner.Local) { current = known; break; }
            // The fallback search treats a zero PeerSlot as Slot and a zero LocalSlot as 1;
            // whichever search succeeded, a nonzero Slot or PeerSlot marks the appearance as
            // adopted.
            bool adopted = current.Slot > 0 || current.PeerSlot > 0;
            // Each tile passes through T, so a stored 255 or out-of-range byte also falls back:
            // colour to Gold, skin to BrickModel18, eyes to BrickModel00, extra tile to
            // BrickModel07, while hat, hair, accessory and cape become null. An unmatched owner
            // gets these same defaults. The extra kind byte is cast without T.
            EmitPlayerCharacter3D(System.Numerics.Vector3.Zero, 0f, adopted ? T(current.ColorTile) ?? Tile.Gold : Tile.Gold,
                adopted ? T(current.HatTile) : null, adopted ? T(current.SkinTile) ?? Tile.BrickModel18 : Tile.BrickModel18,
                adopted ? T(current.HairTile) : null, adopted ? T(current.EyeTile) ?? Tile.BrickModel00 : Tile.BrickModel00,
                adopted ? T(current.AccessoryTile) : null, adopted ? T(current.CapeTile) : null, Simulation.Emote.None,
                adopted ? (Simulation.PlayerExtra)current.ExtraKind : Simulation.PlayerExtra.None,
                adopted ? T(current.ExtraTile) ?? Tile.BrickModel07 : Tile.BrickModel07, true, false);
        }
        // The character was drawn at the origin with zero yaw, so this single pass places it at
        // the seat using the same seat yaw and pitch as the pose scope.
        TransformThemeParkGeometry(firstVertex, firstBox, sim.GetThemeParkRideSeatPosition(seat), yaw, pitch);
    }

    /// <summary>
    /// Moves geometry appended from the given start indices into a posed frame, rotating by pitch
    /// about the X axis first and then by yaw about the Y axis.
    /// </summary>
    private void TransformThemeParkGeometry(int firstVertex, int firstBox, Vector3 position, float yaw, float pitch)
    {
        float cy = MathF.Cos(yaw), sy = MathF.Sin(yaw), cp = MathF.Cos(pitch), sp = MathF.Sin(pitch);
        Vector3 Rotate(Vector3 p)
        {
            // Pitch turns the Y and Z components; with pitch 0 the point is unchanged here.
            float y = p.Y * cp + p.Z * sp, z = p.Z * cp - p.Y * sp;
            // Yaw then turns X and Z: for yaw π/2 (cy 0, sy 1) and pitch 0, (1,0,0) becomes
            // (0,0,-1) and (0,0,1) becomes (1,0,0).
            return new Vector3(p.X * cy + z * sy, y, z * cy - p.X * sy);
        }
        for (int i = firstVertex; i < _entScratch.Count; i++)
        {
            // Vertices are rotated about the origin first and only then offset to the seat
            // position.
            var v = _entScratch[i]; v.Pos = position + Rotate(v.Pos); _entScratch[i] = v;
        }
        // Each box record spans BoxComponents floats, of which the first twelve are read as four
        // XYZ triples.
        if (_boxes is not null) for (int i = firstBox; i < _boxes.Count; i += BoxComponents)
            for (int corner = 0; corner < 4; corner++)
            {
                int j = i + corner * 3;
                var point = Rotate(new Vector3(_boxes[j], _boxes[j + 1], _boxes[j + 2]));
                // Only the fourth triple is offset by position; the first three are rotated only,
                // so they are handled as directions and the fourth as a point.
                if (corner == 3) point += position;
                _boxes[j] = point.X; _boxes[j + 1] = point.Y; _boxes[j + 2] = point.Z;
            }
    }

    // ---- ride models ------------------------------------------------------

    /// <summary>
    /// Draws a boat of the given kind; distant boats are drawn with fewer parts.
    /// </summary>
    public void EmitBoat3D(Vector3 pos, float yaw, float scale = 1f, int kind = 1, bool distant = false)
    {
        // The Brick edition uses the brick vehicle template, lifted half a unit, with the
        // boat kind passed through and an animation phase of six times the clock; other brick
        // editions use the generic brick boat scene.
        if (_atlas.Edition == WorldEdition.Brick) { BrickVehicleTemplates.Emit(BrickSceneKind.Boat, BrickSceneTemplates.Pose(pos + Vector3.UnitY * 0.5f, yaw, 0f, 0f), 1, TimeSeconds * 6f, _brickEmit ??= EmitBrickPart, kind, false); return; }
        // Other brick editions ignore scale, kind and distant.
        if (BrickEdition) { EmitBrickScene(BrickSceneKind.Boat, pos, yaw, 0f, 0f); return; }
        float cy = MathF.Cos(yaw), sy = MathF.Sin(yaw);
        // The origin sits half a unit above pos plus 0.085 per unit of scale, so scale 2 gives
        // pos.Y + 0.67.
        float ox = pos.X, oy = pos.Y + 0.5f + 0.085f * scale, oz = pos.Z;
        // Point yaws a local point about Y, scales it, then adds the origin; Box below uses the
        // same mapping for its corners.
        Vector3 Point(Vector3 p) => new(ox + (p.Z * sy + p.X * cy) * scale, oy + p.Y * scale, oz + (p.Z * cy - p.X * sy) * scale);
        void Box(float cx, float cy_, float cz_, float sx, float sy_, float sz, Tile tile)
        {
            // Centres and sizes are full extents in boat units and are scaled here, so the
            // 1.22-wide hull at scale 2 spans 2.44 world units.
            cx *= scale; cy_ *= scale; cz_ *= scale; sx *= scale; sy_ *= scale; sz *= scale;
            float hx = sx * 0.5f, hy = sy_ * 0.5f, hz = sz * 0.5f;
            for (int i = 0; i < 8; i++)
            {
                // Bit 4 of the corner index picks the +X side, bit 2 the +Y side and bit 1 the +Z
                // side, the corner order every box helper in this file writes into _corner.
                float x = cx + ((i & 4) != 0 ? hx : -hx), y = cy_ + ((i & 2) != 0 ? hy : -hy), z = cz_ + ((i & 1) != 0 ? hz : -hz);
                _corner[i] = new Vector3(ox + z * sy + x * cy, oy + y, oz + z * cy - x * sy);
            }
            AddBoxCorners(tile);
        }
        void SailTriangle(Vector3 a, Vector3 b, Vector3 c)
        {
            // Every sail samples the whole WoolWhite tile, with a at UV (u0,v0), b at (u0,v1) and
            // c at (u1,v1).
            _atlas.GetUV(Tile.WoolWhite, out float u0, out float v0, out float u1, out float v1);
            a = Point(a); b = Point(b); c = Point(c);
            _entScratch.Add(new Vertex(a, new Vector2(u0, v0))); _entScratch.Add(new Vertex(b, new Vector2(u0, v1))); _entScratch.Add(new Vertex(c, new Vector2(u1, v1)));
            // The second triangle repeats the corners in reverse order, giving the sail a face
            // pointing the other way, and passes 0.86 as the extra Vertex value.
            _entScratch.Add(new Vertex(c, new Vector2(u1, v1), 0.86f)); _entScratch.Add(new Vertex(b, new Vector2(u0, v1), 0.86f)); _entScratch.Add(new Vertex(a, new Vector2(u0, v0), 0.86f));
        }

        // The hull, deck and keel are shared by every boat.
        Box(0f, 0f, -0.08f, 1.22f, 0.34f, 1.66f, Tile.SparSide);
        Box(0f, -0.02f, 0.88f, 0.72f, 0.3f, 0.48f, Tile.SparSide);
        Box(0f, 0.01f, -0.93f, 1.03f, 0.32f, 0.34f, Tile.SparSide);
        // Distant boats skip the side rails.
        if (!distant)
        {
            // The rails sit at x ±0.57, just inside the hull's half-width of 0.61.
            Box(-0.57f, 0.2f, -0.08f, 0.1f, 0.16f, 1.62f, Tile.Planks);
            Box(0.57f, 0.2f, -0.08f, 0.1f, 0.16f, 1.62f, Tile.Planks);
        }

        // Kinds 1 and 4 share the sailing model, and any value other than 0, 1, 2 and 4, including
        // 3 and negatives, draws the yacht.
        switch (kind)
        {
            case 0: // rowing boat: thwarts across the hull width and oars
                Box(0f, 0.19f, -0.34f, 0.95f, 0.09f, 0.24f, Tile.SparSide);
                Box(0f, 0.19f, 0.32f, 0.95f, 0.09f, 0.24f, Tile.SparSide);
                Box(-0.94f, 0.2f, 0.02f, 0.76f, 0.045f, 0.1f, Tile.Planks);
                Box(0.94f, 0.2f, 0.02f, 0.76f, 0.045f, 0.1f, Tile.Planks);
                break;
            // Sailing boat: deck, mast, boom and sails.
            case 1:
            case 4:
                // A distant sailing boat drops the deck and boom and keeps a single sail.
                if (!distant) Box(0f, 0.24f, -0.24f, 0.88f, 0.09f, 0.88f, Tile.SparSide);
                // The mast is centred at 1.18 with height 2.18, so it spans 0.09 to 2.27 in boat
                // units, above the sails' 2.24 peak.
                Box(0f, 1.18f, -0.1f, 0.09f, 2.18f, 0.09f, Tile.Planks);
                if (distant)
                {
                    // The single far sail runs from the mast top to the farthest corner (z -1.46)
                    // of the two near-view main sail triangles, covering their combined outline
                    // with one triangle.
                    SailTriangle(new Vector3(0f, 2.24f, -0.1f), new Vector3(0f, 0.5f, -0.1f), new Vector3(0.22f, 0.5f, -1.46f));
                    break;
                }
                Box(0f, 0.5f, -0.79f, 0.07f, 0.07f, 1.38f, Tile.Planks);
                // The main sail is split into two triangles meeting at (-0.3, 0.5, -0.82); the
                // third sail sits on the other side of the mast at positive z.
                SailTriangle(new Vector3(0f, 2.24f, -0.1f), new Vector3(0f, 0.5f, -0.1f), new Vector3(-0.3f, 0.5f, -0.82f));
                SailTriangle(new Vector3(0f, 2.24f, -0.1f), new Vector3(-0.3f, 0.5f, -0.82f), new Vector3(0.22f, 0.5f, -1.46f));
                SailTriangle(new Vector3(0f, 1.8f, 0.2f), new Vector3(0f, 0.5f, 0.22f), new Vector3(0.28f, 0.5f, 0.98f));
                break;
            case 2: // cabin boat: deck, windowed cabin, roof and mast
                Box(0f, 0.22f, 0f, 1.02f, 0.08f, 1.6f, Tile.SparSide);
                Box(0f, 0.52f, -0.38f, 0.86f, 0.55f, 0.65f, Tile.WoolWhite);
                Box(0f, 0.57f, -0.02f, 0.62f, 0.22f, 0.05f, Tile.BrickGlass);
                Box(-0.44f, 0.57f, -0.38f, 0.04f, 0.22f, 0.43f, Tile.BrickGlass);
                Box(0.44f, 0.57f, -0.38f, 0.04f, 0.22f, 0.43f, Tile.BrickGlass);
                Box(0f, 0.83f, -0.38f, 0.96f, 0.08f, 0.78f, Tile.BrickModel31);
                Box(0f, 0.92f, 0.43f, 0.08f, 1.2f, 0.08f, Tile.Planks);
                Box(0f, 1.43f, 0.18f, 0.08f, 0.07f, 0.62f, Tile.Planks);
                break;
            default: // yacht: cabin, glazing and trim
                Box(0f, 0.24f, 0f, 1.17f, 0.1f, 1.82f, Tile.SparSide);
                Box(0f, 0.57f, -0.18f, 0.94f, 0.57f, 1.16f, Tile.WoolWhite);
                Box(0f, 0.92f, -0.18f, 1.02f, 0.1f, 1.28f, Tile.BrickModel07);
                Box(-0.49f, 0.63f, -0.18f, 0.04f, 0.2f, 0.82f, Tile.BrickGlass);
                Box(0.49f, 0.63f, -0.18f, 0.04f, 0.2f, 0.82f, Tile.BrickGlass);
                Box(0f, 0.63f, 0.42f, 0.68f, 0.2f, 0.04f, Tile.BrickGlass);
                Box(-0.54f, 0.38f, 0.71f, 0.06f, 0.34f, 0.38f, Tile.Planks);
                Box(0.54f, 0.38f, 0.71f, 0.06f, 0.34f, 0.38f, Tile.Planks);
                break;
        }
    }

    /// <summary>
    /// Draws a train cart from boxes yawed about Y only; unlike the boat there is no scale or lift,
    /// so pos is the cart's origin directly.
    /// </summary>
    public void EmitTrainCart3D(Vector3 pos, float yaw, bool ownTrack = false)
    {
        if (BrickEdition) { EmitBrickScene(BrickSceneKind.Train, pos, yaw, 0f, 0f); return; }
        float cy = MathF.Cos(yaw), sy = MathF.Sin(yaw);
        float ox = pos.X, oy = pos.Y, oz = pos.Z;
        void Box(float cx, float cy_, float cz_, float sx, float sy_, float sz, Tile tile)
        {
            float hx = sx * 0.5f, hy = sy_ * 0.5f, hz = sz * 0.5f;
            for (int i = 0; i < 8; i++)
            {
                float x = cx + ((i & 4) != 0 ? hx : -hx), y = cy_ + ((i & 2) != 0 ? hy : -hy), z = cz_ + ((i & 1) != 0 ? hz : -hz);
                _corner[i] = new Vector3(ox + z * sy + x * cy, oy + y, oz + z * cy - x * sy);
            }
            AddBoxCorners(tile);
        }
        Box(0f, 0.2f, 0f, 0.8f, 0.5f, 1.2f, Tile.BrickModel07);
        Box(0f, 0.55f, 0f, 0.9f, 0.1f, 1.3f, Tile.BrickModel07);
        Box(-0.4f, 0.3f, 0f, 0.04f, 0.2f, 0.7f, Tile.BrickGlass);
        Box(0.4f, 0.3f, 0f, 0.04f, 0.2f, 0.7f, Tile.BrickGlass);
        Box(0f, 0.75f, 0.4f, 0.18f, 0.3f, 0.18f, Tile.BrickModel00);
        // Wheels sit 0.4 from the centre line when ownTrack is set and 0.35 otherwise, all at y
        // -0.1 and z ±0.4.
        float wOffset = ownTrack ? 0.4f : 0.35f;
        Box(-wOffset, -0.1f, 0.4f, 0.18f, 0.18f, 0.18f, Tile.BrickModel00);
        Box(wOffset, -0.1f, 0.4f, 0.18f, 0.18f, 0.18f, Tile.BrickModel00);
        Box(-wOffset, -0.1f, -0.4f, 0.18f, 0.18f, 0.18f, Tile.BrickModel00);
        Box(wOffset, -0.1f, -0.4f, 0.18f, 0.18f, 0.18f, Tile.BrickModel00);
        Box(0f, 0.1f, 0.65f, 0.45f, 0.18f, 0.1f, Tile.WoolWhite);
    }

    public void EmitRails(Simulation sim)
    {
        // OBox builds a box of full sizes sx, syy and sz centred at x, pitching about X before
        // yawing about Y, the same order TransformThemeParkGeometry uses.
        void OBox(Vector3 x, float yaw, float pitch, float sx, float syy, float sz, Tile tile)
        {
            float cy = MathF.Cos(yaw), sy = MathF.Sin(yaw), cp = MathF.Cos(pitch), sp = MathF.Sin(pitch);
            float hx = sx * 0.5f, hy = syy * 0.5f, hz = sz * 0.5f;
            for (int i = 0; i < 8; i++)
            {
                float x_ = (i & 4) != 0 ? hx : -hx, y_ = (i & 2) != 0 ? hy : -hy, z_ = (i & 1) != 0 ? hz : -hz;
                float y1 = y_ * cp + z_ * sp, z1 = z_ * cp - y_ * sp;
                _corner[i] = new Vector3(x.X + z1 * sy + x_ * cy, x.Y + y1, x.Z + z1 * cy - x_ * sy);
            }
            AddBoxCorners(tile);
        }
        // No rails are drawn while the simulation has a buildable train.
        if (sim.HasBuildableTrain) return;
        var track = sim.TrainTrack;
        // A track with fewer than two points has no segments.
        if (track is null || track.Count < 2) return;
        Vector3 camEye = sim.Camera.Eye;
        float drawFar = sim.Camera.Far;
        int n = track.Count;
        // A closed track adds a segment from the last point back to the first through the modulo
        // below; three points give three segments closed and two open.
        int segCount = sim.TrainTrackClosed ? n : n - 1;
        for (int i = 0; i < segCount; i++)
        {
            Vector3 a = track[i];
            Vector3 b = track[(i + 1) % n];
            Vector3 mid = (a + b) * 0.5f;
            // Segments are culled when their midpoint lies farther from the camera eye than the
            // camera's far distance.
            if ((mid - camEye).Length() > drawFar) continue;
            float dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
            float horiz = MathF.Sqrt(dx * dx + dz * dz);
            float segLen = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            // Segments shorter than 0.01 are skipped before any direction is derived from them.
            if (segLen < 0.01f) continue;
            // Yaw is measured from +Z towards +X, so the box's local Z runs along the segment and
            // its length segLen covers it end to end.
            float yaw = MathF.Atan2(dx, dz);
            // The floor on the horizontal length keeps a purely vertical segment's pitch just
            // under a quarter turn instead of exactly one.
            float pitch = MathF.Atan2(dy, MathF.Max(0.001f, horiz));
            // (cy, 0, sy) is the box's local X axis in world space as OBox maps it, so the two
            // rails sit 0.31 to either side of the centre line, 0.62 apart.
            float cy = MathF.Cos(yaw), sy = -MathF.Sin(yaw);
            // Rails ride 0.14 above the segment midpoint, while sleepers sit 0.06 above the track
            // points.
            Vector3 center = mid + new Vector3(0f, 0.14f, 0f);
            OBox(center + new Vector3(cy * 0.62f * 0.5f, 0f, sy * 0.62f * 0.5f), yaw, pitch, 0.11f, 0.11f, segLen, Tile.BrickModel07);
            OBox(center - new Vector3(cy * 0.62f * 0.5f, 0f, sy * 0.62f * 0.5f), yaw, pitch, 0.11f, 0.11f, segLen, Tile.BrickModel07);
            // nSleep counts intervals and the loop draws nSleep + 1 sleepers including both ends:
            // a 4-unit segment gives nSleep 3 and a sleeper every 1.33, a 1-unit segment gives two
            // sleepers at its ends. A point shared by two segments gets a sleeper from each.
            int nSleep = Math.Max(1, (int)(segLen / 1.3f));
            for (int k = 0; k <= nSleep; k++)
            {
                Vector3 sp = Vector3.Lerp(a, b, k / (float)nSleep) + new Vector3(0f, 0.06f, 0f);
                OBox(sp, yaw, pitch, 0.84f, 0.07f, 0.2f, Tile.Planks);
            }
        }
    }

    /// <summary>
    /// Emits an axis-aligned cube of edge length size centred on center, with no rotation; size 1
    /// spans ±0.5 on each axis.
    /// </summary>
    public void EmitMiniBoxAt(Vector3 center, float size, Tile tile)
    {
        float h = size * 0.5f;
        for (int i = 0; i < 8; i++)
        {
            float x = (i & 4) != 0 ? h : -h, y = (i & 2) != 0 ? h : -h, z = (i & 1) != 0 ? h : -h;
            _corner[i] = new Vector3(center.X + x, center.Y + y, center.Z + z);
        }
        AddBoxCorners(tile);
    }

    /// <summary>
    /// Tier 0 is the plain model; tier 1 adds a spine stripe and a taller fin, and tier 2 or higher
    /// also swaps the body and wing tiles.
    /// </summary>
    public void EmitAirplane3D(Vector3 pos, float yaw, int tier = 0, float pitch = 0f, float roll = 0f)
    {
        if (BrickEdition) { EmitBrickScene(BrickSceneKind.Plane, pos, yaw, pitch, roll); return; }
        // sp is the negated sine, so with the formulas below a positive pitch raises the nose at
        // +Z.
        float cy = MathF.Cos(yaw), sy = MathF.Sin(yaw), cp = MathF.Cos(pitch), sp = -MathF.Sin(pitch), cr = MathF.Cos(roll), sr = MathF.Sin(roll);
        float ox = pos.X, oy = pos.Y, oz = pos.Z;
        void Box(float cx, float cy_, float cz_, float sx, float sy_, float sz, Tile tile)
        {
            float hx = sx * 0.5f, hy = sy_ * 0.5f, hz = sz * 0.5f;
            for (int i = 0; i < 8; i++)
            {
                float x = cx + ((i & 4) != 0 ? hx : -hx), y = cy_ + ((i & 2) != 0 ? hy : -hy), z = cz_ + ((i & 1) != 0 ? hz : -hz);
                // Each corner is rolled about Z first, then pitched about X, then yawed about Y
                // and offset to pos.
                float rx = x * cr - y * sr, ry = x * sr + y * cr;
                float ry2 = ry * cp - z * sp, rz = ry * sp + z * cp;
                _corner[i] = new Vector3(ox + rz * sy + rx * cy, oy + ry2, oz + rz * cy - rx * sy);
            }
            AddBoxCorners(tile);
        }
        Tile body = tier >= 2 ? Tile.BrickModel31 : Tile.WoolWhite;
        Tile wing = tier >= 2 ? Tile.WoolWhite : Tile.BrickModel07;
        Box(0f, 0f, 0f, 0.6f, 0.5f, 1.6f, body);          // fuselage
        Box(0f, 0f, 0.95f, 0.4f, 0.35f, 0.3f, body);      // nose cone
        // Upgraded aircraft carry a stripe along the central spine.
        if (tier >= 1) Box(0f, 0.05f, 0f, 0.62f, 0.06f, 1.6f, Tile.BrickModel07);
        Box(0f, 0.3f, 0.2f, 0.4f, 0.2f, 0.55f, Tile.BrickGlass);    // canopy
        Box(-0.85f, 0.05f, 0f, 1.1f, 0.1f, 0.65f, wing);  // left wing
        Box(0.85f, 0.05f, 0f, 1.1f, 0.1f, 0.65f, wing);   // right wing
        // Upgraded aircraft get a taller tail fin.
        float finH = tier >= 1 ? 0.65f : 0.5f;
        // The taller fin spans 0.055 to 0.705 against 0.05 to 0.55 for tier 0, so its base stays
        // on the body.
        float finY = tier >= 1 ? 0.38f : 0.30f;
        Box(0f, finY, -0.7f, 0.10f, finH, 0.30f, wing);          // tail fin
        Box(0f, 0.1f, -0.7f, 0.65f, 0.08f, 0.25f, wing);  // tail-plane
        // Propeller: two blades turning with time.
        float prop = TimeSeconds * 40f;
        float off = MathF.Sin(prop) * 0.6f;
        // The two blades sit at opposite points of an ellipse of half-width 0.4 and half-height
        // 0.6 in front of the nose, turning at 40 radians per second while each blade box stays
        // upright: at angle 0 they are at x ±0.4, y 0, and a quarter turn later at x 0, y ±0.6.
        Box(MathF.Cos(prop) * 0.4f, off, 1.18f, 0.05f, 0.55f, 0.05f, Tile.BrickModel00);
        Box(-MathF.Cos(prop) * 0.4f, -off, 1.18f, 0.05f, 0.55f, 0.05f, Tile.BrickModel00);
        Box(0f, 0f, 1.2f, 0.08f, 0.08f, 0.08f, Tile.WoolWhite); // spinner hub
        // Landing gear
        Box(-0.3f, -0.4f, 0.3f, 0.18f, 0.18f, 0.18f, Tile.BrickModel00);
        Box(0.3f, -0.4f, 0.3f, 0.18f, 0.18f, 0.18f, Tile.BrickModel00);
        Box(0f, -0.4f, -0.45f, 0.18f, 0.18f, 0.18f, Tile.BrickModel00);
        // Pilot
        Box(0f, 0.34f, 0.15f, 0.12f, 0.12f, 0.12f, Tile.BrickModel18); // pilot head
        Box(0f, 0.42f, 0.15f, 0.13f, 0.04f, 0.13f, Tile.BrickModel07);  // helmet
    }
}
