/*
 * Names the kinds of brick models a scene can show and a set of minifigure parts, as plain enum
 * labels numbered from zero.
 */
using System.Numerics;

namespace ValteTor.Render;

public enum BrickSceneKind
{
    Person, Quadruped, Bird, Fish, Car, Plane, Boat, Rocket, Train, Helicopter, Coaster,
    Balloon, Fruit, Tree, Factory, Bus, FireEngine, Rover
}

public enum MinifigurePart
{
    Box, Torso, Head, Stud, Arm, Leg, Hip,
    Claw, Smile,
    RightArm, RightLeg, RightClaw,
    CostumeRound,
    FriendsTorso, FriendsHead, FriendsLeftArm, FriendsRightArm, FriendsHips, FriendsWaist,
    FriendsLeftLeg, FriendsRightLeg, FriendsHair
}
