/*
 * Declares byte-backed enums for arcade rounds and hits, cake carrying, chess endings and input,
 * fruit actions, garden games and action styles, board games and circuit devices.
 */
using System.Numerics;

namespace ValteTor.Core;

public enum ArcadeGameKind : byte { None, LaneRunner, KartTimeTrial }

public enum ArcadeHitKind : byte { None, RunnerObstacle, KartBarrier, KartObstacle }

public enum ArcadeRoundPhase : byte { Countdown, Playing, Finished }
/// <summary>
/// PickUp starts at 1, so a zeroed CakeCarryAction matches no member and can be told apart from a
/// real action.
/// </summary>
public enum CakeCarryAction : byte { PickUp = 1, Place = 2 }

public enum ChessEnding : byte { None, Checkmate, Stalemate, FiftyMoves, Repetition, InsufficientMaterial }
public enum ChessInputKind : byte { None, Act, NextPromotion, ConfirmPromotion, PutBack }
/// <summary>
/// Numbered 1 to 10 explicitly, leaving 0 unnamed as with CakeCarryAction; a new member needs its
/// own explicit value.
/// </summary>
public enum FruitAction : byte { Collect = 1, Eat = 2, LoadTrain = 3, UnloadTrain = 4, ChestDeposit = 5, ChestWithdraw = 6, DeliverTrain = 7, StartBake = 8, SelectCargo = 9, TakeCargo = 10 }
public enum GardenActionStyle : byte { Tap, Charge, Hold }
public enum BoardGameKind : byte { None, Draughts, FourInRow }
/// <summary>
/// Implicit numbering puts SecretBookshelf at 0 and FreightTrain at 37, so inserting a device
/// renumbers all later ones.
/// </summary>
public enum CircuitDeviceKind : byte
{
    SecretBookshelf, Portcullis, Door, Drawbridge, Conveyor, BombLauncher, RocketPad, Elevator, MovingPlatform,
    RetractableBridge, FloorHatch, TrapFloor, RotatingPlatform, Piston, Fan, Springboard, WaterPump, Drain,
    BubbleLift, WindTunnel, Magnet, Alarm, Beacon, MusicBox, ConfettiCannon, FireworkLauncher, Teleporter,
    FruitCollector, FruitFeeder, FruitSorter, FruitLift, FruitMixer, FruitPress, FruitPacker,
    TrainLoader, RailStraight, RailCorner, FreightTrain
}

public enum GardenGameKind : byte { None, GiantDraughts, GiantFourInRow, Tower, Boules, Bowling, MiniGolf, RingToss, Sjoelen, Cornhole, Croquet,
    LongJump, HighJump, PenaltyShooters, FreeKickBowling, BasketballChallenge, TwoPlayerFootball, RcCarGp, BilliardNumbered }
