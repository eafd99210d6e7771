using System.Numerics;

namespace ValteTor.Core;

// The mini-golf course: four lanes side by side, each with its tee, cup, par, side edges
// and walls, plus the windmill whose turning blades can block a shot and the slope over
// the last lane.
public static class MiniGolfCourse
{
	public const float LaneTop = 12f;
	public const float LaneBottom = -12f;
	public const float CupRadius = 0.45f;
	public const float MillZ = 1.1f;
	public const float MillHubY = 2.2f;
	public const float MillX = 2.5f;
	public const float SlopePush = 2.4f;

	/// The windmill blades' angle at a given time.
	public static float BladeAngle(float time) => time * 1.7f;

	/// Whether a blade stands across the opening at a given time.
	public static bool BladeBlocks(float time) => MathF.Abs(MathF.Cos(BladeAngle(time))) < 0.38f;

	/// Whether a point lies on the sloping part of the course.
	public static bool OnSlope(Vector2 p) => p.X >= 7f && p.X <= 12f && p.Y > -4f && p.Y < 5f;

	/// <summary>
	/// Each hole's lane is 5 wide (X0 to X1), and the tee and cup sit on its centre line, 20 apart.
	/// </summary>
	public static readonly Hole[] Holes =
	[
		new(new Vector2(-11.5f, 10f), new Vector2(-11.5f, -10f), 2, -14f, -9f,
			[(-12.6f, -0.6f, -10.4f, -0.6f), (-12.6f, 0.6f, -10.4f, 0.6f), (-12.6f, -0.6f, -12.6f, 0.6f), (-10.4f, -0.6f, -10.4f, 0.6f)]),
		new(new Vector2(-4.5f, 10f), new Vector2(-4.5f, -10f), 3, -7f, -2f,
			[(-7f, 4f, -3.4f, 4f), (-5.6f, -3f, -2f, -3f)]),
		new(new Vector2(2.5f, 10f), new Vector2(2.5f, -10f), 3, 0f, 5f,
			[(0f, 0f, 1.7f, 0f), (3.3f, 0f, 5f, 0f)]),
		new(new Vector2(9.5f, 10f), new Vector2(9.5f, -10f), 3, 7f, 12f, [])
	];

	/// <summary>
	/// 2 + 3 + 3 + 3 = 11; this is computed once at type load from the table above.
	/// </summary>
	public static readonly int TotalPar = Holes[0].Par + Holes[1].Par + Holes[2].Par + Holes[3].Par;

	/// One hole: where the ball starts, the cup, its par, the lane's side edges and its walls
	/// as line segments.
	public readonly record struct Hole(
		Vector2 Tee, Vector2 Cup, int Par, float X0, float X1, (float, float, float, float)[] Walls);
}
