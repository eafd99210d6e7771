/*
 * Decides whether the city dressing tools may place a free prop, a whole building model, or a
 * replacement for a starter-town street poplar, and returns a player-facing message for the first
 * failed check or null when placement is allowed. Street replacements rest on a cached starter
 * town built by DressingStreetOriginals, which fills the _dressingStreet* and _dressingStarter*
 * fields. DressingStreetRoadContext and the ground comparison read those fields, so
 * DressingStreetOriginals must have run first, as DressingStreetReplacementBlocked does. Per-chunk
 * part limits are checked by comparing emitted parts by value against the generated chunk
 * contents.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Computes whether the manual dressing tool may place this object. The
    /// method only does geometry checks and never changes simulation state.
    /// </summary>
    internal string? DressingPropBlocked(CityProp prop, HashSet<(int X, int Z)> authored)
    {
        // Stud coordinates are halved to get world coordinates for the ground lookup and the
        // envelope.
        float x = prop.StudX * .5f, z = prop.StudZ * .5f;
        float ground = CityGroundTop(x, z);
        var size = CityPropSize(prop.Kind);
        // The envelope is a square of half-width Major around the prop, from just above the ground
        // up to at least one unit; Major 1.5 at x = 10 spans X 8.5 to 11.5.
        var objectMin = new Vector3(x - size.Major, ground + .06f, z - size.Major);
        var objectMax = new Vector3(x + size.Major, ground + Math.Max(1, size.Minor), z + size.Major);
        // The whole envelope is checked first, widened by VergeDepth, before the emitted parts are
        // looked at.
        string? blocked = DressingObjectsBlocked(objectMin, objectMax, VergeDepth, true);
        if (blocked != null) return blocked;
        blocked = CityPropBlocked(prop);
        if (blocked != null) return blocked;
        var parts = new List<BrickPartPlacement>();
        World.PartsTerrainSource.EmitProp(prop, parts);
        // A prop's collider may be a generous envelope around its drawn
        // model, so recheck the actual collidable parts against authored
        // blocks, other dressing, and streets.
        Vector3 partMin = new(float.PositiveInfinity), partMax = new(float.NegativeInfinity);
        // Folds every emitted part into one box while testing each part against the roads; a null
        // Roads makes the comparison false, so nothing is blocked then.
        foreach (var part in parts)
        {
            var bounds = part.Bounds;
            partMin = Vector3.Min(partMin, bounds.Min);
            partMax = Vector3.Max(partMax, bounds.Max);
            // A low collidable part may not sit on a road or footpath.
            if (part.Collidable && bounds.Min.Y < ground + 2.4f &&
                World.Roads?.RoadIn(new Vector2(bounds.Min.X - VergeDepth, bounds.Min.Z - VergeDepth),
                    new(bounds.Max.X + VergeDepth, bounds.Max.Z + VergeDepth)) == true)
                return "Dit object zou de weg of stoep blokkeren.";
        }
        // With no emitted parts the box stays infinite, so the part-level checks are skipped and
        // only the envelope is tested below.
        if (parts.Count > 0)
        {
            // The exact part box is checked with no margin, since the envelope check above already
            // covered the margin.
            blocked = DressingObjectsBlocked(partMin, partMax, 0, false);
            if (blocked != null) return blocked;
            if (DressingHasAuthoredRegion(partMin, partMax, authored)) return "Hier staan of stonden onderdelen van de speler.";
        }
        // Both the tight part box and the wider envelope must avoid authored regions, because
        // either may be larger on some axis.
        if (DressingHasAuthoredRegion(objectMin, objectMax, authored)) return "Hier staan of stonden onderdelen van de speler.";
        return null;
    }

    /// <summary>
    /// Allow-list of building models the dressing tool accepts; any other model is refused before
    /// bounds are even looked up.
    /// </summary>
    internal static bool DressingBuildingAllowed(string model) => model is
        "31009" or "31063" or "10190" or "41092" or "10218" or "10243" or "10270" or
        "6374" or "6372" or "6365" or "6376" or "4956" or "5891" or "5771" or "7641" or
        "6683" or "3187" or "3061" or "wijk-bloemenwinkel" or "vrienden2-bakkerij" or
        "vrienden2-ijssalon" or "vrienden2-biocafe" or "wijk-ijssalon" or
        "ninjago-10315" or "wijk-frietkot" or "wijk-pannenkoekenhuis" or
        "zakenwijk-rivier-oost" or "zakenwijk-rivier-west" or "disney-10359" or "wijk-chinees" or
        "cultuur-6699" or "meer-6360" or "meer-6592" or "meer-6350" or
        "vrienden2-sapbar" or "wijk-muziektent";

    internal string? DressingBuildingBlocked(CityDressingLandmark p, HashSet<(int X, int Z)> authored, out Vector3 position)
    {
        // The out value is set before any early return, so callers get default on every refusal.
        position = default;
        if (!DressingBuildingAllowed(p.Model) || !World.TryGetRealTownModelBounds(p.Model, out var localMin, out var localMax)) return "Het gebouwmodel is nog niet geladen of niet toegestaan.";
        // Both corners are rotated and then re-sorted with Min and Max, because rotation can swap
        // which corner is smallest on an axis.
        var rotatedA = BrickPartPlacement.Rotate(localMin, p.Turns);
        var rotatedB = BrickPartPlacement.Rotate(localMax, p.Turns);
        var modelMin = Vector3.Min(rotatedA, rotatedB);
        var modelMax = Vector3.Max(rotatedA, rotatedB);
        float tileX = p.X + CityLandscape.Centre, tileZ = p.Z + CityLandscape.Centre;
        var landscape = World.Landscape;
        int terrainMin = int.MaxValue, terrainMax = int.MinValue;
        // Samples every second layout cell over the floored and ceiled footprint; tileX 100 with
        // model X from -3.5 to 3.5 visits 96, 98, 100, 102 and 104. Min never exceeds max, so at
        // least one cell is sampled and the height range is always set.
        for (float layoutZ = MathF.Floor(tileZ + modelMin.Z); layoutZ <= MathF.Ceiling(tileZ + modelMax.Z); layoutZ += 2)
            for (float layoutX = MathF.Floor(tileX + modelMin.X); layoutX <= MathF.Ceiling(tileX + modelMax.X); layoutX += 2)
            {
                if (!landscape.InBuildArea((int)layoutX, (int)layoutZ)) return "Dit gebouw past niet binnen het bouwgebied.";
                var cell = landscape.Cell((int)layoutX, (int)layoutZ);
                // A cell whose water rises above its ground is treated as wet, and the building is
                // refused.
                if (cell.Water > cell.Height) return "Het gebouw vraagt een vrij, droog perceel.";
                terrainMin = Math.Min(terrainMin, cell.Height);
                terrainMax = Math.Max(terrainMax, cell.Height);
            }
        // The footprint must already be one flat plate level.
        if (terrainMax != terrainMin) return "Het gebouw vraagt een reeds vlak perceel; deze knop vlakt niets af.";
        // The Y offset puts the model's lowest point one level above the plate; terrain 4 with
        // modelMin.Y -0.5 gives Y 5.5, so the bottom sits at 5.
        position = new Vector3(tileX, terrainMax + 1 - modelMin.Y, tileZ);
        modelMin += position;
        modelMax += position;
        if (DressingHasAuthoredRegion(modelMin, modelMax, authored)) return "Hier staan of stonden onderdelen van de speler.";
        // Neighbouring objects are tested with half a unit of horizontal padding; only if none
        // block is the placed-town-set check run.
        return DressingObjectsBlocked(modelMin - new Vector3(.5f, 0, .5f),
            modelMax + new Vector3(.5f, 0, .5f), 1f, true) ?? World.PlacedTownSetBlocked(p.Model, position, p.Turns, false, null);
    }
    /// <summary>
    /// Kinds a street poplar may be replaced with; DressingReplacementData refuses any other kind.
    /// </summary>
    private static bool DressingStreetKind(string kind) => kind is "tree-birch" or "flower-red" or "fern" or "bush" or "grass" or "flower-yellow" or "flower-white" or "flower-blue";
    private static CityProp DressingExpectedProp(CityDressingExpectedProp p)
    {
        // If the kind name does not parse, kind keeps its default enum value.
        CityProps.TryParse(p.Kind, out var kind);
        // Recipe coordinates are centred on zero while props use stud coordinates offset by 16384;
        // this is the reverse of DressingPropRecord.
        return new(p.Id, kind, (byte)p.Variant, p.StudX + 16384,
            p.PlateY, p.StudZ + 16384, (byte)p.Turns);
    }
    /// <summary>
    /// Turns the stored prop into a zero-centred record; StudX 16400 becomes 16.
    /// </summary>
    private static CityDressingExpectedProp DressingPropRecord(CityProp p) => new(p.Id, CityProps.Name(p.Kind),
        (int)p.Variant, p.StudX - 16384, p.PlateY, p.StudZ - 16384, (int)p.Turn);
    /// <summary>
    /// Bend coordinates are only meaningful for curves; every other shape records them as 0.
    /// </summary>
    private static CityDressingExpectedRoad DressingRoadRecord(CityRoad r) => new(r.Id, CityRoadNames.Name(r.Kind),
        CityRoadNames.Name(r.Shape), r.X0 - 16384, r.Z0 - 16384,
        r.X1 - 16384, r.Z1 - 16384,
        r.Shape == CityRoadShape.Curve ? r.BendX - 16384 : 0,
        r.Shape == CityRoadShape.Curve ? r.BendZ - 16384 : 0, r.Green);
    /// <summary>
    /// Validates a recipe's street roads and replacements and builds the road table keyed by id. It
    /// returns false at the first bad entry, so roads may be partly filled then. Null arrays count
    /// as empty, and an empty recipe is valid.
    /// </summary>
    private static bool DressingReplacementData(CityDressingRecipe recipe, out Dictionary<int, CityRoad> roads)
    {
        roads = [];
        var replacements = recipe.Replacements ?? [];
        var expectedRoads = recipe.StreetRoads ?? [];
        if (replacements.Length > 4096 || expectedRoads.Length > 256) return false;
        foreach (var road in expectedRoads)
        {
            // A listed road must be green, have a positive id, parse to a non-ring shape and a
            // known kind, and keep every coordinate within ±2048 inclusive; a straight road must
            // carry zero bends.
            if (road == null || road.Id <= 0 || !road.Green || !CityRoadNames.TryParse(road.Shape, out CityRoadShape shape) || shape == CityRoadShape.Ring || !CityRoadNames.TryParse(road.Kind, out CityRoadKind kind) ||
                road.X0 is < -2048 or > 2048 || road.X1 is < -2048 or > 2048 || road.Z0 is < -2048 or > 2048 || road.Z1 is < -2048 or > 2048 || road.BendX is < -2048 or > 2048 || road.BendZ is < -2048 or > 2048 ||
                shape == CityRoadShape.Straight && (road.BendX != 0 || road.BendZ != 0)) return false;
            const int center = 16384;
            var value = new CityRoad(road.Id, kind, shape, road.X0 + center, road.Z0 + center,
                road.X1 + center, road.Z1 + center, shape == CityRoadShape.Curve ? road.BendX + center : 0,
                shape == CityRoadShape.Curve ? road.BendZ + center : 0, true);
            // TryAdd refuses a second road with the same id.
            if (!CityRoads.Sensible(value) || !roads.TryAdd(road.Id, value)) return false;
        }
        var ids = new HashSet<int>();
        foreach (var entry in replacements)
        {
            var expected = entry?.Expected;
            // Each expected prop must describe an original street poplar: variant 0, plate -1, a
            // quarter turn from 0 to 3, and studs in [-2048, 2048). Its id must be unique, its
            // road must be listed above, and the new kind must be an allowed street kind with
            // variant 0.
            if (expected == null || expected.Id <= 0 || expected.Kind != "tree-poplar" || expected.Variant != 0 || expected.PlateY != -1 ||
                expected.Turns is < 0 or > 3 || expected.StudX is < -2048 or >= 2048 || expected.StudZ is < -2048 or >= 2048 ||
                !ids.Add(expected.Id) || !roads.ContainsKey(entry!.RoadId) || !DressingStreetKind(entry.Kind) || entry.Variant != 0) return false;
        }
        return true;
    }
    private Dictionary<int, (CityProp Prop, CityRoad Road)> DressingStreetOriginals()
    {
        // The cache holds while the world instance and its real-town geometry revision are
        // unchanged.
        if (ReferenceEquals(_dressingStreetWorld, World) && _dressingStreetInstall == World.RealTownGeometryRevision && _dressingStreetOriginals != null) return _dressingStreetOriginals;
        var starter = CityStarter.Compose(WorldSeed);
        var originals = new Dictionary<int, (CityProp Prop, CityRoad Road)>();
        foreach (var original in starter.StreetTrees)
        {
            var prop = original.Prop;
            var road = original.Road;
            // Keeps only the same poplars on green non-ring roads that DressingReplacementData
            // accepts; a later entry with the same prop id overwrites an earlier one.
            if (prop.Kind == CityPropKind.TreePoplar && prop.Variant == 0 && prop.PlateY == -1 && road.Green && road.Shape != CityRoadShape.Ring)
                originals[prop.Id] = (prop, road);
        }
        // Capture the starter ground, props, roads and plazas together with
        // the originals they belong to.
        _dressingStreetGround = starter.Ground;
        // Starter props, roads and plazas are stored together with the originals, so context
        // checks compare against the same composed town.
        _dressingStarterProps = starter.Props.ToDictionary(p => p.Id);
        _dressingStarterRoads = [.. starter.Roads];
        _dressingStarterPlazas = [.. starter.Plazas];
        _dressingStreetWorld = World;
        // The stamp is written before the return assigns the originals, and the cache check also
        // needs those originals to be non-null.
        _dressingStreetInstall = World.RealTownGeometryRevision;
        return _dressingStreetOriginals = originals;
    }
    internal CityDressingRecipe StarterStreetDressingCandidates(string key)
    {
        // Sorting by prop id keeps the candidate order, and so the kind pattern, stable between
        // calls.
        var originals = DressingStreetOriginals().Values.OrderBy(p => p.Prop.Id).ToArray();
        string[] low = ["flower-red", "fern", "flower-white", "grass", "flower-yellow", "flower-blue"];
        // Indices 0 to 5 get flower-red, fern, tree-birch, grass, flower-yellow and tree-birch,
        // since every index with i % 3 == 2 takes a birch before low is read. Each distinct road
        // used by an original is listed once, sorted by id.
        return new(key, [], [], [],
            originals.Select((p, i) => new CityDressingReplacement(DressingPropRecord(p.Prop), p.Road.Id,
                i % 3 == 2 ? "tree-birch" : low[i % low.Length], 0)).ToArray(),
            originals.Select(p => p.Road).Distinct().OrderBy(r => r.Id).Select(DressingRoadRecord).ToArray());
    }
    /// <summary>
    /// Finds props within two units of the old tree's parts that are themselves originals, and
    /// returns their original values rather than their current ones.
    /// </summary>
    private CityProp[] DressingStreetNeighbours(CityProp before, Dictionary<int, CityProp> originalProps)
    {
        var parts = new List<BrickPartPlacement>();
        World.PartsTerrainSource.EmitProp(before, parts);
        var min = new Vector3(float.PositiveInfinity);
        var max = new Vector3(float.NegativeInfinity);
        foreach (var part in parts)
        {
            var bounds = part.Bounds;
            min = Vector3.Min(min, bounds.Min);
            max = Vector3.Max(max, bounds.Max);
        }
        return [.. World.Scenery.Query(new Vector2(min.X - 2, min.Z - 2), new(max.X + 2, max.Z + 2))
            .Where(p => p.Id != before.Id && originalProps.ContainsKey(p.Id)).Select(p => originalProps[p.Id])];
    }
    /// <summary>
    /// Groups the parts of the given props by chunk with Id zeroed, so they compare by value
    /// against stored generated parts.
    /// </summary>
    private Dictionary<(int X, int Z), List<BrickPartPlacement>> DressingStreetRemovedParts(
        IEnumerable<CityProp> props)
    {
        var parts = new Dictionary<(int X, int Z), List<BrickPartPlacement>>();
        var emitted = new List<BrickPartPlacement>();
        foreach (var prop in props)
        {
            // Trees inside an authored scene plot are not counted against
            // the generated-chunk capacity.
            if (CityProps.IsTree(prop.Kind) && World.InAuthoredScenePlot(prop.StudX * .5f, prop.StudZ * .5f)) continue;
            emitted.Clear();
            World.PartsTerrainSource.EmitProp(prop, emitted);
            foreach (var part in emitted)
            {
                var key = (BrickPartWorld.ChunkOfStud(part.StudX), BrickPartWorld.ChunkOfStud(part.StudZ));
                if (!parts.TryGetValue(key, out var list)) parts[key] = list = [];
                list.Add(part with { Id = 0 });
            }
        }
        return parts;
    }
    private string? DressingStreetCapacity(CityProp before, List<BrickPartPlacement> afterParts,
        Dictionary<(int X, int Z), List<BrickPartPlacement>>? ignoredParts)
        => DressingStreetPartCapacity(DressingStreetRemovedParts([before]), afterParts, ignoredParts);
    /// <summary>
    /// Batch form: emits all new props and subtracts the parts of all old props at once.
    /// </summary>
    private string? DressingStreetBatchCapacity(IEnumerable<CityProp> before, IEnumerable<CityProp> after,
        Dictionary<(int X, int Z), List<BrickPartPlacement>>? ignoredParts)
    {
        var afterParts = new List<BrickPartPlacement>();
        foreach (var prop in after) World.PartsTerrainSource.EmitProp(prop, afterParts);
        return DressingStreetPartCapacity(DressingStreetRemovedParts(before), afterParts, ignoredParts);
    }
    /// <summary>
    /// Only chunks that receive new parts are checked, since a chunk that only loses parts cannot
    /// go over the limit.
    /// </summary>
    private string? DressingStreetPartCapacity(
        Dictionary<(int X, int Z), List<BrickPartPlacement>> oldParts,
        List<BrickPartPlacement> afterParts,
        Dictionary<(int X, int Z), List<BrickPartPlacement>>? ignoredParts)
    {
        var afterCount = new Dictionary<(int X, int Z), int>();
        foreach (var part in afterParts)
        {
            var key = (BrickPartWorld.ChunkOfStud(part.StudX), BrickPartWorld.ChunkOfStud(part.StudZ));
            afterCount[key] = afterCount.GetValueOrDefault(key) + 1;
        }
        foreach (var pair in afterCount)
        {
            // A matching old-tree part may disappear as part of the same
            // committed edit. Compare the complete chunk.
            var subtract = new Dictionary<BrickPartPlacement, int>();
            void Add(List<BrickPartPlacement> values)
            {
                foreach (var part in values) subtract[part] = subtract.GetValueOrDefault(part) + 1;
            }
            if (oldParts.TryGetValue(pair.Key, out var old)) Add(old);
            if (ignoredParts != null && ignoredParts.TryGetValue(pair.Key, out var ignored)) Add(ignored);
            var generated = World.PartWorld.GeneratedChunk(pair.Key.X, pair.Key.Z);
            int removed = 0;
            foreach (var stored in generated)
            {
                var normalized = stored with { Id = 0 };
                if (subtract.TryGetValue(normalized, out int count) && count > 0)
                {
                    subtract[normalized] = count - 1;
                    removed++;
                }
            }
            // Example: 4090 stored, 10 matched old parts and 15 new parts give 4095, which fits;
            // more than 4096 per chunk is refused.
            if (generated.Count - removed + pair.Value > 4096) return
                    "Dit stukje land zit vol: de vervangende onderdelen passen niet binnen de bestaande limiet.";
        }
        return null;
    }

    /// <summary>
    /// Relies on the starter roads and plazas cached by DressingStreetOriginals.
    /// </summary>
    private string? DressingStreetRoadContext(CityProp original)
    {
        var point = new Vector2(original.StudX * .5f, original.StudZ * .5f);
        // Roads within VergeDepth of the tree must now be exactly the starter ones, matched by id
        // and by value, with no extra or missing road.
        var expected = _dressingStarterRoads!.Where(r => r.Contains(point, VergeDepth))
            .ToDictionary(r => r.Id);
        var roads = World.Roads!.Roads.Where(r => r.Contains(point, VergeDepth)).ToArray();
        if (roads.Length != expected.Count || roads.Any(r => !expected.TryGetValue(r.Id, out var match) || match != r))
            return "De oorspronkelijke lokale straatcontext is intussen gewijzigd.";
        var plazas = _dressingStarterPlazas!.Where(p => p.Contains(point)).ToDictionary(p => p.Id);
        var currentPlazas = World.Roads!.Plazas.Where(p => p.Contains(point)).ToArray();
        return currentPlazas.Length == plazas.Count && !currentPlazas.Any(p => !plazas.TryGetValue(p.Id, out var match) || match != p) ? null :
            "De oorspronkelijke pleincontext is intussen gewijzigd.";
    }

    /// <summary>
    /// With restore set, after is the original being put back, so it is the one checked against the
    /// cache; otherwise before must be the original. The ignore set, original neighbours and own
    /// replacements let a batch edit skip props it is changing itself. Checks run cheapest and most
    /// specific first, ending with the chunk capacity.
    /// </summary>
    private string? DressingStreetReplacementBlocked(CityProp before, CityProp after, CityRoad road,
        HashSet<(int X, int Z)> authored, bool restore = false, HashSet<int>? ignore = null,
        Dictionary<int, CityProp>? originalNeighbours = null,
        Dictionary<(int X, int Z), List<BrickPartPlacement>>? ignoredParts = null,
        Dictionary<int, CityProp>? ownReplacements = null)
    {
        var subject = restore ? after : before;
        if (!DressingStreetOriginals().TryGetValue(subject.Id, out var original) || original.Prop != subject || original.Road != road) return "Dit is geen oorspronkelijke populier in een bekende groene starterstraat.";
        // Verify the stored live value explicitly; stale objects fail.
        if (!World.Scenery.TryGet(before.Id, out var currentOriginal) || currentOriginal != before) return "Deze straatboom is intussen gewijzigd of door de speler vervangen.";
        if (!World.Roads!.Roads.Any(r => r == road)) return "De oorspronkelijke straat is intussen gewijzigd.";
        var contextError = DressingStreetRoadContext(subject);
        if (contextError != null) return contextError;
        float cellX = before.StudX * .5f, cellZ = before.StudZ * .5f;
        // A hand-authored scene plot keeps its own greenery. Do not offer to
        // overwrite it.
        if (World.InAuthoredScenePlot(cellX, cellZ)) return "Een eigen scèneschikking behoudt haar bestaande groen.";
        // Halving studs gives cells, and shifting by 4 more gives the 16-cell block; StudX 16420
        // gives cell 8210, block 513, cells 8208 to 8223. Every second cell in the block must
        // match the starter ground.
        int cellXBlock = before.StudX >> 1 >> 4, cellZBlock = before.StudZ >> 1 >> 4;
        for (int localZ = 0; localZ < 16; localZ += 2)
            for (int localX = 0; localX < 16; localX += 2)
                if (World.Landscape.Cell(cellXBlock * 16 + localX,
                        cellZBlock * 16 + localZ) != _dressingStreetGround!.Cell(
                        cellXBlock * 16 + localX,
                        cellZBlock * 16 + localZ)) return "De grond bij deze straatboom is intussen gewijzigd.";
        var parts = new List<BrickPartPlacement>();
        World.PartsTerrainSource.EmitProp(after, parts);
        if (parts.Count == 0) return "Dit groenobject heeft geen geldige onderdelen.";
        // Only a replacement with a collidable part needs a free green spot; an all-decorative one
        // skips that check.
        bool solid = parts.Any(p => p.Collidable);
        // Restoring the original tree is not checked against the green strip.
        if (!restore && solid && (!World.Roads.RoadAt(cellX, cellZ, out var replacedRoad) || replacedRoad != road ||
                World.Roads.OnCarriageway(cellX, cellZ) || World.Roads.PlazaAt(cellX, cellZ, out _))) return "De groene strook is geen vrije plek voor een stam meer.";
        var min = new Vector3(float.PositiveInfinity);
        var max = new Vector3(float.NegativeInfinity);
        foreach (var part in parts)
        {
            var bounds = part.Bounds;
            min = Vector3.Min(min, bounds.Min);
            max = Vector3.Max(max, bounds.Max);
        }
        if (DressingHasAuthoredRegion(min, max, authored)) return "Hier staan of stonden onderdelen van de speler.";
        // The box is shrunk slightly, with the bottom raised 0.02, so parts that only touch a
        // building face are not counted as overlapping.
        if (World.OverlapsRealTown(min + new Vector3(.01f, .02f, .01f), max - new Vector3(.01f, .01f, .01f)))
            return "Het vervangende groen raakt een gebouw.";
        if (CityRailInTheWay(min, max) is { } railBlocked)
            return railBlocked;
        // Any other prop within two units blocks, except before, after, ignored ids, neighbours
        // still equal to their original, and this batch's own replacements in their expected form.
        if (World.Scenery.Query(new Vector2(min.X - 2, min.Z - 2), new(max.X + 2, max.Z + 2)).Any(p =>
            p.Id != before.Id && p.Id != after.Id && ignore?.Contains(p.Id) != true &&
            !(originalNeighbours?.TryGetValue(p.Id, out var match) == true && match == p) &&
            !(ownReplacements?.TryGetValue(p.Id, out var owned) == true && owned == p)))
            return "Het vervangende groen raakt andere of gewijzigde groenobjecten.";
        if (!restore)
        {
            // Its stem must stay on the real moss strip. Leaves may extend
            // wider, but the road/path and its passable margin remain free.
            foreach (var part in parts)
            {
                if (!part.Collidable) continue;
                var bounds = part.Bounds;
                // Parts starting 2.4 or more above the lowest point count as canopy and may reach
                // past the strip.
                if (bounds.Min.Y >= min.Y + 2.4f) continue;
                if (!World.Roads.Network.DressingGreenContains(new Vector2(bounds.Min.X, bounds.Min.Z),
                    new Vector2(bounds.Max.X, bounds.Max.Z), road, World.PartsTerrainSource, min.Y))
                    return "De stam past niet volledig op de echte grasstrook; de stoep blijft vrij.";
            }
        }
        var landscape = new List<CityProp>();
        // Gathers forest props from every 16-unit landscape cell that the box, widened by 3,
        // touches.
        int firstH = (int)MathF.Floor((min.Z - 3) / 16f);
        int lastH = (int)MathF.Floor((max.Z + 3) / 16f);
        int firstX = (int)MathF.Floor((min.X - 3) / 16f);
        int lastX = (int)MathF.Floor((max.X + 3) / 16f);
        for (int gz = firstH; gz <= lastH; gz++)
            for (int gx = firstX; gx <= lastX; gx++)
                World.Landscape.CollectForest(gx, gz, landscape);
        // A forest prop that is not one of this batch's own replacements blocks if it is a tree,
        // or if it lies within its footprint plus one stud of any own replacement, measured as the
        // larger of the X and Z stud gaps.
        if (landscape.Any(p => (ownReplacements == null || !ownReplacements.TryGetValue(p.Id, out var owned) || owned != p) &&
            (ownReplacements?.Values.Any(o => Math.Max(Math.Abs(p.StudX - o.StudX), Math.Abs(p.StudZ - o.StudZ)) <= CityPropFootprint(p.Kind) + 1) == true ||
            CityPropAffectsRocket(p))))
            return "Hier staan bestaande landschapsbomen.";
        return DressingStreetCapacity(before, parts, ignoredParts);
    }
    /// <summary>
    /// A prop's reach in studs from its centre stud, from its radius in metres.
    /// </summary>
    static int CityPropFootprint(CityPropKind kind) => (int)MathF.Ceiling(CityPropSize(kind).Major * 2f);
    /// <summary>
    /// Trees stand tall enough to reach into a rocket's flight path.
    /// </summary>
    static bool CityPropAffectsRocket(CityProp prop) => (byte)prop.Kind <= (byte)CityPropKind.TreeWillow;
    /// <summary>
    /// Relies on enum order: everything up to TreeWillow, plus the flower range from FlowerRed to
    /// FlowerBlue.
    /// </summary>
    internal static bool DressingVergeKind(CityPropKind kind) => kind is
        <= CityPropKind.TreeWillow or >= CityPropKind.FlowerRed and <= CityPropKind.FlowerBlue;
    /// <summary>
    /// Accepts finite values in [-1024, 1024) on a half-unit grid: 3.5 passes, while 3.25 fails
    /// because 6.5 is not whole.
    /// </summary>
    private static bool DressingVergeCoordinate(float v)
        => float.IsFinite(v) && v is >= -1024f and < 1024f && v * 2 == MathF.Floor(v * 2);
    /// <summary>
    /// Besides kind and coordinates, the variant must be 0 to 2 and the turn count 0 to 3.
    /// </summary>
    internal static bool DressingVergeValid(CityDressingVergeProp? p) => p != null && CityProps.TryParse(p.Kind, out var kind) && DressingVergeKind(kind) &&
         DressingVergeCoordinate(p.X) && DressingVergeCoordinate(p.Z) && p.Variant is >= 0 and <= 2 && p.Turns is >= 0 and <= 3;
    /// <summary>
    /// Yields nine points lazily: the corners, edge midpoints and centre of the box's X-Z
    /// footprint, row by row along Z.
    /// </summary>
    private static IEnumerable<(float X, float Z)> VergeSamples(Vector3 min, Vector3 max)
    {
        float midX = (min.X + max.X) * .5f, midZ = (min.Z + max.Z) * .5f;
        foreach (float z in new[] { min.Z, midZ, max.Z })
            foreach (float x in new[] { min.X, midX, max.X })
                yield return (x, z);
    }

}
