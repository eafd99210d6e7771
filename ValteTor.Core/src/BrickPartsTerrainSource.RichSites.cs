/*
 * Builds the detailed props of attraction sites out of individual parts, all at coordinates local
 * to the site passed in. RichSite picks a builder by site id, and each builder places parts
 * through Part, Pillar, Strip and the City helpers. Small shared pieces (table, bench, fence,
 * canopy, kiosk, garden) are reused by the larger builders. RichInfillBuilding and RichInterior
 * work from a RichRoomPlan, stacking walls, floors and stairs level by level.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
	/// <summary>
	/// Stacks two pieces as a leg, then a top at bottom + 1.2 and an item at bottom + 1.4. The 0.25
	/// offsets put the narrower parts in the middle of the cell.
	/// </summary>
	private void RichTable(WorldAttractionSite s, int x, int z, double bottom)
	{
		Part(s, "3062b", Bark, x + 0.25, bottom, z + 0.25, 0);
		Part(s, "3062b", Bark, x + 0.25, bottom + 0.6, z + 0.25, 0);
		Part(s, "4150", 1, x, bottom + 1.2, z);
		Part(s, "6141", Apple, x + 0.25, bottom + 1.4, z + 0.25);
	}

	/// <summary>
	/// Furnishes one storey at height y, with a layout chosen by p.Style: 5, 2 or 3, 4, and every
	/// other value. cx is the integer midpoint, so X0 -5 and X1 5 give 0. Each style then gets the
	/// same row of posts beside the stairs.
	/// </summary>
	private void RichInterior(WorldAttractionSite s, RichRoomPlan p, double y, int floor)
	{
		int cx = (p.X0 + p.X1) / 2, stoolZ = p.Z0 + 3;
		if (p.Style == 5)
		{
			foreach (int wx in new[] { cx - 7, cx + 7 })
			{
				// Each side column is four rises high and leaves a gap where z is -1 to 1.
				for (int i = 0; i < 4; i++) for (int z = p.Z0 + 1; z < 4; z++) if (z is not (-1 or 0 or 1)) Part(s, "3003", 1, wx, y + i * .6, z);
				// The plate colour depends on the floor, so the ground floor differs from the
				// upper ones.
				for (int r = 1; r <= 3; r++) for (int d = 0; d < 4; d++) Part(s, "3022", floor == 0 ? 23 : Apple, wx + r, y + .4, p.Z0 + 4 + d);
				for (int r = 1; r <= 3; r++) Part(s, "3003", 1, wx + r, y + .6, p.Z0 + 4);
			}
			RichTable(s, cx, 10, y);
		}
		else if (p.Style is 2 or 3)
		{
			// Stools are placed every 4 units from X0 + 4 and stop 9 short of X1.
			for (int x = p.X0 + 4; x < p.X1 - 9; x += 4)
			{
				for (int i = 0; i < 4; i++) Part(s, "3003", p.Style == 2 ? Apple : 23, x, y + i * .6, stoolZ);
				Part(s, "3070b", 26, x + .25, y + 1.2, stoolZ + .5);
			}
			foreach (int x in new[] { -7, -1, 5 })
			{
				for (int i = 0; i < 3; i++) Part(s, "3022", 1, x + i, y + 1, 5);
				Part(s, "3003", 26, x + 1, y + 1.2, 4);
			}
		}
		else if (p.Style == 4)
		{
			foreach (int x in new[] { -12, -4, 4, 12 })
			{
				for (int i = 0; i < 3; i++)
				{
					Part(s, "3020", 1, x, y + i * .8, stoolZ);
					// Adding floor flips the alternation on each storey: on floor 0, k = 0 gives
					// Apple, and on floor 1 it gives 24.
					for (int k = 0; k < 4; k++) Part(s, "3005", (k + floor) % 2 == 0 ? Apple : 24, x + k * .5, y + .2 + i * .8, stoolZ);
				}
			}
			foreach (int x in new[] { -6, 4 }) RichTable(s, x, 12, y);
			foreach (int x in new[] { -7, 6 })
				for (int z = -5; z < 4; z += 3) Part(s, "3005", 1, x, y, z);
		}
		else
		{
			foreach (int x in new[] { cx - 5, cx + 5 })
			{
				RichTable(s, x, -3, y);
				FriendsChair(s, x - 2, -3, p.Style == 0 ? 222 : 322, false, y);
				FriendsChair(s, x + 2, -3, p.Style == 0 ? 222 : 322, false, y);
			}
			// Styles 1 and 7 also get a counter running from x -7 to 7 along the stool line.
			if (p.Style is 1 or 7)
				for (int x = -7; x < 8; x++)
				{
					Part(s, "3003", p.Style == 1 ? 1 : 194, x, y, stoolZ);
					Part(s, "3022", 1, x, y + .6, stoolZ);
				}
		}
		// Posts run every 3 units from the rounded-up StairBack. For example, StairBack -4.5 and
		// StairFront 6 give z = -4, -1 and 2.
		for (double z = Math.Ceiling(p.StairBack); z < p.StairFront - 2; z += 3)
			Part(s, "3005", 1, p.StairX + 4, y, z);
	}
	private void RichInfillBuilding(WorldAttractionSite s, int colour, int floors, int halfWidth)
	{
		// The clamps keep the building 3 to 5 cells wide on each side and 2 or 3 floors high.
		halfWidth = Math.Clamp(halfWidth, 3, 5); floors = Math.Clamp(floors, 2, 3);
		// The role comes from the id text after index 9. An id of 9 characters or fewer leaves an
		// empty span, so TryParse fails and role stays 0. Role % 3 then picks the roof type and
		// the top trim, and role % 2 picks the door plate colour.
		int role; _ = int.TryParse(s.Id.AsSpan(Math.Min(9, s.Id.Length)), out role);
		var p = new RichRoomPlan(-halfWidth, -12, halfWidth, 6, colour, role % 3, 4.8, 3.8, true);
		Floor(s, p.X0 + 1, p.Z0 + 1, p.X1 - 1, p.Z1 - 1, 5, 1);
		for (int level = 0; level < floors; level++)
		{
			// Each storey is 3.8 high above base 1, so levels 0, 1 and 2 start at 1, 4.8 and 8.6.
			double y = 1 + level * 3.8;
			CityWalls(s, p.X0, p.Z0, p.X1, p.Z1, colour, 6, y, level == 0);
			CityCornice(s, p.X0, p.Z0, p.X1, p.Z1, y + 3.4, true);
			// Floors and stairs are only added below the top storey, because the roof closes that
			// one.
			if (level < floors - 1) { RichFloor(s, p, y + 3.8); RichStairs(s, p, y, y + 3.8); }
			if (level > 0) RichTable(s, p.X1 - 3, -8, y);
		}
		// With 3 floors the roof sits at 1 + 3 * 3.8 = 12.4.
		CityRoof(s, p.X0, p.Z0, p.X1, p.Z1, 1 + floors * 3.8, role % 3 == 0, role % 3 == 1);
		if (role % 3 == 0) RichSteppedGable(s, 0, 6, 1 + floors * 3.8, colour, Math.Min(halfWidth, 4));
		else if (role % 3 == 2) for (int x = -halfWidth + 1; x < halfWidth - 1; x++) Part(s, "3005", 1, x, 2 + floors * 3.8, 5);
		for (int x = -1; x <= 0; x++) Part(s, "3022", role % 2 == 0 ? Apple : 23, x, 4.2, 6);
	}
	private void RichSite(WorldAttractionSite s)
	{
		// Ids not listed here add nothing.
		switch (s.Id)
		{
		case "brickpark":
			// The park is only built while the world's parts layout version is below 6.
			if (_world.PartsLayoutVersion < 6) RichPark(s);
			break;
		case "brickheli":
			RichHeliport(s); break;
		case "brickfire" or "brickpolice":
			RichEmergencyForecourt(s); break;
		case "brickski": RichSki(s); break;
		case "brickice": RichIceRink(s); break;
		}
	}

	/// <summary>
	/// Places a corner pillar at each of the four corners. The pillar count is the rounded number
	/// of 0.6 steps from 1 up to the roof: (4.8 - 1) / 0.6 = 6.33 gives 6.
	/// </summary>
	private void RichCanopy(WorldAttractionSite s, int x, int z, int width, int depth, int colour,
		double roof = 4.8)
	{
		foreach (int cx in new[] { x, x + width - 1 }) foreach (int cz in new[] { z, z + depth - 1 })
				Pillar(s, cx, cz, (int)Math.Round((roof - 1) / .6), 1);
		for (int dx = x; dx < x + width; dx += 2)
			for (int dz = z; dz < z + depth; dz++)
				Part(s, "3020", (dz - z) % 2 == 0 ? colour : 1, dx, roof, dz);
	}

	/// <summary>
	/// Builds six rises of walls. The side walls skip rises 2 and 3 to leave windows. The back row
	/// has bricks only at x and x + 4, leaving an opening at x + 2. Unless walkIn is set, that
	/// opening is filled on the lowest two rises and topped with a counter.
	/// </summary>
	private void RichKiosk(WorldAttractionSite s, int x, int z, int colour, bool walkIn = false)
	{
		for (int rise = 0; rise < 6; rise++)
		{
			for (int dx = x; dx < x + 6; dx += 2) Part(s, "3001", colour, dx, 1 + rise * .6, z);
			for (int dz = z + 1; dz < z + 5; dz += 2)
				if (rise is not (2 or 3)) { Part(s, "3001", colour, x, 1 + rise * .6, dz, 1); Part(s, "3001", colour, x + 5, 1 + rise * .6, dz, 1); }
			foreach (int dx in new[] { x, x + 4 }) Part(s, "3001", colour, dx, 1 + rise * .6, z + 4);
			if (!walkIn && rise < 2) Part(s, "3001", colour, x + 2, 1 + rise * .6, z + 4);
		}
		for (int dx = x; dx < x + 6; dx += 2)
		{
			Part(s, "3020", 1, dx, 4.6, z); Part(s, "3020", 1, dx, 4.6, z + 4);
			for (int dz = z + 1; dz < z + 4; dz++) Part(s, "3020", 1, dx, 4.8, dz);
			// The front slopes match Apple kiosks and use 26 otherwise. Rotation 2 on the back row
			// faces those slopes the other way.
			Part(s, "3037", colour == Apple ? Apple : 26, dx, 4.8, z);
			Part(s, "3037", colour == Apple ? Apple : 26, dx, 4.8, z + 4, 2);
			Part(s, "3020", (dx - x) % 4 == 0 ? 24 : 1, dx, 3.8, z + 5);
		}
		if (!walkIn) { Part(s, "3020", 24, x + 2, 2.2, z + 4); Part(s, "3070b", 26, x + 2.5, 2.4, z + 4); }
	}
	/// <summary>
	/// Legs at x and x + 2 carry a three-cell seat at 1.6. The backrest sits one row behind, at z -
	/// 1.
	/// </summary>
	private void RichBench(WorldAttractionSite s, int x, int z, int colour = Bark)
	{
		foreach (int dx in new[] { x, x + 2 }) Part(s, "3003", 194, dx, 1, z);
		for (int dx = x; dx < x + 3; dx++) Part(s, "3022", colour, dx, 1.6, z);
		foreach (int dx in new[] { x, x + 2 }) Part(s, "3003", colour, dx, 1.6, z - 1);
		for (int dx = x; dx < x + 3; dx++) Part(s, "3022", colour, dx, 2.2, z - 1);
	}
	private void RichFence(WorldAttractionSite s, int x0, int z0, int x1, int z1, int colour = 1)
	{
		// Only cells on the rectangle's edge are used. When x0 == x1 or z0 == z1, every cell on
		// the line counts.
		for (int x = x0; x <= x1; x++) for (int z = z0; z <= z1; z++)
				if (x0 == x1 || z0 == z1 || x == x0 || x == x1 || z == z0 || z == z1)
				{
					// Posts go every third cell along the edge. For RichFence(6, 11, 6, 20), posts
					// sit at z 11, 14, 17 and 20, and every cell gets a rail.
					if ((x - x0 + (z - z0)) % 3 == 0) Part(s, "3005", colour, x, 1, z);
					Part(s, "3022", colour, x, 1.6, z);
				}
	}

	private void RichPark(WorldAttractionSite s)
	{
		RichKiosk(s, -23, 19, Apple); RichKiosk(s, 18, 19, 24);
		foreach (int x in new[] { -5, 5 }) { Pillar(s, x, 24, 7, Apple); Part(s, "6141", Apple, x + .25, 5.2, 24.25); }
		// The x & 2 test alternates colours over x = -5 to 5: -3, 1 and 5 get 24, and -5, -1 and 3
		// get 1.
		for (int x = -5; x <= 5; x += 2) Part(s, "3020", (x & 2) == 0 ? 24 : 1, x, 5.2, 24);
		foreach (int x in new[] { -4, -2, 0, 2, 4 }) Part(s, "3005", 24, x, 5.4, 24);
		RichFence(s, 6, 11, 6, 20, Apple); RichFence(s, 12, 11, 12, 20, Apple);
		for (int z = 12; z <= 18; z += 3) Part(s, "3070b", 24, 9.25, .8, z);
		RichCanopy(s, -14, 8, 8, 4, Apple); RichBench(s, -13, 9); RichBench(s, -13, 11);
		foreach (int x in new[] { -8, -5 })
		{
			Pillar(s, x, 7, 2, 194); Part(s, "3020", 24, x - .5, 2.2, 7); Part(s, "6141", Apple, x, 2.4, 7.25);
		}
		var loop = new HashSet<(int x, int z)>();
		// Traces a vertical ring of radius 4 around x -18, height 6, in 72 steps of 5 degrees. x
		// is rounded to half units (×2) and height to 0.2 units (×5).
		for (int i = 0; i < 72; i++)
		{
			double a = i * Math.PI / 36;
			int qx = (int)Math.Round((-18 + Math.Cos(a) * 4) * 2);
			int qz = (int)Math.Round((6 + Math.Sin(a) * 4) * 5);
			// The set skips samples that round to an already used cell, so no part is placed
			// twice. Every ninth sample (every 45°) is coloured Apple unless it was skipped.
			if (loop.Add((qx, qz))) Part(s, "3005", i % 9 == 0 ? Apple : 24, qx * .5, qz * .2, -22);
		}
		foreach (int x in new[] { -21, -15 }) Pillar(s, x, -21, 8, 1);
		for (int x = -21; x <= -15; x++) Part(s, "3022", 1, x, 5.8, -21);
		// Four spokes at 0°, 90°, 180° and 270°. They reach 3.5 sideways and 2.8 vertically,
		// because the steps are 0.5 and 0.4.
		for (int q = 0; q < 4; q++) for (int i = 0; i < 8; i++)
			{
				double a = q * Math.PI * .5;
				Part(s, "3070b", 1, -18 + Math.Cos(a) * i * .5, 6 + Math.Sin(a) * i * .4, -22.5);
			}
		foreach (int x in new[] { -1, 1 }) { Part(s, "3003", Apple, -18 + x * 4, 5.4, -22); Part(s, "3022", 24, -18 + x * 4, 6, -22); }
		RichParkGarden(s, -13, 17); RichParkGarden(s, 20, 9);
		RichBench(s, -7, 17); RichBench(s, -7, 20);
		Part(s, "3003", 194, -6, 1, 18); Part(s, "3020", 24, -6.5, 1.6, 18);
		foreach (double sx in new[] { -6.25, -5.25 }) Part(s, "6141", Apple, sx, 1.8, 18.25);
		foreach (int x in new[] { -23, -20 })
			foreach (int z in new[] { -3, -1 }) Pillar(s, x, z, 4, 1);
		for (int x = -23; x < -19; x++)
		{
			if (x is -22 or -21) { Part(s, "3003", Apple, x, 1, -3); Part(s, "3022", 24, x, 1.6, -3); }
			// Even x values (-22 and -20) get Apple, giving a striped roof.
			for (int z = -3; z <= 0; z++) Part(s, "3022", (x & 1) == 0 ? Apple : 1, x, 3.4, z);
		}
		foreach (double x in new[] { -22.5, -21.5, -20.5 }) Part(s, "6141", Apple, x, 1.8, -2.75);
		Part(s, "3003", 194, -18, 1, -1); Part(s, "3068b", 26, -18, 1.6, -1);
	}

	private void RichParkGarden(WorldAttractionSite s, int x, int z)
	{
		// Builds a 5 × 5 bed of plates, with posts and caps around the ring where |dx| or |dz| is
		// 2.
		for (int dx = -2; dx <= 2; dx++) for (int dz = -2; dz <= 2; dz++)
			{
				Part(s, "3022", 28, x + dx, .8, z + dz);
				if (Math.Abs(dx) == 2 || Math.Abs(dz) == 2)
				{
					Part(s, "3005", 1, x + dx, 1, z + dz);
					// Because + binds tighter than &, this tests the parity of dx + dz, so the cap
					// colours alternate around the border.
					Part(s, "3070b", (dx + dz & 1) == 0 ? Apple : 24, x + dx, 1.6, z + dz);
				}
			}
		Part(s, "3003", Bark, x, 1, z);
		for (int rise = 0; rise < 4; rise++) Part(s, "3062b", Bark, x + .25, 1.6 + rise * .6, z + .25);
		// Four foliage parts are rotated 0 to 3, and their heights alternate between 3.4 and 4.0.
		foreach (int rise in new[] { 0, 1, 2, 3 }) Part(s, "2423", 28, x - .5, 3.4 + (rise % 2) * .6, z - .5, rise);
		foreach (int dx in new[] { -1, 1 }) foreach (int dz in new[] { -1, 1 })
			{ Part(s, "3005", 1, x + dx, 1, z + dz); Part(s, "6141", dx == dz ? Apple : 1, x + dx, 1.6, z + dz); }
	}

	private void RichAirport(WorldAttractionSite s)
	{
		// The two hangars mirror each other about the runway strip between x -7 and 9.
		RichHangar(s, -25, -18, 16, 26); RichHangar(s, 10, -18, 16, 26);
		Strip(s, -7, -23, 9, 18, 194, .8);
		// Centre dashes and edge markers repeat every 4 units from z -22.
		for (int z = -22; z < 16; z += 4) { Strip(s, 0, z, 1, z + 2, 24, .8); foreach (int x in new[] { -7, 8 }) Part(s, "3070b", 1, x, .8, z); }
		foreach (int x in new[] { -8, 9 }) for (int z = -22; z <= 16; z += 4) Part(s, "6141", Apple, x, 1, z);
		foreach (int x in new[] { -22, 17 })
		{
			RichCanopy(s, x, 11, 6, 5, 23); RichBench(s, x + 1, 12); Part(s, "3003", Bark, x, 1, 8);
			Part(s, "3022", 5, x, 1.6, 8); Part(s, "3003", Bark, x + 2, 1, 8); Part(s, "3003", 24, x + 2, 1.6, 8);
		}
		// The tower's two columns rise 14 rises, up to 1 + 13 * 0.6 = 8.8. The platform plates sit
		// at 9.4.
		for (int i = 0; i < 14; i++) foreach (int x in new[] { 22, 24 }) Part(s, "3003", 1, x, 1 + i * .6, -22);
		for (int x = 21; x <= 25; x++) for (int z = -23; z <= -20; z++) Part(s, "3022", 1, x, 9.4, z);
		foreach (int x in new[] { 21, 25 }) Pillar(s, x, -22, 3, 23, 9.6);
		for (int x = 21; x <= 25; x++) Part(s, "3022", 1, x, 11.4, -22);
	}
	private void RichHangar(WorldAttractionSite s, int x, int z, int width, int depth)
	{
		for (int rise = 0; rise < 10; rise++)
		{
			// Rises 0 and 8 use colour 23 to make bands. The others use 1.
			int colour = rise is 0 or 8 ? 23 : 1;
			for (int dx = x; dx < x + width; dx += 2) CityWallBrick(s, colour, dx, 1 + rise * .6, z);
			for (int dz = z + 1; dz < z + depth - 1; dz += 2)
				if (rise is not (3 or 4) || (dz - z) / 2 % 2 != 1)
				{ CityWallBrick(s, colour, x, 1 + rise * .6, dz, 1); CityWallBrick(s, colour, x + width - 1, 1 + rise * .6, dz, 1); }
			// The back wall gets only its two end bricks, leaving the rest open.
			foreach (int dx in new[] { x, x + width - 2 }) CityWallBrick(s, colour, dx, 1 + rise * .6, z + depth - 1);
		}
		// Along depth, slopes climb 0.6 per step from both sides toward the middle. A width of 16
		// gives 8 steps, topping out at 7 + 7 * 0.6 = 11.2.
		for (int dz = z; dz < z + depth; dz += 2)
			for (int rise = 0; rise < width / 2; rise++)
			{
				Part(s, "3037", 1, x + rise, 7 + rise * .6, dz, 1); Part(s, "3037", 1, x + width - 1 - rise, 7 + rise * .6, dz, 3);
				// Only the first and last rows fill in below each slope, closing the gable ends.
				if (dz == z || dz == z + depth - 2)
					for (int y = 0; y < rise; y++)
					{ Part(s, "3003", 1, x + rise, 7 + y * .6, dz); Part(s, "3003", 1, x + width - 1 - rise, 7 + y * .6, dz); }
			}
		for (int dx = x + 2; dx < x + width - 2; dx += 2) Part(s, "3010", 1, dx, 7, z + depth - 1);
	}
	private void RichEmergencyForecourt(WorldAttractionSite s)
	{
		// The fire site uses Apple for the posts and the pole top, and the police site uses 23.
		int firstWallColour = s.Id == "brickfire" ? Apple : 23;
		foreach (int x in new[] { -14, -8, -3, 3, 9, 15 })
			for (int z = 12; z <= 16; z++)
				Part(s, "3022", 24, x, .8, z);
		foreach (int x in new[] { -20, 20 })
		{
			Pillar(s, x, 8, 2, firstWallColour);
			Part(s, "6141", s.Id == "brickfire"
				? Apple : 1, x + .25, 2.2, 8.25);
			Part(s, "3004", 1, x - .5, 1.6, 8);
		}
		// The pole is six rises high, ending at 4. It is capped by a plate at 4.6 and a brick at
		// 4.8.
		for (int y = 0; y < 6; y++) Part(s, "3005", 26, -20, 1 + y * .6, 14);
		Part(s, "3020", 1, -21, 4.6, 14); Part(s, "3003", firstWallColour, -20, 4.8, 14);
		foreach (int x in new[] { -19, 19 }) RichBench(s, x - 1, 18, 194);
	}

	private void RichHeliport(WorldAttractionSite s)
	{
		// Marker posts with lights are placed on both sides at z -18, -14 and so on up to 6, seven
		// per side.
		foreach (int x in new[] { -13, 13 })
			for (int z = -18; z <= 6; z += 4)
			{ Part(s, "3003", 1, x, 1, z); Part(s, "6141", Apple, x + .25, 1.6, z + .25); }
		RichCanopy(s, 15, 4, 6, 7, Apple); RichBench(s, 16, 5);
		foreach (int x in new[] { 16, 19 }) { Part(s, "3003", 194, x, 1, 9); Part(s, "3022", 24, x, 1.6, 9); }
		// A nine-rise pole topped at 5.2 and 5.8.
		for (int y = 0; y < 9; y++) Part(s, "3005", 1, 19, 1 + y * .6, 15);
		Part(s, "3001", Apple, 19.5, 5.2, 15);
		Part(s, "3020", 24, 19.5, 5.8, 15);
	}
}
