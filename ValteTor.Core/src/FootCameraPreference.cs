/*
 * Keeps the on-foot camera options in `Settings` and the running `Simulation` in step, always
 * passing 1 as the first argument to the simulation's foot-camera calls. `Apply` pushes every
 * saved value into a simulation and marks it. `Track` pulls later third-person changes from a
 * marked simulation back into the settings. The setter methods clamp values and then write both
 * sides. It also builds the Dutch labels for distance and tile state.
 */
using System.Runtime.CompilerServices;
using System.Globalization;
namespace ValteTor.Core;

public static class FootCameraPreference
{
    /// <summary>
    /// Weak keys let a simulation that is no longer referenced elsewhere be collected, and its mark
    /// disappears with it.
    /// </summary>
    private static readonly ConditionalWeakTable<Simulation, object> Applied = new();
    private static readonly object Marker = new();
    public static readonly (int Tenths, string Label)[] DistanceChoices =
        [(20, "Heel dichtbij · 2 m"), (30, "Dichtbij · 3 m"),
         (46, "Normaal · 4,6 m"), (60, "Ver · 6 m"), (80, "Heel ver · 8 m")];
    public static readonly (int Tenths, string Label)[] ShoulderChoices =
        [(0, "Achter je hoofd"), (5, "Over je rechterschouder"),
         (-5, "Over je linkerschouder")];

    public static void Apply(Settings settings, Simulation sim)
    {
        if (settings is null || sim is null) return;
        // Settings store tenths of a metre, so 46 becomes 4.6 m.
        sim.SetFootCameraDistance(1, settings.FootCameraDistanceTenths / 10f);
        sim.SetFootCameraShoulder(1, settings.FootCameraShoulderTenths / 10f);
        sim.SetFootThirdPerson(1, settings.FootThirdPerson);
        // `Add` throws for a key that is already present, so re-applying removes the old mark
        // first.
        Applied.Remove(sim);
        Applied.Add(sim, Marker);
    }

    public static bool Track(Settings settings, Simulation sim)
    {
        // Syncing only starts after `Apply` has run on this simulation. The method returns true
        // only when the settings changed, for example after an in-game toggle.
        if (settings is null || sim is null || !Applied.TryGetValue(sim, out _))
            return false;
        bool observed = sim.FootThirdPersonFor(1);
        if (observed == settings.FootThirdPerson) return false;
        settings.FootThirdPerson = observed;
        return true;
    }

    public static void SetThirdPerson(Settings settings, Simulation sim, bool on)
    {
        if (settings is not null) settings.FootThirdPerson = on;
        sim?.SetFootThirdPerson(1, on);
    }

    public static void SetDistance(Settings settings, Simulation sim, int tenths)
    {
        // 16..80 tenths means 1.6 m to 8 m, which covers every entry in `DistanceChoices`.
        tenths = Math.Clamp(tenths, 16, 80);
        if (settings is not null) settings.FootCameraDistanceTenths = tenths;
        sim?.SetFootCameraDistance(1, tenths / 10f);
    }

    public static void SetShoulder(Settings settings, Simulation sim, int tenths)
    {
        // Offset of ±1.2 m; the choices above use 0 and ±0.5 m.
        tenths = Math.Clamp(tenths, -12, 12);
        if (settings is not null) settings.FootCameraShoulderTenths = tenths;
        sim?.SetFootCameraShoulder(1, tenths / 10f);
    }

    public static string DistanceLabel(int tenths)
    {
        // The Dutch culture uses a decimal comma, so 46 is shown as "4,6 m".
        var culture = CultureInfo.GetCultureInfo("nl-NL");
        return (tenths / 10f).ToString("0.0", culture) + " m";
    }

    /// <summary>
    /// The label reads "in a vehicle" when not on foot. A null simulation shows as off.
    /// </summary>
    public static string TileState(Simulation sim, bool onFoot)
    {
        const string shortcut = " · C";
        return !onFoot ? "In een voertuig" + shortcut
            : sim is not null && sim.FootThirdPersonFor(1)
                ? "Aan" + shortcut : "Uit" + shortcut;
    }
}
