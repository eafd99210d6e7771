/*
 * Places brick parts into world attraction sites through IconPart and the other Icon helpers, each
 * call taking a part code, a colour, a position and a rotation. QualityFacade and
 * QualityRoomDetails branch on a building's Style to add outside and inside detail. QualityAwning,
 * QualityPatioTable and QualitySquareLantern are small builders that these methods and the square
 * reuse. QualityApproach adds stairs sized from BaseLift, and QualityInfillBuilding turns a row
 * index and width into a styled building for QualityBuilding. QualitySquare fills one square site
 * and six separate bank sites, and the three Recent methods each fill one set's site but return at
 * once when the world's PartsLayoutVersion is below 6.
 */
using System;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
	/// <summary>
	/// Adds the outside detail for one building: first two stacks at the outer columns -hw and hw -
	/// 1 on the row at hd - 0.25, then the parts chosen by p.Style.
	/// </summary>
	private void QualityFacade(
		WorldAttractionSite s,
		BrickQualityCityBuilding p,
		double roof,
		int hw,
		int hd)
	{
		// Every facade height starts 1.2 above the ground plus BaseLift, so a raised base lifts
		// all of it; BaseLift 0.6 gives y = 1.8.
		double y = 1.2 + p.BaseLift;
		foreach (int side in new[] { -hw, hw - 1 })
		{
			// Level steps by 2 up to Storeys * 5, so parts sit on every second 0.6 layer; with
			// Storeys 2 the levels are 0, 2, 4, 6 and 8, giving heights y through y + 4.8.
			for (int level = 0; level < p.Storeys * 5; level += 2)
				IconPart(s, "3004", 1, side, y + level * 0.6, hd - 0.25, 0);
		}
		// Styles 0 to 11 each have a case; any other value gets only the side stacks above.
		switch (p.Style)
		{
			case 0:
				foreach (int x in new[] { -5, -2, 2, 5 })
					for (int i = 0; i < 8; i++)
						IconPart(s, "3062b", 1, x, y + i * 0.6, hd + 2, 0);
				for (int x = -6; x < 6; x += 2)
					IconPart(s, "3020", 1, x, y + 4.8, hd + 1, 0);
				// Each layer drops one position from both ends: layer 0 covers x -5 to 4 (ten
				// parts) and layer 3 covers -2 to 1 (four), so the stack narrows as it rises.
				for (int layer = 0; layer < 4; layer++)
					for (int x = -5 + layer; x < 5 - layer; x++)
						IconPart(s, "3003", 1, x, y + 5.0 + layer * 0.6, hd + 1, 0);
				// Ten layers at four fixed positions above the roof; the first two use colour 1
				// and the remaining eight use Apple.
				for (int i = 0; i < 10; i++)
				{
					foreach (int x in new[] { -2, 1 })
					foreach (int z in new[] { -1, 2 })
						IconPart(s, "3003", i < 2 ? 1 : Apple, x, roof + 3.0 + i * 0.6, z, 0);
				}
				foreach (int z in new[] { -2, 0 })
				foreach (int x in new[] { -1, 1 })
					IconPart(s, "3037", 26, z, roof + 9, x, 0);
				for (int i = -1; i < 1; i++)
					for (int h = 0; h < 3; h++)
						IconPart(s, "3004", 1, i, roof + 6.6 + h * 0.6, 3, 0);
				IconPart(s, "3005", 26, -0.25, roof + 7.2, 3.5, 0);
				IconPart(s, "3005", 26, -0.25, roof + 7.8, 3.5, 0);
				IconPart(s, "3005", 26, 0.25, roof + 7.2, 3.5, 0);
				break;
			case 1:
				QualityAwning(s, -hw + 1, hw - 1, hd, y + 2.8, 28);
				// Both pieces stand at x = -hw - 4, outside the footprint on the left, one at z hd
				// - 3 and one at hd.
				foreach (int z in new[] { hd - 3, hd })
				{
					int x = -hw - 4;
					IconTable(s, x, y, z, 1);
					IconPart(s, "3003", 26, x, y, z + 2, 0);
					IconPart(s, "3004", 26, x, y + 0.6, z + 2.5, 0);
				}
				for (int z = -hd + 1; z < hd; z += 2)
					IconPart(s, "3004", 1, -hw - 2, y, z, 1);
				break;
			case 2:
				QualityAwning(s, 0, hw, hd, y + 2.8, 23);
				for (int level = 0; level < 5; level++)
				foreach (int x in new[] { -hw, 0 })
					IconPart(s, "3005", 1, x, roof + level * 0.6, hd, 0);
				for (int x = -hw; x < 1; x++)
					IconPart(s, "3004", 26, x, roof + 3, hd, 0);
				IconPart(s, "3003", 23, -hw + 1, roof + 1.2, hd, 0);
				IconPart(s, "3003", 24, -hw + 2, roof + 1.2, hd, 0);
				// This stack stands at hw + 1, one position beyond the right edge, with a single
				// Apple part set a quarter in at hw + 0.75.
				for (int level = 0; level < 5; level++) IconPart(s, "3062b", 1, hw + 1, y + level * 0.6, hd, 0);
				IconPart(s, "3004", Apple, hw + 0.75, y + 1.2, hd, 0);
				break;
			case 3:
				// Two bands 3.2 apart, at y and y + 3.2, each with a QualityWindow and five-part
				// stacks at x 1 and 4.
				for (int i = 0; i < 2; i++)
				{
					double sy = y + i * 3.2;
					QualityWindow(s, 2, sy, hd + 0.5, 0, false);
					for (int j = 0; j < 5; j++)
					{
						foreach (int x in new[] { 1, 4 })
							IconPart(s, "3003", 5, x, sy + j * 0.6, hd, 0);
					}
				}
				foreach (int x in new[] { 1, 3 })
					IconPart(s, "3037", Apple, x, y + 6.4, hd + 0.5, 2);
				QualityAwning(s, -4, 0, hd, y + 2.8, 26);
				break;
			case 4:
				// Starting i at 1 skips the ground band, so the bands sit at y + 3.2 and y + 6.4.
				for (int i = 1; i < 3; i++)
				{
					double sy = y + i * 3.2;
					for (int x = -hw + 2; x < hw - 2; x += 2)
						IconPart(s, "3020", 1, x, sy - 0.2, hd, 0);
					// This loop stops at hw - 1 and the one above at hw - 2, so it always places
					// one more part; for hw 6 the first covers x -4 to 2 and this one -4 to 4.
					for (int x = -hw + 2; x < hw - 1; x += 2)
					{
					IconPart(s, "3005", 1, x, sy, hd + 1, 0);
					IconPart(s, "3010", 1, x, sy + 0.6, hd + 1, 0);
					}
				}
				foreach (int x in new[] { -hw + 1, hw - 2 })
					for (int h = 0; h < 6; h++)
						IconPart(s, "3062b", 1, x, y + h * 0.6, hd + 0.5, 0);
				break;
			case 5:
				foreach (int x in new[] { -4, 3 })
					for (int h = 0; h < 6; h++)
						IconPart(s, "3003", 1, x, y + h * 0.6, hd, 0);
				for (int x = -4; x < 4; x++)
					IconPart(s, "3004", 1, x, y + 3.4, hd, 0);
				IconPart(s, "3003", 24, -0.5, y + 4.2, hd + 0.5, 0);
				// A two-by-two group of six-high stacks at the back-left corner above the roof, x
				// -hw and -hw + 2, z -hd and -hd + 2.
				for (int h = 0; h < 6; h++)
				foreach (int x in new[] { -hw, -hw + 2 })
				foreach (int z in new[] { -hd, -hd + 2 })
					IconPart(s, "3003", Apple, x, roof + h * 0.6, z, 0);
				for (int x = -hw; x < -hw + 4; x += 2)
					IconPart(s, "3037", 26, x, roof + 3.6, -hd, 0);
				break;
			case 6:
				foreach (int side in new[] { -1, 1 })
				{
					// The two sides mirror each other: the left group starts at -hw - 3 and the
					// right at hw, so both stand outside the footprint.
					int x = side < 0 ? -hw - 3 : hw;
					for (int h = 0; h < 5; h++)
					foreach (int z in new[] { -3, 2 })
						IconPart(s, "3003", Apple, x, y + h * 0.6, z, 0);
					// Each of the three parts rises 0.6 and moves one position in z, from z -3 to
					// -1, so they climb in steps.
					for (int i = 0; i < 3; i++)
						IconPart(s, "3037", 26, x, y + 3.2 + i * 0.6, -3 + i, 0);
					QualityDormer(s, side < 0 ? -5 : 3, roof + 0.6, hd - 1, 1);
				}
				foreach (int x in new[] { -2, 2 })
					for (int h = 0; h < 5; h++)
						IconPart(s, "3062b", 1, x, y + h * 0.6, hd + 1, 0);
				for (int x = -3; x < 3; x += 2)
					IconPart(s, "3020", 1, x, y + 3, hd + 1, 0);
				break;
			case 7:
				QualityAwning(s, -hw + 1, hw - 1, hd, y + 2.8, 23);
				for (int x = -hw + 1; x < hw - 1; x++)
					IconPart(s, "3004", 1, x, y + 3, hd, 0);
				break;
			case 8:
				QualityAwning(s, -hw + 1, hw - 1, hd, y + 3, Apple);
				// An eleven-high stack at hw + 1 in colour 222, with single parts one half further
				// out at layers 2, 4, 6 and 8.
				for (int h = 0; h < 11; h++)
					IconPart(s, "3003", 222, hw + 1, y + h * 0.6, hd, 0);
				foreach (int h in new[] { 2, 4, 6, 8 })
					IconPart(s, "3004", 1, hw + 1, y + h * 0.6, hd + 0.5, 0);
				foreach (int x in new[] { -3, 1 })
					QualityPatioTable(s, x, hd + 3, y);
				break;
			case 9:
				QualityAwning(s, -hw + 1, hw - 1, hd, y + 2.8, 26);
				for (int h = 0; h < 6; h++)
					IconPart(s, "3003", 24, hw + 1, y + h * 0.6, hd, 0);
				for (int x = hw; x < hw + 4; x++)
					IconPart(s, "3037", Apple, x, y + 3.6, hd - 1, 2);
				IconPart(s, "3003", 26, -1, y + 3.4, hd + 0.5, 0);
				IconPart(s, "6141", 1, -0.75, y + 4, hd + 0.75, 0);
				break;
			case 10:
				// Four nine-high stacks; three of them get a part at y + 5, the one at hw - 2 does
				// not.
				foreach (int x in new[] { -hw + 1, -3, 2, hw - 2 })
					for (int h = 0; h < 9; h++)
						IconPart(s, "3062b", 1, x, y + h * 0.6, hd + 0.5, 0);
				for (int x = -hw; x < hw; x += 2)
					IconPart(s, "3020", 1, x, y + 5.4, hd + 0.5, 0);
				foreach (int x in new[] { -hw + 1, -3, 2 })
					IconPart(s, "3659", 1, x, y + 5, hd + 0.5, 0);
				break;
			case 11:
				QualityAwning(s, -hw + 1, hw - 1, hd, y + 3.2, 26);
				foreach (int x in new[] { -hw + 1, hw - 2 })
				{
					IconPart(s, "3003", Apple, x, y, hd + 3, 0);
					IconPart(s, "3003", 1, x, y + 0.6, hd + 3, 0);
					IconPart(s, "3068b", 26, x, y + 1.2, hd + 3, 0);
					IconPart(s, "3004", 26, x, y + 1.4, hd + 3.5, 0);
				}
				break;
		}
	}
	/// <summary>
	/// Lays two rows over x0 up to but not including x1; if x0 &gt;= x1 nothing is placed.
	/// </summary>
	private void QualityAwning(WorldAttractionSite s, int x0, int x1, int front, double top, int colour)
	{
		for (int x = x0; x < x1; ++x)
		{
			// Even x gets colour 1 and odd x the given colour, so the rows stripe; a negative odd
			// x gives a remainder of -1 and still takes the colour, so the stripes keep
			// alternating across zero.
			IconPart(s, "3022", x % 2 == 0 ? 1 : colour, x, top, front, 0);
			// The second row sits 0.2 lower and one position further out than the first.
			IconPart(s, "3022", x % 2 == 0 ? 1 : colour, x, top - 0.2, front + 1, 0);
		}
	}
	/// <summary>
	/// Puts IconTable at x and z with a pair of pieces at x - 1 and x + 2 on either side, then one
	/// small part on top.
	/// </summary>
	private void QualityPatioTable(WorldAttractionSite s, int x, int z, double ground)
	{
		IconTable(s, x, ground, z, 1);
		foreach (int side in new[] { -1, 2 })
		{
			IconPart(s, "3003", Apple, x + side, ground, z, 0);
			IconPart(s, "3004", Apple, x + side, ground + 0.6, z + 0.5, 0);
		}
		IconPart(s, "6141", 1, x + 0.25, ground + 0.8, z + 0.25, 0);
	}

	private void QualityApproach(
		WorldAttractionSite s,
		BrickQualityCityBuilding p,
		int hw,
		int hd)
	{
		// One step per 0.2 of BaseLift, rounded: BaseLift 0.6 gives 3 steps, and BaseLift 0 gives
		// none, so no stairs are built.
		int steps = (int)Math.Round(p.BaseLift / 0.2);
		// Step 0 is lowest and furthest out; with 3 steps the layers sit at z hd + 3 height 1.0,
		// hd + 2 height 1.2 and hd + 1 height 1.4, four positions wide from x -2 to 1.
		for (int step = 0; step < steps; step++)
			for (int x = -2; x < 2; x++)
				IconPart(
					s, "3022", 194,
					x, 1.0 + step * 0.2, hd + steps - step, 0);
		foreach (int x in new[] { -hw + 1, hw - 2 })
		{
			IconPart(s, "3003", Bark, x, 1.0, hd + 3, 0);
			IconPart(s, "2423", 28, x - 0.25, 1.6, hd + 2.75, 0);
			// Two small parts half a position apart on each planter; styles 3 and 6 use colour 1,
			// every other style Apple.
			foreach (double z in new double[] { 0, 0.5 })
				IconPart(
					s, "6141",
					p.Style == 3 || p.Style == 6 ? 1 : Apple,
					x + z, 1.8, hd + 3.25, 0);
		}
		// When the base is lifted, the front row at hd - 1 and the back row at -hd get stacked
		// layers across the full width, matching the stair count.
		if (p.BaseLift > 0)
		{
			for (int x = -hw; x < hw; x++)
				foreach (int z in new[] { -hd, hd - 1 })
					for (int step = 0; step < steps; step++)
						IconPart(
							s, "3022", 194,
							x, 1.0 + step * 0.2, z, 0);
		}
	}
	/// <summary>
	/// Upper floors get a fixed pair of furnishings and return early; only floor 0 reaches the
	/// style branches below.
	/// </summary>
	private void QualityRoomDetails(
		WorldAttractionSite s,
		BrickQualityCityBuilding p,
		double y,
		int floor,
		int hw,
		int hd)
	{
		if (floor > 0)
		{
			// Styles 0, 2, 3 and 10 get IconTable upstairs; every other style gets IconBed.
			if (p.Style == 0 || p.Style is 2 or 3 or 10)
				IconTable(s, 0, y, -hd + 3, Bark);
			else IconBed(s, 0, y, -hd + 3);
			IconPart(s, "3003", 1, 2, y, hd - 4, 0);
			IconPart(s, "3004", 26, 2, y + 0.6, hd - 3.5, 0);
			return;
		}
		// Styles 5 and 11 get a row along the back wall from x 0 to hw - 2, topped with a row in
		// colour 26, and nothing else.
		if (p.Style is 5 or 11)
		{
			for (int x = 0; x < hw - 1; ++x)
				IconPart(s, "3003", 194, x, y, -hd + 2, 0);
			for (int x = 0; x < hw - 1; ++x)
				IconPart(s, "3068b", 26, x, y + 0.6, -hd + 2, 0);
			IconPart(s, "3004", 24, hw - 2, y + 0.8, -hd + 2, 0);
			return;
		}
		// Styles 1, 8 and 9 get a run along the right side from z -hd + 2 to -1 plus three seats;
		// style 9 also gets an extra group by the back wall.
		if (p.Style is 1 or 8 or 9)
		{
			for (int z = -hd + 2; z < 0; ++z)
				{
				IconPart(s, "3003", 1, hw - 2, y, z, 0);
				IconPart(s, "3068b", 26, hw - 2, y + 0.6, z, 0);
				}
			IconTable(s, 0, y, -3, 1);
			foreach (int x in new[] { -5, -2, 1 })
			{
				IconPart(s, "3062b", 26, hw - 3, y, x, 0);
				IconPart(s, "3022", Apple, hw - 3, y + 0.6, x, 0);
			}
			if (p.Style == 9)
			{
				IconPart(s, "3020", 26, 0, y, -hd + 2, 0);
				IconPart(s, "3020", 26, 0, y, -hd + 1, 0);
				IconPart(s, "3003", 26, 1, y + 0.2, -hd + 2, 0);
				IconPart(s, "4032a", 194, 1, y + 0.8, -hd + 2, 0);
			}
		}
		else if (p.Style == 3)
		{
			// Four layers of rows at the back; the front row alternates Apple and colour 1 by (x +
			// h) % 2, giving a checker pattern.
			for (int h = 0; h < 4; h++)
				for (int x = 0; x < hw - 1; ++x)
				{
					IconPart(s, "3003", Bark, x, y + h * 0.6, -hd + 2, 0);
					IconPart(s, "3004", (x + h) % 2 == 0 ? Apple : 1, x, y + h * 0.6, -hd + 1.5, 0);
				}
		}
		else
		{
			// Styles not handled above, such as 4, 6, 7 and 10, land here; style 4 colours its two
			// pieces 222 instead of Apple.
			IconTable(s, 0, y, -hd + 3, Bark);
			foreach (int z in new[] { 0, 2 })
			{
				IconPart(s, "3003", p.Style == 4 ? 222 : Apple, hw - 3, y, z, 0);
				IconPart(s, "3004", 1, hw - 3, y + 0.6, z + 0.5, 0);
			}
			if (p.Style == 10)
				for (int h = 0; h < 4; h++)
					for (int x = 1; x < 4; x++)
						IconPart(s, "3003", 194, x, y + h * 0.6, -hd + 1, 0);
		}
	}
	private void QualitySquare()
	{
		var s = new WorldAttractionSite(
			"quality-square", "Fonteinplein", default, Centre, 40,
			Centre, 0);
		// The basin covers x -6 to 6 and z -943 to -935; where |x| is 5 or 6 only z -941 to -937
		// remain, which cuts its corners.
		for (int x = -6; x <= 6; x++)
			for (int z = -943; z <= -935; z++)
			{
				if (Math.Abs(x) > 4 && z is < -941 or > -937) continue;
				// Edge cells use the rim part and colour 1, inner cells colour 23; x 0, z -943 is
				// rim and x 0, z -939 is inner.
				bool rim = Math.Abs(x) == 6 || z is -943 or -935;
				IconPart(
					s,
					rim ? "3003" : "3068b",
					rim ? 1 : 23,
					x, 1, z, 0);
			}
		for (int h = 0; h < 5; h++)
			IconPart(s, "3062b", 1, 0, 1.2 + h * 0.6, -939, 0);
		IconPart(s, "4032a", 194, -0.25, 4.2, -939.25, 0);
		// The same group is placed at x -16 and 14; the bool passed to RichCityTree flips between
		// the two rows and between the sides.
		foreach (int x in new[] { -16, 14 })
		{
			RichCityTree(s, x, -941, x < 0);
			RichCityTree(s, x, -898, x > 0);
			CityBench(s, x - 1, -934);
			CityBench(s, x - 1, -904);
			QualitySquareLantern(s, x + 1, -929);
			QualitySquareLantern(s, x + 1, -911);
		}
		foreach (int x in new[] { -99, -72, -46, 45, 72, 98 })
			foreach (int z in new[] { -930, -910 })
			{
				// Only x -46 matches here, since 45 has absolute value 45, so one lantern spot at
				// z -910 is skipped.
				if (Math.Abs(x) == 46 && z == -910) continue;
				QualitySquareLantern(s, x, z);
				// Even |x| gets a tree and odd |x| a planter: -99 and 45 get planters, the other
				// four x values trees; only the -910 row gets bins.
				if (Math.Abs(x) % 2 == 0)
					RichCityTree(s, x - 5, z, x < 0);
				else RichPlanter(s, x - 5, z, 1, false);
				if (z == -910) RichStreetBin(s, x + 3, z);
			}
		foreach (int x in new[] { -99, -66, -17, 18, 49, 99 })
		{
			// C# remainders keep the sign, so -99 and -66 give 0 and -17 gives -2; x values -99,
			// -66, 18 and 99 pass true for the first row and false for the second.
			RichCityTree(s, x, -966, x % 3 == 0);
			RichCityTree(s, x, -880, x % 3 != 0);
			foreach (int z in new[] { -966, -881 })
			{
				for (int dx = -3; dx < 3; dx += 2)
				{
					IconPart(s, "3003", Bark, x + dx, 1, z, 0);
					IconPart(s, "2423", 28, x + dx - 0.25, 1.6, z - 0.25, 0);
				}
				CityBench(s, x - 1, z + 3);
			}
		}
		foreach (int x in new[] { -19, 18 })
			for (int h = 0; h < 6; h++)
				IconPart(s, "3062b", 1, x, 1 + h * 0.6, -890, 0);
		for (int x = -19; x < 19; x += 2)
		{
			IconPart(s, "3008", 26, x, 4.6, -890, 1);
			// (x & 3) == 1 holds for x at -19, -15 and so on up to 17, so ten of the nineteen
			// positions get the extra part.
			if ((x & 3) == 1) IconPart(s, "2417", 28, x, 5.2, -891, 0);
		}
		foreach (int x in new[] { -13, 9 })
		{
			for (int i = 0; i < 4; i++)
				IconPart(s, "3003", Bark, x + i, 1, -897, 0);
			for (int h = 0; h < 5; h++)
				foreach (int side in new[] { 0, 3 })
					IconPart(s, "3062b", Bark, x + side, 1 + h * 0.6, -897, 0);
			for (int i = 0; i < 4; i++)
				for (int dz = 0; dz < 2; dz++)
					IconPart(s, "3022", i % 2 == 0 ? 1 : Apple, x + i, 4.0, -898 + dz, 0);
			foreach (int step in new[] { 0, 1, 2 })
				IconPart(s, "6141", Apple, x + step + 0.25, 1.6, -896.75, 0);
		}
		// z runs -972, -944 and on to -804, placing seven lanterns at x -173.
		for (int z = -972; z <= -800; z += 28)
			QualitySquareLantern(s, -173, z);
		foreach (int x in new[] { -93, -60, -27, 27, 60, 93 })
		{
			// Each iteration makes a separate site offset from Centre by x, so the tree and parts
			// placed below go into bank and not into s.
			var bank = new WorldAttractionSite(
				"quality-bank", "Groene terrasrand",
				default, Centre + x, 42, 7203, 0);
			IconTree(bank, 0, 0, 1.2, 6);
			for (int z = -2; z <= 2; z += 2)
				IconPart(
					bank,
					"3031", 28, z, 1, -2, 0);
		}
	}
	/// <summary>
	/// Builds a lantern post: a base, a five-part post from 1.8 to 4.2, then two arms at ±0.75 each
	/// with AddCityLantern.
	/// </summary>
	private void QualitySquareLantern(WorldAttractionSite s, int x, int z)
	{
		IconPart(s, "3003", 26, x, 1.0, z, 0);
		IconPart(s, "4032a", 194, x, 1.6, z, 0);
		for (int h = 0; h < 5; h++)
			IconPart(s, "3062b", 26, x + 0.25, 1.8 + h * 0.6, z + 0.25, 0);
		IconPart(s, "3659", 26, x - 0.5, 4.8, z + 0.25, 0);
		foreach (double dx in new[] { -0.75, 0.75 })
		{
			IconPart(s, "3022", 26, x + dx, 5.2, z, 0);
			AddCityLantern(s, x + dx + 0.25, 5.4, z + 0.25);
			IconPart(s, "3037", 26, x + dx - 0.5, 6.0, z, 0);
		}
	}
	private void QualityInfillBuilding(
		WorldAttractionSite s,
		int index,
		int halfWidth)
	{
		// Widths below 4 skip the style table and fall back to RichInfillBuilding.
		if (halfWidth < 4)
		{
			RichInfillBuilding(s, 5, 2, halfWidth);
			return;
		}
		// Styles cycle with index % 12, so index must not be negative; index 13 gives 1, so style
		// 1 with front colour 28 and two storeys.
		int style = new[] { 3, 1, 7, 2, 8, 9, 6, 10, 1, 1, 7, 3 }[
			index % 12];
		// The front colour is chosen by style; styles not listed, such as 6 and 9,
		// use Apple.
		int front = style switch
		{
			1 => 28, 2 => 322, 3 => 5,
			4 or 8 => 222, 7 => 322, 10 => 194,
			_ => Apple
		};
		// The width is halfWidth * 2 and the depth 16; style 8 gets one storey, style 2 three, the
		// rest two.
		var p = new BrickQualityCityBuilding(
			s.Id, "Straathuis", 0, 0, 0, 0, halfWidth * 2, 16,
			style == 8 ? 1 : style == 2 ? 3 : 2, front, style, 0, "", "");
		QualityBuilding(s, p);
	}
	private void RecentStitch(WorldAttractionSite s, BrickIconicSet p)
	{
		// Layout versions below 6 leave the site untouched.
		if (_world.PartsLayoutVersion < 6) return;
		var b = p.MainRoom;
		IconStoreys(s, b, 322, 322, false);
		// The roof overhangs the main room by one position on every side, hence X - 1 and Width +
		// 2.
		IconRoof(s, b.X - 1, b.Z - 1, b.Width + 2, b.Depth + 2, 7.6, Apple);
		IconFloor(s, -10, 6, 16, 10, 1.2, 1);
		foreach (int x in new[] { -10, -6, 6, 10, 14 })
		{
			for (int h = 0; h < 4; h++)
				IconPart(s, "3062b", 1, x, 1.2 + h * 0.6, 8, 0);
			IconPart(s, "3022", 1, x - 0.25, 3.6, 7.75, 0);
		}
		for (int x = -10; x < 16; x += 2)
			IconPart(s, "3037", Apple, x, 3.8, 7, 2);
		for (int x = -10; x < 16; x++)
			IconPart(s, "3004", 1, x, 3.2, 8, 0);
		IconFence(s, -10, -3, 1.2, 9.5, 1);
		IconFence(s, 3, 16, 1.2, 9.5, 1);
		// The kitchen room gets floors at 1.2 and 4.4, matching the 3.2 step between levels used
		// below.
		var kitchen = new BrickIconicRoom(8, -6, 7, 12, 1);
		IconRoomFloor(s, kitchen, 1.2, false, 5);
		IconRoomWalls(s, kitchen, 1.2, 322, true, false);
		IconRoomFloor(s, kitchen, 4.4, false, 1);
		for (int x = 8; x < 15; x++)
			IconPart(s, "3004", 1, x, 4.4, -6, 0);
		foreach (int x in new[] { 8, 14 })
		for (int z = -5; z < 5; z += 2)
			IconPart(s, "3005", 1, x, 4.4, z, 0);
		RecentMagicSpaceship(s, 10.5, 4.6, -1.5);
		for (int level = 0; level < 2; level++)
		{
			double ly = 1.2 + level * 3.2;
			for (int h = 0; h < 3; h++)
			foreach (int z in new[] { -7, -6, -1, 0 })
				IconPart(s, "3003", 1, -1, ly + h * 0.6, z, 0);
			for (int x = -7; x < 7; x++)
				IconPart(s, "3022", 1, x, ly + 2.8, 5, 0);
		}
		IconTable(s, 2, 1.2, -6, 1);
		for (int x = 3; x < 7; x++)
		{
			IconPart(s, "3003", 1, x, 1.2, -7, 0);
			IconPart(s, "3068b", 26, x, 1.8, -7, 0);
		}
		IconPart(s, "4032a", 194, 3, 2, -7, 0);
		IconPart(s, "3070b", Apple, 5.25, 2, -6.75, 0);
		IconPart(s, "3031", Bark, 1, 1.8, -1, 0);
		IconPart(s, "4150", 1, 1.5, 2, -0.5, 0);
		IconPart(s, "35381", 26, 1.75, 2.2, -0.25, 0);
		IconBed(s, 2, 4.4, -6);
		IconBed(s, 2, 4.4, -2);
		IconPart(s, "3003", 322, 5, 4.4, -6, 0);
		IconPart(s, "3022", 1, 5, 5.0, -6, 0);
		foreach (int x in new[] { -13, -11 })
		{
			for (int h = 0; h < 5; h++)
				IconPart(s, "3005", h == 0||h == 4 ? Apple : 1, x, 1.2 + h * 0.6, 6, 0);
			IconPart(s, "3020", 23, x - 0.5, 1, 5.5, 0);
		}
		RecentMagicPalm(s, -15, 12, 1.2, 12);
		RecentMagicPalm(s, 16, 11, 1.2, 10);
		for (int z = 11; z < 20; z++)
			foreach (int x in new[] { -14, 13 })
				IconPart(s, "3022", 5, x, 1, z, 0);
	}
	private void RecentBeastCastle(WorldAttractionSite s, BrickIconicSet p)
	{
		// As in RecentStitch, layout versions below 6 leave the site untouched.
		if (_world.PartsLayoutVersion < 6) return;
		var b = p.MainRoom;
		IconStoreys(s, b, 5, 5, false);
		RecentMagicHipRoof(s, -9, -13, 18, 20, 10.8, 23, 5);
		// The four towers get different heights, 12.6, 10.8, 8.4 and 9.6, so no two match.
		RecentMagicCastleTower(s, -12, -10, 12.6, 3);
		RecentMagicCastleTower(s, 10, -10, 10.8, 3);
		RecentMagicCastleTower(s, -12, 4, 8.4, 2);
		RecentMagicCastleTower(s, 10, 4, 9.6, 2);
		RecentMagicCone(s, 0, -7, 2.5, 13.8, 23, 6);
		IconPart(s, "3070b", 24, 0, 17.6, -7, 0);
		foreach (int x in new[] { -7, 6 })
		for (int h = 0; h < 14; h++)
			IconPart(s, "3062b", 1, x, 1.2 + h * 0.6, 6.25, 0);
		for (int h = 0; h < 3; h++)
		{
			double level = 1.2 + h * 3.2;
			// Five positions, x -6, -3, 0, 3 and 6, on each of three levels 3.2 apart.
			for (int x = -6; x < 7; x += 3)
			{
				IconPart(s, "3659", 1, x, level + 2.4, 6, 0);
				IconPart(s, "3070b", 24, x + 0.75, level + 3, 6.25, 0);
			}
		}
		for (int x = -2; x < 6; x++)
			for (int z = -8; z < 1; z++)
				IconPart(s, "3068b", (x + z) % 2 == 0 ? 1 : 26, x, 1.0, z, 0);
		RecentMagicChandelier(s, 2, 3.6, -4);
		IconTable(s, 1, 4.4, -9, 1);
		IconTable(s, 3, 4.4, -9, 1);
		foreach (int x in new[] { 0, 5 })
		{
			IconPart(s, "3003", 23, x, 4.4, -8, 0);
			IconPart(s, "3003", 23, x, 5.0, -9, 0);
		}
		IconTable(s, 3, 7.6, -9, 1);
		IconPart(s, "4032a", 1, 3.5, 8.4, -8.5, 0);
		for (int h = 0; h < 3; h++)
			IconPart(s, "3623", 28, 3.5, 8.6 + h * 0.2, -8.5, 1);
		IconPart(s, "6141", Apple, 3.75, 9.2, -8.25, 0);
		IconPart(s, "6141", Apple, 4.25, 9.2, -8.25, 0);
		IconBed(s, 2, 7.6, -3);
		foreach (int x in new[] { -6, 5 })
			for (int h = 0; h < 4; h++)
				IconPart(s, "3003", h == 0 ? 24 : 23, x, 4.8 + h * 0.6, 7, 0);
		IconFence(s, -17, -4, 1.2, 13, 1);
		IconFence(s, 4, 18, 1.2, 13, 1);
		// Two asymmetric neighbouring trees.
		IconTree(s, -16, 16, 1.2, 7);
		IconTree(s, 15, 16, 1.2, 8);
		foreach (int x in new[] { -15, -12, 11, 14 })
		{
			IconPart(s, "4032a", 28, x, 1.2, 17, 0);
			IconPart(s, "6141", Apple, x + 0.25, 1.4, 17.25, 0);
		}
	}
	private void RecentLuna(WorldAttractionSite s, BrickIconicSet p)
	{
		// Layout versions below 6 leave the site untouched, as in the other two sets.
		if (_world.PartsLayoutVersion < 6) return;
		var b = p.MainRoom;
		IconStoreys(s, b, 194, 194, true);
		RecentMagicCone(s, 0, -1, 6, 10.8, 28, 12);
		// Four corner stacks of fifteen parts reach from 1.2 to 9.6.
		foreach (int x in new[] { -5, 5 })
		foreach (int z in new[] { -5, 2 })
		for (int h = 0; h < 15; h++)
			IconPart(s, "3062b", Bark, x, 1.2 + h * 0.6, z, 0);
		for (int h = 0; h < 3; h++)
		{
			double y = 1.2 + h * 3.2;
			foreach (int x in new[] { -4, 2 })
			{
				IconPart(s, "3003", 28, x, y, 6, 0);
				for (int i = 0; i < 3; i++)
					IconPart(s, "3022", 28, x - 1 + i, y + 2.8, 6, 0);
			}
			for (int z = -5; z < 1; z += 2)
			{
				IconPart(s, "3003", 28, 5, y + 0.6, z, 0);
				IconPart(s, "3022", 28, 5, y + 2.8, z, 0);
			}
		}
		IconTable(s, 1, 1.2, -6, 1);
		IconPart(s, "3003", 194, 2, 1.2, -2, 0);
		IconPart(s, "4032a", 194, 2, 1.8, -2, 0);
		IconPart(s, "3070b", 24, 2.25, 2, -1.75, 0);
		IconPart(s, "3031", Bark, 0, 4.4, -6, 0);
		foreach (double z in new double[] { 0, 1.5 })
		{
			for (int h = 0; h < 3; h++)
				IconPart(s, "3062b", 26, z, 4.6 + h * 0.6, -6, 0);
			IconPart(s, "3023", 26, z - 0.25, 6.4, -6, 0);
		}
		IconPart(s, "3020", 1, 0, 5.4, -5.5, 0);
		IconPart(s, "35381", 26, 0.75, 5.6, -5.25, 0);
		for (int h = 0; h < 3; h++)
			IconPart(s, "4150", 1, 3, 4.4 + h * 0.2, -5, 0);
		IconBed(s, 1, 7.6, -6);
		foreach (int x in new[] { -6, -3 })
		foreach (int z in new[] { 1, 3 })
			IconPart(s, "3070b", 24, z, 10.4, x, 0);
		IconPart(s, "3039", 1, 3, 4.6, -1, 0);
		IconPart(s, "50950", 1, 3, 5.2, -1, 2);
		for (int h = 0; h < 6; h++)
		{
			// Parts alternate between x -5.5 and 5.5, climb 1.2 and move back 1.5 each time, from
			// z 7 at h 0 to -0.5 at h 5, with rotation cycling through h % 4.
			double x = h % 2 == 0 ? -5.5 : 5.5;
			double sideZ = 7 - h * 1.5;
			IconPart(s, "2423", 28, x, 1.4 + h * 1.2, sideZ, h % 4);
			IconPart(s, "6141", Apple, x + 0.5, 1.6 + h * 1.2, sideZ + 0.5, 0);
		}
		IconFloor(s, -7, 6, 7, 9, 1.2, Bark);
		IconFence(s, -8, -3, 1.2, 11, 26);
		IconFence(s, 3, 9, 1.2, 11, 26);
		IconTree(s, -12, 13, 1.2, 8);
		IconTree(s, 11, 12, 1.2, 6);
	}
}
