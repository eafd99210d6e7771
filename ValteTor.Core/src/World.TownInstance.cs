using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// One placed copy of a town model that may run rides: its building index, model name, world
    /// origin and quarter turns.
    /// </summary>
    internal readonly record struct TownInstance(int Building, string Model, Vector3 Origin, int Quarter);
}
