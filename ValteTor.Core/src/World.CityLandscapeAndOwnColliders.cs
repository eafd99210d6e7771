/*
 * Handles several city-world jobs: a ray-versus-box test, the list of nearby moving boats, the
 * atomic swap of placed building sets with rollback, landscape edits with undo and redo, the
 * search for a standing spot or a ground hit, and fingerprints of own-model colliders. The swap
 * code works on shared state: the placed sets, their generation counter, the town box list with
 * its 8-unit bins, and the sets of removed, driven and ridden parts and open doors. Landscape
 * changes follow one order: TakePending consumes a region, then each column is regenerated, then
 * the wider affected set is invalidated, and last the LandscapeApplied event fires with only the
 * changed regions.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink {
    /// <summary>Ray (axisgewijze slabs) tegen een AA-doos; <paramref name="normal"/> is de normaal
    ///          van het vlak waar de straal binnenkomt.</summary>
    internal static bool DeviceRayBox(Vector3 origin, Vector3 direction, Vector3 min, Vector3 max, out float distance, out Vector3 normal) {
        // The hit interval starts at [0, ∞), so any part of the box behind the origin is clipped
        // away.
        float near = 0;
        float far = float.PositiveInfinity;
        normal = Vector3.Zero;
        for (int axis = 0; axis < 3; axis++) {
            float o = axis == 0 ? origin.X : axis == 1 ? origin.Y : origin.Z;
            float d = axis == 0 ? direction.X : axis == 1 ? direction.Y : direction.Z;
            float lo = axis == 0 ? min.X : axis == 1 ? min.Y : min.Z;
            float hi = axis == 0 ? max.X : axis == 1 ? max.Y : max.Z;
            // On an axis the ray runs parallel to (|d| < 1e-6), it either stays inside that slab
            // all the way or misses the box entirely.
            if (MathF.Abs(d) < 1e-6f) {
                if (o < lo || o > hi) {
                    distance = 0; return false;
                }
                continue;
            }
            // These are the distances at which the ray crosses the two slab planes; for a negative
            // d the order flips, so they are swapped.
            float enter = (lo - o) / d;
            float exit = (hi - o) / d;
            if (enter > exit) (enter, exit) = (exit, enter);
            if (enter > near) {
                near = enter;
                // The normal comes from the axis that set the latest entry and points against the
                // ray; for example d.X = 2 gives (-1, 0, 0).
                normal = axis == 0 ? new Vector3(-MathF.Sign(d), 0, 0) : axis == 1 ? new Vector3(0, -MathF.Sign(d), 0) : new Vector3(0, 0, -MathF.Sign(d));
            }
            far = MathF.Min(far, exit);
            // If the entry passes the exit, the slab intervals do not overlap, so there is no hit.
            if (near > far) {
                distance = 0; return false;
            }
        }
        // Worked example: origin (0,0,0), direction (1,0,0) and a box spanning X 2..4 (with Y and
        // Z around 0) give enter 2 and exit 4, so distance is 2 and normal is (-1,0,0). If the
        // origin is inside the box, distance stays 0 and normal stays zero.
        distance = near;
        return far >= 0;
    }

    /// <summary>De varende boten binnen <paramref name="reach"/> van (x, z), hoogstens
    ///          <paramref name="most"/>, de dichtstbijzijnde eerst.</summary>
    public void CityMovingBoats(List<CityBoat> into, float x, float z, float reach, int most) {
        // The caller's list is cleared and refilled, so one list can be reused between calls.
        into.Clear();
        foreach (TownTraffic v in _traffic) {
            // Only boats moving at |Speed| ≥ 0.2 are listed; Centre.Y holds the world z.
            if (!v.Boat || MathF.Abs(v.Speed) < .2f) {
                continue;
            }
            // The reach is a square per axis, not a circle.
            if (MathF.Abs(v.Centre.X - x) > reach || MathF.Abs(v.Centre.Y - z) > reach) {
                continue;
            }
            // The id combines the building and vehicle as building * 64
            // + vehicle.
            into.Add(new CityBoat(v.Building * 64 + v.Vehicle,
                                  v.Centre.X, v.Y, v.Centre.Y));
        }
        // The list is sorted only when it holds more than most boats; a shorter list keeps the
        // order of _traffic.
        if (into.Count <= most) {
            return;
        }
        // Boats are ranked by Manhattan distance; a boat at (3, 4) seen from (0, 0) scores 7.
        into.Sort((a, b) =>
            (MathF.Abs(a.X - x) + MathF.Abs(a.Z - z)).CompareTo(MathF.Abs(b.X - x) + MathF.Abs(b.Z - z)));
        into.RemoveRange(most, into.Count - most);
    }

    /// <summary>Of geen onderdeel van dit gebouw gesloopt, bereden of in gebruik genomen is en
    ///          geen deur ervan openstaat.</summary>
    internal bool BuildingSwapPartStatePristine(int building) =>
        !_removedTownParts.Any(key => key >> 24 == building) && !_drivenTownParts.Any(key => key >> 24 == building)
         && !_rideTownParts.Any(key => key >> 24 == building) && !_openTownDoors.Any(key => key / 1024 == building);

    /// <summary>Of de doos overlapt met verkeer, een verplaatste kraan, liften of een niet
    ///          doorloopbaar vak van een ander gebouw.</summary>
    internal bool BuildingSwapOverlapsOtherTown(Vector3 min, Vector3 max, HashSet<int> ignored) {
        // Traffic and moved cranes are checked even away from the town.
        if (OverlapsRealTownTraffic(min, max) || OverlapsMovedCrane(min, max)) {
            return true;
        }
        // If the box is not near the real town, neither lifts nor town boxes can block it, so the
        // answer is false.
        if (!NearRealTown(min, max)) {
            return false;
        }
        if (OverlapsRealTownLifts(min, max, null)) {
            return true;
        }
        // Strict comparisons mean boxes that only share a face do not overlap. Boxes of ignored
        // buildings and passable boxes never block.
        foreach (int index in TownCandidates(min, max)) {
            TownBox box = _townBoxes[index];
            if (!ignored.Contains(box.Building) &&
                min.X < box.Max.X && max.X > box.Min.X && min.Y < box.Max.Y && max.Y > box.Min.Y
                && min.Z < box.Max.Z && max.Z > box.Min.Z && !Passable(in box)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>De vakken van een geplaatst gebouw uit de bakken halen. Ligt het bereik aan het
    ///          eind, dan wordt het weggeknipt; anders worden de vakken als dood gemarkeerd zodat
    ///          de indexen van latere bereiken blijven kloppen.</summary>
    private void BuildingSwapDropBoxes(int slot) {
        // A slot with no recorded range has no boxes to drop.
        if (!_placedTownRanges.Remove(slot, out (int start, int count) range)) {
            return;
        }
        int start = range.start, end = start + range.count;
        HashSet<long> cells = new();
        // Gathers every 8-unit bin cell that each box covers. The key packs cx into the high 32
        // bits and XORs in cz as uint; a box spanning X 7..9 covers cx 0 and 1.
        for (int i = start; i < end; i++) {
            TownBox b = _townBoxes[i];
            for (int cx = (int)MathF.Floor(b.Min.X / 8f); cx <= (int)MathF.Floor(b.Max.X / 8f); cx++) {
                for (int cz = (int)MathF.Floor(b.Min.Z / 8f); cz <= (int)MathF.Floor(b.Max.Z / 8f); cz++) {
                    cells.Add(((long)cx << 32) ^ (uint)cz);
                }
            }
        }
        foreach (long key in cells) {
            if (_townBins.TryGetValue(key, out List<int> ids)) {
                // Only indexes inside [start, end) leave each bin, and a bin left empty is removed
                // so lookups skip it.
                ids.RemoveAll(index => index >= start && index < end);
                if (ids.Count == 0) {
                    _townBins.Remove(key);
                }
            }
        }
        // When the range is the last one, the list can be cut without shifting the indexes of any
        // other range.
        if (end == _townBoxes.Count) {
            _townBoxes.RemoveRange(start, range.count);
            return;
        }
        // In the middle of the list, the boxes become DeadTownBox placeholders and are counted for
        // a later rebuild.
        for (int i = start; i < end; i++) {
            _townBoxes[i] = DeadTownBox;
        }
        _townDeadBoxes += range.count;
    }

    /// <summary>Een set geplaatste gebouwen in één keer vervangen. Alles van de verwachte stand
    ///          moet nog ongewijzigd staan; mislukt het vervangen, dan wordt de oude set
    ///          teruggezet.</summary>
    internal bool BuildingSwapReplaceExact(PlacedTownSet[] expected, PlacedTownSet[] desired,
                                           out PlacedTownSet[] placed, out string error, bool restoresIdentity = false) {
        // The error is set first, so every early false reports that the building has changed.
        placed = null;
        error = "Het gebouw is intussen veranderd; niets is vervangen.";
        // The call is refused if the lists are empty, differ in length, hold more than 8 sets, or
        // if adding the count would overflow the generation counter.
        if (expected.Length == 0 || expected.Length != desired.Length || expected.Length > 8
            || _placedTownSetGeneration > long.MaxValue - expected.Length) {
            return false;
        }
        // Every set is checked before anything changes. Each must still match its stored record
        // (or, when restoring identity, be the same record), be pristine, and keep its slot,
        // position and quarter turns.
        for (int i = 0; i < expected.Length; i++) {
            PlacedTownSet p = expected[i];
            PlacedTownSet d = desired[i];
            if (!_placedTownSets.TryGetValue(p.Slot, out PlacedTownSet now) ||
                (now != p && (!restoresIdentity || !PlacedTownSetSameRecord(in now, in p)))
                || !BuildingSwapPartStatePristine(p.Building) ||
                d.Slot != p.Slot || d.Position != p.Position || d.QuarterTurns != p.QuarterTurns) {
                return false;
            }
        }
        // New generations follow the counter: with generation 10 and three sets they become 11, 12
        // and 13, and the counter ends at 13.
        long generation = _placedTownSetGeneration;
        PlacedTownSet[] savedPlaced = new PlacedTownSet[desired.Length];
        for (int i = 0; i < savedPlaced.Length; i++) {
            savedPlaced[i] = desired[i] with { Generation = generation + i + 1 };
        }
        try {
            for (int i = 0; i < savedPlaced.Length; i++) {
                _placedTownSets[savedPlaced[i].Slot] = savedPlaced[i];
            }
            _placedTownSetGeneration = generation + savedPlaced.Length;
            if (restoresIdentity) {
                for (int i = 0; i < savedPlaced.Length; i++) {
                    // Links each new generation back to the generation the desired set carried.
                    RememberPlacedTownSetOrigin(savedPlaced[i].Generation, desired[i].Generation);
                }
            }
            // Doors and boxes of the old sets are cleared before PlacedTownSetAdded inserts the
            // replacements.
            foreach (PlacedTownSet p in expected) {
                ClearPlacedTownDoors(p.Building);
                if (TownBoxesBuilt) {
                    BuildingSwapDropBoxes(p.Slot);
                }
            }
            foreach (PlacedTownSet p in savedPlaced) {
                PlacedTownSetAdded(p);
            }
            // Te veel dode vakken: de geplaatste vakken opnieuw opbouwen.
            if (TownBoxesBuilt && _townDeadBoxes * 2 > _townBoxes.Count - _townStaticBoxCount) {
                AppendPlacedTownSetBoxes();
            }
            foreach (PlacedTownSet p in expected) {
                ForestUnderSetChanged(p);
            }
            placed = savedPlaced;
            error = null;
            return true;
        }
        catch {
            // Any exception restores the expected records and the counter and refreshes the placed
            // sets. The forest is notified for both the old and the desired sets, and the
            // exception is reported as an error message rather than rethrown.
            foreach (PlacedTownSet p in expected) {
                _placedTownSets[p.Slot] = p;
            }
            _placedTownSetGeneration = generation;
            PlacedTownSetsChanged();
            foreach (PlacedTownSet p in expected) {
                ForestUnderSetChanged(p);
            }
            foreach (PlacedTownSet p in desired) {
                ForestUnderSetChanged(p);
            }
            error = "De gebouwen konden niet worden vervangen; de oorspronkelijke gebouwen zijn behouden.";
            return false;
        }
    }

    /// <summary>
    /// True only for the Parts edition with layout version 0.
    /// </summary>
    public bool CustomLandscape => Edition == WorldEdition.Parts && PartsLayoutVersion == 0;

    public CityLandscape? Landscape { get; }
    public CityScenery? Scenery { get; }
    public CityRoads? Roads { get; }

    public bool CanAddProp(in CityProp prop, out string reason) {
        // This message stays as the reason only when there is no Scenery; otherwise CanAdd
        // supplies the reason.
        reason = "Hier kun je geen landschap neerzetten.";
        return Scenery != null && Scenery.CanAdd(in prop, out reason);
    }

    /// <summary>Alle kolommen die de doos raakt als gewijzigd markeren.</summary>
    internal void TouchArea(Vector3 min, Vector3 max) {
        // Column ranges are inclusive, so a box whose max X lies exactly on a multiple of Chunk.SX
        // also marks the next column.
        for (int cx = (int)MathF.Floor(min.X / Chunk.SX); cx <= (int)MathF.Floor(max.X / Chunk.SX); cx++) {
            for (int cz = (int)MathF.Floor(min.Z / Chunk.SX); cz <= (int)MathF.Floor(max.Z / Chunk.SX); cz++) {
                Touch(cx, cz);
            }
        }
    }

    /// <summary>De kolommen die door een landschapswijziging opnieuw gebouwd zijn.</summary>
    public event Action<IReadOnlyCollection<(int CX, int CZ)>>? LandscapeApplied;

    private void PartChunksInvalidated(IReadOnlyCollection<(int CX, int CZ)> chunks) {
        // The terrain source is told first, and then each column is marked as changed.
        PartsTerrainSource?.SceneryChunksInvalidated(chunks);
        foreach ((int cx, int cz) in chunks) {
            Touch(cx, cz);
        }
    }

    /// <summary>Verwerkt de wachtende landschapswijzigingen van <paramref name="regions"/>.</summary>
    public void ApplyLandscape(IEnumerable<(int X, int Z)> regions) {
        // With no landscape or a null region list, nothing happens.
        if (Landscape is not { } landscape || regions is null) {
            return;
        }
        List<(int CX, int CZ)>? changed = null;
        HashSet<(int, int)> affected = new(CellComparer.Instance);
        foreach ((int cx, int cz) in regions) {
            // TakePending consumes the pending change; regions without one are skipped. Road bits
            // 1, 2, 4 and 8 add the -x, +x, -z and +z neighbours, and bit 32 lets scenery and
            // roads add the chunks on their ground.
            if (!landscape.TakePending(cx, cz, out byte road)) {
                continue;
            }
            (changed ??= new()).Add((cx, cz));
            affected.Add((cx, cz));
            if ((road & 1) != 0) {
                affected.Add((cx - 1, cz));
            }
            if ((road & 2) != 0) {
                affected.Add((cx + 1, cz));
            }
            if ((road & 4) != 0) {
                affected.Add((cx, cz - 1));
            }
            if ((road & 8) != 0) {
                affected.Add((cx, cz + 1));
            }
            if ((road & 32) != 0) {
                           Scenery?.AddChunksOnGround(cx, cz, affected);
                           Roads?.AddChunksOnGround(cx, cz, affected);
            }
            // Only the changed region itself is regenerated; the neighbours are only invalidated
            // below.
            RegenerateColumns(cx, cz);
        }
        // With nothing pending, no invalidation is done and no event fires.
        if (changed is null) {
            return;
        }
        // PartWorld gets the wider affected set, while listeners get only the regenerated regions.
        PartWorld?.InvalidateGeneratedChunks(affected);
        LandscapeApplied?.Invoke(changed);
    }

    public void UndoLandscape(CityLandscapeUndo undo) {
        if (undo != null) {
            RestoreLandscape(undo, undo.Before);
        }
    }

    public void RedoLandscape(CityLandscapeUndo undo) {
        if (undo != null) {
            RestoreLandscape(undo, undo.After);
        }
    }

    /// <summary>
    /// The states must be in the same order as undo.Regions. ApplyLandscape then rebuilds only the
    /// regions that TakePending reports as pending.
    /// </summary>
    private void RestoreLandscape(CityLandscapeUndo undo, CityCell[][] states) {
        if (Landscape is not { } landscape) {
            return;
        }
        int i = 0;
        foreach ((int cx, int cz) in undo.Regions) {
            landscape.PutRegion(cx, cz, states[i++]);
        }
        ApplyLandscape(undo.Regions);
    }

    /// <summary>Deze ene kolom opnieuw genereren en de bewerkingen erop opnieuw toepassen.</summary>
    private void RegenerateColumns(int cx, int cz) {
        Chunk? column = ChunkAt(cx, cz);
        // Columns that are not loaded are skipped.
        if (column is null) {
            return;
        }
        column.ClearForRegeneration();
        _gen?.GenerateChunk(column);
        // Circuit identity events are held back while the generated cells are registered and the
        // edits are replayed; the finally block lowers the counter even if an exception is thrown.
        _suppressCircuitIdentityEvents++;
        try {
        RegisterGeneratedCircuitCells(column);
        ReapplyEdits(column, Key(cx, cz));
        } finally {
            _suppressCircuitIdentityEvents--;
        }
    }

    internal void RegenerateLoadedColumns() {
        foreach (Chunk column in _chunks.Values) {
            RegenerateColumns(column.CX, column.CZ);
        }
    }

    /// <summary>De geladen kolommen buiten het binnengebied opnieuw genereren.</summary>
    internal void TerrainFeaturesApplied() {
        // A column counts as outer when it ends at or below 7136 or starts at or above 9248 on
        // either axis.
        static bool Outer(int x, int z) =>
            x * Chunk.SX + Chunk.SX <= 7136
            || x * Chunk.SX >= 9248
            || z * Chunk.SX + Chunk.SX <= 7136
            || z * Chunk.SX >= 9248;
        List<(int CX, int CZ)> changed = new();
        foreach (Chunk column in _chunks.Values) {
            if (Outer(column.CX, column.CZ)) {
                RegenerateColumns(column.CX, column.CZ);
                changed.Add((column.CX, column.CZ));
            }
        }
        // PartWorld receives the same predicate, so it uses the same outer test as the
        // regeneration above.
        PartWorld?.InvalidateGeneratedTerrain(Outer);
        if (changed.Count > 0) {
            LandscapeApplied?.Invoke(changed);
        }
    }

    /// <summary>Een standplaats bij dat punt: eerst op een brug, dan in ringen eromheen, dan op
    ///          cirkels verder weg en ten slotte op het water; anders <c>false</c>.</summary>
    public bool CityStandingSpot(float x, float z, out Vector3 feet) {
        feet = default;
        // Non-finite points and points within 1 of the world edge are refused.
        if (PartWorld == null || PartsTerrainSource == null || !float.IsFinite(x) ||
            !float.IsFinite(z) || x < 1f || z < 1f || x >= SizeX - 1 || z >= SizeZ - 1) {
            return false;
        }
        SpaceBody body = SpaceBodyAt(x, z);
        CityBridge? bridge = Works?.BridgeAt(x, z);
        if (bridge != null && !bridge.IsTunnel) {
            float foot = bridge.Line * .5f;
            float along = MathF.Min(MathF.Max((bridge.AlongX ? z : x) - foot, -2.5f), 2.5f);
            float bridgeX = bridge.AlongX ? x : foot + along;
            float bridgeZ = bridge.AlongX ? foot + along : z;
            if (bridge.DeckAt(bridgeX, bridgeZ) is { } deckHeight) {
                Vector3 deck = new(bridgeX, deckHeight, bridgeZ);
                // Tests a body 0.6 wide and 1.8 high, starting 0.01 above the deck, against part
                // geometry.
                if (!OverlapsPartGeometry(deck + new Vector3(-.3f, .01f, -.3f), deck + new Vector3(.3f, 1.8f, .3f))) {
                    feet = deck;
                    return true;
                }
            }
        }
        // Ring 0 is the point itself. Each later ring visits only its square's edge (the Chebyshev
        // distance must equal ring), so ring 1 covers 8 cells, out to ring 8.
        for (int ring = 0; ring <= 8; ring++) {
            for (int dx = -ring; dx <= ring; dx++) {
                for (int dz = -ring; dz <= ring; dz++) {
                    if (ring > 0 && Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) {
                        continue;
                    }
                    if (TryStandingSpotOnFloor(x + dx, z + dz, body, .3f, 1.8f,
                                               CityAddedLandTop(x + dx, z + dz), out feet)) {
                        return true;
                    }
                }
            }
        }
        // Fourteen circles of 16 samples each, at radii 12 to 64.
        for (int reach = 12; reach <= 64; reach += 4) {
            for (int i = 0; i < 16; i++) {
                // The angle step is 2π / 16, and the radius grows by 4 each round.
                float a = i * (MathF.PI * 2) / 16f;
                float px = x + MathF.Cos(a) * reach, pz = z + MathF.Sin(a) * reach;
                if (TryStandingSpotOnFloor(px, pz, body, .3f, 1.8f, CityAddedLandTop(px, pz), out feet)) {
                    return true;
                }
            }
        }
        int wx = (int)MathF.Floor(x), wz = (int)MathF.Floor(z);
        if (WorldMapWaterAt(x, z)) {
            // On water the feet rest on the ground or just under the water top by 1.2,
            // whichever is higher.
            feet = new Vector3(x,
                               Math.Max(PartsTerrainSource.GroundTop(wx, wz),
                                        PartsTerrainSource.WaterLayer(wx, wz) + 1f - 1.2f),
                               z);
            return true;
        }
        // Resets feet, which the failed attempts above may have written.
        feet = default;
        return false;
    }

    /// <summary>De hoogste bovenkant van gebouwd land op dat punt, of <c>null</c> als er een
    ///          landschap is of niets gevonden wordt.</summary>
    private float? CityAddedLandTop(float x, float z) {
        // With a landscape present, built land is not used.
        if (Landscape != null) {
            return null;
        }
        float? deckTop = null;
        // Scans a column 0.02 wide over the full height. While deckTop is null, the >= comparison
        // is false, so the first town-land part always sets it; after that only a higher top
        // replaces it.
        foreach (BrickPartPlacement q in PartWorld!.QueryPartList(new Vector3(x - .01f, 0, z - .01f),
                                                                  new Vector3(x + .01f, Height, z + .01f))) {
            if (Simulation.CityIsTownLand(in q) &&
                !(deckTop >= Simulation.CityPartTop(in q))) {
                deckTop = Simulation.CityPartTop(in q);
            }
        }
        return deckTop;
    }

    /// <summary>De straal tot waar hij het maaiveld of het water raakt, of <c>false</c>.</summary>
    public bool CityGroundRay(Vector3 origin, Vector3 direction, float maximum,
                              out Vector3 point) {
        // A point counts as below when it is inside the map and at or under the ground-or-water
        // top.
        bool Below(Vector3 p) =>
            p.X >= 0 && p.Z >= 0 && p.X < SizeX && p.Z < SizeZ && p.Y <= GroundRayTop(p.X, p.Z);
        point = default;
        if (PartsTerrainSource == null || !float.IsFinite(origin.X) ||
            !float.IsFinite(origin.Y) || !float.IsFinite(origin.Z) ||
            !float.IsFinite(direction.X) || !float.IsFinite(direction.Y) ||
            !float.IsFinite(direction.Z) || !float.IsFinite(maximum) ||
            maximum <= 0 || direction.LengthSquared() < 1e-8f) {
            return false;
        }
        // After normalising, t is a distance along the ray; the search never goes further than
        // 4096.
        direction = Vector3.Normalize(direction);
        maximum = MathF.Min(maximum, 4096f);
        // A ray starting under the surface hits at its own origin.
        if (Below(origin)) {
            point = origin;
            return true;
        }
        // Boven de wereld eerst naar de bovenrand springen.
        float t = 0;
        if (origin.Y > Height) {
            // Above the world, a ray that is level or rising can never come down.
            if (direction.Y >= 0) {
                return false;
            }
            t = (origin.Y - Height) / -direction.Y;
            if (t >= maximum) {
                return false;
            }
        }
        // March forward in steps of 2, or 1% of the distance once that is larger; at distance 300
        // the step is 3.
        float below = t;
        float above = t + 2f;
        while (true) {
            float reach = MathF.Min(above, maximum);
            Vector3 p = origin + direction * reach;
            // Leaving the map sideways counts as a miss.
            if (p.X < 0 || p.Z < 0 || p.X >= SizeX || p.Z >= SizeZ) {
                return false;
            }
            if (Below(p)) {
                // Het snijpunt tussen de laatste twee stappen bisecteren.
                float lo = below, hi = reach;
                // Eight halvings shrink the bracket by a factor of 256, so a 2-unit step ends
                // under 0.008 wide.
                for (int i = 0; i < 8; i++) {
                    float mid = (lo + hi) * 0.5f;
                    if (Below(origin + direction * mid)) {
                        hi = mid;
                    } else {
                        lo = mid;
                    }
                }
                // hi is always on the below side, so the point lies on or just under the surface;
                // points within 0.05 under it are lifted onto it.
                point = origin + direction * hi;
                float floor = GroundRayTop(point.X, point.Z);
                // Vlak onder het oppervlak: op het oppervlak leggen.
                if (point.Y < floor && point.Y > floor - 0.05f) {
                    point.Y = floor;
                }
                return true;
            }
            below = reach;
            // The last sample is taken exactly at maximum before giving up.
            if (reach >= maximum) {
                return false;
            }
            above += MathF.Max(2f, above * 0.01f);
        }

    }

    /// <summary>De bovenkant van de grond, of van het water als dat hoger ligt.</summary>
    private float GroundRayTop(float x, float z) {
        int wx = (int)MathF.Floor(x);
        int wz = (int)MathF.Floor(z);
        BrickPartsTerrainSource source = PartsTerrainSource;
        float ground = source.GroundTop(wx, wz);
        if (!source.HasWater(wx, wz)) {
            return ground;
        }
        // The water top is layer + 1, and the higher of ground and water wins.
        return MathF.Max(ground, source.WaterLayer(wx, wz) + 1);
    }

    public string CityEditToken => _cityEditToken;

    internal string CityOwnModelColliderToken => CityEditToken;

    internal string CityOwnModelColliderRevision => _cityOwnModelColliderRevision;

    /// <summary>
    /// Builds new box and owner arrays, so the caller gets arrays of its own.
    /// </summary>
    private static CityOwnModelColliderDefinition CloneOwnCollider(CityOwnModelColliderDefinition model) =>
        new(model.Id, model.RowCount, model.RowsSha256,
            model.Boxes.Select(b => new CityOwnModelColliderBox(b.Min, b.Max)).ToArray(),
            model.Owners?.ToArray());

    /// <summary>
    /// Sorted by ordinal id, so the order does not depend on the dictionary.
    /// </summary>
    internal CityOwnModelColliderDefinition[] OwnColliderDefinitions() =>
        _cityOwnModelColliders.Values.OrderBy(m => m.Id, StringComparer.Ordinal).Select(CloneOwnCollider).ToArray();

    /// <summary>Een vingerafdruk van alle geplaatste eigen modellen en de staat van hun onderdelen.</summary>
    internal string OwnColliderInstances() {
        using MemoryStream stream = new();
        using (BinaryWriter writer = new(stream, Encoding.UTF8, true)) {
            // Only sets whose model source is an own model are hashed, in slot order. Each part
            // list and the door list is written with its length first, so the lists cannot run
            // together.
            foreach (PlacedTownSet set in PlacedTownSets
                         .Where(s => CityOwnModels.Is(CityModelVariants.SourceOf(s.Model)))
                         .OrderBy(s => s.Slot)) {
                void WriteParts(IEnumerable<long> keys) {
                    // Keys are sorted so the hash does not depend on the order of the set.
                    long[] own = keys.Where(key => key >> 24 == set.Building).OrderBy(key => key).ToArray();
                    writer.Write(own.Length);
                    foreach (long key in own) {
                        writer.Write(key);
                    }
                }
                writer.Write(set.Slot);
                writer.Write(set.Model);
                writer.Write(set.Generation);
                writer.Write(set.Position.X);
                writer.Write(set.Position.Y);
                writer.Write(set.Position.Z);
                writer.Write(set.QuarterTurns);
                WriteParts(_removedTownParts);
                WriteParts(_drivenTownParts);
                WriteParts(_rideTownParts);
                int[] doors = _openTownDoors.Where(key => key / 1024 == set.Building).OrderBy(key => key).ToArray();
                writer.Write(doors.Length);
                foreach (int door in doors) {
                    writer.Write(door);
                }
            }
        }
        // The writer is disposed first to flush it; the stream was left open so it can still be
        // read.
        return Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
    }

    internal static string OwnColliderFingerprint(CityOwnModelColliderDefinition[] models) {
        if (models.Length == 0) {
            // With no models, the fixed fingerprint "base" is returned.
            return "base";
        }
        using MemoryStream stream = new();
        using (BinaryWriter writer = new(stream, Encoding.UTF8, true)) {
            // Ordinal id order makes the hash independent of input order, and lowercasing
            // RowsSha256 makes hex case irrelevant.
            foreach (CityOwnModelColliderDefinition model in models.OrderBy(m => m.Id, StringComparer.Ordinal)) {
                writer.Write(model.Id);
                writer.Write(model.RowCount);
                writer.Write(model.RowsSha256.ToLowerInvariant());
                writer.Write(model.Boxes.Length);
                foreach (CityOwnModelColliderBox box in model.Boxes) {
                    writer.Write(box.Min.X);
                    writer.Write(box.Min.Y);
                    writer.Write(box.Min.Z);
                    writer.Write(box.Max.X);
                    writer.Write(box.Max.Y);
                    writer.Write(box.Max.Z);
                }
                // Null owners and an empty owner array both write 0, so they hash alike.
                writer.Write(model.Owners?.Length ?? 0);
                if (model.Owners != null) {
                    foreach (int owner in model.Owners) {
                        writer.Write(owner);
                    }
                }
            }
        }
        return Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
    }

    /// <summary>De modellen waarvan de dozen of de eigenaars in <paramref name="next"/> anders zijn.</summary>
    internal HashSet<string> OwnColliderChangedModels(CityOwnModelColliderDefinition[] next) {
        // Starts from every id in either the current or the next set, then drops the unchanged
        // ones. Duplicate ids in next make ToDictionary throw.
        HashSet<string> changed = new(_cityOwnModelColliders.Keys, StringComparer.Ordinal);
        changed.UnionWith(next.Select(m => m.Id));
        Dictionary<string, CityOwnModelColliderDefinition> byId = next.ToDictionary(m => m.Id, StringComparer.Ordinal);
        // An id missing from next is compared against its base boxes. Owners match only when both
        // are null or both hold equal sequences.
        changed.RemoveWhere(id => {
            (Vector3, Vector3)[] current = OwnColliderLocalBoxes(id);
            (Vector3, Vector3)[] wanted = byId.TryGetValue(id, out CityOwnModelColliderDefinition model)
                ? model.Boxes.Select(b => (b.Min, b.Max)).ToArray()
                : BaseOwnColliderBoxes(id);
            int[]? before = _cityOwnModelColliders.TryGetValue(id, out CityOwnModelColliderDefinition old) ? old.Owners : null;
            int[]? after = byId.TryGetValue(id, out CityOwnModelColliderDefinition fresh) ? fresh.Owners : null;
            return current.SequenceEqual(wanted)
                   && (before == null && after == null || before != null && after != null && before.SequenceEqual(after));
        });
        return changed;
    }

    private static (Vector3, Vector3)[] BaseOwnColliderBoxes(string id) {
        // An unknown id has no boxes.
        if (!CityOwnModels.TryGetBoxes(id, out (Vector3, Vector3)[] boxes)) {
            return Array.Empty<(Vector3, Vector3)>();
        }
        return boxes;
    }

    internal (Vector3, Vector3)[] OwnColliderLocalBoxes(string id) {
        // Stored overrides take precedence over the base boxes.
        if (!_cityOwnModelColliderBoxes.TryGetValue(id, out (Vector3, Vector3)[] boxes)) {
            return BaseOwnColliderBoxes(id);
        }
        return boxes;
    }
}
