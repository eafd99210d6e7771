/*
 * Carries one compass arrow's rotation as a cosine and sine, its ccx and ccy, and its tip, arm and
 * shaft sizes.
 */
namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    private struct CompassArrowScope
    {
        public float cosA, sinA;
        public float ccx, ccy;
        public float tip, armL, armSpread, shaftLen;
    }
}
