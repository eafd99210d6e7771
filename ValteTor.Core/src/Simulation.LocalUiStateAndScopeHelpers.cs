/*
 * Small helpers for the Simulation partial class. They map local offsets into world frames such as
 * lowered frames, slopes, parks and part frames. They test overlaps and proximity for feet, hulls,
 * bites and boxes, parse text fields into numbers and vectors, and build failed reports. Many
 * helpers take their context as a ref scope struct, so a caller fills it once and reuses it across
 * calls; ThemeParkRidePartOverlaps and PlayerOccupiesBlock build such scopes from plain arguments.
 * Shared state touched here includes the ambient route list, the prefab caches and the
 * figure-encounter visitor sets.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Per-local-player UI state. The index fields start at -1, while counters, distances and flags
    /// start at zero or false; only Arrow starts at a non-zero value, 4.
    /// </summary>
    private sealed class LocalUiState
    {
        public Vector3? Waypoint;
        public Vector3? FigureWaypoint;
        public int Vehicle = -1;
        public int TreasureIndex = -1;
        public int Remote = -1;
        public int FollowFigure = -1;
        public int TargetEncounters;
        public int Rotation;
        public float Arrow = 4f;
        public float FigureArrow;
        public float FigureDistance;
        public bool Quest, MiniGame, Treasure, Armed, Near, Visit, Revealed, Cockpit, Assist;
        public string FocusedQuest;
        public FigureSeries Series;
    }
    /// <summary>
    /// The local point (6, 1.2, 18) maps exactly onto a.low. Larger z moves along -forward, so z
    /// past 18 goes backwards from low.
    /// </summary>
    private static Vector3 LoweredFramePoint(float x, float y, float z, ref LoweredFrame a) { return a.low + a.right * (x - 6f) - a.forward * (z - 18f) + Vector3.UnitY * (y - 1.2f); }
    internal static float FlatDistance(Vector3 a, Vector3 b) { return Vector2.Distance(new Vector2(a.X, a.Z), new Vector2(b.X, b.Z)); }
    private static void NudgeFromFeet(Vector3 feet, ref FeetNudge a)
    {
        // Feet on a different floor, more than 1.6 above or below the pose,
        // never nudge it.
        if (MathF.Abs(feet.Y - a.pose.Position.Y) > 1.6f) return;
        Vector3 delta = feet - a.pose.Position; delta.Y = 0f;
        float m = delta.Length();
        if (m >= 1.6f) return;
        // Feet on the right side push negative and feet on the left push positive. The ease input
        // runs from 0 at a distance of 0.5 to 1 at 1.6, which is the cutoff above; below 0.5 the
        // input goes negative.
        float d = (Vector3.Dot(delta, a.right) >= 0f ? -1 : 1) * 0.75f * (1f - AmbientEase((m - 0.5f) / 1.1f));
        // Only the strongest push is kept, so several nearby feet do not add up.
        if (MathF.Abs(d) > MathF.Abs(a.displacement)) a.displacement = d;
    }
    private Vector3 SlopePoint(float x, float y, float z, ref SlopeScope a) { Vector3 b = BrickPartPlacement.Rotate(new Vector3(x, y, z), a.slope.QuarterTurns); return b + new Vector3(a.slope.X, a.slope.BaseY, a.slope.Z); }
    private static Vector3 ParkPoint(float x, float z, ref ParkScope a) { return new Vector3(a.park.X + 0.5f, a.park.BaseY + 1.1f, a.park.Z + 0.5f) + BrickPartPlacement.Rotate(new Vector3(x, 0f, z), a.park.QuarterTurns); }
    private void AddAmbientRoute(string key, AmbientLifeKind kind, Vector3 a, Vector3 b, float offset, AmbientLifeActivity stopA, AmbientLifeActivity stopB, [Optional, DefaultParameterValue(0f)] float facing, ref SlopeScope c)
    {
        // The route list is capped at 64 in the Parts edition and at 32 otherwise; a route past
        // the cap is dropped without notice.
        if (_ambientLifeRoutes.Count >= (Edition == WorldEdition.Parts ? 64 : 32)) return;
        // The seed depends only on WorldSeed, so every route in one world gets the same extra
        // phase; routes differ only through offset.
        uint seed = unchecked((uint)(WorldSeed * 747796405 + 2891336453u));
        // (seed & 1023) / 1024 lies in [0, 1), so this adds between 0 and just under 23 to offset.
        float phase = offset + (seed & 1023u) / 1024f * 23f;
        // Colours cycle by the current route count; for example, with 7 routes already stored, 7 %
        // 5 = 2 gives WoolGreen.
        Tile colour = (_ambientLifeRoutes.Count % 5) switch { 0 => Tile.WoolRed, 1 => Tile.WoolBlue, 2 => Tile.WoolGreen, 3 => Tile.WoolPurple, _ => Tile.WoolYellow };
        _ambientLifeRoutes.Add(new AmbientLifeRoute(key, kind, a, b, phase, stopA, stopB, colour, facing));
    }
    private readonly record struct AmbientGroundRoute(long Revision, BrickPartWorld Parts, long PartRevision, AmbientLifeRoute Route, bool Clear);
    private readonly partial record struct AmbientLifeRoute(string Key, AmbientLifeKind Kind, Vector3 A, Vector3 B, float Phase, AmbientLifeActivity StopA, AmbientLifeActivity StopB, Tile Colour, float FacingYaw);
    /// <summary>
    /// Only locals 1 to 4 own a cache slot (index local - 1), and that slot is cleared; the failed
    /// target repeats point in each of its point fields.
    /// </summary>
    private BrickPartPrefabBuildTarget FailPrefabTarget(string reason, [Optional] Vector3 point, ref PrefabAimScope a) { if (a.local >= 1 && a.local <= 4) _brickPrefabCaches[a.local - 1] = null; return new BrickPartPrefabBuildTarget(false, point, reason, 0, 0, 0, 0, a.turn, point, point, 0L); }
    private bool TrySurfaceExit(int dx, int dz, out Vector3 result, ref SurfaceExitScope a)
    {
        // The exit cell must keep a Player.HalfW margin inside the 0..16384 world square on
        // both axes, otherwise the footprint probe below would reach outside the map.
        result = default; float x = a.bx + dx + 0.5f, z = a.bz + dz + 0.5f;
        if (x - Player.HalfW < 0f || z - Player.HalfW < 0f || x + Player.HalfW >= 16384f || z + Player.HalfW >= 16384f) return false;
        if (!SurfaceChartSearchCellFits(a.vehicle, (int)MathF.Floor(x), (int)MathF.Floor(z))) return false;
        // Support is searched under the player's footprint square, from 0.2 above the vehicle's Y
        // down to 1.5 below it, floored at 0.
        float? h = World.PartSupportHeight(new Vector2(x - Player.HalfW, z - Player.HalfW), new Vector2(x + Player.HalfW, z + Player.HalfW), a.vehicle.Y + .2f, MathF.Max(0, a.vehicle.Y - 1.5f));
        if (!h.HasValue) return false; result = new(x, h.Value, z);
        if (a.avoidHull is { } hull)
        {
            // The exit offset is rotated by the vehicle yaw into hull-local coordinates.
            float c = MathF.Cos(a.vehicleYaw), s = MathF.Sin(a.vehicleYaw);
            float dx2 = x - a.vehicle.X, dz2 = z - a.vehicle.Z;
            float localX = dx2 * c - dz2 * s, localZ = dx2 * s + dz2 * c;
            // This widens the player's half width to cover the rotated square; at a 45° yaw c and
            // s are about 0.707, so halfX is about 1.414 × HalfW.
            float halfX = Player.HalfW * (MathF.Abs(c) + MathF.Abs(s));
            // The exit is refused when the player box overlaps the hull both across, along and
            // vertically, in vehicle space.
            if (MathF.Abs(localX) < hull.HalfWidth + halfX && localZ > hull.MinZ - halfX && localZ < hull.MaxZ + halfX && result.Y + Player.Height > a.vehicle.Y + hull.MinY && result.Y < a.vehicle.Y + hull.MaxY) return false;
        }
        return SurfaceChartExitFits(a.vehicle, result) && IsSafeStandingPosition(result);
    }
    /// <summary>
    /// Layers are 0.2 thick above a.offset, and the -0.02 keeps values just past a boundary in the
    /// lower layer. With offset 0, y = 0.403 gives ceil(1.995) = 2, while y = 0.41 gives ceil(2.03)
    /// = 3.
    /// </summary>
    private static int PaintLayer(float y, ref PaintScope a) { return (int)MathF.Ceiling((y - a.offset) / 0.2f - .02f); }
    private void CityDebugStreet(CityLandscape land, float left, float along) { var edit = new LandEditScope { land = land, left = left }; PaveCrossRoad(along, ref edit); }
    /// <summary>
    /// The road runs 640 along x from a.left at a constant along, 6 wide, in asphalt; the world
    /// takes the edit's dirty regions before Commit is called.
    /// </summary>
    private void PaveCrossRoad(float along, ref LandEditScope a) { var b = a.land.BeginEdit(); b.Road(a.left, along, a.left + 640, along, 6, CityGround.Asphalt); World.ApplyLandscape(b.DirtyRegions); b.Commit(); }
    /// <summary>
    /// (-t.Y, t.X) is the tangent turned a quarter, so side picks the stroke's side and from the
    /// distance. A prop that is blocked or refused by TryAdd is counted in a.left instead of
    /// a.added.
    /// </summary>
    private void PlacePropAlong(float s, int side, CityPropKind kind, float from, float nudge, ref PropStrokeScope a) { var p = a.stroke.Point(s); var t = a.stroke.Tangent(s); var at = p + new Vector2(-t.Y, t.X) * (side * from); CityProp c = CityPropAt(at.X - nudge, at.Y - nudge, kind, 1, 0); if (CityPropBlocked(in c) == null && a.scenery.TryAdd(c, out CityProp r, out _)) a.added.Add(r); else a.left++; }
    /// <summary>
    /// RenumberRoad gives a batch consecutive ids from NextRoadId + i. IsStarterProp holds only
    /// while the stored starter still equals p.
    /// </summary>
    private bool RoadExists(CityRoad r) { return World.Roads.Roads.Contains(r); } private CityRoad[] SameShapeRoads(CityRoad row) { return World.Roads.Roads.Where(road => RoadBuildSameShape(row, road)).ToArray(); } private CityRoad RenumberRoad(CityRoad r, int i) { return r with { Id = World.Roads.NextRoadId + i }; } private bool RoadRecordInvalid(CityRoad r) { return !RoadEditRecordValid(r); } private bool IsStarterProp(CityProp p) { return _dressingStarterProps.TryGetValue(p.Id, out CityProp r) && r == p; } private bool PropRemoved(CityProp q) { return !World.Scenery.TryGet(q.Id, out _); }
    internal static CityRoad CountryCurve(Vector2 a, Vector2 b, Vector2 bend) { return new CityRoad(0, CityRoadKind.Country, CityRoadShape.Curve, CityStud(a.X), CityStud(a.Y), CityStud(b.X), CityStud(b.Y), CityStud(bend.X), CityStud(bend.Y), false); }
    internal static CityRoad CountryLine(Vector2 a, Vector2 b) { return new CityRoad(0, CityRoadKind.Country, CityRoadShape.Line, CityStud(a.X), CityStud(a.Y), CityStud(b.X), CityStud(b.Y), 0, 0, false); }
    /// <summary>
    /// Roads match whether the ends are the same or swapped, provided kind and shape agree.
    /// </summary>
    internal static bool SameRoadEnds(CityRoad a, CityRoad b) { return a.Kind == b.Kind && a.Shape == b.Shape && (a.X0 == b.X0 && a.Z0 == b.Z0 && a.X1 == b.X1 && a.Z1 == b.Z1 || a.X0 == b.X1 && a.Z0 == b.Z1 && a.X1 == b.X0 && a.Z1 == b.Z0); }
    /// <summary>
    /// The projection is clamped to the segment, and a zero-length segment returns a. For p =
    /// (5,5), a = (0,0), b = (10,0): t = 0.5, giving (5,0).
    /// </summary>
    internal static Vector2 ClosestOnSegment(Vector2 p, Vector2 a, Vector2 b) { Vector2 d = b - a; float l = d.LengthSquared(); return a + d * (l > 0f ? Math.Clamp(Vector2.Dot(p - a, d) / l, 0f, 1f) : 0f); }
    private bool ParkedPlaneFits(int x, int z, float heading, ref PlaneChartScope a)
    {
        // Without a chart there is nothing to test, so any spot fits.
        if (!a.charted) return true;
        FlyingHull hull = AirplaneParkedHull with { MaxZ = 64.25f };
        return SurfaceChartVehicleFits(a.chart, new Vector3(x + 0.5f, 0f, z + 0.5f), heading, hull, false);
    }
    internal static CityBuildingSwapReport BuildingSwapFailure(string reason) { return new CityBuildingSwapReport(false, false, false, reason, 0); }
    internal static CityDressingReport DressingFailure(string message) { return new CityDressingReport(false, false, false, message, 0, 0, 0, 0, null, 0, 0, 0); }
    /// <summary>
    /// Counts add onto any existing entries in a.subtract, and duplicates within values each count.
    /// </summary>
    private static void CountPlacements(List<BrickPartPlacement> values, ref PlacementTally a) { foreach (BrickPartPlacement s in values) a.subtract[s] = a.subtract.GetValueOrDefault(s) + 1; }
    private void AddFigureVisitor(int peer, int local, Vector3 position)
    {
        // Peers must be 1 to 256 and locals 1 to 4. The active-visitor set also refuses a pair
        // that was already added.
        if (peer is < 1 or > 256 || local is < 1 or > 4 || !ValidFigureSeeker(position) || !_figureEncounterActiveVisitors.Add((peer, local))) return;
        string identity = FigureVisitorIdentity;
        // Peer 1 uses FigureVisitorIdentity; other peers use their stored identity.
        if (peer != 1 && !_figureEncounterPeerIdentities.TryGetValue(peer, out identity))
        {
            // A peer with no stored identity is skipped while an input batch is present; otherwise
            // a fresh 32-hex-digit GUID is stored and reused on later calls.
            if (_hasFigureInputBatch) return;
            _figureEncounterPeerIdentities.Add(peer, identity = Guid.NewGuid().ToString("N"));
        }
        _figureEncounterVisitors.Add((peer, local, position, FigureEncounterVisitorDriving(peer, local), identity));
    }
    internal static bool IsFiniteVector(Vector3 v) { return float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z); }
    /// <summary>
    /// a/b are the min/max of one box and c/d of the other; strict comparisons mean boxes that only
    /// touch faces do not overlap.
    /// </summary>
    internal static bool BoxesOverlap(Vector3 a, Vector3 b, Vector3 c, Vector3 d) { return a.X < d.X && b.X > c.X && a.Y < d.Y && b.Y > c.Y && a.Z < d.Z && b.Z > c.Z; }

    internal static (Vector3 Min, Vector3 Max)[] OwnModelBoxes(string id)
    {
        // The out value is returned whether or not the lookup succeeded.
        CityOwnModels.TryGetBoxes(id, out var boxes);

        return boxes;
    }


    private void AddVisitorEncounter(int peer, int local, string identity, ref SnapshotScope a)
    {
        FigureVisitorProgress profile = FigureVisitorProfile(identity, local, true);
        // Counts is cloned, so the snapshot does not share its array with the profile. A null
        // profile adds nothing.
        if (profile != null) a.snapshot.FigureVisitorEncounters.Add(new NetFigureVisitorEncounterState(peer, local, profile.Mask, (int[])profile.Counts.Clone(), profile.Sequence, profile.LastIndex, profile.LastWorldSequence));
    }
    /// <summary>
    /// The player box spans HalfW on each side horizontally and runs from the feet up by height.
    /// </summary>
    private static bool OverlapsBite(Vector3 feet, float height, ref BiteScope a) { return CakeEating.Overlaps(a.before, a.x, a.y, a.z, feet - new Vector3(Player.HalfW, 0f, Player.HalfW), feet + new Vector3(Player.HalfW, height, Player.HalfW)); }
    internal static CityRoadBuildReport RoadBuildFailure(string text) { return new CityRoadBuildReport(false, false, false, text, 0, 0); }
    /// <summary>
    /// Checks run in this order: Visit gives 1, a catalog quest that is not active gives 2, and a
    /// venue refusal gives 3; anything else gives 0.
    /// </summary>
    private int PoiChoiceBlock(PointOfInterest poi) { if (poi.Kind == PoiKind.Visit) return 1; if (poi.Kind == PoiKind.Quest && IsQuestCatalogTitle(poi.Name) && !HasActiveQuest(poi.Name)) return 2; if (GameVenueRefusesChoice(poi)) return 3; return 0; }
    internal static bool TryParseVector(string value, out Vector3 p)
    {
        p = default;
        string[] parts = value.Split(','); float x, y, z;
        // Exactly three comma-separated parts are parsed in the invariant culture; "1.5, 2, 3"
        // parses, while "1,5,2,3" fails with four parts.
        if (parts.Length != 3 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return false;
        p = new(x, y, z); return true;
    }
    private bool TryPartInt(int i, out int n, ref PartsScope a) { n = 0; return i < a.fields.Length && int.TryParse(a.fields[i], NumberStyles.Integer, a.culture, out n); }
    /// <summary>
    /// Beyond the field count fails, and NaN or infinity is refused; the culture comes from the
    /// scope.
    /// </summary>
    private bool TryPartFloat(int i, out float n, ref PartsScope a) { n = 0f; return i < a.fields.Length && float.TryParse(a.fields[i], NumberStyles.Float, a.culture, out n) && float.IsFinite(n); }
    private bool TryPartVector(int start, out Vector3 v, ref PartsScope a)
    {
        v = default; if (!TryPartFloat(start, out float x, ref a) || !TryPartFloat(start + 1, out float y, ref a) || !TryPartFloat(start + 2, out float z, ref a)) return false;
        // v is set even when the point is out of range, but false is then returned. x and z must
        // lie in [0, 16384) and y in [0, World.Height).
        v = new(x, y, z); return x >= 0f && x < 16384f && z >= 0f && z < 16384f && y >= 0f && y < World.Height;
    }
    /// <summary>
    /// With requireLook, the score is mostly the angle away from the camera forward and lightly the
    /// squared distance; otherwise it is the squared distance to a point 0.8
    /// above the feet.
    /// </summary>
    private static float AimScore(Vector3 point, ref AimScope a) { var d = point - a.player.Eye; return a.requireLook && d.LengthSquared() > .001f ? 1 - Vector3.Dot(Vector3.Normalize(d), a.camera.Forward) + d.LengthSquared() * .0001f : Vector3.DistanceSquared(a.feet + new Vector3(0, 0.8f, 0), point); }
    private bool TryStandFloor(int y, out float floor, ref StandScope a)
    {
        // y + 2 must stay below World.Height because two cells of headroom are checked.
        floor = a.feetY; if (y < 0 || y + 2 >= World.Height) return false; BlockType ground = World.Get(a.x, y, a.z); bool water = ground == BlockType.Water;
        // Water counts as a floor, but Cloud and Leaves never do.
        if (!water && (!BlockRegistry.IsSolid(ground) || ground == BlockType.Cloud || ground == BlockType.Leaves)) return false;
        if (World.Get(a.x, y + 1, a.z) == BlockType.Water || World.IsSolid(a.x, y + 1, a.z) || World.IsSolid(a.x, y + 2, a.z)) return false;
        // Water stands at y + 0.5 and solid ground at y + 1; for example, solid y = 10 gives 11.
        // floor keeps this value even when the limit check fails.
        floor = y + (water ? 0.5f : 1f); return MathF.Abs(floor - a.feetY) <= a.limit;
    }
    private bool PartEditGone(BrickPartEdit e) { return !e.Part.HasValue && !World.PartWorld.TryGet(e.Id, out _); } private bool SeatNotReceived(NetSeatState s) { return !_receivedSeats.Contains(s); }
    /// <summary>
    /// Only a leading sign is allowed: "-12" parses, but " 12" or "1,000" fail.
    /// </summary>
    internal static bool TryParseWhole(string text, out int number) { return int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number); }
    internal static bool TryParseInt(string text, out int number) => TryParseWhole(text, out number);
    internal static bool TryParseVector3(string value, out Vector3 p) => TryParseVector(value, out p);
    internal static RealTownSetTarget RealTownSetFailure(string reason, Vector3 point = default, int q = 0) { return new RealTownSetTarget(false, point, reason, q, point, point); }
    private static float FlatDistanceFromFeet(Vector3 at, ref FeetScope a) { return Vector2.Distance(new Vector2(a.feet.X, a.feet.Z), new Vector2(at.X, at.Z)); }
    private static bool PartHitsBox(string id, Vector3 at, [Optional, DefaultParameterValue(false)] bool turned, ref BoxScope a, ref PartFrame b)
    {
        BrickPartDefinition part = BrickPartCatalog.GetPart(id); Vector3 h = new((float)part.BodyWidthWorld * .5f, (float)part.BodyHeightWorld * .5f, (float)part.BodyDepthWorld * .5f);
        // The box centre is raised by half the height, so at.Y is the part's bottom. When turned,
        // the part's axes swap to forward and -right, a quarter turn.
        return CoasterBoxOverlaps(a.min, a.max, b.position + b.right * at.X + b.up * (at.Y + h.Y) + b.forward * at.Z, h, turned ? b.forward : b.right, b.up, turned ? -b.right : b.forward);
    }
    private static bool ThemeParkRidePartOverlaps(string id, Vector3 at, bool turned, Vector3 min, Vector3 max, Vector3 position, Vector3 forward, Vector3 right, Vector3 up)
    {
        var box = new BoxScope { min = min, max = max };
        var frame = new PartFrame { position = position, right = right, up = up, forward = forward };
        return PartHitsBox(id, at, turned, ref box, ref frame);
    }
    private static bool PlayerOccupiesBlock(Vector3 feet, float height, BlockType block, int x, int y, int z)
    {
        var bite = new BiteScope { before = block, x = x, y = y, z = z };
        return OverlapsBite(feet, height, ref bite);
    }
    /// <summary>
    /// The target nearest to the player, or null when there is none.
    /// </summary>
    private static Vector3? ArrowTarget(Vector3 from, IReadOnlyList<Vector3> targets)
    {
        Vector3? best = null;
        float bestDistance = float.MaxValue;
        foreach (Vector3 target in targets)
        {
            // Squared distance keeps the same ordering; on a tie the earlier target stays.
            float distance = Vector3.DistanceSquared(from, target);
            if (distance < bestDistance) { bestDistance = distance; best = target; }
        }
        return best;
    }
}
