/*
 * Declares nested Simulation types: position and heading records for ambient and docked boats, and
 * enums for emotes, player extras, point-of-interest kinds, treasure spots, and two private kinds
 * for nearby food and town-life actions.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    public struct AmbientBoat
    {
        /// <summary>
        /// Only ambient boats carry a key; docked boats are told apart by position alone.
        /// </summary>
        public long Key;
        public Vector3 Pos;
        public float Yaw;
        public int Kind;
    }

    public struct DockedBoat
    {
        public Vector3 Pos;
        public float Yaw;
        public int Kind;
    }

    /// <summary>
    /// Byte-backed, so at most 256 values fit; None is 0.
    /// </summary>
    public enum Emote : byte
    {
        None,
        Wave,
        Dance,
        Heart,
        Sleep,
        ThumbsUp,
        Cry,
        Laugh,
        Magic,
        Sword,
        Shrug,
        Surprise,
        Boos,
        Walk,
        Run,
    }

    private enum NearbyFruitKind
    {
        None,
        Fruit,
        Bakery,
        Train,
    }

    public enum PlayerExtra : byte
    {
        Geen,
        Rugzak,
        Vleugels,
        Hoorntjes,
        Staart,
        Antenne,
        Sjaal,
        ZwaardOpRug,
        Ballon,
        Propeller,
        Zwemband,
        /// <summary>
        /// These English names are aliases that share values with the Dutch ones, so Wings and
        /// Vleugels are both 2; Propeller has no alias.
        /// </summary>
        None = Geen,
        Backpack = Rugzak,
        Wings = Vleugels,
        Horns = Hoorntjes,
        Tail = Staart,
        Antenna = Antenne,
        Scarf = Sjaal,
        Sword = ZwaardOpRug,
        Balloon = Ballon,
        SwimRing = Zwemband,
        /// <summary>
        /// Bats is set to 11 to follow Zwemband (10), so Pon through SideBags run 12 to 15.
        /// </summary>
        Bats = 11,
        Pon,
        AviatorGoggles,
        Crown,
        SideBags,
    }

    public enum PoiKind
    {
        /// <summary>
        /// Values count up from 0 by position, so inserting a member shifts the numbers of all
        /// later ones.
        /// </summary>
        Home,
        Vehicle,
        MiniGame,
        Quest,
        Treasure,
        Plane2,
        Goal,
        Player,
        Nature,
        Ally,
        Team,
        Exit,
        Landmark,
        Climb,
        Skate,
        HasBoard,
        BoardFigure,
        BoardSeat,
        BoardGame,
        Play,
        Visit,
        Plane,
        Discover,
        Coop,
        Activity,
    }

    private enum TownLifeAction
    {
        None,
        Talk,
        Pigeons,
        Ducks,
        LetGo,
    }

    public enum TreasureSpot
    {
        Surface,
        Buried,
        Tree,
        Seabed,
        Peak,
    }
}
