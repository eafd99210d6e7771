using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Common.Browser;

public sealed partial class PlanetaryVisualCapture
{
    /// <summary>
    /// The real town as the viewer sees it this frame. The static part (anchor, buildings and
    /// palette) is rebuilt only when the world, the body it stands on or the landscape changes;
    /// fires and placed sets are refreshed when their revisions move, and the street map, city
    /// trains and resident clock on every call. The moon base is shown from the moon, the earth
    /// town from everywhere else.
    /// </summary>
    private BrowserRealTown RealTownVisual(Simulation sim, PlanetaryRuntime runtime, SpaceBody native, int local)
    {
        var world = sim.World;
        bool moon = native == SpaceBody.Moon;
        int key = HashCode.Combine(world, moon, world.CustomLandscape);
        if (_realTown is null || key != _realTownKey || !ReferenceEquals(_realTownWorld, world))
        {
            _realTown = BuildRealTownVisual(runtime, moon, out _realTownAnchor);
            _realTownKey = key; _realTownWorld = world; _realTownMoon = moon;
            _realTownFires = _realTownPlaced = -1;
            _cityStreetsCaptured = _cityStreetsWanted = -1;
            _cityTrainsCaptured = -1;
        }
        SpaceBody body = moon ? SpaceBody.Moon : SpaceBody.Earth;
        if (_realTownFires != world.RealTownFireRevision)
        {
            _realTownFires = world.RealTownFireRevision;
            // Four floats a fire: its position relative to the town anchor and its heat.
            var fires = new List<float>(world.RealTownFires.Count * 4);
            foreach (var fire in world.RealTownFires)
            {
                if (world.SpaceBodyAt(fire.Position.X, fire.Position.Z) != body) continue;
                var at = runtime.Legacy.ToGlobal(body, fire.Position).RelativeTo(_realTownAnchor);
                fires.Add(at.X); fires.Add(at.Y); fires.Add(at.Z); fires.Add(fire.Heat);
            }
            _realTown = _realTown with { Fires = fires.ToArray() };
        }
        int placed = HashCode.Combine(world.PlacedTownSetRevision, world.Works?.Revision ?? -1);
        if (_realTownPlaced != placed)
        {
            _realTownPlaced = placed;
            var sets = new List<BrowserRealTownPlacedSet>();
            if (!moon)
                foreach (var set in world.PlacedTownSets)
                {
                    var at = runtime.Legacy.ToGlobal(SpaceBody.Earth, set.Position).RelativeTo(_realTownAnchor);
                    sets.Add(new BrowserRealTownPlacedSet(set.Slot, set.Model, [at.X, at.Y, at.Z], set.QuarterTurns));
                }
            sets.AddRange(CityRailSets(sim, runtime));
            _realTown = _realTown with { PlacedSets = sets.ToArray() };
        }
        CaptureCityStreets(sim, runtime);
        CaptureCityTrains(sim, runtime);
        return _realTown = _realTown with { ResidentSeconds = world.RealTownResidentClock };
    }
}
