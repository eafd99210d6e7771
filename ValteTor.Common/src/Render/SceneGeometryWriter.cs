/*
 * Builds render geometry for background ambient life (aircraft, balloons, people, buses, trams,
 * zip lines) and for arcade-platform scenery (gates, labels, stars, obstacles). EmitAmbientLife
 * dispatches on the pose kind. In the Parts edition it uses brick-part templates and minifigures;
 * otherwise it uses meshes or plain boxes, with the pose phase standing in as the animation clock.
 * Box geometry is written by filling the shared _corner scratch array and then calling
 * AddBoxCorners, so LocalBox, Beam and ArcadeBox each fill and flush before the next box starts.
 * The two static tests, AmbientLifeVisible and ArcadeArenaNear, answer visibility questions
 * without emitting anything.
 */
using System.Numerics;
using ValteTor.Core;
using static ValteTor.Core.Simulation;

namespace ValteTor.Render;

public sealed partial class SceneGeometryWriter
{
	public const int BoxComponents = 15;

	// Yaw about the platform centre, so a platform can face the player. Detail
	// coordinates stay game-local around that centre, then rigidly turn.
	Vector3 _arcadePivot;
	float _arcadePlacementYaw;
	public const float TuckHip = -1.75f;
	public const float TuckKnee = 2.3f;
	public const float TuckArm = -1.2f;
	public const float FlipPivotHeight = .9f;
	bool _ordinaryActorGeometry;
	Action<BrickScenePart> _brickEmit;
	readonly TextureAtlas _atlas;
	readonly List<Vertex> _vertices;
	readonly List<float> _boxes;
	readonly List<Vertex> _entScratch;

	public Action<string> ArcadePartGroup { get; set; }

	/// <summary>
	/// The view radius depends on the pose kind: aircraft and balloons use fixed radii, and every
	/// other kind uses the view distance capped at 180, plus 5. With far = 100 a pedestrian gets
	/// 105; with far = 300 it gets 185. A zip line is tested at the midpoint of its two anchors,
	/// with 30 added to the radius.
	/// </summary>
	public static bool AmbientLifeVisible(AmbientLifePose pose, Vector3 eye, Vector3 forward, float far)
	{
		float radius = pose.Kind switch
		{ AmbientLifeKind.Airplane => 450f, AmbientLifeKind.Helicopter => 260f,
			AmbientLifeKind.Balloon => 360f, _ => MathF.Min(far, 180f) + 5f };
		return SceneVisibility.EntityVisible(
			pose.Kind == AmbientLifeKind.Zip ? (pose.Position + pose.End) * .5f : pose.Position,
			eye, forward, radius + (pose.Kind == AmbientLifeKind.Zip ? 30 : 0));
	}

	public void EmitAmbientLife(AmbientLifePose pose)
	{
		// Emitters read TimeSeconds for animation, so it is set to the pose phase for this call.
		// The finally block restores it even if emission throws, and it also undoes Person's own
		// reassignment.
		float saved = TimeSeconds; TimeSeconds = pose.Phase;
		try
		{
			switch (pose.Kind)
			{
				case AmbientLifeKind.Airplane:
					// Parts-edition aircraft use brick templates plus a pilot minifigure. The
					// number passed selects the pilot offset.
					if (_atlas.Edition == WorldEdition.Parts) AmbientAircraft(pose, BrickSceneKind.Plane, 5);
					else EmitAirplane3D(pose.Position, pose.Yaw, 1, pose.Pitch, pose.Roll);
					break;
				case AmbientLifeKind.Helicopter:
					if (_atlas.Edition == WorldEdition.Parts) AmbientAircraft(pose, BrickSceneKind.Helicopter, 0);
					else EmitHelicopter3D(pose.Position, pose.Yaw, 0f, 0f);
					break;
				case AmbientLifeKind.Balloon:
					if (_atlas.Edition == WorldEdition.Parts)
					{
						var balloonFrame = BrickSceneTemplates.Pose(pose.Position, pose.Yaw, pose.Pitch, pose.Roll);
						BrickVehicleTemplates.Emit(
							BrickSceneKind.Balloon, balloonFrame, 21,
							pose.Phase * 6f, _brickEmit ??= EmitBrickPart, 1, false);
						// The passenger is placed 0.3 above the balloon frame's origin, so it
						// rides with the balloon's yaw, pitch and roll.
						EmitMinifigure3D(default, 0, pose.Colour, Tile.LogSide, Tile.BrickModel35, null,
							false, false, 0f, false, Emote.None, -1, null, false, 1f,
							Matrix4x4.CreateTranslation(0, 0.3f, 0) * balloonFrame,
							PlayerExtra.None, Tile.Ice, null, null, null, 0f, null, 1.4f, false);
					}
					else EmitBalloon3D(pose.Position, pose.Yaw, true);
					break;
				case AmbientLifeKind.Pedestrian: Person(pose, false); break;
				case AmbientLifeKind.Seated: Person(pose, true); break;
				case AmbientLifeKind.Fighter: Person(pose, false); AmbientSkis(pose); break;
				case AmbientLifeKind.Omnibus:
					LocalBox(pose, new Vector3(0, .45f, 0), new Vector3(1.8f, .2f, .65f), Tile.Stone);
					LocalBox(pose, new Vector3(0, .9f, -.28f), new Vector3(1.8f, .7f, .18f), Tile.Stone);
					foreach (int wheelSide in new[] { -1, 1 })
						LocalBox(pose, new Vector3(wheelSide * .65f, .2f, 0), new Vector3(.2f, .4f, .5f), Tile.Cobble);
					break;
				case AmbientLifeKind.ParkTram:
					LocalBox(pose, new Vector3(0, .45f, 0), new Vector3(1.8f, .2f, .75f), pose.Colour);
					LocalBox(pose, new Vector3(0, .9f, -.32f), new Vector3(1.8f, .8f, .18f), pose.Colour);
					LocalBox(pose, new Vector3(.7f, 1.45f, -.2f), new Vector3(.15f, 1.5f, .15f), Tile.Cobble);
					LocalBox(pose, new Vector3(0, 2.18f, -.2f), new Vector3(1.6f, .15f, .2f), Tile.Cobble);
					if (pose.HasPassenger) Person(pose, true);
					break;
				case AmbientLifeKind.Zip:
					// `side` is a horizontal vector perpendicular to the line, with length 2. The
					// second cable runs parallel to the first, 2 units over.
					Vector3 along = Vector3.Normalize(pose.End - pose.Position);
					Vector3 side = Vector3.Normalize(new Vector3(-along.Z, 0, along.X)) * 2;
					Beam(pose.Position, pose.End, Tile.Cobble, .1f);
					Beam(pose.Position + side, pose.End + side, Tile.Cobble, .1f);
					foreach (Vector3 anchor in new[] { pose.Position, pose.End })
					{
						// In the Parts edition each post drops 3.4 below its own anchor. Otherwise
						// both posts reach down to 5.3 below the start anchor, whatever height the
						// end anchor has.
						float footY = _atlas.Edition == WorldEdition.Parts ? anchor.Y - 3.4f : pose.Position.Y - 5.3f;
						// The post stands halfway between the two cables. The crossbar below runs
						// from −0.5 to 2.5 units along `side`, so it overhangs each cable by 0.5.
						Vector3 foot = anchor + side * .5f;
						Beam(new Vector3(foot.X, footY, foot.Z), foot, Tile.Cobble, .5f);
						Beam(anchor - side * .25f, anchor + side * 1.25f, Tile.LogSide, .4f);
					}
					break;
			}
		}
		finally { TimeSeconds = saved; }
	}

	void AmbientAircraft(AmbientLifePose pose, BrickSceneKind kind, int vehicle)
	{
		// The frame carries the pose's position and orientation. Both the vehicle parts and the
		// pilot, placed at PilotOffset(vehicle), are built relative to it.
		var frame = BrickSceneTemplates.Pose(pose.Position, pose.Yaw, pose.Pitch, pose.Roll);
		BrickVehicleTemplates.Emit(
			kind, frame, BrickPalette.ColourForTile(pose.Colour),
			pose.Phase * 6f, _brickEmit ??= EmitBrickPart, 1, true);
		EmitMinifigure3D(default, 0, pose.Colour, Tile.LogSide, Tile.BrickModel35, null,
			true, false, 0f, false, Emote.None, -1, null, false, 1f,
			Matrix4x4.CreateTranslation(BrickAircraftProfile.PilotOffset(vehicle)) * frame,
			PlayerExtra.None, Tile.Ice, null, null, null, 0f, null, 1.4f, false);
	}

	void AmbientSkis(AmbientLifePose pose)
	{
		// Skis exist only as brick parts, so other editions emit nothing here.
		if (_atlas.Edition != WorldEdition.Parts) return;
		var frame = BrickSceneTemplates.Pose(pose.Position, pose.Yaw, pose.Pitch, pose.Roll);
		void Part(string id, int colour, Matrix4x4 local)
		{
			var part = BrickPartCatalog.GetPart(id);
			EmitBrickPart(new BrickScenePart(id, BrickPalette.ResolveColour(part, colour), local * frame));
		}
		// In freefall, two parts lie under the figure at x ±0.17 and two stand upright at x ±0.48,
		// higher up. Otherwise both parts are stacked on one side at x 0.43 and 0.55.
		if (pose.Activity == AmbientLifeActivity.Freefall)
		{
			foreach (float side in new[] { -.17f, .17f })
				Part("3710", 26, Matrix4x4.CreateRotationY(MathF.PI / 2) * Matrix4x4.CreateTranslation(side, -.2f, .1f));
			foreach (float side in new[] { -.48f, .48f })
				Part("3710", 194, Matrix4x4.CreateRotationZ(MathF.PI / 2) * Matrix4x4.CreateTranslation(side, 1f, -.18f));
		}
		else
			foreach (float side in new[] { .43f, .55f })
				Part("3710", 26, Matrix4x4.CreateRotationZ(MathF.PI / 2) * Matrix4x4.CreateTranslation(side, 1.05f, -.22f));
	}

	void Person(AmbientLifePose pose, bool chair)
	{
		bool seated = chair || pose.Activity == AmbientLifeActivity.Sitting;
		Emote emote = pose.Activity == AmbientLifeActivity.Waving ? Emote.Wave : Emote.None;
		// Brick-style actors go through EmitMinifigure3D; the else branch uses
		// EmitPlayerCharacter3D.
		if (GameEditionRules.For(_atlas.Edition).ActorStyle == ActorVisualStyle.BrickMinifigure)
		{
			var position = pose.Position;
			float yaw = pose.Yaw;
			var colour = pose.Colour;
			// Only standing figures or drivers in the Parts edition are scaled up;
			// passengers in other brick editions keep unit size.
			bool scaledUp = (!seated || pose.Driver) && _atlas.Edition == WorldEdition.Parts;
			var mount = Matrix4x4.Identity;
			// The scale is multiplied in before the pose. The figure therefore grows about its own
			// origin and is then placed, so its position is not scaled.
			if (scaledUp) mount = mount * Matrix4x4.CreateScale(MinifigureMesh.TownsfolkScale);
			mount = mount * BrickSceneTemplates.Pose(pose.Position, pose.Yaw, pose.Pitch, pose.Roll);
			// Walking animation runs only when the pose is moving and not in a chair. Its phase is
			// WalkingPhase, falling back to Phase, and its direction (sin yaw, cos yaw) follows
			// the figure's facing.
			EmitMinifigure3D(position, yaw, colour, Tile.LogSide, Tile.BrickModel35, null,
				seated, false, pose.Phase * 4f,
				pose.Moving && !chair, emote, -1, null, false, 1f, mount,
				PlayerExtra.None, Tile.Ice, null, pose.Driver ? pose.ArmPitch : null,
				pose.Driver ? pose.LegPitch : null, 0f,
				pose.Moving && !chair ? new PlayerLocomotionPose(pose.WalkingPhase ?? pose.Phase, 1, new Vector2(MathF.Sin(pose.Yaw), MathF.Cos(pose.Yaw))) : default,
				1.428f,
				false);
		}
		else
		{
			// Idle figures that are not waving get TimeSeconds 0, which holds their animation
			// still. EmitAmbientLife restores the clock afterwards.
			TimeSeconds = pose.Moving || emote == Emote.Wave ? pose.Phase : 0;
			EmitPlayerCharacter3D(pose.Position, pose.Yaw, pose.Colour,
				null, Tile.BrickModel54, Tile.BrickModel35, Tile.Dirt, null, null,
				emote, PlayerExtra.None, Tile.StoneBricks, seated, false, 0f, false, null,
				0f, 0f, 0f, pose.Moving && !chair ? new PlayerLocomotionPose(((pose.WalkingPhase ?? pose.Phase) * 2) / 1.4f, 1, new Vector2(MathF.Sin(pose.Yaw), MathF.Cos(pose.Yaw))) : default);
		}
		if (pose.Activity == AmbientLifeActivity.Painting)
		{
			// Two boxes are added beside the figure, in its local frame.
			LocalBox(pose, new Vector3(.48f, .47f, .18f), new Vector3(.35f, .42f, .26f), Tile.KistSide);
			LocalBox(pose, new Vector3(.48f, .73f, .18f), new Vector3(.15f, .15f, .08f), Tile.BrickModel35);
		}
		if (pose.Activity == AmbientLifeActivity.Conducting)
		{
			// stroke swings between −0.22 and 0.22. It moves the lower end of the beam and the box
			// under it sideways as the phase advances.
			float stroke = MathF.Sin(pose.Phase * 2) * .22f;
			var toWorld = Matrix4x4.CreateRotationY(pose.Yaw) *
				Matrix4x4.CreateTranslation(pose.Position);
			Beam(Vector3.Transform(new Vector3(.4f, .95f, .2f), toWorld),
				Vector3.Transform(new Vector3(.4f + stroke, .12f, .65f), toWorld), Tile.BrickModel35, .08f);
			LocalBox(pose, new Vector3(.4f + stroke, .1f, .65f), new Vector3(.5f, .2f, .25f), Tile.KistSide);
		}
	}

	/// <summary>
	/// The corner index bits choose the sign on each axis: bit 4 for x, bit 2 for y and bit 1 for
	/// z. The corners are turned by the pose yaw about Y and then moved to the pose position.
	/// </summary>
	void LocalBox(AmbientLifePose pose, Vector3 center, Vector3 size, Tile tile)
	{
		var toWorld = Matrix4x4.CreateRotationY(pose.Yaw) * Matrix4x4.CreateTranslation(pose.Position);
		for (int i = 0; i < 8; i++)
			_corner[i] = Vector3.Transform(center + new Vector3((i & 4) == 0 ? -size.X / 2 : size.X / 2,
				(i & 2) == 0 ? -size.Y / 2 : size.Y / 2, (i & 1) == 0 ? -size.Z / 2 : size.Z / 2), toWorld);
		AddBoxCorners(tile, 1, 0);
	}

	void Beam(Vector3 start, Vector3 end, Tile tile, float width)
	{
		Vector3 along = end - start;
		float length = along.Length();
		// A near-zero length would divide by zero when normalising, so the beam is skipped.
		if (length < .001f) return;
		along /= length;
		// `side` is the part of world up that is perpendicular to the beam. For a vertical beam
		// that part vanishes, and UnitZ is used instead. `top` completes a right-handed frame.
		Vector3 side = Vector3.UnitY - along * Vector3.Dot(Vector3.UnitY, along);
		side = side.LengthSquared() < .001f ? Vector3.UnitZ : Vector3.Normalize(side);
		Vector3 top = Vector3.Normalize(Vector3.Cross(along, side));
		if (BrickEdition)
		{
			var plate = BrickPartCatalog.GetPart("3004");
			int colour = BrickPalette.ResolveColour(plate, BrickPalette.ColourForTile(tile));
			// Bricks are laid one per whole unit of length, rounded up. A length of 2.3 gives 3
			// pieces centred at 0.5, 1.5 and 2.5 along the beam, and `width` is not used. The
			// matrix rows map the part's local x, y and z onto along, side and top.
			for (int i = 0, pieces = (int)MathF.Ceiling(length); i < pieces; i++)
			{
				var center = start + along * (i + .5f) - side * .3f;
				EmitBrickPart(new BrickScenePart("3004", colour, new Matrix4x4(
					along.X, along.Y, along.Z, 0, side.X, side.Y, side.Z, 0,
					top.X, top.Y, top.Z, 0, center.X, center.Y, center.Z, 1)));
			}
			return;
		}
		// The box runs from start to end along the beam and is `width` across on both
		// perpendicular axes.
		for (int i = 0; i < 8; i++)
			_corner[i] = start + along * ((i & 4) == 0 ? 0 : length) +
				side * ((i & 2) == 0 ? -width / 2 : width / 2) +
				top * ((i & 1) == 0 ? -width / 2 : width / 2);
		AddBoxCorners(tile, 1, 0);
	}

	/// <summary>
	/// Builds keys such as ("p", 3) → p0, p1, p2.
	/// </summary>
	static string[] ArcadeKeys(string prefix, int count)
	{
		var keys = new string[count];
		for (int i = 0; i < count; i++)
			keys[i] = prefix + i.ToString();
		return keys;
	}

	/// <summary>
	/// When a placement yaw is set, the centre is turned about the platform pivot by
	/// _arcadeRotation, and the same angle is added to the box's own yaw. A yaw of 0 skips this
	/// step. The unit cube is scaled, rolled about Z, yawed about Y and then translated.
	/// </summary>
	void ArcadeBox(Vector3 centre, Vector3 size, Tile tile,
		float yaw = 0, float roll = 0)
	{
		if (_arcadePlacementYaw != 0f)
		{
			centre = _arcadePivot + Vector3.Transform(centre - _arcadePivot, _arcadeRotation);
			yaw += _arcadePlacementYaw;
		}
		var transform = Matrix4x4.CreateScale(size) *
			Matrix4x4.CreateRotationZ(roll) * Matrix4x4.CreateRotationY(yaw) *
			Matrix4x4.CreateTranslation(centre);
		// When an instance sink is set, the box goes out as a keyed instance and no vertices are
		// written.
		if (MinifigureInstance != null)
		{
			MinifigureInstance(MinifigureMesh.AssetKey(MinifigurePart.Box, tile, false, false), transform);
			return;
		}
		// The flag stays set for the whole box, and its previous value is restored afterwards,
		// even for nested calls or if an exception is thrown.
		bool ordinaryActor = _ordinaryActorGeometry;
		_ordinaryActorGeometry = true;
		try
		{
			for (int i = 0; i < 8; i++)
				_corner[i] = Vector3.Transform(new Vector3((i & 4) == 0 ? -.5f : .5f,
					(i & 2) == 0 ? -.5f : .5f, (i & 1) == 0 ? -.5f : .5f), transform);
			AddBoxCorners(tile, 1, 0);
		}
		finally { _ordinaryActorGeometry = ordinaryActor; }
	}

	public static bool ArcadeArenaNear(ArcadeGameKind kind, Vector3 origin,
		Vector3 eye, float far, float yaw = 0)
	{
		// The eye is turned into arena-local space and clamped to the arena bounds, which stretch
		// to z = 101 for the kart course. The distance to the nearest point on those bounds is
		// then compared with the view distance capped at 160. An eye at local (30, 0, 0) outside
		// the kart course is 8 from x = 22.
		Vector3 local = Vector3.Transform(eye - origin, Matrix4x4.CreateRotationY(-yaw));
		Vector3 nearest = kind == ArcadeGameKind.KartTimeTrial
			? Vector3.Clamp(local, new(-6, -1, -15), new(6, 7, 101))
			: Vector3.Clamp(local, new(-22, -1, -15), new(22, 7, 15));
		float radius = MathF.Min(far, 160);
		return Vector3.DistanceSquared(local, nearest) < radius * radius;
	}

	void ArcadeStar(Vector3 at, float spin, float scale = 1)
	{
		ArcadeBox(at, new Vector3(.45f, .45f, .16f) * scale, Tile.KistSide, spin);
		// There are five arms, 72° apart, each centred 0.31 from the middle in the star's plane.
		// Each arm is rolled by −angle so it points outward. `scale` multiplies both the offsets
		// and the sizes.
		for (int point = 0; point < 5; point++)
		{
			float angle = point * MathF.Tau / 5;
			var local = Vector3.Transform(new Vector3(MathF.Sin(angle), MathF.Cos(angle),
				0) * .31f, Matrix4x4.CreateRotationY(spin));
			ArcadeBox(at + local * scale, new Vector3(.22f, .53f, .16f) * scale,
				Tile.KistSide, spin, -angle);
		}
	}

	void ArcadeRunnerObstacle(Vector3 at)
	{
		// The block's base sits on `at`. The thin strip is at z −0.6, the block's half-depth, so
		// it lies on the front face.
		ArcadeBox(at + Vector3.UnitY * .85f, new Vector3(1.65f, 1.7f, 1.2f), Tile.Ice);
		ArcadeBox(at + new Vector3(0, 1.02f, -.6f), new Vector3(1.4f, .22f, .025f),
			Tile.StoneBricks);
	}

	void ArcadeLabel(Vector3 at, string label, float yaw = 0, float pixel = .16f)
	{
		// `across` is local x after a yaw turn about Y.
		Vector3 across = new(MathF.Cos(yaw), 0, -MathF.Sin(yaw));
		for (int letter = 0; letter < label.Length; letter++)
		{
			// Each glyph is a 3×5 bitmap, read row by row from the top, with the top row in the
			// highest bits. Characters not in the table give 0 and leave a blank slot.
			int bits = label[letter] switch
			{
				'S' => 0b111_100_111_001_111,
				'T' => 0b111_010_010_010_010,
				'E' => 0b111_100_110_100_111,
				'R' => 0b110_101_110_101_101,
				'K' => 0b101_101_110_101_101,
				'A' => 0b010_101_111_101_101,
				'0' => 0b111_101_101_101_111,
				'1' => 0b010_110_010_010_111,
				'2' => 0b111_001_111_100_111,
				'3' => 0b111_001_111_001_111,
				'4' => 0b101_101_111_001_001,
				'5' => 0b111_100_111_001_111,
				'6' => 0b111_100_111_101_111,
				'7' => 0b111_001_001_001_001,
				'8' => 0b111_101_111_101_111,
				'9' => 0b111_101_111_001_111,
				_ => 0
			};
			for (int row = 0; row < 5; row++)
				for (int column = 0; column < 3; column++)
					if ((bits & (1 << (14 - row * 3 - column))) != 0)
						ArcadeBox(at + across * ((letter * 4 + column - (label.Length * 4 - 2) * .5f) * pixel) +
							Vector3.UnitY * ((2 - row) * pixel),
							new Vector3(pixel * .8125f, pixel * .8125f, .06f), Tile.StoneBricks, yaw);
		}
	}

	void ArcadeGate(Vector3 at, float width, float yaw, bool kart)
	{
		Vector3 across = new(MathF.Cos(yaw), 0, -MathF.Sin(yaw));
		Vector3 depth = new(MathF.Sin(yaw), 0, MathF.Cos(yaw));
		// side takes −1 and +1: a post and a footing are placed at each end of the width.
		for (int side = -1; side <= 1; side += 2)
		{
			ArcadeBox(at + across * (side * width * .5f) + Vector3.UnitY * 2.7f,
				new Vector3(.38f, 5.4f, .38f), Tile.LogSide, yaw);
			ArcadeBox(at + across * (side * width * .5f) + Vector3.UnitY * .18f,
				new Vector3(.9f, .36f, .9f), Tile.StoneBricks, yaw);
		}
		ArcadeBox(at + Vector3.UnitY * 5.35f, new Vector3(width + .5f, .4f, .5f),
			Tile.KistSide, yaw);
		ArcadeBox(at + Vector3.UnitY * 6, new Vector3(3.2f, 1.05f, .35f), Tile.LogSide, yaw);
		// The label is pushed 0.21 toward −depth, just past the sign board's 0.175 half-depth, so
		// it shows in front of the board.
		ArcadeLabel(at + Vector3.UnitY * 6 - depth * .21f, kart ? "KART" : "STER", yaw);
		// Eight stripes are spaced 0.5 apart, from −1.75 to 1.75, in alternating tiles. They sit
		// 0.26 in front of the crossbar, just past its 0.25 half-depth.
		for (int stripe = 0; stripe < 8; stripe++)
			ArcadeBox(at + across * ((stripe - 3.5f) * .5f) + Vector3.UnitY * 5.35f - depth * .26f,
				new Vector3(.48f, .28f, .025f), stripe % 2 == 0 ? Tile.StoneBricks : Tile.Cobble, yaw);
	}
}
