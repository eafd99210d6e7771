namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>Whether a street-life goal walks a route out to its place and then turns for home.</summary>
    public static bool TownLifeRouteGoal(TownLifeGoal goal) => goal.Kind == "walk";
}
