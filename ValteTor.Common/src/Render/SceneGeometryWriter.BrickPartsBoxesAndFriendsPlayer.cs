/*
 * Turns simulation objects into render geometry, either as catalogue brick parts or as textured
 * boxes. Box builders write eight corners into the shared `_corner` scratch array, and
 * `AddBoxCorners` then consumes them. In a brick edition it rebuilds them as a brick assembly;
 * otherwise it appends a packed box record and/or 36 face vertices. Brick parts all pass through
 * `EmitBrickPart`, which either hands them to the `BrickInstance` callback or appends triangles
 * from a per-(part, colour) mesh cache. Corners must be fully written right before `AddBoxCorners`
 * runs, so these methods are not reentrant.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

public sealed partial class SceneGeometryWriter
{
    /// <summary>Emits a brick activity projectile (kind 1 or 2) as brick parts in the eye-relative scene.</summary>
    public void EmitBrickActivityProjectile(BrickActivityProjectile shot)
    {
        // True only when no component is NaN or infinite; position and velocity are both checked
        // before any matrix is built from them.
        bool Finite(Vector3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);
        if (!BrickEdition || !Finite(shot.Position) || !Finite(shot.Velocity) || shot.Kind is not (1 or 2)) return;
        // Yaw measured from +Z toward +X, e.g. velocity (1, 0, 1) gives π/4; only the kind 2
        // branch uses it.
        float heading = MathF.Atan2(shot.Velocity.X, shot.Velocity.Z);
        if (shot.Kind == 1)
        {
            // Horizontal velocity turned a quarter turn about Y, so the axis lies across the
            // direction of travel and rotating around it rolls the part forward; its length equals
            // the horizontal speed.
            Vector3 axle = new(shot.Velocity.Z, 0f, -shot.Velocity.X);
            float speed = axle.Length();
            // Angle grows as time × speed / 0.35, with speed capped at 24; e.g. speed 7 at 2 s
            // gives 40 rad. Near-zero horizontal speed falls back to identity so the axis is never
            // divided by zero.
            Matrix4x4 spin = speed > 0.001f
                ? Matrix4x4.CreateFromAxisAngle(axle / speed, TimeSeconds * MathF.Min(speed, 24f) / 0.35f)
                : Matrix4x4.Identity;
            // Lanes 1 and 2 get their own colour codes; every other lane uses 24.
            int colour = shot.Lane switch { 1 => 1, 2 => 21, _ => 24 };
            // System.Numerics composes left to right, so the spin is applied in the part's own
            // frame before it is moved to the shot position.
            Matrix4x4 pose = spin * Matrix4x4.CreateTranslation(shot.Position);
            // The 0.3 downward offset is applied before the spin, so the part turns about a point
            // 0.3 above its own origin.
            EmitBrickPart(new BrickScenePart("3005", colour, Matrix4x4.CreateTranslation(0f, -.3f, 0f) * pose));
            return;
        }
        // Pitch compares vertical to horizontal speed; e.g. velocity (3, 4, 0) gives flat speed 3
        // and pitch atan2(4, 3) ≈ 0.93 rad.
        float flatSpeed = new Vector2(shot.Velocity.X, shot.Velocity.Z).Length();
        float pitch = MathF.Atan2(shot.Velocity.Y, flatSpeed);
        Matrix4x4 shell = BrickSceneTemplates.Pose(shot.Position, heading, pitch, 0f);
        // Three parts at forward offsets −0.5, 0 and 0.5 along the pitched heading; only the front
        // one (i = 1) uses colour 1.
        for (int i = -1; i <= 1; i++)
            EmitBrickPart(new BrickScenePart("3024", i == 1 ? 1 : 24,
                Matrix4x4.CreateTranslation(0f, -.1f, i * .5f) * shell));
        // An extra part at the same rear offset as the i = −1 part, in colour 26.
        EmitBrickPart(new BrickScenePart("3023", 26, Matrix4x4.CreateTranslation(0f, -.1f, -.5f) * shell));
    }

    /// <summary>Emits every brick activity projectile within the far distance of the eye.</summary>
    public void EmitBrickActivities(Simulation sim, Vector3 eye, float far)
    {
        // Gates on the simulation's edition; each shot is still gated again on the atlas edition
        // inside `EmitBrickActivityProjectile`, so both must use brick parts.
        if (!WorldEditions.UsesBrickParts(sim.Edition)) return;
        // Squared distances avoid a square root; a shot exactly at `far` is still drawn.
        float far2 = far * far;
        foreach (var shot in sim.BrickActivityProjectiles)
            if (Vector3.DistanceSquared(eye, shot.Position) <= far2) EmitBrickActivityProjectile(shot);
    }

    private Matrix4x4 _arcadeRotation = Matrix4x4.Identity;

    /// <summary>
    /// Mesh cache keyed by part id and colour: each pair is built from the atlas once and reused
    /// for every later placement.
    /// </summary>
    private readonly Dictionary<(string PartId, int Colour), MeshData> _brickParts = new();
    /// <summary>True when the atlas's edition draws with brick parts.</summary>
    public bool BrickEdition => WorldEditions.UsesBrickParts(_atlas.Edition);
    /// <summary>Optional emitter: when set, each rigid brick part is handed to it instead of
    /// being built from the part catalogue and appended to the scene's triangle list.</summary>
    public Action<BrickScenePart>? BrickInstance { get; set; }

    private void EmitBrickPart(BrickScenePart placement)
    {
        // The rigidity check runs before the callback branch, so it applies to instanced parts as
        // well as built meshes.
        BrickPartMeshBuilder.RequireRigid(placement.Pose);
        // With a callback set, nothing is appended to `_entScratch` and the mesh cache is not
        // touched.
        if (BrickInstance is not null) { BrickInstance(placement); return; }
        // On a cache miss the mesh is built, assigned to `mesh` and stored in the same expression,
        // so the append below always has a mesh.
        if (!_brickParts.TryGetValue((placement.PartId, placement.Colour), out var mesh))
            _brickParts.Add((placement.PartId, placement.Colour),
                mesh = BrickPartMeshBuilder.Build(_atlas, placement.PartId, placement.Colour));
        // `_entScratch` may be the same list the constructor received as `vertices`, so brick
        // triangles can interleave with box vertices.
        BrickPartMeshBuilder.AppendTriangles(_entScratch, mesh, placement.Pose);
    }

    /// <summary>Emits a brick scene template at the given pose in the eye-relative scene.</summary>
    public void EmitBrickScene(BrickSceneKind kind, Vector3 position, float yaw = 0f, float pitch = 0f,
        float roll = 0f, Tile colour = Tile.Gold, bool seated = false, float legs = 1f, bool firing = false, float dust = -1f)
        => BrickSceneTemplates.Emit(kind, BrickSceneTemplates.Pose(position, yaw, pitch, roll),
            BrickPalette.ColourForTile(colour), TimeSeconds * 6f, _brickEmit ??= EmitBrickPart, seated,
            expandedAircraft: _atlas.Edition != WorldEdition.Brick, legs: legs, firing: firing, dust: dust);

    /// <summary>Rebuilds the current box corners as layers of real bricks and plates.</summary>
    private void EmitBrickBoxAssembly(Tile tile)
    {
        // Corners use the bit layout of `Box` (4 = +x, 2 = +y, 1 = +z), so corners 4, 2 and 1 give
        // the three edges from corner 0, and corner 7 is opposite it.
        Vector3 origin = _corner[0];
        Vector3 xAxis = _corner[4] - origin;
        Vector3 yAxis = _corner[2] - origin;
        Vector3 zAxis = _corner[1] - origin;
        float width = xAxis.Length();
        float height = yAxis.Length();
        float depth = zAxis.Length();
        // A box with any edge shorter than 1e-5 emits nothing.
        if (width < 1e-5f || height < 1e-5f || depth < 1e-5f) return;
        // The frame's first three rows are used as the right, up and forward axes for every part;
        // its translation is unused.
        Matrix4x4 frame = BrickPartMeshBuilder.RigidFrameFromRoundedEdges(xAxis, yAxis, zAxis, Vector3.Zero);
        Vector3 right = new(frame.M11, frame.M12, frame.M13);
        Vector3 up = new(frame.M21, frame.M22, frame.M23);
        Vector3 forward = new(frame.M31, frame.M32, frame.M33);
        // Grid sizes: 0.5 per stud column or row and 0.2 per plate layer, clamped to 8, 12 and 8.
        // E.g. width 2.1 gives 4 columns, height 1.0 gives 5 layers, and depth 0.2 rounds to 0 and
        // clamps to 1.
        int columns = Math.Clamp((int)MathF.Round(width / 0.5f), 1, 8);
        int layers = Math.Clamp((int)MathF.Round(height / 0.2f), 1, 12);
        int rows = Math.Clamp((int)MathF.Round(depth / 0.5f), 1, 8);
        Vector3 centre = (_corner[0] + _corner[7]) * 0.5f;
        int colour = BrickPalette.ColourForTile(tile);
        int layer = 0;
        while (layer < layers)
        {
            // A course is a brick (3 layers) while at least three layers remain, else a plate.
            // With 5 layers this gives one brick at layer 0, then plates at layers 3 and 4.
            int thickness = layers - layer >= 3 ? 3 : 1;
            // Occupancy is reset for each course; pieces never span courses.
            bool[] filled = new bool[columns * rows];
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    if (filled[row * columns + col]) continue;
                    // Grows a run over up to four free cells, then snaps it to 4, 2 or 1, so a
                    // free run of 3 becomes 2.
                    int span = 1;
                    while (span < 4 && col + span < columns && !filled[row * columns + col + span]) span++;
                    span = span >= 4 ? 4 : span >= 2 ? 2 : 1;
                    int rowSpan = 1;
                    // Tries a piece two rows deep when it is at least two wide and a next row
                    // exists; any occupied cell under the span in that row drops it back to one
                    // row.
                    if (span >= 2 && row + 1 < rows)
                    {
                        rowSpan = 2;
                        for (int k = 0; k < span; k++)
                            if (filled[(row + 1) * columns + col + k]) rowSpan = 1;
                    }
                    // Picks the part id from footprint and course thickness; every single-column
                    // footprint falls to the last arm of its switch.
                    string partId = thickness == 3
                        ? (span, rowSpan) switch { (2, 2) => "3003", (2, 1) => "3004", (4, 2) => "3001", (4, 1) => "3010", _ => "3005" }
                        : (span, rowSpan) switch { (2, 2) => "3022", (2, 1) => "3023", (4, 2) => "3020", (4, 1) => "3023", _ => "3024" };
                    // A 4×1 plate maps to the same id as a 2×1 plate, so the span shrinks to 2 to
                    // match the placed part; the freed cells are filled by later iterations.
                    if (thickness == 1 && span == 4 && rowSpan == 1) span = 2;
                    for (int dr = 0; dr < rowSpan; dr++)
                        for (int dc = 0; dc < span; dc++)
                            filled[(row + dr) * columns + col + dc] = true;
                    // Offsets from the box centre put the piece's footprint centre on the grid.
                    // E.g. 4 columns, col 0, span 2: (0 + 1 − 2) × 0.5 = −0.5. Height uses the
                    // course's first layer: layer 0 of 5 gives −0.5.
                    Vector3 position = centre
                        + right * ((col + span * 0.5f - columns * 0.5f) * 0.5f)
                        + up * ((layer - layers * 0.5f) * 0.2f)
                        + forward * ((row + rowSpan * 0.5f - rows * 0.5f) * 0.5f);
                    // Row-vector layout with the axes as rows and the position in the fourth row;
                    // the parts keep catalogue size and are not scaled to the box.
                    Matrix4x4 pose = new(right.X, right.Y, right.Z, 0f, up.X, up.Y, up.Z, 0f,
                        forward.X, forward.Y, forward.Z, 0f, position.X, position.Y, position.Z, 1f);
                    // Colour is resolved per catalogue part, so the tile colour may be adjusted
                    // differently for different parts.
                    EmitBrickPart(new BrickScenePart(partId,
                        BrickPalette.ResolveColour(BrickPartCatalog.GetPart(partId), colour), pose));
                }
            }
            // Advances by the course thickness, so bricks and plates never overlap vertically.
            layer += thickness;
        }
    }

    /// <summary>Draws the cooperative switch challenge: three stages of paired pads with signs,
    /// a hold-progress bar on the current stage, and the finish ring with its two posts.</summary>
    public void EmitCoopSwitchChallenge(Simulation sim, Vector3 eye, float far)
    {
        // Local helper that hides the public `Box` in this method; it turns centre and size into
        // min/max for `EmitBoxAA`, which turns them back.
        void Box(Vector3 center, Vector3 size, Tile tile, float light) =>
            EmitBoxAA(_entScratch, center - size * 0.5f, center + size * 0.5f, tile, light);
        if (!sim.CoopSwitchActive) return;
        // Three stages of two pads; pads are read at index stage × 2 + side, so `CoopSwitchPads`
        // needs at least six entries.
        for (int stage = 0; stage < 3; stage++)
        {
            for (int side = 0; side < 2; side++)
            {
                Vector3 pad = sim.CoopSwitchPads[stage * 2 + side];
                // Culling is per pad, so one pad of a pair can be drawn without the other.
                if (Vector3.DistanceSquared(pad, eye) > far * far) continue;
                bool done = stage < sim.CoopSwitchStage;
                bool current = stage == sim.CoopSwitchStage;
                // Occupancy only matters on the current stage; side 0 reads the orange flag, side
                // 1 the blue.
                bool occupied = current && (side == 0 ? sim.CoopSwitchOrangeOccupied : sim.CoopSwitchBlueOccupied);
                // Finished stages turn green; otherwise side 0 is orange and side 1 blue.
                Tile padTile = done ? Tile.WoolGreen : side == 0 ? Tile.WoolOrange : Tile.WoolBlue;
                float padLight = current ? 1.25f : 0.7f;
                // The 0.07-thick slab is centred at half its thickness, so its underside sits at
                // the pad height.
                Box(pad + new Vector3(0f, 0.035f, 0f), new Vector3(2.5f, 0.07f, 2.5f), padTile, padLight);
                // Post and sign stand 1.35 toward +Z from the pad centre.
                Box(pad + new Vector3(0f, 0.85f, 1.35f), new Vector3(0.1f, 1.7f, 0.1f), Tile.Cobble, 0.8f);
                Box(pad + new Vector3(0f, 1.6f, 1.35f), new Vector3(1.2f, 0.35f, 0.18f), padTile, padLight);
                // Draws stage + 1 markers centred on the sign; e.g. stage 2 puts them at x −0.28,
                // 0 and 0.28.
                for (int marker = 0; marker <= stage; marker++)
                    Box(pad + new Vector3((marker - stage * 0.5f) * 0.28f, 1.6f, 1.46f), new Vector3(0.16f, 0.16f, 0.04f),
                        Tile.Amethyst, 1.3f);
                // Green rails along both side edges mark a finished stage or an occupied current
                // pad.
                if (done || occupied)
                {
                    Box(pad + new Vector3(-1.13f, 0.1f, 0f), new Vector3(0.12f, 0.09f, 2.35f), Tile.WoolGreen, 1.4f);
                    Box(pad + new Vector3(1.13f, 0.1f, 0f), new Vector3(0.12f, 0.09f, 2.35f), Tile.WoolGreen, 1.4f);
                }
                if (current)
                {
                    // A hold of 3 or more fills the bar; e.g. a hold of 1.5 gives 0.5.
                    float hold = Math.Clamp(sim.CoopSwitchHold / 3f, 0f, 1f);
                    Box(pad + new Vector3(0f, 2.02f, 1.35f), new Vector3(1.4f, 0.13f, 0.15f), Tile.Cobble, 0.8f);
                    // Centre −0.7 + 0.7h with width 1.4h keeps the left end at −0.7. At h = 0.5
                    // the fill covers −0.7 to 0.
                    if (hold > 0.001f)
                        Box(pad + new Vector3(-0.7f + 0.7f * hold, 2.02f, 1.46f), new Vector3(1.4f * hold, 0.1f, 0.06f),
                            Tile.WoolGreen, 1.5f);
                }
            }
        }
        Vector3 finish = sim.CoopSwitchFinish;
        if (Vector3.DistanceSquared(finish, eye) > far * far) return;
        // The ring turns gold and brighter once the stage count reaches 3.
        bool complete = sim.CoopSwitchStage == 3;
        Tile ringTile = complete ? Tile.Gold : Tile.Cobble;
        // 24 blocks 15° apart on a 3.5 radius.
        for (int n = 0; n < 24; n++)
        {
            float angle = n * MathF.Tau / 24f;
            Box(finish + new Vector3(MathF.Sin(angle) * 3.5f, 0.09f, MathF.Cos(angle) * 3.5f), new Vector3(0.48f, 0.18f, 0.48f),
                ringTile, complete ? 1.4f : 0.7f);
        }
        // Two posts, each topped by a block, at x = ±1.1 from the finish centre.
        foreach (float sideX in new[] { -1f, 1f })
        {
            Box(finish + new Vector3(sideX * 1.1f, 0.8f, 0f), new Vector3(0.2f, 1.6f, 0.2f), ringTile, 1.2f);
            Box(finish + new Vector3(sideX * 1.1f, 1.65f, 0f), new Vector3(0.65f, 0.35f, 0.65f), ringTile, 1.3f);
        }
    }

    /// <summary>
    /// Animation clock set by the caller; it drives projectile spin, template animation and
    /// Friends-player emotes.
    /// </summary>
    public float TimeSeconds { get; set; }

    /// <summary>
    /// Scratch corners indexed by bits (4 = x, 2 = y, 1 = z); every writer must fill all eight
    /// before calling `AddBoxCorners`.
    /// </summary>
    private readonly Vector3[] _corner = new Vector3[8];

    public SceneGeometryWriter(TextureAtlas atlas, List<Vertex>? vertices = null, List<float>? boxes = null, List<Vertex>? triangles = null)
    {
        // `atlas` is required; a null atlas throws straight away.
        _atlas = atlas ?? throw new ArgumentNullException(nameof(atlas));
        _vertices = vertices;
        _boxes = boxes;
        // Brick and billboard triangles go to `vertices` when given, else to `triangles`, else to
        // a private list.
        _entScratch = vertices ?? triangles ?? new List<Vertex>();
    }

    private readonly Dictionary<ValteTor.Core.GardenVenue, List<ValteTor.Core.GardenPart>> _gardenStatic = new();
    private readonly GardenPartList[] _gardenDynamic = new GardenPartList[1];
    private readonly Dictionary<ValteTor.Core.GardenVenue, GardenRound> _gardenIdle = new();

    private readonly Dictionary<(MinifigurePart Part, Tile Tile, bool LegacyNonBrick), MeshData> _minifigureMeshes = new();
    private readonly List<StoryMissionVisual> _storyMissionVisuals = new(64);
    private readonly Dictionary<(MinifigurePart Part, Tile Tile), MeshData> _storyMissionMeshes = new();

    private void AddBoxCorners(Tile tile, float light = 1f, float localLight = 0f)
    {
        // The brick path returns early, so no box record or face vertices are written;
        // `_ordinaryActorGeometry` forces the plain box path.
        if (BrickEdition && !_ordinaryActorGeometry)
        {
            EmitBrickBoxAssembly(tile);
            return;
        }
        if (_boxes is not null)
        {
            Vector3 origin = _corner[0];
            Vector3 xAxis = _corner[4] - origin;
            Vector3 yAxis = _corner[2] - origin;
            Vector3 zAxis = _corner[1] - origin;
            // Each box record is 15 floats: the x, y and z edge vectors, the origin, then the tile
            // as a float, the light and the local light.
            foreach (Vector3 value in new[] { xAxis, yAxis, zAxis, origin }) { _boxes.Add(value.X); _boxes.Add(value.Y); _boxes.Add(value.Z); }
            _boxes.Add((int)tile);
            _boxes.Add(light);
            _boxes.Add(localLight);
        }
        // The box record and vertex outputs are independent; both are written when both lists
        // exist.
        if (_vertices is null) return;
        // All six faces share one UV rectangle for the tile.
        _atlas.GetUV(tile, out float u0, out float v0, out float u1, out float v1);
        for (int face = 0; face < 6; face++)
        {
            var idx = FaceIdx[face];
            // `FaceIdx` gives each face's four corner indices, and `FaceLit` gives its shade,
            // which scales the light.
            float lit = FaceLit[face] * light;
            void Emit(int corner, float u, float v) => _vertices.Add(new Vertex(_corner[corner],
                new Vector2(u, v), lit, default, localLight));
            // The quad splits into triangles (0, 1, 2) and (0, 2, 3): six vertices per face, 36
            // per box.
            Emit(idx[0], u0, v1); Emit(idx[1], u0, v0); Emit(idx[2], u1, v0);
            Emit(idx[0], u0, v1); Emit(idx[2], u1, v0); Emit(idx[3], u1, v1);
        }
    }

    public void Box(Vector3 center, Vector3 size, Tile tile, float light = 1f, float localLight = 0f)
    {
        // E.g. corner 5 (bits 4 and 1) is at (+x, −y, +z) half-extents from the centre.
        for (int corner = 0; corner < 8; corner++)
            _corner[corner] = center + new Vector3(
                (corner & 4) == 0 ? -size.X / 2f : size.X / 2f,
                (corner & 2) == 0 ? -size.Y / 2f : size.Y / 2f,
                (corner & 1) == 0 ? -size.Z / 2f : size.Z / 2f);
        AddBoxCorners(tile, light, localLight);
    }

    /// <summary>
    /// Converts min/max to centre and size for `Box`, with local light 0.
    /// </summary>
    private void EmitBoxAA(List<Vertex> a, Vector3 min, Vector3 max, Tile tile, float light) =>
        Box((min + max) * 0.5f, max - min, tile, light, 0f);

    private void EmitBillboard(List<Vertex> output, Vector3 center, Vector3 right, Vector3 up,
        float halfWidth, float halfHeight, Tile tile, float light)
    {
        _atlas.GetUV(tile, out float u0, out float v0, out float u1, out float v1);
        // a is bottom-left, b top-left, c top-right and d bottom-right, with v1 at the bottom
        // edge.
        var a = center - right * halfWidth - up * halfHeight;
        var b = center - right * halfWidth + up * halfHeight;
        var c = center + right * halfWidth + up * halfHeight;
        var d = center + right * halfWidth - up * halfHeight;
        output.Add(new Vertex(a, new(u0, v1), light));
        output.Add(new Vertex(b, new(u0, v0), light));
        output.Add(new Vertex(c, new(u1, v0), light));
        output.Add(new Vertex(a, new(u0, v1), light));
        output.Add(new Vertex(c, new(u1, v0), light));
        output.Add(new Vertex(d, new(u1, v1), light));
        // The reverse winding keeps the quad visible from both sides.
        output.Add(new Vertex(a, new(u0, v1), light)); output.Add(new Vertex(d, new(u1, v1), light));
        output.Add(new Vertex(c, new(u1, v0), light)); output.Add(new Vertex(a, new(u0, v1), light));
        output.Add(new Vertex(c, new(u1, v0), light)); output.Add(new Vertex(b, new(u0, v0), light));
    }

    private void EmitFriendsPlayer3D(Vector3 position, float yaw, Tile body, Tile skin, Tile? hair,
        Tile? hat, Tile eyes, Tile? accessory, Tile? cape, Simulation.Emote emote,
        Simulation.PlayerExtra extra, Tile extraTile, bool seated, bool crouching, Matrix4x4? authoredRoot,
        float tuck, PlayerLocomotionPose locomotion, bool carrying)
    {
        // Seated or crouching figures use default joints; otherwise the locomotion pose is solved
        // with the Friends hip height, sole offsets and stride.
        var joints = seated || crouching
            ? new PlayerLocomotionJoints()
            : PlayerLocomotion.Joints(locomotion, yaw, MinifigureMesh.FriendsHip, MinifigureMesh.FriendsSoleForward,
                PlayerLocomotion.FriendsStrideLength, -MinifigureMesh.FriendsSoleRight, MinifigureMesh.FriendsSoleRight);
        float t = TimeSeconds * 4f;
        float legY = MinifigureMesh.FriendsHip;
        // An authored root replaces the position and yaw entirely.
        Matrix4x4 root = authoredRoot ?? BrickSceneTemplates.Pose(position, yaw, 0f, 0f);
        float leftLegPitch = joints.LeftLegPitch, rightLegPitch = joints.RightLegPitch;
        float leftLegRoll = joints.LeftLegRoll, rightLegRoll = joints.RightLegRoll;
        // Seated legs swing a quarter turn to point forward, with no roll.
        if (seated) { leftLegPitch = rightLegPitch = -MathF.PI / 2f; leftLegRoll = rightLegRoll = 0f; }
        if (!seated && !crouching && tuck > 0f)
        {
            // Linear blend toward the tuck pose: at tuck 1 the pitch becomes `TuckHip`, and at 0.5
            // it is halfway there with the roll halved.
            leftLegPitch += (TuckHip - leftLegPitch) * tuck;
            rightLegPitch += (TuckHip - rightLegPitch) * tuck;
            leftLegRoll *= 1f - tuck; rightLegRoll *= 1f - tuck;
        }
        // Drops the part by the pivot height, rolls about Z, pitches about X, then moves it to the
        // pivot, so the joint turns about the local hip or shoulder.
        static Matrix4x4 JointXf(Vector3 pivot, float pitch, float roll) =>
            Matrix4x4.CreateTranslation(0f, -pivot.Y, 0f) * Matrix4x4.CreateRotationZ(roll) *
            Matrix4x4.CreateRotationX(pitch) * Matrix4x4.CreateTranslation(pivot.X, pivot.Y, pivot.Z);
        Matrix4x4 leftLegXf = JointXf(new(-0.13f, legY, -0.0405f), leftLegPitch, leftLegRoll);
        Matrix4x4 rightLegXf = JointXf(new(0.13f, legY, -0.0405f), rightLegPitch, rightLegRoll);
        // Stays −∞ unless a standing pose is checked below.
        float clearance = float.NegativeInfinity;
        if (!seated && !crouching)
        {
            foreach (float sideX in new[] { -1f, 1f })
                foreach (float ox in sideX < 0
                    ? new[] { -MinifigureMesh.FriendsFootOuter, -MinifigureMesh.FriendsFootInner }
                    : new[] { MinifigureMesh.FriendsFootInner, MinifigureMesh.FriendsFootOuter })
                    foreach (float oz in new[] { MinifigureMesh.FriendsFootHeel, MinifigureMesh.FriendsFootToe })
                    {
                        var sole = sideX < 0 ? leftLegXf : rightLegXf;
                        // Takes the deepest of the eight sole corners below y = 0. Lifting by it
                        // rests the lowest corner on the ground, and lowers the figure when every
                        // corner is above it.
                        clearance = MathF.Max(clearance, -Vector3.Transform(new(ox, 0f, oz), sole).Y);
                    }
        }
        if (!float.IsFinite(clearance)) clearance = 0f;
        // The lift is applied in model space, before the root pose.
        root = Matrix4x4.CreateTranslation(0f, clearance, 0f) * root;
        Matrix4x4 bodyXf = seated ? Matrix4x4.CreateTranslation(0f, -0.32f, 0f)
            : crouching ? Matrix4x4.CreateTranslation(0f, -0.85f, 0f) * Matrix4x4.CreateRotationX(0.45f) *
                          Matrix4x4.CreateTranslation(0f, 0.2f, 0f)
            : Matrix4x4.Identity;
        Matrix4x4 headXf = seated ? bodyXf
            : crouching ? Matrix4x4.CreateTranslation(0f, -0.86f, 0.14f) : Matrix4x4.Identity;
        // Moves waist and hips so the hip sits at 0.55 when seated or 0.24 when crouching.
        Matrix4x4 si = seated ? Matrix4x4.CreateTranslation(0f, 0.55f - legY, 0f)
            : crouching ? Matrix4x4.CreateTranslation(0f, 0.24f - legY, 0f) : Matrix4x4.Identity;
        if (seated) { leftLegXf *= si; rightLegXf *= si; }
        // Crouching legs drop the joint transform and are only squashed to 42% height.
        if (crouching) leftLegXf = rightLegXf = Matrix4x4.CreateScale(1f, 0.42f, 1f);
        void Add(MinifigurePart part, Tile tile, Matrix4x4 xf) => EmitMinifigureMesh(part, tile, xf * root);
        // Transforms the corners into world space before `AddBoxCorners`, so a rotated box works;
        // in a brick edition this becomes a brick assembly unless ordinary actor geometry is
        // forced.
        void BodyBox(Vector3 center, Vector3 size, Tile tile, Matrix4x4 xf)
        {
            Matrix4x4 world = xf * root;
            for (int corner = 0; corner < 8; corner++)
                _corner[corner] = Vector3.Transform(center + new Vector3(
                    (corner & 4) == 0 ? -size.X / 2f : size.X / 2f,
                    (corner & 2) == 0 ? -size.Y / 2f : size.Y / 2f,
                    (corner & 1) == 0 ? -size.Z / 2f : size.Z / 2f), world);
            AddBoxCorners(tile);
        }
        void FaceBox(Vector3 center, Vector3 size, Tile tile) => BodyBox(center, size, tile, headXf);
        Add(MinifigurePart.FriendsLeftLeg, Tile.WoolBlue, leftLegXf);
        Add(MinifigurePart.FriendsRightLeg, Tile.WoolBlue, rightLegXf);
        Add(MinifigurePart.FriendsWaist, Tile.WoolBlue, si);
        Add(MinifigurePart.FriendsHips, Tile.WoolBlue, si);
        Add(MinifigurePart.FriendsTorso, body, bodyXf);
        Add(MinifigurePart.FriendsHead, skin, headXf);
        if (hair is Tile hairTile) Add(MinifigurePart.FriendsHair, hairTile, headXf);
        // Arm overrides apply in order and later ones win: seat or crouch, then emotes, then tuck,
        // and carrying beats all.
        foreach (int sign in new[] { -1, 1 })
        {
            var origin = new Vector3(sign * 0.165f, 1.152f, -0.0585f);
            float pitch = sign < 0 ? joints.LeftArmPitch : joints.RightArmPitch;
            float roll = sign < 0 ? joints.LeftArmRoll : joints.RightArmRoll;
            if (seated) pitch = -0.75f;
            if (crouching) pitch = -0.5f;
            // Only the right arm waves, oscillating ±0.18 rad around −2.2.
            if (emote == Simulation.Emote.Wave && sign == 1) roll = -2.2f + MathF.Sin(t * 1.8f) * 0.18f;
            if (emote is Simulation.Emote.Surprise or Simulation.Emote.ThumbsUp)
            { pitch = sign * MathF.Sin(t) * 0.8f; roll = sign * 0.4f; }
            if (emote is Simulation.Emote.Cry or Simulation.Emote.Sleep) roll = -sign * 2.1f;
            if (!seated && !crouching && tuck > 0f) { pitch += (TuckArm - pitch) * tuck; roll *= 1f - tuck; }
            if (carrying) { pitch = -1.3f; roll = 0f; }
            var armXf = JointXf(origin, pitch, roll);
            Add(sign < 0 ? MinifigurePart.FriendsLeftArm : MinifigurePart.FriendsRightArm, skin, armXf * bodyXf);
        }
        // Each eye is three layered thin boxes, with the iris tile between the two outer ones.
        foreach (int sign in new[] { -1, 1 })
        {
            FaceBox(new(sign * 0.077f, 1.423f, 0.155f), new(0.16f, 0.025f, 0.215f), Tile.Amethyst);
            FaceBox(new(sign * 0.077f, 1.422f, 0.16f), new(0.085f, 0.025f, 0.13f), eyes);
            FaceBox(new(sign * 0.072f, 1.437f, 0.166f), new(0.028f, 0.02f, 0.04f), Tile.Amethyst);
        }
        EmitFriendsBox(MinifigurePart.Smile, Tile.BrickModel71, new(0f, 1.322f, 0.17f), new(0.6f, 0.45f, 1f), headXf);
        BodyBox(new(0f, 1.274f, 0.09f), new(0.17f, 0.025f, 0.018f), Tile.Amethyst, bodyXf);
        // Two small boxes on the torso front at heights 1.1 and 1.2.
        foreach (float y in new[] { 1.1f, 1.2f })
            BodyBox(new(0f, y, 0.084f), new(0.022f, 0.022f, 0.015f), Tile.Amethyst, bodyXf);
        if (accessory is Tile accessoryTile)
            BodyBox(new(0f, 1.425f, 0.174f), new(0.285f, 0.025f, 0.018f), accessoryTile, headXf);
        if (hat is Tile hatTile)
        {
            EmitFriendsBox(MinifigurePart.CostumeRound, hatTile, new(0f, 1.73f, 0f), new(1.45f, 0.1f, 1.3f), headXf);
            EmitFriendsBox(MinifigurePart.CostumeRound, hatTile, new(0f, 1.75f, 0f), new(0.9f, 0.45f, 0.9f), headXf);
        }
        if (cape is Tile capeTile)
            BodyBox(new(0f, 1.08f, -0.22f), new(0.43f, 0.7f, 0.045f), capeTile, bodyXf);
        if (extra == Simulation.PlayerExtra.Backpack)
            BodyBox(new(0f, 1.08f, -0.26f), new(0.32f, 0.4f, 0.22f), extraTile, bodyXf);
        if (extra == Simulation.PlayerExtra.SideBags)
            foreach (int sign in new[] { -1, 1 })
                BodyBox(new(sign * 0.42f, 1.15f, -0.2f), new(0.4f, 0.27f, 0.07f), extraTile, bodyXf);
        if (extra == Simulation.PlayerExtra.Crown)
            foreach (int sign in new[] { -1, 1 })
                EmitFriendsBox(MinifigurePart.Stud, Tile.Amethyst, new(sign * 0.14f, 1.78f, 0f), new(0.5f, 1.4f, 0.5f), headXf);
        // Scales the unit part mesh by `size`, places it at `center`, then applies the joint
        // transform and the root.
        void EmitFriendsBox(MinifigurePart part, Tile tile, Vector3 center, Vector3 size, Matrix4x4 xf) =>
            EmitMinifigureMesh(part, tile,
                Matrix4x4.CreateScale(size) * Matrix4x4.CreateTranslation(center) * xf * root);
    }

    public Action<int, Vector3, float, bool, bool, bool, float>? FruitInstance { get; set; }
    /// <summary>Clamps a raw fruit model scale to [0.06, 1.5]; non-finite values fall back to 0.06.</summary>
    public static float FruitModelScale(float scale) =>
        float.IsFinite(scale) ? Math.Clamp(scale, 0.06f, 1.5f) : 0.06f;
    /// <summary>The fruit model's yaw for a phase; non-finite phases give 0.</summary>
    public static float FruitModelYaw(float phase) => float.IsFinite(phase) ? phase : 0f;

    /// <summary>
    /// Same as `Box` but always with local light 0.
    /// </summary>
    private void FruitBox(Vector3 center, Vector3 size, Tile tile, float light = 1f) =>
        Box(center, size, tile, light, 0f);

    private void EmitBoxFromCorners(List<Vertex> a, Tile tile, float light = 1f)
    {
        // All eight corners are copied out first, because the reassignment below overwrites the
        // array in place.
        var c0 = _corner[0]; var c1 = _corner[1]; var c2 = _corner[2]; var c3 = _corner[3];
        var c4 = _corner[4]; var c5 = _corner[5]; var c6 = _corner[6]; var c7 = _corner[7];
        // Reorders the caller's corner numbering into the `Box` bit layout (old 4 → new 2, old 3 →
        // new 4, old 2 → new 5, and so on) before the shared box path runs.
        _corner[0] = c0; _corner[1] = c1; _corner[2] = c4; _corner[3] = c5;
        _corner[4] = c3; _corner[5] = c2; _corner[6] = c7; _corner[7] = c6;
        AddBoxCorners(tile, light);
    }
}
