/*
 * Registers .fldmesh reference models at world positions and appends those whose origin lies in a
 * square chunk to that chunk's mesh, raising its MaxY to cover them.
 */
using ValteTor.Core;
using System.Numerics;

namespace ValteTor.Render;

public static class BrickReferenceModels
{
    private static readonly List<Model> Registered = [];

    internal static IReadOnlyList<Model> Models => Registered;

    public static void Add(string fldmeshPath, Vector3 origin, float yawTurns = 0)
    {
        using var stream = File.OpenRead(fldmeshPath);
        // The cap stops a malformed or
        // hostile .fldmesh from exhausting memory before rendering.
        Registered.Add(new(origin, yawTurns, LDrawPartGeometry.Read(stream, 4_000_000, 12_000_000)));
    }

    public static void Clear() => Registered.Clear();

    /// <summary>
    /// Each model in the chunk is rotated by YawTurns quarter turns about its own origin, and only
    /// then translated to that origin.
    /// </summary>
    internal static void AppendTo(MeshData mesh, ValteTor.Core.TextureAtlas atlas, int originX, int originZ, int size)
    {
        foreach (var model in Registered)
        {
            // The range is half-open: with originX 16 and size 16, X 16 is included but X 32
            // belongs to the next chunk.
            if (model.Origin.X < originX || model.Origin.X >= originX + size ||
                model.Origin.Z < originZ || model.Origin.Z >= originZ + size)
                continue;

            // +turn is clockwise in Telvatec
            BrickPartMeshBuilder.AppendReferenceModel(
                mesh, atlas, model.Geometry,
                Matrix4x4.CreateRotationY(-model.YawTurns * MathF.PI * 0.5f) *
                Matrix4x4.CreateTranslation(model.Origin));
            // The 0.1 margin and the ceiling round the top upward; for example, a top of 3.95
            // gives 5.
            mesh.MaxY = Math.Max(mesh.MaxY,
                (int)MathF.Ceiling(model.Origin.Y + model.Geometry.Max.Y + 0.1f));
        }
    }

    internal sealed record Model(Vector3 Origin, float YawTurns, LDrawPartGeometry Geometry);
}

public readonly record struct BrickScenePart(string PartId, int Colour, Matrix4x4 Pose);
