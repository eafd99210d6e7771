using System.Numerics;
namespace ValteTor.Core;

public enum TownStoryAction
{
    Idle, Talk, GreetNewcomer, AskForCoins, Sell, Braid, Stretch, Mix, Bake, Sort, Cook,
    Hammer, Saw, WaterCrop, Water, Feed, Row, Paint, Carry, Clean, Open, Stock, Inspect,
    Read, Rest, Play, Hurry,
    /// <summary>
    /// Members take implicit values, so new actions go at the end, as these were, to keep earlier
    /// numbers unchanged.
    /// </summary>
    AnswerMinibreak,
    Eat, Drink,
    PostNotice
}
public enum TownStoryStage
{
    Idle, Staging, Walking, Performing, Departing, Returned,
    Responding,
    Collecting,
    Unavailable
}
public enum TownStoryEffect { None, Tool, Flame, Magic, Growth, Smoke, Steam, Shimmer }
public enum TownMiniStoryTarget
{
    Station, Frame, Ledger, DisplayTable, NewspaperBoard, NoticeBoard, Doorstep, CheckBoard, BellChair, Bulletin, Counter,
    Well, Bench, Courtyard, Market, Inn, Forge, Tools, Anvil, Bakery, Oven, Windmill, Mill, Dyeery, Loom, Textile, Sorter, Workbench,
    PropRack, Music, Window, Quill, Shutter, Shelf, Field, CropRow, Patch, Dawn, Canal, Dock, Barrel, Garden, Sprouter, Meadow,
    Hay, Trowel, Rain, Stables, Trough, Paddock, Carrot, Signal, Radio, Brush, Flag, Report, SortingTable, Boat, Bollard, DryingPole,
    Bundle, Pennant, Frog, Lock, Hall, Student, Book, Page, Reading, Ink, DawnLog, Door, Tea, Pillow, CountingBead, Slate, Bowl, Stew,
    Cycle, Tire, Spokes, Trail, Chain, Wrench, Brass, Rail, Bolt, Key, Tray, Flower, Ribbon, Lookout, Bird, Hill, Shop, Scales, Weights,
    Sweep, Park, Terrain, Garage, Engine, Service, Calendar,
    /// <summary>
    /// Appended after Calendar, leaving every earlier target's implicit value unchanged.
    /// </summary>
    MinibreakCheckBoard, MinibreakBell, MinibreakBulletin,
    RequestCounter,
    GoodAnswerMeal, GoodAnswerHerbs, GoodAnswerHay
}
public enum TownStoryIdentity { Telvatec, Greeter, Visitor, Baker, Blacksmith, Farmer, Merchant, Librarian, Cook, Craftsman, Tailor, Guard,
    Caretaker, Cousin, Cart, Crow, Doctor, Innkeeper, Fisher, Musician, Foreman, Runner, Soltetec, Hand, Vendor, Weaver, Nurse, Cat, Angel, Egg }
public enum TownStoryLocation { Rise, Square, Lake, Town, Market, Creative, Van, Yard }
/// <summary>
/// CompanionKey defaults to -1 when not supplied.
/// </summary>
public readonly record struct TownStoryFigurePose(TownStoryIdentity Identity, Vector3 WorldFoot, Vector3 Forward,
    Vector3 Up, bool Visible, TownStoryAction Action, float ActionSeconds, float Progress, int StoryId,
    TownStoryStage Stage, long CompanionKey = -1, TownStoryEffect Effect = TownStoryEffect.None) {
    /// <summary>
    /// Init-only members declared in the body are not part of the positional deconstruction, but
    /// they still count in the record's value equality.
    /// </summary>
    public float WalkingDistance { get; init; }
    public float WalkingSpeed { get; init; }
}
