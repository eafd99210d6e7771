/*
 * Simulates one figure in a World: each Update picks a motion mode (dance, work, follow, wander,
 * hop, fly, climb, dig or swim) and moves Pos, with ground walkers going through pose tests before
 * Pos changes. Geometry comes from one of two sources: voxel blocks through World.Get and IsSolid,
 * or, when World.PartWorld is set, brick parts plus town statics, food and circuit devices; most
 * tests branch on that. The constructor derives scaled-free collision boxes (swept over their
 * animation) and foot boxes once, and RotatedBounds places them at a pose. Part-world body and
 * feet answers are cached under a key of world revisions and pose, and a grounded key lets the
 * per-frame snap skip work. Update wraps UpdateMotion, restores the old pose if the figure left
 * its surface chart, then derives walking phase from distance travelled.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace ValteTor.Core;

public sealed class Entity
{
    /// <summary>
    /// In part-world body tests, raises the lower face of every collision box by this amount,
    /// capped so the box keeps at least 0.1 of height; zero or negative leaves the boxes as they
    /// are.
    /// </summary>
    internal float TerrainClearance;
    /// <summary>
    /// These four fields cache the last PartBodyIsClear answer together with the per-box world
    /// bounds it computed; the bounds array is read again on every call for the uncached
    /// circuit-device test.
    /// </summary>
    private PartPoseKey _partBodyKey;
    private bool _partBodyCached;
    private bool _partBodyClear;
    private (Vector3 Min, Vector3 Max)[]? _partBodyBounds;
    /// <summary>
    /// Filled by PartFootBounds with one flattened world-space footprint per foot box and read by
    /// its callers straight after, so the array always describes the most recent pose passed in.
    /// </summary>
    private (Vector3 Min, Vector3 Max)[]? _partFootBounds;
    /// <summary>
    /// Cache for PartFeetAreSupported; _feetDrop keeps the maxDrop that produced _feetSupported so
    /// a later call with a different drop can decide whether the stored answer still applies.
    /// </summary>
    private FeetKey _feetKey;
    private bool _feetCached;
    private bool _feetSupported;
    private float _feetDrop;
    /// <summary>
    /// Pose recorded by MarkPartGrounded; while the world revisions and Pos/Yaw still match it,
    /// SnapPartGroundedEntity returns without searching for ground again.
    /// </summary>
    private PartPoseKey _groundedKey;
    private bool _groundedKnown;

    /// <summary>
    /// Snapshot of everything whose change invalidates a cached part-world test: the World and
    /// BrickPartWorld instances, their revision counters, three town revision counters, and the
    /// pose. Any difference forces a recomputation.
    /// </summary>
    private readonly record struct PartPoseKey(World World, BrickPartWorld Parts, long PartRevision, long EditRevision,
        int TownGeometry, int TownParts, int TownDoors, Vector3 Position, float Yaw);
    /// <summary>
    /// Same fields as PartPoseKey, but compared with record equality (==) in PartFeetAreSupported
    /// instead of SamePose.
    /// </summary>
    private readonly record struct FeetKey(World World, BrickPartWorld Parts, long PartRevision, long EditRevision,
        int TownGeometry, int TownParts, int TownDoors, Vector3 Position, float Yaw);

    /// <summary>
    /// Compares the world objects by reference and each float with Equals, so a pose holding NaN
    /// still matches an identical NaN pose and the result never depends on equality overrides in
    /// World or BrickPartWorld.
    /// </summary>
    private static bool SamePose(in PartPoseKey a, in PartPoseKey b) => ReferenceEquals(a.World, b.World)
        && ReferenceEquals(a.Parts, b.Parts) && a.PartRevision == b.PartRevision && a.EditRevision == b.EditRevision
        && a.TownGeometry == b.TownGeometry && a.TownParts == b.TownParts && a.TownDoors == b.TownDoors
        && a.Position.X.Equals(b.Position.X) && a.Position.Y.Equals(b.Position.Y) && a.Position.Z.Equals(b.Position.Z)
        && a.Yaw.Equals(b.Yaw);

    /// <summary>
    /// Returns the height of the support under a point. In a part world it probes a 0.02-wide
    /// square from 0.025 above feetY down to maxDrop below (never below 0) and yields 0 when
    /// nothing is found; otherwise it falls back to the integer voxel column surface.
    /// </summary>
    public static float SupportSurfaceNearExact(World world, float x, float z, float feetY, float maxDrop = 8f)
    {
        if (world.PartWorld != null)
        {
            // World.PartSupportHeight takes the upper search limit before the lower one, the
            // reverse of the local PartSupport helper.
            return world.PartSupportHeight(
                new Vector2(x - .01f, z - .01f),
                new Vector2(x + .01f, z + .01f),
                feetY + .025f, MathF.Max(0f, feetY - maxDrop)) ?? 0f;
        }
        return SupportSurfaceNear(world, (int)MathF.Floor(x), (int)MathF.Floor(z), feetY);
    }

    /// <summary>
    /// Strict comparisons: boxes that only share a face do not count as intersecting.
    /// </summary>
    private static bool PartBoundsIntersect(Vector3 min, Vector3 max, Vector3 low, Vector3 high)
        => min.X < high.X && max.X > low.X && min.Y < high.Y && max.Y > low.Y
        && min.Z < high.Z && max.Z > low.Z;

    /// <summary>
    /// Answers whether every rotated collision box is free of collidable parts, food, town statics
    /// and circuit devices at this pose. The expensive part and static scan is cached per
    /// PartPoseKey; only the circuit-device check runs on every call. Requires w.PartWorld to be
    /// non-null.
    /// </summary>
    private bool PartBodyIsClear(World w, Vector3 position, float yaw)
    {
        var key = new PartPoseKey(w, w.PartWorld!, w.PartWorld!.Revision, w.EditRevision,
            World.RealTownGeometryRevision, w.RealTownPartRevision, w.RealTownDoorRevision, position, yaw);
        // Recompute only when no answer exists yet or some revision or the pose differs from the
        // cached key.
        if (!_partBodyCached || !SamePose(_partBodyKey, key))
        {
            _partBodyKey = key; _partBodyCached = true; _partBodyClear = true;
            // Allocated once; its length never needs to change because _collisionBoxes is readonly
            // after construction.
            _partBodyBounds ??= new (Vector3 Min, Vector3 Max)[_collisionBoxes.Length];
            // Start inverted so the first box sets the union; bodyMin/bodyMax become the query
            // region for renting parts.
            var bodyMin = new Vector3(float.MaxValue);
            var bodyMax = new Vector3(float.MinValue);
            for (int i = 0; i < _collisionBoxes.Length; i++)
            {
                var box = _collisionBoxes[i];
                RotatedBounds(position, yaw, box.Min, box.Max, out var low, out var high);
                // A box leaving the world volume fails at once. Entries after the breaking index
                // keep stale bounds, which is harmless because the false flag makes the method
                // return before they are read.
                if (low.X < 0 || low.Y < 0 || low.Z < 0 || high.X > w.SizeX || high.Y > w.Height || high.Z > w.SizeZ)
                { _partBodyClear = false; break; }
                // Example: low.Y 10, high.Y 10.5, clearance 0.3 gives low.Y = min(10.3, 10.4) =
                // 10.3; clearance 1 gives min(11, 10.4) = 10.4.
                if (TerrainClearance > 0f) low.Y = MathF.Min(low.Y + TerrainClearance, high.Y - .1f);
                // Shrinking each box by 0.0001 per side keeps bodies that merely rest on or touch
                // a part from reporting a collision.
                low += new Vector3(.0001f); high -= new Vector3(.0001f);
                _partBodyBounds[i] = (low, high);
                bodyMin = Vector3.Min(bodyMin, low); bodyMax = Vector3.Max(bodyMax, high);
            }
            // With no collision boxes there is nothing to scan and the body stays clear.
            if (_partBodyClear && _partBodyBounds.Length != 0)
            {
                // The rented list covers only the union of all boxes and must be handed back
                // through ReturnParts, which the finally block guarantees even if a test throws.
                var parts = w.PartWorld!.RentParts(bodyMin, bodyMax);
                try
                {
                    foreach (var body in _partBodyBounds)
                    {
                        foreach (var part in parts)
                        {
                            if (!part.Collidable) continue;
                            var partBounds = part.Bounds;
                            // Cheap bounds overlap first, then the exact shape test from
                            // BrickPartCollision, only for parts flagged collidable.
                            if (PartBoundsIntersect(body.Min, body.Max,
                                partBounds.Min, partBounds.Max)
                                && BrickPartCollision.Overlaps(part, body.Min, body.Max, true))
                            { _partBodyClear = false; break; }
                        }
                        // The inner loop's break only leaves the part loop; this check carries the
                        // failure out of the outer loop and also tests food and town statics per
                        // box.
                        if (!_partBodyClear || w.OverlapsPartFood(body.Min, body.Max) || w.OverlapsRealTownStatic(body.Min, body.Max))
                        { _partBodyClear = false; break; }
                    }
                }
                finally { BrickPartWorld.ReturnParts(parts); }
            }
        }
        // Device intersection is left out of the cached key, so it is queried against the cached
        // box bounds each time; long.MinValue is passed through unchanged.
        if (!_partBodyClear) return false;
        foreach (var body in _partBodyBounds!)
            if (w.IntersectsCircuitDevices(body.Min, body.Max, long.MinValue)) return false;
        return true;
    }

    /// <summary>
    /// Builds world-space footprints for all foot boxes at a pose, each flattened to its bottom
    /// face, stores them in _partFootBounds and returns their union through low/high.
    /// </summary>
    private void PartFootBounds(Vector3 position, float yaw, out Vector3 low, out Vector3 high)
    {
        // Keep an explicit fallback so footprints remain bounded for
        // models without any foot boxes.
        int count = Math.Max(1, _footBoxes.Length);
        // Sized once; count is at least 1 so the fallback footprint has a slot when the model has
        // no foot boxes.
        _partFootBounds ??= new (Vector3 Min, Vector3 Max)[count];
        low = new Vector3(float.MaxValue); high = new Vector3(float.MinValue);
        for (int f = 0; f < count; f++)
        {
            // The fallback is a 0.02 by 0.02 square with one corner at the model origin and zero
            // height, so the result still has a finite extent.
            var foot = _footBoxes.Length == 0
                ? new ModelBox(Vector3.Zero, new(.02f, 0, .02f), Tile.GrassTop, false)
                : _footBoxes[f];
            // Passing Min.Y as the top makes the footprint a flat rectangle at the foot's sole.
            RotatedBounds(position, yaw, foot.Min, new(foot.Max.X, foot.Min.Y, foot.Max.Z), out var l, out var h);
            _partFootBounds[f] = (l, h);
            low = Vector3.Min(low, l); high = Vector3.Max(high, h);
        }
    }

    /// <summary>
    /// Returns the highest support height that any collidable part offers inside an XZ rectangle
    /// and a Y window, or null when none does. The Vector2 components carry X and Z.
    /// </summary>
    private static float? PartSupport(List<BrickPartPlacement> parts, Vector2 min, Vector2 max,
        float minimumY, float maximumY)
    {
        float? best = null;
        foreach (var part in parts)
        {
            if (!part.Collidable) continue;
            var bounds = part.Bounds;
            // Skips parts whose bounds miss the rectangle, end at or below minimumY, or start
            // above maximumY; touching the rectangle edge does not count.
            if (bounds.Max.X <= min.X || bounds.Min.X >= max.X || bounds.Max.Z <= min.Y ||
                bounds.Min.Z >= max.Y || bounds.Max.Y <= minimumY || bounds.Min.Y > maximumY) continue;
            // Keeps the highest candidate, so a shelf above a floor wins when both lie inside the
            // window.
            if (BrickPartCollision.SupportHeight(part, min, max, minimumY, maximumY) is { } y && (best is null || y > best))
                best = y;
        }
        return best;
    }

    /// <summary>
    /// Records the current pose and world revisions as known-grounded; does nothing outside a part
    /// world or when w is null.
    /// </summary>
    internal void MarkPartGrounded(World w)
    {
        if (w?.PartWorld == null) return;
        _groundedKey = new PartPoseKey(w, w.PartWorld, w.PartWorld.Revision, w.EditRevision,
            World.RealTownGeometryRevision, w.RealTownPartRevision, w.RealTownDoorRevision, Pos, Yaw);
        _groundedKnown = true;
    }

    /// <summary>
    /// Cached wrapper around ComputePartFeetSupported, reused only when the key matches and the
    /// stored answer must still hold for the new drop.
    /// </summary>
    private bool PartFeetAreSupported(World w, Vector3 position, float yaw, float maxDrop)
    {
        var key = new FeetKey(w, w.PartWorld!, w.PartWorld!.Revision, w.EditRevision,
            World.RealTownGeometryRevision, w.RealTownPartRevision, w.RealTownDoorRevision, position, yaw);
        // A larger allowed drop only widens the support search, so a supported result stands for
        // any maxDrop at least as large, and an unsupported one for any maxDrop at most as large.
        // Example: supported at 2 answers a query at 3 from cache; unsupported at 2 does not.
        if (_feetCached && _feetKey == key && (_feetSupported ? maxDrop >= _feetDrop : maxDrop <= _feetDrop))
            return _feetSupported;
        bool result = ComputePartFeetSupported(w, position, yaw, maxDrop);
        _feetKey = key; _feetCached = true; _feetSupported = result; _feetDrop = maxDrop;
        return result;
    }

    /// <summary>
    /// Tests every foot footprint at five points (four corners inset 0.005 and the centre). Each
    /// point must stand over dry ground with a part or town-static support no farther than maxDrop
    /// below the sole and no more than about 0.025 above it.
    /// </summary>
    private bool ComputePartFeetSupported(World w, Vector3 position, float yaw, float maxDrop)
    {
        PartFootBounds(position, yaw, out var footMin, out var footMax);
        // One rented part list covers all feet, padded 0.01 sideways, reaching maxDrop below the
        // lowest sole and 0.026 above the highest, enough for every sample window below.
        var parts = w.PartWorld!.RentParts(
            new Vector3(footMin.X - .01f, MathF.Max(0f, footMin.Y - maxDrop), footMin.Z - .01f),
            new Vector3(footMax.X + .01f, footMax.Y + .026f, footMax.Z + .01f));
        try
        {
            foreach (var foot in _partFootBounds!)
            {
                for (int a = 0; a < 5; a++)
                {
                    var cornerMin = foot.Min; var cornerMax = foot.Max;
                    var sample = a switch { 0 => new Vector2(cornerMin.X + .005f, cornerMin.Z + .005f),
                        1 => new Vector2(cornerMax.X - .005f, cornerMin.Z + .005f),
                        2 => new Vector2(cornerMin.X + .005f, cornerMax.Z - .005f),
                        3 => new Vector2(cornerMax.X - .005f, cornerMax.Z - .005f),
                        _ => new Vector2((cornerMin.X + cornerMax.X) * .5f, (cornerMin.Z + cornerMax.Z) * .5f) };
                    // A water block in the cell just above a sole fails the whole test at once,
                    // before any support lookup.
                    if (w.Get((int)MathF.Floor(sample.X), (int)MathF.Floor(foot.Min.Y + .01f), (int)MathF.Floor(sample.Y)) == BlockType.Water) return false;
                    // Support is searched in a 0.015 square around the sample, between maxDrop
                    // below the sole (never below 0) and 0.025 above it.
                    float? support = PartSupport(parts, sample - new Vector2(.0075f), sample + new Vector2(.0075f),
                        MathF.Max(0f, foot.Min.Y - maxDrop), foot.Min.Y + .025f);
                    // A town-static surface replaces the part result only when it is higher.
                    if (w.RealTownStaticSupportHeight(sample - new Vector2(.0075f), sample + new Vector2(.0075f),
                        foot.Min.Y + .025f, MathF.Max(0f, foot.Min.Y - maxDrop)) is { } staticTown
                        && (support is null || staticTown > support)) support = staticTown;
                    // Example: sole at 5.0 with maxDrop 0.5 accepts support anywhere from 4.5 to
                    // 5.0251; a sample with nothing in that range rejects the pose.
                    if (support is null || foot.Min.Y - support.Value > maxDrop || support.Value > foot.Min.Y + .0251f)
                        return false;
                }
            }
            return true;
        }
        finally { BrickPartWorld.ReturnParts(parts); }
    }

    /// <summary>
    /// Finds a pose at the requested X/Z, keeping the current Yaw, whose height rests all feet on
    /// the highest support they share within maxRise above and maxDrop below nearY, then confirms
    /// feet and body. If the body is blocked it tries lifting by at most about 0.1 onto low boxes'
    /// supports before giving up.
    /// </summary>
    private bool TryPartDryPosition(World w, Vector3 requested, float nearY, float maxRise, float maxDrop,
        out Vector3 position)
    {
        position = default;
        // Footprints are built at requested.Y; each foot's offset from requested.Y is later
        // subtracted so the search is done for the figure's origin, not its feet.
        PartFootBounds(requested, Yaw, out var requestedMin, out var requestedMax);
        // The rented region spans the whole rise and drop window shifted by the feet's offset from
        // the origin, plus small padding.
        var parts = w.PartWorld!.RentParts(
            new Vector3(requestedMin.X - .01f, MathF.Max(0, nearY - maxDrop + requestedMin.Y - requested.Y), requestedMin.Z - .01f),
            new Vector3(requestedMax.X + .01f, nearY + maxRise + requestedMax.Y - requested.Y + .002f, requestedMax.Z + .01f));
        float? support;
        try
        {
            support = null;
            foreach (var foot in _partFootBounds!)
            {
                var bounds = foot;
                // Example: requested.Y 10 and a sole at 10.05 give bodyOffset 0.05; a support
                // found at 11.05 means the origin must sit at 11.0.
                float bodyOffset = bounds.Min.Y - requested.Y;
                float? candidate = PartSupport(parts,
                    new Vector2(bounds.Min.X, bounds.Min.Z),
                    new Vector2(bounds.Max.X, bounds.Max.Z),
                    MathF.Max(0, nearY - maxDrop + bodyOffset),
                    nearY + maxRise + bodyOffset + .001f);
                // Same argument order as PartSupportHeight: upper limit, then lower limit.
                if (w.RealTownStaticSupportHeight(new Vector2(bounds.Min.X, bounds.Min.Z),
                    new Vector2(bounds.Max.X, bounds.Max.Z),
                    nearY + maxRise + bodyOffset + .001f,
                    MathF.Max(0, nearY - maxDrop + bodyOffset)) is { } staticTown
                    && (candidate is null || staticTown > candidate))
                {
                    candidate = staticTown;
                }
                if (candidate is { } value)
                {
                    // Support is measured along an independent footprint, then
                    // the whole rigid body receives one shared vertical shift.
                    float requiredRise = value - bodyOffset;
                    support = support is null ? requiredRise : Math.Max(support.Value, requiredRise);
                }
            }
        }
        finally { BrickPartWorld.ReturnParts(parts); }
        // When no foot found anything, a 0.02 square at the origin is probed instead, with the
        // same rise and drop window.
        support ??= w.PartSupportHeight(new Vector2(requested.X - .01f, requested.Z - .01f),
            new Vector2(requested.X + .01f, requested.Z + .01f),
            nearY + maxRise + .001f, MathF.Max(0f, nearY - maxDrop));
        // The 0.001 tolerance absorbs rounding from the offset arithmetic. Example: nearY 10,
        // maxRise 1, support 11.0005 passes; 11.01 fails.
        if (support is null || support.Value - nearY > maxRise + .001f || nearY - support.Value > maxDrop + .001f)
            return false;
        position = new Vector3(requested.X, support.Value, requested.Z);
        if (!PartFeetAreSupported(w, position, Yaw, maxDrop)) return false;
        if (PartBodyIsClear(w, position, Yaw)) return true;
        // Second chance: low collision boxes may rest on a slightly higher part than the feet;
        // rise collects the highest such support.
        float rise = support.Value;
        foreach (var box in _collisionBoxes)
        {
            float bodyOffset = box.Min.Y * Scale;
            // Only boxes whose scaled bottom lies between 0 and 0.15 above the origin take part.
            if (bodyOffset is < 0 or > .15f) continue;
            RotatedBounds(position, Yaw, box.Min, new(box.Max.X, box.Min.Y, box.Max.Z), out var boxLow, out var boxHigh);
            // The search top is the lower of the rise limit and 0.1001 above the first support,
            // offset to the box's bottom.
            if (w.PartSupportHeight(new Vector2(boxLow.X, boxLow.Z), new Vector2(boxHigh.X, boxHigh.Z),
                    Math.Min(nearY + maxRise, rise + .1001f) + bodyOffset + .001f, MathF.Max(0, rise + bodyOffset)) is {} feetSupport)
                rise = MathF.Max(rise, feetSupport - bodyOffset);
        }
        // The extra lift may not exceed about 0.1 over the feet's support nor break maxRise
        // relative to nearY.
        if (rise - support.Value > .1002f || rise - nearY > maxRise + .001f) return false;
        // The 0.0001 nudge lifts the body just clear of the surface it now stands on before both
        // tests repeat.
        position.Y = rise + .0001f;
        return PartFeetAreSupported(w, position, Yaw, maxDrop) && PartBodyIsClear(w, position, Yaw);
    }

    /// <summary>
    /// Exposes the part-world dry-position search to other code in the assembly with identical
    /// arguments.
    /// </summary>
    internal bool TryPartGroundPose(World w, Vector3 requested, float nearY, float maxRise,
        float maxDrop, out Vector3 position) => TryPartDryPosition(w, requested, nearY, maxRise, maxDrop, out position);

    /// <summary>
    /// Per-frame ground snap for part worlds: skips if the pose was marked grounded and nothing
    /// changed, else tries to settle onto ground within 0.45 up or 8 down, and otherwise attempts
    /// intersection recovery.
    /// </summary>
    private void SnapPartGroundedEntity(World w)
    {
        if (_groundedKnown)
        {
            var key = new PartPoseKey(w, w.PartWorld!, w.PartWorld!.Revision, w.EditRevision,
                World.RealTownGeometryRevision, w.RealTownPartRevision, w.RealTownDoorRevision, Pos, Yaw);
            if (SamePose(_groundedKey, key)) return;
        }
        // The candidate must also avoid player capsules; a successful snap is recorded so later
        // frames skip the search.
        if (TryPartDryPosition(w, Pos, Pos.Y, .45f, 8f, out var feet) && PlayerSpaceIsClear(feet, Yaw, feet, Yaw))
        { Pos = feet; MarkPartGrounded(w); }
        else RecoverPartIntersection(w);
    }

    /// <summary>
    /// Moves a body that overlaps part geometry to the nearest valid spot, trying in place, then
    /// square rings of whole-block offsets, then straight up. A successful move also resets
    /// FollowTarget and LeashCenter.
    /// </summary>
    private void RecoverPartIntersection(World w)
    {
        // Every attempt allows a 3-block drop and must be clear of players.
        bool Recover(Vector3 requested, float near, float maxRise)
        {
            if (!TryPartDryPosition(w, requested, near, maxRise, 3f, out var dry) || !PlayerSpaceIsClear(dry, Yaw, dry, Yaw)) return false;
            Pos = FollowTarget = LeashCenter = dry;
            return true;
        }
        // Nothing to recover when the current pose is already clear.
        if (PartBodyIsClear(w, Pos, Yaw)) return;
        if (Recover(Pos, Pos.Y, .2f)) return;
        // Rings of radius 1 to 4 visit only the cells on the ring's border: 8, 16, 24 and 32
        // offsets, 80 in all, closest ring first.
        for (int r = 1; r <= 4; r++) for (int dx = -r; dx <= r; dx++) for (int dz = -r; dz <= r; dz++)
            if (Math.Max(Math.Abs(dx), Math.Abs(dz)) == r && Recover(Pos + new Vector3(dx, 0, dz), Pos.Y, 1f)) return;
        // Fifteen lifts of 0.2 up to 3.0; the 3.001 bound keeps the last step despite float
        // accumulation.
        for (float lift = .2f; lift <= 3.001f; lift += .2f)
            if (Recover(Pos + Vector3.UnitY * lift, Pos.Y + lift, .2f)) return;
    }

    /// <summary>
    /// Height inside a water block's own cell at which the swim surface sits; SwimYForSurface
    /// measures depth down from it.
    /// </summary>
    public const float SwimHeightInWaterBlock = .72f;

    public Vector3 Pos; public float Yaw, Phase; public bool Moving;
    public readonly Model Model; public readonly bool Stationary;
    public readonly float Scale; public readonly Tile Primary;
    public readonly float PhaseSpeed;
    public bool Tamed;
    /// <summary>
    /// FollowTarget is where a tamed figure heads; LeashCenter is the point its follow distance is
    /// measured from.
    /// </summary>
    public Vector3 FollowTarget, LeashCenter;
    internal float SkippedTime;
    public bool Working => WorkTimer > 0;
    public readonly int AppearanceSeed;
    /// <summary>
    /// Depth below the swim surface chosen once from the seed; 0 for models that do not swim.
    /// </summary>
    public readonly float SwimDepth;

    public int CachedBubbleTile = -1;

    /// <summary>
    /// Union of all motion-swept collision boxes in unscaled model units; used for player checks,
    /// swim ranges and the coarse body test.
    /// </summary>
    private readonly Vector3 _bodyMin, _bodyMax;
    private readonly ModelBox[] _footBoxes, _collisionBoxes;
    /// <summary>
    /// Distance from the origin to the farthest horizontal corner of the scaled body bounds;
    /// UpdateSwim uses it to size sub-steps for turning.
    /// </summary>
    private readonly float _horizontalRadius;
    public int NetworkId;
    /// <summary>
    /// Network pose target that UpdateNetworkPose eases towards; HasNetworkTarget enables that
    /// easing.
    /// </summary>
    public Vector3 NetworkTargetPos;
    public float NetworkTargetYaw, NetworkTargetPhase;
    public bool HasNetworkTarget;

    /// <summary>
    /// _timer paces Wander and UpdateFly retargeting; _vx/_vz are the current horizontal velocity
    /// in blocks per second.
    /// </summary>
    private float _timer, _vx, _vz;
    private int _rng;
    /// <summary>
    /// Phase of the climb and dig state machines (0 wandering); _stateTimer times each phase.
    /// </summary>
    private int _state;
    private float _stateTimer;
    /// <summary>
    /// Log column being climbed, the highest log's Y, and which side (-1 or 1 along X) the figure
    /// hugs.
    /// </summary>
    private int _climbX, _climbZ, _climbTopY, _climbSide;
    private Vector3 _digOrigin;
    private float _digSurfaceY;
    private bool _swimStarted;
    /// <summary>
    /// Swim steering state: target heading, current and target speed, time until the next retarget,
    /// and total swim time for the depth drift.
    /// </summary>
    private float _swimHeading, _swimSpeed, _swimTargetSpeed, _swimTimer, _swimTime;
    public float WorkTimer;
    private float _workCooldown;
    public float DanceTimer;
    public float IdleHopTimer;
    public float BubbleHoldTimer;
    /// <summary>
    /// Player positions supplied by SetPlayerObstacles; only the first _playerObstacleCount entries
    /// are read.
    /// </summary>
    private Vector3[]? _playerObstacles;
    private int _playerObstacleCount;
    private bool _ignoreFirstPlayerObstacle;
    /// <summary>
    /// Gait stride factor from model height; AdvanceGroundWalkingPhase divides distance by it.
    /// </summary>
    private readonly float _walkingScale;
    private readonly bool _walkingUsesWheels;

    /// <summary>
    /// Derives appearance, scale and collision geometry from the model and seed. The order of
    /// NextRand calls fixes which random value each property gets, so the same seed and model
    /// always build the same figure.
    /// </summary>
    public Entity(Vector3 pos, Model model, int rngSeed, bool stationary = false)
    {
        Pos = pos;
        Model = model;
        AppearanceSeed = rngSeed;
        _rng = rngSeed;
        _timer = 0.1f;
        // Models that are not animated never move, whatever was requested.
        Stationary = stationary || !model.Animated;
        // The seed's low three bits pick one of eight headings; example: seed 5 gives 5/8 of a
        // full turn.
        Yaw = (rngSeed & 7) / 8f * MathF.Tau;
        // Transport models take no random draw here, so every later NextRand value shifts compared
        // with other models. Ranges: "Kind" 0.65–0.75, workers 0.95–1.05, others 0.85–1.2.
        Scale = CityTransportCatalog.IsTransport(model) ? 1f
            : model.Name == "Kind" ? 0.65f + NextRand() * 0.1f
            : model.Worker ? 0.95f + NextRand() * 0.1f : 0.85f + NextRand() * 0.35f;
        PhaseSpeed = 0.85f + NextRand() * 0.3f;
        // NextRand can return exactly 1, so the modulo wraps that case: with 3 variants, 1 × 3 = 3
        // becomes index 0.
        Primary = model.Variants.Length != 0 ? (Tile)model.Variants[(int)(NextRand() * model.Variants.Length) % model.Variants.Length] : default;
        SwimDepth = PreferredSwimDepth(model, rngSeed);

        float modelHeight = 1.8f;
        // Wheeled gait also applies when any box spins as a wheel, checked in the loop below.
        _walkingUsesWheels = CityTransportCatalog.IsTransport(model)
            || Array.IndexOf(Models.WorldFigureNames, model.Name) >= FigureCatalog.CarsStart;
        if (model.Boxes.Length != 0)
        {
            // Height starts at negative infinity so boxes with NaN tops are ignored; if all are
            // NaN it stays infinite and the walking scale falls back to 1.8.
            modelHeight = float.NegativeInfinity;
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            _collisionBoxes = new ModelBox[model.Boxes.Length];
            int collisionCount = 0;
            foreach (var box in model.Boxes)
            {
                if (!float.IsNaN(box.Max.Y) && box.Max.Y > modelHeight) modelHeight = box.Max.Y;
                if (box.Motion == ModelMotion.WheelSpin) _walkingUsesWheels = true;
                // Collision boxes keep only the swept bounds and drop their motion, so every later
                // test treats them as static.
                MotionBounds(box, out var boxMin, out var boxMax);
                // Motion changes a box's footprint during animation. Collision
                // uses a conservative static bound covering the whole motion.
                _collisionBoxes[collisionCount++] = new ModelBox(
                    boxMin, boxMax, Tile.GrassTop, false);
                // min and max are the union of swept bounds, so the body bounds include animated
                // extremes.
                min = Vector3.Min(min, boxMin); max = Vector3.Max(max, boxMax);
            }
            _bodyMin = min; _bodyMax = max;
            int footCount = 0;
            // Foot boxes are the authored boxes whose bottom is within 0.035 of the lowest swept
            // bottom; a box whose motion dips lower can leave none.
            foreach (var box in model.Boxes) if (box.Min.Y <= min.Y + .035f) footCount++;
            _footBoxes = new ModelBox[footCount]; int fi = 0;
            foreach (var box in model.Boxes) if (box.Min.Y <= min.Y + .035f) _footBoxes[fi++] = box;
            // Example: min (-0.3, _, -0.6), max (0.4, _, 0.5), Scale 1 give 0.4 and 0.6, radius
            // about 0.72.
            float radiusX = MathF.Max(MathF.Abs(min.X), MathF.Abs(max.X)) * Scale;
            float radiusZ = MathF.Max(MathF.Abs(min.Z), MathF.Abs(max.Z)) * Scale;
            _horizontalRadius = MathF.Sqrt(radiusX * radiusX + radiusZ * radiusZ);
        }
        else
        {
            // A model without boxes has no feet and no collision boxes, which makes
            // BodyBoxesAreClear report blocked.
            _footBoxes = Array.Empty<ModelBox>();
            _collisionBoxes = Array.Empty<ModelBox>();
        }
        // Example: model height 0.9 at Scale 1 gives 0.5, clamped up to 0.65; a 3.6 tall figure
        // gives 2.
        _walkingScale = Math.Clamp((float.IsFinite(modelHeight) ? modelHeight * Scale : 1.8f) / 1.8f, .65f, 2.5f);
        // Bit 4 of the seed chooses which side of a log the figure climbs.
        _climbSide = (rngSeed & 16) == 0 ? -1 : 1;
        // First work session begins after 5–13 seconds; first idle-hop timer is 10–20 seconds.
        _workCooldown = 5 + NextRand() * 8;
        IdleHopTimer = 10 + NextRand() * 10;
    }

    public bool HasPrimary => Model.Variants.Length != 0;

    private static bool IsFinite(Vector3 value) => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);

    /// <summary>
    /// Grows a box's bounds to cover every pose of its swimming motion, rotating its corners about
    /// MotionPivot up to the motion's angle limit in both directions; boxes with any other motion
    /// keep their authored bounds.
    /// </summary>
    private static void MotionBounds(ModelBox box, out Vector3 min, out Vector3 max)
    {
        min = box.Min;
        max = box.Max;
        Vector3 axis;
        float maxAngle;
        switch (box.Motion)
        {
            case ModelMotion.SwimTailSideways:
                axis = Vector3.UnitY;
                maxAngle = 0.28f;
                break;
            case ModelMotion.SwimTailVertical:
                axis = Vector3.UnitX;
                maxAngle = 0.25f;
                break;
            case ModelMotion.SwimFlipper:
                axis = Vector3.UnitZ;
                maxAngle = 0.42f;
                break;
            case ModelMotion.SwimTentacle:
                // The tentacle axis lies horizontal and perpendicular to the pivot-to-centre
                // direction, so the tentacle swings across its own length.
                var lengthAxis = (box.Min + box.Max) * .5f - box.MotionPivot;
                axis = new Vector3(lengthAxis.Z, 0, -lengthAxis.X);
                // If the centre sits straight above or below the pivot the axis is undefined, so X
                // is used.
                axis = axis.LengthSquared() < 1e-6f ? Vector3.UnitX : Vector3.Normalize(axis);
                maxAngle = .30f;
                break;
            default: return;
        }
        for (int i = 0; i < 8; i++)
        {
            // Sweep every box corner around the motion pivot so the
            // conservative bound covers the whole rotation.
            var authored = new Vector3((i & 4) == 0 ? box.Min.X : box.Max.X,
                (i & 2) == 0 ? box.Min.Y : box.Max.Y, (i & 1) == 0 ? box.Min.Z : box.Max.Z) - box.MotionPivot;
            // Splits the corner into a part along the axis, which stays fixed, and a radial part
            // that turns; axis × authored equals axis × radial because the along part has no cross
            // product with the axis.
            var along = axis * Vector3.Dot(authored, axis);
            var attachment = box.MotionPivot + along;
            var radial = authored - along;
            var perpendicular = Vector3.Cross(axis, authored);
            // A corner rotated by angle t sits at attachment + radial·cos t + perpendicular·sin t;
            // SweptRange gives each coordinate's extremes over the allowed angles.
            SweptRange(attachment.X, radial.X, perpendicular.X, maxAngle, out float minimumX, out float maximumX);
            SweptRange(attachment.Y, radial.Y, perpendicular.Y, maxAngle, out float minimumY, out float maximumY);
            SweptRange(attachment.Z, radial.Z, perpendicular.Z, maxAngle, out float minimumZ, out float maximumZ);
            min = Vector3.Min(min, new Vector3(minimumX, minimumY, minimumZ));
            max = Vector3.Max(max, new Vector3(maximumX, maximumY, maximumZ));
        }
    }

    /// <summary>
    /// Scales a model-space box by Scale, rotates it about Y by yaw, and returns the axis-aligned
    /// bounds at position. Example: min (-0.5,0,-1), max (0.5,1,1), Scale 1, yaw π/2: extents
    /// (0.5,0.5,1) become (1,0.5,0.5), so the box spans ±1 in X. Y is never rotated.
    /// </summary>
    private void RotatedBounds(Vector3 position, float yaw, Vector3 min, Vector3 max, out Vector3 worldMin, out Vector3 worldMax)
    {
        float cos = MathF.Cos(yaw), sin = MathF.Sin(yaw);
        var center = (min + max) * (Scale * .5f);
        var extents = (max - min) * (Scale * .5f);
        var rotatedCenter = new Vector3(center.X * cos + center.Z * sin, center.Y, center.Z * cos - center.X * sin);
        var rotatedExtents = new Vector3(
            MathF.Abs(cos) * extents.X + MathF.Abs(sin) * extents.Z, extents.Y,
            MathF.Abs(cos) * extents.Z + MathF.Abs(sin) * extents.X);
        worldMin = position + rotatedCenter - rotatedExtents;
        worldMax = position + rotatedCenter + rotatedExtents;
    }

    /// <summary>
    /// Body clearance at a pose. It fails for non-finite input, for leaving the surface chart, and
    /// in part worlds defers to PartBodyIsClear unless water is required. Otherwise a coarse cell
    /// scan over the whole body can only prove the pose clear; any hit is settled by the finer
    /// per-box test.
    /// </summary>
    private bool BodyIsClear(World w, Vector3 position, float yaw, bool requireWater = false)
    {
        if (!IsFinite(position) || !float.IsFinite(yaw)) return false;
        // The chart is looked up at the current Pos, while the rotated body at the candidate
        // position must lie inside it.
        if (w.TryGetSurfaceChart(Pos.X, Pos.Z, out var chart))
        {
            RotatedBounds(position, yaw, _bodyMin, _bodyMax, out var chartMin, out var chartMax);
            if (!chart.Contains(chartMin, chartMax, w.Height)) return false;
        }
        if (w.PartWorld != null && !requireWater) return PartBodyIsClear(w, position, yaw);
        RotatedBounds(position, yaw, _bodyMin, _bodyMax, out var worldMin, out var worldMax);
        int minX = (int)MathF.Floor(worldMin.X), maxX = (int)MathF.Floor(worldMax.X);
        int minY = (int)MathF.Floor(worldMin.Y), maxY = (int)MathF.Floor(worldMax.Y);
        int minZ = (int)MathF.Floor(worldMin.Z), maxZ = (int)MathF.Floor(worldMax.Z);
        // Bounds leaving the world go straight to the per-box test, which then rejects them.
        if (!w.InBounds(minX, minY, minZ) || !w.InBounds(maxX, maxY, maxZ))
            return BodyBoxesAreClear(w, position, yaw, requireWater);

        for (int x = minX; x <= maxX; x++)
        for (int y = minY; y <= maxY; y++)
        for (int z = minZ; z <= maxZ; z++)
        {
            var block = w.Get(x, y, z);
            // With requireWater every covered cell must be water, not just non-solid.
            if (BlockRegistry.IsSolid(block) || (requireWater && block != BlockType.Water))
                return BodyBoxesAreClear(w, position, yaw, requireWater);
        }
        return true;
    }

    /// <summary>
    /// Per-box clearance: only cells that the rotated box can actually overlap are checked. Returns
    /// false for models without collision boxes and for any box leaving the world.
    /// </summary>
    private bool BodyBoxesAreClear(World w, Vector3 position, float yaw, bool requireWater)
    {
        if (_collisionBoxes.Length == 0) return false;
        float cos = MathF.Cos(yaw), sin = MathF.Sin(yaw);
        // Half the width of a unit cell projected onto the box's rotated axes: 0.5 at yaw 0, about
        // 0.707 at 45 degrees.
        float rasterHalf = .5f * (MathF.Abs(cos) + MathF.Abs(sin));
        foreach (var box in _collisionBoxes)
        {
            RotatedBounds(position, yaw, box.Min, box.Max, out var worldMin, out var worldMax);
            var center = (box.Min + box.Max) * (Scale * .5f);
            var extents = (box.Max - box.Min) * (Scale * .5f);
            float centerX = position.X + center.X * cos + center.Z * sin;
            float centerZ = position.Z + center.Z * cos - center.X * sin;
            int minX = (int)MathF.Floor(worldMin.X), maxX = (int)MathF.Floor(worldMax.X);
            int minY = (int)MathF.Floor(worldMin.Y), maxY = (int)MathF.Floor(worldMax.Y);
            int minZ = (int)MathF.Floor(worldMin.Z), maxZ = (int)MathF.Floor(worldMax.Z);
            if (!w.InBounds(minX, minY, minZ) || !w.InBounds(maxX, maxY, maxZ)) return false;
            for (int x = minX; x <= maxX; x++)
            for (int z = minZ; z <= maxZ; z++)
            {
                // A cell is skipped when its centre is beyond the box's half-extent plus that
                // half-width along either of the box's local axes, the separating-axis test for
                // two rectangles. Example at yaw 0: extents.X 0.3 allows cell centres within 0.8
                // of the box centre.
                float localX = x + .5f - centerX, localZ = z + .5f - centerZ;
                if (MathF.Abs(localX * cos - localZ * sin) >= extents.X + rasterHalf - 1e-5f ||
                    MathF.Abs(localX * sin + localZ * cos) >= extents.Z + rasterHalf - 1e-5f) continue;
                for (int y = minY; y <= maxY; y++)
                {
                    var block = w.Get(x, y, z);
                    if (BlockRegistry.IsSolid(block) || (requireWater && block != BlockType.Water)) return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Voxel feet test, or the part-world feet test when PartWorld is set. Each cell under a foot's
    /// flattened footprint must be inside the world, dry and open at sole level, with non-water
    /// support no more than maxDrop below.
    /// </summary>
    private bool FeetAreDry(World w, Vector3 position, float yaw, float maxDrop)
    {
        bool ClearFootBox(ModelBox box)
        {
            RotatedBounds(position, yaw, box.Min, new Vector3(box.Max.X, box.Min.Y, box.Max.Z), out var low, out var high);
            // The 0.001 offsets keep a sole resting exactly on a block top in the cell above it.
            int row = (int)MathF.Floor(low.Y + 1e-3f);
            // Subtracting 0.001 from the upper edge stops a footprint ending exactly on a boundary
            // from claiming the next column. Example: X from 3.0 to 4.0 covers column 3 only.
            for (int x = (int)MathF.Floor(low.X); x <= (int)MathF.Floor(MathF.Max(low.X, high.X - 1e-3f)); x++)
            for (int z = (int)MathF.Floor(low.Z); z <= (int)MathF.Floor(MathF.Max(low.Z, high.Z - 1e-3f)); z++)
            {
                if (!w.InBounds(x, row, z) || w.Get(x, row, z) == BlockType.Water || w.IsSolid(x, row, z)) return false;
                int support = SupportSurfaceNear(w, x, z, low.Y + 1e-3f);
                // A support below 1 means nothing solid was found in the column.
                if (support < 1 || low.Y - support > maxDrop || w.Get(x, support, z) == BlockType.Water) return false;
            }
            return true;
        }
        if (w.PartWorld != null) return PartFeetAreSupported(w, position, yaw, maxDrop);
        // Without foot boxes a zero-size box at the origin tests the single cell under the figure.
        if (_footBoxes.Length == 0)
            return ClearFootBox(new ModelBox(Vector3.Zero, Vector3.Zero, Tile.GrassTop, false));
        foreach (var box in _footBoxes) if (!ClearFootBox(box)) return false;
        return true;
    }

    /// <summary>
    /// Places the figure at the supporting surface under the requested X/Z within maxRise above and
    /// maxDrop below nearFeetY, keeping the current Yaw, then checks feet and body there. The
    /// part-world path ignores footprintSupport.
    /// </summary>
    private bool TryDryPosition(World w, Vector3 requested, float nearFeetY, float maxRise, float maxDrop,
        out Vector3 position, bool footprintSupport = false)
    {
        position = default;
        if (w == null || !IsFinite(requested) || !float.IsFinite(nearFeetY)) return false;
        if (w.PartWorld != null)
        {
            return TryPartDryPosition(w, requested, nearFeetY, maxRise, maxDrop, out position);
        }
        int x = (int)MathF.Floor(requested.X), z = (int)MathF.Floor(requested.Z);
        // Searching from just above nearFeetY finds the top of the block the feet stand on or the
        // first surface below.
        int support = SupportSurfaceNear(w, x, z, nearFeetY + 1e-3f);
        if (footprintSupport)
        {
            // Taller models may traverse one-block steps. Every rotated
            // footprint cell must nevertheless provide no more than the same
            // climb height; never sample a local minimum from a neighbouring wall.
            foreach (var box in _collisionBoxes)
            {
                // Boxes starting higher than the allowed rise are skipped; lower boxes' footprints
                // raise the support to the highest column under them, searched from the rise
                // limit.
                if (box.Min.Y * Scale > maxRise + .01f) continue;
                RotatedBounds(requested, Yaw, box.Min, new Vector3(box.Max.X, box.Min.Y, box.Max.Z), out var low, out var high);
                for (int sx = (int)MathF.Floor(low.X); sx <= (int)MathF.Floor(MathF.Max(low.X, high.X - 1e-3f)); sx++)
                    for (int sz = (int)MathF.Floor(low.Z); sz <= (int)MathF.Floor(MathF.Max(low.Z, high.Z - 1e-3f)); sz++)
                        support = Math.Max(support, SupportSurfaceNear(w, sx, sz, nearFeetY + maxRise + 1e-3f));
            }
        }
        // Example: nearFeetY 10, maxRise 1 accepts support 11 and rejects 12; a drop limit of 4
        // rejects support 5.
        if (support < 1 || support - nearFeetY > maxRise || nearFeetY - support > maxDrop) return false;
        // Voxel poses always land on whole-block heights.
        position = new Vector3(requested.X, support, requested.Z);
        return FeetAreDry(w, position, Yaw, maxDrop)
            && BodyIsClear(w, position, Yaw);
    }

    /// <summary>
    /// Ground pose check for walkers: rejects fliers, swimmers, non-finite or negative input, then
    /// requires dry feet and a clear body.
    /// </summary>
    public bool IsGroundPoseSafe(World w, Vector3 position, float yaw, float maxDrop = 4f)
        => w != null && Model.Behavior is not (Behavior.Fly or Behavior.Swim)
           && IsFinite(position) && float.IsFinite(yaw) && float.IsFinite(maxDrop) && maxDrop >= 0f
           && FeetAreDry(w, position, yaw, maxDrop)
           && BodyIsClear(w, position, yaw);

    /// <summary>
    /// Keeps the array reference, not a copy, and clamps the count into its length; a null array
    /// means no players. ignoreFirst skips element 0.
    /// </summary>
    internal void SetPlayerObstacles(Vector3[]? positions, int count, bool ignoreFirst = false)
    {
        _playerObstacles = positions;
        _playerObstacleCount = positions == null ? 0 : Math.Clamp(count, 0, positions.Length);
        _ignoreFirstPlayerObstacle = ignoreFirst;
    }

    /// <summary>
    /// Treats each player as an upright cylinder 1.8 tall and 0.45 in radius standing at its
    /// position, tested against the body's rotated horizontal rectangle at the candidate pose. A
    /// player already overlapping at the previous pose may still be allowed if the move does not go
    /// deeper.
    /// </summary>
    internal bool PlayerSpaceIsClear(Vector3 position, float yaw, Vector3 previous,
        float previousYaw, bool turningOnly = false)
    {
        float sin = MathF.Sin(yaw), cos = MathF.Cos(yaw);
        for (int p = 0; p < _playerObstacleCount; p++)
        {
            if (p == 0 && _ignoreFirstPlayerObstacle) continue;
            var player = _playerObstacles![p];
            const float PlayerHeight = 1.8f, PlayerRadius = .45f;
            // Players entirely below or above the scaled body height cannot collide.
            if (player.Y + PlayerHeight <= position.Y + _bodyMin.Y * Scale ||
                player.Y >= position.Y + _bodyMax.Y * Scale) continue;
            var offset = player - position;
            // Inverse of the rotation in RotatedBounds, moving the player into the body's own
            // frame so the body is an axis-aligned rectangle.
            float localX = offset.X * cos - offset.Z * sin;
            float localZ = offset.X * sin + offset.Z * cos;
            // dx and dz are the distances from the player to the rectangle, zero inside it.
            // Example: body X from -0.3 to 0.3 and local X 0.6 give dx 0.3, and 0.09 < 0.2025
            // counts as overlap.
            float dx = Math.Max(0f, Math.Max(_bodyMin.X * Scale - localX, localX - _bodyMax.X * Scale));
            float dz = Math.Max(0f, Math.Max(_bodyMin.Z * Scale - localZ, localZ - _bodyMax.Z * Scale));
            if (dx * dx + dz * dz >= PlayerRadius * PlayerRadius) continue;

            // The same distance measured at the previous pose decides whether the overlap already
            // existed.
            var previousOffset = player - previous;
            float previousSin = MathF.Sin(previousYaw), previousCos = MathF.Cos(previousYaw);
            float previousX = previousOffset.X * previousCos - previousOffset.Z * previousSin;
            float previousZ = previousOffset.X * previousSin + previousOffset.Z * previousCos;
            float previousDx = Math.Max(0f, Math.Max(_bodyMin.X * Scale - previousX, previousX - _bodyMax.X * Scale));
            float previousDz = Math.Max(0f, Math.Max(_bodyMin.Z * Scale - previousZ, previousZ - _bodyMax.Z * Scale));
            float previousDistance = previousDx * previousDx + previousDz * previousDz;
            float candidateDistance = dx * dx + dz * dz;
            // Allow a body that already overlaps a player to turn or move away,
            // but never more deeply into that player.
            if (previousDistance < PlayerRadius * PlayerRadius &&
                (turningOnly ? candidateDistance + 1e-6f >= previousDistance
                : offset.X * offset.X + offset.Z * offset.Z > previousOffset.X * previousOffset.X + previousOffset.Z * previousOffset.Z + 1e-6f))
                continue;
            // A new overlap, or one that gets worse, blocks the pose.
            return false;
        }
        return true;
    }

    /// <summary>
    /// Walks the figure up to 8 blocks horizontally in sub-steps of at most 0.2, each landing on
    /// dry ground. It stops at the first failing step and keeps any progress; returns true if at
    /// least one step was taken. The heading turns to face the motion unless retainHeading is set,
    /// and is restored if nothing moved.
    /// </summary>
    public bool TryMoveOnDryGround(World w, Vector3 displacement, float maxRise = 2, float maxDrop = 4,
        bool retainHeading = false, bool footprintSupport = false)
    {
        if (w == null || Model.Behavior is Behavior.Fly or Behavior.Swim || !IsFinite(displacement) || !IsFinite(Pos)
            || !float.IsFinite(Yaw) || !float.IsFinite(maxRise) || !float.IsFinite(maxDrop)) return false;
        // Rise is limited to 0–4 blocks and drop to 0–8.
        maxRise = Math.Clamp(maxRise, 0, 4);
        maxDrop = Math.Clamp(maxDrop, 0, 8);
        displacement.Y = 0;
        float length = displacement.Length();
        if (length < 1e-6f) return false;
        if (length > 8f) displacement *= 8f / length;
        var originalYaw = Yaw;
        // Atan2(X, Z) makes yaw 0 face +Z, matching the sin/cos heading used elsewhere.
        if (!retainHeading) Yaw = MathF.Atan2(displacement.X, displacement.Z);
        // Turning in place is tested first; a figure that cannot face the new direction does not
        // move at all.
        if (!FeetAreDry(w, Pos, Yaw, maxDrop) || !BodyIsClear(w, Pos, Yaw)
            || !PlayerSpaceIsClear(Pos, Yaw, Pos, originalYaw, turningOnly: true))
        {
            Yaw = originalYaw;
            return false;
        }

        // Example: a 0.5 step becomes 3 sub-steps of about 0.167.
        int steps = Math.Max(1, (int)MathF.Ceiling(displacement.Length() / .2f));
        var stepDisplacement = displacement / steps;
        bool moved = false;
        for (int i = 0; i < steps; i++)
        {
            // Each sub-step searches from the current feet height, so a staircase of small rises
            // can climb further than maxRise overall.
            if (!TryDryPosition(w, Pos + stepDisplacement, Pos.Y, maxRise, maxDrop, out var next, footprintSupport)
                || !PlayerSpaceIsClear(next, Yaw, Pos, Yaw)) break;
            Pos = next; moved = true;
        }
        // Recording the grounded pose lets the next snap skip its search.
        if (moved) MarkPartGrounded(w);
        if (!moved) Yaw = originalYaw;
        return moved;
    }

    public static bool IsSurfaceSwimmer(Model model) => model != null
        && model.Behavior == Behavior.Swim
        && model.Name is "Eend" or "Zwaan" or "Otter" or "Zeeotter" or "Bever" or "Walrus";

    /// <summary>
    /// Mixes the seed with fixed multiply and xor-shift steps and keeps 24 bits, giving f from 0 to
    /// 1, then maps f into a depth range chosen by model name. Example: a surface swimmer gets
    /// 0.02–0.12.
    /// </summary>
    private static float PreferredSwimDepth(Model model, int seed)
    {
        if (model == null || model.Behavior != Behavior.Swim) return 0f;
        uint s = unchecked((uint)seed * 747796405u + 2891336453u);
        s = ((s >> (int)((s >> 28) + 4u)) ^ s) * 277803737u;
        float f = ((s >> 8) & 0xffffff) / 16777215f;
        if (IsSurfaceSwimmer(model)) return .02f + f * .1f;
        if (model.Name == "Haai") return 1.1f + f * 1.15f;
        if (model.Name == "Zeeschildpad") return .65f + f * 1.1f;
        if (model.Name is "Dolfijn" or "Vinvis") return .35f + f * 1.1f;
        return .45f + f * 2.35f;
    }

    /// <summary>
    /// Y a swimmer should hold in the column whose top water block is surfaceWaterY: SwimDepth
    /// below that block's swim surface. Whole-volume swimmers are clamped to fit their body; others
    /// rise to the first water cell at or above that depth. Example: surfaceWaterY 20 and depth 0.5
    /// give 20.22.
    /// </summary>
    public float SwimYForSurface(World w, int x, int z, int surfaceWaterY)
    {
        float top = surfaceWaterY + SwimHeightInWaterBlock;
        if (w == null || !w.InBounds(x, surfaceWaterY, z) || w.Get(x, surfaceWaterY, z) != BlockType.Water)
            return top;
        float desired = top - SwimDepth;
        if (NeedsWholeWaterVolume && TrySwimHeightRange(w, x, z, surfaceWaterY, out float minimum, out float maximum))
            return Math.Clamp(desired, minimum, maximum);
        // Scans upward in 0.25 steps, never below 1.1, and falls back to the surface if no water
        // cell is met.
        for (float test = Math.Max(1.1f, desired); test <= top; test += .25f)
        {
            var block = w.Get(x, (int)MathF.Floor(test), z);
            if (block == BlockType.Water) return Math.Min(test, top);
        }
        return top;
    }

    /// <summary>
    /// Finds the bottom of the contiguous water run below top (not going under 1) and the Y range
    /// in which the scaled body stays inside it. Returns false when the column is too short for the
    /// body.
    /// </summary>
    private bool TrySwimHeightRange(World w, int x, int z, int top, out float minY, out float maxY)
    {
        int columnBottom = top;
        while (columnBottom > 1 && w.Get(x, columnBottom - 1, z) == BlockType.Water)
            columnBottom--;
        const float collisionSlack = .002f;
        // Example: water from 15 to 20, bodyMin.Y -0.2 and bodyMax.Y 0.5 at Scale 1 give minY
        // 15.202 and maxY 20.498.
        minY = Math.Max(Math.Max(1.1f, columnBottom + collisionSlack), columnBottom - _bodyMin.Y * Scale + collisionSlack);
        maxY = top + 1f - _bodyMax.Y * Scale - collisionSlack;
        return minY <= maxY;
    }

    /// <summary>
    /// Stores a network pose target and jumps straight to it when asked or when it is more than 12
    /// blocks away (144 is 12 squared).
    /// </summary>
    public void SetNetworkPose(Vector3 position, float yaw, float phase, bool snap)
    {
        NetworkTargetPos = position; NetworkTargetYaw = yaw; NetworkTargetPhase = phase;
        HasNetworkTarget = true;
        if (snap || Vector3.DistanceSquared(Pos, position) > 144f)
        {
            Pos = position; Yaw = yaw; Phase = phase;
        }
    }

    /// <summary>
    /// Eases towards the network target with a frame-rate independent factor: at dt 1/60 about 21%
    /// of the gap is closed each frame.
    /// </summary>
    public void UpdateNetworkPose(float dt)
    {
        if (!HasNetworkTarget || dt <= 0f) return;
        float t = 1f - MathF.Exp(-14f * dt);
        Pos = Vector3.Lerp(Pos, NetworkTargetPos, t);
        // IEEERemainder gives the shortest signed angle, so yaw never spins the long way round.
        Yaw += MathF.IEEERemainder(NetworkTargetYaw - Yaw, MathF.Tau) * t;
        // Legged walkers keep phase wrapped in 0 to 2π and also take the shortest path; wheeled,
        // working or dancing figures blend linearly.
        if (Model.Behavior == Behavior.Walk && !_walkingUsesWheels && !Working && DanceTimer <= 0f)
        {
            Phase = (Phase + MathF.IEEERemainder(NetworkTargetPhase - Phase, MathF.Tau) * t) % MathF.Tau;
            if (Phase < 0f) Phase += MathF.Tau;
        }
        else Phase += (NetworkTargetPhase - Phase) * t;
    }

    /// <summary>
    /// Linear congruential step with wrapping int overflow, returning bits 16–30 scaled to 0..1; 1
    /// is reachable.
    /// </summary>
    private float NextRand() { _rng = _rng * 1103515245 + 12345; return ((_rng >> 16) & 0x7fff) / 32767f; }

    /// <summary>
    /// Runs one frame of motion. The finally block restores the starting pose if the figure left
    /// its surface chart or the height range, and recomputes walking phase, even when motion
    /// throws.
    /// </summary>
    public void Update(World w, float dt)
    {
        var before = Pos;
        // The chart is looked up at the starting position; without one, no restore happens.
        bool hasGroundChart = w.TryGetSurfaceChart(before.X, before.Z, out var chart);
        float phaseBefore = Phase;
        // Captured before motion so the gait decision reflects the state at the start of the
        // frame.
        bool specialGait = WorkTimer > 0f || DanceTimer > 0f;
        try { UpdateMotion(w, dt); }
        finally
        {
            // Keep the old position for this frame when the entity would
            // leave its surface chart or the world's height range.
            if (hasGroundChart && (!chart.Contains(Pos.X, Pos.Z) || Pos.Y < 0 || Pos.Y >= w.Height))
            { Pos = before; _vx = _vz = 0; Moving = false; _timer = 0f; }
            AdvanceGroundWalkingPhase(w, before, phaseBefore, dt, specialGait);
        }
    }

    /// <summary>
    /// Snaps to the ground first, then applies the first matching mode: stationary, dancing,
    /// following (tamed non-swimmers), working, then the model's behaviour.
    /// </summary>
    private void UpdateMotion(World w, float dt)
    {
        SnapGroundedEntityToSurface(w);
        if (Stationary) { Moving = false; return; }
        if (DanceTimer > 0f)
        {
            DanceTimer -= dt;
            Phase += dt * 16f * PhaseSpeed; Moving = true; _vx = _vz = 0;
            return;
        }
        if (Tamed && Model.Behavior != Behavior.Swim)
        {
            UpdateFollow(w, dt);
            return;
        }
        if (Model.Worker)
        {
            if (WorkTimer > 0)
            {
                WorkTimer -= dt; _vx = 0; _vz = 0; Moving = true;
                Phase += dt * 14f * PhaseSpeed;
                // When work ends, the next session waits 6–16 seconds.
                if (WorkTimer <= 0) _workCooldown = 6 + NextRand() * 10;
                return;
            }
            _workCooldown -= dt;
            // The frame that starts work still falls through to normal movement; work animation
            // begins next frame.
            if (_workCooldown <= 0) WorkTimer = 3.5f + NextRand() * 4f;
        }
        switch (Model.Behavior)
        {
            case Behavior.Fly: UpdateFly(w, dt); break;
            case Behavior.Climb: UpdateClimb(w, dt); break;
            case Behavior.Dig: UpdateDig(w, dt); break;
            case Behavior.Swim: UpdateSwim(w, dt); break;
            case Behavior.Hop: UpdateHop(w, dt); break;
            default: UpdateWalk(w, dt); break;
        }
    }

    /// <summary>
    /// Climbers and diggers only touch the ground in state 0, unless tamed or stationary.
    /// </summary>
    public bool ShouldTouchGround => Model.Behavior != Behavior.Fly
        && Model.Behavior != Behavior.Swim
        && (Tamed || Stationary
        || ((Model.Behavior != Behavior.Climb && Model.Behavior != Behavior.Dig) || _state == 0));

    /// <summary>
    /// Returns the Y of the top of the support below feetY, 0 if none or on invalid input. Example:
    /// solid blocks at 3 to 5 and feetY 4.2 give 6; feetY 7.5 over a solid block at 5 also gives 6.
    /// </summary>
    public static int SupportSurfaceNear(World w, int x, int z, float feetY)
    {
        if (w == null || !w.InBounds(x, 0, z) || !float.IsFinite(feetY)) return 0;
        // In part worlds the exact height at the cell centre is used, floored to whole blocks.
        if (w.PartWorld != null)
            return (int)MathF.Floor(SupportSurfaceNearExact(w, x + .5f, z + .5f, feetY));
        int y = Math.Clamp((int)MathF.Floor(feetY), 0, w.Height - 1);
        // If the requested row is solid, first climb above it rather than
        // stopping immediately beneath it.
        if (w.IsSolid(x, y, z))
        {
            while (y + 1 < w.Height && w.IsSolid(x, y + 1, z)) y++;
            return y + 1;
        }
        // Scans downward from the row below feetY for the first solid block.
        for (y--; y >= 0; y--) if (w.IsSolid(x, y, z)) return y + 1;
        return 0;
    }

    /// <summary>
    /// Voxel path: moves the figure to the surface of its column unless the support is air or
    /// water, the surface is wet, or it lies at or below sea level under water. A feet-in-solid
    /// figure is recovered first.
    /// </summary>
    internal void SnapGroundedEntityToSurface(World w)
    {
        if (w == null || !ShouldTouchGround) return;
        if (w.PartWorld != null) { SnapPartGroundedEntity(w); return; }
        int x = (int)MathF.Floor(Pos.X), z = (int)MathF.Floor(Pos.Z);
        if (!w.InBounds(x, 1, z)) return;
        int feetY = (int)MathF.Floor(Pos.Y);
        if (w.InBounds(x, feetY, z) && w.IsSolid(x, feetY, z))
        {
            RecoverFromSolidColumn(w);
            x = (int)MathF.Floor(Pos.X);
            z = (int)MathF.Floor(Pos.Z);
            if (!w.InBounds(x, 1, z)) return;
        }
        int surface = SupportSurfaceNear(w, x, z, Pos.Y);
        if (surface < 1) return;
        var support = w.Get(x, surface - 1, z);
        if (support == BlockType.Air || support == BlockType.Water) return;
        if (w.Get(x, surface, z) == BlockType.Water || surface <= ChunkGen.SeaLayer && w.Get(x, ChunkGen.SeaLayer, z) == BlockType.Water) return;
        // Exact equality: an already grounded figure keeps its pose.
        if (Pos.Y == surface) return;
        var grounded = new Vector3(Pos.X, surface, Pos.Z);
        // The grounded pose must pass the full ground test and stay clear of players, else the
        // figure stays where it is.
        if (!IsGroundPoseSafe(w, grounded, Yaw) || !PlayerSpaceIsClear(grounded, Yaw, grounded, Yaw)) return;
        Pos = grounded;
    }

    /// <summary>
    /// Pulls a figure whose feet are inside a solid block onto nearby dry ground: first a ring
    /// search up to 4 columns away with surfaces near the current height, then straight up its own
    /// column.
    /// </summary>
    public void RecoverFromSolidColumn(World w)
    {
        if (w == null || !ShouldTouchGround) return;
        if (w.PartWorld != null) { RecoverPartIntersection(w); return; }
        int x = (int)MathF.Floor(Pos.X), z = (int)MathF.Floor(Pos.Z), feetY = (int)MathF.Floor(Pos.Y);
        // Only acts when the feet cell is solid.
        if (!w.InBounds(x, feetY, z) || !w.IsSolid(x, feetY, z)) return;

        // Another entity or scalar marching can briefly carry this body through a wall or
        // ceiling. Prefer a nearby floor even when its visual centre rounds to an adjacent
        // column; this avoids bouncing between the column boundaries in a narrow cave.
        for (int ring = 1; ring <= 4; ring++)
            for (int dx = -ring; dx <= ring; dx++)
                for (int dz = -ring; dz <= ring; dz++)
                {
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
                    int nx = x + dx, nz = z + dz;
                    if (!w.InBounds(nx, feetY, nz)) continue;
                    int ny = SupportSurfaceNear(w, nx, nz, Pos.Y + .5f);
                    // Do not treat a cave ceiling several blocks away as an eligible original floor.
                    if (ny < Math.Max(1, feetY - 3) || ny > feetY + 1 || w.IsSolid(nx, ny, nz)) continue;
                    // The cell above the new floor must also be open, giving at least two blocks
                    // of headroom.
                    if (ny + 1 < w.Height && w.IsSolid(nx, ny + 1, nz)) continue;
                    var support = w.Get(nx, ny - 1, nz);
                    if (support is BlockType.Air or BlockType.Water) continue;
                    if (w.Get(nx, ny, nz) == BlockType.Water) continue;
                    if (ny <= ChunkGen.SeaLayer && w.Get(nx, ChunkGen.SeaLayer, nz) == BlockType.Water) continue;

                    // Recovered figures stand at the cell centre and stop following and moving.
                    var recovered = new Vector3(nx + .5f, ny, nz + .5f);
                    if (!IsGroundPoseSafe(w, recovered, Yaw) || !PlayerSpaceIsClear(recovered, Yaw, recovered, Yaw)) continue;
                    Pos = recovered;
                    FollowTarget = Pos;
                    LeashCenter = Pos;
                    Moving = false;
                    return;
                }

        // Every nearby column can be solid. Never chase a mob deeper; send that
        // mob to the dry surface above it.
        int surface = SupportSurfaceNear(w, x, z, Pos.Y);
        // The surface must be strictly above the feet and inside the world.
        if (surface <= feetY || surface >= w.Height) return;
        var block = w.Get(x, surface - 1, z);
        if (block is BlockType.Air or BlockType.Water) return;
        if (w.Get(x, surface, z) == BlockType.Water) return;
        var grounded = new Vector3(Pos.X, surface, Pos.Z);
        if (!IsGroundPoseSafe(w, grounded, Yaw) || !PlayerSpaceIsClear(grounded, Yaw, grounded, Yaw)) return;
        Pos = grounded;
    }

    /// <summary>
    /// Moves a tamed figure towards FollowTarget while it is between 7.5 and 40 blocks from
    /// LeashCenter. It goes faster beyond 14, and if blocked more than 9.5 away it jumps to
    /// FollowTarget.
    /// </summary>
    private void UpdateFollow(World w, float dt)
    {
        float fromHomeX = LeashCenter.X - Pos.X, fromHomeZ = LeashCenter.Z - Pos.Z;
        float home = MathF.Sqrt(fromHomeX * fromHomeX + fromHomeZ * fromHomeZ);
        if (home > 40f) { Moving = false; return; }
        if (home <= 7.5f) { Moving = false; return; }
        float dx = FollowTarget.X - Pos.X, dz = FollowTarget.Z - Pos.Z;
        float d = MathF.Sqrt(dx * dx + dz * dz);
        if (d < 0.3f) { Moving = false; return; }
        // Example: 20 blocks out moves at 3.2 blocks per second, 10 blocks out at 1.4.
        float speed = home > 14f ? 3.2f : 1.4f;
        _vx = dx / d * speed;
        _vz = dz / d * speed;
        Moving = TryMoveOnDryGround(w, new(_vx * dt, 0, _vz * dt), 2f, footprintSupport: false);
        if (!Moving)
        {
            if (home > 9.5f) TeleportToOwnSpot(w);
            return;
        }
        Phase += dt * 9 * PhaseSpeed;
    }

    /// <summary>
    /// Jumps to dry ground at FollowTarget (up to 2 up or 4 down) if that spot is clear of players;
    /// otherwise stays.
    /// </summary>
    private void TeleportToOwnSpot(World w)
    {
        if (TryDryPosition(w, FollowTarget, FollowTarget.Y, 2, 4, out var dry, false)
            && PlayerSpaceIsClear(dry, Yaw, dry, Yaw))
            Pos = dry;
    }

    /// <summary>
    /// One wander frame: Wander picks velocity, TryMoveOnDryGround applies it. Returns whether the
    /// figure stands validly afterwards, which gates hopping, climbing and digging.
    /// </summary>
    private bool WanderOnDryGround(World w, float dt, float phaseRate)
    {
        var previousYaw = Yaw;
        // Wander may set Yaw to the new direction, but the move computes its own heading, so the
        // old yaw is put back first.
        Wander(dt);
        Yaw = previousYaw;
        // An idle figure reports whether its current pose still has dry feet and a clear body.
        if (_vx == 0 && _vz == 0)
        {
            Moving = false;
            return FeetAreDry(w, Pos, Yaw, 4f)
                && BodyIsClear(w, Pos, Yaw);
        }

        Moving = TryMoveOnDryGround(w, new(_vx * dt, 0, _vz * dt), 1f);
        if (!Moving)
        {
            Yaw = previousYaw;
            // A blocked move reverses velocity and holds it for 1.5 seconds.
            Bounce();
            return false;
        }
        Phase += dt * phaseRate * PhaseSpeed;
        return true;
    }

    private void UpdateWalk(World w, float dt)
    {
        WanderOnDryGround(w, dt, 9f);
    }

    /// <summary>
    /// Walks like a wanderer, then sets height to the exact ground plus a hop of up to 0.45
    /// following sin(Phase); example: Phase π/2 gives the full 0.45.
    /// </summary>
    private void UpdateHop(World w, float dt)
    {
        if (!WanderOnDryGround(w, dt, 7f)) return;
        float groundY = SupportSurfaceNearExact(w, Pos.X, Pos.Z, Pos.Y);
        float bounce = Moving ? MathF.Max(0f, MathF.Sin(Phase) * 0.45f) : 0f;
        var bounced = new Vector3(Pos.X, groundY + bounce, Pos.Z);
        // A hop that would hit something is flattened to ground level.
        Pos.Y = BodyIsClear(w, bounced, Yaw) ? bounced.Y : groundY;
    }

    /// <summary>
    /// Fliers pick a new heading and speed (2.2–3.8) every 3–7 seconds and glide at about 7 blocks
    /// over the ground or sea level, bobbing ±1.2. No collision tests are made.
    /// </summary>
    private void UpdateFly(World w, float dt)
    {
        _timer -= dt;
        if (_timer <= 0)
        {
            _timer = 3 + NextRand() * 4;
            float a = NextRand() * MathF.Tau;
            float speed = 2.2f + NextRand() * 1.6f;
            _vx = MathF.Cos(a) * speed;
            _vz = MathF.Sin(a) * speed;
            Yaw = MathF.Atan2(_vx, _vz);
        }
        Moving = true;
        Phase += dt * 16f * PhaseSpeed;
        float nx = Pos.X + _vx * dt, nz = Pos.Z + _vz * dt;
        // Leaving the 2-block world margin reverses and holds the heading for 1.5 seconds.
        if (!InsideWorld(w, nx, nz)) { _vx = -_vx; _vz = -_vz; _timer = 1.5f; return; }
        Pos.X = nx; Pos.Z = nz;
        float flyHeight = Math.Max(w.GroundHeight((int)MathF.Floor(nx), (int)MathF.Floor(nz)), ChunkGen.SeaLayer) + 7f + MathF.Sin(Phase * 0.5f) * 1.2f;
        // Eases towards the target height at a rate of 3 per second; at dt 0.016 about 4.8% of the
        // gap is closed.
        Pos.Y += (flyHeight - Pos.Y) * MathF.Min(1f, dt * 3f);
    }

    /// <summary>
    /// State machine: 0 wanders and every 4–8 seconds looks for an oak log column within 3 blocks;
    /// 1 climbs beside it at 2 blocks per second; 2 rests 1.5 seconds at the top; 3 descends and
    /// steps away.
    /// </summary>
    private void UpdateClimb(World w, float dt)
    {
        _stateTimer -= dt;
        if (_state == 0)
        {
            if (!WanderOnDryGround(w, dt, 9f)) return;
            if (_stateTimer <= 0)
            {
                _stateTimer = 4 + NextRand() * 4;
                // Search the surrounding columns for a log stack to climb.
                for (int dx = -3; dx <= 3; dx++)
                    for (int dz = -3; dz <= 3; dz++)
                    {
                        // Cast truncation picks the column; the first log found in dx-then-dz
                        // order wins.
                        int tx = (int)Pos.X + dx, tz = (int)Pos.Z + dz;
                        int groundY = w.GroundHeight(tx, tz);
                        if (w.Get(tx, groundY, tz) != BlockType.OakLog) continue;
                        int top = groundY;
                        // Follows the stack upward so _climbTopY ends on the highest log.
                        for (; top < w.Height && w.Get(tx, top, tz) == BlockType.OakLog; top++) { }
                        _climbX = tx; _climbZ = tz;
                        _climbTopY = top - 1;
                        _state = 1;
                        return;
                    }
            }
        }
        else if (_state == 1)
        {
            Moving = true;
            Phase += dt * 8;
            Pos.X = _climbX + 0.5f + _climbSide * 0.55f;
            Pos.Z = _climbZ + 0.5f;
            Pos.Y += 2 * dt;
            // Faces the log: side -1 stands 0.55 towards -X and yaw π/2 points to +X.
            Yaw = MathF.Atan2(-_climbSide, 0);
            if (Pos.Y >= _climbTopY) { _state = 2; _stateTimer = 1.5f; }
        }
        else if (_state == 2)
        {
            Moving = false;
            if (_stateTimer <= 0) _state = 3;
        }
        else
        {
            Moving = true;
            Phase += dt * 8;
            Pos.Y -= 2 * dt;
            int groundY = w.GroundHeight(_climbX, _climbZ);
            if (Pos.Y <= groundY)
            {
                Pos.Y = groundY; _state = 0; _stateTimer = 3;
                // Lands 1.2 from the column centre on the climbing side.
                Pos.X = _climbX + 0.5f + _climbSide * 1.2f;
                Pos.Z = _climbZ + 0.5f;
            }
        }
    }

    /// <summary>
    /// State machine: 0 wanders until the timer expires; 1 sinks about 3 blocks; 2 waits 2–4
    /// seconds underground and picks an exit; 3 rises to the surface and re-checks it.
    /// </summary>
    private void UpdateDig(World w, float dt)
    {
        _stateTimer -= dt;
        if (_state == 0)
        {
            if (!WanderOnDryGround(w, dt, 9f)) return;
            if (_stateTimer <= 0) { _digOrigin = Pos; _digSurfaceY = Pos.Y; _state = 1; _stateTimer = 0.5f; }
        }
        else if (_state == 1)
        {
            Moving = false;
            // Sinks 6 blocks per second for about 0.5 seconds, without collision tests.
            Pos.Y -= 6f * dt;
            if (_stateTimer <= 0) { _state = 2; _stateTimer = 2f + NextRand() * 2f; }
        }
        else if (_state == 2)
        {
            Moving = false;
            if (_stateTimer <= 0)
            {
                // Resurface at a nearby dry spot above stone, cobblestone or sand;
                // fall back to the original dig spot.
                float theta = NextRand() * MathF.Tau;
                float distance = 3f + NextRand() * 4f;
                // The target is 3–7 blocks away at a random angle, truncated to whole columns.
                int targetX = (int)Pos.X + (int)(MathF.Cos(theta) * distance);
                int targetZ = (int)Pos.Z + (int)(MathF.Sin(theta) * distance);
                // The second TryDryPosition is the body of the first if, so it runs only when the
                // random exit fails or is not on stone, cobblestone or sand, and it overwrites
                // destination with a spot at the dig origin.
                if (!TryDryPosition(w, new(targetX + .5f, _digOrigin.Y, targetZ + .5f), _digOrigin.Y,
                        1, 4, out var destination, false) || w.Get(targetX, (int)destination.Y - 1, targetZ) is not
                        (BlockType.Stone or BlockType.Cobblestone or BlockType.Sand))
                    if (!TryDryPosition(w, _digOrigin, _digOrigin.Y, 1, 4, out destination, false))
                {
                    _stateTimer = 1;   // retry another direction instead of heaving through terrain
                    return;
                }
                _digSurfaceY = destination.Y;
                // Starts one block under the exit so state 3 can rise into it.
                Pos = destination - Vector3.UnitY;
                _state = 3;
                _stateTimer = 0.4f;
            }
        }
        else
        {
            Moving = false;
            Pos.Y += 6f * dt;
            if (Pos.Y >= _digSurfaceY)
            {
                // The exit is re-validated on arrival because the world or players may have
                // changed while underground.
                if (!TryDryPosition(w, Pos, _digSurfaceY, 1, 4, out var emerged, false))
                {
                    Pos.Y = _digSurfaceY - 1;   // remain below; never create a mid-block pose
                    _state = 2;
                    _stateTimer = 1;
                    return;
                }
                Pos = emerged;
                _state = 0;
                _stateTimer = 6 + NextRand() * 6;
            }
        }
    }

    // Sharks and sea turtles are visibly volumetric; their whole body must stay in water.
    private bool NeedsWholeWaterVolume => Model.Name is "Haai" or "Zeeschildpad";

    /// <summary>
    /// Whole-volume swimmers need every frame simulated, since their depth drift and clearance
    /// depend on continuous steps.
    /// </summary>
    internal bool RequiresContinuousSwimmingUpdates
        => Model.Behavior == Behavior.Swim && NeedsWholeWaterVolume;

    public bool IsSwimPoseSafe(World w) => IsSwimPoseSafe(w, Pos);

    /// <summary>
    /// A swim pose needs water in the origin's cell and a body clear of solids, and fully in water
    /// for whole-volume swimmers.
    /// </summary>
    public bool IsSwimPoseSafe(World w, Vector3 position)
    {
        return w != null && Model.Behavior == Behavior.Swim
            && IsFinite(position)
            && w.Get((int)MathF.Floor(position.X), (int)MathF.Floor(position.Y), (int)MathF.Floor(position.Z))
               == BlockType.Water
            && BodyIsClear(w, position, Yaw, NeedsWholeWaterVolume);
    }

    /// <summary>
    /// Per-name swim speed range and turn rate in radians per second; names not listed get 0.6–1
    /// and 1.35.
    /// </summary>
    private void SwimProfile(out float minSpeed, out float maxSpeed, out float turnRate)
    {
        switch (Model.Name)
        {
            // Speeds are blocks/second.
            case "Haai": minSpeed = 1.05f; maxSpeed = 1.45f; turnRate = 0.85f; break;
            case "Zeeschildpad": minSpeed = 0.25f; maxSpeed = 0.42f; turnRate = 0.6f; break;
            case "Dolfijn" or "Vinvis": minSpeed = 0.85f; maxSpeed = 1.25f; turnRate = 0.85f; break;
            case "Zeepaardje": minSpeed = 0.23f; maxSpeed = 0.4f; turnRate = 0.75f; break;
            case "Zeester": minSpeed = 0.12f; maxSpeed = 0.22f; turnRate = 0.6f; break;
            case "Inktvis" or "Pufferfish" or "Babyoctopus": minSpeed = 0.35f; maxSpeed = 0.65f; turnRate = 1f; break;
            default: minSpeed = 0.6f; maxSpeed = 1f; turnRate = 1.35f; break;
        }
    }

    /// <summary>
    /// Finds where a swimmer moving to x, z should sit: the top of the water column nearest its
    /// current height (searched up to 4 blocks, upward first on ties), at its swim depth. The
    /// vertical path there must stay in water and clear.
    /// </summary>
    private bool TrySwimPosition(World w, float x, float z, float stepTime, out Vector3 position)
    {
        position = default;
        if (!InsideWorld(w, x, z)) return false;
        int cellX = (int)MathF.Floor(x), cellZ = (int)MathF.Floor(z);
        int surface = -1;
        for (int distance = 0; distance <= 4 && surface < 0; distance++)
        {
            int up = (int)MathF.Floor(Pos.Y) + distance;
            int down = (int)MathF.Floor(Pos.Y) - distance;
            if (up >= 1 && up < w.Height && w.Get(cellX, up, cellZ) == BlockType.Water) surface = up;
            else if (down >= 1 && down < w.Height && w.Get(cellX, down, cellZ) == BlockType.Water) surface = down;
        }
        if (surface < 0) return false;
        while (surface + 1 < w.Height && w.Get(cellX, surface + 1, cellZ) == BlockType.Water) surface++;
        // Target depth for that column before any whole-volume adjustment.
        float targetY = SwimYForSurface(w, cellX, cellZ, surface);
        if (NeedsWholeWaterVolume)
        {
            // Swim depth drifts slowly over time instead of bobbing per stroke.
            float amplitude = Model.Name == "Haai" ? .18f : .1f;
            // The seed's low 10 bits give each figure its own drift phase; the drift repeats about
            // every 11.4 seconds.
            float offset = (AppearanceSeed & 1023) * (MathF.Tau / 1024f);
            targetY += MathF.Sin(_swimTime * .55f + offset) * amplitude;
            // Keep the hull inside the water column and limit the vertical speed.
            if (!TrySwimHeightRange(w, cellX, cellZ, surface, out float minimumY, out float maximumY)) return false;
            targetY = Math.Clamp(targetY, minimumY, maximumY);
            // Vertical speed is limited to 0.22 blocks per second over this sub-step.
            targetY = Pos.Y + Math.Clamp(targetY - Pos.Y, -.22f * stepTime, .22f * stepTime);
        }
        position = new Vector3(x, targetY, z);
        // The whole displaced body must remain in contiguous water along the
        // vertical path, sampled in small steps.
        int clearanceSteps = Math.Max(1, (int)MathF.Ceiling(MathF.Abs(targetY - Pos.Y) / .2f));
        // More than 32 samples means a vertical change beyond 6.4 blocks, which is refused.
        if (clearanceSteps > 32) return false;
        for (int i = 1; i <= clearanceSteps; i++)
        {
            // Each sample must keep the origin in water and the body clear, so a swimmer cannot
            // pass through a thin ledge.
            var sample = new Vector3(x, Pos.Y + (targetY - Pos.Y) * i / clearanceSteps, z);
            if (w.Get(cellX, (int)MathF.Floor(sample.Y), cellZ) != BlockType.Water
                || !BodyIsClear(w, sample, Yaw, NeedsWholeWaterVolume)) return false;
        }
        return true;
    }

    /// <summary>
    /// Steers a swimmer: every 3–6 seconds a new heading within about ±1.05 rad and a new speed.
    /// Speed eases at 0.65 per second and turning is limited by the profile. The frame is split
    /// into sub-steps; a blocked step ends the frame, and the figure turns away and slows to
    /// minimum speed.
    /// </summary>
    private void UpdateSwim(World w, float dt)
    {
        Moving = false;
        if (w == null || !float.IsFinite(dt) || dt <= 0) return;
        // Long frames are capped to one second of motion.
        dt = Math.Min(dt, 1);
        if (!IsFinite(Pos) || !float.IsFinite(Yaw)) return;
        SwimProfile(out float minSpeed, out float maxSpeed, out float turnRate);
        if (!_swimStarted)
        {
            _swimStarted = true;
            _swimHeading = Yaw;
            _swimSpeed = _swimTargetSpeed = (minSpeed + maxSpeed) * 0.5f;
            _swimTimer = .5f + NextRand();
        }
        _swimTime += dt;
        _swimTimer -= dt;
        if (_swimTimer <= 0)
        {
            _swimTimer = 3 + NextRand() * 3;
            _swimHeading = Yaw + (NextRand() - 0.5f) * 2.1f;
            _swimTargetSpeed = minSpeed + NextRand() * (maxSpeed - minSpeed);
        }
        // Example: target 1.0, speed 0.6, dt 0.1 changes speed by at most 0.065.
        _swimSpeed += Math.Clamp(_swimTargetSpeed - _swimSpeed, -.65f * dt, .65f * dt);
        float headingDelta = Math.Clamp(MathF.IEEERemainder(_swimHeading - Yaw, MathF.Tau), -turnRate * dt, turnRate * dt);
        // A fast enough turn can swing a long hull around a cell boundary even when its
        // centre is unmoved. Test and commit the path in sub-steps of about 0.15 blocks,
        // including those induced by heading rotation, using at most 32 sub-steps.
        int envelopeSteps = Math.Clamp((int)MathF.Ceiling(
            (_swimSpeed * dt + MathF.Abs(headingDelta) * _horizontalRadius) / .15f), 1, 32);
        // Example: speed 1, dt 0.1, turn 0.1 rad, radius 1 give (0.1 + 0.1) / 0.15, rounded up to
        // 2 sub-steps.
        float stepTime = dt / envelopeSteps;
        float stepTurn = headingDelta / envelopeSteps;
        bool blocked = false;
        for (int step = 0; step < envelopeSteps; step++)
        {
            float previousYaw = Yaw;
            Yaw += stepTurn;
            // Turning alone can swing the body into a wall, so each partial turn is tested before
            // moving.
            if (!BodyIsClear(w, Pos, Yaw, NeedsWholeWaterVolume))
            {
                Yaw = previousYaw;
                blocked = true;
                break;
            }
            // Heading uses sin for X and cos for Z, the same convention as Atan2(X, Z) in the
            // walkers.
            float nextX = Pos.X + MathF.Sin(Yaw) * _swimSpeed * stepTime;
            float nextZ = Pos.Z + MathF.Cos(Yaw) * _swimSpeed * stepTime;
            if (!TrySwimPosition(w, nextX, nextZ, stepTime, out var next))
            {
                blocked = true;
                break;
            }
            Pos = next; Moving = true;
            Phase += stepTime * 6f * PhaseSpeed;
        }
        if (blocked)
        {
            // The turn-away is only set when more than 0.8 seconds remain, so repeated blocks in
            // quick succession do not keep rotating the target heading.
            if (_swimTimer > 0.8f)
            {
                float sign = (AppearanceSeed & 1) == 0 ? 1f : -1f;
                _swimHeading = Yaw + sign * 2.1f;
                _swimTimer = 0.8f;
            }
            _swimTargetSpeed = minSpeed;
        }
    }

    /// <summary>
    /// Every 2–6 seconds either stops (35% chance) or picks a random direction at 0.8–2 blocks per
    /// second and faces it.
    /// </summary>
    private void Wander(float dt)
    {
        _timer -= dt;
        if (_timer <= 0)
        {
            _timer = 2 + NextRand() * 4;
            if (NextRand() < 0.35f) { _vx = _vz = 0; return; }
            float a = NextRand() * MathF.Tau;
            float speed = 0.8f + NextRand() * 1.2f;
            _vx = MathF.Cos(a) * speed; _vz = MathF.Sin(a) * speed;
            Yaw = MathF.Atan2(_vx, _vz);
        }
    }

    /// <summary>
    /// Reverses the current velocity and keeps it for 1.5 seconds before Wander picks again.
    /// </summary>
    private void Bounce() { _vx = -_vx; _vz = -_vz; _timer = 1.5f; }

    /// <summary>
    /// Inclusive 2-block margin: with SizeX 64, X from 2 to 62 is inside.
    /// </summary>
    private bool InsideWorld(World w, float nx, float nz)
        => nx >= 2 && nz >= 2 && nx <= w.SizeX - 2 && nz <= w.SizeZ - 2;

    // Called by Update after each motion step: advances the walking gait phase
    // from the horizontal distance actually travelled.
    internal void AdvanceGroundWalkingPhase(World world, Vector3 before, float phaseBefore, float dt, bool specialGait = false)
    {
        // Wheeled, non-walking, working or dancing figures keep whatever phase their motion set.
        if (_walkingUsesWheels || Model.Behavior != Behavior.Walk || specialGait || WorkTimer > 0 || DanceTimer > 0) return;
        if (!float.IsFinite(phaseBefore)) phaseBefore = 0f;
        // Restoring the pre-frame phase discards any phase change made during motion, so for
        // walkers the gait depends on distance only.
        Phase = phaseBefore;
        // Invalid or long frames (over 0.25 seconds) leave the phase unchanged.
        if (!ShouldTouchGround || !float.IsFinite(dt) || dt <= 0 || dt > .25f) return;

        Vector3 displacement = Pos - before;
        float planarDistance = new Vector2(displacement.X, displacement.Z).Length();
        // A horizontal jump over 1.5 blocks or a vertical one over 0.65 (snaps, teleports, network
        // jumps) resets the gait to 0.
        if (!float.IsFinite(planarDistance) || planarDistance > 1.5f
            || !float.IsFinite(displacement.Y) || MathF.Abs(displacement.Y) > .65f)
        {
            Phase = 0f;
            return;
        }
        if (!Moving || planarDistance < .0001f) return;

        // One full gait cycle covers 1.4 × _walkingScale blocks, scaled further by
        // PlayerBody.SetFigureScale in the parts edition.
        float scale = 1.4f * _walkingScale * (world.Edition == WorldEdition.Parts ? PlayerBody.SetFigureScale : 1);
        // Example: _walkingScale 1 outside the parts edition and 0.7 blocks moved advance phase by
        // π.
        Phase = (phaseBefore + planarDistance * MathF.Tau / scale) % MathF.Tau;
    }

    /// <summary>
    /// Gives the range of fixedPart + cosine·cos t + sine·sin t for t between -limit and limit.
    /// That equals fixedPart + R·cos(t − φ) with φ = atan2(sine, cosine), so the extremes are at
    /// the two ends or at φ and φ + π when those fall inside.
    /// </summary>
    internal static void SweptRange(float fixedPart, float cosine, float sine, float limit, out float low, out float high)
    {
        float first = fixedPart + cosine * MathF.Cos(-limit) + sine * MathF.Sin(-limit);
        float second = fixedPart + cosine * MathF.Cos(limit) + sine * MathF.Sin(limit);
        low = MathF.Min(first, second); high = MathF.Max(first, second);
        float direction = MathF.Atan2(sine, cosine);
        for (int phase = 0; phase < 2; phase++)
        {
            // Example: cosine 1, sine 0, limit 0.3: the ends give about 0.955, the angle 0 is
            // inside and gives 1, π is outside, so the range is 0.955 to 1.
            float angle = MathF.IEEERemainder(direction + phase * MathF.PI, MathF.Tau);
            if (MathF.Abs(angle) > limit) continue;
            float extremum = fixedPart + cosine * MathF.Cos(angle) + sine * MathF.Sin(angle);
            low = MathF.Min(low, extremum); high = MathF.Max(high, extremum);
        }
    }
}
