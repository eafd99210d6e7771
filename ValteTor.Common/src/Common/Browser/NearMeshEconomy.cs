/*
 * Near-mesh slice fraction: half for preset 0, full for any other preset.
 */
namespace ValteTor.Common.Browser;

public static class NearMeshEconomy
{
    public static double SliceFraction(int preset) => preset == 0 ? 0.5 : 1.0;
}
