namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Brick activity stations as carried by the network and the save; 14 to 28 are the friends
    /// activities, one per friends lot.
    /// </summary>
    private enum BrickStation : byte
    {
        None,
        BowlingLane1,
        BowlingLane2,
        BowlingLane3,
        ArcheryTarget1,
        ArcheryTarget2,
        ArcheryTarget3,
        CakeShop1,
        FruitShop1,
        CakeShop2,
        FruitShop2,
        Disco,
        Ski,
        /// <summary>
        /// A client's request to stop its slalom run; never a place and never a result.
        /// </summary>
        SkiStop,
    }
}
