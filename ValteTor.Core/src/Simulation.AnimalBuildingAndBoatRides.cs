/*
 * Places animals near the player and runs the per-frame control of the piloted boat, train cart
 * and helicopter. To build an animal, the code resolves a model by species and then looks for a
 * spot. Walkers and flyers need a floor, and swimmers need a clear water cell found by a ring
 * search. The new entity is then added to Entities and marked persistent. Three headline guide
 * slots in HeadlineGuideAnimalIds are kept filled by adopting, moving or spawning animals. The
 * boat state (BoatPos, BoatYaw, BoatKind, BoatAlive) is swapped with entries in DockedBoats, and
 * hull obstruction counts gate both boat spawning (must be zero) and boat motion (may not grow).
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Returns null for an unknown species, for a swimmer, or when no headline floor is found at
    /// the offset. Flyers are lifted 4 units above the floor. On success the entity's NetworkId
    /// goes into the given guide slot and the spawn counter is incremented.
    /// </summary>
    private Entity SpawnGuaranteedAnimalNear(Vector3 spawn, string species, float offsetX, float offsetZ, int seedOffset, int guideIndex)
    {
        Model model = Models.FindBuildableAnimal(species);
        if (model == null || model.Behavior == Behavior.Swim) return null;
        if (!TryFindHeadlineAnimalFloor(model, spawn, offsetX, offsetZ, out Vector3 position)) return null;
        if (model.Behavior == Behavior.Fly) position.Y += 4f;
        Entity animal = new(position, model, _rng + seedOffset, false);
        Entities.Add(animal); MarkAnimalPersistent(animal); HeadlineGuideAnimalIds[guideIndex] = animal.NetworkId; GuaranteedSignatureAnimalsSpawned++;
        return animal;
    }
    private void SpawnSignatureAnimalsNear(Vector3 spawn)
    {
        // Fills guide slots 1 and 2 only, at X offsets mirrored around the spawn point.
        if (World.CustomLandscape) return;
        SpawnGuaranteedAnimalNear(spawn, "Olifant", 6f, -15f, 2201, 1);
        SpawnGuaranteedAnimalNear(spawn, "Giraffe", -6f, -15f, 2297, 2);
    }

    public void EnsureHeadlineAnimalsNear(Vector3 center)
    {
        // The && binds tighter than ||, so ordinary animals being disallowed only stops this once
        // the edition scenario is initialized.
        if (World.CustomLandscape || _editionScenarioInitialized && !EditionRules.AllowOrdinaryAnimals) return;
        if (World.SpaceBodyAt(center.X, center.Z) != SpaceBody.Earth) return;
        Vector3 forward = Camera.FlatForward;
        // Checks one slot in three stages. First it reuses the entity recorded in the slot if it
        // still has the expected model name. Otherwise it adopts any animal with that name that is
        // in view, within 8 units of height and in line of sight. Failing both, it spawns a new
        // one.
        void Ensure(int slot, string name, float offsetX, float offsetZ, int seedOffset)
        {
            Entity existing = null;
            foreach (Entity e in Entities)
                if (e?.NetworkId == HeadlineGuideAnimalIds[slot] && e.Model?.Name == name) { existing = e; break; }
            if (existing == null)
            {
                foreach (Entity e in Entities)
                    if (e?.Model?.Name == name && IsInAnimalPlacementView(e.Pos, center, forward, 30f, 15f) && MathF.Abs(e.Pos.Y - center.Y) <= 8f && HasAnimalLineOfSight(center, e.Pos, e.Model)) { existing = e; break; }
                if (existing != null)
                {
                    MarkAnimalPersistent(existing);
                    HeadlineGuideAnimalIds[slot] = existing.NetworkId;
                    return;
                }
                // Slot 0 is filled through the panda family spawner and not through
                // SpawnGuaranteedAnimalNear.
                if (slot == 0) SpawnPandaFamilyNear(center, 1);
                else SpawnGuaranteedAnimalNear(center, name, offsetX, offsetZ, seedOffset, slot);
                return;
            }
            MarkAnimalPersistent(existing);
            // A tracked animal stays where it is only if it is in view, within 8 units of height,
            // and a floor probe at its column lands within 0.1 of its current Y. Any other case
            // moves it to the slot's headline spot.
            if (IsInAnimalPlacementView(existing.Pos, center, forward, 30f, 15f) && MathF.Abs(existing.Pos.Y - center.Y) <= 8f &&
                TryFindAnimalFloor(existing.Model, existing.Pos.X, existing.Pos.Z, 0, out Vector3 current, center, forward, 30f, 15f, true, 8f) && MathF.Abs(current.Y - existing.Pos.Y) < 0.1f) return;
            // If no headline floor exists, the animal is left where it is rather than removed.
            if (!TryFindHeadlineAnimalFloor(existing.Model, center, offsetX, offsetZ, out Vector3 replacement)) return;
            // Follow target and leash centre are reset with the position, so the animal is
            // anchored at the new spot and starts out standing.
            existing.Pos = replacement; existing.FollowTarget = replacement; existing.LeashCenter = replacement; existing.Moving = false;
        }
        Ensure(0, "Panda", 3f, -9f, 4101); Ensure(1, "Olifant", 6f, -15f, 4201); Ensure(2, "Giraffe", -6f, -15f, 4297);
    }

    public int GuaranteedSignatureAnimalsSpawned { get; private set; }
    public IReadOnlyList<Model> BuildableAnimalModels => Models.BuildableAnimals;
    public int AnimalBuilderIndex { get; private set; }
    /// <summary>
    /// The index is clamped on read, so the getter still returns a valid model after the list
    /// shrinks, and null only when the list is empty.
    /// </summary>
    public Model SelectedBuildableAnimal => Models.BuildableAnimals.Count == 0 ? null : Models.BuildableAnimals[Math.Clamp(AnimalBuilderIndex, 0, Models.BuildableAnimals.Count - 1)];

    public bool SelectBuildableAnimal(int index)
    {
        if (!EditionRules.AllowOrdinaryAnimals) return false;
        // An out-of-range index leaves the current selection unchanged and reports failure.
        if (index < 0 || index >= Models.BuildableAnimals.Count) return false;
        AnimalBuilderIndex = index;
        var model = SelectedBuildableAnimal;
        LastCraft = $"🐾 Gekozen dier: {model.Name} · {Models.HabitatOf(model)}";
        return true;
    }

    public Model CycleBuildableAnimal(int delta)
    {
        if (!EditionRules.AllowOrdinaryAnimals) return null;
        int count = Models.BuildableAnimals.Count;
        if (count == 0) return null;
        // The double modulo keeps the result in range for negative steps. For example, index 0,
        // delta -1 and count 5 give (-1 % 5 + 5) % 5 = 4.
        AnimalBuilderIndex = ((AnimalBuilderIndex + delta) % count + count) % count;
        var model = SelectedBuildableAnimal;
        LastCraft = "🐾 Gekozen dier: " + model.Name;
        return model;
    }

    /// <summary>
    /// A 31-multiplier rolling hash that wraps on overflow, so the same name gives the same seed on
    /// every run, unlike string.GetHashCode in .NET. A null name hashes like an empty one, to 17.
    /// </summary>
    private static int StableAnimalNameHash(string text)
    {
        int h = 17;
        string value = text ?? "";
        for (int i = 0; i < value.Length; i++) h = unchecked(h * 31 + value[i]);
        return h;
    }

    /// <summary>
    /// Tests every scaled model box at the given yaw. The rotated box centre and its axis-aligned
    /// bounds set the cell range to scan, and cells outside the rotated footprint are skipped. The
    /// site fails on leaving the world, on any solid block, or on a non-water block at or below the
    /// water surface.
    /// </summary>
    private bool SwimmingAnimalSiteIsClear(Entity swimmer, Vector3 position, int waterSurface)
    {
        float cos = MathF.Cos(swimmer.Yaw), sin = MathF.Sin(swimmer.Yaw);
        // diagonal widens the footprint test by half a cell's projected size. This is 0.5 at yaw 0
        // and about 0.707 at 45 degrees.
        float absCos = MathF.Abs(cos), absSin = MathF.Abs(sin), diagonal = (absCos + absSin) * 0.5f;
        foreach (var box in swimmer.Model.Boxes)
        {
            var center = (box.Min + box.Max) * (0.5f * swimmer.Scale); var extents = (box.Max - box.Min) * (0.5f * swimmer.Scale);
            float worldX = position.X + center.X * cos + center.Z * sin;
            float worldZ = position.Z + center.Z * cos - center.X * sin;
            float halfX = extents.X * absCos + extents.Z * absSin, halfZ = extents.Z * absCos + extents.X * absSin;
            // Subtracting 0.001 keeps a box edge lying exactly on a block boundary from pulling in
            // the next cell.
            int minX = (int)MathF.Floor(worldX - halfX), maxX = (int)MathF.Floor(worldX + halfX - 0.001f);
            int minZ = (int)MathF.Floor(worldZ - halfZ), maxZ = (int)MathF.Floor(worldZ + halfZ - 0.001f);
            int minY = (int)MathF.Floor(position.Y + box.Min.Y * swimmer.Scale);
            int maxY = (int)MathF.Floor(position.Y + box.Max.Y * swimmer.Scale - 0.001f);
            if (!World.InBounds(minX, minY, minZ) || !World.InBounds(maxX, maxY, maxZ)) return false;
            World.EnsureArea(minX, minZ, maxX, maxZ);
            for (int x = minX; x <= maxX; x++)
            for (int z = minZ; z <= maxZ; z++)
            {
                float localX = x + 0.5f - worldX, localZ = z + 0.5f - worldZ;
                if (MathF.Abs(localX * cos - localZ * sin) >= extents.X + diagonal - 0.0001f ||
                    MathF.Abs(localX * sin + localZ * cos) >= extents.Z + diagonal - 0.0001f) continue;
                for (int y = minY; y <= maxY; y++)
                {
                    var block = World.Get(x, y, z);
                    if (BlockRegistry.IsSolid(block) || (y <= waterSurface && block != BlockType.Water)) return false;
                }
            }
        }
        // Passing the block checks is not enough; the entity's own swim-pose test has the final
        // say.
        return swimmer.IsSwimPoseSafe(World, position);
    }

    public bool TryBuildAnimal(string species, Vector3 desired, out Entity animal, out string reason) =>
        TryBuildAnimal(species, desired, out animal, out reason, null, null);

    /// <summary>
    /// Checks run in this order: edition rule, LAN client (which queues a request to the host
    /// instead), non-host network control, unknown species, and the cap of 96 persistent animals.
    /// Only after all of these does it search for a spot.
    /// </summary>
    private bool TryBuildAnimal(string species, Vector3 desired, out Entity animal, out string reason, Vector3? visibleFrom, Vector3? facing)
    {
        animal = null; reason = "";
        if (!EditionRules.AllowOrdinaryAnimals)
        { reason = "Deze onderdelenwereld gebruikt LEGO-figuren. Gewone dieren kun je in de klassieke wereld bouwen."; return false; }
        if (LanClientActive) return QueueNetworkAnimalBuildRequest(species, desired, visibleFrom, facing, out reason);
        if (NetworkEntitiesControlled) { reason = "Alleen de LAN-host kan dieren bouwen; vraag de host om dit dier te plaatsen."; return false; }
        var model = Models.FindBuildableAnimal(species);
        if (model == null) { reason = "Onbekend dier: " + species; return false; }
        int persistent = PersistentAnimalIds.Count;
        if (persistent >= 96) { reason = "Maximum van 96 blijvende dieren bereikt in deze wereld."; return false; }
        // Deterministic per model.
        int seed = _rng + 3001 + persistent * 97 + StableAnimalNameHash(model.Name);

        // The swimmer entity is created first because its scale feeds SwimYForSurface and the
        // clearance test. On success the same entity becomes the placed animal.
        var swimmerForScale = model.Behavior == Behavior.Swim ? new Entity(Vector3.Zero, model, seed, false) : null;
        Vector3 spawn; int ready = -1;
        if (model.Behavior == Behavior.Swim)
        {
            spawn = Vector3.Zero;
            int cx = (int)MathF.Floor(desired.X), cz = (int)MathF.Floor(desired.Z);
            // Searches square rings outward to radius 12 and tests only the perimeter cells of
            // each ring, so nearer water wins. The break leaves the dz loop, and the ready < 0
            // guards stop the outer loops.
            for (int r = 0; r <= 12 && ready < 0; r++)
                for (int dx = -r; dx <= r && ready < 0; dx++)
                    for (int dz = -r; dz <= r; dz++)
                    {
                        if (r > 0 && Math.Max(Math.Abs(dx), Math.Abs(dz)) != r) continue;
                        int x = cx + dx, z = cz + dz;
                        if (!IsInAnimalPlacementView(new Vector3(x + 0.5f, 0, z + 0.5f), visibleFrom, facing, 12f, 5f)) continue;
                        if (!World.InBounds(x, 1, z)) continue;
                        World.EnsureArea(x, z, x, z);
                        if (!TryWaterSurface(x, z, out int surface)) continue;
                        // The candidate is centred in the cell, with its height taken from the
                        // swimmer's pose for that water surface.
                        Vector3 candidate = new(x + 0.5f, swimmerForScale.SwimYForSurface(World, x, z, surface), z + 0.5f);
                        if (SwimmingAnimalSiteIsClear(swimmerForScale, candidate, surface))
                        { if (visibleFrom == null || HasAnimalLineOfSight(visibleFrom.Value, candidate, model))
                            { ready = surface; spawn = candidate; break; } }
                    }
            if (ready < 0)
            {
                // The message depends on whether the search was limited to the player's view.
                reason = visibleFrom == null
                    ? model.Name + " heeft ruim, vrij water nodig. Richt op een grotere vijver, rivier of zee."
                    : "Geen ruim, vrij water voor je voor " + model.Name + ". Kijk naar een grotere vijver, rivier of zee.";
                return false;
            }
        }
        else
        {
            if (!TryFindAnimalFloor(model, desired.X, desired.Z, 6, out spawn, visibleFrom, facing, 8f, 3f, false, 5f))
            { reason = "Geen vrije plek voor " + model.Name + " voor je. Richt op vlakke grond."; return false; }
            if (model.Behavior == Behavior.Fly) spawn.Y += 4f;
        }
        // Pos is assigned again because the swimmer was built at the origin.
        animal = swimmerForScale ?? new Entity(spawn, model, seed, false);
        animal.Pos = spawn; Entities.Add(animal); MarkAnimalPersistent(animal);
        // Sets a status line telling the player where to look, which depends on how the animal
        // moves.
        LastCraft = model.Behavior switch
        {
            Behavior.Fly => "🐾 " + model.Name + " geplaatst — kijk voor je omhoog.",
            Behavior.Swim => "🐾 " + model.Name + " geplaatst — kijk voor je in het water.",
            _ => "🐾 " + model.Name + " geplaatst — kijk voor je, het dier loopt nu rond."
        };
        return true;
    }

    public bool TryBuildAnimal(string species, Vector3 desired, out Entity animal)
    {
        return TryBuildAnimal(species, desired, out animal, out _);
    }

    /// <summary>
    /// Builds the selected animal 4 units ahead of the player, using the player's position and
    /// facing as the view constraint.
    /// </summary>
    public bool TryBuildSelectedAnimal(out Entity animal, out string reason)
    {
        Model model = SelectedBuildableAnimal;
        if (model == null) { animal = null; reason = "De dierenlijst is leeg."; return false; }
        Vector3 forward = Camera.FlatForward;
        // A nearly zero flat forward, for example when looking straight down, falls back to +Z
        // instead of normalizing a zero vector.
        if (forward.LengthSquared() < 0.001f) forward = Vector3.UnitZ;
        else forward = Vector3.Normalize(forward);
        Vector3 desired = Player.Position + forward * 4f;
        return TryBuildAnimal(model.Name, desired, out animal, out reason, Player.Position, forward);
    }

    private bool TryBuildHotbarAnimal(Placeable selected, RayHit target, Player builder, Camera camera, out Entity animal, out string reason)
    {
        animal = null;
        if (!selected.IsAnimal || selected.AnimalModel == null)
        {
            reason = "Kies eerst een dier in de categorie Dieren.";
            return false;
        }
        Vector3 forward = camera.FlatForward;
        if (forward.LengthSquared() < 0.001f) forward = Vector3.UnitZ;
        else forward = Vector3.Normalize(forward);
        // On a ray hit the target is the hit's N coordinates, centred in X and Z. Otherwise it is
        // 4 units ahead like the menu path.
        Vector3 desired = target.Hit
            ? new Vector3(target.NX + 0.5f, target.NY, target.NZ + 0.5f)
            : builder.Position + forward * 4f;
        return TryBuildAnimal(selected.AnimalModel.Name, desired, out animal, out reason, builder.Position, forward);
    }

    // ---------- boats ----------
    private bool TryFindNearestAmbientBoat(Vector3 from, float radius, out AmbientBoat result, out float bestD2)
    {
        // Collects boats with a 3-unit margin into the shared query list, then keeps only those
        // whose boarding distance is strictly inside the radius.
        CollectAmbientBoats(from, radius + 3f, _ambientBoatQuery);
        result = default; bestD2 = radius * radius; bool found = false;
        foreach (var boat in _ambientBoatQuery)
        {
            float d2 = BoatBoardingDistanceSquared(from, boat.Pos, boat.Yaw, boat.Kind);
            if (d2 >= bestD2) continue;
            bestD2 = d2; result = boat; found = true;
        }
        return found;
    }

    /// <summary>
    /// Picks the nearest docked boat, then prefers an ambient boat within 9 units if it is closer.
    /// Returns false when nothing is found or when the current live boat is at least as close as
    /// the best candidate.
    /// </summary>
    public bool SwitchToNearestBoat(Vector3 from)
    {
        int index = -1; float bestD2 = float.MaxValue;
        for (int i = 0; i < DockedBoats.Count; i++)
        {
            var boat = DockedBoats[i];
            float d2 = BoatBoardingDistanceSquared(from, boat.Pos, boat.Yaw, boat.Kind);
            if (d2 < bestD2) { bestD2 = d2; index = i; }
        }
        // Example: docked at d2 20, ambient at 16 and current boat at 30 means the ambient boat is
        // boarded.
        bool ambientFound = TryFindNearestAmbientBoat(from, 9f, out var ambient, out float ambientD2) && ambientD2 < bestD2;
        if (ambientFound) bestD2 = ambientD2;
        if (index < 0 && !ambientFound) return false;
        if (BoatAlive && BoatBoardingDistanceSquared(from, BoatPos, BoatYaw, BoatKind) <= bestD2) return false;
        if (ambientFound)
        {
            // The boat being left is docked, and the ambient boat's key is recorded in
            // BoardedAmbientBoatKeys.
            if (BoatAlive) DockedBoats.Add(new DockedBoat { Pos = BoatPos, Yaw = BoatYaw, Kind = BoatKind });
            BoardedAmbientBoatKeys.Add(ambient.Key);
            BoatPos = ambient.Pos; BoatYaw = ambient.Yaw; BoatKind = ambient.Kind; BoatVelocity = Vector3.Zero; BoatAlive = true;
            return true;
        }
        var chosen = DockedBoats[index];
        // Swaps the current boat into the chosen slot, or removes the slot when there is no live
        // boat, so the docked count stays consistent.
        if (BoatAlive) DockedBoats[index] = new DockedBoat { Pos = BoatPos, Yaw = BoatYaw, Kind = BoatKind };
        else DockedBoats.RemoveAt(index);
        BoatPos = chosen.Pos; BoatYaw = chosen.Yaw; BoatKind = chosen.Kind;
        BoatVelocity = Vector3.Zero; BoatAlive = true;
        return true;
    }

    /// <summary>
    /// Places at most one boat of each kind 0, 2 and 3, in that order. It walks rings of radius 4,
    /// 7, 10 and so on up to 22, testing 8 directions 45 degrees apart, and stops once all three
    /// are placed.
    /// </summary>
    private void SpawnBoatFleet()
    {
        DockedBoats.Clear();
        if (World == null || !BoatAlive) return;
        int cx = (int)MathF.Floor(BoatPos.X), cz = (int)MathF.Floor(BoatPos.Z), surface = (int)MathF.Floor(BoatPos.Y);
        int[] kinds = { 0, 2, 3 };
        int kindIndex = 0;
        for (int ring = 4; ring <= 22 && kindIndex < kinds.Length; ring += 3)
        {
            for (int step = 0; step < 8 && kindIndex < kinds.Length; step++)
            {
                float yaw = step * MathF.PI * 0.25f;
                int x = cx + (int)MathF.Round(MathF.Cos(yaw) * ring);
                int z = cz + (int)MathF.Round(MathF.Sin(yaw) * ring);
                // A site needs water at the current boat's surface level with air directly above
                // it.
                if (!World.InBounds(x, surface, z) || World.Get(x, surface, z) != BlockType.Water) continue;
                if (World.Get(x, surface + 1, z) != BlockType.Air) continue;
                World.EnsureArea(x - 3, z - 3, x + 3, z + 3);
                var pos = new Vector3(x + 0.5f, surface + 0.5f, z + 0.5f);
                // A failed site does not advance kindIndex, so the next site tries the same kind.
                if (!BoatSpawnSiteIsClear(pos, yaw, kinds[kindIndex])) continue;
                bool nearExisting = false;
                foreach (var docked in DockedBoats)
                    if (Vector3.DistanceSquared(docked.Pos, pos) < 25f) { nearExisting = true; break; }
                if (nearExisting) continue;
                DockedBoats.Add(new DockedBoat { Pos = pos, Yaw = yaw, Kind = kinds[kindIndex] });
                kindIndex++;
            }
        }
    }
    /// <summary>
    /// Counts the hull cells that are blocked instead of returning a yes or no. Spawning needs
    /// zero, while steering and moving only forbid the count from rising, so a boat already
    /// touching something can still move away.
    /// </summary>
    private int BoatHullObstructions(Vector3 position, float yaw, int kind, int clearanceTopY = -1)
    {
        var (halfLength, halfWidth, _) = BoatDeckProfile(kind);
        // The hull is inflated by 0.04 on each side, and cells are counted if their centre falls
        // inside the rotated rectangle widened by half the projected cell size.
        float hullLength = halfLength + 0.04f, hullWidth = halfWidth + 0.04f;
        float cos = MathF.Cos(yaw), sin = MathF.Sin(yaw), absCos = MathF.Abs(cos), absSin = MathF.Abs(sin);
        float halfX = hullLength * absCos + hullWidth * absSin, halfZ = hullLength * absSin + hullWidth * absCos;
        float cornerBandwidth = 0.5f * (absCos + absSin);
        int cruise = (int)MathF.Floor(position.Y);
        // A negative clearanceTopY means the clearance is worked out from the boat kind.
        int clearanceTop = clearanceTopY >= 0 ? clearanceTopY : BoatClearanceTopY(position, kind);
        int reserved = 0;
        for (int z = (int)MathF.Floor(position.Z - halfZ); z <= (int)MathF.Floor(position.Z + halfZ); z++)
        for (int x = (int)MathF.Floor(position.X - halfX); x <= (int)MathF.Floor(position.X + halfX); x++)
        {
            float localX = x + 0.5f - position.X, localZ = z + 0.5f - position.Z;
            if (MathF.Abs(localX * cos - localZ * sin) >= hullLength + cornerBandwidth ||
                MathF.Abs(localX * sin + localZ * cos) >= hullWidth + cornerBandwidth)
                continue;
            // A cell is blocked if it is out of bounds, is not water at cruise level, has water
            // above cruise level (so it is not the surface), has a solid block up to the clearance
            // top, or is crossed by a city bridge.
            bool obstructed = !World.InBounds(x, cruise, z) ||
                              World.Get(x, cruise, z) != BlockType.Water ||
                              World.Get(x, cruise + 1, z) == BlockType.Water;
            for (int y = cruise + 1; !obstructed && y <= clearanceTop; y++)
                if (World.IsSolid(x, y, z)) obstructed = true;
            if (!obstructed && CityBridgeBlocksBoat(x, z, cruise + 1, clearanceTop)) obstructed = true;
            if (obstructed) reserved++;
        }
        return reserved;
    }
    private bool BoatSpawnSiteIsClear(Vector3 position, float yaw, int kind)
    {
        // Every hull cell is checked for both deck clearance and collision, so spawning cannot
        // occur on land-shaped water or inside a bridge.
        return BoatHullObstructions(position, yaw, kind) == 0;
    }
    /// <summary>
    /// Returns the highest block row the boat occupies, taking the higher of the scaled
    /// superstructure top and the roof height, plus 0.12. For example, kind 2 at scale 1 and Y 10
    /// has pivot 10.5 and deck top 10.5 + 1.605 = 12.105.
    /// </summary>
    private int BoatClearanceTopY(Vector3 position, int kind)
    {
        // Clearance must cover the deck superstructure and the roof.
        float scale = BoatKindScale(kind), abovePivot = kind switch
        {
            0 => 0.28f, 1 or 4 => 2.28f, 2 => 1.52f, _ => 0.97f
        };
        float pivot = position.Y + 0.5f;
        float deckTopY = pivot + (0.085f + abovePivot) * scale;
        float roofTopY = pivot + BoatDeckProfile(kind).Item3 + 1.8f;
        return (int)MathF.Floor(MathF.Max(deckTopY, roofTopY) + 0.12f);
    }

    /// <summary>
    /// The water surface and surface chart are sampled before anchoring. After that, the boat turns
    /// in sub-steps, thrust and damping are applied, and it moves in sub-steps that must stay on
    /// the same water level. The step ends by pinning the pilot and carrying deck passengers.
    /// </summary>
    private void UpdateBoat(FrameInput inp, float dt, int splitPilot = 0)
    {
        dt = float.IsFinite(dt) ? Math.Clamp(dt, 0f, 1f) : 0f;
        if (!float.IsFinite(BoatYaw)) BoatYaw = 0f;
        bool surfaceVehicle = TryVehicleSurfaceChart(BoatPos, out var surfaceChart);
        bool onWater = TryBoatWaterSurface(BoatPos, out int waterSurface);
        AnchorBoat(ref BoatPos, BoatKind);
        var previousBoatPos = BoatPos; float previousYaw = BoatYaw;
        float maxSpeed = BoatKindMaxSpeed(BoatKind), thrustSpeed = BoatKindThrust(BoatKind);
        float turnRate = BoatKindTurn(BoatKind);
        // Reverse: negative throttle backs the boat.
        float thr = inp.MoveF + inp.Throttle;
        thr = float.IsFinite(thr) ? Math.Clamp(thr, -1.0f, 1.0f) : 0.0f;
        // Coasting drag is higher than powered drag, so the boat slows quickly once throttle is
        // released.
        float drag = MathF.Abs(thr) > 0.01f ? 0.6f : 1.9f;
        int previousHullOverlap = BoatHullObstructions(BoatPos, BoatYaw, BoatKind);

        // Turning is swept in small steps: stop at a chart boundary or before rotating into geometry.
        float turnRad = (float.IsFinite(inp.MoveS) ? Math.Clamp(inp.MoveS, -1.0f, 1.0f) : 0.0f) * turnRate * dt;
        // The number of steps grows with turn angle and boat scale. For example, 0.3 rad at scale
        // 1 gives ceil(0.39 / 0.2) = 2 steps.
        int turnSteps = Math.Max(1, (int)MathF.Ceiling(MathF.Abs(turnRad) * (1.3f * BoatKindScale(BoatKind)) / 0.20f));
        for (int step = 0; onWater && step < turnSteps; step++)
        {
            float candidateYaw = BoatYaw + turnRad / turnSteps;
            if (surfaceVehicle && !SurfaceChartBoatFits(surfaceChart, BoatPos, candidateYaw, BoatKind))
            { BoatVelocity = Vector3.Zero; SurfaceChartVehicleBoundary(surfaceChart); break; }
            int candidateOverlap = BoatHullObstructions(BoatPos, candidateYaw, BoatKind);
            // Turning stops at the first step that would add obstructed hull cells. Steps already
            // taken are kept.
            if (candidateOverlap > previousHullOverlap) break;
            BoatYaw = candidateYaw; previousHullOverlap = candidateOverlap;
        }
        var forward = new Vector3(MathF.Sin(BoatYaw), 0, MathF.Cos(BoatYaw));
        // The boat stays level on the water.
        if (thr != 0) BoatVelocity += forward * (thrustSpeed * thr * dt);
        BoatVelocity.Y = 0;
        // The per-second damping factor is 0.76 under power and 0.24 when coasting, raised to dt
        // so the rate does not depend on frame length.
        float damping = MathF.Pow(1.0f - drag * 0.4f, dt);
        BoatVelocity *= damping;
        float sp = BoatVelocity.Length();
        if (sp > maxSpeed && float.IsFinite(sp)) BoatVelocity = BoatVelocity / sp * maxSpeed;
        BoatVelocity = SanitizeVec(BoatVelocity, Vector3.Zero);
        // On land all motion is cancelled, and throttle only produces the hint message.
        if (!onWater) BoatVelocity = Vector3.Zero;
        if (!onWater && MathF.Abs(thr) > 0.01f) LastCraft = "De boot ligt op droog land. Maak water onder de boot of stap uit met X.";
        // Move in sub-steps so a large frame step cannot skip past the shoreline.
        var travel = BoatVelocity * dt;
        // Example: 0.5 units of travel gives 3 steps of about 0.167.
        int waterSteps = Math.Max(1, (int)MathF.Ceiling(travel.Length() / 0.20f));
        var waterStep = travel / waterSteps;
        int currentHullOverlap = previousHullOverlap;
        for (int step = 0; onWater && step < waterSteps; step++)
        {
            Vector3 nextPos = SanitizeVec(BoatPos + waterStep, BoatPos);
            if (surfaceVehicle && !SurfaceChartBoatFits(surfaceChart, nextPos, BoatYaw, BoatKind))
            { BoatVelocity = Vector3.Zero; SurfaceChartVehicleBoundary(surfaceChart); break; }
            var nextOverlap = BoatHullObstructions(nextPos, BoatYaw, BoatKind);
            // A step is accepted only if obstruction does not grow and the water surface under it
            // matches the starting level. Otherwise the boat stops and keeps its last good
            // position.
            if (nextOverlap <= currentHullOverlap && TryBoatWaterSurface(nextPos, out int nextWaterSurface) && nextWaterSurface == waterSurface)
            { BoatPos = nextPos; currentHullOverlap = nextOverlap; continue; }
            BoatVelocity = Vector3.Zero; break;
        }
        // The boat rides half a block above the surface row.
        if (onWater) BoatPos.Y = waterSurface + 0.5f;
        float ddx = BoatPos.X - _boatPrevPos.X, ddz = BoatPos.Z - _boatPrevPos.Z;
        // Odometer counts horizontal distance only.
        BoatDistance += MathF.Sqrt(ddx*ddx + ddz*ddz); _boatPrevPos = BoatPos;
        // Keep the pilot and deck passengers on the boat.
        var boatPilot = VehiclePilot(splitPilot);
        // Passengers are moved using both old and new poses before the pilot is pinned, so they
        // follow the boat's turn.
        CarryBoatDeckPassengers(previousBoatPos, BoatPos, previousYaw, boatPilot);
        boatPilot.Position = BoatPos; boatPilot.Velocity = Vector3.Zero; boatPilot.Flying = false; boatPilot.Swimming = false;
        // Wake particles appear 1.2 units behind the boat when speed exceeds 1, with a 40% chance
        // each frame.
        if (BoatVelocity.Length() > 1f && Rnd() < 0.4f) Spawn(BoatPos - forward * 1.2f + new Vector3(0,0.5f,0), new Vector3((Rnd()-0.5f)*0.4f, 0.3f, (Rnd()-0.5f)*0.4f), 0.8f, 0.10f, Tile.WoolBlue);
    }

    /// <summary>
    /// Moves the cart along a polyline track using a normalized progress from 0 to 1. The speed
    /// change is divided by the track length, so a 6 unit per second cart on a 60-unit track
    /// advances 0.1 per second.
    /// </summary>
    private void UpdateTrainCart(FrameInput inp, float dt, int splitPilot = 0)
    {
        if (TrainTrack.Count < 2) return;
        // Throttle is clamped to ±1; negative pushes the cart backward along the track.
        float thr = MathF.Max(-1f, MathF.Min(1f, inp.MoveF + inp.Throttle));
        float drag = MathF.Abs(thr) > 0.01f ? 0.6f : 1.5f;     // light cart rolls further than the heavy boat
        // Throttle accelerates at 5 units per second squared. The speed is then damped per second
        // by 0.7 under power or 0.25 coasting, and capped at plus or minus 6.
        TrainCartSpeed += thr * 5f * dt;
        TrainCartSpeed *= MathF.Pow(1f - drag * 0.5f, dt);
        TrainCartSpeed = MathF.Max(-6f, MathF.Min(6f, TrainCartSpeed));
        float len = TrainTrackLength();
        if (len < 0.01f) return;                               // degenerate track – leave cart still
        float newProgress = TrainCartProgress + TrainCartSpeed * dt / len;
        // A closed loop wraps around, so -0.1 becomes 0.9.
        if (TrainTrackClosed) newProgress = ((newProgress % 1f) + 1f) % 1f;
        else
        {
            if (newProgress < 0f || newProgress > 1f) TrainCartSpeed = 0f;   // bumping the ends of an open track stops you
            newProgress = Math.Clamp(newProgress, 0f, 1f);
        }
        Vector3 candidate; float candidateYaw;
        bool surfaceBlocked = false;
        bool trackBusy = true;
        if (HasBuildableTrain)
        {
            ProjectTrainToTrack(TrainCartPos, out _, out _, out _, out float deviation);
            // For a buildable train the cart only advances while its projection onto the track is
            // within 0.65. Further off, it is treated as blocked.
            trackBusy = deviation < 0.65f;
        }
        if (trackBusy && TrainTrackPose(newProgress, out candidate, out candidateYaw))
        {
            // Both the surface chart and the buildable-train check must pass. A failed move zeroes
            // speed and leaves progress unchanged.
            surfaceBlocked = !SurfaceChartTrainMoveClear(TrainCartPos, candidate);
            // Only a completely clear move may advance the cart.
            if (!surfaceBlocked && BuildableTrainMoveClear(TrainCartPos, candidate))
            { TrainCartProgress = newProgress; TrainCartPos = candidate; TrainCartYaw = candidateYaw; _buildableTrainBlocked = false; }
            else { TrainCartSpeed = 0; _buildableTrainBlocked = HasBuildableTrain; }
        }
        else { TrainCartSpeed = 0; _buildableTrainBlocked = HasBuildableTrain; }
        // The repair hint is skipped when the surface chart blocked the move.
        if (_buildableTrainBlocked && !surfaceBlocked) LastCraft = "Trein gestopt: herstel het spoor of maak de rijruimte vrij.";
        // Keep the pilot attached to the cart.
        var trainPilot = VehiclePilot(splitPilot);
        trainPilot.Position = TrainCartPos; trainPilot.Velocity = Vector3.Zero; trainPilot.Flying = false;
        if (MathF.Abs(TrainCartSpeed) > 0.5f && Rnd() < 0.5f)
            Spawn(TrainCartPos + new Vector3((Rnd()-0.5f)*0.6f, 0.4f, (Rnd()-0.5f)*0.6f), new Vector3((Rnd()-0.5f)*0.3f, 0.4f, (Rnd()-0.5f)*0.3f), 1f, 0.10f, Tile.Cloud);
    }

    /// <summary>
    /// dt is capped at 0.1 here, tighter than the boat's cap, and position falls back to the
    /// previous frame's position if it is not finite.
    /// </summary>
    private void UpdateHelicopter(FrameInput inp, float dt, int splitPilot = 0)
    {
        dt = float.IsFinite(dt) ? Math.Clamp(dt, 0f, 0.1f) : 0f;
        HelicopterVelocity = SanitizeVec(HelicopterVelocity, Vector3.Zero);
        HelicopterPos = SanitizeVec(HelicopterPos, _helicopterPrevPos);
        // Remember the attitude so a blocked hull can roll it back.
        float yaw = HelicopterYaw, pitch = HelicopterPitch, roll = HelicopterRoll;
        // Vertical input is jump minus crouch or sprint, plus throttle. The current height above
        // ground is also passed to the dynamics.
        HelicopterDynamics.Advance(ref HelicopterYaw, ref HelicopterPitch, ref HelicopterRoll,
            ref _helicopterYawRate, ref HelicopterVelocity, inp.MoveF, inp.MoveS,
            (inp.Jump ? 1f : 0f) - ((inp.Crouch || inp.Sprint) ? 1f : 0f) + inp.Throttle,
            VehicleAltitudeAboveGround(0), dt, 10f, 10f,
            5.703599f);
        // If the hull collides after the attitude update, only yaw, pitch, roll and yaw rate are
        // restored. Position is left to the terrain-aware move below.
        if (!FlyingVehicleHullIsClear(0, HelicopterPos))
        {
            if (TryVehicleSurfaceChart(HelicopterPos, out var planetaryHelicopter) &&
                !SurfaceChartVehicleFits(planetaryHelicopter, HelicopterPos, HelicopterYaw, FlyingVehicleHull(0), true))
                SurfaceChartVehicleBoundary(planetaryHelicopter);
            HelicopterYaw = yaw; HelicopterPitch = pitch; HelicopterRoll = roll; _helicopterYawRate = 0;
        }
        MoveFlyingVehicleWithoutTerrainSnap(0, ref HelicopterPos, ref HelicopterVelocity, dt, 200f);
        // Bank the pilot's camera with the helicopter.
        if (_updatingNetworkPilot == null)
        {
            // Split-screen pilots 2 to 4 bank their own camera and any other value banks the main
            // camera, each by 30% of the helicopter's roll. This is skipped while updating a
            // network pilot.
            if (splitPilot == 2) Camera2.Roll = HelicopterRoll * 0.3f; else if (splitPilot == 3) Camera3.Roll = HelicopterRoll * 0.3f; else if (splitPilot == 4) Camera4.Roll = HelicopterRoll * 0.3f; else Camera.Roll = HelicopterRoll * 0.3f;
        }
        float hdx = HelicopterPos.X - _helicopterPrevPos.X, hdy = HelicopterPos.Y - _helicopterPrevPos.Y, hdz = HelicopterPos.Z - _helicopterPrevPos.Z;
        // Unlike the boat, the helicopter odometer includes vertical distance.
        HelicopterDistance += MathF.Sqrt(hdx*hdx + hdy*hdy + hdz*hdz); _helicopterPrevPos = HelicopterPos;
        // Keep the pilot attached to the helicopter.
        var helicopterPilot = VehiclePilot(splitPilot);
        helicopterPilot.Position = HelicopterPos; helicopterPilot.Velocity = Vector3.Zero; helicopterPilot.Flying = false;
        // Downwash particles appear only above height 2, with a 30% chance each frame.
        if (HelicopterPos.Y > 2f && Rnd() < 0.3f)
            Spawn(HelicopterPos + new Vector3((Rnd()-0.5f)*0.8f, -1.2f, (Rnd()-0.5f)*0.8f), new Vector3((Rnd()-0.5f)*1f, -0.5f, (Rnd()-0.5f)*1f), 0.6f, 0.10f, Tile.Cloud);
    }
}
