/*
 * Holds two undoable city road edits that replace one set of roads with another. Each `Swap` first
 * checks that the world still matches what the action recorded: the same world, the same farm or
 * support set, unchanged context roads and unchanged ground cells. It then runs clearance checks
 * on the target roads. Only then does it call `TryReplaceExpected` to write them.
 * `RoadEditAction.Clear` walks sample points along the desired roads and rejects at the first
 * obstacle. It leaves `CheckedPoint` on the failing sample, and the stamp's `Active` flag follows
 * the direction of the last successful swap.
 */
using System.Linq;
using System.Numerics;
namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Undo replaces `after` with `before` and checks against `contextAfter`. Redo does the reverse
    /// and checks against `contextBefore`.
    /// </summary>
    sealed class FarmJunctionAction(World world, World.PlacedTownSet farm, CityRoad[] before, CityRoad[] after,
        CityRoad[] contextBefore, CityRoad[] contextAfter, (int X, int Z, CityCell Cell)[] ground, int cityRoad, HashSet<CityProp> beforeProps) : CityAction
    {
        /// <summary>
        /// This is a rough memory estimate: 256 plus 48 per road across all four arrays, 24 per
        /// ground cell and 48 per prop. For example, 2+3+5+5 roads, 10 cells and no props give
        /// 256+720+240 = 1216.
        /// </summary>
        public override long Bytes => 256 + (before.Length + after.Length + contextBefore.Length + contextAfter.Length) * 48L + ground.Length * 24L + beforeProps.Count * 48L;
        public override bool Undo(Simulation sim, out string error) => Swap(sim, after, before, contextAfter, out error);
        public override bool Redo(Simulation sim, out string error) => Swap(sim, before, after, contextBefore, out error);
        bool Swap(Simulation sim, CityRoad[] expected, CityRoad[] desired, CityRoad[] context, out string error)
        {
            error = "De aansluiting of haar omgeving is intussen gewijzigd.";
            // The farm's placed set must still be found under its building and compare equal to
            // the recorded one; otherwise nothing changes.
            if (!ReferenceEquals(sim.World, world) || !world.TryGetPlacedTownSet(farm.Building, out var result) || result != farm) return false;
            // `ToDictionary` throws if two current roads share an id.
            var current = world.Roads.Roads.ToDictionary(r => r.Id);
            // Every context road must still exist under its id with an equal value, and every
            // recorded ground cell must be unchanged.
            if (context.Any(r => !current.TryGetValue(r.Id, out var actual) || actual != r) ||
                ground.Any(p => world.Landscape.CellAt(p.X, p.Z) != p.Cell)) return false;
            // With one desired road the extra piece is the whole desired road, rebuilt to
            // start at the end of the first original road; with more, every road after the first
            // is checked.
            var extras = desired.Length <= 1 ? [desired[0] with { X0 = before[0].X1, Z0 = before[0].Z1 }] : desired.Skip(1).ToArray();
            // The ids passed to `FarmJunctionClear` are the roads being replaced plus `cityRoad`.
            var ids = expected.Select(r => r.Id).Append(cityRoad).ToHashSet();
            // The recorded props are passed only when exactly one desired road is placed; with
            // more, null is passed.
            if (!sim.FarmJunctionClear(extras, ids, sim.FarmJunctionNetwork(expected, desired), out error,
                    desired.Length == 1 ? beforeProps : null)) return false;
            // This runs only after all checks pass. Its own error replaces the earlier message.
            return world.Roads.TryReplaceExpected(expected, desired, out _, out error);
        }
    }
    /// <summary>
    /// `before` and `after` are the edited roads. `context` is the full road list recorded with the
    /// edit. `originalCoverage` is the network surface as it was before the edit, used so that
    /// places already under road may stay overlapped.
    /// </summary>
    sealed class RoadEditAction(World world, CityRoad[] before, CityRoad[] after, CityRoad[] context,
        (int X, int Z, CityCell Cell)[] ground, World.PlacedTownSet? support, CityRoadNetwork originalCoverage,
        HashSet<CityProp> originalProps, RoadEditStamp stamp) : CityAction
    {
        /// <summary>
        /// The plazas are copied when the action is constructed. `Validate` compares the live
        /// plazas against this copy in order, so any plaza change blocks undo and redo.
        /// </summary>
        public readonly CityRoad[] After = after; readonly CityPlaza[] plazas = world.Roads.Plazas.ToArray();
        /// <summary>
        /// `Clear` sets this to each sample as it is tested. It stays on the blocking sample when
        /// `Clear` fails and is null after a full pass.
        /// </summary>
        public Vector2? CheckedPoint { get; private set; }
        /// <summary>
        /// This uses the same estimate as the farm action, with a base of 384 instead of 256 and
        /// three road arrays.
        /// </summary>
        public override long Bytes => 384 + (before.Length + after.Length + context.Length) * 48L + ground.Length * 24L + originalProps.Count * 48L;
        public override bool Undo(Simulation sim, out string error) => Swap(sim, After, before, false, out error);
        public override bool Redo(Simulation sim, out string error) => Swap(sim, before, After, true, out error);
        /// <summary>
        /// The order is validate, then clear, then replace. The stamp is touched only when all
        /// three succeed: true after redo, false after undo.
        /// </summary>
        bool Swap(Simulation sim, CityRoad[] expected, CityRoad[] desired, bool active, out string error)
        {
            if (!Validate(sim, expected, out error) || !Clear(sim, desired, out error) ||
                !world.Roads.TryReplaceExpected(expected, desired, out _, out error)) return false;
            stamp.Active = active;
            return true;
        }
        /// <summary>
        /// Validation passes only while the city is open and available and the road count equals
        /// the context size. `expected` must match exactly. Context roads whose ids are in `before`
        /// are skipped, since `expected` covers those roads.
        /// </summary>
        public bool Validate(Simulation sim, CityRoad[] expected, out string error)
        {
            error = "De wegen, hun grond of het steunmodel zijn intussen gewijzigd; alles blijft behouden.";
            if (!ReferenceEquals(sim.World, world) || sim._city is not { Open: true } || sim.CityUnavailableReason() != null) return false;
            // Without a support set this check is skipped. With one, the set must still exist and
            // compare equal.
            if (support is { } given && (!world.TryGetPlacedTownSet(given.Building, out var current) || current != given)) return false;
            var currentRoads = world.Roads.Roads.ToDictionary(r => r.Id);
            var ids = before.Select(r => r.Id).ToHashSet();
            return currentRoads.Count == context.Length && world.Roads.Plazas.SequenceEqual(plazas) &&
                   expected.All(r => currentRoads.TryGetValue(r.Id, out var actual) && actual == r) &&
                   context.Where(r => !ids.Contains(r.Id)).All(r => currentRoads.TryGetValue(r.Id, out var actual) && actual == r) &&
                   ground.All(p => world.Landscape.CellAt(p.X, p.Z) == p.Cell);
        }
        /// <summary>
        /// A prop in `removable` may be overlapped instead of blocking. Each such prop is then
        /// added to `touched`. Any other blocking item returns false with its message.
        /// </summary>
        public bool Clear(Simulation sim, CityRoad[] desired, out string error, HashSet<CityProp>? removable = null,
            HashSet<CityProp>? touched = null)
        {
            error = ""; CheckedPoint = null; var landscape = world.Landscape;
            // Regions built from the part world's saved edits. A sample box that meets one of
            // these regions is blocked further down.
            var dismantledRegions = sim.DressingAuthoredRegions(world.PartWorld.CaptureSave().Edits);
            // The proposed network combines `before` with `desired`. Points where its `Lift` is
            // positive are treated as new road surface.
            var proposed = sim.FarmJunctionNetwork(before, desired);
            var ids = before.Select(r => r.Id).ToHashSet();
            var allProps = world.Scenery.All.ToHashSet(); var tiles = new HashSet<(int, int)>();
            // Each sample's reach square is mapped to 16-unit forest tiles. For example, X=30 with
            // reach 4 spans 26..34, which is tiles 1 to 2. Generated forest props from those tiles
            // join the scenery props.
            var samples = sim.RoadEditSamples(desired).ToArray();
            foreach (var item in samples)
                for (int z = (int)MathF.Floor((item.Point.Y - item.Reach) / 16f), maxZ = (int)MathF.Floor((item.Point.Y + item.Reach) / 16f);
                     z <= maxZ; z++)
                    for (int x = (int)MathF.Floor((item.Point.X - item.Reach) / 16f), maxX = (int)MathF.Floor((item.Point.X + item.Reach) / 16f);
                         x <= maxX; x++) tiles.Add((x, z));
            var generatedProps = new List<CityProp>();
            foreach (var tile in tiles) landscape.CollectForest(tile.Item1, tile.Item2, generatedProps);
            allProps.UnionWith(generatedProps); var buffer = new List<BrickPartPlacement>();
            // These track the previous sample's road id and ground height, so the slope is checked
            // only between consecutive samples of the same road.
            int lastRoad = -1, lastHeight = 0;
            foreach (var item in samples)
            {
                // The box spans the reach plus 0.4 sideways, and from 0.05 to 4.8 above the ground
                // cell under the sample.
                CheckedPoint = item.Point; var p = item.Point; float half = item.Reach + 0.4f;
                CityCell c = landscape.Cell((int)p.X, (int)p.Y);
                var min = new Vector3(p.X - half, c.Height + 0.05f, p.Y - half);
                var max = new Vector3(p.X + half, c.Height + 4.8f, p.Y + half);
                if (c.Water > c.Height || !landscape.InBuildArea(min.X, min.Z) || !landscape.InBuildArea(max.X, max.Z))
                    return Block("De weg vraagt droge vrije grond binnen de bouwgrens.", out error);
                // For example, heights 5 then 8 on the same road differ by 3, which is more than
                // 2, so the edit is blocked.
                if (lastRoad == item.RoadId && Math.Abs(c.Height - lastHeight) > 2)
                    return Block("De weg zou hier te steil of ongelijk worden; er wordt geen grond afgevlakt.", out error);
                lastRoad = item.RoadId; lastHeight = c.Height;
                // The box is scanned on a 2-unit grid, and only points on the proposed surface
                // count. A wet cell, or one more than 2 from the centre height, blocks unless low
                // support exists there at one above that height.
                for (float z = min.Z; z <= max.Z; z += 2)
                    for (float x = min.X; x <= max.X; x += 2)
                    {
                        if (proposed.Lift(x, z) <= 0) continue;
                        var s = landscape.Cell((int)x, (int)z);
                        if (s.Water > s.Height || Math.Abs(s.Height - c.Height) > 2)
                        {
                            if (support is { } supported && world.RoadEditLowSupportAt(supported, x, z,
                                    c.Height + 1)) continue;
                            return Block("De volledige rijbaan en stoep hebben geen droge gelijkmatige ondergrond.", out error);
                        }
                    }
                // Parts are tested only from 1.45 above the ground, and landscape parts are
                // excluded.
                if (Simulation.DressingHasAuthoredRegion(min, max, dismantledRegions) ||
                    world.PartWorld.OverlapsAabbExcept(new Vector3(min.X, c.Height + 1.45f, min.Z),
                        max, world.PartsTerrainSource.IsLandscapePart))
                    return Block("Onderdelen of bewerkte spelersgrond blijven hier behouden.", out error);
                // With a support set, only parts of it above its position plus 0.5 are considered.
                // Without one, the top is negative infinity and the building passed is -1.
                float supportTop = support is { } supportPart ? supportPart.Position.Y + 0.5f : float.NegativeInfinity;
                if (world.OverlapsRealTownExceptSupport(min, max, support?.Building ?? -1, supportTop))
                    return Block("Een gebouw of verkeer houdt de wegaanpassing tegen.", out error);
                if (sim.CityRailInTheWay(min, max) != null || world.Works is { } works && works.Bridges.Any(b =>
                        RoadEditBoxOverlap(min, max, b.Box.Item1, b.Box.Item2)))
                    return Block("Een spoorbaan of brug blijft hier behouden.", out error);
                // Squares and lots are ordinary real towns: a road must never be drawn through one.
                foreach (var square in world.Roads.Plazas)
                {
                    // Plaza corners are halved to world units before intersecting with the box. An
                    // empty intersection skips the plaza.
                    float x0=MathF.Max(min.X, square.X0*.5f), x1=MathF.Min(max.X, square.X1*.5f),
                          z0=MathF.Max(min.Z, square.Z0*.5f), z1=MathF.Min(max.Z, square.Z1*.5f);
                    if (x0 >= x1 || z0 >= z1) continue;
                    // The overlap is scanned at 0.5 steps. The edit is blocked only where the new
                    // surface covers ground that the original coverage did not, so existing
                    // overlaps may stay.
                    for (float z = z0; z <= z1; z += 0.5f)
                        for (float x = x0; x <= x1; x += 0.5f)
                            if (proposed.Lift(x, z) > 0 && originalCoverage.Lift(x, z) <= 0)
                                return Block("Een bestaand plein of parkeerterrein blijft hier behouden.", out error);
                }
                // Only roads outside `before` are checked. A sample near one of their segments
                // blocks, unless the point was already covered or a proposed junction within
                // `half+HalfAll+3` joins that road with this sample's road.
                foreach (var stroke in world.Roads.Network.Strokes)
                {
                    if (ids.Contains(stroke.Road.Id)) continue;
                    bool near = false;
                    for (int i = 1; i < stroke.Points.Length && !near; i++)
                        near = CityRoadNetwork.Distance(p, stroke.Points[i - 1], stroke.Points[i], out _) < half + stroke.HalfAll + .5f;
                    if (near && originalCoverage.Lift(p.X, p.Y) <= 0 &&
                        !proposed.Junctions.Any(j => Vector2.Distance(j.Node, p) < half + stroke.HalfAll + 3 &&
                            j.Arms.Any(a => proposed.Strokes[a.Stroke].Road.Id == stroke.Road.Id) &&
                            j.Arms.Any(a => proposed.Strokes[a.Stroke].Road.Id == item.RoadId)))
                        return Block("Een andere weg ligt te dicht bij de nieuwe vorm.", out error);
                }
                // Player slots run from 1 to `LocalPlayers` inclusive, and only active players are
                // checked. With a planetary runtime, players whose position cannot be mapped back
                // or who are not on Earth are skipped. A player within `half+2` on both axes
                // blocks the edit.
                for (int i = 1; i <= sim.LocalPlayers; i++)
                {
                    if (!sim.IsLocalPlayerActive(i)) continue;
                    Vector3 local = sim.LocalPlayer(i).Position; var runtime = sim.Planetary;
                    if (runtime is not null && (!runtime.Legacy.TryToOriginal(runtime.Actor(i).Position, out local, out var bodyNow) || bodyNow != SpaceBody.Earth)) continue;
                    if (Math.Abs(local.X - p.X) < half + 2 && Math.Abs(local.Z - p.Y) < half + 2)
                        return Block("Ga eerst met alle spelers van de weg af.", out error);
                }
                foreach (var prop in allProps)
                {
                    // Props more than `half+12` from the sample on either axis are skipped before
                    // their parts are emitted.
                    if (Math.Abs(prop.StudX * .5f - p.X) > half + 12 || Math.Abs(prop.StudZ * .5f - p.Y) > half + 12) continue;
                    buffer.Clear(); world.PartsTerrainSource.EmitProp(prop, buffer);
                    bool removed = false;
                    foreach (var part in buffer)
                    {
                        if (!BrickPartCollision.Overlaps(part, min, max)) continue;
                        var (partMin, partMax) = part.Bounds; bool originalProp = originalProps.Contains(prop);
                        float x0 = MathF.Max(min.X, partMin.X), x1 = MathF.Min(max.X, partMax.X),
                              z0 = MathF.Max(min.Z, partMin.Z), z1 = MathF.Min(max.Z, partMax.Z);
                        // The step is 0.25, and samples are clamped to the far edge, so the edge
                        // is still tested. For example, x0=1.4 and x1=1.6 test 1.4, then 1.65
                        // clamped to 1.6, and 1.9 ends the loop.
                        for (float z = z0; z <= z1 + .125f && !removed; z += .25f)
                            for (float x = x0; x <= x1 + .125f && !removed; x += .25f)
                            {
                                float sx = MathF.Min(x, x1), sz = MathF.Min(z, z1);
                                // Points off the new surface never block. An original prop on
                                // originally covered ground is left alone.
                                if (proposed.Lift(sx, sz) <= 0 || (originalProp && originalCoverage.Lift(sx, sz) > 0)) continue;
                                if (removable != null && removable.Contains(prop)) removed = true;
                                else return Block("Bestaand groen of straatmeubilair blijft hier behouden.", out error);
                            }
                        if (removed) break;
                    }
                    // Once a prop is marked removable at one point, scanning of its remaining
                    // parts stops for this sample.
                    if (removed) touched?.Add(prop);
                }
            }
            CheckedPoint = null;
            return true;
        }
        /// <summary>
        /// This sets the message and returns false, so each check can end `Clear` in one statement.
        /// </summary>
        static bool Block(string message, out string error) { error = message; return false; }
    }
}
