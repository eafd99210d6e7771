using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// One scenery spot of a real-town model, in the model's own frame: its kind (bench, seat,
    /// sign, fountain, ...), point, facing and text.
    /// </summary>
    public readonly record struct RealTownSpot(string Kind, Vector3 At, Vector3 Facing, string Text);
}
