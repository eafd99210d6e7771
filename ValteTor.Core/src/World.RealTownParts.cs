using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// The real town's installed collider boxes and doors, its removed, driven and opened parts, and
/// the ray and box queries over them.
/// </summary>
public sealed partial class World : IBlockSink
{
    /// <summary>The most town boxes kept in memory at once; pages past it are evicted and rebuilt on use.</summary>
    private const long MaximumTownBoxesInMemory = 4L << 20;

    /// <summary>Collider boxes of every installed town model, in the model's own frame.</summary>
    public static IReadOnlyDictionary<string, (Vector3 Min, Vector3 Max)[]>? RealTownModelBoxes { get; private set; }
    /// <summary>For each model, the part instance every box belongs to, parallel to its boxes.</summary>
    public static IReadOnlyDictionary<string, int[]>? RealTownModelBoxOwners { get; private set; }
    /// <summary>The hinged doors of every installed town model.</summary>
    public static IReadOnlyDictionary<string, RealTownDoor[]>? RealTownModelDoors { get; private set; }

    /// <summary>Counts every change to which town parts are removed, driven away or riding.</summary>
    public int RealTownPartRevision { get; private set; }
    /// <summary>Counts every door that opens or closes.</summary>
    public int RealTownDoorRevision { get; private set; }

    /// <summary>Size in bytes of the collider file last installed from a stream; -1 when none was.</summary>
    public static long RealTownColliderBytes { get; private set; } = -1;

    /// <summary>Whether a collider file of this size is within the bound the browser accepts.</summary>
    public static bool RealTownColliderSizeAccepted(long bytes) => bytes >= 0 && bytes <= MaximumRealTownColliderBytes;

    /// <summary>Reads a whole collider file (FTC1, FTC2 or FTC3) and installs its boxes, owners and doors.</summary>
    public static void InstallRealTownColliders(Stream stream)
    {
        long size = stream.CanSeek ? stream.Length - stream.Position : -1;
        using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        var pieces = new RealTownColliderPieces(reader);
        pieces.Read(reader, pieces.ModelCount);
        InstallRealTownColliders(pieces);
        RealTownColliderBytes = size;
    }

    public static void InstallRealTownColliders(RealTownColliderPieces pieces)
    {
        if (!pieces.Complete) throw new InvalidDataException("The collider file is not read to its end.");
        RealTownModelBoxOwners = pieces.Owners;
        RealTownModelDoors = pieces.Doors;
        RealTownModelBoxes = pieces.Boxes;
        // How far each model's doors reach from its origin on x or z, the radius the door search
        // looks within.
        _doorExtents = pieces.Doors.ToDictionary(p => p.Key, p => p.Value.Aggregate(0f, (reach, d) =>
            MathF.Max(reach, MathF.Max(MathF.Max(MathF.Abs(d.Min.X), MathF.Abs(d.Max.X)), MathF.Max(MathF.Abs(d.Min.Z), MathF.Abs(d.Max.Z))))), StringComparer.Ordinal);
        // Bumping the install counter makes every world rebuild its town boxes on next use.
        _townInstall++;
    }

    /// <summary>Every open door key, building times 1024 plus door slot.</summary>
    public IEnumerable<int> OpenRealTownDoors => _openTownDoors;

    public bool IsRealTownDoorOpen(int building, int door) => _openTownDoors.Contains(building * 1024 + door);

    /// <summary>Toggles a door leaf when nothing stands in the way of closing it.</summary>
    public bool ToggleRealTownDoor(int key) => ToggleRealTownDoor(key, Vector3.Zero, Vector3.Zero);

    public static long TownPartKey(int building, int instance) => ((long)building << 24) | (uint)instance;

    /// <summary>Whether a part of a town building has been taken out of it.</summary>
    public bool IsRealTownPartRemoved(int building, int instance) => _removedTownParts.Contains(TownPartKey(building, instance));

    /// <summary>
    /// A box a walker or a ray goes through: a dead box, a leaf of an open door, or a part that is
    /// removed, driven away or riding a ride.
    /// </summary>
    private bool Passable(in TownBox box)
    {
        if (box.Building < 0) return true;
        if (box.Door >= 0 && _openTownDoors.Contains(box.Door)) return true;
        if (box.Instance < 0) return false;
        long key = TownPartKey(box.Building, box.Instance);
        return _removedTownParts.Contains(key) || _drivenTownParts.Contains(key) || _rideTownParts.Contains(key);
    }

    /// <summary>The part instance owning each of a model's boxes, when the owners match its box count.</summary>
    private static int[]? TownBoxOwners(string model, int count) =>
        RealTownModelBoxOwners is not null && RealTownModelBoxOwners.TryGetValue(model, out var owners) && owners.Length == count
            ? owners : null;

    /// <summary>Maps each box of a model that swings with a door to that door's key.</summary>
    private static void DoorOfTownBox(string model, int building, Dictionary<int, int> doors)
    {
        doors.Clear();
        if (RealTownModelDoors is null || !RealTownModelDoors.TryGetValue(model, out var hinges)) return;
        for (int slot = 0; slot < hinges.Length && slot < 1024; slot++)
            foreach (int box in hinges[slot].Boxes)
                doors.TryAdd(box, building * 1024 + slot);
    }

    /// <summary>
    /// One model box turned by the building's quarter turns and moved to its origin, with its door
    /// and owning part; false for a box without volume or with a value that is not finite.
    /// </summary>
    private static bool TownBoxOf(string model, int quarterTurns, int building, Vector3 origin,
        (Vector3 Min, Vector3 Max)[] boxes, int[]? owners, Dictionary<int, int> doors, int index, out TownBox box)
    {
        box = default;
        var (min, max) = boxes[index];
        if (!float.IsFinite(min.X + min.Y + min.Z + max.X + max.Y + max.Z) ||
            max.X <= min.X || max.Y <= min.Y || max.Z <= min.Z) return false;
        Vector3 a = BrickPartPlacement.Rotate(min, quarterTurns), b = BrickPartPlacement.Rotate(max, quarterTurns);
        box = new TownBox(building, Vector3.Min(a, b) + origin, Vector3.Max(a, b) + origin,
            doors.TryGetValue(index, out int door) ? door : -1, owners is null ? -1 : owners[index]);
        return true;
    }

    public RealTownRayHit RaycastRealTown(Vector3 origin, Vector3 direction, float length,
        int ignoreBuilding = -1, int[]? ignored = null, bool wholeBuilding = false) =>
        RaycastRealTownBoxes(origin, direction, length, ignoreBuilding, ignored, false, wholeBuilding);

    /// <summary>
    /// The nearest solid town box along a ray. One building's parts can be left out, all of them
    /// or only the listed instances; a sight ray also looks through the see-through parts.
    /// </summary>
    private RealTownRayHit RaycastRealTownBoxes(Vector3 origin, Vector3 direction, float length,
        int ignoreBuilding, ReadOnlySpan<int> ignoreInstances, bool sight, bool wholeBuilding)
    {
        var miss = new RealTownRayHit(false, length, origin + direction * length, Vector3.Zero, -1, -1);
        if (RealTownModelBoxes is null || !float.IsFinite(length) || length <= 0f || direction.LengthSquared() < 1e-8f) return miss;
        direction = Vector3.Normalize(direction);
        var end = origin + direction * length;
        Vector3 low = Vector3.Min(origin, end), high = Vector3.Max(origin, end);
        if (!NearRealTown(low, high)) return miss;
        EnsureRealTownColliders();
        var plan = BrickRealTownPlan.Buildings;
        float best = length;
        RealTownRayHit hit = miss;
        foreach (int index in TownCandidates(low, high))
        {
            var box = _townBoxes[index];
            if (Passable(in box)) continue;
            if (box.Building == ignoreBuilding && (wholeBuilding || ignoreInstances.IndexOf(box.Instance) >= 0)) continue;
            if (sight && box.Instance >= 0 && box.Building < plan.Length && RealTownModelSeeThrough is not null &&
                RealTownModelSeeThrough.TryGetValue(plan[box.Building].Model, out var clear) &&
                Array.IndexOf(clear, box.Instance) >= 0) continue;
            if (!RayBox(origin, direction, box.Min, box.Max, out float distance, out Vector3 normal) || distance >= best) continue;
            best = distance;
            hit = new RealTownRayHit(true, distance, origin + direction * distance, normal, box.Building, box.Instance);
        }
        return hit;
    }

    /// <summary>Slab test of a ray against a box; the entry distance and the face it enters.</summary>
    private static bool RayBox(Vector3 origin, Vector3 direction, Vector3 min, Vector3 max, out float distance, out Vector3 normal)
    {
        distance = 0f;
        normal = Vector3.Zero;
        float enter = float.NegativeInfinity, leave = float.PositiveInfinity;
        for (int axis = 0; axis < 3; axis++)
        {
            float o = axis == 0 ? origin.X : axis == 1 ? origin.Y : origin.Z;
            float d = axis == 0 ? direction.X : axis == 1 ? direction.Y : direction.Z;
            float lo = axis == 0 ? min.X : axis == 1 ? min.Y : min.Z;
            float hi = axis == 0 ? max.X : axis == 1 ? max.Y : max.Z;
            if (MathF.Abs(d) < 1e-9f)
            {
                if (o < lo || o > hi) return false;
                continue;
            }
            float t0 = (lo - o) / d, t1 = (hi - o) / d;
            var face = axis == 0 ? Vector3.UnitX : axis == 1 ? Vector3.UnitY : Vector3.UnitZ;
            if (t0 > t1) { (t0, t1) = (t1, t0); }
            if (t0 > enter) { enter = t0; normal = d > 0 ? -face : face; }
            leave = MathF.Min(leave, t1);
            if (enter > leave) return false;
        }
        if (leave < 0f) return false;
        // A ray starting inside a box hits it at once.
        distance = MathF.Max(0f, enter);
        if (enter < 0f) normal = -direction;
        return true;
    }
}
