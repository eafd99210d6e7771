/*
 * Undoes or redoes a change to the city's terrain feature layer by putting back the `before` or
 * `after` layer object. It swaps only if the simulation still holds the same world and that
 * world's current layer is exactly the layer this step expects. Either direction checks actors and
 * free space against the `after` features. On success, `error` carries a status message, not a
 * failure.
 */
using System.Linq;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    sealed class CityTerrainFeatureAction(World world, CityLandscape.TerrainFeatureLayer before,
        CityLandscape.TerrainFeatureLayer after) : CityAction
    {
        public override long Bytes => 256 + after.Features.Sum(f => f.Blocked.Length + 256L);
        private bool Swap(Simulation sim, CityLandscape.TerrainFeatureLayer expected, CityLandscape.TerrainFeatureLayer next, out string error)
        {
            error = "Deze berglaag hoort bij een andere of gewijzigde wereld.";
            // Both checks use reference equality, so an equal but rebuilt layer counts as changed.
            // A missing landscape gives null, which matches only an expected null layer.
            if (!ReferenceEquals(sim.World, world) || !ReferenceEquals(world.Landscape?.TerrainFeatures, expected)) return false;
            if (!sim.TerrainFeatureActorsOutside(after.Features.Select(f => f.Definition), out error)) return false;
            if (!sim.TerrainFeaturesStillFree(after, out error)) return false;
            // The world is told after the layer is set. When `next` is null, the layer is cleared,
            // and the message reports an undo.
            world.Landscape.SetTerrainFeatures(next); world.TerrainFeaturesApplied();
            error = next is null ? "Bergen ongedaan gemaakt." : "Bergen opnieuw toegepast.";
            return true;
        }
        public override bool Undo(Simulation sim, out string error) => Swap(sim, after, before, out error);
        public override bool Redo(Simulation sim, out string error) => Swap(sim, before, after, out error);
    }
}
