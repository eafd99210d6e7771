/*
 * Builds the triangle meshes for minifigure parts and the string keys they are cached under. Build
 * picks one of three paths. Friends parts are loaded from an imported actor source, clipped and
 * transformed by BuildFriends. Parts flagged imported that have imported geometry are loaded and
 * placed by Imported. Everything else is assembled from procedural prisms, lathed rings and
 * flanges, emitted through BrickPartMeshBuilder in the part's tile. AssetKey memoises key strings
 * in a shared concurrent dictionary, and Hand merges a claw with a shrunken arm unless the atlas
 * edition is Parts.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using ValteTor.Core;

namespace ValteTor.Render;

public static class MinifigureMesh
{
    public const string HandAssetKey = "actor:minifigure-hand";

    public const float FriendsScale = 0.6f;
    public const float FriendsRawHip = 1.185f;
    /// <summary>
    /// Hip height after scaling: 1.185 × 0.6 = 0.711, which is where the clipped Friends leg/waist
    /// seam ends up.
    /// </summary>
    public const float FriendsHip = FriendsRawHip * FriendsScale;
    public const float FriendsFootOuter = 0.2835f;
    public const float FriendsFootInner = 0.015f;
    public const float FriendsFootHeel = -0.2085f;
    public const float FriendsFootToe = 0.1455f;
    public const float FriendsSoleRight = 0.01925f;
    public const float FriendsSoleForward = 0.009f;

    public const float ImportedActorScale = 0.714f;
    public const float TownsfolkScale = 1.4005603f;

    public const float ImportedTorsoOrigin = 1.2852f;
    public const float ImportedHeadRadius = 0.23204999f;
    public const float ImportedHipOrigin = 0.714f;
    public const float ImportedLegPivot = 0.49980003f;
    public const float ImportedLegX = 0.18296249f;
    public const float ImportedFootFront = 0.20081249f;
    public const float ImportedFootHeel = 0.1561875f;
    public const float ImportedFootHalfWidth = 0.16065f;
    public const float ImportedShoulderX = 0.27760318f;
    public const float ImportedShoulderY = 1.12455f;
    const float ArmRestAngle = 0.1707281f;

    /// <summary>
    /// Maps packed (part, tile, distant, imported) longs to formatted keys; shared across threads
    /// and never pruned, so it grows by one entry per distinct combination seen.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<long, string> _assetKeys = new();

    /// <summary>
    /// Round-trips the tile through its palette colour, so keys and prototype lists use whatever
    /// tile the palette returns for that colour rather than the caller's tile.
    /// </summary>
    public static Tile CanonicalTile(Tile tile) => BrickPalette.TileForColour(BrickPalette.ColourForTile(tile));

    public static bool UsesImportedGeometry(MinifigurePart part) =>
        IsFriendsPart(part) ||
        part is MinifigurePart.Torso or MinifigurePart.Head or MinifigurePart.Arm or
            MinifigurePart.Leg or MinifigurePart.Hip or MinifigurePart.Claw or
            MinifigurePart.RightArm or MinifigurePart.RightLeg or MinifigurePart.RightClaw;

    public static string AssetKey(MinifigurePart part, Tile tile, bool distant, bool imported = false)
    {
        // The packed key gives the part the bits from 34 upward, so only part values below 2^20
        // are cached; larger values rebuild the string on every call.
        if ((uint)part >= 1u << 20)
        {
            return MakeAssetKey(part, tile, distant, imported);
        }

        // Layout: bit 0 imported, bit 1 distant, bits 2–33 the tile as a uint, bits 34+ the part.
        // For example, part 3, tile 5, distant, not imported packs to (3<<34)|20|2.
        long key = ((long)(uint)part << 34) | ((long)(uint)tile << 2) | (distant ? 2L : 0L) | (imported ? 1L : 0L);
        // GetOrAdd may run the factory more than once under contention, but every run produces the
        // same string, so the winner does not matter.
        return _assetKeys.GetOrAdd(key, _ => MakeAssetKey(part, tile, distant, imported));
    }

    /// <summary>
    /// The key has three fields: part number, canonical tile number, and a distance digit. The
    /// digit is 1 only for distant requests that would take the procedural path. A distant imported
    /// Torso therefore gets digit 0 and shares the near key.
    /// </summary>
    private static string MakeAssetKey(MinifigurePart part, Tile tile, bool distant, bool imported)
    {
        // Imported parts are distance-independent, so they share the near path
        // instead of rebuilding the same body at a lower tessellation.
        return $"minifigure:{(int)part}:{(int)CanonicalTile(tile)}:{(distant && !(imported && UsesImportedGeometry(part)) ? 1 : 0)}";
    }

    /// <summary>
    /// Order matters: Friends parts return before the imported or distant flags are looked at.
    /// Parts matched by no case below fall through and return an empty mesh.
    /// </summary>
    public static MeshData Build(TextureAtlas atlas, MinifigurePart part, Tile tile,
        bool distant = false, bool imported = false)
    {
        if (IsFriendsPart(part))
        {
            return BuildFriends(atlas, part, tile);
        }

        if (imported && UsesImportedGeometry(part))
        {
            return Imported(atlas, part, tile);
        }

        MeshData mesh = new();
        // Slice count for Lathe only; Flange takes its own segment count.
        int n = distant ? 8 : 16;
        switch (part)
        {
            case MinifigurePart.Box:
                Prism(new Vector3(-.5f), new Vector3(.5f), 1);
                break;
            case MinifigurePart.Torso:
                // topWidth .7 scales the top corners' X about zero, so the top spans ±.21 while
                // the bottom spans ±.3.
                Prism(new Vector3(-.3f, .77f, -.15f), new Vector3(.3f, 1.28f, .15f), .7f);
                break;
            case MinifigurePart.Head:
            case MinifigurePart.CostumeRound:
                // Four rings paired with four radii give a cylinder of radius .225 with chamfered
                // edges narrowing to .19 at both ends.
                Lathe([.000f, .035f, .305f, .340f], [.19f, .225f, .225f, .19f]);
                break;
            case MinifigurePart.Stud:
                Lathe([0f, .065f], [.100f, .100f]);
                break;
            case MinifigurePart.Arm:
            case MinifigurePart.RightArm:
                // The arm hangs downward from y 0 to y -.42, widest at .12 near the top.
                Lathe([-.42f, -.36f, -.08f, 0f], [.075f, .100f, .12f, .100f]);
                break;
            case MinifigurePart.Hip:
                Lathe([-.11f, .11f], [.125f, .125f]);
                break;
            case MinifigurePart.Leg:
            case MinifigurePart.RightLeg:
                // The first box is the leg column; the second is a low slab from z -.11 to .23
                // that sticks out forward as the foot.
                Prism(new Vector3(-.105f, 0f, -.110f), new Vector3(.105f, .65f, .11f));
                Prism(new Vector3(-.110f, 0f, -.110f), new Vector3(.11f, .13f, .23f));
                break;
            case MinifigurePart.Claw:
            case MinifigurePart.RightClaw:
                // The claw arc starts at 50.4° and sweeps 259.2°, leaving a 100.8° opening;
                // distant builds use 7 segments instead of 11.
                Flange(.112f, .067f, 50.4f * MathF.PI / 180f, 259.2f * MathF.PI / 180f, .048f,
                    distant ? 7 : 11);
                break;
            case MinifigurePart.Smile:
                // The arc runs from 207° to 333°, and depth .002 makes it nearly flat.
                Flange(.075f, .061f, 207f * MathF.PI / 180f, 126f * MathF.PI / 180f, .002f, 7);
                break;
        }

        // Smile never takes the Imported path, so an imported smile is built procedurally here and
        // then bent.
        if (imported && part == MinifigurePart.Smile)
        {
            // Keep decoration flush with the spherical face.
            for (int i = 0; i < mesh.Opaque.Count; i++)
            {
                Vertex vertex = mesh.Opaque[i];
                // The offset is z += √(R² − x²) − R. At x = 0 that is 0; at the arc's outer radius
                // x = .075 it is ≈ −.0125. |x| never exceeds .075, so the root stays real.
                vertex.Pos.Z += MathF.Sqrt(ImportedHeadRadius * ImportedHeadRadius - vertex.Pos.X * vertex.Pos.X) - ImportedHeadRadius;
                mesh.Opaque[i] = vertex;
            }
        }

        return mesh;

        // Binds the captured mesh, atlas and tile so the shape helpers only pass corners and
        // light.
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float light = .86f)
        {
            BrickPartMeshBuilder.Quad(mesh, atlas, tile, a, b, c, d, light);
        }

        // Corner bit 4 selects max X, bit 2 max Y and bit 1 max Z. Only the top face starts with
        // corner 2, so it alone gets light 1 and the other five faces get .82.
        void Prism(Vector3 min, Vector3 max, float topWidth = 1)
        {
            Vector3 Corner(int bits)
            {
                float width = (bits & 2) == 0 ? 1f : topWidth;
                return new Vector3(((bits & 4) == 0 ? min.X : max.X) * width,
                    (bits & 2) == 0 ? min.Y : max.Y, (bits & 1) == 0 ? min.Z : max.Z);
            }

            // Faces in order: −Z, +Z, −X, +X, top, bottom. Their corner order sets each quad's
            // winding.
            int[][] faces = [[0, 2, 6, 4], [5, 7, 3, 1], [1, 3, 2, 0], [4, 6, 7, 5], [2, 3, 7, 6], [1, 0, 4, 5]];
            foreach (int[] f in faces)
            {
                Quad(Corner(f[0]), Corner(f[1]), Corner(f[2]), Corner(f[3]), f[0] == 2 ? 1f : .82f);
            }
        }

        // ys and radii must be the same length; each adjacent pair of rings becomes a band of n
        // quads. Side light .78 + .16·cos(angle − .7) ranges .62–.94 and peaks at angle .7 rad.
        void Lathe(float[] ys, float[] radii)
        {
            Vector3 Point(float angle, int r) => new Vector3(
                MathF.Cos(angle) * radii[r], ys[r], MathF.Sin(angle) * radii[r]);

            for (int r = 0; r < ys.Length - 1; r++)
            {
                for (int s = 0; s < n; s++)
                {
                    float first = s * 2 * MathF.PI / n;
                    float second = (s + 1) * 2 * MathF.PI / n;
                    Quad(Point(first, r), Point(first, r + 1), Point(second, r + 1), Point(second, r),
                        .78f + .16f * MathF.Cos(first - .7f));
                }
            }

            for (int s = 0; s < n; s++)
            {
                float first = s * 2 * MathF.PI / n;
                float second = (s + 1) * 2 * MathF.PI / n;
                // Caps: a fan at the last ring faces up at full light, and a fan at the first ring
                // is wound the other way and lit at 0.6.
                int flat = ys.Length - 1;
                BrickPartMeshBuilder.Triangle(mesh, atlas, tile, new Vector3(0, ys[flat], 0),
                    Point(second, flat), Point(first, flat), 1f);
                BrickPartMeshBuilder.Triangle(mesh, atlas, tile, new Vector3(0, ys[0], 0),
                    Point(first, 0), Point(second, 0), .6f);
            }
        }

        // An annular arc in the XY plane, 2·depth thick along Z. Each segment adds outer rim
        // (.86), inner rim (.68), front +Z (1) and back −Z (.75) faces.
        void Flange(float outer, float inner, float start, float sweep, float depth, int segments)
        {
            static Vector3 P(float angle, float radius, float z) => new(
                MathF.Cos(angle) * radius, MathF.Sin(angle) * radius, z);

            for (int s = 0; s < segments; s++)
            {
                // Angles step evenly: the near claw advances 259.2°/11 ≈ 23.56° per segment.
                float first = start + sweep * s / segments;
                float second = start + sweep * (s + 1) / segments;
                Quad(P(first, outer, -depth), P(second, outer, -depth), P(second, outer, depth), P(first, outer, depth), .86f);
                Quad(P(second, inner, -depth), P(first, inner, -depth), P(first, inner, depth), P(second, inner, depth), .68f);
                Quad(P(first, inner, depth), P(first, outer, depth), P(second, outer, depth), P(second, inner, depth), 1f);
                Quad(P(second, inner, -depth), P(second, outer, -depth), P(first, outer, -depth), P(first, inner, -depth), .75f);

                // Hole faces point inward, and the exposed ends are the short radial drops.
                if (s == 0)
                {
                    Quad(P(first, inner, -depth), P(first, outer, -depth), P(first, outer, depth), P(first, inner, depth), .86f);
                }

                if (s == segments - 1)
                {
                    Quad(P(second, outer, -depth), P(second, inner, -depth), P(second, inner, depth), P(second, outer, depth), .86f);
                }
            }
        }
    }

    /// <summary>
    /// Parts edition returns only the imported claw. Otherwise a distant procedural arm is squashed
    /// to .72 width and .5 height and dropped .1, so it spans y −.31 to −.10 under the claw.
    /// </summary>
    public static MeshData Hand(TextureAtlas atlas)
    {
        if (atlas.Edition == WorldEdition.Parts)
        {
            return Imported(atlas, MinifigurePart.Claw, Tile.Sand);
        }

        MeshData mesh = Build(atlas, MinifigurePart.Claw, Tile.Sand);
        var arm = Build(atlas, MinifigurePart.Arm, Tile.Sand, true);
        // The arm's indices are shifted by the claw's vertex count because its vertices are
        // appended after the claw's; only the opaque lists are merged.
        uint offset = (uint)mesh.Opaque.Count;
        foreach (var v in arm.Opaque)
        {
            var vertex = v;
            vertex.Pos = new Vector3(vertex.Pos.X * .72f, vertex.Pos.Y * .50f - .10f, vertex.Pos.Z * .72f);
            mesh.Opaque.Add(vertex);
        }

        foreach (uint index in arm.OpaqueIdx)
        {
            mesh.OpaqueIdx.Add(offset + index);
        }

        return mesh;
    }

    /// <summary>
    /// Membership depends on enum ordering: any value declared between FriendsTorso and FriendsHair
    /// counts as a Friends part.
    /// </summary>
    public static bool IsFriendsPart(MinifigurePart part) =>
        part is >= MinifigurePart.FriendsTorso and <= MinifigurePart.FriendsHair;

    public static Tile FriendsColour(Tile tile) => tile switch
    {
        Tile.BrickModel48 => Tile.BrickModel01,
        Tile.BrickModel20 => Tile.BrickModel50,
        Tile.BrickModel64 => Tile.BrickModel62,
        _ => tile
    };


    /// <summary>
    /// Options come from Simulation lists per part, with null hair entries dropped. Each is passed
    /// through FriendsColour and then CanonicalTile, so options that map to the same tile appear
    /// once.
    /// </summary>
    public static IEnumerable<Tile> FriendsPrototypeTiles(MinifigurePart part) =>
        (part switch
        {
            MinifigurePart.FriendsHead or MinifigurePart.FriendsLeftArm or MinifigurePart.FriendsRightArm => Simulation.PlayerSkinOptions,
            MinifigurePart.FriendsTorso => Simulation.PlayerColorOptions,
            MinifigurePart.FriendsHair => Simulation.PlayerHairOptions.Where(t => t.HasValue).Select(t => t!.Value).ToArray(),
            _ => new[] { Tile.BrickModel06 }
        })
        .Select(FriendsColour).Select(CanonicalTile).Distinct();

    /// <summary>
    /// Both legs and the waist fall to the default source with zero translation and are carved from
    /// it by clipping. Every emitted vertex gets its own index, and Blend stays empty.
    /// </summary>
    private static MeshData BuildFriends(TextureAtlas atlas, MinifigurePart part, Tile tile)
    {
        string source = part switch
        {
            MinifigurePart.FriendsTorso => "92241",
            MinifigurePart.FriendsHead => "92198",
            MinifigurePart.FriendsLeftArm => "92244",
            MinifigurePart.FriendsRightArm => "92245",
            MinifigurePart.FriendsHips => "92248",
            MinifigurePart.FriendsHair => "92256",
            _ => "92253p01"
        };
        Vector3 rawTranslation = part switch
        {
            MinifigurePart.FriendsTorso => new(0, 1.92f, .0975f),
            MinifigurePart.FriendsHead => new(0, 2.75f, .0975f),
            MinifigurePart.FriendsHair => new(0, 2.75f, .0225f),
            MinifigurePart.FriendsHips => new(0, FriendsRawHip, .0675f),
            MinifigurePart.FriendsLeftArm => new(.275f, 1.92f, .0975f),
            MinifigurePart.FriendsRightArm => new(-.275f, 1.92f, .0975f),
            _ => Vector3.Zero
        };

        // One Sutherland–Hodgman pass against a plane on X (axis 0) or Y (any other axis);
        // positive keeps distance ≥ 0. A triangle gains at most one vertex per pass, so two passes
        // give at most 5.
        static void Clip(List<Vertex> polygon, int axis, float plane, bool positive)
        {
            static float Distance(Vertex v, int axis, float plane) =>
                (axis == 0 ? v.Pos.X : v.Pos.Y) - plane;

            if (polygon.Count == 0)
            {
                return;
            }

            var clipped = new List<Vertex>(polygon.Count + 1);
            var previous = polygon[^1];
            float previousDistance = Distance(previous, axis, plane);
            bool previousInside = positive ? previousDistance >= 0 : previousDistance <= 0;
            foreach (var current in polygon)
            {
                float distance = Distance(current, axis, plane);
                bool inside = positive ? distance >= 0 : distance <= 0;
                if (inside != previousInside)
                {
                    var split = previous;
                    // Only position is interpolated; other attributes are copied from the previous
                    // vertex. Example: distances 0.2 then −0.1 give t = .2/.3 ≈ .667. The
                    // denominator can't be zero because the inside states differ.
                    split.Pos = Vector3.Lerp(previous.Pos, current.Pos, previousDistance / (previousDistance - distance));
                    clipped.Add(split);
                }

                if (inside)
                {
                    clipped.Add(current);
                }

                previous = current;
                previousDistance = distance;
                previousInside = inside;
            }

            polygon.Clear();
            polygon.AddRange(clipped);
        }

        // With System.Numerics row vectors, this translates first, then turns half a turn about Y,
        // then scales by .6. For legs the raw hip plane y 1.185 lands at .711, and the turn
        // negates X, so the x ≥ 0 half kept for the left leg ends up at negative X.
        Matrix4x4 transform =
            Matrix4x4.CreateTranslation(rawTranslation) *
            Matrix4x4.CreateRotationY(MathF.PI) *
            Matrix4x4.CreateScale(FriendsScale);
        var mesh = new MeshData();
        var imported = BrickPartMeshBuilder.BuildImportedActor(atlas, source, tile);
        for (int i = 0; i < imported.OpaqueIdx.Count; i += 3)
        {
            var polygon = new List<Vertex>(5)
            {
                imported.Opaque[(int)imported.OpaqueIdx[i]],
                imported.Opaque[(int)imported.OpaqueIdx[i + 1]],
                imported.Opaque[(int)imported.OpaqueIdx[i + 2]]
            };
            if (part is MinifigurePart.FriendsLeftLeg or MinifigurePart.FriendsRightLeg)
            {
                Clip(polygon, 1, FriendsRawHip, false);
                Clip(polygon, 0, 0, part == MinifigurePart.FriendsLeftLeg);
            }
            else if (part == MinifigurePart.FriendsWaist)
            {
                Clip(polygon, 1, FriendsRawHip, true);
            }

            // Fan triangulation: a k-vertex polygon yields k−2 triangles, and one clipped away
            // entirely yields none.
            for (int j = 1; j + 1 < polygon.Count; j++)
            {
                AddRetransformed(polygon[0]);
                AddRetransformed(polygon[j]);
                AddRetransformed(polygon[j + 1]);
            }
        }

        mesh.BodyVertexCount = mesh.Opaque.Count;
        mesh.BodyIndexCount = mesh.OpaqueIdx.Count;
        return mesh;

        void AddRetransformed(Vertex vertex)
        {
            vertex.Pos = Vector3.Transform(vertex.Pos, transform);
            mesh.OpaqueIdx.Add((uint)mesh.Opaque.Count);
            mesh.Opaque.Add(vertex);
            // Tracks the mesh's height rounded up to a whole unit.
            mesh.MaxY = Math.Max(mesh.MaxY, (int)MathF.Ceiling(vertex.Pos.Y));
        }
    }

    /// <summary>
    /// Parts without a source throw; Build only calls this for parts that UsesImportedGeometry
    /// accepts.
    /// </summary>
    private static MeshData Imported(TextureAtlas atlas, MinifigurePart part, Tile tile)
    {
        string source = part switch
        {
            MinifigurePart.Torso => "973",
            MinifigurePart.Head => "3626b",
            MinifigurePart.Hip => "3815b",
            MinifigurePart.Leg => "3817c",
            MinifigurePart.RightLeg => "3816c",
            MinifigurePart.Arm => "3819",
            MinifigurePart.RightArm => "3818",
            MinifigurePart.Claw or MinifigurePart.RightClaw => "3820",
            _ => throw new ArgumentOutOfRangeException(nameof(part))
        };
        // Depends on enum ordering: parts numbered from Arm through Claw get +1 and all others −1.
        // The sign flips the leg's X offset and the arm tilt.
        float side = (int)part is >= (int)MinifigurePart.Arm and <= (int)MinifigurePart.Claw ? 1 : -1;

        // Scale then half turn about Y, applied before each part's own placement below.
        var transform = Matrix4x4.CreateScale(ImportedActorScale) * Matrix4x4.CreateRotationY(MathF.PI);
        transform = part switch
        {
            MinifigurePart.Torso => transform * Matrix4x4.CreateTranslation(0, ImportedTorsoOrigin, 0),
            MinifigurePart.Head => transform * Matrix4x4.CreateTranslation(0, .4284f, 0),
            MinifigurePart.Leg or MinifigurePart.RightLeg => transform * Matrix4x4.CreateTranslation(
                -side * ImportedLegX, ImportedLegPivot, 0),
            MinifigurePart.Arm or MinifigurePart.RightArm => transform * Matrix4x4.CreateRotationZ(side * ArmRestAngle),
            MinifigurePart.Claw or MinifigurePart.RightClaw => transform *
                Matrix4x4.CreateRotationX(MathF.PI / 4) * Matrix4x4.CreateRotationZ(side * ArmRestAngle),
            _ => transform
        };

        var raw = BrickPartMeshBuilder.BuildImportedActor(atlas, source, tile);
        // Vertices are copied in order, so raw's index lists and body counts stay valid unchanged.
        var mesh = new MeshData { BodyVertexCount = raw.BodyVertexCount, BodyIndexCount = raw.BodyIndexCount };
        void Copy(List<Vertex> from, List<Vertex> to)
        {
            foreach (var vertex in from)
            {
                var transformed = vertex;
                transformed.Pos = Vector3.Transform(transformed.Pos, transform);
                to.Add(transformed);
                mesh.MaxY = Math.Max(mesh.MaxY, (int)MathF.Ceiling(transformed.Pos.Y));
            }
        }

        Copy(raw.Opaque, mesh.Opaque);
        Copy(raw.Blend, mesh.Blend);
        mesh.OpaqueIdx.AddRange(raw.OpaqueIdx);
        mesh.BlendIdx.AddRange(raw.BlendIdx);
        return mesh;
    }

    /// <summary>
    /// Applies the same scale and Z tilt as the arm transform, so the point follows the arm. For
    /// side 1 it gives about (.145, −.317, .177).
    /// </summary>
    public static Vector3 ImportedWristOffset(int side) =>
        Vector3.Transform(new Vector3(side * .125f, -.4725f, .2475f) * ImportedActorScale,
            Matrix4x4.CreateRotationZ(side * ArmRestAngle));
}
