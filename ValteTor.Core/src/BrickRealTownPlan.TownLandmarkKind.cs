namespace ValteTor.Core;

public static partial class BrickRealTownPlan
{
    /// <summary>
    /// The playful landmark shapes placed around the real town; each kind has its own builder and
    /// walking routes.
    /// </summary>
    public enum TownLandmarkKind
    {
        Dollhouse, WesternStreet, Cottages, Fort, HedgeMaze, Sandcastle, CircusTent, BlockStack,
        BallPit, Carousel, FerrisWheel, Rocket, SpaceDomes, RainbowArch, WaterTower, Windmill,
        Quidditch, ChessPlaza
    }
}
