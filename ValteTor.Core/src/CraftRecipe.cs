namespace ValteTor.Core;

/// <summary>A block recipe: what it is called, the blocks it costs and the block it makes.</summary>
public sealed class CraftRecipe
{
    public string Name = "";
    public Dictionary<BlockType, int> Cost = new();
    public BlockType Output;
}
