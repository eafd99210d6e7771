/*
 * A building from the town plan together with its world origin.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct RailBuildingFrame
    {
        public Vector3 origin;
        public BrickRealTownPlan.Building building;
    }
}
