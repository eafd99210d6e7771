/*
 * Builds box-model geometry for a helicopter, a rocket and a balloon, or hands each off to the
 * brick scene templates when BrickEdition is set. Each emitter writes the eight corners of one box
 * into the shared _corner array. It then moves them from model space into world space using its
 * own attitude and yaw, and passes them to AddBoxCorners with a tile. The file also places a boat
 * pilot's seat and supplies pivot helpers. Three disposable scopes save writer state when built
 * and restore it on Dispose, so they belong in using blocks nested in last-in, first-out order.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

public sealed partial class SceneGeometryWriter
{
    public void EmitHelicopter3D(Vector3 pos, float yaw, float pitch = 0f, float roll = 0f)
    {
        if (BrickEdition)
        {
            // The brick path keeps pitch and roll as given, and uses a legs value of 1 and a dust
            // value of -1.
            EmitBrickScene(BrickSceneKind.Helicopter, pos, yaw, pitch, roll, Tile.BrickModel04, false, 1f, false, -1f);
            return;
        }

        float cyaw = MathF.Cos(yaw), syaw = MathF.Sin(yaw);
        // With System.Numerics row vectors the left factor acts first, so roll about Z is applied
        // before the negated pitch about X.
        var attitude = Matrix4x4.CreateRotationZ(roll) * Matrix4x4.CreateRotationX(-pitch);
        float ox = pos.X, oy = pos.Y, oz = pos.Z;

        // In model space the windshield sits at +Z and the tail boom and fin at negative Z, so the
        // nose points along +Z.
        BlockBox(0f, .3f, .1f, 1.2f, .95f, 1.2f, Tile.BrickModel01);
        BlockBox(0f, .5f, .1f, .9f, .4f, .9f, Tile.BrickModel01);
        BlockBox(0f, .35f, .55f, .8f, .4f, .1f, Tile.Glass);
        BlockBox(-.55f, .35f, .2f, .06f, .4f, .5f, Tile.Glass);
        BlockBox(.55f, .35f, .2f, .06f, .4f, .5f, Tile.Glass);
        BlockBox(0f, .35f, -.95f, .18f, .18f, 1.4f, Tile.BrickModel01);
        BlockBox(0f, .55f, -1.55f, .12f, .4f, .1f, Tile.BrickModel04);
        BlockBox(-.4f, -.25f, .1f, .1f, .08f, 1.1f, Tile.Stone);
        BlockBox(.4f, -.25f, .1f, .1f, .08f, 1.1f, Tile.Stone);
        BlockBox(-.4f, -.1f, .5f, .1f, .3f, .08f, Tile.Stone);
        BlockBox(.4f, -.1f, .5f, .1f, .3f, .08f, Tile.Stone);
        BlockBox(-.4f, -.1f, -.3f, .1f, .3f, .08f, Tile.Stone);
        BlockBox(.4f, -.1f, -.3f, .1f, .3f, .08f, Tile.Stone);

        // Both main blades turn at 60 radians per second of TimeSeconds; the second is offset a
        // quarter turn, so together they form a spinning cross.
        float rotor = TimeSeconds * 60f;
        BlockBox(0f, .92f, 0f, 2.4f, .05f, .1f, Tile.Stone, rotor);
        BlockBox(0f, .95f, 0f, 2.4f, .05f, .1f, Tile.Stone, rotor + MathF.PI * .5f);
        BlockBox(0f, .92f, 0f, .18f, .12f, .18f, Tile.BrickModel00);

        float tailSpin = TimeSeconds * 100f;
        // The tail flag makes these blades spin about X, in the fin's plane, instead of about Y.
        BlockBox(-.15f, .45f, -1.55f, .04f, .5f, .05f, Tile.Stone, tailSpin, true);
        BlockBox(-.15f, .45f, -1.55f, .04f, .5f, .05f, Tile.Stone, tailSpin + MathF.PI * .5f, true);

        BlockBox(0f, .5f, .2f, .12f, .12f, .12f, Tile.LampAanTile);
        BlockBox(0f, .58f, .2f, .13f, .04f, .13f, Tile.BrickModel14);

        void BlockBox(float cx, float cy, float cz, float sx, float sy, float sz, Tile tile,
            float spin = 0f, bool tail = false)
        {
            float hx = sx * .5f, hy = sy * .5f, hz = sz * .5f;
            // Bits of i pick the side on each axis: 4 for +X, 2 for +Y and 1 for +Z. For example,
            // i = 5 (binary 101) gives (+hx, -hy, +hz). FaceIdx depends on this corner order.
            for (int i = 0; i < 8; i++)
            {
                float x = cx + ((i & 4) != 0 ? hx : -hx);
                float y = cy + ((i & 2) != 0 ? hy : -hy);
                float z = cz + ((i & 1) != 0 ? hz : -hz);
                var p = new Vector3(x, y, z);
                // Spin turns the corner about the box's own centre, so a blade rotates in place
                // and not about the model origin.
                if (spin != 0)
                {
                    p = Vector3.Transform(p - new Vector3(cx, cy, cz),
                        tail ? Matrix4x4.CreateRotationX(spin) : Matrix4x4.CreateRotationY(spin))
                        + new Vector3(cx, cy, cz);
                }

                // TransformNormal drops translation, which is harmless because attitude is
                // rotation only. Yaw then maps local Z onto world X by sin and onto world Z by
                // cos; at yaw = 0 the local point is just offset by pos.
                var local = Vector3.TransformNormal(p, attitude);
                _corner[i] = new Vector3(ox + local.Z * syaw + local.X * cyaw, oy + local.Y,
                    oz + local.Z * cyaw - local.X * syaw);
            }
            // AddBoxCorners reads the _corner array just filled, so every box must finish its
            // eight corners before the next box starts.
            AddBoxCorners(tile, 1f);
        }
    }

    public void EmitRocket3D(Vector3 pos, float yaw, float pitch = 0f, bool firing = false, float legs = 1f, float dust = -1f)
    {
        if (BrickEdition)
        {
            // Pitch is negated for the brick template, and roll is always 0 for the rocket.
            EmitBrickScene(BrickSceneKind.Rocket, pos, yaw, -pitch, 0f, Tile.BrickModel04, false, legs, firing, dust);
            return;
        }

        float cyaw = MathF.Cos(yaw), syaw = MathF.Sin(yaw);
        // Pitch turns the rocket about the model origin at its base, in the Y-Z plane, before yaw
        // is applied.
        float cp = MathF.Cos(pitch), sp = MathF.Sin(pitch);
        float ox = pos.X, oy = pos.Y, oz = pos.Z;

        void Box(float cx, float cy, float cz, float sx, float sy, float sz, Tile tile)
        {
            float hx = sx * .5f, hy = sy * .5f, hz = sz * .5f;
            for (int i = 0; i < 8; i++)
            {
                float x = cx + ((i & 4) != 0 ? hx : -hx);
                float y = cy + ((i & 2) != 0 ? hy : -hy);
                float z = cz + ((i & 1) != 0 ? hz : -hz);
                // This rotates (y, z) by pitch: at pitch = π/2 the point (0, 1, 0) becomes ry = 0,
                // rz = 1, so the nose tips toward local +Z.
                float ry = y * cp - z * sp, rz = y * sp + z * cp;
                _corner[i] = new Vector3(ox + rz * syaw + x * cyaw, oy + ry, oz + rz * cyaw - x * syaw);
            }
            AddBoxCorners(tile, 1f, 0f);
        }

        Box(0f, 1.2f, 0f, .6f, 1.8f, .6f, Tile.BrickModel15);
        Box(0f, .7f, 0f, .65f, .12f, .65f, Tile.BrickModel04);
        Box(0f, 1.7f, 0f, .65f, .12f, .65f, Tile.BrickModel04);
        Box(0f, 2.25f, 0f, .5f, .2f, .5f, Tile.BrickModel15);
        Box(0f, 2.45f, 0f, .35f, .2f, .35f, Tile.BrickModel04);
        Box(0f, 2.62f, 0f, .2f, .16f, .2f, Tile.BrickModel04);
        Box(0f, 1.3f, .3f, .2f, .2f, .05f, Tile.Glass);

        float legY = .3f;
        Box(.4f, legY, 0f, .18f, .45f, .1f, Tile.BrickModel04);
        Box(-.4f, legY, 0f, .18f, .45f, .1f, Tile.BrickModel04);
        Box(0f, legY, .4f, .1f, .45f, .18f, Tile.BrickModel04);
        Box(0f, legY, -.4f, .1f, .45f, .18f, Tile.BrickModel04);
        Box(0f, .1f, 0f, .42f, .18f, .42f, Tile.Stone);

        // Firing adds three boxes under the base that step down and narrow from 0.5 to 0.3 wide.
        if (firing)
        {
            Box(0f, -.1f, 0f, .5f, .3f, .5f, Tile.BrickModel20);
            Box(0f, -.3f, 0f, .4f, .25f, .4f, Tile.BrickModel14);
            Box(0f, -.5f, 0f, .3f, .2f, .3f, Tile.BrickModel04);
        }
    }

    public void EmitBalloon3D(Vector3 pos, float yaw, bool expandedParts = true)
    {
        if (BrickEdition)
        {
            // The ??= caches the EmitBrickPart delegate in _brickEmit, so the method group is
            // converted only on the first call.
            BrickSceneTemplates.Emit(BrickSceneKind.Balloon, BrickSceneTemplates.Pose(pos, yaw, 0f, 0f), 21,
                TimeSeconds, _brickEmit ??= EmitBrickPart, false, true, null, expandedParts,
                false, false, 1f, false, -1f);
            return;
        }

        // The origin drops by 0.8, and each box is only translated by it, with no rotation.
        float ox = pos.X, oy = pos.Y - .8f, oz = pos.Z;

        void Box(float cx, float cy, float cz, float sx, float sy, float sz, Tile tile)
        {
            float hx = sx * .5f, hy = sy * .5f, hz = sz * .5f;
            for (int i = 0; i < 8; i++)
            {
                float x = cx + ((i & 4) != 0 ? hx : -hx);
                float y = cy + ((i & 2) != 0 ? hy : -hy);
                float z = cz + ((i & 1) != 0 ? hz : -hz);
                _corner[i] = new Vector3(ox + x, oy + y, oz + z);
            }
            AddBoxCorners(tile, 1f, 0f);
        }

        // The envelope is stacked tiers, widest (1.7) between heights 3.3 and 3.75 and narrowing
        // toward the 0.4 cap.
        Box(0f, 2.5f, 0f, .8f, .4f, .8f, Tile.BrickModel19);
        Box(0f, 2.85f, 0f, 1.3f, .5f, 1.3f, Tile.BrickModel01);
        Box(0f, 3.3f, 0f, 1.7f, .5f, 1.7f, Tile.BrickModel02);
        Box(0f, 3.75f, 0f, 1.7f, .5f, 1.7f, Tile.BrickModel14);
        Box(0f, 4.2f, 0f, 1.4f, .4f, 1.4f, Tile.BrickModel20);
        Box(0f, 4.55f, 0f, .9f, .3f, .9f, Tile.BrickModel04);
        Box(0f, 4.78f, 0f, .4f, .16f, .4f, Tile.BrickModel13);

        // Four thin cords link the basket corners to the envelope's lower tier.
        Box(-.35f, 1.7f, -.35f, .04f, .8f, .04f, Tile.Stone);
        Box(.35f, 1.7f, -.35f, .04f, .8f, .04f, Tile.Stone);
        Box(-.35f, 1.7f, .35f, .04f, .8f, .04f, Tile.Stone);
        Box(.35f, 1.7f, .35f, .04f, .8f, .04f, Tile.Stone);

        // Basket: a floor, four plank walls and a slightly wider rim on top.
        Box(0f, .85f, 0f, .9f, .1f, .9f, Tile.Planks);
        Box(-.4f, 1.1f, 0f, .08f, .5f, .9f, Tile.Planks);
        Box(.4f, 1.1f, 0f, .08f, .5f, .9f, Tile.Planks);
        Box(0f, 1.1f, -.4f, .9f, .5f, .08f, Tile.Planks);
        Box(0f, 1.1f, .4f, .9f, .5f, .08f, Tile.Planks);
        Box(0f, 1.38f, 0f, .96f, .05f, .96f, Tile.BrickModel00);
    }

    public static Vector3 BoatPilotRenderPosition(Vector3 boatPos, float yaw, int kind)
    {
        float scale = Simulation.BoatKindScale(kind);
        // Kinds 1 and 4 share a seat, and every unlisted kind falls to the default.
        var (x, z, seat) = kind switch
        {
            0 => (0f, -.34f, .235f),
            1 or 4 => (.28f, -.38f, .285f),
            2 => (.25f, .42f, .26f),
            _ => (0f, .6f, .29f),
        };
        float c = MathF.Cos(yaw), s = MathF.Sin(yaw);
        // Worked case: kind 0, scale 1, yaw 0 gives an offset of (0, 0.5 + 0.32 + 0.02 - 0.85,
        // -0.34) = (0, -0.01, -0.34).
        return boatPos + new Vector3((x * c + z * s) * scale,
            .5f + (.085f + seat) * scale + .02f - .85f,
            (z * c - x * s) * scale);
    }

    /// <summary>
    /// Built once at type initialisation from a prefix and a count: 24, 24 and 8 entries.
    /// </summary>
    static readonly string[] ArcadeStars = ArcadeKeys("arcade:star:", 24);
    static readonly string[] ArcadeObstacles = ArcadeKeys("arcade:obstacle:", 24);
    static readonly string[] ArcadeGates = ArcadeKeys("arcade:gate:", 8);
    // Per-face corner indices of a cube and the matching per-face shade.
    static readonly int[][] FaceIdx =
    {
        new[] { 4, 5, 7, 6 }, new[] { 1, 0, 2, 3 }, new[] { 0, 4, 6, 2 },
        new[] { 5, 1, 3, 7 }, new[] { 3, 7, 6, 2 }, new[] { 1, 5, 4, 0 },
    };
    /// <summary>
    /// Shade matches FaceIdx by index: +X 1, -X 0.55, -Z 0.88, +Z 0.82, +Y 0.76, -Y 0.7, given the
    /// corner bits above.
    /// </summary>
    static readonly float[] FaceLit = { 1f, 0.55f, 0.88f, 0.82f, 0.76f, 0.7f };

    /// <summary>
    /// Moves the pivot to the origin, rotates about X and then Z, and moves it back; row-vector
    /// order applies the factors from left to right.
    /// </summary>
    internal static Matrix4x4 PivotTransform(Vector3 pivot, float pitch, float roll = 0f) =>
        Matrix4x4.CreateTranslation(-pivot) * Matrix4x4.CreateRotationX(pitch)
      * Matrix4x4.CreateRotationZ(roll) * Matrix4x4.CreateTranslation(pivot);

    /// <summary>
    /// A null tile stays null; any other tile is mapped by FriendsColour.
    /// </summary>
    internal static Tile? FriendsTile(Tile? tile) =>
        tile is { } value ? MinifigureMesh.FriendsColour(value) : null;

    internal static Matrix4x4 OriginPivot(Vector3 pivot, float rx, float rz = 0f) =>
        Matrix4x4.CreateTranslation(-pivot) * Matrix4x4.CreateRotationX(rx) * Matrix4x4.CreateRotationZ(rz)
            * Matrix4x4.CreateTranslation(pivot);

    /// <summary>
    /// Every value from 250 to 255 gives null, meaning no colour; 249 and below cast straight to
    /// Tile.
    /// </summary>
    internal static Tile? RenderColourOrTransparent(byte value) =>
        value == byte.MaxValue || value >= 250 ? null : (Tile)value;

    /// <summary>
    /// Saves the writer's arcade pivot, yaw and rotation, then installs the given pivot and yaw
    /// with a Y rotation built from that yaw. Dispose puts the saved values back.
    /// </summary>
    readonly struct ArcadePlacement : IDisposable
    {
        readonly SceneGeometryWriter _writer;
        readonly Vector3 _pivot;
        readonly float _yaw;
        readonly Matrix4x4 _rotation;

        public ArcadePlacement(SceneGeometryWriter writer, Vector3 pivot, float yaw)
        {
            _writer = writer;
            _pivot = writer._arcadePivot;
            _yaw = writer._arcadePlacementYaw;
            _rotation = writer._arcadeRotation;
            writer._arcadePivot = pivot;
            writer._arcadePlacementYaw = yaw;
            writer._arcadeRotation = Matrix4x4.CreateRotationY(yaw);
        }

        public void Dispose()
        {
            _writer._arcadePivot = _pivot;
            _writer._arcadePlacementYaw = _yaw;
            _writer._arcadeRotation = _rotation;
        }
    }

    readonly struct ActorGeometryScope : IDisposable
    {
        readonly SceneGeometryWriter _writer;
        readonly bool _previous;

        public ActorGeometryScope(SceneGeometryWriter writer)
        {
            _writer = writer;
            _previous = writer._ordinaryActorGeometry;
            // The |= means a true value set by an outer scope stays true, and the Classic edition
            // forces it on.
            writer._ordinaryActorGeometry |= writer._atlas.Edition == WorldEdition.Classic;
        }

        public void Dispose() => _writer._ordinaryActorGeometry = _previous;
    }

    readonly struct MinifigureFrameScope : IDisposable
    {
        readonly SceneGeometryWriter _writer;
        readonly Action<string, Matrix4x4>? _previous;

        /// <summary>
        /// Wraps the current callback so every pose is post-multiplied by frame. With nested scopes
        /// the result is pose * inner * outer. When no callback is set, nothing is installed.
        /// </summary>
        public MinifigureFrameScope(SceneGeometryWriter writer, Matrix4x4 frame)
        {
            _writer = writer;
            _previous = writer.MinifigureInstance;
            if (_previous is { } previous)
                writer.MinifigureInstance = (key, pose) => previous(key, pose * frame);
        }

        /// <summary>
        /// Restores the saved callback even when it was null.
        /// </summary>
        public void Dispose() => _writer.MinifigureInstance = _previous;
    }
}
