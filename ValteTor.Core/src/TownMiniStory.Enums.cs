/*
 * Declares byte-sized enums for mini-story activities, primitives and targets, plus a flags enum
 * of capabilities that combine with bitwise OR.
 */
using System;

namespace ValteTor.Core
{
public enum TownMiniStoryActivity : byte
{
    Windows,
    DogWalk,
    Delivery,
    Shopping,
    Work,
    Gardening,
    Repair,
    Reading,
    Food,
    Art,
    Photography,
    Exercise,
    Visit,
    Play,
    QueueRide,
    Music
}

/// <summary>
/// Each capability is its own bit, so Door | Seat is 2 + 128 = 130. None (0) means no capability,
/// and only eight of the sixteen ushort bits are used.
/// </summary>
[Flags]
public enum TownMiniStoryCapability : ushort
{
    None = 0,
    LocalRoute = 1 << 0,
    Door = 1 << 1,
    Pet = 1 << 2,
    Ride = 1 << 3,
    Workstation = 1 << 4,
    Music = 1 << 5,
    Prop = 1 << 6,
    Seat = 1 << 7
}

public enum TownMiniStoryPrimitive : byte
{
    WalkTo,
    Face,
    Work,
    Sit,
    UseDoor,
    Pet,
    BoardRide,
    TravelRide,
    LeaveRide,
    Return,
    Wait,
    Perform,
    Bow,
    Break,
    Wave,
    FetchProp,
    PlaceProp,
    HandOff
}

public enum TownMiniStoryTarget : byte
{
    Home,
    Station,
    RouteEnd,
    DoorOutside,
    Inside,
    Companion,
    RideQueue,
    RideSeat,
    Stage,
    Audience
}
}
