/*
 * Builds the two-line hover label (status, then controls) for the circuit device or circuit block
 * the player is aiming at, or returns null when no label should show. Devices are checked first;
 * only if none sits at the target is the world block inspected.
 */
using ValteTor.Core;

#pragma warning disable CA1416
namespace ValteTor.Game
{
    internal static partial class Program
    {
        private static string? CircuitSettingsHintLabel(Simulation sim)
        {
            // No label while nothing is targeted or the player is in a mini-game, a vehicle or a
            // seat.
            if (!sim.Target.Hit || sim.AnyMiniGameActive || sim.InAnyVehicle || sim.Player.Sitting) return null;
            var device = new CircuitDeviceView();
            // Elevators show transport status instead of device status; the "no source" suffix is
            // added only for non-transport devices that are unpowered and have no controller.
            if (sim.TryGetCircuitDevice(sim.Target.X, sim.Target.Y, sim.Target.Z, out device))
                return CircuitDevices.Definitions[(byte)device.Kind].Name + " · "
                    + (device.Kind == CircuitDeviceKind.Elevator ? sim.BuildableTransportStatus() : CircuitDeviceStatus(device))
                    + (CircuitDevices.IsTransport(device.Kind) || device.Powered || sim.CircuitDeviceHasController(device.X, device.Y, device.Z) ? "" : " · geen bron in bereik")
                    + "\n" + CircuitDeviceShortAction(device.Kind) + " · Shift+rechtsklik: instellen";
            // Swimming suppresses block hints but not device hints, because devices were already
            // handled above.
            if (sim.Player.Swimming) return null;
            var type = sim.World.Get(sim.Target.X, sim.Target.Y, sim.Target.Z);
            if (!CircuitBlocks.IsCircuit(type)) return null;
            var text = BuildBookDisplayName(new Placeable(type), WorldEdition.Classic);
            var hint = "Rechtsklik: gebruiken · Shift+rechtsklik: instellen";
            if (CircuitBlocks.IsLight(type))
            {
                text += CircuitBlocks.IsLightOn(type) ? " · AAN" : " · UIT";
                hint = "Rechtsklik: aan / uit · Shift+rechtsklik: hulp";
            }
            else if (Simulation.HasAdjustableRange(type))
            {
                // Unpressed or off variants read UIT, pressed or on variants read AAN, and any
                // other adjustable-range type reads "automatisch".
                text += (type == BlockType.Schakelaar || type == BlockType.Drukplaat || type == BlockType.Knop)
                    ? " · UIT"
                    : ((type == BlockType.SchakelaarAan || type == BlockType.DrukplaatIngedrukt || type == BlockType.KnopIngedrukt) ? " · AAN" : " · automatisch");
                text += $" · {sim.SourceRange(sim.Target.X, sim.Target.Y, sim.Target.Z)} m";
                hint = type is BlockType.Schakelaar or BlockType.SchakelaarAan
                    ? "Rechtsklik: aan / uit · Shift+rechtsklik: bereik"
                    : type is BlockType.Drukplaat or BlockType.DrukplaatIngedrukt
                    ? "Stap erop: signaal · Shift+rechtsklik: bereik"
                    : type is BlockType.Knop or BlockType.KnopIngedrukt
                    ? "Rechtsklik: kort signaal · Shift+rechtsklik: bereik"
                    : "Rechtsklik: bereik instellen · Werkt rondom, ook omhoog";
            }
            // Circuit blocks that are neither lights nor adjustable keep the default use/settings
            // hint.
            return text + "\n" + hint;
        }
    }
}
