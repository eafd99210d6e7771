/*
 * Checks where sidewalk dressing props may stand, applies batches of terrain edits and scenery
 * props as one undoable recipe, and reports the state of the city's own model colliders.
 * ApplyCityLandscapeOps first checks availability, the request's shape and a 64-hex-digit content
 * hash. It then looks the request key up in a map of stamps to reject a reused key with different
 * content, or a recipe that is already active. All terrain ops run inside one landscape edit,
 * which is committed before any prop is placed. An exception undoes placed props and terrain. The
 * stamp map is cleared whenever the World instance changes, and it holds at most 1024 keys,
 * dropping the oldest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Returns null when the prop may stand on the verge, otherwise the message of the first
    /// failing check. The checks run in a fixed order.
    /// </summary>
    internal string DressingVergeBlocked(CityProp prop, HashSet<(int X, int Z)> authored)
    {
        if (!DressingVergeKind(prop.Kind)) return "Dit soort object past niet op een stoep.";
        var roads = World.Roads;
        if (roads == null || roads.RoadCount <= 0) return "Hier ligt geen stoep.";
        // Stud coordinates are halves of world units, so stud 10 lands at 5.0.
        float x = prop.StudX * 0.5f, z = prop.StudZ * 0.5f;
        float ground = CityGroundTop(x, z);
        var radii = CityPropSize(prop.Kind);
        // Only a Lift result of exactly 2 at the prop's centre passes this check.
        if (roads.Lift(x, z) != 2)
            return "Een bermobject staat op de stoep: niet op de rijbaan, een hoek of plein, en niet naast de stoep.";
        // The rail test uses a flat square of side 2 × Major around the centre and ignores height.
        string rail = CityRailInTheWay(new Vector3(x - radii.Major, 0, z - radii.Major),
            new Vector3(x + radii.Major, 0, z + radii.Major));
        if (rail != null) return rail;
        if (!World.CanAddProp(prop, out string why)) return why;
        var pieces = new List<BrickPartPlacement>();
        // The prop is expanded into its brick pieces, so the later tests use real piece bounds
        // instead of the nominal radii.
        World.PartsTerrainSource.EmitProp(prop, pieces);
        if (pieces.Count == 0) return "Dit object heeft geen onderdelen.";
        var min = new Vector3(float.PositiveInfinity);
        var max = new Vector3(float.NegativeInfinity);
        foreach (var piece in pieces)
        {
            var bounds = piece.Bounds;
            min = Vector3.Min(min, bounds.Min);
            max = Vector3.Max(max, bounds.Max);
            // A piece low enough to overhang must avoid exclusion samples. A solid piece starting
            // below 2.4 above ground must not sit deeper than lift 0.77. Pieces that are neither
            // only widen the union bounds.
            bool overhang = bounds.Min.Y < ground + VergeOverhangHeight;
            bool collidable = piece.Collidable && bounds.Min.Y < ground + 2.4f;
            if (!overhang && !collidable) continue;
            foreach (var (sx, sz) in VergeSamples(bounds.Min, bounds.Max))
            {
                // Sample points that VergeSample rejects are ignored rather than failing the prop.
                if (!roads.VergeSample(sx, sz, out bool exclusion, out float lift)) continue;
                if (overhang && exclusion)
                    return "Dit object zou de rijbaan, een hoek of een plein raken.";
                if (collidable && lift > 0.77f)
                    return "Een vast onderdeel staat te diep op de stoep: de looproute moet vrij blijven.";
            }
        }
        // The footprint is the XZ extent of all pieces together, not of the radii.
        var footprintMin = new Vector2(min.X, min.Z);
        var footprintMax = new Vector2(max.X, max.Z);
        // Plaza corners are in studs and are halved the same way as the prop position.
        foreach (var plaza in roads.Plazas)
            if (DressingIntersects(min.X, min.Z, max.X, max.Z,
                new Vector3(plaza.X0 * 0.5f, 0, plaza.Z0 * 0.5f), new Vector3(plaza.X1 * 0.5f, 0, plaza.Z1 * 0.5f)))
                return "Dit object zou een plein raken.";
        if (roads.NearJunction(footprintMin, footprintMax, 1.5f))
            return "Te dicht bij een kruispunt, zebrapad of wegeinde.";
        // The door search radius grows with size: a Major radius of 1 searches 3.5 around the
        // centre.
        if (World.TryFindRealTownDoor(new Vector3(x, ground + 0.2f, z), 2.5f + radii.Major,
            out _, out _))
            return "Te dicht bij een ingang.";
        why = DressingObjectsBlocked(min, max, 0);
        if (why != null) return why;
        if (DressingHasAuthoredRegion(min, max, authored))
            return "Hier staan of stonden onderdelen van de speler.";
        return null;
    }

    /// <summary>
    /// These are the names accepted by validation. Any name without its own case in the apply
    /// switch is handled as RemoveWater, which here can only be "remove".
    /// </summary>
    public static bool LandscapeOpsName(string op) =>
        op is "raise" or "river" or "lower" or "paint" or "beach" or "smooth" or "remove" or "lake" or "sea";

    private static bool LandscapeOpsGround(CityGround ground) =>
        ground is CityGround.Grass or CityGround.Earth or CityGround.Rock or CityGround.Gravel or
        CityGround.Sand;

    private string LandscapeOpsUnavailable()
    {
        // Requires an open city with a custom landscape.
        if (_city is not { Open: true } || CityUnavailableReason() != null || !World.CustomLandscape ||
            World.Landscape == null)
            return "Open Overzicht in je eigen stad om het landschap te verfraaien.";
        // Any stroke, move, or pending road or plaza start blocks the edit, so the recipe never
        // interleaves with a half-done action.
        if (_city.Stroking || _city.Moving.HasValue || _city.MovingProp.HasValue ||
            _city.RoadStart.HasValue || _city.PlazaStart.HasValue)
            return "Rond eerst je huidige bouwactie af.";
        return null;
    }

    private string LandscapeOpsInvalid(CityLandscapeOpsRequest request)
    {
        // Coordinates must be finite and within [-1024, 1024).
        static bool Inside(float v) => float.IsFinite(v) && v is >= -1024 and < 1024;
        // Caps the request at 512 ops and 1536 props.
        if (request == null || !DressingId(request.Key) ||
            request.Ops == null || request.Props == null ||
            request.Ops.Length > 512 || request.Props.Length > 1536)
            return "Dit landschapsplan is ongeldig of te groot; niets is toegepast.";
        foreach (var op in request.Ops)
        {
            if (op == null || !LandscapeOpsName(op.Op) || !Inside(op.X) || !Inside(op.Z) ||
                !float.IsFinite(op.Radius) || op.Radius < 1 || op.Radius > LandscapeOpsMaximumRadius)
                return "Dit landschapsplan is ongeldig of te groot; niets is toegepast.";
            // Raise and lower need an amount in [0.1, 40]. Every other op must carry amount 0.
            if (op.Op is "raise" or "lower"
                    ? (!float.IsFinite(op.Amount) || op.Amount < 0.1f || op.Amount > 40)
                    : op.Amount != 0)
                return "Dit landschapsplan is ongeldig of te groot; niets is toegepast.";
            // Paint needs a paintable ground. Every other op must leave Ground at Grass.
            if (op.Op == "paint" ? !LandscapeOpsGround(op.Ground) : op.Ground != CityGround.Grass)
                return "Dit landschapsplan is ongeldig of te groot; niets is toegepast.";
        }
        foreach (var prop in request.Props)
        {
            // Kind is only checked here; apply parses it again. Variant must be 0–2 and Turns 0–3.
            if (prop == null || !CityProps.TryParse(prop.Kind, out _) ||
                !Inside(prop.X) || !Inside(prop.Z) || prop.Variant is < 0 or > 2 ||
                prop.Turns is < 0 or > 3)
                return "Dit landschapsplan is ongeldig of te groot; niets is toegepast.";
        }
        // Scenery is required only when the request has props.
        if (request.Props.Length > 0 && World.Scenery == null)
            return "Hier kun je geen landschap neerzetten.";
        return null;
    }

    /// <summary>Applies all landscape and scenery edits as one atomic, bounded recipe.</summary>
    public CityLandscapeOpsReport ApplyCityLandscapeOps(CityLandscapeOpsRequest request, string contentHash)
    {
        static CityLandscapeOpsReport Fail(string message) =>
            new(false, false, false, message, 0, 0, 0);

        if (LandscapeOpsUnavailable() is { } unavailable) return Fail(unavailable);
        if (LandscapeOpsInvalid(request) is { } invalid) return Fail(invalid);
        // The hash must be exactly 64 hex digits in either case.
        if (contentHash == null || contentHash.Length != 64 ||
            !contentHash.All(Uri.IsHexDigit))
            return Fail("Dit landschapsplan is ongeldig; niets is toegepast.");

        // An empty recipe reports success without touching the world or recording its key.
        if (request.Ops.Length == 0 && request.Props.Length == 0)
            return new CityLandscapeOpsReport(true, false, false,
                "Landschapsplannen kunnen veilig in één stap worden toegepast.", 0, 0, 0);

        // Stamps are only meaningful for the world they were made in.
        if (!ReferenceEquals(_landscapeOpsWorld, World))
        {
            _landscapeOps.Clear();
            _landscapeOpsOrder.Clear();
            _landscapeOpsWorld = World;
        }
        // The same key with the same hash while inactive, for example after an undo, applies again
        // and reuses the stamp.
        if (_landscapeOps.TryGetValue(request.Key, out var existing))
        {
            if (!string.Equals(existing.Hash, contentHash, StringComparison.Ordinal))
                return Fail("Deze receptnaam hoort al bij andere inhoud. Gebruik een nieuwe naam na ongedaan maken.");
            if (existing.Active)
                return new CityLandscapeOpsReport(true, false, true,
                    "Dit landschap is al toegepast.", 0, 0, 0);
        }

        var edit = World.Landscape.BeginEdit();
        // CountChanges makes ChangedCells grow, so each op's effect can be measured.
        edit.CountChanges = true;
        CityLandscapeUndo terrainUndo = null;
        var skipped = new List<CityLandscapeOpsSkip>();
        var placedProps = new List<CityProp>();
        int requestedOps = 0;
        try
        {
            for (int i = 0; i < request.Ops.Length; i++)
            {
                var item = request.Ops[i];
                // Request coordinates are centred on the origin. Adding 8192 moves them into
                // landscape space, so X = -100 becomes 8092.
                float x = item.X + 8192f;
                float z = item.Z + 8192f;
                int before = edit.ChangedCells;
                switch (item.Op)
                {
                    case "raise": edit.Raise(x, z, item.Radius, item.Amount); break;
                    case "lower": edit.Lower(x, z, item.Radius, item.Amount); break;
                    case "smooth": edit.Smooth(x, z, item.Radius); break;
                    case "paint": edit.Paint(x, z, item.Radius, item.Ground); break;
                    case "lake": edit.Lake(x, z, item.Radius); break;
                    case "river": edit.River(x, z, item.Radius); break;
                    case "sea": edit.Sea(x, z, item.Radius); break;
                    case "beach": edit.Beach(x, z, item.Radius); break;
                    default: edit.RemoveWater(x, z, item.Radius); break;
                }
                // An op that changed no cells is listed as "op-i" and is not counted in
                // requestedOps.
                if (edit.ChangedCells == before)
                    skipped.Add(new CityLandscapeOpsSkip("op-" + i,
                        "Hier verandert niets: de cellen zijn bezet, vergrendeld of staan al zo."));
                else requestedOps++;
                // Above 2048 dirty regions, the edit is applied, committed and undone at once,
                // returning the world to its prior state without an undo entry.
                if (edit.DirtyRegions.Count > 2048)
                {
                    World.ApplyLandscape(edit.DirtyRegions);
                    World.UndoLandscape(edit.Commit());
                    return Fail("Dit landschapsplan bestrijkt te veel grond; niets is toegepast.");
                }
            }
            // Terrain is committed before props are placed, so the prop checks see the new ground.
            // Setting terrainUndo here stops the catch block from committing again.
            World.ApplyLandscape(edit.DirtyRegions);
            terrainUndo = edit.Commit();
            for (int i = 0; i < request.Props.Length; i++)
            {
                var item = request.Props[i];
                // Cannot fail, because LandscapeOpsInvalid already parsed every kind.
                CityProps.TryParse(item.Kind, out var kind);
                var prop = CityPropAt(item.X + 8192f, item.Z + 8192f, kind,
                    (byte)item.Variant, item.Turns);
                // A blocked prop is skipped and the rest still go in. The prop returned by TryAdd
                // is what gets stored for removal and undo.
                string why = CityPropBlocked(prop);
                if (why == null && World.Scenery.TryAdd(prop, out var exact, out why))
                    placedProps.Add(exact);
                else skipped.Add(new CityLandscapeOpsSkip("prop-" + i,
                    why ?? "Dit groenobject past hier niet."));
            }

            int changed = edit.ChangedCells;
            // Nothing changed, so no stamp is recorded and no undo entry is pushed.
            if (terrainUndo.Regions.Count == 0 && placedProps.Count == 0)
                return new CityLandscapeOpsReport(true, false, false,
                    "Niets gewijzigd: de geschikte plekken zijn al ingericht of bezet." +
                    (skipped.Count > 0 ? $" {skipped.Count} onderdelen overgeslagen." : ""),
                    0, 0, 0, skipped.ToArray());

            if (existing == null)
            {
                existing = new LandscapeOpsStamp(contentHash);
                // At 1024 keys the oldest inserted key is evicted before the new one is added.
                if (_landscapeOps.Count >= 1024 && _landscapeOpsOrder.TryDequeue(out var oldest))
                    _landscapeOps.Remove(oldest);
                _landscapeOps[request.Key] = existing;
                _landscapeOpsOrder.Enqueue(request.Key);
            }
            existing.Active = true;
            // One undo entry covers the terrain and every placed prop.
            CityPush(new CityLandscapeOpsAction(World, terrainUndo, placedProps.ToArray(), existing)
            {
                Label = LandscapeOpsLabel
            });
            string summary = $"Landschap verfraaid: {changed} terrein-cellen en {placedProps.Count} groenobjecten. Ctrl+Z maakt dit in één keer ongedaan.";
            if (skipped.Count > 0) summary += $" {skipped.Count} onderdelen overgeslagen; de rest blijft.";
            _city.Message = summary;
            return new CityLandscapeOpsReport(true, true, false, summary,
                changed, requestedOps, placedProps.Count, skipped.ToArray());
        }
        catch (Exception)
        {
            // Rollback marks the stamp inactive, removes placed props, and undoes the terrain.
            if (existing != null) existing.Active = false;
            foreach (var prop in placedProps) World.Scenery.Remove(prop.Id);
            // Commit is needed only when the exception happened during the op loop.
            terrainUndo ??= edit.Commit();
            World.UndoLandscape(terrainUndo);
            return Fail("Het landschap kon niet worden voltooid; de wijzigingen zijn teruggenomen.");
        }
    }

    public void ResetCityOwnModelColliders() => World.ResetOwnColliderDefinitions();

    private string OwnColliderUnavailable()
    {
        // Own collider shapes are only offered in a local Parts-edition starter city with layout
        // version 0.
        if (World.PartWorld == null || !World.CustomLandscape ||
            World.Edition != WorldEdition.Parts || World.PartsLayoutVersion != 0 ||
            World.Landscape is not { Template: CityLandscapeTemplate.Starter })
            return "Eigen modelvormen werken alleen in je lokale startstad.";
        if (CityUnavailableReason() is { } reason) return reason;
        // Unlike LandscapeOpsUnavailable, this does not check road or plaza starts.
        if (_city is { Stroking: true } or { Moving: { } } or { MovingProp: { } })
            return "Rond eerst je bouwactie af.";
        return null;
    }

    public CityOwnModelColliderState CityOwnModelCollidersState()
    {
        // When unavailable, the state carries no token, revision or lists.
        if (OwnColliderUnavailable() is { } unavailable)
            return new CityOwnModelColliderState(false, false, unavailable, null, null, null,
                []);
        return new CityOwnModelColliderState(true, false, "Eigen modelvormen gereed.",
            World.CityOwnModelColliderToken, World.CityOwnModelColliderRevision,
            World.OwnColliderInstances(), World.OwnColliderDefinitions());
    }
}
