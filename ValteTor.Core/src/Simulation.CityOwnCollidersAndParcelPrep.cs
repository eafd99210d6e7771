/*
 * Validates and installs replacement collision boxes for the city's own models, and provides the
 * checks and fingerprints used to prepare new parcels of terrain. ApplyCityOwnModelColliders first
 * checks that the request still matches the world. It then validates every definition and, for
 * each placed set built from a changed model, tests removed parts, nearby part edits and active
 * players against the new and removed boxes. Only then does it install the definitions. The parcel
 * helpers report whether preparation is available and hash the scene and request geometry. They
 * also test which 2×2 cells fall inside the area or corridor, derive their heights, and report the
 * first reason a cell is occupied.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ValteTor.Core;

public sealed partial class Simulation {
    /// <summary>
    /// Returns a refusal state at the first failed check; World.InstallOwnColliderDefinitions is
    /// reached only after every model and every affected placed set has passed, so a refused
    /// request installs nothing.
    /// </summary>
    public CityOwnModelColliderState ApplyCityOwnModelColliders(CityOwnModelColliderRequest request) {
        string? unavailable = OwnColliderUnavailable();
        if (unavailable!=null) {
            return CityOwnModelColliderOperationFailed(unavailable);
        }
        // The token, expected revision and expected instance count must all match the current
        // world; a request built against an older state is refused rather than merged.
        if (request==null || request.WorldToken!=World.CityOwnModelColliderToken ||
            request.ExpectedRevision!=World.CityOwnModelColliderRevision ||
            request.ExpectedInstances!=World.OwnColliderInstances()) {
            return CityOwnModelColliderOperationFailed("De wereld, modellen of revisie zijn intussen veranderd.");
        }
        CityOwnModelColliderDefinition[]? requested=request.Models;
        // A null array or more than 8 models is refused; an empty array passes this check.
        if (requested==null || requested.Length>8) {
            return CityOwnModelColliderOperationFailed("Te veel eigen modellen.");
        }
        // Ordinal set of ids seen so far; a repeated id makes Add return false and the request is
        // refused.
        HashSet<string> ids=new(StringComparer.Ordinal);
        int totalBoxes=0;
        int totalRows=0;
        foreach (CityOwnModelColliderDefinition model in requested) {
            // Each model must be a known own model with a unique id, have RowCount from 1 to
            // OwnColliderMaximumRows, and have a RowsSha256 of exactly 64 hex digits in either
            // case. It must also have at least one box.
            if (model==null || !CityOwnModels.Is(model.Id) || !ids.Add(model.Id) ||
                model.RowCount is<1 or>OwnColliderMaximumRows ||
                model.RowsSha256==null || model.RowsSha256.Length!=64 ||
                    !model.RowsSha256.All(Uri.IsHexDigit) ||
                model.Boxes==null || model.Boxes.Length==0) {
                return CityOwnModelColliderOperationFailed("Ongeldig eigen model of onderdeelvingerafdruk.");
            }
            // Owners is optional; when given it needs one entry per box, and each entry is -1 or a
            // row index from 0 to RowCount-1.
            if (model.Owners!=null && (model.Owners.Length!=model.Boxes.Length ||
                    model.Owners.Any(owner => owner<-1 || owner>=model.RowCount))) {
                return CityOwnModelColliderOperationFailed("Ongeldige onderdeeladressen bij de modelvormen.");
            }
            // The row and box totals accumulate over all models, so the limits apply to the whole
            // request and not to each model alone.
            totalRows+=model.RowCount;
            totalBoxes+=model.Boxes.Length;
            if (totalRows>OwnColliderMaximumRows || totalBoxes>4096) {
                return CityOwnModelColliderOperationFailed("De eigen modelvormen zijn te groot.");
            }
            // The overall bounding box of the model's built-in boxes; every new box must stay
            // inside it.
            CityOwnModels.TryGetBoxes(model.Id,out ValueTuple<Vector3,Vector3>[] old);
            Vector3 oldLower=old.Select(box=>box.Item1).Aggregate(Vector3.Min);
            Vector3 oldUpper=old.Select(box=>box.Item2).Aggregate(Vector3.Max);
            foreach (CityOwnModelColliderBox? box in model.Boxes) {
                // A box needs finite corners, a strictly positive size on every axis and a
                // position inside the built-in bounds within 1e-4. With a built-in lower X of 0,
                // Min.X -0.00005 passes and -0.001 is refused.
                if (box==null || !OwnColliderFinite(box.Min) || !OwnColliderFinite(box.Max) ||
                    box.Min.X>=box.Max.X || box.Min.Y>=box.Max.Y || box.Min.Z>=box.Max.Z ||
                    box.Min.X<oldLower.X-1e-4f || box.Min.Y<oldLower.Y-1e-4f || box.Min.Z<oldLower.Z-1e-4f ||
                    box.Max.X>oldUpper.X+1e-4f || box.Max.Y>oldUpper.Y+1e-4f || box.Max.Z>oldUpper.Z+1e-4f) {
                    return CityOwnModelColliderOperationFailed("Een modelvorm ligt buiten de bestaande veilige modelruimte.");
                }
            }
        }
        // A removed part is encoded with the building in the bits above 24 and the row in the low
        // 24 bits. For example, (5<<24)|12 is row 12 of building 5, and it is refused if a set of
        // building 5 uses this model and the new RowCount is 10.
        foreach (CityOwnModelColliderDefinition model in requested) {
            if (World.RemovedRealTownParts.Any(encoded => World.PlacedTownSets.Any(set =>
                    string.Equals(CityModelVariants.SourceOf(set.Model),model.Id,StringComparison.Ordinal) &&
                    encoded>>24==set.Building && (encoded&0xFFFFFF)>=model.RowCount))) {
                return CityOwnModelColliderOperationFailed("Een bestaand onderdeeladres zou verdwijnen.");
            }
        }
        // If the fingerprint equals the installed revision, the current state is returned with a
        // message and nothing is installed.
        string revision=World.OwnColliderFingerprint(requested);
        if (revision==World.CityOwnModelColliderRevision) {
            return CityOwnModelCollidersState() with { Message="Deze eigen modelvormen zijn al geladen." };
        }
        // Only placed sets whose source model is in the changed set are checked against players
        // and edits below.
        HashSet<string> changed=World.OwnColliderChangedModels(request.Models);
        Dictionary<string,CityOwnModelColliderDefinition> proposed=request.Models.ToDictionary(
            model=>model.Id,StringComparer.Ordinal);
        Dictionary<string,CityOwnModelColliderDefinition> current=World.OwnColliderDefinitions().ToDictionary(
            model=>model.Id,StringComparer.Ordinal);
        World.PlacedTownSet[] sets=World.PlacedTownSets.Where(set=>
            changed.Contains(CityModelVariants.SourceOf(set.Model))).ToArray();
        if (sets.Length>64) {
            return CityOwnModelColliderOperationFailed("Te veel geplaatste exemplaren om deze modelvorm veilig ineens te wijzigen.");
        }
        // Bounds of every part edit in the part world, captured once and reused for each affected
        // set.
        ValueTuple<Vector3,Vector3>[] worldEdits=World.PartWorld.CaptureSave().Edits
            .Where(edit=>edit.Part.HasValue)
            .Select(edit=>{
                var (lower,upper)=edit.Part!.Value.Bounds;
                return ValueTuple.Create(lower,upper);
            }).ToArray();
        int totalPlacedBoxes=0;
        foreach (World.PlacedTownSet set in sets) {
            // A set whose model recipe does not parse gets no checks here.
            if (!CityModelVariants.TryParse(set.Model,out CityModelVariants.Recipe recipe)) {
                continue;
            }
            current.TryGetValue(recipe.Source,out CityOwnModelColliderDefinition? oldDefinition);
            proposed.TryGetValue(recipe.Source,out CityOwnModelColliderDefinition? newDefinition);
            // The proposed boxes are the request's boxes shifted by -1 on X and Z into the source
            // frame. When the request has no definition for this source, the built-in boxes are
            // used instead.
            ValueTuple<Vector3,Vector3>[] local=newDefinition!=null?newDefinition.Boxes.Select(box=>
                    ValueTuple.Create(new Vector3(box.Min.X-1,box.Min.Y,box.Min.Z-1),
                        new Vector3(box.Max.X-1,box.Max.Y,box.Max.Z-1))).ToArray():
                OwnColliderSourceBoxes(recipe.Source);
            // Row indices of this building's parts that are already removed.
            int[] removedParts=World.RemovedRealTownParts
                .Where(encoded=>encoded>>24==set.Building)
                .Select(encoded=>(int)(encoded&0xFFFFFF)).ToArray();
            if (removedParts.Length>0) {
                // A part may already be removed only if it owns boxes of the definition; a removed
                // part without its own boxes would be lost, so the change is refused.
                CityOwnModelColliderDefinition? binding=newDefinition ?? oldDefinition;
                // The new definition is preferred over the installed one; it must have Owners, and
                // every removed row must be in range and own at least one box.
                if (binding?.Owners==null || removedParts.Any(i=>
                        i>=binding.RowCount || !binding.Owners.Contains(i))) {
                    return CityOwnModelColliderOperationFailed("Bewerkte onderdelen van dit model blijven behouden.");
                }
                // The boxes not owned by removed rows, shifted into the source frame, must equal
                // the built-in boxes exactly and in the same order. Removed parts may therefore
                // differ only in their own boxes.
                ValueTuple<Vector3,Vector3>[] originalRetained=binding.Boxes
                    .Where((_,index)=>!removedParts.Contains(binding.Owners[index]))
                    .Select(box=>ValueTuple.Create(new Vector3(box.Min.X-1,box.Min.Y,box.Min.Z-1),
                        new Vector3(box.Max.X-1,box.Max.Y,box.Max.Z-1))).ToArray();
                ValueTuple<Vector3,Vector3>[] sourceBoxes=OwnColliderSourceBoxes(recipe.Source);
                if (originalRetained.Length!=sourceBoxes.Length || !originalRetained.SequenceEqual(sourceBoxes)) {
                    return CityOwnModelColliderOperationFailed("De vaste modelbasis mag bij bewerkte onderdelen niet veranderen.");
                }
            }
            // Running total over all affected sets, capped at 32768 boxes.
            totalPlacedBoxes+=local.Length;
            if (totalPlacedBoxes>32768) {
                return CityOwnModelColliderOperationFailed("Te veel geplaatste botsingsvormen om tegelijk te wijzigen.");
            }
            // Both shapes are compared in the source frame that the definition boxes were shifted
            // into above.
            ValueTuple<Vector3,Vector3>[] proposedBoxes=local;
            ValueTuple<Vector3,Vector3>[] currentBoxes=OwnColliderSourceFrame(
                World.OwnColliderLocalBoxes(recipe.Source));
            ValueTuple<Vector3,Vector3>[] proposedWorld=proposedBoxes
                .Select(box=>OwnColliderToWorld(set,box)).ToArray();
            // Except compares exact tuples and drops duplicates, so a box moved by any amount
            // counts as removed. Each removed box is placed in world space for the support and
            // player checks.
            ValueTuple<Vector3,Vector3>[] removed=currentBoxes
                .Except(proposedBoxes).Select(box=>OwnColliderToWorld(set,box)).ToArray();
            // Strict comparisons mean boxes that only share a face do not overlap.
            bool OverlapsRemoved(Vector3 low,Vector3 high) {
                return removed.Any(oldBox=>low.X<oldBox.Item2.X && high.X>oldBox.Item1.X &&
                    low.Y<oldBox.Item2.Y && high.Y>oldBox.Item1.Y &&
                    low.Z<oldBox.Item2.Z && high.Z>oldBox.Item1.Z);
            }
            // World extent of the built-in boxes, padded by 0.02 horizontally and 0.1 vertically,
            // used to keep only edits near this set.
            ValueTuple<Vector3,Vector3>[] baseBoxes=OwnColliderSourceBoxes(recipe.Source);
            ValueTuple<Vector3,Vector3> extent=OwnColliderToWorld(set,ValueTuple.Create(
                baseBoxes.Select(box=>box.Item1).Aggregate(Vector3.Min),
                baseBoxes.Select(box=>box.Item2).Aggregate(Vector3.Max)));
            Vector3 margin=new(0.02f,0.1f,0.02f);
            Vector3 extentMin=extent.Item1-margin;
            Vector3 extentMax=extent.Item2+margin;
            ValueTuple<Vector3,Vector3>[] nearbyEdits=worldEdits
                .Where(edit=>edit.Item1.X<extentMax.X && edit.Item2.X>extentMin.X &&
                    edit.Item1.Y<extentMax.Y && edit.Item2.Y>extentMin.Y &&
                    edit.Item1.Z<extentMax.Z && edit.Item2.Z>extentMin.Z).ToArray();
            // Caps the pairwise overlap work. For example, 2000 nearby edits times 2001 boxes is
            // 4,002,000, which is refused; the product is taken as long.
            if (nearbyEdits.LongLength*(proposedWorld.Length+removed.Length)>4_000_000L) {
                return CityOwnModelColliderOperationFailed("Te veel bewerkte onderdelen nabij dit model; de huidige vorm blijft behouden.");
            }
            // An edit inside any proposed box is refused as buried, and an edit touching a removed
            // box is refused as losing support.
            foreach (ValueTuple<Vector3,Vector3> edit in nearbyEdits) {
                bool Overlaps(int index) {
                    return edit.Item1.X<proposedWorld[index].Item2.X && edit.Item2.X>proposedWorld[index].Item1.X &&
                        edit.Item1.Y<proposedWorld[index].Item2.Y && edit.Item2.Y>proposedWorld[index].Item1.Y &&
                        edit.Item1.Z<proposedWorld[index].Item2.Z && edit.Item2.Z>proposedWorld[index].Item1.Z;
                }
                if (Enumerable.Range(0,proposedWorld.Length).Any(Overlaps)) {
                    return CityOwnModelColliderOperationFailed("Een nieuw onderdeel staat in de aangepaste modelvorm.");
                }
                if (OverlapsRemoved(edit.Item1,edit.Item2)) {
                    return CityOwnModelColliderOperationFailed("Een gebouwd onderdeel zou zijn steun verliezen.");
                }
            }
            // Players are numbered from 1 to LocalPlayers, and inactive ones are skipped.
            for (int player=1;player<=LocalPlayers;player++) {
                if (!IsLocalPlayerActive(player)) {
                    continue;
                }
                float height=LocalPlayer(player).BodyHeight;
                Vector3 position;
                PlanetaryRuntime? planetary=Planetary;
                // With a planetary runtime, the position is mapped back to the original frame. A
                // player whose mapping fails or whose body is not the default body is skipped.
                if (planetary!=null) {
                    if (!planetary.Legacy.TryToOriginal(planetary.Actor(player).Position,out position,out SpaceBody body) ||
                        body!=default) {
                        continue;
                    }
                } else {
                    position=LocalPlayer(player).Position;
                }
                // The player's footprint is padded horizontally by Player.HalfW and shrunk by
                // 1e-3 at feet and head, so merely standing on or under a box does not count as
                // being trapped.
                Vector3 low=new(position.X-Player.HalfW,position.Y+1e-3f,position.Z-Player.HalfW);
                Vector3 high=new(position.X+Player.HalfW,position.Y+height-1e-3f,position.Z+Player.HalfW);
                // A player volume overlapping either a new box or a removed box refuses the
                // change.
                if (proposedWorld.Any(box=>low.X<box.Item2.X && high.X>box.Item1.X && low.Y<box.Item2.Y &&
                        high.Y>box.Item1.Y && low.Z<box.Item2.Z && high.Z>box.Item1.Z) ||
                    OverlapsRemoved(low,high)) {
                    return CityOwnModelColliderOperationFailed("Ga eerst buiten de aangepaste modelvorm staan.");
                }
            }
        }
        // Installs the definitions with their fingerprint as the new revision and the set of
        // changed models, then reports Changed.
        World.InstallOwnColliderDefinitions(requested,revision,changed);
        return CityOwnModelCollidersState() with { Changed=true,
            Message="Eigen modelvormen zijn geladen." };
    }

    /// <summary>
    /// A refused collider change: the current state with the reason as its message and nothing
    /// marked changed.
    /// </summary>
    private CityOwnModelColliderState CityOwnModelColliderOperationFailed(string message) =>
        CityOwnModelCollidersState() with { Ok=false, Changed=false, Message=message };

    /// <summary>
    /// Rejects NaN and both infinities on every axis.
    /// </summary>
    private static bool OwnColliderFinite(Vector3 v) =>
        float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    /// <summary>
    /// Shifts model boxes by -1 on X and Z into the source frame used for comparing shapes.
    /// </summary>
    private static ValueTuple<Vector3,Vector3>[] OwnColliderSourceFrame(ValueTuple<Vector3,Vector3>[] boxes) =>
        boxes.Select(box=>ValueTuple.Create(new Vector3(box.Item1.X-1,box.Item1.Y,box.Item1.Z-1),
            new Vector3(box.Item2.X-1,box.Item2.Y,box.Item2.Z-1))).ToArray();

    /// <summary>
    /// The built-in boxes of an own model in the source frame; empty for an unknown model.
    /// </summary>
    private static ValueTuple<Vector3,Vector3>[] OwnColliderSourceBoxes(string source) =>
        CityOwnModels.TryGetBoxes(source,out (Vector3 Min,Vector3 Max)[] boxes) && boxes!=null
            ? OwnColliderSourceFrame(boxes.Select(box=>ValueTuple.Create(box.Min,box.Max)).ToArray())
            : [];

    /// <summary>
    /// Places a source-frame box of a placed set in the world the way the world places the set's
    /// own boxes: back to the model frame, through the variant recipe, turned and moved to the
    /// set position.
    /// </summary>
    private static ValueTuple<Vector3,Vector3> OwnColliderToWorld(World.PlacedTownSet set,ValueTuple<Vector3,Vector3> box) {
        // Undoes the source-frame shift, then applies the variant recipe when the model parses, so
        // this matches how the world places the set's own boxes.
        Vector3 lower=new(box.Item1.X+1,box.Item1.Y,box.Item1.Z+1);
        Vector3 upper=new(box.Item2.X+1,box.Item2.Y,box.Item2.Z+1);
        if (CityModelVariants.TryParse(set.Model,out CityModelVariants.Recipe recipe)) {
            (lower,upper)=CityModelVariants.Apply(in recipe,lower,upper);
        }
        // Rotation can swap which corner is lower on an axis, so Min and Max rebuild an ordered
        // box before the set position is added.
        Vector3 a=BrickPartPlacement.Rotate(lower,set.QuarterTurns);
        Vector3 b=BrickPartPlacement.Rotate(upper,set.QuarterTurns);
        return ValueTuple.Create(Vector3.Min(a,b)+set.Position,Vector3.Max(a,b)+set.Position);
    }

    /// <summary>
    /// Returns null when preparation is allowed, otherwise the first reason. A wrong context is
    /// reported before a build action still in progress.
    /// </summary>
    private string? ParcelPrepUnavailable() {
        if (_city==null || !_city.Open || CityUnavailableReason()!=null || !World.CustomLandscape ||
            World.Landscape is not { Template: CityLandscapeTemplate.Starter }) {
            return "Open Overzicht in je eigen lokale startstad om nieuw terrein voor te bereiden.";
        }
        if (_city.Stroking || _city.Moving.HasValue || _city.MovingProp.HasValue ||
            _city.RoadStart.HasValue || _city.PlazaStart.HasValue) {
            return "Rond eerst je huidige bouwactie af.";
        }
        return null;
    }

    /// <summary>
    /// Hashes the edit token, the revisions (0 when there are no works) and every road, plaza,
    /// prop, placed set and cleared forest cell, each in sorted order. The hash is then independent
    /// of collection order, and changes whenever any of these values' text changes. The result is
    /// lowercase hex SHA-256.
    /// </summary>
    private string ParcelPrepScene() {
        var bytes=new StringBuilder();
        bytes.Append(World.CityEditToken).Append('|').Append(World.EditRevision).Append('|')
            .Append(World.PartWorld.Revision).Append('|').Append(World.Works?.Revision??0);
        foreach (CityRoad road in World.Roads.Roads.OrderBy(r=>r.Id)) {
            bytes.Append('|').Append(road);
        }
        foreach (CityPlaza plaza in World.Roads.Plazas.OrderBy(p=>p.Id)) {
            bytes.Append('|').Append(plaza);
        }
        foreach (CityProp prop in World.Scenery.All.OrderBy(p=>p.Id)) {
            bytes.Append('|').Append(prop);
        }
        foreach (World.PlacedTownSet set in World.PlacedTownSets.OrderBy(p=>p.Slot)) {
            bytes.Append('|').Append(set);
        }
        foreach (ValueTuple<int,int> cell in World.Landscape.ClearedForest().OrderBy(p=>p.Item1).ThenBy(p=>p.Item2)) {
            bytes.Append('|').Append(cell);
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(bytes.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// When available, returns the edit token, landscape revision and scene hash; otherwise returns
    /// the reason with null hash, null token and revision 0.
    /// </summary>
    public CityParcelPrepState GetCityParcelPrepState() {
        string? unavailable=ParcelPrepUnavailable();
        return unavailable==null
            ? new CityParcelPrepState(true,
                "Nieuw leeg terrein kan begrensd en controleerbaar worden voorbereid.",
                World.CityEditToken,World.Landscape.Revision,ParcelPrepScene())
            : new CityParcelPrepState(false,unavailable,null,0,null);
    }

    /// <summary>
    /// Invariant formatting keeps decimal separators the same across cultures, and "R" writes the
    /// width in round-trip form. This hash is uppercase hex, unlike the scene hash.
    /// </summary>
    private static string ParcelPrepGeometry(CityParcelPrepRequest p) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(FormattableString.Invariant(
        $"{p.Area.X0}|{p.Area.Z0}|{p.Area.X1}|{p.Area.Z1}|{p.Area.Height}|{p.Corridor.X0}|{p.Corridor.Z0}|{p.Corridor.X1}|{p.Corridor.Z1}|{p.Corridor.StartHeight}|{p.Corridor.EndHeight}|{p.Corridor.Width:R}"))));

    /// <summary>
    /// A point is inside when it lies in the area rectangle, edges included, or in the corridor
    /// band. The band test compares the cross product with half the width times the segment length,
    /// which avoids a division. For a corridor from (0,0) to (10,0) of width 4, point (5,1.5) gives
    /// 15 ≤ 20 and is inside; (5,3) gives 30 and is outside.
    /// </summary>
    private static bool ParcelPrepPoint(CityParcelPrepRequest p,float x,float z) {
        CityParcelArea area=p.Area;
        if (x>=area.X0 && x<=area.X1 && z>=area.Z0 && z<=area.Z1) {
            return true;
        }
        CityParcelCorridor c=p.Corridor;
        float dx=c.X1-c.X0, dz=c.Z1-c.Z0, length2=dx*dx+dz*dz;
        float along=((x-c.X0)*dx+(z-c.Z0)*dz)/length2;
        return along>=0 && along<=1 && MathF.Abs((x-c.X0)*dz-(z-c.Z0)*dx)<=c.Width*0.5f*MathF.Sqrt(length2)+1e-5f;
    }

    /// <summary>
    /// A cell spans 2 units from its lower corner and counts as inside only when all four corners
    /// are.
    /// </summary>
    private static bool ParcelPrepCellInside(CityParcelPrepRequest p,int x,int z) =>
        ParcelPrepPoint(p,x,z) && ParcelPrepPoint(p,x+2,z) && ParcelPrepPoint(p,x,z+2) && ParcelPrepPoint(p,x+2,z+2);

    /// <summary>
    /// A cell wholly inside the area takes the area height. Otherwise its centre (x+1,z+1) is
    /// projected onto the corridor, clamped to 0..1, and the height is interpolated. With start 10,
    /// end 20 and along 0.25, this gives 12.5, which MathF.Round rounds to even, giving 12.
    /// </summary>
    private static int ParcelPrepHeight(CityParcelPrepRequest p,int x,int z) {
        if (x>=p.Area.X0 && x+2<=p.Area.X1 && z>=p.Area.Z0 && z+2<=p.Area.Z1) {
            return p.Area.Height;
        }
        CityParcelCorridor c=p.Corridor;
        float dx=c.X1-c.X0, dz=c.Z1-c.Z0;
        float along=Math.Clamp(((x+1-c.X0)*dx+(z+1-c.Z0)*dz)/(dx*dx+dz*dz),0f,1f);
        return (int)MathF.Round(c.StartHeight+(c.EndHeight-c.StartHeight)*along);
    }

    /// <summary>
    /// Converts the body to cell coordinates by subtracting CityLandscape.Centre and walks even
    /// cell corners from the floor of min up to, but excluding, max. For example, a relative min X
    /// of 3.4 starts at 2, and the walk returns on the first cell in the set.
    /// </summary>
    private static bool ParcelPrepBody((Vector3 min,Vector3 max) body,HashSet<(int,int)> cells) {
        int margin=CityLandscape.Centre;
        for (int z=(int)MathF.Floor((body.min.Z-margin)/2)*2;z<body.max.Z-margin;z+=2) {
            for (int x=(int)MathF.Floor((body.min.X-margin)/2)*2;x<body.max.X-margin;x+=2) {
                if (cells.Contains((x,z))) {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Expands the prop into its brick parts and reports whether any part's bounds reach a cell in
    /// the set.
    /// </summary>
    private bool ParcelPrepPropInside(CityProp prop,HashSet<(int,int)> cells) {
        var parts=new List<BrickPartPlacement>();
        World.PartsTerrainSource.EmitProp(prop,parts);
        return parts.Any(part => ParcelPrepBody(part.Bounds,cells));
    }

    /// <summary>
    /// A cell counts as road when a road lies within the cell padded by 0.5 on each side, or when
    /// any of its four world corners is covered.
    /// </summary>
    private bool ParcelPrepRoadCell(int x,int z) {
        int margin=CityLandscape.Centre;
        return World.Roads.RoadIn(new(margin+x-0.5f,margin+z-0.5f),new(margin+x+2.5f,margin+z+2.5f)) ||
            World.Roads.Covers(margin+x,margin+z) || World.Roads.Covers(margin+x+2,margin+z) ||
            World.Roads.Covers(margin+x,margin+z+2) || World.Roads.Covers(margin+x+2,margin+z+2);
    }

    // A new parcel is empty terrain. Existing, authored, road,
    // viaduct, rolling-stock, player, or real-town materials remain authoritative.
    private string? ParcelPrepOccupied(HashSet<(int,int)> cells,bool roadGuard) {
        // Each cell becomes a full-height world column, and the first failed check returns its
        // reason. Because cells come from a HashSet, which cell triggers first is not fixed, but
        // the check order per cell is.
        HashSet<(int,int)> owned=DressingAuthoredRegions(World.PartWorld.CaptureSave().Edits);
        int margin=CityLandscape.Centre;
        foreach ((int x,int z) in cells) {
            var min=new Vector3(margin+x,0,margin+z);
            var max=new Vector3(margin+x+2,World.Height,margin+z+2);
            if (DressingHasAuthoredRegion(min,max,owned)) {
                return "Hier staan of stonden onderdelen van de speler.";
            }
            // Real-town geometry or any placed set whose box overlaps the column horizontally
            // keeps the cell occupied.
            if (World.OverlapsRealTown(min,max) || World.PlacedTownSets.Any(s =>
                    World.TryGetPlacedTownSetBox(s.Model,s.Position,s.QuarterTurns,out var b0,out var b1) &&
                    DressingIntersects(min.X,min.Z,max.X,max.Z,b0,b1))) {
                return "Bestaande gebouwen blijven behouden.";
            }
            if (CityRailInTheWay(min,max)!=null || World.Works is { } works &&
                    works.Bridges.Any(b =>
                        DressingIntersects(min.X,min.Z,max.X,max.Z,b.Box.Item1,b.Box.Item2))) {
                return "Bestaande spoorbanen, bruggen en tunnels blijven behouden.";
            }
            if (!BuildingSwapActorsOutside(min,max)) {
                return "Ga eerst met alle spelers uit het voorbereidingsgebied.";
            }
            // The road check runs only when roadGuard is set, after all other checks for the cell
            // have passed.
            if (roadGuard && ParcelPrepRoadCell(x,z)) {
                return "Een nieuwe weg ligt op het voorbereide terrein; maak die eerst ongedaan.";
            }
        }
        return null;
    }
}
