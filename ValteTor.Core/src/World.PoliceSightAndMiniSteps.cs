/*
 * Runs a robbery chase and the person-only mini stories, plus helpers for police cars, cheering,
 * safe exits, see-through parts and shop residents. Flee moves the robber along its lane and
 * appends to _robberTrail through TrailOn. UpdateOfficers then walks the officers along that trail
 * by arc length through TrailPoint, until Jail hides the chase and seats the robber behind a
 * façade cell. For mini stories, EnsureMiniPortals builds a bucketed door table once per town
 * install. BindMiniPortal uses it to attach a reachable door to a story's first stop, and MiniNext
 * and BeginMiniStep step through the story's primitives and schedule each one. AdvanceMini copies
 * the resulting state onto the loaded life actor however the core update exits.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>A robber runs along its lane, away from whoever comes near.</summary>
    void Flee(LifeActor a, float dt, ReadOnlySpan<TownLifePerson> people)
    {
        // Flags are rebuilt every tick: bit 1 when moving, bit 2 while paused with over a second
        // left, bit 4 when chased and pinned at an open lane end.
        a.Flags = 0;
        LifeLane lane = a.Lane;
        (int s0, int s1) = lane.Runs[a.Run];
        // Run endpoints are stored in half units, so a run of (10, 40) spans lane positions 5 to
        // 20.
        float from = s0 * 0.5f, to = s1 * 0.5f;
        // On a looping lane a position wraps into [0, Length): with Length 30, -2 becomes (-2 % 30
        // + 30) % 30 = 28. Otherwise it is clamped to the current run.
        float Along(float s) => lane.Loop ? (s % lane.Length + lane.Length) % lane.Length : Math.Clamp(s, from, to);

        // The nearest person is found by horizontal distance only. With no people, nearest stays
        // at MaxValue and the robber is never chased.
        float nearest = float.MaxValue;
        Vector3 chaser = default;
        foreach (TownLifePerson p in people)
        {
            float d = Vector2.Distance(new(p.Feet.X, p.Feet.Z), new(a.At.X, a.At.Z));
            if (d < nearest) { nearest = d; chaser = p.Feet; }
        }
        bool chased = nearest < 14f;
        if (chased)
        {
            // Run towards whichever way along the lane leads away from the nearest person.
            Vector3 ahead = LanePoint(lane, Along(a.S + 1.5f), out _, out _);
            Vector3 behind = LanePoint(lane, Along(a.S - 1.5f), out _, out _);
            float toAhead = Vector2.DistanceSquared(new(ahead.X, ahead.Z), new(chaser.X, chaser.Z));
            float toBehind = Vector2.DistanceSquared(new(behind.X, behind.Z), new(chaser.X, chaser.Z));
            // The direction only changes when the two squared distances differ by more than 0.5,
            // so a chaser level with the robber does not make it flip every tick.
            if (MathF.Abs(toAhead - toBehind) > 0.5f) a.Dir = toAhead >= toBehind ? 1 : -1;
            // A chase cancels any pause and resets the stroll timer to 8, so the robber walks a
            // while after the chaser leaves before pausing again.
            a.Pause = 0f;
            a.Stroll = 8f;
        }

        // A paused robber stands still but still feeds the trail, keeping officers able to reach
        // its current spot.
        if (a.Pause > 0f)
        {
            a.Pause -= dt;
            if (a.Pause > 1f) a.Flags |= 2;
            PlaceWalker(a, 0f, true);
            TrailOn(a);
            return;
        }

        // A chased robber moves at 3.6 units per second, twice the strolling 1.8.
        float step = (chased ? 3.6f : 1.8f) * dt;
        float s = a.S + a.Dir * step;
        // At an open lane end, a chased robber is cornered and turns to face the chaser. An
        // unchased one simply reverses.
        if (!lane.Loop && (s <= from || s >= to))
        {
            s = Math.Clamp(s, from, to);
            if (chased)
            {
                a.S = s;
                a.Flags |= 4;
                PlaceWalker(a, 0f, true);
                TurnToward(a, chaser, dt, 6f);
                TrailOn(a);
                return;
            }
            a.Dir = -a.Dir;
        }
        // Loops wrap the new position the same way Along does. Open lanes already had s clamped
        // above.
        a.S = lane.Loop ? (s % lane.Length + lane.Length) % lane.Length : s;
        a.Walked += step;
        if (!chased)
        {
            a.Stroll -= dt;
            if (a.Stroll <= 0f)
            {
                // The next stroll length is seeded from walked distance and robbery count, so
                // timing varies without a random source. A pause of 2.5 seconds follows.
                a.Stroll = 9f + 8f * LifeHash((int)(a.Walked * 10f) + _robberyCount * 7);
                a.Pause = 2.5f;
            }
        }
        a.Flags |= 1;
        PlaceWalker(a, dt, false);
        // Bob height and stride period grow when chased: 0.12 over a period of 1.2 walked units,
        // against 0.05 over 0.9.
        a.At.Y += (chased ? 0.12f : 0.05f) * MathF.Abs(MathF.Sin(a.Walked * MathF.PI / (chased ? 1.2f : 0.9f)));
        TrailOn(a);
    }

    /// <summary>
    /// Requires _robberTrail and _robberTrailLength to be non-empty and equal in length. A point is
    /// added only after the robber moves 0.3 or more, and its cumulative arc length is appended
    /// alongside.
    /// </summary>
    void TrailOn(LifeActor a)
    {
        List<Vector3> pts = _robberTrail;
        Vector3 last = pts[pts.Count - 1];
        // Height comes from the lane surface rather than At.Y, so the walking bob never enters the
        // trail.
        Vector3 at = new(a.At.X, a.Lane != null
            ? LanePoint(a.Lane, a.S, out _, out _).Y : a.At.Y, a.At.Z);
        float d = Vector3.Distance(last, at);
        if (d < 0.3f) return;
        _robberTrail.Add(at);
        _robberTrailLength.Add(_robberTrailLength[_robberTrailLength.Count - 1] + d);
    }

    /// <summary>
    /// Maps an arc length to a trail position. With lengths [0, 2, 5] and distance 3, BinarySearch
    /// misses and returns ~2. That gives segment 1, span 3, and f = 1/3 of the way from point 1 to
    /// point 2.
    /// </summary>
    Vector3 TrailPoint(float distance, out Vector2 forward)
    {
        forward = Vector2.UnitY;
        int n = _robberTrail.Count;
        // A single-point trail has no segment, so it returns that point with the default forward.
        if (n == 1) return _robberTrail[0];
        distance = Math.Clamp(distance, 0, _robberTrailLength[_robberTrailLength.Count - 1]);
        int i = _robberTrailLength.BinarySearch(distance);
        // On a miss, ~i is the insertion index, and one less is the segment that starts before the
        // distance.
        if (i < 0) i = ~i - 1;
        // Keeps i + 1 valid: a distance equal to the full length finds the last index exactly, is
        // clamped back one segment, and yields f = 1.
        i = Math.Clamp(i, 0, n - 2);
        float span = _robberTrailLength[i + 1] - _robberTrailLength[i];
        float f = span > 0 ? (distance - _robberTrailLength[i]) / span : 0;
        Vector3 d = _robberTrail[i + 1] - _robberTrail[i];
        // Forward uses only the horizontal part of the segment. A near-vertical segment keeps
        // UnitY.
        if (d.X * d.X + d.Z * d.Z > 1e-6f) forward = Vector2.Normalize(new(d.X, d.Z));
        return Vector3.Lerp(_robberTrail[i], _robberTrail[i + 1], f);
    }

    void UpdateOfficers(float dt, bool caught)
    {
        // Officers aim behind the trail's end. Officer i trails by 2.4 + 1.4i normally (2.4, 3.8,
        // ...), or closes to 1.1 + 0.9i once caught.
        float length = _robberTrailLength[_robberTrailLength.Count - 1];
        for (int i = 0; i < _officers.Count; i++)
        {
            LifeActor p = _officers[i];
            p.Flags = 0;
            if (p.Hidden) continue;
            float distance = caught ? 1.1f + 0.9f * i : 2.4f + 1.4f * i;
            float target = MathF.Max(0, length - distance);
            p.Talk = MathF.Max(0, p.Talk - dt);
            // The 0.05 slack stops officers twitching at their target. Movement is capped at the
            // target so they never pass it, at 3 units per second or 3.6 when caught.
            if (p.T < target - 0.05f)
            {
                p.T = MathF.Min(target, p.T + 3f * (caught ? 1.2f : 1) * dt);
                p.Walked += 3f * dt;
                Vector3 c = TrailPoint(p.T, out Vector2 f);
                Vector2 side = new(f.Y, -f.X);
                // The first officer steps 0.25 to one side of the trail and every other officer
                // 0.25 to the other side, so a pair walks abreast.
                p.At = c + new Vector3(side.X, 0, side.Y) * (i == 0 ? .25f : -.25f);
                p.Facing = TurnAngle(p.Facing, MathF.Atan2(f.X, f.Y), dt * 6);
                p.Flags |= 1;
            }
            else if (caught)
            {
                // Once an officer has arrived and the robber is caught, it faces the runner. Flag
                // 2 is set after the robbery stage passes 1.5.
                TurnToward(p, _robbers[_robbing].Runner.At, dt, 5f);
                if (_robberStage > 1.5f) p.Flags |= 2;
            }
            else if (p.Talk > 0f) TurnToward(p, p.LookAt, dt, 4f);
        }
    }

    /// <summary>
    /// Ends a chase. It hides the runner and every officer, clears _robbing, and pushes the next
    /// robbery at least 160 plus up to 140 scaled by the hash.
    /// </summary>
    void Jail(int robber)
    {
        TownRobber r = _robbers[robber];
        r.Runner.Hidden = true;
        r.Runner.Flags = 0;
        foreach (LifeActor p in _officers) { p.Hidden = true; p.Flags = 0; }
        _robbing = -1;
        _robberyClock = MathF.Max(_robberyClock, 160f + 140 * Hash01(_robberyCount * 977 + Seed * 3));
        List<(Vector3, float, int)> cells = RobberCells;
        // Without any cells, the robber returns to stage 0 and no prisoner appears.
        if (cells.Count == 0) { r.Stage = 0; return; }
        // One façade face per prisoner, with its pane remembered so the bars can stand behind it.
        int cell = robber * 3 % cells.Count;
        r.Stage = 3;
        r.Cell = cell;
        r.Jail = TownRobberJailTime;
        LifeActor p2 = r.Prisoner;
        p2.Hidden = false;
        p2.Out = true;
        p2.At = cells[cell].Item1;
        p2.Facing = cells[cell].Item2;
        p2.Talk = p2.Wave = 0;
        // The display window joins the bars, not the shop.
        int win = cells[cell].Item3;
        // The window code packs building * 1024 + door. It is only toggled when currently open, so
        // the bars are never left with an open pane.
        if (win >= 0 && IsRealTownDoorOpen(win / 1024, win % 1024))
            ToggleRealTownDoor(win, default, default);
        // News and the revision counter let observers notice the jailing.
        _robberNews.Add((TownRobberNews.Jailed, robber));
        RealTownRobberyRevision++;
    }

    void UpdatePrisoner(LifeActor p, float dt)
    {
        p.Flags = 0;
        p.Talk = MathF.Max(0, p.Talk - dt);
        p.Wave = MathF.Max(0, p.Wave - dt);
        List<(Vector3, float, int)> cells = RobberCells;
        int cell = -1;
        // The prisoner's cell is found by reference match on the robber records. With no match the
        // actor's own facing is used as rest pose.
        foreach (TownRobber q in _robbers) if (q.Prisoner == p) { cell = q.Cell; break; }
        // The bars never move: only the head turns, towards whoever is talking.
        float local = cell >= 0 && cell < cells.Count ? cells[cell].Item2 : p.Facing;
        // While talked to, the prisoner looks at the speaker. Otherwise the head sways ±0.35
        // radians around the cell facing, phase-shifted by Index so prisoners differ.
        if (p.Talk > 0f) { TurnToward(p, p.LookAt, dt, 4f); if (p.Wave > 0f) p.Flags |= 2; }
        else p.Facing = TurnAngle(p.Facing, local + .35f * MathF.Sin(_lifeClock * .25f + p.Index), dt * 2f);
    }

    /// <summary>The cab belonging to an officer's seat. Once a police car has joined the town
    /// it is the chase car for every heist, not merely the escort for two stationary seats.</summary>
    public bool TryTownPoliceCar(int pilot, out Vector3 roof)
    {
        roof = default;
        // The car is accepted only when its model has a vehicle at that index whose name contains
        // "politie". The roof point sits 0.15 above the car's top.
        TownTraffic t = PilotCar(pilot);
        if (t == null || RealTownModelVehicles == null) return false;
        RealTownVehicle[] v;
        if (!RealTownModelVehicles.TryGetValue(BrickRealTownPlan.Buildings[t.Building].Model, out v) ||
            t.Vehicle >= v.Length || !RealTownVehicleName(t.Building, v[t.Vehicle]).Contains("politie"))
            return false;
        roof = new Vector3(t.Centre.X, t.Y + t.Height + .15f, t.Centre.Y);
        return true;
    }

    /// <summary>Visible ordinary residents within the radius cheer and wave towards the point.</summary>
    public int CheerTownLife(Vector3 at, float radius)
    {
        // Only listed ordinary roles react. Hidden actors and robber actors are skipped, and the
        // return value counts those that reacted.
        EnsureRealTownLife();
        int n = 0;
        foreach (LifeActor a in _life)
        {
            bool skip = a.Hidden || IsRobberActor(a) || a.Info.Role switch
            {
                TownLifeRole.Citizen or TownLifeRole.Cyclist or TownLifeRole.Shopper or
                TownLifeRole.Vehicle or TownLifeRole.Conversation => false,
                _ => true,
            };
            // The squared distance is compared with radius squared, avoiding a square root per
            // resident.
            if (skip || Vector3.DistanceSquared(a.At, at) > radius * radius) continue;
            // Talk keeps any longer remaining time but is raised to at least 3 seconds.
            a.Talk = MathF.Max(a.Talk, 3);
            a.Wave = 3;
            a.LookAt = at;
            n++;
        }
        return n;
    }

    /// <summary>Center-first, eight-point search for a supported, unobstructed spot.</summary>
    bool TrySafeTownExit(Vector3 target, float above, float below, Vector3 half,
        out Vector3 feet, float radius = 1.2f)
    {
        feet = default;
        const int axes = 8;
        // Tries the target first, then 8 points at half the radius, then 8 at the full radius,
        // each 45 degrees apart. That is 17 candidates at most, with 0, 0.6 and 1.2 as the ring
        // radii by default.
        for (int ring = 0; ring <= 2; ring++)
        {
            float r = radius * ring * .5f;
            for (int axis = 0; axis < (ring == 0 ? 1 : axes); axis++)
            {
                float yaw = axis * MathF.PI * 2f / axes;
                Vector3 z = target + new Vector3(MathF.Cos(yaw) * r, 0, MathF.Sin(yaw) * r);
                var min2 = new Vector2(z.X - half.X, z.Z - half.Z);
                var max2 = new Vector2(z.X + half.X, z.Z + half.Z);
                // A candidate is dropped if nothing supports it within the height window, or if
                // the terrain reports water there and the support lies below 35.05.
                if (PartStaticSupportHeight(min2, max2, target.Y + above, target.Y - below) is not { } support ||
                    PartsTerrainSource is { } ground && ground.HasWater((int)MathF.Floor(z.X), (int)MathF.Floor(z.Z)) && support < 35.05f)
                    continue;
                z.Y = support + .02f;
                // The clearance box starts 0.03 above the feet so the supporting floor itself does
                // not count as an obstruction.
                Vector3 clearMin = z + new Vector3(-half.X, .03f, -half.Z);
                Vector3 clearMax = z + half;
                if (!OverlapsPartGeometry(clearMin, clearMax) &&
                    !IntersectsCircuitDevices(clearMin, clearMax, long.MinValue))
                {
                    feet = z;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Uses a person-sized box, 0.3 by 0.3 across and 1.8 up, with the default radius.
    /// </summary>
    bool TrySafeTownExit(Vector3 target, float above, float below, out Vector3 feet)
        => TrySafeTownExit(target, above, below, new Vector3(0.3f, 1.8f, 0.3f), out feet);

    // --- Correct detailed town geometry ----------------------------------------------
    public static IReadOnlyDictionary<string, int[]> RealTownModelSeeThrough { get; private set; }
    /// <summary>Purpose-made runtime see-through "FTG1" layer. Labels are copied refs; parts copy nothing.</summary>
    public static void InstallRealTownSeeThrough(IReadOnlyDictionary<string, int[]> seeThrough)
        => RealTownModelSeeThrough = seeThrough;
    public static void InstallRealTownSeeThrough(Stream stream)
        => InstallRealTownSeeThrough(ReadRealTownSeeThrough(stream));
    /// <summary>
    /// Format: a magic word, a model count, then per model a UInt16-length UTF-8 name, a UInt32
    /// instance count and that many varint gaps. Each value is the previous + 1 + gap starting from
    /// -1, so gaps 3, 0, 2 give 3, 4, 7: strictly ascending, ready for binary search.
    /// </summary>
    public static Dictionary<string, int[]> ReadRealTownSeeThrough(Stream stream)
    {
        // leaveOpen is true, so the caller keeps ownership of the stream.
        using var r = new BinaryReader(stream, Encoding.UTF8, true);
        if (r.ReadUInt32() != 0x31475446u) throw new InvalidDataException("Not a real-town see-through file (FTG1).");
        int count = checked((int)r.ReadUInt32());
        if (count < 0 || count > 10000) throw new InvalidDataException("See-through model count out of range.");
        var table = new Dictionary<string, int[]>(StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            string model = Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));
            int n = checked((int)r.ReadUInt32());
            if (n < 0 || n > 1000000) throw new InvalidDataException("See-through instance count out of range.");
            var values = new int[n];
            int current = -1;
            for (int k = 0; k < n; k++)
            {
                uint gap = 0; int shift = 0; int b;
                do
                {
                    b = r.ReadByte();
                    // Rejects a fifth varint byte, so gaps hold at most 28 bits.
                    if (shift > 21) throw new InvalidDataException("See-through gap out of range.");
                    gap |= (uint)(b & 127) << shift;
                    shift += 7;
                } while (b >= 128);
                // checked makes an accumulated overflow throw instead of wrapping.
                values[k] = current = checked(current + 1 + (int)gap);
            }
            // A repeated model name replaces the earlier entry.
            table[model] = values;
        }
        return table;
    }
    /// <summary>Whether a generated part instance is listed in <see cref="RealTownModelSeeThrough"/>.</summary>
    bool IsSeeThroughTownPart(int building, int instance)
    {
        // Placed sets are looked up through their source model. Any missing table or unresolved
        // model means not see-through.
        var table = RealTownModelSeeThrough;
        if (table == null || instance < 0) return false;
        string model;
        if (IsPlacedTownSetBuilding(building))
        {
            model = TryGetPlacedTownSet(building, out PlacedTownSet set)
                ? CityModelVariants.SourceOf(set.Model) : null;
        }
        else model = BrickRealTownPlan.Buildings[building].Model;

        // BinarySearch needs each array sorted ascending. The reader guarantees this, and tables
        // installed directly must keep it.
        return model != null && table.TryGetValue(model, out int[] sorted) && Array.BinarySearch(sorted, instance) >= 0;
    }

    /// <summary>Exact visibility ray against generated real-town geometry.</summary>
    public RealTownRayHit RaycastRealTownSight(Vector3 origin, Vector3 direction, float length)
        => RaycastRealTownSight(origin, direction, length, -1, default);

    /// <summary>Narrow visibility ray that can ignore one source store and a known roster.</summary>
    public RealTownRayHit RaycastRealTownSight(
        Vector3 origin, Vector3 direction, float length,
        int ignoreBuilding, ReadOnlySpan<int> ignoreInstances)
        => RaycastRealTownBoxes(
            origin, direction, length, ignoreBuilding, ignoreInstances, true, false);
    /// <summary>
    /// Fills the slot from the roster entry at slot.Figure. A missing model or out-of-range figure
    /// returns false and leaves the slot unchanged. The worker flag chooses between the two fixed
    /// role and reason texts.
    /// </summary>
    static bool TryDescribeShoppingResident(ResidentSlot slot, string model)
    {
        if (!ShoppingResidents.TryGetValue(model, out ShoppingResident[] roster) ||
            slot.Figure < 0 || slot.Figure >= roster.Length) return false;
        ShoppingResident r = roster[slot.Figure];
        slot.Name = r.Name; slot.Station = r.Shop;
        slot.Role = r.Worker ? "winkelmedewerker" : "winkelbezoeker";
        slot.Reason = r.Worker
            ? "Dit is mijn werkplek bij " + r.Shop + ". Ik help hier bezoekers bij de toonbank en houd de uitstalling netjes."
            : "Ik bekijk hier de uitstalling van " + r.Shop + ". Ik neem rustig de tijd om de spullen te vergelijken.";
        return true;
    }

    /// <summary>
    /// Uses the same roster lookup as TryDescribeShoppingResident, returning fixed current-activity
    /// and next-intent texts. Both outputs are null when it fails.
    /// </summary>
    static bool ShoppingResidentTask(string model, int figure, out string doing, out string next)
    {
        doing = next = null;
        if (!ShoppingResidents.TryGetValue(model, out ShoppingResident[] roster) ||
            figure < 0 || figure >= roster.Length) return false;
        ShoppingResident r = roster[figure];
        doing = r.Worker ? "helpt bij de toonbank van " + r.Shop : "bekijkt de uitstalling van " + r.Shop;
        next = r.Worker
            ? "Ik blijf bij deze toonbank zodat bezoekers mij kunnen vinden."
            : "Voorlopig blijf ik bij deze uitstalling om rustig rond te kijken.";
        return true;
    }

    /// <summary>
    /// Only the first portal with the binding's door key is checked. Binding points are relative to
    /// the plan origin.
    /// </summary>
    bool ValidateMiniBoundPortal(TownMiniStoryBinding binding)
    {
        EnsureMiniPortals();
        foreach (List<MiniPortal> bucket in _miniPortals.Values)
            foreach (MiniPortal portal in bucket)
            {
                if (portal.Door != binding.DoorKey) continue;
                Vector3 origin = new((float)BrickRealTownPlan.OriginX, 0f,
                    (float)BrickRealTownPlan.OriginZ);
                Vector3 outside = binding.Outside + origin, inside = binding.Inside + origin;
                // Valid when the midpoint of outside and inside lies within 1 unit of the portal
                // floor and the two points fall on opposite sides of the door plane, which makes
                // the product of their signed distances negative.
                return Vector3.DistanceSquared((outside + inside) * .5f, portal.Floor) < 1 &&
                       Vector3.Dot(outside - portal.Centre, portal.Normal) *
                       Vector3.Dot(inside - portal.Centre, portal.Normal) < 0;
            }
        return false;
    }
    // --- Person-only mini stories ------------------------------------------------

    void EnsureMiniPortals()
    {
        // The table is rebuilt only when the town install changes. Door users are cleared with it
        // because door keys may no longer match.
        if (_miniPortalTown == _townInstall) return;
        _miniPortalTown = _townInstall;
        _miniPortals.Clear();
        _miniDoorUsers.Clear();
        if (RealTownModelDoors == null) return;
        var buildings = BrickRealTownPlan.Buildings;
        for (int b = 0; b < buildings.Length; b++)
            if (RealTownModelDoors.TryGetValue(buildings[b].Model, out RealTownDoor[] doors))
                for (int d = 0; d < doors.Length && d < 1024; d++)
                {
                    RealTownDoor source = doors[d];
                    Vector3 origin = BrickRealTownPlan.WorldPosition(buildings[b]);
                    Vector3 pa = BrickPartPlacement.Rotate(source.Min, buildings[b].QuarterTurns) + origin;
                    Vector3 pb = BrickPartPlacement.Rotate(source.Max, buildings[b].QuarterTurns) + origin;
                    Vector3 min = Vector3.Min(pa, pb), max = Vector3.Max(pa, pb);
                    Vector3 center = (min + max) * .5f;
                    // The normal points along the door's thinner horizontal axis. A door thin in X
                    // and wide in Z faces along X.
                    Vector3 normal = max.X - min.X < max.Z - min.Z ? Vector3.UnitX : Vector3.UnitZ;
                    var portal = new MiniPortal(b * 1024 + d, center,
                        normal, new(center.X, min.Y, center.Z), source.Instances);
                    long key = MiniCellKey(center);
                    if (!_miniPortals.TryGetValue(key, out List<MiniPortal> bucket))
                        _miniPortals[key] = bucket = new List<MiniPortal>();
                    bucket.Add(portal);
                }
    }
    /// <summary>
    /// Casts six rays: at heights 0.25 and 1.25, each on a centre lane and lanes 0.24 to either
    /// side. Any hit in the town or detail geometry fails the leg.
    /// </summary>
    bool MiniClear(Vector3 from, Vector3 to, int ignoreBuilding = -1,
        int[] ignored = null, bool wholeBuilding = false)
    {
        Vector3 delta = to - from;
        float length = delta.Length();
        if (length < .01f) return true;
        // Legs longer than 12 are refused without casting.
        if (length > 12f) return false;
        Vector3 direction = delta / length;
        Vector3 side = Vector3.Cross(Vector3.UnitY, direction);
        // A vertical leg gives a near-zero cross product, so the side offset falls back to the X
        // axis.
        side = side.LengthSquared() > .01f ? Vector3.Normalize(side) * .24f : Vector3.UnitX * .24f;
        for (int height = 0; height < 2; height++) for (int lane = -1; lane <= 1; lane++)
        {
            Vector3 origin = from + Vector3.UnitY * (height == 0 ? .25f : 1.25f) + side * lane;
            if (RaycastRealTown(origin, direction, length, ignoreBuilding, ignored, wholeBuilding).Hit) return false;
            if (PartWorld is { } detail && detail.Raycast(origin, direction, length).Hit) return false;
        }
        return true;
    }
    /// <summary>
    /// Checks a 0.32-square footprint for the higher of town and detail support within ±0.35 of the
    /// point. It accepts only when that support is within 0.2 of the point's height.
    /// </summary>
    bool MiniGround(Vector3 at)
    {
        var min = new Vector2(at.X - .16f, at.Z - .16f);
        var max = new Vector2(at.X + .16f, at.Z + .16f);
        float ground = MathF.Max(RealTownSupportHeight(min, max, at.Y + .35f, at.Y - .35f) ?? float.NegativeInfinity,
            PartWorld?.SupportHeight(min, max, at.Y + .35f, at.Y - .35f) ??
            float.NegativeInfinity);
        return float.IsFinite(ground) && MathF.Abs(ground - at.Y) < .2f;
    }
    void BindMiniPortal(MiniStoryState state)
    {
        // Only the route's first stop is eligible for a door.
        if (state.Route.Length < 2) return;
        EnsureMiniPortals();
        Vector3 origin = state.Route[0];
        // Only the 3 by 3 block of cells around the route's first stop is searched.
        int cx = (int)MathF.Floor(origin.X / MiniCell), cz = (int)MathF.Floor(origin.Z / MiniCell);
        // A starting score of 9 limits doors to under 3 units from the stop. Each accepted door
        // lowers the bar, so the closest passing door wins.
        float bestScore = 9;
        for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
        {
            // The cell key packs x into the high 32 bits and z into the low 32, both as unsigned
            // values.
            if (!_miniPortals.TryGetValue((long)(uint)(cx + dx) << 32 | (uint)(cz + dz), out var bucket)) continue;
            foreach (MiniPortal portal in bucket)
            {
                if (MathF.Abs(origin.Y - portal.Floor.Y) > .25f) continue;
                float departure = Vector3.DistanceSquared(origin, portal.Floor);
                if (departure >= bestScore) continue;

                // The normal is flipped to point towards the stop's side, so outside lands 1.15 on
                // the walker's side and inside 1.3 beyond the door.
                Vector3 normal = portal.Normal *
                    (Vector3.Dot(origin - portal.Centre, portal.Normal) >= 0 ? 1 : -1);
                Vector3 outside = portal.Floor + normal * 1.15f;
                Vector3 inside = portal.Floor - normal * 1.3f;
                // The door's own building and door parts are ignored in the clearance rays so the
                // door frame does not block its own approach.
                int looked = portal.Door / 1024;
                if (MiniGround(outside) && MiniGround(inside) &&
                    MiniClear(origin, outside, looked, portal.Parts) &&
                    MiniClear(outside, inside, looked, portal.Parts))
                {
                    bestScore = departure;
                    state.Door = portal.Door;
                    state.PortalOutside = outside;
                    state.PortalInside = inside;
                    state.Capabilities |= TownMiniStoryCapability.Door;
                }
            }
        }
    }

    /// <summary>
    /// The default case covers the route end. For a route A, B, C, A that returns to its start, the
    /// target is C, not A.
    /// </summary>
    Vector3 MiniTarget(MiniStoryState state, TownMiniStoryTarget target) => target switch
    {
        TownMiniStoryTarget.Home => state.Home,
        TownMiniStoryTarget.DoorOutside => state.PortalOutside,
        TownMiniStoryTarget.Inside => state.PortalInside,
        TownMiniStoryTarget.RideQueue => MiniQueueSpot(state),
        TownMiniStoryTarget.RideSeat => state.At,
        // A route that loops back to its start ends at its last distinct stop.
        _ => state.Route.Length <= 1 ? state.Home :
            state.Route.Length > 2 && Vector3.DistanceSquared(state.Route[state.Route.Length - 1], state.Route[0]) < .01f
                ? state.Route[state.Route.Length - 2] : state.Route[state.Route.Length - 1],
    };

    static void MiniWalkingFacing(MiniStoryState state, Vector3 direction)
    {
        direction.Y = 0;
        // A near-zero horizontal direction leaves the previous facing in place instead of
        // normalising noise.
        if (direction.LengthSquared() > .0001f) state.Forward = Vector3.Normalize(direction);
    }
    void MiniNext(MiniStoryState state)
    {
        // The current step's prop is finished before Step moves on. Passing the last step wraps to
        // 0 and counts a completed cycle.
        FinishMiniProp(state, CurrentMiniStep(state));
        state.Step++;
        if (state.Step >= BrickRealTownPlan.MiniStories[state.Story].Steps.Length)
        {
            state.Step = 0; state.Cycle++;
        }
        state.Started = _miniSeconds; state.Blocked = false; state.BlockedTries = 0;
        BeginMiniStep(state);
    }
    /// <summary>
    /// Sets stage and action from the step's primitive and works out how long it should take. The
    /// step is then scheduled with that span clamped to 0.1 to 3600 seconds.
    /// </summary>
    void BeginMiniStep(MiniStoryState state)
    {
        TownMiniStoryStep step = CurrentMiniStep(state);
        state.Action = step.Action;
        state.Started = _miniSeconds;
        state.Up = Vector3.UnitY; state.WalkStall = 0;
        // Steps without their own duration fall back to the story's duration.
        double span = step.DurationSeconds > 0
            ? step.DurationSeconds : BrickRealTownPlan.MiniStories[state.Story].DurationSeconds;
        state.Visible = !state.Entered;
        state.FromS = state.S; state.ToS = state.S;
        switch (step.Kind)
        {
            case TownMiniStoryPrimitive.WalkTo: case TownMiniStoryPrimitive.Return:
            {
                state.Stage = step.Kind == TownMiniStoryPrimitive.Return
                    ? TownStoryStage.Returning : TownStoryStage.Going;
                state.Action = TownStoryAction.Walk;
                state.ToS = step.Kind == TownMiniStoryPrimitive.Return
                    ? ProjectMiniRoute(state, state.Home) : ProjectMiniRoute(state, MiniTarget(state, step.Target));
                // WalkOffset keeps any offset between the person and the route so walking does not
                // snap them onto the line.
                state.WalkOffset = state.At - MiniRoutePoint(state, state.FromS, out _);
                // The route is walked at a fixed pace.
                span = Math.Abs(state.ToS - state.FromS) / 0.75;
                break;
            }
            case TownMiniStoryPrimitive.UseDoor:
            {
                state.Stage = TownStoryStage.Entering; state.Action = TownStoryAction.Enter;
                // A story with no bound door cannot use one and is marked blocked.
                if (state.Door < 0) { state.Blocked = true; state.Stage = TownStoryStage.Blocked; break; }
                state.PortalLeg = 0;
                // Already on the requested side, the door step is a 0.1-second no-op.
                if (state.Entered == (step.Target == TownMiniStoryTarget.Inside))
                    span = .1;
                else
                {
                    // The person is recorded as a user of the door before it opens.
                    if (!_miniDoorUsers.TryGetValue(state.Door, out var users))
                        _miniDoorUsers[state.Door] = users = new HashSet<long>();
                    users.Add(state.Id.Key);
                    OpenDoor(state.Door); state.Visible = true;
                    // The span covers walking to the near portal point plus crossing from one side
                    // to the other, both at 0.75 per second.
                    span = (Vector3.Distance(state.At, state.Entered
                            ? state.PortalInside : state.PortalOutside) +
                        Vector3.Distance(state.PortalOutside, state.PortalInside)) / .75;
                }
                break;
            }
            case TownMiniStoryPrimitive.BoardRide:
            {
                state.Stage = TownStoryStage.Queue; state.Action = TownStoryAction.Wait;
                span = .25;
                JoinMiniQueue(state);
                break;
            }
            case TownMiniStoryPrimitive.TravelRide:
                state.Stage = TownStoryStage.Riding; state.Action = TownStoryAction.Ride; span = .25; break;
            case TownMiniStoryPrimitive.LeaveRide:
                state.Stage = TownStoryStage.Exiting; state.Action = TownStoryAction.Walk; span = .25; break;
            case TownMiniStoryPrimitive.Perform:
                state.Stage = TownStoryStage.Performance; state.Action = TownStoryAction.PlayMusic; break;
            case TownMiniStoryPrimitive.Bow:
                state.Stage = TownStoryStage.Bow; state.Action = TownStoryAction.Bow; break;
            case TownMiniStoryPrimitive.Break:
                state.Stage = TownStoryStage.Break; state.Action = TownStoryAction.Rest; break;
            case TownMiniStoryPrimitive.Wait: state.Stage = TownStoryStage.Cooldown; break;
            default: state.Stage = TownStoryStage.Working; break;
        }
        ScheduleMini(state, _miniSeconds + Math.Clamp(span, .1, 3600));
        // If the step's prop cannot start, the step is marked blocked even though it was already
        // scheduled.
        if (!BeginMiniProp(state, step))
        {
            state.Blocked = true;
            state.Stage = TownStoryStage.Blocked;
            state.Action = TownStoryAction.Wait;
        }
    }

    void AdvanceMini(MiniStoryState state, ReadOnlySpan<TownLifePerson> people, bool nearby)
    {
        // The finally block runs even when the core update returns early or throws.
        try
        {
            AdvanceMiniCore(state, people, nearby);
        }
        finally
        {
            // Keep the loaded life hitbox in lockstep whenever any advancing return exits.
            LifeActor loaded = state.Life;
            if (loaded != null)
            {
                loaded.At = state.At;
                loaded.Hidden = !MiniShown(state);
                if (state.Forward.LengthSquared() > .5f) loaded.Facing = MathF.Atan2(state.Forward.X, state.Forward.Z);
                // Maps actions to flag values: 1 walk, 8 music, 2 wave, 4 dance, 0 otherwise.
                loaded.Flags = state.Action is TownStoryAction.Walk ? 1 :
                    state.Action is TownStoryAction.PlayMusic ? 8 :
                    state.Action is TownStoryAction.Wave ? 2 :
                    state.Action is TownStoryAction.Dance ? 4 : 0;
            }
            UpdateMiniCompanion(state, state.Stage == TownStoryStage.Entering);
        }
    }
    /// <summary>
    /// First rejects people who do not overlap the height band of the move. Then it lets a walker
    /// already within 0.85 move off when the step increases the distance and does not head towards
    /// the person.
    /// </summary>
    static bool MiniPersonBlocks(Vector3 from, Vector3 to, Vector3 feet)
    {
        if (feet.Y + 1.8f <= MathF.Min(from.Y, to.Y) + .05f ||
            feet.Y >= MathF.Max(from.Y, to.Y) + 2.5210085f - .05f) return false;
        var old = new Vector2(from.X - feet.X, from.Z - feet.Z);
        var delta = new Vector2(to.X - from.X, to.Z - from.Z);
        float oldDistance = old.LengthSquared();
        float newDistance = (old + delta).LengthSquared();
        if (oldDistance < .85f * .85f && newDistance > oldDistance + 1e-6f &&
            Vector2.Dot(old, delta) >= -1e-6f) return false;
        // t is the projection of the person onto the step, clamped to the segment. A zero-length
        // step uses its start point.
        float m = delta.LengthSquared(), t = m > 1e-7f ?
            Math.Clamp(-Vector2.Dot(old, delta) / m, 0, 1) : 0;
        return (old + delta * t).LengthSquared() < .85f * .85f;
    }
}
