using System.Numerics;

namespace ValteTor.Core;

/// <summary>One item in an arcade runner lane.</summary>
public readonly record struct ArcadeRunnerItem(int Lane, float Distance, bool Consumed = false);

/// <summary>An obstacle box on a kart track, with its position, size and yaw.</summary>
public readonly record struct ArcadeKartObstacle(Vector3 Position, Vector3 Size, float Yaw);
