/*
 * Connects browser input and presentation to the simulation's garden mini-game, world interactions
 * and landscape data. CaptureGardenGameState and GardenMeterFor turn the current garden round into
 * state and a meter value for one local player. PrepareBrowserWorldUse decides, before the frame
 * reaches the simulation, whether a place press is taken by a cake, fruit, seat or interactive
 * block, and then clears frame.Place. LandFeaturesRevision gates LandFeatures, which writes
 * waterfalls, trees and an optional volcano as JSON relative to an anchor point. BrowserMapIcon
 * memoises icon lookups by kind and then name.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;
using ValteTor.Core;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
    private BrowserGardenGameState CaptureGardenGameState(Simulation sim, int local)
    {
        var game = sim.GardenRound;
        // With no round running, the result is null despite the non-nullable return type.
        if (game is null) return null!;
        int side = game.SideOf(local);
        // _gardenSpots is a reused buffer that is cleared before each fill. Spots are flattened
        // into x, y, z triples, so two spots give a six-element array.
        _gardenSpots.Clear();
        game.Spots(_gardenSpots);
        float[] spots = new float[_gardenSpots.Count * 3];
        for (int i = 0; i < _gardenSpots.Count; i++)
        {
            var p = _gardenSpots[i];
            spots[i * 3] = p.X; spots[i * 3 + 1] = p.Y; spots[i * 3 + 2] = p.Z;
        }
        // A negative side means the local player has no side in the round. Labels then use side 0,
        // the act and turn flags are false, and side < 0 is passed as its own flag.
        int displaySide = side >= 0 ? side : 0;
        return new BrowserGardenGameState(
            game.Venue.Id, game.Name, game.Score,
            sim.GardenInstructionFor(local, false), sim.GardenInstructionFor(local, true),
            game.ActionLabel(displaySide),
            game.Style switch { GardenActionStyle.Tap => "tap", GardenActionStyle.Hold => "hold", _ => "charge" },
            side >= 0 && game.CanAct(side), side >= 0 && side == game.Turn && !game.Finished, side < 0,
            game.Winner, game.Finished ? game.ResultText : "", game.Revision, spots,
            game.BoardCells ?? [], game.BoardTargets ?? [], game.BoardSelected);
    }

    private float GardenMeterFor(Simulation sim, int local)
    {
        var game = sim.GardenRound;
        if (game is null) return 0;
        int side = game.SideOf(local);
        // The meter is zero for a player without a side, a player waiting for their turn, and
        // after the round has finished.
        if (side < 0 || side != game.Turn || game.Finished) return 0;
        // Charge reports at least 0.001 while charging, so a charge at zero power still differs
        // from not charging. Hold reports Power directly, and every other style reports 0.
        return game.Style == GardenActionStyle.Charge
            ? (game.Charging ? MathF.Max(0.001f, game.Power) : 0f)
            : game.Style == GardenActionStyle.Hold
                ? game.Power
                : 0f;
    }

    /// <summary>Turns authored ground generation on or off for the browser client.</summary>
    public bool SetGroundPresentation(
        bool enabled,
        double reliefErrorPixels,
        double reliefRangeMetres,
        int viewportHeight,
        double verticalFovDegrees,
        double aspectRatio) =>
        _engine?.Planetary?.SetGroundPresentation(
            enabled,
            reliefErrorPixels,
            reliefRangeMetres,
            viewportHeight,
            verticalFovDegrees,
            aspectRatio) == true;

    /// <summary>
    /// Runs before the place press is handled. A consumed press clears frame.Place so it is not
    /// also used to place a block. The branches are tried in order: a pending host confirmation
    /// comes first, then picking up, then carrying, and eating wins over fruit and block
    /// interaction.
    /// </summary>
    private void PrepareBrowserWorldUse(ref FrameInput frame, int local)
    {
        // Avoid raycasting while a mini-game owns the frame.
        if (_engine.ArcadeActive || _engine.BoardGameActive) return;
        if (!frame.Place) return;

        var sim = _engine;
        // The ray result is stored on sim.Target, so later handling in the frame sees the same
        // target.
        var target = VoxelRay.Cast(sim.World, sim.Player.Eye, sim.Camera.Forward, sim.Reach);
        sim.Target = target;
        bool consumed = false;
        // Desktop Shift+left-click is verwachtes parkgedrag. Op mobiel reserveert Shift+tik het pakken,
        // zodat het kleine runknopje niet per ongeluk een taart wegbreekt.
        bool wantsPick = frame.Sprint || (local > 1 && frame.Crouch);
        // While the host has not yet confirmed a cake carry, every press is used up and shows a
        // waiting message.
        if (sim.CakeCarryAwaitingHost(local))
        {
            sim.LastCraft = "Even wachten: de host bevestigt jouw taart.";
            consumed = true;
        }
        else if (wantsPick && target.Hit && CakeEating.IsCake(target.Block))
        {
            sim.TryPickUpCake(target.X, target.Y, target.Z, local);
            consumed = true;
        }
        else if (sim.HasCarriedCake(local))
        {
            // Placement uses the adjacent cell NX, NY, NZ, not the hit block itself. A miss keeps
            // the cake and explains why.
            if (target.Hit) sim.TryPlaceCarriedCake(target.NX, target.NY, target.NZ, local);
            else sim.LastCraft = "Richt op een vrije ondergrond dichtbij. Je houdt de taart vast.";
            consumed = true;
        }
        else if (
            target.Hit
            && CakeEating.IsEdible(target.Block)
        )
        {
            sim.TryEatCake(target.X, target.Y, target.Z, local);
            consumed = true;
        }
        else if (
            !sim.AnyMiniGameActive
            && VehicleForLocal(local) is "" or "train"
            && sim.FruitInteractionHint(local, requireLook: false) is not null
        )
        {
            // Browserspelers hebben hun camera in de voorkant van de auto. Trek vruchten voor een geparkeerde
            // auto dus ook handmatig; het automatische oogsten rijdt de camera expres achteruit om de achterkant
            // van elke boom te keuren.
            sim.TryUseNearbyFruit(local, requireLook: false);
            consumed = true;
        }
        else if (target.Hit && sim.IsInteractiveTarget(target.X, target.Y, target.Z))
        {
            if (Simulation.IsSeat(target.Block)) sim.TrySitOnSeat(target.X, target.Y, target.Z, local);
            else sim.TryInteractBlock(target.X, target.Y, target.Z, frame.Sprint || frame.Crouch);
            consumed = true;
        }
        if (consumed)
        {
            frame.Place = false;
            InvalidateBrowserUi();
        }
        else if (sim.EmptyHandsForLocal(local)) frame.Place = false;
    }

    /// <summary>Het Dorp met omliggend land is geen standaardwereld. Dit geeft de browser een veilige, wijzigbare set omgevingsfeiten.</summary>
    public string LandFeaturesRevision()
    {
        // An empty string means there are no land features: no landscape, a shared room, a
        // non-organic template, or no planetary state. Otherwise the string joins seed, template
        // name, landscape revision and placed-town-set revision, so a change to any of them
        // changes the result.
        var landscape = _engine?.World.Landscape;
        if (landscape is null || SharedRoom || !CityLandscape.IsOrganicTemplate(landscape.Template)
            || _engine.Planetary is null) return "";
        return FormattableString.Invariant($"{_engine.World.Seed}|{CityLandscape.TemplateName(landscape.Template)}|{landscape.Revision}|{_engine.World.PlacedTownSetRevision}");
    }

    public string LandFeatures()
    {
        // LandFeatures uses the same gate, so it and its revision are empty together.
        if (LandFeaturesRevision().Length == 0) return "";
        var landscape = _engine.World.Landscape;
        var plan = _engine.Planetary.Legacy;
        // Every point is written relative to the global position of (8192, 40, 8192). The anchor
        // itself is written once with three decimals, while points use one.
        var origin = plan.ToGlobal(new Vector3(8192, 40, 8192));
        var text = new StringBuilder(65_536);
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        void Point(float x, float y, float z)
        {
            var local = plan.ToGlobal(new Vector3(x, y, z)) - origin;
            text.Append(local.X.ToString("0.#", culture)).Append(',')
                .Append(local.Y.ToString("0.#", culture)).Append(',')
                .Append(local.Z.ToString("0.#", culture));
        }
        text.Append("{\"anchor\":[").Append(origin.X.ToString("0.###", culture)).Append(',')
            .Append(origin.Y.ToString("0.###", culture)).Append(',')
            .Append(origin.Z.ToString("0.###", culture)).Append("],\"falls\":[");
        var falls = landscape.Waterfalls();
        // Each waterfall takes 7 floats: two points, then one extra value. In each point, indexes
        // 1 and 2 are passed swapped as y and z. The i + 6 bound skips an incomplete trailing
        // group; for example, a length of 15 yields two falls.
        for (int i = 0; i + 6 < falls.Length; i += 7)
        {
            if (i > 0) text.Append(',');
            Point(falls[i], falls[i + 2], falls[i + 1]);
            text.Append(',');
            Point(falls[i + 3], falls[i + 5], falls[i + 4]);
            text.Append(',').Append(falls[i + 6].ToString("0.#", culture));
        }
        text.Append("],\"trees\":[");
        var forest = landscape.StandingForest();
        bool firstTree = true;
        // Each tree takes 4 floats: a position and a value written as a whole number. Trees inside
        // an authored scene plot, or whose box of about one unit wide and 18 tall overlaps a real
        // town, are skipped. Because of those skips, firstTree rather than i decides when a comma
        // is needed.
        for (int i = 0; i + 3 < forest.Length; i += 4)
        {
            var point = new Vector3(forest[i], forest[i + 1], forest[i + 2]);
            if (_engine.World.InAuthoredScenePlot(point.X, point.Z)
                || _engine.World.OverlapsRealTown(point + new Vector3(-.5f, .1f, -.5f), point + new Vector3(.5f, 18, .5f)))
                continue;
            if (!firstTree) text.Append(',');
            firstTree = false;
            Point(forest[i], forest[i + 1], forest[i + 2]);
            text.Append(',').Append(forest[i + 3].ToString("0", culture));
        }
        text.Append(']');
        if (landscape.StarterVolcano is { } volcano)
        {
            // The volcano point is placed one unit above the higher of the crater cell's terrain
            // height and water level.
            var crater = landscape.Cell((int)volcano.X, (int)volcano.Z);
            text.Append(",\"volcano\":{\"point\":[");
            Point(volcano.X, Math.Max(crater.Height, crater.Water) + 1, volcano.Z);
            text.Append("],\"radius\":").Append(volcano.Radius.ToString("0.#", culture))
                .Append(",\"craterRadius\":").Append(volcano.CraterRadius.ToString("0.#", culture))
                .Append('}');
        }
        return text.Append('}').ToString();
    }

    /// <summary>
    /// Results are cached by kind and then by name with ordinal comparison. When name or kind is
    /// null the cache is bypassed, since ConcurrentDictionary does not accept null keys.
    /// </summary>
    private static string BrowserMapIcon(string name, string kind) =>
        name is not null && kind is not null
            ? BrowserMapIcons.GetOrAdd(kind, _ => new ConcurrentDictionary<string, string>(StringComparer.Ordinal))
                .GetOrAdd(name, static (n, k) => FindBrowserMapIcon(n, k), kind)
            : FindBrowserMapIcon(name, kind);
}
