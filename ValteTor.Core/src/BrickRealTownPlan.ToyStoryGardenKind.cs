namespace ValteTor.Core;

public static partial class BrickRealTownPlan
{
    /// <summary>
    /// The features of the Toy Story discovery gardens; any kind without its own builder is built
    /// as a bank.
    /// </summary>
    public enum ToyStoryGardenKind
    {
        Tree, Shrub, Mesa, Cactus, Picnic, Crates, Bunting, Beacon, Domino, RockBank, ServiceBank
    }
}
