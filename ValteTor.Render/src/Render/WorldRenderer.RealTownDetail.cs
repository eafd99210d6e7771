namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    /// <summary>Per-building detail level of the real town, as stored in _townLevels.</summary>
    private enum RealTownDetail : byte
    {
        Culled = 0,
        Body = 1,
        Detail = 2,
        Studs = 3,
    }
}
