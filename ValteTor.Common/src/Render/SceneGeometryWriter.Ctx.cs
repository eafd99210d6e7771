using System.Numerics;
using System.Runtime.InteropServices;
using ValteTor.Core;

namespace ValteTor.Render;

public sealed partial class SceneGeometryWriter
{
    /// <summary>
    /// State shared by the part emitters of one dress-up minifigure: its posture, the writer that
    /// receives the geometry, the level of detail, the imported-geometry switch and the world root.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct Ctx
    {
        public bool seated;
        public bool crouching;
        public SceneGeometryWriter owner;
        public bool distant;
        public bool imported;
        public Matrix4x4 root;
    }

    /// <summary>
    /// Rotation of a limb about its joint: roll about z, then pitch about x, both around the pivot.
    /// </summary>
    private static Matrix4x4 JointPose(Vector3 pivot, float pitch, float roll) =>
        Matrix4x4.CreateTranslation(-pivot) * Matrix4x4.CreateRotationZ(roll) *
        Matrix4x4.CreateRotationX(pitch) * Matrix4x4.CreateTranslation(pivot);

    /// <summary>
    /// How far the torso, arms and head sink with the hips: seated and crouched hips sit lower than
    /// the standing hip pivot, and everything above them follows.
    /// </summary>
    private static float UpperDrop(ref Ctx ctx) => ctx.imported
        ? (ctx.seated ? .4429f : ctx.crouching ? .18f : MinifigureMesh.ImportedLegPivot) - MinifigureMesh.ImportedLegPivot
        : (ctx.seated ? .55f : ctx.crouching ? .3f : .66f) - .66f;

    /// <summary>
    /// One minifigure part mesh, scaled about its own origin, moved to its centre, turned by its
    /// joint and, for torso and head parts, lowered with the hips before the figure root applies.
    /// </summary>
    private static void EmitMinifigureBox(MinifigurePart part, Tile tile, Vector3 center, Vector3 scale,
        Matrix4x4? joint, bool upper, bool head, ref Ctx ctx)
    {
        var pose = Matrix4x4.CreateScale(scale) * Matrix4x4.CreateTranslation(center);
        if (joint is { } turn) pose *= turn;
        if (upper || head) pose *= Matrix4x4.CreateTranslation(0, UpperDrop(ref ctx), 0);
        ctx.owner.EmitMinifigureMesh(part, tile, pose * ctx.root, ctx.distant, ctx.imported);
    }

    /// <summary>
    /// A flat print or plate on the figure (eyes, belt, cape, wings): an axis-aligned box in figure
    /// space that follows the joint and the torso drop.
    /// </summary>
    private static void EmitAxisFlat(Vector3 center, Vector3 size, Tile tile, bool head, Matrix4x4? joint, ref Ctx ctx)
    {
        var pose = joint ?? Matrix4x4.Identity;
        pose *= Matrix4x4.CreateTranslation(0, UpperDrop(ref ctx), 0) * ctx.root;
        var corner = ctx.owner._corner;
        for (int i = 0; i < 8; i++)
            corner[i] = Vector3.Transform(center + new Vector3(
                (i & 4) == 0 ? -size.X / 2f : size.X / 2f,
                (i & 2) == 0 ? -size.Y / 2f : size.Y / 2f,
                (i & 1) == 0 ? -size.Z / 2f : size.Z / 2f), pose);
        ctx.owner.AddBoxCorners(tile);
    }

    /// <summary>
    /// Places one minifigure part mesh. With an instancing sink only the asset key and pose are
    /// handed on; otherwise the mesh is built once per part, tile and detail level and its
    /// triangles are written posed, with their winding reversed.
    /// </summary>
    private void EmitMinifigureMesh(MinifigurePart part, Tile tile, Matrix4x4 pose, bool distant = false, bool imported = false)
    {
        if (MinifigureInstance != null)
        {
            MinifigureInstance(MinifigureMesh.AssetKey(part, tile, distant, imported), pose);
            return;
        }
        var key = (part, tile, distant);
        if (!_minifigureMeshes.TryGetValue(key, out var mesh))
            _minifigureMeshes.Add(key, mesh = MinifigureMesh.Build(_atlas, part, tile, distant, imported));
        for (int i = 0; i < mesh.OpaqueIdx.Count; i += 3)
        {
            EmitPosedVertex(mesh, mesh.OpaqueIdx[i], pose);
            EmitPosedVertex(mesh, mesh.OpaqueIdx[i + 2], pose);
            EmitPosedVertex(mesh, mesh.OpaqueIdx[i + 1], pose);
        }
    }

    /// <summary>One mesh vertex moved by the pose, which may scale, into the entity triangles.</summary>
    private void EmitPosedVertex(MeshData mesh, uint index, Matrix4x4 pose)
    {
        Vertex vertex = mesh.Opaque[(int)index];
        vertex.Pos = Vector3.Transform(vertex.Pos, pose);
        _entScratch.Add(vertex);
    }

    /// <summary>
    /// One box of the blocky avatar: rolled about z around (rollPivotX, pivotY), pitched about x
    /// around (pivotY, pivotZ), bent with the crouching or sitting posture when it follows it, then
    /// turned by the yaw and moved to the root.
    /// </summary>
    private void EmitPlayerPart(PlayerAvatarPose posture, bool posed, float yawCos, float yawSin, Vector3 root,
        float x, float y, float z, float width, float height, float depth, Tile tile,
        float pitch, float pivotY, float pivotZ, bool followPosture, float roll, float rollPivotX)
    {
        float pitchCos = MathF.Cos(pitch), pitchSin = MathF.Sin(pitch);
        float rollCos = MathF.Cos(roll), rollSin = MathF.Sin(roll);
        // Head pieces sit above the shoulders; a crouch shifts them instead of tilting them.
        bool headPart = y >= 1.4f;
        for (int i = 0; i < 8; i++)
        {
            var p = new Vector3(
                x + ((i & 4) == 0 ? -width / 2f : width / 2f),
                y + ((i & 2) == 0 ? -height / 2f : height / 2f),
                z + ((i & 1) == 0 ? -depth / 2f : depth / 2f));
            if (roll != 0f)
            {
                float dx = p.X - rollPivotX, dy = p.Y - pivotY;
                p = new Vector3(rollPivotX + dx * rollCos - dy * rollSin, pivotY + dx * rollSin + dy * rollCos, p.Z);
            }
            if (pitch != 0f)
            {
                float dy = p.Y - pivotY, dz = p.Z - pivotZ;
                p = new Vector3(p.X, pivotY + dy * pitchCos - dz * pitchSin, pivotZ + dy * pitchSin + dz * pitchCos);
            }
            if (followPosture && posed) p = posture.UpperBody(p, headPart);
            _corner[i] = root + new Vector3(p.X * yawCos + p.Z * yawSin, p.Y, -p.X * yawSin + p.Z * yawCos);
        }
        AddBoxCorners(tile);
    }
}
