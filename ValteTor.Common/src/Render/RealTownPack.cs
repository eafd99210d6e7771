/*
 * Loads a packed town of instanced part meshes from a file in a `realtown` folder beside the
 * executable, or else from a resource embedded in the entry assembly, and derives poses, walking
 * rigs and rotor spins from that data. Read builds the parts and models; the Shared getter then
 * layers optional companion files onto that one instance, and each companion reader matches its
 * entries by model id or part position and skips entries that don't fit. CoarseShell rebuilds a
 * model's wall quads at a coarser cell size in three steps: a vote per bin, a flood fill of
 * outside air, then merging exposed faces into rectangles. The pose helpers turn a figure index,
 * time, life flags and a measured walking rig into yaw and limb angles, and the rig is cached per
 * figure. The vehicle helpers pick rotor parts and tie nearby attachments to upright rotors.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using ValteTor.Core;

namespace ValteTor.Render;

/// <summary>A Lego town we can walk in: thousands of LDraw parts placed as instanced meshes, built once.</summary>
public sealed class RealTownPack
{
    /// <summary>
    /// Indexed by Instance.Part; Read rejects any instance whose part number is not below the part
    /// count.
    /// </summary>
    public IReadOnlyList<Part> Parts { get; }
    /// <summary>
    /// Keyed by model id with ordinal comparison; if two models in the pack share an id, Read keeps
    /// the later one.
    /// </summary>
    public IReadOnlyDictionary<string, Model> Models { get; }
    public sealed class Part
    {
        public string Name = null!;
        public Vector3[] Positions = null!;
        /// <summary>
        /// The first BodyIndexCount entries are body triangles and the rest are variant triangles.
        /// Read checks that both counts are multiples of three and that every index is below
        /// Positions.Length.
        /// </summary>
        public uint[] Indices = null!;
        public int BodyIndexCount;
        /// <summary>
        /// One entry per triangle across body and variant, so its length is Indices.Length / 3.
        /// </summary>
        public uint[] Materials = null!;
        /// <summary>
        /// Bounding box read from the pack as stored, not computed from Positions;
        /// MeasureWalkingRig transforms its eight corners.
        /// </summary>
        public Vector3 Min, Max;
        /// <summary>
        /// Set only by ReadLods, and only when the name matches and every index fits Positions;
        /// null means the part has no coarser mesh.
        /// </summary>
        public uint[]? LodIndices;
        public uint[]? LodMaterials;
    }

    /// <summary>
    /// Part indexes Parts, and Colour is kept as read. Read builds Transform from twelve floats,
    /// with the last column fixed at 0, 0, 0, 1.
    /// </summary>
    public readonly record struct Instance(int Part, uint Colour, Matrix4x4 Transform);

    /// <summary>A limb of a figure: the point it swings about, and the instances that swing with it.</summary>
    public sealed record FigureGroup(Vector3 Pivot, int[] Instances);

    public sealed class Model
    {
        public string Id = null!;
        public Vector2 Footprint;
        public float Height;
        public Instance[] Instances = null!;
        /// <summary>
        /// One byte per instance, attached only when its length equals Instances.Length;
        /// StudsVisible reads bit 0.
        /// </summary>
        public byte[]? Visibility;
        /// <summary>Daylight per instance, from the interior ray (FTV2).</summary>
        public byte[]? Shade;
        /// <summary>
        /// Pairs of low and high corners from ReadShadows; models the shadow file doesn't name keep
        /// the empty array.
        /// </summary>
        public (Vector3 Lo, Vector3 Hi)[] ShadowBoxes = [];
        public Figure[] Figures = [];
        public ShellQuad[] Shell = [];
        /// <summary>
        /// ShellOrigin is the world position of cell (0,0,0), and ShellCell is the size of one cell
        /// on each axis; ShellCorners multiplies integer cell coordinates by these.
        /// </summary>
        public Vector3 ShellOrigin, ShellCell;
        /// <summary>Coarser walls for greater distances. Level 0 is Shell then ShellLevels[0], and so on (FTH2).</summary>
        public Model[] ShellLevels = [];
        /// <summary>
        /// With no visibility data loaded, every instance counts as showing studs.
        /// </summary>
        public bool StudsVisible(int instance) => Visibility is null || (Visibility[instance] & 1) != 0;

        /// <summary>Daylight falling on an instance, 0 sunset through 255 midday.</summary>
        public float ShadeOf(int instance) => Shade is null ? 1 : Shade[instance] / 255f;

        /// <summary>The four corners of a (possibly merged) wall rectangle, out into the world.
        /// Ordered so they wind counter-clockwise from the <em>outside</em>.</summary>
        public void ShellCorners(in ShellQuad quad, Span<Vector3> corners)
        {
            // Face packs the normal axis into its upper bits and the side into bit 0: faces 0 and
            // 1 are X, 2 and 3 are Y, 4 and 5 are Z, and odd faces lie on the high side of their
            // cell.
            int normal = quad.Face >> 1;
            bool high = (quad.Face & 1) != 0;
            Vector3 start = new Vector3(quad.X, quad.Y, quad.Z);
            // A high face sits on the far side of its first cell, so the start moves one cell
            // along the normal.
            if (high) start += Axis(normal);
            // The tangents follow the normal in cyclic order, scaled by the run lengths. For face
            // 3 (Y, high), u runs along Z for Du cells and v runs along X for Dv cells.
            Vector3 u = Axis((normal + 1) % 3) * quad.Du, v = Axis((normal + 2) % 3) * quad.Dv;
            corners[0] = start;
            // The order of u and v is swapped between high and low faces, which reverses the
            // winding so each face winds counter-clockwise seen from its own outside.
            if (high) { corners[1] = start + u; corners[2] = start + u + v; corners[3] = start + v; }
            else      { corners[1] = start + v; corners[2] = start + u + v; corners[3] = start + u; }
            // Converts cell coordinates to world coordinates: each component is scaled by the cell
            // size, then the origin is added.
            for (int i = 0; i < 4; i++) corners[i] = ShellOrigin + corners[i] * ShellCell;
        }
        private static Vector3 Axis(int axis) => axis == 0 ? Vector3.UnitX : axis == 1 ? Vector3.UnitY : Vector3.UnitZ;

        /// <summary>One model, at a resolution divisor. Makes a coarser staircase from the finer one.</summary>
        public Model CoarseShell(int factor)
        {
            // The returned model carries only Id and the shell fields; its instances, figures and
            // shading stay empty.
            var (quads, origin, cell) = RealTownPack.CoarseShell(Shell, ShellOrigin, ShellCell, factor);
            return new Model { Id = Id, Shell = quads, ShellOrigin = origin, ShellCell = cell };
        }
    }

    /// <summary>
    /// Torso is an instance index into the owning model. Joints holds five groups, ordered as the
    /// constants below, and ReadFigures always fills all five.
    /// </summary>
    public sealed record Figure(int Torso, bool Rides, FigureGroup[] Joints)
    {
        public const int Head = 0, LeftArm = 1, RightArm = 2, LeftLeg = 3, RightLeg = 4;
        public bool Sweeps { get; init; }
       /// <summary>A doll's limbs swing less.</summary>
        public bool Doll { get; init; }
        /// <summary>
        /// StrollFeet, StrollCorners and StrollBody are set only from the two newer figure formats,
        /// and only when role bit 4 is set.
        /// </summary>
        public Vector3 StrollFeet { get; init; }
        public Vector2[]? StrollCorners { get; init; }
        /// <summary>The instances that walk the stroll.</summary>
        public int[]? StrollBody { get; init; }
        /// <summary>The instances of the figure at rest (FTF3).</summary>
        public int[] Rest { get; init; } = [];
    }

    /// <summary>One wall rectangle of a model's shell, in shell cells, with its colour and light.</summary>
    public readonly record struct ShellQuad(byte Face, ushort X, ushort Y, ushort Z, ushort Du, ushort Dv, uint Colour, byte Light);

    private RealTownPack(Part[] parts, Dictionary<string, Model> models)
    {
        Parts = parts;
        Models = models;
    }

    /// <summary>Much smaller wall models, with cells merged by the factor. Purely a
    /// saving in what the GPU reads.</summary>
    public static (ShellQuad[] Quads, Vector3 Origin, Vector3 Cell) CoarseShell(
        ShellQuad[] quads, Vector3 origin, Vector3 cell, int factor)
    {
        // An empty shell, or a factor of one or less, has nothing to merge and comes back
        // unchanged.
        if (quads.Length == 0 || factor <= 1) return (quads, origin, cell);
        // hi gathers the exclusive upper extent on each axis over all quads; cv holds one quad's
        // start and c a bin coordinate.
        Span<int> hi = stackalloc int[3], cv = stackalloc int[3], c = stackalloc int[3];
        foreach (var q in quads)
        {
            // n is the normal axis, and i and j are the tangent axes, in the same cyclic order
            // ShellCorners uses for u and v.
            int n = q.Face >> 1, i = (n + 1) % 3, j = (n + 2) % 3;
            cv[0] = q.X; cv[1] = q.Y; cv[2] = q.Z;
            // A quad covers one cell along its normal and Du by Dv cells along its tangents.
            hi[n] = Math.Max(hi[n], cv[n] + 1);
            hi[i] = Math.Max(hi[i], cv[i] + q.Du);
            hi[j] = Math.Max(hi[j], cv[j] + q.Dv);
        }
        // One bin per factor cells, plus a padding layer on each side. Example: hi.X = 10 and
        // factor 4 give 10/4+3 = 5 bins; cells 0..9 map to bins 1..3, and bins 0 and 4 stay empty.
        int nx = hi[0] / factor + 3, ny = hi[1] / factor + 3, nz = hi[2] / factor + 3;
        long bins = (long)nx * ny * nz;
        // Past 64 million bins the arrays get too large, so the fine shell is returned as it is.
        if (bins > 64_000_000) return (quads, origin, cell);
        // What the bin saw most of — a majority vote over the cells that fall into it.
        var key = new ulong[bins];
        // votes[id] is zero only for a bin no cell has fallen into; key[id] is the
        // colour-and-light value currently leading in that bin.
        var votes = new int[bins];
        foreach (var q in quads)
        {
            int n = q.Face >> 1, i = (n + 1) % 3, j = (n + 2) % 3;
            cv[0] = q.X; cv[1] = q.Y; cv[2] = q.Z;
            // Colour sits above the 8-bit light, so two cells vote together only when both colour
            // and light agree.
            var idKey = ((ulong)q.Colour << 8) | q.Light;
            for (int a = 0; a < q.Dv; a++)
                for (int k = 0; k < q.Du; k++)
                {
                    // Every cell of the quad votes separately. The +1 shift keeps the outermost
                    // bin layer free, so the flood fill has a border to start from.
                    c[n] = cv[n] / factor + 1;
                    c[i] = (cv[i] + k) / factor + 1;
                    c[j] = (cv[j] + a) / factor + 1;
                    // Bins are laid out with y slowest, then z, then x; the flood fill and the
                    // face pass use the same layout.
                    long id = (long)c[1] * nx * nz + (long)c[2] * nx + c[0];
                    // A matching key adds a vote and a different key removes one. When the count
                    // hits zero, the current key takes the bin with one vote, so an occupied bin
                    // never goes back to zero. Example: red, red, blue leaves red at 1; red then
                    // blue leaves blue at 1.
                    if (votes[id] == 0) { key[id] = idKey; votes[id] = 1; }
                    else if (key[id] == idKey) votes[id]++;
                    else if (--votes[id] == 0) { key[id] = idKey; votes[id] = 1; }
                }
        }
        // The bins that nothing occupies and that reach the corner bin are the outside.
        var air = new bool[bins];
        // A queue of bins. air is set as each bin is queued, so no bin is queued twice and bins
        // entries are enough.
        var work = new int[bins];
        int free = 0, used = 0;
        // Bin 0 is in the padding corner, which nothing votes into, so the fill can start there.
        air[0] = true; work[used++] = 0;
        while (free < used)
        {
            // Decodes the id into x, z and y with the layout used when voting.
            int id = work[free++], x = id % nx, z = id / nx % nz, y = id / (nx * nz);
            for (int d = 0; d < 6; d++)
            {
                // d picks one of the six neighbours: ±x for 0 and 1, ±y for 2 and 3, ±z for 4 and
                // 5.
                int px = x + (d == 0 ? 1 : d == 1 ? -1 : 0), py = y + (d == 2 ? 1 : d == 3 ? -1 : 0), pz = z + (d == 4 ? 1 : d == 5 ? -1 : 0);
                if (px < 0 || py < 0 || pz < 0 || px >= nx || py >= ny || pz >= nz) continue;
                int next = ((py * nz) + pz) * nx + px;
                // Only unoccupied bins take on air. Occupied bins stop the fill, so empty space
                // sealed inside walls is not marked as air.
                if (votes[next] <= 0 && !air[next]) { air[next] = true; work[used++] = next; }
            }
        }
        // And from those, one quad per run of identical bins that touch one — never a coloured bin whose
        // face is covered, which is the overdraw: a hundred walls one inside another, shading a pixel once each.
        var quads2 = new List<ShellQuad>();
        // Bin counts by axis number, so the loops below can use the same code for any normal.
        Span<int> nv = stackalloc int[] { nx, ny, nz };
        // For each axis and each side, sweeps the planes along the normal and collects the bin
        // faces that look onto outside air.
        for (int normal = 0; normal < 3; normal++)
            for (int facing = 0; facing < 2; facing++)
            {
                int i = (normal + 1) % 3, j = (normal + 2) % 3;
                // facing 1 is the high side and tests the neighbour at plane+1; facing 0 tests the
                // neighbour at plane−1.
                int step = facing == 1 ? 1 : -1;
                // Holds key+1 for each exposed face in the current plane and 0 for no face. The +1
                // keeps a key of zero (colour 0, light 0) apart from empty.
                var map = new ulong[nv[i] * nv[j]];
                for (int plane = 0; plane < nv[normal]; plane++)
                {
                    for (int b = 0; b < nv[j]; b++)
                        for (int a = 0; a < nv[i]; a++)
                        {
                            c[normal] = plane; c[i] = a; c[j] = b;
                            long id = ((long)c[1] * nz + c[2]) * nx + c[0];
                            // map is reused from plane to plane, so each entry is cleared before
                            // it is decided.
                            map[b * nv[i] + a] = 0;
                            if (votes[id] <= 0) continue;
                            c[normal] = plane + step;
                            // A face is kept when its neighbour is outside the grid or was reached
                            // by the outside fill. Faces against sealed empty space or another
                            // occupied bin are dropped.
                            if (c[normal] < 0 || c[normal] >= nv[normal] || air[((long)c[1] * nz + c[2]) * nx + c[0]]) map[b * nv[i] + a] = key[id] + 1;
                        }
                    for (int b = 0; b < nv[j]; b++)
                        for (int a = 0; a < nv[i];)
                        {
                            // Greedy rectangles: widen along i while the key matches, then grow
                            // along j while the whole row of that width matches.
                            ulong k = map[b * nv[i] + a];
                            if (k == 0) { a++; continue; }
                            int w = 1; while (a + w < nv[i] && map[b * nv[i] + a + w] == k) w++;
                            int hgt = 1; for (; b + hgt < nv[j]; hgt++)
                            {
                                bool same = true;
                                for (int column = 0; column < w; column++) same &= map[(b + hgt) * nv[i] + a + column] == k;
                                if (!same) break;
                            }
                            for (int row = 0; row < hgt; row++)
                                for (int column = 0; column < w; column++) map[(b + row) * nv[i] + a + column] = 0;
                            c[normal] = plane; c[i] = a; c[j] = b;
                            // The face number is normal*2+facing, the encoding ShellCorners reads.
                            // Subtracting 1 from the key and splitting it gives colour and light
                            // back. Coordinates are bin coordinates, including the +1 padding
                            // shift.
                            quads2.Add(new ShellQuad((byte)(normal * 2 + facing), (ushort)c[0], (ushort)c[1], (ushort)c[2], (ushort)w, (ushort)hgt, (uint)((k - 1) >> 8), (byte)((k - 1) & 255)));
                            a += w;
                        }
                }
            }
        // The origin steps back one coarse cell to cancel the padding shift. Example: origin 0,
        // cell 0.1, factor 4 give cell 0.4 and origin −0.4, so bin 1 begins at world 0, where fine
        // cell 0 began.
        return (quads2.ToArray(), origin - cell * factor, cell * factor);
    }

    /// <summary>A figure's pose at a time: yaw and the four limb angles. A walking figure with a rig takes the
    /// player's stride instead, unless it waves, flies or holds an umbrella.</summary>
    public static (float Yaw, float LeftArm, float RightArm, float LeftLeg, float RightLeg)
        FigurePose(int figure, bool rides, double seconds, bool sweeps = false, bool walking = false,
            int life = 0, bool doll = false, float? walkingDistance = null, float walkingSpeed = 0, FigureWalkingRig? walkingRig = null)
    {
        // The base pose comes from time, the figure's phase and its flags.
        var pose = Pose(figure, rides, seconds, sweeps, walking, life);
        // The rig's stride replaces the timed limb swing only when the figure walks, distance and
        // rig are both given, and none of life bits 2, 4 or 8 (mask 14) is set. Yaw always comes
        // from the base pose.
        if (walking && walkingDistance is not null && walkingRig is not null && (life & 14) == 0)
        {
            var joints = WalkingJoints(walkingDistance.Value, walkingSpeed, walkingRig.Value);
            pose.LeftArm = joints.LeftArm; pose.RightArm = joints.RightArm;
            pose.LeftLeg = joints.LeftLeg; pose.RightLeg = joints.RightLeg;
        }
        // A doll swings one leg, and less.
        if (doll) { pose.LeftLeg *= DollLegSwing; pose.RightLeg = 0; }
        return pose;
    }

    private static (float Yaw, float LeftArm, float RightArm, float LeftLeg, float RightLeg)
        Pose(int figure, bool rides, double seconds, bool sweeps, bool walking, int life)
    {
        // A per-figure phase: the index times 2.399963, wrapped to one full turn, so neighbouring
        // figures start at different points of their cycles.
        double phase = figure * 2.399963 % (2 * Math.PI);
        double t = seconds;
        // A slow sway made of two sines, used as yaw in most of the poses below.
        float slow = (float)(0.5 * Math.Sin(0.33 * t + phase) + 0.18 * Math.Sin(0.87 * t + 2 * phase));
        // Flags are checked in order: bit 4, bit 2, bit 8, then walking, rides and sweeps, then
        // the idle pose. A figure with bits 4 and 2 both set gets only the bit-4 pose.
        if ((life & 4) != 0)
        {
            float bob = (float)Math.Sin(7 * t + phase);
            float rain = (float)(0.22 * Math.Sin(7 * t + phase));
            // Both arms held near 1.5 with opposed ±1.1 bobs, legs shuffling ±0.22, and a faster
            // yaw swing.
            return ((float)(0.4 * Math.Sin(3.5 * t + phase)), 1.5f + 1.1f * bob, 1.5f - 1.1f * bob, +rain, -rain);
        }
        if ((life & 2) != 0)
            return (slow * 0.2f, (float)(0.1 * Math.Sin(1.25 * t + phase)), 2.55f + (float)(0.3 * Math.Sin(10 * t)), 0, 0);
        if ((life & 8) != 0)
            return ((float)(0.25 * Math.Sin(2 * t)), (float)(0.05 * Math.Sin(4 * t)), (float)(0.22 * Math.Sin(15 * t)), 0, 0);
        if (walking)
        {
            float step = (float)(0.55 * Math.Sin(6.5 * t));
            // Each arm swings against its own leg at 0.6 of the step, and the legs move in
            // opposition.
            return (slow * 0.25f, -step * 0.6f, step * 0.6f, step, -step);
        }
        if (rides)
        {
            float wheel = (float)(0.35 * Math.Sin(4.2 * t + phase));
            // Legs pedal in opposition and the arms stay at zero.
            return (slow, 0, 0, wheel, -wheel);
        }
        if (sweeps)
        {
            // A short stroke across the ground, both arms together.
            float reach = (float)(0.12 + 0.38 * Math.Sin(2.6 * t + phase));
            return (slow * 0.3f, reach, reach, 0, 0);
        }
        {
            // Idle: the arms sway opposite each other and the legs stay still.
            float legs = (float)(0.3 * Math.Sin(1.25 * t + phase) + 0.08 * Math.Sin(2.9 * t + 3 * phase));
            return (slow, legs, -legs, 0, 0);
        }
    }

    /// <summary>Where a figure is on its stroll, which way it faces, and whether it is walking.</summary>
    public static (Vector2 Position, float Yaw, bool Walking) StrollPose(int figure, Vector2[] corners, float homeYaw, double seconds)
        => ValteTor.Core.World.RealTownResidentStrollPose(figure, corners, homeYaw, seconds);

    /// <summary>
    /// The cached pack. _loaded separates "not tried" from "tried and failed", so a failed load is
    /// not retried.
    /// </summary>
    private static RealTownPack? _shared;
    private static bool _loaded;

    public static RealTownPack? Shared
    {
        get
        {
            if (_loaded) return _shared;
            // Set before loading, so an exception also marks the load as tried.
            _loaded = true;
            // Any exception, from the base pack or any companion file, lands in the catch below,
            // which drops the whole pack, not just the failing file.
            try
            {
                // For the base pack and each companion file, a file in the side folder takes
                // priority over the embedded resource.
                string side = Path.Combine(AppContext.BaseDirectory, "realtown", "realtown.bin");
                if (File.Exists(side))
                {
                    using var file = File.OpenRead(side);
                    _shared = Read(file);
                }
                else if (Assembly.GetEntryAssembly()?.GetManifestResourceStream("FunCraft.RealTown.bin") is { } stream)
                {
                    using (stream)
                    {
                        using var buffer = new MemoryStream();
                        stream.CopyTo(buffer);
                        buffer.Position = 0;
                        _shared = Read(buffer);
                    }
                }
                // Companion files are applied only when the base pack loaded, and each one is
                // optional. They attach by model id or part position, so they need the models and
                // parts from Read.
                if (_shared is not null)
                {
                    string seeFile = Path.Combine(AppContext.BaseDirectory, "realtown", "realtown-visibility.bin");
                    using Stream? extra = File.Exists(seeFile)
                        ? File.OpenRead(seeFile)
                        : Assembly.GetEntryAssembly()?.GetManifestResourceStream("FunCraft.RealTownVisibility.bin");
                    if (extra is not null) _shared.ReadVisibility(extra);
                    string shadowFile = Path.Combine(AppContext.BaseDirectory, "realtown", "realtown-shadows.bin");
                    using Stream? shadows = File.Exists(shadowFile)
                        ? File.OpenRead(shadowFile)
                        : Assembly.GetEntryAssembly()?.GetManifestResourceStream("FunCraft.RealTownShadows.bin");
                    if (shadows is not null) _shared.ReadShadows(shadows);
                    string figFile = Path.Combine(AppContext.BaseDirectory, "realtown", "realtown-figures.bin");
                    using Stream? figs = File.Exists(figFile)
                        ? File.OpenRead(figFile)
                        : Assembly.GetEntryAssembly()?.GetManifestResourceStream("FunCraft.RealTownFigures.bin");
                    // ReadFigures checks joint instance indices against the instance counts Read
                    // produced.
                    if (figs is not null) _shared.ReadFigures(figs);
                    string shellFile = Path.Combine(AppContext.BaseDirectory, "realtown", "realtown-shells.bin");
                    using Stream? shells = File.Exists(shellFile)
                        ? File.OpenRead(shellFile)
                        : Assembly.GetEntryAssembly()?.GetManifestResourceStream("FunCraft.RealTownShells.bin");
                    if (shells is not null) _shared.ReadShells(shells);
                    // And the coarser part meshes for what is seen from afar.
                    string lodFile = Path.Combine(AppContext.BaseDirectory, "realtown", "realtown-lods.bin");
                    using Stream? lods = File.Exists(lodFile)
                        ? File.OpenRead(lodFile)
                        : Assembly.GetEntryAssembly()?.GetManifestResourceStream("FunCraft.RealTownLods.bin");
                    // ReadLods throws when the file's part count differs from the pack's, and
                    // through the catch that leaves no pack at all.
                    if (lods is not null) _shared.ReadLods(lods);
                }
            }
            catch (Exception ex) { Console.Error.WriteLine("Real-town pack unavailable: " + ex.Message); _shared = null; }
            return _shared;
        }
    }
    /// <summary>
    /// Replaces the shared pack and marks it loaded, so the getter never reads files after this.
    /// </summary>
    public static void Install(RealTownPack pack) { _shared = pack; _loaded = true; }

    /// <summary>Reads the packed colliders and installs them, once. False if the file is not to be had.</summary>
    public static bool InstallColliders()
    {
        // Returns early only when both colliders and residents are present. Otherwise it runs
        // again, skips the colliders if they are already there, and reloads vehicles, rides,
        // residents and see-through data.
        if (World.RealTownModelBoxes is not null && World.RealTownResidentsInstalled) return true;
        try
        {
            if (World.RealTownModelBoxes is null)
            {
                string file = Path.Combine(AppContext.BaseDirectory, "realtown", "realtown-colliders.bin");
                using Stream? stream = File.Exists(file)
                    ? File.OpenRead(file)
                    : Assembly.GetEntryAssembly()?.GetManifestResourceStream("FunCraft.RealTownColliders.bin");
                // Without the colliders file nothing else is tried and the result is false.
                if (stream is null) return false;
                World.InstallRealTownColliders(stream);
            }
            string vehicles = Path.Combine(AppContext.BaseDirectory, "realtown", "realtown-vehicles.bin");
            using Stream? vehicleStream = File.Exists(vehicles)
                ? File.OpenRead(vehicles)
                : Assembly.GetEntryAssembly()?.GetManifestResourceStream("FunCraft.RealTownVehicles.bin");
            if (vehicleStream is not null) World.InstallRealTownVehicles(vehicleStream);
            string ridesFile = Path.Combine(AppContext.BaseDirectory, "realtown", "realtown-rides.bin");
            using Stream? ridesStream = File.Exists(ridesFile)
                ? File.OpenRead(ridesFile)
                : Assembly.GetEntryAssembly()?.GetManifestResourceStream("FunCraft.RealTownRides.bin");
            if (ridesStream is not null) World.InstallRealTownRides(ridesStream);
            string figuresFile = Path.Combine(AppContext.BaseDirectory, "realtown", "realtown-figures.bin");
            using Stream? figuresStream = File.Exists(figuresFile)
                ? File.OpenRead(figuresFile)
                : Assembly.GetEntryAssembly()?.GetManifestResourceStream("FunCraft.RealTownFigures.bin");
            // The same figures file is read here into World, separately from ReadFigures, which
            // fills the render models.
            if (figuresStream is not null) World.InstallRealTownResidents(figuresStream);
            string seeFile = Path.Combine(AppContext.BaseDirectory, "realtown", "realtown-seethrough.bin");
            using Stream? seeStream = File.Exists(seeFile)
                ? File.OpenRead(seeFile)
                : Assembly.GetEntryAssembly()?.GetManifestResourceStream("FunCraft.RealTownSeeThrough.bin");
            if (seeStream is not null) World.InstallRealTownSeeThrough(seeStream);
            // True even when some or all of the optional files are missing.
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Real-town colliders unavailable: " + ex.Message);
            return false;
        }
    }

    public static RealTownPack Read(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        // Names are a UInt16 byte length followed by UTF-8 bytes; the companion readers use the
        // same layout for ids.
        string ReadName() { int n = reader.ReadUInt16(); return Encoding.UTF8.GetString(reader.ReadBytes(n)); }
        // A fixed magic number must open the pack.
        if (reader.ReadUInt32() != 827348038) throw new InvalidDataException("Not a real-town pack (FTP1).");
        // The checked casts throw OverflowException for counts above int.MaxValue; the Shared
        // getter catches this like any other error.
        int partCount = checked((int)reader.ReadUInt32()), modelCount = checked((int)reader.ReadUInt32());
        if (partCount < 0 || partCount > 100_000 || modelCount < 0 || modelCount > 10_000) throw new InvalidDataException("Real-town pack counts out of range.");
        var parts = new Part[partCount];
        for (int i = 0; i < partCount; i++)
        {
            var part = new Part { Name = ReadName() };
            // body and variant count indices, not triangles.
            int vertices = checked((int)reader.ReadUInt32()), body = checked((int)reader.ReadUInt32()), variant = checked((int)reader.ReadUInt32());
            // Both the body count and the total must be multiples of three so that the triangles
            // line up; vertex and index totals are capped.
            if (vertices < 0 || vertices > 2_000_000 || body < 0 || variant < 0 || (body + variant) % 3 != 0 || body % 3 != 0 || body + variant > 12_000_000) throw new InvalidDataException("Real-town part out of range: " + part.Name);
            part.Min = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            part.Max = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            part.Positions = new Vector3[vertices];
            for (int v = 0; v < vertices; v++) part.Positions[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            part.Indices = new uint[body + variant];
            part.BodyIndexCount = body;
            for (int j = 0; j < part.Indices.Length; j++)
            {
                uint index = reader.ReadUInt32();
                // Each index is checked against the vertex count as it is read.
                if (index >= vertices) throw new InvalidDataException("Real-town index out of range.");
                part.Indices[j] = index;
            }
            // One material per triangle across body and variant triangles together.
            part.Materials = new uint[part.Indices.Length / 3];
            for (int j = 0; j < part.Materials.Length; j++) part.Materials[j] = reader.ReadUInt32();
            parts[i] = part;
        }
        var models = new Dictionary<string, Model>(StringComparer.Ordinal);
        for (int i = 0; i < modelCount; i++)
        {
            var model = new Model { Id = ReadName(), Footprint = new Vector2(reader.ReadSingle(), reader.ReadSingle()), Height = reader.ReadSingle() };
            int count = checked((int)reader.ReadUInt32());
            if (count < 0 || count > 200_000) throw new InvalidDataException("Real-town model too large.");
            model.Instances = new Instance[count];
            for (int j = 0; j < count; j++)
            {
                int part = checked((int)reader.ReadUInt32());
                uint colour = reader.ReadUInt32();
                if (part >= partCount) throw new InvalidDataException("Real-town instance refers to a missing part.");
                // Twelve floats per instance: nine for the 3×3 linear part, then the translation.
                float m00 = reader.ReadSingle(), m01 = reader.ReadSingle(), m02 = reader.ReadSingle(), m10 = reader.ReadSingle(), m11 = reader.ReadSingle(), m12 = reader.ReadSingle(), m20 = reader.ReadSingle(), m21 = reader.ReadSingle(), m22 = reader.ReadSingle(), m30 = reader.ReadSingle(), m31 = reader.ReadSingle(), m32 = reader.ReadSingle();
                // The stored 3×3 is transposed into the row-vector layout System.Numerics uses;
                // for example, the file's m01 lands in M21. Translation goes to M41–M43, and M44
                // is 1.
                model.Instances[j] = new Instance(part, colour, new Matrix4x4(m00, m10, m20, 0, m01, m11, m21, 0, m02, m12, m22, 0, m30, m31, m32, 1));
            }
            // A repeated id overwrites the earlier model.
            models[model.Id] = model;
        }
        return new RealTownPack(parts, models);
    }

    /// <summary>Reads the sight pack into the loaded models.</summary>
    public void ReadVisibility(Stream stream)
    {
        // leaveOpen hands disposal of the stream back to the caller's using.
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        uint magic = reader.ReadUInt32();
        // Two magic numbers are accepted; the shaded one adds a second byte array of the same
        // length after each visibility array.
        bool withShade = magic == 844518470;
        if (magic != 827741254 && !withShade) throw new InvalidDataException("Not a real-town visibility file (FTV1/FTV2).");
        int count = checked((int)reader.ReadUInt32());
        if (count < 0 || count > 10_000) throw new InvalidDataException("Visibility model count out of range.");
        for (int i = 0; i < count; i++)
        {
            string id = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadUInt16()));
            int n = checked((int)reader.ReadUInt32());
            if (n < 0 || n > 200_000) throw new InvalidDataException("Visibility count out of range.");
            // Both arrays are read even when the model will be skipped, so the stream stays
            // aligned for the next entry.
            var bytes = reader.ReadBytes(n);
            var shade = withShade ? reader.ReadBytes(n) : null;
            // Applied only for a known id whose instance count equals n; anything else is skipped
            // without error. With the older format Shade is set to null.
            if (Models.TryGetValue(id, out var model) && model.Instances.Length == n)
            {
                model.Visibility = bytes;
                model.Shade = shade;
            }
        }
    }

    /// <summary>Reads the interior-shadow pack into the loaded models.</summary>
    public void ReadShadows(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        if (reader.ReadUInt32() != 827544646) throw new InvalidDataException("Not a real-town shadow file (FTS1).");
        int count = checked((int)reader.ReadUInt32());
        if (count < 0 || count > 10_000) throw new InvalidDataException("Shadow model count out of range.");
        for (int i = 0; i < count; i++)
        {
            string id = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadUInt16()));
            int n = checked((int)reader.ReadUInt32());
            if (n < 0 || n > 100_000) throw new InvalidDataException("Shadow box count out of range.");
            var boxes = new (Vector3, Vector3)[n];
            for (int k = 0; k < n; k++)
                boxes[k] = (new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                            new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
            // Boxes are read before the lookup, so an unknown id is skipped without losing the
            // stream position.
            if (Models.TryGetValue(id, out var model)) model.ShadowBoxes = boxes;
        }
    }

    /// <summary>Reads the wall-shell pack into the loaded models.</summary>
    public void ReadShells(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        uint magic = reader.ReadUInt32();
        // Two magic numbers are accepted; only the newer one carries a level-count byte after each
        // id.
        if (magic != 826823750 && magic != 843600966) throw new InvalidDataException("Not a real-town shell file (FTH1/FTH2).");
        int count = checked((int)reader.ReadUInt32());
        if (count < 0 || count > 10_000) throw new InvalidDataException("Shell model count out of range.");
        for (int i = 0; i < count; i++)
        {
            string id = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadUInt16()));
            int levels = magic == 843600966 ? reader.ReadByte() : 1;
            // Each model must have from 1 to 8 levels.
            if (levels < 1 || levels > 8) throw new InvalidDataException("Shell level count out of range.");
            var built = new Model[levels];
            for (int level = 0; level < levels; level++)
            {
            var origin = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var cell = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            int n = checked((int)reader.ReadUInt32());
            if (n < 0 || n > 2_000_000) throw new InvalidDataException("Shell too large.");
            var quads = new ShellQuad[n];
            for (int k = 0; k < n; k++)
            {
                byte face = reader.ReadByte();
                // Only faces 0 to 5 are valid for the axis-and-side encoding that ShellCorners
                // decodes.
                if (face >= 6) throw new InvalidDataException("Shell face out of range.");
                // Fields in the order X, Y, Z, Du, Dv, colour, light, matching ShellQuad.
                quads[k] = new ShellQuad(face, reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt32(), reader.ReadByte());
            }
            // Each level is kept as a bare Model holding only the shell fields, the same shape
            // CoarseShell returns.
            built[level] = new Model { Id = id, Shell = quads, ShellOrigin = origin, ShellCell = cell };
            }
            if (Models.TryGetValue(id, out var model))
            {
                model.Shell = built[0].Shell;
                model.ShellOrigin = built[0].ShellOrigin;
                model.ShellCell = built[0].ShellCell;
                // Level 0 fills the model's own shell and the rest go to ShellLevels, which is
                // empty for the single-level format.
                model.ShellLevels = built[1..];
            }
        }
    }

    /// <summary>
    /// Expects one entry per part, in the same order as Parts, each holding a coarser index list
    /// and its per-triangle materials.
    /// </summary>
    public void ReadLods(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        if (reader.ReadUInt32() != 827085894) throw new InvalidDataException("Not a real-town level file (FTL1).");
        int count = checked((int)reader.ReadUInt32());
        // A count that differs from the part count rejects the whole file.
        if (count != Parts.Count) throw new InvalidDataException("The level file is for another pack.");
        for (int i = 0; i < count; i++)
        {
            string part = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadUInt16()));
            int triangles = checked((int)reader.ReadUInt32());
            if (triangles < 0 || triangles > 2_000_000) throw new InvalidDataException("Level too large.");
            // A part with zero triangles keeps no coarse mesh, and its entry carries no stride
            // byte.
            if (triangles == 0) continue;
            // Index width in bytes: 2 or 4.
            int stride = reader.ReadByte();
            if (stride != 2 && stride != 4) throw new InvalidDataException("Level index size.");
            // triangles is at most two million, so triangles*3 stays within int.
            var indices = new uint[triangles * 3];
            for (int j = 0; j < indices.Length; j++) indices[j] = stride == 2 ? reader.ReadUInt16() : reader.ReadUInt32();
            var materials = new uint[triangles];
            for (int j = 0; j < triangles; j++) materials[j] = reader.ReadUInt32();
            var body = Parts[i];
            // Attached only when the name matches the part at that position and every index fits
            // its vertices; otherwise the data is read and dropped.
            if (part == body.Name && !Array.Exists(indices, index => index >= body.Positions.Length))
            {
                body.LodIndices = indices;
                body.LodMaterials = materials;
            }
        }
    }

    public void ReadFigures(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        uint magic = reader.ReadUInt32();
        // Three magic numbers: the oldest has no stroll data, the middle adds strolls, and the
        // newest (withFeet) also adds a rest list.
        bool withFeet = magic == 860247110, movement = magic == 843469894 || withFeet;
        if (magic != 826692678 && !movement) throw new InvalidDataException("Not a real-town figure file (FTF1/FTF2/FTF3).");
        int count = checked((int)reader.ReadUInt32());
        if (count < 0 || count > 10_000) throw new InvalidDataException("Figure model count out of range.");
        for (int m = 0; m < count; m++)
        {
            string id = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadUInt16()));
            int n = checked((int)reader.ReadUInt32());
            if (n < 0 || n > 10_000) throw new InvalidDataException("Figure count out of range.");
            // Every instance a figure points at must still be in its own model — on disk it is only implied.
            Models.TryGetValue(id, out var modelAt);
            // For an unknown id the bound is int.MaxValue, so every index passes, and the figures
            // are dropped at the end.
            int bound = modelAt?.Instances.Length ?? int.MaxValue;
            var figures = new Figure[n];
            for (int i = 0; i < n; i++)
            {
                int torso = checked((int)reader.ReadUInt32());
                // Role bits: 1 rides, 2 sweeps, 4 stroll data follows (in the newer formats), 8
                // doll.
                int roles = reader.ReadByte();
                bool rides = (roles & 1) != 0;
                var joints = new FigureGroup[5];
                // Each figure always carries five joints, in the order of the Figure constants.
                for (int j = 0; j < 5; j++)
                {
                    var pivot = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    int count2 = checked((int)reader.ReadUInt32());
                    // Each joint lists at most 256 instances.
                    if (count2 < 0 || count2 > 256) throw new InvalidDataException("Figure joint too large.");
                    var instances = new int[count2];
                    for (int k = 0; k < count2; k++)
                    {
                        instances[k] = checked((int)reader.ReadUInt32());
                        if (instances[k] >= bound) throw new InvalidDataException("Figure instance out of range.");
                    }
                    joints[j] = new FigureGroup(pivot, instances);
                }
                Vector3 feet = default;
                Vector2[]? corners = null;
                int[]? body = null;
                // Stroll data is present only in the newer formats, and only for figures with role
                // bit 4.
                if (movement && (roles & 4) != 0)
                {
                    feet = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    int c = reader.ReadByte();
                    // A stroll has at most eight corners.
                    if (c > 8) throw new InvalidDataException("Stroll too long.");
                    corners = new Vector2[c];
                    for (int k = 0; k < c; k++) corners[k] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    int bn = checked((int)reader.ReadUInt32());
                    if (bn < 0 || bn > 1024) throw new InvalidDataException("Stroll body too large.");
                    body = new int[bn];
                    for (int k = 0; k < bn; k++)
                    {
                        body[k] = checked((int)reader.ReadUInt32());
                        if (body[k] >= bound) throw new InvalidDataException("Figure instance out of range.");
                    }
                }
                // Version three's extra part: the instances of the figure at rest.
                int[] rest = [];
                if (withFeet)
                {
                    int rn = checked((int)reader.ReadUInt32());
                    if (rn < 0 || rn > 1024) throw new InvalidDataException("Figure rest too large.");
                    rest = new int[rn];
                    for (int k = 0; k < rn; k++)
                    {
                        rest[k] = checked((int)reader.ReadUInt32());
                        if (rest[k] >= bound) throw new InvalidDataException("Figure instance out of range.");
                    }
                }
                // Role bits 2 and 8 become Sweeps and Doll; the stroll fields stay at their
                // defaults when no stroll was read.
                figures[i] = new Figure(torso, rides, joints) { Sweeps = (roles & 2) != 0, Doll = (roles & 8) != 0, StrollFeet = feet, StrollCorners = corners, StrollBody = body, Rest = rest };
            }
            // Replaces the model's whole figure array.
            if (modelAt is not null) modelAt.Figures = figures;
        }
    }


    /// <summary>
    /// Amplitude of the control-stick swing in the Ride story action.
    /// </summary>
    public const float ControlStickTilt = 0.35f;
    /// <summary>Floats per projected land quad: two half axes, a lift, a centre, tile, light and local light.</summary>
    public const int ShellQuadStride = 15;
    public const uint Inherit = 16u;
    /// <summary>How much of a figure's leg swing a doll's leg keeps.</summary>
    public const float DollLegSwing = 0.45f;
    /// <summary>
    /// Matched case-insensitively, as is ControlParts below.
    /// </summary>
    private static readonly HashSet<string> LampParts = new(StringComparer.OrdinalIgnoreCase)
    {
        "3062a.dat", "3062b.dat", "6141.dat", "4073.dat", "98138.dat", "85861.dat", "4589.dat",
        "59900.dat", "54200.dat", "3024.dat", "3070b.dat", "30039.dat", "u9158.dat",
    };
    /// <summary>Whether a part is a lamp: one of the lamp parts in a bright direct colour that is not plain blue.</summary>
    public static bool IsLamp(string partName, uint colour)
    {
        // Only colours whose top byte is 3 qualify, and for those the low 24 bits are read as red,
        // green and blue.
        if (colour >> 24 != 3 || partName is null || !LampParts.Contains(partName)) return false;
        int r = (int)colour >> 16 & 255, g = (int)colour >> 8 & 255, b = (int)colour & 255;
        // Some channel must reach 0x90, and blue must not dominate. Example: 0x03F0C020 (r 240, g
        // 192, b 32) is a lamp; 0x034040C0 (r 64, g 64, b 192) fails both blue tests.
        return Math.Max(r, Math.Max(g, b)) >= 0x90 && (b <= r + 24 || b < g);
    }
    /// <summary>The control sticks of a flying vehicle — only those ahead of its centre and low in its body.</summary>
    public static bool IsCockpitControl(string partName, Vector3 origin, World.RealTownVehicle vehicle)
    {
        // Only flying vehicles, and only parts named in ControlParts.
        if (partName is null || !vehicle.Flies || !ControlParts.Contains(partName)) return false;
        Vector3 offset = origin - vehicle.Centre;
        // vehicle.Forward is a 2D direction across X and Z; a positive dot product means ahead of
        // centre. Height must also be under 0.7 of Size.Y above the centre.
        return offset.X * vehicle.Forward.X + offset.Z * vehicle.Forward.Y > 0
            && offset.Y < vehicle.Size.Y * 0.7f;
    }
    private static readonly HashSet<string> ControlParts = new(StringComparer.OrdinalIgnoreCase)
    {
        "4593.dat", "4592c01.dat", "4592c02.dat",
    };

    /// <summary>
    /// Strides from longest to shortest; MeasureWalkingRig takes the first one that fits both the
    /// sole radius and the reach.
    /// </summary>
    private static readonly float[] FigureStrideBuckets = [2f, 1.4f, 1f, .7f, .5f, .35f, .28f, .2f];

    /// <summary>
    /// Keyed weakly by the figure object, so an entry disappears with its figure; every access is
    /// under a lock on the table.
    /// </summary>
    private readonly ConditionalWeakTable<Figure, CachedFigureWalkingRig> _figureWalkingRigCache = new();

    /// <summary>
    /// Stores the model as well, so a figure used with a different model is measured again.
    /// </summary>
    private sealed record CachedFigureWalkingRig(Model Model, FigureWalkingRig Rig);

    /// <summary>A figure's legs as measured for walking: hip height, where the sole sits, and its stride.</summary>
    public readonly record struct FigureWalkingRig(float Height, float SoleForward, float Stride)
    {
        public float MinForward { get; init; } = -0.21875f;
        public float MaxForward { get; init; } = 0.28125f;
        /// <summary>
        /// 1 or −1; WalkingJoints and WalkingLift multiply angles by it.
        /// </summary>
        public float PitchSign { get; init; } = 1f;
        public float RestLeftArm { get; init; }
        public float RestRightArm { get; init; }
        /// <summary>
        /// The fallback rig: hip height 0.7, stride 2, and the default sole extents.
        /// </summary>
        public static FigureWalkingRig Default => new(0.7f, 0.03125f, 2f) { MinForward = -0.21875f, MaxForward = 0.28125f };
    }

    public FigureWalkingRig WalkingRig(Model model, Figure figure)
    {
        // Measuring happens outside the lock, so two threads can measure the same figure. Remove
        // comes before Add because Add throws when the key is already present.
        lock (_figureWalkingRigCache)
            if (_figureWalkingRigCache.TryGetValue(figure, out var cached) && ReferenceEquals(cached.Model, model))
                return cached.Rig;
        var rig = MeasureWalkingRig(model, figure) with
        {
            RestLeftArm = RestArm(model, figure, Figure.LeftArm),
            RestRightArm = RestArm(model, figure, Figure.RightArm),
        };
        lock (_figureWalkingRigCache)
        {
            _figureWalkingRigCache.Remove(figure);
            _figureWalkingRigCache.Add(figure, new CachedFigureWalkingRig(model, rig));
        }
        return rig;
    }

    /// <summary>The arm's rest angle in its own swing plane, read from where its hand (3820) hangs off the
    /// pivot, measured against the torso's axes.</summary>
    private float RestArm(Model model, Figure figure, int joint)
    {
        // An invalid torso index gives a rest angle of 0.
        if (figure.Torso < 0 || figure.Torso >= model.Instances.Length) return 0;
        var torso = model.Instances[figure.Torso].Transform;
        // Rows 2 and 1 of the torso transform, which in row-vector form are its local Y and X axes
        // in world space.
        var across = Vector3.Normalize(new Vector3(torso.M21, torso.M22, torso.M23));
        var straight = Vector3.Normalize(new Vector3(torso.M11, torso.M12, torso.M13));
        foreach (int index in figure.Joints[joint].Instances)
        {
            var part = model.Instances[index];
            // Only instances whose part name starts with "3820" count, and the first such instance
            // decides.
            if (Parts[part.Part].Name?.StartsWith("3820", StringComparison.OrdinalIgnoreCase) is not true) continue;
            var offset = part.Transform.Translation - figure.Joints[joint].Pivot;
            // Removes the component along straight, leaving the offset in the arm's swing plane.
            offset -= straight * Vector3.Dot(offset, straight);
            // A hand within 0.1 of the pivot in that plane gives 0.
            if (offset.LengthSquared() < 0.01f) return 0;
            // Signed angle from −across to the offset, measured about straight. An offset pointing
            // exactly along −across gives atan2(0, length) = 0.
            return MathF.Atan2(Vector3.Dot(straight, Vector3.Cross(offset, -across)), Vector3.Dot(offset, -across));
        }
        return 0;
    }

    private FigureWalkingRig MeasureWalkingRig(Model model, Figure figure)
    {
        // An invalid torso index gives the default rig.
        if (figure.Torso < 0 || figure.Torso >= model.Instances.Length) return FigureWalkingRig.Default;
        var torso = model.Instances[figure.Torso].Transform;
        // The torso's local +Y and −Z, carried into world space, serve as up and forward.
        var upAxis = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, torso));
        var forward = Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitZ, torso));
        // A body modelled back to front swings its legs the other way, so settle the sign once, here.
        float pitchSign = Vector3.Dot(Vector3.Cross(Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitX, torso)), upAxis), forward) > 0 ? -1f : 1f;
        // Tries the left leg and then the right; the first leg that passes the checks below
        // decides.
        for (int j = Figure.LeftLeg; j <= Figure.RightLeg; j++)
        {
            var group = figure.Joints[j];
            if (group.Instances.Length == 0) continue;
            float lowest = float.MaxValue, forwardSum = 0, minimumForward = float.MaxValue, maximumForward = float.MinValue;
            int count = 0;
            foreach (int index in group.Instances)
            {
                var instance = model.Instances[index];
                var part = Parts[instance.Part];
                for (int corner = 0; corner < 8; corner++)
                {
                    // Each of the part's eight bounding-box corners, moved into model space.
                    var point = Vector3.Transform(new Vector3((corner & 1) == 0 ? part.Min.X : part.Max.X, (corner & 2) == 0 ? part.Min.Y : part.Max.Y, (corner & 4) == 0 ? part.Min.Z : part.Max.Z), instance.Transform);
                    float up = Vector3.Dot(point, upAxis), ahead = Vector3.Dot(point - group.Pivot, forward);
                    // Keeps the corners lowest along up, within 0.001. Their forward offsets from
                    // the pivot are averaged and their range recorded, which describes the sole.
                    if (up < lowest - .001f) { lowest = up; forwardSum = ahead; minimumForward = maximumForward = ahead; count = 1; }
                    else if (MathF.Abs(up - lowest) < .001f) { forwardSum += ahead; minimumForward = Math.Min(minimumForward, ahead); maximumForward = Math.Max(maximumForward, ahead); count++; }
                }
            }
            // Hip height is the pivot's height along up minus the lowest sole point.
            float measuredHeight = Vector3.Dot(group.Pivot, upAxis) - lowest;
            // A leg shorter than 0.15, or with no usable corners, is passed over for the next one.
            if (!float.IsFinite(measuredHeight) || measuredHeight < .15f || count == 0) continue;
            // Taller legs allow longer strides: 2 from 0.65 up, 1.4 from 0.46 up, otherwise 1.
            float soleRadius = measuredHeight >= .65f ? 2f : measuredHeight >= .46f ? 1.4f : 1f;
            float soleForward = forwardSum / count;
            // Example: height 0.7 and soleForward 0.03125 give √0.49098 = 0.7007, times 0.94 is
            // 0.6587, minus 0.03125 is 0.6274, over 0.2722 is 2.305. With a sole radius of 2, the
            // stride is 2.
            float reach = (MathF.Sqrt(measuredHeight * measuredHeight + soleForward * soleForward) * .94f - MathF.Abs(soleForward)) / .2722f;
            // Used when no bucket fits both limits.
            float stride = .2f;
            foreach (float bucket in FigureStrideBuckets)
                if (bucket <= soleRadius && bucket <= reach) { stride = bucket; break; }
            return new FigureWalkingRig(measuredHeight, soleForward, stride) { MinForward = minimumForward, MaxForward = maximumForward, PitchSign = pitchSign };
        }
        return FigureWalkingRig.Default;
    }

    /// <summary>The arm and leg angles of a figure that has walked this far at this speed: the player's stride,
    /// scaled to the figure's rig. Nothing when it stands still.</summary>
    public static (float LeftArm, float RightArm, float LeftLeg, float RightLeg) WalkingJoints(float distance, float speed, FigureWalkingRig rig)
    {
        // Non-finite input, or speed at or below 0.08, gives all-zero angles.
        if (!float.IsFinite(distance) || !float.IsFinite(speed) || speed <= .08f) return default;
        // A rig without height or stride is replaced by the default.
        if (rig.Height <= 0 || rig.Stride <= 0) rig = FigureWalkingRig.Default;
        // Phase advances one full turn per stride, so a distance of 1 with stride 2 gives a phase
        // of π.
        var joints = PlayerLocomotion.Joints(new PlayerLocomotionPose(distance / rig.Stride * MathF.PI * 2f, speed, Vector2.UnitY), 0,
            rig.Height, rig.SoleForward, rig.Stride, 0, 0);
        // The locomotion pitches are negated and multiplied by the rig's sign to match this
        // figure's modelled direction.
        return (-joints.LeftArmPitch * rig.PitchSign, -joints.RightArmPitch * rig.PitchSign, -joints.LeftLegPitch * rig.PitchSign, -joints.RightLegPitch * rig.PitchSign);
    }

    /// <summary>
    /// How far to raise a figure so its lower sole rests at the ground for the given leg angles.
    /// </summary>
    public static float WalkingLift(float leftLeg, float rightLeg, FigureWalkingRig rig)
    {
        float Sole(float angle)
        {
            angle *= rig.PitchSign;
            // Rise of a sole swung by the angle: the hip arc plus the lower of its heel and toe
            // ends. At angle 0 this is 0.
            return rig.Height * (1 - MathF.Cos(angle)) + MathF.Min(rig.MinForward * MathF.Sin(angle), rig.MaxForward * MathF.Sin(angle));
        }

        // The local function reads rig when it is called, so the default set here also applies
        // inside Sole.
        if (rig.Height <= 0) rig = FigureWalkingRig.Default;
        // Example with the default rig and legs at ±0.3: Sole(0.3) = 0.0313 − 0.0647 = −0.0334 and
        // Sole(−0.3) = 0.0313 − 0.0831 = −0.0519, so the lift is 0.0519.
        return -MathF.Min(Sole(leftLeg), Sole(rightLeg));
    }

    /// <summary>
    /// Builds the transform that moves a figure from a source foot and facing to a target foot and
    /// facing.
    /// </summary>
    public static Matrix4x4 StoryMove(Vector3 sourceFoot, Vector3 sourceForward, Vector3 sourceUp, Vector3 foot, Vector3 forward, Vector3 up)
    {
        static Matrix4x4 Basis(Vector3 f, Vector3 u)
        {
            // Makes up perpendicular to forward before building the frame.
            f = Vector3.Normalize(f); u = Vector3.Normalize(u - f * Vector3.Dot(u, f));
            var side = Vector3.Normalize(Vector3.Cross(u, f));
            // The rows are side, up and forward, so local X, Y and Z map onto them in row-vector
            // form.
            return new(side.X, side.Y, side.Z, 0, u.X, u.Y, u.Z, 0, f.X, f.Y, f.Z, 0, 0, 0, 0, 1);
        }
        // A near-zero forward falls back to the source forward, and a near-zero up falls back to
        // world up.
        if (forward.LengthSquared() < 1e-6f) forward = sourceForward;
        if (up.LengthSquared() < 1e-6f) up = Vector3.UnitY;
        // Applied left to right: move the source foot to the origin, undo the source frame (the
        // transpose inverts an orthonormal basis), apply the target frame, then move to the target
        // foot.
        return Matrix4x4.CreateTranslation(-sourceFoot) * Matrix4x4.Transpose(Basis(sourceForward, sourceUp))
            * Basis(forward, up) * Matrix4x4.CreateTranslation(foot);
    }

    /// <summary>The packed actor's joints: the player's stride for walking, the signed gestures otherwise.</summary>
    public static (float Torso, float LeftArm, float RightArm, float LeftLeg, float RightLeg)
        StoryJoints(TownStoryAction action, float seconds, int figure, bool doll,
            float distance, float speed, FigureWalkingRig rig)
    {
        // A slow swing and a faster twitch shared by the gesture poses below.
        float swing = MathF.Sin(seconds * 2.6f), twitch = MathF.Sin(seconds * 7);
        // Walking actions reuse FigurePose with walking set and no life flags, so the rig's stride
        // applies when speed allows; FigurePose's yaw fills the Torso slot.
        if (action is TownStoryAction.Walk or TownStoryAction.Enter or TownStoryAction.Board)
            return FigurePose(figure, false, seconds, false, true, 0, doll, distance, speed, rig);
        // Fixed gestures per action. Rest takes the arm angles RestArm measured into the rig, and
        // any other action gives a zero pose.
        return action switch
        {
            TownStoryAction.Inspect => (0, 0, .15f * swing, 0, 0),
            TownStoryAction.Ride => (0, .3f + ControlStickTilt * swing, .3f + ControlStickTilt * swing, 0, 0),
            TownStoryAction.Talk => (0, .2f, .9f + .08f * swing, 0, 0),
            TownStoryAction.Dance => (0, .8f, .8f, 0, 0),
            TownStoryAction.Sweep => (.15f * MathF.Sin(seconds * 2), .12f, .22f * MathF.Sin(seconds * 15), 0, 0),
            TownStoryAction.Wave => (0, 0, 2.55f + .25f * twitch, 0, 0),
            TownStoryAction.Water or TownStoryAction.Fish => (0, .3f, 1.1f + .2f * swing, 0, 0),
            TownStoryAction.Wash => (.1f, .1f, .8f + .12f * swing, 0, 0),
            TownStoryAction.Photograph => (0, 1.4f, 1.4f, 0, 0),
            TownStoryAction.Carry => (0, .1f, .8f + .15f * swing, 0, 0),
            TownStoryAction.Repair => (.25f * swing, 1.5f + twitch, 1.5f - twitch, .18f * twitch, -.18f * twitch),
            TownStoryAction.Sit => (0, .25f, .25f, 1.35f, 1.35f),
            TownStoryAction.Rest => (0, rig.RestLeftArm, rig.RestRightArm, 0, 0),
            _ => (0, 0, 0, 0, 0)
        };
    }

    /// <summary>
    /// Distance along a figure's stroll loop at a time, wrapped into the range 0 to 140.
    /// </summary>
    public static float StrollDistance(int figure, Vector2[] corners, double seconds)
    {
        // No corners, no stroll.
        if (corners is null || corners.Length == 0 || !double.IsFinite(seconds)) return 0;
        // The perimeter is cached per corners array, by reference.
        var loop = WalkingLoops.GetValue(corners, static corners => new WalkingLoop(corners));
        if (!double.IsFinite(loop.Perimeter) || loop.Perimeter <= 1e-6) return 0;
        double speed = .75;
        // One cycle is the time to walk the loop at 0.75 per second plus a 3-second pause.
        double cycle = loop.Perimeter / speed + 3;
        // Each figure is offset by 7.31 seconds per index so neighbours don't move in step.
        double time = seconds + figure * 7.31, laps = Math.Floor(time / cycle), phase = time - laps * cycle;
        const double maximum = 140;
        // The figure waits for the first 3 seconds of each cycle, then advances. Example:
        // perimeter 6 gives a cycle of 11; figure 0 at 20 s is in lap 1 at phase 9, so 6 + 4.5 =
        // 10.5. The double modulo keeps negative values in range.
        return (float)(((laps * loop.Perimeter + Math.Clamp((phase - 3) * speed, 0, loop.Perimeter)) % maximum + maximum) % maximum);
    }
    private static readonly ConditionalWeakTable<Vector2[], WalkingLoop> WalkingLoops = new();
    private sealed class WalkingLoop
    {
        public readonly double Perimeter;
        /// <summary>
        /// Corners are taken relative to home: the loop starts at the origin, visits each corner
        /// and closes back at the origin.
        /// </summary>
        public WalkingLoop(Vector2[] corners)
        {
            var previous = Vector2.Zero;
            foreach (var corner in corners) { Perimeter += Distance(previous, corner); previous = corner; }
            Perimeter += Distance(previous, Vector2.Zero);
        }
        private static double Distance(Vector2 a, Vector2 b) { double dx = b.X - a.X, dy = b.Y - a.Y; return Math.Sqrt(dx * dx + dy * dy); }
    }
    /// <summary>The radius a vehicle sweeps: half its footprint with its full height, plus a margin of one.</summary>
    public static float VehicleSweepRadius(World.RealTownVehicle vehicle) =>
        new Vector3(vehicle.Size.X * .5f, vehicle.Size.Y, vehicle.Size.Z * .5f).Length() + 1;

    /// <summary>A spinning rotor: where its hub is, the axle it turns about, and how fast.</summary>
    public readonly record struct VehicleRotor(Vector3 Centre, Vector3 Axis, float Speed);

    /// <summary>
    /// Parts that spin only when they sit on an upright rotor; matched case-insensitively.
    /// </summary>
    private static readonly HashSet<string> RotorAttachments = new(StringComparer.OrdinalIgnoreCase)
    {
        "30383.dat", "14137.dat", "63864.dat", "2412a.dat", "2412b.dat", "3460.dat", "4162.dat",
        "3710.dat", "3069b.dat", "62743.dat", "3023.dat", "32124.dat", "4697b.dat", "43898.dat", "44301.dat", "3623.dat",
        "3024.dat", "30407.dat", "3666.dat", "4150.dat",
    };

    /// <summary>Which local axle a rotor part spins about: 1 for Y, 2 for Z, and -1 for a part that is no rotor.</summary>
    private static int RotorAxle(string name) => name switch
    {
        "2479.dat" or "2421.dat" or "3679.dat" => 1,
        "4617.dat" or "4617b.dat" or "92842.dat" or "30332.dat" => 2,
        _ => -1,
    };

    /// <summary>
    /// Maps instance indices of a flying vehicle to the rotor each one spins with: first rotor
    /// parts by name, then attachments near an upright rotor.
    /// </summary>
    public Dictionary<int, VehicleRotor> VehicleRotors(Model model, World.RealTownVehicle vehicle)
    {
        var result = new Dictionary<int, VehicleRotor>();
        if (!vehicle.Flies) return result;
        // On the helicopter, attachments may sit as far as half its length from a rotor.
        bool helico = model.Id == "7903";
        // Example: for "7903" with Size.Z 14 the radius is max(5.5, 7) = 7.
        float attachStuds = helico ? MathF.Max(5.5f, vehicle.Size.Z * .5f) : 5.5f;
        var rotors = new List<VehicleRotor>();
        foreach (int index in vehicle.Instances)
        {
            // The unsigned cast rejects both negative and too-large indices.
            if ((uint)index >= model.Instances.Length) continue;
            var instance = model.Instances[index];
            string name = Parts[instance.Part].Name;
            int axleIndex = RotorAxle(name);
            if (axleIndex < 0) continue;
            // A 3679 hub only spins on kind 3, and only high up on the body.
            if (name == "3679.dat")
            {
                // On any other kind, or low on the body, a 3679 is left out.
                if (vehicle.Kind != 3) continue;
                if (instance.Transform.Translation.Y < vehicle.Centre.Y + vehicle.Size.Y * .65f) continue;
            }
            // RotorAxle's 1 selects the part's local Y and 2 its local Z, carried into world
            // space.
            var axis = Vector3.Normalize(Vector3.TransformNormal(axleIndex == 1 ? Vector3.UnitY : Vector3.UnitZ, instance.Transform));
            // Near-upright axles on kind 3 are turned to point up, so rotors read two ways spin alike.
            bool wind = vehicle.Kind == 3 && MathF.Abs(axis.Y) > .65f;
            if (wind && axis.Y < 0) axis = -axis;
            // Speeds: 26 for upright kind-3 rotors, 43 for other kind-3 rotors, 38 for every other
            // kind.
            var rotor = new VehicleRotor(instance.Transform.Translation, axis, wind ? 26f : vehicle.Kind == 3 ? 43f : 38f);
            result[index] = rotor;
            if (wind) rotors.Add(rotor);
        }
        // Attachments that carry no rotor name are matched to the nearest spinning rotor they sit on.
        if (result.Count != 0 || helico)
            foreach (int index in vehicle.Instances)
            {
                if (result.ContainsKey(index) || (uint)index >= model.Instances.Length) continue;
                var instance = model.Instances[index];
                // On the 7903, instances 200 to 229 spin with the rotor too.
                bool topRotor = helico && index >= 200 && index <= 229;
                // An instance must have a listed attachment name or fall in the 7903 range to be
                // considered.
                if (!RotorAttachments.Contains(Parts[instance.Part].Name) && !topRotor) continue;
                float chosen = float.PositiveInfinity;
                VehicleRotor choice = default;
                foreach (var rotor in rotors)
                {
                    var delta = instance.Transform.Translation - rotor.Centre;
                    float along = Vector3.Dot(delta, rotor.Axis);
                    float across = (delta - rotor.Axis * along).LengthSquared();
                    // The attachment must sit from 0.06 below to 1.4 above the hub along the axle
                    // and within the radius around it; the nearest such rotor wins.
                    if (along >= -.06f && along <= 1.4f && across < attachStuds * attachStuds && delta.LengthSquared() < chosen)
                    {
                        chosen = delta.LengthSquared();
                        choice = rotor;
                    }
                }
                // Attachments that no rotor matched get no entry.
                if (float.IsFinite(chosen)) result[index] = choice;
            }
        return result;
    }
}
