/*
 * Immutable value record holding three float components of a player's air pose.
 */
namespace ValteTor.Core;

public readonly record struct PlayerAirPose(float Angle, float Heading, float Tuck);
