/*
 * Maps a quality preset to far-mesh settings. Only the slice fraction depends on the preset.
 */
namespace ValteTor.Common.Browser;

public static class FarMeshEconomy
{
    public static int Budget(int budget, int preset) => budget;
    public static double CellScale(int preset) => 1.0;
    public static long MinRebuildMilliseconds(int preset) => 250;
    /// <summary>
    /// Preset 0 gives 0.35, presets 1 and 2 give 0.75, and any other preset gives 1.0.
    /// </summary>
    public static double SliceFraction(int preset) => preset switch { 0 => 0.35, 1 or 2 => 0.75, _ => 1.0 };
}
