/*
 * Declares five enums for town life: roles, story actions, story effects, story stages and prop
 * phases. Every enum except TownLifeRole is stored as a byte. In each one the first member is the
 * default value: Walker, Idle, None, Ready and Held.
 */
using System.Collections.Generic;

namespace ValteTor.Core
{
/// <summary>
/// TownLifeRole keeps the default int underlying type. Its 46 members run from Walker at 0 to Mayor
/// at 45.
/// </summary>
public enum TownLifeRole
{
    Walker,
    Sitter,
    Musician,
    IceCream,
    BalloonSeller,
    Dog,
    Pigeon,
    Duck,
    Duckling,
    Balloon,
    Roundabout,
    SlideKid,
    SpinKid,
    Goal,
    Ball,
    Robber,
    Officer,
    Loiterer,
    Child,
    Watcher,
    Vehicle,
    Uncle,
    TrafficLight,
    Toddler,
    Shopper,
    Rider,
    PostPerson,
    GuitarGirl,
    GuitarBoy,
    Guard,
    Going,
    GardenPerson,
    Cyclist,
    Conversation,
    Citizen,
    BigGirl,
    Adult,
    Resident,
    Visitor,
    Worker,
    Holiday,
    Bell,
    Trio,
    Ski,
    Sleigh,
    Mayor
}

/// <summary>
/// The byte underlying type caps values at 255. With 25 members, Idle is 0 and Wipe is 24.
/// </summary>
public enum TownStoryAction : byte
{
    Idle,
    Walk,
    Wash,
    Sweep,
    Water,
    Inspect,
    Carry,
    Sit,
    PlayMusic,
    Bow,
    Rest,
    Wait,
    Board,
    Ride,
    Enter,
    Pet,
    Wave,
    Paint,
    Fish,
    Eat,
    Photograph,
    Talk,
    Dance,
    Repair,
    Wipe
}

public enum TownStoryEffect : byte
{
    None,
    WashStroke,
    Water,
    Music,
    Companion,
    Transfer
}

public enum TownStoryStage : byte
{
    Ready,
    Going,
    Working,
    Returning,
    Entering,
    Inside,
    Queue,
    Boarding,
    Riding,
    Exiting,
    Performance,
    Bow,
    Break,
    Cooldown,
    Blocked
}

public enum TownStoryPropPhase : byte
{
    Held,
    Fetching,
    Placing,
    Placed,
    HandOff
}
}
