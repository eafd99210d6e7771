namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>Block recipes offered to the player; the first whose output can be placed is the one equipped.</summary>
    public readonly List<CraftRecipe> Recipes = new();
}
