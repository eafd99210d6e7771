/*
 * Builds and queries the collision boxes of the town buildings. EnsureRealTownColliders rebuilds,
 * only when _townInstall changes, a flat box list, a hash of 8-unit XZ bins mapping cells to box
 * indices, and a door-to-box index. Each query first calls NearRealTown, which triggers that
 * rebuild and rejects points far from any bin. Overlap and support queries then narrow candidates
 * through TownCandidates and run their own bounds test, skipping boxes that Passable accepts.
 * Doors are keyed as building * 1024 + slot, and toggling a door flips all its leaves in
 * _openTownDoors and bumps RealTownDoorRevision.
 */
using System.Numerics;
using System.Text.Json;
namespace ValteTor.Core;
public sealed partial class World : IBlockSink
{
    private void EnsureRealTownColliders()
    {
        // The cache stays valid only while _townBuiltFor matches _townInstall, so bumping
        // _townInstall is what forces a rebuild.
        if (_townBoxes != null && _townBuiltFor == _townInstall) return;
        _townBuiltFor = _townInstall;
        _townBoxes = new();
        _townBins = new();
        _townDoorBoxes = new();
        _townOrigins = [];
        _townStaticBoxCount = 0;
        // Placed-set bookkeeping is reset here so that AppendPlacedTownSetBoxes at the end starts
        // from empty lists.
        _placedTownBins.Clear(); _placedTownRanges.Clear(); _townDeadBoxes = 0;
        // This early return leaves empty but non-null structures with _townBuiltFor already set,
        // so the check above will not retry until _townInstall changes again.
        if (PartWorld is null || (PartsLayoutVersion < 9 && !CustomLandscape) || RealTownModelBoxes is null) return;
        // With a custom landscape the plan is empty, so only the placed sets appended at the end
        // contribute boxes.
        BrickRealTownPlan.Building[] plan = CustomLandscape ? [] : BrickRealTownPlan.Buildings;
        _townOrigins = new Vector3[plan.Length];
        _townBoxes.Begin(plan, _townOrigins, RealTownModelBoxes);
        var doorMatches = new Dictionary<int, int>();
        for (int b = 0; b < plan.Length; b++)
        {
            var origin = BrickRealTownPlan.WorldPosition(plan[b]);
            _townOrigins[b] = origin;
            _townBoxes.StartBuilding(b); _townBoxes.EndBuilding(b);
            // A building whose model has no box list keeps its origin but adds no boxes.
            if (!RealTownModelBoxes.TryGetValue(plan[b].Model, out var boxes)) continue;
            var owners = TownBoxOwners(plan[b].Model, boxes.Length);
            // doorMatches is shared across buildings and is filled for this building before
            // TownBoxOf reads it for each of its boxes.
            DoorOfTownBox(plan[b].Model, b, doorMatches);
            for (int k = 0; k < boxes.Length; k++)
            {
                // Boxes that TownBoxOf rejects reserve no index, so the box indices are dense over
                // accepted boxes only.
                if (!TownBoxOf(plan[b].Model, plan[b].QuarterTurns, b, origin, boxes, owners, doorMatches, k, out var box)) continue;
                int index = _townBoxes.Reserve(b, k);
                if (box.Door >= 0)
                {
                    // The door index is created lazily, so it maps each door only to boxes that
                    // actually exist.
                    if (!_townDoorBoxes.TryGetValue(box.Door, out var indices)) _townDoorBoxes[box.Door] = indices = new();
                    indices.Add(index);
                }
                // Each box goes into every 8x8 XZ cell its footprint touches. A box spanning X 6
                // to 17 lands in X bins 0, 1 and 2. Floor rather than a cast keeps negative
                // coordinates correct: -0.5 falls in bin -1, not 0.
                for (int bx = (int)MathF.Floor(box.Min.X / 8f); bx <= (int)MathF.Floor(box.Max.X / 8f); bx++)
                    for (int bz = (int)MathF.Floor(box.Min.Z / 8f); bz <= (int)MathF.Floor(box.Max.Z / 8f); bz++)
                    {
                        // The key puts bx in the high 32 bits and bz in the low 32 bits. The
                        // (uint) cast stops a negative bz from sign-extending into bx's half; for
                        // example bx 1 and bz -1 give 0x1_FFFFFFFF.
                        long key = (long)bx << 32 ^ (uint)bz;
                        if (!_townBins.TryGetValue(key, out var indices)) _townBins[key] = indices = new List<int>();
                        indices.Add(index);
                    }
            }
            _townBoxes.EndBuilding(b);
        }
        _townBoxes.Seal();
        // _townStaticBoxCount records where the plan-derived boxes end before
        // AppendPlacedTownSetBoxes adds more after them.
        _townStaticBoxCount = _townBoxes.Count;
        AppendPlacedTownSetBoxes();
    }
    public bool OverlapsRealTown(Vector3 min, Vector3 max)
        => OverlapsRealTownExceptSupport(min, max, -1, float.NegativeInfinity);
    internal bool OverlapsRealTownExceptSupport(Vector3 min, Vector3 max, int supportBuilding, float supportTop)
    {
        // Traffic and the moved crane are tested before NearRealTown, so they block even where no
        // town bin exists.
        if (OverlapsRealTownTraffic(min, max) || OverlapsMovedCrane(min, max)) return true;
        if (!NearRealTown(min, max)) return false;
        if (OverlapsRealTownLifts(min, max, null)) return true;
        foreach (int candidate in TownCandidates(min, max))
        {
            var box = _townBoxes[candidate];
            // Boxes of the supporting building at or below its support top are skipped, so a body
            // resting on a floor does not collide with that floor. Higher walls of the same
            // building still count.
            if (box.Building == supportBuilding && box.Max.Y <= supportTop) continue;
            // The comparisons are strict, so boxes that only share a face do not overlap.
            if (min.X < box.Max.X && max.X > box.Min.X && min.Y < box.Max.Y && max.Y > box.Min.Y && min.Z < box.Max.Z
            && max.Z > box.Min.Z && !Passable(in box)) return true;
        }
        return false;
    }
    internal int[] TownBuildingsTouching(Vector3 min, Vector3 max, int except)
    {
        if (!NearRealTown(min, max)) return [];
        var hit = new HashSet<int>();
        foreach (int candidate in TownCandidates(min, max))
        {
            var box = _townBoxes[candidate];
            // Negative building ids are left out as well as the excluded building, so only real
            // buildings are reported, each once through the set.
            if (box.Building == except || box.Building < 0) continue;
            if (min.X < box.Max.X && max.X > box.Min.X && min.Y < box.Max.Y && max.Y > box.Min.Y && min.Z < box.Max.Z
                && max.Z > box.Min.Z && !Passable(in box)) hit.Add(box.Building);
        }
        return hit.Count == 0 ? [] : [.. hit];
    }
    internal bool OverlapsRealTownIgnoring(Vector3 min, Vector3 max, int[] ignore)
    {
        if (OverlapsRealTownTraffic(min, max) || OverlapsMovedCrane(min, max)) return true;
        if (!NearRealTown(min, max)) return false;
        // Lifts receive the same ignore list, so ignored buildings' lifts are skipped too.
        if (OverlapsRealTownLifts(min, max, ignore)) return true;
        foreach (int candidate in TownCandidates(min, max))
        {
            var box = _townBoxes[candidate];
            // Array.IndexOf is a linear search, which suits the short ignore lists used here.
            if (Array.IndexOf(ignore, box.Building) >= 0) continue;
            if (min.X < box.Max.X && max.X > box.Min.X && min.Y < box.Max.Y && max.Y > box.Min.Y && min.Z < box.Max.Z && max.Z > box.Min.Z && !Passable(in box)) return true;
        }
        return false;
    }
    public float? RealTownSupportHeight(Vector2 min, Vector2 max, float maximumY, float minimumY)
    {
        var bounds0 = new Vector3(min.X, minimumY, min.Y);
        var bounds1 = new Vector3(max.X, maximumY, max.Y);
        // Traffic support is computed before the proximity check, so it is returned even away from
        // the town.
        float? best = RealTownTrafficSupport(min, max, maximumY, minimumY);
        if (!NearRealTown(bounds0, bounds1)) return best;
        // The lift pass runs only when lifts exist and can only raise the best height so far.
        if (_lifts.Count > 0) best = RealTownLiftSupport(min, max, maximumY, minimumY, best);
        return RealTownBoxSupportHeight(min, max, maximumY, minimumY, best);
    }
    // The town half of RealTownSupportHeight, without the lift platforms or
    // crane traffic.
    internal float? RealTownStaticSupportHeight(Vector2 min, Vector2 max, float maximumY, float minimumY)
    {
        var bounds0 = new Vector3(min.X, minimumY, min.Y);
        var bounds1 = new Vector3(max.X, maximumY, max.Y);
        if (!NearRealTown(bounds0, bounds1)) return null;
        return RealTownBoxSupportHeight(min, max, maximumY, minimumY, null);
    }
    private float? RealTownBoxSupportHeight(Vector2 min, Vector2 max, float maximumY, float minimumY, float? best)
    {
        var bounds0 = new Vector3(min.X, minimumY, min.Y);
        var bounds1 = new Vector3(max.X, maximumY, max.Y);
        foreach (int candidate in TownCandidates(bounds0, bounds1))
        {
            var box = _townBoxes[candidate];
            // The query's Vector2 Y is world Z, so it is compared against the box's Z extent.
            if (min.X >= box.Max.X || max.X <= box.Min.X || min.Y >= box.Max.Z || max.Y <= box.Min.Z) continue;
            // Keeps the highest top within [minimumY, maximumY + 0.0001]. The epsilon lets a top
            // sitting exactly at maximumY survive float error. For example, with best 3 and
            // maximumY 5, tops of 2.5 and 4 give 4.
            float top = box.Max.Y; if (top > maximumY + 0.0001f || top < minimumY || best is { } current && top <= current) continue;
            if (Passable(in box)) continue;
            best = top;
        }
        return best;
    }
    private bool NearRealTown(Vector3 min, Vector3 max)
    {
        if (RealTownModelBoxes is null || PartWorld is null) return false;
        EnsureRealTownColliders();
        if (_townBoxes.Count == 0) return false;
        const float b = 1;
        // The footprint is padded by one unit on each side before binning. For example, min.X 15.5
        // checks from bin floor(14.5 / 8) = 1 rather than 1 only by chance.
        int minimumX = (int)MathF.Floor((min.X - b) / 8f), maximumX = (int)MathF.Floor((max.X + b) / 8f), minimumZ = (int)MathF.Floor((min.Z - b) / 8f), maximumZ = (int)MathF.Floor((max.Z + b) / 8f);
        for (int x = minimumX; x <= maximumX; x++)
            for (int z = minimumZ; z <= maximumZ; z++)
                if (_townBins.ContainsKey((long)x << 32 ^ (uint)z)) return true;
        return false;
    }
    // Box indices whose bins overlap the query's footprint; the per-box bound
    // test stays the callers' own.
    private TownCandidateSet TownCandidates(Vector3 min, Vector3 max)
    {
        int minimumX = (int)MathF.Floor(min.X / 8f), maximumX = (int)MathF.Floor(max.X / 8f);
        int minimumZ = (int)MathF.Floor(min.Z / 8f), maximumZ = (int)MathF.Floor(max.Z / 8f);
        // When the query fits inside one bin, that bin's list is returned without deduplication,
        // since a single bin holds each index once.
        if (minimumX == maximumX && minimumZ == maximumZ)
            // One bin: hand its list back directly (read-only).
            return new(_townBins.TryGetValue((long)minimumX << 32 ^ (uint)minimumZ, out var single) ? single : null, false);
        // Several bins: dedupe across them into a reusable list with the
        // [ThreadStatic] seen-bits.
        var lists = _townCandidateLists ??= new();
        // A recycled list is reused when one is available, so repeated multi-bin queries avoid
        // allocation.
        var candidates = lists.Count > 0 ? lists.Pop() : [];
        // One bit per box, 32 boxes per int word, plus one spare word. For example, 70 boxes need
        // 2 + 1 = 3 words.
        int words = (_townBoxes.Count >> 5) + 1;
        var seen = _townSeen;
        // The buffer at least doubles when it grows, which limits reallocations as the box count
        // rises.
        if (seen is null || seen.Length < words) seen = _townSeen = new int[Math.Max(words, seen != null ? seen.Length * 2 : 0)];
        for (int x = minimumX; x <= maximumX; x++)
            for (int z = minimumZ; z <= maximumZ; z++)
                if (_townBins.TryGetValue((long)x << 32 ^ (uint)z, out var indices))
                    for (int i = 0; i < indices.Count; i++)
                    {
                        // C# masks an int shift count to its low five bits, so 1 << index selects
                        // the bit within its word. For example, index 37 is word 1, bit 5.
                        int index = indices[i], bit = 1 << index;
                        if ((seen[index >> 5] & bit) != 0) continue;
                        seen[index >> 5] |= bit;
                        candidates.Add(index);
                    }
        // The seen words held only this call's bits; clear exactly the touched
        // words back to zero before handing the buffer out for reuse.
        for (int i = 0; i < candidates.Count; i++) seen[candidates[i] >> 5] = 0;
        return new(candidates, true);
    }
    public bool TryFindRealTownDoor(Vector3 feet, float reach, out int key, out bool open)
        => TryFindRealTownDoor(feet, reach, out key, out open, out _);
    public bool TryFindRealTownDoor(Vector3 feet, float reach, out int key, out bool open, out float distance)
    {
        // Outputs are set before any return, so a false result still reports key -1, closed and
        // infinite distance.
        key = -1; open = false; distance = float.PositiveInfinity; var doors = RealTownModelDoors;
        if (doors is null || PartWorld is null || PartsLayoutVersion < 9 && !CustomLandscape) return false;
        if (!NearRealTown(feet - new Vector3(reach), feet + new Vector3(reach))) return false;
        // best starts at reach, so only doors strictly closer than reach can win.
        BrickRealTownPlan.Building[] plan = CustomLandscape ? [] : BrickRealTownPlan.Buildings; float best = reach;
        var extents = _doorExtentOf;
        if (extents is null || _doorExtentPlan is not BrickRealTownPlan.Building[] cachedPlan || cachedPlan != plan || _doorExtentInstall != _townInstall)
        {
            extents = new float[plan.Length];
            // Models without a door extent fall back to 12 as their search radius; the
            // table is cached per plan and install.
            for (int i = 0; i < plan.Length; i++) extents[i] = _doorExtents.TryGetValue(plan[i].Model, out float radius) ? radius : 12f;
            _doorExtentOf = extents; _doorExtentPlan = plan; _doorExtentInstall = _townInstall;
        }
        // Below layout version 9 the plan loop does not run at all, leaving only placed doors as
        // candidates.
        for (int b = 0; PartsLayoutVersion >= 9 && b < plan.Length; b++)
        {
            var origin = BrickRealTownPlan.WorldPosition(plan[b]); float extent = extents[b];
            // This is a cheap per-axis reject: the building is skipped when the feet lie farther
            // than extent + reach from its origin on X or Z.
            if (MathF.Abs(feet.X - origin.X) > extent + reach || MathF.Abs(feet.Z - origin.Z) > extent + reach || !doors.TryGetValue(plan[b].Model, out var buildingDoors)) continue;
            // The feet are rotated into the model's frame by the inverse turn count, (4 - q) & 3.
            // One turn is undone by three, and zero stays zero because 4 & 3 is 0.
            var local = BrickPartPlacement.Rotate(feet - origin, (4 - plan[b].QuarterTurns) & 3);
            for (int d = 0; d < buildingDoors.Length && d < 1024; d++)
            {
                // A door is reachable only while the feet sit between 1.8 below its bottom and 0.5
                // below its top.
                var door = buildingDoors[d]; if (local.Y < door.Min.Y - 1.8f || local.Y > door.Max.Y - .5f) continue;
                // This is the horizontal distance from the feet to the door rectangle, and zero
                // when inside it. For example, local X 5 against a door spanning X 2 to 4 gives dx
                // 1.
                float dx = MathF.Max(MathF.Max(door.Min.X - local.X, 0), local.X - door.Max.X), dz = MathF.Max(MathF.Max(door.Min.Z - local.Z, 0), local.Z - door.Max.Z), dist = MathF.Sqrt(dx * dx + dz * dz);
                // The key packs the building and slot, so building 3, door 2 gives 3074. The d <
                // 1024 cap keeps the slot decodable.
                if (dist >= best) continue; best = dist; key = b * 1024 + d;
            }
        }
        // Placed doors compete against the same best distance and key, so the nearest door of
        // either kind wins.
        FindPlacedTownDoor(feet, ref best, ref key);
        if (key < 0) return false; open = _openTownDoors.Contains(key); distance = best; return true;
    }
    public bool TryRealTownDoorCentre(int key, out Vector3 centre)
    {
        bool found = TryRealTownDoorBox(key, out var min, out var max);
        centre = (min + max) * 0.5f;
        return found;
    }
    public bool TryRealTownDoorBox(int key, out Vector3 min, out Vector3 max)
    {
        min = max = default;
        // Integer division and remainder undo the packing, so 3074 gives index 3 and slot 2.
        int index = key / 1024, slot = key % 1024;
        var plan = BrickRealTownPlan.Buildings;
        // Placed-set buildings are checked first, because their indices are not positions in the
        // plan.
        if (IsPlacedTownSetBuilding(index)) return TryPlacedTownDoorBox(key, out min, out max);
        if (index < 0 || index >= plan.Length || RealTownModelDoors is null
            || !RealTownModelDoors.TryGetValue(plan[index].Model, out var doors) || slot >= doors.Length) return false;
        var original = doors[slot];
        var min0 = BrickPartPlacement.Rotate(original.Min, plan[index].QuarterTurns); var max0 = BrickPartPlacement.Rotate(original.Max, plan[index].QuarterTurns);
        var origin = BrickRealTownPlan.WorldPosition(plan[index]);
        // Rotation can swap which corner is smaller on an axis, so the corners are rebuilt with
        // Min and Max before the origin is added.
        min = Vector3.Min(min0, max0) + origin; max = Vector3.Max(min0, max0) + origin;
        return true;
    }
    public bool ToggleRealTownDoor(int key, Vector3 occupiedMin, Vector3 occupiedMax)
    {
        if (key < 0) return false;
        // All leaves sharing this key are toggled together, so a multi-leaf door opens and closes
        // as one.
        int[] indices = TownDoorLeavesAt(key);
        if (indices.Length == 0) return false;
        // The open state is read from the key itself. Closing is refused while the occupied bounds
        // intersect any leaf's boxes, while opening is never refused.
        if (_openTownDoors.Contains(key))
        {
            if (IsRealTownDoorBlocked(key, occupiedMin, occupiedMax)) return false;
            foreach (int index in indices) _openTownDoors.Remove(index);
        }
        else foreach (int index in indices) _openTownDoors.Add(index);
        // The revision counter changes only on a successful toggle.
        RealTownDoorRevision++;
        return true;
    }
    public bool IsRealTownDoorBlocked(int key, Vector3 occupiedMin, Vector3 occupiedMax)
    {
        if (key < 0) return false;
        int[] indices = TownDoorLeavesAt(key);
        EnsureRealTownColliders();
        foreach (int door in indices)
        {
            // The door's boxes are tested directly without Passable, so the boxes of an open door
            // still count as blocking a close.
            if (!_townDoorBoxes.TryGetValue(door, out var boxes)) continue;
            foreach (int index in boxes)
            {
                var box = _townBoxes[index];
                if (occupiedMin.X < box.Max.X && occupiedMax.X > box.Min.X && occupiedMin.Y < box.Max.Y && occupiedMax.Y > box.Min.Y
                    && occupiedMin.Z < box.Max.Z && occupiedMax.Z > box.Min.Z) return true;
            }
        }
        return false;
    }
    public static int[] RealTownDoorLeaves(int key)
    {
        int index = key / 1024, slot = key % 1024;
        var plan = BrickRealTownPlan.Buildings;
        if (index < 0 || index >= plan.Length || RealTownModelDoors is null
            || !RealTownModelDoors.TryGetValue(plan[index].Model, out var doors) || slot >= doors.Length) return [key];
        return DoorLeaves(index, slot, doors);
    }
    // Every real-town box within `radius` of `point`.
    public List<(Vector3 Min, Vector3 Max)> RealTownBoxesNear(Vector3 point, float radius)
    {
        EnsureRealTownColliders();
        var boxes = new List<(Vector3, Vector3)>();
        // Every box is scanned without the bins. The radius widens each axis on its own, so this
        // is a per-axis box distance, not a Euclidean one.
        foreach (var box in _townBoxes)
            if (point.X >= box.Min.X - radius && point.X <= box.Max.X + radius
                && point.Y >= box.Min.Y - radius && point.Y <= box.Max.Y + radius
                && point.Z >= box.Min.Z - radius && point.Z <= box.Max.Z + radius) boxes.Add((box.Min, box.Max));
        return boxes;
    }
    // Sweeps against the real-town boxes alone, starting from no hit.
    public PlanetSweepHit DebugSweepRealTown(PlanetaryLegacyTerrain legacy, PlanetVector start, PlanetVector end, double radius) => SweepRealTown(legacy, start, end, radius, default);
    private PlanetSweepHit SweepRealTown(PlanetaryLegacyTerrain legacy, PlanetVector start, PlanetVector end, double radius, PlanetSweepHit best)
    {
        EnsureRealTownColliders();
        if (_townBoxes.Count == 0) return best;
        // A transit whose start cannot be projected onto the legacy geometry
        // cannot be queried — bail out cleanly.
        if (!legacy.TryToOriginal(start, out var startPoint, out var startBody) || startBody is not SpaceBody.Earth) return best;
        // The end is rebuilt in the start's local frame from the direction of the displacement.
        var endPoint = startPoint + legacy.ToLocalDirection(startPoint, end - start).ToVector3();
        float pad = (float)radius + .5f;
        if (!NearRealTown(Vector3.Min(startPoint, endPoint) - new Vector3(pad), Vector3.Max(startPoint, endPoint) + new Vector3(pad))) return best;
        var delta = (end - start).ToVector3(); var radii = new Vector3((float)radius);
        // Search starts at the incoming hit's fraction, or 1 with no hit, so only strictly earlier
        // or equal hits replace it.
        double bestFraction = best.Hit ? best.Fraction : 1.0; var bestHit = best;
        // Swept radius-expanded bounds of the transit's local points.
        var seenBins = _sweepSeen ??= [];
        // The dedupe set is reused between calls and cleared here, so boxes seen in an earlier
        // sweep are not skipped.
        seenBins.Clear();
        int minX = (int)MathF.Floor((MathF.Min(startPoint.X, endPoint.X) - pad) / 8f), maxX = (int)MathF.Floor((MathF.Max(startPoint.X, endPoint.X) + pad) / 8f);
        int minZ = (int)MathF.Floor((MathF.Min(startPoint.Z, endPoint.Z) - pad) / 8f), maxZ = (int)MathF.Floor((MathF.Max(startPoint.Z, endPoint.Z) + pad) / 8f);
        // The frame of the last building is cached, so it is recomputed only when consecutive
        // candidates change building.
        int origin = -1;
        PlanetVector globalOrigin = default;
        Quaternion originOrientation = Quaternion.Identity, inverse = Quaternion.Identity;
        Vector3 localStart = default, localEnd = default;
        // Walk every bin the swept region touches, dedupe boxes across bins, and
        // test each survivor in its own building's frame.
        for (int x = minX; x <= maxX; x++)
            for (int z = minZ; z <= maxZ; z++)
                if (_townBins.TryGetValue((long)x << 32 ^ (uint)z, out var bin))
                    foreach (int candidate in bin)
                    {
                        if (!seenBins.Add(candidate)) continue;
                        var box = _townBoxes[candidate];
                        if (Passable(in box)) continue;
                        if (box.Building != origin)
                        {
                            origin = box.Building;
                            var buildingOrigin = TownOrigin(box.Building);
                            globalOrigin = legacy.ToGlobal(startBody, buildingOrigin);
                            originOrientation = legacy.Orientation(buildingOrigin);
                            inverse = Quaternion.Inverse(originOrientation);
                            localStart = Vector3.Transform((start - globalOrigin).ToVector3(), inverse);
                            // localEnd holds the rotated displacement rather than an end point, so
                            // DeviceRayBox's enter value is a fraction of the move.
                            localEnd = Vector3.Transform(delta, inverse);
                        }
                        var buildingOriginNow = TownOrigin(box.Building);
                        // Each box is taken relative to its building origin and grown by the
                        // radius on every axis, so the moving body is tested as a point.
                        if (!DeviceRayBox(localStart, localEnd, box.Min - buildingOriginNow - radii, box.Max - buildingOriginNow + radii, out float enter, out var normal)) continue;
                        if (enter < 0 || enter > bestFraction) continue;
                        // A near-zero normal, such as when starting inside a box, falls back to
                        // the reverse of the motion, or to up when there is no motion.
                        if (normal.LengthSquared() < .5f) normal = localEnd.LengthSquared() > 1e-12f ? -Vector3.Normalize(localEnd) : Vector3.UnitY;
                        bestFraction = enter;
                        // The hit point is interpolated in global coordinates, and the normal is
                        // rotated back out of the building frame.
                        bestHit = new(true, SpaceBody.Earth, start + (end - start) * enter, PlanetVector.From(Vector3.Transform(normal, originOrientation)), enter);
                    }
        return bestHit;
    }
    // --- Disney ride destinations -------------------------------------------
    private static RealTownRideWords? DisneyRideWords(string model) => model switch
    {
        "disney-tram" => new RealTownRideWords("🚋", "Paardentram", "In het paardentram! Klingeling, door Main Street met de parade", "tram"),
        "disney-draaimolen" => new RealTownRideWords("🎠", "Draaimolen", "Op een paard! De draaimolen gaat draaien", "paard"),
        "disney-theekopjes" => new RealTownRideWords("☕", "Theekopjes", "In het theekopje! Draaien maar", "kopje"),
        "disney-olifanten" => new RealTownRideWords("🐘", "Vliegende olifanten", "Op de olifant! Fladder, fladder, omhoog", "olifant"),
        "disney-orbiter" => new RealTownRideWords("🚀", "Raketten", "In de raket! Hoger en hoger rond de planeten", "raket"),
        "disney-piratenschip" => new RealTownRideWords("🏴‍☠️", "Piratenschip", "Op het piratenschip! Hou je vast", "schip"),
        "disney-jungle" => new RealTownRideWords("🛶", "Jungleboot", "In de jungleboot! Pas op voor de krokodil", "boot"),
        "disney-stoomboot" => new RealTownRideWords("🚢", "Stoomboot", "Op de raderstoomboot! Tuut tuut, rond het eiland", "stoomboot"),
        "disney-monorail" => new RealTownRideWords("🚝", "Monorail", "In de monorail! Zoef, boven het park", "monorail"),
        "disney-mijntrein" => new RealTownRideWords("⛏️", "Mijntrein", "In de mijntrein! Door de berg", "mijntrein"),
        "disney-ruimteberg" => new RealTownRideWords("🚀", "Ruimteberg", "In de raket! Door het donker langs de sterren", "raket"),
        "disney-spoorlijn" => new RealTownRideWords("🚂", "Parktrein", "In de parktrein! Tuut tuut, langs het hele park", "trein"),
        "disney-sprookjesreis" => new RealTownRideWords("🌍", "Sprookjesreis", "In het bootje! Langs de poppen van over de hele wereld", "boot"),
        "disney-kasteelboot" => new RealTownRideWords("🦢", "Zwanenboot", "In de zwanenboot! Naar het kasteel", "zwaan"),
        _ => null
    };
    // History residents, keyed by building model and slot.
    private static IReadOnlyDictionary<(string Model, int Slot), DisneyHistoryResident> BuildHistoryResidentData()
    {
        // Both resident sets are gathered into one dictionary keyed by model and slot, then
        // exposed read-only.
        var data = new Dictionary<(string, int), DisneyHistoryResident>();
        AddDisneyHistoryResidents(data);
        AddHarryPotterExpansionResidents(data);
        return data;
    }
}
