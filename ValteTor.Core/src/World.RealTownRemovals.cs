using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// Pieces taken out of the town's buildings by hand: which are gone, taking one out and putting it
/// back, loading the list from a save, and the ground plates that always stay.
/// </summary>
public sealed partial class World : IBlockSink
{
    /// <summary>A ground plate is no thicker than one plate (with its studs' margin)...</summary>
    private const float GroundPlateThickness = (float)BrickPartCatalog.WorldUnitsPerPlate + 0.05f;
    /// <summary>...and at least 16 studs across both ways.</summary>
    private const float GroundPlateSpan = 16f * (float)BrickPartCatalog.WorldUnitsPerStud;

    private readonly Dictionary<string, HashSet<int>> _groundPlateInstances = new(StringComparer.Ordinal);
    private int _groundPlatesInstall = -1;

    /// <summary>Counts every install of town geometry (colliders, spots, vehicles); caches keyed on it rebuild when it moves.</summary>
    public static int RealTownGeometryRevision => _townInstall;

    /// <summary>Every piece taken out of a town building, as building &lt;&lt; 24 | instance.</summary>
    public IReadOnlyCollection<long> RemovedRealTownParts => _removedTownParts;

    /// <summary>Replaces the taken-out pieces with a saved list; null empties it.</summary>
    public void LoadRemovedRealTownParts(long[]? parts)
    {
        _removedTownParts.Clear();
        if (parts != null)
            foreach (long key in parts) _removedTownParts.Add(key);
        RealTownPartRevision++;
    }

    /// <summary>
    /// Takes one piece out of a town building. Fails for a building or piece the town does not
    /// have, for a ground plate, and for a piece that is already out.
    /// </summary>
    public bool RemoveRealTownPart(int building, int instance)
    {
        if (instance < 0 || instance > 0xFFFFFF || !TownModelParts(building, out var boxes, out var owners)) return false;
        if (owners != null && Array.IndexOf(owners, instance) < 0) return false;
        if (IsRealTownGroundPlate(building, instance)) return false;
        if (!_removedTownParts.Add(TownPartKey(building, instance))) return false;
        RealTownPartRevision++;
        return true;
    }

    /// <summary>Puts a taken-out piece back in its building; false when it was not out.</summary>
    public bool RestoreRealTownPart(int building, int instance)
    {
        if (!_removedTownParts.Remove(TownPartKey(building, instance))) return false;
        RealTownPartRevision++;
        return true;
    }

    /// <summary>
    /// Whether a piece is the plate a building stands on: all its boxes lie flat on the model's
    /// floor, one plate thick, and together span at least 16 studs each way.
    /// </summary>
    public bool IsRealTownGroundPlate(int building, int instance)
    {
        if (instance < 0) return false;
        string? model = TownModelOf(building);
        if (model == null) return false;
        if (_groundPlatesInstall != _townInstall)
        {
            _groundPlateInstances.Clear();
            _groundPlatesInstall = _townInstall;
        }
        if (!_groundPlateInstances.TryGetValue(model, out var plates))
        {
            plates = new HashSet<int>();
            if (TownModelParts(building, out var boxes, out var owners) && owners != null)
                FindGroundPlates(boxes, owners, plates);
            _groundPlateInstances[model] = plates;
        }
        return plates.Contains(instance);
    }

    private static void FindGroundPlates((Vector3 Min, Vector3 Max)[] boxes, int[] owners, HashSet<int> plates)
    {
        if (boxes.Length == 0) return;
        float floor = float.MaxValue;
        foreach (var box in boxes) floor = MathF.Min(floor, box.Min.Y);
        var extent = new Dictionary<int, (Vector3 Min, Vector3 Max, bool Flat)>();
        for (int i = 0; i < boxes.Length && i < owners.Length; i++)
        {
            var (min, max) = boxes[i];
            bool flat = min.Y <= floor + 0.05f && max.Y <= floor + GroundPlateThickness;
            extent[owners[i]] = extent.TryGetValue(owners[i], out var known)
                ? (Vector3.Min(known.Min, min), Vector3.Max(known.Max, max), known.Flat && flat)
                : (min, max, flat);
        }
        foreach (var (instance, (min, max, flat)) in extent)
            if (flat && max.X - min.X >= GroundPlateSpan && max.Z - min.Z >= GroundPlateSpan) plates.Add(instance);
    }

    /// <summary>The collider boxes of a town building's model and, when known, the piece each box belongs to.</summary>
    private bool TownModelParts(int building, out (Vector3 Min, Vector3 Max)[] boxes, out int[]? owners)
    {
        owners = null;
        boxes = Array.Empty<(Vector3, Vector3)>();
        string? model = TownModelOf(building);
        if (model == null) return false;
        if (IsPlacedTownSetBuilding(building))
        {
            if (!ModelBoxesForWorld(model, out boxes)) return false;
            owners = _cityOwnModelColliders.TryGetValue(model, out var collider) ? collider.Owners
                : TownBoxOwners(model, boxes.Length);
            return true;
        }
        if (RealTownModelBoxes is null || !RealTownModelBoxes.TryGetValue(model, out var found)) return false;
        boxes = found;
        owners = TownBoxOwners(model, boxes.Length);
        return true;
    }
}
