using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// A blaze on one real-town building's roof: where it burns, how hot it is (0 to 1), how many
    /// seconds it has been growing and the building's name in speech.
    /// </summary>
    public readonly record struct RealTownFire(int Building, Vector3 Position, float Heat, float Age, string Name);
}
